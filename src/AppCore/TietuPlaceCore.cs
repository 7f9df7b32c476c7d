/*
 * Marks which grid cells of a page image are non-white or covered by rectangles, circles and
 * lines, and keeps a 2D prefix sum so any window's cell total costs four lookups. `SearchInOcc`
 * uses that sum to find a placement spot. `StampRect` marks placed items as value 2, and
 * `ResetTierStamps` later turns them into 1. Both rebuild the sum, and `Clone` copies both arrays
 * so stamping a copy leaves the source alone. Also computes A4 print scale and font-size plans,
 * splits rows into chunks, and groups table rows by their page-number column.
 */
using System;
using System.Collections.Generic;

namespace TelsaTro.AppCore
{
    /// <summary>占据图：按 G 像素分格，Cells 为每格状态（0 白 / 1 非白 / 2 临时占用），Ps 为二维前缀和。</summary>
    public class TietuOcc
    {
        /// <summary>
        /// Grid columns, ceil(w / G) of the source bitmap.
        /// </summary>
        public int Cw;
        public int Chh;
        /// <summary>
        /// Cell edge length in bitmap pixels.
        /// </summary>
        public int G;
        /// <summary>
        /// Pixels per coordinate unit; shapes and search sizes are multiplied by it before dividing
        /// by G.
        /// </summary>
        public double PxPerUnit;
        public byte[] Cells;
        /// <summary>
        /// Has (Cw+1)×(Chh+1) entries with row 0 and column 0 left zero; each entry is the sum of
        /// Cells above and left of it, so a value-2 cell adds 2.
        /// </summary>
        public long[] Ps;
    }

    public class OccStampRect
    {
        public double X;
        public double Y;
        public double W;
        public double H;
    }

    public class OccStampCircle
    {
        public double X;
        public double Y;
        public double R;
    }

    public class OccStampLine
    {
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;
        public double HW;
    }

    public class OccSearchHit
    {
        /// <summary>
        /// A value of -1 means no position was found; found positions are in coordinate units.
        /// </summary>
        public double CleanX = -1;
        public double CleanY = -1;
        public double BestX = -1;
        public double BestY = -1;
        public long CleanRoom = -1;
    }

    public class TietuA4Plan
    {
        public double KMinA4;
        public double KCap;
        public double KMin;
        public double KStart;
    }

    /// <summary>
    /// 贴图**纯算法核心**：占据图构建/搜索、A4 版面规划、表格按页码分组等，无 UI 依赖。
    /// </summary>
    public static class TietuPlaceCore
    {
        /// <summary>贴图表头（8 列）。</summary>
        public static readonly string[] TIETU_HEADERS = {
            "页码","焊工号","焊口号","接头类型","焊接位置","检测类别","无损检测编号","备注"
        };
        /// <summary>单副本拆分上限。</summary>
        public const int TIETU_SPLIT_MAX = 2;
        /// <summary>硬底系数。</summary>
        public const double TIETU_HARD_FLOOR = 0.15;
        /// <summary>亮度低于此值视为非白。</summary>
        public const int WHITE_LUM = 244;
        /// <summary>占据图缩放。</summary>
        public const double OCC_SCALE = 1.6;

        // ================== [OCC] 纯数学 ==================
        private static void StampCell(byte[] cells, int cw, int chh, int gx, int gy)
        {
            // Out-of-grid coordinates are ignored, so shapes reaching past the page are clipped.
            if (gx < 0 || gy < 0 || gx >= cw || gy >= chh) return;
            cells[gy * cw + gx] = 1;
        }

        /// <summary>
        /// Recomputes the whole table in O(Cw×Chh), using the same recurrence as BuildOcc.
        /// </summary>
        private static void RebuildPs(TietuOcc o)
        {
            if (o == null || o.Cells == null || o.Ps == null) return;
            int W2 = o.Cw + 1;
            for (int y = 1; y <= o.Chh; y++)
                for (int x = 1; x <= o.Cw; x++)
                    o.Ps[y * W2 + x] = o.Cells[(y - 1) * o.Cw + (x - 1)]
                        + o.Ps[y * W2 + (x - 1)] + o.Ps[(y - 1) * W2 + x] - o.Ps[(y - 1) * W2 + (x - 1)];
        }

