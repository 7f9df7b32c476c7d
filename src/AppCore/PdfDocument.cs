/*
 * Holds an opened PDF for viewing. PdfDocument asks the annotation kernel for the page count and
 * sizes and keeps one DocPage per page. Each page's rotation and crop box are filled in the first
 * time PageInfo asks for them. A ViewState tracks page, zoom and scroll, and the document sets its
 * page count after each successful open or rebind. A TileCache keeps rendered tiles whose keys
 * carry CacheStamp, so after rebinding to a changed file the earlier tiles no longer match. A
 * document is created only through Open, and Dispose releases the file in the kernel once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore
{
    public enum ViewMode { Single, Continuous, Thumbnails }

    /// <summary>Geometry of one page in points: the unrotated size, /Rotate in degrees and the crop box corners.</summary>
    public class DocPage
    {
        public double W;
        public double H;
        public int Rot;
        /// <summary>
        /// Crop box as left, bottom, right, top. Page() sets it to the whole page, 0,0 to W,H,
        /// until the kernel reports one.
        /// </summary>
        public double CbL, CbB, CbR, CbT;
        /// <summary>True once rotation and crop box came from the kernel's pagesize.</summary>
        internal bool Measured;
    }

    /// <summary>The viewport of a document: current page, zoom, layout mode, scroll and pan.</summary>
    public class ViewState
    {
        public const double MinZoom = 0.1, MaxZoom = 8.0, ZoomStepSize = 0.2;
        public int PageCount;
        public int CurrentPage = 1;
        public double Zoom = 1.0;
        public ViewMode Mode = ViewMode.Continuous;
        /// <summary>Vertical scroll offset of the continuous layout.</summary>
        public double ScrollOffset;
        public double PanX, PanY;

        /// <summary>
        /// Clamps to MinZoom..MaxZoom, then rounds to six places so repeated steps do not drift.
        /// Stepping in from 0.1 gives 0.1 + 0.2 = 0.30000000000000004, which is stored as 0.3; from
        /// 7.9 the step clamps to 8.0.
        /// </summary>
        public void SetZoom(double z) { Zoom = Math.Round(Math.Max(MinZoom, Math.Min(MaxZoom, z)), 6); }
        public void ZoomStep(bool zoomIn) { SetZoom(Zoom + (zoomIn ? ZoomStepSize : -ZoomStepSize)); }
        /// <summary>
        /// Single and thumbnail modes do not use the continuous scroll offset, so it is reset to 0
        /// whenever the mode is not continuous.
        /// </summary>
        public void SetMode(ViewMode m) { Mode = m; if (m != ViewMode.Continuous) ScrollOffset = 0; }

        public void GotoPage(int p)
        {
            // Clamped to 1..PageCount; while PageCount is still 0, only the lower bound applies.
            // Single mode starts each page at its top with no pan.
            CurrentPage = Math.Max(1, PageCount > 0 ? Math.Min(PageCount, p) : p);
            if (Mode == ViewMode.Single) { ScrollOffset = 0; PanX = 0; PanY = 0; }
        }
        public void NextPage() { GotoPage(CurrentPage + 1); }
        public void PrevPage() { GotoPage(CurrentPage - 1); }

        /// <summary>Scroll offset of the top of a page in the continuous layout (pages pageH high, gap apart).</summary>
        public double ScrollForPage(int page, double pageH, double gap) { return Math.Max(0, page - 1) * (pageH + gap); }

        /// <summary>The page at the current scroll offset of the continuous layout.</summary>
        public int PageAtScroll(double pageH, double gap)
        {
            double step = pageH + gap;
            // The page is the floor of offset over step, plus one. The 1e-6 keeps an offset made
            // by ScrollForPage on its own page despite rounding. Example: with pageH 800 and gap
            // 10, page 3 starts at 1620, and floor(1620.000001 / 810) + 1 = 3. A zero or negative
            // step gives page 1.
            int p = step > 0 ? (int)Math.Floor((ScrollOffset + 1e-6) / step) + 1 : 1;
            return Math.Max(1, PageCount > 0 ? Math.Min(PageCount, p) : p);
        }

        public void PanBy(double dx, double dy) { PanX += dx; PanY += dy; }
    }

    /// <summary>Rendered JPEG tiles of a document, by key, within a byte budget (oldest out first).</summary>
    public class TileCache
    {
        /// <summary>
        /// Budget defaults to 256 MiB of JPEG bytes. A change to it is applied at the next Put.
        /// </summary>
        public long Budget = 256L * 1024 * 1024;
        public long Hits { get; private set; }
        public long Misses { get; private set; }
        public long UsedBytes { get; private set; }
        private readonly Dictionary<string, byte[]> tiles = new Dictionary<string, byte[]>();
        /// <summary>
        /// Keys in insertion order, oldest first. Put moves a replaced key to the end but TryGet
        /// does not, so eviction follows the order of writes, not reads.
        /// </summary>
        private readonly LinkedList<string> order = new LinkedList<string>();
        /// <summary>
        /// Guards tiles, order and the counters, so Put and TryGet can be called from different
        /// threads.
        /// </summary>
        private readonly object gate = new object();

        public static string Key(long stamp, string docId, int page, int zoom, int col, int row)
        {
            // The stamp and document id lead the key, so tiles of another document, or of the same
            // file before it changed, never match current ones.
            return stamp + "|" + docId + "|" + page + "|" + zoom + "|" + col + "|" + row;
        }

        public void Put(string key, byte[] jpeg)
        {
            if (key == null || jpeg == null) return;
            lock (gate)
            {
                byte[] old;
                // Replacing a key first takes its old bytes out of the total and out of the order,
                // so UsedBytes stays the sum of the held tiles.
                if (tiles.TryGetValue(key, out old)) { UsedBytes -= old.Length; order.Remove(key); }
                tiles[key] = jpeg; order.AddLast(key); UsedBytes += jpeg.Length;
                // Evicts the oldest tiles while over budget, but never the tile just added, so a
                // single tile larger than Budget is still kept on its own.
                while (UsedBytes > Budget && order.Count > 1)
                {
                    string k = order.First.Value; order.RemoveFirst();
                    UsedBytes -= tiles[k].Length; tiles.Remove(k);
                }
            }
        }

        public bool TryGet(string key, out byte[] jpeg)
        {
            lock (gate)
            {
                // A null key counts as a miss.
                if (key != null && tiles.TryGetValue(key, out jpeg)) { Hits++; return true; }
                jpeg = null; Misses++; return false;
            }
        }
    }

    /// <summary>A PDF opened through the annotation kernel: path, pages, view state and tile cache.</summary>
    public sealed class PdfDocument : IDisposable
    {
        private readonly IPdfAnnotClient annot;
        public string Path { get; private set; }
        public bool Opened { get; private set; }
        public string LastError { get; private set; }
        public string Backend { get { return annot != null ? annot.Backend : ""; } }
        public List<DocPage> Pages { get; private set; }
        public int PageCount { get { return Pages.Count; } }
        public ViewState View { get; private set; }
        public TileCache Cache { get; private set; }
        /// <summary>Changes whenever the file behind the document changes, so old tiles stop matching.</summary>
        public long CacheStamp { get; private set; }
        /// <summary>
        /// DocId is random per instance and is kept across RebindTo, so tile keys rely on
        /// CacheStamp to tell the files apart.
        /// </summary>
        public string DocId { get; private set; }
        /// <summary>The file is a compatible export (annotations flattened, data in the attachment).</summary>
        public bool IsCompatExport { get; set; }

        private PdfDocument(IPdfAnnotClient annot, string path)
        {
            this.annot = annot;
            Path = path;
            Pages = new List<DocPage>();
            View = new ViewState();
            Cache = new TileCache();
            DocId = Guid.NewGuid().ToString("N");
        }

        public static PdfDocument Open(IPdfAnnotClient annot, string path)
        {
            // Open always returns a document. When loading fails, Opened stays false and LastError
            // says why, so callers check Opened.
            var d = new PdfDocument(annot, path);
            d.Load(path);
            return d;
        }

        private bool Load(string path)
        {
            List<DocPage> pages;
            string err;
            if (!OpenPages(path, out pages, out err)) { LastError = err; return false; }
            Path = path; Pages = pages; Opened = true; LastError = null;
            CacheStamp = StampOf(path);
            View.PageCount = pages.Count;
            // State is replaced only after OpenPages succeeds, and this call clamps the kept
            // current page into the new page count.
            View.GotoPage(View.CurrentPage);
            return true;
        }

        private bool OpenPages(string path, out List<DocPage> pages, out string err)
        {
            pages = null; err = null;
            // Each failure sets err and returns false without touching the document's state.
            if (annot == null) { err = "no-client"; return false; }
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { err = "文件不存在: " + path; return false; }
            Dictionary<string, object> r;
            try { r = annot.Open(path); }
            catch (Exception e) { err = e.Message; return false; }
            // A missing answer, or one without a true ok, reports the answer's error text, else
            // the client's LastError, else open-fail.
            if (r == null || !Truthy(r, "ok")) { err = r != null && r.ContainsKey("error") ? Convert.ToString(r["error"]) : (annot.LastError ?? "open-fail"); return false; }
            int n = r.ContainsKey("pages") ? Convert.ToInt32(r["pages"]) : 0;
            if (n <= 0) { err = "no-pages"; return false; }
            pages = new List<DocPage>();
            var sizes = r.ContainsKey("sizes") ? r["sizes"] as IEnumerable : null;
            // Sizes beyond the page count are ignored, and an entry that is not a dictionary
            // leaves a null slot.
            if (sizes != null)
                foreach (object o in sizes)
                {
                    var s = o as Dictionary<string, object>;
                    pages.Add(s == null ? null : Page(Num(s, "w", 0), Num(s, "h", 0), 0, null));
                    if (pages.Count == n) break;
                }
            while (pages.Count < n) pages.Add(null);
            // A page with no known size copies the previous page's size, and a first page without
            // one gets 595×842 points (A4 portrait). Example: n = 3 with sizes [A, not-a-dict]
            // gives A, A, A.
            for (int i = 0; i < n; i++)
                if (pages[i] == null) pages[i] = i > 0 ? Page(pages[i - 1].W, pages[i - 1].H, 0, null) : Page(595, 842, 0, null);
            return true;
        }

        private static DocPage Page(double w, double h, int rot, double[] cb)
        {
            // Non-positive sizes fall back to A4 portrait. A crop box array, when one is given,
            // must hold at least four numbers.
            if (w <= 0) w = 595;
            if (h <= 0) h = 842;
            return new DocPage { W = w, H = h, Rot = rot, CbL = cb != null ? cb[0] : 0, CbB = cb != null ? cb[1] : 0, CbR = cb != null ? cb[2] : w, CbT = cb != null ? cb[3] : h };
        }

        /// <summary>Geometry of a page (1-based, clamped); rotation and crop box are asked of the kernel once per page.</summary>
        public DocPage PageInfo(int page)
        {
            // With no pages, as after a failed open, a fresh A4 page is returned and nothing is
            // stored.
            if (Pages.Count == 0) return Page(595, 842, 0, null);
            int i = Math.Max(1, Math.Min(Pages.Count, page)) - 1;
            DocPage p = Pages[i];
            // A measured page, and any page of a document that is not open, is returned as stored
            // without asking the kernel.
            if (p.Measured || !Opened) return p;
            try
            {
                var r = annot.PageSize(Path, i + 1);
                if (r != null && Truthy(r, "ok"))
                {
                    // The kernel answer may nest w and h under size or carry them at the top
                    // level. rot is read from the top level when present there, else from the same
                    // place as the size.
                    var sz = r.ContainsKey("size") ? r["size"] as Dictionary<string, object> : r;
                    int rot = (int)Num(r.ContainsKey("rot") ? r : sz, "rot", 0);
                    double[] cb = null;
                    var cbo = r.ContainsKey("cropBox") ? r["cropBox"] as IEnumerable : null;
                    if (cbo != null)
                    {
                        var v = new List<double>();
                        foreach (object o in cbo) v.Add(Convert.ToDouble(o));
                        if (v.Count >= 4) cb = v.ToArray();
                    }
                    // Rotation is brought into 0..359, so -90 becomes 270 and 450 becomes 90. A
                    // missing w or h keeps the earlier size.
                    p = Page(Num(sz, "w", p.W), Num(sz, "h", p.H), ((rot % 360) + 360) % 360, cb);
                    p.Measured = true;
                    Pages[i] = p;
                }
            }
            catch { }
            // A failed or refused query leaves Measured false, so the next call asks the kernel
            // again.
            return p;
        }

        /// <summary>The page's /Rotate in degrees.</summary>
        public int FileRotOf(int page) { return PageInfo(page).Rot; }

        /// <summary>Binds the document to another file (after save-as): the view is kept when the new file opens.</summary>
        public bool RebindTo(string newPath)
        {
            string oldPath = Path;
            List<DocPage> pages;
            string err;
            // The new file is opened before anything changes, so on failure the document stays
            // bound to the old path.
            if (!OpenPages(newPath, out pages, out err)) { LastError = err; return false; }
            Path = newPath; Pages = pages; Opened = true; LastError = null;
            CacheStamp = StampOf(newPath);
            View.PageCount = pages.Count;
            // Zoom, mode and scroll are kept; only a current page past the new end is pulled back
            // to the last page.
            View.CurrentPage = Math.Min(View.CurrentPage, pages.Count);
            // The old file is released in the kernel only when the path really differs, compared
            // without case, so rebinding to the same file keeps it open.
            if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                try { annot.CloseDoc(oldPath); } catch { }
            return true;
        }

        public void Dispose()
        {
            // Opened guards against a second close, and a document that never opened has nothing
            // to release.
            if (!Opened) return;
            Opened = false;
            try { annot.CloseDoc(Path); } catch { }
        }

        private static long StampOf(string path)
        {
            // The stamp is the last write time in ticks XORed with the file length. A file that
            // cannot be read gives 0.
            try { var fi = new FileInfo(path); return fi.LastWriteTimeUtc.Ticks ^ fi.Length; } catch { return 0; }
        }
        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return false;
            // A bool is taken as it is. Any other value counts as true when it converts to a
            // non-zero number, and anything that does not convert is false.
            object v = d[k]; if (v is bool) return (bool)v;
            try { return Convert.ToDouble(v) != 0; } catch { return false; }
        }
        private static double Num(Dictionary<string, object> d, string k, double def)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
            // Values are parsed with the invariant culture, so a string like "595.5" reads the
            // same under any system locale. A missing or unparsable value gives def.
            try { return Convert.ToDouble(d[k], System.Globalization.CultureInfo.InvariantCulture); } catch { return def; }
        }
    }
}
