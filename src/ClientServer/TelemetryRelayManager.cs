/*
 * Queues telemetry events as JSON files in a disk cache and hands them out one at a time through
 * string messages built from TelemetryRelayData. Sending only writes a file named by event type
 * and a new GUID. A RequestToSend message makes OnRelayRequestChangedOnServer return the oldest
 * usable file as DataToSend. OnRelayRequestChangedOnClient passes that payload to a sender
 * delegate and answers with Sent, and a successful Sent deletes the file. The cache folder is
 * trimmed by count and size when an instance is constructed. A separate static method relays an
 * HTTP POST and reports the response through a callback.
 */
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Laerdal.Events.Models.Base;
using System.Reflection;
using Laerdal.Events.Models.Common;
using System.Net;

namespace LLEAP.ClientServer.Util
{
    /// <summary>
    /// Message used in both directions of the relay; which properties matter depends on Message:
    /// RequestToSend carries nothing else, DataToSend carries ID, EventData and EventType, and Sent
    /// carries ID plus IsSuccess.
    /// </summary>
    [Serializable]
    class TelemetryRelayData
    {
        public enum MessageType
        {
            RequestToSend,
            DataToSend,            
            Sent
        }
        /// <summary>
        /// Cache file name without its .json extension, for example SystemDisk_&lt;guid&gt;; a
        /// successful Sent uses it to find the file to delete.
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// Defaults to true, so a message deserialized without this property counts as a success.
        /// </summary>
        public bool IsSuccess { get; set; } = true;
        public MessageType Message { get; set; }
        public string EventData { get; set; }
        public string EventType { get; set; }
    }

    public class TelemetryRelayManager
    {

        private static TelemetryRelayManager? _instance;

        /// <summary>
        /// Limits applied by ClearOldFiles at construction: more than 10000 cached files, or more
        /// than 25,000,000 bytes in total, causes the oldest files to be deleted.
        /// </summary>
        private const int MAX_CACHE_NUM = 10000;
        private const int MAX_CACHE_SIZE_BYTES = 25000000; //25MB, rounded down
        private const string MAIN_APPLICATION = "ri_app";
        /// <summary>
        /// Separates the event type name from the GUID in cache file names; everything before the
        /// first separator is read back as the event type.
        /// </summary>
        private const char TYPE_SEPARATOR = '_';

        private string _cacheFolder;
        public string CacheFolder { get { return _cacheFolder; } }

        /// <summary>
        /// Built only by the SharedContext setter, so until SharedContext is assigned this stays
        /// null and start and end events are cached with a null Context.
        /// </summary>
        private Context _contextObject;
        private Dictionary<string, string> _sharedContext;
        /// <summary>
        /// Assigning a dictionary rebuilds the context object; changing entries of the current
        /// dictionary does not, because only the setter calls CreateContextData.
        /// </summary>
        public Dictionary<string, string> SharedContext { get { return _sharedContext; } set { _sharedContext = value; _contextObject = CreateContextData(); } }

        /// <summary>
        /// Creates the shared instance on the first call and returns that same instance afterwards;
        /// the constructor is public, so other instances working on the same cache folder can also
        /// exist.
        /// </summary>
        public static TelemetryRelayManager Get()
        {
            if (_instance == null)
            {
                _instance = new TelemetryRelayManager();

            }
            return _instance;
        }

        public TelemetryRelayManager()
        {            
            _sharedContext = new Dictionary<string, string>();

            // The cache sits in IoTData/Cache under the configured data folder, and every instance
            // uses this same path.
            _cacheFolder = Path.Combine(new ConfigStore().Build<IBaseFolders>().DataFolder, "IoTData", "Cache");
            if (!Directory.Exists(_cacheFolder))
            {
                Directory.CreateDirectory(_cacheFolder);
            }
            // Trimming happens only when an instance is constructed; no error callback is passed,
            // so delete failures here are not reported.
            ClearOldFiles();
        }



        /// <summary>
        /// Nothing is transmitted here: the event is wrapped and written to the cache folder, and
        /// it leaves the cache only through the RequestToSend/DataToSend exchange. A null or empty
        /// application name falls back to ri_app.
        /// </summary>
        public void SendEvent<T>(T data, string applicationName = MAIN_APPLICATION, string? deviceSerial = null)
            where T : class
        {
            if (string.IsNullOrEmpty(applicationName))
                applicationName = MAIN_APPLICATION;
            Create3GRelayRequest(data, applicationName, deviceSerial);            
        }

