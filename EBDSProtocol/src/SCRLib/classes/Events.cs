using System.Runtime.InteropServices;

namespace SCRLib.classes
{
    /// <summary>Moments SCRDriver reports through IntermediateOccuredEvent.</summary>
    public enum EventCode
    {
        NONE,
        IDLING,
        REMOVE_FROM_INLET,
        MISSING_NOTE_REPORT,
        RECYCLER_TO_CUSTOMER,
        RECYCLER_TO_CASHBOX,
        ESCROW_TO_CASHBOX,
        ESCROW_TO_RECYCLER,
        REJECT_UNKNOWN,
        REJECT_FULL,
        POWER_UP_WITH_BILL_IN_ACCEPTER,
        POWER_UP_WITH_BILL_IN_STACKER,
        ESCROW_POSITION
    }

    /// <summary>What SCRDriver reports through StatusOccuredEvent.</summary>
    public enum StatusCode
    {
        STATUS_UPDATE,
        COMMUNICATION_ERROR
    }

    /// <summary>Jam location from the hardware status query (byte 1 of the reply).</summary>
    public enum JamLocationType : byte
    {
        NO_JAM_DETECT = 0
    }

    public class StatusData
    {
        public uint Status { get; set; }
        public JamLocationType JamLocation { get; set; }

        public override string ToString() => string.Format("status:0x{0:X8} jam:{1}", Status, JamLocation);
    }

    public delegate void StatusOccuredEvent(StatusCode code, object data, bool isOnline);

    public delegate void IntermediateOccuredEvent(EventCode code, object data);

    /// <summary>Reply data of LAST_CASH_MOVEMENT_SUMMARY: notes moved per channel 1..7.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LastCashMovementMovementSummaryReport
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public byte[] recyclerNoteValueCount;
    }
}
