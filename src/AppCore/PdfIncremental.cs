/*
 * Appends an incremental update to a PDF that uses a classic cross-reference table, storing one
 * hex payload per page under that page's /PieceInfo, and reads those payloads back. EmbedPieceInfo
 * first calls ParseXref, which follows startxref and the /Prev chain into an object-to-offset map
 * plus /Size and /Root. PageObjNums then walks from the root's /Pages through /Kids to list pages
 * in document order. Each page dictionary is found with ReadObjDict, rewritten with a new entry
 * and appended after the untouched original bytes, followed by a new xref section whose trailer
 * chains back through /Prev. ReadPieceJsons ignores the xref and scans raw bytes for the marker,
 * while DebugXref prints each parsing stage.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace TelsaTro.AppCore {
    public static class PdfIncremental {
        // ---- 字节工具 ----
        static long FindBytes(byte[] buf, byte[] needle, long from) {
            for (long i = from; i + needle.Length <= buf.Length; i++) {
                bool ok = true;
                for (int j = 0; j < needle.Length; j++) { if (buf[i + j] != needle[j]) { ok = false; break; } }
                if (ok) return i;
            }
            return -1;
        }
        static long FindAscii(byte[] buf, string s, long from) { return FindBytes(buf, Encoding.ASCII.GetBytes(s), from); }

        static bool IsDigit(byte b) { return b >= 48 && b <= 57; }
        /// <summary>
        /// Skips space, CR, LF and tab (not NUL, unlike SkipWs), then reads unsigned decimal digits
        /// and leaves i on the first non-digit; with no digit it returns 0, so "  12 0 R" from i=0
        /// yields 12 with i=4.
        /// </summary>
        static long ParseNum(byte[] buf, ref long i) {
            while (i < buf.Length && (buf[i] == 32 || buf[i] == 13 || buf[i] == 10 || buf[i] == 9)) i++;
            long v = 0;
            while (i < buf.Length && IsDigit(buf[i])) { v = v * 10 + (buf[i] - 48); i++; }
            return v;
        }
        /// <summary>
        /// Also skips NUL bytes, which ParseNum does not.
        /// </summary>
        static void SkipWs(byte[] buf, ref long i) {
            while (i < buf.Length && (buf[i] == 32 || buf[i] == 13 || buf[i] == 10 || buf[i] == 9 || buf[i] == 0)) i++;
        }

        /// <summary>
        /// Size and RootNum/RootGen come from the first trailer that has them, which is the newest;
        /// StartXref is the newest section's offset and becomes /Prev in the appended trailer.
        /// </summary>
        class Xref {
            public long StartXref;
            public long Size;
            public long RootNum;
            public long RootGen;
            /// <summary>
            /// Holds the offset field of both in-use and free entries.
            /// </summary>
            public Dictionary<long, long> Offsets = new Dictionary<long, long>(); // objNum -> offset
        }

        // ---- 解析 classic xref 表与 trailer（沿 /Prev 读到最早一节；同号对象以较新一节为准）----
        static Xref ParseXref(byte[] buf) {
            try {
                // The last startxref in the tail names the newest xref section.
                long sx = -1;
                // Only the last 4096 bytes are searched, and each later match overwrites sx, so sx
                // ends on the final occurrence.
                for (long f = FindAscii(buf, "startxref", Math.Max(0, buf.Length - 4096)); f >= 0; f = FindAscii(buf, "startxref", f + 9)) sx = f;
                if (sx < 0) return null;
                long k = sx + 9;
                long xofs = ParseNum(buf, ref k);
                var xr = new Xref { StartXref = xofs };
                int sections = 0;
            // Each /Prev jump returns here; an offset outside the file or more than 1000 sections
            // ends the walk with null, so a cyclic /Prev chain cannot loop forever.
            section:
                if (xofs <= 0 || xofs >= buf.Length || ++sections > 1000) return null;
                long p = xofs, prev = 0;
                SkipWs(buf, ref p);
                // Requires the literal keyword "xref" at the offset, so a file whose startxref
                // points at a cross-reference stream is rejected here.
                if (p + 4 > buf.Length || Encoding.ASCII.GetString(buf, (int)p, 4) != "xref") return null;
                p += 4;
                int guardSub = 0;
                while (true) {
                    if (++guardSub > 200000) return null;
                    SkipWs(buf, ref p);
                    // Subsection headers repeat until the "trailer" keyword is reached.
                    if (p + 7 <= buf.Length && Encoding.ASCII.GetString(buf, (int)p, 7) == "trailer") break;
                    long start = ParseNum(buf, ref p);
                    long cnt = ParseNum(buf, ref p);
                    if (cnt <= 0 || cnt > 1000000) return null;
                    // Each entry is "offset gen n|f"; the generation is read and discarded, and
                    // the type letter is just stepped over.
                    for (long n = 0; n < cnt; n++) {
                        SkipWs(buf, ref p);
                        long off = ParseNum(buf, ref p);
                        long gen = ParseNum(buf, ref p);
                        SkipWs(buf, ref p);
                        if (p < buf.Length && (buf[p] == 'n' || buf[p] == 'f')) p++;
                        // Sections are read newest first, so the first offset stored wins: if
                        // object 5 is at 900 in the newest section and at 300 in an older one, the
                        // map keeps 900.
                        if (!xr.Offsets.ContainsKey(start + n)) xr.Offsets[start + n] = off;
                    }
                }
                p += 7;
                SkipWs(buf, ref p);
                if (p < buf.Length && buf[p] == '<') p++;
                if (p < buf.Length && buf[p] == '<') p++;
                int guard = 0;
                // Walks the trailer key by key; bytes that do not start a key, such as the "R"
                // after /Root's numbers, are passed one at a time.
                while (p < buf.Length - 1) {
                    if (++guard > 200000) return null;
                    SkipWs(buf, ref p);
                    if (p + 1 >= buf.Length) break;
                    if (buf[p] == '>' && buf[p + 1] == '>') break;
                    if (buf[p] == '/') {
                        p++; long ns = p;
                        while (p < buf.Length && buf[p] != ' ' && buf[p] != 13 && buf[p] != 10 && buf[p] != '>' && buf[p] != '/') p++;
                        string key = Encoding.ASCII.GetString(buf, (int)ns, (int)(p - ns));
                        // /Size and /Root are kept only from the newest trailer, while prev is
                        // overwritten by each section's own /Prev.
                        if (key == "Size") { SkipWs(buf, ref p); long size = ParseNum(buf, ref p); if (xr.Size == 0) xr.Size = size; }
                        else if (key == "Prev") { SkipWs(buf, ref p); prev = ParseNum(buf, ref p); }
                        else if (key == "Root") { SkipWs(buf, ref p); long root = ParseNum(buf, ref p), gen = ParseNum(buf, ref p); if (xr.RootNum == 0) { xr.RootNum = root; xr.RootGen = gen; } }
                        else {
                            // 非我们关心的值（如 /Type /XRef 或间接引用）：跳过该值，绝不向前跳以免死循环
                            SkipWs(buf, ref p);
                            // An array value is skipped up to the first ']'.
                            if (p < buf.Length && buf[p] == '[') { p++; while (p < buf.Length && buf[p] != ']') p++; if (p < buf.Length) p++; }
                            else if (p < buf.Length && buf[p] == '<') {
                                // 字典 "<<...>>" 或 hex 串 "<...>"
                                int depth = 0;
                                // Counts each '<' and '>' byte separately, so a "<<...>>"
                                // dictionary and a "<...>" hex string both end when the count
                                // returns to zero.
                                while (p < buf.Length) { if (buf[p] == '<') depth++; else if (buf[p] == '>') { depth--; p++; if (depth <= 0) break; continue; } p++; }
                            }
                            else { while (p < buf.Length && buf[p] != ' ' && buf[p] != 13 && buf[p] != 10) p++; }
                        }
                    } else p++;
                }
                // prev was reset to 0 for this section, so a section without /Prev ends the chain.
                if (prev > 0) { xofs = prev; goto section; }
                // A chain whose trailers never gave /Root or /Size is rejected.
                if (xr.RootNum == 0 || xr.Size == 0) return null;
                return xr;
            } catch { return null; }
        }

        /// <summary>The index of the "&gt;&gt;" that closes the dictionary opened by the "&lt;&lt;" at k (strings skipped), or -1.</summary>
        static long DictEnd(byte[] buf, long k) {
            // k must sit on "<<". Hex strings are skipped to their '>' and literal strings to
            // their balancing ')', so brackets inside them do not change depth; for "<< /A <</B
            // 1>> >>" at 0, depth goes 1, 2, 1, 0 and the index of the final ">>" is returned.
            long depth = 0;
            while (k < buf.Length) {
                if (buf[k] == '<') {
                    if (k + 1 < buf.Length && buf[k + 1] == '<') { depth++; k += 2; }
                    else { k++; while (k < buf.Length && buf[k] != '>') k++; k++; }
                } else if (buf[k] == '>') {
                    if (k + 1 < buf.Length && buf[k + 1] == '>') { depth--; if (depth == 0) return k; k += 2; continue; }
                    k++;
                } else if (buf[k] == '(') {
                    int pd = 1; k++;
                    // A backslash skips the escaped byte, so "\(" and "\)" do not change the
                    // parenthesis count.
                    while (k < buf.Length && pd > 0) { if (buf[k] == '\\') { k += 2; continue; } if (buf[k] == '(') pd++; else if (buf[k] == ')') pd--; k++; }
                } else k++;
            }
            return -1;
        }

        // 读取一个间接对象的字典体：返回 (innerStart, innerEndEx, objNum)
        static bool ReadObjDict(byte[] buf, long offset, out long innerStart, out long innerEndEx, out long objNum) {
            // Expects "num gen obj" then "<<"; innerStart is just past "<<" and innerEndEx is the
            // index of the closing ">>", so buf[innerStart, innerEndEx) is the body without
            // delimiters.
            innerStart = innerEndEx = -1; objNum = -1;
            try {
                long k = offset; SkipWs(buf, ref k);
                objNum = ParseNum(buf, ref k);
                ParseNum(buf, ref k); // gen
                SkipWs(buf, ref k);
                if (k + 3 > buf.Length || Encoding.ASCII.GetString(buf, (int)k, 3) != "obj") return false;
                k += 3; SkipWs(buf, ref k);
                // 字典必须以 "<<" 开始（间接对象的 value 可能是流，这里不处理）
                if (k + 1 >= buf.Length || buf[k] != '<' || buf[k + 1] != '<') return false;
                innerStart = k + 2;
                long endDict = DictEnd(buf, k);
                // An empty "<<>>" gives endDict equal to innerStart and is treated as failure.
                if (endDict <= innerStart) return false;
                innerEndEx = endDict;
                return true;
            } catch { return false; }
        }

        // 沿 /Root → /Pages 的 /Kids 树收集页面对象编号（深度优先，按文档页序）
        static List<long> PageObjNums(byte[] buf, Xref x) {
            List<long> pages = new List<long>();
            HashSet<long> seen = new HashSet<long>();
            // q is used as a stack, and seen stops cycles and repeated nodes from being visited
            // twice.
            var q = new List<long>();
            try {
                if (!x.Offsets.TryGetValue(x.RootNum, out long rootOfs)) return pages;
                if (!ReadObjDict(buf, rootOfs, out long a, out long b, out _)) return pages;
                string rootInner = Encoding.ASCII.GetString(buf, (int)a, (int)(b - a));
                // /Pages is only recognised as an indirect reference in the root dictionary.
                var m = Regex.Match(rootInner, @"/Pages\s+(\d+)\s+\d+\s+R");
                if (!m.Success) return pages;
                q.Add(long.Parse(m.Groups[1].Value));
                while (q.Count > 0) {
                    long n = q[0]; q.RemoveAt(0);
                    if (!seen.Add(n)) continue;
                    if (!x.Offsets.TryGetValue(n, out long ofs)) continue;
                    if (!ReadObjDict(buf, ofs, out long s, out long e, out _)) continue;
                    string inner = Encoding.ASCII.GetString(buf, (int)s, (int)(e - s));
                    // The \b stops "/Type /Pages" from matching because "s" follows "Page"; a page
                    // node is recorded and its own /Kids, if any, are not followed.
                    if (Regex.IsMatch(inner, @"/Type\s*/Page\b")) { pages.Add(n); continue; }
                    // /Kids 中的引用按原顺序排到队首（递归树；页面判定靠 /Type /Page，避免漏掉深层页）
                    var kids = new List<long>();
                    foreach (Match km in Regex.Matches(inner, @"/Kids\s*\[([^\]]*)\]"))
                        foreach (Match mk in Regex.Matches(km.Groups[1].Value, @"(\d+)\s+\d+\s+R")) kids.Add(long.Parse(mk.Groups[1].Value));
                    // Pushing the kids in order at the front keeps document order: root kids [3,7]
                    // with node 3 having kids [4,5] leaves [4,5,7], giving pages 4, 5, 7.
                    q.InsertRange(0, kids);
                }
            } catch { }
            return pages;
        }

        /// <summary>The dictionary body buf[a, b) as text, without the key's entry when its value is a direct dictionary
        /// (as EmbedPieceInfo writes it; qpdf may rewrite the data as a literal string).</summary>
        static string WithoutDictEntry(byte[] buf, long a, long b, string key) {
            // Only the first ordinal occurrence of key is examined; if its value is not a "<<"
            // dictionary, the body comes back unchanged.
            string inner = Encoding.ASCII.GetString(buf, (int)a, (int)(b - a));
            int at = inner.IndexOf(key, StringComparison.Ordinal);
            if (at < 0) return inner;
            long k = a + at + key.Length;
            SkipWs(buf, ref k);
            long end = k + 1 < b && buf[k] == '<' && buf[k + 1] == '<' ? DictEnd(buf, k) : -1;
            // With a=100 and inner "/Type /Page /PieceInfo << /X 1 >> /Rotate 0", at=12 and
            // DictEnd gives 131, so 131+2-100-12 = 21 characters are removed, leaving "/Type /Page
            // /Rotate 0".
            return end < 0 || end + 2 > b ? inner : inner.Remove(at, (int)(end + 2 - a) - at);
        }

        /// <summary>在 classic xref 的 PDF 末尾追加增量更新，把 pieceHexes（与页面一一对应）作为各页
        /// /PieceInfo 的私有条目 /TALROLORWeld 写入。返回是否成功。失败不影响调用方（保留原文件）。</summary>
        public static bool EmbedPieceInfo(string path, List<string> pieceHexes, out string error) {
            error = null;
            try {
                byte[] orig = File.ReadAllBytes(path);
                Xref xref = ParseXref(orig);
                if (xref == null) { error = "xref 解析失败"; return false; }
                List<long> pages = PageObjNums(orig, xref);
                if (pages.Count == 0) { error = "页面列表解析失败"; return false; }
                // The original bytes are copied unchanged; the update only appends after them.
                var ms = new MemoryStream(); ms.Write(orig, 0, orig.Length);
                var offsets = new List<KeyValuePair<long, long>>();
                // Pages and hexes are paired by index and any surplus on either side is ignored; a
                // page that cannot be read is skipped and its hex is not written.
                for (int i = 0; i < pages.Count && i < pieceHexes.Count; i++) {
                    long n = pages[i];
                    if (!xref.Offsets.TryGetValue(n, out long ofs)) continue;
                    if (!ReadObjDict(orig, ofs, out long a, out long b, out long objNum)) continue;
                    // A page that already holds a /PieceInfo (an earlier export) gets the new one in its place.
                    string inner = WithoutDictEntry(orig, a, b, "/PieceInfo");
                    string add = "\n/PieceInfo << /TALROLORWeld <</Data <" + pieceHexes[i] + "> >> >>";
                    // The object number comes from the object header and the generation is written
                    // as 0.
                    string rec = objNum + " 0 obj\n<< " + inner.TrimEnd() + add + "\n>>\nendobj\n";
                    byte[] rb = Encoding.ASCII.GetBytes(rec);
                    // Records the byte position where the new "N 0 obj" starts, before it is
                    // written.
                    offsets.Add(new KeyValuePair<long, long>(n, ms.Length));
                    ms.Write(rb, 0, rb.Length);
                }
                long xrefAt = ms.Length;
                var sb = new StringBuilder();
                sb.Append("xref\n");
                // Object 0 heads the free list; each rewritten object then gets its own one-entry
                // subsection, and D10 keeps every entry at 20 bytes, such as "0000001234 00000 n
                // \n".
                sb.Append("0 1\n0000000000 65535 f \n");
                foreach (var kv in offsets) { sb.Append(kv.Key).Append(" 1\n"); sb.Append(kv.Value.ToString("D10")).Append(" 00000 n \n"); }
                // /Size is copied because no new object numbers are created, and /Prev chains
                // readers back to the previous newest section.
                sb.Append("trailer\n<< /Size ").Append(xref.Size).Append(" /Root ").Append(xref.RootNum).Append(" 0 R /Prev ").Append(xref.StartXref).Append(" >>\n");
                sb.Append("startxref\n").Append(xrefAt).Append("\n%%EOF\n");
                byte[] tail = Encoding.ASCII.GetBytes(sb.ToString());
                ms.Write(tail, 0, tail.Length);
                // The file is written only once all bytes are assembled, so an exception before
                // this line leaves it as it was.
                File.WriteAllBytes(path, ms.ToArray());
                return true;
            } catch (Exception e) { error = e.GetType().Name + ": " + e.Message; return false; }
        }

        /// <summary>扫描 PDF 字节流，读取各页 /PieceInfo/TALROLORWeld /Data 的 UTF-8 hex（未加密时可直接使用）。返回 JSON 字符串列表（与内嵌顺序一致）。</summary>
        public static List<string> ReadPieceJsons(string path) {
            var list = new List<string>();
            try {
                byte[] buf = File.ReadAllBytes(path);
                long p = 0;
                while (true) {
                    // Matches are taken in byte order, so objects replaced by a later update are
                    // still read, and repeated embedding yields both old and new payloads.
                    long a = FindAscii(buf, "/TALROLORWeld", p);
                    if (a < 0) break;
                    long b = FindAscii(buf, "/Data <", a + 8);
                    if (b < 0) break;
                    b += 7;
                    // The hex string ends at the first '>' after "/Data <".
                    long e = FindBytes(buf, new byte[] { (byte)'>' }, b);
                    if (e < 0) break;
                    byte[] hx = new byte[e - b];
                    Array.Copy(buf, b, hx, 0, e - b);
                    string s = Encoding.ASCII.GetString(hx).Trim();
                    try {
                        // An odd trailing digit is ignored; a non-hex pair throws, and only that
                        // entry is dropped before the scan continues.
                        byte[] bin = new byte[s.Length / 2];
                        for (int i = 0; i + 1 < s.Length; i += 2) bin[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
                        list.Add(Encoding.UTF8.GetString(bin));
                    } catch { }
                    // The next search resumes just past this payload's '>'.
                    p = e + 1;
                }
            } catch { }
            return list;
        }

        /// <summary>诊断：解析 xref 与页面对象，用于定位解析问题。</summary>
        public static int DebugXref(string path) {
            // Repeats ParseXref's first steps so the raw startxref offset and the bytes it points
            // at are printed even when parsing fails; returns 1 without startxref, 2 when
            // ParseXref fails, otherwise 0.
            byte[] orig = File.ReadAllBytes(path);
            long sx = -1;
            for (long f = FindAscii(orig, "startxref", Math.Max(0, orig.Length - 4096)); f >= 0; f = FindAscii(orig, "startxref", f + 9)) sx = f;
            Console.WriteLine("len=" + orig.Length + " startxref@=" + sx);
            if (sx < 0) return 1;
            long k = sx + 9; long xofs = ParseNum(orig, ref k);
            Console.WriteLine("xoff=" + xofs);
            long p = xofs; SkipWs(orig, ref p);
            string hd = p + 4 <= orig.Length ? Encoding.ASCII.GetString(orig, (int)p, 4) : "(short)";
            // CR and LF are escaped so the four bytes print on one line; a readable table shows
            // "xref".
            Console.WriteLine("k=" + p + " head4=[" + hd.Replace("\r", "\\r").Replace("\n", "\\n") + "]");
            Xref xr = ParseXref(orig);
            if (xr == null) { Console.WriteLine("ParseXref=null"); return 2; }
            Console.WriteLine("Size=" + xr.Size + " Root=" + xr.RootNum + " 条目=" + xr.Offsets.Count + " startxref=" + xr.StartXref);
            var pages = PageObjNums(orig, xr);
            Console.WriteLine("页面对象=" + string.Join(",", pages));
            if (xr.Offsets.TryGetValue(xr.RootNum, out long rofs)) {
                if (ReadObjDict(orig, rofs, out long a2, out long b2, out _)) Console.WriteLine("[dbg] rootInner=[" + Encoding.ASCII.GetString(orig, (int)a2, (int)(b2 - a2)) + "]");
            }
            // Prints each page's stored offset, or a marker when the map has none.
            foreach (var n in pages) Console.WriteLine("  obj " + n + " offset=" + (xr.Offsets.TryGetValue(n, out long o) ? o.ToString() : "(缺)"));
            return 0;
        }
    }
}
