using System.Linq;

#pragma warning disable 0169
#pragma warning disable 1591
#pragma warning disable 0649

namespace BNRNativeWrapper
{
    /// <summary>
    /// Managed form of the intermediate event, with typed operation id and reason.
    /// </summary>
    public delegate void IntermediateOccured(int identificationId, OperationId operationId, IntermediateEvents reason, object data);
    /// <summary>
    /// Native callback form; raw ints and an untyped pointer that the receiver must interpret by
    /// reason.
    /// </summary>
    public unsafe delegate void NativeIntermediateOccured(int identificationId, int operationId, int reason, void* data);
    public delegate void CashOccured(XfsCashOrder cashInOrder);

    #region EnumStruct

    /// <summary>
    /// Values must match the reason codes the native driver sends in intermediate events.
    /// </summary>
    public enum IntermediateEvents
    {
        BccInserted = 3001,
        SubCashin = 3000,
        InputRefused = 6209,
        InputBillAcknowledge = SubCashin,
        Execute = 3002,
    }

    /// <summary>
    /// Numeric values are fixed by the native interface, so Top is 1 and Bottom is 2.
    /// </summary>
    public enum DevicePosition
    {
        Bottom = 2,
        Top = 1
    }

    public enum DeviceContentStatus
    {
        Empty = 0,
        NotEmpty = 1
    }

    /// <summary>
    /// These values match native codes and are not contiguous; OptimumChange is 6064.
    /// </summary>
    public enum ChangeAlgorithm
    {
        MixAlgorithm = 6041,
        MixTable = 6042,
        MixDenom = 6043,
        MinBills = 6044,
        OptimumChange = 6064,
        OptimiseMagazinesUse = MixAlgorithm,
        MinimumNotesDispensed = MinBills
    }

    public enum AntiFishingLevel
    {
        AFL_NORMAL = 0, ///< Normal mode, FIT mode recognition.
        AFL_HIGH = 1, ///< High level mode, Continuous Serial number recognition.
        AFL_SPECIAL = 2
    }
    
    /// <summary>
    /// Success and Successful share 0, so converting 0 to a name may yield either; NotUsed is -1
    /// for values outside this list.
    /// </summary>
    public enum BnrXfsErrorCode
    {
        Success = 0,

        TooManyBills = 6092,

        NoCashInStarted = 6089,

        NoBills = 6088,

        NotDispensable = 6087,

        InvalidMixNumber = 6085,

        InvalidCurrency = 6081,

        InvalidCashUnit = 6080,

        /// <summary>
        ///Failure while accessing a cash unit (for example, a physical unit, in diverting direction to cash management unit, specified by the application). 
        /// </summary>
        CashUnitError = 6074,

        /// <summary>
        /// Device failure (for example, jam, broken). 
        /// </summary>
        CashDeviceError = 6073,

        /// <summary>
        /// A cash-in transaction has already been started. 
        /// </summary>
        CashInActive = 6072,

        /// <summary>
        /// An error was reported by USER-LIB.
        /// 사용자 오류 사용자의 설정값 이상이나 입력값에 대한 에러
        /// </summary>
        UserError = 2001,

        /// <summary>
        /// An error was reported by BNR hardware.
        /// 하드웨어 오류 : 비정상적인 하드웨어 상태
        /// </summary>
        HardwareError = 1025,

        /// <summary>
        /// An error was reported by BNR firmware.
        /// 펌웨어 오류 : 비정상적인 펌웨어 상태
        /// </summary>
        FirmwareError = 1023,

        /// <summary>
        /// The requested function is not supported by the device. 또는 지원되지 않는 기능이거나 하드웨어 에러
        /// </summary>
        NotSupported = 1022,

        /// <summary>
        /// An asynchronous operation has been canceled. 취소
        /// </summary>
        Canceled = 1021,

        /// <summary>
        /// 파라미터 오류 : TRUE/FALSE 체크같은 단순히 이상함
        /// </summary>
        ParameterInvalid = 1018,

        /// <summary>
        /// A synchronous operation can not be executed or an asynchronous operation can not be started. 장비 사용 중
        /// </summary>
        Busy = 1017,

        /// <summary>
        /// A hardware failure prevents the device from performing a function. 일반적인 실패한것보다는 실패한 원인을 알고있는상황
        /// </summary>
        Failure = 1015,

        /// <summary>
        /// A specified item does not exist. 장비 없음
        /// </summary>
        NoExist = 1013,

        /// <summary>
        /// Service not installed for the specified logical service or device 장비가 없어서 실행 하지 못 
        /// 지했음
        /// </summary>
        NoHardware = 1011,

        /// <summary>
        /// Invalid command or service not started thus illegal arguments cannot be set. 잘못된 매개변수
        /// </summary>
        Illegal = 1010,
        /// <summary>
        /// Function has completed successfully. 성공
        /// </summary>
        Successful = 0,

        // 상기값이 아니다.
        NotUsed = -1,

