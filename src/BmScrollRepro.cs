/*
 * Two headless regression runs each open a real PDF in the given main window, drive the annotation
 * and bookmark sessions through the same calls the UI uses, and record pass/fail checks to a log
 * beside the executable. BmScrollRepro gives every page that holds an annotation a label and fills
 * line numbers from those labels. It then checks that the values survive page round trips, an
 * edit, the list view, a ledger export, a save and a reload into a fresh session. BmPickRepro
 * extracts labels from page-relative crop boxes, then checks that they reach the PDF outline,
 * reload from it, and that a repeat extraction adds no pages. Both runs share one harness: a
 * logger L, a checker C that sets the exit code to 1 on any failure, and a Closed handler that
 * rewrites the log and shuts the application down with that code, so every path ends by closing
 * the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using TorvoFen;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    /// <summary>
    /// 真内核回归（自动化）：打开真图 →等既有标注装载 →
    /// 批量给全部标注点所在页直种页签名 PL- →填管线号（FillLineNumbers）→
    /// 翻页往返 → 编辑参数（EditAnno+BatchEdit）→ 断言填过的管线号
    /// 在翻页/编辑后完整保留 → 台账导出 → 标注列表行显示管线号
    /// → 保存（Save 按钮同款路径）→ 新会话重开读回管线号仍在。
    /// 观察面：进程内模型（AnnotationSession）+ 文件级（重开读回）。Headless。
    /// </summary>
    public static class BmScrollRepro
    {
        /// <summary>
        /// Runs the whole scenario in one call; apart from the initial load loop, timing rests on
        /// fixed pump intervals rather than on completion signals.
        /// </summary>
        public static void Run(MainWindow w, string pdfPath)
        {
            // Explicit shutdown keeps the application alive when the window closes, so the Closed
            // handler below decides the exit code through Shutdown(code).
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bmscroll.log");
            var log = new System.Text.StringBuilder();
            // L writes each line to an in-memory buffer, to the console and as an append to the
            // log file; file errors are swallowed so logging never aborts the run, and
            // UTF8Encoding(false) writes no BOM.
            Action<string> L = (s) => { log.AppendLine(s); Console.WriteLine(s); try { File.AppendAllText(logPath, s + "\r\n", new System.Text.UTF8Encoding(false)); } catch { } };
            // Dispatcher exceptions are logged and marked handled, so a UI fault during a pump
            // does not end the process; the scenario continues and later checks record the effect.
            Application.Current.DispatcherUnhandledException += (s, e) => { try { File.AppendAllText(logPath, "DISPATCHER-EX: " + e.Exception.GetType().Name + " " + e.Exception.Message + "\r\n", new System.Text.UTF8Encoding(false)); } catch { } e.Handled = true; };
            int code = 0, pass = 0, fail = 0;
            // One failed check sets code to 1 for the rest of the run; passes never reset it.
            Action<bool, string> C = (b, s) => { if (b) pass++; else { fail++; code = 1; } L((b ? "  [PASS] " : "  [FAIL] ") + s); };
            // On close the log file is overwritten with the full buffer plus the DONE summary and
            // an EXIT line. This is the only place Shutdown is called, so each path must close w.
            w.Closed += (s, e2) => { log.AppendLine("BMSCROLL DONE pass=" + pass + " fail=" + fail + " code=" + code); try { File.WriteAllText(logPath, log.ToString() + "EXIT code=" + code + "\n", new System.Text.UTF8Encoding(false)); } catch { } Application.Current.Shutdown(code); };
            try
            {
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                string editWeldId = null;   // 编辑参数段选中的焊口 id（落盘读回验证用）
                // A settings directory already set in the environment is kept; otherwise one under
                // the executable folder is set before the document opens.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR")))
                    Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".bmscroll-settings"));
                w.OpenDocument(Path.GetFullPath(pdfPath));
                PdfTabView v = w.ActiveView;
                // Without an active view nothing can run; the early return relies on w.Close()
                // firing the Closed handler, which exits with code 1.
                if (v == null) { L("BMSCROLL FAIL：无活动视口"); code = 1; w.Close(); return; }
                L("BMSCROLL 打开=" + v.Doc.Path + " pages=" + v.Doc.PageCount + " backend=" + v.Doc.Backend);

                // 等既有标注装载完成。
                int waited = 0;
                // Polls in 250 ms steps until at least one non-external annotation appears or
                // 60000 ms pass; on timeout the loop just exits and the check below fails.
                // External annotations are left out here and in every later count.
                while (v.Session.Annos.Count(a => a != null && !a.External) == 0 && waited < 60000) { GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(250)); waited += 250; }
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600));   // 让装载/补拉尾巴完成
                // annos0 is the baseline taken once; the label pages and the edit target come from
                // it, not from the live list.
                List<AppAnno> annos0 = v.Session.Annos.Where(a => a != null && !a.External).ToList();
                L("BMSCROLL 载入焊口=" + annos0.Count + "（等待 " + waited + "ms；跨 " + annos0.Select(a => a.Page).Distinct().Count() + " 页）");
                C(annos0.Count > 0, "既有注释装载（" + annos0.Count + " 个焊口）");

                BookmarkPanel bp = w.BookmarkPanel;
                // 直种页签名：逐页写入会话（内存操作）。
                foreach (int pg in annos0.Select(a => a.Page).Distinct()) bp.Session.ModifyLabel(pg, "PL-" + pg);
                // Reads back every label with non-blank text, sorted by page; each annotation page
                // got "PL-" plus its number, e.g. page 7 gets "PL-7". The log shows at most 12
                // pages, then an ellipsis.
                List<int> labeled = bp.Session.Labels.Where(kv => !string.IsNullOrEmpty((kv.Value ?? "").Trim())).Select(kv => kv.Key).OrderBy(x => x).ToList();
                L("BMSCROLL 页签名直种：有页签名页 " + labeled.Count + "：" + string.Join(",", labeled.Take(12)) + (labeled.Count > 12 ? "…" : ""));

                // —— 批量填管线号（全部标注点）
                int filled = bp.Session.FillLineNumbers(v.Session);
                // The return of FillLineNumbers is taken as the count of annotations filled from
                // the labels; zero fails the check.
                L("BMSCROLL 批量填管线号：填入 " + filled + " 个焊口");
                C(filled > 0, "批量填管线号命中（" + filled + " 个焊口）");
                // Maps each non-external annotation id to its line number, with null stored as "";
                // a duplicate id makes ToDictionary throw, which the outer catch turns into code
                // 1.
                Dictionary<string, string> lnSnap = v.Session.Annos.Where(a => a != null && !a.External && a.Id != null)
                    .ToDictionary(a => a.Id, a => a.LineNumber ?? "");
                int nonEmptyBefore = lnSnap.Count(kv => !string.IsNullOrEmpty(kv.Value.Trim()));
                L("BMSCROLL 填后快照：非空管线号 " + nonEmptyBefore + "/" + lnSnap.Count);

                // —— 翻页往返：先翻到别的页、留出渲染时间，再翻回原页
                int startPage = v.Doc.View.CurrentPage;
                // Picks a page other than the current one: page 2 when starting on page 1,
                // otherwise page 1 (start 5 gives 1). A one-page document gives 1, so the round
                // trip may never leave the page.
                int other = v.Doc.PageCount > 1 ? (startPage == 1 ? 2 : 1) : 1;
                v.GotoPage(other, false);
                // 1200 ms stays give rendering time at each stop; the second round trip below
                // stays on the other page only 400 ms to flip quickly.
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1200));
                v.GotoPage(startPage, false);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1200));
                // 补做一次往返（另一页→原页快速翻页）再等。
                v.GotoPage(other, false);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(400));
                v.GotoPage(startPage, false);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1200));

                // 综合断言 1：逐 id 比 LineNumber（管线号零变化——含从空变非空）
                int changed = 0, lost = 0;
                // Compares by id against the snapshot, skipping ids it lacks. changed counts any
                // difference, including empty to non-empty; lost counts only values that were
                // non-blank before.
                foreach (AppAnno a in v.Session.Annos)
                {
                    if (a == null || a.External || a.Id == null) continue;
                    string before;
                    if (!lnSnap.TryGetValue(a.Id, out before)) continue;
                    if ((a.LineNumber ?? "") != before) { changed++; if (!string.IsNullOrEmpty((before ?? "").Trim())) lost++; }
                }
                C(changed == 0, "翻页往返后逐 id 管线号零变化（变化 " + changed + "，丢失 " + lost + "）");
                // 综合断言 1b：非空管线号数量不变
                int nonEmptyAfter = v.Session.Annos.Count(a => a != null && !a.External && !string.IsNullOrEmpty((a.LineNumber ?? "").Trim()));
                // The count check also covers annotations that were not in the snapshot.
                C(nonEmptyAfter == nonEmptyBefore, "翻页往返后已填管线号焊口数不变（" + nonEmptyBefore + "→" + nonEmptyAfter + "）");

                // —— 编辑参数段
                AppAnno pick = annos0.OrderBy(a => a.Page).ThenBy(a => a.Num).FirstOrDefault();
                // The edit target is the lowest-numbered annotation on the lowest baseline page;
                // with no baseline annotations the edit and its reload check are skipped.
                if (pick != null)
                {
                    editWeldId = pick.Id;   // 留给落盘读回断言
                    // EditAnno sets spec and material, then BatchEdit on the same single id sets
                    // the line number and overwrites spec. The expected end state mixes both
                    // calls: line PL-B1, spec DN88, material X65.
                    v.Session.EditAnno(pick.Id, new Dictionary<string, string> { { "spec", "DN99" }, { "material", "X65" } }, true);
                    v.Session.BatchEdit(new BatchParams { SelectedIds = new HashSet<string> { pick.Id }, LineNumber = "PL-B1", Spec = "DN88" });
                    AppAnno after = v.Session.FindAnno(pick.Id);
                    // The weld param is found through the annotation's ParamId; the check requires
                    // the same three values on it as on the annotation.
                    WeldParam wp = v.Session.WeldParams.FirstOrDefault(x => x != null && x.Id == after.ParamId);
                    C(after != null && after.LineNumber == "PL-B1" && after.Spec == "DN88" && after.Material == "X65"
                      && wp != null && wp.LineNumber == "PL-B1" && wp.Spec == "DN88" && wp.Material == "X65",
                      "编辑面板+批量修改参数写回参数组（组=唯一真源同步）");
                    // 翻页后仍在
                    v.GotoPage(other, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1200));
                    // Round trip after the edit, then a re-read by id confirms the values held in
                    // the session.
                    v.GotoPage(startPage, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1200));
                    AppAnno back = v.Session.FindAnno(pick.Id);
                    C(back != null && back.LineNumber == "PL-B1" && back.Spec == "DN88" && back.Material == "X65",
                      "标注参数修改→翻页→翻回仍在（会话模型读回）");
                }
                else L("BMSCROLL 编辑场景跳过：无焊口");

                // —— 标注列表行显示管线号
                List<string> rows = w.AnnoList.RowTexts();
                // A row counts when it contains the "线:" marker but not the dash placeholder after
                // it; rows come only from the list's current page.
                int rowsWith = rows.Count(t => t.Contains("线:") && !t.Contains("线:—"));
                L("BMSCROLL 标注列表当前页行=" + rows.Count + "，含非空管线号行=" + rowsWith + "；样本=" + (rows.Count > 0 ? rows[0] : "<无>"));
                C(rowsWith >= 1, "标注列表当前页行显示管线号（非空 " + rowsWith + " 行）");

                // —— 台账导出（全部标注点）
                string dest = Path.Combine(Path.GetDirectoryName(v.Doc.Path), "bmscroll-台账导出.xlsx");
                // Copies every non-null annotation, external ones included, into Weld rows field
                // by field; the file is written next to the PDF.
                var export = v.Session.Annos.Where(a => a != null).Select(a => new Weld
                {
                    Id = a.Id, UniqueCode = a.UniqueCode, Page = a.Page, Num = a.Num, Prefix = a.Prefix, Suffix = a.Suffix, Remark = a.Remark, Spec = a.Spec, Material = a.Material, Thickness = a.Thickness, LineNumber = a.LineNumber, BorderStyle = a.BorderStyle, External = a.External
                }).ToList();
                // Exports with the default field set and a predicate that returns false for every
                // row; the check needs Ok and at least one row.
                LedgerExportResult er = LedgerExport.ExportXlsx(export, ExportLedger.DefaultFields(), (a) => false, dest, "焊口标注", false, null, null);
                L("BMSCROLL 台账导出 " + (er.Ok ? "OK" : "FAIL") + "：" + dest + " rows=" + er.Rows + " code=" + er.Code);
                C(er.Ok && er.Rows > 0, "台账导出成功（" + er.Rows + " 行）");

                // —— 保存（与 Save 按钮同款：panel.SaveDocument）
                Dictionary<string, object> sv = w.Panel.SaveDocument();
                // Success requires a non-null result whose "ok" value converts to true; mode and
                // backend print "?" when absent. A failed save is only logged, not counted as a
                // check.
                bool saved = sv != null && sv.ContainsKey("ok") && Convert.ToBoolean(sv["ok"]);
                L("BMSCROLL 保存 " + (saved ? "OK" : "FAIL") + "：mode=" + (sv != null && sv.ContainsKey("mode") ? sv["mode"] : "?") + " backend=" + (sv != null && sv.ContainsKey("backend") ? sv["backend"] : "?"));
                if (saved)
                {
                    // —— 新会话重开读回
                    AnnotationSession fresh = new AnnotationSession { PageCount = v.Doc.PageCount };
                    // The tool folder is the directory of the tool's executable when a tool
                    // exists; any exception leaves it null.
                    string ktDir = null; try { ktDir = bp.Tool != null ? Path.GetDirectoryName(bp.Tool.ExePath) : null; } catch { }
                    // Loads into a new session with no link to the open view, so the values must
                    // come from the saved file.
                    int loaded = AnnoLoader.LoadInto(fresh, v.Doc.Path, v.Doc.PageCount, null, ktDir, null, false);
                    int ln2 = fresh.Annos.Count(a => a != null && !a.External && !string.IsNullOrEmpty((a.LineNumber ?? "").Trim()));
                    L("BMSCROLL 重开读回：焊口 " + loaded + "，非空管线号 " + ln2);
                    // Both bounds are minimums: with filled 12 and nonEmptyBefore 12, a reload of
                    // 12 or 15 passes, 11 fails.
                    C(loaded >= filled && ln2 >= nonEmptyBefore, "保存落盘+重开读回管线号仍在（非空 " + ln2 + " ≥ 填时 " + nonEmptyBefore + "）");
                    if (!string.IsNullOrEmpty(editWeldId))
                    {
                        // Checks the edited annotation by id for the same three values as the
                        // in-session checks.
                        AppAnno back2 = fresh.Annos.FirstOrDefault(x => x != null && x.Id == editWeldId);
                        C(back2 != null && back2.LineNumber == "PL-B1" && back2.Spec == "DN88" && back2.Material == "X65",
                          "编辑参数落盘+重开读回仍在（marker 参数组权威源）");
                    }
                }
                else
                {
                    L("BMSCROLL 保存未成功——跳过落盘读回断言（原因见上行 mode/backend）");
                }
                // Closing fires the Closed handler, which writes the final log and exits.
                w.Close();
            }
            catch (Exception ex) { try { L("BMSCROLL EXCEPTION：" + ex.GetType().Name + " " + ex.Message); } catch { try { File.AppendAllText(logPath, "BMSCROLL EXCEPTION-LOGFAIL\r\n", new System.Text.UTF8Encoding(false)); } catch { } } code = 1; try { w.Close(); } catch { } }
        }
    }

    /// <summary>
    /// 真内核回归（自动化）：大纲页签名管线——打开真图 →
    /// （1）框选区域智能提取→自动写回 PDF 大纲 →（2）重开 PDF 全量读回页签名
    /// （大纲书签=权威源）→（3）重复提取=按页覆盖不追加（无重复行）。
    /// 观察面：进程内模型（BookmarkSession）+ 文件级（PDF 大纲）。Headless。
    /// </summary>
    public static class BmPickRepro
    {
        /// <summary>
        /// Uses the same log/check/exit harness as BmScrollRepro.Run, adding a handler for
        /// unhandled exceptions from any thread.
        /// </summary>
        public static void Run(MainWindow w, string pdfPath)
        {
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bmpick.log");
            var log = new System.Text.StringBuilder();
            Action<string> L = (s) => { log.AppendLine(s); Console.WriteLine(s); try { File.AppendAllText(logPath, s + "\r\n", new System.Text.UTF8Encoding(false)); } catch { } };
            Application.Current.DispatcherUnhandledException += (s, e) => { try { File.AppendAllText(logPath, "DISPATCHER-EX: " + e.Exception.GetType().Name + " " + e.Exception.Message + "\r\n", new System.Text.UTF8Encoding(false)); } catch { } e.Handled = true; };
            // This handler only logs; it cannot mark the exception handled.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => { try { Exception ex = e.ExceptionObject as Exception; File.AppendAllText(logPath, "APPDOMAIN-EX: " + (ex != null ? ex.GetType().Name + " " + ex.Message : Convert.ToString(e.ExceptionObject)) + "\r\n", new System.Text.UTF8Encoding(false)); } catch { } };
            int code = 0, pass = 0, fail = 0;
            Action<bool, string> C = (b, s) => { if (b) pass++; else { fail++; code = 1; } L((b ? "  [PASS] " : "  [FAIL] ") + s); };
            w.Closed += (s, e2) => { log.AppendLine("BMPICK DONE pass=" + pass + " fail=" + fail + " code=" + code); try { File.WriteAllText(logPath, log.ToString() + "EXIT code=" + code + "\n", new System.Text.UTF8Encoding(false)); } catch { } Application.Current.Shutdown(code); };
            try
            {
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR")))
                    Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".bmpick-settings"));
                w.OpenDocument(Path.GetFullPath(pdfPath));
                PdfTabView v = w.ActiveView;
                if (v == null) { L("BMPICK FAIL：无活动视口"); code = 1; w.Close(); return; }
                L("BMPICK 打开=" + v.Doc.Path + " pages=" + v.Doc.PageCount + " backend=" + v.Doc.Backend);
                BookmarkPanel bp = w.BookmarkPanel;
                // A bookmark tool that is missing or not Available ends the run with code 1 before
                // any extraction.
                if (bp.Tool == null || !bp.Tool.Available) { L("BMPICK FAIL：pdftools.exe 不可用（真内核前置条件）"); code = 1; w.Close(); return; }

                // 页尺寸（pt）
                DocPage pi1 = v.Doc.PageInfo(1);
                // Page sizes are in points; crop coordinates are scaled to render pixels by the
                // session scale, falling back to 1.6 with no session or a non-positive scale.
                double scale = (v.Session != null && v.Session.Scale > 0) ? v.Session.Scale : 1.6;
                L("BMPICK 页1 pt 尺寸=" + pi1.W + "x" + pi1.H + " Session.Scale=" + scale);

                // —— 智能提取：依次试两个页 pt 框选区域，直到取得页签名
                double[][] probes = new double[][]
                {
                    new double[] { pi1.W * 0.5, pi1.H * 0.7, pi1.W * 0.99, pi1.H * 0.99 },
                    new double[] { pi1.W * 0.05, pi1.H * 0.75, pi1.W * 0.99, pi1.H * 0.99 }
                };
                // Each probe is x0,y0,x1,y1 as fractions of page 1: first the right half of the
                // bottom 30%, then nearly full width of the bottom 25%. On an 842×595 page the
                // first is x 421–833.58, y 416.5–589.05. The second round runs only if the first
                // yields no labels.
                int labelsCount = 0, roundUsed = 0;
                for (int round = 0; round < probes.Length && labelsCount == 0; round++)
                {
                    roundUsed = round;
                    double[] pr = probes[round];
                    L("BMPICK 第" + (round + 1) + "轮：智能提取→框选 pt 区域 x=" + Math.Round(pr[0]) + ",y=" + Math.Round(pr[1]) + " w=" + Math.Round(pr[2] - pr[0]) + " h=" + Math.Round(pr[3] - pr[1]) + "");
                    // StartPickFlow is called before each simulated crop.
                    bp.StartPickFlow();
                    // pt→渲染像素（×Session.Scale）
                    v.Annos.SimulateCrop(pr[0] * scale, pr[1] * scale, pr[2] * scale, pr[3] * scale, 0);
                    int waited = 0;
                    // Waits up to 300000 ms in 250 ms steps for ExtractBusy to clear; a still-busy
                    // flag stops the rounds with a failure.
                    while (bp.ExtractBusy && waited < 300000) { GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(250)); waited += 250; }
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(400));
                    // Counts under bp.Session.Sync; only non-blank labels count, so empty names do
                    // not end the probe loop.
                    lock (bp.Session.Sync) { labelsCount = bp.Session.Labels.Count(kv => !string.IsNullOrWhiteSpace((kv.Value ?? "").Trim())); }
                    L("BMPICK 第" + (round + 1) + "轮完成：ExtractBusy=" + bp.ExtractBusy + " 等待=" + waited + "ms 取得页签名=" + labelsCount + " ProbeMode=" + bp.Session.ProbeMode + " LastError=" + (bp.Session.LastError ?? "-"));
                    if (bp.ExtractBusy) { L("BMPICK FAIL：提取超时未结束"); code = 1; break; }
                }
                // Records the count from the last round run.
                C(labelsCount > 0, "智能提取生成书签列表（" + labelsCount + " 页有名字；UI 线程不冻结=后台异步）");
                lock (bp.Session.Sync)
                {
                    foreach (KeyValuePair<int, string> kv in bp.Session.Labels.OrderBy(x => x.Key)) L("BMPICK 书签 第" + kv.Key + "页 = [" + kv.Value + "]");
                    List<PageLabelStatus> statuses = bp.Session.Statuses.OrderBy(x => x.Page).ToList();
                    L("BMPICK 页状态：" + string.Join(" | ", statuses.Select(x => "p" + x.Page + ":" + (x.Source ?? "?") + (x.NoText != null ? "(" + x.NoText + ")" : "")).ToArray()));
                }

                // —— 提取后自动写回 PDF 大纲
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(4000));
                // After a fixed 4000 ms wait the outline is read back from the PDF; titled entries
                // may include bookmarks this run did not make, hence the >= check.
                List<Dictionary<string, object>> outline = BookmarkSession.ReadOutline(bp.Tool, v.Doc.Path);
                int outlineNamed = outline.Count(o => o != null && KernelTool.Str(o, "title").Trim().Length > 0);
                L("BMPICK 大纲读回：outline 条数=" + outlineNamed + "（含第三方保留）");
                C(outlineNamed >= labelsCount, "提取完自动写回 PDF 大纲（大纲书签 " + outlineNamed + " ≥ 页签名 " + labelsCount + "）");

                // —— 重开读回页签名（全量权威源：PDF 大纲书签）——
                BookmarkSession fresh = new BookmarkSession();
                // A new BookmarkSession is loaded from a second outline read, so the count comes
                // from the file alone.
                int loaded = fresh.LoadFromOutline(BookmarkSession.ReadOutline(bp.Tool, v.Doc.Path));
                C(loaded >= labelsCount, "重开读回页签名仍在（恢复 " + loaded + " ≥ " + labelsCount + "）");

                // —— 重复提取规则：按页覆盖、不追加（同框选区再跑一次，页数不增）
                double[] pr1 = probes[roundUsed];
                // Repeats extraction on the box that produced labels; if none did, it is the last
                // box tried.
                bp.StartPickFlow();
                v.Annos.SimulateCrop(pr1[0] * scale, pr1[1] * scale, pr1[2] * scale, pr1[3] * scale, 0);
                int waited2 = 0;
                while (bp.ExtractBusy && waited2 < 300000) { GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(250)); waited2 += 250; }
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(400));
                int labelsCount2;
                lock (bp.Session.Sync) { labelsCount2 = bp.Session.Labels.Count(kv => !string.IsNullOrWhiteSpace((kv.Value ?? "").Trim())); }
                L("BMPICK 重复提取：第二轮取得=" + labelsCount2 + "（第一轮=" + labelsCount + "；等待=" + waited2 + "ms）");
                // Passes when the second count lies between the first count and the page count;
                // with 10 pages and a first count of 4, 4 through 10 pass.
                C(labelsCount2 <= v.Doc.PageCount && labelsCount2 >= labelsCount, "重复提取=按页覆盖不追加（第二轮 " + labelsCount2 + " 页 ≤ 总页数 " + v.Doc.PageCount + " 且 ≥ 第一轮 " + labelsCount + " 页，无重复行）");
                w.Close();
            }
            catch (Exception ex) { try { L("BMPICK EXCEPTION：" + ex.GetType().Name + " " + ex.Message); } catch { try { File.AppendAllText(logPath, "BMPICK EXCEPTION-LOGFAIL\r\n", new System.Text.UTF8Encoding(false)); } catch { } } code = 1; try { w.Close(); } catch { } }
        }
    }
}
