/*
 * Reads the first worksheet of an .xlsx package as a grid of strings, and writes one or more
 * worksheets made only of inline-string cells. Read finds the first sheet through workbook.xml and
 * its relationships, falling back to xl/worksheets/sheet1.xml. It collects non-empty cells into
 * sorted row and column maps, then pads the gaps with empty strings. WriteMulti builds the
 * content-types, workbook and relationship parts alongside each sheet's XML in a temporary zip,
 * then moves that zip over the target path. LastError is shared static state: each Read or
 * WriteMulti clears it and sets it on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Plain .xlsx files as rows of text: Read gives the first sheet (shared and inline strings,
    /// numbers and booleans as text, every row padded to the sheet's width); Write and WriteMulti
    /// write text cells that spreadsheet programs open. Also the weld-parameter rows of 参数库.
    /// </summary>
    public static class XlsxSimple
    {
        /// <summary>
        /// Holds the exception type and message from the latest failing Read or WriteMulti, or the
        /// no-sheets message; because every call clears it first, it only describes the most recent
        /// call.
        /// </summary>
        public static string LastError = "";

        /// <summary>
        /// S qualifies sheet, workbook and shared-string elements, R the r:id attribute on a
        /// workbook's sheet element, and PR the Relationship elements in .rels parts.
        /// </summary>
        static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace PR = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>Rows of the first sheet. An unreadable file throws (LastError says why).</summary>
        public static List<string[]> Read(string path)
        {
            LastError = "";
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                {
                    var shared = new List<string>();
                    var ss = zip.GetEntry("xl/sharedStrings.xml");
                    // A shared-string item can be split into rich-text runs, so every t descendant
                    // is concatenated to rebuild its text. The list index is the number that t="s"
                    // cells refer to.
                    if (ss != null) foreach (var si in Load(ss).Root.Elements(S + "si")) shared.Add(string.Concat(si.Descendants(S + "t").Select(t => t.Value)));
                    // Used when the path resolved from the workbook names no entry in the zip.
                    var sheet = zip.GetEntry(FirstSheetPath(zip)) ?? zip.GetEntry("xl/worksheets/sheet1.xml");
                    if (sheet == null) throw new InvalidDataException("xlsx 中没有工作表");
                    // Keys are 1-based row numbers and 0-based column indexes, so sparse or
                    // out-of-order cells still end up in sheet order.
                    var rows = new SortedDictionary<int, SortedDictionary<int, string>>();
                    int nextRow = 1, width = 0;
                    foreach (var row in Load(sheet).Root.Descendants(S + "row"))
                    {
                        // A row without an r attribute takes the number after the previous row;
                        // for example, r="3" followed by an unnumbered row gives row 4.
                        int r = (int?)row.Attribute("r") ?? nextRow;
                        nextRow = r + 1;
                        var cells = new SortedDictionary<int, string>();
                        int nextCol = 0;
                        foreach (var c in row.Elements(S + "c"))
                        {
                            // A cell without a reference takes the column after the previous cell
                            // in the same row, starting at column 0.
                            int col = c.Attribute("r") != null ? ColOf(c.Attribute("r").Value) : nextCol;
                            nextCol = col + 1;
                            // A missing type means a number. Any type other than s, inlineStr or b
                            // returns the raw v text, so a date comes back as its stored serial
                            // number.
                            string t = (string)c.Attribute("t") ?? "n";
                            string v = (string)c.Element(S + "v");
                            string text = t == "s" ? (int.TryParse(v, out int k) && k >= 0 && k < shared.Count ? shared[k] : "")
                                : t == "inlineStr" ? string.Concat(c.Descendants(S + "t").Select(x => x.Value))
                                : t == "b" ? (v == "1" ? "TRUE" : "FALSE")
                                : v ?? "";
                            // Empty cells are dropped so they neither widen the grid nor keep a
                            // row alive; a row whose cells are all empty is left out of rows.
                            if (text.Length == 0) continue;
                            cells[col] = text;
                            width = Math.Max(width, col + 1);
                        }
                        if (cells.Count > 0) rows[r] = cells;
                    }
                    var res = new List<string[]>();
                    if (rows.Count == 0) return res;
                    // Rows are emitted from 1 to the highest row that has text, with missing rows
                    // as empty arrays, so result[i] is sheet row i+1. For example, cells at B1 and
                    // D3 give three rows of width 4.
                    for (int r = 1; r <= rows.Keys.Max(); r++)
                    {
                        var a = Enumerable.Repeat("", width).ToArray();
                        if (rows.TryGetValue(r, out var cells)) foreach (var kv in cells) a[kv.Key] = kv.Value;
                        res.Add(a);
                    }
                    return res;
                }
            }
            catch (Exception e) { LastError = e.GetType().Name + ": " + e.Message; throw; }
        }

        public static bool Write(string path, List<string[]> rows, string sheetName)
        {
            // A null row list is written as a sheet with no cells.
            return WriteMulti(path, new List<XlsxSheet> { new XlsxSheet { Name = sheetName, Rows = rows ?? new List<string[]>() } });
        }

        public static bool WriteMulti(string path, List<XlsxSheet> sheets)
        {
            LastError = "";
            try
            {
                // Unlike Read, which rethrows, every failure here is reported through the false
                // return value and LastError.
                if (sheets == null || sheets.Count == 0) { LastError = "没有工作表"; return false; }
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The package is built in a randomly suffixed sibling file, so the target is only
                // replaced once every part has been written and the zip has been closed.
                string tmp = path + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
                {
                    var names = new List<string>();
                    // Each name is cleaned and then made unique case-insensitively against the
                    // names before it; two sheets named "Data" become "Data" and "Data(2)".
                    foreach (var sh in sheets) names.Add(UniqueName(SheetName(sh.Name), names));
                    var ct = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
                    var wb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"" + S + "\" xmlns:r=\"" + R + "\"><sheets>");
                    var rels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"" + PR + "\">");
                    // Sheet n gets the part sheetN.xml, sheetId n and relationship rIdn, and the
                    // content types, workbook and .rels parts must all agree on these for the file
                    // to open.
                    for (int i = 0; i < sheets.Count; i++)
                    {
                        int n = i + 1;
                        ct.Append("<Override PartName=\"/xl/worksheets/sheet" + n + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                        wb.Append("<sheet name=\"" + Esc(names[i]) + "\" sheetId=\"" + n + "\" r:id=\"rId" + n + "\"/>");
                        rels.Append("<Relationship Id=\"rId" + n + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + n + ".xml\"/>");
                        Put(zip, "xl/worksheets/sheet" + n + ".xml", SheetXml(sheets[i].Rows));
                    }
                    Put(zip, "[Content_Types].xml", ct.Append("</Types>").ToString());
                    Put(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"" + PR + "\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                    Put(zip, "xl/workbook.xml", wb.Append("</sheets></workbook>").ToString());
                    Put(zip, "xl/_rels/workbook.xml.rels", rels.Append("</Relationships>").ToString());
                }
                // File.Move does not overwrite, so an existing file is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return true;
            }
            catch (Exception e) { LastError = e.GetType().Name + ": " + e.Message; return false; }
        }

        /// <summary>One row a group: Id, LineNumber, Spec, Material, Thickness, Remark.</summary>
        public static List<string[]> ParamsToRows(List<WeldParam> ps)
        {
            return (ps ?? new List<WeldParam>()).Where(p => p != null)
                .Select(p => new[] { p.Id ?? "", p.LineNumber ?? "", p.Spec ?? "", p.Material ?? "", p.Thickness ?? "", p.Remark ?? "" }).ToList();
        }

        /// <summary>
        /// Parameter rows back to field dictionaries. A first row naming the columns (管线号, 规格,
        /// 材质, 壁厚, 备注) is a header and maps them; otherwise the columns are read in the order
        /// ParamsToRows writes them (6 columns with the id first, or the 5 fields alone).
        /// </summary>
        public static List<Dictionary<string, string>> RowsToParams(List<string[]> rows, out bool hadHeader)
        {
            var heads = new Dictionary<string, string[]>
            {
                { "lineNumber", new[] { "管线号", "线号", "管道号" } }, { "spec", new[] { "规格" } }, { "material", new[] { "材质" } },
                { "thickness", new[] { "壁厚" } }, { "remark", new[] { "备注" } }
            };
            var res = new List<Dictionary<string, string>>();
            hadHeader = false;
            if (rows == null || rows.Count == 0) return res;
            var idx = new Dictionary<string, int>();
            string[] first = rows[0] ?? new string[0];
            for (int c = 0; c < first.Length; c++)
                foreach (var kv in heads)
                    if (!idx.ContainsKey(kv.Key) && kv.Value.Contains((first[c] ?? "").Trim())) idx[kv.Key] = c;
            hadHeader = idx.Count > 0;
            if (!hadHeader)
            {
                // With no header, a widest row of at least 6 columns means the id column leads, so
                // Fields[i] is read from column i+1; for example, ParamsToRows output puts
                // lineNumber in column 1.
                int off = rows.Max(r => r == null ? 0 : r.Length) >= 6 ? 1 : 0;
                for (int i = 0; i < WeldParamLib.Fields.Length; i++) idx[WeldParamLib.Fields[i]] = i + off;
            }
            foreach (var row in rows.Skip(hadHeader ? 1 : 0))
            {
                if (row == null) continue;
                var d = new Dictionary<string, string>();
                // A field whose column lies beyond a short row reads as "".
                foreach (var f in WeldParamLib.Fields) d[f] = idx.TryGetValue(f, out int c) && c < row.Length ? (row[c] ?? "").Trim() : "";
                res.Add(d);
            }
            return res;
        }

        /// <summary>
        /// The entry stream is disposed once the document has been parsed.
        /// </summary>
        static XDocument Load(ZipArchiveEntry e) { using (var s = e.Open()) return XDocument.Load(s); }

        static string FirstSheetPath(ZipArchive zip)
        {
            try
            {
                // Takes the first sheet in workbook order and looks up its r:id among the workbook
                // relationships. A missing workbook or relationships part makes this throw, and
                // the catch turns that into the sheet1 default.
                var first = Load(zip.GetEntry("xl/workbook.xml")).Root.Descendants(S + "sheet").FirstOrDefault();
                string id = first == null ? null : (string)first.Attribute(R + "id");
                var rel = Load(zip.GetEntry("xl/_rels/workbook.xml.rels")).Root.Elements(PR + "Relationship").FirstOrDefault(x => (string)x.Attribute("Id") == id);
                string target = rel == null ? null : (string)rel.Attribute("Target");
                if (string.IsNullOrEmpty(target)) return "xl/worksheets/sheet1.xml";
                // Relationship targets are relative to xl/ unless they start with a slash, in
                // which case they are package-absolute.
                return target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
            }
            catch { return "xl/worksheets/sheet1.xml"; }
        }

        static int ColOf(string cellRef)
        {
            int col = 0;
            // Reads the leading letters in base 26 with A=1: "AB12" gives 1×26+2 = 28, returned as
            // index 27. A reference with no leading letters gives 0.
            foreach (char ch in cellRef) { if (ch < 'A' || ch > 'Z') break; col = col * 26 + (ch - 'A' + 1); }
            return Math.Max(0, col - 1);
        }

        static string ColName(int col)
        {
            string s = "";
            // This is the inverse of ColOf: index 27 becomes 28, 27 % 26 gives 'B', 27 / 26 = 1
            // gives 'A', so the result is "AB".
            for (col++; col > 0; col = (col - 1) / 26) s = (char)('A' + (col - 1) % 26) + s;
            return s;
        }

        static string SheetXml(List<string[]> rows)
        {
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"" + S + "\"><sheetData>");
            // Every row gets an r attribute, empty ones included, while null or empty cells are
            // left out. Inline strings mean no sharedStrings part is needed, and
            // xml:space="preserve" keeps leading and trailing spaces.
            for (int r = 0; r < (rows ?? new List<string[]>()).Count; r++)
            {
                sb.Append("<row r=\"" + (r + 1) + "\">");
                var row = rows[r] ?? new string[0];
                for (int c = 0; c < row.Length; c++)
                {
                    if (string.IsNullOrEmpty(row[c])) continue;
                    sb.Append("<c r=\"" + ColName(c) + (r + 1) + "\" t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Esc(row[c]) + "</t></is></c>");
                }
                sb.Append("</row>");
            }
            return sb.Append("</sheetData></worksheet>").ToString();
        }

        static string SheetName(string name)
        {
            // Removes the characters [ ] : * ? / \ and surrounding apostrophes, falls back to
            // "Sheet1" when nothing is left, and cuts the name to 31 characters.
            string s = new string((name ?? "").Where(ch => "[]:*?/\\".IndexOf(ch) < 0).ToArray()).Trim('\'').Trim();
            if (s.Length == 0) s = "Sheet1";
            return s.Length > 31 ? s.Substring(0, 31) : s;
        }

        static string UniqueName(string name, List<string> taken)
        {
            string s = name;
            // The base name is cut to 28 characters before "(i)" is appended, and i counts up from
            // 2 until the name is free.
            for (int i = 2; taken.Any(t => string.Equals(t, s, StringComparison.OrdinalIgnoreCase)); i++)
                s = (name.Length > 28 ? name.Substring(0, 28) : name) + "(" + i + ")";
            return s;
        }

        static string Esc(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch in s ?? "")
            {
                // Control characters other than tab, newline and carriage return are dropped
                // because XML 1.0 cannot carry them. Apostrophes are left as they are because
                // every attribute here is double-quoted.
                if (ch < 0x20 && ch != '\t' && ch != '\n' && ch != '\r') continue;
                sb.Append(ch == '&' ? "&amp;" : ch == '<' ? "&lt;" : ch == '>' ? "&gt;" : ch == '"' ? "&quot;" : ch.ToString());
            }
            return sb.ToString();
        }

        static void Put(ZipArchive zip, string name, string xml)
        {
            // UTF8Encoding(false) writes no byte-order mark before the XML declaration.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
        }
    }
}
