/*
 * Drives a cash-handling device through NUnit tests that each open it, usually reset it, run one
 * operation, log the results and close it in a finally block. The operations are emptying,
 * configuring routes and levels, resetting counters, dispensing, or accepting a payment. The
 * constructor clears old result logs, sets up logging and subscribes four handlers to the device's
 * events. The payment test shares state with those handlers: the intermediate handler adds
 * inserted cash to _total_paid and the completion handler sets _cash_unit_error. Either handler
 * then signals _cashing_event to wake IXRIFEN_CashIn, which settles the payment by refunding,
 * retrying or ending cash-in.
 */
using IXRIFEN.dotnet.driver;

using System;
using System.Linq;
using System.Threading;

using NUnit.Framework;

using System.IO;
using Fennerex.Components.Diagnostics;

namespace UnitTest
{
    /// <summary>
    /// One Device instance is created in the constructor and reused by every test; each test opens
    /// it first and closes it in finally, so a test that fails midway still leaves the device
    /// closed for the next one.
    /// </summary>
    [TestFixture]
    public class BNR_Unit
    {
        /// <summary>
        /// Assigned once in the constructor with its event handlers already attached; no test
        /// replaces it.
        /// </summary>
        private IXRIFEN.dotnet.driver.Device _device = null;

        /// <summary>
        /// Set by the completion handler when cashing ends with NON_EXISTENT_NEW_CASH_UNIT, and
        /// read by IXRIFEN_CashIn to choose a retry over a refund; cleared before each wait.
        /// </summary>
        private bool _cash_unit_error = false;
        /// <summary>
        /// Starts unsignaled; a Set from either event handler releases the single WaitOne in
        /// IXRIFEN_CashIn and the event then returns to unsignaled on its own.
        /// </summary>
        private AutoResetEvent _cashing_event = new AutoResetEvent(false);
        /// <summary>
        /// Target amount for the payment test, compared with _total_paid once each cash-in wait
        /// ends.
        /// </summary>
        private int _total_due = 0;
        /// <summary>
        /// Running sum of inserted cash, added to only by the intermediate event handler and kept
        /// across cash-in retries.
        /// </summary>
        private int _total_paid = 0;
        /// <summary>
        /// Passed by reference to every Dispense(int, ref int) call, so the driver can write a
        /// value back, which the callers log.
        /// </summary>
        private int _total_withheld = 0;

        /// <summary>
        /// Deletes every TestResult*.log beside the test assembly before adding a listener that
        /// writes TestResult logs into that same directory, so each run starts without the previous
        /// run's files.
        /// </summary>
        public BNR_Unit()
        {
            (from x in Directory.GetFiles(new FileInfo(this.GetType().Assembly.Location).DirectoryName, "TestResult*.log", SearchOption.TopDirectoryOnly) select x).ToList().ForEach(x => File.Delete(x));

            Logger.Listeners.Add(new TextClockStackWriterLogListener(Path.Combine(new FileInfo(this.GetType().Assembly.Location).DirectoryName, "TestResult"), "log", DateTraceInterval.Minute, true));
            Logger.DebugLevel = LogLevel.INFO;
            Logger.AutoFlush = true;
            Logger.AutoVersion = true;
            // Makes relative paths used after this point resolve against the test assembly's
            // directory.
            Directory.SetCurrentDirectory(new FileInfo(this.GetType().Assembly.Location).DirectoryName);

            this._device = new Device();
            // Handlers are attached before any test runs, so events raised during Open, Reset or
            // any later call are logged.
            this._device.CashOccuredEvent += new BRITEVEX.dotnet.device.CashOccured(IXRIFEN_CashOccured_Event);
            this._device.IntermediateOccuredEvent += new BRITEVEX.dotnet.device.IntermediateOccured(IXRIFEN_IntermediateOccured_Event);
            this._device.OperationCompletedEvent += new BRITEVEX.dotnet.device.OperationCompleted(IXRIFEN_OperationCompleted_Event);
            this._device.StatusOccuredEvent += new BRITEVEX.dotnet.device.StatusOccured(IXRIFEN_StatusOccured_Event);

            Helpers.Log.Log.WriteLine("IXRIFEN dotnet driver");
        }

