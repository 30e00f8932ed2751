// The loopback TCP plumbing that both stand-in servers share: a listener on 127.0.0.1 (port 0: a free one)
// and one thread per connection (its reads block), served until the peer closes it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace StandIn.Servers
{
    public abstract class LoopbackServer : IDisposable
    {
        readonly TcpListener listener;
        readonly string name;

        protected LoopbackServer(int port, string name)
        {
            this.name = name;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(AcceptLoop);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Stopping the listener only refuses new connections; connections already open keep their
        /// threads until the peer closes them, unlike a real server's shutdown, which drops them.
        /// </summary>
        public void Dispose() => listener.Stop();

        protected abstract void Serve(NetworkStream stream);

        async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); client.NoDelay = true; }
                catch (Exception) { return; }
                new Thread(() =>
                {
                    using (client)
                    using (NetworkStream stream = client.GetStream())
                    {
                        try
                        {
                            Serve(stream);
                        }
                        catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException) { }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine(name + " stand-in: " + e);
                        }
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }
}
