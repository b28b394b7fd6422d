/*
 * Record for one file: an RPCUtf8 name, an RPCUInt8 type and RPCLTFileProperties, in that fixed
 * order. SetPayload lets each field consume its bytes from the shared buffer and returns false at
 * the first field that fails, leaving earlier fields filled. GetPayload concatenates the fields in
 * the same order, so its output can feed back into SetPayload.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCFileRecords : RPCBasic
    {
        public RPCUtf8 name;
        public RPCUInt8 type;
        public RPCLTFileProperties properties;

        public RPCFileRecords()
        {
            name = new RPCUtf8();
            type = new RPCUInt8();
            properties = new RPCLTFileProperties();
            
        }

        override public bool SetPayload(ref byte[] in_payload)
        {
            if (!name.SetPayload(ref in_payload)) return false;
            if (!type.SetPayload(ref in_payload)) return false;
            if (!properties.SetPayload(ref in_payload)) return false;
            return true;
        }

        override public byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();
            payload.AddRange(name.GetPayload());
            payload.AddRange(type.GetPayload());
            payload.AddRange(properties.GetPayload());
            return payload.ToArray();
        }
    }
}
