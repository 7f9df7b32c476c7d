/*
 * Works out oriented page sizes and per-axis scale factors between source and target pages, parses
 * target page ranges, pairs source pages with target pages, and copies weld annotations across
 * with rescaled coordinates. DisplaySize produces the sizes that Ratio turns into kx/ky; BuildPlan
 * produces page pairs; PreviewMigration joins the two per pair and counts items, and MigrateWelds
 * reruns that preview before rewriting target pages. ConvertWelds is a separate path that appends
 * one page's items onto another page of the same session. Every public result is a string-keyed
 * dictionary whose "ok" must be checked before other keys are read, with "error" or "reason" on
 * failure.
 */
using TorvoFen;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelsaTro.AppCore
{
    public static class CloneCore
    {
        /// <summary>
        /// Ratio snaps any scale factor closer than this to 1 onto exactly 1, e.g. 1.0015 becomes 1
        /// while 1.003 is kept.
        /// </summary>
        const double EPS = 0.002;

        /* 把数值对象转成 double（非数值返回 null）。 */
        private static double? Num(object v)
        {
            // Only the five boxed numeric types listed below convert; a string, a short or any
            // other type yields null, which Rr turns into 0.
            if (v == null) return null;
            if (v is double || v is float || v is int || v is long || v is decimal)
                return Convert.ToDouble(v);
            return null;
        }

        // ============================================================ 显示尺寸
        /* src=克隆源页。若该页设了裁剪（cropW/cropH>0）用裁剪分辨率，否则映射分辨率；rot 按 90°倍数。 */
        public static CloneSize? DisplaySize(double mediaW, double mediaH, double cropX, double cropY, double cropW, double cropH, int rot)
        {
            // Crop size wins over media size on each axis independently, and a non-positive media
            // size counts as 0.
            double W = cropW > 0 ? cropW : (mediaW > 0 ? mediaW : 0);
            double H = cropH > 0 ? cropH : (mediaH > 0 ? mediaH : 0);
            // Null means the size is unknown; Ratio and PreviewMigration treat that as missing.
            if (W <= 0 || H <= 0) return null;
            // Normalizes any integer into 0..359, e.g. -90 gives 270 and 450 gives 90; only 90 and
            // 270 swap the axes, other values are stored but leave W and H as they are.
            int r = ((rot % 360) + 360) % 360;
            if (r == 90 || r == 270) { double t = W; W = H; H = t; }
            return new CloneSize { W = W, H = H, Rot = r };
        }

        // ============================================================ 源/目标比例（产品决策 3：核心矩阵）
        /* src/dst：源/目标显示尺寸；srcScale/dstScale：源/目标渲染缩放率。
           返回 {ok,kx,ky,uniform,warnRatio,sameSize,sRatio}；缺失/非法 → {ok:false,error}。
           与 1 相差小于 EPS 的比例视为 1；ky≠kx 时逐轴拉伸。 */
        public static Dictionary<string, object> Ratio(CloneSize src, CloneSize dst, double srcScale, double dstScale)
        {
            CloneSize a = src.W > 0 && src.H > 0 ? src : new CloneSize();
            CloneSize b = dst.W > 0 && dst.H > 0 ? dst : new CloneSize();
            var o = new Dictionary<string, object> { { "ok", false }, { "kx", 1d }, { "ky", 1d } };
            // On failure kx and ky are still present as 1, so a caller that skips the "ok" check
            // silently gets an identity mapping.
            if (!(a.W > 0 && a.H > 0) || !(b.W > 0 && b.H > 0)) { o["error"] = "missing-size"; return o; }
            // kx=(dW/sW)×(dScale/sScale)，尺寸相近（≤1）时尺寸比取 1。
            double sScale = srcScale > 0 && !double.IsNaN(srcScale) ? srcScale : 1;
            // Non-positive or NaN render scales fall back to 1 on either side.
            double dScale = dstScale > 0 && !double.IsNaN(dstScale) ? dstScale : 1;
            double sRatio = dScale / sScale;            // 换算比：目标渲染/源渲染
            // Sizes within 1 unit on both axes count as equal, so only the render scales decide
            // the factor, avoiding ratios like 1001/1000.
            bool same = Math.Abs(a.W - b.W) <= 1 && Math.Abs(a.H - b.H) <= 1;
            // Example: source 1000×800, target 500×400, srcScale 2, dstScale 1 gives sRatio 0.5
            // and kx = ky = 0.5 × 0.5 = 0.25, which also sets warnRatio.
            double kx = (same ? 1 : b.W / a.W) * sRatio;
            double ky = (same ? 1 : b.H / a.H) * sRatio;
            // Catches zero-size or infinite inputs that slipped past the size check, such as a
            // tiny source width giving an infinite quotient.
            if (double.IsNaN(kx) || double.IsInfinity(kx) || kx <= 0 ||
                double.IsNaN(ky) || double.IsInfinity(ky) || ky <= 0)
            { o["error"] = "bad-ratio"; return o; }
            if (Math.Abs(kx - 1) < EPS) kx = 1;
            if (Math.Abs(ky - 1) < EPS) ky = 1;
            o["ok"] = true; o["kx"] = kx; o["ky"] = ky;
            // Uniform when the axes differ by under 1% of the larger, e.g. kx 1 and ky 0.995 gives
            // 0.005.
            o["uniform"] = (Math.Abs(kx - ky) / Math.Max(kx, ky)) < 0.01;
            // Flags any axis that enlarges beyond 2× or shrinks below half.
            o["warnRatio"] = kx > 2 || kx < 0.5 || ky > 2 || ky < 0.5;
            o["sameSize"] = same; o["sRatio"] = sRatio;
            return o;
        }

        // ============================================================ 范围解析
        /* 专用目标页范围解析器（与批量选择器独立）。只吃页码范围，
           支持中文逗号/全角空格/全角连字符，合并排序去重。 */
        public static Dictionary<string, object> ParseRange(string str, int max)
        {
            var o = new Dictionary<string, object>();
            o["ok"] = false;
            // Open ranges such as "4-" need max, so an unknown page count fails before parsing.
            if (max < 1) { o["error"] = "目标页数未知"; return o; }
            string s = str ?? "";
            // 全角数字 → 半角
            s = Regex.Replace(s, @"[０-９]", m => ((char)(m.Value[0] - 0xFF10 + '0')).ToString());
            // Chinese comma, enumeration comma and semicolon become separators and the dash
            // variants become an ASCII hyphen, so the token patterns below only deal with ASCII.
            s = s.Replace("，", ",").Replace("、", ",").Replace("；", ",")
                 .Replace("－", "-").Replace("—", "-").Replace("–", "-")
                 .Replace("\u3000", " ").Replace("．", ".");
            s = s.Trim();
            if (s.Length == 0) { o["error"] = "页码范围为空"; return o; }
            // Example with max 6: "3-5，1 4-" gives tokens "3-5", "1", "4-", adding 3,4,5 then 1
            // then 6 (4 and 5 already seen), sorted to [1,3,4,5,6].
            string[] tokens = s.Split(new char[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) { o["error"] = "页码范围为空"; return o; }

            var pages = new List<int>();
            var seen = new HashSet<int>();
            foreach (string t in tokens)
            {
                // A token must match exactly one of the three shapes; anything else, e.g. "-3" or
                // "a", fails the whole input rather than being skipped.
                var mRange = Regex.Match(t, @"^([0-9]+)-([0-9]+)$");
                var mOpen = Regex.Match(t, @"^([0-9]+)-$");
                var mOne = Regex.Match(t, @"^([0-9]+)$");
                int from, to;
                if (mRange.Success) { from = int.Parse(mRange.Groups[1].Value); to = int.Parse(mRange.Groups[2].Value); }
                else if (mOpen.Success) { from = int.Parse(mOpen.Groups[1].Value); to = max; }
                else if (mOne.Success) { from = to = int.Parse(mOne.Groups[1].Value); }
                else { o["error"] = "非法页码：" + t; return o; }
                // Checks run in this order and the first failing token ends parsing, so "0-3"
                // reports the lower bound and "7-" with max 5 reports out of range.
                if (from < 1) { o["error"] = "页码必须 ≥1：" + t; return o; }
                if (from > max || to > max) { o["error"] = "页码超出范围（共 " + max + " 页）：" + t; return o; }
                if (to < from) { o["error"] = "范围反向（起始页大于结束页）：" + t; return o; }
                // The seen set drops pages already added by earlier tokens; the sort below
                // restores ascending order.
                for (int p = from; p <= to; p++)
                    if (!seen.Contains(p)) { seen.Add(p); pages.Add(p); }
            }
            pages.Sort();
            o["ok"] = true;
            o["pages"] = pages;
            return o;
        }

        // ============================================================ 配对编排
        /* 产品决策 2（源/目标页配对规则：一对一优先 → 单对多自动堆叠 → 多余项不处理并提示）。
           srcPages=源页清单 dstPages=目标页清单 dstPageCount=目标页数；
           返回 {ok,error,pairs:[{srcPage,dstPage}],unprocessedSrc,unprocessedDst,stack,skipped}。 */
        public static Dictionary<string, object> BuildPlan(int direction, List<int> srcPages, List<int> dstPages, int dstPageCount)
        {
            var o = new Dictionary<string, object> { { "ok", false } };
            // Directions 2 to 5 are accepted but share the same pairing; only 1 is handled
            // separately.
            if (direction < 1 || direction > 5) { o["error"] = "未知克隆方向：" + direction; return o; }
            // Works on sorted copies, so caller lists keep their order; null is treated as empty.
            var s = new List<int>(srcPages ?? new List<int>()); s.Sort();
            var d = new List<int>(dstPages ?? new List<int>()); d.Sort();
            var pairs = new List<Dictionary<string, object>>();
            List<int> unS = new List<int>(), unD = new List<int>();
            bool stack = false;
            var skipped = new List<int>();
            if (direction == 1)
            {
                // 1=同位克隆可自动页对；非法页对放入 skipped，不阻断其它合法页。
                foreach (int p in s)
                {
                    // Same-position pairing: page p goes to page p; positive pages beyond
                    // dstPageCount go to skipped and pages below 1 are dropped with no record. An
                    // empty source list still returns ok with no pairs.
                    if (p >= 1 && dstPageCount >= 1 && p <= dstPageCount)
                        pairs.Add(new Dictionary<string, object> { { "srcPage", p }, { "dstPage", p } });
                    else if (p >= 1)
                        skipped.Add(p);
                }
            }
            else
            {
                // Every other direction needs at least one page on both sides.
                if (s.Count == 0 || d.Count == 0) { o["error"] = "源页或目标页范围为空"; return o; }
                // Example: source [2,4,6] and target [9] gives (2,9),(4,9),(6,9) with stack set; a
                // single source with a single target instead takes the next branch, one pair,
                // stack false.
                if (d.Count == 1 && s.Count > 1)
                {
                    // 产品决策 2：单对多自动堆叠。
                    stack = true;
                    foreach (int p in s)
                        pairs.Add(new Dictionary<string, object> { { "srcPage", p }, { "dstPage", d[0] } });
                }
                else if (s.Count == 1)
                {
                    // Fan-out: source [3] and target [1,2] gives (3,1),(3,2).
                    foreach (int p in d)
                        pairs.Add(new Dictionary<string, object> { { "srcPage", s[0] }, { "dstPage", p } });
                }
                else if (s.Count == d.Count)
                {
                    for (int i = 0; i < s.Count; i++)
                        pairs.Add(new Dictionary<string, object> { { "srcPage", s[i] }, { "dstPage", d[i] } });
                }
                else
                {
                    // Unequal multi-page lists pair by sorted position, e.g. source [1,2,3] and
                    // target [5,6] gives (1,5),(2,6) and leaves 3 in unprocessedSrc.
                    int n = Math.Min(s.Count, d.Count);
                    for (int i = 0; i < n; i++)
                        pairs.Add(new Dictionary<string, object> { { "srcPage", s[i] }, { "dstPage", d[i] } });
                    unS = new List<int>(s.Skip(n));
                    unD = new List<int>(d.Skip(n));
                }
            }
            o["ok"] = true;
            o["pairs"] = pairs;
            o["unprocessedSrc"] = unS;
            o["unprocessedDst"] = unD;
            o["stack"] = stack;
            o["skipped"] = skipped;
            return o;
        }

        // ============================================================ 坐标转换
        // 数值按比例缩放并平移，保留两位小数；非数值得 0。
        private static double Rr(object v, double k, double o) { double? n = Num(v); return n == null ? 0 : Math.Round((n.Value * k + o) * 100) / 100; }
        /* 焊缝克隆通用转换——对「单个焊缝 anno」按比例换算气泡/引线坐标与尺寸/字号，
           返回副本，原项不变。 */
        public static AppAnno MapAnno(AppAnno anno, double kx, double ky, CloneOffset offset)
        {
            // All changes below are made on the object CloneAnno returns; the passed anno is only
            // read here.
            var n = anno.CloneAnno();
            // Invalid factors fall back to 1 per axis, so a bad kx still lets ky apply.
            double xs = kx > 0 && !double.IsNaN(kx) ? kx : 1, ysc = ky > 0 && !double.IsNaN(ky) ? ky : 1;
            double dx = offset.Dx, dy = offset.Dy;
            // The offset is added after scaling, so it is expressed in target units.
            n.BubbleX = Rr(n.BubbleX, xs, dx); n.BubbleY = Rr(n.BubbleY, ysc, dy);
            n.LeaderX = Rr(n.LeaderX, xs, dx); n.LeaderY = Rr(n.LeaderY, ysc, dy);
            // 尺寸、字号随缩放同向缩放（取两轴较小者）
            double ss = Math.Min(xs, ysc);
            if (Math.Abs(ss - 1) > 1e-9)
            {
                // Zero or negative sizes are left untouched.
                if (n.Size > 0) n.Size = Math.Round(n.Size * ss * 100) / 100;
                if (n.FontSize > 0) n.FontSize = Math.Round(n.FontSize * ss * 100) / 100;
            }
            return n;
        }
        /// <summary>
        /// Maps a bubble position from source scale to render scale with three decimals, e.g. x 200
        /// at srcScale 2 and renderScale 1 gives 100; a null anno yields (0,0).
        /// </summary>
        public static Dictionary<string, object> PreviewPos(AppAnno anno, double srcScale, double renderScale)
        {
            double s = srcScale > 0 ? srcScale : 1, r = renderScale > 0 ? renderScale : 1;
            Func<double, double> R = v => Math.Round((v * r / s) * 1000) / 1000;
            return new Dictionary<string, object> { { "x", R(anno != null ? anno.BubbleX : 0) }, { "y", R(anno != null ? anno.BubbleY : 0) } };
        }

        // ============================================================ 焊缝克隆（追加，产品决策 1 与 2）
        /* ConvertWelds：源页非外部焊缝项 → 转换后追加到目标页（追加而非覆盖）。
           srcPage=谁的焊缝 dstPage=被写入的页 src=源显示尺寸 dst=目标显示尺寸；
           返回 {ok,added,codes}；失败 {ok:false,reason}。 */
        public static Dictionary<string, object> ConvertWelds(AnnotationSession session, CloneSize src, CloneSize dst,
            double srcScale, double dstScale, int srcPage, int dstPage, CloneOffset offset)
        {
            var o = new Dictionary<string, object> { { "ok", false } };
            if (session == null) { o["reason"] = "no-session"; return o; }
            // One ratio applies to every item on the page, unlike MigrateWelds, which computes one
            // per page pair.
            var r = Ratio(src, dst, srcScale, dstScale);
            if (!(bool)r["ok"]) { o["reason"] = "ratio:" + (r["error"] != null ? r["error"].ToString() : ""); return o; }
            double kx = (double)r["kx"], ky = (double)r["ky"];

            // This path skips external items and shapes; shapes are never copied as welds.
            var srcAnnos = session.Annos.Where(a => a != null && !a.External && !IsShape(a) && a.Page == srcPage).ToList();
            // Returning here, before SnapshotBeforeMutation, leaves the session untouched.
            if (srcAnnos.Count == 0) { o["reason"] = "src-page-empty"; return o; }

            session.SnapshotBeforeMutation();
            // Codes are requested once for the whole batch and assigned by index, so codes[i]
            // belongs to srcAnnos[i].
            var codes = Classification.BatchUniqueCodes(srcAnnos.Count, session.Annos.Cast<Weld>().ToList());
            var added = new List<AppAnno>();
            for (int i = 0; i < srcAnnos.Count; i++)
            {
                var n = MapAnno(srcAnnos[i], kx, ky, offset);
                // New id is the first 16 hex characters of a fresh GUID.
                n.Id = Guid.NewGuid().ToString("N").Substring(0, 16);
                n.UniqueCode = codes[i];
                n.Page = dstPage;
                session.Annos.Add(n);
                session.MarkAnnoId(n.Id);
                added.Add(n);
            }
            session.IdentityChanged = true;
            o["ok"] = true; o["added"] = added.Count; o["codes"] = codes;
            return o;
        }

        // ============================================================ 焊缝迁移

        /// <summary>形状（Id 以 cpxob_ 开头）不参与焊缝迁移。</summary>
        private static bool IsShape(AppAnno a)
        {
            // Ordinal prefix test; an item with a null Id counts as a weld.
            return a != null && a.Id != null && a.Id.StartsWith("cpxob_", StringComparison.Ordinal);
        }

        /* 实际源页→实际目标页：按 BuildPlan 配对，逐页配对各自计算 kx/ky（产品决策 3），warnRatio 汇总。
           srcSizeOf(srcPage)→实际源页显示尺寸；dstSizeOf(dstPage)→实际目标页显示尺寸（未给出时用 src/dst 参数）。
           返回 {ok,todo,pairs:[{srcPage,dstPage,count,kx,ky,sameSize,warnRatio,srcW,srcH,dstW,dstH}],total,warnRatio,dstList,stack,unprocessedSrc,unprocessedDst,skipped} */
        public static Dictionary<string, object> PreviewMigration(AnnotationSession srcSession, AnnotationSession dstSession,
            CloneSize src, CloneSize dst, double srcScale, double dstScale, List<int> srcPages, List<int> dstPages,
            int direction, int dstPageCount, Func<int, CloneSize?> srcSizeOf = null, Func<int, CloneSize?> dstSizeOf = null)
        {
            var o = new Dictionary<string, object> { { "ok", false } };
            if (srcSession == null || dstSession == null) { o["reason"] = "no-session"; return o; }
            // Clamping to at least 1 keeps page 1 valid for a session reporting no pages;
            // out-of-range source pages are dropped and duplicates removed.
            int srcMax = Math.Max(1, srcSession.PageCount);
            var srcP = (srcPages ?? new List<int>()).Where(p => p >= 1 && p <= srcMax).Distinct().OrderBy(p => p).ToList();
            var dstP = (dstPages ?? new List<int>()).Distinct().OrderBy(p => p).ToList();
            // 非同位方向：目标页号必须是实际存在的页；同位克隆留到 BuildPlan 逐页放行/跳过
            if (direction != 1) dstP = dstP.Where(p => p >= 1 && p <= dstPageCount).ToList();
            // Fails here only when the caller gave target pages and none exist; an empty list
            // instead reaches BuildPlan, which reports the empty range.
            if (direction != 1 && dstP.Count == 0 && (dstPages ?? new List<int>()).Count > 0) { o["reason"] = "dst-page-unavailable"; return o; }
            var plan = BuildPlan(direction, srcP, dstP, dstPageCount);
            if (!(bool)plan["ok"]) { o["reason"] = "plan:" + plan["error"]; return o; }
            var pairs = new List<KeyValuePair<int, int>>();
            var pItems = (List<Dictionary<string, object>>)plan["pairs"];
            foreach (var pp in pItems) pairs.Add(new KeyValuePair<int, int>(Convert.ToInt32(pp["srcPage"]), Convert.ToInt32(pp["dstPage"])));
            // 滤掉目标页越界的配对；只有零个可执行配对才报错。
            pairs = pairs.Where(kv => kv.Value >= 1 && kv.Value <= dstPageCount).ToList();
            if (pairs.Count == 0) { o["reason"] = "dst-page-unavailable"; return o; }
            int total = 0; bool warnRatio = false; var pairsOut = new List<Dictionary<string, object>>();
            var dstSet = new HashSet<int>();
            foreach (var kv in pairs)
            {
                dstSet.Add(kv.Value);
                // Counts every non-shape item on the source page, external ones included, using
                // the same filter MigrateWelds later uses to copy.
                int cnt = srcSession.Annos.Count(a => a != null && !IsShape(a) && a.Page == kv.Key);
                // Per-page size callbacks take priority over src/dst; a callback returning null or
                // a non-positive size fails the whole preview, naming the pair.
                CloneSize? ss = srcSizeOf != null ? srcSizeOf(kv.Key) : src;
                CloneSize? ds = dstSizeOf != null ? dstSizeOf(kv.Value) : dst;
                if (ss == null || !(ss.Value.W > 0 && ss.Value.H > 0) || ds == null || !(ds.Value.W > 0) || !(ds.Value.H > 0))
                { o["reason"] = "page-size:" + kv.Key + "->" + kv.Value; return o; }
                var r = Ratio(ss.Value, ds.Value, srcScale, dstScale);
                if (!(bool)r["ok"]) { o["reason"] = "ratio:" + (r["error"] != null ? r["error"].ToString() : ""); return o; }
                // warnRatio is ORed across pairs, so one extreme pair flags the whole migration.
                if ((bool)r["warnRatio"]) warnRatio = true;
                total += cnt;
                pairsOut.Add(new Dictionary<string, object>{
                    { "srcPage", kv.Key }, { "dstPage", kv.Value }, { "count", cnt },
                    { "kx", r["kx"] }, { "ky", r["ky"] }, { "sameSize", r["sameSize"] }, { "warnRatio", r["warnRatio"] },
                    { "srcW", ss.Value.W }, { "srcH", ss.Value.H }, { "dstW", ds.Value.W }, { "dstH", ds.Value.H } });
            }
            // Only same-position cloning fails on an empty source; other directions succeed with
            // total 0, and MigrateWelds then still clears the target pages.
            if (total == 0 && direction == 1) { o["reason"] = "src-empty"; return o; }
            o["ok"] = true;
            // Keeps BuildPlan's pair order, which MigrateWelds follows when assigning codes.
            o["todo"] = pairs;                                    // 可执行的源/目标页配对
            o["pairs"] = pairsOut;                                // 真实页配对详情
            o["total"] = total;
            o["warnRatio"] = warnRatio;
            o["dstList"] = dstSet.OrderBy(x => x).ToList();       // 实际写入的目标页清单（仅含真实配对目标页）
            o["stack"] = plan["stack"];
            o["unprocessedSrc"] = plan["unprocessedSrc"];
            o["unprocessedDst"] = plan["unprocessedDst"];
            o["skipped"] = plan["skipped"];
            return o;
        }

        /* MigrateWelds：清空实际目标页焊缝（形状除外）→ 按配对写入映射后的源页焊缝。
           每对源页×目标页各自换算比例；出错时撤销本次改动。
           返回 {ok,added,pages,ids,cleared,warnRatio}；失败 {ok:false,reason}。 */
        public static Dictionary<string, object> MigrateWelds(AnnotationSession srcSession, AnnotationSession dstSession,
            CloneSize src, CloneSize dst, double srcScale, double dstScale, List<int> srcPages, List<int> dstPages,
            int direction, int dstPageCount, CloneOffset offset, Func<int, CloneSize?> srcSizeOf = null, Func<int, CloneSize?> dstSizeOf = null)
        {
            var o = new Dictionary<string, object> { { "ok", false } };
            if (srcSession == null || dstSession == null) { o["reason"] = "no-session"; return o; }
            // Reusing the preview gives both paths the same validation, page pairing and per-pair
            // factors.
            var p = PreviewMigration(srcSession, dstSession, src, dst, srcScale, dstScale, srcPages, dstPages, direction, dstPageCount, srcSizeOf, dstSizeOf);
            if (!(bool)p["ok"]) { o["reason"] = Convert.ToString(p["reason"]); return o; }
            var todo = (List<KeyValuePair<int, int>>)p["todo"];
            var pParts = (List<Dictionary<string, object>>)p["pairs"];
            var dstList = (List<int>)p["dstList"];
            int total = Convert.ToInt32(p["total"]);
            var parts = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            // Keys are "src->dst" strings, matched again inside the loop by concatenating the same
            // two ints.
            foreach (var pp in pParts) parts[Convert.ToString(pp["srcPage"]) + "->" + Convert.ToString(pp["dstPage"])] = pp;
            double dstScaleV = dstScale > 0 && !double.IsNaN(dstScale) ? dstScale : 1;

            // Snapshot is taken before the try so the catch can roll back through Undo.
            dstSession.SnapshotBeforeMutation();
            try
            {
                // 1) 清空实际目标页内全部焊缝项（形状除外）
                int cleared = dstSession.Annos.RemoveAll(a => a != null && dstList.Contains(a.Page) && !IsShape(a));
                if (cleared > 0) dstSession.IdentityChanged = true;
                // 2) 写入：先统一算码
                var codes = Classification.BatchUniqueCodes(total, dstSession.Annos.Cast<Weld>().ToList());
                var paramIdx = WeldParamLib.BuildParamIndex(srcSession.WeldParams);
                int paramBefore = dstSession.WeldParams.Count;
                int ci = 0;
                var allAdded = new List<AppAnno>();
                foreach (var kv in todo)
                {
                    var pp = parts[kv.Key + "->" + kv.Value];
                    double kx = (double)pp["kx"], ky = (double)pp["ky"];
                    // The clamp bound is display size times target render scale, e.g. dstW 600 at
                    // scale 1.5 gives 900, so x 950 becomes 900 and x -4 becomes 0.
                    double dsW = (double)pp["dstW"] * dstScaleV, dsH = (double)pp["dstH"] * dstScaleV;
                    foreach (var a in srcSession.Annos.Where(x => x != null && !IsShape(x) && x.Page == kv.Key))
                    {
                        var n = MapAnno(a, kx, ky, offset);
                        // 约束在目标页渲染范围内，越界夹回
                        if (dsW > 0) { n.BubbleX = Math.Max(0, Math.Min(dsW, n.BubbleX)); n.LeaderX = Math.Max(0, Math.Min(dsW, n.LeaderX)); }
                        if (dsH > 0) { n.BubbleY = Math.Max(0, Math.Min(dsH, n.BubbleY)); n.LeaderY = Math.Max(0, Math.Min(dsH, n.LeaderY)); }
                        n.Id = Guid.NewGuid().ToString("N").Substring(0, 16);
                        n.UniqueCode = codes[ci++];
                        n.Page = kv.Value;
                        // Copied items are always stored as non-external, whatever the source item
                        // was.
                        n.External = false;
                        // 继承源项对应焊缝参数（无参数项时取源项自身字段）
                        var sp = WeldParamLib.ParamOf(a, paramIdx);
                        WeldParamLib.ApplyParamFields(dstSession.WeldParams, n,
                            sp != null ? (sp.LineNumber ?? "") : (a.LineNumber ?? ""),
                            sp != null ? (sp.Spec ?? "") : (a.Spec ?? ""),
                            sp != null ? (sp.Material ?? "") : (a.Material ?? ""),
                            sp != null ? (sp.Thickness ?? "") : (a.Thickness ?? ""),
                            sp != null ? (sp.Remark ?? "") : (a.Remark ?? ""));
                        dstSession.Annos.Add(n);
                        dstSession.MarkAnnoId(n.Id);
                        allAdded.Add(n);
                    }
                }
                // 焊缝参数表有变更 → 标脏
                if (!(dstSession.WeldParams.Count == paramBefore)) dstSession.MarkParamDirty();
                dstSession.IdentityChanged = true;
                o["ok"] = true; o["added"] = allAdded.Count;
                o["pages"] = dstList;
                o["ids"] = allAdded.Select(x => x.Id).ToList();
                o["cleared"] = cleared;
                o["warnRatio"] = p["warnRatio"];
            }
            catch (Exception e)
            {
                // A failing Undo is swallowed so the original exception message still reaches the
                // caller in reason.
                try { dstSession.Undo(); } catch { }
                o["reason"] = "ex:" + e.Message;
            }
            return o;
        }
    }
}
