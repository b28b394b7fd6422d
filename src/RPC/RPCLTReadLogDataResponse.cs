/*
 * Decodes a log data reply into a list of timestamped points whose value type is chosen per reply.
 * The outer class always parses the body with the method-0 layout. The nested part reads an error
 * number, a data type and a point count, then that many points, each built from the data type so a
 * factory supplies the matching value field. Writing back emits the body only while serviceMethod
 * is 0; serviceMethod itself is neither read from nor written to the bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCLTReadLogDataResponse : RPCBasic
    {
        
        /// <summary>
        /// Declared as the base type but only ever assigned an RPCDataPartMethod0 here; both
        /// methods cast it back to that type.
        /// </summary>
        public RPCBasic valueEntries;
        public sbyte serviceMethod;

        public RPCLTReadLogDataResponse()
        {
            serviceMethod = 0;
        }
        /// <summary>
        /// Builds a fresh body on every call, so points from an earlier parse never carry over into
        /// this one.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {
            valueEntries = new RPCDataPartMethod0();
            return ((RPCDataPartMethod0)valueEntries).SetPayload(ref in_payload);

        }

        /// <summary>
        /// Returns an empty array when no body has been parsed or assigned, or when serviceMethod
        /// holds any value other than 0.
        /// </summary>
        public override byte[] GetPayload()
        {

            List<byte> payload = new List<byte>();
            if (valueEntries != null && serviceMethod == 0)
            {
                payload.AddRange(((RPCDataPartMethod0)valueEntries).GetPayload());
            }
            

            return payload.ToArray();
        }

        public class RPCDataPartMethod0 : RPCBasic
        {
            public RPCUInt8 errorNumber;
            public RPCInt16 dataType;
            public RPCUInt16 numberOfPoints;
            public List<RPCHistoryPoint> valueEntries;
            public RPCDataPartMethod0()
            {
                errorNumber = new RPCUInt8();
                dataType = new RPCInt16();
                numberOfPoints = new RPCUInt16();
                valueEntries = new List<RPCHistoryPoint>();
            }
            /// <summary>
            /// The count read here bounds the loop. With numberOfPoints 3, three points are read,
            /// each a timestamp followed by a value of the type named by dataType. The first point
            /// that fails ends the read with false, keeping the points already added. The list is
            /// only appended to, never cleared.
            /// </summary>
            public override bool SetPayload(ref byte[] in_payload)
            {
                if (!errorNumber.SetPayload(ref in_payload)) { return false; }
                if (!dataType.SetPayload(ref in_payload)) { return false; }
                if (!numberOfPoints.SetPayload(ref in_payload)) { return false; }
                for (int i = 0; i < numberOfPoints.GetValue(); i++)
                {
                    RPCHistoryPoint point = new RPCHistoryPoint(dataType.GetValue());
                    if (point.SetPayload(ref in_payload))
                    {
                        valueEntries.Add(point);
                    }
                    else
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Writes numberOfPoints entries rather than valueEntries.Count, so the list must hold
            /// at least that many points or indexing throws; extra list entries are not written.
            /// </summary>
            public override byte[] GetPayload()
            {
                List<byte> payload = new List<byte>();

                payload.AddRange(errorNumber.GetPayload());
                payload.AddRange(dataType.GetPayload());
               
                payload.AddRange(numberOfPoints.GetPayload());
                for (int i = 0; i < numberOfPoints.GetValue(); i++)
                {
                    RPCHistoryPoint point = valueEntries[i];
                    payload.AddRange(point.GetPayload());
                }
                return payload.ToArray();
            }

            
            public class RPCHistoryPoint : RPCBasic
            {
                public RPCLTTimestamp timestamp;
                public RPCField value;
                public Int16 dataType;

                /// <summary>
                /// The data type is kept so SetPayload can ask the factory again for a value field
                /// of the same type.
                /// </summary>
                public RPCHistoryPoint(Int16 dataType)
                {
                    this.dataType = dataType;
                    timestamp = new RPCLTTimestamp();
                    value = RPCDataTypeFactory.GetByDataType(dataType);
                }

                /// <summary>
                /// Returns true once the timestamp and the value are read: an unknown data type
                /// leaves value null and consumes no value bytes, and a value cut short fails.
                /// </summary>
                public override bool SetPayload(ref byte[] in_payload)
                {
                    if (!timestamp.SetPayload(ref in_payload)) { return false; }

                    // A fresh field replaces the one made in the constructor, so a repeated parse
                    // never reuses an old value.
                    value = RPCDataTypeFactory.GetByDataType(dataType);

                    if (value != null && !value.SetPayload(ref in_payload))
                        return false;

                    return true;
                }

                public override byte[] GetPayload()
                {
                    List<byte> payload = new List<byte>();

                    payload.AddRange(timestamp.GetPayload());

                    if (value != null)
                    {
                        payload.AddRange(value.GetPayload());
                    }


                    return payload.ToArray();
                }

                /// <summary>
                /// Adds the timestamp's seconds and its daylight saving offset to the Unix epoch
                /// and formats the sum in UTC with milliseconds. For example, time 3600 with offset
                /// 0 gives 1970-01-01T01:00:00.000Z. The start value is already UTC, so
                /// ToUniversalTime leaves it unchanged.
                /// </summary>
                public string getTimeString()
                {
                    DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    epoch = epoch.AddSeconds(timestamp.time.GetValue());
                    epoch = epoch.AddSeconds(timestamp.daylightSavingOffset.GetValue());

                    return epoch.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
                }
            }
        }
    }
}
