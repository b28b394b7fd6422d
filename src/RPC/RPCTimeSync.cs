/*
 * Time synchronisation request and response bodies. The request carries two RPCLTTimestamp fields,
 * currentTime then nextDsChange, which are decoded from the shared buffer and encoded in that
 * order. Decoding stops at the first field that fails, so a short buffer can leave currentTime
 * filled and nextDsChange not updated. The response carries a single RPCUInt8 state.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCTimeSyncResponse : RPCBasic
    {
        public RPCUInt8 state;
        public RPCTimeSyncResponse()
        {
            state = new RPCUInt8();
        }

        override public bool SetPayload(ref byte[] in_payload)
        {
            if (!state.SetPayload(ref in_payload)) return false;
            return true;
        }

        override public byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();
            payload.AddRange(state.GetPayload());
            return payload.ToArray();
        }
    }

    public class RPCTimeSyncRequest : RPCBasic
    {
        public RPCLTTimestamp currentTime;
        public RPCLTTimestamp nextDsChange;

        public RPCTimeSyncRequest()
        {
            currentTime = new RPCLTTimestamp();
            nextDsChange = new RPCLTTimestamp();
        }

        override public bool SetPayload(ref byte[] in_payload)
        {
            if (!currentTime.SetPayload(ref in_payload)) return false;
            if (!nextDsChange.SetPayload(ref in_payload)) return false;
            return true;
        }

        override public byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();
            payload.AddRange(currentTime.GetPayload());
            payload.AddRange(nextDsChange.GetPayload());
            return payload.ToArray();
        }
    }
}
