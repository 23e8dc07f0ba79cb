/*
 * Relays TCP traffic between local clients and a fixed baseboard endpoint. Each router listens on
 * its port on a background thread and hands every accepted client to a background thread of its
 * own. That thread opens a matching connection to the baseboard and copies bytes both ways in a
 * polling loop until the link goes idle or fails. StartRouter loads settings or defaults, attaches
 * Trace output to the console and a temp file, then starts one router for the main port pair and
 * one for the service port pair.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Specialized;
using System.Configuration;

namespace LLEAP.ClientServer.Util
{
    public class BaseboardRouter
    {
        private TcpListener tcpListener;
        private Thread listenThread;
        private IPAddress baseboardAddress;
        private int baseboardPort;
        private int routerPort;
        private int connectionTimeout;
        private int iterationSleepDuration;

        /// <summary>
        /// The thread id and endpoint pair in the prefix tell apart interleaved lines from
        /// concurrent connection threads.
        /// </summary>
        private void Log(string message)
        {
            Trace.WriteLine("[tid " + Thread.CurrentThread.ManagedThreadId + " " + baseboardAddress + ":" + baseboardPort + " <-> " + routerPort + "] " + message);
        }

        /// <summary>
        /// Listening starts here. The running threads hold references to this instance, so it keeps
        /// working even though StartRouter discards it.
        /// </summary>
        public BaseboardRouter(IPAddress baseboardAddress, int baseboardPort, int routerPort, int connectionTimeout, int iterationSleepDuration)
        {
            this.baseboardAddress = baseboardAddress;
            this.baseboardPort = baseboardPort;
            this.routerPort = routerPort;
            this.connectionTimeout = connectionTimeout;
            this.iterationSleepDuration = iterationSleepDuration;

            Log("Started router");

            // IPAddress.Any accepts clients on every local interface.
            tcpListener = new TcpListener(IPAddress.Any, routerPort);
            listenThread = new Thread(new ThreadStart(ListenForClients));
            listenThread.IsBackground = true;
            listenThread.Name = "BaseboardListen";
            listenThread.Start();
        }

        private void ListenForClients()
        {
            // Start runs on the listen thread, so a bind failure surfaces there, not in the
            // constructor or in StartRouter's catch.
            tcpListener.Start();

            while(true)
            {
                Log("Listening for clients");
                // Blocks until a client connects. Each client gets its own baseboard connection
                // and thread, so clients never share a stream.
                TcpClient client = tcpListener.AcceptTcpClient();
                Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
                clientThread.IsBackground = true;
                clientThread.Name = "BaseboardRouter";
                clientThread.Start(client);
            }
        }

        private void HandleClientComm(object client)
        {
            Log("Received client connection");
        
            TcpClient tcpClient = (TcpClient)client;
            TcpClient baseboardClient = new TcpClient();

            try
            {
                baseboardClient.Connect(baseboardAddress, baseboardPort);
            }
            catch(SocketException e)
            {
                Log("Could not connect to baseboard with exception message: " + e.Message);
            }
            // A failed connect leaves Connected false, so the client is closed without any
            // relaying.
            if(baseboardClient.Connected)
            {
                Log("Connected to baseboard");
                SendReceiveOnStreams(baseboardClient.GetStream(), tcpClient.GetStream());
                baseboardClient.Close();
            }
            tcpClient.Close();
        }

        /// <summary>
        /// DataAvailable is checked before each Read, so neither blocking read can stall the other
        /// direction. One buffer serves both directions because each chunk is written out before
        /// the next read. Exceptions end the loop; the caller then closes both clients.
        /// </summary>
        private void SendReceiveOnStreams(NetworkStream baseboardStream, NetworkStream routerStream)
        {
            try
            {
                int totalRead = 0;
                int totalWritten = 0;
                int iteration = 0;
                int idlePeriod = 0;

                byte[] buffer = new byte[4096];

                while(true)
                {
                    if(baseboardStream.DataAvailable)
                    {
                        // Read may return fewer bytes than the buffer holds, and only that count
                        // is forwarded.
                        int length = baseboardStream.Read(buffer, 0, buffer.Length);
                        routerStream.Write(buffer, 0, length);
                        totalRead += length;
                        idlePeriod = 0;
                    }

                    if(routerStream.DataAvailable)
                    {
                        int length = routerStream.Read(buffer, 0, buffer.Length);
                        baseboardStream.Write(buffer, 0, length);
                        totalWritten += length;
                        idlePeriod = 0;
                    }

                    // Progress is logged every 100 passes for the first 10000 passes. Setting
                    // iteration to -1 then switches this block off while routing goes on. At the
                    // default 10 ms sleep, 10000 passes take at least 100 s.
                    if(iteration >= 0)
                    {
                        if(iteration % 100 == 0)
                        {
                            Log("loop " + iteration + ", from baseboard: " + totalRead + ", to baseboard: " + totalWritten);
                        }

                        ++iteration;

                        if(iteration > 10000)
                        {
                            Log("Stopped logging for this thread (routing will continue)");
                            iteration = -1;
                        }
                    }

                    // Idle time is estimated by adding the sleep length each pass and resetting on
                    // any data. With defaults 10 and 10000, the 1001st silent pass gives 10010 >
                    // 10000 and closes the link.
                    idlePeriod += iterationSleepDuration;

                    if(idlePeriod > connectionTimeout)
                    {
                        Log("No data send/received for " + connectionTimeout + " msec, closing communication");
                        // Once the streams are closed, the next DataAvailable call throws, and the
                        // catch below ends the loop.
                        baseboardStream.Close();
                        routerStream.Close();
                    }

                    Thread.Sleep(iterationSleepDuration);
                }
            }
            catch(Exception e)
            {
                Log("Lost connection with exception message: " + e.Message);
            }
        }

        public static void StartRouter()
        {
            // Uses the application's config file settings.
            StartRouter(ConfigurationManager.AppSettings);
        }

        /// <summary>
        /// A null collection keeps the defaults. Otherwise every key must be present and parse,
        /// because a missing or bad value throws, is logged below, and no router is started.
        /// </summary>
        public static void StartRouter(NameValueCollection appSettings)
        {
            try
            {
                // Default values

                IPAddress baseboardAddress = IPAddress.Parse("192.168.168.1");
                int baseboardMainPort = 5000;
                int baseboardServicePort = 5001;
                int routerMainPort = 5000;
                int routerServicePort = 5001;
                int connectionTimeout = 10000;
                string tempLogFile = "baseboardlog.txt";
                int iterationSleepDuration = 10;

                // Override with settings

                if (appSettings != null)
                {
                    baseboardAddress = IPAddress.Parse(appSettings["BaseboardAddress"]);
                    baseboardMainPort = int.Parse(appSettings["BaseboardMainPort"]);
                    baseboardServicePort = int.Parse(appSettings["BaseboardServicePort"]);
                    routerMainPort = int.Parse(appSettings["BaseboardRouterMainPort"]);
                    routerServicePort = int.Parse(appSettings["BaseboardRouterServicePort"]);
                    connectionTimeout = int.Parse(appSettings["BaseboardConnectionTimeout"]);
                    tempLogFile = appSettings["BaseboardTempLogFile"];
                    iterationSleepDuration = int.Parse(appSettings["BaseboardIterationSleepDuration"]);
                }

                // AutoFlush writes each line to the file at once. Listeners are added on every
                // call. If the TMP variable is unset, Path.Combine throws and neither router
                // starts.
                Trace.AutoFlush = true;
                Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
                Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(Environment.GetEnvironmentVariable("TMP"), tempLogFile)));

                Trace.WriteLine("Starting baseboard router");

                // The main and service ports each get their own router. The defaults map 5000 to
                // 5000 and 5001 to 5001.
                new BaseboardRouter(baseboardAddress, baseboardMainPort, routerMainPort, connectionTimeout, iterationSleepDuration);
                new BaseboardRouter(baseboardAddress, baseboardServicePort, routerServicePort, connectionTimeout, iterationSleepDuration);
            }
            catch(Exception ex)
            {
                Trace.WriteLine("Exception when starting baseboard router : " + ex.Message);
            }
        }
    }
}
