/*
 * Reads print job rows from the SQLite file at settings.KpiPath and packs them, with diagnostics
 * and KPI counters, into a CollectionResult. Collect runs its stages in order: ValidatePath probes
 * the file, a read-only connection opens, ReadTableNames confirms the four required tables, then
 * the join query reads jobs whose print_end falls in the date window. Each failing stage calls
 * SetFailure to record a code, stage and message, then returns early through Finish, which stores
 * the elapsed time and a machine-counter snapshot. ReadDecimal and ReadDateTime convert column
 * values, mapping null, DBNull and unparseable text to zero or DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SmartGBCollector.App
{
    internal sealed class VersaWorksCollector
    {
        /// <summary>
        /// These are the tables the query joins. Collect stops with a schema mismatch before
        /// querying if any of them is absent, comparing names case-insensitively.
        /// </summary>
        private static readonly string[] RequiredTables = { "operation_rip_print", "job_history", "job_setting", "job_info" };
        private const string QuerySql = "SELECT a.print_start, a.print_end, c.job_name, c.copies, c.print_area_x, c.print_area_y, d.page_size_x, d.page_size_y FROM operation_rip_print a INNER JOIN job_history b ON a.job_history_key = b.key INNER JOIN job_setting c ON b.job_setting_key = c.key INNER JOIN job_info d ON b.job_info_key = d.key WHERE print_end >= @from AND print_end < @to";

        /// <summary>
        /// Stage failures are reported in the returned result rather than thrown. Inner catches
        /// give each stage its own error code, and the outer catch maps anything else to
        /// UNKNOWN_ERROR. The retry flag is only copied into the result.
        /// </summary>
        public CollectionResult Collect(CollectorSettings settings, bool retry)
        {
            var sw = Stopwatch.StartNew();
            var result = new CollectionResult
            {
                DeviceIp = settings.DeviceIp,
                CapturedAt = DateTime.UtcNow,
                Retry = retry,
                CollectionKind = "RolandVersaWorks",
                CollectionFormat = "SmartGB2025-versaworks-sqlite"
            };
            // These entries are written before any check, so even an early failure reports the
            // collector kind, path, expected tables and SQL.
            result.Diagnostics["collectorKind"] = result.CollectionKind;
            result.Diagnostics["checkedAtUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            result.Diagnostics["kpiPath"] = settings.KpiPath ?? "";
            result.Diagnostics["expectedTables"] = RequiredTables;
            result.Diagnostics["sql"] = QuerySql;
            try
            {
                // ValidatePath has already called SetFailure when it returns false, so only the
                // timing is left to record.
                if (!ValidatePath(settings, result)) return Finish(result, sw);
                DateTime from;
                // Without a previous ingest date, the window starts at local midnight of the
                // previous day. For example, a run at 14:30 covers yesterday 00:00 up to now,
                // about 38.5 hours. Both ends use local time, unlike CapturedAt.
                if (settings.LastIngestDate == null)
                {
                    from = DateTime.Now.Date.AddDays(-1);
                }
                else
                {
                    from = settings.LastIngestDate.Value;
                }
                var to = DateTime.Now;
                // Invariant culture keeps the bound text in the same 24-hour format whatever the
                // machine locale.
                var fromText = from.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                var toText = to.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                result.Diagnostics["dateFrom"] = fromText;
                result.Diagnostics["dateTo"] = toText;
                var totalM2 = 0m;
                // ReadOnly stops this connection from writing to the job database.
                var builder = new SQLiteConnectionStringBuilder { DataSource = settings.KpiPath, ReadOnly = true };
                using (var connection = new SQLiteConnection(builder.ToString()))
                {
                    try { connection.Open(); result.Diagnostics["detectedFormat"] = "SQLite"; }
                    catch (Exception ex) { SetFailure(result, "JOBLOG_DB_OPEN_FAILED", "OpenVersaWorksDb", "VersaWorks DB open failed.", ex); return Finish(result, sw); }
                    List<string> found;
                    try { found = ReadTableNames(connection); result.Diagnostics["foundTables"] = found; }
                    catch (Exception ex) { SetFailure(result, "JOBLOG_DB_SCHEMA_MISMATCH", "ProbeVersaWorksSchema", "VersaWorks DB schema probe failed.", ex); return Finish(result, sw); }
                    // A table named Job_History still satisfies job_history here, because of the
                    // case-insensitive comparer.
                    var missing = RequiredTables.Where(t => !found.Contains(t, StringComparer.OrdinalIgnoreCase)).ToList();
                    result.Diagnostics["missingTables"] = missing;
                    // No exception is passed, so the diagnostics carry only the code, the stage
                    // and this list of missing tables.
                    if (missing.Count > 0) { SetFailure(result, "JOBLOG_DB_SCHEMA_MISMATCH", "ProbeVersaWorksSchema", "VersaWorks DB schema mismatch. Missing tables: " + string.Join(",", missing), null); return Finish(result, sw); }
                    using (var command = new SQLiteCommand(QuerySql, connection))
                    {
                        command.Parameters.AddWithValue("@from", fromText);
                        command.Parameters.AddWithValue("@to", toText);
                        // This catch covers ExecuteReader and every Read call. Conversion errors
                        // inside a row are caught first and get the PARSE code instead.
                        try
                        {
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // A single bad row aborts the whole collection. RowCount is
                                    // zeroed, but rows added earlier stay in VersaWorksJobs.
                                    try
                                    {
                                        // Each area value is read once, so the stored dimensions
                                        // and the computed area match.
                                        var x = ReadDecimal(reader["print_area_x"]);
                                        var y = ReadDecimal(reader["print_area_y"]);
                                        // Convert.ToString turns a DBNull job name or copies value
                                        // into an empty string. PrintAreaM2 is x times y divided
                                        // by 1,000,000, so for example 1000 by 500 gives 0.5.
                                        var row = new VersaWorksJobRecord
                                        {
                                            PodId = settings.PodId,
                                            MachineId = settings.MachineId,
                                            LastIngestDate = settings.LastIngestDate,
                                            KpiWorkAmount = settings.KpiWorkAmount,
                                            KpiWorkUnit = settings.KpiWorkUnit,
                                            PrintStart = ReadDateTime(reader["print_start"]),
                                            PrintEnd = ReadDateTime(reader["print_end"]),
                                            JobName = Convert.ToString(reader["job_name"]),
                                            Copies = Convert.ToString(reader["copies"]),
                                            PrintAreaX = x,
                                            PrintAreaY = y,
                                            PageSizeX = ReadDecimal(reader["page_size_x"]),
                                            PageSizeY = ReadDecimal(reader["page_size_y"]),
                                            PrintAreaM2 = x * y / 1000000m
                                        };
                                        // The running total feeds the printAreaM2 counter and the
                                        // achievement rate.
                                        totalM2 += row.PrintAreaM2;
                                        result.VersaWorksJobs.Add(row);
                                    }
                                    catch (Exception ex) { SetFailure(result, "JOBLOG_PARSE_FAILED", "ReadVersaWorksRows", "VersaWorks row parse failed.", ex); return Finish(result, sw); }
                                }
                            }
                        }
                        catch (Exception ex) { SetFailure(result, "JOBLOG_DB_QUERY_FAILED", "ReadVersaWorksRows", "VersaWorks DB query failed.", ex); return Finish(result, sw); }
                    }
                }
                // Only reached when the open, schema and query stages all succeeded.
                result.RowCount = result.VersaWorksJobs.Count;
                result.Diagnostics["rowCount"] = result.RowCount;
                // An empty window counts as a failure, yet the counters below are still filled,
                // with jobCount and printAreaM2 at zero.
                if (result.RowCount <= 0) SetFailure(result, "JOBLOG_DATE_RANGE_EMPTY", "NoRowsInDateRange", "VersaWorks returned zero rows for the requested date range.", null);
                else result.Success = true;
                var target = settings.KpiWorkAmount;
                // Gives the percent above or below target, truncated toward zero. For example, 120
                // against 100 gives 20 and 95.3 against 100 gives -4. It is 0 when either value is
                // zero, which also avoids dividing by zero.
                var rate = totalM2 != 0m && target != 0m ? (int)((totalM2 - target) / target * 100m) : 0;
                result.Counters["jobCount"] = result.RowCount;
                result.Counters["printAreaM2"] = totalM2;
                result.Counters["kpiWorkAmount"] = target;
                result.Counters["kpiWorkUnit"] = settings.KpiWorkUnit;
                result.Counters["achievementRate"] = rate;
                result.Counters["kpiPath"] = settings.KpiPath;
                return Finish(result, sw);
            }
            catch (Exception ex)
            {
                // Catches anything the staged catches do not, such as a failure inside
                // ValidatePath's unguarded checks.
                SetFailure(result, "UNKNOWN_ERROR", "VersaWorksCollect", "VersaWorks collection failed.", ex);
                return Finish(result, sw);
            }
        }

        /// <summary>
        /// Returns false after recording a specific failure code, or true once the file has been
        /// opened for reading. The four flags start false, so diagnostics are complete even for an
        /// empty path.
        /// </summary>
        private static bool ValidatePath(CollectorSettings settings, CollectionResult result)
        {
            var path = settings.KpiPath;
            result.Diagnostics["pathExists"] = false;
            result.Diagnostics["isFile"] = false;
            result.Diagnostics["isDirectory"] = false;
            result.Diagnostics["canRead"] = false;
            if (string.IsNullOrWhiteSpace(path)) { SetFailure(result, "KPI_PATH_EMPTY", "ValidateKpiPath", "VersaWorks KPI DB path is empty.", null); return false; }
            var isDirectory = Directory.Exists(path);
            var isFile = File.Exists(path);
            result.Diagnostics["pathExists"] = isDirectory || isFile;
            result.Diagnostics["isDirectory"] = isDirectory;
            result.Diagnostics["isFile"] = isFile;
            // A directory gets its own code instead of the generic not-found failure.
            if (isDirectory && !isFile) { SetFailure(result, "KPI_PATH_IS_DIRECTORY", "ProbeKpiFile", "VersaWorks KPI path points to a directory, not a DB file.", null); return false; }
            if (!isFile) { SetFailure(result, "KPI_PATH_NOT_FOUND", "ProbeKpiFile", "VersaWorks KPI DB file was not found.", null); return false; }
            try
            {
                var info = new FileInfo(path);
                result.Diagnostics["fileSize"] = info.Length;
                result.Diagnostics["lastWriteTimeUtc"] = info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture);
                // The open-and-close probe proves read access. The ReadWrite and Delete sharing
                // flags let it succeed while another process holds the file open for writing.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) { result.Diagnostics["canRead"] = true; }
                return true;
            }
            catch (UnauthorizedAccessException ex) { SetFailure(result, "KPI_PATH_ACCESS_DENIED", "ProbeKpiFile", "VersaWorks KPI DB file access denied.", ex); return false; }
            catch (Exception ex) { SetFailure(result, "KPI_FILE_READ_FAILED", "ProbeKpiFile", "VersaWorks KPI DB file read probe failed.", ex); return false; }
        }

        /// <summary>
        /// Lists every table name in sqlite_master. Exceptions propagate to Collect, which reports
        /// them as a schema-probe failure.
        /// </summary>
        private static List<string> ReadTableNames(SQLiteConnection connection)
        {
            var result = new List<string>();
            using (var command = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table'", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read()) result.Add(Convert.ToString(reader[0]));
            }
            return result;
        }

        /// <summary>
        /// Every return in Collect goes through here. Status is 1 on success and -1 otherwise, and
        /// InDate is local time.
        /// </summary>
        private static CollectionResult Finish(CollectionResult result, Stopwatch sw)
        {
            sw.Stop();
            result.ElapsedMs = (int)sw.ElapsedMilliseconds;
            result.Diagnostics["elapsedMs"] = result.ElapsedMs;
            result.MachineCounter = new MachineCounterSnapshot { InDate = DateTime.Now, Status = result.Success ? 1 : -1, StatusName = result.Success ? "VersaWorks collection" : "VersaWorks collection failed", ErrorMessage = result.ErrorMessage };
            return result;
        }

        /// <summary>
        /// Later calls overwrite earlier code, stage and message. RowCount is zeroed even when
        /// VersaWorksJobs already holds rows. Exception type and message are added only when ex is
        /// given.
        /// </summary>
        private static void SetFailure(CollectionResult result, string code, string stage, string message, Exception ex = null)
        {
            result.Success = false;
            result.RowCount = 0;
            result.ErrorCode = code;
            result.ErrorStage = stage;
            result.ErrorMessage = message;
            result.Diagnostics["errorCode"] = code;
            result.Diagnostics["errorStage"] = stage;
            if (ex != null)
            {
                result.Diagnostics["exceptionType"] = ex.GetType().FullName;
                result.Diagnostics["exceptionMessage"] = ex.Message;
                TryAddExceptionProperty(result.Diagnostics, ex, "ResultCode");
                TryAddExceptionProperty(result.Diagnostics, ex, "ErrorCode");
            }
        }

        /// <summary>
        /// Uses reflection to copy an optional property such as ResultCode, which SQLiteException
        /// exposes, under a key like exceptionResultCode. The empty catch keeps a reflection error
        /// from replacing the failure being reported.
        /// </summary>
        private static void TryAddExceptionProperty(Dictionary<string, object> diagnostics, Exception ex, string propertyName)
        {
            try
            {
                var property = ex.GetType().GetProperty(propertyName);
                if (property == null) return;
                var value = property.GetValue(ex, null);
                if (value != null) diagnostics["exception" + propertyName] = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            catch { }
        }

        /// <summary>
        /// Numeric types convert directly, and anything else is parsed as invariant text with
        /// NumberStyles.Any, so "1,234.5" reads as 1234.5. A double beyond decimal range throws,
        /// and Collect's row handler reports that as PARSE_FAILED.
        /// </summary>
        private static decimal ReadDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            if (value is decimal) return (decimal)value;
            if (value is double) return (decimal)(double)value;
            if (value is float) return (decimal)(float)value;
            if (value is int) return (int)value;
            if (value is long) return (long)value;
            decimal parsed;
            return decimal.TryParse(Convert.ToString(value), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : 0m;
        }

        /// <summary>
        /// Text is parsed with the current culture, unlike the invariant formatting used for the
        /// query window, so the same value can parse differently across locales.
        /// </summary>
        private static DateTime ReadDateTime(object value)
        {
            if (value == null || value == DBNull.Value) return DateTime.MinValue;
            if (value is DateTime) return (DateTime)value;
            DateTime parsed;
            return DateTime.TryParse(Convert.ToString(value), out parsed) ? parsed : DateTime.MinValue;
        }
    }
}
