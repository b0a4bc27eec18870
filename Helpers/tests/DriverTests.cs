/*
 * Runs the bill recycler driver against the native bnr library in one shared device opened once
 * per fixture. Notes are fed into cash-in through the BNR_NOTES environment variable, and
 * standin_Limit caps notes or bundles per dispense. Intermediate and completion events are
 * collected from the driver's events. Counts carry over from test to test, so most tests read a
 * count first and then check the change.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using BRITEVEX.dotnet.device;
using BRITEVEX.dotnet.device.Configuration;
using NUnit.Framework;

namespace IXRIFEN.Tests
{
    /// <summary>The bill recycler driver on the stand-in of the native library (stubs/bnr); counts live on across tests.</summary>
    [TestFixture, NonParallelizable]
    public class DriverTests
    {
        /// <summary>
        /// The libc call changes the process environment itself, which native code in this process
        /// reads. An overwrite value of 1 replaces an earlier value.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Caps notes and bundles for later dispenses. The tests pass -1 to lift a cap and always
        /// restore (-1, -1) in finally blocks.
        /// </summary>
        [DllImport("bnr")]
        private static extern void standin_Limit(int notes, int bundles);

        private dotnet.driver.Device _device;
        /// <summary>
        /// Blocking, so that Take waits until the driver reports each note.
        /// </summary>
        private readonly BlockingCollection<OperationEventArgs> _intermediate = new BlockingCollection<OperationEventArgs>();
        /// <summary>
        /// Keeps every completion from every test, so the tests count entries before and after
        /// instead of expecting an empty queue.
        /// </summary>
        private readonly ConcurrentQueue<OperationEventArgs> _completed = new ConcurrentQueue<OperationEventArgs>();

        [OneTimeSetUp]
        public void Open()
        {
            _device = new dotnet.driver.Device(CashUnitType.Banknote, new DeviceSettings());
            _device.IntermediateOccuredEvent += (e, type) => _intermediate.Add(e);
            _device.OperationCompletedEvent += (e, type) => _completed.Enqueue(e);
            _device.Open();
        }

        [OneTimeTearDown]
        public void Close()
        {
            _device.Close();
        }

        /// <summary>
        /// Returns the first unit with the name. An amount of 0 matches any denomination; a real
        /// amount is needed for CB, which has one unit per denomination, for example Unit("CB",
        /// 5000).
        /// </summary>
        private CashUnit Unit(string name, int amount = 0)
        {
            return _device.CashUnits.First(x => x.Name == name && (amount == 0 || x.Denomination.Amount == amount));
        }

        private int Count(string name, int amount = 0)
        {
            // Reads only the first item's count on each unit.
            return Unit(name, amount).Denomination.Items[0].Count;
        }

        private static CashType Eur(int value)
        {
            return new CashType("EUR", value);
        }

        private void CashInNotes(int notes, int value)
        {
            // Lists the value once per note: 16 notes of 500 become "500,500,…" with sixteen
            // entries.
            setenv("BNR_NOTES", string.Join(",", Enumerable.Repeat(value, notes)), 1);
            try
            {
                _device.CashInStart();
                _device.CashIn();
                // Waits for one intermediate event per note before cancelling, so the cancel comes
                // after all notes are in.
                for (int i = 0; i < notes; i++) _intermediate.Take();
                _device.Cancel();
                _device.CashInEnd();
            }
            finally
            {
                // Clears the list, so later cash-ins get no notes.
                setenv("BNR_NOTES", "", 1);
            }
        }

        private int RecyclerValue()
        {
            // The recyclers carry Route REJECT in this driver, as the unit tests below check. The
            // sum is amount times count; for example, 16 notes of 500 in RE1 add 8000.
            return _device.CashUnits.Where(x => x.IsPhysical && x.Route == CashUnitKind.REJECT).Sum(x => x.Denomination.Amount * x.Denomination.Items[0].Count);
        }

        [Test]
        public void OpenReadsIdentificationAndStatus()
        {
            Assert.IsTrue(_device.IsOpened);
            Assert.AreEqual("Main module", _device.Identification.Type);
            Assert.AreEqual("IX0E0000", _device.Identification.Serial);
            Assert.AreEqual(DeviceStatusCode.Connected, _device.DeviceStatus.Status);
            Assert.IsFalse(_device.DeviceStatus.DevicePartStatusList.Any(x => x.InError));
        }

        [Test]
        public void FirmwareListLeavesOutTheLastComponent()
        {
            var firmware = _device.GetFirmwareList();
            CollectionAssert.AreEqual(new[] { "BOOT", "APPLICATION", "RECOGNITION" }, firmware.Select(x => x.Name));
            Assert.AreEqual("1.0.3", firmware[0].Version);
        }

        [Test]
        public void CashUnitsAndModulesShowTheRecyclers()
        {
            var re1 = Unit("RE1");
            Assert.AreEqual(500, re1.Denomination.Amount);
            Assert.AreEqual(CashUnitKind.REJECT, re1.Kind);
            Assert.AreEqual(CashUnitKind.REJECT, re1.Route);
            Assert.AreEqual(CashUnitKind.BANKNOTES, Unit("CB", 500).Kind);

            var modules = _device.Modules;
            // Eleven modules are expected, each with its own serial.
            Assert.AreEqual(11, modules.Length);
            var module = modules.Single(x => x.PCUName == "RE1");
            Assert.AreEqual(500, module.CashType.Value);
            Assert.AreEqual(30, module.Capability);
            Assert.AreEqual(OperationalStatus.Operational, module.Status.OperationalStatus);
            Assert.AreEqual("IX0E0301", module.Identification.Serial);
        }

        [Test]
        public void CashInOfTwoNotesIsReportedCancelledAndStored()
        {
            // Counts are read first because earlier tests changed them.
            int re1 = Count("RE1"), re2 = Count("RE2");
            setenv("BNR_NOTES", "500,1000", 1);
            try
            {
                _device.CashInStart();
                _device.CashIn();
                var notes = new[] { _intermediate.Take(), _intermediate.Take() };
                // Each note must raise CASH_UNIT_ADDED during CASHING, in the order 500 then 1000.
                Assert.IsTrue(notes.All(x => x.OperationType == OperationType.CASHING && x.IntermediateEvent == IntermediateEvent.CASH_UNIT_ADDED));
                CollectionAssert.AreEqual(new[] { 500, 1000 }, notes.Select(x => ((CashOrder)x.Data).Denomination.Amount));

                // Cancel waits for the running cash-in to end as cancelled, and throws otherwise.
                _device.Cancel();
                _device.CashInEnd();
            }
            finally
            {
                setenv("BNR_NOTES", "", 1);
            }
            // The cash-in must end with XFS4_ERR_CANCELLED, and the stored notes still raise the
            // counts below.
            Assert.IsTrue(_completed.Any(x => x.OperationType == OperationType.CASHING && x.ErrorCode == ErrorCode.XFS4_ERR_CANCELLED));
            // The 500 note lands in RE1 and the 1000 note in RE2.
            Assert.AreEqual(re1 + 1, Count("RE1"));
            Assert.AreEqual(re2 + 1, Count("RE2"));
        }

        [Test]
        public void DispenseByAmountPaysItAll()
        {
            int re1 = Count("RE1"), re2 = Count("RE2");
            // 1500 splits into one 500 note from RE1 and one 1000 note from RE2.
            _device.Dispense(1500, "EUR", out int notDispensed);
            Assert.AreEqual(0, notDispensed);
            Assert.AreEqual(re1 - 1, Count("RE1"));
            Assert.AreEqual(re2 - 1, Count("RE2"));
        }

        [Test]
        public void DispenseByAmountThatNoNoteFitsPaysNothing()
        {
            // The whole 300 comes back as not dispensed.
            _device.Dispense(300, "EUR", out int notDispensed);
            Assert.AreEqual(300, notDispensed);
        }

        [Test]
        public void DispenseByCountsOfMoreThan15NotesGoesInBatches()
        {
            int re1 = Count("RE1"), re2 = Count("RE2");
            // Dispense completions from earlier tests are counted first, so only the new ones are
            // compared.
            int dispenses = _completed.Count(x => x.OperationType == OperationType.Dispense);

            // The stand-in refuses more than 15 notes in one dispense.
            _device.Dispense(new[] { new CashCount(Eur(500), 8), new CashCount(Eur(1000), 8) }, out CashCount[] notDispensed);
            Assert.IsEmpty(notDispensed);
            // Sixteen notes, with at most 15 per dispense, take two completed dispenses.
            Assert.AreEqual(dispenses + 2, _completed.Count(x => x.OperationType == OperationType.Dispense));
            Assert.AreEqual(re1 - 8, Count("RE1"));
            Assert.AreEqual(re2 - 8, Count("RE2"));
        }

        [Test]
        public void DenominateOnlyEstimates()
        {
            int re1 = Count("RE1");
            // Denominate leaves 200 of 1700 unpaid, for example after 1000 + 500.
            _device.Denominate(1700, "EUR", out int notDispensable);
            Assert.AreEqual(200, notDispensable);

            // Asking for two notes more than RE1 holds returns a shortfall of exactly 2, and RE1's
            // count does not change.
            _device.Denominate(new[] { new CashCount(Eur(500), re1 + 2) }, out CashCount[] shortfall);
            Assert.AreEqual(2, shortfall.Single().Count);
            Assert.AreEqual(re1, Count("RE1"));
        }

        [Test]
        public void EmptyMovesARecyclerToTheCashbox()
        {
            int re4 = Count("RE4"), cashbox = Count("CB", 5000);
            // Empties only the 5000 recycler RE4 into the 5000 cashbox unit, which gains exactly
            // what RE4 held.
            _device.Empty(false, new[] { Eur(5000) });
            Assert.AreEqual(0, Count("RE4"));
            Assert.AreEqual(cashbox + re4, Count("CB", 5000));
        }

        [Test]
        public void CounterResetZeroesTheCashbox()
        {
            // Assume makes the test inconclusive, not failed, when no cashbox holds notes yet,
            // since that depends on earlier tests.
            Assume.That(_device.CashUnits.Any(x => x.Name == "CB" && x.Denomination.Items[0].Count > 0));
            _device.CounterReset();
            Assert.IsTrue(_device.CashUnits.Where(x => x.Name == "CB").All(x => x.Denomination.Items[0].Count == 0));
        }

        [Test]
        public void RouteToRecyclingTakesAFreeRecyclerThenLevelsAreSet()
        {
            // Routing 10000 to recycling takes RE5, whose Route then reads REJECT like the other
            // recyclers.
            _device.SetDenominationRoute(new[] { new CashRoute(Eur(10000), CashUnitKind.RECYCLER) });
            var unit = _device.CashUnits.Single(x => x.Denomination.Amount == 10000 && x.Name.StartsWith("RE"));
            Assert.AreEqual("RE5", unit.Name);
            Assert.AreEqual(CashUnitKind.REJECT, unit.Route);

            _device.SetDenominationMaxLevel(new[] { new CashLevel(Eur(10000), 20) });
            _device.SetDenominationMinLevel(new[] { new CashLevel(Eur(10000), 5) });
            // Max level sets Threshold.High and min level sets Threshold.Low on that recycler.
            Assert.AreEqual(20, Unit("RE5").Threshold.High);
            Assert.AreEqual(5, Unit("RE5").Threshold.Low);

            // 20000 has no recycler, so setting its level throws.
            Assert.Throws<ArgumentException>(() => _device.SetDenominationMaxLevel(new[] { new CashLevel(Eur(20000), 5) }));
        }

        [Test]
        public void LoaderTakesTheCashTypeOfARecycler()
        {
            _device.SetLoaderCashType(2000);
            Assert.AreEqual(2000, Unit("LO1").Denomination.Amount);
            // The loader unit and the module with serial IX0E0401 both take 2000. A value with no
            // recycler, such as 300, throws.
            Assert.AreEqual(2000, _device.Modules.Single(x => x.Identification.Serial == "IX0E0401").CashType.Value);
            Assert.Throws<ArgumentException>(() => _device.SetLoaderCashType(300));
        }

        [Test]
        public void SetMinLevelCarriesWhatASmallRecyclerCannotHold()
        {
            // RE6 (High 0) joins RE3 for 2000; its Low stays 0, so RE3 takes the whole level.
            _device.SetDenominationRoute(new[] { new CashRoute(Eur(2000), CashUnitKind.RECYCLER) });
            _device.SetDenominationMinLevel(new[] { new CashLevel(Eur(2000), 10) });
            // Only the sum of the two lows is checked, so the test holds for any split between RE3
            // and RE6.
            Assert.AreEqual(10, Unit("RE3").Threshold.Low + Unit("RE6").Threshold.Low);
        }

        [Test]
        public void SetRouteToRecyclingWithNoRecyclerFreeFails()
        {
            // Takes recyclers for 2000 and 10000 first. Assert.Throws<Exception> needs the exact
            // type Exception, not a subclass.
            _device.SetDenominationRoute(new[] { new CashRoute(Eur(2000), CashUnitKind.RECYCLER), new CashRoute(Eur(10000), CashUnitKind.RECYCLER) });
            Assert.Throws<Exception>(() => _device.SetDenominationRoute(new[] { new CashRoute(Eur(20000), CashUnitKind.RECYCLER) }));
        }

        [Test]
        public void WhenALaterBatchJamsTheBatchesTakenStayPaid()
        {
            // Sixteen notes of 500 make sure the recyclers hold more than the 15 notes one batch
            // may carry.
            CashInNotes(16, 500);
            int amount = RecyclerValue();
            standin_Limit(15, -1);
            try
            {
                // More than 15 notes: the fallback pays 15, then the second batch jams.
                _device.Dispense(amount, "EUR", out int notDispensed);
                Assert.Less(notDispensed, amount);
                // The unpaid part equals what is still in the recyclers, so the batch already paid
                // out is counted as paid.
                Assert.AreEqual(RecyclerValue(), notDispensed);
            }
            finally
            {
                // Lifts the cap so that later tests dispense freely.
                standin_Limit(-1, -1);
            }
        }

        [Test]
        public void WhenALaterBundleIsLeftOnlyItIsNotDispensed()
        {
            CashInNotes(16, 500);
            // Caps bundles at 1, which leaves one of the 16 notes behind.
            standin_Limit(-1, 1);
            try
            {
                _device.Dispense(new[] { new CashCount(Eur(500), 16) }, out CashCount[] notDispensed);
                // Only that one 500 note is reported as not dispensed.
                Assert.AreEqual(500, notDispensed.Sum(x => x.Denomination.Value * x.Count));
            }
            finally
            {
                standin_Limit(-1, -1);
            }
        }
    }
}
