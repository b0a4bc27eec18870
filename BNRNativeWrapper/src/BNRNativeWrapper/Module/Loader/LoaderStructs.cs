using BNRNativeWrapper;
using System.Runtime.InteropServices;
using BNRNativeWrapper.Module.MainModule;
using BNRNativeWrapper.Module.Spine;
using BNRNativeWrapper.Module.Recycler;

namespace BNRNativeWrapper.Module.Loader
{
    #region Structures

    /// <summary>
    /// ・－／取扱履歴（４８)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 6)]
    struct LoaderTransportErrorDetailsStruct
    {
        /// <summary>
        /// 給札エラー回数（０～３２７６７）
        /// </summary>
        public ushort NoFeedCount;
        /// <summary>
        /// 不良給札回数（０～３２７６７）
        /// </summary>
        public ushort BadFeedCount;
        /// <summary>
        /// 不良紙幣回数（０～３２７６７）
        /// </summary>
        public ushort BadExtractionCount;
    }

    /// <summary>
    /// Persistence.cssのLoaderStatusStruct構造体と対になる構造体
    /// </summary>
    unsafe struct LoaderStatusStruct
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
        public LoaderElementStatusItemStruct[] Items;
    };
    #endregion
}
