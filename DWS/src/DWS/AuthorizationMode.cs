/*
 * Declares the authorization modes, with basic authentication as value 1.
 */
using Fennerex.Components.Diagnostics;
using Fennerex.Utility.Platform;
using MQTTnet;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace DWS
{
    public enum AuthorizationMode
    {
        BASIC_AUTH = 1
    }
}
