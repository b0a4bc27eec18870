/*
 * Copies the built plug-in assemblies into one fresh temporary Plugins folder per fixture. Each
 * test then builds a PluginManager over a folder, loads the plug-ins and exercises settings,
 * details, method invocation and start/stop. Before each test FreePort picks a new loopback port;
 * Load writes it into the plug-in settings and PosClient connects to it, so servers from different
 * tests do not share a port. The host tests start the built AdaptersPlugin.dll as a separate
 * dotnet process, close its input and check what it printed. EchoPlugin is exported from this test
 * assembly, so a test can load it from a copied file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AdaptersPlugin;
using AdaptersPluginMef.Contract;
using EBDSProtocol.Tests;
using NUnit.Framework;

namespace AdaptersPlugin.Tests
{
    /// <summary>Drives the built PriteVik plug-in through the host's PluginManager, as the host loads it.</summary>
    public class PluginManagerTests
    {
        /// <summary>
        /// The three assemblies copied into the fixture folder; BuiltPluginFolder looks for the
        /// first one when it walks up from the test output directory.
        /// </summary>
        private static readonly string[] PriteVikFiles = { "AdaptersPlugin.PriteVik.dll", "PriteVik.dll", "BRITEVEX.dll" };
        private string _root;
        private string _folder;
        private int _port;

        /// <summary>One plug-in folder for the fixture: the process keeps the plug-in assemblies it loaded from there.</summary>
        [OneTimeSetUp]
        public void SetUp()
        {
            // The "N" format gives 32 hex digits without dashes, so each run gets its own folder
            // under the temp path.
            _root = Path.Combine(Path.GetTempPath(), "plugintest-" + Guid.NewGuid().ToString("N"));
            _folder = Path.Combine(_root, "Plugins");
            Directory.CreateDirectory(_folder);
            foreach (var f in PriteVikFiles)
                File.Copy(Path.Combine(BuiltPluginFolder(), f), Path.Combine(_folder, f));
        }

        /// <summary>
        /// Runs before every test, so each test binds its own port even though the plug-in folder
        /// is shared by the whole fixture.
        /// </summary>
        [SetUp]
        public void NewPort()
        {
            _port = FreePort();
        }

        [OneTimeTearDown]
        public void TearDown()
        {
            // Any exception from the recursive delete is ignored, so teardown never fails the
            // fixture; the temp folder may then stay behind.
            try { Directory.Delete(_root, true); } catch (Exception) { }
        }

        private static string BuiltPluginFolder()
        {
            // Climbs one parent at a time until a directory holds AdaptersPlugin/Plugins with the
            // plug-in's main assembly in it; that folder is the plug-ins' build output.
            var dir = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "AdaptersPlugin", "Plugins", PriteVikFiles[0])))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "AdaptersPlugin", "Plugins");
        }

        private static int FreePort()
        {
            // Binding port 0 lets the OS choose a free loopback port; the listener is stopped at
            // once and only the number is kept for the plug-in to bind later.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private PluginManager Load(bool enabled)
        {
            var pm = new PluginManager(_folder);
            pm.LoadPlugins();
            // bool.ToString gives "True" or "False", so it is lowered to a JSON boolean; enabled
            // false and port 5000 give {"Enabled":false,"Port":5000}. The lower-case name
            // "pritevik" must still be accepted, or the assertion fails.
            Assert.IsTrue(pm.SetSettings("pritevik", $"{{\"Enabled\":{enabled.ToString().ToLower()},\"Port\":{_port}}}"));
            return pm;
        }

        private static object Field(PluginManager pm, string name)
        {
            // Reads a public field of the plug-in's settings object by reflection and returns its
            // boxed value, so the test needs no reference to the settings type.
            var settings = pm.GetSettings("PriteVik");
            return settings.GetType().GetField(name).GetValue(settings);
        }

        /// <summary>The POS side: connects until the server sends it a key.</summary>
        private Task<string> PosClient(int port)
        {
            // Runs on a thread-pool thread, so the test can start the server or invoke methods
            // while this client keeps retrying.
            return Task.Run(() =>
            {
                // Retries for up to 15 seconds, 100 ms apart. Both a refused connection (the
                // server is not listening yet) and a connection that closes without a line are
                // retried.
                var end = DateTime.Now.AddSeconds(15);
                while (DateTime.Now < end)
                {
                    try
                    {
                        using var c = new TcpClient("127.0.0.1", port);
                        // ReadLine blocks until the server sends a line or closes the stream; on a
                        // closed stream it returns null, which counts as no key.
                        var line = new StreamReader(c.GetStream()).ReadLine();
                        if (!string.IsNullOrEmpty(line)) return line;
                    }
                    catch (Exception) { }
                    System.Threading.Thread.Sleep(100);
                }
                // Null after the deadline, so a test that compares pos.Result with a key then
                // fails.
                return null;
            });
        }

        [Test]
        public void ListAndStartStopFollowEnabled()
        {
            // Loaded disabled: the list already shows the plug-in with its name and version, but
            // Status stays UNDEFINED until the plug-in runs.
            var pm = Load(false);
            var list = pm.GetPluginList();
            Assert.AreEqual(1, list.Count);
            Assert.AreEqual("PriteVik", list[0].Name);
            Assert.AreEqual("1.1", list[0].Version);
            Assert.AreEqual(PluginStatus.UNDEFINED, list[0].Status);

            pm.Start();
            Assert.AreEqual(PluginStatus.UNDEFINED, pm.GetPluginList()[0].Status, "a disabled plug-in is not started");

            // Enables the plug-in through settings. The handler is attached to the adapter's own
            // status event before Start, so both STARTED and STOPPED are recorded, in that order.
            pm.SetSettings("PriteVik", $"{{\"Enabled\":true,\"Port\":{_port}}}");
            var events = new List<PluginStatusEventType>();
            pm.Plugins[0].Value.pluginStatusOccuredEvent += (s, e) => events.Add(e.Data);
            pm.Start();
            Assert.AreEqual(PluginStatus.Running, pm.GetPluginList()[0].Status);
            pm.Stop();
            Assert.AreEqual(PluginStatus.UNDEFINED, pm.GetPluginList()[0].Status);
            Assert.AreEqual(new[] { PluginStatusEventType.STARTED, PluginStatusEventType.STOPPED }, events);
            // The listener is closed, so the port can be bound again.
            var l = new TcpListener(IPAddress.Loopback, _port);
            // Start throws a SocketException if the port is still bound, so this line checks that
            // Stop released it.
            l.Start();
            l.Stop();
        }

        [Test]
        public void DetailsListFieldsAndRestMethods()
        {
            var pm = Load(false);
            // The upper-case name still finds the plug-in, so details lookup ignores case here.
            var details = pm.GetPluginDetails("PRITEVIK");
            // Exactly one detail has Type "method", and its name is EnableTrustedMode.
            Assert.AreEqual(new[] { "EnableTrustedMode" }, details.Where(d => d.Type == "method").Select(d => d.Name).ToArray());
            var hmac = details.Single(d => d.Name == "HMAC" && d.Type == "attribute");
            Assert.AreEqual(true, hmac.Readonly);
            var port = details.Single(d => d.Name == "Port");
            Assert.AreEqual("int", port.Fieldtype);
            Assert.AreEqual(false, port.Readonly);
            Assert.AreEqual((long)_port, port.Value);
            // An unknown plug-in name gives an empty list, not null or an exception.
            Assert.IsEmpty(pm.GetPluginDetails("nothing"));
        }

        [Test]
        public void DetailsLeaveOutHiddenFields()
        {
            // Loads straight from the build output folder, which also holds the DWS plug-in that
            // the fixture folder leaves out.
            var pm = new PluginManager(BuiltPluginFolder());
            pm.LoadPlugins();
            var details = pm.GetPluginDetails("DWS");
            // A hidden field such as Token must not appear at all, while read-only and writable
            // fields appear with the matching Readonly flag.
            Assert.IsFalse(details.Any(d => d.Name == "Token"));
            Assert.AreEqual(true, details.Single(d => d.Name == "Serialnumber").Readonly);
            Assert.AreEqual(false, details.Single(d => d.Name == "DWSUrl").Readonly);
        }

        [Test]
        public void InvokeErrors()
        {
            var pm = Load(false);
            // Error texts put the unknown name in square brackets after the error code.
            Assert.IsFalse(pm.InvokeMethod("nothing", "EnableTrustedMode", null, out var r));
            Assert.AreEqual("UNKNOWN_PLUGIN [nothing]", r);
            Assert.IsFalse(pm.InvokeMethod("PriteVik", "GetHMAC", null, out r));
            Assert.AreEqual("UNKNOWN_METHOD [GetHMAC]", r);
            // The plug-in and the method both exist, but the plug-in was never started, so the
            // call fails with SERVER_STOPPED.
            Assert.IsFalse(pm.InvokeMethod("PriteVik", "EnableTrustedMode", null, out r));
            Assert.AreEqual("SERVER_STOPPED", r);
        }

        /// <summary>A plug-in with an int setting and a REST method that takes parameters, loaded from a copy of this assembly.</summary>
        [Test]
        public void InvokeWithParametersAndSetIntFromJsonDetails()
        {
            // Copying this assembly into a folder of its own lets PluginManager find EchoPlugin
            // there; "echo" must match the exported name "Echo".
            var folder = Directory.CreateDirectory(Path.Combine(_root, "echo")).FullName;
            File.Copy(typeof(EchoPlugin).Assembly.Location, Path.Combine(folder, "AdaptersPlugin.Tests.dll"));
            var pm = new PluginManager(folder);
            pm.LoadPlugins();
            // Arguments follow the method's parameter order: "ab" repeated 2 times gives "abab".
            Assert.IsTrue(pm.InvokeMethod("echo", "Repeat", new object[] { "ab", 2 }, out var r));
            Assert.AreEqual("abab", r);

            // Newtonsoft reads the untyped JSON number 3 as a long, yet after SetSettings the int
            // field Times holds 3.
            var details = Newtonsoft.Json.JsonConvert.DeserializeObject<List<PluginDetail>>("[{\"Name\":\"Times\",\"Value\":3}]");
            Assert.IsTrue(pm.SetSettings("echo", details));
            Assert.AreEqual(3, ((EchoPlugin.EchoSettings)pm.GetSettings("echo")).Times);
        }

        [Test]
        public void TrustedModeSendsNewKeyToNextClient()
        {
            // Enabled from the start, so Start opens the server on _port; the status event is the
            // manager's own, and it must carry the plug-in's SETTINGS_CHANGED.
            var pm = Load(true);
            var events = new List<PluginStatusEventType>();
            pm.statusOccuredEvent += (s, e) => events.Add(e.Data);
            pm.Start();
            // The client starts retrying before the method is called; the key the method returns
            // must equal the first line the client received, be 32 characters long and be stored
            // as the HMAC setting.
            var pos = PosClient(_port);
            Assert.IsTrue(pm.InvokeMethod("PriteVik", "EnableTrustedMode", null, out var key));
            Assert.AreEqual(pos.Result, key);
            Assert.AreEqual(32, ((string)key).Length);
            Assert.AreEqual(key, Field(pm, "HMAC"));
            Assert.Contains(PluginStatusEventType.SETTINGS_CHANGED, events);
            Assert.AreEqual(PluginStatus.Running, pm.GetPluginList()[0].Status);
            pm.Stop();
        }

        [Test]
        public void SetSettingsByDetailListRaisesChanged()
        {
            var pm = Load(false);
            var raised = 0;
            var adapter = pm.Plugins[0].Value;
            // pluginSettingsChanged is a delegate property, not an event, so this assignment
            // replaces any handler set before.
            adapter.pluginSettingsChanged = (s, e) => raised++;
            // The list holds one known and one unknown name: the call still succeeds, and the
            // change is reported once for the call, not once per detail.
            Assert.IsTrue(pm.SetSettings("PriteVik", new List<PluginDetail> {
                new PluginDetail { Name = "Port", Value = 1234L },
                new PluginDetail { Name = "Unknown", Value = 1 } }));
            Assert.AreEqual(1, raised);
            Assert.AreEqual(1234L, Field(pm, "Port"));
            // An unknown plug-in name makes SetSettings return false.
            Assert.IsFalse(pm.SetSettings("nothing", "{}"));
        }

        /// <summary>The host program itself: settings from the file beside the plug-ins, pairing, then a pairing timeout.</summary>
        [Test]
        public void HostPairsWithPosClientAndReportsTimeoutWithoutOne()
        {
            // The host reads the plug-in's settings from a JSON file named after the plug-in in
            // the plug-in folder.
            File.WriteAllText(Path.Combine(_folder, "PriteVik.json"), $"{{\"Enabled\":true,\"Port\":{_port}}}");
            // The working directory is three levels below _root, next to the Plugins folder that
            // holds the settings file.
            var cwd = Directory.CreateDirectory(Path.Combine(_root, "bin", "Debug", "net10.0")).FullName;
            // The client starts before the host, so it is already retrying when the host's server
            // comes up.
            var pos = PosClient(_port);
            var output = RunHost(cwd);
            StringAssert.Contains("1 plugin(s) loaded..", output);
            // The trailing "\n" makes the whole printed key match, not just a prefix of it.
            StringAssert.Contains("Pairing: " + pos.Result + "\n", output);
            StringAssert.Contains("Status: Running", output);

            // The first client finished with its key, so this second run has no client and must
            // report a pairing timeout, then print settings that contain the port.
            output = RunHost(cwd);
            StringAssert.Contains("Pairing failed: Timeout", output);
            StringAssert.Contains("\"Port\":" + _port, output);
        }

        /// <summary>The DWS plug-in opens the note recycler on the shared simulator; the host still ends once its input ends.</summary>
        [Test]
        public void HostEndsWithTheNoteRecyclerOpen()
        {
            // A separate folder without the PriteVik files, so only the other plug-ins in the
            // build output are loaded.
            var folder = Directory.CreateDirectory(Path.Combine(_root, "dws", "Plugins")).FullName;
            foreach (var f in Directory.GetFiles(BuiltPluginFolder()).Where(f => !f.Contains("PriteVik")))
                File.Copy(f, Path.Combine(folder, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(folder, "config.json"), "{ \"NOTE\": { \"HasCashbox\": true } }");
            var sim = Simulator.Shared();
            var cwd = Directory.CreateDirectory(Path.Combine(_root, "dws", "bin", "Debug", "net10.0")).FullName;
            sim.Insert(1); // taken in (and refused) only by the driver's polls
            // WaitIdle runs before the host's input is closed, so the host keeps running until the
            // simulator is idle again.
            var output = RunHost(cwd, sim.WaitIdle);
            StringAssert.Contains("Name: DWS", output);
        }

        private static string RunHost(string cwd, Action beforeInputEnds = null)
        {
            // Runs the built host with dotnet; the path is quoted so spaces in it survive.
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(TestContext.CurrentContext.TestDirectory, "AdaptersPlugin.dll") + "\"")
            {
                WorkingDirectory = cwd,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            using var p = Process.Start(psi);
            // Output is read from the start, so the host cannot block on a full output pipe before
            // it exits.
            var output = p.StandardOutput.ReadToEndAsync();
            try
            {
                beforeInputEnds?.Invoke();
                p.StandardInput.Close(); // the host waits for input before it ends
                Assert.IsTrue(p.WaitForExit(60000), "the host ends by itself once its input ends");
            }
            finally
            {
                // Kills the process tree if the wait timed out or an assertion threw, so no host
                // process outlives the test.
                if (!p.HasExited) p.Kill(true);
            }
            return output.Result;
        }
    }

    /// <summary>
    /// Exported as an IExternalAdapter named "Echo", which is how the manager finds it in the
    /// copied assembly.
    /// </summary>
    [System.ComponentModel.Composition.Export(typeof(IExternalAdapter)),
    System.ComponentModel.Composition.ExportMetadata("PluginName", "Echo"),
    System.ComponentModel.Composition.ExportMetadata("Description", "test plug-in"),
    System.ComponentModel.Composition.ExportMetadata("Version", "1")]
    public class EchoPlugin : IExternalAdapter
    {
        public class EchoSettings : ISetting
        {
            public bool Enabled { get; set; }
            public int Times;
        }

        /// <summary>
        /// Empty accessors: handlers added to this event are dropped and never called.
        /// </summary>
        public event AdaptersPluginMef.Contract.PluginStatusOccured pluginStatusOccuredEvent { add { } remove { } }
        public PluginSettingsChanged pluginSettingsChanged { get; set; }
        public ISetting Settings { get; set; } = new EchoSettings();
        /// <summary>
        /// The object overload replaces Settings with the one given; the string overload always
        /// returns false, so JSON settings are refused.
        /// </summary>
        public bool SetSettings(ISetting parameters) { Settings = parameters; return true; }
        public bool SetSettings(string parameters) => false;
        public ISetting GetSettings() => Settings;
        public PluginStatus GetStatus() => PluginStatus.Running;
        public string GetLastErrorMessage() => null;
        public bool Start() => true;
        public bool Stop() => true;

        /// <summary>
        /// RestInvokable marks Repeat as a method that InvokeMethod can call.
        /// </summary>
        [RestInvokable]
        public string Repeat(string text, int count) => string.Concat(Enumerable.Repeat(text, count));
    }
}
