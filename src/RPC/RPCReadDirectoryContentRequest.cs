/*
 * Wraps a single UTF-8 path name as a request payload. SetPayload fills it from the ref array and
 * fails only when that field fails, and GetPayload returns that field's bytes.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCReadDirectoryContentRequest : RPCBasic
    {
        public RPCUtf8 pathName;

        public RPCReadDirectoryContentRequest()
        {
            pathName = new RPCUtf8();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (pathName.SetPayload(ref in_payload) == false)
                return false;

            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> temp = new List<byte>();

            temp.AddRange(pathName.GetPayload());

            return temp.ToArray();
        }
    }
}
