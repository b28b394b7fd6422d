/*
 * Eight-byte signed field stored big-endian, most significant byte first.
 */
namespace RPC
{
    public class RPCInt64 : RPCField
    {
        public RPCInt64()
        {
            payload = new byte[8];
        }

        /// <summary>
        /// Takes an int widened with sign extension, so -1 fills all eight bytes with 0xFF; only
        /// values in int range can be written this way.
        /// </summary>
        public void SetValue(int value)
        {
            long longValue = value;
            payload[0] = (byte)((longValue >> (8 * 7)) & 0xFF);
            payload[1] = (byte)((longValue >> (8 * 6)) & 0xFF);
            payload[2] = (byte)((longValue >> (8 * 5)) & 0xFF);
            payload[3] = (byte)((longValue >> (8 * 4)) & 0xFF);
            payload[4] = (byte)((longValue >> (8 * 3)) & 0xFF);
            payload[5] = (byte)((longValue >> (8 * 2)) & 0xFF);
            payload[6] = (byte)((longValue >> (8 * 1)) & 0xFF);
            payload[7] = (byte)((longValue >> (8 * 0)) & 0xFF);
        }

        /// <summary>
        /// Each byte is cast to long before shifting. An int shift count is taken mod 32, so
        /// without the cast byte 0 would move only 24 bits. Eight 0xFF bytes read back as -1.
        /// </summary>
        public long GetValue()
        {
            return
                ((long)payload[0] << (8 * 7)) +
                ((long)payload[1] << (8 * 6)) +
                ((long)payload[2] << (8 * 5)) +
                ((long)payload[3] << (8 * 4)) +
                ((long)payload[4] << (8 * 3)) +
                ((long)payload[5] << (8 * 2)) +
                ((long)payload[6] << (8 * 1)) +
                ((long)payload[7] << (8 * 0));
        }
        public override string GetStringValue()
        {
            return this.GetValue().ToString();
        }
    }
}
