/*
 * Builds and parses a message header whose first byte packs a three-bit message category together
 * with format flags. A flag in that byte decides whether the device ID follows, so SetPayload must
 * read the header byte before that decision. A caller building a message sets the flag before
 * calling GetPayload. The nested enums name the category, the flag, the service types and the
 * request codes for each service.
 */
using System.Collections.Generic;

namespace RPC 
{	
	public class RPCLTMessageHeader : RPCBasic
	{
		private static readonly int CATEGORY_BIT_MASK = 0b00000101;

		public RPCByteArray header;
		public RPCUInt8 msdId;
		public RPCUInt16 sessionId;
		public RPCUInt8 serviceType;
		public RPCUInt8 serviceRequest;
		public RPCUInt16 deviceId;

		public RPCLTMessageHeader()
		{
			header = new RPCByteArray(1);
			msdId = new RPCUInt8();
			sessionId = new RPCUInt16();
			serviceType = new RPCUInt8();
			serviceRequest = new RPCUInt8();
			deviceId = new RPCUInt16();
		}

		/// <summary>
		/// Touches only the given bit: OR sets it and AND with its complement clears it. For
		/// example, clearing DeviceIdIncluded on 0x24 gives 0x20 and leaves the category alone.
		/// </summary>
		public void SetHeaderFormatBit(HeaderFormatBit bit, bool value)
		{
			if(value == true)
				header.payload[0] |= (byte)bit;
			else
				header.payload[0] &= (byte)~bit;
		}

		public void SetMessageCategory(MessageCategory messageCategory)
		{
			// The category sits in the top three bits of the header byte, e.g. Response (1)
			// shifted left by 5 gives 0x20. A category set earlier is cleared first.
			header.payload[0] = (byte)((header.payload[0] & 0x1F) | ((int)messageCategory << 5));
		}

		public override bool SetPayload(ref byte[] in_payload)
		{
			if (header.SetPayload(ref in_payload) == false)
				return false;

			if (msdId.SetPayload(ref in_payload) == false)
				return false;

			if (sessionId.SetPayload(ref in_payload) == false)
				return false;

			if (serviceType.SetPayload(ref in_payload) == false)
				return false;

			if (serviceRequest.SetPayload(ref in_payload) == false)
				return false;

			// The flag comes from the header byte parsed just above, so this field is read only
			// when that bit is set; otherwise the header ends after serviceRequest.
			if (GetHeaderFormatBit(HeaderFormatBit.DeviceIdIncluded))
			{
				if (deviceId.SetPayload(ref in_payload) == false)
					return false;
			}

			return true;
		}

		public bool GetHeaderFormatBit(HeaderFormatBit bit)
		{
			return ((header.payload[0] & (byte)bit) > 0);
		}

		public MessageCategory GetMessageCategory()
		{
			// The shift drops the five low flag bits, so 0x24 gives 1, which is Response.
			return (MessageCategory)(header.payload[0] >> 5);
		}

		public override byte[] GetPayload() 
		{
			List<byte> temp = new List<byte>();
			temp.AddRange(header.GetPayload());
			temp.AddRange(msdId.GetPayload());
			temp.AddRange(sessionId.GetPayload());
			temp.AddRange(serviceType.GetPayload());
			temp.AddRange(serviceRequest.GetPayload());
			// This must use the same condition as SetPayload, so that a header written here parses
			// back into the same fields.
			if (GetHeaderFormatBit(HeaderFormatBit.DeviceIdIncluded))
				temp.AddRange(deviceId.GetPayload());
			return temp.ToArray();
		}

		public enum MessageCategory
		{
			Request = 0,
			Response = 1,
			Event = 2,
			Reserved = 3,
		}

		public enum HeaderFormatBit
		{
			DeviceIdIncluded = 0b00000100,
		}

		public enum ServiceType
		{
			Reserved = 0x0,
			DeviceIdentification = 0x1,
			AlarmData = 0x2,
			LogData = 0x3,
			EventLog = 0x4,
			File = 0x5,
			Data = 0x6,
			Authorization = 0x7,
			NetworkManagement = 0x8,
			UserApplication = 0x9,

			TestService = 0xFF,

			/// <summary>
			/// These aliases share numbers with the names above (GeneralCommand and
			/// DeviceIdentification are both 1), so they are interchangeable when cast to or from a
			/// byte.
			/// </summary>
			GeneralCommand = DeviceIdentification,
			ReadAlarms = AlarmData,
			ReadLogs = LogData,
			FileTransfer = File,
			ReadWriteParameters = Data,
			Test = TestService
		}

		/// <summary>
		/// Request codes overlap across services: 1 is ReadAlarmHistory, ReadDataFile, Test,
		/// ReadInterface and BasicEKCAuthorization. A code therefore has meaning only together with
		/// its service type.
		/// </summary>
		public enum ReadAlarmsRequest
		{
			ReadAlarmHistory = 1,
		}

		public enum ReadLogsRequest
		{
			ReadLogItems = 2,
			ReadLogData = 3,
		}

		public enum ReadWriteParametersRequest
		{
			ReadParameterValues = 4,
			WriteParameterValues = 6,
		}

		public enum AuthorizationRequest
		{
			BasicEKCAuthorization = 1,
			EndBasicEKCAuthorization = 2,
		}

		public enum FileTransferRequest
		{
			ReadDataFile = 1,
			WriteDataFile = 3,
			ReadDirectoryContent = 4,
			DataRWFile = 5,
			ACK = 6,
		}

		public enum TestServiceRequest
		{
			Test = 1,
		}

		public enum GeneralCommandRequest
		{
			ReadInterface = 1,
			ReadStatusInfo = 2,
			Wink = 3,
			TimeSync = 5,
			GetDeviceId = 6,
			SetDeviceId = 7,
		}

		public enum LoginType
		{
			RemoteControllerAccess = 1,
		}

	}
}
