// The library's example: sends a text to the controller on a serial port with the test service
// and prints the echo. Usage: Echo PORT TEXT
using System;
using System.Text;
using System.Threading;
using RPCCommunication;
using SerialPortBLE;

namespace Echo
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            ChannelInterface channel = new ChannelInterface(1);
            SerialPortInterface port = new SerialPortInterface();
            port.PortName = args[0];
            channel.AddSerialPort(port);
            if (!channel.Open())
            {
                Console.Error.WriteLine("Cannot open " + args[0]);
                return 1;
            }

            RPCManager manager = new RPCManager();
            manager.SetRPCCommunicator(channel);
            TestServiceResponse response = manager.TestServiceEcho(1, 1, 0, Encoding.UTF8.GetBytes(args[1]), CancellationToken.None);
            channel.Close();

            if (response.echoedMessage == null)
            {
                Console.Error.WriteLine("No echo (error id " + response.generalErrorId + ")");
                return 1;
            }
            Console.WriteLine(Encoding.UTF8.GetString(response.echoedMessage));
            return 0;
        }
    }
}
