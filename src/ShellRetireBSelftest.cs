/*
 * Runs a batch of self-tests for the desktop shell and reports each check through a
 * caller-supplied line writer, counting failures in static fields that every `Run` resets. The
 * checks cover the update-lock marker, single-instance decisions and cross-process activation,
 * HKCU `.pdf` association, diagnostic zip redaction, the update check/download/hash/install chain,
 * tray menu data and PDF command-line parsing. Each environment variable the tests change is saved
 * first and restored in a `finally`. The file association is removed again after it is written.
 * Update traffic goes to `MiniHttp`, a loopback HTTP fixture that answers from a routing callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    /// <summary>
    /// 波7 壳退役批B 自测：单实例锁/激活跨实例/更新锁避让/文件关联 HKCU/诊断包补齐/
    /// 检查更新→下载→SHA→安装/托盘菜单/命令行参数。文件关联测试后现场还原；更新下载走
    /// 127.0.0.1 fixture；实例激活起自身子进程对话。
    /// </summary>
    public static class ShellRetireBSelftest
    {
        /// <summary>
        /// Output sink, failure count and scratch directory are static, so `Run` is not meant to be
        /// called concurrently; they are set at the start of every run.
        /// </summary>
        private static Action<string> line;
        private static int fails;
        private static string tmpDir;

        /// <summary>
        /// Writes one `[OK]`/`[FAIL]` line and increments `fails` on failure; `Run`'s result is
        /// derived solely from that counter.
        /// </summary>
        private static void Ok(bool cond, string what)
        {
            line("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        /// <summary>
        /// Reads a flag from a result dictionary: a missing key or null value is false, a bool is
        /// taken as is, and anything else goes through `Convert.ToInt64`, so 1 or "1" is true and 0
        /// is false, while a non-numeric string such as "yes" throws `FormatException`.
        /// </summary>
        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            object v = d[k];
            if (v is bool) return (bool)v;
            if (v == null) return false;
            return Convert.ToInt64(v) != 0;
        }

        /// <summary>
        /// Missing key, null dictionary and null value all collapse to "", so callers can chain
        /// `Contains`/`EndsWith` without null checks.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k)
        {
            return d != null && d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : "";
        }

        /// <summary>
        /// Lowercase two-digit hex per byte, e.g. {0x0A, 0xFF} → "0aff"; the SHA-256 comparisons
        /// below depend on this lowercase form matching what the update code expects.
        /// </summary>
        private static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Returns true only when every check in every section passed; exceptions inside sections
        /// are mostly caught and turned into failed checks rather than aborting the run.
        /// </summary>
        public static bool Run(Action<string> ln, string tDir)
        {
            line = ln;
            tmpDir = tDir;
            fails = 0;
            line("[14] 波7 壳退役 B（更新锁/单实例/文件关联/诊断包补齐/更新链路/托盘/命令行参数）");
            try { Directory.CreateDirectory(tmpDir); } catch { }

            // ---- 1) 更新锁避让（S1 UpdateLockBlocked）----
            string oldLock = Environment.GetEnvironmentVariable("TALROLOR_UPD_LOCK_DIR");
            // The lock directory is redirected through an environment variable so the test never
            // touches the real update-lock location.
            string lockDir = Path.Combine(tmpDir, "lock");
            Directory.CreateDirectory(lockDir);
            Environment.SetEnvironmentVariable("TALROLOR_UPD_LOCK_DIR", lockDir);
            try
            {
                string lockFile = Path.Combine(lockDir, ".updating");
                // 新鲜标记 → 阻塞
                File.WriteAllText(lockFile, DateTime.UtcNow.ToString("o"));
                // A marker written just now is expected to block; the check label is left empty.
                Ok(ShellSystem.UpdateLockBlocked(), "");
                // Backdating to 31 minutes puts the marker just past the 30-minute threshold named
                // in the label, so the check expects it to be treated as stale.
                File.SetLastWriteTimeUtc(lockFile, DateTime.UtcNow.AddMinutes(-31));   // 超 30 分钟 → 残留
                Ok(!ShellSystem.UpdateLockBlocked(), "S1 超 30 分钟 → 视为残留忽略放行");
                File.Delete(lockFile);
                Ok(!ShellSystem.UpdateLockBlocked(), "S1 无标记 → 放行");
            }
            finally { Environment.SetEnvironmentVariable("TALROLOR_UPD_LOCK_DIR", oldLock); }

            // ---- 2) 单实例纯判定 + CLI 豁免（S2 DecideZombie/IsCliInvocation）----
            Ok(ShellSystem.SingleInstance.DecideZombie(true, true) == false
                && ShellSystem.SingleInstance.DecideZombie(false, false) == false
                && ShellSystem.SingleInstance.DecideZombie(true, false) == false
                && ShellSystem.SingleInstance.DecideZombie(false, true) == true,
                "S2 ZOMBIE-183 判定纯函数（仅「无可见窗口+有>30 秒老进程」才接管）");
            // Empty argv counts as a normal GUI launch; any diagnostic flag, even after a PDF
            // path, is expected to exempt the process from the single-instance lock.
            Ok(ShellSystem.SingleInstance.IsCliInvocation(new string[0]) == false
                && ShellSystem.SingleInstance.IsCliInvocation(new[] { "--selftest" }) == true
                && ShellSystem.SingleInstance.IsCliInvocation(new[] { "x.pdf", "--guismoke" }) == true,
                "S2 CLI 豁免判定（H-SYS-005：诊断/自测参数不占单实例）");

            // ---- 3) 跨实例激活（S3 真起子进程占唯一互斥 → 第二实例激活事件送达持有方）----
            string oldTag = Environment.GetEnvironmentVariable("TALROLOR_INSTANCE_TAG");
            // A per-run tag such as "selftest-4321-a1b2c3" keeps this probe's mutex apart from a
            // running copy of the app and from other test runs; it is placed in the environment
            // before the child starts, so the child inherits it.
            string probeTag = "selftest-" + Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Environment.SetEnvironmentVariable("TALROLOR_INSTANCE_TAG", probeTag);
            try
            {
                // The watch file is deleted first so markers from an earlier run cannot make the
                // check pass.
                string watchFile = Path.Combine(tmpDir, "activate-watch.txt");
                if (File.Exists(watchFile)) File.Delete(watchFile);
                string extra = "";
                int code = -1;
                try
                {
                    string exe = Assembly.GetExecutingAssembly().Location;
                    // Starts this same executable in probe mode, passing the tag and watch file
                    // path; the child is expected to hold the instance and write "hold-start" and
                    // then "activated" into the watch file.
                    ProcessStartInfo psi = new ProcessStartInfo(exe, "--instance-probe hold " + probeTag + " 8000 \"" + watchFile + "\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        WorkingDirectory = Path.GetDirectoryName(exe),
                    };
                    using (Process p = Process.Start(psi))
                    {
                        // A fixed wait gives the child time to create the mutex before this
                        // process tries to acquire it; a slow machine could make the later checks
                        // fail.
                        Thread.Sleep(1500);   // 等子进程互斥就绪

                        // 第二实例：同 tag 的 Acquire → 互斥已被持有 → proceed=false（不接管）
                        ShellSystem.SingleInstance.AcquireResult got = ShellSystem.SingleInstance.Acquire();
                        // Because the child already holds the instance, this process must not
                        // proceed and must get no handle; the same `Acquire` call is also what
                        // should deliver the activation the child records.
                        Ok(!got.Proceed && got.Handle == null, "S3 第二实例 Acquire → proceed=false 不接管（互斥已被持有；H-SYS-001）");

                        // Both pipes are drained asynchronously before waiting, so a child that
                        // fills its stdout or stderr buffer cannot block its own exit.
                        Task<string> so = p.StandardOutput.ReadToEndAsync();
                        Task<string> se = p.StandardError.ReadToEndAsync();
                        // After 30 seconds the child is killed and the result is tagged as a
                        // timeout; `ExitCode` is then read from the killed process.
                        if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } extra = "(超时被杀)"; }
                        code = p.ExitCode;
                        // The captured output is only awaited so the read tasks finish; its text
                        // is not used in any check.
                        try { string _x = so.Result; string _y = se.Result; } catch { }
                    }
                }
                catch (Exception e) { extra = "（启动异常 " + e.GetType().Name + "）"; }

                // Both markers must be present, so a child that started holding but never saw the
                // activation still fails.
                bool gotActivated = false, gotHoldStart = false;
                try
                {
                    if (File.Exists(watchFile))
                    {
                        string watch = File.ReadAllText(watchFile, Encoding.UTF8);
                        gotActivated = watch.Contains("activated");
                        gotHoldStart = watch.Contains("hold-start");
                    }
                }
                catch { }
                Ok(code == 0 && gotHoldStart && gotActivated,
                    "S3 持有方跨进程收到激活事件（watch=hold-start+activated，exit=" + code + extra + "；H-SYS-002 唤醒口径）");
            }
            finally { Environment.SetEnvironmentVariable("TALROLOR_INSTANCE_TAG", oldTag); }

            // ---- 4) 文件关联 HKCU（S4 注册语义计划 BuildPlan + 真实写 HKCU + 现场还原）----
            List<FileAssoc.PlanEntry> plan = FileAssoc.BuildPlan();
            // The plan is checked as pure data first: ProgID description, open command, default
            // icon and the `.pdf` `OpenWithProgids` list entry.
            bool hasCmd = false, hasOwp = false, hasDesc = false, hasIcon = false;
            foreach (FileAssoc.PlanEntry pe in plan)
            {
                if (pe.Key == "TelsaTro.Pdf" && pe.Name == "" && pe.Value == "PDF 文档（陈貔貅焊口标注）") hasDesc = true;
                // The quoted "%1" makes the shell pass a double-clicked path containing spaces as
                // a single argument.
                if (pe.Key == "TelsaTro.Pdf\\shell\\open\\command" && pe.Name == "" && (pe.Value ?? "").Contains("\"%1\"")) hasCmd = true;
                // ",0" selects the first icon resource in the referenced file.
                if (pe.Key == "TelsaTro.Pdf\\DefaultIcon" && pe.Name == "" && (pe.Value ?? "").EndsWith(",0")) hasIcon = true;
                if (pe.Key == ".pdf" && pe.Name == "OpenWithProgids" && pe.Multi != null && Array.IndexOf(pe.Multi, "TelsaTro.Pdf") >= 0) hasOwp = true;
            }
            Ok(hasCmd && hasOwp && hasDesc && hasIcon,
                "S4 注册语义计划：ProgID 描述/打开命令含 \"%1\"/DefaultIcon/.pdf OpenWithProgids（与老壳 fileAssociations 效果对齐）");
            List<FileAssoc.PlanEntry> unreg = FileAssoc.BuildUnregisterPlan();
            // Unregistering is expected to delete the ProgID tree and write an empty
            // `OpenWithProgids` list for `.pdf`; the check label is left empty.
            Ok(unreg != null && unreg.Exists(x => x.DeleteTree && x.Key == "TelsaTro.Pdf")
                && unreg.Exists(x => x.Key == ".pdf" && x.Multi != null && x.Multi.Length == 0), "");

            // A non-empty return from `Ensure` counts as success, and the later check expects it
            // to contain the open command.
            string regErr = FileAssoc.Ensure();
            // An empty result together with an `UnauthorizedAccess` error is accepted as an
            // environment without HKCU write access, and the real-registry checks are skipped.
            if (string.IsNullOrEmpty(regErr) && (FileAssoc.LastError ?? "").Contains("UnauthorizedAccess"))
            {
                // 无 HKCU 写权限的环境
                Ok(true, "");
            }
            else
            {
                Ok(!string.IsNullOrEmpty(regErr) && FileAssoc.IsRegistered(), "S4 Ensure 真实注册 .pdf 关联（HKCU ProgID + open 命令）");
                Ok(regErr.Contains("\"%1\""), "S4 open 命令含 \"%1\"（双击关联启动传路径）");
                bool owp = false;
                try
                {
                    // Reads the registry directly instead of trusting `IsRegistered`, confirming
                    // the ProgID is listed as a value name under the current user's `.pdf` key.
                    using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
                    {
                        string[] progs = k == null ? null : k.GetValueNames();
                        if (progs != null) foreach (string p in progs) if (p == "TelsaTro.Pdf") owp = true;
                    }
                }
                catch { }
                Ok(owp, "");
            }
            // Runs in both branches, so the association written by `Ensure` is always removed and
            // the check confirms the removal.
            FileAssoc.Unregister();
            Ok(!FileAssoc.IsRegistered(), "S4 Unregister 注销（现场还原）");

            // ---- 5) 诊断包补齐（S5 DiagPack.Build：version.txt + 脱敏管线复用）----
            string diagLog = Path.Combine(tmpDir, "logs");
            Directory.CreateDirectory(diagLog);
            // The log contains drive-letter paths with a user folder and non-ASCII file names, so
            // the redaction assertions have something to strip; it is written as UTF-8 without a
            // BOM.
            File.WriteAllText(Path.Combine(diagLog, "save-20261123.log"),
                "{\"path\":\"C:\\Users\\secret\\文件.pdf\"}\nD:\\report\\焊口.xlsx ok\n", new UTF8Encoding(false));
            string pdir = Path.Combine(tmpDir, "diag");
            Directory.CreateDirectory(pdir);
            // The zip path is read from the result's "path" key; failure to open it is caught
            // below and reported as one failed check.
            Dictionary<string, object> dr = DiagPack.Build(pdir, diagLog, "3.0.7", null);
            string dpath = S(dr, "path");
            Ok(Truthy(dr, "ok") && File.Exists(dpath), "S5 诊断包生成：" + dpath);
            try
            {
                using (ZipArchive z = ZipFile.OpenRead(dpath))
                {
                    string[] names = z.Entries.Select(x => x.FullName).ToArray();
                    Ok(names.Contains("version.txt") && names.Contains("诊断日志.txt"), "S5 zip 含 version.txt + 诊断日志.txt（日志+版本文件清单）");
                    ZipArchiveEntry logEntry = z.Entries.FirstOrDefault(x => x.FullName == "诊断日志.txt");
                    // The log entry is decoded as UTF-8 to match how the source log was written; a
                    // missing entry yields "", which fails the masking check.
                    string content = logEntry == null ? "" : new StreamReader(logEntry.Open(), Encoding.UTF8).ReadToEnd();
                    Ok(content.Contains("***"), "S5 盘符路径整体打码（***）");
                    Ok(content.Contains("C:\\Users") == false && content.Contains("D:\\report") == false, "S5 脱敏后无原始盘符路径");
                    // Redaction is expected to drop file names and keep only their extensions, so
                    // neither original name may survive.
                    Ok(content.Contains("文件.pdf") == false && content.Contains("焊口.xlsx") == false, "S5 文件名只留扩展名（LOGPACK-1817 双正则同口径）");
                }
            }
            catch (Exception e) { Ok(false, "S5 解包断言异常 " + e.Message); }

            // ---- 6) 更新链路（S6 Check / S7 Download+SHA+Install）：127.0.0.1 fixture 端到端；
            // TALROLOR_UPD_NO_LAUNCH=1 不拉进程 ----
            byte[] payload = new byte[300000];
            // A fixed seed gives the same 300 000-byte payload and therefore the same SHA-256 on
            // every run.
            new Random(42).NextBytes(payload);
            string sha = Hex(System.Security.Cryptography.SHA256.Create().ComputeHash(payload));
            // `svr` is declared before it is constructed so the handler lambda can read
            // `svr.Port`; the lambda runs only when a request arrives, after the assignment.
            MiniHttp svr = null;
            svr = new MiniHttp(path =>
            {
                // Only the version API path returns JSON; every other path, including
                // "/setup.exe", gets the raw payload. The JSON's URL and hash point back at this
                // fixture and this payload.
                if (path.StartsWith("/api/version/get"))
                    return Encoding.UTF8.GetBytes("{\"ok\":true,\"data\":{\"hasNew\":true,\"version\":\"3.0.1\","
                        + "\"url\":\"http://127.0.0.1:" + svr.Port + "/setup.exe\",\"sha256\":\"" + sha + "\","
                        + "\"notes\":\"测试说明\"}}");
                return payload;
            });
            using (svr)
            {
                Dictionary<string, object> chk = UpdateCheck.Check("http://127.0.0.1:" + svr.Port, "3.0.0", 6000);
                Ok(Truthy(chk, "hasNew") && S(chk, "version") == "3.0.1" && S(chk, "url").EndsWith("/setup.exe")
                    && S(chk, "sha256") == sha && S(chk, "notes") == "测试说明",
                    "S6 版本比对 3.0.0→3.0.1 全字段（UPDDATA-1810 data 子对象：hasNew/version/url/sha256/notes）");
                // The second argument permits plain http, which the loopback fixture requires.
                UpdateService svc = new UpdateService(tmpDir, true);
                Dictionary<string, object> dl = svc.Download("http://127.0.0.1:" + svr.Port + "/setup.exe", sha);
                string exePath = S(dl, "path");
                Ok(Truthy(dl, "ok") && File.Exists(exePath), "S7 下载成功（唯一文件名落 updates 目录）");
                string actual = "";
                // The downloaded file is hashed independently so the check does not depend on the
                // service's own verification.
                try { using (System.Security.Cryptography.SHA256 dg = System.Security.Cryptography.SHA256.Create()) actual = Hex(dg.ComputeHash(File.ReadAllBytes(exePath))); }
                catch { }
                Ok(actual == sha, "S7 下载后整文件 SHA-256 一致（UPHASHFILE-20261115）");
                // 没有 SHA-256 → 拒绝
                Dictionary<string, object> noSha = svc.Download("http://127.0.0.1:" + svr.Port + "/setup.exe", "");
                Ok(!Truthy(noSha, "ok") && S(noSha, "error").Contains("SHA-256"), "S7 无 SHA-256 → 拒下（UPD-SHA256ONLY-20261118）");
                // 期望值不符 → 拒绝并删包
                Dictionary<string, object> badSha = svc.Download("http://127.0.0.1:" + svr.Port + "/setup.exe", new string('0', 64));
                int leftover = 0;
                // Exactly one `.exe` must remain: the good package from the first download. The
                // refused empty-hash download and the deleted bad package must leave nothing, so
                // the count assumes the updates directory held no earlier packages.
                try { leftover = Directory.GetFiles(Path.Combine(tmpDir, "updates"), "*.exe").Length; } catch { }
                Ok(!Truthy(badSha, "ok") && S(badSha, "error").Contains("校验失败") && leftover == 1,
                    "S7 校验失败 → 拒绝并删除坏包（updates 目录只剩 1 个合格包）");
                // allowHttp=false 分支：http URL 被拒
                UpdateService httpsSvc = new UpdateService(tmpDir, false);
                Dictionary<string, object> httpDenied = httpsSvc.Download("http://127.0.0.1:" + svr.Port + "/setup.exe", sha);
                Ok(!Truthy(httpDenied, "ok") && S(httpDenied, "error").Contains("https"), "S7 allowHttp=false → 拒 http（自动更新仅 https）");
                // 版本闸门：云端声明 ≠ 本机要装版本 → 拒装
                Ok(UpdateService.VaultVersionMatches("3.0.1")
                    && !UpdateService.VaultVersionMatches("2.9.9") && UpdateService.VaultVersionMatches(""),
                    "S7 版本闸门 VaultVersionMatches（SHELLCHK-190：声明≠3.0.1 拒装，空声明不拦）");
                // Install：下载包 → 生成 ps1/cmd（TALROLOR_UPD_NO_LAUNCH=1 不拉起进程）
                Dictionary<string, object> inst = svc.Download("http://127.0.0.1:" + svr.Port + "/setup.exe", sha);
                string instPath = S(inst, "path");
                string oldNoLaunch = Environment.GetEnvironmentVariable("TALROLOR_UPD_NO_LAUNCH");
                // The flag keeps `Install` from starting the generated script; it is restored in
                // the `finally` even if a check throws.
                Environment.SetEnvironmentVariable("TALROLOR_UPD_NO_LAUNCH", "1");
                try
                {
                    Dictionary<string, object> run = svc.Install(instPath);
                    Ok(Truthy(run, "ok"), "S7 Install 生成自动安装脚本（TALROLOR_UPD_NO_LAUNCH=1 不拉起进程）");
                    string ps1 = Path.Combine(tmpDir, "updates", "apply-update.ps1");
                    string cmd = Path.Combine(tmpDir, "updates", "apply-update.cmd");
                    Ok(File.Exists(ps1) && File.Exists(cmd), "S7 apply-update.ps1/.cmd 落盘（UPD-AUTOINSTALL-1911）");
                    string script = "";
                    try { script = File.ReadAllText(ps1, Encoding.UTF8); } catch { }
                    // The script is only text-checked for the lock marker, the process name, the
                    // silent switch and an elevation retry; it is never executed.
                    Ok(script.Contains(".updating") && script.Contains("TelsaTro") && script.Contains("/SILENT") && script.Contains("RunAs"),
                        "S7 ps1 含 .updating 标记/杀 TelsaTro 进程/静默参数/提权重试（UPDLOCK/UPD-HARDEN 口径）");
                    // 安装包一次性：二次安装拒绝
                    Dictionary<string, object> dup = svc.Install(instPath);
                    Ok(!Truthy(dup, "ok"), "S7 安装包一次性（校验通过即作废，二次安装拒绝）");
                }
                finally { Environment.SetEnvironmentVariable("TALROLOR_UPD_NO_LAUNCH", oldNoLaunch); }
            }

            // ---- 7) 托盘菜单文字（S8 只测菜单定义纯数据 + 图标构建，不弹框）----
            bool menuOk = Array.Exists(TrayIcon.MenuTexts, t => t == "显示主窗口")
                && Array.Exists(TrayIcon.MenuTexts, t => t == "检查更新")
                && Array.Exists(TrayIcon.MenuTexts, t => t == "退出");
            Ok(menuOk, "");
            try
            {
                // The icon is built in memory and disposed after its size is checked; any
                // exception while building it becomes a failed check.
                using (System.Drawing.Icon ic = TrayIcon.BuildTrayIcon())
                    Ok(ic.Width == 32 && ic.Height == 32, "S8 托盘图标 32×32 运行时绘制");
            }
            catch (Exception e) { Ok(false, "S8 托盘图标构建异常 " + e.Message); }

            // ---- 8) 命令行参数（S9 PdfOpenArgs：裸路径 + --open 解析，去重/存在性过滤）----
            string pa = Path.Combine(tmpDir, "甲.pdf"), pb = Path.Combine(tmpDir, "乙.pdf");
            File.WriteAllBytes(pa, new byte[] { 1 });
            File.WriteAllBytes(pb, new byte[] { 1 });
            // Trace: the bare `pa` is kept, `pb` is taken after "--open", "--selftest" is skipped,
            // the second `pa` is a duplicate, the missing file is dropped and the trailing
            // "--open" has no value and must not read past the array, leaving exactly 2 full
            // paths.
            List<string> pargs = ShellSystem.PdfOpenArgs(new[] { pa, "--open", pb, "--selftest", pa, Path.Combine(tmpDir, "缺失.pdf"), "--open" });
            Ok(pargs.Count == 2 && pargs.Contains(Path.GetFullPath(pa)) && pargs.Contains(Path.GetFullPath(pb)),
                "S9 裸路径+--open 解析（去重/不存在剔除/防 --open 越界）");

            // The summary line reports the number of failed checks, not the number of sections.
            line("  [14] " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
            return fails == 0;
        }

        /// <summary>本机 127.0.0.1 HTTP fixture（随机端口，Dispose 关停；GET 路由由回调决定正文）。</summary>
        private sealed class MiniHttp : IDisposable
        {
            /// <summary>
            /// The listener is bound to loopback port 0 so the OS picks a free port; `Port` reads
            /// the actual port back after `Start`.
            /// </summary>
            private readonly TcpListener l;
            private readonly Func<string, byte[]> handler;
            /// <summary>
            /// Volatile, so the accept loop on its own thread sees the stop request set by
            /// `Dispose`.
            /// </summary>
            private volatile bool stop;

            public int Port { get { return ((IPEndPoint)l.LocalEndpoint).Port; } }

            public MiniHttp(Func<string, byte[]> handler)
            {
                l = new TcpListener(IPAddress.Loopback, 0);
                this.handler = handler;
                l.Start();
                // A background thread, so an accept blocked in `AcceptTcpClient` cannot keep the
                // process alive.
                new Thread(Loop) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Once `Dispose` stops the listener, the blocked accept throws and the loop returns;
            /// that exception is the real exit path, since the flag is only checked between
            /// accepts.
            /// </summary>
            private void Loop()
            {
                while (!stop)
                {
                    TcpClient c = null;
                    try { c = l.AcceptTcpClient(); }
                    catch { return; }
                    // Each connection is served on the thread pool, so a slow client does not hold
                    // up the next accept.
                    ThreadPool.QueueUserWorkItem(_ => Serve(c));
                }
            }

            private void Serve(TcpClient c)
            {
                try
                {
                    using (c)
                    {
                        NetworkStream s = c.GetStream();
                        List<byte> req = new List<byte>();
                        int b;
                        // Reads one byte at a time until the blank line that ends the headers (CR
                        // LF CR LF) or 64 KiB, whichever comes first; any request body is never
                        // read.
                        while ((b = s.ReadByte()) != -1 && req.Count < 65536)
                        {
                            req.Add((byte)b);
                            if (req.Count >= 4 && req[req.Count - 4] == 13 && req[req.Count - 3] == 10 && req[req.Count - 2] == 13 && req[req.Count - 1] == 10) break;
                        }
                        string reqLine = Encoding.ASCII.GetString(req.ToArray());
                        string path = "/";
                        // The path is the request line's second token, e.g. "GET /setup.exe
                        // HTTP/1.1" → "/setup.exe", query string included; without a match it
                        // stays "/", which the test handler answers with the payload.
                        Match mt = Regex.Match(reqLine, @"^(\S+)\s+(\S+)");
                        if (mt.Success) path = mt.Groups[2].Value;
                        byte[] body = handler(path);
                        // Every response is a 200 with an exact `Content-Length` and `Connection:
                        // close`, so the client reads the whole body and no connection is reused.
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        s.Write(head, 0, head.Length);
                        if (body.Length > 0) s.Write(body, 0, body.Length);
                        s.Flush();
                    }
                }
                catch { }
            }

            /// <summary>
            /// Stopping the listener ends the accept loop; connections already being served on the
            /// thread pool still run to completion.
            /// </summary>
            public void Dispose()
            {
                stop = true;
                try { l.Stop(); } catch { }
            }
        }
    }
}
