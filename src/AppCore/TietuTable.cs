/*
 * Trims a table for display and sizes its columns. SlimTable scans a source row set (allRows when
 * it is non-empty, otherwise rows) to find blank columns. It then projects both the displayed rows
 * and the source rows onto the columns it keeps, and records dropped columns and warnings.
 * ComputeColWidths turns header and cell text into clamped widths through a measure function
 * supplied by the caller. MeasureStub is a character-count estimate that can serve as that
 * function. TietuOptions holds the page column, the reserved headers and the width bounds used by
 * both steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelsaTro.AppCore {
    public class TietuSlimResult {
        public List<string> Head = new List<string>();
        public List<List<string>> Rows = new List<List<string>>();
        public List<List<string>> WidthRows = new List<List<string>>();
        public List<TietuDrop> Dropped = new List<TietuDrop>();
        public List<TietuWarn> Warns = new List<TietuWarn>();
    }

    public class TietuOptions {
        /// <summary>
        /// SlimTable leaves this column out silently, with no drop or warning entry. -1 or null
        /// matches no column.
        /// </summary>
        public int? PageCol = -1;
        /// <summary>
        /// Columns with these header names are kept even when every cell is blank. Names are
        /// compared ordinally after trimming.
        /// </summary>
        public List<string> Reserved = new List<string> { "备注" };
        public bool KeepAll = false;
        /// <summary>
        /// ComputeColWidths applies MinW and MaxW as the lower and upper clamp after padding.
        /// </summary>
        public double MinW = 44.0;
        public double MaxW = 260.0;
    }

    public static class TietuTable {
        public static readonly string[] ReservedHeadersDefault = new string[] { "备注" };

        private static string CellText(object v) { return v == null ? "" : Convert.ToString(v); }
        private static bool IsBlank(object v) { return CellText(v).Trim() == ""; }

        public static TietuSlimResult SlimTable(List<string> head, List<List<string>> rows, TietuOptions opts, List<List<string>> allRows = null) {
            var o = opts ?? new TietuOptions();
            var headArr = head ?? new List<string>();
            var rowsArr = rows ?? new List<List<string>>();
            // Blankness and WidthRows come from the full row set when one is given. A column empty
            // in the displayed rows but filled elsewhere is therefore still kept.
            var src = allRows != null && allRows.Count > 0 ? allRows : rowsArr;
            var result = new TietuSlimResult();

            // When there is nothing to slim, copies are returned unchanged, with no drops or
            // warnings.
            if (o.KeepAll || headArr.Count == 0 || rowsArr.Count == 0) {
                return new TietuSlimResult {
                    Head = headArr.ToList(),
                    Rows = rowsArr.Select(r => r == null ? null : r.ToList()).ToList(),
                    WidthRows = src.Select(r => r == null ? null : r.ToList()).ToList()
                };
            }

            int pageCol = o.PageCol ?? -1;
            var reserved = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in o.Reserved) reserved.Add(CellText(r).Trim());

            var n = headArr.Count;
            var allBlank = new bool[n];
            for (int c = 0; c < n; c++) {
                bool blank = true;
                for (int i = 0; i < src.Count; i++) {
                    var row = src[i];
                    // A null row, or a row too short to reach column c, counts as blank for that
                    // column.
                    if (row != null && !IsBlank(c < row.Count ? row[c] : null)) { blank = false; break; }
                }
                allBlank[c] = blank;
            }

            var kept = new List<int>();
            for (int c = 0; c < n; c++) {
                // The page column is neither kept, dropped nor warned about.
                if (c == pageCol) {
                }
                else {
                    string name = IsBlank(headArr[c]) ? "" : CellText(headArr[c]).Trim();
                    // Unnamed columns ignore the reserved list: they are dropped if empty, and
                    // otherwise kept with a warning.
                    if (name.Length == 0) {
                        if (allBlank[c]) result.Dropped.Add(new TietuDrop { Index = c, Header = "", Reason = "no-header-empty" });
                        else {
                            kept.Add(c);
                            result.Warns.Add(new TietuWarn { Index = c, Reason = "no-header-has-data" });
                        }
                    }
                    else if (allBlank[c] && !reserved.Contains(name)) {
                        result.Dropped.Add(new TietuDrop { Index = c, Header = name, Reason = "all-empty" });
                    }
                    else kept.Add(c);
                }
            }

            // The result never has zero columns while any non-page column exists. The first such
            // column is forced back in, and its drop record is removed.
            if (kept.Count == 0) {
                int fb = -1;
                for (int c = 0; c < n; c++) if (c != pageCol) { fb = c; break; }
                if (fb >= 0) {
                    kept.Add(fb);
                    for (int i = result.Dropped.Count - 1; i >= 0; i--) if (result.Dropped[i].Index == fb) result.Dropped.RemoveAt(i);
                    result.Warns.Add(new TietuWarn { Index = fb, Reason = "fallback-kept" });
                }
            }

            // Keeps the output columns in source order.
            kept.Sort();

            // Header text is copied as given, without the trimming used for matching.
            result.Head = kept.Select(ci => headArr[ci]).ToList();
            // Missing cells become empty strings, and a null row becomes a row of them, so each
            // output row has kept.Count cells.
            result.Rows = rowsArr.Select(row => kept.Select(ci => row != null && ci < row.Count ? row[ci] : "").ToList()).ToList();
            result.WidthRows = src.Select(row => kept.Select(ci => row != null && ci < row.Count ? row[ci] : "").ToList()).ToList();
            return result;
        }

        public static List<double> ComputeColWidths(List<string> head, List<List<string>> rows, Func<string, double> measure, TietuOptions opts) {
            var o = opts ?? new TietuOptions();
            var COL_MIN = o.MinW;
            var COL_MAX = o.MaxW;
            var headArr = head ?? new List<string>();
            var rowsArr = rows ?? new List<List<string>>();
            var widths = new List<double>();
            for (int j = 0; j < headArr.Count; j++) {
                double best = measure(CellText(headArr[j]));
                for (int i = 0; i < rowsArr.Count; i++) {
                    var row = rowsArr[i];
                    best = Math.Max(best, measure(CellText(row != null && j < row.Count ? row[j] : "")));
                }
                // The width is the widest of the header and cells, plus 20 padding, clamped to
                // [MinW, MaxW]. With MeasureStub, header "M12" measures 26.1 and becomes 46.1.
                widths.Add(Math.Min(Math.Max(best + 20, COL_MIN), COL_MAX));
            }
            return widths;
        }

        public static double MeasureStub(string text) {
            double w = 0;
            for (int i = 0; i < text.Length; i++) {
                // A surrogate pair is combined and counted as one character, and i is advanced
                // past its low half.
                int cp = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? char.ConvertToUtf32(text[i], text[++i]) : text[i];
                // Code points from U+2E80 up count as 16 units, and all others as 8.7.
                w += cp >= 0x2E80 ? 16.0 : 8.7;
            }
            return w;
        }
    }
}
