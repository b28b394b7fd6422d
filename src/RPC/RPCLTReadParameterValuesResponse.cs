/*
 * Decodes and encodes a reply to a parameter-value read: an item count followed by that many
 * parameter records. Each record carries an identifier, a data type and a state, then a value
 * whose decoder RPCDataTypeFactory picks from the data type. Decoding loops on the count read from
 * the buffer, while encoding loops on the list, so the two can disagree if the count is not kept
 * in step.
 */
using System;
using System.Collections.Generic;

namespace RPC
{
    public class RPCLTReadParameterValuesResponse: RPCBasic
    {
        public RPCUInt16 numberOfItems;
        public List<RPCParameterRecord> parameterRecordList;

        public RPCLTReadParameterValuesResponse() : base()
        {
            numberOfItems = new RPCUInt16();
            parameterRecordList = new List<RPCParameterRecord>();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!numberOfItems.SetPayload(ref in_payload)) return false;
            // Records are appended without clearing the list; a record that fails stops decoding
            // with false, and earlier records remain.
            for (int i = 0; i < numberOfItems.GetValue(); i++)
            {
                RPCParameterRecord par = new RPCParameterRecord();
                if (par.SetPayload(ref in_payload))
                {
                    this.parameterRecordList.Add(par);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        override public byte[] GetPayload()
        {
            List<byte> buff = new List<byte>();
            buff.AddRange(numberOfItems.GetPayload());
            // Writes every record in the list after numberOfItems, so set numberOfItems to
            // parameterRecordList.Count before encoding or the header and body will disagree.
            for (int i = 0; i < this.parameterRecordList.Count; i++)
            {
                buff.AddRange(this.parameterRecordList[i].GetPayload());
            }
            return buff.ToArray();
        }

        public class RPCParameterRecord : RPCBasic
        {
            public RPCUInt32 parameterId;
            public RPCInt16 dataType;
            public RPCUInt8 state;
            /// <summary>
            /// Stays null after construction and is created only in SetPayload, from the decoded
            /// dataType.
            /// </summary>
            public RPCField value;

            public enum State
            {
                OutOfRange = 0x00,  	// Out of range.
                NAN = 0x01,             // Not a number.
                NotVisible = 0x02,      // Parameter is not visible for host.
                FreshnessNotGood = 0x03, // 	Freshness is not good (max.update time excided).
                ParameterWriteNotAllowed = 0x04,  //	Parameter is not writable.
                ParameterIdNotSupported = 0x05  //	Unsupported parameter Id.
            }

            public RPCParameterRecord() : base()
            {
                parameterId = new RPCUInt32();
                dataType = new RPCInt16();
                state = new RPCUInt8();
            }

            public override bool SetPayload(ref byte[] in_payload)
            {
                if (!parameterId.SetPayload(ref in_payload)) return false;
                if (!dataType.SetPayload(ref in_payload)) return false;
                if (!state.SetPayload(ref in_payload)) return false;

                Int16 dType = dataType.GetValue();
                // A data type the factory does not know yields null, and the whole record then
                // fails with false instead of reading the remaining bytes as a value.
                value = RPCDataTypeFactory.GetByDataType(dType);
                if (value != null)
                {
                    if (!value.SetPayload(ref in_payload)) return false;
                }
                else
                {
                    return false;
                }

                return true;
            }

            public override byte[] GetPayload()
            {
                List<byte> buff = new List<byte>();

                buff.AddRange(parameterId.GetPayload());
                buff.AddRange(dataType.GetPayload());
                buff.AddRange(state.GetPayload());

                // A record built by hand without a value encodes only its three header fields.
                if (value != null)
                {
                    buff.AddRange(value.GetPayload());
                }

                return buff.ToArray();
            }
        }
    }
}
