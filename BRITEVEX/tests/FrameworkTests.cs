/*
 * Exercises the shared framework pieces: the optimized dispense split and its merge into cash
 * counts, the de-duplicating part list and how it prints, loading the JSON configuration, and file
 * storage of a collection. Each test builds its own inputs and deletes any file or folder it
 * creates, even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRITEVEX.dotnet.device;
using BRITEVEX.dotnet.device.Configuration;
using Helpers.DispenseAlgorithmHelper;
using Helpers.Storage;
using NUnit.Framework;

namespace BRITEVEX.Tests
{
    [TestFixture]
    public class FrameworkTests
    {
        /// <summary>
        /// Builds a unit whose single DenominationItem holds count pieces; the route defaults to
        /// CashIn, the unit is physical, the currency is EUR and all thresholds are zero.
        /// </summary>
        private static CashUnit Unit(string name, int value, int count, CashUnitKind route = CashUnitKind.CashIn, bool physical = true, string currency = "EUR") => new CashUnit
        {
            Name = name,
            Currency = new Currency(currency, 0),
            Denomination = new Denomination(value, 0, new[] { new DenominationItem(count, 0) }),
            IsPhysical = physical,
            Route = route,
            Threshold = new Threshold(0, 0, 0, 0),
        };

        [Test]
        public void ToOptimizedFindsAnExactSplitWhereLargestFirstFails()
        {
            // Largest-first would take the 50 and then be left with 10 that the 20s cannot pay,
            // but three 20s pay 60 exactly. The three 10-value units are non-physical, routed to
            // Cashbox or in CHF; if any of them were used, 50+10 would also pay, so the single RE2
            // level shows that all three are excluded.
            var units = new[]
            {
                Unit("RE1", 50, 1), Unit("RE2", 20, 3),
                Unit("CB1", 10, 9, CashUnitKind.CashOut, physical: false),
                Unit("RE3", 10, 9, CashUnitKind.Cashbox),
                Unit("RE4", 10, 9, currency: "CHF"),
            };
            var levels = DispenseAlgorithmHelper.ToOptimized(units, 60, "EUR", out var notDispensable).ToList();

            Assert.AreEqual(0, notDispensable);
            Assert.AreEqual(1, levels.Count);
            Assert.AreEqual(("RE2", 20, 3), (levels[0].UnitName, levels[0].Denomination.Value, levels[0].Level));
        }

        [Test]
        public void ToOptimizedPaysWithinStockAcrossUnitsAndReturnsTheRest()
        {
            // RE3 holds no coins and RE4 is routed None, so only the two 20s count: 55 − 40 leaves
            // 15 not dispensable.
            var units = new[] { Unit("RE1", 20, 1), Unit("RE2", 20, 1), Unit("RE3", 5, 0), Unit("RE4", 100, 4, CashUnitKind.None) };
            var levels = DispenseAlgorithmHelper.ToOptimized(units, 55, "EUR", out var notDispensable).ToList();

            Assert.AreEqual(15, notDispensable);
            Assert.AreEqual(new[] { "RE1", "RE2" }, levels.Select(x => x.UnitName));
            // The two levels of value 20, one piece each, merge into one count of 20 × 2.
            var counts = DispenseAlgorithmHelper.ToCashCount(levels).ToList();
            Assert.AreEqual(1, counts.Count);
            Assert.AreEqual((20, 2), (counts[0].Denomination.Value, counts[0].Count));
        }

        [Test]
        public void DevicePartsAreKeptOncePerCodeAndTypeAndPrintedWithTheUnitPrefix()
        {
            var status = new DeviceStatus();
            var list = status.DevicePartStatusList;
            // The second CLOSED/COIN add replaces the first, so one COIN_CLOSED entry remains with
            // status OK; CLOSED/Note is a separate key.
            list.Add(new DevicePart("CLOSED", "ERROR", true, CashUnitType.COIN));
            list.Add(new DevicePart("CLOSED", "OK", false, CashUnitType.COIN));
            list.Add(new DevicePart("CLOSED", "ERROR", true, CashUnitType.Note));
            // The severity constructor marks a Cashbox part as in error, and Banknote prints with
            // the NOTE prefix.
            list.Add(new DevicePart(DevicePartType.Cashbox, "JAM", "ERROR", CashUnitType.Banknote, "MAIN", null));
            list.Add(new DevicePart("FRONT_DOOR", "OPEN", true, CashUnitType.NA));

            Assert.AreEqual(new[] { "COIN_CLOSED:OK", "NOTE_CLOSED:ERROR", "NOTE_JAM:ERROR", "NA_FRONT_DOOR:OPEN" }, list.Select(x => x + ":" + x.Status));
            Assert.IsTrue(list.Single(x => x.Code == "JAM").InError);

            Assert.IsTrue(list.Remove("CLOSED", CashUnitType.Note));
            Assert.IsFalse(list.Remove("CLOSED", CashUnitType.Note));
            // Change has the same value as Banknote, so this removes the JAM entry.
            list.RemoveAllCashType(CashUnitType.Change);
            Assert.AreEqual(new[] { "COIN_CLOSED", "NA_FRONT_DOOR" }, list.Select(x => x.ToString()));
        }

        [Test]
        public void ConfigurationIsKeyedByCashUnitTypeNameWithSettingsNeverNull()
        {
            var path = Path.GetTempFileName();
            try
            {
                // The "Note" entry is an empty object: HasCashbox stays false and MiscSettings
                // keeps its initial empty dictionary. The keys match CashUnitType names through
                // ToString.
                File.WriteAllText(path, "{\"COIN\":{\"HasCashbox\":true,\"MiscSettings\":{\"persistence_path\":\"/var/x\"}},\"Note\":{}}");
                var config = ConfigurationManager.Load(path);

                Assert.IsTrue(config[CashUnitType.COIN.ToString()].HasCashbox);
                Assert.AreEqual("/var/x", config["COIN"].MiscSettings["persistence_path"]);
                Assert.IsFalse(config["Note"].HasCashbox);
                Assert.IsEmpty(config["Note"].MiscSettings);
            }
            finally
            {
                File.Delete(path);
            }
            // A relative name that is missing from the working folder is resolved under
            // AppContext.BaseDirectory.
            Assert.DoesNotThrow(() => ConfigurationManager.Load("config.json"), "config.json is copied beside the library");
        }

        [Test]
        public void StorageHasNoCollectionUntilSavedAndSaveCreatesTheFolder()
        {
            // A fresh folder plus a "sub" level that does not exist yet, so Save has to create the
            // directories.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var file = Path.Combine(folder, "sub", "list");
            try
            {
                var storage = new StorageOf<CashCount>();
                storage.Load(file);
                // Loading a file that does not exist leaves Collection null rather than empty.
                Assert.IsNull(storage.Collection);

                // Save takes no path; it writes to the file named in the earlier Load.
                storage.Save(new List<CashCount> { new CashCount(new CashType("EUR", 200), 7) });

                var reloaded = new StorageOf<CashCount>();
                reloaded.Load(file);
                var item = reloaded.Collection.ToArray().Single();
                Assert.AreEqual((200, 7), (item.Denomination.Value, item.Count));
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
