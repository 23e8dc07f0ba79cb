// Stand-in for Krugertech.IO.Smart, which reads a drive's SMART data from the device: the drives
// come from a JSON description of them (a list of Drive objects) at the path that the environment
// variable SMART_DRIVES names; there are none where it is unset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Krugertech.IO.Smart
{
    public class SmartAttribute
    {
        public string? Name { get; set; }
        public bool HasData { get; set; }
        public int Current { get; set; }
    }

    public class Drive
    {
        public string? Model { get; set; }
        public string? Serial { get; set; }
        public string? DeviceID { get; set; }
        public bool IsOK { get; set; }
        public List<SmartAttribute> SmartAttributes { get; set; } = new List<SmartAttribute>();
    }

    public class DriveCollection : List<Drive>
    {
    }

    public static class SmartDrive
    {
        public static DriveCollection GetDrives()
        {
            string? description = Environment.GetEnvironmentVariable("SMART_DRIVES");
            if (string.IsNullOrEmpty(description))
                return new DriveCollection();
            return JsonSerializer.Deserialize<DriveCollection>(File.ReadAllText(description))!;
        }
    }
}
