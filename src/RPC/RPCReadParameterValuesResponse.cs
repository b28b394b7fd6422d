/*
 * Decodes and encodes a reply to a parameter-value read: an item count, then that many records.
 * Each record holds an identifier, a parameter type, a data type and a state, followed by a value
 * whose decoder RPCDataTypeFactory chooses from the data type. Decoding loops on the count from
 * the buffer, while encoding loops on the list, so whoever fills the list must keep the count
 * equal to its length.
 */
using System;
using System.Collections.Generic;

namespace RPC
{
    public class RPCReadParameterValuesResponse : RPCBasic
    {
        public RPCUInt16 numberOfItems;
        public List<RPCParameterRecord> parameterRecordList;

        public RPCReadParameterValuesResponse() : base()
        {
            numberOfItems = new RPCUInt16();
            parameterRecordList = new List<RPCParameterRecord>();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!numberOfItems.SetPayload(ref in_payload)) return false;
            // Records are appended without clearing the list; at the first failing record decoding
            // returns false, and earlier records stay.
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
            // Writes every listed record, regardless of numberOfItems.
            for (int i = 0; i < this.parameterRecordList.Count; i++)
            {
                buff.AddRange(this.parameterRecordList[i].GetPayload());
            }
            return buff.ToArray();
        }

        public class RPCParameterRecord : RPCBasic
        {
            public RPCUInt32 parameterId;
            public RPCUInt16 parameterType;
            public RPCInt16 dataType;
            public RPCUInt8 state;
            /// <summary>
            /// Null until SetPayload creates it from the decoded data type; the constructor does
            /// not set it.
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

            public RPCParameterRecord(): base()
            {
                this.parameterId = new RPCUInt32();
                this.parameterType = new RPCUInt16();
                this.dataType = new RPCInt16();
                this.state = new RPCUInt8();
            }

            public override bool SetPayload(ref byte[] in_payload)
            {
                if (!this.parameterId.SetPayload(ref in_payload)) return false;
                if (!this.parameterType.SetPayload(ref in_payload)) return false;
                if (!this.dataType.SetPayload(ref in_payload)) return false;
                if (!this.state.SetPayload(ref in_payload)) return false;

                // The data type has to be decoded before the value, since it decides which field
                // type reads the value's bytes.
                Int16 dType = this.dataType.GetValue();
                this.value = RPCDataTypeFactory.GetByDataType(dType);
                if (this.value != null)
                {
                    if (!this.value.SetPayload(ref in_payload)) return false;
                }
                else
                {
                    // A data type unknown to the factory fails the record rather than skipping the
                    // value.
                    return false;
                }

                return true;
            }

            public override byte[] GetPayload()
            {
                List<byte> buff = new List<byte>();

                buff.AddRange(this.parameterId.GetPayload());
                buff.AddRange(this.parameterType.GetPayload());
                buff.AddRange(this.dataType.GetPayload());
                buff.AddRange(this.state.GetPayload());

                // A record without a value encodes only its four leading fields.
                if(this.value != null)
                {
                    buff.AddRange(this.value.GetPayload());
                }

                return buff.ToArray();
            }
        }
    }

}
