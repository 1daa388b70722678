/*
 * Serves HTTP on a free loopback port from a background thread until disposed. It also supplies a
 * free loopback address where nothing listens, for tests that need a refused connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Installer.Tests
{
    /// <summary>
    /// A report server's web service on 127.0.0.1: /ReportServer answers 200, any other path 404.
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string HostAndPort { get; }

        public LocalHttpServer()
        {
            // The listener reuses the free port found by the probe as its prefix.
            HostAndPort = ClosedHostAndPort();
            _listener.Prefixes.Add("http://" + HostAndPort + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A free port on 127.0.0.1 where nothing listens.
        /// </summary>
        public static string ClosedHostAndPort()
        {
            // Port 0 lets the system pick a free port. Stopping the probe releases it, so the
            // returned address refuses connections until something binds it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string hostAndPort = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return hostAndPort;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    // Trailing slashes are trimmed, so /ReportServer/ also gets 200. The
                    // comparison is case-sensitive, so /reportserver gets 404.
                    context.Response.StatusCode = context.Request.Url.AbsolutePath.TrimEnd('/') == "/ReportServer" ? 200 : 404;
                    // Closing each response ends that exchange and lets the loop take the next
                    // connection.
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            // Closing makes the blocked GetContext throw, which ends Serve's loop through its
            // catch.
            _listener.Close();
        }
    }
}
