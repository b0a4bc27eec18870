namespace AdapterPlugin.Dws
{
    class DefaultSettings
    {
        // Defaul demo service values
        // DWS service
        internal const string DEFAULT_DWS_URL = "https://services.example";
        /// <summary>
        /// These defaults are used only until the host supplies settings; the broker host and port
        /// are later replaced by values from the service.
        /// </summary>
        internal const long DEFAULT_DWS_PORT = 9415;
        // MQTT broker
        internal const string DEFAULT_MQTT_URL = "203.0.113.10";
        internal const long DEFAULT_MQTT_PORT = 7773;
    }
}
