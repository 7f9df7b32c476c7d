/*
 * Reads a bookmark label by rendering the whole page at about 300 dpi, running ONNX OCR on a
 * widened crop, and choosing a text row inside the original rectangle's band. LabelOnnx does the
 * work and records the reason for an empty result in LastNoText, which it resets on each call.
 * Label calls LabelOnnx and consults the optional inner fallback only for "识别失败". ClusterRows
 * groups OCR words into lines using the dx0, dy0 and dh readers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore {
    public sealed class OnnxVisualFallback : IBookmarkOcrFallback {
        readonly IPdfAnnotClient    annot;
        readonly OnnxOcrRealClient  onnx;
        readonly IBookmarkOcrFallback innerOf;
        const    double             D300 = 300.0 / 72.0;

        public OnnxVisualFallback(IPdfAnnotClient annot, OnnxOcrRealClient onnx,
                                  IBookmarkOcrFallback innerOf = null) {
            this.annot = annot;
            this.onnx  = onnx;
            this.innerOf = innerOf;
        }

        /// <summary>
        /// The inner fallback isn't needed for this to report ready.
        /// </summary>
        public bool Available { get { return annot != null && onnx != null && onnx.Available; } }

        public string LastNoText { get; private set; } // "无文字" / "识别失败" / "识别乱码" / null

        /// <summary>
        /// Failing conversions count as 0; doubles are rounded to integers.
        /// </summary>
        static int Num(object o) { try { return Convert.ToInt32(o); } catch { return 0; } }

        /// <summary>
        /// Same widening as BookmarkVisual.RoiTo300, but kept in points: 76.8 pt is 320 px at
        /// 300/72 pixels per point.
        /// </summary>
        static double[] RoiPt(double[] rectPt) {
            // widenPt
            double x = rectPt[0] - rectPt[2] * 0.15, y = rectPt[1], w = rectPt[2] * 1.3, h = rectPt[3];
            const double MIN = 76.8;
            if (h < MIN) { y -= (MIN - h) / 2.0; h = MIN; }
            if (x < 0) { w += x; x = 0; }
            if (y < 0) { h += y; y = 0; }
            return new[] { x, y, Math.Max(1, w), Math.Max(1, h) };
        }

        /// <summary>
        /// Words are taken in y0 order. Each joins the first row whose mean y0 is within 0.6 of the
        /// larger of the row's mean height and its own height, or else starts a new row; with a
        /// height of 40 that is 24 px. Each row is joined left to right by x0, and rows are
        /// returned by mean y0 together with their text.
        /// </summary>
        static List<KeyValuePair<double,string>> ClusterRows(System.Collections.IEnumerable items) {
            // items: 字典列表，字段 t/x0/y0/y1
            var words = new List<Dictionary<string,object>>();
            if (items != null) foreach (object o in items) if (o is Dictionary<string,object>) words.Add((Dictionary<string,object>)o);
            words = words.Where(w => { string t = Convert.ToString(w.ContainsKey("t") ? w["t"] : ""); return !string.IsNullOrWhiteSpace(t); }).ToList();
            if (words.Count == 0) return new List<KeyValuePair<double,string>>();
            List<Dictionary<string,object>> wsSorted = words.OrderBy(dy0).ToList<Dictionary<string,object>>();
            var rows = new List<List<Dictionary<string,object>>>();
            foreach (var w in wsSorted) {
                double cy = dy0(w);
                double wh = dh(w);
                bool placed = false;
                foreach (var r in rows) {
                    double ry = r.Average(dy0);
                    double rh = r.Average(dh);
                    if (Math.Abs(cy - ry) < Math.Max(rh, wh) * 0.6) { r.Add(w); placed = true; break; }
                }
                if (!placed) rows.Add(new List<Dictionary<string,object>>{ w });
            }
            var result = new List<KeyValuePair<double,string>>();
            foreach (var r in rows) {
                List<Dictionary<string,object>> ordered = r.OrderBy(dx0).ToList<Dictionary<string,object>>();
                double rCy = ordered.Average(dy0);
                string rowText = string.Join(" ", ordered.Select(w => Convert.ToString(w["t"] ?? "").Trim()));
                result.Add(new KeyValuePair<double,string>(rCy, Regex.Replace(rowText, @"\s+", " ").Trim()));
            }
            return result.OrderBy(x => x.Key).ToList();
        }

        /// <summary>
        /// Only a render or OCR failure reaches the inner fallback; "无文字" and "识别乱码" results stand.
        /// Text from the inner fallback clears the status.
        /// </summary>
        public string Label(string pdfPath, int pageOneBased, double[] rectPt) {
            string v = LabelOnnx(pdfPath, pageOneBased, rectPt);
            if (v.Length == 0 && LastNoText == "识别失败" && innerOf != null && innerOf.Available) {
                string saved = innerOf.Label(pdfPath, pageOneBased, rectPt);
                if (saved.Length > 0) { LastNoText = null; return saved; }
            }
            return v;
        }

        string LabelOnnx(string pdfPath, int pageOneBased, double[] rectPt) {
            try {
                LastNoText = null;
                if (rectPt == null || rectPt.Length < 4) { LastNoText = "识别失败"; return ""; }
                double[] rp = RoiPt(rectPt);
                // About 300/72, matching D300, so the region's pixels fit the render.
                const double SCALE = 4.1666667;
                var r = annot.RenderPage(pdfPath, pageOneBased, SCALE, 90);
                if (r == null || !Convert.ToBoolean(r.ContainsKey("ok") ? r["ok"] : false)) { LastNoText = "识别失败"; return ""; }
                double wCax = Convert.ToDouble(r.ContainsKey("w") ? r["w"] : 0);
                double hCax = Convert.ToDouble(r.ContainsKey("h") ? r["h"] : 0);
                string dataUrl = Convert.ToString(r.ContainsKey("dataUrl") ? r["dataUrl"] : "");
                // An image under 8 px or a payload under 64 characters counts as a failed render.
                if (wCax < 8 || hCax < 8 || dataUrl.Length < 64) { LastNoText = "识别失败"; return ""; }
                int[] px = { (int)Math.Round(rp[0]*D300), (int)Math.Round(rp[1]*D300),
                             (int)Math.Round(rp[2]*D300), (int)Math.Round(rp[3]*D300) };
                // ratio
                double wHost = 0;
                try {
                    var sz = annot.PageSize(pdfPath, pageOneBased);
                    object szv = sz != null && sz.ContainsKey("size") ? sz["size"] : null;
                    if (szv is Dictionary<string, object> && ((Dictionary<string, object>)szv).ContainsKey("w"))
                        wHost = Convert.ToDouble(((Dictionary<string, object>)szv)["w"]) * SCALE;
                } catch {}
                // If the render is more than 2 px narrower than page width times SCALE, the region
                // is scaled by the ratio. A 612 pt page expects 2550 px, so a 2000 px render gives
                // about 0.784. With no page size the ratio stays 1.
                double ratio = 1.0;
                if (wHost > 8 && wCax > 8 && wCax < wHost - 2) ratio = wCax / wHost;
                if (Math.Abs(ratio - 1.0) > 0.001) {
                    px = new[] { (int)Math.Round(px[0]*ratio), (int)Math.Round(px[1]*ratio),
                                 (int)Math.Round(px[2]*ratio), (int)Math.Round(px[3]*ratio) };
                }
                // clamp
                int px0 = Math.Max(0, px[0]), py0 = Math.Max(0, px[1]);
                int px1 = Math.Min((int)wCax, px[0]+px[2]), py1 = Math.Min((int)hCax, px[1]+px[3]);
                // After clipping to the image, a region under 4 px either way has no text to read.
                if (px1-px0 < 4 || py1-py0 < 4) { LastNoText = "无文字"; return ""; }
                px = new[] { px0, py0, px1-px0, py1-py0 };
                // dataUrl → b64
                string b64 = dataUrl;
                // Only the part after "base64," is sent, when that marker is present.
                int cid = b64.IndexOf("base64,");
                if (cid >= 0) b64 = b64.Substring(cid + 7);
                var ocr = onnx.Ocr(b64, new List<int>(px), new List<int>(), 120000, false, true, false, false, true);
                if (ocr == null || !Convert.ToBoolean(ocr.ContainsKey("ok") ? ocr["ok"] : false)) {
                    // Logs failure details unless TALROLOR_BM_DIAG is "0".
                    if (Environment.GetEnvironmentVariable("TALROLOR_BM_DIAG") != "0") {
                        try {
                            TelsaTro.AppCore.PerfTiming.Mark("bm-onnx-fail p="+pageOneBased+" lastErr="+onnx.LastError+" bodyErr="+(ocr!=null&&ocr.ContainsKey("error")?Convert.ToString(ocr["error"]):""));
                        } catch {}
                    }
                    LastNoText = "识别失败";
                    return "";
                }
                // Row y0 values are compared as offsets from the crop top. yTop is where the
                // original rectangle starts inside the crop, and stripH is its height. For y 200
                // and h 20 pt widened to y 171.6, yTop ≈ 118.3 and stripH ≈ 83.3, so rows from
                // about 114 to 206 px count, including 4 px slack.
                double yTop = (rectPt[1] - rp[1]) * D300 * ratio;
                double stripH = rectPt[3] * D300 * ratio;
                var rows = ClusterRows(ocr.ContainsKey("items") ? ocr["items"] as System.Collections.IEnumerable : null);
                if (rows.Count == 0) { LastNoText = "无文字"; return ""; }
                var inStrip = rows.Where(x => x.Key >= yTop - 4 && x.Key <= yTop + stripH + 4).ToList();
                if (inStrip.Count == 0) { LastNoText = "无文字"; return ""; }
                string best = "";
                foreach (var kv in inStrip) {
                    string line = kv.Value;
                    if (line.Length == 0) continue;
                    // A row with no whitespace or CJK ideographs that mixes letters and digits
                    // wins at once.
                    bool pureCode = !Regex.IsMatch(line, @"\s")
                                 && !Regex.IsMatch(line, @"[\u4e00-\u9fa5]")
                                 && Regex.IsMatch(line, @"[A-Za-z]")
                                 && Regex.IsMatch(line, @"[0-9]");
                    if (pureCode) { best = line; break; }
                }
                if (best.Length == 0) {
                    foreach (var kv in inStrip) {
                        // Next comes the first dashed code in the band; the last resort is the
                        // band's top row.
                        Match m0 = Regex.Match(kv.Value, @"(?<![0-9A-Za-z-])\d{3,4}-[A-Z0-9]{2,5}-\d{1,3}-\d{3,4}[a-z]?-[A-Z0-9]{2,5}-[A-Z]{1,2}(?![0-9A-Za-z])");
                        if (m0.Success) { best = m0.Value; break; }
                    }
                }
                if (best.Length == 0) best = inStrip[0].Value;
                // A label without letters or digits, or one judged garbled, reports "识别乱码".
                if (!Regex.IsMatch(best, @"[A-Za-z0-9]") || BookmarkCore.BmGarbled(best)) {
                    LastNoText = "识别乱码";
                    return "";
                }
                return best;
            } catch (Exception ex) {
                LastNoText = "识别失败";
                try { TelsaTro.AppCore.PerfTiming.Mark("onnx-vis p="+pageOneBased+" EX "+ex.GetType().Name+" "+ex.Message); } catch {}
                return "";
            }
        }

        internal static double dx0(Dictionary<string,object> d) { return Num(d.ContainsKey("x0") ? d["x0"] : null); }
        internal static double dy0(Dictionary<string,object> d) { return Num(d.ContainsKey("y0") ? d["y0"] : null); }
        /// <summary>
        /// Height never drops below 1, which keeps the 0.6 grouping threshold positive.
        /// </summary>
        internal static double dh(Dictionary<string,object> d)  { return Math.Max(1, Num(d.ContainsKey("y1")?d["y1"]:null) - Num(d.ContainsKey("y0")?d["y0"]:null)); }
    }
}
