/*
 * Builds the whole recognition panel's visual tree in one pass and wires each control's events to
 * flow methods kept elsewhere in the class. A status bar is docked on top. A root grid fills the
 * rest and holds a three-row split grid: the operation zone, a draggable 7-px splitter, and the
 * result zone. A resize grip is laid over that grid. UiOpt flags only switch styling, wording and
 * visibility; they never change which handlers are attached. Fields such as status, progress,
 * previewImg, colCanvas, reconcileBox, chkForceEngine, chkDigitRecheck and glmStatus are
 * configured here but not created, so they must already be non-null before Build runs.
 */
using TelsaTro.AppCore;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelsaTro.AppUi
{
    // 【表格识别】面板：顶栏状态 + 操作区（识别按钮、批量、进度、异常页、预览、列线工具）
    //   + 可拖动分隔条（双击复位 6:4）+ 识别结果区（表格 + 导出/智能复核按钮）。
    public sealed partial class RecogPanel : DockPanel
    {
        // ----------------------------
        // 构建 UI
        // ----------------------------
        void Build()
        {
            // 【顶栏】底 Talrolor.Surface2 + 底边线 Talrolor.Ink100，承载状态文本。
            var rootGrid = new Grid();
            // The top bar has only a 1-px bottom border, which separates it from the content below
            // without boxing it.
            var topBar = new Border { Padding = new Thickness(12, 8, 12, 8), BorderThickness = new Thickness(0, 0, 0, 1) };
            topBar.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
            topBar.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink100");
            // status is an existing field that is configured in place; it ends up either directly
            // inside topBar or inside the DockPanel built below.
            status.FontSize = 12;
            status.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            // TALROLOR_UI_A_STATUS：状态文本左侧加 3px 品牌色短竖条；关掉则只显示状态文本。
            if (UiOpt("TALROLOR_UI_A_STATUS"))
            {
                // LastChildFill lets the status text, added after the left-docked bar, take all of
                // the remaining width.
                var st = new DockPanel { LastChildFill = true };
                var bar = new Border { Width = 3, Margin = new Thickness(0, 0, 8, 0) };
                bar.SetResourceReference(Border.BackgroundProperty, "Talrolor.Brand");
                bar.SetResourceReference(Border.CornerRadiusProperty, "Talrolor.R8");
                DockPanel.SetDock(bar, Dock.Left);
                st.Children.Add(bar);
                // 状态文本限高 + 省略号 + 完整文本放 ToolTip，避免长文本撑开顶栏。
                status.MaxHeight = 32;
                status.TextWrapping = TextWrapping.Wrap;
                status.TextTrimming = TextTrimming.CharacterEllipsis;
                // The tooltip receives the text held at this moment, as a plain string assignment.
                status.ToolTip = status.Text;
                st.Children.Add(status);
                topBar.Child = st;
            }
            else topBar.Child = status;
            // 顶栏置顶，不随内容滚动；其余区域由 rootGrid 填满。
            DockPanel.SetDock(topBar, Dock.Top);
            // Order matters here: DockPanel lays out children in insertion order, so topBar must
            // be added first to claim the top, and rootGrid, added last, fills whatever height
            // remains.
            Children.Add(topBar);
            Children.Add(rootGrid);

            // 操作区根容器：内部顶栏 + 操作区内容体
            opZone = new DockPanel { LastChildFill = true };

            // ===== 操作区内部顶栏（TALROLOR_UI_A_HINT 开时隐藏） =====
            {
                // This header is built in every case. The HINT flag only collapses it, and the
                // reference kept in opHeadBarUi lets other members reach it later.
                var opTopBar = new Border { Padding = new Thickness(10, 4, 10, 4), BorderThickness = new Thickness(0, 0, 0, 1) };
                opTopBar.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
                opTopBar.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink100");
                var opTopText = new StackPanel { Orientation = Orientation.Horizontal };
                var opTopTitle = new TextBlock
                {
                    Text = "操作区",
                    FontWeight = FontWeights.Bold,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                opTopTitle.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink800");
                opTopText.Children.Add(opTopTitle);
                var opTopHint = new TextBlock
                {
                    Text = "框选区域、调红色列线、跑识别",
                    FontSize = 12,
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                opTopHint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
                opTopText.Children.Add(opTopHint);
                opTopBar.Child = opTopText;
                // When this flag is on, the header is collapsed rather than left out, so it still
                // occupies a slot in opZone's children.
                if (UiOpt("TALROLOR_UI_A_HINT"))
                    opTopBar.Visibility = Visibility.Collapsed;

                // This is the only place opHeadBarUi is assigned in this method.
                opHeadBarUi = opTopBar;
                DockPanel.SetDock(opTopBar, Dock.Top);
                opZone.Children.Add(opTopBar);
            }

            // ===== 操作区内容体（7 行 Grid） =====
            opFlow = new Grid();
            // Each section below is placed with Grid.SetRow using these indexes 0 to 6. Reordering
            // the rows without updating those calls would stack the sections wrongly.
            opFlow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 开始识别卡片
            opFlow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 批量识别卡片（存模板 / 批量 / 二次生成）
            opFlow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 进度区（批量运行中才显示）
            opFlow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 异常页面列表
            // Only this row is star-sized. When the splitter squeezes opZone, the preview row
            // shrinks first, down to 0, while the Auto rows keep their natural height.
            opFlow.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 0 });  // 预览 + 缩放控件（star 行，吸收剩余高度）
            opFlow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 列线工具条
            opFlow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 预留行

            opZone.ClipToBounds = true;        // 拖分隔条让操作区变矮时，把溢出内容裁掉而不顶飞结果区
            // opFlow is added last and undocked, so it fills opZone below the header.
            opZone.Children.Add(opFlow);

            // ===== 1) 开始识别按钮 =====
            var recogCard = new Border { Padding = new Thickness(12, 8, 12, 8), BorderThickness = new Thickness(0, 0, 0, 1) };
            recogCard.SetResourceReference(Border.BackgroundProperty, "Talrolor.Brand50");
            recogCard.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink100");
            var recogStack = new StackPanel();
            var recogRow = new WrapPanel();
            // TALROLOR_UI_A_BTN：开 = 品牌色实心主按钮（Talrolor.BtnPrimary）；关 = 工具条样式按钮。
            startBtn = new Button
            {
                Content = "▶ 开始识别",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(16, 7, 16, 7),
                MinHeight = 0,
            };
            // With the flag on, the primary style supplies the colours and MinHeight rises from 0
            // to 32. With it off, colours and a 1-px border are set explicitly on the toolbar
            // style.
            if (UiOpt("TALROLOR_UI_A_BTN"))
            {
                startBtn.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnPrimary");
                startBtn.MinHeight = 32;
            }
            else
            {
                startBtn.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
                startBtn.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
                startBtn.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
                startBtn.BorderThickness = new Thickness(1);
                startBtn.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            }
            // PerfTiming.Mark is wrapped in try/catch so a timing failure cannot stop the click.
            // If ocrBusy is still set, EndOcrBusy runs first, and only then does
            // StartRecognizeFlow begin a new run.
            startBtn.Click += (s, e) =>
            {
                try { AppCore.PerfTiming.Mark("ocr-click"); } catch { }
                if (ocrBusy) EndOcrBusy();
                StartRecognizeFlow();
            };
            recogRow.Children.Add(startBtn);
            recogStack.Children.Add(recogRow);
            var recogHint = new TextBlock
            {
                Text = "框选后先核对预览、调好竖向列线，再点【开始识别】",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            };
            // With the hint flag on, the hint becomes a single trimmed line in a muted colour,
            // with the full text in its tooltip. With the flag off, it wraps and uses the brand
            // colour.
            if (UiOpt("TALROLOR_UI_A_HINT"))
            {
                recogHint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
                recogHint.FontSize = 11.5;
                recogHint.TextWrapping = TextWrapping.NoWrap;
                recogHint.TextTrimming = TextTrimming.CharacterEllipsis;
                recogHint.ToolTip = recogHint.Text;
            }
            else recogHint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Brand");
            // startHintUi keeps a reference to this hint after Build returns.
            startHintUi = recogHint;
            recogStack.Children.Add(recogHint);
            recogCard.Child = recogStack;
            Grid.SetRow(recogCard, 0);
            opFlow.Children.Add(recogCard);

            // ===== 2) 批量识别卡片 =====
            var batchCard = new Border { Padding = new Thickness(12, 8, 12, 8), BorderThickness = new Thickness(0, 0, 0, 1) };
            // TALROLOR_UI_A_BTN 开时卡片背景用 Surface，关时用 Brand50。
            if (UiOpt("TALROLOR_UI_A_BTN"))
            {
                batchCard.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface");
            }
            else batchCard.SetResourceReference(Border.BackgroundProperty, "Talrolor.Brand50");
            // The border brush is Brand100 in both flag states; only the background depends on the
            // flag.
            batchCard.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Brand100");
            var batchStack = new StackPanel();
            var batchRow = new WrapPanel();
            // 批量按钮：
            //   关 = '⛏ 批量识别全部页' + Talrolor.BtnToolbar；
            //   开 = '批量识别全部页' + Talrolor.BtnOutlinePrimary（蓝 outline）。
            batchBtnUi = new Button
            {
                Content = "批量识别全部页",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(12, 6, 12, 6),
                MinHeight = 0,
                Margin = new Thickness(0, 0, 6, 0),
            };
            // The pick-icon label is applied only in the flag-off branch. With the flag on, the
            // plain label from the initializer stays.
            if (UiOpt("TALROLOR_UI_A_BTN"))
            {
                batchBtnUi.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnOutlinePrimary");
                batchBtnUi.MinHeight = 32;
            }
            else
            {
                batchBtnUi.Content = "⛏ 批量识别全部页";
                batchBtnUi.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
                batchBtnUi.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
                batchBtnUi.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
                batchBtnUi.BorderThickness = new Thickness(1);
                batchBtnUi.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            }
            // This is the only handler on the batch button.
            batchBtnUi.Click += (s, e) => StartBatchFlow();

            // 二次生成表格：TALROLOR_UI_A_BTN 开时透明无边框并先禁用。
            regenBtnUi = new Button
            {
                Content = "↻ 二次生成表格",
                FontSize = 12,
                Padding = new Thickness(10, 4, 10, 4),
                MinHeight = 0,
                Margin = new Thickness(0, 0, 6, 0),
            };
            // The regenerate button first receives the same toolbar look as the others. The flag
            // block below then overrides background, border and enabled state.
            regenBtnUi.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            regenBtnUi.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
            regenBtnUi.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            regenBtnUi.BorderThickness = new Thickness(1);
            regenBtnUi.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            // With the flag on, the button starts disabled, so something outside Build must enable
            // it before Regenerate can be reached by a click. With the flag off, it is enabled
            // from the start.
            if (UiOpt("TALROLOR_UI_A_BTN"))
            {
                regenBtnUi.Background = Brushes.Transparent;
                regenBtnUi.BorderThickness = new Thickness(0);
                regenBtnUi.MinHeight = 28;
                regenBtnUi.IsEnabled = false;
            }
            regenBtnUi.Click += (s, e) => Regenerate();

            // 存模板按钮（放在批量识别旁边）。
            var saveTplBtn = new Button
            {
                Content = "▣ 存模板",
                FontSize = 12,
                Padding = new Thickness(10, 4, 10, 4),
                MinHeight = 0,
                Margin = new Thickness(0, 0, 6, 0),
            };
            // The template button gets the same toolbar style as the other secondary buttons.
            saveTplBtn.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            saveTplBtn.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
            saveTplBtn.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            saveTplBtn.BorderThickness = new Thickness(1);
            saveTplBtn.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            saveTplBtn.ToolTip = "把当前框选区域+列线存成模板，下次同类图纸一键套用（存本机，不上传）";
            // The click handler is attached whether or not the button is shown, so showing it
            // later needs only a Children.Add.
            saveTplBtn.Click += (s, e) => SaveTplFlow();
            // The template button is created in every case but added to the row only when
            // TALROLOR_UI_TPLBTN is off.
            if (!UiOpt("TALROLOR_UI_TPLBTN"))
                batchRow.Children.Add(saveTplBtn);   // TALROLOR_UI_TPLBTN 开时隐藏
            // 按钮组顺序：[▣ 存模板] [批量识别全部页] [二次生成表格]
            batchRow.Children.Add(batchBtnUi);
            // WrapPanel keeps insertion order, so when the template button is hidden the row
            // simply starts with the batch button.
            batchRow.Children.Add(regenBtnUi);
            batchStack.Children.Add(batchRow);

            // 模板下拉框：启动时枚举已有模板
            var tplRow = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // tplCombo is shared with ApplyTpl and the tplBusy logic elsewhere in the class.
            tplCombo = new ComboBox
            {
                Width = 150,
                Height = 26,
                FontSize = 11.5,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // Index 0 is a placeholder meaning "no template". The template at list position i
            // therefore sits at combo index i + 1.
            tplCombo.Items.Add("— 套用模板 —");
            // The combo starts on the placeholder. SelectionChanged is attached only after this
            // line, so this initial selection does not fire the handler.
            tplCombo.SelectedIndex = 0;
            tplCombo.SelectionChanged += (s, e) =>
            {
                // While tplBusy is true, every selection change is ignored. Neither ApplyTpl nor
                // the clearing branch runs.
                if (tplBusy) return;
                // The index is shifted back by one. For example, picking the third entry (index 2)
                // calls ApplyTpl(1), the second stored template.
                if (tplCombo.SelectedIndex > 0) ApplyTpl(tplCombo.SelectedIndex - 1);
                else
                {
                    // Going back to the placeholder drops both the column cuts and tplFrameLines
                    // and reports this in the status bar. The previously applied region itself is
                    // not touched here.
                    colCuts.Clear();
                    tplFrameLines = null;
                    status.Text = "已取消套用模板（列线已清空，请重新框选/调线）";
                }
            };
            tplRow.Children.Add(tplCombo);
            // Templates are listed once, at build time, in the order UiPrefs.OcrTemplates returns
            // them. That order must match the order ApplyTpl indexes into.
            foreach (var t in UiPrefs.OcrTemplates())
            {
                object nm;
                // If a template has no "name" key, nm stays null and Convert.ToString gives an
                // empty string. An entry is still added, so the indexes stay aligned.
                t.TryGetValue("name", out nm);
                tplCombo.Items.Add(Convert.ToString(nm));
            }

            // The hint's wording and styling depend on the A_HINT flag, as with the recognize hint
            // above.
            var batchHint = new TextBlock
            {
                Text = "先框选识别一页做模板 → 再点这里批量全部页（自动带页码导出）",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            };
            if (UiOpt("TALROLOR_UI_A_HINT"))
            {
                // With the hint flag on, the text is replaced before the tooltip copies it, so the
                // tooltip shows the flag-on wording.
                batchHint.Text = "先识别一页、调好列线，再点这里批量全部页（自动带页码导出）";
                batchHint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
                batchHint.FontSize = 11.5;
                batchHint.TextWrapping = TextWrapping.NoWrap;
                batchHint.TextTrimming = TextTrimming.CharacterEllipsis;
                batchHint.ToolTip = batchHint.Text;
            }
            else batchHint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Brand");
            // batchHintUi keeps a reference to this hint after Build returns.
            batchHintUi = batchHint;
            batchStack.Children.Add(batchHint);
            batchCard.Child = batchStack;
            Grid.SetRow(batchCard, 1);
            opFlow.Children.Add(batchCard);

            // ===== 3) 进度区（批量运行中才可见）=====
            progressSection = new StackPanel { Margin = new Thickness(12, 6, 12, 8), Visibility = Visibility.Collapsed };
            // progress and progressText are existing fields. Their heights and colours are fixed
            // here, and their values are left to the batch code.
            progress.Height = 10;
            progress.SetResourceReference(Control.BackgroundProperty, "Talrolor.Ink50");
            progress.SetResourceReference(Control.ForegroundProperty, "Talrolor.Brand");
            progressSection.Children.Add(progress);
            progressText.FontSize = 12;
            progressText.Margin = new Thickness(0, 3, 0, 0);
            progressText.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink600");
            progressSection.Children.Add(progressText);
            var batchPauseRow = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // batchPauseBtn is kept as a field. The stop button below is local and is reachable
            // only through its click handler.
            batchPauseBtn = new Button
            {
                Content = "⏸ 暂停",
                FontSize = 12,
                Padding = new Thickness(10, 3, 10, 3),
                MinHeight = 0,
                Margin = new Thickness(0, 0, 6, 0),
            };
            batchPauseBtn.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            batchPauseBtn.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
            batchPauseBtn.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            batchPauseBtn.BorderThickness = new Thickness(1);
            batchPauseBtn.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            // The pause button's click calls ToggleBatchPause.
            batchPauseBtn.Click += (s, e) => ToggleBatchPause();
            batchPauseRow.Children.Add(batchPauseBtn);
            var batchStopBtn = new Button
            {
                Content = "■ 停止",
                FontSize = 12,
                Padding = new Thickness(10, 3, 10, 3),
                MinHeight = 0,
            };
            batchStopBtn.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            batchStopBtn.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
            batchStopBtn.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            batchStopBtn.BorderThickness = new Thickness(1);
            batchStopBtn.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            // The stop button calls RequestCancel.
            batchStopBtn.Click += (s, e) => RequestCancel();
            batchPauseRow.Children.Add(batchStopBtn);
            // batchPauseRowUi is assigned only when this flag is on. In that case the row starts
            // collapsed. With the flag off, the row is visible whenever the progress section is.
            if (UiOpt("TALROLOR_UI_A_BATCH"))
            {
                batchPauseRowUi = batchPauseRow;           // 暂停/停止按钮行先隐藏
                batchPauseRow.Visibility = Visibility.Collapsed;
            }
            progressSection.Children.Add(batchPauseRow);

            Grid.SetRow(progressSection, 2);
            opFlow.Children.Add(progressSection);

            // ===== 4) 异常页面列表 =====
            excSection = new StackPanel { Margin = new Thickness(12, 0, 12, 6), Visibility = Visibility.Collapsed };
            var excTitle = new TextBlock { Text = "异常页（锚定失败/识别失败/低质量页）", FontSize = 11, Margin = new Thickness(0, 2, 0, 2) };
            excTitle.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            excSection.Children.Add(excTitle);
            // reconcileBox is capped at 90 px, so a long exception list cannot push the preview
            // row off the operation zone.
            reconcileBox.MaxHeight = 90;
            excSection.Children.Add(reconcileBox);
            Grid.SetRow(excSection, 3);
            opFlow.Children.Add(excSection);

            // ===== 5) 预览图区（star 行）=====
            //   缩放控件条 = Auto；预览滚动区 = Star
            pvBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed };
            var pvMinus = new Button { Content = "－", Width = 30, Height = 24, FontSize = 12, Padding = new Thickness(0), Margin = new Thickness(0, 0, 4, 0) };
            var pvPlus = new Button { Content = "＋", Width = 30, Height = 24, FontSize = 12, Padding = new Thickness(0), Margin = new Thickness(4, 0, 8, 0) };
            var pvFit = new Button { Content = "适应宽度", Height = 24, FontSize = 11.5, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 8, 0) };
            // All three zoom buttons share the toolbar look in one loop, so changing that look
            // means editing this single block.
            foreach (var cb in new[] { pvMinus, pvPlus, pvFit })
            {
                cb.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
                cb.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
                cb.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
                cb.BorderThickness = new Thickness(1);
                cb.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            }
            pvMinus.ToolTip = "缩小预览"; pvPlus.ToolTip = "放大预览（放大后可上下/左右拖动或滚动查看）"; pvFit.ToolTip = "恢复适应宽度并回到顶部";
            // Each click changes zoom by a fixed step of 0.25 through PvZoomBy; the reset button
            // calls PvZoomReset.
            pvMinus.Click += (s, e) => PvZoomBy(-0.25);
            pvPlus.Click += (s, e) => PvZoomBy(0.25);
            pvFit.Click += (s, e) => PvZoomReset();
            // 缩放滑块：仅 TALROLOR_UI_ZOOMSLIDER 开时创建（40%~600%，默认 100%）。
            Slider pvSliderUiL = null;
            if (UiOpt("TALROLOR_UI_ZOOMSLIDER"))
            {
                // The slider range is 40 to 600 and starts at 100, matching the "100%" text in
                // pvZoomLabel.
                pvSliderUiL = new Slider
                {
                    Width = 110,
                    Minimum = 40,
                    Maximum = 600,
                    Value = 100,
                    TickFrequency = 20,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                pvSliderUiL.ToolTip = "缩放倍率（鼠标滚轮在预览图上滚动=调节此滑块）";
                // Every slider move, including steps of less than one tick, goes through
                // PvSliderChanged.
                pvSliderUiL.ValueChanged += (s, e) => PvSliderChanged();
                pvSliderUi = pvSliderUiL;
            }
            // 缩放% 标签
            pvZoomLabel = new TextBlock { Text = "100%", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            pvZoomLabel.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Brand");
            var pvHint = new TextBlock { Text = "放大后拖动滚动条核对", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            pvHint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
            // The bar order is minus, optional slider, percentage label, plus, fit, hint. The
            // slider slot is skipped when the flag is off.
            pvBar.Children.Add(pvMinus);
            if (pvSliderUiL != null) pvBar.Children.Add(pvSliderUiL);
            pvBar.Children.Add(pvZoomLabel);
            pvBar.Children.Add(pvPlus);
            pvBar.Children.Add(pvFit);
            pvBar.Children.Add(pvHint);
            // 预览图宿主网格：previewImg 与 colCanvas 叠放在同一 Grid 内
            pvHostBorder = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                BorderThickness = new Thickness(1),
                Visibility = Visibility.Collapsed,
                Child = new Grid(),
            };
            pvHostBorder.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface");
            pvHostBorder.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
            // This cast is always non-null, because the Child was set to a new Grid in the
            // initializer just above.
            var pvGridImg = pvHostBorder.Child as Grid;
            // Stretch.Fill makes the image fill exactly the grid cell that colCanvas also covers,
            // so both share the same box.
            previewImg.Stretch = Stretch.Fill;
            pvGridImg.Children.Add(previewImg);
            // Both children sit in the same single cell. colCanvas is added second, so it is drawn
            // over the image and is hit-tested first for mouse input.
            pvGridImg.Children.Add(colCanvas);
            // BindColCanvas runs after colCanvas is placed in the tree.
            BindColCanvas();
            colCanvas.Cursor = Cursors.Cross;

            // The preview scroll viewer has no horizontal bar, a vertical bar only when needed,
            // and a 320-px height cap that the A_PV flag lowers to 240.
            pvScroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 320,
                Visibility = Visibility.Collapsed,
            };
            pvScroll.Content = pvHostBorder;
            // The wheel scrolls by Delta / 3 px and the result is clamped to [0,
            // ScrollableHeight]. For example, at offset 10 with a Delta of +120, 10 − 40 = −30,
            // which clamps to 0.
            pvScroll.PreviewMouseWheel += (s, e) =>
            {
                // 滚轮直接按像素滚动纵向偏移（Delta/3）
                pvScroll.ScrollToVerticalOffset(
                    Math.Max(0, Math.Min(pvScroll.ScrollableHeight,
                        pvScroll.VerticalOffset - e.Delta / 3.0)));
                // Marking the event handled stops the ScrollViewer's own wheel scrolling, so only
                // the step computed above applies.
                e.Handled = true;
            };
            // Every size change of the viewer calls PvRefitAfterResize.
            pvScroll.SizeChanged += (s, e) => PvRefitAfterResize();
            // Middle-button panning is attached with pvScroll as both arguments; the result grid
            // below uses the same call.
            AttachMiddlePan(pvScroll, pvScroll);

            // pvWrap：缩放控件条（Auto）+ 预览滚动区（Star）
            pvWrap = new Grid();
            // The Auto row keeps the zoom bar at its natural height; the star row gives the scroll
            // viewer what remains of row 4.
            pvWrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            pvWrap.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 0 });
            Grid.SetRow(pvBar, 0);
            pvWrap.Children.Add(pvBar);
            Grid.SetRow(pvScroll, 1);
            pvWrap.Children.Add(pvScroll);

            // The whole preview block starts collapsed. With its row at height 0 it takes no space
            // until it is shown.
            pvWrapBorder = new Border
            {
                Padding = new Thickness(12, 8, 12, 8),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Visibility = Visibility.Collapsed,
            };
            pvWrapBorder.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface");
            pvWrapBorder.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink100");
            // TALROLOR_UI_A_PV 开：圆角 8 + 四边 1px 边框 + 外边距 4，预览最大高度降为 240。
            if (UiOpt("TALROLOR_UI_A_PV"))
            {
                // With the A_PV flag, the preview card gets rounded corners, a border on all four
                // sides and a 4-px outer margin.
                pvWrapBorder.SetResourceReference(Border.CornerRadiusProperty, "Talrolor.R8");
                pvWrapBorder.BorderThickness = new Thickness(1);
                pvWrapBorder.Margin = new Thickness(4);
                pvWrapBorder.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
                if (pvScroll != null) pvScroll.MaxHeight = 240;
            }
            pvWrapBorder.Child = pvWrap;

            // Placing the card in row 4, the only star row, means the preview is what shrinks when
            // opZone gets shorter.
            Grid.SetRow(pvWrapBorder, 4);
            opFlow.Children.Add(pvWrapBorder);

            // ===== 6) 列线工具条 =====
            toolRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 2, 12, 2), Visibility = Visibility.Collapsed };
            var clrBtn = new Button { Content = "清空列线", FontSize = 12, Padding = new Thickness(10, 3, 10, 3), MinHeight = 0, Margin = new Thickness(0, 0, 8, 0) };
            clrBtn.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            clrBtn.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
            clrBtn.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            clrBtn.BorderThickness = new Thickness(1);
            clrBtn.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            clrBtn.Click += (s, e) =>
            {
                // Both the cut list and the red lines drawn on the canvas are cleared together.
                colCuts.Clear(); ClearColLines();          // 一并清掉 canvas 上画的红线
                // lastCanvasCutVal is reset to NaN rather than to 0.
                lastCanvasCutVal = double.NaN;
                // Annotations are invalidated only when a view and its Annos exist. Any exception
                // from InvalidateAll is swallowed, so the status message below is still shown.
                if (View != null && View.Annos != null)
                {
                    try { View.Annos.InvalidateAll(); }
                    catch { }
                }
                status.Text = "已清空列线（共 0 条；识别将按整块文本处理）";
            };
            toolRow.Children.Add(clrBtn);
            // 在主画布上画列线
            var armTbl = new Button
            {
                Content = "✏ 主画布画列线",
                FontSize = 12,
                Padding = new Thickness(10, 3, 10, 3),
                MinHeight = 0,
                Margin = new Thickness(0, 0, 8, 0),
            };
            armTbl.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            armTbl.SetResourceReference(Control.ForegroundProperty, "Talrolor.Brand");
            armTbl.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            armTbl.BorderThickness = new Thickness(1);
            armTbl.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Brand200");
            armTbl.ToolTip = null;
            // The draw button only calls ArmCanvasCutLines; drawing on the main canvas is handled
            // there.
            armTbl.Click += (s, e) => ArmCanvasCutLines();
            toolRow.Children.Add(armTbl);
            // IsChecked is set from preferences before the Checked and Unchecked handlers are
            // attached, so loading the saved value does not write it straight back.
            chkForceEngine.IsChecked = AppCore.UiPrefs.OcrForceEngine;
            chkForceEngine.FontSize = 12;
            chkForceEngine.Margin = new Thickness(0, 0, 8, 0);
            chkForceEngine.VerticalAlignment = VerticalAlignment.Center;
            // 勾选状态写入 UiPrefs 并同步到当前 Session
            chkForceEngine.Checked += (s, e) => { AppCore.UiPrefs.SetOcrForceEngine(true); if (Session != null) Session.ForceEngine = true; };
            chkForceEngine.Unchecked += (s, e) => { AppCore.UiPrefs.SetOcrForceEngine(false); if (Session != null) Session.ForceEngine = false; };
            // 数字复检勾选框
            chkDigitRecheck.IsChecked = AppCore.UiPrefs.OcrDigitRecheck;
            chkDigitRecheck.FontSize = 12;
            chkDigitRecheck.VerticalAlignment = VerticalAlignment.Center;
            chkDigitRecheck.Checked += (s, e) => { AppCore.UiPrefs.SetOcrDigitRecheck(true); if (Session != null) Session.DigitRecheck = true; };
            chkDigitRecheck.Unchecked += (s, e) => { AppCore.UiPrefs.SetOcrDigitRecheck(false); if (Session != null) Session.DigitRecheck = false; };
            toolRow.Children.Add(chkForceEngine);
            toolRow.Children.Add(chkDigitRecheck);
            var sepLbl = new TextBlock { Text = "无表格时分隔符", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 4, 0) };
            sepLbl.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            toolRow.Children.Add(sepLbl);
            // The text is loaded from preferences before TextChanged is subscribed. After that,
            // every keystroke is saved as typed, with no length or content check here.
            sepBox = new TextBox { Width = 32, Height = 24, FontSize = 12, Text = AppCore.UiPrefs.OcrSeparator,
                                    VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center };
            sepBox.TextChanged += (s, e) => AppCore.UiPrefs.SetOcrSeparator(sepBox.Text);
            toolRow.Children.Add(sepBox);

            // 🩺 导出诊断日志（TALROLOR_UI_DIAGBTN 开时隐藏）
            var diagBtn = new Button
            {
                Content = "🩺 导出诊断日志",
                FontSize = 12,
                Padding = new Thickness(8, 3, 8, 3),
                MinHeight = 0,
                Margin = new Thickness(10, 0, 0, 0),
            };
            diagBtn.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            diagBtn.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
            diagBtn.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            diagBtn.BorderThickness = new Thickness(1);
            diagBtn.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            // The diagnostics button's click calls DiagLogFlow.
            diagBtn.Click += (s, e) => DiagLogFlow();
            // The same rule applies to the diagnostics button and TALROLOR_UI_DIAGBTN.
            if (!UiOpt("TALROLOR_UI_DIAGBTN"))
                toolRow.Children.Add(diagBtn);
            // Row 5 sits below the star preview row, so this tool row stays pinned under the
            // preview.
            Grid.SetRow(toolRow, 5);
            opFlow.Children.Add(toolRow);

            // ===== 主内容二段：【操作区 / 分隔条 / 结果区】=====
            // ① 分隔条：7px Border，中央一道短横条作拖动把手；按住上下拖动调整两段比例
            splitterBar = new Border
            {
                Height = 7,
                BorderThickness = new Thickness(0, 1, 0, 1),
                Cursor = Cursors.SizeNS,
            };
            splitterBar.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
            splitterBar.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
            var splitHandle = new Border
            {
                Width = 44,
                Height = 3,
                CornerRadius = new CornerRadius(2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            splitHandle.SetResourceReference(Border.BackgroundProperty, "Talrolor.Ink300");
            splitterBar.Child = splitHandle;
            splitterBar.ToolTip = "按住上下拖动：调整上面「操作区」与下面「识别结果区」的高度比例；双击恢复默认（6:4）";
            splitterBar.MouseEnter += (s, e) =>
            {
                // Hovering turns the handle the brand colour. Any failure while setting the
                // resource is ignored.
                try { splitHandle.SetResourceReference(Border.BackgroundProperty, "Talrolor.Brand"); } catch { }
            };
            splitterBar.MouseLeave += (s, e) =>
            {
                try
                {
                    // While a drag is active, leaving the bar keeps the highlight. The
                    // capture-loss handler restores the colour in that case.
                    if (!splitDrag)
                        splitHandle.SetResourceReference(Border.BackgroundProperty, "Talrolor.Ink300");
                }
                catch { }
            };
            splitterBar.MouseLeftButtonDown += (s, e) =>
            {
                // A double-click resets the split to 0.6 and returns before any drag state is set,
                // so no mouse capture is taken.
                if (e.ClickCount == 2)
                {
                    // 双击：复位固定比例 6:4
                    ApplySplit(0.6, false);
                    status.Text = "操作区/结果区已恢复默认比例 6:4";
                    e.Handled = true;
                    return;
                }
                // Dragging cannot start before splitGrid exists and has been laid out with a
                // positive height.
                if (splitGrid == null || splitGrid.ActualHeight <= 0) return;
                splitDrag = true;
                // The track length excludes the splitter row and is at least 1, so the later
                // division cannot be by zero. For example, a 507-px grid with a 7-px splitter row
                // gives 500. A pointer at Y = 300 then gives 300 / 500 = 0.6.
                splitTotal0 = Math.Max(1, splitGrid.ActualHeight - splitterRowH);
                // Capturing the mouse keeps MouseMove events arriving after the pointer leaves the
                // 7-px bar. A failed capture is ignored, and the drag still proceeds.
                try { splitterBar.CaptureMouse(); }
                catch { }
                e.Handled = true;
            };
            splitterBar.MouseMove += (s, e) =>
            {
                // Moves are ignored unless a drag is active and splitTotal0 was set when it began.
                if (!(splitDrag && splitGrid != null) || splitTotal0 <= 0) return;
                var p = e.GetPosition(splitGrid);
                // 比例 = 鼠标纵坐标 / （网格总高 - 分隔条高），经 SplitPctClamp 钳制
                ApplySplit(SplitPctClamp(p.Y / splitTotal0), false);
            };
            // Releasing the button ends the drag and releases capture, which in turn raises
            // LostMouseCapture. By then splitDrag is already false, so that handler returns at
            // once.
            splitterBar.MouseLeftButtonUp += (s, e) =>
            {
                if (!splitDrag) return;
                splitDrag = false;
                try { splitterBar.ReleaseMouseCapture(); }
                catch { }
            };
            // This path ends a drag when capture is lost while splitDrag is still true. It also
            // restores the handle's idle colour.
            splitterBar.LostMouseCapture += (s, e) =>
            {
                if (!splitDrag) return;
                splitDrag = false;
                try { splitHandle.SetResourceReference(Border.BackgroundProperty, "Talrolor.Ink300"); }
                catch { }
            };

            // ② 结果区：顶栏 + 底部 glmStatus/按钮条 + 表格滚动区（填满剩余高度）
            resZone = new DockPanel { LastChildFill = true };

            {
                var boardTopBar = new Border { Padding = new Thickness(10, 4, 10, 4), BorderThickness = new Thickness(0, 0, 0, 1) };
                boardTopBar.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
                boardTopBar.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink100");
                var boardHead = new StackPanel { Orientation = Orientation.Horizontal };
                var boardTitle = new TextBlock
                {
                    Text = "识别结果区",
                    FontWeight = FontWeights.Bold,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                boardTitle.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink800");
                boardHead.Children.Add(boardTitle);
                var boardSub = new TextBlock
                {
                    Text = "识别出的表格显示在这里",
                    FontSize = 12,
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                boardSub.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
                // With the A_INFO flag, the subtitle becomes a three-step usage guide in a
                // smaller, darker style.
                if (UiOpt("TALROLOR_UI_A_INFO"))
                {
                    boardSub.Text = "① 框选图纸上的材料表区域　② 画竖向列线分列　③ 点【开始识别】";
                    boardSub.FontSize = 11.5;
                    boardSub.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
                }
                // resSubUi and resHeadBarUi keep references to the subtitle and header after Build
                // returns.
                resSubUi = boardSub;
                boardHead.Children.Add(boardSub);
                boardTopBar.Child = boardHead;

                resHeadBarUi = boardTopBar;
                DockPanel.SetDock(boardTopBar, Dock.Top);
                resZone.Children.Add(boardTopBar);
            }

            // 结果表格：ScrollViewer 包住 resGrid，任意尺寸下可 H/V 滚动
            resGrid = new Grid { Margin = new Thickness(6, 2, 6, 2) };
            Grid.SetIsSharedSizeScope(resGrid, true);
            // Both scroll bars are automatic, so a table wider or taller than the zone can still
            // be reached.
            resGridScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            resGridScroll.Content = resGrid;
            AttachMiddlePan(resGridScroll, resGridScroll);

            // ③ 底部按钮条（默认 Collapsed）：导出识别表 / 智能复核 / 采纳 / 还原
            resFoot = new Border
            {
                Padding = new Thickness(10, 6, 10, 6),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            resFoot.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
            resFoot.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink100");
            var resFootRow = new WrapPanel();
            var exportBtn = new Button
            {
                Content = "⬇ 导出识别表",
                FontSize = 12,
                Padding = new Thickness(10, 3, 10, 3),
                MinHeight = 0,
                Margin = new Thickness(0, 0, 6, 0),
            };
            exportBtn.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            exportBtn.SetResourceReference(Control.ForegroundProperty, "Talrolor.Brand");
            exportBtn.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            exportBtn.BorderThickness = new Thickness(1);
            exportBtn.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Brand200");
            // The export button's click calls ExportFlow.
            exportBtn.Click += (s, e) => ExportFlow();
            resFootRow.Children.Add(exportBtn);

            // 智能复核按钮：设置项 talrolor_ocr_llm_review=1 时显示，否则 Collapsed
            try { llmReviewOn = new AppCore.SettingsStore(AppCore.ThemeState.SettingsDir()).GetString("talrolor_ocr_llm_review") == "1"; }
            catch { llmReviewOn = false; }
            // llmReviewOn is read once, just above, from the settings store; any exception leaves
            // it false. Only the review button's initial visibility depends on it.
            llmBtn = new Button
            {
                Content = "🤖 智能复核",
                FontSize = 12,
                Padding = new Thickness(10, 3, 10, 3),
                MinHeight = 0,
                Margin = new Thickness(0, 0, 6, 0),
                Visibility = llmReviewOn ? Visibility.Visible : Visibility.Collapsed,
            };
            // The apply and revert buttons always start collapsed, whatever llmReviewOn is.
            llmApplyBtn = new Button
            {
                Content = "✓ 采纳智能复核",
                FontSize = 12,
                Padding = new Thickness(10, 3, 10, 3),
                MinHeight = 0,
                Margin = new Thickness(0, 0, 6, 0),
                Visibility = Visibility.Collapsed,
            };
            llmRevertBtn = new Button
            {
                Content = "↺ 还原智能修改",
                FontSize = 12,
                Padding = new Thickness(10, 3, 10, 3),
                MinHeight = 0,
                Visibility = Visibility.Collapsed,
            };
            // The three review buttons share the brand-coloured toolbar look.
            foreach (var llBtn in new[] { llmBtn, llmApplyBtn, llmRevertBtn })
            {
                llBtn.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
                llBtn.SetResourceReference(Control.ForegroundProperty, "Talrolor.Brand");
                llBtn.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
                llBtn.BorderThickness = new Thickness(1);
                llBtn.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Brand200");
            }
            llmBtn.Click += (s, e) => LlmReviewFlow();
            llmApplyBtn.Click += (s, e) => LlmApply();
            llmRevertBtn.Click += (s, e) => LlmRevert();
            resFootRow.Children.Add(llmBtn);
            resFootRow.Children.Add(llmApplyBtn);
            resFootRow.Children.Add(llmRevertBtn);
            resFoot.Child = resFootRow;

            // dock 顺序：glmStatus → resFoot（均贴底）→ resGridScroll（填满剩余高度）
            glmStatus.FontSize = 10.5;
            // glmStatus is an existing field. It is styled here, docked to the bottom and
            // collapsed.
            glmStatus.Margin = new Thickness(10, 2, 10, 6);
            glmStatus.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
            // glmStatus is added before resFoot, and both dock to the bottom. DockPanel places
            // earlier bottom-docked children nearer the edge, so glmStatus sits below the footer.
            DockPanel.SetDock(glmStatus, Dock.Bottom);
            resZone.Children.Add(glmStatus);
            glmStatus.Visibility = Visibility.Collapsed;

            DockPanel.SetDock(resFoot, Dock.Bottom);
            resZone.Children.Add(resFoot);
            // The scroll viewer is added last and undocked, so it takes all the height left
            // between the header and the bottom parts.
            resZone.Children.Add(resGridScroll);

            // ===== 组装主内容二段：上段操作区 6* / 分隔条 7px / 下段结果区 4* =====
            splitGrid = new Grid();
            // The 6* and 4* rows give the default 6:4 split. The 7-px middle row is excluded from
            // the star share.
            splitGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6, GridUnitType.Star) });
            splitGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(7) });        // 分隔条
            splitGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });

            Grid.SetRow(opZone, 0);
            Grid.SetRow(splitterBar, 1);
            Grid.SetRow(resZone, 2);
            splitGrid.Children.Add(opZone);
            splitGrid.Children.Add(splitterBar);
            splitGrid.Children.Add(resZone);

            // rootGrid has no row definitions, so splitGrid and the resize grip added at the end
            // share one cell, and the grip draws on top.
            rootGrid.Children.Add(splitGrid);
            // Resizes trigger ReflowSplit except during a splitter drag, when the drag handler
            // drives ApplySplit itself.
            rootGrid.SizeChanged += (s, e) => { if (!splitDrag) ReflowSplit(); };
            // ReflowSplit also runs when the panel becomes visible, unless a drag is in progress.
            rootGrid.IsVisibleChanged += (s, e) => { if (rootGrid.IsVisible && !splitDrag) ReflowSplit(); };
            // Showing or hiding the progress or exception sections changes how much height opFlow
            // needs, so ScheduleOpMinH is requested on each change.
            progressSection.IsVisibleChanged += (s, e) => ScheduleOpMinH();
            excSection.IsVisibleChanged += (s, e) => ScheduleOpMinH();

            // 右下角 grip 拉伸手柄：拖动调整宿主浮动面板的大小
            resizeGrip = new Border
            {
                Width = 14, Height = 14,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                BorderThickness = new Thickness(0, 0, 2, 2),
                Cursor = Cursors.SizeNWSE,
                ToolTip = "按住拖动调整面板大小",
                Background = Brushes.Transparent,
            };
            resizeGrip.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink300");
            // When HostFloatBorder returns null, the press is ignored and no drag state is set.
            resizeGrip.MouseLeftButtonDown += (s, e) =>
            {
                var hb = HostFloatBorder();
                if (hb == null) return;
                gripDrag = true;
                // 先把尺寸/位置钉在当前实测值，避免跳变
                AnchorHostLeftTop(hb);
                var win = Window.GetWindow(this);
                // Positions are taken relative to the window when one exists, otherwise relative
                // to this panel. MouseMove uses the same choice, so the deltas stay consistent.
                gripStart = win != null ? e.GetPosition(win) : e.GetPosition(this);
                gripW0 = hb.ActualWidth; gripH0 = hb.ActualHeight;
                gripLeft0 = hb.Margin.Left; gripTop0 = hb.Margin.Top;
                // 放出最大高度：容器可用高度 − 顶边留白
                var fpar = hb.Parent as FrameworkElement;
                if (fpar != null)
                {
                    // An auto (NaN) Height is replaced by the measured height, so later edits
                    // start from a fixed value.
                    if (double.IsNaN(hb.Height)) hb.Height = hb.ActualHeight;
                    // The height cap is the parent's height minus the top margin and an 8-px gap,
                    // but never less than 240. For example, a 900-px parent with top 100 gives
                    // 792. MaxHeight is only ever raised here.
                    double cap = Math.Max(240, fpar.ActualHeight - gripTop0 - 8);
                    if (cap > hb.MaxHeight) hb.MaxHeight = cap;
                }
                try { resizeGrip.CaptureMouse(); } catch { }
                e.Handled = true;
            };
            // Each move recomputes size from the values recorded at mouse-down plus the total
            // pointer offset, not from the previous move.
            resizeGrip.MouseMove += (s, e) =>
            {
                if (!gripDrag) return;
                var hb = HostFloatBorder();
                if (hb == null) return;
                var win = Window.GetWindow(this);
                var p = win != null ? e.GetPosition(win) : e.GetPosition(this);
                double dw = p.X - gripStart.X, dh = p.Y - gripStart.Y;
                // 控制在父容器范围内
                var parent = hb.Parent as FrameworkElement;
                // Without a parent element, both limits become infinite.
                double maxW = parent != null ? parent.ActualWidth : double.PositiveInfinity;
                double maxH = parent != null ? parent.ActualHeight : double.PositiveInfinity;
                double newLeft = GripResizeLeft(gripLeft0, gripW0, dw, maxW);
                // The GripResize helpers turn the recorded start values, the deltas and the limits
                // into the new left, width and height.
                hb.Width = GripResizeW(gripW0, dw, maxW);
                hb.Height = GripResizeH(gripH0, dh, maxH, gripTop0);
                // Only the left and top margins are set; the top stays at the value recorded at
                // mouse-down.
                hb.Margin = new Thickness(newLeft, gripTop0, 0, 0);
            };
            resizeGrip.MouseLeftButtonUp += (s, e) =>
            {
                // gripDrag is cleared on every button release, even if no drag had started.
                gripDrag = false;
                try { resizeGrip.ReleaseMouseCapture(); } catch { }
                try     // 持久化面板宽高 / 位置
                {
                    var hb = HostFloatBorder();
                    // Values are saved only when the host has an explicit positive Width. Height
                    // is saved from ActualHeight, while width comes from the Width property.
                    if (hb != null && !double.IsNaN(hb.Width) && hb.Width > 0)
                    {
                        var ss = new AppCore.SettingsStore(AppCore.ThemeState.SettingsDir());
                        ss.Set("talrolor_ocr_panel_w", hb.Width);
                        ss.Set("talrolor_ocr_panel_h", hb.ActualHeight);
                        ss.Set("talrolor_ocr_panel_left", hb.Margin.Left);
                        ss.Set("talrolor_ocr_panel_top", hb.Margin.Top);
                        // Any exception while saving is swallowed, so a failure leaves the
                        // on-screen size unchanged and stores nothing further.
                        ss.Save();
                    }
                }
                catch { }
            };
            // The grip is added after splitGrid, so it stays above the result zone in the
            // bottom-right corner.
            rootGrid.Children.Add(resizeGrip);
        }
    }
}
