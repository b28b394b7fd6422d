/*
 * One-byte signed field. The cast keeps the bit pattern, so -1 is stored as 0xFF and 0xFF reads
 * back as -1.
 */
namespace RPC
{
    public class RPCInt8 : RPCField
    {
        public RPCInt8()
        {
            payload = new byte[1];
        }

        public void SetValue(sbyte value)
        {
            payload[0] = (byte)value;
        }

        public sbyte GetValue()
        {
            return (sbyte)payload[0];
        }
        public override string GetStringValue()
        {
            return this.GetValue().ToString();
        }
    }
}
