/*
 * Holds a request made of two values, the most records to return and the index to start from, and
 * converts it to and from bytes. Decoding reads them from the shared buffer in the same order that
 * encoding writes them, so the two methods must change together.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCLTReadLogItemsRequest : RPCBasic
    {
        public RPCUInt16 maxRecords;
        public RPCUInt16 startIndex;

        public RPCLTReadLogItemsRequest() : base()
        {
            maxRecords = new RPCUInt16();
            startIndex = new RPCUInt16();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!maxRecords.SetPayload(ref in_payload)) return false;
            if (!startIndex.SetPayload(ref in_payload)) return false;
            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> buff = new List<byte>();
            buff.AddRange(maxRecords.GetPayload());
            buff.AddRange(startIndex.GetPayload());
            return buff.ToArray();
        }

    }
}
