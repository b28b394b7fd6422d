/*
 * Carries one block of file data: a block number followed by a data array of fixed length, which
 * is 508 bytes unless the constructor is given another length.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCDataRWFile : RPCBasic
    {
        public RPCUInt32 blockNumber;
        public RPCByteArray dataArray;
        public RPCDataRWFile(short len = 508)
        {
            blockNumber = new RPCUInt32();
            dataArray = new RPCByteArray(len);
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (false == blockNumber.SetPayload(ref in_payload))
            {
                return false;
            }
            if (false == dataArray.SetPayload(ref in_payload))
            {
                return false;
            }
            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> bytePayload = new List<byte>();
            bytePayload.AddRange(blockNumber.GetPayload());
            // The data array's length never changes, so e.g. SetValue with 100 bytes into a new
            // 508-byte array leaves the other 408 bytes at zero.
            bytePayload.AddRange(dataArray.GetPayload());
            return bytePayload.ToArray();
        }
    }
}
