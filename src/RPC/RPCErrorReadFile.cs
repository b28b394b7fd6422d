/*
 * Error body for a file read: an RPCUInt16 code followed by an RPCUtf8 message. SetPayload
 * consumes them from the shared buffer in that order and stops at the first failure, leaving
 * earlier fields filled. GetPayload concatenates them in the same order.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCErrorReadFile : RPCBasic
    {
        public RPCUInt16 errorCode;
        public RPCUtf8 errorMessage;
        public RPCErrorReadFile()
        {
            errorCode = new RPCUInt16();
            errorMessage = new RPCUtf8();
        }

        override public bool SetPayload(ref byte[] in_payload)
        {
            if (!errorCode.SetPayload(ref in_payload)) return false;
            if (!errorMessage.SetPayload(ref in_payload)) return false;
            return true;
        }

        override public byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();
            payload.AddRange(errorCode.GetPayload());
            payload.AddRange(errorMessage.GetPayload());
            return payload.ToArray();
        }
    }
}
