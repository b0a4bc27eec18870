/*
 * Declares the value types and enums that mirror a native device's module data so that data can be
 * marshaled between managed and native memory. Structs with explicit Size and Pack settings
 * reproduce fixed byte layouts. Several of them overlap variants at one offset, so a caller reads
 * the shared header first and then the one variant that applies, as with ModuleStatusStruct, whose
 * Base precedes the per-module status blocks. Many status values travel as raw uint fields and are
 * cast to the enums here, several of which give two or more names to one number. ErrorCode and
 * FunctionalStatus are declared in more than one namespace, and inside each namespace the
 * unqualified name resolves to that namespace's own declaration before any type imported by a
 * using directive.
 */
using System;
using System.Runtime.InteropServices;
using BNRNativeWrapper.Module;
using BNRNativeWrapper.Module.Bundler;
using BNRNativeWrapper.Module.MainModule;
using System.Runtime.CompilerServices;
using BNRNativeWrapper.Module.Cashbox;
using BNRNativeWrapper.Module.Loader;
using BNRNativeWrapper.Module.Recycler;
using BNRNativeWrapper.Module.Spine;

namespace BNRNativeWrapper.Module
{
    /// <summary>
    /// Overlaps three exchange-history layouts at offset 0, so only the one matching the cassette
    /// type holds meaningful data. The 12-byte Size equals LoaderExchangeHistoryStruct's six
    /// ushorts, while the cashbox view covers 8 bytes and the recycler view 6. All three start with
    /// ModuleRemovalCount, ModuleChangedCount and LevelChangeCount in that order, so those first
    /// three counters read the same whichever view is used.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 12)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct BillCassetteExchangeHistoryStruct
    {
        [FieldOffset(0)]
        public CashboxExchangeHistoryStruct CashboxExchangeHistory;

        [FieldOffset(0)]
        public LoaderExchangeHistoryStruct LoaderExchangeHistory;

        [FieldOffset(0)]
        public RecyclerExchangeHistory RecyclerExchangeHistory;
    }

    /// <summary>
    /// Values 0 to 7 carry BSS_ names, and BillStorageStatusOK is a second name for 0, so
    /// Enum.ToString on 0 may return either name. Values 8 to 11 have one name each.
    /// </summary>
    public enum BillStorageStatus
    {
        BSS_NO_ERROR        = 0,
        BSS_ALMOST_EMPTY    = 1,
        BSS_EMPTY           = 2,
        BSS_ALMOST_FULL     = 3,
        BSS_FULL            = 4,
        BSS_NOT_TESTED      = 5,
        BSS_WRONG_DENO      = 6,
        BSS_BILLS_NOT_VALID = 7,
        BillStorageStatusOK = BSS_NO_ERROR,
        Disconnected = 8,
        InvalidConfiguration = 9,
        FullFailure = 10,
        FullJammed = 11
    }

    /// <summary>
    /// Forward and backward pairs sit on consecutive numbers, with FW odd and BW equal to FW + 1;
    /// for example, BTSE_SPINE_FW is 9 and BTSE_SPINE_BW is 10. Values 23 and 24 have no name, so
    /// casting them gives an unnamed value.
    /// </summary>
    public enum BillTransportSection
    {
        BTSE_UNKNOWN                   = 0,
        BTSE_INLET_FW                  = 1,
        BTSE_INLET_BW                  = 2,
        BTSE_POSITIONER_FW             = 3,
        BTSE_POSITIONER_BW             = 4,
        BTSE_RECOGNITION_SENSOR_FW     = 5,
        BTSE_RECOGNITION_SENSOR_BW     = 6,
        BTSE_RS_SP_INTERFACE_FW        = 7,
        BTSE_RS_SP_INTERFACE_BW        = 8,
        BTSE_SPINE_FW                  = 9,
        BTSE_SPINE_BW                  = 10,
        BTSE_MODULE_INTERFACE_FW       = 11,
        BTSE_MODULE_INTERFACE_BW       = 12,
        BTSE_MODULE_FW                 = 13,
        BTSE_MODULE_BW                 = 14,
        BTSE_BT_SP_INTERFACE_FW        = 15,
        BTSE_BT_SP_INTERFACE_BW        = 16,
        BTSE_BOTTOM_TRANSPORT_FW       = 17,
        BTSE_BOTTOM_TRANSPORT_BW       = 18,
        BTSE_BUNDLER_FW                = 19,
        BTSE_BUNDLER_BW                = 20,
        BTSE_OUTLET_FW                 = 21,
        BTSE_OUTLET_BW                 = 22,
        BTSE_SPINE_EXIT_FW             = 25,
        BTSE_SPINE_EXIT_BW             = 26
    }

