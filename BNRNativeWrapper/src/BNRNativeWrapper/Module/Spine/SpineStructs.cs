using BNRNativeWrapper;
using System.Runtime.InteropServices;

namespace BNRNativeWrapper.Module.Spine
{
    /// <summary>
    /// With default sequential layout this struct is two uints, 8 bytes, with no padding.
    /// </summary>
    unsafe struct DiverterUseHistoryStruct
    {
        /// <summary>
        /// 分配機ＩＤ 0:ＶＳＫ用分配機（５８枚機構用）、
        /// １：スタッカー（２０枚機構用）、２：ＮＶ２４
        /// </summary>
        public uint Id;
        public uint CycleCount;
    }

    /// <summary>
    /// This has the same 16-byte opaque layout as the recycler item. Any change must keep Size,
    /// Pack and SizeConst consistent with the native record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2, Size = 16)]
    unsafe struct SpineElementStatusItemStruct
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] data;
    }

    /// <summary>
    /// Persistence.cssのSpineStatusStruct構造体と対になる構造体
    /// </summary>
    unsafe struct SpineStatusStruct
    {
        /// <summary>
        /// エラーコード
        /// CSSのRFErrorCodeに対応
        /// </summary>
        public uint ErrorCode;

        /// <summary>
        /// 鈔票搬送状態
        /// CSSのModuleRunStatusに対応
        /// </summary>
        public uint BillTransportStatus;

        /// <summary>
        /// 鈔票搬送状態　詳細（搬送稼動中の時の鈔票搬送部位）
        /// 搬送稼動中以外の時のデータ項目は０とする
        /// CSSのModuleRunningSectionに対応
        /// </summary>
        public uint BillTransportSection;

        /// <summary>
        /// 下位２６バイト分の構造体配列のサイズ
        /// </summary>
        public uint Size;

        /// <summary>
        /// ・－／Ｕ内部情報状態（２３８ｂｙｔｅｓ）
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26, ArraySubType = UnmanagedType.Struct)]
        public SpineElementStatusItemStruct[] Items;
    };
}
