/*
 * A socat pty pair stands in for a serial cable: the test holds the far end as a plain SerialPort
 * and writes raw framed bytes into it, while the near end is opened through SerialPortInterface or
 * through a ChannelInterface. Frames are written split across two writes, or run together in one,
 * to check that each decoded payload is raised once and in order. A ChannelInterface is also
 * opened and closed three times to check that each frame is raised exactly once per round.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using SerialPortBLE;
using Xunit;

namespace RPCCommunication.Tests
{
    /// <summary>
    /// A linked pair of ptys made by socat stands for the cable; the far end writes raw bytes.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        /// <summary>
        /// A fresh Guid in the path keeps concurrent pty pairs from sharing link names.
        /// </summary>
        public readonly string Near = "/tmp/ttyRPC-" + Guid.NewGuid().ToString("N") + "-a";
        public readonly string Far;
        private readonly Process socat;
        private readonly SerialPort far;

        public PtyPair()
        {
            Far = Near.Replace("-a", "-b");
            // socat links two ptys, raw and without echo, so bytes pass unchanged in both
            // directions.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Near} pty,raw,echo=0,link={Far}");
            // Waits at most 100 × 50 ms = 5 s for both links to appear.
            for (int i = 0; i < 100 && !(File.Exists(Near) && File.Exists(Far)); i++)
                Thread.Sleep(50);
            far = new SerialPort(Far, 115200);
            far.Open();
        }

        public void Write(byte[] bytes, int offset, int count)
        {
            far.Write(bytes, offset, count);
        }

        public void Dispose()
        {
            // Closes the far port before killing socat, then removes the two link files.
            far.Close();
            socat.Kill();
            socat.WaitForExit();
            File.Delete(Near);
            File.Delete(Far);
        }
    }

    public class SerialTests
    {
        private static readonly DNIPonRPC.DNIPonRPC Dnip = new DNIPonRPC.DNIPonRPC();

        [Fact]
        public void SerialPortRaisesEachFramedPayloadAlsoWhenSplitOrJoinedToTheNext()
        {
            using var pty = new PtyPair();
            var port = new SerialPortInterface { PortName = pty.Near };
            var received = new BlockingCollection<byte[]>();
            port.DataReceived += (sender, arg) => received.Add(arg.ReceivedData);
            Assert.True(port.Open());
            try
            {
                // The two 0x10 bytes exercise DLE stuffing inside a frame that arrives in two
                // pieces.
                byte[] payload = { 0x24, 0x07, 0x00, 0x01, 0xFF, 0x01, 0x10, 0x10, 0x41 };
                byte[] frame = Dnip.AddDNIPtoRPC(payload);
                pty.Write(frame, 0, 7);
                // The pause makes the first seven bytes arrive on their own, so the port must hold
                // a partial frame until the rest comes.
                Thread.Sleep(200);
                pty.Write(frame, 7, frame.Length - 7);

                Assert.True(received.TryTake(out byte[] data, 3000));
                Assert.Equal(payload, data);

                byte[] next = { 0x24, 0x08, 0x00, 0x01, 0xFF, 0x01, 0x42 };
                // One write carries a whole frame, a second frame and the first five bytes of a
                // third; the remainder follows after the pause, and the three payloads must arrive
                // in that order.
                byte[] both = frame.Concat(Dnip.AddDNIPtoRPC(next)).Concat(frame.Take(5)).ToArray();
                pty.Write(both, 0, both.Length);
                Thread.Sleep(200);
                pty.Write(frame, 5, frame.Length - 5);
                foreach (byte[] expected in new[] { payload, next, payload })
                {
                    Assert.True(received.TryTake(out data, 3000));
                    Assert.Equal(expected, data);
                }
            }
            finally
            {
                port.Close();
            }
        }

        [Fact]
        public void ChannelRaisesEachSerialFrameOnceAlsoAfterCloseAndOpen()
        {
            using var pty = new PtyPair();
            var channel = new ChannelInterface(2);
            channel.AddSerialPort(new SerialPortInterface { PortName = pty.Near });
            var received = new BlockingCollection<ChannelEventArgs>();
            channel.DataReceived += received.Add;
            try
            {
                for (byte round = 1; round <= 3; round++)
                {
                    Assert.True(channel.Open());
                    // The round number in the second byte makes each round's payload distinct.
                    byte[] payload = { 0x24, round, 0x00, 0x01, 0xFF, 0x01, 0x42 };
                    byte[] frame = Dnip.AddDNIPtoRPC(payload);
                    pty.Write(frame, 0, frame.Length);

                    Assert.True(received.TryTake(out ChannelEventArgs arg, 3000));
                    // Frames from the serial port arrive with channel id 0.
                    Assert.Equal(0, arg.ChannelId);
                    Assert.Equal(payload, arg.ReceivedData);
                    // Waiting 300 ms for a second copy checks that the frame is raised only once,
                    // also after earlier rounds of close and open.
                    Assert.False(received.TryTake(out _, 300));
                    channel.Close();
                }
            }
            finally
            {
                channel.Close();
            }
        }
    }
}
