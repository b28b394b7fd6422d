/*
 * Adds nothing to RPCUInt32 and encodes exactly like that type.
 */
namespace RPC
{
    public class RPCLocalWinterTime : RPCUInt32
    {

    }
}
