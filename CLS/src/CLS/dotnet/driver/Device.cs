/*
 * Adapts a coin-handling driver to the SingleDevice contract: it builds cash-unit views from the
 * driver's hopper data, runs open, cash-in, dispense, empty and reset commands, and turns the
 * driver's polling callbacks into status, cash and operation events. The constructor attaches
 * PollingOccured_Event to the driver and creates the polling manager, and Open has to succeed
 * before CashUnits returns anything. Long commands block on AutoResetEvents that
 * PollingOccured_Event sets from the polling side: a ready event on stable states, a complete
 * event on Released operation events and a connected event on a nonzero driver status. _status is
 * shared by the command methods and the callback, and both change it. Dispensing by amount can try
 * a single device-side payout first and then fall back to a per-denomination plan from
 * DispenseAlgorithmHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Helpers.DispenseAlgorithmHelper;
using CLS.dotnet.driver.helpers;
using Helpers.Log;
using BRITEVEX.dotnet.device;
using BRITEVEX.dotnet.device.Configuration;
using _CashUnitType = BRITEVEX.dotnet.device._CashUnitType;
using Device = BRITEVEX.dotnet.device.Device;

namespace CLS.dotnet.driver
{
    /// <summary>
    /// Holds one driver and one polling manager for its whole life, and releases them through
    /// Dispose.
    /// </summary>
    public sealed class Device : SingleDevice, IDisposable
    {
        private const int DECLARE_CONST_HERE = 0;
        /// <summary>
        /// Milliseconds that WaitForReadyState may wait in Rollback, Dispense by counts and Empty.
        /// When the wait times out, those commands only log it and go on.
        /// </summary>
        private const int WAIT_FORREADYSTATE_TIMEOUT = 20000;
        private const int COMMAND_RESPONSE_TIMEOUT = 20000;
        /// <summary>
        /// Set true only at the end of a successful Open. Close and a mechanical-fault callback set
        /// it false. CashUnits returns null while it is false.
        /// </summary>
        private bool _opened = false;
        /// <summary>
        /// Shared status object. It starts as Fault, is changed by Open and by the polling
        /// callback, and is handed to listeners as event data.
        /// </summary>
        private DeviceStatus _status;
        private CLSdriver _driver;
        /// <summary>
        /// Always COIN, because the constructor rejects any other type.
        /// </summary>
        private CashUnitType _cashUnitType;

        public override CashUnit[] CashUnits
        {
            // Builds two units per hopper: a physical CashIn unit holding the hopper Level and a
            // non-physical CashOut unit named CB plus the channel, holding the Cashbox count. For
            // example, three hoppers give six units.
            get
            {
                if (!IsOpened) return null;

                // Fixed to true, so a cashbox unit's status depends only on its route: UNDEFINED
                // for route None, OK otherwise.
                var hasCashbox = true;
                // A hopper unit is OK only when its hopper status is NONE, it is online and its
                // route is not None. Anything else is UNDEFINED, which HopperInSoftError counts as
                // a soft error.
                var cashInDenominations = _driver.HopperDatas.Select(x => new CashUnit
                {
                    Currency = new Currency("EUR", 0),
                    Denomination = new Denomination(x.Value, 0, new DenominationItem[]
                    {
                        new DenominationItem(x.Level, x.channel)
                    }),
                    Kind = BRITEVEX.dotnet.device.CashUnitKind.CashIn,
                    IsPhysical = true,
                    Name = "RE" + x.channel,
                    Route = x.Route,
                    Status = x.Status == CLS_Hopper_Status.NONE
                        ? x.IsOnline && x.Route != CashUnitKind.None ? CashUnitStatus.OK : CashUnitStatus.UNDEFINED
                        : CashUnitStatus.UNDEFINED,
                    Threshold = new Threshold(0, 0, x.Full, x.FloatLevel),
                    Type = _cashUnitType,
                    UnitId = x.channel
                }).ToArray();

                var cashbox = _driver.HopperDatas.Select(x => new CashUnit
                {
                    Currency = new Currency("EUR", 0),
                    Denomination = new Denomination(x.Value, 0, new DenominationItem[]
                    {
                        new DenominationItem(x.Cashbox, x.channel)
                    }),
                    Kind = BRITEVEX.dotnet.device.CashUnitKind.CashOut,
                    IsPhysical = false,
                    Name = "CB" + x.channel,
                    Route = CashUnitKind.CashOut,
                    Status = !hasCashbox ? CashUnitStatus.NOTSUPPORTED : x.Route == CashUnitKind.None ? CashUnitStatus.UNDEFINED : CashUnitStatus.OK,
                    Threshold = new Threshold(0, 0, 0, 0),
                    Type = _cashUnitType,
                    UnitId = x.channel
                }).ToArray();

                // Units are grouped by Kind and then ordered by amount. defineCashUnitPriority
                // relies on this order when it picks the first CashIn-route unit.
                return cashInDenominations.Concat(cashbox).OrderBy(x => x.Kind).ThenBy(x => x.Denomination.Amount).ToArray();
            }
        }

        /// <summary>
        /// Set by the callback when a Released operation event arrives. Dispense by counts waits on
        /// it once per batch.
        /// </summary>
        private AutoResetEvent _autoResetCompleteEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set when the driver reaches a stable state, and also after a failed Released result
        /// while the device is stable. Each waiter resets it before sending its command.
        /// </summary>
        private AutoResetEvent _autoResetReadyEvent = new AutoResetEvent(false);
        private AutoResetEvent _resetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set when the driver reports READY and reset on any other state. Because it auto-resets,
        /// one successful WaitForReadyState consumes it.
        /// </summary>
        private AutoResetEvent _deviceReadyEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set when the driver reports a nonzero integer status. Open waits on it after opening the
        /// driver.
        /// </summary>
        private AutoResetEvent _deviceConnectedEvent = new AutoResetEvent(false);
        /// <summary>
        /// A value of -1 means no operation result has been recorded yet. The completion branch of
        /// the callback checks for it.
        /// </summary>
        private ErrorCode _lastCommandResult = (ErrorCode)(-1);
        /// <summary>
        /// Receives the driver by reference. It is started in Open, suspended on open failure or
        /// mechanical fault, and stopped in Dispose.
        /// </summary>
        private CLSManager _pollingThread;

        public override DeviceStatus DeviceStatus
        {
            get
            {
                return _status;
            }
        }

        public override Identification Identification
        {
            get
            {
                // Any exception from reading the serial number is swallowed, and the property
                // returns null.
                try
                {
                    return new Identification(_CashUnitType.COIN.ToString(), _driver.SerialNumber);
                }
                catch { }
                return null;
            }
        }

        public override bool IsOpened
        {
            get
            {
                return _opened;
            }
        }

        public override DeviceFeature[] DeviceFeatureList
        {
            get
            {
                return new DeviceFeature[]
                {
                    new DeviceFeature()
                    {
                        Capability = DeviceFeature.FeautureType.CashAcceptor
                    }
                };
            }
        }

        public override Module[] Modules
        {
            get
            {
                // Reports one coin module whose status is OK only while _status is Normal.
                return new Module[]
                {
                    new Module()
                    {
                        CashType = new CashType("EUR", 0),
                        Identification = new Identification(_CashUnitType.COIN.ToString(), "RENBENEX"),
                        Kind = BRITEVEX.dotnet.device.CashUnitKind.CashIn,
                        Status = new Status(0, _status.Status == DeviceStatusCode.Normal ? OperationalStatus.OK : OperationalStatus.UNDEFINED),
                        Type = _cashUnitType
                    }
                };
            }
        }

        public override DeviceSettings Settings
        {
            get
            {
                return base.Settings;
            }

            // The merged settings are pushed to the driver, so _driver must exist before the first
            // assignment.
            set
            {
                base.Settings = value;
                _driver.Settings = Settings;
            }
        }
        /// <summary>
        /// Uses COIN with no settings, so persistence falls back to the Resources folder beside the
        /// assembly.
        /// </summary>
        public Device() : this(CashUnitType.COIN, null)
        {
        }

        public Device(CashUnitType type, DeviceSettings settings)
        {
            if (type != CashUnitType.COIN)
            {
                throw new Exception("ERROR - Device.RENBENEX can be only of type COIN");
            }
            _cashUnitType = type;
            // Takes the persistence path from the persistence_path misc setting when present. When
            // settings is not null, its MiscSettings must not be null.
            var path = settings != null && settings.MiscSettings.ContainsKey("persistence_path") ? settings.MiscSettings["persistence_path"] : System.IO.Path.Combine(new System.IO.FileInfo(this.GetType().Assembly.Location).DirectoryName, "Resources");

            _driver = new CLSdriver(path);
            // Runs after the driver is created, because the setter writes into _driver.
            Settings = settings;
            _status = new DeviceStatus
            {
                Status = DeviceStatusCode.Fault
            };

            // The handler is attached before the polling manager is created, and before anything
            // starts polling.
            _driver.PollingOccuredEvent += PollingOccured_Event;
            _pollingThread = new CLSManager(ref _driver);
            Log.WriteLine("_pollingThread new RENBENEXManager");
        }
        /// <summary>
        /// Makes up to 10 attempts, 1 s apart. Each attempt starts polling, opens the driver, waits
        /// up to 15 s for the connected signal, waits 2 s more and refreshes the unit data. After
        /// the last failure it throws with that failure's message.
        /// </summary>
        public override void Open()
        {
            Log.WriteLine("INFO - the OPEN process has begun...");
            var attemps = 10;

            // Clears any earlier connected signal so that only a report after this Open counts.
            _deviceConnectedEvent.Reset();

            while (attemps > 0)
            {
                try
                {
                    _pollingThread.Start();

                    var res = _driver.Open();
                    Log.WriteLine("driver.Open retcode: {0}", res);
                    if (res != CLS_eventCode.RET_SUCCESS)
                    {
                        _status.Status = DeviceStatusCode.Fault;
                        _status.DevicePartStatusList.Add(new DevicePart("CLOSED", "ERROR", true, _cashUnitType));
                        // Polling is suspended before the throw, and the next attempt calls Start
                        // again.
                        _pollingThread.setThreadState(ThreadState.SuspendRequested);
                        throw new Exception("RENBENEXOpen - ERROR - the OPEN process fails [retCode: " + res.ToString() + "]");
                    }

                    Thread.Sleep(200); // since thread are async we need to have some delay after processing driver.Open result

                    // The wait's outcome is only logged. Open continues even when no connected
                    // report arrived.
                    bool thrWaitSuatus=_deviceConnectedEvent.WaitOne(15000);
                    Log.WriteLine("_deviceConnectedEvent 15000 {0}", thrWaitSuatus.ToString());
                    Thread.Sleep(2000);
                        Log.WriteLine("INFO - the OPEN process UpdateUnitData...");
                        res = _driver.UpdateUnitData();

                        // An API-not-started result is thrown and so triggers another attempt.
                        // Other failures mark the device Fault, add a HOPPER_ part for each
                        // offline hopper and still end the loop.
                        if (res == CLS_eventCode.RET_ERROR_API_NOT_STARTED)
                        {
                            throw new Exception(String.Format("UpdateUnitData error res: {0}", res));
                        }
                        if (res != CLS_eventCode.RET_SUCCESS)
                        {
                            Log.WriteLine("UpdateUnitData error retcode {0:X}", res);
                            _status.Status = DeviceStatusCode.Fault;
                            Log.WriteLine("Change DeviceStatusCode {0}", _status.Status.ToString());
                            foreach (var obj in _driver.HopperDatas)
                            {
                                if (!obj.IsOnline)
                                {
                                    _status.DevicePartStatusList.Add(new DevicePart("HOPPER_" + obj.channel, "ERROR", true, _cashUnitType));
                                }
                            }
                        }

                    // Ends the loop after any attempt that reached this point.
                    attemps = 0;
                }
                catch (Exception ex)
                {
                    attemps--;
                    if (attemps > 0)
                    {
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        if (attemps == 0)
                        {
                            // Only the message of the last failure is carried into the exception
                            // thrown to the caller.
                            throw new Exception(ex.Message);
                        }
                    }
                }
            }
            Log.WriteLine("INFO - the OPEN process STEP 3 ...");
            // Drops the CLOSED part a failed attempt added and any MECH part left by an earlier
            // mechanical fault.
            _status.DevicePartStatusList.Remove("CLOSED", _cashUnitType);
            _status.DevicePartStatusList.Remove("MECH", _cashUnitType);

            _opened = true;
            Log.WriteLine("INFO - the OPEN process has been completed ;)");
        }

        /// <summary>
        /// Uses the same path as CashInEnd; the label only changes the log and exception text.
        /// </summary>
        public override void Cancel()
        {
            CashInEndInternal("CANCEL");
        }

        /// <summary>
        /// Asks the driver to start cash-in up to 40 times, 500 ms apart (about 20 s), and throws
        /// if it never accepts.
        /// </summary>
        public override void CashIn(CashInMode cashInMode = CashInMode.CashInEnd)
        {
            Log.WriteLine("INFO - the CASHIN process has begun... (current status {0})", _status.Status.ToString());
            bool res;

            int attemp = 40;
            do
            {
                res = _driver.CashIn();
                if (!res)
                {
                    attemp--;
                    System.Threading.Thread.Sleep(500);
                }

            } while ((attemp > 0) && !res);

            if (!res)
                throw new Exception("device not ready for cashin");

            Log.WriteLine("INFO - the CASHIN process has been completed ;)");
        }

        public override void CashInStart()
        {
            Log.WriteLine("INFO - the CASHIN_START process has begun...");
            Log.WriteLine("INFO - the CASHIN_START process has been completed; (skipped)");
        }

        public override void CashInEnd()
        {
            CashInEndInternal("CASHIN_END");
        }

        /// <summary>
        /// Throws at once when the driver is in ERROR. It only logs unless the state is ACCEPTANCE
        /// or INSERTION. Otherwise it retries CashInEnd up to 40 times, 500 ms apart, and throws if
        /// none succeed.
        /// </summary>
        private void CashInEndInternal(string opDescription)
        {
            Log.WriteLine("INFO - the {0} process has begun... (current status {1})", opDescription, _status.Status.ToString());
            bool res;

            int attemp = 40;

            Log.WriteLine("Device status {0} {1}", opDescription, _driver.State.ToString());
            if (_driver.State == CLS_State.CLS_ST_ERROR) throw new Exception(string.Format("device not ready for {0}", opDescription));

            if (_driver.State != CLS_State.CLS_ST_ACCEPTANCE && _driver.State != CLS_State.CLS_ST_INSERTION)
            {
                Log.WriteLine("INFO - the {0} process has been skipped ;)", opDescription);
            }

            else
            {
                do
                {
                    res = _driver.CashInEnd();
                    if (!res)
                    {
                        attemp--;
                        System.Threading.Thread.Sleep(500);
                    }

                } while ((attemp > 0) && !res);

                if (!res)
                    throw new Exception(string.Format("device not ready for {0}", opDescription));

                Log.WriteLine("INFO - the {0} process has been completed ;)", opDescription);
            }
        }

        public override void CashInRollback()
        {
            Log.WriteLine("INFO - the CASHIN_ROLLBACK process has begun...");
            throw new NotSupportedException();
        }

        /// <summary>
        /// Waits up to 2.5 s for a stable state only if the driver is not already stable. It closes
        /// the driver whether or not that wait succeeds.
        /// </summary>
        public override void Close()
        {
            Log.WriteLine("INFO - the CLOSE process has begun...");

            // Cleared first so that a signal left by an earlier command cannot end the wait at
            // once.
            _autoResetReadyEvent.Reset();
            if (!_driver.IsInStableState())
            {
                _autoResetReadyEvent.WaitOne(2500);
            }
            _driver.Close();
            _opened = false;

            Log.WriteLine("INFO - the CLOSE process has been completed ;)");
        }

        #region CUSTOM COMMANDS

        /// <summary>
        /// Custom command marked MethodInvokable, which only clears the cashbox level in the
        /// driver.
        /// </summary>
        [MethodInvokable]
        public void ResetInventory()
        {
            Log.WriteLine("INFO - the RESET_INVENTORY process has begun...");

            _driver.ClearCashboxLevel(false);

            Log.WriteLine("INFO - the RESET_INVENTORY process has been completed ;)");
        }

        #endregion

        /// <summary>
        /// Does nothing except log.
        /// </summary>
        public override void CounterReset(CashType[] cashes)
        {
            Log.WriteLine("INFO - Cashbox not supported, COUNTER_RESET command skipped...");
        }
        /// <summary>
        /// Stages a maximum level per denomination value and then writes them all to the device
        /// with one store call. The store call runs even for an empty array.
        /// </summary>
        public override void SetDenominationMaxLevel(CashLevel[] denominationsLevel)
        {
            foreach (var x in denominationsLevel)
            {
                _driver.setCashboxMaxLevel(x.Denomination.Value, x.Level);
            }
            _driver.storeCashboxLevelToDevice();
        }

        /// <summary>
        /// Same pattern as the maximum levels: stage each minimum, then one store call.
        /// </summary>
        public override void SetDenominationMinLevel(CashLevel[] denominationsLevel)
        {
            foreach (var x in denominationsLevel)
            {
                _driver.setCashboxMinLevel(x.Denomination.Value, x.Level);
            }
            _driver.storeCashboxLevelToDevice();
        }

        /// <summary>
        /// The result comes straight from the driver's Denominate for the whole amount; the
        /// currency is not read.
        /// </summary>
        public override void Denominate(int amount, string currency, out int notDispensable)
        {
            Log.WriteLine("INFO - the DENOMINATE process has begun...");

            notDispensable = _driver.Denominate(amount);

            Log.WriteLine("INFO - the DENOMINATE process has been completed ;)");
        }

        /// <summary>
        /// Wraps the driver's per-denomination result as a CashCount. Dispense by counts treats the
        /// same call's result as the number of pieces that cannot be paid.
        /// </summary>
        public override void Denominate(CashCount[] toDispense, out CashCount[] notDispensable)
        {
            Log.WriteLine("INFO - the DENOMINATE process has begun...");

            var lstCashCount = new List<CashCount>();
            foreach (var item in toDispense)
            {
                lstCashCount.Add(new CashCount(item.Denomination, _driver.Denominate(item.Denomination.Value, item.Count)));
            }

            notDispensable = lstCashCount.ToArray();

            Log.WriteLine("INFO - the DENOMINATE process has been completed ;)");
        }

        /// <summary>
        /// With force, the whole amount goes as one device-side payout through Rollback, with no
        /// retries or fallback. Without it, the mode-driven Dispense runs.
        /// </summary>
        public override void Dispense(int amount, string currency, bool force, out int notDispensed)
        {
            if (force)
            {
                Rollback(amount, out notDispensed);
            }
            else
            {
                Dispense(amount, currency, out notDispensed);
            }
        }

        /// <summary>
        /// Sends one amount payout, waits up to 100 s for a stable state, and reports amount minus
        /// the driver's Dispensed as the part still owed.
        /// </summary>
        private void Rollback(int amount, out int notDispensed)
        {
            Log.WriteLine("INFO - the DISPENSE ROLLBACK process of {0} has begun...", amount);

            // A ready-state timeout is only logged; the payout is sent anyway.
            var readyState = WaitForReadyState(WAIT_FORREADYSTATE_TIMEOUT);
            if (!readyState)
            {
                Log.WriteLine("INFO - the Rollback readyState timeout");
            }

            // Cleared just before the command so that only a stable state reached afterwards ends
            // the wait.
            _autoResetReadyEvent.Reset();

            // The device answers once it has accepted the amount, and pays it afterwards. The
            // payout, which may take up to 100 seconds, has ended when the device is back in a
            // stable state.
            if (_driver.Dispense(amount) && !_autoResetReadyEvent.WaitOne(100000))
            {
                throw new Exception(string.Format("ERROR - the DISPENSE ROLLBACK process on RENBENEX, has timed out!"));
            }
            // Dispensed is read after the payout has ended, so it reflects this payout. The result
            // is the money amount still owed.
            notDispensed = amount - _driver.Dispensed;
            Log.WriteLine("INFO - the DISPENSE ROLLBACK process of {0} has been completed ;)", amount);

        }
        

        /// <summary>
        /// In SMART_MODE with no soft error, a device-side payout runs first. A remainder then gets
        /// one denomination-mode pass. For example, 1000 asked and 800 paid leaves 200 to plan; if
        /// 50 stays unpaid, the loop stops. In other modes, up to two planned passes run, the
        /// second planning only the remainder of the first.
        /// </summary>
        public override void Dispense(int amount, string currency, out int notDispensed)
        {
            // Makes sure the even-depletion setting is 1 before anything is paid.
            CheckDispenseModeChanged();
            string dispensingMode;
            // Defaults to MIN_BILLS. Any value other than SMART_MODE takes the planned path, and
            // the plan always uses descending priority whatever the mode.
            if (Settings.MiscSettings.ContainsKey("DISPENSINGMODE")) dispensingMode = Settings.MiscSettings["DISPENSINGMODE"];else dispensingMode = "MIN_BILLS";
            Log.WriteLine("DispensingMode [{0}]", dispensingMode);

            notDispensed = 0;

            int repeat = 2;

            // Any UNDEFINED unit, hopper or cashbox, disables the device-side first try.
            if (dispensingMode == "SMART_MODE" && !HopperInSoftError())
            {
                DispenseInternal(amount, currency, out notDispensed);
                if (notDispensed > 0) 
                    repeat = 1;
            }

            do
            {
                // HopperInSoftError is checked again on every pass, so a unit that turns UNDEFINED
                // in between also forces the planned path.
                if ((notDispensed > 0) || (dispensingMode != "SMART_MODE") || HopperInSoftError())
                {
                    int notDispensedPart = 0;

                    if (notDispensed > 0)
                    {
                        Log.WriteLine("INFO - notDispensed [{0}] - try to dispense in denominationMode", notDispensed);
                        // The remainder becomes the new amount to plan. notDispensed is zeroed so
                        // that the pass's result replaces it rather than adding to it.
                        amount = notDispensed;
                        notDispensed = 0;
                    }

                    var lst = evaluateDispenseComputed(amount, currency, out notDispensedPart);


                    List<CashCount> payoutList = new List<CashCount>();
                    foreach (var item in lst)
                    {
                        // Only denominations with a positive planned count are sent to the
                        // hoppers.
                        if (item.Level > 0)
                            payoutList.Add(new CashCount(item.Denomination, item.Level));
                    }

                    Log.WriteLine("INFO - payoutList[] [{0}]", Helper.ToCashCountList(payoutList));

                    if (payoutList.Count > 0)
                    {
                        CashCount[] payoutArray = payoutList.ToArray();
                        CashCount[] notDispensable;
                        Dispense(payoutArray, out notDispensable);

                        if ((notDispensable != null) && notDispensable.ToList().Count > 0)
                        {
                            // The coins the hoppers failed to pay are added as a money value to the
                            // part the optimizer could not cover. For example, 3 coins of value 50
                            // plus 1 coin of value 200 add 350.
                            notDispensedPart += notDispensable.Sum(e => (e.Count * e.Denomination.Value));
                            Log.WriteLine("ERROR - Not dispensed {0} - payoutList [{1}], ", notDispensed, Helper.ToCashCountList(notDispensable.ToList()));
                        }
                    }

                    // The pass's total shortfall is the optimizer's uncovered amount plus the
                    // value of the coins the hoppers failed to pay.
                    notDispensed = notDispensed + notDispensedPart;
                }
            } while ((notDispensed > 0) && ((--repeat) > 0));
        }

        /// <summary>
        /// True when any cash unit is UNDEFINED. Returns false when the device is not opened,
        /// because CashUnits is then null.
        /// </summary>
        private bool HopperInSoftError()
        {
            var cashUnits = CashUnits;

            return (cashUnits != null) && cashUnits.Where(x => (x.Status == CashUnitStatus.UNDEFINED)).Count() > 0;
        }

        /// <summary>
        /// Orders the usable hoppers from highest to lowest amount and lets DispenseAlgorithmHelper
        /// split the amount among them. The uncovered money amount comes back through
        /// notDispensable.
        /// </summary>
        private List<CashLevel> evaluateDispenseComputed(int amount, string currency, out int notDispensable)
        {
            var result = new List<CashLevel>();

            var prioritizedHoppers = defineCashUnitPriority(priorityMode: "DESC").ToArray();

            result =DispenseAlgorithmHelper.ToOptimized(prioritizedHoppers, amount, currency, out notDispensable).ToList();

            return result.ToList();
        }

        /// <summary>
        /// Sends one amount payout to the device, retrying up to 31 times 500 ms apart while the
        /// driver refuses it. Exceptions from the driver are swallowed. Once accepted, it waits up
        /// to 100 s for a stable state.
        /// </summary>
        private void DispenseInternal(int amount, string currency, out int notDispensed)
        {
            Log.WriteLine("INFO - the DISPENSE process of {0} has begun...", amount);

            notDispensed = 0;
            int attemps = 30;
            bool res = false;
            // Equals amount, since notDispensed was just zeroed.
            var am = amount - notDispensed;
            try
            {
                do
                {
                    // Cleared on each attempt so that the wait below can only be ended by a stable
                    // state reached after the accepted command.
                    _autoResetReadyEvent.Reset();
                    res = _driver.Dispense(am);
                    if (!res)
                        System.Threading.Thread.Sleep(500);

                } while ((attemps-- > 0) && !res);
            }
            catch { }

            // The device answers once it has accepted the amount, and pays it afterwards, so
            // Dispensed holds this payout only when the device is back in a stable state.
            if (res && !_autoResetReadyEvent.WaitOne(100000))
            {
                throw new Exception(string.Format("ERROR - the DISPENSE process on RENBENEX, has timed out!"));
            }

            // The shortfall is the requested amount minus what the driver reports as paid. For
            // example, 1000 requested with Dispensed 800 gives 200.
            notDispensed = notDispensed + (am - _driver.Dispensed);

            Log.WriteLine("INFO - the DISPENSE process of {0} has been completed ;)", amount);
        }

        /// <summary>
        /// The wanted value is fixed at 1. The device is written and given 3 s only when its
        /// current value differs.
        /// </summary>
        private void CheckDispenseModeChanged()
        {
            byte dispenseMode = 1;

            if (_driver.EnableEvenDepletion != dispenseMode)
            {
                Log.WriteLine("Settings changed... writing to eeprom new value of EnableEvenDepletion {0}", dispenseMode);
                _driver.SetEnableDepletion(dispenseMode);
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Snapshots hopper levels, asks the driver which counts it can pay and sends those in
        /// batches, waiting up to 100 s for a completion event per batch. The result is computed
        /// from level differences, not from driver replies: each denomination reports its requested
        /// count minus the pieces its level dropped by.
        /// </summary>
        public override void Dispense(CashCount[] toDispense, out CashCount[] notDispensed)
        {
            Log.WriteLine("INFO - the DISPENSE process has begun...");

            var readyState = WaitForReadyState(WAIT_FORREADYSTATE_TIMEOUT);
            if (!readyState)
            {
                Log.WriteLine("INFO - the Dispense readyState timeout");
            }

            List<int> requestDispenseCount = new List<int>();
            List<int> requestDispenseValue = new List<int>();
            List<CashCount> listCashCountNotDispensed = new List<CashCount>();

            // Any failure to refresh unit data is reported with the timeout message.
            var err = _driver.UpdateUnitData();
            if (err != CLS_eventCode.RET_SUCCESS)
            {
                throw new Exception(string.Format("ERROR - the DISPENSE process on RENBENEX, has timed out!"));
            }

            // Levels before the payout, keyed by denomination value so that they can be matched
            // with toDispense afterwards.
            CashCount[] dispensedBefore = _driver.HopperDatas.Select(x => new CashCount(new CashType("EUR",x.Value), x.Level)).ToArray();

            for (int i = 0; i < toDispense.Length; i++)
            {
                var count = _driver.Denominate(toDispense[i].Denomination.Value, toDispense[i].Count);

                // The request per denomination is the asked count minus what Denominate returns.
                // Only positive requests are sent.
                if ((toDispense[i].Count - count) > 0)
                {
                    requestDispenseValue.Add(toDispense[i].Denomination.Value);
                    requestDispenseCount.Add(toDispense[i].Count - count);
                }
            }

            // The out parameter gets an empty array here; its final value is assigned after the
            // level comparison.
            notDispensed = listCashCountNotDispensed.ToArray();

            if (requestDispenseValue.Count() > 0)
            {
                do
                {
                    var requestQty = new List<int>();
                    for (int i = 0; i < requestDispenseCount.Count(); i++)
                    {
                        // Caps each denomination at 255 pieces per batch. For example, 600 pieces
                        // go out as 255, 255 and 90. A denomination that reaches zero is still
                        // sent with 0 in later batches.
                        var pieces = requestDispenseCount[i] > 255 ? 255 : requestDispenseCount[i];
                        requestQty.Add(pieces);
                        requestDispenseCount[i] = requestDispenseCount[i] - pieces;
                    }

                    // Cleared before each batch so that only that batch's Released event ends the
                    // wait.
                    _autoResetCompleteEvent.Reset();
                    _driver.Dispense(requestDispenseValue.ToArray(), requestQty.ToArray());

                    if (!_autoResetCompleteEvent.WaitOne(100000))
                    {
                        throw new Exception(string.Format("ERROR - the DISPENSE process on RENBENEX, has timed out!"));
                    }
                } while (requestDispenseCount.Sum() > 0);
            }

            CashCount[] dispensedAfter = _driver.HopperDatas.Select(x => new CashCount(new CashType("EUR",x.Value), x.Level)).ToArray();

            listCashCountNotDispensed.Clear();

            for (var i = 0; i < toDispense.Length; i++)
            {
                // First throws if a requested denomination value has no matching hopper in the
                // snapshot.
                var dispensedBeforePiece = dispensedBefore.Where(x => x.Denomination.Value == toDispense[i].Denomination.Value).Select(x=>x.Count).First();
                var dispensedAfterPiece = dispensedAfter.Where(x => x.Denomination.Value == toDispense[i].Denomination.Value).Select(x => x.Count).First();
                // For example, level 40 before and 37 after with 5 asked gives 3 paid and 2
                // reported as not dispensed.
                var dispensedCount = (dispensedBeforePiece - dispensedAfterPiece);

                var remainingToBeDispensed = toDispense[i].Count - dispensedCount;

                if (remainingToBeDispensed > 0)
                {
                    listCashCountNotDispensed.Add(new CashCount(toDispense[i].Denomination, remainingToBeDispensed));
                }
            }

            notDispensed = listCashCountNotDispensed.ToArray();

            Log.WriteLine("INFO - the DISPENSE process has been completed ;)");
        }
        #region Dispense Policy
        /// <summary>
        /// DESC and ASC order the CashIn-route units by amount, and MIN_BILLS builds on the DESC
        /// list. Every mode then keeps only units with a positive FloatLevel and OK status. Cashbox
        /// units never pass the route filter, because their route is CashOut.
        /// </summary>
        private CashUnit[] defineCashUnitPriority(string priorityMode = "DESC")
        {
            CashUnit[] cu = null;
            Log.WriteLine("INFO - the defineCashUnitPriority invoked {0}", priorityMode);

            if ("DESC".Equals(priorityMode))
            {
                cu = CashUnits.OrderByDescending(x => x.Denomination.Amount).Where(x => x.Route == CashUnitKind.CashIn).ToArray();
            }
            else if ("ASC".Equals(priorityMode))
            {
                cu = CashUnits.OrderBy(x => x.Denomination.Amount).Where(x => x.Route == CashUnitKind.CashIn).ToArray();
            }
            else if ("MIN_BILLS".Equals(priorityMode))
            {
                // Because CashUnits is sorted by Kind and then amount, this is the lowest-amount
                // hopper unit with a CashIn route.
                var oneCu = CashUnits.Where(x => x.Route == CashUnitKind.CashIn).FirstOrDefault();
                var oneCount = oneCu != null ? oneCu.Denomination.Items.Where(x => x.Count>0).Sum(x => x.Count) : 0;

                Log.WriteLine("INFO - the defineCashUnitPriority oneCount {0}", oneCount);

                var sumCount = CashUnits.Where(x => x.Route == CashUnitKind.CashIn).SelectMany(x => x.Denomination.Items).Sum(x => x.Count);

                var denominationHighestForBP = defineCashUnitPriority("DESC");

                List<CashUnit> laRipartizioneNegliStorage = new List<CashUnit>();

                // Integer arithmetic: true when that unit holds at least 20% of all coins. For
                // example, 30 of 100 gives 3, which is above 1, and 15 of 100 gives 1, which is
                // not.
                if ((sumCount > 0) && ((oneCount * 10) / sumCount > 1))
                {
                    laRipartizioneNegliStorage.Add(denominationHighestForBP.Last());
                    // The list holds one item when GetRange runs, so the range is empty and only
                    // the lowest-amount unit from the DESC list is kept.
                    laRipartizioneNegliStorage.AddRange(laRipartizioneNegliStorage.GetRange(0,
                        laRipartizioneNegliStorage.Count - 1));
                    Log.WriteLine("INFO - the defineCashUnitPriority response {0}", laRipartizioneNegliStorage.Count());
                    cu = laRipartizioneNegliStorage.ToArray();
                }
                else
                    cu = denominationHighestForBP;

            }
            return cu.Where(x => x.FloatLevel > 0 && x.Status == CashUnitStatus.OK).ToArray();
        }
        #endregion

        /// <summary>
        /// Empties either to float or for the given denominations, then waits up to 100 s for a
        /// stable state before recording the cashbox payout data.
        /// </summary>
        public override void Empty(bool toFloat, CashType[] denominations)
        {
            Log.WriteLine("INFO - the EMPTY process has begun...");
            // A ready-state timeout is only logged; the empty command runs anyway.
            var readyState = WaitForReadyState(WAIT_FORREADYSTATE_TIMEOUT);

            if (!readyState)
            {
                Log.WriteLine("INFO - the Empty readyState timeout");
            }
            var notDispensed = false;

            _autoResetReadyEvent.Reset();
            if (toFloat)
            {
                _driver.EmptyToFloat();
                // Only the float path passes true to CashboxPayoutOperationData.
                notDispensed = true;
            }
            else
            {
                _driver.Empty(denominations);
            }

            // The wait ends when the device is back in a stable state, or at once on a failed
            // result while it is already stable, whatever an earlier command left as last result.
            if (!_autoResetReadyEvent.WaitOne(100000))
            {
                throw new Exception("ERROR - the EMPTY process has timed out!");
            }
            _driver.CashboxPayoutOperationData(notDispensed);

            Log.WriteLine("INFO - the EMPTY process has been completed ;)");
        }

        /// <summary>
        /// Does nothing except log.
        /// </summary>
        public override void Park()
        {
            Log.WriteLine("INFO - the PARK process has begun...");
            Log.WriteLine("INFO - the PARK process has been completed ;)");
        }

        /// <summary>
        /// Sends a reset only when the driver is online and not in a stable state, then waits up to
        /// 60 s. Otherwise it only logs.
        /// </summary>
        public override void Reset()
        {
            Log.WriteLine("INFO - the RESET process has begun...");

            // Cleared before the state check so that a signal left from before cannot end the
            // wait.
            _autoResetReadyEvent.Reset();
            Log.WriteLine("Driver Status before Reset " + _driver.State.ToString());

            if ((_driver.IsOnline()) && (!_driver.IsInStableState()))
            {
                Log.WriteLine("Perform reset device");
                _driver.Reset();
                    // As in Empty, the ready wait runs whatever an earlier command left as last
                    // result.
                    if (!_autoResetReadyEvent.WaitOne(60000))
                    {
                        throw new Exception("ERROR - the Reset process has timed out!");
                    }
                }
            Log.WriteLine("INFO - the RESET process has been completed ;)");
        }

        /// <summary>
        /// Passes the routes straight to the driver.
        /// </summary>
        public override void SetDenominationRoute(CashRoute[] denominationsRoute)
        {
            _driver.SetDenominationRoute(denominationsRoute);
            Log.WriteLine("INFO - the SET_DENOMINATION_ROUTE process has been completed ;)");
        }

        #region PollingOccured_Event
        /// <summary>
        /// Runs on the polling side and dispatches by argument type. Status changes update _status
        /// and are forwarded with _status as their data, cash orders are forwarded as cash events,
        /// and operation events are forwarded as intermediate or completed while they release the
        /// dispense waits.
        /// </summary>
        private void PollingOccured_Event(object evArgs)
        {
            if (evArgs is StatusChangedEventArgs)
            {
                StatusChangedEventArgs e = (StatusChangedEventArgs)evArgs;

                if (e.StatusChanged == StatusChanged.MechFault)
                {
                    // A mechanical fault marks the device Fault, swaps hopper parts for a MECH
                    // part, suspends polling and closes the driver. A new Open is then needed,
                    // because IsOpened becomes false.
                    _status.Status = DeviceStatusCode.Fault;
                    Log.WriteLine("Change DeviceStatusCode {0}", _status.Status.ToString());
                    _status.DevicePartStatusList.Add(new DevicePart("MECH", "ERROR", true, _cashUnitType));
                    
                    // Removes the nine names HOPPER_0 through HOPPER_8.
                    for(int x = 0; x <= 8; x++) _status.DevicePartStatusList.Remove("HOPPER_" + x,_cashUnitType);

                    _pollingThread.setThreadState(ThreadState.SuspendRequested);
                    _driver.Close();
                    _opened = false;
                }
                else if (e.StatusChanged == StatusChanged.DriverStatus && e.Data is CLS_State)
                {
                    // Reaching a stable state releases anyone waiting in Close, Empty, Reset or a
                    // dispense that the device splits itself.
                    if (_driver.IsInStableState())
                    {
                        _autoResetReadyEvent.Set();
                        _resetEvent.Set();
                    }
                    // ERROR maps to Warning. States other than ERROR and READY keep the previous
                    // status code.
                    if ((CLS_State)e.Data == CLS_State.CLS_ST_ERROR) _status.Status = DeviceStatusCode.Warning;
                    if ((CLS_State)e.Data == CLS_State.CLS_ST_READY)
                    {
                        _status.Status = DeviceStatusCode.Normal;
                        _status.DevicePartStatusList.Remove("MECH", _cashUnitType);
                        _status.DevicePartStatusList.Remove("MAIN_SYSTEM", _cashUnitType);
                        _status.DevicePartStatusList.Remove("CLOSED", _cashUnitType);

                        // Each hopper whose status is not NONE gets a WARNING part numbered from
                        // 1; channel 0 becomes HOPPER_1.
                        var hoppers = _driver.HopperDatas.Where(x => x.Status != CLS_Hopper_Status.NONE);

                        foreach (var hop in hoppers)
                        {
                            _status.DevicePartStatusList.Add(new DevicePart(DevicePartType.None, String.Format("HOPPER_{0}", hop.channel + 1), "WARNING", _cashUnitType, "", null));
                        }
                        // Releases one waiter in WaitForReadyState; the signal auto-resets after
                        // that.
                        _deviceReadyEvent.Set();
                    }
                    else
                        _deviceReadyEvent.Reset();

                    Log.WriteLine("Change DeviceStatusCode {0} [RENBENEX_State: {1}]", _status.Status.ToString(), ((CLS_State)e.Data).ToString());
                    // Listeners receive the shared status object in place of the driver state.
                    e.Data = _status;
                    OnStatusOccuredEvent(e, _cashUnitType);
                    // Returning here skips the HardwareError and Busy handling below for
                    // driver-state events.
                    return;
                }
                else if (e.StatusChanged == StatusChanged.DriverStatus && e.Data is int)
                {
                    // A zero value marks the device Fault with a MECH part and clears the hopper
                    // parts. Any other value marks it Normal and releases Open's connected wait.
                    if (((int)e.Data) == 0)
                    {
                        _status.Status = DeviceStatusCode.Fault;
                        _status.DevicePartStatusList.Add(new DevicePart("MECH", "ERROR", true, _cashUnitType));
                        _status.DevicePartStatusList.Remove("MAIN_SYSTEM", _cashUnitType);
                        for (int x = 0; x <= 8; x++) _status.DevicePartStatusList.Remove("HOPPER_" + x, _cashUnitType);
                        Log.WriteLine("DevicePartStatusList.Remove HOPPER_");
                    }
                    else
                    {
                        _status.Status = DeviceStatusCode.Normal;
                        _status.DevicePartStatusList.Remove("MECH", _cashUnitType);
                        _deviceConnectedEvent.Set();
                    }
                }

                // A hardware error forces Fault. When data is present, its text becomes the name
                // of an ERROR part.
                if (e.ErrorCode == ErrorCode.HardwareError)
                {
                    _status.Status = DeviceStatusCode.Fault;
                    if (e.Data != null)
                    {
                        _status.DevicePartStatusList.Add(new DevicePart(e.Data.ToString(), "ERROR", true, _cashUnitType));
                    }
                }
                // Busy overrides whatever status code the branches above set.
                if (e.ErrorCode == ErrorCode.Busy)
                {
                    _status.Status = DeviceStatusCode.Busy;
                }
                Log.WriteLine("Change DeviceStatusCode {0}", _status.Status.ToString());
                e.Data = _status;
                OnStatusOccuredEvent(e, _cashUnitType);
            }
            else if (evArgs is CashOrder)
            {
                OnCashOccuredEvent((CashOrder)evArgs, _cashUnitType);
            }
            else if (evArgs is OperationEventArgs)
            {
                OperationEventArgs opEvent = (OperationEventArgs)evArgs;
                // Any event that is not a Release, and any deposit request, is forwarded as
                // intermediate. It does not signal completion, so the dispense waits go on.
                if (opEvent.IntermediateEvent != IntermediateEvent.Released || opEvent.OperationType == OperationType.DepositRequest)
                {
                    Log.WriteLine("PollingOccured_Event, sending OperationEventArgs " + opEvent);
                    OnIntermediateOccuredEvent(opEvent, _cashUnitType);
                    // Pending records that an operation is still in progress.
                    _lastCommandResult = ErrorCode.Pending;
                }
                else
                {
                    // A Released non-deposit event records its result, releases a batch waiting in
                    // Dispense by counts and is forwarded as completed.
                    _lastCommandResult = opEvent.ErrorCode;
                   _autoResetCompleteEvent.Set();
                    OnOperationCompletedEvent(opEvent, _cashUnitType);
                    // A failed result while the device is already stable would bring no
                    // state-change event, so the ready waiters are released here.
                    if (((int)_lastCommandResult != (-1)) && (_lastCommandResult != ErrorCode.Success) && _driver.IsInStableState())
                    {
                        _autoResetReadyEvent.Set();
                    }
                }
            }
        }

        #endregion //PollingOccured_Event

        /// <summary>
        /// Splits the driver's version text on CR and LF characters and skips the empty pieces. For
        /// example, A, CR, LF, B gives two entries.
        /// </summary>
        public override DeviceFirmware[] GetFirmwareList()
        {
            List<DeviceFirmware> lst = new List<DeviceFirmware>();
            string result = _driver.GetFirmwareVersions();
            foreach (var version in result.Split(Environment.NewLine.ToCharArray()))
            {
                if (version.Length > 0)
                    lst.Add(new DeviceFirmware(version, "", _cashUnitType));
            }

            return lst.ToArray();
        }

        /// <summary>
        /// Returns true at once when the state is NONE or READY. Otherwise it waits up to msec for
        /// the ready event, and a successful wait consumes that signal.
        /// </summary>
        internal bool WaitForReadyState(int msec)
        {
            if ((_driver.State == CLS_State.CLS_ST_NONE || _driver.State == CLS_State.CLS_ST_READY) || _deviceReadyEvent.WaitOne(msec))
                return true;

            return false;
        }

        #region IDisposable Support
        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool disposedValue = false; // Rileva chiamate ridondanti

        /// <summary>
        /// Stops polling, gives the thread up to 5 s to end and then closes the driver. It runs
        /// once, because disposedValue is set afterwards.
        /// </summary>
        void Dispose(bool disposing)
        {
            Log.WriteLine("Dispose:{0} disposedValue: {1}", disposing, disposedValue);
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (_pollingThread != null)
                    {
                        if (_pollingThread != null)
                        {
                            // Stop polling thread
                            _pollingThread.Stop(true);
                            System.Threading.Thread.Sleep(1);
                            _pollingThread.Join(5000);
                        }

                        // Stop driver
                        _driver.Close();
                    }
                }
                disposedValue = true;
            }
        }


        /// <summary>
        /// The finalizer takes the same path as an explicit Dispose, so whichever comes second does
        /// nothing.
        /// </summary>
        ~Device()
        {
            Dispose(true);
        }

        /// <summary>
        /// Explicit interface implementation, so callers reach it only through an IDisposable
        /// reference.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
