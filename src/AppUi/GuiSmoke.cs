/*
 * Drives one real WPF main window through the product's own flows in sequence (open, recognise,
 * export, bookmarks, stickers, test packages, reports, column cuts, batch recognition, import,
 * theme, shortcuts, diagnostics, update check) and turns the results into a log file and a process
 * exit code. Run opens the PDF, then queues all checks as one dispatcher callback that shares the
 * active view, the recognition and bookmark panels, and the export directory across step groups.
 * Each group has its own try/catch, so an exception marks code as 1 and the next group still runs.
 * Asynchronous panel work is awaited by PumpFor, which keeps the UI thread processing messages for
 * a fixed time. Every path ends in w.Close(), and the Closed handler writes the final log and
 * calls Shutdown(code).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
using TelsaTro.TalrolorClients.Mock;
using TorvoFen;

namespace TelsaTro.AppUi
{
    // GUI 冒烟：起一次真 WPF 窗口，走产品同一条链路（打开→识别→导出→书签→贴图→试压包→主题/快捷键/诊断包/更新检测），
    // 每步结果写入程序目录下的 guismoke.log，并以退出码收口。
    internal static class GuiSmoke
    {
        /// <summary>
        /// Blocks the caller for about dur while still running dispatcher work, by pushing a nested
        /// frame that a one-shot timer ends. It must be called on the UI thread. Queued callbacks,
        /// bindings and async continuations run during the wait. The wait loops below count elapsed
        /// time as the sum of these intervals, so a budget such as 20000 means 200 pumps of 100 ms,
        /// not wall-clock time.
        /// </summary>
        public static void PumpFor(TimeSpan dur)
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = dur };
            // The tick stops the timer first so it fires once, then clears Continue so PushFrame
            // returns. Exceptions are swallowed so a failing tick cannot escape into the nested
            // frame.
            timer.Tick += (s, e) => { try { timer.Stop(); frame.Continue = false; } catch { } };
            timer.Start();
            // Returns only after frame.Continue is set to false by the tick above.
            Dispatcher.PushFrame(frame);
        }

        public static void Run(MainWindow w, string pdfPath)
        {
            // The log sits next to the executable, not next to the PDF or in the export directory.
            string logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guismoke.log");
            var log = new System.Text.StringBuilder();
            // L only appends to the in-memory buffer. Nothing reaches disk until one of the
            // explicit WriteAllText calls or the Closed handler.
            Action<string> L = s => { log.AppendLine(s); };
            // Starts at 0 and is only ever set to 1. The Closed handler reads it when the window
            // closes, so any step that sets it before w.Close() decides the exit code.
            int code = 0;

            // 冒烟由 Closed→Shutdown(code) 收口，关窗前不自动退出。
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The Closed handler is the only place that calls Shutdown(code), because ShutdownMode
            // is OnExplicitShutdown. Every path that calls w.Close(), including the early FAIL
            // returns at the open and recognition steps and the setup catch when OpenDocument
            // throws, relies on it to write the final log with the "EXIT code=" line and end the
            // process. So it is registered before anything can close the window.
            w.Closed += (s, e2) => { try { System.IO.File.WriteAllText(logPath, log.ToString() + "EXIT code=" + code + "\n", new System.Text.UTF8Encoding(false)); } catch { } Application.Current.Shutdown(code); };
            try
            {
                // The path is made absolute before opening. If OpenDocument throws, the setup
                // catch at the bottom logs the error and closes the window.
                w.OpenDocument(System.IO.Path.GetFullPath(pdfPath));
                // The checks run later as a dispatcher callback, after work that is already
                // queued. That work includes anything OpenDocument queued, so ActiveView can be
                // read inside the callback.
                w.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var view = w.ActiveView;
                        // Without an active view none of the later steps can run, so this path
                        // fails and closes at once.
                        if (view == null) { L("STEP-OPEN FAIL：无活动视口"); code = 1; w.Close(); return; }
                        L("STEP-OPEN OK：" + view.Doc.Path + " pages=" + view.Doc.PageCount + " backend=" + view.Doc.Backend);

                        var rp = w.RecogPanel;
                        // 数据准备：mock 客户端时载入合成样张 fixture
                        var mm = rp.Ocr as MatOcrMockClient;
                        // The synthetic fixture rows load only when the panel's OCR client is the
                        // mock type. With any other client the page is recognised by that client
                        // as it is.
                        if (mm != null) mm.SetFixtureRows(MockMatOcr.DefaultFixtureRows);
                        var or = rp.RecognizeCurrentPage();
                        // A null result and a result with Ok false both end the run here, because
                        // every later recognition step builds on this table.
                        if (or == null || !or.Ok) { L("STEP-RECOG FAIL：" + (or == null ? "null" : or.Error)); code = 1; w.Close(); return; }
                        L("STEP-RECOG OK：第 " + or.Page + " 页 " + (or.Table != null ? or.Table.Rows.Count : 0) + " 行（缓存命中=" + or.CacheHit + "）");

                        var dir = Environment.GetEnvironmentVariable("TALROLOR_GUISMOKE_DIR");
                        // Example: with the variable unset and the PDF at D:\a\x.pdf, dir is D:\a.
                        if (string.IsNullOrEmpty(dir)) dir = System.IO.Path.GetDirectoryName(view.Doc.Path);
                        // Exports go to TALROLOR_GUISMOKE_DIR when set, otherwise next to the PDF. The
                        // bookmark and later wave steps reuse the same directory.
                        rp.ExportDir = dir;
                        var xlsx = System.IO.Path.Combine(dir, "GUI冒烟-识别导出.xlsx");
                        var aoa = RecogExport.BuildSingleAoa(or.Table, or.Page, "");
                        var er = RecogExport.ExportXlsx(xlsx, aoa, "识别表");
                        // This step only logs its result. A failed export leaves code unchanged,
                        // as do the two bookmark steps below.
                        L("STEP-EXPORT " + (Convert.ToBoolean(er["ok"]) ? "OK：" : "FAIL：") + xlsx + " rows=" + er["rows"]);

                        // 书签抽取 → 写入书签
                        var bp = w.BookmarkPanel;
                        bp.ExportDir = dir;
                        bp.ExtractFlow();
                        // Counts the per-page statuses whose Source is "vector"; the line after
                        // also counts statuses flagged Garble.
                        var vecCount = bp.Session.Statuses.FindAll(x => x.Source == "vector").Count;
                        L("STEP-BOOKMARK EXTRACT：pages=" + bp.Session.Statuses.Count + " vector=" + vecCount + " garble=" + bp.Session.Statuses.FindAll(x => x.Garble).Count);
                        // Writes using the statuses produced by ExtractFlow. The result is only
                        // reported through LastError and does not affect code.
                        bp.WriteFlow();
                        L("STEP-OUTLINE WRITE：见面板状态（" + bp.Session.LastError + "）");

                        // ===== 波 4 GUI 冒烟 =====
                        var t4 = System.IO.Path.Combine(dir, "波4冒烟");
                        // A failure to create the folder is ignored here. Writes into it later
                        // throw, and the wave catch reports them.
                        try { System.IO.Directory.CreateDirectory(t4); } catch { }
                        try
                        {
                            // STEP-TIETU（M1/M2）：添加贴图并移动
                            var tt = w.TietuPanel;
                            // The sticker panel is attached to the active view before the session
                            // is changed directly.
                            tt.Attach(view);
                            // Adds a 120 by 60 sticker at (60, 60) on the current page. Its
                            // content is a data URI built from the fixed bytes.
                            var nt = view.Session.AddSticker(view.Doc.View.CurrentPage, 60, 60, 120, 60,
                                "data:image/png;base64," + Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }));
                            // Moves the new sticker by 5 and 5. The logged X and Y are read from
                            // nt afterwards, together with the pages the session reports as
                            // changed.
                            view.Session.MoveSticker(nt.Id, 5, 5);
                            L("STEP-TIETU OK：贴图 " + nt.Id + " 第" + nt.Page + "页 移动后(" + nt.X + "," + nt.Y + ")；贴图变动页=" + string.Join(",", view.Session.StickerChangedPages()));

                            // STEP-ZJ（M3）：单行计算 G13-4-C-1880-509
                            var zjOne = ZjCalcCore.CalcOne("G13-4-C-1880-509", 1);
                            L("STEP-ZJ OK：G13-4-C-1880-509 行数=" + zjOne.Rows.Count + " 单套重=" + zjOne.UnitWeight + "kg（现役版口径 ±5%）");

                            // STEP-GARMETEC（M4）：试压包批量（表头 + 2 行）
                            const string pipeNo = "PL-201";
                            // The first row is the header. The page column holds a list ("1,3,5")
                            // in one row and a range ("2-4") in the other, so both page forms go
                            // through one batch.
                            var pkgRows = new List<string[]>
                            {
                                new[] { "页码", "管线号", "试压包编号" },
                                new[] { "1,3,5", pipeNo, "TP-01" },
                                new[] { "2-4", pipeNo, "TP-02" },
                            };
                            // Uses the bookmark panel's tool on the open PDF and writes its
                            // outputs into the wave-4 folder. Its ok, okCount and failCount are
                            // logged but do not change code.
                            var garmetec = TelsaTro.AppCore.GarmetecCore.RunAll(bp.Tool, view.Doc.Path, pkgRows, t4);
                            L("STEP-GARMETEC " + (TelsaTro.AppCore.KernelTool.Truthy(garmetec, "ok") ? "OK" : "FAIL")
                                + "：成功=" + garmetec["okCount"] + " 失败=" + garmetec["failCount"]);

                            // STEP-LEDGER：导出焊口台账 xlsx
                            var weldsReal = view.Session.Annos.Where(a => a != null).Select(a => new Weld
                            {
                                Id = a.Id, UniqueCode = a.UniqueCode, Page = a.Page, Num = a.Num, Prefix = a.Prefix,
                                Suffix = a.Suffix, Remark = a.Remark, Spec = a.Spec, Material = a.Material, Thickness = a.Thickness,
                                LineNumber = a.LineNumber, BorderStyle = a.BorderStyle, External = a.External,
                            }).ToList();
                            // Exports with the default field set into the wave-4 folder. Ok, Rows
                            // and Code are logged only.
                            var ledger = TelsaTro.AppCore.LedgerExport.ExportXlsx(weldsReal, TorvoFen.ExportLedger.DefaultFields(), w2 => false,
                                System.IO.Path.Combine(t4, "GUI冒烟-台账.xlsx"), "焊口标注", false, null, null);
                            L("STEP-LEDGER " + (ledger.Ok ? "OK" : "FAIL") + "：行=" + ledger.Rows + " code=" + ledger.Code);

                            // 删除刚添加的贴图
                            view.Session.RemoveSticker(nt.Id);
                            // The changed-page list is logged again so it can be compared with the
                            // list logged after the add.
                            L("STEP-TIETU-UNDO OK：删除贴图后 StickerChangedPages=" + string.Join(",", view.Session.StickerChangedPages()));
                        }
                        catch (Exception e4) { L("STEP-W4 EXCEPTION：" + e4.Message); code = 1; }

                        // ===== 波 5 试压包报告 GUI 冒烟（离线桩：HttpHook/TokenHook）=====
                        try
                        {
                            var sp = w.GarmetecPanel;
                            // Test-package report panel: the gate is forced open, and data source,
                            // project and output folder are set before LoadDataFlow.
                            sp.Attach(view);
                            sp.ReportGate = () => true;
                            sp.OpenFolderOnDone = false;
                            var ds = System.IO.Path.Combine(t4, "smoke-数据源.xlsx");
                            // A file only has to exist at the DataSource path. Its content is the
                            // UTF-8 text written here.
                            System.IO.File.WriteAllBytes(ds, System.Text.Encoding.UTF8.GetBytes("dummy-xlsx"));
                            var outDir = System.IO.Path.Combine(t4, "garmetec-report");
                            var docxBytes = new byte[] { 0x50, 0x4B, 0x03, 0x04, 0x42, 0x42 };
                            // The static hooks replace token and HTTP calls for every GarmetecCore
                            // user. The finally block resets them to null, so later steps and any
                            // failure path do not keep the stubs.
                            GarmetecCore.TokenHook = () => "tk.smoke";
                            // Answers only the three report paths. Any other path gets ok=false
                            // with a message, so an unexpected call shows up in the panel status.
                            GarmetecCore.HttpHook = (server, path, body, timeoutMs) =>
                            {
                                if (path == "/api/report/pkgs") return new Dictionary<string, object> { { "ok", true }, { "data", new Dictionary<string, object> { { "pkgs", new List<string> { "TP-01", "TP-02" } } } } };
                                // The pack answer carries the same fileName on every call. The
                                // TP-02 file check below passes only if the output names are taken
                                // from the package ids.
                                if (path == "/api/report/pack") return new Dictionary<string, object> { { "ok", true }, { "data", new Dictionary<string, object> { { "docxB64", Convert.ToBase64String(docxBytes) }, { "fileName", "TP-01_试压包.docx" } } } };
                                if (path == "/api/report/template") return new Dictionary<string, object> { { "ok", true }, { "data", new Dictionary<string, object> { { "fileB64", Convert.ToBase64String(docxBytes) }, { "fileName", "试压包数据源模板.xlsx" } } } };
                                return new Dictionary<string, object> { { "ok", false }, { "message", "未知路径" } };
                            };
                            // All three properties are set before the load flow starts, and the
                            // stub hooks are already installed.
                            sp.DataSource = ds; sp.ProjectName = "冒烟项目"; sp.OutputDir = outDir;
                            // 异步加载：Pump 让回调回到 UI 线程后再断言
                            sp.LoadDataFlow();
                            // Gives the load 1.2 s of dispatcher time so its callback can update
                            // PkgCount before the check.
                            PumpFor(TimeSpan.FromMilliseconds(1200));
                            // Two is the number of packages the pkgs stub returns.
                            bool loaded = sp.PkgCount == 2;
                            sp.SelectAllPkgs();
                            sp.GenFlow();
                            // Generation gets 1.5 s. Both expected documents must exist in outDir
                            // for the step to pass.
                            PumpFor(TimeSpan.FromMilliseconds(1500));
                            bool wrote = System.IO.File.Exists(System.IO.Path.Combine(outDir, "TP-01_试压包.docx"))
                                         && System.IO.File.Exists(System.IO.Path.Combine(outDir, "TP-02_试压包.docx"));
                            L("STEP-GARMETEC-REPORT " + (loaded && wrote ? "OK" : "FAIL") + "：列表=" + sp.PkgCount + "包 状态=" + sp.StatusText);
                            if (!(loaded && wrote)) code = 1;
                        }
                        catch (Exception e5) { L("STEP-GARMETEC-REPORT EXCEPTION：" + e5.Message); code = 1; }
                        finally { GarmetecCore.HttpHook = null; GarmetecCore.TokenHook = null; }

                        // ===== 波 C GUI 冒烟（选框预览、列线、单页/批量识别、页号自愈、批量贴图、表格导入、页签名框选）=====
                        try
                        {
                            TabItem set = null;
                            // Finds the side tab whose Tag is "set". If several match, the last
                            // one wins.
                            foreach (TabItem ti in w.SideTabs.Items) { if (Convert.ToString(ti.Tag) == "set") set = ti; }
                            // Passes only if opening the document left that tab selected.
                            bool setOpen = set != null && w.SideTabs.SelectedItem == set;
                            L("STEP-C-SETTAB " + (setOpen ? "OK" : "FAIL") + "：打开文件后左栏页签=编号设置");
                            if (!setOpen) code = 1;

                            // 选框后自动识别预览（无旧列线）
                            rp.ApplyCropRect(10, 10, 310, 120);
                            PumpFor(TimeSpan.FromMilliseconds(1200));
                            var crop = rp.PreviewReady && rp.ColCuts == null;
                            L("STEP-C-OCRFLOW-PREVIEW " + (crop ? "OK" : "FAIL") + "：框选后选区预览渲染就绪（无旧列线）");

                            // 列线调校
                            rp.AddColCutForSmoke(160); // 页空间 pt
                            // After one added cut at 160 pt, exactly one positive value is
                            // expected.
                            var cutsVal = rp.ColCuts;
                            var cut = cutsVal != null && cutsVal.Length == 1 && cutsVal[0] > 0;
                            L("STEP-C-OCRFLOW-CUTS " + (cut ? "OK" : "FAIL") + "：列线调校（1 条，x=" + (cutsVal != null ? cutsVal[0] : -1) + "pt）");
                            if (!crop || !cut) code = 1;

                            // 模拟主画布单击画列线：DIP = 页 pt × zoom ÷ dpiScale
                            double m44 = view.Annos.Zoom > 0 ? view.Annos.Zoom
                                       : view.Doc.View.Zoom > 0 ? view.Doc.View.Zoom : 1d;
                            double sx44 = view.Annos.DpiScale > 0 ? view.Annos.DpiScale : 1d;
                            // Example: zoom 1.5 and DPI scale 1.25 give dipX = 170 × 1.5 ÷ 1.25 =
                            // 204 DIP, which maps back to 170 pt on the page.
                            double dipX = 170 * m44 / sx44;
                            // Page 1 is set before the simulated click so the DIP position is read
                            // on a known page.
                            view.Annos.Page = 1;
                            view.Annos.SimulateCutLineAt(dipX, 5);
                            PumpFor(TimeSpan.FromMilliseconds(200));
                            var cutsMain = rp.ColCuts;
                            // Two cuts are expected: the 160 pt cut from the panel and the one
                            // from the canvas click. Only the 160 pt cut is matched, with a 2 pt
                            // tolerance.
                            bool cutCanvasShown = cutsMain != null && cutsMain.Length == 2 && cutsMain.Any(v => Math.Abs(v - 160) < 2);
                            L("STEP-C-OCRFLOW-CUTS-CANVAS " + (cutCanvasShown ? "OK" : "FAIL") + "：主画布画列线（DIP=" + dipX.ToString("F1") + " zoom=" + m44.ToString("F2") + " dpi=" + sx44.ToString("F2") + " → 列线=" + (cutsMain != null ? string.Join(",", cutsMain.Select(v => v.ToString("F1"))) : "-") + "，期望含 160pt）");
                            if (!cutCanvasShown) code = 1;

                            // 当前页「开始识别」，等待其收口后再跑批量
                            rp.StartRecognizeFlow();
                            var curWait = 0;
                            // Waits up to 200 pumps of 100 ms for any of the three end texts. On
                            // timeout the loop simply ends, and the current status is still
                            // recorded for the batch log line.
                            while (curWait < 20000 && !rp.StatusText.Contains("识别完成") && !rp.StatusText.Contains("识别失败") && !rp.StatusText.Contains("云端识别完成")) { PumpFor(TimeSpan.FromMilliseconds(100)); curWait += 100; }
                            var curStatus = rp.StatusText;

                            // 批量识别全部页（进度可见）
                            rp.StartBatchFlow();
                            // Read immediately after StartBatchFlow returns. Both flags must
                            // already be set, or batchOk fails even if the batch later completes.
                            var batchBusy = rp.BatchBusy && rp.ProgressVisible;
                            int waited = 0;
                            // Waits up to 1200 pumps of 100 ms. The extra 200 ms pump lets final
                            // status and progress updates reach the panel.
                            while (rp.BatchBusy && waited < 120000) { PumpFor(TimeSpan.FromMilliseconds(100)); waited += 100; }
                            PumpFor(TimeSpan.FromMilliseconds(200));
                            var lb = rp.LastBatch; int totalPages = view.Doc.PageCount;
                            int lbt = lb != null ? lb.Total : 0;
                            int lbd = lb != null ? lb.Done : 0;
                            int lbf = lb != null ? lb.Failed : 0;
                            // Failed pages still count toward completion. Example: 5 pages with
                            // Done 4 and Failed 1 pass, because the total and the sum are both 5.
                            bool batchOk = batchBusy && !rp.BatchBusy && lb != null && lbt == totalPages && (lbd + lbf) == totalPages && rp.StatusText.Contains("批量识别完成");
                            L("STEP-C-OCRFLOW-BATCH " + (batchOk ? "OK" : "FAIL") + "：批量识别全部页（单页前置='" + curStatus + "'；开工进度可见=" + batchBusy + "，共 " + lbt + " 页，成功 " + lbd
                              + "，失败 " + lbf + "，进度='" + rp.ProgressText + "'，状态='" + rp.StatusText + "'，等待 " + waited + "ms）");
                            if (!batchOk) code = 1;

                            // 页号自愈：加入一个超页焊口 SH9，应被剔除
                            view.Session.Annos.Add(new TelsaTro.AppCore.AppAnno { Id = "SH9", Page = 99, Size = 32, BubbleX = 10, BubbleY = 10 });
                            var nBeforeSh = view.Session.Annos.Count;
                            TelsaTro.AppCore.AnnoLoader.SelfHeal(view.Session, view.Doc.Path, view.Doc.PageCount, null, null, false);
                            // Exactly one annotation must go, and a note must be left. Example: 12
                            // before the call must become 11.
                            var shOk = view.Session.Annos.Count == nBeforeSh - 1 && !string.IsNullOrEmpty(view.Session.SelfHealNote);
                            L("STEP-C-SELFHEAL " + (shOk ? "OK" : "FAIL") + "：超页焊口剔除 " + nBeforeSh + "→" + view.Session.Annos.Count + "（说明：" + (view.Session.SelfHealNote ?? "?") + "）");
                            if (!shOk) code = 1;

                            // 按页批量贴图（2 页）
                            var tt = w.TietuPanel;
                            tt.Attach(view);
                            // Counts stickers before pasting. The check only needs the count to
                            // grow, not to grow by exactly two.
                            int stickerBefore = view.Session.Stickers.Count;
                            var pageRows = new List<string[]>
                            {
                                new[] { "页码", "焊工号" },
                                new[] { "1", "张三" },
                                new[] { "2", "李四" },
                            };
                            tt.BatchPasteByPages(pageRows, true);
                            bool stickerBatchOk = view.Session.Stickers.Count > stickerBefore;
                            L("STEP-C-TIETU-BATCH " + (stickerBatchOk ? "OK" : "FAIL") + "：模板批量贴图 2 页 → 贴图 " + stickerBefore + "→" + view.Session.Stickers.Count + " 块（进度/取消/并行=真 GUI 通道）");
                            if (!stickerBatchOk) code = 1;

                            // 表格导入回写（按唯一码匹配，仅确认行更新）
                            var uniq = view.Session.Annos.Where(a => a != null && !string.IsNullOrEmpty(a.UniqueCode)).Select(a => a.UniqueCode).Distinct().Take(2).ToList();
                            if (uniq.Count >= 2)
                            {
                                // Only the first data row is marked confirmed in the last column,
                                // so one update and one skipped row are expected.
                                var tableRows = new List<string[]>
                                {
                                    new[] { "唯一码", "编号", "规格", "修改确认" },
                                    new[] { uniq[0], "C9D", "DN80", "是" },
                                    new[] { uniq[1], "8", "", "" },
                                };
                                var imp = TelsaTro.AppCore.ImportTableCore.ProcessRows(view.Session, tableRows, false);
                                bool impOk = Convert.ToBoolean(imp["ok"]) && Convert.ToInt32(imp["updated"]) == 1 && Convert.ToInt32(imp["skipped"]) == 1;
                                L("STEP-C-IMPORT " + (impOk ? "OK" : "FAIL") + "：导入表格更新 " + imp["updated"] + " 行（确认）/跳过 " + imp["skipped"] + " 行（未确认）");
                                if (!impOk) code = 1;
                            }
                            else L("STEP-C-IMPORT SKIP：会话唯一码不足 2 个（mock 载入" + view.Session.Annos.Count + "焊口）");

                            // 页签名框选识别
                            bp.StartPickFlow();
                            // The crop is simulated on page index 0 after the pick flow starts and
                            // drives the per-page label recognition.
                            view.Annos.SimulateCrop(30, 30, 260, 80, 0);
                            int wp = 0;
                            // Waits up to 1200 pumps of 250 ms while extraction is busy, then
                            // pumps once more so results settle.
                            while (bp.ExtractBusy && wp < 300000) { PumpFor(TimeSpan.FromMilliseconds(250)); wp += 250; }
                            PumpFor(TimeSpan.FromMilliseconds(300));
                            int labelsGot = 0;
                            // Labels are read under the session's Sync lock, and only non-blank
                            // values are counted. The label count is logged but does not decide
                            // pass or fail.
                            lock (bp.Session.Sync) { labelsGot = bp.Session.Labels.Count(kv => !string.IsNullOrWhiteSpace(kv.Value)); }
                            bool pickOk = bp.Session.Statuses.Count > 0 && !bp.ExtractBusy;
                            L("STEP-C-BOOKMARK-PICK " + (pickOk ? "OK" : "FAIL") + "：框选页签名区域 → 逐页识别 " + bp.Session.Statuses.Count + " 页、取得页签名 " + labelsGot + "（等待 " + wp + "ms；LastError=" + (bp.Session.LastError ?? "-") + " ProbeMode=" + bp.Session.ProbeMode + "）");
                            if (!pickOk) code = 1;
                        }
                        catch (Exception en) { L("STEP-C EXCEPTION：" + en.Message); code = 1; }

                        // ===== 波 5 GUI 冒烟（主题、快捷键、右键菜单、侧边栏、诊断包、更新检测）=====
                        try
                        {
                            // 主题切换 + 设置持久化
                            var d1dir = Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR");
                            // An existing environment value is kept. Otherwise the settings go to
                            // a folder under the export directory.
                            if (string.IsNullOrEmpty(d1dir)) d1dir = System.IO.Path.Combine(dir, "波5冒烟-settings");
                            try { System.IO.Directory.CreateDirectory(d1dir); } catch { }
                            // Set in this process so the theme toggle writes ui-settings.json into
                            // d1dir, where the check below looks for it.
                            Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", d1dir);
                            var tb0 = w.CurrentTheme;
                            w.ToggleTheme();
                            var tb1 = w.CurrentTheme;
                            // The theme must change and the settings file must exist. This result
                            // is logged only and does not change code.
                            var gate1 = tb1 != tb0 && System.IO.File.Exists(System.IO.Path.Combine(d1dir, "ui-settings.json"));
                            L("STEP-THEME " + (gate1 ? "OK" : "FAIL") + "：切换后主题=" + tb1 + "（起 " + tb0 + "）设置文件=" + (System.IO.File.Exists(System.IO.Path.Combine(d1dir, "ui-settings.json")) ? "在位" : "缺失"));

                            // 重启展现：子进程 --theme-check 复读持久化设置
                            var d1swap = "";
                            int d1exit = -1;
                            try
                            {
                                // Starts a second copy of this executable with --theme-check, so
                                // the saved theme is read by a fresh process.
                                var exe0 = System.Reflection.Assembly.GetExecutingAssembly().Location;
                                var psi = new System.Diagnostics.ProcessStartInfo(exe0, "--theme-check")
                                {
                                    UseShellExecute = false, CreateNoWindow = true,
                                    RedirectStandardOutput = true, RedirectStandardError = true,
                                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                                    WorkingDirectory = System.IO.Path.GetDirectoryName(exe0),
                                };
                                // The child gets the same settings directory, so it reads the file
                                // this process just wrote.
                                psi.EnvironmentVariables["TALROLOR_UI_SETTINGS_DIR"] = d1dir;
                                using (var p = System.Diagnostics.Process.Start(psi))
                                {
                                    // Stderr is drained asynchronously and stdout is read to the
                                    // end before waiting. A full, unread pipe would otherwise
                                    // block the child.
                                    p.BeginErrorReadLine();
                                    d1swap = p.StandardOutput.ReadToEnd();
                                    p.WaitForExit(60000);
                                    // If the child is still running after 60 s, reading ExitCode
                                    // throws, and the catch below logs it as a failure.
                                    d1exit = p.ExitCode;
                                }
                            }
                            catch (Exception p) { L("STEP-THEME-RESTART FAIL：派生异常 " + p.Message); code = 1; }
                            // d1exit stays -1 if the child never ran. Example: tb1 "Dark" passes
                            // only on exit 0 and output starting with THEME=Dark.
                            var themeSwapOk = d1exit == 0 && d1swap.Trim().StartsWith("THEME=" + tb1);
                            L("STEP-THEME-RESTART " + (themeSwapOk ? "OK" : "FAIL") + "：--theme-check exit=" + d1exit + " 输出=" + d1swap.Trim().Replace("\r", "").Replace("\n", " ⏎ ") + "（期望 THEME=" + tb1 + "）");

                            // 快捷键经 InvokeShortcut 分发，命令日志逐条核对
                            TelsaTro.AppCore.CommandLog.Clear();
                            w.InvokeShortcut("zoomin", () => view.ZoomBy(true));
                            w.InvokeShortcut("zoomout", () => view.ZoomBy(false));
                            w.InvokeShortcut("fitwidth", () => view.FitWidth());
                            w.InvokeShortcut("prevpage", () => view.PrevPage());
                            w.InvokeShortcut("nextpage", () => view.NextPage());
                            w.InvokeShortcut("goto", () => view.GotoPage(1, false));
                            var d2nav = TelsaTro.AppCore.CommandLog.Count("zoomin") == 1 && TelsaTro.AppCore.CommandLog.Count("zoomout") == 1 && TelsaTro.AppCore.CommandLog.Count("fitwidth") == 1
                                        && TelsaTro.AppCore.CommandLog.Count("prevpage") == 1 && TelsaTro.AppCore.CommandLog.Count("nextpage") == 1 && TelsaTro.AppCore.CommandLog.Count("goto") == 1;
                            L("STEP-SHORTCUT " + (d2nav ? "OK" : "FAIL") + "：抽查 6 条快捷键 invoke 日志全命中（zoomin/zoomout/fitwidth/prevpage/nextpage/goto）");
                            // 标签右键菜单（打开目录）+ 画布右键取消
                            DockPanel openedTab = null;
                            // The last document tab is taken as the one just opened. Its header is
                            // expected to be a DockPanel that carries the context menu.
                            var lastItem = w.Tabs.Items[w.Tabs.Items.Count - 1];
                            var ti = lastItem as TabItem;
                            if (ti != null) openedTab = ti.Header as DockPanel;
                            bool ctxMenu = false;
                            if (openedTab != null && openedTab.ContextMenu != null && openedTab.ContextMenu.Items.Count > 0)
                            {
                                var mi0 = openedTab.ContextMenu.Items[0] as System.Windows.Controls.MenuItem;
                                if (mi0 != null)
                                {
                                    // Raises Click on the first menu item and expects exactly one
                                    // show-in-folder entry in the command log.
                                    mi0.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent));
                                    ctxMenu = TelsaTro.AppCore.CommandLog.Count("ctxmenu:show-in-folder") == 1;
                                }
                            }
                            var ctxCancel = view.Annos.CancelViaRightClick();
                            // Either a true return from the canvas call or a single cancel-mode
                            // log entry counts as success.
                            ctxCancel = ctxCancel || TelsaTro.AppCore.CommandLog.Count("ctxmenu:cancel-mode") == 1;
                            L("STEP-CTXMENU " + (ctxMenu && ctxCancel ? "OK" : "FAIL") + "：标签页右键菜单=" + (ctxMenu ? "ok" : "fail") + " 画布右键取消=" + (ctxCancel ? "ok" : "fail"));
                            // 侧边栏逐个选中，核对 sidebar:<标签> 记录
                            w.SideTabs.SelectedItem = null;
                            foreach (TabItem stab in w.SideTabs.Items) { w.SideTabs.SelectedItem = stab; }
                            var side12Miss = new System.Collections.Generic.List<string>();
                            foreach (var tag in TelsaTro.AppCore.ShortcutTable.Sidebar)
                            {
                                // The toggle tag has no sidebar tab, so it is neither checked nor
                                // counted. The denominator below subtracts one for it.
                                if (tag == "toggle") continue;
                                if (TelsaTro.AppCore.CommandLog.Count("sidebar:" + tag) == 0) side12Miss.Add(tag);
                            }
                            if (side12Miss.Count > 0) code = 1;
                            int side12Have = TelsaTro.AppCore.ShortcutTable.Sidebar.Length - 1;
                            L("STEP-SIDEBAR " + (side12Miss.Count == 0 ? "OK" : "FAIL") + "：侧边栏 " + (side12Have - side12Miss.Count) + "/" + side12Have + " 标签触发记录" + (side12Miss.Count > 0 ? "（缺 " + string.Join(",", side12Miss) + "）" : ""));

                            // 诊断包
                            var diagDir = System.IO.Path.Combine(dir, "波5冒烟-诊断包");
                            try { System.IO.Directory.CreateDirectory(diagDir); } catch { }
                            // The last two arguments are passed as given. Success needs ok to be
                            // true and a file at the returned path.
                            var diagRes = TelsaTro.AppCore.DiagPack.Build(diagDir, TelsaTro.AppCore.SaveLog.LogDir, "3.0.7", null);
                            bool diagOk = diagRes.ContainsKey("ok") && Convert.ToBoolean(diagRes["ok"]) && System.IO.File.Exists(Convert.ToString(diagRes["path"]));
                            if (!diagOk) code = 1;
                            L("STEP-DIAG " + (diagOk ? "OK" : "FAIL") + "：诊断包 " + (diagOk ? Convert.ToString(diagRes["path"]) : "生成失败"));

                            // 检查更新离线链路：本机 9 端口拒连 → 断网分支
                            var upRes = TelsaTro.AppCore.UpdateCheck.Check(w != null ? "http://127.0.0.1:9" : "", "3.0.7", 4000);
                            bool updOk = upRes != null && upRes.ContainsKey("offline") && Convert.ToBoolean(upRes["offline"])
                                         && TelsaTro.AppCore.UpdateCheck.UiText(upRes) == "断网";
                            L("STEP-UPDATE " + (updOk ? "OK" : "FAIL") + "：断网更新检测=" + TelsaTro.AppCore.UpdateCheck.UiText(upRes));
                        }
                        catch (Exception p) { L("STEP-W5 EXCEPTION：" + p.Message); code = 1; }

                        L("GUI-SMOKE DONE code=" + code);
                        // This write has no EXIT line. Closing the window next runs the Closed
                        // handler, which rewrites the log with the exit code appended and shuts
                        // down.
                        try { System.IO.File.WriteAllText(logPath, log.ToString(), new System.Text.UTF8Encoding(false)); } catch { }
                        w.Close();
                    }
                    catch (Exception e) { L("GUI-SMOKE EXCEPTION：" + e.Message); code = 1; try { System.IO.File.WriteAllText(logPath, log.ToString(), new System.Text.UTF8Encoding(false)); } catch { } w.Close(); }
                }), null);
            }
            catch (Exception e) { L("GUI-SMOKE SETUP EXCEPTION：" + e.Message); code = 1; try { System.IO.File.WriteAllText(logPath, log.ToString(), new System.Text.UTF8Encoding(false)); } catch { } w.Close(); }
        }
    }
}
