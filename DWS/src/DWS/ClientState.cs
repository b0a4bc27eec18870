using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Exceptions;
using Fennerex.Components.Diagnostics;
using Newtonsoft.Json;
using Dws.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using Fennerex.SairPro;
using Fennerex.Utility.Platform;
using System.Timers;
using Fennerex.Utility;
using Helpers;

/// <summary>
/// DWS is the interface between the backoffice and the lanvilin device
/// </summary>
namespace DWS
{
    public enum ClientState
    {
        Connected = 0,
        Disconnected = 1,
        Error
    }
}
