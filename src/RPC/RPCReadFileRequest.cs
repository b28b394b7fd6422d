/*
 * Carries one UTF-8 file name as a request payload. SetPayload reads it from the ref array, and
 * GetPayload writes it back with the same layout.
 */
using System.Collections.Generic;

namespace RPC
{
	public class RPCReadFileRequest : RPCBasic
    {
		public RPCUtf8 fileName;

        public RPCReadFileRequest()
		{    
		    fileName = new RPCUtf8();
		}

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (fileName.SetPayload(ref in_payload) == false)
                return false;
            return true;
        }

        public override byte[] GetPayload()
		{
			List<byte> temp = new List<byte>();
			temp.AddRange(fileName.GetPayload());
			return temp.ToArray();
		}
    }
}
