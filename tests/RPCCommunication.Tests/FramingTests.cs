/*
 * DNIPonRPC framing is checked in both directions: AddDNIPtoRPC wraps a payload, and
 * extractValidDNIPMessage unwraps it in place through ref, returning 2 for a valid data frame, 0
 * for a rejected one and packet status values for command frames. The cases cover a corrupted CRC,
 * DLE bytes in the payload, in the length and in the CRC, and command frames.
 */
using System.Linq;
using Xunit;

namespace RPCCommunication.Tests
{
    public class FramingTests
    {
        private readonly DNIPonRPC.DNIPonRPC dnip = new DNIPonRPC.DNIPonRPC();

        private byte Decode(byte[] frame, out byte[] payload)
        {
            // Decoding replaces the array passed by ref, so a clone keeps the original frame for
            // later checks.
            payload = (byte[])frame.Clone();
            return dnip.extractValidDNIPMessage(ref payload);
        }

        [Fact]
        public void FramedPayloadDecodesAndCorruptCrcIsRejected()
        {
            byte[] payload = { 0x20, 0x01, 0x00, 0x00, 0xFF, 0x01, 0x41, 0x42 };
            byte[] frame = dnip.AddDNIPtoRPC(payload);

            Assert.Equal(2, Decode(frame, out byte[] decoded));
            Assert.Equal(payload, decoded);

            // Flipping one bit near the end of the frame corrupts the CRC, so the decode must
            // return 0.
            frame[frame.Length - 3] ^= 0x01;
            Assert.Equal(0, dnip.extractValidDNIPMessage(ref frame));
        }

        [Fact]
        public void EveryLengthAndEveryDleRoundTrips()
        {
            // A DLE in the payload, lengths whose bytes equal DLE, and a payload of DLEs only.
            var payloads = new[]
            {
                new byte[] { 1, 0x10, 2, 3, 0x10, 0x10, 4 },
                Enumerable.Range(0, 16).Select(i => (byte)(i + 0x40)).ToArray(),
                Enumerable.Range(0, 272).Select(i => (byte)i).ToArray(),
                Enumerable.Range(0, 0x1000).Select(i => (byte)(i * 3)).ToArray(),
                Enumerable.Repeat((byte)0x10, 16).ToArray(),
            };
            foreach (byte[] payload in payloads)
            {
                Assert.Equal(2, Decode(dnip.AddDNIPtoRPC(payload), out byte[] decoded));
                Assert.Equal(payload, decoded);
            }

            // A payload whose CRC has a byte equal to DLE.
            byte[] crcPayload = Enumerable.Range(0, 256)
                .Select(last => new byte[] { 9, 8, 7, 6, 5, (byte)last })
                .First(p => dnip.CalculateCRC(new byte[] { 0x02, 0x11, 0, 6 }.Concat(p).ToArray()) >> 8 == 0x10);
            // The search above picks the first value of the last byte for which the CRC's high
            // byte equals DLE, 0x10.
            byte[] crcFrame = dnip.AddDNIPtoRPC(crcPayload);
            Assert.Equal(2, Decode(crcFrame, out byte[] crcDecoded));
            Assert.Equal(crcPayload, crcDecoded);
            // That CRC byte appears doubled, as 0x10 0x10, five and four bytes from the frame's
            // end.
            Assert.Equal(new byte[] { 0x10, 0x10 }, crcFrame.Skip(crcFrame.Length - 5).Take(2));
        }

        [Fact]
        public void CommandAndStatusFramesAreRecognised()
        {
            byte[] command = { 0x10, 0x1F, 0x04, 0x11, 0x00, 0x01, 0x33, 0x12, 0x34, 0x10, 0x17 };
            // A command frame decodes to PACKET_CMD, not 2.
            Assert.Equal(DNIPonRPC.DNIPonRPC.DNIPonRPC_PACKET_STATUS.PACKET_CMD, Decode(command, out _));
            command[2] = 0x03;
            Assert.Equal(DNIPonRPC.DNIPonRPC.DNIPonRPC_PACKET_STATUS.PACKET_SW_VERSION, Decode(command, out _));
            command[2] = 0x05;
            // With the third byte set to 0x05 the frame is recognised as neither kind and the
            // decode returns 0.
            Assert.Equal(0, Decode(command, out _));
        }
    }
}
