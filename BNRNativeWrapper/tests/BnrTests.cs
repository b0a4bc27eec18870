/*
 * Integration tests that drive Bnr against the native library and check commands, events and
 * cash-unit counts. SetUp subscribes handlers to the static Bnr events and opens a fresh Bnr, and
 * TearDown closes it and unsubscribes, so handlers never pile up across tests. The handlers push
 * completions, intermediate data and status changes into blocking collections. Completion and Take
 * wait up to five seconds on these collections and fail the test on timeout. Because counts carry
 * over, tests record unit counts first and assert on the change.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using BNRNativeWrapper.Module;
using BNRNativeWrapper.Module.Element;
using NUnit.Framework;

namespace BNRNativeWrapper.Tests
{
    /// <summary>Bnr on the stand-in of the native library (stubs/bnr); its counts live on across tests.</summary>
    [TestFixture, NonParallelizable]
    public class BnrTests
    {
        /// <summary>
        /// Changes the process environment through the C library; the cash-in test uses it to set
        /// BNR_NOTES, the notes it expects the library to report.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        private Bnr _bnr;
        /// <summary>
        /// NUnit reuses one fixture instance for all tests, so events from an earlier test can
        /// still sit in these queues; Completion skips entries whose id differs.
        /// </summary>
        private readonly BlockingCollection<Tuple<int, OperationId, BnrXfsErrorCode, object>> _completed = new BlockingCollection<Tuple<int, OperationId, BnrXfsErrorCode, object>>();
        private readonly BlockingCollection<object> _cashIn = new BlockingCollection<object>();
        private readonly BlockingCollection<Tuple<StatusChanged, object>> _status = new BlockingCollection<Tuple<StatusChanged, object>>();

        /// <summary>
        /// Keeps the operation id, operation, result and details, and drops the extended error
        /// code.
        /// </summary>
        private void OnCompleted(int id, OperationId op, BnrXfsErrorCode result, BnrXfsErrorCode ext, object details) => _completed.Add(Tuple.Create(id, op, result, details));
        private void OnIntermediate(int id, OperationId op, IntermediateEvents reason, object data) => _cashIn.Add(data);
        private void OnStatus(StatusChanged status, BnrXfsErrorCode result, BnrXfsErrorCode ext, object details) => _status.Add(Tuple.Create(status, details));

        [SetUp]
        public void Open()
        {
            // Subscribing before Open lets events raised while opening reach the queues.
            Bnr.OperationCompletedEvent += OnCompleted;
            Bnr.IntermediateOccuredEvent += OnIntermediate;
            Bnr.StatusOccuredEvent += OnStatus;
            _bnr = new Bnr();
            _bnr.Open();
        }

        [TearDown]
        public void Close()
        {
            _bnr.Close();
            Bnr.OperationCompletedEvent -= OnCompleted;
            Bnr.IntermediateOccuredEvent -= OnIntermediate;
            Bnr.StatusOccuredEvent -= OnStatus;
        }

        /// <summary>
        /// Takes completions until one carries the given id and discards the others. Each take
        /// waits up to 5000 ms, so the wait restarts after every unrelated completion.
        /// </summary>
        private Tuple<int, OperationId, BnrXfsErrorCode, object> Completion(int id)
        {
            Tuple<int, OperationId, BnrXfsErrorCode, object> done;
            do
                Assert.IsTrue(_completed.TryTake(out done, 5000), "no completion of operation {0}", id);
            while (done.Item1 != id);
            return done;
        }

        private static T Take<T>(BlockingCollection<T> events)
        {
            Assert.IsTrue(events.TryTake(out T item, 5000), "no event");
            return item;
        }

        private CashUnit.LogicalCashUnit Unit(string pcuName, CashUnit.CashUnitKind kind = CashUnit.CashUnitKind.RECYCLER, int value = 0)
        {
            // First throws when nothing matches. A value of 0 accepts any cash value, so
            // Unit("CB", CASHBOX, 5000) picks the cashbox unit worth 5000.
            return _bnr.CashUnit.LogicalCashUnits.First(x => x.PhysicalCashUnit.Name == pcuName && x.CuKind == kind && (value == 0 || x.CashType.Value == value));
        }

        [Test]
        public void StatusIsReadOnlyWhileOpen()
        {
            var status = _bnr.Status;
            Assert.AreEqual(DeviceStatus.Connected, status.DeviceStatus);
            Assert.AreEqual(2, status.PositionStatusList.Length);
            Assert.AreEqual(TransactionType.Idle, _bnr.TransactionStatus.CurrentTransaction);

            // Reading Status after Close must throw NotOpened. Reopening afterwards lets
            // TearDown's Close succeed.
            _bnr.Close();
            var e = Assert.Throws<BnrApiException>(() => { var closed = _bnr.Status; });
            Assert.AreEqual(BnrApiErrorCode.NotOpened, e.Code);
            _bnr.Open();
        }

        [Test]
        public void CashUnitsAreClonedDeepAndWrittenBack()
        {
            var cashUnit = _bnr.CashUnit;
            var re1 = cashUnit.LogicalCashUnits.Single(x => x.PhysicalCashUnit.Name == "RE1");
            Assert.AreEqual(500, re1.CashType.Value);
            Assert.AreEqual("EUR", re1.CashType.CurrencyCode);
            Assert.AreEqual(re1.Count, re1.PhysicalCashUnit.Count);
            Assert.AreEqual(30, re1.PhysicalCashUnit.Threshold.High);

            var clone = (CashUnit.CashUnit)cashUnit.Clone();
            var cloned = clone.LogicalCashUnits.Single(x => x.Number == re1.Number);
            // A deep clone points each cloned logical unit at the clone's own physical unit, not
            // at the original's.
            Assert.AreSame(clone.PhysicalCashUnits.Single(x => x.Name == "RE1"), cloned.PhysicalCashUnit);
            Assert.AreNotSame(re1.PhysicalCashUnit, cloned.PhysicalCashUnit);

            // Configure takes thresholds and locks, Update the counts: both read the physical units
            // through the pointers of the logical ones.
            cloned.PhysicalCashUnit.Threshold.Low = 3;
            cloned.PhysicalCashUnit.Locked = true;
            _bnr.ConfigureCashUnit(clone);
            cloned.Count = re1.Count + 1;
            _bnr.UpdateCashUnit(clone);
            var after = Unit("RE1");
            Assert.AreEqual(3, after.PhysicalCashUnit.Threshold.Low);
            Assert.IsTrue(after.PhysicalCashUnit.Locked);
            Assert.AreEqual(re1.Count + 1, after.Count);
            // The CashUnit object read before the update still shows the old count.
            Assert.AreEqual(re1.Count, cashUnit.LogicalCashUnits.Single(x => x.Number == re1.Number).Count, "the original is left alone");

            // Restores the threshold and the lock because device state outlives the test; the
            // raised count stays as it is.
            cloned.PhysicalCashUnit.Threshold.Low = 0;
            cloned.PhysicalCashUnit.Locked = false;
            _bnr.ConfigureCashUnit(clone);
        }

        [Test]
        public void CashInReportsEachNoteAndStoresThemAtTheEnd()
        {
            int re1 = Unit("RE1").Count, re3 = Unit("RE3").Count;
            // With BNR_NOTES set to 500,2000, the test expects two intermediate events, one per
            // note, in that order.
            setenv("BNR_NOTES", "500,2000", 1);
            try
            {
                // CashInStart has to complete before CashIn starts taking notes.
                Assert.AreEqual(BnrXfsErrorCode.Success, Completion(_bnr.CashInStart()).Item3);
                int cashIn = _bnr.CashIn();
                var first = (XfsCashOrder)Take(_cashIn);
                var second = (XfsCashOrder)Take(_cashIn);
                Assert.AreEqual(500, first.Denomination.Amount);
                // The 500 note is routed to RE1, and the 2000 note ends up in RE3, as the final
                // counts show.
                Assert.AreEqual(Unit("RE1").Number, first.Denomination.Items[0].Unit);
                Assert.AreEqual(2000, second.Denomination.Amount);
                Assert.AreEqual(TransactionType.CashIn, _bnr.TransactionStatus.CurrentTransaction);

                // Cancel ends the running CashIn with Canceled, and the accepted notes stay in the
                // transaction: CashInEnd reports 500 + 2000 = 2500 and stores one note each in RE1
                // and RE3.
                _bnr.Cancel();
                Assert.AreEqual(BnrXfsErrorCode.Canceled, Completion(cashIn).Item3);
                var end = Completion(_bnr.CashInEnd());
                Assert.AreEqual(2500, ((XfsCashOrder)end.Item4).Denomination.Amount);
            }
            finally
            {
                // The finally block overwrites the variable even when an assertion throws, so the
                // 500,2000 setting does not carry into later tests.
                setenv("BNR_NOTES", "", 1);
            }
            Assert.AreEqual(re1 + 1, Unit("RE1").Count);
            Assert.AreEqual(re3 + 1, Unit("RE3").Count);
            Assert.AreEqual(TransactionType.Idle, _bnr.TransactionStatus.CurrentTransaction);
        }

        [Test]
        public void DispenseTakesNotesOutAndPresentReportsThemTaken()
        {
            var re1 = Unit("RE1");
            int re2 = Unit("RE2").Count;
            // Eight notes from each of two units fails as TooManyBills, and 700 EUR fails as
            // NotDispensable; the final counts show that neither request moves any notes.
            var tooMany = new[] { new XfsDenominationItem(8, re1.Number), new XfsDenominationItem(8, Unit("RE2").Number) };
            Assert.AreEqual(BnrXfsErrorCode.TooManyBills, Completion(_bnr.Dispense(tooMany)).Item3);
            Assert.AreEqual(BnrXfsErrorCode.NotDispensable, Completion(_bnr.Dispense(700, "EUR")).Item3);

            // 1500 EUR is taken as one RE1 note and one RE2 note, and the next dispense adds two
            // RE1 notes. RE1 therefore drops by 3 and RE2 by 1, and Present reports 1500 + 2 × 500
            // = 2500.
            var byAmount = Completion(_bnr.Dispense(1500, "EUR"));
            Assert.AreEqual(BnrXfsErrorCode.Success, byAmount.Item3);
            Assert.AreEqual(1500, ((XfsCashOrder)byAmount.Item4).Denomination.Amount);
            Assert.AreEqual(BnrXfsErrorCode.Success, Completion(_bnr.Dispense(new[] { new XfsDenominationItem(2, re1.Number) })).Item3);

            var present = Completion(_bnr.Present());
            Assert.AreEqual(BnrXfsErrorCode.Success, present.Item3);
            Tuple<StatusChanged, object> taken;
            // Skips other status changes until the bill-taken event, which carries the presented
            // total.
            do taken = Take(_status); while (taken.Item1 != StatusChanged.StatusBillTaken);
            Assert.AreEqual(2500, ((XfsCashOrder)taken.Item2).Denomination.Amount);
            Assert.AreEqual(re1.Count - 3, Unit("RE1").Count);
            Assert.AreEqual(re2 - 1, Unit("RE2").Count);
        }

        [Test]
        public void EmptyMovesARecyclerIntoTheCashbox()
        {
            int re4 = Unit("RE4").Count, cashbox = Unit("CB", CashUnit.CashUnitKind.CASHBOX, 5000).Count;
            // Assume marks the test inconclusive rather than failed when an earlier test has
            // already emptied RE4.
            Assume.That(re4, Is.GreaterThan(0));

            var done = Completion(_bnr.Empty("RE4", false));
            Assert.AreEqual(BnrXfsErrorCode.Success, done.Item3);
            // The completion details carry the cash units after the move, with RE4 at zero.
            Assert.AreEqual(0, ((CashUnit.CashUnit)done.Item4).LogicalCashUnits.Single(x => x.PhysicalCashUnit.Name == "RE4").Count);
            Assert.AreEqual(0, Unit("RE4").Count);
            // Every note from RE4 lands in the cashbox unit of value 5000.
            Assert.AreEqual(cashbox + re4, Unit("CB", CashUnit.CashUnitKind.CASHBOX, 5000).Count);
        }

        [Test]
        public void ModulesReportTheirStatusIdentificationAndCashType()
        {
            var modules = _bnr.Modules;
            Assert.AreEqual(6, modules.OfType<Module.Recycler.Recycler>().Count());
            Assert.AreEqual(1, modules.OfType<Module.Loader.Loader>().Count());

            // Each module's elements are read from the variant of its own type.
            Assert.IsInstanceOf<PositionerStatus>(_bnr.MainModule.Status.Items.Single());
            // 0xE0301 is one of the six recyclers. Its only element is its motor, whose id is the
            // lowest recycler motor id.
            var recycler = _bnr.Recycler(0xE0301);
            var status = recycler.Status;
            Assert.AreEqual(OperationalStatus.OK, status.OperationalStatus);
            Assert.IsInstanceOf<MotorStatus>(status.Items.Single());
            Assert.AreEqual((uint)ElementId.MIN_RECYCLER_MOTOR_ID, status.Items[0].Id);
            Assert.AreEqual(500, recycler.CashType.Value);

            var identification = _bnr.MainModule.Identification;
            Assert.AreEqual("Main module", identification.Description);
            Assert.AreEqual("IX0E0000", identification.Name);
            Assert.AreEqual(4, identification.Components.Length);

            var overviews = _bnr.SystemStatusOverviewDetail.item;
            // There is one overview per module, and the recycler's overview has the recycler
            // overview class.
            Assert.AreEqual(modules.Length, overviews.Count);
            Assert.IsInstanceOf<RecyclerStatusOverview>(overviews.Single(x => x.Id == 0xE0301));
        }

        [Test]
        public void MainModuleUseHistoryReadsTheNativePackedRecord()
        {
            // The native record: a 2-byte repair count, then five 4-byte cycle counts, 22 bytes in all.
            IntPtr record = Marshal.AllocHGlobal(22);
            Marshal.WriteInt16(record, 0, 7);
            for (int i = 0; i < 5; i++)
                Marshal.WriteInt32(record, 2 + 4 * i, 1000 + i);
            // PtrToStructure copies the record, so the unmanaged memory can be freed right after.
            var history = Marshal.PtrToStructure<Module.MainModule.MainModuleUseHistoryStruct>(record);
            Marshal.FreeHGlobal(record);
            // A size of 22 means the struct packs the 2-byte count directly against the first
            // uint; 4-byte alignment would start that uint at offset 4 and make the size 24.
            Assert.AreEqual(22, Marshal.SizeOf<Module.MainModule.MainModuleUseHistoryStruct>());
            Assert.AreEqual(7, history.RepairCount);
            Assert.AreEqual(new uint[] { 1000, 1001, 1002, 1003, 1004 }, new[] { history.MainTransportCycleCount, history.StackerCycleCount, history.BundlerDivSystemCycleCount, history.BillIntakeCycleCount, history.PositionerCycleCount });
        }

        [Test]
        public void CreateExceptionTellsApiUsbAndXfsCodesApart()
        {
            // The factory tells the three families apart by the code's value: 1 gives an API
            // error, 0x2711 (10001) a USB error and 6092 an XFS error.
            Assert.AreEqual(BnrApiErrorCode.NotOpened, ((BnrApiException)BnrExceptionFactory.CreateException(1)).Code);
            Assert.AreEqual(BnrUsbErrorCode.Crc, ((BnrUsbException)BnrExceptionFactory.CreateException(0x2711)).Code);
            Assert.AreEqual(BnrXfsErrorCode.TooManyBills, ((BnrXfsException)BnrExceptionFactory.CreateException(6092)).Code);
        }
    }
}