        /// <summary>建占据图：位图非白像素所在格记为非白，再叠加矩形/圆/线段图元，最后建二维前缀和。</summary>
        public static TietuOcc BuildOcc(byte[] bgra, int w, int h, double pxPerUnit, int g,
            List<OccStampRect> rects, List<OccStampCircle> circles, List<OccStampLine> lines)
        {
            if (bgra == null || w <= 0 || h <= 0) return null;
            // Ceiling division, e.g. w=1001, g=8 gives 126 columns, the last one partial.
            int cw = (w + g - 1) / g;
            int chh = (h + g - 1) / g;
            var cells = new byte[cw * chh];
            for (int y = 0; y < h; y++)
            {
                // The row offset assumes 4 bytes per pixel with no row padding.
                int row = y * w * 4;
                int gy2 = y / g;
                for (int x = 0; x < w; x++)
                {
                    int i = row + x * 4;
                    // Integer luminance with 0.299/0.587/0.114 weights, reading R, G and B at
                    // offsets 2, 1 and 0; e.g. a gray of 240 gives 240, below 244, so its cell is
                    // marked.
                    int lum = (bgra[i + 2] * 299 + bgra[i + 1] * 587 + bgra[i + 0] * 114) / 1000;
                    if (lum < WHITE_LUM) cells[gy2 * cw + x / g] = 1;
                }
            }
            if (rects != null)
                foreach (var rc in rects)
                {
                    // Walks the rectangle one cell (g/pxPerUnit units) at a time from its top-left
                    // corner, marking the cell under each sample point.
                    double step = g / pxPerUnit;
                    for (double yy = rc.Y; yy < rc.Y + rc.H; yy += step)
                        for (double xx = rc.X; xx < rc.X + rc.W; xx += step)
                            StampCell(cells, cw, chh, (int)(xx * pxPerUnit / g), (int)(yy * pxPerUnit / g));
                }
            if (circles != null)
                foreach (var c in circles)
                {
                    // Samples the circle's pixel bounding box every g pixels and marks a cell when
                    // the sample point lies within the radius.
                    int rPx = (int)Math.Ceiling(c.R * pxPerUnit);
                    int bx0 = (int)Math.Floor((c.X - c.R) * pxPerUnit);
                    int by0 = (int)Math.Floor((c.Y - c.R) * pxPerUnit);
                    for (int iy = by0; iy <= by0 + rPx * 2; iy += g)
                        for (int ix = bx0; ix <= bx0 + rPx * 2; ix += g)
                        {
                            double dx = ix - c.X * pxPerUnit, dy = iy - c.Y * pxPerUnit;
                            if (dx * dx + dy * dy <= (c.R * pxPerUnit) * (c.R * pxPerUnit))
                                StampCell(cells, cw, chh, ix / g, iy / g);
                        }
                }
            if (lines != null)
                foreach (var l in lines)
                {
                    double len = Math.Sqrt((l.X2 - l.X1) * (l.X2 - l.X1) + (l.Y2 - l.Y1) * (l.Y2 - l.Y1));
                    // Samples the segment at most half a cell apart, e.g. length 100 units, ppu 1,
                    // g 8 gives 25 steps and 26 points.
                    int steps2 = Math.Max(1, (int)Math.Ceiling(len * pxPerUnit / (g / 2.0)));
                    // The half-width is at least half a cell, so a hairline still marks cells.
                    double hw = Math.Max(l.HW, g / pxPerUnit / 2.0);
                    for (int s = 0; s <= steps2; s++)
                    {
                        double px = l.X1 + (l.X2 - l.X1) * s / steps2;
                        double py = l.Y1 + (l.Y2 - l.Y1) * s / steps2;
                        // A square window around each sample, so the stroke ends are square rather
                        // than round.
                        for (double dy = -hw; dy <= hw + 1e-9; dy += g / pxPerUnit)
                            for (double dx = -hw; dx <= hw + 1e-9; dx += g / pxPerUnit)
                                StampCell(cells, cw, chh, (int)((px + dx) * pxPerUnit / g), (int)((py + dy) * pxPerUnit / g));
                    }
                }
            int W2 = cw + 1;
            var ps = new long[W2 * (chh + 1)];
            for (int y = 1; y <= chh; y++)
                for (int x = 1; x <= cw; x++)
                    ps[y * W2 + x] = cells[(y - 1) * cw + (x - 1)]
                        + ps[y * W2 + (x - 1)] + ps[(y - 1) * W2 + x] - ps[(y - 1) * W2 + (x - 1)];
            return new TietuOcc
            {
                Cw = cw, Chh = chh, G = g, PxPerUnit = pxPerUnit, Cells = cells, Ps = ps
            };
        }

