/*
 * Checks the note recycler driver against a shared simulator, with one device opened for the whole
 * fixture and tests run in a fixed order. Each test builds on the note counts the earlier ones
 * left behind. Device events are gathered into a list under a lock, and that list is cleared
 * before each test. The last test disposes the device, and teardown then calls Close and Dispose
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BRITEVEX.dotnet.device;
using BRITEVEX.dotnet.device.Configuration;
using EBDSProtocol.Tests;
using NUnit.Framework;

namespace RALTAVIK.Tests
{
    /// <summary>The note recycler's SingleDevice on the shared simulator at /dev/RALTAVIK (stubs/ebds/setup.sh).</summary>
    public class DeviceTests
    {
        private Simulator _sim;
        private RALTAVIK.dotnet.driver.Device _device;
        /// <summary>
        /// The device's event handler adds to this list while tests read and clear it, so every
        /// access goes through lock(_events).
        /// </summary>
        private readonly List<OperationEventArgs> _events = new List<OperationEventArgs>();

        [OneTimeSetUp]
        public void Open()
        {
            _sim = Simulator.Shared();
            var settings = new DeviceSettings();
            // A fresh temporary path per run keeps persisted state from one run out of the next.
            settings.MiscSettings["persistence_path"] = Path.Combine(Path.GetTempPath(), "raltavik-tests-" + Guid.NewGuid().ToString("N"));
            _device = new RALTAVIK.dotnet.driver.Device(CashUnitType.Note, settings);
            _device.IntermediateOccuredEvent += (e, t) => { lock (_events) _events.Add(e); };
            _device.Open();
            // open ends with the note table read from the device
            Simulator.WaitUntil(() => _device.IsOpened && _device.CashUnits?.All(u => u.Currency.CurrencyCode == "EUR") == true, "device open", 30000);
        }

        [OneTimeTearDown]
        public void Close()
        {
            _device.Close();
            _device.Dispose();
        }

        [SetUp]
        public void Clear()
        {
            // Waiting for the simulator to go idle before clearing keeps events from the previous
            // test's last actions out of this test's counts.
            _sim.WaitIdle();
            lock (_events) _events.Clear();
        }

        private int Events(IntermediateEvent kind)
        {
            lock (_events) return _events.Count(e => e.IntermediateEvent == kind);
        }

        /// <summary>
        /// Single throws if no unit, or more than one unit, has this name.
        /// </summary>
        private int Count(string name) => _device.CashUnits.Single(u => u.Name == name).FloatLevel;

        private static CashType Eur(int value) => new CashType("EUR", value);

        [Test, Order(1)]
        public void Open_IdentifiesDevice()
        {
            Assert.That(_device.Identification.Type, Is.EqualTo("SCR-SIM"));
            Assert.That(_device.Identification.Serial, Is.EqualTo("SIM00000001"));
        }

        [Test, Order(2)]
        public void CashUnits_RecyclerAndCashboxPerChannel()
        {
            var units = _device.CashUnits;
            // Seven channels with a recycler and a cashbox each give 14 names, RE1 to RE7 and CB1
            // to CB7.
            Assert.That(units.Select(u => u.Name), Is.EquivalentTo(Enumerable.Range(1, 7).SelectMany(c => new[] { "RE" + c, "CB" + c })));
            Assert.That(Count("RE1"), Is.EqualTo(_sim.Level(1)).And.EqualTo(10));
            Assert.That(units.Single(u => u.Name == "RE2").Route, Is.EqualTo(CashUnitKind.Recycler));
            Assert.That(units.Single(u => u.Name == "RE3").Route, Is.EqualTo(CashUnitKind.UnsortedCashbox));
            Assert.That(units.Where(u => u.Name.StartsWith("CB")).Sum(u => u.FloatLevel), Is.Zero);
        }

        [Test, Order(3)]
        public void CashIn_TwoNotes()
        {
            int re1 = Count("RE1"), cb5 = Count("CB5");
            _device.CashIn();
            // One note goes into channel 1 and one into channel 5: the first lands in recycler
            // RE1, the second in cashbox CB5.
            _sim.Insert(1, 5);
            Simulator.WaitUntil(() => Events(IntermediateEvent.NOTE_INSERTED) == 2, "two NOTE_INSERTED");
            _device.CashInEnd();
            lock (_events) Assert.That(_events.All(e => e.IntermediateEvent != IntermediateEvent.NOTE_INSERTED || e.OperationType == OperationType.CASH_IN));
            Assert.That((Count("RE1"), Count("CB5")), Is.EqualTo((re1 + 1, cb5 + 1)));
            Assert.That((_sim.Level(1), _sim.Cashbox(5)), Is.EqualTo((re1 + 1, cb5 + 1)));
        }

        [Test, Order(4)]
        public void CashIn_RefusedByInhibit()
        {
            // Sending the channel 4 denomination to Reject makes the inserted note come back as
            // NOTE_REJECTED, with no NOTE_INSERTED and nothing in the cashbox.
            _device.SetDenominationRoute(new[] { new CashRoute(Eur(5000), CashUnitKind.Reject) });
            _device.CashIn();
            _sim.Insert(4);
            Simulator.WaitUntil(() => Events(IntermediateEvent.NOTE_REJECTED) == 1, "NOTE_REJECTED");
            _device.Cancel();
            Assert.That(Events(IntermediateEvent.NOTE_INSERTED), Is.Zero);
            Assert.That(_sim.Cashbox(4), Is.Zero);
        }

        [Test, Order(5)]
        public void Dispense_ByCountsAndByAmount()
        {
            int re1 = Count("RE1"), re2 = Count("RE2");
            _device.Dispense(new[] { new CashCount(Eur(1000), 2) }, out var notDispensed);
            Assert.That(notDispensed.Single().Count, Is.Zero);
            Assert.That(Count("RE2"), Is.EqualTo(re2 - 2));

            // Worked case: 1700 is paid as one 1000 from RE2 and one 500 from RE1, and the 200
            // left over is returned in rest.
            _device.Dispense(1700, "EUR", out int rest);
            Assert.That(rest, Is.EqualTo(200));
            Assert.That((Count("RE1"), Count("RE2")), Is.EqualTo((re1 - 1, re2 - 3)));
            Assert.That((_sim.Level(1), _sim.Level(2)), Is.EqualTo((re1 - 1, re2 - 3)));

            // more than the recycler holds: it pays what it has, the rest is reported
            _device.Dispense(new[] { new CashCount(Eur(500), re1 + 1) }, out notDispensed);
            Assert.That(notDispensed.Single().Count, Is.EqualTo(2));
            Assert.That(_sim.Level(1), Is.Zero);
        }

        [Test, Order(6)]
        public void Denominate_ReportsWhatTheRecyclerLacks()
        {
            int re2 = Count("RE2");
            // RE2 is 3 notes short, and 2000 sits in RE3, which is still routed to the unsorted
            // cashbox, so that note is reported as lacking too.
            _device.Denominate(new[] { new CashCount(Eur(1000), re2 + 3), new CashCount(Eur(2000), 1) }, out var lacking);
            Assert.That(lacking.Select(c => (c.Denomination.Value, c.Count)), Is.EqualTo(new[] { (1000, 3), (2000, 1) }));
        }

        [Test, Order(7)]
        public void RouteAndLevels()
        {
            _device.SetDenominationRoute(new[] { new CashRoute(Eur(2000), CashUnitKind.Recycler) });
            Assert.That(_device.CashUnits.Single(u => u.Name == "RE3").Route, Is.EqualTo(CashUnitKind.Recycler));
            // Routing 2000 to the recycler sets bit 0x04 in the simulator's recycling state, the
            // bit this test ties to RE3.
            Assert.That((int)_sim.State["recycling"] & 0x04, Is.EqualTo(0x04));
            // A maximum level of 61 is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => _device.SetDenominationMaxLevel(new[] { new CashLevel(Eur(1000), 61, null) }));
            _device.SetDenominationMinLevel(new[] { new CashLevel(Eur(1000), 5, null) });
            Assert.That(_device.CashUnits.Single(u => u.Name == "RE2").Min, Is.EqualTo(5));
        }

        [Test, Order(8)]
        public void FirmwareList()
        {
            var firmware = _device.GetFirmwareList().ToDictionary(f => f.Name, f => f.Version);
            Assert.That(firmware["DEVICE"], Is.EqualTo("SCR-SIM"));
            Assert.That(firmware["APPLICATION_SW_NUMBER"], Is.EqualTo("APP-1.00"));
            Assert.That(firmware.Count, Is.EqualTo(6));
        }

        [Test, Order(9)]
        public void Empty_ThenCounterReset()
        {
            int re2 = Count("RE2"), cb2 = Count("CB2");
            // If earlier dispenses already emptied RE2, the test ends as inconclusive instead of
            // failing.
            Assume.That(re2, Is.GreaterThan(0));
            _device.Empty(false, null);
            _sim.WaitIdle();
            // Emptying finishes asynchronously, so the count is polled until RE2 reaches zero.
            Simulator.WaitUntil(() => Count("RE2") == 0, "recycler emptied");
            Assert.That(_sim.Level(2), Is.Zero);
            Assert.That(Count("CB2"), Is.EqualTo(cb2 + re2).And.EqualTo(_sim.Cashbox(2)));

            // CounterReset(null) sets every cashbox count back to zero.
            _device.CounterReset(null);
            Assert.That(_device.CashUnits.Where(u => u.Name.StartsWith("CB")).Sum(u => u.FloatLevel), Is.Zero);
        }

        [Test, Order(10)]
        public void Dispose_WithoutClose_EndsTheDeviceThread()
        {
            // The worker thread is read by reflection from the private field _threadDevice, so
            // renaming that field breaks this test.
            var worker = (Thread)_device.GetType().GetField("_threadDevice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_device);
            _device.Dispose();
            // Join returning true means the device thread ended within five seconds of Dispose.
            Assert.That(worker.Join(5000), Is.True);
            Assert.That(_device.IsOpened, Is.False);
        }
    }
}
