/*
 * Builds a diagnostics zip. It gathers the app's known log files, masks every line, adds an
 * environment self-check, and zips a staging folder that holds version.txt and the combined log
 * text. MaskLogLine, MaskF and MaskPath do the masking, AppendMasked copies one log into the
 * shared StringBuilder, and Build runs the whole sequence and reports errors in its result
 * dictionary rather than throwing. The staging folder sits inside the output folder and is removed
 * in a finally block, whether or not zipping succeeds.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Security.Cryptography;
using TelsaTro.AppCore;

namespace TelsaTro.AppCore {
    /// <summary>[诊断日志打包]把保存/授权等日志与环境自检打成 诊断日志-yyyyMMdd-HHmmss.zip，
    /// 内含 version.txt、诊断日志.txt（逐行掩码）。</summary>
    public static class DiagPack {
        /// <summary>单行掩码：盘符路径、PDF/workbook 文件名、云端模型服务名→“云端/云端服务”。</summary>
        public static string MaskLogLine(string s) {
            try {
                // The rules run in order. A drive-letter path is consumed up to the first quote,
                // whitespace, comma, semicolon, pipe or line break, so "C:\x\a b.pdf" first
                // becomes "*** b.pdf" and then "*** ***.pdf" under the file-name rule. The later
                // rules replace model-service names without regard to case. If s is null,
                // Regex.Replace throws and the catch returns null.
                s = System.Text.RegularExpressions.Regex.Replace(s, @"[A-Za-z]:\\[^""'\s,;\|\r\n]+", "***");
                s = System.Text.RegularExpressions.Regex.Replace(s, @"[\w\u4e00-\u9fa5（）()\-]+\.(pdf|PDF|xlsx|XLSX)", "***.$1");
                s = System.Text.RegularExpressions.Regex.Replace(s, @"(?i)glm", "云端");
                s = System.Text.RegularExpressions.Regex.Replace(s, @"(?i)zhipu|智谱", "云端");
                s = System.Text.RegularExpressions.Regex.Replace(s, @"(?i)(open\.)?bigmodel(\.cn)?", "云端服务");
                return s;
            } catch { return s; }
        }

        /// <summary>用户/机器名掩码：保留首尾两字、中间 ***；不超过 4 字的只留首字。</summary>
        static string MaskF(string s) {
            try {
                if (string.IsNullOrEmpty(s)) return "";
                // Example: "WORKPC01" becomes "WO***01" and "PC01" becomes "P***". A
                // five-character name still shows four of its characters.
                if (s.Length <= 4) return s.Substring(0, 1) + "***";
                return s.Substring(0, 2) + "***" + s.Substring(s.Length - 2);
            } catch { return "***"; }
        }

        /// <summary>路径掩码：只留盘符、最后一级目录与文件名：D:\…XXX\file.pdf。</summary>
        static string MaskPath(string p) {
            try {
                if (string.IsNullOrEmpty(p)) return "";
                string root = Path.GetPathRoot(p);
                string parent = Path.GetFileName(Path.GetDirectoryName(p));
                string file = Path.GetFileName(p);
                // Example: "D:\work\proj\a.pdf" gives "D:\…proj\a.pdf". A folder path with a
                // trailing backslash, such as "C:\app\bin\", has an empty file name and gives
                // "C:\…bin\".
                return root + "…" + parent + "\\" + file;
            } catch { return "***"; }
        }

        /// <summary>把一个日志文件读出来逐行掩码→追加 sb。超过 4MB 只取末 4MB，最多输出末 2 万行；
        /// 文件缺失或读取失败时写一行标记。</summary>
        static void AppendMasked(System.Text.StringBuilder sb, string path, string label) {
            try {
                if (!File.Exists(path)) { sb.AppendLine("===== " + label + " (missing) ====="); return; }
                string txt = File.ReadAllText(path, System.Text.Encoding.UTF8);
                // The limit counts decoded characters, not bytes. The cut can fall in the middle
                // of a line, so the first kept line may be partial.
                if (txt.Length > 4194304) txt = txt.Substring(txt.Length - 4194304); // >4MB：取末 4MB
                string[] l = txt.Split('\n');
                sb.AppendLine("===== " + label + " (tail " + Math.Min(l.Length, 20000) + " lines) =====");
                // With 25,000 lines, start is 5,000 and the header reports 20000. With 300 lines,
                // all of them are kept.
                int start = Math.Max(0, l.Length - 20000);
                for (int i = start; i < l.Length; i++) sb.AppendLine(MaskLogLine(l[i]));
            } catch (Exception ex) { sb.AppendLine("===== " + label + " read-err: " + ex.Message + " ====="); }
        }

        /// <summary>打包诊断日志，返回 {ok:true, path} | {ok:false, error}；失败绝不影响标注。
        /// exactZipPath 非空=精确写到该路径，否则写到 outDir 下 诊断日志-yyyyMMdd-HHmmss.zip。
        /// 诊断日志.txt 末尾附环境、VC++ 运行库、内核文件存在性+哈希与 licstatus 自检段。</summary>
        public static Dictionary<string, object> Build(string outDir, string saveLogDir, string version, string exactZipPath = null) {
            try {
                // A null or empty outDir falls back to the temp folder. The random eight-character
                // suffix keeps concurrent packs from sharing one staging folder.
                if (string.IsNullOrEmpty(outDir)) outDir = Path.GetTempPath();
                Directory.CreateDirectory(outDir);
                string tmp = Path.Combine(outDir, ".diagpack-tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(tmp);
                try {
                    // version.txt
                    System.Text.StringBuilder vsb = new System.Text.StringBuilder();
                    // A null version is written as a fixed default. Both text files are written as
                    // UTF-8 with a byte-order mark.
                    vsb.AppendLine("app-version=" + (version ?? "3.0.7"));
                    vsb.AppendLine("app-title=陈貔貅焊口标注");
                    vsb.AppendLine("pack-time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    vsb.AppendLine("machine=" + Environment.MachineName);
                    File.WriteAllText(Path.Combine(tmp, "version.txt"), vsb.ToString(), new System.Text.UTF8Encoding(true));
                    // 诊断日志.txt — 各日志逐行掩码
                    System.Text.StringBuilder lsb = new System.Text.StringBuilder();
                    lsb.AppendLine("app-version=" + (version ?? "3.0.7"));
                    lsb.AppendLine("pack-time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    lsb.AppendLine("");
                    // The list keeps insertion order, and that order becomes the section order in
                    // the output. The Contains checks drop exact duplicate paths using
                    // case-sensitive comparison. Each source is added only if its folder or file
                    // exists.
                    var files = new List<string>();
                    if (!string.IsNullOrEmpty(saveLogDir) && Directory.Exists(saveLogDir)) {
                        foreach (string f in Directory.GetFiles(saveLogDir, "save-*.log")) if (!files.Contains(f)) files.Add(f);
                    }
                    string netLogDir = Path.Combine(LicenseLink.UserDataDir, "logs");
                    if (Directory.Exists(netLogDir))
                        foreach (string f in Directory.GetFiles(netLogDir, "license-net-*.log")) if (!files.Contains(f)) files.Add(f);
                    string selftest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log");
                    if (File.Exists(selftest)) files.Add(selftest);
                    // GUI 诊断日志：用户数据目录下 open-timing.log 与程序目录下的 guismoke/shell 日志
                    string[] guiLogs = new string[] { Path.Combine(LicenseLink.UserDataDir, "logs", "open-timing.log"),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guismoke.log"),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shell.log"),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talrolor-shell", ".cache", "shell.log") };
                    foreach (string g in guiLogs) if (File.Exists(g) && !files.Contains(g)) files.Add(g);
                    string perfLog = Path.Combine(Path.GetTempPath(), "talrolor-ui-perf", "perf-start.log");
                    if (File.Exists(perfLog) && !files.Contains(perfLog)) files.Add(perfLog);
                    // 用户数据目录下的缓存清理/保存流水/业务诊断日志
                    string[] userLogs = new string[] { Path.Combine(OcrCacheIsolation.OldAppDir(), "logs", "cache-clean-3.0.7.log"),
                        Path.Combine(LicenseLink.UserDataDir, "logs", "save-journal.log"),
                        Path.Combine(LicenseLink.UserDataDir, "logs", "biz-diagnose.log") };
                    foreach (string u in userLogs) if (File.Exists(u) && !files.Contains(u)) files.Add(u);
                    // Each file becomes one labelled section. A file that cannot be read adds a
                    // one-line marker and does not stop the pack.
                    foreach (string p in files) AppendMasked(lsb, p, Path.GetFileName(p));
                    // 后段环境诊断
                    System.Text.StringBuilder esb = new System.Text.StringBuilder();
                    esb.AppendLine("===== 环境诊断（DIAGENV-20261125） =====");
                    // The environment, runtime and kernel blocks each have their own try. A
                    // failure in one adds a single "-ex" line, and the others still run.
                    try {
                        OperatingSystem os = Environment.OSVersion;
                        esb.AppendLine("os=" + os.VersionString + " servicePack=" + os.ServicePack + " 64bit=" + Environment.Is64BitOperatingSystem);
                        esb.AppendLine("framework=" + Environment.Version + " clr64=" + Environment.Is64BitProcess);
                        esb.AppendLine("machineName=" + MaskF(Environment.MachineName) + " userName=" + MaskF(Environment.UserName));
                        // WorkingSet is this process's working set in bytes, divided by 1048576 to
                        // give MB. It is not the machine's total memory.
                        esb.AppendLine("cpu=" + Environment.ProcessorCount + " 核  内存=" + (Environment.WorkingSet / 1048576) + "MB(工作集)");
                        esb.AppendLine("time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + " utc=" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                        esb.AppendLine("baseDir=" + MaskPath(AppDomain.CurrentDomain.BaseDirectory));
                    } catch (Exception ex) { esb.AppendLine("env-ex: " + ex.Message); }
                    try { // VC++ runtime 是否齐备
                        string sysDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                        // For the three runtime DLLs, only their presence in the system folder is
                        // checked, one line each.
                        foreach (string vc in new[] { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" })
                            esb.AppendLine("vcrt " + vc + "=" + (File.Exists(Path.Combine(sysDir, vc)) ? "有" : "缺"));
                    } catch (Exception ex) { esb.AppendLine("vcrt-ex: " + ex.Message); }
                    try { // 内核存在性+哈希+试发licstatus：五个内核文件 在/缺、大小、sha256 前 16 位
                        string bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "weld-project", "bin");
                        string[] krn = { "pdfcore.exe", "pdfannot_srv.exe", "pdftools.exe", "renamecore.exe", "pdfium.dll" };
                        foreach (string kf in krn) {
                            string kp = Path.Combine(bin, kf);
                            if (!File.Exists(kp)) { esb.AppendLine("kernel " + kf + "=缺"); continue; }
                            string h = "";
                            // Each kernel file that exists is read whole into memory and hashed
                            // with SHA-256, and only the first 16 hex characters are kept. A
                            // hashing error records hash-fail, and the size is still written.
                            try { h = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(kp))).Replace("-", "").ToLowerInvariant().Substring(0, 16); } catch { h = "hash-fail"; }
                            esb.AppendLine("kernel " + kf + "=在 " + new FileInfo(kp).Length + "B sha16=" + h);
                        }
                        // licstatus：只看 exit/stdout，超时 10 秒
                        string pioCore = Path.Combine(bin, "pdfcore.exe");
                        if (File.Exists(pioCore)) {
                            try {
                                var psi = new System.Diagnostics.ProcessStartInfo(pioCore, "--licstatus") {
                                    WorkingDirectory = bin, UseShellExecute = false, CreateNoWindow = true,
                                    RedirectStandardOutput = true, RedirectStandardError = true };
                                using (var p = System.Diagnostics.Process.Start(psi)) {
                                    if (p == null) esb.AppendLine("licstatus=启动失败");
                                    else {
                                        // Stderr is drained in the background and discarded, so a
                                        // child that writes a lot to stderr cannot block on it.
                                        // Stdout is read to the end before waiting.
                                        p.ErrorDataReceived += (sender, ev) => { };
                                        try { p.BeginErrorReadLine(); } catch { }
                                        // ReadToEnd returns only when the child closes its stdout,
                                        // and only then does the 10-second WaitForExit begin. A
                                        // child still running after that wait is killed and
                                        // reported as a timeout.
                                        string outTxt = null; try { outTxt = p.StandardOutput.ReadToEnd(); } catch { }
                                        if (!p.WaitForExit(10000)) { try { p.Kill(); } catch { } esb.AppendLine("licstatus=超时"); }
                                        else {
                                            outTxt = (outTxt ?? "").Trim();
                                            // An exit with no stdout text is written with a hint
                                            // in place of an empty value.
                                            esb.AppendLine("licstatus exit=" + p.ExitCode + " " + (outTxt.Length > 0 ? outTxt : "(空输出——可能被杀毒拦截或缺运行库)"));
                                        }
                                    }
                                }
                            } catch (Exception pex) { esb.AppendLine("licstatus-ex: " + pex.Message); }
                        }
                    } catch (Exception ex) { esb.AppendLine("kernel-ex: " + ex.Message); }
                    // The environment section always comes after all the log sections.
                    lsb.AppendLine(esb.ToString());
                    File.WriteAllText(Path.Combine(tmp, "诊断日志.txt"), lsb.ToString(), new System.Text.UTF8Encoding(true));
                    string zipName = "诊断日志-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip";
                    string zipPath = string.IsNullOrEmpty(exactZipPath) ? Path.Combine(outDir, zipName) : exactZipPath;
                    string zipDir = Path.GetDirectoryName(zipPath);
                    if (!string.IsNullOrEmpty(zipDir)) Directory.CreateDirectory(zipDir);
                    // An existing file at the zip path is deleted first, because
                    // ZipFile.CreateFromDirectory throws when the destination exists. The staging
                    // folder's two files end up at the root of the zip.
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                    ZipFile.CreateFromDirectory(tmp, zipPath);
                    return new Dictionary<string, object> { { "ok", true }, { "path", zipPath } };
                } finally {
                    // Cleanup errors are ignored, so they cannot replace the result already being
                    // returned or an exception already in flight.
                    try { Directory.Delete(tmp, true); } catch { }
                }
            } catch (Exception ex) {
                // Any failure, including an error writing the zip, becomes ok=false with the
                // message, and nothing is thrown to the caller.
                return new Dictionary<string, object> { { "ok", false }, { "error", "打包诊断日志异常：" + ex.Message } };
            }
        }
    }
}
