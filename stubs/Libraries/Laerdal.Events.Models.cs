// Stand-in for the maker's event model library (Laerdal.Events.Models), which can't be had:
// plain data classes with the members that the library sets, written from its callers.
using Laerdal.Events.Models.Common;
using Laerdal.Events.Models.Enums;
using Laerdal.Events.Models.Enums.Module;
using Newtonsoft.Json;

namespace Laerdal.Events.Models.Base
{
    public class Event<T>
        where T : class
    {
        public string? EventUid { get; set; }
        public long EventTimestampMs { get; set; }
        public string? DeviceUid { get; set; }
        public string? DeviceSerialNumber { get; set; }
        public string? ApplicationName { get; set; }
        public string? ApplicationNamespace { get; set; }
        public string? ApplicationSessionId { get; set; }
        public string? ApplicationVersion { get; set; }
        public T? Data { get; set; }
    }
}

namespace Laerdal.Events.Models.Common
{
    public class Context
    {
        [JsonProperty("simulator_name")]
        public string? SimulatorName { get; set; }

        [JsonProperty("simulator_serial_number")]
        public string? SimulatorSerialNumber { get; set; }

        [JsonProperty("scenario_name")]
        public string? ScenarioName { get; set; }
    }
}

namespace Laerdal.Events.Models.Enums
{
    public enum DeviceType
    {
        Pc
    }

    public enum AppEndCause
    {
        NormalClosure,
        Error
    }
}

namespace Laerdal.Events.Models.Enums.Module
{
    public enum ModuleEventSendingTrigger
    {
        EventSent
    }
}

namespace Laerdal.Events.Models
{
    public class ScreenSize
    {
    }

    public class Device
    {
        public DeviceType Type { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public string? Os { get; set; }
        public string? OsVersion { get; set; }
        public string? Locale { get; set; }
        public ScreenSize? ScreenSize { get; set; }
        public string? Architecture { get; set; }
    }

    public class Application
    {
        public string? Locale { get; set; }
        public long? ApplicationStartTimestamp { get; set; }
        public long? ApplicationReadyTimestamp { get; set; }
    }

    public class ApplicationSessionStart
    {
        public Application? Application { get; set; }
        public Device? Device { get; set; }
        public Context? Context { get; set; }
    }

    public class ApplicationSessionEnd
    {
        public AppEndCause AppEndCause { get; set; }
        public Context? Context { get; set; }
    }
}

namespace Laerdal.Events.Models.Modules
{
    public class SystemDisk
    {
        public string? DeviceModel { get; set; }
        public string? FirmWareVersion { get; set; }
        public bool HaveSmartSupport { get; set; }
        public int HostWrites32Mib { get; set; }
        public bool IsRepairRequired { get; set; }
        public string? ModelFamily { get; set; }
        public ModuleEventSendingTrigger ModuleEventSendingTrigger { get; set; }
        public int PowerOnHours { get; set; }
        public int RemainingLifetimePercentage { get; set; }
        public string? SerialNumber { get; set; }
        public bool SmartSupportEnabled { get; set; }
        public int SpareBlockCount { get; set; }
        public int TemperatureCelsius { get; set; }
        public int TotalBadBlockCount { get; set; }
        public string? Uid { get; set; }
    }
}
