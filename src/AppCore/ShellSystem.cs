/*
 * Holds process-level startup helpers: bringing a window to the front, checking the
 * update-in-progress marker, collecting PDF paths from the command line, and a single-instance
 * guard. A later launch calls Acquire, signals the named activate event so that the first
 * instance's WaitForActivate thread can raise its window, and then exits. The exception is when
 * the existing process looks like a zombie, in which case the later launch continues under private
 * names. The .updating marker read by UpdateLockBlocked is the file that the install script
 * generated by UpdateService.Install writes and removes. Most helpers swallow exceptions and fall
 * back to a neutral result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace TelsaTro.AppCore
{
    /// <summary>窗口激活：ShowWindow + SetForegroundWindow。</summary>
    public static class ShellSystem
    {
        /// <summary>
        /// Win32 imports from user32 used only by Foreground.
        /// </summary>
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
        /// <summary>
        /// Standard ShowWindow commands: 5 shows the window at its current size and position, and 9
        /// restores a minimized window.
        /// </summary>
        const int SW_SHOW = 5, SW_RESTORE = 9;

        /// <summary>
        /// A zero handle is ignored, and any interop failure is swallowed, so callers can invoke
        /// this without guarding.
        /// </summary>
        public static void Foreground(IntPtr hwnd)
        {
            try
            {
                if (hwnd == IntPtr.Zero) return;
                // SW_SHOW alone leaves an iconic (minimized) window minimized, so the window is
                // restored first.
                if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
                ShowWindow(hwnd, SW_SHOW);
                // Windows may refuse the foreground request under its foreground-lock rules, and
                // the return value is ignored.
                SetForegroundWindow(hwnd);
            }
            catch { }
        }

        // ===== 安装期互斥（UPDLOCK-20261116）=====
        // 更新进行中禁止启动/继续跑，避免"装一半又被打开"造成残缺二进制。
        // 锁文件：记录开始时间；由安装脚本在装完/失败时清理；超时 30 分钟自动失效。

        /// <summary>锁文件目录（测试可用 TALROLOR_UPD_LOCK_DIR 覆盖）。</summary>
        static string UpdateLockDir()
        {
            var ovr = Environment.GetEnvironmentVariable("TALROLOR_UPD_LOCK_DIR");
            // An empty variable counts as unset, so the default folder is used.
            if (!string.IsNullOrEmpty(ovr)) return ovr;
            // The install script in UpdateService.Install builds its marker path from this same
            // default folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALROLORWeld");
        }

        /// <summary>是否处于安装期锁定状态（锁文件存在且未超过 30 分钟）。</summary>
        public static bool UpdateLockBlocked()
        {
            // A missing folder or any IO error yields false, which means startup is allowed.
            try
            {
                var mark = Path.Combine(UpdateLockDir(), ".updating");
                // Age comes from the marker's last write time. A marker written 29 minutes ago
                // blocks, while one written 31 minutes ago is ignored, so a script that died
                // without cleanup blocks startup for at most 30 minutes.
                return File.Exists(mark) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(mark)).TotalMinutes < 30.0;
            }
            catch { return false; }
        }

        /// <summary>从命令行参数中收集应当预载入的 PDF 文件路径
        /// （支持 --open x.pdf 与裸参数 x.pdf；仅收录存在的文件，去重）。</summary>
        public static List<string> PdfOpenArgs(string[] args)
        {
            var list = new List<string>();
            try
            {
                // Example: {"--open", "a.pdf", "--theme-check", "b.pdf"} takes a.pdf as the value
                // of --open, skips the flag, and adds each file only if it exists.
                for (int i = 0; i < args.Length; i++)
                {
                    // 支持 --open "x.pdf" 显式参数风格；裸参数 x.pdf 也支持（explorer 关联打开会原样传入）
                    string a = args[i];
                    // A trailing --open has no value, so it stays as the argument and is skipped
                    // by the flag check below.
                    if (a == "--open" && i + 1 < args.Length) a = args[++i];
                    // Any other argument starting with -- is treated as a flag, including a value
                    // after --open that itself begins with --.
                    if (string.IsNullOrEmpty(a) || a.StartsWith("--")) continue;
                    if (!a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!File.Exists(a)) continue;
                    // Relative paths resolve against the current working directory, so the stored
                    // path stays valid if the directory changes later.
                    string full = Path.GetFullPath(a);
                    // Duplicates are detected by an exact, case-sensitive comparison of the
                    // resolved full path.
                    if (!list.Contains(full)) list.Add(full);
                }
            }
            catch { }
            // If an exception occurs, collection stops, but the paths gathered so far are still
            // returned.
            return list;
        }

        // ===== 单实例保护 + 激活已有窗口 / 僵尸兜底 =====
        //   1) 启动即抢 named mutex（Global\ 前缀 + 可选实例标签）；
        //   2) 抢不到 → 通过命名事件通知已有实例激活窗口；
        //      若等不到任何可见窗口且存在启动超过 30 秒的旧进程（疑似僵尸），
        //      改为以独立的 mutex/事件名继续启动；
        //   3) 拿到后侦听激活事件，收到即激活已有窗口。
        public static class SingleInstance
        {
            // 启动期必须短路单实例守卫的命令行模式（脚本/CI 不应被单实例阻塞）
            public static readonly string[] CliFlags = new[] {
                "--selftest", "--guismoke", "--theme-check", "--fliptest", "--perfscroll",
                "--bmscroll", "--bmpick", "--bmfinal", "--btncheck", "--savetest", "--perfzoom",
                "--scrollnext", "--pancheck", "--realwheel", "--oldanno", "--ocrcoord",
                "--loadzero", "--annofast", "--stkfix", "--lazyopen",
                "--reg-assoc", "--unreg-assoc", "--instance-probe",
                "--pvmiss", "--cropsim", "--glmtime", "--floatdrag", "--ctxprobe", "--mousefix", "--p0save4"
            };
            /// <summary>
            /// Matches any argument exactly and case-sensitively against CliFlags. A null array
            /// counts as a normal launch.
            /// </summary>
            public static bool IsCliInvocation(string[] args)
            {
                if (args == null) return false;
                foreach (var a in args)
                foreach (var f in CliFlags) if (a == f) return true;
                return false;
            }

            // 实例标签可被环境变量覆写（多实例测试脚本传 TALROLOR_INSTANCE_TAG）
            static string Tag() { return Environment.GetEnvironmentVariable("TALROLOR_INSTANCE_TAG") ?? ""; }

            /// <summary>纯决策：仅"旧进程存在 且 无任何可见窗口"才视为僵尸（可被兜底）。
            /// anyVisibleWindow：按名查到了带 MainWindowHandle 的进程；
            /// oldProcessWithoutWindow：按名查到了启动时间距今 >30s 的其它进程。</summary>
            public static bool DecideZombie(bool anyVisibleWindow, bool oldProcessWithoutWindow)
            {
                // No window plus an old process gives true. A visible window gives false either
                // way. No window and no old process also gives false, so an instance that has just
                // started and has no window yet is left alone.
                return !anyVisibleWindow && oldProcessWithoutWindow;
            }

            /// <summary>查是否有带主窗口句柄的同名进程（TelsaTro / talrolor-shell）。</summary>
            static bool AnyVisibleWindow()
            {
                // Scans both process names and stops at the first process that has a main window
                // handle.
                foreach (var pname in new[] { "TelsaTro", "talrolor-shell" })
                {
                    foreach (var p in System.Diagnostics.Process.GetProcessesByName(pname))
                    {
                        // Processes that exit or deny access during the scan throw and are
                        // skipped.
                        try { if (p.MainWindowHandle != IntPtr.Zero) return true; } catch { }
                    }
                }
                return false;
            }

            /// <summary>
            /// Checks start time only. The window condition comes separately from AnyVisibleWindow
            /// and is combined in DecideZombie.
            /// </summary>
            static bool OldProcessWithoutWindow()
            {
                int me = System.Diagnostics.Process.GetCurrentProcess().Id;
                foreach (var pname in new[] { "TelsaTro", "talrolor-shell" })
                {
                    foreach (var p in System.Diagnostics.Process.GetProcessesByName(pname))
                    {
                        try
                        {
                            if (p.Id == me) continue;
                            // A process started 45 s ago counts, while one started 10 s ago does
                            // not. StartTime is local time, hence the comparison with
                            // DateTime.Now, and a process whose StartTime cannot be read is
                            // skipped.
                            if ((DateTime.Now - p.StartTime).TotalSeconds > 30)
                                return true;
                        }
                        catch { }
                    }
                }
                return false;
            }

            /// <summary>main() 顶部调用：
            /// Proceed==true 且 Handle 非空 → 继续启动；侦听激活事件；外层 using 退出释放。</summary>
            public sealed class AcquireResult { public bool Proceed; public Handle Handle; }

            /// <summary>
            /// Opens raw standard output and writes one UTF-8 line without a byte order mark,
            /// flushing immediately. Failures, such as no usable output stream, are ignored.
            /// </summary>
            static void Print(string s)
            {
                try
                {
                    using (var stdout = Console.OpenStandardOutput())
                    using (var w = new StreamWriter(stdout, new UTF8Encoding(false)) { AutoFlush = true })
                        w.WriteLine(s);
                }
                catch { }
            }

            /// <summary>
            /// The first creator of the global mutex also creates the activate event and proceeds.
            /// A later launch signals that event, polls for a visible window, and then either
            /// returns Proceed false with no Handle, or continues under GUID-suffixed names if
            /// DecideZombie reports a zombie.
            /// </summary>
            public static AcquireResult Acquire()
            {
                // The tag is appended to both the mutex and event names, so launches with
                // different tags do not see each other.
                string tag = Tag();
                bool first;
                // With initiallyOwned true, first is true only when this call created the mutex.
                // If the mutex already existed, this thread does not get ownership.
                var mtx = new System.Threading.Mutex(true,
                    "Global\\talrolor-shell-single-instance" + tag, out first);
                if (first)
                {
                    bool ignore;
                    // The event starts unsignalled and auto-resets, so each Set from a later
                    // launch releases exactly one wait of the listener thread.
                    var evNew = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset,
                        "Global\\talrolor-shell-activate" + tag, out ignore);
                    return new AcquireResult { Proceed = true, Handle = new Handle { mtx = mtx, ev = evNew } };
                }

                // 抛事件通知已存在实例（最早做，让老窗口不论状态都抬升）
                try
                {
                    // OpenExisting throws if the event does not exist. That is ignored, and the
                    // polling below still decides the outcome.
                    using (var evExist = System.Threading.EventWaitHandle.OpenExisting(
                        "Global\\talrolor-shell-activate" + tag)) { evExist.Set(); }
                }
                catch { }

                // 最多 8 次 × 0.2s 轮询：等已有实例的 MainWindowHandle 落地
                bool anyVisible = AnyVisibleWindow();
                // Example: a window that appears after 0.5 s is seen at the check following the
                // 0.6 s sleep. With no window at all, eight 200 ms sleeps pass, about 1.6 s,
                // before the zombie check.
                for (int i = 0; i < 8 && !anyVisible; i++)
                {
                    System.Threading.Thread.Sleep(200);
                    anyVisible = AnyVisibleWindow();
                }
                bool zombie = DecideZombie(anyVisible, OldProcessWithoutWindow());
                // Not a zombie covers both a visible window and the case of no window with no
                // process older than 30 s.
                if (!zombie)
                {
                    Print("TelsaTro 已在运行（单实例保护），已激活现有窗口，本次启动退出");
                    return new AcquireResult { Proceed = false };
                }

                // 僵尸兜底：放弃原单实例 mutex，
                //   改用 GUID 后缀的独立 mutex + event 自管。
                try { mtx.Dispose(); } catch { }
                // A fresh GUID gives names that no other launch derives, so this instance never
                // receives activation signals from later launches.
                string adhoc = System.Guid.NewGuid().ToString("N");
                bool ignore2;
                // The created flag is not checked, since a GUID-based name is expected to be new.
                var fallbackMtx = new System.Threading.Mutex(true, "Global\\talrolor-shell-single-instance-" + adhoc, out ignore2);
                var fallbackEv = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset,
                    "Global\\talrolor-shell-activate-" + adhoc, out ignore2);
                Print("检测到旧进程无可见窗口（疑似僵尸），已改为独立实例启动");
                // ZombieFallback lets the caller tell this path apart from a normal first launch.
                return new AcquireResult { Proceed = true, Handle = new Handle { mtx = fallbackMtx, ev = fallbackEv, ZombieFallback = true } };
            }

            // 句柄：外层 using 负责 Dispose，释放 mutex + event
            public sealed class Handle : IDisposable
            {
                internal System.Threading.Mutex mtx;
                internal System.Threading.EventWaitHandle ev;
                /// <summary>
                /// Volatile so that the listener thread sees the write made by Dispose without
                /// locking.
                /// </summary>
                volatile bool disposed = false;
                public bool ZombieFallback = false;
                /// <summary>侦听激活事件：专属后台线程，不阻塞 GUI 主线程；Dispose 后退出。</summary>
                public void WaitForActivate(Action onActivate)
                {
                    // onActivate runs on this background thread, not on the thread that called
                    // WaitForActivate. Waiting in 1 s slices lets the loop notice disposal within
                    // about a second even without the wake-up Set. Exceptions from onActivate are
                    // swallowed, so listening continues.
                    var th = new System.Threading.Thread(() => {
                        try {
                            while (!disposed) {
                                if (!ev.WaitOne(1000)) continue; // 每秒自检 disposed 以退出
                                try { onActivate(); } catch { }
                            }
                        } catch (Exception ex) {
                            // 仅 !disposed 时记录异常（避免退出时的中断误报）
                            if (!disposed) {
                                // Once the event is disposed, WaitOne can throw during shutdown,
                                // and the disposed check filters that case. Any other error is
                                // appended to a log beside the executable, and the thread ends.
                                try { System.IO.File.AppendAllText(System.IO.Path.Combine(
                                    AppDomain.CurrentDomain.BaseDirectory, ".activate-waiter-err.log"), ex.ToString() + "\n"); } catch { }
                            }
                        }
                    }) { IsBackground = true, Name = "talrolor-single-instance-activate" };
                    // IsBackground means this thread does not keep the process alive after the
                    // foreground threads finish.
                    th.Start();
                }
                public void Dispose()
                {
                    // 标记先于通知，侦听线程不会意外激活；
                    // 释放前 Set 一次解开 WaitOne，让侦听线程及时退出
                    disposed = true;
                    try { ev.Set(); } catch { }
                    // Disposing the event right after Set may make the listener's next WaitOne
                    // throw. That exception is not logged because disposed is already true.
                    try { ev.Dispose(); } catch { }
                    // 释放 mutex 所有权后再销毁
                    try { mtx.ReleaseMutex(); } catch { }
                    // ReleaseMutex throws if the calling thread does not own the mutex. That is
                    // swallowed, and the handle is still closed.
                    try { mtx.Dispose(); } catch { }
                }
            }
        }
    }
}
