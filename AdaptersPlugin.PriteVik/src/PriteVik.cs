/*
 * Wraps a PriteVik server as a MEF-exported external adapter. The host supplies a Settings object
 * through the interface property, SetSettings or JSON. Start then builds a server on the
 * configured Port, starts its local client, loads the stored shared key and subscribes to the
 * server's status events. Lifecycle changes reach the host through pluginStatusOccuredEvent and
 * GetStatus. EnableTrustedMode blocks until the server reports FORGET_HMAC and then copies the new
 * shared key into Settings.HMAC, so it only works after Start has succeeded.
 */
namespace AdaptersPlugin.PriteVik
{
    using AdaptersPluginMef.Contract;
    using System.ComponentModel.Composition;
    using System.Threading;
    using Fennerex.Components.Diagnostics;
    using Newtonsoft.Json;
    using System;
    using Newtonsoft.Json.Linq;
    using System.Text;
    using global::PriteVik;

    [Export(typeof(IExternalAdapter)),
    ExportMetadata("PluginName", "PriteVik"),
    ExportMetadata("Description", "PriteVik Plugin Interface"),
    ExportMetadata("Version", "1.1"),
    ExportMetadata("Id", "PriteVik")]
    public class PriteVik : IExternalAdapter
    {
        /// <summary>
        /// Milliseconds EnableTrustedMode waits for FORGET_HMAC, so 10000 gives ten seconds.
        /// </summary>
        private readonly int RECEIVE_HMAC_TIMEOUT = 10000;

        // Plugin
        PriteVikServer priteVikServer = null;

        public event PluginStatusOccured pluginStatusOccuredEvent;
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne and then returns to unsignaled.
        /// </summary>
        AutoResetEvent _completed = new AutoResetEvent(false);

        ISetting IExternalAdapter.Settings
        {
            get
            {
                return _parameters;
            }
            set
            {
                // A direct cast, so an ISetting of any other type throws InvalidCastException
                // instead of being stored.
                _parameters = (Settings)value;
            }
        }

        public PluginSettingsChanged pluginSettingsChanged
        {
            get; set;
        }

        public bool SetSettings(ISetting parameters)
        {
            _parameters = (Settings)parameters;
            return true;
        }

        public Settings _parameters = new Settings();

        /// <summary>
        /// Runs on the thread that raises the server's event. Only FORGET_HMAC releases a waiting
        /// EnableTrustedMode, and every other status is ignored.
        /// </summary>
        private void PriteVikServer_statusOccuredEvent(object sender, PluginStatusEventArgs e)
        {
            if (e != null)
            {
                if (e.Data == PluginStatusEventType.FORGET_HMAC)
                    _completed.Set();
            }
        }

        public bool Start()
        {
            // Returns true without rebuilding the server when it already reports RUNNING; any
            // other state stops the old server and creates a new one on the current Port.
            if (priteVikServer != null && priteVikServer.GetState() == ServerState.RUNNING)
            {
                Logger.WriteLine("Plugin already running");
                return true;
            }
            if (priteVikServer != null)
            {
                // Detaching the handler first keeps the replaced server from signalling _completed
                // after the new one takes over.
                priteVikServer.PluginStatusOccuredEvent -= PriteVikServer_statusOccuredEvent;
                priteVikServer.StopLanvilinClient();
            }

            Logger.WriteLine("Starting plugin");

            try
            {
                priteVikServer = new PriteVikServer(_parameters.Port);
                // Setup client
                priteVikServer.StartLanvilinClient("127.0.0.1", "pin", "");
                // Setup server
                priteVikServer.SetSharedKey(_parameters.HMAC);
                priteVikServer.Start();
                priteVikServer.PluginStatusOccuredEvent += PriteVikServer_statusOccuredEvent;

                // Signal start completed
                pluginStatusOccuredEvent?.Invoke(this, new PluginStatusEventArgs("PriteVik", PluginStatusEventType.STARTED));

                return true;
            }
            catch (Exception e)
            {
                // Only the message is logged, and the caller just sees false.
                Logger.WriteLine("Start error [{0}]", e.Message.ToString());
                return false;
            }
        }

