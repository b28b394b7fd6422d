/*
 * Specializes RPCUtf8 by passing 20 to its base constructor, and adds nothing else.
 */
namespace RPC
{
    public class RPCString20 : RPCUtf8
    {
        public RPCString20() : base(20)
        {
        }
    }
}
