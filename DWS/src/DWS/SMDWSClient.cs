/*
 * Runs device commands that arrive as JSON on the ctrl topic and answers each one on the feed
 * topic with the command's token and RESULT 0 or 1. A command code must be a name in Commands and
 * must be allowed for the device model before the switch runs it. Most cases either route a
 * request to the driver or move files over HTTP with the base class helpers. Status events from
 * the driver are turned into a number and published only when it differs from the last one seen.
 * Device info is read from the driver on first use and refreshed by each identity report, which
 * the connect chain also sends.
 */
using Fennerex.Components.Diagnostics;
using Fennerex.Components.LanviLinManager;
using MQTTnet;
using Dws.Models;
using Newtonsoft.Json;
using BRITEVEX.dotnet.device;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Helpers;

namespace DWS
{
    public class SMDWSClient : DWSClient
    {
        /// <summary>
        /// previousStatus starts at ulong.MaxValue so the first status seen is published, unless
        /// that status is itself MaxValue.
        /// </summary>
        private ulong lastStatus = 0;
        private ulong previousStatus = ulong.MaxValue;

        /// <summary>
        /// Driver singleton; every device request in this class goes through its RouteRequest.
        /// </summary>
        public LanviLinDriver smDriver = LanviLinDriver.Instance;

        public enum Commands
        {
            CD_STATUS,
            CD_REBOOT,
            CD_GET_CLOCK,
            CD_SET_CLOCK,
            CD_LOG,
            CD_FIRMWARE,
            CD_IDENTITY,
            CD_GET_MODULES_STATUS,
            CD_FIRMWARE_ABORT,
            CD_GET_INVENTORY,
            CD_DB_RESYNC,
        };

        /// <summary>
        /// Maps each command to the models that may run it, where "ALL" allows any model.
        /// CD_SET_CLOCK has no entry, so it is always answered with UNSUPPORTED_COMMAND.
        /// </summary>
        private Dictionary<Commands, List<string>> AllowedCommand = new Dictionary<Commands, List<string>>
        {
            [Commands.CD_STATUS] = new List<String>{"ALL"},
            [Commands.CD_REBOOT] = new List<String>{"ALL"},
            [Commands.CD_GET_CLOCK] = new List<String>{"ALL"},
            [Commands.CD_LOG] = new List<String>{"ALL"},
            [Commands.CD_FIRMWARE] = new List<String>{"EXTREME", "EXTREME_PLUS", "ADVANCE", "ADVANCE_PLUS", "PROFESSIONAL", "SMART"},
            [Commands.CD_FIRMWARE_ABORT] = new List<String>{"EXTREME", "EXTREME_PLUS", "ADVANCE", "ADVANCE_PLUS", "PROFESSIONAL", "SMART"},
            [Commands.CD_IDENTITY] = new List<String>{"ALL"},
            [Commands.CD_GET_MODULES_STATUS] = new List<String>{"ALL"},
            [Commands.CD_GET_INVENTORY] = new List<String>{"ALL"},
            [Commands.CD_DB_RESYNC] = new List<String>{"ALL"}
        };

        public SMDWSClient() : base()
        {
            smDriver.StatusOccuredEvent -= SmDriver_StatusOccuredEvent;
            smDriver.StatusOccuredEvent += SmDriver_StatusOccuredEvent;
            // Sent as the User-Agent header on downloads and uploads.
            UserAgent = "Lanvilin/1.0";
        }
        private DeviceInfo _internal_deviceInfo = null;
        /// <summary>
        /// The first read asks the driver and caches the result, and SendIdentity replaces the
        /// cache. If the driver call throws, nothing is cached and the next read tries again.
        /// </summary>
        private DeviceInfo _deviceInfo => _internal_deviceInfo ?? (_internal_deviceInfo = GetDeviceInfo());

        private void SmDriver_StatusOccuredEvent(StatusChangedEventArgs e, CashUnitType cashUnitType)
        {
            // Only the two device-status kinds with a DeviceStatus payload count; all other
            // events, and the cash unit type, are ignored.
            if ((e.StatusChanged == StatusChanged.DEVICE_STATUS_BITMASK || e.StatusChanged == StatusChanged.DEVICE_STATUS) && e.Data is DeviceStatus)
            {
                var deviceStatus = e.Data as DeviceStatus;
                lastStatus = Helpers.ToDws.Helpers.ToDwsStatus(deviceStatus);
                // Example: statuses 0x1A, 0x1A, 0x08 publish twice, first 0x1A and then 0x08.
                // previousStatus is updated once the publish has started, whether or not it
                // succeeds.
                if (previousStatus != lastStatus)
                {
                    Logger.WriteLine($"notify DEVICE_STATUS_CHANGED on DWS {lastStatus.ToString("X")}");

                    SendStatus();
                    previousStatus = lastStatus;
                }
            }
        }

