namespace RPC
{
    /// <summary>
    /// Base for message types: SetPayload parses from the front of the buffer and consumes what it
    /// reads; GetPayload serializes fields in the same order.
    /// </summary>
    public abstract class RPCBasic
    {
        //this must be implemented by all datatypes
        // this method will get the correct payload from the given buffer and remove the payload from the given buffer
        public abstract bool SetPayload(ref byte[] in_payload);

        public abstract byte[] GetPayload();
    }
}
