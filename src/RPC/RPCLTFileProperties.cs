/*
 * Holds the same content as the file-properties message without the creation date: a size, then a
 * hash. SetPayload reads them in that order from the ref array and exits early on failure.
 * GetPayload writes them back in the same order.
 */
using System.Collections.Generic;

namespace RPC
{
	public class RPCLTFileProperties : RPCBasic
    {
         public RPCUInt32 fileSize;
	     public RPCByteArray hashValue;

        public RPCLTFileProperties()
		{    
		    fileSize = new RPCUInt32();
		    hashValue = new RPCByteArray(32);
		}

        public override bool SetPayload(ref byte[] in_payload)
        {
		    if (fileSize.SetPayload(ref in_payload) == false)
                return false;
		    if (hashValue.SetPayload(ref in_payload) == false)
				return false;
            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> temp = new List<byte>();
            temp.AddRange(fileSize.GetPayload());
            temp.AddRange(hashValue.GetPayload());
            return temp.ToArray();
        }
    }
}
