using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Pixel helpers of the cloud table-OCR chain, on BGRA buffers (4 bytes a pixel, rows top
    /// down): the JPEG codec, crop, pad, scale, rotate, contrast stretch, ink measures, splitting a
    /// tall table into blocks or bands, and the row checks the chain applies to what comes back.
    /// They only reshape what is sent and judge what returns; they never make up table content.
    /// </summary>
    public static class GlmPix
    {
        /// <summary>Self-tests turn the pre-gate (no text band → no cloud call) off.</summary>
        public static bool GlmSelfTestNoGate = false;

        const double InkGrey = 200;

        // ---------------- codec ----------------

        /// <summary>Base64 JPEG (no data-URL header) of the pixels, or null.</summary>
        public static string Encode(int w, int h, byte[] px, int q)
        {
            try
            {
                if (w <= 0 || h <= 0 || px == null || px.Length < w * h * 4) return null;
                var src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
                var enc = new JpegBitmapEncoder { QualityLevel = Math.Max(1, Math.Min(100, q)) };
                enc.Frames.Add(BitmapFrame.Create(src));
                using (var ms = new MemoryStream()) { enc.Save(ms); return Convert.ToBase64String(ms.ToArray()); }
            }
            catch { return null; }
        }

        /// <summary>Decodes a base64 image (a data URL's header is dropped) to BGRA pixels.</summary>
        public static bool Decode(string b64, out int w, out int h, out byte[] px)
        {
            w = 0; h = 0; px = null;
            try
            {
                if (string.IsNullOrEmpty(b64)) return false;
                int comma = b64.IndexOf(',');
                if (b64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0) b64 = b64.Substring(comma + 1);
                var frame = BitmapDecoder.Create(new MemoryStream(Convert.FromBase64String(b64)), BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
                var conv = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                w = conv.PixelWidth; h = conv.PixelHeight;
                px = new byte[w * h * 4];
                conv.CopyPixels(px, w * 4, 0);
                return true;
            }
            catch { w = 0; h = 0; px = null; return false; }
        }

        // ---------------- pixel operations ----------------

        /// <summary>Resamples to nw×nh: area average when shrinking, bilinear when enlarging.</summary>
        public static byte[] ScalePx(int w, int h, byte[] px, int nw, int nh)
        {
            if (w <= 0 || h <= 0 || nw <= 0 || nh <= 0 || px == null) return null;
            var o = new byte[nw * nh * 4];
            double sx = (double)w / nw, sy = (double)h / nh;
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                {
                    int d = (y * nw + x) * 4;
                    if (sx > 1 || sy > 1)
                    {
                        int x0 = (int)(x * sx), x1 = Math.Max(x0 + 1, Math.Min(w, (int)Math.Ceiling((x + 1) * sx)));
                        int y0 = (int)(y * sy), y1 = Math.Max(y0 + 1, Math.Min(h, (int)Math.Ceiling((y + 1) * sy)));
                        x1 = Math.Min(x1, w); y1 = Math.Min(y1, h);
                        for (int c = 0; c < 4; c++)
                        {
                            int sum = 0, n = 0;
                            for (int yy = y0; yy < y1; yy++) for (int xx = x0; xx < x1; xx++) { sum += px[(yy * w + xx) * 4 + c]; n++; }
                            o[d + c] = (byte)(n > 0 ? sum / n : 255);
                        }
                    }
                    else
                    {
                        double fx = Math.Max(0, (x + 0.5) * sx - 0.5), fy = Math.Max(0, (y + 0.5) * sy - 0.5);
                        int ax = Math.Min(w - 1, (int)fx), ay = Math.Min(h - 1, (int)fy);
                        int bx = Math.Min(w - 1, ax + 1), by = Math.Min(h - 1, ay + 1);
                        double tx = fx - ax, ty = fy - ay;
                        for (int c = 0; c < 4; c++)
                        {
                            double top = px[(ay * w + ax) * 4 + c] * (1 - tx) + px[(ay * w + bx) * 4 + c] * tx;
                            double bot = px[(by * w + ax) * 4 + c] * (1 - tx) + px[(by * w + bx) * 4 + c] * tx;
                            o[d + c] = (byte)Math.Round(top * (1 - ty) + bot * ty);
                        }
                    }
                }
            return o;
        }

        /// <summary>The cw×ch region at (x, y), clamped to the image.</summary>
        public static byte[] CropPx(int w, int h, byte[] px, int x, int y, int cw, int ch)
        {
            x = Math.Max(0, Math.Min(w, x)); y = Math.Max(0, Math.Min(h, y));
            cw = Math.Max(0, Math.Min(cw, w - x)); ch = Math.Max(0, Math.Min(ch, h - y));
            var o = new byte[cw * ch * 4];
            for (int r = 0; r < ch; r++) Buffer.BlockCopy(px, ((y + r) * w + x) * 4, o, r * cw * 4, cw * 4);
            return o;
        }

        /// <summary>White margins of l, t, r, b pixels around the image.</summary>
        public static byte[] PadPx(int w, int h, byte[] px, int l, int t, int r, int b, out int nw, out int nh)
        {
            nw = w + Math.Max(0, l) + Math.Max(0, r); nh = h + Math.Max(0, t) + Math.Max(0, b);
            var o = new byte[nw * nh * 4];
            for (int i = 0; i < o.Length; i++) o[i] = 255;
            for (int y = 0; y < h; y++) Buffer.BlockCopy(px, y * w * 4, o, ((y + Math.Max(0, t)) * nw + Math.Max(0, l)) * 4, w * 4);
            return o;
        }

        /// <summary>Contrast stretch in place: grey levels above n become white, the rest spread over 0–255.</summary>
        public static void Stretch(byte[] px, int n)
        {
            if (px == null || n <= 0) return;
            for (int i = 0; i + 3 < px.Length; i += 4)
                for (int c = 0; c < 3; c++) px[i + c] = (byte)Math.Min(255, px[i + c] * 255 / n);
        }

        /// <summary>The image turned 90° clockwise (h×w).</summary>
        public static byte[] Rotate90Px(int w, int h, byte[] px)
        {
            if (px == null || px.Length < w * h * 4) return null;
            var o = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) Buffer.BlockCopy(px, (y * w + x) * 4, o, (x * h + (h - 1 - y)) * 4, 4);
            return o;
        }

        /// <summary>Draws the column cuts (points from the box's left edge, the box rectW points wide) as dark 2-px lines.</summary>
        public static void DrawCuts(byte[] px, int w, int h, double[] cuts, double rectW)
        {
            if (px == null || cuts == null || rectW <= 0) return;
            foreach (double c in cuts)
            {
                if (double.IsNaN(c)) continue;
                int x0 = (int)Math.Round(c * w / rectW);
                for (int x = x0 - 1; x <= x0; x++)
                    if (x >= 0 && x < w) for (int y = 0; y < h; y++) { int d = (y * w + x) * 4; px[d] = px[d + 1] = px[d + 2] = 0; px[d + 3] = 255; }
            }
        }

        // ---------------- measures ----------------

        internal static double Grey(byte[] px, int i) { return (px[i + 2] * 299 + px[i + 1] * 587 + px[i] * 114) / 1000.0; }

        /// <summary>Per row, the share of pixels (every step-th column) darker than thr.</summary>
        public static double[] RowInk(int w, int h, byte[] px, double thr, int step)
        {
            step = Math.Max(1, step);
            var o = new double[Math.Max(0, h)];
            for (int y = 0; y < h; y++)
            {
                int ink = 0, n = 0;
                for (int x = 0; x < w; x += step, n++) if (Grey(px, (y * w + x) * 4) < thr) ink++;
                o[y] = n > 0 ? (double)ink / n : 0;
            }
            return o;
        }

        /// <summary>Share of inked pixels, faint ink included (thin rules averaged on a thumbnail): under 2 % is a faint image.</summary>
        public static double FaintRatio(int w, int h, byte[] px)
        {
            if (px == null || w <= 0 || h <= 0) return 0;
            int ink = 0;
            for (int i = 0; i + 3 < w * h * 4; i += 4) if (Grey(px, i) < InkGrey) ink++;
            return (double)ink / (w * h);
        }

        /// <summary>Horizontal bands of text: runs of at least two inked rows.</summary>
        public static int CountTextBands(int w, int h, byte[] px) { return Bands(w, h, px).Count; }

        static List<int[]> Bands(int w, int h, byte[] px)
        {
            var ink = RowInk(w, h, px, InkGrey, 1);
            var bands = new List<int[]>();
            int start = -1;
            for (int y = 0; y <= h; y++)
            {
                bool on = y < h && ink[y] > 0.005 && ink[y] < 0.9;
                if (on && start < 0) start = y;
                if (!on && start >= 0) { if (y - start >= 2) bands.Add(new[] { start, y }); start = -1; }
            }
            return bands;
        }

        /// <summary>Columns the ruling suggests: vertical lines inked over most of the height, less one; 0 when there are fewer than three lines.</summary>
        public static int ColHint(int w, int h, byte[] px)
        {
            int lines = RuledLines(w, h, px).Count;
            return lines >= 3 ? lines - 1 : 0;
        }

        /// <summary>Centres (px) of the vertical lines inked over more than 60 % of the height.</summary>
        public static List<double> RuledLines(int w, int h, byte[] px)
        {
            var lines = new List<double>();
            if (px == null || w <= 0 || h <= 0) return lines;
            int start = -1;
            for (int x = 0; x <= w; x++)
            {
                int ink = 0;
                if (x < w) for (int y = 0; y < h; y++) if (Grey(px, (y * w + x) * 4) < InkGrey) ink++;
                bool on = ink > h * 0.6;
                if (on && start < 0) start = x;
                if (!on && start >= 0) { lines.Add((start + x - 1) / 2.0); start = -1; }
            }
            return lines;
        }

        /// <summary>
        /// A fingerprint of the inked content that does not depend on the white margins around it:
        /// the ink's bounding box, reduced to 16×16, one bit a cell. "" when there is no ink.
        /// </summary>
        public static string ContentFp(int w, int h, byte[] px)
        {
            if (px == null || w <= 0 || h <= 0) return "";
            int x0 = w, y0 = h, x1 = -1, y1 = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (Grey(px, (y * w + x) * 4) < InkGrey) { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y); }
            if (x1 < 0) return "";
            int bw = x1 - x0 + 1, bh = y1 - y0 + 1;
            var small = ScalePx(bw, bh, CropPx(w, h, px, x0, y0, bw, bh), 16, 16);
            var sb = new StringBuilder(bw + "x" + bh + ":");
            for (int k = 0; k < 256; k += 4)
            {
                int v = 0;
                for (int j = 0; j < 4; j++) if (Grey(small, (k + j) * 4) < 235) v |= 1 << j;
                sb.Append("0123456789abcdef"[v]);
            }
            return sb.ToString();
        }

        // ---------------- splitting ----------------

        /// <summary>A tall table in blocks of about 1600 px cut at blank gaps, each as base64 JPEG; one block for a short one.</summary>
        public static List<string> Blocks(int w, int h, byte[] px) { return Split(w, h, px, Math.Max(1, (int)Math.Ceiling(h / 1600.0))); }

        /// <summary>A long, narrow table (over three times as high as wide) in two halves cut at a blank gap; otherwise one.</summary>
        public static List<string> TallBands(int w, int h, byte[] px) { return Split(w, h, px, h > 3 * w ? 2 : 1); }

        static List<string> Split(int w, int h, byte[] px, int parts)
        {
            var res = new List<string>();
            if (px == null || w <= 0 || h <= 0) return res;
            var cuts = new List<int> { 0 };
            var ink = RowInk(w, h, px, InkGrey, 1);
            for (int p = 1; p < parts; p++)
            {
                int want = h * p / parts, best = want;
                for (int d = 0; d < h / (2 * parts); d++)
                {
                    if (want + d < h && ink[want + d] <= 0.005) { best = want + d; break; }
                    if (want - d > cuts.Last() && ink[want - d] <= 0.005) { best = want - d; break; }
                }
                if (best > cuts.Last()) cuts.Add(best);
            }
            cuts.Add(h);
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                string b = Encode(w, cuts[i + 1] - cuts[i], CropPx(w, h, px, 0, cuts[i], w, cuts[i + 1] - cuts[i]), 90);
                if (b != null) res.Add(b);
            }
            return res;
        }

        /// <summary>
        /// One send of an image as the chain's first round does it: a faint image (or rectHint) is
        /// enlarged to 3200 px and contrast-stretched, a large one is capped at cap px, pad adds a
        /// white left margin. The input comes back when it can't be decoded.
        /// </summary>
        public static string Smart(string b64, int cap, bool rectHint, bool pad, Action<string> log)
        {
            int w, h; byte[] px;
            if (!Decode(b64, out w, out h, out px)) return b64;
            bool faint = rectHint || FaintRatio(w, h, px) < 0.02;
            int target = faint ? Math.Max(cap, 3200) : cap;
            double sc = faint ? (Math.Max(w, h) < target ? (double)target / Math.Max(w, h) : Math.Min(1.0, (double)cap / Math.Max(w, h)))
                              : Math.Min(1.0, (double)cap / Math.Max(w, h));
            if (Math.Abs(sc - 1.0) > 1e-9)
            {
                int nw = Math.Max(1, (int)Math.Round(w * sc)), nh = Math.Max(1, (int)Math.Round(h * sc));
                px = ScalePx(w, h, px, nw, nh); w = nw; h = nh;
            }
            if (pad || faint) { int p = Math.Max(10, (int)Math.Round(w * 0.016)); px = PadPx(w, h, px, p, 0, 0, 0, out w, out h); }
            if (faint) { Stretch(px, 250); if (log != null) try { log("淡图预处理 → 增强后送"); } catch { } }
            return Encode(w, h, px, 90) ?? b64;
        }

        // ---------------- rows that come back ----------------

        static string Key(string[] r) { return r == null ? "" : string.Join("\u0001", r.Select(c => (c ?? "").Trim())); }

        /// <summary>Rows of several blocks in order; a block's repeated header and a row repeated across the seam are dropped.</summary>
        public static List<string[]> MergeBlockRows(List<List<string[]>> blocks)
        {
            var res = new List<string[]>();
            foreach (var b in blocks ?? new List<List<string[]>>()) res = ConcatBands(res, b);
            return res;
        }

        /// <summary>a then b, without b's copy of a's header or of a's last row.</summary>
        public static List<string[]> ConcatBands(List<string[]> a, List<string[]> b)
        {
            var res = new List<string[]>(a ?? new List<string[]>());
            var rest = (b ?? new List<string[]>()).Where(r => r != null).ToList();
            if (res.Count > 0 && rest.Count > 0 && Key(rest[0]) == Key(res[0])) rest.RemoveAt(0);
            if (res.Count > 0 && rest.Count > 0 && Key(rest[0]) == Key(res[res.Count - 1])) rest.RemoveAt(0);
            res.AddRange(rest);
            return res;
        }

        /// <summary>Rows padded to the widest row, so the columns line up; n is the number of cut lines. Wider rows are kept as they are.</summary>
        public static List<string[]> AlignToCuts(List<string[]> rows, int n)
        {
            if (rows == null || n < 1) return rows;
            int width = rows.Max(r => r == null ? 0 : r.Length);
            return rows.Select(r => r == null ? null : r.Length >= width ? r : r.Concat(Enumerable.Repeat("", width - r.Length)).ToArray()).ToList();
        }

        /// <summary>Removes a row that repeats the row before it.</summary>
        public static List<string[]> DedupRows(List<string[]> rows, out int removed)
        {
            removed = 0;
            var res = new List<string[]>();
            string prev = null;
            foreach (var r in rows ?? new List<string[]>())
            {
                string k = Key(r);
                if (prev != null && k == prev && k.Replace("\u0001", "").Length > 0) { removed++; continue; }
                res.Add(r); prev = k;
            }
            return res;
        }

        /// <summary>An answer of eight or more filled rows from a page with almost no ink (under 0.5 %) is made up.</summary>
        public static bool Hallucinated(double pageInk, List<string[]> rows)
        {
            if (rows == null) return false;
            int filled = rows.Count(r => r != null && r.Any(c => !string.IsNullOrWhiteSpace(c)));
            return filled >= 8 && pageInk < 0.005;
        }

        /// <summary>Far more rows came back than there are text bands in the image.</summary>
        public static bool InkBandSuspicious(int inkBands, int rowCount) { return rowCount >= 3 && inkBands * 2 < rowCount; }

        /// <summary>The sequence number looks fused into the first cell ("1 法兰") in most data rows.</summary>
        public static bool LooksNoSeqCol(List<string[]> rows)
        {
            var data = (rows ?? new List<string[]>()).Skip(1).Where(r => r != null && r.Length > 0 && !string.IsNullOrWhiteSpace(r[0])).ToList();
            if (data.Count < 2) return false;
            int fused = data.Count(r => System.Text.RegularExpressions.Regex.IsMatch(r[0].Trim(), @"^\d+\s*[^\d\s.,]"));
            return fused * 10 >= data.Count * 6;
        }
    }
}
