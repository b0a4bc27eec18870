/*
 * Runs a coin device driver through hardware test scenarios, logging each step and printing cash
 * units, modules and status with the ToPrint helpers. The constructor sets up logging, makes the
 * assembly folder the working directory, creates one driver and attaches its four event handlers.
 * Each test loads the "COIN" settings, forces HasCashbox, calls Open, usually Reset, performs its
 * operation and calls Close in finally. Most tests only log exceptions and so pass even when the
 * device fails; CLS_DenominateThenDispenseSimple, CLS_DenominateThenDispense and CLS_Reset
 * rethrow. Payment runs through CLS_CashIn, which blocks on _cashing_event until the handlers
 * signal it, and shares the _total_* fields and _cash_unit_error with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using BRITEVEX.dotnet.device.Configuration;
using BRITEVEX.dotnet.device;
using Helpers.Log;
using System.IO;
using Helpers.ToPrint;

namespace UnitTest
{
    [TestFixture]
    public class CLS_Unit
    {
        #region Constants
        /// <summary>
        /// Every test copies this into settings.HasCashbox, overriding the config file value; while
        /// it is true, both emptying tests call _device.Empty and never reach emptyDispensing.
        /// </summary>
        private const bool HAS_CASH_BOX = true;
        #endregion

        #region Private Fields
        /// <summary>
        /// The same driver instance is reused by every test in the fixture; each test sets Settings
        /// and calls Open on it again and calls Close in its finally block.
        /// </summary>
        private CLS.dotnet.driver.Device _device;
        /// <summary>
        /// Set only by CLS_OperationCompleted_Event when a cash-in completes with CashUnitError;
        /// CLS_CashIn clears it before waiting and reads it afterwards to decide whether to restart
        /// the cash-in.
        /// </summary>
        private bool _cash_unit_error = false;
        /// <summary>
        /// Starts unsignalled; the intermediate handler sets it once the amount due is reached and
        /// the completion handler sets it on a cash-unit error, waking CLS_CashIn before its 30 s
        /// timeout.
        /// </summary>
        private AutoResetEvent _cashing_event = new AutoResetEvent(false);
        /// <summary>
        /// Target amount for CLS_CashIn, set by CLS_Payment and CLS_Load before cash-in starts.
        /// </summary>
        private int _total_due = 0;
        /// <summary>
        /// Running total that CLS_IntermediateOccured_Event adds to for each accepted cash-in
        /// order; the payment tests zero it first because the field is never cleared anywhere else.
        /// </summary>
        private int _total_paid = 0;
        /// <summary>
        /// Passed by ref to every Dispense overload that takes it; nothing clears it between tests.
        /// </summary>
        private int _total_withheld = 0;
        #endregion

        #region Public Constructors
        public CLS_Unit()
        {

            #region Log Configuration

            // Removes TestResult*.log files left in the assembly folder by earlier runs before the
            // new listener is added, so the folder holds only this run's logs.
            Directory.GetFiles(new FileInfo(this.GetType().Assembly.Location).DirectoryName, "TestResult*.log", SearchOption.TopDirectoryOnly).ToList().ForEach(x => File.Delete(x));
            Fennerex.Components.Diagnostics.Logger.Listeners.Add(new Fennerex.Components.Diagnostics.TextClockStackWriterLogListener(Path.Combine(new FileInfo(this.GetType().Assembly.Location).DirectoryName, "TestResult")));
            Fennerex.Components.Diagnostics.Logger.DebugLevel = Fennerex.Components.Diagnostics.LogLevel.Verbose;
            Fennerex.Components.Diagnostics.Logger.AutoFlush = true;
            Fennerex.Components.Diagnostics.Logger.AutoVersion = true;
            #endregion Log Configuration

            // ConfigurationManager.Load("config.json") uses a relative path, so this makes it
            // resolve next to the test assembly whatever working directory the test runner starts
            // in.
            Directory.SetCurrentDirectory(new FileInfo(this.GetType().Assembly.Location).DirectoryName);

            // The handlers are attached once, here, and are never detached; they stay active for
            // every test that uses this driver.
            _device = new CLS.dotnet.driver.Device();
            _device.CashOccuredEvent += CLS_CashOccured_Event;
            _device.IntermediateOccuredEvent += CLS_IntermediateOccured_Event;
            _device.OperationCompletedEvent += CLS_OperationCompleted_Event;
            _device.StatusOccuredEvent += CLS_StatusOccured_Event;
            Log.WriteLine("CLS dotnet driver");
        }
        #endregion

        #region Public Methods

        [Test]
        public void CLS_CompletelyEmpty()
        {
            Log.WriteLine("COMPLETELY_EMPTY");
            try
            {
                // Loads the configuration and takes its "COIN" entry; the same two lines begin
                // every test.
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();
                // Reset runs before the cash units are read, so the printed counts are the ones
                // the device reports after the reset.
                _device.Reset();

                // Leaves out the unit named "CB" from the printed list only; the emptying call
                // below still works on the whole device.
                CashUnit[] cashUnits = _device.CashUnits.Where(x => x.Name != "CB").ToArray();
                cashUnits.ToPrint();

                if (_device.Settings.HasCashbox)
                    _device.Empty();
                else
                    emptyDispensing(false);
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                _device.Close();
            }
        }

        [Test]
        public void CLS_PartiallyEmpty()
        {
            Log.WriteLine("PARTIALLY_EMPTY");
            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();
                _device.Reset();

                CashUnit[] cashUnits = _device.CashUnits.Where(x => x.Name != "CB").ToArray();
                cashUnits.ToPrint();

                // With HAS_CASH_BOX true this always calls Empty(true); without a cashbox,
                // emptyDispensing(true) would leave each recycler holding its low threshold.
                if (_device.Settings.HasCashbox)
                    _device.Empty(true);
                else
                    emptyDispensing(true);

            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                _device.Close();
            }
        }

        /// <summary>
        /// Builds one CashCount per recyclable denomination and dispenses them all in one call.
        /// When toFloat is true each count is reduced by the unit's Threshold.Low, so that many
        /// coins stay behind. Example: positive item counts 5 and 2 with Low 3 give 7 - 3 = 4
        /// coins; a total of 1 with Low 3 is clamped to 0 by Math.Max.
        /// </summary>
        private void emptyDispensing(bool toFloat)
        {

            List<CashCount> dispense = new List<CashCount>();
            CashCount[] toDispense;
            CashUnit[] cashUnits = _device.CashUnits;

            // Denominations are gathered from units whose Kind is Recyclable, but the unit chosen
            // below must also have Route Recyclable, so a denomination can be listed here and
            // still dispense nothing.
            CashType[] denominations = cashUnits.Where(x => x.Kind == CashUnitKind.Recyclable).Select(x => new CashType(x.Currency.CurrencyCode, x.Denomination.Amount)).ToArray();

            foreach (CashType denomination in denominations)
            {

                // Takes the first unit whose denomination, currency and route all match; a
                // denomination with no recyclable-routed unit, or one already added (two units of
                // one denomination), is skipped, and a unit under its float gives none.
                CashUnit c = cashUnits.Where(x => x.Denomination.Amount == denomination.Value && x.Currency.CurrencyCode == denomination.CurrencyCode && x.Route == CashUnitKind.Recyclable).FirstOrDefault();
                if (c != null && !dispense.Any(x => x.Denomination.Value == denomination.Value))
                    dispense.Add(new CashCount(denomination, Math.Max(0, c.Denomination.Items.Where(x => x.Count > 0).Sum(x => x.Count) - (toFloat ? c.Threshold.Low : 0))));
            }

            // The toDispense out array is not examined, so a shortfall shows only in the driver's
            // log and events.
            _device.Dispense(dispense.ToArray(), out toDispense);

        }

        [Test]
        public void CLS_ConfigureCashUnit()
        {
            Log.WriteLine("CONFIGURE_CASH_UNIT");
            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();
                _device.Reset();

                // The last entry routes the 1 denomination to Reject while every other
                // denomination is routed Recyclable.
                CashRoute[] route = { new CashRoute(new CashType("EUR", 200), CashUnitKind.Recyclable)
                                    , new CashRoute(new CashType("EUR", 100), CashUnitKind.Recyclable)
                                    , new CashRoute(new CashType("EUR",  50), CashUnitKind.Recyclable)
                                    , new CashRoute(new CashType("EUR",  20), CashUnitKind.Recyclable)
                                    , new CashRoute(new CashType("EUR",  10), CashUnitKind.Recyclable)
                                    , new CashRoute(new CashType("EUR",   5), CashUnitKind.Recyclable)
                                    , new CashRoute(new CashType("EUR",   2), CashUnitKind.Recyclable)
                                    , new CashRoute(new CashType("EUR",   1), CashUnitKind.Reject)
                };

                _device.SetDenominationRoute(route);

                // Every denomination gets a maximum level of 4 here and a minimum level of 2
                // below, so each minimum stays under its maximum.
                CashLevel[] max = new CashLevel[]{ new CashLevel( new CashType("EUR",  200), 4 )
                                                 , new CashLevel( new CashType("EUR",  100), 4 )
                                                 , new CashLevel( new CashType("EUR",   50), 4 )
                                                 , new CashLevel( new CashType("EUR",   20), 4 )
                                                 , new CashLevel( new CashType("EUR",   10), 4 )
                                                 , new CashLevel( new CashType("EUR",    5), 4 )
                                                 , new CashLevel( new CashType("EUR",    2), 4 )
                                                 , new CashLevel( new CashType("EUR",    1), 4 )
                };

                _device.SetDenominationMaxLevel(max);

                CashLevel[] min = new CashLevel[]{ new CashLevel( new CashType("EUR",  200), 2 )
                                                 , new CashLevel( new CashType("EUR",  100), 2 )
                                                 , new CashLevel( new CashType("EUR",   50), 2 )
                                                 , new CashLevel( new CashType("EUR",   20), 2 )
                                                 , new CashLevel( new CashType("EUR",   10), 2 )
                                                 , new CashLevel( new CashType("EUR",    5), 2 )
                                                 , new CashLevel( new CashType("EUR",    2), 2 )
                                                 , new CashLevel( new CashType("EUR",    1), 2 )
                                                 };

                _device.SetDenominationMinLevel(min);

                // The units are read back after all three setters, so the printout shows what the
                // device accepted.
                CashUnit[] cashUnits = _device.CashUnits;
                cashUnits.ToPrint();

            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                _device.Close();
            }
        }

        [Test]
        public void CLS_CounterReset()
        {
            Log.WriteLine("COUNTER_RESET");
            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();
                _device.Reset();

                // Counts are printed before and after CounterReset so the two printouts can be
                // compared in the log.
                CashUnit[] cashUnits = _device.CashUnits.ToArray();
                cashUnits.ToPrint();

                _device.CounterReset();

                cashUnits = _device.CashUnits.ToArray();
                cashUnits.ToPrint();

            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                _device.Close();
            }
        }

        [Test]
        public void CLS_Events()
        {
            Log.WriteLine("EVENTS");
            // Nothing in the fixture ever sets eventWait, so WaitOne always runs its full 300000
            // ms (five minutes); during that time the status and other handlers log whatever the
            // device reports. Status is then printed a second time.
            AutoResetEvent eventWait = new AutoResetEvent(false);
            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();
                _device.DeviceStatus.ToPrint();

                eventWait.Reset();
                eventWait.WaitOne(300000);
                _device.DeviceStatus.ToPrint();

            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                _device.Close();
            }
        }

        [Test]
        public void CLS_GetCashUnits()
        {
            Log.WriteLine("GET_CASH_UNITS");
            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                // Unlike most tests there is no Reset, so the units are read exactly as they stand
                // after Open.
                _device.Open();
                CashUnit[] cashUnits = _device.CashUnits.ToArray();
                cashUnits.ToPrint();
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                _device.Close();
            }
        }
        [Test]
        public void CLS_GetDeviceStatus()
        {
            Log.WriteLine("GET_DEVICE_STATUS");
            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();
                Log.WriteLine("INFO - DEVICE_STATUS is {0}", _device.DeviceStatus);
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                _device.Close();
            }
        }
        [Test]
        public void CLS_GetModules()
        {
            Log.WriteLine("GET_MODULES");
            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();
                Module[] modules = _device.Modules;
                modules.ToPrint();
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                _device.Close();
            }
        }
        [Test]
        public void CLS_MaxDispense()
        {
            Log.WriteLine("MAX_DISPENSE");
            int total = 0;
            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();
                _device.Reset();
                CashUnit[] cashUnits = _device.CashUnits.Where(x => x.Name != "CB").ToArray();
                cashUnits.ToPrint();
                // The dispensable total is the sum over non-"CB" units of Amount times the
                // positive item counts. Example: a 50 unit holding 3 and a 20 unit holding 0 give
                // 150.
                foreach (CashUnit cashUnit in cashUnits)
                    total += cashUnit.Denomination.Amount * cashUnit.Denomination.Items.Where(x => x.Count > 0).Sum(x => x.Count);

                // Dispense is skipped when no coins were counted, so an empty device only logs its
                // units.
                if (total > 0)
                {
                    Log.WriteLine("INFO - MAX TOTAL DISPENSABLE is {0}", total);
                    // _total_withheld is not cleared here; it enters the call with whatever value
                    // earlier tests left in it.
                    _device.Dispense(total, ref _total_withheld);
                    Log.WriteLine("INFO - MAX TOTAL WITHHELD is {0}", _total_withheld);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                _device.Close();
            }
        }

        [Test]
        public void CLS_DenominateThenDispenseSimple()
        {
            Log.WriteLine("DENOMINATE");
            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();
                _device.Reset();
                CashUnit[] cashUnits = _device.CashUnits.Where(x => x.Name != "CB").ToArray();
                cashUnits.ToPrint();
                // Denominate writes its result into notDispensed, which is then passed by ref into
                // Dispense, so Dispense starts from Denominate's value.
                int amount = 10;
                int notDispensed = 0;

                Log.WriteLine("Denominating...");
                _device.Denominate(amount, "EUR", out notDispensed);
                Log.WriteLine("Requesting dispense of: {0:d}", amount);
                _device.Dispense(amount, ref notDispensed);
                Log.WriteLine("Not dispensed: {0:d}", notDispensed);
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
                // Rethrows so the failure fails the test; with throw ex the stack trace starts
                // here.
                throw ex;
            }
            finally
            {
                _device.Close();
            }

        }

        [Test]
        public void CLS_DenominateThenDispense()
        {
            Log.WriteLine("DENOMINATE_THEN_DISPENSE");
            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();
                _device.Reset();
                CashUnit[] cashUnits = _device.CashUnits.Where(x => x.Name != "CB").ToArray();
                cashUnits.ToPrint();
                // Requests one coin each of the EUR 100 and 50 denominations; the same array is
                // denominated, printed and then dispensed.
                CashCount[] cashCount = { new CashCount(new CashType("EUR", 100), 1), new CashCount(new CashType("EUR", 50), 1) };
                CashCount[] notDispensed = null;

                Log.WriteLine("Denominating...");
                // notDispensed from Denominate is not printed; the Dispense call below overwrites
                // it, and only that result is logged.
                _device.Denominate(cashCount, out notDispensed);
                cashCount.ToPrint();
                Log.WriteLine(" ");
                Log.WriteLine("Requesting dispense of:");
                cashCount.ToPrint();
                _device.Dispense(cashCount, out notDispensed);
                Log.WriteLine("Not dispensed:");
                notDispensed.ToPrint();
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
                throw ex;
            }
            finally
            {
                _device.Close();
            }

        }

        [Test]
        public void CLS_Payment()
        {
            Log.WriteLine("CASHIN");
            // Amount due for this payment; _total_paid is zeroed because the handler only ever
            // adds to it.
            _total_due = 150;
            _total_paid = 0;
            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();

                _device.CashUnits.ToPrint();

                CLS_CashIn();
               
                // Waits 2 s after CLS_CashIn returns before the counts are printed again.
                Thread.Sleep(2000);

                _device.CashUnits.ToPrint();

                Log.WriteLine("INFO - DEVICE_STATUS is {0}", _device.DeviceStatus);
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                _device.Close();
            }
        }

        [Test]
        public void CLS_Load()
        {
            Log.WriteLine("LOAD");
            // The intermediate handler still adds to _total_paid during this test, but nothing
            // waits on _cashing_event here; the test runs for a fixed 30 s.
            _total_due = 100000;
            _total_paid = 0;

            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();

                _device.Reset();

                _device.CashUnits.ToPrint();

                // Cash-in is opened, accepts coins for 30 s, then Cancel stops acceptance before
                // CashInEnd closes the session.
                _device.CashInStart();
                _device.CashIn(CashInMode.Immediate);

                Thread.Sleep(30000);

                Log.WriteLine("Acceptance timer expired!");
                _device.Cancel();
                _device.CashInEnd();
                _device.CashUnits.ToPrint();
                Log.WriteLine("INFO - END LOAD");
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                _device.Close();
            }
        }

        [Test]
        public void CLS_Reset()
        {
            Log.WriteLine("RESET");
            try
            {
                DeviceSettings settings = ConfigurationManager.Load("config.json")["COIN"];
                settings.HasCashbox = HAS_CASH_BOX;
                _device.Settings = settings;
                _device.Open();
                _device.Reset();
            }

            catch (Exception ex)
            {
                Log.WriteLine("ERROR - {0}", ex.ToString());
                // A bare throw keeps the original stack trace, unlike the throw ex used in the
                // denominate tests.
                throw;
            }
            finally
            {
                _device.Close();
            }
        }
        #endregion Public Methods

        #region Private Methods
        
        /// <summary>
        /// Runs one payment session: Reset, start an immediate cash-in, then wait up to 30 s for a
        /// handler signal. The outcome depends only on _total_paid against _total_due and on
        /// _cash_unit_error; the WaitOne result is not checked. Example with due 150: paying 200
        /// dispenses 50 change, paying 150 just ends the session, and paying 100 before the timeout
        /// returns the 100.
        /// </summary>
        private void CLS_CashIn()
        {
            _device.Reset();

            _device.CashInStart();
            _device.CashIn(CashInMode.Immediate);
            Log.WriteLine("PAYMENT : INSERT YOUR COIN(s)");

            // The flag and the event are cleared before waiting so that a signal or error left
            // over from an earlier session does not end this wait at once.
            _cash_unit_error = false;
            _cashing_event.Reset();
            _cashing_event.WaitOne(30000);

            if (_total_paid < _total_due)
            {
                // After a cash-unit error the session is ended and CLS_CashIn calls itself to
                // start again from Reset, keeping the amount already paid; there is no limit on
                // how many times it restarts.
                if (_cash_unit_error)
                {
                    Log.WriteLine("PAYMENT : TOTAL PAID {0} / {1} | AMOUNT DUE {2}", _total_paid, _total_due, _total_due - _total_paid);
                    _device.CashInEnd();
                    CLS_CashIn();
                }
                else
                {
                    Log.WriteLine("PAYMENT : TOTAL PAID {0} / {1} | DISPENSE AMOUNT FOR TIMEOUT {2}", _total_paid, _total_due, _total_paid);
                    _device.Cancel();
                    _device.CashInEnd();
                    // Underpaid at timeout, the whole paid amount is dispensed back through the
                    // overload that also takes true.
                    _device.Dispense(_total_paid, true, ref _total_withheld);
                }
            }
            else if (_total_paid > _total_due)
            {
                Log.WriteLine("PAYMENT : TOTAL PAID {0} / {1} | DISPENSE EXCEEDED AMOUNT {2}", _total_paid, _total_due, _total_paid - _total_due);
                _device.Cancel();
                _device.CashInEnd();
                // Only the excess over the amount due is dispensed as change.
                _device.Dispense(_total_paid - _total_due, ref _total_withheld);
            }
            else
            {
                Log.WriteLine("PAYMENT : TOTAL HAS BEEN PAID {0} / {1}", _total_paid, _total_due);
                // Cancel stops further acceptance before CashInEnd, so no more coins are added
                // after the exact amount is reached.
                _device.Cancel();
                _device.CashInEnd();
            }
        }
        
        #endregion Private Methods

        #region Event Handler
        private void CLS_CashOccured_Event(CashOrder cashInOrder, CashUnitType cashUnitType)
        {
            Log.WriteLine("CASH_OCCURED_EVENT");
            cashInOrder.ToPrint();
        }

        private void CLS_IntermediateOccured_Event(OperationEventArgs e, CashUnitType cashUnitType)
        {
            Log.WriteLine("INTERMEDIATE_OCCURED_EVENT");
            e.ToPrint();

            // Only intermediate cash-in events whose Data is a CashOrder count toward payment;
            // every other event is just printed.
            if (e.OperationType == OperationType.CashIn && e.IntermediateEvent == IntermediateEvent.CashIn)
            {
                if (e.Data != null && e.Data is CashOrder)
                {
                    CashOrder cashInOrder = (CashOrder)e.Data;
                    // Adds Amount times the sum of all item counts, without the Count > 0 filter
                    // used elsewhere in the fixture. Example: Amount 50 with counts 2 and 1 adds
                    // 150.
                    _total_paid += cashInOrder.Denomination.Amount * cashInOrder.Denomination.Items.Sum(x => x.Count);

                    // Signals as soon as the paid amount reaches or exceeds the amount due, which
                    // lets CLS_CashIn stop waiting before its timeout.
                    if (_total_due <= _total_paid)
                        _cashing_event.Set();
                }
            }
        }

        private void CLS_OperationCompleted_Event(OperationEventArgs e, CashUnitType cashUnitType)
        {
            Log.WriteLine("OPERATION_COMPLETED_EVENT");
            e.ToPrint();
            // The flag is set before Set so that CLS_CashIn, once woken, sees the error and
            // restarts instead of treating the wake-up as a timeout.
            if (e.OperationType == OperationType.CashIn && e.ErrorCode == ErrorCode.CashUnitError)
            {
                _cash_unit_error = true;
                _cashing_event.Set();
            }
        }
        private void CLS_StatusOccured_Event(StatusChangedEventArgs e, CashUnitType cashUnitType)
        {
            Log.WriteLine("STATUS_OCCURED_EVENT");
            e.ToPrint();
        }
        #endregion
    }

}
