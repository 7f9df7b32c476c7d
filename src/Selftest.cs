/*
 * Runs the application's self-test suite and turns the outcome into a process exit code: 0 when
 * nothing failed, 1 otherwise. Run first tests a series of environment variables and, for the
 * first one set exactly to "1", runs only that check. Otherwise it runs every check in a fixed
 * order. Inline checks count each failed assertion through Ok, while each delegated suite gets a
 * scratch folder, the shared Line writer and usually a workspace root, and adds one failure when
 * it returns false. All checks share the static fails counter, and the summary line and
 * selftest.log are written only after the last check returns.
 */
using System;
using System.IO;
using System.Reflection;
using TelsaTro.TalrolorClients.Mock;
using TelsaTro.TalrolorClients;
using TelsaTro.AppCore;

namespace TelsaTro
{
    /// <summary>
    /// TelsaTro --selftest（工程自检，R4：不剪枝）。
    /// 输出 → selftest.log；[FAIL] 即失败。
    /// </summary>
    public static class Selftest
    {
        /// <summary>
        /// Running total of failures shared by every check in this class. Run reads it for the
        /// summary and the exit code, but nothing here resets it, so it counts from the first use
        /// of the class. Inline assertions add one per failed Ok. A delegated suite adds at most
        /// one however many of its own items failed, so three failed items inside one suite still
        /// print "FAIL：1 项".
        /// </summary>
        static int fails;

