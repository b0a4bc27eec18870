/*
 * Tests the CLS coin driver under NUnit. One-time setup opens a CLSdriver on a temporary store and
 * records every PollingOccuredEvent payload. Most tests poll from their own thread through Polled
 * while a blocking driver call runs on a pool task; the polling-thread tests start a CLSManager
 * and stop it in finally. P/Invoke calls into CLSAPI.dll and HIDUSB.dll set hopper inventory, the
 * online mask and refused inhibit-mask writes. Events are cleared before each test, so assertions
 * see only that test's events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BRITEVEX.dotnet.device;
using BRITEVEX.dotnet.device.Configuration;
using CLS.dotnet.driver;
using Fennerex.Components.Diagnostics;
using NUnit.Framework;

namespace CLS.Tests
{
    /// <summary>
    /// The coin driver (CLSdriver) and its polling thread (CLSManager) on the stand-in, mostly polled
    /// by the tests themselves. It runs before CoinDeviceTests, whose device keeps polling after its
    /// last test, and leaves the stand-in's hoppers, levels and routes as it found them.
    /// </summary>
    [TestFixture, Order(1)]
    public class CoinDriverTests
    {
        /// <summary>
        /// Shared by every test and passed by ref to the CLSManager of the polling-thread tests.
        /// </summary>
        private CLSdriver _driver;
        /// <summary>
        /// _coins lies in the build folder and exists only while Insert runs CashIn; _store is a
        /// temp folder unique to this run, given to the driver and deleted at teardown.
        /// </summary>
        private string _coins, _store;
        /// <summary>
        /// Filled by the event handler, which may run on a manager's thread, and read by Events;
        /// both lock the list itself.
        /// </summary>
        private readonly List<object> _events = new List<object>();

        [DllImport("CLSAPI.dll")] private static extern int setHopperInventory(byte hopper, ushort coins);
        [DllImport("CLSAPI.dll")] private static extern void standinSetOnline(byte mask);
        [DllImport("HIDUSB.dll")] private static extern void standinRefuseInhibitMask(int writes);

        [OneTimeSetUp]
        public void OpenDriver()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            _coins = Path.Combine(AppContext.BaseDirectory, "cls_coins.txt");
            _store = Path.Combine(Path.GetTempPath(), "cls-driver-tests-" + Guid.NewGuid().ToString("N"));
            _driver = new CLSdriver(_store) { Settings = new DeviceSettings { HasCashbox = true } };
            _driver.PollingOccuredEvent += e => { lock (_events) _events.Add(e); };
            Assert.AreEqual(CLS_eventCode.RET_SUCCESS, _driver.Open());
            Assert.AreEqual(CLS_eventCode.RET_SUCCESS, _driver.UpdateUnitData());
            // These setup polls run before any ClearEvents, so their events reach no test.
            for (int i = 0; i < 3; i++) _driver.Poll();
        }

        [OneTimeTearDown]
        public void CloseDriver()
        {
            standinSetOnline(0xFF);
            // Runs while the driver is still open; Close comes only after all three restorations.
            _driver.SetDenominationRoute(new CashRoute[0]);
            for (byte hopper = 1; hopper <= 8; hopper++) setHopperInventory(hopper, 20);
            _driver.Close();
            Directory.Delete(_store, true);
        }

        [SetUp]
        public void ClearEvents()
        {
            lock (_events) _events.Clear();
        }

        private List<T> Events<T>()
        {
            lock (_events) return _events.OfType<T>().ToList();
        }

        /// <summary>Runs a driver call that waits for the device while this thread polls.</summary>
        private T Polled<T>(Func<T> call)
        {
            // Polls once each time a 5 ms wait ends with the call unfinished. There is no time
            // limit, and a failed call rethrows from Result as an AggregateException.
            var task = Task.Run(call);
            while (!task.Wait(5)) _driver.Poll();
            return task.Result;
        }

        private void Insert(string coins)
        {
            File.WriteAllText(_coins, coins);
            // The coins file is deleted even when CashIn throws or returns false, and always
            // before CashInEnd runs.
            try { Assert.IsTrue(Polled(() => _driver.CashIn())); }
            finally { File.Delete(_coins); }
            Assert.IsTrue(Polled(() => _driver.CashInEnd()));
        }

        private sealed class Hook : LogListener
        {
            public Action<string> OnLine;
            /// <summary>
            /// OnLine must be set before the hook is registered, or each written line throws
            /// NullReferenceException.
            /// </summary>
            public override void Write(string line, bool flush) => OnLine(line);
        }

        [Test]
        public void CashInEnd_WhenNotAccepting_ReportsAnError()
        {
            // With no cash-in open the call still returns true; the failure shows only as exactly
            // one EndCashin event carrying DEVICE_ERROR.
            Assert.IsTrue(Polled(() => _driver.CashInEnd()));

            Assert.AreEqual(ErrorCode.DEVICE_ERROR, Events<OperationEventArgs>().Single(x => x.OperationType == OperationType.EndCashin).ErrorCode);
        }

        [Test]
        public void PollingThread_StopsUnstartedAndSuspendsWhileSleeping()
        {
            var manager = new CLSManager(ref _driver);
            // Stop before any Start must not throw, and Start must still work after it.
            manager.Stop();
            manager.Start();
            try
            {
                Thread.Sleep(700);
                manager.Suspend();
                // The count is taken after Suspend; the Close and Open below add no status event
                // within 500 ms only if the thread has stopped polling.
                int seen = Events<StatusChangedEventArgs>().Count;
                _driver.Close();
                _driver.Open();
                Thread.Sleep(500);
                Assert.AreEqual(seen, Events<StatusChangedEventArgs>().Count);

                manager.Start();
                Thread.Sleep(500);
                Assert.Greater(Events<StatusChangedEventArgs>().Count, seen);
            }
            finally
            {
                manager.Stop();
            }
        }

        [Test]
        public void RouteChange_WhilePollSettlesAPayout_DoesNotDeadlock()
        {
            var manager = new CLSManager(ref _driver);
            Task route = null;
            bool paying = false;
            // The route change starts while the poll thread handles the READY that ends the payout.
            var hook = new Hook { OnLine = line =>
            {
                if (line.Contains("Device CLS status: CLS_ST_DISPENSE")) paying = true;
                else if (paying && route == null && line.Contains("Device CLS status: CLS_ST_READY"))
                {
                    // Only the first READY after a DISPENSE line starts the change; the 300 ms
                    // sleep holds the logging thread so the change runs while that READY is still
                    // being handled.
                    route = Task.Run(() => _driver.SetDenominationRoute(new CashRoute[0]));
                    Thread.Sleep(300);
                }
            } };
            lock (Logger.Listeners) Logger.Listeners.Add(hook);
            manager.Start();
            try
            {
                var payout = Task.Run(() => _driver.Dispense(new[] { 1 }, new[] { 1 }));

                // A deadlock shows as a false Wait after 10 s; if no READY followed a DISPENSE,
                // route stays null and route.Wait throws.
                Assert.IsTrue(payout.Wait(10000));
                Assert.IsTrue(route.Wait(10000));
            }
            finally
            {
                lock (Logger.Listeners) Logger.Listeners.Remove(hook);
                manager.Stop();
            }
        }

        [Test]
        public void InhibitMaskRefused_LeavesTheApiOpen()
        {
            // Assert.Throws<Exception> passes only for an exception of exactly type Exception, not
            // a subclass.
            standinRefuseInhibitMask(1);

            Assert.Throws<Exception>(() => _driver.SetDenominationRoute(new CashRoute[0]));
            Assert.AreEqual(CLS_eventCode.RET_SUCCESS, _driver.UpdateUnitData());
        }

        [Test]
        public void OfflineHopper_IsLeftOutOfUnitDataPayoutsAndCoinsIn()
        {
            // 0xFE differs from the 0xFF restored in finally and at teardown only in its lowest
            // bit.
            standinSetOnline(0xFE);
            try
            {
                Assert.AreEqual(CLS_eventCode.RET_SUCCESS, _driver.UpdateUnitData());
                Assert.AreEqual(1, _driver.Denominate(1));
                Assert.AreEqual(1, Polled(() => _driver.CustomDispense(3)));

                // Its coins are rejected; back online before the driver reads it again, it takes them.
                Insert("1");
                var reject = Events<OperationEventArgs>().Single(x => x.IntermediateEvent == IntermediateEvent.ChunkInfo);
                Assert.AreEqual((ErrorCode)CashInDeviceEvents.Notsorted, reject.ErrorCode);
                standinSetOnline(0xFF);
                // Events are not cleared between the two inserts, so Single on CashOrder asserts
                // the first insert made none and the second exactly one.
                Insert("1");
                Assert.AreEqual(1, Events<CashOrder>().Single().Denomination.Amount);
            }
            finally
            {
                // Restores the mask even when an assertion fails before the restore above.
                standinSetOnline(0xFF);
            }
        }

        [Test]
        public void EmptyToFloat_MovesMoreThan255CoinsOfAHopper()
        {
            setHopperInventory(1, 300);
            for (int i = 0; i < 3; i++) _driver.Poll();

            // EmptyToFloat returns nothing, so the lambda returns 0 to fit Polled<T>.
            Polled(() => { _driver.EmptyToFloat(); return 0; });

            _driver.UpdateUnitData();
            var hopper = _driver.HopperDatas.Single(x => x.Value == 1);
            Assert.AreEqual(hopper.FloatLevel, hopper.Level);
        }
    }
}
