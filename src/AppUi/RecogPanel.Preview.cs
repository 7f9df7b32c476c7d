/*
 * Controller half of the OCR panel. It keeps the vertical split between the operation zone and the
 * result zone, saves the split ratio through SettingsStore, and recomputes both rows' minimum
 * heights from measured child sizes. It arms the drag-crop on the main canvas, renders a preview
 * of the cropped region on a background task, and marshals the result back through Dispatcher. It
 * maintains a sorted list of column cuts in crop-relative page points, which can be added from the
 * preview or from the main canvas. Canvas cut lines need a crop, and preview clicks need
 * previewRect and previewW set by ShowPreview. Cloud recognition is guarded by glmBusy and
 * batchBusy so only one run is in flight.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
using WFMessageBox = System.Windows.Forms.MessageBox;
using WFMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WFMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WFDialogResult = System.Windows.Forms.DialogResult;

namespace TelsaTro.AppUi {
// ---------------- OCR panel ----------------
// Thin panel whose drag-crop over the page lives on PdfTabView's annotation layer;
// this panel supplies the controller logic.
public sealed partial class RecogPanel : DockPanel {
    // ---- 竖向分屏 + 工具条/预览容器 ----
    public static double SplitPctClamp(double pct) { return Math.Max(0.15, Math.Min(0.85, pct)); }
    /// <summary>
    /// New panel width for a grip drag: w0 + dw, capped at hostW - 8, but never below 300 even when
    /// the host is narrower. Example: w0=400, dw=50, hostW=420 gives min(450, 412) = 412.
    /// </summary>
    public static double GripResizeW(double w0, double dw, double hostW) { return Math.Max(300, Math.Min(w0 + dw, Math.Max(300, hostW - 8))); }
    /// <summary>
    /// The left edge for a drag of the bottom-right grip: it stays put unless the widened panel's
    /// right edge would pass hostW - 8, in which case the panel moves left by the excess. Below a
    /// width of 300 the old left is returned unchanged. Example: left0=100, w0=400, dw=50, hostW=520 gives nw=450 and
    /// right=min(550, 512)=512, so the new left is 62.
    /// </summary>
    public static double GripResizeLeft(double left0, double w0, double dw, double hostW) { double nw = w0 + dw; if (nw < 300) return left0; double right = Math.Min(left0 + w0 + dw, hostW - 8); return Math.Max(0, right - nw); }
    /// <summary>
    /// Same rule for height, with a floor of 240 and a ceiling of hostH - top - 8. Example: h0=300,
    /// dh=100, hostH=500, top=50 gives min(400, 442) = 400.
    /// </summary>
    public static double GripResizeH(double h0, double dh, double hostH, double top) { return Math.Max(240, Math.Min(h0 + dh, Math.Max(240, hostH - top - 8))); }
    /// <summary>
    /// Decides the first split (saved ratio vs 0.15) and the reserved result-row height (220 vs 42)
    /// in UpdateOpRowMinHeight.
    /// </summary>
    bool HasResults() { return tableModel != null && tableModel.Count > 0; }
    /// <summary>
    /// Falls back to 0.60 when the stored value is missing, fails to parse with invariant culture,
    /// or lies outside 0.15–0.85; settings errors are swallowed, so this never throws.
    /// </summary>
    double LoadSplitPref() {
        double pct = 0.60;
        try {
            var st = new SettingsStore(ThemeState.SettingsDir());
            var v = st.Get(KOcrSplit);
            double d;
            if (v != null && double.TryParse(Convert.ToString(v), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out d) && d >= 0.15 && d <= 0.85) pct = d;
        } catch { }
        return pct;
    }
    /// <summary>
    /// Star weights are pct*100 for row 0 and (1-pct)*100 for row 2, e.g. 0.6 gives 60* / 40*. Row
    /// 1 is the splitter row. The value is persisted rounded to 3 decimals in invariant culture
    /// unless skipPersist is set.
    /// </summary>
    void ApplySplit(double pct, bool skipPersist = false) {
        if (splitGrid == null || opZone == null || resZone == null) return;
        pct = SplitPctClamp(pct);
        splitPct = pct;
        if (!skipPersist) {
            try {
                var st = new SettingsStore(ThemeState.SettingsDir());
                st.Set(KOcrSplit, Math.Round(pct, 3).ToString(System.Globalization.CultureInfo.InvariantCulture));
                st.Save();
            } catch { }
        }
        splitGrid.RowDefinitions[0].Height = new GridLength(pct * 100, GridUnitType.Star);
        splitGrid.RowDefinitions[2].Height = new GridLength((1 - pct) * 100, GridUnitType.Star);
        // Marks the split as set, so ReflowSplit stops forcing its initial ratio.
        splitApplied = true;
    }
    void ReflowSplit() {
        if (splitGrid == null || opZone == null || resZone == null) return;
        // Returning during a splitter drag keeps layout from fighting the user's drag.
        if (splitDrag) return;
        double h = splitGrid.ActualHeight, w = splitGrid.ActualWidth;
        // Compact when the measured height is under 430 or the width under 300; a size of 0 (not
        // yet measured) never counts as compact.
        bool compact = (h > 0 && h < 430) || (w > 0 && w < 300);
        // The splitter row and bar are only touched when compact mode flips, not on every reflow.
        if (compact != splitCompact) {
            splitCompact = compact;
            splitterRowH = compact ? 0 : 7;
            splitGrid.RowDefinitions[1].Height = new GridLength(splitterRowH);
            splitterBar.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        }
        if (!splitApplied) {
            // 初布局：无结果避免把操作区完全挤没（上面板约 15%）
            ApplySplit(HasResults() ? LoadSplitPref() : 0.15, true);
        }
        // Runs on every reflow, so minimum heights track the latest measured sizes.
        UpdateOpRowMinHeight();
    }

    void SplitAutoExpand() {
        if (splitDrag) return; // 拖分割条期间勿抢行高，否则会卡顿/吃鼠标
        // Reapplies the saved ratio without writing it back, so an automatic expand never
        // overwrites the user's stored choice.
        ApplySplit(LoadSplitPref(), true);
        UpdateOpRowMinHeight();
    }

    void ScheduleOpMinH() {
        // Loaded priority runs after measure and arrange, so the ActualHeight values read by
        // UpdateOpRowMinHeight are current.
        try { Dispatcher.BeginInvoke(new Action(() => { try { UpdateOpRowMinHeight(); } catch { } }),
            DispatcherPriority.Loaded); } catch { }
    }

    /// <summary>上方操作区可放完工具条+工具行+全选行。</summary>
    void UpdateOpRowMinHeight() {
        try {
            if (splitGrid == null || splitGrid.RowDefinitions.Count < 3) return;
            var hb = HostFloatBorder();
            if (hb == null) return;
            // Host height comes from explicit Height, then MaxHeight. Failing both, it is 94% of
            // the parent height, capped at parent minus top margin minus 8, floor 240. Example:
            // parent 800, top margin 20 gives min(752, 772) = 752.
            double hostH = !double.IsNaN(hb.Height) ? hb.Height : hb.MaxHeight;
            if (double.IsNaN(hostH) || hostH <= 0) {
                var p = hb.Parent as FrameworkElement;
                if (p != null && p.ActualHeight > 0) hostH = Math.Max(240, Math.Min(p.ActualHeight * 0.94, p.ActualHeight - hb.Margin.Top - 8));
            }
            if (double.IsNaN(hostH) || hostH <= 0) return;

            // host 自身头栏比 opZone 高
            bool hostMeasured = hb.ActualHeight > 100 && ActualHeight > 100;
            // Header overheads are measured once host and panel exceed 100 px; before that, the
            // fixed fallbacks 49 and 47.5 are used. The grid overhead is floored at 24 and the
            // available grid height at 150.
            double hostOver = hostMeasured ? Math.Max(0, hb.ActualHeight - ActualHeight) : 49;
            var grid = splitGrid.Parent as FrameworkElement;
            double gridOver = hostMeasured && grid != null && grid.ActualHeight > 50
                ? Math.Max(24, ActualHeight - grid.ActualHeight) : 47.5;
            double gridAvail = Math.Max(150, hostH - hostOver - gridOver);

            // 下方固定部分：head + 结果行 + resFoot + glmStatus
            double head = resHeadBarUi != null && resHeadBarUi.ActualHeight > 1
                ? resHeadBarUi.ActualHeight : 24;
            // topMin is the bottom zone's fixed content: header, reserved result rows, and footer
            // and status when visible (at least 26 and 14 px).
            double opRowH = HasResults() ? 220 : 42;
            double topMin = head + opRowH + 2
                + (resFoot != null && resFoot.Visibility == Visibility.Visible ? Math.Max(26, resFoot.ActualHeight) : 0)
                + (glmStatus != null && glmStatus.Visibility == Visibility.Visible ? Math.Max(14, glmStatus.ActualHeight) : 0);

            // Sums the visible opFlow children. DesiredSize is used where ActualHeight is not yet
            // measured.
            double tools = 0;
            if (opFlow != null) {
                for (int i = 0; i < opFlow.Children.Count; i++) {
                    if (i == 4) continue; // 第 4 行不计行高
                    if (opFlow.Children[i] is FrameworkElement fe
                        && fe.Visibility == Visibility.Visible)
                        tools += fe.ActualHeight > 1 ? fe.ActualHeight : fe.DesiredSize.Height;
                }
            }
            double splitH = splitterRowH;

            double headBar = opHeadBarUi != null && opHeadBarUi.ActualHeight > 1
                ? opHeadBarUi.ActualHeight : 24;
            bool showPv = pvWrapBorder != null && pvWrapBorder.Visibility == Visibility.Visible;
            // 没预览：上方只按内容高；有预览则仍允许大上方
            double up = Math.Max(120, gridAvail - topMin - splitH);
            // With a preview, the top row may claim all leftover space, and at least tools +
            // header + 120. Without one, it needs only its content height, capped at the leftover.
            // Example: gridAvail 600, topMin 300, splitter 7, tools+header 150 with no preview
            // gives up=293, minA=150, minD=min(300, 473)=300.
            double minA = showPv
                ? Math.Max(up, tools + headBar + 120)
                : Math.Min(tools + headBar, up);
            // The bottom minimum is capped so the top row keeps at least 120 px plus the splitter.
            double minD = Math.Min(topMin, Math.Max(60, gridAvail - 120 - splitH));

            SetRowMinH(0, minA);
            SetRowMinH(2, minD);
        } catch { }
    }

    /// <summary>
    /// Ignores NaN and out-of-range rows, rounds to whole pixels, and writes only when the change
    /// exceeds 1 px, so jitter does not reassign MinHeight.
    /// </summary>
    void SetRowMinH(int row, double v) {
        try {
            if (splitGrid == null || row < 0 || row >= splitGrid.RowDefinitions.Count || double.IsNaN(v)) return;
            v = Math.Max(0d, Math.Round(v));
            var rd = splitGrid.RowDefinitions[row];
            if (Math.Abs(rd.MinHeight - v) > 1) rd.MinHeight = v;
        } catch { }
    }

    /// <summary>
    /// Converts a right-aligned host into a left/top-aligned one with the same on-screen position.
    /// Example: parent width 1000, right margin 10, host width 400 gives a left margin of 590.
    /// </summary>
    void AnchorHostLeftTop(Border hb) {
        try {
            var p = hb.Parent as FrameworkElement;
            if (p == null) return;
            double l = hb.Margin.Left;
            if (hb.HorizontalAlignment == HorizontalAlignment.Right)
                l = p.ActualWidth - hb.Margin.Right - hb.ActualWidth;
            hb.HorizontalAlignment = HorizontalAlignment.Left;
            hb.VerticalAlignment = VerticalAlignment.Top;
            hb.Margin = new Thickness(l, hb.Margin.Top, 0, 0);
        } catch { }
    }

    void ArmCrop() { ArmCropFlow(); }

    // 进入框选：主画布上拖框
    public void ArmCropFlow() {
        if (View == null) { status.Text = "未打开文件"; return; }
        try { View.EnsureAnnoReady(); } catch { }
        View.Annos.CropArmed = true;
        View.Annos.CropOwner = this; // 本卡片布下的框选才归本卡片（书签拾取等别处的框选不接）
        // Crop arming and canvas cut-line arming are exclusive; arming one clears the other.
        View.Annos.CutLineArmed = false;
        View.SetTool(AnnoTool.Select);
        try { TelsaTro.AppCore.PerfTiming.Mark("ocr-arm"); } catch { }
        status.Text = "在图纸上按住鼠标左键拖一个框，框住要读取的文字（Esc 退出）";
    }

    /// <summary>
    /// Returns a copy, or null when there are no cuts; GlmRecognizeAsync forwards this straight to
    /// the cloud chain.
    /// </summary>
    public double[] ColCuts { get { return colCuts.Count > 0 ? colCuts.ToArray() : null; } }
    public string StatusText { get { return status == null ? "" : (status.Text ?? ""); } }
    public bool BatchBusy { get { return batchBusy; } }
    public BatchReport LastBatch { get { return lastBatch; } }
    public bool ProgressVisible { get { return progressSection != null && progressSection.Visibility == Visibility.Visible; } }
    public string ProgressText { get { return progressText == null ? "" : (progressText.Text ?? ""); } }
    /// <summary>
    /// True once ShowPreview has assigned an image source.
    /// </summary>
    public bool PreviewReady { get { return previewImg.Source != null; } }

    /// <summary>测试钩子：用数值给出框选区，与拖框结束同走 OnCropRect；
    /// 坐标为画布像素（原点左上）。</summary>
    public void ApplyCropRect(double x0, double y0, double x1, double y1)
    {
        // Canvas size defaults to 1×1 when the view or annotation layer is unavailable. CropOwner
        // is claimed so OnCropRect treats the rectangle as this panel's, as after arming.
        double onW = 1, onH = 1;
        try { if (View != null && View.Annos != null) { onW = View.Annos.ActualWidth; onH = View.Annos.ActualHeight; View.Annos.CropOwner = this; } }
        catch { }
        OnCropRect(x0, y0, x1, y1, onW, onH);
    }

    /// <summary>测试钩子：按页面 pt 加一条纵分列线。</summary>
    public void AddColCutForSmoke(double cutPt)
    {
        // Rounded to 2 decimals and re-sorted; all lines are then redrawn, so colLineEls stays
        // index-aligned with colCuts.
        colCuts.Add(Math.Round(cutPt, 2));
        colCuts.Sort();
        ClearColLines();
        foreach (var c in colCuts) DrawColLine(c);
    }

    /// <summary>
    /// Scales by crop width in pt (previewRect[2]) over preview width in px. Example: previewW=800,
    /// crop width 400 pt: x=200 px gives 100 pt, and 100 pt maps back to 200 px. Both return 0
    /// before a preview exists.
    /// </summary>
    double CutPtOf(double x) { if (previewRect == null || previewRect.Length < 4 || previewW <= 0) return 0; return Math.Round(x / previewW * previewRect[2], 2); }     // display px -> page pt
    double CutDispOf(double cutPt) { if (previewRect == null || previewRect.Length < 4 || previewRect[2] <= 0) return 0; return cutPt / previewRect[2] * previewW; } // page pt -> display px
    /// <summary>
    /// Returns the index of the first cut within tol display pixels of xDisp, or -1 if none.
    /// </summary>
    int CutAt(double xDisp, double tol) { for (var k = 0; k < colCuts.Count; k++) if (Math.Abs(CutDispOf(colCuts[k]) - xDisp) <= tol) return k; return -1; }
    void ClearColLines() { foreach (var l in colLineEls) if (colCanvas.Children.Contains(l)) colCanvas.Children.Remove(l); colLineEls.Clear(); }
    /// <summary>
    /// Each line spans the full preview height. Lines are appended in colCuts order, which
    /// DrawColLineAt relies on to find a cut's line by index.
    /// </summary>
    void DrawColLine(double cutPt) { var x = CutDispOf(cutPt); var l = new Line { X1 = x, Y1 = 0, X2 = x, Y2 = previewH, Stroke = new SolidColorBrush(Color.FromRgb(220, 38, 38)), StrokeThickness = 2 }; colCanvas.Children.Add(l); colLineEls.Add(l); }
    /// <summary>
    /// Moves only the existing line for one cut, avoiding a full rebuild on every mouse move during
    /// a drag.
    /// </summary>
    void DrawColLineAt(int idx) { if (idx < 0 || idx >= colLineEls.Count) return; colLineEls[idx].X1 = CutDispOf(colCuts[idx]); colLineEls[idx].X2 = CutDispOf(colCuts[idx]); }

    // ---- canvas-drawn cut-lines (page pt, relative to the crop) ----
    void ArmCanvasCutLines() {
        if (View == null || View.Annos == null) { status.Text = "未打开文件"; return; }
        if (cropRectPt == null || cropRectPt.Length < 4) { status.Text = "请先框选识别区域，再点【✏ 主画布画列线】"; Hint("请先框选识别区域，再画列线"); return; }
        var w = View.Annos;
        // Toggles cut-line mode. Turning it off keeps every existing cut, and the status reports
        // the count.
        bool arm = !w.CutLineArmed;
        w.CutLineArmed = arm;
        if (arm) w.CropArmed = false;
        try { View.SetTool(AnnoTool.Select); } catch { }
        w.Cursor = arm ? Cursors.Cross : null;
        if (arm) status.Text = "主画布画列线：在图纸上单击要分列的位置（红色竖线；可按住左右拖动微调；再点本按钮或 Esc 退出）";
        else status.Text = "已退出主画布画列线（列线 " + colCuts.Count + " 条保留）";
        try { w.InvalidateAll(); } catch { }
    }
    // 主画布：当前框选页的列线（x 基 = 框选 ox）
    double[] CanvasCutLinesOfPage(int page)
    {
        try {
            // Cuts are returned only for the crop's page (cropPage, else OcrPageOf), turned into
            // absolute page x by adding the crop origin. Example: crop x=100, cut 50 gives 150.
            if (cropRectPt == null || cropRectPt.Length < 4 || page <= 0) return null;
            int cp = cropPage > 0 ? cropPage : OcrPageOf();
            if (page != cp) return null;
            if (colCuts.Count == 0) return null;
            var arr = new double[colCuts.Count];
            for (int i = 0; i < colCuts.Count; i++) arr[i] = Math.Round(cropRectPt[0] + colCuts[i], 2);
            return arr;
        } catch { return null; }
    }
    void OnCanvasCutLineDrawn(int page, double pageXpt) {
        if (cropRectPt == null || cropRectPt.Length < 4) return;
        int cp = cropPage > 0 ? cropPage : OcrPageOf();
        // A line on another page is rejected only when the crop's page is known (cp > 0).
        if (cp > 0 && page != cp) {status.Text = "列线画在第 " + page + " 页，识别框选在第 " + cp + " 页——请在框选所在页画线"; return;}
        double rel = Math.Round(pageXpt - cropRectPt[0], 2); // page x -> crop-relative x
        // Cuts within 1 pt of either crop edge are refused. Example: crop x=100, width 300: page x
        // 101 gives rel 1, rejected; page x 250 gives rel 150, accepted.
        if (rel <= 1 || rel >= cropRectPt[2] - 1) { status.Text = "列线在框选区域外（x=" + pageXpt.ToString("F1") + "pt 不在框选 " + cropRectPt[0].ToString("F1") + "~" + (cropRectPt[0] + cropRectPt[2]).ToString("F1") + "pt 内），未加入"; return; }
        // Remembering the value and page lets a following drag on the canvas move this same line.
        lastCanvasCutVal = rel; lastCanvasCutPage = page;
        colCuts.Add(rel); colCuts.Sort();
        RefreshColLines();
        try { View.Annos.InvalidateAll(); } catch { }
        status.Text = "已加 1 条列线（主画布，共 " + colCuts.Count + " 条；可按住左右拖动微调 / 预览图上双击删除）";
    }
    // moves the last canvas-drawn line to the new position
    void OnCanvasCutLineMoved(int page, double pageXpt) {
        // Ignored unless a canvas line was drawn on the same page. A move outside the crop is
        // dropped, so the line stays at its last valid spot.
        if (cropRectPt == null || cropRectPt.Length < 4 || double.IsNaN(lastCanvasCutVal) || page != lastCanvasCutPage) return;
        double rel = Math.Round(pageXpt - cropRectPt[0], 2);
        if (rel <= 1 || rel >= cropRectPt[2] - 1) return;
        // Finds the previous position by value within 0.01 pt. If that cut was deleted meanwhile,
        // nothing is removed and the move adds a new cut.
        int old = colCuts.FindIndex(c => Math.Abs(c - lastCanvasCutVal) < 0.01);
        if (old >= 0) colCuts.RemoveAt(old);
        colCuts.Add(rel); colCuts.Sort();
        lastCanvasCutVal = rel;
        RefreshColLines();
        try { View.Annos.InvalidateAll(); } catch { }
        status.Text = "列线位置：" + rel.ToString("F1") + "pt（共 " + colCuts.Count + " 条）";
    }

    // ---- 预览纵分列线（单击加线 / 拖动列线微调 / 拖动空白平移 / 双击删除） ----
    void BindColCanvas() {
        // A press on a cut within 8 px starts a drag and a double-click on one deletes it.
        // Anywhere else starts a pan, and a press released without movement adds a cut in
        // MouseLeftButtonUp.
        colCanvas.MouseLeftButtonDown += (s, e) => {
            var pt = e.GetPosition(colCanvas);
            if (previewW <= 0) return;
            int hit = CutAt(pt.X, 8);
            if (e.ClickCount == 2) { if (hit >= 0) { colCuts.RemoveAt(hit); RefreshColLines(); status.Text = "已删除 1 条列线（剩 " + colCuts.Count + " 条）"; } e.Handled = true; return; }
            // Mouse capture keeps move and release events coming while the pointer leaves the
            // canvas.
            if (hit >= 0) { dragCutIdx = hit; dragCutOrig = colCuts[hit]; dragCutX0 = pt.X; colCanvas.Cursor = Cursors.SizeWE; try { colCanvas.CaptureMouse(); } catch { } e.Handled = true; return; }
            pvPanning = true; pvPanMoved = false; pvPanStart = pt;
            pvPanH0 = pvScroll != null ? pvScroll.HorizontalOffset : 0; pvPanV0 = pvScroll != null ? pvScroll.VerticalOffset : 0;
            try { colCanvas.CaptureMouse(); } catch { }
            e.Handled = true;
        };
        colCanvas.MouseMove += (s, e) => {
            if (dragCutIdx >= 0 && dragCutIdx < colCuts.Count) {
                var p = e.GetPosition(colCanvas);
                double nx = Math.Max(1, Math.Min(previewW - 1, p.X));
                colCuts[dragCutIdx] = CutPtOf(nx);
                DrawColLineAt(dragCutIdx);
                // drop happens on mouse-up
            } else if (pvPanning) {
                var p = e.GetPosition(colCanvas);
                double dx = p.X - pvPanStart.X, dy = p.Y - pvPanStart.Y;
                // A 3 px dead zone separates a click (add cut) from a pan.
                if (!pvPanMoved && (Math.Abs(dx) > 3 || Math.Abs(dy) > 3)) { pvPanMoved = true; colCanvas.Cursor = Cursors.SizeAll; }
                // Scroll offsets move opposite to the pointer and are clamped to the scrollable
                // range.
                if (pvPanMoved && pvScroll != null) { pvScroll.ScrollToHorizontalOffset(Math.Max(0, Math.Min(pvScroll.ScrollableWidth, pvPanH0 - dx))); pvScroll.ScrollToVerticalOffset(Math.Max(0, Math.Min(pvScroll.ScrollableHeight, pvPanV0 - dy))); }
            } else { var p = e.GetPosition(colCanvas); colCanvas.Cursor = (CutAt(p.X, 8) >= 0 ? Cursors.SizeWE : Cursors.Cross); }
        };
        colCanvas.MouseLeftButtonUp += (s, e) => {
            // The moved flag is read before the reset, so a stationary press-release adds a cut at
            // the release point.
            if (pvPanning) { var near = pvPanMoved; pvPanning = false; pvPanMoved = false; try { colCanvas.ReleaseMouseCapture(); } catch { } colCanvas.Cursor = Cursors.Cross; if (!near) AddColCutAt(e.GetPosition(colCanvas).X); }
            else { dragCutIdx = -1; try { colCanvas.ReleaseMouseCapture(); } catch { } }
        };
    }

    void AddColCutAt(double xDisp) {
        if (previewW <= 0 || previewRect == null || previewRect.Length < 4) return;
        // Clamped 1 px inside the preview edges before converting to pt.
        double cut = CutPtOf(Math.Max(1, Math.Min(previewW - 1, xDisp)));
        colCuts.Add(cut);
        colCuts.Sort();
        RefreshColLines();
        status.Text = "已加 1 条列线（共 " + colCuts.Count + " 条；可拖动微调/双击删除）";
    }

    /// <summary>
    /// Rebuilds every line from colCuts, keeping the element list in the same sorted order.
    /// </summary>
    void RefreshColLines() {
        ClearColLines();
        foreach (double c in colCuts) DrawColLine(c);
    }

    // ---- single preview: render selection rect, display it ----
    // host supplies the render channel (RenderPage).
    void RenderPreview(int page, double[] rect) {
        // rect is indexed as x, y, width, height in pt; a missing or zero-width rect renders
        // nothing.
        var view = View; if (view == null || rect == null || rect.Length < 4 || rect[2] <= 0) return;
        var o = Annot; if (o == null) { status.Text = "渲染通道未就绪，无法显示预览"; return; }
        status.Text = "正在渲染选区预览…";
        string path = view.Doc.Path;
        double rotW = rect[2] > 0 ? rect[2] : 1;
        // Aims for about 3200 px across the crop width, clamped to 0.5–4. Example: 400 pt wide
        // gives 8, clamped to 4; 1000 pt gives 3.2.
        double scale = Math.Max(0.5, Math.Min(4, 3200.0 / Math.Max(1, rotW)));
        // Page width is read on the UI thread before the task starts, and the task uses only
        // locals.
        double pageWpt = 0; try { pageWpt = view.Doc.PageInfo(page).W; } catch { }
        System.Threading.Tasks.Task.Run(() => {
            string b64 = null, err = null;
            try {
                var res = o.RenderPage(path, page, scale, 85);
                // A render counts as failed unless the result has ok=true and a dataUrl. Cropping
                // runs on the worker using the measured render scale rather than the requested
                // one.
                if (res == null || !res.ContainsKey("ok") || !Convert.ToBoolean(res["ok"]) || !res.ContainsKey("dataUrl")) { err = "页面渲染失败：" + (res != null && res.ContainsKey("error") ? res["error"] : "renderpage-fail"); }
                else b64 = CropJpegB64(Convert.ToString(res["dataUrl"]), rect, RenderScaleActual(res, pageWpt, scale), out err);
            } catch (Exception ex) { err = "渲染异常：" + ex.Message; }
            // Every outcome is posted back through Dispatcher, because status and previewImg
            // belong to the UI thread.
            if (b64 == null) { Dispatcher.BeginInvoke(new Action(() => status.Text = "预览渲染失败：" + err)); return; }
            Dispatcher.BeginInvoke(new Action(() => ShowPreview(b64, page, rect)));
        });
    }

    void ShowPreview(string jpegB64, int page, double[] rect) {
        try {
            lastPreviewB64 = jpegB64;
            // The rect is cloned so later changes to the caller's array cannot shift the preview
            // mapping.
            lastPreviewRect = (double[])rect.Clone();
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole stream during EndInit, and Freeze lets the bitmap be shared
            // across threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(Convert.FromBase64String(jpegB64));
            img.EndInit(); img.Freeze();
            // Page rotation is applied to the pixels; on any error the unrotated image is shown.
            // The natural size is then read from the rotated source.
            try { int rot = View != null ? PdfTabView.RotNorm(View.RotOfPage(page)) : 0; if (rot != 0) previewImg.Source = PdfTabView.RotatePixels(img, rot); else previewImg.Source = img; }
            catch { previewImg.Source = img; }
            try { var ms = previewImg.Source as System.Windows.Media.Imaging.BitmapSource; pvNatW = ms != null ? ms.PixelWidth : img.PixelWidth; pvNatH = ms != null ? ms.PixelHeight : img.PixelHeight; }
            catch { pvNatW = img.PixelWidth; pvNatH = img.PixelHeight; }
            pvZoom = 1;
            previewPage = page;
            // From here on, CutPtOf and CutDispOf map against this crop.
            previewRect = (double[])rect.Clone(); // actual rendered (display px = rect[2] x rect[3]; valid even pre-layout)
            // capture page pt size
            try { if (View != null) { var pi = View.Doc.PageInfo(page); if (pi.W > 0) { tplPageW = (int)Math.Round(pi.W); tplPageH = (int)Math.Round(pi.H); } } } catch { }
            if (pvWrapBorder != null) pvWrapBorder.Visibility = Visibility.Visible;
            // Reserves 120 px for the preview row in opFlow.
            if (opFlow != null && opFlow.RowDefinitions.Count > 4) opFlow.RowDefinitions[4].MinHeight = 120;
            if (pvBar != null) pvBar.Visibility = Visibility.Visible;
            if (pvScroll != null) pvScroll.Visibility = Visibility.Visible;
            if (pvHostBorder != null) pvHostBorder.Visibility = Visibility.Visible;
            if (toolRow != null) toolRow.Visibility = Visibility.Visible;
            // Zoom layout is applied now and again at Loaded priority, once the newly visible
            // parts have been measured.
            ApplyPvZoomLayout();
            Dispatcher.BeginInvoke(new Action(() => { try { ApplyPvZoomLayout(); } catch { } }), System.Windows.Threading.DispatcherPriority.Loaded);
            SplitAutoExpand();
            status.Text = "选区预览已就绪（" + Math.Round(rect[2]) + "×" + Math.Round(rect[3]) + " pt；点击预览画竖线/双击删除，或点【✏ 主画布画列线】在图纸上画；画完点【开始识别】）";
            // 框有效即自动列分列
            AutoColsAfterPreview();
        } catch (Exception ex) { status.Text = "预览显示失败：" + ex.Message; }
    }

    // 智能提取（GLM 链）：渲染→云端识别→Result 表格
    public void GlmFlow()
    {
        // Only one cloud run at a time; batch runs are never interrupted.
        if (glmBusy) return;
        if (View == null || Session == null) { status.Text = "未打开文件"; return; }
        if (batchBusy) { status.Text = "批量识别进行中…（完成后再点【⚡ 智能提取】）"; return; } // 不打断批量
        glmStatus.Visibility = Visibility.Visible; RefreshGlmStatus();
        // The model is tied to OcrPageOf's page. singleRecognized is set only when a crop existed;
        // without one, the chain gets a null rect.
        GlmRecognizeAsync(rows => {
            SetGlmModel(rows, OcrPageOf());
            if (resFoot != null) resFoot.Visibility = Visibility.Visible; // 表格区底栏可见
            if (cropRectPt != null) singleRecognized = true;
            lastWasBatch = false;
            status.Text = "智能提取完成：" + rows.Count + " 行（云端识别，第 " + OcrPageOf() + " 页" + CutsSuffix() + "）";
            SplitAutoExpand();
        }, err => status.Text = err == "断网"
            ? NetMsg.ForAction("识别失败")
            : "智能提取失败：" + StripGlmPrefix(err));
    }

    // 云端智能提取（后台渲染 → GLM 链 → 解析为模型行）
    void GlmRecognizeAsync(Action<List<string[]>> onRows, Action<string> onFail)
    {
        // Sends the current crop and cuts. Rows default to an empty list, so onRows never receives
        // null.
        GlmRecognizeRectAsync(OcrPageOf(), cropRectPt, ColCuts, res2 => {
            var rows = res2 != null && res2.Rows != null ? res2.Rows : new List<string[]>();
            if (res2 != null && res2.Ok) { if (onRows != null) onRows(rows); }
            else {
                // Failure text priority: hallucination block, then the chain's own Error, then a
                // generic message.
                string msg = res2 != null && res2.Hallucinated ? "幻觉防御已拦截（页墨迹过少，疑似编造表格）"
                    : (res2 != null && !string.IsNullOrEmpty(res2.Error) ? res2.Error : "智能提取失败：云端未返回表格");
                if (onFail != null) onFail(msg);
            }
        });
    }

    // 按给定页/框/列线跑云端识别链；done 在 UI 线程上收到结果（渲染失败时 Error 为原因）
    void GlmRecognizeRectAsync(int page, double[] rect, double[] cuts, Action<GlmChainResult> done)
    {
        // glmBusy is set on the UI thread before the task starts, so a second GlmFlow click
        // returns immediately. Both completion paths clear it on the UI thread.
        glmBusy = true;
        double pageW = 0, pageH = 0;
        try { var pi = View.Doc.PageInfo(page); pageW = pi.W; pageH = pi.H; } catch { }
        // With no usable rect, the whole page width sizes the render.
        double rotW = rect != null && rect.Length >= 4 && rect[2] > 0 ? rect[2] : Math.Max(1, pageW);
        // Scale is at least 1 and at most the smallest of 8, 6000/pageW and 6400/rotW. Example:
        // page 600 pt, crop 400 pt gives 8; page 2000 pt, crop 1600 pt gives 3.
        double scale = Math.Max(1, Math.Min(Math.Min(8, 6000.0 / Math.Max(1, pageW)), 6400.0 / Math.Max(1, rotW)));
        double renderScaleActual = scale;
        status.Text = "智能提取中…（第 " + page + " 页，云端识别" + (cuts != null && cuts.Length > 0 ? "，按列线 " + cuts.Length + " 条分列" : "") + "）";
        System.Threading.Tasks.Task.Run(() => {
            string b64 = null, err = null;
            try {
                var o = Annot;
                if (o == null) { err = "渲染通道未就绪"; }
                else {
                    long rt0 = System.Environment.TickCount;
                    // The full page is rendered, and the chain receives it with rect and the
                    // measured scale to locate the region.
                    var res = o.RenderPage(View.Doc.Path, page, scale, 93);
                    try { TelsaTro.AppCore.PerfTiming.Mark("glm-render-ms " + (System.Environment.TickCount - rt0) + " scale=" + scale.ToString("0.##")); } catch { }
                    if (res == null || !res.ContainsKey("ok") || !Convert.ToBoolean(res["ok"]) || !res.ContainsKey("dataUrl"))
                    { err = "页面渲染失败：" + (res != null && res.ContainsKey("error") ? res["error"] : "renderpage-fail"); }
                    else {
                        b64 = Convert.ToString(res["dataUrl"]);
                        renderScaleActual = RenderScaleActual(res, pageW, scale);
                    }
                }
            } catch (Exception ex) { err = "渲染异常：" + ex.Message; }
            if (b64 == null) {
                Dispatcher.BeginInvoke(new Action(() => { glmBusy = false; RefreshGlmStatus(); if (done != null) done(new GlmChainResult { Page = page, Error = err }); }));
                return;
            }
            GlmChainResult res2 = null;
            try
            {
                long fileBytes = 0;
                // File size is best effort; on error 0 is passed.
                try { fileBytes = new System.IO.FileInfo(View.Doc.Path).Length; } catch { }
                long ct0 = System.Environment.TickCount;
                res2 = GlmChain.Run(View.Doc.Path, fileBytes, View.Doc.PageCount, page,
                    rect, b64, renderScaleActual, cuts, false);
                try { TelsaTro.AppCore.PerfTiming.Mark("glm-cloud-ms " + (System.Environment.TickCount - ct0)); } catch { }
            }
            catch (Exception ex) { res2 = new GlmChainResult { Page = page, Error = "智能提取异常：" + ex.Message }; }
            Dispatcher.BeginInvoke(new Action(() => {
                glmBusy = false;
                // lastGlm is stored before the callback runs, so handlers in done see the newest
                // result.
                lastGlm = res2;
                if (done != null) done(res2);
                RefreshGlmStatus();
            }));
        });
    }

    /// <summary>
    /// Shows a pending label at once, then checks Gllm.IsOnline on a worker thread and posts the
    /// answer back.
    /// </summary>
    void RefreshGlmStatus()
    {
        glmStatus.Text = "云端识别通道：检测中…";
        System.Threading.Tasks.Task.Run(() => {
            bool on = Gllm.IsOnline;
            Dispatcher.BeginInvoke(new Action(() => glmStatus.Text = "云端识别通道：" + (on ? "在线" : "断网")));
        });
    }
}
}
