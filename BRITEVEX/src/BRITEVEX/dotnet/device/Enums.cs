/*
 * Declares the enums that the device drivers and their callers share: cash-unit kinds and types,
 * statuses, operations, intermediate events and error codes. Many members are aliases that take
 * another member's value, so an alias and its target compare equal. Members declared after an
 * alias count on from the alias's value. CashInDeviceEvents takes its values from ErrorCode, so a
 * cast between the two keeps the meaning.
 */
namespace BRITEVEX.dotnet.device
{
    // The drivers were written against different vocabularies of these enums; names that mean
    // the same thing share one value so every caller meets the others unchanged.

    public enum CashUnitKind
    {
        /// <summary>
        /// Reject shares 0 with None and NONE, so a route set to Reject compares equal to
        /// CashUnitKind.None.
        /// </summary>
        None = 0,
        NONE = None,
        Reject = None,
        /// <summary>
        /// CashIn, Stacker and Recyclable are all 1, so a route set as Recyclable reads back equal
        /// to CashIn.
        /// </summary>
        CashIn = 1,
        Stacker = CashIn,
        Recyclable = CashIn,
        CashOut = 2,
        Cashbox = 3,
        Overflow = 4,
        Recycler = 5,
        REC = Recycler,
        CASHUNIT_RECYCLE = Recycler,
        UnsortedCashbox = 6,
        BNA = UnsortedCashbox,
        /// <summary>
        /// BANKNOTES, CASHBOX and BillStacker are 7, which is a different value from Cashbox (3);
        /// the two spellings of cash box do not compare equal.
        /// </summary>
        BANKNOTES = 7,
        CASHBOX = BANKNOTES,
        BillStacker = BANKNOTES,
        /// <summary>
        /// REJECT is 8 and differs from Reject (0); RECYCLER and BillRecycling also take 8, not
        /// Recycler's 5.
        /// </summary>
        REJECT = 8,
        RECYCLER = REJECT,
        BillRecycling = REJECT,
        COINS = 9,
        BillCassette = 10,
        BillReject = 11,
    }

    /// <summary>
    /// Change and Banknote are both 1, while Bill (2) and Note (3) are separate values, so code
    /// that treats every note type alike has to list 1, 2 and 3, as DevicePart.ToString does.
    /// </summary>
    public enum CashUnitType
    {
        /// <summary>
        /// COIN is 0, the enum's default, so an unset CashUnitType field reads as COIN.
        /// </summary>
        COIN = 0,
        Change = 1,
        Banknote = Change,
        Bill = 2,
        Note = 3,
        NA = 4,
    }

    /// <summary>
    /// Numbered implicitly from 0 (COIN) to 13 (CU_IMAGE) in declaration order; only COIN lines up
    /// with CashUnitType.
    /// </summary>
    public enum _CashUnitType
    {
        COIN,
        CU_BILL_CASSETTE,
        CU_BILL_ECOFEED_BOX,
        CU_BILL_MOVEABLE,
        CU_BILL_RECYCLER,
        CU_BILL_REJECT,
        CU_BILL_RETRACTING_CASSETTE,
        CU_BILL_SERVICE_BOX,
        CU_BILL_STACKER,
        CU_COIN,
        CU_COIN_CASHBOX,
        CU_COIN_RETRACTING_CASSETTE,
        CU_DIGIT,
        CU_IMAGE,
    }

    public enum CashUnitStatus
    {
        OK,
        UNDEFINED,
        NOTSUPPORTED,
        Empty,
        Inoperative,
        Manip,
        Missing,
        NoBox,
        NoValid,
    }

    /// <summary>
    /// CashInEnd is 0 and is the default argument of SingleDevice.CashIn.
    /// </summary>
    public enum CashInMode
    {
        CashInEnd,
        UseExisting,
        UNSORTED_CASHBOX,
        REJECTED_CASHBOX,
        Immediate,
        DISABLED,
    }

    public enum OperationalStatus
    {
        OK,
        UNDEFINED,
        Good,
        Operational,
        Poor,
        Unknown,
        Unoperational,
    }

    /// <summary>
    /// Normal, OK, Connected and ONLINE are all 0, the default; Fault counts on from the alias as
    /// 1, up to UNAVAILABLE at 7.
    /// </summary>
    public enum DeviceStatusCode
    {
        Normal = 0,
        OK = Normal,
        Connected = Normal,
        ONLINE = Normal,
        Fault,
        Warning,
        Busy,
        NotOperational,
        UnderAforceLoading,
        Disconnected,
        UNAVAILABLE,
    }

    public enum DevicePartType
    {
        None,
        Cashbox,
        Module,
        Recycler,
        AcceptorPart,
        DispenserPart,
        UnknownPart,
    }

