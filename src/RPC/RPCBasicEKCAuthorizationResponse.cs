/*
 * Decodes and encodes an authorization response of five fields: authorization type, access level,
 * session type, session id and an error code. SetPayload hands the same buffer reference to each
 * field in turn, and GetPayload appends their bytes in that same order, so a response encoded by
 * GetPayload decodes back field for field.
 */
using System.Collections.Generic;
namespace RPC
{
    public class RPCBasicEKCAuthorizationResponse : RPCBasic
    {
        public RPCUInt8 authorizationType;
        public RPCUInt8 accessLevel;
        public RPCUInt8 sessionType;
        public RPCUInt16 sessionId;
        public RPCUInt8 error;

        public RPCBasicEKCAuthorizationResponse()
        {
            authorizationType = new RPCUInt8();
            accessLevel = new RPCUInt8();
            sessionType = new RPCUInt8();
            sessionId = new RPCUInt16();
            error = new RPCUInt8();
        }
        //this must be implemented by all datatypes
        // this method will get the correct payload from the given buffer and remove the payload from the given buffer
        public override bool SetPayload(ref byte[] in_payload)
        {
            // Parsing stops at the first field that fails. Fields read before it keep their new
            // values and later ones keep their old values, so a false return can leave the object
            // partly updated.
            if (false == authorizationType.SetPayload(ref in_payload))
            {
                return false;
            }
            if (false == accessLevel.SetPayload(ref in_payload))
            {
                return false;
            }
            if (false == sessionType.SetPayload(ref in_payload))
            {
                return false;
            }
            if (false == sessionId.SetPayload(ref in_payload))
            {
                return false;
            }
            if (false == error.SetPayload(ref in_payload))
            {
                return false;
            }
            return true;
        }
        public override byte[] GetPayload()
        {
            List<byte> bytePayload = new List<byte>();
            bytePayload.AddRange(authorizationType.GetPayload());
            bytePayload.AddRange(accessLevel.GetPayload());
            bytePayload.AddRange(sessionType.GetPayload());
            bytePayload.AddRange(sessionId.GetPayload());
            bytePayload.AddRange(error.GetPayload());
            return bytePayload.ToArray();
        }
    }
}
