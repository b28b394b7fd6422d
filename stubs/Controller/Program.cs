// Stand-in for the controller device at the far end of a serial line, not a controller: it
// answers a test-service request with the echo of what it received and any other request with
// an error response, framed and encoded with the library's own classes. Nothing more.
using System;
using System.Linq;
using System.Threading;
using RPC;
using SerialPortBLE;

namespace Controller
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // SerialPortInterface takes each frame with extractValidDNIPMessage and frames each
            // reply with AddDNIPtoRPC.
            SerialPortInterface port = new SerialPortInterface();
            port.PortName = args[0];
            port.DataReceived += (sender, arg) => port.Send(Answer(arg.ReceivedData));
            if (!port.Open())
            {
                Console.Error.WriteLine("Cannot open " + args[0]);
                return 1;
            }
            Console.WriteLine("ready");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static byte[] Answer(byte[] received)
        {
            byte[] rest = received;
            RPCMessage request = new RPCMessage();
            request.SetPayload(ref rest);

            RPCMessage reply = new RPCMessage();
            RPCLTMessageHeader header = reply.messageHeader;
            header.SetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded,
                request.messageHeader.GetHeaderFormatBit(RPCLTMessageHeader.HeaderFormatBit.DeviceIdIncluded));
            header.SetMessageCategory(RPCLTMessageHeader.MessageCategory.Response);
            header.msdId.SetValue(request.messageHeader.msdId.GetValue());
            header.sessionId.SetValue(request.messageHeader.sessionId.GetValue());
            header.deviceId.SetValue(request.messageHeader.deviceId.GetValue());

            if (request.GetApplicationType() == RPCMessage.ApplicationType.TestServiceRequest)
            {
                byte[] echo = received.Skip(request.messageHeader.GetPayload().Length).ToArray();
                header.serviceType.SetValue((byte)RPCLTMessageHeader.ServiceType.Test);
                header.serviceRequest.SetValue((byte)RPCLTMessageHeader.TestServiceRequest.Test);
                RPCTestService body = new RPCTestService((short)echo.Length);
                body.dataArray.SetValue(echo);
                reply.applicationPayload = body;
            }
            else
            {
                // An error response is service type 0, request 1.
                header.serviceRequest.SetValue(1);
                RPCErrorResponse body = new RPCErrorResponse();
                body.errorId.SetValue(1);
                reply.applicationPayload = body;
            }
            return reply.GetPayload();
        }
    }
}
