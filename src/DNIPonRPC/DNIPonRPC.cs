/*
 * Builds and parses framed messages. AddDNIPtoRPC writes DLE SOF, a control byte, a frame number,
 * a two-byte big-endian length, the payload and a CRC, then DLE EOF, doubling every DLE inside the
 * length, payload and CRC. extractValidDNIPMessage walks a received buffer through search, data,
 * end and validate states to undo that doubling and check the length. For RPC frames it also
 * checks the CRC and, on success, shrinks the caller's buffer to the payload. Both sides compute
 * the CRC with CalculateCRC over the unescaped control, frame number, length and payload.
 */
using System;

namespace DNIPonRPC
{
    public class DNIPonRPC
    {

        public const byte DLE = 0x10;
        public const byte SOF = 0x1F;
        public const byte EOF = 0x17;
        public const byte RPC = 0x02;
        public const byte STA = 0x03;
        public const byte CMD = 0x04;
        public const byte ACK = 0x06;
        public const byte FF = 0x11;
        public const int FC = 0xFFFF;

        /// <summary>
        /// Results of extractValidDNIPMessage: the control byte of the frame found, 0 for none.
        /// </summary>
        public static class DNIPonRPC_PACKET_STATUS
        {
            public const byte PACKET_RPC = RPC;
            public const byte PACKET_CMD = CMD;
            public const byte PACKET_SW_VERSION = STA;
        }

        public short MinDnipLength
        {
            get { return minDnipLength; }
            private set { minDnipLength = value; }
        }

        /// <summary>
        /// extractValidDNIPMessage returns 0 without scanning for any buffer shorter than this many
        /// bytes.
        /// </summary>
        private short minDnipLength = 11;

        /// <summary>
        /// Index just past the end marker of the frame that extractValidDNIPMessage last found.
        /// </summary>
        public int FrameEnd { get; private set; }

        /// <summary>
        /// Smallest payload, after the two length bytes, that extractValidDNIPMessage accepts in an
        /// RPC frame; CMD and STA frames have no such floor.
        /// </summary>
        const short  minRpcLength = 6;
        public byte[] AddDNIPtoRPC(byte[] RPCdata)
        {
            int index = 0;
            byte[] crcByteArray = new byte[2];

            // Worst case every payload byte is doubled, plus 14: 4 for the markers, 2 for the
            // header, 4 for an escaped length and 4 for an escaped CRC; the spare room is trimmed
            // at the end.
            byte[] buffer = new byte[RPCdata.Length * 2 + 14];

            buffer[index++] = DLE; // DLE
            buffer[index++] = SOF; // SOF
            // Frames built here always carry the RPC control byte and the FF frame number; neither
            // equals DLE, so neither needs doubling.
            buffer[index++] = RPC; // RPC control char
            buffer[index++] = FF;

            // A length byte equal to DLE is doubled like payload bytes; e.g. a 4096-byte payload
            // has high length byte 0x10, written twice.
            if ((byte)(RPCdata.Length >> 8) == DLE)
            {
                buffer[index++] = DLE;
            }
            buffer[index++] = (byte)(RPCdata.Length >> 8);  // Length

            // E.g. a 16-byte payload has length 0x00 0x10 and goes out as 0x00 0x10 0x10.
            if ((byte)RPCdata.Length == DLE)
            {
                buffer[index++] = DLE;
            }
            buffer[index++] = (byte)RPCdata.Length;

            for (int i = 0; i < RPCdata.Length; i++)
            {
                // E.g. payload {0x10, 0xAB} goes out as 0x10 0x10 0xAB, so the receiver reads the
                // pair as one data byte rather than a marker.
                if (RPCdata[i] == DLE)
                {
                    buffer[index++] = RPCdata[i];

                }
                buffer[index++] =RPCdata[i];
               
            }
            
            // The CRC covers the unescaped bytes, not the doubled ones written above;
            // extractValidDNIPMessage rebuilds this same layout before checking.
            byte[] crcData = new byte[RPCdata.Length + 4];
            crcData[0] = RPC;
            crcData[1] = FF;
            crcData[2] = (byte)(RPCdata.Length >> 8);
            crcData[3] = (byte)RPCdata.Length;
            Array.Copy(RPCdata, RPCdata.GetLowerBound(0), crcData, 4, RPCdata.Length);

            ushort calculatedCrc = CalculateCRC(crcData);
           
            // High byte first, each doubled if it equals DLE, matching how the receiver reads the
            // CRC back from just before DLE EOF.
            crcByteArray[0] = (byte)(calculatedCrc >> 8);
            crcByteArray[1] = (byte)calculatedCrc;

            for (int i = 0; i < crcByteArray.Length; i++)
            {
                if (crcByteArray[i] == DLE)
                {
                    buffer[index++] = crcByteArray[i];
                }
                buffer[index++] = crcByteArray[i];
            }
            buffer[index++] = DLE; // DLE
            buffer[index++] = EOF;

            // Drops the unused tail of the worst-case buffer so the result is exactly the frame.
            Array.Resize(ref buffer, index);

            return buffer;

        }



