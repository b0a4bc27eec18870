/*
 * Manages the cash devices named in config.json through a lazily built singleton. The constructor
 * builds one SingleDevice for each key that parses as a CashUnitType and has a factory in Drivers,
 * then opens each on its own pool task. Every device's status is forwarded through
 * StatusOccuredEvent, and each completed operation is stored in DbLanviLin with its data as JSON.
 * RouteRequest answers local API commands with an HttpResponse whose body is JSON, reading each
 * device separately so one failing device does not fail the answer. Opens and resets lock the
 * device object, so they never overlap for one device.
 */
using BRITEVEX.dotnet.device;
using BRITEVEX.dotnet.device.Configuration;
using Dws.Models;
using Fennerex.Components.Diagnostics;
using Fennerex.Components.LanviLinManager.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Fennerex.Components.LanviLinManager
{
    public enum SMCommands
    {
        SM_COMMAND_REBOOT,
        SM_COMMAND_MODULE_STATUS,
        SM_COMMAND_GET_INVENTORY,
        SM_COMMAND_GET_DEVICE_INFO,
    }

    /// <summary>
    /// RouteRequest reads only Command.
    /// </summary>
    public class LanviLinDriverRequest
    {
        public SMCommands Command { get; set; }
        public bool IsInternal { get; set; }
        public IPEndPoint RemoteEndpoint { get; set; }
    }

    /// <summary>
    /// Ok fills Response with a string as it is, or with the JSON of any other value.
    /// </summary>
    public class HttpResponse
    {
        public HttpStatusCode Status;
        public string Response;
    }

    /// <summary>
    /// Device manager: creates one driver per entry of config.json (keyed by cash-unit type name),
    /// opens them, passes their status on, logs their completed operations in DbLanviLin and
    /// answers the requests of the device's local API.
    /// </summary>
    public sealed class LanviLinDriver
    {
        /// <summary>
        /// Driver of each config.json key; each driver joins with one line here.
        /// </summary>
        public static readonly IDictionary<string, Func<CashUnitType, DeviceSettings, SingleDevice>> Drivers =
            new Dictionary<string, Func<CashUnitType, DeviceSettings, SingleDevice>>(StringComparer.OrdinalIgnoreCase)
            {
                ["COIN"] = (type, settings) => new CLS.dotnet.driver.Device(type, settings),
                ["NOTE"] = (type, settings) => new RALTAVIK.dotnet.driver.Device(type, settings),
                ["BANKNOTE"] = (type, settings) => new IXRIFEN.dotnet.driver.Device(type, settings),
            };

        /// <summary>
        /// Both names are looked up through FindFile.
        /// </summary>
        public const string ConfigFile = "config.json";
        public const string DeviceInfoFile = "deviceinfo.json";

        /// <summary>
        /// The constructor, and with it the reading of config.json and the device opens, runs on
        /// the first access of Instance; Lazy's default mode runs it once even under concurrent
        /// access.
        /// </summary>
        private static readonly Lazy<LanviLinDriver> _instance = new Lazy<LanviLinDriver>(() => new LanviLinDriver());
        public static LanviLinDriver Instance => _instance.Value;

        public event StatusOccured StatusOccuredEvent;

        /// <summary>
        /// Filled only in the constructor; later code reads it without a lock.
        /// </summary>
        private readonly Dictionary<CashUnitType, SingleDevice> _devices = new Dictionary<CashUnitType, SingleDevice>();

        /// <summary>
        /// Enums are written as their names, and reference loops are skipped instead of throwing
        /// when device data is serialized.
        /// </summary>
        private static readonly JsonSerializerSettings _json = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        private LanviLinDriver()
        {
            var path = FindFile(ConfigFile);
            // Without config.json the manager has no devices, so module status and inventory
            // answer with empty lists.
            if (path == null)
            {
                Logger.WriteLine("LanviLinDriver: no {0}, no device", ConfigFile);
                return;
            }
            foreach (var entry in ConfigurationManager.Load(path))
            {
                CashUnitType type;
                Func<CashUnitType, DeviceSettings, SingleDevice> create;
                // Both checks ignore case: TryParse is called with true, and Drivers uses
                // OrdinalIgnoreCase, so a key "coin" finds the ["COIN"] factory.
                if (!Enum.TryParse(entry.Key, true, out type) || !Drivers.TryGetValue(entry.Key, out create))
                {
                    Logger.WriteLine("LanviLinDriver: no driver for [{0}]", entry.Key);
                    continue;
                }
                try
                {
                    var device = create(type, entry.Value);
                    // The lambda reads StatusOccuredEvent when it is raised, so handlers added
                    // after construction still get status.
                    device.StatusOccuredEvent += (e, t) => StatusOccuredEvent?.Invoke(e, t);
                    device.OperationCompletedEvent += Device_OperationCompletedEvent;
                    // The indexer overwrites, so two keys that parse to the same type leave only
                    // the last device.
                    _devices[type] = device;
                }
                catch (Exception ex)
                {
                    // A factory that throws drops only that entry.
                    Logger.WriteLine("LanviLinDriver: driver [{0}] not created [{1}]", entry.Key, ex.Message);
                }
            }
            // Opening starts once every device is built and subscribed; each open runs on its own
            // task, so a slow open holds neither the others nor the constructor.
            foreach (var device in _devices)
                Task.Run(() => OpenDevice(device.Key, device.Value));
        }

        /// <summary>
        /// Looks in the working folder, then beside this assembly (the plug-in folder).
        /// </summary>
        private static string FindFile(string name)
        {
            // A relative name resolves against the current directory.
            if (File.Exists(name)) return name;
            var path = Path.Combine(Path.GetDirectoryName(typeof(LanviLinDriver).Assembly.Location), name);
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// A device that fails to open is logged and left closed; the others go on. One open or
        /// reset at a time per device.
        /// </summary>
        private void OpenDevice(CashUnitType type, SingleDevice device)
        {
            DeviceStatus status;
            lock (device)
            {
                try
                {
                    device.Open();
                    Logger.WriteLine("LanviLinDriver: device [{0}] opened", type);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("LanviLinDriver: device [{0}] not opened [{1}]", type, ex.Message);
                }
                // Status is read inside the lock but raised outside it, so handlers run without
                // holding the device.
                status = device.DeviceStatus;
            }
            // A null DeviceStatus raises nothing; otherwise an event with code 0 and SUCCESS
            // carries the status, whatever the open's outcome.
            if (status != null)
                StatusOccuredEvent?.Invoke(new StatusChangedEventArgs(0, StatusChanged.DEVICE_STATUS, ErrorCode.SUCCESS, status), type);
        }

        /// <summary>
        /// Subscribed for every device. The record gets the UTC time here and a null SyncStatus,
        /// which TransactionsLogMarkForSync later picks up.
        /// </summary>
        private void Device_OperationCompletedEvent(OperationEventArgs e, CashUnitType cashUnitType)
        {
            DbLanviLin.Instance.StoreTransactionLog(new TransactionLog
            {
                Timestamp = DateTime.UtcNow,
                CashUnitType = cashUnitType,
                OperationType = e.OperationType,
                ErrorCode = e.ErrorCode,
                Data = JsonConvert.SerializeObject(e.Data, _json),
            });
        }

        public object RouteRequest(LanviLinDriverRequest request)
        {
            try
            {
                switch (request.Command)
                {
                    case SMCommands.SM_COMMAND_GET_DEVICE_INFO:
                        return Ok(GetDeviceInfo());
                    case SMCommands.SM_COMMAND_MODULE_STATUS:
                        // Each device goes through Read, so one throwing property gives an error
                        // entry for that device only.
                        return Ok(_devices.Select(d => Read(d, x => new { status = x.DeviceStatus, modules = x.Modules })).ToList());
                    case SMCommands.SM_COMMAND_GET_INVENTORY:
                        return Ok(_devices.Select(d => Read(d, x => new { cashUnits = x.CashUnits })).ToList());
                    case SMCommands.SM_COMMAND_REBOOT:
                        foreach (var device in _devices)
                            Task.Run(() => Reboot(device.Key, device.Value));
                        return Ok("");
                }
                // Reached only for a Command outside the four cases; the answer is 501 with the
                // value's name.
                return new HttpResponse { Status = HttpStatusCode.NotImplemented, Response = request.Command.ToString() };
            }
            catch (Exception ex)
            {
                Logger.WriteLine("RouteRequest {0} error [{1}]", request.Command, ex.Message);
                // Failures outside Read, such as a bad deviceinfo.json, become 500 with the
                // exception message.
                return new HttpResponse { Status = HttpStatusCode.InternalServerError, Response = ex.Message };
            }
        }

        private static HttpResponse Ok(object value)
        {
            // A string passes unchanged, so Ok("") gives an empty body rather than two quote
            // characters; anything else, null included, is serialized.
            return new HttpResponse { Status = HttpStatusCode.OK, Response = value as string ?? JsonConvert.SerializeObject(value, _json) };
        }

        /// <summary>
        /// One device's entry of an answer; a device that cannot answer gives its error instead.
        /// </summary>
        private static object Read(KeyValuePair<CashUnitType, SingleDevice> device, Func<SingleDevice, object> read)
        {
            try
            {
                // The object is built only after read returns, so when read throws, the entry
                // reports opened false whatever IsOpened was.
                return new { type = device.Key, opened = device.Value.IsOpened, data = read(device.Value) };
            }
            catch (Exception ex)
            {
                return new { type = device.Key, opened = false, error = ex.Message };
            }
        }

        private void Reboot(CashUnitType type, SingleDevice device)
        {
            lock (device)
            {
                // A closed device is opened instead of reset. OpenDevice locks the same object
                // again on this thread, which Monitor allows because its locks are re-entrant.
                if (!device.IsOpened)
                {
                    OpenDevice(type, device);
                    return;
                }
                try
                {
                    device.Reset();
                    Logger.WriteLine("LanviLinDriver: device [{0}] reset", type);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("LanviLinDriver: device [{0}] reset error [{1}]", type, ex.Message);
                }
            }
        }

        /// <summary>
        /// Model, serial and licence come from deviceinfo.json; a missing serial is taken from the
        /// first device that reports one.
        /// </summary>
        private DeviceInfo GetDeviceInfo()
        {
            var path = FindFile(DeviceInfoFile);
            // A missing file, or one holding JSON null, gives an empty DeviceInfo; null sections
            // are then filled in so the fields below can be set.
            var info = (path != null ? JsonConvert.DeserializeObject<DeviceInfo>(File.ReadAllText(path)) : null) ?? new DeviceInfo();
            info.device = info.device ?? new DeviceInfo.DeviceData();
            info.license = info.license ?? new DeviceInfo.LicenseData();
            if (string.IsNullOrEmpty(info.device.serial))
                info.device.serial = _devices.Values.Select(SerialOf).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";
            if (string.IsNullOrEmpty(info.device.driverVersion))
                info.device.driverVersion = typeof(LanviLinDriver).Assembly.GetName().Version.ToString();
            return info;
        }

        private static string SerialOf(SingleDevice device)
        {
            try
            {
                return device.Identification?.Serial;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
