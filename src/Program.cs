/*
 * Starts a single-instance Windows Forms app and holds the helpers it uses for the device and the
 * local database. A ping probe reports whether the device can be reached. A resolver finds a
 * SQLite database by checking a configured path and then scanning install folders for a file that
 * holds four required tables. A disk-backed queue keeps failed uploads as one JSON file each under
 * the settings directory: callers enqueue after a failed upload, list items oldest first, then
 * call MarkSuccess to delete a file or MarkFailure to rewrite it. Exceptions in the probe, the
 * resolver and the queue are mostly caught and logged, becoming empty, false or zero results.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation; // ping
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SmartGBCollector.App
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // The named mutex is requested already owned; createdNew is false when another process
            // holds that name, and the using block keeps ownership until Application.Run returns,
            // so a second launch shows the notice and exits.
            using (var mutex = new Mutex(true, @"SmartGBCollector_SingleInstance", out bool createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show(@"SmartGBCollector is already running.", @"SmartGBCollector", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Logging is set up before the form is built, so anything logged while the form
                // starts has somewhere to go.
                LocalLogger.Initialize();
                Application.Run(new MainForm());
            }
        }
    }

    /// <summary>
    /// Outcome of one PingAsync call; when no reply succeeded, AvgMs is 0 and LossPercent reflects
    /// every request lost.
    /// </summary>
    internal sealed class ReachabilityResult
    {
        public bool Success { get; set; }
        public int AvgMs { get; set; }
        public int LossPercent { get; set; }
        public string Message { get; set; }
    }

    internal static class ReachabilityProbe
    {
        /// <summary>
        /// Sends count echo requests one after another, each limited to timeoutMs, and averages
        /// only the successful round trips. Example: count 2, with one reply of 12 ms and one
        /// timeout, gives Success true, AvgMs 12 and LossPercent 50.
        /// </summary>
        public static async Task<ReachabilityResult> PingAsync(string deviceIp, int count = 2, int timeoutMs = 1000)
        {
            if (string.IsNullOrWhiteSpace(deviceIp))
            {
                return new ReachabilityResult{ Success = false, LossPercent = 100, Message = "Device IP is empty." };
            }

            int success = 0;
            long totalMs = 0;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    // A new Ping is used for each attempt; an exception from one attempt is
                    // logged, counted as a lost reply, and the loop goes on.
                    using (var ping = new Ping())
                    {
                        var sw = Stopwatch.StartNew();
                        var reply = await ping.SendPingAsync(deviceIp, timeoutMs).ConfigureAwait(false);
                        sw.Stop();
                        if (reply.Status == IPStatus.Success)
                        {
                            success++;
                            // When RoundtripTime reports 0 on a success, the stopwatch time is
                            // used instead, so very fast replies do not pull the average down to
                            // zero.
                            totalMs += (reply.RoundtripTime > 0 ? reply.RoundtripTime : sw.ElapsedMilliseconds);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LocalLogger.Warn("[PING] probe failed: ip=" + deviceIp + ", error=" + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // Integer percentage, truncated: 1 success out of 3 gives (2*100)/3 = 66. A count of 0
            // or less skips the division and reports total loss.
            int loss = (count <= 0) ? 100 : ((count - success) * 100 / count);
            return new ReachabilityResult
            {
                Success = success > 0,
                AvgMs = (success > 0) ? (int)(totalMs / success) : 0,
                LossPercent = loss,
                Message = (success > 0) ? ("Ping OK (avg=" + (int)(totalMs / success) + "ms, loss=" + loss + "%)") : ("Ping failed (loss=" + loss + "%)")
            };
        }
    }

    /// <summary>
    /// Outcome of the database search; CheckedPaths records every folder and file looked at, in
    /// order, across both the configured-path check and the scan, for diagnostics.
    /// </summary>
    internal sealed class RipPathResolution
    {
        public bool Found { get; set; }
        public string Path { get; set; }
        public string Message { get; set; }
        public List<string> CheckedPaths { get; } = new List<string>();
    }

    internal static class RipPathResolver
    {
        /// <summary>
        /// Tries the configured path first, then scans the candidate folders and returns the first
        /// database file that passes LooksLikeVersaWorksDb. When the configured path fails, its
        /// message is overwritten by the scan's result, but the paths it checked stay in
        /// CheckedPaths.
        /// </summary>
        public static RipPathResolution ResolveVersaWorksDb(string configuredPath)
        {
            var result = new RipPathResolution();

            if (!string.IsNullOrWhiteSpace(configuredPath) && TryUseConfiguredPath(configuredPath, result))
            {
                return result;
            }

            foreach (var root in CandidateRoots())
            {
                AddChecked(result, root);
                if (!Directory.Exists(root)) continue;

                foreach (var path in EnumerateDatabaseFiles(root))
                {
                    AddChecked(result, path);
                    if (LooksLikeVersaWorksDb(path))
                    {
                        result.Found = true;
                        result.Path = path;
                        result.Message = "VersaWorks DB auto-detected: " + path;
                        return result;
                    }
                }
            }

            result.Found = false;
            result.Message = "VersaWorks KpiPath is missing or invalid. Server must provide kpiPath/jobLogPath/versaworksDbPath or VersaWorks SQLite DB must exist under install paths.";
            return result;
        }

        /// <summary>
        /// Joins non-blank paths with "; " and drops duplicates compared case-insensitively; a
        /// maxCount of 0 or less means no limit. Example: C:\a, c:\A, an empty string and D:\b with
        /// maxCount 1 gives "C:\a".
        /// </summary>
        public static string FormatCheckedPaths(IEnumerable<string> paths, int maxCount)
        {
            var list = paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase);
            if (maxCount > 0) list = list.Take(maxCount);
            return string.Join("; ", list.ToList());
        }

        /// <summary>
        /// A file counts as the target database only if every one of these tables is listed in
        /// sqlite_master.
        /// </summary>
        private static readonly string[] VersaWorksTables = new string[] { "operation_rip_print", "job_history", "job_setting", "job_info" };

        /// <summary>
        /// Accepts either a database file or a folder to search recursively. Returns true only when
        /// Found is set; on false it leaves a message saying why, which the caller's scan may later
        /// replace.
        /// </summary>
        private static bool TryUseConfiguredPath(string configuredPath, RipPathResolution result)
        {
            AddChecked(result, configuredPath);
            if (File.Exists(configuredPath))
            {
                if (LooksLikeVersaWorksDb(configuredPath))
                {
                    result.Found = true;
                    result.Path = configuredPath;
                    result.Message = "VersaWorks DB configured path verified: " + configuredPath;
                    return true;
                }
                result.Message = "Configured KpiPath exists but is not a VersaWorks DB: " + configuredPath;
                return false;
            }

            if (Directory.Exists(configuredPath))
            {
                foreach (var path in EnumerateDatabaseFiles(configuredPath))
                {
                    AddChecked(result, path);
                    if (LooksLikeVersaWorksDb(path))
                    {
                        result.Found = true;
                        result.Path = path;
                        result.Message = "VersaWorks DB found under configured folder: " + path;
                        return true;
                    }
                }
                result.Message = "No VersaWorks DB in configured KpiPath folder: " + configuredPath;
                return false;
            }

            result.Message = "Configured KpiPath not found: " + configuredPath;
            return false;
        }

        /// <summary>
        /// Named install folders come first. Then every direct child of Program Files, Program
        /// Files (x86) and ProgramData is added, and each is later walked recursively. Blank folder
        /// paths are skipped, and duplicates, compared case-insensitively, are searched once. This
        /// broad walk runs only when the configured path does not resolve.
        /// </summary>
        private static IEnumerable<string> CandidateRoots()
        {
            var roots = new List<string>();

            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VersaWorks"));
            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Roland VersaWorks"));
            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "VersaWorks"));
            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Roland VersaWorks"));
            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VersaWorks"));
            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Roland VersaWorks"));
            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Roland DG Corporation"));
            AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Roland"));

            AddChildDirectories(roots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            AddChildDirectories(roots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            AddChildDirectories(roots, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

            return roots.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only immediate child folders are added; a listing error is logged, and children added
        /// before it are kept.
        /// </summary>
        private static void AddChildDirectories(List<string> roots, string root)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
            try
            {
                foreach (var child in Directory.EnumerateDirectories(root))
                {
                    AddRoot(roots, child);
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[RIP PATH] enumerate child directories failed: root=" + root + ", error=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Collects files with the three SQLite extensions; a file matched by more than one pattern
        /// is probed once.
        /// </summary>
        private static IEnumerable<string> EnumerateDatabaseFiles(string root)
        {
            return EnumerateFiles(root, "*.db")
                .Concat(EnumerateFiles(root, "*.sqlite"))
                .Concat(EnumerateFiles(root, "*.sqlite3"))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The recursive walk is materialized inside the try, so errors raised while enumerating,
        /// such as an inaccessible subfolder, are caught here. Any such error drops every result
        /// for this pattern under this root. Files deeper than eight path segments below root are
        /// filtered out after the walk.
        /// </summary>
        private static IEnumerable<string> EnumerateFiles(string root, string pattern)
        {
            try
            {
                return Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories)
                    .Where(p => !IsTooDeep(root, p, 8))
                    .ToList();
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[RIP PATH] enumerate files failed: root=" + root + ", pattern=" + pattern + ", error=" + ex.GetType().Name + ": " + ex.Message);
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Opens the file read-only and checks each required table in turn, returning false at the
        /// first missing one. Files that are not SQLite, are locked or cannot be opened raise
        /// exceptions that are logged and yield false, so one bad file only moves the scan on to
        /// the next.
        /// </summary>
        private static bool LooksLikeVersaWorksDb(string path)
        {
            try
            {
                var builder = new SQLiteConnectionStringBuilder
                {
                    DataSource = path,
                    ReadOnly = true
                };
                using (var conn = new SQLiteConnection(builder.ToString()))
                {
                    conn.Open();
                    foreach (var table in VersaWorksTables)
                    {
                        // The table name is bound as a parameter; ExecuteScalar returns null when
                        // no row matches.
                        using (var cmd = new SQLiteCommand("SELECT 1 FROM sqlite_master WHERE type='table' AND name=@name LIMIT 1", conn))
                        {
                            cmd.Parameters.AddWithValue("@name", table);
                            if (cmd.ExecuteScalar() == null) return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[RIP PATH] DB probe failed: path=" + path + ", error=" + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Counts the segments of the path relative to root, including the file name. Example: root
        /// C:\R and path C:\R\a\b\x.db give a\b\x.db, which is 3 segments and not too deep. A file
        /// under 8 nested folders has 9 segments and is rejected. A path outside root is counted
        /// whole.
        /// </summary>
        private static bool IsTooDeep(string root, string path, int maxDepth)
        {
            string rel = path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                ? path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : path;
            return rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length > maxDepth;
        }

        private static bool ContainsAny(string value, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            foreach (var needle in needles)
            {
                if (value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static void AddRoot(List<string> roots, string path)
        {
            if (!string.IsNullOrWhiteSpace(path)) roots.Add(path);
        }

        private static void AddChecked(RipPathResolution result, string path)
        {
            if (!string.IsNullOrWhiteSpace(path)) result.CheckedPaths.Add(path);
        }
    }

    /// <summary>
    /// Serialized form of one queued request. PayloadHash detects duplicates, and AttemptCount,
    /// LastAttemptAtUtc, LastStatusCode and LastError record the latest outcome.
    /// </summary>
    internal sealed class PendingUploadItem
    {
        public int Version { get; set; }
        public string QueueId { get; set; }
        public string Endpoint { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? LastAttemptAtUtc { get; set; }
        public int AttemptCount { get; set; }
        public int LastStatusCode { get; set; }
        public string LastError { get; set; }
        public string PayloadHash { get; set; }
        public JToken Payload { get; set; }
    }

    /// <summary>
    /// Pairs a loaded item with the file it came from, so MarkSuccess and MarkFailure delete or
    /// rewrite that same file.
    /// </summary>
    internal sealed class PendingUploadFile
    {
        public string Path { get; set; }
        public PendingUploadItem Item { get; set; }
    }

    internal sealed class PendingUploadQueue
    {
        /// <summary>
        /// Limits kept by Enqueue and CleanupLimits: at most 500 files, 14 days of age, 100 MB in
        /// total and 5 MB of UTF-8 JSON per payload; stored errors are cut to 500 characters.
        /// </summary>
        private const int MaxItems = 500;
        private const int MaxErrorLength = 500;
        private const int MaxAgeDays = 14;
        private const long MaxItemBytes = 5L * 1024L * 1024L;
        private const long MaxTotalBytes = 100L * 1024L * 1024L;
        private readonly string _queueDir;

        public PendingUploadQueue()
        {
            // Each item is its own .json file directly in this folder; only top-level .json files
            // are counted, listed and cleaned.
            _queueDir = Path.Combine(CollectorSettings.SettingsDir, "queue", "upload");
        }

        public string QueueDir
        {
            get { return _queueDir; }
        }

        /// <summary>
        /// Counts .json files without parsing them, so invalid items are included; any error counts
        /// as 0.
        /// </summary>
        public int Count()
        {
            try
            {
                if (!Directory.Exists(_queueDir)) return 0;
                return Directory.EnumerateFiles(_queueDir, "*.json", SearchOption.TopDirectoryOnly).Count();
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[UPLOAD QUEUE] count failed: " + ex.GetType().Name + ": " + ex.Message);
                return 0;
            }
        }

        public void EnqueueUpload(object payload, ApiResult failure)
        {
            Enqueue("/api/smartgb/collector/upload", payload, failure);
        }

        /// <summary>
        /// Failures, including a payload that cannot be turned into a JObject, are logged and the
        /// item is not queued. Cleanup runs before the write, so an expired or oversized backlog is
        /// pruned first. It runs again after, so the new file counts toward the limits, which may
        /// delete older items to make room.
        /// </summary>
        public void Enqueue(string endpoint, object payload, ApiResult failure)
        {
            try
            {
                Directory.CreateDirectory(_queueDir);
                CleanupLimits();

                // Existing JTokens are stored as they are; other objects go through
                // JObject.FromObject, which needs an object-shaped value.
                var token = payload as JToken ?? JObject.FromObject(payload);
                string payloadJson = token.ToString(Formatting.None);
                int byteCount = Encoding.UTF8.GetByteCount(payloadJson);
                if (byteCount > MaxItemBytes)
                {
                    LocalLogger.Warn("[UPLOAD QUEUE] payload too large; not queued. endpoint=" + endpoint + ", bytes=" + byteCount);
                    return;
                }

                // The hash covers the endpoint and the compact payload JSON, joined by a newline.
                // The same payload sent to two endpoints is queued twice, while a repeat of the
                // same request is dropped.
                string hash = Sha256Hex(endpoint + "\n" + payloadJson);
                // FindByHash parses every queued file, so each enqueue reads the whole queue once.
                if (FindByHash(hash) != null)
                {
                    LocalLogger.Warn("[UPLOAD QUEUE] duplicate payload already queued. endpoint=" + endpoint + ", hash=" + hash.Substring(0, 12));
                    return;
                }

                var item = new PendingUploadItem
                {
                    Version = 1,
                    QueueId = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N"),
                    Endpoint = endpoint,
                    CreatedAtUtc = DateTime.UtcNow,
                    AttemptCount = 0,
                    PayloadHash = hash,
                    Payload = token,
                    LastStatusCode = failure != null ? failure.StatusCode : 0,
                    LastError = SafeMessage(failure != null ? failure.Message : "")
                };

                string fileName = item.QueueId + ".json";
                SaveItem(Path.Combine(_queueDir, fileName), item);
                CleanupLimits();
                LocalLogger.Warn("[UPLOAD QUEUE] queued failed upload. endpoint=" + endpoint + ", queueId=" + item.QueueId + ", status=" + item.LastStatusCode + ", count=" + Count());
            }
            catch (Exception ex)
            {
                LocalLogger.Error(ex, "[UPLOAD QUEUE] enqueue failed");
            }
        }

        public List<PendingUploadFile> ListItems()
        {
            var files = new List<PendingUploadFile>();
            try
            {
                if (!Directory.Exists(_queueDir)) return files;

                // An ordinal sort by path follows QueueId, whose leading UTC timestamp puts items
                // oldest first. Files that fail to parse or lack a payload or endpoint are skipped
                // but left on disk, where only CleanupLimits removes them.
                foreach (var path in Directory.EnumerateFiles(_queueDir, "*.json", SearchOption.TopDirectoryOnly).OrderBy(p => p))
                {
                    try
                    {
                        var text = File.ReadAllText(path, Encoding.UTF8);
                        var item = JsonConvert.DeserializeObject<PendingUploadItem>(text);
                        if (item == null || item.Payload == null || string.IsNullOrWhiteSpace(item.Endpoint))
                        {
                            LocalLogger.Warn("[UPLOAD QUEUE] invalid item skipped: " + Path.GetFileName(path));
                            continue;
                        }
                        files.Add(new PendingUploadFile { Path = path, Item = item });
                    }
                    catch (Exception ex)
                    {
                        LocalLogger.Warn("[UPLOAD QUEUE] item read failed: " + Path.GetFileName(path) + ", error=" + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[UPLOAD QUEUE] list failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            return files;
        }

        /// <summary>
        /// A file that is already gone counts as done.
        /// </summary>
        public void MarkSuccess(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[UPLOAD QUEUE] delete success item failed: " + Path.GetFileName(path) + ", error=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Increments the attempt count and rewrites the same file through SaveItem; if the write
        /// fails, the file keeps its previous state.
        /// </summary>
        public void MarkFailure(PendingUploadFile file, ApiResult result)
        {
            try
            {
                file.Item.AttemptCount += 1;
                file.Item.LastAttemptAtUtc = DateTime.UtcNow;
                file.Item.LastStatusCode = result != null ? result.StatusCode : 0;
                file.Item.LastError = SafeMessage(result != null ? result.Message : "");
                SaveItem(file.Path, file.Item);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[UPLOAD QUEUE] update failure state failed: " + Path.GetFileName(file.Path) + ", error=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Prunes in three passes over files sorted oldest first by file-system creation time. It
        /// deletes files past the age cutoff, then the oldest until at most MaxItems remain, then
        /// the oldest until the total size fits. Age comes from the file's creation time, not from
        /// CreatedAtUtc in the JSON. Example: 502 fresh files lose their two oldest in the count
        /// pass.
        /// </summary>
        public void CleanupLimits()
        {
            try
            {
                if (!Directory.Exists(_queueDir)) return;
                DateTime cutoff = DateTime.UtcNow.AddDays(-MaxAgeDays);
                var infos = Directory.EnumerateFiles(_queueDir, "*.json", SearchOption.TopDirectoryOnly)
                    .Select(p => new FileInfo(p))
                    .OrderBy(i => i.CreationTimeUtc)
                    .ToList();

                foreach (var info in infos.Where(i => i.CreationTimeUtc < cutoff).ToList())
                {
                    TryDelete(info.FullName, "expired");
                    infos.Remove(info);
                }

                while (infos.Count > MaxItems)
                {
                    TryDelete(infos[0].FullName, "max-count");
                    infos.RemoveAt(0);
                }

                long totalBytes = infos.Sum(i => SafeLength(i));
                // A file whose delete fails is still removed from the list and its size
                // subtracted, so the loop ends even when files cannot be deleted; lengths that
                // cannot be read count as 0.
                while (totalBytes > MaxTotalBytes && infos.Count > 0)
                {
                    var oldest = infos[0];
                    long bytes = SafeLength(oldest);
                    TryDelete(oldest.FullName, "max-bytes");
                    totalBytes -= bytes;
                    infos.RemoveAt(0);
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[UPLOAD QUEUE] cleanup failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private string FindByHash(string hash)
        {
            foreach (var file in ListItems())
            {
                if (string.Equals(file.Item.PayloadHash, hash, StringComparison.OrdinalIgnoreCase))
                    return file.Path;
            }
            return null;
        }

        /// <summary>
        /// Writes to a .tmp sibling first, then swaps it in with File.Replace or File.Move. A
        /// failure mid-write leaves the previous .json intact rather than half-written.
        /// </summary>
        private static void SaveItem(string path, PendingUploadItem item)
        {
            string json = JsonConvert.SerializeObject(item, Formatting.None);
            string temp = path + ".tmp";
            File.WriteAllText(temp, json, Encoding.UTF8);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        private static long SafeLength(FileInfo info)
        {
            try
            {
                return info.Length;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[UPLOAD QUEUE] length read failed: " + info.FullName + ", error=" + ex.GetType().Name + ": " + ex.Message);
                return 0;
            }
        }

        private static void TryDelete(string path, string reason)
        {
            try
            {
                File.Delete(path);
                LocalLogger.Warn("[UPLOAD QUEUE] dropped queued item by " + reason + ": " + Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[UPLOAD QUEUE] cleanup delete failed: " + Path.GetFileName(path) + ", error=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters; null text hashes as the empty string.
        /// </summary>
        private static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Turns line breaks into spaces so the error stays on one log line, and cuts messages
        /// longer than 500 characters to 500 plus "...".
        /// </summary>
        private static string SafeMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "";
            message = message.Replace("\r", " ").Replace("\n", " ");
            return message.Length <= MaxErrorLength ? message : message.Substring(0, MaxErrorLength) + "...";
        }
    }
}
