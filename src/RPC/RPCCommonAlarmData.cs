/*
 * Decodes an alarm report whose layout depends on an event type the caller supplies, and encodes
 * it back. For On and Event reports the priority, group and text come first. For Off they are
 * absent, and priority and group are set to zero. A property count follows, then that many
 * properties, each of which picks the type of its value from its own data type field through
 * RPCDataTypeFactory.
 */
using System.Collections.Generic;

namespace RPC
{
    /// <summary>
    /// Remote alarm;
    /// Purpose : Transmit alarm report from device to monitor / terminal. 
    /// </summary>
    public class RPCCommonAlarmData
    {
        public RPCUInt8 priority;
        public RPCUInt16 alarmGroup;
        public RPCUtf8 alarmText;
        public RPCUInt8 propertyCount;
        public List<RPCAlarmProperty> properties;

        public RPCCommonAlarmData()
        {
            priority = new RPCUInt8();
            alarmGroup = new RPCUInt16();
            alarmText = new RPCUtf8();
            propertyCount = new RPCUInt8();
            properties = new List<RPCAlarmProperty>();
        }

        public enum EventType
	    {
            Off = 0,
            On = 1,
            Event = 2
        };

        /// <summary>
        /// Returns false at the first field or property that fails, and properties decoded before
        /// the failure stay in the list. Properties are appended to the existing list, which is not
        /// cleared first.
        /// </summary>
        public bool SetPayload(ref byte[] in_payload, byte currentEventType)
        {
            //on or event
            if (currentEventType == (byte)EventType.On || currentEventType == (byte)EventType.Event)
            {
                if (false == priority.SetPayload(ref in_payload))
                {
                    return false;
                }
                if (false == alarmGroup.SetPayload(ref in_payload))
                {
                    return false;
                }
                if (false == alarmText.SetPayload(ref in_payload))
                {
                    return false;
                }
            }
            else //off
            {
                // Any event type other than On or Event takes this branch, e.g. 0 or 7. alarmText
                // is neither read nor reset here, so it keeps its previous value.
                priority.SetValue(0);
                alarmGroup.SetValue(0);
            }

            if (false == propertyCount.SetPayload(ref in_payload))
            {
                return false;
            }

            for (int j = 0; j < propertyCount.GetValue(); j++)
            {
                var alarmProperty = new RPCAlarmProperty();
                if (alarmProperty.SetPayload(ref in_payload))
                {
                    properties.Add(alarmProperty);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes priority, group and text whatever event type was decoded, then the count and the
        /// properties. It indexes properties up to propertyCount, so the list must hold at least
        /// that many entries or the indexing throws.
        /// </summary>
        public byte[] GetPayload()
        {
            List<byte> bytePayload = new List<byte>();
            bytePayload.AddRange(priority.GetPayload());
            bytePayload.AddRange(alarmGroup.GetPayload());
            bytePayload.AddRange(alarmText.GetPayload());
            bytePayload.AddRange(propertyCount.GetPayload());
            for (var j = 0; j < propertyCount.GetValue(); j++)
            {
                RPCAlarmProperty temp = properties[j];
                bytePayload.AddRange(temp.GetPayload());
            }
            return bytePayload.ToArray();
        }

        /// <summary>
        /// One alarm property: a parameter id, a text id, a data type, and a value whose field type
        /// is chosen from the data type when decoding.
        /// </summary>
        public class RPCAlarmProperty : RPCBasic
        {
            public RPCUInt32 localParameterId;
            //no value
            public RPCUInt32 textId;
            //no value
            public RPCInt16 dataType;
            //no  value: see (dataType);
            public RPCField value;

            public RPCAlarmProperty()
            {
                localParameterId = new RPCUInt32();
                textId = new RPCUInt32();
                dataType = new RPCInt16();
            }
            public override bool SetPayload(ref byte[] in_payload)
            {
                if (false == localParameterId.SetPayload(ref in_payload))
                {
                    return false;
                }
                if (false == textId.SetPayload(ref in_payload))
                {
                    return false;
                }
                if (false == dataType.SetPayload(ref in_payload))
                {
                    return false;
                }

                short type = dataType.GetValue();
                // When the factory returns null for a data type, no value bytes are read and
                // GetPayload later writes none, so the property ends after its data type.
                value = RPCDataTypeFactory.GetByDataType(type);
                if (value != null && false == value.SetPayload(ref in_payload))
                {
                    return false;
                }

                return true;
            }

            public override byte[] GetPayload()
            {
                List<byte> bytePayload = new List<byte>();
                bytePayload.AddRange(localParameterId.GetPayload());
                bytePayload.AddRange(textId.GetPayload());
                bytePayload.AddRange(dataType.GetPayload());
                if (value != null)
                {
                    bytePayload.AddRange(value.GetPayload());
                }
                return bytePayload.ToArray();
            }
        }

    }
}
