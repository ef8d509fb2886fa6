using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Starts the built web stand-in (stubs/WebServices) on free ports with the given world folder,
    /// and stops it on Dispose. HttpsUri is served only when setup-cert.sh has made the certificate.
    /// </summary>
    public sealed class WebStandIn : IDisposable
    {
        private readonly Process _process;

        public WebStandIn(string world)
        {
            HttpUri = new Uri("http://127.0.0.1:" + FreePort() + "/");
            HttpsUri = new Uri("https://localhost:" + FreePort() + "/");
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent folders from the test output folder until one holds a stubs folder, so
            // the path works from any build location.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            var dll = Path.Combine(root, "stubs", "WebServices", "bin", "Debug", "net10.0", "WebServices.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet",
                string.Format("\"{0}\" --urls \"{1};{2}\" --world \"{3}\"", dll, HttpUri, HttpsUri, world))
            {
                UseShellExecute = false
            });
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using (var client = new TcpClient())
                        client.Connect(IPAddress.Loopback, HttpUri.Port);
                    return;
                }
                catch (SocketException)
                {
                    // Only the HTTP port is polled; 301 sleeps of 100 ms give the roughly
                    // 30-second limit.
                    if (tries > 300 || _process.HasExited)
                        throw new InvalidOperationException("The web stand-in did not start: " + dll);
                    Thread.Sleep(100);
                }
            }
        }

        public Uri HttpUri { get; private set; }

        public Uri HttpsUri { get; private set; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            // Waiting ensures the process has fully exited before Dispose returns.
            _process.WaitForExit();
        }
    }
}
