/*
 * Decodes and encodes one block of logged data: a header naming the block, error, log, parameter,
 * time window, service method and data type, followed by a data part. Only service method 0 has a
 * data part layout here, holding a count and that many timestamped samples. The header's data type
 * is passed down to each sample so that RPCDataTypeFactory can create the right value field, since
 * the samples carry no type of their own. Decoding consumes the shared buffer field by field and
 * returns false at the first failure.
 */
using System;
using System.Collections.Generic;

namespace RPC
{
    public class RPCReadLogDataResponse : RPCBasic
    {
        public RPCUInt16 blockNumber;
        public RPCUInt8 errorNumber;
        public RPCUInt16 logId;
        public RPCGlobalParameterId globalParameterId;
        public RPCLocalWinterTime startTime;
        public RPCLocalWinterTime endTime;
        public RPCUInt8 serviceMethod;
        public RPCInt16 dataType;
        /// <summary>
        /// SetPayload only ever stores an RPCDataPartMethod0 here, and GetPayload casts it back to
        /// that type; it stays null until a method 0 payload is decoded or a caller assigns it.
        /// </summary>
        public RPCBasic dataPart;

        public RPCReadLogDataResponse() : base()
        {
            blockNumber = new RPCUInt16();
            errorNumber = new RPCUInt8();
            logId = new RPCUInt16();
            globalParameterId = new RPCGlobalParameterId();
            startTime = new RPCLocalWinterTime();
            endTime = new RPCLocalWinterTime();
            serviceMethod = new RPCUInt8();
            dataType = new RPCInt16();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!blockNumber.SetPayload(ref in_payload)) return false;
            if (!errorNumber.SetPayload(ref in_payload)) return false;
            if (!logId.SetPayload(ref in_payload)) return false;
            if (!globalParameterId.SetPayload(ref in_payload)) return false;
            if (!startTime.SetPayload(ref in_payload)) return false;
            if (!endTime.SetPayload(ref in_payload)) return false;
            if (!serviceMethod.SetPayload(ref in_payload)) return false;
            if (!dataType.SetPayload(ref in_payload)) return false;

            // Any service method other than 0 fails decoding, after the whole header has already
            // been read into the fields.
            if (serviceMethod.GetValue() == 0)
            {
                // Built here rather than in the constructor because it needs the data type that
                // was just decoded.
                dataPart = new RPCDataPartMethod0(dataType.GetValue());
                if (!((RPCDataPartMethod0)dataPart).SetPayload(ref in_payload)) return false;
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
            buff.AddRange(blockNumber.GetPayload());
            buff.AddRange(errorNumber.GetPayload());
            buff.AddRange(logId.GetPayload());
            buff.AddRange(globalParameterId.GetPayload());
            buff.AddRange(startTime.GetPayload());
            buff.AddRange(endTime.GetPayload());
            buff.AddRange(serviceMethod.GetPayload());
            buff.AddRange(dataType.GetPayload());

            // Without a data part, or with a method other than 0, only the header is written.
            if (dataPart != null && serviceMethod.GetValue() == 0)
            {
                buff.AddRange(((RPCDataPartMethod0)dataPart).GetPayload());
            }

            return buff.ToArray();
        }

        public class RPCDataPartMethod0 : RPCBasic
        {
            /// <summary>
            /// Not part of this part's bytes; it comes from the outer header and is handed to every
            /// sample.
            /// </summary>
            private Int16 dataType;
            public RPCUInt16 numberOfFields;
            public List<RPCHistoryPoint> valueEntries;

            public RPCDataPartMethod0(Int16 dataType) : base()
            {
                this.dataType = dataType;
                numberOfFields = new RPCUInt16();
                valueEntries = new List<RPCHistoryPoint>();
            }

            public override bool SetPayload(ref byte[] in_payload)
            {
                if (!numberOfFields.SetPayload(ref in_payload)) return false;

                // Samples are appended without clearing valueEntries; the first sample that fails
                // ends decoding with false.
                for (int i = 0; i < numberOfFields.GetValue(); i++)
                {
                    RPCHistoryPoint p = new RPCHistoryPoint(dataType);
                    if (p.SetPayload(ref in_payload))
                    {
                        this.valueEntries.Add(p);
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

                buff.AddRange(numberOfFields.GetPayload());
                // Encodes numberOfFields samples, so that count must not exceed
                // valueEntries.Count; any extra entries are not written.
                for (int i = 0; i < numberOfFields.GetValue(); i++)
                {
                    RPCHistoryPoint p = valueEntries[i];
                    buff.AddRange(p.GetPayload());
                }

                return buff.ToArray();
            }

            /// <summary>
            /// A single sample: a timestamp followed by a value whose type is fixed by the data
            /// type given at construction.
            /// </summary>
            public class RPCHistoryPoint : RPCBasic
            {
                public RPCTimestamp timestamp;
                public RPCField value;
                public Int16 dataType;

                public RPCHistoryPoint(Int16 dataType) : base()
                {
                    this.dataType = dataType;
                    timestamp = new RPCTimestamp();
                    // Creating the value here lets a sample built by hand be encoded; SetPayload
                    // replaces it with a fresh instance.
                    value = RPCDataTypeFactory.GetByDataType(dataType);
                }
                public override bool SetPayload(ref byte[] in_payload)
                {
                    if (!timestamp.SetPayload(ref in_payload)) return false;
                    // A data type unknown to the factory yields no value and no bytes are consumed
                    // for it, yet the sample still counts as decoded. A value cut short fails it.
                    value = RPCDataTypeFactory.GetByDataType(dataType);
                    if (value != null)
                    {
                        if (!value.SetPayload(ref in_payload)) return false;
                    }

                    return true;
                }

                public override byte[] GetPayload()
                {
                    List<byte> buff = new List<byte>();
                    buff.AddRange(timestamp.GetPayload());

                    if (value != null)
                    {
                        buff.AddRange(value.GetPayload());
                    }

                    return buff.ToArray();
                }

                /// <summary>
                /// Starts at the Unix epoch in UTC and adds the raw time plus the time-zone and
                /// daylight-saving offsets, all taken as seconds. For example, time 3600 with
                /// offsets 3600 and 0 gives 1970-01-01T02:00:00.000Z: the output is the
                /// offset-adjusted clock time, labelled with a literal Z.
                /// </summary>
                public string getTimeString()
                {
                  DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                  dt = dt.AddSeconds(timestamp.time.GetValue());
                  dt = dt.AddSeconds(timestamp.timeZoneOffset.GetValue());
                  dt = dt.AddSeconds(timestamp.daylightSavingOffset.GetValue());
                  // The value already has UTC kind, so ToUniversalTime leaves it unchanged.
                  return dt.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
                }
            }
        }
    }
}
