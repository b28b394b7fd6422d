/*
 * Declares a callback taking one ChannelEventArgs and returning nothing.
 */
namespace RPCCommunication
{
    public delegate void dataReceived(ChannelEventArgs arg);
}
