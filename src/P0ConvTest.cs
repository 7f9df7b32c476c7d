/*
 * Runs a headless self-test of weld conversion and the PDF split and merge tools, writing
 * fixtures, outputs and a log under one output folder and returning 0 when every check passes or 1
 * otherwise. Run picks the folder and then calls five test methods in a fixed order. Each test
 * reports through Ok, which prints PASS or FAIL and counts failures in the shared static fields.
 * The last test reuses the fixture that the first one writes. Both the native-conversion test and
 * the last test hand source and output paths to WeldConvertUi.Run through environment variables,
 * and those values stay set for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using TelsaTro.AppCore;
using TelsaTro.AppUi;
using TelsaTro.TalrolorClients;

namespace TelsaTro
{
    // M14/M16 自验证入口：--p0conv-test <out>
    //   ① 焊口转换扫描：父节点带 /Rotate + /CropBox 的夹具，校验第三方转换条数、kept、页属性继承换算、id/唯一码，
    //      并用 mockcore 跑通 Convert 落盘。
    //   ② 源已是本程序格式（尾 marker / 纯 /TALROLORData 注释）→ 重建标准注释另存，不拒转。
    //   ③ PDF 工具拆分：每个输出件携带对应页数据块。
    //   ④ PDF 工具合并：输出携带 marker，焊口数为源的两倍。
    //   ⑤ 真内核：续租后全量写盘，产物结构核验 + 再转不翻倍。
    public static class P0ConvTest
    {
        /// <summary>
        /// Collects every line passed to L so the whole run can be saved as p0conv-test.log. Run
        /// rebuilds it at the start of each run.
        /// </summary>
        static StringBuilder log;
        /// <summary>
        /// Number of failed checks plus uncaught exceptions. Run resets it to zero, and the exit
        /// code depends only on whether it is still zero.
        /// </summary>
        static int fails;
        /// <summary>
        /// Absolute folder that every test writes into. It must be set before any fixture builder
        /// runs, because BuildMarkerOnlyFixture and the tests combine paths with it.
        /// </summary>
        static string outDir;

        /// <summary>
        /// Writes to the console and to the in-memory log. Any exception, such as a console
        /// encoding failure, is swallowed so that logging can never abort a test.
        /// </summary>
        static void L(string s) { try { Console.WriteLine(s); if (log != null) log.AppendLine(s); } catch { } }
        /// <summary>
        /// Records one check. A false condition increments fails and prints FAIL, but the test
        /// keeps going, so later checks in the same method still run.
        /// </summary>
        static void Ok(bool cond, string what) { if (cond) { L("  [PASS] " + what); } else { fails++; L("  [FAIL] " + what); } }

        /// <summary>
        /// Converts a scan value to double with the invariant culture. Null or an unconvertible
        /// value gives 0, so a missing coordinate fails the tolerance comparison instead of
        /// throwing.
        /// </summary>
        static double ToD(object o) { try { return o == null ? 0 : Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); } catch { return 0; } }

        /// <summary>
        /// Entry point for --p0conv-test. It returns 0 only if no check failed and no exception
        /// escaped.
        /// </summary>
        public static int Run(string[] args)
        {
            // Resets the shared state so that a second call in the same process starts clean.
            fails = 0;
            log = new StringBuilder();
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            try { Console.InputEncoding = new UTF8Encoding(false); } catch { }
            try
            {
                outDir = null;
                // Takes the argument right after --p0conv-test as the output folder. If the flag
                // is the last argument, it is ignored and the default folder is used.
                for (int i = 0; i < args.Length; i++) if (args[i] == "--p0conv-test" && i + 1 < args.Length) { outDir = args[i + 1]; break; }
                // The default folder is a fresh one under the temp path with an 8-character suffix
                // taken from a GUID, so repeated runs do not overwrite each other.
                if (string.IsNullOrEmpty(outDir)) outDir = Path.Combine(Path.GetTempPath(), "talrolor-p0conv-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                outDir = Path.GetFullPath(outDir);
                Directory.CreateDirectory(outDir);
                // Sets headless mode for the process before any UI flow, such as
                // WeldConvertUi.Run, is called.
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                // ws can be null. The split and merge tests then record a failure for the missing
                // sample, and the real-kernel test resolves no bin path.
                string ws = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
                L("P0CONV test  ws=" + (ws ?? "(null)") + "  out=" + outDir);

                // The order matters: TestRealKernelAttempt returns early unless
                // inherit-fixture.pdf, written by TestWeldScan, already exists.
                TestWeldScan();
                TestNativeConv();
                TestSplitCarry(ws);
                TestMergeParity(ws);
                TestRealKernelAttempt(ws);
            }
            catch (Exception ex) { fails++; L("P0CONV EXCEPTION：" + ex.GetType().Name + " " + ex.Message + "\n" + ex.StackTrace); }
            finally
            {
                // The log is written in finally, so a partial run that ended in an exception is
                // still saved. A failure to write the file is ignored.
                try { if (log != null) File.WriteAllText(Path.Combine(outDir, "p0conv-test.log"), log.ToString(), new UTF8Encoding(false)); } catch { }
            }
            // This runs after the file has been written, so the summary line appears on the
            // console but not in the saved log file.
            L(fails == 0 ? "P0CONV ALL PASS" : "P0CONV FAIL count=" + fails);
            return fails == 0 ? 0 : 1;
        }

        // ---------- 夹具构造 ----------
        static string PdfObj(int n, string body) { return "\n" + n + " 0 obj\n" + body + "\nendobj\n"; }
        /// <summary>
        /// Produces the Base64 form of UTF-8 JSON that the fixtures embed as /TALROLORData. Base64
        /// output never contains parentheses, so it fits inside a PDF literal string without
        /// escaping.
        /// </summary>
        static string B64(string json) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)); }

        // 父节点带 /Rotate 90 + /CropBox 的 5 注释小文件：
        //  4  Stamp（无 /NM，Contents=3）：三角 → 第三方转换
        //  6  Circle（无 /NM，Contents=9）：圆泡数字 → 第三方转换
        //  7  Ink（/NM=cpxob_shape1）：旧对象族 → 跳过
        //  8  Stamp（T=SoltaRexAnnotation，NM=TALROLOR_keep1，有效 TALROLORData）→ 我方注释 → 跳过
        //  9  Ink（NM=TALROLOR_keep2，TALROLORData=x）→ 我方注释 → 跳过
        static string BuildInheritFixture()
        {
            // Appearance stream for the Stamp: a closed three-point path, a text run, and a
            // separate open segment from (200,300) to (250,320), which the test expects to become
            // the leader.
            string asc =
                "1 w\n0 1 1 RG\n" +
                "100 300 m\n200 370 l\n60 370 l\nh\nS\n" +
                "BT\n/F1 12 Tf\n<33> Tj\nET\n" +
                "200 300 m\n250 320 l\nS\n";
            // Appearance stream for the Circle: four Bezier arcs drawing a circle of radius 10
            // centred at (400,200), plus the text 9.
            string bsc =
                "1 w\n0 0 1 RG\n" +
                "410 200 m\n" +
                "410 205.523 405.523 210 400 210 c\n" +
                "394.477 210 390 205.523 390 200 c\n" +
                "390 194.477 394.477 190 400 190 c\n" +
                "405.523 190 410 194.477 410 200 c\nS\n" +
                "BT\n/F1 12 Tf\n(9) Tj\nET\n";
            // Appearance stream for the Ink object named cpxob_shape1: a closed hexagon with text.
            // The scan is expected to skip it even though it looks like a bubble.
            string csc = "1 w\n1 0 0 RG\n150 100 m\n170 115 l\n170 135 l\n150 150 l\n130 135 l\n130 115 l\nh\nS\nBT\n/F1 12 Tf\n<41><31> Tj\nET\n";
            // A single short stroke used as the appearance of both of the program's own
            // annotations. Its shape is irrelevant because those annotations are identified by /NM
            // and /TALROLORData.
            string dsc = "1 w\n1 0 0 RG\n10 10 m\n30 10 l\nS\n";
            // A valid annotation document for TALROLOR_keep1. It makes that annotation parsable,
            // which the test counts as exactly one entry in nativeAnnos.
            string markerJson = "{\"id\":\"k1\",\"uniqueCode\":\"HK0099\",\"page\":1,\"num\":\"5\",\"prefix\":\"\",\"suffix\":\"\",\"borderStyle\":\"circle\",\"hasLeader\":false,\"leaderX\":0,\"leaderY\":0,\"bubbleX\":50,\"bubbleY\":60,\"size\":32,\"lineWidth\":2,\"fontSize\":0,\"color\":\"#E60000\",\"textColor\":\"\",\"external\":false,\"_s\":1}";

            var sb = new StringBuilder();
            sb.Append("%PDF-1.4\n");
            sb.Append(PdfObj(1, "<< /Type /Catalog /Pages 2 0 R >>"));
            // /Rotate and /CropBox are set only on the Pages node. Page 3 itself has neither, so
            // the expected coordinates can only come out right if the scan inherits them from the
            // parent.
            sb.Append(PdfObj(2, "<< /Type /Pages /Kids [3 0 R] /Count 1 /Rotate 90 /CropBox [10 20 610 420] >>"));
            sb.Append(PdfObj(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 600 400] /Resources << >> /Annots [4 0 R 6 0 R 7 0 R 8 0 R 9 0 R] >>"));
            sb.Append(PdfObj(4, "<< /Type /Annot /Subtype /Stamp /Rect [40 290 240 390] /Contents (3) /AP << /N 11 0 R >> >>"));
            sb.Append(PdfObj(11, "<< /Length 200 >>\nstream\n" + asc + "endstream"));
            sb.Append(PdfObj(6, "<< /Type /Annot /Subtype /Circle /Rect [390 190 410 210] /Contents (9) /AP << /N 12 0 R >> >>"));
            sb.Append(PdfObj(12, "<< /Length 200 >>\nstream\n" + bsc + "endstream"));
            sb.Append(PdfObj(7, "<< /Type /Annot /Subtype /Ink /Rect [120 90 190 160] /NM (cpxob_shape1) /AP << /N 13 0 R >> >>"));
            sb.Append(PdfObj(13, "<< /Length 200 >>\nstream\n" + csc + "endstream"));
            sb.Append(PdfObj(8, "<< /Type /Annot /Subtype /Stamp /Rect [30 50 70 90] /T (SoltaRexAnnotation) /NM (TALROLOR_keep1) /TALROLORData (" + B64(markerJson) + ") /AP << /N 14 0 R >> >>"));
            sb.Append(PdfObj(14, "<< /Length 200 >>\nstream\n" + dsc + "endstream"));
            sb.Append(PdfObj(9, "<< /Type /Annot /Subtype /Ink /Rect [0 0 40 40] /NM (TALROLOR_keep2) /TALROLORData (x) /AP << /N 15 0 R >> >>"));
            sb.Append(PdfObj(15, "<< /Length 200 >>\nstream\n" + dsc + "endstream"));
            // No xref table is written, and the /Length values do not match the streams. The scan
            // is expected to cope with this loosely built file.
            sb.Append("trailer\n<< /Root 1 0 R /Size 16 >>\n");
            return sb.ToString();
        }

        // 只含本程序 marker（无注释对象）的文件 → 尾 marker 解析（M14-21②）
        static string BuildMarkerOnlyFixture()
        {
            // Builds a file with one empty page and no annotation objects. The only weld data then
            // lives in the trailing marker that MarkerTail.Write adds.
            var body = new StringBuilder();
            body.Append("%PDF-1.4\n");
            body.Append(PdfObj(1, "<< /Type /Catalog /Pages 2 0 R >>"));
            body.Append(PdfObj(2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>"));
            body.Append(PdfObj(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 600 400] /Resources << >> >>"));
            body.Append("trailer\n<< /Root 1 0 R /Size 4 >>\n%%EOF\n");
            string ascii = body.ToString();
            string path = Path.Combine(outDir, "marker-only.pdf");
            // Latin-1 maps each character to one byte, so the ASCII body is written byte for byte.
            File.WriteAllText(path, ascii, Encoding.GetEncoding("latin1"));
            // Two welds stored with _s = 2. The scan is expected to divide coordinates and size by
            // it, so m1's bubbleX of 200 becomes 100 and its size of 40 becomes 20.
            var meta = new Dictionary<string, object> {
                { "annotations", new List<object> {
                    new Dictionary<string,object> { {"id","m1"}, {"uniqueCode","HK0001"}, {"page",1}, {"num","1"}, {"prefix",""}, {"suffix",""},
                        {"borderStyle","circle"}, {"hasLeader",false}, {"leaderX",0}, {"leaderY",0}, {"bubbleX",200}, {"bubbleY",100}, {"size",40},
                        {"lineWidth",2}, {"fontSize",0}, {"color","#E60000"}, {"textColor",""}, {"external",false}, {"_s",2} },
                    new Dictionary<string,object> { {"id","m2"}, {"uniqueCode","HK0002"}, {"page",1}, {"num","2"}, {"prefix",""}, {"suffix",""},
                        {"borderStyle","circle"}, {"hasLeader",true}, {"leaderX",300}, {"leaderY",200}, {"bubbleX",100}, {"bubbleY",120}, {"size",32},
                        {"lineWidth",2}, {"fontSize",0}, {"color","#E60000"}, {"textColor",""}, {"external",false}, {"_s",2} },
                } },
                { "lines", new List<object> {} }, { "stickers", new List<object> {} },
                { "settings", new Dictionary<string,object> { {"prefix","D"} } }, { "scale", 2.0d }, { "weldParams", new List<object> {} }, { "plain", 1 },
            };
            // Appends the marker to the file that was just written, and the path is returned for
            // scanning.
            MarkerTail.Write(path, meta);
            return path;
        }

        // ---------- ① 焊口转换扫描口径 ----------
        static void TestWeldScan()
        {
            L("\n[1] 焊口转换扫描口径（M14-20 cpxob_ 闸门 / M14-32 页属性继承 / M14-33 id+唯一码 / M14-44 kept 条数）");
            string inherit = Path.Combine(outDir, "inherit-fixture.pdf");
            // Written as Latin-1 so that each fixture character becomes one byte on disk.
            File.WriteAllText(inherit, BuildInheritFixture(), Encoding.GetEncoding("latin1"));
            // Scan only reads the file. The result's ok, welds, kept and nativeAnnos keys are what
            // the following checks examine.
            var scan = WeldConvertCore.Scan(inherit, null);
            Ok(scan != null && KernelTool.Truthy(scan, "ok"), "扫描 ok" + (scan != null && scan.ContainsKey("error") ? "（" + scan["error"] + "）" : ""));
            var welds = scan != null && scan.ContainsKey("welds") ? scan["welds"] as List<Dictionary<string, object>> : null;
            // -1 is used when the key is missing, so the kept == 3 check fails visibly instead of
            // matching a default.
            int kept = scan != null && scan.ContainsKey("kept") ? Convert.ToInt32(scan["kept"]) : -1;
            var nativeAnnos = scan != null && scan.ContainsKey("nativeAnnos") ? scan["nativeAnnos"] as List<Dictionary<string, object>> : null;
            // Only the Stamp and the Circle without /NM should be treated as third-party welds.
            // The cpxob_ Ink must not be.
            Ok(welds != null && welds.Count == 2, "第三方转换 2 个（三角+圆泡）；cpxob_ 未被当第三方转（welds=" + (welds != null ? welds.Count : -1) + "）");
            // kept counts every skipped annotation: the cpxob_ object plus both TALROLOR_ objects,
            // including keep2, whose data is only x.
            Ok(kept == 3, "kept=3 = 被跳过的我方注释条（cpxob_ + TALROLOR_keep1 + TALROLOR_keep2，M14-44 老版 keptTalrolor 口径），实际 " + kept);
            // keep2 is still kept, but its data cannot be parsed, so only keep1 reaches
            // nativeAnnos.
            Ok(nativeAnnos != null && nativeAnnos.Count == 1, "nativeAnnos=1（仅 TALROLOR_keep1 可解析；TALROLOR_keep2 无效 TALROLORData 不进重建）");
            if (welds != null && welds.Count >= 2)
            {
                // Welds are found by their number, not their position, so the order in which Scan
                // returns them does not matter.
                var w3 = welds.FirstOrDefault(w => Convert.ToString(w["num"]) == "3");
                // The expected values match mapping (x,y) to (y − 20, x − 10) from the CropBox
                // origin. For example, the triangle's bounding-box centre (130,335) gives
                // (315,120), and the leader end (250,320) gives (300,240).
                Ok(w3 != null && Math.Abs(ToD(w3["bubbleX"]) - 315) < 0.01 && Math.Abs(ToD(w3["bubbleY"]) - 120) < 0.01,
                    "M14-32 继承换算：三角 bubble=(" + (w3 != null ? ToD(w3["bubbleX"]) : -1) + "," + (w3 != null ? ToD(w3["bubbleY"]) : -1) + ")，期望 (315,120)（父节点 /Rotate 90 + /CropBox）");
                if (w3 != null) Ok(Math.Abs(ToD(w3["leaderX"]) - 300) < 0.01 && Math.Abs(ToD(w3["leaderY"]) - 240) < 0.01, "M14-32 继承换算：引线远端=(300,240)（实际 " + ToD(w3["leaderX"]) + "," + ToD(w3["leaderY"]) + "）");
                var w9 = welds.FirstOrDefault(w => Convert.ToString(w["num"]) == "9");
                // Under the same mapping, the circle centre (400,200) gives (180,390).
                Ok(w9 != null && Math.Abs(ToD(w9["bubbleX"]) - 180) < 0.01 && Math.Abs(ToD(w9["bubbleY"]) - 390) < 0.01,
                    "M14-32 继承换算：圆泡 bubble=(180,390)（实际 " + (w9 != null ? ToD(w9["bubbleX"]) : -1) + "," + (w9 != null ? ToD(w9["bubbleY"]) : -1) + "）");
                // M14-33：id=px<毫秒时间戳>_<序>；uniqueCode 接在原生焊口之后
                var ids = welds.Select(w => Convert.ToString(w.ContainsKey("id") ? w["id"] : "")).ToList();
                var codes = welds.Select(w => Convert.ToString(w.ContainsKey("uniqueCode") ? w["uniqueCode"] : "")).ToList();
                // A missing id becomes an empty string, which fails the pattern instead of
                // throwing.
                Ok(ids.All(i => Regex.IsMatch(i, @"^px\d{12,}_\d+$")), "M14-33 id 形如 px<毫秒时间戳>_<序>：" + string.Join(",", ids));
                // Numbering continues after the one parsable native weld, giving sequence numbers
                // 2 and 3 and codes HK0002 and HK0003. This does not follow keep1's own code,
                // HK0099.
                Ok(ids.All(i => i.EndsWith("_2") || i.EndsWith("_3")) && codes.All(u => u == "HK0002" || u == "HK0003"), "M14-33 写序接在原生焊口之后（原生 1 条 → 新转换 HK0002/HK0003）：" + string.Join(",", codes));
            }
            // mockcore 落盘闭环
            string weldedOut = Path.Combine(outDir, "inherit-fixture-welded.pdf");
            // The mock core lets Convert write its output without the real kernel. Disposing it at
            // the end of the block releases it before the next test.
            using (var core = new PdfCoreMockClient())
            {
                // The same fixture is converted end to end. The checks only require ok and an
                // existing output file.
                var res = WeldConvertCore.Convert(inherit, weldedOut, core, null, null);
                bool convOk = res.ContainsKey("ok") && Convert.ToBoolean(res["ok"]);
                Ok(convOk, "Convert mockcore 成功（welds=" + (res.ContainsKey("welds") ? res["welds"] : "?") + " kept=" + (res.ContainsKey("kept") ? res["kept"] : "?") + "）");
                Ok(File.Exists(weldedOut), "输出 -welded.pdf 落盘");
            }
        }

        // ---------- ② 源已是本程序格式 → 重建另存 ----------
        static void TestNativeConv()
        {
            L("\n[2] NATIVECONV-1816（M14-21：源已是本程序格式 → 重建标准注释另存，不拒转）");
            // Also writes marker-only.pdf into outDir, which TestNativeConv then scans.
            string markerOnly = BuildMarkerOnlyFixture();
            var scan = WeldConvertCore.Scan(markerOnly, null);
            var nativeAnnos = scan != null && scan.ContainsKey("nativeAnnos") ? scan["nativeAnnos"] as List<Dictionary<string, object>> : null;
            // Both marker welds must come back as native annotations, even though the file has no
            // annotation objects.
            Ok(scan != null && KernelTool.Truthy(scan, "ok") && nativeAnnos != null && nativeAnnos.Count == 2, "M14-21② 尾 marker 解析：marker-only 文件取出 2 条焊口（nativeAnnos=" + (nativeAnnos != null ? nativeAnnos.Count : -1) + "）");
            if (nativeAnnos != null && nativeAnnos.Count >= 2)
            {
                var m1 = nativeAnnos.FirstOrDefault(d => Convert.ToString(d.ContainsKey("id") ? d["id"] : "") == "m1");
                // The _s key must be removed after scaling, because leaving it in place could let
                // the same data be scaled a second time.
                Ok(m1 != null && Math.Abs(ToD(m1["bubbleX"]) - 100) < 0.01 && Math.Abs(ToD(m1["size"]) - 20) < 0.01 && !m1.ContainsKey("_s"),
                    "M14-21② marker 焊口按 _s=2 折算：bubbleX=100、size=20、_s 已剥（实际 " + (m1 != null ? ToD(m1["bubbleX"]) + "/" + ToD(m1["size"]) : "?") + "）");
            }

            // 只含 /TALROLORData 我方注释的文件：扫描不得产生第三方焊口
            string nativeOnly = Path.Combine(outDir, "native-only.pdf");
            // Two valid annotation documents with no _s, so their coordinates are taken as they
            // are.
            string n1Json = "{\"id\":\"n1\",\"uniqueCode\":\"HK0001\",\"page\":1,\"num\":\"1\",\"prefix\":\"\",\"suffix\":\"\",\"borderStyle\":\"circle\",\"hasLeader\":false,\"leaderX\":0,\"leaderY\":0,\"bubbleX\":100,\"bubbleY\":120,\"size\":32,\"lineWidth\":2,\"fontSize\":0,\"color\":\"#E60000\",\"textColor\":\"\",\"external\":false}";
            string n2Json = "{\"id\":\"n2\",\"uniqueCode\":\"HK0002\",\"page\":1,\"num\":\"2\",\"prefix\":\"\",\"suffix\":\"\",\"borderStyle\":\"circle\",\"hasLeader\":false,\"leaderX\":0,\"leaderY\":0,\"bubbleX\":200,\"bubbleY\":120,\"size\":32,\"lineWidth\":2,\"fontSize\":0,\"color\":\"#E60000\",\"textColor\":\"\",\"external\":false}";
            var sb = new StringBuilder();
            sb.Append("%PDF-1.4\n");
            sb.Append(PdfObj(1, "<< /Type /Catalog /Pages 2 0 R >>"));
            sb.Append(PdfObj(2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>"));
            sb.Append(PdfObj(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 600 400] /Resources << >> /Annots [4 0 R 5 0 R] >>"));
            // The /T and /NM values follow the same pattern as keep1, so both annotations should
            // be recognised as the program's own.
            sb.Append(PdfObj(4, "<< /Type /Annot /Subtype /Stamp /Rect [80 210 120 250] /T (SoltaRexAnnotation) /NM (TALROLOR_n1) /TALROLORData (" + B64(n1Json) + ") >>"));
            sb.Append(PdfObj(5, "<< /Type /Annot /Subtype /Stamp /Rect [180 210 220 250] /T (SoltaRexAnnotation) /NM (TALROLOR_n2) /TALROLORData (" + B64(n2Json) + ") >>"));
            sb.Append("trailer\n<< /Root 1 0 R /Size 6 >>\n");
            File.WriteAllText(nativeOnly, sb.ToString(), Encoding.GetEncoding("latin1"));
            var scan2 = WeldConvertCore.Scan(nativeOnly, null);
            var welds2 = scan2 != null && scan2.ContainsKey("welds") ? scan2["welds"] as List<Dictionary<string, object>> : null;
            int kept2 = scan2 != null && scan2.ContainsKey("kept") ? Convert.ToInt32(scan2["kept"]) : -1;
            // welds = 0 with kept = 2 is the condition that stops a second conversion from
            // duplicating welds.
            Ok(scan2 != null && welds2 != null && welds2.Count == 0 && kept2 == 2, "纯本程序格式：welds=0、kept=2（再转不翻倍的前置闸门），实际 welds=" + (welds2 != null ? welds2.Count : -1) + " kept=" + kept2);

            // 走界面流程重建另存
            string nativeOut = Path.Combine(outDir, "native-only-welded.pdf");
            // WeldConvertUi.Run receives null for its first three arguments. The source and output
            // paths for this run are set through these variables, and they remain set for later
            // tests.
            Environment.SetEnvironmentVariable("TALROLOR_WC_SRC", nativeOnly);
            Environment.SetEnvironmentVariable("TALROLOR_WC_OUT", nativeOut);
            var statuses = new List<string>();
            using (var core = new PdfCoreMockClient())
            {
                // The factory returns the mock core, and the status callback records each message
                // as "ms|text" so the checks can match both the display time and the text.
                WeldConvertUi.Run(null, null, null,
                    () => core,
                    (t, ms) => { statuses.Add(ms + "|" + t); L("  status(" + ms + "ms): " + t); }, null);
            }
            // Expects a completion status shown for 9000 ms that reports 0 converted and 2 kept,
            // meaning the file is rebuilt and saved instead of refused.
            Ok(statuses.Any(s => s.StartsWith("9000|✅ 焊口转换完成：转换 0 个 / 保留 2 个 / 共 2 个焊口")), "M14-21① 纯本程序格式重建另存（不再提示「无需再次转换」）：" + (statuses.Count > 0 ? statuses.Last() : "(none)"));
            // No status may contain the old "no conversion needed" refusal text.
            Ok(!statuses.Any(s => s.Contains("无需再次转换")), "已删除「该文件已是本程序格式…无需再次转换」拒转分支");
            Ok(File.Exists(nativeOut), "重建输出 native-only-welded.pdf 落盘");
        }

        // ---------- ③ 拆分数据块携带 ----------
        static void TestSplitCarry(string ws)
        {
            L("\n[3] PDF 工具拆分数据块携带（SPLITCARRY-1823，P0 #6）");
            // The split and merge tests depend on a sample PDF in the workspace root. Without ws
            // or the sample, each records a single failure and returns.
            string src = ws != null ? Path.Combine(ws, "参数分离-验收样本.pdf") : null;
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) { Ok(false, "拆分携带测试缺少基准 PDF（参数分离-验收样本.pdf 不存在，ws=" + ws + "）"); return; }
            var kt = KernelTool.Locate(ws);
            Ok(kt != null && kt.Available, "pdftools.exe 可用（" + (kt != null ? kt.ExePath : "?") + "）");
            string basePdf = Path.Combine(outDir, "split-base.pdf");
            File.Copy(src, basePdf, true);
            // The sample must have at least two pages and a marker, otherwise the split checks
            // would be meaningless. The test stops after recording this failure.
            int basePages = PdfToolsCore.PageCount(kt, basePdf);
            var baseMeta = MarkerTail.Read(basePdf);
            Ok(basePages >= 2 && baseMeta != null, "基准 PDF：pages=" + basePages + "、带本程序 marker=" + (baseMeta != null));
            if (basePages < 2 || baseMeta == null) return;

            // 基准 per-page 焊口分布（按页码从 1 计）
            var perPage = new Dictionary<int, int>();
            var annosAll = baseMeta.ContainsKey("annotations") ? baseMeta["annotations"] as System.Collections.IEnumerable : null;
            // Counts marker welds per 1-based page. Entries that are not dictionaries, have a page
            // below 1 or have an unconvertible page are skipped.
            if (annosAll != null) foreach (var a in annosAll) { var d = a as Dictionary<string, object>; if (d == null) continue; int pg = 0; try { pg = Convert.ToInt32(d.ContainsKey("page") ? d["page"] : 0); } catch { } if (pg < 1) continue; perPage[pg] = perPage.ContainsKey(pg) ? perPage[pg] + 1 : 1; }
            L("  源 marker 焊口分布：" + string.Join(" ", perPage.OrderBy(kv => kv.Key).Select(kv => "p" + kv.Key + "=" + kv.Value)));

            // A) 每页一件（every=1）：每个输出件应携带 [start..end] 页段的 annotations，
            //    且每件 page ≤ 件内页数
            string outEvery = Path.Combine(outDir, "split-every");
            // Splits every single page into its own file (every = 1). The number of outputs must
            // equal the page count.
            var rEvery = PdfToolsCore.Split(kt, basePdf, outEvery, "拆分", 1, null);
            var outEveryList = rEvery.ContainsKey("outputs") ? rEvery["outputs"] as System.Collections.IEnumerable : null;
            var outEveryPaths = new List<string>();
            if (outEveryList != null) foreach (var o in outEveryList) if (o != null) outEveryPaths.Add(Convert.ToString(o));
            // A success depends on both ok and the output count. The per-file checks below run
            // only in that case.
            bool splitOk = KernelTool.Truthy(rEvery, "ok") && outEveryPaths.Count == basePages;
            Ok(splitOk, "every=1 拆分成功：输出 " + outEveryPaths.Count + " 件（期望 " + basePages + "）" + (KernelTool.Truthy(rEvery, "ok") ? "" : "，error=" + (rEvery.ContainsKey("error") ? rEvery["error"] : "?")));
            if (KernelTool.Truthy(rEvery, "ok") && outEveryPaths.Count == basePages)
            {
                int carryFail = 0;
                for (int i = 0; i < outEveryPaths.Count; i++)
                {
                    // The page range is read from the file name. For example, x_p3.pdf gives s = e
                    // = 3, and x_p2-4.pdf gives s = 2 and e = 4. A name that does not match counts
                    // as a bad file.
                    var m = Regex.Match(outEveryPaths[i], @"_p(\d+)(?:-(\d+))?\.pdf$", RegexOptions.IgnoreCase);
                    if (!m.Success) { carryFail++; continue; }
                    int s = int.Parse(m.Groups[1].Value), e = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : s;
                    var meta = MarkerTail.Read(outEveryPaths[i]);
                    int metaAnnos = CountAnnos(meta);
                    // The expected count is the sum of source welds on pages s through e, so the
                    // part covering pages 2 to 4 must carry perPage[2] + perPage[3] + perPage[4].
                    int expected = 0; for (int pg = s; pg <= e; pg++) if (perPage.ContainsKey(pg)) expected += perPage[pg];
                    bool pagesOk = true;
                    // Pages must be renumbered within each part. For a part covering pages 2 to 4,
                    // any annotation page above 3 fails, and so does an unconvertible page.
                    if (meta != null) { var annos = meta.ContainsKey("annotations") ? meta["annotations"] as System.Collections.IEnumerable : null; if (annos != null) foreach (var a in annos) { var d = a as Dictionary<string, object>; if (d == null) continue; try { if (Convert.ToInt32(d.ContainsKey("page") ? d["page"] : 0) > e - s + 1) pagesOk = false; } catch { pagesOk = false; } } }
                    bool good = meta != null && metaAnnos == expected && pagesOk;
                    if (!good) { carryFail++; L("    p" + s + "-" + e + "：marker=" + (meta != null) + " annos=" + metaAnnos + " 期望=" + expected); }
                }
                Ok(carryFail == 0, "每个输出件携带对应页数据块（页数裁剪+页码重映射，每件 page 均 ≤ 件内页数）：坏 " + carryFail + " 件");
                var first = MarkerTail.Read(outEveryPaths[0]);
                // Only the first part is checked for the full set of marker keys, including a
                // non-null scale.
                bool settingsOk = first != null && first.ContainsKey("settings") && first.ContainsKey("weldParams") && first.ContainsKey("scale") && first["scale"] != null;
                Ok(settingsOk, "每件 marker 带齐 scale/settings/weldParams/焊口行（受区并轨口 2284 引入的 page-segment-op.js）");
            }
            // B) 整本（1件）应携带 marker 且焊口总数 = 基准
            string outWhole = Path.Combine(outDir, "split-whole");
            // One explicit range from 1 to the page count should produce a single file that holds
            // every page.
            var rWhole = PdfToolsCore.Split(kt, basePdf, outWhole, "整本", null, new List<string> { "1-" + basePages });
            var outWholeList = rWhole.ContainsKey("outputs") ? rWhole["outputs"] as System.Collections.IEnumerable : null;
            var outWholePaths = new List<string>();
            if (outWholeList != null) foreach (var o in outWholeList) if (o != null) outWholePaths.Add(Convert.ToString(o));
            int basePerPageTotal = perPage.Values.Sum();
            // It is compared with the sum of perPage, which leaves out entries that have no valid
            // page.
            bool wholeOk = KernelTool.Truthy(rWhole, "ok") && outWholePaths.Count == 1 && CountAnnos(MarkerTail.Read(outWholePaths[0])) == basePerPageTotal;
            Ok(wholeOk, "整本拆分 1 件：携带焊口总数=" + (outWholePaths.Count == 1 ? CountAnnos(MarkerTail.Read(outWholePaths[0])).ToString() : "?") + "（期望 " + basePerPageTotal + "）");
            // 带 marker 后仍是合法 PDF
            bool parseOk = outWholePaths.Count == 1 && PdfToolsCore.PageCount(kt, outWholePaths[0]) == basePages;
            // Re-reading the page count confirms that the file with the appended marker still
            // opens as a PDF with the same number of pages.
            Ok(parseOk, "携带 marker 后输出件仍是合法 PDF（pagecount=" + (outWholePaths.Count == 1 ? PdfToolsCore.PageCount(kt, outWholePaths[0]) : -1) + "）");
        }

        /// <summary>
        /// Counts every entry in a file's marker annotations, including entries that are not
        /// dictionaries. It returns 0 when there is no marker or reading fails.
        /// </summary>
        static int PageWeldsIn(string pdf)
        {
            try { var m = MarkerTail.Read(pdf); if (m == null) return 0; var a = m.ContainsKey("annotations") ? m["annotations"] as System.Collections.IEnumerable : null; int n = 0; if (a != null) foreach (var x in a) n++; return n; }
            catch { return 0; }
        }

        // ④ 合并对拍：同一源合并两次，输出页数翻倍且携带 marker，焊口数为源的两倍。
        static void TestMergeParity(string ws)
        {
            L("\n[4] PDF 工具合并对拍（老版 ptRunMerge 无数据块携带调用 → 3.0.0 同口径）");
            string src = ws != null ? Path.Combine(ws, "参数分离-验收样本.pdf") : null;
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) { Ok(false, "合并对拍测试缺少基准 PDF（" + src + "）"); return; }
            var kt = KernelTool.Locate(ws);
            string basePdf = Path.Combine(outDir, "merge-base.pdf");
            File.Copy(src, basePdf, true);
            int basePages = PdfToolsCore.PageCount(kt, basePdf);
            string outMerged = Path.Combine(outDir, "merged.pdf");
            // Merges the same file twice, so every count is expected to double.
            var r = PdfToolsCore.Merge(kt, new List<PdfMergeItem> { new PdfMergeItem { Path = basePdf }, new PdfMergeItem { Path = basePdf } }, outMerged);
            Ok(KernelTool.Truthy(r, "ok") && File.Exists(outMerged), "合并成功（" + basePages + "×2 页）");
            if (KernelTool.Truthy(r, "ok"))
            {
                int mergedPages = PdfToolsCore.PageCount(kt, outMerged);
                // The merged page count must be exactly twice the source's page count.
                Ok(mergedPages == basePages * 2, "合并输出页数=" + mergedPages + "（期望 " + (basePages * 2) + "）");
                var meta = MarkerTail.Read(outMerged);
                Ok(meta != null, "合并输出携带 marker（MERGECARRY-20261128 新口径）");
                if (meta != null)
                {
                    // Counts entries directly, like PageWeldsIn, so both sides of the comparison
                    // use the same counting rule.
                    int a = 0; var annos = meta.ContainsKey("annotations") ? meta["annotations"] as System.Collections.IEnumerable : null; if (annos != null) foreach (var _ in annos) a++;
                    Ok(a == 2 * PageWeldsIn(basePdf), "合并 marker 焊口数=" + a + "（源单本焊口数×2）");
                }
            }
        }

        // ⑤ 真内核闭环：静默续租恢复 export 租约后全量写盘，核验产物结构并再转不翻倍
        static void TestRealKernelAttempt(string ws)
        {
            L("\n[5] 真内核全量写盘实测（按应用启动口径静默续租恢复 export 租约 → -welded.pdf 结构 + 再转不翻倍）");
            string inherit = Path.Combine(outDir, "inherit-fixture.pdf");
            // Depends on TestWeldScan having written the fixture. Without it, the test only logs
            // and returns without recording a failure.
            if (!File.Exists(inherit)) { L("  跳过：fixture 未生成"); return; }
            string bin = ws != null ? Path.Combine(ws, "weld-project", "bin") : null;
            // The bin path is null when ws is null. An unavailable core makes this whole test a
            // logged skip, not a failure.
            using (var factory = new AppCore.ClientFactory(bin))
            {
                IPdfCoreClient core = factory != null ? factory.Core : null;
                L("  backend=" + (core != null ? core.Backend : "null") + " available=" + (core != null && core.Available));
                if (core == null || !core.Available) { L("  真内核不可用 → 跳过（mockcore 载荷证据见 [1]）"); return; }
                try
                {
                    // License initialisation must happen before the export permission in LicStatus
                    // is checked.
                    LicenseCenter.Init(core, bin);
                    var lic = core.LicStatus();
                    var allow = lic != null && lic.ContainsKey("allow") ? lic["allow"] as Dictionary<string, object> : null;
                    bool exportOk = allow != null && allow.ContainsKey("export") && Convert.ToBoolean(allow["export"]);
                    L("  续租前 licstatus：ok=" + (lic != null && lic.ContainsKey("ok") ? Convert.ToString(lic["ok"]) : "?") + " export=" + exportOk);
                    // A silent refresh is attempted only when export is not allowed. The status is
                    // then read again, because Refresh's own result is only logged.
                    if (!exportOk)
                    {
                        var refresh = LicenseCenter.Refresh(false);
                        L("  静默续租 Refresh(false) → ok=" + (refresh != null && refresh.ContainsKey("ok") ? Convert.ToString(refresh["ok"]) : "?") + (refresh != null && refresh.ContainsKey("code") ? " code=" + Convert.ToString(refresh["code"]) : ""));
                        lic = core.LicStatus();
                        allow = lic != null && lic.ContainsKey("allow") ? lic["allow"] as Dictionary<string, object> : null;
                        exportOk = allow != null && allow.ContainsKey("export") && Convert.ToBoolean(allow["export"]);
                        L("  续租后 licstatus：export=" + exportOk);
                    }
                    // If export is still blocked, or initialisation or refresh throws, the test
                    // ends as a logged skip with no failure counted.
                    if (!exportOk)
                    {
                        L("  export 仍被租约拦截（环境受限）→ 真内核结构证据以 [1] mockcore 载荷 + 内核 talrolorDataJson（pdfcore-objinc.cpp L562-583 含 uniqueCode）为准。");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    L("  续租异常：" + ex.Message + " → 环境受限，跳过真内核段");
                    return;
                }

                // 真内核 → -welded.pdf
                string weldedPath = Path.Combine(outDir, "inherit-fixture-real-welded.pdf");
                // Same fixture and the same call as the mock run, but with the real kernel writing
                // the file.
                var res = WeldConvertCore.Convert(inherit, weldedPath, core, null, null);
                bool convOk2 = res != null && KernelTool.Truthy(res, "ok");
                Ok(convOk2, "真内核转换成功（welds=" + (res != null && res.ContainsKey("welds") ? res["welds"] : "?") + " kept=" + (res != null && res.ContainsKey("kept") ? res["kept"] : "?") + "）");
                if (res == null || !KernelTool.Truthy(res, "ok")) return;
                if (!File.Exists(weldedPath)) { Ok(false, "真内核输出 -welded.pdf 存在"); return; }
                // 结构核验：/TALROLORData 文档的 id + uniqueCode
                string raw;
                // Reading as Latin-1 keeps one character per byte, so the regex can search the raw
                // bytes for the literal /TALROLORData strings.
                try { raw = Encoding.GetEncoding("latin1").GetString(File.ReadAllBytes(weldedPath)); } catch { raw = ""; }
                var jss = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var docs = new List<Dictionary<string, object>>();
                // Captures each parenthesised value up to the first closing parenthesis. Values
                // that are not valid Base64 JSON are skipped silently.
                foreach (Match mm in Regex.Matches(raw, @"/TALROLORData\s*\(([^)]*)\)"))
                {
                    try { string jsonDoc = Encoding.UTF8.GetString(Convert.FromBase64String(mm.Groups[1].Value.Trim())); var dd = jss.Deserialize<Dictionary<string, object>>(jsonDoc); if (dd != null) docs.Add(dd); }
                    catch { }
                }
                var byId = new Dictionary<string, Dictionary<string, object>>();
                // Keeps the first document for each non-empty id, so an annotation written more
                // than once is still counted once.
                foreach (var d in docs) { string id = d.ContainsKey("id") ? Convert.ToString(d["id"]) : ""; if (id.Length > 0 && !byId.ContainsKey(id)) byId[id] = d; }
                // Exactly two distinct converted welds must be present, each with an id of the
                // form px plus at least 12 digits, an underscore and a number, and with an HK code
                // of at least 4 digits.
                bool idOk = byId.Count == 2 && byId.Keys.All(id => Regex.IsMatch(id, @"^px\d{12,}_\d+$")) && byId.Values.All(d => d.ContainsKey("uniqueCode") && Regex.IsMatch(Convert.ToString(d["uniqueCode"]), @"^HK\d{4,}$"));
                bool uniqueCodeOk = byId.Values.All(d => Convert.ToString(d.ContainsKey("uniqueCode") ? d["uniqueCode"] : "") == "HK0002" || Convert.ToString(d.ContainsKey("uniqueCode") ? d["uniqueCode"] : "") == "HK0003");
                Ok(idOk && uniqueCodeOk, "M14-33 /TALROLORData 文档携带毫秒 id + uniqueCode(HK 起始 HK0002)：" + string.Join(" | ", byId.Select(kv => kv.Key + "/" + (kv.Value.ContainsKey("uniqueCode") ? kv.Value["uniqueCode"] : "?"))));
                // Both skipped annotations must still be present in the output bytes, so
                // conversion adds annotations without removing kept ones.
                Ok(raw.IndexOf("TALROLOR_keep1", StringComparison.Ordinal) >= 0, "我方注释 TALROLOR_keep1 保留、未删除（GATE-1913-1 不删）");
                Ok(raw.IndexOf("cpxob_shape1", StringComparison.Ordinal) >= 0, "cpxob_ 旧对象族注释保留、未删除（M14-20）");
                // 产物再扫描 = 再转不翻倍
                var scan3 = WeldConvertCore.Scan(weldedPath, null);
                // The converted output is scanned again. Its two new welds must now count as
                // native, with no third-party welds left.
                var welds3 = scan3 != null && scan3.ContainsKey("welds") ? scan3["welds"] as List<Dictionary<string, object>> : null;
                var native3 = scan3 != null && scan3.ContainsKey("nativeAnnos") ? scan3["nativeAnnos"] as List<Dictionary<string, object>> : null;
                int keptOut = scan3 != null && scan3.ContainsKey("kept") ? Convert.ToInt32(scan3["kept"]) : -1;
                Ok(scan3 != null && welds3 != null && welds3.Count == 0 && native3 != null && native3.Count == 2,
                    "再转不翻倍：-welded.pdf 重扫 welds=0、nativeAnnos=2（不会二次翻倍），kept=" + keptOut);

                // 产物当源再转 → -welded-welded
                string nweld = Path.Combine(outDir, "inherit-fixture-real-welded-welded.pdf");
                // These overwrite the variables set in TestNativeConv, so that the UI flow
                // converts the output of the previous step.
                Environment.SetEnvironmentVariable("TALROLOR_WC_SRC", weldedPath);
                Environment.SetEnvironmentVariable("TALROLOR_WC_OUT", nweld);
                var statuses = new List<string>();
                WeldConvertUi.Run(null, null, null,
                    () => core,
                    (t, ms) => { statuses.Add(ms + "|" + t); L("  status(" + ms + "ms): " + t); }, null);
                // Expects 0 converted and the kept count from the rescan. A converted file that is
                // converted again rebuilds itself instead of adding welds.
                Ok(statuses.Any(s => s.StartsWith("9000|✅ 焊口转换完成：转换 0 个 / 保留 " + keptOut + " 个")), "再转重建另存（转换 0 / 保留 " + keptOut + "），未翻倍：" + (statuses.Count > 0 ? statuses.Last() : "(none)"));
                Ok(File.Exists(nweld), "再转输出 -welded-welded.pdf 落盘（老版重建口径）");
                var scanN = WeldConvertCore.Scan(nweld, null);
                var weldsN = scanN != null && scanN.ContainsKey("welds") ? scanN["welds"] as List<Dictionary<string, object>> : null;
                // Even after a second conversion, a fresh scan must find no third-party welds.
                Ok(scanN != null && weldsN != null && weldsN.Count == 0, "再转产物重扫仍无第三方焊口（不翻倍闭环）");
            }
        }

        /// <summary>
        /// Counts only dictionary entries in the marker annotations. A null meta, a missing key or
        /// a value that cannot be enumerated gives 0.
        /// </summary>
        static int CountAnnos(Dictionary<string, object> meta)
        {
            if (meta == null || !meta.ContainsKey("annotations")) return 0;
            var arr = meta["annotations"] as System.Collections.IEnumerable;
            if (arr == null) return 0;
            int n = 0; foreach (var o in arr) if (o is Dictionary<string, object>) n++;
            return n;
        }
    }
}
