/*
 * Builds and inspects EBDS frames laid out as STX, total length, payload, ETX and checksum, where
 * the checksum is the XOR of the length byte and the payload.
 */
using System;

namespace EBDSprotocol.helpers
{
    public static class EbdsPacket
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;

        public static byte CalcCheckSum(byte[] data, int offset, int count)
        {
            byte sum = data[offset];
            // The sum starts from the first byte, so a count of 0 and a count of 1 both return
            // data[offset].
            for (int i = 1; i < count; ++i)
            {
                sum ^= data[offset + i];
            }

            return sum;
        }

        public static byte[] ToEbdsPacket(this byte[] data)
        {
            // Three payload bytes give a 7-byte frame: 02, 07, d0, d1, d2, 03, then the XOR of
            // bytes 1 to 4.
            var packetLen = data.Length + 4;
            var packet = new byte[packetLen];

            // copy data after header
            Buffer.BlockCopy(data, 0, packet, 2, data.Length);
            // write ebds header
            packet[0] = STX;            // ebds 
            // The length byte counts the whole frame, header and trailer included.
            packet[1] = (byte)packet.Length;// total packet length
            packet[packet.Length - 2] = ETX;

            byte ck = CalcCheckSum(packet, 1, packet.Length - 3);
            packet[packet.Length - 1] = ck;
            return packet;
        }

        public static string ToHexString(this byte[] data)
        {
            // A null array gives an empty string, and {0x02, 0xAB} gives "02AB".
            return data == null ? "" : BitConverter.ToString(data).Replace("-", "").ToUpper();
        }

        /// <summary>
        /// Index 0 is the control byte, whose upper nibble is compared with ctrl, and index 1 is
        /// the subtype, so rawdata needs at least two bytes.
        /// </summary>
        public static bool IsResponseType(this byte[] rawdata, MessageType ctrl, Subtypes subtype)
        {
            // check control match
            return (rawdata[0] & 0xF0) == (byte)ctrl && rawdata[1] == (byte)subtype;
        }
    }
}
