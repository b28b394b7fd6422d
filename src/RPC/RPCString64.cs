/*
 * Specializes RPCUtf8 by passing 64 to its base constructor, and adds nothing else.
 */
namespace RPC
{
    public class RPCString64 : RPCUtf8
    {
        public RPCString64() : base(64)
        {
        }
    }
}
