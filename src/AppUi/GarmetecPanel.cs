/*
 * Builds a fixed-size, borderless WPF panel that collects report parameters, loads a list of test
 * packages from an Excel data source, and generates one report per selected package. Every text
 * box is saved through UiPrefs on each edit and read back once at construction, and the
 * loadingParams flag stops that read-back from triggering saves. Loading the list, making a
 * template and generating reports each call GarmetecCore inside Task.Run and report their outcome
 * only through the status line. GenFlow's loop shares the paused and stopped flags with the pause
 * and stop buttons, and it checks them before each package. Public properties and wrappers let a
 * smoke test drive the same paths without clicks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    /// <summary>
    /// 试压包报告工作台（GarmetecPanel）。
    /// 紧凑独立窗口：参数设置（数据源 / 项目名称 / 单元名称 / 总承包商 / 施工承包商 /
    /// 监理单位 / 输出路径）+ 选择试压包（可多选）+ 开始/暂停/停止 + 状态栏。
    /// 「多页面 PDF 提取合并」以试压包子窗口（GarmetecExtractWindow）打开当前挂接的 PDF。
    /// </summary>
    public sealed class GarmetecPanel : DockPanel
    {
        /// <summary>
        /// Passed unchanged to the extract window; nothing else in the panel reads this field.
        /// </summary>
        public KernelTool Tool;
        /// <summary>
        /// Read only by LoadParams, as the output folder when no saved outDir value exists.
        /// </summary>
        public string ExportDir;
        /// <summary>
        /// When set and it returns false, the load, template and generate flows return without
        /// changing the status line; null means there is no gate.
        /// </summary>
        public Func<bool> ReportGate;          // 生成前的会员 / 免费额度门禁
        /// <summary>
        /// When true, GenFlow opens Explorer on the output folder after its loop ends, including
        /// when the run was stopped.
        /// </summary>
        public bool OpenFolderOnDone = true;

        /// <summary>
        /// Read-only; only the file picker, LoadParams or the DataSource property fill it.
        /// </summary>
        readonly TextBox dataBox = new TextBox();
        readonly TextBox projectBox = new TextBox();
        readonly TextBox unitBox = new TextBox();
        readonly TextBox generalBox = new TextBox();
        readonly TextBox constructionBox = new TextBox();
        readonly TextBox supervisorBox = new TextBox();
        readonly TextBox outDirBox = new TextBox();
        /// <summary>
        /// Extended mode gives Ctrl/Shift multi-select; items are the package names as strings,
        /// added by LoadDataFlow.
        /// </summary>
        readonly ListBox pkgList = new ListBox
        {
            SelectionMode = SelectionMode.Extended,
            Height = double.NaN, BorderThickness = new Thickness(1), FontSize = 12
        };
        readonly TextBlock pkgCount = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        readonly TextBlock status = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        readonly Border statusBar = new Border { Padding = new Thickness(10, 4, 10, 4), CornerRadius = new CornerRadius(4) };
        readonly Border headBar = new Border { Padding = new Thickness(16, 14, 10, 10) };
        readonly StackPanel opRow = new StackPanel { Orientation = Orientation.Horizontal };
        Button genBtn, pauseBtn, stopBtn, loadBtn, tplBtn;
        /// <summary>
        /// True while LoadParams fills the boxes, so the TextChanged handlers do not write
        /// half-restored values back to preferences.
        /// </summary>
        bool loadingParams;
        /// <summary>
        /// Set by the pause and stop buttons and polled by GenFlow; the handlers and the awaits all
        /// run on the UI dispatcher, so no locking is used.
        /// </summary>
        bool paused, stopped;

        public GarmetecPanel()
        {
            Build();
            // Window.GetWindow returns a window only once the panel is in the visual tree, so the
            // window chrome is adjusted on Loaded rather than in the constructor.
            Loaded += delegate { AttachHostChrome(); };
        }

        // ───────── 构造 UI ─────────

        static TextBlock SecTitle(string text)
        {
            // Colours use resource references, so a theme swap restyles these controls without
            // rebuilding them.
            var t = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink800");
            return t;
        }

        static TextBlock FieldLabel(string text)
        {
            var t = new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            return t;
        }

        static TextBox Edit(bool readOnly)
        {
            // Read-only boxes get the Surface2 background, which sets them apart from editable
            // ones.
            var e = new TextBox
            {
                FontSize = 12, Height = 30, VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8, 0, 8, 0), IsReadOnly = readOnly,
                BorderThickness = new Thickness(1)
            };
            e.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            if (readOnly) e.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface2");
            else e.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            return e;
        }

        static Button Primary(string text, double h)
        {
            // Callers set the height; the start, pause and stop buttons then raise their own font
            // size after creation.
            var b = new Button { Content = text, Height = h, Padding = new Thickness(10, 0, 10, 0), FontSize = 12, FontWeight = FontWeights.Normal };
            b.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnPrimary");
            return b;
        }

        static Button Quiet(string text, double h)
        {
            // Smaller toolbar-styled button, used for the select-all, invert and clear row.
            var b = new Button { Content = text, Height = h, Padding = new Thickness(10, 0, 10, 0), FontSize = 11.5, BorderThickness = new Thickness(1) };
            b.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            b.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink500");
            b.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            b.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            return b;
        }

        // 标签 + 控件 + 可选行尾操作
        Grid Row(string label, UIElement content, UIElement trailing)
        {
            // Three columns: a fixed 76-unit label, a star column that takes the remaining width
            // for the control, and an auto column that appears only when a trailing button is
            // given.
            var g = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(FieldLabel(label));
            Grid.SetColumn(content, 1); g.Children.Add(content);
            if (trailing != null)
            {
                // The 8-unit left margin separates the trailing button from the control in the
                // middle column.
                if (trailing is FrameworkElement fe) fe.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(trailing, 2); g.Children.Add(trailing);
            }
            return g;
        }

        // 段落式排版：不加色块卡片，章节标题传递区块，右侧可挂附加控件。
        static Border CardHeader(string title, UIElement right, bool multiLine)
        {
            // The right-hand element is docked before the title is added, so with LastChildFill
            // the title takes whatever width remains and wraps inside it.
            var b = new Border { Padding = new Thickness(2, 4, 2, 4) };
            var g = new DockPanel { LastChildFill = true };
            if (right != null) { DockPanel.SetDock(right, Dock.Right); g.Children.Add(right); }
            var t = new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink800");
            g.Children.Add(t);
            b.Child = g;
            return b;
        }

        static Border CardBody(UIElement content)
        {
            // Padding only; no background or border is applied to the body.
            return new Border { Padding = new Thickness(2, 6, 2, 6), Child = content };
        }

        void Build()
        {
            // Children are added in a fixed order: the header docked top, the button bar docked
            // bottom, and the content grid last and undocked, so DockPanel's last-child fill gives
            // the content all the space between them.
            SetResourceReference(Panel.BackgroundProperty, "Talrolor.Surface");

            // ---- 自定义窗口标题栏（窗口 WindowStyle=None） ----
            headBar.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                // DragMove requires the left button to be down, hence the state check; host is
                // null until AttachHostChrome runs, and any exception is swallowed.
                try { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed && host != null) host.DragMove(); }
                catch { }
            };
            var headRow = new DockPanel { LastChildFill = true };
            var btnClose = new Button { Content = "✕", Width = 28, Height = 28, Padding = new Thickness(0), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right, ToolTip = "关闭" };
            btnClose.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            btnClose.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink400");
            // Parameters are saved before the host window closes, so the last edits persist even
            // if a box never lost focus.
            btnClose.Click += delegate { SaveParams(); if (host != null) host.Close(); };
            DockPanel.SetDock(btnClose, Dock.Right);
            headRow.Children.Add(btnClose);
            var titleStack = new StackPanel { Orientation = Orientation.Horizontal };
            titleStack.Children.Add(new TextBlock
            {
                Text = "🧪", FontSize = 17, Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            var headTitle = new TextBlock { Text = "试压包", FontSize = 15, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            headTitle.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink900");
            titleStack.Children.Add(headTitle);
            headRow.Children.Add(titleStack);
            headBar.Child = headRow;
            DockPanel.SetDock(headBar, Dock.Top);
            Children.Add(headBar);

            // ---- 底部 生成栏（不随列表滚动，固定可见） ----
            var bottom = new StackPanel { Margin = new Thickness(18, 6, 18, 14) };

            // 试压报告生成：开始 / 暂停 / 停止
            var genOps = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            genOps.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            genOps.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            genOps.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            // Pressing the start button is the only UI route into GenFlow; GenFlow disables the
            // button for the whole run.
            genBtn = Primary("▶ 开始生成", 40); genBtn.FontSize = 14; genBtn.FontWeight = FontWeights.Bold;
            genBtn.Click += delegate { GenFlow(); };
            genOps.Children.Add(genBtn);
            pauseBtn = Primary("暂停", 40); pauseBtn.FontSize = 14; pauseBtn.FontWeight = FontWeights.Bold;
            // Pause and stop stay disabled until GenFlow starts a run, and its finally block
            // disables them again.
            pauseBtn.IsEnabled = false;
            pauseBtn.Click += delegate { TogglePause(); };
            pauseBtn.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(pauseBtn, 1); genOps.Children.Add(pauseBtn);
            stopBtn = Primary("停止", 40); stopBtn.FontSize = 14; stopBtn.FontWeight = FontWeights.Bold;
            stopBtn.IsEnabled = false;
            stopBtn.Click += delegate { StopFlow(); };
            stopBtn.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(stopBtn, 2); genOps.Children.Add(stopBtn);
            bottom.Children.Add(genOps);

            statusBar.SetResourceReference(Border.BackgroundProperty, "Talrolor.Ink200");
            status.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink700");
            statusBar.Child = status;
            bottom.Children.Add(statusBar);
            DockPanel.SetDock(bottom, Dock.Bottom);
            Children.Add(bottom);

            // ---- 内容区：段落式排版（章节标题传递区块）----
            var content = new Grid { Margin = new Thickness(18, 2, 18, 0) };
            // Rows 0 to 2 hold the parameter section, the package header and the selection
            // buttons. Row 3 stays empty, and the list goes straight into the star-sized row 4.
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 0 参数设置
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 1 选择试压包
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 2 全选操作
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 3
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 4 列表撑满
            Children.Add(content);
            // Running row index for the first three sections; the list is placed at row 4
            // explicitly rather than through this counter.
            int gi = 0;

            // 选择文件按钮
            Button MkPickBtn()
            {
                // Shared factory, so both browse buttons get the same look and minimum width.
                var b = Primary("浏览", 30);
                b.MinWidth = 56;
                return b;
            }
            var pickBtn = MkPickBtn();
            pickBtn.Click += delegate { PickDataSource(); };

            var para = new StackPanel();

            // Read-only so the path can only come from the file dialog, not from typing.
            dataBox.IsReadOnly = true;
            para.Children.Add(Row("数据源", dataBox, pickBtn));
            para.Children.Add(Row("项目名称", projectBox, null));
            para.Children.Add(Row("单元名称", unitBox, null));
            para.Children.Add(Row("总承包商", generalBox, null));
            para.Children.Add(Row("施工承包商", constructionBox, null));
            para.Children.Add(Row("监理单位", supervisorBox, null));
            var outPick = MkPickBtn();
            outPick.Click += delegate { PickOutDir(); };
            outDirBox.IsReadOnly = true;
            para.Children.Add(Row("输出路径", outDirBox, outPick));

            var setGrid = new Grid { Margin = new Thickness(0, 6, 0, 2) };
            setGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            setGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            setGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The three action buttons share equal star columns, so each takes a third of the
            // width.
            loadBtn = Primary("📥 加载数据源", 34);
            loadBtn.FontSize = 11; loadBtn.Padding = new Thickness(6, 0, 6, 0);
            loadBtn.Margin = new Thickness(0, 0, 8, 0);
            loadBtn.Click += delegate { LoadDataFlow(); };
            setGrid.Children.Add(loadBtn);
            tplBtn = Primary("📄 生成数据源模板", 34);
            tplBtn.FontSize = 11; tplBtn.Padding = new Thickness(6, 0, 6, 0);
            tplBtn.Margin = new Thickness(0, 0, 8, 0);
            tplBtn.Click += delegate { MakeTemplateFlow(); };
            Grid.SetColumn(tplBtn, 1); setGrid.Children.Add(tplBtn);
            var extractBtn = Primary("🧩 多页面 PDF 提取合并", 34);
            extractBtn.FontSize = 11; extractBtn.Padding = new Thickness(6, 0, 6, 0);
            extractBtn.Click += delegate { OpenExtractWindow(); };
            Grid.SetColumn(extractBtn, 2); setGrid.Children.Add(extractBtn);
            para.Children.Add(setGrid);

            var paraPanel = new StackPanel();
            paraPanel.Children.Add(CardHeader("参数设置", null, false));
            paraPanel.Children.Add(CardBody(para));
            // GridChild wraps the element and sets the row on the wrapper, so the element's own
            // attached properties are left untouched.
            content.Children.Add(GridChild(paraPanel, gi++));

            // 选择试压包：头部 + 全选操作行
            pkgCount.Text = "共 0 个试压包"; pkgCount.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            content.Children.Add(GridChild(CardHeader("选择试压包（可多选，Ctrl / Shift）", pkgCount, false), gi++));
            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 2, 2, 4) };
            var selAll = Quiet("全选", 26); selAll.Margin = new Thickness(0, 0, 6, 0);
            selAll.Click += delegate { SelectAll(true); };
            var selInv = Quiet("反选", 26); selInv.Margin = new Thickness(0, 0, 6, 0);
            selInv.Click += delegate { SelectInvert(); };
            var selNon = Quiet("清空", 26);
            selNon.Click += delegate { SelectAll(false); };
            btnRow.Children.Add(selAll); btnRow.Children.Add(selInv); btnRow.Children.Add(selNon);
            content.Children.Add(GridChild(btnRow, gi++));
            pkgList.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            pkgList.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
            pkgList.Margin = new Thickness(2, 0, 2, 2);
            pkgList.MinHeight = 110;
            var listBorder = new Border { Child = pkgList };
            // The star-sized row 4 lets the list take the leftover height, while MinHeight 110
            // keeps it usable in a short window.
            content.Children.Add(GridChild(listBorder, 4));

            // 参数变化即存会话
            foreach (var t in new[] { projectBox, unitBox, generalBox, constructionBox, supervisorBox, outDirBox, dataBox })
            {
                // Saving on LostFocus as well catches edits when the panel closes through
                // something other than the close button.
                t.LostFocus += delegate { SaveParams(); };
                // TextChanged saves on every keystroke, so the stored values track the boxes
                // continuously except while LoadParams runs.
                t.TextChanged += delegate { if (!loadingParams) SaveParams(); };
            }
            // LoadParams runs after the handlers are attached, which is why it sets loadingParams
            // to stop each restored value from being saved again mid-load.
            LoadParams();
            status.Text = "就绪，请选择数据源并加载";
        }

        static Grid GridChild(UIElement el, int row)
        {
            var g = new Grid();
            g.Children.Add(el);
            Grid.SetRow(g, row);
            return g;
        }

        // ────────────────────────────
        // 会话持久化（参数）
        // ────────────────────────────

        // 窗口外壳（WindowStyle=None + host 缓存）—— 自绘 headBar 拖动 / 关闭用。
        Window host;

        /// <summary>
        /// Makes the host window borderless and fixed at 460 by 720 so the custom headBar acts as
        /// the title bar; any failure leaves the window unchanged.
        /// </summary>
        void AttachHostChrome()
        {
            try
            {
                // Cached for headBar dragging and the close button; it stays null if the panel is
                // not inside a Window.
                host = Window.GetWindow(this);
                if (host == null) return;
                host.WindowStyle = WindowStyle.None;
                host.ResizeMode = ResizeMode.NoResize;
                host.Width = 460; host.Height = 720;
                host.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
            }
            catch { }
        }

        /// <summary>
        /// Only keys present in the stored dictionary overwrite a box, and stored null values
        /// become empty text. If UiPrefs returns null, the finally block still clears
        /// loadingParams.
        /// </summary>
        void LoadParams()
        {
            try
            {
                loadingParams = true;
                var p = UiPrefs.GarmetecParams();
                if (p == null) return;
                string s;
                if (p.TryGetValue("data", out s)) dataBox.Text = s ?? "";
                if (p.TryGetValue("project", out s)) projectBox.Text = s ?? "";
                if (p.TryGetValue("unit", out s)) unitBox.Text = s ?? "";
                if (p.TryGetValue("general", out s)) generalBox.Text = s ?? "";
                if (p.TryGetValue("construction", out s)) constructionBox.Text = s ?? "";
                if (p.TryGetValue("supervisor", out s)) supervisorBox.Text = s ?? "";
                if (p.TryGetValue("outDir", out s)) outDirBox.Text = s ?? "";
                // 输出路径默认：无保存值则用导出目录
                if (string.IsNullOrEmpty(outDirBox.Text) && !string.IsNullOrEmpty(ExportDir)) outDirBox.Text = ExportDir;
            }
            catch { }
            finally { loadingParams = false; }
        }

        /// <summary>
        /// Writes all seven keys on each call and maps null text to empty strings, so the stored
        /// set always has the same shape; it does nothing while LoadParams runs.
        /// </summary>
        void SaveParams()
        {
            if (loadingParams) return;
            try
            {
                UiPrefs.SetGarmetecParams(new Dictionary<string, string>
                {
                    { "data", dataBox.Text ?? "" },
                    { "project", projectBox.Text ?? "" },
                    { "unit", unitBox.Text ?? "" },
                    { "general", generalBox.Text ?? "" },
                    { "construction", constructionBox.Text ?? "" },
                    { "supervisor", supervisorBox.Text ?? "" },
                    { "outDir", outDirBox.Text ?? "" }
                });
            }
            catch { }
        }

        // ────────────────────────────
        // 数据源（选文件）
        // ────────────────────────────

        void PickDataSource()
        {
            // Restricts picking to .xlsx and .xls files; picking a file only records the path and
            // does not load the package list.
            var dlg = new OpenFileDialog { Filter = "Excel 数据源 (*.xlsx;*.xls)|*.xlsx;*.xls", Title = "选择试压包数据源" };
            // ShowDialog returns a nullable bool, so comparing it with true treats both cancel and
            // null as no choice.
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            {
                dataBox.Text = dlg.FileName;
                SaveParams();
                status.Text = "已选择数据源：" + Path.GetFileName(dlg.FileName) + "（点「加载数据源」读取试压包清单）";
            }
        }

        void PickOutDir()
        {
            // A null or empty result is taken as a cancelled dialog and leaves the box as it was.
            string d = FolderDialog.Pick(Window.GetWindow(this));
            if (!string.IsNullOrEmpty(d)) { outDirBox.Text = d; SaveParams(); status.Text = "输出路径：" + d; }
        }

        // ────────────────────────────
        // 加载数据源：读取数据源，返回 pkgs 清单填充 ListBox
        // ────────────────────────────

        public async void LoadDataFlow()
        {
            // Saves first, so the stored values match what is about to be loaded even if the gate
            // then refuses.
            SaveParams();
            // A path made only of spaces counts as empty, because the check is on the trimmed
            // text.
            if (string.IsNullOrEmpty((dataBox.Text ?? "").Trim()))
            {
                status.Text = "请先选择数据源"; return;
            }
            if (ReportGate != null && !ReportGate()) return;

            string data = dataBox.Text.Trim();
            loadBtn.IsEnabled = false;
            status.Text = "加载数据源…";
            try
            {
                // ListPkgs runs on a thread pool thread; execution resumes on the UI thread after
                // the await, so the list and status can be updated directly.
                var lr = await System.Threading.Tasks.Task.Run(() => GarmetecCore.ListPkgs(data, null));
                // The package names must sit under the key "pkgs" as any IEnumerable; a missing
                // key or a value of another type leaves the list empty.
                var pkgs = lr != null && lr.ContainsKey("pkgs") ? lr["pkgs"] as System.Collections.IEnumerable : null;
                // The old list is cleared whenever a result comes back, so a failed load also
                // empties the list shown before.
                pkgList.Items.Clear();
                if (pkgs != null) foreach (var p in pkgs) pkgList.Items.Add(Convert.ToString(p));
                pkgCount.Text = "共 " + pkgList.Items.Count + " 个试压包";
                // The count is shown either way; the status text depends only on the result's "ok"
                // entry, and otherwise falls back to ReportMessage with a default text.
                if (KernelTool.Truthy(lr, "ok")) status.Text = "已加载 " + pkgList.Items.Count + " 个试压包，请选择后生成";
                else status.Text = "加载数据源失败：" + GarmetecCore.ReportMessage(lr, "读取数据源需要联网（会员功能）");
            }
            catch (Exception ex) { status.Text = "加载数据源失败：" + ex.Message; }
            // Re-enabled after both the success and the exception paths, because the catch handles
            // every exception.
            loadBtn.IsEnabled = true;
        }

        // ────────────────────────────
        // 生成数据源模板（选择目录后生成）
        // ────────────────────────────

        public async void MakeTemplateFlow()
        {
            // The gate is checked before the folder dialog, so a refused user never sees the
            // dialog.
            if (ReportGate != null && !ReportGate()) return;
            string dir = FolderDialog.Pick(Window.GetWindow(this));
            if (string.IsNullOrEmpty(dir)) return;
            tplBtn.IsEnabled = false;
            status.Text = "生成数据源模板…";
            try
            {
                var r = await System.Threading.Tasks.Task.Run(() => GarmetecCore.MakeTemplate(dir, null));
                // Success needs both a true "ok" and a "path" key; for example, ok without a path
                // is still reported as a failure.
                if (KernelTool.Truthy(r, "ok") && r.ContainsKey("path"))
                    status.Text = "✅ 数据源模板已生成：" + KernelTool.Str(r, "path");
                else status.Text = "模板生成失败：" + GarmetecCore.ReportMessage(r, "生成模板需要联网（会员功能）");
            }
            catch (Exception ex) { status.Text = "模板生成失败：" + ex.Message; }
            // The button is re-enabled whether generation succeeded, failed or threw.
            tplBtn.IsEnabled = true;
        }

        // 公开入口：直接把数据源模板生成到指定目录（不弹目录选择，不经门禁）
        public async Task MakeTemplateTo(string dir)
        {
            // Returns a Task so callers can await completion; unlike MakeTemplateFlow it leaves
            // the template button state untouched.
            status.Text = "生成数据源模板…";
            try
            {
                var r = await System.Threading.Tasks.Task.Run(() => GarmetecCore.MakeTemplate(dir, null));
                if (KernelTool.Truthy(r, "ok") && r.ContainsKey("path"))
                    status.Text = "✅ 数据源模板已生成：" + KernelTool.Str(r, "path");
                else status.Text = "模板生成失败：" + GarmetecCore.ReportMessage(r, "生成模板需要联网（会员功能）");
            }
            catch (Exception ex) { status.Text = "模板生成失败：" + ex.Message; }
        }

        // 「多页面 PDF 提取合并」：以 GarmetecExtractWindow(tool, 当前 PDF 路径) 弹出子窗口。
        void OpenExtractWindow()
        {
            try
            {
                // Without an attached PdfTabView the window is opened with a null path; Attach and
                // Detach set and clear the view used here.
                var win = new GarmetecExtractWindow(Tool, view != null ? view.Doc.Path : null)
                {
                    Owner = Window.GetWindow(this)
                };
                // Show rather than ShowDialog, so the panel stays usable while the child window is
                // open; Owner keeps the child above the panel's window.
                ThemeStyler.Apply(win);
                win.Show();
            }
            catch (Exception ex) { status.Text = "试压包打开失败：" + ex.Message; }
        }

        // ────────────────────────────
        // 选择试压包（多选）
        // ────────────────────────────
        void SelectAll(bool on)
        {
            // Selection is cleared first, so SelectAll(false) empties it and SelectAll(true)
            // starts from nothing.
            for (int i = 0; i < pkgList.Items.Count; i++) pkgList.SelectedItems.Clear();
            // Items are added one at a time, which selects every item in the list.
            if (on) { for (int i = 0; i < pkgList.Items.Count; i++) pkgList.SelectedItems.Add(pkgList.Items[i]); }
        }

        void SelectInvert()
        {
            // The current selection is copied into a set before clearing, since clearing empties
            // SelectedItems. For example, with A, B and C shown and B selected, the result is A
            // and C selected.
            var cur = new HashSet<object>(pkgList.SelectedItems.Cast<object>());
            pkgList.SelectedItems.Clear();
            foreach (var it in pkgList.Items) if (!cur.Contains(it)) pkgList.SelectedItems.Add(it);
        }

        // ────────────────────────────
        // 生成试压报告：逐包生成，支持暂停 / 停止
        // ────────────────────────────

        public async void GenFlow()
        {
            // Validation runs in a fixed order (data source, selection, project name, output
            // folder), and only the first missing item is reported.
            SaveParams();
            if (string.IsNullOrEmpty((dataBox.Text ?? "").Trim()))
            {
                status.Text = "请先选择数据源并加载"; return;
            }
            if (pkgList.SelectedItems.Count == 0)
            {
                status.Text = "请至少选择一个试压包"; return;
            }
            if (string.IsNullOrEmpty((projectBox.Text ?? "").Trim()))
            {
                status.Text = "请填写项目名称"; return;
            }
            if (string.IsNullOrEmpty((outDirBox.Text ?? "").Trim()))
            {
                status.Text = "请选择输出路径"; return;
            }
            if (ReportGate != null && !ReportGate()) return;

            // Every input is copied before the loop, so editing the boxes during a run does not
            // change later packages in that run.
            var pkgs = new List<string>();
            foreach (var it in pkgList.SelectedItems) pkgs.Add(Convert.ToString(it));
            string data = dataBox.Text.Trim();
            string project = projectBox.Text.Trim();
            string unit = unitBox.Text.Trim();
            string general = generalBox.Text.Trim();
            string construction = constructionBox.Text.Trim();
            string supervisor = supervisorBox.Text.Trim();
            string outDir = outDirBox.Text.Trim();

            // Run state is reset on each start, so a stop or pause left over from a previous run
            // has no effect.
            genBtn.IsEnabled = false;
            paused = false; stopped = false;
            pauseBtn.IsEnabled = true; pauseBtn.Content = "暂停";
            stopBtn.IsEnabled = true;
            status.Text = "开始生成 " + pkgs.Count + " 个报告…";

            // ok and fail together count the packages finished so far.
            int ok = 0, fail = 0;
            try
            {
                for (int i = 0; i < pkgs.Count; i++)
                {
                    string pkg = pkgs[i];
                    // 暂停（轮询等待）
                    while (paused && !stopped) await Task.Delay(150);
                    // Stop is checked only between packages, so a package already generating
                    // finishes first and is counted.
                    if (stopped) { status.Text = "已停止（成功 " + ok + " 个，失败 " + fail + " 个）"; break; }

                    // The position is ok plus fail plus one; for example, after one success and
                    // one failure out of 5 this shows 3/5.
                    status.Text = "正在生成 " + (ok + fail + 1) + "/" + pkgs.Count + "：" + pkg;
                    // The output path for each package comes from GarmetecCore.ReportOut, built
                    // from the folder and the package name.
                    string outPath = GarmetecCore.ReportOut(outDir, pkg);
                    try
                    {
                        // A failed or throwing package is counted and shown, and the loop moves on
                        // to the next package; the next progress message then replaces that error
                        // text.
                        var r = await System.Threading.Tasks.Task.Run(() => GarmetecCore.Report(data, pkg, outPath, project, unit, general, construction, supervisor, null));
                        if (KernelTool.Truthy(r, "ok")) ok++;
                        else { fail++; status.Text = "❌ " + pkg + " 失败：" + GarmetecCore.ReportMessage(r, "试压包生成需要联网（会员功能）"); }
                    }
                    catch (Exception ex) { fail++; status.Text = "❌ " + pkg + " 异常：" + ex.Message; }
                }
                // The summary is written only when the run was not stopped, since the stop branch
                // has already written its own; for example, 4 successes and 1 failure show both
                // counts.
                if (!stopped) status.Text = "✅ 报告完成：成功 " + ok + " 个" + (fail > 0 ? "，失败 " + fail + " 个" : "");
                // 完成后打开输出文件夹
                try { if (OpenFolderOnDone) System.Diagnostics.Process.Start("explorer.exe", "\"" + outDir + "\""); }
                catch { }
            }
            finally
            {
                // The finally block restores the buttons even if an exception escapes the loop.
                genBtn.IsEnabled = true;
                pauseBtn.IsEnabled = false;
                stopBtn.IsEnabled = false;
            }
        }

        /// <summary>
        /// The buttons are enabled only while GenFlow runs; a pause pressed mid-package takes
        /// effect before the next package starts.
        /// </summary>
        void TogglePause()
        {
            paused = !paused;
            pauseBtn.Content = paused ? "继续" : "暂停";
            status.Text = paused ? "已暂停…" : "继续生成…";
        }

        void StopFlow()
        {
            // Clearing paused lets a paused loop leave its wait at once and reach the stop check.
            stopped = true; paused = false;
            status.Text = "正在停止…";
        }

        // ────────────────────────────
        // 冒烟测试入口：
        // 验证试压包工作台（GenFlow / TogglePause / StopFlow / SelectAll）。
        // ────────────────────────────
        public string DataSource { get { return dataBox.Text; } set { dataBox.Text = value ?? ""; } }
        /// <summary>
        /// Setting these properties fires TextChanged, which also saves the new values to
        /// preferences.
        /// </summary>
        public string ProjectName { get { return projectBox.Text; } set { projectBox.Text = value ?? ""; } }
        public string OutputDir { get { return outDirBox.Text; } set { outDirBox.Text = value ?? ""; } }
        public int PkgCount { get { return pkgList.Items.Count; } }
        public string StatusText { get { return status.Text; } }
        /// <summary>
        /// Returns false when the list is empty, since nothing can then be selected.
        /// </summary>
        public bool SelectAllPkgs() { SelectAll(true); return pkgList.SelectedItems.Count > 0; }
        public void TogglePauseForSmoke() { TogglePause(); }
        public void StopForSmoke() { StopFlow(); }
        /// <summary>
        /// Supplies the PDF path for the extract window; it stays null until Attach is called.
        /// </summary>
        PdfTabView view;
        public void Attach(PdfTabView v) { view = v; }
        public void Detach() { view = null; }
    }
}