        public void SendApplicationStartEvent(long startTimestamp, long readyTimestamp, string applicationName, string deviceSerial)
        {

            var startEvent = ApplicationSessionManager.Get().MakeApplicationStartEvent(startTimestamp, readyTimestamp);
            // Copies the context built from SharedContext onto the event before it is cached.
            startEvent.Context = _contextObject;
            SendEvent(startEvent, applicationName, deviceSerial);            
        }
        public void SendApplicationEndEvent( bool dueToError, string applicationName, string deviceSerial)
        {
            var endEvent = ApplicationSessionManager.Get().MakeApplicationEndEvent(dueToError);
            endEvent.Context = _contextObject;
            SendEvent(endEvent, applicationName, deviceSerial);
        }

        /// <summary>
        /// Maps SMART data onto a SystemDisk event and caches it under ri_app. Missing numeric
        /// readings become -1 and missing flags become false. HaveSmartSupport is true only when
        /// smart_support_is equals SMART_SUPPORT_AVAILABLE.
        /// </summary>
        public void SendSystemDiskEvent(SmartDriveStatusManager.SmartDiskData smartDriveData, string deviceSerial)
        {
            var diskEvent = new Laerdal.Events.Models.Modules.SystemDisk();
            diskEvent.DeviceModel = smartDriveData.device_model;
            diskEvent.FirmWareVersion = smartDriveData.firmware_version;
            diskEvent.HaveSmartSupport = smartDriveData.smart_support_is == SmartDriveStatusManager.SmartDiskData.SMART_SUPPORT_AVAILABLE;
            diskEvent.HostWrites32Mib = smartDriveData.host_writes_32MiB ?? -1;
            diskEvent.IsRepairRequired = smartDriveData.is_repair_required ?? default;
            diskEvent.ModelFamily = smartDriveData.model_family;
            diskEvent.ModuleEventSendingTrigger = Laerdal.Events.Models.Enums.Module.ModuleEventSendingTrigger.EventSent;
            diskEvent.PowerOnHours = smartDriveData.power_on_hours ?? -1;
            diskEvent.RemainingLifetimePercentage = smartDriveData.remaining_lifetime_perc ?? -1;
            diskEvent.SerialNumber = smartDriveData.serial_number;
            diskEvent.SmartSupportEnabled = smartDriveData.smart_support_enabled ?? default;
            diskEvent.SpareBlockCount = smartDriveData.spare_block_count ?? -1;
            diskEvent.TemperatureCelsius = smartDriveData.temperature_celsius ?? -1;
            diskEvent.TotalBadBlockCount = smartDriveData.total_bad_block_count ?? -1;
            diskEvent.Uid = smartDriveData.uuid;

            

            SendEvent(diskEvent, MAIN_APPLICATION, deviceSerial);
        }

        /// <summary>
        /// Fills a new Context by reflection. Each property is matched against a SharedContext key
        /// by its JsonProperty name, or by its C# name when it has none. Keys with no matching
        /// property are ignored, and properties with no matching key keep their default values.
        /// </summary>
        private Context CreateContextData()
        {
            var result = new Context();
            var props = typeof(Context).GetProperties();
            foreach (PropertyInfo prop in props)
            {
                var propName = prop.GetCustomAttribute<Newtonsoft.Json.JsonPropertyAttribute>()?.PropertyName ?? prop.Name;
                if (this.SharedContext.TryGetValue(propName, out var value))
                    prop.SetValue(result, value);
            }
            return result;
        }

