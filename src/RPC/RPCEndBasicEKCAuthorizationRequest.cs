/*
 * Message body holding a single RPCUInt8 error field. SetPayload reads it from the front of the
 * incoming buffer and GetPayload writes it back, so the two round-trip.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCEndBasicEKCAuthorizationRequest : RPCBasic
    {
        public RPCUInt8 error;
        public RPCEndBasicEKCAuthorizationRequest()
        {
            error = new RPCUInt8();
        }
        override public bool SetPayload(ref byte[] in_payload)
        {
            if (!error.SetPayload(ref in_payload)) return false;
            return true;
        }

        override public byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();
            payload.AddRange(error.GetPayload());
            return payload.ToArray();
        }
    }
}
