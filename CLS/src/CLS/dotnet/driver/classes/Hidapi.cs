/*
 * Wraps a native USB library to exchange ccTalk-style frames with a coin device, exposing commands
 * for the inhibit mask, serial numbers, hopper thresholds, EEPROM bytes and setup state. Each
 * public command packs its payload and passes it to cctalk_send, which frames it, writes it, reads
 * the reply into the caller's buffer and returns the native status code. Callers treat 0 as
 * success and then parse the reply, where byte 1 holds the data length and the data starts at byte
 * 4. The connection made by Open is held on the native side, so Open must succeed before any
 * command is sent.
 */
using Helpers.Log;
using CLS.dotnet.driver.helpers;
using System;
using System.Runtime.InteropServices;

namespace CLS.dotnet.driver.classes
{
	public class Hidapi
	{
		public const string HID_DLL_FILE_NAME	= "HIDUSB.dll";
		[DllImport(HID_DLL_FILE_NAME)]
		static extern UInt32 u32ConnectUSB(UInt16 u16VendorID, UInt16 u16ProductID);
		[DllImport(HID_DLL_FILE_NAME)]
		static extern UInt32 u32DisconnectUSB();
		[DllImport(HID_DLL_FILE_NAME)]
		static extern Byte u8GetConnectionStatus();
		[DllImport(HID_DLL_FILE_NAME)]
		static extern UInt32 u32WriteUSB(UInt32 u32Timeout, UInt32 u32BytesToWrite, [In] Byte[] pu8WriteBuffer, ref UInt32 pu32BytesWritten, Byte u8IgnoreErrors);
		[DllImport(HID_DLL_FILE_NAME)]
		static extern UInt32 u32ReadUSB(UInt32 u32Timeout, [Out] byte[] pu8ReadBuffer, ref UInt32 pu32BytesRead, Byte u8IgnoreErrors);

		public const string DLL_FILE_NAME	= "hidapi.dll";

		/// <summary>
		/// Returns the native connect status; 0 is the success value the rest of the class checks
		/// for.
		/// </summary>
		public UInt32 Open()
		{	
			return u32ConnectUSB(0x14D4, 0x0500);
		}
		public void Close()
		{		
			u32DisconnectUSB();
		}
		/// <summary>
		/// The read count is passed by reference to a local copy, so callers learn the reply length
		/// only from reply[1].
		/// </summary>
		private UInt32 read( UInt32 count, byte[] buffer )
		{			
			return u32ReadUSB(1000, buffer, ref count, 1);
		}

		private UInt32 write( UInt32 count, byte[] buffer )
		{
			UInt32 written = 0;
			return u32WriteUSB(1000, count , buffer, ref  written, 1);
		}

		//----------------- USB COMMAND DEFINITION -----------------//

		private enum CCTALK_CMD : int
		{
			/// <summary>
			/// These values go into the header byte (frame position 4), not into the data.
			/// </summary>
			ENTER_SETUP_STATE	= 1,
			EXIT_SETUP_STATE	= 2,
			EEPROM_READ			= 3,
			EEPROM_WITE			= 4,

			READ_INHIBIT_MASK	= 32,
			WRITE_INHIBIT_MASK	= 33,

			READ_CLS_DEVICEINFO	= 52,

			READ_HOPPER_THRESHOLD	= 91,
			WRITE_HOPPER_THRESHOLD  = 78,

			READ_ACCEPTOR_DEVICEINFO = 79
		}

