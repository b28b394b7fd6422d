/*
 * Request and response bodies for setting a device id. The request carries one RPCUInt16 deviceId
 * and the response one RPCUInt8 state. Each SetPayload reads its field from the front of the
 * shared buffer and returns false if it cannot. Each GetPayload writes the same field back, so the
 * bytes round-trip.
 */
using System.Collections.Generic;


namespace RPC
{
    public class RPCSetDeviceIdResponse : RPCBasic
    {
        public RPCUInt8 state;
        public RPCSetDeviceIdResponse()
        {
            state = new RPCUInt8();
        }

        override public bool SetPayload(ref byte[] in_payload)
        {
            if (!state.SetPayload(ref in_payload)) return false;
            return true;
        }

        override public byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();
            payload.AddRange(state.GetPayload());
            return payload.ToArray();
        }
    }

    public class RPCSetDeviceIdRequest : RPCBasic
    {
        public RPCUInt16 deviceId;
        public RPCSetDeviceIdRequest()
        {
            deviceId = new RPCUInt16();
        }

        override public bool SetPayload(ref byte[] in_payload)
        {
            if (!deviceId.SetPayload(ref in_payload)) return false;
            return true;
        }

        override public byte[] GetPayload()
        {
            List<byte> payload = new List<byte>();
            payload.AddRange(deviceId.GetPayload());
            return payload.ToArray();
        }
    }
}
