/*
 * Scans a PDF held as a Latin-1 string for numbered bubble markings, found either in annotation
 * appearance streams or in groups of Circle, Line and FreeText annotations, and also collects
 * annotations that carry the program's own data markers. A save backend then writes both into a
 * converted file. Scan builds a thread-static object index, walks the page tree, and scans pages
 * in parallel into per-page results. Those results are merged in page order and cached per file
 * path and size/timestamp signature. Convert takes that result, writes a JSON request to a
 * temporary file, opens and saves under the shared kernel save gate, and then carries the marker
 * tail onto the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// 「常规 PDF → 本填图 PDF」转换：扫描页面注释，识别圆圈/形状+编号型焊口标识（颜色取 RG），
    /// 收集本程序原生标注，再交由保存后端合并写出。
    /// </summary>
    public sealed class WeldConvertCore
    {
        /// <summary>
        /// Shared serializer; the length limit is raised to int.MaxValue so large marker payloads
        /// and save requests are not rejected for their size.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Latin-1 maps each byte to exactly one char, so string offsets in the decoded file equal
        /// byte offsets, and stream bytes come back unchanged through GetBytes before inflation.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("latin1");
        /// <summary>
        /// Scan results keyed by full path; each pair holds the 'length|ticks' signature and the
        /// result dictionary. Guarded by scanCacheLock and held to at most four entries.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, Dictionary<string, object>>> scanCache
            = new Dictionary<string, KeyValuePair<string, Dictionary<string, object>>>();
        private static readonly object scanCacheLock = new object();
        /// <summary>
        /// True unless TALROLOR_WC_INCLUDE_TEXT is exactly "0"; as a static readonly field it is
        /// read once when the class initializes, so changing the variable later has no effect.
        /// </summary>
        private static readonly bool IncludeTextAnnots =
            Environment.GetEnvironmentVariable("TALROLOR_WC_INCLUDE_TEXT") != "0";
        /// <summary>
        /// Set while Convert runs its single authorization retry and cleared in a finally block.
        /// Being static, it is shared by every Convert call in the process, so while it is set
        /// another denied call does not retry.
        /// </summary>
        private static bool convertAuthRetried = false;

        /// <summary>
        /// Builds an index from object key (num*1000+gen) to the offset of the "N G obj" header.
        /// The header must stand alone on its line, with only digits and spaces before " obj". The
        /// last occurrence of a key wins, so an object redefined by an incremental update is read
        /// from its newest copy.
        /// </summary>
        private static void BuildObjIndex(string B)
        {
            Dictionary<long, long> idx = new Dictionary<long, long>();
            int posO = 0; int guardO = 0;
            // guardO caps the loop at twenty million iterations; each pass moves past one ' obj'
            // hit, so the loop also ends when no hit remains.
            while (posO < B.Length && guardO++ < 20000000)
            {
                int oPos = B.IndexOf(" obj", posO, StringComparison.Ordinal);
                if (oPos < 0) break;
                // Walk back to the start of the line, skip leading spaces, then require that only
                // digits and spaces lie between there and ' obj'. Text after obj on the same line,
                // such as '<<', is allowed.
                int ls = oPos; while (ls > 0 && B[ls - 1] != '\n' && B[ls - 1] != '\r') ls--;
                int ds = ls; while (ds < oPos && B[ds] == ' ') ds++;
                int de = ds; while (de < oPos && (char.IsDigit(B[de]) || B[de] == ' ')) de++;
                if (de == oPos && de > ds)
                {
                    // The regex runs only on the header text; e.g. '12 0 obj' gives key 12*1000+0
                    // = 12000, stored with the offset of its first digit.
                    Match mh = Regex.Match(B.Substring(ds, oPos - ds + 4), @"(\d+)\s+(\d+)\s+obj$");
                    if (mh.Success)
                    {
                        long num = long.Parse(mh.Groups[1].Value);
                        int gen = int.Parse(mh.Groups[2].Value);
                        long key = num * 1000L + gen;
                        idx[key] = ds;
                    }
                }
                posO = oPos + 4;
            }
            // Published to the thread-static field, so ObjOf sees it only on this thread; parallel
            // workers must assign the reference themselves.
            objIdx = idx;
        }

        /// <summary>
        /// Each thread sees its own reference, null until set. BuildObjIndex sets it on the
        /// scanning thread, and each Parallel.For body assigns the shared dictionary before calling
        /// ObjOf.
        /// </summary>
        [ThreadStatic] private static Dictionary<long, long> objIdx;

        /// <summary>
        /// Returns a dictionary whose ok is false with an error message on failure. On success it
        /// also holds welds, kept, native, nativeAnnos, caRms and caRects. progress receives
        /// percentages from 2 up to 46. A result is served from scanCache when path, length and
        /// last-write time all match.
        /// </summary>
        public static Dictionary<string, object> Scan(string pdfPath, Action<int, string> progress = null)
        {
            var res = new Dictionary<string, object> { ["ok"] = false };
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath))
            { res["error"] = "文件不存在: " + pdfPath; return res; }
            string scanKey = null, scanSig = null;
            try
            {
                // Any failure in the cache lookup is swallowed; scanKey and scanSig may then stay
                // null, which later stops the result from being stored.
                FileInfo fi = new FileInfo(pdfPath);
                scanKey = fi.FullName;
                scanSig = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                lock (scanCacheLock)
                {
                    KeyValuePair<string, Dictionary<string, object>> hit;
                    if (scanCache.TryGetValue(scanKey, out hit) && hit.Key == scanSig && hit.Value != null)
                    {
                        if (progress != null) progress(45, "命中上次扫描结果（跳过整份文件扫描）");
                        try { SaveLog.Write(new Dictionary<string, object> { ["ev"] = "wc-scan-cache-hit", ["file"] = scanKey }, null); } catch { }
                        // The cached dictionary itself is returned, not a copy, so every caller
                        // that hits the cache shares the same lists.
                        return hit.Value;
                    }
                }
            }
            catch { }
            byte[] data;
            try { data = File.ReadAllBytes(pdfPath); }
            catch (Exception ex) { res["error"] = "读取失败: " + ex.Message; return res; }
            if (progress != null) progress(2, "正在读取文件…（大文件请稍候）");
            // The whole file is held as one string; everything below searches it by character
            // offset.
            string B = Latin1.GetString(data);
            try
            {
                if (progress != null) progress(3, "正在建对象索引…（大文件一次性扫描）");
                // Must run before any ObjOf call; without the index ObjOf falls back to a linear
                // search of the whole string for each object.
                BuildObjIndex(B);
            }
            finally { }
            try { SaveLog.Write(new Dictionary<string, object> { ["ev"] = "wc-scan-index", ["bytes"] = data.Length, ["objects"] = objIdx != null ? objIdx.Count : 0 }, null); }
            catch { }

            bool nativeDoc = false;
            // The document counts as native when /TALROLORData is followed, after whitespace, by a
            // string, hex string or name, or when the marker tail token appears anywhere. The flag
            // is only reported; the scan below runs the same either way.
            int cpdPos = B.IndexOf("/TALROLORData", StringComparison.Ordinal);
            while (cpdPos >= 0 && !nativeDoc)
            {
                int e = cpdPos + "/TALROLORData".Length;
                while (e < B.Length && (B[e] == ' ' || B[e] == '\t' || B[e] == '\r' || B[e] == '\n')) e++;
                if (e < B.Length && (B[e] == '(' || B[e] == '<' || B[e] == '/')) nativeDoc = true;
                cpdPos = B.IndexOf("/TALROLORData", cpdPos + 1, StringComparison.Ordinal);
            }
            if (!nativeDoc && B.IndexOf("%SoltaRexAnnotationData:", StringComparison.Ordinal) >= 0) nativeDoc = true;
            res["native"] = nativeDoc;

            List<KeyValuePair<long, string>> pages = new List<KeyValuePair<long, string>>();
            Dictionary<long, long> parents = new Dictionary<long, long>();
            // The catalog is reached through the last 'trailer' keyword and the /Root reference
            // after it, read at generation 0. A file without a trailer keyword yields no pages,
            // and the scan stops with an error.
            int trailer = B.LastIndexOf("trailer", StringComparison.Ordinal);
            if (trailer >= 0)
            {
                int rootPos = B.IndexOf("/Root", trailer, StringComparison.Ordinal);
                if (rootPos >= 0)
                {
                    // Only the 128 chars after /Root are searched, so RefOf cannot pick up digits
                    // from much further on.
                    long rootObj = RefOf(B.Substring(rootPos, Math.Min(128, B.Length - rootPos)), "/Root");
                    string catalog = ObjOf(B, rootObj, 0);
                    if (catalog.Length > 0) CollectPages(B, RefOf(catalog, "/Pages"), pages, parents);
                }
            }
            if (pages.Count == 0) { res["error"] = "未解析到页面树（非 PDF 或结构异常）"; return res; }

            var welds = new List<Dictionary<string, object>>();
            var caRms = new List<Dictionary<string, object>>();
            var caRects = new List<Dictionary<string, object>>();
            var nativeEntries = new List<Dictionary<string, object>>();
            var nativeIds = new HashSet<string>(StringComparer.Ordinal);
            // kept sums the per-page counts of annotations left as they are: ones already marked
            // as the program's own, and skipped /Text annotations.
            int kept = 0;
            // An exception thrown in any worker leaves Parallel.For as an aggregate exception, is
            // caught below, and fails the whole scan.
            try
            {
                PageScanResult[] pageResults = new PageScanResult[pages.Count];
                // objIdx is thread-static, so its reference is captured here and reassigned inside
                // each worker.
                Dictionary<long, long> sharedIdx = objIdx;
                // TALROLOR_WC_NOPARALLEL=1 forces a single worker. Otherwise one worker per
                // processor is used, capped at 8.
                int workers = Environment.GetEnvironmentVariable("TALROLOR_WC_NOPARALLEL") == "1" ? 1
                    : Math.Max(1, Environment.ProcessorCount);
                if (workers > 8) workers = 8;
                int donePages = 0;
                // Each page writes only its own PageScanResult slot. State shared between workers
                // is the read-only file string, index and parents map, plus the donePages counter
                // and nativeIds, which AddNativeId locks.
                System.Threading.Tasks.Parallel.For(0, pages.Count,
                    new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = workers },
                    pi =>
                    {
                        objIdx = sharedIdx;
                        var pr = new PageScanResult { Page = pi + 1 };
                        pageResults[pi] = pr;
                        if (progress != null)
                        {
                            // Progress is reported every 40th page and on the last one; e.g. with
                            // 100 pages, the 40th gives 5 + round(40/100*40) = 21. The count rises
                            // as pages start, not as they finish.
                            int dp = System.Threading.Interlocked.Increment(ref donePages);
                            if (dp % 40 == 0 || dp == pages.Count)
                                progress(5 + (int)Math.Round(dp * 1.0 / Math.Max(1, pages.Count) * 40.0),
                                    "正在解析注释… " + dp + "/" + pages.Count + " 页");
                        }
                        string pg = pages[pi].Value;
                        int annotsPos = pg.IndexOf("/Annots", StringComparison.Ordinal);
                        if (annotsPos < 0) return;
                        // chain holds the page object followed by its ancestors up to the root,
                        // using the parents map filled by CollectPages; seen stops a cycle.
                        List<string> chain = new List<string>();
                        {
                            long cp = pages[pi].Key;
                            HashSet<long> seen = new HashSet<long>();
                            while (cp >= 0 && seen.Add(cp))
                            {
                                string po = ObjOf(B, cp, 0);
                                if (po.Length > 0) chain.Add(po);
                                long par; cp = parents.TryGetValue(cp, out par) ? par : -1;
                            }
                        }
                        // Rotate, CropBox and MediaBox are inherited, so the first value found
                        // walking upward from the page wins. A CropBox anywhere in the chain beats
                        // any MediaBox, and a page with neither is skipped entirely.
                        int rot = 0;
                        foreach (string co in chain)
                        {
                            Match rm = Regex.Match(co, @"/Rotate\s+(\d+)");
                            if (rm.Success) { rot = int.Parse(rm.Groups[1].Value); break; }
                        }
                        double[] box = null;
                        foreach (string co in chain) { box = BoxOf(co, "/CropBox"); if (box != null) break; }
                        if (box == null) foreach (string co in chain) { box = BoxOf(co, "/MediaBox"); if (box != null) break; }
                        if (box == null) return;

                        List<long> annotRefs = new List<long>();
                        string after = pg.Substring(annotsPos);
                        // An /Annots given as an indirect array is loaded and its references read.
                        // Otherwise every 'N G R' reference after /Annots in the page text is
                        // taken, except the page's own number. At most 256 references are kept per
                        // page.
                        Match rm2 = Regex.Match(after, @"/Annots\s+(\d+)\s+\d+\s+R");
                        if (rm2.Success)
                        {
                            string arr = ObjOf(B, long.Parse(rm2.Groups[1].Value), 0);
                            foreach (Match x in Regex.Matches(arr, @"(\d+)\s+\d+\s+R"))
                                if (annotRefs.Count < 256) annotRefs.Add(long.Parse(x.Groups[1].Value));
                        }
                        else
                            foreach (Match x in Regex.Matches(after, @"(\d+)\s+\d+\s+R"))
                            {
                                long num = long.Parse(x.Groups[1].Value);
                                if (annotRefs.Count < 256 && num != pages[pi].Key) annotRefs.Add(num);
                            }

                        foreach (long rn in annotRefs)
                        {
                            // Missing objects, and objects without the keys checked below, are
                            // skipped without failing the page.
                            string ao = ObjOf(B, rn, 0);
                            if (ao.Length == 0) continue;
                            string caTag = PdfStr(ao, "/T");
                            string caNm = PdfStr(ao, "/NM");
                            // An annotation counts as the program's own when its text contains
                            // SoltaRexAnnotation or /TALROLORData, or when its /NM begins with
                            // TALROLOR_ or, ignoring case, cpxob_. Such annotations are counted as
                            // kept and are never parsed as welds.
                            bool ours = ao.IndexOf("SoltaRexAnnotation", StringComparison.Ordinal) >= 0
                                || caNm.StartsWith("TALROLOR_", StringComparison.Ordinal)
                                || caNm.StartsWith("cpxob_", StringComparison.OrdinalIgnoreCase)
                                || ao.IndexOf("/TALROLORData", StringComparison.Ordinal) >= 0;
                            if (ours) pr.Kept++;
                            if (ours)
                            {
                                // The embedded data is Base64 JSON inside a literal string.
                                // Entries marked external are dropped. An entry with an id is kept
                                // only the first time that id is seen in the document, and which
                                // page keeps a shared id depends on worker timing. Entries without
                                // an id are always kept. A decode or parse failure drops the
                                // entry.
                                Match md = Regex.Match(ao, @"/TALROLORData\s*\(([^)]*)\)");
                                if (md.Success)
                                {
                                    try
                                    {
                                        string talrolorJson = Encoding.UTF8.GetString(System.Convert.FromBase64String(md.Groups[1].Value.Trim()));
                                        var cpd = json.Deserialize<Dictionary<string, object>>(talrolorJson);
                                        if (cpd != null && (!cpd.ContainsKey("external") || !System.Convert.ToBoolean(cpd["external"])))
                                        {
                                            string cid = cpd.ContainsKey("id") && cpd["id"] != null ? System.Convert.ToString(cpd["id"]) : "";
                                            if (cid.Length == 0 || AddNativeId(nativeIds, cid))
                                            {
                                                // _s is the scale the coordinates were stored at,
                                                // and dividing by it brings them back to scale 1;
                                                // e.g. _s 2 and bubbleX 300 give 150. A zero,
                                                // negative or unparsable _s leaves the values
                                                // unchanged.
                                                double ns0 = 1;
                                                if (cpd.ContainsKey("_s")) { try { ns0 = System.Convert.ToDouble(cpd["_s"], CultureInfo.InvariantCulture); } catch { ns0 = 1; } }
                                                if (ns0 > 0 && ns0 != 1.0)
                                                {
                                                    foreach (string fk in new[] { "bubbleX", "bubbleY", "leaderX", "leaderY", "size" })
                                                        if (cpd.ContainsKey(fk) && cpd[fk] != null)
                                                            try { cpd[fk] = System.Convert.ToDouble(cpd[fk], CultureInfo.InvariantCulture) / ns0; } catch { }
                                                }
                                                cpd.Remove("_s");
                                                // The page number comes from the page being scanned
                                                // and replaces any stored value.
                                                cpd["page"] = pi + 1;
                                                pr.Native.Add(cpd);
                                            }
                                        }
                                    }
                                    catch { }
                                }
                                continue;
                            }
                            // The normal appearance is found through the first /N after /AP. The
                            // stream of its form object, from after 'stream' and its line break up
                            // to the last 'endstream', is inflated as the drawing to analyze.
                            int apPos = ao.IndexOf("/AP", StringComparison.Ordinal);
                            if (apPos < 0) continue;
                            long formObj = RefOf(ao.Substring(apPos), "/N");
                            if (formObj < 0) continue;
                            string form = ObjOf(B, formObj, 0);
                            int stPos = form.IndexOf("stream", StringComparison.Ordinal);
                            if (stPos < 0) continue;
                            int start = stPos + 6;
                            while (start < form.Length && (form[start] == '\r' || form[start] == '\n')) start++;
                            int end2 = form.LastIndexOf("endstream", StringComparison.Ordinal);
                            if (end2 < 0 || end2 <= start) continue;
                            // Stream bytes are recovered with Latin-1 GetBytes, which restores the
                            // original bytes before inflation.
                            string content = Latin1.GetString(Inflate(Latin1.GetBytes(form.Substring(start, end2 - start)), form));
                            if (content.Length == 0) continue;
                            // TALROLOR_WC_INCLUDE_TEXT=0 leaves /Text annotations untouched and
                            // counts them as kept. Any other value, including unset, scans them.
                            if (!IncludeTextAnnots
                                && Regex.IsMatch(ao, @"/Subtype\s*/Text\b", RegexOptions.IgnoreCase))
                            { pr.Kept++; continue; }
                            // A circle drawn with Bezier curves is tried first. Failing that, the
                            // longest straight-line subpath is used: 3 vertices give tri, 6 give
                            // hex, and any other count of 4 or more gives rect.
                            double[] outer = CircleOf(content);
                            string border = "circle";
                            if (outer == null)
                            {
                                PolyResult pp = PolyOf(content);
                                if (pp != null)
                                {
                                    outer = new[] { pp.Cx, pp.Cy, pp.R };
                                    border = pp.N == 3 ? "tri" : pp.N == 6 ? "hex" : pp.N >= 4 ? "rect" : null;
                                    if (border == null) outer = null;
                                }
                            }
                            // Both a recognized shape and a non-empty label are needed; any other
                            // drawing on the page is left alone.
                            string label = outer != null ? LabelOf(content) : "";
                            if (outer == null || label.Length == 0) continue;
                            string color = null;
                            // The first 'r g b RG' stroke color in the stream becomes the bubble
                            // color, each component scaled to 0..255 and clamped; e.g. '1 0 0 RG'
                            // gives #FF0000. When none parses, #E60000 is used.
                            Match rgm = Regex.Match(content, @"([\d.]+)\s+([\d.]+)\s+([\d.]+)\s+RG");
                            double rr, rg2, rb2;
                            if (rgm.Success && double.TryParse(rgm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out rr)
                                && double.TryParse(rgm.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out rg2)
                                && double.TryParse(rgm.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out rb2))
                                color = string.Format("#{0:X2}{1:X2}{2:X2}",
                                    Math.Max(0, Math.Min(255, (int)Math.Round(rr * 255))),
                                    Math.Max(0, Math.Min(255, (int)Math.Round(rg2 * 255))),
                                    Math.Max(0, Math.Min(255, (int)Math.Round(rb2 * 255))));
                            double[] leader = LeaderOf(content);
                            // The form's /Matrix maps appearance points to page space as x' = a*x
                            // + c*y + e and y' = b*x + d*y + f; without one the identity is used.
                            // The radius is not transformed.
                            double[] mtx = new double[] { 1, 0, 0, 1, 0, 0 };
                            Match mm = Regex.Match(form, @"/Matrix\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]");
                            if (mm.Success)
                                for (int i = 0; i < 6; i++) mtx[i] = double.Parse(mm.Groups[i + 1].Value, CultureInfo.InvariantCulture);
                            double outerX = mtx[0] * outer[0] + mtx[2] * outer[1] + mtx[4], outerY = mtx[1] * outer[0] + mtx[3] * outer[1] + mtx[5];
                            // Converted to the display frame of the visible box, so the stored
                            // coordinates follow the page's rotation.
                            double[] outerD = PageToDisplay(outerX, outerY, box, rot);
                            double bx = outerD[0], bd = outerD[1], lx = bx, ly = bd;
                            // Of the leader's two endpoints, the one farther from the bubble
                            // centre becomes the tip; e.g. centre (0,0) with ends (5,0) and
                            // (40,30) gives squared distances 25 and 2500, so (40,30) is taken.
                            // Without a leader, the tip equals the bubble centre.
                            if (leader != null)
                            {
                                double dp1 = (leader[0] - outer[0]) * (leader[0] - outer[0]) + (leader[1] - outer[1]) * (leader[1] - outer[1]);
                                double dp2 = (leader[2] - outer[0]) * (leader[2] - outer[0]) + (leader[3] - outer[1]) * (leader[3] - outer[1]);
                                double lxp = dp1 >= dp2 ? leader[0] : leader[2];
                                double lyp = dp1 >= dp2 ? leader[1] : leader[3];
                                double lx2 = mtx[0] * lxp + mtx[2] * lyp + mtx[4], ly2 = mtx[1] * lxp + mtx[3] * lyp + mtx[5];
                                double[] leaderD = PageToDisplay(lx2, ly2, box, rot);
                                lx = leaderD[0]; ly = leaderD[1];
                            }
                            // The annotation's /Rect is kept only when it has positive width and
                            // height, and only for the removal list; it does not affect placement.
                            double[] aRect = null;
                            Match ar = Regex.Match(ao, @"/Rect\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]");
                            if (ar.Success) aRect = new[] { double.Parse(ar.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(ar.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(ar.Groups[3].Value, CultureInfo.InvariantCulture), double.Parse(ar.Groups[4].Value, CultureInfo.InvariantCulture) };
                            string prefix, num2, suffix;
                            SplitFullId(label, out prefix, out num2, out suffix);
                            // size is twice the radius with a floor of 6 on the radius, e.g.
                            // radius 4 gives 12. The empty id is replaced later, first during the
                            // merge and then by the final numbering.
                            var item = new Dictionary<string, object>
                            {
                                ["id"] = "", ["page"] = pi + 1,
                                ["bubbleX"] = Math.Round(bx, 2), ["bubbleY"] = Math.Round(bd, 2),
                                ["hasLeader"] = leader != null, ["leaderX"] = Math.Round(lx, 2), ["leaderY"] = Math.Round(ly, 2),
                                ["size"] = Math.Round(2 * Math.Max(outer[2], 6.0), 1), ["lineWidth"] = 2.0, ["fontSize"] = 0.0,
                                ["prefix"] = prefix, ["num"] = num2, ["suffix"] = suffix, ["borderStyle"] = border,
                                ["color"] = string.IsNullOrEmpty(color) ? "#E60000" : color, ["textColor"] = "", ["external"] = false
                            };
                            pr.Welds.Add(item);
                            // Only annotations with a non-empty /NM are listed here; the list
                            // reaches the save request as convertRemoveCAs.
                            if (!string.IsNullOrEmpty(caNm))
                                pr.CaRms.Add(new Dictionary<string, object> { ["page"] = pi + 1, ["t"] = caTag, ["nm"] = caNm });
                            if (aRect != null && aRect[2] > aRect[0] && aRect[3] > aRect[1])
                                pr.CaRects.Add(new Dictionary<string, object> { ["page"] = pi + 1, ["rect"] = aRect });
                        }
                        // The Circle/Line/FreeText fallback runs only when appearance streams
                        // produced no weld on this page; its exceptions are swallowed.
                        if (pr.Welds.Count == 0)
                        {
                            try { ScanTrioAnnots(B, annotRefs, pi + 1, box, rot, pr); }
                            catch { }
                        }
                    });
                // Results are merged one by one in page order, so weld order is the same whichever
                // worker finished first.
                for (int pi = 0; pi < pages.Count; pi++)
                {
                    PageScanResult pr = pageResults[pi];
                    if (pr == null) continue;
                    kept += pr.Kept;
                    if (pr.Welds.Count > 0)
                    {
                        foreach (var item in pr.Welds)
                        {
                            // This page-based id is temporary; the numbering loop after the
                            // marker-tail step overwrites it.
                            item["id"] = "px" + (pi + 1) + "_" + (welds.Count + 1);
                            welds.Add(item);
                        }
                    }
                    if (pr.CaRms.Count > 0) caRms.AddRange(pr.CaRms);
                    if (pr.CaRects.Count > 0) caRects.AddRange(pr.CaRects);
                    if (pr.Native.Count > 0) nativeEntries.AddRange(pr.Native);
                }
            }
            catch (Exception ex) { res["error"] = "扫描异常: " + ex.Message; return res; }
            // The marker tail is tried only when no annotation carried native data. The last
            // '%SoltaRexAnnotationData:' within the final 1,000,000 chars is used, with its Base64
            // payload read up to the next '%'.
            if (nativeEntries.Count == 0)
            {
                try
                {
                    string head = B.Length > 1000000 ? B.Substring(B.Length - 1000000) : B;
                    int mk = head.LastIndexOf("%SoltaRexAnnotationData:", StringComparison.Ordinal);
                    if (mk >= 0)
                    {
                        string b64 = head.Substring(mk + "%SoltaRexAnnotationData:".Length).Split('%')[0].Trim();
                        var js = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(System.Convert.FromBase64String(b64)));
                        if (js != null)
                        {
                            // The tail's scale defaults to 1.2 when it is absent, unparsable,
                            // zero, negative or NaN; a positive per-entry _s overrides it.
                            double ns1 = 1.2;
                            if (js.ContainsKey("scale"))
                                try { ns1 = System.Convert.ToDouble(js["scale"], CultureInfo.InvariantCulture); } catch { ns1 = 1.2; }
                            if (!(ns1 > 0)) ns1 = 1.2;
                            System.Collections.IEnumerable arr1 = null;
                            object annosObj;
                            if (js.TryGetValue("annotations", out annosObj) && annosObj is System.Collections.IEnumerable) arr1 = (System.Collections.IEnumerable)annosObj;
                            else if (js.TryGetValue("annos", out annosObj) && annosObj is System.Collections.IEnumerable) arr1 = (System.Collections.IEnumerable)annosObj;
                            if (arr1 != null)
                            {
                                HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal);
                                foreach (object o in arr1)
                                {
                                    Dictionary<string, object> a = o as Dictionary<string, object>;
                                    if (a == null) continue;
                                    if (a.ContainsKey("external") && System.Convert.ToBoolean(a["external"])) continue;
                                    string id1 = a.ContainsKey("id") && a["id"] != null ? System.Convert.ToString(a["id"]) : "";
                                    // Unlike the annotation path, tail entries need a non-empty
                                    // id, and each id is kept only once.
                                    if (id1.Length == 0 || !seenIds.Add(id1)) continue;
                                    double asc = ns1;
                                    if (a.ContainsKey("_s"))
                                    {
                                        try { double v1 = System.Convert.ToDouble(a["_s"], CultureInfo.InvariantCulture); if (v1 > 0) asc = v1; }
                                        catch { }
                                    }
                                    // Dividing by the scale returns coordinates to scale 1; e.g.
                                    // scale 1.2 and size 24 give 20.
                                    if (asc != 1.0)
                                    {
                                        foreach (string fk in new[] { "bubbleX", "bubbleY", "leaderX", "leaderY", "size" })
                                            if (a.ContainsKey(fk) && a[fk] != null)
                                                try { a[fk] = System.Convert.ToDouble(a[fk], CultureInfo.InvariantCulture) / asc; } catch { }
                                    }
                                    a.Remove("_s");
                                    // page is clamped into 1..page count, and a missing or
                                    // unparsable value becomes 1. E.g. page 0 gives 1, and page 99
                                    // in a 10-page file gives 10.
                                    if (a.ContainsKey("page"))
                                    {
                                        int pn1 = 1;
                                        try { pn1 = System.Convert.ToInt32(a["page"]); } catch { pn1 = 1; }
                                        a["page"] = Math.Max(1, Math.Min(pages.Count, pn1));
                                    }
                                    else a["page"] = 1;
                                    nativeEntries.Add(a);
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            // Final weld numbers continue after the native entries: with 3 native entries the
            // first weld gets num 4, id 'px<ms>_4' and uniqueCode HK0004. The timestamp is read
            // anew for each weld, so ids from one scan can carry different milliseconds.
            long talrolorMax = nativeEntries.Count;
            for (int i = 0; i < welds.Count; i++)
            {
                long num = talrolorMax + i + 1;
                welds[i]["id"] = "px" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "_" + num;
                welds[i]["uniqueCode"] = "HK" + num.ToString("D4");
            }
            res["ok"] = true; res["welds"] = welds; res["kept"] = kept;
            res["nativeAnnos"] = nativeEntries; res["caRms"] = caRms; res["caRects"] = caRects;
            if (progress != null) progress(46, "正在整理焊口数据…");
            try
            {
                if (scanKey != null && scanSig != null)
                {
                    lock (scanCacheLock)
                    {
                        // At most four results are cached: once more than three exist, the cache
                        // is emptied before the new one is stored.
                        if (scanCache.Count > 3) scanCache.Clear();
                        scanCache[scanKey] = new KeyValuePair<string, Dictionary<string, object>>(scanSig, res);
                    }
                }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// Carries the source's marker tail onto the converted output and appends the converted
        /// entries, so the output keeps both. Returns the number of entries written.
        /// </summary>
        private static int CarryMarker(string srcPath, string outPath, List<Dictionary<string, object>> annots)
        {
            // Any exception leaves carried at 0 and is not rethrown; only the log entry below
            // records the outcome.
            int carried = 0;
            try
            {
                var ex0 = MarkerTail.Read(srcPath);
                var annos = new List<object>();
                var seenC = new HashSet<string>(StringComparer.Ordinal);
                // Source tail entries come first and keep their place. The scale defaults to 1.6
                // when it is missing or not positive. Entries with an empty id are never
                // deduplicated.
                double cScale = 1.6;
                if (ex0 != null)
                {
                    try { if (ex0.ContainsKey("scale")) cScale = System.Convert.ToDouble(ex0["scale"], CultureInfo.InvariantCulture); } catch { }
                    if (cScale <= 0) cScale = 1.6;
                    var arr = ex0.ContainsKey("annotations") ? ex0["annotations"] as System.Collections.IEnumerable : null;
                    if (arr != null) foreach (var item in arr)
                    {
                        var a = item as Dictionary<string, object>; if (a == null) continue;
                        string id = a.ContainsKey("id") ? System.Convert.ToString(a["id"]) : "";
                        if (id.Length > 0 && !seenC.Add(id)) continue;
                        annos.Add(a);
                    }
                }
                // Converted entries are copied before scaling, so the caller's dictionaries keep
                // their scale-1 values, and an id already in the source tail keeps the source
                // entry. Coordinates, size and lineWidth are multiplied by the scale; e.g. bubbleX
                // 100 at 1.6 becomes 160.
                foreach (var w in annots)
                {
                    string id = w.ContainsKey("id") ? System.Convert.ToString(w["id"]) : "";
                    if (id.Length > 0 && !seenC.Add(id)) continue;
                    var w2 = new Dictionary<string, object>(w);
                    if (Math.Abs(cScale - 1.0) > 1e-9)
                        foreach (string fk in new[] { "leaderX", "leaderY", "bubbleX", "bubbleY", "size", "lineWidth" })
                            if (w2.ContainsKey(fk) && w2[fk] != null)
                                try { w2[fk] = System.Convert.ToDouble(w2[fk], CultureInfo.InvariantCulture) * cScale; } catch { }
                    annos.Add(w2);
                }
                // The envelope keeps every other key of the source tail, replaces annotations,
                // sets schemaVersion 2, and adds empty defaults where keys are missing.
                var env = ex0 != null ? new Dictionary<string, object>(ex0) : new Dictionary<string, object>();
                env["annotations"] = annos; env["schemaVersion"] = 2;
                if (!env.ContainsKey("scale")) env["scale"] = cScale;
                if (!env.ContainsKey("weldParams")) env["weldParams"] = new List<object>();
                if (!env.ContainsKey("settings")) env["settings"] = new Dictionary<string, object>();
                // The count is reported only when the write returns more than zero.
                if (MarkerTail.Write(outPath, env) > 0) carried = annos.Count;
            }
            catch { }
            try { SaveLog.Write(new Dictionary<string, object> { ["ev"] = "wc-marker-carried", ["annos"] = carried, ["converted"] = annots.Count }, null); } catch { }
            return carried;
        }

        /// <summary>
        /// Converts srcPath into outPath through the backend. preScan lets a caller reuse a Scan
        /// result; it must carry ok, welds, kept, caRms and caRects as Scan produces them. Returns
        /// ok with welds, kept, out and carriedAnnos, or otherwise error and possibly reason.
        /// </summary>
        public static Dictionary<string, object> Convert(string srcPath, string outPath, IPdfCoreClient core,
            Action<int, string> progress = null, Dictionary<string, object> preScan = null)
        {
            var res = new Dictionary<string, object> { ["ok"] = false };
            var scan = preScan != null ? preScan : Scan(srcPath, progress);
            if (!System.Convert.ToBoolean(scan["ok"])) { res["error"] = scan.ContainsKey("error") ? System.Convert.ToString(scan["error"]) : "扫描失败"; return res; }
            var welds = (List<Dictionary<string, object>>)scan["welds"];
            var nativeList = scan.ContainsKey("nativeAnnos") && scan["nativeAnnos"] is List<Dictionary<string, object>>
                ? (List<Dictionary<string, object>>)scan["nativeAnnos"] : new List<Dictionary<string, object>>();
            if (welds.Count == 0 && nativeList.Count == 0) { res["error"] = "没有找到可转换的焊口标识（圆泡/形状+编号型）"; return res; }
            if (core == null || !core.Available) { res["error"] = "保存后端不可用"; return res; }
            if (progress != null) progress(50, "正在写入 " + (welds.Count + nativeList.Count) + " 个焊口…");
            var annots = new List<Dictionary<string, object>>(nativeList);
            // Native entries go first and win over a weld with the same id; an entry with an empty
            // id is always added.
            var seen = new HashSet<string>(nativeList.Select(a => a.ContainsKey("id") ? System.Convert.ToString(a["id"]) : ""));
            foreach (var w in welds)
            {
                string id = w.ContainsKey("id") ? System.Convert.ToString(w["id"]) : "";
                if (id.Length > 0 && !seen.Add(id)) continue;
                annots.Add(w);
            }
            // The request asks the backend to add annots at scale 1 and to remove the listed
            // source annotations and rectangles; the other lists are sent empty.
            var ann = new Dictionary<string, object>
            {
                ["scale"] = 1.0, ["annots"] = annots,
                ["stickers"] = new List<object>(), ["lines"] = new List<object>(), ["shapes"] = new List<object>(), ["texts"] = new List<object>(),
                ["clearPages"] = new List<object>(), ["dirty"] = false,
                ["convertRemoveCAs"] = scan["caRms"],
                ["removeAnnotRects"] = scan["caRects"]
            };
            string tmp = null; Dictionary<string, object> r = null;
            try
            {
                // The temporary JSON goes next to the output, whose directory is created, or else
                // next to the source, or else in the system temp folder. If writing there fails,
                // it is retried in the system temp folder. The name uses 8 hex chars of a new
                // GUID, written as UTF-8 without BOM.
                string dir = Path.GetDirectoryName(outPath);
                if (string.IsNullOrEmpty(dir)) dir = Path.GetDirectoryName(srcPath);
                string usedDir = null;
                try { if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); usedDir = dir; } } catch { }
                if (usedDir == null) usedDir = Path.GetTempPath();
                try
                {
                    tmp = Path.Combine(usedDir, "talrolor-ui-convert-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
                    File.WriteAllText(tmp, json.Serialize(ann), new UTF8Encoding(false));
                }
                catch
                {
                    try { if (tmp != null && File.Exists(tmp)) File.Delete(tmp); } catch { }
                    tmp = Path.Combine(Path.GetTempPath(), "talrolor-ui-convert-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
                    File.WriteAllText(tmp, json.Serialize(ann), new UTF8Encoding(false));
                }
                double convMb = 0;
                try { convMb = new FileInfo(srcPath).Length / 1048576.0; } catch { }
                if (progress != null)
                    progress(96, convMb >= 100 ? "正在写入文件（" + Math.Round(convMb) + " MB，大文件约需 1~3 分钟，请勿关闭程序）…" : "正在写入文件…");
                // Open and Save run under SaveService.KernelSaveGate so they are not interleaved
                // with other code holding that gate. Save is called only after Open reports ok,
                // and an Open failure yields rc -3.
                lock (SaveService.KernelSaveGate)
                {
                    var o = core.Open(srcPath, 0);
                    if (o == null || !Truthy(o, "ok")) r = new Dictionary<string, object> { ["ok"] = false, ["rc"] = -3, ["error"] = "open-fail: 打开文件失败（可能被占用），已中止转换" };
                    else r = core.Save(tmp, outPath, "full");
                }
            }
            catch (Exception ex) { r = new Dictionary<string, object> { ["ok"] = false, ["rc"] = -1, ["error"] = "convert-ex: " + ex.Message }; }
            // The temporary file is removed whether or not the save succeeded.
            try { if (tmp != null && File.Exists(tmp)) File.Delete(tmp); } catch { }
            if (r != null && Truthy(r, "ok"))
            {
                // The marker tail is carried only after the save, because it is written onto the
                // saved output file.
                int carried = CarryMarker(srcPath, outPath, annots);
                res["carriedAnnos"] = carried;
                res["ok"] = true; res["welds"] = welds.Count; res["kept"] = scan["kept"]; res["out"] = outPath;
                if (progress != null) progress(100, "转换完成");
            }
            else if (AuthNoticeModel.IsAuthDeny(r) && !convertAuthRetried)
            {
                // On an authorization denial, one retry is made. The license is refreshed and, if
                // that reports ok, the request is rewritten to a new temporary file beside the
                // source and the open-and-save is repeated. On success the result is returned at
                // once.
                convertAuthRetried = true;
                try
                {
                    try { SaveLog.Write(new Dictionary<string, object> { ["ev"] = "wc-convert-authdeny-retry", ["file"] = srcPath }, null); } catch { }
                    var ref1 = LicenseCenter.Refresh(false);
                    if (ref1 != null && Truthy(ref1, "ok"))
                    {
                        string tmp2 = null;
                        try
                        {
                            string d = Path.GetDirectoryName(srcPath);
                            string ud = null;
                            try { if (!string.IsNullOrEmpty(d)) { Directory.CreateDirectory(d); ud = d; } } catch { }
                            if (ud == null) ud = Path.GetTempPath();
                            try
                            {
                                tmp2 = Path.Combine(ud, "talrolor-ui-convert-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
                                File.WriteAllText(tmp2, json.Serialize(ann), new UTF8Encoding(false));
                            }
                            catch
                            {
                                try { if (tmp2 != null && File.Exists(tmp2)) File.Delete(tmp2); } catch { }
                                tmp2 = Path.Combine(Path.GetTempPath(), "talrolor-ui-convert-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
                                File.WriteAllText(tmp2, json.Serialize(ann), new UTF8Encoding(false));
                            }
                        }
                        catch { }
                        if (tmp2 != null)
                        {
                            lock (SaveService.KernelSaveGate)
                            {
                                var o = core.Open(srcPath, 0);
                                if (o == null || !Truthy(o, "ok")) r = new Dictionary<string, object> { ["ok"] = false, ["rc"] = -3, ["error"] = "open-fail: 打开文件失败（可能被占用），已中止转换" };
                                else r = core.Save(tmp2, outPath, "full");
                            }
                            try { if (File.Exists(tmp2)) File.Delete(tmp2); } catch { }
                            if (r != null && Truthy(r, "ok"))
                            {
                                res["carriedAnnos"] = CarryMarker(srcPath, outPath, annots);
                                res["ok"] = true; res["welds"] = welds.Count; res["kept"] = scan["kept"]; res["out"] = outPath;
                                if (progress != null) progress(100, "转换完成");
                                try { SaveLog.Write(new Dictionary<string, object> { ["ev"] = "wc-convert-authdeny-renew-ok", ["file"] = srcPath }, null); } catch { }
                                return res;
                            }
                        }
                        try { SaveLog.Write(new Dictionary<string, object> { ["ev"] = "wc-convert-authdeny-renew-fail", ["file"] = srcPath }, null); } catch { }
                    }
                }
                finally { convertAuthRetried = false; }
            }
            // On any failure, the backend's error and reason are passed through; with no backend
            // result, a default message is used.
            if (!Truthy(res, "ok"))
            {
                string err = r != null && r.ContainsKey("error") ? System.Convert.ToString(r["error"]) : "保存失败";
                res["error"] = err;
                if (r != null && r.ContainsKey("reason")) res["reason"] = r["reason"];
            }
            return res;
        }

        /// <summary>
        /// nativeIds is shared by all parallel page workers, so additions lock the set itself; the
        /// result is false when the id was already present.
        /// </summary>
        private static bool AddNativeId(HashSet<string> set, string id)
        {
            lock (set) return set.Add(id);
        }

        /// <summary>
        /// One per page, written only by the worker scanning that page and read after Parallel.For
        /// completes; Kept counts annotations left as they are.
        /// </summary>
        private sealed class PageScanResult
        {
            public int Page;
            public int Kept;
            public readonly List<Dictionary<string, object>> Welds = new List<Dictionary<string, object>>();
            public readonly List<Dictionary<string, object>> CaRms = new List<Dictionary<string, object>>();
            public readonly List<Dictionary<string, object>> CaRects = new List<Dictionary<string, object>>();
            public readonly List<Dictionary<string, object>> Native = new List<Dictionary<string, object>>();
        }

        // ---------------- PDF 解析辅助（Latin-1 文本 + flate） ----------------
        private static long RefOf(string s, string key)
        {
            // Finds the first occurrence of key that is not followed by a letter, digit or
            // underscore, so '/N' skips '/NM'. It then returns the first run of digits after it,
            // wherever that lies, and ignores the generation. E.g. '/Root 5 0 R' gives 5. Returns
            // -1 when the key or the digits are absent.
            int p = 0;
            while (true)
            {
                p = s.IndexOf(key, p, StringComparison.Ordinal);
                if (p < 0) return -1;
                int e = p + key.Length;
                if (e < s.Length && (char.IsLetterOrDigit(s[e]) || s[e] == '_')) { p = e; continue; }
                int i = e;
                while (i < s.Length && !char.IsDigit(s[i])) i++;
                if (i >= s.Length) return -1;
                int j = i;
                while (j < s.Length && char.IsDigit(s[j])) j++;
                long num; return long.TryParse(s.Substring(i, j - i), out num) ? num : -1;
            }
        }

        /// <summary>
        /// Returns the text from an object's header up to, but not including, its 'endobj', or
        /// empty. The indexed offset is used only when the first 32 chars of its line contain 'num
        /// gen obj'. Otherwise the first line feed followed by 'num gen obj' in the file is used.
        /// </summary>
        private static string ObjOf(string B, long objNum, int gen)
        {
            Dictionary<long, long> idx = objIdx;
            if (idx != null)
            {
                long st0;
                if (idx.TryGetValue(objNum * 1000L + gen, out st0) && st0 >= 0 && st0 < B.Length)
                {
                    int lend = (int)st0;
                    while (lend < B.Length && B[lend] != '\n' && B[lend] != '\r') lend++;
                    string head = B.Substring((int)st0, Math.Min(lend - (int)st0, 32));
                    if (head.IndexOf(objNum + " " + gen + " obj", StringComparison.Ordinal) >= 0)
                    {
                        int etIdx = B.IndexOf("endobj", (int)st0, StringComparison.Ordinal);
                        if (etIdx > 0) return B.Substring((int)st0, etIdx - (int)st0);
                    }
                }
            }
            string token = "\n" + objNum + " " + gen + " obj";
            int start = B.IndexOf(token, StringComparison.Ordinal);
            if (start < 0) return "";
            int end = B.IndexOf("endobj", start, StringComparison.Ordinal);
            return end < 0 ? "" : B.Substring(start, end - start);
        }

        /// <summary>
        /// Walks the page tree depth-first from node, in /Kids order, so list order gives page
        /// numbers 1, 2 and so on; parents maps each visited node to its parent.
        /// </summary>
        private static void CollectPages(string B, long node, List<KeyValuePair<long, string>> pages, Dictionary<long, long> parents)
        {
            CollectPages(B, node, pages, parents, new HashSet<long>(), -1L);
        }

        private static void CollectPages(string B, long node, List<KeyValuePair<long, string>> pages,
            Dictionary<long, long> parents, HashSet<long> visited, long parent)
        {
            // Stops at negative references, above 100,000 pages, and at any node already visited,
            // which breaks reference cycles.
            if (node < 0 || pages.Count > 100000) return;
            if (!visited.Add(node)) return;
            if (parent >= 0 && parents != null) parents[node] = parent;
            string obj = ObjOf(B, node, 0);
            if (obj.Length == 0) return;
            // A node is a leaf page when it has /Type /Page but not /Type /Pages, with or without
            // the space.
            if (!(obj.IndexOf("/Type/Pages", StringComparison.Ordinal) >= 0 || obj.IndexOf("/Type /Pages", StringComparison.Ordinal) >= 0)
                && (obj.IndexOf("/Type /Page", StringComparison.Ordinal) >= 0 || obj.IndexOf("/Type/Page", StringComparison.Ordinal) >= 0))
            {
                pages.Add(new KeyValuePair<long, string>(node, obj));
                return;
            }
            int kids = obj.IndexOf("/Kids", StringComparison.Ordinal);
            if (kids < 0) return;
            // Only the first bracketed array after /Kids is read, and its references are followed
            // in order.
            int br = obj.IndexOf('[', kids);
            if (br < 0) return;
            int end = obj.IndexOf(']', br);
            if (end < 0) end = obj.Length;
            string arr = obj.Substring(br + 1, end - br - 1);
            foreach (Match m in Regex.Matches(arr, @"(\d+)\s+\d+\s+R")) CollectPages(B, long.Parse(m.Groups[1].Value), pages, parents, visited, node);
        }

        /// <summary>
        /// Returns the first literal string after key with its escapes decoded: \n, \r, \t, up to
        /// three octal digits (e.g. \101 becomes 'A'), and any other escaped char taken as is. The
        /// match ends at the first ')', so a string containing parentheses is cut there. Returns
        /// empty when the key is absent.
        /// </summary>
        private static string PdfStr(string obj, string key)
        {
            Match m = Regex.Match(obj, Regex.Escape(key) + @"\s*\(([^)]*)\)");
            if (!m.Success) return "";
            string raw = m.Groups[1].Value;
            StringBuilder sb = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\\' && i + 1 < raw.Length)
                {
                    char n = raw[++i];
                    if (n == 'n') sb.Append('\n'); else if (n == 'r') sb.Append('\r'); else if (n == 't') sb.Append('\t');
                    else if (n >= '0' && n <= '7')
                    {
                        int v2 = n - '0';
                        for (int k = 0; k < 2 && i + 1 < raw.Length && raw[i + 1] >= '0' && raw[i + 1] <= '7'; k++) v2 = v2 * 8 + (raw[++i] - '0');
                        sb.Append((char)v2);
                    }
                    else sb.Append(n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads a direct four-number array after key. It returns null unless x1 &gt; x0 and y1
        /// &gt; y0, so an inverted or empty box makes the caller look further up the chain.
        /// </summary>
        private static double[] BoxOf(string pg, string key)
        {
            Match m = Regex.Match(pg, Regex.Escape(key) + @"\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]");
            if (!m.Success) return null;
            double[] v = new double[4];
            for (int i = 0; i < 4; i++) v[i] = double.Parse(m.Groups[i + 1].Value, CultureInfo.InvariantCulture);
            return (v[2] > v[0] && v[3] > v[1]) ? v : null;
        }

        /// <summary>
        /// Inflates only when the object text mentions /FlateDecode or /Flate. The first two bytes,
        /// the zlib header, are skipped and the rest is read as raw deflate. On error, or with
        /// fewer than two bytes, the input is returned unchanged.
        /// </summary>
        private static byte[] Inflate(byte[] data, string objText)
        {
            bool flate = objText.IndexOf("/FlateDecode", StringComparison.Ordinal) >= 0 || objText.IndexOf("/Flate", StringComparison.Ordinal) >= 0;
            if (!flate) return data;
            try
            {
                if (data.Length < 2) return data;
                using (MemoryStream ms = new MemoryStream(data, 2, data.Length - 2))
                using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
                using (MemoryStream outMs = new MemoryStream()) { ds.CopyTo(outMs); return outMs.ToArray(); }
            }
            catch { return data; }
        }

        /// <summary>
        /// Collects every point of every 'c' curve operator and returns the centre and radius of
        /// their bounding box, the radius being half the larger side. Fewer than four points, as
        /// from a single curve, gives null. E.g. curves spanning x -10..10 and y -10..10 give
        /// centre (0,0) and radius 10.
        /// </summary>
        private static double[] CircleOf(string s)
        {
            List<double> xs = new List<double>(), ys = new List<double>();
            foreach (Match m in Regex.Matches(s, @"([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+c(?![A-Za-z])"))
                for (int i = 1; i <= 6; i += 2)
                {
                    xs.Add(double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture));
                    ys.Add(double.Parse(m.Groups[i + 1].Value, CultureInfo.InvariantCulture));
                }
            if (xs.Count < 4) return null;
            double cx = (xs.Min() + xs.Max()) / 2, cy = (ys.Min() + ys.Max()) / 2, r = Math.Max((xs.Max() - xs.Min()) / 2, (ys.Max() - ys.Min()) / 2);
            return new[] { cx, cy, r };
        }

        /// <summary>
        /// Centre and half-size of a polygon's bounding box; N is its vertex count.
        /// </summary>
        private sealed class PolyResult { public double Cx, Cy, R; public int N; }

        /// <summary>
        /// Splits path operators into subpaths at each 'm' and 'h' and keeps the one with the most
        /// vertices; the first wins a tie. A vertex is the moveto point plus each lineto, so a
        /// triangle drawn with an explicit line back to its start counts 4. Fewer than 3 gives
        /// null.
        /// </summary>
        private static PolyResult PolyOf(string s)
        {
            var cur = new List<double[]>();
            var best = new List<double[]>();
            Action flush = delegate { if (cur.Count > best.Count) best = new List<double[]>(cur); cur = new List<double[]>(); };
            foreach (Match m in Regex.Matches(s, @"([-\d.]+)\s+([-\d.]+)\s+m(?![A-Za-z])|([-\d.]+)\s+([-\d.]+)\s+l(?![A-Za-z])|h(?![A-Za-z])"))
            {
                if (m.Groups[1].Success) { flush(); cur.Add(new[] { double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) }); }
                else if (m.Groups[3].Success) cur.Add(new[] { double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) });
                else flush();
            }
            flush();
            if (best.Count < 3) return null;
            var xsP = best.Select(p => p[0]).ToList();
            var ysP = best.Select(p => p[1]).ToList();
            double x0 = xsP.Min(), x1 = xsP.Max(), y0 = ysP.Min(), y1 = ysP.Max();
            return new PolyResult { Cx = (x0 + x1) / 2, Cy = (y0 + y1) / 2, R = Math.Max((x1 - x0) / 2, (y1 - y0) / 2), N = best.Count };
        }

        /// <summary>
        /// Each pair of hex digits becomes a char with code 0..255. Zero bytes are dropped, so
        /// '0031' gives '1'. An invalid digit stops the conversion, and a trailing odd digit is
        /// ignored.
        /// </summary>
        private static string HexToStr(string hex)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i + 1 < hex.Length; i += 2)
            {
                int hi = HexVal(hex[i]), lo = HexVal(hex[i + 1]);
                if (hi < 0 || lo < 0) break;
                int v = (hi << 4) | lo;
                if (v != 0) sb.Append((char)v);
            }
            return sb.ToString();
        }

        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>
        /// Concatenates text from hex Tj, hex parts of TJ arrays and literal Tj, in that order
        /// rather than stream order, unescaping only \( and \). E.g. '&lt;3132&gt; Tj' gives '12'.
        /// NULs are removed and the result is trimmed.
        /// </summary>
        private static string LabelOf(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Match m in Regex.Matches(s, @"<([0-9A-Fa-f]+)>\s*Tj")) sb.Append(HexToStr(m.Groups[1].Value));
            foreach (Match m in Regex.Matches(s, @"\[([\s\S]*?)\]\s*TJ"))
                foreach (Match n in Regex.Matches(m.Groups[1].Value, @"<([0-9A-Fa-f]+)>")) sb.Append(HexToStr(n.Groups[1].Value));
            foreach (Match m in Regex.Matches(s, @"\(((?:[^()\\]|\\.)*)\)\s*Tj")) sb.Append(m.Groups[1].Value.Replace("\\(", "(").Replace("\\)", ")"));
            string label = sb.ToString();
            label = label.Replace("\0", "").Trim();
            return label;
        }

        /// <summary>
        /// Matches a two-point path: a moveto, a lineto, an optional closepath, then a stroke or
        /// fill-and-stroke operator. Returns x1, y1, x2, y2 of the last such match in the stream,
        /// or null.
        /// </summary>
        private static double[] LeaderOf(string s)
        {
            double[] leader = null;
            foreach (Match m in Regex.Matches(s, @"([-\d.]+)\s+([-\d.]+)\s+m(?![A-Za-z])\s+([-\d.]+)\s+([-\d.]+)\s+l(?![A-Za-z])(?:\s+h)?\s+[sSbB](?![A-Za-z])"))
                leader = new[] { double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) };
            return leader;
        }

        /// <summary>
        /// Returns the subtype with its slash, e.g. '/Circle', or empty when there is none.
        /// </summary>
        private static string SubtypeOf(string ao)
        {
            Match m = Regex.Match(ao, @"/Subtype\s*/([A-Za-z]+)");
            return m.Success ? "/" + m.Groups[1].Value : "";
        }

        private static string AuthorOf(string ao)
        {
            // Reads the first /T literal string, which may hold escaped parentheses, and trims it.
            Match m = Regex.Match(ao, @"/T\s*\(((?:[^()\\]|\\.)*)\)");
            if (!m.Success) return "";
            return m.Groups[1].Value.Replace("\\\\(", "(").Replace("\\\\)", ")").Trim();
        }

        private static double[] RectOfAnnot(string ao)
        {
            // Returns the four numbers in file order without checking them; callers reject empty
            // or inverted rects.
            Match m = Regex.Match(ao, @"/Rect\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s*\]");
            if (!m.Success) return null;
            return new[] {
                double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
                double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture)
            };
        }

        private static string ContentsOf(string ao)
        {
            // A hex /Contents is preferred: whitespace is removed, bytes are decoded by HexToStr
            // and NULs are stripped. Otherwise the literal form is unescaped, with line-break
            // escapes turned into spaces. E.g. '<3132>' gives '12'.
            Match m = Regex.Match(ao, @"/Contents\s*<([0-9A-Fa-f\s]+)>");
            if (m.Success)
            {
                try { string v = HexToStr(Regex.Replace(m.Groups[1].Value, @"\s+", "")).Replace("\0", "").Trim(); return v; } catch { }
            }
            Match m2 = Regex.Match(ao, @"/Contents\s*\(((?:[^()\\]|\\.)*)\)");
            if (!m2.Success) return "";
            string raw = m2.Groups[1].Value;
            raw = raw.Replace("\\(", "(").Replace("\\)", ")").Replace("\\\\", "\\").Replace("\\n", " ").Replace("\\r", " ").Replace("\\t", " ");
            string value = raw.Replace("\0", "").Trim();
            return value;
        }

        /// <summary>
        /// 无 CA 的三件套是 Circle + 邻近 Line + FreeText(数字)：
        /// Circle → 邻近 Line 还原引线端点 + 数字 FreeText 作为编号 → 标记。
        /// </summary>
        private static void ScanTrioAnnots(string B, List<long> arefs, int pageNo, double[] box, int rot, PageScanResult pRes)
        {
            // Annotations are sorted by subtype into circles, lines and free texts; any without a
            // /Rect, or with an empty or inverted one, is ignored.
            if (box == null || arefs == null || arefs.Count == 0) return;
            var circles = new List<Dictionary<string, object>>();
            var lines = new List<Dictionary<string, object>>();
            var texts = new List<Dictionary<string, object>>();
            foreach (long rn in arefs)
            {
                string ao = ObjOf(B, rn, 0);
                if (ao.Length == 0) continue;
                string sub = SubtypeOf(ao);
                if (sub.Length == 0) continue;
                double[] rect = RectOfAnnot(ao);
                if (rect == null || rect[2] <= rect[0] || rect[3] <= rect[1]) continue;
                var e = new Dictionary<string, object> { { "rect", rect }, { "key", ContentsOf(ao) }, { "author", AuthorOf(ao) } };
                if (sub == "/Circle") circles.Add(e);
                else if (sub == "/Line") lines.Add(e);
                else if (sub == "/FreeText") texts.Add(e);
            }
            if (circles.Count == 0) return;
            // A usable number is 1 to 6 ASCII digits.
            Func<string, bool> isNum = delegate(string s) { return s.Length > 0 && s.Length <= 6 && Regex.IsMatch(s, @"^[0-9]+$"); };
            int made = 0;
            foreach (var c in circles)
            {
                double[] cRect = (double[])c["rect"];
                string cKey = System.Convert.ToString(c["key"] ?? "");
                double cx = (cRect[0] + cRect[2]) / 2, cy = (cRect[1] + cRect[3]) / 2;
                string label = "";
                foreach (var t in texts)
                {
                    double[] tRect = (double[])t["rect"];
                    string tKey = System.Convert.ToString(t["key"] ?? "");
                    // The number comes from /Contents, or else from a trailing '::digits' in /T. A
                    // text pairs when its centre lies in the circle's rect widened by 2 units. The
                    // first pairing text in annotation order wins, and one text may label several
                    // circles.
                    string key = tKey;
                    if (!isNum(key))
                    {
                        Match m = Regex.Match(System.Convert.ToString(t["author"] ?? ""), @"::\s*([0-9]{1,6})\s*$");
                        if (m.Success) key = m.Groups[1].Value;
                    }
                    bool inside = (tRect[0] + tRect[2]) / 2 >= cRect[0] - 2 && (tRect[0] + tRect[2]) / 2 <= cRect[2] + 2
                        && (tRect[1] + tRect[3]) / 2 >= cRect[1] - 2 && (tRect[1] + tRect[3]) / 2 <= cRect[3] + 2;
                    if (!isNum(key)) continue;
                    // A text whose contents equal the circle's non-empty contents also pairs,
                    // even when it is not inside.
                    if ((cKey.Length > 0 && string.Equals(tKey, cKey)) || inside) { label = key; break; }
                }
                if (label.Length == 0) continue;
                double[] leaderLo = null; double best = double.MaxValue;
                foreach (var l in lines)
                {
                    string lKey = System.Convert.ToString(l["key"] ?? "");
                    double[] lr = (double[])l["rect"];
                    double lcx = (lr[0] + lr[2]) / 2, lcy = (lr[1] + lr[3]) / 2;
                    double dd = (lcx - cx) * (lcx - cx) + (lcy - cy) * (lcy - cy);
                    // A line with the same non-empty contents as the circle wins outright.
                    // Otherwise the nearest line by centre distance is chosen.
                    if (cKey.Length > 0 && string.Equals(lKey, cKey)) { leaderLo = lr; best = -1; break; }
                    if (best > 0 && dd < best) { best = dd; leaderLo = lr; }
                }
                // A nearest line farther than 200 units (squared distance 40000) is not taken as a
                // leader; a contents-matched line is kept at any distance.
                if (leaderLo != null && best > 0 && best > 40000) leaderLo = null;
                double[] dispC = PageToDisplay(cx, cy, box, rot);
                double bx = dispC[0], bdy = dispC[1];
                double lx = bx, ly = bdy;
                if (leaderLo != null)
                {
                    // The tip is the corner of the line's rect farthest from the circle centre;
                    // e.g. centre (100,100) and rect 110,90..200,150 give (200,150) at squared
                    // distance 12500.
                    double[] cxsL = new double[] { leaderLo[0], leaderLo[2], leaderLo[0], leaderLo[2] };
                    double[] cysL = new double[] { leaderLo[1], leaderLo[1], leaderLo[3], leaderLo[3] };
                    double bestL = -1, lxL = leaderLo[0], lyL = leaderLo[1];
                    for (int i = 0; i < 4; i++)
                    {
                        double dd2 = (cxsL[i] - cx) * (cxsL[i] - cx) + (cysL[i] - cy) * (cysL[i] - cy);
                        if (dd2 > bestL) { bestL = dd2; lxL = cxsL[i]; lyL = cysL[i]; }
                    }
                    double[] dispLd = PageToDisplay(lxL, lyL, box, rot);
                    lx = dispLd[0]; ly = dispLd[1];
                }
                SplitFullId(label, out string prefix, out string num, out string suffix);
                // Size equals the circle rect's width, but at least 12; e.g. width 30 gives 30 and
                // width 8 gives 12.
                double size = Math.Max(2 * Math.Max((cRect[2] - cRect[0]) / 2, 6.0), 10.0);
                var item = new Dictionary<string, object>
                {
                    ["id"] = "", ["page"] = pageNo,
                    ["bubbleX"] = Math.Round(bx, 2), ["bubbleY"] = Math.Round(bdy, 2),
                    ["hasLeader"] = leaderLo != null, ["leaderX"] = Math.Round(lx, 2), ["leaderY"] = Math.Round(ly, 2),
                    ["size"] = Math.Round(size, 1), ["lineWidth"] = 2.0, ["fontSize"] = 0.0,
                    ["prefix"] = prefix, ["num"] = num, ["suffix"] = suffix, ["borderStyle"] = "circle",
                    ["color"] = "#E60000", ["textColor"] = "", ["external"] = false
                };
                pRes.Welds.Add(item);
                made++;
                // At most 5000 welds are made per page.
                if (made >= 5000) break;
            }
        }

        /// <summary>
        /// Maps a page-space point to display coordinates relative to the box: for rotation 0, y is
        /// measured downward from the top, and for 90, 180 and 270 the axes are swapped or
        /// mirrored. Any other rotation uses the 0 case. E.g. box 0,0,600,800 and point (100,700)
        /// give (100,100) at rotation 0 and (700,100) at 90.
        /// </summary>
        internal static double[] PageToDisplay(double px, double py, double[] box, int rot)
        {
            int r = ((rot % 360) + 360) % 360;
            double w = box[2] - box[0], h = box[3] - box[1];
            double rx = px - box[0], ry = py - box[1];
            if (r == 90) return new[] { ry, rx };
            if (r == 180) return new[] { w - rx, ry };
            if (r == 270) return new[] { h - ry, w - rx };
            return new[] { rx, h - ry };
        }

        /// <summary>
        /// Inverse of PageToDisplay for the same box and rotation; e.g. (100,100) at rotation 0 in
        /// box 0,0,600,800 gives back (100,700).
        /// </summary>
        internal static double[] DisplayToPage(double u, double v, double[] box, int rot)
        {
            int r = ((rot % 360) + 360) % 360;
            double w = box[2] - box[0], h = box[3] - box[1];
            double rx, ry;
            if (r == 90) { rx = v; ry = u; }
            else if (r == 180) { rx = w - u; ry = v; }
            else if (r == 270) { rx = w - v; ry = h - u; }
            else { rx = u; ry = h - v; }
            return new[] { rx + box[0], ry + box[1] };
        }

        /// <summary>
        /// Splits at the last run of digits: the prefix is everything before it and the suffix is
        /// the trailing non-digits. E.g. 'W-12A' gives 'W-', '12', 'A', and 'A12B3' gives 'A12B',
        /// '3', ''. A label without digits goes entirely into num.
        /// </summary>
        private static void SplitFullId(string label, out string prefix, out string num, out string suffix)
        {
            Match m = Regex.Match(label ?? "", @"^(.*?)(\d+)(\D*)$");
            if (m.Success) { prefix = m.Groups[1].Value; num = m.Groups[2].Value; suffix = m.Groups[3].Value; }
            else { prefix = ""; num = label ?? ""; suffix = ""; }
        }

        /// <summary>
        /// A null dictionary or missing key gives false, and a bool is used as is. Any other value
        /// goes through Convert.ToInt32, so 1 is true, and 0 or null is false.
        /// </summary>
        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            object v = d[k];
            if (v is bool) return (bool)v;
            return System.Convert.ToInt32(v) != 0;
        }
    }
}
