/*
 * Lets a user place image and table "stickers" on the pages of the open document and manage the
 * sticker list. Clipboard or file images are shrunk in steps and placed at the first corner or
 * centre spot whose page area is fully blank. Tab-separated text is rendered to a JPEG table image
 * and placed through an occupancy-grid search. That search can split the rows into two blocks,
 * shrink step by step and finally allow overlap with page content. A template batch runs the same
 * search per page, either synchronously or in chunks on worker threads with a progress window,
 * guarded by batchRunning/batchAsync and paired AutoSaveGate calls. All edits go through the
 * attached view's AnnotationSession, after which the list is rebuilt and the canvas is
 * invalidated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TorvoFen;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppUi
{
    /// <summary>
    /// 截图贴图面板（WPF）：剪贴板/文件图片贴图、Tab 分隔表格渲染成图后按白底落点贴入、
    /// 按「页码」列的模板批量贴图与按文件名分页的图片导入，以及贴图列表的微调/删除/撤销/保存。
    /// </summary>
    public sealed class TietuPanel : DockPanel
    {
        /// <summary>
        /// The view the panel edits. Attach and Detach set it, and the table paste, template import
        /// and batch entry points replace it with whatever ActiveViewProvider returns.
        /// </summary>
        private PdfTabView view;
        public SaveService Saver;
        public IPdfCoreClientProvider CoreProvider;
        /// <summary>
        /// Polled before a batch starts, before the quiet save after a batch, and before a manual
        /// save; a true result means a background save is still running.
        /// </summary>
        public Func<bool> SaveBusy;
        /// <summary>
        /// Called just before SaveDocument starts its background save; SaveBusyExit is called on
        /// the UI thread once the save result is in.
        /// </summary>
        public Action SaveBusyEnter;
        public Action SaveBusyExit;
        /// <summary>
        /// Called by FinishBatch once at least one sticker was made, after waiting up to 60 s for
        /// SaveBusy to clear.
        /// </summary>
        public Action SaveNowQuiet;
        /// <summary>Runs after a successful save with its result, the view and the saved session (the main panel's re-flatten of a compat document).</summary>
        public Action<Dictionary<string, object>, PdfTabView, AnnotationSession> AfterSaved;
        /// <summary>
        /// 取"当前文档"的 view（多文档守卫）：非 null 时面板入口先切到它返回的 view，
        /// 避免批量贴图/导入模板把贴图贴到错文档。
        /// </summary>
        public Func<PdfTabView> ActiveViewProvider;

        /// <summary>
        /// 批量贴图互斥：防止重入的导入与正在进行的批量交错。
        /// </summary>
        private bool batchRunning;
        /// <summary>
        /// True only while the asynchronous batch is running in the background, so that
        /// BatchPasteByPages' finally leaves batchRunning set; FinishBatch or the background
        /// exception handler clears both flags.
        /// </summary>
        private bool batchAsync;

        /// <summary>
        /// Null whenever no view is attached, so every caller checks it before use.
        /// </summary>
        public AnnotationSession Session { get { return view != null ? view.Session : null; } }

        /// <summary>
        /// Input for PasteTable: first non-blank line is the header, cells separated by Tab.
        /// </summary>
        private readonly TextBox tableBox = new TextBox { AcceptsReturn = true, Height = 96, FontFamily = new FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        /// <summary>
        /// When checked, PasteTable passes PageCol = 0 in TietuOptions; otherwise -1.
        /// </summary>
        private readonly CheckBox pageColChk = new CheckBox { Content = "首列为页码列", IsChecked = false, Margin = new Thickness(0, 2, 0, 0) };
        /// <summary>
        /// Each entry is a ListBoxItem whose Tag holds the sticker id; Nudge, DeleteSelected and
        /// SyncStickerSelection read the id back from it.
        /// </summary>
        private readonly ListBox stickerList = new ListBox { Height = 110 };
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        private readonly TextBlock pageInfo = new TextBlock { FontSize = 11 };

        public TietuPanel()
        {
            Build();
        }

        private static Button Btn(string text)
        {
            return new Button { Content = text, Margin = new Thickness(2, 1, 2, 1), Padding = new Thickness(6, 2, 6, 2) };
        }

        private static TextBlock Section(string t)
        {
            return new TextBlock { Text = t, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 2) };
        }

        /// <summary>
        /// Builds the whole UI once from the constructor: a scrolling stack holding the image paste
        /// row, the table box and button, the sticker list with nudge and edit buttons, and a
        /// status line that every action writes its result to.
        /// </summary>
        private void Build()
        {
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var outer = new StackPanel { Margin = new Thickness(4) };
            scroller.Content = outer;
            Children.Add(scroller);

            outer.Children.Add(Section("截图贴图（贴到当前页中央）"));
            pageInfo.Foreground = Brushes.Gray;
            outer.Children.Add(pageInfo);
            var row1 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            var paste = Btn("粘贴剪贴板");
            paste.Click += delegate { PasteFromClipboard(); };
            var pick = Btn("选择图片");
            pick.Click += delegate { PickImageFile(); };
            row1.Children.Add(paste);
            row1.Children.Add(pick);
            outer.Children.Add(row1);

            outer.Children.Add(Section("表格贴图（首行表头，Tab 分隔；TIETU-SLIM 裁剪）"));
            outer.Children.Add(tableBox);
            outer.Children.Add(pageColChk);
            var rowTable = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            var pasteTable = Btn("贴表格");
            pasteTable.Click += delegate { PasteTable(); };
            rowTable.Children.Add(pasteTable);
            outer.Children.Add(rowTable);

            outer.Children.Add(Section("贴图列表（选中后微调 / 删除；画布上可拖动）"));
            stickerList.SelectionChanged += delegate { SyncStickerSelection(); };
            outer.Children.Add(stickerList);
            var row2 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            // The four arrow buttons move the selected sticker by 10 in x or y through
            // Session.MoveSticker; negative values go left or up.
            var left = Btn("◀"); left.Click += delegate { Nudge(-10, 0); };
            var right = Btn("▶"); right.Click += delegate { Nudge(10, 0); };
            var up = Btn("▲"); up.Click += delegate { Nudge(0, -10); };
            var down = Btn("▼"); down.Click += delegate { Nudge(0, 10); };
            foreach (var b in new[] { left, right, up, down }) row2.Children.Add(b);
            outer.Children.Add(row2);
            var row3 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            var del = Btn("删除选中"); del.Click += delegate { DeleteSelected(); };
            // Undo and Redo refresh the panel only when the session reports that it actually
            // changed something.
            var undo = Btn("撤销"); undo.Click += delegate { if (Session != null && Session.Undo()) AfterMutation("已撤销"); };
            var redo = Btn("重做"); redo.Click += delegate { if (Session != null && Session.Redo()) AfterMutation("已重做"); };
            var save = Btn("保存贴图"); save.Click += delegate { SaveDocument(); };
            foreach (var b in new[] { del, undo, redo, save }) row3.Children.Add(b);
            outer.Children.Add(row3);
            outer.Children.Add(Section("状态"));
            outer.Children.Add(status);
        }

        /// <summary>
        /// Switches the panel to a document and reloads the page label and sticker list from it;
        /// Detach is the reverse and blanks all displays.
        /// </summary>
        public void Attach(PdfTabView v)
        {
            view = v;
            RefreshAll();
        }

        public void Detach()
        {
            view = null;
            stickerList.Items.Clear();
            pageInfo.Text = "";
            status.Text = "";
        }

        private void RefreshAll()
        {
            RefreshPageInfo();
            RefreshStickerList();
        }

        private void RefreshPageInfo()
        {
            // Shows the view's current page over the page count, for example "第 3/12 页"; empty
            // when no view is attached.
            pageInfo.Text = view == null ? "" : "当前页: 第 " + view.Doc.View.CurrentPage + "/" + view.Doc.PageCount + " 页";
        }

        /// <summary>
        /// Rebuilds the list from the session's stickers, skipping null entries. Each label shows
        /// page, id and size rounded to whole points, for example "p2 &lt;id&gt;  120x80pt".
        /// </summary>
        public void RefreshStickerList()
        {
            stickerList.Items.Clear();
            if (view == null) return;
            foreach (var s in view.Session.Stickers)
            {
                if (s == null) continue;
                stickerList.Items.Add(new ListBoxItem { Tag = s.Id, Content = "p" + s.Page + " " + s.Id + "  " + Math.Round(s.W) + "x" + Math.Round(s.H) + "pt" });
                // Re-selects the entry whose id matches the sticker currently selected on the
                // canvas.
                if (view.Annos.SelectedStickerId == s.Id) stickerList.SelectedItem = stickerList.Items[stickerList.Items.Count - 1];
            }
        }

        private void SyncStickerSelection()
        {
            // Pushes the list selection to the canvas; an empty selection clears the canvas
            // selection, and the canvas is redrawn either way.
            var item = stickerList.SelectedItem as ListBoxItem;
            if (view == null) return;
            view.Annos.SelectedStickerId = item != null ? Convert.ToString(item.Tag) : null;
            view.Annos.InvalidateAll();
        }

        private void AfterMutation(string msg)
        {
            // Shared tail after undo, redo, delete and clear: report the message, rebuild the list
            // and make the canvas redraw and raise its sticker-changed notification.
            status.Text = msg;
            RefreshStickerList();
            if (view != null)
            {
                view.Annos.InvalidateAll();
                view.Annos.NotifyStickerChanged();
            }
        }

        /// <summary>BitmapSource → data:image/png;base64,...</summary>
        private static string PngDataUrl(BitmapSource bmp)
        {
            // Encodes the bitmap as a single-frame PNG in memory and returns it as a data URL. The
            // image stickers from TryPlaceImage use it; table stickers use the JPEG URL from
            // RenderTablePng instead.
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var ms = new MemoryStream())
            {
                enc.Save(ms);
                return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            }
        }

        private void PasteFromClipboard()
        {
            // Reads an image from the clipboard. Both an empty clipboard and a read exception are
            // reported in the status line rather than thrown.
            if (view == null) { status.Text = "未打开文档"; return; }
            try
            {
                var img = Clipboard.GetImage();
                if (img == null) { status.Text = "剪贴板没有图片"; return; }
                AddImageSticker(img);
            }
            catch (Exception ex) { status.Text = "读取剪贴板失败: " + ex.Message; }
        }

        private void PickImageFile()
        {
            if (view == null) { status.Text = "未打开文档"; return; }
            // File picker limited to PNG, JPEG and BMP; a cancelled dialog returns without
            // changing the status line.
            var dlg = new OpenFileDialog { Filter = "图片文件 (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp", Title = "选择贴图图片" };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                // A null result from the loader is treated as a read failure, the same as an
                // exception.
                var img = TelsaTro.AppCore.StickerExif.LoadOrientedFile(dlg.FileName);
                if (img == null) { status.Text = "读取图片失败"; return; }
                AddImageSticker(img);
            }
            catch (Exception ex) { status.Text = "读取图片失败: " + ex.Message; }
        }

        /// <summary>
        /// Public entry point used elsewhere for importing images; it runs the multi-file,
        /// page-by-filename import.
        /// </summary>
        public void ImportImageFile()
        {
            ImportImagesByFilename();
        }

        public void ClearStickers()
        {
            // The timing marks are each wrapped in their own try/catch so a failing mark cannot
            // stop the clear.
            try { PerfTiming.Mark("tietu-clear-begin view=" + (view != null) + " sess=" + (Session != null) + " n=" + (Session != null ? Session.Stickers.Count : -1)); } catch { }
            if (view == null || Session == null) { status.Text = "未打开文档"; return; }
            var list = Session.Stickers.Where(s => s != null).ToList();  // 先快照再删，避免迭代中改集合
            if (list.Count == 0) { status.Text = "没有贴图可清空"; try { PerfTiming.Mark("tietu-clear-none"); } catch { } return; }
            // 删除合为一步，Ctrl+Z 可一次撤回
            Session.BeginCompoundMutation();
            foreach (var s in list) Session.RemoveSticker(s.Id);
            Session.EndCompoundMutation();
            // The selected sticker was one of those removed, so the canvas selection is dropped as
            // well.
            view.Annos.SelectedStickerId = null;
            AfterMutation("已清空贴图 " + list.Count + " 张（Ctrl+Z 可撤销）");
            try { PerfTiming.Mark("tietu-clear-done removed=" + list.Count + " left=" + Session.Stickers.Count); } catch { }
        }

        public void ExportTemplate()
        {
            // Writes a workbook whose only row is the template header, so a user can fill in one
            // row per sticker with its page number.
            var dlg = new SaveFileDialog { Filter = "Excel 文件 (*.xlsx)|*.xlsx", FileName = "sticker-template.xlsx", Title = "导出贴图模板（按页码分页贴图的表格模板）" };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                // The header array is cloned so that the list given to the writer holds its own
                // copy, not the shared TIETU_HEADERS array.
                var aoa = new List<string[]> { (string[])TietuPlaceCore.TIETU_HEADERS.Clone() };
                bool ok = XlsxSimple.Write(dlg.FileName, aoa, "Sheet1");
                status.Text = ok ? "贴图模板已导出：" + dlg.FileName : "导出模板失败";
            }
            catch (Exception ex) { status.Text = "导出模板失败：" + ex.Message; }
        }

        public void ImportTemplate()
        {
            try
            {
                var cur = ActiveViewProvider != null ? ActiveViewProvider() : null;  // 多文档守卫：先切到当前文档
                if (cur != null) view = cur;
            }
            catch { }
            if (view == null) { status.Text = "未打开文档"; return; }
            var dlg = new OpenFileDialog { Filter = "Excel 文件 (*.xlsx)|*.xlsx", Title = "导入贴图模板（按「页码」列分页贴图）" };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            List<string[]> aoa;
            // Read failures stop the import before anything is logged or changed; an empty sheet
            // stops it right after.
            try { aoa = XlsxSimple.Read(dlg.FileName); }
            catch (Exception ex) { status.Text = "表格读取失败：" + ex.Message; return; }
            if (aoa.Count == 0) { status.Text = "表格为空"; return; }
            try { SaveLog.Write(new System.Collections.Generic.Dictionary<string, object> {
                { "ev", "tietu-import" }, { "file", dlg.FileName }, { "rows", aoa.Count }, { "pages", view.Doc.PageCount } }, null); } catch { }
            try
            {
                // false means interactive: the batch may show a progress window and run in the
                // background, so control can return here before any sticker is placed.
                BatchPasteByPages(aoa, false);
                // 异步批量结束时 FinishBatch 会覆盖为带落点摘要的版本
                if (!batchRunning) status.Text = "导入完成：模板 " + aoa.Count + " 行已处理（详见状态/贴图列表）";
            }
            catch (Exception ex)
            {
                status.Text = "导入贴图模板失败：" + ex.Message;
                try { SaveLog.Write(new System.Collections.Generic.Dictionary<string, object> {
                    { "ev", "tietu-import-ex" }, { "msg", ex.GetType().Name + ": " + ex.Message }, { "stack", ex.StackTrace ?? "" } }, null); } catch { }
            }
        }

        /// <summary>
        /// Public batch entry point. headless = true runs every page synchronously on the calling
        /// thread with no progress window; false tries the windowed background path first.
        /// </summary>
        public void BatchPasteByPages(List<string[]> aoa, bool headless)
        {
            try
            {
                var cur = ActiveViewProvider != null ? ActiveViewProvider() : null;  // 多文档守卫：先切到当前文档
                if (cur != null) view = cur;
            }
            catch { }
            if (view == null) { status.Text = "未打开文档"; return; }
            // A second call while a batch is running only reports it in the status line; it does
            // not queue.
            if (batchRunning) { status.Text = "批量贴图进行中，请等完成后再导入"; return; }
            batchRunning = true;
            try { BatchPasteByPagesInner(aoa, headless); }
            finally
            {
                // On the async path this flag stays set until the background batch ends, where
                // FinishBatch or the exception handler clears it.
                if (!batchAsync) batchRunning = false;
            }
        }

        /// <summary>
        /// Groups the template rows by page, locates the page column, removes existing stickers on
        /// those pages and then places each page's table through TryBatchPage, on one of three
        /// paths: headless, window-failure fallback, or chunked background tasks.
        /// </summary>
        private void BatchPasteByPagesInner(List<string[]> aoa, bool headless)
        {
            int pageCount = view.Doc.PageCount;
            string err;
            // GroupRowsByPage receives the document's page count. An empty result ends the batch,
            // with its error text if it gave one.
            var groups = TietuPlaceCore.GroupRowsByPage(aoa, pageCount, out err);
            if (groups.Count == 0) { status.Text = err ?? "没有可贴图的有效行"; return; }
            // 找含「页码」的表头行及页码列
            List<string> head = null;
            int pageCol = -1;
            // The header row is the first row that has a cell equal to "页码" after trimming. For
            // example, the row ["名称", " 页码 ", "数量"] gives pageCol 1 and the trimmed head ["名称",
            // "页码", "数量"].
            foreach (var rr in aoa)
            {
                if (rr == null) continue;
                int idx = -1;
                for (int c = 0; c < rr.Length; c++) if ((rr[c] ?? "").Trim() == "页码") { idx = c; break; }
                if (idx < 0) continue;
                head = rr.Select(x => (x ?? "").Trim()).ToList();
                pageCol = idx;
                break;
            }
            if (head == null || pageCol < 0) { status.Text = "表头缺少“页码”列"; return; }
            // 重导（替换）：先清除模板页原贴图，防叠加堆叠溢出页面
            var pageList = groups.Keys.OrderBy(p => p).ToList();
            int removed = 0;
            // Re-importing a template replaces rather than stacks: every existing sticker on a
            // page named in the template is removed before placement. These removals are
            // preceded by SnapshotBeforeMutation, as in ClearStickers.
            if (view.Session.Stickers.Any(z => z != null && pageList.Contains(z.Page))) view.Session.SnapshotBeforeMutation();
            // Counts the removed stickers only to decide whether the "tietu-replace" entry is
            // logged.
            foreach (var pg0 in pageList) removed += view.Session.Stickers.RemoveAll(z => z != null && z.Page == pg0);
            if (removed > 0) { try { SaveLog.Write(new System.Collections.Generic.Dictionary<string, object> { { "ev", "tietu-replace" }, { "removed", removed } }, null); } catch { } }
            // Passes the found page column to the slimming and width code so that it can treat
            // that column on its own.
            var opts = new TietuOptions { PageCol = pageCol };
            // 批量期间暂停自动存档
            AutoSaveGate.Suppress();
            // The headless path ends here; its finally calls AutoSaveGate.Resume, and FinishBatch
            // calls it again from its own finally.
            if (headless)
            {
                try { BatchPasteSync(pageList, groups, head, opts, null); }
                finally { AutoSaveGate.Resume(); }
                return;
            }
            TietuProgressWindow prog = null;
            // If the progress window cannot be created, the batch falls back to the same
            // synchronous run as headless, and the failure is logged first.
            try { prog = new TietuProgressWindow(Window.GetWindow(this), pageList.Count); prog.Show(); }
            catch (Exception ex)
            {
                try { SaveLog.Write(new System.Collections.Generic.Dictionary<string, object> { { "ev", "tietu-progwin-ex" }, { "msg", ex.GetType().Name + ": " + ex.Message } }, null); } catch { }
                status.Text = "贴图进度窗创建失败，改为后台同步执行…";
                try { BatchPasteSync(pageList, groups, head, opts, null); }
                finally { AutoSaveGate.Resume(); }
                return;
            }
            // Number of pages processed at once per chunk.
            int par = TietuPlaceCore.TietuParallelism;
            int done = 0, made = 0;
            var skipPages = new List<int>();
            // Shared by all workers of the background batch; TryBatchPage takes it around
            // BuildTietuOcc, so page occupancy grids are built one at a time.
            object occLock = new object();
            var svc = view;  // 捕获稳定引用，批量执行中切换标签不串文档
            // Set before Task.Run so that the finally in BatchPasteByPages, which runs as soon as
            // this method returns, keeps batchRunning set.
            batchAsync = true;
            Task.Run(() =>
            {
                try
                {
                    // 后台保存进行中则每秒轮询等待，最多 120s
                    var t0 = DateTime.Now;
                    while (SaveBusy != null && SaveBusy() && (DateTime.Now - t0).TotalSeconds < 120) Thread.Sleep(1000);
                    int i = 0;
                    // Cancellation is only checked between chunks, so a chunk already started
                    // always finishes and its stickers are kept.
                    while (i < pageList.Count && prog.Cancelled == false)
                    {
                        var chunk = pageList.Skip(i).Take(par).ToList();
                        i += chunk.Count;
                        // Pages run in chunks of TietuParallelism tasks. Each chunk is awaited
                        // before the next starts, so at most that many pages are searched at once.
                        // Example: 7 pages with parallelism 3 run as chunks of 3, 3 and 1.
                        // The workers check overlaps against a copy of the captured document's
                        // bubbles and stickers, taken on the UI thread, so edits made meanwhile
                        // cannot change the lists under them.
                        var snap = Dispatcher.Invoke(() => new AnnotationSession { Scale = svc.Session.Scale, Annos = svc.Session.Annos.ToList(), Stickers = svc.Session.Stickers.ToList() });
                        // Each page of the chunk runs TryBatchPage on its own task against the
                        // shared snapshot; results come back in chunk order.
                        var tasks = chunk.Select(pg => Task.Run(() => TryBatchPage(svc, snap, pg, groups[pg], head, opts, occLock))).ToArray();
                        // TryBatchPage catches every exception and returns null, so a failing page
                        // shows up as a null result, not as an exception out of WaitAll.
                        Task.WaitAll(tasks);
                        int chunkMade = 0;
                        var chunkNow = chunk;
                        // Stickers are added to the live session only here, on the UI thread;
                        // tasks[c] belongs to chunkNow[c] because both follow the chunk order.
                        Dispatcher.Invoke(() =>
                        {
                            for (int c = 0; c < tasks.Length; c++)
                            {
                                var res = tasks[c].Result;
                                if (res == null) { skipPages.Add(chunkNow[c]); continue; }
                                foreach (var m in res.Made)
                                {
                                    // Positions and sizes are rounded to two decimals before the
                                    // sticker is stored.
                                    svc.Session.AddSticker(res.Page, Math.Round(m.X, 2), Math.Round(m.Y, 2), Math.Round(m.W, 2), Math.Round(m.H, 2), m.Png);
                                }
                                chunkMade += res.Made.Count;
                            }
                            made += chunkMade;
                            done += chunkNow.Count;
                            RefreshStickerList();
                            svc.Annos.InvalidateAll();
                            // The progress window gets pages done, total pages, stickers made so
                            // far and the last page number of the chunk.
                            prog.Tick(done, pageList.Count, made, chunkNow[chunkNow.Count - 1]);
                        });
                    }
                    // Invoke, not BeginInvoke, so the worker waits until the summary, the quiet
                    // save and the flag reset have run on the UI thread.
                    Dispatcher.Invoke(() => FinishBatch(prog, done, made, skipPages, pageList.Count));
                }
                catch (Exception ex)
                {
                    // Any exception outside the per-page work lands here; this handler closes the
                    // window, resumes auto-save and clears both flags, the same cleanup that
                    // FinishBatch does.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (prog != null) { try { prog.Close(); } catch { } }
                        AutoSaveGate.Resume();  // 异常路径也要恢复自动存档
                        batchAsync = false;
                        batchRunning = false;
                        status.Text = "批量贴图失败：" + ex.Message;
                    }));
                }
            });
        }

        /// <summary>同步批量贴图（不显示进度窗），完成后同样走 FinishBatch 收尾。</summary>
        private void BatchPasteSync(List<int> pageList, Dictionary<int, List<string[]>> groups, List<string> head, TietuOptions opts, object occLock)
        {
            // Synchronous counterpart of the background loop. It checks overlaps against the live
            // session, so every page sees all stickers placed so far.
            int done = 0, made = 0;
            var skipPages = new List<int>();
            // A null lock argument gets a private object; with only one thread running here the
            // lock is never contended.
            occLock = occLock ?? new object();
            var t0 = DateTime.Now;
            while (SaveBusy != null && SaveBusy() && (DateTime.Now - t0).TotalSeconds < 120) { Thread.Sleep(1000); }
            foreach (var pg in pageList)
            {
                // A null result means the page had no spot at any tier; the page is listed as
                // skipped and counts as done.
                var res = TryBatchPage(view, view.Session, pg, groups[pg], head, opts, occLock);
                if (res == null) { skipPages.Add(pg); }
                else
                {
                    foreach (var m in res.Made)
                    {
                        view.Session.AddSticker(pg, Math.Round(m.X, 2), Math.Round(m.Y, 2), Math.Round(m.W, 2), Math.Round(m.H, 2), m.Png);
                    }
                    made += res.Made.Count;
                }
                done++;
                RefreshStickerList();
                view.Annos.InvalidateAll();
            }
            FinishBatch(null, done, made, skipPages, pageList.Count);
        }

        /// <summary>
        /// Final step of every batch path that reaches it. It closes the progress window, saves
        /// quietly when something was made and writes the summary. Its finally resumes auto-save
        /// and clears both batch flags, even if the summary step throws.
        /// </summary>
        private void FinishBatch(TietuProgressWindow prog, int donePages, int madeCount, List<int> skipPages, int total)
        {
            try
            {
                if (prog != null) { try { prog.Close(); } catch { } }
                if (madeCount > 0)
                {
                    // 等后台保存结束（最多 60s）再静默保存
                    if (SaveBusy != null && SaveBusy()) { var t0 = DateTime.Now; while (SaveBusy() && (DateTime.Now - t0).TotalSeconds < 60) Thread.Sleep(400); }
                    if (SaveNowQuiet != null) SaveNowQuiet();
                }
                // Only the windowed path can be cancelled; headless and fallback runs pass a null
                // window and always report as finished.
                bool cancelled = prog != null && prog.Cancelled;
                // The skipped pages are the ones where TryBatchPage returned null, listed as "第
                // 3、7 页…"; on cancel, the status notes that the stickers already placed are kept.
                status.Text = (cancelled ? "已取消：" : "已生成 ") + donePages + " 页 / " + madeCount + " 块贴图（均已通过白底校验），可拖动，Delete 删除，记得保存" + (skipPages.Count > 0 ? "；第 " + string.Join("、", skipPages) + " 页整页无白底位，未贴图" : "") + (cancelled ? "；剩余页未处理，已贴上的保留" : "");
                RefreshStickerList();
                if (view != null) { view.Annos.InvalidateAll(); if (madeCount > 0) view.Annos.NotifyStickerChanged(); }
            }
            catch (Exception ex) { status.Text = "批量贴图收尾失败：" + ex.Message; }
            finally
            {
                AutoSaveGate.Resume();
                batchAsync = false;
                batchRunning = false;
            }
        }

        /// <summary>批量中单页表格贴图：分块 + 缩放 + 白底落点搜索，逐级降级；失败返回 null</summary>
        private TietuTier TryBatchPage(PdfTabView v, AnnotationSession s, int page, List<string[]> groupRows, List<string> head, TietuOptions opts, object occLock)
        {
            try
            {
                var pinf = v.Doc.PageInfo(page);
                double pw = (double)pinf.W, ph = (double)pinf.H;
                // Null cells become empty strings so the slimming and rendering code never sees
                // null.
                var rows = groupRows.Select(r => r.Select(c => c ?? "").ToList()).ToList();
                TietuOcc occ; string err;
                lock (occLock) { occ = v.BuildTietuOcc(page, out err); }
                // Logs one event per outcome, always tagged with page, page size and row count and
                // merged with the extra fields given.
                Action<string, Dictionary<string, object>> dlog = (ev, d) =>
                {
                    try
                    {
                        var o = new Dictionary<string, object> { { "ev", ev }, { "page", page }, { "pw", pw }, { "ph", ph }, { "rows", groupRows.Count } };
                        if (d != null) foreach (var kv in d) o[kv.Key] = kv.Value;
                        SaveLog.Write(o, null);
                    }
                    catch { }
                };
                // Without an occupancy grid nothing can be placed, so the page is skipped.
                if (occ == null) { dlog("tietu-batch-occnull", new Dictionary<string, object> { { "err", err ?? "" } }); return null; }
                // Caps the split count: one row gives maxK = 1, two or more rows give 2, so a
                // table is split into at most two blocks.
                int maxK = Math.Max(1, Math.Min(2, rows.Count));
                // Tries one split count k: chunk the rows, render each chunk, fit its width and
                // search for a spot at falling scales. Every chunk must find a spot, or the whole
                // tier is rejected with null.
                Func<int, bool, bool, double, TietuTier> tryTier = (k, allowBelowA4, allowPress, hardFloor) =>
                {
                    var chunks = TietuPlaceCore.ChunkRows(rows, k);
                    // Each tier attempt stamps into its own copy of the grid, so rectangles from a
                    // rejected attempt do not block later attempts.
                    var localOcc = TietuPlaceCore.Clone(occ);
                    var built = new TietuTier { K = k, Page = page };
                    foreach (var chunk in chunks)
                    {
                        if (chunk.Count == 0) continue;
                        // The page's full row set goes in as the fourth argument alongside the
                        // chunk, so slimming and column widths can be computed with all of the
                        // page's rows in view.
                        var slim1 = TietuTable.SlimTable(head, chunk, opts, rows);
                        if (slim1.Head.Count == 0) return null;
                        var cw2 = TietuTable.ComputeColWidths(slim1.Head, slim1.WidthRows, TietuTable.MeasureStub, opts);
                        double wPx, hPx;
                        string png = RenderTablePng(slim1.Head, slim1.Rows, cw2, out wPx, out hPx);
                        if (png == null || wPx <= 0) return null;
                        // Target width: 78% of the page width for one block, 50% when split. For
                        // example, a table 800 units wide on a 595 pt page gives wPaper = min(800,
                        // 464.1) = 464.1 and ratio ≈ 0.58, and the height is scaled by that same
                        // ratio.
                        double desired = k > 1 ? 0.5 : 0.78;
                        double wPaper = Math.Min(wPx, pw * desired);
                        double ratio = wPaper / wPx, hPaper = hPx * ratio;
                        // With overlap allowed the floor is raised to at least 0.2, so the pressed
                        // tier at floor 0.15 actually uses 0.2.
                        var plan = TietuPlaceCore.A4PlanOf(pw, ph, wPaper, hPaper, ratio, allowBelowA4, allowPress ? Math.Max(0.2, hardFloor) : hardFloor);
                        double found = -1, fy = -1, fpw = 0, fph = 0, fk = 0; bool pressed = false;
                        // Tries scales from KStart down to KMin in steps of 0.05; for example 1.0
                        // down to 0.5 tries 11 scales. The 1e-6 lets the last step through despite
                        // rounding.
                        for (double k2 = plan.KStart; k2 >= plan.KMin - 1e-6; k2 -= 0.05)
                        {
                            double wc = wPaper * k2, hc = hPaper * k2;
                            if (wc > pw || hc > ph) continue;
                            // The last argument is the overlap tolerance handed to the search:
                            // 0.02 in the pressed tier, otherwise 0.
                            var hit = TietuPlaceCore.SearchInOcc(localOcc, wc, hc, allowPress ? 0.02 : 0);
                            if (hit == null) continue;
                            // A clean spot that also passes the bubble and sticker check ends the
                            // scan at the largest scale that works.
                            if (hit.CleanX >= 0 && TrySpot(s, page, hit.CleanX, hit.CleanY, wc, hc, pw, ph))
                            {
                                found = hit.CleanX; fy = hit.CleanY; fpw = wc; fph = hc; fk = k2; break;
                            }
                            // A pressed spot is recorded but does not stop the scan, so a smaller
                            // scale with a pressed spot replaces it, and a clean spot found later
                            // replaces it and ends the scan.
                            if (allowPress && hit.BestX >= 0 && TrySpot(s, page, hit.BestX, hit.BestY, wc, hc, pw, ph))
                            {
                                found = hit.BestX; fy = hit.BestY; fpw = wc; fph = hc; fk = k2; pressed = true;
                            }
                        }
                        if (found < 0) return null;
                        built.Made.Add(new TietuMade { Png = png, X = found, Y = fy, W = fpw, H = fph, Scale = fk, WPx = wPx, Pressed = pressed });
                        // Marks the placed block on the local grid so that the next chunk of the
                        // same tier is kept off it.
                        TietuPlaceCore.StampRect(localOcc, found, fy, fpw, fph);
                        // The tier's A4 target is taken from the plan of the last chunk placed.
                        built.KMinA4 = plan.KMinA4;
                    }
                    return built.Made.Count > 0 ? built : null;
                };
                TietuTier tier = null, pickA4 = null;
                // Pass 1 stays at or above the A4 readability limit. It keeps the candidate with
                // the largest first-block scale, and stops at the first candidate that reaches its
                // KMinA4, which then wins.
                for (int k = 1; k <= maxK; k++)
                {
                    var cand = tryTier(k, false, false, 0);
                    if (cand == null) continue;
                    if (tier == null || cand.Scale > tier.Scale + 1e-6) tier = cand;
                    if (cand.Scale >= cand.KMinA4 - 1e-6) { pickA4 = cand; break; }
                }
                if (pickA4 != null) tier = pickA4;
                // Passes 2 and 3 allow going below the A4 limit, with no floor and then with a
                // floor of 0.15. Each keeps the largest-scale candidate in the same way.
                if (tier == null) { for (int k = 1; k <= maxK; k++) { var cand = tryTier(k, true, false, 0); if (cand == null) continue; if (tier == null || cand.Scale > tier.Scale + 1e-6) tier = cand; if (cand.Scale >= cand.KMinA4 - 1e-6) { break; } } }
                if (tier == null) { for (int k = 1; k <= maxK; k++) { var cand = tryTier(k, true, false, 0.15); if (cand == null) continue; if (tier == null || cand.Scale > tier.Scale + 1e-6) tier = cand; if (cand.Scale >= cand.KMinA4 - 1e-6) { break; } } }
                if (tier == null)
                {
                    // Last resort: overlap with page content is allowed and the first split count
                    // that succeeds is taken; this is logged as a warning.
                    for (int k = 1; k <= maxK; k++)
                    {
                        var cand = tryTier(k, true, true, 0.15);
                        if (cand != null) { tier = cand; try { dlog("tietu-batch-press-warn", new Dictionary<string, object> { { "blocks", cand.Made.Count }, { "split", cand.K } }); } catch { } break; }
                    }
                }
                if (tier == null)
                {
                    // For the failure log, counts the non-zero grid cells and reports them as a
                    // percentage of the grid, rounded to two decimals.
                    long oc = 0; if (occ.Cells != null) foreach (var c in occ.Cells) if (c != 0) oc++;
                    dlog("tietu-batch-fail", new Dictionary<string, object> { { "maxK", maxK }, { "occErr", err ?? "" }, { "grid", occ.Cw + "x" + occ.Chh }, { "inkPct", occ.Cells != null && occ.Cells.Length > 0 ? System.Math.Round(100.0 * oc / occ.Cells.Length, 2) : 0.0 } });
                    return null;
                }
                dlog("tietu-batch-ok", new Dictionary<string, object> { { "blocks", tier.Made.Count }, { "split", tier.K }, { "pos", string.Join(" | ", tier.Made.ConvertAll(m => System.Math.Round(m.X) + "," + System.Math.Round(m.Y) + " " + System.Math.Round(m.W) + "x" + System.Math.Round(m.H)).ToArray()) } });
                return tier;
            }
            catch { return null; }
        }

        private void AddImageSticker(BitmapSource img)
        {
            // Images always go to the page currently shown in the view.
            int page = view.Doc.View.CurrentPage;
            Sticker res;
            if (TryPlaceImage(page, img, out res))
            {
                status.Text = "已贴图 " + res.Id + "（第 " + res.Page + " 页，" + Math.Round(res.W) + "x" + Math.Round(res.H) + "pt，垫底半透明；可拖动，选中后右下角把手等比缩放）";
                // The new sticker becomes the canvas selection, so the list rebuild that follows
                // highlights it.
                view.Annos.SelectedStickerId = res.Id;
                RefreshStickerList();
                view.Annos.InvalidateAll();
                view.Annos.NotifyStickerChanged();
            }
            else { status.Text = "第 " + page + " 页找不到 100% 空白落点（底面全白校验未通过 / 取不到底图），未贴图"; }
        }

        /// <summary>贴一张图到指定页（依次按页面 90%/70%/50%/35% 限制尺寸找全白落点）。无空白位返回 false</summary>
        private bool TryPlaceImage(int page, BitmapSource img, out Sticker placed)
        {
            placed = null;
            var pinf = view.Doc.PageInfo(page);
            double pw = (double)pinf.W, ph = (double)pinf.H;
            // Pixel dimensions are used directly as the sticker size in page units and reduced
            // only when they exceed a limit.
            double sw0 = img.PixelWidth, sh0 = img.PixelHeight;
            foreach (double fr in new double[] { 0.9, 0.7, 0.5, 0.35 })
            {
                double sw = sw0, sh = sh0;
                double maxW = pw * fr, maxH = ph * fr;
                if (sw > maxW || sh > maxH)
                {
                    // Scales by the tighter of the two limits while keeping the aspect ratio. For
                    // example, 1200×800 px on a 595×842 page at 90% gives ratio min(535.5/1200,
                    // 757.8/800) = 0.44625, so the size is 535.5×357.
                    double ratio = Math.Min(maxW / Math.Max(1, sw), maxH / Math.Max(1, sh));
                    sw = Math.Round(sw * ratio, 2);
                    sh = Math.Round(sh * ratio, 2);
                }
                double? x = null, y = null;
                foreach (var c in SpotCandidates(pw, ph, sw, sh))
                {
                    if (c[0] < 0 || c[1] < 0 || c[0] + sw > pw || c[1] + sh > ph) continue;
                    if (HitsWeld(Session, page, c[0], c[1], sw, sh)) continue;
                    if (HitsSticker(Session, page, c[0], c[1], sw, sh)) continue;
                    // Only a blank ratio of at least 1.0 is accepted; a null ratio means the
                    // background could not be read, so that spot is skipped.
                    double? br = view.PageBlankRatio(page, c[0], c[1], sw, sh);
                    if (br == null) continue;
                    if (br >= 1.0) { x = c[0]; y = c[1]; break; }
                }
                if (x != null)
                {
                    placed = view.Session.AddSticker(page, x.Value, y.Value, sw, sh, PngDataUrl(img));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 图片按文件名分页批量贴图：文件名开头的数字 = 页码
        /// （ "3-备注.png" → 第 3 页）。页码非法、读图失败或无空白落点的跳过不贴。
        /// 逐张独立白底位贴。
        /// </summary>
        private void ImportImagesByFilename()
        {
            // Each selected file is placed on its own at the page its name gives, in the order the
            // dialog returns them, so later files must avoid stickers from earlier ones.
            if (view == null) { status.Text = "未打开文档"; return; }
            var dlg = new OpenFileDialog
            {
                Filter = "图片文件 (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
                Title = "导入图片（按文件名分页：文件名开头数字=页码，如 3-备注.png → 第 3 页）",
                Multiselect = true
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            int ok = 0;
            var skipped = new List<string>();
            foreach (var path in dlg.FileNames)
            {
                var name = System.IO.Path.GetFileName(path);
                // A page number outside 1..PageCount, for example from a name without a leading
                // number, is skipped with a "页码非法" note.
                int pg = TietuPlaceCore.TietuPageFromName(name);
                if (pg < 1 || pg > view.Doc.PageCount) { skipped.Add(name + "（页码非法）"); continue; }
                var img = TelsaTro.AppCore.StickerExif.LoadOrientedFile(path);
                if (img == null) { skipped.Add(name + "（读图失败）"); continue; }
                Sticker res;
                if (TryPlaceImage(pg, img, out res)) ok++;
                else skipped.Add(name + "（第 " + pg + " 页无空白落点）");
            }
            string msg = "已贴 " + ok + " 张图片（按文件名分页）";
            // The status names at most the first four skipped files and adds an ellipsis when
            // there are more.
            if (skipped.Count > 0) msg += "；跳过 " + skipped.Count + " 张：" + string.Join("、", skipped.Take(4)) + (skipped.Count > 4 ? "…" : "");
            status.Text = msg;
            RefreshStickerList();
            view.Annos.InvalidateAll();
            if (ok > 0) view.Annos.NotifyStickerChanged();
        }

        /// <summary>
        /// Candidate top-left corners, tried in order: bottom-right, top-right, bottom-left,
        /// top-left with a 2% margin, then the centre. For example, a 200×100 image on 595×842
        /// first tries (383.1, 725.16).
        /// </summary>
        private static IEnumerable<double[]> SpotCandidates(double pw, double ph, double w, double h)
        {
            yield return new[] { pw - w - pw * 0.02, ph - h - ph * 0.02 };
            yield return new[] { pw - w - pw * 0.02, ph * 0.02 };
            yield return new[] { pw * 0.02, ph - h - ph * 0.02 };
            yield return new[] { pw * 0.02, ph * 0.02 };
            yield return new[] { (pw - w) / 2, (ph - h) / 2 };
        }

        /// <summary>
        /// True when the rectangle, in page units, comes near a bubble on the same page or crosses
        /// its leader line. Bubble coordinates are divided by the session Scale (1 when Scale is
        /// not positive), and annotations marked External are ignored.
        /// </summary>
        private static bool HitsWeld(AnnotationSession s, int page, double x, double y, double w, double h)
        {
            if (s == null) return false;
            double k = s.Scale > 0 ? s.Scale : 1;
            foreach (var a in s.Annos)
            {
                if (a == null || a.External || a.Page != page) continue;
                // Clearance radius is half the bubble size (26 if unset) plus 8, divided by scale.
                // For example, Size 0 with Scale 2 gives (13 + 8) / 2 = 10.5.
                double r = ((a.Size > 0 ? a.Size : 26) / 2 + 8) / k;
                double cx = a.BubbleX / k, cy = a.BubbleY / k;
                if (cx >= x - r && cx <= x + w + r && cy >= y - r && cy <= y + h + r) return true;
                if (a.HasLeader)
                {
                    double ex = a.LeaderX / k, ey = a.LeaderY / k;
                    // 沿引线取样点检查是否落入矩形
                    for (double t = 0; t <= 1.0001; t += 0.1)
                    {
                        // Eleven samples from the bubble centre (t = 0) to the leader end (t = 1);
                        // the 1.0001 bound keeps t = 1 despite floating-point drift. Leader points
                        // use the bare rectangle with no clearance radius.
                        double px = cx + (ex - cx) * t, py = cy + (ey - cy) * t;
                        if (px >= x && px <= x + w && py >= y && py <= y + h) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rectangle overlap test against stickers on the same page; the comparisons are strict, so
        /// rectangles that only share an edge do not count as overlapping.
        /// </summary>
        private static bool HitsSticker(AnnotationSession s, int page, double x, double y, double w, double h)
        {
            if (s == null) return false;
            foreach (var s2 in s.Stickers)
                if (s2 != null && s2.Page == page && !(x + w <= s2.X || s2.X + s2.W <= x || y + h <= s2.Y || s2.Y + s2.H <= y)) return true;
            return false;
        }

        // 表格文本（Tab 分隔，首行表头）→ 表头 + 等宽数据行
        private static List<List<string>> ParseTableText(string text, out List<string> head)
        {
            // On empty or whitespace-only text, both the header and the returned rows are empty,
            // which PasteTable rejects.
            head = new List<string>();
            var lines = new List<List<string>>();
            // CRLF and lone CR are both turned into LF before splitting, so text pasted from any
            // source splits into the same lines.
            var rawLines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (var line in rawLines)
            {
                if (line.Trim().Length == 0) continue;
                lines.Add(line.Split('\t').Select(c => c.Trim()).ToList());
            }
            if (lines.Count == 0) return lines;
            // Short rows are padded with empty cells to the widest row, so every row, the header
            // included, has the same column count.
            int cols = lines.Max(r => r.Count);
            foreach (var r in lines) while (r.Count < cols) r.Add("");
            head = lines[0];
            lines.RemoveAt(0);
            return lines;
        }

        /// <summary>
        /// Draws the header and rows into a white table image and returns it as a JPEG data URL.
        /// wPx and hPx are set to its logical width and height, not its pixel size. It returns null
        /// when the column widths sum to zero or drawing fails.
        /// </summary>
        private static string RenderTablePng(List<string> head, List<List<string>> rows, List<double> colW, out double wPx, out double hPx)
        {
            wPx = 0; hPx = 0;
            try
            {
                var allRows = new List<List<string>>() { head };
                foreach (var r in rows) allRows.Add(r);
                var rowH = new List<double>();
                double totalH = 0;
                for (int ri = 0; ri < allRows.Count; ri++)
                {
                    var cells = allRows[ri];
                    // Every row is at least 26 tall; only a cell whose single-line text is wider
                    // than its column raises the row to the wrapped height plus 6.
                    double cap = 26;
                    for (int ci = 0; ci < colW.Count; ci++)
                    {
                        var ft = MakeCellText(ci < cells.Count ? cells[ci] : "", ri == 0, colW[ci] - 8, 400);
                        // 只有单行文本放不进才按换行后高度放大行高
                        double innerW = Math.Max(12.0, colW[ci] - 8.0);
                        // A probe with near-unlimited width gives the one-line width, which
                        // decides whether the cell wraps at all.
                        var probe = MakeCellText(ci < cells.Count ? cells[ci] : "", ri == 0, 100000, 400);
                        if (probe.Width > innerW)
                        {
                            double h = ft.Height + 6;
                            if (h > cap) cap = h;
                        }
                    }
                    rowH.Add(cap);
                    totalH += cap;
                }
                double totalW = colW.Sum();
                double finalH = totalH;
                if (totalW <= 0) return null;
                // 按 150 DPI 或 2 倍取像素宽度，单边不超过 4096，放大倍数 1~6
                const double TARGET_DPI = 150.0;
                const double TIETU_PNG_CAP = 4096;
                double targetDpi = TARGET_DPI;
                // Since 150/96 is below 2, the doubled width normally wins. For example, totalW
                // 400 and finalH 200 give targetPx 800 and factor 2, an image of 800×400 px; for
                // totalW 5000 the cap gives factor 4096/5000 ≈ 0.82.
                double need150 = Math.Ceiling(totalW * targetDpi / 96.0);
                double reqPx = Math.Ceiling(totalW * 2.0);
                double targetPx = Math.Min(TIETU_PNG_CAP, Math.Max(need150, reqPx));
                // The factor is clamped to 1..6, then lowered further so that neither side of the
                // drawing exceeds the 4096 cap.
                double factor = Math.Min(Math.Max(1, Math.Min(6.0, targetPx / Math.Max(1.0, totalW))), TIETU_PNG_CAP / Math.Max(1.0, Math.Max(totalW, finalH)));
                int pxW = (int)Math.Ceiling(totalW * factor);
                int pxH = (int)Math.Ceiling(finalH * factor);
                if (pxW > TIETU_PNG_CAP) pxW = (int)TIETU_PNG_CAP;
                if (pxH > TIETU_PNG_CAP) pxH = (int)TIETU_PNG_CAP;
                // The caller scales placements from these logical sizes; the pixel sizes only set
                // the render resolution.
                wPx = totalW; hPx = finalH;
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    // Everything below is drawn in logical units; the transform applies the pixel
                    // factor once.
                    dc.PushTransform(new ScaleTransform(factor, factor));
                    dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, totalW, finalH));
                    var headBg = new SolidColorBrush(Color.FromRgb(240, 242, 245)); headBg.Freeze();
                    dc.DrawRectangle(headBg, null, new Rect(0, 0, totalW, rowH[0]));
                    var gridPen = new Pen(new SolidColorBrush(Color.FromRgb(89, 89, 89)), 1); gridPen.Freeze();
                    // 外框粗线
                    var borderPen = new Pen(new SolidColorBrush(Color.FromRgb(38, 38, 38)), 2.0); borderPen.Freeze();
                    double yy = 0;
                    for (int ri = 0; ri < allRows.Count; ri++)
                    {
                        var cells = allRows[ri];
                        double xx = 0;
                        for (int ci = 0; ci < colW.Count; ci++)
                        {
                            string valp = ci < cells.Count ? cells[ci] : "";
                            // Text is inset 4 from the left and 3 from the top of the cell,
                            // matching the 8 subtracted from the column width; its height limit is
                            // the row height plus 10.
                            var ft = MakeCellText(valp, ri == 0, colW[ci] - 8, rowH[ri] + 10);
                            dc.DrawText(ft, new System.Windows.Point(xx + 4, yy + 3));
                            xx += colW[ci];
                        }
                        yy += rowH[ri];
                    }
                    double x2 = 0;
                    for (int i = 0; i <= colW.Count; i++)
                    {
                        // Vertical grid lines at every column edge, outer edges included; the
                        // half-unit offset centres the 1-unit pen on the edge.
                        dc.DrawLine(gridPen, new System.Windows.Point(x2 + 0.5, 0), new System.Windows.Point(x2 + 0.5, yy));
                        if (i < colW.Count) x2 += colW[i];
                    }
                    double gy = 0;
                    // The loop draws the top edge of each row, so the bottom edge of the last row
                    // is drawn separately after it.
                    for (int i = 0; i < rowH.Count; i++)
                    {
                        dc.DrawLine(gridPen, new System.Windows.Point(0, gy + 0.5), new System.Windows.Point(totalW, gy + 0.5));
                        gy += rowH[i];
                    }
                    dc.DrawLine(gridPen, new System.Windows.Point(0, yy + 0.5), new System.Windows.Point(totalW, yy + 0.5));
                    // The 2-unit border is inset by 1, so the whole stroke stays inside the image.
                    dc.DrawRectangle(null, borderPen, new Rect(1, 1, totalW - 2, finalH - 2));
                    dc.Pop();
                }
                // Rendered at 96 DPI, so one logical unit equals factor pixels.
                var rtb = new RenderTargetBitmap(pxW, pxH, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(dv);
                // Encoded as JPEG at quality 90, even though the method name says PNG.
                var enc = new JpegBitmapEncoder { QualityLevel = 90 };
                enc.Frames.Add(BitmapFrame.Create((BitmapSource)rtb));
                using (var ms = new MemoryStream())
                {
                    enc.Save(ms);
                    return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Every cell uses the Microsoft YaHei font at size 16 with 1.0 pixels per DIP; bold marks
        /// the header row. Widths are floored at 12 so that narrow columns still get a usable wrap
        /// width.
        /// </summary>
        private static FormattedText MakeCellText(string s, bool bold, double maxW, double maxH)
        {
            var ft = new FormattedText(s ?? "", CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                new Typeface(new System.Windows.Media.FontFamily("Microsoft YaHei"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                16, Brushes.Black, 1.0);
            ft.MaxTextWidth = Math.Max(12, maxW);
            ft.MaxTextHeight = maxH;
            return ft;
        }

        /// <summary>供其他模块复用表格渲染（返回 JPEG data URL 及逻辑宽高）</summary>
        internal static string RenderTablePngBridge(List<string> head, List<List<string>> rows, List<double> colW, out double wPx, out double hPx)
        {
            return RenderTablePng(head, rows, colW, out wPx, out hPx);
        }

        private bool TrySpot(AnnotationSession s, int page, double x, double y, double w, double h, double pw, double ph)
        {
            // This checks page bounds and overlap with the given session's bubbles and stickers
            // only. The white-background check comes from the occupancy search that produced the
            // coordinates.
            if (x < 0 || y < 0 || x + w > pw || y + h > ph) return false;
            if (HitsWeld(s, page, x, y, w, h)) return false;
            if (HitsSticker(s, page, x, y, w, h)) return false;
            return true;
        }

        /// <summary>
        /// Places the typed table on the current page using the same tier search as TryBatchPage.
        /// It checks overlaps against the live session, adds the stickers at once, selects the last
        /// one added and writes the scale, kept columns and estimated print size to the status
        /// line.
        /// </summary>
        private void PasteTable()
        {
            try
            {
                var cur = ActiveViewProvider != null ? ActiveViewProvider() : null;
                if (cur != null) view = cur;
            }
            catch { }
            if (view == null) { status.Text = "未打开文档"; return; }
            List<string> head;
            var rows = ParseTableText(tableBox.Text, out head);
            if (head.Count == 0 || rows.Count == 0) { status.Text = "请输入表头与至少 1 行数据（Tab 分隔）"; return; }
            try
            {
                int page = view.Doc.View.CurrentPage;
                var pinf = view.Doc.PageInfo(page);
                double pw = (double)pinf.W, ph = (double)pinf.H;
                // The checkbox picks the first column as the page column (0) or none (-1).
                var opts = new TietuOptions { PageCol = pageColChk.IsChecked == true ? 0 : -1 };
                string occErr;
                var occR = view.BuildTietuOcc(page, out occErr);
                TietuOcc occ = occR;
                TietuSlimResult slim;
                {
                    if (occ == null) { status.Text = "取不到页面底图（" + (occErr ?? "渲染失败") + "），未贴表格"; return; }
                    try
                    {
                        // Logs the share of non-zero cells in the occupancy grid as a percentage,
                        // together with grid size, cell size and the session's sticker count.
                        long occCount = 0; if (occ.Cells != null) foreach (var c in occ.Cells) if (c != 0) occCount++;
                        double inkPct = occ.Cells != null && occ.Cells.Length > 0 ? 100.0 * occCount / occ.Cells.Length : 0;
                        SaveLog.Write(new System.Collections.Generic.Dictionary<string, object> {
                            { "ev", "tietu-occ" }, { "page", page }, { "pw", pw }, { "ph", ph },
                            { "grid", occ.Cw + "x" + occ.Chh }, { "g", occ.G }, { "inkPct", System.Math.Round(inkPct, 2) },
                            { "err", occErr ?? "" }, { "stickers", (Session == null ? 0 : Session.Stickers.Count) } }, null);
                    }
                    catch { }
                    int maxK = Math.Max(1, Math.Min(2, rows.Count));
                    // This full-table slim result is used only for the status summary, for its
                    // kept columns, dropped columns and warnings; each block is slimmed again
                    // inside tryTier.
                    slim = TietuTable.SlimTable(head, rows, opts, null);
                    Func<int, bool, bool, double, TietuTier> tryTier = (k, allowBelowA4, allowPress, hardFloor) =>
                    {
                        var chunks = TietuPlaceCore.ChunkRows(rows, k);
                        var localOcc = TietuPlaceCore.Clone(occ);
                        // Page is not set here, unlike in the batch path, because placement uses
                        // the page variable directly.
                        var built = new TietuTier { K = k };
                        foreach (var chunk in chunks)
                        {
                            if (chunk.Count == 0) continue;
                            var slim1 = TietuTable.SlimTable(head, chunk, opts, rows);
                            if (slim1.Head.Count == 0) return null;
                            var cw2 = TietuTable.ComputeColWidths(slim1.Head, slim1.WidthRows, TietuTable.MeasureStub, opts);
                            double wPx, hPx;
                            string png = RenderTablePng(slim1.Head, slim1.Rows, cw2, out wPx, out hPx);
                            if (png == null || wPx <= 0) return null;
                            double desired = k > 1 ? 0.5 : 0.78;
                            double wPaper = Math.Min(wPx, pw * desired);
                            double ratio = wPaper / wPx, hPaper = hPx * ratio;
                            var plan = TietuPlaceCore.A4PlanOf(pw, ph, wPaper, hPaper, ratio, allowBelowA4, allowPress ? Math.Max(0.2, hardFloor) : hardFloor);
                            double found = -1, fy = -1, fpw = 0, fph = 0, fk = 0; bool pressed = false;
                            for (double k2 = plan.KStart; k2 >= plan.KMin - 1e-6; k2 -= 0.05)
                            {
                                double wc = wPaper * k2, hc = hPaper * k2;
                                if (wc > pw || hc > ph) continue;
                                var hit = TietuPlaceCore.SearchInOcc(localOcc, wc, hc, allowPress ? 0.02 : 0);
                                if (hit == null) continue;
                                if (hit.CleanX >= 0 && TrySpot(Session, page, hit.CleanX, hit.CleanY, wc, hc, pw, ph))
                                {
                                    found = hit.CleanX; fy = hit.CleanY; fpw = wc; fph = hc; fk = k2; break;
                                }
                                if (allowPress && hit.BestX >= 0 && TrySpot(Session, page, hit.BestX, hit.BestY, wc, hc, pw, ph))
                                {
                                    found = hit.BestX; fy = hit.BestY; fpw = wc; fph = hc; fk = k2; pressed = true;
                                }
                            }
                            if (found < 0) return null;
                            built.Made.Add(new TietuMade { Png = png, X = found, Y = fy, W = fpw, H = fph, Scale = fk, WPx = wPx, Pressed = pressed });
                            TietuPlaceCore.StampRect(localOcc, found, fy, fpw, fph);
                            built.KMinA4 = plan.KMinA4;
                        }
                        return built.Made.Count > 0 ? built : null;
                    };
                    TietuTier tier = null, pickA4 = null;
                    string how = "";
                    for (int k = 1; k <= maxK; k++)
                    {
                        var cand = tryTier(k, false, false, 0);
                        if (cand == null) continue;
                        if (tier == null || cand.Scale > tier.Scale + 1e-6) tier = cand;
                        if (cand.Scale >= cand.KMinA4 - 1e-6) { pickA4 = cand; break; }
                    }
                    if (pickA4 != null) { tier = pickA4; how = ""; }
                    // Unlike the batch path, the below-A4 and pressed fallbacks here take the
                    // first split count that succeeds, and "how" records which fallback was used
                    // for the status warning.
                    if (tier == null) { for (int k = 1; k <= maxK; k++) { var cand = tryTier(k, true, false, 0); if (cand != null) { tier = cand; how = "belowA4"; break; } } }
                    if (tier == null) { for (int k = 1; k <= maxK; k++) { var cand = tryTier(k, true, false, 0.15); if (cand != null) { tier = cand; how = "belowA4"; break; } } }
                    if (tier == null)
                    {
                        for (int k = 1; k <= maxK; k++)
                        {
                            var cand = tryTier(k, true, true, 0.15);
                            if (cand != null) { tier = cand; how = "press"; try { SaveLog.Write(new System.Collections.Generic.Dictionary<string, object> { { "ev", "tietu-press-warn" }, { "page", page }, { "blocks", cand.Made.Count }, { "split", cand.K } }, null); } catch { } break; }
                        }
                    }
                    if (tier == null)
                    {
                        status.Text = "第 " + page + " 页整页无白底位（分块+缩到 15% 仍无空位），未贴表格";
                        try { SaveLog.Write(new System.Collections.Generic.Dictionary<string, object> { { "ev", "tietu-fail" }, { "page", page }, { "occErr", occErr ?? "" }, { "maxK", maxK }, { "rows", rows.Count }, { "headCols", head.Count } }, null); } catch { }
                        return;
                    }
                    foreach (var m in tier.Made)
                    {
                        // Blocks more than 0.5 outside the page are logged and not added.
                        if (m.X < -0.5 || m.Y < -0.5 || m.X + m.W > pw + 0.5 || m.Y + m.H > ph + 0.5)
                        {
                            try { SaveLog.Write(new System.Collections.Generic.Dictionary<string, object> { { "ev", "tietu-outofpage" }, { "page", page }, { "pw", pw }, { "ph", ph }, { "rect", Math.Round(m.X) + "," + Math.Round(m.Y) + " " + Math.Round(m.W) + "x" + Math.Round(m.H) } }, null); } catch { }
                            continue;
                        }
                        var s = view.Session.AddSticker(page, Math.Round(m.X, 2), Math.Round(m.Y, 2), Math.Round(m.W, 2), Math.Round(m.H, 2), m.Png);
                        // The selection ends on the last block added.
                        view.Annos.SelectedStickerId = s.Id;
                    }
                    try
                    {
                        var posArr = new System.Collections.Generic.List<string>();
                        foreach (var m2 in tier.Made)
                            posArr.Add(System.Math.Round(m2.X) + "," + System.Math.Round(m2.Y) + " " +
                                       System.Math.Round(m2.W) + "x" + System.Math.Round(m2.H));
                        SaveLog.Write(new System.Collections.Generic.Dictionary<string, object> {
                            { "ev", "tietu-placed" }, { "page", page }, { "blocks", tier.Made.Count },
                            { "split", tier.K }, { "how", how ?? "" }, { "pos", string.Join(" | ", posArr.ToArray()) },
                            { "imgLen", tier.Made[0].Png != null ? tier.Made[0].Png.Length : 0 } }, null);
                    }
                    catch { }
                    // Estimates the printed font size from the first block's placed width, its
                    // logical width and the page size; the status line shows a non-positive result
                    // as "?".
                    double printPt = TietuPlaceCore.FontPaperPt(tier.Made[0].W, tier.Made[0].WPx, pw, ph);
                    status.Text = "表格已贴 " + tier.Made.Count + " 块（拆 " + tier.K + "；保留 " + slim.Head.Count + " 列 [" + string.Join("|", slim.Head) + "]；裁剪 " + slim.Dropped.Count + " 列" + (slim.Warns.Count > 0 ? "；告警 " + slim.Warns.Count + " 项" : "") + "；缩放 " + Math.Round(tier.Made[0].Scale * 100) + "%；A4打印字号≈" + (printPt > 0 ? (Math.Round(printPt * 10) / 10) + "pt" : "?") + (how == "press" ? "；⚠压内容兜底贴上，建议手动调整" : how == "belowA4" ? "；⚠不足A4可读，建议手动放大" : "") + "），可拖动，Delete 删除，记得保存";
                    RefreshStickerList();
                    view.Annos.InvalidateAll();
                    view.Annos.NotifyStickerChanged();
                }
            }
            catch (Exception ex) { status.Text = "表格贴图失败: " + ex.Message; }
        }

        /// <summary>
        /// Moves the list-selected sticker through the session; the status line and canvas are
        /// updated only when MoveSticker reports success.
        /// </summary>
        private void Nudge(double dx, double dy)
        {
            var item = stickerList.SelectedItem as ListBoxItem;
            if (item == null || view == null) return;
            if (view.Session.MoveSticker(Convert.ToString(item.Tag), dx, dy))
            {
                status.Text = "已微调贴图";
                view.Annos.InvalidateAll();
                view.Annos.NotifyStickerChanged();
            }
        }

        /// <summary>
        /// Removes the list-selected sticker; on success the canvas selection is cleared and
        /// AfterMutation rebuilds the list.
        /// </summary>
        private void DeleteSelected()
        {
            var item = stickerList.SelectedItem as ListBoxItem;
            if (item == null || view == null) return;
            if (view.Session.RemoveSticker(Convert.ToString(item.Tag)))
            {
                view.Annos.SelectedStickerId = null;
                view.Annos.InvalidateAll();
                AfterMutation("已删除贴图");
            }
        }

        /// <summary>
        /// Saves in the background from a clone of the session, so edits made meanwhile do not
        /// touch the data being written. Success or failure is handled on the UI thread: on success
        /// the live session is told whether the save was a delta, and AfterSaved gets the result,
        /// the view captured at the start and the saved snapshot.
        /// </summary>
        public void SaveDocument()
        {
            if (view == null || Saver == null) { status.Text = "无可保存文档/保存服务未接线"; return; }
            // A save requested while another one is running is refused; it is not queued.
            if (SaveBusy != null && SaveBusy()) { status.Text = "正在后台保存，请稍候再试"; return; }
            var core = CoreProvider != null ? CoreProvider.Core : null;
            var snap = view.Session != null ? view.Session.CloneForSave() : null;  // 快照保存，后台保存期间继续编辑不影响在写数据
            var live = view.Session;
            var path = view.Doc.Path;
            var doc = view.Doc;
            var savedView = view;
            // Working folder under the application base directory, passed to Saver.Save.
            var tmpDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-w4-gui");
            if (snap == null) { status.Text = "保存失败：模型快照失败"; return; }
            status.Text = "保存中…";
            if (SaveBusyEnter != null) SaveBusyEnter();
            Task.Run(() =>
            {
                Dictionary<string, object> r = null;
                // Save gets the core (possibly null), the document path, the snapshot, 0, the
                // working folder and the document's page-info function; an exception becomes a
                // failed result with mode "bg".
                try { r = Saver.Save(core, path, snap, 0, tmpDir, doc.PageInfo); }
                catch (Exception ex) { r = new System.Collections.Generic.Dictionary<string, object> { { "ok", false }, { "error", ex.Message }, { "mode", "bg" }, { "backend", "?" } }; }
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (SaveBusyExit != null) SaveBusyExit();
                    // "ok" is read with Convert.ToInt32, so true or any non-zero number counts as
                    // success and false as failure.
                    if (r != null && r.ContainsKey("ok") && System.Convert.ToInt32(r["ok"]) != 0)
                    {
                        // mode 以 "delta" 起 → 增量，否则全量
                        bool isDelta = System.Convert.ToString(r["mode"]).StartsWith("delta", StringComparison.Ordinal);
                        // The live session is told, not the snapshot, since edits continue on the
                        // live one.
                        live.OnSaveOk(isDelta);
                        status.Text = "保存成功（模式 " + r["mode"] + "，后端 " + r["backend"] + "，耗时 " + r["elapsedMs"] + "ms）";
                        // These calls use the panel's current view at callback time, which may
                        // differ from savedView if the document changed during the save.
                        try { view.Annos.NotifyStickerChanged(); } catch { }
                        try { view.Annos.InvalidateAll(); } catch { }
                        if (AfterSaved != null) AfterSaved(r, savedView, snap);
                    }
                    else
                    {
                        status.Text = "保存失败（模式 " + (r != null && r.ContainsKey("mode") ? System.Convert.ToString(r["mode"]) : "?") + " 后端 " + (r != null && r.ContainsKey("backend") ? System.Convert.ToString(r["backend"]) : "?") + "）" + (r != null && r.ContainsKey("error") ? "：" + r["error"] : "");
                    }
                    RefreshStickerList();
                }));
            });
        }

        /// <summary>
        /// One placed table block: the image data URL, position and size in page units, the scale
        /// used in the search, the logical image width, and whether it was placed over page
        /// content.
        /// </summary>
        private sealed class TietuMade
        {
            public string Png; public double X, Y, W, H, Scale, WPx;
            public bool Pressed;
        }

        /// <summary>
        /// Result of one split-count attempt: K blocks, each with its placement, plus the A4 scale
        /// limit from the last block's plan.
        /// </summary>
        private sealed class TietuTier
        {
            public int K;
            public int Page;
            public double KMinA4;
            /// <summary>
            /// The first block's scale stands for the whole tier when tiers are compared and when
            /// the result is checked against KMinA4.
            /// </summary>
            public double Scale { get { return Made.Count > 0 ? Made[0].Scale : 0; } }
            public List<TietuMade> Made = new List<TietuMade>();
        }
    }
}
