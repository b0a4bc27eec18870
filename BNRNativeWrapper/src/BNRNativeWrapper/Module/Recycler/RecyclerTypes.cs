using BNRNativeWrapper;
using System.Runtime.InteropServices;

namespace BNRNativeWrapper.Module.Recycler
{
    /// <summary>
    /// Several names share one value. This means Enum.ToString or a switch on the value cannot tell
    /// the aliases apart, so compare numeric values instead.
    /// </summary>
    public enum FunctionalStatus : int
    {
        RFS_UNKNOWN = 0,                //機能があるのか現はっきりしないなど　不明
        Unknown = RFS_UNKNOWN,

        /// <summary>
        /// C# lets an enum member refer to a member declared later. Positioned, Positionned and
        /// RFS_POSITIONNED are therefore all 1.
        /// </summary>
        Positioned = RFS_POSITIONNED,    //ポジショニング完了 BILL TRANSPORTエラーのリカバリではない、もしくはリペア未実施状態
        Positionned = Positioned,
        RFS_POSITIONNED = 1,    //ポジショニング完了 BILL TRANSPORTエラーのリカバリではない、もしくはリペア未実施状態

        /// <summary>
        /// Parking is an alias of RFS_PARKING, which has the value 2.
        /// </summary>
        Parking = RFS_PARKING,
        RFS_PARKING = 2,    //エラー要因による駐車処理中 BILL TRANSPORTエラーのリカバリではない、もしくはリペア未実施状態

        Parked = RFS_PARKED,         //対象モジュールが駐車状態
        RFS_PARKED = 3,        //対象モジュールが駐車状態
    }

    /// <summary>
    /// The status item is kept as 16 opaque bytes. Size = 16 matches SizeConst, so each of the 26
    /// items occupies exactly 16 bytes when marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2, Size = 16)]
    unsafe struct RecyclerElementStatusItemStruct
    {
        /// <summary>
        /// ByValArray copies the bytes inline instead of passing a pointer. The managed array must
        /// have exactly 16 elements when marshalled back.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] data;
    }

    /// <summary>
    /// Persistence.cssのRecyclerStatusStruct構造体と対になる構造体
    /// </summary>
    unsafe struct RecyclerStatusStruct
    {
        /// <summary>
        /// エラーコード
        /// CSSのRFErrorCodeに対応
        /// </summary>
        public uint ErrorCode;
        /// <summary>
        /// 機能状態
        /// CSSのFunctionalStatusに対応
        /// </summary>
        public uint FunctionalStatus;

        /// <summary>
        /// 収納集積状態
        /// CSSのCashboxStatusに対応
        /// </summary>
        public uint BillStorageStatus;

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
        /// 紙幣種類状態　
        /// 紙幣種類状態（ビットがONなら有効です。
        //ビット１：券種１償却満了　～　ビット２０：券種２０償却満了）
        /// </summary>
        public uint CashTypeStatus;

        /// <summary>
        /// 下位２６バイト分の構造体配列のサイズ
        /// </summary>
        public uint Size;

        /// <summary>
        /// ・－／Ｕ内部情報状態（２３８ｂｙｔｅｓ）
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26, ArraySubType = UnmanagedType.Struct)]
        public RecyclerElementStatusItemStruct[] Items;
    };
}
