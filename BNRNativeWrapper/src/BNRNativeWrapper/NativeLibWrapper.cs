/*
 * Declares the P/Invoke entry points of the native bill recycler library. They fall into device
 * lifecycle and transaction commands, cash-unit and configuration calls, status and history
 * queries, per-module queries, and USB calls. Calls that exchange structured data take an IntPtr
 * to an unmanaged buffer that the caller allocates and lays out: the Get and Query calls fill it,
 * and the Set, Update and Configure calls read from it. String arguments are marshaled as
 * null-terminated ANSI strings, and each entry binds to NativeWrapper.LibraryName on its first
 * call.
 */
using System;
using System.Runtime.InteropServices;
using BNRNativeWrapper;
using BNRNativeWrapper.Helpers;

namespace SM.Devices.Ixrifen.Native.Devices.Service
{
    /// <summary>
    /// Entry points of the native bill recycler library. Every call returns an int: commands that
    /// start an operation return its id (&gt; 0), the others 0; a negative value is an error code.
    /// </summary>
    internal static class NativeLibWrapper
    {
        /// <summary>
        /// The three callback delegates are handed to unmanaged code, so the caller must keep
        /// references to them for as long as the library may invoke them; the marshaler does not
        /// keep them alive past the call.
        /// </summary>
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Open(NativeOperationCompleted operationCompleted, NativeStatusOccured statusOccured, NativeIntermediateOccured intermediateOccured);
        /// <summary>
        /// Takes the same three callbacks as bnr_Open and also picks the device by serial number,
        /// sent as an ANSI string.
        /// </summary>
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_OpenWithSerialNr([MarshalAs(UnmanagedType.LPStr)] string serialNr, NativeOperationCompleted operationCompleted, NativeStatusOccured statusOccured, NativeIntermediateOccured intermediateOccured);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Close();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Reboot();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_SelfTest();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Cancel();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_CancelWaitingCashTaken();

        /// <summary>
        /// amount is passed as a raw pointer, so the caller owns the memory it points to and must
        /// keep it valid for the call.
        /// </summary>
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_CashIn(IntPtr amount, [MarshalAs(UnmanagedType.LPStr)] string currency);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_CashInStart();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_CashInEnd();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_CashInRollback();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Eject();
        /// <summary>
        /// Denominate and Dispense both take a pointer to a caller-allocated request buffer of the
        /// same parameter type.
        /// </summary>
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Denominate(IntPtr dispenseRequest);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Dispense(IntPtr dispenseRequest);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Present();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Retract();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Reject();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Park();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Reset();
        /// <summary>
        /// By default the C# bool is marshaled as a 4-byte Win32 BOOL. pcuName names a physical
        /// unit, such as RE4 in the tests.
        /// </summary>
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_Empty([MarshalAs(UnmanagedType.LPStr)] string pcuName, bool toFloat);

        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_QueryCashUnit(IntPtr cashUnit);
        /// <summary>
        /// Configure and Update share one signature: a count, then pointers to a logical and a
        /// physical unit list that the caller must have laid out before the call.
        /// </summary>
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_ConfigureCashUnit(uint transportCount, IntPtr logicalCashUnitList, IntPtr physicalCashUnitList);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_UpdateCashUnit(uint transportCount, IntPtr logicalCashUnitList, IntPtr physicalCashUnitList);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_QueryDenominations(IntPtr denominationList);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_UpdateDenominations(IntPtr denominationList);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_GetCapabilities(IntPtr capabilities);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_SetCapabilities(IntPtr capabilities);
        /// <summary>
        /// Takes a raw pointer, so callers need an unsafe context and a fixed or stack local for
        /// the library to write into. SetDateTime instead takes the value directly.
        /// </summary>
        [DllImport(NativeWrapper.LibraryName)]
        public static extern unsafe int bnr_GetDateTime(long* time);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_SetDateTime(long time);

        /// <summary>
        /// cdrStatus must point to a buffer large enough for the status structure, which the
        /// library writes.
        /// </summary>
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_GetStatus(IntPtr cdrStatus);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_GetTransactionStatus(IntPtr transactionStatus);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_GetSystemStatus(IntPtr systemStatusOverview);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_GetBillAcceptanceHistory(IntPtr history);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_GetBillDispenseHistory(IntPtr history);
        /// <summary>
        /// Both report calls take their argument as an ANSI string.
        /// </summary>
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_GenerateAuditReport([MarshalAs(UnmanagedType.LPStr)] string pathFileName);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_SaveHistoryReport([MarshalAs(UnmanagedType.LPStr)] string reportInfo);

        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_GetModules(IntPtr moduleIdList);
        /// <summary>
        /// Every module call takes the module id as its first argument, for example 0xE0301 for a
        /// recycler in the tests.
        /// </summary>
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_ModuleGetStatus(uint moduleId, IntPtr moduleStatus);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_ModuleGetIdentification(uint moduleId, IntPtr identification);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_ModuleGetCashType(uint moduleId, IntPtr cashType);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_ModuleSetCashType(uint moduleId, IntPtr cashType);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_ModuleGetBillCassetteExchangeHistory(uint moduleId, IntPtr history);
        /// <summary>
        /// Cashbox.FailureHistory reads through this entry point.
        /// </summary>
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_ModuleGetFailureHistory(uint moduleId, IntPtr history);
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int bnr_ModuleGetRestartHistory(uint moduleId, IntPtr history);

        /// <summary>
        /// The usb_ calls take no module or device argument, and usb_ResetEndpoint takes the
        /// endpoint number as a plain int.
        /// </summary>
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int usb_KillAndReload();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int usb_ResetDevice();
        [DllImport(NativeWrapper.LibraryName)]
        public static extern int usb_ResetEndpoint(int endPoint);
    }
}
