/*
 * Builds raw EBDS message bodies; no STX, length, ETX or checksum is added here. Auxiliary
 * commands are always four bytes: a control byte of 0x60 OR'd with the device type shifted left by
 * one, two data bytes, then the subtype. Extended commands start with a control byte of 0x70 OR'd
 * with the shifted device type, then the subtype, then the three omnibus header bytes, then any
 * arguments. Each named extended helper is a single call to WithSubtype.
 */
using EBDSprotocol;
using System.Linq;

namespace SCRLib.classes
{
    /// <summary>Auxiliary commands: control byte, two data bytes, command code.</summary>
    public static class EBDSCommands
    {
        public enum ConfigurationOption : byte
        {
            MULTI_NOTE_ESCROW_STORAGE_SIZE = 0x01,
            MDR_MODE = 0x02,
            RECYCLER1_FILL_LEVEL = 0x03,
            RECYCLER2_FILL_LEVEL = 0x04
        }

        public enum AuxSubtype : byte
        {
            QUERY_ACCEPTOR_TYPE = 0x04,
            QUERY_ACCEPTOR_SERIALNUMBER = 0x05,
            QUERY_ACCEPTOR_BOOT_PARTNUMBER = 0x06,
            QUERY_ACCEPTOR_APPLICATION_PARTNUMBER = 0x07,
            QUERY_ACCEPTOR_VARIANT_NAME = 0x08,
            QUERY_ACCEPTOR_VARIANT_PARTNUMBER = 0x09,
            QUERY_ACCEPTOR_VARIANT_ID = 0x0F,
            SET_BEZEL = 0x11,
            QUERY_HARDWARE_STATUS = 0x20,
            SET_CUSTOMER_CONFIGURATION_OPTION = 0x25,
            QUERY_CUSTOMER_CONFIGURATION_OPTION = 0x26,
            ACCEPTOR_SOFT_RESET = 0x7F
        }

        public enum BezelCode : byte
        {
            STANDARD = 0x00
        }

        /// <summary>
        /// Only the first two bytes of data are copied into positions 1 and 2; a shorter or null
        /// array leaves zeros there, and a longer one is cut. Example: BILL_RECYCLER (0) with
        /// ACCEPTOR_SOFT_RESET gives {0x60, 0x00, 0x00, 0x7F}.
        /// </summary>
        public static byte[] AuxCommands(DEVICETYPE deviceType, AuxSubtype subtype, byte[] data = null)
        {
            var command = new byte[] { (byte)((byte)MessageType.AUXILIARY_COMMANDS | ((byte)deviceType << 1)), 0, 0, (byte)subtype };
            if (data != null)
                System.Array.Copy(data, 0, command, 1, System.Math.Min(data.Length, 2));
            return command;
        }
    }

    /// <summary>Extended commands: control byte, subtype, the omnibus header, then the arguments.</summary>
    public static class EBDSExtendedCommands
    {
        public static byte[] WithSubtype(Subtypes subtype, DEVICETYPE deviceType, OmnibusHeader header, params byte[] args)
        {
            // The header bytes are copied at call time, so later changes to the header do not
            // affect the array. Example: DispenseBills(BILL_RECYCLER, h, 2, 3) gives {0x70, 0x13,
            // h0, h1, h2, 0x02, 0x03}.
            var command = new byte[] { (byte)((byte)MessageType.EXTENDED_COMMANDS | ((byte)deviceType << 1)), (byte)subtype, header.Data0, header.Data1, header.Data2 };
            return command.Concat(args).ToArray();
        }

        public static byte[] RecyclerOmnibusCommand(DEVICETYPE deviceType, OmnibusHeader header, RecyclerControls controls) =>
            WithSubtype(Subtypes.REQUEST_RECYCLER_NOTE_PROCESSING_STATUS, deviceType, header, (byte)controls);

        public static byte[] RequestRecyclerNoteTable(DEVICETYPE deviceType, OmnibusHeader header, int index) =>
            WithSubtype(Subtypes.REQUEST_RECYCLER_NOTE_TABLE, deviceType, header, (byte)index);

        public static byte[] SetRecyclerNoteValueEnables(DEVICETYPE deviceType, OmnibusHeader header, byte mask) =>
            WithSubtype(Subtypes.SET_RECYCLER_NOTE_VALUE_ENABLES, deviceType, header, mask);

        /// <summary>
        /// Channel and count are cast to byte, so values above 255 wrap (256 becomes 0).
        /// </summary>
        public static byte[] DispenseBills(DEVICETYPE deviceType, OmnibusHeader header, int channel, int count) =>
            WithSubtype(Subtypes.DISPENSE_BILLS, deviceType, header, (byte)channel, (byte)count);

        public static byte[] FloatBills(DEVICETYPE deviceType, OmnibusHeader header, int channel, int count) =>
            WithSubtype(Subtypes.FLOAT_BILLS, deviceType, header, (byte)channel, (byte)count);

        /// <summary>
        /// No arguments, so the command is only the five-byte prefix.
        /// </summary>
        public static byte[] MissingNoteReport(DEVICETYPE deviceType, OmnibusHeader header) =>
            WithSubtype(Subtypes.MISSING_NOTE_REPORT, deviceType, header);

        public static byte[] RequestPhysicalOrderContent(DEVICETYPE deviceType, OmnibusHeader header, int index) =>
            WithSubtype(Subtypes.REQUEST_PHYSICAL_ORDER_CONTENT, deviceType, header, (byte)index);

        public static byte[] RequestPhysicalRecyclerStatus(DEVICETYPE deviceType, OmnibusHeader header, int index) =>
            WithSubtype(Subtypes.REQUEST_PHYSICAL_RECYCLER_STATUS, deviceType, header, (byte)index);
    }
}
