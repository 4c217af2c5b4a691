// Stand-in for the collector server, so that SmartGBCollector can be run and tested on this
// machine. It is not the real server: it serves the collector's calls on HttpListener, answers
// activation and settings from sites.json, keeps pending commands in memory (queued with
// POST /stub/commands {siteCode, commandType[, commandId]}), and prints and keeps every request it
// receives (GET /stub/log).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ForgeGateServer
{
    public sealed class StubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _sitesPath;
        private readonly JArray _log = new JArray();
        private readonly List<JObject> _pending = new List<JObject>();

        public StubServer(int port, string sitesPath)
        {
            _sitesPath = sitesPath;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(ServeAsync);
        }

        /// <summary>The requests received so far: method, path and body.</summary>
        public JArray Log
        {
            get { lock (_log) return (JArray)_log.DeepClone(); }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { Handle(context); }
                catch (Exception ex) { Answer(context, 500, new JObject { ["message"] = ex.Message }); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            string path = request.Url.AbsolutePath;
            lock (_log) _log.Add(new JObject { ["method"] = request.HttpMethod, ["path"] = path, ["body"] = body });
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " " + body);

            switch (request.HttpMethod + " " + path)
            {
                case "GET /api/smartgb/collector/ping":
                case "POST /api/smartgb/collector/upload":
                case "POST /api/smartgb/collector/heartbeat":
                    Answer(context, 200, new JObject { ["ok"] = true });
                    break;
                case "POST /api/smartgb/collector/activate":
                    var site = ReadSites()[(string)JObject.Parse(body)["activationCode"] ?? ""];
                    if (site == null) Answer(context, 404, new JObject { ["message"] = "Unknown activation code" });
                    else Answer(context, 200, site);
                    break;
                case "GET /api/smartgb/collector/settings":
                    var entry = ReadSites().Properties().Select(p => p.Value).FirstOrDefault(v => (string)v["siteCode"] == request.QueryString["siteCode"]);
                    if (entry == null) Answer(context, 404, new JObject { ["message"] = "Unknown site" });
                    else Answer(context, 200, entry);
                    break;
                case "GET /api/smartgb/collector/commands":
                    lock (_pending) Answer(context, 200, new JArray(_pending.Where(c => (string)c["siteCode"] == request.QueryString["siteCode"])));
                    break;
                case "POST /api/smartgb/collector/commands/result":
                    var commandId = (string)JObject.Parse(body).GetValue("commandId", StringComparison.OrdinalIgnoreCase);
                    lock (_pending) _pending.RemoveAll(c => (string)c["commandId"] == commandId);
                    Answer(context, 200, new JObject { ["ok"] = true });
                    break;
                case "POST /stub/commands":
                    var command = JObject.Parse(body);
                    command["commandId"] = (string)command["commandId"] ?? Guid.NewGuid().ToString("N");
                    command["issuedAt"] = DateTime.Now;
                    lock (_pending) _pending.Add(command);
                    Answer(context, 200, command);
                    break;
                case "GET /stub/log":
                    Answer(context, 200, Log);
                    break;
                default:
                    Answer(context, 404, new JObject { ["message"] = "Not served by the stand-in: " + path });
                    break;
            }
        }

        /// <summary>Activation codes and their settings answers, read anew on every request.</summary>
        private JObject ReadSites()
        {
            return JObject.Parse(File.ReadAllText(_sitesPath, Encoding.UTF8));
        }

        private static void Answer(HttpListenerContext context, int status, JToken json)
        {
            var bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string sites = args.Length > 1 ? args[1] : "sites.json";
            var server = new StubServer(port, sites);
            server.Start();
            Console.WriteLine("Stand-in collector server on http://127.0.0.1:" + port + "/ with " + Path.GetFullPath(sites));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