        public bool Stop()
        {
            if (priteVikServer != null)
            {
                // A STOPPED server is left in place and Stop returns false. Any other state,
                // including FORGOT_HMAC, is shut down and the field is cleared, after which
                // GetStatus reports UNDEFINED.
                if(priteVikServer.GetState() == ServerState.STOPPED)
                    Logger.WriteLine("Already stopped.");
                else
                {
                    Logger.WriteLine("Stopping plugin...");
                    priteVikServer.PluginStatusOccuredEvent -= PriteVikServer_statusOccuredEvent;
                    priteVikServer.StopLanvilinClient();
                    priteVikServer = null;

                    // Signal stop completed
                    pluginStatusOccuredEvent?.Invoke(this, new PluginStatusEventArgs("PriteVik", PluginStatusEventType.STOPPED));

                    return true;

                }
            }

            return false;
        }

        ISetting IExternalAdapter.GetSettings()
        {
            return _parameters;
        }

        PluginStatus IExternalAdapter.GetStatus()
        {
            if(priteVikServer == null)
                return PluginStatus.UNDEFINED;

            // Server states not listed here fall through to UNDEFINED.
            switch (priteVikServer.GetState())
            {
                case ServerState.RUNNING:
                    return PluginStatus.Running;

                case ServerState.STOPPED:
                    return PluginStatus.UNDEFINED;

                case ServerState.FORGOT_HMAC:
                    return PluginStatus.WAITING_FOR_CLIENT;
            }

            return PluginStatus.UNDEFINED;
        }

        [RestInvokable]
        public string EnableTrustedMode()
        {
            CheckRunning();
            // Clearing the event before the server is asked means a signal left from an earlier
            // request cannot end this wait at once.
            _completed.Reset();
            priteVikServer.EnableTrustedMode();

            // On success the new key is stored in the settings and SETTINGS_CHANGED lets the host
            // pick it up. A timeout throws a plain Exception with the message "Timeout".
            if (_completed.WaitOne(RECEIVE_HMAC_TIMEOUT))
            {
                _parameters.HMAC = GetHMAC();
                pluginStatusOccuredEvent?.Invoke(this, new PluginStatusEventArgs("PriteVik", PluginStatusEventType.SETTINGS_CHANGED));
                return _parameters.HMAC;
            }
            throw new Exception("Timeout");
        }

        /// <summary>The host's pairing call: pairing a POS client is trusted mode.</summary>
        public string DoPairing() => EnableTrustedMode();

        private void CheckRunning()
        {
            // Any state other than RUNNING counts as stopped here, so FORGOT_HMAC also throws.
            if (priteVikServer == null || priteVikServer.GetState() != ServerState.RUNNING)
                throw new Exception("SERVER_STOPPED");
        }

        public string GetHMAC()
        {
            // The key bytes are decoded as ASCII, where each byte above 127 becomes '?'.
            return System.Text.Encoding.ASCII.GetString(priteVikServer.GetSharedKey());
        }

        public bool SetSettings(string parameters)
        {
            // Fields missing from the JSON keep the constructor defaults, for example Port 50000
            // and an empty HMAC.
            Settings s = JsonConvert.DeserializeObject<Settings>(parameters);
            return SetSettings(s);
        }

        public string GetLastErrorMessage()
        {
            // Always null, so no error text is ever reported.
            return null;
        }
    }

    public class Settings : ISetting
    {
        public bool Enabled;
        public long Port;
        [ReadOnly]
        public string HMAC;

        bool ISetting.Enabled { get => Enabled; set => Enabled = value; }

        /// <summary>
        /// Defaults used until the host supplies settings: port 50000 and an empty shared key.
        /// </summary>
        public Settings()
        {
            Port = 50000;
            HMAC = "";
        }
    }
}
