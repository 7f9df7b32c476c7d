/*
 * Looks for traces the app may leave on the machine or in a workspace and reports each one as an
 * IntrusionItem. It checks autostart registry values, startup-folder entries, top-level entries in
 * program folders, and recent installer files or publish folders under a workspace tree. A
 * separate helper counts numbered lines in an objinc file. Each scan builds its own list and
 * ignores read errors for each location it checks, so an empty list means nothing matched or
 * nothing could be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TelsaTro.AppCore {
    /// <summary>一项侵入/残留记录：Where=位置，Name=名称，Value=值\Data，Stamp=时间标记（可选）。</summary>
    public class IntrusionItem {
        public string Where;
        public string Name;
        public string Value;
        /// <summary>
        /// Stamp defaults to empty. Registry hits leave it empty, while folder and workspace hits
        /// fill it with local times.
        /// </summary>
        public string Stamp = "";
    }

    /// <summary>
    /// 零侵入核验（纯 .NET、无 WPF）：扫描 Run/RunOnce 注册表项与启动文件夹、Program Files 下含 "telsatro" 的残留，
    /// 扫描工作区中近期产生的安装包与发布目录，统计 objinc 中的编号行。
    /// </summary>
    public static class ZeroIntrusion {
        /// <summary>
        /// This is a local-time cutoff: ScanWorkspaceInstallers reports only items whose times are
        /// at or after it.
        /// </summary>
        public static readonly DateTime ProjectStart = new DateTime(2026, 11, 22, 8, 0, 0);

        /// <summary>扫描一个注册表键，返回值中含 "telsatro" 的项。</summary>
        private static void ScanReg(List<IntrusionItem> outList, RegistryKey root, string sub, string where) {
            try {
                using (RegistryKey k = root.OpenSubKey(sub)) {
                    if (k == null) return;
                    // Only value data is tested, never value names. The data is converted to text
                    // with Convert.ToString and matched anywhere in the string, ignoring case. A
                    // missing key returns quietly, and a value that cannot be read counts as
                    // empty.
                    foreach (string name in k.GetValueNames()) {
                        object v = null;
                        try { v = k.GetValue(name); } catch { }
                        string s = v == null ? "" : Convert.ToString(v);
                        if (s.IndexOf("telsatro", StringComparison.OrdinalIgnoreCase) >= 0)
                            outList.Add(new IntrusionItem { Where = where, Name = name, Value = s });
                    }
                }
            } catch { }
        }

        /// <summary>扫描 HKCU/HKLM 的 Run 与 RunOnce + 启动文件夹下含 "telsatro" 的项。</summary>
        public static List<IntrusionItem> ScanRunEntries() {
            var acc = new List<IntrusionItem>();
            ScanReg(acc, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run");
            ScanReg(acc, Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", @"HKCU\Software\Microsoft\Windows\CurrentVersion\RunOnce");
            ScanReg(acc, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", @"HKLM\Software\Microsoft\Windows\CurrentVersion\Run");
            ScanReg(acc, Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", @"HKLM\Software\Microsoft\Windows\CurrentVersion\RunOnce");
            // Five keys are scanned, and the Where label is the key path, shortened for the
            // Wow6432Node key.
            ScanReg(acc, Registry.LocalMachine, @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run", @"HKLM\Wow6432Node\...\Run");
            // 启动文件夹
            string[] startupDirs = new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup))
            };
            foreach (string d in startupDirs) {
                try {
                    if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) continue;
                    // Only direct children are listed, and the test runs on the full path. A
                    // startup folder whose own path contained "telsatro" would therefore list
                    // every entry.
                    foreach (string f in Directory.GetFileSystemEntries(d)) {
                        if (f.IndexOf("telsatro", StringComparison.OrdinalIgnoreCase) >= 0) {
                            string st = "";
                            try { st = (File.Exists(f) ? File.GetLastWriteTime(f) : Directory.GetLastWriteTime(f)).ToString("yyyy-MM-dd HH:mm:ss"); } catch { }
                            acc.Add(new IntrusionItem { Where = "启动文件夹: " + d, Name = Path.GetFileName(f), Value = f, Stamp = st });
                        }
                    }
                } catch { }
            }
            return acc;
        }

        /// <summary>扫描 Program Files / LocalAppData\Programs 下含 "telsatro" 的文件/文件夹。</summary>
        public static List<IntrusionItem> ScanProgramFiles() {
            var acc = new List<IntrusionItem>();
            var roots = new List<string>();
            // All three roots are checked one level deep, with the same full-path test used for
            // the startup folders.
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)); } catch { }
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"));
            foreach (string d in roots) {
                try {
                    if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) continue;
                    foreach (string f in Directory.GetFileSystemEntries(d)) {
                        if (f.IndexOf("telsatro", StringComparison.OrdinalIgnoreCase) >= 0) {
                            string st = "";
                            try { st = (File.Exists(f) ? File.GetLastWriteTime(f) : Directory.GetLastWriteTime(f)).ToString("yyyy-MM-dd HH:mm:ss"); } catch { }
                            acc.Add(new IntrusionItem { Where = "Program Files: " + d, Name = Path.GetFileName(f), Value = f, Stamp = st });
                        }
                    }
                } catch { }
            }
            return acc;
        }

        /// <summary>递归扫描工作区（wsRoot）中 ProjectStart 之后产生的安装包（.msi，及文件名含 setup/install/安装 的 .exe）
        /// 与名称含 publish 的目录；跳过 _deliver、node_modules、wv2runtime 目录。返回 IntrusionItem 列表（路径、时间）。</summary>
        public static List<IntrusionItem> ScanWorkspaceInstallers(string wsRoot) {
            var acc = new List<IntrusionItem>();
            // A null, empty or missing root returns an empty list without walking.
            if (string.IsNullOrEmpty(wsRoot) || !Directory.Exists(wsRoot)) return acc;
            DateTime since = ProjectStart; // 只报本次开发起始之后的近期产物
            var exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".msi" };
            // A .msi file matches by its extension alone. An .exe must also contain one of these
            // keywords in its file name, ignoring case.
            var names = new [] { "setup", "install", "installer", "安装", "安装包" };
            try {
                Walk(wsRoot);
            } catch (Exception ex) {
                acc.Add(new IntrusionItem { Where = "扫描异常", Name = ex.GetType().Name, Value = ex.Message });
            }
            // Walk recurses depth-first through every folder. A folder that cannot be listed is
            // skipped, and each entry has its own try, so one bad entry does not stop the entries
            // beside it.
            void Walk(string dir) {
                string[] items;
                try { items = Directory.GetFileSystemEntries(dir); } catch { return; }
                foreach (string f in items) {
                    try {
                        if (Directory.Exists(f)) {
                            string dn = Path.GetFileName(f);
                            // Folder names are tested by substring, so any folder containing one
                            // of these words is skipped together with its whole subtree.
                            if (dn.IndexOf("_deliver", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                dn.IndexOf("node_modules", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                dn.IndexOf("wv2runtime", StringComparison.OrdinalIgnoreCase) >= 0) continue; // 归档/依赖/WebView2 运行时跳过
                            // A publish folder is reported by its last-write time and is still
                            // descended into, so installers inside it are reported too.
                            if (dn.IndexOf("publish", StringComparison.OrdinalIgnoreCase) >= 0) {
                                DateTime dl = Directory.GetLastWriteTime(f);
                                // Name is the path relative to the root: with root D:\ws, the
                                // folder D:\ws\out\publish gives out\publish.
                                if (dl >= since) acc.Add(new IntrusionItem { Where = "工作区发布目录扫描", Name = f.Substring(wsRoot.Length).TrimStart('\\'), Value = f, Stamp = "修改=" + dl.ToString("yyyy-MM-dd HH:mm:ss") });
                            }
                            Walk(f);
                            continue;
                        }
                        string ext = Path.GetExtension(f);
                        bool nameHit = false; foreach (var kw in names) if (Path.GetFileName(f).IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) { nameHit = true; break; }
                        if (!exts.Contains(ext) && !(ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) && nameHit)) continue;
                        DateTime ctime = File.GetCreationTime(f);
                        DateTime lwtime = File.GetLastWriteTime(f);
                        // Either time is enough. An old installer copied in after the cutoff gets
                        // a new creation time and is reported.
                        if (ctime >= since || lwtime >= since) {
                            acc.Add(new IntrusionItem { Where = "工作区安装器扫描", Name = f.Substring(wsRoot.Length).TrimStart('\\'), Value = f, Stamp = "创建=" + ctime.ToString("yyyy-MM-dd HH:mm:ss") + " 修改=" + lwtime.ToString("yyyy-MM-dd HH:mm:ss") });
                        }
                    } catch { }
                }
            }
            return acc;
        }

        /// <summary>统计 objinc 中 -10xx/-17xx/-19xx 行数。读取失败返回 -1。</summary>
        public static int CountObjincNumbered(string objincPath) {
            // Counts lines, not matches, so a line with two numbered tokens adds one. The pattern
            // can match inside a longer number: "-10123" contains "-1012". A null path or any read
            // error gives -1, and a file with no matching lines gives 0.
            int n = 0;
            try {
                var re = new Regex(@"-10\d\d|-17\d\d|-19\d\d");
                foreach (string line in File.ReadAllLines(objincPath, Encoding.UTF8)) if (re.IsMatch(line)) n++;
            } catch { n = -1; }
            return n;
        }
    }
}
