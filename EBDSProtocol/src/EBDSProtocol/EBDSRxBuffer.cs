/*
 * Reassembles one EBDS frame from a byte stream using a state machine. Bytes before an STX are
 * dropped, the length byte sets how many data bytes follow, and then ETX and an XOR checksum close
 * the frame. PushByte is fed one byte at a time and returns true when the frame ends; only after
 * that are IsValid and GetData meaningful. On completion the state becomes END, which no case
 * handles, so further bytes are ignored and each frame needs a new instance.
 */
using EBDSprotocol.helpers;

namespace EBDSprotocol
{
    // Represents a buffer accepting a stream of bytes for which the complete packet should be extracted

    public class EBDSRxBuffer
    {
        private StatusBuffer status;

        private byte[] rxBuffer;

        private int ibuffer;

        private int packetLen;

        private bool validPacket;

        private byte[] rxData;

        public bool IsValid()
        {
            return this.validPacket;
        }

        public EBDSRxBuffer()
        {
            this.status = StatusBuffer.STX;
            this.rxBuffer = new byte[1024];
            this.ibuffer = 0;
            this.packetLen = 0;
            this.validPacket = false;
        }

        public bool PushByte(byte data)
        {
            bool completed = false;

            switch (this.status)
            {
                case StatusBuffer.STX:
                    if (data == 0x02)
                    {
                        this.validPacket = false;
                        completed = false;
                        this.rxBuffer[this.ibuffer++] = data;
                        this.status = StatusBuffer.LEN;
                    }
                    else
                    {
                        // skip garbage
                    }
                    break;

                case StatusBuffer.LEN:
                    this.rxBuffer[this.ibuffer++] = data;
                    this.packetLen = data;
                    this.status = StatusBuffer.DATA;
                    break;

                case StatusBuffer.DATA:
                    this.rxBuffer[this.ibuffer++] = data;
                    // ibuffer already points past the byte just written. With LEN 11, the switch
                    // to ETX happens once index 8 is written, so indices 2 to 8 hold LEN minus 4,
                    // which is 7 data bytes. At least one data byte is always taken, even when LEN
                    // is below 5.
                    if (this.ibuffer - 1 > this.packetLen - 4)
                        this.status = StatusBuffer.ETX;
                    break;

                case StatusBuffer.ETX:
                    this.rxBuffer[this.ibuffer++] = data;
                    // A wrong end marker ends the frame at once as invalid, without reading a
                    // checksum, and rxData is left unset.
                    if (data != 0x03)
                    {
                        completed = true;
                        this.validPacket = false;
                        this.status = StatusBuffer.END;
                    }
                    else
                    {
                        this.status = StatusBuffer.CHK; // expected status
                    }
                    break;

                case StatusBuffer.CHK:
                    this.rxBuffer[this.ibuffer++] = data;
                    // XOR runs over the length byte and the data, skipping STX, ETX and the
                    // checksum. With ibuffer at 11 that is 8 bytes starting at index 1, the same
                    // span EbdsPacket.ToEbdsPacket uses.
                    var calcChk = EbdsPacket.CalcCheckSum(this.rxBuffer, 1, this.ibuffer - 1 - 2);
                    this.validPacket = (calcChk == data);

                    this.rxData = new byte[this.ibuffer];
                    System.Buffer.BlockCopy(this.rxBuffer, 0, this.rxData, 0, this.ibuffer);
                    completed = true;
                    this.status = StatusBuffer.END;
                    break;
            }

            // Holds the write index on the last slot, so later bytes overwrite that slot instead
            // of running past the array.
            if (this.ibuffer >= this.rxBuffer.Length)
                this.ibuffer = this.rxBuffer.Length - 1; // stay on the last buffer position

            return completed;
        }

        public byte[] GetData()
        {
            return this.rxData;
        }
    }
}
