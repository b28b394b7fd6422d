/*
 * Holds the service request command that heads an application message, read from and written to a
 * byte buffer through that single field.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCApplicationHeader : RPCBasic
    {
        public RPCUInt8 serviceRequestCommand;

        public RPCApplicationHeader()
        {
            serviceRequestCommand = new RPCUInt8();
        }

        /// <summary>
        /// Fails exactly when the command field fails, so a caller can stop parsing the rest of the
        /// message at that point.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {
            if (false == serviceRequestCommand.SetPayload(ref in_payload))
            {
                return false;
            }
            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> bytePayload = new List<byte>();
            bytePayload.AddRange(serviceRequestCommand.GetPayload());
            return bytePayload.ToArray();
        }
    }
}
