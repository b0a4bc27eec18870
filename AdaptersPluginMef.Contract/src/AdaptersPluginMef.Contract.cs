/*
 * Declares the shared contract for adapter plugins: marker attributes, status enums, status event
 * types, and the interfaces for an adapter, its descriptive info and its settings. Each status
 * event carries a plugin name and a PluginStatusEventType kind.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace AdaptersPluginMef.Contract
{
    public class HiddenAttribute : Attribute
    {
        public HiddenAttribute() { }
    }

    public class ReadOnlyAttribute : Attribute
    {
        public ReadOnlyAttribute() { }
    }

    public class RestInvokableAttribute : Attribute
    {
        public RestInvokableAttribute() { }
    }

    /// <summary>
    /// StringEnumConverter makes Json.NET write and read PluginStatus as member names such as
    /// "Running" rather than as integers.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PluginStatus
    {
        Stopped,
        Init,
        Running,
        Error,
        UNDEFINED,
        WAITING_FOR_CLIENT,
    }

    /// <summary>
    /// Unlike PluginStatus, this enum has no converter attribute, so Json.NET serializes it as its
    /// integer value by default.
    /// </summary>
    public enum PluginStatusEventType
    {   COMPLETED,
        SETTINGS_CHANGED,
        STATUS_CHANGED,
        STARTED,
        FORGET_HMAC,
        STOPPED
    }

    public delegate void PluginStatusOccured(object sender, PluginStatusEventArgs e);
    public class PluginStatusEventArgs : EventArgs
    {
        public PluginStatusEventArgs(string pluginName, PluginStatusEventType data)
        {
            this.PluginName = pluginName;
            this.Data = data;
        }

        public PluginStatusEventType Data { get; set; }
        public string PluginName { get; set; }
    }

    public delegate void PluginSettingsChanged(object sender, EventArgs e);

    public interface IExternalAdapter
    {
        event PluginStatusOccured pluginStatusOccuredEvent;
        /// <summary>
        /// Unlike the status event above, this is a settable delegate property, so any holder of
        /// the adapter can replace or invoke it directly.
        /// </summary>
        PluginSettingsChanged pluginSettingsChanged { get; set; }
        bool SetSettings(ISetting parameters);
        bool SetSettings(string parameters);
        ISetting GetSettings();
        ISetting Settings { get; set; }
        PluginStatus GetStatus();
        string GetLastErrorMessage();
        bool Start();
        bool Stop();
    }

    public interface IPluginInfo
    {
        string PluginName { get; }
        string Description { get; }
        string Version { get; }
    }

    public interface ISetting
    {
        bool Enabled { get; set; }
    }
}
