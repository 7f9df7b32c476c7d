/*
 * Opens PDF files as tabs in the main window, closes them, saves them and saves them under a new
 * name, with recovery and consistency checks around each step. OpenDocument first handles an
 * unfinished save journal, then a missing file, then an unreadable file by offering the latest
 * pre-save backup; only a document that finally opens becomes a PdfTabView inside a TabItem.
 * SessionHasUnsaved is the shared dirty test behind the close prompts, EmergencySave, the periodic
 * monitor and SaveAsFlow. Every save path first selects the tab and calls AttachPanel, because
 * panel.SaveDocument only writes when panel.Layer is that tab's annotation layer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    public partial class MainWindow : System.Windows.Window
    {
        public void OpenDocument(string path)
        {
            // Headless mode needs the variable to equal exactly "1". In that mode no prompt is
            // shown and every recovery question is answered yes: journal restore, missing-file
            // restore and corrupt-file restore.
            bool headless = Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS") == "1";
            // ---- 带电拔插保护：检测上次未完成的保存（journal.pending） ----
            string pending = PowerGuard.FindPending(path);
            if (!string.IsNullOrEmpty(pending))
            {
                bool doRestore;
                if (headless)
                {
                    doRestore = true;
                    CommandLog.Record("journal-pending:auto-restore");
                }
                else
                {
                    doRestore = MessageBox.Show(this,
                        "检测到该文件上次保存未完成（可能断电或异常退出）。\n\n已保留保存前的安全备份，是否从备份恢复？",
                        "恢复上次备份", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                }
                if (doRestore)
                {
                    // A failed restore only sets the status and logs; opening then continues with
                    // whatever is at the path.
                    if (PowerGuard.RestorePending(path)) { CommandLog.Record("journal-pending:restored"); status.Text = "已从保存前备份恢复"; }
                    else { CommandLog.Record("journal-pending:restore-failed"); status.Text = "备份恢复失败：备份文件可能已损坏或被移动（原文件未改动）"; }
                }
                else PowerGuard.ClearPending(path);
            }
            // ---- 文件缺失：按最新备份自动取出（用户选择最新时间点恢复） ----
            if (!File.Exists(path))
            {
                string missBak = PowerGuard.FindLatestBackup(path);
                bool missRecover = headless;
                if (missBak != null && !headless)
                {
                    // If the backup's timestamp cannot be read, the prompt falls back to showing
                    // just its file name.
                    string bt; try { bt = Path.GetFileName(missBak) + "\n备份时间：" + new FileInfo(missBak).LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"); } catch { bt = Path.GetFileName(missBak); }
                    missRecover = MessageBox.Show(this, "文件不存在: " + path + "\n\n检测到保存前的安全备份：\n" + bt + "\n\n是否从该备份恢复？", "文件缺失", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                }
                // Recovery needs all three conditions: a backup exists, the user or headless mode
                // agreed, and RestoreFromBackup returned true. Otherwise the open stops here, with
                // a status line in headless mode or a warning box otherwise.
                if (missBak != null && missRecover && PowerGuard.RestoreFromBackup(path, missBak)) { CommandLog.Record("journal-recover:missing-restored"); status.Text = "文件缺失，已从保存前备份恢复"; }
                else { LastOpenError = "文件不存在: " + path; if (headless) { CommandLog.Record("open-fail:no-file"); status.Text = "打开失败：" + LastOpenError; return; } MessageBox.Show(this, LastOpenError, "打开失败", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            }
            // ---- 打开主文件 ----
            PerfTiming.Mark("open-begin " + Path.GetFileName(path));
            // The warm cache is consulted only while performance timing is on; otherwise the file
            // is always opened fresh through the annotation client.
            PdfDocument warm = PerfTiming.On ? WarmOpenCache.Take(path) : null;
            PdfDocument doc = warm ?? PdfDocument.Open(clients.Annot, path);
            if (doc.Opened) PerfTiming.Mark("open-ok pages=" + doc.PageCount + " warm=" + (warm != null ? 1 : 0));
            if (!doc.Opened)
            {
                // 文件存在但打不开（损坏）：自动找最新备份取出
                string badBak = PowerGuard.FindLatestBackup(path);
                bool bakRecover = false;
                // A backup is offered only when one exists. Headless mode restores it without
                // asking, and the prompt shows the backup's file name plus its write time when
                // that can be read.
                if (badBak != null) { if (headless) { bakRecover = true; CommandLog.Record("journal-recover:corrupt-auto"); } else { string bt2; try { bt2 = Path.GetFileName(badBak) + "\n备份时间：" + new FileInfo(badBak).LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"); } catch { bt2 = Path.GetFileName(badBak); } bakRecover = MessageBox.Show(this, "文件无法打开（可能已损坏）。检测到保存前的安全备份：\n" + bt2 + "\n\n是否从该备份恢复？", "恢复备份", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes; } }
                // After a successful restore the file is reopened. If it still fails, doc stays
                // unopened and the error branch below reports the reopened document's LastError.
                if (bakRecover && PowerGuard.RestoreFromBackup(path, badBak)) { doc = PdfDocument.Open(clients.Annot, path); if (doc.Opened) { CommandLog.Record("journal-recover:corrupt-restored"); status.Text = "文件已损坏，已从保存前备份恢复"; } }
            }
            if (!doc.Opened)
            {
                LastOpenError = doc.LastError;
                // A null LastError is logged as "?" so the log line is never just the prefix.
                if (headless) { CommandLog.Record("open-fail:" + (doc.LastError ?? "?")); status.Text = "打开失败: " + doc.LastError; }
                else MessageBox.Show(this, "打开失败: " + doc.LastError, "打开失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // LastOpenError is cleared only on success, so callers can read it after a call to
                // tell whether the open worked.
                LastOpenError = "";
                PdfTabView view = new PdfTabView(clients.Annot, doc, clients.KernelBinDir);
                view.Notice = (msg) => SetStatus(msg);
                // Two PageChanged handlers are attached: one syncs the toolbars, the other keeps
                // the batch highlight on the new page; the second swallows its own exceptions.
                view.PageChanged += v => SyncFromActive();
                // 换页后批量标注蓝框继续同步当前页实体（避免换页后框停在原页坐标）。
                view.PageChanged += v =>
                {
                    try { if (panel != null) panel.ResyncBatchHighlight(); } catch { }
                };
                view.ZoomChanged += v => SyncFromActive();
                // 任何标注/实体变化 → 立即刷新标签名徽标（Reset/撤销也走这里）。
                view.Annos.Mutated += () => RefreshTabBarSafe();
                view.Annos.StickerMutated += () => RefreshTabBarSafe();
                view.AnnosLoaded += v =>
                {
                    try {
                        var pi = CompatExport.Peek(v.Doc.Path, qpdfPath);
                        if (pi != null && pi.IsCompat && !string.IsNullOrEmpty(pi.Json))
                        {
                            // RestoreInto returns the number of restored weld joints. A negative
                            // value means the embedded data failed validation, so IsCompatExport
                            // is set only when n is zero or more.
                            int n = CompatExport.RestoreInto(v.Session, pi.Json);
                            v.Doc.IsCompatExport = n >= 0;
                            if (n >= 0) SetStatus("已恢复兼容版可编辑数据：" + n + " 个焊口（单文件双用途：外部只读、本软件可编辑）");
                            else SetStatus("该文件是兼容版，但可编辑数据校验失败：标注已固化，只能查看/导出");
                        }
                    } catch { }
                    // The list and toolbars are refreshed after the compat restore, so they
                    // already include any restored joints; a load note from the view replaces the
                    // compat status message.
                    annoList.Refresh(); SyncFromActive(); if (!string.IsNullOrEmpty(v.AnnosLoadNote)) SetStatus(v.AnnosLoadNote);
                    // 打开后立刻登记「所有权基线」：负责保存写前置校验（必须等标注读完，基线才含它们）。
                    try { panel.Saver.RegisterBaseline(v.Doc.Path, v.Session); } catch { }
                };
                // 启动迟读预览（首帧占位）也要刷新标签名徽标，让用户立刻看到本批次有没有名字，
                // 不用等后台完整加载再刷一次。
                view.AnnosPreviewLoaded += v =>
                {
                    annoList.Refresh(); SyncFromActive();
                };
                view.RotHint += (msg) => { status.Text = msg; };
                view.Annos.CloneHint = (msg) => { try { SetStatus(msg); } catch { } };
                view.Annos.RotLockHint += () => { status.Text = "旋转视图下不能标注，请先转回 0°"; };
                view.Annos.FineTuneEnded += () => { status.Text = "已结束整组微调（位置已保留，记得保存）"; };
                // Tab 标题：路径可裁切（避免用滚动遮住焊口名）；右键「打开文件所在位置」也挂这一层。
                // 关闭按钮（常驻）：「点即关」的「×」。
                DockPanel head = new DockPanel { LastChildFill = false };
                // The title shows only the file name, trimmed with an ellipsis beyond 260 pixels;
                // the full path stays in the captured tabPath.
                TextBlock tt = new TextBlock { Text = Path.GetFileName(path), MaxWidth = 260,
                    TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 0) };
                Button closeX = new Button { Content = "×", Padding = new Thickness(4, 0, 4, 0),
                    Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0) };
                TabItem nt = new TabItem();
                // The close handler captures nt and view directly, so it closes this tab even if
                // it is not the selected one.
                closeX.Click += (s, e) => CloseTab(nt, view);
                // DockPanel children dock left by default, and LastChildFill is false, so the
                // title keeps its natural width next to the button instead of stretching.
                head.Children.Add(closeX);          // × 永远在左（与「保存 × 关闭」视觉配对）
                head.Children.Add(tt);
                // 右键「打开文件所在位置」挂在 head（容器）+ tt（文字）上。
                var ctx = new ContextMenu();
                var showInFolder = new MenuItem { Header = "打开文件所在位置" };
                // The path is captured in its own local for the menu handler, which may run long
                // after this method returns.
                string tabPath = path;
                showInFolder.Click += (s, e) => {
                    CommandLog.Record("ctxmenu:show-in-folder");
                    try { SaveLog.Write(new System.Collections.Generic.Dictionary<string, object> { { "ev", "show-folder-click" }, { "file", tabPath } }); } catch { }
                    bool ok = false;
                    // Explorer is asked to select the file itself. If starting it throws, the
                    // parent folder is opened instead, and only when that directory exists.
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + tabPath + "\""); ok = true; }
                    catch {
                        try { string d = System.IO.Path.GetDirectoryName(tabPath); if (!string.IsNullOrEmpty(d) && System.IO.Directory.Exists(d)) { System.Diagnostics.Process.Start("explorer.exe", "\"" + d + "\""); ok = true; } } catch { }
                    }
                    if (!ok) SetStatus("无法打开文件所在位置");
                };
                ctx.Items.Add(showInFolder);
                // The menu is stored in the TabItem's Tag; ShowTabMenu reads it back from there,
                // so the tab-strip right-click and the header right-click open the same menu.
                nt.Tag = ctx;
                ContextMenuService.SetContextMenu(head, ctx);
                ContextMenuService.SetContextMenu(tt, ctx);
                ContextMenuService.SetContextMenu(closeX, ctx);
                ContextMenuService.SetContextMenu(nt, ctx);
                tt.Background = System.Windows.Media.Brushes.Transparent;   // 关键：透明背景仍可右键
                // The handler marks the event handled after opening the menu, so one right-click
                // does not also reach the controls underneath; it is hooked to both the preview
                // and bubbling events of each header part.
                MouseButtonEventHandler showCtx = (s2, e2) => { try { ctx.PlacementTarget = s2 as UIElement; ctx.Placement = PlacementMode.Bottom; ctx.IsOpen = true; e2.Handled = true; } catch { } };
                head.MouseRightButtonUp += showCtx; tt.MouseRightButtonUp += showCtx; closeX.MouseRightButtonUp += showCtx; nt.PreviewMouseRightButtonUp += showCtx;
                head.PreviewMouseRightButtonUp += showCtx; tt.PreviewMouseRightButtonUp += showCtx; closeX.PreviewMouseRightButtonUp += showCtx;
                view.Annos.RightClickCancel += () => { CommandLog.Record("ctxmenu:cancel-mode"); CancelFlow(); };
                nt.Header = head;
                nt.Content = view;
                tabs.Items.Add(nt);
                tabs.SelectedItem = nt;
                // 标签建好了才挂 Tab 区的右键。
                tabs.PreviewMouseRightButtonUp -= TabCtxPreview;
                tabs.PreviewMouseRightButtonUp += TabCtxPreview;
                // 打开成功后把文件真正加入「最近文件」（而不是浏览时）。
                UiPrefs.PushRecentFile(path);
                // AttachPanel runs after the new tab is selected, so the tool panels bind to this
                // document before the tab bar and path bar are rebuilt.
                AttachPanel(); RebuildTabBar(); UpdatePathBar(); UpdateTabChipStyles(); SyncFromActive();
                // 打开文件后自动跳到「文件集」标签（若仍在其它侧栏标签）。
                try { foreach (TabItem ti in sideTabs.Items) { if (string.Equals(Convert.ToString(ti.Tag), "set", StringComparison.Ordinal)) { sideTabs.SelectedItem = ti; break; } } } catch { }
            }
        }

        /// <summary>该标签有没有未保存的标注/贴图改动（空标签或根本没动过 → false）。</summary>
        public static bool SessionHasUnsaved(PdfTabView v)
        {
            try
            {
                // A missing view or session counts as clean. Any exception inside the checks also
                // ends in false.
                if (v == null || v.Session == null) return false;
                if (v.Session.IdentityChanged) return true;          // 改了焊口号（即便页上目前没圈到它）
                if (v.Session.DirtyPageSet().Count > 0) return true; // 仅删实体(.talrolor)也要落盘
                if (v.Session.StickerChangedPages().Count > 0) return true; // 贴图脏/被删（仅删贴图的场景）
            }
            catch { }
            return false;
        }

        /// <summary>仅用于「保险」场景（切前台/关窗前）：不问用户，静默存所有未保存标签。每个标签都要成功才计入，失败不中断。返回成功保存的标签数。</summary>
        public int EmergencySave()
        {
            // Counts only tabs whose save result has "ok" set to true; a tab that throws or fails
            // is skipped and the loop goes on.
            int saved = 0;
            try
            {
                // The loop runs over a copied list, because selecting tabs and saving may change
                // the live collection.
                foreach (TabItem t in tabs.Items.Cast<TabItem>().ToList())
                {
                    try
                    {
                        PdfTabView v = t.Content as PdfTabView;
                        if (v == null || !SessionHasUnsaved(v)) continue;
                        // Selecting the tab and calling AttachPanel moves the panel onto that
                        // tab's layer. The last tab saved stays selected afterwards.
                        if (tabs.SelectedItem != t) { tabs.SelectedItem = t; AttachPanel(); SyncFromActive(); }
                        // If the panel did not end up on this view's layer, nothing is saved and
                        // the tab is not counted.
                        var dict = (panel.Layer == v.Annos) ? panel.SaveDocument() : null;
                        if (dict != null && dict.ContainsKey("ok") && Convert.ToBoolean(dict["ok"])) saved++;
                    }
                    catch { }
                }
            }
            catch { }
            return saved;
        }

        /// <summary>
        /// 右键预览兜底：hit-test 找到右键时的 TabItem。
        /// 不调用 BringIntoView —— 它会触发滚动链，在窗口未完成激活时触发 RenderTargetBitmap 尺寸为 0 → WIC 0x80070057 崩溃。
        /// </summary>
        private void TabCtxPreview(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton != MouseButton.Right) return;
                DependencyObject o = e.OriginalSource as DependencyObject;
                while (o != null && !(o is TabItem)) o = System.Windows.Media.VisualTreeHelper.GetParent(o);
                TabItem ti = o as TabItem;
                if (ti == null) return;
                // The event is marked handled only when the tab actually had a menu to open.
                e.Handled = ShowTabMenu(ti);
            }
            catch { }
        }

        /// <summary>弹标签菜单（与头部右键共用一条通路）。</summary>
        public bool ShowTabMenu(TabItem ti)
        {
            try {
                // Returns false when the tab is null or its Tag holds no ContextMenu, and also
                // when opening the menu throws.
                var cmv = (ti != null) ? ti.Tag as ContextMenu : null;
                if (cmv == null) return false;
                cmv.PlacementTarget = ti; cmv.Placement = PlacementMode.Bottom; cmv.IsOpen = true; return true; }
            catch { return false; }
        }

        /// <summary>询问是否先保存该标签。返回 "save" / "discard" / "cancel"。</summary>
        internal string AskSaveBeforeClose(PdfTabView view)
        {
            // A clean tab never prompts and is always treated as "discard".
            if (!SessionHasUnsaved(view)) return "discard";
            // Headless mode answers No, so unsaved changes are dropped without a dialog instead of
            // blocking automated runs.
            MessageBoxResult r = Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS") == "1"
                ? MessageBoxResult.No
                : MessageBox.Show(this, "标签「" + Path.GetFileName(view.Doc.Path) + "」有未保存的标注/贴图改动，关闭前是否保存？",
                    "关闭标签", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) return "cancel";
            return r == MessageBoxResult.Yes ? "save" : "discard";
        }

        /// <summary>关窗（含托盘「退出」）：等后台保存落定，再逐个未保存标签问是否保存（同标签 ×）；取消或保存未成则不关。</summary>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Waits up to 60000 ms (60 seconds) for a background save. If it is still running, the
            // close is cancelled and the user is asked to try again.
            if (!panel.WaitBackgroundSaveIdle(60000)) { SetStatus("正在后台保存，请稍候再关闭"); e.Cancel = true; return; }
            // Tabs are handled in order, and the first "cancel" or failed save stops the loop, so
            // tabs after it are never asked. Tabs saved before it stay saved even though the
            // window stays open.
            foreach (TabItem t in tabs.Items.Cast<TabItem>().ToList())
            {
                PdfTabView v = t.Content as PdfTabView;
                if (v == null) continue;
                string choice = AskSaveBeforeClose(v);
                if (choice == "cancel") { e.Cancel = true; return; }
                if (choice != "save") continue;
                // Like EmergencySave, the tab is selected and the panel reattached before saving,
                // because SaveDocument only writes the layer it is bound to.
                if (tabs.SelectedItem != t) { tabs.SelectedItem = t; AttachPanel(); SyncFromActive(); }
                Dictionary<string, object> r = panel.Layer == v.Annos ? panel.SaveDocument() : null;
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) { SetStatus("「" + Path.GetFileName(v.Doc.Path) + "」保存未完成，窗口未关闭"); e.Cancel = true; return; }
            }
        }

        /// <summary>关闭一个标签：若有未保存 → 弹窗(是/否/取消)；是则先保存（失败则保留标签），否则直接关。</summary>
        private void CloseTab(TabItem tab, PdfTabView view)
        {
            // 关闭 = 保存 + 卸载：必须等该标签的所有保存（AnnoPanel.Saver）跑完再读内存标注、卸载文档，
            // 否则后台 IO 写在卸载后的文档上(PDFium exit 0xC0000005)。
            if (!panel.WaitBackgroundSaveIdle(60000))
            {
                SetStatus("正在后台保存，请稍候再关闭标签");
                return;
            }
            // The prompt comes only after the background save is idle, so the dirty test sees the
            // finished save state.
            string choice = AskSaveBeforeClose(view);
            if (choice == "cancel") return;
            if (choice == "save")
            {
                // A tab that is not the panel's current layer cannot be saved here, so it is kept
                // open instead of losing its edits.
                if (panel.Layer == view.Annos)
                {
                    // 阻塞保存：未成功则不关闭（未保存标注保留）。
                    Dictionary<string, object> r = panel.SaveDocument();
                    if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) { SetStatus("保存未完成，标签已保留"); return; }
                }
                else { SetStatus("保存未完成（目标不是当前标签），标签已保留"); return; }
            }
            // The tab is removed and every tool panel detached before the document is disposed, so
            // no panel still points at the closed document.
            tabs.Items.Remove(tab);
            if (panel.Layer == view.Annos) panel.Detach();
            if (recogPanelF != null) recogPanelF.Detach();
            if (bookmarkPanelF != null) bookmarkPanelF.Detach();
            if (tietuPanelF != null) tietuPanelF.Detach();
            if (garmetecPanelF != null) garmetecPanelF.Detach();
            if (ledgerPanelF != null) ledgerPanelF.Detach();
            if (annoList != null) annoList.Detach();
            view.Doc.Dispose();
            // 将画布/工具重新绑定到剩下的当前标签。
            AttachPanel();
            RebuildTabBar();
            UpdatePathBar();
            UpdateTabChipStyles();
            SyncFromActive();
        }

        /// <summary>启用窗口级拖放：拖入 PDF 直接打开成标签。</summary>
        private void BindDragDrop()
        {
            this.AllowDrop = true;
            this.DragOver += (s, e) => {
                // Copy is offered for any file-drop data; PDF filtering happens only on drop.
                try { if (e.Data != null && e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) { e.Effects = System.Windows.DragDropEffects.Copy; e.Handled = true; } }
                catch { }
            };
            this.Drop += (s, e) => {
                try {
                    var obj = e.Data != null ? e.Data.GetData(System.Windows.DataFormats.FileDrop) : null;
                    var files = obj as string[];
                    if (files == null || files.Length == 0) return;
                    int opened = 0, nonPdf = 0;
                    foreach (string f in files) {
                        // Only existing files ending in ".pdf" (any case) are opened, each through
                        // the full OpenDocument path; other existing files are counted as non-PDF,
                        // and missing paths are skipped without being counted.
                        if (string.IsNullOrEmpty(f) || !System.IO.File.Exists(f)) continue;
                        if (f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) { CommandLog.Record("drop-open:" + f); OpenDocument(f); opened++; }
                        else nonPdf++;
                    }
                    // For example, dropping two PDFs and one image gives opened 2 and nonPdf 1,
                    // which produces the mixed message. If only PDFs were dropped, no message is
                    // set here, so OpenDocument's own status remains. Zero opened covers both
                    // non-PDF files and paths that no longer exist.
                    if (opened > 0 && nonPdf > 0) SetStatus("已打开 " + opened + " 个 PDF（忽略 " + nonPdf + " 个非 PDF）");
                    else if (opened == 0) SetStatus("拖入的路径不是 PDF 文件，未打开");
                }
                catch { }
            };
        }

        private void MonitorTick()
        {
            try
            {
                // Checks the active document's page annotation count against the file on disk in
                // the background. It runs at most once every two minutes, and one check at a time.
                if (monitorBusy) return;
                PdfTabView v = Active();
                if (v == null || string.IsNullOrEmpty(v.Doc.Path) || !File.Exists(v.Doc.Path)) return;
                if (DateTime.Now - monitorLastRun < TimeSpan.FromMinutes(2)) return;
                int page = v.Doc.View.CurrentPage;
                bool anyOnPage = v.Session.Annos.Any(a => a != null && !a.External && a.Page == page)
                              || v.Session.Lines.Any(l => l != null && l.Page == page);
                // Pages with no own annotations or lines are never checked.
                if (!anyOnPage) return;             // 空闲页不测，不拖慢
                // The run time is recorded before the later early exits, so an empty expectation
                // or unsaved edits still use up the two-minute window.
                monitorBusy = true; monitorLastRun = DateTime.Now;
                string path = v.Doc.Path;
                long exp = MonitorExpectCount(v.Session, page);
                if (!(exp > 0)) { monitorBusy = false; return; }
                // 有未落盘改动时别拿 PDF 现存值比（一定对不上，会像假警报）。
                if (SessionHasUnsaved(v)) { monitorBusy = false; return; }
                // The file is counted on a worker thread. The finally block clears monitorBusy on
                // every exit from the task, including the early returns.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // Only the single current page is counted. If the kernel tool is
                        // unavailable, r is null and the task returns without a warning.
                        Dictionary<string, object> r = (kernelTool != null && kernelTool.Available) ? kernelTool.AnnotsTalrolorCount(path, new List<int> { page }) : null;
                        if (r == null || !KernelTool.Truthy(r, "ok")) return;
                        long got = (long)KernelTool.Num(r, "talrolor", 0);
                        if (got == exp) return;
                        try { SaveLog.Write(new System.Collections.Generic.Dictionary<string, object> { { "ev", "monitor-mismatch" }, { "talrolor", got }, { "expect", exp }, { "page", page }, { "file", path } }); } catch { }
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // monitorWarned is never reset in this code, so the status warning is
                            // shown once, while every mismatch is still written to the save log.
                            if (!monitorWarned) { monitorWarned = true; SetStatus("提示：检测到 PDF 注释数与界面不一致（第 " + page + " 页：" + got + " / " + exp + "），建议「另存为」备份后再继续。"); }
                        }));
                    }
                    catch { }
                    finally { monitorBusy = false; }
                });
            }
            catch { monitorBusy = false; }
        }

        public static long MonitorExpectCount(AnnotationSession s, int page)
        {
            long c = 0;
            try
            {
                if (s == null) return 0;
                // Counts what the file should hold for one page: each own (non-External)
                // annotation on the page counts 1, plus 1 if it has a leader, plus 1 if
                // Prefix+Num+Suffix is non-empty, and each line on the page adds 1. For example,
                // one annotation with a leader and a label, one bare annotation and one line give
                // 3+1+1 = 5. Any exception returns the partial count.
                foreach (AppAnno a in s.Annos) { if (a == null || a.External || a.Page != page) continue; c++; if (a.HasLeader) c++; if (!string.IsNullOrEmpty(a.Prefix + a.Num + a.Suffix)) c++; }
                foreach (TalrolorLine l in s.Lines) if (l != null && l.Page == page) c++;
            }
            catch { }
            return c;
        }

        public static string ShareCodeFrom(string machine)
        {
            var sb = new System.Text.StringBuilder();
            string m = (machine ?? "").ToLowerInvariant();
            // Keeps only ASCII letters and digits of the lowercased machine text; a null machine
            // becomes empty.
            foreach (char ch in m) if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
            string id = sb.ToString();
            // Uses the last six kept characters, so "AB-12:cd-34ef" becomes "ab12cd34ef" and then
            // "cd34ef". With fewer than six, the code is "TALROLOR" plus four random uppercase hex
            // characters, so it changes on every call.
            return id.Length >= 6 ? id.Substring(id.Length - 6) : ("TALROLOR" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant());
        }

        private void ShareFlow()
        {
            try
            {
                string machine = "";
                // Any failure reading the licence status leaves machine empty, which leads to the
                // random code.
                try { var ls = clients.Core != null ? clients.Core.LicStatus() : null; if (ls != null && ls.ContainsKey("machine")) machine = Convert.ToString(ls["machine"]); } catch { }
                string code = ShareCodeFrom(machine);
                string link = "https://ocr.share-host.example/s/" + code;
                CommandLog.Record("share:open");
                // 解析本机离线 token 的载荷拿到用户ID/注册手机号，作为 owner 一并登记。
                string owner = "";
                // Takes the first dot-separated part of the token, turns base64url into standard
                // base64 and pads it with (4 - len % 4) % 4 '=' signs. For example, a 10-character
                // part gets two. If the payload parses, owner is its "id", or else its "phone", or
                // else empty; any exception leaves owner empty.
                try { string tok = LicenseLink.ReadToken(); if (!string.IsNullOrEmpty(tok)) { string p = tok.Split('.')[0].Replace('-', '+').Replace('_', '/'); p += "===".Substring(0, (4 - p.Length % 4) % 4);
                        var d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(p)));
                        if (d != null) owner = d.ContainsKey("id") ? Convert.ToString(d["id"]) : (d.ContainsKey("phone") ? Convert.ToString(d["phone"]) : ""); } } catch { }
                // 先立刻弹窗（不等网络），再异步登记 + 取收徒数据。
                ShareWindow win = new ShareWindow(link, code); win.Owner = this; win.Show();
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // The first call registers the code and owner, and its result is not read.
                        // Both calls use an 8000 ms timeout.
                        LicenseLink.HttpJson("https://ocr.share-host.example", "/api/ref/link?code=" + Uri.EscapeDataString(code) + "&owner=" + Uri.EscapeDataString(owner), "GET", null, 8000, null);
                        var r = LicenseLink.HttpJson("https://ocr.share-host.example", "/api/ref/stats?code=" + Uri.EscapeDataString(code), "GET", null, 8000, null);
                        // The paid counts stay 0 when the stats call fails or returns no ok flag;
                        // SetStats is still dispatched to the UI thread with those values.
                        int pm = 0, pt = 0; try { if (r != null && KernelTool.Truthy(r, "ok")) { pm = (int)KernelTool.Num(r, "paidMonth", 0); pt = (int)KernelTool.Num(r, "paidTotal", 0); } } catch { }
                        this.Dispatcher.BeginInvoke(new Action(() => win.SetStats(pm, pt)));
                    }
                    catch { }
                });
            }
            catch { SetStatus("分享打开失败"); }
        }

        private void SaveAsFlow()
        {
            PdfTabView v = Active();
            if (v == null) return;
            // 无头自测（TALROLOR_UI_HEADLESS=1）：弹出系统 SaveFileDialog 会无限阻塞，
            // 自动化测试会整条卡死在「另存」项。这种场景下直接跳过弹窗。
            if (Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS") == "1")
            {
                CommandLog.Record("saveas-dialog");
                status.Text = "另存为（无头模式：跳过弹窗）";
                return;
            }
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF 文件 (*.pdf)|*.pdf",
                FileName = FileNames.Safe(System.IO.Path.GetFileNameWithoutExtension(v.Doc.Path) + "-另存.pdf", "另存.pdf"),
                Title = "另存为（复制 + 注释保持）",
            };
            if (dlg.ShowDialog(this) != true) return;
            string savePath = dlg.FileName;
            // 另存为先做「文件复制」（PdfFileOps.SaveAs）。
            // 有未保存改动（焊口号/脏页/贴图增删）时要先写进新文件，
            // 否则「另存」会把旧内容原样拷走。
            bool shouldPersistFirst = SessionHasUnsaved(v);
            var dict = PdfFileOps.SaveAs(v.Doc.Path, savePath);
            if (!dict.ContainsKey("ok") || !Convert.ToBoolean(dict["ok"]))
            {
                MessageBox.Show(this, "另存失败: " + (dict.ContainsKey("error") ? dict["error"] : "?"),
                    "另存", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            Dictionary<string, object> saveRes = null;
            if (shouldPersistFirst)
            {
                // 让贴图/标注/版本一次性写到新文件，与「保存」按钮同走 Saver。
                saveRes = panel.Saver.Save(clients.Core, savePath, v.Session, 0, System.IO.Path.GetDirectoryName(savePath), v.Doc.PageInfo);
                // If writing the edits fails, the new copy is deleted so a half-saved file is not
                // left behind; the original file is never written in this path.
                if (saveRes == null || !saveRes.ContainsKey("ok") || !Convert.ToBoolean(saveRes["ok"]))
                {
                    // 保险：另存落盘没成 = 用户认为另存成功其实没成功，别留垃圾空文件。
                    try { if (System.IO.File.Exists(savePath)) System.IO.File.Delete(savePath); } catch { }
                    MessageBox.Show(this, "另存失败: " + (saveRes != null && saveRes.ContainsKey("error") ? saveRes["error"] : "保存新文件失败") + "\n（原文件未改动）",
                        "另存", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            // 另存成功后严格「切换」到新文件：RebindTo 重开目标副本、卸载旧文件，
            // 避免旧标签句柄悬空 + 两个标签都叫同名 PDF 却指向不同文件。
            string oldPath = v.Doc.Path;
            // If rebinding fails, the copy is kept with its saved edits, but the tab still points
            // at the old file and no baseline or title update is done.
            if (!v.Doc.RebindTo(savePath))
            {
                MessageBox.Show(this, "另存完成: " + savePath + "\n但切换当前文档失败: " + (v.Doc.LastError ?? "?"),
                    "另存", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // 新路径重新登记所有权基线。
            try { panel.Saver.RegisterBaseline(savePath, v.Session); } catch { }
            // A compat document written with the edits is flattened again, as a save is (its embedded data follows the edits).
            panel.Reflatten(saveRes, v, v.Session);
            // The new name is written into the selected tab's header, which is still this view's
            // tab because the dialog does not change the selection.
            UpdateActiveTabTitle(Path.GetFileName(savePath));
            UpdatePathBar();
            RebuildTabBar();
            UpdateTabChipStyles();
            // 当前标签视图/导航条同步到新文档。
            if (panel.Layer == v.Annos) SyncFromActive();
            SetStatus("已另存为新文件（已切换到新文件）");
            CommandLog.Record("saveas-ok:" + oldPath + "->" + savePath);
        }

        private void UpdateActiveTabTitle(string name)
        {
            try
            {
                TabItem t = tabs.SelectedItem as TabItem;
                if (t == null || t.Header == null) return;
                DockPanel dp = t.Header as DockPanel;
                if (dp == null || dp.Children.Count < 2) return;
                // Relies on the header built in OpenDocument: the close button is child 0 and the
                // title TextBlock is child 1. Any other header shape is left unchanged.
                TextBlock tb = dp.Children[1] as TextBlock;
                if (tb != null) tb.Text = name;
            }
            catch { }
        }
    }
}
