/*
 * Drives each service call of the manager held by a ControllerNode through one scripted exchange
 * and checks both sides of it. Each test sets node.Answer to build a reply from the decoded
 * request, or null for no reply, then calls one manager method with the fixed Device, Source and
 * Session values. It then inspects node.Requests, and in places the raw bytes in node.Received, to
 * see what went out. The returned response object is checked field by field against the numbers
 * the answer supplied, with generalErrorId -1 after a normal reply. Further tests cover splitting
 * into chunks of 25, resuming a partial log read, concurrent callers, raw frames, error replies
 * and timeouts.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using RPC;
using Xunit;

namespace RPCCommunication.Tests
{
    /// <summary>
    /// One exchange a service: the controller node answers with real values and the result is
    /// checked field by field.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Fixed device, source and session values passed to the calls; tests read Device and
        /// Session back from the request header to prove the manager copies them there.
        /// </summary>
        private const ushort Device = 0x0102;
        private const byte Source = 7;
        private const ushort Session = 0x3344;
        /// <summary>
        /// Shorthand passed as the last argument of every manager call, so no test here cancels a
        /// request.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Asserts that the message's application payload is exactly of type T and returns it
        /// typed, so a request or reply carrying a different body fails the test here rather than
        /// with a null reference later. Being static, it also serves as a method group in Select.
        /// </summary>
        private static T Body<T>(RPCMessage message) where T : RPCBasic
        {
            return Assert.IsType<T>(message.applicationPayload);
        }

        /// <summary>
        /// Builds history points for a log-data reply from (time, value) pairs, keeping the order
        /// given.
        /// </summary>
        private static List<RPCLTReadLogDataResponse.RPCDataPartMethod0.RPCHistoryPoint> LogPoints(params (uint time, int value)[] points)
        {
            return points.Select(p =>
            {
                // The value is cast to RPCInt32 two lines down, so a point built with argument 5
                // must hold an RPCInt32; the replies using these points also set data type 5.
                var point = new RPCLTReadLogDataResponse.RPCDataPartMethod0.RPCHistoryPoint(5);
                point.timestamp.time.SetValue(p.time);
                ((RPCInt32)point.value).SetValue(p.value);
                return point;
            }).ToList();
        }

        [Fact]
        public void ReadAlarmHistoryReturnsTheRecord()
        {
            using var node = new ControllerNode();
            // The reply fills every alarm field, including one property with a negative Int32
            // value, so each mapped field of the result can be matched against a distinct number.
            node.Answer = request =>
            {
                var body = new RPCLTReadAlarmHistoryResponse();
                body.eventId.SetValue(42);
                body.alarmId.SetValue(1001);
                body.eventType.SetValue((byte)RPCLTReadAlarmHistoryResponse.EventType.On);
                body.timestamp.time.SetValue(1700000000);
                body.timestamp.daylightSavingOffset.SetValue(4);
                body.timestampOff.time.SetValue(1700000600);
                body.alarmPriority.SetValue(3);
                body.alarmGroup.SetValue(9);
                body.alarmText.SetValue("High temp");
                body.numberOfPropreties.SetValue(1);
                var property = new RPCLTReadAlarmHistoryResponse.RPCLTAlarmProperty();
                property.parameterId.SetValue(500);
                property.dataType.SetValue(5);
                var value = new RPCInt32();
                value.SetValue(-25);
                property.value = value;
                body.properties.Add(property);
                return ControllerNode.Reply(request, body);
            };

            // The arguments 41 and 2 must appear in the request body as eventId and searchType, as
            // checked just below.
            ReadAlarmHistoryResponse result = node.Manager.ReadAlarmHistory(Device, Source, Session, 41, 2, None);

            var sent = Body<RPCLTReadAlarmHistoryRequest>(node.Requests.Single());
            Assert.Equal(41u, sent.eventId.GetValue());
            Assert.Equal(2, sent.searchType.GetValue());
            Assert.Equal(42u, result.id);
            Assert.Equal(1001u, result.alarmId);
            // The On event type comes back as the plain number 1.
            Assert.Equal(1, result.type);
            // Read as plain UTC, 1700000000 is 2023-11-14T22:13:20Z, and the expected text is one
            // hour later, so the daylight-saving offset of 4 set on the reply must be applied.
            // timestampOff (1700000600, with no offset set) reads as plain UTC 22:23:20.
            Assert.Equal("2023-11-14T23:13:20.000Z", result.timeStamp);
            Assert.Equal("2023-11-14T22:23:20.000Z", result.timeStampOff);
            Assert.Equal(3, result.priority);
            Assert.Equal(9u, result.group);
            Assert.Equal("High temp", result.text);
            Assert.Equal(1, result.nr_properties);
            var alarmProperty = Assert.Single(result.properties);
            Assert.Equal(500u, alarmProperty.id);
            Assert.Equal(5, alarmProperty.dataType);
            // Property values are turned into text according to their data type, so the Int32 -25
            // becomes "-25".
            Assert.Equal("-25", alarmProperty.value);
            // A normal reply leaves generalErrorId at -1; every test with a normal reply checks
            // this.
            Assert.Equal(-1, result.generalErrorId);
        }

        [Fact]
        public void ReadLogItemsReturnsEveryPoint()
        {
            using var node = new ControllerNode();
            node.Answer = request =>
            {
                var body = new RPCLTReadLogItemsResponse();
                body.status.SetValue((byte)RPCLTReadLogItemsResponse.Status.OkEnd);
                body.numberOfEntries.SetValue(2);
                // Two points whose fields derive from i, so order and each mapping can be checked:
                // for i = 2 the log id is 2, the parameter 702, the type 2, the rate 120 and the
                // first sample 2000.
                for (ushort i = 1; i <= 2; i++)
                {
                    var point = new RPCLTReadLogItemsResponse.RPCLogPoint();
                    point.logId.SetValue(i);
                    point.parameterId.SetValue(700u + i);
                    point.logType.SetValue((byte)i);
                    point.sampleRate.SetValue(60u * i);
                    point.firstSample.SetValue(1000u * i);
                    body.points.Add(point);
                }
                return ControllerNode.Reply(request, body);
            };

            List<ReadLogItemsResponsePoint> result = node.Manager.ReadLogItems(Device, Source, Session, 10, None);

            // The 10 passed as the record limit must reach the request's maxRecords.
            Assert.Equal(10, Body<RPCLTReadLogItemsRequest>(node.Requests.Single()).maxRecords.GetValue());
            Assert.Equal(2, result.Count);
            for (int i = 1; i <= 2; i++)
            {
                ReadLogItemsResponsePoint point = result[i - 1];
                Assert.Equal((uint)i, point.logId);
                Assert.Equal(700u + (uint)i, point.parameterId);
                Assert.Equal(i, point.type);
                Assert.Equal(60u * (uint)i, point.rate);
                // firstSample is returned as decimal text, for example "2000" for the second
                // point.
                Assert.Equal((1000 * i).ToString(), point.firstSample);
                Assert.Equal(-1, point.generalErrorId);
            }
        }

        [Fact]
        public void ReadLogDataAsksAgainAfterThePartialAnswer()
        {
            using var node = new ControllerNode();
            node.Answer = request =>
            {
                var part = new RPCLTReadLogDataResponse.RPCDataPartMethod0();
                part.dataType.SetValue(5);
                // Counts on the request already being in node.Requests when Answer runs. The first
                // reply carries error number 3 with points at 1000 and 1060; every later reply
                // carries error number 0 with one point at 1120.
                bool first = node.Requests.Count == 1;
                part.errorNumber.SetValue((byte)(first ? 3 : 0));
                part.valueEntries.AddRange(first ? LogPoints((1000, 10), (1060, 20)) : LogPoints((1120, 30)));
                part.numberOfPoints.SetValue((ushort)part.valueEntries.Count);
                return ControllerNode.Reply(request, new RPCLTReadLogDataResponse { valueEntries = part });
            };

            // Arguments as the asserts below check them: log id 4, parameter 900, start time 500,
            // end time 5000.
            ReadLogDataResponse result = node.Manager.ReadLogData(Device, Source, Session, 4, 900, 500, 5000, 0, None);

            var sent = node.Requests.Select(Body<RPCLTReadLogDataRequest>).ToList();
            Assert.Equal(2, sent.Count);
            Assert.Equal(500u, sent[0].startTime.GetValue());
            // The follow-up request resumes one second after the last timestamp received, 1060 + 1
            // = 1061. The log id, parameter and end time stay the same.
            Assert.Equal(1061u, sent[1].startTime.GetValue());
            Assert.All(sent, request =>
            {
                Assert.Equal(4, request.logId.GetValue());
                Assert.Equal(900u, request.globalParameterId.GetValue());
                Assert.Equal(5000u, request.endTime.GetValue());
            });
            // The merged result reports error number 0, not the 3 of the first part, and holds all
            // three points in order. Times are seconds since the Unix epoch, so 1000 s is 00:16:40
            // and 1120 s is 00:18:40 on 1970-01-01.
            Assert.Equal(0, result.errorNumber);
            Assert.Equal(5, result.dataType);
            Assert.Equal(new[] { "1970-01-01T00:16:40.000Z", "1970-01-01T00:17:40.000Z", "1970-01-01T00:18:40.000Z" },
                result.points.Select(p => p.time));
            Assert.Equal(new[] { "10", "20", "30" }, result.points.Select(p => p.value));
            Assert.Equal(-1, result.generalErrorId);
        }

        [Fact]
        public void ReadParameterValuesGoesOutInChunksOf25()
        {
            using var node = new ControllerNode();
            // Answers every requested id in the order received, with state id % 6 and Int32 value
            // -id, so each result item can be checked against its own id.
            node.Answer = request =>
            {
                var body = new RPCLTReadParameterValuesResponse();
                foreach (RPCUInt32 id in Body<RPCReadParameterValuesRequest>(request).parameterIdList)
                {
                    var record = new RPCLTReadParameterValuesResponse.RPCParameterRecord();
                    record.parameterId.SetValue(id.GetValue());
                    record.dataType.SetValue(5);
                    record.state.SetValue((byte)(id.GetValue() % 6));
                    var value = new RPCInt32();
                    value.SetValue(-(int)id.GetValue());
                    record.value = value;
                    body.parameterRecordList.Add(record);
                }
                body.numberOfItems.SetValue((ushort)body.parameterRecordList.Count);
                return ControllerNode.Reply(request, body);
            };
            // Thirty ids, 100 to 129, more than fit into a single request of 25.
            var ids = Enumerable.Range(100, 30).Select(i => new ReadParameterValueRequestItem { id = (uint)i }).ToList();

            List<ReadParameterValuesResponseItem> result = node.Manager.ReadParameterValues(Device, Source, Session, ids, None);

            // The 30 ids must leave as two requests of 25 and 5 items. The results come back
            // merged in id order, for example id 107 with status 107 % 6 = 5 and value "-107".
            Assert.Equal(new[] { 25, 5 }, node.Requests.Select(r => (int)Body<RPCReadParameterValuesRequest>(r).numberOfItems.GetValue()));
            Assert.Equal(30, result.Count);
            for (int i = 0; i < 30; i++)
            {
                Assert.Equal(100u + (uint)i, result[i].id);
                Assert.Equal(5, result[i].dataType);
                Assert.Equal((100 + i) % 6, result[i].status);
                Assert.Equal((-(100 + i)).ToString(), result[i].value);
                Assert.Equal(-1, result[i].generalErrorId);
            }
        }

        [Fact]
        public void WriteParameterValuesConvertsEachValueByItsDataType()
        {
            using var node = new ControllerNode();
            var written = new Dictionary<uint, string>();
            // Records what reached the controller for each id as "dataType:value" text, so the
            // assert can confirm that each value survived conversion to its data type and back.
            node.Answer = request =>
            {
                var body = new RPCWriteParameterValuesResponse();
                foreach (var record in Body<RPCWriteParameterValuesRequest>(request).parameterUpdateRecordList)
                {
                    // The lock keeps writes to the shared dictionary serialized in case Answer is
                    // invoked from more than one thread.
                    lock (written)
                        written[record.parameterId.GetValue()] = record.dataType.GetValue() + ":" + record.value.GetStringValue();
                    var status = new RPCWriteParameterValuesResponse.RPCParameterUpdateStatus();
                    status.parameterId.SetValue(record.parameterId.GetValue());
                    status.state.SetValue((byte)(record.parameterId.GetValue() % 5));
                    body.parameterUpdateStatusList.Add(status);
                }
                body.numberOfItems.SetValue((ushort)body.parameterUpdateStatusList.Count);
                return ControllerNode.Reply(request, body);
            };
            // Four data types, each paired with a value; item i takes pair i % 4, so item 201 is
            // written as type 7 with "2.5".
            short[] types = { 5, 7, 1, 4 };
            string[] values = { "-70000", "2.5", "200", "-300" };
            var items = Enumerable.Range(0, 30).Select(i => new WriteParameterValueRequestItem
            {
                id = (uint)(200 + i), dataType = types[i % 4], value = values[i % 4]
            }).ToList();

            List<WriteParameterValuesResponseItem> result = node.Manager.WriteParameterValues(Device, Source, Session, items, None);

            // Both chunks must be sent and all 30 items must arrive. Statuses come from id % 5, so
            // id 203 gives status 3.
            Assert.Equal(new[] { 25, 5 }, node.Requests.Select(r => (int)Body<RPCWriteParameterValuesRequest>(r).numberOfItems.GetValue()));
            Assert.Equal(30, written.Count);
            Assert.Equal(30, result.Count);
            for (int i = 0; i < 30; i++)
            {
                Assert.Equal(types[i % 4] + ":" + values[i % 4], written[(uint)(200 + i)]);
                Assert.Equal(200u + (uint)i, result[i].id);
                Assert.Equal((200 + i) % 5, result[i].status);
                Assert.Equal(-1, result[i].generalErrorId);
            }

            // Data type 11 is refused with NotSupportedException before anything is sent, as the
            // request count staying at 2 shows.
            var text = new List<WriteParameterValueRequestItem> { new WriteParameterValueRequestItem { id = 300, dataType = 11, value = "text" } };
            Assert.Throws<System.NotSupportedException>(() => node.Manager.WriteParameterValues(Device, Source, Session, text, None));
            Assert.Equal(2, node.Requests.Count);
        }

        [Fact]
        public void BasicEKCAuthenticationReturnsLevelAndSession()
        {
            using var node = new ControllerNode();
            node.Answer = request =>
            {
                var body = new RPCLTBasicEKCAuthorizationResponse();
                body.authorizationType.SetValue(1);
                body.accessLevel.SetValue(3);
                body.sessionId.SetValue(0x5566);
                return ControllerNode.Reply(request, body);
            };

            // No session is passed here; it comes back in the reply. The identification contains
            // non-ASCII letters, which UTF-8 encodes as two bytes each.
            BasicEKCAuthorizationResponse result = node.Manager.BasicEKCAuthentication(Device, Source, 123456, "Kälte-Büro 3", None);

            var sent = Body<RPCBasicEKCAuthorizationRequest>(node.Requests.Single());
            // The manager fills in the authorization type itself, as remote controller access.
            Assert.Equal((byte)RPCLTMessageHeader.LoginType.RemoteControllerAccess, sent.authorizationType.GetValue());
            Assert.Equal(123456u, sent.passcode.GetValue());
            // The identification must end the raw frame as UTF-8 bytes followed by a single zero
            // byte, so the last bytes of the received frame are compared.
            byte[] identification = Encoding.UTF8.GetBytes("Kälte-Büro 3").Append((byte)0).ToArray();
            Assert.Equal(identification, node.Received.Single().TakeLast(identification.Length));
            Assert.Equal(3u, result.level);
            Assert.Equal(0x5566u, result.session);
            Assert.Equal(-1, result.generalErrorId);
        }

        [Fact]
        public void EndBasicEKCAuthenticationReturnsTheStatus()
        {
            using var node = new ControllerNode();
            node.Answer = request =>
            {
                var body = new RPCEndBasicEKCAuthorizationResponse();
                body.error.SetValue(2);
                return ControllerNode.Reply(request, body);
            };

            EndBasicEKCAuthorizationResponse result = node.Manager.EndBasicEKCAuthentication(Device, Source, Session, None);

            // The session reaches the controller only in the message header, which is what this
            // line checks.
            Assert.Equal(Session, node.Requests.Single().messageHeader.sessionId.GetValue());
            Assert.Equal(2, result.status);
            Assert.Equal(-1, result.generalErrorId);
        }

        private static RPCMessage Echo(RPCMessage request)
        {
            // Copies only the first request.Length - 8 bytes of the received data array into a
            // reply body of exactly that size, so the echo carries no surplus bytes.
            byte[] received = Body<RPCTestService>(request).dataArray.GetValue().Take(request.Length - 8).ToArray();
            var body = new RPCTestService((short)received.Length);
            body.dataArray.SetValue(received);
            return ControllerNode.Reply(request, body);
        }

        [Fact]
        public void TestServiceEchoReturnsTheEcho()
        {
            using var node = new ControllerNode();
            node.Answer = Echo;

            TestServiceResponse result = node.Manager.TestServiceEcho(Device, Source, Session, Encoding.UTF8.GetBytes("hello"), None);

            Assert.Equal("hello", Encoding.UTF8.GetString(result.echoedMessage));
            Assert.Equal(-1, result.generalErrorId);
        }

        [Fact]
        public void TestServiceEchoAnswersConcurrentCallersWithoutWaitingOutTheTimeout()
        {
            using var node = new ControllerNode();
            node.Answer = Echo;
            // The long timeout turns any reply that is missed, or matched to the wrong caller,
            // into a slow call that breaks the time limit checked at the end.
            node.Manager.SetWaitResponseTimeoutMs(10000);
            var watch = System.Diagnostics.Stopwatch.StartNew();

            // Eight sources (1 to 8) each send 100 echoes whose text is unique to source and
            // index, so a reply delivered to the wrong caller fails the equality check.
            System.Threading.Tasks.Parallel.For(1, 9, source =>
            {
                for (int i = 0; i < 100; i++)
                {
                    string text = source + ":" + i;
                    TestServiceResponse result = node.Manager.TestServiceEcho(Device, (byte)source, Session, Encoding.UTF8.GetBytes(text), None);
                    Assert.Equal(text, Encoding.UTF8.GetString(result.echoedMessage));
                }
            });

            // All 800 calls must finish within one timeout span, so no call may have waited the
            // full 10 s for its reply.
            Assert.True(watch.ElapsedMilliseconds < 10000);
        }

        [Fact]
        public void TestErrorProbesTheServiceGiven()
        {
            using var node = new ControllerNode();
            node.Answer = request =>
            {
                var body = new RPCErrorResponse();
                body.errorId.SetValue(5);
                // The controller answers with an error body instead of an echo; the arguments 0
                // and 1 passed to Reply are the same ones the error test below uses for error
                // replies.
                return ControllerNode.Reply(request, body, 0, 1);
            };

            TestServiceResponse result = node.Manager.TestError(Device, Source, Session, 9, 2, new byte[] { 1, 2 }, None);

            RPCMessage sent = node.Requests.Single();
            // TestError puts the given service type 9 and request 2 into the header as they are.
            Assert.Equal(9, sent.messageHeader.serviceType.GetValue());
            Assert.Equal(2, sent.messageHeader.serviceRequest.GetValue());
            Assert.Equal(5, result.generalErrorId);
            // An error reply yields error id 5 and no echoed bytes.
            Assert.Null(result.echoedMessage);
        }

        [Fact]
        public void ExternalRequestSendsTheFrameUnchanged()
        {
            using var node = new ControllerNode();
            var raw = new BlockingCollection<byte[]>();
            // Collects the raw frames raised by the tool's DataReceived event, to compare them
            // with what ExternalRequest returns.
            node.Tool.DataReceived += arg => raw.Add(arg.ReceivedData);
            node.Answer = Echo;
            // A hand-built frame whose last four bytes are the payload the echo must return.
            byte[] frame = { 0x04, Source, 0x00, 0x01, 0xFF, 0x01, 0x00, 0x05, 0xDE, 0xAD, 0xBE, 0xEF };

            List<byte[]> result = node.Manager.ExternalRequest(frame, None);

            // The frame must reach the controller byte for byte.
            Assert.Equal(frame, node.Received.Single());
            byte[] reply = Assert.Single(result);
            // Exactly one raw frame must be raised within 5 s. It must match the first 12 bytes of
            // the single reply, with the payload starting after its first eight bytes.
            Assert.True(raw.TryTake(out byte[] delivered, 5000));
            Assert.Empty(raw);
            Assert.Equal(delivered, reply.Take(12).ToArray());
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, delivered.Skip(8));
        }

        [Fact]
        public void ReadInterfaceVersionReturnsEveryField()
        {
            using var node = new ControllerNode();
            node.Answer = request =>
            {
                var body = new RPCReadInterfaceResponse();
                body.numberOfInterfaces.SetValue(2);
                for (byte i = 1; i <= 2; i++)
                {
                    var record = new RPCReadInterfaceResponse.RPCInterfaceIdRecord();
                    record.interfaceId.SetValue(i);
                    record.version.SetValue((ushort)(0x100 * i));
                    body.interfacesList.Add(record);
                }
                body.hardwareId.SetValue(11);
                body.commModuleId.SetValue(12);
                body.bootloaderId.SetValue(13);
                body.applicationId.SetValue(14);
                body.swVersion.SetValue(15);
                body.cdfFormat.SetValue(16);
                body.cdfVersion.SetValue(17);
                // Bytes 1 to 32, expected back as uppercase two-digit hex joined by hyphens:
                // "01-02-...-20".
                body.cdfIdentifier.SetValue(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
                return ControllerNode.Reply(request, body);
            };

            ReadInterfaceVersionResponse result = node.Manager.ReadInterfaceVersion(Device, Source, Session, None);

            Assert.Equal(2, result.numInterfaces);
            // Interfaces keep their order, and each id is paired with its version, 0x100 times the
            // id.
            Assert.Equal(new[] { (1, 0x100), (2, 0x200) }, result.interfaces.Select(r => ((int)r.interfaceId, (int)r.version)));
            Assert.Equal(new uint[] { 11, 12, 13, 14, 15, 16, 17 },
                new[] { result.hwId, result.commModuleId, result.bootloaderId, result.applicationId, result.swVersion, result.cdfFormat, result.cdfVersion });
            Assert.Equal(string.Join("-", Enumerable.Range(1, 32).Select(i => i.ToString("X2"))), result.cdfId);
            Assert.Equal(-1, result.generalErrorId);
        }

        [Fact]
        public void ReadStatusInfoReturnsTheTags()
        {
            using var node = new ControllerNode();
            node.Answer = request =>
            {
                var body = new RPCReadStatusInfoResponse();
                body.configurationTag.SetValue(21);
                body.settingTag.SetValue(22);
                body.runtimeTag.SetValue(23);
                body.alarmHistoryTag.SetValue(24);
                body.eventHistoryTag.SetValue(25);
                body.overallAlarmStatus.SetValue(2);
                return ControllerNode.Reply(request, body);
            };

            ReadStatusInfoResponse result = node.Manager.ReadStatusInfo(Device, Source, Session, None);

            // Each tag maps to its own field; the distinct values 21 to 25 catch a swapped pair.
            Assert.Equal(new uint[] { 21, 22, 23, 24, 25 },
                new[] { result.configurationTag, result.settingTag, result.runtimeTag, result.alarmHistoryTag, result.eventHistoryTag });
            Assert.Equal(2, result.overallAlarmStatus);
            Assert.Equal(-1, result.generalErrorId);
        }

        [Fact]
        public void GetDeviceIdReturnsTheReportedId()
        {
            using var node = new ControllerNode();
            node.Answer = request =>
            {
                var body = new RPCGetDeviceIdResponse();
                body.deviceId.SetValue(0x0A0B);
                body.state.SetValue(1);
                return ControllerNode.Reply(request, body);
            };

            GetDeviceIdResponse result = node.Manager.GetDeviceId(Device, Source, Session, None);

            // The header carries the addressed device 0x0102, while the result holds the id the
            // controller reports, 0x0A0B.
            Assert.Equal(Device, node.Requests.Single().messageHeader.deviceId.GetValue());
            Assert.Equal(0x0A0B, result.deviceId);
            Assert.Equal(1, result.state);
            Assert.Equal(-1, result.generalErrorId);
        }

        [Fact]
        public void SetDeviceIdSendsTheNewId()
        {
            using var node = new ControllerNode();
            node.Answer = request =>
            {
                var body = new RPCSetDeviceIdResponse();
                // Answers state 4 only when the request body carries the new id 0x0C0D, so a
                // result state of 4 shows that the id was sent.
                body.state.SetValue(Body<RPCSetDeviceIdRequest>(request).deviceId.GetValue() == 0x0C0D ? (byte)4 : (byte)0);
                return ControllerNode.Reply(request, body);
            };

            SetDeviceIdResponse result = node.Manager.SetDeviceId(Device, Source, Session, 0x0C0D, None);

            Assert.Equal(4, result.state);
            Assert.Equal(-1, result.generalErrorId);
        }

        [Fact]
        public void TimeSyncSendsBothTimes()
        {
            using var node = new ControllerNode();
            node.Answer = request =>
            {
                var body = new RPCTimeSyncResponse();
                body.state.SetValue(3);
                return ControllerNode.Reply(request, body);
            };

            // Current time 1700000000 with offset 4, then the next daylight-saving change at
            // 1710000000 with offset -4, each checked in the request body.
            TimeSyncResponse result = node.Manager.TimeSync(Device, Source, Session, 1700000000, 4, 1710000000, -4, None);

            var sent = Body<RPCTimeSyncRequest>(node.Requests.Single());
            Assert.Equal(1700000000u, sent.currentTime.epochTimeSec);
            Assert.Equal(4, sent.currentTime.dltSec);
            Assert.Equal(1710000000u, sent.nextDsChange.epochTimeSec);
            Assert.Equal(-4, sent.nextDsChange.dltSec);
            Assert.Equal(3, result.state);
            Assert.Equal(-1, result.generalErrorId);
        }

        [Fact]
        public void WinkCommandReturnsTheState()
        {
            using var node = new ControllerNode();
            node.Answer = request =>
            {
                var body = new RPCWinkResponse();
                body.state.SetValue(6);
                return ControllerNode.Reply(request, body);
            };

            WinkResponse result = node.Manager.WinkCommand(Device, Source, Session, None);

            // The wink goes out as the general command request Wink.
            Assert.Equal((byte)RPCLTMessageHeader.GeneralCommandRequest.Wink, node.Requests.Single().messageHeader.serviceRequest.GetValue());
            Assert.Equal(6, result.state);
            Assert.Equal(-1, result.generalErrorId);
        }

        [Fact]
        public void ErrorResponseUnansweredCallAndAsyncForm()
        {
            using var node = new ControllerNode();
            // Each service below gets the same error reply with id 3; calls that return lists
            // report it as a single item.
            node.Answer = request =>
            {
                var body = new RPCErrorResponse();
                body.errorId.SetValue(3);
                return ControllerNode.Reply(request, body, 0, 1);
            };
            Assert.Equal(3, node.Manager.ReadAlarmHistory(Device, Source, Session, 1, 0, None).generalErrorId);
            Assert.Equal(3, Assert.Single(node.Manager.ReadLogItems(Device, Source, Session, 5, None)).generalErrorId);
            Assert.Equal(3, node.Manager.ReadLogData(Device, Source, Session, 1, 2, 3, 4, 0, None).generalErrorId);
            var ids = new List<ReadParameterValueRequestItem> { new ReadParameterValueRequestItem { id = 1 } };
            Assert.Equal(3, Assert.Single(node.Manager.ReadParameterValues(Device, Source, Session, ids, None)).generalErrorId);
            Assert.Equal(3, node.Manager.BasicEKCAuthentication(Device, Source, 1, "x", None).generalErrorId);

            // A null answer leaves the request unanswered, and the short timeout ends the wait
            // after 200 ms.
            node.Answer = request => null;
            node.Manager.SetWaitResponseTimeoutMs(200);
            ReadStatusInfoResponse unanswered = node.Manager.ReadStatusInfo(Device, Source, Session, None);
            // An unanswered call returns -1 as generalErrorId, with fields at their defaults and
            // no elapsed time. List calls return an empty list rather than an error item.
            Assert.Equal(-1, unanswered.generalErrorId);
            Assert.Equal(0u, unanswered.configurationTag);
            Assert.Equal(0, unanswered.msec_elapsed);
            Assert.Empty(node.Manager.ReadLogItems(Device, Source, Session, 5, None));

            node.Answer = request =>
            {
                var body = new RPCWinkResponse();
                body.state.SetValue(9);
                return ControllerNode.Reply(request, body);
            };
            // The async form must give the same state and error id as the plain call for the same
            // reply.
            WinkResponse plain = node.Manager.WinkCommand(Device, Source, Session, None);
            WinkResponse async = node.Manager.WinkCommandAsync(Device, Source, Session, None).Result;
            Assert.Equal(9, plain.state);
            Assert.Equal(plain.state, async.state);
            Assert.Equal(plain.generalErrorId, async.generalErrorId);
        }
    }
}
