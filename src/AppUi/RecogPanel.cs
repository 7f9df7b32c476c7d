/*
 * Holds the state for boxing a region on a PDF page and handing it to recognition. Attach always
 * calls Detach first, then builds a fresh RecognitionSession and subscribes to the view's
 * annotation events. OnCropRect turns each dragged box into page points and stores it with its
 * page in cropRectPt and cropPage. It also clears column cuts and the old preview, raises
 * CropChanged, and can queue an auto run. The constructor points GlmChain.EngineRowsProvider at
 * Session.RecognizePage, reading Session at call time, so after Detach the chain gets no engine
 * rows. ResetForFileSwitch clears state taken from the current file but keeps user inputs such as
 * the page range and thread count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
namespace TelsaTro.AppUi
{
    /// <summary>智能识别面板：框选区域 → 引擎(MatOCR) → 与下载全表的补充字段合并。</summary>
    public sealed partial class RecogPanel : DockPanel
    { 
        /// <summary>
        /// A feature switch is on unless its variable is "0"; setting TALROLOR_UI_OPT to "0" turns all
        /// of them off. If the variable is unset, the switch is on.
        /// </summary>
        internal static bool UiOpt(string key)
        {
            if (System.Environment.GetEnvironmentVariable("TALROLOR_UI_OPT")=="0") return false;
            // The match is exact, so values like "false" or " 0" still leave the switch on.
            return System.Environment.GetEnvironmentVariable(key) != "0";
        }
        /// <summary>
        /// Win32 call that fills a WinRect with a window's screen bounds and returns false on
        /// failure.
        /// </summary>
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out WinRect lpRect);
        public IMatOcrClient Ocr;
        public IPdfAnnotClient Annot;
        public Dictionary<string, object> Dict;
        public string WsRoot;
        public string ExportDir;
        private PdfTabView view;
        public RecognitionSession Session;
        /// <summary>
        /// Created at field initialisation, so the constructor can hand it to GlmChain before
        /// anything else runs.
        /// </summary>
        public GllmClient Gllm = new GllmClient();
        public readonly GlmChain GlmChain;
        public Func<Dictionary<int, string>> BookmarkLabelsOf;
        // ── 左侧操作区控件 ──
        private readonly TextBox tPages = new TextBox { Width = 100, Text = "1-8", Margin = new Thickness(2, 1, 2, 1) };
        private readonly TextBox tConcurrency = new TextBox { Width = 36, Text = "4", Margin = new Thickness(2, 1, 2, 1) };
        private readonly CheckBox chkForceEngine = new CheckBox { Content = "强制引擎识别", ToolTip = "扫描件的文字层可能残缺（部分没识别全）——勾选后跳过矢量直提，一律用引擎按图识别" };
        private readonly CheckBox chkDigitRecheck = new CheckBox { Content = "数字列复检", ToolTip = "对序号/数量/规格/压力/温度等数字列的空格与低置信格做专项复检；关闭=结果表无复核列" };
        private readonly ProgressBar progress = new ProgressBar { Height = 14, Minimum = 0, Maximum = 100 };
        private readonly TextBlock progressText = new TextBlock { FontSize = 11 };
        private readonly ListBox reconcileBox = new ListBox { FontSize = 11, MaxHeight = 120 };
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        private readonly TextBlock glmStatus = new TextBlock { FontSize = 11, Margin = new Thickness(0, 2, 0, 0) };
        private Grid resGrid;
        private ScrollViewer resGridScroll;
        private List<string[]> tableModel;
        private List<CellMark> tableModelMarks;
        private bool tableModelHasHeader;
        private bool tableModelIsBatch;
        private int tableModelPage;
        private string tableModelHeaderNote = "";
        private List<int> lastBatchFlagged = new List<int>();
        private Dictionary<int, string> lastBatchFlagReasons = new Dictionary<int, string>();
        private string singleHardFlag = "";
        private bool glmBusy;
        /// <summary>
        /// Marked volatile so that a write on one thread is seen by reads on other threads without
        /// a lock.
        /// </summary>
        private volatile bool quotaStop;
        // 顶部「开始识别」按钮 + 运行提示
        private Button startBtn, batchBtnUi;
        private Button regenBtnUi;
        private TextBlock startHintUi, batchHintUi;
        private Panel batchPauseRowUi;
        private readonly List<RecogPanel.RowRef> modelRowRefs = new List<RecogPanel.RowRef>();
        private readonly List<CellMark> llmMarks = new List<CellMark>();
        private readonly Dictionary<string, string> llmOriginals = new Dictionary<string, string>();
        /// <summary>
        /// NaN means no previous canvas cut. Every reset path clears it together with
        /// lastCanvasCutPage.
        /// </summary>
        private double lastCanvasCutVal = double.NaN;
        private int lastCanvasCutPage = 0;
        private TextBlock resSubUi;
        private Slider pvSliderUi;
        private bool pvSliderBusy, pvSliderPending;
        private readonly Image previewImg = new Image();
        private readonly Canvas colCanvas = new Canvas { Background = Brushes.Transparent };
        private readonly List<double> colCuts = new List<double>();
        private readonly List<Line> colLineEls = new List<Line>();
        public Action<bool> ResultsChanged;
        private bool ocrBusy;
        private DateTime ocrBusyT0;
        private DispatcherTimer ocrBusyTimer;
        private string ocrBusyLabel = "识别中";
        // 面板分区
        private StackPanel progressSection, toolRow, excSection;
        private Border resFoot;
        private ComboBox tplCombo;
        private TextBox sepBox;
        // 缩略条 = 矢量缩略图 + 叠加列格线（共享坐标），统一做缩放/平移容器
        private WrapPanel pvBar;
        private Border pvWrapBorder;
        private Grid pvWrap;
        private ScrollViewer pvScroll;
        private TextBlock pvZoomLabel;
        private Border resizeGrip;
        private bool gripDrag;
        private Point gripStart;
        private double gripW0, gripH0;
        private double gripLeft0, gripTop0;
        private double pvZoom = 1.0;
        private double basePvW;    // 放大镜开启时缩略条的「原始」尺寸——缩放/微调按钮
        private double basePvH;    // 始终以它为基准计算（只改尺寸、不改倍数）
        private double pvNatW, pvNatH; // 视口 AUTO（放大镜重开）归一用的 W=100% 自然尺寸
        private bool pvLayOutBusy;
        private bool pvPanning;
        private bool pvPanMoved;
        private Point pvPanStart;
        private double pvPanH0, pvPanV0;
        // 左右分区（可拖拽分割器）
        private Border splitterBar;
        private DockPanel opZone, resZone;
        private Grid splitGrid;
        private Border opHeadBarUi, resHeadBarUi;
        private Grid opFlow;        // 操作区主纵向栏（包 ScrollViewer，给「登」补遗而非「登空间」）
        private bool splitDrag;
        private double splitPct = 0.6;
        private double splitterRowH = 7;
        private double splitTotal0;
        private bool splitApplied;
        private bool splitCompact;
        // 框选矩形 + 图框模板状态
        private double[] cropRectPt;
        private int cropPage;
        private bool tplBusy;
        private Dictionary<string, object> tplFrameLines;
        private int tplPageW, tplPageH;
        private BatchReport lastBatch;
        /// <summary>
        /// Created lazily in Sync only while null, so repeated Attach calls keep the same source.
        /// </summary>
        private CancellationTokenSource cts;
        private string lastPreviewB64;
        private double[] lastPreviewRect;
        private DispatcherTimer autoRunTimer;
        private bool batchPaused;
        private ManualResetEventSlim batchGate;
        private int blankSkips;
        private int flaggedPages;
        private bool lastBatchRawGlm;
        private bool tableModelRawGlm;
        private const string KOcrSplit = "talrolor_ocr_split";
        private bool llmReviewOn;
        private bool llmBusy;
        private Button llmBtn, llmApplyBtn, llmRevertBtn;
        private DispatcherTimer bgConvertTimer;
        private int bgConvertSeq;
        private CancellationTokenSource bgConvertCts;
        private bool bgConvertRunning;
        // ── 「登」独立出窗 ──
        private Window tearWindow;
        private bool tornOut;
        private Point tearStartScreen;
        private bool tearDragging;
        private bool tearHooked;
        private Button batchPauseBtn;
        private GlmChainResult lastGlm;
        private bool batchBusy;
        private bool singleRecognized;
        private bool lastWasBatch;
        private int lastBatchCanceled;
        private bool noCutHintShown;
        private Border pvHostBorder; // 登本体借来预览向导的实心盒
        /// <summary>
        /// -1 is the empty value; ResetForFileSwitch puts it back along with previewRect and the
        /// cached preview data.
        /// </summary>
        private int previewPage = -1;
        private double previewW, previewH;
        private double[] previewRect;
        private int dragCutIdx = -1;
        private double dragCutX0, dragCutOrig;
        public event Action<double[]> CropChanged;
        public RecogPanel()
        {
            // Chain log messages go into PerfTiming with a "[cld] " prefix.
            GlmChain = new GlmChain(Gllm) { Log = m => PerfTiming.Mark("[cld] " + m) };
            // Returns null when there is no session, view or document, when recognition is not Ok,
            // when it gives no raw rows, or when it throws. Callers therefore see null as the
            // single "no engine rows" answer.
            GlmChain.EngineRowsProvider = (pg, rc, cuts) =>
            {
                try
                {
                    if (Session == null || View == null || View.Doc == null) return null;
                    PageOcrResult r = Session.RecognizePage(View.Doc.Path, pg, rc, cuts);
                    return r != null && r.Ok && r.RawRows != null && r.RawRows.Count > 0 ? r.RawRows : null;
                }
                catch { return null; }
            };
            // Builds the controls inside the constructor, so the readonly control fields already
            // exist when Build runs.
            Build();
            // EnsureTearHook runs here on Loaded as well as in Attach. Any exception is swallowed
            // so loading goes on.
            Loaded += delegate(object s, RoutedEventArgs e)
            {
                try { EnsureTearHook(); } catch { }
            };
        }

        public void Attach(PdfTabView v)
        {
            // Unsubscribes the previous view first, so calling Attach again, or with another view,
            // never registers the handlers twice.
            Detach();
            // A null Dict becomes an empty dictionary for the session; Ocr is passed through as it
            // is.
            view = v; Session = new RecognitionSession(Ocr, Dict ?? new Dictionary<string, object>());
            ResetForFileSwitch();
            if (view != null)
            {
                view.Annos.CropRectSelected += OnCropRect;
                view.Annos.CutLineDrawn += OnCanvasCutLineDrawn;
                view.Annos.CutLineMoved += OnCanvasCutLineMoved;
                // CutLineProvider is a single delegate slot rather than an event. Detach clears it
                // only while it still points at this panel's method.
                view.Annos.CutLineProvider = CanvasCutLinesOfPage;
            }
            singleRecognized = false;
            lastBatch = null;
            EnsureTearHook();
            // 读盘回放：登面板开启时把「落成品」保存的分离坐标 + 尺寸应用回面板
            try { Dispatcher.BeginInvoke(new Action(delegate { try { ApplySavedPanelSize(); } catch { } }), System.Windows.Threading.DispatcherPriority.Loaded); } catch { }
            // Runs last, so the page range shows the page count of the newly attached document.
            Sync();
        }
        /// <summary>
        /// Missing or unparsable settings leave the out value at 0. That fails the width and height
        /// thresholds, so those keep their current size. A 0 left still passes l &gt;= 0 and puts
        /// the border at the host's top-left. Example: w="640" sets a width of 640, while w="180"
        /// is ignored.
        /// </summary>
        private void ApplySavedPanelSize()
        {
            try
            {
                Border hb = HostFloatBorder();
                if (hb == null) return;
                SettingsStore ss = new SettingsStore(ThemeState.SettingsDir());
                double w, h, l, t;
                double.TryParse(ss.GetString("talrolor_ocr_panel_w"), out w);
                double.TryParse(ss.GetString("talrolor_ocr_panel_h"), out h);
                double.TryParse(ss.GetString("talrolor_ocr_panel_left"), out l);
                double.TryParse(ss.GetString("talrolor_ocr_panel_top"), out t);  // NaN-safe（NaN≥0 为 false）
                if (w > 200) hb.Width = w;
                // MaxHeight is raised to at least the saved height so the restored height is not
                // clamped.
                if (h > 150) { hb.Height = h; hb.MaxHeight = Math.Max(hb.MaxHeight, h); }
                // A top that is NaN or negative becomes 0, so the border never sits above its
                // host.
                if (l >= 0) hb.Margin = new Thickness(l, Math.Max(0, double.IsNaN(t) ? 0 : t), 0, 0);
            }
            catch { }
        }
        /// <summary>
        /// 切换当前打开的文件（CXZ 小红点 / 工具条文件下拉 / 新开文件）时调：旧文件的识别
        /// 表格模型/辅表/报告/框选/缩略条/触发器 冻在那儿会串台（显示旧文件 + 污染导出回退）。
        /// 这里把「当前文件派生状态」清空成空态；用户参数（识别页数/线程/去重/来源开关）保留。
        /// </summary>
        private void ResetForFileSwitch()
        {
            // 结果表格模型（右侧预览/导出的来源）：先解绑旧 DataGrid
            try { ClearTableModel(); } catch { }
            // 框选 + 缩略条（内部按页 URL 缓存，已切文件会重渲；这里先隐藏避免旧图闪残）
            try
            {
                if (pvWrapBorder != null) pvWrapBorder.Visibility = Visibility.Collapsed;
                if (pvHostBorder != null) pvHostBorder.Visibility = Visibility.Collapsed;
                if (pvScroll != null) pvScroll.Visibility = Visibility.Collapsed;
                if (pvBar != null) pvBar.Visibility = Visibility.Collapsed;
                if (toolRow != null) toolRow.Visibility = Visibility.Collapsed;
                // 收起底部区（切文件=重新框选 ⇒ 让识别按钮/资源区回顶，不留上次缩略条占出的底部空）
                if (opFlow != null && opFlow.RowDefinitions.Count > 4)
                    opFlow.RowDefinitions[4].MinHeight = 0;
            }
            catch { }
            try { previewImg.Source = null; } catch { }
            pvNatW = 0; pvNatH = 0; pvZoom = 1.0;
            previewPage = -1; previewRect = null; lastPreviewB64 = null; lastPreviewRect = null;
            tplPageW = 0; tplPageH = 0; tplFrameLines = null;
            colCuts.Clear();
            try { ClearColLines(); } catch { }
            lastCanvasCutVal = double.NaN; lastCanvasCutPage = 0;
            lastGlm = null;
        }

        public void Detach()
        {
            if (view != null)
            {
                view.Annos.CropRectSelected -= OnCropRect;
                view.Annos.CutLineDrawn -= OnCanvasCutLineDrawn;
                view.Annos.CutLineMoved -= OnCanvasCutLineMoved;
                // Two delegates for the same method on the same target compare equal, so this
                // clears the slot only if another owner has not replaced it.
                if (view.Annos.CutLineProvider == new Func<int, double[]>(CanvasCutLinesOfPage)) view.Annos.CutLineProvider = null;
                view.Annos.CutLineArmed = false;
            }
            // Dropping the box and its page means no later run reuses a selection made on the
            // detached view.
            view = null; Session = null; cropRectPt = null; cropPage = 0; singleRecognized = false;
        }

        private PdfTabView View { get { return view; } }

        private void OnCropRect(double x0, double y0, double x1, double y1, double lw, double lh)
        {
            // A box is handled only while this panel owns the crop. Ownership is then cleared, so
            // the next box must be claimed again.
            if (View != null && View.Annos != null) { if (View.Annos.CropOwner != this) return; View.Annos.CropOwner = null; }
            // 连续模式下 annos 是「当前视口那一页」的图元画布（带页偏移），归一化要除以**那一页**的尺寸，
            // 否则 y 必错位（用户报的「框选 y 不同/截图只截到一半」）。单页/模型（WPF）路线：PostRequested
            // 那条链路没触发，用 lw==0→整页+lw/lh≤0→m=1 保底兜住（视为内容区=整页）。
            bool isCont = View != null && View.Doc != null && View.Doc.View != null && View.Doc.View.Mode == TelsaTro.AppCore.ViewMode.Continuous;
            double nx, ny, nx1, ny1;
            if (!isCont)
            {
                // 単页 / model（WPF）路线：接入 AnnotOverlay.PostRequested 的 (lw,lh) 后，OnCropRect 两条
                // 路线都会跑（这里 lw 可能是正常视口尺寸）。归一化必须用「那一页自然像素」分母，
                // 否则 pt 取值会放大 dpi 倍（-1=1500 CROP_TOO_SMALL 的根因）。
                double dw0 = 1.0, dh0 = 1.0, lwf = lw > 4 ? lw : 1.0, lhf = lh > 4 ? lh : 1.0;
                try { var pi = View.Doc.PageInfo(View.Doc.View.CurrentPage > 0 ? View.Doc.View.CurrentPage : 1); dw0 = pi.W > 1 ? pi.W : 1.0; dh0 = pi.H > 1 ? pi.H : 1.0; } catch { }
                // Min/max makes the drag direction irrelevant. Only the left and top edges are
                // clamped at 0.
                nx = Math.Max(0, Math.Min(x0, x1)) * dw0 / lwf;
                ny = Math.Max(0, Math.Min(y0, y1)) * dh0 / lhf;
                nx1 = Math.Max(x0, x1) * dw0 / lwf;
                ny1 = Math.Max(y0, y1) * dh0 / lhf;
            }
            else
            {
                // In continuous mode, annotation coordinates are page points times Scale. A
                // missing or non-positive scale counts as 1.
                double dsc = (View != null && View.Session != null && View.Session.Scale > 0) ? View.Session.Scale : 1;
                double qx0 = Math.Max(0, Math.Min(x0, x1)), qx1 = Math.Max(x0, x1);
                double qy0 = Math.Max(0, Math.Min(y0, y1)), qy1 = Math.Max(y0, y1);
                // 源文件是横放图（RotateFlip）时 annos 是**显示坐标系**（=旋转后）：逆变换回文件原坐标（存储规则
                // ＝逻辑层 line==点：横放识别框必须写文件原坐标，否则框位置/宽高/落成品×/拆表坐标全错）
                var rotP = 0;
                // At this point cropPage still holds the previous selection's page, because it is
                // reassigned further down. When it is 0, the viewport page under the annotations
                // is used, or else the current page.
                try { rotP = View.Doc.FileRotOf(cropPage > 0 ? cropPage : (isCont && View.Annos != null && View.Annos.Page > 0 ? View.Annos.Page : View.Doc.View.CurrentPage)); } catch { }
                if (rotP != 0)
                {
                    double pxW, pxH;
                    // For 90 and 270 the displayed width and height are the page's swapped. If
                    // page info fails, the box's far corner stands in for the size.
                    try { var pi0 = View.Doc.PageInfo(isCont && View.Annos != null && View.Annos.Page > 0 ? View.Annos.Page : View.Doc.View.CurrentPage); double fw = pi0.W * dsc, fh = pi0.H * dsc; pxW = (rotP == 90 || rotP == 270) ? fh : fw; pxH = (rotP == 90 || rotP == 270) ? fw : fh; }
                    catch { pxW = qx1; pxH = qy1; }
                    double cgx = pxW / 2.0, cgy = pxH / 2.0;
                    // Undoes the display rotation about the page centre (cgx, cgy) so the box is
                    // stored in the file's own axes, whose centre is (cgy, cgx) for 90/270. For 90,
                    // a display offset (rx, ry) maps back
                    // to (ry, -rx); 270 is the reverse; any other nonzero rotation is handled as
                    // 180, mirroring through the centre. Example: 180 on a 600×400 display maps
                    // (100,50) to (500,350).
                    Func<double, double, double[]> inv = (px, py) => {
                        double rx = px - cgx, ry = py - cgy;
                        if (rotP == 90) return new double[] { cgy + ry, cgx - rx };
                        if (rotP == 270) return new double[] { cgy - ry, cgx + rx };
                        return new double[] { 2 * cgx - px, 2 * cgy - py };
                    };
                    // Both corners are mapped and then re-sorted, because a rotation can turn the
                    // top-left corner into another corner.
                    double[] cCorn = inv(qx0, qy0), cCorn2 = inv(qx1, qy1);
                    qx0 = Math.Min(cCorn[0], cCorn2[0]); qx1 = Math.Max(cCorn[0], cCorn2[0]);
                    qy0 = Math.Min(cCorn[1], cCorn2[1]); qy1 = Math.Max(cCorn[1], cCorn2[1]);
                }
                // Dividing by the scale gives page points. Example: scale 2 and qx0=300 give
                // nx=150.
                nx = qx0 / dsc;
                ny = qy0 / dsc;
                nx1 = qx1 / dsc;
                ny1 = qy1 / dsc;
            }
            // Stored as x, y, width, height in page points. Both the preview and the auto run read
            // this array.
            cropRectPt = new[] { nx, ny, nx1 - nx, ny1 - ny };
            if (GlmChain != null) GlmChain.SkipCacheOnce = true;       // 新框不得命中旧框的引擎行缓存
            try { PerfTiming.Mark("crop-fresh-once"); } catch { }
            // UI 停车计时起点（气泡：H_box→H_result）：框释放 = UI 停车 0。
            try { PerfTiming.Mark("ocr-crop-done"); } catch { }
            // 锁定页：连续模式 = annos 当前视口那一页（鼠标下那一页）；单页/model = CurrentPage
            try { cropPage = (isCont && View.Annos != null && View.Annos.Page > 0) ? View.Annos.Page : (View != null ? View.Doc.View.CurrentPage : 0); } catch { cropPage = 0; }
            try { PerfTiming.Mark("crop-rect rect=" + Math.Round(cropRectPt[0], 1) + "," + Math.Round(cropRectPt[1], 1) + "," + Math.Round(cropRectPt[2], 1) + "," + Math.Round(cropRectPt[3], 1) + " page=" + cropPage); } catch { }
            // Saves the box as fractions of the page size together with the document path.
            // Zero-area boxes and pages with no size are not saved.
            try { if (View != null && ((nx1 - nx) > 0) && ((ny1 - ny) > 0)) { var pi = View.Doc.PageInfo(cropPage > 0 ? cropPage : View.Doc.View.CurrentPage); if (pi.W > 0 && pi.H > 0) UiPrefs.SaveLastBox(nx / pi.W, ny / pi.H, (nx1 - nx) / pi.W, (ny1 - ny) / pi.H, View.Doc.Path); } }
            catch { }
            // 框变=辅表失效（与识别结束 `lastBatch=null; …` 那条线同源收口）：
            // 残留虚线/锁定是静默陷阱——克隆/落盘仍会带着「应已失效」的辅表走，压过非辅表分支。
            colCuts.Clear();
            ClearColLines();
            lastCanvasCutVal = double.NaN; lastCanvasCutPage = 0;          // 改画新框=从上一线起
            // Disarms cut drawing and repaints, so cut lines from the old box disappear from the
            // canvas.
            if (View != null && View.Annos != null) { View.Annos.CutLineArmed = false; try { View.Annos.InvalidateAll(); } catch { } }
            singleRecognized = false;
            if (pvWrapBorder != null) pvWrapBorder.Visibility = Visibility.Collapsed;
            if (opFlow != null && opFlow.RowDefinitions.Count > 4) opFlow.RowDefinitions[4].MinHeight = 0; // 收起底部区（切文件=重新框选）
            if (pvHostBorder != null) pvHostBorder.Visibility = Visibility.Collapsed;
            if (pvScroll != null) pvScroll.Visibility = Visibility.Collapsed;
            if (pvBar != null) pvBar.Visibility = Visibility.Collapsed;
            // Renders the preview for the new box only while a view is attached.
            if (View != null) RenderPreview(OcrPageOf(), cropRectPt);
            // Handlers receive the panel's own array rather than a copy, so changing it changes
            // the stored box.
            if (CropChanged != null) CropChanged(cropRectPt);
            status.Text = "框选：x=" + Math.Round(cropRectPt[0], 1) + " y=" + Math.Round(cropRectPt[1], 1)
                + " w=" + Math.Round(cropRectPt[2], 1) + " h=" + Math.Round(cropRectPt[3], 1);
            // Stopping first restarts the 80 ms debounce on every new box, so only the last box of
            // a quick series starts recognition.
            if (autoRunTimer != null) autoRunTimer.Stop();
            if (UiPrefs.AutoRun)
            {
                // 框选后防抖 80ms 自动开始识别
                if (autoRunTimer == null)
                {
                    autoRunTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                    // The timer is created once and reused. Each tick stops it, so it fires once
                    // per Start.
                    autoRunTimer.Tick += delegate { autoRunTimer.Stop(); try { StartRecognizeFlow(); } catch { } };
                }
                autoRunTimer.Start();
            }
            if (UiPrefs.AutoZoom) AutoZoomToRegion();
            // 框选后全体 bg：真识别 bbox = 预览源（一次到位）
            ScheduleBgConvert();
        }

        private void Sync()
        {
            status.Text="框选图纸区域开始识别";
            // Created only when missing; an existing source is kept as it is.
            if (cts==null){ cts=new CancellationTokenSource(); }
            // The page range defaults to the whole document, for example "1-12" for a 12-page
            // file. This overwrites any range the user typed before.
            if (View != null) tPages.Text = "1-" + View.Doc.PageCount;
            // An empty thread-count box falls back to 4; any other text, valid or not, is left
            // alone.
            if (string.IsNullOrEmpty(tConcurrency.Text)) tConcurrency.Text="4";
        }
        /// <summary>
        /// Shared factory for the panel's buttons, giving them the same margin and padding.
        /// </summary>
        private static Button Btn(string text)
        {
            return new Button { Content = text, Margin = new Thickness(2,1,2,1), Padding = new Thickness(6,2,6,2) };
        }
        /// <summary>
        /// Bold heading with extra top margin, used to separate groups of controls.
        /// </summary>
        private static TextBlock Section(string title)
        {
            return new TextBlock { Text = title, FontWeight = FontWeights.Bold, Margin = new Thickness(0,6,0,2) };
        }
    }
}
