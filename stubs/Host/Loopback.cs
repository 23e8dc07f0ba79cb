// Stand-ins for the network peers the library talks to, on this machine's loopback address:
// the event hub and the Link Box (LoopbackHttpPeer) and the simulator's baseboard (LoopbackBaseboard).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs.Host
{
    public static class Loopback
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// An HTTP peer on 127.0.0.1: it keeps every request body it receives and answers 200 with the same body.
    /// </summary>
    public class LoopbackHttpPeer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Address { get; }
        public BlockingCollection<string> Bodies { get; } = new BlockingCollection<string>();

        public LoopbackHttpPeer(int port = 0)
        {
            Address = $"http://127.0.0.1:{(port == 0 ? Loopback.FreePort() : port)}/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context = await _listener.GetContextAsync();
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                Bodies.Add(body);
                byte[] answer = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = 200;
                await context.Response.OutputStream.WriteAsync(answer);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// A baseboard on 127.0.0.1: it answers each client with what it receives, and keeps what it received.
    /// </summary>
    public class LoopbackBaseboard
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public int Port { get; }
        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();

        public LoopbackBaseboard()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                new Thread(() => Echo(client)) { IsBackground = true }.Start();
            }
        }

        private void Echo(TcpClient client)
        {
            using (NetworkStream stream = client.GetStream())
            {
                byte[] buffer = new byte[4096];
                int length;
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Received.Add(Encoding.UTF8.GetString(buffer, 0, length));
                    stream.Write(buffer, 0, length);
                }
            }
        }
    }
}
