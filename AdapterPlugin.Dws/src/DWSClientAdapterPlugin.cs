/*
 * Wraps an SMDWSClient as a MEF-exported adapter. It points the client's REST endpoint at the
 * configured DWS address, builds its MQTT options from the serial number and token, and reports
 * changes to the host through pluginStatusOccuredEvent. Start creates the client once and hooks
 * the event handlers. It then starts MQTT, marks the plugin Running and launches a background loop
 * that calls UpdateExternalServices every UPDATESETTINGS_INTERVAL seconds. Stop cancels that loop,
 * stops the client and unhooks the handlers. The shared _parameters object is read and written by
 * host calls, the polling task and DoAssociation alike.
 */
namespace AdapterPlugin.Dws
{
    using System;
    using System.ComponentModel.Composition;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using Fennerex.Components.Diagnostics;
    using DWS;
    using Newtonsoft.Json;

    /// <summary>
    /// Plugin settings
    /// </summary>
    [Export(typeof(AdaptersPluginMef.Contract.IExternalAdapter))]
    [ExportMetadata("PluginName", "DWS")]
    [ExportMetadata("Description", "DWS Client Plugin Interface")]
    [ExportMetadata("Version", "1.0")]
    [ExportMetadata("Id", "DWS")]
    public class DWSClientPlugin : AdaptersPluginMef.Contract.IExternalAdapter
    {
        /// <summary>
        /// Value is in seconds, so 600 gives one poll every ten minutes; it is passed to the
        /// checker loop, which hands it to UpdateExternalServices only for logging.
        /// </summary>
        private readonly int UPDATESETTINGS_INTERVAL = 600;   // Default 10 minutes for UPDATESETTINGSCHECK
        
        // Service objects
        private SMDWSClient dwsClient = null;

        // plugin state
        private PluginState pluginState = PluginState.Stopped;
        /// <summary>
        /// SetSettings replaces this object as a whole, so a reference taken earlier through
        /// Settings or GetSettings keeps pointing at the previous instance.
        /// </summary>
        public Settings _parameters = new Settings();
        
        /// <summary>
        /// UpdateSettings test cancellation control
        /// </summary>
        private CancellationTokenSource UpdateSettingsChecker;

        #region IExternalAdapter Members
        // Gets or sets plugin settings
        public AdaptersPluginMef.Contract.ISetting Settings { get => _parameters; set => _parameters = (Settings)value; }

        /// <summary>
        /// Gets last error message
        /// </summary>
        /// <returns></returns>
        public string GetLastErrorMessage() => dwsClient?.LastUserMessage;

        /// <summary>
        /// Plugin settings changed event
        /// </summary>
        public AdaptersPluginMef.Contract.PluginSettingsChanged pluginSettingsChanged { get; set; }

        /// <summary>
        /// Gets the plugin settings
        /// </summary>
        /// <returns>The plugin setting</returns>
        public AdaptersPluginMef.Contract.ISetting GetSettings()
        {
            // The serial number is recomputed on every read, and it is an empty string until Start
            // has created the client.
            _parameters.Serialnumber = GetSMSerialNumber();
            return _parameters;
        }

        /// <summary>
        /// Gets the DWS server id
        /// </summary>
        /// <returns>The device id</returns>
        private string GetSMSerialNumber()
        {
            // Adds the "CD" prefix to the client's serial; MQTTBrokerStart passes this same string
            // twice to SetMqttOptions.
            return dwsClient == null ? "" : string.Format("CD{0}", dwsClient.GetSerialNumber());
        }

        /// <summary>
        /// Gets the plugin  operational status
        /// </summary>
        /// <returns></returns>
        public AdaptersPluginMef.Contract.PluginStatus GetStatus()
        {
            // Only Running, Stopped and Error are assigned in this class; the default arm reports
            // every other PluginState value as Stopped.
            switch (GetState())
            {
                case PluginState.Running:
                    return AdaptersPluginMef.Contract.PluginStatus.Running;
                case PluginState.Stopped:
                    return AdaptersPluginMef.Contract.PluginStatus.Stopped;
                case PluginState.Error:
                    return AdaptersPluginMef.Contract.PluginStatus.Error;
                default:
                    return AdaptersPluginMef.Contract.PluginStatus.Stopped;
            }
        }

        // Plugin status event
        public event AdaptersPluginMef.Contract.PluginStatusOccured pluginStatusOccuredEvent;

