using RPC;
using System;
using System.IO.Ports;
using System.Linq;
using System.Collections.Generic;

namespace SerialPortBLE
{
    public class SerialPortInterface
    {
        /// <summary>
        /// These defaults are only copied into the port by Open, so changes made after Open have no
        /// effect until it is called again.
        /// </summary>
        private int baudRate = 115200;
        private int dataBits = 8;
        private Handshake handshake;
        private Parity parity;
        private string portName = "COM1";
        private StopBits stopBits = StopBits.One;

        /// <summary>
        /// One SerialPort instance is reused across Open and Close calls.
        /// </summary>
        private SerialPort serialPort = new SerialPort();

        private bool debugEnabled = false;

        public event dataReceived DataReceived;

        /// <summary>
        /// Used both as the driver read and write buffer size and as the limit above which unframed
        /// buffered input is thrown away.
        /// </summary>
        private int readBufferSize = 1024;

        /// <summary>
        /// Serial interface frame system byte list
        /// </summary>
        private List<byte[]> ListByteArray = new List<byte[]>();

        // DNIP component
        private DNIPonRPC.DNIPonRPC dnipValidator = new DNIPonRPC.DNIPonRPC();

        /// <summary>
        /// In order to make this communication interface more flexible, you can also configure each parameter separately
        /// </summary>
        public int BaudRate
        {
            get { return baudRate; }
            set { baudRate = value; }
        }

        /// <summary>
        /// In order to make this communication interface more flexible, you can also configure each parameter separately
        /// </summary>
        public int DataBits
        {
            get { return dataBits; }
            set { dataBits = value; }
        }

        /// <summary>
        /// In order to make this communication interface more flexible, you can also configure each parameter separately
        /// </summary>
        public Handshake Handshake
        {
            get { return handshake; }
            set { handshake = value; }
        }

        /// <summary>
        /// In order to make this communication interface more flexible, you can also configure each parameter separately
        /// </summary>
        public Parity Parity
        {
            get { return parity; }
            set { parity = value; }
        }

        /// <summary>
        /// In order to make this communication interface more flexible, you can also configure each parameter separately
        /// </summary>
        public string PortName
        {
            get { return portName; }
            set { portName = value; }
        }

        /// <summary>
        /// In order to make this communication interface more flexible, you can also configure each parameter separately
        /// </summary>
        public StopBits StopBits
        {
            get { return stopBits; }
            set { stopBits = value; }
        }

        public int ReadBufferSize { get => readBufferSize; set => readBufferSize = value; }

        /// <summary>
        /// Serializes writes with receive handling, so a send never interleaves with decoding of
        /// the shared buffer.
        /// </summary>
        private object SerialDataEventLock = new object();

        private void Debug(string text)
        {
            if (debugEnabled)
                Console.WriteLine(text);
        }

        public void SetDebugEnabled(bool debugEnabled)
        {
            this.debugEnabled = debugEnabled;
        }

        /// <summary>
        /// Serial port communication interface initialization operation
        /// </summary>
        /// <returns>Returns whether initialization is successful</returns>
        public bool Open()
        {
            try
            {
                // Drops leftover partial input so a new session never completes a frame with bytes
                // from the previous one.
                this.ListByteArray.Clear();

                serialPort.BaudRate = this.baudRate;

                serialPort.DataBits = this.dataBits;
                serialPort.Handshake = this.handshake;
                serialPort.Parity = this.parity;
                serialPort.PortName = this.portName;
                serialPort.StopBits = this.stopBits;
                serialPort.ReadBufferSize = readBufferSize;

                // If the data receiving event triggers, the serial port stream will be decoded once.
                // Handlers left from an earlier Open are removed first, so each is attached once.
                serialPort.DataReceived -= new SerialDataReceivedEventHandler(_serialPort_DataReceived);
                serialPort.DataReceived += new SerialDataReceivedEventHandler(_serialPort_DataReceived);

                // If the received byte reaches this threshold, an event is triggered
                // The value setting here is better greater than 0, 0 is likely to cause event chimney
                serialPort.ReceivedBytesThreshold = 1;

                // If an error is received, an event is triggered
                serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(_serialPort_handleError);
                serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(_serialPort_handleError);

                // Write buffer size is tied to the read buffer size, so changing ReadBufferSize
                // changes both.
                serialPort.WriteBufferSize = this.readBufferSize;

                serialPort.ReadTimeout = 500;
                serialPort.WriteTimeout = 500;

                // Turn on the serial port
                serialPort.Open();
            }
            catch { return false; }
            // DTR and RTS are set after opening and their failures are ignored, so Open still
            // returns true when the driver rejects them.
            try
            {
                // Open Dtr signal
                serialPort.DtrEnable = true;
            }
            catch { }
            try
            {
                // Open Rts transmit signal
                serialPort.RtsEnable = true;
            }
            catch { }
            return true;
        }
        private void _serialPort_handleError(object sender, SerialErrorReceivedEventArgs e)
        {
            Debug("| Error: " + Enum.GetName(e.EventType.GetType(), e.EventType) + " | ");
        }

