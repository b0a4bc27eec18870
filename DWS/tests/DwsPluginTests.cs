/*
 * End-to-end NUnit tests of the DWS client plug-in. A one-time setup runs the stubs' setup script
 * and writes a device-manager config whose single "NA" driver always returns the shared
 * FakeDevice. It then starts one plug-in under a per-process serial and waits until it answers
 * commands. Most tests post a command to the back office's command endpoint for that device and
 * check the reply or what the back office received. Other tests start a second plug-in under their
 * own serial suffix to watch its settings, status and events, or call RestClient, SMDWSClient and
 * CloudDBSync directly. The tests share the working folder, the FakeDevice and the main plug-in,
 * so the class is marked non-parallel.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using AdapterPlugin.Dws;
using AdaptersPluginMef.Contract;
using BRITEVEX.dotnet.device;
using DWS;
using Fennerex.Components.LanviLinManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace DWS.Tests
{
    /// <summary>
    /// The DWS plug-in against the back-office stand-in (stubs/dws, 127.0.0.1:18415) and mosquitto
    /// (stubs/mosquitto: 18830 open, 18831 refusing every client), with a fake device in the device manager.
    /// </summary>
    [NonParallelizable]
    public class DwsPluginTests
    {
        /// <summary>
        /// Back-office base URL, also used to build the download and upload URLs that commands
        /// carry inside their body.
        /// </summary>
        private const string Dws = "http://127.0.0.1:18415";
        /// <summary>
        /// Broker accepts clients and RefusingBroker refuses every one; the services-check test
        /// expects a plug-in started on RefusingBroker to end up storing Broker.
        /// </summary>
        private const int Broker = 18830, RefusingBroker = 18831;
        /// <summary>
        /// One client shared by every test, never disposed, so repeated calls reuse its connection
        /// pool.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Static so the driver factory registered in SetUp hands this same instance to every
        /// plug-in; tests set its Status and read its Resets across plug-ins.
        /// </summary>
        private static readonly FakeDevice Device = new FakeDevice();
        /// <summary>
        /// "CD" plus Serial: the id that every back-office URL for the main plug-in uses.
        /// </summary>
        private string _deviceId;
        private DWSClientPlugin _plugin;

        [OneTimeSetUp]
        public void SetUp()
        {
            var root = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "stubs", "dws", "setup.sh")))
                root = root.Parent;
            // Blocks until the script exits; any non-zero exit code fails the whole fixture before
            // a plug-in is created.
            var setup = Process.Start("bash", Path.Combine(root.FullName, "stubs", "dws", "setup.sh"));
            setup.WaitForExit();
            Assert.AreEqual(0, setup.ExitCode, "stand-ins not started");

            // The device manager reads its files from the working folder: one fake device.
            Directory.SetCurrentDirectory(TestContext.CurrentContext.TestDirectory);
            File.WriteAllText("config.json", "{ \"NA\": {} }");
            // The factory ignores both the type and the settings it is given and always returns
            // the shared FakeDevice.
            LanviLinDriver.Drivers["NA"] = (type, settings) => Device;
            _deviceId = "CD" + Serial;

            // The main plug-in uses the accepting broker and an empty token; its event queue is
            // discarded.
            _plugin = Plugin(Serial, Broker, "", out _);
            // Retries CD_GET_CLOCK with timeout=2 in the query for up to 30 s, so no test starts
            // before a full command round trip works.
            Assert.IsTrue(WaitFor(() => Command("CD_GET_CLOCK", null, 2) != null, 30), "plug-in never answered");
        }

        /// <summary>
        /// The null check skips Stop when SetUp failed before the plug-in was assigned.
        /// </summary>
        [OneTimeTearDown]
        public void TearDown() => _plugin?.Stop();

        /// <summary>A serial of this run, so no other client takes the same id; each plug-in of a test gets its own.</summary>
        private static readonly string Serial = "T" + Environment.ProcessId;

        /// <summary>
        /// Overwrites deviceinfo.json in the working folder on every call, so the serial passed
        /// here is the one in place when this plug-in starts. The default dwsPort matches Dws;
        /// passing 1 leaves the plug-in with no back office to reach.
        /// </summary>
        private static DWSClientPlugin Plugin(string serial, int mqttPort, string token, out ConcurrentQueue<PluginStatusEventType> events, long dwsPort = 18415)
        {
            File.WriteAllText("deviceinfo.json", "{ \"device\": { \"model\": \"SMART\", \"serial\": \"" + serial + "\" } }");
            var plugin = new DWSClientPlugin();
            // An out parameter cannot be captured by a lambda, so the handler captures the local
            // copy instead. The queue is concurrent because events may arrive on plug-in threads
            // while the test reads them.
            var seen = events = new ConcurrentQueue<PluginStatusEventType>();
            // Subscribed before SetSettings and Start, so events raised during start-up are also
            // recorded.
            plugin.pluginStatusOccuredEvent += (s, e) => seen.Enqueue(e.Data);
            plugin.SetSettings(new Settings { Enabled = true, DWSUrl = "http://127.0.0.1", DWSPort = dwsPort, MQTTUrl = "127.0.0.1", MQTTPort = mqttPort, Token = token });
            // A false return from Start fails the calling test at this point.
            Assert.IsTrue(plugin.Start());
            return plugin;
        }

        /// <summary>
        /// Checks before the deadline, so a condition already true returns at once; otherwise it
        /// polls every 100 ms and gives up only after the deadline. Worst case is therefore about
        /// seconds plus one poll.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>Sends the command through the back office; its reply, or null when none came.</summary>
        private JObject Command(string code, string url = null, int timeout = 10)
        {
            var body = new JObject { ["CODE"] = code };
            if (url != null) body["URL"] = url;
            // The timeout value goes in the query string; StringContent sends the body as
            // text/plain in UTF-8, and .Result blocks the test thread.
            var response = Http.PostAsync($"{Dws}/devices/{_deviceId}/commands?timeout={timeout}", new StringContent(body.ToString(), Encoding.UTF8)).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            // DateParseHandling.None keeps date-like strings as raw text, so GetClock_IsUtcNow can
            // parse the exact format the plug-in sent. A failure status gives null, and so does a
            // success body with no "reply" property.
            return response.IsSuccessStatusCode ? (JObject)JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })["reply"] : null;
        }

        private string LastStatus()
        {
            // Every message the back office recorded on topic "status" for this device; the last
            // entry is treated as the current status.
            var messages = JArray.Parse(Http.GetStringAsync($"{Dws}/devices/{_deviceId}/messages?topic=status").Result);
            return messages.Count == 0 ? null : (string)messages.Last["payload"];
        }

        [Test]
        public void Pairing_GivesTheTokenTheBackOfficeAccepts()
        {
            // A separate serial and the refusing broker keep this plug-in apart from the main one;
            // only the pairing over HTTP is exercised.
            var plugin = Plugin(Serial + "P", RefusingBroker, "", out var events);
            try
            {
                // The returned token must be stored in the settings together with a serial number
                // of "CD" + serial. SETTINGS_CHANGED must be raised, and the back office must
                // accept the token, as shown by UpdateExternalServices(0) returning OK.
                var token = plugin.DoAssociation();
                Assert.IsNotEmpty(token);
                var settings = (Settings)plugin.GetSettings();
                Assert.AreEqual(token, settings.Token);
                Assert.AreEqual("CD" + Serial + "P", settings.Serialnumber);
                Assert.Contains(PluginStatusEventType.SETTINGS_CHANGED, events.ToArray());
                Assert.AreEqual(HttpStatusCode.OK, plugin.UpdateExternalServices(0));
            }
            finally { plugin.Stop(); }
        }

        [Test]
        public void ServicesCheck_NewBrokerIsStoredAndRaisesSettingsChanged()
        {
            var plugin = Plugin(Serial + "S", RefusingBroker, "", out var events);
            try
            {
                // Waits up to 10 s; after that the stored broker must have moved from
                // RefusingBroker to Broker while the plug-in keeps running.
                Assert.IsTrue(WaitFor(() => events.Contains(PluginStatusEventType.SETTINGS_CHANGED)));
                var settings = (Settings)plugin.GetSettings();
                Assert.AreEqual(Broker, settings.MQTTPort);
                Assert.AreEqual("127.0.0.1", settings.MQTTUrl);
                Assert.AreEqual(PluginStatus.Running, plugin.GetStatus());
            }
            finally { plugin.Stop(); }
        }

        [Test]
        public void ServicesCheck_RefusedTokenDisablesAndStops()
        {
            // "not-issued" is a token the back office never gave out. The plug-in must stop and
            // disable itself on its own, so there is no finally block calling Stop.
            var plugin = Plugin(Serial + "R", RefusingBroker, "not-issued", out var events);
            Assert.IsTrue(WaitFor(() => plugin.GetStatus() == PluginStatus.Stopped));
            Assert.IsFalse(plugin.GetSettings().Enabled);
            Assert.Contains(PluginStatusEventType.SETTINGS_CHANGED, events.ToArray());
        }

        [Test]
        public void RefusedBrokerConnection_IsToldToTheUser()
        {
            // No back office on that port: only the broker's answer sets the message.
            var plugin = Plugin(Serial + "B", RefusingBroker, "", out var events, dwsPort: 1);
            try
            {
                // With dwsPort 1 the error message can only come from the broker's refusal; it
                // must contain "refused", and a STATUS_CHANGED event must have been raised.
                Assert.IsTrue(WaitFor(() => plugin.GetLastErrorMessage() != null));
                StringAssert.Contains("refused", plugin.GetLastErrorMessage());
                Assert.Contains(PluginStatusEventType.STATUS_CHANGED, events.ToArray());
            }
            finally { plugin.Stop(); }
        }

        /// <summary>
        /// Each case expects RESULT 1; VALUE is compared only when the case gives one. Port 1 has
        /// nothing listening, so upload commands aimed there fail, and none.bin is a file the back
        /// office cannot supply.
        /// </summary>
        [TestCase("CD_FOO", null, "UNKNOWN_COMMAND")]
        [TestCase("CD_SET_CLOCK", null, "UNSUPPORTED_COMMAND")]
        [TestCase("CD_FIRMWARE", null, "COMMAND_ERROR")]
        [TestCase("CD_FIRMWARE_ABORT", null, "NOT_IMPLEMENTED")]
        [TestCase("CD_GET_INVENTORY", null, null)]
        [TestCase("CD_FIRMWARE", Dws + "/files/none.bin", null)]
        [TestCase("CD_GET_MODULES_STATUS", "http://127.0.0.1:1/upload", null)]
        [TestCase("CD_GET_INVENTORY", "http://127.0.0.1:1/upload", null)]
        [TestCase("CD_LOG", "http://127.0.0.1:1/upload", null)]
        public void Command_Fails(string code, string url, string value)
        {
            var reply = Command(code, url);
            Assert.AreEqual(1, (int)reply["RESULT"]);
            if (value != null) Assert.AreEqual(value, (string)reply["VALUE"]);
        }

        [Test]
        public void ControlMessage_NullPayload_IsIgnored()
        {
            // The payload is the JSON text "null"; a fresh, unconnected SMDWSClient must handle it
            // without throwing.
            var message = new MQTTnet.MqttApplicationMessageBuilder().WithTopic("ctrl").WithPayload("null").Build();
            var args = new MQTTnet.MqttApplicationMessageReceivedEventArgs("test", message, new MQTTnet.Packets.MqttPublishPacket(), null);
            Assert.DoesNotThrow(() => new SMDWSClient().HandleReceivedDwsMessage(args));
        }

        [Test]
        public void Firmware_FailedDownload_IsNotStaged()
        {
            // The mode is set to user read and write only. After the failed download and one
            // second for any late work, an unchanged mode is how the test shows the old file was
            // not staged.
            File.WriteAllText("lanvilin.bin", "old");
            File.SetUnixFileMode("lanvilin.bin", UnixFileMode.UserRead | UnixFileMode.UserWrite);
            Assert.AreEqual(1, (int)Command("CD_FIRMWARE", Dws + "/files/none.bin")["RESULT"]);
            Thread.Sleep(1000);
            Assert.AreEqual(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode("lanvilin.bin"));
        }

        [Test]
        public void RestGet_WithBody_IsSent()
        {
            // A GET that carries a body object must still reach the services endpoint and get 200.
            Assert.AreEqual(HttpStatusCode.OK, new RestClient(Dws, _deviceId, "").Get<object>($"/devices/{_deviceId}/services", new { all = true }, out _));
        }

        [Test]
        public void RestErrors_FreeTheirConnections()
        {
            // Counts this process's open sockets through /proc/self/fd links whose target starts
            // with "socket:", so the test only runs on Linux.
            Func<int> sockets = () => Directory.GetFiles("/proc/self/fd").Count(f => new FileInfo(f).LinkTarget?.StartsWith("socket:") == true);
            var before = sockets();
            // The refused token makes every call return 401. Five rounds of a GET and a POST make
            // ten failed requests, but at most two new sockets are allowed, so failed responses
            // must not each keep a connection open.
            var rest = new RestClient(Dws, _deviceId, "not-issued");
            for (int i = 0; i < 5; i++)
            {
                Assert.AreEqual(HttpStatusCode.Unauthorized, rest.Get<object>($"/devices/{_deviceId}/services", null, out _));
                Assert.AreEqual(HttpStatusCode.Unauthorized, rest.Post<object>("/oauth2/devices", new Oauth2Devices(), out _));
                Thread.Sleep(100);
            }
            Assert.LessOrEqual(sockets() - before, 2);
        }

        [Test]
        public void GetClock_IsUtcNow()
        {
            var reply = Command("CD_GET_CLOCK");
            // The VALUE must match this exact pattern with a literal T and Z; a drift of up to 60
            // s from the test's clock is accepted.
            var clock = DateTime.ParseExact((string)reply["VALUE"], "yyyy-MM-ddTHH:mm:ssZ", null, System.Globalization.DateTimeStyles.AdjustToUniversal);
            Assert.Less(Math.Abs((DateTime.UtcNow - clock).TotalSeconds), 60);
            Assert.AreEqual(0, (int)reply["RESULT"]);
        }

        [Test]
        public void StatusMask_FollowsDeviceStatus()
        {
            // Online with an open front door and a warning hopper; the mask the plug-in derives
            // must be published as 265 and returned by CD_STATUS.
            var status = new DeviceStatus { Status = DeviceStatusCode.ONLINE };
            status.DevicePartStatusList.Add(new DevicePart("FRONT_DOOR", "OPEN", true, CashUnitType.NA));
            status.DevicePartStatusList.Add(new DevicePart("HOPPER_1", "WARNING", false, CashUnitType.COIN));
            Device.Status = status;
            Device.RaiseStatus();
            // Polls the back office's recorded status messages; the last status seen is used as
            // the failure message.
            Assert.IsTrue(WaitFor(() => LastStatus() == "{\"STATUS\":265}"), LastStatus());
            Assert.AreEqual("265", (string)Command("CD_STATUS")["VALUE"]);

            // A fault must give 0 and a plain online status 1. The last step also returns the
            // shared device to a bare online status for later tests.
            Device.Status = new DeviceStatus { Status = DeviceStatusCode.Fault };
            Device.RaiseStatus();
            Assert.IsTrue(WaitFor(() => LastStatus() == "{\"STATUS\":0}"), LastStatus());
            Device.Status = new DeviceStatus { Status = DeviceStatusCode.ONLINE };
            Device.RaiseStatus();
            Assert.IsTrue(WaitFor(() => LastStatus() == "{\"STATUS\":1}"), LastStatus());
        }

        [Test]
        public void Identity_NamesDeviceAndModel()
        {
            var reply = Command("CD_IDENTITY");
            Assert.AreEqual(_deviceId, (string)reply["NAME"]);
            Assert.AreEqual("SMART", (string)reply["MODEL"]);
            // The identity must also carry a non-empty driver version under EXTRA_DATA.
            Assert.IsNotEmpty((string)reply["EXTRA_DATA"]["DRIVER_VERSION"]);
        }

        [Test]
        public void ModulesStatusAndInventory_ReachTheBackOffice()
        {
            // Uploads are read back from the back office under uploads/ with fixed file names.
            // "opened" true matches FakeDevice, which reports IsOpened only after Open has run.
            var reply = Command("CD_GET_MODULES_STATUS", Dws + "/upload");
            Assert.AreEqual(0, (int)reply["RESULT"]);
            var modules = JArray.Parse(Http.GetStringAsync(Dws + "/uploads/modulesstatus.json").Result);
            Assert.AreEqual("NA", (string)modules[0]["type"]);
            Assert.IsTrue((bool)modules[0]["opened"]);

            reply = Command("CD_GET_INVENTORY", Dws + "/upload");
            Assert.AreEqual(0, (int)reply["RESULT"]);
            var inventory = JArray.Parse(Http.GetStringAsync(Dws + "/uploads/getinventory.json").Result);
            // The first cash unit must be FakeDevice's RE7, and its FloatLevel must read 12.
            var unit = inventory[0]["data"]["cashUnits"][0];
            Assert.AreEqual("RE7", (string)unit["Name"]);
            Assert.AreEqual(12, (int)unit["FloatLevel"]);
        }

        [Test]
        public void Log_IsUploadedAsZip()
        {
            Directory.CreateDirectory("log");
            // A known file in the log folder must come back as an entry of the uploaded zip, whose
            // name the reply returns as VALUE.
            File.WriteAllText(Path.Combine("log", "dws-test.log"), "a line");
            var reply = Command("CD_LOG", Dws + "/upload");
            Assert.AreEqual("tmpfilelog.zip", (string)reply["VALUE"]);
            Assert.AreEqual(0, (int)reply["RESULT"]);
            using (var zip = new ZipArchive(Http.GetStreamAsync(Dws + "/uploads/tmpfilelog.zip").Result))
                Assert.IsTrue(zip.Entries.Any(x => x.Name == "dws-test.log"));
        }

        [Test]
        public void Firmware_IsDownloaded()
        {
            var reply = Command("CD_FIRMWARE", Dws + "/files/firmware.bin");
            Assert.AreEqual("lanvilin.bin", (string)reply["VALUE"]);
            Assert.AreEqual(0, (int)reply["RESULT"]);
        }

        [Test]
        public void Reboot_ResetsTheDevices()
        {
            // Read before the command, so the reboot must add exactly one reset within WaitFor's
            // 10 s.
            var resets = Device.Resets;
            var reply = Command("CD_REBOOT");
            Assert.AreEqual(0, (int)reply["RESULT"]);
            Assert.IsTrue(WaitFor(() => Device.Resets == resets + 1));
        }

        [Test]
        public void DbResync_CountsTheSyncedTransactions()
        {
            // Two completed operations are raised, then the sync gets the back-office URL and a
            // second to run before CD_DB_RESYNC must report 2.
            Device.RaiseCompleted();
            Device.RaiseCompleted();
            CloudDBSync.Instance.UpdateSettings(Dws, 1, 10);
            Thread.Sleep(1000);
            var reply = Command("CD_DB_RESYNC");
            Assert.AreEqual("2", (string)reply["VALUE"]);
            Assert.AreEqual(0, (int)reply["RESULT"]);
        }
    }
}