        /// <summary>
        /// Assign parameters
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public bool SetSettings(AdaptersPluginMef.Contract.ISetting parameters)
        {
            // The cast throws InvalidCastException for any other ISetting implementation. Nothing
            // restarts here, so new values reach the client only at the next Start or Restart.
            _parameters = (Settings)parameters;
            return true;
        }

        /// <summary>
        /// Assign serialized parameters
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public bool SetSettings(string parameters)
        {
            // JSON keys must match the public field names of Settings. Json.NET fills a freshly
            // constructed Settings, so fields missing from the JSON keep the constructor defaults.
            Settings settings = JsonConvert.DeserializeObject<Settings>(parameters);
            return SetSettings(settings);
        }

        /// <summary>
        /// Restarts the plugin
        /// </summary>
        public void Restart()
        {
            // Stop returns false without doing anything when the plugin is already stopped or was
            // never started, so Restart then simply starts it.
            Stop();
            Start();
        }

        /// <summary>
        /// Starts the plugin
        /// </summary>
        public bool Start()
        {
            // Check if already running
            if (dwsClient != null && GetState() == PluginState.Running)
            {
                // The check reads pluginState, so a plugin in the Error state falls through and
                // retries the start with the existing client.
                Logger.WriteLine("Plugin already running");
                return true;
            }

            Logger.WriteLine("Starting plugin");
            try
            {
                // Create service handlers
                dwsClient = dwsClient ?? new SMDWSClient();

                // Enable user messages event
                dwsClient.UserMessageChangedEvent -= DwsClient_UserMessageChanged;
                // Removing the handler before adding it keeps a single subscription when Start
                // runs again after a Stop or a failed start.
                dwsClient.UserMessageChangedEvent += DwsClient_UserMessageChanged;

                // Set client rest api url
                dwsClient.SetDwsOptions(string.Format("{0}:{1}", _parameters.DWSUrl, _parameters.DWSPort));

                // Set MQTT options and start it
                MQTTBrokerStart();

                // Initializes state
                pluginState = PluginState.Running;

                // SettingsChanged event handler
                pluginSettingsChanged -= DWSClientPlugin_SettingsChangedEvent;
                // Uses the same remove-then-add pattern; if the host invokes this delegate, the
                // whole plugin restarts with the current _parameters.
                pluginSettingsChanged += new AdaptersPluginMef.Contract.PluginSettingsChanged(DWSClientPlugin_SettingsChangedEvent);

                // Start UpdateSettings test checker
                UpdateSettingsChecker = new CancellationTokenSource();
                // The returned task is not awaited. Its first poll runs at once on a thread-pool
                // thread, while Start has already returned.
                StartUpdateExternalServicesChecker(UPDATESETTINGS_INTERVAL, UpdateSettingsChecker.Token);

                return true;
            }
            catch (Exception e)
            {
                // dwsClient stays assigned after a failure, so a later Start reuses the same
                // instance.
                pluginState = PluginState.Error;
                Logger.WriteLine("Start error [{0}]", e.Message);
                return false;
            }
        }