        /// <summary>把矩形区域内的格标为临时占用（2），并重建前缀和。</summary>
        public static void StampRect(TietuOcc o, double x, double y, double w, double h)
        {
            // Overwrites any existing value with 2; the 1e-9 slack lets a far edge that lands
            // exactly on a step still be stamped.
            if (o == null || o.Cells == null || o.Ps == null) return;
            double cs = o.G / o.PxPerUnit;
            for (double yy = y; yy < y + h + 1e-9; yy += cs)
                for (double xx = x; xx < x + w + 1e-9; xx += cs)
                {
                    int gx = (int)(xx * o.PxPerUnit / o.G), gy = (int)(yy * o.PxPerUnit / o.G);
                    if (gx >= 0 && gy >= 0 && gx < o.Cw && gy < o.Chh) o.Cells[gy * o.Cw + gx] = 2;
                }
            RebuildPs(o);
        }

        /// <summary>把所有临时占用格（2）转为非白（1），并重建前缀和。</summary>
        public static void ResetTierStamps(TietuOcc o)
        {
            // Turns this round's placements into ordinary obstacles, so later searches still avoid
            // them.
            if (o == null || o.Cells == null || o.Ps == null) return;
            for (int q = 0; q < o.Cells.Length; q++)
                if (o.Cells[q] == 2)
                    o.Cells[q] = 1;
            RebuildPs(o);
        }

        // ================== [OCC] 占据图搜索 ==================
        /// <summary>在占据图里找能放下 wPt×hPt 的位置：Clean* 为非白格数不超过容差、可扩展空间最大的位置（居中），
        /// Best* 为压盖最少的位置。</summary>
        public static OccSearchHit SearchInOcc(TietuOcc o, double wPt, double hPt, double tolPercent = 0.0)
        {
            var hit = new OccSearchHit();
            if (o == null || wPt <= 0 || hPt <= 0) return hit;
            double ppu = o.PxPerUnit > 0 ? o.PxPerUnit : 1;
            // Size in cells, e.g. wPt=100, ppu=1, G=8 gives ceil(12.5)=13.
            int needW = Math.Max(1, (int)Math.Ceiling(wPt * ppu / o.G));
            int needH = Math.Max(1, (int)Math.Ceiling(hPt * ppu / o.G));
            int cw = o.Cw, chh = o.Chh, W2 = cw + 1;
            if (needW > cw || needH > chh) return hit;
            long totalNw = o.Ps[chh * W2 + cw];
            // A quick reject when the grid total leaves fewer free cells than the window needs.
            if ((long)cw * chh - totalNw < (long)needW * needH) return hit;
            // Sums the window whose top-left cell is (x0,y0), clipped to the grid.
            Func<int, int, int, int, long> qn = (x0, y0, nw, nh) =>
            {
                int rx = Math.Min(cw, x0 + nw), by = Math.Min(chh, y0 + nh);
                return o.Ps[by * W2 + rx] - o.Ps[y0 * W2 + rx] - o.Ps[by * W2 + x0] + o.Ps[y0 * W2 + x0];
            };
            // Grows the width coarse to fine in steps of 64, 16, 4 and 1 while the window's total
            // stays within floor(area × tolPercent), so tolPercent works as a fraction (0.05
            // allows 5%).
            Func<int, int, int, int> expandW = (x0, y0, nh) =>
            {
                int w2 = needW;
                foreach (int step in new[] { 64, 16, 4, 1 })
                    while (x0 + w2 + step <= cw && qn(x0, y0, w2 + step, nh) <= (long)Math.Floor((long)(w2 + step) * nh * tolPercent)) w2 += step;
                return w2;
            };
            // This is called with the already widened width, so the height grows after the width.
            Func<int, int, int, int> expandH = (x0, y0, nw) =>
            {
                int h2 = needH;
                foreach (int step in new[] { 64, 16, 4, 1 })
                    while (y0 + h2 + step <= chh && qn(x0, y0, nw, h2 + step) <= (long)Math.Floor((long)nw * (h2 + step) * tolPercent)) h2 += step;
                return h2;
            };
            int bestX = -1, bestY = -1, cleanW = 0, cleanH = 0;
            long roomArea = -1; double roomAspectDist = double.MaxValue;
            double fineBestWork = double.MaxValue;
            // With a tolerance of 0, only windows whose sum is 0 count as clean.
            long tolBudget = (long)needW * needH, tolAbs = tolPercent > 0 ? (long)Math.Floor(tolBudget * tolPercent) : 0;
            // Scans every second cell on both axes, so windows starting at odd indices are never
            // tried.
            for (int y = 0; y + needH <= chh; y += 2)
                for (int x = 0; x + needW <= cw; x += 2)
                {
                    long v = qn(x, y, needW, needH);
                    // Smaller when the right edge is near the grid's right side and the window is
                    // near the top; e.g. cw=125, needW=13: x=112,y=0 gives 0, while x=0,y=10 gives
                    // 1240.
                    double aspectDist = (Math.Abs(x + needW - cw) + y * 1.2) * 10.0;
                    if (v <= tolAbs)
                    {
                        int cw2 = needW, ch2 = needH;
                        long room = -1;
                        // Expansion runs only if the area to the bottom-right could beat the best
                        // room; otherwise room stays -1 and cannot win.
                        if ((long)(cw - x) * (chh - y) > roomArea)
                        { cw2 = expandW(x, y, needH); ch2 = expandH(x, y, cw2); room = (long)cw2 * ch2; }
                        if (room > roomArea || (room == roomArea && aspectDist < roomAspectDist))
                        { roomArea = room; roomAspectDist = aspectDist; bestX = x; bestY = y; cleanW = cw2; cleanH = ch2; }
                    }
                    // Coverage dominates through the ×1000 weight and position breaks ties; this
                    // runs for every scanned window, clean or not.
                    double work = v * 1000.0 + aspectDist;
                    if (work < fineBestWork)
                    { fineBestWork = work; hit.BestX = x * o.G / ppu; hit.BestY = y * o.G / ppu; }
                }
            if (bestX >= 0)
            {
                // Centers the request in the expanded room, e.g. cleanW=40, needW=13 shifts by 13
                // cells; the shift is never negative.
                int centeredX = Math.Max(bestX, bestX + (int)Math.Floor((double)Math.Max(0, cleanW - needW) / 2));
                int centeredY = Math.Max(bestY, bestY + (int)Math.Floor((double)Math.Max(0, cleanH - needH) / 2));
                // Converts cells back to units, e.g. 13 × 8 / 1 = 104.
                hit.CleanX = centeredX * o.G / ppu;
                hit.CleanY = centeredY * o.G / ppu;
                hit.CleanRoom = roomArea;
            }
            return hit;
        }

