/*
 * Builds the main window for annotating PDF drawings. The constructor derives a workspace root
 * from the kernel bin directory and locates the kernel tool and qpdf from it. It then initializes
 * theme, license and kernel-hash state, builds the UI, shortcuts, drag-drop and space panning, and
 * starts a 30-second monitor timer. Side panels are created lazily on first access and attached to
 * the active tab, and ShowPanelWindow hosts one panel instance per floating window. PassGate
 * combines the kernel authorization check with the account's feature level before a feature runs,
 * and the membership methods open modal dialogs or refresh the license on a worker thread.
 * DataExtractWindow reads the text layer of a cropped region page by page in the background and
 * filters the lines by conditions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
using Path = System.IO.Path;

namespace TelsaTro.AppUi
{
    // 主窗口：构造与控件字段、侧栏面板的懒创建、功能授权门与会员流程
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Supplies the Core, Ocr and Annot clients and the kernel bin directory; the panels and
        /// the extract window reach this same instance through the host.
        /// </summary>
        private readonly ClientFactory clients;
        /// <summary>
        /// Stays null unless the kernel bin directory is named bin inside a folder named
        /// weld-project; KernelTool.Locate, LocateQpdf and the recognition panel receive it even
        /// when it is null.
        /// </summary>
        private readonly string wsRoot;
        private readonly KernelTool kernelTool;
        private readonly string qpdfPath;
        private readonly AnnoPanel panel;
        private readonly Grid Root = new Grid();
        private readonly TabControl tabs = new TabControl();
        private readonly StatusTextBlock status = new StatusTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        private readonly AnnoListPanel annoList = new AnnoListPanel();
        private readonly Dictionary<string, Action> shortcutActions = new Dictionary<string, Action>();
        private readonly List<AppAnno> annoClipboard = new List<AppAnno>();
        private readonly List<AppAnno> cloneTemplates = new List<AppAnno>();
        // 工具栏控件（布局在 BuildToolbarRow1/2）
        private readonly TextBox pageBox = new TextBox { Width = 42, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0) };
        private readonly TextBlock pageInfo = new TextBlock { Text = "/ 0", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0) };
        private readonly TextBlock zoomLabel = new TextBlock { MinWidth = 40, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private readonly RadioButton rbSingle = new RadioButton { Content = "单页", GroupName = "viewMode", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) };
        private readonly RadioButton rbContinuous = new RadioButton { Content = "连续", GroupName = "viewMode", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        private readonly RadioButton rbSelect = new RadioButton { Content = "选择", GroupName = "tool" };
        private readonly RadioButton rbPlace = new RadioButton { Content = "标注", GroupName = "tool" };
        private readonly Button rotFileL = new Button { Content = "⟲文件", ToolTip = "整个文件逆时针旋转 90°（仅显示）" };
        private readonly Button rotFileR = new Button { Content = "⟳文件", ToolTip = "整个文件顺时针旋转 90°（仅显示）" };
        private readonly Button rotPageL = new Button { Content = "⟲本页", ToolTip = "本页逆时针旋转 90°（仅显示）" };
        private readonly Button rotPageR = new Button { Content = "⟳本页", ToolTip = "本页顺时针旋转 90°（仅显示）" };
        private readonly Button recentBtn = new Button { Content = "最近 ▾", ToolTip = "最近打开的文件" };
        private readonly Button themeBtn = new Button();
        private readonly Button annotateBtn = Btn("✏️ 开始标注");
        private DockPanel bar1, bar2, recogBody;
        private Border recogFloat, recogHead, lineFloat, hintPill, emptyState, bottomStrip, verPillBox, tabBarBox, pathBarBox, sideBox;
        private StackPanel tabChips;
        private TextBlock pathText;
        private TabControl sideTabs;
        private Button sideArrow, addTabBtn;
        private ColumnDefinition panelCol, listCol;
        private GridSplitter listSplitter;
        private LicenseChip licChip;
        private DispatcherTimer hintTimer;
        private int hintMsOverride;
        private double verPillNatW, leaseNatW;
        private bool recogFloatVisible, recogPanelAttached, syncingUi;
        private bool monitorBusy, monitorWarned;
        private DateTime monitorLastRun = DateTime.MinValue;
        private double copySrcW, copySrcH;
        private int copySrcPage;
        /// <summary>
        /// Backing fields for the lazily created panels; each stays null until its property or
        /// Show*Window method first runs.
        /// </summary>
        private RecogPanel recogPanelF;
        private BookmarkPanel bookmarkPanelF;
        private TietuPanel tietuPanelF;
        private GarmetecPanel garmetecPanelF;
        private LedgerPanel ledgerPanelF;
        private ZjPanel zjPanelF;
        /// <summary>最近一次打开失败的原因（成功为空）。</summary>
        public string LastOpenError = "";

        /// <summary>
        /// Builds a ClientFactory from null and delegates to the main constructor.
        /// </summary>
        public MainWindow() : this(new ClientFactory(null)) { }

        public MainWindow(ClientFactory clients)
        {
            this.clients = clients;
            // 内核目录为 <工作区>\weld-project\bin 时，工作区即其上两级
            string bin = clients.KernelBinDir;
            // Example: bin "D:\ws\weld-project\bin\" trims to "D:\ws\weld-project\bin", so project
            // is "D:\ws\weld-project" and the check below sets wsRoot to "D:\ws". A null or empty
            // bin leaves project null, the name check fails, and wsRoot stays null.
            string binDir = (bin ?? "").TrimEnd('\\', '/'), project = binDir.Length > 0 ? Path.GetDirectoryName(binDir) : null;
            if (string.Equals(Path.GetFileName(binDir), "bin", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFileName(project), "weld-project", StringComparison.OrdinalIgnoreCase))
                wsRoot = Path.GetDirectoryName(project);
            kernelTool = KernelTool.Locate(wsRoot);
            qpdfPath = PdfFileOps.LocateQpdf(wsRoot, bin);
            ThemeState.Load();
            // The license center and the hash gate receive the raw bin value, not the derived
            // workspace root.
            LicenseCenter.Init(clients.Core, bin);
            KernelHashGate.Init(bin);
            Title = "TelsaTro 焊口标注 V" + ThemeState.Version;
            Width = 1440; Height = 900; MinWidth = 960; MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The panel receives a delegate rather than the Core value, so it reads clients.Core
            // each time it calls it; its status messages go through SetStatus.
            panel = new AnnoPanel(() => this.clients.Core) { StatusSink = SetStatus, QpdfPath = qpdfPath };
            Content = Root;
            // Subscribed before BuildUi, so status changes raised while the UI is built also reach
            // OnStatusHint.
            status.Changed += OnStatusHint;
            BuildUi();
            BindShortcuts();
            Closing += OnWindowClosing;
            BindDragDrop();
            BindSpacePan();
            // Ticks on the UI thread every 30 seconds for as long as the window lives; the timer
            // is kept only in this local and its Tick handler.
            var monitor = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            monitor.Tick += delegate { MonitorTick(); };
            monitor.Start();
            // Sizing to the work area and the theme styling run last, after every control has been
            // built into the tree.
            ApplyWorkAreaSafeStartupSize();
            SizeChanged += delegate { UpdateToolbarOverflow(); };
            ThemeStyler.Apply(this);
            ApplyThemeChrome(ThemeState.IsDark);
        }

        // ---------------- 面板 ----------------

        /// <summary>标注面板（编号设置/批量/编辑/线型）。</summary>
        public AnnoPanel Panel { get { return panel; } }

        /// <summary>智能识别面板：首次使用时创建并接上当前文档。</summary>
        public RecogPanel RecogPanel
        {
            get
            {
                // The first read creates the panel and attaches it to the active tab if there is
                // one; later reads return the same instance without attaching again.
                if (recogPanelF == null)
                {
                    // Only the loaded dictionary is kept; the path and hash outputs are not used
                    // afterwards.
                    string dictPath, dictSha;
                    recogPanelF = new RecogPanel
                    {
                        Ocr = clients.Ocr, Annot = clients.Annot, WsRoot = wsRoot,
                        Dict = OcrDict.Load(wsRoot, out dictPath, out dictSha),
                        BookmarkLabelsOf = () =>
                        {
                            // Evaluated each time the panel asks, so it follows whichever tab is
                            // active at that moment; with no tab open it returns an empty map.
                            var v = Active();
                            if (v == null) return new Dictionary<int, string>();
                            // The 书签 panel on the same file holds the labels as they are now; the store loses them once a save changes the file.
                            var bp = bookmarkPanelF;
                            if (bp != null && bp.AttachedPath == v.Doc.Path)
                                lock (bp.Session.Sync) return bp.Session.Labels.Where(kv => !string.IsNullOrEmpty(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value);
                            return BookmarkLabelStore.Load(v.Doc.Path);
                        },
                    };
                    PdfTabView a = Active();
                    if (a != null) recogPanelF.Attach(a);
                }
                return recogPanelF;
            }
        }

        public BookmarkPanel BookmarkPanel
        {
            get
            {
                if (bookmarkPanelF == null)
                {
                    // Built with the kernel tool located in the constructor; like RecogPanel, it
                    // is attached only when it is first created.
                    bookmarkPanelF = new BookmarkPanel(kernelTool, clients.Ocr) { Annot = clients.Annot, KernelBinDir = clients.KernelBinDir };
                    PdfTabView a = Active();
                    if (a != null) bookmarkPanelF.Attach(a);
                }
                return bookmarkPanelF;
            }
        }

        /// <summary>
        /// The ?? makes EnsureTietuPanel run only while the field is null, after which its result
        /// is cached; ZjPanel and GarmetecPanel work the same way.
        /// </summary>
        public TietuPanel TietuPanel { get { return tietuPanelF ?? (tietuPanelF = EnsureTietuPanel()); } }

        public ZjPanel ZjPanel { get { return zjPanelF ?? (zjPanelF = EnsureZjPanel()); } }

        public GarmetecPanel GarmetecPanel { get { return garmetecPanelF ?? (garmetecPanelF = EnsureGarmetecPanel()); } }

        // 贴图面板：独立窗（同一实例，关窗即放开以便再开）
        private void ShowTietuWindow()
        {
            TietuPanel p = TietuPanel;
            // The attach action runs only when a new window is opened; if a window is already open
            // it is just activated and keeps its current attachment.
            ShowPanelWindow(p, "贴图", 400, 640, () => { PdfTabView v = Active(); if (v != null) p.Attach(v); });
        }

        // 导出字段面板：独立小窗（同一实例，按需创建）
        private void ShowLedgerWindow()
        {
            LedgerPanel p = ledgerPanelF ?? (ledgerPanelF = EnsureLedgerPanel());
            ShowPanelWindow(p, "导出字段", 360, 560, () => { PdfTabView v = Active(); if (v != null) p.Attach(v); });
        }

        /// <summary>A panel in a window of its own: the one instance, activated when already open, attached on opening and released on close so it opens again.</summary>
        private void ShowPanelWindow(FrameworkElement p, string title, double width, double height, Action attach)
        {
            // A non-null Parent means the panel is already the content of an open window, so that
            // window is brought forward and nothing is attached or created.
            if (p.Parent != null) { Window open = Window.GetWindow(p); if (open != null) open.Activate(); return; }
            attach();
            Window w = new Window { Title = title, Width = width, Height = height, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = p };
            // As a resource reference, the background follows later changes to the
            // Talrolor.WindowBg resource.
            w.SetResourceReference(Control.BackgroundProperty, "Talrolor.WindowBg");
            // Clearing Content detaches the panel from the closed window, so Parent becomes null
            // and the next call can host it again; without this the check above would never open a
            // new window.
            w.Closed += delegate { w.Content = null; };
            ThemeStyler.Apply(w);
            w.Show();
        }

        // ---------------- 授权门 ----------------

        /// <summary>
        /// 功能执行前的授权门：内核授权（AuthGate）与账号等级/功能位（LevelAllows）都须通过；
        /// 不通过时提示原因（需登录则弹登录窗）并返回 false。
        /// </summary>
        private bool PassGate(string feature)
        {
            // A non-null map is treated as a denial, and its lic, body and needLogin entries are
            // read below.
            Dictionary<string, object> deny = AuthGate.Check();
            // The level check runs only when the kernel check passed, so a kernel denial takes
            // precedence. The denial built here asks for login only when no token is held; a
            // logged-in user who lacks the feature gets the notice dialog instead.
            if (deny == null && !LicenseCenter.LevelAllows(feature))
                deny = new Dictionary<string, object> { { "lic", "no-feature" }, { "body", AuthGate.TextOf("no-feature") }, { "needLogin", string.IsNullOrEmpty(LicenseCenter.State.Token) } };
            if (deny == null) return true;
            string body = Convert.ToString(deny["body"]);
            // A logging failure is swallowed so that it cannot prevent the denial from being
            // shown.
            try { SaveLog.Write(new Dictionary<string, object> { { "ev", "gate-deny" }, { "feature", feature }, { "lic", deny["lic"] } }); } catch { }
            SetStatus(body);
            // Denials that need a login open the login window in wx mode with the denial text as
            // the reason; other denials show a modal notice owned by this window.
            if (Convert.ToBoolean(deny["needLogin"])) ShowLogin("", "wx", body);
            else { var d = AuthNoticeDialog.FromGate(deny); d.Owner = this; d.ShowDialog(); }
            return false;
        }

        /// <summary>
        /// Runs the same check as PassGate and returns its result, for callers that branch on it
        /// themselves.
        /// </summary>
        private bool RunGated2(string feature) { return PassGate(feature); }

        /// <summary>
        /// act is never invoked on a denial; the user sees only the gate's message or dialog.
        /// </summary>
        private void RunGated(string feature, Action act) { if (PassGate(feature)) act(); }

        // ---------------- 会员 ----------------

        public void ShowLogin(string phone, string mode) { ShowLogin(phone, mode, null); }

        /// <summary>
        /// phone is not passed to LoginWindow; ShowDialog is modal, so this returns only after the
        /// window closes.
        /// </summary>
        private void ShowLogin(string phone, string mode, string reason)
        {
            var w = new LoginWindow(this, mode, reason);
            w.ShowDialog();
        }

        public void ShowPay() { new PayWindow(this).ShowDialog(); }

        public void ShowRedeem() { new RedeemWindow(this).ShowDialog(); }

        /// <summary>后台刷新会员状态；silent 时不提示结果。</summary>
        public void RefreshLicenseFlow(bool silent)
        {
            // A silent refresh skips both this message and the result message.
            if (!silent) SetStatus("正在刷新会员状态…");
            Task.Run(() =>
            {
                Dictionary<string, object> r;
                // Refresh receives true only for non-silent refreshes. Any exception becomes an
                // ok=false result carrying the exception text, so the UI continuation below always
                // runs.
                try { r = LicenseCenter.Refresh(!silent); } catch (Exception ex) { r = new Dictionary<string, object> { { "ok", false }, { "msg", ex.Message } }; }
                // Success shows the note entry and failure shows the msg entry; if that text is
                // empty, a generic failure message is shown later.
                string text = LicenseCenter.Truthy(r, "ok") ? LicenseCenter.Str(r, "note") : LicenseCenter.Str(r, "msg");
                // The chip is redrawn here on the UI thread: the refresh's own Changed event fired on this worker.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // licChip may still be null if the chip has not been built.
                    if (licChip != null) licChip.Render();
                    if (!silent) SetStatus(string.IsNullOrEmpty(text) ? "刷新失败" : text);
                }));
            });
        }

        public void LogoutFlow()
        {
            // Any answer but OK returns without touching the license state.
            if (MessageBox.Show(this, "确定退出登录？本机授权将解除。", "退出登录", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            var r = LicenseCenter.Logout();
            SetStatus(LicenseCenter.Str(r, "note"));
        }

        // ---------------- 数据提取（文字层） ----------------

        /// <summary>按页码范围取当前文件框选区域的文字层（缓存 → 矢量文字 → 识别），列出区域，聚成行后按条件筛选，可导出 Excel。</summary>
        public class DataExtractWindow : TalrolorToolWindow
        {
            readonly MainWindow host;
            readonly TextBox pagesBox = new TextBox { Text = "全部", Margin = new Thickness(0, 0, 0, 6) };
            readonly TextBox condBox = new TextBox { AcceptsReturn = true, Height = 60, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 6) };
            readonly CheckBox regexBox = new CheckBox { Content = "条件按正则匹配（每行一条，须同时满足）", Margin = new Thickness(0, 0, 0, 6) };
            readonly TextBlock boxNote = new TextBlock { Text = "未框选区域", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            readonly ListBox regionList = new ListBox { FontSize = 12, Height = 110, Margin = new Thickness(0, 0, 0, 6) };
            readonly ListBox results = new ListBox { FontSize = 12 };
            readonly TextBlock note = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            /// <summary>
            /// Last extraction result as [page, text] pairs; Export writes exactly these rows.
            /// </summary>
            readonly List<string[]> rows = new List<string[]>();
            /// <summary>
            /// Crop rectangle in PDF points, rounded to two decimals; it stays null until a crop
            /// arrives, and entries 2 and 3 must be positive for extraction.
            /// </summary>
            double[] boxPt;
            /// <summary>
            /// The tab whose CropRectSelected event this window subscribes to; the handler is
            /// removed when the crop arrives, on a new pick and on close.
            /// </summary>
            PdfTabView boxView;

            public DataExtractWindow(MainWindow host) : base("🔎", "数据提取", "框选区域后按页提取文字层，按条件筛选行（条件留空不提取）", 720, 680)
            {
                this.host = host;
                var body = new DockPanel { Margin = new Thickness(16, 8, 16, 8) };
                var top = new StackPanel();
                var boxRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                var pick = TalrolorCard.SmallButton("框选区域", true);
                pick.Click += (s, e) => PickBox();
                boxRow.Children.Add(pick); boxRow.Children.Add(boxNote);
                top.Children.Add(boxRow);
                top.Children.Add(new TextBlock { Text = "页码（全部 或 1,3-5）：框选区域按同一位置用于每页" });
                top.Children.Add(pagesBox);
                top.Children.Add(new TextBlock { Text = "筛选条件（每行一条，包含即可）" });
                top.Children.Add(condBox);
                top.Children.Add(regexBox);
                var regHead = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var del = TalrolorCard.SmallButton("删除所选区域", false);
                del.Click += (s, e) => RemoveRegion();
                DockPanel.SetDock(del, Dock.Right); regHead.Children.Add(del);
                regHead.Children.Add(new TextBlock { Text = "本文件已存的文字层区域", VerticalAlignment = VerticalAlignment.Center });
                top.Children.Add(regHead);
                top.Children.Add(regionList);
                DockPanel.SetDock(top, Dock.Top); body.Children.Add(top);
                DockPanel.SetDock(note, Dock.Bottom); body.Children.Add(note);
                body.Children.Add(results);
                ContentHost.Children.Add(body);
                FooterButton("提取", true, (s, e) => Extract());
                FooterButton("导出 Excel", false, (s, e) => Export());
                FooterButton("关闭", false, (s, e) => Close());
                // Removing the handler on close stops a later crop on that view from calling into
                // the closed window.
                Closed += (s, e) => { if (boxView != null) boxView.Annos.CropRectSelected -= OnCrop; };
                ShowRegions();
            }

            /// <summary>The view's crop frames the region (as the OCR card and 书签 take theirs).</summary>
            void PickBox()
            {
                PdfTabView v = host.Active();
                if (v == null) { note.Text = "请先打开一个 PDF"; return; }
                // Drops the subscription on a previously picked view first, so only one view can
                // call OnCrop at a time.
                if (boxView != null) boxView.Annos.CropRectSelected -= OnCrop;
                boxView = v;
                v.EnsureAnnoReady();
                // Turns off cut-line mode and arms cropping, so the next drag is taken as a crop.
                // CropOwner marks this window as the crop's owner, which OnCrop checks.
                v.Annos.CutLineArmed = false;
                v.Annos.CropArmed = true;
                v.Annos.CropOwner = this;
                v.Annos.CropRectSelected += OnCrop;
                note.Text = "请在图纸上框选要提取文字的区域";
            }

            void OnCrop(double x0, double y0, double x1, double y1, double lw, double lh)
            {
                // The crop now belongs to another owner, so this window ignores it and stays
                // subscribed.
                if (boxView.Annos.CropOwner != this) return;
                boxView.Annos.CropRectSelected -= OnCrop;
                boxView.Annos.CropOwner = null;
                // Converts the view rectangle to PDF points and rounds each value to two decimals,
                // for example 12.3456 becomes 12.35; the lw and lh arguments are not used.
                boxPt = boxView.Annos.CropRectPt(x0, y0, x1, y1).Select(c => Math.Round(c, 2)).ToArray();
                boxNote.Text = "区域 " + string.Join(", ", boxPt) + "（pt）";
                note.Text = "已框选区域，点「提取」";
            }

            void ShowRegions()
            {
                regionList.Items.Clear();
                PdfTabView v = host.Active();
                if (v == null) return;
                // Lists the regions saved for the active file; Tag keeps each region for
                // RemoveRegion, and a null Rect is shown as empty brackets.
                foreach (TextRegion r in DataExtractCore.Load(v.Doc.Path))
                    regionList.Items.Add(new ListBoxItem { Content = "第 " + r.Page + " 页  [" + string.Join(", ", r.Rect ?? new double[0]) + "]  " + r.Items.Count + " 行", Tag = r });
            }

            void RemoveRegion()
            {
                PdfTabView v = host.Active();
                var it = regionList.SelectedItem as ListBoxItem;
                if (v == null || it == null) return;
                // The bool returned by Remove picks the message; the list is reloaded either way.
                note.Text = DataExtractCore.Remove(v.Doc.Path, (TextRegion)it.Tag) ? "已删除该区域的文字层" : "未删除";
                ShowRegions();
            }

            void Extract()
            {
                PdfTabView v = host.Active();
                if (v == null) { note.Text = "请先打开一个 PDF"; return; }
                // A missing box, or one whose entries 2 or 3 are not positive, is refused as if no
                // crop had been picked.
                if (boxPt == null || boxPt[2] <= 0 || boxPt[3] <= 0) { note.Text = "请先「框选区域」"; return; }
                // Parsed against the document's page count; an empty result counts as invalid
                // input.
                List<int> pages = DataExtractCore.ParsePages(pagesBox.Text, v.Doc.PageCount);
                if (pages.Count == 0) { note.Text = "页码无效"; return; }
                // Conditions are the trimmed, non-blank lines of the box, split on newlines.
                List<string> conds = (condBox.Text ?? "").Split('\n').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
                bool regex = regexBox.IsChecked == true;
                string path = v.Doc.Path;
                // The worker uses values captured here on the UI thread, including its own copy of
                // the box, so a new pick cannot alter the rectangle during a run.
                var box = (double[])boxPt.Clone();
                PdfDocument doc = v.Doc;
                double k = v.Annos.Scale;
                // Each own (non-External) annotation becomes a mask [page, x, y, w, h] in points:
                // the bubble's square of side Size, centred on BubbleX/BubbleY, divided by the
                // view scale k. Example: k=2, BubbleX=100, BubbleY=60, Size=20 gives [page, 45,
                // 25, 10, 10].
                var masks = v.Session.Annos.Where(a => a != null && !a.External).Select(a => new[] { a.Page, (a.BubbleX - a.Size / 2) / k, (a.BubbleY - a.Size / 2) / k, a.Size / k, a.Size / k }).ToList();
                KernelTool tool = host.kernelTool;
                var clients = host.clients;
                bool? gate = null;
                // The recognition route passes the OCR card's gate (asked once, on the window's thread).
                Func<int, double[], List<TextItem>> recognize = (p, r) =>
                {
                    // The gate is asked at most once per extraction, through a blocking Invoke
                    // onto the window's thread because PassGate can show dialogs; the answer is
                    // cached in gate for later pages.
                    if (gate == null) gate = (bool)Dispatcher.Invoke(new Func<bool>(() => host.PassGate("ocr")));
                    // After a denial, recognition returns null for every page.
                    if (gate != true) return null;
                    // Passes only the masks on page p, with the page number removed.
                    var pm = masks.Where(m => m[0] == p).Select(m => new[] { m[1], m[2], m[3], m[4] }).ToList();
                    return TextLayerRun.Recognize(clients.Annot, clients.Ocr, new GllmClient(), path, p, r, pm);
                };
                note.Text = "提取中…";
                Task.Run(() =>
                {
                    var found = new List<string[]>();
                    string err = null;
                    var from = new Dictionary<string, int>();
                    foreach (int page in pages)
                    {
                        string how;
                        // Region returns the page's text region and reports in how which source
                        // served it; recognize is handed over for Region to call when it needs
                        // recognition.
                        TextRegion region = TextLayerRun.Region(tool, path, page, doc.PageInfo(page).H, box, recognize, out how);
                        // Counts pages per source; for example, two pages from one source and one
                        // from another give two entries with counts 2 and 1.
                        from[how] = (from.ContainsKey(how) ? from[how] : 0) + 1;
                        List<string> texts = region.Items.Select(l => l.T).ToList();
                        List<int> hit = DataExtractCore.MatchIndexesEx(texts, conds, regex, out err);
                        // A non-null err stops the loop. Rows found on earlier pages are still
                        // listed, but the note shows only the error.
                        if (err != null) break;
                        foreach (int i in hit) found.Add(new[] { page.ToString(), texts[i] });
                    }
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The UI thread replaces the whole result set, and the region list is
                        // reloaded after every run.
                        rows.Clear(); rows.AddRange(found);
                        results.Items.Clear();
                        foreach (string[] r in rows) results.Items.Add("第 " + r[0] + " 页  " + r[1]);
                        note.Text = err ?? ("共 " + rows.Count + " 行（" + pages.Count + " 页：" + string.Join("，", from.Select(f => f.Key + " " + f.Value)) + "）");
                        ShowRegions();
                    }));
                });
            }

            void Export()
            {
                if (rows.Count == 0) { note.Text = "没有可导出的结果（先提取）"; return; }
                PdfTabView v = host.Active();
                // The default file name is the open file's name plus a fixed suffix, passed
                // through FileNames.Safe with a fixed fallback name.
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel 工作簿 (*.xlsx)|*.xlsx", FileName = FileNames.Safe((v != null ? Path.GetFileNameWithoutExtension(v.Doc.Path) : "数据") + "-数据提取.xlsx", "数据提取.xlsx") };
                if (dlg.ShowDialog(this) != true) return;
                // A header row is written above the extracted rows.
                var all = new List<string[]> { new[] { "页码", "文字" } };
                all.AddRange(rows);
                note.Text = XlsxSimple.Write(dlg.FileName, all, "数据提取") ? "已导出：" + dlg.FileName : "导出失败：" + XlsxSimple.LastError;
            }
        }
    }
}
