/*
 * Runs a self-test of duplicate-number highlighting in the annotation list by driving a real
 * MainWindow headless, with a mock backend and a settings directory under tmpDir, on a copy of a
 * fixture PDF. It adds, edits and removes weld annotations in the window's session, refreshes the
 * list, and checks DupRowIds and the RowVisual description strings against same-page, cross-page
 * and prefix cases. It then writes two same-numbered welds into a second PDF copy with MarkerTail,
 * reloads them through AnnoLoader and a second window, and expects both rows flagged. Static
 * fields carry the log sink and the failure count through one Run call, and the finally block
 * restores the environment variables, theme and shutdown mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    /// <summary>
    /// 【重复编号红色提示自检】--dupidx-selftest（z阶段4 · 素材019 老系统没做到的改进）
    /// 夹具口径（老版 cleanListNow：同一渲染帧 items 里同页同 Num 计数）：
    ///  • 同页编号重复 → 右侧列表那行红色提示（红框 #DC2626 + 3px 左红条 + 编号红字 + tooltip）
    ///  • 不误报：各不相同/跨页同号/Prefix-Suffix 不同（老版 key 含前后缀）/改单置改号后重算
    /// 走真实 MainWindow 链路（载体：素材019.pdf 副本），mock 后端 + 隔离 settings + headless。
    /// </summary>
    public static class AnnoListDupSelfTest
    {
        /// <summary>
        /// Receives every report line; when null, L drops the output.
        /// </summary>
        private static Action<string> line;
        /// <summary>
        /// Count of failed checks, reset at the start of Run; Run returns true only if it is still
        /// zero.
        /// </summary>
        private static int fails;
        private static void L(string s) { if (line != null) line(s); }
        /// <summary>
        /// Logs one check as OK or FAIL and counts a failure without stopping, so later checks
        /// still run and report.
        /// </summary>
        private static void Ok(bool cond, string what)
        {
            L("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }
        /// <summary>
        /// Runs a nested dispatcher frame for about ms milliseconds so queued UI work such as list
        /// rebuild and layout completes before the next query; the timer tick ends the frame. If
        /// any of this throws, it falls back to a plain sleep that processes no messages.
        /// </summary>
        private static void Pump(int ms)
        {
            try
            {
                var frame = new DispatcherFrame();
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
                timer.Tick += delegate { timer.Stop(); frame.Continue = false; };
                timer.Start();
                Dispatcher.PushFrame(frame);
            }
            catch { System.Threading.Thread.Sleep(ms); }
        }
        /// <summary>
        /// Passing null removes the variable, so restoring a variable that was unset before the
        /// test deletes it again.
        /// </summary>
        private static void Env(string name, string val)
        {
            if (val == null) Environment.SetEnvironmentVariable(name, null);
            else Environment.SetEnvironmentVariable(name, val);
        }

        /// <summary>
        /// Returns true when every check passed; an exception is logged, counted as a failure, and
        /// returns false after cleanup.
        /// </summary>
        public static bool Run(Action<string> lineSink, string tmpDir, string wsRoot)
        {
            line = lineSink;
            fails = 0;
            if (string.IsNullOrEmpty(tmpDir) || string.IsNullOrEmpty(wsRoot))
            {
                L("  [FAIL] 临时目录/工作区根定位失败（tmp=" + (tmpDir ?? "?") + " ws=" + (wsRoot ?? "?") + "）");
                fails++;
                return false;
            }

            // Previous values are captured before overriding so the finally block can put them
            // back.
            string oldDir = Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR");
            string oldHeadless = Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS");
            string oldMock = Environment.GetEnvironmentVariable("TALROLOR_FORCE_MOCK");
            var app = System.Windows.Application.Current;
            // When no Application exists, the default mode is never applied because the restore
            // also checks app.
            System.Windows.ShutdownMode oldMode = app != null ? app.ShutdownMode : System.Windows.ShutdownMode.OnLastWindowClose;
            Env("TALROLOR_UI_SETTINGS_DIR", tmpDir);
            Env("TALROLOR_UI_HEADLESS", "1");
            Env("TALROLOR_FORCE_MOCK", "1");
            // Pins the light theme so the colour strings asserted below come from one theme
            // regardless of the user's setting.
            string oldTheme = ThemeState.Current;
            ThemeState.Current = "light";
            MainWindow w = null;
            MainWindow w2 = null;
            try
            {
                // With OnExplicitShutdown, closing the test windows cannot end the application.
                if (app != null) app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

                L("[19] DUPDX 重复编号红色提示（老版 cleanListNow 口径：同页同号→行红框/红竖条/编号红字/tooltip）");

                // ===== 载体：素材019.pdf 副本 → 走真实 MainWindow.OpenDocument =====
                string pdf019 = Path.Combine(wsRoot, ".tang", "cases", "20261122-前端原生全量重写", "素材", "019.pdf");
                // Works on a copy so the fixture stays untouched; overwrite lets reruns reuse the
                // same path.
                string copy = Path.Combine(tmpDir, "019-dupidx.pdf");
                File.Copy(pdf019, copy, true);
                w = new MainWindow();
                w.ShowInTaskbar = false;
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                // Placed far off-screen so the window is shown and laid out but not visible.
                w.Left = -32000; w.Top = -32000;
                w.Show();
                w.OpenDocument(copy);
                Pump(2200);
                var v = w.ActiveView;
                Ok(v != null && w.AnnoList != null, "载体：019 副本打开（无头+mock 后端）+ 右侧标注列表在位");
                // Returns early on failure; the finally block still restores state.
                if (v == null) return false;
                AnnotationSession s = v.Session;
                // Empties the page and undo history and resets numbering to start at 1 with no
                // prefix or suffix, so the assigned numbers are predictable.
                s.Annos.Clear();
                s.ClearUndoRedo();
                s.Settings.StartNum = 1; s.Settings.Prefix = ""; s.Settings.Suffix = "";

                // ===== A. 三条各不相同（编号自动分配 1/2/3）→ 0 行标红（不误报）=====
                var n1 = s.AddWeld(1, 100, 120, 150, 160); // → "1"
                var n2 = s.AddWeld(1, 200, 120, 250, 160); // → "2"
                var n3 = s.AddWeld(1, 300, 120, 350, 160); // → "3"
                // Each Refresh is followed by a Pump so rows are rebuilt and rendered before
                // DupRowIds or RowVisual reads them.
                w.AnnoList.Refresh();
                Pump(120);
                Ok(n1.Num == "1" && n2.Num == "2" && n3.Num == "3", "编号分配：连续新增 = 1/2/3（起始编号用后自增，NUMDEDUP-1014 口径）");
                Ok(w.AnnoList.RowCount == 3, "列表行数=当前页 3 条（实测 " + w.AnnoList.RowCount + "）");
                Ok(w.AnnoList.DupRowIds().Count == 0, "无重复编号 → 0 行红色提示（不误报，实测 " + w.AnnoList.DupRowIds().Count + "）");
                string nrow = w.AnnoList.RowVisual(n1.Id);
                // RowVisual returns a text description of a row, and the checks match substrings
                // in it.
                Ok(nrow.Contains("border=#E2E8F0") && !nrow.Contains("重复焊口"), "普通行渲染保持原样（灰分隔线、无重复 tooltip，实测 " + nrow + "）");

                // ===== B. 同页同号 → 2 行标红（源号1 + 新增 n4 编号 1）=====
                s.Settings.StartNum = 1;
                // Setting StartNum back to 1 makes this weld reuse number 1, so page 1 has n1 and
                // n4 both numbered 1; both rows are expected to be flagged, not only the newer
                // one.
                var n4 = s.AddWeld(1, 400, 120, 450, 160); // StartNum=1 → "1"，与 n1("1") 同页重复
                w.AnnoList.Refresh();
                Pump(120);
                var dups = w.AnnoList.DupRowIds();
                Ok(dups.Count == 2 && dups.Contains(n1.Id) && dups.Contains(n4.Id), "同页编号 1 重复 → 2 行标红（老版 count>1 口径；实测 " + dups.Count + " 行：[" + string.Join(",", dups) + "]）");
                string d4 = w.AnnoList.RowVisual(n4.Id);
                // Thickness 3,1,1,1 means a 3px left edge and 1px on the other sides.
                Ok(d4.Contains("border=#DC2626") && d4.Contains("thickness=3,1,1,1"), "红色警示①：行边框/左竖条 = #DC2626 + 3px 左红条（实测 " + d4 + "）");
                Ok(d4.Contains("num=#DC2626"), "红色警示②：编号文字 = #DC2626（老版 .anno-title 红字）");
                Ok(d4.Contains("tip=重复焊口：同页存在相同编号"), "红色警示③：行 tooltip「重复焊口：同页存在相同编号」（老版 it.title 口径）");
                string nok = w.AnnoList.RowVisual(n3.Id);
                Ok(!nok.Contains("重复焊口") && !nok.Contains("#DC2626"), "同页未重复行（编号 2）不标红（实测 " + nok + "）");

                // ===== C. 跨页同号（老版同页口径：第 2 页编号 1 不算重复）=====
                v.GotoPage(2, false);
                Pump(300);
                s.Settings.StartNum = 1;
                var p2a = s.AddWeld(2, 200, 200, 260, 260); // → "1"
                w.AnnoList.Refresh();
                Pump(150);
                Ok(p2a.Num == "1" && w.AnnoList.DupRowIds().Count == 0, "第 2 页编号 1（与第 1 页同号）→ 跨页同号不算重复、0 行标红（老版同页口径）");
                v.GotoPage(1, false);
                Pump(300);
                w.AnnoList.Refresh();
                // Back on page 1, the page-2 weld numbered 1 adds nothing, leaving n1 and n4 as
                // the only flagged rows.
                Ok(w.AnnoList.DupRowIds().Count == 2, "回第 1 页：仍只标红 2 行（跨页焊口不参与本页判定）");

                // ===== D. 不误报 A：同号但 Prefix/Suffix 不同（老版 key 含前后缀）=====
                s.Settings.Prefix = "A-"; s.Settings.StartNum = 1;
                // The label is A- plus 1, so it is expected not to match plain 1 and the count
                // stays at 2.
                var pre = s.AddWeld(1, 500, 200, 550, 240); // 编号 "A-1" ≠ "1"
                w.AnnoList.Refresh();
                Pump(100);
                Ok(pre.Num == "1" && pre.Prefix == "A-" && w.AnnoList.DupRowIds().Count == 2, "「A-1」与「1」不同标签 → 不算重复（老版 key 含前缀/后缀）");
                // Clears the prefix and removes the weld so the later counts see only n1 through
                // n4.
                s.Settings.Prefix = "";
                s.RemoveAnno(pre.Id);

                // ===== E. 改单同页 n3 编号 3 → 1 → 3 行标红 / 改回 3 → 红警示清除 =====
                s.EditAnno(n3.Id, new Dictionary<string, string> { { "num", "1" } }, true);
                w.AnnoList.Refresh();
                Pump(100);
                Ok(w.AnnoList.DupRowIds().Count == 3, "编辑单条改号 2→1 → 3 行标红（编辑链同口径，实测 " + w.AnnoList.DupRowIds().Count + "）");
                // Removing n4 leaves n1 and n3 sharing 1, so two rows are still expected.
                s.RemoveAnno(n4.Id); // 删掉 n4(编号 1)：剩 n1(1)/n3(改成1) 两条「编号 1」
                w.AnnoList.Refresh();
                Pump(100);
                Ok(w.AnnoList.DupRowIds().Count == 2, "删掉 1 个重复号 → 剩 2 个「1」仍标红（实测 " + w.AnnoList.DupRowIds().Count + "）");
                // With n3 back at 3, number 1 is unique again and no row should be flagged.
                s.EditAnno(n3.Id, new Dictionary<string, string> { { "num", "3" } }, true);
                w.AnnoList.Refresh();
                Pump(100);
                Ok(n3.Num == "3" && w.AnnoList.DupRowIds().Count == 0, "改回唯一号 2→3 → 红警示清除（0 行，实测 " + w.AnnoList.DupRowIds().Count + "）");

                // ===== F. 连续新增 30 条 → 编号与 id 均无撞号 =====
                s.Annos.Clear();
                s.ClearUndoRedo();
                s.Settings.StartNum = 1;
                var batch = new List<AppAnno>();
                // Thirty welds at x = 50, 60, ... 340; the HashSets below collapse any repeated
                // number or id, so a size of 30 means all are distinct.
                for (int k = 0; k < 30; k++) batch.Add(s.AddWeld(1, 50 + k * 10, 50, 50 + k * 10, 90));
                w.AnnoList.Refresh();
                Pump(100);
                var nums = new HashSet<string>(batch.Select(x => x.Num));
                var ids = new HashSet<string>(batch.Select(x => x.Id));
                Ok(nums.Count == 30 && ids.Count == 30, "连续新建 30 个：编号 30 个互异、id 30 个互异（分配逻辑无撞号）");
                Ok(w.AnnoList.DupRowIds().Count == 0, "30 个连续新增 → 0 行标红（正常路径不产生重复编号）");

                // Set to null so the finally block does not close it a second time.
                w.Close();
                w = null;

                // ===== G. 真实装载链：旧文件 2 条编号 1 → LoadInto 原样裸载 =====
                // 要验的是「打开后列表把它们标红」= 装载器不改号 + 列表走真实 OpenDocument 链。
                string dupPdf = Path.Combine(tmpDir, "dup-marker.pdf");
                File.Copy(pdf019, dupPdf, true);
                // A standalone session builds the marker data; resetting StartNum before the
                // second weld forces both to number 1.
                var s3 = new AnnotationSession();
                s3.PageCount = 8;
                s3.Settings.StartNum = 1;
                s3.AddWeld(1, 300, 300, 300, 300); // 编号 "1"
                s3.Settings.StartNum = 1;          // 故意复用起始编号 → 第二条也是 "1"（模拟历史重复）
                s3.AddWeld(1, 500, 300, 500, 300); // 编号 "1"
                // A positive byte count is taken as a successful write of the marker into the PDF
                // copy.
                long wrote = MarkerTail.Write(dupPdf, MarkerTail.BuildMeta(s3, 8, "dupidx-fixture", -1));
                Ok(wrote > 0, "旧文件场景样本：marker 注入 2 个同页同号焊口（写入 " + wrote + "B）");
                var s4 = new AnnotationSession();
                s4.PageCount = 8;
                // Loads into a fresh session to check that the loader keeps both welds numbered 1.
                int loaded = AnnoLoader.LoadInto(s4, dupPdf, 8, null, null, null, false);
                Ok(loaded == 2 && s4.Annos.Count(x => x.Num == "1") == 2, "装载链：2 条编号 1 原样载入（重复=合法数据，不吞/不改号）");
                w2 = new MainWindow();
                w2.ShowInTaskbar = false;
                w2.WindowStartupLocation = WindowStartupLocation.Manual;
                w2.Left = -32000; w2.Top = -32000;
                w2.Show();
                w2.OpenDocument(dupPdf);
                Pump(2200);
                w2.AnnoList.Refresh();
                Pump(150);
                // The && stops DupRowIds from running when no view opened, and the message uses -1
                // in that case.
                Ok(w2.ActiveView != null && w2.AnnoList.DupRowIds().Count == 2, "打开带重复编号的旧文件 → 列表 2 行红色提示（实测 " + (w2.ActiveView != null ? w2.AnnoList.DupRowIds().Count : -1) + "）");
                w2.Close();
                w2 = null;

                L(fails == 0 ? "  DUPDX PASS" : "  DUPDX FAIL：" + fails + " 项");
                return fails == 0;
            }
            catch (Exception e)
            {
                // The full exception text is logged, including its stack trace.
                L("  [FAIL] DUPDX 段异常: " + e);
                fails++;
                return false;
            }
            finally
            {
                // Each cleanup step has its own try, so a failed Close cannot skip the restores
                // that follow.
                try { if (w != null) w.Close(); } catch { }
                try { if (w2 != null) w2.Close(); } catch { }
                try { if (app != null) app.ShutdownMode = oldMode; } catch { }
                Env("TALROLOR_UI_SETTINGS_DIR", oldDir);
                Env("TALROLOR_UI_HEADLESS", oldHeadless);
                Env("TALROLOR_FORCE_MOCK", oldMock);
                ThemeState.Current = oldTheme;
            }
        }
    }
}
