/*
 * Keeps a device linked to an MQTT broker and to the back office over HTTP. SetMqttOptions must
 * run before Start, because Start builds the client options once from the stored host, port,
 * credentials and device id; SetDwsOptions must run before any REST call. Start runs a background
 * loop that connects, then waits on MQTTDisconnectedEvent, on cancellation or on the retry
 * interval. Stop cancels that loop and disposes the client. Subclasses supply the message handler
 * and the connect and disconnect hooks, and they publish through PublishAsync, which builds every
 * topic from the base topic and device id.
 */
using Fennerex.Components.Diagnostics;
using MQTTnet;
using MQTTnet.Packets;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DWS
{
    /// <summary>
    /// Link to the back office: MQTT for commands and status ({base}/{device id}/{topic}),
    /// REST for pairing, external services and files.
    /// </summary>
    public abstract class DWSClient
    {
        /// <summary>
        /// One client shared by every instance, used by the download and upload helpers.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        protected string UserAgent { get; set; }
        /// <summary>
        /// Written by the connection loop, Refused and the subclass hooks: Error on a failed or
        /// refused attempt.
        /// </summary>
        protected ClientState clientState = ClientState.Disconnected;
        /// <summary>
        /// Set on every disconnection; wakes the connection loop so it reconnects at once.
        /// </summary>
        protected readonly AutoResetEvent MQTTDisconnectedEvent = new AutoResetEvent(false);

        /// <summary>
        /// Both are set only by SetMqttOptions and form the first two levels of every published and
        /// subscribed topic; the device id is also the MQTT client id.
        /// </summary>
        protected string MqttBaseTopic { get; private set; }
        protected string MqttDeviceID { get; private set; }

        private string dwsUrl;
        private string mqttHost, mqttUser, mqttPassword;
        /// <summary>
        /// reconnectSeconds is 10 until SetMqttOptions overrides it; the loop raises any value
        /// below 1 to one second.
        /// </summary>
        private int mqttPort, reconnectSeconds = 10;

        /// <summary>
        /// mqttClient is null whenever no loop is running; the three fields are replaced together
        /// by Start and released by Stop.
        /// </summary>
        private IMqttClient mqttClient;
        private CancellationTokenSource loopCancellation;
        private Task loopTask;

        public string LastUserMessage { get; private set; }
        public event EventHandler UserMessageChangedEvent;

        protected DWSClient()
        {
        }

        public string GetDeviceID() => MqttDeviceID;

        /// <summary>
        /// Raises UserMessageChangedEvent on every call, even when the text is unchanged; passing
        /// null clears the message.
        /// </summary>
        public void SetUserMessage(string message)
        {
            LastUserMessage = message;
            UserMessageChangedEvent?.Invoke(this, EventArgs.Empty);
        }

        public void SetDwsOptions(string baseUrl)
        {
            // Only stores the URL; Rest reads it for each call, so a change applies to the next
            // REST request.
            dwsUrl = baseUrl;
        }

        /// <summary>
        /// hostPort is "host:port"; seconds is the pause between two connection attempts.
        /// </summary>
        public void SetMqttOptions(string hostPort, string clientId, string user, string password, string baseTopic, int seconds)
        {
            // The last colon splits host and port: "broker:8883" gives host "broker" and port
            // 8883, while "broker" alone falls back to 1883. A port that is not a number makes
            // int.Parse throw after mqttHost is set, leaving the later fields unchanged.
            var colon = hostPort.LastIndexOf(':');
            mqttHost = colon < 0 ? hostPort : hostPort.Substring(0, colon);
            mqttPort = colon < 0 ? 1883 : int.Parse(hostPort.Substring(colon + 1));
            MqttDeviceID = clientId;
            mqttUser = user;
            mqttPassword = password;
            MqttBaseTopic = baseTopic;
            reconnectSeconds = seconds;
        }

        #region MQTT
        /// <summary>
        /// Starts the connection loop in the background: it connects, and reconnects after every
        /// disconnection, until Stop.
        /// </summary>
        public void Start()
        {
            // Stopping first means a second Start replaces the previous client and loop instead of
            // running two of them.
            Stop();
            var client = new MqttClientFactory().CreateMqttClient();
            client.ConnectedAsync += OnConnected;
            client.ApplicationMessageReceivedAsync += HandleReceivedDwsMessage;
            // The subclass hook runs first; a refused connect result carried by the disconnect
            // then goes through Refused, so the refusal code overwrites the user message.
            client.DisconnectedAsync += async e =>
            {
                await OnDisconnected(e);
                if (e.ConnectResult != null && e.ConnectResult.ResultCode != MqttClientConnectResultCode.Success)
                    Refused(e.ConnectResult.ResultCode);
            };
            // Built once per Start, so later SetMqttOptions calls take effect only after the next
            // Start.
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(mqttHost, mqttPort)
                .WithClientId(MqttDeviceID)
                .WithCredentials(mqttUser, mqttPassword)
                .Build();

            mqttClient = client;
            loopCancellation = new CancellationTokenSource();
            var token = loopCancellation.Token;
            loopTask = Task.Run(async () =>
            {
                // Each pass connects only when the client is down; a refused result and a thrown
                // error both set Error and a user message, and the pass then waits before the next
                // try.
                while (!token.IsCancellationRequested)
                {
                    if (!client.IsConnected)
                    {
                        try
                        {
                            Logger.WriteLine("MQTT connecting to {0}:{1} as {2}", mqttHost, mqttPort, MqttDeviceID);
                            // Passing the token lets Stop abort a connect that is still in
                            // progress.
                            var result = await client.ConnectAsync(options, token);
                            if (result.ResultCode != MqttClientConnectResultCode.Success)
                                Refused(result.ResultCode);
                        }
                        catch (Exception ex) when (!token.IsCancellationRequested)
                        {
                            // Only failures while the loop is still running reach the user; once
                            // Stop has cancelled the token, the bare catch below swallows the
                            // resulting exception.
                            clientState = ClientState.Error;
                            SetUserMessage(ex.Message);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Connected: wait for the disconnection. Else the next try comes after the
                    // interval (a failed attempt signals a disconnection too).
                    var interval = TimeSpan.FromSeconds(Math.Max(1, reconnectSeconds));
                    // While connected, the wait ends on a disconnection, on Stop, or after the
                    // interval. The event auto-resets and may still be set from an earlier failed
                    // attempt, so an early wake just passes through the loop again, where
                    // IsConnected decides. Example: reconnectSeconds 0 gives a 1 second interval.
                    if (client.IsConnected)
                        WaitHandle.WaitAny(new[] { MQTTDisconnectedEvent, token.WaitHandle }, interval);
                    else
                        token.WaitHandle.WaitOne(interval);
                }
            });
        }

        /// <summary>
        /// Shared by the loop and the disconnect handler; the message carries the result code's
        /// enum name.
        /// </summary>
        private void Refused(MqttClientConnectResultCode code)
        {
            clientState = ClientState.Error;
            SetUserMessage(string.Format("MQTT connection refused: {0}", code));
        }

        /// <summary>
        /// Ends the connection loop and disconnects; does nothing when not started.
        /// </summary>
        public void Stop()
        {
            // Taking and clearing mqttClient first makes a second Stop, or one before any Start,
            // return at once, and makes later publishes find no client.
            var client = mqttClient;
            if (client == null) return;
            mqttClient = null;
            loopCancellation.Cancel();
            try
            {
                // Each wait is capped at five seconds, so Stop returns even if the loop or the
                // disconnect hangs; a timeout is not an error, and only an exception from a waited
                // task is logged.
                loopTask.Wait(TimeSpan.FromSeconds(5));
                if (client.IsConnected) client.DisconnectAsync().Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                Logger.WriteLine("MQTT stop error [{0}]", ex.Message);
            }
            // Disposed even when waiting or disconnecting failed.
            client.Dispose();
        }

        public Task SubscribeAsync(MqttTopicFilter topicFilter)
        {
            // Uses mqttClient directly, so it needs a running Start; the subclass calls it from
            // its connected hook.
            return mqttClient.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(topicFilter).Build());
        }

        /// <summary>
        /// Publishes obj as JSON on {base}/{device id}/{subTopic}; errors are only logged.
        /// </summary>
        public async Task PublishAsync(string subTopic, object obj)
        {
            // Example: base "dws", device "D1" and subTopic "status" give "dws/D1/status".
            // Serialization runs before the try, so only its errors fault the returned task.
            var topic = string.Format("{0}/{1}/{2}", MqttBaseTopic, MqttDeviceID, subTopic);
            var payload = JsonConvert.SerializeObject(obj);
            try
            {
                var client = mqttClient;
                // Not started, stopped or disconnected all end here as a logged error; nothing is
                // queued for later.
                if (client == null || !client.IsConnected) throw new InvalidOperationException("not connected");
                // QoS 1 means the broker may receive the same message more than once.
                await client.PublishAsync(new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
                    .Build());
                Logger.WriteLine("Published {0} {1}", topic, payload);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Publish error on {0} [{1}]", topic, ex.Message);
            }
        }

        public Task PublishStatusAsync(ulong status)
        {
            // The payload is a JSON object with one STATUS number, for example {"STATUS":26}.
            return PublishAsync("status", new { STATUS = status });
        }

        /// <summary>
        /// Both defaults do nothing; Start registers them on the client events, and OnDisconnected
        /// runs before the refusal check.
        /// </summary>
        public virtual Task OnConnected(MqttClientConnectedEventArgs e) => Task.CompletedTask;

        public virtual Task OnDisconnected(MqttClientDisconnectedEventArgs e) => Task.CompletedTask;

        /// <summary>
        /// Registered by Start as the handler for every message on any subscribed topic.
        /// </summary>
        public abstract Task HandleReceivedDwsMessage(MqttApplicationMessageReceivedEventArgs e);
        #endregion

        #region REST
        /// <summary>
        /// A new client per call, so it always sees the current URL; a null MQTT password is passed
        /// as an empty string.
        /// </summary>
        private RestClient Rest(string deviceId) => new RestClient(dwsUrl, deviceId, mqttPassword ?? "");

        /// <summary>
        /// Pairs the device: the back office answers with the device's new token.
        /// </summary>
        public bool DoAssociation(string deviceId, string deviceTypeName, out string token)
        {
            Oauth2DevicesResponse response;
            // Success needs both HTTP 200 and a non-empty key; token is null when no response
            // object came back.
            var status = Rest(deviceId).Post("/oauth2/devices", new Oauth2Devices { devicecode = deviceId, catdevicetypecode = deviceTypeName }, out response);
            token = response?.authDeviceKey;
            return status == HttpStatusCode.OK && !string.IsNullOrEmpty(token);
        }

        public HttpStatusCode GetExternalServices(string deviceId, out object response)
        {
            // The device id goes both into the client and into the path, for example
            // /devices/D1/services.
            return Rest(deviceId).Get(string.Format("/devices/{0}/services", deviceId), null, out response);
        }

        /// <summary>
        /// Downloads url into path, then reports the result on the feed topic; a failed download
        /// faults the task after its report.
        /// </summary>
        public async Task DownloadFileAsync(string token, Uri url, string path)
        {
            try
            {
                // ResponseHeadersRead lets the body stream into the file rather than being
                // buffered first; a non-success status throws before the file is created.
                using (var response = await httpClient.SendAsync(Request(HttpMethod.Get, url), HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // File.Create overwrites any file already at path.
                    using (var file = File.Create(path))
                        await response.Content.CopyToAsync(file);
                }
                Logger.WriteLine("Downloaded {0} to {1}", url, path);
                // The success report carries only the file name, not the full path.
                await PublishAsync("feed", new Dws.Models.Feed { TOKEN = token, VALUE = Path.GetFileName(path), RESULT = 0 });
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Download error {0} [{1}]", url, ex.Message);
                // The failure report goes out before the rethrow, so continuations that run only
                // on success never start.
                await PublishAsync("feed", new Dws.Models.Feed { TOKEN = token, VALUE = ex.Message, RESULT = 1 });
                throw;
            }
        }

        public Task UploadFileAsync(string token, Uri url, string path)
        {
            // The whole file is read into memory here. This method is not async, so a read error
            // is thrown straight to the caller before any task exists.
            return PostAsFile(token, url, Path.GetFileName(path), File.ReadAllBytes(path));
        }

        /// <summary>
        /// Sends data as a multipart form file named fileName.
        /// </summary>
        public async Task PostAsFile(string token, Uri url, string fileName, byte[] data)
        {
            var request = Request(HttpMethod.Post, url);
            // The form has a TOKEN field, empty when token is null, and a part named "file" whose
            // file name is fileName.
            request.Content = new MultipartFormDataContent
            {
                { new StringContent(token ?? ""), "TOKEN" },
                { new ByteArrayContent(data), "file", fileName }
            };
            try
            {
                using (var response = await httpClient.SendAsync(request))
                    response.EnsureSuccessStatusCode();
                Logger.WriteLine("Uploaded {0} to {1}", fileName, url);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Upload error {0} to {1} [{2}]", fileName, url, ex.Message);
                // Rethrown after logging so the caller's continuation sees a faulted task and can
                // report the failure.
                throw;
            }
        }

        private HttpRequestMessage Request(HttpMethod method, Uri url)
        {
            var request = new HttpRequestMessage(method, url);
            // Added without validation so any text is accepted; no header is set when UserAgent is
            // empty.
            if (!string.IsNullOrEmpty(UserAgent)) request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            return request;
        }
        #endregion
    }
}

/// <summary>
/// Arguments of DWSProgressChangedEventHandler.
/// </summary>
public class DWSProgressChangedEventArgs : EventArgs
{
}
