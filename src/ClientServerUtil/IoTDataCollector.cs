/*
 * Records when the application starts and becomes ready, and at ready imports boot timings that a
 * legacy component left in a JSON file. OnApplicationStart should come before OnApplicationReady,
 * and the properties convert the stored times to Unix milliseconds on each read. Before those
 * calls, the start and ready properties convert DateTime's default value rather than returning 0.
 */
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using Newtonsoft.Json;
using System;
using System.IO;

namespace LLEAP.ClientServer.Util
{
    public class IoTDataCollector
    {
        public long ApplicationStartUnixTimestampMs => ToUnixTimeMs(_applicationStart);
        public long ApplicationReadyUnixTimestampMs => ToUnixTimeMs(_applicationReady);
        /// <summary>
        /// MaxValue marks "not imported", and any time still in the future also gives 0.
        /// </summary>
        public long LleapSimulatorUpdateServiceStartMs => _lleapSimulatorUpdateServiceStart > DateTime.Now ? 0 : ToUnixTimeMs(_lleapSimulatorUpdateServiceStart);
        public long LleapSimulatorUpdateServiceReadyMs => _lleapSimulatorUpdateServiceReady > DateTime.Now ? 0 : ToUnixTimeMs(_lleapSimulatorUpdateServiceReady);
        public long BiosBootTimeMs => _biosBootTimeMs;
        public long WindowsBootTimeMs => _windowsBootTimeMs;

        public void OnApplicationStart()
        {
            _applicationStart = DateTime.Now;
        }
        public void OnApplicationReady(Action<string> logger)
        {
            _applicationReady = DateTime.Now;
            ReadInformationFromLegacyDotNet(logger);
        }

        #region Private interface

        private void ReadInformationFromLegacyDotNet(Action<string> logger)
        {
            try
            {
                logger?.Invoke("ReadInformationFromLegacyDotNet");
                // The file is read from DataFolder\IoTData\legacyDotnet.json.
                var legacyDotNetStore = new ConfigStore(o => logger?.Invoke(o), Path.Combine(new ConfigStore().Build<IBaseFolders>().DataFolder, "IoTData", "legacyDotnet.json"));

                var lleapsus_start = legacyDotNetStore.GetValue("BootTime.lleapsus_start");
                if (!string.IsNullOrEmpty(lleapsus_start)) _lleapSimulatorUpdateServiceStart = JsonConvert.DeserializeObject<DateTime>(lleapsus_start);

                var lleapsus_ready = legacyDotNetStore.GetValue("BootTime.lleapsus_ready");
                if (!string.IsNullOrEmpty(lleapsus_ready)) _lleapSimulatorUpdateServiceReady = JsonConvert.DeserializeObject<DateTime>(lleapsus_ready);

                // A missing or unparsable value leaves 0, because TryParse writes 0 on failure.
                long.TryParse(legacyDotNetStore.GetValue("BootTime.bios_3g_boot_ms"), out _biosBootTimeMs);
                long.TryParse(legacyDotNetStore.GetValue("BootTime.windows_3g_boot_ms"), out _windowsBootTimeMs);

                // Deleting the file makes the import one-time. If any earlier step throws, the
                // file stays, the error is logged, and values already read are kept.
                File.Delete(legacyDotNetStore.FilePath);
            }
            catch (Exception e)
            {
                logger?.Invoke($"Failed to read legacy dot net iot data: {e}");
            }
        }

        private static long ToUnixTimeMs(DateTime dateTime)
        {
            // ToUniversalTime treats Unspecified kinds as local time.
            return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeMilliseconds();
        }

        #endregion

        #region Internal state

        private DateTime _applicationStart;
        private DateTime _applicationReady;
        private DateTime _lleapSimulatorUpdateServiceStart = DateTime.MaxValue;
        private DateTime _lleapSimulatorUpdateServiceReady = DateTime.MaxValue;
        private long _biosBootTimeMs = 0;
        private long _windowsBootTimeMs = 0;

        #endregion
    }
}
