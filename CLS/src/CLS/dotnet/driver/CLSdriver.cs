/*
 * Drives a coin device with eight hoppers through a native library (CLSAPI.dll) and a direct
 * HID/ccTalk link, and keeps per-hopper data that a storage object persists. Commands such as
 * cash-in, dispense, empty, clear and reset first book a single Operation slot. They then start a
 * native call whose return value becomes the operation id, and block on an AutoResetEvent. Poll
 * drains the native event queues under channelLock, and when an event carries the booked id it
 * stores the result, frees the slot and signals the waiting command. Settings written over HID
 * (inhibit mask, thresholds, an EEPROM flag) close the native API first and reopen it afterwards,
 * and hopper data shared by commands and poll parsing is guarded by instanceDataLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BRITEVEX.dotnet.device;
using BRITEVEX.dotnet.device.Configuration;
using Helpers.Storage;
using CLS.dotnet.driver.helpers;
using Log = Helpers.Log;

namespace CLS.dotnet.driver
{
    /// <summary>
    /// Both locks are static fields, so every instance of this class shares them.
    /// </summary>
    public class CLSdriver
    {
        #region programmer code
        /// <summary>
        /// P/Invoke bindings to the native library. Several entry points are declared twice, once
        /// with uint and once with ulong arguments, and the public wrappers below pick one at run
        /// time from IntPtr.Size.
        /// </summary>
        private class CLS_api
        {
            private const string CLS_API_SHARED = "CLSAPI.dll";

            /// <summary>
            /// Must succeed before most other native calls: UpdateUnitData returns early on
            /// RET_ERROR_API_NOT_STARTED, so every method that closes the API for HID work reopens
            /// it afterwards.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int openApi();

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int closeApi();

            /// <summary>
            /// Fills the first byte of the buffer; Open and UpdateUnitData pass one-byte arrays,
            /// and Open treats the value 1 as online.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int getConnectionStatus(byte[] pu8IsOnline);

            /// <summary>
            /// Used through the pollApiEvents wrapper; Poll reads each entry as an operation id in
            /// the low 16 bits and an event code in the high 16 bits.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl,
                EntryPoint = "pollApiEvents")]
            private static extern int _pollApiEvents_32(ushort[] pu16NumberOfNewEvents, uint[] pu32Events);

            /// <summary>
            /// The 64-bit form takes ulong elements; the wrapper narrows each one back to its low
            /// 32 bits.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl,
                EntryPoint = "pollApiEvents")]
            private static extern int _pollApiEvents_64(ushort[] pu16NumberOfNewEvents, ulong[] pu32Events);

            /// <summary>
            /// Poll passes 256-element arrays to these queue readers and reads the number of new
            /// entries from the first element of the count array.
            /// </summary>
            [DllImport(CLS_API_SHARED, EntryPoint = "pollSystemEvents", CallingConvention = CallingConvention.Cdecl)]
            public static extern int pollSystemEvents(ushort[] pu16NumberOfNewEvents, ushort[] pu16Events);

            [DllImport(CLS_API_SHARED, EntryPoint = "pollAcceptorEvents", CallingConvention = CallingConvention.Cdecl)]
            public static extern int pollAcceptorEvents(ushort[] pu16NumberOfNewEvents, ushort[] pu16Events);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int pollDispenserEvents(ushort[] pu16NumberOfNewEvents, ushort[] pu16Events);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int lookupSystemEventCode(ushort u16Code, byte[] pu8Category, char[] pc8Description);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int lookupAcceptorEventCode(ushort u16Code, byte[] pu8Category, char[] pc8Description);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int lookupDispenserEventCode(ushort u16Code, byte[] pu8Category, char[] pc8Description);

            /// <summary>
            /// Both bindings share one entry point; the 64-bit one receives the amount widened to
            /// ulong.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl,
                EntryPoint = "dispenseAmount")]
            private static extern int _dispenseAmount_32(uint u32Amount);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl,
                EntryPoint = "dispenseAmount")]
            private static extern int _dispenseAmount_64(ulong u32Amount);

            /// <summary>
            /// Takes one byte per hopper, indexed by list position, so one call can ask a hopper
            /// for at most 255 coins.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int dispenseFromHoppers(byte[] u8NumbersOfCoins);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int dispenseToExternalOverflow(byte[] u8NumbersOfCoins);

            /// <summary>
            /// Takes a bit mask in which bit i selects the hopper at list index i; Empty passes
            /// 0xFF for all eight.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int emptyHoppers(byte u8Hoppers);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int emptyToExternalOverflow(byte u8Hoppers);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl,
                EntryPoint = "getAmountDispensed")]
            public static extern int _getAmountDispensed_32(uint[] pu32Amount);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl,
                EntryPoint = "getAmountDispensed")]
            public static extern int _getAmountDispensed_64(ulong[] pu32Amount);

            /// <summary>
            /// CashIn passes 0 and uses the returned value as the operation id that Poll later
            /// matches.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int acceptAmount(uint u32Amount);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int endAcception();

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl, 
                EntryPoint = "getAmountAccepted")]
            private static extern int _getAmountAccepted_32(uint[] pu32Amount);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl, 
                EntryPoint = "getAmountAccepted")]
            private static extern int _getAmountAccepted_64(ulong[] pu32Amount);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int restartDevice();

            /// <summary>
            /// Hopper numbers are 1-based here, unlike the list indexes, so UpdateUnitData passes i
            /// + 1 and reads only element 0 as the level.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int getHopperInventory(byte u8Hopper, ushort[] pu16NumberOfCoins);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int setHopperInventory(byte u8Hopper, ushort u16NumberOfCoins);

            /// <summary>
            /// Returns an eight-bit mask in the first byte, bit i standing for the hopper at list
            /// index i.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int getOnlineHoppers(byte[] pu8HoppersOnline);

            /// <summary>
            /// GetFirmwareVersions supplies a 1024-byte buffer and reads it as ASCII text up to the
            /// first NUL.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int getFirmwareVersions(byte[] pc8VersionStrings);

            /// <summary>
            /// Callers pass a three-char ISO buffer and a one-char mint buffer, and use only the
            /// denomination written into the ushort array.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int getDenominationFromCoinType(byte u8CoinType,
                char[] pc8ISO, ushort[] pu16Denom, char[] pc8Mint);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int getDenominationFromHopperNo(byte u8HopperNo,
                char[] pc8ISO, ushort[] pu16Denom, char[] pc8Mint);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int getHopperNoFromCoinType(byte u8CoinType, byte[] pu8HopperNo);

            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl)]
            public static extern int createDiagnosticFiles();

            /// <summary>
            /// Writes a single byte that IsInStableState compares with CLS_State values.
            /// </summary>
            [DllImport(CLS_API_SHARED, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int getDeviceState(byte[] pu8State);

            /// <summary>
            /// On a 32-bit process the caller's uint buffer goes straight to the native call.
            /// Otherwise a ulong buffer of the same length is filled and, only when the call
            /// returns 0, narrowed into the caller's array; on failure the caller's array keeps its
            /// previous contents.
            /// </summary>
            public static int pollApiEvents(ushort[] pu16NumberOfNewEvents, uint[] pu32Events)
            {
                int result;

                if (IntPtr.Size == 4)
                {
                    result = _pollApiEvents_32(pu16NumberOfNewEvents, pu32Events);
                } else
                {
                    // Example: a returned element 0x0000000100020003 arrives in the caller's array
                    // as 0x00020003.
                    ulong[] ulongArray32 = new ulong[pu32Events.Length];
                    result = _pollApiEvents_64(pu16NumberOfNewEvents, ulongArray32);
                    if (result == 0) ulongArrToUInt32Arr(pu32Events, ulongArray32);
                }

                return result; 
            }

            /// <summary>
            /// No conversion besides widening the amount to ulong for the 64-bit binding.
            /// </summary>
            public static int dispenseAmount(uint u32Amount)
            {
                if (IntPtr.Size == 4)
                    return _dispenseAmount_32(u32Amount);
                else
                    return _dispenseAmount_64(u32Amount);
            }

            /// <summary>
            /// Same pattern as pollApiEvents: the caller's uint array is written directly on
            /// 32-bit, or from a temporary ulong array on success on 64-bit.
            /// </summary>
            public static int getAmountDispensed(uint[] pu32Amount)
            {
                int result;

                if (IntPtr.Size == 4)
                {
                    result = _getAmountDispensed_32(pu32Amount);
                } else
                {
                    ulong[] ulongArray32 = new ulong[pu32Amount.Length];
                    result = _getAmountDispensed_64(ulongArray32);
                    if (result == 0) ulongArrToUInt32Arr(pu32Amount, ulongArray32);
                }
                return result;
            }

            public static int getAmountAccepted(uint[] pu32Amount)
            {
                int result;

                if (IntPtr.Size == 4)
                {
                    result = _getAmountAccepted_32(pu32Amount);
                } else
                {
                    ulong[] ulongArray32 = new ulong[pu32Amount.Length];
                    result = _getAmountAccepted_64(ulongArray32);
                    if(result == 0) ulongArrToUInt32Arr(pu32Amount, ulongArray32);
                }
                return result;
            }

            /// <summary>
            /// Copies the low 32 bits of each input element to the same index of output. output
            /// must be at least as long as input; the wrappers ensure this by sizing the temporary
            /// array from the caller's array.
            /// </summary>
            private static void ulongArrToUInt32Arr(uint[] output, ulong[] input)
            {
                for (int i = 0; i < input.Length; i++)
                {
                    output[i] = (uint)((input[i] & 0xFFFFFFFF));
                }
            }
        }

        #endregion

        #region internal device structures and class
        /// <summary>
        /// WaitOne limits in milliseconds: 120 s, 60 s, 30 s and 3 s.
        /// </summary>
        protected const int CLS_LONG_TIMEOUT = 120000;
        protected const int CLS_TIMEOUT = 60000;
        protected const int CLS_SHORT_TIMEOUT = 30000;
        protected const int CLS_VERY_SHORT_TIMEOUT = 3000;

        /// <summary>
        /// Sizes the hopper list and every per-hopper byte array; list index i is hopper number i +
        /// 1 on the device.
        /// </summary>
        private const int hoppers_no = 8;

        /// <summary>
        /// Per-hopper record kept in _hopperDatas and saved to storage. Value is the denomination
        /// in the smallest unit (ReadThresholdData logs 100 as 1.00), Level the coins in the
        /// hopper, Cashbox the coins moved to the box, and FloatLevel, MaxLevel and Full the
        /// thresholds exchanged with the device over HID.
        /// </summary>
        public class HopperData : ICloneable
        {
            public int Cashbox;
            public int channel;
            public bool IsOnline;
            public int FloatLevel;
            public int Level;
            public int MaxLevel;
            public int Full;
            public int Value;
            public CashUnitKind Route;
            public CLS_Hopper_State State;
            /// <summary>
            /// 0xFF means no coin type is mapped; UpdateUnitData clears it to 0xFF and sets the
            /// real type when a coin type's value matches this hopper.
            /// </summary>
            public byte coinType;
            public CLS_Hopper_Status Status;

            public HopperData()
            {
                Cashbox = 0;
                channel = 0;
                IsOnline = false;
                FloatLevel = 0;
                Level = 0;
                MaxLevel = 0;
                Value = 0;
                Route = CashUnitKind.Stacker;
                State = CLS_Hopper_State.UNKNOWN;
                coinType = 0xFF;
                Full = 0;
                Status = CLS_Hopper_Status.NONE;
            }

            /// <summary>
            /// MemberwiseClone copies every field shallowly into a new record.
            /// </summary>
            public object Clone()
            {
                return this.MemberwiseClone();
            }
        }

        /// <summary>
        /// Single-slot gate that lets only one native command be outstanding. Id goes from
        /// NO_OPERATION to OPERATION_BOOKED through Book, then to the native return value through
        /// the Id setter, and back to NO_OPERATION through End, which Poll calls when the matching
        /// event arrives or the caller calls on timeout.
        /// </summary>
        private class Operation
        {
            public const int NO_OPERATION = -1;
            public const int OPERATION_BOOKED = -2;

            private int _operationId;
            private CLSdriver _driver;
            private object _mutexObject = new object();
            private CLS_eventCode _lastOperationResult;

            public Operation(CLSdriver driver)
            {
                _operationId = NO_OPERATION;
                _driver = driver;
            }


            /// <summary>
            /// Claims the slot under the lock. When it is already taken, an error
            /// OperationEventArgs with id -1000 goes to subscribers and false comes back, so the
            /// caller skips its command without throwing.
            /// </summary>
            public bool Book()
            {
                bool result;

                lock (_mutexObject)
                {
                    // Assignment inside the condition: result records whether the slot was free
                    // before it is claimed.
                    if (result = _operationId == NO_OPERATION)
                    {
                        _operationId = OPERATION_BOOKED;
                    }
                    else
                    {
                        _driver.onPollingOccurredEvent(new OperationEventArgs(-1000, OperationType.Error,
                            IntermediateEvent.None, (ErrorCode)(-1), null));
                    }
                }

                return result;
            }

            public CLS_eventCode LastOperationResult { 
                get => _lastOperationResult;
                set => _lastOperationResult = value;
            }

            /// <summary>
            /// The setter only works after Book and throws otherwise. Each new id also resets
            /// LastOperationResult to RET_ERROR_EVENT_NOT_FOUND, so a wait that ends without Poll
            /// storing a result reads as not successful.
            /// </summary>
            public int Id
            {
                get => _operationId;
                set
                {
                    lock (_mutexObject)
                    {
                        if (_operationId != OPERATION_BOOKED)
                            throw new Exception("MUST BOOK Operation before start a new one!");

                        _operationId = value;

                        //default value in case of no changes
                        _lastOperationResult = CLS_eventCode.RET_ERROR_EVENT_NOT_FOUND;
                    }
                }
            }

            /// <summary>
            /// Frees the slot whatever its state; calling it when the slot is already free leaves
            /// it free.
            /// </summary>
            public void End()
            {
                lock (_mutexObject)
                {
                    this._operationId = NO_OPERATION;
                }
            }
        }
        #endregion
        /// <summary>
        /// Guards _hopperDatas and the storage saves; where both locks are needed, channelLock is
        /// taken first.
        /// </summary>
        private static object instanceDataLock = new object();
        private static object channelLock = new object(); //para proteger el canal: menú + control

        /// <summary>
        /// _operationType tells the Poll parsers which kind of command an event belongs to;
        /// commands set it before their native call and ParseStatusEvent clears it to None when the
        /// device is stable.
        /// </summary>
        private CLSdriver.Operation _operation;
        private OperationType _operationType;
        private List<HopperData> _hopperDatas;

        /// <summary>
        /// Cached copy of the device's EEPROM flag, filled by Open and replaced by
        /// SetEnableDepletion only after a matching read-back.
        /// </summary>
        public byte EnableEvenDepletion = 0x00;

        /// <summary>
        /// Writes the flag over HID while the native API is closed, all under instanceDataLock. The
        /// write runs inside setup state and is then read back; a mismatch is logged and thrown,
        /// and the cached value stays unchanged.
        /// </summary>
        internal void SetEnableDepletion(byte newEnableEvenDepletion)
        {
            lock (instanceDataLock)
            {
                //mem
                byte readBack = 0xFF;

                //hidap
                CLS_api.closeApi();
                if (hidapi.Open() == 0)
                {
                    Thread.Sleep(100);

                    // The && chain stops at the first nonzero return, so later steps are skipped
                    // and readBack keeps whatever it held when the chain stopped.
                    if (
                        hidapi.cctalk_EnterSetupState() == 0 &&
                        hidapi.cctalk_EEPromWriteByte(0, (int)classes.Hidapi.EEPROM_PARAMETER.ENABLE_EVEN_DEPLETION, newEnableEvenDepletion) == 0 &&
                        hidapi.cctalk_ExitSetupState() == 0 &&
                        hidapi.cctalk_EEPromReadByte(0, (int)classes.Hidapi.EEPROM_PARAMETER.ENABLE_EVEN_DEPLETION, out readBack) == 0)
                    {
                    }
                }
                else
                {
                    Log.Log.WriteLine($"Unable close api for SetEnableDepletion");
                }
                // HID close and API reopen run on both paths, so the native API is restarted even
                // when the HID link failed to open.
                hidapi.Close();
                CLS_api.openApi();

                // readBack starts at 0xFF, so a failed open or read only passes verification when the
                // requested value is itself 0xFF.
                if (readBack != newEnableEvenDepletion)
                {
                    var msg = $"SetEnableDepletion verify error new:{newEnableEvenDepletion}, verify:{readBack}";
                    Log.Log.WriteLine(msg);
                    throw new Exception(msg);
                }

                //state in memory
                EnableEvenDepletion = newEnableEvenDepletion;
            }
        }
        /// <summary>
        /// Builds a new array holding only online hoppers; the records in it are the same objects
        /// the driver updates, not copies.
        /// </summary>
        public HopperData[] HopperDatas => _hopperDatas.Where(x => x.IsOnline).ToArray();

        private CLS_State _deviceState;
        private CLS_FailedComponet _failedComponent;
        public CLS_State State => _deviceState;
        /// <summary>
        /// Set to 0 when Dispense(int) starts and refreshed by Poll from the device after dispenser
        /// events.
        /// </summary>
        public int Dispensed { get; private set; }

        public virtual DeviceSettings Settings { get; set; }
        /// <summary>
        /// Reads the flag written by getConnectionStatus in Open and by connection events in
        /// ParseStatusEvent.
        /// </summary>
        public bool IsOnline()
        {
            return isOnline[0] == 1;
        }

        /// <summary>
        /// Returns true unconditionally, so Open's first check depends only on hidapi.Open.
        /// </summary>
        internal bool DeviceIsConnected()
        {
            return true;
        }

        /// <summary>
        /// Startup sequence. Under channelLock it opens HID, writes the inhibit mask rebuilt from
        /// stored routes, reads the serial number, the depletion flag and the thresholds, and
        /// closes HID. Outside the lock it opens the native API and checks that the device reports
        /// online. Failures return RET_ERROR_DEVICE_OFFLINE or the openApi code, with HID or the
        /// API closed again.
        /// </summary>
        internal CLS_eventCode Open()
        {
            CLS_eventCode e;
            lock (channelLock)
            {
                // Cleared first so IsOnline reports false and SerialNumber is empty until the
                // checks below succeed.
                isOnline[0] = 0;
                SerialNumber = "";
                if (DeviceIsConnected() && hidapi.Open() == 0)
                {
                    // The stored routes decide which coin types start inhibited, so the device
                    // follows the last saved configuration before any new route is set.
                    _inhibit_mask = Helper.ExtractInhibitMask(_hopperDatas);

                    Log.Log.WriteLine($"set _inhibit_mask from storage data: {_inhibit_mask.ToString("X4")}");
                    if (hidapi.cctalk_set_inhibitmask(_inhibit_mask) != 0)
                    {
                        Log.Log.WriteLine("cannot set _inhibit_mask ");
                        hidapi.Close();
                        Log.Log.WriteLine("cannot set inhibitmask !!!");
                        return CLS_eventCode.RET_ERROR_DEVICE_OFFLINE;
                    }

                    Thread.Sleep(200);

                    string serial;
                    if (hidapi.cctalk_getSerialnumber(out serial) != 0)
                    {
                        hidapi.Close();
                        Log.Log.WriteLine("cannot get serialnubmer");
                        return CLS_eventCode.RET_ERROR_DEVICE_OFFLINE;
                    }

                    // A serial number of any length other than 18 is read again with the legacy
                    // command, and that result is accepted whatever its length.
                    if (serial.Length != 18)
                    {
                        Log.Log.WriteLine($"Bad serialnumber [{serial}], read in legacy mode");
                        if (hidapi.cctalk_getSerialnumber_Legacy(out serial) != 0)
                        {
                            hidapi.Close();
                            Log.Log.WriteLine("cannot get serialnubmer");
                            return CLS_eventCode.RET_ERROR_DEVICE_OFFLINE;
                        }
                    }

                    SerialNumber = serial;
                    Log.Log.WriteLine($"cctalk_getSerialnumber() : SN {SerialNumber}");


                    // The return code is only logged, not checked.
                    uint ret = hidapi.cctalk_EEPromReadByte(0, (int)classes.Hidapi.EEPROM_PARAMETER.ENABLE_EVEN_DEPLETION, out EnableEvenDepletion);
                    Log.Log.WriteLine($"Read EEPROM Parameter (retcode {ret}) ENABLE_EVEN_DEPLETION={EnableEvenDepletion}");

                    // HID is still open here, so ReadThresholdData runs with its default of not
                    // opening or closing the link itself.
                    ReadThresholdData();

                    hidapi.Close();
                }
                else
                {
                    hidapi.Close();
                    return CLS_eventCode.RET_ERROR_DEVICE_OFFLINE;
                }
            }

            Thread.Sleep(100);

            //openapi
            e = (CLS_eventCode)CLS_api.openApi();
            Thread.Sleep(100);
            // Closing on failure leaves no half-open API behind for the next Open.
            if (e != CLS_eventCode.RET_SUCCESS)
            {
                CLS_api.closeApi();
                return e;
            }

            // isOnline is the shared field, so this call also decides what IsOnline() returns
            // afterwards.
            e = (CLS_eventCode)CLS_api.getConnectionStatus(isOnline);
            Log.Log.WriteLine($"ret {e} getConnectionStatus {isOnline[0]}");
            if (isOnline[0] != 1 || e != CLS_eventCode.RET_SUCCESS)
            {
                Log.Log.WriteLine("CLS not connected!  close api");
                CLS_api.closeApi();
                Thread.Sleep(1000);
                return CLS_eventCode.RET_ERROR_DEVICE_OFFLINE;
            }

            return e;
        }

        /// <summary>
        /// Refreshes every hopper from the native API under instanceDataLock: online mask,
        /// denomination and level per hopper, then the coin-type map and each route from the
        /// inhibit mask, and saves the list. A failed read marks that hopper offline and the method
        /// returns RET_ERROR_DEVICE_OFFLINE before remapping or saving. Denominate, CustomDispense,
        /// EmptyToFloat, CashInEnd and CashboxPayoutOperationData call it first to work on fresh
        /// levels.
        /// </summary>
        internal CLS_eventCode UpdateUnitData()
        {
            char[] isocode = new char[3];
            ushort[] denomination = new ushort[1];
            char[] mint = new char[1];
            CLS_eventCode ret;
            byte[] onlineMask = new byte[1];
            bool anError = false;
            int sys_ret;


            lock (instanceDataLock)
            {
                // Only the not-started result stops here; any other result is logged and the
                // online-hopper query still runs. onlineMask is reused for both calls.
                ret = (CLS_eventCode)CLS_api.getConnectionStatus(onlineMask);
                Log.Log.WriteLine($"ret {ret} getConnectionStatus {onlineMask[0]}");
                if(ret == CLS_eventCode.RET_ERROR_API_NOT_STARTED) 
                {
                    return ret;
                }
                if ((sys_ret = CLS_api.getOnlineHoppers(onlineMask)) != 0)
                {
                    Log.Log.WriteLine($"getOnlineHoppers error {sys_ret:X}");
                    return (CLS_eventCode)sys_ret;
                }

                Log.Log.WriteLine($"getOnlineHoppers MASK {onlineMask[0]:X}");

                //build _hopperDatas 
                for (int i = 0; i < hoppers_no; i++)
                {
                    _hopperDatas[i].channel = i;
                    // Example: mask 0x05 marks the hoppers at indexes 0 and 2 online and all
                    // others offline.
                    _hopperDatas[i].IsOnline = ((1 << i) & onlineMask[0]) != 0 ? true : false;
                    // coinType and Value are cleared for every hopper; the denomination read and
                    // the coin-type loop below fill them again.
                    _hopperDatas[i].coinType = 0xFF;
                    _hopperDatas[i].Value = 0;
                    if (!_hopperDatas[i].IsOnline)
                    {
                        _hopperDatas[i].Route = CashUnitKind.None;
                        _hopperDatas[i].Cashbox = 0;
                        _hopperDatas[i].FloatLevel = 0;
                        _hopperDatas[i].Status = CLS_Hopper_Status.NONE;
                        _hopperDatas[i].Level = 0;
                        continue;
                    }

                    // Up to 12 tries, 250 ms apart, while the device reports a zero denomination;
                    // a nonzero value ends the loop. A failing call marks the hopper offline, and
                    // the next successful try then breaks at once; twelve zero values also mark it
                    // offline.
                    for (int j = 0; j < 12; j++)
                    {
                        if (j > 0) Log.Log.WriteLine($"updateunitdata hopper {i} retry {j}");

                        if ((sys_ret = CLS_api.getDenominationFromHopperNo((byte)(i + 1), isocode, denomination, mint)) != 0)
                        {
                            Log.Log.WriteLine($"getDenominationFromHopperNo error {ret:X}");
                            _hopperDatas[i].IsOnline = false;
                            anError = true;
                        }
                        else
                        {
                            _hopperDatas[i].Value = denomination[0];
                            Log.Log.WriteLine($"updateunitdata _hopperDatas[{i}] IsOnline={_hopperDatas[i].IsOnline} Value={_hopperDatas[i].Value} Level={_hopperDatas[i].Level}");

                            if (!_hopperDatas[i].IsOnline || _hopperDatas[i].Value != 0) break;

                            if (j >= 11)
                            {
                                Log.Log.WriteLine($"Denomination invalid!  _hopperDatas[i].Value {_hopperDatas[i].Value:d}");
                                anError = true;
                                _hopperDatas[i].IsOnline = false;
                            }
                            Thread.Sleep(250);
                        }
                    }

                    //read level
                    ushort[] hopperInventory = new ushort[5] { 0, 1, 2, 3, 4 };
                    // Only element 0 is read back, as the hopper's coin count.
                    if ((sys_ret = CLS_api.getHopperInventory((byte)(i + 1), hopperInventory)) != 0)
                    {
                        Log.Log.WriteLine($"getHopperInventory error {sys_ret:X} {(CLS_eventCode)sys_ret}");
                        _hopperDatas[i].IsOnline = false;
                        anError = true;
                    }
                    else
                    {
                        _hopperDatas[i].Level = hopperInventory[0];
                        Log.Log.WriteLine($"updateunitdata hopper {i} level {_hopperDatas[i].Level}");
                    }
                }

                // On any hopper error the coin types stay at 0xFF, routes are not rebuilt and
                // nothing is saved.
                if (anError)
                {
                    return CLS_eventCode.RET_ERROR_DEVICE_OFFLINE; //Error on read hoppers data!
                }
                //fix channel for hopper
                for (byte i = 0; i < hoppers_no; i++)
                {
                    // Coin types 0 to 7 are each looked up by value, and FindIndex gives the type
                    // to the first hopper holding that value; offline hoppers keep Value 0, which
                    // a nonzero denomination never matches.
                    int result = CLS_api.getDenominationFromCoinType(i, isocode, denomination, mint);
                    if (result != 0 || denomination[0] == 0)
                    {
                        continue; //Error on read hoppers data!
                    }

                    // A coin type whose value no online hopper holds (its hopper is offline) stays
                    // mapped to no hopper.
                    int ch = _hopperDatas.FindIndex(x => x.Value == denomination[0]);
                    if (ch < 0) continue;

                    _hopperDatas[ch].coinType = i;

                    if (!_hopperDatas[ch].IsOnline)
                    {
                        _hopperDatas[ch].Route = CashUnitKind.Overflow;
                    }
                    else
                    {
                        // Example: with _inhibit_mask 0xFF04, coin type 2 is routed to Overflow
                        // and coin type 0 to Stacker.
                        if (((1 << i) & _inhibit_mask) != 0)
                        {
                            _hopperDatas[ch].Route = CashUnitKind.Overflow;
                        }
                        else
                        {
                            _hopperDatas[ch].Route = CashUnitKind.Stacker;
                        }
                    }
                }

                // Reached only when every hopper read succeeded, so storage never holds a
                // half-updated map.
                StorageInstance.Save(_hopperDatas);
            }
            return CLS_eventCode.RET_SUCCESS;
        }

        /// <summary>
        /// Starts a device restart and waits up to 9 s for Poll to report it; on timeout the slot
        /// is freed and only a log line is written. If the slot is busy nothing happens.
        /// </summary>
        internal void Reset()
        {
            if (_operation.Book())
            {
                _operationType = OperationType.Reset;
                // Reset before the native call so a signal left over from an earlier command
                // cannot end this wait early.
                _operationCompleteEvent.Reset();
                // The native return value is the id Poll waits to see in an API event.
                _operation.Id = CLS_api.restartDevice();

                if (!_operationCompleteEvent.WaitOne(9000))
                {
                    _operation.End();
                    Log.Log.WriteLine("Reset timed out");
                }
            }
        }

        /// <summary>
        /// Sets the Full threshold of the first hopper whose Value equals value; First throws if
        /// none matches. Only memory and storage change, and storeCashboxLevelToDevice sends it to
        /// the device.
        /// </summary>
        internal void setCashboxMaxLevel(int value, int level)
        {
            lock (instanceDataLock)
            {
                _hopperDatas.Where(x => x.Value == value).First().Full = level;
                StorageInstance.Save(_hopperDatas);
            }
        }

        /// <summary>
        /// Sets FloatLevel the same way, throwing if no hopper holds the value.
        /// </summary>
        internal void setCashboxMinLevel(int value, int level)
        {
            lock (instanceDataLock)
            {
                _hopperDatas.Where(x => x.Value == value).First().FloatLevel = level;
                StorageInstance.Save(_hopperDatas);
            }
        }

        /// <summary>
        /// Writes FloatLevel, MaxLevel and Full for all eight hoppers over HID while the native API
        /// is closed; the per-hopper write results are not checked. If HID fails to open only a log
        /// line is written, and the API is reopened in both cases.
        /// </summary>
        internal void storeCashboxLevelToDevice()
        {
            lock (instanceDataLock)
            {
                #region hidapi direct com
                CLS_api.closeApi();
                if (hidapi.Open() == 0)
                {
                    ushort[] thresholds = new ushort[3];
                    for (byte i = 0; i < hoppers_no; i++)
                    {
                        thresholds[0] = (ushort)_hopperDatas[i].FloatLevel;
                        thresholds[1] = (ushort)_hopperDatas[i].MaxLevel;
                        thresholds[2] = (ushort)_hopperDatas[i].Full;
                        hidapi.cctalk_writeHopperThreshold(i + 1, thresholds);
                    }
                    hidapi.Close();
                }
                else
                {
                    Log.Log.WriteLine($"Unable close api for cctalk_writeHopperThreshold");
                }
                CLS_api.openApi();
                #endregion
            }
        }

        /// <summary>
        /// Sets each hopper's device inventory to 0, one booked command per hopper, waiting up to 3
        /// s each and throwing on the first timeout; a busy slot skips that hopper. Afterwards the
        /// local Cashbox counts are zeroed, and Level too unless preserveData is true.
        /// </summary>
        internal void ClearCashboxLevel(bool preserveData = false)
        {
            for (int i = 1; i <= hoppers_no; i++)
            {
                if (_operation.Book())
                {
                    _operationCompleteEvent.Reset();
                    _operationType = OperationType.Clear;
                    _operation.Id = CLS_api.setHopperInventory((byte)i, 0);

                    if (!_operationCompleteEvent.WaitOne(CLS_VERY_SHORT_TIMEOUT))
                    {
                        _operation.End();
                        throw new Exception("ClearCashboxLevel timed out");
                    }
                }
            }

            lock (instanceDataLock)
            {
                if (!preserveData)
                {
                    _hopperDatas.ForEach(x => x.Level = 0);
                }
                _hopperDatas.ForEach(x => x.Cashbox = 0);
                StorageInstance.Save(_hopperDatas);
            }

        }


        /// <summary>
        /// Reads three thresholds per hopper over a HID link that is already open, or opens and
        /// closes one itself when AutoOpenHIDApi is true. Each hopper is zeroed first, so a failed
        /// read leaves zeros rather than old values. The values stay in memory; nothing is saved
        /// here.
        /// </summary>
        internal void ReadThresholdData(bool AutoOpenHIDApi = false)
        {
            #region hidapi direct com
            Log.Log.WriteLine($"ReadThresholdData [AutoOpenHIDApi={AutoOpenHIDApi}] begin...");
            if (AutoOpenHIDApi)
            {
                if (hidapi.Open() != 0)
                {
                    Log.Log.WriteLine($"Unable close api for cctalk_readHopperThreshold");
                    return;
                }
            }

            for (byte i = 0x0; i < hoppers_no; i++)
            {
                _hopperDatas[i].FloatLevel = 0;
                _hopperDatas[i].MaxLevel = 0;
                _hopperDatas[i].Full = 0;
                uint response = 0;
                ushort[] thresholds = default;
                // Hopper numbers on the link are 1-based: list index i is sent as i + 1.
                response = hidapi.cctalk_readHopperThreshold(i + 1, out thresholds);
                if (response == 0)
                {
                    // Element order FloatLevel, MaxLevel, Full matches the array
                    // storeCashboxLevelToDevice writes.
                    _hopperDatas[i].FloatLevel = thresholds[0];
                    _hopperDatas[i].MaxLevel = thresholds[1];
                    _hopperDatas[i].Full = thresholds[2];
                    Log.Log.WriteLine($"ReadThresholdData: [{_hopperDatas[i].Value / 100d:0.00}- FloatLevel:{_hopperDatas[i].FloatLevel} MaxLevel:{_hopperDatas[i].MaxLevel} Full:{_hopperDatas[i].Full}]");
                }
            }
            if (AutoOpenHIDApi)
            {
                hidapi.Close();
            }
            Log.Log.WriteLine($"ReadThresholdData completed.");
            #endregion

        }

        /// <summary>
        /// Clears one denomination's hopper. The completion event is reset before the native call,
        /// so a completion that arrives quickly is not lost.
        /// </summary>
        internal void ClearCashboxLevel(int value)
        {
            if (_operation.Book())
            {
                // First throws if no hopper holds this value; channel equals the list index once
                // UpdateUnitData has run.
                byte channel = (byte)_hopperDatas.Where(x => x.Value == value).First().channel;
                _operationType = OperationType.Clear;
                _operationCompleteEvent.Reset();
                _operation.Id = CLS_api.setHopperInventory((byte)(channel + 1), 0);

                if (!_operationCompleteEvent.WaitOne(CLS_VERY_SHORT_TIMEOUT))
                {
                    _operation.End();
                    throw new Exception("ClearCashboxLevel timed out");
                }
                // Local counts are cleared once the completion event arrives, whatever result the
                // device reported.
                lock (instanceDataLock)
                {
                    _hopperDatas[channel].Cashbox = 0;
                    _hopperDatas[channel].Level = 0;
                    StorageInstance.Save(_hopperDatas);
                }
            }
        }

        /// <summary>
        /// Sets or clears the coin type's bit in _inhibit_mask and records the route: Stacker and
        /// Cashbox clear the bit, every other route sets it. Example: coin type 3 with Overflow
        /// turns 0xFF00 into 0xFF08. For an unmapped type 0xFF the int shift uses 255 mod 32 = 31,
        /// and the ushort cast of 1 &lt;&lt; 31 is 0, so the mask stays the same. First throws if
        /// no hopper holds the value.
        /// </summary>
        private void SetDenominationRoute(int denomination_value, CashUnitKind Route)
        {
            lock (instanceDataLock)
            {
                if (Route == CashUnitKind.Recycler) Route = CashUnitKind.Overflow; //no recycler, use overflow

                switch (Route)
                {
                    case CashUnitKind.Stacker:
                    case CashUnitKind.Cashbox:
                        {
                            byte coin_type;
                            coin_type = _hopperDatas.Where(x => x.Value == denomination_value).First().coinType;
                            _inhibit_mask &= (ushort)(~(1 << coin_type));
                            _hopperDatas.Where(x => x.Value == denomination_value).First().Route = Route;
                        }
                        break;

                    case CashUnitKind.None:
                    case CashUnitKind.Overflow:
                    default:
                        {
                            byte coin_type;
                            coin_type = _hopperDatas.Where(x => x.Value == denomination_value).First().coinType;
                            _inhibit_mask |= (ushort)((1 << coin_type));
                            _hopperDatas.Where(x => x.Value == denomination_value).First().Route = Route;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Starts from 0xFF00, so coin types 0..7 are enabled unless a route sets their bit. The
        /// mask is then written and read back over the HID link with the API closed, and the
        /// device's value replaces the local one. Routes are saved only if the API reopens;
        /// otherwise this throws before saving. The locks are taken in Poll's order, channel first.
        /// </summary>
        internal void SetDenominationRoute(CashRoute[] denominationsRoute)
        {
            // C# locks are reentrant for the owning thread, so the inner lock (channelLock) below
            // only re-enters a lock already held.
            lock (channelLock)
            lock (instanceDataLock)
            {
                _inhibit_mask = 0xFF00;
                foreach (var denomination in denominationsRoute)
                {
                    SetDenominationRoute(denomination.Denomination.Value, denomination.Route);
                }

                lock (channelLock)
                {
                    CLS_api.closeApi();
                    if (hidapi.Open() == 0)
                    {
                        Log.Log.WriteLine($"set inhibitmask {_inhibit_mask.ToString("X4")}");
                        if (hidapi.cctalk_set_inhibitmask(_inhibit_mask) != 0)
                        {
                            Log.Log.WriteLine("cannot set inhibitmask !!!");
                            hidapi.Close();
                            CLS_api.openApi();

                            throw new Exception("Error during cctalk_set_inhibitmask executing command");
                        }
                        Thread.Sleep(100);

                        if (hidapi.cctalk_get_inhibitmask(out _inhibit_mask) != 0)
                        {
                            Log.Log.WriteLine("cannot get inhibitmask !!!");
                        }

                        Log.Log.WriteLine($"_inhibit_mask: {_inhibit_mask.ToString("X4")}");
                    }

                    // Reached also when HID failed to open; then the mask is never sent, yet the
                    // routes are still saved after the API reopens.
                    hidapi.Close();

                    CLS_eventCode ret = (CLS_eventCode)CLS_api.openApi();
                    if (ret != CLS_eventCode.RET_SUCCESS)
                    {
                        throw new Exception("Error during re-opening CLS_api.openApi");
                    }
                }
                StorageInstance.Save(_hopperDatas);
            }
        }

        /// <summary>
        /// Starts coin acceptance and waits up to 3 s for Poll to confirm the start, returning true
        /// only when the stored result is RET_SUCCESS. Accepted coins then come through Poll as
        /// coin-in events until CashInEnd.
        /// </summary>
        internal bool CashIn()
        {
            if (_operation.Book())
            {
                _operationType = OperationType.CashIn;
                _operationCompleteEvent.Reset();
                _operation.Id = CLS_api.acceptAmount(0); // 0 = no limit
                // A -1 return means no event will carry this id, so the slot is freed at once
                // instead of waiting.
                if (_operation.Id == -1 || !_operationCompleteEvent.WaitOne(CLS_VERY_SHORT_TIMEOUT))
                {
                    _operation.End();
                    Log.Log.WriteLine($"CashIn request error [operation id={_operation.Id}]");
                    return false;
                }
                return _operation.LastOperationResult == CLS_eventCode.RET_SUCCESS;
            }

            return false;
        }

        /// <summary>
        /// Stops acceptance. RET_ERROR_UNEXPECTED_STATE_DURING_PAY_IN also counts as ended; in both
        /// cases hopper data is re-read and the UpdateUnitData result is not checked.
        /// </summary>
        internal bool CashInEnd()
        {
            Log.Log.WriteLine($"CashInEnd() current CLS_State {State.ToString()}");
            if (_operation.Book())
            {
                _operationType = OperationType.EndCashin;
                _operationCompleteEvent.Reset();
                _operation.Id = CLS_api.endAcception();
                if (_operation.Id == -1 || !_operationCompleteEvent.WaitOne(CLS_VERY_SHORT_TIMEOUT))
                {
                    _operation.End();
                    Log.Log.WriteLine($"CashInEnd request error [operation id={_operation.Id}]");
                    return false;
                }
                else
                {
                    bool res = (_operation.LastOperationResult == CLS_eventCode.RET_SUCCESS) ||
                        (_operation.LastOperationResult == CLS_eventCode.RET_ERROR_UNEXPECTED_STATE_DURING_PAY_IN);

                    if(res) UpdateUnitData();
                    return res;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns how many of count coins of this value its hopper cannot pay. Only Stacker or
        /// Recycler hoppers pay out; any other route returns the whole count. Example: level 3 and
        /// count 5 gives 2, level 10 gives 0. First throws if no hopper holds the value.
        /// </summary>
        internal int Denominate(int value, int count)
        {
            int ch = _hopperDatas.First(x => x.Value == value).channel;

            if ((_hopperDatas[ch].Route == CashUnitKind.Stacker) ||
                 (_hopperDatas[ch].Route == CashUnitKind.Recycler))
            {
                int level = _hopperDatas[ch].Level;
                if (count > level)
                {
                    return (count - level);
                }
                return 0;
            }
            else
            {
                return count;
            }
        }

        /// <summary>
        /// Greedy check from the largest denomination down, returning the amount left unpaid (0 if
        /// fully payable). For example, with 200 and 100 coins, 2 of each, an amount of 500 leaves
        /// 100. Offline hoppers have value 0 and are skipped.
        /// </summary>
        internal int Denominate(int amount)
        {
            int count;
            int[] denomination = new int[hoppers_no];

            UpdateUnitData();

            for (int i = 0; i < hoppers_no; i++)
            {
                denomination[i] = _hopperDatas[i].Value;
            }
            Array.Sort(denomination);
            Array.Reverse(denomination);

            foreach (int d in denomination)
            {
                if (d == 0) continue;
                count = amount / d;
                // count becomes the coins this hopper can give: the smaller of the wanted count
                // and the level.
                count -= Denominate(d, count);
                amount -= count * d;
                if (amount <= 0)
                {
                    return 0;
                }
            }

            return amount;
        }

        /// <summary>
        /// Same greedy plan as Denominate(int), but the usable counts are collected and paid with
        /// Dispense(int[], int[]). Returns the unpaid remainder, or -1 when no coin could be used.
        /// Example: 250 with 200 and 100 coins in stock pays one 200 coin and returns 50.
        /// </summary>
        internal int CustomDispense(int amount)
        {
            int count;
            int[] denomination = new int[hoppers_no];
            List<int> values, counts;

            UpdateUnitData();

            for (int i = 0; i < hoppers_no; i++)
            {
                denomination[i] = _hopperDatas[i].Value;
            }
            Array.Sort(denomination);
            Array.Reverse(denomination);

            values = new List<int>();
            counts = new List<int>();

            foreach (int d in denomination)
            {
                if (d == 0) continue;
                count = amount / d;
                count -= (Denominate(d, count));
                if (count > 0)
                {
                    counts.Add(count);
                    values.Add(d);
                }
                amount -= count * d;
                if (amount <= 0)
                {
                    break;
                }
            }

            if (values.Count() > 0)
            {
                Dispense(values.ToArray(), counts.ToArray());
            }
            else
            {
                amount = -1;
            }

            return amount;
        }

        /// <summary>
        /// Sums the requested counts per hopper by matching values and sends them to the external
        /// overflow in one booked command, waiting up to 120 s. Each hopper's total must fit a
        /// byte, which is why EmptyToFloat splits counts at 255. Local levels are not changed here,
        /// and a busy slot skips the command.
        /// </summary>
        internal void DispenseToBox(int[] value, int[] count)
        {
            byte[] coins = new byte[hoppers_no];
            byte[] coinsCashbox = new byte[hoppers_no];
            List<CashCount> cashboxData = new List<CashCount>();
            coinsCashbox.Initialize();
            cashboxData.Clear();

            if (_operation.Book())
            {
                coins.Initialize();
                for (byte i = 0; i < hoppers_no; i++)
                {
                    for (int j = 0; j < value.Length; j++)
                    {
                        if (_hopperDatas[i].Value == value[j])
                        {
                            coins[i] += (byte)count[j];
                        }
                    }
                }
                _operationCompleteEvent.Reset();

                _operationType = OperationType.DispenseToBox;
                _operation.Id = CLS_api.dispenseToExternalOverflow(coins);

                if (!_operationCompleteEvent.WaitOne(CLS_LONG_TIMEOUT))
                {
                    _operation.End();
                    throw new Exception("Dispense request timed out");
                }
            }
        } 

        /// <summary>
        /// Pays out the requested coins, then, when a cashbox is fitted, moves each hopper's
        /// surplus above MaxLevel to the box. The surplus uses the level before the payout: Level
        /// 120, 10 requested and MaxLevel 100 send 10 coins to the box. Level and Cashbox are
        /// adjusted for the box move and an event with the box counts is raised; the payout itself
        /// is accounted in CashboxPayoutOperationData once the device is stable.
        /// </summary>
        internal void Dispense(int[] value, int[] count)
        {
            byte[] coins = new byte[hoppers_no];
            byte[] coinsCashbox = new byte[hoppers_no];
            List<CashCount> cashboxData = new List<CashCount>();
            coinsCashbox.Initialize();
            cashboxData.Clear();

            if (_operation.Book())
            {
                coins.Initialize();
                for (byte i = 0; i < hoppers_no; i++)
                {
                    for (int j = 0; j < value.Length; j++)
                    {
                        if (_hopperDatas[i].Value == value[j])
                        {
                            coins[i] += (byte)count[j];
                        }
                    }

                    if (Settings.HasCashbox && ((_hopperDatas[i].Level - coins[i]) > _hopperDatas[i].MaxLevel))
                    {
                        coinsCashbox[i] = (byte)((_hopperDatas[i].Level - coins[i]) - _hopperDatas[i].MaxLevel);
                        // The currency code in these counts is fixed to EUR.
                        cashboxData.Add(new CashCount(new CashType("EUR", _hopperDatas[i].Value), coinsCashbox[i]));
                    }

                }
                _operationCompleteEvent.Reset();
                _operationType = OperationType.DispenseCount;
                _operation.Id = CLS_api.dispenseFromHoppers(coins);

                if (!_operationCompleteEvent.WaitOne(CLS_LONG_TIMEOUT))
                {
                    _operation.End();
                    throw new Exception("Dispense request timed out");
                }
            }

            // cashboxData is only filled inside the booked branch, so a skipped payout also skips
            // the box move.
            if (cashboxData.Count() > 0)
            {
                if (_operation.Book())
                {
                    _operationCompleteEvent.Reset();

                    _operationType = OperationType.DispenseToBox;
                    _operation.Id = CLS_api.dispenseToExternalOverflow(coinsCashbox);

                    if (!_operationCompleteEvent.WaitOne(CLS_LONG_TIMEOUT))
                    {
                        _operation.End();
                        throw new Exception("Automatic dispense to external overflow timed out!");
                    }
                }

                lock (instanceDataLock)
                {
                    for (int i = 0; i < hoppers_no; i++)
                    {
                        _hopperDatas[i].Level -= coinsCashbox[i];
                        _hopperDatas[i].Cashbox += coinsCashbox[i];
                    }
                    StorageInstance.Save(_hopperDatas);
                }

                onPollingOccurredEvent(new OperationEventArgs(
                    -1, _operationType, IntermediateEvent.None, (ErrorCode)(-1), cashboxData.ToArray()));
            }
        }

        /// <summary>
        /// Asks the device to pay an amount and waits up to 120 s. Returns false when the slot is
        /// busy or the device reported it was not ready; a -1 id, a timeout or any other
        /// non-success result throws. A zero or negative amount only resets Dispensed and returns
        /// true.
        /// </summary>
        internal bool Dispense(int amount)
        {
            if (amount > 0)
            {
                if (_operation.Book())
                {
                    _operationCompleteEvent.Reset();
                    Dispensed = 0;

                    _operationType = OperationType.DispenseCount;
                    _operation.Id = CLS_api.dispenseAmount((uint)amount);

                    // LastOperationResult is checked even after a timeout; it then still holds the
                    // default set with the id, so a timeout always ends in the throw.
                    if ((_operation.Id == -1 || !_operationCompleteEvent.WaitOne(CLS_LONG_TIMEOUT))
                        || _operation.LastOperationResult != CLS_eventCode.RET_SUCCESS)
                    {
                        _operation.End();
                        Log.Log.WriteLine($"Dispense request error [operation id={_operation.Id} LastOperationResult={_operation.LastOperationResult.ToString()}]");
                        if (_operation.LastOperationResult == CLS_eventCode.RET_ERROR_DEVICE_NOT_IN_READY_STATE)
                            return false;
                        else
                            throw new Exception("Dispense request timed out");
                    }

                    return true;
                }
                return false;
            }
            else
            {
                Dispensed = 0;
                return true;
            }
        }

        /// <summary>
        /// The call's result is only logged; dispen[0] is returned either way, and Poll stores it
        /// in Dispensed.
        /// </summary>
        internal int GetDispensed()
        {
            uint[] dispen = new uint[1];
            int ret = CLS_api.getAmountDispensed(dispen);
            Log.Log.WriteLine($"getAmountDispensed ret{ret}: dispensed {dispen[0]} ");
            return (int)dispen[0];
        }

        /// <summary>
        /// The caller must already have booked the slot; this only sets the operation type and id.
        /// With a cashbox the coins go to the external overflow, otherwise the plain empty command
        /// is used.
        /// </summary>
        private void emptyHoppers(byte hoppersFlags)
        {
            _operationType = OperationType.DispenseToBox;
            if (Settings.HasCashbox)
            {
                _operation.Id = CLS_api.emptyToExternalOverflow(hoppersFlags);
            }
            else
            {
                _operation.Id = CLS_api.emptyHoppers(hoppersFlags);
            }
        }

        /// <summary>
        /// null empties every hopper (mask 0xFF); otherwise each listed value sets the bit of the
        /// first hopper holding it, and values no hopper holds add nothing. Example: values at
        /// indexes 1 and 4 give 0x12. Waits up to 120 s and throws on timeout.
        /// </summary>
        internal void Empty(CashType[] denomination)
        {
            if (_operation.Book())
            {
                if (denomination == null)
                {
                    emptyHoppers(0xFF);
                }
                else
                {
                    byte hoppersFlags = 0x00;
                    foreach (CashType d in denomination)
                    {
                        for (int i = 0; i < hoppers_no; i++)
                        {
                            if (_hopperDatas[i].Value == d.Value)
                            {
                                hoppersFlags |= (byte)(1 << i);
                                break;
                            }
                        }
                    }

                    emptyHoppers(hoppersFlags);
                }

                if (!_operationCompleteEvent.WaitOne(CLS_LONG_TIMEOUT))
                {
                    _operation.End();
                    throw new Exception("Empty request timed out");
                }
            }
        }

        /// <summary>
        /// Moves every hopper's stock above FloatLevel out, e.g. level 80 with float 50 moves 30.
        /// It goes to the box if one is present, otherwise it is paid out. A command carries at most
        /// 255 coins a hopper, so a larger count goes out in several commands.
        /// </summary>
        internal void EmptyToFloat()
        {
            HopperData[] hoppersData;
            List<int> denomination = new List<int>();
            List<int> count = new List<int>();

            UpdateUnitData();

            hoppersData =
            (
                _hopperDatas.Where(data => data.Level > data.FloatLevel)
            ).ToArray();

            // The lists are built from levels that UpdateUnitData has just re-read.
            lock (instanceDataLock)
            {
                foreach (HopperData d in hoppersData)
                {
                    denomination.Add(d.Value);
                    count.Add(d.Level - d.FloatLevel);
                }
            }

            // Example: counts 300 and 40 send 255 and 40 first, then 45 and 0, and the loop stops
            // when no count is left.
            do
            {
                int[] part = count.Select(x => Math.Min(x, 255)).ToArray();
                count = count.Select(x => x - Math.Min(x, 255)).ToList();
                if (Settings.HasCashbox)
                {
                    DispenseToBox(denomination.ToArray(), part);
                }
                else
                {
                    Dispense(denomination.ToArray(), part);
                }
            } while (count.Any(x => x > 0));
        }

        /// <summary>
        /// Any exception from the native call, such as a missing library, is logged and not
        /// rethrown.
        /// </summary>
        internal void Close()
        {
            try
            {
                // Under channelLock, as in SetDenominationRoute: closing the API in the middle of a
                // poll cut its hopper re-read short and lost the coin types the routes are rebuilt from.
                int i;
                lock (channelLock) i = CLS_api.closeApi();
                Log.Log.WriteLine("closeApi return code: " + i);
            }
            catch (Exception e)
            {
                Log.Log.WriteLine("closeApi exception: " + e.Message);
            }
        }

        //internals Inventory
        private ushort _inhibit_mask = 0x0000;

        //storage classes
        internal StorageOf<HopperData> StorageInstance = new StorageOf<HopperData>();

        //events
        public delegate void PollingOccured(object evArgs);
        /// <summary>
        /// Raised on the thread calling Poll or the command method, so in Poll's case handlers run
        /// while channelLock is held.
        /// </summary>
        public event PollingOccured PollingOccuredEvent;
        /// <summary>
        /// Null arguments are dropped, which lets parsers return null for events that should not
        /// reach subscribers. Copying the delegate first means a handler removed on another thread
        /// cannot leave a null between the check and the call.
        /// </summary>
        public void onPollingOccurredEvent(object evArgs)
        {
            PollingOccured h = PollingOccuredEvent;
            if (h != null)
            {
                if (evArgs != null)
                {
                    h(evArgs);
                }
            }
        }

        /// <summary>
        /// Ready, error and none count as stable; any other device state means an operation is
        /// still in progress.
        /// </summary>
        public bool IsInStableState()
        {
            int ret;
            byte[] byteState = new byte[1];
            // Queries the device directly rather than relying on the cached _deviceState.
            ret = CLS_api.getDeviceState(byteState);
            byte currentState = byteState[0];
            Log.Log.WriteLine($"CLS getDeviceState res={ret}, state {currentState:X}");
            Log.Log.WriteLine($"CLS IsInStableState current state: {currentState}");

            return currentState == (byte)CLS_State.CLS_ST_READY ||
                   currentState == (byte)CLS_State.CLS_ST_ERROR ||
                   currentState == (byte)CLS_State.CLS_ST_NONE;
        }

        /// <summary>
        /// Dispatches on the high byte: 0x00 carries a device state, 0x09 a failed component in the
        /// low byte, 0x0A a connection status, and any other value a hopper state in the high byte
        /// for the hopper numbered in the low byte (1 to 8). Only the first three return an event
        /// for subscribers.
        /// </summary>
        private StatusChangedEventArgs ParseStatusEvent(ushort u16event)
        {
            if ((u16event & 0xFF00) == 0x0000)
            {
                _deviceState = (CLS_State)u16event;
                Log.Log.WriteLine($"Device CLS status: {_deviceState.ToString()} [{_deviceState:X}]");

                // When the device is stable, a finished payout is accounted from level differences
                // and the operation type is cleared, so later events are not tied to it.
                if (IsInStableState())
                {
                    if (_operationType == OperationType.DispenseCount)
                    {
                        CashboxPayoutOperationData();
                    }
                    _operationType = OperationType.None;
                }

                if (_deviceState == CLS_State.CLS_ST_NONE)
                {
                    Log.Log.WriteLine($"Unknown event, [Ignore]");
                }
                return new StatusChangedEventArgs(-1, StatusChanged.DeviceProgress,
                            (ErrorCode)(-1), _deviceState);
            }
            else if ((u16event & 0xFF00) == 0x0900)
            {
                _failedComponent = (CLS_FailedComponet)(u16event & 0xFF);
                Log.Log.WriteLine("CLS hardware error: " + _failedComponent.ToString());
                return new StatusChangedEventArgs(-1, StatusChanged.DeviceProgress,
                            (ErrorCode)CashInDeviceEvents.DeviceError, _failedComponent.ToString());
            }
            else if ((u16event & 0xFF00) == 0x0A00)
            {
                int connStatus = u16event & 0xFF;
                // Any nonzero low byte counts as online; zero also forces the device state to
                // error.
                isOnline[0] = (byte)(connStatus == 0 ? 0 : 1);
                if (connStatus == 0) _deviceState = CLS_State.CLS_ST_ERROR;
                Log.Log.WriteLine($"Device CLS connection: {connStatus:d}");

                return new StatusChangedEventArgs(-1, StatusChanged.DeviceProgress,
                            (ErrorCode)(-1), connStatus);
            }
            else
            {
                CLS_Hopper_State msg_state = (CLS_Hopper_State)((u16event & 0xFF00) >> 8);
                int ch = u16event & 0xFF;
                // An out-of-range hopper number throws out of Poll, so the remaining events of
                // that batch are not handled.
                if (ch > hoppers_no || ch < 1)
                {
                    throw new Exception("CLS hopper state event: invalid hopper number");
                }
                ch--;

                lock (instanceDataLock)
                {
                    _hopperDatas[ch].State = msg_state;
                }
                Log.Log.WriteLine($"Device CLS hopper {ch + 1:d} state: " + msg_state.ToString());
            }

            return null;
        }

        /// <summary>
        /// Maps the device result code to ErrorCode with Helper.ToLanviLinType and reports it with
        /// the current operation id and type; Poll calls it before storing the result and freeing
        /// the slot.
        /// </summary>
        private OperationEventArgs ParseOperationEvent(ushort u16event)
        {
            CLS_eventCode ce = (CLS_eventCode)u16event;
            ErrorCode e = Helper.ToLanviLinType(ce);

            Log.Log.WriteLine("Device CLS operation event, return code: " + ce.ToString());
            return new OperationEventArgs(_operation.Id, _operationType,
                            IntermediateEvent.None, e, null);
        }

        /// <summary>
        /// When the low nibble of the high byte is 0x0F, its upper nibble is the hopper number and
        /// the low byte a status stored on that hopper. Example: 0x3F05 sets status 5 on the hopper
        /// with channel 2. Returns null in every case, so nothing reaches subscribers.
        /// </summary>
        private StatusChangedEventArgs ParseDispenserEvent(ushort data)
        {
            byte byteHopperNumberWithType = (byte)(data >> 8);
            byte u8type = (byte)(data & 0xFF);

            if ((byteHopperNumberWithType & 0x0F) == 0x0F)
            {
                int hopperNumber = byteHopperNumberWithType >> 4;

                var hopperdata = _hopperDatas.SingleOrDefault(x => x.channel == hopperNumber - 1);
                Log.Log.WriteLine($"Error condition on hopper{hopperNumber} [value: {hopperdata?.Value}], Status:{(CLS_Hopper_Status)u8type} - Hopepr disabled");
                if (hopperdata != null)
                {
                    hopperdata.Status = (CLS_Hopper_Status)(u8type);
                }
            }
            else
            {
                Log.Log.WriteLine($"INFO: ParseDispenserEvent 0x{byteHopperNumberWithType.ToString("X")} {u8type} ");
            }
            return null;
        }

        /// <summary>
        /// Classifies acceptor events by the upper nibble of the high byte: 0x4 coin in, 0x8 or 0xC
        /// rejected or unknown coin, 0x7 or 0x9 transitional and only logged, and any other value
        /// by the whole high byte, also only logged. Where a branch reads a coin type it is the low
        /// nibble; the low byte is a path or reason code.
        /// </summary>
        private OperationEventArgs ParseIntermediateEvent(ushort data)
        {
            byte hopperNumberWithType = (byte)(data >> 8);
            byte pathOrCode = (byte)(data & 0xFF);
            int index;
            CashOrder c;
            OperationEventArgs e;

            // Coin-in raises the level of the hopper mapped to this coin type. FindIndex returns
            // -1 if no hopper has that coin type (its hopper was offline when last read): no level is
            // raised and the coin's value comes from the device.
            if ((hopperNumberWithType & 0xF0) == 0x40)
            { //CLS_IE_COIN_IN
                int coinType = hopperNumberWithType & 0x0F;
                index = _hopperDatas.FindIndex(obj => obj.coinType == coinType);
                // The path must be 1 to 8; otherwise this throws out of Poll before any level
                // changes.
                if (pathOrCode > hoppers_no || pathOrCode < 1)
                {
                    throw new Exception("CLS hopper state event: invalid path number");
                }
                ushort[] value = new ushort[1];
                if (index < 0) CLS_api.getDenominationFromCoinType((byte)coinType, new char[3], value, new char[1]);
                lock (instanceDataLock)
                {
                    if (index >= 0)
                    {
                        // Counted under the lock so the increment cannot interleave with
                        // UpdateUnitData rewriting the same record.
                        _hopperDatas[index].Level++;
                        value[0] = (ushort)_hopperDatas[index].Value;
                    }
                    c = new CashOrder
                    {
                        Currency = new Currency("EUR", 0),
                        Denomination = new Denomination(value[0], 0,
                                new DenominationItem[] { new DenominationItem(1, index) })
                    };
                }
                Log.Log.WriteLine($"Device CLS cash in: {(value[0] / 100f).ToString("0.00")}, level {(index < 0 ? 0 : _hopperDatas[index].Level):d} path: {pathOrCode}");
                // The CashOrder itself is raised here as its own event; Poll then raises the
                // returned OperationEventArgs that wraps it.
                onPollingOccurredEvent(c);
                e = new OperationEventArgs(_operation.Id, OperationType.CashIn, IntermediateEvent.CashIn,
                            (ErrorCode)(-1), c);
            } else if((hopperNumberWithType & 0xF0) == 0xC0 || (hopperNumberWithType & 0xF0) == 0x80) {
                //Acceptor - Unknown or rejected or unsorted coin 
                string aeMsg = $"AcceptorEvent: 0x{data:X} {(CLS_AcceptorEvent)(hopperNumberWithType & 0xF0)}";
                ErrorCode aeErrorCode;
                float? coinValue; 
                string codeS;
                if ((hopperNumberWithType & 0xF0) == 0xC0)
                {
                    Log.Log.WriteLine($"{aeMsg} {(CLS_UnknownCoinCode)pathOrCode}");
                    aeErrorCode = (ErrorCode)CashInDeviceEvents.InvalidCurrency;
                    codeS = null;
                }
                else
                {
                    aeErrorCode = (ErrorCode)CashInDeviceEvents.Notsorted;
                    int coinType = hopperNumberWithType & 0x0F;
                    // No value is known for a coin type mapped to no hopper.
                    coinValue = _hopperDatas.Find(obj => obj.coinType == coinType)?.Value;
                    // An unmapped coin type gives a null value, and the null carries through to a
                    // null code string.
                    codeS = ((float?)(coinValue / 100.0))?.ToString("0.00");
                    Log.Log.WriteLine($"{aeMsg} rejected: [{codeS}] {(CLS_CoinRejectCode)pathOrCode}");
                }

                e = new OperationEventArgs(_operation.Id, _operationType,
                            IntermediateEvent.ChunkInfo, aeErrorCode, codeS);
            } else if ((hopperNumberWithType & 0xF0) == 0x70 || (hopperNumberWithType & 0xF0) == 0x90) {
                //transitional events
                int coinType = hopperNumberWithType & 0x0F;
                int coinValue = _hopperDatas.Find(obj => obj.coinType == coinType)?.Value ?? 0;
                var coinTypeS = ((float)(coinValue / 100.0)).ToString("0.00");
                Log.Log.WriteLine($"AcceptorEvent: 0x{data:X} {(CLS_AcceptorEvent)(hopperNumberWithType & 0xF0)}-[{coinTypeS}] n={pathOrCode}");
                e = null;
            } else {

                string aeMsg = $"AcceptorEvent: 0x{data:X} {(CLS_AcceptorEvent)hopperNumberWithType}:";
                switch ((CLS_AcceptorEvent)hopperNumberWithType)
                {
                    case CLS_AcceptorEvent.DEVICE_ERROR:
                        Log.Log.WriteLine($"{aeMsg} {(CLS_AcceptorErrors)pathOrCode}");
                        break;
                    case CLS_AcceptorEvent.TEACH_STATUS:
                        Log.Log.WriteLine($"{aeMsg} No. of coins inserted {pathOrCode}");
                        break;
                    case CLS_AcceptorEvent.UNKNOWN_COIN:
                        Log.Log.WriteLine($"{aeMsg} {(CLS_CoinRejectCode)pathOrCode}");
                        break;
                    case CLS_AcceptorEvent.INFO_EVENTS:
                        Log.Log.WriteLine($"{aeMsg} {(CLS_EventsInformational)pathOrCode}");
                        break;
                    case CLS_AcceptorEvent.RESETTING_DEVICE:
                        Log.Log.WriteLine($"{aeMsg} {(CLS_JustRestetCode)pathOrCode}");
                        break;
                    case CLS_AcceptorEvent.TEACH_RESULT:
                    case CLS_AcceptorEvent.POWER_EVENT:
                    case CLS_AcceptorEvent.POWER_BOARD_COMERR:
                        Log.Log.WriteLine($"{aeMsg} 0x{pathOrCode:X}");
                        break;

                    default:
                        Log.Log.WriteLine($"{hopperNumberWithType:X} unknown 0x{pathOrCode:X}");
                        break;
                }
                e = null;
            }

            return e;
        }

        /// <summary>
        /// Only logs: a code defined in CLS_SystemEvent as a whole, or, for codes whose top nibble
        /// is 0x0 or 0x8, the low byte looked up in CLS_SystemEvent8X with the high byte's low
        /// nibble in brackets. Returns null, so nothing is raised.
        /// </summary>
        private OperationEventArgs ParseIntermediateSystemEvent(ushort data)
        {
            byte cat = (byte)(data >> 8);
            byte pathOrCode = (byte)(data & 0xFF);

            string aeMsg = $"SystemEvent: {data:X}";
            if (Enum.IsDefined(typeof(CLS_SystemEvent), (CLS_SystemEvent)data))
            {
                Log.Log.WriteLine($"{aeMsg} {(CLS_SystemEvent)data}");
            } else if ((data & 0xF000) == 0x8000 || (data & 0xF000) == 0x0000) {
                if (Enum.IsDefined(typeof(CLS_SystemEvent8X), (CLS_SystemEvent8X)pathOrCode))
                {
                    Log.Log.WriteLine($"{aeMsg} {(CLS_SystemEvent8X)pathOrCode} [{cat & 0xF}]");
                }
                else
                    Log.Log.WriteLine($"{aeMsg} #-#");
            }

            return null;
        }

        /// <summary>
        /// Drains four native queues in a fixed order under channelLock: API events (operation
        /// results and state changes), then acceptor, dispenser and system events. Each queue's
        /// count comes back in nEvents[0], which is zeroed before each call, and u16events is
        /// reused across the queues.
        /// </summary>
        public void Poll()
        {
            uint[] events = new uint[256];
            ushort[] u16events = new ushort[256];
            ushort[] nEvents = new ushort[1];
            ushort u16NEvents = new ushort();

            lock (channelLock)
            {
                nEvents[0] = 0;
                int res;
                ushort events_len;

                // A failed API poll is only logged; the other three queues are still polled.
                res = CLS_api.pollApiEvents(nEvents, events);
                if ((CLS_eventCode)res != CLS_eventCode.RET_SUCCESS)
                {
                    Log.Log.WriteLine($"pollApiEvents failed: {res}");
                }
                else //parse pollApiEvents
                {
                    events_len = nEvents[0];
                    u16NEvents = 0;
                    while (u16NEvents < events_len)
                    {
                        int id = -1;
                        Log.Log.WriteLine($"pollApiEvents[{u16NEvents}/{events_len}]: 0x{events[u16NEvents]:X8}");
                        // Example: 0x00050003 gives event code 0x0005 and id 3; id 0 marks a
                        // device state change.
                        u16events[u16NEvents] = (ushort)((events[u16NEvents] >> 16) & 0xFFFF);
                        id = (int)events[u16NEvents] & 0xFFFF;

                        if (id == 0) //event CLS State change
                        {
                            var e_customer = this.ParseStatusEvent(u16events[u16NEvents]);
                            if (e_customer != null) onPollingOccurredEvent(e_customer);
                        }
                        else
                        { // operation event
                            // The result is reported, stored, the slot freed and the waiter
                            // signalled in that order, so the waiting command reads the stored
                            // result after it wakes.
                            if (id == _operation.Id)
                            { // operation success/failure notification 
                                //operation complete event
                                onPollingOccurredEvent(this.ParseOperationEvent(u16events[u16NEvents]));
                                _operation.LastOperationResult = (CLS_eventCode)u16events[u16NEvents];
                                _operation.End();
                                _operationCompleteEvent.Set();
                            }
                            else
                            { // multiple operation started 
                                // An event for another id while a command is booked or running
                                // throws out of Poll; with no command booked it is ignored.
                                if ((id != _operation.Id) && (_operation.Id != Operation.NO_OPERATION))
                                {
                                    Log.Log.WriteLine("CLS: Multiple operation has been initiated simultaneously! (wait for " + _operation.Id.ToString() + ")");
                                    throw new Exception("CLS: Multiple operation has been initiated simultaneously! (wait for " + _operation.Id.ToString() + ")");
                                }
                                else
                                {
                                    Log.Log.WriteLine("CLS: ignore poll event!");
                                }
                            }
                        }

                        u16NEvents++;
                    }
                }

                //pollAcceptorEvents
                nEvents[0] = 0;
                res = CLS_api.pollAcceptorEvents(nEvents, u16events);
                if ((CLS_eventCode)res == CLS_eventCode.RET_SUCCESS)
                {
                    events_len = nEvents[0];
                    u16NEvents = 0;
                    while (u16NEvents < events_len)
                    {
                        Log.Log.WriteLine($"pollAcceptorEvents: {u16NEvents}={u16events[u16NEvents]:X}");
                        // Zero entries are skipped and not passed to the parser.
                        if (u16events[u16NEvents] != 0)
                        {
                            onPollingOccurredEvent(this.ParseIntermediateEvent(u16events[u16NEvents]));
                        }
                        u16NEvents++;
                    }
                }

                nEvents[0] = 0;
                res = CLS_api.pollDispenserEvents(nEvents, u16events);
                if ((CLS_eventCode)res == CLS_eventCode.RET_SUCCESS)
                {
                    events_len = nEvents[0];
                    u16NEvents = 0;
                    while (u16NEvents < events_len)
                    {
                        Log.Log.WriteLine($"pollDispenserEvents: {u16NEvents}={u16events[u16NEvents]:X}");
                        onPollingOccurredEvent(this.ParseDispenserEvent(u16events[u16NEvents]));
                        u16NEvents++;
                    }
                    // Any dispenser event refreshes Dispensed from the device's running total.
                    if (u16NEvents > 0) Dispensed = GetDispensed();

                }

                nEvents[0] = 0;
                res = CLS_api.pollSystemEvents(nEvents, u16events);
                if ((CLS_eventCode)res == CLS_eventCode.RET_SUCCESS)
                {
                    events_len = nEvents[0];
                    u16NEvents = 0;
                    while (u16NEvents < events_len)
                    {
                        if (u16events[u16NEvents] != 0)
                        {
                            onPollingOccurredEvent(this.ParseIntermediateSystemEvent(u16events[u16NEvents]));
                        }
                        u16NEvents++;
                    }
                }
            }
        }

        /// <summary>
        /// Records the current levels, re-reads the device, and reports each hopper's drop (old
        /// minus new level) as a CashCount in one event. Example: level 40 before and 35 after
        /// reports 5 coins; a level that rose gives a negative count. With dispensedOnBox and a
        /// cashbox the drop is also added to Cashbox.
        /// </summary>
        public void CashboxPayoutOperationData(bool dispensedOnBox = false)
        {
            List<CashCount> cashboxData = new List<CashCount>();
            int[] hopperData = new int[hoppers_no];

            // If the re-read returns before reading levels, nothing differs and the event carries
            // an empty array.
            for (int i = 0; i < hoppers_no; i++)
            {
                hopperData[i] = _hopperDatas[i].Level;
            }

            UpdateUnitData();

            lock (instanceDataLock)
            {
                for (int i = 0; i < hoppers_no; i++)
                {
                    if (_hopperDatas[i].Level != hopperData[i])
                    {
                        cashboxData.Add(new CashCount(new CashType("EUR", _hopperDatas[i].Value), hopperData[i] - _hopperDatas[i].Level));
                        if (Settings.HasCashbox
                            && (dispensedOnBox))
                        {
                            _hopperDatas[i].Cashbox += hopperData[i] - _hopperDatas[i].Level;
                        }
                    }
                }

                StorageInstance.Save(_hopperDatas);
            }

            onPollingOccurredEvent(new OperationEventArgs(
                    -1, _operationType, IntermediateEvent.None, (ErrorCode)(-1), cashboxData.ToArray()));
        }

        #region info
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Returns the text before the first NUL of the buffer, or an empty string when the call
        /// fails.
        /// </summary>
        public string GetFirmwareVersions()
        {
            byte[] version = new byte[1024];
            string result = "";
            if (CLS_api.getFirmwareVersions(version) == 0)
            {
                string ascii_version = Encoding.ASCII.GetString(version);
                result = ascii_version.Substring(0, ascii_version.IndexOf('\0'));

                Log.Log.WriteLine($"Firmware verisions [{result}]");
            }
            else
                Log.Log.WriteLine("getFirmwareVersions error");
            return result;
        }
        #endregion
        /// <summary>
        /// Direct HID/ccTalk link, opened only for short exchanges and closed again afterwards.
        /// </summary>
        private CLS.dotnet.driver.classes.Hidapi hidapi = new CLS.dotnet.driver.classes.Hidapi();
        /// <summary>
        /// Set by Poll when the booked operation's result arrives; auto-reset, so one Set releases
        /// one waiting command.
        /// </summary>
        AutoResetEvent _operationCompleteEvent = new AutoResetEvent(false);
        /// <summary>
        /// One-byte buffer so it can be handed straight to getConnectionStatus; 1 means online.
        /// </summary>
        private byte[] isOnline = new byte[1];
        private bool _isConnected = false;

        /// <summary>
        /// Starts with eight default hoppers, then takes the stored list if the storage file has
        /// one, or saves the defaults if it has none. Path.Combine throws on a null path, so a
        /// directory must be passed.
        /// </summary>
        public CLSdriver(string channelDataListPath = null)
        {
            _operation = new Operation(this);
            _operationType = OperationType.None;
            _deviceState = CLS_State.CLS_ST_NONE;
            _failedComponent = CLS_FailedComponet.NONE;

            //load cls storage from file
            _hopperDatas = new List<HopperData>();

            for (int i = 0; i < hoppers_no; i++)
            {
                _hopperDatas.Add(new HopperData());
            }

            StorageInstance.Load(System.IO.Path.Combine(
                channelDataListPath,
                "CLSHopperDataList"));

            //check if storage is empty
            if (StorageInstance.Collection == null)
            {
                StorageInstance.Save(_hopperDatas);
            }
            else //load from storage
            {
                _hopperDatas = ((HopperData[])StorageInstance.Collection.ToArray().Clone()).ToList();
            }

            // Stored hopper error statuses are cleared on each start; only new dispenser events
            // set them again.
            var tmpl = _hopperDatas.ToList().Where(x => x.Status != CLS_Hopper_Status.NONE);
            foreach (var h in tmpl)
            {
                h.Status = CLS_Hopper_Status.NONE;
            }
        }
    }
}
