/*
 * Plain serializable request and response classes with public fields. They carry the values of RPC
 * calls such as echo tests, alarm and log history, parameter reads and writes, authorization, file
 * and directory access, interface version, status and device id. Each response class, including
 * the per-item ones, has generalErrorId starting at -1 and an msec_elapsed field. Values whose
 * type varies are kept as strings next to a dataType code, and times are kept as formatted
 * strings.
 */
using System;
using System.Collections.Generic;

namespace RPCCommunication
{
    [Serializable]
    public class TestServiceRequest
    {
        public byte[] echoMessage;

        public TestServiceRequest() { }
    }

    [Serializable]
    public class TestServiceResponse
    {
        public byte[] echoedMessage;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public TestServiceResponse() { }
    }

    [Serializable]
    public class ReadAlarmHistoryRequest
    {
        public uint eventId;
        public byte searchType;
        public ReadAlarmHistoryRequest() { }

    }

    [Serializable]
    public class ReadAlarmHistoryResponse
    {
        public class AlarmProperty
        {
            public uint id;
            /// <summary>
            /// Type code that tells how the value string is to be read.
            /// </summary>
            public short dataType;
            public string value;

            public AlarmProperty() { }

        }

        public uint id;
        public uint alarmId;
        public byte type;
        public string timeStamp;
        public string timeStampOff;
        public short priority;
        public uint group;
        /// <summary>
        /// Kept separately from properties, so whoever fills the list also sets this count.
        /// </summary>
        public byte nr_properties;
        public string text = "";
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public List<AlarmProperty> properties;

        public ReadAlarmHistoryResponse()
        {
            // properties starts empty. Both timestamps start as the epoch,
            // "1970-01-01T00:00:00.000Z", in the same format RPCLTTimestamp.GetStringValue
            // produces, so neither is null.
            properties = new List<AlarmProperty>();
             DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            timeStamp = dateTime.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
            timeStampOff = dateTime.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
        }
    }

    [Serializable]

    public class ReadLogItemsRequest
    {
        public byte maxRecords;

        public ReadLogItemsRequest() { }
    }

    [Serializable]

    public class ReadLogItemsResponsePoint
    {
        public uint logId;
        public uint parameterId;
        public byte type;
        public uint rate;
        public string firstSample;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public ReadLogItemsResponsePoint() { }
    }

    [Serializable]

    public class ReadLogDataRequest
    {
        public ushort logId;
        public uint parameterId;
        public string startUTCTime;
        public string endUTCTime;
        public uint snapShotRate;

        public ReadLogDataRequest() { }
    }

    [Serializable]
    public class ReadLogDataResponse
    {
        public class HistoryPoint
        {
            public string time;
            public string value;
            public HistoryPoint() { }
        }

        public byte errorNumber;
        public short dataType;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public List<HistoryPoint> points;

        public ReadLogDataResponse()
        {
            // points starts empty rather than null.
            points = new List<HistoryPoint>();
        }
    }

    [Serializable]

    public class ReadParameterValueRequestItem
    {
        public uint id;
        public ReadParameterValueRequestItem() { }
    }

    [Serializable]

    public class ReadParameterValuesResponseItem
    {
        public uint id;
        public short dataType;
        public byte status;
        public string value;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public ReadParameterValuesResponseItem() { }
    }

    [Serializable]

    public class WriteParameterValueRequestItem
    {
        public uint id;
        public short dataType;
        public string value;
        public WriteParameterValueRequestItem() { }
    }

    [Serializable]

    public class WriteParameterValuesResponseItem
    {
        public uint id;
        public byte status;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public WriteParameterValuesResponseItem() { }
    }

    [Serializable]

    public class BasicEKCAuthorizationRequest
    {
        public string passcode;
        public string identification;
        public BasicEKCAuthorizationRequest() { }
    }

    [Serializable]

    public class BasicEKCAuthorizationResponse
    {
        public uint level;
        public uint session;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        /// <summary>
        /// Sets level, session and msec_elapsed to zero, the same values those fields would have by
        /// default.
        /// </summary>
        public BasicEKCAuthorizationResponse()
        {
            level = 0;
            session = 0;
            msec_elapsed = 0;
        }
    }

    [Serializable]

    public class EndBasicEKCAuthorizationResponse
    {
        public byte status;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public EndBasicEKCAuthorizationResponse() { }
    }

    [Serializable]

    public class ReadFileRequest
    {
        public string fileName;

        public ReadFileRequest() { }
    }

    [Serializable]

    public class ReadFileResponse
    {
        public uint fileSize;
        /// <summary>
        /// The hash is raw bytes here but a string in WriteFileRequest.
        /// </summary>
        public byte[] hashValue;
        public byte[] data;
        public uint errorCode;
        public string errorMsg;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public ReadFileResponse() { }
    }

    [Serializable]

    public class WriteFileRequest
    {
        public string fileName;
        public uint fileSize;
        public string hashValue;
        public string creationDate;

        public WriteFileRequest() { }
    }

    [Serializable]

    public class WriteFileResponse
    {
        public uint errorCode;
        public string errorMsg;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public WriteFileResponse() { }
    }


    [Serializable]

    public class ReadDirectoryContentRequest
    {
        public string pathName;

        public ReadDirectoryContentRequest() { }
    }

    [Serializable]

    public class ReadDirectoryContentResponse
    {


        /// <summary>
        /// Entries use the RPC layer's RPCFileRecords type directly.
        /// </summary>
        public List<RPC.RPCFileRecords> files;
        public string errorMsg;
        public byte[] data;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public ReadDirectoryContentResponse()
        {
            files = new List<RPC.RPCFileRecords>();
        }
    }

    [Serializable]
    public class ReadInterfaceVersionResponse
    {
        public class InterfaceIdRecord
        {
            public byte interfaceId;
            public UInt16 version;
            public InterfaceIdRecord() { }
        }

        public List<InterfaceIdRecord> interfaces;
        /// <summary>
        /// Kept separately from interfaces, so it does not follow the list's size unless set.
        /// </summary>
        public byte numInterfaces;
        public uint hwId;
        public uint commModuleId;
        public uint bootloaderId;
        public uint applicationId;
        public uint cdfFormat;
        public uint cdfVersion;
        public uint swVersion;
        public string cdfId;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public ReadInterfaceVersionResponse()
        {
            interfaces = new List<InterfaceIdRecord>();
        }
    }

    /// <summary>
    /// Has no explicit constructor, so every field except generalErrorId starts at zero.
    /// </summary>
    [Serializable]
    public class ReadStatusInfoResponse
    {
        public uint configurationTag;
        public uint settingTag;
        public uint runtimeTag;
        public uint alarmHistoryTag;
        public uint eventHistoryTag;

        public byte overallAlarmStatus;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

    };

    [Serializable]
    public class GetDeviceIdResponse
    {
        public ushort deviceId;
        public byte state;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public GetDeviceIdResponse() { }
    }

    [Serializable]
    public class SetDeviceIdRequest
    {
        public ushort deviceId;
        public SetDeviceIdRequest() { }
    }

    [Serializable]
    public class SetDeviceIdResponse
    {
        public byte state;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public SetDeviceIdResponse() { }
    }

    //Time Sync response
    [Serializable]
    public class TimeSyncResponse
    {
        public byte state;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public TimeSyncResponse() { }
    }

    //Wink response
    [Serializable]
    public class WinkResponse
    {
        public byte state;
        public sbyte generalErrorId = -1;
        public long msec_elapsed;

        public WinkResponse() { }
    }
}
