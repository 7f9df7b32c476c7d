/*
 * Turns a selected region of a PDF page into a table of text cells by sending pixel coordinates to
 * an OCR client, then classifies columns, corrects cells and records diagnostics. RecognizePage is
 * the main path: it builds a cache key, returns cached rows if present, and otherwise calls
 * RequestRawRows, which may split a large region into horizontal chunks, each sent through
 * RequestOne. The raw rows are then shaped by BuildTable, which calls FixCellRule, AddMarkOnce and
 * FillSeqColumn to produce a RecogTable with marks and per-row check messages. The result cache
 * and its counters are shared under the gate lock, and the cache is written to a JSON file after
 * each fresh result so that the next session can reuse it. BatchRun runs RecognizePage over many
 * pages in parallel tasks, and static helpers parse page ranges and run structural checks on a
 * finished table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using TorvoFen;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore
{
    /// <summary>识别会话（对照 recognition-session.js）：服务交互 + 分类 + 诊断。</summary>
    public sealed class RecognitionSession
    {
        /// <summary>
        /// OCR client used for every fresh request; its LastError is quoted when a request gets no
        /// response.
        /// </summary>
        private readonly IMatOcrClient ocr;
        /// <summary>
        /// Guards the cache dictionary together with CacheLookups and CacheHits, because BatchRun
        /// calls RecognizePage from several tasks at once.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Maps a CacheKey string to the raw OCR rows for that page and region; entries are added
        /// on each successful request and by LoadPersisted, and are removed only by ClearCache.
        /// </summary>
        private readonly Dictionary<string, List<string[]>> cache = new Dictionary<string, List<string[]>>();
        public int CacheLookups { get; private set; }
        public int CacheHits { get; private set; }
        public string LastError { get; private set; }

        /// <summary>当前正在进行的识别请求数。</summary>
        private int inflight;
        /// <summary>
        /// Volatile read so that UI code polling during a BatchRun sees the count that worker tasks
        /// change with Interlocked; the field is per session, so overlapping batches on one session
        /// add to the same count.
        /// </summary>
        public int Inflight { get { return Thread.VolatileRead(ref inflight); } }

        /// <summary>True when row[col] is exactly a whole number (surrounding spaces aside).</summary>
        public static bool TryReadExactInt(string[] row, int col, out int value)
        {
            // Value stays 0 on every false return. For example, " -12 " gives true with -12, while
            // "+5", "1.0" and "99999999999" give false; the last matches the regex but fails
            // int.TryParse.
            value = 0;
            if (row == null || col < 0 || col >= row.Length || row[col] == null) return false;
            string s = row[col].Trim();
            return Regex.IsMatch(s, @"^-?\d+$") && int.TryParse(s, out value);
        }

        /// <summary>
        /// Correction dictionary that FixCell passes to OcrFix.FixCellEx for each cell.
        /// </summary>
        public Dictionary<string, object> Dict;
        public bool ForceEngine = UiPrefs.OcrForceEngine;
        /// <summary>
        /// When false, BuildTable skips OcrFix.RowChecks and stores an empty check string for each
        /// row.
        /// </summary>
        public bool DigitRecheck = UiPrefs.OcrDigitRecheck;

        public RecognitionSession(IMatOcrClient ocr, Dictionary<string, object> dict)
        {
            this.ocr = ocr;
            this.Dict = dict ?? new Dictionary<string, object>();
            // The constructor loads the persisted results, so cached pages can hit on the first
            // RecognizePage call; the lookup and hit counters are not changed by this load.
            LoadPersisted();
        }

        // ==================== 结果缓存持久化 ====================
        // 识别结果落盘，重启后仍可命中。格式：缓存键 → 行列字符串数组。
        private const int PersistCap = 300;
        // 缓存目录：TALROLOR_UI_SETTINGS_DIR 或 AppData 下程序目录中的 ocr-cache\session.json
        private static string PersistFile()
        {
            // A non-empty environment variable overrides the AppData location, which lets tests or
            // portable installs point the cache at their own folder.
            string envDir = Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR");
            string baseDir = !string.IsNullOrEmpty(envDir) ? envDir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "example-native-ui");
            string dir = Path.Combine(baseDir, "ocr-cache");
            // Failure to create the folder is ignored here; any later read or write error is
            // swallowed by the callers' own catch blocks.
            try { Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, "session.json");
        }
        /// <summary>
        /// MaxJsonLength is raised because the whole cache is serialized as one JSON string, which
        /// can exceed the serializer's default limit.
        /// </summary>
        private static readonly JavaScriptSerializer _cjs = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Reads session.json into the cache, and any error leaves the cache as it was.
        /// JavaScriptSerializer returns JSON arrays as non-generic collections, so each value is
        /// walked as IEnumerable and rebuilt into List&lt;string[]&gt;.
        /// </summary>
        private void LoadPersisted()
        {
            try
            {
                string f = PersistFile();
                if (!System.IO.File.Exists(f)) return;
                // The top-level object maps each cache key to an array of rows, where each row is
                // an array of cell strings.
                Dictionary<string, object> d = _cjs.Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(f));
                if (d == null) return;
                foreach (KeyValuePair<string, object> kv in d)
                {
                    try
                    {
                        // A value that is not a collection gives an empty row list rather than
                        // skipping the key, so the key will still hit and return zero rows.
                        var rowsV = kv.Value as System.Collections.IEnumerable;
                        var rows = new List<string[]>();
                        if (rowsV != null)
                            foreach (var r in rowsV)
                            {
                                var rr = r as System.Collections.IEnumerable;
                                var cells = new List<string>();
                                // Null cells become empty strings, and non-string cells are
                                // converted with Convert.ToString.
                                if (rr != null) foreach (var c in rr) cells.Add(Convert.ToString(c ?? ""));
                                rows.Add(cells.ToArray());
                            }
                        // A malformed entry throws inside this inner try and is skipped, so one
                        // bad key does not discard the rest of the file.
                        cache[kv.Key] = rows;
                    }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Writes at most PersistCap entries of the cache to disk. It runs under the gate lock so
        /// that no task can change the dictionary while it is being enumerated.
        /// </summary>
        private void SavePersisted()
        {
            try
            {
                lock (gate)
                {
                    // With an empty cache the file is left untouched, so after ClearCache the old
                    // file stays on disk until a new result is saved.
                    if (cache.Count == 0) return;
                    var all = new Dictionary<string, List<string[]>>();
                    // Keeps the last PersistCap entries in enumeration order. For example, 320
                    // entries give skip 20, so entries 21 to 320 are written; the in-memory cache
                    // itself is not trimmed.
                    int skip = cache.Count > PersistCap ? cache.Count - PersistCap : 0;
                    int idx = 0;
                    foreach (KeyValuePair<string, List<string[]>> kv in cache)
                    {
                        if (idx++ < skip) continue;
                        all[kv.Key] = kv.Value;
                    }
                    string f = PersistFile();
                    // Writing to a .tmp file first means a failed serialize or write leaves the
                    // previous session.json in place; the delete-then-move step swaps the files
                    // because File.Move will not overwrite an existing target.
                    System.IO.File.WriteAllText(f + ".tmp", _cjs.Serialize(all));
                    if (System.IO.File.Exists(f)) System.IO.File.Delete(f);
                    System.IO.File.Move(f + ".tmp", f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a key from the path, the file size, the page and the region rounded to whole
        /// points. For example, "a.pdf" of 1000 bytes, page 3, rect {10.4,20.6,300,400} and cuts
        /// {50.2} give "a.pdf|1000|3|10,21,300,400|50".
        /// </summary>
        private string CacheKey(string pdfPath, int page, double[] rectPt, double[] cutsPt)
        {
            // The file size is part of the key so that a rewritten PDF with a different length
            // does not hit old results; an unreadable file gives size 0.
            long sz = 0; try { sz = new FileInfo(pdfPath).Length; } catch { }
            StringBuilder sb = new StringBuilder();
            sb.Append(pdfPath).Append('|').Append(sz).Append('|').Append(page);
            if (rectPt != null && rectPt.Length >= 4)
                sb.Append('|').Append((int)Math.Round(rectPt[0])).Append(',').Append((int)Math.Round(rectPt[1]))
                  .Append(',').Append((int)Math.Round(rectPt[2])).Append(',').Append((int)Math.Round(rectPt[3]));
            // Column cuts are part of the key, because the same region with different cuts
            // produces a different column split.
            if (cutsPt != null) foreach (double c in cutsPt) sb.Append('|').Append((int)Math.Round(c));
            return sb.ToString();
        }

        /// <summary>
        /// Converts the region and cuts from PDF points to pixels, then either sends one request or
        /// splits a large region into row bands and merges them. It clears LastError at the start,
        /// so the message from the previous page does not leak into this page's error text.
        /// </summary>
        private List<string[]> RequestRawRows(string pdfPath, int pageOneBased, double[] rectPt, double[] cutsPt)
        {
            LastError = null;
            // PDF points are 1/72 inch, so this factor maps points to pixels at 300 DPI; for
            // example, a width of 612 pt becomes 2550 px.
            double sc = 300.0 / 72.0;
            int rx = rectPt != null && rectPt.Length >= 4 ? (int)Math.Round(rectPt[0] * sc) : 0;
            int ry = rectPt != null && rectPt.Length >= 4 ? (int)Math.Round(rectPt[1] * sc) : 0;
            int rw = rectPt != null && rectPt.Length >= 4 ? (int)Math.Round(rectPt[2] * sc) : 0;
            int rh = rectPt != null && rectPt.Length >= 4 ? (int)Math.Round(rectPt[3] * sc) : 0;
            var cuts = new List<int>();
            if (cutsPt != null) foreach (double c in cutsPt) cuts.Add((int)Math.Round(c * sc));

            // 选区超过 700 万像素时按行方向分块识别
            if (rw > 0 && rh > 0 && (long)rw * rh > 7000000L)
            {
                // The chunk count is the area divided by 7,000,000, rounded up and clamped to
                // 2..6. For example, 2550×3300 px is 8,415,000, which gives ceil(1.2)=2 chunks of
                // 1650 px each.
                int n = Math.Min(6, Math.Max(2, (int)Math.Ceiling((long)rw * rh / 7000000.0)));
                int chunkH = rh / n;
                // When the bands would be shorter than 200 px, no split is made and the code falls
                // through to a single full-region request.
                if (chunkH >= 200)
                {
                    List<string[]> merged = new List<string[]>();
                    bool anyOk = false;
                    string[] firstHeader = null;
                    for (int i = 0; i < n; i++)
                    {
                        int cy = ry + i * chunkH;
                        // The last band takes the remainder of the integer division; for example,
                        // rh=3301 with n=2 gives bands of 1650 and 1651 px, so the whole height is
                        // covered.
                        int ch = (i == n - 1) ? (rh - (n - 1) * chunkH) : chunkH;
                        List<string[]> part = null;
                        // Each chunk gets one retry after a 250 ms pause. If that also fails, the
                        // whole request fails.
                        try { part = RequestOne(pdfPath, pageOneBased, rx, cy, rw, ch, cuts); }
                        catch { Thread.Sleep(250); part = RequestOne(pdfPath, pageOneBased, rx, cy, rw, ch, cuts); }
                        if (part == null) continue;
                        anyOk = true;
                        // Only the first band's first row is tested as a header. A header seen
                        // there is kept in the merged output once.
                        if (i == 0) { if (part.Count > 0) firstHeader = LooksLikeHeader(part[0]) ? part[0] : null; merged.AddRange(part); }
                        else
                        {
                            foreach (string[] cells in part)
                            {
                                // In the later bands, rows whose cells join to the same text as
                                // the first band's header are dropped, so a header repeated in a
                                // band does not become a data row.
                                if (firstHeader != null && string.Join("|", cells) == string.Join("|", firstHeader)) continue;
                                merged.Add(cells);
                            }
                        }
                    }
                    // Throws when no chunk succeeded.
                    if (!anyOk) throw new InvalidOperationException("识别分块全部失败" + (LastError != null ? "：" + LastError : ""));
                    return merged;
                }
            }
            // Used for small regions, for regions where chunks would be under 200 px, and for a
            // missing rect, in which case all coordinates are 0.
            return RequestOne(pdfPath, pageOneBased, rx, ry, rw, rh, cuts);
        }

        /// <summary>
        /// Sends one "req" call with a zero-based page index and pixel coordinates, and converts
        /// the reply into rows of trimmed cell strings. A null reply, or an rc that is missing or
        /// non-zero, throws, and RecognizePage turns that into a failed page result.
        /// </summary>
        private List<string[]> RequestOne(string pdfPath, int pageOneBased, int rx, int ry, int rw, int rh, List<int> cuts)
        {
            var req = new Dictionary<string, object> {
                { "pdfPath", pdfPath }, { "page", pageOneBased - 1 },
                { "rx", rx }, { "ry", ry }, { "rw", rw }, { "rh", rh }, { "cuts", cuts }
            };
            var res = ocr.Request("req", req);
            if (res == null) throw new InvalidOperationException("识别引擎无应答" + (ocr.LastError != null ? "：" + ocr.LastError : ""));
            // A reply without "rc" is treated as rc -1 and so as a failure.
            int rc = res.ContainsKey("rc") ? Convert.ToInt32(res["rc"]) : -1;
            if (rc != 0) throw new InvalidOperationException("识别 rc=" + rc + (res.ContainsKey("error") ? " " + Convert.ToString(res["error"]) : ""));
            var actualRows = new List<string[]>();
            if (res.ContainsKey("rows") && res["rows"] != null)
            {
                var tbl = res["rows"] as System.Collections.IEnumerable;
                // A string is itself IEnumerable, so it is excluded here; otherwise a text value
                // would be walked character by character.
                if (tbl != null && !(res["rows"] is string))
                {
                    foreach (var row in tbl)
                    {
                        var map = row as Dictionary<string, object>;
                        var cells = new List<string>();
                        // Each row is expected as an object whose "c" member holds the cells; line
                        // breaks inside a cell become a single space, and each cell is trimmed.
                        if (map != null && map.ContainsKey("c") && map["c"] is System.Collections.IEnumerable)
                            foreach (var c in (System.Collections.IEnumerable)map["c"])
                            { cells.Add(Regex.Replace(Convert.ToString(c ?? ""), @"[\r\n]+", " ").Trim()); }
                        // Rows without a usable "c" are still added as empty arrays, and
                        // BuildTable later drops them as blank.
                        actualRows.Add(cells.ToArray());
                    }
                }
            }
            return actualRows;
        }

        /// <summary>
        /// Gives each header cell one kind out of qty, size, no, material and desc, testing the
        /// patterns in that order, so the first match wins. For example, "No. of pcs" becomes qty
        /// rather than no, "Material Code" becomes material, and "Description" falls through to
        /// desc.
        /// </summary>
        public static List<string> ClassifyCols(string[] header)
        {
            List<string> kinds = new List<string>();
            foreach (string raw in header ?? new string[0])
            {
                string h = (raw ?? "").ToLowerInvariant();
                // Matching runs on the lowercased header text, so the English patterns are written
                // in lowercase.
                if (Regex.IsMatch(h, @"数量|件数|个数|qty|pcs|no\.\s*of")) kinds.Add("qty");
                else if (Regex.IsMatch(h, @"规格|口径|尺寸|公称|壁厚|size|\bdn\b|sch")) kinds.Add("size");
                else if (Regex.IsMatch(h, @"编号|件号|序号|位号|tag|mark|^\s*no\b|^\s*pt\b")) kinds.Add("no");
                else if (Regex.IsMatch(h, @"材料(?!名称|描述|清单)|材料代码|牌号|材质|mat(?:'l)?\b|material|code|commodity")) kinds.Add("material");
                else kinds.Add("desc");
            }
            return kinds;
        }

        /// <summary>
        /// Treats a row as a header when at least two of its cells contain any HeaderHints entry as
        /// a case-insensitive substring; each cell counts once even if it holds several hints. For
        /// example, ["ITEM NO","DESCRIPTION","1"] scores 2 and qualifies.
        /// </summary>
        private static bool LooksLikeHeader(string[] cells)
        {
            int hits = 0;
            foreach (string c in cells) foreach (string h in HeaderHints) if ((c ?? "").IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0) { hits++; break; }
            return hits >= 2;
        }

        /// <summary>
        /// Returns only the "text" part of OcrFix.FixCellEx's result; any other fields it returns
        /// are not used here.
        /// </summary>
        private string FixCell(string raw, string kind)
        {
            Dictionary<string, object> fxd = OcrFix.FixCellEx(raw, kind, Dict);
            return Convert.ToString(fxd["text"]);
        }

        /// <summary>对照 buildTable：表头自动识别 + 逐格修正 + 诊断。</summary>
        public RecogTable BuildTable(int page, List<string[]> rawRows)
        {
            // Page is set before the empty check, so an empty input still returns a table tagged
            // with its page.
            RecogTable t = new RecogTable(); t.Page = page;
            // Drops null rows and rows whose cells are all null or empty, and replaces null cells
            // with "". Whitespace-only cells count as content here, unlike in BuildTableRaw.
            List<string[]> rows = (rawRows ?? new List<string[]>())
                .Where(r => r != null && r.Any(c => !string.IsNullOrEmpty(c)))
                .Select(r => r.Select(c => c ?? "").ToArray()).ToList();
            if (rows.Count == 0) return t;
            // Only the first surviving row can be the header; if it does not look like one, every
            // row is data and every column is desc.
            int headerIdx = LooksLikeHeader(rows[0]) ? 0 : -1;
            // The width is taken over all rows, including the header, and shorter rows are padded
            // with "" so that every row and Kinds line up by column index.
            int nCols = rows.Max(r => r.Length);
            var fixRules = UiPrefs.OcrFixRules();

            if (headerIdx >= 0)
            {
                // The header is padded as well, so ClassifyCols returns one kind per column.
                t.Header = rows[headerIdx].Concat(Enumerable.Repeat("", nCols - rows[headerIdx].Length)).ToArray();
                t.Kinds = ClassifyCols(t.Header);
                for (int i = headerIdx + 1; i < rows.Count; i++)
                {
                    var body = rows[i].Concat(Enumerable.Repeat("", nCols - rows[i].Length)).ToArray();
                    string[] fixed_ = new string[nCols];
                    for (int c = 0; c < nCols; c++)
                    {
                        string kind = c < t.Kinds.Count ? t.Kinds[c] : "desc";
                        // The mark row index is the position in t.Rows, because the header is not
                        // stored there; the raw cell is passed so that numeric columns can record
                        // what changed.
                        fixed_[c] = FixCellRule(body[c], kind, fixRules, t.Marks, i - headerIdx - 1, c, body[c]);
                    }
                    t.Rows.Add(fixed_);
                }
            }
            else
            {
                // Without a header every column is desc, so FixCellRule never records fix or miss
                // marks here and FillSeqColumn does nothing.
                t.Kinds = Enumerable.Repeat("desc", nCols).ToList();
                foreach (var orig in rows)
                {
                    var body = orig.Concat(Enumerable.Repeat("", nCols - orig.Length)).ToArray();
                    string[] many = new string[nCols];
                    // t.Rows.Count, read before the row is added, is the index that this row will
                    // have.
                    for (int c = 0; c < nCols; c++) many[c] = FixCellRule(body[c], "desc", fixRules, t.Marks, t.Rows.Count, c, body[c]);
                    t.Rows.Add(many);
                }
            }

            // 序号列为空白时按行序号补全
            FillSeqColumn(t);

            // The index of the first "no" column gives the previous row's sequence number to
            // RowChecks; it is -1 when no column was classified as no.
            int qtyCol = t.Kinds.IndexOf("no");
            double? prevPos = null;
            // 说明：不预扫描 qtyCol——prevPos 按行顺序增量更新，每行只与其前一行的序号比对。
            for (int i = 0; i < t.Rows.Count; i++)
            {
                string[] cells = t.Rows[i];
                // prevPos is updated only inside this branch, row by row, so each row is compared
                // only with the number found in the row just before it.
                if (DigitRecheck)
                {
                    var chk = OcrFix.RowChecks(new List<string>(cells), t.Kinds, prevPos);
                    var msgs = new List<string>();
                    foreach (var e in chk["errs"] as System.Collections.IEnumerable ?? new List<object>())
                    {
                        Dictionary<string, object> er = (Dictionary<string, object>)e;
                        msgs.Add("错误：" + Convert.ToString(er["msg"]));
                        // Suspect marks go through AddMarkOnce, so a fix, miss or fill mark
                        // already on the same cell keeps its type and does not take this tip.
                        AddMarkOnce(t.Marks, new CellMark { Row = i, Col = Convert.ToInt32(er["col"]), Type = "suspect", Tip = Convert.ToString(er["msg"]) });
                    }
                    foreach (var w in chk["warns"] as System.Collections.IEnumerable ?? new List<object>())
                    {
                        Dictionary<string, object> wr = (Dictionary<string, object>)w;
                        msgs.Add("可疑：" + Convert.ToString(wr["msg"]));
                        AddMarkOnce(t.Marks, new CellMark { Row = i, Col = Convert.ToInt32(wr["col"]), Type = "suspect", Tip = Convert.ToString(wr["msg"]) });
                    }
                    // A row whose sequence cell does not parse keeps the previous prevPos, so the
                    // next row is compared with the last number that did parse.
                    if (qtyCol >= 0 && qtyCol < cells.Length)
                    {
                        int num;
                        if (int.TryParse(cells[qtyCol].Trim(), out num)) prevPos = num;
                    }
                    // Adds one entry per row, error messages first and then warnings, so t.Checks
                    // stays aligned with t.Rows.
                    t.Checks.Add(string.Join("；", msgs));
                }
                else
                {
                    t.Checks.Add("");
                }
            }
            return t;
        }

        /// <summary>单格修正 + 规则替换 + 数字列与原始识别的差异留痕。</summary>
        private string FixCellRule(string raw, string kind, List<Dictionary<string, object>> rules, List<CellMark> marks, int row, int col, string rawRef)
        {
            // OcrFix correction runs first, and the user rules are applied to its output, not to
            // the raw text.
            string text = FixCell(raw, kind);
            if (rules != null && text.Length > 0)
            {
                foreach (var r in rules)
                {
                    // Each rule is a map with "from", "to" and "cols"; missing keys read as empty
                    // strings, or as null for cols.
                    string from = Convert.ToString(r.TryGetValue("from", out var f) ? f : ""), to = Convert.ToString(r.TryGetValue("to", out var t2) ? t2 : "");
                    object colsV = r.TryGetValue("cols", out var cv) ? cv : null;
                    var colsArr = colsV as System.Collections.IEnumerable;
                    // A rule needs a non-string list of column kinds and applies only when the
                    // current kind is in it, compared case-insensitively.
                    if (colsArr == null || colsV is string) continue;
                    bool hit = false; foreach (object o in colsArr) if (string.Equals(Convert.ToString(o), kind, StringComparison.OrdinalIgnoreCase)) { hit = true; break; } if (!hit) continue;
                    if (string.IsNullOrEmpty(from)) continue;
                    if (text.IndexOf(from, StringComparison.Ordinal) < 0) continue;
                    // Splitting on "from" and joining with "to" replaces every occurrence, with
                    // ordinal matching. For example, from "O" to "0" turns "1O O" into "10 0";
                    // rules apply in list order, each to the output of the previous one.
                    text = text.Split(new string[] { from }, StringSplitOptions.None).Aggregate((a, b) => a + to + b);
                }
            }
            // 数字列：修正/缺失必须留痕
            if (kind == "no" || kind == "qty" || kind == "size")
            {
                // For numeric kinds, the raw and final texts are compared after trimming, so
                // whitespace-only changes do not create a mark.
                string orig = (raw ?? "").Trim(), neu = (text ?? "").Trim();
                if (neu.Length == 0)
                {
                    // Raw text that ends up empty gets a miss mark; raw text that was already
                    // empty gets no mark at all.
                    if (orig.Length > 0) AddMarkOnce(marks, new CellMark { Row = row, Col = col, Type = "miss", Orig = orig, Tip = "数字列缺失（原识别：" + orig + "）" });
                }
                else if (!string.Equals(orig, neu, StringComparison.Ordinal))
                {
                    AddMarkOnce(marks, new CellMark { Row = row, Col = col, Type = "fix", Orig = orig, New = neu, Tip = "原始识别：" + orig + " → 改为：" + neu });
                }
            }
            return text;
        }

        /// <summary>同格只保留一条标记：可疑标记可被修正/缺失/补全覆盖，已有非可疑标记时忽略新的可疑，其余提示累计进 Tip。</summary>
        private static void AddMarkOnce(List<CellMark> marks, CellMark m)
        {
            // Marks with negative row or column are ignored, so callers can pass -1 as a "no cell"
            // position.
            if (marks == null || m == null || m.Row < 0 || m.Col < 0) return;
            foreach (CellMark e in marks)
            {
                if (e.Row != m.Row || e.Col != m.Col) continue;
                // A suspect mark is replaced in place by a fix, miss or fill mark on the same
                // cell, which takes over all of its fields.
                if (e.Type == "suspect" && (m.Type == "fix" || m.Type == "miss" || m.Type == "fill"))
                {
                    e.Type = m.Type; e.Orig = m.Orig; e.New = m.New; e.Tip = m.Tip; // 提升
                }
                else if (!(e.Type != "suspect" && m.Type == "suspect"))
                {
                    // In the remaining cases the existing type is kept and a new, not yet
                    // contained tip is appended after "；". A suspect arriving on a cell that
                    // already has a non-suspect mark is dropped without changing the tip.
                    if (!string.IsNullOrEmpty(m.Tip) && e.Tip.IndexOf(m.Tip, StringComparison.Ordinal) < 0)
                        e.Tip = e.Tip + "；" + m.Tip; // 提醒只累计，不改类型
                }
                // Returns at the first mark on the same cell, which keeps at most one mark per
                // cell as long as every mark is added through this method.
                return;
            }
            // No mark exists yet for this cell, so the new one is added as is.
            marks.Add(m);
        }

        /// <summary>
        /// 「补全序号」：序号列单元格识别缺失时按行序号补全。
        /// lastKnown 初值=null；遇可解析数字=lastKnown=该值；遇空且有 lastKnown=lastKnown+1 并写回；
        /// 遇空且无 lastKnown 不动。仅在首列为序号列且至少半数行识别为数字时生效（防误判）。
        /// </summary>
        private static void FillSeqColumn(RecogTable t)
        {
            try
            {
                // Acts only when the first column was classified as no; a no column anywhere else
                // is left alone.
                if (t == null || t.Rows.Count == 0 || t.Kinds.Count == 0 || t.Kinds[0] != "no") return;
                int numCount = 0;
                foreach (string[] rr in t.Rows)
                    if (Regex.IsMatch((rr[0] ?? "").Trim(), @"^\d{1,4}$")) numCount++;
                // Needs at least half of the rows to hold a 1 to 4 digit number in column 0. For
                // example, 3 numbered rows out of 6 pass (3 ≥ 3.0), and 2 out of 5 do not (2 <
                // 2.5).
                if (numCount < t.Rows.Count * 0.5) return; // 多数为空无法推断
                int? lastKnown = null;
                for (int i = 0; i < t.Rows.Count; i++)
                {
                    // Example: column 0 holding "1","","3","","" becomes "1","2","3","4","5", with
                    // a fill mark on each filled cell; leading blanks before the first number stay
                    // blank.
                    string cur = (t.Rows[i][0] ?? "").Trim();
                    if (cur.Length == 0)
                    {
                        if (lastKnown != null)
                        {
                            int n = lastKnown.Value + 1;
                            t.Rows[i][0] = n.ToString();
                            AddMarkOnce(t.Marks, new CellMark { Row = i, Col = 0, Type = "fill", New = n.ToString(), Tip = "按行序补全序号 → " + n });
                            lastKnown = n;
                        }
                    }
                    else
                    {
                        // Non-empty text that does not parse, such as "A1", leaves lastKnown
                        // unchanged, so a blank after it continues from the last number that did
                        // parse.
                        int n; if (int.TryParse(cur, out n)) lastKnown = n;
                    }
                }
            }
            catch { }
        }

        /// <summary>诊断开关关闭时的表格快速构建：只分类列 + 补齐列数，不做修正/校验，O(行×列)。</summary>
        public RecogTable BuildTableRaw(int page, List<string[]> rawRows)
        {
            RecogTable t = new RecogTable(); t.Page = page;
            // Unlike BuildTable, cells made only of whitespace count as empty here, so
            // whitespace-only rows are dropped.
            List<string[]> rows = (rawRows ?? new List<string[]>())
                .Where(r => r != null && r.Any(c => !string.IsNullOrEmpty((c ?? "").Trim())))
                .Select(r => r.Select(c => c ?? "").ToArray()).ToList();
            if (rows.Count == 0) return t;
            // Header detection and column classification match BuildTable, so both builders agree
            // on Header and Kinds for the same rows.
            int headerIdx = LooksLikeHeader(rows[0]) ? 0 : -1;
            int nCols = rows.Max(r => r.Length);
            if (headerIdx >= 0)
            {
                t.Header = rows[headerIdx].Concat(Enumerable.Repeat("", nCols - rows[headerIdx].Length)).ToArray();
                t.Kinds = ClassifyCols(t.Header);
                for (int i = headerIdx + 1; i < rows.Count; i++) t.Rows.Add(PadRow(rows[i], nCols));
            }
            else
            {
                t.Kinds = Enumerable.Repeat("desc", nCols).ToList();
                foreach (var orig in rows) t.Rows.Add(PadRow(orig, nCols));
            }
            // One empty check per row keeps t.Checks aligned with t.Rows; no marks are produced.
            foreach (var r in t.Rows) t.Checks.Add("");
            return t;
        }
        /// <summary>
        /// A row that is already wide enough is returned as the same array, not a copy.
        /// </summary>
        private static string[] PadRow(string[] r, int width)
        {
            if (r.Length >= width) return r;
            return r.Concat(Enumerable.Repeat("", width - r.Length)).ToArray();
        }

        /// <summary>识别单页（含缓存命中判定）。</summary>
        public PageOcrResult RecognizePage(string pdfPath, int pageOneBased, double[] rectPt, double[] cutsPt)
        {
            // The key is built before the lock, because it reads the file size from disk.
            string key = CacheKey(pdfPath, pageOneBased, rectPt, cutsPt);
            // Counting the lookup and reading the cache under the same lock keeps CacheHits at or
            // below CacheLookups across tasks.
            lock (gate)
            {
                CacheLookups++;
                List<string[]> hit;
                if (cache.TryGetValue(key, out hit))
                {
                    CacheHits++;
                    // A hit returns the cached list itself as RawRows and builds a fresh table
                    // from it, so changes to the current DigitRecheck or fix rules apply even to
                    // cached pages.
                    return new PageOcrResult { Page = pageOneBased, Ok = true, CacheHit = true, RawRows = hit, Table = BuildTable(pageOneBased, hit) };
                }
            }
            // The lock is not held during the OCR call, so two tasks asking for the same key at
            // the same time both send a request, and the later store overwrites the earlier one.
            try
            {
                List<string[]> rows = RequestRawRows(pdfPath, pageOneBased, rectPt, cutsPt);
                // Only successful results are cached; failed pages are tried again on the next
                // call.
                lock (gate) cache[key] = rows;
                // The whole cache is rewritten after each new result, so a batch of N fresh pages
                // writes the file N times.
                SavePersisted();
                return new PageOcrResult { Page = pageOneBased, Ok = true, CacheHit = false, RawRows = rows, Table = BuildTable(pageOneBased, rows) };
            }
            catch (Exception ex)
            {
                // Any failure, including a thrown chunk retry, a null reply or a non-zero rc,
                // becomes an Ok=false result with the message also stored in LastError.
                LastError = ex.Message;
                return new PageOcrResult { Page = pageOneBased, Ok = false, CacheHit = false, Error = ex.Message };
            }
        }

        /// <summary>清洗 OCR 残留噪点（对照 core.js sanitizeCell）：剥除 U+FFFE/FFFF 与 ASCII 控制字符并去首尾空白。</summary>
        public static string SanitizeCell(string c)
        {
            try
            {
                string s = c == null ? "" : c;
                // Tab, line feed and carriage return are not in this class; they survive the
                // Replace, and only leading or trailing ones are removed by Trim.
                s = Regex.Replace(s, @"[\uFFFE\uFFFF\u0000-\u0008\u000B\u000C\u000E-\u001F]", "");
                return s.Trim();
            }
            catch { return c ?? ""; }
        }

        // -------------------- 页码解析 / 硬校验 --------------------

        private static string Str(string s) { return s == null ? "" : s; }

        /// <summary>解析页码范围：空/全部 → null 表示整份 PDF；支持 2,4-6。越界/不存在丢弃。</summary>
        public static List<int> ParsePageRange(string s, int total)
        {
            string t = Str(s).Trim();
            // An empty string, "全部" or "all" (any case) returns null.
            if (t.Length == 0 || Regex.IsMatch(t, @"^全部$|^all$", RegexOptions.IgnoreCase)) return null;
            var set = new SortedSet<int>();
            // Items are separated by ASCII or full-width commas and semicolons, or by whitespace.
            foreach (string part0 in Regex.Split(t, @"[,，;；\s]+"))
            {
                string part = part0.Trim();
                if (part.Length == 0) continue;
                if (Regex.IsMatch(part, @"^\d+$"))
                {
                    int n;
                    // A single number outside 1..total, or one too large for int, is dropped
                    // without an error.
                    if (int.TryParse(part, out n) && n >= 1 && n <= total) set.Add(n);
                }
                else
                {
                    // Ranges may use "-", "~" or "—", and a reversed range such as "6-4" is read
                    // as 4 to 6.
                    Match m = Regex.Match(part, @"^(\d+)\s*[-~—]\s*(\d+)$");
                    if (m.Success)
                    {
                        int a, b;
                        if (int.TryParse(m.Groups[1].Value, out a) && int.TryParse(m.Groups[2].Value, out b))
                        {
                            // The range is clipped to 1..total. For example, "2,4-6" with total 5
                            // gives [2,4,5].
                            int lo0 = Math.Min(a, b), hi0 = Math.Max(a, b);
                            for (long i = Math.Max(lo0, 1); i <= Math.Min(hi0, total); i++) set.Add((int)i);
                        }
                    }
                }
            }
            // When no valid page remains, the result is null, the same value used for "all pages",
            // so an input with only out-of-range numbers is treated as the whole document; the
            // SortedSet returns pages in ascending order with duplicates removed.
            return set.Count > 0 ? set.ToList() : null;
        }

        /// <summary>自动识别后行结构硬校验（对照 postRecognitionValidate）。返回首个阻断原因；null 视为合格。</summary>
        public static string HardValidate(RecogTable t)
        {
            try
            {
                // Only rows whose first cell is a 1 to 4 digit number are checked; without any
                // such row, the table passes.
                if (t == null || t.Rows.Count == 0) return null;
                var all = new List<string[]>();
                if (t.Header != null && t.Header.Length > 0) all.Add(t.Header);
                all.AddRange(t.Rows.Where(r => r != null));
                // "all" includes the header for the column statistics, while "idx" holds only the
                // numbered body rows, which are the rows tested.
                var idx = t.Rows.Where(r => r != null && r.Length > 0 && Regex.IsMatch((r[0] ?? "").Trim(), @"^\d{1,4}$")).ToList();
                if (idx.Count == 0) return null;

                // A) 取第 2~5 列中非空最多的一列作描述列
                int maxCol = all.Max(r => r != null ? r.Length : 0), bestC = 1, bestCnt = -1;
                // The description column is the one among columns 1 to 4 with the most non-empty
                // cells; on a tie the lower index wins, and column 1 is the default when the table
                // has fewer than two columns.
                for (var cI = 1; cI <= Math.Min(maxCol - 1, 4); cI++)
                {
                    var cnt = 0;
                    foreach (var rr in all) if (rr != null && rr.Length > cI && !string.IsNullOrEmpty((rr[cI] ?? "").Trim())) cnt++;
                    if (cnt > bestCnt) { bestCnt = cnt; bestC = cI; }
                }
                // Counts numbered rows whose description starts with a separator or closing
                // bracket, or is a bare code of at most 3 characters starting with a letter or
                // digit.
                int leadingPunct = 0;
                foreach (var rr2 in idx)
                {
                    string v = bestC < rr2.Length ? (rr2[bestC] ?? "").Trim() : "";
                    if (v.Length == 0) continue;
                    // 描述列大量以分隔/逗号/括号开头或为短裸码 → 串列/左切
                    if (Regex.IsMatch(v, @"^[,;，；、.。)）\]】·]") ||
                        (v.Length <= 3 && Regex.IsMatch(v, @"^[A-Za-z0-9]"))) leadingPunct++;
                }
                // Both limits must hold. For example, 3 flagged out of 5 rows gives 3 ≥ 3 and 3 ≥
                // 3.0, so it returns "desc-left-cut(3/5)"; 2 out of 2 fails the minimum of 3.
                if (leadingPunct >= 3 && leadingPunct >= idx.Count * 0.6)
                    return "desc-left-cut(" + leadingPunct + "/" + idx.Count + ")";

                // B) 数量列（含"数量/QTY"）中数字格不足半数 → 错位
                int qtyCol = -1;
                // Picks the first column in which any row, header or body, contains 数量, QTY or
                // QTI, matched case-insensitively.
                for (var c3 = 0; c3 < maxCol && qtyCol < 0; c3++)
                {
                    var has = false;
                    foreach (var rr in all) if (rr != null && rr.Length > c3 && Regex.IsMatch(rr[c3] ?? "", @"(数量|QTY|QTI)", RegexOptions.IgnoreCase)) { has = true; break; }
                    if (has) qtyCol = c3;
                }
                // A match in column 0 is ignored, because this check runs only when qtyCol is
                // greater than 0.
                if (qtyCol > 0)
                {
                    int nsTotal = 0, letterInQty = 0;
                    foreach (var rrr in idx)
                    {
                        string v = qtyCol < rrr.Length ? (rrr[qtyCol] ?? "").Trim() : "";
                        if (v.Length == 0) continue;
                        nsTotal++;
                        // The count is of cells that look like a number, digits and dots with at
                        // most one trailing letter, such as "12", "2.5" or "4M".
                        if (Regex.IsMatch(v, @"^[\d.]+[A-Za-z]?$")) letterInQty++;
                    }
                    // Example: 4 non-empty quantity cells with 1 numeric-looking gives 0.25, below
                    // half, so it returns "qty-misalign(1/4)"; fewer than 2 non-empty cells never
                    // fail this check.
                    if (nsTotal >= 2 && (double)letterInQty / nsTotal < 0.5)
                        return "qty-misalign(" + letterInQty + "/" + nsTotal + ")";
                }
                return null;
            }
            catch { return null; }
        }

        // -------------------- 批量识别（对照 project-batch.js） --------------------

        /// <summary>
        /// 批量识别（对照 projectBatchRecognizePages）。
        /// concurrency 限制在 1..64，同时在途的识别数不超过 concurrency。
        /// onProgress(done,total) 单调不回跳（done = max(lastReported, nowDone)）。
        /// cancel：不再启动新任务，已排队的任务跳过识别，在途任务收尾后返回。
        /// 单页失败记入 Failed/FailedPages，不阻断其余。
        /// failInjector（自测专用）：(page)=&gt;bool 返回 true 时该页按失败入账（不真的调 OCR）。
        /// </summary>
        public BatchReport BatchRun(string pdfPath, List<int> pages, double[] rectPt, double[] cutsPt, int concurrency, Action<int, int> onProgress, CancellationToken cancel, Func<int, bool> failInjector)
        {
            // Total is the number of pages requested, even if cancellation later keeps some of
            // them from running.
            BatchReport report = new BatchReport { Total = pages.Count };
            if (pages.Count == 0) return report;
            // Example: a concurrency of 0 becomes 1, and 100 becomes 64.
            concurrency = Math.Max(1, Math.Min(64, concurrency));
            // The in-flight count is the session's own field, read by Inflight while the run goes on; it also feeds PeakConcurrency.
            int done = 0, lastReported = 0, peak = 0;
            // The semaphore is what bounds parallel work; every page gets its own task at once,
            // and the tasks block in sem.Wait until a slot is free.
            System.Threading.SemaphoreSlim sem = new SemaphoreSlim(concurrency);
            object lockObj = new object();
            Action reportProgress = () =>
            {
                lock (lockObj)
                {
                    // Tasks finish in any order, so the reported count is the larger of the last
                    // reported value and the current done, which keeps progress from moving
                    // backward.
                    int now = Math.Max(lastReported, done);
                    lastReported = now;
                    if (onProgress != null) onProgress(now, pages.Count);
                }
            };
            List<System.Threading.Tasks.Task> tasks = new List<System.Threading.Tasks.Task>();
            foreach (int pg in pages)
            {
                if (cancel.IsCancellationRequested) break;
                // Each loop iteration has its own pg variable in C# 5 and later, so every task
                // captures its own page.
                tasks.Add(System.Threading.Tasks.Task.Run(() =>
                {
                    // The cancellation check comes after a slot is taken, so queued tasks that
                    // wake after cancellation return without calling OCR but still release the
                    // slot and count as done.
                    sem.Wait();
                    try
                    {
                        if (cancel.IsCancellationRequested) return;
                        // The session-wide in-flight counter is raised only for tasks that really
                        // run; peak records the highest value seen, which can include tasks from
                        // another batch running on the same session.
                        int nowIn = Interlocked.Increment(ref inflight);
                        lock (lockObj) peak = Math.Max(peak, nowIn);
                        try
                        {
                            PageOcrResult r;
                            // The injector lets tests fail chosen pages without calling OCR; a
                            // null injector runs every page.
                            if (failInjector != null && failInjector(pg))
                                r = new PageOcrResult { Page = pg, Ok = false, Error = "注入失败（自测故障注入）" };
                            else
                                r = RecognizePage(pdfPath, pg, rectPt, cutsPt);
                            // Results, counters and failed pages are changed under lockObj because
                            // many tasks finish at once; Results stays in completion order, not
                            // page order.
                            lock (lockObj)
                            {
                                report.Results.Add(r);
                                if (r.Ok) { report.Done++; if (r.CacheHit) report.CacheHits++; }
                                else
                                {
                                    report.Failed++; report.FailedPages.Add(pg);
                                    try { PerfTiming.Mark("batch-fail p" + pg + " " + (string.IsNullOrEmpty(r.Error) ? "?" : r.Error)); } catch { }
                                }
                            }
                        }
                        finally { Interlocked.Decrement(ref inflight); }
                    }
                    finally
                    {
                        sem.Release();
                        Interlocked.Increment(ref done); // 必须无条件递增——cancel/空任务也要计数（否则 lastReported 永远 <total）
                        reportProgress();
                    }
                }));
            }
            // Waits for every started task, including those that skip work after cancellation,
            // before the report is finished.
            System.Threading.Tasks.Task.WaitAll(tasks.ToArray());
            report.PeakConcurrency = peak;
            // A final report after all tasks end makes sure the callback sees the last count, even
            // if it was already reported inside a task.
            reportProgress();
            // Failed pages are sorted because tasks add them in completion order.
            report.FailedPages.Sort();
            return report;
        }

        /// <summary>对照 projectRegenerateFailedPages：对失败页重新批量识别。</summary>
        public BatchReport RegenerateFailed(string pdfPath, List<int> failedPages, double[] rectPt, double[] cutsPt, int concurrency, Action<int, int> onProgress)
        {
            // Runs without cancellation and without fault injection, and gives a new report that
            // covers only the pages passed in.
            return BatchRun(pdfPath, failedPages, rectPt, cutsPt, concurrency, onProgress, CancellationToken.None, null);
        }

        // ==================== 识别结果缓存清除 ====================
        /// <summary>
        /// 清空内存中的识别结果缓存，并重置查询/命中计数。
        /// </summary>
        public void ClearCache()
        {
            // Only the in-memory cache and its counters are reset; session.json is left as it is,
            // because SavePersisted returns early for an empty cache.
            lock (gate)
            {
                cache.Clear();
                CacheLookups = 0;
                CacheHits = 0;
            }
        }

        /// <summary>
        /// Used by LooksLikeHeader as case-insensitive substrings, so short entries such as "NO"
        /// and "PT" also match inside longer words.
        /// </summary>
        private static readonly string[] HeaderHints = { "序号","编号","件号","描述","名称","尺寸","规格","材质","数量","备注","校验",
            "DESCRIPTION","SIZE","QTY","MATERIAL","CODE","PT","ITEM","SPEC","NO","DESC","UNIT" };
    }
}