        // The names the device layer reads; each shares the value of the code it stands for.
        WFS_SUCCESS = Success,
        XFS4_ERR_OK = Success,
        WFS_ERR_CANCELED = Canceled,
        XFS4_ERR_CANCELLED = Canceled,
        WFS_ERR_HARDWARE_ERROR = HardwareError,
        XFS4_ERR_HARDWARE = HardwareError,
        XFS4_ERR_NOT_SUPP = NotSupported,
        XFS4_ERR_USER_ERROR = UserError,
        XFS4_ERR_INVALID_DATA = ParameterInvalid,
        XFS4_ERR_SEQUENCE = Illegal,
        XFS4_ERR_CONNECTION = NoHardware,
        XFS4_ERR_FILEIO = 1005,
        XFS4_ERR_MANIP = 1019,
        XFS4_ERR_TIMEOUT = 1014,
        WFS_ERR_DISP_SHUTTERTIMEOUT = XFS4_ERR_TIMEOUT,
        XFS4_ERR_ALIGN = 1024,
        BNR_XFS4_ERR_BILL_JAM = CashDeviceError,
        BNR_XFS4_ERR_CASHU_MISSING = CashUnitError,
        BNR_XFS4_ERR_INVALID_CURRENCY = InvalidCurrency,
        BNR_XFS4_ERR_NOT_DISPENSABLE = NotDispensable,
        BNR_XFS4_ERR_TOO_MANY_ITEMS = TooManyBills,
        WFS_ERR_DISP_TOOMANYITEMS = TooManyBills,
        BNR_XFS4_ERR_BILL_TAKEN = 6090,
        BNR_XFS4_ERR_CASH_FULL = 6075,
        BNR_XFS4_ERR_CASHBOX_NOT_FITTED = 6076,
        BNR_XFS4_ERR_CASHBOX_REMOVED = 6077,
        BNR_XFS4_ERR_COUNT_CONFIRM = 6078,
        BNR_XFS4_ERR_COUNT_FAILED = 6079
    }

    /// <summary>
    /// Values are native status codes and must not be renumbered.
    /// </summary>
    public enum DeviceStatus
    {
        OnLine = 6180,

        OffLine = 6179,

        UserError = 6175,

        HardwareError = 6174,

        Connected = OnLine,
        WrongMachineConfiguration = 6176,
        UnderAforceLoading = 6177,
        RecoveryNeeded = 6178
    }

    public enum EnableDenomination
    {
        False = 0,

        True = 1,

        NonDispensable = False,
        Dispensable = True
    }

    /// <summary>
    /// Stacker content codes run 6185 to 6187, straight after the dispenser codes.
    /// </summary>
    public enum IntermediateStackerStatus
    {
        Empty = 6185,

        NotEmpty = 6186,

        Unknown = 6187,
    }

    /// <summary>
    /// Dispenser codes run 6181 to 6184 and must match the native side.
    /// </summary>
    public enum DispenserStatus
    {
        Ok = 6181,

        CashUnitState = 6182,

        CashUnitStop = 6183,

        CashUnitUnknown = 6184,

        Active = Ok,
        DispenserNotEmpty = 6188,
        StatusUnknown = CashUnitUnknown,
    }

    /// <summary>
    /// Small API error codes from 1 to 6, distinct from the XFS and USB ranges.
    /// </summary>
    public enum BnrApiErrorCode
    {
        NotOpened = 0x0001,
        FileNotFound = 0x0002,
        NoMemory = 0x0003,
        InvalidParameter = 0x0004,
        InvalidHandle = 0x0005,
        MissingDependency = 0x0006,
    }

    /// <summary>
    /// USB error codes start at 0x2711 (10001); the trailing decimal comments must follow any
    /// change to the hex value.
    /// </summary>
    public enum BnrUsbErrorCode
    { 
        Crc = 0x2711, // 10001
        BtsStuff = 0x2712,// 10002
        DataToggleMismatch = 0x2713,// 10003
        StallPid = 0x2714,// 10004
        DeviceNotResponding = 0x2715,// 10005
        PidCheckFailure = 0x2716,// 10006
        UnexpectedPid = 0x2717,// 10007
        DataOverrun = 0x2718,// 10008
        DataUnderrun = 0x2719,// 10009
        /// <summary>
        /// The sequence skips 10010, 10011 and 10014, so the values are not contiguous.
        /// </summary>
        BufferOverrun = 0x271c,// 10012
        BufferUnderrun = 0x271d,// 10013
        NotAccessed = 0x271f,// 10015
        FIFO = 0x2720,// 10016
        EndpointHalted = 0x2740,// 10048
        NoMemory = 0x2810,// 10256
        InvalidUrbFunction = 0x2811,// 10257
        InvalidParameter = 0x2812,// 10258
        ErrorBusy = 0x2813,// 10259
        RequestFailed = 0x2814,// 10260
        InvalidPipeHandle = 0x2815,// 10261
        NoBandwith = 0x2816,// 10262
        InternalHcError = 0x2817,// 10263
        ErrorShortTransfer = 0x2818,// 10264
        BadStartFrame = 0x2819,// 10265
        IsochRequestFailed = 0x281a,// 10266
        FrameControlOwned = 0x281b,// 10267
        FrameControlNotOwned = 0x281c,// 10268
        Canceled = 0x2910,// 10512
        Canceling = 0x2911,// 10513
        AlreadyConfigured = 0x2912,// 10514
        UnConfigured = 0x2913,// 10515
        NoSuchDevice = 0x2914,// 10516
        DeviceNotFound = 0x2915,// 10517
        NotSupported = 0x2916,// 10518
        IOPending = 0x2917,// 10519
        IOTimeout = 0x2918,// 10520
        DeviceRemoved = 0x2919,// 10521
        PipeNotLinked = 0x291a,// 10522
        ConnectedPipe = 0x291b,// 10523
        DeviceLocked = 0x291c,// 10524
        
    }

    #endregion
}
