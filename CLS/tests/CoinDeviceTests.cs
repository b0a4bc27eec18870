/*
 * Drives one coin device, built from the COIN entry of config.json, through listing cash units,
 * reopening, cash-in, denomination, several dispensing modes, routes and levels, reset, firmware,
 * emptying and inventory reset. The device and its coin stock are shared, so Order fixes the
 * sequence, and each test reads the levels first and checks only the change. All device events go
 * into one locked list that tests filter by type. Coins are fed and hoppers jammed through two
 * text files beside the test assembly, and persistence goes to a new temp folder that is deleted
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BRITEVEX.dotnet.device;
using BRITEVEX.dotnet.device.Configuration;
using NUnit.Framework;
using CoinDevice = CLS.dotnet.driver.Device;

namespace CLS.Tests
{
    /// <summary>
    /// The coin device as the device manager builds it (config.json "COIN"), on the stand-in of the
    /// native coin API (stubs/cls: 8 hoppers of 20 coins, values 1..200, coins fed from cls_coins.txt,
    /// coins jammed by cls_jams.txt).
    /// The tests share one device and its stock, so they run in order.
    /// </summary>
    [TestFixture]
    public class CoinDeviceTests
    {
        /// <summary>
        /// In hopper order: RE0 holds value 1 and RE7 holds value 200.
        /// </summary>
        private static readonly int[] Values = { 1, 2, 5, 10, 20, 50, 100, 200 };
        private CoinDevice _device;
        private string _coins, _jams, _store;
        private readonly List<object> _events = new List<object>();

        [OneTimeSetUp]
        public void OpenDevice()
        {
            // The working folder is set first, so that "config.json" resolves, as do the relative
            // files the device reads.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            _coins = Path.Combine(AppContext.BaseDirectory, "cls_coins.txt");
            // A coin file left over from an earlier run would feed coins as soon as the device
            // opens.
            File.Delete(_coins);
            _jams = Path.Combine(AppContext.BaseDirectory, "cls_jams.txt");
            var settings = ConfigurationManager.Load("config.json")["COIN"];
            _store = Path.Combine(Path.GetTempPath(), "cls-tests-" + Guid.NewGuid().ToString("N"));
            // A unique folder per run, so stored counts neither come from nor leak into other
            // runs.
            settings.MiscSettings["persistence_path"] = _store;
            _device = new CoinDevice(CashUnitType.COIN, settings);
            _device.CashOccuredEvent += (c, t) => Record(c);
            _device.IntermediateOccuredEvent += (e, t) => Record(e);
            // Completed wraps the args so that Events<T> can tell completed operations apart from
            // intermediate ones, since both use OperationEventArgs.
            _device.OperationCompletedEvent += (e, t) => Record(new Completed(e));
            _device.Open();
        }

        [OneTimeTearDown]
        public void CloseDevice()
        {
            _device.Close();
            File.Delete(_coins);
            Directory.Delete(_store, true);
        }

        private sealed class Completed
        {
            public Completed(OperationEventArgs e) { Args = e; }
            public OperationEventArgs Args { get; }
        }

        private void Record(object e)
        {
            // Events can arrive on the driver's threads while a test reads the list.
            lock (_events) _events.Add(e);
        }

        private List<T> Events<T>()
        {
            lock (_events) return _events.OfType<T>().ToList();
        }

        private bool WaitFor(Func<bool> condition)
        {
            // Checks up to 100 times, 50 ms apart (about 5 s), then returns the final check.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// Single requires exactly one unit per prefix and value: "RE" is the hopper and "CB" its
        /// cashbox count.
        /// </summary>
        private CashUnit Unit(string prefix, int value) =>
            _device.CashUnits.Single(x => x.Name.StartsWith(prefix) && x.Denomination.Amount == value);

        private int Level(int value) => Unit("RE", value).Denomination.Items.Sum(x => x.Count);

        private int Box(int value) => Unit("CB", value).Denomination.Items.Sum(x => x.Count);

        private Dictionary<int, int> Levels() => Values.ToDictionary(v => v, Level);

        /// <summary>
        /// The total value in the hoppers; 20 coins of each value give 20 × 388 = 7760.
        /// </summary>
        private int Stock() => Values.Sum(v => v * Level(v));

        private void Reopen()
        {
            _device.Close();
            Assert.IsFalse(_device.IsOpened);
            _device.Open();
        }

        [Test, Order(1)]
        public void CashUnits_AreTheHoppersAndTheirCashboxCounts()
        {
            var units = _device.CashUnits;

            // Eight hoppers named RE0–RE7 in Values order, followed by eight cashbox entries.
            Assert.AreEqual(16, units.Length);
            CollectionAssert.AreEqual(Values.Select(v => "RE" + Array.IndexOf(Values, v)), units.Take(8).Select(x => x.Name));
            CollectionAssert.AreEqual(Values, units.Take(8).Select(x => x.Denomination.Amount));
            Assert.IsTrue(units.Take(8).All(x => x.Kind == CashUnitKind.CashIn && x.Status == CashUnitStatus.OK && x.FloatLevel == 20));
            Assert.IsTrue(units.Skip(8).All(x => x.Kind == CashUnitKind.CashOut && x.Name.StartsWith("CB") && x.FloatLevel == 0));
        }

        [Test, Order(2)]
        public void OpenClose_ReopensTheDeviceReady()
        {
            Reopen();

            Assert.IsTrue(_device.IsOpened);
            Assert.AreEqual(DeviceStatusCode.Normal, _device.DeviceStatus.Status);
            Assert.AreEqual(OperationalStatus.OK, _device.Modules.Single().Status.OperationalStatus);
        }

        [Test, Order(3)]
        public void CashIn_CountsTheCoinsAndRejectsAnUnknownOne()
        {
            // The 7 matches no coin value and comes last, so waiting for its ChunkInfo reject
            // means 100 and 50 have already been counted.
            File.WriteAllText(_coins, "100,50,7");
            var before = Levels();
            try
            {
                _device.CashInStart();
                _device.CashIn(CashInMode.Immediate);
                Assert.IsTrue(WaitFor(() => Events<OperationEventArgs>().Count(x => x.IntermediateEvent == IntermediateEvent.ChunkInfo) == 1));
                _device.CashInEnd();
            }
            finally
            {
                File.Delete(_coins);
            }

            CollectionAssert.AreEqual(new[] { 100, 50 }, Events<CashOrder>().Select(x => x.Denomination.Amount));
            var coinIns = Events<OperationEventArgs>().Where(x => x.IntermediateEvent == IntermediateEvent.CashIn).ToList();
            Assert.AreEqual(2, coinIns.Count);
            Assert.IsTrue(coinIns.All(x => x.OperationType == OperationType.CashIn && x.Data is CashOrder));
            var reject = Events<OperationEventArgs>().Single(x => x.IntermediateEvent == IntermediateEvent.ChunkInfo);
            // The reject reports InvalidCurrency, cast to ErrorCode.
            Assert.AreEqual((ErrorCode)CashInDeviceEvents.InvalidCurrency, reject.ErrorCode);
            Assert.AreEqual(before[100] + 1, Level(100));
            Assert.AreEqual(before[50] + 1, Level(50));
            Assert.AreEqual(before[200], Level(200));
        }

        [Test, Order(4)]
        public void Denominate_TellsWhatTheStockCannotPay()
        {
            int stock = Stock();
            int rest;

            // Value-1 coins let stock − 1 be paid in full, while 7 more than the stock is left
            // over.
            _device.Denominate(stock - 1, "EUR", out rest);
            Assert.AreEqual(0, rest);
            _device.Denominate(stock + 7, "EUR", out rest);
            Assert.AreEqual(7, rest);

            CashCount[] notDispensable;
            // Asking for 3 more 200s than the hopper holds leaves exactly those 3 not dispensable.
            _device.Denominate(new[] { new CashCount(new CashType("EUR", 200), Level(200) + 3) }, out notDispensable);
            Assert.AreEqual(3, notDispensable.Single().Count);
        }

        [Test, Order(5)]
        public void DispenseCounts_PaysThemAndReportsWhatTheHopperLacked()
        {
            var before = Levels();

            CashCount[] notDispensed;
            // The 5-value hopper is emptied and the 5 coins it lacked are returned; the 100s are
            // not used as a substitute.
            _device.Dispense(new[] { new CashCount(new CashType("EUR", 200), 2), new CashCount(new CashType("EUR", 5), before[5] + 5) }, out notDispensed);

            Assert.AreEqual(before[200] - 2, Level(200));
            Assert.AreEqual(0, Level(5));
            Assert.AreEqual(before[100], Level(100));
            Assert.AreEqual(5, notDispensed.Single().Denomination.Value);
            Assert.AreEqual(5, notDispensed.Single().Count);
        }

        [Test, Order(6)]
        public void DispenseAmount_PaysTheFewestCoins()
        {
            var before = Levels();
            int rest;

            // 380 = 200 + 100 + 50 + 20 + 10, one coin each; the 1, 2 and 5 hoppers stay as they
            // were.
            _device.Dispense(380, "EUR", out rest);

            Assert.AreEqual(0, rest);
            foreach (var v in Values)
                Assert.AreEqual(before[v] - (v == 200 || v == 100 || v == 50 || v == 20 || v == 10 ? 1 : 0), Level(v), "value " + v);
        }

        [Test, Order(7)]
        public void DispenseForced_LetsTheDeviceSplitAndFailsOnAnAmountItCannotPay()
        {
            int stock = Stock(), rest;

            // With force, the device chooses the split itself; paying 37 lowers the stock by
            // exactly 37.
            _device.Dispense(37, "EUR", true, out rest);
            Assert.AreEqual(0, rest);
            Assert.AreEqual(stock - 37, Stock());

            // Asking for the old stock now exceeds what remains. NUnit's Assert.Throws<Exception>
            // matches only the exact type, and the stock must be unchanged afterwards.
            Assert.Throws<Exception>(() => _device.Dispense(stock, "EUR", true, out rest));
            Assert.AreEqual(stock - 37, Stock());
        }

        /// <summary>
        /// Shares Order 7 with the forced test, so either may run first; each reads the stock
        /// itself.
        /// </summary>
        [Test, Order(7)]
        public void DispenseSmart_PaysOnceWhatTheDeviceAcceptedAndPaysLater()
        {
            int stock = Stock(), rest;

            // SMART_MODE applies to this call only; finally sets the key to MIN_BILLS whether or
            // not the dispense throws.
            _device.Settings.MiscSettings["DISPENSINGMODE"] = "SMART_MODE";
            try { _device.Dispense(37, "EUR", out rest); }
            finally { _device.Settings.MiscSettings["DISPENSINGMODE"] = "MIN_BILLS"; }

            Assert.AreEqual(0, rest);
            Assert.AreEqual(stock - 37, Stock());
        }

        [Test, Order(8)]
        public void RoutesAndLevels_AreKeptByTheDevice()
        {
            // Reject is 0; after the reopen, the 1-value hopper reads Overflow, its coin cannot be
            // denominated, and the max and min levels read back as Threshold.High and Low.
            _device.SetDenominationRoute(new[] { new CashRoute(new CashType("EUR", 1), CashUnitKind.Reject) });
            _device.SetDenominationMaxLevel(new[] { new CashLevel(new CashType("EUR", 200), 40) });
            _device.SetDenominationMinLevel(new[] { new CashLevel(new CashType("EUR", 200), 3) });
            Reopen();

            CashCount[] notDispensable;
            _device.Denominate(new[] { new CashCount(new CashType("EUR", 1), 1), new CashCount(new CashType("EUR", 2), 1) }, out notDispensable);
            CollectionAssert.AreEqual(new[] { 1, 0 }, notDispensable.Select(x => x.Count));
            Assert.AreEqual(CashUnitKind.Overflow, Unit("RE", 1).Route);
            Assert.AreEqual(CashUnitKind.CashIn, Unit("RE", 2).Route);
            Assert.AreEqual(40, Unit("RE", 200).Threshold.High);
            Assert.AreEqual(3, Unit("RE", 200).Threshold.Low);

            // Restores every route to Recyclable (which equals CashIn), so 1-value coins can be
            // paid out again.
            _device.SetDenominationRoute(Values.Select(v => new CashRoute(new CashType("EUR", v), CashUnitKind.Recyclable)).ToArray());
            _device.Denominate(new[] { new CashCount(new CashType("EUR", 1), 1) }, out notDispensable);
            Assert.AreEqual(0, notDispensable.Single().Count);
        }

        [Test, Order(9)]
        public void Reset_RestartsADeviceThatIsAccepting()
        {
            // Cash-in is left accepting, without CashInStart or CashInEnd, for Reset to interrupt.
            _device.CashIn(CashInMode.Immediate);

            _device.Reset();

            // The last completed operation other than None must be the Reset, and it must have
            // succeeded.
            var done = Events<Completed>().Select(x => x.Args).Last(x => x.OperationType != OperationType.None);
            Assert.AreEqual(OperationType.Reset, done.OperationType);
            Assert.AreEqual(ErrorCode.Success, done.ErrorCode);
            Assert.AreEqual(DeviceStatusCode.Normal, _device.DeviceStatus.Status);
        }

        [Test, Order(10)]
        public void FirmwareList_HasOneEntryPerModule()
        {
            var list = _device.GetFirmwareList();

            Assert.AreEqual(10, list.Length);
            Assert.IsTrue(list.All(x => x.Name.Length > 0 && x.CashUnitType == CashUnitType.COIN));
        }

        [Test, Order(11)]
        public void Empty_EmptiesOnlyTheGivenDenomination()
        {
            var before = Levels();

            // Only the 2-value hopper is emptied; the 1 and 200 hoppers keep their coins.
            _device.Empty(false, new[] { new CashType("EUR", 2) });

            Assert.AreEqual(0, Level(2));
            Assert.AreEqual(before[1], Level(1));
            Assert.AreEqual(before[200], Level(200));
        }

        [Test, Order(12)]
        public void EmptyToFloat_MovesWhatIsAboveTheFloatToTheCashbox()
        {
            var before = Levels();

            _device.Empty(true);

            foreach (var v in Values)
            {
                // Low is the float level. For example, 10 coins with Low 3 leaves 3 in the hopper
                // and shows 7 in the cashbox; 2 coins with Low 3 keeps both, and the cashbox shows
                // 0.
                int floatLevel = Unit("RE", v).Threshold.Low;
                Assert.AreEqual(Math.Min(before[v], floatLevel), Level(v), "value " + v);
                Assert.AreEqual(Math.Max(before[v] - floatLevel, 0), Box(v), "cashbox " + v);
            }
        }

        [Test, Order(13)]
        public void DispenseAmount_ReportsWhatAJammedHopperKeptBesidesWhatStockLacks()
        {
            // Assume marks the test inconclusive instead of failing when no 20s are left.
            Assume.That(Level(20), Is.GreaterThan(0));
            int stock = Stock(), rest;

            // The jam keeps one 20 in its hopper, so the rest is the 30 beyond the stock plus that
            // coin's 20.
            File.WriteAllText(_jams, "20");
            try { _device.Dispense(stock + 30, "EUR", out rest); }
            finally { File.Delete(_jams); }

            Assert.AreEqual(1, Level(20));
            Assert.AreEqual(30 + 20, rest);
        }

        [Test, Order(14)]
        public void DispenseAmount_ReportsTheRestWhenStockIsShort()
        {
            int stock = Stock(), rest;

            // With the jam file gone, the whole stock is paid and only the 30 remains.
            _device.Dispense(stock + 30, "EUR", out rest);

            Assert.AreEqual(30, rest);
            Assert.AreEqual(0, Stock());
        }

        [Test, Order(15)]
        public void ResetInventory_ClearsTheCashboxCounts()
        {
            Assume.That(Values.Sum(Box), Is.GreaterThan(0));

            // CounterReset leaves the cashbox counts as they were; ResetInventory, a member of the
            // coin device itself, clears them.
            _device.CounterReset();
            Assert.That(Values.Sum(Box), Is.GreaterThan(0), "CounterReset is not supported by the coin device");

            _device.ResetInventory();
            Assert.AreEqual(0, Values.Sum(Box));
        }
    }
}
