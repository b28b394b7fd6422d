/*
 * Declares a callback taking a sender and SerialPortEventArgs, returning nothing.
 */
namespace SerialPortBLE
{
    public delegate void dataReceived(object sender, SerialPortEventArgs arg);
}
