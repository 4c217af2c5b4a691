/*
 * Exercises the collection path end to end against a real SQLite job database built by TestSite
 * and a local stub server: the collector reading one time window, the resolver locating the
 * database, MainForm uploading, queueing on failure and replaying, and the pending queue merging
 * duplicates. Each test builds its own TestSite, which clears saved settings first, so tests start
 * from no stored settings.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SmartGBCollector.App;
using Xunit;

namespace SmartGBCollector.Tests
{
    public class CollectionTests
    {
        /// <summary>
        /// An empty sites object, so the stub server gets "{}" as its sites file; these tests never
        /// rely on site lookup.
        /// </summary>
        private static readonly JObject Sites = new JObject();

        /// <summary>
        /// Builds the shared three-job database; TestSite.MakeJobDb always writes jobs.db in the
        /// test folder, so it is called at most once per TestSite.
        /// </summary>
        private static string MakeThreeJobs(TestSite site)
        {
            var now = DateTime.Now;
            // Banner and Poster ended 2 and 1 hours ago, Old ended 6 hours ago, so a window
            // starting 4 hours ago holds only the first two.
            return site.MakeJobDb(("Banner", 1300, 2900, now.AddHours(-2)), ("Poster", 900, 1800, now.AddHours(-1)), ("Old", 1000, 1000, now.AddHours(-6)));
        }

        [Fact]
        public void CollectorReadsTheJobsOfItsWindow()
        {
            using (var site = new TestSite(Sites))
            {
                // LastIngestDate four hours back puts Old outside the window; KpiWorkAmount of 10
                // is the target the achievement rate is measured against.
                var settings = new CollectorSettings { KpiPath = MakeThreeJobs(site), LastIngestDate = DateTime.Now.AddHours(-4), KpiWorkAmount = 10m };
                var result = new VersaWorksCollector().Collect(settings, false);

                Assert.True(result.Success, result.ErrorMessage);
                Assert.Equal(2, result.RowCount);
                Assert.Equal(new[] { "Banner", "Poster" }, result.VersaWorksJobs.Select(j => j.JobName).OrderBy(n => n));
                // Areas are in millimetres: 1300 x 2900 gives 3.77 m2 and 900 x 1800 gives 1.62
                // m2, summing to 5.39; Old adds nothing.
                Assert.Equal(5.39m, (decimal)result.Counters["printAreaM2"]);
                // 5.39 against a work amount of 10 is 53.9 percent, which the assertion expects as
                // -46, about 46 points below 100.
                Assert.Equal(-46, result.Counters["achievementRate"]);

                // Dropping one of the four tables the collector joins must yield a schema error
                // code rather than an exception or an empty result.
                using (var conn = new SQLiteConnection("Data Source=" + settings.KpiPath))
                using (var drop = new SQLiteCommand("DROP TABLE job_info", conn))
                {
                    conn.Open();
                    drop.ExecuteNonQuery();
                }
                Assert.Equal("JOBLOG_DB_SCHEMA_MISMATCH", new VersaWorksCollector().Collect(settings, false).ErrorCode);

                // A whitespace-only path counts as empty, not as a missing file.
                settings.KpiPath = " ";
                Assert.Equal("KPI_PATH_EMPTY", new VersaWorksCollector().Collect(settings, false).ErrorCode);
            }
        }

        [Fact]
        public void ResolverFindsTheJobDatabaseInTheConfiguredFolder()
        {
            using (var site = new TestSite(Sites))
            {
                var db = MakeThreeJobs(site);
                // Given only the folder, the resolver is expected to find jobs.db inside it.
                var found = RipPathResolver.ResolveVersaWorksDb(site.Dir);
                Assert.True(found.Found);
                Assert.Equal(db, found.Path);

                // Moves the complete database aside, then recreates jobs.db holding just a
                // one-column job_info table, so the file exists but lacks the other tables.
                var other = Path.Combine(site.Dir, "other.db");
                File.Move(db, other);
                using (var conn = new SQLiteConnection("Data Source=" + db))
                using (var create = new SQLiteCommand("CREATE TABLE job_info (key INTEGER)", conn))
                {
                    conn.Open();
                    create.ExecuteNonQuery();
                }
                // The assertion only requires that the incomplete file is not returned when its
                // exact path is given.
                Assert.NotEqual(db, RipPathResolver.ResolveVersaWorksDb(db).Path);
            }
        }

        [Fact]
        public async Task MainFormUploadsQueuesAndReplays()
        {
            using (var site = new TestSite(Sites))
            {
                var since = DateTime.Now.AddHours(-4);
                // Settings are saved rather than passed in, so MainForm picks them up from storage
                // when it is constructed.
                new CollectorSettings { ServerBaseUrl = site.ServerUrl, SiteCode = "S1", KpiPath = MakeThreeJobs(site), LastIngestDate = since }.Save();
                using (var form = new MainForm())
                {
                    await form.RunCollectionCycleAsync();
                    // Exactly one upload must reach the server, carrying the two jobs inside the
                    // window.
                    var upload = site.Server.Log.Single(r => (string)r["path"] == "/api/smartgb/collector/upload");
                    Assert.Equal(2, JObject.Parse((string)upload["body"])["result"]["VersaWorksJobs"].Count());
                    // A successful upload moves the saved ingest mark forward past the window
                    // start.
                    Assert.True(CollectorSettings.Load().LastIngestDate > since);

                    // With the server down, the next cycle cannot upload and must leave its
                    // payload in the persistent queue, which a freshly created PendingUploadQueue
                    // reads back.
                    site.Server.Dispose();
                    await form.RunCollectionCycleAsync();
                    var queue = new PendingUploadQueue();
                    Assert.Equal(1, queue.Count());

                    // StartServer creates a new StubServer on the same port, so its log starts
                    // empty and the single upload counted below is the replay.
                    site.StartServer();
                    await form.RunMinuteCycleAsync();
                    Assert.Equal(0, queue.Count());
                    Assert.Single(site.Server.Log, r => (string)r["path"] == "/api/smartgb/collector/upload");
                }
            }
        }

        [Fact]
        public async Task QueueKeepsOneCopyAndRecordsAFailedReplay()
        {
            using (var site = new TestSite(Sites))
            {
                new CollectorSettings { ServerBaseUrl = site.ServerUrl, SiteCode = "S1" }.Save();
                var queue = new PendingUploadQueue();
                var payload = new JObject { ["siteCode"] = "S1" };
                // Two enqueues of the same path and payload must collapse into one entry.
                queue.Enqueue("/api/smartgb/collector/nowhere", payload, new ApiResult { StatusCode = 503 });
                queue.Enqueue("/api/smartgb/collector/nowhere", payload, new ApiResult { StatusCode = 503 });
                Assert.Equal(1, queue.Count());

                using (var form = new MainForm())
                {
                    // The stub answers 404 for an unknown path, so the replay sends nothing
                    // successfully and returns 0.
                    Assert.Equal(0, await form.ReplayQueueAsync());
                }
                var item = queue.ListItems().Single().Item;
                // Only the replay counts as an attempt, and its 404 replaces the 503 recorded at
                // enqueue time.
                Assert.Equal(1, item.AttemptCount);
                Assert.Equal(404, item.LastStatusCode);
            }
        }
    }
}