        /// <summary>
        /// Relays one HTTP request described by paramValue, a JSON LinkboxRelayRequest. Empty
        /// input, or a request with null httpContent, does nothing. Otherwise the POST runs on a
        /// started Task and the method returns at once, so callback is invoked later from the
        /// response handler. Every failure is reported only through logger.
        /// </summary>
        public static void LinkboxRequestChanged(string paramValue, Action<string> callback, Action<Exception?, string>? logger)
        {
            if (string.IsNullOrEmpty(paramValue))
                return;

            try
            {
                logger?.Invoke(null, $"LinkboxRequestChanged");
                var lbRelay = JsonConvert.DeserializeObject<LinkboxRelayRequest>(paramValue);
                if (lbRelay.httpContent != null)
                {
                    Task task = new Task(() =>
                    {
                        try
                        {
                            var contentBytes = Encoding.UTF8.GetBytes(lbRelay.httpContent);
                            var webRequest = WebRequest.Create(lbRelay.httpUrl);
                            // The body is sent as UTF-8 JSON with a 3000 ms timeout, and
                            // Content-Length is the encoded byte count rather than the string
                            // length.
                            webRequest.Timeout = 3000;
                            webRequest.Method = "POST";
                            webRequest.ContentType = "application/json";
                            webRequest.ContentLength = contentBytes.Length;
                            
                            Stream stream = webRequest.GetRequestStream();
                            stream.Write(contentBytes, 0, contentBytes.Length);
                            stream.Close();

                            // The request object is passed as the async state so the completion
                            // callback can end the call on it.
                            webRequest.BeginGetResponse((o) =>
                            {
                                try
                                {
                                // HttpWebRequest throws a WebException here for non-success status
                                // codes, so those responses reach the catch below and callback is
                                // not called.
                                var response = (o.AsyncState as HttpWebRequest).EndGetResponse(o) as HttpWebResponse;

                                var responseText = "";
                                // A failure while reading the body is ignored: the response is
                                // still reported, with an empty httpContent and the real status
                                // code.
                                try
                                {
                                    var reader = new StreamReader(response.GetResponseStream());
                                    responseText = reader.ReadToEnd();
                                    reader.Close();
                                }
                                catch
                                {

                                }
                                LinkboxRelayResponse lbResponse = new LinkboxRelayResponse();
                                lbResponse.httpContent = responseText;
                                lbResponse.httpStatusCode = (int)response.StatusCode;
                                // The request's keys are copied unchanged into the response.
                                lbResponse.keys = lbRelay.keys;
                                callback(JsonConvert.SerializeObject(lbResponse));
                                response.Close();
                                }
                                catch(Exception ex)
                                {
                                    logger?.Invoke(ex, "Error reading relay stream");
                                }
                            },
                            webRequest);
                        }
                        catch (Exception e)
                        {
                            logger?.Invoke(e, "Error sending routed data");
                        }
                    });
                    task.Start();
                }
            }
            catch (Exception e)
            {
                logger?.Invoke(e, "Error deserializing linkbox hardware data");
            }

        }

