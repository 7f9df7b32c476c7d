/*
 * Repairs table rows read by OCR where text has run into the wrong cell. Apply pads every row to
 * the widest row and reads the first row as a header when it looks like one, to find the number,
 * size, material and description columns. For each data row it trims a doubled or glued-on group
 * word, moves a trailing code and size token and a leading sequence number out of the description,
 * and inserts an empty group row carrying any split-off group word. Counts go into a Stats object
 * that is also kept in LastStats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelsaTro.AppCore
{
    public static class OcrRepair
    {
        /// <summary>
        /// Group headings matched case-insensitively at the start or end of a description; the
        /// loops below stop at the first word in this order that qualifies.
        /// </summary>
        static readonly string[] GroupWords = {
            "VALVES / IN-LINE ITEMS", "VALVES/IN-LINE ITEMS", "VALVES / IN-LINEITEMS",
            "INSTRUMENTS", "FITTINGS", "FLANGES", "GASKETS", "SUPPORTS", "BOLTS", "PIPE"
        };
        /// <summary>
        /// Final token, preceded by whitespace or the string start, that is a dimension pair such
        /// as "4x2", a metric size such as "M16x100" or "DN 50"; Match.Index sits on the leading
        /// space, so cutting there drops it too.
        /// </summary>
        static readonly Regex SizeTail = new Regex(@"(?:^|\s)(\d{1,3}\s?[Xx×]\s?\d{1,3}|M\d{1,2}\s?[Xx]\s?\d{2,3}|DN\s?\d{1,4}(?:\.\d)?)$", RegexOptions.Compiled);
        /// <summary>
        /// Final uppercase token with a hyphen, at least two characters before it and four after,
        /// e.g. "CS-A106B"; no IgnoreCase, so lowercase codes stay in place.
        /// </summary>
        static readonly Regex CodeTail = new Regex(@"(?:^|\s)([A-Z][A-Z0-9]{1,5}[A-Z0-9]*-[A-Z0-9][A-Z0-9-]{3,})$", RegexOptions.Compiled);
        /// <summary>
        /// Leading 1 to 4 digits, whitespace, then the rest: "12 GASKET" gives "12" and "GASKET".
        /// </summary>
        static readonly Regex SeqHead = new Regex(@"^\s*(\d{1,4})\s+(\S.*)$", RegexOptions.Compiled);

        /// <summary>
        /// True only when the text ends in a group word glued to what precedes it, e.g.
        /// "2\"FITTINGS" gives "FITTINGS"; the first word the text ends with decides, and a failed
        /// check returns false without trying the others.
        /// </summary>
        public static bool StripTailGroup(string text, out string group)
        {
            group = null;
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var u in GroupWords)
            {
                if (!text.EndsWith(u, StringComparison.OrdinalIgnoreCase)) continue;
                // At least four characters must come before the word, so a bare or nearly bare
                // group word is not reported.
                if (text.Length <= u.Length + 3) return false;
                char sep = text[text.Length - u.Length - 1];
                // A separator before the word means it already stands as its own token, as in "CS
                // PIPE", so it is not a merge.
                if (sep == ' ' || sep == ',' || sep == ';' || sep == '|' || sep == '/' || sep == '-' || sep == '\t') return false;
                group = u;
                return true;
            }
            return false;
        }

        public static bool Enabled
        {
            // Read on every access; any value except exactly "0", including unset, keeps repair
            // on.
            get { return Environment.GetEnvironmentVariable("talrolor_glm_repair") != "0"; }
        }

        public sealed class Stats
        {
            public int GroupSplit, GroupDedup, SizeMoved, CodeMoved, SeqMoved, GroupRowsAdded;
            public override string ToString()
            {
                return "分组拆分=" + GroupSplit + " 分组去重=" + GroupDedup
                     + " 尺寸归位=" + SizeMoved + " 代码归位=" + CodeMoved + " 序号归位=" + SeqMoved
                     + " 新增分组行=" + GroupRowsAdded;
            }
            /// <summary>
            /// GroupRowsAdded is left out because it only grows together with GroupSplit.
            /// </summary>
            public bool Any { get { return (GroupSplit + GroupDedup + SizeMoved + CodeMoved + SeqMoved) > 0; } }
        }

        /// <summary>
        /// Early exits return the input list itself and leave LastStats untouched; otherwise every
        /// row in the result is a new padded array.
        /// </summary>
        public static List<string[]> Apply(List<string[]> rows, out Stats stats)
        {
            stats = new Stats();
            if (rows == null || rows.Count == 0) return rows;
            if (!Enabled) return rows;
            int w = rows.Max(r => (r == null) ? 0 : r.Length);
            if (w <= 1 && rows.Count <= 2) return rows;
            bool hasH = LooksLikeHeader(rows[0]);
            int hIdx = hasH ? 0 : -1;
            string[] head = hasH ? rows[0] : null;
            // Padding the header to w gives every column a kind; with no header all columns are
            // "desc", so iNo, iSize and iMat stay -1 and only group handling runs.
            List<string> kinds = head != null
                ? RecognitionSession.ClassifyCols(head.Concat(Enumerable.Repeat("", Math.Max(0, w - head.Length))).ToArray())
                : Enumerable.Repeat("desc", w).ToList();
            int iNo = kinds.FindIndex(k => k == "no");
            int iSize = kinds.FindIndex(k => k == "size");
            int iMat = kinds.FindIndex(k => k == "material");
            // The description column is the "desc" column with the longest average data text; the
            // strict > keeps the leftmost on ties, so averages 3, 18, 18 pick column 1.
            int iDesc = -1; double bestLen = -1;
            for (int c = 0; c < w; c++)
            {
                string kind = (c < kinds.Count) ? kinds[c] : "desc";
                if (kind != "desc") continue;
                double sum = 0; int n = 0;
                for (int r2 = hIdx + 1; r2 < rows.Count; r2++)
                {
                    if (rows[r2] == null || c >= rows[r2].Length) continue;
                    sum += (rows[r2][c] ?? "").Length; n++;
                }
                double avg = n > 0 ? sum / n : 0;
                if (avg > bestLen) { bestLen = avg; iDesc = c; }
            }
            if (iDesc < 0) iDesc = 0;
            List<string[]> out2 = new List<string[]>(rows.Count + 8);
            string curGroup = null;
            for (int r = 0; r < rows.Count; r++)
            {
                if (r == hIdx)
                {
                    out2.Add(Pad(rows[r], w));
                    continue;
                }
                string[] src = Pad(rows[r], w);
                string desc = src[iDesc];
                // A description starting with a word written twice, such as "PIPEPIPE", loses one
                // copy.
                foreach (string u in GroupWords)
                {
                    if (desc.StartsWith(u + u, StringComparison.OrdinalIgnoreCase))
                    {
                        desc = desc.Substring(u.Length);
                        stats.GroupDedup++;
                        break;
                    }
                }
                string split = null;
                // Same glued-tail rule as StripTailGroup, except a word that fails moves on to the
                // next candidate.
                foreach (string u in GroupWords)
                {
                    if (!desc.EndsWith(u, StringComparison.OrdinalIgnoreCase)) continue;
                    if (desc.Length <= u.Length + 3) continue;
                    char sep = desc[desc.Length - u.Length - 1];
                    if (sep == ' ' || sep == ',' || sep == ';' || sep == '|' || sep == '/' || sep == '-' || sep == '\t') continue;
                    desc = desc.Substring(0, desc.Length - u.Length).TrimEnd();
                    split = u;
                    stats.GroupSplit++;
                    break;
                }
                // A code hidden behind a size needs two passes: "TEE A234-WPB1 4x2" moves "4x2"
                // first, then the code; a cell is only filled while empty, so the loop ends once a
                // pass moves nothing.
                for (int pass = 0; pass < 3; pass++)
                {
                    bool any = false;
                    if (iMat >= 0 && string.IsNullOrWhiteSpace(src[iMat]))
                    {
                        Match m = CodeTail.Match(desc);
                        if (m.Success)
                        {
                            src[iMat] = m.Groups[1].Value.Trim();
                            desc = desc.Substring(0, m.Index).TrimEnd();
                            stats.CodeMoved++;
                            any = true;
                        }
                    }
                    if (iSize >= 0 && string.IsNullOrWhiteSpace(src[iSize]))
                    {
                        Match m = SizeTail.Match(desc);
                        if (m.Success)
                        {
                            src[iSize] = m.Groups[1].Value.Trim();
                            desc = desc.Substring(0, m.Index).TrimEnd();
                            stats.SizeMoved++;
                            any = true;
                        }
                    }
                    if (!any) break;
                }
                // Runs after the tail moves, on whatever description remains.
                if (iNo >= 0 && string.IsNullOrWhiteSpace(src[iNo]))
                {
                    Match m = SeqHead.Match(desc);
                    if (m.Success) { src[iNo] = m.Groups[1].Value; desc = m.Groups[2].Value.TrimStart(); stats.SeqMoved++; }
                }
                src[iDesc] = desc;
                out2.Add(src);
                // The group row goes right after the row it came from and is skipped when it
                // repeats the current group, so consecutive rows ending in "FLANGES" add one
                // heading.
                if (split != null && !string.Equals(curGroup, split, StringComparison.OrdinalIgnoreCase))
                {
                    string[] grp = new string[w];
                    for (int q = 0; q < w; q++) grp[q] = "";
                    grp[iDesc] = split;
                    out2.Add(grp);
                    curGroup = split;
                    stats.GroupRowsAdded++;
                }
                else if (!string.IsNullOrWhiteSpace(desc) && IsPureGroupRow(src, iDesc))
                {
                    // Any row with only a description becomes the current group, so a later split
                    // of that same word adds no second heading.
                    curGroup = src[iDesc].Trim();
                }
            }
            LastStats = stats;
            return out2;
        }

        public static Stats LastStats = new Stats();

        static bool IsPureGroupRow(string[] row, int iDesc)
        {
            // Whitespace-only cells count as empty.
            for (int q = 0; q < row.Length; q++) if (q != iDesc && !string.IsNullOrWhiteSpace(row[q])) return false;
            return true;
        }

        static string[] Pad(string[] r, int width)
        {
            string[] o = new string[width];
            // Null rows and null cells become "", so later code can index and test cells without
            // null checks.
            for (int i = 0; i < width; i++) o[i] = (r != null && i < r.Length) ? (r[i] ?? "") : "";
            return o;
        }

        static bool LooksLikeHeader(string[] r)
        {
            if (r == null || r.Length == 0) return false;
            string s = string.Join("|", r).ToLowerInvariant();
            // Keywords are matched as substrings of the joined, lower-cased row: "Pt|No|Size"
            // scores 3 and counts as a header.
            string[] keys = { "pt", "no", "序号", "描述", "description", "size", "规格", "尺寸", "code", "代码", "commodity", "qty", "数量", "材料" };
            int hit = 0; foreach (var k in keys) if (s.Contains(k)) hit++;
            return hit >= 2;
        }
    }
}
