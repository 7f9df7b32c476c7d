/*
 * Shows one PDF document as a scrolling canvas of page bitmaps, with the WeldLayer annotation
 * overlay drawn on top. Layout builds one slot rectangle per page from the crop-box size, the
 * scale, the zoom and the view rotation. The overlay's page delegates, hit-testing, scrolling and
 * rendering all read these slots, so Layout must run again after any change to zoom, mode,
 * rotation or document. RenderPage fetches a JPEG per page on a worker thread and caches it under
 * a key that includes the pixel density; ApplyImage shows it only if renderedAt still expects that
 * density. Annotations load in a background task into their own session, which the UI thread
 * adopts once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppUi
{
    /// <summary>
    /// One open document: a scrolling canvas of page images rendered by the annotation kernel, with
    /// the WeldLayer of the document's AnnotationSession on top. Single-page or continuous layout,
    /// zoom, view rotation, page navigation; the annotations load in the background.
    /// </summary>
    public class PdfTabView : Grid
    {
        /// <summary>Zoom scales the shown bitmaps at once and re-renders when the wheel settles.</summary>
        public static bool ZoomFast = Environment.GetEnvironmentVariable("TALROLOR_ZOOMFAST") != "0";
        /// <summary>Hardware rendering for the process (read by Program before the app starts).</summary>
        public static bool ZoomGpu = Environment.GetEnvironmentVariable("TALROLOR_ZOOMGPU") == "1";
        /// <summary>Milliseconds from each page change to its image being shown.</summary>
        public static readonly ConcurrentQueue<double> FlipTimes = new ConcurrentQueue<double>();

        /// <summary>Pages rendered ahead of a page change: the next two and the previous one.</summary>
        public static int[] PrefetchSet(int page) { return new[] { page + 1, page + 2, page - 1 }; }

        /// <summary>
        /// Margin in DIPs around the pages and between neighbouring slots.
        /// </summary>
        const double Gap = 12;

        readonly IPdfAnnotClient annot;
        readonly string kernelBinDir;
        readonly ScrollViewer scroll;
        readonly Canvas canvas;
        readonly List<Image> pageHosts = new List<Image>();
        /// <summary>
        /// Page to the pixels-per-point last requested. RenderPage uses it to skip repeat requests,
        /// and ApplyImage uses it to drop stale results; clearing it forces new renders.
        /// </summary>
        readonly Dictionary<int, double> renderedAt = new Dictionary<int, double>();
        /// <summary>
        /// Display-only rotation per page, always stored normalised by RotNorm; a missing page
        /// means 0.
        /// </summary>
        readonly Dictionary<int, int> viewRot = new Dictionary<int, int>();
        /// <summary>
        /// Filled by ExternalAnnotCountOnPage with "none" or "shown:n".
        /// </summary>
        readonly Dictionary<int, string> overlayState = new Dictionary<int, string>();
        readonly DispatcherTimer zoomSettleTimer;
        /// <summary>
        /// Slot rectangles in canvas DIPs, indexed by page - 1 and rebuilt by every Layout.
        /// </summary>
        readonly List<Rect> slots = new List<Rect>();
        bool panning, spacePan;
        Point panFrom; double panH, panV;
        double dpiScale = 1.0;
        double lastAppliedZoom;
        /// <summary>
        /// Lets the wheel flip pages in single mode at most once every 250 ms.
        /// </summary>
        DateTime lastWheelFlipAt = DateTime.MinValue;
        Stopwatch flipWatch;
        Task annoTask;
        /// <summary>
        /// AnnosPreviewLoaded is raised only once, when the first page image is applied.
        /// </summary>
        bool previewRaised;

        public PdfDocument Doc { get; private set; }
        public AnnotationSession Session { get; private set; }
        public WeldLayer Annos { get; private set; }
        public AnnoTool Tool { get; private set; }
        public Action<string> Notice;
        public string AnnosLoadNote { get; private set; }
        public bool LazyLoadComplete { get; private set; }

        public event Action<PdfTabView> AnnosLoaded;
        public event Action<PdfTabView> AnnosPreviewLoaded;
        public event Action<PdfTabView> PageChanged;
        public event Action<PdfTabView> ZoomChanged;
        public event Action<string> RotHint;

        public PdfTabView(IPdfAnnotClient annot, PdfDocument doc, string kernelBinDir)
        {
            this.annot = annot;
            this.kernelBinDir = kernelBinDir;
            Doc = doc;
            Session = new AnnotationSession { PageCount = doc.PageCount };
            canvas = new Canvas();
            canvas.SetResourceReference(Panel.BackgroundProperty, "Talrolor.CanvasBg");
            scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = canvas, Focusable = false };
            Children.Add(scroll);
            Annos = new WeldLayer { Session = Session };
            Panel.SetZIndex(Annos, 10);
            // The layer passes (x, y) and PageAt takes (y, x); only y matters in continuous mode.
            Annos.LocatePage = (x, y) => PageAt(y, x);
            Annos.PageLeftDip = p => SlotOf(p).X;
            Annos.PageTopDip = p => SlotOf(p).Y;
            Annos.PageWPt = p => DisplayPt(p).Width;
            Annos.PageHPt = p => DisplayPt(p).Height;
            Annos.ViewRotOf = RotOfPage;
            // In single mode only the current page accepts and shows annotations.
            Annos.PageVisible = p => Doc.View.Mode != ViewMode.Single || p == Doc.View.CurrentPage;
            // One Image per page is created up front and reused across layouts; only the pages
            // shown are added to the canvas.
            for (int i = 0; i < doc.PageCount; i++) pageHosts.Add(new Image { Stretch = Stretch.Fill });
            zoomSettleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            // ApplyZoom restarts this timer on each step, so it fires 180 ms after the last one.
            // It stops itself, which gives one full re-render per zoom gesture.
            zoomSettleTimer.Tick += (s, e) => { zoomSettleTimer.Stop(); Rerender(false, Doc.View.Zoom); };
            scroll.ScrollChanged += (s, e) => OnScrolled();
            scroll.PreviewMouseWheel += OnWheel;
            scroll.PreviewMouseDown += OnPanDown;
            scroll.PreviewMouseMove += OnPanMove;
            scroll.PreviewMouseUp += OnPanUp;
            // The device scale is known only once the control is attached to a presentation
            // source. M11 is device pixels per DIP, for example 1.5 at 144 DPI, so layout and
            // rendering are redone at device resolution.
            Loaded += (s, e) =>
            {
                var src = PresentationSource.FromVisual(this);
                if (src != null && src.CompositionTarget != null) dpiScale = src.CompositionTarget.TransformToDevice.M11;
                Annos.DpiScale = dpiScale;
                Layout();
                Rerender(false, Doc.View.Zoom);
            };
            // Slots exist at once so the overlay's delegates work before Loaded; the first render
            // waits for Loaded.
            Layout();
            SetTool(AnnoTool.Select);
            // The task is kept so EnsureAnnoReady can wait for it.
            annoTask = Task.Run(() => LoadAnnos());
        }

        // ---------------- annotations ----------------

        // Loaded off the UI thread into a session of its own; the UI thread moves it into Session (AdoptLoaded).
        AnnotationSession loadedAnnos;

        void LoadAnnos()
        {
            // Loading into a separate session keeps the worker thread away from Session, which the
            // UI thread reads and edits.
            var fresh = new AnnotationSession { PageCount = Doc.PageCount };
            try
            {
                AnnoLoader.LoadInto(fresh, Doc.Path, Doc.PageCount, annot, kernelBinDir, Doc, true);
                // Only the non-empty notes are joined.
                AnnosLoadNote = string.Join("；", new[] { fresh.LoadAdaptNote, fresh.SelfHealNote }.Where(x => !string.IsNullOrEmpty(x)));
            }
            catch (Exception e) { AnnosLoadNote = "标注读取失败：" + e.Message; }
            // The session is published even after a failure, so the UI still adopts it and raises
            // AnnosLoaded.
            loadedAnnos = fresh;
            // By the time this queued call runs, EnsureAnnoReady may already have adopted the
            // session. AdoptLoaded then returns false and the event is not raised a second time.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!AdoptLoaded()) return;
                var h = AnnosLoaded; if (h != null) h(this);
            }));
        }

        /// <summary>On the UI thread: moves the finished background load into Session, once.</summary>
        bool AdoptLoaded()
        {
            // The exchange takes the session and clears it in one atomic step, so only one of the
            // two callers ever gets it.
            var fresh = System.Threading.Interlocked.Exchange(ref loadedAnnos, null);
            if (fresh == null) return false;
            Session.TakeLoaded(fresh);
            Annos.ResetAnnoFastCaches();
            LazyLoadComplete = true;
            return true;
        }

        /// <summary>Waits for the background annotation load before an edit.</summary>
        public void EnsureAnnoReady()
        {
            // Blocks the UI thread for up to two minutes. After a timeout it carries on, and
            // AdoptLoaded returns false if nothing has been published yet.
            if (annoTask != null && !annoTask.IsCompleted) annoTask.Wait(120000);
            if (AdoptLoaded()) { var h = AnnosLoaded; if (h != null) h(this); }
        }

        // ---------------- layout ----------------

        double Scale { get { return Session.Scale > 0 ? Session.Scale : 1.6; } }

        /// <summary>The page's size in points as the file shows it (crop box, file rotation).</summary>
        Size DisplayPt(int page)
        {
            // Page numbers outside the document fall back to A4 portrait in points.
            if (page < 1 || page > Doc.PageCount) return new Size(595, 842);
            var p = Doc.Pages[page - 1];
            // Uses the crop-box extent when it is positive, otherwise the page's W or H. For
            // example, CbL 0 and CbR 612 give a width of 612.
            double w = p.CbR - p.CbL > 0 ? p.CbR - p.CbL : p.W, h = p.CbT - p.CbB > 0 ? p.CbT - p.CbB : p.H;
            // A file rotation of 90 modulo 180 swaps width and height.
            return p.Rot % 180 == 90 ? new Size(h, w) : new Size(w, h);
        }

        Size SlotSize(int page)
        {
            var d = DisplayPt(page);
            // Scale is Session.Scale when it is positive, else 1.6. An A4 page (595 × 842 pt) at
            // zoom 1 becomes 952 × 1347.2 DIP.
            double w = d.Width * Scale * Doc.View.Zoom, h = d.Height * Scale * Doc.View.Zoom;
            // The view rotation swaps the sides again, so file rotation 90 plus view rotation 90
            // shows the page's unrotated shape.
            return RotOfPage(page) % 180 == 90 ? new Size(h, w) : new Size(w, h);
        }

        /// <summary>
        /// An unknown page gets a 1 × 1 rectangle at the origin instead of an exception.
        /// </summary>
        Rect SlotOf(int page) { return page >= 1 && page <= slots.Count ? slots[page - 1] : new Rect(0, 0, 1, 1); }

        int PageAt(double y, double x = 0)
        {
            // In single mode every point belongs to the current page.
            if (Doc.View.Mode == ViewMode.Single) return Doc.View.CurrentPage;
            // The first slot whose bottom plus half the gap lies below y wins, so the upper half
            // of a gap counts with the page above. Points past the last slot return the last page,
            // and no slots return 0.
            for (int i = 0; i < slots.Count; i++) if (y < slots[i].Bottom + Gap / 2) return i + 1;
            return slots.Count;
        }

        void Layout()
        {
            int cur = Doc.View.CurrentPage;
            // Calls Doc.PageInfo for the current page and its prefetch neighbours before any sizes
            // are read. PrefetchSet can yield 0 or PageCount + 1, so numbers outside 1..PageCount
            // are skipped.
            foreach (int p in new[] { cur }.Concat(PrefetchSet(cur))) if (p >= 1 && p <= Doc.PageCount) Doc.PageInfo(p);
            slots.Clear();
            double maxW = 0;
            // The canvas is as wide as the widest slot, and narrower pages are centred inside it.
            for (int p = 1; p <= Doc.PageCount; p++) maxW = Math.Max(maxW, SlotSize(p).Width);
            double y = Gap, width = maxW + 2 * Gap;
            // The children are rebuilt on every call; Annos is added back last so it sits above
            // the pages.
            canvas.Children.Clear();
            for (int p = 1; p <= Doc.PageCount; p++)
            {
                var sz = SlotSize(p);
                bool shown = Doc.View.Mode != ViewMode.Single || p == cur;
                // Hidden pages in single mode still get a slot at the top margin, so SlotOf and
                // the overlay delegates keep working for them.
                var r = new Rect((width - sz.Width) / 2, shown ? y : Gap, sz.Width, sz.Height);
                slots.Add(r);
                var img = pageHosts[p - 1];
                // Hidden pages are not placed, and their Image stays off the canvas.
                if (!shown) continue;
                img.Width = sz.Width; img.Height = sz.Height;
                Canvas.SetLeft(img, r.X); Canvas.SetTop(img, r.Y);
                // A white bordered sheet sits under each image, so the page shows as blank paper
                // until its bitmap arrives.
                var paper = new Border { Width = sz.Width, Height = sz.Height, Background = Brushes.White, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5) };
                Canvas.SetLeft(paper, r.X); Canvas.SetTop(paper, r.Y);
                canvas.Children.Add(paper);
                canvas.Children.Add(img);
                y += sz.Height + Gap;
            }
            canvas.Width = width;
            // The canvas stays at least two gaps tall even with no page placed.
            canvas.Height = Math.Max(y, Gap * 2);
            // The overlay spans the whole canvas and shares the slots' DIP coordinates.
            Annos.Width = canvas.Width; Annos.Height = canvas.Height;
            Annos.Zoom = Doc.View.Zoom;
            canvas.Children.Add(Annos);
            Annos.InvalidateAll();
        }

        public void ApplyCanvasBrush(Brush b) { canvas.Background = b; }

        // ---------------- rendering ----------------

        /// <summary>Renders the pages in view (and those around them) at the given zoom; force drops the rendered images first.</summary>
        public void Rerender(bool force, double zoom)
        {
            // A new zoom changes every slot, so the layout is redone before the render requests.
            if (Math.Abs(zoom - Doc.View.Zoom) > 1e-9) { Doc.View.SetZoom(zoom); Layout(); }
            // With force, RenderPage can no longer skip pages whose density matches.
            if (force) renderedAt.Clear();
            // Distinct keeps a page that is both visible and prefetched from being requested
            // twice.
            foreach (int p in PagesInView().Concat(PrefetchSet(Doc.View.CurrentPage)).Distinct())
                if (p >= 1 && p <= Doc.PageCount) RenderPage(p);
            lastAppliedZoom = Doc.View.Zoom;
        }

        IEnumerable<int> PagesInView()
        {
            if (Doc.View.Mode == ViewMode.Single) { yield return Doc.View.CurrentPage; yield break; }
            // The viewport height is treated as at least 200, so some pages are picked even before
            // layout has given the viewport a size.
            double top = scroll.VerticalOffset, bottom = top + Math.Max(200, scroll.ViewportHeight);
            for (int i = 0; i < slots.Count; i++) if (slots[i].Bottom >= top && slots[i].Top <= bottom) yield return i + 1;
        }

        /// <summary>
        /// The requested density is scale × zoom × device scale; for example 1.6 × 1.5 × 1.25 = 3
        /// px/pt, which puts A4's long side at 2526 px.
        /// </summary>
        void RenderPage(int page)
        {
            double pxPerPt = Scale * Doc.View.Zoom * dpiScale;
            var d = DisplayPt(page);
            double longSide = Math.Max(d.Width, d.Height) * pxPerPt;
            // Caps the long side at 4096 px. At 6 px/pt an A4 page would be 5052 px long, so the
            // density drops to about 4.865 px/pt; Stretch.Fill scales the smaller bitmap up to the
            // slot.
            if (longSide > 4096) pxPerPt *= 4096 / longSide;
            double done;
            // A request at the same density, even one still in flight, is not repeated.
            if (renderedAt.TryGetValue(page, out done) && Math.Abs(done - pxPerPt) < 1e-6) return;
            // Recorded before the worker starts, so later calls skip this page and ApplyImage can
            // tell a stale result.
            renderedAt[page] = pxPerPt;
            // The rotation is captured now and is baked into the pixels when the image is applied.
            int rot = RotOfPage(page);
            // Whole pages take col/row -1 so they never meet a tile (the warm-up's tile 0,0 of page 1).
            string key = TileCache.Key(Doc.CacheStamp, Doc.DocId, page, (int)Math.Round(pxPerPt * 1000), -1, -1);
            string path = Doc.Path;
            Task.Run(() =>
            {
                byte[] jpg;
                if (!Doc.Cache.TryGet(key, out jpg))
                {
                    var r = annot.RenderPage(path, page, pxPerPt, 85);
                    string url = r != null && r.ContainsKey("dataUrl") ? Convert.ToString(r["dataUrl"]) : null;
                    // Without a data URL nothing is applied, and the page keeps its previous
                    // image.
                    if (string.IsNullOrEmpty(url)) return;
                    // The base64 payload follows the first comma of the data URL.
                    jpg = Convert.FromBase64String(url.Substring(url.IndexOf(',') + 1));
                    Doc.Cache.Put(key, jpg);
                }
                // The image is set on the UI thread, together with the density and rotation
                // captured for this request.
                Dispatcher.BeginInvoke(new Action(() => ApplyImage(page, jpg, rot, pxPerPt)));
            });
        }

        void ApplyImage(int page, byte[] jpg, int rot, double pxPerPt)
        {
            double want;
            // Drops results a later zoom or rotation has replaced: the recorded density must still
            // match, and anything cleared from renderedAt counts as stale.
            if (!renderedAt.TryGetValue(page, out want) || Math.Abs(want - pxPerPt) > 1e-6 || page > pageHosts.Count) return;
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the whole stream during EndInit, and Freeze makes the bitmap
                // immutable.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(jpg);
                bi.EndInit();
                bi.Freeze();
                pageHosts[page - 1].Source = RotatePixels(bi, rot);
            }
            catch (Exception e) { var n = Notice; if (n != null) n("页面渲染失败：" + e.Message); return; }
            PerfTiming.MarkFirstTile(page);
            // Records the flip time only when the current page arrives, and only once per
            // GotoPage.
            if (page == Doc.View.CurrentPage && flipWatch != null) { FlipTimes.Enqueue(flipWatch.Elapsed.TotalMilliseconds); flipWatch = null; }
            if (!previewRaised) { previewRaised = true; var h = AnnosPreviewLoaded; if (h != null) h(this); }
        }

        /// <summary>The image turned by a multiple of 90°.</summary>
        public static BitmapSource RotatePixels(BitmapSource img, int rot)
        {
            int r = RotNorm(rot);
            // At 0° or with no image, the same object is returned.
            if (r == 0 || img == null) return img;
            var tb = new TransformedBitmap(img, new RotateTransform(r));
            tb.Freeze();
            return tb;
        }

        /// <summary>
        /// Wraps into 0..359 and rounds down to a multiple of 90: -90 gives 270, 450 gives 90 and
        /// 100 gives 90.
        /// </summary>
        public static int RotNorm(int rot) { return ((rot % 360) + 360) % 360 / 90 * 90; }

        /// <summary>The view rotation of a page (degrees, display only).</summary>
        public int RotOfPage(int page) { int r; return viewRot.TryGetValue(page, out r) ? r : 0; }

        public void RotateFile(int deg)
        {
            // Adds the step to each page's own rotation, so pages turned one by one keep their
            // offsets.
            for (int p = 1; p <= Doc.PageCount; p++) viewRot[p] = RotNorm(RotOfPage(p) + deg);
            AfterRotate();
        }

        public void RotatePage(int deg)
        {
            int p = Doc.View.CurrentPage;
            viewRot[p] = RotNorm(RotOfPage(p) + deg);
            AfterRotate();
        }

        void AfterRotate()
        {
            // Rotation is baked into the bitmaps, so every page has to be rendered again.
            renderedAt.Clear();
            Layout();
            Rerender(true, Doc.View.Zoom);
            int r = RotOfPage(Doc.View.CurrentPage);
            // The hint reports either a return to 0° or the new angle, and says that annotating is
            // blocked while the view is rotated.
            var h = RotHint; if (h != null) h(r == 0 ? "视图已转回 0°，可以继续标注" : "视图已旋转 " + r + "°（只改显示，不改文件）；旋转视图下不能标注");
        }

        /// <summary>Reopens the file (after it was rewritten) and renders again.</summary>
        public void ReloadDocument()
        {
            // The kernel keeps an opened file by its path: close it, or the rebind reads the old file.
            try { annot.CloseDoc(Doc.Path); } catch { }
            // Drops the old images so the rewritten file is rendered from scratch.
            Doc.RebindTo(Doc.Path);
            renderedAt.Clear();
            Layout();
            Rerender(true, Doc.View.Zoom);
        }

        // ---------------- navigation ----------------

        void OnScrolled()
        {
            if (Doc.View.Mode != ViewMode.Single && slots.Count > 0)
            {
                // The page under a probe point a third of the viewport down, capped at 200 DIP,
                // becomes the current page. For example, a 900 DIP viewport at offset 1000 probes
                // y = 1200.
                int p = PageAt(scroll.VerticalOffset + Math.Min(scroll.ViewportHeight / 3, 200));
                Doc.View.ScrollOffset = scroll.VerticalOffset;
                // PageChanged is raised only when the page actually changes.
                if (p != Doc.View.CurrentPage) { Doc.View.CurrentPage = p; Annos.Page = p; RaisePage(); }
            }
            // Every scroll asks for the newly visible pages; pages already rendered at this
            // density are skipped inside RenderPage.
            Rerender(false, Doc.View.Zoom);
        }

        void RaisePage() { var h = PageChanged; if (h != null) h(this); }

        /// <summary>Shows a page (clamped) at the top of the view; smooth is accepted for callers that ask for a plain jump (false).</summary>
        public void GotoPage(int page, bool smooth = true)
        {
            int before = Doc.View.CurrentPage;
            Doc.View.GotoPage(page);
            Annos.Page = Doc.View.CurrentPage;
            // ApplyImage reads this stopwatch when the new current page's image arrives.
            flipWatch = Stopwatch.StartNew();
            // Single mode places only the current page, so the layout is redone. Continuous mode
            // scrolls so the gap above the slot is just in view.
            if (Doc.View.Mode == ViewMode.Single) { Layout(); scroll.ScrollToVerticalOffset(0); }
            else scroll.ScrollToVerticalOffset(SlotOf(Doc.View.CurrentPage).Y - Gap);
            Rerender(false, Doc.View.Zoom);
            // PageChanged is raised only when the page actually changes.
            if (before != Doc.View.CurrentPage) RaisePage();
        }

        public void PrevPage() { GotoPage(Doc.View.CurrentPage - 1); }
        public void NextPage() { GotoPage(Doc.View.CurrentPage + 1); }

        /// <summary>Space: one screen down, then on to the next page at its end.</summary>
        public void ScrollSpace()
        {
            // Being within 1 DIP of the end counts as reaching it.
            if (scroll.VerticalOffset + scroll.ViewportHeight >= scroll.ExtentHeight - 1) NextPage();
            else ScrollByViewport(0.9);
        }

        public void ScrollByViewport(double f) { scroll.ScrollToVerticalOffset(scroll.VerticalOffset + scroll.ViewportHeight * f); }

        public void SetMode(ViewMode m)
        {
            Doc.View.SetMode(m);
            Layout();
            // Places the view on the current page in the new mode.
            GotoPage(Doc.View.CurrentPage);
        }

        public void SetTool(AnnoTool t)
        {
            Tool = t;
            Annos.Tool = t;
            // The arrow cursor is used for Select and None, and a crosshair for the drawing tools.
            Annos.Cursor = t == AnnoTool.Select || t == AnnoTool.None ? Cursors.Arrow : Cursors.Cross;
        }

        // ---------------- zoom and pan ----------------

        void ApplyZoom(double z, Point? anchor)
        {
            double old = Doc.View.Zoom;
            Doc.View.SetZoom(z);
            // If the view's zoom did not change, the method stops with no layout, scroll or event.
            if (Math.Abs(old - Doc.View.Zoom) < 1e-9) return;
            var a = anchor ?? new Point(scroll.ViewportWidth / 2, scroll.ViewportHeight / 2);
            double k = Doc.View.Zoom / old;
            // Keeps the content under the anchor fixed. With offset 100, anchor 300 and zoom 1 →
            // 1.2, the new offset is (100 + 300) × 1.2 − 300 = 180.
            double h = (scroll.HorizontalOffset + a.X) * k - a.X, v = (scroll.VerticalOffset + a.Y) * k - a.Y;
            Layout();
            scroll.ScrollToHorizontalOffset(h);
            scroll.ScrollToVerticalOffset(v);
            // In fast mode the old bitmaps are stretched to the new slots, and a full render
            // follows once the wheel has been still for 180 ms.
            if (ZoomFast) { zoomSettleTimer.Stop(); zoomSettleTimer.Start(); }
            else Rerender(false, Doc.View.Zoom);
            var ev = ZoomChanged; if (ev != null) ev(this);
        }

        public void ZoomBy(bool zoomIn) { WheelZoomStep(zoomIn); }

        /// <summary>One zoom step (0.2 by default) about an anchor in the viewport (its centre when null).</summary>
        public void WheelZoomStep(bool zoomIn, double step = 0, Point? anchor = null)
        {
            // A step of zero or less uses ViewState.ZoomStepSize.
            double s = step > 0 ? step : ViewState.ZoomStepSize;
            ApplyZoom(Doc.View.Zoom + (zoomIn ? s : -s), anchor);
        }

        public void ResetZoom() { ApplyZoom(1.0, null); }

        public void FitWidth()
        {
            var d = DisplayPt(Doc.View.CurrentPage);
            // Fits the page width inside the viewport minus both gaps and 20 DIP. At 1000 DIP and
            // 595 pt × 1.6 this gives (1000 − 24 − 20) / 952 ≈ 1.004.
            if (scroll.ViewportWidth > 0) ApplyZoom((scroll.ViewportWidth - 2 * Gap - 20) / (d.Width * Scale), null);
        }

        public void FitPage()
        {
            var d = DisplayPt(Doc.View.CurrentPage);
            if (scroll.ViewportWidth > 0 && scroll.ViewportHeight > 0)
                ApplyZoom(Math.Min((scroll.ViewportWidth - 2 * Gap) / (d.Width * Scale), (scroll.ViewportHeight - 2 * Gap) / (d.Height * Scale)), null);
            // Runs even when the viewport has no size yet, so the view still lands on the current
            // page.
            GotoPage(Doc.View.CurrentPage);
        }

        void OnWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl+wheel zooms about the mouse position and keeps the ScrollViewer from scrolling.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                WheelZoomStep(e.Delta > 0, 0, e.GetPosition(scroll));
                e.Handled = true;
                return;
            }
            // In single mode, wheeling past either end of the page flips to the next or previous
            // page. The 250 ms gap lets one wheel burst flip only one page; otherwise the event is
            // left for normal scrolling.
            if (Doc.View.Mode == ViewMode.Single && (DateTime.Now - lastWheelFlipAt).TotalMilliseconds > 250)
            {
                bool atEnd = e.Delta < 0 && scroll.VerticalOffset + scroll.ViewportHeight >= scroll.ExtentHeight - 1;
                bool atTop = e.Delta > 0 && scroll.VerticalOffset <= 0;
                if (atEnd || atTop) { lastWheelFlipAt = DateTime.Now; if (atEnd) NextPage(); else PrevPage(); e.Handled = true; }
            }
        }

        /// <summary>Space held: the left button pans instead of using the tool.</summary>
        public void SetSpacePan(bool on) { spacePan = on; scroll.Cursor = on ? Cursors.Hand : null; }

        void OnPanDown(object sender, MouseButtonEventArgs e)
        {
            // The middle button always pans; the left button pans only while Space is held.
            if (e.ChangedButton == MouseButton.Middle || (spacePan && e.ChangedButton == MouseButton.Left))
            {
                panning = true;
                panFrom = e.GetPosition(scroll); panH = scroll.HorizontalOffset; panV = scroll.VerticalOffset;
                // Capturing the mouse keeps move and up events coming when the pointer leaves the
                // viewer.
                scroll.CaptureMouse();
                e.Handled = true;
            }
        }

        void OnPanMove(object sender, MouseEventArgs e)
        {
            if (!panning) return;
            var p = e.GetPosition(scroll);
            // The content follows the pointer: dragging right by 50 DIP lowers the horizontal
            // offset by 50.
            scroll.ScrollToHorizontalOffset(panH - (p.X - panFrom.X));
            scroll.ScrollToVerticalOffset(panV - (p.Y - panFrom.Y));
        }

        void OnPanUp(object sender, MouseButtonEventArgs e)
        {
            if (!panning) return;
            panning = false;
            scroll.ReleaseMouseCapture();
            e.Handled = true;
        }

        // ---------------- page raster for stickers ----------------

        bool Raster(int page, out int w, out int h, out byte[] px, out string err)
        {
            // The out values are set first so every failure path returns defined values.
            w = h = 0; px = null; err = null;
            // Renders at a fixed 1.0 density; callers get pixels per point from the returned
            // width.
            var r = annot.RenderPage(Doc.Path, page, 1.0, 90);
            string url = r != null && r.ContainsKey("dataUrl") ? Convert.ToString(r["dataUrl"]) : null;
            // The client's "error" text is used when present, otherwise a default message.
            if (string.IsNullOrEmpty(url)) { err = r != null && r.ContainsKey("error") ? Convert.ToString(r["error"]) : "渲染失败"; return false; }
            if (!GlmPix.Decode(url, out w, out h, out px)) { err = "页面图解码失败"; return false; }
            return true;
        }

        /// <summary>Occupancy grid of a page for sticker placement (points): page ink, stickers, weld bubbles and leaders.</summary>
        public TietuOcc BuildTietuOcc(int page, out string err)
        {
            int w, h; byte[] px;
            // If the page cannot be rasterised, the method returns null with err set.
            if (!Raster(page, out w, out h, out px, out err)) return null;
            var d = DisplayPt(page);
            // ppu is raster pixels per point, with the width floored at 1. Bubble and leader
            // coordinates are divided by k to turn them into points, while sticker rectangles are
            // used as stored.
            double ppu = w / Math.Max(1, d.Width), k = Scale;
            var rects = Session.Stickers.Where(s => s != null && s.Page == page).Select(s => new OccStampRect { X = s.X, Y = s.Y, W = s.W, H = s.H }).ToList();
            // Bubbles without a size use 32; the radius is half the size, converted to points.
            var circles = Session.Annos.Where(a => a != null && a.Page == page && !a.External).Select(a => new OccStampCircle { X = a.BubbleX / k, Y = a.BubbleY / k, R = (a.Size > 0 ? a.Size : 32) / 2 / k }).ToList();
            // Each leader is a segment from its leader point to the bubble centre, with a
            // half-width of 2.
            var lines = Session.Annos.Where(a => a != null && a.Page == page && !a.External && a.HasLeader).Select(a => new OccStampLine { X1 = a.LeaderX / k, Y1 = a.LeaderY / k, X2 = a.BubbleX / k, Y2 = a.BubbleY / k, HW = 2 }).ToList();
            return TietuPlaceCore.BuildOcc(px, w, h, ppu, 10, rects, circles, lines);
        }

        /// <summary>Share of white page pixels in a rectangle (points); null when the page can't be rendered.</summary>
        public double? PageBlankRatio(int page, double x, double y, double w, double h)
        {
            int pw, ph; byte[] px; string err;
            if (!Raster(page, out pw, out ph, out px, out err)) return null;
            double ppu = pw / Math.Max(1, DisplayPt(page).Width);
            // The start is truncated and the end rounded up, so partly covered pixels count, and
            // both are clamped to the raster. With ppu 2, x 10.3 and w 5, the columns run from 20
            // to 31.
            int x0 = Math.Max(0, (int)(x * ppu)), y0 = Math.Max(0, (int)(y * ppu)), x1 = Math.Min(pw, (int)Math.Ceiling((x + w) * ppu)), y1 = Math.Min(ph, (int)Math.Ceiling((y + h) * ppu));
            long white = 0, all = 0;
            for (int yy = y0; yy < y1; yy++)
                for (int xx = x0; xx < x1; xx++, all++)
                {
                    // The pixels are 4 bytes each, row by row.
                    int i = (yy * pw + xx) * 4;
                    // A grey level of 245 or above counts as white.
                    if (GlmPix.Grey(px, i) >= 245) white++;
                }
            // An empty box, such as one fully off the page or of zero size, gives null.
            return all == 0 ? (double?)null : (double)white / all;
        }

        // ---------------- third-party annotations ----------------

        /// <summary>Annotations on a page that are not this program's (welds, stickers, shapes).</summary>
        public int ExternalAnnotCountOnPage(int page)
        {
            var r = annot.Annots(Doc.Path, page);
            var list = r != null && r.ContainsKey("annots") ? r["annots"] as System.Collections.IEnumerable : null;
            int n = 0;
            if (list != null)
                foreach (var o in list)
                {
                    var d = o as Dictionary<string, object>;
                    string name = d != null && d.ContainsKey("name") ? Convert.ToString(d["name"]) : "";
                    // Names with any of the three prefixes count as this program's; every other
                    // name, including a missing one, is counted.
                    if (!name.StartsWith("TALROLOR_", StringComparison.Ordinal) && !name.StartsWith("CPXSTK_", StringComparison.Ordinal) && !name.StartsWith("cpxob_", StringComparison.Ordinal)) n++;
                }
            // The count is remembered per page for ExternalOverlayState and ExternalOverlayCount.
            overlayState[page] = n > 0 ? "shown:" + n : "none";
            return n;
        }

        /// <summary>
        /// Counts the pages whose last query found at least one third-party annotation.
        /// </summary>
        public int ExternalOverlayCount { get { return overlayState.Count(kv => kv.Value.StartsWith("shown", StringComparison.Ordinal)); } }

        /// <summary>
        /// Pages never queried report "unknown".
        /// </summary>
        public string ExternalOverlayState(int page) { string s; return overlayState.TryGetValue(page, out s) ? s : "unknown"; }

        /// <summary>Saves the page's third-party annotations, rendered alone, to an image file.</summary>
        public bool SaveExternalOverlayPng(int page, string path)
        {
            try
            {
                // Rendered at the view scale, without zoom or device scale.
                var r = annot.RenderAnnots(Doc.Path, page, Scale, 90);
                string url = r != null && r.ContainsKey("dataUrl") ? Convert.ToString(r["dataUrl"]) : null;
                if (string.IsNullOrEmpty(url)) return false;
                // Any failure while rendering, decoding or writing the file makes the method
                // return false.
                File.WriteAllBytes(path, Convert.FromBase64String(url.Substring(url.IndexOf(',') + 1)));
                return true;
            }
            catch { return false; }
        }
    }
}
