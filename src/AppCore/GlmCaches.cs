/*
 * Two JSON file caches in the settings directory map a string key to a list of string rows. Each
 * class works out its file path once, under its own lock. Reads parse the whole file. Writes read,
 * change and rewrite the whole file inside the lock. GlmPcache can report a negative entry and
 * limits the file by its UTF-8 size, removing the oldest-stamped entries first. GlmCfp expires
 * entries by age and limits the number of entries. Every exception is swallowed, so to a caller an
 * error looks like a miss.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
namespace TelsaTro.AppCore
{
    internal sealed class GlmPcache
    {
        /// <summary>
        /// Limit on the UTF-8 byte length of the serialized file: 4 × 1024 × 1024 = 4 MiB.
        /// </summary>
        private const int MaxBytes = 4194304;
        /// <summary>
        /// Raised to int.MaxValue so the serializer's default length limit does not reject a file
        /// near MaxBytes.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static readonly object gate = new object();
        private static string cachePath, cacheDir;
        private static string FileOf()
        {
            lock (gate)
            {
                // A null path means it has not been resolved yet. Once set, including to "" after
                // a failure, the same value is returned without retrying.
                if (cachePath != null) return cachePath;
                try { cacheDir = ThemeState.SettingsDir(); cachePath = Path.Combine(cacheDir, "glm-pcache-v1.json"); }
                catch { cachePath = ""; }
                return cachePath;
            }
        }
        /// <summary>
        /// Returns true with neg set and rows null for a negative entry, or true with a non-empty
        /// row list. A missing file, missing key, malformed entry, empty rows or any exception
        /// gives false.
        /// </summary>
        public static bool TryGet(string key, out List<string[]> rows, out bool neg)
        {
            rows = null; neg = false;
            try
            {
                string f = FileOf();
                if (string.IsNullOrEmpty(f) || !File.Exists(f)) return false;
                // The serializer returns JSON objects as dictionaries. A top-level value that is
                // not an object fails the cast and falls into the catch.
                Dictionary<string, object> d = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(f, Encoding.UTF8));
                if (d == null || !d.ContainsKey(key)) return false;
                Dictionary<string, object> e = d[key] as Dictionary<string, object>;
                if (e == null) return false;
                // The neg flag is checked before rows, so an entry that has both is reported as
                // negative.
                if (e.ContainsKey("neg") && Convert.ToBoolean(e["neg"])) { neg = true; return true; }
                IEnumerable rw = e.ContainsKey("rows") ? e["rows"] as IEnumerable : null;
                if (rw == null) return false;
                List<string[]> outp = new List<string[]>();
                foreach (object o in rw)
                {
                    IEnumerable cells = o as IEnumerable;
                    // A string is also IEnumerable, so it is skipped here rather than split into
                    // characters: [ "a", ["x","y"] ] yields one row {"x","y"}.
                    if (cells == null || o is string) continue;
                    List<string> cs = new List<string>();
                    // Null cells become "", and numbers and booleans become their string form.
                    foreach (object c in cells) cs.Add(Convert.ToString(c ?? ""));
                    outp.Add(cs.ToArray());
                }
                if (outp.Count == 0) return false;
                rows = outp;
                return true;
            }
            catch { return false; }
        }
        public static void Set(string key, List<string[]> rows)
        {
            try
            {
                // Empty keys or row lists are ignored, so this method never writes an empty entry.
                if (string.IsNullOrEmpty(key) || rows == null || rows.Count == 0) return;
                string f = FileOf();
                if (string.IsNullOrEmpty(f)) return;
                lock (gate)
                {
                    Dictionary<string, object> d = null;
                    if (File.Exists(f)) d = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(f, Encoding.UTF8));
                    if (d == null) d = new Dictionary<string, object>(StringComparer.Ordinal);
                    // Replaces any existing entry under the key. The ts stamp, in UTC ticks, is
                    // what eviction orders by.
                    d[key] = new Dictionary<string, object> { { "rows", rows }, { "ts", DateTime.UtcNow.Ticks } };
                    // 大小上限:用 JSON 编码后长度断言,超了按 ts 旧→新 逐条删除
                    string outJson = json.Serialize(d);
                    // Each pass removes one oldest entry and serializes again. An entry larger
                    // than the limit on its own is eventually evicted too.
                    while (Encoding.UTF8.GetByteCount(outJson) > MaxBytes)
                    {
                        string oldK = null; long oldTs = 0;
                        foreach (KeyValuePair<string, object> kv in d)
                        {
                            Dictionary<string, object> e2 = kv.Value as Dictionary<string, object>;
                            // An entry without ts counts as 0, so it is removed before any stamped
                            // one.
                            long ts = e2 != null && e2.ContainsKey("ts") ? Convert.ToInt64(e2["ts"]) : 0L;
                            // Strict less-than keeps the first key met when stamps tie.
                            if (oldK == null || ts < oldTs) { oldK = kv.Key; oldTs = ts; }
                        }
                        if (oldK == null) break;
                        d.Remove(oldK);
                        outJson = json.Serialize(d);
                    }
                    // UTF8Encoding(false) writes no byte-order mark.
                    File.WriteAllText(f, outJson, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }

    internal sealed class GlmCfp
    {
        private const int MaxEntries = 300;
        /// <summary>
        /// 30 days × 864,000,000,000 ticks per day.
        /// </summary>
        private const long TtlTicks = 25920000000000L; // TimeSpan.FromDays(30).Ticks
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static readonly object gate = new object();
        private static string cachePath, cacheDir;
        private static string FileOf()
        {
            lock (gate)
            {
                if (cachePath != null) return cachePath;
                try { cacheDir = ThemeState.SettingsDir(); cachePath = Path.Combine(cacheDir, "glm-cfp-v1.json"); }
                catch { cachePath = ""; }
                return cachePath;
            }
        }
        public static List<string[]> Get(string key)
        {
            try
            {
                string f = FileOf();
                if (string.IsNullOrEmpty(f) || !File.Exists(f)) return null;
                Dictionary<string, object> d = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(f, Encoding.UTF8));
                if (d == null || !d.ContainsKey(key)) return null;
                Dictionary<string, object> e = d[key] as Dictionary<string, object>;
                if (e == null || !e.ContainsKey("rows")) return null;
                // A missing t counts as 0, so its age far exceeds the TTL and the entry reads as
                // expired.
                long t = e.ContainsKey("t") ? Convert.ToInt64(e["t"]) : 0L;
                if (DateTime.UtcNow.Ticks - t > TtlTicks) return null;
                IEnumerable rw = e["rows"] as IEnumerable;
                if (rw == null) return null;
                List<string[]> outp = new List<string[]>();
                foreach (object o in rw)
                {
                    IEnumerable cells = o as IEnumerable;
                    if (cells == null || o is string) continue;
                    List<string> cs = new List<string>();
                    foreach (object c in cells) cs.Add(Convert.ToString(c ?? ""));
                    outp.Add(cs.ToArray());
                }
                // An empty row list is returned as null, the same as a miss.
                return outp.Count > 0 ? outp : null;
            }
            catch { return null; }
        }
        public static void Set(string key, List<string[]> rows)
        {
            try
            {
                if (string.IsNullOrEmpty(key) || rows == null || rows.Count == 0) return;
                string f = FileOf();
                if (string.IsNullOrEmpty(f)) return;
                lock (gate)
                {
                    Dictionary<string, object> d = null;
                    if (File.Exists(f)) d = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(f, Encoding.UTF8));
                    if (d == null) d = new Dictionary<string, object>(StringComparer.Ordinal);
                    d[key] = new Dictionary<string, object> { { "t", DateTime.UtcNow.Ticks }, { "rows", rows } };
                    // Entries are trimmed by count only; expired entries stay until they are among
                    // the oldest. With 301 entries, 301 − 300 = 1 is removed. A file already
                    // holding 305 entries plus the new one loses 6.
                    if (d.Count > MaxEntries)
                    {
                        List<string> ks = d.Keys.OrderBy(kk =>
                        {
                            Dictionary<string, object> e2 = d[kk] as Dictionary<string, object>;
                            // Entries without t sort first and are removed first. The entry just
                            // written has the newest stamp, so it normally survives.
                            return e2 != null && e2.ContainsKey("t") ? Convert.ToInt64(e2["t"]) : 0L;
                        }).ToList();
                        for (int x = 0; x < ks.Count - MaxEntries; x++) d.Remove(ks[x]);
                    }
                    File.WriteAllText(f, json.Serialize(d), new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
