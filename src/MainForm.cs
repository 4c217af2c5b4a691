/*
 * Loads the settings at construction. When first shown, the form opens the activation dialog again
 * and again until a site code is set, and it closes itself if the dialog is cancelled. Only after
 * that do the two WinForms timers start, and one run of each cycle follows at once. The minute
 * cycle and the collection cycle share the settings, the upload queue, the command history and one
 * lazily made server client. Each cycle guards itself with its own running flag. Every outcome
 * goes both to the log and to the top of an event list capped at MaxEvents entries.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace SmartGBCollector.App
{
    /// <summary>
    /// The program's main window: asks for activation while no site is set, then runs the timed
    /// work (every minute a device ping, a heartbeat, the server's commands and the upload queue
    /// replay; every ten minutes a collection and its upload) and shows its outcome and a list of
    /// recent events.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private const int MaxEvents = 200;
        private const string UploadEndpoint = "/api/smartgb/collector/upload";
        private const string CommandResultEndpoint = "/api/smartgb/collector/commands/result";
        private readonly CollectorSettings _settings;
        /// <summary>
        /// Computed once per form, and sent as collectorId with every heartbeat, upload, command
        /// poll and command report.
        /// </summary>
        private readonly string _collectorId = MachineFingerprint.Create();
        private readonly PendingUploadQueue _queue = new PendingUploadQueue();
        private readonly CommandHistoryStore _history = new CommandHistoryStore();
        /// <summary>
        /// These are System.Windows.Forms timers, so their ticks run on the UI thread and the
        /// cycles may set labels directly. An await inside a cycle lets the next tick arrive before
        /// that cycle ends, which is what the running flags below catch.
        /// </summary>
        private readonly Timer _minuteTimer = new Timer { Interval = 60 * 1000 };
        private readonly Timer _collectTimer = new Timer { Interval = 10 * 60 * 1000 };
        private ForgeGateApiClient _api;
        private bool _minuteRunning;
        private bool _collectRunning;
        /// <summary>
        /// Passed to the next Collect call as its retry argument. It starts false and is reset
        /// after each collection from that collection's Success.
        /// </summary>
        private bool _lastCollectFailed;
        /// <summary>
        /// The message from the last device ping, shown beside the device IP and sent with each
        /// heartbeat.
        /// </summary>
        private string _deviceMessage = "";
        private Label _site;
        private Label _device;
        private Label _dbPath;
        private Label _collection;
        private Label _queueCount;
        private ListBox _events;

        public MainForm()
        {
            _settings = CollectorSettings.Load();
            InitializeComponent();
            ShowSettings();
            ShowQueueCount();
            // The handlers are async void lambdas; RunMinuteCycleAsync and RunCollectionCycleAsync
            // catch their own exceptions.
            _minuteTimer.Tick += async (s, e) => await RunMinuteCycleAsync();
            _collectTimer.Tick += async (s, e) => await RunCollectionCycleAsync();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            var titleLabel = new Label
            {
                Text = "SmartGBCollector",
                Font = new Font("Malgun Gothic", 11F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(0, 90, 170),
                Dock = DockStyle.Top,
                Height = 36,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0)
            };

            _site = NewLine(50);
            _device = NewLine(74);
            _dbPath = NewLine(98);
            _collection = NewLine(122);
            _queueCount = NewLine(146);

            _events = new ListBox
            {
                Location = new Point(12, 200),
                Size = new Size(596, 220),
                Font = new Font("Consolas", 9F),
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.LightYellow,
                BorderStyle = BorderStyle.FixedSingle,
                HorizontalScrollbar = true
            };

            this.ClientSize = new Size(620, 432);
            this.Text = "SmartGBCollector";
            this.BackColor = Color.FromArgb(22, 22, 28);
            this.ForeColor = Color.WhiteSmoke;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Controls.AddRange(new Control[] { titleLabel, _site, _device, _dbPath, _collection, _queueCount, _events });
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Makes one full-width status row at the given top; the five rows sit 24 pixels apart,
        /// from 50 to 146.
        /// </summary>
        private static Label NewLine(int top)
        {
            return new Label
            {
                Location = new Point(12, top),
                Size = new Size(596, 20),
                ForeColor = Color.WhiteSmoke,
                Font = new Font("Malgun Gothic", 9F)
            };
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // An OK dialog that still leaves SiteCode blank repeats the loop. Any other result
            // closes the form before the timers start.
            while (string.IsNullOrWhiteSpace(_settings.SiteCode))
            {
                using (var dialog = new ActivationDialog(_settings))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        Close();
                        return;
                    }
                }
                AddEvent("Activated: site " + _settings.SiteName + " (" + _settings.SiteCode + ")");
            }
            ShowSettings();
            AddEvent("Collector started: server " + _settings.ServerBaseUrl);
            // The timers start before the first runs, so the first timed ticks come one and ten
            // minutes after this point. The two awaits below run one after the other: the first
            // collection waits for the first minute cycle, command handling included.
            _minuteTimer.Start();
            _collectTimer.Start();
            await RunMinuteCycleAsync();
            await RunCollectionCycleAsync();
        }

        /// <summary>
        /// The minute's work; a tick that comes while the previous cycle still runs is skipped.
        /// </summary>
        internal async Task RunMinuteCycleAsync()
        {
            // The flag is checked and set on the UI thread before the first await, so a tick that
            // arrives during an awaited step sees it set and returns.
            if (_minuteRunning) return;
            _minuteRunning = true;
            try
            {
                await PingDeviceAsync();
                await SendHeartbeatAsync();
                await RunCommandsAsync();
                // A replay runs only when something is queued; each replay adds an event.
                if (_queue.Count() > 0) await ReplayQueueAsync();
            }
            catch (Exception ex)
            {
                LocalLogger.Error(ex, "[MAIN] minute cycle failed");
                AddEvent("Minute cycle failed: " + ex.Message);
            }
            finally
            {
                // Clearing the flag in finally lets the cycle run again after a failure; left set,
                // every later tick would return at once.
                _minuteRunning = false;
            }
        }

        internal async Task RunCollectionCycleAsync()
        {
            // A CollectNow command calls CollectAndUploadAsync directly, without checking or
            // setting this flag.
            if (_collectRunning) return;
            _collectRunning = true;
            try
            {
                await CollectAndUploadAsync();
            }
            catch (Exception ex)
            {
                LocalLogger.Error(ex, "[MAIN] collection cycle failed");
                AddEvent("Collection cycle failed: " + ex.Message);
            }
            finally
            {
                _collectRunning = false;
            }
        }

        /// <summary>
        /// Collects the jobs since LastIngestDate and uploads the result, a failed one too; a failed
        /// upload is queued on disk. A successful collection moves LastIngestDate to the end of the
        /// window it read, so the next one starts there.
        /// </summary>
        private async Task<CollectionResult> CollectAndUploadAsync()
        {
            // The path is resolved first, so Collect reads the current KpiPath from _settings. The
            // returned message is not used here.
            await ResolveDbPathAsync();
            // The previous outcome is copied before the line below overwrites it.
            bool retry = _lastCollectFailed;
            // Collect runs on the thread pool to keep the window responsive, and it reads
            // _settings from there.
            var result = await Task.Run(() => new VersaWorksCollector().Collect(_settings, retry));
            _lastCollectFailed = !result.Success;
            // Uses the invariant culture. "{1:0.###}" rounds to at most three decimals: 12 rows,
            // an area of 3.14159 and a rate of 85 give "12 rows, 3.142 m2, achievement rate 85%".
            _collection.Text = "Last collection " + DateTime.Now.ToString("HH:mm:ss") + ": " + (result.Success
                ? string.Format(CultureInfo.InvariantCulture, "{0} rows, {1:0.###} m2, achievement rate {2}%", result.RowCount, result.Counters["printAreaM2"], result.Counters["achievementRate"])
                : result.ErrorCode + " " + result.ErrorMessage);
            AddEvent(_collection.Text);

            // The result goes under "result" whether it failed or not. This same JObject is what
            // gets queued, so a replay resends the identical body.
            var payload = JObject.FromObject(new { appId = Constants.AppId, collectorId = _collectorId, siteCode = _settings.SiteCode, result });
            var upload = await Api.PostAsync(UploadEndpoint, payload);
            if (!upload.Success)
            {
                _queue.EnqueueUpload(payload, upload);
                AddEvent("Upload failed, queued: " + upload.Message);
            }
            else AddEvent("Uploaded " + result.RowCount + " rows");
            ShowQueueCount();

            // LastIngestDate advances only after a successful collection, even when the upload
            // failed, since that payload waits in the queue. After a failed collection the next
            // one starts from the same point.
            if (result.Success)
            {
                // A dateTo in any other format makes ParseExact throw. The cycle's handler, or
                // RunCommandsAsync for CollectNow, then catches it, and nothing is saved.
                _settings.LastIngestDate = DateTime.ParseExact((string)result.Diagnostics["dateTo"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                _settings.Save();
            }
            return result;
        }

        /// <summary>
        /// Finds the job database from KpiPath or the install folders; a found path becomes
        /// KpiPath.
        /// </summary>
        private async Task<string> ResolveDbPathAsync()
        {
            // The resolver runs on the thread pool. When nothing is found, KpiPath is left
            // unchanged.
            var resolution = await Task.Run(() => RipPathResolver.ResolveVersaWorksDb(_settings.KpiPath));
            if (!resolution.Found)
            {
                AddEvent(resolution.Message + " Checked: " + RipPathResolver.FormatCheckedPaths(resolution.CheckedPaths, 10));
            }
            else if (resolution.Path != _settings.KpiPath)
            {
                // Saving happens only when the path changed, which avoids a file write on every
                // cycle.
                _settings.KpiPath = resolution.Path;
                _settings.Save();
            }
            _dbPath.Text = "DB: " + resolution.Message;
            // The message is also returned for the RefreshStatus report.
            return resolution.Message;
        }

        /// <summary>
        /// Posts every queued item to its own endpoint; a sent item leaves the queue, a failed one
        /// stays with its attempt recorded. Returns how many were sent.
        /// </summary>
        internal async Task<int> ReplayQueueAsync()
        {
            int sent = 0;
            foreach (var file in _queue.ListItems())
            {
                // Each item goes to its own endpoint, so queued uploads and queued command reports
                // both replay. Items are posted one after another, and a failed one does not stop
                // the rest.
                var post = await Api.PostAsync(file.Item.Endpoint, file.Item.Payload);
                if (post.Success)
                {
                    _queue.MarkSuccess(file.Path);
                    sent++;
                }
                else _queue.MarkFailure(file, post);
            }
            ShowQueueCount();
            AddEvent("Upload queue replay: sent " + sent + ", " + _queue.Count() + " left");
            return sent;
        }

        private async Task<string> PingDeviceAsync()
        {
            // The message is stored before ShowSettings, so the device label and the next
            // heartbeat both use it.
            var ping = await ReachabilityProbe.PingAsync(_settings.DeviceIp);
            _deviceMessage = ping.Message;
            ShowSettings();
            return ping.Message;
        }

        private async Task<ApiResult> SendHeartbeatAsync()
        {
            var heartbeat = new { appId = Constants.AppId, collectorId = _collectorId, siteCode = _settings.SiteCode, version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3), queueCount = _queue.Count(), deviceIp = _settings.DeviceIp, device = _deviceMessage };
            var post = await Api.PostAsync("/api/smartgb/collector/heartbeat", heartbeat);
            // A failed heartbeat is only shown, never queued.
            if (!post.Success) AddEvent("Heartbeat failed: " + post.Message);
            return post;
        }

        /// <summary>
        /// Runs each command the server has queued whose key is not yet in the history, reports
        /// its result and records it, so no command runs twice, across restarts too.
        /// </summary>
        internal async Task RunCommandsAsync()
        {
            // A failed poll gives an empty list, so no command runs in that cycle.
            foreach (var cmd in await Api.GetCommandsAsync(_collectorId, _settings.SiteCode))
            {
                if (_history.IsCompleted(cmd.Key)) continue;
                // StartedAt and CompletedAt use the round-trip "o" format in local time.
                var report = new CommandResultRequest { CollectorId = _collectorId, SiteCode = _settings.SiteCode, CommandId = cmd.CommandId, CommandSeq = cmd.CommandSeq, CommandType = cmd.CommandType, StartedAt = DateTime.Now.ToString("o") };
                try
                {
                    report.ErrorMessage = await RunCommandAsync(cmd, report);
                }
                catch (Exception ex)
                {
                    LocalLogger.Error(ex, "[COMMAND] " + cmd.CommandType + " failed");
                    report.ErrorMessage = ex.GetType().Name + ": " + ex.Message;
                }
                // The status depends only on ErrorMessage: null gives SUCCESS, and any text gives
                // FAILED, including the text for an unknown command type.
                report.Status = report.ErrorMessage == null ? "SUCCESS" : "FAILED";
                report.CompletedAt = DateTime.Now.ToString("o");
                var post = await Api.PostAsync(CommandResultEndpoint, report);
                // A report that could not be posted is queued for replay.
                if (!post.Success) _queue.Enqueue(CommandResultEndpoint, report, post);
                // The command is marked completed whether its report was posted or queued, so a
                // command the server lists again is skipped rather than rerun.
                _history.MarkCompleted(cmd.Key);
                AddEvent("Command " + cmd.CommandType + " " + report.Status + ": " + (report.ErrorMessage ?? report.Message));
            }
        }

        /// <summary>
        /// Runs one command, setting the report's Message; returns the error, or null on success.
        /// </summary>
        private async Task<string> RunCommandAsync(SmartGBCommand cmd, CommandResultRequest report)
        {
            switch (cmd.CommandType)
            {
                // A failed collection gives the report ErrorMessage as its Message and returns
                // ErrorCode as the error.
                case CommandTypes.CollectNow:
                    var result = await CollectAndUploadAsync();
                    report.Message = result.Success ? "Collected " + result.RowCount + " rows" : result.ErrorMessage;
                    return result.Success ? null : result.ErrorCode;
                case CommandTypes.UpdateNow:
                    // A successful download changes _settings in place before the save below. On
                    // failure the download's message becomes the error and nothing is saved.
                    var download = await Api.DownloadSettingsAsync(_collectorId, _settings);
                    if (!download.Success) return download.Message;
                    _settings.Save();
                    ShowSettings();
                    report.Message = "Settings updated: site " + _settings.SiteName + " (" + _settings.SiteCode + "), device " + _settings.DeviceIp;
                    return null;
                case CommandTypes.RefreshStatus:
                    // The ping runs first and the DB lookup second, and their messages are joined
                    // with " / ".
                    report.Message = await PingDeviceAsync() + " / " + await ResolveDbPathAsync();
                    return null;
                case CommandTypes.SendHeartbeat:
                    var heartbeat = await SendHeartbeatAsync();
                    report.Message = "Heartbeat sent";
                    // The Message reads "Heartbeat sent" even when the post failed; the failure is
                    // carried by the returned error.
                    return heartbeat.Success ? null : heartbeat.Message;
                case CommandTypes.UploadReplay:
                    int sent = await ReplayQueueAsync();
                    report.Message = "Upload queue replay: sent " + sent + ", " + _queue.Count() + " left";
                    return null;
                default:
                    return "Unknown command type";
            }
        }

        /// <summary>
        /// The server client, made at its first use, which comes after activation has set
        /// ServerBaseUrl.
        /// </summary>
        private ForgeGateApiClient Api
        {
            // The client is made once, with the ServerBaseUrl held at that moment. A later change
            // to ServerBaseUrl does not reach the existing client.
            get { return _api ?? (_api = new ForgeGateApiClient(_settings.ServerBaseUrl)); }
        }

        protected override void Dispose(bool disposing)
        {
            // The client is disposed only if it was ever made.
            if (disposing && _api != null) _api.Dispose();
            base.Dispose(disposing);
        }

        private void ShowQueueCount()
        {
            _queueCount.Text = "Upload queue: " + _queue.Count();
        }

        private void ShowSettings()
        {
            _site.Text = "Site: " + _settings.SiteName + " (" + _settings.SiteCode + ")";
            _device.Text = "Device: " + _settings.DeviceIp + "  " + _deviceMessage;
        }

        private void AddEvent(string message)
        {
            LocalLogger.Info("[MAIN] " + message);
            // The newest event is inserted at the top. The loop after it removes index MaxEvents
            // until 200 entries remain, so the oldest ones drop off the bottom.
            _events.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + message);
            while (_events.Items.Count > MaxEvents) _events.Items.RemoveAt(MaxEvents);
        }
    }
}
