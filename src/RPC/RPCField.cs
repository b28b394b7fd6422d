/*
 * Base for fixed-width fields; each subclass sizes payload in its constructor.
 */
using System.Linq;

namespace RPC
{
    public abstract class RPCField : RPCBasic
    {
        public byte[] payload;

        /// <summary>
        /// Returns the live buffer, not a copy.
        /// </summary>
        public override byte[] GetPayload()
        {
            return payload;
        }

        /// <summary>
        /// Moves one byte per payload slot from the front of in_payload, rebinding the caller's
        /// array. If input runs short it returns false, keeping the bytes already copied and
        /// consumed.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {
            bool status = true;
            for (short i = 0; i < payload.Count(); i++)
            {
                if (in_payload.Count() == 0)
                {
                    status = false;
                    break;
                }
                payload[i] = in_payload[0];
                in_payload = in_payload.Skip(1).ToArray();
            }
            return status;
        }

        public abstract string GetStringValue();
    }
}
