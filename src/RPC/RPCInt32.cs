/*
 * Four-byte signed field stored big-endian, most significant byte first.
 */
namespace RPC
{
    public class RPCInt32 : RPCField
    {
        public RPCInt32()
        {
            payload = new byte[4];
        }

        public void SetValue(int value)
        {
            payload[0] = (byte)((value >> (8 * 3)) & 0xFF);
            payload[1] = (byte)((value >> (8 * 2)) & 0xFF);
            payload[2] = (byte)((value >> (8 * 1)) & 0xFF);
            payload[3] = (byte)((value >> (8 * 0)) & 0xFF);
        }

        /// <summary>
        /// A first byte of 0x80 or more, shifted by 24, sets the int sign bit, so FF FF FF FE reads
        /// back as -2. The shifted bytes never overlap, so the additions act like a bitwise OR.
        /// </summary>
        public int GetValue()
        {
            return
                (payload[0] << (8 * 3)) +
                (payload[1] << (8 * 2)) +
                (payload[2] << (8 * 1)) +
                (payload[3] << (8 * 0));
        }
        public override string GetStringValue()
        {
            return this.GetValue().ToString();
        }
    }
}
