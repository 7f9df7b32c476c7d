/*
 * Runs a headless end-to-end self-check of the bracket quantity flow and the weld conversion flow,
 * and returns 0 only when every assertion passed. Run reads the fixture PDF and output folder from
 * the arguments, then calls three checks in order: template export, import-and-calculate, and weld
 * conversion. All three share the static log, failure counter and output folder, so Run resets
 * them first. Each check sets process environment variables to paths under the output folder and
 * calls the panel. It then asserts on the files produced and on the status, confirm and progress
 * texts captured through callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
using System.Text.RegularExpressions;
using System.Threading;

namespace TelsaTro
{
    /// <summary>
    /// 支架算量 + 焊口转换 链验收钩子（2026-11-20「对标实例·支架算量」口径）。
    ///   --zjconv-test &lt;pdf&gt; [outDir]   支架（模板/导入/算量）+ 焊口转换 两条链。
    /// 口径来源——2.0.4 index.html：
    ///   · 模板输出 zjExportTemplate（L6409-6467）：5 列表头 + 1 行示例，工作表 '支架清单'
    ///   · 算量 zjRun（L6470-6599）：两段确认框（清单检查 → 算量标准选择 HG/T 21629-2021）
    ///                    → 'BOM明细' + '重量汇总' 两个工作表
    ///   · 焊口转换 talrolorWeldConvert（L5236-6391）：进度浮层 + 转换保存
    /// 日志写入 outDir\zjconv-test.log。
    /// </summary>
    public static class ZjConvTest
    {
        /// <summary>
        /// Collects every line passed to L; Run recreates it on each call and writes it to
        /// zjconv-test.log in its finally block.
        /// </summary>
        static StringBuilder log;
        /// <summary>
        /// Counts failed assertions, escaped exceptions and the missing-output case; Run returns 0
        /// only while this stays 0.
        /// </summary>
        static int fails;
        /// <summary>
        /// Folder for the fixtures, results and log; Run sets it once and every check reads it.
        /// </summary>
        static string outDir;

        static void L(string s)
        {
            // Writes to both the console and the log; the catch keeps logging from throwing, so a
            // console fault cannot abort a check partway through.
            try { Console.WriteLine(s); if (log != null) log.AppendLine(s); } catch { }
        }

        /// <summary>
        /// Records one assertion as PASS or FAIL and counts failures without stopping, so the later
        /// assertions and checks still run.
        /// </summary>
        static void Ok(bool cond, string what)
        {
            if (cond) L("  [PASS] " + what);
            else { fails++; L("  [FAIL] " + what); }
        }

        /// <summary>
        /// Returns 1 on any failed assertion, a missing fixture or an exception; the statics are
        /// reset first because they keep their values between calls.
        /// </summary>
        public static int Run(string[] args)
        {
            fails = 0;
            log = new StringBuilder();
            // UTF-8 without a BOM lets the Chinese messages print; failures are ignored because
            // the console may be redirected or absent.
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            try { Console.InputEncoding = new UTF8Encoding(false); } catch { }
            string pdf = null;
            outDir = null;
            try
            {
                // Only the first --zjconv-test flag counts, and the next two arguments are the PDF
                // and the optional folder, so "--zjconv-test a.pdf" leaves outDir null.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--zjconv-test")
                    {
                        pdf = i + 1 < args.Length ? args[i + 1] : null;
                        outDir = i + 2 < args.Length ? args[i + 2] : null;
                        break;
                    }
                }
                // This return skips the verdict line; the finally block still tries to write the
                // log, but the folder has not been created yet.
                if (string.IsNullOrEmpty(pdf) || !File.Exists(pdf)) { L("ZJCONV FAIL：fixture pdf 不存在: " + pdf); return 1; }
                pdf = Path.GetFullPath(pdf);
                // Without an output folder, a fresh temp folder with an 8-hex-character random
                // suffix is used, e.g. talrolor-zjconv-3f9a1c2e, so repeated runs don't collide.
                if (string.IsNullOrEmpty(outDir)) outDir = Path.Combine(Path.GetTempPath(), "talrolor-zjconv-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                outDir = Path.GetFullPath(outDir);
                Directory.CreateDirectory(outDir);
                // 无界面模式
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                // Backend binaries are looked for under weld-project\bin of the workspace root; if
                // no root is found, bin stays null and is passed to ClientFactory as it is.
                string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
                string bin = ws != null ? Path.Combine(ws, "weld-project", "bin") : null;
                L("ZJCONV test  ws=" + (ws ?? "(null)") + "  bin=" + (bin ?? "(null)") + "  out=" + outDir);
                // The factory is disposed only after all three checks, so its Core client stays
                // open while TestWeldConvert uses it.
                using (var factory = new ClientFactory(bin))
                {
                    L("ZJCONV backend  core=" + (factory.Core != null ? factory.Core.Backend : "null") + "  available=" + (factory.Core != null && factory.Core.Available));
                    TestZjTemplate();
                    TestZjImportCalc();
                    TestWeldConvert(pdf, factory.Core);
                }
            }
            catch (Exception ex) { fails++; L("ZJCONV EXCEPTION：" + ex.GetType().Name + " " + ex.Message + "\n" + ex.StackTrace); }
            finally
            {
                // Runs even after an exception, so partial logs survive; the verdict line below is
                // logged after this write, so it reaches the console but not the file.
                try { if (log != null && !string.IsNullOrEmpty(outDir)) File.WriteAllText(Path.Combine(outDir, "zjconv-test.log"), log.ToString(), new UTF8Encoding(false)); } catch { }
            }
            L(fails == 0 ? "ZJCONV ALL PASS" : "ZJCONV FAIL count=" + fails);
            return fails == 0 ? 0 : 1;
        }

        /// <summary>[1] 导出空白模板：TALROLOR_ZJ_TPL_OUT 跳过文件对话框；断言 5 列表头逐字 + 示例行 + sheet=支架清单 + 提示文案 "已导出空白填报模板（5列：序号/管线号/支架代号/支架型号/数量）" + 提示时长 6000ms。</summary>
        static void TestZjTemplate()
        {
            L("\n[1] 支架算量·清单模板导出（ZjPanel.ExportTemplate，2.0.4 zjExportTemplate L6409-6417 口径）");
            string tpl = Path.Combine(outDir, "racklist_blank_template.xlsx");
            // The assertions below expect the template at exactly this path once the variable is
            // set.
            Environment.SetEnvironmentVariable("TALROLOR_ZJ_TPL_OUT", tpl);
            var panel = new AppUi.ZjPanel { Owner = null };
            var statuses = new List<string>();
            // Statuses are stored as "duration|text", so a StartsWith("6000|") check tests the
            // duration argument and the text in one string.
            panel.Status = (t, ms) => { statuses.Add(ms + "|" + t); L("  status(" + ms + "ms): " + t); };
            panel.ExportTemplate();
            Ok(File.Exists(tpl), "模板文件落盘 racklist_blank_template.xlsx");
            Ok(SheetNames(tpl).Contains("支架清单"), "工作表名=支架清单");
            // Reading is skipped when the file is missing, so the remaining assertions fail
            // without throwing; rows stays null and the message shows -1.
            var rows = File.Exists(tpl) ? XlsxSimple.Read(tpl) : null;
            Ok(rows != null && rows.Count >= 2, "模板含表头+示例行（rows=" + (rows != null ? rows.Count : -1) + "）");
            if (rows != null && rows.Count >= 2)
            {
                // Cells are joined with "|" so that a whole row is compared as one string; an
                // extra or missing column changes the string and fails the check.
                string hdr = string.Join("|", rows[0]);
                Ok(hdr == "序号|管线号|支架代号|支架型号|数量", "5 列表头逐字：" + hdr);
                string sample = string.Join("|", rows[1]);
                Ok(sample == "1|PL-030B-UB1A02-H|SP030b0001|F2-700-350-C1-856-A|1", "示例行逐字：" + sample);
            }
            // Any captured status may match; the message shows only the first status, for
            // diagnosis.
            Ok(statuses.Any(s => s.Contains("已导出空白填报模板（5列：序号/管线号/支架代号/支架型号/数量）") && s.StartsWith("6000|")), "老版提示文案+6000ms 实参：" + (statuses.Count > 0 ? statuses[0] : "(none)"));
        }

        /// <summary>[2] 导入清单模板自动算量：构造 7 条数据行（3 正常/1 型号异常/1 重复/1 数量非法/1 数量空）→ TALROLOR_ZJ_IMPORT_SRC+TALROLOR_ZJ_RESULT_OUT 跳文件选择，ConfirmTap 记录确认弹窗；断言两段确认弹窗文案 + BOM明细17列表头逐字+数据行数 + sheet=BOM明细+重量汇总 + "✅ 算量完成：7 行清单" 提示文案 + 8000ms。</summary>
        static void TestZjImportCalc()
        {
            L("\n[2] 支架算量·导入模板自动算量（ZjPanel.ImportAndCalc，2.0.4 zjImportFile/zjRun L6435-6599 口径）");
            string src = Path.Combine(outDir, "import-filled.xlsx");
            // Seven data rows under one header: three valid rows, an unknown model, a repeat of
            // row 2's line number, support code and model, a quantity of 0, and an empty quantity.
            var rows = new List<string[]> {
                new[] { "序号","管线号","支架代号","支架型号","数量" },
                new[] { "1","PL-030B-UB1A02-H","SP030b0001","G13-4-C-1880-509","2" },
                new[] { "2","PL-030B-UB1A02-H","SP030b0002","J1-150-100-300-L","1" },
                new[] { "3","PL-030B-UB1A02-H","SP030b0003","K1-B-100","1" },
                new[] { "4","PL-030B-UB1A02-H","SP030b0004","BADMODEL-123","1" },        // 型号异常
                new[] { "5","PL-030B-UB1A02-H","SP030b0002","J1-150-100-300-L","1" },     // 重复行：同管线号+代号+型号已存在
                new[] { "6","PL-030B-UB1A02-H","SP030b0006","G13-4-C-1880-509","0" },     // 数量非法 → 按1
                new[] { "7","PL-030B-UB1A02-H","SP030b0007","F2-700-350-C1-856-A","" },   // 数量空 → 按1
            };
            // Written as a real workbook under the template's sheet name, so the import reads the
            // same layout that the export produces.
            XlsxSimple.WriteMulti(src, new List<XlsxSheet> { new XlsxSheet { Name = "支架清单", Rows = rows } });
            Ok(File.Exists(src), "构造导入清单（7 条数据行：3 正常/1 型号异常/1 重复/1 数量非法/1 数量空）");
            string result = Path.Combine(outDir, "支吊架算量结果_测试.xlsx");
            Environment.SetEnvironmentVariable("TALROLOR_ZJ_IMPORT_SRC", src);
            Environment.SetEnvironmentVariable("TALROLOR_ZJ_RESULT_OUT", result);
            var panel = new AppUi.ZjPanel { Owner = null };
            var statuses = new List<string>();
            var confirms = new List<string>();
            panel.Status = (t, ms) => { statuses.Add(ms + "|" + t); L("  status(" + ms + "ms): " + t); };
            // Each confirmation message is kept in arrival order; newlines are flattened only for
            // the log.
            panel.ConfirmTap = m => { confirms.Add(m); L("  confirm: " + m.Replace("\n", " / ")); };
            panel.ImportAndCalc();
            // Exactly two confirmations are expected, the list check and then the standard choice,
            // and they are read below as confirms[0] and confirms[1].
            Ok(confirms.Count == 2, "老版两段确认弹窗（清单检查 → 标准选择），实际 " + confirms.Count + " 段");
            Ok(confirms.Count >= 1 && confirms[0].Contains("清单检查结果：共 7 行。"), "清单检查文案（共 7 行）");
            // Data row 5 is the duplicate; with the header on sheet row 1, it sits on sheet row 6,
            // which is the number the message must report.
            Ok(confirms.Count >= 1 && confirms[0].Contains("行与前面的行重复（同管线号+支架代号+型号）：第 6 行"), "重复行提示（第 6 行=Excel 实际行）");
            Ok(confirms.Count >= 2 && confirms[1].Contains("请选择要借用的管架计算标准：HG/T 21629-2021 管架标准图（当前内置，默认选中）"), "标准选择文案（HG/T 21629-2021）");
            Ok(File.Exists(result), "算量结果落盘 " + Path.GetFileName(result));
            var sheets = File.Exists(result) ? SheetNames(result) : new List<string>();
            Ok(sheets.Contains("BOM明细") && sheets.Contains("重量汇总"), "双 sheet：BOM明细 + 重量汇总（实际：" + string.Join(",", sheets) + "）");
            var bom = File.Exists(result) ? XlsxSimple.Read(result) : null;
            if (bom != null)
            {
                // BOM明细在「支架型号」后含「组件名称」「组件规格」两列 → 17 列
                string bomHdr = string.Join("|", bom[0]);
                Ok(bomHdr == "序号|管线号|支架代号|支架名称|支架型号|数量|配件名称|组件名称|组件规格|单个支架配件用量|配件总用量|配件单位|配件材质|配件单重(kg)|配件总重(kg)|复核标记|借用计算标准", "BOM明细 17 列表头逐字（李工 2026-11-26 新增组件名称/组件规格两列）");
                // The expected size expands every row, including the duplicate and the two
                // defaulted quantities, with quantity 2 or 1, and the unknown model adds exactly
                // one row; if each valid model gave 3 rows, the total would be 6×3+1=19.
                int expBomRows = ZjCalcCore.CalcOne("G13-4-C-1880-509", 2).Rows.Count
                               + ZjCalcCore.CalcOne("J1-150-100-300-L", 1).Rows.Count
                               + ZjCalcCore.CalcOne("K1-B-100", 1).Rows.Count
                               + 1    // 型号异常行：1 行占位
                               + ZjCalcCore.CalcOne("J1-150-100-300-L", 1).Rows.Count       // 重复行（第 5 行）仍按 1 件算
                               + ZjCalcCore.CalcOne("G13-4-C-1880-509", 1).Rows.Count       // 数量非法 → 1
                               + ZjCalcCore.CalcOne("F2-700-350-C1-856-A", 1).Rows.Count;   // 数量空 → 1
                // The first row read is the header, so the data row count is the total minus one.
                int bomDataRows = bom.Count - 1;
                Ok(bomDataRows == expBomRows, "BOM明细数据行数=" + bomDataRows + "（期望 " + expBomRows + "：3 正常行+异常行部件全部展开）");
                // 复核标记列：待复核 + 数量默认1
                Ok(bom.Skip(1).Any(r => r.Length > 15 && r[15].Contains("待复核")), "");
                Ok(bom.Skip(1).Any(r => r.Length > 15 && r[15].Contains("数量默认1")), "");
                // Gathers the first-column sequence numbers; finding both 1 and 7 shows that the
                // first and the last listed rows produced BOM rows.
                var seenNos = new HashSet<string>(bom.Skip(1).Select(r => r.Length > 0 ? r[0] : ""));
                Ok(seenNos.Contains("1") && seenNos.Contains("7"), "7 行清单序号 1..7 全部参与算量（异常行亦参与）");
            }
            // The success message must carry the 8000 ms duration; the last captured status is
            // shown for diagnosis.
            Ok(statuses.Any(s => s.Contains("✅ 算量完成：7 行清单") && s.StartsWith("8000|")), "老版成功提示（8000ms）：" + (statuses.Count > 0 ? statuses[statuses.Count - 1] : "(none)"));
        }

        /// <summary>[3] 焊口转换整链：TALROLOR_WC_SRC/OUT 跳两个文件对话框 → 调 WeldConvertUi.Run（扫描 → 进度浮层 → 转换保存 → 提示）。断言源图扫描识别焊口 / 进度浮层文案 / 成功提示文案 / 输出 TALROLORData 焊口数与坐标 / 非焊口注释与我方注释保留 / 输出重扫无第三方焊口。</summary>
        static void TestWeldConvert(string pdf, IPdfCoreClient core)
        {
            L("\n[3] 焊口转换（WeldConvertUi.Run 全链，2.0.4 talrolorWeldConvert L5236-6391 口径）");
            // The output is the fixture's base name plus -welded.pdf inside outDir; the wait loop
            // below polls for exactly this file.
            string outF = Path.Combine(outDir, Path.GetFileNameWithoutExtension(pdf) + "-welded.pdf");
            Environment.SetEnvironmentVariable("TALROLOR_WC_SRC", pdf);
            Environment.SetEnvironmentVariable("TALROLOR_WC_OUT", outF);
            // 源图扫描
            var scan0 = WeldConvertCore.Scan(pdf, null);
            Ok(scan0 != null && KernelTool.Truthy(scan0, "ok"), "源 PDF 扫描 ok" + (scan0 != null && scan0.ContainsKey("error") ? "（" + scan0["error"] + "）" : ""));
            var weld0 = scan0 != null && scan0.ContainsKey("welds") ? scan0["welds"] as List<Dictionary<string, object>> : null;
            int nWeld = weld0 != null ? weld0.Count : 0;
            // A missing kept key counts as 0, and that 0 then has to appear in the success
            // message.
            int keptSrc = scan0 != null && scan0.ContainsKey("kept") ? Convert.ToInt32(scan0["kept"]) : 0;
            L("  源文件扫描：可转换焊口=" + nWeld + " 保留我方注释=" + keptSrc + " native=" + (scan0 != null && scan0.ContainsKey("native") ? scan0["native"] : "?"));
            Ok(nWeld > 0, "源图识别到第三方焊口标识（" + nWeld + " 个）");
            var progresses = new List<string>();
            var statuses = new List<string>();
            // Run receives null for its first three arguments, a lambda returning the already-open
            // core client, and callbacks that record status as "duration|text" and progress as
            // "value|message"; the waits below follow because the output may appear only later.
            AppUi.WeldConvertUi.Run(null, null, null, () => core,
                (t, ms) => { statuses.Add(ms + "|" + t); L("  status(" + ms + "ms): " + t); },
                (p, m) => { progresses.Add(p + "|" + m); });
            // 泵消息直到输出文件出现（最多 180s）
            var waitEnd = DateTime.Now.AddSeconds(180);
            // Each pass runs queued dispatcher work at Background priority so that callbacks
            // posted to this thread can execute; polling stops when the file appears or after 180
            // s.
            while (!File.Exists(outF) && DateTime.Now < waitEnd)
            {
                Dispatcher.CurrentDispatcher.Invoke(new Action(() => { }), DispatcherPriority.Background);
                Thread.Sleep(100);
            }
            // 输出落盘后再泵 3s，等待剩余回调
            var tail = DateTime.Now.AddSeconds(3);
            while (DateTime.Now < tail)
            {
                Dispatcher.CurrentDispatcher.Invoke(new Action(() => { }), DispatcherPriority.Background);
                Thread.Sleep(100);
            }
            // 进度浮层文案链
            bool hasScan = progresses.Any(x => x.Contains("正在解析注释… 第 1/"));
            Ok(hasScan, "老版进度浮层文案链（「正在解析注释… 第 i/N 页」等，" + progresses.Count + " 条进度）");
            // The counts come from the source scan; for example, 12 converted and 2 kept must
            // appear literally in the 9000 ms message.
            Ok(statuses.Any(s => s.StartsWith("9000|✅ 焊口转换完成：转换 " + nWeld + " 个 / 保留 " + keptSrc + " 个")), "老版成功提示文案（9000ms）：" + (statuses.Count > 0 ? statuses[statuses.Count - 1] : "(none)"));
            // Without the output file the rest cannot be checked, so one failure is counted and
            // the method returns.
            if (!File.Exists(outF)) { fails++; L("  [FAIL] -welded.pdf 未落盘"); return; }
            var fi = new FileInfo(outF);
            Ok(fi.Length > 0, "输出落盘 " + fi.Name + " (" + fi.Length + " bytes)");
            // 读取输出 PDF（文件可能仍被占用，重试）
            string raw = "";
            // Latin-1 maps each byte to one character, so the PDF bytes become a string the
            // regexes can search; up to 20 reads 200 ms apart allow for the file still being held
            // open.
            for (int attempt = 0; attempt < 20 && raw.Length == 0; attempt++)
            {
                try { raw = Encoding.GetEncoding("latin1").GetString(File.ReadAllBytes(outF)); }
                catch { if (attempt < 19) Thread.Sleep(200); }
            }
            if (raw.Length == 0) L("  读取输出失败：文件仍被占用/不可读");
            var datas = ExtractTalrolorDatas(raw);
            // Only entries whose id starts with "px" count as converted welds; other TALROLORData
            // objects are ignored.
            var asPx = datas.Where(d => d.ContainsKey("id") && Regex.IsMatch(Convert.ToString(d["id"]), "^px")).ToList();
            Ok(asPx.Count == nWeld, "输出 TALROLORData 转换焊口数=" + asPx.Count + "（期望 " + nWeld + "）");
            // 按顺序逐条比对气泡坐标
            if (asPx.Count > 0 && weld0 != null)
            {
                int coordDiff = 0;
                // Source welds are paired in order with the trailing output entries; a bubble that
                // differs by more than 0.5 pt in X or Y counts once, e.g. (100.2,50) against
                // (100.9,50).
                for (int k = 0; k < weld0.Count && k < asPx.Count; k++)
                {
                    var swd = weld0[k];
                    var oud = asPx[asPx.Count - weld0.Count + k];
                    double sx = ToD(swd["bubbleX"]), sy = ToD(swd["bubbleY"]);
                    double ox = ToD(oud.ContainsKey("bubbleX") ? oud["bubbleX"] : null);
                    double oy = ToD(oud.ContainsKey("bubbleY") ? oud["bubbleY"] : null);
                    if (Math.Abs(sx - ox) > 0.5 || Math.Abs(sy - oy) > 0.5) { coordDiff++; L("    coord diff src=(" + sx + "," + sy + ") out=(" + ox + "," + oy + ")"); }
                }
                Ok(coordDiff == 0, "输出坐标逐条比对：差 >0.5pt 条数=" + coordDiff + "（" + weld0.Count + " 条）");
            }
            // These plain-byte searches find the names only where they are stored uncompressed in
            // the file.
            Ok(raw.IndexOf("SIGN-1", StringComparison.Ordinal) >= 0, "非焊口注释（图签章 NM=SIGN-1）原样保留");
            Ok(raw.IndexOf("TALROLOR_keep1", StringComparison.Ordinal) >= 0, "我方注释（NM=TALROLOR_keep1）保留、未二次转换");
            // Each converted weld must yield at least two annotation objects, so 12 welds require
            // at least 24 matches of /Type /Annot.
            int annotCount = Regex.Matches(raw, @"/Type\s*/Annot").Count;
            Ok(annotCount >= nWeld * 2, "输出注释对象数=" + annotCount + "（每焊口=气泡+编号(+引线) ≥2）");
            // 重扫：输出无第三方焊口（失败时重试）
            Dictionary<string, object> rescan = null;
            // Up to 10 tries 300 ms apart; a scan that keeps throwing leaves rescan null, and a
            // missing welds key is reported as -1.
            for (int attempt = 0; attempt < 10 && rescan == null; attempt++)
            {
                try { rescan = WeldConvertCore.Scan(outF, null); }
                catch { if (attempt < 9) Thread.Sleep(300); }
            }
            int rescanNWeld = rescan != null && rescan.ContainsKey("welds") ? ((List<Dictionary<string, object>>)rescan["welds"]).Count : -1;
            Ok(rescan != null && KernelTool.Truthy(rescan, "ok") && rescanNWeld == 0, "输出重扫：无第三方焊口（welds=" + rescanNWeld + "）");
        }

        static double ToD(object o)
        {
            // The invariant culture parses "12.5" the same way on any locale; null or unparsable
            // values become 0, which then counts as a coordinate difference unless the source
            // value is 0 too.
            try { return o == null ? 0 : Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); } catch { return 0; }
        }

        /// <summary>
        /// Finds every /TALROLORData (...) literal and decodes its content as Base64 UTF-8 JSON;
        /// literals that fail to decode or parse are skipped silently.
        /// </summary>
        static List<Dictionary<string, object>> ExtractTalrolorDatas(string raw)
        {
            var outL = new List<Dictionary<string, object>>();
            if (string.IsNullOrEmpty(raw)) return outL;
            // MaxJsonLength is raised so that large payloads are not rejected by the serializer's
            // default limit.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            foreach (Match m in Regex.Matches(raw, @"/TALROLORData\s*\(([^)]*)\)"))
            {
                try
                {
                    string json0 = Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value.Trim()));
                    var d = ser.Deserialize<Dictionary<string, object>>(json0);
                    if (d != null) outL.Add(d);
                }
                catch { }
            }
            return outL;
        }

        /// <summary>
        /// Reads sheet names straight from xl/workbook.xml in the xlsx zip, collecting every
        /// name="..." attribute; any error returns what was found so far, possibly an empty list.
        /// </summary>
        static List<string> SheetNames(string xlsx)
        {
            var names = new List<string>();
            try
            {
                using (var z = ZipFile.OpenRead(xlsx))
                {
                    var ent = z.GetEntry("xl/workbook.xml");
                    if (ent == null) return names;
                    using (var sr = new StreamReader(ent.Open(), Encoding.UTF8))
                    {
                        string xml = sr.ReadToEnd();
                        foreach (Match m in Regex.Matches(xml, "name=\"([^\"]+)\"")) names.Add(m.Groups[1].Value);
                    }
                }
            }
            catch { }
            return names;
        }
    }
}
