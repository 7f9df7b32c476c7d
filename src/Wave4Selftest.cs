using System;
using System.Collections.Generic;
using System.IO;
using TelsaTro.AppCore;

namespace TelsaTro
{
    // ---------- 波 4：R25 跨进程日志写独立文件 · R26 视口状态（缩放夹取、连续滚动 ↔ 页码） ----------
    public static class Wave4Selftest
    {
        /// <summary>
        /// Shared static state: both entry points reset it, so the two must not run at the same
        /// time.
        /// </summary>
        private static Action<string> line;
        private static int fails;

        private static void Ok(bool cond, string what)
        {
            line("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        public static bool Run(Action<string> ln, string tmpDir, string ws)
        {
            line = ln; fails = 0;
            line("[W4] 波 4（R25 日志隔离 / R26 视口状态）");
            // Each case sits in its own try, so a throw counts as one failure and the next case
            // still runs.
            try { R25(tmpDir); } catch (Exception e) { Ok(false, "R25 异常 " + e.Message); }
            try { R26(); } catch (Exception e) { Ok(false, "R26 异常 " + e.Message); }
            line("[W4] " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
            return fails == 0;
        }

        public static bool RunR26Only(Action<string> ln, string tmpDir, string ws)
        {
            line = ln; fails = 0;
            line("[R26] 视口状态");
            try { R26(); } catch (Exception e) { Ok(false, "R26 异常 " + e.Message); }
            line("[R26] " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
            return fails == 0;
        }

        // 保存日志写进日志目录下自己的按日文件，不进 selftest.log
        static void R25(string tmpDir)
        {
            // The previous value is restored in finally; a null restores the unset state, so later
            // tests see the original log folder.
            string old = Environment.GetEnvironmentVariable("TALROLOR_UI_LOG_DIR");
            string dir = Path.Combine(tmpDir, "logs");
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("TALROLOR_UI_LOG_DIR", dir);
            try
            {
                string file = SaveLog.Write(new Dictionary<string, object> { { "ev", "w4-r25" } });
                Ok(file != null && Path.GetDirectoryName(Path.GetFullPath(file)) == Path.GetFullPath(dir) && Path.GetFileName(file).StartsWith("save-"), "R25 保存日志写入日志目录的 save-日期.log");
                // selftest.log is written from SelftestConsole's lines: the save record must not be among them.
                Ok(file != null && File.ReadAllText(file).Contains("\"w4-r25\"") && !SelftestConsole.Buffered.Contains("w4-r25"), "R25 记录落在独立文件，selftest.log 未被写");
            }
            finally { Environment.SetEnvironmentVariable("TALROLOR_UI_LOG_DIR", old); }
        }

        static void R26()
        {
            var v = new ViewState { PageCount = 10 };
            // 100 and 0 lie outside the zoom range and must clamp to the limits, not be rejected.
            v.SetZoom(100); Ok(v.Zoom == ViewState.MaxZoom, "R26 放大夹在上限");
            v.SetZoom(0); Ok(v.Zoom == ViewState.MinZoom, "R26 缩小夹在下限");
            v.GotoPage(99); Ok(v.CurrentPage == 10, "R26 跳页越界夹到末页");
            v.GotoPage(-3); Ok(v.CurrentPage == 1, "R26 跳页越界夹到首页");
            bool roundTrip = true;
            // Every page from 1 to 10 must map to a scroll offset and back to the same page, with
            // the same layout arguments passed to both calls.
            for (int p = 1; p <= 10; p++) { v.ScrollOffset = v.ScrollForPage(p, 842, 12); if (v.PageAtScroll(842, 12) != p) roundTrip = false; }
            Ok(roundTrip, "R26 连续模式：页顶滚动位置 ↔ 页码互逆");
        }
    }
}
