/*
 * Routes RPC byte messages over any number of serial ports and CANopen managers, and reports
 * received data through one DataReceived event. Channels can be added or removed only while none
 * is open. Open opens each serial port and connects the shared myk instance once per listed
 * manager, subscribing the receive handlers; Close undoes those steps. Send writes to every listed
 * channel, while SendCAN and SendBLE use only one kind. Serial data is reported with channel id 0,
 * and completed incoming CAN uploads with channel id 10.
 */
using System;
using System.Collections.Generic;
using MyKLibrary;
using SerialPortBLE;


namespace RPCCommunication
{
    /// <summary>
    /// The setters are private, so both values are fixed when the arguments are built.
    /// </summary>
    public class ChannelEventArgs : System.EventArgs
    {
        public byte[] ReceivedData { get; private set; }
        public byte ChannelId { get; private set; }

        public ChannelEventArgs(byte[] data, byte channelId)
        {
            this.ReceivedData = data;
            this.ChannelId = channelId;
        }
    }

    public class ChannelInterface
    {
        /// <summary>
        /// Every listed manager is checked and connected through this one instance, so its
        /// connection state is shared across all of them.
        /// </summary>
        private MyKClass_VCAN myk;
        /// <summary>
        /// Fixed address passed to every WriteDomainAsync call; set once in initChannelInterface.
        /// </summary>
        private int sdoTransferAddress;
        private byte localNodeID;
        private byte targetNodeID;

        /// <summary>
        /// The channel lists that Open, Close, Send and IsOpen iterate. They start empty until a
        /// default or caller-supplied channel is added.
        /// </summary>
        List<SerialPortInterface> _serialPorts = new List<SerialPortInterface>();
        List<TCANopenMng> _CANOpenMngs = new List<TCANopenMng>();

        /// <summary>
        /// Configured in initChannelInterface but used only after it is added to _serialPorts.
        /// </summary>
        SerialPortInterface defaultBLE = new SerialPortInterface();
        TCANopenMng defaultCANOpenMng;

        public event dataReceived DataReceived;

        public ChannelInterface(byte localNodeID, byte targetNodeID)
        {
            initChannelInterface(localNodeID, targetNodeID);
        }

        /// <summary>
        /// Uses 1 as the target node id.
        /// </summary>
        public ChannelInterface(byte localNodeID)
        {
            initChannelInterface(localNodeID, 1);
        }

        /// <summary>
        /// defaultCANOpenMng is the manager owned by myk, so its NodeID is the localNodeID passed
        /// in.
        /// </summary>
        private void initChannelInterface(byte localNodeID, byte targetNodeID) { 
            this.localNodeID = localNodeID;
            this.targetNodeID = targetNodeID;
            this.sdoTransferAddress = 0x005D2002;

            defaultBLE.BaudRate = 115200;
            defaultBLE.PortName = "COM5";
            defaultBLE.ReadBufferSize = 1024;

            myk = new MyKClass_VCAN(false);
            myk.CANopenMng.NodeID = localNodeID;
            myk.CANopenMng.DelayBetweenMultipleReq = 0;
            myk.AutoconnectMyK = true;
            myk.GatewayMode = true;
            defaultCANOpenMng = myk.CANopenMng;
        }

        /// <summary>
        /// Affects only later Send calls; SendCAN takes its own target.
        /// </summary>
        public void setTargetNodeID(byte targetNodeID)
        {
            this.targetNodeID = targetNodeID;

        }

        public MyKClass_VCAN Getmyk()
        {
            return myk;
        }

        public TCANopenMng GetCANOpenMng()
        {
            return defaultCANOpenMng;
        }

        /// <summary>
        /// Adds the default serial port and the default manager. Like the other add methods it does
        /// nothing while any channel is open. List.Add accepts duplicates, so repeated calls list
        /// the same object again.
        /// </summary>
        public void initDefaultChannels()
        {
            AddSerialPort(defaultBLE);
            AddCANOpenMng(defaultCANOpenMng);
        }

        public void AddDefaultSerialPort()
        {
            if (!IsOpen())
            {
                _serialPorts.Add(defaultBLE);
            }
        }

