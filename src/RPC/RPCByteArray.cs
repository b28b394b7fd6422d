/*
 * Wraps a byte array whose length is fixed when constructed. SetValue copies at most that many
 * bytes, and GetStringValue gives hex pairs, e.g. {0x1A, 0x2B} becomes "1A-2B".
 */
using System.Linq;
namespace RPC
{
    public class RPCByteArray : RPCField
    {
        public RPCByteArray(short len = 0)
        {
            payload = new byte[len];
        }
        public void SetValue(byte[] value)
        {
            for (short i = 0; (i < payload.Count()) && (i < value.Count()); i++)
            {
                payload[i] = value[i];
            }
        }
        public byte[] GetValue()
        {
            return payload;
        }
        public override string GetStringValue()
        {
            return System.BitConverter.ToString(payload);
        }

    }
}
