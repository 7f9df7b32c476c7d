/*
 * Two consumers of the OCR label code. VisualOcrFallback wraps BookmarkVisual.VisualRows and
 * RowsLabel as a bookmark fallback that reports why it produced nothing. BookmarkProbe reads the
 * same rectangle twice, once from the PDF text layer and once through OCR, and classifies the
 * template page as "vector", "scan" or "auto" depending on whether the two readings agree.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore {
    public sealed class VisualOcrFallback : IBookmarkOcrFallback {
        readonly IMatOcrClient ocr;
        public VisualOcrFallback(IMatOcrClient ocr) { this.ocr = ocr; }
        public bool Available { get { return ocr != null && ocr.Available; } }
        public string LastNoText { get; private set; }

        /// <summary>
        /// Null rows mean the OCR call failed ("识别失败"), and rows with no usable label give "无文字". A
        /// label with no letter or digit, or one judged garbled, is reported here as a failure, not
        /// as "识别乱码".
        /// </summary>
        public string Label(string pdfPath, int pageOneBased, double[] rectPt) {
            try {
                LastNoText = null;
                List<Dictionary<string, object>> rows = BookmarkVisual.VisualRows(ocr, pdfPath, pageOneBased, rectPt);
                if (rows == null) { LastNoText = "识别失败"; return ""; }
                string v = BookmarkVisual.RowsLabel(rows);
                if (v.Length == 0) { LastNoText = "无文字"; return ""; }
                if (!System.Text.RegularExpressions.Regex.IsMatch(v, "[A-Za-z0-9]")
                    || BookmarkCore.BmGarbled(v)) { LastNoText = "识别失败"; return ""; }
                return v;
            } catch { LastNoText = "识别失败"; return ""; }
        }
    }

    public sealed class BookmarkProbe {
        readonly KernelTool tool;
        readonly IMatOcrClient ocr;
        readonly Func<string, int, double> pageHOf;
        readonly Action<string> log;
        readonly IBookmarkOcrFallback visualOf;

        public BookmarkProbe(KernelTool tool, IMatOcrClient ocr, Func<string, int, double> pageHOf, Action<string> log, IBookmarkOcrFallback visualOf = null) {
            this.tool = tool; this.ocr = ocr; this.pageHOf = pageHOf; this.log = log; this.visualOf = visualOf;
        }

        void L(string m) { if (log != null) { try { log(m); } catch {} } }
        /// <summary>
        /// Comparison key with whitespace removed and lower-cased, so "AB 12" and "ab12" match.
        /// </summary>
        static string NormOf(string s) { return Regex.Replace(s ?? "", @"\s+", "").ToLowerInvariant(); }

        /// <summary>
        /// Without the kernel tool, the OCR client or a path the result is "auto". It returns
        /// "vector" only when both readings are non-empty, not garbled and equal under NormOf. It
        /// returns "scan" when only the OCR reading is usable, and "auto" otherwise, including on
        /// any exception.
        /// </summary>
        public string ProbeMode(string pdfPath, int tplPage, double[] rectPt) {
            try {
                if (!(tool != null && tool.Available && ocr != null && ocr.Available) || string.IsNullOrEmpty(pdfPath))
                    return "auto";
                string vec = "";
                try {
                    double[] cr = null; double cx = 0, cy = 0;
                    if (rectPt != null && rectPt.Length >= 4) {
                        double H = pageHOf != null ? pageHOf(pdfPath, tplPage) : 0;
                        if (H <= 0) return "auto";
                        // The text tool gets a rectangle with a bottom-left origin, flipped using
                        // page height H. For H 792 and rect {100, 200, 50, 20}, cr is {100, 572,
                        // 150, 592} and the centre is (125, 582). A missing page height gives
                        // "auto".
                        cr = new[] { rectPt[0], H - rectPt[1] - rectPt[3], rectPt[0] + rectPt[2], H - rectPt[1] };
                        cx = rectPt[0] + rectPt[2] / 2.0;
                        cy = H - (rectPt[1] + rectPt[3] / 2.0);
                    }
                    Dictionary<string, object> r = tool.ExtractTextPages(pdfPath, cr, tplPage, tplPage);
                    if (KernelTool.Truthy(r, "ok") && r.ContainsKey("pages")) {
                        var pages = r["pages"] as System.Collections.IEnumerable;
                        // The first page that yields any words decides the text reading; with no
                        // rectangle, all of that page's words are joined.
                        if (pages != null) foreach (object p in pages) {
                            var pg = p as Dictionary<string, object>; if (pg == null) continue;
                            var wd = pg.ContainsKey("words") ? pg["words"] as System.Collections.IEnumerable : null;
                            var items = new List<BookmarkCore.TextItem>();
                            if (wd != null) foreach (object w in wd) if (w is Dictionary<string, object>) items.AddRange(BookmarkCore.WordsToItems(new[] { (Dictionary<string, object>)w }));
                            if (items.Count == 0) continue;
                            vec = cr != null ? BookmarkCore.PickLabel(items, cx, cy) : BookmarkCore.JoinItems(items);
                            break;
                        }
                    }
                } catch { vec = ""; }
                string vis = "";
                try {
                    // Prefers the injected fallback; otherwise it calls the OCR client directly,
                    // which reports no failure status.
                    if (visualOf != null && visualOf.Available) {
                        vis = visualOf.Label(pdfPath, tplPage, rectPt) ?? "";
                    } else {
                        var rows = BookmarkVisual.VisualRows(ocr, pdfPath, tplPage, rectPt);
                        vis = BookmarkVisual.RowsLabel(rows);
                    }
                } catch { vis = ""; }
                L("[bm] probe tpl=" + tplPage + " vec=[" + vec + "] vis=[" + vis + "]");
                if (vec.Length > 0 && !BookmarkCore.BmGarbled(vec) && vis.Length > 0 && !BookmarkCore.BmGarbled(vis) && NormOf(vec) == NormOf(vis)) return "vector";
                if (vis.Length > 0 && !BookmarkCore.BmGarbled(vis)) return "scan";
                return "auto";
            } catch { return "auto"; }
        }
    }
}
