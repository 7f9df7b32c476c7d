/*
 * Builds the main window's chrome in code: the document tab bar, the current-file path bar, a
 * document TabControl with hidden headers, a three-tab side panel, a right column with the
 * annotation list and edit host, and floating overlays over the PDF viewport. The build methods
 * place elements into rows 3 and 4 of Root and into columns 0–3 of the content grid, and keep them
 * in fields that other members of the window read. The handlers wired here connect panel,
 * annoList, sideTabs and tabs to one another, so a selection change in one refreshes the others.
 * Brushes and styles are set through SetResourceReference, so a theme swap recolours everything
 * without rebuilding it. BindFloatDrag and FloatDragMargin together let the recognition panel be
 * dragged by its header within clamped bounds.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using Microsoft.Win32;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    public partial class MainWindow
    {
        /// <summary>
        /// Wraps the given elements in a horizontal stack inside a rounded, 1-px bordered chip; the
        /// 4-px right margin spaces consecutive pills apart.
        /// </summary>
        static Border Pill(params UIElement[] els)
        {
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (UIElement e in els) sp.Children.Add(e);
            Border b = new Border { Child = sp, Padding = new Thickness(3, 1, 3, 1), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            b.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
            b.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink100");
            b.BorderThickness = new Thickness(1);
            b.CornerRadius = new CornerRadius(10);
            return b;
        }
        /// <summary>
        /// Fills row 3 of Root with the tab bar: the "+" button is docked left and tabChips takes
        /// the rest of the width. tabChips starts empty and is filled by RebuildTabBar, which the
        /// document tab selection handler calls.
        /// </summary>
        void BuildTabBarChrome()
        {
            tabBarBox = new Border();
            tabBarBox.SetResourceReference(Border.BackgroundProperty, "Talrolor.TabBarBg");
            tabBarBox.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
            tabBarBox.BorderThickness = new Thickness(0, 0, 0, 1);
            Grid.SetRow(tabBarBox, 3);
            Root.Children.Add(tabBarBox);
            // LastChildFill lets tabChips, the last child added, stretch over the remaining width.
            DockPanel tbd = new DockPanel { LastChildFill = true, Margin = new Thickness(6, 5, 8, 0) };
            tabBarBox.Child = tbd;
            addTabBtn = Btn("＋");
            addTabBtn.ToolTip = "打开PDF（每个文件一个标签）";
            addTabBtn.Padding = new Thickness(8, 0, 8, 3); addTabBtn.Margin = new Thickness(0, 0, 4, 0);
            addTabBtn.Click += (s, e) => OpenFileDialogFlow();
            DockPanel.SetDock(addTabBtn, Dock.Left);
            tbd.Children.Add(addTabBtn);
            // Bottom alignment makes the chips sit on the bar's bottom border line.
            tabChips = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
            tbd.Children.Add(tabChips);
        }
        /// <summary>
        /// Fills row 4 of Root with a docked label and pathText; pathText starts as the "not
        /// opened" text, is changed by UpdatePathBar, and trims long paths with an ellipsis instead
        /// of wrapping.
        /// </summary>
        void BuildPathBar()
        {
            pathBarBox = new Border();
            pathBarBox.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface");
            pathBarBox.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink100");
            pathBarBox.BorderThickness = new Thickness(0, 0, 0, 1);
            Grid.SetRow(pathBarBox, 4);
            Root.Children.Add(pathBarBox);
            DockPanel pd = new DockPanel { LastChildFill = true, Margin = new Thickness(14, 5, 14, 5) };
            pathBarBox.Child = pd;
            TextBlock lbl = new TextBlock { Text = "当前文件：", VerticalAlignment = VerticalAlignment.Center, FontSize = 11.5 };
            lbl.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.FgDim");
            pathText = new TextBlock { Text = "未打开", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
            pathText.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink800");
            DockPanel.SetDock(lbl, Dock.Left); pd.Children.Add(lbl);
            pd.Children.Add(pathText);
        }
        /// <summary>
        /// Replaces the TabControl template with one that keeps a collapsed TabPanel as items host,
        /// so tab items are still generated, and shows only the selected tab's content.
        /// PART_SelectedContentHost with ContentSource SelectedContent is what makes the selected
        /// content appear; the chips in the tab bar take the place of the headers.
        /// </summary>
        void HideTabControlHeaders()
        {
            ControlTemplate tpl = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TabControl'><Grid>"
                + "<TabPanel IsItemsHost='True' Visibility='Collapsed'/>"
                + "<ContentPresenter x:Name='PART_SelectedContentHost' ContentSource='SelectedContent'/>"
                + "</Grid></ControlTemplate>");
            tabs.Template = tpl;
            tabs.BorderThickness = new Thickness(0);
            tabs.SetResourceReference(TabControl.BackgroundProperty, "Talrolor.CanvasBg");
        }
        /// <summary>
        /// Builds column 0 of the content grid: sideTabs and the collapse arrow share one Grid
        /// cell, so the arrow floats over the top-right corner of the tab header row.
        /// </summary>
        void BuildSidePanel(Grid content)
        {
            sideBox = new Border();
            sideBox.SetResourceReference(Border.BackgroundProperty, "Talrolor.SideBg");
            sideBox.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink100");
            sideBox.BorderThickness = new Thickness(0, 0, 1, 0);
            Grid.SetColumn(sideBox, 0); content.Children.Add(sideBox);
            Grid sideHost = new Grid();
            sideBox.Child = sideHost;
            sideTabs = new TabControl();
            // TryFindResource returns null when the style key is missing, in which case the tab
            // items keep their default look.
            sideTabs.ItemContainerStyle = (Style)Application.Current.TryFindResource("Talrolor.SideTab");
            sideTabs.SetResourceReference(TabControl.BackgroundProperty, "Talrolor.SideBg");
            sideTabs.BorderThickness = new Thickness(0);
            sideHost.Children.Add(sideTabs);
            sideArrow = new Button { Content = "◁", ToolTip = "收起 / 展开", Width = 24, Height = 22, Padding = new Thickness(0), Margin = new Thickness(0, 5, 6, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
            sideArrow.SetResourceReference(StyleProperty, "Talrolor.BtnToolbar");
            sideArrow.Click += (s, e) => ToggleSidePanel();
            sideHost.Children.Add(sideArrow);
            // The Tag values "set", "batch" and "bm" are what the selection handler compares
            // against and what UiPrefs.SetSideTab stores.
            TabItem tMain = new TabItem { Header = "编号设置", Tag = "set" };
            tMain.Content = panel.SettingsHost;
            TabItem tBatch = new TabItem { Header = "批量修改", Tag = "batch" };
            tBatch.Content = panel.BatchHost;
            // The bookmarks tab is created without content; the selection handler attaches
            // BookmarkPanel on its first selection only.
            TabItem tBookmarks = new TabItem { Header = "书签", Tag = "bm" };
            sideTabs.Items.Add(tMain); sideTabs.Items.Add(tBatch); sideTabs.Items.Add(tBookmarks);
            sideTabs.SelectionChanged += (s, e) =>
            {
                TabItem ti = sideTabs.SelectedItem as TabItem;
                if (ti != null)
                {
                    // Lazy attachment: once Content is set, later selections skip this branch.
                    if (ti == tBookmarks && tBookmarks.Content == null)
                        tBookmarks.Content = BookmarkPanel;
                    CommandLog.Record("sidebar:" + Convert.ToString(ti.Header));
                    // The old BatchMode is captured before it is overwritten so the switch from
                    // non-batch to batch can be detected; only that switch carries the current
                    // selection into the batch list.
                    bool wasBatch = panel.BatchMode;
                    panel.BatchMode = string.Equals(Convert.ToString(ti.Tag), "batch", StringComparison.Ordinal);
                    // Reassigned on every selection change; the lambda reads sideTabs.SelectedItem
                    // when it is called, not when it is created.
                    panel.BatchPanelVisibleProvider = () => panel.BatchMode || string.Equals(Convert.ToString((sideTabs.SelectedItem as TabItem)?.Tag), "batch", StringComparison.Ordinal);
                    if (!wasBatch && panel.BatchMode)
                    {
                        // A failure while carrying the selection is swallowed, so the count
                        // refresh, the list refresh and saving the side tab below still run.
                        try { panel.CarrySelectionIntoBatch(); } catch { }
                    }
                    panel.RefreshBatchCount();
                    annoList.Refresh();
                    // Saving the Tag rather than the header stores a fixed key that does not
                    // depend on the displayed text.
                    UiPrefs.SetSideTab(Convert.ToString(ti.Tag));
                }
            };
            // 侧栏标签等宽，且随窗口宽度自适应
            sideTabs.SizeChanged += (s2, e2) =>
            {
                // Splits the width left after the arrow and 10 px equally among the tabs, with at
                // least 60 px each. Example: width 330 with 3 tabs gives floor((330−24−10)/3) =
                // 98; width 200 gives floor(166/3) = 55, raised to 60. With no items the loop does
                // nothing.
                int n = sideTabs.Items.Count;
                double each = n > 0 ? Math.Floor((sideTabs.ActualWidth - sideArrow.Width - 10) / n) : 0;
                foreach (TabItem ti in sideTabs.Items) { ti.Width = Math.Max(60, each); }
            };
        }
        /// <summary>
        /// Assumes the content grid already defines columns 0 and 1, so the two columns added here
        /// become column 2 (the splitter) and column 3 (the list). Also wires annoList, panel and
        /// the document tabs together.
        /// </summary>
        void BuildRightColumn(Grid content)
        {
            listSplitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Background = Brushes.Transparent, ShowsPreview = false };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(listSplitter, 2); content.Children.Add(listSplitter);
            // The saved width is used but never below 220 px; a stored 180 becomes 220.
            listCol = new ColumnDefinition { Width = new GridLength(Math.Max(220, UiPrefs.SidebarWidth)) };
            content.ColumnDefinitions.Add(listCol);
            Grid rightCol = new Grid();
            rightCol.SetResourceReference(Control.BackgroundProperty, "Talrolor.SideBg");
            rightCol.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            rightCol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(rightCol, 3); content.Children.Add(rightCol);
            rightCol.Margin = new Thickness(0, 0, 4, 4);
            Grid.SetRow(annoList, 0); rightCol.Children.Add(annoList);
            // InitCollapsed runs before ApplyListCollapsed so the column matches the saved
            // collapsed state before the first layout.
            annoList.InitCollapsed(); ApplyListCollapsed();
            annoList.CollapsedChanged += () => { ApplyListCollapsed(); UiPrefs.SetAnnoListCollapsed(annoList.Collapsed); };
            // Width is saved only while the list is expanded, so a collapsed column's width never
            // overwrites the stored one; the value is rounded to whole pixels.
            listSplitter.DragCompleted += (s, e) => { if (!annoList.Collapsed) UiPrefs.SetSidebarWidth((int)Math.Round(listCol.ActualWidth)); };
            // Does nothing without an active document; if the active view is on the Line tool, it
            // switches to Select before the list selection is applied.
            annoList.SelectRequest = delegate(string id) {
                PdfTabView tb = Active();
                if (tb == null) return;
                if (tb.Tool == AnnoTool.Line) tb.SetTool(AnnoTool.Select);
                panel.SelectFromList(id); annoList.Refresh();
                CommandLog.Record("annolist:select");
            };
            annoList.HighlightRequest = delegate(string id) {
                panel.HighlightOnCanvas(id);
            };
            annoList.StatusSink = new Action<string>(SetStatus);
            // Any check change refreshes both the list and the batch count so they agree.
            panel.CheckChanged += delegate { annoList.Refresh(); panel.RefreshBatchCount(); };
            // On document tab switch the panel is attached to the new active view first, then
            // state is synced, then the tab chips and the path bar are rebuilt from it.
            tabs.SelectionChanged += delegate { AttachPanel(); SyncFromActive(); RebuildTabBar(); UpdatePathBar(); };
            Grid.SetRow(panel.EditHost, 1); rightCol.Children.Add(panel.EditHost);
            panel.EditHost.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "Talrolor.SideBg");
        }
        /// <summary>
        /// Builds the overlay layers: floatHost covers only the viewport (column 1) and holds the
        /// line panel and the hint pill; ocrHost spans columns 1–3, so the recognition panel can be
        /// dragged over the right column too.
        /// </summary>
        void BuildFloatOverlays(Grid content)
        {
            // 浮层：盖在 PDF 视口上方
            Grid floatHost = new Grid();
            Grid.SetColumn(floatHost, 1); content.Children.Add(floatHost);
            Grid ocrHost = new Grid();
            Grid.SetColumn(ocrHost, 1); Grid.SetColumnSpan(ocrHost, 3); content.Children.Add(ocrHost);
            double recogW = 380;
            // The UiOpt flag picks the corner the panel is anchored to; the 16-px side margin is
            // mirrored to match.
            bool leftMode = RecogPanel.UiOpt("TALROLOR_UI_LEFT");
            recogFloat = new Border
            {
                Width = recogW, MinHeight = 240,
                HorizontalAlignment = leftMode ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = leftMode ? new Thickness(16, 8, 0, 0) : new Thickness(0, 8, 16, 0),
                CornerRadius = new CornerRadius(10), Background = Brushes.Transparent,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = true
            };
            // Caps the panel height at the smaller of 94% of the host and the host minus top
            // margin and 8 px, but never below 240. Host 800 high: min(752, 784) = 752. Host 200
            // high: min(188, 184) = 184, raised to 240, so the panel may then be taller than the
            // host.
            ocrHost.SizeChanged += (s, e) =>
            {
                try { recogFloat.MaxHeight = Math.Max(240, Math.Min(e.NewSize.Height * 0.94, e.NewSize.Height - recogFloat.Margin.Top - 8)); } catch { }
            };
            recogFloat.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
            recogFloat.BorderThickness = new Thickness(1);
            DockPanel recogCard = new DockPanel { LastChildFill = true };
            recogCard.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "Talrolor.Surface");
            // Clipping keeps the card's content inside the rounded outer border.
            recogCard.ClipToBounds = true;
            recogBody = recogCard;
            Border recogRound = new Border { CornerRadius = new CornerRadius(12), Child = recogBody };
            recogRound.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface");
            recogFloat.Child = recogRound;
            // 标题栏
            recogHead = new Border { Padding = new Thickness(12, 9, 12, 9), BorderThickness = new Thickness(0, 0, 0, 1) };
            recogHead.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
            recogHead.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
            // With LastChildFill off, the right-docked buttons stack from the edge in the order
            // they are added: close outermost, then re-recognize, then copy. The title has no Dock
            // set and so defaults to Left.
            DockPanel hh = new DockPanel { LastChildFill = false };
            TextBlock htxt = new TextBlock { Text = "🔎 智能读取", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
            htxt.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Heading");
            Button hx = new Button { Content = "关闭", Padding = new Thickness(9, 0, 9, 0), Height = 26, FontSize = 12, Margin = new Thickness(4, 0, 0, 0) };
            hx.SetResourceReference(StyleProperty, "Talrolor.BtnToolbar");
            hx.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
            hx.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            hx.BorderThickness = new Thickness(1);
            hx.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            hx.Click += (s, e) => HideOcrFloat();
            // 「重新识别」：保留当前（含手动增/删/拖过的）列线 + 同一个框选区域，重新调一次本地引擎认字，
            // 而不是只重排已有列线。
            Button reBtn = new Button { Content = "重新识别", Padding = new Thickness(9, 0, 9, 0), Height = 26, FontSize = 12, Margin = new Thickness(4, 0, 0, 0), ToolTip = "保留你当前增加/减少/移动后的列线，用同一框选区域重新调本地引擎认字（真正重新识别，不是只重排列线）" };
            reBtn.SetResourceReference(StyleProperty, "Talrolor.BtnToolbar");
            reBtn.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
            reBtn.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            reBtn.BorderThickness = new Thickness(1);
            reBtn.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            // Both header buttons only forward to RecogPanel flows; the panel owns the recognition
            // state.
            reBtn.Click += delegate { RecogPanel p = this.RecogPanel; p.ReRecognizeFlow(); };
            // 「复制结果」：把当前识别结果复制出去
            Button copyBtn = new Button { Content = "复制结果", Padding = new Thickness(9, 0, 9, 0), Height = 26, FontSize = 12, Margin = new Thickness(4, 0, 0, 0) };
            copyBtn.SetResourceReference(StyleProperty, "Talrolor.BtnToolbar");
            copyBtn.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
            copyBtn.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            copyBtn.BorderThickness = new Thickness(1);
            copyBtn.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            copyBtn.Click += delegate { RecogPanel p = this.RecogPanel; p.CopyResultFlow(); };
            // 头部两个按钮的可用态等有结果再开
            if (RecogPanel.UiOpt("TALROLOR_UI_A_HEAD"))
            {
                reBtn.IsEnabled = false; copyBtn.IsEnabled = false;
                RecogPanel p = this.RecogPanel;
                p.ResultsChanged = delegate(bool has) { reBtn.IsEnabled = has; copyBtn.IsEnabled = has; };
            }
            DockPanel.SetDock(hx, Dock.Right); DockPanel.SetDock(reBtn, Dock.Right); DockPanel.SetDock(copyBtn, Dock.Right);
            hh.Children.Add(hx); hh.Children.Add(reBtn); hh.Children.Add(copyBtn); hh.Children.Add(htxt);
            recogHead.Child = hh;
            recogHead.Cursor = Cursors.SizeAll;
            DockPanel.SetDock(recogHead, Dock.Top);
            recogBody.Children.Add(recogHead);
            // Dragging is bound to the header only, so the body's own controls keep their mouse
            // input.
            BindFloatDrag(recogFloat, recogHead);  // 既能点「关闭」钮，也能拖动面板
            recogFloat.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(15, 23, 42), BlurRadius = 24, ShadowDepth = 8, Direction = 270, Opacity = 0.28 };
            ocrHost.Children.Add(recogFloat);
            // lineFloat hosts panel.LineHost at the viewport's top-left and starts hidden, like
            // the recognition panel.
            lineFloat = new Border
            {
                Width = 262, HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(12, 8, 0, 0),
                CornerRadius = new CornerRadius(10),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = true
            };
            lineFloat.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface");
            lineFloat.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
            lineFloat.BorderThickness = new Thickness(1);
            lineFloat.Child = panel.LineHost;
            floatHost.Children.Add(lineFloat);
            // Not hit-testable, so clicks pass through the hint to the PDF underneath.
            hintPill = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 7), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 8, 18, 8), MaxWidth = 560,
                Visibility = Visibility.Collapsed, IsHitTestVisible = false
            };
            hintPill.SetResourceReference(Border.BackgroundProperty, "Talrolor.HintBg");
            hintPill.SetResourceReference(Border.BorderBrushProperty, "Talrolor.HintBd");
            hintPill.BorderThickness = new Thickness(1);
            // 状态提示：居中，固定行高 16.2
            TextBlock hintText = status;
            hintText.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.HintFg");
            hintText.TextAlignment = TextAlignment.Center;
            hintText.LineHeight = 16.2;
            hintText.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            hintPill.Child = hintText;
            floatHost.Children.Add(hintPill);
        }
        /// <summary>
        /// The locals below are captured by every handler and form the drag state: down is set by a
        /// header press and cleared by button-up or lost capture; startP, startLeft and startTop
        /// record where the drag began.
        /// </summary>
        void BindFloatDrag(Border panelBox, Border head)
        {
            Point startP = new Point(); bool down = false; bool moveMarked = false; bool hoverMarked = false;
            double startLeft = 0, startTop = 0;
            // 在子 Button(关闭/重新识别/复制结果) 吞掉冒泡事件之前先记一笔
            head.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // The preview handler runs before the child buttons can mark the event handled, so
                // the press is logged even when a button takes it.
                try { PerfTiming.Mark("float-drag-previewdown handled=" + e.Handled + " btn=" + e.ChangedButton); } catch { }
            };
            head.MouseLeftButtonDown += (s, e) =>
            {
                // All coordinates are taken relative to the panel's parent, the same space its
                // Margin is measured in.
                FrameworkElement host = panelBox.Parent as FrameworkElement;
                if (host == null) return;
                try { PerfTiming.Mark("float-drag-down m=" + Math.Round(panelBox.Margin.Left) + "," + Math.Round(panelBox.Margin.Top) + " align=" + panelBox.HorizontalAlignment + " host=" + Math.Round(host.ActualWidth)); } catch { }
                // 把"贴哪一侧"的锚点统一成 top-left，之后只改一个坐标量即可，面板保持在用户看到的位置
                double left = panelBox.Margin.Left;
                if (panelBox.HorizontalAlignment == HorizontalAlignment.Right)
                    left = host.ActualWidth - panelBox.Margin.Right - panelBox.ActualWidth;
                panelBox.HorizontalAlignment = HorizontalAlignment.Left;
                panelBox.VerticalAlignment = VerticalAlignment.Top;
                panelBox.Margin = new Thickness(left, panelBox.Margin.Top, 0, 0);
                down = true; hoverMarked = false; startP = e.GetPosition(host);
                startLeft = panelBox.Margin.Left; startTop = panelBox.Margin.Top;
                // 捕获鼠标后 MouseMove 在标题栏区域外也持续送达
                try { head.CaptureMouse(); } catch { }
                // Marking the press handled stops it from bubbling further once the drag has
                // started.
                e.Handled = true;
            };
            head.MouseMove += (s, e) =>
            {
                // Without a press, movement is logged only once; hoverMarked is reset on each
                // press, so each cycle logs at most once.
                if (!down)
                {
                    // 未按下时的移动只记一次
                    if (!hoverMarked)
                    {
                        hoverMarked = true;
                        try { PerfTiming.Mark("float-drag-move-ignored"); } catch { }
                    }
                    return;
                }
                FrameworkElement host = panelBox.Parent as FrameworkElement;
                if (host == null) return;
                Point p = e.GetPosition(host);
                if (!moveMarked)
                {
                    moveMarked = true;
                    try { PerfTiming.Mark("float-drag-move p=" + Math.Round(p.X) + "," + Math.Round(p.Y) + " start=" + Math.Round(startP.X) + "," + Math.Round(startP.Y)); } catch { }
                }
                // The offset is always measured from the start point rather than added step by
                // step, so rounding does not build up across many moves.
                panelBox.Margin = FloatDragMargin(startLeft, startTop, p.X - startP.X, p.Y - startP.Y,
                    panelBox.ActualWidth, panelBox.ActualHeight, host.ActualWidth, host.ActualHeight);
            };
            head.MouseLeftButtonUp += (s, e) =>
            {
                // Resetting moveMarked makes the next drag log its first move again.
                down = false; moveMarked = false;
                try { head.ReleaseMouseCapture(); } catch { }
                try { PerfTiming.Mark("float-drag-up m=" + Math.Round(panelBox.Margin.Left) + "," + Math.Round(panelBox.Margin.Top)); } catch { }
            };
            // 失去捕获时结束拖动，否则鼠标回到窗口时面板会自动跟着走
            head.LostMouseCapture += (s, e) => { try { PerfTiming.Mark("float-drag-lostcapture"); } catch { } down = false; moveMarked = false; };
        }

        /// <summary>拖动浮窗的边界约束（静态纯函数）：左右至少留 90/40 可见，上方最多露出一半，下方至少留 40。</summary>
        public static Thickness FloatDragMargin(double startLeft, double startTop, double dxD, double dyD,
            double panelW, double panelH, double hostW, double hostH)
        {
            // Example with a 380×400 panel in a 1000×700 host: start left 604 plus dx +600 gives
            // 1204, clamped to 960; dx −1000 gives −396, raised to −290. Start top 8 with dy −300
            // gives −292, raised to −200, half the panel height.
            double left = Math.Min(Math.Max(startLeft + dxD, -panelW + 90), hostW - 40);
            double top = Math.Min(Math.Max(startTop + dyD, -panelH * 0.5), hostH - 40);
            return new Thickness(left, top, 0, 0);
        }
    }
}
