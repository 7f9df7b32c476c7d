/*
 * Defines the weld annotation model and its settings, along with the pure helpers used around it.
 * These cover bubble and leader geometry, telling welds apart from composite-shape and
 * cross-drawing annotations, HK code allocation, and ledger export and import. Export builds a
 * table whose first row holds headers taken from ExportField labels. Import finds that header row
 * again with FindHeaderRow and maps each data row back onto a Weld with ApplyImportRow, matching
 * columns by keywords in the header. The import keywords match the default export labels, so an
 * exported ledger can be edited and read back.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace TorvoFen
{
    /// <summary>一个焊口标注。</summary>
    public class Weld
    {
        public string Id { get; set; } = "";
        /// <summary>全局唯一码 HK0001</summary>
        public string UniqueCode { get; set; } = "";
        /// <summary>所在PDF页（1=首页）</summary>
        public int Page { get; set; } = 0;
        /// <summary>编号（可为空）</summary>
        public string Num { get; set; } = "";
        /// <summary>前缀</summary>
        public string Prefix { get; set; } = "";
        /// <summary>后缀</summary>
        public string Suffix { get; set; } = "";
        /// <summary>备注（仅导出绘制台账，图上不显示）</summary>
        public string Remark { get; set; } = "";
        /// <summary>规格（仅导出绘制台账，图上不显示）</summary>
        public string Spec { get; set; } = "";
        /// <summary>材质（仅导出绘制台账，图上不显示）</summary>
        public string Material { get; set; } = "";
        /// <summary>壁厚（仅导出绘制台账，图上不显示）</summary>
        public string Thickness { get; set; } = "";
        /// <summary>管线号（仅导出绘制台账，图上不显示）</summary>
        public string LineNumber { get; set; } = "";
        /// <summary>边框样式：circle / rect / none</summary>
        public string BorderStyle { get; set; } = "circle";
        /// <summary>有引线</summary>
        public bool HasLeader { get; set; } = false;
        /// <summary>引线端点（无引线时与圈心重合）</summary>
        public double LeaderX { get; set; } = 0;
        public double LeaderY { get; set; } = 0;
        /// <summary>圈心</summary>
        public double BubbleX { get; set; } = 0;
        public double BubbleY { get; set; } = 0;
        public double Size { get; set; } = 0;
        public double LineWidth { get; set; } = 0;
        public double FontSize { get; set; } = 0; // 0=按尺寸比例自动
        public string Color { get; set; } = "";        // 边框颜色
        public string TextColor { get; set; } = "";    // 文字颜色（未设置=随边框）
        /// <summary>跨图外部焊口</summary>
        public bool External { get; set; } = false;

        /// <summary>
        /// Copies every property into a new Weld. All members are strings, numbers or bools, so the
        /// copy can be edited without changing the original.
        /// </summary>
        public Weld Clone()
        {
            return new Weld
            {
                Id = this.Id, UniqueCode = this.UniqueCode, Page = this.Page, Num = this.Num,
                Prefix = this.Prefix, Suffix = this.Suffix, Remark = this.Remark, Spec = this.Spec,
                Material = this.Material, Thickness = this.Thickness, LineNumber = this.LineNumber,
                BorderStyle = this.BorderStyle, HasLeader = this.HasLeader,
                LeaderX = this.LeaderX, LeaderY = this.LeaderY, BubbleX = this.BubbleX, BubbleY = this.BubbleY,
                Size = this.Size, LineWidth = this.LineWidth, FontSize = this.FontSize,
                Color = this.Color, TextColor = this.TextColor, External = this.External
            };
        }
    }

    /// <summary>贴图对象。</summary>
    public class Sticker
    {
        public string Id { get; set; } = "";
        public int Page { get; set; } = 0;
        public double X { get; set; } = 0;
        public double Y { get; set; } = 0;
        public double W { get; set; } = 0;
        public double H { get; set; } = 0;
        public string Img { get; set; } = null; // PNG的base64
    }

    /// <summary>全局下一编号设置。</summary>
    public class WeldSettings
    {
        public int StartNum { get; set; } = 1;
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public string Remark { get; set; } = "";
        public string Spec { get; set; } = "";
        public string Material { get; set; } = "";
        public string Thickness { get; set; } = "";
        public string LineNumber { get; set; } = "";
        public string BorderStyle { get; set; } = "circle";
        public string LeaderStyle { get; set; } = "line"; // line/none
        public double? DefaultSize { get; set; } = null;      // 直径(磅). null => 32
        public double? DefaultLineWidth { get; set; } = null; // 线宽(磅). null => 2
        public double? DefaultFontSize { get; set; } = null;  // 字号(磅). null => 0=自动
        public string AnnoColor { get; set; } = "#E60000";    // ★预设颜色
        public bool RandomColor { get; set; } = false;        // ★随机颜色

        /// <summary>
        /// Copies each setting, including the nullable defaults, so edits to the copy leave the
        /// source settings unchanged.
        /// </summary>
        public WeldSettings Clone()
        {
            return new WeldSettings
            {
                StartNum = this.StartNum, Prefix = this.Prefix, Suffix = this.Suffix, Remark = this.Remark, Spec = this.Spec,
                Material = this.Material, Thickness = this.Thickness, LineNumber = this.LineNumber,
                BorderStyle = this.BorderStyle, LeaderStyle = this.LeaderStyle, DefaultSize = this.DefaultSize,
                DefaultLineWidth = this.DefaultLineWidth, DefaultFontSize = this.DefaultFontSize,
                AnnoColor = this.AnnoColor, RandomColor = this.RandomColor
            };
        }
    }

    /// <summary>BuildWeldObject 的依赖/参数。</summary>
    public class BuildOpts
    {
        /// <summary>用于生成唯一码的焊口列表。</summary>
        public List<Weld> Annotations;
        /// <summary>
        /// BuildWeldObject reads StartNum, LeaderStyle and the size defaults from this even when a
        /// template is given.
        /// </summary>
        public WeldSettings Settings;
        public Weld Template;          // 可空：作为模板
        public string PresetColor;     // 可空：预设色

        // 可空：为空时自动生成
        public string Id = null;
        public string UniqueCode = null;
        public int Page;
        /// <summary>引线端（导线点）X/Y。无引线模式该值与圈心重合。</summary>
        public double LeaderX;
        public double LeaderY;
        public double BubbleX;
        public double BubbleY;
        /// <summary>
        /// The last colour choice in BuildWeldObject. It may be null; if preset and template
        /// colours are also empty, the colour ends up "".
        /// </summary>
        public Func<string> PickColor; // 取颜色
    }

    public static class Geometry
    {
        /// <summary>
        /// Returns the point where the line from the leader end to the bubble centre meets the
        /// bubble's edge. For bubble (0,0), leader (10,0) and radius 4: dx = -10, d = 10, giving
        /// the point (4,0). When the leader end lies inside or on the circle, the centre is
        /// returned, which also avoids dividing by d = 0.
        /// </summary>
        public static Pt LeaderEndPt(double bubbleX, double bubbleY, double leaderX, double leaderY, double radius)
        {
            double dx = bubbleX - leaderX, dy = bubbleY - leaderY;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d > radius) return new Pt { X = bubbleX - dx / d * radius, Y = bubbleY - dy / d * radius };
            return new Pt { X = bubbleX, Y = bubbleY };
        }
        public static LineGeom LineGeomOf(double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Atan2 gives the angle in degrees between -180 and 180, measured from the positive x
            // axis toward positive y.
            double ang = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            return new LineGeom { Length = len, AngleDeg = ang };
        }
        /// <summary>显示用外径：优先标注自身 size，否则 32*dispRatio。</summary>
        public static double DisplaySize(double? annoSize, double dispRatio)
        {
            // A size of 0 counts as unset, the same as null, and falls back to 32.
            return ((annoSize != null && annoSize > 0) ? (double)annoSize : 32.0) * dispRatio;
        }
        public static double AutoFontSize(double annoFontSize, double dispSize, double dispRatio)
        {
            if (annoFontSize > 0) return annoFontSize;
            // The automatic font is 41% of the shown size, capped at 18 scaled by the ratio and
            // never below 6. With size 32 and ratio 1 this is min(13.12, 18) = 13.12.
            return Math.Max(6.0, Math.Min(dispSize * 0.41, 18.0 * dispRatio));
        }
        public static double FitLabelFont(double fs, string label, double dispSize)
        {
            string s = label ?? "";
            // Text width is estimated at 0.556 font sizes per character and must fit within 88% of
            // the bubble. For example, "HK12" at 13.12 in a 32 bubble is 29.18 wide against 28.16,
            // so the font shrinks by 28.16/29.18 to about 12.66. Single-character labels are never
            // shrunk.
            double textW = s.Length * 0.556 * fs;
            double innerW = dispSize * 0.88;
            if (s.Length > 1 && textW > innerW) return fs * (innerW / textW);
            return fs;
        }
    }

    public class SplitResult
    {
        public string Prefix = "";
        public int Num = 0;
        public string Suffix = "";
    }
    public class HeaderInfo
    {
        /// <summary>
        /// An index of -1 means not found. FindHeaderRow returns null instead of this default when
        /// it finds no header.
        /// </summary>
        public int HeaderRowIdx = -1;
        public string[] Headers = new string[0];
        public int CodeIndex = -1;
    }
    public class ImportCtx
    {
        public int CodeIndex;
        public bool HasPrefixCol, HasSuffixCol;
        /// <summary>
        /// ApplyImportRow uses this to skip the code column. The default matches no header.
        /// </summary>
        public Func<string, bool> IsCodeCol = _ => false;
    }

    public static class ImportLedger
    {
        /// <summary>拆分自编号：HK1 → 前缀"HK" + 数字 1 + 后缀""。</summary>
        public static SplitResult SplitFullId(string v)
        {
            string s = (v ?? "").Trim();
            // A lazy prefix and greedy digits split the text at its first digit run: "HK0012A"
            // gives "HK", 12 and "A", while "A1B23" gives "A", 1 and "B23". Text without digits
            // returns null. Leading zeros are lost when the number is parsed.
            Match m = Regex.Match(s, @"^(.*?)(\d+)(.*)$");
            if (!m.Success) return null;
            return new SplitResult
            {
                Prefix = m.Groups[1].Value ?? "",
                Num = int.Parse(m.Groups[2].Value),
                Suffix = m.Groups[3].Value ?? ""
            };
        }
        /// <summary>解析导出/导入文本 → 内部样式 id（null=无法识别）。</summary>
        public static string ParseBorderStyle(string v)
        {
            string s = (v ?? "").Trim().ToLower();
            if (s == "") return null;
            // Text containing 椭 is never read as circle; it becomes rect only if it also holds a
            // rect keyword. Nothing maps to "none", so the exported "无" reads back as null and
            // leaves the style unchanged.
            if (!s.Contains("椭") && (s.Contains("圆") || s.Contains("circle") || s.Contains("round") || s.Contains("○") || s.Contains("●"))) return "circle";
            if (s.Contains("矩") || s.Contains("方") || s.Contains("rect") || s.Contains("box") || s.Contains("square") || s.Contains("□") || s.Contains("■")) return "rect";
            return null;
        }
        /// <summary>识别码列（列头含 唯一码 / 焊口码 / 识别码 / 条码 / uniquecode 等）。</summary>
        public static bool IsCodeCol(string h)
        {
            // The Chinese keywords and "uniquecode" match anywhere in the header, while "code" and
            // "id" match only as the whole header, all ignoring case. The header must not be null.
            return h.Contains("唯一码") || h.Contains("焊口码") || h.Contains("识别码") || h.Contains("条码") ||
                   Regex.IsMatch(h, @"uniquecode|^code$|^id$", RegexOptions.IgnoreCase);
        }
        /// <summary>「修改确认」列的值：是/yes/y/true/1 → 确认。</summary>
        public static bool ConfirmYes(string v)
        {
            string s = (v ?? "").Trim().ToLower();
            // The value is trimmed and lower-cased before comparing, so "YES" or " Y " count. The
            // exported default "否" does not.
            return s == "是" || s == "yes" || s == "y" || s == "true" || s == "1";
        }
        /// <summary>在二维表里自动找列头：扫前8行，第一行含"唯一码/焊口码/识别码/条码/uniquecode"即为表头。</summary>
        public static HeaderInfo FindHeaderRow(List<string[]> tableData)
        {
            if (tableData == null || tableData.Count == 0) return null;
            // Only the first eight rows are searched, so a title block longer than that hides the
            // header. Null rows and null cells are treated as empty.
            int limit = Math.Min(8, tableData.Count);
            for (int i = 0; i < limit; i++)
            {
                string[] raw = tableData[i] ?? new string[0];
                string[] hs = raw.Select(h => (h ?? "").Trim()).ToArray();
                if (hs.Any(IsCodeCol))
                {
                    return new HeaderInfo
                    {
                        HeaderRowIdx = i,
                        Headers = hs,
                        CodeIndex = Array.FindIndex(hs, IsCodeCol)
                    };
                }
            }
            return null;
        }

        /// <summary>把一行数据按表头映射到标注（除识别码外的模型字段+前缀/后缀）。</summary>
        /// <param name="headers">表头</param>
        /// <param name="row">一行值（与headers下标对齐）</param>
        /// <param name="ctx">含 CodeIndex、IsCodeCol、以及是否已有 前缀/后缀 列</param>
        /// <param name="anno">被改的 Weld</param>
        public static void ApplyImportRow(string[] headers, string[] row, ImportCtx ctx, Weld anno)
        {
            // Each column goes to the first branch whose keyword its header contains, so the order
            // of branches matters. For example, the export label "编号样式" reaches the style branch
            // before the number branch. Empty cells never clear a field; only non-empty values
            // overwrite.
            int c = 0;
            while (c < headers.Length)
            {
                string hh = headers[c] ?? "";
                // Cells past the end of a short row, and null cells, read as empty.
                string v = (row != null && c < row.Length && row[c] != null) ? row[c] : "";
                if (ctx.IsCodeCol(hh)) { /* 识别码：不改 */ }
                else if (hh.Contains("页码") || hh.Contains("页数")) { /* 页码：不导入 */ }
                else if (hh.Contains("管线号")) { if (v != "") anno.LineNumber = v; }
                else if (hh.Contains("规格")) { if (v != "") anno.Spec = v; }
                else if (hh.Contains("材质")) { if (v != "") anno.Material = v; }
                else if (hh.Contains("壁厚")) { if (v != "") anno.Thickness = v; }
                else if (hh.Contains("备注")) { if (v != "") anno.Remark = v; }
                else if (hh.Contains("样式") || hh.Contains("边框"))
                {
                    string p = ParseBorderStyle(v);
                    if (p != null) anno.BorderStyle = p;
                }
                else if (hh.Contains("前缀")) { if (v != "") anno.Prefix = v; }
                else if (hh.Contains("后缀")) { if (v != "") anno.Suffix = v; }
                else if (hh.Contains("编号") && !hh.Contains("样式"))
                {
                    // A number cell such as "HK0012A" stores Num "12". The split prefix and suffix
                    // are written only when the row's own prefix or suffix column is absent or
                    // blank, so a filled column wins.
                    SplitResult sp = SplitFullId(v);
                    if (sp != null)
                    {
                        anno.Num = sp.Num.ToString();
                        int preCol = -1, sufCol = -1;
                        // Finds the first column whose header contains 前缀 or 后缀. If there is none,
                        // the index stays -1 and cellAt returns "".
                        for (int j = 0; j < headers.Length; j++)
                        {
                            string x = headers[j] ?? "";
                            if (preCol < 0 && x.Contains("前缀")) preCol = j;
                            if (sufCol < 0 && x.Contains("后缀")) sufCol = j;
                        }
                        Func<int, string> cellAt = (idx) => {
                            if (row == null || idx < 0 || idx >= row.Length || row[idx] == null) return "";
                            return row[idx].Trim();
                        };
                        if (sp.Prefix != "" && cellAt(preCol) == "") anno.Prefix = sp.Prefix;
                        if (sp.Suffix != "" && cellAt(sufCol) == "") anno.Suffix = sp.Suffix;
                    }
                }
                c++;
            }
        }
    }

    public static class Classification
    {
        /// <summary>标注是否来自『组合图形』（Id 以 "cpxob_" 起头）。</summary>
        public static bool IsShapeAnno(Weld a)
        {
            // A null weld or a null id is tested against "" and so never counts as a shape.
            try { return Regex.IsMatch(a != null && a.Id != null ? a.Id : "", "^cpxob_"); }
            catch { return false; }
        }
        /// <summary>线条是否来自『组合图形』（Id 以 "cpxob_" 起头）。</summary>
        public static bool IsShapeLine(Weld l)
        {
            try { return Regex.IsMatch(l != null && l.Id != null ? l.Id : "", "^cpxob_"); }
            catch { return false; }
        }
        /// <summary>焊口标注 = 有页码 且 非跨图 且 不是组合图形。</summary>
        public static bool IsWeldAnno(Weld a)
        {
            // Page 0 is the model default and means no page, since 1 is the first page.
            try { return a != null && a.Page != 0 && a.External != true && !IsShapeAnno(a); }
            catch { return false; }
        }
        /// <summary>列表里只剩焊口（用于唯一码 / 焊口总数）。</summary>
        public static List<Weld> WeldOnly(List<Weld> list)
        {
            try
            {
                var r = new List<Weld>();
                // Null entries are kept, because IsShapeAnno treats them as non-shapes.
                foreach (var a in list ?? new List<Weld>()) if (!IsShapeAnno(a)) r.Add(a);
                return r;
            }
            catch { return list; }
        }
        /// <summary>某页的内部焊口（排除跨图与图形）。</summary>
        public static List<Weld> PageWeldsOf(int page, List<Weld> list)
        {
            try
            {
                var r = new List<Weld>();
                // A null entry makes a.Page throw, and the catch then returns an empty list for
                // the whole page.
                foreach (var a in WeldOnly(list)) if (a.Page == page && a.External != true) r.Add(a);
                return r;
            }
            catch { return new List<Weld>(); }
        }
        /// <summary>最大唯一码序号：扫 HK0001 的数字，最大+1，从此连续（不补位不重排）。</summary>
        public static List<string> BatchUniqueCodes(int count, List<Weld> list)
        {
            // Uses the same scan as Numbering.GenerateUniqueCode but returns count consecutive
            // codes. With a highest code of HK0007 and count 3, it gives HK0008, HK0009 and
            // HK0010. Gaps are not reused. An exception during the scan keeps the highest number
            // found so far. A count of 0 or less gives an empty list.
            int maxNum = 0;
            try
            {
                foreach (var a in list ?? new List<Weld>())
                {
                    if (a != null && a.UniqueCode != null)
                    {
                        Match m = Regex.Match(a.UniqueCode, @"HK(\d+)");
                        if (m.Success)
                        {
                            int n = int.Parse(m.Groups[1].Value);
                            if (n > maxNum) maxNum = n;
                        }
                    }
                }
            }
            catch { }
            var res = new List<string>();
            for (int i = 0; i < count; i++) res.Add("HK" + (maxNum + 1 + i).ToString().PadLeft(4, '0'));
            return res;
        }
    }

    public class ExportField
    {
        /// <summary>
        /// K is the key looked up in BuildExportAoa's value map. Label is the header text and falls
        /// back to K when null.
        /// </summary>
        public string K { get; set; } = "";
        public string Label { get; set; } = "";
        public bool On { get; set; } = true;
    }

    public static class ExportLedger
    {
        /// <summary>
        /// These labels contain the keywords that ApplyImportRow and IsCodeCol look for, so a
        /// default export can be read back.
        /// </summary>
        public static List<ExportField> DefaultFields()
        {
            return new List<ExportField>
            {
                new ExportField { K = "uniqueCode", Label = "唯一码" },
                new ExportField { K = "page",       Label = "页码" },
                new ExportField { K = "borderStyle", Label = "编号样式" },
                new ExportField { K = "fullId",     Label = "编号" },
                new ExportField { K = "lineNumber", Label = "管线号" },
                new ExportField { K = "spec",       Label = "规格" },
                new ExportField { K = "material",   Label = "材质" },
                new ExportField { K = "thickness",  Label = "壁厚" },
                new ExportField { K = "remark",     Label = "备注" },
                new ExportField { K = "confirm",    Label = "修改确认" }
            };
        }
        static int CmpNum(string x, string y)
        {
            double a, b;
            bool an = double.TryParse(x, out a), bn = double.TryParse(y, out b);
            // If either value is not numeric, the pair compares as equal.
            if (!an || !bn) return 0;
            return a.CompareTo(b);
        }
        private static readonly Dictionary<string, string> BorderText = new Dictionary<string, string> { {"circle","圆形"},{"rect","矩形"},{"none","无"} };
        /// <summary>把焊口列表（除去跨图与组合图形）按 字段+列 装成 表格（首行=表头）。</summary>
        public static List<string[]> BuildExportAoa(List<Weld> list, List<ExportField> fields, Func<Weld, bool> isShape)
        {
            // Cross-drawing and composite-shape annotations are left out of the export.
            var src = (list ?? new List<Weld>()).Where(a => a.External != true && !isShape(a)).ToList();
            // Rows are ordered by page, then by Num read as a number, so "9" comes before "10".
            // List.Sort is not stable, so ties can come out in any order.
            src.Sort((a, b) => { int c = a.Page - b.Page; return c != 0 ? c : CmpNum(a.Num, b.Num); });
            // A null or empty field list falls back to the defaults. Fields with On false are
            // dropped from the header and from the rows alike.
            var cols = (fields != null && fields.Count > 0) ? fields : DefaultFields();
            var active = cols.Where(f => f != null && f.On).ToList();
            var aoa = new List<string[]>();
            aoa.Add(active.Select(f => f.Label ?? f.K).ToArray());
            foreach (var a in src)
            {
                // Null parts of the full id count as empty.
                string full = (a.Prefix ?? "") + (a.Num ?? "") + (a.Suffix ?? "");
                // Every row starts with "否" in the confirmation column. On import ConfirmYes
                // accepts only yes-style values.
                var val = new Dictionary<string,string>
                {
                    {"uniqueCode", a.UniqueCode ?? ""}, {"page", a.Page.ToString()},
                    {"borderStyle", BorderText.ContainsKey(a.BorderStyle ?? "") ? BorderText[a.BorderStyle] : ""},
                    {"fullId", full}, {"lineNumber", a.LineNumber ?? ""}, {"spec", a.Spec ?? ""},
                    {"material", a.Material ?? ""}, {"thickness", a.Thickness ?? ""}, {"remark", a.Remark ?? ""},
                    {"confirm", "否"}
                };
                // A field whose key is missing from the map gives an empty cell, so each row stays
                // the same width as the header.
                aoa.Add(active.Select(f => val.ContainsKey(f.K) ? val[f.K] : "").ToArray());
            }
            return aoa;
        }
        /// <summary>解析一行 CSV（双引号包裹 + "" 转义）。</summary>
        public static List<string> ParseCsvLine(string line)
        {
            // q tracks whether the scan is inside double quotes. Commas inside quotes stay in the
            // field, a doubled quote inside quotes adds one quote, and other quote marks are
            // dropped. For example, a,"b,""c""",d gives a, then b,"c", then d. Fields are trimmed.
            var cols = new List<string>(); string cur = ""; bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '"') { if (q && i + 1 < line.Length && line[i + 1] == '"') { cur += "\""; i++; } else q = !q; }
                else if (ch == ',' && !q) { cols.Add(cur.Trim()); cur = ""; }
                else cur += ch;
            }
            // The last field is added after the loop, so the result has one more entry than there
            // are unquoted commas. An empty line gives one empty field.
            cols.Add(cur.Trim());
            return cols;
        }
    }
}
