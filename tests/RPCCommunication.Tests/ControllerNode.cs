using System;
using System.Collections.Generic;
using RPC;

namespace RPCCommunication.Tests
{
    /// <summary>
    /// A tool node with an RPCManager and a controller node on the CAN stand-in bus. The
    /// controller parses every request with RPCMessage and sends back what Answer builds.
    /// </summary>
    public sealed class ControllerNode : IDisposable
    {
        public const byte ToolNodeId = 2;
        public const byte ControllerNodeId = 1;

        public readonly ChannelInterface Tool = new ChannelInterface(ToolNodeId, ControllerNodeId);
        public readonly RPCManager Manager = new RPCManager();
        private readonly ChannelInterface controller = new ChannelInterface(ControllerNodeId, ToolNodeId);
        private readonly List<RPCMessage> requests = new List<RPCMessage>();

        /// <summary>
        /// Builds the reply to a request; null sends nothing.
        /// </summary>
        public Func<RPCMessage, RPCMessage> Answer = request => null;

        public ControllerNode()
        {
            Tool.AddDefaultCANOpenMng();
            controller.AddDefaultCANOpenMng();
            controller.DataReceived += OnRequest;
            Tool.Open();
            controller.Open();
            Manager.SetRPCCommunicator(Tool);
        }

        private readonly List<byte[]> received = new List<byte[]>();

        public List<RPCMessage> Requests
        {
            get { lock (requests) return new List<RPCMessage>(requests); }
        }

        /// <summary>
        /// The bytes of every request as they arrived.
        /// </summary>
        public List<byte[]> Received
        {
            get { lock (requests) return new List<byte[]>(received); }
        }

        private void OnRequest(ChannelEventArgs arg)
        {
            byte[] data = arg.ReceivedData;
            RPCMessage request = new RPCMessage();
            request.SetPayload(ref data);
            lock (requests)
            {
                requests.Add(request);
                received.Add(arg.ReceivedData);
            }
            RPCMessage reply = Answer(request);
            if (reply != null)
                controller.SendCAN(ToolNodeId, reply.GetPayload());
        }

        /// <summary>
        /// A response to the request with the given body, under the request's service unless
        /// another is given.
        /// </summary>
        public static RPCMessage Reply(RPCMessage request, RPCBasic body, int serviceType = -1, int serviceRequest = -1)
        {
            RPCMessage reply = new RPCMessage();
            RPCLTMessageHeader header = reply.messageHeader;
            header.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded, true);
            header.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Response);
            header.msdId.SetValue(request.messageHeader.msdId.GetValue());
            header.sessionId.SetValue(request.messageHeader.sessionId.GetValue());
            header.serviceType.SetValue(serviceType < 0 ? request.messageHeader.serviceType.GetValue() : (byte)serviceType);
            header.serviceRequest.SetValue(serviceRequest < 0 ? request.messageHeader.serviceRequest.GetValue() : (byte)serviceRequest);
            header.deviceId.SetValue(request.messageHeader.deviceId.GetValue());
            reply.applicationPayload = body;
            return reply;
        }

        public void Dispose()
        {
            Tool.Close();
            controller.Close();
        }
    }
}