        public void AddDefaultCANOpenMng()
        {
            if (!IsOpen())
            {
                _CANOpenMngs.Add(defaultCANOpenMng);
            }
        }

        public void RemoveDefaultSerialPort()
        {
            if (!IsOpen())
            {
                _serialPorts.Remove(defaultBLE);
            }
        }

        public void RemoveDefaultCANOpenMng()
        {
            if (!IsOpen())
            {
                _CANOpenMngs.Remove(defaultCANOpenMng);
            }
        }

        public void AddSerialPort(SerialPortInterface newSerialPort)
        {
            if (!IsOpen())
            {
                _serialPorts.Add(newSerialPort);
            }
        }

        public void AddCANOpenMng(TCANopenMng newCANOpenMng)
        {
            if (!IsOpen())
            {
                _CANOpenMngs.Add(newCANOpenMng);
            }
        }

        /// <summary>
        /// List.Remove drops only the first matching entry.
        /// </summary>
        public void RemoveSerialPort(SerialPortInterface newSerialPort)
        {
            if (!IsOpen())
            {
                _serialPorts.Remove(newSerialPort);
            }
        }

        public void RemoveCANOpenMng(TCANopenMng newCANOpenMng)
        {
            if (!IsOpen())
            {
                _CANOpenMngs.Remove(newCANOpenMng);
            }
        }

