/*
 * Identifies a parameter as siteId, devideId and parameterId, in that fixed order. SetPayload lets
 * each field take its bytes from the front of the shared buffer and returns false at the first
 * field that fails, leaving earlier ones filled. GetPayload concatenates the three encodings in
 * the same order, so the bytes round-trip.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCGlobalParameterId : RPCBasic
    {
        public RPCUInt32 siteId;
        public RPCUInt16 devideId;
        public RPCUInt32 parameterId;

        public RPCGlobalParameterId()
        {
            siteId = new RPCUInt32();
            devideId = new RPCUInt16();
            parameterId = new RPCUInt32();
        }

        override public bool SetPayload(ref byte[] in_payload)
        {
            if (!siteId.SetPayload(ref in_payload)) return false;
            if (!devideId.SetPayload(ref in_payload)) return false;
            if (!parameterId.SetPayload(ref in_payload)) return false;
            return true;
        }

        override public byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();
            payload.AddRange(siteId.GetPayload());
            payload.AddRange(devideId.GetPayload());
            payload.AddRange(parameterId.GetPayload());
            return payload.ToArray();
        }
    }
}
