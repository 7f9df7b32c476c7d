/*
 * Decides whether annotation data should be saved to the PDF through Chrome as a delta covering
 * only changed pages, or as a full payload of everything, and logs save activity.
 * DeltaPlanner.Plan runs a fixed series of gates: missing state, session flags, the size limits in
 * DeltaConfig, the compaction count and the file fingerprint. The first gate that fails returns a
 * full plan tagged with a reason. Otherwise Plan buckets current welds, lines and stickers by page
 * and id into comparable strings, diffs them against the DeltaState baseline, and adds the
 * session's dirty pages and unsaved removals. If the number of changed pages stays under the
 * limits, it builds a delta payload. Plan reads DeltaState but never modifies it, and SaveLog
 * appends one JSON line per record to a daily file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Hot-save delta gates + preserved thresholds & why (avoid-full-save on big PDFs).
    /// </summary>
    public static class DeltaConfig
    {
        /// <summary>超大 PDF：仍允许 delta 的最高 welds（100k–200k）。超过才 full。</summary>
        public const int HotSaveMaxWelds = 200000;
        /// <summary>强制 full：本地未写盘变更页数上限（原 30，易触发 too-many-changed-pages）。</summary>
        public const int HotSaveMaxChangedPages = 100;
        /// <summary>超 4GB 原 PDF 不 delta（COM 输出上限）。</summary>
        public const int HotSaveMaxFileMB = 4096;
        /// <summary>外置标记 sidecar 超限则 full 避免前端 payload 过大。</summary>
        public const int HotSaveMaxMarkerMB = 200;
        /// <summary>
        /// 大项目阈值（index 档）：welds >= 此值视为大项目，全项目慢路径与 compact 频率收紧。
        /// 原 MarkerLiteMinAnnos=3000 错误把 700~1960 welds 也当大项目；现仅 welds>=20000 走轻档。
        /// </summary>
        public const int MarkerLiteMinAnnos = 20000;
        /// <summary>
        /// 小标记档连续 delta 多少次后强制 full（原 5 易触发 delta-budget 5/5，误判为「在 full 保存」）。
        /// </summary>
        public const int HotSaveEveryDefault = 20;
        /// <summary>大项目（welds>=20000）compact 频率，仍保护 4GB/deltaN 防 COM 累积。</summary>
        public const int HotSaveEveryLiteDefault = 10;
        /// <summary>
        /// The environment variable is read on every access. An empty or non-integer value falls
        /// back to 20, and a parsed value is clamped to 1..10000, so "0" and "-3" give 1 and
        /// "50000" gives 10000.
        /// </summary>
        public static int HotSaveEvery
        {
            get
            {
                var e = Environment.GetEnvironmentVariable("TALROLOR_HOT_SAVE_EVERY");
                int v;
                if (!string.IsNullOrEmpty(e) && int.TryParse(e, out v))
                    return Math.Max(1, Math.Min(10000, v));
                return HotSaveEveryDefault;
            }
        }
        /// <summary>
        /// Follows the same parse-and-clamp rule with a default of 10. Plan uses this value instead
        /// of HotSaveEvery when the non-External weld count is at least MarkerLiteMinAnnos.
        /// </summary>
        public static int HotSaveEveryLite
        {
            get
            {
                var e = Environment.GetEnvironmentVariable("TALROLOR_HOT_SAVE_EVERY_LITE");
                int v;
                if (!string.IsNullOrEmpty(e) && int.TryParse(e, out v))
                    return Math.Max(1, Math.Min(10000, v));
                return HotSaveEveryLiteDefault;
            }
        }
    }

    /// <summary>
    /// 一次保存的 delta 规划结果。真正的增量判据（哪些页有未写盘变更、哪些页变了）
    /// 与 Chrome 字节无关——它看的是原生数据模型相对「上一次已写入原生 PDF 的快照」的差异。
    /// </summary>
    public class DeltaPlan
    {
        /// <summary>
        /// Set to true only at the end of the delta path in Plan. Every full plan leaves it false,
        /// while Request still carries the full payload.
        /// </summary>
        public bool Eligible;
        public Dictionary<string, object> Request; // 序列化给 Chrome 的载荷
        /// <summary>
        /// Filled only by the full path. A delta plan leaves it empty and describes itself in Debug
        /// instead.
        /// </summary>
        public string Reason = "";
        /// <summary>
        /// Holds the pages whose welds and lines are included in the delta. This includes pages the
        /// session reports as dirty even when their buckets match the baseline.
        /// </summary>
        public HashSet<int> ChangedPages = new HashSet<int>();
        /// <summary>
        /// Listed in ascending order. These pages select which stickers go into the delta,
        /// independently of ChangedPages.
        /// </summary>
        public List<int> StickerPages = new List<int>();
        public string Debug = "";
    }

    /// <summary>
    /// 增量保存规划器。以「原生数据模型」的页面快照 diff + 持久化的 BaseFingerprint 判断。
    /// 与 Chrome pageAnnots 字节 ceil 判据（旧 DeltaBaseFingerprint=pdf.js AcroForm 再哈希）完全独立——
    /// 后者会被 Chrome 的字节舍入隔断，导致大项目永远无法 hot-save（the too-many-changed-pages 的根因）。
    /// </summary>
    public static class DeltaPlanner
    {
        // 参与语义比较的字段集合（固定键顺序）。
        static readonly string[] CanonKeys = new[] {
            "id","page","num","prefix","suffix","bubbleX","bubbleY","leaderX","leaderY","hasLeader",
            "size","lineWidth","fontSize","borderStyle","color","textColor","external","paramId"
        };
        /// <summary>
        /// One serializer is shared by CanonJson and the line buckets. MaxJsonLength is raised to
        /// Int32.MaxValue so the default length limit is never the reason serialization throws.
        /// </summary>
        static readonly System.Web.Script.Serialization.JavaScriptSerializer json =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 2147483647 };

        /// <summary>
        /// Null strings are replaced with defaults ("" or "circle" or "#E60000"). As a result, a
        /// null Color and an explicit "#E60000" serialize identically and do not count as a change.
        /// Fields beyond CanonKeys, such as uniqueCode or remark, are sent to Chrome but are not
        /// compared.
        /// </summary>
        public static Dictionary<string, object> AnnotObj(AppAnno w)
        {
            return new Dictionary<string, object> {
                {"page", w.Page}, {"bubbleX", w.BubbleX}, {"bubbleY", w.BubbleY},
                {"leaderX", w.LeaderX}, {"leaderY", w.LeaderY}, {"hasLeader", w.HasLeader},
                {"size", w.Size}, {"lineWidth", w.LineWidth}, {"fontSize", w.FontSize},
                {"prefix", w.Prefix ?? ""}, {"num", w.Num ?? ""}, {"suffix", w.Suffix ?? ""},
                {"borderStyle", w.BorderStyle ?? "circle"}, {"color", w.Color ?? "#E60000"},
                {"id", w.Id ?? ""}, {"external", w.External},
                {"textColor", w.TextColor ?? ""}, {"uniqueCode", w.UniqueCode ?? ""},
                {"lineNumber", w.LineNumber ?? ""}, {"spec", w.Spec ?? ""},
                {"material", w.Material ?? ""}, {"thickness", w.Thickness ?? ""},
                {"remark", w.Remark ?? ""}
            };
        }

        /// <summary>
        /// Unlike welds, a line's entire dictionary is serialized for comparison, so every field
        /// here, including opacity and width, can mark its page as changed.
        /// </summary>
        static Dictionary<string, object> LineObj(TalrolorLine l)
        {
            return new Dictionary<string, object> {
                {"page", l.Page}, {"x1", l.X1}, {"y1", l.Y1}, {"x2", l.X2}, {"y2", l.Y2},
                {"width", l.Width}, {"opacity", l.Opacity}, {"color", l.Color ?? "#E60000"},
                {"id", l.Id ?? ""}
            };
        }

        /// <summary>
        /// When full is false, only welds whose page is in the set are kept. A page below 1 is
        /// clamped to 1, so a weld on page 0 travels with page 1, which matches the clamping in
        /// BucketCanon.
        /// </summary>
        static List<object> WeldsOn(IEnumerable<AppAnno> src, HashSet<int> pages, bool full)
        {
            var o = new List<object>();
            foreach (var w in src)
            {
                if (w == null || w.External) continue; // 归档记录仅用于去重，绝不作为 welds 下发 Chrome（否则删归档=删实体）
                if (!full && !pages.Contains(Math.Max(1, w.Page))) continue;
                o.Add(AnnotObj(w));
            }
            return o;
        }

        /// <summary>
        /// Uses the same page filter and page clamping as WeldsOn. Lines have no External flag, so
        /// every non-null line is eligible.
        /// </summary>
        static List<object> LinesOn(IEnumerable<TalrolorLine> src, HashSet<int> pages, bool full)
        {
            var o = new List<object>();
            foreach (var l in src)
            {
                if (l == null) continue;
                if (!full && !pages.Contains(Math.Max(1, l.Page))) continue;
                o.Add(LineObj(l));
            }
            return o;
        }

        /// <summary>
        /// A scale of zero or less is treated as 1. For example, X=10 with scale 1.5 is sent as 15,
        /// while scale 0 sends 10 unchanged.
        /// </summary>
        static Dictionary<string, object> StickerObj(TorvoFen.Sticker st, double scale)
        {
            // 贴图存原生模型单位，下发/上传前统一 ×scale 转 Chrome CSS（与线/圆/手绘一致）。
            // 不再二次改写字段（Delta/Full 序列化均经此单点缩放）。
            double s = scale > 0 ? scale : 1.0;
            return new Dictionary<string, object> {
                {"id", st.Id ?? ""}, {"page", st.Page},
                {"x", st.X * s}, {"y", st.Y * s}, {"w", st.W * s}, {"h", st.H * s},
                {"img", st.Img ?? ""} // data:image 或 外置引用 "sticker:assets/x.png"
            };
        }
        /// <summary>
        /// A null sticker collection yields an empty list, and null entries are skipped.
        /// </summary>
        public static List<object> AllStickers(IEnumerable<TorvoFen.Sticker> stickers, double scale = 1.0)
        {
            var o = new List<object>();
            foreach (var st in stickers ?? new List<TorvoFen.Sticker>()) if (st != null) o.Add(StickerObj(st, scale));
            return o;
        }
        /// <summary>
        /// A null pages argument produces an empty page set and therefore no stickers. Sticker
        /// pages below 1 are matched as page 1.
        /// </summary>
        public static List<object> StickersOn(IEnumerable<TorvoFen.Sticker> stickers, IEnumerable<int> pages, double scale = 1.0)
        {
            var P = new HashSet<int>(pages ?? new int[0]);
            var o = new List<object>();
            foreach (var st in stickers ?? new List<TorvoFen.Sticker>()) if (st != null && P.Contains(Math.Max(1, st.Page))) o.Add(StickerObj(st, scale));
            return o;
        }

        /// <summary>贴图内容摘要（任何增删/改必变；条目排序后再哈希）。</summary>
        public static string StickersDigest(IEnumerable<TorvoFen.Sticker> stickers)
        {
            try
            {
                var parts = new List<string>();
                foreach (var st in stickers ?? new List<TorvoFen.Sticker>())
                {
                    if (st == null) continue;
                    // After the ordinal sort the keys appear in the order h, id, img, page, w, x,
                    // y. Each sticker becomes one record built from these fields in that order.
                    var ks = new List<string> { "id", "page", "x", "y", "w", "h", "img" };
                    ks.Sort(StringComparer.Ordinal);
                    var sb = new StringBuilder();
                    foreach (var k in ks)
                    {
                        string val;
                        switch (k)
                        {
                            case "id": val = st.Id ?? ""; break;
                            case "page": val = st.Page.ToString(); break;
                            // The "R" format with the invariant culture round-trips the double.
                            // Even a tiny coordinate change therefore alters the digest, unlike
                            // the 2-decimal rounding in BucketCanonStickers.
                            case "x": val = st.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture); break;
                            case "y": val = st.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture); break;
                            case "w": val = st.W.ToString("R", System.Globalization.CultureInfo.InvariantCulture); break;
                            case "h": val = st.H.ToString("R", System.Globalization.CultureInfo.InvariantCulture); break;
                            default: val = st.Img ?? ""; break;
                        }
                        sb.Append(k).Append('=').Append(val).Append('\u0001');
                    }
                    parts.Add(sb.ToString());
                }
                // No stickers gives "" rather than a hash. Any exception also yields "", so an
                // empty digest cannot tell "no stickers" apart from a failure.
                if (parts.Count == 0) return "";
                // Records are sorted before hashing, so the order of the stickers in the
                // collection does not affect the 40-character hex SHA-1 result.
                parts.Sort(StringComparer.Ordinal);
                using (var sha = System.Security.Cryptography.SHA1.Create())
                {
                    var h = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", parts)));
                    var sb = new StringBuilder();
                    foreach (var b in h) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        // 全量载荷：compact / 强制 full 时发送整份数据。
        public static Dictionary<string, object> BuildFullPayload(AnnotationSession s)
        {
            // Builds the set of pages 1..PageCount, with at least page 1. Because WeldsOn and
            // LinesOn are called with full=true, every weld and line is sent regardless of this
            // set.
            var all = new HashSet<int>();
            for (int p = 1; p <= Math.Max(1, s.PageCount); p++) all.Add(p);
            var removed = s.RemovedSinceSave();
            var removedAnnots = new List<object>();
            var removedLines = new List<object>();
            // 按 kind 分流：0=welds，其余=lines。
            foreach (var rmO in removed)
            {
                int kind = Convert.ToInt32(rmO["kind"]);
                if (kind == 0) removedAnnots.Add(new Dictionary<string, object> { { "page", rmO["page"] }, { "id", rmO["id"] } });
                else removedLines.Add(new Dictionary<string, object> { { "page", rmO["page"] }, { "id", rmO["id"] } });
            }
            // "dirty" is false here and true in the delta payload. Removals still accompany the
            // full payload, so deletions not yet written are applied in a compact save too.
            var payload = new Dictionary<string, object> {
                {"scale", s.Scale},
                {"annots", WeldsOn(s.Annos, all, true)},
                {"stickers", AllStickers(s.Stickers, s.Scale)},
                {"lines", LinesOn(s.Lines, all, true)},
                {"shapes", new List<object>()}, {"texts", new List<object>()},
                {"clearPages", new List<object>()},
                {"removedAnnots", removedAnnots},
                {"removedLines", removedLines},
                {"dirty", false}
            };
            // 全量时 stickers 整体发送，同步下发 stickerChangedPages=全部有贴图的页（升序）。
            var changedPages = new SortedSet<int>();
            foreach (var st in s.Stickers)
            {
                // Stickers on page 0 or below are still sent in "stickers" but are left out of
                // stickerChangedPages, because there is no clamping here.
                if (st == null || st.Page < 1) continue;
                changedPages.Add(st.Page);
            }
            // SortedSet yields the pages in ascending order. With no stickers, an empty list is
            // sent rather than omitting the key.
            payload["stickerChangedPages"] = changedPages.Count > 0
                ? new List<int>(changedPages).ConvertAll(p => (object)p)
                : new List<object>();
            return payload;
        }

        // Delta 载荷：只为 changedPages 内的 welds/shp 下发内容，配合删除语句 + stickerChangedPages。
        public static Dictionary<string, object> BuildDeltaPayload(AnnotationSession s, HashSet<int> changedPages,
            List<Dictionary<string, object>> removed, List<int> stickerPages)
        {
            var removedAnnots = new List<object>();
            var removedLines = new List<object>();
            // Every removal entry must have "kind", "page" and "id" keys; a missing key throws.
            // Kind 0 goes to removedAnnots and any other value goes to removedLines.
            foreach (var m in removed)
            {
                if (Convert.ToInt32(m["kind"]) == 0) removedAnnots.Add(new Dictionary<string, object> { { "page", m["page"] }, { "id", m["id"] } });
                else removedLines.Add(new Dictionary<string, object> { { "page", m["page"] }, { "id", m["id"] } });
            }
            // A null page list means no stickers are sent and stickersHash is "".
            var sp = stickerPages ?? new List<int>();
            var payload = new Dictionary<string, object> {
                {"scale", s.Scale},
                {"annots", WeldsOn(s.Annos, changedPages, false)},
                {"stickers", StickersOn(s.Stickers, sp, s.Scale)},
                {"lines", LinesOn(s.Lines, changedPages, false)},
                {"shapes", new List<object>()}, {"texts", new List<object>()},
                {"clearPages", new List<object>()},
                {"dirty", true},
                {"removedAnnots", removedAnnots},
                {"removedLines", removedLines}
            };
            // 贴图页清单非空时附带整体贴图摘要
            if (sp.Count > 0)
            {
                payload["stickerChangedPages"] = sp.Select(p => (object)p).ToList();
                // The digest covers all stickers, not just those on the listed pages, so the
                // receiver sees a hash of the whole sticker set.
                payload["stickersHash"] = StickersDigest(s.Stickers);
            }
            else
            {
                payload["stickerChangedPages"] = new List<object>();
                payload["stickersHash"] = "";
            }
            return payload;
        }

        // 规范化一条（welds）为可比较的 JSON 字符串：只取 Prefix/Num/坐标/颜色等语义字段，按固定键顺序序列化，避免排序/键序放大假差异。
        public static string CanonJson(Dictionary<string, object> it)
        {
            // cut is filled in CanonKeys order and only with keys present in it. Changing only a
            // field outside CanonKeys, such as material, thickness or lineNumber, therefore leaves
            // the string unchanged and the page unmarked.
            var cut = new Dictionary<string, object>();
            foreach (var k in CanonKeys) if (it.ContainsKey(k)) cut[k] = it[k];
            return json.Serialize(cut);
        }

        /// <summary>
        /// Welds with a null Id are skipped. A duplicate Id on the same page overwrites the earlier
        /// entry. External welds are included here even though the payload omits them, so editing
        /// one can mark its page changed without sending it.
        /// </summary>
        public static Dictionary<int, Dictionary<string, string>> BucketCanon(List<AppAnno> annos)
        {
            var buckets = new Dictionary<int, Dictionary<string, string>>();
            foreach (var w in annos ?? new List<AppAnno>())
            {
                if (w == null || w.Id == null) continue;
                int p = Math.Max(1, w.Page);
                if (!buckets.ContainsKey(p)) buckets[p] = new Dictionary<string, string>();
                buckets[p][w.Id] = CanonJson(AnnotObj(w));
            }
            return buckets;
        }

        /// <summary>
        /// Follows the same page clamping and duplicate-Id overwrite rule as BucketCanon, but
        /// stores the full LineObj serialization.
        /// </summary>
        public static Dictionary<int, Dictionary<string, string>> BucketCanonLines(List<TalrolorLine> lines)
        {
            var buckets = new Dictionary<int, Dictionary<string, string>>();
            foreach (var l in lines ?? new List<TalrolorLine>())
            {
                if (l == null || l.Id == null) continue;
                int p = Math.Max(1, l.Page);
                if (!buckets.ContainsKey(p)) buckets[p] = new Dictionary<string, string>();
                buckets[p][l.Id] = json.Serialize(LineObj(l));
            }
            return buckets;
        }

        public static Dictionary<int, Dictionary<string, string>> BucketCanonStickers(List<TorvoFen.Sticker> stickers)
        {
            var buckets = new Dictionary<int, Dictionary<string, string>>();
            foreach (var s in stickers ?? new List<TorvoFen.Sticker>())
            {
                if (s == null || s.Id == null) continue;
                int p = Math.Max(1, s.Page);
                if (!buckets.ContainsKey(p)) buckets[p] = new Dictionary<string, string>();
                // img 只取长度与首尾签名作为「内容是否改变」的依据（base64/外置 ref 都很长，全串比对浪费计算）。
                // 几何字段保留 2 位小数。
                string img = s.Img ?? "";
                // The tail is taken only for strings longer than 64 characters. A 50-character img
                // uses the whole string as head and "" as tail.
                string tail = img.Length > 64 ? img.Substring(img.Length - 64) : "";
                string head = img.Length > 64 ? img.Substring(0, 64) : img;
                // Geometry is rounded to 2 decimals, so moving X from 10.001 to 10.004 produces
                // the same string and no sticker change. The image is represented only by its
                // length and the XOR of the head and tail hashes.
                buckets[p][s.Id] = Math.Round(s.X, 2) + "|" + Math.Round(s.Y, 2) + "|" + Math.Round(s.W, 2) + "|" + Math.Round(s.H, 2) + "|" + img.Length + "|" + (head.GetHashCode() ^ tail.GetHashCode());
            }
            return buckets;
        }

        /// <summary>贴图按 (page,id) 与基线快照比较，返回相对基线有增/删/改的页（升序）。</summary>
        public static List<int> StickerDiffPages(Dictionary<int, Dictionary<string, string>> cur, Dictionary<int, Dictionary<string, string>> baseMap)
        {
            // Builds the union of pages from both maps, so a page whose stickers were all deleted
            // is compared against an empty current bucket and counts as changed.
            var union = new HashSet<int>();
            var outPages = new HashSet<int>();
            if (cur != null) foreach (var k in cur.Keys) union.Add(k);
            if (baseMap != null) foreach (var k in baseMap.Keys) union.Add(k);
            foreach (var p in union)
            {
                Dictionary<string, string> a, b;
                cur.TryGetValue(p, out a); baseMap.TryGetValue(p, out b);
                if (a == null) a = new Dictionary<string, string>();
                if (b == null) b = new Dictionary<string, string>();
                // Two steps together prove the buckets are identical: equal counts first, then
                // every current id found in the baseline with an equal value. For example,
                // baseline {a} versus current {b} passes the count check but fails the lookup.
                if (a.Count != b.Count) { outPages.Add(p); continue; }
                bool same = true;
                foreach (var kv in a)
                {
                    string v;
                    if (!b.TryGetValue(kv.Key, out v) || v != kv.Value) { same = false; break; }
                }
                if (!same) outPages.Add(p);
            }
            return outPages.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Compares two whole page-bucket maps. Page sets, per-page counts and every (id, value)
        /// pair must all match.
        /// </summary>
        static bool SameBucket(Dictionary<int, Dictionary<string, string>> a, Dictionary<int, Dictionary<string, string>> b)
        {
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
            {
                Dictionary<string, string> v;
                if (!b.TryGetValue(kv.Key, out v) || v.Count != kv.Value.Count) return false;
                foreach (var p in kv.Value)
                {
                    string x;
                    if (!v.TryGetValue(p.Key, out x) || x != p.Value) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 规划一次增量保存。以当前原生数据模型对比持久化快照，而非 Chrome 字节——
        /// 这正是超大 PDF 能 hot-save 的关键：旧算法拿 Chrome ceil 视图的再哈希去比基线，
        /// 只要大项目有任何一个 PDF 对象被 Chrome 重存，就永远判定「改了全部」。
        /// 新算法只比较各页的语义内容哈希：UI 无变化 = 各页语义哈希不变 = 不下发。
        /// </summary>
        public static DeltaPlan Plan(AnnotationSession s, DeltaState state, string filePath, long markerBytes)
        {
            var plan = new DeltaPlan();
            // Each full exit sets Reason, builds the full payload and returns the same plan
            // object, with Eligible left false.
            Func<string, DeltaPlan> full = (reason) => { plan.Reason = reason; plan.Request = BuildFullPayload(s); return plan; };

            // Counts only non-null, non-External welds, matching what the payloads send. This
            // count drives both the weld limit and the choice of compaction interval.
            int welds = s.Annos.Count(a => a != null && !a.External); // 与 full/delta 下发 annots 一致：外置归档 External 不计入
            // A missing file has length 0, so it passes the file-size gate; the fingerprint check
            // later forces a full save in that case.
            long fileLen = File.Exists(filePath) ? new FileInfo(filePath).Length : 0;
            // Gates run in this order and the first hit decides the Reason. For example, a null
            // state reports "no-snapshot" even when the weld count is also over the limit.
            if (state == null) return full("no-snapshot");
            if (s.IdentityChanged) return full("array-identity");
            if (s.ForceFullOnce) return full("selfheal-force-full");
            if (welds >= DeltaConfig.HotSaveMaxWelds) return full("welds>=" + DeltaConfig.HotSaveMaxWelds);
            // 4096 × 1048576 = 4294967296 bytes, which exceeds Int32. The long cast keeps the
            // product from overflowing.
            if (fileLen >= (long)DeltaConfig.HotSaveMaxFileMB * 1048576L) return full("file>=" + DeltaConfig.HotSaveMaxFileMB + "MB");
            if (markerBytes >= (long)DeltaConfig.HotSaveMaxMarkerMB * 1048576L) return full("marker>=" + DeltaConfig.HotSaveMaxMarkerMB + "MB");

            // 大项目阈值（index 档）：welds >= MarkerLiteMinAnnos(20000) 走轻档 compact。
            int lastDeltaCount = state.DeltaCount;
            // For example, 25000 welds selects the lite interval (10 by default), so a stored
            // DeltaCount of 10 returns "compact-due". With 1000 welds, the limit is HotSaveEvery
            // instead.
            int compactEvery = welds >= DeltaConfig.MarkerLiteMinAnnos ? DeltaConfig.HotSaveEveryLite : DeltaConfig.HotSaveEvery;
            if (lastDeltaCount >= compactEvery) return full("compact-due");

            // fingerprint 不一致：旧快照属于另一个文件 → 必须重置
            if (!string.Equals(state.BaseFingerprint, DeltaPlanner.Fingerprint(filePath), System.StringComparison.Ordinal)) return full("base-mismatch");

            // 各类型按 (page,id) 与基线比较（基于 UI 数据模型，非 Chrome）：
            var changedPages = new HashSet<int>();
            // Pages the session reports as dirty are marked changed regardless of any bucket
            // comparison. Non-positive page numbers are ignored.
            foreach (var dp in s.DirtyPageSet()) if (dp > 0) changedPages.Add(dp);
            var curB = BucketCanon(s.Annos);
            var curL = BucketCanonLines(s.Lines);
            // The union includes baseline pages so that a page whose welds or lines were all
            // deleted is still compared. For example, baseline page 5 against no current entries
            // counts as changed.
            var unionPages = new HashSet<int>(curB.Keys);
            foreach (var k in curL.Keys) unionPages.Add(k);
            foreach (var k in state.Annos.Keys) unionPages.Add(k);
            foreach (var k in state.Lines.Keys) unionPages.Add(k);

            foreach (var p in unionPages)
            {
                var a = curB.ContainsKey(p) ? curB[p] : new Dictionary<string, string>();
                var b = state.Annos.ContainsKey(p) ? state.Annos[p] : new Dictionary<string, string>();
                // Welds are compared first. When they differ, the page is already marked and the
                // line comparison is skipped.
                if (!SameBucketOnePage(a, b)) { changedPages.Add(p); continue; }
                var c = curL.ContainsKey(p) ? curL[p] : new Dictionary<string, string>();
                var e = state.Lines.ContainsKey(p) ? state.Lines[p] : new Dictionary<string, string>();
                if (!SameBucketOnePage(c, e)) changedPages.Add(p);
            }

            // 未写盘删除：随 delta 下发删除语句（保留原 kind）
            var removed = s.RemovedSinceSave();
            var removedList = new List<Dictionary<string, object>>();
            foreach (var m0 in removed)
            {
                // Copies page, id and kind from each removal record. BuildDeltaPayload later reads
                // all three keys and splits the records by kind.
                removedList.Add(new Dictionary<string, object> { { "page", m0["page"] }, { "id", m0["id"] }, { "kind", m0["kind"] } });
            }
            // 贴图页：会话记录的贴图变更页 ∪ 相对基线快照的 diff 页
            var stickerPages = new HashSet<int>(s.StickerChangedPages());
            try
            {
                // Any exception during the sticker diff is swallowed, leaving only the sticker
                // pages the session itself reported.
                foreach (var p in StickerDiffPages(BucketCanonStickers(s.Stickers), state.Stickers)) stickerPages.Add(p);
            }
            catch { }
            var stickerList = stickerPages.OrderBy(x => x).ToList();
            // When nothing at all changed, the result is still a full plan with reason
            // "no-page-change", not an empty or skipped save.
            if (changedPages.Count == 0 && removedList.Count == 0 && stickerPages.Count == 0)
                return full("no-page-change");

            // More than 100 changed pages forces a full save before the proportional check below.
            if (changedPages.Count > DeltaConfig.HotSaveMaxChangedPages)
                return full("changed-pages>" + DeltaConfig.HotSaveMaxChangedPages);
            int pageEst = Math.Max(Math.Max(1, s.PageCount), unionPages.Count);
            // The threshold is the larger of 6 and 60% of the estimated page count, truncated. For
            // 10 pages the threshold is 6, so 7 changed pages goes full; for 50 pages it is 30.
            // For 200 pages it would be 120, but the 100-page gate applies first.
            int dynThr = Math.Max(6, (int)(pageEst * 0.6));
            if (changedPages.Count > dynThr)
                return full("too-many-pages(" + changedPages.Count + "/" + pageEst + ")");

            plan.ChangedPages = changedPages;
            plan.StickerPages = stickerList;
            plan.Request = BuildDeltaPayload(s, changedPages, removedList, plan.StickerPages);
            plan.Eligible = true;
            // Pages are listed in ascending order for changed pages. Sticker pages are printed in
            // the order the HashSet enumerates them.
            plan.Debug = "changed=" + string.Join(",", changedPages.OrderBy(x=>x)) + " removed=" + removedList.Count + " stickers=" + string.Join(",", stickerPages);
            return plan;
        }

        /// <summary>
        /// Requires equal counts and every key of a found in b with an identical string. Together
        /// these imply the two buckets have identical key sets.
        /// </summary>
        static bool SameBucketOnePage(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
            {
                string x;
                if (!b.TryGetValue(kv.Key, out x) || x != kv.Value) return false;
            }
            return true;
        }

        /// <summary>
        /// A missing file or any exception returns "". Otherwise the result is the byte length plus
        /// the UTC last-write ticks, so rewriting the file with identical size and timestamp keeps
        /// the same fingerprint.
        /// </summary>
        public static string Fingerprint(string filePath)
        {
            try
            {
                var fi = new FileInfo(filePath);
                if (!fi.Exists) return "";
                return fi.Length.ToString() + "|" + fi.LastWriteTimeUtc.Ticks.ToString();
            }
            catch { return ""; }
        }

    }

    // ---- 增量保存状态（不读写任何额外文件）----

    public class DeltaState
    {
        /// <summary>
        /// Plan forces a full save once this count reaches the compaction interval it selected.
        /// </summary>
        public int DeltaCount; // 自上次全量保存以来累计的 delta 次数
        // --- 原生数据模型的增量基线 ---
        // 按「各页语义内容哈希」判脏：UI 无变化=各页哈希不变。
        // key 为 (page,id)，值为语义形状字段，不含 Img base64 全文。
        public Dictionary<int, Dictionary<string, string>> Annos = new Dictionary<int, Dictionary<string, string>>();
        public Dictionary<int, Dictionary<string, string>> Lines = new Dictionary<int, Dictionary<string, string>>(); // 与 Annos 同形，按 (page,id) 存线条序列化
        public Dictionary<int, Dictionary<string, string>> Stickers = new Dictionary<int, Dictionary<string, string>>(); // (page,id) → 几何|img长度|img签名
        public string BaseFingerprint = "";  // 快照对应的 PDF 文件指纹（不一致 → 基线无效必须 full）
    }

    /// <summary>
    /// 保存行为日志。默认落到 %APPDATA%\chen-pixiu-welding-annotation\logs，
    /// 按日写入 save-&lt;yyyyMMdd&gt;.log（每行一条 JSON），便于诊断 hot-save 问题。
    /// </summary>
    public static class SaveLog
    {
        /// <summary>
        /// The environment variable overrides the default folder under ApplicationData. The
        /// directory is created on every access; if creation fails, LastError is set but the path
        /// is still returned, and the write that follows will then fail.
        /// </summary>
        public static string LogDir
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("TALROLOR_UI_LOG_DIR");
                string d = string.IsNullOrEmpty(env)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "soltarex-welding-annotation", "logs")
                    : env;
                try { Directory.CreateDirectory(d); } catch (Exception e) { LastError = "mkdir: " + e.Message; }
                return d;
            }
        }

        /// <summary>
        /// A single static value shared by all writers. It is cleared only when the primary write
        /// succeeds; a successful fallback write keeps the primary error in it.
        /// </summary>
        public static string LastError = "";

        /// <summary>
        /// 追加一条 JSON 记录。返回实际写入路径；写入失败时返回 null 并记录 LastError。
        /// </summary>
        public static string Write(Dictionary<string, object> rec, string fallbackDir = null)
        {
            try
            {
                // Mutates the caller's dictionary, overwriting any existing "ts" and "app" keys.
                // The timestamp is local time.
                rec["ts"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                rec["app"] = "telsatro";
                string line = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(rec) + Environment.NewLine;
                string file = Path.Combine(LogDir, "save-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                // UTF8Encoding(false) writes no byte-order mark, so appended lines never insert a
                // BOM in the middle of the file.
                try { File.AppendAllText(file, line, new UTF8Encoding(false)); LastError = ""; return file; }
                catch (Exception e1)
                {
                    LastError = e1.GetType().Name + ": " + e1.Message;
                    // 主目录写失败时镜像到候补目录
                    if (!string.IsNullOrEmpty(fallbackDir))
                    {
                        try
                        {
                            // The fallback file uses the same daily name pattern. The fallback
                            // directory is not created first, so it must already exist.
                            string file2 = Path.Combine(fallbackDir, "save-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                            File.AppendAllText(file2, line, new UTF8Encoding(false));
                            return file2;
                        }
                        catch (Exception e2) { LastError = e1.GetType().Name + ": " + e1.Message + "；镜像: " + e2.GetType().Name + " " + e2.Message; }
                    }
                    // Null means the primary write failed and either no fallback directory was
                    // given or the fallback write also failed. LastError then describes why.
                    return null;
                }
            }
            catch (Exception e) { LastError = e.GetType().Name + ": " + e.Message; return null; }
        }
    }
}
