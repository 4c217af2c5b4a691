/*
 * Drives the activation dialog without showing it. Reflection sets the dialog's private code box,
 * awaits its private RegisterAsync, and then reads DialogResult and the status label. Each test
 * builds a TestSite from the Sites JSON and points the settings at its ServerUrl. A known code
 * must give OK and saved settings carrying the site's values. An unknown code must give a failure
 * status and no saved SiteCode, while still reaching the activate endpoint.
 */
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SmartGBCollector.App;
using Xunit;

namespace SmartGBCollector.Tests
{
    public class ActivationTests
    {
        /// <summary>
        /// Json.NET accepts the single quotes. The path is given as jobLogPath, so the KpiPath
        /// assertion below checks ApplySettings' fallback from kpiPath to jobLogPath.
        /// </summary>
        private static readonly JObject Sites = JObject.Parse(@"{ 'CODE-1': { 'siteCode': 'S1', 'siteName': 'Shop One', 'deviceIp': '10.1.2.3', 'jobLogPath': '/data/jobs.db', 'kpiWorkAmount': 40 } }");

        private static async Task<(DialogResult Result, string Status)> RegisterAsync(string serverUrl, string code)
        {
            var settings = new CollectorSettings { ServerBaseUrl = serverUrl };
            using (var dialog = new ActivationDialog(settings))
            {
                var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                ((TextBox)typeof(ActivationDialog).GetField("_code", flags).GetValue(dialog)).Text = code;
                // Invoke returns the method's Task; awaiting it lets the whole activation finish
                // before the results are read.
                await (Task)typeof(ActivationDialog).GetMethod("RegisterAsync", flags).Invoke(dialog, null);
                return (dialog.DialogResult, ((Label)typeof(ActivationDialog).GetField("_status", flags).GetValue(dialog)).Text);
            }
        }

        [Fact]
        public async Task KnownCodeSavesTheSiteSettings()
        {
            using (var site = new TestSite(Sites))
            {
                Assert.Equal(DialogResult.OK, (await RegisterAsync(site.ServerUrl, "CODE-1")).Result);

                // Load reads settings.json under CommonApplicationData, so the assertions check
                // what was written to disk, not the in-memory settings object.
                var saved = CollectorSettings.Load();
                Assert.Equal(site.ServerUrl, saved.ServerBaseUrl);
                Assert.Equal("S1", saved.SiteCode);
                Assert.Equal("Shop One", saved.SiteName);
                Assert.Equal("10.1.2.3", saved.DeviceIp);
                Assert.Equal("/data/jobs.db", saved.KpiPath);
                Assert.Equal(40m, saved.KpiWorkAmount);
            }
        }

        [Fact]
        public async Task UnknownCodeSavesNothing()
        {
            using (var site = new TestSite(Sites))
            {
                var outcome = await RegisterAsync(site.ServerUrl, "NO-SUCH-CODE");
                Assert.NotEqual(DialogResult.OK, outcome.Result);
                Assert.Equal("Activation failed", outcome.Status);

                Assert.Null(CollectorSettings.Load().SiteCode);
                Assert.Contains(site.Server.Log, r => (string)r["path"] == "/api/smartgb/collector/activate");
            }
        }
    }
}
