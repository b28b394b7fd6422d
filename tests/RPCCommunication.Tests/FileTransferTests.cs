/*
 * File reads, a file write and a directory listing run through RPCManager against a ControllerNode
 * whose Answer delegate plays the controller. Helpers build DataRWFile replies of at most 508
 * content bytes, numbered from 1 with bit 31 on the last, and ACK replies; Serve chains them so
 * each acknowledgement from the manager draws the next block. Individual tests swap in answers
 * that acknowledge the wrong block, send the wrong block or send an error, then check the result
 * fields and the sequence of requests the node recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RPC;
using Xunit;

namespace RPCCommunication.Tests
{
    /// <summary>
    /// File transfers against a controller node that sends DataRWFile blocks numbered from 1, bit
    /// 31 on the last, and acknowledges each block it receives.
    /// </summary>
    public class FileTransferTests
    {
        private const ushort Device = 0x0102;
        private const byte Source = 9;
        private const ushort Session = 0x3344;
        /// <summary>
        /// Bit 31 of a block number marks the last block of a transfer.
        /// </summary>
        private const uint Last = 0x80000000;
        /// <summary>
        /// A Progress with no handler, so reports are dropped.
        /// </summary>
        private static readonly Progress<double> NoProgress = new Progress<double>();

        private static byte[] Bytes(int length)
        {
            // Byte i is i*7 + i/256 cut to a byte, so a shifted or repeated block changes the
            // compared bytes; for i = 300 that is 2100 + 1 = 2101, which gives 53.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 256)).ToArray();
        }

        /// <summary>
        /// The header's service request tells a read or write request, a DataRWFile block and an
        /// ACK apart.
        /// </summary>
        private static byte Kind(RPCMessage message)
        {
            return message.messageHeader.serviceRequest.GetValue();
        }

        private static uint Acked(RPCMessage message)
        {
            // The cast throws InvalidCastException for anything that is not an RPCAckRWFile, so
            // this is only called on acknowledgements.
            return ((RPCAckRWFile)message.applicationPayload).blockNumber.GetValue();
        }

        /// <summary>
        /// Block number (1 based) of a content, bit 31 set on the last.
        /// </summary>
        private static RPCMessage Block(RPCMessage request, byte[] content, uint number)
        {
            // Block n covers 508 bytes from (n-1)*508; for 1200 bytes block 3 starts at 1016 and
            // Take gives the remaining 184.
            int start = (int)(number - 1) * 508;
            byte[] chunk = content.Skip(start).Take(508).ToArray();
            var body = new RPCDataRWFile((short)chunk.Length);
            // Last is set when the block reaches the end: for 1200 bytes block 3 gives 1016 + 508
            // = 1524 >= 1200; a content of exactly 1016 bytes sets it on block 2, since 508 + 508
            // >= 1016.
            body.blockNumber.SetValue(start + 508 >= content.Length ? number | Last : number);
            body.dataArray.SetValue(chunk);
            // -1 keeps the request's service type; the service request is always DataRWFile,
            // whatever the request was.
            return ControllerNode.Reply(request, body, -1, (byte)RPCLTMessageHeader.FileTransferRequest.DataRWFile);
        }

        private static RPCMessage Ack(RPCMessage request, uint number)
        {
            var body = new RPCAckRWFile();
            body.blockNumber.SetValue(number);
            return ControllerNode.Reply(request, body, -1, (byte)RPCLTMessageHeader.FileTransferRequest.ACK);
        }

        /// <summary>
        /// Serves content from a read request on, one block for each acknowledgement.
        /// </summary>
        private static RPCMessage Serve(RPCMessage request, byte[] content)
        {
            // Anything other than an ACK, such as the read or listing request itself, starts over
            // at block 1.
            if (Kind(request) != (byte)RPCLTMessageHeader.FileTransferRequest.ACK)
                return Block(request, content, 1);
            uint acked = Acked(request);
            // After the ack of block n comes block n+1; once the acked number carries Last, null
            // ends the exchange with no reply.
            return (acked & Last) == 0 ? Block(request, content, acked + 1) : null;
        }

        [Fact]
        public void ReadFileOfSeveralBlocksOfOneBlockAndOfAMissingFile()
        {
            using var node = new ControllerNode();
            byte[] file = Bytes(1200);
            // The lambda captures the variable file rather than its array, so the reassignment
            // further down changes what the node serves without a new Answer.
            node.Answer = request => Serve(request, file);

            // 1200 bytes make three blocks: 508, 508 and 184, the third with Last.
            ReadFileResponse read = node.Manager.ReadFile(Device, Source, Session, "big.bin", NoProgress, CancellationToken.None);

            Assert.Equal(0u, read.errorCode);
            Assert.Equal(file, read.data);
            // Requests[0] is the read request; its body carries the file name.
            Assert.Equal("big.bin", ((RPCReadFileRequest)node.Requests[0].applicationPayload).fileName.GetValue());
            // Only blocks 1 and 2 are acknowledged; the last block, carrying Last, draws no ACK.
            Assert.Equal(new uint[] { 1, 2 }, node.Requests.Skip(1).Select(Acked));

            file = Bytes(100);

            read = node.Manager.ReadFile(Device, Source, Session, "small.bin", NoProgress, CancellationToken.None);

            Assert.Equal(0u, read.errorCode);
            // A successful read gives an empty message, whereas a successful write gives null.
            Assert.Equal("", read.errorMsg);
            Assert.Equal(file, read.data);
            Thread.Sleep(100);
            // The pause lets a late request arrive; four means the one-block read added its read
            // request and no acknowledgement to the three of the first read.
            Assert.Equal(4, node.Requests.Count);

            node.Answer = request =>
            {
                var body = new RPCErrorReadFile();
                body.errorCode.SetValue(2);
                body.errorMessage.SetValue("No such file");
                // Every request now gets an RPCErrorReadFile body under service request 7 in the
                // request's service type.
                return ControllerNode.Reply(request, body, -1, 7);
            };

            read = node.Manager.ReadFile(Device, Source, Session, "none.bin", NoProgress, CancellationToken.None);

            Assert.Equal(2u, read.errorCode);
            Assert.Equal("No such file", read.errorMsg);
            // On an error no data is returned, only the code and message.
            Assert.Null(read.data);
        }

        [Fact]
        public void WriteFileRetriesAWronglyAcknowledgedBlock()
        {
            using var node = new ControllerNode();
            // 1100 bytes make three blocks: 508, 508 and 84, the third with Last.
            byte[] file = Bytes(1100);
            var received = new List<byte>();
            bool wrongOnce = true;
            node.Answer = request =>
            {
                if (Kind(request) == (byte)RPCLTMessageHeader.FileTransferRequest.WriteDataFile)
                    return Ack(request, 0);
                var block = (RPCDataRWFile)request.applicationPayload;
                uint number = block.blockNumber.GetValue();
                // The first copy of block 1 is acknowledged as block 0, once, so the manager must
                // send block 1 again.
                if (number == 1 && wrongOnce)
                {
                    wrongOnce = false;
                    return Ack(request, 0);
                }
                // Bytes are added only for blocks acknowledged with their own number, so the
                // refused first copy of block 1 is not counted.
                received.AddRange(block.dataArray.GetValue().Take(request.Length - 12));
                return Ack(request, number);
            };

            WriteFileResponse result = node.Manager.WriteFile(Device, Source, Session, "up.bin", (uint)file.Length, new byte[32], "", file, NoProgress, CancellationToken.None);

            Assert.Equal(0u, result.errorCode);
            Assert.Null(result.errorMsg);
            Assert.Equal(file, received);
            var blocks = node.Requests.Skip(1).Select(r => ((RPCDataRWFile)r.applicationPayload).blockNumber.GetValue());
            // Block 1 appears twice because of the wrong acknowledgement, and the third block
            // carries Last.
            Assert.Equal(new uint[] { 1, 1, 2, 3 | Last }, blocks);
            // Requests[0] is the write request; its body carries the name and declared size.
            var header = (RPCLTWriteFileRequest)node.Requests[0].applicationPayload;
            Assert.Equal("up.bin", header.fileName.GetValue());
            Assert.Equal(1100u, header.fileSize.GetValue());
        }

        private static byte[] Listing()
        {
            // Twelve serialised file records laid end to end form the listing the node serves.
            var listing = new List<byte>();
            for (byte i = 1; i <= 12; i++)
            {
                var record = new RPCFileRecords();
                record.name.SetValue("file" + i + ".txt");
                record.type.SetValue(i);
                record.properties.fileSize.SetValue(1000u * i);
                record.properties.hashValue.SetValue(Enumerable.Repeat(i, 32).ToArray());
                listing.AddRange(record.GetPayload());
            }
            return listing.ToArray();
        }

        [Fact]
        public void ReadDirectoryContentRetriesAWrongFirstBlockAndListsItsRecords()
        {
            using var node = new ControllerNode();
            byte[] listing = Listing();
            // 509 to 1016 bytes is exactly two blocks of 508, the second with Last.
            Assert.InRange(listing.Length, 509, 1016);
            bool wrongOnce = true, repeatOnce = true;
            node.Answer = request =>
            {
                // The first listing request is answered with block 2 instead of block 1.
                if (Kind(request) == (byte)RPCLTMessageHeader.FileTransferRequest.ReadDirectoryContent && wrongOnce)
                {
                    wrongOnce = false;
                    return Block(request, listing, 2);
                }
                // The first acknowledgement is answered with block 1 again instead of block 2.
                if (Kind(request) == (byte)RPCLTMessageHeader.FileTransferRequest.ACK && repeatOnce)
                {
                    repeatOnce = false;
                    return Block(request, listing, 1);
                }
                return Serve(request, listing);
            };
            // The token cancels after five seconds, so a retry loop that never ends fails the test
            // instead of hanging it.
            using var cancel = new CancellationTokenSource(5000);

            ReadDirectoryContentResponse result = node.Manager.ReadDirectoryContent(Device, Source, Session, "/logs", NoProgress, cancel.Token);

            Assert.Equal(listing, result.data);
            Assert.Equal(12, result.files.Count);
            for (int i = 1; i <= 12; i++)
            {
                RPCFileRecords file = result.files[i - 1];
                Assert.Equal("file" + i + ".txt", file.name.GetValue());
                Assert.Equal(i, file.type.GetValue());
                Assert.Equal(1000u * (uint)i, file.properties.fileSize.GetValue());
                Assert.Equal(Enumerable.Repeat((byte)i, 32), file.properties.hashValue.GetValue());
            }
            List<RPCMessage> listings = node.Requests.Where(r => Kind(r) == (byte)RPCLTMessageHeader.FileTransferRequest.ReadDirectoryContent).ToList();
            // One listing request plus one after each of the two bad answers makes three.
            Assert.Equal(3, listings.Count);
            // Retried listing requests keep the Request category.
            Assert.All(listings, r => Assert.Equal(RPCLTMessageHeader.MessageCategory.Request, r.messageHeader.GetMessageCategory()));

            // Block 1 never arrives now, so the manager must give up on its own before the
            // five-second token fires.
            node.Answer = request => Block(request, listing, 2);
            result = node.Manager.ReadDirectoryContent(Device, Source, Session, "/logs", NoProgress, cancel.Token);

            Assert.False(cancel.IsCancellationRequested);
            Assert.Equal("Too many retries", result.errorMsg);
            Assert.Null(result.data);
            // On failure the file list is empty, not null.
            Assert.Empty(result.files);
        }
    }
}
