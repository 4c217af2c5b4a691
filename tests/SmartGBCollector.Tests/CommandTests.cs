/*
 * Drives MainForm's command handling against the stub server: commands are queued on the server
 * through TestSite.QueueCommand, the form fetches and runs them, and the tests read back the
 * upload, heartbeat and result bodies the server logged. It also checks that a repeated command id
 * is not run twice, that an unknown type is reported as a failure, and that the reachability probe
 * reports loss.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SmartGBCollector.App;
using Xunit;

namespace SmartGBCollector.Tests
{
    public class CommandTests
    {
        private const string ResultPath = "/api/smartgb/collector/commands/result";

        /// <summary>
        /// Builds a sites file with one entry keyed CODE-1 for site S1 on the loopback address,
        /// letting each test choose the site name and KPI path the server hands back.
        /// </summary>
        private static JObject Sites(string siteName, string kpiPath)
        {
            return new JObject { ["CODE-1"] = new JObject { ["siteCode"] = "S1", ["siteName"] = siteName, ["deviceIp"] = "127.0.0.1", ["kpiPath"] = kpiPath } };
        }

        [Fact]
        public async Task CommandRunsOnceAndReportsItsResult()
        {
            using (var site = new TestSite(Sites("Shop One", "")))
            {
                // One job ending an hour ago inside a four-hour window, so a collection reports
                // exactly one row.
                new CollectorSettings { ServerBaseUrl = site.ServerUrl, SiteCode = "S1", KpiPath = site.MakeJobDb(("Banner", 1000, 1000, DateTime.Now.AddHours(-1))), LastIngestDate = DateTime.Now.AddHours(-4) }.Save();
                site.QueueCommand("S1", CommandTypes.CollectNow, "cmd-1");
                site.QueueCommand("S1", "REBOOT_NOW");
                using (var form = new MainForm())
                {
                    await form.RunCommandsAsync();
                    // Requeues the same command id after it has run; the assertions below expect
                    // it to be neither collected nor reported again, even by the second MainForm
                    // instance.
                    site.QueueCommand("S1", CommandTypes.CollectNow, "cmd-1");
                    await form.RunCommandsAsync();
                }
                using (var form = new MainForm())
                {
                    await form.RunCommandsAsync();
                }

                // One upload in total proves CollectNow ran only once across all three runs.
                Assert.Single(site.Received("/api/smartgb/collector/upload"));
                var results = site.Received(ResultPath);
                // Two results: one for cmd-1 and one for the unknown REBOOT_NOW, which gets no id
                // here.
                Assert.Equal(2, results.Length);
                var collect = results.Single(r => (string)r["CommandId"] == "cmd-1");
                Assert.Equal("SUCCESS", (string)collect["Status"]);
                // The message count comes from the single Banner job inside the window.
                Assert.Equal("Collected 1 rows", (string)collect["Message"]);
                var unknown = results.Single(r => (string)r["CommandType"] == "REBOOT_NOW");
                Assert.Equal("FAILED", (string)unknown["Status"]);
                Assert.Equal("Unknown command type", (string)unknown["ErrorMessage"]);
            }
        }

        [Fact]
        public async Task UpdateNowSavesTheServersNewSettings()
        {
            using (var site = new TestSite(Sites("Shop One", "")))
            {
                new CollectorSettings { ServerBaseUrl = site.ServerUrl, SiteCode = "S1", SiteName = "Shop One" }.Save();
                // Rewrites the sites file after the server started with it; the test expects the
                // renamed values, so the server's reply for UpdateNow reflects this write.
                File.WriteAllText(site.SitesPath, Sites("Shop Renamed", "/data/new.db").ToString());
                site.QueueCommand("S1", CommandTypes.UpdateNow);
                using (var form = new MainForm())
                {
                    await form.RunCommandsAsync();
                }

                // The command must persist the new name and KPI path, not just apply them in
                // memory.
                var saved = CollectorSettings.Load();
                Assert.Equal("Shop Renamed", saved.SiteName);
                Assert.Equal("/data/new.db", saved.KpiPath);
                Assert.Equal("SUCCESS", (string)site.Received(ResultPath).Single()["Status"]);
            }
        }

        [Fact]
        public async Task SendHeartbeatCarriesTheQueueCount()
        {
            using (var site = new TestSite(Sites("Shop One", "")))
            {
                new CollectorSettings { ServerBaseUrl = site.ServerUrl, SiteCode = "S1" }.Save();
                // One queued upload before the heartbeat, so the expected queueCount is 1.
                new PendingUploadQueue().EnqueueUpload(new JObject { ["siteCode"] = "S1" }, new ApiResult());
                site.QueueCommand("S1", CommandTypes.SendHeartbeat);
                using (var form = new MainForm())
                {
                    await form.RunCommandsAsync();
                }

                var heartbeat = site.Received("/api/smartgb/collector/heartbeat").Single();
                Assert.Equal(1, (int)heartbeat["queueCount"]);
                Assert.Equal("S1", (string)heartbeat["siteCode"]);
            }
        }

        [Fact]
        public async Task ProbeReportsLossOfTheDevice()
        {
            // The loopback address should answer every ping, giving 0 percent loss.
            var local = await ReachabilityProbe.PingAsync("127.0.0.1");
            Assert.True(local.Success, local.Message);
            Assert.Equal(0, local.LossPercent);

            // A whitespace address is treated as empty and reported as total loss without pinging.
            var blank = await ReachabilityProbe.PingAsync(" ");
            Assert.Equal("Device IP is empty.", blank.Message);
            Assert.Equal(100, blank.LossPercent);
        }
    }
}
