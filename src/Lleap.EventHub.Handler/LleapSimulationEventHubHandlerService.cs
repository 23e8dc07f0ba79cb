using Lleap.Common.Configs;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using System.Reflection;

namespace Lleap.EventHub.Handler.Services.LleapSimulationEventHubHandler
{
    /// <summary>
    /// The simulation software's event hub handler, at the address that the program's settings give.
    /// </summary>
    public class LleapSimulationEventHubHandlerService : LleapEventHubHandlerService
    {
        private const string EVENT_HUB_ADDRESS_SETTING = "EventHubAddress";

        private static LleapSimulationEventHubHandlerService? _instance;

        private LleapSimulationEventHubHandlerService(string address, string userAgent)
            : base(address, userAgent)
        {
        }

        /// <summary>
        /// The one instance, sending as the given application; null where no event hub address is set.
        /// </summary>
        public static LleapSimulationEventHubHandlerService? Instance(Assembly application)
        {
            if (_instance == null)
            {
                string? address = new ConfigStore().GetValue(EVENT_HUB_ADDRESS_SETTING);
                if (!string.IsNullOrEmpty(address))
                {
                    AssemblyName name = application.GetName();
                    _instance = new LleapSimulationEventHubHandlerService(address, $"{name.Name}/{name.Version}");
                }
            }
            return _instance;
        }
    }
}