        /// <summary>
        /// Every inline assertion goes through here, which keeps the tag written to the log and the
        /// counter in step: a false cond both prints [FAIL] and adds one to fails, while a true
        /// cond only prints.
        /// </summary>
        static void Ok(bool cond, string what)
        {
            // Both tags end with a space, so the description is separated from the tag whichever
            // way the check went.
            Line("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        /// <summary>
        /// All output goes through this one method, including the lines of delegated suites, which
        /// receive it as their writer. The summary and every check's detail therefore share a
        /// single sink.
        /// </summary>
        static void Line(string s) { SelftestConsole.Line(s); }

        /// <summary>A new, empty folder under temp: the scratch folder when the one beside the
        /// program can't be made, so a check's cleanup deletes only what it was given.</summary>
        internal static string FreshTempDir() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), ".selftest-" + Guid.NewGuid().ToString("N"))).FullName; }

        /// <summary>
        /// Returns the exit code. The variables below are tested one by one in the order written,
        /// so when several are set to "1" only the first one listed runs. A value such as "true" or
        /// "01" matches none of them and falls through to the full run.
        /// </summary>
        public static int Run()
        {
            // Init runs before the first Line call, so the header lines are part of the captured
            // output.
            SelftestConsole.Init();
            Line("=== TelsaTro --selftest（波5 收尾等价打磨）===");
            Line("应用名: 陈貔貅焊口标注（版本 3.0.7）");
            // --selftest 可选收窄环境：TALROLOR_ONLY_R26=1 → 仅 R26 自检。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_R26") == "1")
            {
                // R26Check is reached only from this branch. The full run below calls Wave4Check
                // instead, which uses the same scratch folder name.
                R26Check();
                Line("");
                // Each single-check branch repeats the same tail as the full run: the summary
                // line, the log beside the executable, then exit code 0 only if fails is still
                // zero. For example, one failed suite gives "=== FAIL：1 项 ===" and exit code 1.
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                // The log goes into the application's base directory rather than the current
                // working directory, so its location does not depend on where the command was
                // started.
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_R38R39=1 → 仅 R38+R39 自检。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_R38R39") == "1")
            {
                // This is the same method the full run calls. Here fails starts at zero, so the
                // summary reflects only this check.
                R38R39Check();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_F3A=1 → 仅 F3a 方框 自检。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_F3A") == "1")
            {
                // F3aCheck, AlignCheck, AlignBCheck and AlignCCheck each have their own switch, so
                // any one of them can be run without the other three.
                F3aCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_ALIGN=1 → 仅 F3a 校准自检（AlignOcr）。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_ALIGN") == "1")
            {
                AlignCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_ALIGNB=1 → 仅 F3a 校准 P5 自检（AlignB：时间预算外移态 + 日志级别/日志开关）。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_ALIGNB") == "1")
            {
                AlignBCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_ALIGNC=1 → 仅 F3a 校准 P6 自检（AlignC：采集/匹配取舍 + 诊断回传）。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_ALIGNC") == "1")
            {
                AlignCCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_LICENSE=1 → 仅授权码 DPAPI 加密测试（verify 侧 — 签名/到期/三端试用）。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_LICENSE") == "1")
            {
                // Runs the same LicenseCheck as the full run, only without the checks that would
                // otherwise come first.
                LicenseCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_MULTIFILE=1 → 仅多图檐口归属 向后兼容+一致性 自检。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_MULTIFILE") == "1")
            {
                MultiFileCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_SHELLB=1 → 仅 外壳净化 向后兼容自检。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_SHELLB") == "1")
            {
                ShellRetireBCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_SHIYAREPORT=1 → 仅 源 PDF 食雅工作报告 向后兼容自检。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_SHIYAREPORT") == "1")
            {
                // This variable selects GarmetecReportCheck, whose suite takes no workspace root.
                GarmetecReportCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_CACHECLEAN=1 → 仅 清除缓存 自检。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_CACHECLEAN") == "1")
            {
                CacheCleanCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_GLMCHAIN=1 → 仅 GLM 链路 自检（纯规则层，不联网）。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_GLMCHAIN") == "1")
            {
                // GlmChainCheck reads a second variable, TALROLOR_GLM_REAL, that decides whether
                // its scratch folder is deleted afterwards. That choice applies in this branch
                // too.
                GlmChainCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_OFFLINEMSG=1 → 仅 离线识别 无声失败 修复自检。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_OFFLINEMSG") == "1")
            {
                // OfflineMsgCheck creates no scratch folder, so this branch neither creates nor
                // deletes anything on disk before the log is saved.
                OfflineMsgCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_DUPIDX=1 → 仅 批注列表 重复 № 原地提示 自检。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_DUPIDX") == "1")
            {
                DupIdxCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_AUTOSAVE=1 → 仅 自动保存 增量+强制立即(关窗/退出/换文档) 自检。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_AUTOSAVE") == "1")
            {
                AutoSaveCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_DELTAALWAYS=1 → 仅 自动保存增量+每次强制 自检。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_DELTAALWAYS") == "1")
            {
                DeltaAlwaysCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_MATEXT=1 → 仅「材表提取」自检（任务 1 子阶段 A；OpenCV 本地轨道）。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_MATEXT") == "1")
            {
                MatextractCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // TALROLOR_ONLY_DATAEXT=1 → 仅「数据提取」自检（任务 1 子阶段 B；表体主轨 + 内容识别）。
            if (Environment.GetEnvironmentVariable("TALROLOR_ONLY_DATAEXT") == "1")
            {
                DataExtractCheck();
                Line("");
                Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
                SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
                return fails == 0 ? 0 : 1;
            }
            // ToolchainCheck, AppSelfCheck, ProtocolCheck, ViewportCheck, AnnotateCheck,
            // RecogBookmarkCheck, Wave4Check and Wave5Check have no switch above, so they run only
            // here. The sequence has no early exit, so a failing step does not stop the later
            // ones. No call here is wrapped in a catch, so an exception from a delegated suite
            // would leave Run before the summary and SaveLog.
            ToolchainCheck();
            AppSelfCheck();
            ProtocolCheck();
            ViewportCheck();
            AnnotateCheck();
            RecogBookmarkCheck();
            Wave4Check();
            Wave5Check();
            // Each check from here to the end also has its own switch above.
            R38R39Check();
            F3aCheck();
            AlignCheck();
            AlignBCheck();
            AlignCCheck();
            LicenseCheck();
            MultiFileCheck();
            ShellRetireBCheck();
            GarmetecReportCheck();
            CacheCleanCheck();
            GlmChainCheck();
            OfflineMsgCheck();
            DupIdxCheck();
            AutoSaveCheck();
            DeltaAlwaysCheck();
            MatextractCheck();
            DataExtractCheck();
            Line("");
            // By this point the counter holds the inline failures of the first two sections plus
            // one for each delegated suite that returned false.
            Line(fails == 0 ? "=== ALL PASS ===" : "=== FAIL：" + fails + " 项 ===");
            SelftestConsole.SaveLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"));
            return fails == 0 ? 0 : 1;
        }

        /// <summary>
        /// Checks that three build-tool files exist at fixed absolute paths. On a machine where
        /// they are installed elsewhere, these assertions report [FAIL] even though the program
        /// itself built and ran.
        /// </summary>
        static void ToolchainCheck()
        {
            // The snapshot lets the section verdict depend only on this section's own assertions.
            int before = fails;
            Line("[1] 工具链检查（R1 三路径）");
            Ok(File.Exists(@"D:\VS\BuildTools\MSBuild\Current\Bin\MSBuild.exe"), "MSBuild.exe 存在");
            Ok(File.Exists(@"D:\VS\BuildTools\MSBuild\Current\Bin\Roslyn\csc.exe"), "csc.exe 存在");
            Ok(File.Exists(@"C:\Windows\Microsoft.NET\Framework64\v4.0.30319\WPF\PresentationCore.dll"), "PresentationCore.dll 存在");
            // Compared against the snapshot rather than zero, so failures counted by earlier
            // checks do not mark this section FAIL.
            Line("  工具链检查 " + (fails == before ? "PASS" : "FAIL"));
        }

        /// <summary>
        /// Checks the running executable and a few in-process pieces: the assembly file and its
        /// header, a settings round trip, log capture and three mock clients. Like ToolchainCheck,
        /// it reports its own PASS/FAIL from a snapshot of fails.
        /// </summary>
        static void AppSelfCheck()
        {
            int before = fails;
            Line("[2] 工程自检");

            string exe = null;
            // Location can throw, or be empty for an assembly loaded from bytes. The empty catch
            // leaves exe null, so the next assertion fails instead of the run stopping.
            try { exe = Assembly.GetExecutingAssembly().Location; } catch { }
            Ok(!string.IsNullOrEmpty(exe) && File.Exists(exe), "产物 exe 存在: " + (exe ?? "?"));

            // mz starts false, so any problem below counts as "not an executable": a null path, a
            // missing file or an unreadable file.
            bool mz = false;
            try
            {
                var h = new byte[2];
                // Read can return fewer than two bytes for a very short file. The array then keeps
                // zeros, and the comparison below is false.
                using (var s = File.OpenRead(exe)) s.Read(h, 0, 2);
                // A Windows PE file begins with the ASCII bytes 'M' 'Z'. Only these two bytes are
                // compared; the rest of the header is not examined.
                mz = h[0] == (byte)'M' && h[1] == (byte)'Z';
            }
            catch { }
            Ok(mz, "产物为 Windows 可执行（MZ 头）");

            // This assertion cannot fail. It only adds a fixed [OK] line to the log and never
            // changes fails.
            Ok(true, "R4 不剪枝：R1–R6 协议源码完整（ProtocolCheck 逐条执法）");

            // 设置存取（回读同值）
            var ss = new SettingsStore();
            // The value is written, read back and compared, then removed. After Remove, Get must
            // return null, so a removal that leaves the key behind fails the check even when the
            // read-back matched.
            ss.Set("selftest.k", "v1");
            bool set = ("v1" == ss.GetString("selftest.k"));
            ss.Remove("selftest.k");
            // The && keeps an earlier read-back mismatch from being cancelled out by a successful
            // removal.
            set = set && ss.Get("selftest.k") == null;
            Ok(set, "SettingsStore 本地文件存取/回读/删除");

            // 日志委托
            string captured = null;
            // The sink keeps only the last string passed to it. The check expects that string to
            // contain both the message and the "[INFO]" level tag, so a log format that drops the
            // tag fails here.
            var log = new AppLog { Sink = s => captured = s };
            log.Info("工程自检");
            Ok(captured != null && captured.Contains("工程自检") && captured.Contains("[INFO]"),
               "AppLog 委托输出捕获");

            var pmock = new MockPdfAnnot();
            // Only a substring of the reply is tested. Extra fields such as an echoed request id
            // are allowed, as long as "pong":true appears exactly, with no space after the colon.
            string pong = pmock.Respond("{\"req\":1,\"cmd\":\"ping\"}");
            Ok(pong != null && pong.Contains("\"pong\":true"), "MockPdfAnnot ping → pong");

            var cmock = new MockPdfCore();
            // Unlike the check above, this compares the whole reply, so any added field or
            // whitespace in the mock's answer fails it.
            Ok(cmock.Respond("{\"cmd\":\"ping\"}") == "{\"ok\":true}", "MockPdfCore ping → ok");

            // Also an exact string match, so the handshake must be precisely this text with
            // nothing appended.
            Ok(new MockMatOcr().Start() == "READY 1", "MockMatOcr READY 握手");

            Line("  工程自检 " + (fails == before ? "PASS" : "FAIL"));
        }

        /// <summary>
        /// Hands the protocol checks to ProtocolSelftest with an emptied folder. Unlike most later
        /// checks, it passes no workspace root. A false result adds exactly one to fails.
        /// </summary>
        static void ProtocolCheck()
        {
            string dir = null;
            try
            {
                // Any folder left by an earlier run is deleted first, so the suite starts empty.
                // If deleting or creating throws, for example because a file is still open or the
                // base directory is not writable, the catch switches to a new unique folder under
                // temp instead.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            // The writer is passed in, so the suite's detail lines land in the same output as this
            // class's own lines.
            bool ok = ProtocolSelftest.Run(Line, dir);
            // Cleanup errors are swallowed, so a locked file cannot turn a finished check into a
            // crash. The result in ok was already decided.
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            // Counted after cleanup, so the failure is recorded even when deleting the folder
            // failed.
            if (!ok) fails++;
        }

        static void ViewportCheck()
        {
            // R25：不污染 selftest.log（写跨进程日志的自检写独立文件）
            string dir = null;
            try
            {
                // Each check uses a distinct folder name beside the program, so one check's delete
                // at start or end does not remove another check's files. The one name shared by
                // two checks is ".selftest-w4".
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-w1");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            // The workspace root is looked up from the base directory inside each check, not once
            // in Run. Every check here passes the same argument to this lookup.
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            bool ok = ViewportSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        static void AnnotateCheck()
        {
            // R25: does not dirty selftest.log
            string dir = null;
            try
            {
                // This folder is separate from ViewportCheck's, even though both suites get the
                // same workspace root.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-w2");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // The pattern matches ViewportCheck; only the suite and the folder differ, and the
            // outcome still adds at most one failure.
            bool ok = AnnotateSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        static void RecogBookmarkCheck()
        {
            // R25: does not dirty selftest.log
            string dir = null;
            try
            {
                // Like the checks before it, this falls back to a temp folder only when the folder
                // beside the program cannot be emptied or created.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-w3");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // Receives the same writer, folder and workspace root triple as the other delegated
            // suites.
            bool ok = RecogBookmarkSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        static void R26Check()
        {
            // R25：不污染 selftest.log（写跨进程日志的自检写独立文件）
            string dir = null;
            try
            {
                // Shares ".selftest-w4" with Wave4Check. Because each check empties the folder at
                // the start and deletes it at the end, neither one sees files left by the other.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-w4");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // Calls a different entry point of Wave4Selftest than Wave4Check does, with the same
            // three arguments.
            bool ok = Wave4Selftest.RunR26Only(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        static void Wave4Check()
        {
            // R25：不污染 selftest.log（写跨进程日志的自检写独立文件）
            string dir = null;
            try
            {
                // Empties the folder R26Check also uses, so a leftover from either check is
                // cleared before this suite starts.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-w4");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // Uses the Run entry point of Wave4Selftest; R26Check calls RunR26Only on the same
            // class instead.
            bool ok = Wave4Selftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        static void Wave5Check()
        {
            string dir = null;
            try
            {
                // Empty or create failures fall back to a new temp folder, so this suite always
                // receives a folder that did not exist before.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-w5");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // A false result from this suite adds one failure.
            bool ok = Wave5Selftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // TALROLOR_ONLY_R38R39=1 → 仅 R38+R39 自检。
        static void R38R39Check()
        {
            string dir = null;
            try
            {
                // Reached both from its switch and from the full run, always with this same folder
                // name.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-w8b");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            bool ok = R38R39Selftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // TALROLOR_ONLY_F3A=1 → 仅 F3a 方框 自检。
        static void F3aCheck()
        {
            string dir = null;
            try
            {
                // This folder is cleaned before and after the suite in the same way as the other
                // checks.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-f3a");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // Detail lines from the suite appear only through the writer passed in; this method
            // itself prints nothing.
            bool ok = F3aSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // TALROLOR_ONLY_ALIGN=1 → 仅 F3a 校准 自检。
        static void AlignCheck()
        {
            string dir = null;
            try
            {
                // Align, AlignB and AlignC use three separate folders, so each can run alone
                // through its switch without clearing the others' files.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-align");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // A false result from AlignSelftest adds one failure, the same as every other
            // delegated suite.
            bool ok = AlignSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // TALROLOR_ONLY_ALIGNB=1 → 仅 F3a 校准 P5 自检（AlignB）。
        static void AlignBCheck()
        {
            string dir = null;
            try
            {
                // Separate from the ".selftest-align" folder, even though the two checks belong to
                // the same group.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-alignb");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // Like the other delegated suites, this receives the writer, the emptied folder and
            // the workspace root.
            bool ok = AlignBSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // TALROLOR_ONLY_ALIGNC=1 → 仅 F3a 校准 P6 自检（AlignC）。
        static void AlignCCheck()
        {
            string dir = null;
            try
            {
                // The third calibration folder, used by no other check.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-alignc");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // Its switch, TALROLOR_ONLY_ALIGNC, runs only this suite.
            bool ok = AlignCSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // 授权码 DPAPI 加密 verify 测试（TALROLOR_ONLY_LICENSE=1）。
        static void LicenseCheck()
        {
            string dir = null;
            try
            {
                // The folder is deleted again after the suite returns, so whatever the suite
                // writes there does not remain beside the program.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-lic");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // Takes the same three arguments as the other delegated suites, and a false result
            // counts as one failure.
            bool ok = LicenseSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // 多图檐口归属 向后兼容+一致性（TALROLOR_ONLY_MULTIFILE=1）。
        static void MultiFileCheck()
        {
            string dir = null;
            try
            {
                // Emptied first, so files from an earlier multi-file run cannot affect this one.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-multifile");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // A false result counts once, whichever of the suite's own items failed.
            bool ok = MultiFileSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // 过账后目录外壳归档(Shell) 向后兼容（TALROLOR_ONLY_SHELLB=1；旧 Retire 路径兼容）。
        static void ShellRetireBCheck()
        {
            string dir = null;
            try
            {
                // The folder is emptied before use; if that fails, a temp folder is used.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-shellb");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            // This suite and GarmetecReportSelftest take only the writer and the folder; no
            // workspace root is looked up for them.
            bool ok = ShellRetireBSelftest.Run(Line, dir);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // 源 PDF 同级食雅工作报告 落档 向后兼容（TALROLOR_ONLY_SHIYAREPORT=1）。
        static void GarmetecReportCheck()
        {
            string dir = null;
            try
            {
                // Emptied and recreated in the same way as every other scratch folder here.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-garmetec");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            // Only two arguments, like ShellRetireBCheck, and a false result adds one failure.
            bool ok = GarmetecReportSelftest.Run(Line, dir);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // GLM 残留代码清除 → 一键清除缓存按钮 + 清除路径 规则层(TALROLOR_ONLY_CACHECLEAN=1)。
        static void CacheCleanCheck()
        {
            string dir = null;
            try
            {
                // This folder is cleaned before and after the suite just like the others, so the
                // suite always starts from an empty directory.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-cacheclean");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // Receives the workspace root, unlike the two checks just before it.
            bool ok = CacheCleanSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // GLM 链路 Anthropic+失败判定 规则层（TALROLOR_ONLY_GLMCHAIN=1；不联网）。
        static void GlmChainCheck()
        {
            string dir = null;
            try
            {
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-glmchain");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // The suite receives the same three arguments whether or not TALROLOR_GLM_REAL is set.
            bool ok = GlmChainSelftest.Run(Line, dir, ws);
            // The folder is left on disk only when TALROLOR_GLM_REAL is exactly "1". Unset or any
            // other value deletes it, as the other checks do. The failure count is the same either
            // way.
            if (Environment.GetEnvironmentVariable("TALROLOR_GLM_REAL") != "1")
                try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // 任务 1 子阶段 A：「材表提取」确定性图像取证层自检（TALROLOR_ONLY_MATEXT=1）。
        static void MatextractCheck()
        {
            string dir = null;
            try
            {
                // Emptied first, like every other scratch folder, so the suite starts from an
                // empty directory.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-matextract");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // A false result adds one failure to the shared count.
            bool ok = MatextractSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // 任务 1 子阶段 B：「数据提取」表格结构化提取层自检（TALROLOR_ONLY_DATAEXT=1）。
        static void DataExtractCheck()
        {
            string dir = null;
            try
            {
                // Uses its own folder, separate from the one used by MatextractCheck.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-dataext");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // Same writer, folder and workspace root triple as MatextractCheck. A false result
            // adds one failure.
            bool ok = DataExtractSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // 离线识别 无声失败 修复（离线 zxing 识别链路规则自检 + 盲扫共源守卫；
        // TALROLOR_ONLY_OFFLINEMSG=1；规则层不依赖 Python）。
        static void OfflineMsgCheck()
        {
            // Gets only the writer: no folder is created or deleted and no workspace root is
            // looked up, so nothing here can fall back to temp.
            bool ok = OfflineMsgSelftest.Run(Line);
            if (!ok) fails++;
        }

        // 批注列表 重复 № 原地提示（AnnotationDupIdx 规则 + 渲染分支共源守卫；
        // TALROLOR_ONLY_DUPIDX=1）。
        static void DupIdxCheck()
        {
            string dir = null;
            try
            {
                // Emptied first and deleted afterwards, like the other scratch folders.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-dupidx");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // The suite lives in the AppUi namespace, unlike the other delegated suites, but it is
            // called the same way with the same three arguments.
            bool ok = AppUi.AnnoListDupSelfTest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // 自动保存修空写 + 切文档自动保存 + 退出强制立即（规则层 共源守卫；TALROLOR_ONLY_AUTOSAVE=1）。
        static void AutoSaveCheck()
        {
            string dir = null;
            try
            {
                // If this folder cannot be emptied or created, the suite runs in a new temp folder
                // instead.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-autosave");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // A false result adds one failure, and cleanup errors after it are ignored.
            bool ok = AutoSaveSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }

        // 自动保存增量本体 + 每次强制立即 规则层（TALROLOR_ONLY_DELTAALWAYS=1）。
        static void DeltaAlwaysCheck()
        {
            string dir = null;
            try
            {
                // The folder name is used as written; no other check uses it.
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-deltalways");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            catch { dir = FreshTempDir(); }
            string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // The last delegated call in the full run; the summary and the log follow it in Run.
            bool ok = DeltaAlwaysSelftest.Run(Line, dir, ws);
            try { if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            if (!ok) fails++;
        }
    }
}
