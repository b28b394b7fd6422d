/*
 * Decodes and encodes a message holding only a block number: SetPayload fills that one field from
 * the shared buffer, and GetPayload returns that field's bytes.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCAckRWFile : RPCBasic
    {
        public RPCUInt32 blockNumber;

        public RPCAckRWFile()
        {
            blockNumber = new RPCUInt32();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (false == blockNumber.SetPayload(ref in_payload))
            {
                return false;
            }
            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> bytePayload = new List<byte>();
            bytePayload.AddRange(blockNumber.GetPayload());
            return bytePayload.ToArray();
        }
    }
}
