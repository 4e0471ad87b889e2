using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using com.lanlato.vhost.VHostSocket.VHostSystemService;
using Xunit;

// The code keeps static state (settings, the service's port, the quota queue): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VHostSystem.Tests
{
    /// <summary>
    /// The service as WebSiteServer starts it: OnStart runs WebSitesServices.Start on its own
    /// thread, which listens on port 7777 of this machine.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        private class StartedServer : WebSiteServer
        {
            public void start() { OnStart(new string[0]); }
        }

        private readonly StartedServer m_server = new StartedServer();

        public ServiceFixture()
        {
            m_server.start();
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", 7777)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("the service did not listen on 7777");
        }

        /// <summary>
        /// Sends one request, in two writes split at the given byte with a pause between them when
        /// a split is given, and reads the reply until the service closes the connection.
        /// </summary>
        public static byte[] send(byte[] request, int split = 0)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 7777))
            using (MemoryStream reply = new MemoryStream())
            {
                NetworkStream stream = client.GetStream();
                if (split > 0)
                {
                    stream.Write(request, 0, split);
                    Thread.Sleep(200);
                }
                stream.Write(request, split, request.Length - split);
                stream.CopyTo(reply);
                return reply.ToArray();
            }
        }

        /// <summary>
        /// Under Mono, OnStop ends at RequestAdditionalTime (not implemented there), so its next
        /// step is taken here: WebSitesServices.Stop closes the listener, and the listener's thread
        /// must then end by itself.
        /// </summary>
        public void Dispose()
        {
            ((WebSitesServices)typeof(WebSiteServer).GetField("vhostServices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_server)).Stop();
            if (!((Thread)typeof(WebSiteServer).GetField("m_WorkThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_server)).Join(10000))
                throw new Exception("the listener's thread did not end when the service stopped");
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
