/*
 * Turns page-recognition results into grids (a header row plus string[] data rows) and writes them
 * out as .xlsx workbooks. Page results pass through one of several builders. Each picks the table
 * rows or raw rows per page, skips rows that look like headers or repeated text, maps columns to
 * five standard roles, and prefixes the page number and label. Builders finish through SanitizeAoa
 * and then CleanAoaCells, directly or through BuildSingleAoaRaw. BuildPerPageSheets and
 * PerPageSheets produce one sheet per page, and ExportXlsx or ExportXlsxMulti write the grids,
 * reporting the outcome in a dictionary rather than throwing. No state is kept between calls.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

namespace TelsaTro.AppCore
{
    // 埋图识别结果导出工具集（D3：纯逻辑，无 UI）。
    // 对齐路线图 P1-⑤：JS recogExportAoa/recogExportBatchAoa/recogPerPageSheets
    // 在 WebView2 下不可用，由 native 层通过 XlsxSimple 生成 .xlsx。
    public static class RecogExport
    {
        // 批量合并表固定表头（对齐 JS RECOG_BATCH_HDR：页码/管线号 + 5 字段 + 校验状态）
        public static readonly string[] BatchHeader = new[]
        {
            "页码", "管线号", "序号", "描述", "尺寸", "代码", "数量", "校验状态"
        };

        // 表头词表：单元格整格等于其中之一（不分大小写）即视为表头格
        static readonly string[] HeadVocab = new[]
        {
            "序号", "NO", "NO.", "描述", "DESCRIPTION", "公称直径", "MM", "材料代码", "代码", "CODE", "MATERIAL",
            "数量", "QTY", "QUANTITY", "规格", "尺寸", "名称", "管径", "DN", "N.S.", "SIZE", "BORE",
            "单位", "UNIT", "备注", "REMARK"
        };

        // ---- 下面是 GLM 结果直读：按本页 Kinds 顺序取（source of truth = Table.Kinds）----
        static int RoleOf(RecogTable t, string role)
        {
            // Returns the first column whose kind equals role. Asking for "code" also accepts a
            // "material" column, so Kinds [no, desc, material] with role "code" gives 2. Returns
            // -1 when nothing matches.
            for (int i = 0; i < t.Kinds.Count; i++) if (t.Kinds[i] == role || (role == "code" && t.Kinds[i] == "material")) return i;
            return -1;
        }
        /// <summary>
        /// Finds the role's column in the table's Kinds and reads that index from the row. A
        /// missing role, or a row shorter than the index, yields an empty string, so rows of uneven
        /// length do not throw here.
        /// </summary>
        static string Cell(RecogTable t, string[] row, string role)
        {
            int i = RoleOf(t, role); return (i >= 0 && i < row.Length) ? row[i] : "";
        }

        // ---- 调试探针：导出时记录尾部状态列是否真的带了数据 ----
        // 目的：区分两种"导出里没尾状态"——(a) 点导出那一刻行本来就没状态（鼠标没移到行上/重识中），
        // (b) 导出了却丢了。只记计数与少量样本，不落整表内容。
        //
        // 集成：在每处 SaveFileDialog.FileName 取到后、真正写盘前调用一次，例如
        //   RecogExport.LogExportDiag(aoa, rawGlm);
        // aoa = 即将写出的整表二维数组；rawGlm = 原样导出开关（与后续 CleanAoaCells 的 rawGlm 同值）。
        public static void LogExportDiag(List<string[]> aoa, bool rawGlm)
        {
            // The whole probe sits inside a try with an empty catch, so a logging failure never
            // reaches the export that called it.
            try
            {
                // Row 0 is taken as the header, so a one-row grid gives 0 data rows. A null grid
                // also gives 0, and Math.Max keeps an empty list from going negative.
                int dataRows = aoa != null ? Math.Max(0, aoa.Count - 1) : 0;  // 去表头后的数据行数
                int withStatus = 0;
                var samples = new List<string>();
                if (aoa != null)
                    for (int i = 1; i < aoa.Count; i++)
                    {
                        var r = aoa[i];
                        if (r == null || r.Length == 0) continue;
                        // Only the final cell of each row is checked; the row counts toward
                        // withStatus when that cell is non-blank after trimming.
                        string last = (r[r.Length - 1] ?? "").Trim();   // 最后一列 = 校验/状态列
                        if (last.Length == 0) continue;
                        withStatus++;
                        // At most three samples are kept, each cut to 40 characters, so the log
                        // holds counts and short excerpts rather than whole rows.
                        if (samples.Count < 3) samples.Add(last.Length > 40 ? last.Substring(0, 40) : last);
                    }
                // The entry is one flat dictionary, with the samples joined by " | " into a single
                // string.
                SaveLog.Write(new System.Collections.Generic.Dictionary<string, object> {
                    { "ev", "recog-export" }, { "rows", dataRows }, { "withStatus", withStatus },
                    { "rawGlm", rawGlm }, { "samples", string.Join(" | ", samples) }
                }, null);
            }
            catch { /* 探针绝不影响导出 */ }
        }

        // ==============================================================
        // 单页导出（第 5 步复制/导出；D3）
        // ==============================================================

        // 将整表二维数组中每个单元格都过一遍反向码表还原（对齐 JS recogExportAoa）。
        public static List<string[]> SanitizeAoa(List<string[]> aoa)
        {
            var r = new List<string[]>();
            // A null grid gives an empty result. Null rows stay null in their place, so row
            // positions match the input. Every other row is rebuilt as a new array, with each cell
            // passed through RecognitionSession.SanitizeCell.
            foreach (var row in aoa ?? new List<string[]>()) r.Add(row == null ? null
                : row.Select(c => RecognitionSession.SanitizeCell(c)).ToArray());
            return r;
        }

        // 导出单元格清洗（攻坚计划 A1/A2/A6 的导出侧兜底）：
        // - 数量列（列名含 数量/QTY）的「数值+字母后缀」：后缀不是纯量詞时只留数值；
        //   纯量詞（M/米/SET/PCS/…）保留；「PUP-01」这类字母开头料号一律保留（A2「20M」降级误伤护栏）。
        // - 尺寸/规格列尾部橡皮筋残字母（「200 A×200 B」尾部的 A/B，A6）剥掉。
        // - 不改列数、不整行复制列内容，不整行覆盖/合并（铁律 0.6）。
        // rawGlm=true 时原样返回。
        public static List<string[]> CleanAoaCells(List<string[]> aoa, bool rawGlm)
        {
            // With rawGlm the very list that was passed in is returned, with no copy and no edits.
            if (rawGlm) return aoa;
            // Any exception inside returns the original grid uncleaned, so a cleaning error never
            // blocks an export.
            try
            {
                var src = aoa ?? new List<string[]>();
                int qtyIdx = -1, sizeIdx = -1;
                // Only the first eight rows are scanned for column names, so a header under a few
                // title rows is still found. For each role, the first matching cell in
                // row-then-column order wins.
                int scan = Math.Min(src.Count, 8);
                for (int ri = 0; ri < scan; ri++)
                {
                    var row = src[ri]; if (row == null) continue;
                    for (int ci = 0; ci < row.Length; ci++)
                    {
                        string hc = row[ci] ?? "";
                        if (qtyIdx < 0 && Regex.IsMatch(hc, @"数量|QTY", RegexOptions.IgnoreCase)) qtyIdx = ci;
                        // Matching is by substring and ignores case, so a cell such as "Size (mm)"
                        // or "dn" sets the size column.
                        if (sizeIdx < 0 && Regex.IsMatch(hc, @"尺寸|口径|规格|管径|SIZE|N\.?S\.?|DN|BORE", RegexOptions.IgnoreCase)) sizeIdx = ci;
                    }
                }
                var outRows = new List<string[]>();
                foreach (var sourceRow in src)
                {
                    // Each row is cloned before editing so the caller's arrays stay unchanged;
                    // null rows pass through as null.
                    var row = sourceRow == null ? null : (string[])sourceRow.Clone();
                    if (row != null)
                    {
                        if (qtyIdx >= 0 && qtyIdx < row.Length)
                        {
                            string v = (row[qtyIdx] ?? "").Trim();
                            // Splits the value into a leading number and the rest. For example,
                            // "20 PCS" gives 20 and "PCS", and "3.5M" gives 3.5 and "M"; a value
                            // not starting with a digit does not match.
                            var m = Regex.Match(v, @"^(\d+(?:\.\d+)?)\s*(.*)$");
                            // 只看纯字母后缀；是纯量詞（M/米/SET/PCS/PCE/NOS/KG/T/套/个/件/根/片/台/NO. 等）时保留，
                            // 绝不剥「20M」这类写法；A3 会在置信通道把这种格留空。
                            if (m.Success && m.Groups[2].Value.Length > 0
                                && Regex.IsMatch(m.Groups[2].Value, @"^[\s\-–—A-Za-z)）]+$"))
                            {
                                // Only suffixes made of Latin letters, spaces, dashes or a closing
                                // bracket reach here. The suffix is trimmed, upper-cased and
                                // stripped of spaces, so " pcs" becomes PCS before the unit-word
                                // test.
                                string suf = m.Groups[2].Value.Trim().ToUpperInvariant().Replace(" ", "");
                                bool pure = Regex.IsMatch(suf, @"^(M|MTR|M2|M²|M3|米|套|个|件|根|片|台|组|KG|T|SET|PCS|PCS\.|NOS|NO\.|PCE|PCE\.)$");
                                // Worked cases: "12 EA" has a suffix outside the unit list, so the
                                // cell becomes "12". "20M" keeps its M and stays "20M". "PUP-01"
                                // fails the number match and is left as is.
                                if (!pure) row[qtyIdx] = m.Groups[1].Value;
                            }
                        }
                        if (sizeIdx >= 0 && sizeIdx < row.Length)
                        {
                            string v = (row[sizeIdx] ?? "").Trim();
                            // A6 纵深：「200 A×200 B」阀门口径尾伤套话（单个悬括号或单字母残留）剥掉。
                            v = Regex.Replace(v, @"\s*[)）]\s*(?=[×xX])", "");
                            // Drops a trailing space, single capital letter and closing bracket,
                            // so "200×200 B)" becomes "200×200"; a trailing letter with no bracket
                            // is kept.
                            v = Regex.Replace(v, @"\s+[A-Z]\s*[)）]\s*$", "");
                            // Then any closing bracket still at the end is dropped, so "DN50)"
                            // becomes "DN50".
                            v = Regex.Replace(v, @"\s*[)）]\s*$", "");
                            row[sizeIdx] = v.Trim();
                        }
                    }
                    // Rows are added in input order and keep their length, so row and column
                    // counts match the input.
                    outRows.Add(row);
                }
                return outRows;
            }
            catch { return aoa; }
        }

        /// <summary>
        /// The trimmed, upper-cased cell must equal a vocabulary word exactly. "QTY" counts as a
        /// header cell, but "QTY:" or "10 QTY" do not, and blank cells never do.
        /// </summary>
        static bool IsHeadCell(string s)
        {
            string u = (s ?? "").Trim().ToUpperInvariant();
            if (u.Length == 0) return false;
            foreach (var v in HeadVocab) if (u == v.ToUpperInvariant()) return true;
            return false;
        }

        // 表头行里每一列的语义角色：0=序号 1=描述 2=尺寸 3=代码 4=数量；-1=缺失。
        // #P：把行列重排成标准表头，逐字对齐路线图「001·④」——必须写成 RecogExport 自己识别角色、
        // 逐行取值重排（70 出口），而不是让 GLM 帮着重排（92 入口那一套负收益）。
        public static int[] RolesOf(string[] header)
        {
            // Slots are 0 number, 1 description, 2 size, 3 code, 4 quantity. Each slot holds the
            // first matching column index or -1; a null header returns all -1.
            var r = new[] { -1, -1, -1, -1, -1 };
            if (header == null) return r;
            for (int i = 0; i < header.Length; i++)
            {
                string u = (header[i] ?? "").Trim().ToUpperInvariant();
                if (u.Length == 0) continue;
                // The tests form an else-if chain, so a column fills at most one role, tried in
                // slot order. Once slot 0 is taken, a later "NO" column falls through to the other
                // tests. StartsWith means any text beginning with NO, such as "NOS", can take slot
                // 0 while it is free.
                if (r[0] < 0 && (u == "序号" || u == "编号" || u.StartsWith("NO") || u == "ITEM")) r[0] = i;
                else if (r[1] < 0 && (u.Contains("描述") || u.Contains("DESCRIPTION") || u == "名称")) r[1] = i;
                else if (r[2] < 0 && (u.Contains("直径") || u.Contains("尺寸") || u.Contains("规格") || u.Contains("管径") || u == "DN"
                                      || u.Contains("SIZE") || u.Contains("N.S") || u.Contains("BORE") || u == "MM")) r[2] = i;
                else if (r[3] < 0 && (u.Contains("材料代码") || u.Contains("代码") || u == "CODE" || u.Contains("MATERIAL"))) r[3] = i;
                else if (r[4] < 0 && (u.Contains("数量") || u.Contains("QTY") || u.Contains("QUANTITY"))) r[4] = i;
            }
            return r;
        }
        /// <summary>
        /// A row is a header when at least three cells are non-blank and at least 60% of them are
        /// vocabulary cells, tested in integers. For example, 5 filled with 3 header words passes
        /// (30 ≥ 30), while 5 filled with 2 fails (20 &lt; 30).
        /// </summary>
        public static bool LooksLikeHeaderRow(string[] r)
        {
            if (r == null) return false;
            int filled = 0, head = 0;
            foreach (var c in r) { var x = (c ?? "").Trim(); if (x.Length == 0) continue; filled++; if (IsHeadCell(x)) head++; }
            return filled >= 3 && head * 10 >= filled * 6;
        }
        // 原位图 PDF 常见：每行末尾整格重复「3'' GALV DIN.2642 Nov94 STD.」这种规格/材质提示
        // 或文件编号（路线图 001·④：「列全重复只写一次」）。判据：去空单元格 ≥1
        // 且全部相等；或单元格虽不相等但出现≥2 次且够长（≥8 字，长字符串相同是巧合概率≈0）。
        // 只用于降级为备注，不丢数据；单格行若以数字开头则不算。
        public static bool LooksLikeGroupRow(string[] r)
        {
            if (r == null) return false;
            var cells = new List<string>();
            foreach (var c in r) { var x = (c ?? "").Trim(); if (x.Length > 0) cells.Add(x); }
            // A row with no non-blank cells is never a group row.
            if (cells.Count == 0) return false;
            bool allSame = true;
            for (int i = 1; i < cells.Count; i++) if (!string.Equals(cells[i], cells[0], StringComparison.OrdinalIgnoreCase)) { allSame = false; break; }
            // Returns true when all non-blank cells are equal ignoring case. A row with a single
            // non-blank cell also lands here, since the loop has nothing to compare it with.
            if (allSame) return true;
            foreach (var cell in cells)
            {
                // Only cells of 8 or more characters are tested for repeats. Two equal long cells
                // make a group row even if other cells differ, while short repeats such as two "1"
                // cells do not.
                if (cell.Length < 8) continue;
                int n = 0;
                foreach (var o in cells) if (string.Equals(o, cell, StringComparison.OrdinalIgnoreCase)) n++;
                if (n >= 2) return true;
            }
            // 单格行（只有份数/编号，或全是标题）→ 当备注处理，不注入主表
            return cells.Count == 1 && !Regex.IsMatch(cells[0], @"^\d");
        }

        // 合并后表（对齐 JS recogExportBatchAoa）：页码 + 管线号 + 5 列 + 校验状态。
        // 「合并项：每页 5 列纳入同一张 sheet，列顺序以页内表头语义映射（#P）」。
        public static List<string[]> BuildBatchAoa(IEnumerable<PageOcrResult> results, Dictionary<int, string> labels)
        {
            // The header is cloned so callers that edit the returned grid cannot change
            // BatchHeader.
            var aoa = new List<string[]> { (string[])BatchHeader.Clone() };
            // Pages are ordered by page number. Failed pages and pages without a table add no
            // rows.
            foreach (var r in (results ?? new List<PageOcrResult>()).OrderBy(x => x.Page))
            {
                if (r == null || !r.Ok || r.Table == null) continue;
                // A missing label, or a null one, becomes an empty string.
                string label = (labels != null && labels.ContainsKey(r.Page)) ? (labels[r.Page] ?? "") : "";
                for (int i = 0; i < r.Table.Rows.Count; i++)
                {
                    var row = r.Table.Rows[i];
                    if (LooksLikeHeaderRow(row) || LooksLikeGroupRow(row)) continue;   // 重叠空白页 GLM 回填列名当数据 / 整行重复规格 → 丢（备注里已标⚠）
                    // Checks are paired with rows by index, and a row past the end of Checks gets
                    // an empty status. The index also counts skipped rows, so each status stays
                    // with its source row.
                    string chk = i < r.Table.Checks.Count ? r.Table.Checks[i] : "";
                    // Columns are chosen through the table's Kinds via Cell, not by header text.
                    aoa.Add(new[] {
                        r.Page.ToString(), label,
                        Cell(r.Table, row, "no"), Cell(r.Table, row, "desc"), Cell(r.Table, row, "size"),
                        Cell(r.Table, row, "code"), Cell(r.Table, row, "qty"), chk
                    });
                }
            }
            // Passing true makes CleanAoaCells return its input, so only SanitizeCell changes cell
            // text in this overload.
            return CleanAoaCells(SanitizeAoa(aoa), true);
        }
        public static List<string[]> BuildBatchAoa(IEnumerable<PageOcrResult> results, Dictionary<int, string> labels, bool rawGlm, Dictionary<int, string> flaggedReasons)
        {
            // Pages with neither raw rows nor table rows are filtered out before ordering.
            var pages = (results ?? new List<PageOcrResult>()).Where(r => r != null && r.Ok && RawRowsOf(r).Count > 0).OrderBy(r => r.Page).ToList();
            var aoa = new List<string[]> { (string[])BatchHeader.Clone() };
            foreach (var r in pages)
            {
                if (r == null || !r.Ok) continue;
                string flagged = (flaggedReasons != null && flaggedReasons.ContainsKey(r.Page)) ? (flaggedReasons[r.Page] ?? "") : "";
                // A page with a recorded reason gets a warning row ahead of its data. The text
                // goes in the 页码 column and the other seven cells are blank.
                if (flagged.Length > 0)
                    aoa.Add(new[] { "⚠ 本页识别区疑似偏移（" + flagged + "），请人工确认", "", "", "", "", "", "", "" });
                string label = (labels != null && labels.ContainsKey(r.Page)) ? (labels[r.Page] ?? "") : "";
                var raw = RawRowsOf(r);
                int hi = -1;
                // The page's first header-like row sets the role map. Without one, roles stays
                // null and columns 0–4 are copied in place.
                for (int i = 0; i < raw.Count; i++) if (LooksLikeHeaderRow(raw[i])) { hi = i; break; }
                int[] roles = hi >= 0 ? RolesOf(raw[hi]) : null;
                for (int i = 0; i < raw.Count; i++)
                {
                    var row = raw[i];
                    if (i == hi) continue;
                    // Header-like rows after the chosen header are dropped as well.
                    if (LooksLikeHeaderRow(row)) continue;
                    int filled = 0; for (int j = 0; j < row.Length; j++) if ((row[j] ?? "").Trim().Length > 0) filled++;
                    // A row with at most one filled cell becomes a note row holding that cell,
                    // placed in the 描述 column, whichever column the value came from.
                    if (filled <= 1)
                    {
                        // An all-blank row also becomes a note row, with an empty 描述 cell.
                        aoa.Add(new[] { r.Page.ToString(), label, "", row.FirstOrDefault(x => (x ?? "").Trim().Length > 0) ?? "", "", "", "", "" });
                        continue;
                    }
                    var outRow = new[] { "", "", "", "", "" };
                    for (int c = 0; c < 5; c++)
                    {
                        // Example: header [序号, 描述, QTY, 尺寸] gives roles [0, 1, 3, -1, 2], so the
                        // output order is number, description, size, blank code, then quantity.
                        int ri = roles != null ? roles[c] : c;
                        outRow[c] = (ri >= 0 && ri < row.Length) ? (row[ri] ?? "") : "";
                    }
                    // In this overload the status cell is always empty.
                    aoa.Add(new[] {
                        r.Page.ToString(), label, outRow[0], outRow[1], outRow[2], outRow[3], outRow[4], ""
                    });
                }
            }
            // Here rawGlm decides whether the quantity and size edits in CleanAoaCells run.
            return CleanAoaCells(SanitizeAoa(aoa), rawGlm);
        }

        public static List<string[]> BuildBatchAoaCorrected(IEnumerable<PageOcrResult> results, Dictionary<int, string> labels, bool rawGlm, Dictionary<int, string> flaggedReasons)
        {
            var pages = (results ?? new List<PageOcrResult>()).Where(r => r != null && r.Ok && r.Table != null && r.Table.Rows.Count > 0).OrderBy(r => r.Page).ToList();
            var aoa = new List<string[]> { (string[])BatchHeader.Clone() };
            foreach (var r in pages)
            {
                if (r == null || !r.Ok || r.Table == null) continue;
                string flagged = (flaggedReasons != null && flaggedReasons.ContainsKey(r.Page)) ? (flaggedReasons[r.Page] ?? "") : "";
                if (flagged.Length > 0)
                    aoa.Add(new[] { "⚠ 本页识别区疑似偏移（" + flagged + "），请人工确认", "", "", "", "", "", "", "" });
                string label = (labels != null && labels.ContainsKey(r.Page)) ? (labels[r.Page] ?? "") : "";
                // Roles come from the table's Header rather than from a row found in the data. A
                // null or empty Header leaves columns 0–4 in place.
                int[] roles = (r.Table.Header != null && r.Table.Header.Length > 0) ? RolesOf(r.Table.Header) : null;
                for (int i = 0; i < r.Table.Rows.Count; i++)
                {
                    var row = r.Table.Rows[i];
                    // Group-like rows are dropped here too. Checks are paired by the row's index
                    // in Table.Rows, skipped rows included.
                    if (LooksLikeHeaderRow(row) || LooksLikeGroupRow(row)) continue;
                    string chk = i < r.Table.Checks.Count ? r.Table.Checks[i] : "";
                    var outRow = new[] { "", "", "", "", "" };
                    for (int c = 0; c < 5; c++)
                    {
                        int ri = roles != null ? roles[c] : c;
                        outRow[c] = (ri >= 0 && ri < row.Length) ? (row[ri] ?? "") : "";
                    }
                    aoa.Add(new[] {
                        r.Page.ToString(), label, outRow[0], outRow[1], outRow[2], outRow[3], outRow[4], chk
                    });
                }
            }
            return CleanAoaCells(SanitizeAoa(aoa), rawGlm);
        }

        /// <summary>
        /// Prefers RawRows when it has rows, then falls back to Table.Rows, then to a new empty
        /// list. The first two are the result's own lists, returned as is.
        /// </summary>
        static List<string[]> RawRowsOf(PageOcrResult r)
        {
            // An exception while reading RawRows is swallowed, and the table rows are used
            // instead.
            try { if (r.RawRows != null && r.RawRows.Count > 0) return r.RawRows; } catch { }
            return (r.Table != null && r.Table.Rows.Count > 0) ? r.Table.Rows : new List<string[]>();
        }

        // 多页原样合并页：只保留页码/管线号 + 模型原样识别的列，不套 GLM 语义表头、
        // 不自动分列、不重排『数字 单位』。和 BuildSingleAoaRaw 的导出语义一致。
        public static List<string[]> BuildBatchAoaRaw(IEnumerable<PageOcrResult> results, Dictionary<int, string> labels)
        {
            var pages = (results ?? new List<PageOcrResult>()).Where(r => r != null && r.Ok).OrderBy(r => r.Page).ToList();
            // The widest row across all pages sets one shared column count, so every output row
            // has the same width. With no rows at all, a single 列1 column is still produced.
            int maxCols = 0;
            foreach (var r in pages)
                foreach (var row in RawRowsOf(r))
                    if (row != null && row.Length > maxCols) maxCols = row.Length;

            var header = new List<string> { "页码", "管线号" };
            // Example: if the widest row has 3 cells, the header is 页码, 管线号, 列1, 列2, 列3.
            for (int i = 1; i <= Math.Max(1, maxCols); i++) header.Add("列" + i);
            var aoa = new List<string[]> { header.ToArray() };

            foreach (var r in pages)
            {
                string label = (labels != null && labels.ContainsKey(r.Page)) ? (labels[r.Page] ?? "") : "";
                foreach (var row in RawRowsOf(r))
                {
                    // Every raw row is written, header-like ones included. Shorter or null rows
                    // are padded with empty strings.
                    var outRow = new List<string> { r.Page.ToString(), label };
                    for (int i = 0; i < Math.Max(1, maxCols); i++)
                        outRow.Add((row != null && i < row.Length) ? (row[i] ?? "") : "");
                    aoa.Add(outRow.ToArray());
                }
            }
            return CleanAoaCells(SanitizeAoa(aoa), true);
        }

        // 左右对照卡「导出」单页表（对齐 JS recogExportAoa）。
        // 表头取原样识别的表头行（没有则为「列N」），前加页码/管线号，后加校验状态。
        public static List<string[]> BuildSingleAoaRaw(List<string[]> rawRows, int page, string label)
        {
            var raw = rawRows ?? new List<string[]>();
            // Only the first row is tested as a header. When it passes, it becomes the header and
            // data starts at index 1.
            bool first = raw.Count > 0 && LooksLikeHeaderRow(raw[0]);
            string[] header;
            int ds;
            if (first) { header = raw[0]; ds = 1; }
            else
            {
                int n = 0;
                foreach (var row in raw) if (row != null && row.Length > n) n = row.Length;
                // Otherwise the header is 列1 to 列N, where N is the widest row's length and at
                // least one.
                header = Enumerable.Range(1, Math.Max(1, n)).Select(i => "列" + i).ToArray();
                ds = 0;
            }
            var aoa = new List<string[]>();
            aoa.Add(new[] { "页码", "管线号" }.Concat(header).Concat(new[] { "校验状态" }).ToArray());
            for (int i = ds; i < raw.Count; i++)
            {
                var row = raw[i];
                // Header-like rows further down are skipped. Null rows still produce a row of
                // blanks.
                if (row != null && LooksLikeHeaderRow(row))
                    continue;
                var outRow = new List<string> { page.ToString(), label ?? "" };
                // Cells beyond the header width are cut off, so when row 0 is the header, a wider
                // data row loses its extra cells.
                for (int j = 0; j < header.Length; j++) outRow.Add((row != null && j < row.Length) ? (row[j] ?? "") : "");
                outRow.Add("");
                aoa.Add(outRow.ToArray());
            }
            return CleanAoaCells(SanitizeAoa(aoa), true);
        }

        /// <summary>
        /// Passes rawGlm as false, so this overload applies the CleanAoaCells edits.
        /// </summary>
        public static List<string[]> BuildSingleAoa(RecogTable t, int page, string label)
        {
            return BuildSingleAoa(t, page, label, false);
        }

        // rawGlm=true 时原样导出（只加页码/管线号 + 校验状态，列照搬 Kinds/Header），
        // 不做标准化/合并单元格/列拆分（对齐 JS tableToAoa/recogBoundRawGlm 契约）
        public static List<string[]> BuildSingleAoa(RecogTable t, int page, string label, bool rawGlm)
        {
            var header = new List<string> { "页码", "管线号" };
            // An empty Header is replaced by 列1 to 列N, one per Kind. Header is read without a null
            // check, so it must be non-null.
            header.AddRange(t.Header.Length == 0 ? Enumerable.Range(0, t.Kinds.Count).Select(i => "列" + (i + 1)) : (IEnumerable<string>)t.Header);
            header.Add("校验状态/备注");
            var aoa = new List<string[]> { header.ToArray() };
            for (int i = 0; i < t.Rows.Count; i++)
            {
                var r = new List<string> { page.ToString(), label ?? "" };
                // Rows are copied whole with no role mapping, so a row's width can differ from the
                // header width.
                r.AddRange(t.Rows[i]);
                // Checks are paired by index, and rows past the end of Checks get an empty status.
                r.Add(i < t.Checks.Count ? t.Checks[i] : "");
                aoa.Add(r.ToArray());
            }
            return CleanAoaCells(SanitizeAoa(aoa), rawGlm);
        }

        public static List<string[]> BuildBatchAoaSameAsSingle(IEnumerable<PageOcrResult> results, Dictionary<int, string> labels)
        {
            var pages = (results ?? new List<PageOcrResult>())
                .Where(r => r != null && r.Ok)
                .OrderBy(r => r.Page)
                .ToList();
            var outRows = new List<string[]>();
            // The width is fixed by the first page that yields a grid. Only that page's header row
            // is kept.
            int width = 0;
            foreach (var r in pages)
            {
                string label = labels != null && labels.ContainsKey(r.Page) ? (labels[r.Page] ?? "") : "";
                List<string[]> single = null;
                // A page whose builder throws is skipped instead of stopping the whole batch.
                try { single = BuildSingleAoaRaw(RawRowsOf(r), r.Page, label); }
                catch { single = null; }
                if (single == null || single.Count == 0) continue;
                if (outRows.Count == 0)
                {
                    width = single[0].Length;
                    outRows.Add(single[0]);
                }
                for (int i = 1; i < single.Count; i++)
                {
                    var row = new List<string>(single[i]);
                    while (row.Count < width) row.Add("");
                    // Rows from later pages are padded with blanks or cut to the first page's
                    // width, so all rows match the single header.
                    if (row.Count > width) row = row.Take(width).ToList();
                    outRows.Add(row.ToArray());
                }
            }
            // With no usable pages, the result is only a two-cell header row.
            if (outRows.Count == 0) outRows.Add(new[] { "页码", "管线号" });
            return outRows;
        }

        // ---- 导出拆分（路线图 001 契约「主表 + 多页时按页拆分」---------------------
        // 多页批量：主表 = 归并统计页（仅人工选定归入的页）+ 每页一个 sheet
        // 单页批量 / 校对单页：主表 = 该页明细 + 本页一个 sheet
        // sheet 名一律「第N页」，列顺序照搬页内表头（源列不改）。
        // rawGlm = true 时每页 sheet 不做单元格清洗。
        public static List<XlsxSheet> BuildPerPageSheets(IEnumerable<PageOcrResult> results, Dictionary<int, string> labels, bool rawGlm, Dictionary<int, string> flaggedReasons)
        {
            var sheets = new List<XlsxSheet>();
            // Any exception stops sheet building silently and returns the sheets built so far.
            try
            {
                var pages = (results ?? new List<PageOcrResult>()).Where(r => r != null && r.Ok).OrderBy(r => r.Page).ToList();
                foreach (var r in pages)
                {
                    var raw = RawRowsOf(r);
                    if (raw == null || raw.Count == 0) continue;
                    int hi = -1;
                    for (int i = 0; i < raw.Count; i++) if (LooksLikeHeaderRow(raw[i])) { hi = i; break; }
                    // Without a header-like row, the page's first row is used as the header and
                    // left out of the data.
                    if (hi < 0) hi = 0;
                    // A null header row falls back to a one-column header of 描述.
                    var header = raw[hi] ?? new[] { "描述" };
                    string label = (labels != null && labels.ContainsKey(r.Page)) ? (labels[r.Page] ?? "") : "";
                    var aoa = new List<string[]> { new[] { "页码", "管线号" }.Concat(header).Concat(new[] { "校验状态" }).ToArray() };
                    string flagged = (flaggedReasons != null && flaggedReasons.ContainsKey(r.Page)) ? (flaggedReasons[r.Page] ?? "") : "";
                    // The warning row is padded to the sheet width: two leading cells, the header
                    // columns, and the status cell.
                    if (flagged.Length > 0)
                        aoa.Add(new[] { "⚠ 本页识别区疑似偏移（" + flagged + "），请人工确认", "" }.Concat(Enumerable.Repeat("", header.Length)).Concat(new[] { "" }).ToArray());
                    for (int i = 0; i < raw.Count; i++)
                    {
                        if (i == hi) continue; // 表头归样式区
                        var row = raw[i];
                        var outRow = new List<string> { r.Page.ToString(), label };
                        // Each row is fit to the header width; extra cells are dropped and missing
                        // ones become blank.
                        for (int j = 0; j < header.Length; j++) outRow.Add(j < row.Length ? (row[j] ?? "") : "");
                        outRow.Add("");
                        aoa.Add(outRow.ToArray());
                    }
                    // Cleaning runs per sheet, after the page, label and status columns are in
                    // place.
                    aoa = CleanAoaCells(SanitizeAoa(aoa), rawGlm);
                    // The sheet name is 第N页, so page 7 gives 第7页.
                    sheets.Add(new XlsxSheet { Name = "第" + r.Page + "页", Rows = aoa });
                }
            }
            catch { }
            return sheets;
        }

        // 从合并单表（BuildBatchAoa 产物，表头=BatchHeader）拆分出每页一个 sheet，供 .xls 多页合并表降级路径复用。
        // 只做导出前的结构拆分，不改识别/回填语义（#10 最小改动）。
        public static List<XlsxSheet> PerPageSheets(List<string[]> aoa)
        {
            var sheets = new List<XlsxSheet>();
            try
            {
                // A null grid, or one holding only its header, gives no sheets.
                if (aoa == null || aoa.Count <= 1) return sheets;
                string[] hdr = aoa[0];
                // SortedDictionary orders the sheets by page number regardless of row order in the
                // grid.
                var byPage = new SortedDictionary<int, List<string[]>>();
                for (int i = 1; i < aoa.Count; i++)
                {
                    var row = aoa[i];
                    if (row == null || row.Length == 0) continue;
                    int pg;
                    // Rows whose first cell is not an integer, such as warning rows, are left out
                    // of every sheet.
                    if (!int.TryParse((row[0] ?? "").Trim(), out pg)) continue;
                    List<string[]> bucket;
                    if (!byPage.TryGetValue(pg, out bucket)) { bucket = new List<string[]>(); byPage[pg] = bucket; }
                    bucket.Add(row);
                }
                foreach (var kv in byPage)
                {
                    // Every sheet starts with the same header array instance taken from row 0.
                    var rows = new List<string[]> { hdr };
                    rows.AddRange(kv.Value);
                    sheets.Add(new XlsxSheet { Name = "第" + kv.Key + "页", Rows = rows });
                }
            }
            catch { }
            return sheets;
        }

        // ADDC-4：埋图识别 .xlsx 导出
        public static System.Collections.Generic.Dictionary<string, object> ExportXlsx(string path, System.Collections.Generic.List<string[]> aoa, string sheetName)
        {
            try
            {
                // Returns the write result and the path, plus a row count that includes the header
                // row. An exception, including one from a null grid, comes back as ok=false with
                // its message instead of being thrown.
                bool ok = TelsaTro.AppCore.XlsxSimple.Write(path, aoa, sheetName);
                return new System.Collections.Generic.Dictionary<string, object> { { "ok", ok }, { "path", path }, { "rows", aoa.Count } };
            }
            catch (Exception ex) { return new System.Collections.Generic.Dictionary<string, object> { { "ok", false }, { "path", path }, { "error", ex.Message } }; }
        }

        // 写含多 sheet 的 .xlsx（主表 + 按页 sheet）
        public static System.Collections.Generic.Dictionary<string, object> ExportXlsxMulti(string path, List<string[]> mainAoa, string mainSheet, List<XlsxSheet> extraSheets)
        {
            try
            {
                // The main sheet always comes first. Null entries among the extra sheets are
                // dropped before writing.
                var sheets = new List<XlsxSheet> { new XlsxSheet { Name = mainSheet, Rows = mainAoa } };
                if (extraSheets != null) sheets.AddRange(extraSheets.Where(s => s != null));
                bool ok = TelsaTro.AppCore.XlsxSimple.WriteMulti(path, sheets);
                // The row count covers the main sheet only, header row included.
                return new System.Collections.Generic.Dictionary<string, object> { { "ok", ok }, { "path", path }, { "rows", mainAoa.Count } };
            }
            catch (Exception ex) { return new System.Collections.Generic.Dictionary<string, object> { { "ok", false }, { "path", path }, { "error", ex.Message } }; }
        }
    }

    /// <summary>
    /// Holds an index with header and reason text; both strings start out empty rather than null.
    /// </summary>
    public class TietuDrop { public int Index; public string Header=""; public string Reason=""; public TietuDrop(){} }
    /// <summary>
    /// Holds an index with reason text, which starts out empty rather than null.
    /// </summary>
    public class TietuWarn { public int Index; public string Reason=""; public TietuWarn(){} }
}
