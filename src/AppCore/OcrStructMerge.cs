/*
 * Merges two readings of one table, engine rows and glm rows, into one list. Merge pads both to a
 * common width and maps each engine column to a glm column by classified kind, then by header
 * text, then by position. It pairs rows first by sequence number and then by a normalised
 * description key. Each engine data row yields one output row in engine order, and a paired row
 * takes glm text per cell unless that text is empty or much shorter. Unpaired glm rows go at the
 * end. NeedsEngine separately scores a row set for signs of broken structure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelsaTro.AppCore
{
    public static class OcrStructMerge
    {
        /// <summary>
        /// GroupStripped is counted but not printed by ToString; Note receives the ToString text at
        /// the end of Merge.
        /// </summary>
        public sealed class Stats
        {
            public int EngineRows, GlmRows, OutRows, MatchedRows;
            public int GlmTextPicked, EngineTextKept, EngineOnlyRows, GlmOnlyRows, GroupStripped;
            public string Note = "";
            public override string ToString()
            {
                return "引擎行=" + EngineRows + " GLM行=" + GlmRows + " 输出=" + OutRows
                     + " 行对齐=" + MatchedRows + " 取GLM=" + GlmTextPicked
                     + " 回退引擎=" + EngineTextKept + " 救回丢行=" + EngineOnlyRows
                     + " GLM独有=" + GlmOnlyRows;
            }
        }

        /// <summary>
        /// Returns true on the first sign of damage: a cell with a glued group word, a row two or
        /// more cells shorter than a header of four or more, or many sparse rows; any exception
        /// gives false.
        /// </summary>
        public static bool NeedsEngine(List<string[]> rows)
        {
            try
            {
                if (rows == null || rows.Count < 2) return false;
                int width = rows.Max(r => r == null ? 0 : r.Length);
                if (width < 3) return false;
                bool hasH = LooksLikeHeader(rows[0]);
                int hIdx = hasH ? 0 : -1;
                int dataW = hasH ? rows[0].Length : -1;
                int dataN = 0, ragged = 0;
                for (int r = 0; r < rows.Count; r++)
                {
                    if (r == hIdx) continue;
                    string[] src = rows[r];
                    if (src == null) continue;
                    int nonEmpty = 0;
                    foreach (string c in src) if (!string.IsNullOrWhiteSpace(c)) nonEmpty++;
                    if (nonEmpty == 0) continue;
                    dataN++;
                    // A row counts as sparse when two or fewer cells are filled in a table at
                    // least four wide.
                    if (nonEmpty <= 2 && width >= 4) ragged++;
                    foreach (string c in src)
                    {
                        string tail;
                        if (OcrRepair.StripTailGroup(c ?? "", out tail) && tail != null) return true;
                    }
                    // With a 6-cell header a 5-cell row passes, but a 4-cell row returns true.
                    if (dataW >= 4 && src.Length < dataW - 1) return true;
                }
                // With 4 data rows, 2 sparse ones suffice: 2*2 >= 4.
                if (dataN >= 3 && ragged * 2 >= dataN) return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Shared across calls and overwritten by each Merge that passes the empty-engine check.
        /// </summary>
        public static Stats LastStats = new Stats();

        /// <summary>
        /// Anything other than ASCII letters, digits and CJK unified ideographs is removed.
        /// </summary>
        static readonly Regex NonWord = new Regex(@"[^0-9A-Za-z\u4e00-\u9fff]+", RegexOptions.Compiled);

        public static bool Enabled
        {
            get
            {
                string v = Environment.GetEnvironmentVariable("talrolor_struct_merge");
                // Enabled unless the variable is exactly "0"; Merge does not read this property
                // itself.
                return v != "0";
            }
        }

        /// <summary>
        /// Normalised match key: "Gate Valve, 2\" CL150" becomes "GATEVALVE2CL150"; capping at 16
        /// makes long texts that differ only later compare equal.
        /// </summary>
        static string Key(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string t = NonWord.Replace(s, "").ToUpperInvariant();
            return t.Length > 16 ? t.Substring(0, 16) : t;
        }

        /// <summary>
        /// Out-of-range or negative indexes give "", which lets a missing column (-1) flow through
        /// without checks.
        /// </summary>
        static string Cell(string[] row, int idx)
        {
            if (row == null || idx < 0 || idx >= row.Length) return "";
            return row[idx] ?? "";
        }

        /// <summary>
        /// Returns null when there are no engine rows; null glm rows are treated as empty, so every
        /// engine row then passes through unmatched.
        /// </summary>
        public static List<string[]> Merge(List<string[]> engineRows, List<string[]> glmRows, out Stats st)
        {
            st = new Stats();
            if (glmRows == null) glmRows = new List<string[]>();
            if (engineRows == null || engineRows.Count == 0) return null;

            st.EngineRows = engineRows.Count; st.GlmRows = glmRows.Count;

            int we = engineRows.Max(r => r == null ? 0 : r.Length);
            int wg = glmRows.Count > 0 ? glmRows.Max(r => r == null ? 0 : r.Length) : 0;
            // W is at least 1 even when every row is empty.
            int W = Math.Max(we, Math.Max(wg, 1));

            bool hdrE = LooksLikeHeader(engineRows[0]);
            bool hdrG = glmRows.Count > 0 && LooksLikeHeader(glmRows[0]);
            int hE = hdrE ? 0 : -1, hG = hdrG ? 0 : -1;
            string[] headE = hdrE ? Pad(engineRows[0], W) : null;
            string[] headG = hdrG ? Pad(glmRows[0], W) : null;
            // The output header is the engine header if one was detected, otherwise the glm
            // header.
            string[] headBase = headE ?? headG;

            List<string> kE = KindOf(headE, W);
            List<string> kG = KindOf(headG, W);

            // map[c] is the glm column feeding engine column c, or -1; the used set lets each glm
            // column serve only one engine column.
            int[] map = new int[W];
            HashSet<int> used = new HashSet<int>();
            for (int c = 0; c < W; c++)
            {
                map[c] = -1;
                string kind = c < kE.Count ? kE[c] : "desc";
                // Non-"desc" kinds take the first unused glm column of the same kind.
                if (kind != "desc")
                {
                    for (int x = 0; x < W; x++)
                    {
                        if (used.Contains(x)) continue;
                        if ((x < kG.Count ? kG[x] : "desc") == kind) { map[c] = x; used.Add(x); break; }
                    }
                }
                if (map[c] >= 0) continue;
                // Header keys match by containment, so engine "QTY" finds glm "Qty (pcs)" via
                // "QTYPCS".
                if (headE != null && headG != null)
                {
                    string ke = Key(headE[c]);
                    if (ke.Length > 0)
                    {
                        for (int x = 0; x < W; x++)
                        {
                            if (used.Contains(x)) continue;
                            string kg = Key(headG[x]);
                            if (kg.Length > 0 && (kg.Contains(ke) || ke.Contains(kg))) { map[c] = x; used.Add(x); break; }
                        }
                    }
                }
                if (map[c] >= 0) continue;
                // Position is used only when the glm table is the widest, keeping column c on c if
                // still free.
                if (W == wg && !used.Contains(c)) { map[c] = c; used.Add(c); }
            }

            List<int> dataGi = new List<int>();
            for (int i = 0; i < glmRows.Count; i++) if (i != hG) dataGi.Add(i);
            List<int> dataEi = new List<int>();
            for (int i = 0; i < engineRows.Count; i++) if (i != hE) dataEi.Add(i);

            int noC = kE.FindIndex(k => k == "no");
            int noX = kG.FindIndex(k => k == "no");
            int descC = PickDescCol(engineRows, dataEi, kE, W);
            int descX = PickDescCol(glmRows, dataGi, kG, W);

            Dictionary<int, int> matched = new Dictionary<int, int>();
            HashSet<int> usedG = new HashSet<int>();
            // Sequence pairing needs a number column on the engine side; without one on the glm
            // side noX is -1, every key is "" and nothing pairs. Numbers compare after Trim only,
            // so "1" and "01" differ, and the first glm row wins a duplicate number.
            if (noC >= 0)
            {
                Dictionary<string, int> gByNo = new Dictionary<string, int>();
                foreach (int gi in dataGi)
                {
                    string k = Cell(glmRows[gi], noX >= 0 ? noX : -1).Trim();
                    if (k.Length > 0 && !gByNo.ContainsKey(k)) gByNo[k] = gi;
                }
                foreach (int ei in dataEi)
                {
                    string k = Cell(engineRows[ei], noC).Trim();
                    int gi;
                    if (k.Length > 0 && gByNo.TryGetValue(k, out gi) && !usedG.Contains(gi))
                    {
                        matched[ei] = gi; usedG.Add(gi); st.MatchedRows++;
                    }
                }
            }
            // Description pairing uses only glm rows not yet paired and keys of three or more
            // characters; the first glm row keeps a duplicated key.
            Dictionary<string, int> gByDesc = new Dictionary<string, int>();
            foreach (int gi in dataGi)
            {
                if (usedG.Contains(gi)) continue;
                string k = Key(Cell(glmRows[gi], descX));
                if (k.Length >= 3 && !gByDesc.ContainsKey(k)) gByDesc[k] = gi;
            }
            foreach (int ei in dataEi)
            {
                if (matched.ContainsKey(ei)) continue;
                string k = Key(Cell(engineRows[ei], descC));
                int gi;
                if (k.Length >= 3 && gByDesc.TryGetValue(k, out gi) && !usedG.Contains(gi))
                {
                    matched[ei] = gi; usedG.Add(gi); st.MatchedRows++;
                }
            }

            List<string[]> outRows = new List<string[]>(engineRows.Count + 4);
            if (headBase != null) outRows.Add(Pad(headBase, W));

            for (int oi = 0; oi < dataEi.Count; oi++)
            {
                int ei = dataEi[oi];
                string[] engP = Pad(engineRows[ei], W);
                int gi;
                // Unpaired engine rows are copied as they are.
                if (!matched.TryGetValue(ei, out gi))
                {
                    outRows.Add(engP);
                    st.EngineOnlyRows++;
                    continue;
                }
                string[] gxP = Pad(glmRows[gi], W);
                string[] merged = new string[W];
                for (int c = 0; c < W; c++)
                {
                    string e = engP[c] ?? "";
                    string g = map[c] >= 0 ? (Cell(gxP, map[c]) ?? "") : "";
                    // Per cell: empty glm text keeps engine text; glm text under 60% of the engine
                    // length keeps engine text too. With 10 engine characters, 5 glm characters
                    // (25 < 30) keeps engine and 6 (30 < 30 false) takes glm.
                    if (g.Length == 0)
                    {
                        merged[c] = e;
                        if (e.Length > 0) st.EngineTextKept++;
                        continue;
                    }
                    if (e.Length > 0 && g.Length * 5 < e.Length * 3)
                    {
                        merged[c] = e;
                        st.EngineTextKept++;
                        continue;
                    }
                    // In the description column a glued group word is cut from the glm text before
                    // use.
                    if (c == descC)
                    {
                        string tail;
                        if (OcrRepair.StripTailGroup(g, out tail) && tail != null)
                        {
                            g = g.Substring(0, g.Length - tail.Length).TrimEnd();
                            st.GroupStripped++;
                        }
                    }
                    merged[c] = g;
                    st.GlmTextPicked++;
                }
                outRows.Add(merged);
            }

            // Leftover glm rows come after all engine rows, in glm column order without applying
            // map.
            foreach (int gi in dataGi)
            {
                if (usedG.Contains(gi)) continue;
                outRows.Add(Pad(glmRows[gi], W));
                st.GlmOnlyRows++;
            }

            // OutRows includes the header row when one was added.
            st.OutRows = outRows.Count;
            st.Note = st.ToString();
            LastStats = st;
            return outRows;
        }

        /// <summary>
        /// Picks the "desc" column with the longest average text over the given data rows, leftmost
        /// on ties, and falls back to 0.
        /// </summary>
        static int PickDescCol(List<string[]> rows, List<int> dataIdx, List<string> kinds, int width)
        {
            int best = -1; double bestLen = -1;
            for (int c = 0; c < width; c++)
            {
                string kind = c < kinds.Count ? kinds[c] : "desc";
                if (kind != "desc") continue;
                double sum = 0; int n = 0;
                foreach (int i in dataIdx)
                {
                    if (rows[i] == null || c >= rows[i].Length) continue;
                    sum += (rows[i][c] ?? "").Length; n++;
                }
                double avg = n > 0 ? sum / n : 0;
                if (avg > bestLen) { bestLen = avg; best = c; }
            }
            return best < 0 ? 0 : best;
        }

        static List<string> KindOf(string[] header, int width)
        {
            // No header makes every column "desc"; otherwise the classifier result is padded with
            // "desc" up to width.
            if (header == null) return Enumerable.Repeat("desc", width).ToList();
            List<string> k = RecognitionSession.ClassifyCols(header).ToList();
            while (k.Count < width) k.Add("desc");
            return k;
        }

        static string[] Pad(string[] r, int width)
        {
            string[] o = new string[width];
            // Null rows and cells become "", giving each row exactly width cells.
            for (int i = 0; i < width; i++) o[i] = (r != null && i < r.Length) ? (r[i] ?? "") : "";
            return o;
        }

        static bool LooksLikeHeader(string[] r)
        {
            if (r == null || r.Length == 0) return false;
            string s = string.Join("|", r).ToLowerInvariant();
            // Counts keyword substrings in the joined, lower-cased row; two hits mark a header.
            string[] keys = { "pt", "no", "序号", "描述", "description", "size", "规格", "尺寸", "code", "代码", "commodity", "qty", "数量", "材料" };
            int hit = 0; foreach (var k in keys) if (s.Contains(k)) hit++;
            return hit >= 2;
        }
    }
}
