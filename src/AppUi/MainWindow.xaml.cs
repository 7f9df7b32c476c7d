/*
 * Builds the main window's interface in code: a seven-row root grid holding a menu strip, two
 * toolbar rows, a tab-bar shell, a path bar, the work area and a thin bottom strip, with every
 * button wired to the active PDF tab, the shared panel or a flow method. The factory methods
 * create side panels and hook each one to the shared saver, the workspace root, status output or a
 * named gate check. BuildUi fills Root and reuses fields it does not create, such as tabs,
 * pageBox, the radio buttons and themeBtn. It calls the row builders, then attaches the side
 * panel, restores the saved side tab and hidden state, and syncs toolbar state from the active
 * view. Many actions first pass RunGated or PassGate with a feature key, and only run their work
 * when that check passes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
using Path = System.IO.Path;

namespace TelsaTro.AppUi
{
    public partial class MainWindow : Window
    {
        /// <summary>创建贴图面板，接上保存器与当前视图。</summary>
        private TietuPanel EnsureTietuPanel()
        {
            // Each call builds a new panel rather than reusing one.
            TietuPanel tp = new TietuPanel();
            tp.Saver = panel.Saver;
            tp.CoreProvider = new CoreProvider(this);
            // These three callbacks read and write panel.IsSaving, so this panel and the main
            // panel share one saving flag.
            tp.SaveBusy = () => panel.IsSaving;
            tp.SaveBusyEnter = () => panel.IsSaving = true;
            tp.SaveBusyExit = () => panel.IsSaving = false;
            tp.SaveNowQuiet = () => panel.SaveDocument(true);
            // After this panel saves, the main panel's Reflatten runs.
            tp.AfterSaved = panel.Reflatten;
            // The panel is attached only when a tab is open; ActiveViewProvider lets it look up
            // whichever view is active later, since the active tab can change after creation.
            PdfTabView v = Active();
            if (v != null) tp.Attach(v);
            tp.ActiveViewProvider = () => Active();
            return tp;
        }

        /// <summary>创建支护算量面板。</summary>
        private ZjPanel EnsureZjPanel()
        {
            // Each call builds a new panel; its status text goes through this window's SetStatus.
            ZjPanel zp = new ZjPanel();
            zp.WsRoot = wsRoot;
            zp.Owner = this;
            zp.Status = SetStatus;
            return zp;
        }

        /// <summary>创建试压报告面板。</summary>
        private GarmetecPanel EnsureGarmetecPanel()
        {
            GarmetecPanel sp = new GarmetecPanel();
            // The tool is located from wsRoot once, when the panel is created.
            sp.Tool = KernelTool.Locate(wsRoot);
            // The lambda defers the "garmetec" gate check to the moment the panel asks for it,
            // rather than checking at creation.
            sp.ReportGate = () => PassGate("garmetec");
            return sp;
        }

        /// <summary>创建评审台帐面板。</summary>
        private LedgerPanel EnsureLedgerPanel()
        {
            LedgerPanel lp = new LedgerPanel();
            // The "export" gate is checked each time the ledger panel invokes ExportGate.
            lp.ExportGate = () => PassGate("export");
            return lp;
        }

        /// <summary>▸ 号列表；选中项高亮。</summary>
        public AnnoListPanel AnnoList { get { return annoList; } }

        /// <summary>页签栏本体（右键菜单 / 刷新会用到）。</summary>
        public TabControl Tabs { get { return tabs; } }

        /// <summary>右侧侧栏（面板显隐操作它）。</summary>
        public TabControl SideTabs { get { return sideTabs; } }

        /// <summary>当前主题名。</summary>
        public string CurrentTheme { get { return ThemeState.Current; } }


        private void BuildUi()
        {
            Grid root = this.Root;

            // Five auto-height chrome rows, then row 5 with star height that takes all remaining
            // space, then a fixed 15-pixel row 6. The builders and the SetRow calls below use
            // these indexes, so inserting a row shifts every one of them.
            foreach (RowDefinition rd in new RowDefinition[] {
                new RowDefinition { Height = GridLength.Auto },  // 菜单条
                new RowDefinition { Height = GridLength.Auto },  // 顶部行1
                new RowDefinition { Height = GridLength.Auto },  // 顶部行2
                new RowDefinition { Height = GridLength.Auto },  // 页签栏
                new RowDefinition { Height = GridLength.Auto },  // 路径条
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = new GridLength(15) } }) root.RowDefinitions.Add(rd);

            // Each builder places its own element by row index 0 to 4 through Grid.SetRow.
            BuildMenuBar();      // 顶部菜单条：会员 / 到期：— / 开通会员 / 检查更新 / 分享 / 诊断
            BuildToolbarRow1();
            BuildToolbarRow2();
            BuildTabBarChrome();
            BuildPathBar();

            // ---- 主区域：左侧面板 | 右侧标签页 ----
            Grid main = new Grid();
            // Row 5 is the star row, so the work area grows with the window.
            Grid.SetRow(main, 5);
            root.Children.Add(main);

            // The left column is kept in a field rather than a local and starts 282 pixels wide;
            // column 1 takes the rest.
            panelCol = new ColumnDefinition { Width = new GridLength(282) };
            main.ColumnDefinitions.Add(panelCol);
            main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 页签栏的头：把 TabControl 自带的头隐藏（头由 BuildTabBarChrome 的外壳管理）
            HideTabControlHeaders();
            // The tab control and the empty-state overlay share column 1.
            Grid.SetColumn(tabs, 1);
            main.Children.Add(tabs);

            // 未开文件时的空白引导
            emptyState = new Border { Visibility = Visibility.Visible, IsHitTestVisible = false };
            // The overlay is added after tabs, so it draws on top; IsHitTestVisible is false, so
            // clicks still reach the tabs beneath.
            Grid.SetColumn(emptyState, 1);
            main.Children.Add(emptyState);
            StackPanel empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            TextBlock big = new TextBlock { Text = "📄", FontSize = 48, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
            TextBlock hint = new TextBlock { Text = "请点击左上角“打开PDF”按钮选择文件", FontSize = 13, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 260 };
            // A resource reference, unlike a fixed brush, follows the resource if the theme
            // dictionary changes.
            hint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            empty.Children.Add(big); empty.Children.Add(hint);
            emptyState.Child = empty;

            // BuildSidePanel, BuildRightColumn and BuildFloatOverlays all add into the same
            // work-area grid.
            BuildSidePanel(main);   // 侧面板
            BuildRightColumn(main);
            BuildFloatOverlays(main);
            // 诊断：记录鼠标按下时的命中源与批注层状态
            try
            {
                // Preview events tunnel down from the window, so this runs before any child
                // handles the press; it only logs and never sets Handled.
                this.PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
                {
                    try
                    {
                        // When OriginalSource is null, "?" is logged in place of the type name.
                        string src = e.OriginalSource != null ? e.OriginalSource.GetType().Name : "?";
                        string extra = "";
                        PdfTabView v = ActiveView;
                        if (v != null)
                        {
                            // Reads a non-public field named "canvas" from the view by reflection;
                            // if it is missing or not a Canvas, extra stays empty and only the
                            // source type is logged.
                            System.Reflection.FieldInfo fc = v.GetType().GetField("canvas", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            var post = fc != null ? fc.GetValue(v) as System.Windows.Controls.Canvas : null;
                            if (post != null)
                            {
                                Point p = e.GetPosition(post);
                                // Each probe has its own try, so one failure still leaves the
                                // other values in the log line.
                                bool inTree = false; try { inTree = post.Children.Contains(v.Annos); } catch { }
                                double z = 0; try { z = System.Windows.Controls.Panel.GetZIndex(v.Annos); } catch { }
                                // Compares the press point in canvas coordinates with the
                                // annotation layer's size, taking the layer to start at the canvas
                                // origin; for example p=(120,40) on an 800x600 layer gives true,
                                // while p=(-5,40) gives false.
                                bool inBounds = p.X >= 0 && p.Y >= 0 && p.X <= v.Annos.ActualWidth && p.Y <= v.Annos.ActualHeight;
                                extra = " p=" + Math.Round(p.X) + "," + Math.Round(p.Y)
                                    + " layer=" + Math.Round(v.Annos.ActualWidth) + "x" + Math.Round(v.Annos.ActualHeight)
                                    + " inTree=" + inTree + " z=" + z + " hitVis=" + v.Annos.IsHitTestVisible
                                    + " inBounds=" + inBounds + " canvas=" + Math.Round(post.ActualWidth) + "x" + Math.Round(post.ActualHeight);
                            }
                        }
                        // One log line per left press, such as "pv-down src=Border p=120,40
                        // layer=800x600 ...".
                        PerfTiming.Mark("pv-down src=" + src + extra);
                    }
                    catch { }
                };
            }
            catch { }
            // Fills the fixed 15-pixel bottom row with the page background brush.
            bottomStrip = new Border();
            bottomStrip.SetResourceReference(Border.BackgroundProperty, "Talrolor.Page");
            Grid.SetRow(bottomStrip, 6);
            root.Children.Add(bottomStrip);

            // AttachPanel runs before the selection loop, which needs sideTabs to already hold its
            // items.
            AttachPanel();
            {
                // Restores the saved side tab by ordinal match against each TabItem's Tag;
                // Convert.ToString turns a null Tag into an empty string. Every item is cast to
                // TabItem.
                string wantTab = UiPrefs.SideTab;
                for (int i = 0; i < sideTabs.Items.Count; i++)
                    if (string.Equals(Convert.ToString(((TabItem)sideTabs.Items[i]).Tag), wantTab, StringComparison.Ordinal)) { sideTabs.SelectedIndex = i; break; }
                // When no tag matches, or the preference is empty, the first tab is selected as
                // long as any tab exists.
                if (sideTabs.SelectedItem == null && sideTabs.Items.Count > 0) sideTabs.SelectedIndex = 0;
            }
            // Hidden state, toolbar sync, tab bar and path bar are refreshed last, after every
            // control exists.
            ApplySideHidden(UiPrefs.SideHidden);
            SyncFromActive();
            RebuildTabBar();
            UpdatePathBar();
        }

        /// <summary>菜单条：会员 / 到期日 / 开通会员 / 检查更新 / 分享 / 诊断。</summary>
        private void BuildMenuBar()
        {
            // Fixed 26-pixel strip with only a bottom border line.
            Border bar = new Border { Height = 26 };
            bar.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface");
            bar.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink100");
            bar.BorderThickness = new Thickness(0, 0, 0, 1);
            Grid.SetRow(bar, 0);
            Root.Children.Add(bar);
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            bar.Child = sp;
            Button member = MenuBarBtn("会员", true);
            member.SetResourceReference(Control.ForegroundProperty, "Talrolor.Brand");
            member.Click += delegate
            {
                // The dropdown's items are created anew on every click through the callback.
                OpenDropdown(member, delegate(ContextMenu cm)
                {
                    MenuItem mi = new MenuItem { Header = "微信登录（扫码）" };
                    mi.Click += delegate { ShowLogin("", null); };
                    MenuItem mo = new MenuItem { Header = "退出登录" };
                    mo.Click += delegate { LogoutFlow(); };
                    MenuItem ref2 = new MenuItem { Header = "刷新会员状态" };
                    ref2.Click += delegate { RefreshLicenseFlow(false); };
                    cm.Items.Add(mi); cm.Items.Add(mo); cm.Items.Add(ref2);
                });
            };
            sp.Children.Add(member);
            // 到期日
            Button expBtn = MenuBarBtn("到期：—", true);
            // The expiry button is disabled and shows a dash placeholder; this method never
            // updates it.
            expBtn.IsEnabled = false;
            sp.Children.Add(expBtn);
            // 开通会员（橙色）
            Button pay = MenuBarBtn("开通会员", true);
            // The orange is a fixed colour rather than a resource, so it does not follow theme
            // resources.
            pay.Foreground = new SolidColorBrush(Color.FromRgb(0xd9, 0x77, 0x06));
            pay.Click += delegate { ShowPay(); };
            sp.Children.Add(pay);
            // 检查更新
            Button upd = MenuBarBtn("检查更新", true);
            upd.Click += delegate { ShowUpdateDialog(false); };
            sp.Children.Add(upd);
            // 分享
            Button share = MenuBarBtn("分享", true);
            share.Click += delegate { ShareFlow(); };
            sp.Children.Add(share);
            // 诊断
            Button diag = MenuBarBtn("诊断", true);
            diag.Click += delegate { DiagFlow(); };
            sp.Children.Add(diag);
        }

        /// <summary>菜单条按钮。</summary>
        private Button MenuBarBtn(string text, bool bold)
        {
            // Every caller in this method passes bold as true.
            Button b = new Button
            {
                Content = text, Padding = new Thickness(9, 0, 9, 0),
                FontSize = 12.5, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                MinHeight = 24, VerticalAlignment = VerticalAlignment.Center
            };
            // The style is applied by resource reference, so it follows theme dictionary changes.
            b.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            return b;
        }

        /// <summary>顶部第一行（「打开 | 保存/另存/◀▶跳转/缩放/模式/旋转 | 主题」+ 右端会员徽章/版本徽章/「⋯ 更多」）。</summary>
        private void BuildToolbarRow1()
        {
            // With LastChildFill false, the last right-docked item keeps its natural width and an
            // empty gap stays between the left pills and the right-hand items.
            bar1 = new DockPanel { LastChildFill = false, Margin = new Thickness(4, 2, 4, 2) };
            bar1.SetResourceReference(Control.BackgroundProperty, "Talrolor.ToolbarBg");
            Grid.SetRow(bar1, 1);
            Root.Children.Add(bar1);

            Button open = Btn("打开PDF"); open.Click += delegate { OpenFileDialogFlow(); };
            BuildRecentMenu();
            Button save = Btn("保存"); save.Click += delegate {
                // While bookmark extraction runs, Save only shows a status message and does not
                // save; otherwise the save runs in the background.
                if (bookmarkPanelF != null && bookmarkPanelF.ExtractBusy)
                    SetStatus("书签提取进行中：请稍候，提取结束会自动写回 PDF（也可先点停止提取再保存）");
                else panel.SaveDocumentBackground();
            };
            Button saveAs = Btn("另存为"); saveAs.Click += delegate { SaveAsFlow(); };
            // The null-conditional call turns these buttons into no-ops when no tab is open.
            Button prev = Btn("◀"); prev.Click += delegate { Active()?.PrevPage(); };
            Button next = Btn("▶"); next.Click += delegate { Active()?.NextPage(); };
            Button goBtn = Btn("跳转");
            // The button and the Enter key share one rule: text is trimmed and parsed, so " 12 "
            // goes to page 12, while empty or non-numeric text does nothing and logs nothing.
            goBtn.Click += delegate { int n; if (int.TryParse(pageBox.Text.Trim(), out n)) { Active()?.GotoPage(n); CommandLog.Record("goto"); } };
            pageBox.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key != Key.Return) return; int n; if (int.TryParse(pageBox.Text.Trim(), out n)) { Active()?.GotoPage(n); CommandLog.Record("goto"); } };
            Button zoomOut = Btn("−"); zoomOut.Click += delegate { Active()?.ZoomBy(false); };
            Button zoomIn = Btn("+"); zoomIn.Click += delegate { Active()?.ZoomBy(true); };
            Button fitW = Btn("适宽"); fitW.Click += delegate {Active()?.FitWidth();};
            Button hundred = Btn("100%"); hundred.Click += delegate { Active()?.ResetZoom();};
            // Checked is set before the handler is attached, so this initial state does not call
            // SetMode.
            rbSingle.IsChecked = true;
            // syncingUi keeps SetMode from running while SyncFromActive itself sets the radio
            // buttons; SyncFromActive still runs on every Checked event.
            rbSingle.Checked += delegate { if (!syncingUi) Active()?.SetMode(ViewMode.Single); SyncFromActive(); };
            rbContinuous.Checked += delegate { if (!syncingUi) Active()?.SetMode(ViewMode.Continuous); SyncFromActive(); };
            // File and page rotation use -90 for left and 90 for right, and only run when a tab is
            // open.
            rotFileL.Click += delegate { PdfTabView v = Active(); if (v != null) v.RotateFile(-90); };
            rotFileR.Click += delegate { PdfTabView v = Active(); if (v != null) v.RotateFile(90); };
            rotPageL.Click += delegate { PdfTabView v = Active(); if (v != null) v.RotatePage(-90); };
            rotPageR.Click += delegate { PdfTabView v = Active(); if (v != null) v.RotatePage(90); };
            rbPlace.Checked += delegate { if (!syncingUi) Active()?.SetTool(AnnoTool.Place); SyncFromActive(); };
            rbSelect.Checked += delegate { if (!syncingUi) Active()?.SetTool(AnnoTool.Select); SyncFromActive(); };
            // Unlike rbSingle, this is set after the handler is attached, so it fires; with no
            // active view, only SyncFromActive runs.
            rbSelect.IsChecked = true;
            // The theme button's look is synced before its click handler is attached.
            SyncThemeBtn();
            themeBtn.Click += delegate { ToggleTheme(); };
            // These buttons are created elsewhere, so the shared toolbar style is applied to them
            // here.
            foreach (Button b in new Button[] { rotFileL, rotFileR, rotPageL, rotPageR, recentBtn, themeBtn })
                b.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");

            // Two pills docked left in this order: file actions, then navigation, zoom, rotation
            // and view mode.
            foreach (UIElement p in new UIElement[] { Pill(open, recentBtn, save, saveAs, themeBtn),
                Pill(prev, pageBox, pageInfo, goBtn, next, zoomOut, zoomLabel, zoomIn, fitW, hundred, rotFileL, rotFileR, rotPageL, rotPageR, rbSingle, rbContinuous) })
            {
                DockPanel.SetDock(p, Dock.Left); bar1.Children.Add(p);
            }

            // 右端：版本徽章 + 「⋯ 更多」
            TextBlock verBadge = new TextBlock { Text = "版本：V3.0.7", VerticalAlignment = VerticalAlignment.Center, FontSize = 10.5 };
            verBadge.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
            // A corner radius of 999 rounds the 22-pixel box into a capsule.
            verPillBox = new Border
            {
                Child = verBadge, Height = 22, CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(2, 0, 0, 0),
                BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center
            };
            verPillBox.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
            verPillBox.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
            Button more = Btn("⋯ 更多");
            BuildMoreMenu(more);
            // 会员状态徽章：放在工具栏最右
            licChip = new LicenseChip(this, true);
            licChip.Chip.VerticalAlignment = VerticalAlignment.Center;
            licChip.AdminBtn.VerticalAlignment = VerticalAlignment.Center;
            licChip.LeaseLabel.VerticalAlignment = VerticalAlignment.Center;
            // Right-docked children take space from the right edge in the order they are added:
            // Chip is rightmost, then the lease label, the admin button, the version pill, and
            // "more" innermost.
            DockPanel.SetDock(licChip.Chip, Dock.Right);
            DockPanel.SetDock(licChip.LeaseLabel, Dock.Right);
            DockPanel.SetDock(licChip.AdminBtn, Dock.Right);
            DockPanel.SetDock(verPillBox, Dock.Right);
            DockPanel.SetDock(more, Dock.Right);
            bar1.Children.Add(licChip.Chip);
            bar1.Children.Add(licChip.LeaseLabel);
            bar1.Children.Add(licChip.AdminBtn);
            bar1.Children.Add(verPillBox);
            bar1.Children.Add(more);
        }

        /// <summary>顶部第二行（批注 / 清空当前页 / 重新编号 / 焊口复制 / 移植 / 支架算量 / 形状/文字 / 贴图 | 智能读取 / 焊口转换 / 导入表格 / 导出标注）。</summary>
        private void BuildToolbarRow2()
        {
            // Same docking setup as the first row, placed in grid row 2.
            bar2 = new DockPanel { LastChildFill = false, Margin = new Thickness(4, 2, 4, 2) };
            bar2.SetResourceReference(Control.BackgroundProperty, "Talrolor.ToolbarBg");
            Grid.SetRow(bar2, 2);
            Root.Children.Add(bar2);

            // annotateBtn is created elsewhere; only its click handler is attached here.
            annotateBtn.Click += delegate { ToggleAnnotate(); };
            Button clear = Btn("清空当前页");
            clear.Click += delegate { panel.ClearCurrentPage(); };
            Button renum = Btn("重新编号");
            renum.Click += delegate
            {
                // With no session open, the button does nothing: no gate check and no dialog.
                if (panel.Session == null) return;
                // With TALROLOR_UI_HEADLESS set to exactly "1", the confirmation dialog is
                // skipped. The gate is still checked first, and nothing is reset when the gate
                // fails.
                bool headless = Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS") == "1";
                if (!RunGated2("annot")) return;
                if (!headless)
                {
                    MessageBoxResult rr = MessageBox.Show(this, "确定清空「编号设置」里的参数并从 1 开始吗？\n\n会清空：起始编号、前缀、后缀、规格、材质、壁厚、管线号、备注；\n已有焊口的编号与参数不会被改动，只影响之后新建的焊口。",
                        "重新编号", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question);
                    if (System.Windows.MessageBoxResult.OK != rr) return;
                }
                // The order matters: reset the session first, then load the emptied values into
                // the settings panel, then invalidate the layer so it redraws.
                panel.Session.RenumberReset();
                panel.LoadSettingsIntoPanel();                 // 把清空后的值刷进编号设置面板（空=用占位）
                panel.Layer.InvalidateAll();
                SetStatus("已清空编号设置：下一个新焊口从 1 开始（已有焊口不变）");
            };
            Button copyBtn = Btn("📄 焊口复制");
            // The copy and paste dropdown opens only if the "copy" gate passes.
            copyBtn.Click += delegate {RunGated("copy", delegate
            {
                OpenDropdown(copyBtn, delegate(ContextMenu cm)
                {
                    MenuItem cp = new MenuItem { Header = "📄 全页焊口复制" };
                    cp.Click += delegate { CopyPageWelds(); };
                    MenuItem pa = new MenuItem { Header = "📥 全页焊口粘贴" };
                    pa.Click += delegate { PasteAtPage(); };
                    cm.Items.Add(cp); cm.Items.Add(pa);
                });
            });
            };
            Button migrate = Btn("🔀 移植");
            // Migration is gated under "migrate".
            migrate.Click += delegate { RunGated("migrate", MigrationFlow); };
            Button zjBtn = Btn("🧮 支架算量");
            // The template menu opens only after the "zj" gate passes.
            zjBtn.Click += delegate {RunGated("zj", delegate
            {
                OpenDropdown(zjBtn, delegate(ContextMenu cm)
                {
                    MenuItem t = new MenuItem { Header = "📤 清单模板导出" };
                    t.Click += delegate { ZjPanel.ExportTemplate(); };
                    MenuItem i = new MenuItem { Header = "📥 导入模板（自动算量）" };
                    i.Click += delegate { ZjPanel.ImportAndCalc(); };
                    cm.Items.Add(t); cm.Items.Add(i);
                });
            });
            };
            Button tietuBtn = Btn("贴图");
            // The menu needs the "sticker" gate; its export item must also pass the "export" gate,
            // so two checks run before an export.
            tietuBtn.Click += delegate {RunGated("sticker", delegate
            {
                OpenDropdown(tietuBtn, delegate(ContextMenu cm)
                {
                    MenuItem pnl = new MenuItem { Header = "🧩 贴图面板" };
                    pnl.Click += delegate { ShowTietuWindow(); };
                    cm.Items.Add(pnl);
                    MenuItem exp = new MenuItem { Header = "📤 导出模板" };
                    exp.Click += delegate { RunGated("export", delegate { TietuPanel.ExportTemplate(); }); };
                    MenuItem imp = new MenuItem { Header = "📥 导入模板" };
                    // Import, image and clear open the sticker window first, then act on it.
                    imp.Click += delegate { ShowTietuWindow(); TietuPanel.ImportTemplate(); };
                    MenuItem img = new MenuItem { Header = "🖼 导入图片" };
                    img.Click += delegate { ShowTietuWindow(); TietuPanel.ImportImageFile(); };
                    MenuItem clrS = new MenuItem { Header = "🗑️ 清空贴图" };
                    clrS.Click += delegate { ShowTietuWindow(); TietuPanel.ClearStickers(); };
                    cm.Items.Add(exp); cm.Items.Add(imp); cm.Items.Add(img); cm.Items.Add(clrS);
                });
            });
            };
            Button shapeBtn = Btn("形状/文字");
            shapeBtn.Click += delegate
            {
                // 切形状/文字前先退出批量模式
                if (panel.BatchMode) { panel.BatchMode = false; panel.RefreshBatchCount(); }
                OpenDropdown(shapeBtn, delegate(ContextMenu cm)
                {
                    // Both text entries lead to the same Text tool, and "直线" goes through
                    // ToggleLineTool instead of SetTool.
                    string[] names = { "选择", "直线", "连续直线", "焊口", "矩形", "椭圆", "箭头", "云线", "单行文字", "多行文字" };
                    foreach (string n0 in names)
                    {
                        // Each handler captures its own copy of the name.
                        string n = n0;
                        MenuItem mi = new MenuItem { Header = n };
                        mi.Click += delegate
                        {
                            CommandLog.Record("shape:" + n);
                            // The open-file check comes before any tool change, so with no tab
                            // open each entry only shows a status message.
                            PdfTabView tv = Active(); if (tv == null) { SetStatus("请先打开一个文件"); return; }
                            // Every name in the array has its own branch, so the final fallback
                            // runs only for a name added to the array without a matching branch.
                            if (n == "直线") ToggleLineTool();
                            else if (n == "焊口") { tv.SetTool(AnnoTool.Place); SyncFromActive(); }
                            else if (n == "选择") { tv.SetTool(AnnoTool.Select); SyncFromActive(); }
                            else if (n == "矩形") { tv.SetTool(AnnoTool.Rect); SyncFromActive(); SetStatus("画矩形：按住左键拖动"); }
                            else if (n == "椭圆") { tv.SetTool(AnnoTool.Ellipse); SyncFromActive(); SetStatus("画椭圆：按住左键拖动"); }
                            else if (n == "箭头") { tv.SetTool(AnnoTool.Arrow); SyncFromActive(); SetStatus("画箭头：按住左键拖动"); }
                            else if (n == "连续直线") { tv.SetTool(AnnoTool.Polyline); SyncFromActive(); SetStatus("画连续直线：单击加点，双击完成（右键/ESC 取消）"); }
                            else if (n == "云线") { tv.SetTool(AnnoTool.Cloud); SyncFromActive(); SetStatus("画云线：单击加点，双击完成（右键/ESC 取消）"); }
                            // 单行/多行文字都进文字工具
                            else if (n == "单行文字" || n == "多行文字") { tv.SetTool(AnnoTool.Text); SyncFromActive(); SetStatus("文字：单击落点后输入（Shift+Enter 换行）"); }
                            else SetStatus("形状/文字「" + n + "」：未移植");
                        };
                        cm.Items.Add(mi);
                    }
                });
            };
            Button ocr = Btn("智能读取");
            // Smart reading is not gated here.
            ocr.Click += delegate { ToggleOcrFloat(); };
            // 焊口转换
            Button weldConvBtn0 = Btn("焊口转换");
            weldConvBtn0.Click += delegate { RunGated("weldconvert", delegate
            {
                PdfTabView wv = Active();
                // Passes the active document's path when a tab is open, or null otherwise; the
                // core client is passed as a lambda, so it is read only when WeldConvertUi asks
                // for it.
                WeldConvertUi.Run(this, weldConvBtn0, wv != null ? wv.Doc.Path : null,
                    () => clients.Core, SetStatus);
            });
            };
            Button importTable = Btn("导入表格");
            // Importing a table uses the same "annot" gate as renumbering.
            importTable.Click += delegate { RunGated("annot", delegate { panel.ImportTableFlow(); }); };
            Button exportAnno = Btn("导出标注 ▾");
            // Export of annotations is not gated here, and it is called with null. The field set-up opens in its own window.
            exportAnno.Click += delegate
            {
                // The dropdown items are created anew on every click.
                OpenDropdown(exportAnno, delegate(ContextMenu cm)
                {
                    MenuItem exp = new MenuItem { Header = "📤 导出标注" };
                    exp.Click += delegate { BatchExportFlow(null); };
                    MenuItem fields = new MenuItem { Header = "⚙ 导出字段设置" };
                    fields.Click += delegate { ShowLedgerWindow(); };
                    cm.Items.Add(exp); cm.Items.Add(fields);
                });
            };
            // Two left-docked pills: editing tools, then reading, conversion, import and export.
            foreach (UIElement p in new UIElement[] { Pill(annotateBtn, clear, renum, copyBtn, migrate, zjBtn, shapeBtn, tietuBtn), Pill(ocr, weldConvBtn0, importTable, exportAnno) })
            {
                DockPanel.SetDock(p, Dock.Left); bar2.Children.Add(p);
            }
        }
    }
}
