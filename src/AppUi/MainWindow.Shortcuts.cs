/*
 * Adds the main window's theme refresh, tray and dialog entry points, diagnostic packing, keyboard
 * shortcuts, weld copy and paste, space-bar panning, panel attachment and toolbar sync.
 * BindShortcuts maps key gestures to commands and wires each command to an id and an action. Most
 * actions work on the PdfTabView in the selected tab, fetched through Active(). Copy keeps two
 * stores. Selected welds become placement templates in cloneTemplates, and a whole page goes to
 * annoClipboard along with its source page size. PasteAtPage later reads those stored values back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfClipboard = System.Windows.Clipboard;
using WpfMouseButton = System.Windows.Input.MouseButton;
using WpfMsgBox = System.Windows.MessageBox;
using FormsPanel = System.Windows.Forms.Panel;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro.AppUi
{
    public partial class MainWindow : Window
    {
        /// <summary>主题切换：窗口 / 工具栏 / 画布两档背景 / 文字颜色重设，控件定义内的绑定级联刷新</summary>
        public void ApplyThemeChrome(bool dark)
        {
            // Three brushes are read once from application resources. The as-casts give null when
            // a lookup yields nothing or a non-Brush, and each use then falls back to a system
            // brush or DimGray.
            var res = System.Windows.Application.Current.Resources;
            var winBg = res["Talrolor.WindowBg"] as System.Windows.Media.Brush;
            var canvasBrush = res["Talrolor.CanvasBg"] as System.Windows.Media.Brush;
            var dim = res["Talrolor.FgDim"] as System.Windows.Media.Brush;
            Background = winBg ?? System.Windows.SystemColors.WindowBrush;
            // The toolbars take a resource reference instead of a fixed brush, so they also follow
            // later changes to the resource entry.
            if (bar1 != null) bar1.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Talrolor.ToolbarBg");
            if (bar2 != null) bar2.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Talrolor.ToolbarBg");
            zoomLabel.Foreground = dim ?? System.Windows.SystemColors.ControlTextBrush;
            if (pageInfo != null) pageInfo.Foreground = dim ?? System.Windows.SystemColors.ControlTextBrush;

            // 每个文档标签的工作区宿主换成新主题画布底色，下一次重绘即挂新背景
            foreach (System.Windows.Controls.TabItem tab in tabs.Items)
                if (tab.Content is PdfTabView view)
                    view.ApplyCanvasBrush(canvasBrush ?? System.Windows.Media.Brushes.DimGray);
        }

        /// <summary>快捷键清单窗口：CommandLog 留证 help:shortcuts</summary>
        private void ShowShortcutHelp()
        {
            // The help window is opened modeless with Show, so the main window stays usable while
            // the list is open.
            var dialog = new ShortcutHelpDialog { Owner = this };
            CommandLog.Record("help:shortcuts");
            dialog.Show();
        }

        // 更新检查窗口
        public void ShowUpdateDialog(bool auto = false)
        {
            try
            {
                // Any failure while building or showing the update window is only logged with the
                // exception type name. The user gets no message box.
                var win = new UpdateWindow(UpdateCheck.ResolveServer(), "3.0.7", auto) { Owner = this };
                win.Show();
            }
            catch (Exception e) { CommandLog.Record("update-window-error:" + e.GetType().Name); }
        }

        /// <summary>从托盘回到前台：恢复隐藏/最小化窗口</summary>
        public void ShowFromTray()
        {
            try
            {
                // A minimized window is restored to Normal first, so Show and Activate bring up a
                // visible window and not just a taskbar entry.
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Show();
                Activate();
                // The native handle is passed to ShellSystem.Foreground so the window also comes
                // to the front when activating it alone might not. Any failure on this path is
                // swallowed.
                ShellSystem.Foreground(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                CommandLog.Record("tray:show-main");
            }
            catch { }
        }

        /// <summary>诊断日志：默认保存到桌面；自动化无对话框 → 直接打包到指定目录</summary>
        private void DiagFlow()
        {
            // Only the exact value "1" turns on headless mode. It is read before the try so the
            // catch block can report the same way.
            var headless = Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS");
            try
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // When the desktop path is empty or missing, the user's Personal folder becomes
                // both the dialog's start folder and the headless fallback.
                if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) desktop = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                var defName = "诊断日志-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip";
                // In headless mode no dialog opens. The pack is written to TALROLOR_UI_DIAG_DIR,
                // or to the desktop when that variable is unset, and the result goes to the status
                // bar.
                if (headless == "1")
                {
                    var dir = Environment.GetEnvironmentVariable("TALROLOR_UI_DIAG_DIR");
                    if (string.IsNullOrEmpty(dir)) dir = desktop;
                    CommandLog.Record("diag-dialog");
                    // The headless call passes null as the last argument and lets DiagPack choose
                    // the file name in dir. The dialog branch passes the full chosen path.
                    var dr = DiagPack.Build(dir, SaveLog.LogDir, "3.0.7", null);
                    CommandLog.Record("diag:pack");
                    // DiagPack returns a dictionary. Success needs an "ok" key that converts to
                    // true, and then "path" is shown. Otherwise "error" is shown, or "?" when
                    // there is no error key.
                    if (dr.ContainsKey("ok") && System.Convert.ToBoolean(dr["ok"])) status.Text = "🩺 诊断日志已打包：" + dr["path"];
                    else status.Text = "诊断日志打包失败：" + (dr.ContainsKey("error") ? dr["error"] : "?");
                    return;
                }
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "诊断包 (*.zip)|*.zip",
                    FileName = FileNames.Safe(defName, "诊断日志.zip"),
                    Title = "保存诊断包",
                    InitialDirectory = desktop,
                };
                // Cancelling the save dialog returns without building a pack or logging anything.
                if (dlg.ShowDialog(this) != true) return;
                var zip = dlg.FileName;
                var r = DiagPack.Build(Path.GetDirectoryName(zip), SaveLog.LogDir, "3.0.7", zip);
                CommandLog.Record("diag:pack");
                if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]))
                    WpfMsgBox.Show(this, "诊断包已生成：\n" + r["path"] + "\n（含 日志 + 版本文件，路径已脱敏，可直接发给客服）", "诊断包", MessageBoxButton.OK, MessageBoxImage.Information);
                else WpfMsgBox.Show(this, "诊断包生成失败：" + (r.ContainsKey("error") ? r["error"] : "?"), "诊断包", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception e)
            {
                // An exception is reported to the status bar in headless mode and in a message box
                // otherwise, matching how each mode reports a normal result.
                CommandLog.Record("diag:pack-error");
                if (headless == "1") status.Text = "诊断日志打包失败：" + e.Message;
                else WpfMsgBox.Show(this, "诊断包生成失败：" + e.Message, "诊断包", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        // ---------------- 快捷键 ----------------
        private void BindShortcuts()
        {
            // Some commands get more than one gesture. Redo takes Ctrl+Shift+Z and Ctrl+Y. Zoom
            // takes both the main-row and the numeric-keypad plus and minus. Previous and next
            // page take the arrow keys and Page Up/Down. Delete and Backspace both remove the
            // selection.
            Bind(CmdSave, Key.S, ModifierKeys.Control);
            Bind(CmdSaveAs, Key.S, ModifierKeys.Control | ModifierKeys.Shift);
            Bind(CmdUndo, Key.Z, ModifierKeys.Control);
            Bind(CmdRedo, Key.Z, ModifierKeys.Control | ModifierKeys.Shift);
            Bind(CmdRedo, Key.Y, ModifierKeys.Control);
            Bind(CmdZoomIn, Key.OemPlus, ModifierKeys.Control);
            Bind(CmdZoomIn, Key.Add, ModifierKeys.Control);
            Bind(CmdZoomOut, Key.OemMinus, ModifierKeys.Control);
            Bind(CmdZoomOut, Key.Subtract, ModifierKeys.Control);
            Bind(CmdZoomReset, Key.D0, ModifierKeys.Control);
            Bind(CmdFitWidth, Key.D1, ModifierKeys.Control);
            Bind(CmdFitPage, Key.D2, ModifierKeys.Control);
            Bind(CmdPrev, Key.Left, ModifierKeys.None);
            Bind(CmdNext, Key.Right, ModifierKeys.None);
            Bind(CmdPrev, Key.Prior, ModifierKeys.None);
            Bind(CmdNext, Key.Next, ModifierKeys.None);
            Bind(CmdFirst, Key.Home, ModifierKeys.Alt);
            Bind(CmdLast, Key.End, ModifierKeys.Alt);
            Bind(CmdSpace, Key.Space, ModifierKeys.None);
            Bind(CmdBorder, Key.Space, ModifierKeys.Shift);
            Bind(CmdCancel, Key.Escape, ModifierKeys.None);
            Bind(CmdDeleteSel, Key.Delete, ModifierKeys.None);
            Bind(CmdDeleteSel, Key.Back, ModifierKeys.None);
            Bind(CmdCopy, Key.C, ModifierKeys.Control);
            Bind(CmdPaste, Key.V, ModifierKeys.Control);
            // CmdShield collects F12 and Ctrl+Shift+I/J/C and wires them to an empty action.
            // Ctrl+Shift+C therefore does nothing, while Ctrl+C copies.
            Bind(CmdShield, Key.F12, ModifierKeys.None);
            Bind(CmdUpdate, Key.U, ModifierKeys.Control);
            Bind(CmdHelp, Key.F1, ModifierKeys.None);
            Bind(CmdShield, Key.I, ModifierKeys.Control | ModifierKeys.Shift);
            Bind(CmdShield, Key.J, ModifierKeys.Control | ModifierKeys.Shift);
            Bind(CmdShield, Key.C, ModifierKeys.Control | ModifierKeys.Shift);

            // Each Wire call gives a command a string id, and that id is the name recorded in
            // CommandLog.
            Wire(CmdSave, "save", () =>
            {
                // 书签提取期间不保存，等提取结束再保存
                if (bookmarkPanelF != null && bookmarkPanelF.ExtractBusy)
                    SetStatus("书签提取进行中：请稍候，提取结束会自动写回 PDF（也可先点停止提取再保存）");
                else panel.SaveDocumentBackground();
            });
            Wire(CmdSaveAs, "saveas", () => SaveAsFlow());
            // Undo and redo redraw and resync the toolbar only when the session reports that a
            // step was actually applied.
            Wire(CmdUndo, "undo", () => { if (panel.Session != null && panel.Session.Undo()) { panel.Layer.InvalidateAll(); SyncFromActive(); } });
            Wire(CmdRedo, "redo", () => { if (panel.Session != null && panel.Session.Redo()) { panel.Layer.InvalidateAll(); SyncFromActive(); } });
            Wire(CmdZoomIn, "zoomin", () => Active()?.ZoomBy(true));
            Wire(CmdZoomOut, "zoomout", () => Active()?.ZoomBy(false));
            Wire(CmdZoomReset, "zoomreset", () => Active()?.ResetZoom());
            Wire(CmdFitWidth, "fitwidth", () => Active()?.FitWidth());
            Wire(CmdFitPage, "fitpage", () => Active()?.FitPage());
            Wire(CmdPrev, "prevpage", () => Active()?.PrevPage());
            Wire(CmdNext, "nextpage", () => Active()?.NextPage());
            Wire(CmdFirst, "firstpage", () => Active()?.GotoPage(1, false));
            // The null-conditional skips evaluation of the argument when no view is active, so
            // Active().Doc is only read when a document is open.
            Wire(CmdLast, "lastpage", () => Active()?.GotoPage(Active().Doc.PageCount, false));
            Wire(CmdSpace, "space-scroll", () => Active()?.ScrollSpace());
            Wire(CmdBorder, "border-cycle", () => CycleBorderStyle());
            Wire(CmdCancel, "cancel", () => CancelFlow());
            // The canvas is invalidated only when DeleteSelected reports that something was
            // removed.
            Wire(CmdDeleteSel, "delete-sel", () => { var v = Active(); if (v != null && v.Annos.DeleteSelected()) v.Annos.InvalidateAll(); });

            Wire(CmdCopy, "copy", () => CopySelOrPage());
            Wire(CmdPaste, "paste", () => PasteAtPage());
            // F12/Ctrl+Shift+I/J/C 调试者工具：静默忽略
            Wire(CmdShield, "shield-devtools", () => { });
            // Ctrl+U 检查更新
            Wire(CmdUpdate, "update", () => ShowUpdateDialog(false));
            // F1 快捷键清单
            Wire(CmdHelp, "help", () => ShowShortcutHelp());
        }

        /// <summary>先记 CommandLog，再执行给定动作（异常忽略）</summary>
        public void InvokeShortcut(string id, Action act)
        {
            CommandLog.Record(id);
            try { if (act != null) act.Invoke(); } catch { }
        }

        /// <summary>先记 CommandLog，再按 id 查快捷键注册表执行（异常忽略）</summary>
        public void InvokeShortcutById(string id)
        {
            CommandLog.Record(id);
            Action act;
            // A null id is looked up as the empty string. The id is logged even when no action is
            // registered for it, and exceptions from the action are swallowed.
            if (shortcutActions.TryGetValue(id ?? "", out act))
                try { act(); } catch { }
        }

        private void CycleBorderStyle()
        {
            // Cycles the border style through circle, rect and none. A null style counts as
            // circle.
            var v = Active();
            if (v == null || v.Session == null) return;
            var order = new[] { "circle", "rect", "none" };
            // IndexOf returns -1 for an unknown style, so (−1+1)%3 = 0 picks circle. From "rect",
            // idx 1 gives order[2] "none". From "none", idx 2 gives 3%3 = 0 "circle".
            var idx = Array.IndexOf(order, v.Session.Settings.BorderStyle ?? "circle");
            v.Session.Settings.BorderStyle = order[(idx + 1) % order.Length];
            // The 编号设置 card shows the new style, so its next 应用设置 keeps it.
            panel.LoadSettingsIntoPanel();
            status.Text = "边框样式：" + (v.Session.Settings.BorderStyle == "circle" ? "圆形" : v.Session.Settings.BorderStyle == "rect" ? "矩形" : "无");
        }

        private void CancelFlow()
        {
            // Each Esc undoes one level in fixed priority: close the OCR float, then cancel a
            // transient canvas action, then leave batch mode, then clear the selection, then leave
            // the current tool. Only the first case that applies runs.
            var v = Active();
            if (v == null) return;
            if (recogFloatVisible)
            {
                HideOcrFloat();
                status.Text = "已关闭智能读取";
            }
            else if (v.Annos.CancelTransient()) status.Text = "已取消";
            else if (panel.BatchMode)
            {
                // Leaving batch mode also empties the checked set. The count, the canvas highlight
                // and the list are refreshed so they all show the now-empty selection.
                panel.BatchMode = false;
                panel.BatchChecked.Clear();
                panel.RefreshBatchCount();
                panel.SyncBatchSelectionToCanvas();
                annoList.Refresh();
                status.Text = "已退出批量模式（选择已清空）";
            }
            else if (v.Annos != null && v.Annos.Selection.Count > 0) { v.Annos.Selection.Clear(); v.Annos.SelectedLineId = null; v.Annos.SelectedStickerId = null; v.Annos.InvalidateAll(); status.Text = "已取消选择"; }
            else if (v.Tool != AnnoTool.None) { v.SetTool(AnnoTool.Select); SyncFromActive(); status.Text = "已退出工具"; }
        }

        // ---------------- 复制 / 粘贴 ----------------
        /// <summary>复制即放置：设置克隆模板并切到放置工具，逐个点位置放置克隆。</summary>
        private void EnterClonePlacement(PdfTabView v, List<AppAnno> tpls)
        {
            try
            {
                // A null view, a view without an annotation layer, or a null or empty template
                // list leaves the current tool and templates as they were.
                if (!(v != null && v.Annos != null && tpls != null) || tpls.Count == 0) return;
                v.Annos.SetCloneTemplates(tpls);
                // The tool is switched and the toolbar synced only when the view is not already in
                // placement mode. Repeated copies therefore skip the redundant sync.
                if (v.Tool != AnnoTool.Place) { v.SetTool(AnnoTool.Place); SyncFromActive(); }
                var t = tpls[0]; SetStatus("已复制焊口 " + t.Prefix + t.Num + t.Suffix + "：先点引线位置、再点气泡位置放置；可连续粘贴，Esc 退出复制");
            }
            catch { }
        }

        private void CopySelOrPage()
        {
            // With a selection, the selected welds are cloned as placement templates and placement
            // starts. Without one, every non-external weld on the current page goes to the page
            // clipboard for a later PasteAtPage.
            var v = Active();
            if (v == null || v.Session == null) return;
            if (!RunGated2("copy")) return; // 复制门禁
            var clones = new List<AppAnno>();
            if (v.Annos.Selection.Count > 0)
            {
                // Ids that no longer resolve to an annotation are skipped. An empty result returns
                // before anything is cleared, so the earlier templates survive.
                foreach (var id in v.Annos.Selection) { var a = v.Session.FindAnno(id); if (a != null) clones.Add(a.CloneAnno()); }
                if (clones.Count == 0) { SetStatus("没有可复制的选中焊口（已保留之前的复制内容）"); return; }
                cloneTemplates.Clear(); cloneTemplates.AddRange(clones);
                // EnterClonePlacement writes its own status first, and the next line then replaces
                // it with the copied count.
                EnterClonePlacement(v, cloneTemplates);
                SetStatus("已复制焊口 " + cloneTemplates.Count + " 个：先点引线位置、再点气泡位置放置；可连续粘贴，Esc 退出复制");
            }
            else // 当前页全页焊口 → 跨页剪贴板（External 不复制）
            {
                foreach (var a in v.Session.Annos)
                    if (a != null && !a.External && a.Page == v.Doc.View.CurrentPage) clones.Add(a.CloneAnno());
                if (clones.Count == 0) { SetStatus("当前页没有可复制的焊口（已保留之前的复制内容）"); return; }
                // The source page size and number are saved with the clipboard. The paste compares
                // the page size against the target page and shows the page number in its prompt.
                annoClipboard.Clear(); annoClipboard.AddRange(clones);
                var pi = v.Doc.PageInfo(v.Doc.View.CurrentPage);
                copySrcW = pi.W; copySrcH = pi.H; copySrcPage = v.Doc.View.CurrentPage;
                SetStatus("已复制第 " + v.Doc.View.CurrentPage + " 页全部焊口 " + annoClipboard.Count + " 个（Ctrl+V 粘贴）");
            }
        }

        /// <summary>粘贴 = 把「最近复制的整页焊口」按原同位、原编号粘贴到当前页（PDF 坐标原样）。
        /// 若当前页已有焊口，会先全部删除再贴（全页覆盖）；贴完一条撤销搞定。</summary>
        private void PasteAtPage()
        {
            var v = Active();
            if (!RunGated2("copy")) return;
            if (!RunGated2("annot")) return;
            // The copy and annotation gates run before the view and the clipboard are checked.
            // Either gate can stop the paste before any prompt appears.
            if (v == null || v.Session == null || annoClipboard.Count == 0) { SetStatus("没有可粘贴的焊口（先「全页焊口复制」）"); return; }
            var curPage = v.Doc.View.CurrentPage;
            var incoming = annoClipboard.Count;
            // The existing welds are collected before the prompt, so the count shown to the user
            // is the same set that RemoveMany deletes.
            var existing = v.Session.Annos.Where(a => a != null && !a.External && a.Page == curPage).ToList();
            var existCount = existing.Count;
            // 尺寸不一致警告：PDF 坐标原样落点若源/目标页尺寸差别大会错位
            var srcDesc = copySrcPage > 0 ? "第 " + copySrcPage + " 页" : "来源页";
            var sizeWarn = "";
            if (copySrcW > 0 && copySrcH > 0) {
                var tgt = v.Doc.PageInfo(curPage);
                // Differences of up to 2 units per side are tolerated. For example, a 595×842
                // source pasted onto a 612×792 target differs by 17 and 50, so the warning is
                // added.
                if (Math.Abs(tgt.W - copySrcW) > 2 || Math.Abs(tgt.H - copySrcH) > 2)
                    sizeWarn = "\n\n⚠ 源页与目标页尺寸不一致（源 " + Math.Round(copySrcW) + "×" + Math.Round(copySrcH) + "，目标 " + Math.Round(tgt.W) + "×" + Math.Round(tgt.H) + "），粘贴后可能错位。";
            }
            var msg = (existCount > 0 ? "此操作将删除第 " + curPage + " 页已有的 " + existCount + " 个焊口，再按" + srcDesc + "的原始坐标粘贴 " + incoming + " 个焊口。" : "第 " + curPage + " 页无原有焊口，将按" + srcDesc + "的原始坐标粘贴 " + incoming + " 个焊口。") + sizeWarn + "\n\n是否继续？（粘贴后可按 Ctrl+Z 一键撤销）";
            if (WpfMsgBox.Show(this, msg, "全页焊口粘贴", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) { SetStatus("已取消粘贴"); return; }
            var added = 0;
            // 整页替换粘贴 = 1 条复合 undo；EndCompound 在 finally 防止异常漏闭标记
            var cmpGood = false;
            try
            {
                // The removal and all additions happen inside one compound mutation, so a single
                // Ctrl+Z restores the page. cmpGood stays false if any step throws, and that value
                // is passed to EndCompoundMutation.
                v.Session.BeginCompoundMutation();
                if (existCount > 0) v.Session.RemoveMany(existing.Select(a => a.Id).ToList());
                foreach (var src in annoClipboard)
                {
                    // Each weld is added at the source's stored PDF coordinates on the current
                    // page and is built from a fresh clone. The clipboard entries stay unchanged
                    // for later pastes.
                    var ca = v.Session.AddWeld(curPage, src.LeaderX, src.LeaderY, src.BubbleX, src.BubbleY, null, src.CloneAnno());
                    ca.Num = src.Num; // 编号原样，不查重（同图跨页可重复）
                    v.Session.MarkAnnoId(ca.Id);
                    v.Session.MarkPage(curPage);
                    added++;
                }
                cmpGood = true;
            }
            finally { v.Session.EndCompoundMutation(cmpGood); }
            v.Annos.InvalidateAll();
            // The autosave is scheduled only after a paste that completed. A cancelled prompt or
            // an exception skips it.
            panel.ScheduleAutoSave(120);
            SetStatus("已粘贴 " + added + " 个焊口到第 " + curPage + " 页（同位、编号原样；Ctrl+Z 可撤销）" + (sizeWarn.Length > 0 ? "；源/目标页尺寸不一致，请人工核对" : ""));
        }

        // ---------------- 空格平移 ----------------
        private void BindSpacePan()
        {
            // Space arms panning only when focus is not in a TextBox, so typing spaces still
            // works. Key-up always disarms it, whatever has focus.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Space && !(e.OriginalSource is TextBox)) Active()?.SetSpacePan(true); };
            PreviewKeyUp += (s, e) => { if (e.Key == Key.Space) Active()?.SetSpacePan(false); };
        }

        private void AttachPanel()
        {
            // Every side panel that exists follows the active document. It attaches when a view is
            // present and detaches when none is, and null panels are skipped.
            var v = Active();
            if (v != null) panel.Attach(v);
            // 智能读取/书签/贴图 面板跟随当前文档
            if (v != null && recogPanelF != null) recogPanelF.Attach(v);
            else if (v == null && recogPanelF != null) recogPanelF.Detach();
            if (v != null && bookmarkPanelF != null) bookmarkPanelF.Attach(v);
            else if (v == null && bookmarkPanelF != null) bookmarkPanelF.Detach();
            if (v != null && tietuPanelF != null) tietuPanelF.Attach(v);
            else if (v == null && tietuPanelF != null) tietuPanelF.Detach();
            if (v != null && garmetecPanelF != null) garmetecPanelF.Attach(v);
            else if (v == null && garmetecPanelF != null) garmetecPanelF.Detach();
            if (v != null && ledgerPanelF != null) ledgerPanelF.Attach(v);
            else if (v == null && ledgerPanelF != null) ledgerPanelF.Detach();
            if (v != null) annoList.Attach(v, panel); else annoList.Detach();
        }

        // ---------------- 小助手 ----------------
        private static Button Btn(string text) { var b = new Button { Content = text, Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(8, 2, 8, 2) }; b.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar"); return b; }

        /// <summary>
        /// The separator and toolbar buttons also take their style and background by resource
        /// reference, so a theme switch restyles them without rebuilding.
        /// </summary>
        private static Border VSep() { var b = new Border { Width = 1, Height = 16, Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center }; b.SetResourceReference(Border.BackgroundProperty, "Talrolor.SepBd"); return b; }

        // ---------------- 状态 ----------------
        private PdfTabView Active() { var t = tabs.SelectedItem as TabItem; return t?.Content as PdfTabView; }
        /// <summary>当前激活的 PDF 标签</summary>
        public PdfTabView ActiveView { get { return Active(); } }

        private void SyncFromActive()
        {
            var v = Active();
            // syncingUi is true only while the four radio buttons are set. Any code that reads the
            // flag can treat those writes as programmatic.
            syncingUi = true;
            rbSingle.IsChecked = v != null && v.Doc.View.Mode == ViewMode.Single;
            rbContinuous.IsChecked = v != null && v.Doc.View.Mode == ViewMode.Continuous;
            rbSelect.IsChecked = v == null || v.Tool == AnnoTool.Select;
            rbPlace.IsChecked = v != null && v.Tool == AnnoTool.Place;
            syncingUi = false;
            if (v == null)
            {
                pageBox.Text = ""; zoomLabel.Text = ""; pageInfo.Text = "/ 0";
                annotateBtn.Content = "✏️ 开始标注";
                if (lineFloat != null) lineFloat.Visibility = Visibility.Collapsed;
            }
            else
            {
                pageBox.Text = v.Doc.View.CurrentPage.ToString();
                pageInfo.Text = "/ " + v.Doc.PageCount;
                // Zoom is stored as a factor, so 1.25 is shown as "125%".
                zoomLabel.Text = Math.Round(v.Doc.View.Zoom * 100) + "%";
                annotateBtn.Content = v.Tool == AnnoTool.Place ? "✏️ 标注中..." : "✏️ 开始标注";
                if (lineFloat != null) lineFloat.Visibility = v.Tool == AnnoTool.Line ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void OpenFileDialogFlow()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PDF 文件 (*.pdf)|*.pdf|所有文件 (*.*)|*.*", Title = "打开 PDF", Multiselect = true };
            // Cancelling the dialog or choosing nothing returns. Otherwise each chosen file is
            // opened in the order the dialog lists them.
            if (dlg.ShowDialog(this) != true || dlg.FileNames == null || dlg.FileNames.Length == 0) return;
            foreach (var f in dlg.FileNames) OpenDocument(f);
        }

    }
}