        /// <summary>
        /// Reset runs before the units are read, so the listing reflects the state after reset; the
        /// unit named CB is left out of the printed listing only, because Empty() takes no unit
        /// list.
        /// </summary>
        [Test]
        public void IXRIFEN_CompletelyEmpty()
        {
            Helpers.Log.Log.WriteLine("COMPLETELY_EMPTY");

            try
            {
                this._device.Open();
                this._device.Reset();
                BRITEVEX.dotnet.device.CashUnit[] cash_units = (from x in this._device.CashUnits where x.Name != "CB" select x).ToArray();
                Helpers.ToPrint.Helpers.ToPrint(cash_units);
                this._device.Empty();
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so NUnit reports this test as passed even
                // when a device call fails; only the Reset and DenominateThenDispense tests
                // rethrow.
                Helpers.Log.Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                this._device.Close();
            }
        }
        /// <summary>
        /// Routes the three highest of the seven EUR denominations to the cash box and the four
        /// lowest to the recycler. Every denomination then gets the same maximum level of 10 and
        /// minimum level of 2.
        /// </summary>
        [Test]
        public void IXRIFEN_ConfigureCashUnit()
        {
            Helpers.Log.Log.WriteLine("CONFIGURE_CASH_UNIT");

            try
            {
                this._device.Open();
                this._device.Reset();
                this._device.SetDenominationRoute(new BRITEVEX.dotnet.device.CashRoute[]
                    {
                        new BRITEVEX.dotnet.device.CashRoute(new BRITEVEX.dotnet.device.CashType("EUR", 50000), BRITEVEX.dotnet.device.CashUnitKind.CASHBOX),
                        new BRITEVEX.dotnet.device.CashRoute(new BRITEVEX.dotnet.device.CashType("EUR", 20000), BRITEVEX.dotnet.device.CashUnitKind.CASHBOX),
                        new BRITEVEX.dotnet.device.CashRoute(new BRITEVEX.dotnet.device.CashType("EUR", 10000), BRITEVEX.dotnet.device.CashUnitKind.CASHBOX),
                        new BRITEVEX.dotnet.device.CashRoute(new BRITEVEX.dotnet.device.CashType("EUR", 5000), BRITEVEX.dotnet.device.CashUnitKind.RECYCLER),
                        new BRITEVEX.dotnet.device.CashRoute(new BRITEVEX.dotnet.device.CashType("EUR", 2000), BRITEVEX.dotnet.device.CashUnitKind.RECYCLER),
                        new BRITEVEX.dotnet.device.CashRoute(new BRITEVEX.dotnet.device.CashType("EUR", 1000), BRITEVEX.dotnet.device.CashUnitKind.RECYCLER),
                        new BRITEVEX.dotnet.device.CashRoute(new BRITEVEX.dotnet.device.CashType("EUR", 500), BRITEVEX.dotnet.device.CashUnitKind.RECYCLER)
                    });
                this._device.SetDenominationMaxLevel(new BRITEVEX.dotnet.device.CashLevel[]
                    {
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 50000), 10),
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 20000), 10),
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 10000), 10),
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 5000), 10),
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 2000), 10),
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 1000), 10),
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 500), 10)
                    });
                this._device.SetDenominationMinLevel(new BRITEVEX.dotnet.device.CashLevel[]
                    {
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 50000), 2),
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 20000), 2),
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 10000), 2),
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 5000), 2),
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 2000), 2),
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 1000), 2),
                        new BRITEVEX.dotnet.device.CashLevel(new BRITEVEX.dotnet.device.CashType("EUR", 500), 2)
                    });

                // All units are printed here, CB included, so the new routes and levels can be
                // checked against every unit.
                BRITEVEX.dotnet.device.CashUnit[] cash_units = this._device.CashUnits;
                Helpers.ToPrint.Helpers.ToPrint(cash_units);
            }
            catch (Exception ex)
            {
                Helpers.Log.Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                this._device.Close();
            }
        }
        /// <summary>
        /// Unlike the empty and dispense tests, prints only the unit named CB before the counters
        /// are reset.
        /// </summary>
        [Test]
        public void IXRIFEN_CounterReset()
        {
            Helpers.Log.Log.WriteLine("COUNTER_RESET");

            try
            {
                this._device.Open();
                this._device.Reset();
                BRITEVEX.dotnet.device.CashUnit[] cash_units = (from x in this._device.CashUnits where x.Name == "CB" select x).ToArray();
                Helpers.ToPrint.Helpers.ToPrint(cash_units);
                this._device.CounterReset();
            }
            catch (Exception ex)
            {
                Helpers.Log.Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                this._device.Close();
            }
        }
        [Test]
        public void IXRIFEN_Events()
        {
            Helpers.Log.Log.WriteLine("EVENTS");

            // ename is local and nothing else holds it, so the wait below always lasts the full
            // timeout.
            AutoResetEvent ename = new AutoResetEvent(false);
            try
            {
                this._device.Open();
                Helpers.ToPrint.Helpers.ToPrint(this._device.DeviceStatus);
                ename.Reset();
                // Pauses for five minutes while the subscribed handlers log whatever events the
                // device raises; the status is printed before and after to show any change.
                ename.WaitOne(5 * 60 * 1000);
                Helpers.ToPrint.Helpers.ToPrint(this._device.DeviceStatus);
            }
            catch (Exception ex)
            {
                Helpers.Log.Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                this._device.Close();
            }
        }
        /// <summary>
        /// No Reset here, so the units are reported as they are found right after Open.
        /// </summary>
        [Test]
        public void IXRIFEN_GetCashUnits()
        {
            Helpers.Log.Log.WriteLine("GET_CASH_UNITS");

            try
            {
                this._device.Open();
                BRITEVEX.dotnet.device.CashUnit[] cash_units = this._device.CashUnits.ToArray();
                Helpers.ToPrint.Helpers.ToPrint(cash_units);
            }
            catch (Exception ex)
            {
                Helpers.Log.Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                this._device.Close();
            }
        }
        [Test]
        public void IXRIFEN_GetDeviceStatus()
        {
            Helpers.Log.Log.WriteLine("GET_DEVICE_STATUS");

            try
            {
                // Reads the status straight after Open, without a Reset, so it shows the state the
                // device was left in.
                this._device.Open();

                Helpers.Log.Log.WriteLine("INFO - DEVICE_STATUS is {0}", this._device.DeviceStatus);
            }
            catch (Exception ex)
            {
                Helpers.Log.Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                this._device.Close();
            }
        }
        [Test]
        public void IXRIFEN_GetModules()
        {
            Helpers.Log.Log.WriteLine("GET_MODULES");

            try
            {
                this._device.Open();
                BRITEVEX.dotnet.device.Module[] modules = this._device.Modules;
                Helpers.ToPrint.Helpers.ToPrint(modules);
            }
            catch (Exception ex)
            {
                Helpers.Log.Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                this._device.Close();
            }
        }

        /// <summary>
        /// Computes the largest amount the non-CB units can pay out and asks the device to dispense
        /// all of it.
        /// </summary>
        [Test]
        public void IXRIFEN_MaxDispense()
        {
            Helpers.Log.Log.WriteLine("MAX_DISPENSE");

            int total_amount = 0;
            try
            {
                this._device.Open();
                this._device.Reset();
                BRITEVEX.dotnet.device.CashUnit[] cash_units = (from x in this._device.CashUnits where x.Name != "CB" select x).ToArray();
                Helpers.ToPrint.Helpers.ToPrint(cash_units);

                // Each unit contributes its denomination amount times the sum of its positive item
                // counts; for example, amount 500 with item counts 3 and 0 adds 1500, and a unit
                // whose counts are all zero adds nothing.
                foreach (BRITEVEX.dotnet.device.CashUnit cash_unit in cash_units)
                    total_amount += (cash_unit.Denomination.Amount * (from x in cash_unit.Denomination.Items where x.Count > 0 select x).Sum(x => x.Count));

                // Skips the dispense when no unit holds anything countable, so Dispense is never
                // called with zero.
                if (total_amount > 0)
                {
                    Helpers.Log.Log.WriteLine("INFO - MAX TOTAL DISPENSABLE is {0}", total_amount);
                    this._device.Dispense(total_amount, ref this._total_withheld);
                    Helpers.Log.Log.WriteLine("INFO - MAX TOTAL WITHHELD is {0}", this._total_withheld);
                }
            }
            catch (Exception ex)
            {
                Helpers.Log.Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                this._device.Close();
            }
        }
        [Test]
        public void IXRIFEN_DenominateThenDispense()
        {
            Helpers.Log.Log.WriteLine("DENOMINATE_THEN_DISPENSE");

            // The exception is rethrown after logging, and the device is closed in either case.
            try
            {
                this._device.Open();
                this._device.Reset();
                BRITEVEX.dotnet.device.CashUnit[] cash_units = (from x in this._device.CashUnits where x.Name != "CB" select x).ToArray();
                Helpers.ToPrint.Helpers.ToPrint(cash_units);

                // Requests one of 500, two of 1000 and three of 2000, which comes to 500 + 2000 +
                // 6000 = 8500 in the same amount units.
                BRITEVEX.dotnet.device.CashCount[] requested_dispense = new BRITEVEX.dotnet.device.CashCount[]
                    {
                        new BRITEVEX.dotnet.device.CashCount(new BRITEVEX.dotnet.device.CashType("EUR", 500), 1),
                        new BRITEVEX.dotnet.device.CashCount(new BRITEVEX.dotnet.device.CashType("EUR", 1000), 2),
                        new BRITEVEX.dotnet.device.CashCount(new BRITEVEX.dotnet.device.CashType("EUR", 2000), 3)
                    };
                BRITEVEX.dotnet.device.CashCount[] not_dispensed = null;

                Helpers.Log.Log.WriteLine("Denominating...");
                // Denominate fills not_dispensed, but the Dispense call below overwrites it, so
                // only Dispense's leftover is printed.
                this._device.Denominate(requested_dispense, out not_dispensed);
                Helpers.ToPrint.Helpers.ToPrint(requested_dispense);

                Helpers.Log.Log.WriteLine(" ");

                Helpers.Log.Log.WriteLine("Requesting dispense of:");
                Helpers.ToPrint.Helpers.ToPrint(requested_dispense);
                // Dispenses the same count list that was just denominated, then prints what the
                // device reports it could not pay out.
                this._device.Dispense(requested_dispense, out not_dispensed);
                Helpers.Log.Log.WriteLine("Not dispensed:");
                Helpers.ToPrint.Helpers.ToPrint(not_dispensed);
            }
            catch (Exception ex)
            {
                Helpers.Log.Log.WriteLine("ERROR - {0}", ex.ToString());
                throw;
            }
            finally
            {
                this._device.Close();
            }
        }

        /// <summary>
        /// Differs from IXRIFEN_CompletelyEmpty only in passing true to Empty.
        /// </summary>
        [Test]
        public void IXRIFEN_PartiallyEmpty()
        {
            Helpers.Log.Log.WriteLine("PARTIALLY_EMPTY");

            try
            {
                this._device.Open();
                this._device.Reset();
                BRITEVEX.dotnet.device.CashUnit[] cash_units = (from x in this._device.CashUnits where x.Name != "CB" select x).ToArray();
                Helpers.ToPrint.Helpers.ToPrint(cash_units);

                this._device.Empty(true);
            }
            catch (Exception ex)
            {
                Helpers.Log.Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                this._device.Close();
            }
        }
        [Test]
        public void IXRIFEN_Payment()
        {
            Helpers.Log.Log.WriteLine("CASHIN");

            this._total_due = 1000; //----> WARNING!!!!! ONLY MODIFY THIS VALUE
            // Cleared because the intermediate handler only ever adds to it, so a value left from
            // an earlier payment would count toward this one.
            this._total_paid = 0;

            try
            {
                this._device.Open();
                // Units are printed before and after cash-in so the cash taken in or paid back
                // shows as a change in their contents.
                Helpers.ToPrint.Helpers.ToPrint(this._device.CashUnits);

                IXRIFEN_CashIn();

                Helpers.ToPrint.Helpers.ToPrint(this._device.CashUnits);
                Helpers.Log.Log.WriteLine("INFO - DEVICE_STATUS is {0}", this._device.DeviceStatus);
            }
            catch (Exception ex)
            {
                Helpers.Log.Log.WriteLine("ERROR - {0}", ex.ToString());
            }
            finally
            {
                this._device.Close();
            }
        }
        /// <summary>
        /// Rethrows after logging, so a failing Reset makes NUnit report this test as failed.
        /// </summary>
        [Test]
        public void IXRIFEN_Reset()
        {
            Helpers.Log.Log.WriteLine("RESET");

            try
            {
                this._device.Open();
                this._device.Reset();
            }
            catch (Exception ex)
            {
                Helpers.Log.Log.WriteLine("ERROR - {0}", ex.ToString());
                throw;
            }
            finally
            {
                this._device.Close();
            }
        }

        /// <summary>
        /// Starts a cash-in and blocks until the event handlers signal or 60 seconds pass, then
        /// settles the payment from _total_paid and _total_due. It calls itself again after a
        /// cash-unit error, keeping the amount already paid.
        /// </summary>
        private void IXRIFEN_CashIn()
        {
            // Each round, retries included, begins with Reset, CashInStart and CashIn, in that
            // order.
            this._device.Reset();
            this._device.CashInStart();
            this._device.CashIn(BRITEVEX.dotnet.device.CashInMode.DISABLED);

            Helpers.Log.Log.WriteLine("PAYMENT : INSERT YOUR COIN(s)");
            // The flag and the event are cleared before waiting so a signal or error left from an
            // earlier round does not end this wait at once.
            this._cash_unit_error = false;
            this._cashing_event.Reset();
            // Returns early when the intermediate handler sees the full amount paid or the
            // completion handler reports a cash-unit error; otherwise it times out after 60
            // seconds.
            this._cashing_event.WaitOne(60 * 1000);

            // Underpaid: a cash-unit error means retry, while a plain timeout means everything
            // paid so far is given back.
            if (this._total_paid < this._total_due)
            {
                if (this._cash_unit_error)
                {
                    // With 1000 due and 600 paid before the error, this logs 400 still due, and
                    // the next round adds to the 600.
                    Helpers.Log.Log.WriteLine("PAYMENT : TOTAL PAID {0} / {1} | AMOUNT DUE {2}", this._total_paid, this._total_due, this._total_due - this._total_paid);
                    this._device.CashInEnd();
                    // Each error adds a new round, with no limit on how many times this repeats.
                    IXRIFEN_CashIn();
                }
                else
                {
                    // Refunds the whole _total_paid, since the timeout ends the payment.
                    Helpers.Log.Log.WriteLine("PAYMENT : TOTAL PAID {0} / {1} | DISPENSE AMOUNT FOR TIMEOUT {2}", this._total_paid, this._total_due, this._total_paid);
                    this._device.Cancel();
                    this._device.CashInEnd();
                    this._device.Dispense(this._total_paid, ref this._total_withheld);
                }
            }
            else if (this._total_paid > this._total_due)
            {
                {
                    // Overpaid: with 1000 due and 1100 paid, cash-in is cancelled and ended and
                    // the 100 excess is dispensed.
                    Helpers.Log.Log.WriteLine("PAYMENT : TOTAL PAID {0} / {1} | DISPENSE EXCEEDED AMOUNT {2}", this._total_paid, this._total_due, this._total_paid - this._total_due);
                    this._device.Cancel();
                    this._device.CashInEnd();
                    this._device.Dispense(this._total_paid - this._total_due, ref this._total_withheld);
                }
            }
            else
            {
                // Paid exactly: cash-in is cancelled and ended with nothing to dispense.
                Helpers.Log.Log.WriteLine("PAYMENT : TOTAL HAS BEEN PAID {0} / {1}", this._total_paid, this._total_due);
                this._device.Cancel();
                this._device.CashInEnd();
            }
        }

        /// <summary>
        /// Only logs the order; payment totals are updated by the intermediate handler instead.
        /// </summary>
        private void IXRIFEN_CashOccured_Event(BRITEVEX.dotnet.device.CashOrder cashInOrder, BRITEVEX.dotnet.device.CashUnitType cashUnitType)
        {
            Helpers.Log.Log.WriteLine("CASH_OCCURED_EVENT");
            Helpers.ToPrint.Helpers.ToPrint(cashInOrder);
        }
        private void IXRIFEN_IntermediateOccured_Event(BRITEVEX.dotnet.device.OperationEventArgs e, BRITEVEX.dotnet.device.CashUnitType cashUnitType)
        {
            Helpers.Log.Log.WriteLine("INTERMEDIATE_OCCURED_EVENT");
            Helpers.ToPrint.Helpers.ToPrint(e);

            // Only a cash unit added during cashing counts toward the payment; every other
            // intermediate event is logged and ignored.
            if (e.OperationType == BRITEVEX.dotnet.device.OperationType.CASHING && e.IntermediateEvent == BRITEVEX.dotnet.device.IntermediateEvent.CASH_UNIT_ADDED)
            {
                if (e.Data != null && e.Data is BRITEVEX.dotnet.device.CashOrder)
                {
                    BRITEVEX.dotnet.device.CashOrder cashInOrder = (BRITEVEX.dotnet.device.CashOrder)e.Data;
                    // Adds the order's amount times the sum of all its item counts; for example,
                    // amount 500 with counts 1 and 1 adds 1000.
                    this._total_paid += cashInOrder.Denomination.Amount * cashInOrder.Denomination.Items.Sum(x => x.Count);
                    // Signals once paid reaches or passes the amount due, so both the
                    // exact-payment and overpayment branches are reached without waiting for the
                    // timeout.
                    if (!(this._total_due > this._total_paid))
                        this._cashing_event.Set();
                }
            }
        }
        private void IXRIFEN_OperationCompleted_Event(BRITEVEX.dotnet.device.OperationEventArgs e, BRITEVEX.dotnet.device.CashUnitType cashUnitType)
        {
            Helpers.Log.Log.WriteLine("OPERATION_COMPLETED_EVENT");
            Helpers.ToPrint.Helpers.ToPrint(e);

            // Only this error code during cashing marks a cash-unit error; other completions are
            // logged and leave the waiting cash-in alone.
            if (e.OperationType == BRITEVEX.dotnet.device.OperationType.CASHING && e.ErrorCode == BRITEVEX.dotnet.device.ErrorCode.NON_EXISTENT_NEW_CASH_UNIT)
            {
                this._cash_unit_error = true;
                this._cashing_event.Set();
            }
        }
        /// <summary>
        /// Logs status changes only; no test state depends on them.
        /// </summary>
        private void IXRIFEN_StatusOccured_Event(BRITEVEX.dotnet.device.StatusChangedEventArgs e, BRITEVEX.dotnet.device.CashUnitType cashUnitType)
        {
            Helpers.Log.Log.WriteLine("STATUS_OCCURED_EVENT");
            Helpers.ToPrint.Helpers.ToPrint(e);
        }
    }
}
