/*
 * Provides one process-wide session identity and device description for IoT application events.
 * The single instance is built by the static field initializer. Its constructor generates a random
 * session GUID and builds the Device record once, including a WMI query for the OS name. Every
 * start event reuses that same Device object, while end events carry only the closing cause.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Laerdal.Events.Models;
using Laerdal.Events.Models.Common;
using Laerdal.Events.Models.Enums;

namespace LLEAP.ClientServer.Util
{
    public class ApplicationSessionManager
    {
        public string ApplicationSessionId
        {
            get
            {
                return _applicationSessionId;
            }
        }

        private const string NOT_APPLICABLE_TEXT = "N/A";

        private readonly Device _deviceObject;
        private readonly string _applicationSessionId;

        /// <summary>
        /// Created eagerly, so the WMI query in the constructor runs once, when the type is first
        /// used, and never again.
        /// </summary>
        private static readonly ApplicationSessionManager _instance = new ApplicationSessionManager();

        public static ApplicationSessionManager Get()
        {
            return _instance;
        }

        private ApplicationSessionManager()
        {
            _applicationSessionId = Guid.NewGuid().ToString();

            // Manufacturer and model are fixed placeholders, and ScreenSize is left default.
            // Architecture reflects the operating system's bitness, not the process's.
            _deviceObject = new Device
            {
                Type = DeviceType.Pc,
                Manufacturer = NOT_APPLICABLE_TEXT,
                Model = NOT_APPLICABLE_TEXT,
                Os = GetOSFriendlyName(),
                OsVersion = Environment.OSVersion.VersionString,
                Locale = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName,
                ScreenSize = new ScreenSize(),
                Architecture = Environment.Is64BitOperatingSystem ? Architecture.X64.ToString() : Architecture.X86.ToString()
            };
        }

        /// <summary>
        /// Returns the Caption of the first Win32_OperatingSystem result. It returns an empty
        /// string when there are no results or the caption is null.
        /// </summary>
        private static string GetOSFriendlyName()
        {
            var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            return searcher.Get()
                .Cast<ManagementObject>()
                .Select(mo => mo["Caption"]?.ToString())
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// A timestamp of 0 means "not recorded" and is stored as null. For example, (1700, 0)
        /// gives a start of 1700 and no ready time.
        /// </summary>
        public ApplicationSessionStart MakeApplicationStartEvent(long startTimestamp, long readyTimestamp)
        {
            return new ApplicationSessionStart
            {
                Application = new Application
                {
                    Locale = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName,
                    ApplicationStartTimestamp = startTimestamp != 0 ? startTimestamp : null,
                    ApplicationReadyTimestamp = readyTimestamp != 0 ? readyTimestamp : null
                },
                Device = _deviceObject
            };
        }

        public ApplicationSessionEnd MakeApplicationEndEvent(bool dueToError)
        {
            return new ApplicationSessionEnd { AppEndCause = dueToError ? AppEndCause.Error : AppEndCause.NormalClosure };
        }
    }
}
