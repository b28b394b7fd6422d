/*
 * Specializes RPCUtf8 by passing 8 to its base constructor, and adds nothing else.
 */
namespace RPC
{
    public class RPCString8 : RPCUtf8
    {
        public RPCString8() : base(8)
        {
        }
    }
}