        /// <summary>
        /// Publishes the latest status even when it was already sent; CD_STATUS and the connect
        /// chain use it to resend.
        /// </summary>
        Task SendStatus()
        {
            return PublishStatusAsync(lastStatus);
        }

        public override Task HandleReceivedDwsMessage(MqttApplicationMessageReceivedEventArgs obj)
        {
            // An empty payload is logged and dropped with no feed reply, since it carries no token
            // to answer.
            if (obj.ApplicationMessage.Payload.IsEmpty)
            {
                Logger.WriteLine("ERROR: ApplicationMessage.Payload is null");
                return Task.CompletedTask;
            }

            Logger.WriteLine("### RECEIVED APPLICATION MESSAGE ###");
            Logger.WriteLine("+ Topic = " + obj.ApplicationMessage.Topic);
            Logger.WriteLine("+ Payload = " + obj.ApplicationMessage.ConvertPayloadToString());
            Logger.WriteLine(string.Format("+ QoS = {0}", obj.ApplicationMessage.QualityOfServiceLevel));
            Logger.WriteLine(string.Format("+ Retain = {0}", obj.ApplicationMessage.Retain));
            Logger.WriteLine("");

            DwsCtrl cmd = new DwsCtrl();
            try
            {
                var payload = obj.ApplicationMessage.ConvertPayloadToString();

                Logger.WriteLine("Received message topic:{0} payload: {1}", obj.ApplicationMessage.Topic, payload);
                // A JSON null payload becomes an empty DwsCtrl; a parse error goes to the catch at
                // the end.
                cmd = JsonConvert.DeserializeObject<DwsCtrl>(payload) ?? new DwsCtrl();

                // Matches enum names exactly and case-sensitively: "CD_STATUS" passes, while
                // "cd_status" or "0" gets UNKNOWN_COMMAND. A null CODE makes IsDefined throw,
                // which ends in the final catch.
                if (!Enum.IsDefined(typeof(Commands), cmd.CODE))
                {
                    Logger.WriteLine("Unknown code [{0}]", cmd.CODE);
                    // Feed replies here and in the cases below are not awaited; PublishAsync logs
                    // its own failures.
                    PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, VALUE = "UNKNOWN_COMMAND", RESULT = 1 });
                }
                else
                {
                    var command = Enum.Parse(typeof(Commands), cmd.CODE);
                    // Reading _deviceInfo here may call the driver when this is the first command
                    // received.
                    if (!IsAllowedCommad(command, _deviceInfo.device.model))
                    {
                        Logger.WriteLine("UNSUPPORTED_COMMAND [{0}-{1}]", cmd.CODE, _deviceInfo.device.model);
                        PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, VALUE = "UNSUPPORTED_COMMAND", RESULT = 1 });
                        return Task.CompletedTask;
                    }

