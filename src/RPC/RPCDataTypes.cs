/*
 * Defines the RPC wire types that convert to and from big-endian byte arrays. Integer fields keep
 * their bytes in payload and convert them through SetValue and GetValue. RPCUtf8 holds a
 * zero-terminated UTF-8 string. Composite types such as the two timestamps and the write-parameter
 * request and response hold field objects. They decode by passing one ref buffer to each part's
 * SetPayload in declaration order, and they encode by joining each part's GetPayload in that same
 * order. A composite decode returns false at the first part that fails and reads nothing after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RPC
{
    /// <summary>
    /// Pairs an epoch time with a signed offset byte, with the time written first.
    /// </summary>
    public class RPCLTTimestamp : RPCBasic
    {
        public RPCEpochTime time;
        public RPCInt8     daylightSavingOffset;

        public UInt32 epochTimeSec
        {
            get { return time.GetValue(); }
            set { }
        }
        public sbyte dltSec
        {
            get { return daylightSavingOffset.GetValue(); }
            set { }
        }

        public RPCLTTimestamp()
        {
            time = new RPCEpochTime();
            daylightSavingOffset = new RPCInt8();
        }

        /// <summary>
        /// Reads the time and then the offset from the same buffer, in the order GetPayload writes
        /// them. If the time fails, the offset is never read.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!time.SetPayload(ref in_payload))
                return false;

            if (!daylightSavingOffset.SetPayload(ref in_payload))
                return false;

            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> r_payload = new List<byte>();

            r_payload.AddRange(time.GetPayload());
            r_payload.AddRange(daylightSavingOffset.GetPayload());
            
            return r_payload.ToArray();
        }

        public string GetStringValue()
        {
            // Starts from a UTC DateTime at the 1970 epoch. AddSeconds keeps that kind, so
            // ToUniversalTime leaves the value unchanged and no local-time shift enters the
            // output.
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dateTime = dateTime.AddSeconds(time.GetValue());

            // The offset is signed and counts 900-second steps. For example, time 7200 with offset
            // -4 gives 7200 - 3600 = 3600 s, printed as 1970-01-01T01:00:00.000Z. When time equals
            // uint.MaxValue the offset is not applied.
            if (time.GetValue() != uint.MaxValue)
                dateTime = dateTime.AddSeconds(900 * daylightSavingOffset.GetValue());

            return dateTime.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
        }
    }

    /// <summary>
    /// Epoch time followed by two unsigned offset bytes, time zone first then daylight. Both
    /// offsets are added as plain seconds, unlike the 900-second steps used by RPCLTTimestamp.
    /// </summary>
    public class RPCTimestamp : RPCBasic
    {
        public RPCEpochTime time;
        public RPCUInt8     timeZoneOffset;
        public RPCUInt8     daylightSavingOffset;

        public UInt32 epochTimeSec
        {
            get { return time.GetValue(); }
            set { }
        }
        public byte tzSec
        {
            get { return timeZoneOffset.GetValue(); }
            set { }
        }
        public byte dltSec
        {
            get { return daylightSavingOffset.GetValue(); }
            set { }
        }

        public RPCTimestamp()
        {
            time = new RPCEpochTime();
            timeZoneOffset = new RPCUInt8();
            daylightSavingOffset = new RPCUInt8();
        }

        /// <summary>
        /// Same ordered read as RPCLTTimestamp, with the time-zone byte read before the daylight
        /// byte.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!time.SetPayload(ref in_payload))
                return false;

            if (!timeZoneOffset.SetPayload(ref in_payload))
                return false;

            if (!daylightSavingOffset.SetPayload(ref in_payload))
                return false;

            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> r_payload = new List<byte>();

            r_payload.AddRange(time.GetPayload());
            r_payload.AddRange(timeZoneOffset.GetPayload());
            r_payload.AddRange(daylightSavingOffset.GetPayload());
            
            return r_payload.ToArray();
        }

        public string GetStringValue()
        {
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dateTime = dateTime.AddSeconds(time.GetValue());
            // Each offset byte adds 0 to 255 seconds, unscaled. For example, time 60, time zone 30
            // and daylight 10 give 100 s, printed as 1970-01-01T00:01:40.000Z.
            dateTime = dateTime.AddSeconds(timeZoneOffset.GetValue());
            dateTime = dateTime.AddSeconds(daylightSavingOffset.GetValue());

            return dateTime.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
        }
    }

    /// <summary>
    /// Two-byte unsigned field, stored most significant byte first.
    /// </summary>
    public class RPCUInt16 : RPCField
    {
        public RPCUInt16()
        {
            payload = new byte[2];
        }

        /// <summary>
        /// For example, 0x1234 is stored as {0x12, 0x34}. The mask keeps each stored byte to eight
        /// bits.
        /// </summary>
        public void SetValue(UInt16 value)
        {
            payload[0] = (byte)(value >> 8 & 0xFF);
            payload[1] = (byte)(value & 0xFF);
        }

        public UInt16 GetValue()
        {
            // Rebuilds the value from the two stored bytes, so {0x12, 0x34} reads back as 0x1234
            // (4660).
            return (UInt16)((payload[0] << 8) + payload[1]);
        }

        public override string GetStringValue()
        {
            return GetValue().ToString();
        }
    }

    public class RPCUInt32 : RPCField
    {
        public RPCUInt32()
        {
            payload = new byte[4];
        }

        /// <summary>
        /// For example, 0x01020304 is stored as {0x01, 0x02, 0x03, 0x04}.
        /// </summary>
        public void SetValue(UInt32 value)
        {
            payload[0] = (byte)(value >> 24 & 0xFF);
            payload[1] = (byte)(value >> 16 & 0xFF);
            payload[2] = (byte)(value >> 8 & 0xFF);
            payload[3] = (byte)(value & 0xFF);
        }

        public UInt32 GetValue()
        {
            // The shifts are done in int and then cast. {0xFF, 0xFF, 0xFF, 0xFF} sums to -1 as an
            // int and casts to 4294967295 under C#'s default unchecked arithmetic.
            return (UInt32)((payload[0] << 24) + (payload[1] << 16) + (payload[2] << 8) + payload[3]);
        }

        public override string GetStringValue()
        {
            return GetValue().ToString();
        }
    }

    /// <summary>
    /// Eight-byte field, big-endian like the other integer fields.
    /// </summary>
    public class RPCUInt64 : RPCField
    {
        public RPCUInt64()
        {
            payload = new byte[8];
        }
        /// <summary>
        /// SetValue only takes an Int32 for the time being. Just added a note in case you wanted to take a Uint64.
        /// </summary>
        /// <param name="value"></param>
        public void SetValue(Int32 value) 
        {
            // The Int32 is widened to 64 bits as RPCInt64 does, so the high half holds its sign
            // and the low half its four big-endian bytes.
            payload[0] = (byte)((long)value >> 56 & 0xFF);
            payload[1] = (byte)((long)value >> 48 & 0xFF);
            payload[2] = (byte)((long)value >> 40 & 0xFF);
            payload[3] = (byte)((long)value >> 32 & 0xFF);
        
            payload[4] = (byte)(value >> 24 & 0xFF);
            payload[5] = (byte)(value >> 16 & 0xFF);
            payload[6] = (byte)(value >> 8 & 0xFF);
            payload[7] = (byte)(value & 0xFF);
        }

        /// <summary>
        /// The result is unsigned, so a negative number written through SetValue reads back as a
        /// large value. For example, -1 fills all eight bytes with 0xFF and reads back as
        /// 18446744073709551615.
        /// </summary>
        public UInt64 GetValue()
        {
            // Each byte is widened to UInt64 before shifting, so the first four make the high word.
            return ((UInt64)payload[0] << 56) + ((UInt64)payload[1] << 48) + ((UInt64)payload[2] << 40) + ((UInt64)payload[3] << 32) + ((UInt64)payload[4] << 24) + ((UInt64)payload[5] << 16) + ((UInt64)payload[6] << 8) + payload[7];
        }

        public override string GetStringValue()
        {
            return GetValue().ToString();
        }
    }

    public class RPCUInt8 : RPCField
    {
        public RPCUInt8()
        {
            payload = new byte[1];
        }

        public void SetValue(byte value)
        {
            payload[0] = value;
        }

        public byte GetValue()
        {
            return payload[0];
        }
        public override string GetStringValue()
        {
            return GetValue().ToString();
        }
    }

    /// <summary>
    /// Zero-terminated UTF-8 string field. Once a value is set or decoded, the payload ends with
    /// the terminating zero byte.
    /// </summary>
    public class RPCUtf8 : RPCField
    {
        /// <summary>
        /// Starts as a single zero byte, which is the encoding of an empty string.
        /// </summary>
        public RPCUtf8()
        {
            payload = new byte[1];
            payload[0] = 0;
        }

        /// <summary>
        /// Preallocates stringLength bytes with the first set to zero, which reads back as an empty
        /// string. stringLength must be at least 1, or the write to index 0 throws.
        /// </summary>
        public RPCUtf8(byte stringLength)
        {
            payload = new byte[stringLength];
            payload[0] = 0;
        }

        public void SetValue(string value)
        {
            // Appends a terminator unless one is already last, so "ab" encodes as {0x61, 0x62,
            // 0x00} and an empty string as {0x00}. The payload is then replaced, so its length
            // follows the string and not any length given to the constructor.
            if (value.Length == 0 || value[value.Length - 1] != '\0')
                value += '\0';

            payload = System.Text.Encoding.UTF8.GetBytes(value);
        }

        public string GetValue()
        {
            // Trailing zero bytes are trimmed, so a freshly preallocated buffer reads back as an
            // empty string.
            return System.Text.Encoding.UTF8.GetString(payload).TrimEnd('\0');
        }

        //UTF8-String will not contain any zero octets (U+0000) even if the length field indicates that the string has larger length than the actual used string content is.
        public override bool SetPayload(ref byte[] in_payload)
        {
            int i;
            bool retVal = true;
            // Finds the first zero byte. i ends at its index, or at the buffer length when there
            // is none.
            for (i = 0; i < in_payload.Count(); ++i)
            {
                if (in_payload[i] == 0)
                    break;
            }
            if (i < in_payload.Count())
            {
                // Copies the string through its terminator and removes those bytes from
                // in_payload. For example, {0x41, 0x42, 0x00, 0x07} leaves payload as {0x41, 0x42,
                // 0x00} and in_payload as {0x07}.
                payload = new byte[i + 1];
                for (i = 0; i < payload.Count(); ++i)
                {
                    payload[i] = in_payload[i];
                }
                in_payload = in_payload.Skip(payload.Count()).ToArray();
            }
            else
                // With no terminator the string is incomplete; nothing is consumed.
                retVal = false;
            
            return retVal;
        }
        public override string GetStringValue()
        {
            return GetValue();
        }
    }

    /// <summary>
    /// A file name as a zero-terminated string, followed by the file properties. The name's length
    /// is found only by its terminator, so the name has to be read first.
    /// </summary>
    public class RPCWriteFileRequest : RPCBasic
    {
        public RPCUtf8 fileName;
        public RPCFileProperties properties;

        public RPCWriteFileRequest()
        {
            fileName = new RPCUtf8();
            properties = new RPCFileProperties();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!fileName.SetPayload(ref in_payload))
                return false;

            if (!properties.SetPayload(ref in_payload))
                return false;

            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> r_payload = new List<byte>();

            r_payload.AddRange(fileName.GetPayload());
            r_payload.AddRange(properties.GetPayload());

            return r_payload.ToArray();
        }
    }

    /// <summary>
    /// Count-prefixed list of parameter updates: a two-byte item count, then that many records.
    /// </summary>
    public class RPCWriteParameterValuesRequest : RPCBasic
    {
        public RPCUInt16 numberOfItems;

        public List<RPCParameterUpdateRecord> parameterUpdateRecordList;

        public RPCWriteParameterValuesRequest()
        {
            numberOfItems = new RPCUInt16();
            parameterUpdateRecordList = new List<RPCParameterUpdateRecord>();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!numberOfItems.SetPayload(ref in_payload))
                return false;

            // The decoded count drives the loop, and each record is appended to
            // parameterUpdateRecordList, which is not cleared here. Decoding into an object that
            // already holds records adds to them. At the first failing record the method returns
            // false and keeps the records read before it.
            for(int i = 0; i < numberOfItems.GetValue(); ++i)
            {
                var record = new RPCParameterUpdateRecord();
                if(record.SetPayload(ref in_payload))
                    parameterUpdateRecordList.Add(record);
                else
                    return false;
            }
            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> r_payload = new List<byte>();

            // The stored count is written as is, not the list's Count. Code that builds a request
            // must set numberOfItems to match the list.
            r_payload.AddRange(numberOfItems.GetPayload());

            for (int i = 0; i < parameterUpdateRecordList.Count; i++)
                r_payload.AddRange(parameterUpdateRecordList[i].GetPayload());

            return r_payload.ToArray();
        }

        /// <summary>
        /// One update: a four-byte parameter id, a two-byte data type code, then a value whose
        /// field type comes from that code.
        /// </summary>
        public class RPCParameterUpdateRecord : RPCBasic
        {
            public RPCUInt32 parameterId;

            public RPCInt16 dataType;

            /// <summary>
            /// Null until SetPayload chooses a concrete field type; code that builds a record
            /// assigns it directly.
            /// </summary>
            public RPCField value;
            public RPCParameterUpdateRecord()
            {
                parameterId = new RPCUInt32();
                dataType = new RPCInt16();
            }

            public override bool SetPayload(ref byte[] in_payload)
            {
                if (!parameterId.SetPayload(ref in_payload))
                    return false;
                
                if (!dataType.SetPayload(ref in_payload))
                    return false;
                
                Int16 DataType = dataType.GetValue();
                // RPCDataTypeFactory maps the decoded type code to a field object. A null result
                // fails the whole record.
                value = RPCDataTypeFactory.GetByDataType(DataType);
                if (value != null)
                {
                    if (!value.SetPayload(ref in_payload))
                        return false;
                }
                else
                    return false;
                return true;
            }

            public override byte[] GetPayload()
            {
                List<byte> r_payload = new List<byte>();

                r_payload.AddRange(parameterId.GetPayload());
                r_payload.AddRange(dataType.GetPayload());
                // A record without a value encodes only its id and type.
                if(value != null)
                    r_payload.AddRange(value.GetPayload());

                return r_payload.ToArray();
            }
        }
    }

    /// <summary>
    /// Write result: a one-byte overall status, a two-byte count, then one id-and-state record per
    /// item.
    /// </summary>
    public class RPCWriteParameterValuesResponse : RPCBasic
    {
        /// <summary>
        /// Values the updateStatus byte is compared against; the field itself stays an RPCUInt8.
        /// </summary>
        public enum UpdateStatus : int
        {
            Ok = 0,
            SomeFailures = 1,
        }

        public RPCUInt8 updateStatus;

        public RPCUInt16 numberOfItems;

        public List<RPCParameterUpdateStatus> parameterUpdateStatusList;

        public RPCWriteParameterValuesResponse()
        {
            updateStatus = new RPCUInt8();
            numberOfItems = new RPCUInt16();
            parameterUpdateStatusList = new List<RPCParameterUpdateStatus>();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!updateStatus.SetPayload(ref in_payload))
                return false;

            if (!numberOfItems.SetPayload(ref in_payload))
                return false;

            // As in the request, the decoded count drives the loop, and a record that fails to
            // decode ends it with false.
            for (int i = 0; i < numberOfItems.GetValue(); ++i)
            {
                var update = new RPCParameterUpdateStatus();
                if (update.SetPayload(ref in_payload))
                    parameterUpdateStatusList.Add(update);
                else
                    return false;
            }

            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> r_payload = new List<byte>();

            r_payload.AddRange(updateStatus.GetPayload());

            // numberOfItems is written as stored, independent of how many statuses the list holds.
            r_payload.AddRange(numberOfItems.GetPayload());

            for (int i = 0; i < parameterUpdateStatusList.Count; i++)
                r_payload.AddRange(parameterUpdateStatusList[i].GetPayload());

            return r_payload.ToArray();
        }

        public class RPCParameterUpdateStatus : RPCBasic
        {
            /// <summary>
            /// Codes carried in each record's state byte.
            /// </summary>
            public enum State : int
            {
                Ok = 0,
                ProtectedByConfigLock = 1,
                WriteProtected = 2,
                RangeError = 3,
                InsufficientPermissions = 4,
            }

            public RPCUInt32 parameterId;
            public RPCUInt8 state;
            
            public RPCParameterUpdateStatus()
            {
                parameterId = new RPCUInt32();
                state = new RPCUInt8();
            }

            public override bool SetPayload(ref byte[] in_payload)
            {
                if (!parameterId.SetPayload(ref in_payload))
                    return false;
                if (!state.SetPayload(ref in_payload))
                    return false;

                return true;
            }

            public override byte[] GetPayload()
            {
                List<byte> r_payload = new List<byte>();

                r_payload.AddRange(parameterId.GetPayload());
                r_payload.AddRange(state.GetPayload());
                return r_payload.ToArray();
            }
        }
    }
}
