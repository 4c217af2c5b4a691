using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace SmartGBCollector.App
{
    /// <summary>
    /// This collector's settings, kept as settings.json in SettingsDir; the server fills them at
    /// activation and on UPDATE_NOW.
    /// </summary>
    internal sealed class CollectorSettings
    {
        public static string SettingsDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.AppDataVendor, Constants.AppDataName); }
        }

        private static string SettingsPath
        {
            get { return Path.Combine(SettingsDir, "settings.json"); }
        }

        public string ServerBaseUrl { get; set; }
        public string SiteCode { get; set; }
        public string SiteName { get; set; }
        public string DeviceIp { get; set; }
        public string KpiPath { get; set; }
        public string KpiWorkUnit { get; set; }
        public decimal KpiWorkAmount { get; set; }
        public int? PodId { get; set; }
        public int? MachineId { get; set; }
        public DateTime? LastIngestDate { get; set; }

        /// <summary>
        /// A missing or unreadable file gives empty settings, so the program asks for activation.
        /// </summary>
        public static CollectorSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    return JsonConvert.DeserializeObject<CollectorSettings>(File.ReadAllText(SettingsPath, Encoding.UTF8)) ?? new CollectorSettings();
                }
                LocalLogger.Warn("[SETTINGS] settings file not found: " + SettingsPath);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[SETTINGS] load failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            return new CollectorSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(SettingsDir);
            // Writes to a temp file first, so an interrupted write leaves the previous settings
            // file intact.
            var tmp = SettingsPath + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented), Encoding.UTF8);
            if (File.Exists(SettingsPath)) File.Replace(tmp, SettingsPath, null);
            else File.Move(tmp, SettingsPath);
        }
    }
}
