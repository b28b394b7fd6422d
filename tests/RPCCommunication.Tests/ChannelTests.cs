/*
 * Two channel interfaces on the process-wide virtual CAN bus exchange bytes both ways: the tool
 * sends with Send, the controller answers with SendCAN to node 2, and each side's arrivals are
 * queued so the test thread can wait with a timeout.
 */
using System.Collections.Concurrent;
using System.Threading;
using RPCCommunication;
using Xunit;

// The CAN stand-in bus is shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RPCCommunication.Tests
{
    public class ChannelTests
    {
        [Fact]
        public void CanChannelCarriesBytesBothWays()
        {
            // Tool is node 2 and controller node 1, each naming the other as its second argument;
            // tool.Send below reaches the controller without being given a node id.
            var tool = new ChannelInterface(2, 1);
            var controller = new ChannelInterface(1, 2);
            tool.AddDefaultCANOpenMng();
            controller.AddDefaultCANOpenMng();
            var atController = new BlockingCollection<ChannelEventArgs>();
            var atTool = new BlockingCollection<ChannelEventArgs>();
            controller.DataReceived += atController.Add;
            tool.DataReceived += atTool.Add;
            // The virtual bus picks a write's targets when the write is made, so both ends are
            // opened before the first send.
            Assert.True(tool.Open());
            Assert.True(controller.Open());
            try
            {
                Assert.True(tool.Send(new byte[] { 1, 2, 3 }));
                Assert.True(atController.TryTake(out var request, 2000));
                Assert.Equal(new byte[] { 1, 2, 3 }, request.ReceivedData);
                Assert.Equal(10, request.ChannelId);

                Assert.True(controller.SendCAN(2, new byte[] { 4, 5 }));
                Assert.True(atTool.TryTake(out var reply, 2000));
                Assert.Equal(new byte[] { 4, 5 }, reply.ReceivedData);
                // The bus never delivers a write back to the manager that made it, so the
                // controller's own reply must not show up here; 200 ms gives a stray delivery time
                // to arrive.
                Assert.False(atController.TryTake(out _, 200));
            }
            finally
            {
                // Closed in finally so a failed assertion does not leave these nodes open for
                // later tests on the shared bus.
                tool.Close();
                controller.Close();
            }
        }
    }
}
