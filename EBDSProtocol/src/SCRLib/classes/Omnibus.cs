using System;
using System.Globalization;

namespace SCRLib.classes
{
    /// <summary>Bill enables of the omnibus header (Data0): one bit per channel, 0 = all inhibited.</summary>
    public enum DataByte0 : byte
    {
        DEVICE = 0x00
    }

    /// <summary>Mode bits of the omnibus header (Data1): 0x10 escrow mode, 0x20 stack to cashbox, 0x40 return.</summary>
    public enum DataByte1 : byte
    {
        ENABLE_DISABLE_DOCUMENT_ACCEPTANCE_FROM_INLET = 0x10
    }

    /// <summary>Data2 of the omnibus header.</summary>
    public enum DataByte2 : byte
    {
        INHIBIT_ALL_BILL_RECYCLERS = 0x00
    }

    /// <summary>The three data bytes that every omnibus-based command carries.</summary>
    public class OmnibusHeader
    {
        public byte[] data = new byte[3];

        public OmnibusHeader()
        {
        }

        public OmnibusHeader(DataByte0 data0, DataByte1 data1, DataByte2 data2)
        {
            data[0] = (byte)data0;
            data[1] = (byte)data1;
            data[2] = (byte)data2;
        }

        public byte Data0 { get => data[0]; set => data[0] = value; }
        public byte Data1 { get => data[1]; set => data[1] = value; }
        public byte Data2 { get => data[2]; set => data[2] = value; }
    }

    /// <summary>Status word of a reply: status bytes 0..3, little-endian, 7 bits each.</summary>
    [Flags]
    public enum StatusFlags : uint
    {
        IDLING = 0x00000001,
        ESCROWED = 0x00000004,
        STACKED = 0x00000010,
        RETURNED = 0x00000040,
        REJECTED = 0x00000200,
        JAMMED = 0x00000400,
        BILLSTORAGE_STATUS_BSS = 0x00000800,
        CASHBOX_PRESENT = 0x00001000,
        RESETTING = 0x00010000,
        MAINMODULE_STATUS_MMEC = 0x00400000,
        DISABLED = 0x20000000
    }

    /// <summary>Where the recycler omnibus command sends the escrowed note.</summary>
    public enum RecyclerControls : byte
    {
        OFF = 0,
        STACK_TO_ESCROW = 1,
        STACK_TO_RECYCLER = 2
    }

    /// <summary>Path of the last note moved (bits 0-2 of status byte 4); NONE is escrow to cashbox.</summary>
    public enum DocumentRouting
    {
        NONE = 0,
        ESCROW_TO_RECYCLER = 1,
        RECYCLER_TO_CASHBOX = 2,
        RECYCLER_TO_CUSTOMER = 3
    }

    /// <summary>Status part of an extended reply, read from the bytes after control and subtype.</summary>
    public class RecyclerStatus
    {
        public uint Status { get; }
        public DocumentRouting Routing { get; }
        public bool MissingNoteReportReady { get; }
        public bool UnknownDocumentsDetect { get; }

        public RecyclerStatus(byte[] data)
        {
            Status = data.GetStatus();
            Routing = (DocumentRouting)(data[4] & 0x07);
            MissingNoteReportReady = (data[4] & 0x08) != 0;
            UnknownDocumentsDetect = (data[4] & 0x10) != 0;
        }

        public override string ToString() => string.Format("status:0x{0:X8} routing:{1}", Status, Routing);
    }

    /// <summary>The 14-byte note record of a note-processing reply (same layout as the note table).</summary>
    public class NoteProcessing
    {
        private readonly NoteTable _note;

        public bool IsValid { get; }
        public int Index { get; set; }
        public int amount { get; }
        public bool RecyclerEnabled => _note != null && _note.RecyclerEnabled;
        public bool RecyclerFull => _note != null && _note.RecyclerFull;

        public NoteProcessing(byte[] data)
        {
            if (data.Length < 14)
                return;
            _note = new NoteTable(data);
            Index = _note.Index;
            IsValid = _note.BaseValue.Trim().Length > 0;
            if (IsValid)
                amount = (int)(Convert.ToInt32(_note.BaseValue) * Math.Pow(10, Convert.ToInt32(_note.Exponent)) * 100);
        }

        public string TextAmount() => (amount / 100m).ToString("0.##", CultureInfo.InvariantCulture) + " " + _note?.ISOCode;

        public override string ToString() => string.Format("[index:{0} amount:{1} recycling:{2} full:{3}]", Index, TextAmount(), RecyclerEnabled, RecyclerFull);
    }

    /// <summary>Why the last escrowed note was refused.</summary>
    public enum RejectCodes
    {
        NONE,
        INHIBIT,
        FULL
    }
}
