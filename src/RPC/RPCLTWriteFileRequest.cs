/*
 * Carries a file write request made of a UTF-8 file name, a file size and a hash field built with
 * length 32. The three are read in that order from one buffer passed by reference and written back
 * in the same order.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCLTWriteFileRequest : RPCBasic
    {
        
        public RPCUtf8 fileName;
        public RPCUInt32 fileSize;
        public RPCByteArray hashValue;

        public RPCLTWriteFileRequest()
        {
            fileName = new RPCUtf8();
            fileSize = new RPCUInt32();
            hashValue = new RPCByteArray(32);
        }

        /// <summary>
        /// Returns false at the first field that cannot be read, leaving the later fields
        /// untouched.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {
            if(!fileName.SetPayload(ref in_payload)){return false;}
            if(!fileSize.SetPayload(ref in_payload)){return false;}
            if(!hashValue.SetPayload(ref in_payload)){return false;}

            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();
            payload.AddRange(fileName.GetPayload());
            payload.AddRange(fileSize.GetPayload());
            payload.AddRange(hashValue.GetPayload());
            
            return payload.ToArray();
        }
    }
}
