/*
 * Starts or attaches to a Python simulator under stubs/ebds and drives it through a Unix control
 * socket. StartPrivate launches a process of its own, while Shared runs setup.sh and resets a
 * fixed instance. Every query goes through Send, and State parses the JSON reply that Level,
 * Cashbox and WaitIdle read. Dispose stops only a process this object started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace EBDSProtocol.Tests
{
    /// <summary>Runs and commands the note-recycler simulator of stubs/ebds.</summary>
    public sealed class Simulator : IDisposable
    {
        public readonly string Link;
        public readonly string Ctl;
        private Process _process;

        public Simulator(string link, string ctl)
        {
            Link = link;
            Ctl = ctl;
        }

        public static string StubsDir
        {
            get
            {
                // Climbs from the test directory through each parent until one holds
                // stubs/ebds/ebds_sim.py, so the script is found from any output depth. Reaching
                // the root throws.
                for (var dir = new DirectoryInfo(TestContext.CurrentContext.TestDirectory); dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "stubs", "ebds", "ebds_sim.py")))
                        return Path.Combine(dir.FullName, "stubs", "ebds");
                throw new FileNotFoundException("stubs/ebds/ebds_sim.py");
            }
        }

        /// <summary>A simulator of its own, on a pty linked at a fresh path.</summary>
        public static Simulator StartPrivate(string dir)
        {
            var sim = new Simulator(Path.Combine(dir, "ttyEBDS"), Path.Combine(dir, "ctl.sock"));
            // Runs the script under nice -n -10, which asks for a higher scheduling priority, and
            // passes the link and control paths it must create.
            sim._process = Process.Start("nice", new[] { "-n", "-10", "python3", Path.Combine(StubsDir, "ebds_sim.py"), "--link", sim.Link, "--ctl", sim.Ctl });
            // Both paths must exist before any Send, or Connect fails.
            WaitUntil(() => File.Exists(sim.Link) && File.Exists(sim.Ctl), "simulator start");
            return sim;
        }

        /// <summary>The shared simulator at /dev/RALTAVIK, started by stubs/ebds/setup.sh, reset to its first counts.</summary>
        public static Simulator Shared()
        {
            // Blocks until setup.sh exits. The reset then brings the shared instance back to its
            // first counts, because that instance keeps its state between uses.
            Process.Start("bash", new[] { Path.Combine(StubsDir, "setup.sh") }).WaitForExit();
            var sim = new Simulator("/dev/RALTAVIK", "/tmp/ebds-sim/ctl.sock");
            sim.Send("reset");
            return sim;
        }

        public string Send(string command)
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(Ctl));
            socket.Send(Encoding.ASCII.GetBytes(command));
            var buffer = new byte[4096];
            // Opens one connection per command and takes a single Receive of at most 4096 bytes.
            // Trimming removes surrounding whitespace, so the reply can compare equal to "ok".
            return Encoding.ASCII.GetString(buffer, 0, socket.Receive(buffer)).Trim();
        }

        public JObject State => JObject.Parse(Send("state"));

        /// <summary>
        /// Channels count from 1, so channel 1 reads index 0. Each call fetches a fresh state.
        /// </summary>
        public int Level(int channel) => (int)State["level"][channel - 1];

        public int Cashbox(int channel) => (int)State["cashbox"][channel - 1];

        public void Insert(params int[] channels) => Assert.That(Send("insert " + string.Join(" ", channels)), Is.EqualTo("ok"));

        /// <summary>Waits until no note is at the inlet and no sequence runs.</summary>
        public void WaitIdle()
        {
            WaitUntil(() => { var s = State; return (int)s["inlet"] == 0 && !(bool)s["busy"]; }, "simulator idle");
        }

        public void Dispose()
        {
            // A Shared simulator has no process here, so disposing it leaves the common instance
            // running.
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
        }

        /// <summary>
        /// Polls every 50 ms. Once timeoutMs has passed, Assert.Fail throws and ends the wait, so
        /// with the default a condition that never holds fails after about 15 s.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    Assert.Fail("timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }
    }
}
