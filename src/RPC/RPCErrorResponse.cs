using System.Collections.Generic;
namespace RPC
{
    //Error response is decided by "fillter type" in RPC , reference to VLT_RPC
    //in normal event, the value of "Error code" 1 , In this case this class can be used. 
    public class RPCErrorResponse : RPCBasic
    {
        /// <summary>
        /// A single error byte is the whole payload.
        /// </summary>
        public RPCUInt8 errorId;

        public RPCErrorResponse()
        {
            errorId = new RPCUInt8();
        }

        /// <summary>
        /// Returns false only when the buffer cannot supply the error byte.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {
            if (false == errorId.SetPayload(ref in_payload))
            {
                return false;
            }
            return true;
        }
        public override byte[] GetPayload()
        {
            List<byte> bytePayload = new List<byte>();
            bytePayload.AddRange(errorId.GetPayload());
            return bytePayload.ToArray();
        }
    }
}
