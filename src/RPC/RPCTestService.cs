/*
 * Wraps one byte array, built from len with 512 as the default, and passes it through unchanged:
 * decoding fills it from the buffer, and encoding returns its bytes.
 */
using System;
using System.Collections.Generic;

namespace RPC
{
    public class RPCTestService : RPCBasic
    {
		public RPCByteArray dataArray;

        public RPCTestService(Int16 len=512) : base()
        {
            this.dataArray = new RPCByteArray(len);
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
			if (!this.dataArray.SetPayload(ref in_payload)) return false;

			return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> buff = new List<byte>();
            buff.AddRange(this.dataArray.GetPayload());

            return buff.ToArray();
        }
    }
}