        /// <summary>
        /// Serial port exit operation
        /// </summary>
        public void Close()
        {
            // The buffer is cleared before the port closes, so bytes still pending in a partial
            // frame are lost. The lock keeps the clear out of a receive in progress.
            lock (SerialDataEventLock)
                this.ListByteArray.Clear();

            Debug("Closing Serial Port");

            if (serialPort.IsOpen)
            {
                // Removing a new delegate instance works because delegates for the same method and
                // target compare equal.
                serialPort.DataReceived -= new SerialDataReceivedEventHandler(_serialPort_DataReceived);
                serialPort.Close();
            }
        }

        public bool IsOpen()
        {
            try
            {
                return serialPort.IsOpen;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Byte array sending operation
        /// </summary>
        /// <param name="data">Meaning of data byte array</param>
        /// <returns>Return whether to send</returns>
        public bool Send(byte[] data)
        {
            // Returns false on any exception, including a write timeout after 500 ms.
            try
            {
                lock (SerialDataEventLock)
                {
                    Debug("<---- Outgoing RPC : " + BitConverter.ToString(data, 0, data.Length));

                    // The caller passes the bare payload; the transport frame is added here before
                    // writing.
                    byte[] DNIPRPC = dnipValidator.AddDNIPtoRPC(data);

                    serialPort.Write(DNIPRPC, 0, DNIPRPC.Length);
                    Debug(serialPort.PortName + " write : " + BitConverter.ToString(DNIPRPC, 0, DNIPRPC.Length));
                }
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// String sending operation
        /// </summary>
        /// <param name="data">Data character string</param>
        /// <returns>Return whether to send</returns>
        public bool Send(string data)
        {
            try
            {
                serialPort.Write(data);
            }
            catch { return false; }
            return true;
        }

        private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the SerialPort worker thread; the lock means DataReceived subscribers are
            // invoked while the lock is held and on that thread.
            lock (SerialDataEventLock)
            {
                // Reads only what is already available; a later event delivers the rest of a
                // frame.
                int BytesToRead = serialPort.BytesToRead;

                byte[] received = new byte[BytesToRead];

                serialPort.Read(received, 0, BytesToRead);

                decodeSerialStream(received);
            }
        }

        private void decodeSerialStream(byte[] received)
        {
            ListByteArray.Add(received);

            // Flattens all buffered chunks, e.g. chunks of 3 and 5 bytes give 8 bytes scanned for
            // a frame.
            byte[] tempData = ListByteArray.SelectMany(a => a).ToArray();

            Debug(serialPort.PortName + " received : " + BitConverter.ToString(tempData, 0, tempData.Length));

            // tempData is passed by ref and after a match holds the extracted frame, not the whole
            // buffer.
            byte packetStatus = dnipValidator.extractValidDNIPMessage(ref tempData);

            if (packetStatus == DNIPonRPC.DNIPonRPC.DNIPonRPC_PACKET_STATUS.PACKET_RPC)
            {
                // After a frame is dispatched, the bytes that follow it stay buffered and are
                // decoded in turn, so a second frame arriving in the same burst is kept.
                byte[] rest = KeepBytesAfterFrame();

                Debug("----> RPC detected : " + BitConverter.ToString(tempData, 0, tempData.Length));

                SerialPortEventArgs e = new SerialPortEventArgs(tempData);

                DataReceived?.Invoke(this, e);

                if (rest.Length > 0)
                    decodeSerialStream(new byte[0]);
            }
            else if ((packetStatus == DNIPonRPC.DNIPonRPC.DNIPonRPC_PACKET_STATUS.PACKET_CMD)
                        || (packetStatus == DNIPonRPC.DNIPonRPC.DNIPonRPC_PACKET_STATUS.PACKET_SW_VERSION))
            {
                // Command and software-version frames are consumed and discarded without raising
                // an event; the bytes after them are kept as after an RPC frame.
                byte[] rest = KeepBytesAfterFrame();

                Debug("!!! DNIP CMD/STATUS detected and dropped");

                if (rest.Length > 0)
                    decodeSerialStream(new byte[0]);
            }
            // Assume that the very big byte is a problem
            else if (tempData.Length > readBufferSize)
            {
                // clear the list and discard the input buffer
                ListByteArray.Clear();
                serialPort.DiscardInBuffer();
            }
        }

        /// <summary>
        /// Drops the buffered bytes up to the end of the frame just found and keeps those after it.
        /// </summary>
        private byte[] KeepBytesAfterFrame()
        {
            byte[] rest = ListByteArray.SelectMany(a => a).Skip(dnipValidator.FrameEnd).ToArray();
            ListByteArray.Clear();
            ListByteArray.Add(rest);
            return rest;
        }

    }
}
