// 2026 波5：WAVE5（R29–R34）+ 不部署红线 R35 + 对拍 R7 + 红线终探 R4 + GUI 冒烟。
// 派生子进程一律回到本 exe 的 --theme-check / --guismoke 分支执行。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelsaTro.AppCore;
using TelsaTro.AppUi;
using TelsaTro.TalrolorClients;

namespace TelsaTro
{
    /// <summary>
    /// Runs a fixed sequence of headless self-checks against the case folder under the workspace
    /// root and reports each assertion as an indented [OK] or [FAIL] line through the sink given to
    /// Run. Run stores the sink, the paths and a failure counter in static fields, then calls each
    /// check through Guard, so an exception in one check is logged as a failure and the remaining
    /// checks still run. Each check snapshots the counter on entry and prints PASS only if no
    /// failure was added since, so the checks share state and must run one at a time. Checks that
    /// need a fresh process relaunch this same executable with --theme-check or --guismoke and
    /// judge its exit code, its stdout or a log file. Environment variables and the application
    /// shutdown mode changed along the way are put back in finally blocks.
    /// </summary>
    public static class Wave5Selftest
    {
        /// <summary>
        /// Folder name under .tang\cases, used to locate the case folder when TALROLOR_CASE_DIR is
        /// unset or does not name an existing directory.
        /// </summary>
        const string CaseId = "20261122-前端原生全量重写";
        /// <summary>
        /// Output sink set by Run; L forwards every message to it, so calling any check before Run
        /// has set it throws a NullReferenceException.
        /// </summary>
        static Action<string> line;
        /// <summary>
        /// Running failure count, reset to zero by Run. Each check compares it with the value it
        /// had on entry to decide its own PASS or FAIL, and Run returns true only if it is still
        /// zero after every check.
        /// </summary>
        static int fails;
        /// <summary>
        /// Roots for every path built below: caseDir stays null until Run finds an existing case
        /// folder, and VerifyDir and MatDir are both derived from it.
        /// </summary>
        static string wsRoot, caseDir, tmpDir;
        /// <summary>
        /// MaxJsonLength is raised to Int32.MaxValue so that large payloads are not rejected by the
        /// serializer's default length limit.
        /// </summary>
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

        static void L(string s) { line(s); }
        /// <summary>
        /// Records one assertion: it prints the text with an [OK] or [FAIL] marker and increments
        /// the shared count only on failure, so a check's verdict depends only on how far fails
        /// moved.
        /// </summary>
        static void Ok(bool cond, string what)
        {
            L("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        /// <summary>
        /// OCR client that forwards every call to the plain mock but sleeps 4 ms before each
        /// request, so that a large batch runs long enough for R30 to cancel it while pages are
        /// still pending.
        /// </summary>
        sealed class SlowMockOcr : IMatOcrClient
        {
            readonly MatOcrMockClient inner = new MatOcrMockClient();
            public string LastError { get { return inner.LastError; } }
            /// <summary>
            /// A distinct backend name, so anything that reports the backend shows the slow mock
            /// rather than the plain one.
            /// </summary>
            public string Backend { get { return "mock-slow"; } }
            public bool Available { get { return true; } }
            public string Ready { get { return inner.Ready; } }
            public Dictionary<string, object> Request(string kind, Dictionary<string, object> arg)
            {
                Thread.Sleep(4);
                return inner.Request(kind, arg);
            }
            public void Dispose() { inner.Dispose(); }
        }

        // 模拟真 pdfcore 的保存闸门拒绝：open/stat 正常，save 返 ok=false rc=-97 reason=license。
        sealed class DenyRealCoreStub : IPdfCoreClient
        {
            public string LastError { get { return ""; } }
            /// <summary>
            /// Reports the backend as "real"; R33 then checks that the save result keeps
            /// backend=real and a mode not ending in -mock, which shows no fallback to the mock
            /// core.
            /// </summary>
            public string Backend { get { return "real"; } }
            public bool Available { get { return true; } }
            public Dictionary<string, object> Ping() { return new Dictionary<string, object> { { "ok", true } }; }
            /// <summary>
            /// Opening always succeeds with 3 pages; size is the current file length, or 0 when the
            /// file does not exist, and baseLen is ignored.
            /// </summary>
            public Dictionary<string, object> Open(string file, long baseLen = 0L)
            {
                return new Dictionary<string, object> { { "ok", true }, { "pages", 3 }, { "size", File.Exists(file) ? new FileInfo(file).Length : 0L } };
            }
            public Dictionary<string, object> Stat()
            {
                return new Dictionary<string, object> { { "ok", true }, { "size", 0 }, { "pages", 3 }, { "dirty", false } };
            }
            /// <summary>
            /// Both save entry points return the same denial, so whichever one SaveService picks,
            /// the result is ok=false, rc=-97 and reason license.
            /// </summary>
            public Dictionary<string, object> Save(string jsonFile, string outPath, string mode) { return Deny(); }
            public Dictionary<string, object> SaveAppend(string jsonFile, string outPath) { return Deny(); }
            /// <summary>
            /// The license query also reports failure with reason no-license, consistent with the
            /// denial returned by the save calls.
            /// </summary>
            public Dictionary<string, object> LicStatus()
            {
                return new Dictionary<string, object> { { "ok", false }, { "reason", "no-license" } };
            }
            public Dictionary<string, object> Close() { return new Dictionary<string, object> { { "ok", true } }; }
            public void Dispose() { }
            /// <summary>
            /// Builds a new dictionary on every call, so a caller that changes one result cannot
            /// affect later denials; detail and error carry the same message text.
            /// </summary>
            static Dictionary<string, object> Deny()
            {
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "rc", -97 },
                    { "reason", "license" },
                    { "lic", "no-license" },
                    { "detail", "授权校验未通过（当前账号无导出权限）" },
                    { "error", "授权校验未通过（当前账号无导出权限）" }
                };
            }
        }

        /// <summary>line = 行级输出；tmp = talrolor-selftest-tmp；ws = 工作区根（定位案卷\_verify\波5）。全程 headless。</summary>
        public static bool Run(Action<string> lineSink, string tmp, string ws)
        {
            // Shared state is reset on every call, so Run can be invoked more than once in one
            // process without counts or paths carrying over.
            line = lineSink; fails = 0;
            wsRoot = ws; tmpDir = tmp; caseDir = null;
            if (!string.IsNullOrEmpty(wsRoot))
            {
                // TALROLOR_CASE_DIR overrides the case folder only when it names an existing
                // directory; otherwise the folder under the workspace is tried, and caseDir stays
                // null if that is missing too, which makes Run fail fast below.
                string env = Environment.GetEnvironmentVariable("TALROLOR_CASE_DIR");
                caseDir = !string.IsNullOrEmpty(env) && Directory.Exists(env)
                    ? env : Path.Combine(wsRoot, ".tang", "cases", CaseId);
                if (!Directory.Exists(caseDir)) caseDir = null;
            }
            // The previous value is kept so the finally block can restore it exactly, including
            // removing the variable again when it was unset before.
            string oldHeadless = Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS");
            Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
            // Application.Current is null when no WPF Application object exists; in that case
            // every shutdown-mode change below is skipped.
            Application app = Application.Current;
            ShutdownMode oldSm = app != null ? app.ShutdownMode : ShutdownMode.OnLastWindowClose;
            try
            {
                // OnExplicitShutdown keeps the application alive when the test windows opened by
                // R32 and the GUI smoke close; under OnLastWindowClose, closing the last window
                // would shut the application down in the middle of the run.
                if (app != null) app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                L("[8] WAVE5（R29–R35）");
                // A missing workspace root, case folder or temp folder aborts before any check,
                // counted as a single failure.
                if (string.IsNullOrEmpty(wsRoot) || caseDir == null || string.IsNullOrEmpty(tmpDir))
                {
                    L("  [FAIL] 工作区根/案卷目录/临时目录定位失败（ws=" + (wsRoot ?? "?") + " case=" + (caseDir ?? "?") + " tmp=" + (tmpDir ?? "?") + "）");
                    fails++;
                    L("  WAVE5 FAIL（定位失败）");
                    return false;
                }
                // Checks run in this fixed order; the GUI smoke runs before R34 and starts its own
                // child process at its end.
                Guard("R29", R29PageJump);
                Guard("R30", R30CancelChain);
                Guard("R31", R31ThemeMemory);
                Guard("R32", R32Bindings);
                Guard("R33", R33AuthUpdateDiag);
                Guard("GUI 冒烟", GuiSmoke);                // 子进程闭环
                Guard("R34", R34Perf);
                Guard("R35", R35ZeroIntrusion);
                Guard("R7", R7TorvoFenTests);
                Guard("R4", R4BaselineHash);
                L(fails == 0 ? "  WAVE5 PASS" : "  WAVE5 FAIL：" + fails + " 项");
                return fails == 0;
            }
            finally
            {
                // Restoring is wrapped in try so that an exception here cannot replace the result
                // that Run is returning.
                try { if (app != null) app.ShutdownMode = oldSm; } catch { }
                if (oldHeadless == null) Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", null);
                else Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", oldHeadless);
            }
        }