    public enum BillTransportStatus
    {
        BTS_OK              = 0,
        BTS_BILL_STOP       = 1,
        BTS_BILL_JAM        = 2,
        BTS_BILL_ERROR      = 3,
        BTS_TRANSPORT_ERROR = 4
    }

    public enum BundlerDivSystemErrorCode
    {
        BDEC_NO_ERROR                  = 0,
        BDEC_BLOCKED                   = 1,
        BDEC_CANNOT_POSITION           = 2,
        BDEC_EXTRACTION_POS_NOT_CONFIRMED = 3,
        BDEC_OUTLET_POS_NOT_CONFIRMED  = 4,
        BDEC_CANNOT_FIND_MARK          = 5,
        BDEC_NO_CYCLE_ALLOWED          = 6
    }

    public enum BundlerDivSystemFunctionalStatus
    {
        BDFS_UNKNOWN                 = 0,
        BDFS_BUNDLER_N_POSITION      = 1,
        BDFS_OUTLET_POSITION         = 2,
        BDFS_TRASHBIN_POSITION       = 3,
        BDFS_EXTRACTION_POSITION     = 4
    }

    /// <summary>
    /// OK is an alias of Ok (1), and default(CashTypeStatus) is Unknown (0).
    /// </summary>
    public enum CashTypeStatus
    {
        Unknown       = 0,
        Ok            = 1,
        WrongSetting  = 2,
        WrongBills    = 3,
        BillsNotValid = 4,
        OK = Ok
    }

    /// <summary>
    /// Four ushorts with no padding give the stated 8 bytes. In BillCassetteExchangeHistoryStruct,
    /// ModuleFullCount at bytes 6–7 lies where the loader view keeps ModuleEmptyCount, so reading
    /// the union through the wrong view mixes these two counters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct CashboxExchangeHistoryStruct
    {
        public ushort ModuleRemovalCount;

        public ushort ModuleChangedCount;

        public ushort LevelChangeCount;

        public ushort ModuleFullCount;
    }

    /// <summary>
    /// Pack = 2 lets NotArmedCount follow the 8-byte default failure history directly, so 8 + 2
    /// gives the declared Size of 10.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2, Size = 10)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct CashboxFailureHistoryStruct
    {
        public DefaultModuleFailureHistoryStruct ModuleFailureHistory;

        public ushort NotArmedCount;
    }

    public enum CashboxStackHeightErrorCode
    {
        CSHEC_NO_ERROR              = 0,
        CSHEC_SENSOR_STAYS_COVERED  = 1
    }

    public enum CashboxStackHeightFunctionalStatus
    {
        CSHFS_UNKNOWN    = 0,
        CSHFS_OK         = 1,
        CSHFS_LAST_BUNDLE = 2,
        CSHFS_MAX_HEIGHT = 3,
        CSHFS_HIGH       = 4
    }

    /// <summary>
    /// Values are sparse and not listed in order (CT_BASIC_FLAP 88 comes after 91). Every ElementId
    /// and ModuleClass value carries one of these numbers in its upper 16 bits.
    /// </summary>
    public enum ClassType
    {
        CT_UNKNOWN                  = 0,
        CT_BASIC_MOTOR              = 1,
        CT_BUNDLER_DIV_SYSTEM       = 2,
        CT_DETECTOR                 = 3,
        CT_DIVERTER_PROXY           = 4,
        CT_RECOGNITION_SENSOR       = 6,
        CT_MOTOR_PROXY              = 7,
        CT_POSITIONER               = 8,
        CT_STACKER                  = 12,
        CT_TAPE_POSITION_PROXY      = 13,
        CT_MODULE_INTERFACE         = 14,
        CT_COVER                    = 15,
        CT_COMPONENT                = 16,
        CT_PRESSURE_PLATE_PROXY     = 17,
        CT_FLAP                     = 18,
        CT_CASH_MODULES_LOCK        = 29,
        CT_CASHBOX_STACK_HEIGHT     = 86,
        CT_LOADER_STACK_HEIGHT_PROXY = 91,
        CT_BASIC_FLAP               = 88,
        CT_SPINE_INTERFACE_DIVERTER = 168
    }

    public enum ComponentStatus
    {
        NoError        = 0,
        InvalidChecksum = 1,
        Missing        = 2,
        OtherError     = 3,
        NotTested      = 4
    }

