/*
 * Drives the main window's toolbar and chrome. It rebuilds a row of clickable tab chips that
 * mirrors the tabs control, shows status hints that vanish after a time that depends on the
 * message, and switches annotation tools on the active PdfTabView. It also opens dropdowns and
 * separate windows for copying, migration, export and other tools. Most actions start from
 * Active(), stop with a status message when no document is open, and end with SyncFromActive or a
 * status update. Chip styling depends on the chip layout that RebuildTabBar builds, and the two
 * copy commands share the copySrcW, copySrcH and copySrcPage fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using TorvoFen;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppUi
{
    public partial class MainWindow : Window
    {
        // ---------- tabs ----------
        private void RebuildTabBar()
        {
            // Does nothing when there is no chip strip to fill.
            if (tabChips == null) return;
            // The empty-state placeholder is updated before the chips and is visible only when the
            // tabs control has no items.
            if (emptyState != null)
                emptyState.Visibility = tabs.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Rebuilds from scratch on every call: all chips are removed and one new chip is made
            // per TabItem, in tab order.
            tabChips.Children.Clear();
            foreach (TabItem ti in tabs.Items)
            {
                // Fallback label, used when the header is not a DockPanel or has no TextBlock
                // child.
                string name = "文件";
                DockPanel hdr = ti.Header as DockPanel;
                if (hdr != null)
                {
                    // The chip label is the text of the first TextBlock found among the DockPanel
                    // header's children.
                    foreach (object c in hdr.Children)
                    {
                        TextBlock t = c as TextBlock;
                        if (t != null) { name = t.Text; break; }
                    }
                }
                // Tag holds the TabItem itself; UpdateTabChipStyles compares it with
                // tabs.SelectedItem and the right-click handler reads it back.
                Border chip = new Border
                {
                    Tag = ti,
                    CornerRadius = new CornerRadius(8, 8, 0, 0),
                    Padding = new Thickness(10, 4, 6, 5),
                    Margin = new Thickness(0, 0, 3, 0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Two-row body: row 0 is the accent bar and row 1 holds the label and close
                // button. UpdateTabChipStyles finds them by child index 0 and 1, so the order of
                // the Children.Add calls matters.
                Grid body = new Grid();
                body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                // The accent bar starts collapsed; only the styling pass shows it, and only on the
                // selected chip.
                Border accent = new Border { Height = 2, Margin = new Thickness(6, 0, 6, 0), Visibility = Visibility.Collapsed };
                accent.SetResourceReference(Border.BackgroundProperty, "Talrolor.Brand");
                body.Children.Add(accent);
                StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
                Grid.SetRow(sp, 1);
                body.Children.Add(sp);
                chip.Child = body;
                PdfTabView tv = ti.Content as PdfTabView;
                // tv is null when the tab's content is not a PdfTabView, and that null is passed
                // straight to SessionHasUnsaved.
                bool dirty = SessionHasUnsaved(tv);
                // An unsaved tab gets a dot prefix, so a tab named plan.pdf shows as "● plan.pdf".
                // The styling pass uses this prefix to leave dirty labels alone.
                TextBlock tb = new TextBlock
                {
                    Text = (dirty ? "● " : "") + name,
                    MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                    Tag = "t"
                };
                // Dirty labels use a fixed red brush rather than a theme resource, and
                // UpdateTabChipStyles never overwrites it.
                if (dirty) tb.Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0x00, 0x00));
                Button close = new Button
                {
                    Content = "×", Padding = new Thickness(4, 0, 2, 0),
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    FontSize = 12, VerticalAlignment = VerticalAlignment.Center
                };
                close.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
                // Copies the loop variable into a local that the handlers capture, so each chip
                // selects and closes its own TabItem.
                TabItem tiRef = ti;
                close.Click += delegate { CloseTab(tiRef, tiRef.Content as PdfTabView); };
                sp.Children.Add(tb); sp.Children.Add(close);
                // A left click only sets the selection on the tabs control; the chip itself holds
                // no selected state.
                chip.MouseLeftButtonDown += delegate { tabs.SelectedItem = tiRef; };
                // 右键菜单：由 ShowTabMenu 决定是否处理
                chip.PreviewMouseRightButtonUp += delegate(object s, MouseButtonEventArgs e)
                {
                    // Any exception from the context-menu path is swallowed so it cannot escape
                    // the mouse handler.
                    try
                    {
                        Border c = s as Border;
                        TabItem ct = c != null ? c.Tag as TabItem : null;
                        // e.Handled takes ShowTabMenu's return value, so the right-click keeps
                        // routing whenever ShowTabMenu declines it.
                        if (ct != null) e.Handled = ShowTabMenu(ct);
                    }
                    catch { }
                };
                tabChips.Children.Add(chip);
            }
            // Styling runs once all chips exist, because it walks the whole tabChips collection.
            UpdateTabChipStyles();
        }

        /// <summary>
        /// Restyles the existing chips for the current selection without rebuilding them. The
        /// active chip is found by reference equality between its Tag and tabs.SelectedItem.
        /// </summary>
        private void UpdateTabChipStyles()
        {
            // 激活=Surface 底色+描边+顶部强调条+品牌色文字；非激活=透明+灰色文字
            foreach (object c in tabChips.Children)
            {
                Border b = c as Border;
                if (b == null) continue;
                bool acted = b.Tag == tabs.SelectedItem;
                Grid body = b.Child as Grid;
                // Both rows must be present before child 0 is treated as the accent bar.
                if (body != null && body.Children.Count > 1)
                {
                    Border accent = body.Children[0] as Border;
                    if (accent != null) accent.Visibility = acted ? Visibility.Visible : Visibility.Collapsed;
                }
                if (acted)
                {
                    // The active chip uses resource references, so its colours follow theme
                    // resource changes; an inactive chip gets a transparent background and no
                    // border.
                    b.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface");
                    b.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
                    b.BorderThickness = new Thickness(1, 1, 1, 0);
                }
                else
                {
                    b.Background = Brushes.Transparent;
                    b.BorderThickness = new Thickness(0);
                }
                // Chips built by RebuildTabBar hold a Grid, so the fallback branch finds the
                // StackPanel in row 1. The direct StackPanel case covers a chip whose child is
                // that row itself.
                StackPanel sp = b.Child as StackPanel;
                if (sp == null)
                {
                    Grid chipBody = b.Child as Grid;
                    sp = chipBody != null && chipBody.Children.Count > 1 ? chipBody.Children[1] as StackPanel : null;
                }
                if (sp == null) continue;
                foreach (object ch in sp.Children)
                {
                    TextBlock t = ch as TextBlock;
                    // The close button is not a TextBlock, so only labels are recoloured.
                    if (t == null) continue;
                    if (t.Text.StartsWith("●", StringComparison.Ordinal)) continue; // 未保存标记保持红
                    if (acted) t.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Brand");
                    else t.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
                }
            }
        }
        // UI 线程直接重建，其他线程回派 UI 线程。
        public void RefreshTabBarSafe()
        {
            // Any exception from checking the thread or queueing work is swallowed, so callers
            // never see a failure from a tab-bar refresh.
            try
            {
                if (tabChips == null) return;
                // BeginInvoke only queues the work, so off the UI thread the rebuild happens after
                // this method has already returned.
                if (Dispatcher.CheckAccess()) RebuildTabBar();
                else Dispatcher.BeginInvoke(new Action(RebuildTabBar));
            }
            catch { }
        }

        private void UpdatePathBar()
        {
            if (pathText == null) return;
            PdfTabView v = Active();
            // Shows the active document's path, or placeholder text when no PdfTabView is active.
            pathText.Text = v != null ? v.Doc.Path : "未打开";
        }

        public void SetStatus(string text)
        {
            // A duration of 0 means OnStatusHint picks the default hold time.
            SetStatus(text, 0);
        }

        // ms>0 时用它作为状态提示条的停留时长
        public void SetStatus(string text, int ms)
        {
            // The duration is passed through a field, not a parameter, because OnStatusHint may
            // run from the status text change instead of being called here.
            hintMsOverride = ms;
            // 文本相同则不会触发文本变化事件，这里直接刷新提示条
            if (string.Equals(status.Text, text, StringComparison.Ordinal)) OnStatusHint(text);
            else status.Text = text;
        }

        // 底部状态提示条：有文本时显示，到时自动消失
        private void OnStatusHint(string text)
        {
            if (hintPill == null) return;
            // Empty text hides the pill at once and drops any pending duration, so it cannot leak
            // into a later message.
            if (string.IsNullOrEmpty(text))
            {
                hintPill.Visibility = Visibility.Collapsed;
                hintMsOverride = 0;
            }
            else
            {
                hintPill.Visibility = Visibility.Visible;
                // 停留时长：指定值优先；校验通过文本 5s，自动保存提示 1.8s，其余 4s
                int hold = hintMsOverride > 0 ? hintMsOverride : 4000;
                if (hintMsOverride <= 0)
                {
                    if (string.Equals(text, AppCore.SaveVerify.OkText, StringComparison.Ordinal)) hold = 5000;
                    else if (string.Equals(text, "已自动保存 ✓", StringComparison.Ordinal)) hold = 1800;
                }
                // Consumed at once, so the next message without an explicit duration falls back to
                // the defaults.
                hintMsOverride = 0;
                // The timer and its Tick handler are created only once, so repeated hints never
                // stack extra handlers.
                if (hintTimer == null)
                {
                    hintTimer = new System.Windows.Threading.DispatcherTimer();
                    hintTimer.Tick += delegate { hintTimer.Stop(); hintPill.Visibility = Visibility.Collapsed; };
                }
                hintTimer.Interval = TimeSpan.FromMilliseconds(hold);
                // Stop then Start restarts the countdown, so each new message gets its full hold
                // time instead of whatever was left of the previous one.
                hintTimer.Stop(); hintTimer.Start();
            }
        }

        /// <summary>
        /// Builds a new ContextMenu on every call. The fill callback adds the items before the menu
        /// is placed under the anchor and opened.
        /// </summary>
        private void OpenDropdown(Button anchor, Action<ContextMenu> fill)
        {
            ContextMenu m = new ContextMenu();
            fill(m);
            m.PlacementTarget = anchor;
            m.Placement = PlacementMode.Bottom;
            m.IsOpen = true;
        }
        /// <summary>
        /// Shows the feature name in the status bar and records it in the command log with a
        /// "notwired:" prefix.
        /// </summary>
        private void NotWired(string what)
        {
            SetStatus(what + "：待接线（2.0.4 有该功能，3.0 融合尚未迁移对应能力）");
            AppCore.CommandLog.Record("notwired:" + what);
        }

        // ---------- 工具：标注 / 移动 / 识别 ----------
        private void ToggleAnnotate()
        {
            PdfTabView v = Active();
            if (v == null) { SetStatus("请先打开 PDF 再开始标注"); return; }
            // The rotation lock is checked before the toggle, so while RotLocked is set the tool
            // cannot be switched in either direction from here.
            if (v.Annos.RotLocked) { SetStatus("旋转视图下不能标注，请先转回 0°"); return; }
            if (v.Tool == AnnoTool.Place) v.SetTool(AnnoTool.Select); // 标注键再按=关闭（开关）
            else
            {
                // Only switching on goes through the gate; switching Place off back to Select is
                // never gated.
                if (!RunGated2("annot")) return; // 标注动作门控
                v.SetTool(AnnoTool.Place);
            }
            // Runs after every successful tool change here, keeping the window in line with the
            // active view.
            SyncFromActive();
        }
        private void ToggleMoveMode()
        {
            PdfTabView v = Active();
            if (v == null) { SetStatus("请先打开 PDF"); return; }
            // Always selects Select; unlike the other tool buttons this is not a toggle.
            v.SetTool(AnnoTool.Select);
            SetStatus("移动：框选焊口后，拖动任意选中的焊口（气泡或引线）即可整体移动");
            SyncFromActive();
        }
        // 识别：画布上的悬浮卡，再按即收起
        private void ToggleOcrFloat()
        {
            // The whole toggle, hiding included, runs through RunGated under the "ocr" key.
            RunGated("ocr", () =>
            {
                if (recogFloatVisible) HideOcrFloat();
                else
                {
                    // The panel is attached before the card is first shown, and ArmCropFlow runs
                    // on every showing.
                    EnsureRecogInFloat();
                    recogFloat.Visibility = Visibility.Visible;
                    recogFloatVisible = true;
                    RecogPanel.ArmCropFlow();
                }
            });
        }
        // 仅首次开启识别卡时才把 RecogPanel 挂进去
        private void EnsureRecogInFloat()
        {
            if (recogPanelAttached) return;
            // The flag ensures the single RecogPanel instance is added to recogBody only once,
            // since a WPF element can have only one parent panel.
            recogPanelAttached = true;
            recogBody.Children.Add(RecogPanel);
        }
        // 焊口转换流程：以当前文档路径为起点打开转换界面
        private void WeldConvertFlow()
        {
            PdfTabView v = Active();
            // Passes the active document path, or null when no tab is open. clients.Core is
            // supplied lazily through a lambda, and the status callback forwards text and duration
            // to SetStatus.
            WeldConvertUi.Run(this, null, v != null ? v.Doc.Path : null, () => clients.Core, (t, ms) => SetStatus(t, ms), null);
        }
        private void HideOcrFloat()
        {
            recogFloat.Visibility = Visibility.Collapsed;
            recogFloatVisible = false;
            PdfTabView v = Active();
            // Only the active view's crop selection is cleared; other tabs keep their CropArmed
            // state.
            if (v != null) v.Annos.CropArmed = false; // 收起即取消框选
        }

        // 复制本页焊口：当前页全部焊口进入剪贴板，记下源页尺寸供同位粘贴
        private void CopyPageWelds()
        {
            PdfTabView v = Active();
            if (v == null || v.Session == null) return;
            // 外部焊口跳过
            List<AppAnno> sel = v.Session.Annos.Where(a => a != null && !a.External && a.Page == v.Doc.View.CurrentPage)
                .Select(a => a.CloneAnno()).ToList();
            // The emptiness check comes before Clear, so copying an empty page leaves the previous
            // clipboard contents intact.
            if (sel.Count == 0) { SetStatus("当前页没有可复制的焊口（已保留之前的复制内容）"); return; }
            annoClipboard.Clear();
            annoClipboard.AddRange(sel);
            DocPage dp = v.Doc.PageInfo(v.Doc.View.CurrentPage);
            // Records the source page's width, height and number alongside the clipboard contents.
            copySrcW = dp.W; copySrcH = dp.H; copySrcPage = v.Doc.View.CurrentPage;
            SetStatus("已复制第 " + v.Doc.View.CurrentPage + " 页全部焊口 " + annoClipboard.Count
                + " 个（点「全页焊口粘贴」或 Ctrl+V 同位粘贴）");
        }

        // 复制选中焊口作为模板，进入逐个放置，可连续粘贴，Esc 退出
        private void CopyTemplateToClipboard()
        {
            PdfTabView v = Active();
            if (v == null || v.Session == null) return;
            if (!RunGated2("copy")) return;
            // Only the first key in the selection becomes the template, even when several welds
            // are selected.
            string key = v.Annos.Selection.Count > 0 ? v.Annos.Selection.First() : null;
            AppAnno t = key != null ? v.Session.FindAnno(key) : null;
            if (t == null) { SetStatus("请先选中要复制的焊口"); return; }
            // The shared template list is replaced with a single clone before it is handed to
            // EnterClonePlacement.
            cloneTemplates.Clear();
            cloneTemplates.Add(t.CloneAnno());
            EnterClonePlacement(v, cloneTemplates);
            DocPage dp = v.Doc.PageInfo(v.Doc.View.CurrentPage);
            // Overwrites the same source page fields that CopyPageWelds sets, so the most recent
            // copy of either kind decides them.
            copySrcW = dp.W; copySrcH = dp.H; copySrcPage = v.Doc.View.CurrentPage;
            SetStatus("已复制焊口 " + t.Prefix + t.Num + t.Suffix + "：先点引线位置、再点气泡位置放置；可连续粘贴，Esc 退出复制");
        }

        // 标注移植：在当前打开的目标 PDF 上，从另一份已标注 PDF 复刻标注；源文档只读、目标为当前编辑器
        private void MigrationFlow()
        {
            PdfTabView target = Active();
            // A target document must already be open before the source file dialog is shown.
            if (target == null) { SetStatus("请先打开目标 PDF"); return; }
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PDF 文件 (*.pdf)|*.pdf", Title = "选择已标注好的 PDF 作为移植源" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                // Opening through clients.Annot reports failure through Opened and LastError
                // rather than by throwing; anything that does throw is caught below.
                PdfDocument srcDoc = PdfDocument.Open(clients.Annot, dlg.FileName);
                if (!srcDoc.Opened) { SetStatus("移植源打开失败: " + (srcDoc.LastError ?? "?")); return; }
                // The source gets a new, empty session sized to its page count, and the migration
                // window loads it.
                AnnotationSession srcSession = new AnnotationSession { PageCount = srcDoc.PageCount };
                MigrationWindow win = new MigrationWindow(this, srcDoc, srcSession, target); // 先展示窗体
                win.Owner = this;
                win.Show();
                win.BeginLoad(); // 再装载源文档
                // The elapsed time covers opening the source through the return of BeginLoad.
                // Logging failures are ignored so they cannot trigger the migration-failure path.
                try { SaveLog.Write(new Dictionary<string, object>{{"ev","mig-win-open"},{"src",dlg.FileName},{"ms",sw.ElapsedMilliseconds}}, null); } catch { }
            }
            catch (Exception ex)
            {
                // Logs the full exception before showing only its message in the status bar.
                try { SaveLog.Write(new Dictionary<string, object>{{"ev","mig-win-open-ex"},{"src",dlg.FileName},{"ex",ex.ToString()}}, null); } catch { }
                SetStatus("移植失败: " + ex.Message);
            }
        }

        // 试压包：独立窗口，内容区为 GarmetecPanel
        private void ShowGarmetecWindow()
        {
            // 试压包独立窗（非侧栏页），780×580. The same GarmetecPanel instance is re-attached to the
            // active view (which may be null) each time and becomes the new window's content.
            GarmetecPanel p = this.GarmetecPanel;
            ShowPanelWindow(p, "试压包", 780, 580, () => p.Attach(Active()));
        }

        // ---------- more menu（首条「PDF合并拆分」，之后批量重命名/试压包/焊材计算）----------
        private void BuildMoreMenu(Button moreBtn)
        {
            // The click handler is attached once, but the menu is rebuilt on every click, so
            // preferences such as TextLayer are read fresh each time.
            moreBtn.Click += delegate(object s, RoutedEventArgs e) {
                OpenDropdown(moreBtn, cm =>
                {
                    MenuItem pdfTool = new MenuItem { Header = "PDF合并拆分" };
                    pdfTool.Click += delegate(object s2, RoutedEventArgs e2)
                    { RunGated("pdftool", () => { var w = new PdfToolsWindow(kernelTool) { Owner = this }; ThemeStyler.Apply(w); w.Show(); }); };
                    MenuItem ren = new MenuItem { Header = "批量重命名" };
                    ren.Click += delegate(object s2, RoutedEventArgs e2) { RunGated("rename", () => { var w = new RenameWindow { Owner = this }; ThemeStyler.Apply(w); w.Show(); }); };
                    MenuItem garmetec = new MenuItem { Header = "试压包" };
                    garmetec.Click += delegate(object s2, RoutedEventArgs e2) { RunGated("garmetec", ShowGarmetecWindow); };
                    MenuItem welder = new MenuItem { Header = "焊材用量计算" };
                    // Weld material calculation is the one item here that opens without a RunGated
                    // call.
                    welder.Click += delegate(object s2, RoutedEventArgs e2) { var w = new WeldMatWindow { Owner = this }; ThemeStyler.Apply(w); w.Show(); };
                    MenuItem compat = new MenuItem { Header = "兼容版导出" };
                    compat.Click += delegate(object s2, RoutedEventArgs e2) { RunGated("export", ExportCompatFlow); };
                    MenuItem compact = new MenuItem { Header = "压缩" };
                    // Compression and rotation share the "pdftool" gate key with the merge and
                    // split tool.
                    compact.Click += delegate(object s2, RoutedEventArgs e2) { RunGated("pdftool", CompactFlow); };
                    MenuItem rotate = new MenuItem { Header = "旋转另存" };
                    // Each iteration captures its own deg, so every item rotates by its own angle.
                    // For example, 270 is labelled as 90° counter-clockwise.
                    foreach (int deg in new[] { 90, 180, 270 })
                    {
                        MenuItem one = new MenuItem { Header = deg == 270 ? "逆时针 90°" : deg == 90 ? "顺时针 90°" : "180°" };
                        one.Click += delegate(object s2, RoutedEventArgs e2) { RunGated("pdftool", () => RotateFlow(deg)); };
                        rotate.Items.Add(one);
                    }
                    // 「数据提取」放在「焊材用量计算」之后，仅在 UiPrefs.TextLayer 开启时出现
                    cm.Items.Add(pdfTool); cm.Items.Add(ren); cm.Items.Add(garmetec); cm.Items.Add(welder);
                    cm.Items.Add(compat); cm.Items.Add(compact); cm.Items.Add(rotate);
                    // 文字层开关：打开后「数据提取」出现
                    MenuItem textLayer = new MenuItem { Header = "文字层", IsCheckable = true, IsChecked = AppCore.UiPrefs.TextLayer };
                    // A checkable MenuItem flips IsChecked before raising Click, so the value
                    // saved is already the new state.
                    textLayer.Click += delegate(object s2, RoutedEventArgs e2) { AppCore.UiPrefs.SetTextLayer(textLayer.IsChecked); SetStatus(textLayer.IsChecked ? "文字层已开启：⋯更多 → 数据提取" : "文字层已关闭"); };
                    cm.Items.Add(textLayer);
                    // The data extraction item depends on the preference when the menu opens;
                    // toggling the text layer takes effect the next time the menu opens.
                    if (AppCore.UiPrefs.TextLayer)
                    {
                        MenuItem ext = new MenuItem { Header = "数据提取" };
                        ext.Click += delegate(object s2, RoutedEventArgs e2) { RunGated("stylepick", OpenDataExtract); };
                        cm.Items.Add(ext);
                    }
                });
            };
        }

        private void OpenDataExtract()
        {
            DataExtractWindow w = new DataExtractWindow(this) { Owner = this };
            ThemeStyler.Apply(w);
            w.Show();
        }

        // 导出兼容版单文件：先保存（压平烧录焊口+埋数据）→ 再生成单文件
        private void ExportCompatFlow()
        {
            PdfTabView cur = Active();
            if (cur == null || cur.Session == null || cur.Doc == null) { SetStatus("未打开文件"); return; }
            // Welds and stickers are counted together, with a null list counting as zero. For
            // example, 0 welds and 3 stickers gives 3, so the export proceeds.
            int total = (cur.Session.Annos == null ? 0 : cur.Session.Annos.Count) + (cur.Session.Stickers == null ? 0 : cur.Session.Stickers.Count);
            if (total == 0) { SetStatus("没有标注可导出（焊口/贴图均为空）"); return; }
            SetStatus("正在生成兼容版：压平烧录 + 埋入可编辑数据…");
            Dictionary<string, object> saved = panel.SaveDocument();
            // Export continues only when the save returns a dictionary whose "ok" entry is truthy;
            // a null result also cancels.
            if (saved == null || !LicenseCenter.Truthy(saved, "ok")) { SetStatus("保存失败，已取消导出"); return; }
            // The source and destination are both cur.Doc.Path, so a successful export replaces
            // the current file.
            CompatExport.Result r = CompatExport.Export(cur.Doc.Path, cur.Doc.Path, cur.Session, qpdfPath);
            if (!r.Ok) { SetStatus("兼容版生成失败：" + (r.Error ?? "未知错误") + "（原文件未改动）"); return; }
            // The compat flag is set only after Export reports success.
            cur.Doc.IsCompatExport = true; // 当前文档即为兼容版单文件
            // Reload errors are ignored, and the success message is shown either way.
            try { cur.ReloadDocument(); } catch { } // 让渲染立即反映压平后的文件
            SetStatus("已生成兼容版（单文件）：焊口/贴图已固化可见，别人不能编辑；本软件打开仍可编辑，保存自动重新压平");
        }

        // 侧栏隐藏：列收成窄条，展开键在箭头内
        private void ApplySideHidden(bool hidden)
        {
            if (sideTabs == null || sideArrow == null || panelCol == null) return;
            // The column is 38 px when hidden and 282 px when shown; ToggleSidePanel relies on the
            // 38 px width.
            panelCol.Width = hidden ? new GridLength(38) : new GridLength(282);
            sideTabs.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
            sideArrow.Content = hidden ? "▷" : "◁";
            sideArrow.Margin = hidden ? new Thickness(0, 5, 7, 0) : new Thickness(0, 5, 6, 0);
        }
        public void ToggleSidePanel()
        {
            // The current state is inferred from the column width: 40 px or less counts as hidden,
            // so 38 flips to shown. The new state is then saved in UiPrefs.
            bool hidden = panelCol.Width.Value <= 40;
            ApplySideHidden(!hidden);
            UiPrefs.SetSideHidden(!hidden);
            CommandLog.Record("sidebar:toggle");
        }

        // 焊口清单宽度：折叠时成细条，否则用 UiPrefs 记忆的宽度（至少 220）
        private void ApplyListCollapsed()
        {
            // Examples: a saved width of 180 gives 220, 300 stays 300, and a collapsed list is
            // always 26.
            listCol.Width = annoList.Collapsed ? new GridLength(26) : new GridLength(Math.Max(220, UiPrefs.SidebarWidth));
        }

        // 「直线」工具：再点退出回「移动」；旋转视图下不可用
        private void ToggleLineTool()
        {
            PdfTabView v = Active();
            if (v == null) return;
            // Leaving line mode is allowed even while rotated, because the rotation lock is
            // checked only when entering it.
            if (v.Tool == AnnoTool.Line) { v.SetTool(AnnoTool.Select); SetStatus("已退出画线"); }
            else
            {
                if (v.Annos.RotLocked) { SetStatus("旋转视图下不能标注，请先转回 0°"); return; }
                v.SetTool(AnnoTool.Line);
            SetStatus("画直线：按住左键拖动；线色/线宽/不透明度在悬浮面板调整");
            }
            SyncFromActive();
        }

        // ---------- 最近文件 ----------
        private void BuildRecentMenu()
        {
            recentBtn.Click += delegate {
                // A new menu is built on each click. It lists UiPrefs.RecentFiles in the returned
                // order, with the file name as header and the full path as tooltip.
                ContextMenu m = new ContextMenu();
                List<string> recent = UiPrefs.RecentFiles();
                if (recent.Count == 0)
                {
                    MenuItem none = new MenuItem { Header = "暂无记录", IsEnabled = false };
                    m.Items.Add(none);
                }
                else
                {
                    foreach (string r in recent)
                    {
                        MenuItem mi = new MenuItem { Header = Path.GetFileName(r), ToolTip = r };
                        // Copied into a local so each item's handler opens its own path.
                        string path = r;
                        mi.Click += delegate { OpenDocument(path); };
                        m.Items.Add(mi);
                    }
                }
                MenuItem clearItem = new MenuItem { Header = "清空记录" };
                clearItem.Click += delegate {
                    UiPrefs.ClearRecentFiles();
                    CommandLog.Record("recent:clear");
                    status.Text = "最近文件记录已清空";
                };
                // The separator and the clear item are always added, even when the placeholder
                // item is the only entry.
                m.Items.Add(new Separator()); m.Items.Add(clearItem);
                m.PlacementTarget = recentBtn; m.IsOpen = true;
            };
        }

        // ---------- batch export：把标注导出为 xlsx 台账 ----------
        private void BatchExportFlow(List<string> ids)
        {
            // The inner export runs only through RunGated under the "export" key.
            RunGated("export", () =>
            {
                BatchExportFlowInner(ids);
            });
        }
        // 导出对话框起始目录：优先桌面；拿不到时不设
        private static string ExportDefaultDir()
        {
            // Returns the desktop only when the path is non-empty and exists, and an empty string
            // otherwise; callers test Length rather than null.
            try
            {
                string d = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) return d;
            }
            catch { }
            return "";
        }

        private void BatchExportFlowInner(List<string> ids)
        {
            PdfTabView cur = Active();
            if (cur == null || cur.Session == null) { status.Text = "未打开文档"; return; }
            // Leaves out external welds and IDs with the "cpxob_" prefix; annotations whose Id is
            // null are kept.
            IEnumerable<AppAnno> all = cur.Session.Annos.Where(a => a != null && !a.External
                && (a.Id == null || !a.Id.StartsWith("cpxob_", StringComparison.Ordinal)));
            // A null or empty ids list exports everything. Otherwise only listed IDs are kept, so
            // ids {a, b} with only a present gives one row.
            List<AppAnno> rows = (ids == null || ids.Count == 0)
                ? all.ToList()
                : all.Where(a => ids.Contains(a.Id)).ToList();
            if (rows.Count == 0) { status.Text = "没有标注可导出"; MessageBox.Show(this, "没有标注可导出。", "导出标注", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // TALROLOR_UI_HEADLESS=1 时直接在原文件目录落盘，不弹保存对话框
            bool headless = Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS") == "1";
            string out2;
            if (headless)
            {
                // Writes next to the source PDF under a sanitised name; FileNames.Safe is given a
                // fixed fallback name.
                out2 = Path.Combine(Path.GetDirectoryName(cur.Doc.Path),
                    FileNames.Safe(Path.GetFileNameWithoutExtension(cur.Doc.Path) + "-标注导出.xlsx", "标注导出.xlsx"));
                CommandLog.Record("export-dialog");
            }
            else
            {
                SaveFileDialog dlg = new SaveFileDialog
                {
                    Filter = "Excel 文件 (*.xlsx)|*.xlsx",
                    FileName = FileNames.Safe(Path.GetFileNameWithoutExtension(cur.Doc.Path) + "-标注导出.xlsx", "标注导出.xlsx"),
                    Title = "导出标注", DefaultExt = ".xlsx", AddExtension = true
                };
                string initDir = ExportDefaultDir();
                if (initDir.Length > 0) dlg.InitialDirectory = initDir;
                // Cancelling the dialog returns silently, without a status message.
                if (dlg.ShowDialog(this) != true) return;
                out2 = dlg.FileName;
            }
            // 导出字段取自 UiPrefs.ExportFields；云同步开启时按 CloudExportOn 处理
            LedgerExportResult r = LedgerExport.ExportXlsx(
                rows.Select(a => new Weld { Id = a.Id, UniqueCode = a.UniqueCode, Page = a.Page, Num = a.Num, Prefix = a.Prefix, Suffix = a.Suffix, Remark = a.Remark, Spec = a.Spec, Material = a.Material, Thickness = a.Thickness, LineNumber = a.LineNumber, BorderStyle = a.BorderStyle, External = a.External }).ToList(),
                UiPrefs.ExportFields(), a => a.Id != null && a.Id.StartsWith("cpxob_", StringComparison.Ordinal), out2, "焊口标注",
                LedgerExport.CloudExportOn(), null, null);
            // 失败时明确提示
            if (!r.Ok)
            {
                status.Text = "导出失败：" + r.Error;
                MessageBox.Show(this, "导出标注失败：\n\n" + (r.Error ?? "未知错误") + "\n\n保存位置：" + out2 + "\n请检查该目录是否可写（如 OneDrive 同步占用/无权限），或换一个目录后重试。", "导出标注失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // 有 Notice 时表示只导出了表头空表，需提示
            if (!string.IsNullOrEmpty(r.Notice))
            {
                status.Text = "已导出空骨架：" + out2 + "（" + r.Notice + "）";
                MessageBox.Show(this, "导出未包含数据（仅表头空表）。\n\n原因：" + r.Notice + "\n\n文件已保存到：" + out2, "导出标注", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // On success the status bar shows the output path and r.Rows, the number of rows
            // written.
            status.Text = "已导出：" + out2 + "（" + r.Rows + " 行）";
        }

        // 深色/浅色切换按钮文字
        private void SyncThemeBtn()
        {
            // The button names the mode the user would switch to, not the current one.
            themeBtn.Content = ThemeState.IsDark ? "浅色模式" : "深色模式";
            themeBtn.ToolTip = "浅色/深色切换（记忆保存，重启生效）";
        }
        // 切换后立即保存设置，失败时在状态栏提示
        public void ToggleTheme()
        {
            // Toggle returns the new theme name, and only "dark" counts as dark. Styles, window
            // chrome and the button are updated before the setting is saved.
            string now = ThemeState.Toggle();
            ThemeStyler.Apply(this);
            ApplyThemeChrome(now == "dark");
            SyncThemeBtn();
            // Save returns a destination, or null on failure, in which case LastError is added to
            // the status text; Mirrored adds a note when the setting was also mirrored.
            string dest = ThemeState.Save();
            AppCore.CommandLog.Record("theme:" + now);
            status.Text = "已切换到" + (now == "dark" ? "深色" : "浅色") + "模式"
                + (dest != null ? "（设置已保存" + (ThemeState.Mirrored ? "，镜像" : "") + "）" : "（保存失败: " + ThemeState.LastError + "）");
        }
    }
}
