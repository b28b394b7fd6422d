/*
 * Parses and builds one alarm-history response record. The record holds the block number, the
 * alarm, device and site IDs, the event type, the occurred and cleared timestamps, and then the
 * common alarm data. SetPayload reads the fields in that order from the ref array and exits early
 * on failure; GetPayload writes them back in the same order.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCReadAlarmHistoryResponse : RPCBasic
    {
        public RPCUInt16 blockNumber;
		public RPCUInt32 alarmId;
		public RPCUInt16 deviceId;
        public RPCUInt32 siteId;

        public RPCUInt8 currentEventType;

		public RPCTimestamp occurred;
		public RPCTimestamp cleared;

		public RPCCommonAlarmData commonAlarmData;

        public RPCReadAlarmHistoryResponse()
		{   
		    blockNumber = new RPCUInt16();
		    alarmId = new RPCUInt32();
		    deviceId = new RPCUInt16();
		    siteId = new RPCUInt32();
		    currentEventType = new RPCUInt8();
		    occurred = new RPCTimestamp();
            cleared = new RPCTimestamp();
			commonAlarmData = new RPCCommonAlarmData();
		}

	
       public override bool SetPayload(ref byte[] in_payload)
        {
			if (blockNumber.SetPayload(ref in_payload) == false)
				return false;
			if (alarmId.SetPayload(ref in_payload) == false)
				return false;
			if (deviceId.SetPayload(ref in_payload) == false)
				return false;
			if (siteId.SetPayload(ref in_payload) == false)
				return false;
			if (currentEventType.SetPayload(ref in_payload) == false)
				return false;
			if (occurred.SetPayload(ref in_payload) == false)
				return false;
            if (cleared.SetPayload(ref in_payload) == false)
				return false;
			// The event type read above is passed in, so the layout of the common data depends on
			// it, and currentEventType must be parsed first.
			if (commonAlarmData.SetPayload(ref in_payload, currentEventType.GetValue()) == false)
				return false;
            return true;
        }

        public override byte[] GetPayload()
        {
			List<byte> temp = new List<byte>();

			temp.AddRange(blockNumber.GetPayload());
			temp.AddRange(alarmId.GetPayload());
			temp.AddRange(deviceId.GetPayload());
			temp.AddRange(siteId.GetPayload());
			temp.AddRange(currentEventType.GetPayload());
			temp.AddRange(occurred.GetPayload());
		    temp.AddRange(cleared.GetPayload());
			// Unlike its SetPayload, this call takes no event type.
			temp.AddRange(commonAlarmData.GetPayload());
            
            return temp.ToArray();
        }
    }
}
