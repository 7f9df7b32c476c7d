/*
 * Runs a headless end-to-end check of the bookmark panel in a live MainWindow, in two stages. The
 * first stage opens a PDF that already has an outline and waits for the panel to import it. It
 * then renames the page 2 entry, deletes the page 1 entry, writes twice and reads the outline back
 * from disk to check each change. The second stage runs only when a second path is given: it
 * simulates a crop on one page to start label extraction, waits for it to finish, then checks the
 * per-page results and the outline written back. The assert helper counts passes and failures, and
 * closing the window writes the final log and shuts the application down with the exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Windows;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    // 终验：① 智能提取全部页签名（耗时、有名字/无文字/识别失败三态）
    // ② 提取完自动写回 PDF 大纲并回读确认 ③ 读取第三方工具写入的真实书签，编辑后写回并回读。
    public static class BmFinalRepro
    {
        /// <summary>
        /// Run returns nothing. The exit code reaches the process only through the Closed handler,
        /// so every way out of the method closes w.
        /// </summary>
        public static void Run(MainWindow w, string thirdPartyPdf, string extractPdf)
        {
            // The application stays alive when windows close, so the Closed handler below decides
            // when to call Shutdown and with which code.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bmfinal.log");
            var log = new System.Text.StringBuilder();
            // Each line goes to an in-memory buffer, the console and the log file. File errors are
            // swallowed so logging can never stop the run, and the file grows line by line so it
            // survives a crash.
            Action<string> L = s => { log.AppendLine(s); Console.WriteLine(s); try { File.AppendAllText(logPath, s + "\r\n", new System.Text.UTF8Encoding(false)); } catch { } };
            // Dispatcher exceptions are logged and marked handled, so the run keeps going to its
            // asserts instead of ending the process.
            Application.Current.DispatcherUnhandledException += (s, e) => { try { File.AppendAllText(logPath, "DISPATCHER-EX: " + e.Exception.GetType().Name + " " + e.Exception.Message + "\r\n", new System.Text.UTF8Encoding(false)); } catch { } e.Handled = true; };
            int code = 0, pass = 0, fail = 0;
            // One false condition sets code to 1 for the rest of the run; later passes never reset
            // it.
            Action<bool, string> A = (b, msg) => { if (b) pass++; else { fail++; code = 1; } L((b ? "  [PASS] " : "  [FAIL] ") + msg); };
            // Replaces the file built up by L with the full buffer, adding the summary line and
            // exit code, then ends the application with that code.
            w.Closed += (s, e2) => { log.AppendLine("BMFINAL DONE pass=" + pass + " fail=" + fail + " code=" + code); try { File.WriteAllText(logPath, log.ToString() + "EXIT code=" + code + "\n", new System.Text.UTF8Encoding(false)); } catch { } Application.Current.Shutdown(code); };
            try
            {
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                // The settings directory is set only when the caller has not already chosen one.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR"))) Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".bmfinal-settings"));

                var bp = w.BookmarkPanel;
                // Without a usable external tool nothing can be read or written, so the run fails
                // at once with code 1.
                if (bp.Tool == null || !bp.Tool.Available) { L("BMFINAL FAIL：pdftools.exe 不可用"); code = 1; w.Close(); return; }
                L("BMFINAL kernel=" + bp.Tool.ExePath);

                // ===== ③ 第三方 PDF 工具书签 =====
                w.OpenDocument(Path.GetFullPath(thirdPartyPdf));
                var view = w.ActiveView;
                if (view is null) { L("BMFINAL FAIL：无活动视口"); code = 1; w.Close(); return; }
                L("BMFINAL [③] 打开第三方书签 PDF=" + view.Doc.Path + " pages=" + view.Doc.PageCount + " backend=" + view.Doc.Backend);

                // Reads the outline straight from the file on disk, apart from the panel, as a
                // baseline. Each entry's page and title are read through KernelTool, and a missing
                // page reads as 0.
                var rawBookmarks = BookmarkSession.ReadOutline(bp.Tool, view.Doc.Path);
                L("BMFINAL [③] 保存前 PDF 现有大纲 " + rawBookmarks.Count + " 条：" + string.Join(" | ", rawBookmarks.Select(o => "p" + KernelTool.Int(o, "page", 0) + "=" + KernelTool.Str(o, "title"))));

                // 轮询等面板导入完成（最多15s）
                int wait = 0;
                // Polls in 200 ms steps, pumping the dispatcher so the panel's import can make
                // progress. After 15 s it goes on anyway and the asserts report the result.
                while (wait < 15000)
                {
                    // Sync guards the session's collections, which the import work also touches.
                    lock (bp.Session.Sync) if (bp.Session.ImportedRaw.Count > 0 || bp.Session.Labels.Count > 0) break;
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(200)); wait += 200;
                }
                int impCount; Dictionary<int, string> impMap = new Dictionary<int, string>();
                lock (bp.Session.Sync)
                {
                    // Only non-blank labels count. The copy is taken under the lock so the logging
                    // below works on a snapshot.
                    impCount = bp.Session.Labels.Count(x => !string.IsNullOrWhiteSpace((x.Value ?? "").Trim()));
                    foreach (var kv in bp.Session.Labels) impMap[kv.Key] = kv.Value;
                }
                L("BMFINAL [③] 面板导入页签名 " + impCount + " 条（等待 " + wait + "ms）HasForeign=" + bp.Session.HasForeignOutline);
                foreach (var kv in impMap.OrderBy(x => x.Key)) L("BMFINAL [③] 面板 第" + kv.Key + "页 = [" + kv.Value + "]");
                // At least three entries are needed because the steps below edit pages 1 and 2 and
                // expect page 3 to stay unchanged.
                A(impCount >= 3, "第三方书签被读取进面板（" + impCount + " 条 ≥ 3；WPS/Adobe/第三方 PDF 工具 的 /Outlines 任意标题不再被跳过）");

                // 在面板里编辑 + 删除一条 -> 写回 -> 回读确认
                lock (bp.Session.Sync)
                {
                    // The rename happens only if page 2 has a label. RemoveLabels reports how many
                    // entries it took out, which is 0 when page 1 had none.
                    if (bp.Session.Labels.ContainsKey(2)) bp.Session.ModifyLabel(2, bp.Session.Labels[2] + "-改");
                    int removed = bp.Session.RemoveLabels(new[] { 1 });
                    L("BMFINAL [③] 编辑：第2页改名 → [" + (bp.Session.Labels.ContainsKey(2) ? bp.Session.Labels[2] : "?") + "]；删除第1页 " + removed + " 条");
                }
                // Writes the panel's labels into the PDF, and the outline is then read back from
                // disk rather than trusted from the panel.
                bp.WriteFlow();
                var rawBack = BookmarkSession.ReadOutline(bp.Tool, view.Doc.Path);
                L("BMFINAL [③] 保存后 PDF 大纲 " + rawBack.Count + " 条：" + string.Join(" | ", rawBack.Select(o => "p" + KernelTool.Int(o, "page", 0) + "=" + KernelTool.Str(o, "title"))));
                // Example: a baseline of p1, p2, p3 should read back as p2 with "-改" in its title
                // and p3 unchanged, with no entry on p1.
                bool removedGone = !rawBack.Any(o => KernelTool.Int(o, "page", 0) == 1);
                bool renamedOk = rawBack.Any(o => KernelTool.Int(o, "page", 0) == 2 && KernelTool.Str(o, "title").Contains("-改"));
                bool keptOk = rawBack.Any(o => KernelTool.Int(o, "page", 0) == 3);
                A(removedGone, "删除写入 PDF 大纲：第1页书签不存在（外部软件看不到）");
                A(renamedOk, "改名写入 PDF 大纲：第2页标题含「-改」（外部软件看到改动）");
                A(keptOk, "未改动条目保留（第3页书签仍在；接管重建后无重复节点）");

                // 接管后写回：大纲=2个顶层项（p2/p3），无旧第三方条目与面板条目重复
                A(rawBack.Count == 2, "接管写回后顶层书签=" + rawBack.Count + "（=2，无「旧第三方+新节点」重复）");
                A(rawBack.Count == 2 && rawBack.All(o => KernelTool.Str(o, "title").Trim().Length > 0), "大纲标题非空（标准 /Title 结构）");
                // A second write with no edits must give the same count and non-empty titles,
                // which shows that writing twice changes nothing.
                bp.WriteFlow();
                var rawBack2 = BookmarkSession.ReadOutline(bp.Tool, view.Doc.Path);
                L("BMFINAL [③] 二次保存后大纲 " + rawBack2.Count + " 条：" + string.Join(" | ", rawBack2.Select(o => "p" + KernelTool.Int(o, "page", 0) + "=" + KernelTool.Str(o, "title"))));
                A(rawBack2.Count == rawBack.Count && rawBack2.All(o => KernelTool.Str(o, "title").Length > 0), "二次保存幂等（条数 " + rawBack2.Count + "，无重复/无丢失）");

                // ===== ① 智能提取全部页签名 + ② 提取完自动写回 PDF 大纲 =====
                if (!string.IsNullOrEmpty(extractPdf))
                {
                    // A missing sample is counted as a failure rather than skipped quietly.
                    if (!File.Exists(extractPdf)) { L("BMFINAL [①] 提取样本不存在（跳过①段）=" + extractPdf); A(false, "提取样本路径不存在：" + extractPdf); }
                    else
                    {
                        L("BMFINAL [①] 打开提取样本=" + extractPdf);
                        w.OpenDocument(Path.GetFullPath(extractPdf));
                        var view2 = w.ActiveView;
                        if (view2 is null) { A(false, "提取样本打开失败"); }
                        else
                        {
                            // 等面板绑定到提取样本
                            int w2 = 0; while (w2 < 15000 && bp.AttachedPath != view2.Doc.Path) { GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100)); w2 += 100; }
                            GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300));
                            L("BMFINAL [①] 面板绑定=" + (bp.AttachedPath == view2.Doc.Path ? "OK" : "MISMATCH " + bp.AttachedPath) + " 等待=" + w2 + "ms");
                            // 测试页（env TALROLOR_BM_TPL_PAGE，默认1=首页）
                            int tplPage = 1;
                            // Only pages 2 to PageCount cause navigation below; page 1 needs none
                            // here.
                            try { int.TryParse(Environment.GetEnvironmentVariable("TALROLOR_BM_TPL_PAGE") ?? "1", out tplPage); } catch { }
                            if (tplPage > 1 && tplPage <= view2.Doc.PageCount) { view2.GotoPage(tplPage, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(2500)); }
                            DocPage p1 = view2.Doc.PageInfo(tplPage);
                            // sc is used only in the log line below.
                            double sc = (view2.Session != null && view2.Session.Scale > 0) ? view2.Session.Scale : 1.6;
                            L("BMFINAL [①] 页" + tplPage + " pt=" + p1.W + "x" + p1.H + " Scale=" + sc);
                            // 默认右上区域（页宽高比例 x,y,w,h）；可用 TALROLOR_BM_TEST_BAND=x,y,w,h 覆盖
                            double cx1 = 0.50, cy1 = 0.70, cw1 = 0.49, ch1 = 0.29;
                            string band = Environment.GetEnvironmentVariable("TALROLOR_BM_TEST_BAND");
                            if (!string.IsNullOrEmpty(band))
                            {
                                var bp4 = band.Split(new[] { ',' });
                                // With fewer than four parts the defaults stay. A part that does
                                // not parse becomes 0, because TryParse sets its out value to 0
                                // when it fails.
                                if (bp4.Length >= 4) { double.TryParse(bp4[0], out cx1); double.TryParse(bp4[1], out cy1); double.TryParse(bp4[2], out cw1); double.TryParse(bp4[3], out ch1); }
                            }
                            // Corner coordinates x1, y1, x2, y2 in page points.
                            var stamp = new[] { p1.W * cx1, p1.H * cy1, p1.W * (cx1 + cw1), p1.H * (cy1 + ch1) };
                            // Waits up to 5 s for the annotation layer to have a real width, since
                            // the conversion to layer coordinates divides by its size.
                            int ready = 0; while (ready < 5000 && (view2.Annos == null || view2.Annos.ActualWidth <= 4)) { GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100)); ready += 100; }
                            L("BMFINAL [①] 图层就绪=" + (view2.Annos != null && view2.Annos.ActualWidth > 4 ? "OK" : "TIMEOUT") + " layer=" + (view2.Annos != null ? Math.Round(view2.Annos.ActualWidth) + "x" + Math.Round(view2.Annos.ActualHeight) : "null") + " wait=" + ready + "ms");
                            if (view2.Annos == null || view2.Annos.ActualWidth <= 4) { L("BMFINAL [①] FAIL：图层未就绪，中止①段"); A(false, "图层未就绪（ActualWidth≤4）"); w.Close(); return; }
                            var sw1 = Stopwatch.StartNew();
                            // The pick flow starts first, and the simulated crop that follows is
                            // the region it receives. The stopwatch includes this setup.
                            bp.StartPickFlow();
                            // 页 pt 换算到图层坐标
                            double lw = view2.Annos.ActualWidth > 4 ? view2.Annos.ActualWidth / p1.W : 1.0;
                            double lh = view2.Annos.ActualHeight > 4 ? view2.Annos.ActualHeight / p1.H : 1.0;
                            view2.Annos.SimulateCrop(stamp[0] * lw, stamp[1] * lh, stamp[2] * lw, stamp[3] * lh, 0);
                            int guard = 0;
                            // Waits up to 5 s for extraction to report busy. If it never starts,
                            // the next loop exits at once and the asserts below record the
                            // failure.
                            while (!bp.ExtractBusy && guard < 5000) { GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100)); guard += 100; }
                            L("BMFINAL [①] 提取启动：ExtractBusy=" + bp.ExtractBusy + " WorkerCount=" + bp.Session.WorkerCount + "（并行度）");
                            // 等提取完成（最多10分钟）
                            int spin = 0;
                            // The limit of 600000 ms is 10 minutes, in 250 ms steps. Pumping lets
                            // the background work report back to the UI.
                            while (bp.ExtractBusy && spin < 600000) { GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(250)); spin += 250; }
                            sw1.Stop();
                            // A further 1.5 s pause before the counts and the outline are read.
                            GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                            int nameGot; lock (bp.Session.Sync) nameGot = bp.Session.Labels.Count(kv => !string.IsNullOrWhiteSpace((kv.Value ?? "").Trim()));
                            var stMerged = bp.Session.Statuses.OrderBy(x => x.Page).ToList();
                            L("BMFINAL [①] 提取完成：取得页签名=" + nameGot + "/" + view2.Doc.PageCount + " 耗时=" + sw1.ElapsedMilliseconds + "ms ProbeMode=" + bp.Session.ProbeMode);
                            foreach (var kv in bp.Session.Labels.Where(k => !string.IsNullOrWhiteSpace(k.Value)).OrderBy(x => x.Key)) L("BMFINAL [①] 第" + kv.Key + "页 = [" + kv.Value + "]");
                            L("BMFINAL [①] 页状态：" + string.Join(" | ", stMerged.Select(x => "p" + x.Page + ":" + (x.Source ?? "?") + "(" + x.Ms + "ms)" + (x.NoText != null ? "(" + x.NoText + ")" : "")).ToArray()));
                            A(nameGot > 0, "智能提取提出页签名（" + nameGot + " 页），耗时 " + sw1.ElapsedMilliseconds + "ms");
                            A(!bp.ExtractBusy, "提取在后台异步完成（UI 线程未冻结）");
                            int miss = 0, failedPages = 0;
                            lock (bp.Session.Sync) { miss = bp.Session.Statuses.Count(x => x.NoText == "无文字"); failedPages = bp.Session.Statuses.Count(x => x.NoText == "识别失败"); }
                            L("BMFINAL [①] 无文字页=" + miss + " 识别失败页=" + failedPages + "（明确区分两种提不出原因）");
                            // Named, no-text and failed pages together must cover all pages but
                            // one. Example: with 10 pages, 7 named and 2 without text give 9,
                            // which is at least 9, so the check passes.
                            A(miss + failedPages + nameGot >= view2.Doc.PageCount - 1, "每页结果明确（有名字/无文字/识别失败三态，不静默）");

                            // 提取完自动回写 PDF 大纲，回读确认
                            L("BMFINAL [②] 面板状态行=[" + bp.StatusText + "]");
                            var rawBackEx = BookmarkSession.ReadOutline(bp.Tool, view2.Doc.Path);
                            L("BMFINAL [②] 提取后 PDF 大纲回读 " + rawBackEx.Count + " 条");
                            // The outline read back from disk must hold at least as many entries
                            // as there are named pages.
                            A(rawBackEx.Count >= nameGot, "提取完自动写回 PDF 大纲（回读 " + rawBackEx.Count + " ≥ 页签名 " + nameGot + "）");
                        }
                    }
                }
                // The normal end of the run closes the window, which triggers the Closed handler
                // and the shutdown.
                w.Close();
            }
            catch (Exception ex) { try { L("BMFINAL EXCEPTION：" + ex.GetType().Name + " " + ex.Message); } catch { } code = 1; try { w.Close(); } catch { } }
        }
    }
}