        /// <summary>
        /// Wraps data with the current application session id and the device serial, then writes it
        /// to a new file named after T and a fresh GUID, for example SystemDisk_&lt;guid&gt;.json.
        /// The type is recovered later by splitting on the first underscore, so a type whose name
        /// contains an underscore is read back as its first segment only.
        /// </summary>
        public void Create3GRelayRequest<T>(T data, string applicationName, string? deviceSerial)
            where T : class
        {
            var iotEvent = IoTEvent.MakeEvent(data, applicationName, ApplicationSessionManager.Get().ApplicationSessionId, deviceSerial);
            var serializedData = JsonConvert.SerializeObject(iotEvent);
            File.WriteAllText(Path.Combine(_cacheFolder, $"{typeof(T).Name}{TYPE_SEPARATOR}{Guid.NewGuid()}.json"), serializedData);

        }
        /// <summary>
        /// Handles a DataToSend message by passing its EventData and EventType to sender, and
        /// returns a Sent message with the same ID whose IsSuccess mirrors sender's result. Returns
        /// (null, false) for empty input, any other message type, a DataToSend with IsSuccess
        /// false, a deserialization error, or an exception thrown by sender.
        /// </summary>
        public (string?, bool sentok) OnRelayRequestChangedOnClient(string data, Func<string, string, bool> sender, Action<Exception?, string>? error)
        {
            if (!string.IsNullOrEmpty(data))
            {
                try
                {
                    var relayData = JsonConvert.DeserializeObject<TelemetryRelayData>(data);
                    if (relayData.Message == TelemetryRelayData.MessageType.DataToSend)
                    {
                        if (relayData.IsSuccess)
                        {
                            try
                            {
                                if (sender(relayData.EventData, relayData.EventType))
                                    return (Create3GRelaySendSuccess(relayData.ID), true);
                                else
                                    return (Create3GRelaySendError(relayData.ID), false);
                            }
                            catch (Exception e)
                            {
                                error?.Invoke(e, $"Error when receiving data to send: {e}");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    error?.Invoke(e, $"Error deserializing {nameof(OnRelayRequestChangedOnClient)}: {e}");
                }
            }
            return (null, false);
        }

        /// <summary>
        /// RequestToSend returns a DataToSend holding the oldest usable cached file, or a
        /// DataToSend with IsSuccess false when none qualifies. Sent deletes the acknowledged file
        /// and returns null. Empty input, other message types and caught exceptions also return
        /// null.
        /// </summary>
        public string? OnRelayRequestChangedOnServer(string data, Action<Exception?, string>? error)
        {
            if (!string.IsNullOrEmpty(data))
            {
                try
                {
                    var relayData = JsonConvert.DeserializeObject<TelemetryRelayData>(data);
                    switch (relayData.Message)
                    {
                        case TelemetryRelayData.MessageType.RequestToSend:
                            {
                                try
                                {
                                    FileInfo? file = null;
                                    string? filename = null;
                                    string? type = null;
                                    DirectoryInfo d = new DirectoryInfo(_cacheFolder);
                                    // Ordered oldest first by creation time, so events go out in
                                    // the order they were cached.
                                    var fileQueue = d.GetFiles().OrderBy(p => p.CreationTime).ToList();
                                    int i = 0;
                                    while (fileQueue.Count > i && file == null)
                                    {
                                        file = fileQueue[i];
                                        fileQueue.RemoveAt(i);
                                        // Files over 50000 bytes are deleted instead of sent; the
                                        // entry has already been removed from fileQueue, so
                                        // leaving i unchanged moves on to the next file.
                                        if (file.Length > 50000)
                                        {
                                            error?.Invoke(null, $"Cached IoT data too big for transfer: {file.FullName} is {file.Length} b");
                                            File.Delete(file.FullName);
                                            file = null;
                                            continue;
                                        }
                                        filename = Path.GetFileNameWithoutExtension(file.Name);
                                        // For SystemDisk_<guid>.json the ID becomes
                                        // SystemDisk_<guid> and the type becomes SystemDisk.
                                        type = filename.Split(TYPE_SEPARATOR)[0];

                                        if (string.IsNullOrEmpty(filename) || string.IsNullOrEmpty(type))
                                        {
                                            error?.Invoke(null, $"Cached item without id or type: " + file.Name);
                                            i++;
                                            file = null;
                                        }
                                    }
                                    // No file qualified, which includes an empty cache, so the
                                    // reply is a DataToSend with IsSuccess false.
                                    if (file == null)
                                        return Create3GRelaySendRequestError();

                                    // The file is not deleted here. It stays cached until a
                                    // successful Sent arrives, so a failed or lost reply leaves it
                                    // to be offered again on the next request.
                                    var dataString = File.ReadAllText(file.FullName);
                                    return Create3GRelaySendRequestData(filename, dataString, type);
                                } 
                                catch (Exception e)
                                {
                                    error?.Invoke(null, $"Error when receiving request to send: {e}");
                                }
                                break;
                            }
                        case TelemetryRelayData.MessageType.Sent:
                            {
                                try
                                {

                                    // A Sent with IsSuccess false deletes nothing, which leaves
                                    // the file to be picked again. A successful Sent is acted on
                                    // only when its ID resolves to a file directly inside the
                                    // cache folder.
                                    if (relayData.IsSuccess && !IsCacheFileId(relayData.ID))
                                    {
                                        error?.Invoke(null, "Invalid cached item id: " + relayData.ID);
                                    }
                                    else if (relayData.IsSuccess)
                                    {
                                        var filename = Path.Combine(_cacheFolder, $"{relayData.ID}.json");
                                        if (File.Exists(filename))
                                        {
                                            File.Delete(filename);
                                        }
                                        else
                                        {
                                            // Falls back to deleting every file whose name is the
                                            // ID followed by any extension.
                                            error?.Invoke(null, "Missing file or info for " + relayData.ID + ", removing by pattern instead");
                                            var files = Directory.GetFiles(_cacheFolder, relayData.ID + ".*");
                                            foreach (var file in files)
                                            {
                                                File.Delete(file);
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    error?.Invoke(e, $"Error when removing cached data: {e}");
                                }
                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    error?.Invoke(e, $"Error deserializing {nameof(OnRelayRequestChangedOnServer)}: {e}");
                }
            }
            return null;
        }


        /// <summary>
        /// Builds the message that starts one exchange; it carries no ID or data.
        /// </summary>
        public string Create3GRelaySendRequest()
        {
            return JsonConvert.SerializeObject(new TelemetryRelayData() { Message = TelemetryRelayData.MessageType.RequestToSend });
        }
        /// <summary>
        /// Tells the requester that no cached file is available; ID, EventData and EventType stay
        /// null.
        /// </summary>
        public string Create3GRelaySendRequestError()
        {
            return JsonConvert.SerializeObject(new TelemetryRelayData() { Message = TelemetryRelayData.MessageType.DataToSend, IsSuccess = false });
        }
        public string Create3GRelaySendRequestData(string id, string data,string type)
        {
            return JsonConvert.SerializeObject(new TelemetryRelayData() { Message = TelemetryRelayData.MessageType.DataToSend, IsSuccess = true, EventData = data, EventType = type, ID = id});
        }
        public string Create3GRelaySendSuccess(string id)
        {
            return JsonConvert.SerializeObject(new TelemetryRelayData() { Message = TelemetryRelayData.MessageType.Sent, IsSuccess = true, ID = id });
        }
        public string Create3GRelaySendError(string id)
        {
            return JsonConvert.SerializeObject(new TelemetryRelayData() { Message = TelemetryRelayData.MessageType.Sent, IsSuccess = false, ID = id});
        }

        /// <summary>
        /// Accepts an ID only when it is non-empty, is not . or .., and has no invalid file name
        /// characters, and when ID plus .json resolves to a path whose parent folder equals the
        /// cache folder, compared case-insensitively. For example, abc_123 resolves to
        /// &lt;cache&gt;/abc_123.json and passes.
        /// </summary>
        private bool IsCacheFileId(string? id)
        {
            if (string.IsNullOrEmpty(id) || id == "." || id == ".." || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;
            // Trailing separators are trimmed because GetDirectoryName returns the parent without
            // one, and the two strings must match exactly.
            var cacheRoot = Path.GetFullPath(_cacheFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(Path.Combine(cacheRoot, id + ".json"));
            return string.Equals(Path.GetDirectoryName(fullPath), cacheRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes cached files oldest first until no more than MAX_CACHE_NUM remain and the total
        /// size is no more than MAX_CACHE_SIZE_BYTES. Sizes are summed once up front and reduced as
        /// files are deleted; for example, 10050 small files lead to the 50 oldest being deleted.
        /// </summary>
        private void ClearOldFiles(Action<Exception?, string>? errorCallback = null)
        {
            DirectoryInfo d = new DirectoryInfo(_cacheFolder);
            FileInfo[] files = d.GetFiles().OrderBy(p => p.CreationTime).ToArray();
            int num = files.Length;
            int logicalDeleteIndex = 0;
            long size = 0;
            foreach (FileInfo file in files)
            {
                size += file.Length;
            }
            int iter = 0;
            // Caps a single call at 100 deletion attempts, so a cache far over its limits shrinks
            // by at most 100 files per construction.
            const int MAX_ITERATIONS = 100;
            while (iter < MAX_ITERATIONS && ((num - logicalDeleteIndex > MAX_CACHE_NUM) || (size > MAX_CACHE_SIZE_BYTES)))
            {
                iter++;
                try
                {
                    // logicalDeleteIndex advances before the delete, so a file whose delete throws
                    // is not attempted again on the next pass.
                    if (logicalDeleteIndex < files.Length)
                    {
                        var fileToDelete = files[logicalDeleteIndex];
                        logicalDeleteIndex++;
                        File.Delete(fileToDelete.FullName);
                        size -= fileToDelete.Length;
                    }
                }
                catch (Exception e)
                {
                    if (errorCallback != null) errorCallback(e, $"Error deleting cache file: {e}");
                }
            }
        }
    }
}
