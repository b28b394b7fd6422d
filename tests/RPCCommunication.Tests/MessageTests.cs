/*
 * Covers message classes that no service sends. A general RPCMessageHeader round-trips through
 * GetPayload and SetPayload with its optional fields switched by format bits. Data-type lookups by
 * id and by name are checked, along with the byte order of RPCUInt64. Bodies cut two bytes short
 * must fail to parse.
 */
using System.Linq;
using RPC;
using Xunit;

namespace RPCCommunication.Tests
{
    /// <summary>
    /// The message classes that no service sends.
    /// </summary>
    public class MessageTests
    {
        [Fact]
        public void GeneralHeaderAndDataTypeLookupsRoundTrip()
        {
            // All three format bits are set, so every optional field is written.
            var header = new RPCMessageHeader();
            header.SetHeaderFormatBit(RPCMessageHeader.HeaderFormatBit.SourceSideIdIncluded, true);
            header.SetHeaderFormatBit(RPCMessageHeader.HeaderFormatBit.DestinationSideIdIncluded, true);
            header.SetHeaderFormatBit(RPCMessageHeader.HeaderFormatBit.SourceDeviceIdDestinationDeviceIncluded, true);
            header.SetMessageCategory(RPCMessageHeader.MessageCategory.Response);
            header.sourceSideId.SetValue(0x11223344);
            header.destinationSideId.SetValue(0x55667788);
            header.sourceDeviceId.SetValue(0x0102);
            header.destinationDeviceId.SetValue(0x0304);
            header.sourceGroup.SetValue(5);
            header.destinationGroup.SetValue(6);
            header.msdId.SetValue(7);

            byte[] input = header.GetPayload();
            // With every optional field present the header is 16 bytes.
            Assert.Equal(16, input.Length);
            var parsed = new RPCMessageHeader();
            Assert.True(parsed.SetPayload(ref input));
            // SetPayload consumes the bytes it parses, leaving the input empty.
            Assert.Empty(input);
            Assert.Equal(RPCMessageHeader.MessageCategory.Response, parsed.GetMessageCategory());
            Assert.Equal(0x11223344u, parsed.sourceSideId.GetValue());
            Assert.Equal(0x55667788u, parsed.destinationSideId.GetValue());
            Assert.Equal(0x0102, parsed.sourceDeviceId.GetValue());
            Assert.Equal(0x0304, parsed.destinationDeviceId.GetValue());
            Assert.Equal(new byte[] { 5, 6, 7 }, new[] { parsed.sourceGroup.GetValue(), parsed.destinationGroup.GetValue(), parsed.msdId.GetValue() });

            header.SetHeaderFormatBit(RPCMessageHeader.HeaderFormatBit.SourceSideIdIncluded, false);
            header.SetHeaderFormatBit(RPCMessageHeader.HeaderFormatBit.SourceDeviceIdDestinationDeviceIncluded, false);
            input = header.GetPayload();
            // Clearing two of the format bits drops 8 bytes from the header.
            Assert.Equal(8, input.Length);
            parsed = new RPCMessageHeader();
            Assert.True(parsed.SetPayload(ref input));
            // A field left out of the bytes reads as 0 in a freshly made header.
            Assert.Equal(0u, parsed.sourceSideId.GetValue());
            Assert.Equal(0x55667788u, parsed.destinationSideId.GetValue());
            Assert.Equal(7, parsed.msdId.GetValue());

            // Lookups that find nothing give null, and a name lookup for an unknown name gives id
            // 0; the factory's names are used, so id 7 is "Float" while its type is RPCReal32.
            Assert.IsType<RPCReal32>(RPCDataTypeFactory.GetByDataType(7));
            Assert.IsType<RPCInt32>(RPCDataTypeFactory.GetByStorageType(RPCDataTypeFactory.BasicType.Int32));
            Assert.Null(RPCDataTypeFactory.GetByDataType(13));
            Assert.Equal(5, RPCDataTypeFactory.GetIdByDataTypeName("Int32"));
            Assert.Equal(0, RPCDataTypeFactory.GetIdByDataTypeName("NoSuchType"));
            Assert.Equal("Float", RPCDataTypeFactory.GetDataTypeNameById(7));
            Assert.IsType<RPCString64>(RPCDataTypeFactory.GetByDataTypeName("String"));
            Assert.Null(RPCDataTypeFactory.GetByDataTypeName("UInt8"));

            var wide = new RPCUInt64();
            wide.SetValue(5);
            // Big-endian: the value 5 lands in the last of the eight bytes.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 5 }, wide.GetPayload());
            byte[] eight = { 0, 0, 0, 1, 0x80, 0, 0, 2 };
            Assert.True(wide.SetPayload(ref eight));
            // Bytes 00 00 00 01 80 00 00 02 read as 0x0000000180000002; the 0x80 in the middle is
            // not sign-extended.
            Assert.Equal(0x180000002UL, wide.GetValue());
        }

        private static byte[] CutShort(RPCBasic body)
        {
            byte[] bytes = body.GetPayload();
            // Drops the last two bytes, so every field but the tail is present.
            return bytes.Take(bytes.Length - 2).ToArray();
        }

        [Fact]
        public void BodiesCutShortFailToParse()
        {
            byte[] unterminated = { 0x61, 0x62, 0x63 };
            Assert.False(new RPCUtf8().SetPayload(ref unterminated));
            // A failed parse leaves the input at its full length.
            Assert.Equal(3, unterminated.Length);

            var property = new RPCLTReadAlarmHistoryResponse.RPCLTAlarmProperty();
            property.dataType.SetValue(5);
            property.value = new RPCInt32();
            byte[] input = CutShort(property);
            // Data type 5 is Int32, so the value needs four bytes; two are missing.
            Assert.False(new RPCLTReadAlarmHistoryResponse.RPCLTAlarmProperty().SetPayload(ref input));
            property.dataType.SetValue(13);
            input = property.GetPayload();
            // Even at full length the parse fails, because the factory has no type for 13.
            Assert.False(new RPCLTReadAlarmHistoryResponse.RPCLTAlarmProperty().SetPayload(ref input));

            var part = new RPCLTReadLogDataResponse.RPCDataPartMethod0();
            part.dataType.SetValue(5);
            part.numberOfPoints.SetValue(2);
            part.valueEntries.Add(new RPCLTReadLogDataResponse.RPCDataPartMethod0.RPCHistoryPoint(5));
            part.valueEntries.Add(new RPCLTReadLogDataResponse.RPCDataPartMethod0.RPCHistoryPoint(5));
            input = CutShort(part);
            var parsed = new RPCLTReadLogDataResponse();
            Assert.False(parsed.SetPayload(ref input));
            // The failed parse keeps the point read before the cut, so parsed holds one of the two
            // entries.
            Assert.Single(((RPCLTReadLogDataResponse.RPCDataPartMethod0)parsed.valueEntries).valueEntries);

            var data = new RPCReadLogDataResponse();
            data.dataType.SetValue(5);
            var samples = new RPCReadLogDataResponse.RPCDataPartMethod0(5);
            samples.numberOfFields.SetValue(1);
            samples.valueEntries.Add(new RPCReadLogDataResponse.RPCDataPartMethod0.RPCHistoryPoint(5));
            data.dataPart = samples;
            input = CutShort(data);
            // The other log-data response type fails the same way when its last entry is cut
            // short.
            Assert.False(new RPCReadLogDataResponse().SetPayload(ref input));
        }
    }
}
