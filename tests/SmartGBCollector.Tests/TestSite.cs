/*
 * Builds and tears down the environment each test runs in: a unique temp folder, a sites file, a
 * stub HTTP server on a free loopback port, and SQLite job databases in the RIP layout. Tests talk
 * to the server through QueueCommand and Received, and can stop it with Server.Dispose and bring
 * it back with StartServer on the same port. Saved collector settings are wiped at construction,
 * not at disposal, and tests run one at a time because they share that settings folder and the
 * logger.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// Replaced by each StartServer call, so it always refers to the most recently started
        /// server and its fresh log.
        /// </summary>
        public StubServer Server;
        /// <summary>
        /// Kept so a restarted server listens at the same ServerUrl that saved settings point to.
        /// </summary>
        private readonly int _port;

        public TestSite(JObject sites)
        {
            // Cycles awaited from the test run their continuations on the thread pool, since no
            // message loop runs here.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            LocalLogger.Initialize();
            // Saved settings from an earlier test are removed so each test begins with none
            // stored.
            if (Directory.Exists(CollectorSettings.SettingsDir)) Directory.Delete(CollectorSettings.SettingsDir, true);
            Directory.CreateDirectory(Dir);
            SitesPath = Path.Combine(Dir, "sites.json");
            File.WriteAllText(SitesPath, sites.ToString());
            // Binding to port 0 lets the OS pick a free port; the listener is stopped straight
            // away so the stub server can bind it.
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

        /// <summary>
        /// A job database in the RIP software's layout, one job per entry, areas in millimetres.
        /// </summary>
        public string MakeJobDb(params (string Name, int X, int Y, DateTime End)[] jobs)
        {
            // The path is fixed, so a second call on the same TestSite would hit CREATE TABLE on
            // existing tables.
            var path = Path.Combine(Dir, "jobs.db");
            using (var conn = new SQLiteConnection("Data Source=" + path))
            {
                conn.Open();
                using (var create = new SQLiteCommand("CREATE TABLE job_info (key INTEGER PRIMARY KEY, page_size_x REAL, page_size_y REAL); CREATE TABLE job_setting (key INTEGER PRIMARY KEY, job_name TEXT, copies TEXT, print_area_x REAL, print_area_y REAL); CREATE TABLE job_history (key INTEGER PRIMARY KEY, job_setting_key INTEGER, job_info_key INTEGER); CREATE TABLE operation_rip_print (key INTEGER PRIMARY KEY, job_history_key INTEGER, print_start TEXT, print_end TEXT);", conn))
                {
                    create.ExecuteNonQuery();
                }
                // Keys run from 1, and every table row for a job shares that key, so the history
                // row links setting, info and print rows of the same job.
                for (int key = 1; key <= jobs.Length; key++)
                {
                    var job = jobs[key - 1];
                    // Page size is fixed at 1000 x 2000 and copies at 1; only the print area
                    // varies, and print start and end are both set to the job's end time.
                    using (var insert = new SQLiteCommand("INSERT INTO job_info VALUES (@key, 1000, 2000); INSERT INTO job_setting VALUES (@key, @name, '1', @x, @y); INSERT INTO job_history VALUES (@key, @key, @key); INSERT INTO operation_rip_print VALUES (@key, @key, @end, @end);", conn))
                    {
                        insert.Parameters.AddWithValue("@key", key);
                        insert.Parameters.AddWithValue("@name", job.Name);
                        insert.Parameters.AddWithValue("@x", job.X);
                        insert.Parameters.AddWithValue("@y", job.Y);
                        // Invariant culture with a fixed pattern keeps the stored text independent
                        // of the machine's locale.
                        insert.Parameters.AddWithValue("@end", job.End.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                        insert.ExecuteNonQuery();
                    }
                }
            }
            return path;
        }

        public void QueueCommand(string siteCode, string commandType, string commandId = null)
        {
            using (var web = new WebClient())
            {
                // A null commandId is sent as a JSON null.
                web.UploadString(ServerUrl + "/stub/commands", new JObject { ["siteCode"] = siteCode, ["commandType"] = commandType, ["commandId"] = commandId }.ToString());
            }
        }

        /// <summary>The JSON bodies that the stand-in received on one path.</summary>
        public JObject[] Received(string path)
        {
            // Reads the current server's log only, so entries from a server disposed earlier are
            // not included.
            return Server.Log.Where(r => (string)r["path"] == path).Select(r => JObject.Parse((string)r["body"])).ToArray();
        }

        public void Dispose()
        {
            // Only the temp folder is deleted here; the settings folder is cleared by the next
            // TestSite.
            Server.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
