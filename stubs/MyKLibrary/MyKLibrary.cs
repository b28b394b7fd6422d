// Stand-in for the CAN adapter library that ChannelInterface calls; no registry serves that
// library. It holds only the members ChannelInterface uses and does their work on a virtual CAN
// bus inside this process: a domain write reaches every other connected manager with the target
// node id.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace MyKLibrary
{
    public class MyKClass_VCAN
    {
        /// <summary>
        /// The managers of every connected adapter in this process.
        /// </summary>
        internal static readonly List<TCANopenMng> Bus = new List<TCANopenMng>();

        private bool connected;

        public MyKClass_VCAN(bool connect)
        {
            CANopenMng = new TCANopenMng();
            VCanConnected = connect;
        }

        public TCANopenMng CANopenMng { get; private set; }

        public bool AutoconnectMyK { get; set; }

        public bool GatewayMode { get; set; }

        public bool VCanConnected
        {
            get { return connected; }
            set
            {
                lock (Bus)
                {
                    Bus.Remove(CANopenMng);
                    if (value)
                        Bus.Add(CANopenMng);
                    connected = value;
                }
            }
        }

        public void CloseConnection()
        {
            VCanConnected = false;
        }
    }

    public class TCANopenMng
    {
        public delegate void EventHandlerRequestCompleted(TCANrequest req);

        public event EventHandlerRequestCompleted OnProcessRemoteRequest;
        public event EventHandlerRequestCompleted OnRemoteRequestCompleted;

        /// <summary>
        /// Writes of one manager are delivered one after another, in the order they were made, by
        /// the manager's own worker thread.
        /// </summary>
        private readonly BlockingCollection<Action> writes = new BlockingCollection<Action>();

        public TCANopenMng()
        {
            Thread worker = new Thread(() =>
            {
                foreach (Action write in writes.GetConsumingEnumerable())
                    write();
            });
            worker.IsBackground = true;
            worker.Start();
        }

        public byte NodeID { get; set; }

        public int DelayBetweenMultipleReq { get; set; }

        /// <summary>
        /// The worker is kept, so the manager still delivers after its adapter connects again.
        /// </summary>
        public void Quit()
        {
        }

        /// <summary>
        /// Returns at once; on a worker thread each other manager on the bus with the node id is
        /// asked to accept the upload and, where its handler answers Ok, told it is complete.
        /// </summary>
        public void WriteDomainAsync(byte nodeId, int address, byte[] data)
        {
            TCANopenMng[] targets;
            lock (MyKClass_VCAN.Bus)
                targets = MyKClass_VCAN.Bus.FindAll(m => m != this && m.NodeID == nodeId).ToArray();

            writes.Add(() =>
            {
                foreach (TCANopenMng target in targets)
                {
                    TCANrequest req = new TCANrequest(RequestTypes.InOpSdoUpRequest, (byte[])data.Clone());
                    target.OnProcessRemoteRequest?.Invoke(req);
                    if (req.ReturnCodeE == ReturnCodes.Ok)
                        target.OnRemoteRequestCompleted?.Invoke(req);
                }
            });
        }

        public enum RequestTypes
        {
            InOpSdoRequest = 1,
            InOpSdoUpRequest = 2,
        }

        public enum eRequestTypes
        {
            InOpSdoRequest = 1,
            InOpSdoUpRequest = 2,
        }

        public enum ReturnCodes
        {
            Ok = 0,
            SDO_GeneralError = 1,
        }

        public class TCANrequest
        {
            public TCANrequest(RequestTypes requestType, byte[] data)
            {
                RequestType = requestType;
                Data = data;
                // Refused until a handler accepts it.
                ReturnCodeE = ReturnCodes.SDO_GeneralError;
            }

            public RequestTypes RequestType { get; private set; }

            public ReturnCodes ReturnCodeE { get; set; }

            public int ReturnCode
            {
                get { return (int)ReturnCodeE; }
            }

            public byte[] Data { get; private set; }
        }
    }
}
