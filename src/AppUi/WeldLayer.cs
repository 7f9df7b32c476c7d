/*
 * Draws an annotation session's stickers, lines, shapes and welds over the host's pages, mapping
 * coordinates through layout delegates the host supplies. The mouse and key handlers act as a
 * small state machine: pendingLeader holds the first click of a two-click placement, dragStart and
 * dragKind span a press and its release, and polyPts collects polyline or cloud clicks until a
 * double-click or Enter. Edits are made through AnnotationSession methods and followed by
 * RaiseMutated. Session ticks are coalesced through the dispatcher, so a burst of changes raises
 * Mutated once. While a page has a view rotation, editing calls stop and raise RotLockHint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelsaTro.AppCore;
using TorvoFen;

namespace TelsaTro.AppUi
{
    /// <summary>Active tool of a document view.</summary>
    public enum AnnoTool { None, Select, Place, Line, Rect, Ellipse, Arrow, Polyline, Cloud, Text }

    /// <summary>
    /// The annotation layer over the pages of a PdfTabView. It draws the session's welds (bubbles
    /// with leaders and numbers), lines, shapes and stickers, and runs the tools: placing, selecting
    /// and moving, rubber-band selection, line and shape drawing, the OCR crop and column cut lines,
    /// clone placement and the fine tune of a migrated group.
    /// Coordinates: welds, lines and shapes are in session units (page points × Session.Scale, in
    /// the page's display orientation); stickers in page points; the layer itself in canvas DIPs,
    /// where a page starts at (PageLeftDip, PageTopDip) and one session unit is Zoom DIPs.
    /// </summary>
    public class WeldLayer : FrameworkElement
    {
        /// <summary>
        /// Backing field for Session. The setter moves the ChangeTicked subscription along with it.
        /// </summary>
        AnnotationSession session;
        /// <summary>The model drawn here. Every change of it (edits, undo/redo, resets, imports) raises Mutated once, on the UI thread.</summary>
        public AnnotationSession Session
        {
            get { return session; }
            // The old session is unsubscribed before the swap, so it no longer drives this layer.
            // Assigning the same session again still leaves a single subscription.
            set { if (session != null) session.ChangeTicked -= OnTicked; session = value; if (value != null) value.ChangeTicked += OnTicked; }
        }
        /// <summary>
        /// tickQueued lets at most one dispatcher callback be pending. raisedSeq counts
        /// RaiseMutated calls, so that callback can tell whether Mutated was raised meanwhile.
        /// </summary>
        bool tickQueued;
        int raisedSeq;
        /// <summary>
        /// Example: raisedSeq is 5 when a tick arrives. If the layer's own edit then raises
        /// Mutated, raisedSeq becomes 6, and the queued callback sees 6 ≠ 5 and skips its raise.
        /// Further ticks before the callback runs are dropped.
        /// </summary>
        void OnTicked()
        {
            if (tickQueued) return;
            tickQueued = true;
            int seq = raisedSeq;
            // An edit of the layer's own raises Mutated right away: the queued raise is then not repeated.
            Dispatcher.BeginInvoke(new Action(() => { tickQueued = false; if (raisedSeq == seq) RaiseMutated(); }));
        }
        /// <summary>
        /// Chooses the left-click branch. None and Select both fall through to selection.
        /// </summary>
        public AnnoTool Tool = AnnoTool.None;
        /// <summary>
        /// DIPs per session unit. ToDisplay divides by it, and ToLayer multiplies by it.
        /// </summary>
        public double Zoom = 1.0;
        /// <summary>
        /// Passed as pixels-per-DIP to FormattedText. Zero or less falls back to 1.
        /// </summary>
        public double DpiScale = 1.0;
        /// <summary>The page under the pointer or last worked on.</summary>
        public int Page = 1;
        /// <summary>
        /// Host layout callbacks. LocatePage returns a page number for a layer point, and the
        /// handlers ignore values below 1.
        /// </summary>
        public Func<double, double, int> LocatePage = (x, y) => 1;
        public Func<int, double> PageLeftDip = p => 0;
        public Func<int, double> PageTopDip = p => 0;
        public Func<int, double> PageWPt = p => 595;
        public Func<int, double> PageHPt = p => 842;
        /// <summary>Extra view rotation of a page (degrees); editing is locked while any is set.</summary>
        public Func<int, int> ViewRotOf = p => 0;
        /// <summary>
        /// Lets OnRender skip pages the host does not show.
        /// </summary>
        public Func<int, bool> PageVisible = p => true;

        /// <summary>
        /// Weld ids, which can be several at once. Lines, shapes and stickers each have at most one
        /// selected id, and SelectAt clears all three on every click.
        /// </summary>
        public readonly HashSet<string> Selection = new HashSet<string>();
        public string SelectedLineId;
        public string SelectedShapeId;
        public string SelectedStickerId;
        public int FineTunePage;
        /// <summary>
        /// When non-empty and overlapping Selection, drags and arrow keys move this whole group
        /// instead of the selection.
        /// </summary>
        public readonly HashSet<string> FineTuneIds = new HashSet<string>();

        /// <summary>
        /// Checked before the cut line and the tool on left-press. It is cleared only by a crop
        /// drag that actually moved.
        /// </summary>
        public bool CropArmed;
        /// <summary>Who armed the crop last: only that listener takes the box (cleared when the crop is cancelled).</summary>
        public object CropOwner;
        /// <summary>
        /// Armed cut-line mode takes a left click as a new cut line, or as a grab of an existing
        /// one within 5 DIPs.
        /// </summary>
        public bool CutLineArmed;
        /// <summary>
        /// Returns a page's cut x positions in points. It is also used to draw them.
        /// </summary>
        public Func<int, double[]> CutLineProvider;
        /// <summary>
        /// Receives the status text shown after each clone placement.
        /// </summary>
        public Action<string> CloneHint;
        /// <summary>Style of new straight lines (the line-style card).</summary>
        public string LineColor = "#E60000";
        /// <summary>
        /// Passed to AddLine for each line drawn with the Line tool.
        /// </summary>
        public double LineWidth = 3, LineOpacity = 0.6;

        public event Action Mutated;
        public event Action StickerMutated;
        public event Action SelectionChanged;
        public event Action RotLockHint;
        public event Action FineTuneEnded;
        public event Action RightClickCancel;
        /// <summary>x0, y0, x1, y1 in session units relative to the page, then the page's display width and height in the same units.</summary>
        public event Action<double, double, double, double, double, double> CropRectSelected;
        /// <summary>Page and page x in points.</summary>
        public event Action<int, double> CutLineDrawn;
        public event Action<int, double> CutLineMoved;

        /// <summary>
        /// Cycled in order by Place, and cleared by CancelTransient.
        /// </summary>
        List<AppAnno> cloneTemplates;
        int cloneIdx;
        /// <summary>
        /// Non-null between the two clicks of a placement with a leader.
        /// </summary>
        Point? pendingLeader;            // first click of a placement (session units)
        int pendingPage;
        Point? dragStart;                // layer DIPs
        Point dragNow;
        /// <summary>
        /// The mouse-up switch also handles "moveline" and "moveshape", which SelectAt starts.
        /// </summary>
        string dragKind;                 // move, band, line, shape, crop, cut, sticker
        int dragPage;
        /// <summary>
        /// Clicked vertices in session units, all taken to be on Page.
        /// </summary>
        readonly List<Point> polyPts = new List<Point>();
        /// <summary>
        /// NaN when no cut line is being dragged.
        /// </summary>
        double cutDragX = double.NaN;
        /// <summary>
        /// Keyed by sticker id; a failed decode is stored as null.
        /// </summary>
        readonly Dictionary<string, ImageSource> stickerImgs = new Dictionary<string, ImageSource>();
        /// <summary>
        /// Keyed by the colour string as given, so each string is parsed once.
        /// </summary>
        readonly Dictionary<string, SolidColorBrush> brushes = new Dictionary<string, SolidColorBrush>();

        /// <summary>
        /// Focusable so arrow keys and Enter reach OnKeyDown. Left-press calls Focus().
        /// </summary>
        public WeldLayer()
        {
            Focusable = true;
            FocusVisualStyle = null;
        }

        /// <summary>Session units per page point.</summary>
        public double Scale { get { return Session != null && Session.Scale > 0 ? Session.Scale : 1.6; } }

        /// <summary>A crop box (CropRectSelected's corners, session units) as {x, y, w, h} in page points, top-left origin.</summary>
        public double[] CropRectPt(double x0, double y0, double x1, double y1)
        {
            // Example with Scale 1.6: corners (160, 80) and (80, 240) give {50, 50, 50, 100}. The
            // corners may be in either order.
            return new[] { Math.Min(x0, x1) / Scale, Math.Min(y0, y1) / Scale, Math.Abs(x1 - x0) / Scale, Math.Abs(y1 - y0) / Scale };
        }

        /// <summary>True while a page carries a view rotation: its annotations can't be edited.</summary>
        public bool RotLocked { get { return ViewRotOf(Page) % 360 != 0; } }

        // ---------------- geometry ----------------

        /// <summary>Layer DIPs (relative to a page's origin) to session units.</summary>
        double ToDisplay(double v) { return Zoom > 0 ? v / Zoom : v; }

        Point ToSession(Point layerPt, int page)
        {
            // Example: Zoom 2 and a page left edge at 100 DIPs. Layer x 300 becomes (300 − 100) /
            // 2 = 100 session units.
            return new Point(ToDisplay(layerPt.X - PageLeftDip(page)), ToDisplay(layerPt.Y - PageTopDip(page)));
        }

        Point ToLayer(double sx, double sy, int page)
        {
            // Inverse of ToSession: session units are scaled by Zoom and offset by the page
            // origin.
            return new Point(PageLeftDip(page) + sx * Zoom, PageTopDip(page) + sy * Zoom);
        }

        /// <summary>
        /// Page size in session units, from the page's points.
        /// </summary>
        double PageDisplayW(int page) { return PageWPt(page) * Scale; }
        double PageDisplayH(int page) { return PageHPt(page) * Scale; }

        /// <summary>Polygon of a bubble shape in a 2r box around (cx, cy): "tri" points up, "hex" has a vertex up; null for circle and rect.</summary>
        public static Point[] ShapePolygonPts(string shape, double cx, double cy, double r)
        {
            // Vertices are percentages of the 2r box, with (0, 0) at its top-left.
            double[][] box;
            if (shape == "tri") box = new[] { new double[] { 50, 12 }, new double[] { 96, 92 }, new double[] { 4, 92 } };
            else if (shape == "hex") box = new[] { new double[] { 50, 4 }, new double[] { 93, 28 }, new double[] { 93, 72 }, new double[] { 50, 96 }, new double[] { 7, 72 }, new double[] { 7, 28 } };
            else return null;
            // Example with r = 10 and centre (50, 50): the triangle's top (50, 12) maps to (50 +
            // 10 − 10, 50 + 2.4 − 10) = (50, 42.4).
            return box.Select(b => new Point(cx + b[0] / 100.0 * 2 * r - r, cy + b[1] / 100.0 * 2 * r - r)).ToArray();
        }

        /// <summary>How far the number of a triangle bubble sits below the centre, towards its wide base.</summary>
        public static double TriTextShift(double rad) { return 0.12 * 2 * rad; }

        // ---------------- drawing ----------------

        public void InvalidateAll() { InvalidateVisual(); }

        /// <summary>Drops cached brushes and sticker images (after a reload or a theme change).</summary>
        public void ResetAnnoFastCaches() { stickerImgs.Clear(); brushes.Clear(); InvalidateVisual(); }

        /// <summary>
        /// The whole image cache is dropped because a changed sticker can keep its id while its
        /// image changes.
        /// </summary>
        public void NotifyStickerChanged()
        {
            stickerImgs.Clear();
            InvalidateVisual();
            var h = StickerMutated; if (h != null) h();
        }

        /// <summary>
        /// Empty colour uses the fallback. A string that fails to parse becomes red and is cached
        /// under that string, so it is not parsed again.
        /// </summary>
        SolidColorBrush BrushOf(string color, string fallback = "#E60000")
        {
            string c = string.IsNullOrEmpty(color) ? fallback : color;
            SolidColorBrush b;
            if (brushes.TryGetValue(c, out b)) return b;
            try { b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c)); }
            catch { b = new SolidColorBrush(Colors.Red); }
            // Frozen so one cached brush can be shared across renders.
            b.Freeze();
            brushes[c] = b;
            return b;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fill over the whole surface makes the element hit-testable
            // everywhere, so clicks on empty areas still reach the handlers.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight)));
            var s = Session;
            if (s == null) return;
            // Page 1 is visited even when PageCount is 0.
            for (int page = 1; page <= Math.Max(1, s.PageCount); page++)
            {
                if (!PageVisible(page)) continue;
                // Non-zero view rotations draw that page's content rotated about a point near the
                // page centre.
                int vr = ViewRotOf(page) % 360;
                if (vr != 0)
                {
                    var c = ToLayer(PageDisplayW(page) / 2, PageDisplayH(page) / 2, page);
                    // For 90 or 270 degrees the pivot is moved by half the height−width
                    // difference. Example: a page 100 wide and 200 high at Zoom 1 moves the pivot
                    // by 50 on both axes.
                    var shift = (vr == 90 || vr == 270) ? (PageDisplayH(page) - PageDisplayW(page)) / 2 * Zoom : 0;
                    dc.PushTransform(new RotateTransform(vr, c.X + shift, c.Y + shift));
                }
                DrawPage(dc, s, page);
                // Pops only when a rotation was pushed, keeping the push/pop pairs matched.
                if (vr != 0) dc.Pop();
            }
            DrawTransient(dc);
        }

        /// <summary>
        /// Draw order is stickers, lines, shapes, welds and then cut lines, so later items paint
        /// over earlier ones.
        /// </summary>
        void DrawPage(DrawingContext dc, AnnotationSession s, int page)
        {
            foreach (var st in s.Stickers)
            {
                if (st == null || st.Page != page) continue;
                // Sticker positions are in points, so they are scaled by Scale before ToLayer.
                // Width and height are at least 1 DIP.
                var r = new Rect(ToLayer(st.X * Scale, st.Y * Scale, page), new Size(Math.Max(1, st.W * Scale * Zoom), Math.Max(1, st.H * Scale * Zoom)));
                var img = StickerImage(st);
                if (img != null) dc.DrawImage(img, r);
                else dc.DrawRectangle(null, new Pen(Brushes.Gray, 1) { DashStyle = DashStyles.Dash }, r);
                if (st.Id == SelectedStickerId) dc.DrawRectangle(null, new Pen(Brushes.DodgerBlue, 2), r);
            }
            foreach (var l in s.Lines)
            {
                if (l == null || l.Page != page) continue;
                // Drawn at half of Width × Zoom, never below 1 DIP.
                var pen = new Pen(BrushOf(l.Color), Math.Max(1, l.Width * Zoom * 0.5)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                // Opacity of 0 or less is drawn fully opaque.
                dc.PushOpacity(l.Opacity > 0 ? l.Opacity : 1);
                dc.DrawLine(pen, ToLayer(l.X1, l.Y1, page), ToLayer(l.X2, l.Y2, page));
                dc.Pop();
                if (l.Id == SelectedLineId) dc.DrawLine(new Pen(Brushes.DodgerBlue, 1) { DashStyle = DashStyles.Dash }, ToLayer(l.X1, l.Y1, page), ToLayer(l.X2, l.Y2, page));
            }
            foreach (var sh in s.Shapes)
                if (sh != null && sh.Page == page)
                {
                    DrawShape(dc, sh, page);
                    // The selection outline uses ShapeBounds without padding.
                    if (sh.Id == SelectedShapeId) { var b = ShapeBounds(sh, 0); dc.DrawRectangle(null, new Pen(Brushes.DodgerBlue, 1) { DashStyle = DashStyles.Dash }, new Rect(ToLayer(b.Left, b.Top, page), ToLayer(b.Right, b.Bottom, page))); }
                }
            foreach (var a in s.Annos)
                if (a != null && a.Page == page && !a.External) DrawWeld(dc, a, page);
            // Cut x values are in points. Each one is drawn as a vertical line down the full page
            // height.
            var cuts = CutLineProvider != null ? CutLineProvider(page) : null;
            if (cuts != null)
            {
                var pen = new Pen(Brushes.DodgerBlue, 1.5) { DashStyle = DashStyles.Dash };
                foreach (double x in cuts)
                {
                    var top = ToLayer(x * Scale, 0, page);
                    dc.DrawLine(pen, top, new Point(top.X, top.Y + PageDisplayH(page) * Zoom));
                }
            }
        }

        void DrawWeld(DrawingContext dc, AppAnno a, int page)
        {
            // Size defaults to 32 session units when unset, and is then taken to DIPs.
            double size = (a.Size > 0 ? a.Size : 32) * Zoom;
            double r = size / 2;
            var brush = BrushOf(a.Color);
            var textBrush = string.IsNullOrEmpty(a.TextColor) ? brush : BrushOf(a.TextColor);
            var pen = new Pen(brush, Math.Max(0.5, (a.LineWidth > 0 ? a.LineWidth : 2) * Zoom));
            var c = ToLayer(a.BubbleX, a.BubbleY, page);
            if (a.HasLeader)
            {
                // The leader end is computed in session units, from the unzoomed radius, and only
                // then mapped to the layer.
                var end = TorvoFen.Geometry.LeaderEndPt(a.BubbleX, a.BubbleY, a.LeaderX, a.LeaderY, (a.Size > 0 ? a.Size : 32) / 2);
                dc.DrawLine(pen, ToLayer(a.LeaderX, a.LeaderY, page), ToLayer(end.X, end.Y, page));
            }
            // Null means circle. "none" draws no border and only the number. Any other unknown
            // style also falls to the circle.
            string style = a.BorderStyle ?? "circle";
            var poly = ShapePolygonPts(style, c.X, c.Y, r);
            if (poly != null)
            {
                var g = new StreamGeometry();
                using (var ctx = g.Open()) { ctx.BeginFigure(poly[0], true, true); ctx.PolyLineTo(poly.Skip(1).ToList(), true, true); }
                g.Freeze();
                dc.DrawGeometry(Brushes.White, pen, g);
            }
            else if (style == "rect") dc.DrawRectangle(Brushes.White, pen, new Rect(c.X - r, c.Y - r, size, size));
            else if (style != "none") dc.DrawEllipse(Brushes.White, pen, c, r, r);
            // Each part of the label may be null and then adds nothing.
            string label = (a.Prefix ?? "") + (a.Num ?? "") + (a.Suffix ?? "");
            // The size comes from the zoomed FontSize and the bubble size, passed through
            // AutoFontSize and then FitLabelFont. The next line keeps it at least 4.
            double fs = TorvoFen.Geometry.FitLabelFont(TorvoFen.Geometry.AutoFontSize(a.FontSize * Zoom, size, Zoom), label, size);
            var ft = new FormattedText(label, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Microsoft YaHei"), Math.Max(4, fs), textBrush, DpiScale > 0 ? DpiScale : 1.0);
            // Centres the text vertically, and pushes it down for a triangle.
            double ty = c.Y - ft.Height / 2 + (style == "tri" ? TriTextShift(r) : 0);
            dc.DrawText(ft, new Point(c.X - ft.Width / 2, ty));
            // Selected or fine-tuned welds get a dashed box 3 DIPs outside the bubble.
            if (Selection.Contains(a.Id) || FineTuneIds.Contains(a.Id))
                dc.DrawRectangle(null, new Pen(Brushes.DodgerBlue, 1.5) { DashStyle = DashStyles.Dash }, new Rect(c.X - r - 3, c.Y - r - 3, size + 6, size + 6));
        }

        void DrawShape(DrawingContext dc, TalrolorShape sh, int page)
        {
            // Points that are null or shorter than two values are skipped. If none remain, nothing
            // is drawn.
            if (sh.Points == null || sh.Points.Count == 0) return;
            var pts = sh.Points.Where(p => p != null && p.Length >= 2).Select(p => ToLayer(p[0], p[1], page)).ToList();
            if (pts.Count == 0) return;
            var brush = BrushOf(sh.Color);
            var pen = new Pen(brush, Math.Max(1, (sh.Width > 0 ? sh.Width : 2) * Zoom * 0.5));
            dc.PushOpacity(sh.Opacity > 0 ? sh.Opacity : 1);
            // Rect, ellipse and two-point cloud use the box spanned by the first and last point.
            var r = new Rect(pts[0], pts.Count > 1 ? pts[pts.Count - 1] : pts[0]);
            switch (sh.Type)
            {
                case "rect": dc.DrawRectangle(null, pen, r); break;
                case "ellipse": dc.DrawEllipse(null, pen, new Point(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width / 2, r.Height / 2); break;
                case "cloud":
                    // Scallop size is 12 DIPs at Zoom 1, and never less than 6.
                    double step = Math.Max(6, 12 * Zoom);
                    if (pts.Count > 2)
                    {
                        // Clicked points: scallops along each edge of the closed outline.
                        for (int i = 0; i < pts.Count; i++)
                        {
                            Point p0 = pts[i], p1 = pts[(i + 1) % pts.Count];
                            // Example: a 50-DIP edge with step 12 gets round(4.17) = 4 circles,
                            // each 12.5 DIPs across, centred at the middle of each quarter.
                            int n = Math.Max(1, (int)Math.Round((p1 - p0).Length / step));
                            for (int k = 0; k < n; k++) dc.DrawEllipse(null, pen, p0 + (p1 - p0) * ((k + 0.5) / n), (p1 - p0).Length / n / 2, (p1 - p0).Length / n / 2);
                        }
                        break;
                    }
                    // Two-point clouds place circles along all four sides of the box.
                    for (double x = r.Left; x < r.Right; x += step) { dc.DrawEllipse(null, pen, new Point(x + step / 2, r.Top), step / 2, step / 2); dc.DrawEllipse(null, pen, new Point(x + step / 2, r.Bottom), step / 2, step / 2); }
                    for (double y = r.Top; y < r.Bottom; y += step) { dc.DrawEllipse(null, pen, new Point(r.Left, y + step / 2), step / 2, step / 2); dc.DrawEllipse(null, pen, new Point(r.Right, y + step / 2), step / 2, step / 2); }
                    break;
                case "arrow":
                    if (pts.Count >= 2)
                    {
                        var a = pts[0]; var b = pts[pts.Count - 1];
                        dc.DrawLine(pen, a, b);
                        // v points from the tip back towards the start. Turning it by ±25° gives
                        // the two barbs, each at least 6 DIPs long.
                        var v = a - b; if (v.Length > 0) v.Normalize();
                        double head = Math.Max(6, 10 * Zoom);
                        var m1 = new Matrix(); m1.Rotate(25); var m2 = new Matrix(); m2.Rotate(-25);
                        dc.DrawLine(pen, b, b + m1.Transform(v) * head);
                        dc.DrawLine(pen, b, b + m2.Transform(v) * head);
                    }
                    break;
                case "text":
                    var ft = new FormattedText(sh.Text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Microsoft YaHei"), Math.Max(4, 14 * Zoom), brush, DpiScale > 0 ? DpiScale : 1.0);
                    // The text's top-left corner sits at the first point.
                    dc.DrawText(ft, pts[0]);
                    break;
                default:
                    // Polylines and any unknown type are drawn as connected segments.
                    for (int i = 1; i < pts.Count; i++) dc.DrawLine(pen, pts[i - 1], pts[i]);
                    break;
            }
            dc.Pop();
        }

        void DrawTransient(DrawingContext dc)
        {
            var pen = new Pen(Brushes.DodgerBlue, 1) { DashStyle = DashStyles.Dash };
            // Only a crop box gets a translucent fill; band and shape boxes are outlines.
            if (dragStart.HasValue && (dragKind == "band" || dragKind == "crop" || dragKind == "shape"))
                dc.DrawRectangle(dragKind == "crop" ? new SolidColorBrush(Color.FromArgb(0x22, 0x25, 0x63, 0xEB)) : null, pen, new Rect(dragStart.Value, dragNow));
            // Rubber-band preview for a line being dragged.
            if (dragStart.HasValue && dragKind == "line") dc.DrawLine(new Pen(Brushes.Red, 2), dragStart.Value, dragNow);
            // Preview line from the first placement click to the pointer.
            if (pendingLeader.HasValue)
            {
                var p = ToLayer(pendingLeader.Value.X, pendingLeader.Value.Y, pendingPage);
                dc.DrawLine(new Pen(Brushes.Red, 1), p, dragNow);
                dc.DrawEllipse(Brushes.Red, null, p, 3, 3);
            }
            // The polyline in progress is drawn on the current Page.
            for (int i = 1; i < polyPts.Count; i++) dc.DrawLine(new Pen(Brushes.Red, 2), ToLayer(polyPts[i - 1].X, polyPts[i - 1].Y, Page), ToLayer(polyPts[i].X, polyPts[i].Y, Page));
        }

        ImageSource StickerImage(Sticker st)
        {
            // A null or empty Img draws the placeholder and is not cached.
            if (string.IsNullOrEmpty(st.Img)) return null;
            ImageSource img;
            if (stickerImgs.TryGetValue(st.Id ?? "", out img)) return img;
            try
            {
                string b64 = st.Img;
                int comma = b64.IndexOf(',');
                // A "data:" URL prefix is stripped up to the first comma, leaving the base64 part.
                if (b64.StartsWith("data:", StringComparison.Ordinal) && comma >= 0) b64 = b64.Substring(comma + 1);
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes during EndInit, so the image no longer needs the stream. Freeze
                // lets it be shared.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new System.IO.MemoryStream(Convert.FromBase64String(b64));
                bi.EndInit();
                bi.Freeze();
                img = bi;
            }
            catch { img = null; }
            // The result is cached even when null, so bad data is decoded only once per cache
            // reset.
            stickerImgs[st.Id ?? ""] = img;
            return img;
        }

        // ---------------- tools ----------------

        void RaiseMutated() { raisedSeq++; InvalidateVisual(); var h = Mutated; if (h != null) h(); }
        /// <summary>
        /// Repaints selection outlines and tells listeners; it does not raise Mutated.
        /// </summary>
        void RaiseSelection() { InvalidateVisual(); var h = SelectionChanged; if (h != null) h(); }

        /// <summary>
        /// Returns true and raises RotLockHint while the current Page is rotated. Every edit path
        /// checks it before changing the session.
        /// </summary>
        bool Locked()
        {
            if (!RotLocked) return false;
            var h = RotLockHint; if (h != null) h();
            return true;
        }

        /// <summary>
        /// Stores the CloneAnno result of each template rather than the passed objects. It restarts
        /// the cycle and drops a half-done placement.
        /// </summary>
        public void SetCloneTemplates(List<AppAnno> tpls)
        {
            cloneTemplates = tpls == null ? null : tpls.Select(t => t.CloneAnno()).ToList();
            cloneIdx = 0;
            pendingLeader = null;
        }

        /// <summary>
        /// Priority: an armed crop wins, then an armed cut line, and only then the tool.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (Session == null) return;
            Focus();
            var lp = e.GetPosition(this);
            int page = LocatePage(lp.X, lp.Y);
            // A press outside any page is ignored.
            if (page < 1) return;
            Page = page;
            var sp = ToSession(lp, page);
            dragNow = lp;
            if (CropArmed) { BeginDrag(lp, "crop", page); return; }
            if (CutLineArmed)
            {
                double xpt = sp.X / Scale;
                var cuts = CutLineProvider != null ? CutLineProvider(page) : null;
                // A cut counts as hit within 5 DIPs. Example with Scale 1.6 and Zoom 1: a cut 3
                // points away is 4.8 DIPs off and gets grabbed.
                var near = cuts == null ? (double?)null : cuts.Where(c => Math.Abs(c - xpt) * Scale * Zoom < 5).Select(c => (double?)c).FirstOrDefault();
                if (near.HasValue) { cutDragX = near.Value; BeginDrag(lp, "cut", page); }
                else { var h = CutLineDrawn; if (h != null) h(page, Math.Round(xpt, 2)); InvalidateVisual(); }
                return;
            }
            switch (Tool)
            {
                case AnnoTool.Place:
                    if (Locked()) return;
                    Place(sp, page, e.ClickCount);
                    break;
                case AnnoTool.Line:
                case AnnoTool.Rect:
                case AnnoTool.Ellipse:
                case AnnoTool.Arrow:
                    if (Locked()) return;
                    BeginDrag(lp, Tool == AnnoTool.Line ? "line" : "shape", page);
                    break;
                case AnnoTool.Cloud:
                case AnnoTool.Polyline:
                    if (Locked()) return;
                    // The first press of a double-click has already added a point, so the second
                    // press finishes the polyline with at least two points.
                    if (e.ClickCount >= 2 && polyPts.Count >= 2) { FinishPolyline(); return; }
                    polyPts.Add(sp); Page = page; InvalidateVisual();
                    break;
                case AnnoTool.Text:
                    if (Locked()) return;
                    var text = TextPrompt.Ask(Window.GetWindow(this), "文字（Shift+Enter 换行）", "", true);
                    // A text shape has one point. An empty or cancelled prompt adds nothing.
                    if (!string.IsNullOrEmpty(text)) { Session.AddShape(page, "text", new List<double[]> { new[] { sp.X, sp.Y } }, text, "#E60000", 2, 1); RaiseMutated(); }
                    break;
                default:
                    // Shift adds to the weld selection instead of replacing it.
                    SelectAt(lp, sp, page, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                    break;
            }
        }

        /// <summary>
        /// Capturing the mouse makes the release reach OnMouseLeftButtonUp even outside the
        /// element.
        /// </summary>
        void BeginDrag(Point lp, string kind, int page)
        {
            dragStart = lp; dragNow = lp; dragKind = kind; dragPage = page;
            CaptureMouse();
        }

        /// <summary>
        /// With a leader style set, the first click stores the leader point and the second click
        /// places the bubble. Without one, a single click uses the same point for both.
        /// </summary>
        void Place(Point sp, int page, int clicks)
        {
            var s = Session;
            bool leader = s.Settings.LeaderStyle != "none";
            AppAnno tpl = cloneTemplates != null && cloneTemplates.Count > 0 ? cloneTemplates[cloneIdx % cloneTemplates.Count] : null;
            if (leader && !pendingLeader.HasValue) { pendingLeader = sp; pendingPage = page; InvalidateVisual(); return; }
            Point lead = pendingLeader ?? sp;
            // The weld goes on the page of the first click.
            int pg = pendingLeader.HasValue ? pendingPage : page;
            pendingLeader = null;
            var a = s.AddWeld(pg, lead.X, lead.Y, sp.X, sp.Y, null, tpl);
            if (tpl != null)
            {
                cloneIdx++;
                // The hint shows the next template's position. Example with 3 templates: after the
                // first placement cloneIdx is 1, so it reads 2/3.
                var hint = CloneHint; if (hint != null) hint("已放置克隆 " + a.Prefix + a.Num + a.Suffix + "（" + (cloneIdx % cloneTemplates.Count + 1) + "/" + cloneTemplates.Count + " 下一个），Esc 退出复制");
            }
            RaiseMutated();
        }

        /// <summary>
        /// Hit order is welds, stickers, lines, then shapes. LastOrDefault picks the last one in
        /// the list, which is drawn on top. A miss starts a band selection.
        /// </summary>
        void SelectAt(Point lp, Point sp, int page, bool add)
        {
            var s = Session;
            // The 4-DIP tolerance is converted to session units, with Zoom kept at least 0.1.
            var a = s.HitTest(page, sp.X, sp.Y, 4 / Math.Max(0.1, Zoom));
            SelectedLineId = null; SelectedStickerId = null; SelectedShapeId = null;
            if (a != null)
            {
                // Pressing an already selected weld keeps the selection, so the whole group can be
                // dragged.
                if (!add && !Selection.Contains(a.Id)) Selection.Clear();
                Selection.Add(a.Id);
                // Pressing a weld outside the fine-tune group ends the fine tune.
                if (FineTuneIds.Count > 0 && !FineTuneIds.Contains(a.Id)) EndFineTune();
                BeginDrag(lp, "move", page);
                RaiseSelection();
                return;
            }
            // Sticker bounds are in points and are scaled to session units for the test.
            var st = s.Stickers.LastOrDefault(x => x != null && x.Page == page && sp.X >= x.X * Scale && sp.X <= (x.X + x.W) * Scale && sp.Y >= x.Y * Scale && sp.Y <= (x.Y + x.H) * Scale);
            if (st != null) { Selection.Clear(); SelectedStickerId = st.Id; BeginDrag(lp, "sticker", page); RaiseSelection(); return; }
            var ln = s.Lines.LastOrDefault(l => l != null && l.Page == page && DistToSeg(sp, new Point(l.X1, l.Y1), new Point(l.X2, l.Y2)) <= 5 / Math.Max(0.1, Zoom));
            if (ln != null) { Selection.Clear(); SelectedLineId = ln.Id; BeginDrag(lp, "moveline", page); RaiseSelection(); return; }
            // Shapes read from older PDFs (shf- ids) are not saved, so they are not picked up to be moved or deleted.
            var sh = s.Shapes.LastOrDefault(x => x != null && x.Page == page && x.Points != null && x.Points.Count > 0 && !(x.Id ?? "").StartsWith("shf-", StringComparison.Ordinal) && HitShape(x, sp, 5 / Math.Max(0.1, Zoom)));
            if (sh != null) { Selection.Clear(); SelectedShapeId = sh.Id; BeginDrag(lp, "moveshape", page); RaiseSelection(); return; }
            // A band without Shift starts from an empty weld selection.
            if (!add) Selection.Clear();
            BeginDrag(lp, "band", page);
            RaiseSelection();
        }

        /// <summary>Whether sp (session units) is within tol of the shape's outline: a text by its box, a rectangle, ellipse or
        /// two-point cloud by its border (a cloud's scallops with room for their radius), a clicked cloud by its closed outline,
        /// a polyline or arrow by its segments.</summary>
        static bool HitShape(TalrolorShape sh, Point sp, double tol)
        {
            if (sh.Type == "text") return ShapeBounds(sh, tol).Contains(sp);
            // Invalid points are dropped. Rect, ellipse and two-point cloud use the box of the
            // first and last remaining point.
            var pts = sh.Points.Where(p => p != null && p.Length >= 2).Select(p => new Point(p[0], p[1])).ToList();
            if (pts.Count == 0) return false;
            var r = new Rect(pts[0], pts[pts.Count - 1]);
            // An ellipse is measured as a closed polygon through 64 points of it, so a thin one is hit only near its ends.
            if (sh.Type == "ellipse")
                pts = Enumerable.Range(0, 64).Select(i => new Point(r.X + r.Width / 2 * (1 + Math.Cos(i * Math.PI / 32)), r.Y + r.Height / 2 * (1 + Math.Sin(i * Math.PI / 32)))).ToList();
            // Closed outlines also test the segment from the last point back to the first.
            bool closed = sh.Type == "rect" || sh.Type == "cloud" || sh.Type == "ellipse";
            if (sh.Type == "rect" || (sh.Type == "cloud" && pts.Count <= 2)) pts = new List<Point> { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft };
            // Clouds get 6 extra units so the scallops, which stick out from the outline, still
            // hit.
            if (sh.Type == "cloud") tol += 6;
            // A single point is hit by distance alone.
            if (pts.Count == 1) return (sp - pts[0]).Length <= tol;
            for (int i = 1; i < pts.Count + (closed ? 1 : 0); i++)
                if (DistToSeg(sp, pts[i - 1], pts[i % pts.Count]) <= tol) return true;
            return false;
        }

        /// <summary>The bounds of a shape's points (session units), grown by pad; a text's one point gets room for its text.</summary>
        static Rect ShapeBounds(TalrolorShape sh, double pad)
        {
            // The box spans all valid points.
            var pts = sh.Points.Where(p => p != null && p.Length >= 2).ToList();
            if (pts.Count == 0) return Rect.Empty;
            var r = new Rect(new Point(pts.Min(p => p[0]), pts.Min(p => p[1])), new Point(pts.Max(p => p[0]), pts.Max(p => p[1])));
            if (sh.Type == "text")
            {
                var lines = (sh.Text ?? "").Split('\n');
                // A text's size is estimated at 14 units per character of its longest line and 19
                // per line.
                r.Union(new Point(r.Left + 14 * Math.Max(1, lines.Max(l => l.Length)), r.Top + 19 * lines.Length));
            }
            r.Inflate(pad, pad);
            return r;
        }

        /// <summary>
        /// Projects p onto the segment, clamps the projection to the ends, and returns the distance
        /// to it. A zero-length segment returns the distance to a.
        /// </summary>
        static double DistToSeg(Point p, Point a, Point b)
        {
            var ab = b - a; double len2 = ab.LengthSquared;
            double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((p - a) * ab) / len2)) : 0;
            return (p - (a + ab * t)).Length;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var lp = e.GetPosition(this);
            int page = LocatePage(lp.X, lp.Y);
            // Page stays fixed during a drag, so the drag keeps the page it started on.
            if (!dragStart.HasValue && page >= 1) Page = page;
            dragNow = lp;
            if (dragKind == "cut" && dragStart.HasValue)
            {
                // A dragged cut line reports its rounded point position on every move.
                double xpt = Math.Round(ToSession(lp, dragPage).X / Scale, 2);
                var h = CutLineMoved; if (h != null) h(dragPage, xpt);
                cutDragX = xpt;
            }
            // Repaints only while a preview is showing.
            if (dragStart.HasValue || pendingLeader.HasValue || polyPts.Count > 0) InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // A release without a matching press, or after a cancel, does nothing.
            if (!dragStart.HasValue) return;
            var lp = e.GetPosition(this);
            ReleaseMouseCapture();
            // Both ends use the start page's origin, so deltas stay in that page's units.
            var a = ToSession(dragStart.Value, dragPage);
            var b = ToSession(lp, dragPage);
            string kind = dragKind;
            dragStart = null; dragKind = null;
            var s = Session;
            double dx = b.X - a.X, dy = b.Y - a.Y;
            // A drag counts as moved beyond 2 DIPs on either axis. Smaller drags act as clicks.
            bool moved = Math.Abs(dx) * Zoom > 2 || Math.Abs(dy) * Zoom > 2;
            switch (kind)
            {
                case "crop":
                    if (moved)
                    {
                        // A crop that did not move leaves the crop armed.
                        CropArmed = false;
                        var h = CropRectSelected; if (h != null) h(a.X, a.Y, b.X, b.Y, PageDisplayW(dragPage), PageDisplayH(dragPage));
                    }
                    break;
                case "cut":
                    cutDragX = double.NaN;
                    break;
                case "move":
                    if (moved && !Locked())
                    {
                        // The fine-tune group moves as a whole when the dragged selection touches
                        // it.
                        var ids = FineTuneIds.Count > 0 && Selection.Overlaps(FineTuneIds) ? FineTuneIds.ToList() : Selection.ToList();
                        // EndCompoundMutation sits in finally, so it runs even if a move throws.
                        s.BeginCompoundMutation();
                        try { foreach (var id in ids) s.MoveAnno(id, dx, dy); }
                        finally { s.EndCompoundMutation(true); }
                        RaiseMutated();
                    }
                    break;
                case "moveline":
                    if (moved && !Locked() && SelectedLineId != null) { s.MoveLine(SelectedLineId, dx, dy); RaiseMutated(); }
                    break;
                case "moveshape":
                    if (moved && !Locked() && SelectedShapeId != null) { s.MoveShape(SelectedShapeId, dx, dy); RaiseMutated(); }
                    break;
                case "sticker":
                    // Sticker moves are converted back to points.
                    if (moved && !Locked() && SelectedStickerId != null) { s.MoveSticker(SelectedStickerId, dx / Scale, dy / Scale); NotifyStickerChanged(); }
                    break;
                case "band":
                    // Welds found by InRect are added to the current selection.
                    foreach (var x in s.InRect(dragPage, a.X, a.Y, b.X, b.Y)) Selection.Add(x.Id);
                    RaiseSelection();
                    break;
                case "line":
                    if (moved) { s.AddLine(dragPage, a.X, a.Y, b.X, b.Y, LineColor, LineWidth, LineOpacity); RaiseMutated(); }
                    break;
                case "shape":
                    if (moved)
                    {
                        // The shape type follows the tool active at release time.
                        string type = Tool == AnnoTool.Rect ? "rect" : Tool == AnnoTool.Ellipse ? "ellipse" : "arrow";
                        s.AddShape(dragPage, type, new List<double[]> { new[] { a.X, a.Y }, new[] { b.X, b.Y } }, "", "#E60000", 3, 1);
                        RaiseMutated();
                    }
                    break;
            }
            InvalidateVisual();
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            // CancelViaRightClick always returns true, so every right press is marked handled.
            if (CancelViaRightClick()) e.Handled = true;
        }

        /// <summary>Right click: cancels what is in progress and tells the window (which leaves the tool).</summary>
        public bool CancelViaRightClick()
        {
            CancelTransient();
            var h = RightClickCancel; if (h != null) h();
            return true;
        }

        void FinishPolyline()
        {
            if (polyPts.Count >= 2 && Session != null)
            {
                // Saved as a cloud or a polyline, depending on the tool.
                Session.AddShape(Page, Tool == AnnoTool.Cloud ? "cloud" : "polyline", polyPts.Select(p => new[] { p.X, p.Y }).ToList(), "", "#E60000", 3, 1);
                RaiseMutated();
            }
            polyPts.Clear();
            InvalidateVisual();
        }

        void EndFineTune()
        {
            if (FineTuneIds.Count == 0) return;
            FineTuneIds.Clear();
            var h = FineTuneEnded; if (h != null) h();
        }

        /// <summary>Cancels a placement, drawing, crop, cut line, clone placement or fine tune in progress; true when there was one.</summary>
        public bool CancelTransient()
        {
            // Reports whether anything was pending before everything is reset.
            bool any = pendingLeader.HasValue || dragStart.HasValue || polyPts.Count > 0 || CropArmed || CutLineArmed || (cloneTemplates != null && cloneTemplates.Count > 0) || FineTuneIds.Count > 0;
            // CropOwner is cleared along with the crop, so no listener keeps the box.
            pendingLeader = null; polyPts.Clear(); CropArmed = false; CropOwner = null; CutLineArmed = false; cloneTemplates = null;
            // Mouse capture is released only when a drag was in progress.
            if (dragStart.HasValue) { dragStart = null; dragKind = null; ReleaseMouseCapture(); }
            EndFineTune();
            InvalidateVisual();
            return any;
        }

        /// <summary>Deletes the selected welds, line, shape or sticker.</summary>
        public bool DeleteSelected()
        {
            var s = Session;
            if (s == null || Locked()) return false;
            bool done = false;
            // Each kind of selection is removed and cleared. done records whether anything was
            // actually removed.
            if (Selection.Count > 0) { done = s.RemoveMany(Selection.ToList()) > 0; Selection.Clear(); }
            if (SelectedLineId != null) { done |= s.RemoveLine(SelectedLineId); SelectedLineId = null; }
            if (SelectedShapeId != null) { done |= s.RemoveShape(SelectedShapeId); SelectedShapeId = null; }
            // Stickers notify through StickerMutated as well as Mutated.
            if (SelectedStickerId != null) { if (s.RemoveSticker(SelectedStickerId)) { done = true; NotifyStickerChanged(); } SelectedStickerId = null; }
            if (done) RaiseMutated();
            // Raised even when nothing was deleted, because the selection has been cleared.
            RaiseSelection();
            return done;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (Session == null) return;
            // Enter finishes a polyline or cloud in progress.
            if (e.Key == Key.Enter && polyPts.Count > 0) { FinishPolyline(); e.Handled = true; return; }
            // 1 DIP per key press, or 10 with Shift, converted to session units.
            double step = ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1) / Math.Max(0.1, Zoom);
            double dx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0, dy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;
            // Arrow keys move the fine-tune group when there is one, and otherwise the selected
            // welds.
            var ids = FineTuneIds.Count > 0 ? FineTuneIds.ToList() : Selection.ToList();
            if ((dx != 0 || dy != 0) && ids.Count > 0 && !Locked())
            {
                Session.BeginCompoundMutation();
                try { foreach (var id in ids) Session.MoveAnno(id, dx, dy); }
                finally { Session.EndCompoundMutation(true); }
                RaiseMutated();
                e.Handled = true;
            }
        }

        // ---------------- probes ----------------

        /// <summary>Draws a column cut line at x (points) on a page, as a click with the cut line armed would.</summary>
        public void SimulateCutLineAt(double x, int page)
        {
            // Page 0 or below means the current Page.
            int p = page > 0 ? page : Page;
            var h = CutLineDrawn; if (h != null) h(p, Math.Round(x, 2));
            InvalidateVisual();
        }

        /// <summary>Selects a crop box as a drag with the crop armed would (session units relative to the page; page 0 = the current one).</summary>
        public void SimulateCrop(double x1, double y1, double x2, double y2, int pinnedPage)
        {
            // The page also becomes the current Page, and the crop is disarmed as a real crop
            // would be.
            int p = pinnedPage > 0 ? pinnedPage : Page;
            Page = p;
            CropArmed = false;
            var h = CropRectSelected; if (h != null) h(x1, y1, x2, y2, PageDisplayW(p), PageDisplayH(p));
            InvalidateVisual();
        }
    }

    /// <summary>A one-line text prompt (text shapes).</summary>
    static class TextPrompt
    {
        /// <summary>multiLine: Shift+Enter starts a new line (Enter still confirms).</summary>
        public static string Ask(Window owner, string title, string def, bool multiLine = false)
        {
            var box = new System.Windows.Controls.TextBox { Text = def ?? "", MinWidth = 260, Margin = new Thickness(0, 0, 0, 10) };
            if (multiLine)
                box.PreviewKeyDown += (s, e) =>
                {
                    // Plain Enter is left to the default OK button, so it confirms.
                    if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Shift) == 0) return;
                    int at = box.CaretIndex;
                    // Inserts a newline at the caret without replacing any selected text.
                    box.Text = box.Text.Insert(at, "\n");
                    box.CaretIndex = at + 1;
                    e.Handled = true;
                };
            var ok = new System.Windows.Controls.Button { Content = "确定", IsDefault = true, MinWidth = 72, Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new System.Windows.Controls.Button { Content = "取消", IsCancel = true, MinWidth = 72 };
            var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok); buttons.Children.Add(cancel);
            var root = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
            root.Children.Add(box); root.Children.Add(buttons);
            var w = new Window { Title = title, Content = root, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen, Owner = owner };
            ok.Click += (s, e) => { w.DialogResult = true; };
            w.Loaded += (s, e) => box.Focus();
            // Returns null when the dialog is cancelled or closed, and the box's text when OK is
            // pressed.
            return w.ShowDialog() == true ? box.Text : null;
        }
    }
}