    /// <summary>
    /// The 20 requirement entries take 20 × 16 = 320 of the 350 bytes, and Pack = 2 keeps each
    /// field on at most a 2-byte boundary. Requirements is null in a newly created managed value
    /// until it is assigned; marshaling from native memory always produces exactly 20 entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2, Size = 350)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct ComponentStruct
    {
        public uint Id;

        public FullVersionStruct Version;

        /// <summary>
        /// Status is a raw uint; cast to ComponentStatus, values 0 to 4 have names.
        /// </summary>
        public uint Status;

        public uint Size;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20, ArraySubType = UnmanagedType.Struct)]
        public VersionRequirementStruct[] Requirements;
    }

    public enum CoverFunctionalStatus
    {
        CFS_UNKNOWN = 0,
        CFS_OPENED  = 1,
        CFS_CLOSED  = 2
    }

    /// <summary>
    /// Four ushorts give the 8 bytes that CashboxFailureHistoryStruct and
    /// ModuleFailureHistoryStruct embed at their start.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct DefaultModuleFailureHistoryStruct
    {
        public ushort HardwareFailureCount;
        public ushort BillJamCount;
        public ushort BillErrorCount;
        public ushort TransportErrorCount;
    }

    public enum DiverterErrorCode
    {
        DIEC_NO_ERROR          = 0,
        DIEC_CANNOT_MOVE_TO_SPINE = 1,
        DIEC_CANNOT_MOVE_TO_MODULE = 2,
        DIEC_CANNOT_STAY_TO_MODULE = 3,
        DIEC_COM_BREAKDOWN     = 4
    }

    public enum DiverterFunctionalStatus
    {
        DIFS_UNKNOWN       = 0,
        DIFS_SPINE_POSITION = 1,
        DIFS_MODULE_POSITION = 2
    }

    /// <summary>
    /// Every value here divided by 65536 equals a ClassType number. For example, STACKER_ID 786432
    /// / 65536 = 12 = CT_STACKER, and SPINE_INTERFACE_DIVERTER_ID 11010048 / 65536 = 168 =
    /// CT_SPINE_INTERFACE_DIVERTER. The low 16 bits tell elements of the same class apart.
    /// </summary>
    public enum ElementId : uint
    {
        BUNDLER_DIV_SYSTEM_ID                    = 131072u,
        RECOGNITION_SENSOR_ID                    = 393216u,
        POSITIONER_ID                            = 524288u,
        STACKER_ID                               = 786432u,
        CASHBOX_STACK_HEIGHT_ID                  = 5636096u,
        /// <summary>
        /// Each *_CLASS value is the bare class number with zero low bits, and its MIN/MAX pair
        /// bounds the ids just above it. For example, 262145 to 262154 spans ten ids counting both
        /// ends, as do the tape, pressure plate and antifishing flap ranges.
        /// </summary>
        SPINE_DIVERTER_CLASS                     = 262144u,
        MIN_SPINE_DIVERTER_ID                    = 262145u,
        MAX_SPINE_DIVERTER_ID                    = 262154u,
        TAPE_POSITION_CLASS                      = 851968u,
        MIN_TAPE_POSITION_ID                     = 851969u,
        MAX_TAPE_POSITION_ID                     = 851978u,
        PRESSURE_PLATE_CLASS                     = 1114112u,
        MIN_PRESSURE_PLATE_ID                    = 1114113u,
        MAX_PRESSURE_PLATE_ID                    = 1114122u,
        ANTIFISHING_FLAP_CLASS                   = 1179648u,
        MIN_ANTIFISHING_FLAP_ID                  = 1179649u,
        MAX_ANTIFISHING_FLAP_ID                  = 1179658u,
        /// <summary>
        /// OUTLET_FLAP_ID (1179904) shares flap class number 18 with the antifishing range, but its
        /// low part is 256, well above MAX_ANTIFISHING_FLAP_ID's low part of 10.
        /// </summary>
        OUTLET_FLAP_ID                           = 1179904u,
        SPINE_INTERFACE_DIVERTER_ID              = 11010048u,
        SPINE_INTERFACE_MOTOR                    = 65792u,
        BUNDLER_TRANSPORT_MOTOR                  = 66048u,
        MAIN_TRANSPORT_MOTOR                     = 66049u,
        STACKER_MOTOR                            = 66050u,
        BILL_INTAKE_MOTOR                        = 66304u,
        BUNDLER_DIVERTER_SYSTEM_MOTOR            = 66560u,
        MOTOR_PROXY_CLASS                        = 458752u,
        /// <summary>
        /// Recycler motors 458753–458762 and loader motors 458802–458811 are both ten-wide ranges
        /// under MOTOR_PROXY_CLASS (class 7); the numbers between the two ranges belong to neither.
        /// </summary>
        MIN_RECYCLER_MOTOR_ID                    = 458753u,
        MAX_RECYCLER_MOTOR_ID                    = 458762u,
        MIN_LOADER_MOTOR_ID                      = 458802u,
        MAX_LOADER_MOTOR_ID                      = 458811u,
        RECOGNITION_SENSOR_BILL_SENSOR_UP        = 197376u,
        RECOGNITION_SENSOR_BILL_SENSOR_DOWN      = 197377u,
        BUNDLER_DIVERTER_SYSTEM_DIVERTER_POSITION_SENSOR = 197632u,
        BUNDLER_DIVERTER_SYSTEM_ANGULAR_POSITION_SENSOR = 197633u,
        STACKER_HOME_POSITION_SENSOR             = 197634u,
        RECOGNITION_SENSOR_COVER                 = 983040u,
        BILL_INTAKE_COVER                        = 983041u,
        SPINE_COVER                              = 983042u,
        INLET_BILL_SENSOR                        = 197120u,
        XCHANNEL_DETECTOR                        = 198144u,
        BILL_WIDTH_SENSOR                        = 197121u,
        BILL_INTAKE_BILL_SENSOR                  = 196869u,
        POSITIONER_BILL_SENSOR                   = 196864u,
        BOTTOM_TRANSPORT_BILL_SENSOR             = 196871u,
        OUTLET_BILL_SENSOR                       = 196872u,
        BILL_AND_DRUM_SENSOR                     = 196870u,
        BUNDLER_INTERFACE_SENSOR                 = 196875u,
        /// <summary>
        /// Loader bill sensors span five ids (198480–198484), recycler bill sensors ten
        /// (198450–198459) and spine bill sensors five (198402–198406), all under detector class 3.
        /// </summary>
        MIN_LOADER_BILL_SENSOR_ID                = 198480u,
        MAX_LOADER_BILL_SENSOR_ID                = 198484u,
        MIN_RECYCLER_BILL_SENSOR_ID              = 198450u,
        MAX_RECYCLER_BILL_SENSOR_ID              = 198459u,
        MIN_SPINE_BILL_SENSOR_ID                 = 198402u,
        MAX_SPINE_BILL_SENSOR_ID                 = 198406u,
        OUTLET_FLAP_SENSOR                       = 197635u
    }

    /// <summary>
    /// Cashbox.ErrorCode reuses these same numbers for the codes it names, so a cast between the
    /// two keeps the meaning of the shared values.
    /// </summary>
    public enum ErrorCode
    {
        MODEC_NO_ERROR         = 0,
        MODEC_COM_BREAKDOWN    = 1,
        MODEC_INCOMPATIBLE_MODULE = 2,
        MODEC_MISSING_MODULE   = 3,
        MODEC_OPENED           = 4,
        MODEC_WRONG_MODULE_TYPE = 5,
        MODEC_BOOT_RUNNING     = 6,
        MODEC_CANNOT_EXTRACT_BILL = 7,
        MODEC_INCOMPATIBLE_SOFTWARE = 8,
        MODEC_MODULE_NOT_DETECTED = 9,
        MODEC_SHUTTER_CLOSED   = 10,
        MODEC_NO_COM           = 11,
        MODEC_SIGNAL_TOO_HIGH  = 12,
        MODEC_SIGNAL_TOO_LOW   = 13
    }

    public enum FlapErrorCode
    {
        FEC_NO_ERROR           = 0,
        FEC_STAYS_CLOSED       = 1,
        FEC_COM_BREAKDOWN      = 2,
        FEC_STAYS_OPENED       = 3
    }

    public enum FlapFunctionalStatus
    {
        FFS_UNKNOWN    = 0,
        FFS_CLOSED     = 1,
        FFS_OPENED     = 2
    }

    /// <summary>
    /// Uses the same numbers as Loader.FunctionalStatus, so a cast between the two keeps the
    /// meaning.
    /// </summary>
    public enum LoaderFunctionalStatus
    {
        PFS_UNKNOWN    = 0,
        PFS_POSITIONNED = 1,
        PFS_PREFEEDED  = 2
    }

    /// <summary>
    /// Holds a single raw byte when marshaled and has no typed fields; data is null until it is
    /// assigned or filled by marshaling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    [NativeCppClass]
    [UnsafeValueType]
    public struct MainModuleElementStatusItemStructBytes
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public byte[] data;
    }

    /// <summary>
    /// Exposes 20 raw bytes with no typed fields; Size and SizeConst agree, so the marshaled size
    /// is exactly 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2, Size = 20)]
    [NativeCppClass]
    [UnsafeValueType]
    public struct MainModuleStatusItem
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] data;
    }

    public enum MaintenanceStatus
    {
        Ok                    = 0,
        MaintenanceRecommended = 1
    }

    /// <summary>
    /// Every class has 917504 / 65536 = 14 = CT_MODULE_INTERFACE in its upper bits, and the classes
    /// differ in steps of 256 below that: MAIN 0, SPINE 256, CASHBOX 512, RECYCLER 768, LOADER
    /// 1024, CASHMODULELOCK 1280, BUNDLER 1536 and BARCODE_READER 1792.
    /// </summary>
    public enum ModuleClass
    {
        BARCODE_READER_CLASS = 919296,
        BUNDLER_CLASS        = 919040,
        CASHBOX_CLASS        = 918016,
        CASHMODULELOCK_CLASS = 918784,
        LOADER_CLASS         = 918528,
        MAIN_MODULE_CLASS    = 917504,
        RECYCLER_CLASS       = 918272,
        SPINE_CLASS          = 917760
    }

    /// <summary>
    /// Size pins the struct at 16 bytes. The 8-byte default history and the 2-byte
    /// ExtractionEventCount leave the loader transport details, together with any padding, to fill
    /// the rest up to byte 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct ModuleFailureHistoryStruct
    {
        public DefaultModuleFailureHistoryStruct ModuleFailureHistory;

        public ushort ExtractionEventCount;

        public LoaderTransportErrorDetailsStruct TransportErrorDetails;
    }

    /// <summary>
    /// Size takes 4 bytes and the 16 four-byte module ids take 64, giving exactly 68, so Pack = 2
    /// adds no padding. The array always marshals as 16 slots whatever Size holds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2, Size = 68)]
    [NativeCppClass]
    internal struct ModuleIdListStruct
    {
        public uint Size;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.Struct)]
        public ModulesStruct[] Modules;
    }

    /// <summary>
    /// Two ushorts fill the declared 4 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct ModuleRestartHistoryStruct
    {
        public ushort PowerUpCount;

        public ushort InternalResetCount;
    }

    /// <summary>
    /// Has the same 8-byte shape as ModuleStatusOverviewBaseClassStruct. OperationalStatus is a raw
    /// uint that callers cast to the OperationalStatus enum to get a name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct ModuleStatusBaseClassStruct
    {
        public uint Id;

        public uint OperationalStatus;
    }

    /// <summary>
    /// Holds 32 raw bytes with no typed fields, so no per-field meaning is declared here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2, Size = 32)]
    [NativeCppClass]
    [UnsafeValueType]
    public struct ModuleStatusOverview
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] data;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct ModuleStatusOverviewBaseClassStruct
    {
        public uint Id;

        public uint OperationalStatus;
    }

    /// <summary>
    /// Every module variant starts at offset 8, right after the 8-byte base of Id and
    /// OperationalStatus, so the variants overlap and only the one matching the module type holds
    /// meaningful data. The 544-byte size covers the largest variant, the main module's 536 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 544)]
    internal struct ModuleStatusStruct
    {
        /// <summary>
        /// Base sits at offset 0, outside the overlapping variants, so Id and OperationalStatus
        /// read correctly whichever variant follows and can be examined before choosing one.
        /// </summary>
        [FieldOffset(0)]
        public ModuleStatusBaseClassStruct Base;

        /// <summary>
        /// The union members sit at the same offset, so adding a variant larger than 536 bytes
        /// would need the total Size raised to match.
        /// </summary>
        [FieldOffset(8)]
        public MainModuleStatusStruct MainModuleStatus;

        [FieldOffset(8)]
        public BundlerStatusStruct BundlerStatus;

        [FieldOffset(8)]
        public RecyclerStatusStruct RecyclerStatus;

        [FieldOffset(8)]
        public CashboxStatusStruct CashboxStatus;

        [FieldOffset(8)]
        public SpineStatusStruct SpineStatus;

        [FieldOffset(8)]
        public LoaderStatusStruct LoaderStatus;
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct ModulesStruct
    {
        public uint ModuleId;
    }

    public enum MotorErrorCode
    {
        MEC_NO_ERROR        = 0,
        MEC_COM_BREAKDOWN   = 1,
        MEC_NOT_STARTED     = 2,
        MEC_SPEED_TO_LOW    = 3
    }

    public enum MotorFunctionalStatus
    {
        MFS_UNKNOWN  = 0,
        MFS_STOPPED  = 1,
        MFS_RUNNING  = 2
    }

    /// <summary>
    /// Uses the same numbers as the eleven motor entries of ElementId, so a value can be cast from
    /// one enum to the other. ElementId is uint and this enum is int, so the cast must be explicit.
    /// </summary>
    public enum MotorId
    {
        SPINE_INTERFACE_MOTOR         = 65792,
        BUNDLER_TRANSPORT_MOTOR       = 66048,
        MAIN_TRANSPORT_MOTOR          = 66049,
        STACKER_MOTOR                 = 66050,
        BILL_INTAKE_MOTOR             = 66304,
        BUNDLER_DIVERTER_SYSTEM_MOTOR = 66560,
        MOTOR_PROXY_CLASS             = 458752,
        MIN_RECYCLER_MOTOR_ID         = 458753,
        MAX_RECYCLER_MOTOR_ID         = 458762,
        MIN_LOADER_MOTOR_ID           = 458802,
        MAX_LOADER_MOTOR_ID           = 458811
    }

    /// <summary>
    /// Several names share a number. 0 is MOS_OPERATIONAL, Operational and OK; 1 is
    /// MOS_CHECKING_ERROR, CheckingError and Unknown; 2 has four names; 3 is OperationalDegraded
    /// and Poor; and 4 has two. Good (5) and NotInOperation (6) have no MOS_ form.
    /// default(OperationalStatus) is 0, which reads as Operational, and ToString on a shared value
    /// may return any of its names.
    /// </summary>
    public enum OperationalStatus : uint
    {
        MOS_SW_LOCKED     = 4u,
        MOS_NOT_OPERATIONAL = 2u,
        MOS_CHECKING_ERROR = 1u,
        MOS_OPERATIONAL   = 0u,
        SoftwareLocked     = 4u,
        OperationalDegraded = 3u,
        CheckingError      = 1u,
        NotOperational     = 2u,
        Operational        = 0u,
        OK                 = Operational,
        NotWorking         = NotOperational,
        Unoperational      = NotOperational,
        Poor               = OperationalDegraded,
        Unknown            = CheckingError,
        Good               = 5u,
        NotInOperation     = 6u
    }

    public enum PositionerErrorCode
    {
        PEC_NO_ERROR               = 0,
        PEC_CANNOT_MOVE_TO_POSITIONING = 1
    }

    public enum PositionerFunctionalStatus
    {
        POS_UNKNOWN    = 0,
        POS_POSITIONING = 1,
        POS_TRANSPORT  = 2
    }

    public enum PressurePlateErrorCode
    {
        PPEC_NO_ERROR      = 0,
        PPEC_COM_BREAKDOWN = 1,
        PPEC_PLATE_BLOCKED = 2,
        PPEC_PLATE_TOO_LOW = 3,
        PPEC_FULL          = 4
    }

    public enum PressurePlateFunctionalStatus
    {
        PPFS_UNKNOWN      = 0,
        PPFS_POSITIONNED = 1,
        PPFS_MOVED_DOWN   = 2
    }

    public enum RecognitionSensorErrorCode
    {
        RSEC_NO_ERROR                  = 0,
        RSEC_OFFSET_COMPENSATION_ERROR = 1,
        RSEC_REMAINING_OFFSET_TOO_LOW  = 2,
        RSEC_REMAINING_OFFSET_TOO_HIGH = 3,
        RSEC_CANNOT_REGULATE_FOR_DSR_IDENT = 4,
        RSEC_C_COEF_DIV_BY_ZERO        = 5,
        RSEC_C_COEF_NEG_VALUE          = 6,
        RSEC_C_COEF_OVERFLOW           = 7,
        RSEC_C_COEF_OUT_OF_RANGE       = 8,
        RSEC_CANNOT_REGULATE           = 9
    }

    /// <summary>
    /// Three ushorts give 6 bytes. As the smallest view in BillCassetteExchangeHistoryStruct, it
    /// leaves that union's last 6 bytes unread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 6)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct RecyclerExchangeHistory
    {
        public ushort ModuleRemovalCount;

        public ushort ModuleChangedCount;

        public ushort LevelChangeCount;
    }

    public enum SensorFunctionalStatus
    {
        DFS_UNKNOWN        = 0,
        DFS_UNCOVERED      = 1,
        DFS_COVERED        = 2,
        DFS_PARTIALLY_COVERED = 3,
        DFS_DETECT_1       = 4,
        DFS_DETECT_2       = 5
    }

    /// <summary>
    /// Uses the same numbers as the sensor and cover entries of ElementId, except
    /// OUTLET_FLAP_SENSOR (197635), which has no name here, so casting that value gives an unnamed
    /// value.
    /// </summary>
    public enum SensorId
    {
        RECOGNITION_SENSOR_BILL_SENSOR_UP        = 197376,
        RECOGNITION_SENSOR_BILL_SENSOR_DOWN      = 197377,
        BUNDLER_DIVERTER_SYSTEM_DIVERTER_POSITION_SENSOR = 197632,
        BUNDLER_DIVERTER_SYSTEM_ANGULAR_POSITION_SENSOR = 197633,
        STACKER_HOME_POSITION_SENSOR             = 197634,
        RECOGNITION_SENSOR_COVER                 = 983040,
        BILL_INTAKE_COVER                        = 983041,
        SPINE_COVER                              = 983042,
        INLET_BILL_SENSOR                        = 197120,
        XCHANNEL_DETECTOR                        = 198144,
        BILL_WIDTH_SENSOR                        = 197121,
        BILL_INTAKE_BILL_SENSOR                  = 196869,
        POSITIONER_BILL_SENSOR                   = 196864,
        BOTTOM_TRANSPORT_BILL_SENSOR             = 196871,
        OUTLET_BILL_SENSOR                       = 196872,
        BILL_AND_DRUM_SENSOR                     = 196870,
        BUNDLER_INTERFACE_SENSOR                 = 196875,
        MIN_LOADER_BILL_SENSOR_ID                = 198480,
        MAX_LOADER_BILL_SENSOR_ID                = 198484,
        MIN_RECYCLER_BILL_SENSOR_ID              = 198450,
        MAX_RECYCLER_BILL_SENSOR_ID              = 198459,
        MIN_SPINE_BILL_SENSOR_ID                 = 198402,
        MAX_SPINE_BILL_SENSOR_ID                 = 198406
    }

    public enum SpineInterfaceDiverterErrorCode
    {
        SIDEC_NO_ERROR             = 0,
        SIDEC_CANNOT_MOVE_TO_RS2SP = 1,
        SIDEC_CANNOT_MOVE_TO_SP2BT = 2,
        SIDEC_CANNOT_STAY_TO_SP2BT = 3,
        SIDEC_NO_CYCLE_ALLOWED     = 4
    }

    public enum SpineInterfaceDiverterFunctionalStatus
    {
        SIDFS_UNKNOWN               = 0,
        SIDFS_RECOGNITION_SENSOR_TO_SPINE_POSITION = 1,
        SIDFS_SPINE_TO_BOTTOM_TRANSPORT_POSITION = 2
    }

    public enum StackerErrorCode
    {
        STEC_NO_ERROR              = 0,
        STEC_CANNOT_POSITION       = 1,
        STEC_CANNOT_MOVE_TO_TRASHBIN = 2,
        STEC_HARDWARE_FAILURE      = 3,
        STEC_BLOCKED_AT_HOME       = 4,
        STEC_BLOCKED_AT_BILL_PATH  = 5,
        STEC_BLOCKED_AT_CB_ENTRY   = 6,
        STEC_BLOCKED_AROUND_HOME   = 7,
        STEC_BLOCKED_IN_CB         = 8,
        STEC_STOPPED_AT_BILL_PATH  = 9,
        STEC_STOPPED_AT_CB_ENTRY   = 10,
        STEC_STOPPED_IN_CB         = 11,
        STEC_NO_CYCLE_ALLOWED      = 12
    }

    public enum StackerFunctionalStatus
    {
        SFS_UNKNOWN      = 0,
        SFS_HOME_POSITION = 1,
        SFS_TRASHBIN_POSITION = 2
    }

    public enum TapePositionErrorCode
    {
        TPEC_NO_ERROR        = 0,
        TPEC_COM_BREAKDOWN   = 1,
        TPEC_NO_STEP_FOR_BILL_REEL = 2,
        TPEC_NO_STEP_FOR_TAPE_REEL = 3
    }

    public enum TapePositionFunctionalStatus
    {
        TPFS_UNKNOWN       = 0,
        TPFS_MIN_POSITION  = 1,
        TPFS_ZERO_BILL_POSITION = 2,
        TPFS_OK            = 3,
        TPFS_LAST_BILL_POSITION = 4,
        TPFS_MAX_POSITION  = 5
    }

    /// <summary>
    /// Two uints plus the 8-byte VersionStruct add up to the declared 16 bytes, which is the
    /// per-entry stride of ComponentStruct.Requirements.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    internal struct VersionRequirementStruct
    {
        public uint ModuleType;

        public uint ComponentType;

        public VersionStruct Version;
    }

    /// <summary>
    /// Two uints fill the declared 8 bytes with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct VersionStruct
    {
        public uint Major;

        public uint Minor;
    }
}

