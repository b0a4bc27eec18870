/*
 * Tests SCRDriver over EBDS against a private Simulator started in a fresh temporary folder.
 * DriverFixture subscribes to the driver's static events, has the driver discover the device over
 * the simulator's link, and starts polling before setup and note loading; teardown reverses these
 * steps. Events and statuses are raised off the test thread, so they are recorded under locks.
 * SCRDriverTests share one fixture, so each test first waits for the simulator to go idle and
 * clears the events, and most tests compare levels before and after rather than absolute values.
 * CommunicationLossTests gets its own fixture because it silences the simulator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BRITEVEX.dotnet.device;
using NUnit.Framework;
using SCRLib;
using SCRLib.classes;

namespace EBDSProtocol.Tests
{
    /// <summary>SCRDriver over EBDS against a simulator of its own (fresh note table on every run).</summary>
    public abstract class DriverFixture
    {
        protected Simulator Sim;
        protected SCRDriver Driver;
        protected readonly List<(EventCode Code, object Data)> Events = new List<(EventCode, object)>();
        protected readonly List<(StatusCode Code, bool Online)> Statuses = new List<(StatusCode, bool)>();

        [OneTimeSetUp]
        public void OpenDevice()
        {
            // A unique folder gives every fixture a fresh simulator and a fresh driver data folder
            // under it.
            var dir = Path.Combine(Path.GetTempPath(), "scr-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Sim = Simulator.StartPrivate(dir);
            // The events are static, so they are subscribed before the driver exists to catch
            // discovery-time events, and removed in CloseDevice so later fixtures do not keep
            // these handlers.
            SCRDriver.IntermediateOccuredEvent += OnEvent;
            SCRDriver.StatusOccuredEvent += OnStatus;
            Driver = new SCRDriver(Path.Combine(dir, "data"));
            Assert.That(Driver.DeviceDiscovery(Sim.Link, true), Is.True);
            // Polling starts before SetupDevice and UpdateNoteDatas, and discovery must have
            // returned true first.
            Driver.StartPolling();
            Driver.SetupDevice();
            Driver.UpdateNoteDatas();
        }

        [OneTimeTearDown]
        public void CloseDevice()
        {
            // The driver is closed while the simulator still runs; the handlers are removed last.
            Driver.Close();
            Sim.Dispose();
            SCRDriver.IntermediateOccuredEvent -= OnEvent;
            SCRDriver.StatusOccuredEvent -= OnStatus;
        }

        private void OnEvent(EventCode code, object data)
        {
            lock (Events) Events.Add((code, data));
        }

        private void OnStatus(StatusCode code, object data, bool online)
        {
            lock (Statuses) Statuses.Add((code, online));
        }

        protected int Count(EventCode code)
        {
            lock (Events) return Events.Count(e => e.Code == code);
        }

        /// <summary>
        /// Counts all events of that code since the last clear, so a count of 2 also includes
        /// earlier ones.
        /// </summary>
        protected void WaitFor(EventCode code, int count = 1) => Simulator.WaitUntil(() => Count(code) >= count, code.ToString());

        /// <summary>
        /// Single throws if the table has no note of that value or more than one.
        /// </summary>
        protected NoteData Note(int value) => Driver.NoteTable.Single(n => n.Value == value);

        /// <summary>
        /// Values are in minor units: 5000 is the note shown as "50 EUR".
        /// </summary>
        protected static CashLevel Level(int value, int level) => new CashLevel(new CashType("EUR", value), level, null);
    }

    public class SCRDriverTests : DriverFixture
    {
        [SetUp]
        public void ClearEvents()
        {
            // Waiting for idle before clearing keeps events from an earlier test's movements out
            // of this test's list.
            Sim.WaitIdle();
            lock (Events) Events.Clear();
        }

        [Test]
        public void Open_ReadsIdentificationAndNoteTable()
        {
            Assert.That(Driver.GetDeviceType(), Is.EqualTo("SCR-SIM"));
            Assert.That(Driver.GetSerialNumber(), Is.EqualTo("SIM00000001"));
            Assert.That(Driver.IsOnline(), Is.True);
            Assert.That(Driver.NoteTable.Select(n => n.Value), Is.EqualTo(new[] { 500, 1000, 2000, 5000, 10000, 20000, 50000 }));
            Assert.That(Driver.NoteTable.Select(n => n.ISOCode).Distinct(), Is.EqualTo(new[] { "EUR" }));
            // Simulator channels are 1-based in table order, so channel 2 is the 1000 note.
            Assert.That(Note(1000).Level, Is.EqualTo(Sim.Level(2)));
            // first run: the recycling notes get the device capacity as their maximum
            Assert.That(Note(500).MaxLevel, Is.EqualTo(60));
        }

        [Test]
        public void InsertedNote_IsStackedToRecycler()
        {
            int level = Note(500).Level, simLevel = Sim.Level(1);
            Driver.DeviceEnable();
            Sim.Insert(1);
            WaitFor(EventCode.ESCROW_TO_RECYCLER);
            Assert.That(Note(500).Level, Is.EqualTo(level + 1));
            Assert.That(Sim.Level(1), Is.EqualTo(simLevel + 1));
        }

        [Test]
        public void NoteNotRecycled_GoesToCashbox_AndReachedMaxLevelToo()
        {
            int cashbox = Note(20000).Cashbox;
            Driver.DeviceEnable();
            Sim.Insert(6);
            WaitFor(EventCode.ESCROW_TO_CASHBOX);
            Assert.That(Note(20000).Cashbox, Is.EqualTo(cashbox + 1));
            Assert.That(Sim.Cashbox(6), Is.EqualTo(Note(20000).Cashbox));

            // a recycling note at its maximum level goes to the cashbox as well
            Driver.SetMinLevel(new[] { Level(500, 0) });
            Driver.SetMaxLevel(new[] { Level(500, Note(500).Level) });
            int level = Sim.Level(1);
            Sim.Insert(1);
            WaitFor(EventCode.ESCROW_TO_CASHBOX, 2);
            Assert.That(Sim.Level(1), Is.EqualTo(level));
            // Expects exactly one 500 note in the cashbox, the note inserted just above.
            Assert.That(Note(500).Cashbox, Is.EqualTo(1));
            Driver.SetMaxLevel(new[] { Level(500, 0) });
        }

        [Test]
        public void RefillMode_ReturnsNoteThatIsNotRecycled()
        {
            int cashbox = Sim.Cashbox(4);
            // The true argument enables refill mode; channel 4 (5000) is not recycled, so it must
            // come back as REJECT_FULL with "50 EUR" and never reach the cashbox.
            Driver.DeviceEnable(true);
            Sim.Insert(4);
            WaitFor(EventCode.REJECT_FULL);
            Driver.Reset();
            lock (Events) Assert.That(Events.First(e => e.Code == EventCode.REJECT_FULL).Data, Is.EqualTo("50 EUR"));
            Sim.WaitIdle();
            Assert.That(Sim.Cashbox(4), Is.EqualTo(cashbox));
            Assert.That(Count(EventCode.ESCROW_TO_CASHBOX) + Count(EventCode.ESCROW_TO_RECYCLER), Is.Zero);
        }

        [Test]
        public void Route_RecyclesAndInhibits()
        {
            // 2000 is routed to the recycler and 10000 gets the default kind, which must inhibit
            // it. Bit 0x04 is bit 2, the third channel, 2000.
            Assert.That(Driver.SetDenominationRoute(new[]
            {
                new CashRoute(new CashType("EUR", 2000), CashUnitKind.REC),
                new CashRoute(new CashType("EUR", 10000), default(CashUnitKind)),
            }), Is.True);
            Assert.That((int)Sim.State["recycling"] & 0x04, Is.EqualTo(0x04));
            Assert.That(Note(10000).IsInhibit, Is.True);

            Driver.DeviceEnable();
            // Channel 5 (10000) is inhibited and rejected, so its cashbox stays 0. Channel 3 is
            // recycled, so on a fresh run both counts reach 1.
            Sim.Insert(5);
            WaitFor(EventCode.REJECT_UNKNOWN);
            Sim.Insert(3);
            WaitFor(EventCode.ESCROW_TO_RECYCLER);
            Assert.That(Sim.Cashbox(5), Is.Zero);
            Assert.That(Note(2000).Level, Is.EqualTo(Sim.Level(3)).And.EqualTo(1));
        }

        [Test]
        public void Dispense_PaysNotesFromRecycler()
        {
            int level = Note(1000).Level;
            Assert.That(Driver.DispenseBills(1000, 2), Is.True);
            WaitFor(EventCode.RECYCLER_TO_CUSTOMER, 2);
            Sim.WaitIdle();
            // Index 1 of the movement summary is the second channel, the 1000 note.
            Assert.That(Driver.GetLastCashMovementSummartReport().recyclerNoteValueCount[1], Is.EqualTo(2));
            Assert.That(Note(1000).Level, Is.EqualTo(level - 2));
            Assert.That(Sim.Level(2), Is.EqualTo(level - 2));
        }

        [Test]
        public void Float_MovesNotesToCashbox()
        {
            int level = Note(1000).Level, cashbox = Note(1000).Cashbox;
            Assert.That(Driver.FloatBills(1000, 3), Is.True);
            WaitFor(EventCode.RECYCLER_TO_CASHBOX, 3);
            Assert.That(Note(1000).Level, Is.EqualTo(level - 3));
            Assert.That(Note(1000).Cashbox, Is.EqualTo(cashbox + 3));
            Assert.That(Sim.Cashbox(2), Is.EqualTo(cashbox + 3));
        }

        [Test]
        public void MinAndMaxLevel_Rules()
        {
            // Capacity is 60, so 61 is refused. Setting 10 is expected to fall below the current
            // minimum, and 50000 does not recycle. After max 40, a minimum of 41 is refused and 20
            // is accepted, and FloatLevel holds the minimum.
            Assert.Throws<ArgumentException>(() => Driver.SetMaxLevel(new[] { Level(1000, 61) }), "above capacity");
            Assert.Throws<ArgumentException>(() => Driver.SetMaxLevel(new[] { Level(1000, 10) }), "below the minimum");
            Assert.Throws<ArgumentException>(() => Driver.SetMaxLevel(new[] { Level(50000, 40) }), "not recycling");
            Driver.SetMaxLevel(new[] { Level(1000, 40) });
            Assert.Throws<ArgumentException>(() => Driver.SetMinLevel(new[] { Level(1000, 41) }), "above the maximum");
            Assert.Throws<ArgumentException>(() => Driver.SetMinLevel(new[] { Level(50000, 1) }), "not recycling");
            Driver.SetMinLevel(new[] { Level(1000, 20) });
            Assert.That((Note(1000).FloatLevel, Note(1000).MaxLevel), Is.EqualTo((20, 40)));
        }
    }

    /// <summary>Parts of the library that need no device.</summary>
    public class HelperTests
    {
        /// <summary>
        /// With sequential layout the string pointer fills the first IntPtr.Size bytes, so Id is
        /// read at that offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Named
        {
            [MarshalAs(UnmanagedType.LPStr)] public string Name;
            public int Id;
        }

        [Test]
        public void StructureWithString_IsSerializedOnFreshMemory()
        {
            // the second call gets reused memory: nothing in it may be freed as an old string
            for (int i = 0; i < 2; i++)
                Assert.That(BitConverter.ToInt32(SCRLib.Helpers.StructureToByteArray(new Named { Name = "x", Id = 7 }), IntPtr.Size), Is.EqualTo(7));
        }

        [Test]
        public void NoteClone_KeepsRouteAndFull()
        {
            // Clone must copy Route and Full as well.
            var clone = (NoteData)new NoteData { Route = CashUnitKind.BNA, Full = 3 }.Clone();
            Assert.That((clone.Route, clone.Full), Is.EqualTo((CashUnitKind.BNA, 3)));
        }

        /// <summary>
        /// A driver built with no path must still load a table of seven notes.
        /// </summary>
        [Test]
        public void Driver_WithDefaultPath_HasTheDefaultTable() => Assert.That(new SCRDriver().NoteTable.Count, Is.EqualTo(7));
    }

    public class CommunicationLossTests : DriverFixture
    {
        [Test]
        public void DeviceSilent_IsReportedAsCommunicationError()
        {
            Assert.That(Driver.IsOnline(), Is.True);
            // After "off" the simulator stops answering; a COMMUNICATION_ERROR with online false
            // must be raised, and IsOnline must turn false.
            Sim.Send("off");
            Simulator.WaitUntil(() => { lock (Statuses) return Statuses.Any(s => s.Code == StatusCode.COMMUNICATION_ERROR && !s.Online); }, "COMMUNICATION_ERROR");
            Assert.That(Driver.IsOnline(), Is.False);
        }
    }
}
