/*
 * Holds a file's size, hash and creation date and converts them to and from a byte payload.
 * SetPayload reads the three fields in order from the shared ref array and stops at the first one
 * that fails. GetPayload concatenates them in the same order, so the two methods must stay in
 * step.
 */
using System.Collections.Generic;

namespace RPC
{
	public class RPCFileProperties : RPCBasic
    {
         public RPCUInt32 fileSize;
	     public RPCByteArray hashValue;
		 public RPCTimestamp creationDate;

        public RPCFileProperties()
		{    
		    fileSize = new RPCUInt32();
		    hashValue = new RPCByteArray(32);
		    creationDate = new RPCTimestamp();
		}

        public override bool SetPayload(ref byte[] in_payload)
        {
		    if (fileSize.SetPayload(ref in_payload) == false)
                return false;
		    if (hashValue.SetPayload(ref in_payload) == false)
				return false;
            if (creationDate.SetPayload(ref in_payload) == false)
				return false;
            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> temp = new List<byte>();
            temp.AddRange(fileSize.GetPayload());
            temp.AddRange(hashValue.GetPayload());
            temp.AddRange(creationDate.GetPayload());
           return temp.ToArray();
        }
    }
}
