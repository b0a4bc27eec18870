/*
 * Drives the single SelfTestManager instance through model selection, refusal of unknown tests,
 * finite and endless runs, and stopping. Every test uses the same instance, so the fixture is
 * NonParallelizable and each test waits until no run is active. Progress arrives as
 * testCompleteEvent callbacks: one RUNNING per test executed, then a final STOPPED. Run subscribes
 * only for the length of one run and returns copies of what was reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BRITEVEX.selftest;
using NUnit.Framework;

namespace BRITEVEX.Tests
{
    /// <summary>Runs the self-test against the stand-in script (stubs/hwtest/setup.sh links it).</summary>
    [TestFixture, NonParallelizable]
    public class SelfTestManagerTests
    {
        /// <summary>
        /// The instance and its selected model persist from test to test, so each test selects its
        /// model itself.
        /// </summary>
        private SelfTestManager Manager => SelfTestManager.Instance;

        [SetUp]
        public void WaitIdle()
        {
            Assert.That(File.Exists("/mnt/service/home/root/hwtest.sh"), "run stubs/hwtest/setup.sh first");
            // Waits up to 10 s for an earlier run to end; the result is not checked.
            SpinWait.SpinUntil(() => !Manager.IsRunning(), 10000);
        }

        /// <summary>Starts a run and collects its events up to STOPPED.</summary>
        private List<TestCompleteEventArgs> Run(List<string> tests, int iterations, Action<List<TestCompleteEventArgs>> whileRunning = null)
        {
            var events = new List<TestCompleteEventArgs>();
            var stopped = new ManualResetEventSlim();
            // The handler may run on another thread than the test, hence the lock on events.
            TestCompleteEvent handler = (s, e) =>
            {
                // counters are live objects: keep a copy of what each event reported
                var copy = new TestCompleteEventArgs(e.status, e.counter, e.iterations);
                e.testlist.ForEach(t => copy.AddResult(new TestCounters { test = t.test, npass = t.npass, nfail = t.nfail, lastpass = t.lastpass }));
                lock (events) events.Add(copy);
                // Setting the handle releases the Wait below once the run reports it has ended.
                if (e.status == "STOPPED") stopped.Set();
            };
            Manager.testCompleteEvent += handler;
            try
            {
                // RunTest's output text becomes the failure message when the run does not start.
                Assert.IsTrue(Manager.RunTest(tests, iterations, out var output), output);
                // Runs after the start and before the wait for STOPPED, so a test can act on a run
                // in progress.
                whileRunning?.Invoke(events);
                Assert.IsTrue(stopped.Wait(30000), "no STOPPED event");
            }
            finally
            {
                // Unsubscribing in finally keeps a failed test's handler from recording the events
                // of later tests.
                Manager.testCompleteEvent -= handler;
            }
            return events;
        }

        [Test]
        public void ModelSelectsItsTestsFromTheCatalogue()
        {
            // "cx1" selects the same catalogue that other tests select as "CX1", so model names
            // are expected to match regardless of case, while test names must match exactly.
            Assert.IsTrue(Manager.WithModelName("cx1"));
            Assert.IsTrue(Manager.GetAvailableTests(out var tests));
            CollectionAssert.AreEquivalent(new[] { "test_RAM", "test_DISK", "test_USB CLS" }, tests.Select(x => x.test));
            Assert.IsTrue(Manager.IsSupported("test_USB CLS"));
            Assert.IsFalse(Manager.IsSupported("test_RTC"), "test of another model");
            Assert.IsFalse(Manager.IsSupported("test_ram"), "names are case-sensitive");

            Assert.IsTrue(Manager.WithModelName("CX2"));
            Assert.IsTrue(Manager.IsSupported("test_RTC"));
        }

        [Test]
        public void RunTestRefusesAnUnsupportedName()
        {
            Manager.WithModelName("CX1");
            // The whole list is checked before anything starts: only the first unsupported name,
            // test_RTC, is reported, test_X is not mentioned, and no run begins.
            Assert.IsFalse(Manager.RunTest(new List<string> { "test_RAM", "test_RTC", "test_X" }, 1, out var output));
            Assert.AreEqual("UNSUPPORTED_TEST [test_RTC]", output);
            Assert.IsFalse(Manager.IsRunning());
        }

        [Test]
        public void TwoTestsOverTwoIterationsReportEachRunThenStop()
        {
            Manager.WithModelName("CX2");
            // Two tests over two iterations give four RUNNING events. counter is the iteration
            // number (1,1,2,2), each event carries the one test just run, and npass grows per
            // test: test_RAM reads 1 and then 2.
            var events = Run(new List<string> { "test_RAM", "test_RTC" }, 2);

            var running = events.Where(e => e.status == "RUNNING").ToList();
            Assert.AreEqual(new[] { 1, 1, 2, 2 }, running.Select(e => e.counter));
            Assert.IsTrue(running.All(e => e.iterations == 2 && e.testlist.Count == 1));
            Assert.AreEqual(new[] { "test_RAM", "test_RTC", "test_RAM", "test_RTC" }, running.Select(e => e.testlist[0].test));
            Assert.AreEqual(new ulong[] { 1, 1, 2, 2 }, running.Select(e => e.testlist[0].npass));
            Assert.IsTrue(running.All(e => e.testlist[0].nfail == 0 && e.testlist[0].lastpass));

            var last = events.Last();
            Assert.AreEqual("STOPPED", last.status);
            // STOPPED carries counter 0 and an empty test list.
            Assert.AreEqual(0, last.counter);
            Assert.IsEmpty(last.testlist);
        }

        [Test]
        public void FailingTestIsCountedAsFailAndNamesWithSpacesStayOneArgument()
        {
            var usb = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(usb, "1-1"), "");
            // HWTEST_DIR names a path beneath a regular file, which cannot exist as a folder; the
            // test expects test_DISK to fail with it, and test_USB CLS to pass with a folder that
            // holds one entry.
            Environment.SetEnvironmentVariable("HWTEST_DIR", "/etc/passwd/not-a-folder");
            Environment.SetEnvironmentVariable("HWTEST_USB_DIR", usb);
            try
            {
                Manager.WithModelName("CX1");
                var running = Run(new List<string> { "test_DISK", "test_USB CLS" }, 1).Where(e => e.status == "RUNNING").ToList();

                var disk = running.Single(e => e.testlist[0].test == "test_DISK").testlist[0];
                Assert.AreEqual((0ul, 1ul, false), (disk.npass, disk.nfail, disk.lastpass));
                var cls = running.Single(e => e.testlist[0].test == "test_USB CLS").testlist[0];
                Assert.AreEqual((1ul, 0ul, true), (cls.npass, cls.nfail, cls.lastpass));
            }
            finally
            {
                // Setting the variables to null removes them from the process, so later tests
                // don't see them.
                Environment.SetEnvironmentVariable("HWTEST_DIR", null);
                Environment.SetEnvironmentVariable("HWTEST_USB_DIR", null);
                Directory.Delete(usb, true);
            }
        }

        [Test]
        public void StopTestRunnerEndsAnEndlessRun()
        {
            Manager.WithModelName("CX1");
            // Zero iterations means the run does not end by itself; the callback waits for two
            // reports, then stops it.
            var events = Run(new List<string> { "test_RAM" }, 0, evs =>
            {
                Assert.IsTrue(SpinWait.SpinUntil(() => { lock (evs) return evs.Count >= 2; }, 10000), "endless run did not run");
                // Once StopTestRunner returns true, IsRunning already reports false.
                Assert.IsTrue(Manager.StopTestRunner());
                Assert.IsFalse(Manager.IsRunning());
            });

            // Every event except the last is a RUNNING event with iterations 0.
            Assert.IsTrue(events.Take(events.Count - 1).All(e => e.status == "RUNNING" && e.iterations == 0));
            Assert.AreEqual("STOPPED", events.Last().status);
        }
    }
}
