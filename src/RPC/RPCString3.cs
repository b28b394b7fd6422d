/*
 * RPCUtf8 constructed with 3; GetByBasicType returns it for BasicType.String3.
 */
namespace RPC
{
    public class RPCString3 : RPCUtf8
    {
        public RPCString3() : base(3)
        {

        }
    }
}
