/*
 * Builds per-page bookmark labels for one PDF and writes them back as an outline. ExtractVector
 * gets positioned words for the document from the external tool in one call. It then runs each
 * requested page through a chain: vector text inside the selected region, then an engine fallback,
 * then a visual fallback, each call bounded by a timeout. Pages can be spread over parallel
 * workers that pull indices from a shared counter. Results go into Labels and Statuses under Sync,
 * and into a process-wide cache keyed by file, region and page set. LoadFromOutline, ModifyLabel
 * and RemoveLabels edit the same maps. SaveItemsJson followed by WriteOutline writes them to the
 * PDF, and FillLineNumbersPage copies labels into an annotation session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Bookmark session state + orchestration. Unlike AnnotationSession this
    /// owns no geometry: pages are per-PDF, not per-annotation. It reports
    /// labels back as page-number->title maps. Vector labels come from the
    /// extract-text-pages route; OCR labels come from an optional
    /// IBookmarkOcrFallback (no-op when absent).
    /// </summary>
    public sealed class BookmarkSession
    {
        /// <summary>
        /// Lock guarding Labels, Statuses and the imported maps; ExtractVector workers and the
        /// editing methods all take it before touching those collections.
        /// </summary>
        public readonly object Sync = new object();
        /// <summary>page number -> composed label ("" = no vector/OCR label)</summary>
        public readonly Dictionary<int, string> Labels = new Dictionary<int, string>();
        /// <summary>what was imported from a foreign existing outline</summary>
        public readonly Dictionary<int, string> ImportedRaw = new Dictionary<int, string>();
        /// <summary>
        /// Page to imported label, compared with the current label in SaveItemsJson so an unchanged
        /// imported title is written back verbatim.
        /// </summary>
        public readonly Dictionary<int, string> ImportedLabel = new Dictionary<int, string>();
        /// <summary>
        /// One status per page after a full run (runPage removes any older entry for the page
        /// before adding), sorted by page at the end of ExtractVector.
        /// </summary>
        public readonly List<PageLabelStatus> Statuses = new List<PageLabelStatus>();
        /// <summary>OCR fallback seam (no-op when not set).</summary>
        public IBookmarkOcrFallback Fallback;
        /// <summary>视觉兜底（扫描件切片识别）；由宿主装配。</summary>
        public IBookmarkOcrFallback VisualFallback;
        /// <summary>File-type probe run before extraction.</summary>
        public BookmarkProbe Probe;
        /// <summary>
        /// Written by whichever page or worker fails last, so after a parallel run it holds only
        /// one of possibly several errors.
        /// </summary>
        public string LastError;
        /// <summary>文件类型探查：auto | scan（扫描件跳兜底直走视觉）。</summary>
        public string ProbeMode = "auto";
        /// <summary>Parallel worker count for OCR runs (default 1).</summary>
        public int WorkerCount = 1;
        /// <summary>Page -> page-height (pt) lookup; null means "unknown"
        /// (ExtractVector then fails loud rather than guessing a flip).</summary>
        public Func<string, int, double> PageHOf;
        /// <summary>When set, each parallel worker uses its own engine copy.
        /// Falls back to the shared fallbacks when no copy is produced.</summary>
        public Func<int, IBookmarkOcrFallback> NewFallback;
        /// <summary>Parallel worker copy for the visual (scan) engine.</summary>
        public Func<int, IBookmarkOcrFallback> NewVisualFallback;

        /// <summary>True when the loaded PDF carries a non-talrolor existing outline
        /// (export must run the takeover confirm).</summary>
        public bool HasForeignOutline { get; private set; }

        // Cross-session extract cache: re-entering bookmark mode on the same
        // file + whole-page rect re-renders labels from cache instead of
        // re-running every page through extract-text-pages.
        static readonly Dictionary<string, Dictionary<string, object>> ExtractCache =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        /// <summary>
        /// Separate from Sync because the cache is static and shared by every session instance.
        /// </summary>
        static readonly object ExtractCacheLock = new object();

        /// <summary>Drop cached extract-text results (test reset / explicit clear).</summary>
        public static void ClearExtractCache()
        {
            // Later ExtractVector calls with useCache set will re-run extraction for every key.
            lock (ExtractCacheLock) { ExtractCache.Clear(); }
        }

        /// <summary>
        /// Composes the cache key from path, file size and UTC write ticks, region rounded to one
        /// decimal, template page, and page set. A rewritten file changes size or timestamp and so
        /// misses the cache.
        /// </summary>
        static string ExtractCacheKey(string pdfPath, double[] rectPt, int tplPage, IEnumerable<int> pages)
        {
            // Stays empty when the file is missing or FileInfo throws, so such paths still get a
            // key.
            string fileTag = "";
            try
            {
                var info = new FileInfo(pdfPath);
                if (info.Exists) fileTag = info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            }
            catch { }
            // Example: rect {10, 20, 100, 30} gives "10.0,20.0,100.0,30.0"; a null or short array
            // gives "-".
            string rectTag = rectPt == null || rectPt.Length < 4
                ? "-"
                : rectPt[0].ToString("F1") + "," + rectPt[1].ToString("F1") + "," +
                  rectPt[2].ToString("F1") + "," + rectPt[3].ToString("F1");
            // Only the first 64 page numbers as passed are sorted and joined, so the total count
            // is appended to tell apart larger sets that share those 64.
            string pageTag = pages == null
                ? "all"
                : string.Join(",", pages.Take(64).OrderBy(x => x));
            return pdfPath + "#" + fileTag + "#" + rectTag + "#" + tplPage + "#" + pageTag + "#" + pages.Count();
        }

        /// <summary>
        /// Returns a result map with ok, got, noText, fail and pages, plus error, cached or stopped
        /// when they apply. rectPt is x, y, width, height measured from the top edge; null means
        /// whole-page extraction.
        /// </summary>
        public Dictionary<string, object> ExtractVector(KernelTool tool, string pdfPath, int pageCount,
            double[] rectPt, Action<int, int, int> progress = null, List<int> pages = null,
            Func<bool> stop = null, int tplPage = 1, bool useCache = true)
        {
            // Cleared on every call, so it only reports errors from this run.
            LastError = null;
            var res = new Dictionary<string, object>
            {
                {"ok", true}, {"got", 0}, {"noText", 0}, {"fail", 0}, {"pages", 0}
            };
            if (tool == null || !tool.Available)
            {
                LastError = "pdftools.exe 不可用"; res["ok"] = false; res["error"] = LastError; return res;
            }
            // An empty or null page list means every page from 1 to pageCount, with at least page
            // 1 when pageCount is zero or negative.
            if (pages == null || pages.Count == 0)
                pages = Enumerable.Range(1, Math.Max(1, pageCount)).ToList();
            // Setting TALROLOR_BM_NOCACHE to "1" turns off both the cache lookup and the cache
            // store for this run.
            bool useMemCache = useCache && Environment.GetEnvironmentVariable("TALROLOR_BM_NOCACHE") != "1";
            string cacheKey = null;
            if (useMemCache)
            {
                try
                {
                    cacheKey = ExtractCacheKey(pdfPath, rectPt, tplPage, pages);
                    Dictionary<string, object> hit = null;
                    lock (ExtractCacheLock)
                    {
                        ExtractCache.TryGetValue(cacheKey, out hit);
                    }
                    // A cache hit merges cached labels and statuses for the requested pages into
                    // this session and returns the counts of the run that filled the cache,
                    // without calling the tool.
                    if (hit != null)
                    {
                        var labels = hit["labels"] as Dictionary<int, string>;
                        var statuses = hit["statuses"] as List<PageLabelStatus>;
                        lock (Sync)
                        {
                            if (labels != null)
                            {
                                foreach (var kv in labels) if (pages.Contains(kv.Key)) Labels[kv.Key] = kv.Value;
                            }
                            if (statuses != null)
                            {
                                // Statuses here are added without removing existing entries for
                                // the same page.
                                foreach (var st in statuses) if (st != null && pages.Contains(st.Page)) Statuses.Add(st);
                            }
                        }
                        res["got"] = Convert.ToInt32(hit["got"]);
                        res["noText"] = Convert.ToInt32(hit["noText"]);
                        res["fail"] = Convert.ToInt32(hit["fail"]);
                        res["pages"] = Convert.ToInt32(hit["pages"]);
                        res["cached"] = true;
                        // Progress is reported once as fully done, since no per-page work happens
                        // on a hit.
                        if (progress != null) { try { progress(pages.Count, pages.Count, Convert.ToInt32(hit["got"])); } catch { } }
                        return res;
                    }
                }
                catch { }
            }
            // Reset before probing so a previous run's scan mode does not carry over. The value is
            // fixed here, before any worker starts, and both runPage and ChainFallback read it.
            ProbeMode = "auto";
            if (Probe != null)
            {
                // The template page is used, or page 1 when tplPage is not positive. A null result
                // or a throwing probe falls back to "auto".
                try { ProbeMode = Probe.ProbeMode(pdfPath, tplPage > 0 ? tplPage : 1, rectPt) ?? "auto"; }
                catch { ProbeMode = "auto"; }
            }
            double[] pageRect = null;
            // A region counts only when it has four values and positive width and height.
            // Otherwise pageRect stays null and whole-page text is used.
            if (rectPt != null && rectPt.Length >= 4 && rectPt[2] > 0 && rectPt[3] > 0)
            {
                // Setting TALROLOR_BM_TPL_PAGEH to "0" measures page 1 instead of the template
                // page. Either way one height is used for every page.
                int tplP = Environment.GetEnvironmentVariable("TALROLOR_BM_TPL_PAGEH") == "0" ? 1 : (tplPage > 0 ? tplPage : 1);
                double ph = PageHOf != null ? PageHOf(pdfPath, tplP) : 0.0;
                if (ph <= 0)
                {
                    LastError = "页面尺寸未知（无法按框选区域提取）";
                    res["ok"] = false; res["error"] = LastError; return res;
                }
                // Flips from top-left x, y, w, h to bottom-left x0, y0, x1, y1. Example: rect {10,
                // 20, 100, 30} on an 800 pt page gives {10, 750, 110, 780}.
                pageRect = new[] { rectPt[0], ph - rectPt[1] - rectPt[3], rectPt[0] + rectPt[2], ph - rectPt[1] };
            }
            // The tool is always asked for pages 1 to pageCount, even when only a subset is
            // processed below.
            var ep = tool.ExtractTextPages(pdfPath, pageRect, 1, pageCount);
            if (!KernelTool.Truthy(ep, "ok"))
            {
                LastError = "extract-text-pages 失败: " + KernelTool.Str(ep, "error");
                res["ok"] = false; res["error"] = LastError; return res;
            }
            var pageWords = new Dictionary<int, List<BookmarkCore.TextItem>>();
            // Non-dictionary page entries are skipped. A missing "page" key files the words under
            // page 0, which no requested page matches.
            var epPages = ep.ContainsKey("pages") ? ep["pages"] as System.Collections.IEnumerable : null;
            if (epPages != null)
            {
                foreach (var o in epPages)
                {
                    var pg = o as Dictionary<string, object>;
                    if (pg == null) continue;
                    int page = KernelTool.Int(pg, "page", 0);
                    var words = pg.ContainsKey("words") ? pg["words"] as System.Collections.IEnumerable : null;
                    var items = new List<BookmarkCore.TextItem>();
                    if (words != null)
                    {
                        foreach (var w in words)
                        {
                            var wd = w as Dictionary<string, object>;
                            if (wd != null) items.AddRange(BookmarkCore.WordsToItems(new[] { wd }));
                        }
                    }
                    // A page listed twice in the response keeps only its last word list.
                    pageWords[page] = items;
                }
            }

            double cx = 0, cy = 0;
            bool hasRect = pageRect != null;
            // Region centre in flipped coordinates; with the example above, cx is 60 and cy is
            // 765. PickLabel receives it.
            if (hasRect) { cx = (pageRect[0] + pageRect[2]) / 2.0; cy = (pageRect[1] + pageRect[3]) / 2.0; }

            int done = 0, got = 0, noText = 0, fail = 0;
            object statLock = new object();
            // Shared work index; each worker increments it under statLock, so every page position
            // is handed out once.
            int next = -1;

            // Example: WorkerCount 4 with 2 pages gives 2 workers; a WorkerCount of 0 or less
            // gives 1.
            int workers = Math.Max(1, Math.Min(WorkerCount, pages.Count));
            var pairs = new List<KeyValuePair<IBookmarkOcrFallback, IBookmarkOcrFallback>>();
            // Worker 0 always uses the shared engine and visual fallbacks.
            pairs.Add(new KeyValuePair<IBookmarkOcrFallback, IBookmarkOcrFallback>(Fallback, VisualFallback));
            for (int i = 1; i < workers; i++)
            {
                IBookmarkOcrFallback eng = null;
                IBookmarkOcrFallback vis = null;
                try { if (NewFallback != null) eng = NewFallback(i); } catch { eng = null; }
                try { if (NewVisualFallback != null) vis = NewVisualFallback(i); } catch { vis = null; }
                // The shared pair is reused only when both factories give nothing. If just one
                // copy is produced, the other slot of that worker stays null and that stage is
                // unavailable to it.
                if (eng == null && vis == null) { eng = Fallback; vis = VisualFallback; }
                pairs.Add(new KeyValuePair<IBookmarkOcrFallback, IBookmarkOcrFallback>(eng, vis));
            }

            // Processes one page with the given engine and visual fallbacks. It stores the label
            // and status under Sync and updates counters and progress under statLock.
            Action<int, IBookmarkOcrFallback, IBookmarkOcrFallback> runPage = (page, engFb, visFb) =>
            {
                // A stop request marks the result as stopped and skips the page entirely, so it is
                // not counted in done. An exception from the stop callback is ignored and the page
                // runs.
                if (stop != null) { try { if (stop()) { lock (statLock) { res["stopped"] = true; } return; } } catch { } }
                var st = new PageLabelStatus { Page = page };
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    List<BookmarkCore.TextItem> items;
                    if (!pageWords.TryGetValue(page, out items)) items = new List<BookmarkCore.TextItem>();
                    st.WordCount = items.Count;
                    bool accepted = false;
                    // In scan mode vector words are ignored and only the visual engine is asked;
                    // Source reads "none" when it is missing or unavailable.
                    if (ProbeMode == "scan")
                    {
                        st.Source = visFb != null && visFb.Available ? "visual" : "none";
                        st.NeedsOcr = true;
                        st.Label = visFb != null ? SafeVisual(visFb, pdfPath, page, rectPt) : "";
                        if (st.Label.Length > 0) st.Source = "visual";
                        // With TALROLOR_BM_SCAN_ONCE=0, a visual label is not marked accepted.
                        // Nothing in this branch reads accepted afterwards, so the label is still
                        // kept.
                        if (st.Label.Length > 0 && Environment.GetEnvironmentVariable("TALROLOR_BM_SCAN_ONCE") != "0")
                            accepted = true;
                    }
                    else if (items.Count > 0)
                    {
                        string cand = "";
                        // With a region, vector text is tried only when the items pass Sane and
                        // contain no duplicated words. Without a region, all items are joined.
                        if (hasRect && BookmarkCore.Sane(items) && BookmarkCore.WordDupCount(items) == 0)
                        {
                            double cov = BookmarkCore.Cover(items, pageRectForCover(rectPt, pageRect));
                            bool thin = hasRect && BookmarkCore.ThinRoi(rectPt);
                            // A thin region still gets a PickLabel candidate even when its
                            // coverage is rejected.
                            if (BookmarkCore.AcceptCover(cov, thin))
                                cand = BookmarkCore.PickLabel(items, cx, cy);
                            else if (thin && items.Count > 0)
                                cand = BookmarkCore.PickLabel(items, cx, cy);
                        }
                        else if (!hasRect)
                        {
                            cand = BookmarkCore.JoinItems(items);
                        }
                        // Tight means at most 60 trimmed characters and at most two lines. It is
                        // only required in the whole-page case; with a region, Plausible decides.
                        bool tight = cand.Trim().Length <= 60 && cand.Trim().Split('\n').Length <= 2;
                        bool usable = cand.Length > 0 &&
                                      (hasRect ? BookmarkCore.Plausible(cand) : (tight && !BookmarkCore.BmGarbled(cand)));
                        if (usable)
                        {
                            st.Label = BookmarkCore.TightLabel(cand);
                            st.Source = "vector";
                            accepted = true;
                        }
                        else if (cand.Length > 0)
                        {
                            // Rejected non-empty text is checked for garbling, which decides below
                            // whether the visual engine is tried first.
                            st.Garble = BookmarkCore.GarbleDetect(cand);
                        }
                        if (!accepted)
                        {
                            st.NeedsOcr = true;
                            // Garbled vector text goes straight to visual reading first, unless
                            // TALROLOR_BM_GARBLE_SCAN=0.
                            bool garbleScan = st.Garble &&
                                Environment.GetEnvironmentVariable("TALROLOR_BM_GARBLE_SCAN") != "0";
                            if (garbleScan && visFb != null && visFb.Available)
                            {
                                st.Label = SafeVisual(visFb, pdfPath, page, rectPt);
                                if (st.Label.Length > 0)
                                {
                                    st.Source = "visual(garble)";
                                    st.NoText = null;
                                }
                            }
                            // Runs when the garble shortcut was skipped or returned nothing.
                            // ChainFallback may set Source, NoText and Garble on st.
                            if (st.Label.Length == 0)
                                st.Label = ChainFallback(engFb, visFb, pdfPath, page, rectPt, st);
                        }
                        // A page with no label and no reason from the fallbacks gets "无文字".
                        if (st.Label.Length > 0) st.NoText = null;
                        else st.NoText = string.IsNullOrEmpty(st.NoText) ? "无文字" : st.NoText;
                    }
                }
                catch (Exception ex)
                {
                    // The page is counted in fail and, further down, also in got or noText, so
                    // fail overlaps the other two counts.
                    LastError = "第 " + page + " 页提取异常: " + ex.Message;
                    st.NoText = "识别失败";
                    lock (statLock) { fail++; }
                }
                lock (Sync)
                {
                    // An empty result never overwrites a label already present, for example one
                    // loaded from an outline; a page not yet in the map gets "".
                    if (st.Label.Length > 0) Labels[page] = st.Label;
                    else if (!Labels.ContainsKey(page)) Labels[page] = "";
                    st.Ms = sw.ElapsedMilliseconds;
                    // Replaces any earlier status for this page so a re-run leaves one entry.
                    Statuses.RemoveAll(x => x != null && x.Page == page);
                    Statuses.Add(st);
                }
                // Counter values are copied inside the lock so progress is reported with a
                // consistent snapshot outside it.
                int nd, ng, nn;
                lock (statLock)
                {
                    done++;
                    nd = done;
                    if (st.Label.Length > 0) got++; else noText++;
                    ng = got; nn = noText;
                }
                if (progress != null)
                {
                    try { progress(nd, pages.Count, ng); } catch { }
                }
            };

            // A single worker runs the pages in order on the calling thread.
            if (workers == 1)
            {
                var p0 = pairs[0];
                for (int pi = 0; pi < pages.Count; pi++) runPage(pages[pi], p0.Key, p0.Value);
            }
            else
            {
                var tasks = new List<Task>();
                for (int wi = 0; wi < workers; wi++)
                {
                    int wcopy = wi;
                    // LongRunning because each worker may block on fallback calls for up to the
                    // page timeout.
                    tasks.Add(Task.Factory.StartNew(delegate
                    {
                        while (true)
                        {
                            int idx;
                            lock (statLock) { idx = ++next; }
                            if (idx >= pages.Count) break;
                            runPage(pages[idx], pairs[wcopy].Key, pairs[wcopy].Value);
                        }
                    }, TaskCreationOptions.LongRunning));
                }
                // runPage catches its own errors, so an exception here does not stop the counts
                // from being reported.
                try { Task.WaitAll(tasks.ToArray()); } catch { }
            }

            lock (Sync)
            {
                // Parallel workers finish in any order; sorting restores page order for the
                // report.
                Statuses.Sort(delegate(PageLabelStatus a, PageLabelStatus b) { return a.Page.CompareTo(b.Page); });
            }
            // pages is the number of pages that actually ran, which can be below the requested
            // count after a stop.
            res["got"] = got; res["noText"] = noText; res["fail"] = fail; res["pages"] = done;
            // Nothing is cached when no page ran, for example when stopped before the first page.
            // A partial stopped run is not cached either.
            if (useMemCache && cacheKey != null && done > 0 && !res.ContainsKey("stopped"))
            {
                try
                {
                    Dictionary<int, string> lblSnap;
                    List<PageLabelStatus> stSnap;
                    lock (Sync)
                    {
                        // The snapshot takes all labels for the requested pages, including entries
                        // that existed before this run.
                        lblSnap = Labels.Where(kv => pages.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
                        stSnap = Statuses.Where(st => st != null && pages.Contains(st.Page)).ToList();
                    }
                    lock (ExtractCacheLock)
                    {
                        // When the cache holds more than 16 entries it is emptied entirely before
                        // the new entry is added.
                        if (ExtractCache.Count > 16) ExtractCache.Clear();
                        ExtractCache[cacheKey] = new Dictionary<string, object>
                        {
                            {"labels", lblSnap}, {"statuses", stSnap},
                            {"got", got}, {"noText", noText}, {"fail", fail}, {"pages", done}
                        };
                    }
                }
                catch { }
            }
            return res;
        }

        /// <summary>
        /// Converts the flipped x0, y0, x1, y1 rectangle back to x, y, width, height for Cover;
        /// {10, 750, 110, 780} becomes {10, 750, 100, 30}. A null rectangle gives four zeros.
        /// </summary>
        static double[] pageRectForCover(double[] rectPt, double[] pageRect)
        {
            if (pageRect == null) return new double[4];
            return new[] { pageRect[0], pageRect[1], pageRect[2] - pageRect[0], pageRect[3] - pageRect[1] };
        }

        /// <summary>
        /// Engine first (skipped in scan mode), then the visual engine when the engine result is
        /// empty or garbled. Returns the label and records source, no-text reason and garble flag
        /// on st.
        /// </summary>
        string ChainFallback(IBookmarkOcrFallback ef, IBookmarkOcrFallback vf, string pdfPath, int page,
            double[] rectPt, PageLabelStatus st)
        {
            bool engOk = ef != null && ef.Available;
            bool visOk = vf != null && vf.Available;
            if (!engOk && !visOk)
            {
                // With neither engine available, the page is marked as failed with no source.
                st.Source = "none"; st.NoText = "识别失败"; return "";
            }
            string eng = "";
            if (engOk && ProbeMode != "scan")
            {
                eng = SafeFallback(ef, pdfPath, page, rectPt);
                st.Source = "engine";
                if (eng.Length == 0)
                {
                    string nt = !string.IsNullOrEmpty(ef.LastNoText) ? ef.LastNoText : null;
                    // The engine's no-text codes are renamed so the report shows they came from
                    // the engine stage; any other reason is kept as is.
                    st.NoText = nt == "无文字" ? "引擎读不出" : nt == "识别失败" ? "识别失败(引擎)" : nt;
                    bool gb = ef is EngineBookmarkFallback && ((EngineBookmarkFallback)ef).LastGarbled;
                    if (gb) st.Garble = true;
                }
            }
            // When the engine gave nothing, the visual engine is tried whenever it is available.
            // When the engine gave text, the visual engine is tried only if that text is garbled
            // and the page was flagged garbled or is in scan mode.
            bool visNeed = visOk && (st.Garble || ProbeMode == "scan" ||
                            st.NoText == "无文字" || st.NoText == "引擎读不出" || string.IsNullOrEmpty(eng)) &&
                           (string.IsNullOrEmpty(eng) || BookmarkCore.BmGarbled(eng));
            if (visNeed)
            {
                string vis = SafeVisual(vf, pdfPath, page, rectPt);
                if (vis.Length > 0)
                {
                    eng = vis;
                    st.Source = "visual";
                    st.NoText = null;
                }
                else if (string.IsNullOrEmpty(st.NoText) && vf.LastNoText != null)
                    st.NoText = vf.LastNoText;
            }
            return eng ?? "";
        }

        /// <summary>
        /// Read from TALROLOR_BM_PAGE_TIMEOUT on each access. Values from 5000 to 180000 ms are
        /// used; anything else, such as "3000" or text, gives 45000.
        /// </summary>
        static int PageTimeoutMs
        {
            get
            {
                int v;
                string s = Environment.GetEnvironmentVariable("TALROLOR_BM_PAGE_TIMEOUT");
                if (!string.IsNullOrEmpty(s) && int.TryParse(s, out v) && v >= 5000 && v <= 180000) return v;
                return 45000;
            }
        }

        // A hung OCR/visual subprocess must not freeze the worker loop; time the
        // call out and skip the page instead of hanging the modal/export.
        string SafeWithTimeout(IBookmarkOcrFallback f, string pdfPath, int page, double[] rectPt, string tag)
        {
            // A null engine yields an empty label, which callers treat as no text.
            if (f == null) return "";
            try
            {
                string val = null;
                Exception err = null;
                var task = Task.Run(() =>
                {
                    // The label is computed on a pool thread, and errors are captured into err
                    // rather than faulting the task.
                    try { val = f.Label(pdfPath, page, rectPt) ?? ""; }
                    catch (Exception ex) { err = ex; }
                });
                // On timeout the page is skipped with an empty label. The task is not cancelled
                // and may keep running in the background.
                if (!task.Wait(PageTimeoutMs))
                {
                    try { PerfTiming.Mark("bm-timeout p" + page + " " + tag); } catch { }
                    LastError = tag + "超时（" + (PageTimeoutMs / 1000) + " 秒）第 " + page + " 页已跳过";
                    return "";
                }
                // Errors and timeouts both give "" and differ only in the LastError text.
                if (err != null) { LastError = tag + "失败: " + err.Message; return ""; }
                return val ?? "";
            }
            catch (Exception ex) { LastError = tag + "异常: " + ex.Message; return ""; }
        }

        string SafeFallback(IBookmarkOcrFallback f, string pdfPath, int page, double[] rectPt)
        {
            return SafeWithTimeout(f, pdfPath, page, rectPt, "兜底识别");
        }

        string SafeVisual(IBookmarkOcrFallback f, string pdfPath, int page, double[] rectPt)
        {
            return SafeWithTimeout(f, pdfPath, page, rectPt, "视觉兜底");
        }

        /// <summary>Replace a page's label with user text; its status is
        /// marked as manual.</summary>
        public void ModifyLabel(int page, string text)
        {
            // Only the first status for the page is updated. If the page has no status yet, only
            // the label changes.
            lock (Sync)
            {
                // A null text stores "", which SaveItemsJson then skips.
                Labels[page] = text ?? "";
                // surface it in the report panel
                var st = Statuses.FirstOrDefault(x => x.Page == page);
                if (st != null) { st.Label = Labels[page]; st.Source = "manual"; st.NoText = null; }
            }
        }

        /// <summary>Clear all labels, statuses and imported-outline state.</summary>
        public void Reset()
        {
            lock (Sync)
            {
                Labels.Clear(); Statuses.Clear();
                ImportedRaw.Clear(); ImportedLabel.Clear();
                // The instance's Fallback, Probe and worker settings are kept; the static extract
                // cache is also left untouched.
                HasForeignOutline = false; LastError = null;
                ProbeMode = "auto";
            }
        }

        /// <summary>Seed labels from a doc outline. Self talrolor titles keep their
        /// parsed label; foreign outline titles are imported as they stand.</summary>
        public int LoadFromOutline(IEnumerable<Dictionary<string, object>> outline)
        {
            // Counts only pages that received a new label; pages already in Labels keep their
            // value.
            int set = 0;
            if (outline == null) return 0;
            lock (Sync)
            {
                foreach (var o in outline)
                {
                    if (o == null) continue;
                    int page = KernelTool.Int(o, "page", 0);
                    string title = KernelTool.Str(o, "title").Trim();
                    // Entries without a positive page or with a blank title are ignored.
                    if (page < 1 || title.Length == 0) continue;
                    int num; string lbl;
                    // Titles this tool wrote itself are parsed back to the label part, and the
                    // parsed number is not used.
                    if (BookmarkCore.TryParseSelfTitle(title, out num, out lbl))
                    {
                        if (!Labels.ContainsKey(page)) { Labels[page] = lbl; set++; }
                        continue;
                    }
                    // Foreign outline title: treat the whole title as imported label.
                    HasForeignOutline = true;
                    ImportedRaw[page] = title;
                    ImportedLabel[page] = title;
                    if (!Labels.ContainsKey(page)) { Labels[page] = title; set++; }
                }
            }
            return set;
        }

        /// <summary>
        /// Fill weld line numbers for bookmarked pages from the per-page labels.
        /// Non-destructive: only sets parameter fields, never creates or deletes
        /// any annotation.
        /// </summary>
        public int FillLineNumbers(AnnotationSession session)
        {
            return FillLineNumbersPage(session, 0);
        }

        /// <summary>Apply weld line numbers. onlyPage 0 = whole document (batch).</summary>
        public int FillLineNumbersPage(AnnotationSession session, int onlyPage)
        {
            // Labels are copied under Sync so the annotation loop runs without holding the lock.
            if (session == null) return 0;
            var map = new Dictionary<int, string>();
            lock (Sync)
            {
                foreach (var kv in Labels) map[kv.Key] = kv.Value;
            }
            var pIdx = WeldParamLib.BuildParamIndex(session.WeldParams);
            int epage = 0;
            bool parent = false;
            foreach (var a in session.Annos)
            {
                // External annotations and those without a positive page are never changed;
                // onlyPage above 0 limits the pass to that page.
                if (a == null || a.External || a.Page <= 0) continue;
                if (onlyPage > 0 && a.Page != onlyPage) continue;
                string lbl;
                if (!map.TryGetValue(a.Page, out lbl)) continue;
                lbl = (lbl ?? "").Trim();
                if (lbl.Length == 0) continue;
                // The undo snapshot is taken once, just before the first change, so a pass that
                // changes nothing adds no undo step.
                if (!parent) { session.SnapshotBeforeMutation(); parent = true; }
                // Spec, material, thickness and remark come from the matching parameter entry when
                // one exists, otherwise from the annotation itself; the label is passed as the
                // line number.
                var pm = WeldParamLib.ParamOf(a, pIdx);
                WeldParamLib.ApplyParamFields(session.WeldParams, a, lbl,
                    pm == null ? (a.Spec ?? "") : (pm.Spec ?? ""),
                    pm == null ? (a.Material ?? "") : (pm.Material ?? ""),
                    pm == null ? (a.Thickness ?? "") : (pm.Thickness ?? ""),
                    pm == null ? (a.Remark ?? "") : (pm.Remark ?? ""));
                session.MarkAnnoId(a.Id);
                epage++;
            }
            // A snapshot taken without any counted change is dropped again.
            if (parent && epage == 0) session.DiscardLastSnapshot();
            if (epage > 0)
            {
                session.MarkParamDirty();
            }
            return epage;
        }

        /// <summary>Remove labels for pages (bookmark delete). Also clears any
        /// imported-outline marks for that page.</summary>
        public int RemoveLabels(IEnumerable<int> pages)
        {
            int rc = 0;
            lock (Sync)
            {
                // Pages without a label are skipped and not counted; pages is enumerated inside
                // the lock and must not be null.
                foreach (int p in pages)
                {
                    if (!Labels.ContainsKey(p)) continue;
                    Labels.Remove(p); ImportedRaw.Remove(p); ImportedLabel.Remove(p);
                    var st = Statuses.FirstOrDefault(x => x.Page == p);
                    // The status is kept but shows an empty manual label, so the report still
                    // lists the page.
                    if (st != null) { st.Label = ""; st.Source = "manual"; st.NoText = null; }
                    rc++;
                }
            }
            return rc;
        }

        /// <summary>Write items.json to the PDF via pdftools outline-set.
        /// Returns the tool's response map.</summary>
        public Dictionary<string, object> WriteOutline(KernelTool tool, string pdfPath, string itemsJsonPath,
            bool takeover = false)
        {
            // An unavailable tool yields the same error shape the tool returns, so callers check
            // "ok" either way.
            if (tool == null || !tool.Available)
                return new Dictionary<string, object> { { "ok", false }, { "error", "pdftools.exe 不可用" } };
            return tool.OutlineSet(pdfPath, itemsJsonPath, takeover);
        }

        /// <summary>Build + write items.json from current labels: one item per
        /// non-empty label, unchanged imported titles preserved.</summary>
        public Dictionary<string, object> SaveItemsJson(string path)
        {
            var items = new List<Dictionary<string, object>>();
            lock (Sync)
            {
                foreach (var kv in Labels.OrderBy(x => x.Key))
                {
                    // Blank labels produce no outline item.
                    string lbl = (kv.Value ?? "").Trim();
                    if (lbl.Length == 0) continue;
                    string raw = "";
                    string impRaw, impLbl;
                    // The imported title is reused only while the current label still equals the
                    // imported label; once edited, the title is rebuilt by OutlineTitle.
                    if (ImportedRaw.TryGetValue(kv.Key, out impRaw) &&
                        ImportedLabel.TryGetValue(kv.Key, out impLbl) &&
                        (impLbl ?? "").Trim() == lbl && impRaw.Trim().Length > 0)
                        raw = impRaw.Trim();
                    if (raw.Length == 0) raw = BookmarkCore.OutlineTitle(kv.Key, lbl);
                    if (raw.Length == 0) continue;
                    items.Add(new Dictionary<string, object> { { "page", kv.Key }, { "title", raw } });
                }
            }
            // No length limit, so large outlines do not hit the serializer's default maximum.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var payload = new Dictionary<string, object> { { "items", items } };
            // Write failures come back as ok false with the exception message instead of throwing.
            try
            {
                File.WriteAllText(path, ser.Serialize(payload));
                return new Dictionary<string, object> { { "ok", true }, { "path", path }, { "count", items.Count } };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } };
            }
        }

        /// <summary>Read the file's current outline-level titles. Each element
        /// has int "page" and string "title" keys.</summary>
        public static List<Dictionary<string, object>> ReadOutline(KernelTool tool, string pdfPath)
        {
            var result = new List<Dictionary<string, object>>();
            // An unavailable tool or a failed read gives an empty list rather than an error.
            if (tool == null || !tool.Available) return result;
            var d = tool.OutlineRead(pdfPath);
            if (!KernelTool.Truthy(d, "ok")) return result;
            var outline = d.ContainsKey("outline") ? d["outline"] as System.Collections.IEnumerable : null;
            if (outline != null)
                foreach (var it in outline)
                    if (it is Dictionary<string, object> dd) result.Add(dd);
            return result;
        }
    }
}