        //reads valid DNIP messages
        public byte extractValidDNIPMessage(ref byte[] DNIPdata) {

            // Stays 0 unless a frame passes VALIDATE, so 0 means nothing usable was found.
            byte dataType = 0;

            const byte SEARCH = 0x00;
            const byte DATA = 0x01;
            const byte END = 0x02;
            const byte VALIDATE = 0x03;

            // DLE_locate marks the opening DLE, used to read the control byte and frame number
            // back raw; EOF_locate marks the DLE before EOF, used to find the CRC.
            int DLE_locate = 0;
            int EOF_locate = 0;
            byte  temp_dataType = 0;

            int received_length = DNIPdata.Length;

            // Sized to the whole input, which bounds the unescaped content collected into it.
            byte[] validData = new byte[received_length];
            int validDataIndex= 0;

            if (received_length >= minDnipLength)
            {

                byte operation = 0;

                // Stops one short of the end because SEARCH and DATA read the byte after i.
                for (int i = 0; i < DNIPdata.Length - 1; i++)
                {
                    switch (operation)
                    {
                        case SEARCH:
                            // A DLE SOF pair may appear anywhere, so bytes before a frame are
                            // skipped; only the first such pair is used.
                            if (DNIPdata[i] == DLE && DNIPdata[i + 1] == SOF && i + 2 < DNIPdata.Length)
                            {
                                if (DNIPdata[i + 2] == RPC || DNIPdata[i + 2] == CMD || DNIPdata[i + 2] == STA)
                                {
                                    DLE_locate = i;
                                    operation = DATA;

                                    temp_dataType = DNIPdata[i + 2];
                                    // Jumps to the frame number; the loop increment then puts i on
                                    // the first length byte. The two length bytes are collected
                                    // with the payload, DLE unescaped, ahead of it in validData.
                                    i = i + 3; // length starts after 4 bytes of preamble
                                    break;
                                }
                                else
                                {
                                    // An unknown control byte after DLE SOF ends the scan at once,
                                    // with i past the end, so the method returns 0.
                                    operation = 0xFF;
                                    i = DNIPdata.Length;
                                    break;
                                }
                            }
                            else
                                break;
                        // Collects the length, payload and CRC unescaped into validData; the frame
                        // number byte was jumped over and is not stored.
                        case DATA:
                            if (DNIPdata[i] == DLE && DNIPdata[i + 1] == DLE)
                                {
                                    i++;
                                    validData[validDataIndex++] = DNIPdata[i];
                                    break;
                                }
                            else if (DNIPdata[i] == DLE && DNIPdata[i + 1] == EOF)
                            {
                                // On abort the default case keeps running to the end of the loop
                                // and leaves the result 0.
                                if (validDataIndex < 2)
                                {
                                    // Too short to hold the CRC
                                    operation = 0xFF;
                                    break;
                                }
                                EOF_locate = i;
                                // Set only here, and before any check passes, so a call that never
                                // reaches DLE EOF leaves FrameEnd from an earlier call.
                                FrameEnd = i + 2;
                                operation = END;
                               //i skip EOF
                                i--;
                                // The step back makes the next iteration see this same DLE in the
                                // END state; dropping the last two collected bytes removes the
                                // CRC, leaving the length plus payload.
                                validDataIndex -= 2; //skipping CRC
                                break;
                            }
                            else
                            {
                                validData[validDataIndex++] = DNIPdata[i];
                                break;
                            }
                        case END:
                            // Length is big-endian in the first two collected bytes; e.g. 0x00
                            // 0x05 means five payload bytes after them.
                            if ((validData[1] + ((int)validData[0] << 8)) == validDataIndex - 2)
                            {
                                // E.g. an RPC frame declaring and holding 5 payload bytes still
                                // fails here, since 5 is below minRpcLength.
                                if ((temp_dataType == RPC) && (validDataIndex - 2 < minRpcLength))
                                {
                                    // Invalid RPC message
                                    operation = 0xFF;
                                    break;
                                }
                                operation = VALIDATE;

                                // The step back plus the loop increment handle END and VALIDATE
                                // without using up a byte.
                                i--;
                                break;
                            }
                            else
                            {
                                operation = 0xFF;
                                break;
                            }
                           
                        case VALIDATE:
                            // Only RPC frames are CRC-checked and trimmed; CMD and STA frames
                            // return their control byte with the buffer left as received.
                            if (temp_dataType == RPC)
                            {
                                Array.Resize(ref validData, validDataIndex);
                                
                                // Control and frame number, then the length and the payload.
                                byte[] CRCdata = new byte[validDataIndex + 2];
                                // The control byte and frame number are taken raw from two bytes
                                // after the opening DLE, since DATA never stored them.
                                Array.Copy(DNIPdata, DLE_locate + 2, CRCdata, 0, 2);
                                Array.Copy(validData, validData.GetLowerBound(0), CRCdata, 2, validDataIndex);

                                ushort CRC = 0;

                                int skipped;

                                // Reads the CRC backwards from the closing DLE. E.g. CRC 0x3410
                                // sent as 0x34 0x10 0x10: one step back gives 0x10, which is DLE,
                                // so one extra step lands on the first 0x10 (low byte), and the
                                // next step reaches 0x34 (high byte).
                                skipped = EOF_locate - 1;
                                if (DNIPdata[skipped] == DLE)
                                    skipped--;
                                CRC += DNIPdata[skipped];

                                skipped--;
                                if (DNIPdata[skipped] == DLE)
                                    skipped--;
                                CRC += (ushort)(DNIPdata[skipped] << 8);

                                // Check crc
                                if (CalculateCRC(CRCdata) == CRC)
                                {
                                    // On a match the payload, past the two length bytes, moves to
                                    // the front of the caller's array, and the resize leaves the
                                    // caller's reference on a new array holding only the payload.
                                    dataType = temp_dataType;
                                    Array.Copy(validData, 2, DNIPdata, 0, validDataIndex - 2);
                                    Array.Resize(ref DNIPdata, validDataIndex - 2);
                                }
                                else
                                    dataType = 0;
                            }
                            else
                            { //if  dataType == CMD  dataType == STA
                                dataType = temp_dataType;
                            }
                            break;
                        // Reached in the abort state 0xFF and keeps the result 0 for the remaining
                        // iterations.
                        default:
                            dataType = 0;
                            break;
                    }
                }
            }

            return dataType;
        }

