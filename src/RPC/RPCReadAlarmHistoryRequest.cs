/*
 * Encodes and decodes an alarm-history query whose filter fields are optional. The filterOptions
 * byte carries one bit per filter. SetPayload reads that byte before the filters, so each filter
 * is read only if its bit is set; maxRecords, time and eventNumber always follow. Callers building
 * a request set the bits with SetFilterOptionsBit, so that GetPayload writes the matching filters.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCReadAlarmHistoryRequest : RPCBasic
    {
        public RPCUInt8 searchType;
		public RPCUInt8 sortOrder;
		/// <summary>
		/// A one-byte bit set whose bits are named by FilterOption.
		/// </summary>
		public RPCByteArray filterOptions;
		public RPCUInt16 alarmGroupFilter;
		public RPCUInt16 alarmPriorityFilter;
		public RPCUInt16 deviceFilter;
		public RPCUInt16 featureTypeFilter;
		public RPCUInt32 featureIdFilter;
        public RPCUInt8 maxRecords;
		public RPCLocalWinterTime time;
        public RPCUInt16 eventNumber;
        public RPCReadAlarmHistoryRequest()
		{    
            searchType = new RPCUInt8();
            sortOrder = new RPCUInt8();
		    filterOptions = new RPCByteArray(1);
			alarmGroupFilter = new RPCUInt16();
			alarmPriorityFilter = new RPCUInt16();
			deviceFilter = new RPCUInt16();
			featureTypeFilter = new RPCUInt16();
			featureIdFilter = new RPCUInt32();
		    maxRecords = new RPCUInt8();
			time = new RPCLocalWinterTime();
            eventNumber = new RPCUInt16();
		}

        /// <summary>
        /// Changes only the named bit; for example, setting AlarmGroupFilter and DeviceFilter on a
        /// zero byte gives 0x14.
        /// </summary>
        public void SetFilterOptionsBit(FilterOption bit, bool value)
		{
			if(value == true)
				filterOptions.payload[0] |= (byte)bit;
			else
				filterOptions.payload[0] &= (byte)~bit;
		}

       public override bool SetPayload(ref byte[] in_payload)
        {
			if (searchType.SetPayload(ref in_payload) == false)
				return false;

			if (sortOrder.SetPayload(ref in_payload) == false)
				return false;

            if (filterOptions.SetPayload(ref in_payload) == false)
				return false;

            // Filters are read in a fixed order, from group down to feature ID, highest bit first.
            // For example, a byte of 0x14 reads alarmGroupFilter and then deviceFilter and skips
            // the other three, which keep their constructor values.
            if(GetFilterOptionsBit(FilterOption.AlarmGroupFilter))
            {
                if (alarmGroupFilter.SetPayload(ref in_payload) == false)
                    return false;
            }

            if(GetFilterOptionsBit(FilterOption.AlarmPriorityFilter))
            {
                if (alarmPriorityFilter.SetPayload(ref in_payload) == false)
                    return false;
            }

            if(GetFilterOptionsBit(FilterOption.DeviceFilter))
            {
                if (deviceFilter.SetPayload(ref in_payload) == false)
                    return false;
            }

             if(GetFilterOptionsBit(FilterOption.FeatureType))
            {
                if (featureTypeFilter.SetPayload(ref in_payload) == false)
                    return false;
            }

            if(GetFilterOptionsBit(FilterOption.FeatureID))
            {
                if (featureIdFilter.SetPayload(ref in_payload) == false)
                    return false;
            }

			// These three fields follow whether or not any filters were present.
			if (maxRecords.SetPayload(ref in_payload) == false)
				return false;

			if (time.SetPayload(ref in_payload) == false)
				return false;

            if (eventNumber.SetPayload(ref in_payload) == false)
				return false;
            return true;
        }

        private bool GetFilterOptionsBit(FilterOption bit)
		{
			// Reads the bit from the byte currently held, so it reflects either the value
			// SetPayload parsed or what SetFilterOptionsBit set.
			return ((filterOptions.payload[0] & (byte)bit) > 0);
		}

        public override byte[] GetPayload()
        {
			List<byte> temp = new List<byte>();

			temp.AddRange(searchType.GetPayload());
			temp.AddRange(sortOrder.GetPayload());
			temp.AddRange(filterOptions.GetPayload());
            // Each check mirrors SetPayload, so the filters are written in the order they are read
            // back.
            if(GetFilterOptionsBit(FilterOption.AlarmGroupFilter))
				temp.AddRange(alarmGroupFilter.GetPayload());
            if(GetFilterOptionsBit(FilterOption.AlarmPriorityFilter))
				temp.AddRange(alarmPriorityFilter.GetPayload());
            if(GetFilterOptionsBit(FilterOption.DeviceFilter))
				temp.AddRange(deviceFilter.GetPayload());
            if(GetFilterOptionsBit(FilterOption.FeatureType))
				temp.AddRange(featureTypeFilter.GetPayload());
            if(GetFilterOptionsBit(FilterOption.FeatureID))
				temp.AddRange(featureIdFilter.GetPayload());
            temp.AddRange(maxRecords.GetPayload());
			temp.AddRange(time.GetPayload());
            temp.AddRange(eventNumber.GetPayload());
            return temp.ToArray();
        }

        public enum SearchType
        {
			ActiveAlarms = 0,
			ClearedAlarmsSortedOnOccurrence = 1,
			ClearedAlarmsSortedOnClearance = 2,
        }      

        public enum SortOrder
        {
			Backwards = 0,
			Forward = 1,
        } 

        /// <summary>
        /// Only the low five bits have names. Each value is a single bit, so they combine with OR.
        /// </summary>
        public enum FilterOption
        {
			AlarmGroupFilter = 0b00010000,
			AlarmPriorityFilter = 0b00001000,
			DeviceFilter = 0b00000100,
			FeatureType = 0b00000010,
			FeatureID = 0b00000001,
        }  
        
    }
}
