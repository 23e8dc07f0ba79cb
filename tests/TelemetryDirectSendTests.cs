/*
 * Checks that the direct-send telemetry manager posts application start and end events over HTTP
 * to a local stub event hub. The constructor writes the stub's address into fresh settings before
 * each test runs. The test waits for each posted body in turn, then parses both and compares their
 * fields with the arguments given and the current application session id.
 */
using Laerdal.Events.Models.Enums;
using Newtonsoft.Json.Linq;
using Stubs.Host;
using System;
using Xunit;

namespace LLEAP.ClientServer.Util.Tests
{
    public class TelemetryDirectSendTests : IDisposable
    {
        private readonly LoopbackHttpPeer _eventHub = new LoopbackHttpPeer();

        public TelemetryDirectSendTests()
        {
            // Before the test's first call, which reads the event hub's address from the settings.
            TestSettings.UseNewDataFolder(_eventHub.Address);
        }

        [Fact]
        public void ApplicationStartAndEndEventsReachTheEventHub()
        {
            var manager = TelemetryDirectSendManager.Get();

            manager.SendApplicationStartEvent(1000, 2000);
            // Waits up to ten seconds for the start body before sending the end event, so the two
            // bodies are taken in a known order.
            Assert.True(_eventHub.Bodies.TryTake(out string? start, 10000));
            manager.SendApplicationEndEvent(true);
            Assert.True(_eventHub.Bodies.TryTake(out string? end, 10000));

            var startEvent = JObject.Parse(start!);
            var endEvent = JObject.Parse(end!);
            Assert.Equal("ri_app", (string?)startEvent["ApplicationName"]);
            Assert.Equal(ApplicationSessionManager.Get().ApplicationSessionId, (string?)startEvent["ApplicationSessionId"]);
            Assert.Equal(1000, (long)startEvent["Data"]!["Application"]!["ApplicationStartTimestamp"]!);
            Assert.Equal(2000, (long)startEvent["Data"]!["Application"]!["ApplicationReadyTimestamp"]!);
            Assert.Equal(ApplicationSessionManager.Get().ApplicationSessionId, (string?)endEvent["ApplicationSessionId"]);
            Assert.Equal((int)AppEndCause.Error, (int)endEvent["Data"]!["AppEndCause"]!);
        }

        public void Dispose()
        {
            _eventHub.Dispose();
        }
    }
}
