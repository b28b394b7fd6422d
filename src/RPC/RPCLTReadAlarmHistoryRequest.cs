/*
 * Encodes and decodes an alarm-history request made of an event ID followed by a search-type byte.
 * SetPayload reads them in that order from the ref array and exits early on failure, and
 * GetPayload writes them in the same order.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCLTReadAlarmHistoryRequest : RPCBasic
    {
        public RPCUInt32 eventId;
		public RPCUInt8 searchType;

		public RPCLTReadAlarmHistoryRequest()
		{   
		    eventId = new RPCUInt32();
		    searchType = new RPCUInt8();
		}

       public override bool SetPayload(ref byte[] in_payload)
        {
			if (eventId.SetPayload(ref in_payload) == false)
				return false;

			if (searchType.SetPayload(ref in_payload) == false)
				return false;

            return true;
        }

        public override byte[] GetPayload()
        {
			List<byte> temp = new List<byte>();

			temp.AddRange(eventId.GetPayload());
			temp.AddRange(searchType.GetPayload());
            return temp.ToArray();
        }

        /// <summary>
        /// Each value is a separate single bit: 1, 2 and 4.
        /// </summary>
        public enum SearchType
        {
			OffAlarms = 0x01,
			OnAlarms = 0x02,
			EventAlarms = 0x04,
        }           
    }
}