		/// <summary>
		/// Frame layout: STX, length (data plus header), destination 1, source 255, header, data,
		/// checksum. Example with cmd 32 and no data: 02 01 01 FF 20 sum to 291, which is 0x23
		/// modulo 256, so the checksum is 0xDD and six bytes are written.
		/// </summary>
		private UInt32 cctalk_send( byte cmd, byte[] data, Byte nBytes, byte[] reply )
		{
		   UInt32 res, i;
		   byte[] buffercmd = new byte[128];

		   buffercmd[0] = 0x02;				// STX - Start of TX
		   buffercmd[1] = (byte)(nBytes+1); // Number of byte, Header + Data
		   buffercmd[2] = 1;				// Destination
		   buffercmd[3] = 255;				// Source
		   buffercmd[4] = cmd;				// Header -- Command ID
		   
		   // After this loop i equals nBytes+5, the checksum position; data must hold at least
		   // nBytes bytes.
		   for (i = 5; i < nBytes+5; i++)	// Data
		      buffercmd[i] = data[i-5];
		 
		   buffercmd[i] = 0;				// Checksum part1
		   for (int j = 0; j < i; j++)		// Checksum part2
		      buffercmd[i] += buffercmd[j];
		   // Negating the byte sum makes all bytes of the frame, checksum included, add up to 0
		   // modulo 256.
		   buffercmd[i] = (byte)(0 - buffercmd[i]); // Checksum part3
		 
		   res = write(i+1, buffercmd);		// total header + data + rxsum
		   Log.WriteLine("TX [CMD:{0}]- RAW:[{1}] res={2}", buffercmd[4].ToString("X"), buffercmd.ToHex(0, (int)i + 1), res); // debug step

		   // On a write failure no read is tried and the reply buffer stays untouched.
		   if (res != 0)
		      return res;

		   res = read(128, reply);

		   int rlen = 0;
		   // The logged length stays 0 when the read fails, so a bad read logs an empty dump.
		   if (res == 0)
			  rlen = reply[1];

		   Log.WriteLine("RX [CMD:{0}]- RAW:[{1}] res={2}", buffercmd[4].ToString("X"), reply.ToHex(0, rlen), res); // debug step

		   return res;
		}
		
		public UInt32 cctalk_get_inhibitmask(out ushort inhibit_mask)
		{
		   byte[] response	= new byte[256];
		   UInt32 res		= cctalk_send((byte)CCTALK_CMD.READ_INHIBIT_MASK, null, 0, response);
		   // The mask is big-endian in data bytes 0 and 1 and is parsed whatever the status; if
		   // the write fails the zeroed buffer yields 0.
		   inhibit_mask	= (UInt16)((response[4]<<8) | response[5]);
		   return res;
		}

		public UInt32 cctalk_set_inhibitmask(UInt16 inhibit_mask)
		{
		   byte[] response	= new byte[256];
		   byte[] cmd		= new byte[3];

		   cmd[0] = 0x02;
		   cmd[1] = (byte)(inhibit_mask >>8);
		   cmd[2] = (byte)(inhibit_mask & 0x00ff);

		   return cctalk_send((byte)CCTALK_CMD.WRITE_INHIBIT_MASK, cmd, 3, response);
  
		}

		public UInt32 cctalk_getSerialnumber_Legacy(out string serialnumber)
		{
			byte[] cmd		= new byte[3];
			byte[] response = new byte[256];
			cmd[0] = 0x01;
			cmd[1] = 0x06;
			serialnumber = "";

			UInt32 ret;
			if ((ret = cctalk_send((byte)CCTALK_CMD.READ_CLS_DEVICEINFO, cmd, 2, response)) == 0)
			{
				uint datalen	= response[1];

				// The result code is set to 1 when the length is not 11, yet the string is still
				// filled with that many bytes.
				if (datalen != 11) ret = 1;

				for (int i = 0; i < datalen; i++)
				{
					serialnumber +=	((char)response[4+i]).ToString();
				}
			}
			return ret;
		}
		public UInt32 cctalk_getSerialnumber(out string serialnumber)
		{
			byte[] cmd		= new byte[3];
			byte[] response = new byte[256];
			cmd[0] = 0x01;
			cmd[1] = 0x03;
			serialnumber = "";

			UInt32 ret;
			if ((ret = cctalk_send((byte)CCTALK_CMD.READ_ACCEPTOR_DEVICEINFO, cmd, 2, response)) == 0)
			{
				uint datalen = response[1];

				if (datalen < 1) ret = 1;

				// Each byte becomes two decimal digit strings from its nibbles, so 0x12 gives "12"
				// and 0x09 gives "09".
				for (int i = 0; i < datalen; i++)
				{
					var x = response[4 + i];
					serialnumber += (x >> 4).ToString();
					serialnumber += (x & 0x0f).ToString();
				}
			}
			return ret;
		}
		public UInt32 cctalk_readHopperThreshold(int hopperNo,out ushort[] thresholdValues)
		{
		   thresholdValues	= new ushort[3];
		   byte[] response	= new byte[256];
		   byte[] cmd		= new byte[6];

		   cmd[0]			= 0x01;
		   cmd[1]			= (byte)hopperNo;

		   UInt32 res = cctalk_send((byte)CCTALK_CMD.READ_HOPPER_THRESHOLD, cmd, 2, response);

		   // Three big-endian 16-bit values follow in data bytes 0 to 5; only 2 of the 6 command
		   // bytes are sent.
		   thresholdValues[0] = (UInt16)((response[4]<<8) | response[5]);
		   thresholdValues[1] = (UInt16)((response[6]<<8) | response[7]);
		   thresholdValues[2] = (UInt16)((response[8]<<8) | response[9]);

		   return res;
		}

