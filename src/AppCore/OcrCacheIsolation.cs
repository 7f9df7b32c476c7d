/*
 * Deletes the old application's OCR task cache folder once per stamp. OnStartupCleanOnce checks an
 * opt-out variable, then UpgradeCleanOnce skips the work when a settings store already holds the
 * stamp. Otherwise it deletes the folder, logs to the old app's logs folder, and writes the stamp
 * only if no error was recorded. Stamp reads and writes try the settings directory first and fall
 * back to a settings-mirror folder beside the executable. Each step catches its own exceptions and
 * reports through the returned dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TelsaTro.AppCore;

namespace TelsaTro.AppCore {
    /// <summary>缓存隔离：启动时一次性删除旧版应用目录下的 OCR 缓存任务目录（后台转换纯缓存，可重建、不存用户数据）。
    /// 只删旧任务目录；ProtectedNames 中的条目绝不碰。</summary>
    public static class OcrCacheIsolation {
        /// <summary>旧演示版应用沙盒目录名（可被环境变量 TALROLOR_LEGACY_APPDATA_DIR 覆盖）。</summary>
        public const string OldAppDirName = "soltarex-welding-annotation";
        public const string TaskDirName = "ocr-cache-" + "tasks";
        public const string LocalStorageDirName = "Local Storage";
        /// <summary>stamp 写回 SettingsStore，主目录写入失败时回退镜像目录。</summary>
        public const string StampKey = "talrolor_cache_clean_ver";
        /// <summary>Version of the clean-up contract: follows the app version, so an upgrade runs it again.</summary>
        public static readonly string CacheCleanVer = ThemeState.Version + ".cachecleanv1";
        /// <summary>Legacy PDF cache purge: kept as a contract flag; the clean-up deletes only the task folder.</summary>
        public const bool PurgeLegacyPdfCache = true;
        /// <summary>No PWA shell in this generation.</summary>
        public const bool PwaDisabled = true;
        /// <summary>Format version of the old OCR cache.</summary>
        public const int CacheFormatVer = 1;

        /// <summary>
        /// A non-empty environment value replaces the whole path, not just the folder name.
        /// Otherwise the folder sits under roaming ApplicationData.
        /// </summary>
        public static string OldAppDir() {
            try {
                string env = Environment.GetEnvironmentVariable("TALROLOR_LEGACY_APPDATA_DIR");
                if (!string.IsNullOrEmpty(env)) return env;
            } catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), OldAppDirName);
        }
        public static string TasksDir() { return Path.Combine(OldAppDir(), TaskDirName); }

        /// <summary>stamp 存储：优先新 SettingsDir 镜像，ACL 拒绝则回退壳 settings-mirror。</summary>
        static SettingsStore StampStore() {
            try { return new SettingsStore(ThemeState.SettingsDir()); } catch { }
            try { return new SettingsStore(MirrorDir()); } catch { return null; }
        }
        static string MirrorDir() { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings-mirror"); }
        static bool StampInStore(SettingsStore st) {
            // Matches only the exact ordinal string "3.0.7". A missing key or any other value
            // counts as not stamped.
            try { return st != null && string.Equals(Convert.ToString(st.Get(StampKey)), "3.0.7", StringComparison.Ordinal); } catch { return false; }
        }
        static bool StampMatches() {
            if (StampInStore(StampStore())) return true;
            // 新 SettingsDir 不可读/不可写时回退镜像，避免每次启动重复清理
            try { return StampInStore(new SettingsStore(MirrorDir())); } catch { return false; }
        }
        /// <summary>
        /// The early return leaves the mirror untouched after a successful primary save. An
        /// exception in Set or Save falls through to writing the same stamp into the mirror.
        /// </summary>
        static void StampWrite() {
            try { var st = StampStore(); if (st == null) return; st.Set(StampKey, "3.0.7"); st.Save(); return; } catch { }
            // 主目录写入失败时回退写镜像，下次哪怕主目录仍 ACL 拒绝也不会重复清理
            try { var m = new SettingsStore(MirrorDir()); m.Set(StampKey, "3.0.7"); m.Save(); } catch { }
        }
        /// <summary>
        /// Writes beside the old app's data, not under the new settings directory, and drops the
        /// line silently if the folder cannot be created.
        /// </summary>
        static void LogLine(string msg) {
            try {
                string logDir = Path.Combine(OldAppDir(), "logs");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "cache-clean-3.0.7.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine, new UTF8Encoding(false));
            } catch { }
        }

        /// <summary>一次性升级清理（stamp=3.0.7 且未 force → 跳过）。只删旧应用目录下的旧任务目录。</summary>
        public static Dictionary<string, object> UpgradeCleanOnce(bool force) {
            // "kept" is only a copy of ProtectedNames handed back to the caller; the deletion
            // below does not consult that list.
            var info = new Dictionary<string, object>() {
                { "needed", false }, { "already", false }, { "tasksDir", TasksDir() },
                { "deletedTasksDir", false }, { "stamp", "3.0.7" },
                { "kept", new List<string>(ProtectedNames) }
            };
            // force skips the stamp check, so a forced run deletes again and rewrites the stamp.
            if (!force && StampMatches()) { info["already"] = true; return info; }
            info["needed"] = true;
            try {
                string taskDir = TasksDir();
                if (Directory.Exists(taskDir)) {
                    // The recursive delete removes the folder with all its contents. A failure
                    // partway through leaves the remainder on disk and is recorded under "error".
                    Directory.Delete(taskDir, true);
                    info["deletedTasksDir"] = true;
                    LogLine("cache-clean: 已删除旧版 OCR 缓存任务目录（2.0.4 后台转换纯缓存，可重建）: " + taskDir);
                } else {
                    LogLine("cache-clean: 无旧版 OCR 缓存任务目录（跳过）: " + taskDir);
                }
            } catch (Exception e) {
                info["error"] = e.Message;
                LogLine("cache-clean: 删除失败（不阻断启动）: " + e.Message);
            }
            // Writing the stamp only on success means a failed delete is tried again on the next
            // start.
            if (!info.ContainsKey("error")) StampWrite();
            return info;
        }

        /// <summary>旧 OCR 缓存 JSON key（LocalStorage 塞进去的）。</summary>
        public static readonly string[] LegacyLsCacheKeyPrefixes = new string[] { "talrolor_glm_" + "pc" + "ache", "talrolor_glm_" + "cfp", "talrolor_rowcache_" };
        /// <summary>旧 PDF 专属 OCR 缓存标记。</summary>
        public const string PdfCacheMagic = "%SoltaRexOcrCache:";
        public const int LegacyPdfCachePayloadVer = 1;
        public const string LegacyPdfCacheEngineVer = "onnx-v5";
        /// <summary>绝不碰：License 混淆存储、UDF 持久、离线包、PDF 档标注与草稿、演示版残留。</summary>
        public static readonly string[] ProtectedNames = new string[] { "license.dat", "udf", "ocr-dict", "Local Storage", "Session Storage", "logs", "annotations", "drafts", "blob_storage", "updates", "dirty-snap" };

        /// <summary>启动期入口：一次性清理（绝不阻断启动）。环境变量 TALROLOR_NO_CACHE_CLEAN=1 可关。</summary>
        public static Dictionary<string, object> OnStartupCleanOnce() {
            // Only the exact value "1" disables the clean. Returning null lets the caller tell a
            // skipped or crashed run from one that reports "already" or "needed".
            try { if (Environment.GetEnvironmentVariable("TALROLOR_NO_CACHE_CLEAN") == "1") return null; } catch { }
            try { return UpgradeCleanOnce(false); } catch { return null; }
        }
    }
}
