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
            Assert.Equal(16, input.Length);
            var parsed = new RPCMessageHeader();
            Assert.True(parsed.SetPayload(ref input));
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
            Assert.Equal(8, input.Length);
            parsed = new RPCMessageHeader();
            Assert.True(parsed.SetPayload(ref input));
            Assert.Equal(0u, parsed.sourceSideId.GetValue());
            Assert.Equal(0x55667788u, parsed.destinationSideId.GetValue());
            Assert.Equal(7, parsed.msdId.GetValue());

            Assert.IsType<RPCReal32>(RPCDataTypeFactory.GetByDataType(7));
            Assert.IsType<RPCInt32>(RPCDataTypeFactory.GetByStorageType(RPCDataTypeFactory.BasicType.Int32));
            Assert.Null(RPCDataTypeFactory.GetByDataType(13));
            Assert.Equal(5, RPCDataTypeFactory.GetIdByDataTypeName("Int32"));
            Assert.Equal(0, RPCDataTypeFactory.GetIdByDataTypeName("NoSuchType"));
            Assert.Equal("Float", RPCDataTypeFactory.GetDataTypeNameById(7));
            Assert.IsType<RPCString64>(RPCDataTypeFactory.GetByDataTypeName("String"));
            Assert.Null(RPCDataTypeFactory.GetByDataTypeName("UInt8"));
        }
    }
}