                    switch (command)
                    {
                        case Commands.CD_IDENTITY:
                            // SendIdentity is not async, so a missing network interface throws
                            // here and the final catch answers with RESULT 1.
                            SendIdentity();
                            break;

                        case Commands.CD_GET_CLOCK:
                            // Reports the host's UTC time in ISO 8601 form with a Z suffix; the
                            // driver is not asked.
                            var devicetime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                            PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, VALUE = devicetime, RESULT = 0 });
                            break;
                        case Commands.CD_STATUS:
                            // The feed reply runs after the status publish, whether or not that
                            // publish succeeded, and carries the status in decimal.
                            SendStatus().ContinueWith(e =>
                            {
                                PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, VALUE = lastStatus.ToString(), RESULT = 0 });
                            });
                            
                            break;
                        case Commands.CD_REBOOT:
                            // The reply goes out right after the reboot request is routed, with an
                            // empty value.
                            smDriver.RouteRequest(new InternalLanviLinDriverRequest(SMCommands.SM_COMMAND_REBOOT));
                            PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, VALUE = "", RESULT = 0 });
                            break;
                        case Commands.CD_FIRMWARE:
                            // The firmware, log and module status commands need a URL; without one
                            // they answer COMMAND_ERROR.
                            if (String.IsNullOrEmpty(cmd.URL))
                            {
                                Logger.WriteLine("ERROR: Url isNullOrEmpty");
                                PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, VALUE = "COMMAND_ERROR", RESULT = 1 });
                                return Task.CompletedTask;
                            }
                            // Returns at once; DownloadFileAsync sends the feed result itself.
                            HandleFirmwareDownload(cmd.TOKEN, cmd.URL);
                            break;
                        case Commands.CD_LOG:
                            if (String.IsNullOrEmpty(cmd.URL))
                            {
                                Logger.WriteLine("ERROR: Url isNullOrEmpty");
                                PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, VALUE = "COMMAND_ERROR", RESULT = 1 });
                                return Task.CompletedTask;
                            }
                            // The upload and its feed report both happen inside HandleLogUpload.
                            HandleLogUpload(cmd.TOKEN, cmd.URL);
                            break;
                        case Commands.CD_GET_MODULES_STATUS:
                            if (String.IsNullOrEmpty(cmd.URL))
                            {
                                Logger.WriteLine("ERROR: Url isNullOrEmpty");
                                PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, VALUE = "COMMAND_ERROR", RESULT = 1 });
                                return Task.CompletedTask;
                            }
                            // A driver failure throws before the task exists and reaches the final
                            // catch; an upload failure faults the task, and the continuation
                            // reports RESULT 1.
                            HandleGetModulesStatus(cmd.TOKEN, cmd.URL).ContinueWith(e =>
                            {
                                PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, VALUE = "", RESULT = e.IsFaulted ? 1 : 0 });
                            });
                            break;
                        case Commands.CD_GET_INVENTORY:
                            // No URL check here: a null or malformed URL makes new Uri throw
                            // synchronously, and the final catch answers with RESULT 1.
                            HandleGetInventory(cmd.TOKEN, cmd.URL).ContinueWith(e =>
                            {
                                PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, VALUE = "", RESULT = e.IsFaulted ? 1 : 0 });
                            });
                            break;
                        case Commands.CD_DB_RESYNC:
                            int resynced = 0;
                            int errorCode = 0;
                            try
                            {
                                // Runs synchronously inside the message handler; the reply value
                                // is the returned count, or 0 with RESULT 1 when the resync
                                // throws.
                                resynced = CloudDBSync.Instance.ResyncAll();
                            }
                            catch (Exception)
                            {
                                errorCode = 1;
                            }
                            PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, VALUE = resynced.ToString(), RESULT = errorCode });
                            break;
                        // CD_FIRMWARE_ABORT is allowed for some models but has no case, so it ends
                        // here.
                        default:
                            Logger.WriteLine("NOT_IMPLEMENTED:[{0}]", cmd.CODE);
                            PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, VALUE = "NOT_IMPLEMENTED", RESULT = 1 });
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error reply has no VALUE and is skipped only for an empty token; a null
                // token still gets a reply.
                if (cmd.TOKEN != "")
                {
                    PublishAsync("feed", new Feed { TOKEN = cmd.TOKEN, RESULT = 1 });
                }
                Logger.WriteLine("Error on process command [code:{0}, {1}]", cmd.CODE, ex.Message);
            }
            return Task.CompletedTask;

        }

        bool IsAllowedCommad(object command, string model)
        {
            // The command arrives boxed and is cast back to Commands. Example: CD_FIRMWARE for a
            // model missing from its list is refused, while CD_STATUS passes for any model through
            // "ALL"; the model must match exactly.
            return AllowedCommand.ContainsKey((Commands)command) && (AllowedCommand[(Commands)command].Contains("ALL") || AllowedCommand[(Commands)command].Contains(model));
        }
            

        private static bool HasAttr(ExpandoObject expando, String key)
        {
            return ((IDictionary<String, Object>)expando).ContainsKey(key);
        }

        private Task HandleGetModulesStatus(string token, String url)
        {
            // Any driver status other than 200 throws synchronously, before an upload task exists.
            // ASCII encoding turns each non-ASCII character of the answer into '?'.
            HttpResponse response = (HttpResponse)smDriver.RouteRequest(new InternalLanviLinDriverRequest(SMCommands.SM_COMMAND_MODULE_STATUS));
            if (response.Status != System.Net.HttpStatusCode.OK) throw new Exception(response.Status.ToString());
            return PostAsFile(token, new Uri(url), "modulesstatus.json", System.Text.Encoding.ASCII.GetBytes(response.Response));
        }

        private Task HandleGetInventory(String token, String url)
        {
            // Same flow as the module status, with the inventory request and the file name
            // getinventory.json.
            HttpResponse response = (HttpResponse)smDriver.RouteRequest(new InternalLanviLinDriverRequest(SMCommands.SM_COMMAND_GET_INVENTORY));
            if (response.Status != System.Net.HttpStatusCode.OK) throw new Exception(response.Status.ToString());
            return PostAsFile(token, new Uri(url), "getinventory.json", System.Text.Encoding.ASCII.GetBytes(response.Response));
        }


        private void HandleFirmwareDownload(string token, string url)
        {
            // The firmware is always saved as lanvilin.bin in the working directory, overwriting
            // any earlier download.
            string downloadFileName = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "lanvilin.bin");
            // The install step runs only when the download completed; on failure DownloadFileAsync
            // has already sent RESULT 1.
            DownloadFileAsync(token, new Uri(url), downloadFileName).ContinueWith((e) =>
            {
                ProcessFirmwareUpdate(downloadFileName);
            }, TaskContinuationOptions.OnlyOnRanToCompletion
            );
        }

        private void ProcessFirmwareUpdate(String filename)
        {
            // On other platforms the downloaded file stays where it is and nothing more happens.
            if (Fennerex.Utility.Platform.Info.IsLinux)
            {
                try
                {
                    // The target is the same file name under /var/lib/ftp/update; an existing copy
                    // is deleted first because File.Copy without overwrite throws when the target
                    // exists.
                    string newFile = System.IO.Path.Combine("/var/lib/ftp/update", System.IO.Path.GetFileName(filename));
                    if (System.IO.File.Exists(newFile))
                    {
                        Logger.WriteLine("File already exist...removing [{0}]", newFile);
                        System.IO.File.Delete(newFile);
                    }
                    Logger.WriteLine("Copy file to [{0}]", newFile);
                    // Mode 755 is set on the downloaded file before it is copied, and the download
                    // is then deleted.
                    Chmod(filename, "755");
                    System.IO.File.Copy(filename, newFile);
                    System.IO.File.Delete(filename);
                }
                catch (Exception ex)
                {
                    // The whole exception is logged as JSON; nothing goes to the feed, which
                    // already got RESULT 0 from the download.
                    Logger.WriteLine("Exception on copy/delete file for update [{0}]", JsonConvert.SerializeObject(ex));
                }

            }
        }

        private void Chmod(String filename, String mode)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = "chmod";
            // The file name is quoted, with inner double quotes escaped, so a path with spaces
            // stays one argument; the exit code is not checked.
            p.StartInfo.Arguments = string.Format("{0} \"{1}\"", mode, filename.Replace("\"", "\\\""));
            p.Start();

            // Wait for the process to exit.
            p.WaitForExit();
        }
        public Object GetSerialNumber()
        {
            // Reads the serial from the cached device info, calling the driver on first use.
            return _deviceInfo.device.serial;
        }

        private void HandleLogUpload(string token, string url)
        {
            List<String> locations = new List<string>();
            // A pattern entry: every file directly in the log folder under the working directory.
            locations.Add(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "log", "*"));
            if (Fennerex.Utility.Platform.Info.IsLinux)
            {
                // A plain folder, which GetAllFilesFromList expands to its top-level files only.
                locations.Add("/var/log");
            }

            // Expansion runs outside the try; GetAllFilesFromList deals with its own per-item
            // failures.
            var fileInDirectory = ZipFileCreator.GetAllFilesFromList(locations);
            String zipFileName = "";
            try
            {
                // A fixed temporary name in the working directory; CreateZipFile deletes any
                // leftover one first.
                zipFileName = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "tmpfilelog.zip");
                ZipFileCreator.CreateZipFile(zipFileName, fileInDirectory);

                // UploadFileAsync reads the zip synchronously, so a read error lands in the catch
                // below. An upload error faults the task, and the continuation reports RESULT 1.
                // The zip is deleted in both cases.
                UploadFileAsync(token, new Uri(url), zipFileName).ContinueWith((t) =>
                {
                    PublishAsync("feed", new Feed { TOKEN = token, VALUE = System.IO.Path.GetFileName(zipFileName), RESULT = t.IsFaulted ? 1 : 0 });
                    if (System.IO.File.Exists(zipFileName))
                    {
                        System.IO.File.Delete(zipFileName);
                    }
                }
                );
            }
            catch (Exception ex)
            {
                Logger.WriteLine("LOGUploadError {0}", ex.Message);
                PublishAsync("feed", new Feed { TOKEN = token, VALUE = "", RESULT = 1 });
                if (System.IO.File.Exists(zipFileName))
                {
                    System.IO.File.Delete(zipFileName);
                }
            }
        }

        private Task SendIdentity()
        {
            try
            {
                // Refreshes the cache so the identity reflects the driver's current answer.
                _internal_deviceInfo = GetDeviceInfo();
                var nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                // First throws when no Ethernet interface is up, and an interface without an IPv4
                // address makes the next lookup throw; both end in the catch below.
                var ethernet = nics.First(nic =>
                    nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet &&
                    nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);
                var firstIpv4Address = ethernet.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Address.ToString();
                // PhysicalAddress.ToString gives the hex digits with no separators.
                var firstMacAddress = ethernet.GetPhysicalAddress().ToString();

                return PublishAsync("identity", new Identity
                {
                    NAME = GetDeviceID(),
                    MODEL = _deviceInfo.device.model,
                    IP = firstIpv4Address,
                    MAC_ADDRESS = firstMacAddress,
                    EXTRA_DATA = new Extradata
                    {
                        BSP_VERSION = Fennerex.Utility.Platform.Info.OSVersion,
                        DRIVER_VERSION = _deviceInfo.device.driverVersion,
                        ACTIVATION_KEY = _deviceInfo.license.licenseKey,
                        HID = _deviceInfo.license.activationKey
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Exception on SendIdentity [{0}] ", ex.Message);
                // Rethrown so the command handler answers with RESULT 1. In the connect chain this
                // skips only the step that clears the user message, and the status is still sent.
                throw;
            }

        }

        private DeviceInfo GetDeviceInfo()
        {
            // The driver's answer text is parsed as DeviceInfo JSON; a null or invalid answer
            // throws here.
            HttpResponse response = (HttpResponse)smDriver.RouteRequest(new InternalLanviLinDriverRequest(SMCommands.SM_COMMAND_GET_DEVICE_INFO));
            return JsonConvert.DeserializeObject<DeviceInfo>(response.Response);
        }

        public bool DoAssociation(out string token)
        {
            token = "";
            // The type name is the model with an SM_ prefix: model "X" gives "SM_X".
            return DoAssociation(GetDeviceID(), string.Format("SM_{0}", _deviceInfo.device.model), out token);
        }

        public System.Net.HttpStatusCode GetExternalServices(out object response)
        {
            return GetExternalServices(GetDeviceID(), out response);
        }

        #region MQTT Connection Handlers
        public override async Task OnConnected(MqttClientConnectedEventArgs arg)
        {
            Logger.WriteLine("Connected");
            // Marked Connected before subscribing, so a failed subscription still leaves the state
            // Connected.
            clientState = ClientState.Connected;
            try
            {
                // Subscribes to {base}/{device id}/ctrl at QoS 2 and asks the broker to send
                // retained messages at subscribe, so a command retained while the device was
                // offline arrives now.
                await SubscribeAsync(new MqttTopicFilterBuilder()
                        .WithTopic($"{MqttBaseTopic}/{MqttDeviceID}/ctrl")
                        .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.ExactlyOnce)
                        .WithRetainHandling(MQTTnet.Protocol.MqttRetainHandling.SendAtSubscribe)
                        .Build()
                    ).ContinueWith(antecedent =>
                    {
                        // Each step checks only the step just before it, and a step that skips its
                        // work still counts as completed. So a failed subscription skips only the
                        // conn message, while identity, message clearing and status still run.
                        if (antecedent.Status == TaskStatus.RanToCompletion)
                            PublishAsync("conn", new Conn { CONNECTED = 1 });
                    }
                    ).ContinueWith(antecedent =>
                    {
                        if (antecedent.Status == TaskStatus.RanToCompletion)
                            SendIdentity();
                    }).ContinueWith(antecedent =>
                    {
                        if (antecedent.Status == TaskStatus.RanToCompletion)
                            SetUserMessage(null);
                    }).ContinueWith(antecedent =>
                    {
                        if (antecedent.Status == TaskStatus.RanToCompletion)
                            SendStatus();
                    });
            }
            catch (Exception)
            {
            }
        }
        #endregion

        public override Task OnDisconnected(MqttClientDisconnectedEventArgs arg)
        {
            // Any reason other than a normal disconnect is an error, and the user message changes
            // only when an exception came with it.
            if (arg.Reason != MqttClientDisconnectReason.NormalDisconnection)
            {
                clientState = ClientState.Error;
                if (arg.Exception != null) SetUserMessage(arg.Exception?.Message);
            }
            else
            {
                clientState = ClientState.Disconnected;
                SetUserMessage(null);
            }
            Logger.WriteLine("Disconnected [{0}]", JsonConvert.SerializeObject(arg));
            MQTTDisconnectedEvent.Set();
            return Task.CompletedTask;
        }


    }
}
