/*
 * Holds a sample rate as an unsigned mantissa x and a signed exponent y. On the wire y comes
 * before x in both methods, although x is declared first; keep the two methods in that order.
 */
using System.Collections.Generic;

namespace RPC
{
    public class RPCSampleRate : RPCBasic
    {
        public RPCUInt8 x;
        public RPCInt8 y;

        public RPCSampleRate() : base()
        {
            x = new RPCUInt8();
            y = new RPCInt8();
        }

        public override bool SetPayload(ref byte[] in_payload)
        {
            if (!y.SetPayload(ref in_payload)) return false;
            if (!x.SetPayload(ref in_payload)) return false;
            
            return true;
        }

        public override byte[] GetPayload()
        {
            List<byte> buff = new List<byte>();
            buff.AddRange(y.GetPayload());
            buff.AddRange(x.GetPayload());
            
            return buff.ToArray();
        }
    }
}
