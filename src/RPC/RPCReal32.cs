/*
 * Stores a single-precision float as four payload bytes in the reverse of the host's BitConverter
 * order, which is big-endian on a little-endian machine.
 */
using System;

namespace RPC
{
    public class RPCReal32 : RPCField
    {
        public RPCReal32() : base()
        {
            payload = new byte[4];
        }

        public void SetValue(float value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Array.Reverse(bytes);
            this.payload = bytes;
        }

        public float GetValue()
        {
            // Cloned first so that reversing does not alter the stored payload.
            byte[] bytes = (byte[])this.payload.Clone();
            Array.Reverse(bytes);
            return BitConverter.ToSingle(bytes, 0);
        }

        public override string GetStringValue()
        {
            return this.GetValue().ToString();
        }
    }
}
