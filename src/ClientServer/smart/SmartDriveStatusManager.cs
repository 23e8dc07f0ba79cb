/*
 * Collects SMART health data for the first drive returned by SmartDrive.GetDrives, asks fsutil
 * whether drive C is marked dirty, saves the result as smartdrive.json in the given folder and
 * returns it. CollectData reads named SMART attributes through GetAttributeValue into a
 * SmartDiskData object, the type TelemetryRelayManager maps onto a SystemDisk event. No drive, or
 * an exception at any step, returns null.
 */
using System;
using System.Diagnostics;
using Krugertech.IO.Smart;
using System.Linq;
using System.IO;
using System.Management;
using Newtonsoft.Json;

namespace LLEAP.ClientServer.Util
{
    public class SmartDriveStatusManager
    {
        public static string GetAccessFolder()
        {
            return "Status";
        }

        public static string GetStorageFile(string baseFolder)
        {
            return Path.Combine(baseFolder, "smartdrive.json");
        }
        /// <summary>
        /// Returns the Current value of the first attribute whose name matches exactly,
        /// case-sensitively, or null when no attribute has that name or the matching one carries no
        /// data.
        /// </summary>
        private static int? GetAttributeValue(Drive drive, string name)
        {
            foreach (SmartAttribute attr in drive.SmartAttributes)
            {
                if (attr.Name != null && attr.Name.Equals(name))
                {
                    return attr.HasData ? attr.Current : null;
                }

            }
            return null;
        }

        /// <summary>
        /// Nullable members stay null when the drive reports no matching attribute;
        /// SendSystemDiskEvent turns those into -1 or false.
        /// </summary>
        public class SmartDiskData
        {
            public const string SMART_SUPPORT_AVAILABLE = "available";
            public const string SMART_SUPPORT_UNAVAILABLE = "unavailable";

            public DateTime time_collected { get; set; }
            public bool is_ok { get; set; }
            public int? unsafe_shutdown_count { get; set; }
            public string? model_family { get; set; }
            public string? device_model { get; set; }
            public string? serial_number { get; set; }
            public string uuid { get; set; }
            public string? firmware_version { get; set; }
            public string smart_support_is { get; set; }
            public bool? smart_support_enabled { get; set; }
            public int? power_on_hours { get; set; }
            public int? remaining_lifetime_perc { get; set; }
            public int? total_bad_block_count { get; set; }
            public int? host_writes_32MiB { get; set; }
            public int? temperature_celsius { get; set; }
            public int? spare_block_count { get; set; }
            public bool? is_repair_required { get; set; }
        }

        public static SmartDiskData? CollectData(string baseFolder, Action<string> logCallback)
        {
            SmartDiskData data = new SmartDiskData();
            try
            {
                logCallback?.Invoke($"SmartDiskData CollectData");
                DriveCollection drives = SmartDrive.GetDrives();
                // Only the first drive in the collection is examined; a null or empty collection
                // falls through to return null without writing a file.
                if (drives != null && drives.Count > 0)
                {

                    var drive = drives[0];                    
                    data.model_family = "Innodisk 3ME4"; // hardcoded based on drive
                    data.device_model = drive.Model;
                    data.serial_number = drive.Serial;
                    data.uuid = drive.DeviceID;
                    data.firmware_version = default; // not supported by API; could get a direct WMIC read to get "Firmware"
                    data.smart_support_is = SmartDiskData.SMART_SUPPORT_AVAILABLE;
                    data.smart_support_enabled = true;
                    data.power_on_hours = GetAttributeValue(drive, "Power-on hours count");
                    data.remaining_lifetime_perc = GetAttributeValue(drive, "Device life");
                    data.total_bad_block_count = GetAttributeValue(drive, "Total bad block count");
                    data.host_writes_32MiB = GetAttributeValue(drive, "Life time writes");
                    data.temperature_celsius= GetAttributeValue(drive, "Temperature");
                    data.spare_block_count = GetAttributeValue(drive, "Available reserved space");
                    data.time_collected = DateTime.Now;
                    data.is_ok = drive.IsOK;
                    data.unsafe_shutdown_count = GetAttributeValue(drive, "Unsafe shutdown count");

                    // Runs fsutil through cmd.exe without a window and reads all redirected output
                    // before waiting for exit, which keeps a full output pipe from blocking the
                    // child process.
                    using (Process scanPro = new Process())
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        startInfo.UseShellExecute = false;
                        startInfo.RedirectStandardOutput = true;
                        startInfo.FileName = "CMD.exe";
                        startInfo.CreateNoWindow = true;
                        startInfo.Arguments = "/c fsutil dirty query c:";

                        scanPro.StartInfo = startInfo;
                        scanPro.Start();

                        string scanOutput = scanPro.StandardOutput.ReadToEnd();
                        scanPro.WaitForExit();
                         logCallback?.Invoke($"fsutil dirty query c: => {scanOutput}");
                        // Any output without the text is NOT, including empty or error output,
                        // sets is_repair_required to true.
                        data.is_repair_required = ! scanOutput.Contains("is NOT");

                    }


                    if (!Directory.Exists(baseFolder))
                    {
                        Directory.CreateDirectory(baseFolder);
                    }

                    // The file is overwritten on each successful collection, so it holds only the
                    // latest snapshot; time_collected is local time.
                    File.WriteAllText(GetStorageFile(baseFolder), JsonConvert.SerializeObject(data));
                    return data;


                }
            }
            catch (Exception e)
            {
                logCallback?.Invoke($"Error getting smart data: {e}");
            }

            return null;
        }
    }
}
