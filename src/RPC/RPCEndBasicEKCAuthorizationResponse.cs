/*
 * Message body holding a single RPCUInt8 error field, decoded by SetPayload from the front of the
 * shared buffer and re-encoded by GetPayload.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCEndBasicEKCAuthorizationResponse : RPCBasic
    {
        public RPCUInt8 error;
        /// <summary>
        /// Private view of the same value as error; assignments are discarded because the setter is
        /// empty.
        /// </summary>
        byte status { get { return error.GetValue(); } set { } }

        public RPCEndBasicEKCAuthorizationResponse()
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