        /// <summary>
        /// Returns false at the first serial port that stays closed. Ports opened before it remain
        /// open and subscribed.
        /// </summary>
        public bool Open()
        {
            try
            {
                foreach (SerialPortInterface serial in _serialPorts)
                {
                    if (!serial.IsOpen())
                    {
                        serial.Open();
                    }

                    if (!serial.IsOpen())
                    {
                        return false;
                    }

                    serial.DataReceived += new SerialPortBLE.dataReceived(_dataReceivedSerial);
                }

                // myk.VCanConnected is shared, so it is set on the first pass and then only
                // rechecked. If the connection does not come up, the method returns false before
                // that manager's handlers are attached.
                foreach (TCANopenMng canOpenMng in _CANOpenMngs)
                {
                    if (!myk.VCanConnected)
                    {
                        myk.VCanConnected = true;
                    }

                    if (!myk.VCanConnected)
                    {
                        return false;
                    }

                    canOpenMng.OnProcessRemoteRequest += new TCANopenMng.EventHandlerRequestCompleted(OnProcessRemoteRequest);
                    canOpenMng.OnRemoteRequestCompleted += new TCANopenMng.EventHandlerRequestCompleted(OnRemoteRequestCompleted);
                }
            }
            catch
            {
                // Any exception from opening or connecting is reported only as false.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closes and unsubscribes each serial port. Then, for each manager, it disconnects myk,
        /// detaches the handlers, quits the manager and closes myk's connection. An exception
        /// silently stops the remaining steps.
        /// </summary>
        public void Close()
        {
            try
            {
                foreach (SerialPortInterface serial in _serialPorts)
                {
                    serial.Close();
                    serial.DataReceived -= new SerialPortBLE.dataReceived(_dataReceivedSerial);
                }

                foreach (TCANopenMng canOpenMng in _CANOpenMngs)
                {
                    myk.VCanConnected = false;
                    canOpenMng.OnProcessRemoteRequest -= new TCANopenMng.EventHandlerRequestCompleted(OnProcessRemoteRequest);
                    canOpenMng.OnRemoteRequestCompleted -= new TCANopenMng.EventHandlerRequestCompleted(OnRemoteRequestCompleted);
                    canOpenMng.Quit();
                    myk.CloseConnection();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// True if any listed serial port is open, or if at least one manager is listed and myk
        /// reports a connection. The CAN test reads myk, not the manager being iterated. Any
        /// exception gives false.
        /// </summary>
        public bool IsOpen()
        {
            bool state = false;
            try
            {
                foreach (SerialPortInterface serial in _serialPorts)
                {
                    if (serial.IsOpen())
                    {
                        state = true;
                        break;
                    }
                }

                foreach (TCANopenMng canOpenMng in _CANOpenMngs)
                {
                    if (myk.VCanConnected)
                    {
                        state = true;
                        break;
                    }
                }
            }
            catch
            {
                return false;
            }
            return state;
        }

        /// <summary>
        /// Sends the same bytes to every serial port, reopening closed ones, and then to
        /// targetNodeID through every manager. A port that will not open returns false before any
        /// CAN write runs.
        /// </summary>
        public bool Send(byte[] data)
        {
            try
            {
                foreach (SerialPortInterface serial in _serialPorts)
                {
                    if (!serial.IsOpen())
                    {
                        serial.Open();
                    }

                    if (!serial.IsOpen())
                    {
                        return false;
                    }

                    serial.Send(data);
                }

                foreach (TCANopenMng canOpenMng in _CANOpenMngs)
                {
                    canOpenMng.WriteDomainAsync(targetNodeID, sdoTransferAddress, data);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends over CAN only, to the node given here rather than the targetNodeID field.
        /// </summary>
        public bool SendCAN(byte targetNodeID, byte[] data)
        {
            try
            {
                foreach (TCANopenMng canOpenMng in _CANOpenMngs)
                {
                    canOpenMng.WriteDomainAsync(targetNodeID, sdoTransferAddress, data);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool SendBLE(byte[] data)
        {
            try
            {
                foreach (SerialPortInterface serial in _serialPorts)
                {
                    if (!serial.IsOpen())
                    {
                        serial.Open();
                    }

                    if (!serial.IsOpen())
                    {
                        return false;
                    }

                    serial.Send(data);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Forwards serial data to DataReceived with channel id 0.
        /// </summary>
        private void _dataReceivedSerial(object sender, SerialPortEventArgs e)
        {
            if (DataReceived != null)
            {
                ChannelEventArgs args = new ChannelEventArgs(e.ReceivedData, 0); //Channel NodeID
                DataReceived(args);
            }
        }

        /// <summary>
        /// Refuses incoming InOpSdoRequest requests with SDO_GeneralError and accepts
        /// InOpSdoUpRequest requests with Ok. Other request types are left as they arrive.
        /// </summary>
        public void OnProcessRemoteRequest(TCANopenMng.TCANrequest req)
        {
            if (req.RequestType == (TCANopenMng.RequestTypes)TCANopenMng.eRequestTypes.InOpSdoRequest)
            {
                req.ReturnCodeE = TCANopenMng.ReturnCodes.SDO_GeneralError;
                return;
            }
            if (req.RequestType == (TCANopenMng.RequestTypes)TCANopenMng.eRequestTypes.InOpSdoUpRequest)
            {
                req.ReturnCodeE = TCANopenMng.ReturnCodes.Ok;
                return;
            }
        }

        /// <summary>
        /// Only a successful InOpSdoUpRequest raises DataReceived, passing the request's data with
        /// channel id 10.
        /// </summary>
        public void OnRemoteRequestCompleted(TCANopenMng.TCANrequest req)
        {
            if (req.RequestType == (TCANopenMng.RequestTypes)TCANopenMng.eRequestTypes.InOpSdoUpRequest && req.ReturnCode == (int)TCANopenMng.ReturnCodes.Ok)
            {
                if (DataReceived != null)
                {
                    ChannelEventArgs args = new ChannelEventArgs(req.Data, 10); //Channell
                    DataReceived(args);
                }
            }
        }


        /// <summary>
        /// Starts from the default manager's NodeID and sets bit 0x80 if any serial port is listed.
        /// It then takes the last listed manager's NodeID, which overrides that bit. For example,
        /// with NodeID 5 and only a serial port the result is 0x85; adding a manager with NodeID 5
        /// gives 5.
        /// </summary>
        public byte GetRPCLocaleID()
        {
            var nodeId = (byte)defaultCANOpenMng.NodeID;
            try
            {

                foreach (SerialPortInterface serial in _serialPorts)
                {
                    nodeId = (byte)(defaultCANOpenMng.NodeID | 0x80);
                }

                foreach (TCANopenMng canOpenMng in _CANOpenMngs)
                {
                    nodeId = (byte)(canOpenMng.NodeID);
                }
            }
            catch
            {

            }

            return nodeId;
        }

        /// <summary>
        /// Reads the default manager, regardless of which channels are listed.
        /// </summary>
        public byte GetLocalNodeID()
        {
            return (byte)defaultCANOpenMng.NodeID;
        }
    }
}
