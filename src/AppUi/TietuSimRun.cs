/*
 * Runs a command-line simulation of table-image placement. It opens a PDF and a spreadsheet,
 * groups rows by page, and for each page builds an occupancy map from rendered tiles. It then
 * tries to place table images into blank areas and writes a preview PNG per page plus report.txt.
 * Run drives the loop: BuildOcc turns tiles into a pixel buffer for TietuPlaceCore.BuildOcc,
 * TryPlace searches chunk counts and scales, and SavePreview draws the results. One renderer
 * client is started once and shared by every page. Run returns 0 when done, 2 for missing files, 3
 * when the PDF has no pages, and 4 when no page column is found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppUi
{
    /// <summary>贴图仿真：用 pdfannot_srv.exe 渲染页面，按贴图落位算法（TietuPlaceCore.SearchInOcc）逐页试放表格图片；
    /// 输出每页落位预览图 + report.txt。</summary>
    internal static class TietuSimRun
    {
        /// <summary>
        /// args[0] is skipped; args[1] to args[4] are the PDF, the spreadsheet, the output folder
        /// (default under the temp path) and the page limit (default 999, parsed with int.Parse,
        /// which throws on non-numbers).
        /// </summary>
        public static int Run(string[] args)
        {
            string pdf = args.Length > 1 ? args[1] : "";
            string xlsx = args.Length > 2 ? args[2] : "";
            string outDir = args.Length > 3 ? args[3] : Path.Combine(Path.GetTempPath(), "talrolor-tietu-sim");
            int pages = args.Length > 4 ? int.Parse(args[4]) : 999;
            if (!File.Exists(pdf) || !File.Exists(xlsx)) { Console.WriteLine("TIETU-SIM 参数缺失"); return 2; }
            Directory.CreateDirectory(outDir);
            var log = new List<string>();
            var client = new PdfAnnotRealClient(ResolveKernelBin());
            client.Start();
            var doc = PdfDocument.Open(client, pdf);
            if (doc.PageCount <= 0) { Console.WriteLine("TIETU-SIM 打开失败: " + doc.LastError); return 3; }
            var rows = XlsxSimple.Read(xlsx);
            string ge;
            var gp = TietuPlaceCore.GroupRowsByPage(rows, doc.PageCount, out ge);
            List<string> head = null;
            int pageCol = -1;
            // The header is the first non-null row with a cell equal to "页码" after trimming; that
            // cell's index becomes PageCol, and every header cell is kept trimmed.
            foreach (var r in rows)
            {
                if (r == null) continue;
                int pc = Array.FindIndex(r, x => (x ?? "").Trim() == "页码");
                if (pc < 0) continue;
                head = r.Select(x => (x ?? "").Trim()).ToList();
                pageCol = pc;
                break;
            }
            if (head == null) { Console.WriteLine("TIETU-SIM 表头缺少页码列"); return 4; }
            var opts = new TietuOptions { PageCol = pageCol };
            log.Add("TIETU-SIM 文件=" + Path.GetFileName(pdf) + " 模板=" + Path.GetFileName(xlsx)
                + " 行=" + (rows.Count - 1) + " 涉及页=" + gp.Count);
            // Pages are handled in ascending order, at most the requested number of them.
            var target = gp.Keys.OrderBy(p => p).Take(pages).ToList();
            int donePages = 0, doneBlocks = 0;
            foreach (int pg in target)
            {
                var info = doc.PageInfo(pg);
                double pw = info.W, ph = info.H;
                string occErr;
                var occ = BuildOcc(client, doc, pg, out occErr);
                // Null cells become empty strings so the table code gets no nulls.
                var trows = gp[pg].Select(rIdx => rIdx.Select(c => c ?? "").ToList()).ToList();
                Tier t = TryPlace(occ, trows, head, opts, pw, ph, pg);
                string outPath = Path.Combine(outDir, "p" + pg.ToString("D4") + ".png");
                // A failed preview is only logged, so the remaining pages are still processed.
                try { SavePreview(client, doc, pg, pw, ph, t, outPath); }
                catch (Exception pe) { log.Add("  p" + pg + " 预览失败:" + pe.Message); }
                // A page counts as done only when at least one block was placed.
                if (t != null && t.Made.Count > 0)
                {
                    donePages++; doneBlocks += t.Made.Count;
                    log.Add(string.Format("p{0} {1:F0}x{2:F0}pt 行={3} 块={4} 落点={5} → {6}", pg, pw, ph, trows.Count, t.Made.Count,
                        string.Join(" | ", t.Made.Select(m => string.Format("({0:F0},{1:F0}) {2:F0}x{3:F0}pt k={4:F2}", m.X, m.Y, m.W, m.H, m.Scale)).ToArray()), Path.GetFileName(outPath)));
                }
                else log.Add(string.Format("p{0} {1:F0}x{2:F0}pt 行={3} 块=0（无空白位）occ={4} → {5}", pg, pw, ph, trows.Count, occErr ?? "ok", Path.GetFileName(outPath)));
            }
            log.Add("完成：贴上 " + donePages + "/" + target.Count + " 页，共 " + doneBlocks + " 块");
            File.WriteAllLines(Path.Combine(outDir, "report.txt"), log, System.Text.Encoding.UTF8);
            foreach (var l in log) Console.WriteLine(l);
            // Errors while disposing are ignored because the report is already written.
            try { doc.Dispose(); } catch { }
            return 0;
        }

        /// <summary>
        /// One placement attempt for a given chunk count K: the blocks placed and the KMinA4
        /// threshold from its scale plan.
        /// </summary>
        private sealed class Tier
        {
            public int K;
            public double KMinA4;
            public List<Made> Made = new List<Made>();
        }
        /// <summary>
        /// A placed block: its PNG bytes, position and size in page points (SavePreview multiplies
        /// them by 1.6 for pixels), and the scale factor k used.
        /// </summary>
        private sealed class Made
        {
            public byte[] png; public double X, Y, W, H, Scale;
        }

        /// <summary>
        /// Uses the TALROLOR_KERNEL_BIN folder if it holds pdfannot_srv.exe; otherwise it checks
        /// bin, ../bin and ../weld-project/bin under the base directory. If none match, it still
        /// returns base/bin.
        /// </summary>
        private static string ResolveKernelBin()
        {
            string env = Environment.GetEnvironmentVariable("TALROLOR_KERNEL_BIN");
            if (!string.IsNullOrEmpty(env) && File.Exists(Path.Combine(env, "pdfannot_srv.exe"))) return env;
            string b = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var c in new[] { Path.Combine(b, "bin"), Path.Combine(b, "..", "bin"), Path.Combine(b, "..", "weld-project", "bin") })
            {
                string full = Path.GetFullPath(c);
                if (File.Exists(Path.Combine(full, "pdfannot_srv.exe"))) return full;
            }
            return Path.Combine(b, "bin");
        }

        private static Tier TryPlace(TietuOcc occ, List<List<string>> rows, List<string> head, TietuOptions opts, double pw, double ph, int page)
        {
            if (occ == null) return null;
            // At most two chunk counts are tried; a single row allows only one.
            int hi = Math.Max(1, Math.Min(2, rows.Count));
            // Places every chunk of rows split for kk on a clone of the occupancy map, so a failed
            // attempt leaves the original untouched. If any chunk cannot be rendered or placed,
            // the whole attempt returns null.
            Func<int, bool, bool, Tier> tryFixedK = (kk, belowA4, press) =>
            {
                var chunks = TietuPlaceCore.ChunkRows(rows, kk);
                var o = TietuPlaceCore.Clone(occ);
                var made = new Tier { K = kk };
                foreach (var ch in chunks)
                {
                    if (ch.Count == 0) continue;
                    var slim = TietuTable.SlimTable(head, ch, opts, rows);
                    if (slim.Head.Count == 0) return null;
                    var widths = TietuTable.ComputeColWidths(slim.Head, slim.WidthRows, TietuTable.MeasureStub, opts);
                    double wNat, hNat;
                    string dataUrl = TietuPanel.RenderTablePngBridge(slim.Head, slim.Rows, widths, out wNat, out hNat);
                    if (dataUrl == null || wNat <= 0) return null;
                    // Drops the data-URL prefix up to "base64," (7 characters) before decoding the
                    // image bytes.
                    byte[] png = Convert.FromBase64String(dataUrl.Substring(dataUrl.IndexOf("base64,") + 7));
                    // The width is capped at 78% of the page for one chunk and 50% for several.
                    // For example, with pw 595 and wNat 800, one chunk gives maxW 464.1 and
                    // baseRatio 0.58.
                    double frac = kk > 1 ? 0.5 : 0.78;
                    double maxW = Math.Min(wNat, pw * frac);
                    double baseRatio = maxW / wNat;
                    double baseH = hNat * baseRatio;
                    var plan = TietuPlaceCore.A4PlanOf(pw, ph, maxW, baseH, baseRatio, belowA4, press ? 0.2 : 0);
                    double px = -1, py = -1, tw = 0, th = 0, kf = 0;
                    // Scales step down by 0.05 from KStart to KMin. The first clean fit wins. In
                    // press mode, a best-effort hit is recorded, but the loop keeps looking for a
                    // clean fit, so the last such hit is the one kept.
                    for (double k = plan.KStart; k >= plan.KMin - 1e-6; k -= 0.05)
                    {
                        double bw = maxW * k, bh = baseH * k;
                        if (bw > pw || bh > ph) continue;
                        var hit = TietuPlaceCore.SearchInOcc(o, bw, bh, 0);
                        if (hit == null) continue;
                        if (hit.CleanX >= 0) { px = hit.CleanX; py = hit.CleanY; tw = bw; th = bh; kf = k; break; }
                        if (press && hit.BestX >= 0) { px = hit.BestX; py = hit.BestY; tw = bw; th = bh; kf = k; }
                    }
                    if (px < 0) return null;
                    made.Made.Add(new Made { png = png, X = px, Y = py, W = tw, H = th, Scale = kf });
                    // Marks the placed block as occupied so the next chunk cannot overlap it.
                    TietuPlaceCore.StampRect(o, px, py, tw, th);
                    // Each placed chunk overwrites KMinA4, so it ends up holding the last chunk's
                    // value.
                    made.KMinA4 = plan.KMinA4;
                }
                return made.Made.Count > 0 ? made : null;
            };
            Tier best = null;
            Tier acceptable = null;
            // In the first pass, the attempt whose first block has the largest scale is kept. The
            // pass stops early at the first attempt whose scale reaches KMinA4, within a 1e-6
            // tolerance.
            for (int k = 1; k <= hi; k++)
            {
                Tier t = tryFixedK(k, false, false);
                if (t == null) continue;
                if (best == null || t.Made[0].Scale > best.Made[0].Scale) best = t;
                if (t.Made[0].Scale >= t.KMinA4 - 1e-6) { acceptable = t; break; }
            }
            if (acceptable != null) best = acceptable;
            // If nothing fit, the pass is retried with belowA4 set, and then also with press mode;
            // the first attempt that succeeds is taken.
            if (best == null) { for (int k = 1; k <= hi; k++) { Tier t = tryFixedK(k, true, false); if (t != null) { best = t; break; } } }
            if (best == null) { for (int k = 1; k <= hi; k++) { Tier t = tryFixedK(k, true, true); if (t != null) { best = t; break; } } }
            return best;
        }

        private static TietuOcc BuildOcc(IPdfAnnotClient client, PdfDocument doc, int page, out string error)
        {
            error = "";
            try
            {
                double preScale = 1.6;
                var info = doc.PageInfo(page);
                // The page is rasterised at 1.6 px per point. For example, 595×842 pt becomes
                // 952×1348 px, which is 2 columns by 3 rows of 512-px tiles.
                int W = (int)Math.Ceiling(info.W * preScale), H = (int)Math.Ceiling(info.H * preScale);
                if (W <= 0 || H <= 0) { error = "页尺寸为空"; return null; }
                var buf = new byte[W * H * 4]; // BGRA
                // The tile grid below assumes TILE = 512 pixels, the same value passed here.
                var dt = client.BatchTiles(doc.Path, page, preScale, 88, 512, true);
                if (dt == null || !Truthy(dt, "ok")) { error = "瓦片渲染失败"; return null; }
                var tilesObj = dt.ContainsKey("tiles") ? dt["tiles"] as System.Collections.IEnumerable : null;
                if (tilesObj == null) { error = "瓦片为空"; return null; }
                const int TILE = 512;
                int cols = (W + TILE - 1) / TILE, rows = (H + TILE - 1) / TILE;
                var got = new bool[Math.Max(1, cols) * Math.Max(1, rows)];
                bool any = false;
                foreach (var it in tilesObj)
                {
                    var d = it as Dictionary<string, object>;
                    if (d == null) continue;
                    int c = Convert.ToInt32(d["c"]), r = Convert.ToInt32(d["r"]);
                    var bmp = Decode(Convert.ToString(d["dataUrl"]));
                    if (bmp == null) continue;
                    var src = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
                    int tw = src.PixelWidth, th = src.PixelHeight;
                    var px = new byte[tw * th * 4];
                    src.CopyPixels(px, tw * 4, 0);
                    // Edge tiles are clipped to the buffer width. For example, column 1 of a
                    // 952-px page copies at most 440 px per row.
                    int clipW = Math.Max(0, Math.Min(tw, W - c * TILE));
                    int copyBytes = clipW * 4;
                    for (int row = 0; row < th; row++)
                    {
                        int gy = r * TILE + row;
                        if (gy >= H) break;
                        Buffer.BlockCopy(px, row * tw * 4, buf, gy * W * 4 + c * TILE * 4, copyBytes);
                    }
                    // Only tiles whose indices fall inside the grid are marked as received.
                    if (c >= 0 && c < cols && r >= 0 && r < rows) got[r * cols + c] = true;
                    any = true;
                }
                if (!any) { error = "瓦片解码失败"; return null; }
                int miss = 0;
                for (int rr = 0; rr < rows; rr++)
                {
                    for (int cc = 0; cc < cols; cc++)
                    {
                        if (got[rr * cols + cc]) continue;
                        miss++;
                        // Tiles that never arrived are painted opaque black instead of being left
                        // as zero bytes.
                        int x0 = cc * TILE, x1 = Math.Min(W, x0 + TILE), y0 = rr * TILE, y1 = Math.Min(H, y0 + TILE);
                        for (int yy = y0; yy < y1; yy++)
                            for (int xx = x0; xx < x1; xx++)
                            {
                                int o = (yy * W + xx) * 4;
                                buf[o] = 0; buf[o + 1] = 0; buf[o + 2] = 0; buf[o + 3] = 255;
                            }
                    }
                }
                // Missing tiles are reported in error, but the occupancy map is still returned.
                if (miss > 0) error = "缺瓦片 " + miss;
                return TietuPlaceCore.BuildOcc(buf, W, H, preScale, 4,
                    new List<OccStampRect>(), new List<OccStampCircle>(), new List<OccStampLine>());
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>
        /// Accepts a bool directly or any value that converts to a nonzero integer; anything
        /// unconvertible counts as false.
        /// </summary>
        private static bool Truthy(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key)) return false;
            object v = d[key];
            if (v is bool) return (bool)v;
            try { return Convert.ToInt32(v) != 0; } catch { return false; }
        }

        /// <summary>
        /// Accepts a full data URL or bare base64. OnLoad reads the stream during EndInit, and
        /// Freeze makes the bitmap usable from other threads. Any failure yields null.
        /// </summary>
        private static BitmapSource Decode(string dataUrl)
        {
            if (string.IsNullOrEmpty(dataUrl)) return null;
            try
            {
                int i = dataUrl.IndexOf("base64,");
                string base64 = i >= 0 ? dataUrl.Substring(i + 7) : dataUrl;
                byte[] data = Convert.FromBase64String(base64);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(data);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>落位预览：页图（白底）+ 已落位贴图及其红框。</summary>
        private static void SavePreview(IPdfAnnotClient client, PdfDocument doc, int page, double pw, double ph, Tier tier, string outPath)
        {
            var pg = client.RenderPage(doc.Path, page, 1.6, 90);
            var bg = Decode(Convert.ToString(pg["dataUrl"]));
            int W = (int)Math.Ceiling(pw * 1.6), H = (int)Math.Ceiling(ph * 1.6);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The page is drawn on white so transparent areas of the page image stay white in
                // the PNG.
                dc.DrawRectangle(Brushes.White, null, new System.Windows.Rect(0, 0, W, H));
                if (bg != null) dc.DrawImage(bg, new System.Windows.Rect(0, 0, W, H));
                if (tier != null)
                {
                    foreach (var m in tier.Made)
                    {
                        // Decode ignores everything before "base64,", so the MIME label in this
                        // prefix has no effect on decoding.
                        var img = Decode("data:image/jpeg;base64," + Convert.ToBase64String(m.png));
                        if (img != null) dc.DrawImage(img, new System.Windows.Rect(m.X * 1.6, m.Y * 1.6, m.W * 1.6, m.H * 1.6));
                        var pen = new Pen(new SolidColorBrush(Color.FromRgb(230, 0, 0)), 3);
                        // A 3-px red frame is drawn over each block, using the same point-to-pixel
                        // factor of 1.6 as the page render.
                        dc.DrawRectangle(null, pen, new System.Windows.Rect(m.X * 1.6, m.Y * 1.6, m.W * 1.6, m.H * 1.6));
                    }
                }
            }
            var rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            // FileMode.Create overwrites any earlier preview for the same page.
            using (var fs = new FileStream(outPath, FileMode.Create, FileAccess.Write))
                enc.Save(fs);
        }
    }
}
