/*
 * Moves an authorization reply between its fields and bytes. SetPayload reads authorization type,
 * access level, session id and error, in that fixed order, from one buffer passed by reference.
 * GetPayload concatenates them back in the same order, so the field order is the byte layout.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCLTBasicEKCAuthorizationResponse : RPCBasic
    {
        public RPCUInt8 authorizationType;
        public RPCUInt8 accessLevel;
        public RPCUInt16 sessionId;
        public RPCUInt8 error;
        public RPCLTBasicEKCAuthorizationResponse()
        {
            authorizationType = new RPCUInt8();
            accessLevel = new RPCUInt8();
            sessionId = new RPCUInt16();
            error = new RPCUInt8();
        }

        /// <summary>
        /// Any field that fails ends the read with false, leaving earlier fields set and later ones
        /// at their constructor defaults.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {
            if(!authorizationType.SetPayload(ref in_payload)){return false;}
            if(!accessLevel.SetPayload(ref in_payload)){return false;}
            if(!sessionId.SetPayload(ref in_payload)){return false;}
            if(!error.SetPayload(ref in_payload)){return false;}

            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();

            payload.AddRange(authorizationType.GetPayload());
            payload.AddRange(accessLevel.GetPayload());
            payload.AddRange(sessionId.GetPayload());
            payload.AddRange(error.GetPayload());
            return payload.ToArray();
        }
    }
}
