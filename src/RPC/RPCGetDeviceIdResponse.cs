/*
 * Decodes and encodes the reply that carries a device id followed by a state value. Both are read
 * in that order from one buffer passed by reference and written back in the same order.
 */
using System.Collections.Generic;
using System.Linq;

namespace RPC
{
    public class RPCGetDeviceIdResponse : RPCBasic
    {
        public RPCUInt16 deviceId;
        public RPCUInt8 state;

        public RPCGetDeviceIdResponse()
        {
            deviceId = new RPCUInt16();
            state = new RPCUInt8();
        }

        /// <summary>
        /// Stops at the first field that fails, so deviceId may already hold a value when reading
        /// state returns false.
        /// </summary>
        public override bool SetPayload(ref byte[] in_payload)
        {
            if(!deviceId.SetPayload(ref in_payload))
                return false;
            if (!state.SetPayload(ref in_payload))
                return false;

            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();

            payload.AddRange(deviceId.GetPayload());
            payload.AddRange(state.GetPayload());

            return payload.ToArray();
        }

    }
}