namespace BNRNativeWrapper.Module.Bundler
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct BundlerElementStatusItemStruct
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] data;
    }

    /// <summary>
    /// With no StructLayout the C# default of sequential layout applies. Four uint fields come
    /// first, then 26 items of 16 bytes each, for 16 + 416 = 432 bytes, which fits in the 536 bytes
    /// after the base in ModuleStatusStruct.
    /// </summary>
    [NativeCppClass]
    [UnsafeValueType]
    internal struct BundlerStatusStruct
    {
        public uint ErrorCode;

        public uint FunctionalStatus;

        public uint BillStorageStatus;

        /// <summary>
        /// Size comes before the fixed array, and the array always marshals as 26 items whatever
        /// Size holds.
        /// </summary>
        public uint Size;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26, ArraySubType = UnmanagedType.Struct)]
        public BundlerElementStatusItemStruct[] Items;
    }

    /// <summary>
    /// With no StructLayout, the default sequential layout applies, so this is a single 4-byte
    /// uint.
    /// </summary>
    [NativeCppClass]
    [UnsafeValueType]
    internal struct BundlerUseHistoryStruct
    {
        public uint CycleCount;
    }

    /// <summary>
    /// Each number has both a BUEC_ name and a plain name; for example, 3 is both
    /// BUEC_INIT_REQUIRED and InitRequired, so either spelling compares equal.
    /// </summary>
    public enum ErrorCode
    {
        BUEC_NO_ERROR             = 0,
        NoError                  = 0,
        BUEC_CANNOT_FIND_MARK      = 1,
        CannotFindMark           = 1,
        BUEC_CANNOT_INIT_WITH_BILLS = 2,
        CannotInitWithBills       = 2,
        BUEC_INIT_REQUIRED         = 3,
        InitRequired            = 3
    }

    /// <summary>
    /// BUFS_POSITIONNED and Positioned are both 1, and BUFS_UNKNOWN and Unknown are both 0.
    /// </summary>
    public enum FunctionalStatus
    {
        BUFS_UNKNOWN       = 0,
        Unknown           = 0,
        BUFS_POSITIONNED   = 1,
        Positioned        = 1
    }
}

