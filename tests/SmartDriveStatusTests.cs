/*
 * Checks that SmartDriveStatusManager.CollectData maps a drive's SMART attributes into a result
 * and stores them in a JSON file. It then checks that TelemetryRelayManager queues that result as
 * a SystemDisk event file. The drives come from the DRIVES text, written to a file that
 * SMART_DRIVES names. The static constructor puts stubs/Host/CMD.exe first on PATH. Dispose clears
 * SMART_DRIVES and VOLUME_DIRTY because environment variables are shared by the whole process.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LLEAP.ClientServer.Util.Tests
{
    public class SmartDriveStatusTests : IDisposable
    {
        /// <summary>
        /// One drive with three attributes. "Device life" has HasData false, so its value is
        /// expected to be treated as absent and not as 0.
        /// </summary>
        private const string DRIVES = @"[{""Model"": ""InnoLite 3ME4"", ""Serial"": ""20230412AA"", ""DeviceID"": ""\\\\.\\PHYSICALDRIVE0"", ""IsOK"": true, ""SmartAttributes"": [
            {""Name"": ""Power-on hours count"", ""HasData"": true, ""Current"": 1234}, {""Name"": ""Temperature"", ""HasData"": true, ""Current"": 41},
            {""Name"": ""Device life"", ""HasData"": false, ""Current"": 0}]}]";

        /// <summary>
        /// Each test gets a new temporary root, so the folder does not exist until CollectData
        /// creates it.
        /// </summary>
        private readonly string _folder = Path.Combine(Directory.CreateTempSubdirectory("lleap-smart").FullName, SmartDriveStatusManager.GetAccessFolder());

        static SmartDriveStatusTests()
        {
            // The command interpreter's stand-in, stubs/Host/CMD.exe, goes on PATH.
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the build output until a folder holds stubs/Host/CMD.exe.
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "Host", "CMD.exe")))
                folder = folder.Parent!;
            Environment.SetEnvironmentVariable("PATH", Path.Combine(folder.FullName, "stubs", "Host") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        private static void UseDrives(string? description)
        {
            string? file = null;
            if (description != null)
                File.WriteAllText(file = Path.GetTempFileName(), description);
            Environment.SetEnvironmentVariable("SMART_DRIVES", file);
        }

        [Fact]
        public void SmartStatusIsCollectedStoredAndQueuedAsASystemDiskEvent()
        {
            UseDrives(DRIVES);

            var data = SmartDriveStatusManager.CollectData(_folder, message => { })!;

            Assert.Equal("InnoLite 3ME4", data.device_model);
            Assert.Equal("20230412AA", data.serial_number);
            // The drive's DeviceID is expected as the uuid.
            Assert.Equal(@"\\.\PHYSICALDRIVE0", data.uuid);
            Assert.True(data.is_ok);
            Assert.Equal(1234, data.power_on_hours);
            Assert.Equal(41, data.temperature_celsius);
            // The attribute without data gives null. No attribute supplies a bad block count, so
            // that is null too.
            Assert.Null(data.remaining_lifetime_perc);
            Assert.Null(data.total_bad_block_count);
            Assert.False(data.is_repair_required);
            var stored = JObject.Parse(File.ReadAllText(SmartDriveStatusManager.GetStorageFile(_folder)));
            Assert.Equal(1234, (int)stored["power_on_hours"]!);
            Assert.Equal("20230412AA", (string?)stored["serial_number"]);

            var manager = TelemetryRelayManager.Get();
            manager.SendSystemDiskEvent(data, "SN-2");

            var queued = JObject.Parse(File.ReadAllText(Directory.GetFiles(manager.CacheFolder, "SystemDisk_*.json").Single()));
            Assert.Equal("SN-2", (string?)queued["DeviceSerialNumber"]);
            Assert.Equal("20230412AA", (string?)queued["Data"]!["SerialNumber"]);
            Assert.Equal(1234, (int)queued["Data"]!["PowerOnHours"]!);
            // The null remaining lifetime is expected to become -1 in the event.
            Assert.Equal(-1, (int)queued["Data"]!["RemainingLifetimePercentage"]!);
            Assert.True((bool)queued["Data"]!["HaveSmartSupport"]!);
        }

        [Fact]
        public void NoDriveGivesNothingAndADirtyVolumeNeedsRepair()
        {
            UseDrives(null);
            Assert.Null(SmartDriveStatusManager.CollectData(_folder, message => { }));
            // With no drive, CollectData is expected to return null without creating its folder.
            Assert.False(Directory.Exists(_folder));

            UseDrives(DRIVES);
            // The test expects VOLUME_DIRTY set to 1 to mark the same drive as needing repair.
            Environment.SetEnvironmentVariable("VOLUME_DIRTY", "1");
            Assert.True(SmartDriveStatusManager.CollectData(_folder, message => { })!.is_repair_required);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SMART_DRIVES", null);
            Environment.SetEnvironmentVariable("VOLUME_DIRTY", null);
        }
    }
}
