/*
 * Builds and parses a routing header whose first byte packs a three-bit category with flags that
 * say which optional IDs follow. SetPayload reads that byte first and reads each optional field
 * only if its flag is set. The group bytes and msdId always follow. GetPayload writes under the
 * same conditions, so callers set the flags before building. For example, a header byte of 0x23
 * means Response, with both side IDs present and no device IDs.
 */
using System.Collections.Generic;

namespace RPC 
{	
	public class RPCMessageHeader : RPCBasic
	{
		private static readonly int CATEGORY_BIT_MASK = 0b00000101;

		public RPCByteArray header;
		public RPCUInt32 sourceSideId;
		public RPCUInt32 destinationSideId;
		public RPCUInt16 sourceDeviceId;
		public RPCUInt16 destinationDeviceId;
		public RPCUInt8 sourceGroup;
		public RPCUInt8 destinationGroup;

		public RPCUInt8 msdId;
		public RPCMessageHeader()
		{
			header = new RPCByteArray(1);
			sourceSideId = new RPCUInt32();
			destinationSideId = new RPCUInt32();
			sourceDeviceId = new RPCUInt16();
			destinationDeviceId = new RPCUInt16();
			sourceGroup = new RPCUInt8();
			destinationGroup = new RPCUInt8();
			msdId = new RPCUInt8();
		}

		/// <summary>
		/// Changes only the named bit; the other flags and the category bits are kept.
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
			// Category occupies bits 5 to 7; a previously set category is cleared first.
			header.payload[0] = (byte)((header.payload[0] & 0x1F) | ((int)messageCategory << 5));
		}

		public override bool SetPayload(ref byte[] in_payload)
		{
			if (header.SetPayload(ref in_payload) == false)
				return false;

			if (GetHeaderFormatBit(HeaderFormatBit.SourceSideIdIncluded))
			{
				if (sourceSideId.SetPayload(ref in_payload) == false)
					return false;
			}

			if (GetHeaderFormatBit(HeaderFormatBit.DestinationSideIdIncluded))
			{
				if (destinationSideId.SetPayload(ref in_payload) == false)
					return false;
			}

			// One flag covers both device IDs, so they are read and written as a pair.
			if(GetHeaderFormatBit(HeaderFormatBit.SourceDeviceIdDestinationDeviceIncluded))
			{
				if (sourceDeviceId.SetPayload(ref in_payload) == false)
					return false;

				if (destinationDeviceId.SetPayload(ref in_payload) == false)
					return false;
			}


			if (sourceGroup.SetPayload(ref in_payload) == false)
				return false;

			if (destinationGroup.SetPayload(ref in_payload) == false)
				return false;

			if (msdId.SetPayload(ref in_payload) == false)
				return false;

			return true;
		}

		public bool GetHeaderFormatBit(HeaderFormatBit bit)
		{
			// Reads the flag from the byte currently held, so before SetPayload it reflects
			// whatever was set by hand.
			return ((header.payload[0] & (byte)bit) > 0);
		}

		public MessageCategory GetMessageCategory()
		{
			// The shift discards the flag bits, so 0x23 gives 1, which is Response. A byte whose
			// top bits give 3 or more casts to a value with no name in this enum.
			return (MessageCategory)(header.payload[0] >> 5);
		}

		public override byte[] GetPayload() 
		{
			List<byte> temp = new List<byte>();
			temp.AddRange(header.GetPayload());
			// Each condition mirrors SetPayload, so the bytes written here parse back into the
			// same fields.
			if (GetHeaderFormatBit(HeaderFormatBit.SourceSideIdIncluded))
				temp.AddRange(sourceSideId.GetPayload());
			if (GetHeaderFormatBit(HeaderFormatBit.DestinationSideIdIncluded))
				temp.AddRange(destinationSideId.GetPayload());
			if (GetHeaderFormatBit(HeaderFormatBit.SourceDeviceIdDestinationDeviceIncluded))
			{
				temp.AddRange(sourceDeviceId.GetPayload());
				temp.AddRange(destinationDeviceId.GetPayload());
			}
			temp.AddRange(sourceGroup.GetPayload());
			temp.AddRange(destinationGroup.GetPayload());
			temp.AddRange(msdId.GetPayload());
			return temp.ToArray();
		}

		public enum MessageCategory
		{
			Request = 0,
			Response = 1,
			Event = 2,
		}

		public enum HeaderFormatBit
		{
			SourceSideIdIncluded = 0b00000001,
			DestinationSideIdIncluded = 0b00000010,
			SourceDeviceIdDestinationDeviceIncluded = 0b00000100,
			SessionHeaderIncluded = 0b00001000,
		}

		public enum ServiceType
		{
			Error = 0x0,
			DeviceIdentification = 0x1,
			AlarmData = 0x2,
			LogData = 0x3,
			EventLog = 0x4,
			File = 0x5,
			Data = 0x6,
			Authorization = 0x7,
			NetworkManagement = 0x8,
			UserApplication = 0x9,
			TestService = 0xFF
		}

	}
}
