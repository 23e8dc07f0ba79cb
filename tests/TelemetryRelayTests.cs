/*
 * Exercises the relay path for telemetry events. Events are written as JSON files into a cache
 * folder, and the server hands them out one at a time in answer to a relay request. The client
 * passes each one to a send callback and reports the outcome, and the server deletes the file once
 * told it was sent. The linkbox forwarding is also checked: it posts a request body to a given URL
 * and hands the response to a callback. Messages reported through the logger are collected so
 * tests can assert on them.
 */
using Laerdal.Events.Models;
using Laerdal.Events.Models.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs.Host;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LLEAP.ClientServer.Util.Tests
{
    public class TelemetryRelayTests
    {
        private readonly List<string> _errors = new List<string>();

        /// <summary>
        /// Keeps only the message text and ignores the exception, so tests match logged errors by
        /// their exact wording.
        /// </summary>
        private void Log(Exception? e, string message)
        {
            _errors.Add(message);
        }

        [Fact]
        public void ApplicationStartEventIsQueuedInTheCacheWithItsContext()
        {
            TestSettings.UseNewDataFolder();
            var manager = TelemetryRelayManager.Get();
            manager.SharedContext = new Dictionary<string, string> { ["simulator_name"] = "SimMan 3G" };

            manager.SendApplicationStartEvent(1000, 2000, "ri_app", "SN-1");

            // Single fails the test unless exactly one file named with the start-event type and an
            // underscore prefix was queued.
            var queued = JObject.Parse(File.ReadAllText(Directory.GetFiles(manager.CacheFolder, "ApplicationSessionStart_*.json").Single()));
            Assert.Equal("ri_app", (string?)queued["ApplicationName"]);
            Assert.Equal("LLEAP", (string?)queued["ApplicationNamespace"]);
            Assert.Equal("SN-1", (string?)queued["DeviceSerialNumber"]);
            Assert.Equal(ApplicationSessionManager.Get().ApplicationSessionId, (string?)queued["ApplicationSessionId"]);
            Assert.Equal(1000, (long)queued["Data"]!["Application"]!["ApplicationStartTimestamp"]!);
            Assert.Equal("SimMan 3G", (string?)queued["Data"]!["Context"]!["simulator_name"]);
        }

        [Fact]
        public void CachedEventIsRelayedFromServerToClientAndDeletedOnceSent()
        {
            TestSettings.UseNewDataFolder();
            var manager = new TelemetryRelayManager();
            manager.SendEvent(new ApplicationSessionEnd { AppEndCause = AppEndCause.Error });

            // The server turns the relay request into the payload of a cached event, and the
            // client callback records the data and type it is given. Returning true reports a
            // successful send.
            string? dataToSend = manager.OnRelayRequestChangedOnServer(manager.Create3GRelaySendRequest(), Log);
            string? sentType = null;
            string? sentData = null;
            var (answer, sentOk) = manager.OnRelayRequestChangedOnClient(dataToSend!, (data, type) => { sentData = data; sentType = type; return true; }, Log);

            Assert.True(sentOk);
            Assert.Equal("ApplicationSessionEnd", sentType);
            Assert.Equal((int)AppEndCause.Error, (int)JObject.Parse(sentData!)["Data"]!["AppEndCause"]!);
            // Once the client's answer goes back to the server, the sent file is deleted and no
            // further data is returned, since the cache is now empty.
            Assert.Null(manager.OnRelayRequestChangedOnServer(answer!, Log));
            Assert.Empty(Directory.GetFiles(manager.CacheFolder));
            Assert.Empty(_errors);
        }

        [Fact]
        public void ServerAnswersOldestFirstDropsOversizedAndKeepsWhatWasNotSent()
        {
            string dataFolder = TestSettings.UseNewDataFolder();
            var manager = new TelemetryRelayManager();
            string request = manager.Create3GRelaySendRequest();
            // With nothing cached, the server still answers, but with IsSuccess false rather than
            // null.
            Assert.False((bool)JObject.Parse(manager.OnRelayRequestChangedOnServer(request, Log)!)["IsSuccess"]!);

            string oversized = Path.Combine(manager.CacheFolder, $"ApplicationSessionStart_{Guid.NewGuid()}.json");
            // A hand-written file of 50001 spaces becomes the oldest entry; the server is expected
            // to delete it instead of sending it.
            File.WriteAllText(oversized, new string(' ', 50001));
            // The pauses separate the creation times of the three cached files, so their
            // oldest-first order is oversized, end, start.
            Thread.Sleep(20);
            manager.SendEvent(new ApplicationSessionEnd());
            Thread.Sleep(20);
            manager.SendEvent(new ApplicationSessionStart());

            // The oversized file is dropped and the end event, next in age, is returned.
            string? dataToSend = manager.OnRelayRequestChangedOnServer(request, Log);
            Assert.Equal("ApplicationSessionEnd", (string?)JObject.Parse(dataToSend!)["EventType"]);
            Assert.False(File.Exists(oversized));

            // A callback that returns false reports a failed send, so after that answer reaches
            // the server nothing is deleted.
            var (answer, sentOk) = manager.OnRelayRequestChangedOnClient(dataToSend!, (data, type) => false, Log);
            Assert.False(sentOk);
            manager.OnRelayRequestChangedOnServer(answer!, Log);
            // Two files remain: the end event whose send failed plus the start event never handed
            // out.
            Assert.Equal(2, Directory.GetFiles(manager.CacheFolder).Length);

            string outside = Path.Combine(dataFolder, "IoTData", "outside.json");
            File.WriteAllText(outside, "{}");
            // A success answer whose id climbs out of the cache folder must be refused: the file
            // outside survives and the logger gets the invalid-id message.
            manager.OnRelayRequestChangedOnServer(manager.Create3GRelaySendSuccess("../outside"), Log);
            Assert.True(File.Exists(outside));
            Assert.Contains("Invalid cached item id: ../outside", _errors);
        }

        [Fact]
        public void LinkboxRequestIsPostedAndItsAnswerHandedBack()
        {
            using (var linkbox = new LoopbackHttpPeer())
            {
                var answers = new BlockingCollection<string>();
                // The request names the target URL, the body to post, and a keys value expected
                // back unchanged in the answer.
                string request = JsonConvert.SerializeObject(new { httpUrl = linkbox.Address + "testelectrodes", httpContent = "{\"electrodes\":2}", keys = "pads" });

                TelemetryRelayManager.LinkboxRequestChanged(request, answers.Add, Log);

                // The answer arrives through the callback, so the test waits up to ten seconds for
                // it.
                Assert.True(answers.TryTake(out string? answer, 10000));
                var response = JObject.Parse(answer!);
                Assert.Equal(200, (int)response["httpStatusCode"]!);
                Assert.Equal("{\"electrodes\":2}", (string?)response["httpContent"]);
                Assert.Equal("pads", (string?)response["keys"]);
                // The stub's recorded body confirms the content was posted as given.
                Assert.Equal("{\"electrodes\":2}", linkbox.Bodies.Take());
            }
        }

        [Fact]
        public void LinkboxRequestThatDoesNotDeserializeEndsInTheLogger()
        {
            var answers = new List<string>();

            // Both an empty string and non-JSON text must yield no answer and a logged
            // deserialization error.
            TelemetryRelayManager.LinkboxRequestChanged("", answers.Add, Log);
            TelemetryRelayManager.LinkboxRequestChanged("not json", answers.Add, Log);

            Assert.Empty(answers);
            Assert.Contains("Error deserializing linkbox hardware data", _errors);
        }
    }
}