        /// <summary>页面（pt）缩放到 A4（297×210 mm）的打印比例，最大 1，最小 0.1。</summary>
        public static double PrintScaleOf(double pw, double ph)
        {
            // Points to mm; e.g. 1191×842 pt is about 420×297 mm, giving min(0.707, 0.707, 1) =
            // 0.707.
            double pwMm = pw * 25.4 / 72.0;
            double phMm = ph * 25.4 / 72.0;
            return Math.Max(0.1, Math.Min(297.0 / Math.Max(1, pwMm), Math.Min(210.0 / Math.Max(1, phMm), 1.0)));
        }

        /// <summary>13 号字按贴图实际放置宽度与打印比例换算成纸上字号（pt）。</summary>
        public static double FontPaperPt(double placedW, double wPx, double pw, double ph)
        {
            if (placedW <= 0 || wPx <= 0) return 0;
            // E.g. placedW 300, wPx 600, scale 0.707 gives 13 × 0.5 × 0.707 ≈ 4.6 pt.
            return 13.0 * placedW / wPx * PrintScaleOf(pw, ph);
        }

        /// <summary>
        /// A hardFloor of 0 selects the default floor of 0.38.
        /// </summary>
        public static TietuA4Plan A4PlanOf(double pw, double ph, double targetW, double targetH,
            double tableFontScale, bool allowBelowA4)
            => A4PlanOf(pw, ph, targetW, targetH, tableFontScale, allowBelowA4, 0.0);

        public static TietuA4Plan A4PlanOf(double pw, double ph, double targetW, double targetH,
            double tableFontScale, bool allowBelowA4, double hardFloor)
        {
            double z = 13.0 * Math.Max(0, tableFontScale) * PrintScaleOf(pw, ph);
            // 7 / z is the factor that brings the paper size z up to 7, clamped to 0.55–2.5; e.g.
            // a font scale of 1 on 1191×842 pt gives z≈9.19 and 0.76.
            double kMinA4 = z > 0 ? Math.Max(0.55, Math.Min(2.5, 7.0 / z)) : 0.55;
            // The smaller page-to-target ratio, clamped to 0.05–2.5; a non-positive page side
            // contributes 2.5.
            double kCap = Math.Max(0.05, Math.Min(2.5, Math.Min(pw > 0 ? pw / Math.Max(1, targetW) : 2.5,
                                                                ph > 0 ? ph / Math.Max(1, targetH) : 2.5)));
            double floor = hardFloor > 0 ? Math.Max(0.05, hardFloor) : 0.38;
            double kMin = allowBelowA4
                ? Math.Max(floor, Math.Min(kMinA4, hardFloor > 0 ? hardFloor : 0.55))
                : Math.Max(floor, Math.Min(kMinA4, kCap));
            // With allowBelowA4, it starts just under kMinA4; otherwise it starts at max(1,
            // kMin+0.6), both capped by kCap. E.g. z≈9.19 with target 600×400 on 1191×842 gives
            // kCap≈1.985, kMin 0.76 and a start of 1.36.
            double kStart = allowBelowA4
                                ? Math.Min(kCap, Math.Max(kMin, Math.Min(2.5, kMinA4 - 0.05)))
                                : Math.Min(kCap, Math.Max(1, kMin + 0.6));
            // Keeps the start at or above kMin even when kCap is below kMin.
            kStart = Math.Max(kStart, kMin);
            return new TietuA4Plan { KMinA4 = kMinA4, KCap = kCap, KMin = kMin, KStart = kStart };
        }

