/*
 * Keeps a string-keyed settings map in memory behind a lock and mirrors it to ui-settings.json in
 * the given folder. The constructor loads the file when a folder is given, and Save writes the
 * whole map to a temp file and then swaps it into place. With a null or empty folder the store
 * works only in memory and Save does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Persists UI settings as UTF-8 JSON (ui-settings.json) in a base directory.
    /// </summary>
    public class SettingsStore
    {
        private readonly string baseDir;
        private readonly Dictionary<string, object> map = new Dictionary<string, object>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public SettingsStore() : this(null) { }
        public SettingsStore(string baseDir) { this.baseDir = baseDir; if (!string.IsNullOrEmpty(baseDir)) Load(); }

        public string BaseDir { get { return baseDir; } }
        public static string DefaultBaseDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "chen-galnofen-welding-annotation"); }
        public object Get(string key) { lock (map) return map.ContainsKey(key) ? map[key] : null; }
        public string GetString(string key) { object v = Get(key); return v == null ? null : Convert.ToString(v); }
        public void Set(string key, object value) { lock (map) map[key] = value; }
        public bool Remove(string key) { lock (map) return map.Remove(key); }

        public void Save() {
            if (string.IsNullOrEmpty(baseDir)) return;
            lock (map) {
                Directory.CreateDirectory(baseDir);
                string target = Path.Combine(baseDir, "ui-settings.json");
                string tmp = target + ".tmp";
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(tmp, json.Serialize(map), new UTF8Encoding(false));
                try {
                    // File.Replace needs an existing target, so the first save moves the temp file
                    // into place instead.
                    if (File.Exists(target)) File.Replace(tmp, target, null);
                    else File.Move(tmp, target);
                } catch (IOException) {
                    // Atomic replace failed: copy over the target first, then best-effort temp cleanup.
                    try { File.Copy(tmp, target, true); File.Delete(tmp); } catch { }
                }
            }
        }

        private void Load() {
            string path = Path.Combine(baseDir, "ui-settings.json");
            if (!File.Exists(path)) return;
            try {
                // DeserializeObject yields a Dictionary only for a JSON object; an array or a
                // scalar makes the cast null and leaves the map untouched.
                var loaded = json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                if (loaded == null) return;
                // Existing entries are dropped only after parsing has succeeded, so a bad file
                // never empties the map.
                lock (map) { map.Clear(); foreach (var kv in loaded) map[kv.Key] = kv.Value; }
            } catch { /* ignore corrupt settings file; next save rewrites a valid file */ }
        }
    }
}
