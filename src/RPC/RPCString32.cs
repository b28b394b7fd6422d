/*
 * Specializes RPCUtf8 by passing 32 to its base constructor, and adds nothing else.
 */
namespace RPC
{
    public class RPCString32: RPCUtf8 {
        public RPCString32() : base(32)
        {
        }
    }
}
