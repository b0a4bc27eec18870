/*
 * Declares the main module's error codes and the structs laid out for marshaling its status and
 * use history. The element status item is a union in which every view reinterprets the same bytes,
 * so the caller must choose the view that matches what those bytes describe. The status struct
 * pairs a Size count of valid entries with a fixed 26-slot item array. The use-history struct
 * packs to 2 bytes, so its five uint counters start at offset 2 right after the ushort, giving 2 +
 * 5×4 = 22 bytes.
 */
using BNRNativeWrapper;
using System.Runtime.InteropServices;

namespace BNRNativeWrapper.Module.MainModule
{
    /// <summary>
    /// The underlying type is int, so a value read from a uint ErrorCode field needs an explicit
    /// cast to become one of these members.
    /// </summary>
    public enum ErrorCode : int
    {
        MMEC_NO_ERROR = 0,    //エラーなし
        MMEC_INCOMPATIBLE_SW = 1,
        MMEC_OPENED = 2,
        MMEC_BOOT_RUNNING = 3,    //起動処理中
    }
    /// <summary>
    /// Size = 20 gives each item at least 20 bytes, and Pack = 1 adds no padding between fields.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 20)]
    unsafe struct MainModuleElementStatusItemStruct
    {
        /// <summary>
        /// Every field sits at offset 0, so writing through one view changes what all the other
        /// views read.
        /// </summary>
        [FieldOffset(0)]
        public ElementStatusStruct elementStatus;
        [FieldOffset(0)]
        public SensorStatusStruct sensorStatus;
        [FieldOffset(0)]
        public CoverStatusStruct coverStatus;
        [FieldOffset(0)]
        public MotorStatusStruct motorStatus;
        [FieldOffset(0)]
        public StackerStatusStruct stackerStatus;
        [FieldOffset(0)]
        public BundlerDivSystemStatusStruct bundlerDivSystemStatus;
        [FieldOffset(0)]
        public RecognitionSensorStatusStruct recognitionSensorStatus;
        [FieldOffset(0)]
        public PositionerStatusStruct positionerStatus;
        [FieldOffset(0)]
        public CashboxStackHeightStatusStruct cashboxStackHeightStatus;
        [FieldOffset(0)]
        public FlapStatusStruct outletFlapStatus;
        [FieldOffset(0)]
        public SpineInterfaceDiverterStatusStruct spineInterfaceDiverterStatus;
    }

    /// <summary>
    /// Persistence.cssのMainModuleStatusStruct構造体と対になる構造体
    /// </summary>
    unsafe struct MainModuleStatusStruct
    {
        /// <summary>
        /// エラーコード
        /// Persistence.cssのMainModuleErrorCode構造体に対応するユーザ向けにサマライズしたエラーコード
        /// </summary>
        public uint ErrorCode;
        /// <summary>
        /// 鈔票搬送状態
        /// Persistence.cssのMainModuleStatus構造体に対応
        /// </summary>
        public uint BillTransportStatus;
        /// <summary>
        /// 鈔票搬送状態詳細
        /// Persistence.cssのMainModuleStatus構造体に対応
        /// </summary>
        public uint BillTransportSection;
        /// <summary>
        /// 下記の配列の有効なSize
        /// </summary>
        public uint Size;
        /// <summary>
        /// 鈔票搬送状態詳細
        /// Persistence.cssのMainModuleStatus構造体に対応
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26, ArraySubType = UnmanagedType.Struct)]
        public MainModuleStatusItem[] Items;
    };

    /// <summary>
    /// ・－／取扱履歴（４８)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2, Size = 22)]
    unsafe struct MainModuleUseHistoryStruct
    {
        /// <summary>
        /// リペア（エラー解除）回数（０～３２７６７）
        /// </summary>
        public ushort  RepairCount;
        /// <summary>
        /// 鈔票搬送稼動全体サイクル数
        /// </summary>
        public uint MainTransportCycleCount;
        /// <summary>
        /// スタッカー稼動サイクル数
        /// </summary>
        public uint StackerCycleCount;
        /// <summary>
        /// バンドラ分離部稼働サイクル数
        /// </summary>
        public uint BundlerDivSystemCycleCount;
        /// <summary>
        /// 取り込み稼働サイクル数
        /// </summary>
        public uint BillIntakeCycleCount;
        /// <summary>
        /// ポジショナ稼働サイクル数
        /// </summary>
        public uint PositionerCycleCount;
    }
}