        /// <summary>
        /// CRC algorithm
        /// </summary>
        /// <param name="message">Message data for calculation.</param>
        /// <returns>CRC</returns>
        public ushort CalculateCRC(byte[] message)
        {
            // Starting from zero, with UpdateCRC this is CRC-16 with polynomial 0x1021 processed
            // high bit first, the variant known as XMODEM.
            ushort crc = 0;

            for (int i = 0; i < message.Length; i++)
                crc = UpdateCRC(message[i], crc);
            return crc;
        }

        static ushort UpdateCRC(byte cData, ushort wCRC)
        {
            // Swaps the two bytes so the old high byte, now low, combines with the new data byte.
            wCRC = (ushort)((wCRC >> 8) | (wCRC << 8));
            wCRC ^= cData;
            // These three lines apply the polynomial without a table: the shift right by 4 folds
            // the high nibble back, and the shifts by 12 and 5 follow the x^12 and x^5 terms of
            // 0x1021.
            wCRC ^= (ushort)((wCRC & 0xff) >> 4);
            // Shifting by 8 then 4 equals a shift by 12 once the result is truncated to 16 bits.
            wCRC ^= (ushort)((wCRC << 8) << 4);
            wCRC ^= (ushort)((wCRC & 0xff) << 4 << 1);

            return wCRC;
        }

    }

}
