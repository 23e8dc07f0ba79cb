/*
 * Sends application start and end telemetry straight to an event hub handler instead of caching it
 * on disk. One instance is created eagerly. Both send methods build the event through
 * ApplicationSessionManager, wrap it with IoTEvent.MakeEvent using the fixed ri_app name and the
 * current session id, and hand it to the shared handler.
 */
using Laerdal.Events.Models.Base;
using Laerdal.Events.Models.Common;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.EventHub.Handler.Services.LleapSimulationEventHubHandler;
using Newtonsoft.Json;
using System.Timers;
using System.Reflection;

namespace LLEAP.ClientServer.Util
{
    public class TelemetryDirectSendManager
    {
        static readonly TelemetryDirectSendManager _instance = new TelemetryDirectSendManager();
        /// <summary>
        /// Obtained once, when the single instance is constructed, for the executing assembly; when
        /// it is null, SendEvent drops every event without reporting anything.
        /// </summary>
        readonly LleapSimulationEventHubHandlerService? _handler = LleapSimulationEventHubHandlerService.Instance(Assembly.GetExecutingAssembly());

        private const string MAIN_APPLICATION = "ri_app";

        public static TelemetryDirectSendManager Get()
        {

            return _instance;
        }

        private TelemetryDirectSendManager()
        {


        }


        public void SendApplicationStartEvent(long startTimestamp, long readyTimestamp)
        {

            var startEvent = IoTEvent.MakeEvent(ApplicationSessionManager.Get().MakeApplicationStartEvent(startTimestamp, readyTimestamp), MAIN_APPLICATION, ApplicationSessionManager.Get().ApplicationSessionId);
            SendEvent(startEvent);
        }
        public void SendApplicationEndEvent(bool dueToError)
        {

            var endEvent = IoTEvent.MakeEvent(ApplicationSessionManager.Get().MakeApplicationEndEvent(dueToError), MAIN_APPLICATION, ApplicationSessionManager.Get().ApplicationSessionId);
            SendEvent(endEvent);
        }
        private void SendEvent<T>(Event<T> data)
            where T : class
        {
            _handler?.SendEventAsync(data);
        }
    }
}
