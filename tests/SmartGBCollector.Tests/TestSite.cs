using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using ForgeGateServer;
using Newtonsoft.Json.Linq;
using SmartGBCollector.App;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartGBCollector.Tests
{
    /// <summary>
    /// One test's world: cleared settings folder, the stand-in server on a free port with its own
    /// sites file, and LocalLogger started as Program starts it.
    /// </summary>
    internal sealed class TestSite : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "smartgb-test-" + Guid.NewGuid().ToString("N"));
        public readonly string SitesPath;
        public readonly string ServerUrl;
        public StubServer Server;
        private readonly int _port;

        public TestSite(JObject sites)
        {
            // Cycles awaited from the test run their continuations on the thread pool, since no
            // message loop runs here.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            LocalLogger.Initialize();
            if (Directory.Exists(CollectorSettings.SettingsDir)) Directory.Delete(CollectorSettings.SettingsDir, true);
            Directory.CreateDirectory(Dir);
            SitesPath = Path.Combine(Dir, "sites.json");
            File.WriteAllText(SitesPath, sites.ToString());
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ServerUrl = "http://127.0.0.1:" + _port;
            StartServer();
        }

        public void StartServer()
        {
            Server = new StubServer(_port, SitesPath);
            Server.Start();
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
