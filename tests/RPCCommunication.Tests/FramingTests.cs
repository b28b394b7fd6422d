using Xunit;

namespace RPCCommunication.Tests
{
    public class FramingTests
    {
        private readonly DNIPonRPC.DNIPonRPC dnip = new DNIPonRPC.DNIPonRPC();

        [Fact]
        public void FramedPayloadDecodesAndCorruptCrcIsRejected()
        {
            byte[] payload = { 0x20, 0x01, 0x00, 0x00, 0xFF, 0x01, 0x41, 0x42 };
            byte[] frame = dnip.AddDNIPtoRPC(payload);

            byte[] decoded = (byte[])frame.Clone();
            Assert.Equal(2, dnip.extractValidDNIPMessage(ref decoded));
            Assert.Equal(payload, decoded);

            frame[frame.Length - 3] ^= 0x01;
            Assert.Equal(0, dnip.extractValidDNIPMessage(ref frame));
        }
    }
}
