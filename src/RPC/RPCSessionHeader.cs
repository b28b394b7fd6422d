/*
 * Carries a session header made of a session type followed by a session identifier. Decoding reads
 * them from the shared buffer in that order and returns false if either field fails; encoding
 * writes them in the same order.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCSessionHeader : RPCBasic
    {
        public RPCUInt8 sessionType;
        public RPCUInt16 sessionId;

        public RPCSessionHeader() : base()
        {
            this.sessionType = new RPCUInt8();
            this.sessionId = new RPCUInt16();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!this.sessionType.SetPayload(ref in_payload)) return false;
            if (!this.sessionId.SetPayload(ref in_payload)) return false;

            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> buff = new List<byte>();
            buff.AddRange(this.sessionType.GetPayload());
            buff.AddRange(this.sessionId.GetPayload());

            return buff.ToArray();
        }
    }
}
