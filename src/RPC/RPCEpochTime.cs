/*
 * Adds nothing to RPCUInt32, so it encodes and decodes exactly like that type.
 */
namespace RPC
{
    public class RPCEpochTime : RPCUInt32
    {

    }
}
