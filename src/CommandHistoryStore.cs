/*
 * Persists a case-insensitive set of completed command keys as a JSON array under the settings
 * directory. The constructor loads it once, IsCompleted reads memory only, and each MarkCompleted
 * rewrites the whole file. I/O errors are logged as warnings and never thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace SmartGBCollector.App
{
    internal sealed class CommandHistoryStore
    {
        private const int MaxHistory = 200;
        private readonly string _path = Path.Combine(CollectorSettings.SettingsDir, "command-history.json");
        /// <summary>
        /// Case-insensitive, so "Abc" and "abc" are one key.
        /// </summary>
        private readonly HashSet<string> _completed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public CommandHistoryStore()
        {
            Load();
        }

        public bool IsCompleted(string key)
        {
            return !string.IsNullOrWhiteSpace(key) && _completed.Contains(key);
        }

        public void MarkCompleted(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            _completed.Add(key);
            Save();
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(_path)) return;
                // A file holding JSON null yields an empty list rather than a null reference.
                var ids = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(_path, Encoding.UTF8)) ?? new List<string>();
                // Blank entries are dropped before the MaxHistory cap applies.
                foreach (var id in ids.Where(x => !string.IsNullOrWhiteSpace(x)).Take(MaxHistory))
                {
                    _completed.Add(id);
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[COMMAND] history load failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(CollectorSettings.SettingsDir);
                // Keeps at most MaxHistory ids, the last in the set's enumeration order, so 250
                // entries save the final 200.
                var ids = _completed.Reverse().Take(MaxHistory).Reverse().ToList();
                var tmp = _path + ".tmp";
                // The temp file is swapped in whole. Replace needs an existing target and Move
                // needs none, hence the check.
                File.WriteAllText(tmp, JsonConvert.SerializeObject(ids, Formatting.None), Encoding.UTF8);
                if (File.Exists(_path)) File.Replace(tmp, _path, null);
                else File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("[COMMAND] history save failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
