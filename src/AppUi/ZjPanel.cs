/*
 * Turns an Excel list of pipe supports into a weight takeoff. ExportTemplate writes a blank
 * five-column list, and ImportAndCalc reads a filled one, checks each row and asks for
 * confirmation. ZjRun then expands each model into parts through ZjBomCore and ZjCalcCore, sums
 * the weights by tier and writes a detail sheet and a summary sheet to a new workbook. File paths
 * come from open and save dialogs, or from environment variables when headless mode is on or the
 * variable is set. Results and errors are reported through the Status callback, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using TelsaTro.AppCore;
using Microsoft.Win32;

namespace TelsaTro.AppUi
{
    public sealed class ZjPanel : DockPanel
    {
        /// <summary>
        /// Owner parents the file dialogs and hosts the confirm overlay; Status receives a message
        /// and a display time in milliseconds; ConfirmTap, if set, receives each confirm message
        /// before the prompt appears.
        /// </summary>
        public Window Owner;
        public Action<string, int> Status;
        public Action<string> ConfirmTap;
        public string WsRoot;

        static bool IsHeadless { get { return Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS") == "1"; } }

        /// <summary>
        /// Errors thrown by the Status listener are swallowed, so a faulty listener cannot abort an
        /// import or an export.
        /// </summary>
        void Say(string text, int ms)
        {
            if (Status == null) return;
            try { Status(text, ms); } catch { }
        }

        /// <summary>
        /// In headless mode, or without a Panel host, the modal answers true at once, so the import
        /// prompts count as accepted.
        /// </summary>
        bool Confirm(string msg, string okText = "确定", string cancelText = "取消")
        {
            if (ConfirmTap != null) { try { ConfirmTap(msg); } catch { } }
            return TalrolorModal.Confirm(Owner, msg, okText, cancelText);
        }

        // JS Math.round 半值向上：Math.floor(v*pow(10,n)+0.5)/pow(10,n)
        static double JsRoundN(double v, int n)
        {
            double pw = Math.Pow(10, n);
            return Math.Floor(v * pw + 0.5) / pw;
        }
        static double JsRound2(double v) { return JsRoundN(v, 2); }
        static double JsRound3(double v) { return JsRoundN(v, 3); }

        /// <summary>
        /// F2 always prints two decimals, F3 prints up to three and NumStr up to four, with
        /// trailing zeros dropped; the invariant culture keeps a dot as the separator, so
        /// NumStr(2.5) is "2.5" and F2(2.5) is "2.50".
        /// </summary>
        static string F2(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }
        static string F3(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        static string NumStr(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Holds the parsed result for one model: family name, category letter, load grade and the
        /// per-support part list, all filled from ZjNames in ParseModelRaw.
        /// </summary>
        sealed class ZjParsed
        {
            public string Name = "";
            public string Category = "G";
            public string LoadGrade = "C1";
            public List<ZjPart> Parts = new List<ZjPart>();
        }
        sealed class ZjPart
        {
            /// <summary>
            /// Usage is the amount of this part needed for one support, in Unit; UnitW is the
            /// weight per unit in kg, rounded to two decimals.
            /// </summary>
            public double Usage;
            public string Name = "", Unit = "", Material = "", Spec = "";
            public double UnitW;
        }

        /// <summary>
        /// A null model is cached under the empty key; null results are stored too, so an
        /// unrecognised model is parsed only once per run.
        /// </summary>
        static ZjParsed ParseModelCached(string model, Dictionary<string, ZjParsed> cache)
        {
            string key = model ?? "";
            ZjParsed hit;
            if (cache.TryGetValue(key, out hit)) return hit;
            ZjParsed p = ParseModelRaw(key);
            cache[key] = p;
            return p;
        }

        /// <summary>
        /// Returns null when the family is not supported, when no components come back, or when any
        /// step throws; ZjRun treats null as an unrecognised model.
        /// </summary>
        static ZjParsed ParseModelRaw(string model)
        {
            try
            {
                var r = ZjBomCore.ParseModel(model);
                if (!ZjNames.Supported(r.Family)) return null;
                var b = ZjBomCore.ComponentsFor(model);
                if (b == null || b.Components == null || b.Components.Count == 0) return null;
                var p = new ZjParsed
                {
                    Name = ZjNames.FamilyName(r.Family),
                    Category = ZjNames.CategoryOf(r.Family),
                    LoadGrade = ZjNames.LoadGradeOf(b.Tokens)
                };
                foreach (var c in b.Components)
                {
                    double usage, unitW; string unit;
                    // CompWeight gives the per-support usage, the unit and the unit weight; only
                    // the unit weight is rounded here, and usage is kept as returned.
                    ZjCalcCore.CompWeight(c, out usage, out unit, out unitW);
                    p.Parts.Add(new ZjPart
                    {
                        Name = c.Name ?? "",
                        Spec = c.Spec ?? "",
                        Material = c.Mat ?? "",
                        Usage = usage,
                        Unit = unit ?? "",
                        UnitW = JsRound2(unitW)
                    });
                }
                return p;
            }
            catch { return null; }
        }

        // ---------- 模板导出 ----------
        public void ExportTemplate()
        {
            try
            {
                string outPath;
                // A set path variable wins even outside headless mode and skips the dialog; in
                // headless mode with no variable set, the export stops with a status message.
                string env = Environment.GetEnvironmentVariable("TALROLOR_ZJ_TPL_OUT");
                if (IsHeadless || !string.IsNullOrEmpty(env))
                {
                    outPath = !string.IsNullOrEmpty(env) ? env : Environment.GetEnvironmentVariable("TALROLOR_ZJ_TPL_OUT");
                    if (string.IsNullOrEmpty(outPath)) { Say("未指定模板保存位置", 5000); return; }
                }
                else
                {
                    var sfd = new SaveFileDialog
                    {
                        Filter = "Excel 文件|*.xlsx",
                        FileName = "racklist_blank_template.xlsx",
                        Title = "导出文件"
                    };
                    if (sfd.ShowDialog(Owner) != true) return;
                    outPath = sfd.FileName;
                }
                // A header row and one example row; ImportAndCalc reads these columns by position
                // 0 to 4, so their order must stay the same.
                var rows = new List<string[]>
                {
                    new[] { "序号", "管线号", "支架代号", "支架型号", "数量" },
                    new[] { "1", "PL-030B-UB1A02-H", "SP030b0001", "F2-700-350-C1-856-A", "1" }
                };
                // The sheet name here must match the name HasSheet looks for during import.
                if (XlsxSimple.Write(outPath, rows, "支架清单"))
                    Say("已导出空白填报模板（5列：序号/管线号/支架代号/支架型号/数量）", 6000);
                else
                    Say("模板生成失败：" + (string.IsNullOrEmpty(XlsxSimple.LastError) ? "xlsx 写入失败" : XlsxSimple.LastError), 5000);
            }
            catch (Exception e)
            {
                Say("模板生成失败：" + e.Message, 5000);
            }
        }

        // ---------- 导入并算量 ----------
        public void ImportAndCalc()
        {
            try
            {
                string path;
                string env = Environment.GetEnvironmentVariable("TALROLOR_ZJ_IMPORT_SRC");
                if (IsHeadless || !string.IsNullOrEmpty(env))
                {
                    path = !string.IsNullOrEmpty(env) ? env : Environment.GetEnvironmentVariable("TALROLOR_ZJ_IMPORT_SRC");
                    if (string.IsNullOrEmpty(path)) { Say("导入失败：未指定清单文件", 7000); return; }
                }
                else
                {
                    var ofd = new OpenFileDialog
                    {
                        Filter = "Excel 文件 (*.xlsx;*.xls)|*.xlsx;*.xls",
                        Title = "导入支架清单模板"
                    };
                    if (ofd.ShowDialog(Owner) != true) return;
                    path = ofd.FileName;
                }
                // Each check stops the import with its own status, in this order: missing file,
                // non-xlsx extension, read error, empty table, missing sheet, missing model
                // header. The dialog also offers .xls files, but this line rejects them.
                if (!File.Exists(path)) { Say("导入失败：文件不存在", 7000); return; }
                if (!path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) { Say("导入失败：只支持 .xlsx（请另存为 xlsx 后再导入）", 7000); return; }

                List<string[]> all;
                try { all = XlsxSimple.Read(path); }
                catch (Exception re) { Say("导入失败：Excel 读取异常（" + re.Message + "）", 7000); return; }
                if (all == null || all.Count == 0) { Say("导入失败：表格是空的", 7000); return; }
                if (!HasSheet(path, "支架清单")) { Say("导入失败：找不到「支架清单」工作表（请用导出的模板填写）", 7000); return; }

                // Whitespace is stripped from every header cell and the cells are joined, so the
                // check passes if any header contains the model text; the model itself is still
                // read from column 3.
                string[] header = (all[0] ?? new string[0])
                    .Select(h => Regex.Replace(h ?? "", @"\s+", "")).ToArray();
                if (string.Join("", header).IndexOf("型号", StringComparison.Ordinal) < 0)
                { Say("导入失败：表头缺「支架型号」列", 7000); return; }

                var rows = new List<ImpRow>();
                var anoms = new List<KeyValuePair<int, string>>();
                var dupes = new List<int>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Row 0 is the header; ln = r + 1 gives the 1-based row number used in messages,
                // so the first data row is reported as row 2.
                for (int r = 1; r < all.Count; r++)
                {
                    string[] v = all[r] ?? new string[0];
                    int ln = r + 1;
                    string model = Cell(v, 3).Trim();
                    // Rows with a blank model are skipped silently and are not counted in any
                    // total.
                    if (model.Length == 0) continue;
                    string qStr = Cell(v, 4).Trim();
                    // TryParse leaves q at 0 when it fails, so blank or unparsable quantities fall
                    // through to the q > 0 tests below.
                    double q; bool qOk = double.TryParse(qStr, NumberStyles.Float, CultureInfo.InvariantCulture, out q);
                    string bad = "";
                    // Only the first problem is kept for each row, so a bad model prefix hides a
                    // quantity problem; for quantities, "" counts as empty, "abc" or "-2" as
                    // invalid and "3" as valid.
                    if (!Regex.IsMatch(model, @"^[A-Za-z]\d+", RegexOptions.IgnoreCase)) bad = "型号格式不识别（应以字母+数字开头，如 J2-80-100-300-C1）";
                    else if (qStr.Length == 0) bad = "数量为空（已按 1 计，建议补填）";
                    else if (!(qOk && !double.IsNaN(q) && !double.IsInfinity(q)) || q <= 0) bad = "数量非法（\"" + qStr + "\"，应为正数）";
                    // The duplicate key is line number, support code and lower-cased model; the
                    // first occurrence is not reported, each later one adds its row number, and
                    // every row is still kept.
                    string dKey = Cell(v, 1).Trim() + "|" + Cell(v, 2).Trim() + "|" + model.ToLowerInvariant();
                    if (!seen.Add(dKey)) dupes.Add(ln);
                    if (bad.Length > 0) anoms.Add(new KeyValuePair<int, string>(ln, bad));
                    // Any quantity that is not positive, including failed parses, becomes 1 with
                    // QtyDefault set; for example, "0" gives Qty 1, QtyDefault true and a Bad
                    // text.
                    rows.Add(new ImpRow
                    {
                        Ln = ln,
                        No = Cell(v, 0).Trim(),
                        Line = Cell(v, 1).Trim(),
                        Code = Cell(v, 2).Trim(),
                        Model = model,
                        Qty = q > 0 ? q : 1,
                        QtyDefault = !(q > 0),
                        Bad = bad
                    });
                }
                if (rows.Count == 0) { Say("导入失败：清单里没有填写支架型号的行", 7000); return; }

                // Problems lead to one prompt that lists at most 12 anomalies and 12 duplicate row
                // numbers; cancelling ends the import before any calculation.
                if (anoms.Count > 0 || dupes.Count > 0)
                {
                    string msg = "清单检查结果：共 " + rows.Count + " 行。";
                    if (anoms.Count > 0)
                    {
                        msg += "\n\n⚠ 有 " + anoms.Count + " 行数量/型号异常（行号指 Excel 实际行）：\n";
                        foreach (var a in anoms.Take(12)) msg += "· 第 " + a.Key + " 行：" + a.Value + "\n";
                        if (anoms.Count > 12) msg += "· …另有 " + (anoms.Count - 12) + " 行同类问题\n";
                    }
                    if (dupes.Count > 0)
                    {
                        msg += "\n⚠ 有 " + dupes.Count + " 行与前面的行重复（同管线号+支架代号+型号）：第 " +
                               string.Join("、", dupes.Take(12).Select(x => x.ToString())) +
                               (dupes.Count > 12 ? " 等" : "") + " 行。\n（重复行不会自动合并，如确属重复请先在 Excel 里删掉）";
                    }
                    msg += "\n\n异常行仍会参与算量，结果里会带「待复核」标记。是否继续？";
                    if (!Confirm(msg, "确定", "取消")) return;
                }

                // This second prompt is shown whether or not there were anomalies, and ZjRun runs
                // only if it is accepted.
                string borrow = "请选择要借用的管架计算标准：HG/T 21629-2021 管架标准图（当前内置，默认选中）\n\n"
                                + "将对导入的 " + rows.Count + " 行清单自动拆解BOM、计算重量。\n是否继续？";
                if (!Confirm(borrow, "确定", "取消")) return;

                ZjRun(rows);
            }
            catch (Exception e)
            {
                Say("导入失败：Excel 读取异常（" + e.Message + "）", 7000);
            }
        }

        /// <summary>
        /// Ln is the sheet row number used in messages, Bad is the first validation problem or
        /// empty, and QtyDefault tells whether Qty was forced to 1.
        /// </summary>
        sealed class ImpRow
        {
            public int Ln;
            public bool QtyDefault;
            public string No = "", Line = "", Code = "", Model = "", Bad = "";
            public double Qty = 1;
        }

        /// <summary>
        /// Returns "" for a null row, an out-of-range index or a null cell, so short rows read as
        /// blanks.
        /// </summary>
        static string Cell(string[] r, int i) { return (r == null || i < 0 || i >= r.Length) ? "" : (r[i] ?? ""); }

        /// <summary>
        /// Opens the xlsx as a zip archive and searches workbook.xml for the literal name attribute
        /// in double or single quotes; any error, such as a file that is not a zip, gives false.
        /// </summary>
        static bool HasSheet(string xlsx, string name)
        {
            try
            {
                using (ZipArchive za = ZipFile.OpenRead(xlsx))
                {
                    ZipArchiveEntry wb = za.GetEntry("xl/workbook.xml");
                    if (wb == null) return false;
                    using (var sr = new StreamReader(wb.Open(), Encoding.UTF8))
                    {
                        string s = sr.ReadToEnd();
                        return s.IndexOf("name=\"" + name + "\"", StringComparison.Ordinal) >= 0
                            || s.IndexOf("name='" + name + "'", StringComparison.Ordinal) >= 0;
                    }
                }
            }
            catch { return false; }
        }

        void ZjRun(List<ImpRow> rows)
        {
            try
            {
                // A new cache for each run, so repeated models in one list are expanded once.
                var parsedCache = new Dictionary<string, ZjParsed>(StringComparer.Ordinal);
                // Auxiliary-material rates for each weight tier, 2% heavy, 3% mid and 5% light,
                // applied to each tier's total weight.
                double DFLOSS = 0.02, DFI = 0.03, DFK = 0.05;
                // Part units outside this set flag the row for review but still count toward the
                // weight.
                var knownUnit = new HashSet<string> { "kg", "m", "㎡", "套", "件", "片", "个", "组", "只", "块", "根", "对" };

                var detail = new List<string[]>
                {
                    new[] { "序号", "管线号", "支架代号", "支架名称", "支架型号", "数量", "配件名称", "组件名称", "组件规格", "单个支架配件用量", "配件总用量", "配件单位", "配件材质", "配件单重(kg)", "配件总重(kg)", "复核标记", "借用计算标准" }
                };
                var summary = new List<string[]>
                {
                    new[] { "支架类别", "型号", "数量", "单套总重(kg)", "该型号总重(kg)" }
                };
                double totalW = 0;
                int anomCount = 0;
                int estRows = 0;
                double estSum = 0;
                // In each tier, index 0 counts list rows, one per row whatever its quantity, and
                // index 1 sums the row weights.
                var tier = new Dictionary<string, double[]>
                {
                    { "heavy", new double[2] },
                    { "mid", new double[2] },
                    { "light", new double[2] }
                };

                foreach (var row in rows)
                {
                    // IndexOf finds this row by reference, so the sequence number is the position
                    // in the imported list, not the Excel row.
                    int idx = rows.IndexOf(row);
                    double qty = row.Qty > 0 ? row.Qty : 1;
                    var parsed = ParseModelCached(row.Model, parsedCache);
                    string flag = "正常";
                    string name = "";
                    var parts = new List<ZjPart>();
                    double singleW = 0;
                    string lineTag = row.Ln > 0 ? "（第" + row.Ln + "行）" : "";

                    // A validation problem and an unrecognised model both add text, joined by a
                    // full-width semicolon; the later checks set the flag only while it is still
                    // normal. Every check adds to anomCount, so one row can count several times.
                    if (!String.IsNullOrEmpty(row.Bad))
                    { flag = "待复核-" + row.Bad + lineTag; anomCount++; }
                    if (parsed == null)
                    { flag = (flag == "正常" ? "" : flag + "；") + "待复核-型号无法识别/非标准型号" + lineTag; anomCount++; }
                    else
                    {
                        name = parsed.Name;
                        parts = parsed.Parts;
                        // A missing grade is treated as C1; any grade other than A1, B1 or C1 is
                        // flagged, and the weight is still the sum of the parts.
                        string gradeKey = string.IsNullOrEmpty(parsed.LoadGrade) ? "C1" : parsed.LoadGrade.ToUpperInvariant();
                        if (gradeKey != "A1" && gradeKey != "B1" && gradeKey != "C1")
                        {
                            if (flag == "正常") flag = "待复核-载荷等级" + gradeKey + "未内置（按A1估算）" + lineTag;
                            anomCount++;
                        }
                        foreach (var p in parts)
                        {
                            double unitW = p.UnitW;
                            // A part with no unit weight adds nothing to singleW, but it still
                            // gets its own detail line.
                            if (unitW <= 0)
                            {
                                if (flag == "正常") flag = "待复核-配件单重缺失" + lineTag;
                                anomCount++;
                            }
                            if (!knownUnit.Contains(p.Unit ?? ""))
                            {
                                if (flag == "正常") flag = "待复核-配件单位异常(" + (String.IsNullOrEmpty(p.Unit) ? "空" : p.Unit) + ")" + lineTag;
                                anomCount++;
                            }
                            singleW += p.Usage * unitW;
                        }
                        // The quantity note applies only to recognised models, because rows that
                        // fail to parse never reach this line.
                        if (row.QtyDefault) flag = flag == "正常" ? "提示-数量为空默认按1计算" + lineTag : flag + ";数量默认1";
                        // For example, 2.5 m at 3.14 kg/m plus 4 pieces at 0.875 kg gives 7.85 +
                        // 3.5 = 11.35 per support, and quantity 2 gives a row weight of 22.7.
                        singleW = JsRound2(singleW);
                        double rowW = JsRound2(singleW * qty);
                        totalW += rowW;
                        // The tier depends on the per-support weight, not the row weight: 150 is
                        // heavy, 149.99 and 30 are mid, and 29.99 is light.
                        string tk = singleW >= 150 ? "heavy" : (singleW >= 30 ? "mid" : "light");
                        var tt = tier[tk];
                        tt[0] += 1; tt[1] += rowW;
                        summary.Add(new[] { parsed.Category + "类", row.Model, NumStr(qty), NumStr(singleW), NumStr(rowW) });
                    }

                    // The leading six columns are repeated on every part line of this row.
                    var baseR = new string[] { (idx + 1).ToString(CultureInfo.InvariantCulture), row.Line, row.Code, name, row.Model, NumStr(qty) };
                    if (parts.Count > 0)
                    {
                        foreach (var p in parts)
                        {
                            // Totals come from unrounded usage times quantity, so 0.35 m at
                            // quantity 3 gives 1.05; each part weight is rounded on its own, so
                            // detail totals can differ from the summary by rounding.
                            double totalUsage = JsRound3(p.Usage * qty);
                            double unitWv = p.UnitW;
                            double totalW2 = JsRound2(p.Usage * qty * unitWv);
                            detail.Add(baseR.Concat(new[] { p.Name, ZjCompClass.TypeOf(p.Name, p.Spec, p.Unit), p.Spec, NumStr(p.Usage), NumStr(totalUsage), p.Unit, p.Material, F2(unitWv), F2(totalW2), flag, "HG/T 21629-2021" }).ToArray());
                        }
                    }
                    else
                        detail.Add(baseR.Concat(new[] { "", "", "", "", "", "", "", "", "", flag, "HG/T 21629-2021" }).ToArray());
                }

                // The auxiliary total rounds the sum of the unrounded tier products once, while
                // each tier line below rounds its own product, so the lines can differ from this
                // total by a cent.
                double aux = JsRound2(tier["heavy"][1] * DFLOSS + tier["mid"][1] * DFI + tier["light"][1] * DFK);
                summary.Add(new[] { "", "", "", "合计", NumStr(JsRound2(totalW)) });
                summary.Add(new[] { "", "", "", "辅材·重型档（单套≥150kg，" + (DFLOSS * 100).ToString("0", CultureInfo.InvariantCulture) + "%×" + tier["heavy"][0].ToString("0", CultureInfo.InvariantCulture) + "套）", NumStr(JsRound2(tier["heavy"][1] * DFLOSS)) });
                summary.Add(new[] { "", "", "", "辅材·中型档（30~150kg，" + (DFI * 100).ToString("0", CultureInfo.InvariantCulture) + "%×" + tier["mid"][0].ToString("0", CultureInfo.InvariantCulture) + "套）", NumStr(JsRound2(tier["mid"][1] * DFI)) });
                summary.Add(new[] { "", "", "", "辅材·轻型档（<30kg，" + (DFK * 100).ToString("0", CultureInfo.InvariantCulture) + "%×" + tier["light"][0].ToString("0", CultureInfo.InvariantCulture) + "套）", NumStr(JsRound2(tier["light"][1] * DFK)) });
                summary.Add(new[] { "", "", "", "辅材合计", NumStr(aux) });
                summary.Add(new[] { "", "", "", "含辅材总重量", NumStr(JsRound2(totalW + aux)) });
                if (estRows > 0)
                {
                    summary.Add(new[] { "", "", "", "估算行数（需人工核对）", estRows + " 行" });
                    summary.Add(new[] { "", "", "", "估算行重量合计（需核对）", NumStr(JsRound2(estSum)) });
                }

                // The UTC day stamp is used only in the suggested file name.
                string ts = DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                string outPath;
                string resultEnv = Environment.GetEnvironmentVariable("TALROLOR_ZJ_RESULT_OUT");
                // Same path rule as the template export: the variable wins, and headless mode with
                // no variable stops here.
                if (IsHeadless || !string.IsNullOrEmpty(resultEnv))
                {
                    outPath = !string.IsNullOrEmpty(resultEnv) ? resultEnv : Environment.GetEnvironmentVariable("TALROLOR_ZJ_RESULT_OUT");
                    if (string.IsNullOrEmpty(outPath)) { Say("未指定结果保存位置", 7000); return; }
                }
                else
                {
                    var sfd = new SaveFileDialog
                    {
                        Filter = "Excel 文件|*.xlsx",
                        FileName = "支吊架算量结果_" + ts + ".xlsx",
                        Title = "导出文件"
                    };
                    if (sfd.ShowDialog(Owner) != true) return;
                    outPath = sfd.FileName;
                }
                var sheets = new List<XlsxSheet>
                {
                    new XlsxSheet { Name = "BOM明细", Rows = detail },
                    new XlsxSheet { Name = "重量汇总", Rows = summary }
                };
                // WriteMulti reports failure through its return value, and LastError supplies the
                // reason shown to the user.
                bool ok = XlsxSimple.WriteMulti(outPath, sheets);
                if (!ok)
                {
                    Say("算量失败：" + (string.IsNullOrEmpty(XlsxSimple.LastError) ? "xlsx 写入失败" : XlsxSimple.LastError), 7000);
                    return;
                }
                // The message uses the unrounded totalW, so its figure can differ slightly from
                // the rounded total in the summary sheet.
                string msg2 = "✅ 算量完成：" + rows.Count + " 行清单，钢结构净重 " + F2(totalW) + "kg，辅材 " + F2(aux) + "kg（重型/中型/轻型分档），含辅材总重 " + F2(totalW + aux) + "kg";
                if (anomCount > 0) msg2 += "；有 " + anomCount + " 处需复核，见标记列";
                if (estRows > 0) msg2 += "；其中 " + estRows + " 行为通用规则估算，导出表已标注需人工核对";
                Say(msg2, 8000);
            }
            catch (Exception e)
            {
                Say("算量失败：" + e.Message, 7000);
            }
        }

        /// <summary>
        /// Owner, Status, ConfirmTap and WsRoot are assigned by the caller after construction;
        /// without Status, every status message is dropped.
        /// </summary>
        public ZjPanel() { }
    }
}
