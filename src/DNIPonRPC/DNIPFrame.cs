/*
 * Holds one frame as plain serializable fields: start and end marker bytes, a check value, and a
 * nested FrameData record with the control byte, frame number, size and payload. Both constructors
 * preset every marker from the DNIPonRPC constants. They differ only in whether the payload starts
 * empty or as a copy of the given array.
 */
namespace DNIPonRPC
{
    [System.Serializable]
    public class DNIPFrame
    {
        public byte dleStart;           // 00h 0dle0h
        public byte sof;                // 01h char
        public FrameData data;      
        public int fc;              // variable -2
        public byte dleStop;            // variable -1 0dle0h
        public byte eof;                // variable eof char

        public DNIPFrame()
        {
            dleStart = DNIPonRPC.DLE;
            sof = DNIPonRPC.SOF;
            data = new FrameData();
            fc = DNIPonRPC.FC;
            dleStop = DNIPonRPC.DLE;
            eof = DNIPonRPC.EOF;
        }

        public DNIPFrame(byte[] message)
        {
            dleStart = DNIPonRPC.DLE;
            sof = DNIPonRPC.SOF;
            // A null message throws here, since FrameData reads its Length.
            data = new FrameData(message);
            fc = DNIPonRPC.FC;
            dleStop = DNIPonRPC.DLE;
            eof = DNIPonRPC.EOF;
        }

        public class FrameData
        {
            // For RPC massages 0x02 (insted 0x03 STA and 0x04 CMD) and 0x11 (Frame no.)
            public byte control;       
            public byte frameNo;     
            public int size;            // Size of the message

            /// <summary>
            /// actual message
            /// </summary>
            public byte[] message;

            public FrameData()
            {
                control = DNIPonRPC.RPC;
                frameNo = DNIPonRPC.FF;
                size = 0;
                message = new byte[size];
            }
            
            public FrameData(byte[] message)
            {
                control = DNIPonRPC.RPC;
                frameNo = DNIPonRPC.FF;
                size = message.Length;
                this.message = new byte[size];
                // Copying keeps the frame apart from later changes to the caller's array, and size
                // always equals the copy's length.
                System.Array.Copy(message, this.message, size);
            }
        }
    }
}