    /// <summary>
    /// The first four names all share 0; DEVICE_STATUS_BITMASK continues at 1.
    /// </summary>
    public enum StatusChanged
    {
        DeviceStatus = 0,
        DEVICE_STATUS = DeviceStatus,
        DriverStatus = DeviceStatus,
        DeviceProgress = DeviceStatus,
        DEVICE_STATUS_BITMASK,
        MechFault,
        CashDataAvailable,
        ReleasedAvailable,
        BlackListedAvailable,
        KeyPressed,
        CashBoxChanged,
        BillStorageChanged,
        CashUnitStatusChanged,
        FullError,
    }

    /// <summary>
    /// None (0) and NONE (22) are different values, as are CashIn/CASH_IN and Dispense/DISPENSE, so
    /// a check against None does not catch NONE; CASHING is declared last so that it reuses
    /// AcceptingMoney's 18 without shifting any other member.
    /// </summary>
    public enum OperationType
    {
        None,
        Error,
        Reset,
        Clear,
        CashIn,
        EndCashin,
        DispenseCount,
        DispenseToBox,
        DepositRequest,
        CashType,
        Close,
        DevicesInfo,
        MakeNoteFloat,
        Open,
        SetInhibitStatus,
        SetInlet,
        SetOutlet,
        Stop,
        AcceptingMoney,
        Dispense,
        SetCurrency,
        UserRequested,
        NONE,
        CASH_IN,
        DISPENSE,
        EMPTY,
        ESCROW,
        CANCEL_CMD,
        CASHING = AcceptingMoney,
    }

    /// <summary>
    /// Released is 0 like None; CASH_UNIT_ADDED is declared last and takes InputBillAcknowledge's
    /// 5, which leaves the other numbers unchanged.
    /// </summary>
    public enum IntermediateEvent
    {
        None = 0,
        Released = None,
        DispensingChunk,
        ChunkInfo,
        CashIn,
        Execute,
        InputBillAcknowledge,
        NOTE_REJECTED,
        GENERIC_ERROR,
        NOTE_NOT_IDENTIFIED,
        NOTE_INSERTED,
        NOTE_PRESENTED,
        CASH_UNIT_ADDED = InputBillAcknowledge,
    }

    /// <summary>(ErrorCode)(-1) stands for "no error code", so no member is -1.</summary>
    public enum ErrorCode
    {
        /// <summary>
        /// SUCCESS, Success and XFS4_ERR_OK are all 0; NONE has its own nonzero value and does not
        /// mean success.
        /// </summary>
        SUCCESS = 0,
        Success = SUCCESS,
        XFS4_ERR_OK = SUCCESS,
        DEVICE_BUSY,
        ILLEGAL_REQUEST,
        DEVICE_NOTSUPPORTED,
        NO_EVENTS,
        DEVICE_ERROR,
        DISPENSE_FAILED,
        UNSOLICITED_ERROR,
        PROHIBIT,
        Pending,
        HardwareError,
        Busy,
        CashUnitError,
        GenericError,
        NON_EXISTENT_NEW_CASH_UNIT,
        NONE,
        UnhandledErrorFromMonitor,
        UnknowNoteTyoe,
        Hardware,
        XFS4_ERR_CANCELLED,
        XFS4_ERR_FILEIO,
        XFS4_ERR_HARDWARE,
        XFS4_ERR_MANIP,
        XFS4_ERR_SEQUENCE,
        XFS4_ERR_NOT_SUPP,
        XFS4_ERR_CONNECTION,
        XFS4_ERR_USER_ERROR,
        XFS4_ERR_INVALID_DATA,
        XFS4_ERR_TIMEOUT,
        XFS4_ERR_ALIGN,
        BNR_XFS4_ERR_BILL_JAM,
        BNR_XFS4_ERR_BILL_TAKEN,
        BNR_XFS4_ERR_CASH_FULL,
        BNR_XFS4_ERR_CASHBOX_NOT_FITTED,
        BNR_XFS4_ERR_CASHBOX_REMOVED,
        BNR_XFS4_ERR_CASHU_MISSING,
        BNR_XFS4_ERR_COUNT_CONFIRM,
        BNR_XFS4_ERR_COUNT_FAILED,
        BNR_XFS4_ERR_INVALID_CURRENCY,
        BNR_XFS4_ERR_NOT_DISPENSABLE,
        BNR_XFS4_ERR_TOO_MANY_ITEMS,
    }

    /// <summary>Cash-in device events; each is cast to ErrorCode by the drivers.</summary>
    public enum CashInDeviceEvents
    {
        /// <summary>
        /// Each value is an ErrorCode value, so (ErrorCode)InvalidCurrency is
        /// BNR_XFS4_ERR_INVALID_CURRENCY, and Notsorted casts to DEVICE_ERROR.
        /// </summary>
        DeviceError = (int)ErrorCode.HardwareError,
        InvalidCurrency = (int)ErrorCode.BNR_XFS4_ERR_INVALID_CURRENCY,
        Notsorted = (int)ErrorCode.DEVICE_ERROR,
    }
}
