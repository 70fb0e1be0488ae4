using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace SF2AI.Core
{
    /// <summary>
    /// The app-side settings (settings.json in the persistent data folder — independent of Fightcade).
    /// Every scene reads/writes this one object.
    /// AppSettings.Current loads once and caches; .Save() writes.
    /// </summary>
    [Serializable]
    public sealed class AppSettings
    {
        [JsonIgnore]
        public static string FilePath => Path.Combine(Application.persistentDataPath, "settings.json");

        static AppSettings _current;
        /// <summary>
        /// Loaded once on first access; calling Load() directly returns a fresh instance without
        /// touching this cache.
        /// </summary>
        public static AppSettings Current => _current ?? (_current = Load());

        /// <summary>
        /// Falls back to defaults when the file is missing, unreadable or holds JSON null, so
        /// callers never get null.
        /// </summary>
        public static AppSettings Load()
        {
            try { if (File.Exists(FilePath)) return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings(); }
            catch (Exception e) { Debug.LogWarning("[SF2AI] settings.json unreadable, using defaults: " + e.Message); }
            return new AppSettings();
        }

        /// <summary>
        /// Failures are logged, not thrown. The folder is created first so the first save into an
        /// empty data path can succeed.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception e) { Debug.LogWarning("[SF2AI] settings.json not saved: " + e.Message); }
        }

        public string LastModelCharacter = "ryu";     // training model: last trained character (Main remembers)
        // Last-used screen tabs.
        public int LastSettingsTab = 0;               // 0 Setup / 1 Control / 2 Speed
        public int LastMainMenuIndex = 0;             // Main's own tabs: 0 베이스 / 1 AI 대전 / 2 기본학습
    }
}
