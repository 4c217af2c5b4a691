/*
 * Sets up a daily rolling Serilog file log under the common application data folder and offers
 * Info, Warn and Error wrappers that never throw. Initialize must run first: until it assigns
 * Log.Logger, Serilog's default logger writes nothing. If a logging call throws, Emergency appends
 * a single line to a separate text file and swallows any failure of its own.
 */
using System;
using System.IO;
using Serilog;

namespace SmartGBCollector.App
{
    internal static class LocalLogger
    {
        public static string LogDir { get; private set; }

        public static void Initialize()
        {
            LogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Params", "SmartGBCollector", "Logs");
            Directory.CreateDirectory(LogDir);

            // The file name gets the day inserted before the extension, and only the newest 30
            // files are kept.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(
                    path: Path.Combine(LogDir, "collector-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 30,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }

        public static void Info(string message)
        {
            try { Log.Information(message); } catch (Exception ex) { Emergency("INFO", ex, message); }
        }

        public static void Warn(string message)
        {
            try { Log.Warning(message); } catch (Exception ex) { Emergency("WARN", ex, message); }
        }

        public static void Error(Exception ex, string message)
        {
            // The logging failure goes to Emergency, while the original exception survives only as
            // its message text.
            try { Log.Error(ex, message); } catch (Exception inner) { Emergency("ERROR", inner, message + " / original=" + ex.Message); }
        }

        /// <summary>
        /// Builds its own path rather than using LogDir, so it still works when Initialize never
        /// ran.
        /// </summary>
        private static void Emergency(string level, Exception ex, string message)
        {
            try
            {
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Params", "SmartGBCollector", "EmergencyServiceLog.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllText(file, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + level + " logger failed: " + ex.GetType().Name + ": " + ex.Message + " / message=" + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
