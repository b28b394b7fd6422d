/*
 * Response body with one RPCUInt8 state, read by SetPayload from the front of the shared buffer
 * and written back unchanged by GetPayload.
 */
using System.Collections.Generic;


namespace RPC
{
    public class RPCWinkResponse : RPCBasic
    {
        public RPCUInt8 state;
        public RPCWinkResponse()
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
}