namespace BNRNativeWrapper.Module.Cashbox
{
    /// <summary>
    /// Each item is 16 raw bytes, so the 26 items fill 416 bytes of CashboxStatusStruct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct CashboxElementStatusItemStruct
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] data;
    }

    /// <summary>
    /// With no StructLayout, the default sequential layout applies: four uints, then 26 items of 16
    /// bytes, for 432 bytes after ModuleStatusStruct's 8-byte base. The second field is
    /// OperationalStatus where the bundler variant has FunctionalStatus, so the same offset holds a
    /// different kind of value in each variant.
    /// </summary>
    [NativeCppClass]
    [UnsafeValueType]
    internal struct CashboxStatusStruct
    {
        public uint ErrorCode;

        public uint OperationalStatus;

        public uint BillStorageStatus;

        public uint Size;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26, ArraySubType = UnmanagedType.Struct)]
        public CashboxElementStatusItemStruct[] Items;
    }

    /// <summary>
    /// The numbers match Module.ErrorCode: 1 com breakdown, 2 incompatible, 3 missing, 5 wrong
    /// type, 6 boot, 9 not detected, 10 shutter closed and 11 no com. Values 4, 7, 8, 12 and 13
    /// have no name here, and 0, 2, 3, 9 and 10 also carry a CEC_ alias.
    /// </summary>
    public enum ErrorCode
    {
        CEC_NO_ERROR              = 0,
        NoError                  = 0,
        ComBreakDown             = 1,
        CEC_INCOMPATIBLE_MODULE   = 2,
        IncompatibleModule       = 2,
        CEC_MODULE_MISSING        = 3,
        ModuleMissing            = 3,
        WrongModuleType          = 5,
        BootRunning             = 6,
        CEC_MODULE_NOT_DETECTED   = 9,
        ModuleNotDetected       = 9,
        CEC_SHUTTER_CLOSED        = 10,
        ShutterClosed            = 10,
        NoCom                   = 11
    }
}

