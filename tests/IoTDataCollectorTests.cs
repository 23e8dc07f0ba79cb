/*
 * Checks that IoTDataCollector records its own start and ready times and takes the boot timings
 * from a legacy JSON file in the data folder that TestSettings.UseNewDataFolder prepares. The file
 * is expected to be deleted after it is read.
 */
using System;
using System.IO;
using Xunit;

namespace LLEAP.ClientServer.Util.Tests
{
    public class IoTDataCollectorTests
    {
        [Fact]
        public void StartupTimingsAndLegacyBootDataAreCollected()
        {
            string legacyFile = Path.Combine(TestSettings.UseNewDataFolder(), "IoTData", "legacyDotnet.json");
            Directory.CreateDirectory(Path.GetDirectoryName(legacyFile)!);
            // The start and ready values are strings that themselves hold a quoted timestamp, five
            // seconds apart. The BIOS time is a number and the Windows time is a string, and both
            // are expected back as numbers.
            File.WriteAllText(legacyFile, @"{""BootTime"": {""lleapsus_start"": ""\""2026-01-01T08:00:00\"""", ""lleapsus_ready"": ""\""2026-01-01T08:00:05\"""", ""bios_3g_boot_ms"": 1500, ""windows_3g_boot_ms"": ""20000""}}");
            var collector = new IoTDataCollector();
            long before = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            collector.OnApplicationStart();
            collector.OnApplicationReady(message => { });

            // The timestamp has no zone, so it is read as local time. The expected ready time is
            // therefore start + 5000 ms.
            long serviceStart = new DateTimeOffset(new DateTime(2026, 1, 1, 8, 0, 0)).ToUnixTimeMilliseconds();
            Assert.InRange(collector.ApplicationStartUnixTimestampMs, before, collector.ApplicationReadyUnixTimestampMs);
            Assert.Equal(serviceStart, collector.LleapSimulatorUpdateServiceStartMs);
            Assert.Equal(serviceStart + 5000, collector.LleapSimulatorUpdateServiceReadyMs);
            Assert.Equal(1500, collector.BiosBootTimeMs);
            Assert.Equal(20000, collector.WindowsBootTimeMs);
            Assert.False(File.Exists(legacyFile));
        }
    }
}
