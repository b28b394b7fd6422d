using System;

namespace SerialPortBLE
{
    /// <summary>
    /// Carries one complete frame's bytes, as returned after frame extraction, to DataReceived
    /// subscribers.
    /// </summary>
    public class SerialPortEventArgs : EventArgs
    {
        /// <summary>
        /// Event detection sends an event that contains this byte array
        /// </summary>
        public byte[] ReceivedData { get; private set; }
        /// <summary>
        /// Signal detection providing this function byte array
        /// </summary>
        /// <param name="data">Stable detection signal</param>
        public SerialPortEventArgs(byte[] data)
        {
            // The array is stored as given, so a caller that keeps and changes it changes what
            // subscribers see.
            ReceivedData = data;
        }
    }
}
