/*
 * Carries a list of parameter identifiers to read, encoded as an item count followed by the
 * identifiers. Decoding loops on the count read from the buffer, while encoding loops on the list,
 * so numberOfItems should be set to parameterIdList.Count before encoding.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCReadParameterValuesRequest : RPCBasic
    {
        public RPCUInt16 numberOfItems;
        public List<RPCUInt32> parameterIdList;

        public RPCReadParameterValuesRequest() : base()
        {
            numberOfItems = new RPCUInt16();
            parameterIdList = new List<RPCUInt32>();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!numberOfItems.SetPayload(ref in_payload)) return false;

            // Identifiers are appended without clearing the list; the first one that fails ends
            // decoding with false.
            for (int i = 0; i < numberOfItems.GetValue(); i++)
            {
                RPCUInt32 par = new RPCUInt32();
                if (par.SetPayload(ref in_payload))
                {
                    this.parameterIdList.Add(par);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> buff = new List<byte>();
            buff.AddRange(numberOfItems.GetPayload());
            for (int i = 0; i < this.parameterIdList.Count; i++)
            {
                buff.AddRange(this.parameterIdList[i].GetPayload());
            }
            return buff.ToArray();
        }
    }
}
