using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace BRITEVEX.dotnet.device.Configuration
{
    /// <summary>Settings of one device, one entry of config.json.</summary>
    public class DeviceSettings
    {
        private IDictionary<string, string> _miscSettings = new Dictionary<string, string>();

        public bool HasCashbox { get; set; }

        /// <summary>Free settings by name ("persistence_path", "DISPENSINGMODE", ...); never null.</summary>
        public IDictionary<string, string> MiscSettings
        {
            get { return _miscSettings; }
            set { _miscSettings = value ?? new Dictionary<string, string>(); }
        }
    }

    public static class ConfigurationManager
    {
        /// <summary>Reads the device configuration, keyed by cash-unit type name ("COIN", ...).
        /// A relative path is looked up in the working folder, then beside the assembly.</summary>
        public static IDictionary<string, DeviceSettings> Load(string path)
        {
            if (!Path.IsPathRooted(path) && !File.Exists(path))
            {
                var besideAssembly = Path.Combine(AppContext.BaseDirectory, path);
                if (File.Exists(besideAssembly)) path = besideAssembly;
            }
            return JsonConvert.DeserializeObject<Dictionary<string, DeviceSettings>>(File.ReadAllText(path)) ?? new Dictionary<string, DeviceSettings>();
        }
    }
}
