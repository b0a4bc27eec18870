using System;
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace BNRNativeWrapper
{
    /// <summary>
    /// Managed form of a device status change; details depend on the status (see Bnr).
    /// </summary>
    public delegate void StatusOccured(StatusChanged status, BnrXfsErrorCode result, BnrXfsErrorCode extendedResult, object details);
    /// <summary>
    /// Managed form of the completion of an asynchronous operation started by a Bnr command.
    /// </summary>
    public delegate void OperationCompleted(int identificationId, OperationId operationId, BnrXfsErrorCode result, BnrXfsErrorCode extendedResult, object details);
    /// <summary>
    /// Native callback forms, as the driver calls them.
    /// </summary>
    public delegate void NativeOperationCompleted(int identificationId, int operationId, int result, int extendedResult, IntPtr data);
    public unsafe delegate void NativeStatusOccured(int status, int result, int extendedResult, void* data);

    /// <summary>
    /// Operation ids the driver reports in completion and intermediate events. Operations 6107-6108
    /// and 6122-6126 carry a cash order, 6127-6128 a cash unit. The second name of each pair is the
    /// one the device layer converts.
    /// </summary>
    public enum OperationId
    {
        Reset = 6101,
        Open = Reset,
        Park = 6102,
        Stop = Park,
        CancelWaitingCashTaken = 6103,
        UserRequested = CancelWaitingCashTaken,
        Reject = 6104,
        SetInhibitStatus = Reject,
        Dispense = 6107,
        Denominate = 6108,
        DevicesInfo = Denominate,
        CashInStart = 6121,
        SetInlet = CashInStart,
        CashIn = 6122,
        AcceptingMoney = CashIn,
        CashInEnd = 6123,
        Close = CashInEnd,
        CashInRollback = 6124,
        SetCurrency = CashInRollback,
        Present = 6125,
        SetOutlet = Present,
        Retract = 6126,
        CashType = Retract,
        Empty = 6127,
        MakeNoteFloat = Empty,
    }

    /// <summary>
    /// Status codes of the status event. 6153-6155 carry a cash unit, 6162 and 6167 an int, 6192 and
    /// 6223 a cash order.
    /// </summary>
    public enum StatusChanged
    {
        CashUnitStatusChanged = 6153,
        CashBoxChanged = 6154,
        BillStorageChanged = 6155,
        KeyPressed = 6162,
        DeviceStatus = 6167,
        FullError = 6170,
        StatusBillTaken = 6192,
        ReleasedAvailable = StatusBillTaken,
        StatusBillRetracted = 6223,
        CashDataAvailable = StatusBillRetracted,
        BlackListedAvailable = 6224,
    }

    public enum TransactionType
    {
        Idle = 0,
        CashIn = 1,
        Dispense = 2,
    }

    /// <summary>
    /// Codes the driver reports as they are; no value of these is read by name.
    /// </summary>
    public enum ShutterStatus { }
    public enum TransportStatus { }
    public enum SelfTestMode { }
    public enum ReportingMode { }
    public enum SecuredCommLevel { }
    public enum SystemOperationalStatus { }
    public enum SystemErrorCode { }
    public enum SystemBillStorageStatus { }
    public enum SystemCashTypeStatus { }

    public enum XfsCdrPosition
    {
        Top = 1,
        Bottom = 2
    }

    public enum SafeDoorStatus
    {
        Closed = 0,
        Open = 1,
        Unknown = 2
    }

    /// <summary>
    /// The safe door state as Status reports it.
    /// </summary>
    public enum SafeDoorType
    {
        Closed = SafeDoorStatus.Closed,
        Open = SafeDoorStatus.Open,
        Unknown = SafeDoorStatus.Unknown
    }

    public enum CashUnitInfoType
    {
        WFS_INFO_CASH_CU_LOGICAL = 1
    }

    /// <summary>
    /// Error code of a module in the system status overview.
    /// </summary>
    public enum BnrModuleErrorCode
    {
        WFS_SUCCESS = 0
    }

    public static class Constants
    {
        /// <summary>
        /// Ids of the components listed in a module's identification.
        /// </summary>
        public enum bnr_id : uint
        {
            BOOT = 1,
            APPLICATION = 2,
            RECOGNITION = 3,
            BILLSET = 4
        }
    }

    public static class enumhelpers
    {
        /// <summary>
        /// The element's name when its id is a named one, else the id in hex.
        /// </summary>
        public static string ToElementIDString(uint id)
        {
            return Enum.IsDefined(typeof(Module.ElementId), id) ? ((Module.ElementId)id).ToString() : "0x" + id.ToString("X");
        }
    }

    internal static class UnsafeMethods
    {
        public static unsafe void memset(IntPtr dest, int value, uint count)
        {
            new Span<byte>((void*)dest, (int)count).Fill((byte)value);
        }
    }
}

namespace BNRNativeWrapper.Helpers
{
    /// <summary>
    /// The native library the wrapper calls, loaded from the wrapper's folder (libbnr.so on Linux).
    /// </summary>
    public static class NativeWrapper
    {
        public const string LibraryName = "bnr";
    }
}
