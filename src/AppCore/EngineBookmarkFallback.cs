/*
 * Finds a bookmark label for a rectangle on a PDF page by asking an OCR client for text items in a
 * region, converted from points to 300-dpi pixels. Label first queries the exact rectangle. It
 * then queries a widened region with a minimum height, and may retry once with that region
 * enlarged further. Each query goes through CallItems, which retries a failed request once after a
 * short pause. Items are filtered to the box plus a margin and passed to BookmarkCore.PickLabel. A
 * candidate is accepted only if it has an ASCII letter or digit and BmGarbled rejects it, while
 * LastNoText and LastGarbled explain an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore
{
    public class PageLabelStatus
    {
        public int Page; public string Label = ""; public string Source = "vector";
        public bool Garble; public int WordCount; public bool NeedsOcr;
        public long Ms; public string NoText;
    }

    /// <summary>标题兜底：按区域调用 OCR 识别书签标题，失败时放大区域重试。</summary>
    public sealed class EngineBookmarkFallback : IBookmarkOcrFallback
    {
        private readonly IMatOcrClient ocr;
        public EngineBookmarkFallback(IMatOcrClient ocr) { this.ocr = ocr; }
        public bool Available { get { return ocr != null && ocr.Available; } }
        public string LastNoText { get; private set; }
        public bool LastGarbled { get; private set; }

        /// <summary>
        /// Points to 300-dpi pixels at 72 points per inch, so 72 pt becomes 300 px.
        /// </summary>
        private const double D300 = 300 / 72.0;

        /// <summary>
        /// Width and height are clamped to at least 1 pixel; a 0.1 pt width becomes 0.42, rounds to
        /// 0 and is raised to 1.
        /// </summary>
        private static int[] To300(double[] rectPt, double x, double y, double w, double h)
        {
            return new[] { (int)Math.Round(x * D300), (int)Math.Round(y * D300),
                           Math.Max(1, (int)Math.Round(w * D300)), Math.Max(1, (int)Math.Round(h * D300)) };
        }

        /// <summary>
        /// The page is sent zero-based. A response counts only when it carries rc equal to 0, and a
        /// missing rc reads as -1. Non-dictionary or blank-text items are skipped, and missing
        /// coordinates default to 0.
        /// </summary>
        private List<BookmarkCore.TextItem> CallItems(string pdfPath, int page, int[] q, out bool failed)
        {
            failed = false;
            var p = new Dictionary<string, object> { { "pdfPath", pdfPath }, { "page", page - 1 },
                { "rx", q[0] }, { "ry", q[1] }, { "rw", q[2] }, { "rh", q[3] } };
            var r = ocr.Request("items", p);
            if (r == null || Convert.ToInt32(r.ContainsKey("rc") ? r["rc"] : -1) != 0)
            {
                // Pause before the single retry; a second failure sets failed and yields an empty
                // list.
                System.Threading.Thread.Sleep(250);
                r = ocr.Request("items", p);
                if (r == null || Convert.ToInt32(r.ContainsKey("rc") ? r["rc"] : -1) != 0)
                { failed = true; return new List<BookmarkCore.TextItem>(); }
            }
            var lst = new List<BookmarkCore.TextItem>();
            if (r.ContainsKey("items") && r["items"] is System.Collections.IEnumerable)
                foreach (var o in (System.Collections.IEnumerable)r["items"])
                {
                    var d = o as Dictionary<string, object>; if (d == null) continue;
                    string t = Convert.ToString(d.ContainsKey("t") ? d["t"] : "");
                    if (string.IsNullOrEmpty(t) || t.Trim().Length == 0) continue;
                    lst.Add(new BookmarkCore.TextItem { X = KernelTool.Num(d, "x", 0), Y = KernelTool.Num(d, "y", 0),
                        W = KernelTool.Num(d, "w", 0), H = KernelTool.Num(d, "h", 0), Text = t });
                }
            return lst;
        }

        /// <summary>在框（含少量边距）内的识别结果中挑选标签，cx0/cy0 为框中心。</summary>
        private static string PickInBox(List<BookmarkCore.TextItem> items, double boxX, double boxY, double boxW, double boxH,
                                        double cx0, double cy0)
        {
            if (items == null || items.Count == 0) return "";
            // An item is kept when its centre lies within the box widened by 8% of its width and
            // 15% of its height on each side, so a 100 px wide box allows 8 px either way.
            double mx = boxW * 0.08, my = boxH * 0.15;
            var inBox = items.Where(it =>
            {
                double ix = BookmarkCore.TextItem.CxOf(it), iy = BookmarkCore.TextItem.CyOf(it);
                return ix >= boxX - mx && ix <= boxX + boxW + mx && iy >= boxY - my && iy <= boxY + boxH + my;
            }).ToList();
            return BookmarkCore.PickLabel(inBox, cx0, cy0);
        }

        public string Label(string pdfPath, int pageOneBased, double[] rectPt)
        {
            LastNoText = null; LastGarbled = false;
            if (!Available) { LastNoText = "识别失败"; return ""; }

            bool enginesRan = false;
            // A missing or short rectangle becomes all zeros, which skips the direct pass and ends
            // at the no-text return.
            var rp = rectPt != null && rectPt.Length >= 4 ? rectPt : new[] { 0d, 0d, 0d, 0d };
            double rw = rp[2], rh = rp[3];

            // 0) 按原框直接识别
            if (rw > 0 && rh > 0)
            {
                int[] qw = To300(rp, rp[0], rp[1], rw, rh);
                bool fw; var wit = CallItems(pdfPath, pageOneBased, qw, out fw);
                if (wit.Count > 0)
                {
                    enginesRan = true;
                    // The queried region is itself the box, so the whole pixel area is searched
                    // and its midpoint is the reference centre.
                    string strW = PickInBox(wit, 0, 0, qw[2], qw[3], qw[2] / 2.0, qw[3] / 2.0);
                    if (strW.Length > 0)
                    {
                        if (Regex.IsMatch(strW, "[A-Za-z0-9]") && !BookmarkCore.BmGarbled(strW)) { LastNoText = null; return strW; }
                        // Garbled text is remembered even though later passes may still succeed.
                        if (BookmarkCore.BmGarbled(strW)) LastGarbled = true;
                    }
                }
            }

            if (rw <= 0 || rh <= 0) { LastNoText = "无文字"; return ""; }

            // 1) 渲染 OCR（逐步加宽加高）
            double minH = 50.4;
            // Widen by 15% in total, 7.5% each side; a 100 pt rectangle gives a 115 pt region
            // starting 7.5 pt further left.
            double x = rp[0] - rw * 0.075, w = rw * 1.15;
            double y = rp[1], h = rh;
            // Short regions grow symmetrically to 50.4 pt (700 px at 300 dpi); for h = 20, y moves
            // up 15.2 and h becomes 50.4.
            if (h < minH) { double d = (minH - h) / 2; y -= d; h = minH; }
            // Clip at the page origin by shrinking the size instead of shifting the region.
            if (x < 0) { w += x; x = 0; }
            if (y < 0) { h += y; y = 0; }

            for (int attempt = 0; attempt < 2; attempt++)
            {
                // The second attempt keeps the same top-left corner but uses 1.3× the width and
                // 1.8× the height.
                double gw = attempt == 0 ? w : w * 1.3, gh = attempt == 0 ? h : h * 1.8;
                int[] q = To300(rp, x, y, gw, gh);
                bool failed; var items = CallItems(pdfPath, pageOneBased, q, out failed);
                if (failed) { LastNoText = "识别失败"; return ""; }
                if (items.Count > 0) enginesRan = true;

                // Map the original rectangle into the region's pixel space, so labels are picked
                // from it and not from the padding.
                double ma = (rp[0] - x) * D300, mb = (rp[1] - y) * D300, mw = rw * D300, mh = rh * D300;
                double cx0 = (rp[0] + rw / 2 - x) * D300, cy0 = (rp[1] + rh / 2 - y) * D300;
                string str = PickInBox(items, ma, mb, mw, mh, cx0, cy0);
                if (str.Length > 0)
                {
                    if (Regex.IsMatch(str, "[A-Za-z0-9]") && !BookmarkCore.BmGarbled(str)) { LastNoText = null; return str; }
                    if (BookmarkCore.BmGarbled(str)) LastGarbled = true;
                }
                if (attempt == 0)
                {
                    string all = string.Join("", items.Select(it => it.Text ?? ""));
                    // If the first region held no ASCII letter or digit at all, enlarging is
                    // skipped and the result is reported as no text.
                    if (!Regex.IsMatch(all, "[A-Za-z0-9]")) { enginesRan = false; break; }
                }
            }
            // Items that were recognised but not accepted count as a failure, while no items at
            // all count as no text.
            LastNoText = enginesRan ? "识别失败" : "无文字";
            return "";
        }
    }
}
