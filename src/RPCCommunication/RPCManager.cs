/*
 * Runs a request–reply exchange with a device over a ChannelInterface. Most request methods build
 * an RPCMessage with header and payload, register an RPCRequest in the shared requests list, send
 * the serialized bytes and block in WaitResponse until a reply arrives, the token is cancelled or
 * the timeout passes. Replies come in on the channel's DataReceived event through
 * ProcessRPCRemoteRequestCompleted, which parses each frame and hands it to every pending request
 * whose msdId matches, waking the waiter through the request's locker. The calling method then
 * removes its request and maps the reply into a result object, and SetRPCCommunicator has to run
 * before any request because every send goes through the stored channel. File reads, file writes
 * and directory listings repeat this exchange block by block, tracking block numbers and retry
 * counts, and each Async method runs its blocking twin on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using RPC;

namespace RPCCommunication
{
    /// <summary>
    /// Calls from several threads share one requests list, which is locked on every add, remove and
    /// scan, while each request has its own locker for the hand-over of replies.
    /// </summary>
    public class RPCManager
    {
        /// <summary>
        /// Version of the executing assembly, read once per process and shared by every instance.
        /// </summary>
        private static Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// Build counts days and Revision counts two-second steps from the fixed base date, so a
        /// Revision of 1800 adds 3600 seconds, one hour, to the day chosen by Build.
        /// </summary>
        private static DateTime buildDate = new DateTime(2000, 1, 1)
                                              .AddDays(version.Build)
                                              .AddSeconds(version.Revision * 2);
        /// <summary>
        /// Joins the version and the derived build time into one string per instance; the DateTime
        /// part is formatted with the current culture by the interpolation.
        /// </summary>
        private string displayableVersion = $"{version} ({buildDate})";

        /// <summary>
        /// Serialized bytes of the most recent outgoing frame, overwritten by every send from any
        /// thread, so with overlapping requests it holds only the last one; ExternalRequest does
        /// not update it.
        /// </summary>
        public byte[] last_req;
        /// <summary>
        /// Raw bytes of the most recent received frame, stored before parsing, so it also holds
        /// frames whose type is not delivered to any request.
        /// </summary>
        public byte[] last_response;

        /// <summary>
        /// Pending requests waiting for a reply. Each method adds its request before sending, so
        /// that a reply arriving at once on the channel's thread still finds it, and removes it
        /// after the wait.
        /// </summary>
        private List<RPCRequest> requests = new List<RPCRequest>();
        private List<RPCRequest> errorResponses = new List<RPCRequest>();
        /// <summary>
        /// Channel used for every send; it stays null until SetRPCCommunicator runs, and a request
        /// made before that throws at the Send call.
        /// </summary>
        private ChannelInterface _communicator;

        /// <summary>
        /// Taken around each assignment of the header msdId.
        /// </summary>
        private Object nextMessageIdLock = new Object();
        private bool debugEnabled = false;
        /// <summary>
        /// Upper bound for one wait in WaitResponse, counted in 100 ms slices rather than measured
        /// time.
        /// </summary>
        private int waitResponseTimeoutMs = 2000;

        public RPCManager() { }

        private string GetVersion()
        {
            return displayableVersion;
        }

        /// <summary>
        /// Prints only while output is switched on through SetDebugEnabled; the callers still build
        /// the message string either way.
        /// </summary>
        private void Debug(string text)
        {
            if (debugEnabled)
                Console.WriteLine(text);
        }

        /// <summary>
        /// Blocks until a reply is stored for the request, the token is cancelled, or
        /// waitResponseTimeoutMs has passed. It waits in 100 ms slices so cancellation is noticed
        /// within about one slice. With the 2000 ms default there are at most 20 slices.
        /// </summary>
        private void WaitResponse(CancellationToken cancellationToken, RPCRequest request )
        {
            // Sum of the slices that ended without a reply; time spent waiting to enter the lock
            // is not counted, so a wait can last somewhat longer than waitResponseTimeoutMs.
            int waitTimeout = 0;
            // A token that is already cancelled skips the loop and the method returns at once; the
            // caller then finds receive empty unless a reply had been stored before.
            while (!cancellationToken.IsCancellationRequested)
            {
                bool wtime = false;
                lock (request.locker)
                {
                    // A reply stored before this point, whose pulse found no waiter, ends the wait
                    // at once. Wait releases the lock while sleeping, which lets the receive thread
                    // take it and call Pulse. It returns true only when it was pulsed.
                    wtime = request.receive.Count > 0 || System.Threading.Monitor.Wait(request.locker, TimeSpan.FromMilliseconds(100));
                }
                // True means a reply was already stored or the locker was pulsed, and the receive
                // handler pulses only right after adding a reply.
                if ( wtime )
                    break;
                // The limit is checked after each full slice, so it is rounded up to a multiple of
                // 100: a limit of 250 ends after the third slice at 300, and a limit of zero or
                // below still waits one slice.
                waitTimeout += 100;
                if ( waitTimeout >= waitResponseTimeoutMs )
                    break;
            }
        }

        /// <summary>
        /// Stores the channel for sending and subscribes the reply handler. Each call adds another
        /// subscription, so calling it twice for one channel makes each frame be processed twice
        /// and a matching request receive the same reply twice. Passing a new channel replaces the
        /// old one for sending, while the old one stays subscribed until RemoveRPCCommunicator is
        /// called for it.
        /// </summary>
        public void SetRPCCommunicator(ChannelInterface channel)
        {
            this._communicator = channel;
            channel.DataReceived += new dataReceived(ProcessRPCRemoteRequestCompleted);
        }

        /// <summary>
        /// Detaches only the reply handler; _communicator still points at the channel, so a request
        /// made afterwards is still sent but its reply is not routed back here and the wait ends on
        /// timeout.
        /// </summary>
        public void RemoveRPCCommunicator(ChannelInterface channel)
        {
            channel.DataReceived -= ProcessRPCRemoteRequestCompleted;
        }

        /// <summary>
        /// Applies to waits that start after the call; WaitResponse rounds the value up to whole
        /// 100 ms slices.
        /// </summary>
        public void SetWaitResponseTimeoutMs(int waitResponseTimeoutMs)
        {
            this.waitResponseTimeoutMs = waitResponseTimeoutMs;
        }

        public int GetWaitResponseTimeoutMs()
        {
            return this.waitResponseTimeoutMs;
        }

        /// <summary>
        /// Switches the console output of Debug on or off for all later calls on this instance.
        /// </summary>
        public void SetDebugEnabled(bool debugEnabled)
        {
            this.debugEnabled = debugEnabled;
        }

        /// <summary>
        /// Runs on whatever thread raises the channel's DataReceived event. It parses the frame
        /// and, for the listed types, stores the parsed message in every pending request whose sent
        /// msdId equals the frame's msdId and pulses that request's locker. Frames of any other
        /// type are dropped, so a request waiting for one ends on timeout.
        /// </summary>
        public void ProcessRPCRemoteRequestCompleted(ChannelEventArgs arg)
        {
            // The local reference is what goes to SetPayload by ref, so that call cannot replace
            // arg.ReceivedData itself.
            byte[] data = arg.ReceivedData;
            last_response = arg.ReceivedData;
            int count = 0; 
            // One message object per frame; every request that matches shares this same parsed
            // instance.
            RPCMessage response = new RPCMessage();
            response.SetPayload(ref data);
            // Any type in this list is delivered, including ErrorResponse and ErrorRWFile, which
            // lets the callers map device errors to their error fields.
            switch (response.GetApplicationType())
            {
                case RPCMessage.ApplicationType.ReadLogItemsResponse:
                case RPCMessage.ApplicationType.ReadLogDataResponse:
                case RPCMessage.ApplicationType.ReadParameterValuesResponse:
                case RPCMessage.ApplicationType.WriteParameterValuesResponse:
                case RPCMessage.ApplicationType.ReadAlarmHistoryResponse:
                case RPCMessage.ApplicationType.BasicEKCAuthorizationResponse:
                case RPCMessage.ApplicationType.EndBasicEKCAuthorizationResponse:
                case RPCMessage.ApplicationType.ReadFileProperties:
                case RPCMessage.ApplicationType.DataRWFile:
                case RPCMessage.ApplicationType.AckRWFile:
                case RPCMessage.ApplicationType.ErrorRWFile:
                case RPCMessage.ApplicationType.TestServiceResponse:
                case RPCMessage.ApplicationType.ErrorResponse:
                case RPCMessage.ApplicationType.ReadInterfaceResponse:
                case RPCMessage.ApplicationType.ReadStatusResponse:
                case RPCMessage.ApplicationType.WinkResponse:
                case RPCMessage.ApplicationType.TimeSyncResponse:
                case RPCMessage.ApplicationType.GetDeviceIdResponse:
                case RPCMessage.ApplicationType.SetDeviceIdResponse:
                    Debug("Received RPC application type : " + response.GetApplicationType());
                    // The reply's msdId is the only key used for matching; a request gets the
                    // reply when its sent header carries the same byte, whatever service it asked
                    // for.
                    byte msdId = response.messageHeader.msdId.GetValue();
                    // Every matching request gets the response, not only the first. Other threads
                    // add and remove requests under the same lock, so the list holds still here.
                    lock (requests)
                    for (count = 0; count < requests.Count; count++)
                    {
                        // Slots are checked for null before use; the list itself changes only
                        // under this same lock.
                        if (requests[count] != null)
                        {
                            RPCRequest currentRequest = requests[count];
                            // For example, two pending requests both sent with sourceId 5 each
                            // receive a reply carrying msdId 5, and each caller then checks the
                            // application type of its first stored reply.
                            if (currentRequest.sent.messageHeader.msdId.GetValue() == msdId)
                            {
                                // The response is stored under the locker before the pulse, so a
                                // waiter that wakes or has yet to wait always finds it in receive.
                                lock (currentRequest.locker)
                                {
                                    currentRequest.receive.Add(response);
                                    Monitor.Pulse(currentRequest.locker);
                                }
                            }
                            else
                            {
                                // Requests that do not match are only reported through Debug;
                                // their waits go on unchanged.
                                Debug("request msdId " + currentRequest.sent.messageHeader.msdId.GetValue() + " not match response messageID: " + msdId);
                                Debug("requests.Count : " + requests.Count + ". Index mismatch: " + count);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs the blocking call on the thread pool and holds a pool thread for the whole wait. A
        /// token cancelled before the task starts cancels the task without sending anything; once
        /// it runs, cancellation only shortens the wait and a result is still returned.
        /// </summary>
        public async Task<ReadAlarmHistoryResponse> ReadAlarmHistoryAsync(ushort deviceId, byte sourceId, UInt16 sessionId, UInt32 eventId, Byte searchType, CancellationToken cancellationToken)
        {
            return await Task.Run(() => ReadAlarmHistory(deviceId, sourceId, sessionId, eventId, searchType, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Asks for one alarm history entry selected by eventId and searchType and copies the first
        /// reply into a ReadAlarmHistoryResponse. On timeout, cancellation or a reply of another
        /// type the result keeps its defaults, with msec_elapsed at zero.
        /// </summary>
        public ReadAlarmHistoryResponse ReadAlarmHistory(ushort deviceId, byte sourceId, UInt16 sessionId, UInt32 eventId, Byte searchType, CancellationToken cancellationToken  )
        {
            ReadAlarmHistoryResponse retVal = new ReadAlarmHistoryResponse();
            RPCMessage message = new RPCMessage();
            RPCRequest request;

            // Marks the header as carrying a device id, which is filled in a few lines below.
            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                // The caller's sourceId becomes the msdId that replies are matched on; two
                // requests in flight with the same sourceId also receive each other's replies.
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.ReadAlarms);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.ReadAlarmsRequest.ReadAlarmHistory);
            // deviceId addresses the target device and is written because the format bit above
            // declares it present.
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

            message.applicationPayload = new RPCLTReadAlarmHistoryRequest();

            ((RPCLTReadAlarmHistoryRequest)message.applicationPayload).eventId.SetValue(eventId);
            ((RPCLTReadAlarmHistoryRequest)message.applicationPayload).searchType.SetValue(searchType);

            request = new RPCRequest();
            request.sent = message;

            // Registering before Send keeps a reply that arrives before WaitResponse starts from
            // being lost.
            lock (requests) requests.Add(request);

            // Serializes header and payload; the same bytes are kept in last_req and sent.
            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            // Timing starts just before the send, so msec_elapsed covers the round trip plus the
            // time until this thread reads the reply.
            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request );
            // Once removed, the request is no longer scanned, and a reply that arrives late is
            // dropped.
            lock (requests) requests.Remove(request);


            //Assume single response for now
            if (request.receive.Count( ) > 0)
            {
                // Only the first stored reply is read; later ones that matched the same msdId are
                // ignored.
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.ReadAlarmHistoryResponse)
                {
                    RPCLTReadAlarmHistoryResponse response = ((RPCLTReadAlarmHistoryResponse)request.receive[0].applicationPayload);
                    sw.Stop();
                    retVal.msec_elapsed = sw.ElapsedMilliseconds;

                    retVal.id = response.eventId.GetValue();
                    // An eventId of zero in the reply leaves every other alarm field at its
                    // default, with only id and msec_elapsed filled.
                    if (retVal.id != 0)
                    {
                        retVal.alarmId = response.alarmId.GetValue();
                        retVal.type = response.eventType.GetValue();
                        retVal.timeStamp = response.timestamp.GetStringValue();
                        retVal.timeStampOff = response.timestampOff.GetStringValue();
                        retVal.priority = response.alarmPriority.GetValue();
                        retVal.group = response.alarmGroup.GetValue();
                        retVal.text = response.alarmText.GetStringValue();

                        // nr_properties is the count reported by the device. The list below can be
                        // shorter, because parsing stops at a property whose value did not parse.
                        retVal.nr_properties = response.numberOfPropreties.GetValue();
                        for (ushort i = 0; i < response.properties.Count; i++)
                        {
                            // Properties whose value is null are skipped, so retVal.properties can
                            // be shorter than the list in the reply.
                            if (response.properties[i].value != null)
                            {
                                ReadAlarmHistoryResponse.AlarmProperty alarmProperty = new ReadAlarmHistoryResponse.AlarmProperty();
                                alarmProperty.id       = response.properties[i].parameterId.GetValue();
                                alarmProperty.dataType = response.properties[i].dataType.GetValue();
                                alarmProperty.value    = response.properties[i].value.GetStringValue();
                                retVal.properties.Add(alarmProperty);
                            }
                        }
                    }
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    sw.Stop();
                    retVal.msec_elapsed = sw.ElapsedMilliseconds;
                    // The error id is cast to sbyte, so in the default unchecked context a value
                    // of 255 becomes -1.
                    retVal.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Thread-pool wrapper for ReadLogItems; the token is handled as in ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<List<ReadLogItemsResponsePoint>> ReadLogItemsAsync(ushort deviceId, byte sourceId, UInt16 sessionId, Byte maxRecords, CancellationToken cancellationToken)
        {
            return await Task.Run(() => ReadLogItems(deviceId, sourceId, sessionId, maxRecords, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Lists the device's logs and returns one point per entry in reply order. An empty list
        /// means no usable reply arrived; an error reply gives a single point that holds only
        /// generalErrorId and msec_elapsed.
        /// </summary>
        public List<ReadLogItemsResponsePoint> ReadLogItems(ushort deviceId, byte sourceId, UInt16 sessionId, Byte maxRecords, CancellationToken cancellationToken)
        {
            List<ReadLogItemsResponsePoint> retVal = new List<ReadLogItemsResponsePoint>();
            RPCMessage message = new RPCMessage();

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.ReadLogs);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.ReadLogsRequest.ReadLogItems);
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

            // startIndex is set to 0 below, so each call reads from the first entry, and
            // maxRecords caps how many entries come back.
            message.applicationPayload = new RPCLTReadLogItemsRequest();

            ((RPCLTReadLogItemsRequest)message.applicationPayload).maxRecords.SetValue(maxRecords);
            ((RPCLTReadLogItemsRequest)message.applicationPayload).startIndex.SetValue(0);


            RPCRequest request = new RPCRequest();
            request.sent = message;

            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request );
            lock (requests) requests.Remove(request);


            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.ReadLogItemsResponse)
                {
                    // Points come from the parsed payload of the first reply; a reply with no
                    // points leaves the result empty.
                    List<RPCLTReadLogItemsResponse.RPCLogPoint> points = ((RPCLTReadLogItemsResponse)request.receive[0].applicationPayload).points;
                    sw.Stop();
                    for (ushort i = 0; i < points.Count; i++)
                    {
                        ReadLogItemsResponsePoint response_point = new ReadLogItemsResponsePoint();
                        // Every point carries the same msec_elapsed, read from the stopwatch
                        // stopped once before the loop.
                        response_point.msec_elapsed = sw.ElapsedMilliseconds;
                        response_point.logId        = points[i].logId.GetValue();
                        response_point.parameterId  = points[i].parameterId.GetValue();
                        response_point.type         = points[i].logType.GetValue();
                        response_point.rate         = points[i].sampleRate.GetValue();
                        response_point.firstSample  = points[i].firstSample.GetStringValue();
                        retVal.Add(response_point);
                    }
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    // The error point stands in for the whole call, so callers tell it apart from
                    // data by its generalErrorId.
                    ReadLogItemsResponsePoint response_point = new ReadLogItemsResponsePoint();
                    sw.Stop();
                    response_point.msec_elapsed = sw.ElapsedMilliseconds;
                    response_point.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                    retVal.Add(response_point);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Thread-pool wrapper for ReadLogData; the token is handled as in ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<ReadLogDataResponse> ReadLogDataAsync(ushort deviceId, byte sourceId, UInt16 sessionId, ushort logId, UInt32 parameterId, UInt32 startLocalWinterTimeSec, UInt32 endLocalWinterTimeSec, UInt32 snapShotRate, CancellationToken cancellationToken)
        {
            return await Task.Run(() => ReadLogData(deviceId, sourceId, sessionId, logId, parameterId, startLocalWinterTimeSec, endLocalWinterTimeSec, snapShotRate, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Reads the samples of one log and parameter between a start and an end time into one
        /// ReadLogDataResponse. The device can answer in several rounds: a reply with errorNumber 3
        /// makes the loop send another request that starts just after the last timestamp received,
        /// and the points of all rounds are appended in order.
        /// </summary>
        public ReadLogDataResponse ReadLogData(ushort deviceId, byte sourceId, UInt16 sessionId, ushort logId, UInt32 parameterId, UInt32 startLocalWinterTimeSec, UInt32 endLocalWinterTimeSec, UInt32 snapShotRate, CancellationToken cancellationToken)
        {
            // serviceMethod is a constant 0, so only the method-0 reply layout is decoded below
            // and both branches of the next test create the same object.
            const byte serviceMethod = 0;

            ReadLogDataResponse retVal;
            if (serviceMethod == 0)
                retVal = new ReadLogDataResponse();
            else
                retVal = new ReadLogDataResponse();

            // keepGoing is cleared at the top of each round and set again only by a reply with
            // errorNumber 3, so a timeout, a cancellation or an error reply ends the loop.
            bool keepGoing = true;
            // messageNumber and points feed only the Debug output: the first counts rounds flagged
            // with errorNumber 3, the second the samples received so far.
            UInt32 messageNumber = 0;
            UInt32 points = 0;
            while (keepGoing)
            {
                keepGoing = false;

                // Each round builds a fresh message and request, so each round's reply is matched
                // again by msdId.
                RPCMessage message = new RPCMessage();

                message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
                lock (nextMessageIdLock)
                {
                    message.messageHeader.msdId.SetValue(sourceId);
                }
                message.messageHeader.sessionId.SetValue(sessionId);
                message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.ReadLogs);
                message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.ReadLogsRequest.ReadLogData);
                message.messageHeader.deviceId.SetValue(deviceId);
                message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);
                message.applicationPayload = new RPCLTReadLogDataRequest();

                ((RPCLTReadLogDataRequest)message.applicationPayload).logId.SetValue(logId);
                ((RPCLTReadLogDataRequest)message.applicationPayload).globalParameterId.SetValue(parameterId);
                ((RPCLTReadLogDataRequest)message.applicationPayload).startTime.SetValue(startLocalWinterTimeSec);
                ((RPCLTReadLogDataRequest)message.applicationPayload).endTime.SetValue(endLocalWinterTimeSec);
                ((RPCLTReadLogDataRequest)message.applicationPayload).serviceMethod.SetValue(serviceMethod);
                ((RPCLTReadLogDataRequest)message.applicationPayload).snapShotRate.SetValue(snapShotRate);

                RPCRequest request = new RPCRequest();
                request.sent = message;
                lock (requests) requests.Add(request);

                byte[] rpc_data = message.GetPayload();

                last_req = rpc_data;

                Stopwatch sw = Stopwatch.StartNew();

                this._communicator.Send(rpc_data);

                WaitResponse(cancellationToken, request );
                Thread.Sleep(0); //Wait any delayed channel callback
                lock (requests) requests.Remove(request);

                if (request.receive.Count() > 0)
                {
                    message = request.receive[0];
                    if (message.GetApplicationType() == RPCMessage.ApplicationType.ReadLogDataResponse)
                    {
                        if (serviceMethod == 0)
                        {
                            // The cast depends on the reply using the method-0 layout that matches
                            // the serviceMethod sent.
                            RPCLTReadLogDataResponse.RPCDataPartMethod0 part = (RPCLTReadLogDataResponse.RPCDataPartMethod0)((RPCLTReadLogDataResponse)message.applicationPayload).valueEntries;
                            // errorNumber and dataType are overwritten in every round, so the
                            // result holds the values of the last reply.
                            retVal.errorNumber = part.errorNumber.GetValue();
                            retVal.dataType = part.dataType.GetValue();

                            // errorNumber 3 alone asks for another round; if such a reply carries
                            // no entries, the start time is not advanced and the next request
                            // repeats this one.
                            if (retVal.errorNumber == 3)
                            {
                                messageNumber++;
                                keepGoing = true;
                            }
                            // Entries are taken only from replies with errorNumber 0 or 3; other
                            // error numbers keep the points of earlier rounds and add none.
                            if (part != null && (retVal.errorNumber == 0 || retVal.errorNumber == 3) && part.valueEntries.Count > 0)
                            {
                                UInt32 newTime = startLocalWinterTimeSec;
                                points += (UInt32)part.valueEntries.Count;
                                this.Debug("Next request no: " + messageNumber + ", LogId: " + logId + ", Pnts: " + points + ", Time: " + startLocalWinterTimeSec);
                                for (int i = 0; i < part.valueEntries.Count; i++)
                                {
                                    ReadLogDataResponse.HistoryPoint point = new ReadLogDataResponse.HistoryPoint();
                                    point.time = part.valueEntries[i].timestamp.GetStringValue();
                                    point.value = part.valueEntries[i].value.GetStringValue();
                                    // The numeric epoch seconds of the timestamp, not its string
                                    // form, drive the next start time.
                                    newTime = part.valueEntries[i].timestamp.epochTimeSec;
                                    retVal.points.Add(point);
                                }
                                // The next round starts one second after the last sample: if the
                                // final entry has epoch time 5000, the next request asks from
                                // 5001, so that sample is not read twice.
                                startLocalWinterTimeSec = newTime + 1;
                            }
                        }
                    }
                    else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                    {
                        // An ErrorResponse sets generalErrorId and ends the loop while keeping the
                        // points gathered earlier.
                        retVal.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                    }
                }
                sw.Stop();
                // Elapsed times are added up over the rounds, so the total covers every request
                // and wait.
                retVal.msec_elapsed += sw.ElapsedMilliseconds;
            }

            return retVal;
        }

        /// <summary>
        /// Thread-pool wrapper for ReadParameterValues; the caller's list is consumed inside, as
        /// the blocking method does.
        /// </summary>
        public async Task<List<ReadParameterValuesResponseItem>> ReadParameterValuesAsync(ushort deviceId, byte sourceId, UInt16 sessionId, List<ReadParameterValueRequestItem> pars, CancellationToken cancellationToken)
        {
            return await Task.Run(() => ReadParameterValues(deviceId, sourceId, sessionId, pars, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Reads any number of parameters by sending them in batches of at most 25 and joining the
        /// replies in batch order. The caller's list is consumed: items are removed from pars as
        /// batches are formed, so it is empty afterwards.
        /// </summary>
        public List<ReadParameterValuesResponseItem> ReadParameterValues(ushort deviceId, byte sourceId, UInt16 sessionId, List<ReadParameterValueRequestItem> pars, CancellationToken cancellationToken)
        {
            List<ReadParameterValuesResponseItem> retVal = new List<ReadParameterValuesResponseItem>();
            // An empty list sends nothing and returns an empty result.
            if (pars.Count == 0)
                return retVal;

            Stopwatch sw = Stopwatch.StartNew();

            do
            {
                List<ReadParameterValueRequestItem> parameters = new List<ReadParameterValueRequestItem>();
                // Takes items from the front, so 60 ids become batches of 25, 25 and 10, sent one
                // after another.
                while (parameters.Count < 25 && pars.Count > 0)
                {
                    parameters.Add(pars[0]);
                    pars.RemoveAt(0);
                }
                // Each batch waits for its own reply; a batch that times out adds nothing, so the
                // result can hold fewer items than were asked for, with nothing marking which
                // batch was lost.
                retVal.AddRange(ReadParameterValuesInt(deviceId, sourceId, sessionId, parameters, cancellationToken));
            } while (pars.Count > 0);
            sw.Stop();

            // Only the first item gets the total time over all batches below; the others keep the
            // time of their own batch.
            this.Debug("ReadParameterValues" + sw.ElapsedMilliseconds);

            if (retVal.Count > 0)
                retVal[0].msec_elapsed = sw.ElapsedMilliseconds;

            return retVal;
        }

        /// <summary>
        /// Sends one batch as a ReadParameterValues request listing the ids, and maps the first
        /// reply to one item per parameter record, or to a single error item.
        /// </summary>
        private List<ReadParameterValuesResponseItem> ReadParameterValuesInt(ushort deviceId, byte sourceId, UInt16 sessionId, List<ReadParameterValueRequestItem> pars, CancellationToken cancellationToken)
        {
            List<ReadParameterValuesResponseItem> retVal = new List<ReadParameterValuesResponseItem>();

            RPCMessage message = new RPCMessage();

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.ReadWriteParameters);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.ReadWriteParametersRequest.ReadParameterValues);
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);
            // numberOfItems is written as UInt16 from the batch size, which the caller keeps at 25
            // or fewer.
            message.applicationPayload = new RPCReadParameterValuesRequest();
            ((RPCReadParameterValuesRequest)message.applicationPayload).numberOfItems.SetValue((UInt16)pars.Count);
            for (int i = 0; i < pars.Count; i++)
            {
                // Each id is wrapped in an RPCUInt32 and appended in the caller's order.
                RPCUInt32 value = new RPCUInt32();
                value.SetValue(pars[i].id);
                ((RPCReadParameterValuesRequest)message.applicationPayload).parameterIdList.Add(value);
            }
            RPCRequest request = new RPCRequest();
            request.sent = message;
            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request );
            lock (requests) requests.Remove(request);

            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.ReadParameterValuesResponse)
                {
                    // Items follow the order of the records in the reply; the code does not check
                    // them against the ids sent.
                    List<RPCLTReadParameterValuesResponse.RPCParameterRecord> parameters = ((RPCLTReadParameterValuesResponse)request.receive[0].applicationPayload).parameterRecordList;
                    sw.Stop();
                    for (int i = 0; i < parameters.Count; i++)
                    {
                        ReadParameterValuesResponseItem par = new ReadParameterValuesResponseItem();
                        par.id = parameters[i].parameterId.GetValue();
                        par.dataType = parameters[i].dataType.GetValue();
                        par.status = parameters[i].state.GetValue();
                        par.value = parameters[i].value.GetStringValue();
                        // Each item of the batch carries the same time, read after the stopwatch
                        // stopped.
                        par.msec_elapsed = sw.ElapsedMilliseconds;
                        retVal.Add( par );
                    }
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    sw.Stop();
                    ReadParameterValuesResponseItem par = new ReadParameterValuesResponseItem();
                    par.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                    par.msec_elapsed = sw.ElapsedMilliseconds;
                    retVal.Add(par);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Thread-pool wrapper for WriteParameterValues; the token is handled as in
        /// ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<List<WriteParameterValuesResponseItem>> WriteParameterValuesAsync(ushort deviceId, byte sourceId, UInt16 sessionId, List<WriteParameterValueRequestItem> pars, CancellationToken cancellationToken)
        {
            return await Task.Run(() => WriteParameterValues(deviceId, sourceId, sessionId, pars, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Writes any number of parameters in batches of at most 25, consuming pars as
        /// ReadParameterValues does. Values are converted just before their batch is sent, so a
        /// value that fails to convert throws after earlier batches were already written, and the
        /// items of the failing batch are already gone from pars.
        /// </summary>
        public List<WriteParameterValuesResponseItem> WriteParameterValues(ushort deviceId, byte sourceId, UInt16 sessionId, List<WriteParameterValueRequestItem> pars, CancellationToken cancellationToken)
        {
            List<WriteParameterValuesResponseItem> retVal = new List<WriteParameterValuesResponseItem>();

            if (pars.Count == 0)
                return retVal;

            Stopwatch sw = Stopwatch.StartNew();

            do
            {
                List<WriteParameterValueRequestItem> parameters = new List<WriteParameterValueRequestItem>();
                // Same front-first split as for reading: 30 items become one batch of 25 and one
                // of 5.
                while (parameters.Count < 25 && pars.Count > 0)
                {
                    parameters.Add(pars[0]);
                    pars.RemoveAt(0);
                }
                retVal.AddRange(WriteParameterValuesInt(deviceId, sourceId, sessionId, parameters, cancellationToken));
            } while (pars.Count > 0);
            // No item gets the total time here; each keeps the time of its own batch.
            sw.Stop();
            this.Debug("WriteParameterValues" + sw.ElapsedMilliseconds);
            return retVal;
        }

        /// <summary>
        /// Builds one WriteParameterValues request with an update record per item, holding id, data
        /// type and the value converted from its text, then maps the first reply to one status item
        /// per record or to a single error item.
        /// </summary>
        private List<WriteParameterValuesResponseItem> WriteParameterValuesInt(ushort deviceId, byte sourceId, UInt16 sessionId, List<WriteParameterValueRequestItem> pars, CancellationToken cancellationToken)
        {
            List<WriteParameterValuesResponseItem> retVal = new List<WriteParameterValuesResponseItem>();
            RPCMessage message = new RPCMessage();

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.ReadWriteParameters);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.ReadWriteParametersRequest.WriteParameterValues);
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);
            message.applicationPayload = new RPCWriteParameterValuesRequest();

            ((RPCWriteParameterValuesRequest)message.applicationPayload).numberOfItems.SetValue((UInt16)pars.Count);
            for (int i = 0; i < pars.Count; i++)
            {
                RPCWriteParameterValuesRequest.RPCParameterUpdateRecord parameterValue = new RPCWriteParameterValuesRequest.RPCParameterUpdateRecord();

                parameterValue.parameterId.SetValue(pars[i].id);
                // The data type goes into the record and also selects the value object below.
                parameterValue.dataType.SetValue(pars[i].dataType);

                // The factory returns the value object for this data type; the type tests that
                // follow pick the matching conversion.
                parameterValue.value = RPCDataTypeFactory.GetByDataType(pars[i].dataType);

                // The Convert and Parse calls throw on text that is not numeric or does not fit
                // the target type, and a data type with no case below throws before anything is
                // sent. Real32 values are parsed with the current culture.
                if (parameterValue.value is RPCInt32)
                    ((RPCInt32)parameterValue.value).SetValue(Convert.ToInt32(pars[i].value));
                else if (parameterValue.value is RPCUInt32)
                    ((RPCUInt32)parameterValue.value).SetValue(Convert.ToUInt32(pars[i].value));
                else if (parameterValue.value is RPCInt16)
                    ((RPCInt16)parameterValue.value).SetValue(Convert.ToInt16(pars[i].value));
                else if (parameterValue.value is RPCUInt16)
                    ((RPCUInt16)parameterValue.value).SetValue(Convert.ToUInt16(pars[i].value));
                else if (parameterValue.value is RPCInt8)
                    ((RPCInt8)parameterValue.value).SetValue(Convert.ToSByte(pars[i].value));
                else if (parameterValue.value is RPCUInt8)
                    ((RPCUInt8)parameterValue.value).SetValue(Convert.ToByte(pars[i].value));
                else if (parameterValue.value is RPCReal32)
                    ((RPCReal32)parameterValue.value).SetValue(Single.Parse(pars[i].value));
                else
                    throw new NotSupportedException("Parameter " + pars[i].id + " has data type " + pars[i].dataType + ", which cannot be written");

                ((RPCWriteParameterValuesRequest)message.applicationPayload).parameterUpdateRecordList.Add(parameterValue);
            }
            // The request is registered only after every value has converted, so a throw above
            // leaves nothing pending in requests.
            RPCRequest request = new RPCRequest();
            request.sent = message;
            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request );
            lock (requests) requests.Remove(request);

            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.WriteParameterValuesResponse)
                {
                    // One status entry per record in the reply; each item reports the device's
                    // state for that parameter id.
                    List<RPCWriteParameterValuesResponse.RPCParameterUpdateStatus> parameters = ((RPCWriteParameterValuesResponse)request.receive[0].applicationPayload).parameterUpdateStatusList;
                    sw.Stop();
                    for (int i = 0; i < parameters.Count; i++)
                    {
                        WriteParameterValuesResponseItem par = new WriteParameterValuesResponseItem();
                        par.id = parameters[i].parameterId.GetValue();
                        par.status = parameters[i].state.GetValue();
                        // Each item of the batch carries the same time, read after the stopwatch
                        // stopped.
                        par.msec_elapsed = sw.ElapsedMilliseconds;
                        retVal.Add(par);
                    }
                }
                else if ( message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse )
                {
                    sw.Stop();
                    WriteParameterValuesResponseItem par = new WriteParameterValuesResponseItem();
                    par.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                    par.msec_elapsed = sw.ElapsedMilliseconds;
                    retVal.Add(par);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Thread-pool wrapper for BasicEKCAuthentication; the token is handled as in
        /// ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<BasicEKCAuthorizationResponse> BasicEKCAuthenticationAsync(ushort deviceId, byte sourceId, UInt32 passcode, string identification, CancellationToken cancellationToken)
        {
            return await Task.Run(() => BasicEKCAuthentication(deviceId, sourceId, passcode, identification, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Logs in with a passcode and an identification text and returns the access level and the
        /// session id granted in the reply. The header session id is fixed at 0 here; the session
        /// to use in later calls is read from the reply.
        /// </summary>
        public BasicEKCAuthorizationResponse BasicEKCAuthentication(ushort deviceId, byte sourceId, UInt32 passcode, string identification, CancellationToken cancellationToken)
        {
            BasicEKCAuthorizationResponse retVal = new BasicEKCAuthorizationResponse();
            RPCMessage message = new RPCMessage();
            RPCRequest request;

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(0);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.Authorization);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.AuthorizationRequest.BasicEKCAuthorization);
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

            // The identification is UTF-8 encoded into a byte array one byte longer than its
            // encoding, so "abc" gives a 4-byte array holding 3 text bytes.
            message.applicationPayload = new RPCBasicEKCAuthorizationRequest();

            ((RPCBasicEKCAuthorizationRequest)message.applicationPayload).authorizationType.SetValue((Byte)RPCLTMessageHeader.LoginType.RemoteControllerAccess);
            ((RPCBasicEKCAuthorizationRequest)message.applicationPayload).passcode.SetValue(passcode);
            ((RPCBasicEKCAuthorizationRequest)message.applicationPayload).indentification = new RPCByteArray((Int16)(Encoding.UTF8.GetByteCount(identification) + 1));
            ((RPCBasicEKCAuthorizationRequest)message.applicationPayload).indentification.SetValue(Encoding.UTF8.GetBytes(identification));

            request = new RPCRequest();
            request.sent = message;

            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request );
            lock (requests) requests.Remove(request);

            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.BasicEKCAuthorizationResponse)
                {
                    RPCLTBasicEKCAuthorizationResponse response = ((RPCLTBasicEKCAuthorizationResponse)request.receive[0].applicationPayload);
                    // level and session are copied only from a matching reply; on an error reply
                    // both keep their defaults.
                    retVal.level = response.accessLevel.GetValue();
                    retVal.session = response.sessionId.GetValue();
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    retVal.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                }
                // msec_elapsed is filled for any reply, including one of an unexpected type.
                sw.Stop();
                retVal.msec_elapsed = sw.ElapsedMilliseconds;
            }

            return retVal;
        }

        /// <summary>
        /// Thread-pool wrapper for EndBasicEKCAuthentication; the token is handled as in
        /// ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<EndBasicEKCAuthorizationResponse> EndBasicEKCAuthenticationAsync(ushort deviceId, byte sourceId, UInt16 sessionId, CancellationToken cancellationToken)
        {
                return await Task.Run(() => EndBasicEKCAuthentication(deviceId, sourceId, sessionId, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Ends the session given by sessionId and returns the error field of the reply as status.
        /// msec_elapsed is filled only for a matching reply, not for an error reply.
        /// </summary>
        public EndBasicEKCAuthorizationResponse EndBasicEKCAuthentication(ushort deviceId, byte sourceId, UInt16 sessionId, CancellationToken cancellationToken)
        {
            EndBasicEKCAuthorizationResponse retVal = new EndBasicEKCAuthorizationResponse();
            RPCMessage message = new RPCMessage();
            RPCRequest request;

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.Authorization);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.AuthorizationRequest.EndBasicEKCAuthorization);
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

            message.applicationPayload = new RPCEndBasicEKCAuthorizationRequest();

            request = new RPCRequest();
            request.sent = message;

            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request );
            lock (requests) requests.Remove(request);

            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.EndBasicEKCAuthorizationResponse)
                {
                    retVal.status = ((RPCEndBasicEKCAuthorizationResponse)request.receive[0].applicationPayload).error.GetValue();
                    sw.Stop();
                    retVal.msec_elapsed = sw.ElapsedMilliseconds;
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    retVal.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                }
            }

            return retVal;
        }

        /// <summary>
        /// The token is not passed to Task.Run here, so a token already cancelled still runs
        /// ReadFile, which then reports error code 8.
        /// </summary>
        public async Task<ReadFileResponse> ReadFileAsync(ushort deviceId, byte sourceId, UInt16 sessionId, string fileName, IProgress<double> progressValue, CancellationToken cancellationToken, UInt32 fileSize = 0)
        {
            return await Task.Run(() => ReadFile(deviceId, sourceId, sessionId, fileName, progressValue, cancellationToken, fileSize));
        }

        /// <summary>
        /// Downloads a file block by block. A ReadDataFile request must be answered by data block
        /// 1; after that each ACK of the last good block is answered by the next block, until a
        /// block shorter than 508 bytes or one with the top bit set ends the transfer and the
        /// blocks are joined into response.data. Failures set errorCode and errorMsg: 6 for a
        /// timeout, 7 for an unknown reply, 8 for cancellation, 9 for too many retries, or the
        /// device's own code from an ErrorRWFile reply.
        /// </summary>
        public ReadFileResponse ReadFile(ushort deviceId, byte sourceId, UInt16 sessionId, string fileName, IProgress<double> progressValue, CancellationToken cancellationToken, UInt32 fileSize = 0)
        {
            bool interrupt = false;
            // Progress is reported in percent, starting at 0.
            progressValue.Report(0);

            RPCMessage message = new RPCMessage();
            RPCMessage receiveMessage = new RPCMessage();
            ReadFileResponse response = new ReadFileResponse();
            RPCRequest request = new RPCRequest();
            Stopwatch sw = new Stopwatch();
            UInt32 currentBlockNumber = 0;
            List<byte[]> readData = new List<byte[]>();
            Int64 fileRealSize = 0;
            // Size of the block number field, 4 bytes for a UInt32.
            int blockNumberSize = Marshal.SizeOf(currentBlockNumber);
            // Together with the block number this makes 12 bytes before the data, so a frame of
            // length 520 carries 508 data bytes.
            int headerSize = 8;
            // Counts consecutive failed attempts; an accepted block resets it to 0.
            byte errorCounter = 0;


            // A non-zero fileSize from the caller enables percent progress; with 0, each accepted
            // block reports 100.
            if (fileSize > 0)
                response.fileSize = fileSize;
            // The retry check inside ends the loop first: after the fifth failure in a row, the
            // next pass sets code 9 and leaves without sending.
            while (!interrupt && (errorCounter <= 5))
            {
                // The error fields are cleared at the start of each pass, so a failed attempt
                // followed by a good one leaves no error behind.
                response.errorCode = 0;
                response.errorMsg = "";
                if (cancellationToken.IsCancellationRequested)
                {
                    // Checked before each send; a cancel during a wait makes that wait return
                    // empty, which counts as a timeout, and the next pass then reports code 8.
                    this.Debug("Transfer interrupted by user");
                    response.errorCode = 8;
                    response.errorMsg = "Transfer interrupted by user";
                    interrupt = true;
                    break;
                }
                // Too many retries - abort
                if (errorCounter > 4)
                {
                    // No further request is sent once five attempts in a row have failed.
                    interrupt = true;
                    this.Debug("Too many retries");
                    response.errorCode = 9;
                    response.errorMsg = "Too many retries";
                    break;
                }

                // The same message object is reused on every pass, with header and payload set
                // again.
                message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
                lock (nextMessageIdLock)
                {
                    message.messageHeader.msdId.SetValue(sourceId);
                }
                message.messageHeader.sessionId.SetValue(sessionId);
                message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.FileTransfer);
                message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.FileTransferRequest.ReadDataFile);
                message.messageHeader.deviceId.SetValue(deviceId);
                message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

                message.applicationPayload = new RPCReadFileRequest();

                ((RPCReadFileRequest)message.applicationPayload).fileName.SetValue(fileName);

                request = new RPCRequest();
                request.sent = message;
                lock (requests) requests.Add(request);
                byte[] rpc_data = message.GetPayload();
                last_req = rpc_data;
                sw = Stopwatch.StartNew();
                this.Debug("Send ReadFileRequest");
                this._communicator.Send(rpc_data);

                WaitResponse(cancellationToken, request);
                response.errorMsg = "";
                // msec_elapsed is set after every wait, so after a failed transfer it holds the
                // time of the last attempt.
                response.msec_elapsed = sw.ElapsedMilliseconds;
                lock (requests) requests.Remove(request);
                //Assume single response for now
                if (request.receive.Count() > 0)
                {
                    receiveMessage = request.receive[0];
                    if (receiveMessage.GetApplicationType() == RPCMessage.ApplicationType.DataRWFile)
                    {
                        UInt32 blockNumber = ((RPCDataRWFile)receiveMessage.applicationPayload).blockNumber.GetValue();
                        // Payload length comes from the frame length minus 12 bytes; the data
                        // array is cut to it below.
                        int dataLength = receiveMessage.Length - headerSize - blockNumberSize;
                        this.Debug("Data received packet  number: " + blockNumber + " with byte size: " + dataLength);
                        // The top bit marks the last block and is masked off before comparing;
                        // block 0x80000001 therefore counts as block 1 and also ends the transfer.
                        if ((blockNumber & 0x7FFFFFFF) == (currentBlockNumber + 1))
                        {
                            this.Debug("newBlockNumber " + blockNumber + " = currentBlockNumber " + currentBlockNumber + " + 1");
                            errorCounter = 0;
                            currentBlockNumber = blockNumber;
                            // The data array is copied and then resized to dataLength, which drops
                            // any room beyond the received bytes.
                            Byte[] d = ((RPCDataRWFile)receiveMessage.applicationPayload).dataArray.GetValue().ToArray();
                            Array.Resize(ref d, dataLength);
                            readData.Add(d);
                            fileRealSize += dataLength;
                            // 508 bytes is the full block size; a shorter block or the last-block
                            // bit means the file is complete, so a file of 300 bytes ends with
                            // block 1.
                            if (dataLength < 508 || (currentBlockNumber & 0x80000000) > 0)
                            {
                                response.data = readData.SelectMany(item => item).ToArray();
                                sw.Stop();
                                response.msec_elapsed = sw.ElapsedMilliseconds;
                                interrupt = true;
                            }
                            if (response.fileSize > 0)
                                progressValue.Report((double)fileRealSize * 100 / response.fileSize);
                            else
                                progressValue.Report(100);
                            // Once block 1 is accepted, the method leaves the request loop. When
                            // block 1 is already the last, the transfer ends here without an
                            // acknowledgement; otherwise the acknowledge loop below takes over.
                            break;
                        }
                        else
                        {
                            // A block with the wrong number counts as a failed attempt, and the
                            // read request is sent again.
                            errorCounter++;
                            this.Debug("Retry nr : " + errorCounter.ToString());
                            this.Debug("Wrong Data received packet  number: " + blockNumber + " expected : " + (currentBlockNumber + 1) + " with byte size: " + dataLength);
                        }
                    }
                    else if (receiveMessage.GetApplicationType() == RPCMessage.ApplicationType.ErrorRWFile)
                    {
                        this.Debug("Error on file properties");
                        // The device's own error code and message are returned, and the transfer
                        // stops without retrying.
                        response.errorCode = ((RPCErrorReadFile)receiveMessage.applicationPayload).errorCode.GetValue();
                        response.errorMsg = ((RPCErrorReadFile)receiveMessage.applicationPayload).errorMessage.GetValue();
                        interrupt = true;
                    }
                    else
                    {
                        // An unexpected reply type counts as a failure and is retried like a
                        // timeout.
                        this.Debug("Message unknown");
                        response.errorCode = 7;
                        response.errorMsg = "Message unknown";
                        errorCounter++;
                        this.Debug("Retry nr : " + errorCounter.ToString());
                    }
                }
                else
                {
                    this.Debug("Timeout occurred");
                    response.errorCode = 6;
                    response.errorMsg = "Timeout occurred";
                    errorCounter++;
                    this.Debug("Retry nr : " + errorCounter.ToString());
                }
                if (interrupt)
                    break;

            }
            // Acknowledge loop: each pass sends an ACK carrying currentBlockNumber and expects the
            // next block in reply. It runs only when block 1 was accepted and was not the last.
            while (!interrupt)
            {
                // Cancellation does not leave at once: it sets currentBlockNumber to 0, this pass
                // still sends an ACK for block 0 and waits, and the loop then ends because
                // interrupt is set.
                response.errorCode = 0;
                response.errorMsg = "";
                if (cancellationToken.IsCancellationRequested)
                {
                    this.Debug("Transfer interrupted by user");
                    response.errorCode = 8;
                    response.errorMsg = "Transfer interrupted by user";
                    interrupt = true;
                    currentBlockNumber = 0;
                }
                // A new message each pass, so no ACK shares an object with the frame sent before
                // it.
                message = new RPCMessage();

                message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
                lock (nextMessageIdLock)
                {
                    message.messageHeader.msdId.SetValue(sourceId);
                }
                message.messageHeader.sessionId.SetValue(sessionId);
                message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.FileTransfer);
                message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.FileTransferRequest.ACK);
                message.messageHeader.deviceId.SetValue(deviceId);
                message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

                message.applicationPayload = new RPCAckRWFile();

                // Too many retries - abort
                if (errorCounter > 4)
                {
                    // As with cancellation, after five failures in a row one more ACK for block 0
                    // is sent before the loop stops with code 9.
                    interrupt = true;
                    this.Debug("Too many retries");
                    response.errorCode = 9;
                    response.errorMsg = "Too many retries";
                    currentBlockNumber = 0;
                }

                ((RPCAckRWFile)message.applicationPayload).blockNumber.SetValue(currentBlockNumber);
                request = new RPCRequest();
                request.sent = message;
                lock (requests) requests.Add(request);
                byte[] rpc_data = message.GetPayload();
                last_req = rpc_data;
                this._communicator.Send(rpc_data);
                // Logs the first 4 bytes of the ACK payload as hex, together with the msdId.
                this.Debug("sent ACK with BN : " + BitConverter.ToString(message.applicationPayload.GetPayload(), 0, 4) + "- MsgId: " + message.messageHeader.msdId.GetValue());
                WaitResponse(cancellationToken, request);
                lock (requests) requests.Remove(request);


                //Assume single response for now
                if (!interrupt && request.receive.Count() > 0)
                {
                    // When interrupt was set earlier in this pass, the reply to the ACK for block
                    // 0 is not examined.
                    receiveMessage = request.receive[0];
                    if (receiveMessage.GetApplicationType() == RPCMessage.ApplicationType.DataRWFile)
                    {
                        UInt32 blockNumber = ((RPCDataRWFile)receiveMessage.applicationPayload).blockNumber.GetValue();
                        int dataLength = receiveMessage.Length - headerSize - blockNumberSize;
                        this.Debug("Data received packet  number: " + blockNumber + " with byte size: " + dataLength);
                        if ((blockNumber & 0x7FFFFFFF) == (currentBlockNumber + 1))
                        {
                            this.Debug("newBlockNumber " + blockNumber + " = currentBlockNumber " + currentBlockNumber + " + 1");
                            errorCounter = 0;
                            currentBlockNumber = blockNumber;
                            Byte[] d = ((RPCDataRWFile)receiveMessage.applicationPayload).dataArray.GetValue().ToArray();
                            Array.Resize(ref d, dataLength);
                            readData.Add(d);
                            fileRealSize += dataLength;
                            // A final block ends the loop through continue without sending another
                            // ACK, so the last block is not acknowledged.
                            if (dataLength < 508 || (currentBlockNumber & 0x80000000) > 0)
                            {
                                response.data = readData.SelectMany(item => item).ToArray();
                                sw.Stop();
                                response.msec_elapsed = sw.ElapsedMilliseconds;
                                interrupt = true;
                                continue;
                            }
                            else
                            {
                                // Progress is reported only for blocks that are not the last; the
                                // last one leaves the previous value.
                                if (response.fileSize > 0)
                                    progressValue.Report((double)fileRealSize * 100 / response.fileSize);
                                else
                                    progressValue.Report(100);
                            }
                        }
                        else if ((blockNumber & 0x7FFFFFFF) == currentBlockNumber)
                        {
                            // A repeat of the block already stored counts as a failed attempt, and
                            // the next pass sends the same ACK again; any other wrong number is
                            // handled the same way below.
                            errorCounter++;
                            this.Debug("Retry nr : " + errorCounter.ToString());
                            this.Debug("Wrong Data received packet  number: " + blockNumber + " expected : " + (currentBlockNumber + 1) + " with byte size: " + dataLength);
                        }
                        else
                        {
                            errorCounter++;
                            this.Debug("Retry nr : " + errorCounter.ToString());
                            this.Debug("Wrong Data received packet  number: " + blockNumber + " expected : " + (currentBlockNumber + 1) + " with byte size: " + dataLength);
                        }
                    }
                    else
                    {
                        // An unexpected reply type counts as a failure but, unlike in the first
                        // loop, leaves the error fields cleared.
                        this.Debug("Message unknown");
                        errorCounter++;
                    }

                }
                else if (!interrupt)
                {
                    // A timeout counts as a failure; the next pass repeats the ACK for the same
                    // block.
                    errorCounter++;
                    this.Debug("Retry nr : " + errorCounter.ToString());
                }
            }

            // response.data is assigned only when the last block arrived; on any failure it is
            // left as created.
            return response;
        }

        /// <summary>
        /// Thread-pool wrapper for WriteFile; the token is handled as in ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<WriteFileResponse> WriteFileAsync(ushort deviceId, byte sourceId, UInt16 sessionId, string fileName, UInt32 fileSize, byte[] hashValue, string creationDate, byte[] data, IProgress<double> progressValue, CancellationToken cancellationToken)
        {
            return await Task.Run(() => WriteFile(deviceId, sourceId, sessionId, fileName, fileSize, hashValue, creationDate, data, progressValue, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Uploads data as a file. A WriteDataFile request with name, size and hash has to be
        /// answered by an AckRWFile for block 0; then blocks of up to 508 bytes are sent, numbered
        /// from 1, each waiting for an ACK that carries its own number, and the final block has the
        /// top bit set in its number. Failures set errorCode 9, or the device's code from an
        /// ErrorRWFile reply.
        /// </summary>
        public WriteFileResponse WriteFile(ushort deviceId, byte sourceId, UInt16 sessionId, string fileName, UInt32 fileSize, byte[] hashValue, string creationDate, byte[] data, IProgress<double> progressValue, CancellationToken cancellationToken)
        {
            bool interrupt = false;
            // Holds the number of the last block sent, or 0 before the first; it also serves as
            // the index from which each block's offset is computed.
            UInt32 nextBlock = 0;

            progressValue.Report(0);


            var message = new RPCMessage();
            var receiveMessage = new RPCMessage();
            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.FileTransfer);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.FileTransferRequest.WriteDataFile);
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

            message.applicationPayload = new RPCLTWriteFileRequest();

            ((RPCLTWriteFileRequest)message.applicationPayload).fileName.SetValue(fileName);
            ((RPCLTWriteFileRequest)message.applicationPayload).fileSize.SetValue(fileSize);
            ((RPCLTWriteFileRequest)message.applicationPayload).hashValue.SetValue(hashValue);

            var request = new RPCRequest();
            request.sent = message;

            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request);

            // The result object is created after the opening exchange; its fields change only on
            // failure or when the final block is sent.
            var response = new WriteFileResponse();

            lock (requests) requests.Remove(request);
            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                receiveMessage = request.receive[0];
                if (receiveMessage.GetApplicationType() == RPCMessage.ApplicationType.AckRWFile)
                {
                    this.Debug("ACK received");
                    nextBlock = ((RPCAckRWFile)receiveMessage.applicationPayload).blockNumber.GetValue();
                    // Any ACK number other than 0 for the opening request stops the upload before
                    // data is sent.
                    if (nextBlock != 0)
                    {
                        this.Debug("Wrong ACK");
                        response.errorCode = 9;
                        response.errorMsg = "Wrong ACK ";
                        interrupt = true;
                    }
                }
                else if (receiveMessage.GetApplicationType() == RPCMessage.ApplicationType.ErrorRWFile)
                {
                    this.Debug("Error on file properties");
                    response.errorCode = ((RPCErrorReadFile)receiveMessage.applicationPayload).errorCode.GetValue();
                    response.errorMsg = ((RPCErrorReadFile)receiveMessage.applicationPayload).errorMessage.GetValue();
                    interrupt = true;
                }
                else
                {
                    // An unexpected reply to the opening request is not retried; the upload ends
                    // with code 9.
                    this.Debug("Message unknown");
                    response.errorCode = 9;
                    response.errorMsg = "Message unknown";
                    interrupt = true;
                }
            }
            else
            {
                // A timeout on the opening request is not retried either.
                this.Debug("Timeout ACK occurred");
                response.errorCode = 9;
                response.errorMsg = "Timeout ACK occurred";
                interrupt = true;
            }

            // Total bytes taken from data so far; it sets the size of the next block and the
            // progress percentage.
            UInt64 dataSent = 0;
            // retry counts consecutive failed attempts for the current block. While it is
            // non-zero, the same message is resent unchanged, each time as a new request that
            // waits for a reply of its own.
            byte retry = 0;
            // Size of the block built most recently, kept across retries for the debug output.
            Int32 dataSize = 0;
            while (!interrupt)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    this.Debug("Transfer interrupted by user");
                    // Cancellation is reported with code 9 here, not the 8 that ReadFile uses.
                    response.errorCode = 9;
                    response.errorMsg = "Transfer interrupted by user";
                    interrupt = true;
                    break;
                }
                // A new block is built only after the previous one was acknowledged; during a
                // retry the message already built is sent again.
                if (retry == 0)
                {
                    message = new RPCMessage();
                    message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
                    lock (nextMessageIdLock)
                    {
                        message.messageHeader.msdId.SetValue(sourceId);
                    }
                    message.messageHeader.sessionId.SetValue(sessionId);
                    message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.FileTransfer);
                    message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.FileTransferRequest.DataRWFile);
                    message.messageHeader.deviceId.SetValue(deviceId);
                    message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

                    // The remaining bytes are capped at 508: for fileSize 1200 the blocks are 508,
                    // 508 and 184 bytes.
                    dataSize = (int)Math.Min(508, (UInt64)(fileSize - dataSent));
                    Byte[] dataBlock = new byte[dataSize];
                    // The offset uses the block count before it is incremented, so block 1 reads
                    // from 0 and block 3 from 1016. Buffer.BlockCopy throws if data holds fewer
                    // than fileSize bytes.
                    int offset = (int)nextBlock * 508;
                    System.Buffer.BlockCopy(data, offset, dataBlock, 0, dataSize);
                    dataSent += (UInt32)dataSize;

                    // A short block is the last. When fileSize is a multiple of 508, such as 1016,
                    // two full blocks are followed by a third of 0 bytes that carries the
                    // last-block flag.
                    if (dataSize < 508)
                    {
                        // The flag is set before the increment below: with nextBlock at 2 this
                        // gives 0x80000002, and the block goes out numbered 0x80000003.
                        nextBlock |= 0x80000000;
                        message.applicationPayload = new RPCDataRWFile((Int16)dataSize);
                        // interrupt is set before the final block is sent, so the loop sends it
                        // once, waits, and ends without examining the reply; the stopwatch stops
                        // before that send.
                        interrupt = true;
                        sw.Stop();
                        response.msec_elapsed = sw.ElapsedMilliseconds;
                    }
                    else
                        message.applicationPayload = new RPCDataRWFile(508);

                    ((RPCDataRWFile)message.applicationPayload).blockNumber.SetValue(++nextBlock);
                    ((RPCDataRWFile)message.applicationPayload).dataArray.SetValue(dataBlock);
                }
                // Checked once the message is ready: after five failed sends of one block, retry
                // is 5 and the upload stops with code 9 before a sixth send.
                if (retry > 4)
                {
                    interrupt = true;
                    this.Debug("Too many retries");
                    response.errorCode = 9;
                    response.errorMsg = "Too many retries";
                    break;
                }
                request = new RPCRequest();
                request.sent = message;
                lock (requests) requests.Add(request);
                rpc_data = message.GetPayload();
                last_req = rpc_data;
                this._communicator.Send(rpc_data);
                if (retry > 0)
                    this.Debug("Retry nr : " + retry.ToString());
                // nextBlock here is the number just sent, including the last-block bit for the
                // final block.
                this.Debug("Data sent - BlockNr: " + nextBlock + "- Size: " + dataSize + "- MsgId: " + message.messageHeader.msdId.GetValue());

                WaitResponse(cancellationToken, request);
                lock (requests) requests.Remove(request);
                //Assume single response for now
                if (!interrupt && request.receive.Count() > 0)
                {
                    receiveMessage = request.receive[0];
                    if (receiveMessage.GetApplicationType() == RPCMessage.ApplicationType.AckRWFile)
                    {
                        UInt32 ackblockNumber = ((RPCAckRWFile)receiveMessage.applicationPayload).blockNumber.GetValue();
                        this.Debug("ACK received: " + ackblockNumber);
                        // The ACK has to carry exactly the number sent, last-block bit included. A
                        // reply is stored in this branch, so receive is not empty and a mismatched
                        // number leads to retry.
                        if (nextBlock != ackblockNumber)
                        {
                            if (request.receive.Count() == 0)
                            {
                                this.Debug("Wrong ACK");
                                response.errorCode = 9;
                                response.errorMsg = "Wrong ACK ";
                                interrupt = true;
                            }
                            else
                            {
                                retry++;
                            }
                        }
                        else
                        {
                            retry = 0;
                            // Progress is reported only after a matching ACK, as bytes sent over
                            // fileSize: 1016 of 1200 gives about 84.7.
                            progressValue.Report((double)dataSent * 100 / fileSize);
                        }
                    }
                    else if (receiveMessage.GetApplicationType() == RPCMessage.ApplicationType.ErrorRWFile)
                    {
                        this.Debug("Error on file properties");
                        response.errorCode = ((RPCErrorReadFile)receiveMessage.applicationPayload).errorCode.GetValue();
                        response.errorMsg = ((RPCErrorReadFile)receiveMessage.applicationPayload).errorMessage.GetValue();
                        interrupt = true;
                    }
                    else
                    {
                        this.Debug("Message unknown");
                        // An unexpected reply type is treated like a lost ACK, and the block is
                        // sent again.
                        retry++;
                    }

                }
                else if (!interrupt)
                {
                    // No reply within the timeout also leads to resending the same block.
                    retry++;
                    this.Debug("Retry nr : " + retry.ToString());
                }
            }
            return response;
        }

        /// <summary>
        /// Thread-pool wrapper for ReadDirectoryContent; the token is handled as in
        /// ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<ReadDirectoryContentResponse> ReadDirectoryContentAsync(ushort deviceId, byte sourceId, UInt16 sessionId, string fileName, IProgress<double> progressValue, CancellationToken cancellationToken)
        {
            return await Task.Run(() => ReadDirectoryContent(deviceId, sourceId, sessionId, fileName, progressValue, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Fetches a directory listing for a path and parses it into file records. The first reply
        /// to a ReadDirectoryContent request must be block 1; each ACK of the current block then
        /// brings the next, until a block with the top bit set arrives. A wrong block, an
        /// unexpected reply or a timeout restarts the whole listing with a new request, until five
        /// failures have added up.
        /// </summary>
        public ReadDirectoryContentResponse ReadDirectoryContent(ushort deviceId, byte sourceId, UInt16 sessionId, string fileName, IProgress<double> progressValue, CancellationToken cancellationToken)
        {
            bool interrupt = false;
            // progressValue receives only this initial 0 in this method.
            progressValue.Report(0);

            List<byte[]> readData = new List<byte[]>();
            UInt32 currentBlockNumber = 0;
            var message = new RPCMessage();
            var response = new ReadDirectoryContentResponse();
            int blockNumberSize = Marshal.SizeOf(currentBlockNumber);
            // As in ReadFile, 12 bytes precede the data, so the data length is the frame length
            // minus 12.
            int headerSize = 8;



            // Failures in either stage add to this counter; it is reset only when a block arrives
            // in the acknowledge stage, not when block 1 does.
            byte errorCounter = 0;
            // While we didn't get the whole directory
            while (!interrupt && (errorCounter <= 5))
            {
                // Each attempt restarts the listing from block 1, with a request of its own.
                currentBlockNumber = 0;
                // Blocks kept from a failed round are discarded here so the listing is joined from
                // a single round.
                readData.Clear();
                message = new RPCMessage();

                // Build RPC message
                message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
                lock (nextMessageIdLock)
                {
                    message.messageHeader.msdId.SetValue(sourceId);
                }
                message.messageHeader.sessionId.SetValue(sessionId);
                message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.FileTransfer);
                message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.FileTransferRequest.ReadDirectoryContent);
                message.messageHeader.deviceId.SetValue(deviceId);
                message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

                message.applicationPayload = new RPCReadDirectoryContentRequest();
                ((RPCReadDirectoryContentRequest)message.applicationPayload).pathName.SetValue(fileName);

                // Too many retries - abort
                if (errorCounter > 4)
                {
                    // After five failures the loop ends with errorMsg set; this method sets no
                    // errorCode.
                    interrupt = true;
                    this.Debug("Too many retries");
                    response.errorMsg = "Too many retries";
                    break;
                }

                //Build request received channel handler
                var request = new RPCRequest();
                request.sent = message;

                // Wait for response or timeout
                lock (requests) requests.Add(request);
                byte[] rpc_data = message.GetPayload();
                last_req = rpc_data;
                var sw = Stopwatch.StartNew();
                this.Debug("Sent ReadDirectoryRequest");
                this._communicator.Send(rpc_data);

                WaitResponse(cancellationToken, request);
                // errorMsg is cleared after every wait, so a message set during an earlier round
                // is erased once a new round gets this far.
                response.errorMsg = "";
                sw.Stop();
                response.msec_elapsed = sw.ElapsedMilliseconds;
                lock (requests) requests.Remove(request);

                //Assume single response for now
                if (request.receive.Count() > 0)
                {
                    message = request.receive[0];
                    if (message.GetApplicationType() == RPCMessage.ApplicationType.DataRWFile)
                    {
                        // Get data from server response
                        UInt32 blockNumber = ((RPCDataRWFile)message.applicationPayload).blockNumber.GetValue();
                        int dataLength = message.Length - headerSize - blockNumberSize;
                        // Check if we received the expected block
                        if ((blockNumber & 0x7FFFFFFF) == (currentBlockNumber + 1))
                        {
                            // Only block 1 can be accepted here, since currentBlockNumber was
                            // reset to 0; the top bit is masked before comparing.
                            currentBlockNumber = blockNumber;
                            Debug("Data received packet  number: " + currentBlockNumber + " with byte size: " + dataLength);
                            Byte[] d = ((RPCDataRWFile)message.applicationPayload).dataArray.GetValue().ToArray();
                            Array.Resize(ref d, dataLength);
                            readData.Add(d);
                            // If we got the final block, exit loop
                            if ((currentBlockNumber & 0x80000000) > 0)
                            {
                                // Concatenate data and store complete result in response
                                response.data = readData.SelectMany(item => item).ToArray();
                                // Unlike ReadFile, the block size does not end the listing; only
                                // the top bit does, and a final block 1 skips the acknowledge
                                // stage.
                                interrupt = true;
                                break;
                            }
                                
                            // Send ACK for current block number if we didn't receive the final block
                        }
                        else
                        {
                            // A wrong first block leaves currentBlockNumber at 0, so the
                            // acknowledge stage is skipped and the next round starts over.
                            errorCounter++;
                            this.Debug("Retry nr : " + errorCounter.ToString());
                            this.Debug("Wrong Data received packet  number: " + currentBlockNumber + " with byte size: " + dataLength);
                        }
                    }
                    else
                    {
                        errorCounter++;
                        this.Debug("Retry nr : " + errorCounter.ToString());
                    }
                }
                else
                {
                    errorCounter++;
                    this.Debug("Retry nr : " + errorCounter.ToString());
                }

                // Acknowledge stage: runs only once block 1 was accepted and was not the last;
                // each pass sends an ACK for the current block and waits for the next.
                while (!interrupt && (currentBlockNumber > 0))
                {
                    
                    message = new RPCMessage();

                    message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
                    lock (nextMessageIdLock)
                    {
                        message.messageHeader.msdId.SetValue(sourceId);
                    }
                    message.messageHeader.sessionId.SetValue(sessionId);
                    message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.FileTransfer);
                    message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.FileTransferRequest.ACK);
                    message.messageHeader.deviceId.SetValue(deviceId);
                    message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

                    message.applicationPayload = new RPCAckRWFile();

                    ((RPCAckRWFile)message.applicationPayload).blockNumber.SetValue(currentBlockNumber);
                    request = new RPCRequest();
                    request.sent = message;

                    // Wait for response or timeout
                    lock (requests) requests.Add(request);
                    rpc_data = message.GetPayload();
                    last_req = rpc_data;
                    this._communicator.Send(rpc_data);
                    this.Debug("sent ACK with BN : " + BitConverter.ToString(message.applicationPayload.GetPayload(), 0, 4) + "- MsgId: " + message.messageHeader.msdId.GetValue());
                    // The ACK for a final block is sent without waiting for a reply, and its
                    // request is removed at once.
                    if ((currentBlockNumber & 0x80000000) > 0)
                    {
                        interrupt = true;
                        lock (requests) requests.Remove(request);
                        break;
                    }
                    WaitResponse(cancellationToken, request);
                    lock (requests) requests.Remove(request);

                    //Assume single response for now
                    if (!interrupt && request.receive.Count() > 0)
                    {
                        message = request.receive[0];
                        if (message.GetApplicationType() == RPCMessage.ApplicationType.DataRWFile)
                        {
                            // Get data from server response
                            UInt32 blockNumber = ((RPCDataRWFile)message.applicationPayload).blockNumber.GetValue();
                            int dataLength = message.Length - headerSize - blockNumberSize;
                            // Check if we received the expected block
                            if ((blockNumber & 0x7FFFFFFF) == (currentBlockNumber + 1))
                            {
                                // An accepted block clears the failure count, so only failures in
                                // a row reach the limit.
                                errorCounter = 0;
                                currentBlockNumber = blockNumber;
                                Debug("Data received packet  number: " + currentBlockNumber + " with byte size: " + dataLength);
                                Byte[] d = ((RPCDataRWFile)message.applicationPayload).dataArray.GetValue().ToArray();
                                Array.Resize(ref d, dataLength);
                                readData.Add(d);
                                // If we got the final block, exit loop
                                if ((currentBlockNumber & 0x80000000) > 0)
                                {
                                    sw.Stop();
                                    response.msec_elapsed = sw.ElapsedMilliseconds;

                                    // Concatenate data and store complete result in response
                                    response.data = readData.SelectMany(item => item).ToArray();
                                    interrupt = true;
                                    break;
                                }

                                // Send ACK for current block number if we didn't receive the final block
                            }
                            else
                            {
                                errorCounter++;
                                this.Debug("Retry nr : " + errorCounter.ToString());
                                this.Debug("Wrong Data received packet  number: " + currentBlockNumber + " with byte size: " + dataLength);
                                // A wrong block ends this round. The outer loop then requests the
                                // listing again from block 1 and discards what readData held.
                                break;
                            }
                        }
                        else
                        {
                            // Any reply other than a data block ends this round with an error
                            // message, which the next round clears.
                            this.Debug("Error on data retrieved");
                            response.errorMsg = "Error on data retrieved";
                            errorCounter++;
                            this.Debug("Retry nr : " + errorCounter.ToString());
                            break;
                        }

                    }
                    else if (!interrupt)
                    {
                        // A timeout also ends the round; the outer loop then starts over unless
                        // the failure limit is reached.
                        errorCounter++;
                        this.Debug("Retry nr : " + errorCounter.ToString());
                        break;
                    }
                }
            }
            // The listing is complete: it holds one file record after another.
            byte[] listing = response.data;
            // The loop ends only when SetPayload returns false or has shortened listing to nothing
            // through its ref argument; when no complete listing arrived, response.data is not
            // assigned and files stays as created.
            while (listing != null && listing.Length > 0)
            {
                RPCFileRecords record = new RPCFileRecords();
                if (!record.SetPayload(ref listing))
                    break;
                response.files.Add(record);
            }
            return response;
        }

        /// <summary>
        /// Thread-pool wrapper for TestServiceEcho; the token is handled as in
        /// ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<TestServiceResponse> TestServiceEchoAsync(ushort deviceId, byte sourceId, UInt16 sessionId, Byte[] echoMessage, CancellationToken cancellationToken)
        {
            return await Task.Run(() => TestServiceEcho(deviceId, sourceId, sessionId, echoMessage, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Sends echoMessage as a test payload and returns the bytes echoed back, cut to the data
        /// length of the reply.
        /// </summary>
        public TestServiceResponse TestServiceEcho(ushort deviceId, byte sourceId, UInt16 sessionId, Byte[] echoMessage, CancellationToken cancellationToken)
        {
            TestServiceResponse retVal = new TestServiceResponse();
            RPCMessage message = new RPCMessage();
            RPCRequest request;

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.Test);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.TestServiceRequest.Test);
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

            // The payload is sized to the echo length, and the bytes are copied into it below.
            message.applicationPayload = new RPCTestService((short)echoMessage.Length);
            ((RPCTestService)message.applicationPayload).dataArray.SetValue(echoMessage);

            request = new RPCRequest();
            request.sent = message;

            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request );
            lock (requests) requests.Remove(request);

            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.TestServiceResponse)
                {
                    sw.Stop();
                    retVal.msec_elapsed = sw.ElapsedMilliseconds;
                    // The 8-byte header is subtracted from the frame length, so a frame of 18
                    // bytes yields 10 echoed bytes.
                    int realSize = message.Length - 8;
                    retVal.echoedMessage = ((RPCTestService)message.applicationPayload).dataArray.GetValue().ToArray();
                    Array.Resize(ref retVal.echoedMessage, realSize);
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    // An error reply sets generalErrorId but leaves msec_elapsed at 0.
                    retVal.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Thread-pool wrapper for TestError; the token is handled as in ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<TestServiceResponse> TestErrorAsync(ushort deviceId, byte sourceId, UInt16 sessionId, byte serviceType, byte serviceRequest, Byte[] echoMessage, CancellationToken cancellationToken)
        {
            return await Task.Run(() => TestError(deviceId, sourceId, sessionId, serviceType, serviceRequest, echoMessage, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Sends an echo payload under a caller-chosen serviceType and serviceRequest, and maps
        /// either a test reply or an ErrorResponse, so any service code can go through the normal
        /// request path.
        /// </summary>
        public TestServiceResponse TestError(ushort deviceId, byte sourceId, UInt16 sessionId, byte serviceType, byte serviceRequest, Byte[] echoMessage, CancellationToken cancellationToken)
        {
            TestServiceResponse retVal = new TestServiceResponse();
            RPCMessage message = new RPCMessage();
            RPCRequest request;

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            // The raw bytes from the caller are written unchanged, with no check against the known
            // service enums.
            message.messageHeader.serviceType.SetValue(serviceType);
            message.messageHeader.serviceRequest.SetValue(serviceRequest);
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

            message.applicationPayload = new RPCTestService((short)echoMessage.Length);
            ((RPCTestService)message.applicationPayload).dataArray.SetValue(echoMessage);

            request = new RPCRequest();
            request.sent = message;

            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request );
            lock (requests) requests.Remove(request);

            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.TestServiceResponse)
                {
                    sw.Stop();
                    retVal.msec_elapsed = sw.ElapsedMilliseconds;
                    int realSize = message.Length - 8;
                    retVal.echoedMessage = ((RPCTestService)message.applicationPayload).dataArray.GetValue().ToArray();
                    Array.Resize(ref retVal.echoedMessage, realSize);
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    retVal.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                }
            }
            return retVal;
        }

        /// <summary>
        /// The token is not passed to Task.Run here, so the call always runs; cancellation only
        /// shortens its wait.
        /// </summary>
        public async Task<List<Byte[]>> ExternalRequestAsync(byte[] rpcData, CancellationToken cancellationToken)
        {
            return await Task.Run(() => ExternalRequest(rpcData, cancellationToken));
        }

        /// <summary>
        /// Sends a frame built by the caller and returns every reply that matched its msdId, each
        /// serialized again with GetPayload. last_req is not updated, and only reply types listed
        /// in the receive handler can be collected.
        /// </summary>
        public List<Byte[]> ExternalRequest(byte[] rpcData, CancellationToken cancellationToken)
        {
            List<Byte[]> retVal = new List<Byte[]>();

            //Build request received channel handler
            RPCMessage message = new RPCMessage();
            // The frame is parsed only for its message id; the bytes sent are the caller's own.
            byte[] parsed = rpcData;
            // SetPayload gets the local reference, so rpcData still points at the caller's array
            // when it is sent.
            message.SetPayload(ref parsed);
            RPCRequest request = new RPCRequest();
            request.sent = message;

            // Wait for response or timeout
            lock (requests) requests.Add(request);

            this._communicator.Send(rpcData);

            WaitResponse(cancellationToken, request );
            lock (requests) requests.Remove(request);


            // All stored replies are returned, not only the first: frames that matched before the
            // request was removed each add an entry.
            for (int i = 0; i < request.receive.Count(); i++)
            {
                retVal.Add(request.receive[i].GetPayload());
            }

            return retVal;
        }


        /// <summary>
        /// Thread-pool wrapper for ReadInterfaceVersion; the token is handled as in
        /// ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<ReadInterfaceVersionResponse> ReadInterfaceVersionAsync(ushort deviceId, byte sourceId, UInt16 sessionId, CancellationToken cancellationToken)
        {
            return await Task.Run(() => ReadInterfaceVersion(deviceId, sourceId, sessionId, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Reads the list of interface ids and versions plus hardware, module, bootloader,
        /// application and CDF identifiers from the first reply.
        /// </summary>
        public ReadInterfaceVersionResponse ReadInterfaceVersion(ushort deviceId, byte sourceId, UInt16 sessionId, CancellationToken cancellationToken)
        {
            ReadInterfaceVersionResponse retVal = new ReadInterfaceVersionResponse();
            RPCMessage message = new RPCMessage();
            RPCRequest request;

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.GeneralCommand);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.GeneralCommandRequest.ReadInterface);
            message.messageHeader.deviceId.SetValue(deviceId);

            request = new RPCRequest();
            request.sent = message;

            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request );
            lock (requests) requests.Remove(request);

            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.ReadInterfaceResponse)
                {
                    retVal.numInterfaces = ((RPCReadInterfaceResponse)message.applicationPayload).numberOfInterfaces.GetValue();
                    // numInterfaces from the reply sets the loop count, so interfacesList has to
                    // hold at least that many entries or the indexer throws.
                    for (Int16 i = 0; i < retVal.numInterfaces; i++)
                    {
                        ReadInterfaceVersionResponse.InterfaceIdRecord interfaceIdRecord = new ReadInterfaceVersionResponse.InterfaceIdRecord();
                        interfaceIdRecord.interfaceId = ((RPCReadInterfaceResponse)message.applicationPayload).interfacesList[i].interfaceId.GetValue();
                        interfaceIdRecord.version = ((RPCReadInterfaceResponse)message.applicationPayload).interfacesList[i].version.GetValue();
                        retVal.interfaces.Add(interfaceIdRecord);
                    }
                    retVal.hwId = ((RPCReadInterfaceResponse)message.applicationPayload).hardwareId.GetValue();
                    retVal.commModuleId = ((RPCReadInterfaceResponse)message.applicationPayload).commModuleId.GetValue();
                    retVal.bootloaderId = ((RPCReadInterfaceResponse)message.applicationPayload).bootloaderId.GetValue();
                    retVal.applicationId = ((RPCReadInterfaceResponse)message.applicationPayload).applicationId.GetValue();
                    retVal.cdfFormat = ((RPCReadInterfaceResponse)message.applicationPayload).cdfFormat.GetValue();
                    retVal.cdfVersion = ((RPCReadInterfaceResponse)message.applicationPayload).cdfVersion.GetValue();
                    retVal.swVersion = ((RPCReadInterfaceResponse)message.applicationPayload).swVersion.GetValue();
                    // cdfId is taken in its string form, the other identifiers as numeric values.
                    retVal.cdfId = ((RPCReadInterfaceResponse)message.applicationPayload).cdfIdentifier.GetStringValue();
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    retVal.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                }
                // msec_elapsed is filled for any reply, including one of an unexpected type.
                sw.Stop();
                retVal.msec_elapsed = sw.ElapsedMilliseconds;
            }

            return retVal;
        }

        /// <summary>
        /// Thread-pool wrapper for ReadStatusInfo; the token is handled as in
        /// ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<ReadStatusInfoResponse> ReadStatusInfoAsync(ushort deviceId, byte sourceId, UInt16 sessionId, CancellationToken cancellationToken)
        {
            return await Task.Run(() => ReadStatusInfo(deviceId, sourceId, sessionId, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Reads the device's tags and overall alarm status into a ReadStatusInfoResponse; as in
        /// ReadInterfaceVersion, any reply fills msec_elapsed.
        /// </summary>
        public ReadStatusInfoResponse ReadStatusInfo(ushort deviceId, byte sourceId, UInt16 sessionId, CancellationToken cancellationToken)
        {
            ReadStatusInfoResponse retVal = new ReadStatusInfoResponse();
            RPCMessage message = new RPCMessage();
            RPCRequest request;

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.GeneralCommand);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.GeneralCommandRequest.ReadStatusInfo);
            message.messageHeader.deviceId.SetValue(deviceId);

            request = new RPCRequest();
            request.sent = message;

            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request );
            lock (requests) requests.Remove(request);

            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.ReadStatusResponse)
                {
                    retVal.configurationTag = ((RPCReadStatusInfoResponse)message.applicationPayload).configurationTag.GetValue();
                    retVal.settingTag = ((RPCReadStatusInfoResponse)message.applicationPayload).settingTag.GetValue();
                    retVal.runtimeTag = ((RPCReadStatusInfoResponse)message.applicationPayload).runtimeTag.GetValue();
                    retVal.alarmHistoryTag = ((RPCReadStatusInfoResponse)message.applicationPayload).alarmHistoryTag.GetValue();
                    retVal.eventHistoryTag = ((RPCReadStatusInfoResponse)message.applicationPayload).eventHistoryTag.GetValue();
                    retVal.overallAlarmStatus = ((RPCReadStatusInfoResponse)message.applicationPayload).overallAlarmStatus.GetValue();
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    retVal.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                }
                sw.Stop();
                retVal.msec_elapsed = sw.ElapsedMilliseconds;
            }

            return retVal;
        }

        /// <summary>
        /// Thread-pool wrapper for GetDeviceId; the token is handled as in ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<GetDeviceIdResponse> GetDeviceIdAsync(ushort deviceId, byte sourceId, UInt16 sessionId, CancellationToken cancellationToken)
        {
            return await Task.Run(() => GetDeviceId(deviceId, sourceId, sessionId, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Asks the device addressed by deviceId for its device id and state, copied from a
        /// matching reply.
        /// </summary>
        public GetDeviceIdResponse GetDeviceId(ushort deviceId, byte sourceId, UInt16 sessionId, CancellationToken cancellationToken)
        {
            GetDeviceIdResponse retVal = new GetDeviceIdResponse();
            RPCMessage message = new RPCMessage();
            RPCRequest request;

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.GeneralCommand);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.GeneralCommandRequest.GetDeviceId);
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

            request = new RPCRequest();
            request.sent = message;

            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request );
            lock (requests) requests.Remove(request);

            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.GetDeviceIdResponse)
                {
                    RPCGetDeviceIdResponse response = ((RPCGetDeviceIdResponse)request.receive[0].applicationPayload);
                    retVal.deviceId = response.deviceId.GetValue();
                    retVal.state = response.state.GetValue();
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    retVal.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                }
                sw.Stop();
                retVal.msec_elapsed = sw.ElapsedMilliseconds;
            }

            return retVal;
        }

        /// <summary>
        /// Thread-pool wrapper for SetDeviceId; the token is handled as in ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<SetDeviceIdResponse> SetDeviceIdAsync(ushort deviceId, byte sourceId, UInt16 sessionId, ushort newDeviceId, CancellationToken cancellationToken)
        {
            return await Task.Run(() => SetDeviceId(deviceId, sourceId, sessionId, newDeviceId, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Asks the device addressed by deviceId to take newDeviceId: the header keeps the current
        /// id, the payload carries the new one, and the reply reports only a state.
        /// </summary>
        public SetDeviceIdResponse SetDeviceId(ushort deviceId, byte sourceId, UInt16 sessionId, ushort newDeviceId, CancellationToken cancellationToken)
        {
            SetDeviceIdResponse retVal = new SetDeviceIdResponse();
            RPCMessage message = new RPCMessage();
            RPCRequest request;

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.GeneralCommand);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.GeneralCommandRequest.SetDeviceId);
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

            message.applicationPayload = new RPCSetDeviceIdRequest();

            ((RPCSetDeviceIdRequest)message.applicationPayload).deviceId.SetValue(newDeviceId);

            request = new RPCRequest();
            request.sent = message;

            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request );
            lock (requests) requests.Remove(request);

            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.SetDeviceIdResponse)
                {
                    RPCSetDeviceIdResponse response = ((RPCSetDeviceIdResponse)request.receive[0].applicationPayload);
                    retVal.state = response.state.GetValue();
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    retVal.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                }
                sw.Stop();
                retVal.msec_elapsed = sw.ElapsedMilliseconds;
            }

            return retVal;
        }

        /// <summary>
        /// Thread-pool wrapper for TimeSync; the token is handled as in ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<TimeSyncResponse> TimeSyncAsync(ushort deviceId, byte sourceId, UInt16 sessionId, UInt32 currentTimeSec, SByte currentTimeDS, UInt32 nextDsChangeSec, SByte nextDsChangeDS, CancellationToken cancellationToken)
        {
            return await Task.Run (() => TimeSync(deviceId, sourceId, sessionId, currentTimeSec, currentTimeDS, nextDsChangeSec, nextDsChangeDS, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Sends the current time and the next daylight-saving change, each as seconds plus a
        /// signed offset, and returns the state from the reply.
        /// </summary>
        public TimeSyncResponse TimeSync(ushort deviceId, byte sourceId, UInt16 sessionId, UInt32 currentTimeSec, SByte currentTimeDS, UInt32 nextDsChangeSec, SByte nextDsChangeDS, CancellationToken cancellationToken)
        {
            TimeSyncResponse retVal = new TimeSyncResponse();
            RPCMessage message = new RPCMessage();
            RPCRequest request;

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.GeneralCommand);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.GeneralCommandRequest.TimeSync);
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

            message.applicationPayload = new RPCTimeSyncRequest();

            ((RPCTimeSyncRequest)message.applicationPayload).currentTime.time.SetValue(currentTimeSec);
            ((RPCTimeSyncRequest)message.applicationPayload).currentTime.daylightSavingOffset.SetValue(currentTimeDS);
            ((RPCTimeSyncRequest)message.applicationPayload).nextDsChange.time.SetValue(nextDsChangeSec);
            ((RPCTimeSyncRequest)message.applicationPayload).nextDsChange.daylightSavingOffset.SetValue(nextDsChangeDS);

            request = new RPCRequest();
            request.sent = message;

            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request);
            lock (requests) requests.Remove(request);

            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.TimeSyncResponse)
                {
                    RPCTimeSyncResponse response = ((RPCTimeSyncResponse)request.receive[0].applicationPayload);
                    retVal.state = response.state.GetValue();
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    retVal.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                }
                sw.Stop();
                retVal.msec_elapsed = sw.ElapsedMilliseconds;
            }

            return retVal;
        }

        /// <summary>
        /// Thread-pool wrapper for WinkCommand; the token is handled as in ReadAlarmHistoryAsync.
        /// </summary>
        public async Task<WinkResponse> WinkCommandAsync(ushort deviceId, byte sourceId, UInt16 sessionId, CancellationToken cancellationToken)
        {
            return await Task.Run (() => WinkCommand(deviceId, sourceId, sessionId, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Sends a Wink command without setting an application payload and returns the state from
        /// the reply.
        /// </summary>
        public WinkResponse WinkCommand(ushort deviceId, byte sourceId, UInt16 sessionId, CancellationToken cancellationToken)
        {
            WinkResponse retVal = new WinkResponse();
            RPCMessage message = new RPCMessage();
            RPCRequest request;

            message.messageHeader.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            lock (nextMessageIdLock)
            {
                message.messageHeader.msdId.SetValue(sourceId);
            }
            message.messageHeader.sessionId.SetValue(sessionId);
            message.messageHeader.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.GeneralCommand);
            message.messageHeader.serviceRequest.SetValue((byte)RPCLTMessageHeader.GeneralCommandRequest.Wink);
            message.messageHeader.deviceId.SetValue(deviceId);
            message.messageHeader.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Request);

            request = new RPCRequest();
            request.sent = message;

            lock (requests) requests.Add(request);

            byte[] rpc_data = message.GetPayload();

            last_req = rpc_data;

            Stopwatch sw = Stopwatch.StartNew();

            this._communicator.Send(rpc_data);

            WaitResponse(cancellationToken, request);
            lock (requests) requests.Remove(request);

            //Assume single response for now
            if (request.receive.Count() > 0)
            {
                message = request.receive[0];
                if (message.GetApplicationType() == RPCMessage.ApplicationType.WinkResponse)
                {
                    RPCWinkResponse response = ((RPCWinkResponse)request.receive[0].applicationPayload);
                    retVal.state = response.state.GetValue();
                }
                else if (message.GetApplicationType() == RPCMessage.ApplicationType.ErrorResponse)
                {
                    retVal.generalErrorId = (sbyte)((RPCErrorResponse)message.applicationPayload).errorId.GetValue();
                }
                sw.Stop();
                retVal.msec_elapsed = sw.ElapsedMilliseconds;
            }

            return retVal;
        }
    }
}
