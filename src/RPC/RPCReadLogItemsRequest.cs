/*
 * Builds and parses a log-items query whose filter fields are optional. A one-byte bitmask comes
 * first, and each FilterOption bit that is set means its matching filter field follows, in enum
 * order; a cleared bit means that field is absent from the bytes. The record cap and start index
 * always close the message. Callers set bits through SetFilterOptionsBit and fill the chosen
 * fields before encoding.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCReadLogItemsRequest : RPCBasic
    {
        public RPCByteArray filterOptions;
        public RPCUInt32 siteFilter;
        public RPCUInt16 deviceFilter;
        public RPCUInt16 featureTypeFilter;
        public RPCUInt32 featureFilter;
        public RPCUInt16 parameterTypeFilter;
        public RPCUInt16 parameterDataTypeFilter;
        public RPCUInt32 parameterIdFilter;
        public RPCUInt16 maxRecords;
        public RPCUInt16 startIndex;

        public RPCReadLogItemsRequest() : base()
        {
            filterOptions = new RPCByteArray(1);
            siteFilter = new RPCUInt32();
            deviceFilter = new RPCUInt16();
            featureTypeFilter = new RPCUInt16();
            featureFilter = new RPCUInt32();
            parameterTypeFilter = new RPCUInt16();
            parameterDataTypeFilter = new RPCUInt16();
            parameterIdFilter = new RPCUInt32();
            maxRecords = new RPCUInt16();
            startIndex = new RPCUInt16();
        }


        /// <summary>
        /// Values are bit positions in filterOptions, not masks; LocalParameterIdFilter selects the
        /// parameterIdFilter field.
        /// </summary>
        public enum FilterOption
        {
            SiteFilter = 0,
            DeviceFilter = 1,
            FeatureTypeFilter = 2,
            FeatureFilter = 3,
            ParameterTypeFilter = 4,
            ParameterDataTypeFilter = 5,
            LocalParameterIdFilter = 6
        }

        /// <summary>
        /// Shifts 1 by the bit position to get the mask, so DeviceFilter (1) gives 0x02. Setting
        /// ORs the mask in, and clearing ANDs with its complement 0xFD. Other bits are untouched.
        /// </summary>
        public void SetFilterOptionsBit(FilterOption bit, bool value)
        {
            if (value)
            {
                this.filterOptions.payload[0] |= (byte)(1 << (int)bit);
            }
            else
            {
                this.filterOptions.payload[0] &= (byte)~(1 << (int)bit);
            }
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            // The bitmask must be read first because its bits decide which of the following fields
            // are present.
            if (!filterOptions.SetPayload(ref in_payload)) return false;

            // Checked in the same fixed order that encoding uses; the order of these blocks is the
            // wire order.
            if (GetFilterOptionsBit(FilterOption.SiteFilter))
            {
                if (!siteFilter.SetPayload(ref in_payload)) return false;
            }

            if (GetFilterOptionsBit(FilterOption.DeviceFilter))
            {
                if (!deviceFilter.SetPayload(ref in_payload)) return false;
            }

            if (GetFilterOptionsBit(FilterOption.FeatureTypeFilter))
            {
                if (!featureTypeFilter.SetPayload(ref in_payload)) return false;
            }

            if (GetFilterOptionsBit(FilterOption.FeatureFilter))
            {
                if (!featureFilter.SetPayload(ref in_payload)) return false;
            }

            if (GetFilterOptionsBit(FilterOption.ParameterTypeFilter))
            {
                if (!parameterTypeFilter.SetPayload(ref in_payload)) return false;
            }

            if (GetFilterOptionsBit(FilterOption.ParameterDataTypeFilter))
            {
                if (!parameterDataTypeFilter.SetPayload(ref in_payload)) return false;
            }

            if (GetFilterOptionsBit(FilterOption.LocalParameterIdFilter))
            {
                if (!parameterIdFilter.SetPayload(ref in_payload)) return false;
            }

            // These two fields are present regardless of the bitmask.
            if (!maxRecords.SetPayload(ref in_payload)) return false;
            if (!startIndex.SetPayload(ref in_payload)) return false;

            return true;
        }

        private bool GetFilterOptionsBit(FilterOption bit)
        {
            // For example, a byte of 0x05 reports SiteFilter and FeatureTypeFilter as set and all
            // other options as clear.
            return (this.filterOptions.payload[0] & (1 << (int)bit)) > 0;
        }

        public override byte[] GetPayload()
        {
            List<byte> buff = new List<byte>();
            buff.AddRange(filterOptions.GetPayload());

            // A field whose bit is clear is left out even if it holds a value, so setting a filter
            // value alone has no effect.
            if (GetFilterOptionsBit(FilterOption.SiteFilter))
            {
                buff.AddRange(siteFilter.GetPayload());
            }

            if (GetFilterOptionsBit(FilterOption.DeviceFilter))
            {
                buff.AddRange(deviceFilter.GetPayload());
            }

            if (GetFilterOptionsBit(FilterOption.FeatureTypeFilter))
            {
                buff.AddRange(featureTypeFilter.GetPayload());
            }

            if (GetFilterOptionsBit(FilterOption.FeatureFilter))
            {
                buff.AddRange(featureFilter.GetPayload());
            }

            if (GetFilterOptionsBit(FilterOption.ParameterTypeFilter))
            {
                buff.AddRange(parameterTypeFilter.GetPayload());
            }

            if (GetFilterOptionsBit(FilterOption.ParameterDataTypeFilter))
            {
                buff.AddRange(parameterDataTypeFilter.GetPayload());
            }

            if (GetFilterOptionsBit(FilterOption.LocalParameterIdFilter))
            {
                buff.AddRange(parameterIdFilter.GetPayload());
            }

            buff.AddRange(maxRecords.GetPayload());
            buff.AddRange(startIndex.GetPayload());

            return buff.ToArray();
        }
    }
}
