/*
 * Sends every collector call through the private SendAsync, which serializes an optional JSON
 * payload, sends it and returns an ApiResult together with the raw body. Any exception inside
 * SendAsync becomes a failed result with StatusCode 0 instead of escaping. The public calls build
 * the endpoint and query string. Activation and settings download then copy fields from a 2xx
 * answer into the CollectorSettings object the caller passes in, and saving that object is left to
 * the caller. Command polling turns the body into a list, or into an empty list when the call
 * fails. One HttpClient with a 30-second timeout serves every call until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SmartGBCollector.App
{
    /// <summary>
    /// Outcome of one server call; StatusCode is 0 when no answer came.
    /// </summary>
    internal sealed class ApiResult
    {
        public bool Success { get; set; }
        public int StatusCode { get; set; }
        /// <summary>
        /// Holds "OK" for a 2xx answer, otherwise the status, reason phrase and body, or the
        /// exception type and message when no answer came.
        /// </summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// Calls of the collector server. A network error or a status other than 2xx gives a failed
    /// ApiResult instead of an exception.
    /// </summary>
    internal sealed class ForgeGateApiClient : IDisposable
    {
        private readonly HttpClient _http;

        public ForgeGateApiClient(string baseUrl)
        {
            _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
        }

        public async Task<ApiResult> PingAsync()
        {
            // Only the ApiResult is returned; the body of the ping answer is dropped.
            return (await SendAsync(HttpMethod.Get, "/api/smartgb/collector/ping", null).ConfigureAwait(false)).Result;
        }

        public async Task<ApiResult> ActivateAsync(string code, CollectorSettings settings)
        {
            // The collector's machine fingerprint, app id and machine name travel with the code.
            var payload = new { activationCode = code, collectorId = MachineFingerprint.Create(), appId = Constants.AppId, machineName = Environment.MachineName };
            var answer = await SendAsync(HttpMethod.Post, "/api/smartgb/collector/activate", payload).ConfigureAwait(false);
            // Only a 2xx answer reaches ApplySettings, so a failed activation leaves the settings
            // untouched. A 2xx body that is not a JSON object makes JObject.Parse throw out of
            // this method, because that parse runs outside SendAsync's try.
            if (answer.Result.Success) ApplySettings(answer.Body, settings);
            return answer.Result;
        }

        public async Task<ApiResult> DownloadSettingsAsync(string collectorId, CollectorSettings settings)
        {
            // The query carries the site code the settings already hold, so the server is asked by
            // that held value before the answer may replace it.
            var answer = await SendAsync(HttpMethod.Get, "/api/smartgb/collector/settings" + Query(collectorId, settings.SiteCode), null).ConfigureAwait(false);
            if (answer.Result.Success) ApplySettings(answer.Body, settings);
            return answer.Result;
        }

        /// <summary>
        /// The commands not yet answered; empty when the server cannot be asked.
        /// </summary>
        public async Task<List<SmartGBCommand>> GetCommandsAsync(string collectorId, string siteCode)
        {
            var answer = await SendAsync(HttpMethod.Get, "/api/smartgb/collector/commands" + Query(collectorId, siteCode), null).ConfigureAwait(false);
            if (!answer.Result.Success)
            {
                LocalLogger.Warn("[API] command poll failed: status=" + answer.Result.StatusCode + ", " + answer.Result.Message);
                return new List<SmartGBCommand>();
            }
            // A body of "null" deserializes to null and becomes an empty list; a body that is not
            // a JSON array throws from here.
            return JsonConvert.DeserializeObject<List<SmartGBCommand>>(answer.Body) ?? new List<SmartGBCommand>();
        }

        public async Task<ApiResult> PostAsync(string endpoint, object payload)
        {
            return (await SendAsync(HttpMethod.Post, endpoint, payload).ConfigureAwait(false)).Result;
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        private static string Query(string collectorId, string siteCode)
        {
            // Null values become empty strings, and both are percent-encoded. For example,
            // collector "A B" and site "S1" give "?collectorId=A%20B&siteCode=S1".
            return "?collectorId=" + Uri.EscapeDataString(collectorId ?? "") + "&siteCode=" + Uri.EscapeDataString(siteCode ?? "");
        }

        /// <summary>
        /// Applies the server's settings answer; a value the answer leaves out keeps the one held.
        /// The DB path may come as kpiPath, jobLogPath or versaworksDbPath; the first non-blank one
        /// is taken.
        /// </summary>
        private static void ApplySettings(string body, CollectorSettings settings)
        {
            var json = JObject.Parse(body);
            settings.SiteCode = (string)json["siteCode"] ?? settings.SiteCode;
            settings.SiteName = (string)json["siteName"] ?? settings.SiteName;
            settings.DeviceIp = (string)json["deviceIp"] ?? settings.DeviceIp;
            // Keys are tried in order, and blank strings are skipped. For example,
            // {"kpiPath":"","jobLogPath":"/data/jobs.db"} takes "/data/jobs.db". When all three
            // keys are blank or missing, KpiPath keeps its held value.
            settings.KpiPath = new[] { "kpiPath", "jobLogPath", "versaworksDbPath" }.Select(k => (string)json[k]).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? settings.KpiPath;
            // A missing key or a JSON null casts to null and keeps the held value. A value that
            // cannot convert, such as "forty", makes the cast throw.
            settings.KpiWorkAmount = (decimal?)json["kpiWorkAmount"] ?? settings.KpiWorkAmount;
            settings.KpiWorkUnit = (string)json["kpiWorkUnit"] ?? settings.KpiWorkUnit;
            settings.PodId = (int?)json["podId"] ?? settings.PodId;
            settings.MachineId = (int?)json["machineId"] ?? settings.MachineId;
        }

        private async Task<(ApiResult Result, string Body)> SendAsync(HttpMethod method, string endpoint, object payload)
        {
            try
            {
                using (var request = new HttpRequestMessage(method, endpoint.TrimStart('/')))
                {
                    // Content is attached only for a non-null payload, so the GET calls send no
                    // body.
                    if (payload != null) request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                    using (var response = await _http.SendAsync(request).ConfigureAwait(false))
                    {
                        // The body is read for every status, so a failure message can carry the
                        // server's own text.
                        string body = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        int status = (int)response.StatusCode;
                        // For example, a 404 "Not Found" with body {"message":"Unknown site"}
                        // gives "HTTP 404 Not Found: {"message":"Unknown site"}".
                        string message = response.IsSuccessStatusCode ? "OK" : "HTTP " + status + " " + response.ReasonPhrase + ": " + body;
                        return (new ApiResult { Success = response.IsSuccessStatusCode, StatusCode = status, Message = message }, body);
                    }
                }
            }
            catch (Exception ex)
            {
                // A 30-second timeout or a refused connection lands here; it is logged and
                // returned as status 0 with an empty body.
                LocalLogger.Warn("[API] " + method + " " + endpoint + " failed: " + ex.GetType().Name + ": " + ex.Message);
                return (new ApiResult { Success = false, StatusCode = 0, Message = ex.GetType().Name + ": " + ex.Message }, "");
            }
        }
    }
}
