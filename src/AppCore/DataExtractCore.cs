// TelsaTro — 提数页核心逻辑（Task 5 / 5.5）：
//   文字层缓存（按 PDF 路径 + 框稳定匹配）、命中匹配 AsCondition（去重+全包含）、
//   多区段页码解析、只读/写 textlayer JSON、AI Layout 响应文本解析、框选裁剪、
//   ONNX 文字检测响应解析、倾角估计、图像旋转/二值化/遮罩。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// 提数核心逻辑（Task 5 / 5.5）：文字层缓存、条件匹配、页码解析、
    /// 文字层 JSON 读写、AI Layout / ONNX 响应解析、框选裁剪。
    /// </summary>
    public static class DataExtractCore
    {
        /// <summary>
        /// Shared by every cache read/write and layout parse. MaxJsonLength is raised to
        /// int.MaxValue so large textlayer files or layout responses are not rejected by the
        /// serializer's default length limit.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // ==================================================================
        // 文字层缓存
        // ==================================================================

        private static string Dir()
        {
            // The cache folder sits under the settings directory. CreateDirectory does nothing
            // when the folder exists, and any failure is swallowed so a path is still returned; a
            // later read or write then fails inside the caller's own try block.
            string d = Path.Combine(ThemeState.SettingsDir(), "textlayer");
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }

        // FNV-1a，一份 PDF 全部区域存同一个文件
        private static string KeyOf(string pdfPath)
        {
            // 32-bit FNV-1a: start from the offset basis, XOR in each UTF-16 char, then multiply
            // by the FNV prime, with uint arithmetic wrapping modulo 2^32. Lower-casing first
            // sends paths that differ only in case to the same file, and a null path hashes as the
            // empty string. The "x8" format gives 8 lowercase hex digits, so the store file is
            // named "tl-" + 8 hex digits + ".json".
            uint h = 2166136261;
            string s = (pdfPath ?? "").ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                h ^= s[i];
                h *= 16777619;
            }
            return h.ToString("x8");
        }

        /// <summary>某 PDF 的文字层存储文件路径</summary>
        public static string StoreFile(string pdfPath)
        {
            // Every region of one PDF, across all pages, shares this single file; FindCached, Save
            // and Remove all locate it through this method.
            return Path.Combine(Dir(), "tl-" + KeyOf(pdfPath) + ".json");
        }

        /// <summary>
        /// Enforced only in Save, which trims the oldest entries once the list grows past this
        /// count.
        /// </summary>
        private const int RegionCap = 200; // 同一 PDF 文字层最多保留区域数

        /// <summary>
        /// A missing file, a null deserialization result or any exception (unreadable file,
        /// malformed JSON) all give an empty list, so callers can always iterate. Each call returns
        /// a fresh list, and changes to it reach disk only through Write.
        /// </summary>
        public static List<TextRegion> Load(string pdfPath)
        {
            try
            {
                string f = StoreFile(pdfPath);
                if (!File.Exists(f)) return new List<TextRegion>();
                var arr = Json.Deserialize<List<TextRegion>>(File.ReadAllText(f, UTF8Encoding.UTF8));
                return arr ?? new List<TextRegion>();
            }
            catch
            {
                return new List<TextRegion>();
            }
        }

        // 缓存配置签名：规则开关/二值化/增强变了就按未缓存处理
        public static string CfgSig()
        {
            // Compared ordinally in FindCached against each stored region's Cfg, so toggling any
            // of the six preferences makes every older region miss with "设置已变更". Example: mask on
            // and the rest off gives "v3-glmtext|mask=1|dedup=0|num=0|sweep=0|bin=0|enh=0".
            return "v3-glmtext|mask=" + (UiPrefs.TextLayerMaskAnnot ? 1 : 0)
                 + "|dedup=" + (UiPrefs.TextLayerDedup ? 1 : 0)
                 + "|num=" + (UiPrefs.TextLayerDropNum ? 1 : 0)
                 + "|sweep=" + (UiPrefs.TextLayerSweep ? 1 : 0)
                 + "|bin=" + (UiPrefs.TextLayerBinarize ? 1 : 0)
                 + "|enh=" + (UiPrefs.TextLayerEnhance ? 1 : 0);
        }

        /// <summary>
        /// 判断框是否命中缓存 + 失效原因：
        /// 规则 文件大小/最后修改时间变化=失效(文件已变更)；框变更=未命中(无失效提示)；
        /// 配置签名变更=失效(设置已变更)。返回命中区域；why 供上层显示/分支。
        /// </summary>
        public static TextRegion FindCached(string pdfPath, int page, double[] rectPt, out string why)
        {
            // Possible values of why: "无框", "文件已变更", "设置已变更", "命中", "未命中", or "缓存异常:" plus the
            // exception message. why keeps the last reason set, so when a stale region is seen and
            // no later region hits, the caller gets the stale reason rather than "未命中".
            why = null;
            try
            {
                // The rect is [x, y, w, h] in pt and must have a positive width and height before
                // any lookup runs.
                if (rectPt == null || rectPt.Length < 4 || rectPt[2] <= 0 || rectPt[3] <= 0) { why = "无框"; return null; }
                long curSize = 0, curTicks = 0;
                // If the PDF cannot be read, size and ticks stay 0, so every stored region with
                // FileSize > 0 then counts as changed.
                try { var fiAt = new FileInfo(pdfPath); curSize = fiAt.Length; curTicks = fiAt.LastWriteTimeUtc.Ticks; } catch { }
                foreach (TextRegion r in Load(pdfPath))
                {
                    // Only regions on the same page, with a four-value rect and at least one text
                    // item, are candidates.
                    if (r == null || r.Page != page || r.Rect == null || r.Rect.Length < 4) continue;
                    if (r.Items == null || r.Items.Count == 0) continue;
                    // Regions saved with FileSize 0 (the stat failed at save time) skip the change
                    // check. Otherwise any size difference or any tick difference in the
                    // last-write time marks the region stale.
                    if (r.FileSize > 0 && (r.FileSize != curSize || Math.Abs(r.FileTicks - curTicks) > 0)) { why = "文件已变更"; continue; }
                    // A null stored Cfg is compared as the empty string, which never equals the
                    // current signature.
                    if (!string.Equals(r.Cfg ?? "", CfgSig(), StringComparison.Ordinal)) { why = "设置已变更"; continue; }
                    // Each of x, y, w and h must lie within 1.5 pt. Example: stored
                    // [100,200,50,20] and query [101,199,51.5,20] hit; a query width of 52 misses.
                    bool hit = Math.Abs(r.Rect[0] - rectPt[0]) <= 1.5 && Math.Abs(r.Rect[1] - rectPt[1]) <= 1.5
                         && Math.Abs(r.Rect[2] - rectPt[2]) <= 1.5 && Math.Abs(r.Rect[3] - rectPt[3]) <= 1.5; // ±1.5pt 容差
                    // The first matching region in stored order wins.
                    if (hit) { why = "命中"; return r; }
                }
                // why is still null here only when no candidate reached the file or settings
                // checks, e.g. every stored region was on another page.
                if (why == null) why = "未命中";
            }
            catch (Exception ex) { why = "缓存异常:" + ex.Message; }
            return null;
        }

        /// <summary>同页同框则覆盖（IoU &gt; 0.9 或相交视为同一框）；返回保存后的全量列表</summary>
        public static List<TextRegion> Save(string pdfPath, TextRegion region)
        {
            // Reloads from disk rather than taking a list from the caller, so whichever Save
            // writes last decides the file contents.
            var list = Load(pdfPath);
            // Stamps the caller's region object itself with the PDF's current size and modified
            // time, which FindCached later compares. If the stat fails, the region keeps whatever
            // values it already had.
            try { var fi = new FileInfo(pdfPath); region.FileSize = fi.Length; region.FileTicks = fi.LastWriteTimeUtc.Ticks; } catch { }
            region.Cfg = CfgSig();
            // Matches FindCached's check: the saved region carries the signature of the settings
            // in force now.
            list.RemoveAll(r => r.Page == region.Page && OverlapRatio(r.Rect, region.Rect) > 0.9);
            // Any stored region on the same page that overlaps the new one by more than 1 pt on
            // both axes is replaced. Example: old [0,0,100,50] and new [90,0,100,50] overlap
            // 10×50, IoU about 0.053, yet the old one is removed.
            list.RemoveAll(r => r.Page == region.Page && Intersects(r.Rect, region.Rect)); // 相交也覆盖旧的（避免每移一点就多一条）
            // New regions are appended, so the list runs from oldest to newest.
            list.Add(region);
            // Trims from index 0, the oldest entries; the region just added is last and always
            // survives, since the cap is above zero.
            if (list.Count > RegionCap) list.RemoveRange(0, list.Count - RegionCap); // 软限：超限删最早的（防无限膨胀）
            // Returns the in-memory list even when the write to disk fails.
            return Write(pdfPath, list);
        }

        /// <summary>
        /// The overlap along each axis is the smaller right or bottom edge minus the larger left or
        /// top edge; zero or negative means the boxes are apart.
        /// </summary>
        private static bool Intersects(double[] a, double[] b)
        {
            if (a == null || b == null || a.Length < 4 || b.Length < 4) return false;
            double ow = Math.Min(a[0] + a[2], b[0] + b[2]) - Math.Max(a[0], b[0]);
            double oh = Math.Min(a[1] + a[3], b[1] + b[3]) - Math.Max(a[1], b[1]);
            // Boxes that only touch, or overlap by 1 pt or less on either axis, count as separate.
            return ow > 1 && oh > 1; // 两向重叠均 > 1pt
        }

        /// <summary>删除同页且与给定框高度重叠（OverlapRatio &gt; 0.9）的记录；返回是否删到</summary>
        public static bool Remove(string pdfPath, TextRegion region)
        {
            // Uses only the IoU > 0.9 test, not the intersection test that Save uses, so a stored
            // box that only partly overlaps is kept. The file is rewritten only when something was
            // removed.
            var list = Load(pdfPath);
            int n = list.RemoveAll(r => r.Page == region.Page && OverlapRatio(r.Rect, region.Rect) > 0.9);
            if (n > 0) Write(pdfPath, list);
            return n > 0;
        }

        // 写盘失败静默（缓存非关键路径）
        private static List<TextRegion> Write(string pdfPath, List<TextRegion> list)
        {
            // Written as UTF-8 without a BOM; Load reads with a UTF-8 encoding, which accepts
            // either form.
            try { File.WriteAllText(StoreFile(pdfPath), Json.Serialize(list), new UTF8Encoding(false)); }
            catch { }
            return list;
        }

        /// <summary>
        /// 矩形重叠：IoU（相交面积 / 并集面积）。
        /// </summary>
        private static double OverlapRatio(double[] a, double[] b)
        {
            // Example: a=[0,0,10,10] and b=[5,0,10,10] give ow=5, oh=10, intersection 50, union
            // 100+100-50=150, IoU about 0.333.
            if (a == null || b == null || a.Length < 4 || b.Length < 4) return 0;
            double ow = Math.Min(a[0] + a[2], b[0] + b[2]) - Math.Max(a[0], b[0]);
            double oh = Math.Min(a[1] + a[3], b[1] + b[3]) - Math.Max(a[1], b[1]);
            if (ow <= 0 || oh <= 0) return 0;
            double inter = ow * oh;
            double aArea = a[2] * a[3], bArea = b[2] * b[3];
            double uni = aArea + bArea - inter;
            // A zero union (both rects of zero area) returns 0 instead of dividing by zero.
            double iou = uni > 0 ? inter / uni : 0;
            return iou;
        }

        // ==================================================================
        // 解析
        // ==================================================================

        /// <summary>
        /// GLM-OCR Markdown 结果解析：逐行取文本（跳过标题行、表格行、分隔行），不带框。
        /// </summary>
        public static List<TextItem> ParseMdItems(string md)
        {
            // Produces items with text only; coordinates stay at whatever TextItem initializes
            // them to.
            var outp = new List<TextItem>();
            if (string.IsNullOrEmpty(md)) return outp;
            // Splitting on '\n' leaves any trailing '\r', which the Trim below removes.
            foreach (var raw in md.Split('\n'))
            {
                string line = (raw ?? "").Trim();
                if (line.Length == 0) continue;
                // Heading lines are skipped whole, not stripped of their '#'.
                if (line.StartsWith("#")) continue; // 标题行
                if (line.IndexOf('|') >= 0) continue; // 表格行文本剔除（PRD §4.6 文字层收集不含表格）
                // A line made only of these marker characters, such as "---", "***" or a code
                // fence, is a separator and is skipped.
                if (line.All(c => c == '-' || c == '=' || c == '*' || c == '#' || c == '|' || c == ':' || c == ' ' || c == '`')) continue; // 分隔行
                // Strips leading list, quote and pipe markers; example: "> - item" becomes "item".
                line = line.TrimStart('#', ' ', '-', '*', '>', '|').Trim();
                if (line.Length == 0) continue;
                outp.Add(new TextItem { T = line });
            }
            return outp;
        }

        /// <summary>
        /// 解析 AI Layout(glmlayout) 响应 layout_details：每个 content block 取去标签后的文本；
        /// bbox_2d 为相对区域的归一化角点 [x1,y1,x2,y2]，换算为 pt 坐标。
        /// 含 table 的 content 跳过（PRD §4.6）。
        /// </summary>
        public static List<TextItem> ParseLayoutItems(string rawJson, double[] rectPt)
        {
            var outp = new List<TextItem>();
            try
            {
                // Expects a top-level object whose "layout_details" is an array of pages, each an
                // array of block objects. Any exception ends the parse, but items added before it
                // remain in the result.
                var doc = Json.DeserializeObject(rawJson ?? "") as Dictionary<string, object>;
                if (doc == null || !doc.ContainsKey("layout_details")) return outp;
                var pages = doc["layout_details"] as IEnumerable;
                if (pages == null) return outp;
                foreach (var pg in pages)
                {
                    var items = pg as IEnumerable;
                    // A string is itself an IEnumerable of chars, so it is excluded here rather
                    // than walked character by character.
                    if (items == null || pg is string) continue;
                    foreach (var it in items)
                    {
                        var b = it as Dictionary<string, object>;
                        if (b == null) continue;
                        string content = b.ContainsKey("content") ? Convert.ToString(b["content"]) : "";
                        // Any block whose content contains a "<table" tag is left out of the text
                        // layer; the check ignores case.
                        if (content.IndexOf("<table", StringComparison.OrdinalIgnoreCase) >= 0) continue; // table 类型剔除
                        // Tags are stripped before decoding entities. Only &nbsp; and &amp; are
                        // decoded, so other entities stay literal.
                        string plain = Regex.Replace(content, "<[^>]+>", "").Replace("&nbsp;", " ").Replace("&amp;", "&").Trim();
                        if (plain.Length == 0) continue;
                        var t = new TextItem { T = plain }; // 无 bbox 时不带坐标
                        if (b.ContainsKey("bbox_2d") && b["bbox_2d"] is IEnumerable)
                        {
                            var bb = new List<double>();
                            foreach (var v in (IEnumerable)b["bbox_2d"]) bb.Add(Convert.ToDouble(v));
                            if (bb.Count >= 4 && rectPt != null && rectPt.Length >= 4)
                            {
                                // Taking the min and max makes the corner order irrelevant.
                                // Example: rectPt [100,200,300,150] and bbox [0.5,0.2,0.1,0.6]
                                // give u0 0.1, u1 0.5, v0 0.2, v1 0.6, so X=130, Y=230, W=120,
                                // H=60.
                                double u0 = Math.Min(bb[0], bb[2]), v0 = Math.Min(bb[1], bb[3]);
                                double u1 = Math.Max(bb[0], bb[2]), v1 = Math.Max(bb[1], bb[3]);
                                // 转 pt：X/Y 是 pt 坐标
                                t.X = rectPt[0] + u0 * rectPt[2];
                                t.Y = rectPt[1] + v0 * rectPt[3];
                                t.W = (u1 - u0) * rectPt[2];
                                t.H = (v1 - v0) * rectPt[3];
                            }
                        }
                        // Blocks without a usable bbox or rect are still added, with no
                        // coordinates set.
                        outp.Add(t);
                    }
                }
            }
            catch { }
            return outp;
        }

        /// <summary>
        /// 解析 ONNX 文字检测服务响应 items（裁图像素 → pt，系数 0.24）：
        /// x_pt = rectPt.X + x × 0.24，y_pt = rectPt.Y + y × 0.24。
        /// </summary>
        public static List<TextItem> ParseItmItems(Dictionary<string, object> resp, double[] rectPt)
        {
            var outp = new List<TextItem>();
            try
            {
                // Each entry may carry t, x, y, w, h and cf; missing numeric keys default to 0 and
                // entries with blank text are skipped.
                if (resp == null || !resp.ContainsKey("items") || rectPt == null || rectPt.Length < 4) return outp;
                var itemsArr = resp["items"] as IEnumerable;
                if (itemsArr == null) return outp;
                foreach (var it in itemsArr)
                {
                    var d = it as Dictionary<string, object>;
                    if (d == null) continue;
                    string t = d.ContainsKey("t") ? Convert.ToString(d["t"]) : "";
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    double px = d.ContainsKey("x") ? Convert.ToDouble(d["x"]) : 0;
                    double py = d.ContainsKey("y") ? Convert.ToDouble(d["y"]) : 0;
                    double pw = d.ContainsKey("w") ? Convert.ToDouble(d["w"]) : 0;
                    double ph = d.ContainsKey("h") ? Convert.ToDouble(d["h"]) : 0;
                    double cf = d.ContainsKey("cf") ? Convert.ToDouble(d["cf"]) : 0;
                    // Example: px=500 becomes 120 pt; with a rect x of 100, X is 220. Sizes scale
                    // the same way but get no offset.
                    const double CROP_SCALE = 0.24; // 裁图像素 → pt（72 / 300）
                    // Each item is tagged with the source "itm".
                    outp.Add(new TextItem
                    {
                        T = t.Trim(),
                        X = rectPt[0] + px * CROP_SCALE,
                        Y = rectPt[1] + py * CROP_SCALE,
                        W = pw * CROP_SCALE,
                        H = ph * CROP_SCALE,
                        Conf = cf,
                        Src = "itm"
                    });
                }
            }
            catch { }
            return outp;
        }

        // ==================================================================
        // GLM 文本 × itm 框对齐（任务8：方案A「文本做掩码，框来自几何」）
        // ==================================================================

        /// <summary>
        /// [任务8 方案A] GLM 文本做顶层实体，框全部从 ONNX 几何框计算。
        /// 子串匹配（GLM 文本包含 itm 的 t）→ 几何并集（取匹配框的外包矩形）。
        /// 无匹配 → 无框；按 GLM 顺序输出。
        /// </summary>
        public static List<TextItem> AlignGlmToItm(List<TextItem> glm, List<TextItem> itm)
        {
            // Runs in O(glm × itm). Each GLM item's box is the union of every itm box whose text
            // occurs inside the GLM text, ignoring case. One itm item can feed several GLM items,
            // so a short fragment such as "1" can widen many boxes.
            var outp = new List<TextItem>();
            var src = itm ?? new List<TextItem>();
            foreach (var g in glm ?? new List<TextItem>())
            {
                if (string.IsNullOrWhiteSpace(g.T)) continue;

                // 子串匹配：GLM 整串包含该 itm 项的 t → 归入同一 GLM
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                bool hit = false;
                foreach (var ie in src)
                {
                    if (string.IsNullOrEmpty(ie.T)) continue;
                    // The containment runs one way only: the itm text must lie within the GLM
                    // text, not the reverse.
                    if (g.T.IndexOf(ie.T, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        hit = true;
                        if (ie.X < minX) minX = ie.X;
                        if (ie.Y < minY) minY = ie.Y;
                        if (ie.X + ie.W > maxX) maxX = ie.X + ie.W;
                        if (ie.Y + ie.H > maxY) maxY = ie.Y + ie.H;
                }
                var t = new TextItem { T = g.T.Trim(), Src = "glm" };
                // A union with zero width or height gives no box. Example: GLM "Total 120" with
                // itm "Total" at (10,20,30,8) and "120" at (45,20,15,8) gives X=10, Y=20, W=50,
                // H=8.
                if (hit && maxX > minX && maxY > minY)
                {
                    t.X = minX; t.Y = minY; t.W = maxX - minX; t.H = maxY - minY;
                }
                // GLM items are never dropped for lacking a match; they are output without
                // coordinates, in GLM order.
                outp.Add(t);
            }
            return outp;
        }

        // ==================================================================
        // 文字层清理（PRD §5 门限规则：框选文字 | 文字层清理 两栏）
        // ==================================================================

        /// <summary>按阅读顺序排序下标：行（Y 差在半行高内视为同行）升 → 左到右升（不依赖上游数组顺序）</summary>
        public static List<int> ReadingOrder(List<TextItem> items)
        {
            // Returns a permutation of indices; the items list itself is not reordered.
            var idx = new List<int>();
            if (items == null || items.Count == 0) return idx;
            for (int i = 0; i < items.Count; i++) idx.Add(i);
            idx.Sort((a, b) =>
            {
                double ay = items[a].Y, by = items[b].Y;
                // Heights are clamped to at least 1, so zero-height items still get a tolerance of
                // 0.5.
                double ah = Math.Max(1, items[a].H), bh = Math.Max(1, items[b].H);
                // Example: a at Y=100 with H=12 and b at Y=104 with H=10 give a tolerance of 5;
                // the difference is 4, so both are on one line and sort by X.
                double lineTol = Math.Min(ah, bh) * 0.5; // 同行容差 = 半行高
                if (Math.Abs(ay - by) > lineTol) return ay.CompareTo(by); // 行上下
                int x = items[a].X.CompareTo(items[b].X);
                // On the same line, items sort by X, then by Y, then by their index (List.Sort is not stable).
                return x != 0 ? x : ay != by ? ay.CompareTo(by) : a.CompareTo(b);
            });
            return idx;
        }

        /// <summary>按规则匹配框内条目；regex=true 时 conds 各项视为正则（忽略大小写），所有条件须同时满足。
        /// 无效正则返回空列表 + err。</summary>
        public static List<int> MatchIndexesEx(List<string> texts, List<string> conds, bool regex, out string err)
        {
            // When regex is false this delegates to MatchIndexes and err stays null.
            err = null;
            if (!regex) return MatchIndexes(texts, conds);
            var outp = new List<int>();
            if (texts == null) return outp;
            // Blank conditions are dropped, the rest trimmed, and duplicates that differ only in
            // case removed. With no conditions left the result is empty, not every index.
            var valid = ((conds ?? new List<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim())).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (valid.Count == 0) return outp;
            var regs = new List<Regex>();
            foreach (var p in valid)
            {
                // The first pattern that fails to compile ends the call with err set and an empty
                // list, even if the other patterns are valid.
                try { regs.Add(new Regex(p, RegexOptions.IgnoreCase)); }
                catch (Exception ex) { err = "正则无效：" + ex.Message; return outp; }
            }
            for (int i = 0; i < texts.Count; i++)
            {
                string txt = texts[i] ?? "";
                // Null or empty texts never match.
                if (txt.Length == 0) continue;
                bool ok = true;
                // Every pattern must match somewhere in the text (AND).
                foreach (var r in regs) if (!r.IsMatch(txt)) { ok = false; break; }
                if (ok) outp.Add(i);
            }
            return outp;
        }

        /// <summary>
        /// Plain-text counterpart: every condition must occur as a substring, ignoring case.
        /// Example: texts ["Invoice No 12", "invoice date"] and conds ["INVOICE", " no "] give
        /// ["INVOICE", "no"], so only index 0 matches.
        /// </summary>
        public static List<int> MatchIndexes(List<string> texts, List<string> conds)
        {
            var outp = new List<int>();
            if (texts == null) return outp;
            var valid = ((conds ?? new List<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim())).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (valid.Count == 0) return outp;
            for (int i = 0; i < texts.Count; i++)
            {
                string txt = texts[i] ?? "";
                if (txt.Length == 0) continue;
                bool ok = true;
                foreach (var c in valid)
                {
                    if (txt.IndexOf(c, StringComparison.OrdinalIgnoreCase) < 0) { ok = false; break; } // 忽略大小写的子串包含
                }
                if (ok) outp.Add(i);
            }
            return outp;
        }

        // 页码选择解析：空串/「全部」→ 全部页；逗号/分号分隔，支持 1-5 或 1~5 范围；
        // 各段两侧空白忽略，越界/不可解析丢弃；返回 1-based 页码
        public static List<int> ParsePages(string text, int pageCount)
        {
            var outp = new List<int>();
            // A pageCount below 1 is treated as 1, so the result can only contain page 1.
            int pc = Math.Max(1, pageCount);
            string s = (text ?? "").Trim();
            // An empty string or the literal "全部" selects every page from 1 to pc in order.
            if (s.Length == 0 || s == "全部")
            {
                for (int i = 1; i <= pc; i++) outp.Add(i);
                return outp;
            }
            // Both ASCII and full-width commas and semicolons separate parts.
            foreach (var part in s.Split(new[] { ',', '，', ';', '；' }))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                // dash > 0 requires something before the separator; a leading "-" such as "-3"
                // goes to the single-number path, where it fails the n >= 1 check.
                int dash = p.IndexOfAny(new[] { '-', '~' });
                if (dash > 0)
                {
                    int a, b;
                    // Bounds are clamped to 1..pc, and a reversed range such as "5-2" yields
                    // nothing. Example with pc=10: "8-15" gives 8, 9, 10. Duplicates are skipped
                    // and input order is kept, so "5,1-2" gives 5, 1, 2.
                    if (int.TryParse(p.Substring(0, dash), out a) && int.TryParse(p.Substring(dash + 1), out b))
                    {
                        for (int i = Math.Max(1, a); i <= Math.Min(pc, b); i++)
                            if (!outp.Contains(i)) outp.Add(i);
                    }
                }
                else
                {
                    int n;
                    // Numbers out of range or not parsable are dropped without notice.
                    if (int.TryParse(p, out n) && n >= 1 && n <= pc && !outp.Contains(n)) outp.Add(n);
                }
            }
            return outp;
        }

        /// <summary>
        /// 页码规则（PRD §5 门限表「文字层清理」）：丢弃纯页码碎片条目。
        /// 纯数字且长度 ≤2 → 丢弃（保留更长的年份/编号）。
        /// </summary>
        public static List<TextItem> DropPlainNumbers(List<TextItem> items)
        {
            // Only ASCII digits count. "12" is dropped, while "123", "2024" and "1." are kept.
            var outp = new List<TextItem>();
            foreach (var it in items ?? new List<TextItem>())
            {
                if (it == null) continue;
                string s = (it.T ?? "").Trim();
                if (s.Length == 0) continue;
                bool allDigit = true;
                foreach (char c in s) { if (c < '0' || c > '9') { allDigit = false; break; } }
                if (allDigit && s.Length <= 2) continue; // 纯页码碎片：丢弃
                outp.Add(it);
            }
            return outp;
        }

        /// <summary>
        /// 整合：有框项按框重叠（BoxesOverlap）聚组，每组只留规范化文本最长的一项（同长优先 onnx 来源）；
        /// 无框项按规范化文本去重，已有同文本的保留项时不再加入。
        /// </summary>
        public static List<TextItem> Consolidate(List<TextItem> items)
        {
            // Null and blank items are removed first; with one item or none the filtered list is
            // returned as is.
            var kept = (items ?? new List<TextItem>()).Where(i => i != null && !string.IsNullOrWhiteSpace(i.T)).ToList();
            if (kept.Count <= 1) return kept;

            var groups = new List<List<TextItem>>();
            var noBox = new List<TextItem>();
            foreach (var it in kept)
            {
                // An item counts as unboxed if either origin is negative or either size is not
                // positive.
                if (it.X < 0 || it.Y < 0 || it.W <= 0 || it.H <= 0) { noBox.Add(it); continue; }
                List<TextItem> grp = null;
                // Greedy grouping: an item joins the first group with any member it overlaps.
                // Groups are never merged afterwards, so the result depends on input order.
                foreach (var g in groups)
                {
                    foreach (var o in g) { if (BoxesOverlap(it, o)) { grp = g; break; } }
                    if (grp != null) break;
                }
                if (grp != null) grp.Add(it); else groups.Add(new List<TextItem> { it });
            }

            var outp = new List<TextItem>();
            foreach (var g in groups)
            {
                TextItem best = null;
                int bestScore = -1;
                foreach (var it in g)
                {
                    // Score is normalized length × 10, plus 1 for the "onnx" source, so onnx wins
                    // only when lengths tie. Example: glm "AB C" scores 30 and onnx "ABC" scores
                    // 31; glm "ABCD" at 40 beats both. Strict > keeps the first item on equal
                    // scores.
                    int score = Norm(it.T).Length * 10 + (string.Equals(SrcOf(it), "onnx", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                    if (score > bestScore) { bestScore = score; best = it; }
                }
                if (best != null) outp.Add(best);
            }

            // Unboxed items are deduplicated among themselves and against the kept boxed items by
            // normalized text.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in noBox)
            {
                string nt = Norm(it.T);
                if (nt.Length == 0 || !seen.Add(nt)) continue;
                if (!outp.Any(k => string.Equals(Norm(k.T), nt, StringComparison.OrdinalIgnoreCase))) outp.Add(it);
            }
            return outp;
        }

        private static string SrcOf(TextItem it)
        {
            // A null Src is returned as the empty string, so the comparison in Consolidate never
            // sees null.
            try { return it.Src ?? ""; }
            catch { return ""; }
        }

        /// <summary>剔除中心落在任一给定矩形（pt）内的条目；无框项（X&lt;0 或 W≤0）保留。</summary>
        public static List<TextItem> ClipOutRects(List<TextItem> items, List<double[]> rects)
        {
            // With no rects the same list instance is returned, unfiltered; otherwise null and
            // blank items are dropped.
            if (items == null) return new List<TextItem>();
            if (rects == null || rects.Count == 0) return items;
            var outp = new List<TextItem>();
            foreach (var it in items)
            {
                if (it == null || string.IsNullOrWhiteSpace(it.T)) continue;
                // The unboxed test here checks only X and W, unlike the four-field test in the
                // other methods.
                if (it.X < 0 || it.W <= 0) { outp.Add(it); continue; } // 无框项保留
                double cx = it.X + it.W / 2.0, cy = it.Y + it.H / 2.0;
                bool inside = false;
                foreach (var r in rects)
                {
                    if (r == null || r.Length < 4) continue;
                    // Edges are inclusive: a center exactly on a rect's border counts as inside
                    // and the item is removed.
                    if (cx >= r[0] && cx <= r[0] + r[2] && cy >= r[1] && cy <= r[1] + r[3]) { inside = true; break; }
                }
                if (!inside) outp.Add(it);
            }
            return outp;
        }

        /// <summary>
        /// 丢弃含换行符的 blob 条目（上游噪声 item）；dropped 返回丢弃条数。
        /// </summary>
        public static List<TextItem> DropBlobWords(List<TextItem> words, out int dropped)
        {
            // Null or blank entries are skipped without being counted in dropped.
            dropped = 0;
            var outp = new List<TextItem>();
            foreach (var w in words ?? new List<TextItem>())
            {
                if (w == null || string.IsNullOrWhiteSpace(w.T)) continue;
                // 文字层文本块内不应出现换行符；带 \n 的 blob 本质是上游噪声 item，直接丢弃
                if (w.T.IndexOf('\n') >= 0 || w.T.IndexOf('\r') >= 0) { dropped++; continue; }
                outp.Add(w);
            }
            return outp;
        }

        /// <summary>重叠框去重：按面积降序遍历，有框项（X≥0,Y≥0,W&gt;0,H&gt;0）与已保留的有框项
        /// 重叠超过较小框面积一半，且文本相同或（同行且一方包含另一方）时丢弃；无框项直接保留。
        /// </summary>
        public static List<TextItem> DedupeWordsByPosition(List<TextItem> words)
        {
            // Null and blank entries are removed before deduplication.
            var kept = (words ?? new List<TextItem>()).Where(w => w != null && !string.IsNullOrWhiteSpace(w.T)).ToList();
            if (kept.Count <= 1) return kept;

            // 按面积从大到小遍历，保留不与已保留框同块的项；无框项不参与框判据，直接保留
            kept.Sort((a, b) => (b.W * b.H).CompareTo(a.W * a.H));
            var kept2 = new List<TextItem>();
            foreach (var w in kept)
            {
                // Unboxed items are kept without checks and, through the test below, never count
                // against later boxed items.
                if (w.X < 0 || w.Y < 0 || w.W <= 0 || w.H <= 0) { kept2.Add(w); continue; }
                bool overlap = false;
                string wk = Norm(w.T);
                foreach (var k in kept2)
                {
                    if (k.X < 0 || k.W <= 0) continue; // 无框项不参与框判据
                    if (!BoxesOverlap(w, k)) continue; // 框相交判据：重叠面积 > 较小框面积×50% 才算同块
                    // 重叠后再核对：相同或子串包含才算同一 item（真重叠但文本不重叠时保留，避免误删密排版）
                    string kk = Norm(k.T);
                    if (wk.Length == 0 || kk.Length == 0) continue;
                    // Normalized texts that match exactly, with whitespace removed and case
                    // ignored, always count as the same item once the boxes overlap.
                    if (string.Equals(wk, kk, StringComparison.OrdinalIgnoreCase)) { overlap = true; break; }
                    // 子串包含还需同行佐证：否则密排版里上下行邻接词会被误判为同块
                    // （例「沐浴1」vs「浴」——框重叠 + 浴⊂沐浴1 → 「浴」被误删）
                    if (SameLine(w, k) && (kk.IndexOf(wk, StringComparison.OrdinalIgnoreCase) >= 0
                                        || wk.IndexOf(kk, StringComparison.OrdinalIgnoreCase) >= 0))
                    { overlap = true; break; }
                }
                if (!overlap) kept2.Add(w);
            }

            return kept2;
        }

        /// <summary>ONNX 文字检测结果文本规整：去掉连字符两侧及相邻数字间的空白，
        /// 空白归一为单空格；只剩连字符/空白的碎片返回空串。</summary>
        public static string TidyVectorText(string s)
        {
            // Example: "12 3 - 4" becomes "12 3-4" after the hyphen rule and "123-4" after the
            // digit rule; any leftover runs of whitespace then collapse to one space.
            if (string.IsNullOrEmpty(s)) return "";
            string t = s;
            for (int pass = 0; pass < 4; pass++) // 多轮替换，清干净连续空白
            {
                t = System.Text.RegularExpressions.Regex.Replace(t, @"\s*-\s*", "-"); // 连字符两侧空白去掉
                t = System.Text.RegularExpressions.Regex.Replace(t, @"(?<=[0-9])\s+(?=[0-9])", "");
            }
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\s+", " ").Trim();
            // Example: " - - " becomes "--", which is empty once the hyphens are removed, so "" is
            // returned.
            if (t.Replace("-", "").Trim().Length == 0) return ""; // 只有连字符/空白的噪声碎片 → 不产文本
            return t;
        }

        /// <summary>
        /// Changes T on the caller's items in place and drops those that tidy to empty; the
        /// returned list holds the same objects.
        /// </summary>
        public static List<TextItem> TidyVectorLines(List<TextItem> items)
        {
            var outp = new List<TextItem>();
            foreach (var it in items ?? new List<TextItem>())
            {
                if (it == null) continue;
                string t = TidyVectorText(it.T);
                if (t.Length == 0) continue;
                it.T = t;
                outp.Add(it);
            }
            return outp;
        }

        /// <summary>
        /// Tolerance is 0.35 × the larger height, each height at least 1. Example: H 10 and 12 give
        /// 4.2, so centers at 100 and 104 share a line and 100 and 105 do not.
        /// </summary>
        private static bool SameLine(TextItem a, TextItem b)
        {
            // 中心 Y 差 ≤ 0.35×行高
            double ay = a.Y + a.H / 2.0, by = b.Y + b.H / 2.0;
            return Math.Abs(ay - by) <= 0.35 * Math.Max(Math.Max(1, a.H), Math.Max(1, b.H));
        }
        /// <summary>
        /// Groups items into rows by Y, then within each row glues neighbours whose horizontal gap
        /// is small. Merging changes the T, W and H of the caller's items in place, and absorbed
        /// items do not appear in the output.
        /// </summary>
        public static List<TextItem> MergeFragmentWords(List<TextItem> words)
        {
            var kept = (words ?? new List<TextItem>()).Where(w => w != null && !string.IsNullOrWhiteSpace(w.T)).ToList();
            if (kept.Count <= 1) return kept;

            // 1. 按 Y 排序后，与行首项同行（SameLine）的归入该行
            var sortedKept = kept.OrderBy(w => w.Y).ToList();
            var rows = new List<List<TextItem>>();
            foreach (var w in sortedKept)
            {
                bool found = false;
                foreach (var row in rows)
                {
                    // Each item is compared only with the first item of a row, not with the row's
                    // average.
                    if (SameLine(w, row[0])) { row.Add(w); found = true; break; }
                }
                if (!found) rows.Add(new List<TextItem>() { w });
            }

            // 2. 每行按X排序，按间隙量级分段
            var outp = new List<TextItem>();
            foreach (var row0 in rows)
            {
                var row = row0.OrderBy(w => w.X).ToList();
                var kept2 = new List<TextItem> { row[0] };
                for (int i = 1; i < row.Count; i++)
                {
                    // prev is the last kept item, which may already have grown through earlier
                    // merges in this row.
                    var prev = kept2[kept2.Count - 1];
                    var cur = row[i];
                    double gap = cur.X - (prev.X + prev.W);
                    var tCur = cur.X + cur.W / 2.0;

                    // 新碎片中心落在前一项范围内 → 视为重复，丢弃
                    if (tCur <= prev.X + prev.W)
                    {
                    }
                    else
                    {
                        // The wider threshold applies when a hyphen sits at the join or both parts
                        // are numeric. Example: H=10 gives 8 for "12" then "34", so a gap of 6
                        // merges them into "1234"; two words with the same gap stay apart because
                        // 6 exceeds max(3.5, 2).
                        double threshold = (EndsWithDash(prev.T) || StartsWithDash(cur.T) || (IsNumeric(prev.T) && IsNumeric(cur.T)))
                            ? Math.Max(0.8 * Math.Max(prev.H, cur.H), 3.0) : Math.Max(0.35 * Math.Max(prev.H, cur.H), 2.0);
                        if (gap <= threshold)
                        {
                            // Text is joined with no space between the parts.
                            prev.T = prev.T + cur.T;
                            // The merged box now reaches cur's right edge; Y is unchanged, so the
                            // box keeps prev's top.
                            prev.W = cur.X + cur.W - prev.X;
                            prev.H = Math.Max(prev.H, cur.H);
                        }
                        else kept2.Add(cur);
                    }
                }
                outp.AddRange(kept2);
            }
            return outp;
        }

        private static bool EndsWithDash(string t)
        {
            // A trailing hyphen followed only by whitespace still counts.
            string trimmed = (t ?? "").TrimEnd(); // 文本末尾去空白后看是否连字符
            return trimmed.EndsWith("-", StringComparison.Ordinal);
        }
        private static bool StartsWithDash(string t)
        {
            string trimmed = (t ?? "").TrimStart();
            return trimmed.StartsWith("-", StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts digits and '.' only. char.IsDigit also accepts non-ASCII decimal digits, and
        /// strings such as "." or "1.2.3" count as numeric.
        /// </summary>
        private static bool IsNumeric(string t)
        {
            string trimmed = (t ?? "").Trim();
            if (trimmed.Length == 0) return false;
            foreach (char c in trimmed) { if (!char.IsDigit(c) && c != '.') return false; }
            return true;
        }

        // ---- 统一输出口径：裁剪（模型喂图与框选结果共用） ----
        /// <summary>仅保留落在提取框内的条目：框捕到框外的文本（旁注/邻段）剔除。
        /// 中心含 1pt 容差（GLM item 有时压着框边出现）；无框项（X&lt;0 等）直接保留。</summary>
        public static List<TextItem> ClipToRect(List<TextItem> items, double[] rectPt)
        {
            // With no usable rect the input list is returned as is, or a new empty list when it is
            // null.
            if (rectPt == null || rectPt.Length < 4) return items ?? new List<TextItem>();
            double x0 = rectPt[0], y0 = rectPt[1], x1 = rectPt[0] + rectPt[2], y1 = rectPt[1] + rectPt[3];
            var outp = new List<TextItem>();
            foreach (var it in items ?? new List<TextItem>())
            {
                if (it == null || string.IsNullOrWhiteSpace(it.T)) continue;
                if (it.X < 0 || it.Y < 0 || it.W <= 0 || it.H <= 0) { outp.Add(it); continue; } // 无框项保留
                double cx = it.X + it.W / 2.0, cy = it.Y + it.H / 2.0;
                // Example: rect [100,200,50,20] keeps centers with x in 99..151 and y in 199..221.
                if (cx < x0 - 1 || cx > x1 + 1 || cy < y0 - 1 || cy > y1 + 1) continue; // 中心在框外丢弃
                outp.Add(it);
            }
            return outp;
        }

        /// <summary>裁剪框选处的位图区域：dataUrl = data:image/..;base64,... → 裁剪 → image/jpeg base64 返回。
        /// x/y/w/h 为像素坐标（栅格图坐标，原点左上）。越界裁到图内；裁剪结果太小（&lt;4px）返回 null。</summary>
        public static string CropRegion(string dataUrl, int x, int y, int w, int h, out string err)
        {
            // x, y, w and h are pixels of the decoded image, origin at the top left.
            err = null;
            try
            {
                if (string.IsNullOrEmpty(dataUrl)) { err = "空图"; return null; }
                int pp = dataUrl.IndexOf(',');
                // Accepts a full data URL or bare base64; everything after the first comma is
                // decoded.
                string b64 = pp >= 0 ? dataUrl.Substring(pp + 1) : dataUrl;
                byte[] bmpBytes = Convert.FromBase64String(b64);
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the whole image during EndInit, and Freeze makes the bitmap
                // read-only so it can be used from any thread.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(bmpBytes);
                bi.EndInit();
                bi.Freeze();
                int pw = bi.PixelWidth, ph = bi.PixelHeight;
                // A negative origin is moved to 0 and the size shrunk to match. Example: x=-10,
                // w=50 gives x=0, w=40.
                if (x < 0) { w += x; x = 0; }
                if (y < 0) { h += y; y = 0; }
                if (x >= pw || y >= ph) { err = "越界"; return null; }
                // The size is clipped to the image edge after the origin check above.
                w = Math.Min(w, pw - x); h = Math.Min(h, ph - y);
                // Crops narrower or shorter than 4 px return null with err "太小".
                if (w < 4 || h < 4) { err = "太小"; return null; }
                // Converting to Bgr32 makes each pixel exactly 4 bytes, so a row's stride is width
                // × 4, which the offset arithmetic below relies on.
                var fmt = new FormatConvertedBitmap(bi, System.Windows.Media.PixelFormats.Bgr32, null, 0);
                fmt.Freeze();
                byte[] all = new byte[pw * ph * 4];
                fmt.CopyPixels(all, pw * 4, 0);
                byte[] part = new byte[w * h * 4];
                // Copies the w × h window row by row; each source row starts at ((y + row) × pw +
                // x) × 4.
                for (int row = 0; row < h; row++) Array.Copy(all, ((y + row) * pw + x) * 4, part, row * w * 4, w * 4);
                var outBmp = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, part, w * 4);
                var enc = new JpegBitmapEncoder { QualityLevel = 92 };
                enc.Frames.Add(BitmapFrame.Create(outBmp));
                var ms = new MemoryStream();
                enc.Save(ms);
                return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception ex) { err = "裁剪异常：" + ex.Message; return null; }
        }

        /// <summary>
        /// Example: "a b\tc" becomes "ABC". Used as the comparison key by Consolidate and
        /// DedupeWordsByPosition.
        /// </summary>
        private static string Norm(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            // 去重比较用：去空白、转大写
            var sb = new StringBuilder(t.Length);
            foreach (char c in t) { if (!char.IsWhiteSpace(c)) sb.Append(char.ToUpperInvariant(c)); }
            return sb.ToString();
        }
        /// <summary>
        /// Measured against the smaller box, so a small box lying inside a large one always counts.
        /// Example: 10×10 at (0,0) and 4×4 at (8,8) overlap 2×2=4 of 16, ratio 0.25, false; at
        /// (7,7) the overlap is 9/16 ≈ 0.56, true.
        /// </summary>
        private static bool BoxesOverlap(TextItem a, TextItem b)
        {
            // 相交面积超过较小框面积 50% 视为同一框（重复检测框），不靠文本判据
            double ow = Math.Min(a.X + a.W, b.X + b.W) - Math.Max(a.X, b.X);
            double oh = Math.Min(a.Y + a.H, b.Y + b.H) - Math.Max(a.Y, b.Y);
            if (ow <= 0 || oh <= 0) return false;
            double areaA = a.W * a.H, areaB = b.W * b.H, minArea = Math.Min(areaA, areaB);
            return minArea > 0 && (ow * oh) / minArea > 0.5;
        }
        private static bool HorizontalNear(TextItem a, TextItem b)
        {
            // 中心 Y 差 ≤0.8×行高，水平间隙 ≤2×行高
            double ay = a.Y + a.H / 2.0, by = b.Y + b.H / 2.0;
            // Centers may differ vertically by up to 0.8 × the larger height; example: heights 10
            // and 12 allow 9.6.
            if (Math.Abs(ay - by) > Math.Max(a.H, b.H) * 0.8) return false;
            double gap = Math.Max(a.X, b.X) - Math.Min(a.X + a.W, b.X + b.W);
            // A negative gap means horizontal overlap; overlap of up to 1 is allowed. Example:
            // H=10 accepts gaps from -1 up to, but not including, 20.
            return gap >= -1 && gap < Math.Max(a.H, b.H) * 2;
        }

        /// <summary>按文本去重（不区分大小写，去两端空白），保留首次出现的条目。</summary>
        public static List<TextItem> DedupeItems(List<TextItem> items)
        {
            // Unlike Norm, the key is only trimmed, so "A B" and "AB" are different keys.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var outp = new List<TextItem>();
            foreach (var it in items ?? new List<TextItem>())
            {
                if (it == null) continue;
                string key = (it.T ?? "").Trim();
                if (key.Length == 0) continue;
                if (!seen.Add(key)) continue;
                outp.Add(it);
            }
            return outp;
        }

        // ==================================================================
        // 倾角检测：直方图投影方差角度检测 + 词框倾角估计 + 图像旋转
        // ==================================================================

        /// <summary>找裁图的主文本倾角候选：投影方差法，返回按方差从高到低、相互差 ≥12° 且方差高于 0° 的角度列表（最多 maxAngles 个，度；水平裁图为空）</summary>
        public static List<double> DetectMainAngles(string cropDataUrl, int maxAngles)
        {
            // Samples the crop on a grid, collects dark points, projects them onto the normal of
            // each candidate angle, and scores the angle by the variance of the occupied bucket
            // counts. Lines of text running at that angle fall into few dense buckets and give a
            // high variance.
            var result = new List<double>();
            try
            {
                if (string.IsNullOrEmpty(cropDataUrl)) return result;
                int p = cropDataUrl.IndexOf(',');
                string b64 = p >= 0 ? cropDataUrl.Substring(p + 1) : cropDataUrl;
                if (b64.Length < 32) return result;
                byte[] bytes = Convert.FromBase64String(b64);
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(bytes);
                bi.EndInit();
                bi.Freeze();
                int W = bi.PixelWidth, H = bi.PixelHeight;
                var fmt = new FormatConvertedBitmap(bi, System.Windows.Media.PixelFormats.Bgr32, null, 0);
                fmt.Freeze();
                byte[] bgra = new byte[W * H * 4];
                fmt.CopyPixels(bgra, W * 4, 0);
                // The step keeps about 700 samples or fewer along the longer side. Example: a
                // 2100×900 image uses step 3.
                int step = Math.Max(1, (int)Math.Ceiling(Math.Max(W, H) / 700.0));
                var lxs = new List<int>();
                var lys = new List<int>();
                for (int y = 0; y < H; y += step)
                {
                    int row = y * W * 4;
                    for (int x = 0; x < W; x += step)
                    {
                        int o = row + x * 4;
                        // The B, G, R weights 29, 150 and 77 add up to 256, so >> 8 gives a
                        // weighted luma from 0 to 255; values below 140 count as ink.
                        int gray = (bgra[o] * 29 + bgra[o + 1] * 150 + bgra[o + 2] * 77) >> 8;
                        if (gray < 140) { lxs.Add(x); lys.Add(y); }
                    }
                }
                // Fewer than 200 sampled ink points return an empty list.
                if (lxs.Count < 200) return result; // 墨点太少不可靠
                // 每角度算投影方差：前景点投影到角度 θ 的法向 u，2px 分桶统计直方图方差
                var cand = new List<KeyValuePair<double, double>>(); // variance, angle
                double level = 0; // 0° 的方差：候选须高于它才算倾斜
                for (double a = -60.0; a <= 60.0001; a += 3.0)
                {
                    // Angles from ±9° to ±60° in 3° steps are the candidates; 0° is scored only as
                    // the level a candidate has to beat, and the others below 8° are skipped.
                    if (Math.Abs(a) < 8 && a != 0) continue; // 噪音区，跳过
                    double rad = a * Math.PI / 180.0;
                    double cos = Math.Cos(rad), sin = Math.Sin(rad);
                    long su = 0, su2 = 0, n = 0;
                    var seen = new Dictionary<int, int>();
                    for (int i = 0; i < lxs.Count; i++)
                    {
                        // u = -x·sinθ + y·cosθ is the coordinate across direction θ, so points on
                        // one line at angle θ share nearly the same u.
                        double uu = lxs[i] * -sin + lys[i] * cos;
                        // Integer division of the rounded u by 2 puts two pixels in each bucket.
                        int bucket = (int)Math.Round(uu) / 2; // 2 px 分桶
                        seen.TryGetValue(bucket, out var cnt);
                        seen[bucket] = cnt + 1;
                    }
                    // n counts only non-empty buckets, so the mean and variance are over occupied
                    // buckets. n is at least 1 because at least 200 points were projected.
                    foreach (var kv in seen)
                    {
                        su += kv.Value;
                        su2 += (long)kv.Value * kv.Value;
                        n++;
                    }
                    double mean = su / (double)n;
                    // Population variance, E[c²] − E[c]².
                    double variance = su2 / (double)n - mean * mean;
                    // Exact equality works because a steps by 3 from -60, and doubles hold these
                    // whole numbers exactly.
                    if (a == 0) { level = variance; continue; }
                    cand.Add(new KeyValuePair<double, double>(variance, a));
                }
                if (cand.Count == 0) return result;
                cand.Sort((x, y) => y.Key.CompareTo(x.Key)); // 方差降序
                // The median of the candidate variances, taken at the middle index of the
                // descending list.
                double med = cand[cand.Count / 2].Key;
                // 收集角度不重复（相互差 ≥12°）的候选
                {
                    // The best candidate must reach at least 1.5 × the median, otherwise nothing
                    // is returned.
                    if (cand[0].Key < med * 1.5) return result; // 整体对比太低
                    foreach (var cd in cand)
                    {
                        // The list is in descending order, so the first candidate not above the 0°
                        // level ends the scan.
                        if (cd.Key <= level) break; // 不比水平更整齐：不算倾斜
                        bool dup = false;
                        foreach (double existing in result)
                        {
                            // Example: with maxAngles 2 and candidates sorted 30, 27, -45, the
                            // result is 30 then -45; 27 is within 12° of 30.
                            if (Math.Abs(existing - cd.Value) < 12) { dup = true; break; }
                        }
                        if (dup) continue;
                        result.Add(cd.Value);
                        // A maxAngles of zero or less is treated as 1.
                        if (result.Count >= Math.Max(1, maxAngles)) break;
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// 用裁剪图像素分析估算每个词框的倾斜角（度）：
        /// 词框外扩后取墨点，按二阶矩求主轴角；|角| &lt; 5° 记为 0，墨点过少也记为 0。
        /// </summary>
        public static void EstimateAngles(string cropDataUrl, List<TextItem> items, double[] rectPt, double scale)
        {
            // Sets Angle on the caller's items. Skipped items keep their old Angle, and
            // exceptions, including a null rectPt, are swallowed, leaving angles set up to that
            // point.
            try
            {
                if (items == null || items.Count == 0 || string.IsNullOrEmpty(cropDataUrl) || scale <= 0) return;
                int p = cropDataUrl.IndexOf(',');
                string b64 = p >= 0 ? cropDataUrl.Substring(p + 1) : cropDataUrl;
                if (b64.Length < 32) return;
                byte[] bytes = Convert.FromBase64String(b64);
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(bytes);
                bi.EndInit();
                bi.Freeze();
                int W = bi.PixelWidth, H = bi.PixelHeight;
                var fmt = new FormatConvertedBitmap(bi, System.Windows.Media.PixelFormats.Bgr32, null, 0);
                fmt.Freeze();
                byte[] bgra = new byte[W * H * 4];
                fmt.CopyPixels(bgra, W * 4, 0);
                foreach (var t in items)
                {
                    if (t == null || t.X < 0 || t.Y < 0 || t.W <= 0 || t.H <= 0) { continue; }
                    // pt → 裁图像素（裁图原点为 rect 左上，渲染尺度 scale）
                    int x = (int)Math.Round((t.X - rectPt[0]) * scale);
                    int y = (int)Math.Round((t.Y - rectPt[1]) * scale);
                    int w = (int)Math.Round(t.W * scale);
                    int h = (int)Math.Round(t.H * scale);
                    // 框向外扩 0.18×max(w,h)，至少 2px
                    int pad = Math.Max(2, (int)Math.Round(0.18 * Math.Max(w, h)));
                    x -= pad; y -= pad; w += 2 * pad; h += 2 * pad;
                    if (x < 0) { w += x; x = 0; }
                    if (y < 0) { h += y; y = 0; }
                    if (x + w > W) w = W - x;
                    if (y + h > H) h = H - y;
                    // Windows under 6 px on either side are skipped, and Angle stays as it was.
                    if (w < 6 || h < 6) { continue; }
                    int x0 = x, y0 = y, x1 = x + w - 1, y1 = y + h - 1;
                    double sumX = 0, sumY = 0;
                    long n = 0;
                    var pxs = new List<double>();
                    var pys = new List<double>();
                    for (int yy = y0; yy <= y1; yy++)
                    {
                        int row = yy * W * 4;
                        for (int xx = x0; xx <= x1; xx++)
                        {
                            int o = row + xx * 4;
                            int gray = (bgra[o] * 29 + bgra[o + 1] * 150 + bgra[o + 2] * 77) >> 8;
                            if (gray < 140) { sumX += xx; sumY += yy; pxs.Add(xx); pys.Add(yy); n++; }
                        }
                    }
                    // Fewer than 12 ink pixels set Angle to 0.
                    if (n < 12) { t.Angle = 0; continue; }
                    double cx = sumX / n, cy = sumY / n;
                    // 二阶矩的主轴角 = 0.5 * atan2(2*Sxy, Sxx - Syy)；图像坐标 y 向下，角度按屏幕顺时针为正
                    double mxx = 0, myy = 0, mxy = 0;
                    for (int i = 0; i < pxs.Count; i++)
                    {
                        double dxi = pxs[i] - cx, dyi = pys[i] - cy;
                        mxx += dxi * dxi; myy += dyi * dyi; mxy += dxi * dyi;
                    }
                    // Example: ink along a stroke running down-right at 45° on screen gives mxy >
                    // 0 and mxx ≈ myy, so atan2 is about 90° and the angle about 45°.
                    double ang = 0.5 * Math.Atan2(2 * mxy, mxx - myy) * 180.0 / Math.PI;
                    // 折叠到 -90..90，再按水平阈值（5°）防噪点残留倾角
                    if (ang > 90) ang -= 180;
                    if (ang < -90) ang += 180;
                    // Angles under 5° in magnitude are recorded as 0.
                    t.Angle = Math.Abs(ang) < 5 ? 0 : ang;
                }
            }
            catch { }
        }

        /// <summary>按角度旋转图片：画布扩为旋转后的外接矩形，白底，输出 JPEG dataURL；newW/newH 为新尺寸。</summary>
        public static string RotateImage(string dataUrl, double angleDeg, out int newW, out int newH, out string err)
        {
            // Outputs start at 0 so they are 0 on every failure path.
            newW = 0;
            newH = 0;
            err = null;
            try
            {
                if (string.IsNullOrEmpty(dataUrl)) { err = "空图"; return null; }
                int p = dataUrl.IndexOf(',');
                // Unlike CropRegion, a string with no comma is rejected rather than read as bare
                // base64.
                if (p < 0) { err = "数据格式异常"; return null; }
                byte[] bytes = Convert.FromBase64String(dataUrl.Substring(p + 1));
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(bytes);
                bi.EndInit();
                bi.Freeze();
                int W = bi.PixelWidth, H = bi.PixelHeight;
                double rad = angleDeg * Math.PI / 180.0;
                double cos = Math.Abs(Math.Cos(rad)), sin = Math.Abs(Math.Sin(rad));
                // The bounding box of the rotated image. Example: 100×50 at 30° gives
                // newW=ceil(86.6+25)=112 and newH=ceil(50+43.3)=94.
                newW = (int)Math.Ceiling(W * cos + H * sin);
                newH = (int)Math.Ceiling(W * sin + H * cos);
                var dv = new System.Windows.Media.DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    // The white fill is drawn first and untransformed, so corners the rotated
                    // image leaves bare stay white.
                    dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, newW, newH));
                    // Rotates about the canvas center; in WPF's y-down space a positive angle
                    // turns clockwise on screen.
                    dc.PushTransform(new System.Windows.Media.RotateTransform(angleDeg, newW / 2.0, newH / 2.0));
                    // The image is centered on the canvas before the rotation is applied.
                    dc.DrawImage(bi, new System.Windows.Rect((newW - W) / 2.0, (newH - H) / 2.0, W, H));
                    dc.Pop();
                }
                // Rendering at 96 DPI makes one DIP one pixel, so the newW × newH target matches
                // the rects drawn above.
                var rtb = new RenderTargetBitmap(newW, newH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rtb.Render(dv);
                var enc = new JpegBitmapEncoder { QualityLevel = 92 };
                enc.Frames.Add(BitmapFrame.Create(rtb));
                var ms = new MemoryStream();
                enc.Save(ms);
                return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception ex) { err = "旋转异常：" + ex.Message; return null; }
        }

        /// <summary>按给定阈值二值化：dataURL → 灰度 → 低于阈值置黑、其余置白 → 输出 JPEG dataURL。</summary>
        public static string Binarize(string dataUrl, byte threshold, out string err)
        {
            // The comparison is strict: threshold 0 turns every pixel white, and 255 turns every
            // pixel except pure 255 luma black.
            err = null;
            try
            {
                if (string.IsNullOrEmpty(dataUrl)) { err = "空图"; return null; }
                int p = dataUrl.IndexOf(',');
                string b64 = p >= 0 ? dataUrl.Substring(p + 1) : dataUrl;
                // Base64 payloads shorter than 32 characters are rejected as malformed.
                if (b64.Length < 32) { err = "数据格式异常"; return null; }
                byte[] bytes = Convert.FromBase64String(b64);
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(bytes);
                bi.EndInit();
                bi.Freeze();
                int W = bi.PixelWidth, H = bi.PixelHeight;
                var fmt = new FormatConvertedBitmap(bi, System.Windows.Media.PixelFormats.Bgr32, null, 0);
                fmt.Freeze();
                byte[] bgra = new byte[W * H * 4];
                fmt.CopyPixels(bgra, W * 4, 0);
                for (int i = 0; i < bgra.Length; i += 4)
                {
                    // Same luma weights as DetectMainAngles; the fourth byte of each pixel is left
                    // as it was.
                    int gray = (bgra[i] * 29 + bgra[i + 1] * 150 + bgra[i + 2] * 77) >> 8;
                    byte c = gray < threshold ? (byte)0 : (byte)255;
                    bgra[i] = c; bgra[i + 1] = c; bgra[i + 2] = c;
                }
                var outBmp = BitmapSource.Create(W, H, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, bgra, W * 4);
                var enc = new JpegBitmapEncoder { QualityLevel = 92 };
                enc.Frames.Add(BitmapFrame.Create(outBmp));
                var ms = new MemoryStream();
                enc.Save(ms);
                return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception ex) { err = "二值化异常：" + ex.Message; return null; }
        }

        /// <summary>把零散 item 框聚成「行」框（同行按间隙分段，每段合成一项）。</summary>
        public static List<TextItem> ClusterItemsToLines(List<TextItem> words)
        {
            // Unlike MergeFragmentWords, this builds new items and leaves the input items
            // unchanged.
            var kept = (words ?? new List<TextItem>()).Where(w => w != null && !string.IsNullOrWhiteSpace(w.T)).ToList();
            if (kept.Count == 0) return new List<TextItem>();

            // 1. 按中心Y聚类成行（先排序保证顺序性）
            var sortedKept = kept.OrderBy(w => w.Y).ToList();
            var rows = new List<List<TextItem>>();
            foreach (var w in sortedKept)
            {
                bool found = false;
                foreach (var row in rows)
                {
                    // The row center and height are averages recomputed on every comparison.
                    // Example: row center 105 with average H 10 and an item with H 12 centered at
                    // 109 give a tolerance of min(4.5, 5.4)+0.5=5; the difference is 4, so the
                    // item joins.
                    double rowCy = row.Average(r => r.Y + r.H / 2.0);
                    double rowH = row.Average(r => Math.Max(1, r.H));
                    double tol = Math.Min(0.45 * rowH, 0.45 * Math.Max(1, w.H)) + 0.5;
                    if (Math.Abs((w.Y + w.H / 2.0) - rowCy) < tol) { row.Add(w); found = true; break; }
                }
                if (!found) rows.Add(new List<TextItem>() { w });
            }

            // 2. 每行按X排序，间隙超阈值则断开成新段（避免跨列词黏连）
            var outp = new List<TextItem>();
            foreach (var row0 in rows)
            {
                var row = row0.OrderBy(w => w.X).ToList();
                var run = new List<TextItem> { row[0] };
                for (int i = 1; i < row.Count; i++)
                {
                    // The gap is measured from the item just before in X order, whether or not
                    // that item was added to a run.
                    var prev = row[i - 1];
                    var cur = row[i];
                    double gap = cur.X - (prev.X + prev.W);
                    // Example: H=10 gives a break gap of 7.
                    double runGap = Math.Max(0.7 * Math.Max(prev.H, cur.H), 3.0);
                    if (gap > runGap)
                    {
                        AddRun(outp, run);
                        run = new List<TextItem>();
                    }
                    // After a break, a skipped cur leaves the new run empty; AddRun ignores empty
                    // runs.
                    if (cur.X + cur.W / 2.0 <= prev.X + prev.W) continue; // 中心落在 prev 范围内：不加入
                    run.Add(cur);
                }
                if (run.Count > 0) AddRun(outp, run);
            }
            return outp;
        }

        /// <summary>
        /// The box is the union of the run; texts are joined with single spaces and tagged "onnx",
        /// which wins length ties in Consolidate. W and H are at least 1.
        /// </summary>
        private static void AddRun(List<TextItem> outp, List<TextItem> run)
        {
            if (run == null || run.Count == 0) return;
            double x = run.Min(r => r.X), y = run.Min(r => r.Y);
            double x2 = run.Max(r => r.X + r.W), y2 = run.Max(r => r.Y + r.H);
            string txt = string.Join(" ", run.Select(r => (r.T ?? "").Trim()));
            txt = Regex.Replace(txt, @"\s+", " ").Trim();
            if (txt.Length == 0) return;
            outp.Add(new TextItem { T = txt, X = x, Y = y, W = Math.Max(1, x2 - x), H = Math.Max(1, y2 - y), Src = "onnx" });
        }

        /// <summary>AI Layout 表格 rows 扁平化：每行按列拆成独立文本项（不带坐标，由 AlignGlmToItm 与 itm 配对出框）。</summary>
        public static List<TextItem> SplitRowsToItems(List<string[]> rows)
        {
            // Items come out row by row, left to right; null rows and blank cells are skipped.
            var outp = new List<TextItem>();
            foreach (var row in rows ?? new List<string[]>())
            {
                if (row == null) continue;
                foreach (var cell in row)
                {
                    string t = (cell ?? "").Trim();
                    if (t.Length > 0) outp.Add(new TextItem { T = t, Src = "glm" });
                }
            }
            return outp;
        }

        // ==================================================================
        // ONNX 分片推理：裁图分片 → 逐片检测 → 合并
        // ==================================================================

        /// <summary>分片信息：片裁图的区域矩形（pt）+ 像素偏移（整图像素坐标系）。</summary>
        public sealed class ItmTile
        {
            /// <summary>
            /// Rect is [x, y, w, h] in pt; Rx, Ry, Rw and Rh are the same tile in whole-page pixels
            /// at scale S.
            /// </summary>
            public double[] Rect;
            public int Rx, Ry, Rw, Rh;
        }

        /// <summary>
        /// 把区域按固定瓦片大小切片（瓦片边长至少 256px）。
        /// - 返回整图像素坐标系的分片列表：Rect（pt）=该片裁图范围，Rx/Ry/Rw/Rh = 片像素偏移（整图像素坐标系）。
        /// - 区域 ≤ 单片 → 返回 1 片（原路径）。
        /// </summary>
        public static List<ItmTile> SplitItmTiles(double[] rectPt, int tilePx)
        {
            var outp = new List<ItmTile>();
            if (rectPt == null || rectPt.Length < 4 || rectPt[2] <= 0 || rectPt[3] <= 0) return outp;
            // pt to whole-page pixel factor, 300/72.
            const double S = 4.166666666666667; // 300 PPI / 72（整图像素）
            // Negative origins are clamped to 0 and sizes raised to at least 1 pt before
            // converting to pixels.
            int bx = (int)Math.Round(Math.Max(0, rectPt[0]) * S);       // 区域左上（整图像素）
            int by = (int)Math.Round(Math.Max(0, rectPt[1]) * S);
            int wpx = (int)Math.Round(Math.Max(1, rectPt[2]) * S);
            int hpx = (int)Math.Round(Math.Max(1, rectPt[3]) * S);
            // Tile edges are at least 256 px whatever tilePx is.
            int T = Math.Max(256, tilePx);
            if (wpx <= T && hpx <= T)
            {
                // The single tile holds a copy of the rect, so later changes to the caller's array
                // do not reach it.
                outp.Add(new ItmTile { Rect = (double[])rectPt.Clone(), Rx = bx, Ry = by, Rw = wpx, Rh = hpx });
                return outp;
            }
            // Tiles abut without overlap, in row-major order. Example: a 600×300 pt region is
            // 2500×1250 px; with T=1024 the columns are 1024, 1024 and 452 wide and the rows 1024
            // and 226 high, giving 6 tiles.
            for (int yy = 0; yy < hpx; yy += T)
            {
                for (int xx = 0; xx < wpx; xx += T)
                {
                    int tw = Math.Min(T, wpx - xx), th = Math.Min(T, hpx - yy);
                    outp.Add(new ItmTile
                    {
                        Rect = new double[] { rectPt[0] + xx / S, rectPt[1] + yy / S, tw / S, th / S },
                        Rx = bx + xx, Ry = by + yy, Rw = tw, Rh = th
                    });
                }
            }
            return outp;
        }

        // ==================================================================
        // 整页遮罩：遮罩矩形（pt，按 scale 映射为像素）置白
        // 输出 JPEG dataURL；无遮罩时原样返回。
        // ==================================================================

        public static string MaskPage(string dataUrl, double scale, List<double[]> maskRectsPt, out string err)
        {
            err = null;
            try
            {
                // With nothing to mask the input is returned unchanged and err stays null; a null
                // or empty dataUrl is returned as is.
                if (string.IsNullOrEmpty(dataUrl) || maskRectsPt == null || maskRectsPt.Count == 0) return dataUrl;
                int p = dataUrl.IndexOf(',');
                if (p < 0) { err = "渲染数据格式异常"; return null; }
                byte[] bytes = Convert.FromBase64String(dataUrl.Substring(p + 1));
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(bytes);
                bi.EndInit();
                bi.Freeze();
                int W = bi.PixelWidth, H = bi.PixelHeight;
                var fmt = new FormatConvertedBitmap(bi, System.Windows.Media.PixelFormats.Bgr32, null, 0);
                fmt.Freeze();
                byte[] bgra = new byte[W * H * 4];
                fmt.CopyPixels(bgra, W * 4, 0);
                int applied = 0;
                foreach (var r in maskRectsPt)
                {
                    if (r == null || r.Length < 4) continue;
                    // scale maps pt to this image's pixels. Example: scale 2 turns [10,20,30,5]
                    // into x=20, y=40, w=60, h=10.
                    int x = (int)Math.Round(r[0] * scale);
                    int y = (int)Math.Round(r[1] * scale);
                    int w = (int)Math.Round(r[2] * scale);
                    int h = (int)Math.Round(r[3] * scale);
                    int x0 = Math.Max(0, x), y0 = Math.Max(0, y);
                    // Clipped to the image; a rect lying wholly outside gives empty loops but
                    // still counts as applied, so the image is re-encoded.
                    int x1 = Math.Min(W, x + w), y1 = Math.Min(H, y + h);
                    for (int yy = y0; yy < y1; yy++)
                    {
                        int row = yy * W * 4;
                        for (int xx = x0; xx < x1; xx++)
                        {
                            int o = row + xx * 4;
                            bgra[o] = 255; bgra[o + 1] = 255; bgra[o + 2] = 255; // 全白
                        }
                    }
                    applied++;
                }
                // applied stays 0 only when every entry is null or has fewer than 4 values.
                if (applied == 0) return dataUrl;
                var outBmp = BitmapSource.Create(W, H, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, bgra, W * 4);
                var enc = new JpegBitmapEncoder { QualityLevel = 90 };
                enc.Frames.Add(BitmapFrame.Create(outBmp));
                var ms = new MemoryStream();
                enc.Save(ms);
                return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception ex) { err = "遮罩处理异常：" + ex.Message; return null; }
        }

        // ==================================================================
        // M4 框选裁切 + 遮罩白化
        // ==================================================================

        /// <summary>裁切：从渲染图截取框选区域（pt → 像素偏移）；maskRectsPt = 遮罩列表（每项 rectPt 格式），裁入范围内的点置白。
        /// 输出 JPEG base64（不带 data: 前缀）。</summary>
        public static string CropAndMask(string dataUrl, double[] rectPt, double scale, List<double[]> maskRectsPt, out string err)
        {
            err = null;
            try
            {
                // A null dataUrl throws here and ends in the catch with err set.
                int p = dataUrl.IndexOf(',');
                if (p < 0) { err = "渲染数据格式异常"; return null; }
                byte[] bytes = Convert.FromBase64String(dataUrl.Substring(p + 1));
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(bytes);
                bi.EndInit();
                bi.Freeze();
                int W = bi.PixelWidth, H = bi.PixelHeight;
                // A null or short rect selects the whole image.
                int rx = 0, ry = 0, rW = W, rH = H;
                if (rectPt != null && rectPt.Length >= 4)
                {
                    rx = (int)Math.Round(rectPt[0] * scale);
                    ry = (int)Math.Round(rectPt[1] * scale);
                    rW = (int)Math.Round(rectPt[2] * scale);
                    rH = (int)Math.Round(rectPt[3] * scale);
                    if (rx < 0) { rW += rx; rx = 0; }
                    if (ry < 0) { rH += ry; ry = 0; }
                    // If the rect starts past the right or bottom edge, the width or height comes
                    // out zero or negative and the call fails. Example: W=1000, rx=1200 gives rW ≤
                    // -200.
                    rW = Math.Min(rW, W - rx); rH = Math.Min(rH, H - ry);
                    if (rW <= 0 || rH <= 0) { err = "框选区域不在页面内"; return null; }
                }
                var fmt = new FormatConvertedBitmap(bi, System.Windows.Media.PixelFormats.Bgr32, null, 0);
                fmt.Freeze();
                byte[] bgra = new byte[W * H * 4];
                fmt.CopyPixels(bgra, W * 4, 0);
                if (maskRectsPt != null && maskRectsPt.Count > 0)
                {
                    foreach (var r in maskRectsPt)
                    {
                        if (r == null || r.Length < 4) continue;
                        int x = (int)Math.Round(r[0] * scale);
                        int y = (int)Math.Round(r[1] * scale);
                        int w = (int)Math.Round(r[2] * scale);
                        int h = (int)Math.Round(r[3] * scale);
                        // 局部区域剪裁：与 crop 区域取交集后再处理，避免全图扫描
                        int x0 = Math.Max(rx, x), y0 = Math.Max(ry, y);
                        int x1 = Math.Min(rx + rW, x + w), y1 = Math.Min(ry + rH, y + h);
                        for (int yy = y0; yy < y1; yy++)
                        {
                            int row = yy * W * 4;
                            for (int xx = x0; xx < x1; xx++)
                            {
                                int o = row + xx * 4;
                                bgra[o] = 255; bgra[o + 1] = 255; bgra[o + 2] = 255; // 全白
                            }
                        }
                    }
                }
                // 裁切输出（只分配裁切区域的像素）
                byte[] cropPart = new byte[rW * rH * 4];
                // Copies only the crop window; each row starts at ((ry + yy) × W + rx) × 4 in the
                // full buffer.
                for (int yy = 0; yy < rH; yy++) Array.Copy(bgra, ((ry + yy) * W + rx) * 4, cropPart, yy * rW * 4, rW * 4);
                var outBmp = BitmapSource.Create(rW, rH, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, cropPart, rW * 4);
                var enc = new JpegBitmapEncoder { QualityLevel = 90 }; // JPEG 质量 90
                enc.Frames.Add(BitmapFrame.Create(outBmp));
                var ms = new MemoryStream();
                enc.Save(ms);
                // Returns bare base64 without the "data:image/jpeg;base64," prefix, unlike the
                // other image methods here.
                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception ex) { err = "图像处理异常：" + ex.Message; return null; }
        }
    }
}