		public UInt32 cctalk_writeHopperThreshold(int hopperNo, ushort[] thresholdValues)
		{
		   byte[] response	= new byte[256];
		   byte[] cmd		= new byte[8];

		   cmd[0] = 0x07;
		   cmd[1] = (byte)hopperNo;
		   // thresholdValues needs at least three entries, each sent high byte first; hopperNo is
		   // truncated to a byte.
		   cmd[2] = (byte)(thresholdValues[0]>>8);
		   cmd[3] = (byte)(thresholdValues[0] & 0x00ff);
		   cmd[4] = (byte)(thresholdValues[1]>>8);
		   cmd[5] = (byte)(thresholdValues[1] & 0x00ff);
		   cmd[6] = (byte)(thresholdValues[2]>>8);
		   cmd[7] = (byte)(thresholdValues[2] & 0x00ff);

		   return cctalk_send((byte)CCTALK_CMD.WRITE_HOPPER_THRESHOLD, cmd, 8, response);
		}

		public UInt32 cctalk_EEPromReadByte(int p1, int p2, out byte responseData)
		{
		   responseData = 0x00;
		   UInt32 res;
		   byte[] response;

		   res = this.cctalk_EEPromRead(p1, p2, out response);
		   // Any native error, or a reply of other than one byte, is reported as 1, and
		   // responseData stays 0.
		   if (res == 0 && response.Length == 1)
		   {
			   responseData = response[0];
		   }
		   else
		       return 1;

		   return 0;
		}

		public enum EEPROM_PARAMETER : int
		{
			ENABLE_EVEN_DEPLETION = 121
		}

		public  UInt32 cctalk_EEPromRead(int p1, int p2, out byte[] responseData)
		{
		   byte[] data		= new byte[256];
		   byte[] command	= new byte[8];
		   command[0]		= 0x00;		//option
		   command[1]		= (byte)p1; //p1
		   command[2]		= (byte)p2; //p2
		   UInt32 res		= cctalk_send((byte)CCTALK_CMD.EEPROM_READ, command, 3, data);

		   if (res == 0)
		   {
		      // data[1] bytes are copied from offset 4; on failure the caller gets an empty array,
		      // never null.
		      int dataLength	= data[1];
		      responseData		= new byte[dataLength];
		      Buffer.BlockCopy(data, 4, responseData, 0, dataLength);
		   } 
		   else
		      responseData = new byte[0];

		   return res;
		}
		public  UInt32 cctalk_EEPromWriteByte(int p1, int p2, byte dataByte)
		{
		   byte[] data		= new byte[256];
		   byte[] response	= new byte[256];
		   byte[] command	= new byte[256];
		   command[0]		= 0x01;				// option
		   command[1]		= (byte)p1;			// p1
		   command[2]		= (byte)p2;			// p2
		   command[3]		= dataByte;	// DATA

		   // Callers see only the status code; the reply bytes copied below stay in this method.
		   UInt32 res		= cctalk_send((byte)CCTALK_CMD.EEPROM_WITE, command, 4, data);

		   if (res == 0)
		   {
		      int dataLength	= data[1];
		      response			= new byte[dataLength];

		      // Data is ok. Extract it
		      Buffer.BlockCopy(data, 4, response, 0, dataLength);
		   } 
		   else
		      response = new byte[0];

		   return res;
		}

		public  UInt32 cctalk_EnterSetupState()
		{
		   byte[] data		= new byte[256];
		   byte[] command	= new byte[256];
		   // Enter and exit both send a fixed three-byte payload and report only the send status.
		   command[0]		= 0x00;
		   command[1]		= 0x0F;
		   command[2]		= 0x71;

		   return cctalk_send((byte)CCTALK_CMD.ENTER_SETUP_STATE, command, 3, data);
		}
		public  UInt32 cctalk_ExitSetupState()
		{
		   byte[] data		= new byte[256];
		   byte[] command	= new byte[256];
		   command[0]		= 0x00;
		   command[1]		= 0x2D;
		   command[2]		= 0x53;

		   return cctalk_send((byte)CCTALK_CMD.EXIT_SETUP_STATE, command, 3, data);
		}
	}
}
