/*
 * Specializes RPCUtf8 by passing 16 to its base constructor, and adds nothing else.
 */
namespace RPC
{
    public class RPCString16 : RPCUtf8
    {
        public RPCString16() : base(16)
        {
        }
    }
}