namespace BNRNativeWrapper.Module.Loader
{
    /// <summary>
    /// Value 1 has three names (LFS_POSITIONNED, Positioned, Positionned), and so does 2
    /// (LFS_PREFEEDED, Prefeed, Prefeeded). All of them compare equal, but ToString on 1 or 2
    /// returns only one name.
    /// </summary>
    public enum FunctionalStatus
    {
        LFS_UNKNOWN       = 0,
        Unknown          = 0,
        LFS_POSITIONNED   = 1,
        Positioned       = 1,
        Positionned      = 1,
        LFS_PREFEEDED     = 2,
        Prefeed          = 2,
        Prefeeded        = 2
    }

    /// <summary>
    /// Pack = 2 and Size 16 keep each item at 16 raw bytes, the same item size used by the bundler
    /// and cashbox items.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2, Size = 16)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct LoaderElementStatusItemStruct
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] data;
    }

    /// <summary>
    /// Six ushorts give 12 bytes, the largest view and therefore the full Size of
    /// BillCassetteExchangeHistoryStruct. WrongBillsCount and BillNotValidCount, at bytes 8–11,
    /// exist only in this view.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct LoaderExchangeHistoryStruct
    {
        public ushort ModuleRemovalCount;

        public ushort ModuleChangedCount;

        public ushort LevelChangeCount;

        public ushort ModuleEmptyCount;

        public ushort WrongBillsCount;

        public ushort BillNotValidCount;
    }
}
