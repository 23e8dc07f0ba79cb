/*
 * Builds IoT event envelopes around a payload. Each call creates a fresh GUID and UTC millisecond
 * timestamp, queries WMI for the BIOS UUID and serial number, and reads the version file; nothing
 * is cached between calls. A supplied serial number replaces the BIOS query.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using Laerdal.Events.Models.Base;

namespace LLEAP.ClientServer.Util
{
    public static class IoTEvent
    {
        private const string MAIN_APPLICATION_NAMESPACE = "LLEAP";
        private const string NOT_APPLICABLE_TEXT = "N/A";
        private const string VER_FILENAME = "ver.txt";

        public static Event<T> MakeEvent<T>(T data, string applicationName, string applicationSessionId, string serialNumber = null) where T : class
        {
            return new Event<T>
            {
                EventUid = Guid.NewGuid().ToString(),
                EventTimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                DeviceUid = GetBiosUuid(),
                DeviceSerialNumber = serialNumber ?? GetBiosSerialNumber(),

                ApplicationName = applicationName,
                ApplicationNamespace = MAIN_APPLICATION_NAMESPACE,
                ApplicationSessionId = applicationSessionId,
                ApplicationVersion = GetApplicationVersion(),

                Data = data
            };
        }

        private static string GetApplicationVersion()
        {
            // The path is relative to the current working directory. The text is returned as-is,
            // including any trailing newline.
            if (File.Exists(VER_FILENAME))
                return File.ReadAllText(VER_FILENAME);
            return "0.0.0.0";
        }

        #region Get device properties

        /// <summary>
        /// MakeEvent passes no callback, so failures fall back to "N/A" silently. A null UUID
        /// property throws inside the try and also gives "N/A". The first non-empty value is
        /// returned in lower case.
        /// </summary>
        private static string GetBiosUuid(Action<Exception, string> errorCallback = null)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("Select UUID From Win32_ComputerSystemProduct"))
                {
                    foreach (var o in searcher.Get().Cast<ManagementObject>())
                    {
                        var result = o["UUID"].ToString().ToLower();
                        if (!string.IsNullOrEmpty(result))
                        {
                            return result;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errorCallback?.Invoke(e, "No bios uuid found");
            }

            return NOT_APPLICABLE_TEXT;
        }

        /// <summary>
        /// Returns the first non-empty BIOS serial number; a null property or query failure gives
        /// "N/A".
        /// </summary>
        private static string GetBiosSerialNumber(Action<Exception, string> errorCallback = null)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("Select * FROM Win32_BIOS"))
                {
                    foreach (var o in searcher.Get().Cast<ManagementObject>())
                    {
                        var result = o["SerialNumber"].ToString();
                        if (!string.IsNullOrEmpty(result))
                        {
                            return result;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errorCallback?.Invoke(e, "No bios serial number found");
            }

            return NOT_APPLICABLE_TEXT;
        }

        #endregion
    }
}
