/*
 * Parses and builds an alarm-history response whose length depends on its own contents. After the
 * fixed IDs, the event type and two timestamps, the event type decides whether the priority,
 * group, text and property list follow. The property count read in that block then says how many
 * RPCLTAlarmProperty entries come next. Each entry picks the type of its value from its own data
 * type code. GetPayload follows the same conditions, so the count and the list must agree before
 * it is called.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCLTReadAlarmHistoryResponse : RPCBasic
    {
        public RPCUInt32 eventId;
        public RPCUInt32 alarmId;
		public RPCUInt8 eventType;
		public RPCLTTimestamp timestamp;
        public RPCLTTimestamp timestampOff;
        
        public RPCInt16 alarmPriority;   
		public RPCUInt32 alarmGroup;
		public RPCUtf8 alarmText;
		public RPCUInt8 numberOfPropreties;
        /// <summary>
        /// SetPayload fills this list with one entry per property read, and GetPayload reads the
        /// entries by index up to numberOfPropreties.
        /// </summary>
        public List<RPCLTAlarmProperty> properties;
        public RPCLTReadAlarmHistoryResponse()
		{   
		    eventId = new RPCUInt32();
		    alarmId = new RPCUInt32();
		    eventType = new RPCUInt8();
		    timestamp = new RPCLTTimestamp();
            timestampOff = new RPCLTTimestamp();
            
            alarmPriority = new RPCInt16();
			alarmGroup = new RPCUInt32();
			alarmText = new RPCUtf8(1);
		    numberOfPropreties = new RPCUInt8();
            properties = new List<RPCLTAlarmProperty>();
		}

        public class RPCLTAlarmProperty : RPCBasic
        {
            /* Represents an alarm property within the RPCLTReadAlarmHistoryResponse message,
            specifically the AlarmProperty parameter*/
            public RPCUInt32 parameterId;
		    public RPCInt16 dataType;
            /// <summary>
            /// The constructor leaves this null; SetPayload sets it to whatever the factory returns
            /// for dataType.
            /// </summary>
            public RPCField value;

            public RPCLTAlarmProperty()
            {   
                parameterId = new RPCUInt32();
                dataType = new RPCInt16();
            }

            public override bool SetPayload(ref byte[] in_payload)
            {
                if (parameterId.SetPayload(ref in_payload) == false)
                    return false;

                if (dataType.SetPayload(ref in_payload) == false)
					return false;


                short data_type = dataType.GetValue();
                // An unknown data type yields null, and the width of its value bytes is then
                // unknown, so the property fails as a value cut short does.
                value = RPCDataTypeFactory.GetByDataType(data_type);
                if(value == null || value.SetPayload(ref in_payload) == false)
                {
                    return false;
                }

                return true;
            }

            public override byte[] GetPayload()
            {
                List<byte> temp = new List<byte>();

                temp.AddRange(parameterId.GetPayload());
                temp.AddRange(dataType.GetPayload());
                // A property whose value was never set writes only its ID and data type.
                if(value != null)
                {
                    temp.AddRange(value.GetPayload());
                }
                return temp.ToArray();
            }
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
			if (eventId.SetPayload(ref in_payload) == false)
				return false;
			if (alarmId.SetPayload(ref in_payload) == false)
				return false;
			if (eventType.SetPayload(ref in_payload) == false)
				return false;
			if (timestamp.SetPayload(ref in_payload) == false)
				return false;
            if (timestampOff.SetPayload(ref in_payload) == false)
				return false;
            // Any event type other than Off, On or Event ends the message after timestampOff, and
            // the remaining fields keep their constructor values.
            if(eventType.GetValue() == (short)EventType.On || eventType.GetValue() == (short)EventType.Off || eventType.GetValue() == (short)EventType.Event)
            {
                if (alarmPriority.SetPayload(ref in_payload) == false)
                    return false;
                if (alarmGroup.SetPayload(ref in_payload) == false)
                    return false;
                if (alarmText.SetPayload(ref in_payload) == false)
                    return false;
                if (numberOfPropreties.SetPayload(ref in_payload) == false)
                    return false;
                // The loop bound is the count just read: a count of 3 reads three properties back
                // to back, and a count of 0 reads none.
                for(int i=0;i<numberOfPropreties.GetValue();i++)
                {
                    RPCLTAlarmProperty prop = new RPCLTAlarmProperty();
                    if(prop.SetPayload(ref in_payload))
                    {
                        properties.Add(prop);
                    }
                    else
                    {
                        // A property that fails stops the parse, but properties read before it
                        // stay in the list.
                        return false;
                    }
                }
            }
            return true;
        }

        public override byte[] GetPayload()
        {
			List<byte> temp = new List<byte>();

			temp.AddRange(eventId.GetPayload());
			temp.AddRange(alarmId.GetPayload());
			temp.AddRange(eventType.GetPayload());
			temp.AddRange(timestamp.GetPayload());
		    temp.AddRange(timestampOff.GetPayload());
            // This uses the same condition as SetPayload, so the optional block is written exactly
            // when it would be read back.
            if(eventType.GetValue() == (short)EventType.On || eventType.GetValue() == (short)EventType.Off || eventType.GetValue() == (short)EventType.Event)
            {
                temp.AddRange(alarmPriority.GetPayload());
                temp.AddRange(alarmGroup.GetPayload());
                temp.AddRange(alarmText.GetPayload());
                temp.AddRange(numberOfPropreties.GetPayload());
                // The loop indexes properties by the stored count. The list must hold at least
                // that many entries, or indexing throws ArgumentOutOfRangeException; entries
                // beyond the count are not written.
                for(int i=0;i<numberOfPropreties.GetValue();i++)
                {
                    temp.AddRange(properties[i].GetPayload());
                }
            }
            return temp.ToArray();
        }

        public enum EventType
        {
            Off = 0,
            On = 1,
            Event = 2,
        }       
    }
}
