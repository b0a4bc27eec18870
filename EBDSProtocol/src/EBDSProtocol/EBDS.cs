/*
 * Drives a serial link to a device that uses EBDS framing. Open configures and opens the port,
 * SendData wraps a payload in a frame and writes it, and GetResponse reads bytes one at a time
 * into an EBDSRxBuffer until a frame completes, then returns its payload. All of them share the
 * single comPort field, so Open must succeed before sending or reading. After Close or a failed
 * Open the port is null, so SendData returns false and GetResponse logs an error and returns
 * false. Framing and checksum rules live in EbdsPacket and EBDSRxBuffer; this class only moves
 * bytes and strips the frame.
 */
using Fennerex.Components.Diagnostics;
using EBDSprotocol;
using EBDSprotocol.helpers;
using Helpers.Log;
using System;
using System.IO.Ports;
using System.Linq;

namespace EBDSProtocol
{
    /// <summary>
    /// EBDS- This class act as the driver between ezSuite UI and EBDS device using EBDS protocol
    /// All sending and reading all ebds methods transfer raw data based on EBDS protocol manual.
    /// </summary>

    public class EBDS
    {
        private byte[] rxBuffer = new byte[1024];

        private SerialPort comPort;

        /// <summary>
        /// Send traces are written at this level.
        /// </summary>
        private const Fennerex.Components.Diagnostics.LogLevel DEBUGLOGLEVEL = LogLevel.NONE;

        /// <summary>
        /// Opens the specified port.
        /// </summary>
        /// <param name="portname">The portname.</param>
        /// <returns></returns>
        public bool Open(string portname)
        {
            try
            {
                // Releasing any earlier port first lets Open be called again to switch to another
                // port.
                Close();

                comPort = new SerialPort();
                comPort.PortName = portname;
                // Settings are 9600 baud, 7 data bits, even parity, one stop bit and no handshake,
                // and reads and writes time out after 100 ms.
                comPort.BaudRate = 9600;
                comPort.Parity = Parity.Even;
                comPort.StopBits = StopBits.One;
                comPort.DataBits = 7;
                comPort.Handshake = Handshake.None;
                comPort.WriteTimeout = 100;
                comPort.ReadTimeout = 100;
                comPort.Open();
                // Bytes left in the driver buffers are dropped so the first GetResponse starts on
                // fresh data.
                comPort.DiscardInBuffer();
                comPort.DiscardOutBuffer();
            }
            catch (Exception e)
            {
                Helpers.Log.Log.WriteLine("Error opening port {0} error:{1}", portname, e.Message.ToString());
                // Close nulls comPort, so later SendData and GetResponse calls see no port.
                Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the port.
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            // Returns true when a port object existed, even if closing it threw, and false when
            // there was nothing to close.
            if (comPort != null)
            {
                try
                {
                    if (comPort.IsOpen)
                    {
                        comPort.Close();
                    }
                }
                catch
                {
                }

                comPort = null;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public bool SendData(byte[] data)
        {
            if (comPort != null)
            {
                // The frame adds 4 bytes around the payload: STX and length in front, ETX and
                // checksum behind.
                var packet = data.ToEbdsPacket();
                // The upper nibble of the first payload byte, at packet index 2, is shown as the
                // message type in the trace.
                Helpers.Log.Log.WriteLine(
                    DEBUGLOGLEVEL,
                    "SendData [ctrl={0}]: [{1}]",
                    ((MessageType)(packet[2] & 0xF0)).ToString(),
                    EbdsPacket.ToHexString(packet));

                // A write that exceeds WriteTimeout throws out of this method, because nothing
                // here catches it.
                comPort.Write(packet, 0, packet.Length);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the ebds packets from device and copies the payload to the returning data
        /// Returns true if response received - false if timeout
        /// </summary>
        /// <returns></returns>
        public bool GetResponse(out byte[] responseData)
        {
            bool status;

            // A fresh buffer is needed for each call, since a buffer stops accepting bytes once
            // its frame is complete.
            var rxBuffer = new EBDSRxBuffer();

            Helpers.Log.Log.WriteLine(LogLevel.NONE, "GetResponse");
            try
            {
                do
                {
                    if (comPort == null)
                    {
                        Helpers.Log.Log.WriteLine("SeriaPort error");
                        throw new Exception("SeriaPort error");
                    }
                    // ReadByte blocks for up to ReadTimeout. A timeout throws and lands in the
                    // catch below, which leaves responseData null.
                    int readbyte = comPort.ReadByte();
                    if (readbyte == -1)
                    {
                        Helpers.Log.Log.WriteLine(LogLevel.NONE, "ReadByte error {0}", readbyte);
                        status = false;
                        break;
                    }
                    // PushByte returns true once the frame ends, either at the checksum byte or at
                    // a wrong ETX byte.
                    status = rxBuffer.PushByte((byte)readbyte);
                } while (!status);
                Helpers.Log.Log.WriteLine(LogLevel.NONE, "GetResponse: completed!");

                var rawData = rxBuffer.GetData();
                // Strips STX and length at the front and ETX and checksum at the end. For example,
                // an 11-byte frame yields 7 payload bytes, copied starting at index 2.
                if (rawData.Length > 4)
                {
                    responseData = new byte[rawData.Length - 4];
                    Buffer.BlockCopy(rawData, 2, responseData, 0, responseData.Length);
                }
                else
                {
                    responseData = null;
                    Helpers.Log.Log.WriteLine("Invalid response length: {0}", rawData.Length);
                }

                Helpers.Log.Log.WriteLine(LogLevel.NONE, "RecvData: [{0}], valid: {1}", rawData.ToHexString(), rxBuffer.IsValid());
            }
            catch (Exception e)
            {
                Helpers.Log.Log.WriteLine("Error: {0}", e.Message.ToString());
                responseData = null;
            }
            // The result reflects the checksum, not responseData: a frame with a bad checksum
            // still fills responseData but returns false.
            return rxBuffer.IsValid();
        }
    }
}