        public Task StartUpdateExternalServicesChecker(int intervalSeconds, CancellationToken cancellationToken)
        {
            // The loop ends in only two ways: on an Unauthorized reply, after the plugin has been
            // stopped, or on cancellation of the token.
            return Task.Run(async () => 
            {
                while (true)
                {
                    // Each pass polls first and then waits, so the first check happens right at
                    // startup instead of after the first interval.
                    var statusCode = UpdateExternalServices(intervalSeconds);
                    if (statusCode == HttpStatusCode.Unauthorized)
                    {
                        // Stop cancels this loop's own token source, but the break below ends the
                        // loop directly anyway.
                        Stop();
                        break;
                    }
                    // If cancellation arrives during the wait, Task.Delay throws
                    // TaskCanceledException and the task ends as cancelled. The check below
                    // handles a cancellation that lands just as the delay completes.
                    await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), cancellationToken);
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Settings changed event handler
        /// </summary>
        private void DWSClientPlugin_SettingsChangedEvent(object sender, EventArgs e)
        {
            // Restart rebuilds both the REST address and the MQTT options from the current
            // _parameters.
            Restart();
        }

        /// <summary>
        /// User message change event handler
        /// </summary>
        private void DwsClient_UserMessageChanged(object sender, EventArgs e)
        {
            // Every message change is forwarded as STATUS_CHANGED; the host can read the text
            // itself through GetLastErrorMessage.
            pluginStatusOccuredEvent?.Invoke(this, new AdaptersPluginMef.Contract.PluginStatusEventArgs("DWS", AdaptersPluginMef.Contract.PluginStatusEventType.STATUS_CHANGED));
        }
        #endregion

        #region  MQTT broker
        private void MQTTBrokerStart()
        {
            var serialNumber = GetSMSerialNumber();
            // The broker address is built as "host:port". For example, MQTTUrl "broker" with
            // MQTTPort 7773 gives "broker:7773". The last two arguments are fixed values.
            dwsClient.SetMqttOptions(string.Format("{0}:{1}", _parameters.MQTTUrl, _parameters.MQTTPort),
                                        serialNumber,
                                        serialNumber,
                                        _parameters.Token,
                                        "Cashdrawer", 
                                        10);
            // In Start, this is the only place that starts the client.
            dwsClient.Start();
        }

        private void MQTTBrokerStop()
        {
            dwsClient.Stop();
        }

        private void MQTTBrokerRestart()
        {
            // Called after a new token is stored, so that the reconnect uses it.
            MQTTBrokerStop();
            MQTTBrokerStart();
        }

        #endregion
        /// <summary>
        /// Gets the current state
        /// </summary>
        /// <returns></returns>
        private PluginState GetState()
        {
            return pluginState;
        }

        /// <summary>
        /// Stops the client
        /// </summary>
        public bool Stop()
        {
            if (dwsClient != null)
            {
                if (GetState() == PluginState.Stopped)
                {
                    Logger.WriteLine("Already stopped.");
                    return false;
                }

                Logger.WriteLine("Stopping plugin...");
                // Cancelling first stops any further poll from being scheduled, but a poll that is
                // already running still completes.
                UpdateSettingsChecker?.Cancel();

                //Stop dws client
                dwsClient.Stop();
                pluginState = PluginState.Stopped;
                // Clears the client's user message while stopping.
                dwsClient.SetUserMessage(null);

                // Delete  SettingsChanged event handler
                pluginSettingsChanged -= DWSClientPlugin_SettingsChangedEvent;

                // User messages event handling
                dwsClient.UserMessageChangedEvent -= DwsClient_UserMessageChanged;

                return true;
            }
            // Returns false when the client was never created.
            return false;
        }
        #region Restapi and exposed methods

        [AdaptersPluginMef.Contract.RestInvokableAttribute]
        public string DoAssociation()
        {
            // Requires Running because the client and its MQTT options exist only after a
            // successful Start.
            if (GetState() != PluginState.Running)
                throw new Exception("Stopped");

            string associationID;
            // On success, the returned id becomes the stored token and Enabled is set. MQTT is
            // then restarted so that the token is applied, and the host is told that the settings
            // changed.
            if (dwsClient.DoAssociation(out associationID))
            {
                _parameters.Token = associationID;
                _parameters.Enabled = true;
                MQTTBrokerRestart();
                pluginStatusOccuredEvent?.Invoke(this, new AdaptersPluginMef.Contract.PluginStatusEventArgs("DWS", AdaptersPluginMef.Contract.PluginStatusEventType.SETTINGS_CHANGED));
                return _parameters.Token;
            }
            else
            {
                // On failure the settings are left unchanged and the caller gets a generic
                // exception.
                throw new Exception("DoAssociation error");
            }
        }

        /// <summary>
        /// Same operation as DoAssociation, under a second name.
        /// </summary>
        public string DoPairing() => DoAssociation();
        #endregion
        #region DWS catalog action



        /// <summary>
        /// Checks service values changes
        /// and update service
        /// </summary>
        /// <param name="intervalSeconds">The interval in seconds</param>
        /// <returns>Operation result</returns>
        public HttpStatusCode UpdateExternalServices(int intervalSeconds)
        {
            Logger.WriteLine("UpdateExternalServices check ({0}seconds)...", intervalSeconds);
            
            // A null URL or a zero port means no usable GENERICSETTINGS entry was found in the
            // reply.
            string MQTTUrl = null;
            long MQTTPort = 0;

            try
            {
                dynamic update;
                // update is dynamic, so a reply without the expected members throws a runtime
                // binder exception. That exception is caught below and returned as
                // InternalServerError.
                HttpStatusCode statusCode = dwsClient.GetExternalServices(out update);

                if (statusCode == HttpStatusCode.OK)
                {
                    // If the reply contains several GENERICSETTINGS entries, the last one wins.
                    foreach (var service in update.services)
                    {
                        string settingEntityName = Convert.ToString(service.name);
                        if (string.Equals(settingEntityName, "GENERICSETTINGS", StringComparison.OrdinalIgnoreCase))
                        {
                            MQTTUrl = Convert.ToString(service.brokerHostname);
                            MQTTPort = Convert.ToInt64(service.brokerPort);
                            Logger.WriteLine("UpdateMQTTBrokerPath GENERICSETTINGS found [brokerHostname:{0}, brokerPort:{1}]", MQTTUrl, MQTTPort);
                        }
                    }
                    // Both values are required. For example, with stored "A" and 7773 and a reply
                    // of "A" and 1883, the ports differ, so the new pair is stored and
                    // SETTINGS_CHANGED is raised.
                    if (MQTTUrl != null && MQTTPort != 0)
                    {
                        if (_parameters.MQTTUrl != MQTTUrl || _parameters.MQTTPort != MQTTPort)
                        {
                            Logger.WriteLine("UpdateMQTTBrokerPath has been changed [brokerHostname:{0}, brokerPort:{1}], apply new settings", MQTTUrl, MQTTPort);
                            _parameters.MQTTUrl = MQTTUrl;
                            // Only the stored settings change here. The running MQTT connection
                            // keeps its old address until MQTTBrokerStart runs again, for example
                            // through Restart or DoAssociation.
                            _parameters.MQTTPort = MQTTPort;

                            pluginStatusOccuredEvent?.Invoke(this, new AdaptersPluginMef.Contract.PluginStatusEventArgs("DWS", AdaptersPluginMef.Contract.PluginStatusEventType.SETTINGS_CHANGED));
                        }
                    }
                    // A successful poll clears any error message left by an earlier failed one.
                    dwsClient.SetUserMessage(null);
                }
                else if (statusCode == HttpStatusCode.Unauthorized)
                {
                    // The polling loop stops the plugin after this Unauthorized status is
                    // returned; Enabled stays false until DoAssociation succeeds.
                    _parameters.Enabled = false;
                    pluginStatusOccuredEvent?.Invoke(this, new AdaptersPluginMef.Contract.PluginStatusEventArgs("DWS", AdaptersPluginMef.Contract.PluginStatusEventType.SETTINGS_CHANGED));
                }

                return statusCode;
            }
            catch (Exception e)
            {
                Logger.WriteLine("UpdateExternalServices exception: {0}", e.Message);
                dwsClient.SetUserMessage(e.Message);
                // Any status other than Unauthorized, including this one, lets the polling loop
                // continue.
                return HttpStatusCode.InternalServerError;
            }
        }
        #endregion
    }

    /// <summary>
    /// Plugin settings
    /// </summary>
    public class Settings : AdaptersPluginMef.Contract.ISetting
    {
        [AdaptersPluginMef.Contract.ReadOnly]
        public string Serialnumber;
        /// <summary>
        /// An interface member cannot be a field, so this explicit implementation maps
        /// ISetting.Enabled onto the public Enabled field.
        /// </summary>
        bool AdaptersPluginMef.Contract.ISetting.Enabled { get => Enabled; set => Enabled = value; }
        /// <summary>
        /// Set to true by a successful DoAssociation and to false when a poll gets an Unauthorized
        /// reply.
        /// </summary>
        public bool Enabled;
        public string DWSUrl;
        public long DWSPort;

        [AdaptersPluginMef.Contract.ReadOnly]
        public string MQTTUrl;
        [AdaptersPluginMef.Contract.ReadOnly]
        public long MQTTPort;

        /// <summary>
        /// Holds the association id stored by DoAssociation and passed to SetMqttOptions.
        /// </summary>
        [AdaptersPluginMef.Contract.Hidden]
        public string Token; 

        /// <summary>
        /// These defaults also apply when SetSettings(string) receives JSON that omits some fields.
        /// </summary>
        public Settings()
        {
            // Default values
            Serialnumber = "";
            MQTTUrl = DefaultSettings.DEFAULT_MQTT_URL;            // Default broker hostname
            MQTTPort = DefaultSettings.DEFAULT_MQTT_PORT;          // Default broker port
            DWSUrl = DefaultSettings.DEFAULT_DWS_URL;              // Default Rest api url
            DWSPort = DefaultSettings.DEFAULT_DWS_PORT;            // Default Rest api port
            Enabled = false;
        }
    }
    /// <summary>
    /// Possible states of a plugin
    /// </summary>
    public enum PluginState
    {
        /// <summary>
        /// This class assigns only Running, Stopped and Error; GetStatus maps the other states to
        /// Stopped.
        /// </summary>
        Running = 0,            // Component in Running state.
        StopRequested = 1,      // Component StopRequest state.
        SuspendRequested = 2,   // Component SuspendRequested state.
        Stopped = 3,            // Component Stopped state.
        Suspended = 4,          // Component Suspended state.
        Error = 5               // Component Error state.
    };
}