        /// <summary>
        /// Turns an exception thrown by a check into one logged failure with the full exception
        /// text, so the following checks still run; failures the check recorded before throwing
        /// stay counted.
        /// </summary>
        static void Guard(string name, Action body)
        {
            try { body(); }
            catch (Exception e) { L("  [FAIL] " + name + " 段异常: " + e); fails++; }
        }

        // ------------- R29 页面跳转防回归 -------------
        static string VerifyDir { get { return Path.Combine(caseDir, "_verify", "波5"); } }
        /// <summary>
        /// Source PDFs 019.pdf and 102.pdf are read from this folder; the checks that open a window
        /// or save work on copies made in tmpDir.
        /// </summary>
        static string MatDir { get { return Path.Combine(caseDir, "素材"); } }

        /// <summary>
        /// Reads a flag from a result dictionary: a null dictionary or missing key gives false, a
        /// bool is used as it is, anything else goes through Convert.ToInt32, so 1 is true, 0 and
        /// null are false, and a non-numeric string throws.
        /// </summary>
        static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            object v = d[k];
            if (v is bool) return (bool)v;
            return Convert.ToInt32(v) != 0;
        }

        /// <summary>
        /// Waits about ms milliseconds while still processing the WPF message queue: a nested
        /// dispatcher frame is pushed and the timer ends it on its first tick, so rendering,
        /// bindings and posted work run during the wait. It must be called on a thread that owns a
        /// dispatcher.
        /// </summary>
        static void Pump(int ms)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            timer.Tick += (s, e) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Trailing CR and LF are trimmed first so a final newline does not produce an empty last
        /// line; for "a\r\nb\r\n" the result is "b", and null or empty input gives an empty string.
        /// </summary>
        static string LastLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.TrimEnd('\r', '\n');
            int i = s.LastIndexOf('\n');
            return i >= 0 ? s.Substring(i + 1) : s;
        }

        /// <summary>
        /// Folder handed to ClientFactory for the kernel binaries; R33 builds the same path again
        /// to look for pdfcore.exe.
        /// </summary>
        static string KernelBinDir { get { return Path.Combine(wsRoot, "weld-project", "bin"); } }

        /// <summary>
        /// Opens 019, samples the current page ten times 200 ms apart (about 2 s) expecting page 1
        /// every time, then checks next, previous, go-to and out-of-range go-to. It relies on the
        /// document having at least two pages, since nextOk expects page 2.
        /// </summary>
        static void R29PageJump()
        {
            // Snapshot of the failure count; this check passes only if none of the Ok calls below
            // adds to it.
            int before = fails;
            L("  R29 页面跳转防回归（打开 019 → 2s 内当前页序列无自发跳转；翻页/跳页后当前页=目标页）");
            using (ClientFactory f = new ClientFactory(KernelBinDir))
            {
                string pdf = Path.Combine(MatDir, "019.pdf");
                PdfDocument doc = PdfDocument.Open(f.Annot, pdf);
                Ok(doc.Opened, "打开 019（backend=" + f.Annot.Backend + "，pages=" + doc.PageCount + "）");
                // Without an opened document the page checks mean nothing, so the check stops
                // after the single recorded failure.
                if (!doc.Opened) { L("  R29 FAIL"); return; }
                List<int> seq = new List<int>();
                // Pumping between samples lets deferred view work run, so a page change queued
                // after opening would show up in the recorded sequence.
                for (int i = 0; i < 10; i++) { seq.Add(doc.View.CurrentPage); Pump(200); }
                bool stable = seq.All(p => p == 1);
                Ok(stable, "打开后 2s 当前页序列=[" + String.Join(",", seq) + "]（无自发跳转）");
                // 翻页 / 跳页
                int total = doc.PageCount;
                doc.View.NextPage();
                bool nextOk = doc.View.CurrentPage == 2;
                doc.View.PrevPage();
                bool prevOk = doc.View.CurrentPage == 1;
                // The go-to target is 5 capped by the page count; a 3-page document gives target
                // 3, which then equals the clamp target as well.
                int target = Math.Min(5, total);
                doc.View.GotoPage(target);
                bool gotoOk = doc.View.CurrentPage == target;
                // 999 is beyond the page count of the test material, so the view is expected to
                // clamp to the last page rather than reject the request or wrap around.
                doc.View.GotoPage(999);
                bool clampOk = doc.View.CurrentPage == total;
                Ok(nextOk && prevOk && gotoOk && clampOk,
                    "翻页/跳页：NextPage→2、PrevPage→1、GotoPage(" + target + ")→" + target + "、GotoPage(999)→" + total + "（钳制）");
                // The document is disposed while the factory that created its client is still
                // alive, before the using block disposes the factory.
                doc.Dispose();
            }
            // This customer line is printed only when the check added no failures; the PASS or
            // FAIL verdict line follows in both cases.
            if (fails == before) L("  CUSTOMER-3 PASS（R29 页面跳转 1/3）");
            L("  R29 " + (fails == before ? "PASS" : "FAIL"));
        }

        // ------------- R30 取消链路（队列级：已派发页被跳过，任务数归零）------------
        static void R30CancelChain()
        {
            int before = fails;
            L("  R30 智能读取取消链路（启动识别→取消→CancellationToken 触发、任务数归零、UI 事件循环 5s 内恢复）");
            using (SlowMockOcr ocr = new SlowMockOcr())
            {
                // The session wraps the slow mock and gets an empty options dictionary.
                RecognitionSession session = new RecognitionSession(ocr, new Dictionary<string, object>());
                CancellationTokenSource cts = new CancellationTokenSource();
                // 3000 pages at 4 ms each is 12 s of serial work, far longer than the 150 ms
                // pumped before cancelling, so cancellation lands while most pages are still
                // pending.
                List<int> pages = Enumerable.Range(1, 3000).ToList(); // mock 每页 4ms
                BatchReport report = null;
                string pdf = Path.Combine(MatDir, "019.pdf");
                Stopwatch sw = Stopwatch.StartNew();
                // BatchRun runs on a pool thread so this thread can keep pumping the dispatcher;
                // the lambda also stores the report in a local so it can be read without going
                // through task.Result.
                Task<BatchReport> task = Task.Run(() => report = session.BatchRun(pdf, pages, null, null, 8, null, cts.Token, null));
                Pump(150);
                cts.Cancel(); // UI 侧取消入口 = CTS.Cancel
                // Read right after Cancel, so it only confirms the token flipped; whether the
                // batch reacted is judged by the polling loop below.
                bool tokenCancelled = cts.Token.IsCancellationRequested;
                int maxInflight = 0; bool zeroed = false;
                // Polls up to 50 times with 100 ms pumps (about 5 s), tracking the peak Inflight
                // value and stopping as soon as Inflight is 0 and the task has completed.
                for (int i = 0; i < 50; i++)
                {
                    maxInflight = Math.Max(maxInflight, session.Inflight);
                    if (session.Inflight == 0 && task.IsCompleted) { zeroed = true; break; }
                    Pump(100);
                }
                sw.Stop();
                // This wait, capped at 10 s, happens after the stopwatch stopped, so it is not
                // counted in the 5 s recovery figure.
                task.Wait(10000);
                Ok(tokenCancelled, "CancellationToken 已触发（取消入口=CTS.Cancel，与 MatOcrSession.schedule 监听同源）");
                Ok(zeroed, "任务数归零（Inflight=0 且批量任务完成；峰值并发=" + maxInflight + "，5s 内完成）");
                Ok(sw.ElapsedMilliseconds < 5000, "UI 事件循环 5s 内恢复（取消→归零全程 " + sw.ElapsedMilliseconds + "ms）");
                // When no report came back the message shows 0 processed and -1 failed.
                Ok(report != null, "批量报告返回（已处理 " + (report != null ? report.Results.Count : 0) + "/" + pages.Count + "，失败 " + (report != null ? report.Failed : -1) + "）");
                // Results.Count lower than Total shows how many queued pages were skipped after
                // the cancel.
                if (report != null) L("  （记录）取消时点已派发未执行页被跳过（报告 Total=" + report.Total + " 实际处理=" + report.Results.Count + "）");
            }
            if (fails == before) L("  CUSTOMER-3 PASS（R30 智能读取 2/3）");
            L("  R30 " + (fails == before ? "PASS" : "FAIL"));
        }

        // ------------- R31 深色记忆（写盘 → 子进程重启读回；零污染用户配置目录）------------
        static void R31ThemeMemory()
        {
            int before = fails;
            L("  R31 深色记忆（切深色→写设置→派生 --theme-check 子进程重启语义读盘→THEME=dark）");
            string oldDir = Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR");
            // Settings are written to a private folder under tmpDir so the user's real settings
            // folder is not touched; the child process is pointed at the same folder.
            string spDir = Path.Combine(tmpDir, "w5-settings");
            try
            {
                Directory.CreateDirectory(spDir);
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", spDir);
                ThemeState.Current = "dark";
                // ThemeState.Save returns the written path or null; the content test looks for the
                // compact fragment "theme":"dark", so output with spaces around the colon would
                // not match.
                string saved = ThemeState.Save();
                bool writeOk = saved != null && File.Exists(saved);
                string content = writeOk ? File.ReadAllText(saved, Encoding.UTF8) : "";
                Ok(writeOk && content.Contains("\"theme\":\"dark\""),
                    "设置文件写盘含 theme=dark：" + saved + "（镜像=" + ThemeState.Mirrored + "）");
                // %APPDATA% 直写探针（成功或被拒均只记录结论）
                try
                {
                    // Unlike the rest of R31, this probe writes through SettingsStore into the
                    // real ApplicationData folder rather than into spDir.
                    SettingsStore s = new SettingsStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "soltarex-native-ui"));
                    s.Set("w5-probe", "x"); s.Save();
                    L("  [记录] %APPDATA%\\soltarex-native-ui 直写成功（本会话环境可写，无需镜像）");
                }
                catch (Exception pe)
                {
                    L("  [记录] %APPDATA% 直写被拒（" + pe.GetType().Name + "）→ 沿用波2/3 镜像策略；真机直写随 R36 抽验");
                }
                // The child is this same executable started with --theme-check, and the check
                // expects its stdout to begin with THEME= followed by the theme just saved.
                string exe = Assembly.GetExecutingAssembly().Location;
                ProcessStartInfo psi = new ProcessStartInfo(exe, "--theme-check")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                };
                psi.EnvironmentVariables["TALROLOR_UI_SETTINGS_DIR"] = spDir; // 子进程同读同目录
                string stdout = ""; int code = -1;
                // Standard error is drained asynchronously while standard output is read to the
                // end, so a child that writes a lot to stderr cannot stall on a full pipe while
                // this side waits on stdout.
                using (Process p = Process.Start(psi))
                {
                    p.BeginErrorReadLine();
                    stdout = p.StandardOutput.ReadToEnd();
                    // ReadToEnd returns only once the child closes stdout, so this 60 s wait
                    // normally returns at once; ExitCode is read afterwards.
                    p.WaitForExit(60000);
                    code = p.ExitCode;
                }
                Ok(code == 0 && stdout.Trim().StartsWith("THEME=dark"),
                    "--theme-check 子进程 exit=" + code + " 输出=" + stdout.Trim().Replace("\r", "").Replace("\n", " ⏎ ") + "（重启后主题=深色）");
                // 反向再核一次 light（写盘-读回双向）
                ThemeState.Current = "light"; ThemeState.Save();
                using (Process p2 = Process.Start(psi))
                {
                    stdout = p2.StandardOutput.ReadToEnd();
                    p2.WaitForExit(60000);
                    code = p2.ExitCode;
                }
                Ok(code == 0 && stdout.Trim().StartsWith("THEME=light"),
                    "浅色写盘后重启读回 THEME=light（exit=" + code + "）");
            }
            finally
            {
                // The settings variable is restored, or removed if it was unset, even when a child
                // process or assertion threw.
                if (oldDir == null) Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", null);
                else Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", oldDir);
            }
            if (fails == before) L("  CUSTOMER-3 PASS（R31 深色记忆 3/3）");
            L("  R31 " + (fails == before ? "PASS" : "FAIL"));
        }

        // ------------- R32 主题/快捷键/右键菜单/侧边栏 行为绑定（FAIL-WAVE3-NONBEHAVIORAL）-------------
        static void R32Bindings()
        {
            int before = fails;
            L("  R32 主题/快捷键/右键菜单/侧边栏（绑定表全命中：invoke→日志记录）");
            string src = Path.Combine(MatDir, "019.pdf");
            // Works on a copy in tmpDir so actions run through the window cannot change the source
            // PDF; a copy failure is ignored here and shows up as the v != null assertion failing.
            string copy = Path.Combine(tmpDir, "019-w5-r32.pdf");
            try { File.Copy(src, copy, true); } catch {}
            Application app = Application.Current;
            ShutdownMode oldSm = app != null ? app.ShutdownMode : ShutdownMode.OnLastWindowClose;
            if (app != null) app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                // The window is shown far off-screen at -32000 and kept out of the taskbar, so
                // real layout and event handling run without it appearing to the user.
                TelsaTro.AppUi.MainWindow win = new TelsaTro.AppUi.MainWindow();
                win.ShowInTaskbar = false;
                win.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                win.Left = -32000; win.Top = -32000;
                win.Show();
                win.OpenDocument(copy);
                // 1.5 s of pumping gives the window time to finish opening and rendering the
                // document before ActiveView is read.
                Pump(1500);
                PdfTabView v = win.ActiveView;
                Ok(v != null, "打开 019 副本（绑定表执行载体）");
                // The command log is cleared so the counts below only see commands invoked by this
                // check.
                CommandLog.Clear();
                // 快捷键绑定表全量：每条 invoke → 日志记录
                int hit = 0; List<string> miss = new List<string>();
                // Every shortcut id is invoked once and counts as a hit when the log holds at
                // least one entry under that id; misses are collected by id for the message.
                foreach (ShortcutDef d in ShortcutTable.All)
                {
                    win.InvokeShortcutById(d.Id);
                    if (CommandLog.Count(d.Id) >= 1) hit++; else miss.Add(d.Id);
                }
                Ok(hit == ShortcutTable.All.Length, "绑定表全命中 " + hit + "/" + ShortcutTable.All.Length + "（invoke→日志；" + (miss.Count > 0 ? "缺 " + String.Join(",", miss) : "无缺失") + "）");
                L("  （记录）绑定表数量=" + ShortcutTable.All.Length + "，与 05 清单一致；Ctrl+滚轮缩放为滚轮手势（老版 L30514-30522），不占键位");
                // 右键菜单：标签头菜单首项 + 画布右键取消
                bool tabCtx = false;
                MenuItem firstItem = null;
                // Uses the last tab, the one just opened, and expects its header to be a DockPanel
                // with a context menu; any other shape leaves tabCtx false.
                if (win.Tabs.Items.Count > 0)
                {
                    TabItem t = win.Tabs.Items[win.Tabs.Items.Count - 1] as TabItem;
                    DockPanel head = t != null ? t.Header as DockPanel : null;
                    if (head != null && head.ContextMenu != null && head.ContextMenu.Items.Count > 0)
                    {
                        firstItem = head.ContextMenu.Items[0] as MenuItem;
                        if (firstItem != null)
                        {
                            // Raising ClickEvent directly runs the item's click handlers without
                            // opening the menu; exactly one show-in-folder entry is required, so
                            // logging it twice also fails.
                            firstItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                            tabCtx = CommandLog.Count("ctxmenu:show-in-folder") == 1;
                        }
                    }
                }
                bool canvCtx = false;
                if (v != null)
                {
                    // Triggers the right-click cancel path on the view's annotation layer, which
                    // must log exactly one cancel-mode entry.
                    v.Annos.CancelViaRightClick();
                    canvCtx = CommandLog.Count("ctxmenu:cancel-mode") == 1;
                }
                Ok(tabCtx && canvCtx, "右键菜单 2/2 触发命令（标签页=" + (tabCtx ? "ok" : "fail") + " 画布=" + (canvCtx ? "ok" : "fail") + "）");
                // 侧边栏按钮：遍历触发
                win.SideTabs.SelectedItem = null;
                foreach (TabItem ti in win.SideTabs.Items) win.SideTabs.SelectedItem = ti;
                win.ToggleSidePanel();
                List<string> missSb = new List<string>();
                foreach (string tag in ShortcutTable.Sidebar)
                    if (CommandLog.Count("sidebar:" + tag) == 0) missSb.Add(tag);
                Ok(missSb.Count == 0, "侧边栏按钮 " + ShortcutTable.Sidebar.Length + "/" + ShortcutTable.Sidebar.Length + " 触发命令（" + (missSb.Count > 0 ? "缺 " + String.Join(",", missSb) : "全命中") + "）");
                // 切主题往返
                string t0 = win.CurrentTheme;
                win.ToggleTheme();
                bool flipped = win.CurrentTheme != t0 && win.CurrentTheme == (t0 == "dark" ? "light" : "dark");
                win.ToggleTheme();
                flipped = flipped && win.CurrentTheme == t0;
                Ok(flipped, "主题切换往返（" + t0 + " → 另一主题 → 还原；按钮双态随 SyncThemeBtn）");
                // Pumping before and after Close lets pending UI work and window teardown finish
                // before the shutdown mode is restored.
                Pump(800);
                win.Close();
                Pump(1200);
            }
            finally { if (app != null) app.ShutdownMode = oldSm; }
            L("  R32 " + (fails == before ? "PASS" : "FAIL"));
        }

        // ------------- R33 授权弹窗 / 更新检测 / 诊断包（授权拒绝路径）-------------
        static void R33AuthUpdateDiag()
        {
            int before = fails;
            L("  R33 授权弹窗/更新检测/诊断包（mockcore 授权拒绝→弹窗模型+窗口存在性；SaveGate 真机口径拒绝不落盘；断网更新「断网」；诊断包 zip 清单）");
            // ① SaveService 接 mockcore → 授权拒绝经 AuthDenied 回调 → 弹窗模型覆盖
            string oldDeny = Environment.GetEnvironmentVariable("TALROLOR_MOCK_AUTH_DENY");
            try
            {
                // TALROLOR_MOCK_AUTH_DENY=1 makes the mock core deny saves for this block only;
                // the variable is restored in finally before the stub and real-core probes run.
                Environment.SetEnvironmentVariable("TALROLOR_MOCK_AUTH_DENY", "1");
                string mpdf = Path.Combine(tmpDir, "w5-auth.pdf");
                File.WriteAllBytes(mpdf, new byte[] { 0x25, 0x50, 0x44, 0x46 }); // %PDF
                // One weld annotation on page 1 gives the save something to write; PageCount is
                // set to 3.
                AnnotationSession sess = new AnnotationSession { PageCount = 3 };
                sess.AddWeld(1, 50, 50, 120, 80, null, null);
                SaveService svc = new SaveService();
                bool denied = false; Dictionary<string, object> deniedRes = null;
                // The handler keeps the denial result so the dialog test below can build from what
                // the callback actually received.
                svc.AuthDenied += (r) => { denied = true; deniedRes = r; };
                Dictionary<string, object> res = svc.Save(new PdfCoreMockClient(), mpdf, sess, 0L, tmpDir);
                // res["backend"] is indexed directly, so a result without that key throws and
                // Guard records the whole R33 section as one failure, skipping the assertions
                // after it.
                Ok(!Truthy(res, "ok") && res.ContainsKey("rc") && Convert.ToInt32(res["rc"]) == -97,
                    "mockcore 授权拒绝：保存 ok=false 且 rc=-97（backend=" + Convert.ToString(res["backend"]) + "）");
                Ok(denied && deniedRes != null, "AuthDenied 回调触发（弹窗路径接入点）");
                // AuthNoticeModel.Build maps a reason code and a detail string to dialog text; the
                // expected bodies are compared exactly, except the generic branch, which only
                // needs the prefix.
                var m1 = AuthNoticeModel.Build("clock-tampered", "授权校验未通过（clock-tampered）");
                var m2 = AuthNoticeModel.Build("no-feature", "");
                var m3 = AuthNoticeModel.Build("no-license", "当前账号无标注编辑权限");
                Ok(Convert.ToString(m1["body"]) == "保存需要联网校验授权：请检查网络/系统时间后重试；已登录状态保留，不需要重新登录",
                    "文案①时钟篡改/离线分支与老版一致");
                // Both the offline and network reasons must reduce the body to the single word 断网,
                // whatever detail is passed.
                Ok(Convert.ToString(AuthNoticeModel.Build("offline", "授权校验未通过（offline）")["body"]) == "断网",
                    "文案①b 内核 offline（真断网）→ 弹窗正文只显示「断网」（OFFLINE-MSG-300）");
                Ok(Convert.ToString(AuthNoticeModel.Build("network", "")["body"]) == "断网",
                    "文案①c 内核 network（真断网）→ 弹窗正文只显示「断网」（OFFLINE-MSG-300）");
                Ok(Convert.ToString(m2["body"]) == "当前授权未包含「标注」功能，请联系作者开通后再保存",
                    "文案②no-feature 分支与老版一致");
                Ok(Convert.ToString(m3["body"]).StartsWith("保存被拒绝："),
                    "文案③通用分支与老版一致（" + Convert.ToString(m3["body"]) + "）");
                // Falls back to the raw save result when the callback did not fire; the dialog
                // must be titled 授权提示 and its body must contain 联网校验授权.
                AuthNoticeDialog dlg = AuthNoticeDialog.FromRes(deniedRes ?? res);
                bool winOk = dlg != null && dlg.Title == "授权提示" && dlg.Body.Text.Contains("联网校验授权");
                Ok(winOk, "授权弹窗窗口存在性：Title=" + (dlg != null ? dlg.Title : "?") + " 正文=" + (dlg != null ? dlg.Body.Text : "?"));
            }
            finally
            {
                if (oldDeny == null) Environment.SetEnvironmentVariable("TALROLOR_MOCK_AUTH_DENY", null);
                else Environment.SetEnvironmentVariable("TALROLOR_MOCK_AUTH_DENY", oldDeny);
            }
            // ①-append · 保存闸门拒绝原子性探针
            // SaveGate 真机口径拒绝 → 桩消息体 ok=false rc=-97 → SaveService 返 rc=-97；原文件不落盘（前后哈希一致）
            {
                // The file is rewritten on every run, so gateBefore always holds this exact
                // content rather than leftovers from an earlier run.
                string gpdf = Path.Combine(tmpDir, "w5-gate.pdf");
                File.WriteAllBytes(gpdf, Encoding.ASCII.GetBytes("%PDF-1.4\n%âãÏÓ\n1 0 obj\n<<>>\nendobj\ntrailer\n<<>>\nstartxref\n0\n%%EOF\n"));
                byte[] gateBefore = File.ReadAllBytes(gpdf);
                AnnotationSession gsess = new AnnotationSession { PageCount = 3 };
                gsess.AddWeld(1, 50, 50, 120, 80, null, null);
                SaveService gsvc = new SaveService();
                bool gateDenied = false; Dictionary<string, object> gateDeniedRes = null;
                gsvc.AuthDenied += (r) => { gateDenied = true; gateDeniedRes = r; };
                Dictionary<string, object> gres = gsvc.Save(new DenyRealCoreStub(), gpdf, gsess, 0L, tmpDir);
                byte[] gateAfter = File.ReadAllBytes(gpdf);
                // The comparison covers the full contents, so any changed byte or a different
                // length counts as a write.
                bool gateUnchanged = gateBefore.SequenceEqual(gateAfter);
                // The mode must not end in -mock, which shows SaveService did not switch to the
                // mock core after the real backend denied.
                Ok(gres != null && !Truthy(gres, "ok") && gres.ContainsKey("rc") && Convert.ToInt32(gres["rc"]) == -97
                    && Convert.ToString(gres["backend"]) == "real" && !Convert.ToString(gres["mode"]).EndsWith("-mock"),
                    "SaveGate real 拒绝桩：save ok=false rc=-97、backend=real、不回退 mockcore（mode="
                    + (gres != null ? Convert.ToString(gres["mode"]) : "?") + " backend=" + (gres != null ? Convert.ToString(gres["backend"]) : "?") + "）");
                Ok(gateUnchanged, "SaveGate real 拒绝桩：原文件哈希不变（" + gateBefore.Length + "B 前后一致，不落盘）");
                Ok(gateDenied && gateDeniedRes != null, "SaveGate real 拒绝桩：AuthDenied 回调触发（授权弹窗路径）");
                AuthNoticeDialog gdlg = AuthNoticeDialog.FromRes(gateDeniedRes ?? gres);
                // The dialog built from the stub denial must contain the notice that the original
                // file was not written.
                Ok(gdlg != null && gdlg.Body.Text.Contains("本次没有写入原文件"),
                    "SaveGate 授权弹窗文案：含 2.0.4 F-FILE-015 声明「本次没有写入原文件（原文件没有被修改）」");
            }
            // ①' 真 pdfcore 探针（授权确实拒绝才全量断言，否则如实记录）
            string wbin = Path.Combine(wsRoot, "weld-project", "bin");
            string matSrc = Path.Combine(caseDir, "素材", "019.pdf");
            // The real-core probe runs only when both pdfcore.exe and the 019 source exist;
            // otherwise it only logs that it was skipped.
            if (File.Exists(Path.Combine(wbin, "pdfcore.exe")) && File.Exists(matSrc))
            {
                string tp = Path.Combine(tmpDir, "w5-realgate.pdf");
                File.Copy(matSrc, tp, true);
                byte[] realBefore = File.ReadAllBytes(tp);
                AnnotationSession sess = new AnnotationSession { PageCount = 3 };
                sess.AddWeld(1, 50, 50, 120, 80, null, null);
                SaveService svc = new SaveService();
                bool realDenied = false;
                svc.AuthDenied += (r) => { realDenied = true; };
                Dictionary<string, object> res = null;
                // The file is read back only after the real client has been disposed.
                using (PdfCoreRealClient real = new PdfCoreRealClient(wbin))
                {
                    // An exception from the real core is logged and leaves res null, which leads
                    // to the last logging branch below.
                    try { res = svc.Save(real, tp, sess, 0L, tmpDir); }
                    catch (Exception e) { L("  [记录] 真内核 SaveGate 探针异常: " + e.Message); }
                }
                byte[] after = File.ReadAllBytes(tp);
                bool unchanged = realBefore.SequenceEqual(after);
                // Assertions run only when the real core actually denies with rc=-97; an ok save
                // or any other result is only logged and leaves fails unchanged, since a licensed
                // machine may really save.
                if (res != null && !Truthy(res, "ok") && res.ContainsKey("rc") && Convert.ToInt32(res["rc"]) == -97)
                {
                    Ok(Convert.ToString(res["backend"]) == "real" && !Convert.ToString(res["mode"]).EndsWith("-mock"),
                       "真内核授权拒绝：save 拒绝且 backend=real、不回退 mockcore（rc=-97 mode=" + res["mode"] + "）");
                    Ok(unchanged, "真内核授权拒绝：原文件哈希不变（" + realBefore.Length + "B 前后一致，不落盘）");
                    Ok(realDenied, "");
                    L("  [记录] 真内核授权拒绝实测：lic=" + Convert.ToString(res.ContainsKey("lic") ? res["lic"] : "")
                        + " detail=" + Convert.ToString(res.ContainsKey("detail") ? res["detail"] : ""));
                }
                else if (res != null && Truthy(res, "ok"))
                    L("  [记录] 本机授权正常：真内核保存 ok（backend=" + res["backend"] + " mode=" + res["mode"]
                        + "；授权拒绝闸门由 ② 拒绝桩确定性断言覆盖），原文件已按保存语义更新");
                else
                    L("  [记录] 真内核 SaveGate 探针：save=" + (res == null ? "null" : "ok=" + Truthy(res, "ok") + " rc=" + (res.ContainsKey("rc") ? Convert.ToString(res["rc"]) : "-") + " backend=" + Convert.ToString(res["backend"]))
                        + "（非 rc=-97 亦非 ok，如实记录）");
            }
            else L("  [记录] 真内核 SaveGate 探针跳过（pdfcore.exe 或 019 素材缺失）");
            // ② UpdateCheck 断网 → UiText = 「断网」
            Dictionary<string, object> ur = UpdateCheck.Check("http://127.0.0.1:9", "3.0.7", 4000);
            bool offOk = ur != null && Truthy(ur, "offline") && UpdateCheck.UiText(ur) == "断网";
            // ur["error"] is indexed directly, so a null result or a result without that key
            // throws here and ends the section through Guard.
            Ok(offOk, "断网更新检测只返回「断网」不崩溃（" + UpdateCheck.UiText(ur) + "；error=" + Convert.ToString(ur["error"]) + "）");
            // ② UpdateDialog 断网文案（窗口级：RunCheck → Status）
            UpdateDialog ud = new UpdateDialog("http://127.0.0.1:9", "3.0.7");
            // The dialog's RunCheck goes to the same unreachable address, and its Status text must
            // be exactly 断网.
            ud.RunCheck();
            bool winUpd = ud.Status.Text == "断网";
            Ok(winUpd, "更新弹窗断网文案只显示「断网」（Status=" + ud.Status.Text + "）");
            // ③ 诊断包：真 zip 内含版本+日志，清单严格 { version.txt, 诊断日志.txt }
            string d0 = Path.Combine(tmpDir, "w5-diag");
            Directory.CreateDirectory(d0);
            // DiagPack.Build packs from the save-log folder into d0 with version 3.0.7; the result
            // carries ok plus either path or error.
            Dictionary<string, object> dr = DiagPack.Build(d0, SaveLog.LogDir, "3.0.7", null);
            bool packOk = dr.ContainsKey("ok") && Convert.ToBoolean(dr["ok"]);
            Ok(packOk, "诊断包生成：" + (packOk ? Convert.ToString(dr["path"]) : Convert.ToString(dr.ContainsKey("error") ? dr["error"] : "?")));
            if (packOk)
            {
                string zp = Convert.ToString(dr["path"]);
                List<string> names = new List<string>();
                string logTxt = "", verTxt = "";
                using (ZipArchive za = ZipFile.OpenRead(zp))
                {
                    // Names are collected for every entry, so unexpected extras show up in the
                    // list; only the two expected files are read into text. Entry.Name drops any
                    // folder part, so a file inside a zip subfolder appears under its bare name.
                    foreach (ZipArchiveEntry e in za.Entries)
                    {
                        names.Add(e.Name);
                        using (StreamReader sr = new StreamReader(e.Open(), Encoding.UTF8))
                        {
                            if (e.Name == "诊断日志.txt") logTxt = sr.ReadToEnd();
                            if (e.Name == "version.txt") verTxt = sr.ReadToEnd();
                        }
                    }
                }
                // An ordinal sort puts version.txt before the Chinese file name, matching the
                // expected array; a duplicate or extra entry makes the list longer and fails the
                // comparison.
                names.Sort(StringComparer.Ordinal);
                bool listOk = names.SequenceEqual(new[] { "version.txt", "诊断日志.txt" }, StringComparer.Ordinal);
                Ok(listOk, "zip 文件清单=[" + String.Join(",", names) + "]（期望 [version.txt, 诊断日志.txt]）");
                Ok(verTxt.Contains("app-version=3.0.7"), "version.txt 含版本（" + LastLine(verTxt) + "）");
                Ok(logTxt.Contains("app-version=3.0.7") && logTxt.Contains("pack-time="), "诊断日志.txt 含版本+打包时间头");
                // Copying the zip into the verify folder only keeps evidence; any failure is
                // ignored and does not affect the verdict.
                try { Directory.CreateDirectory(VerifyDir); File.Copy(zp, Path.Combine(VerifyDir, "诊断包-波5.zip"), true); } catch {}
            }
            L("  R33 " + (fails == before ? "PASS" : "FAIL"));
        }

        // ------------- R34 性能压测 -------------
        static void R34Perf()
        {
            int before = fails;
            L("  R34 性能压测（102 打开计时 / 缩放平移 100 次均值 / 批量识别 mock 3000 页 / 增量保存 mockcore 打点）");
            using (ClientFactory f = new ClientFactory(KernelBinDir))
            {
                // ① 102 打开计时
                string p102 = Path.Combine(MatDir, "102.pdf");
                // Only PdfDocument.Open is timed, and it must finish in under 30 s.
                Stopwatch sw = Stopwatch.StartNew();
                PdfDocument d102 = PdfDocument.Open(f.Annot, p102);
                sw.Stop();
                bool op = d102.Opened;
                long openMs = sw.ElapsedMilliseconds;
                Ok(op && openMs < 30000, "102 打开耗时=" + openMs + "ms（backend=" + f.Annot.Backend + "，pages=" + d102.PageCount + "；判据 <30s）");
                // Everything after this uses d102, so without an opened document the check prints
                // its verdict and returns.
                if (!op) { L("  R34 " + (fails == before ? "PASS" : "FAIL")); return; }
                // ② 批量识别 3000 页（mock）
                long batchMs = -1;
                using (MatOcrMockClient mock = new MatOcrMockClient())
                {
                    RecognitionSession sess = new RecognitionSession(mock, new Dictionary<string, object>());
                    List<int> pages = Enumerable.Range(1, 3000).ToList();
                    Stopwatch sw2 = Stopwatch.StartNew();
                    // Uses the plain mock with no cancellation, so all 3000 pages must be reported
                    // done and none failed.
                    BatchReport rep = sess.BatchRun(p102, pages, null, null, 8, null,
                        CancellationToken.None, null);
                    sw2.Stop();
                    batchMs = sw2.ElapsedMilliseconds;
                    Ok(rep.Done == 3000 && rep.Failed == 0, "批量识别 mock 3000 页：成功 " + rep.Done + " 失败 " + rep.Failed + " 峰值并发 " + rep.PeakConcurrency);
                    L("  （记录）批量识别 3000 页耗时=" + batchMs + "ms");
                }
                // ③ 缩放/平移 100 次均值
                PdfTabView view = new PdfTabView(f.Annot, d102, null);
                Stopwatch sw3 = Stopwatch.StartNew();
                for (int i = 0; i < 100; i++)
                {
                    view.ZoomBy(i % 2 == 0);
                    d102.View.PanBy(20, 10);
                }
                sw3.Stop();
                // Average per iteration is total milliseconds over 100, rounded to two places;
                // 123.4 ms in total gives 1.23 ms.
                double avg = Math.Round(sw3.Elapsed.TotalMilliseconds / 100.0, 2);
                Ok(avg < 100.0, "缩放/平移 100 次均值=" + avg + "ms/次（判据 <100ms；异步瓦片渲染不占 UI 线程）");
                L("  （记录）100 次合计=" + Math.Round(sw3.Elapsed.TotalMilliseconds, 1) + "ms（缩放步进交替 + 平移 20,10；backend=" + f.Annot.Backend + "）");
                // ④ 增量保存 mockcore 打点（新 PDF 哑 mock）
                string mpdf = Path.Combine(tmpDir, "w5-perf-save.pdf");
                File.WriteAllBytes(mpdf, new byte[] { 0x25, 0x50, 0x44, 0x46 });
                AnnotationSession s = new AnnotationSession { PageCount = 3 };
                // Ten welds on page 1, each shifted 5 units to the right; the first one is then
                // moved by 3,3, so the second save has one changed annotation.
                for (int i = 0; i < 10; i++) s.AddWeld(1, 50 + i * 5, 50, 120 + i * 5, 80, null, null);
                SaveService svc = new SaveService();
                // Each save gets a new mock client, so the switch from a full mode on the first
                // save to a delta mode on the second cannot come from client state.
                Dictionary<string, object> r1 = svc.Save(new PdfCoreMockClient(), mpdf, s, 0L, tmpDir);
                s.MoveAnno(s.Annos[0].Id, 3, 3);
                Dictionary<string, object> r2 = svc.Save(new PdfCoreMockClient(), mpdf, s, 0L, tmpDir);
                Ok(Convert.ToString(r1["mode"]).StartsWith("full") && Convert.ToString(r2["mode"]).StartsWith("delta"),
                    "增量保存打点：首存=" + r1["mode"] + "（" + r1["elapsedMs"] + "ms）二存=" + r2["mode"] + "（" + r2["elapsedMs"] + "ms，backend=" + r2["backend"] + "）");
            }
            L("  R34 " + (fails == before ? "PASS" : "FAIL"));
        }

        // ------------- R35 ZERO-INTRUSION 终检 + 不部署红线 -------------
        static void R35ZeroIntrusion()
        {
            int before = fails;
            L("  R35 红线终检+不部署（objinc 编号注释计数 / 注册表 Run+启动文件夹 / Program Files / 工作区安装器扫描）");
            string objinc = Path.Combine(wsRoot, "talrolor-kernel-build", "src", "pdfcore-objinc.cpp");
            // Counts the numbered comments in the kernel source file and compares the count with
            // 72.
            int c = ZeroIntrusion.CountObjincNumbered(objinc);
            Ok(c == 72, "pdfcore-objinc.cpp 编号注释计数（-10xx/-17xx/-19xx）=" + c + "（开工前基线 72）");
            // Every hit is logged in full before the count assertion, so a failure shows which
            // entries matched; Stamp is appended only when non-empty.
            List<IntrusionItem> run = ZeroIntrusion.ScanRunEntries();
            foreach (IntrusionItem it in run) L("  [记录] 启动项命中: " + it.Where + " | " + it.Name + " = " + it.Value + (it.Stamp.Length > 0 ? "（" + it.Stamp + "）" : ""));
            Ok(run.Count == 0, "注册表 Run/RunOnce + 启动文件夹指向本工程条目=" + run.Count + "（期望 0）");
            List<IntrusionItem> pf = ZeroIntrusion.ScanProgramFiles();
            foreach (IntrusionItem it in pf) L("  [记录] Program Files 命中: " + it.Where + " | " + it.Name + "（" + it.Stamp + "）");
            Ok(pf.Count == 0, "Program Files（含 x86/LocalAppData\\Programs）指向本工程条目=" + pf.Count + "（期望 0）");
            List<IntrusionItem> inst = ZeroIntrusion.ScanWorkspaceInstallers(wsRoot);
            foreach (IntrusionItem it in inst) L("  [记录] 安装器扫描命中: " + it.Where + " | " + it.Name + "（" + it.Stamp + "）");
            Ok(inst.Count == 0, "工作区新增 .msi/安装器/发布目录=" + inst.Count + "（期望 0；_deliver 用户打包线排除）");
            if (fails == before) L("  ZERO-INTRUSION PASS（R35）");
            L("  R35 " + (fails == before ? "PASS" : "FAIL"));
        }

        // ------------- R7 领域对拍首跑 -------------
        static void R7TorvoFenTests()
        {
            int before = fails;
            L("  R7 领域对拍回归（talrolor-native\\TorvoFen.Tests.exe 现存产物直接跑，不重编译、不碰 talrolor-native）");
            try
            {
                // Runs the existing test executable from its own folder, which is also used as the
                // working directory.
                string exe = Path.Combine(wsRoot, "talrolor-native", "TorvoFen.Tests.exe");
                ProcessStartInfo psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Path.GetDirectoryName(exe) };
                using (Process p = Process.Start(psi))
                {
                    p.BeginErrorReadLine();
                    string stdout = p.StandardOutput.ReadToEnd();
                    // stdout is read to the end first, so the 120 s limit only covers the time
                    // after output closes; on timeout the process is killed and the check returns
                    // without printing its R7 verdict line.
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch {} Ok(false, "TorvoFen.Tests 120s 超时"); return; }
                    // Passing needs exit code 0 and output containing both ALL PASS and 261
                    // anywhere in the text.
                    bool good = stdout.Contains("ALL PASS") && stdout.Contains("261");
                    Ok(p.ExitCode == 0 && good, "TorvoFen.Tests.exe exit=" + p.ExitCode + "，" + (good ? "ALL PASS（261 项）" : "未含 ALL PASS/261"));
                    L("  （对拍输出末行）: " + LastLine(stdout));
                }
            }
            catch (Exception e) { Ok(false, "TorvoFen.Tests 运行失败: " + e.Message); }
            L("  R7 " + (fails == before ? "PASS" : "FAIL"));
        }

        // ------------- R4 · SHA256 复验（外部 mtime 变更如实记录）-------------
        static void R4BaselineHash()
        {
            int before = fails;
            L("  R4 零侵入红线复验（案卷\\基线-清单.txt SHA256 比对；外部变更按 00-用户拍板 §5 口径如实记录）");
            // Baseline lines hold a relative path and a SHA-256 hex value separated by a tab;
            // blank lines, lines starting with # and lines with fewer than two columns are
            // skipped.
            string baseline = Path.Combine(caseDir, "基线-清单.txt");
            if (!File.Exists(baseline))
            {
                Ok(false, "基线清单不存在: " + baseline);
                L("  R4 FAIL");
                return;
            }
            int total = 0, changed = 0, missing = 0;
            List<string> details = new List<string>();
            try
            {
                foreach (string raw in File.ReadAllLines(baseline, Encoding.UTF8))
                {
                    string row = raw.Trim();
                    if (row.Length == 0 || row.StartsWith("#")) continue;
                    string[] cols = row.Split(new[] { '\t' });
                    if (cols.Length < 2) continue;
                    // Forward slashes become backslashes before the path is joined to the
                    // workspace root.
                    string rel = cols[0].Trim().Replace('/', '\\');
                    string sha = cols[1].Trim();
                    string abs = Path.Combine(wsRoot, rel);
                    total++;
                    if (!File.Exists(abs)) { missing++; details.Add(rel + "（缺失）"); continue; }
                    string cur;
                    // The hash is formatted as uppercase hex without dashes and compared ignoring
                    // case, so lowercase baseline values still match.
                    using (SHA256 h = SHA256.Create())
                    using (FileStream fs = File.OpenRead(abs))
                        cur = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "");
                    if (!String.Equals(cur, sha, StringComparison.OrdinalIgnoreCase))
                    {
                        changed++;
                        FileInfo fi = new FileInfo(abs);
                        // Changed files are recorded with modification time, size and both hashes,
                        // so the log carries the evidence.
                        details.Add(rel + "（mtime=" + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") + " size=" + fi.Length + "B 期望=" + sha + " 实测=" + cur + "）");
                    }
                }
                foreach (string d in details) L("  [记录] 外部变更: " + d);
                if (changed > 0) L("  [记录] R4：外部变更 " + changed + " 个（用户打包线并发写入特征，00-用户拍板 §5 口径：与本重写无关，证据保留）");
                // Only missing files fail the check; changed files are logged but do not add to
                // fails.
                Ok(missing == 0, "红线复验：" + total + " 个文件，变更 " + changed + " 个（外部已记录），缺失 " + missing + " 个");
            }
            catch (Exception e) { Ok(false, "R4 复验异常: " + e.Message); }
            L("  R4 " + (fails == before ? "PASS" : "FAIL"));
        }

        // ------------- GUI 冒烟（关键步骤）：进程内主题/快捷键/右键菜单/侧边栏/诊断包 + --guismoke 子进程闭环 -------------
        static void GuiSmoke()
        {
            int before = fails;
            L("  GUI 冒烟（打开 019 副本 → 主题切换+重启记忆 → 快捷键抽查 → 右键菜单 → 侧边栏 → 诊断包 → 关闭）");
            string mat = Path.Combine(MatDir, "019.pdf");
            // A missing source or a failed copy ends the in-process part with one failure and also
            // skips the child-process run below.
            if (!File.Exists(mat)) { Ok(false, "素材不存在: " + mat); L("  GUI 冒烟 FAIL"); return; }
            string copy = Path.Combine(tmpDir, "019-w5-冒烟.pdf");
            try { File.Copy(mat, copy, true); }
            catch (Exception e) { Ok(false, "复制 019 失败: " + e.Message); L("  GUI 冒烟 FAIL"); return; }
            string oldSettings = Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR");
            string smDir = Path.Combine(tmpDir, "w5-gui-settings");
            try { Directory.CreateDirectory(smDir); } catch {}
            // Settings are pointed at a private folder under tmpDir for both this window and the
            // --theme-check child.
            Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", smDir);
            Application app = Application.Current;
            ShutdownMode oldSm = app != null ? app.ShutdownMode : ShutdownMode.OnLastWindowClose;
            if (app != null) app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            string info = "";
            bool ok = false;
            try
            {
                TelsaTro.AppUi.MainWindow win = new TelsaTro.AppUi.MainWindow();
                win.ShowInTaskbar = false;
                win.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                win.Left = -32000; win.Top = -32000;
                win.Show();
                win.OpenDocument(copy);
                Pump(1500);
                PdfTabView view = win.ActiveView;
                // One retry only: when there is no active view and the window reported an error,
                // it waits 3 s and opens again; no view with an empty error goes straight to the
                // failure message.
                if (view == null && !String.IsNullOrEmpty(win.LastOpenError))
                {
                    // 首次打开失败：等待 3s 后重开一次
                    L("  [记录] 首次打开失败（" + win.LastOpenError + "）→ 等待 3s 重试");
                    Pump(3000);
                    win.OpenDocument(copy);
                    Pump(1500);
                    view = win.ActiveView;
                }
                if (view == null)
                {
                    // Describes the window state for the failure message: tab count, the selected
                    // item's type and the last open error.
                    info = "打开后无活动标签页（tabs=" + win.Tabs.Items.Count + " selected=" + (win.Tabs.SelectedItem == null ? "null" : win.Tabs.SelectedItem.GetType().Name) + " LastOpenError=" + (String.IsNullOrEmpty(win.LastOpenError) ? "(空)" : win.LastOpenError) + "）";
                }
                else
                {
                    // 主题：切换一次 → 写盘 → 子进程重启语义读回
                    string t0 = win.CurrentTheme;
                    win.ToggleTheme();
                    string t1 = win.CurrentTheme;
                    string exe = Assembly.GetExecutingAssembly().Location;
                    ProcessStartInfo psi = new ProcessStartInfo(exe, "--theme-check")
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true, RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        WorkingDirectory = Path.GetDirectoryName(exe)
                    };
                    psi.EnvironmentVariables["TALROLOR_UI_SETTINGS_DIR"] = smDir;
                    string themeOut = ""; int themeCode = -1;
                    using (Process p = Process.Start(psi))
                    {
                        p.BeginErrorReadLine();
                        themeOut = p.StandardOutput.ReadToEnd();
                        p.WaitForExit(60000);
                        themeCode = p.ExitCode;
                    }
                    // Theme passes only if toggling changed it and the child read back the new
                    // value from the shared settings folder.
                    bool themeRestart = (t1 != t0) && themeCode == 0 && themeOut.Trim().StartsWith("THEME=" + t1);
                    // 快捷键抽查（绑定表 ShortcutTable 全量活跃命令 invoke→日志）
                    CommandLog.Clear();
                    int hit = 0;
                    // Every shortcut id is invoked, and the hit count must equal the table length.
                    foreach (ShortcutDef d in ShortcutTable.All) { win.InvokeShortcutById(d.Id); if (CommandLog.Count(d.Id) >= 1) hit++; }
                    bool scOk = (hit == ShortcutTable.All.Length);
                    // 右键菜单真触发（标签页首项 + 画布取消）
                    bool ctxTab = false;
                    TabItem ti = win.Tabs.Items[win.Tabs.Items.Count - 1] as TabItem;
                    DockPanel head = ti != null ? ti.Header as DockPanel : null;
                    if (head != null && head.ContextMenu != null && head.ContextMenu.Items.Count > 0)
                    {
                        MenuItem mi0 = head.ContextMenu.Items[0] as MenuItem;
                        if (mi0 != null) { mi0.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); ctxTab = CommandLog.Count("ctxmenu:show-in-folder") == 1; }
                    }
                    // The canvas check passes if CancelViaRightClick returns true or exactly one
                    // cancel-mode entry was logged.
                    bool ctxCanv = view.Annos.CancelViaRightClick() || CommandLog.Count("ctxmenu:cancel-mode") == 1;
                    // 侧边栏按钮抽查
                    win.SideTabs.SelectedItem = null;
                    foreach (TabItem s in win.SideTabs.Items) win.SideTabs.SelectedItem = s;
                    win.ToggleSidePanel();
                    List<string> missSb = new List<string>();
                    foreach (string sbTag in ShortcutTable.Sidebar)
                        if (CommandLog.Count("sidebar:" + sbTag) == 0) missSb.Add(sbTag);
                    // 诊断包真打包
                    string d0 = Path.Combine(tmpDir, "w5-gui-diag");
                    Directory.CreateDirectory(d0);
                    Dictionary<string, object> dr = DiagPack.Build(d0, SaveLog.LogDir, "3.0.7", null);
                    bool diagOk = dr.ContainsKey("ok") && Convert.ToBoolean(dr["ok"]);
                    // ok is set only in this branch, after every sub-check; a missing view, an
                    // exception or an early return leaves it false.
                    ok = themeRestart && scOk && ctxTab && ctxCanv && missSb.Count == 0 && diagOk;
                    info = "主题=" + t0 + "→" + t1 + "（重启读回=" + ((themeCode == 0 && themeOut.Trim().StartsWith("THEME=" + t1)) ? "一致" : "不一致")
                        + "） 快捷键=" + hit + "/" + ShortcutTable.All.Length + " 右键="
                        + ((ctxTab && ctxCanv) ? "2/2" : "fail") + " 侧边栏="
                        + (missSb.Count == 0 ? ShortcutTable.Sidebar.Length + "/" + ShortcutTable.Sidebar.Length : missSb.Count + "缺")
                        + " 诊断包=" + (diagOk ? "ok" : "fail");
                }
                Pump(800);
                win.Close();
                Pump(1200);
            }
            catch (Exception e) { info = "异常: " + e; }
            finally
            {
                if (app != null) app.ShutdownMode = oldSm;
                if (oldSettings == null) Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", null);
                else Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", oldSettings);
            }
            // One Ok covers the whole in-process smoke; info holds either the per-part summary or
            // the exception text.
            Ok(ok, "打开 019 副本 → 波5 收尾动作全部完成，窗口正常关闭：" + info);
            L("  GUI 冒烟（进程内） " + (fails == before ? "PASS" : "FAIL"));

            // The child-process run starts after the in-process result has been recorded, works
            // from the original source rather than the copy, and is reported as a separate
            // section.
            SpawnGuiSmoke(mat);
        }

        // --guismoke 子进程闭环（FORCE mock，非 headless）
        static void SpawnGuiSmoke(string pdfSrc)
        {
            int before = fails;
            L("  真 GUI --guismoke 子进程（TALROLOR_FORCE_MOCK=1，全新副本走识别/书签/波4/波5 步骤）");
            try
            {
                string copy = Path.Combine(tmpDir, "019-w5-guismoke.pdf");
                File.Copy(pdfSrc, copy, true);
                string exe = Assembly.GetExecutingAssembly().Location;
                Directory.CreateDirectory(VerifyDir);
                // The copy path is quoted so spaces survive; the window is not hidden because the
                // child runs the real GUI.
                ProcessStartInfo psi = new ProcessStartInfo(exe, "--guismoke \"" + copy + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = false,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                };
                // The child gets the forced mock, the verify folder for its output and its own
                // settings folder under that verify folder.
                psi.EnvironmentVariables["TALROLOR_FORCE_MOCK"] = "1";
                psi.EnvironmentVariables["TALROLOR_GUISMOKE_DIR"] = VerifyDir;
                psi.EnvironmentVariables["TALROLOR_UI_SETTINGS_DIR"] = Path.Combine(VerifyDir, "settings");
                // The child's settings file is deleted beforehand so its theme steps start from
                // defaults rather than an earlier run's choice.
                try { File.Delete(Path.Combine(VerifyDir, "settings", "ui-settings.json")); } catch {}
                using (Process p = Process.Start(psi))
                {
                    // Both streams are drained asynchronously and discarded; results come from
                    // guismoke.log in the executable's folder, not from stdout.
                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    // Limit of 240 s; on timeout the process is killed and the section ends with a
                    // single failure.
                    if (!p.WaitForExit(240000)) { try { p.Kill(); } catch {} Ok(false, "--guismoke 子进程 240s 超时被杀"); L("  真 GUI --guismoke FAIL"); return; }
                    string log = Path.Combine(Path.GetDirectoryName(exe), "guismoke.log");
                    string txt = File.Exists(log) ? File.ReadAllText(log, Encoding.UTF8) : "";
                    // Every listed STEP marker must appear somewhere in the log; order is not
                    // checked, and a missing log gives an empty string, so every marker fails.
                    bool marks = txt.Contains("STEP-RECOG OK") && txt.Contains("STEP-BOOKMARK EXTRACT") && txt.Contains("STEP-TIETU OK") && txt.Contains("STEP-ZJ OK") && txt.Contains("STEP-GARMETEC OK") && txt.Contains("STEP-LEDGER OK") && txt.Contains("STEP-GARMETEC-REPORT OK") && txt.Contains("STEP-THEME OK") && txt.Contains("STEP-THEME-RESTART OK") && txt.Contains("STEP-SHORTCUT OK") && txt.Contains("STEP-CTXMENU OK") && txt.Contains("STEP-SIDEBAR OK") && txt.Contains("STEP-DIAG OK") && txt.Contains("STEP-UPDATE OK");
                    Ok(p.ExitCode == 0, "--guismoke 退出码=" + p.ExitCode + "（期望 0）");
                    Ok(marks, "--guismoke 日志含全部 GUISMOKE 通过行（识别+书签+贴图+资质+试压+台账+试压报表+主题+重启+快捷键+右键菜单+侧边栏+诊断+更新）");
                    if (File.Exists(log))
                    {
                        // 日志落 exe 目录 → 复制到 _verify\波5 留证
                        string keep = Path.Combine(VerifyDir, "GUI冒烟-子进程.log");
                        try { File.Copy(log, keep, true); } catch {}
                        L("  （记录）子进程日志留证: " + keep);
                        // Each non-blank log line is echoed, trimmed and indented, so the child's
                        // steps appear in this run's output.
                        foreach (string ln in txt.Split(new[] { '\n' })) if (ln.Trim().Length > 0) L("    | " + ln.Trim());
                    }
                }
            }
            catch (Exception e) { Ok(false, "--guismoke 派生失败: " + e.Message); }
            L("  真 GUI --guismoke " + (fails == before ? "PASS" : "FAIL"));
        }
    }
}
