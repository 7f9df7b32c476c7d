/*
 * Loads weld annotations, drawn lines, shapes, stickers, parameter groups and settings from a PDF
 * into an AnnotationSession. LoadInto tries three sources in turn and stops at the first that
 * yields annotations: the Base64 JSON marker read through MarkerTail, the per-annotation data rows
 * printed by pdftools.exe, and finally the page annotations listed by IPdfAnnotClient. After a
 * load it can merge legacy parameter fields, prune out-of-range pages and record a page-geometry
 * fingerprint (SelfHeal), move annotations whose stored page boxes no longer match the current
 * ones (BindAutofix), and unseal business fields. The static markerTagCache, keyed by path, length
 * and write time, is shared by the marker readers. The split helpers cut the marker's annotations
 * array into per-page raw strings for paged loading through LoadMarkerPages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.IO;
using TorvoFen;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore
{
    /// <summary>PDF 烧录区读回 + 页面可见标志注释兜底。</summary>
    public static class AnnoLoader
    {
        /// <summary>
        /// DeserializeObject returns objects as Dictionary&lt;string, object&gt;, arrays as
        /// enumerable values and numbers as int, long, decimal or double, which is why the readers
        /// below cast to dictionaries and IEnumerable and StrId checks each numeric type. Raising
        /// MaxJsonLength to int.MaxValue keeps a large marker from being refused for its length.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// The default is an empty delegate, so every Log call works before a host assigns a sink.
        /// Hosts replace it to collect the diagnostic lines written throughout the load.
        /// </summary>
        public static Action<string> Log = delegate(string m) { };

        /// <summary>
        /// Parses the value's string form as a double. A null dictionary, a missing key, a null
        /// value or unparsable text all return def. For example {"size":"40"} gives 40, and
        /// {"size":"big"} with def 32 gives 32.
        /// </summary>
        private static double Num(Dictionary<string, object> d, string k, double def = 0)
        { if (d == null || !d.ContainsKey(k) || d[k] == null) return def; double o; return double.TryParse(Convert.ToString(d[k]), out o) ? o : def; }
        /// <summary>
        /// Returns def rather than null when anything is missing, so callers can test .Length or
        /// compare with "" without null checks.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k, string def = "") { return (d != null && d.ContainsKey(k) && d[k] != null) ? Convert.ToString(d[k]) : def; }
        // JSON 数值 id → 十进制规范串：整数型 double 不再以科学计数/小数形式写出
        private static string StrId(Dictionary<string, object> d, string k, string def = "")
        {
            // A missing key or null value returns def. Whole doubles below 1e15 print as plain
            // integers, so an id that arrives as a double matches the same id that arrives as a
            // long. For example 42.0 becomes "42", 1.5 becomes "1.5" through the round-trip
            // format, and 1e16 keeps its exponent form "1E+16".
            if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
            object v = d[k];
            if (v is long) return ((long)v).ToString(CultureInfo.InvariantCulture);
            if (v is int) return ((int)v).ToString(CultureInfo.InvariantCulture);
            if (v is decimal) return ((decimal)v).ToString(CultureInfo.InvariantCulture);
            if (v is double) { double dv = (double)v; if (Math.Abs(dv) < 1e15 && dv == Math.Floor(dv)) return ((long)dv).ToString(CultureInfo.InvariantCulture); return dv.ToString("R", CultureInfo.InvariantCulture); }
            return Convert.ToString(v);
        }

        /// <summary>装入 session。三级：marker → TALROLORData 兜底 → 逐页标志注释兜底。</summary>
        public static int LoadInto(AnnotationSession session, string pdfPath, int pageCount, IPdfAnnotClient annot, string kernelBinDir, PdfDocument doc = null, bool throttleKernel = false)
        {
            // One stopwatch times the whole load. Its elapsed value goes into each PerfTiming mark
            // and into the final log line.
            Stopwatch sw = Stopwatch.StartNew();
            // The session is emptied before any source is tried, so a failed or partial load never
            // mixes with data from the previous document. Scale starts at 1.6, a value
            // FromPdftools treats as "not yet taken from a record". FromAnnots replaces it with 1.
            session.Annos.Clear(); session.Lines.Clear(); session.Shapes.Clear(); session.Stickers.Clear();
            session.WeldParams.Clear(); session.ClearUndoRedo(); session.Scale = 1.6; session.LoadAdaptNote = "";
            int n = 0;
            Dictionary<string, object> meta = null;
            // The source chain runs only when the file exists. Otherwise n stays 0 and only the
            // StartNum check and the log line run.
            if (File.Exists(pdfPath))
            {
                // meta is kept after FromMarker because the legacy merge reads its weldParams and
                // BindAutofix reads its pageBindings.
                meta = ReadMarkerCached(pdfPath);               // markerTagCache 指纹 O(1)（v2.1.97）
                PerfTiming.Mark(String.Format("annoload-marker-read {0} ms={1}", (meta != null ? "ok" : "none"), sw.ElapsedMilliseconds));
                // FromMarker returns 0 when meta is null or has no "annotations" key. That 0 is
                // what opens the two fallbacks below.
                n = FromMarker(session, pdfPath, meta);
                PerfTiming.Mark(String.Format("annoload-marker-parse done={0} ms={1}", n, sw.ElapsedMilliseconds));
                // The legacy merge runs only after a successful marker load. The TALROLORData and
                // annotation paths never reach it.
                if (n > 0) TryMergeLegacyParams(session, pdfPath, kernelBinDir, meta);
                // If the length cannot be read, flen stays 0. That skips the footprint scan and
                // counts as a small file, so both fallbacks still run.
                long flen = 0; try { flen = new FileInfo(pdfPath).Length; } catch { }
                bool scanOk = false, objStmOrEnc = false;
                // The footprint scan runs only when the marker produced nothing, because a marker
                // hit already proves the file carries annotation data.
                if (n == 0 && flen > 0)
                {
                    // A throwing scan is treated as a positive result, which keeps the fallbacks
                    // enabled.
                    try { scanOk = ScanFootprint(pdfPath, out objStmOrEnc); }
                    catch { scanOk = true; }                    // 扫描异常视为可能有 → 回退旧行为
                    // Object streams or encryption can hide the plain-text TALROLOR bytes from the
                    // scan, so a negative scan is not trusted for such files and the TALROLORData pass
                    // still runs.
                    if (!scanOk && objStmOrEnc)
                    { scanOk = true; Log("annoload: 无 TALROLOR 明文字节但文件含 /ObjStm 或 /Encrypt → 强制走 TALROLORData 兜底（防第三方工具压缩后丢标注）"); }
                    // 33554432 bytes is 32 MiB. At or above this size, a negative scan without
                    // object streams or encryption is what turns the fallbacks off.
                    if (!scanOk && flen >= (33554432L)) Log("annoload: 大文件无 TALROLOR 标注痕迹（" + flen + "B）→ 跳过 TALROLORData/逐页注释兜底扫描");
                }
                // Both fallbacks need either a positive (or forced) scan or a file under 32 MiB.
                // For example, a 50 MiB file with no trace and no /ObjStm or /Encrypt skips both
                // and loads 0. A 10 MiB file runs them whatever the scan found.
                if (n == 0 && (scanOk || flen < 33554432L)) n = FromPdftools(session, pdfPath, kernelBinDir);    // 大文件且无痕迹跳过（说明里已警）
                // Scale is set to 1 because FromAnnots and BuildFromGroup write coordinates
                // directly in page units, with no zoom factor applied.
                if (n == 0 && (scanOk || flen < 33554432L)) { session.Scale = 1; n = FromAnnots(session, pdfPath, pageCount, annot); }
                if (n > 0)
                {
                    // SelfHeal runs only after something loaded. Its exceptions are logged so the
                    // loaded annotations stay in the session.
                    try { SelfHeal(session, pdfPath, pageCount, annot, doc, throttleKernel); }
                    catch (Exception ex) { Log("selfheal ex: " + ex.Message); }
                }
                // 第三方裁剪漂移自愈（docs/CROP-ADAPT-DESIGN.md，决议 #110）——绑定对拍不过的页适配坐标，就地不落盘
                if (n > 0 && meta != null && meta.ContainsKey("pageBindings") && annot != null)
                {
                    // BindAutofix needs the marker's pageBindings and a page-size source. It runs
                    // after SelfHeal, so annotations on pages beyond pageCount are already gone
                    // when coordinates are adapted.
                    try { BindAutofix(session, pdfPath, pageCount, annot, meta["pageBindings"], throttleKernel); }
                    catch (Exception ex) { Log("bind-autofix ex: " + ex.Message); }
                }
            }
            // StartNum is raised only when it is still at most 1 after loading, so a marker
            // setting above 1 is kept.
            if (n > 0 && session.Settings.StartNum <= 1)
            {
                int mx = 0;
                // Non-numeric Num values are skipped. For example, Nums "3", "12" and "A" give mx
                // 12 and StartNum 13.
                foreach (AppAnno a in session.Annos) { int v; if (int.TryParse(a.Num, out v) && v > mx) mx = v; }
                session.Settings.StartNum = mx + 1;
            }
            if (n > 0)
            {                                                   // 2.0.4 封签解封——业务字段从 %CPXSEAL_ 还原（文件无 key = 空，不抛错）
                // Unsealing runs only after a successful load. The number of restored fields is
                // logged when positive, and any exception is logged without failing the load.
                try
                { int u = AnnoSeal.UnsealSession(session, kernelBinDir);
                  if (u > 0) Log("annoload: 解封业务字段 " + u + " 个（2.0.4 封签文件）"); }
                catch (Exception ex) { Log("annoload unseal ex: " + ex.Message); }
            }
            // The suffix only tells whether a marker was read, not which fallback produced the
            // annotations.
            Log("annoload: 载入焊口 " + n + "，页 " + pageCount + "，耗时 " + sw.ElapsedMilliseconds + "ms" + (meta != null ? "（marker）" : "（无 marker→TALROLORData/注释兜底）"));
            PerfTiming.Mark(String.Format("annoload-loadinto-done n={0} ms={1}", n, sw.ElapsedMilliseconds));
            // The count covers weld annotations only. Stickers, lines, shapes and parameter groups
            // added along the way are not included.
            return n;
        }

        // ===== v2.1.97：marker 标记位置指纹缓存 =====
        // 背景：重开同一 PDF 时，重复从文件末尾往前扫描寻找 marker 标签代价高。缓存以
        // `path+length+mtime` 作 key，仅缓存标签起点偏移量，以后命中时直接从该偏移读取并解析。
        // 文件被第三方工具改写或删除时 key 变化自然失效。
        private static readonly object markerTagGate = new object();
        /// <summary>
        /// Maps a file stamp key to the tag offset returned by MarkerTail.LastTagPosition. The key
        /// is case-insensitive because it starts with the path. All access goes through
        /// markerTagGate.
        /// </summary>
        private static readonly Dictionary<string, long> markerTagCache =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Builds the key as path, length and UTC write ticks joined by "|", for example
        /// "a.pdf|1048576|638000000000000000". Rewriting the file changes length or ticks, so a
        /// stale offset is no longer found. If FileInfo throws, the bare path is the key.
        /// </summary>
        private static string MarkerStampKey(string path)
        {
            try { FileInfo fi = new FileInfo(path); return path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks; }
            catch { return path; }
        }
        /// <summary>
        /// The lookup and the insert take the lock separately, and the tail scan runs outside it.
        /// Two threads missing at once may both scan, and the last write wins.
        /// </summary>
        private static long CachedTagPosition(string path)
        {
            string key = MarkerStampKey(path);
            lock (markerTagGate) { long hit; if (markerTagCache.TryGetValue(key, out hit)) return hit; }
            // Whatever LastTagPosition returns is cached, including a negative "no tag" result, so
            // a file without a marker is not rescanned until its stamp changes.
            long pos = MarkerTail.LastTagPosition(path);
            // Once more than 64 entries exist, the whole cache is cleared before the insert
            // instead of evicting single entries, which keeps it bounded.
            lock (markerTagGate) { if (markerTagCache.Count > 64) markerTagCache.Clear(); markerTagCache[key] = pos; }
            return pos;
        }
        /// <summary>读 marker，使用位置指纹缓存加速。</summary>
        public static Dictionary<string, object> ReadMarkerCached(string path)
        {
            // Any failure, in the lookup or in MarkerTail.ReadAt, returns null, which LoadInto
            // treats as "no marker".
            try { long pos = CachedTagPosition(path); return MarkerTail.ReadAt(path, pos); }
            catch { return null; }
        }
        /// <summary>只读取并 Base64 解码 <c>%SoltaRexAnnotationData:</c> 后的原始文本，限定最大 64 MB；
        /// 使用位置指纹缓存避免重复全文件扫描，文件丢失/改动/解码失败 → 返回 null。</summary>
        public static string ReadRawMarkerText(string path)
        {
            try
            {
                // A negative cached position means no tag was found, so nothing is read.
                long tagPos = CachedTagPosition(path);
                if (tagPos < 0) return null;
                // Latin-1 maps each byte to one char, so the Base64 text comes through unchanged
                // and string offsets equal byte offsets from mStart.
                Encoding latin = Encoding.GetEncoding("latin1");
                string b64 = null;
                // The share flags let the file stay open for writing or deletion by others while
                // this read runs.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // 起点 = tag 起点 + ASCII 标签串长度
                    long mStart = tagPos + "%SoltaRexAnnotationData:".Length;
                    // The slice runs from just after the tag to the end of the file, capped at
                    // 67108864 bytes. It is empty or negative when the tag ends the file, which
                    // returns null.
                    long want = Math.Min(67108864L, (long)fs.Length - mStart); // 最大 64 MB（保险范围）
                    if (want <= 0) return null;
                    byte[] rawSlice = new byte[want];
                    fs.Seek(mStart, SeekOrigin.Begin);
                    // Read may return fewer bytes than asked for, so it loops until the slice is
                    // full or the stream ends.
                    int slen0 = 0; while (slen0 < want) { int rm = fs.Read(rawSlice, slen0, (int)(want - slen0)); if (rm <= 0) break; slen0 += rm; }
                    string slice = latin.GetString(rawSlice, 0, slen0);
                    // The Base64 payload ends at the first '%'. When no '%' follows (-1) or the
                    // tag is directly followed by '%' (0), there is no payload and null is
                    // returned.
                    int bend = slice.IndexOf('%');
                    if (bend <= 0) return null;
                    b64 = slice.Substring(0, bend);
                }
                if (String.IsNullOrEmpty(b64)) return null;
                // Invalid Base64 throws here and is caught below as null. The decoded bytes are
                // read as UTF-8 JSON text.
                byte[] outBytes = Convert.FromBase64String(b64);
                return Encoding.UTF8.GetString(outBytes);
            }
            catch { return null; }
        }
        // ===== v2.1.98 marker 顶级键数组切分 =====
        // 按当前层 [ ] { } 深度配对，不解析 JSON 即可切出每条成员的原始子串。
        private static int FindTopLevelArray(string s, string key)
        {
            try
            {
                // depth counts brackets and braces outside strings, so depth 1 means directly
                // inside the root object and nested keys of the same name never match. For
                // example, in {"a":{"annotations":[]},"annotations":[1]} only the second key
                // matches, and the index of its '[' is returned.
                int depth = 0; int i = 0; int n = s.Length;
                while (i < n)
                {
                    char c = s[i];
                    if (c == '"')
                    {
                        int j = i + 1;
                        // A backslash skips the escaped char, so \" does not end the string. A
                        // string that never closes makes the text unusable and returns -1.
                        while (j < n) { if (s[j] == '\\') { j += 2; continue; } if (s[j] == '"') break; j++; }
                        if (j >= n) return -1;
                        // Only a string whose length and chars equal key exactly counts as a key.
                        // A following ':' and '[' are required, so a string value equal to the key
                        // is passed over.
                        if (depth == 1 && j - i - 1 == key.Length && String.CompareOrdinal(s, i + 1, key, 0, key.Length) == 0)
                        {
                            int p = j + 1;
                            while (p < n && (s[p] == ' ' || s[p] == '\t' || s[p] == '\r' || s[p] == '\n')) p++;
                            if (p < n && s[p] == ':')
                            {
                                p++;
                                while (p < n && (s[p] == ' ' || s[p] == '\t' || s[p] == '\r' || s[p] == '\n')) p++;
                                if (p < n && s[p] == '[') return p;
                            }
                        }
                        // i lands on the closing quote and the i++ below moves past it, so quoted
                        // brackets never change depth.
                        i = j;
                    }
                    else if (c == '{' || c == '[') depth++;
                    else if (c == '}' || c == ']') depth--;
                    i++;
                }
                return -1;
            }
            catch { return -1; }
        }
        /// <summary>自 openIdx（'['）起配对匹配的 ']' 下标（尊重 JSON 字符串转义），失败 -1。</summary>
        private static int MatchBracket(string s, int openIdx)
        {
            try
            {
                // Braces and brackets share one counter, and the first index where it returns to 0
                // is the match. For example, in [1,{"x":"]"},2] the quoted ']' is ignored and the
                // final ']' is returned. Running off the end returns -1.
                int d = 0; bool inStr = false; bool esc = false;
                for (int i = openIdx; i < s.Length; i++)
                {
                    char c = s[i];
                    if (inStr)
                    {
                        if (esc) esc = false;
                        else if (c == '\\') esc = true;
                        else if (c == '"') inStr = false;
                    }
                    else if (c == '"') inStr = true;
                    else if (c == '[' || c == '{') d++;
                    else if (c == ']' || c == '}')
                    {
                        d--;
                        if (d == 0) return i;
                    }
                }
                return -1;
            }
            catch { return -1; }
        }
        /// <summary>数组开闭括号之间的顶级逗号切片（原始子串，保留原文缩进/转义 —— 零改写）。</summary>
        private static List<string> SplitTopLevelItems(string s, int openIdx, int closeIdx)
        {
            List<string> outList = new List<string>();
            try
            {
                // tok is the start index of the current item, or -1 between items. d tracks
                // nesting inside the array, so commas inside nested objects or strings never split
                // an item.
                int d = 0; bool inStr = false; bool esc = false; int tok = -1;
                for (int i = openIdx + 1; i < closeIdx; i++)
                {
                    char c = s[i];
                    if (inStr)
                    {
                        if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false;
                    }
                    else if (c == '"') { inStr = true; if (tok < 0) tok = i; }
                    else if (c == '[' || c == '{') { if (tok < 0) tok = i; d++; }
                    else if (c == ']' || c == '}') { if (tok < 0) tok = i; d--; if (d < 0) break; }
                    else if (d == 0 && c == ',')
                    {
                        // Each item is cut at a top-level comma and trimmed. Empty pieces, such as
                        // the space after a trailing comma, are dropped. For example, [ {"a":1},
                        // {"b":[2,3]} ] gives two items.
                        if (tok >= 0) { string it = s.Substring(tok, i - tok).Trim(); if (it.Length > 0) outList.Add(it); tok = -1; }
                    }
                    else if (tok < 0 && c != ' ' && c != '\t' && c != '\r' && c != '\n') tok = i;
                }
                // The last item has no trailing comma, so it ends at closeIdx.
                if (tok >= 0) { string it = s.Substring(tok, closeIdx - tok).Trim(); if (it.Length > 0) outList.Add(it); }
            }
            catch { }
            return outList;
        }
        /// <summary>读原始子串中的 page，失败返 -1。</summary>
        private static int PageOfRawItem(string raw)
        {
            try
            {
                // The fast path takes the first "page": digits match anywhere in the raw text and
                // accepts only values of 1 or more. This avoids parsing most items.
                Match mm = Regex.Match(raw, "\"page\"\\s*:\\s*(\\d+)");
                if (mm.Success) { int p; if (int.TryParse(mm.Groups[1].Value, out p) && p >= 1) return p; }
                // The slow path parses the whole item. A non-object item or a missing page gives
                // -1 through the cast failure or the Num default.
                Dictionary<string, object> o = (Dictionary<string, object>)json.DeserializeObject(raw);
                return (int)Num(o, "page", -1);
            }
            catch { return -1; }
        }
        /// <summary>切分结果：meta（annotations/stickers 已剔除为空）+ 每页原始子串列表。Ok 才生效。</summary>
        public sealed class MarkerSplit
        {
            /// <summary>
            /// Parsed root object with its annotations and stickers arrays replaced by empty
            /// arrays. The shared sections (scale, weldParams, lines, shapes, settings) remain.
            /// </summary>
            public Dictionary<string, object> Meta;
            /// <summary>
            /// Raw annotation substrings, exactly as they appear in the marker text, grouped by
            /// their page number.
            /// </summary>
            public Dictionary<int, List<string>> ItemsByPage = new Dictionary<int, List<string>>();
            /// <summary>
            /// Counts every split item, including those without a detectable page, so TotalItems
            /// minus the sum of page list sizes tells how many are in no list.
            /// </summary>
            public int TotalItems;
            /// <summary>
            /// Ok stays false on every failure path. The split should be used only when Ok is true.
            /// </summary>
            public bool Ok;
        }
        /// <summary>把一层 marker JSON 的 annotations 数组切成每页原始子串。</summary>
        public static MarkerSplit SplitMarkerPages(string rawText)
        {
            // The result starts with Ok false, so each early return below reports failure.
            MarkerSplit ms = new MarkerSplit();
            try
            {
                if (String.IsNullOrEmpty(rawText)) return ms;
                int aOpen = FindTopLevelArray(rawText, "annotations");
                // Without a root annotations array, the whole text is parsed as meta. Ok is set
                // when it is an object, and ItemsByPage stays empty.
                if (aOpen < 0)
                {
                    ms.Meta = (Dictionary<string, object>)json.DeserializeObject(rawText);
                    ms.Ok = (ms.Meta != null);
                    return ms;
                }
                int aClose = MatchBracket(rawText, aOpen);
                if (aClose < 0) return ms;
                // The annotations array is cut out and replaced by "[]", so parsing meta costs
                // only the shared sections. For example
                // {"scale":1.6,"annotations":[...],"lines":[]} becomes
                // {"scale":1.6,"annotations":[],"lines":[]}.
                string metaJson = rawText.Substring(0, aOpen) + "[]" + rawText.Substring(aClose + 1);
                // stickers is searched in the already shortened metaJson, so sOpen and sClose are
                // valid offsets into that string. If no closing bracket is found, metaJson keeps
                // the stickers array.
                int sOpen = FindTopLevelArray(metaJson, "stickers");
                if (sOpen >= 0)
                {
                    int sClose = MatchBracket(metaJson, sOpen);
                    if (sClose >= 0) metaJson = metaJson.Substring(0, sOpen) + "[]" + metaJson.Substring(sClose + 1);
                }
                ms.Meta = (Dictionary<string, object>)json.DeserializeObject(metaJson);
                if (ms.Meta == null) return ms;
                // The items are cut from rawText, not metaJson, because aOpen and aClose index the
                // original text.
                List<string> raws = SplitTopLevelItems(rawText, aOpen, aClose);
                ms.TotalItems = raws.Count;
                int undetected = 0;
                foreach (string raw in raws)
                {
                    int pg = PageOfRawItem(raw);
                    // An item without a readable page goes into no list. It is only counted and
                    // logged, so loading it is left to the caller.
                    if (pg < 1) { undetected++; continue; }
                    List<string> li;
                    if (!ms.ItemsByPage.TryGetValue(pg, out li)) { li = new List<string>(); ms.ItemsByPage[pg] = li; }
                    li.Add(raw);
                }
                if (undetected > 0) Log("lazyopen: marker 切分 " + undetected + " 条页号未识别（按需页外，收尾全量装载兜底）");
                ms.Ok = true;
                return ms;
            }
            catch { return ms; }
        }
        /// <summary>把 meta 共享大数组（weldParams/lines/shapes/settings）灌入会话 + 按当前页批量装 annos。</summary>
        public static int LoadMarkerPages(AnnotationSession session, Dictionary<string, object> meta, List<string> rawItems)
        {
            try
            {
                // A null argument or an empty item list returns 0 before ApplyMetaCore, so the
                // meta sections are not applied to the session in that case.
                if (session == null || meta == null || rawItems == null || rawItems.Count == 0) return 0;
                // The returned index maps the marker's parameter group ids to groups. AnnoFromItem
                // uses it to overwrite each annotation's five fields.
                Dictionary<string, WeldParam> index = ApplyMetaCore(session, meta);
                int n = 0;
                foreach (string raw in rawItems)
                {
                    Dictionary<string, object> d = null;
                    // A malformed or non-object item leaves d null and is skipped, so one bad item
                    // does not stop the batch.
                    try { d = (Dictionary<string, object>)json.DeserializeObject(raw); } catch { }
                    if (d == null) continue;
                    AppAnno a = AnnoFromItem(session, d, index);
                    if (a != null) { session.Annos.Add(a); n++; }
                }
                return n;
            }
            catch { return 0; }
        }
        /// <summary>scale/weldParams/lines/shapes/settings 段灌入会话，返回参数组索引。</summary>
        private static Dictionary<string, WeldParam> ApplyMetaCore(AnnotationSession session, Dictionary<string, object> meta)
        {
            // A zero, negative, missing or unparsable scale becomes 1, so later divisions by Scale
            // never divide by zero.
            double s = Num(meta, "scale", 1); if (s <= 0) s = 1; session.Scale = s;
            Dictionary<string, WeldParam> index = new Dictionary<string, WeldParam>();
            if (meta.ContainsKey("weldParams"))
            {
                System.Collections.IEnumerable arr = meta["weldParams"] as System.Collections.IEnumerable;
                if (arr != null) foreach (object o in arr)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null) continue;
                    WeldParam p = new WeldParam { Id = StrId(d, "id"), LineNumber = Str(d, "lineNumber"), Spec = Str(d, "spec"), Material = Str(d, "material"), Thickness = Str(d, "thickness"), Remark = Str(d, "remark") };
                    // Groups without an id are dropped. Groups with the same id are all appended
                    // to the list, but the index keeps the last one.
                    if (p.Id.Length > 0) { session.WeldParams.Add(p); index[p.Id] = p; }
                }
            }
            if (meta.ContainsKey("lines"))
            {
                System.Collections.IEnumerable arr = meta["lines"] as System.Collections.IEnumerable;
                if (arr != null) foreach (object o in arr)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null) continue;
                    // Defaults apply when a field is missing: width 3, opacity 1, color #E60000
                    // and coordinates 0.
                    session.Lines.Add(new TalrolorLine { Id = StrId(d, "id"), Page = (int)Num(d, "page"), X1 = Num(d, "x1"), Y1 = Num(d, "y1"), X2 = Num(d, "x2"), Y2 = Num(d, "y2"), Width = Num(d, "width", 3), Opacity = Num(d, "opacity", 1), Color = Str(d, "color", "#E60000") });
                }
            }
            if (meta.ContainsKey("shapes"))
            {
                System.Collections.IEnumerable arr = meta["shapes"] as System.Collections.IEnumerable;
                if (arr != null) foreach (object o in arr)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null) continue;
                    List<double[]> pts = new List<double[]>();
                    System.Collections.IEnumerable pa = d.ContainsKey("points") ? d["points"] as System.Collections.IEnumerable : null;
                    // Each point must be a nested array with at least two numbers. Extra numbers
                    // are ignored, and shorter entries are skipped.
                    if (pa != null) foreach (object po in pa)
                    {
                        System.Collections.IEnumerable pp = po as System.Collections.IEnumerable; if (pp == null) continue;
                        List<double> xy = new List<double>(); foreach (object v in pp) xy.Add(Convert.ToDouble(v)); if (xy.Count >= 2) pts.Add(new double[] { xy[0], xy[1] });
                    }
                    session.Shapes.Add(new TalrolorShape { Id = StrId(d, "id"), Page = (int)Num(d, "page"), Type = Str(d, "type", "rect"), Points = pts, Text = Str(d, "text"), Width = Num(d, "width", 3), Opacity = Num(d, "opacity", 1), Color = Str(d, "color", "#E60000") });
                }
            }
            if (meta.ContainsKey("settings"))
            {
                Dictionary<string, object> o = meta["settings"] as Dictionary<string, object>;
                if (o != null)
                {
                    // startNum is clamped to at least 1. A missing startNum inside settings resets
                    // it to 1.
                    session.Settings.StartNum = (int)Num(o, "startNum", 1); if (session.Settings.StartNum < 1) session.Settings.StartNum = 1;
                    session.Settings.Prefix = Str(o, "prefix"); session.Settings.Suffix = Str(o, "suffix");
                    session.Settings.LineNumber = Str(o, "lineNumber"); session.Settings.Spec = Str(o, "spec"); session.Settings.Material = Str(o, "material");
                    session.Settings.Thickness = Str(o, "thickness"); session.Settings.Remark = Str(o, "remark");
                    // An empty borderStyle or leaderStyle keeps the session's current value
                    // instead of clearing it.
                    string bs = Str(o, "borderStyle"); if (bs.Length > 0) session.Settings.BorderStyle = bs;
                    string ls = Str(o, "leaderStyle"); if (ls.Length > 0) session.Settings.LeaderStyle = ls;
                    // The numeric and color defaults are replaced only when their key is present.
                    // The default in each Num call matters only when the stored text is
                    // unparsable.
                    if (o.ContainsKey("defaultSize")) session.Settings.DefaultSize = Num(o, "defaultSize", 32);
                    if (o.ContainsKey("defaultLineWidth")) session.Settings.DefaultLineWidth = Num(o, "defaultLineWidth", 2);
                    if (o.ContainsKey("defaultFontSize")) session.Settings.DefaultFontSize = Num(o, "defaultFontSize", 0);
                    if (o.ContainsKey("annoColor")) session.Settings.AnnoColor = Str(o, "annoColor", "#E60000");
                    // Only a JSON boolean true turns random color on. A string such as "true"
                    // gives false.
                    if (o.ContainsKey("randomColor")) session.Settings.RandomColor = (o["randomColor"] is bool) && (bool)o["randomColor"];
                    // An empty defaultParamId becomes null rather than "".
                    if (o.ContainsKey("defaultParamId")) { string dp = Str(o, "defaultParamId"); session.DefaultParamId = string.IsNullOrEmpty(dp) ? null : dp; }
                }
            }
            return index;
        }
        private static AppAnno AnnoFromItem(AnnotationSession session, Dictionary<string, object> d, Dictionary<string, WeldParam> index)
        {
            // Missing fields take defaults: border "circle", size 32, line width 2, font size 0
            // and color #E60000. hasLeader and external count only when they are JSON booleans.
            AppAnno a = new AppAnno
            {
                Id = StrId(d, "id"), UniqueCode = Str(d, "uniqueCode"), Page = (int)Num(d, "page"), Num = Str(d, "num"), Prefix = Str(d, "prefix"), Suffix = Str(d, "suffix"),
                BorderStyle = Str(d, "borderStyle", "circle"), HasLeader = (d.ContainsKey("hasLeader") && d["hasLeader"] is bool) ? (bool)d["hasLeader"] : false, LeaderX = Num(d, "leaderX"), LeaderY = Num(d, "leaderY"), BubbleX = Num(d, "bubbleX"), BubbleY = Num(d, "bubbleY"),
                Size = Num(d, "size", 32), LineWidth = Num(d, "lineWidth", 2), FontSize = Num(d, "fontSize", 0), Color = Str(d, "color", "#E60000"), TextColor = Str(d, "textColor"),
                LineNumber = Str(d, "lineNumber"), Spec = Str(d, "spec"), Material = Str(d, "material"), Thickness = Str(d, "thickness"), Remark = Str(d, "remark"),
                External = (d.ContainsKey("external") && d["external"] is bool) ? (bool)d["external"] : false
            };
            {
                // 绑定解析：
                //   - 5 字段全 "" 且无 paramId → ParamId 留空，待填写；
                //   - 无 paramId 但任一字段非空（含 remark-only）→ tuple→intern，
                //     已有同组则复用，否则新建参数组；
                //   - paramId 命中 marker 内的组 → 字段以组为准。
                string pid = Str(d, "paramId");

                // allEmpty covers four fields. Combined with hasRemark, the condition below fires
                // when any of the five fields is non-empty.
                bool allEmpty = (Str(d, "lineNumber") == "" && Str(d, "spec") == "" && Str(d, "material") == "" && Str(d, "thickness") == "");
                bool hasRemark = (Str(d, "remark") != "");
                if (pid == "")
                {
                    // v2.1.5 TRD §10.2.2 第 9 条：tuple intern 必须经 TupleKey 全等匹配
                    if ((allEmpty && !hasRemark) == false)
                    {
                        // A null TupleKey leaves pid empty, so the annotation stays unbound.
                        string key = WeldParamLib.TupleKey(new Dictionary<string, string> { { "lineNumber", Str(d, "lineNumber") }, { "spec", Str(d, "spec") }, { "material", Str(d, "material") }, { "thickness", Str(d, "thickness") }, { "remark", Str(d, "remark") } });
                        if (key != null)
                        {
                            // The match searches session.WeldParams, which includes groups created
                            // by earlier items in the same load. For example, two items with the
                            // same line number and spec but no paramId share one new group instead
                            // of creating two.
                            WeldParam m = WeldParamLib.MatchByTuple(session.WeldParams, new Dictionary<string, string> { { "lineNumber", Str(d, "lineNumber") }, { "spec", Str(d, "spec") }, { "material", Str(d, "material") }, { "thickness", Str(d, "thickness") }, { "remark", Str(d, "remark") } });
                            if (m != null) pid = m.Id;
                            else
                            {
                                // The new group takes the next id from WeldParamLib.NextParamId
                                // over the current list and its fields are copied from the item.
                                // It is added to the session but not to index.
                                WeldParam np = new WeldParam { Id = WeldParamLib.NextParamId(session.WeldParams), LineNumber = Str(d, "lineNumber"), Spec = Str(d, "spec"), Material = Str(d, "material"), Thickness = Str(d, "thickness"), Remark = Str(d, "remark") };
                                session.WeldParams.Add(np); pid = np.Id;
                            }
                        }
                    }
                }
                // An empty pid becomes null, meaning "no group yet".
                a.ParamId = (pid.Length > 0) ? pid : null;
                if (!String.IsNullOrEmpty(a.ParamId))
                {
                    WeldParam g;
                    // When the id names a group from the marker's weldParams, the group's five
                    // fields replace the item's own, with null group fields read as "". Ids of
                    // interned or unknown groups leave the item's fields as they are.
                    if (index.TryGetValue(a.ParamId, out g))
                    {
                        a.LineNumber = g.LineNumber ?? ""; a.Spec = g.Spec ?? ""; a.Material = g.Material ?? "";
                        a.Thickness = g.Thickness ?? ""; a.Remark = g.Remark ?? "";
                    }
                }
            }
            // Items without a page of at least 1, without an id or with a size of at most 0 are
            // rejected. Any group interned above for such an item stays in the session.
            return (a.Page >= 1 && a.Id.Length > 0 && a.Size > 0) ? a : null;
        }
        /// <summary>
        /// Applies the same scale, weldParams, lines, shapes and settings steps as ApplyMetaCore,
        /// then loads annotations and stickers from the full meta object. The return value counts
        /// annotations only.
        /// </summary>
        private static int FromMarker(AnnotationSession session, string pdfPath, Dictionary<string, object> meta)
        {
            // Without an annotations key nothing is applied, so the fallbacks later in LoadInto
            // start from the cleared session.
            if (meta == null || !meta.ContainsKey("annotations")) return 0;
            double s = Num(meta, "scale", 1); if (s <= 0) s = 1; session.Scale = s;
            Dictionary<string, WeldParam> index = new Dictionary<string, WeldParam>();
            if (meta.ContainsKey("weldParams"))
            {
                System.Collections.IEnumerable arr = meta["weldParams"] as System.Collections.IEnumerable;
                if (arr != null) foreach (object o in arr)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null) continue;
                    WeldParam p = new WeldParam { Id = StrId(d, "id"), LineNumber = Str(d, "lineNumber"), Spec = Str(d, "spec"), Material = Str(d, "material"), Thickness = Str(d, "thickness"), Remark = Str(d, "remark") };
                    if (p.Id.Length > 0) { session.WeldParams.Add(p); index[p.Id] = p; }
                }
            }
            if (meta.ContainsKey("lines"))
            {
                System.Collections.IEnumerable arr = meta["lines"] as System.Collections.IEnumerable;
                if (arr != null) foreach (object o in arr)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null) continue;
                    session.Lines.Add(new TalrolorLine { Id = StrId(d, "id"), Page = (int)Num(d, "page"), X1 = Num(d, "x1"), Y1 = Num(d, "y1"), X2 = Num(d, "x2"), Y2 = Num(d, "y2"), Width = Num(d, "width", 3), Opacity = Num(d, "opacity", 1), Color = Str(d, "color", "#E60000") });
                }
            }
            if (meta.ContainsKey("shapes"))
            {
                System.Collections.IEnumerable arr = meta["shapes"] as System.Collections.IEnumerable;
                if (arr != null) foreach (object o in arr)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null) continue;
                    List<double[]> pts = new List<double[]>();
                    System.Collections.IEnumerable pa = d.ContainsKey("points") ? d["points"] as System.Collections.IEnumerable : null;
                    if (pa != null) foreach (object po in pa) { System.Collections.IEnumerable pp = po as System.Collections.IEnumerable; if (pp == null) continue; List<double> xy = new List<double>(); foreach (object v in pp) xy.Add(Convert.ToDouble(v)); if (xy.Count >= 2) pts.Add(new double[] { xy[0], xy[1] }); }
                    session.Shapes.Add(new TalrolorShape { Id = StrId(d, "id"), Page = (int)Num(d, "page"), Type = Str(d, "type", "rect"), Points = pts, Text = Str(d, "text"), Width = Num(d, "width", 3), Opacity = Num(d, "opacity", 1), Color = Str(d, "color", "#E60000") });
                }
            }
            if (meta.ContainsKey("settings"))
            {
                Dictionary<string, object> o = meta["settings"] as Dictionary<string, object>;
                if (o != null)
                {
                    session.Settings.StartNum = (int)Num(o, "startNum", 1); if (session.Settings.StartNum < 1) session.Settings.StartNum = 1;
                    session.Settings.Prefix = Str(o, "prefix"); session.Settings.Suffix = Str(o, "suffix");
                    session.Settings.LineNumber = Str(o, "lineNumber"); session.Settings.Spec = Str(o, "spec"); session.Settings.Material = Str(o, "material");
                    session.Settings.Thickness = Str(o, "thickness"); session.Settings.Remark = Str(o, "remark");
                    string bs = Str(o, "borderStyle"); if (bs.Length > 0) session.Settings.BorderStyle = bs;
                    string ls = Str(o, "leaderStyle"); if (ls.Length > 0) session.Settings.LeaderStyle = ls;
                    if (o.ContainsKey("defaultSize")) session.Settings.DefaultSize = Num(o, "defaultSize", 32);
                    if (o.ContainsKey("defaultLineWidth")) session.Settings.DefaultLineWidth = Num(o, "defaultLineWidth", 2);
                    if (o.ContainsKey("defaultFontSize")) session.Settings.DefaultFontSize = Num(o, "defaultFontSize", 0);
                    if (o.ContainsKey("annoColor")) session.Settings.AnnoColor = Str(o, "annoColor", "#E60000");
                    if (o.ContainsKey("randomColor")) session.Settings.RandomColor = (o["randomColor"] is bool) && (bool)o["randomColor"];
                    if (o.ContainsKey("defaultParamId")) { string dp = Str(o, "defaultParamId"); session.DefaultParamId = string.IsNullOrEmpty(dp) ? null : dp; }
                }
            }
            int n = 0;
            // A non-enumerable annotations value gives n = 0 even though the shared sections were
            // applied.
            System.Collections.IEnumerable arrA = meta["annotations"] as System.Collections.IEnumerable;
            if (arrA != null) foreach (object o in arrA)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null) continue;
                AppAnno a = AnnoFromItem(session, d, index);
                if (a != null) { session.Annos.Add(a); n++; }
            }
            if (meta.ContainsKey("stickers"))
            {
                // Stored sticker geometry is divided by the session scale. For example, x 160 with
                // scale 1.6 becomes 100.
                double s2 = session.Scale > 0 ? session.Scale : 1;
                System.Collections.IEnumerable arrS2 = meta["stickers"] as System.Collections.IEnumerable;
                int stkTotal = 0, stkNoImg = 0, stkBadImg = 0, stkFixed = 0;   // 诊断计数
                if (arrS2 != null) foreach (object o in arrS2)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null) continue;
                    string stkId = StrId(d, "id");
                    int stkPage = (int)Num(d, "page");
                    // Stickers need an id, a page of at least 1 and a positive width and height.
                    // Anything else is skipped without being counted.
                    if (stkId.Length == 0 || stkPage < 1) continue;
                    double w = Num(d, "w"), h = Num(d, "h"); if (w <= 0 || h <= 0) continue;
                    string rawImg = Str(d, "img");
                    // Normalization runs before the orientation step. An unrecognized image
                    // becomes null here.
                    string img = NormalizeStickerImg(rawImg);
                    // v2.2.4：EXIF 方向烧入——旧贴图统一转正（见 StickerExif）
                    string imgFixed = StickerExif.NormalizeJpegDataUrlToPng(img);
                    // A changed string means the image was re-encoded. The page is marked through
                    // MarkStickerPage so the session knows it changed.
                    if (imgFixed != img)
                    {
                        img = imgFixed;
                        stkFixed++;
                        session.MarkStickerPage(stkPage);
                    }
                    // A null image is counted as bad when the marker had image text and as missing
                    // when it had none. In both cases the sticker is still added, keeping its
                    // position.
                    if (img == null && !String.IsNullOrEmpty(rawImg)) stkBadImg++;
                    else if (img == null) stkNoImg++;
                    session.Stickers.Add(new Sticker { Id = stkId, Page = stkPage, X = Num(d, "x") / s2, Y = Num(d, "y") / s2, W = w / s2, H = h / s2, Img = img });
                    stkTotal++;
                }
                if (stkTotal > 0) Log("stkfix: 从 marker 恢复贴图 " + stkTotal + " 张（有图 " + (stkTotal - stkNoImg - stkBadImg) + "，无图旧文件 " + stkNoImg + "，图片异常 " + stkBadImg + (stkFixed > 0 ? "，EXIF 转正 " + stkFixed : "") + "）");
                // 旧文件 marker 里没有图字节 → 从 PDF 内每张图章的 AP 流（CPXSTK）按 Id 救回原图。
                // 只补回 img 为空的；新文件（有 img）全程不碰文件 IO。
                if (stkNoImg > 0)
                {
                    try
                    {
                        // Recovery reads the PDF only when at least one sticker had no image text.
                        // Results are matched to stickers by Id.
                        Dictionary<string, string> rec = StickerApRecovery.RecoverFromPdf(pdfPath);
                        int got = 0;
                        // Only stickers still without an image and with a non-empty Id are filled,
                        // so images taken from the marker are never replaced.
                        if (rec.Count > 0) foreach (Sticker st in session.Stickers) { if (st != null && st.Img == null && !String.IsNullOrEmpty(st.Id)) { string im; if (rec.TryGetValue(st.Id, out im)) { st.Img = im; got++; } } }
                        if (got > 0) Log("stkfix: 旧文件 AP 流救援贴图 " + got + "/" + stkNoImg + " 张（PDF 内 CPXSTK 图章 " + rec.Count + " 个，原图像素无损）");
                        else Log("stkfix: 旧文件贴图 " + stkNoImg + " 张无 img，PDF 内可提取 CPXSTK 图章 " + rec.Count + " 个 → 仅恢复位置（占位）");
                    }
                    catch (Exception ex) { Log("stkfix AP recover ex: " + ex.Message); }
                }
            }
            return n;
        }
        /// <summary>贴图载入归一化：只接受 image/* dataURL；
        /// 裸 Base64 补前缀；其余一律返回 null（=贴图隐形，不崩）。</summary>
        private static string NormalizeStickerImg(string img)
        {
            // Existing data URLs pass through unchanged, even with surrounding whitespace, because
            // the prefix test runs before Trim.
            if (String.IsNullOrEmpty(img)) return null;
            if (img.StartsWith("data:image/", StringComparison.Ordinal)) return img;
            string b = img.Trim();
            // Trimmed strings shorter than 16 chars return null.
            if (b.Length < 16) return null;
            // Each recognized leading Base64 prefix selects the png, jpeg, gif, bmp or webp media
            // type for the added data-URL header. Text with no recognized prefix gives null.
            if (b.StartsWith("iVBOR", StringComparison.Ordinal)) return "data:image/png;base64," + b;
            if (b.StartsWith("/9j/", StringComparison.Ordinal)) return "data:image/jpeg;base64," + b;
            if (b.StartsWith("R0lGOD", StringComparison.Ordinal)) return "data:image/gif;base64," + b;
            if (b.StartsWith("Qk", StringComparison.Ordinal)) return "data:image/bmp;base64," + b;
            if (b.StartsWith("UklGR", StringComparison.Ordinal)) return "data:image/webp;base64," + b;
            return null;
        }
        /// <summary>
        /// Same scan as ScanFootprint, with the object-stream and encryption flag discarded.
        /// </summary>
        private static bool HasTalrolorFootprint(string path)
        {
            bool objStmOrEnc;
            return ScanFootprint(path, out objStmOrEnc);
        }
        /// <summary>分块扫描文件是否含 TALROLOR 明文痕迹；顺带报告是否含 /ObjStm 或 /Encrypt。扫描异常视为有痕迹。</summary>
        private static bool ScanFootprint(string path, out bool objStmOrEncrypted)
        {
            // The flag is false unless a hint string is seen before the scan returns.
            objStmOrEncrypted = false;
            try
            {
                // Finding any one of these plain-text strings counts as a footprint.
                string[] needles = new string[] { "/TALROLORData", "SoltaRexAnnotation", "%SoltaRexAnnotationData:", "/TALROLOR_" };
                string[] hints = new string[] { "/ObjStm", "/Encrypt" };
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long len = fs.Length;
                    // The buffer holds one 4 MiB chunk plus the 64 bytes carried over from the
                    // previous chunk.
                    byte[] buf = new byte[4194304 + 64];
                    Encoding latin = Encoding.GetEncoding("latin1");
                    long pos = 0; int carry = 0;
                    while (pos < len)
                    {
                        // Each pass reads at most 4194304 new bytes, from pos.
                        int chunk = (int)Math.Min(4194304L, len - pos);
                        fs.Seek(pos, SeekOrigin.Begin);
                        int got = 0;
                        // New bytes are placed after the carried tail, so the text scanned is the
                        // previous tail followed by this chunk.
                        while (got < chunk) { int rd = fs.Read(buf, carry + got, chunk - got); if (rd <= 0) break; got += rd; }
                        int total = carry + got;
                        // No new bytes (the file shrank while it was read): the carried tail was
                        // scanned already, and pos would never move.
                        if (got <= 0) break;
                        // Latin-1 maps bytes one-to-one to chars, so the ASCII needles match the
                        // raw bytes.
                        string text = latin.GetString(buf, 0, total);
                        // The first needle found ends the scan with true. The hint flag keeps
                        // whatever was seen so far.
                        foreach (string nd in needles) if (text.IndexOf(nd, StringComparison.Ordinal) >= 0) return true;
                        if (!objStmOrEncrypted)
                        {
                            // Hints are checked only until one is found, because one is enough to
                            // set the flag.
                            foreach (string h in hints) if (text.IndexOf(h, StringComparison.Ordinal) >= 0) { objStmOrEncrypted = true; break; }
                        }
                        carry = Math.Min(64, total);                // 保留尾部 64 字节，防标签跨块
                        // The last carry bytes move to the front of the buffer. A needle split
                        // across two chunks, up to 64 bytes long, is then whole in the next text.
                        Buffer.BlockCopy(buf, total - carry, buf, 0, carry);
                        // pos advances by new bytes only. The carried tail was already counted.
                        pos += got;
                    }
                }
                // Reaching the end of the file without a needle gives false, with the hint flag as
                // found.
                return false;
            }
            catch { objStmOrEncrypted = false; return true; }
        }
        // ---- v2.1.66：legacy 字段老文件合并兜底 ----
        // 老版本存盘时曾把焊口的 5 参数字段写成 ""；从 pdftools annots --cpdata 的 /CPData 行
        // 按 <page>|<id> 或位置互匹配，合并 5 字段到「字段仍为空」的焊口，写 `param-merge:` 日志。
        private static bool AllParamsEmpty(AppAnno a)
        {
            // An annotation counts as missing its parameters only when all five fields are null or
            // empty.
            return String.IsNullOrEmpty(a.LineNumber) && String.IsNullOrEmpty(a.Spec)
                   && String.IsNullOrEmpty(a.Material) && String.IsNullOrEmpty(a.Thickness)
                   && String.IsNullOrEmpty(a.Remark);
        }
        /// <summary>meta["weldParams"] 是否已含组（有则无需合并）。按条 cast，杜绝单个非 dict 元素把整段吞成空。</summary>
        private static bool MarkerHasGroups(Dictionary<string, object> meta)
        {
            // Any dictionary element means the marker carries parameter groups. Non-dictionary
            // elements are skipped one by one, so one bad entry does not hide the others.
            if (meta == null || !meta.ContainsKey("weldParams")) return false;
            System.Collections.IEnumerable arr = meta["weldParams"] as System.Collections.IEnumerable;
            if (arr == null) return false;
            foreach (object o in arr) if (o is Dictionary<string, object>) return true;
            return false;
        }
        /// <summary>合并一行到空字段焊口；尊重现有非空值。返回是否填了任一。</summary>
        private static bool FillParams(AppAnno a, CpParamRow r)
        {
            // Each field is copied only when the annotation's field is empty and the row's field
            // is not, so existing values are never overwritten. For example, an annotation with
            // Spec "A" keeps "A" even if the row has "B".
            bool ok = false;
            if (String.IsNullOrEmpty(a.LineNumber) && r.P[0].Length > 0) { a.LineNumber = r.P[0]; ok = true; }
            if (String.IsNullOrEmpty(a.Spec) && r.P[1].Length > 0) { a.Spec = r.P[1]; ok = true; }
            if (String.IsNullOrEmpty(a.Material) && r.P[2].Length > 0) { a.Material = r.P[2]; ok = true; }
            if (String.IsNullOrEmpty(a.Thickness) && r.P[3].Length > 0) { a.Thickness = r.P[3]; ok = true; }
            if (String.IsNullOrEmpty(a.Remark) && r.P[4].Length > 0) { a.Remark = r.P[4]; ok = true; }
            return ok;
        }
        private static void TryMergeLegacyParams(AnnotationSession session, string pdfPath, string kernelBinDir, Dictionary<string, object> meta)
        {
            try
            {
                if (session == null || session.Annos.Count == 0) return;
                // marker 优先：已有组（v2 数据）→ 不合并，避免被误判为历史残留
                if (MarkerHasGroups(meta)) return;
                // External annotations are excluded from both the count and the merge.
                int missing = 0;
                foreach (AppAnno a in session.Annos) if (a != null && !a.External && AllParamsEmpty(a)) missing++;
                if (missing == 0) return;
                // 尺寸闸（性能保险）：大文件不送引擎
                long fl = 0; try { fl = new FileInfo(pdfPath).Length; } catch { }
                // 128 MiB size limit. Larger files are skipped with a log line instead of running
                // pdftools.exe.
                const long fastCutBytes = 128L * 1024 * 1024;
                if (fl > fastCutBytes) { Log("param-merge: skip big file " + fl + "B missing=" + missing); return; }
                // 合并源：pdftools annots --cpdata
                List<CpParamRow> cprows = ReadCpdataParamRows(pdfPath, kernelBinDir);
                // A null or empty row list ends the merge with a log line.
                if (cprows == null || cprows.Count == 0) { Log("param-merge: cpdata rows=0 missing=" + missing); return; }
                // Annotation positions are stored multiplied by the session scale, so s is used to
                // bring them back to page units for the geometry match.
                double s = session.Scale > 0 ? session.Scale : 1.0;
                // 分桶：`<page>|<id>` 相同的行按先到先得分配
                Dictionary<string, List<int>> byKey = new Dictionary<string, List<int>>();
                // Rows are bucketed by "page|id", for example "3|42", in output order, so
                // duplicate keys are handed out first come, first served.
                for (int ci = 0; ci < cprows.Count; ci++)
                {
                    string key = cprows[ci].Page + "|" + cprows[ci].Id;
                    if (!byKey.ContainsKey(key)) byKey[key] = new List<int>();
                    byKey[key].Add(ci);
                }
                // Indexes of rows already used, so one row fills at most one annotation.
                HashSet<int> used = new HashSet<int>();
                List<AppAnno> unmatched = new List<AppAnno>();
                int merged = 0, skipped = 0, viaGeom = 0;
                foreach (AppAnno a in session.Annos)
                {
                    if (a == null || a.External) continue;
                    if (!AllParamsEmpty(a)) continue;
                    int bestIdx = -1;
                    List<int> bucket;
                    // The first unused row in the matching bucket is chosen.
                    if (byKey.TryGetValue(a.Page + "|" + a.Id, out bucket))
                    {
                        for (int k = 0; k < bucket.Count; k++)
                            if (!used.Contains(bucket[k])) { bestIdx = bucket[k]; break; }
                    }
                    // A row that fills nothing, because all its fields are empty, is not marked
                    // used. The annotation then goes to the geometry pass.
                    if (bestIdx >= 0 && FillParams(a, cprows[bestIdx]))
                    {
                        used.Add(bestIdx); merged++;
                        continue;
                    }
                    // Id 不匹配或该桶已用尽 → 记为未匹配，统一做位置兜底
                    unmatched.Add(a);
                }
                // 位置兜底（几何容差 2pt）：同页、有非空字段的行中取最近者
                foreach (AppAnno a in unmatched)
                {
                    // Bubble position in page units. For example, (160, 320) at scale 1.6 becomes
                    // (100, 200).
                    double bx = a.BubbleX / s, by = a.BubbleY / s;
                    // Starting bestD at 2.0 means only rows strictly closer than 2 page units can
                    // win. The nearest of those is chosen.
                    int bestIdx = -1; double bestD = 2.0;
                    for (int j = 0; j < cprows.Count; j++)
                    {
                        if (used.Contains(j) || cprows[j].Page != a.Page) continue;
                        // Rows with all five fields empty cannot fill anything, so they are
                        // skipped.
                        bool any = false; for (int k = 0; k < 5; k++) if (cprows[j].P[k].Length > 0) { any = true; break; }
                        if (!any) continue;
                        // Each row is scaled by its own _s, falling back to the session scale. For
                        // example, a row at (101, 200.5) with _s 1 is about 1.118 from (100, 200)
                        // and matches.
                        double sj = cprows[j].S > 0 ? cprows[j].S : s;
                        double dx = cprows[j].X / sj - bx, dy = cprows[j].Y / sj - by;
                        double d = Math.Sqrt(dx * dx + dy * dy);
                        if (d < bestD) { bestD = d; bestIdx = j; }
                    }
                    // Annotations with no row in range are counted as skipped and keep their empty
                    // fields.
                    if (bestIdx >= 0 && FillParams(a, cprows[bestIdx])) { used.Add(bestIdx); merged++; viaGeom++; }
                    else skipped++;
                }
                // merged includes viaGeom. missing is the count taken before matching.
                Log("param-merge: merged=" + merged + " viaGeom=" + viaGeom + " skipped=" + skipped
                    + " missing=" + missing + " cpdata=" + cprows.Count + " src=cpdata");
            }
            catch (Exception ex) { Log("param-merge ex: " + ex.Message); }
        }
        /// <summary>
        /// One annotation record decoded from a pdftools.exe data row, keeping only what the legacy
        /// merge needs.
        /// </summary>
        private sealed class CpParamRow
        {
            public string Id;
            public int Page;
            public double X, Y;            // 页空间点
            public double S;               // 当时会话 scale（导出行 _s 字段）
            /// <summary>
            /// Indexes 0 to 4 hold lineNumber, spec, material, thickness and remark, in the order
            /// FillParams reads them. They are filled through Str, so they are never null.
            /// </summary>
            public readonly string[] P = new string[5];
        }
        /// <summary>legacy 合并源：pdftools annots --cpdata（/CPData 级联）。</summary>
        private static List<CpParamRow> ReadCpdataParamRows(string pdfPath, string kernelBinDir)
        {
            // Without a tool directory or pdftools.exe, null is returned and the merge logs zero
            // rows.
            if (String.IsNullOrEmpty(kernelBinDir)) return null;
            string exe = Path.Combine(kernelBinDir, "pdftools.exe");
            if (!File.Exists(exe)) return null;
            Dictionary<string, object> dict = null;
            // A null gate from PdfToolsGate.Enter abandons the read. The finally block below
            // disposes the gate in every other case.
            IDisposable gate = PdfToolsGate.Enter(130000);
            if (gate == null) return null;
            try
            {
            try
            {
                // The path is put inside double quotes so paths with spaces reach the tool as one
                // argument.
                ProcessStartInfo psi = new ProcessStartInfo(exe, "annots --file \"" + pdfPath + "\" --cpdata");
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                using (Process p = Process.Start(psi))
                {
                    // Standard output is read fully before waiting for exit, so the child cannot
                    // block on a full pipe. Standard error is drained in the background and discarded.
                    p.BeginErrorReadLine();
                    string output = p.StandardOutput.ReadToEnd();
                    // After 120 seconds the process is killed and null is returned. A failing Kill
                    // is ignored.
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } return null; }
                    // A non-zero exit code gives null, so partial output is never parsed.
                    if (p.ExitCode != 0) return null;
                    dict = (Dictionary<string, object>)json.DeserializeObject(output.Trim());
                }
            }
            catch { return null; }
            }
            finally { try { gate.Dispose(); } catch { } }
            // The tool output must be an object with a "talrolor" array of rows.
            if (dict == null || !dict.ContainsKey("talrolor")) return null;
            System.Collections.IEnumerable arrC = dict["talrolor"] as System.Collections.IEnumerable;
            if (arrC == null) return null;
            List<CpParamRow> rows = new List<CpParamRow>();
            foreach (object o in arrC)
            {
                Dictionary<string, object> row = o as Dictionary<string, object>; if (row == null) continue;
                // Each row's "d" is Base64 of UTF-8 JSON holding the annotation fields. Rows
                // without it are skipped.
                string d = Str(row, "d"); if (d.Length == 0) continue;
                Dictionary<string, object> j = null;
                // Bad Base64 or non-object JSON leaves j null and the row is skipped.
                try { j = (Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(Convert.FromBase64String(d))); } catch { }
                if (j == null) continue;
                // _s is the scale at export. A missing, zero or negative value becomes 1.
                CpParamRow r = new CpParamRow { Id = StrId(j, "id"), Page = (int)Num(j, "page"), X = Num(j, "bubbleX"), Y = Num(j, "bubbleY"), S = Num(j, "_s", 1) };
                if (r.S <= 0) r.S = 1;
                r.P[0] = Str(j, "lineNumber"); r.P[1] = Str(j, "spec"); r.P[2] = Str(j, "material"); r.P[3] = Str(j, "thickness"); r.P[4] = Str(j, "remark");
                // Rows need an id and a page of at least 1 to be bucketed.
                if (r.Id.Length > 0 && r.Page >= 1) rows.Add(r);
            }
            return rows;
        }
        /// <summary>marker 缺失时从 pdftools annots --cpdata 读 TALROLORData 兜底，按 TALROLOR_ 名归组还原焊口。</summary>
        private static int FromPdftools(AnnotationSession session, string pdfPath, string kernelBinDir)
        {
            // Runs the same tool command as ReadCpdataParamRows, but the gate timeout passed to
            // Enter is longer.
            if (String.IsNullOrEmpty(kernelBinDir)) return 0;
            string exe = Path.Combine(kernelBinDir, "pdftools.exe");
            if (!File.Exists(exe)) return 0;
            Dictionary<string, object> dict = null;
            IDisposable gate = PdfToolsGate.Enter(310000);
            if (gate == null) return 0;
            try
            {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, "annots --file \"" + pdfPath + "\" --cpdata");
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                using (Process p = Process.Start(psi))
                {
                    p.BeginErrorReadLine();
                    string output = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } return 0; }
                    if (p.ExitCode != 0) return 0;
                    dict = (Dictionary<string, object>)json.DeserializeObject(output.Trim());
                }
            }
            catch { return 0; }
            }
            finally { try { gate.Dispose(); } catch { } }
            // Missing or malformed output yields 0, so LoadInto moves on to FromAnnots.
            if (dict == null || !dict.ContainsKey("talrolor")) return 0;
            System.Collections.IEnumerable arrC = dict["talrolor"] as System.Collections.IEnumerable;
            if (arrC == null) return 0;
            // Parts that share a core id are grouped, so one annotation is built per core id.
            Dictionary<string, List<Dictionary<string, object>>> group = new Dictionary<string, List<Dictionary<string, object>>>();
            foreach (object o in arrC)
            {
                Dictionary<string, object> row = o as Dictionary<string, object>; if (row == null) continue;
                string nm = Str(row, "nm", "");
                // Only TALROLOR_ annotations are used. Parts of one marker that share a core id are
                // grouped, and sticker stamps are excluded by NormalizeId.
                if (!nm.StartsWith("TALROLOR_", StringComparison.Ordinal)) continue;
                // NormalizeId maps "TALROLOR_N_42", "TALROLOR_LN_42" and "TALROLOR_42" all to
                // "42".
                string core = NormalizeId(nm); if (core.Length == 0) continue;
                if (!group.ContainsKey(core)) group[core] = new List<Dictionary<string, object>>();
                group[core].Add(row);
            }
            int n = 0;
            foreach (KeyValuePair<string, List<Dictionary<string, object>>> kv in group)
            {
                Dictionary<string, object> rec = null;
                // The first part in a group with a non-empty "d" supplies the record. Groups
                // without one are skipped.
                foreach (Dictionary<string, object> part in kv.Value) if (part.ContainsKey("d") && Str(part, "d", "") != "") { rec = part; break; }
                if (rec == null) continue;
                Dictionary<string, object> j = null;
                try { j = (Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(Convert.FromBase64String(Str(rec, "d", "")))); } catch { }
                if (j == null) continue;
                double s = Num(j, "_s", 1); if (s <= 0) s = 1;
                // Scale is taken only while it still has the 1.6 reset value. For example, a first
                // record with _s 2 sets Scale to 2, and later records leave it. A first record
                // with _s 1.6 leaves it at 1.6, so a later record can still set it.
                if (session.Scale == 1.6) session.Scale = s;     // 取首条的缩放（同源同值）
                AppAnno a = new AppAnno
                {
                    Id = StrId(j, "id"), UniqueCode = Str(j, "uniqueCode"), Page = (int)Num(j, "page"), Num = Str(j, "num"), Prefix = Str(j, "prefix"), Suffix = Str(j, "suffix"),
                    BorderStyle = Str(j, "borderStyle", "circle"), HasLeader = (j.ContainsKey("hasLeader") && j["hasLeader"] is bool) ? (bool)j["hasLeader"] : false,
                    LeaderX = Num(j, "leaderX"), LeaderY = Num(j, "leaderY"), BubbleX = Num(j, "bubbleX"), BubbleY = Num(j, "bubbleY"),
                    Size = Num(j, "size", 32), LineWidth = Num(j, "lineWidth", 2), FontSize = Num(j, "fontSize", 0),
                    Color = Str(j, "color", "#E60000"), TextColor = Str(j, "textColor"),
                    LineNumber = Str(j, "lineNumber"), Spec = Str(j, "spec"), Material = Str(j, "material"), Thickness = Str(j, "thickness"), Remark = Str(j, "remark"),
                    External = (j.ContainsKey("external") && j["external"] is bool) ? (bool)j["external"] : false,
                    ParamId = Str(j, "paramId")
                };
                // paramId is kept as stored, with empty text becoming null. No tuple interning or
                // group lookup happens on this path.
                if (a.ParamId.Length == 0) a.ParamId = null;
                // The same validity rule as AnnoFromItem applies: page at least 1, non-empty id,
                // positive size.
                if (a.Page >= 1 && a.Id.Length > 0 && a.Size > 0) { session.Annos.Add(a); n++; }
            }
            return n;
        }
        /// <summary>
        /// Removes the TALROLOR_ prefix and its N_ or LN_ sub-prefix, leaving the shared core id.
        /// Sticker stamps and non-TALROLOR names give "", which callers skip. For example, "TALROLOR_N_42"
        /// and "TALROLOR_42" both give "42".
        /// </summary>
        private static string NormalizeId(string nm)
        {
            // The sub-prefixes are checked before the bare prefix, so "TALROLOR_LN_7" gives "7"
            // rather than "LN_7".
            if (nm.StartsWith("CPXSTK_", StringComparison.Ordinal)) return ""; // 贴图图章不属于焊口（由 stickers marker 承载）
            if (nm.StartsWith("TALROLOR_N_", StringComparison.Ordinal)) return nm.Substring("TALROLOR_N_".Length);
            if (nm.StartsWith("TALROLOR_LN_", StringComparison.Ordinal)) return nm.Substring("TALROLOR_LN_".Length);
            if (nm.StartsWith("TALROLOR_", StringComparison.Ordinal)) return nm.Substring("TALROLOR_".Length);
            return "";
        }
        /// <summary>TALROLORData 缺失（标准套件写回会剔除，它只写官方字段）时，按页扫 TALROLOR_ 标注 → 还原焊口对象。</summary>
        private static int FromAnnots(AnnotationSession session, string pdfPath, int pageCount, IPdfAnnotClient annot)
        {
            // Without an annotation client there is no page data, so 0 is returned.
            if (annot == null) return 0;
            int n = 0;
            for (int p = 1; p <= pageCount; p++)
            {
                Dictionary<string, object> r = null;
                // A throwing call or a reply without ok true skips that page only.
                try { r = annot.Annots(pdfPath, p); } catch { }
                if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) continue;
                System.Collections.IEnumerable arrA = r.ContainsKey("annots") ? r["annots"] as System.Collections.IEnumerable : null;
                if (arrA == null) continue;
                // Annotations on this page are grouped by core id. Each group is turned into one
                // annotation by BuildFromGroup.
                Dictionary<string, List<Dictionary<string, object>>> group = new Dictionary<string, List<Dictionary<string, object>>>();
                foreach (object o in arrA)
                {
                    Dictionary<string, object> row = o as Dictionary<string, object>; if (row == null) continue;
                    string nm = Str(row, "name", "");
                    if (!nm.StartsWith("TALROLOR_", StringComparison.Ordinal)) continue;
                    string core = NormalizeId(nm); if (core.Length == 0) continue;
                    if (!group.ContainsKey(core)) group[core] = new List<Dictionary<string, object>>();
                    group[core].Add(row);
                }
                // 页几何（决议 #109）：坐标经 pagesize 的尺寸/rot/cropBox 换算到展示空间。
                double pw = 595, ph = 842, mbL = 0, mbB = 0;
                // The page size defaults to 595 by 842 with no rotation and a zero origin, and is
                // used when PageSize fails or omits values.
                int rot = 0;
                try
                {
                    Dictionary<string, object> ps = annot.PageSize(pdfPath, p);
                    if (ps != null)
                    {
                        Dictionary<string, object> sz = ps.ContainsKey("size") ? ps["size"] as Dictionary<string, object> : null;
                        // A nested "size" object wins. Otherwise w and h are read from the top
                        // level.
                        pw = (sz != null) ? Num(sz, "w", pw) : Num(ps, "w", pw);
                        ph = (sz != null) ? Num(sz, "h", ph) : Num(ps, "h", ph);
                        // Degrees are rounded to quarter turns and masked to 0 to 3. For example,
                        // 270 gives 3 and 90 gives 1.
                        rot = (int)(Num(ps, "rot", 0) / 90d + 0.5) & 3;
                        if (ps.ContainsKey("cropBox"))
                        {
                            System.Collections.IEnumerable cb = ps["cropBox"] as System.Collections.IEnumerable;
                            if (cb != null)
                            {
                                List<double> cbv = new List<double>();
                                foreach (object o in cb) cbv.Add(Convert.ToDouble(o));
                                // A valid cropBox replaces both the origin and the size, so
                                // coordinates are measured inside the crop.
                                if (cbv.Count >= 4) { mbL = cbv[0]; mbB = cbv[1]; pw = cbv[2] - cbv[0]; ph = cbv[3] - cbv[1]; }
                            }
                        }
                    }
                }
                catch { }
                // Groups without a bubble part return null and are not counted.
                foreach (KeyValuePair<string, List<Dictionary<string, object>>> kv in group)
                {
                    AppAnno a = BuildFromGroup(kv.Key, kv.Value, p, pw, ph, mbL, mbB, rot);
                    if (a != null) { session.Annos.Add(a); n++; }
                }
                // 非 TALROLOR_ 的绘图 + 自由文字标注还原为可编辑覆盖层；AutoCAD SHX 文字跳过。
                foreach (object o in arrA)
                {
                    // A second pass over the same rows turns other drawings and text into editable
                    // shapes.
                    Dictionary<string, object> row = o as Dictionary<string, object>;
                    if (row == null) continue;
                    string auth = Str(row, "author", "") ?? "";
                    // Rows whose author contains the checked text are skipped. Missing authors
                    // read as "".
                    if (auth.IndexOf("AutoCAD SHX", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    string nm = Str(row, "name", "");
                    // TALROLOR_* 已按焊口归组，不再生成覆盖层
                    if (nm.StartsWith("TALROLOR_", StringComparison.Ordinal)) continue;
                    string kind;
                    // Subtype codes map to shape kinds as listed. Any other code is skipped.
                    int sub = (int)Num(row, "subtype");
                    switch (sub)
                    {
                        case 5: kind = "rect"; break;
                        case 6: kind = "ellipse"; break;
                        case 4: kind = "arrow"; break;
                        case 7: kind = "cloud"; break;
                        case 8: kind = "polyline"; break;
                        case 1: case 3: kind = "text"; break;
                        default: continue;
                    }
                    System.Collections.IEnumerable rc = row.ContainsKey("rect") ? row["rect"] as System.Collections.IEnumerable : null;
                    if (rc == null) continue;
                    List<double> rr = new List<double>(); foreach (object v in rc) rr.Add(Convert.ToDouble(v));
                    if (rr.Count < 4) continue;
                    string contents = (kind == "text") ? Str(row, "contents", "") : "";
                    // Text rows need non-blank contents. Other kinds carry no text.
                    if (kind == "text" && contents.Trim().Length == 0) continue;   // 空文本不成自由文字
                    // rect=[x1,y2,x3,y4] → 展示空间两角
                    double[] d1 = PageToDisplay(rr[0], rr[3], pw, ph, mbL, mbB, rot);
                    double[] d3 = PageToDisplay(rr[2], rr[1], pw, ph, mbL, mbB, rot);
                    // Ids use the page and the running shape count, for example "shf-2-5". Points
                    // are in page units without scale, matching the Scale of 1 set before this
                    // pass.
                    session.Shapes.Add(new TalrolorShape
                    {
                        Id = "shf-" + p + "-" + (session.Shapes.Count + 1), Page = p, Type = kind,
                        Points = new List<double[]> { new double[] { d1[0], d1[1] }, new double[] { d3[0], d3[1] } },
                        Text = contents, Width = 3, Opacity = 1, Color = Str(row, "color", "#E60000")
                    });
                }
            }
            return n;
        }
        /// <summary>页面空间 (X,Y) → 展示空间 (dispX, dispY)。PDF 用户空间 Y 轴向上；
        /// pw/ph/mbL/mbB 为 CropBox 尺寸与原点，rot 为 0..3 的四分之一圈数。</summary>
        private static double[] PageToDisplay(double X, double Y, double pw, double ph, double mbL, double mbB, int rot)
        {
            // For rotation 0 the Y axis is flipped inside the crop box. For example, with origin
            // (0, 0) and height 842, (100, 800) becomes (100, 42). Rotation 1 swaps the axes:
            // (100, 800) becomes (800, 100).
            double dx, dy;
            switch (rot)
            {
                case 1: dx = Y - mbB; dy = X - mbL; break;
                case 2: dx = mbL + pw - X; dy = Y - mbB; break;
                case 3: dx = mbB + ph - Y; dy = mbL + pw - X; break;
                default: dx = X - mbL; dy = mbB + ph - Y; break;
            }
            return new double[] { dx, dy };
        }
        private static AppAnno BuildFromGroup(string id, List<Dictionary<string, object>> items, int page, double pw, double ph, double mbL, double mbB, int rot)
        {
            // Each group is sorted into a bubble, a number and a leader part. The first of each
            // kind wins.
            Dictionary<string, object> bubble = null, num = null, leader = null;
            // Subtypes 5 and 6 are bubbles, 15 and 4 are leaders and 3 is the number. Subtype 13
            // is the number when it has contents and otherwise a bubble.
            foreach (Dictionary<string, object> r in items)
            {
                int st = (int)Num(r, "subtype");
                string contents = Str(r, "contents", "");
                if (st == 5 || st == 6) { if (bubble == null) bubble = r; }
                else if (st == 15 || st == 4) { if (leader == null) leader = r; }
                else if (st == 3) { if (num == null) num = r; }
                else if (st == 13) { if (contents.Length > 0) { if (num == null) num = r; } else if (bubble == null) bubble = r; }
            }
            // A group without a bubble is not an annotation and returns null.
            if (bubble == null) return null;
            double cx = 0, cy = 0;
            System.Collections.IEnumerable brEnum = bubble.ContainsKey("rect") ? bubble["rect"] as System.Collections.IEnumerable : null;
            // The bubble center is the midpoint of its rect. A missing or short rect leaves (0,
            // 0).
            if (brEnum != null) { List<double> br = new List<double>(); foreach (object o in brEnum) br.Add(Convert.ToDouble(o)); if (br.Count >= 4) { cx = (br[0] + br[2]) / 2; cy = (br[1] + br[3]) / 2; } }
            double dx = cx, dy = cy;
            // Same conversion as PageToDisplay. Bubble and leader both start at this point, and a
            // leader part overrides the leader below.
            switch (rot) { case 1: dx = cy - mbB; dy = cx - mbL; break; case 2: dx = mbL + pw - cx; dy = cy - mbB; break; case 3: dx = mbB + ph - cy; dy = mbL + pw - cx; break; default: dx = cx - mbL; dy = mbB + ph - cy; break; }
            double size = 32;
            System.Collections.IEnumerable brSize = bubble.ContainsKey("rect") ? bubble["rect"] as System.Collections.IEnumerable : null;
            // Size is the rect width. For example, a rect [100, 200, 140, 240] gives size 40.
            if (brSize != null) { List<double> br = new List<double>(); foreach (object o in brSize) br.Add(Convert.ToDouble(o)); if (br.Count >= 4) size = br[2] - br[0]; }
            string numContents = (num != null) ? Str(num, "contents", "") : "";
            string pre = "", sufS = "", nstr = "";
            if (numContents.Length > 0)
            {
                // When SplitFullId returns null, the whole number text is kept as the prefix and
                // Num stays "".
                TorvoFen.SplitResult sp = TorvoFen.ImportLedger.SplitFullId(numContents);
                if (sp != null) { pre = sp.Prefix; nstr = sp.Num.ToString(); sufS = sp.Suffix; }
                else { pre = numContents; }
            }
            string uc = "";
            // A number text of "HK" followed only by digits also sets UniqueCode, padded to four
            // digits. For example, "HK7" becomes "HK0007".
            Match hkm = Regex.Match(numContents, @"^HK(\d+)$");
            if (hkm.Success) uc = "HK" + int.Parse(hkm.Groups[1].Value).ToString().PadLeft(4, '0');
            AppAnno a = new AppAnno
            {
                Id = id, UniqueCode = uc, Page = page, Num = nstr, Prefix = pre, Suffix = sufS,
                BorderStyle = (bubble != null && (int)Num(bubble, "subtype") == 5) ? "rect" : "circle",
                HasLeader = (leader != null), LeaderX = dx, LeaderY = dy, BubbleX = dx, BubbleY = dy,
                Size = size, LineWidth = 2, FontSize = 0, Color = (bubble != null) ? Str(bubble, "color", "#E60000") : "#E60000",
                TextColor = (num != null) ? Str(num, "color", "") : "", External = false, ParamId = null
            };
            if (leader != null)
            {
                System.Collections.IEnumerable lcEnum = leader.ContainsKey("rect") ? leader["rect"] as System.Collections.IEnumerable : null;
                // The leader rect center is converted with the same rotation cases as the bubble,
                // so leader and bubble stay in one display space.
                if (lcEnum != null) { List<double> lc = new List<double>(); foreach (object o in lcEnum) lc.Add(Convert.ToDouble(o)); if (lc.Count >= 4) { double lx = (lc[0] + lc[2]) / 2, ly = (lc[1] + lc[3]) / 2; switch (rot) { case 1: a.LeaderY = lx - mbL; a.LeaderX = ly - mbB; break; case 2: a.LeaderX = mbL + pw - lx; a.LeaderY = ly - mbB; break; case 3: a.LeaderY = mbL + pw - lx; a.LeaderX = mbB + ph - ly; break; default: a.LeaderX = lx - mbL; a.LeaderY = mbB + ph - ly; break; } } }
            }
            return a;
        }

        /// <summary>装载契约（docs/CROP-ADAPT-DESIGN.md，决议 #110）：
        /// marker 顶级有 pageBindings 且与当前页 cropBox/rot 对拍不过 → 该页焊口经原页框换到页空间，
        /// 再按当前页框换回展示坐标；落在当前 cropBox 外的焊口丢弃。有改动则设 session.IdentityChanged，
        /// 适配时写 LoadAdaptNote 提示保存。</summary>
        private static Dictionary<string, object> BindAutofix(AnnotationSession session, string pdfPath, int pageCount, IPdfAnnotClient annot, object pageBindings, bool throttleKernel = false)
        {
            // The report counts are filled only when a mismatch is found.
            Dictionary<string, object> report = new Dictionary<string, object> { { "adapted", 0 }, { "dropped", 0 }, { "badPages", 0 } };
            Dictionary<int, Dictionary<string, object>> binds = new Dictionary<int, Dictionary<string, object>>();
            System.Collections.IEnumerable arrB = pageBindings as System.Collections.IEnumerable;
            if (arrB == null) return report;
            // Bindings are keyed by page. Entries without a cropBox or with a page below 1 are
            // skipped, and a later entry for the same page wins.
            foreach (object o in arrB)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>; if (d == null) continue;
                int pg = (int)Num(d, "page"); if (pg < 1 || !d.ContainsKey("cropBox")) continue;
                binds[pg] = d;
            }
            if (binds.Count == 0) return report;
            Dictionary<int, Dictionary<string, object>> now = new Dictionary<int, Dictionary<string, object>>();
            HashSet<int> bad = new HashSet<int>();
            int acq = 0;                                          // pageSize 分批让位
            int kp = 1;
            // Only pages that have a binding, up to pageCount, are compared. Bindings for higher
            // pages are never checked.
            while (kp <= pageCount)
            {
                if (!binds.ContainsKey(kp)) { kp++; continue; }
                Dictionary<string, object> ps = null;
                try { ps = annot.PageSize(pdfPath, kp); } catch { }
                // With throttling on, every 12th page-size query is followed by a 20 ms sleep.
                if (throttleKernel) { acq++; if (acq % 12 == 0) Thread.Sleep(20); }   // 12 页/20ms 让位
                // A page whose current crop box is missing or invalid is neither marked bad nor
                // adapted.
                double[] cb = CropBoxOf(ps); if (cb == null) { kp++; continue; }
                // Rotation is kept in degrees from 0 to 359, the form ValidateBinding compares.
                int rot = (ps != null) ? NormRot(Num(ps, "rot", 0)) : 0;
                Dictionary<string, object> curD = new Dictionary<string, object> { { "cropBox", (object)cb }, { "rot", (object)rot } };
                now[kp] = curD;
                double diff;
                // A tolerance of 0.5 units applies to every crop box edge.
                if (!ValidateBinding(binds[kp], curD, 0.5, out diff)) bad.Add(kp);
                kp++;
            }
            // When every bound page matches, nothing is changed.
            if (bad.Count == 0) { Log("bind-check: ok pages=" + binds.Count); return report; }
            report["badPages"] = bad.Count;
            int adapted = 0, dropped = 0;
            List<AppAnno> drops = new List<AppAnno>();
            // Positions are divided by the scale before conversion and multiplied by it
            // afterwards, so the crop boxes are compared in page units.
            double s = session.Scale > 0 ? session.Scale : 1.0;
            foreach (AppAnno a in session.Annos)
            {
                if (a == null || a.External) continue;
                // Page values below 1 are looked up as page 1.
                if (!bad.Contains(Math.Max(1, a.Page))) continue;
                Dictionary<string, object> stored;
                if (!now.TryGetValue(Math.Max(1, a.Page), out stored)) continue;
                Dictionary<string, object> curD = binds[Math.Max(1, a.Page)];
                // The stored binding box and rotation are the source. The current page box and
                // rotation are the destination.
                double[] srcB = CropBoxOf(curD), dstB = CropBoxOf(stored);
                if (srcB == null || dstB == null) continue;
                int srcR = NormRot(Num(curD, "rot", 0)), dstR = NormRot(Num(stored, "rot", 0));
                // The bubble is mapped to page space through the stored box. The inclusive bounds
                // test against the current crop box then decides whether it is kept.
                double[] pt = WeldConvertCore.DisplayToPage(a.BubbleX / s, a.BubbleY / s, srcB, srcR);
                bool inDst = (pt[0] >= dstB[0] && pt[0] <= dstB[2] && pt[1] >= dstB[1] && pt[1] <= dstB[3]);
                if (!inDst) { drops.Add(a); dropped++; continue; }
                double[] np = WeldConvertCore.PageToDisplay(pt[0], pt[1], dstB, dstR);
                // The remapped position is rounded to two decimals after scaling back.
                a.BubbleX = Math.Round(np[0] * s, 2); a.BubbleY = Math.Round(np[1] * s, 2);
                if (a.HasLeader)
                {
                    double[] lp = WeldConvertCore.DisplayToPage(a.LeaderX / s, a.LeaderY / s, srcB, srcR);
                    double[] ln = WeldConvertCore.PageToDisplay(lp[0], lp[1], dstB, dstR);
                    a.LeaderX = Math.Round(ln[0] * s, 2); a.LeaderY = Math.Round(ln[1] * s, 2);
                }
                // MarkAnnoId records each moved annotation. Annotations without a leader move only
                // their bubble.
                session.MarkAnnoId(a.Id); adapted++;
            }
            if (drops.Count > 0)
            {
                // The list is rebuilt without the dropped entries. Null entries are kept.
                session.Annos = session.Annos.Where(x => x == null || drops.Contains(x) == false).ToList();
                session.IdentityChanged = true;
                Log("crop-drop: 第三方裁剪外焊口丢弃 " + dropped + " 个（丢了就丢了）");
            }
            else if (adapted > 0) session.IdentityChanged = true;
            report["adapted"] = adapted; report["dropped"] = dropped;
            Log("bind-check: mismatch pages=" + bad.Count + " adapted=" + adapted + " dropped=" + dropped);
            // The note is set only when something moved, not when annotations were only dropped.
            if (adapted > 0) session.LoadAdaptNote = "已按当前页面框适配 " + adapted + " 个焊口位置，请保存以写回文件";
            return report;
        }
        /// <summary>SelfHeal：打开自愈（决议 #105）。两步：
        /// ① 物理页剔除：页号超出当前物理页数的焊口剔除，写 SelfHealNote；
        /// ② 几何指纹：有焊口的页的（尺寸+CropBox+Rotate）与上次保存时的指纹不同 → 下次保存强制全量重写。</summary>
        public static void SelfHeal(AnnotationSession session, string pdfPath, int pageCount, IPdfAnnotClient annot, PdfDocument doc = null, bool throttleKernel = false)
        {
            // Everything runs inside one try block, so any failure is logged and leaves the
            // session as far as it got.
            try
            {
                int dropped = 0;
                if (session.Annos != null && session.Annos.Count > 0 && pageCount > 0)
                {
                    int before = session.Annos.Count;
                    // Null entries and pages outside 1 to pageCount are removed. For example, with
                    // 10 pages, annotations on pages 11 and 12 are dropped and dropped is 2.
                    session.Annos = session.Annos.Where(a => a != null && a.Page >= 1 && a.Page <= pageCount).ToList();
                    dropped = before - session.Annos.Count;
                    if (dropped > 0)
                    {
                        session.IdentityChanged = true;
                        session.SelfHealNote = "打开自愈：剔除页号超出当前 " + pageCount + " 页的焊口 " + dropped + " 个，保存一次即可固化";
                        Log("selfheal: 页数不匹配——数据里 " + dropped + " 个焊口的页号超出当前 " + pageCount + " 页，已按物理页剔除（原 " + before + " 个）");
                    }
                }
                // The fingerprint step needs a page-size client and a positive page count.
                if (annot != null && pageCount > 0)
                {
                    // 指纹缓存：附带文件 length+mtime（v3#<stamp>#<fp>），文件未变时直接复用，被外部替换时自动失效。
                    string cur = UiPrefs.GeomFingerprintOf(pdfPath);
                    // stampKey is length and UTC ticks. It stays "" when FileInfo fails, and then
                    // the cached value is never reused.
                    string stampKey = "";
                    try { FileInfo fi0 = new FileInfo(pdfPath); stampKey = fi0.Length + "|" + fi0.LastWriteTimeUtc.Ticks; } catch { }
                    string reusedBody = null;
                    if (!String.IsNullOrEmpty(cur) && cur.StartsWith("v3#", StringComparison.Ordinal) && stampKey.Length > 0)
                    {
                        // The cached form is "v3#<stamp>#<body>". p2 > 3 requires a non-empty
                        // stamp. A matching stamp means the file is unchanged, so the stored body
                        // is reused without querying pages.
                        int p2 = cur.IndexOf('#', 3);
                        if (p2 > 3 && cur.Substring(3, p2 - 3) == stampKey) reusedBody = cur.Substring(p2 + 1);
                    }
                    if (reusedBody != null)
                    {
                        PerfTiming.Mark("selfheal-fingerprint-reuse");
                    }
                    else
                    {
                        // Only pages that hold annotations get the detailed page-size query.
                        HashSet<int> annoPages = new HashSet<int>();
                        foreach (AppAnno a in session.Annos) if (a != null && a.Page >= 1 && a.Page <= pageCount) annoPages.Add(a.Page);
                        StringBuilder fp = new StringBuilder();
                        bool allOk = true;
                        int acq = 0;                          // pageSize 分批让位
                        for (int pg = 1; pg <= pageCount; pg++)
                        {
                            if (pg > 1) fp.Append(',');
                            // v2.1.96：先从 PdfDocument 取页几何
                            double pw = 0.0, ph = 0.0, r = 0.0;
                            double[] cropPs = null;
                            // The document supplies size and rotation for every page. When doc is
                            // null, a page without annotations keeps size 0 and ends the loop with
                            // allOk false, so no fingerprint is stored.
                            if (doc != null)
                            {
                                DocPage di = doc.PageInfo(pg);
                                pw = di.W; ph = di.H; r = di.Rot;
                            }
                            // 有焊口的页再读 pagesize（尺寸/rot/CropBox）
                            if (annoPages.Contains(pg))
                            {
                                Dictionary<string, object> ps = null;
                                try { ps = annot.PageSize(pdfPath, pg); } catch { }
                                if (throttleKernel) { acq++; if (acq % 12 == 0) Thread.Sleep(20); }   // 12 页/20ms 让位
                                // A failed query on an annotated page abandons the fingerprint for
                                // this load.
                                if (ps == null) { allOk = false; break; }
                                Dictionary<string, object> sz = ps.ContainsKey("size") ? ps["size"] as Dictionary<string, object> : null;
                                if (sz != null) { pw = Num(sz, "w", pw); ph = Num(sz, "h", ph); }
                                else { pw = Num(ps, "w", pw); ph = Num(ps, "h", ph); }
                                r = Num(ps, "rot", r);
                                cropPs = CropBoxOf(ps);
                            }
                            // A zero size for any page also abandons it.
                            if (pw <= 0 || ph <= 0) { allOk = false; break; }
                            // Each page adds rounded "w|h". Annotated pages add "|cb" with the
                            // four crop values and "|r" with the rotation. For example,
                            // "595|842|cb0|0|595|842|r0".
                            fp.Append((int)Math.Round(pw)).Append('|').Append((int)Math.Round(ph));
                            if (annoPages.Contains(pg))
                            {
                                // CropBox 变更指纹（DECISIONS #109）
                                if (cropPs != null) fp.Append("|cb").Append((int)Math.Round(cropPs[0])).Append('|').Append((int)Math.Round(cropPs[1])).Append('|').Append((int)Math.Round(cropPs[2])).Append('|').Append((int)Math.Round(cropPs[3]));
                                fp.Append("|r").Append((int)Math.Round(r));
                            }
                        }
                        if (allOk)
                        {
                            // 编码 "v2#<pageCount>#<body>"，再套 "v3#<stampKey>#" 绑定文件版本
                            string v2 = "v2#" + pageCount + "#" + (fp != null ? fp.ToString() : null);
                            // The stamp prefix is stripped from the previous value, so only the v2
                            // bodies are compared.
                            string prevBody = cur;
                            if (!String.IsNullOrEmpty(prevBody) && prevBody.StartsWith("v3#", StringComparison.Ordinal))
                            {
                                int p2 = prevBody.IndexOf('#', 3);
                                prevBody = p2 > 3 ? prevBody.Substring(p2 + 1) : "";
                            }
                            // A different earlier body sets ForceFullOnce. No previous value, or
                            // one that is not v2, sets nothing.
                            if (!String.IsNullOrEmpty(prevBody) && prevBody.StartsWith("v2#", StringComparison.Ordinal) && prevBody != v2)
                            {
                                session.ForceFullOnce = true;
                                Log("selfheal: 页面几何与上次保存不一致（别人动过页面框/页序/方向）→ 下次保存强制全量重写");
                            }
                            // The new fingerprint is stored with the current stamp, so the next
                            // open of the unchanged file can reuse it.
                            UiPrefs.SetGeomFingerprint(pdfPath, "v3#" + stampKey + "#" + v2);
                        }
                    }
                }
                // SelfHealNote is appended to any earlier note with a "；" separator.
                if (!String.IsNullOrEmpty(session.SelfHealNote))
                    session.LoadAdaptNote = String.IsNullOrEmpty(session.LoadAdaptNote) ? session.SelfHealNote : (session.LoadAdaptNote + "；" + session.SelfHealNote);
            }
            catch (Exception ex) { Log("selfheal ex: " + ex.Message); }
        }
        private static int NormRot(double r)
        {
            // Truncates to an integer and wraps into 0 to 359. For example, -90 gives 270 and 450
            // gives 90.
            return ((int)r % 360 + 360) % 360;
        }
        /// <summary>取 d["cropBox"] 的 [x0,y0,x1,y1]；缺失或非正面积返回 null。</summary>
        private static double[] CropBoxOf(Dictionary<string, object> d)
        {
            // Only the first four numbers are used. A box needs x1 > x0 and y1 > y0, otherwise
            // null is returned.
            if (d == null || !d.ContainsKey("cropBox")) return null;
            System.Collections.IEnumerable arr = d["cropBox"] as System.Collections.IEnumerable;
            if (arr == null) return null;
            List<double> v = new List<double>();
            try { foreach (object o in arr) v.Add(Convert.ToDouble(o)); } catch { }
            if (v.Count >= 4 && v[2] > v[0] && v[3] > v[1]) return new double[] { v[0], v[1], v[2], v[3] };
            return null;
        }
        /// <summary>绑定对拍：两侧 cropBox（含 90/270 旋转的轴交换）四边最大偏差小于容差即通过。</summary>
        private static bool ValidateBinding(Dictionary<string, object> stored, Dictionary<string, object> current, double tol, out double diff)
        {
            // A negative tolerance falls back to 0.5. A missing box on either side fails with diff
            // 1e9.
            double t = tol >= 0 ? tol : 0.5;
            double[] sb = CropBoxOf(stored);
            double[] cb = CropBoxOf(current);
            int sr = NormRot(stored != null ? Num(stored, "rot", 0) : 0);
            int cr = NormRot(current != null ? Num(current, "rot", 0) : 0);
            if (sb == null || cb == null) { diff = 1e9; return false; }
            bool sSwap = sr == 90 || sr == 270;
            bool cSwap = cr == 90 || cr == 270;
            double[] sbT = sSwap ? new double[] { sb[1], sb[0], sb[3], sb[2] } : sb;
            double[] cbT = cSwap ? new double[] { cb[1], cb[0], cb[3], cb[2] } : cb;
            // Each box is also compared with its X and Y values swapped when its rotation is 90 or
            // 270, and the smallest edge difference is kept. For example, stored [0,0,595,842] at
            // 0 against current [0,0,842,595] at 90 gives 0 and passes.
            double d = Math.Min(Math.Min(D4(sbT, cbT), D4(sbT, cb)), Math.Min(D4(sb, cbT), D4(sb, cb)));
            // Different rotations fail only when the boxes also differ by at least the tolerance.
            // Equal boxes pass whatever the rotations.
            diff = Math.Max(d, (sr != cr && d >= t) ? 1e9 : 0);
            return diff < t;
        }
        private static double D4(double[] a, double[] b)
        {
            // Returns the largest absolute difference among the four coordinates. For example,
            // [0,0,595,842] against [0,1,595,842.4] gives 1.
            return Math.Max(Math.Max(Math.Abs(a[0] - b[0]), Math.Abs(a[1] - b[1])), Math.Max(Math.Abs(a[2] - b[2]), Math.Abs(a[3] - b[3])));
        }
    }
}
