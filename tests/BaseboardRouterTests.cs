/*
 * Starts BaseboardRouter from a NameValueCollection of settings and sends text through its router
 * ports to LoopbackBaseboard peers that echo back and record what they got. Exchange does the
 * client side and retries the connection while the router is not yet listening. Settings builds
 * the whole set of keys the tests hand over. The tests point the TMP variable at a new temporary
 * folder, and the first expects the router's log file to be written in that folder. The tests also
 * check what happens when the baseboard cannot be reached and when a setting cannot be parsed.
 */
using Stubs.Host;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace LLEAP.ClientServer.Util.Tests
{
    public class BaseboardRouterTests
    {
        /// <summary>
        /// Returns the first message.Length bytes the router sends back, decoded as UTF-8. For the
        /// ASCII messages used here, that is the full echo.
        /// </summary>
        private static string Exchange(int routerPort, string message)
        {
            // The attempts that fail with 0 through 49 are caught, so a router that never listens
            // is given about five seconds (50 sleeps of 100 ms). The 51st SocketException then
            // propagates.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", routerPort))
                    {
                        NetworkStream stream = client.GetStream();
                        // Without a timeout, a router that neither answers nor closes the
                        // connection would block the test forever.
                        stream.ReadTimeout = 10000;
                        stream.Write(Encoding.UTF8.GetBytes(message));
                        byte[] answer = new byte[message.Length];
                        // If the connection closes before the buffer is full, ReadExactly throws
                        // EndOfStreamException, an IOException. The catch filter does not match
                        // it, so it goes straight to the caller, as the offline test relies on.
                        stream.ReadExactly(answer);
                        return Encoding.UTF8.GetString(answer);
                    }
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100); // the router is still starting to listen
                }
            }
        }

        private static NameValueCollection Settings(int baseboardMainPort, int baseboardServicePort, int routerMainPort, int routerServicePort)
        {
            // Values are strings, as the router gets them from a NameValueCollection. Both
            // baseboard ports are paired with their own router port.
            return new NameValueCollection
            {
                ["BaseboardAddress"] = "127.0.0.1",
                ["BaseboardMainPort"] = baseboardMainPort.ToString(),
                ["BaseboardServicePort"] = baseboardServicePort.ToString(),
                ["BaseboardRouterMainPort"] = routerMainPort.ToString(),
                ["BaseboardRouterServicePort"] = routerServicePort.ToString(),
                ["BaseboardConnectionTimeout"] = "2000",
                ["BaseboardTempLogFile"] = "baseboardlog.txt",
                ["BaseboardIterationSleepDuration"] = "5"
            };
        }

        [Fact]
        public void BothRouterPortsReachTheBaseboardAndBringItsAnswerBack()
        {
            string tmp = Directory.CreateTempSubdirectory("lleap-tmp").FullName;
            Environment.SetEnvironmentVariable("TMP", tmp);
            var mainBaseboard = new LoopbackBaseboard();
            var serviceBaseboard = new LoopbackBaseboard();
            int routerMainPort = Loopback.FreePort();
            int routerServicePort = Loopback.FreePort();

            BaseboardRouter.StartRouter(Settings(mainBaseboard.Port, serviceBaseboard.Port, routerMainPort, routerServicePort));

            Assert.Equal("start scenario", Exchange(routerMainPort, "start scenario"));
            // Take blocks until the baseboard has recorded data. The echo already came back, so
            // the item is there by now.
            Assert.Equal("start scenario", mainBaseboard.Received.Take());
            Assert.Equal("read log", Exchange(routerServicePort, "read log"));
            Assert.Equal("read log", serviceBaseboard.Received.Take());
            Assert.Contains("Starting baseboard router", File.ReadAllText(Path.Combine(tmp, "baseboardlog.txt")));
        }

        [Fact]
        public void ClientIsClosedWhileTheBaseboardIsOffline()
        {
            // TMP gets a fresh folder, so this test's log file does not mix with another test's.
            Environment.SetEnvironmentVariable("TMP", Directory.CreateTempSubdirectory("lleap-tmp").FullName);
            int routerMainPort = Loopback.FreePort();

            // The baseboard ports are free ports on which nothing listens, so the router cannot
            // reach a baseboard.
            BaseboardRouter.StartRouter(Settings(Loopback.FreePort(), Loopback.FreePort(), routerMainPort, Loopback.FreePort()));

            // ThrowsAny also accepts the EndOfStreamException that ReadExactly raises when the
            // router closes the client.
            Assert.ThrowsAny<IOException>(() => Exchange(routerMainPort, "start scenario"));
        }

        [Fact]
        public void SettingThatDoesNotParseIsLoggedAndNotThrown()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);

            // Only the address is given, and it is not an IP address. The test expects StartRouter
            // to trace the failure instead of throwing.
            BaseboardRouter.StartRouter(new NameValueCollection { ["BaseboardAddress"] = "baseboard" });

            // The listener is taken off the global Trace.Listeners before the assert, so later
            // tests do not write into this log.
            Trace.Listeners.Remove(listener);
            Assert.Contains("Exception when starting baseboard router", log.ToString());
        }
    }
}
