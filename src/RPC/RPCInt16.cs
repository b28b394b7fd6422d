/*
 * Two-byte signed field stored big-endian, high byte first.
 */
namespace RPC
{
    public class RPCInt16 : RPCField
    {
        public RPCInt16()
        {
            payload = new byte[2];
        }

        /// <summary>
        /// Only the low 16 bits are kept, so 70000 reads back as 4464.
        /// </summary>
        public void SetValue(int value)
        {
            payload[0] = (byte)((value >> (8 * 1)) & 0xFF);
            payload[1] = (byte)((value >> (8 * 0)) & 0xFF);
        }

        /// <summary>
        /// The bytes are combined as an int and then cast, so 0xFF 0xFE gives 65534 and then -2.
        /// </summary>
        public short GetValue()
        {
            return (short)(
                (payload[0] << (8 * 1)) +
                (payload[1] << (8 * 0)));
        }
        public override string GetStringValue()
        {
            return this.GetValue().ToString();
        }
    }
}
