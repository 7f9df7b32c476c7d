using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace TelsaTro.AppCore
{
    /// <summary>File names built from user text.</summary>
    public static class FileNames
    {
        /// <summary>Replaces characters a file name can't hold with '_'; blank names give the fallback.</summary>
        public static string Safe(string name, string fallback)
        {
            if (string.IsNullOrWhiteSpace(name)) return fallback;
            var bad = new HashSet<char>(Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }));
            var sb = new StringBuilder(name.Length);
            foreach (char c in name.Trim()) sb.Append(bad.Contains(c) || c < 32 ? '_' : c);
            string s = sb.ToString().TrimEnd('.', ' ');
            return s.Length == 0 ? fallback : s;
        }
    }

    /// <summary>
    /// Power-loss guard of the save chain: a pending record names the save-journal backup taken before
    /// a file is overwritten, and is cleared when the save finishes. A record left behind means the
    /// save was cut off, and the file can be restored from its backup.
    /// </summary>
    public static class PowerGuard
    {
        private static readonly object gate = new object();
        private static string PendingFile { get { return Path.Combine(SaveJournal.Dir(), "pending-journal.json"); } }
        private static string KeyOf(string pdf) { return Path.GetFullPath(pdf).ToLowerInvariant(); }

        private static Dictionary<string, object> ReadAll()
        {
            try
            {
                if (!File.Exists(PendingFile)) return new Dictionary<string, object>();
                return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(PendingFile, Encoding.UTF8)) as Dictionary<string, object> ?? new Dictionary<string, object>();
            }
            catch { return new Dictionary<string, object>(); }
        }

        private static void WriteAll(Dictionary<string, object> all)
        {
            Directory.CreateDirectory(SaveJournal.Dir());
            File.WriteAllText(PendingFile, new JavaScriptSerializer().Serialize(all), new UTF8Encoding(false));
        }

        public static void WritePending(string pdf, string backup)
        {
            lock (gate)
            {
                var all = ReadAll();
                all[KeyOf(pdf)] = new Dictionary<string, object> { { "path", pdf }, { "backup", backup }, { "ts", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, { "stamp", StampOf(pdf) } };
                try { WriteAll(all); } catch { }
            }
        }

        /// <summary>The backup of an unfinished save of this file, or null.</summary>
        public static string FindPending(string pdf)
        {
            lock (gate)
            {
                object o;
                if (!ReadAll().TryGetValue(KeyOf(pdf), out o)) return null;
                var e = o as Dictionary<string, object>;
                return e != null && e.ContainsKey("backup") ? Convert.ToString(e["backup"]) : null;
            }
        }

        public static void ClearPending(string pdf)
        {
            lock (gate)
            {
                var all = ReadAll();
                if (all.Remove(KeyOf(pdf))) try { WriteAll(all); } catch { }
            }
        }

        /// <summary>The save finished: its pending record goes.</summary>
        public static void MarkDone(string pdf) { ClearPending(pdf); }

        /// <summary>Puts the backup of an unfinished save back over the file and clears the record.
        /// When the backup can't be put back but the file is as it was before the save (same length and time), the record goes too.</summary>
        public static bool RestorePending(string pdf)
        {
            string bak = FindPending(pdf);
            if (bak == null) return false;
            if (!RestoreFromBackup(pdf, bak))
            {
                object o;
                lock (gate) ReadAll().TryGetValue(KeyOf(pdf), out o);
                var e = o as Dictionary<string, object>;
                string now = StampOf(pdf);
                if (e != null && now.Length > 0 && Convert.ToString(e["stamp"]) == now) ClearPending(pdf);
                return false;
            }
            ClearPending(pdf);
            return true;
        }

        /// <summary>The file's length|write time, "" when it isn't there.</summary>
        private static string StampOf(string pdf)
        {
            var fi = new FileInfo(pdf);
            return fi.Exists ? fi.Length + "|" + fi.LastWriteTimeUtc.Ticks : "";
        }

        /// <summary>The newest save-journal backup of this file, or null.</summary>
        public static string FindLatestBackup(string pdf)
        {
            try
            {
                string dir = SaveJournal.Dir();
                if (!Directory.Exists(dir)) return null;
                string stem = FileNames.Safe(Path.GetFileNameWithoutExtension(pdf), "save-journal") + "-";
                return Directory.GetFiles(dir, "*.pdf")
                    .Where(f => { string n = Path.GetFileName(f); return n.StartsWith(stem, StringComparison.OrdinalIgnoreCase) && System.Text.RegularExpressions.Regex.IsMatch(n.Substring(stem.Length), @"^\d{14}-[0-9a-f]{4}\.pdf$"); })
                    .OrderByDescending(f => Path.GetFileName(f).Substring(stem.Length, 14)).ThenByDescending(f => File.GetCreationTimeUtc(f))
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        public static bool RestoreFromBackup(string pdf, string backup)
        {
            try
            {
                if (string.IsNullOrEmpty(backup) || !File.Exists(backup)) return false;
                File.Copy(backup, pdf, true);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Edits not yet saved: dirty welds, lines, pages, parameters, stickers or removals. ForceFullOnce alone is none.</summary>
        public static bool HasPendingChanges(AnnotationSession s)
        {
            if (s == null) return false;
            return s.IdentityChanged || s.DirtyPageSet().Count > 0 || s.StickerChangedPages().Count > 0 || s.RemovedSinceSave().Count > 0;
        }
    }

    /// <summary>
    /// Auto-save trigger: counts user edits and calls OnThreshold once the count reaches
    /// TALROLOR_AUTOSAVE_TICKS (100 by default), and again on every edit after that until a save
    /// resets it. Suppress/Resume pause counting for every gate during batch work.
    /// </summary>
    public class AutoSaveGate
    {
        private static int suppressed;
        public static void Suppress() { System.Threading.Interlocked.Increment(ref suppressed); }
        public static void Resume() { if (System.Threading.Interlocked.Decrement(ref suppressed) < 0) System.Threading.Interlocked.Exchange(ref suppressed, 0); }

        public Action OnThreshold;
        public int Ticks { get; private set; }

        public static int Threshold
        {
            get { int n; return int.TryParse(Environment.GetEnvironmentVariable("TALROLOR_AUTOSAVE_TICKS"), out n) && n > 0 ? n : 100; }
        }

        public void Tick()
        {
            if (suppressed > 0) return;
            Ticks++;
            if (Ticks >= Threshold) { var h = OnThreshold; if (h != null) h(); }
        }

        public void Reset() { Ticks = 0; }
    }

    /// <summary>qpdf file operations: save-as copy, rotate, compact. Results are kernel-style dictionaries.</summary>
    public static class PdfFileOps
    {
        /// <summary>qpdf under the workspace's or the program's _tools\qpdf, in the kernel bin folder (its qpdf\ folder), or on PATH; null when none.</summary>
        public static string LocateQpdf(string wsRoot, string kernelBinDir = null)
        {
            var roots = new List<string>();
            if (!string.IsNullOrEmpty(wsRoot)) roots.Add(wsRoot);
            roots.Add(AppDomain.CurrentDomain.BaseDirectory);
            var cands = new List<string>();
            foreach (string r in roots)
            {
                cands.Add(Path.Combine(r, "_tools", "qpdf", "qpdf-11.9.1-msvc64", "bin", "qpdf.exe"));
                cands.Add(Path.Combine(r, "_tools", "qpdf", "qpdf.exe"));
            }
            string kb = Environment.GetEnvironmentVariable("TALROLOR_KERNEL_BIN");
            if (!string.IsNullOrEmpty(kb)) cands.Add(Path.Combine(kb, "qpdf", "qpdf.exe"));
            if (!string.IsNullOrEmpty(kernelBinDir)) cands.Add(Path.Combine(kernelBinDir, "qpdf", "qpdf.exe"));
            if (!string.IsNullOrEmpty(wsRoot)) cands.Add(Path.Combine(wsRoot, "weld-project", "bin", "qpdf.exe"));
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (dir.Length > 0) { cands.Add(Path.Combine(dir, "qpdf.exe")); cands.Add(Path.Combine(dir, "qpdf")); }
            foreach (string c in cands) { try { if (File.Exists(c)) return c; } catch { } }
            return null;
        }

        /// <summary>Copies the file to a new path.</summary>
        public static Dictionary<string, object> SaveAs(string src, string dst)
        {
            try
            {
                if (!File.Exists(src)) return Fail("源文件不存在");
                if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase)) return Fail("目标与源文件相同");
                string dir = Path.GetDirectoryName(dst);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.Copy(src, dst, true);
                return new Dictionary<string, object> { { "ok", true }, { "path", dst }, { "bytes", new FileInfo(dst).Length } };
            }
            catch (Exception e) { return Fail(e.Message); }
        }

        /// <summary>Rotates every page by deg (a multiple of 90) into dst.</summary>
        public static Dictionary<string, object> Rotate(string qpdf, string src, string dst, int deg)
        {
            if (((deg % 90) + 90) % 90 != 0) return Fail("角度须为 90 的倍数");
            int d = ((deg % 360) + 360) % 360;
            return Run(qpdf, src, dst, "--rotate=+" + d + ":1-z \"" + src + "\" \"" + dst + "\"");
        }

        /// <summary>Lossless slimming and linearization into dst.</summary>
        public static Dictionary<string, object> Compact(string qpdf, string src, string dst)
        {
            return Run(qpdf, src, dst, "--object-streams=generate --compress-streams=y --recompress-flate --linearize \"" + src + "\" \"" + dst + "\"");
        }

        private static Dictionary<string, object> Run(string qpdf, string src, string dst, string args)
        {
            if (string.IsNullOrEmpty(qpdf) || !File.Exists(qpdf)) return Fail("未找到 qpdf");
            if (!File.Exists(src)) return Fail("源文件不存在");
            try
            {
                var psi = new ProcessStartInfo(qpdf, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi))
                {
                    var so = p.StandardOutput.ReadToEndAsync();
                    var se = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } return Fail("qpdf timeout"); }
                    // qpdf exits 3 when it wrote the output with warnings.
                    bool ok = (p.ExitCode == 0 || p.ExitCode == 3) && File.Exists(dst);
                    var r = new Dictionary<string, object> { { "ok", ok }, { "exitCode", p.ExitCode } };
                    if (!ok) r["error"] = "qpdf exit=" + p.ExitCode + ": " + (se.Result ?? "").Trim();
                    else r["bytes"] = new FileInfo(dst).Length;
                    return r;
                }
            }
            catch (Exception e) { return Fail(e.Message); }
        }

        private static Dictionary<string, object> Fail(string msg) { return new Dictionary<string, object> { { "ok", false }, { "error", msg } }; }
    }

    /// <summary>A small logger that hands each line to Sink.</summary>
    public class AppLog
    {
        public Action<string> Sink = s => { };
        public void Info(string msg) { var s = Sink; if (s != null) s(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [INFO] " + msg); }
    }
}