        public static TietuOcc Clone(TietuOcc o)
        {
            if (o == null) return null;
            // Copies both arrays, so stamping the clone does not touch the original.
            return new TietuOcc
            {
                Cw = o.Cw, Chh = o.Chh, G = o.G, PxPerUnit = o.PxPerUnit,
                Cells = (byte[])o.Cells.Clone(), Ps = (long[])o.Ps.Clone()
            };
        }

        public static List<List<List<string>>> ChunkRows(List<List<string>> rows, int k)
        {
            var result = new List<List<List<string>>>();
            if (rows == null || rows.Count == 0) return result;
            // The input list itself is returned as the only chunk.
            if (k <= 1) { result.Add(rows); return result; }
            int total = rows.Count;
            // The first rem chunks get one extra row, e.g. 7 rows with k=3 give 3, 2 and 2; when k
            // exceeds the row count, the trailing chunks are empty.
            int baseN = total / k, rem = total % k, start = 0;
            for (int i = 0; i < k; i++)
            {
                int n = baseN + (i < rem ? 1 : 0);
                if (n <= 0) { result.Add(new List<List<string>>()); continue; }
                result.Add(rows.GetRange(start, n));
                start += n;
            }
            return result;
        }

        public static int TietuPageFromName(string name)
        {
            // Leading digits only, e.g. "12_a.png" gives 12; no leading digit or an int overflow
            // gives 0.
            var m = System.Text.RegularExpressions.Regex.Match(name ?? "", @"^(\d+)");
            int p;
            return m.Success && int.TryParse(m.Groups[1].Value, out p) ? p : 0;
        }

        public static Dictionary<int, List<string[]>> GroupRowsByPage(List<string[]> aoa, int totalPages, out string error)
        {
            var groups = new Dictionary<int, List<string[]>>();
            error = null;
            var rows = aoa ?? new List<string[]>();
            if (rows.Count == 0) { error = "表格为空"; return groups; }
            // 表头行 = 第一个含「页码」单元格的行。
            int headerRow = -1, pageIdx = -1;
            // Rows above the header are ignored.
            for (int r = 0; r < rows.Count; r++)
            {
                var row = rows[r] ?? new string[0];
                for (int c = 0; c < row.Length; c++)
                    if ((row[c] ?? "").Trim() == "页码") { pageIdx = c; headerRow = r; break; }
                if (headerRow >= 0) break;
            }
            if (headerRow < 0) { error = "表头缺少“页码”列"; return groups; }
            for (int r = headerRow + 1; r < rows.Count; r++)
            {
                var row = rows[r];
                if (row == null || row.Length == 0) continue;
                int page = 0;
                // A failed parse or a row shorter than the page column leaves page at 0, so the
                // row is dropped.
                if (pageIdx < row.Length) int.TryParse((row[pageIdx] ?? "").Trim(), out page);
                // A totalPages of 0 or less disables the upper bound.
                if (page < 1 || (totalPages > 0 && page > totalPages)) continue;
                bool any = false;
                for (int c = 0; c < row.Length; c++)
                    if (c != pageIdx && (row[c] ?? "").Trim().Length > 0) { any = true; break; }
                // Rows whose only content is the page number are skipped.
                if (!any) continue;
                if (!groups.ContainsKey(page)) groups[page] = new List<string[]>();
                groups[page].Add(row);
            }
            // error is set only when nothing was grouped; partial skips give no message.
            if (groups.Count == 0) error = "没有可贴图的有效行（请检查“页码”列）";
            return groups;
        }

        public static int TietuParallelism
        {
            get
            {
                int cores;
                try { cores = Environment.ProcessorCount; } catch { cores = 2; }
                // 8 or more cores gives 3, 4–7 gives 2, otherwise 1; if the core count read
                // throws, the fallback of 2 gives 1.
                return cores >= 8 ? 3 : (cores >= 4 ? 2 : 1);
            }
        }
    }
}
