/*
 * Runs one self-test segment that checks table recognition, export, OCR cell correction, bookmark
 * extraction and outline write-back against fixtures in a case folder, and reports each assertion
 * as a line through a caller-supplied sink. Run resolves the workspace, case and temp directories,
 * loads the petroleum dictionary into shared static state, then runs each section through Guard so
 * that an exception in one section counts as one failure and later sections still run. Every check
 * goes through Ok, which prints an OK or FAIL line and increments the shared fails counter. Each
 * section takes a snapshot of fails on entry and reports PASS only if nothing was added. Sections
 * read caseDir, wsRoot, tmpDir and petroDict directly, so they rely on Run having set them; some
 * sections also start external processes, including a child copy of this executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorvoFen;
using TelsaTro.AppCore;
using TelsaTro.AppUi;
using TelsaTro.TalrolorClients;
using TelsaTro.TalrolorClients.Mock;

namespace TelsaTro
{
    /// <summary>
    /// 自测段 [6]（R20–R24）：
    /// RECOG（单页框选/批量/导出/数字校验/油品词典/离线复核）
    /// 与 BOOKMARK（矢量直提/乱码检测/人工修改/批量填管线号/写回大纲）的业务验证。
    /// 业务语义由 AppCore.RecognitionSession / BookmarkSession / mock 后端承载，本段只做断言与报工。
    /// </summary>
    public static class RecogBookmarkSelftest
    {
        /// <summary>
        /// Name of the case folder under the workspace's cases directory. It is used only when
        /// TALROLOR_CASE_DIR is unset or names a directory that does not exist.
        /// </summary>
        const string CaseId = "20261122-前端原生全量重写";
        /// <summary>
        /// Sink that Run sets. Every report line reaches it through L, so calling a section before
        /// Run would invoke a null delegate.
        /// </summary>
        static Action<string> line;
        /// <summary>
        /// Running count of failed checks across all sections, reset by Run. Sections compare it
        /// with their entry snapshot to choose their own PASS or FAIL line, and Run returns true
        /// only when it is still zero.
        /// </summary>
        static int fails;
        static string wsRoot, caseDir, tmpDir;
        /// <summary>
        /// Loaded once per Run and shared by every RecognitionSession created here and by Acr. Its
        /// path and hash are only printed in R23.
        /// </summary>
        static Dictionary<string, object> petroDict;
        static string petroPath, petroSha;

        static void L(string s) { line(s); }
        /// <summary>
        /// The single assertion point: a false condition prints [FAIL] and increments fails, and
        /// every section verdict and the result of Run are computed from that counter.
        /// </summary>
        static void Ok(bool cond, string what) { L((cond ? "  [OK] " : "  [FAIL] ") + what); if (!cond) fails++; }

        /// <summary>自测段入口；返回 false 视为自测失败。</summary>
        public static bool Run(Action<string> lineSink, string tmp, string ws)
        {
            // Resets all shared state so that a second Run in the same process starts from zero
            // failures. caseDir is cleared before it is resolved again, so a stale folder from an
            // earlier run cannot be reused.
            line = lineSink; fails = 0; wsRoot = ws; tmpDir = tmp;
            caseDir = null;
            if (!string.IsNullOrEmpty(wsRoot))
            {
                // The environment variable wins only when it names an existing directory.
                // Otherwise the fixed case folder under the workspace is tried, and if that is
                // missing too, caseDir stays null and the segment aborts below.
                string env = Environment.GetEnvironmentVariable("TALROLOR_CASE_DIR");
                caseDir = (!string.IsNullOrEmpty(env) && Directory.Exists(env)) ? env
                    : Path.Combine(wsRoot, ".tang", "cases", CaseId);
                if (!Directory.Exists(caseDir)) caseDir = null;
            }
            L("[6] RECOG+BOOKMARK（R20–R24）");
            // All three locations are required, because sections build fixture, verify and copy
            // paths from them. A missing one fails the whole segment with a single counted failure
            // instead of letting every section throw.
            if (string.IsNullOrEmpty(wsRoot) || caseDir == null || string.IsNullOrEmpty(tmpDir))
            {
                L("  [FAIL] 工作区根/案卷目录/临时目录定位失败（ws=" + (wsRoot ?? "?") + " case=" + (caseDir ?? "?") + " tmp=" + (tmpDir ?? "?") + "）");
                fails++;
                L("  RECOG+BOOKMARK FAIL（定位失败）");
                return false;
            }
            // Loaded before any section runs, so R20–R23 and the GUI smoke test correct cells
            // against the same dictionary instance.
            petroDict = OcrDict.Load(wsRoot, out petroPath, out petroSha);

            // Sections run in this fixed order but build their own sessions, and Guard stops a
            // throwing section from skipping the rest. R22 and R24 create VerifyDir before writing
            // there.
            Guard("R20", R20SinglePageSplit);
            Guard("R21", R21BatchOcr);
            Guard("R22", R22XlsxExport);
            Guard("R23", R23OcrFixDict);
            Guard("R24", R24Bookmark);
            Guard("F3b", F3bBookmarkVisual);
            Guard("R7", R7TorvoFenTests);
            Guard("R4", R4BaselineHash);
            Guard("GUI 冒烟", GuiSmoke);
            L(fails == 0 ? "  RECOG+BOOKMARK PASS" : "  RECOG+BOOKMARK FAIL：" + fails + " 项");
            return fails == 0;
        }

        /// <summary>
        /// Runs one section. An uncaught exception is logged with its full text and counted as
        /// exactly one failure, in addition to any failures the section recorded before it threw.
        /// </summary>
        static void Guard(string name, Action body)
        {
            int b = fails;
            try { body(); }
            catch (Exception ex) { L("  [FAIL] " + name + " 段异常: " + ex); fails++; }
        }

        // ================= R20 单页框选分列 =================

        static string MatDir { get { return Path.Combine(caseDir, "素材", "波3"); } }
        /// <summary>
        /// Output folder for exported workbooks, outline copies, items JSON and the child-process
        /// log. The sections that write there create it on demand.
        /// </summary>
        static string VerifyDir { get { return Path.Combine(caseDir, "_verify", "波3"); } }

        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so that large expected-result or items files
        /// deserialize without hitting the serializer's default length limit.
        /// </summary>
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Returns a mock OCR client preloaded with the default fixture rows, so every page it
        /// recognizes yields the same table. The caller owns disposal, which most callers do
        /// through using blocks.
        /// </summary>
        static MatOcrMockClient FixtureOcr()
        {
            MatOcrMockClient c = new MatOcrMockClient();
            c.SetFixtureRows(MockMatOcr.DefaultFixtureRows);
            return c;
        }

        static void R20SinglePageSplit()
        {
            // Snapshot of the failure count; the PASS or FAIL line at the end depends only on
            // failures added after this point.
            int b = fails;
            L("  R20 单页框选分列（fixture 裁剪图 → mock matocr → 表格分列/纠错 → 与 fixture JSON 逐项一致）");
            // The fixture must exist and start with the four-byte PNG signature. A read error
            // leaves sig as zeros, so a broken file fails the check instead of throwing out of the
            // section.
            string png = Path.Combine(MatDir, "识别fixture裁剪图.png");
            bool pngOk = File.Exists(png);
            if (pngOk)
            {
                byte[] sig = new byte[4];
                try { using (var fs = File.OpenRead(png)) fs.Read(sig, 0, 4); }
                catch { }
                pngOk = sig[0] == 0x89 && sig[1] == 0x50 && sig[2] == 0x4E && sig[3] == 0x47;
            }
            Ok(pngOk, "fixture 裁剪图在位且 PNG 魔数正确: " + png);

            string jpath = Path.Combine(MatDir, "识别fixture-期望.json");
            Ok(File.Exists(jpath), "fixture 期望 JSON 在位: " + jpath);
            // Without the expected JSON there is nothing to compare against, so the section stops
            // here. It reports FAIL because the preceding Ok has already counted the missing file.
            if (!File.Exists(jpath)) { L("  R20 " + (fails == b ? "PASS" : "FAIL")); return; }
            Dictionary<string, object> exp = json.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(jpath, Encoding.UTF8));
            // JavaScriptSerializer returns JSON arrays as untyped collections. Each header cell
            // and row cell is converted to a string so that SequenceEqual compares text rather
            // than boxed objects.
            string[] expHeader = (exp["header"] as System.Collections.IEnumerable).Cast<object>().Select(x => Convert.ToString(x)).ToArray();
            List<string[]> expRows = (exp["rows"] as System.Collections.IEnumerable).Cast<object>()
                .Select(r => (r as System.Collections.IEnumerable).Cast<object>().Select(c => Convert.ToString(c)).ToArray()).ToList();

            using (MatOcrMockClient ocr = FixtureOcr())
            {
                RecognitionSession sess = new RecognitionSession(ocr, petroDict);
                // Recognizes page 1 of the fixture image with the last two arguments null. The
                // fixture client returns the default rows, and the session splits and corrects
                // them into a typed table.
                PageOcrResult pr = sess.RecognizePage(png, 1, null, null);
                Ok(pr.Ok, "mock matocr REQ 成功（后端=" + ocr.Backend + "）");
                if (pr.Ok && pr.Table != null)
                {
                    bool headerEq = pr.Table.Header.Length == expHeader.Length
                        && pr.Table.Header.SequenceEqual(expHeader);
                    Ok(headerEq, "分列表头逐项一致（实测 [" + string.Join("|", pr.Table.Header) + "]）");
                    // A row-count mismatch skips the loop entirely. Otherwise rows are compared in
                    // order, and the first differing row is logged in both forms before the loop
                    // stops.
                    bool rowsEq = pr.Table.Rows.Count == expRows.Count;
                    for (int i = 0; rowsEq && i < expRows.Count; i++)
                    {
                        string[] g = pr.Table.Rows[i], e = expRows[i];
                        if (g.Length != e.Length || !g.SequenceEqual(e))
                        {
                            rowsEq = false;
                            L("  [记录] 行 " + (i + 1) + " 不一致：实测 [" + string.Join("|", g) + "] 期望 [" + string.Join("|", e) + "]");
                            break;
                        }
                    }
                    // The expected JSON holds the corrected values. The message lists the
                    // misreadings that the session's correction step must fix for the rows to
                    // match.
                    Ok(rowsEq, "分列结果 " + pr.Table.Rows.Count + " 行与 fixture JSON 逐项一致（3l6L→316L、S304O8→S30408、GB/T8l63→GB/T8163、法蓝→法兰、弯斗→弯头、三適→三通、2O#→20#）");
                    // The column kinds decide which dictionary terms apply to each column, so this
                    // fixed order of five kinds is part of the expected result.
                    Ok(pr.Table.Kinds.SequenceEqual(new[] { "no", "desc", "size", "material", "qty" }),
                        "列类型分类=no/desc/size/material/qty");
                }
                // The same image and page are recognized a second time, and the session is
                // expected to flag a cache hit. A change to how results are cached per image and
                // page would break this check.
                PageOcrResult pr2 = sess.RecognizePage(png, 1, null, null);
                Ok(pr2.CacheHit, "第二次同页识别缓存命中标志=true");
            }
            L("  R20 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ================= R21 批量识别 =================

        static void R21BatchOcr()
        {
            // Snapshot of the failure count for this section's verdict.
            int b = fails;
            L("  R21 批量识别（mockcore 下 3000 页虚拟任务：并发=设定值/进度单调/10% 失败对账/二次生成补回/缓存命中）");
            string png = Path.Combine(MatDir, "识别fixture裁剪图.png");
            using (MatOcrMockClient ocr = FixtureOcr())
            {
                RecognitionSession sess = new RecognitionSession(ocr, petroDict);
                // Pages 1–3000 with concurrency 4. The last argument marks every page divisible by
                // 10 as a failure: 10, 20, …, 3000, which is 300 pages, leaving 2700 that should
                // succeed.
                List<int> pages = Enumerable.Range(1, 3000).ToList();
                List<int> progressSeq = new List<int>();
                Stopwatch sw = Stopwatch.StartNew();
                // The progress callback records only the current count. The check below requires
                // those values never to decrease and to end at exactly 3000, whatever order the
                // concurrent workers finish in.
                BatchReport rep = sess.BatchRun(png, pages, null, null, 4,
                    (cur, total) => progressSeq.Add(cur), System.Threading.CancellationToken.None,
                    p => p % 10 == 0);
                sw.Stop();
                // The peak must equal the configured 4 exactly, so the batch has to actually reach
                // the limit, not merely stay under it.
                Ok(rep.PeakConcurrency == 4, "并发峰值=" + rep.PeakConcurrency + "（设定值 4）");
                bool mono = true;
                for (int i = 1; i < progressSeq.Count; i++) if (progressSeq[i] < progressSeq[i - 1]) { mono = false; break; }
                Ok(mono && progressSeq.Count > 0 && progressSeq[progressSeq.Count - 1] == 3000,
                    "进度回调单调不减且终值=3000（回调 " + progressSeq.Count + " 次，序列抽查 " + string.Join(",", progressSeq.Take(6)) + "…" + progressSeq[progressSeq.Count - 1] + "）");
                Ok(rep.Failed == 300, "注入 10% 失败 → 失败数=" + rep.Failed + "（期望 300）");
                // Requires exactly 300 entries, each a multiple of 10 and none repeated, so a page
                // reported twice or a page missing from the reconciliation list fails here.
                bool failListOk = rep.FailedPages.Count == 300
                    && rep.FailedPages.All(p => p % 10 == 0)
                    && rep.FailedPages.Distinct().Count() == 300;
                Ok(failListOk, "对账报告列出全部失败页码（数量=" + rep.FailedPages.Count + "，全部为 10 的倍数，无重复）");
                Ok(rep.Done == 2700, "成功页=" + rep.Done + "（期望 2700）");

                // The failed pages are passed as a new list and no failure predicate is given, so
                // all 300 are expected to succeed on the second pass.
                BatchReport rep2 = sess.RegenerateFailed(png, new List<int>(rep.FailedPages), null, null, 4, null);
                Ok(rep2.Total == 300 && rep2.Done == 300 && rep2.Failed == 0,
                    "二次生成补回：失败页全部重跑，补回 " + rep2.Done + "/" + rep2.Total + "（失败 0）");

                // Pages 1–30 were either recognized in the first batch or recovered by the
                // regeneration (10, 20 and 30). All 30 are therefore expected to come from the
                // cache, both as a batch count and as per-page flags.
                List<int> sub = Enumerable.Range(1, 30).ToList();
                BatchReport rep3 = sess.BatchRun(png, sub, null, null, 4, null, System.Threading.CancellationToken.None, null);
                Ok(rep3.Done == 30 && rep3.CacheHits == 30, "补回后重跑 1–30 页：缓存命中 30/30（标志正确）");
                Ok(rep3.Results.All(x => x.Ok && x.CacheHit), "逐页 CacheHit 标志全部=true");
                // The wall-clock time is only logged, never asserted.
                L("  （记录）3000 页批量墙钟=" + sw.ElapsedMilliseconds + "ms（mock 后端，含失败注入）");
                if (fails == b) L("  BATCH-OCR PASS");
            }
            L("  R21 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ================= R22 xlsx 导出 =================

        static void R22XlsxExport()
        {
            // Snapshot of the failure count for this section's verdict.
            int b = fails;
            L("  R22 xlsx 导出（批量固定列序 页码|管线号|序号|描述|尺寸|代码|数量|校验状态 → XlsxSimple 读回 + openpyxl 读回）");
            string png = Path.Combine(MatDir, "识别fixture裁剪图.png");
            using (MatOcrMockClient ocr = FixtureOcr())
            {
                RecognitionSession sess = new RecognitionSession(ocr, petroDict);
                List<PageOcrResult> results = new List<PageOcrResult>();
                // All three pages come from the same fixture image, so each page produces the same
                // table and the expected rows differ only in the page number and line number.
                foreach (int p in new[] { 1, 2, 3 }) results.Add(sess.RecognizePage(png, p, null, null));
                // Page-to-line-number map that supplies the second column of each exported row.
                Dictionary<int, string> lines = new Dictionary<int, string> { { 1, "PL-201" }, { 2, "PL-202" }, { 3, "PL-203" } };

                // 原样导出：每页 4 行（表头 + 3 数据行）。
                List<string[]> raw = RecogExport.BuildBatchAoaRaw(results, lines);
                // 13 rows = 1 export header + 3 pages × 4 rows, where each page contributes its
                // own table header row and three data rows.
                Ok(raw.Count == 13, "原样导出：每页 4 行原文 × 3 页 + 表头 1（实测 " + raw.Count + "）");
                Ok(raw[0].Length >= 3 && raw[0][0] == "页码" && raw[0][1] == "管线号" && raw[0][2] == "列1",
                    "表头=页码|管线号|列1..列N（实测 [" + string.Join("|", raw[0]) + "]）");

                // The expected cells are the uncorrected OCR strings, so this checks that the raw
                // export copies the original text rather than the corrected values checked in R20.
                List<string[]> dataRows = new List<string[]>();
                for (int p = 1; p <= 3; p++)
                {
                    string lineNo = "PL-20" + p;
                    dataRows.Add(new[] { p.ToString(), lineNo, "序号", "描述", "尺寸", "材质", "数量" });
                    dataRows.Add(new[] { p.ToString(), lineNo, "1", "法蓝", "DN80", "3l6L", "2" });
                    dataRows.Add(new[] { p.ToString(), lineNo, "2", "弯斗", "DN150", "S304O8", "3" });
                    dataRows.Add(new[] { p.ToString(), lineNo, "3", "三適", "GB/T8l63", "2O#", "4" });
                }
                bool dictCols = true;
                // Only the first seven columns are compared, with raw offset by one to skip the
                // export header. A raw row shorter than seven cells would throw, and Guard would
                // count that as a failure.
                for (int i = 0; i < dataRows.Count; i++)
                    for (int c = 0; c < 7; c++)
                        if (raw[i + 1][c] != dataRows[i][c]) dictCols = false;
                Ok(dictCols, "词典化行列与固定列序一致（页码/管线号/范本列序）");

                Directory.CreateDirectory(VerifyDir);
                string path = Path.Combine(VerifyDir, "识别导出-批量.xlsx");
                Dictionary<string, object> exp = RecogExport.ExportXlsx(path, raw, "批量识别");
                Ok(T(exp, "ok"), "导出成功: " + path);

                // Reads the file back through XlsxSimple. It checks the row count and the first
                // three header cells, then the same seven columns of every data row; a mismatch
                // ends the inner loop, and readBack=false stops the outer one.
                var rd = XlsxSimple.Read(path);
                bool readBack = rd.Count == raw.Count
                    && rd[0].Length >= 3 && rd[0].Take(3).SequenceEqual(raw[0].Take(3));
                for (int i = 0; readBack && i < dataRows.Count; i++)
                    for (int c = 0; c < 7; c++)
                        if (rd[i + 1][c] != dataRows[i][c]) { readBack = false; break; }
                Ok(readBack, "XlsxSimple 读回行列与原样一致（行 " + rd.Count + " 行）");

                // openpyxl 读回（独立于 .NET 侧）。
                string py = Path.Combine(wsRoot, "weld-project", "bin", "python", "python.exe");
                // A missing interpreter is counted as a failure, so an environment without the
                // bundled Python cannot pass this section.
                if (!File.Exists(py)) { Ok(false, "python 不存在，跳过 openpyxl 读回: " + py); }
                else
                {
                    // Backslashes are replaced with forward slashes before the path is passed on
                    // the Python command line as sys.argv[1].
                    string fwd = path.Replace("\\", "/");
                    // Prints max_row and max_column, then the first four rows with cells joined by
                    // '~' and rows joined by '|'. The expected "13 7" is 13 rows and 7 columns:
                    // page, line number and five OCR columns.
                    string code = "import sys, openpyxl; wb=openpyxl.load_workbook(sys.argv[1]); ws=wb.active; "
                        + "print(ws.max_row, ws.max_column); "
                        + "print('|'.join('~'.join(str(c.value) for c in row) for row in [ws[1],ws[2],ws[3],ws[4]]))";
                    // RunPython returns marker strings on timeout, nonzero exit or exception. None
                    // of them contains the expected text, so any such outcome fails the check
                    // below.
                    string outp = RunPython(py, "-c \"" + code + "\" \"" + fwd + "\"");
                    bool opOk = outp.Contains("13 7") && outp.Contains("页码~管线号~列1~列2~列3~列4~列5")
                        && outp.Contains("1~PL-201~序号~描述~尺寸~材质~数量")
                        && outp.Contains("1~PL-201~1~法蓝~DN80~3l6L~2")
                        && outp.Contains("1~PL-201~2~弯斗~DN150~S304O8~3");
                    Ok(opOk, "openpyxl 读回 max_row/max_column=13 7、原样行值相等（输出: " + Trunc(outp, 300) + "）");
                }
            }
            L("  R22 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ================= R23 OcrFix/词典 =================

        static void R23OcrFixDict()
        {
            // Snapshot of the failure count for this section's verdict.
            int b = fails;
            L("  R23 数字校验/油品词典/离线复核（与 TorvoFen.Tests 内 OcrFix/OcrMapping 对拍用例同输入同期望）");
            // Minimal dictionary with one enabled term, two protected entries and no categories.
            // It drives the built-in fix cases X1–X5 and the protection cases Z1–Z3 independently
            // of the loaded petroleum dictionary.
            Dictionary<string, object> fxT = new Dictionary<string, object>
            {
                { "terms", new List<Dictionary<string, object>>
                    { new Dictionary<string, object> { { "wrong", "3l6L" }, { "right", "316L" }, { "enabled", true } } } },
                { "protected", new List<string> { "ABCD1234", "WXYZ5678" } },
                { "categories", new Dictionary<string, object>() }
            };
            // X1–X5 内置字符修正。
            Ok(Acp("3l6L", "material", fxT) == "316L", "X1 内置先修 3l6L→316L（实测 " + Acp("3l6L", "material", fxT) + "）");
            Ok(Acp("SMLS,20,GB/T8163,Sch40", "desc", fxT) == "SMLS,20,GB/T8163,Sch40", "X2 正确串不动");
            Ok(Acp("GB/T8l63", "desc", fxT) == "GB/T8163", "X3 内置形近 GB/T8l63→GB/T8163（实测 " + Acp("GB/T8l63", "desc", fxT) + "）");
            Ok(Acp("S304O8", "material", fxT) == "S30408", "X5 S304O8→S30408 拆合（实测 " + Acp("S304O8", "material", fxT) + "）");
            // Z1–Z3 保护名单（词典 protected，FUZZY 1）。
            Ok(Acp("ABCD1235", "desc", fxT) == "ABCD1234" && Acq("ABCD1235", "desc", fxT) == 1, "Z1 白名单 FUZZY 距离1");
            Ok(Acq("ABCD1234", "desc", fxT) == 0, "Z2 白名单精确不动（hits=0）");
            Ok(Acp("ABCD9999", "desc", fxT) == "ABCD9999", "Z3 距离>1 不换");

            // D1/D2 油品词典命中（petro-dict.default.json，只读加载）。
            Ok(petroPath != null && petroDict != null, "petro-dict.default.json 只读加载: " + petroPath + "（SHA256 前16=" + petroSha + "）");
            if (petroDict != null)
            {
                // Terms are counted by enumerating whatever collection the "terms" key holds. A
                // missing key or a non-enumerable value leaves the count at 0 and fails the check
                // for more than 50 terms.
                int termCount = 0;
                var terms = petroDict.ContainsKey("terms") ? petroDict["terms"] as System.Collections.IEnumerable : null;
                if (terms != null) foreach (object o in terms) termCount++;
                Ok(termCount > 50, "词典 terms 数量=" + termCount + "（>50）");
                Ok(Acr("法蓝", "desc") == "法兰", "词典命中 法蓝→法兰（实测 " + Acr("法蓝", "desc") + "）");
                Ok(Acr("弯斗", "desc") == "弯头", "词典命中 弯斗→弯头");
                Ok(Acr("三適", "desc") == "三通", "词典命中 三適→三通");
                Ok(Acr("2O#", "material") == "20#", "词典命中 2O#→20#（O↔0）");
                // 保护名单：DN150 不改。
                Ok(Acr("DN150", "size") == "DN150", "保护名单 DN150 不被误改（protected）");
                // This dictionary has a term that would rewrite DN150, while DN150 is also
                // protected. The expected result is that protection wins: zero hits and unchanged
                // text.
                Dictionary<string, object> dictD = new Dictionary<string, object>
                {
                    { "terms", new List<Dictionary<string, object>>
                        { new Dictionary<string, object> { { "wrong", "DN150" }, { "right", "DN160" }, { "enabled", true } } } },
                    { "protected", new List<string> { "DN150" } },
                    { "categories", new Dictionary<string, object>() }
                };
                var dpa = OcrFix.ApplyDict("DN150", dictD, "size");
                Ok(Convert.ToInt32(dpa["hits"]) == 0 && Convert.ToString(dpa["text"]) == "DN150",
                    "保护名单：terms 命中被 protected 包住 → hits=0 文本不变");

                // kinds 过滤：词条只对所列列类型生效。
                Dictionary<string, object> dictK = new Dictionary<string, object>
                {
                    { "terms", new List<Dictionary<string, object>>
                        { new Dictionary<string, object> { { "wrong", "Sch" }, { "right", "SCH" }, { "enabled", true },
                            { "kinds", new List<string> { "size" } } } } },
                    { "protected", new List<string>() },
                    { "categories", new Dictionary<string, object>() }
                };
                // The same input goes through a term restricted to the size kind. It must fire for
                // "size" (one hit, SCH-40) and must not fire for "desc" (zero hits, text
                // unchanged).
                var ka1 = OcrFix.ApplyDict("Sch-40", dictK, "size");
                var ka2 = OcrFix.ApplyDict("Sch-40", dictK, "desc");
                Ok(Convert.ToString(ka1["text"]) == "SCH-40" && Convert.ToInt32(ka1["hits"]) == 1,
                    "kinds 过滤：size 命中 Sch→SCH");
                Ok(Convert.ToString(ka2["text"]) == "Sch-40" && Convert.ToInt32(ka2["hits"]) == 0,
                    "kinds 过滤：desc 不命中");
            }

            // 表格映射字段对（OcrMapping，序号/管线号/规格/材质/壁厚/备注）。
            string[] header = { "序号", "管线号", "规格", "材质", "壁厚", "备注" };
            List<string[]> rows = new List<string[]> { new[] { "1", "P-201", "DN50", "316L", "6mm", "补口" } };
            // Maps the single row through the default column map. Each Chinese header name must
            // land in the matching Weld field, and the serial-number column is not checked.
            List<Weld> welds = OcrMapping.RowsToWeldSpecs(rows, header, OcrMapping.DefaultColMap);
            Ok(welds.Count == 1 && welds[0].LineNumber == "P-201" && welds[0].Spec == "DN50"
                && welds[0].Material == "316L" && welds[0].Thickness == "6mm" && welds[0].Remark == "补口",
                "OcrMapping.RowsToWeldSpecs：管线号/规格/材质/壁厚/备注 映射一致（P-201/DN50/316L/6mm/补口）");

            // 离线复核：每行产出复核摘要。
            using (MatOcrMockClient ocr = FixtureOcr())
            {
                // Recognizing the fixture page must yield one non-empty review summary per data
                // row, three in all. Checks[0] is only read when recognition succeeded.
                RecognitionSession sess = new RecognitionSession(ocr, petroDict);
                PageOcrResult pr = sess.RecognizePage(Path.Combine(MatDir, "识别fixture裁剪图.png"), 1, null, null);
                Ok(pr.Ok && pr.Table.Checks.Count == 3 && pr.Table.Checks.All(c => c.Length > 0),
                    "离线复核：3 行各产出复核摘要（材质缺前缀警告等，实测首行: " + Trunc(pr.Ok ? pr.Table.Checks[0] : "", 60) + "）");
            }

            // 物理词库只读加载（pipe_ocr_full_dict.txt）。
            string lexPath, lexSha;
            // Loads the pipe OCR lexicon read-only. Both a resolved path and more than 100 entries
            // are required.
            List<string> lex = OcrDict.LoadLexicon(wsRoot, out lexPath, out lexSha);
            Ok(lexPath != null && lex.Count > 100, "pipe_ocr_full_dict.txt 只读加载: " + lexPath + "（" + lex.Count + " 词，SHA256 前16=" + lexSha + "）");

            // ---------- GLM 未连接 → 明确「断网」文本，不崩溃 ----------
            var glm = new GllmClient { Server = "http://127.0.0.1:9", Token = "", ForceProxy = true };
            // The client targets an unreachable local server with an empty token and forced proxy.
            // Probing it must report offline, without throwing or hanging.
            Ok(!glm.IsOnline, "GLM 探测：不可达服务器 IsOnline=false（不抛不挂）");
            // Both an ordinary payload and an empty image must return ok=false, offline=true and
            // the fixed offline text, instead of throwing.
            var gr1 = glm.RecognizeImage("base64-test", null);
            Ok(!T(gr1, "ok") && T(gr1, "offline") && Convert.ToString(gr1["text"]) == "断网",
                "GLM 断网/无令牌：离线明确返回「断网」不崩溃（ok=false、offline=true、text=断网）");
            var gr2 = glm.RecognizeImage("", null);
            Ok(!T(gr2, "ok") && T(gr2, "offline") && Convert.ToString(gr2["text"]) == "断网",
                "GLM 空图：离线返回「断网」不崩溃（缺少图片数据路径）");
            // https 回环拒连 → 明确「断网」。
            var glm2 = new GllmClient { Server = "https://127.0.0.1:9", Token = "tk.selftest", TimeoutMs = 4000, ForceProxy = true };
            // Even with a token and a 4000 ms timeout, a refused HTTPS connection must collapse to
            // the same offline text.
            var gr3 = glm2.RecognizeImage("YWJj", null);
            Ok(!T(gr3, "ok") && T(gr3, "offline") && Convert.ToString(gr3["text"]) == "断网",
                "GLM 真断网（拒连）→ 只返回「断网」（text=" + Convert.ToString(gr3["text"]) + "）");
            // 响应解析（不依赖网络）：tables 平铺 → rows。
            var parsed = GllmClient.ParseResponse(new Dictionary<string, object>
            {
                { "ok", true },
                { "tables", new List<object>
                    { new List<object>
                        { new List<object> { "序号", "规格", "数量" },
                          new List<object> { "1", "DN50", "3" },
                          new List<object> { "2", "DN80", "6" } } } },
                { "usage", new Dictionary<string, object> { { "total_tokens", 148 } } }
            });
            var gpRows = parsed.ContainsKey("rows") ? parsed["rows"] as List<string[]> : null;
            Ok(T(parsed, "ok") && T(parsed, "online") && gpRows != null && gpRows.Count == 3
                && gpRows[1][1] == "DN50" && gpRows[2][2] == "6" && Convert.ToInt32(parsed["tokens"]) == 148,
                "GLM 响应解析：tables 平铺 rows=3 行（表头+2 数据行）、列值 DN50/6 正确、tokens=148");

            L("  R23 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ================= R24 书签 =================

        static void R24Bookmark()
        {
            // Snapshot of the failure count for this section's verdict.
            int b = fails;
            L("  R24 书签（矢量直提/乱码检测/人工修改/批量填管线号/写回大纲）");
            KernelTool tool = KernelTool.Locate(wsRoot);
            // Tool availability is asserted, but the section continues either way, so later calls
            // receive whatever Locate returned.
            Ok(tool != null && tool.Available, "pdftools.exe 定位: " + (tool != null ? tool.ExePath : "?"));
            string pdf019 = Path.Combine(caseDir, "素材", "019.pdf");
            Ok(File.Exists(pdf019), "019 素材在位: " + pdf019);

            // B1 矢量直提：019 真跑（8 页）。
            using (MatOcrMockClient ocr = FixtureOcr())
            {
                // The engine fallback uses the fixture OCR client, and the page count of 8 is
                // passed in explicitly.
                BookmarkSession bs = new BookmarkSession { Fallback = new EngineBookmarkFallback(ocr) };
                bs.ExtractVector(tool, pdf019, 8, null);
                Ok(bs.Statuses.Count == 8, "019 提取页数=8（实测 " + bs.Statuses.Count + "）");
                // No page of this PDF yields vector words. How many pages still got a label and
                // how many were routed to OCR is only logged, not asserted.
                Ok(bs.Statuses.All(x => x.WordCount == 0), "019 矢量直提 0/8 页命中（与 20261017 案卷 A0-3 基线「直提命中 0/8」一致）");
                L("  [info] 019 采用个数=" + bs.Statuses.Count(x => !string.IsNullOrEmpty(x.Label))
                    + "，走兜底(NeedsOcr)=" + bs.Statuses.Count(x => x.NeedsOcr));
            }

            // 乱码检测。
            Ok(!BookmarkCore.GarbleDetect("ABC正常焊口"), "乱码检测：正常中英混合不触发");
            Ok(!BookmarkCore.GarbleDetect("PL-201 管道平面图"), "乱码检测：正常页签名不触发");
            Ok(!BookmarkCore.GarbleDetect(""), "乱码检测：空串不触发");
            Ok(BookmarkCore.GarbleDetect("��"), "乱码检测用例触发：U+FFFD 替换符");
            Ok(BookmarkCore.GarbleDetect("¤¥§¤¥§"), "乱码检测用例触发：符号垃圾（常见字符占比<50%）");
            Ok(BookmarkCore.GarbleDetect("㑥"), "乱码检测用例触发：CJK 罕见汉字");
            Ok(BookmarkCore.GarbleDetect("abc\u0002def"), "乱码检测用例触发：C0 控制符");

            // B3 人工修改 + B4 批量填管线号（合成矢量 PDF fixture）。
            string fixPdf = Path.Combine(MatDir, "书签矢量fixture.pdf");
            Ok(File.Exists(fixPdf), "合成矢量 fixture PDF 在位: " + fixPdf);
            if (File.Exists(fixPdf))
            {
                // No fallback is set here, so the two-page synthetic PDF must produce both labels
                // purely from vector text, with the source reported as "vector" and no garble
                // flag.
                BookmarkSession bs2 = new BookmarkSession();
                bs2.ExtractVector(tool, fixPdf, 2, null);
                Ok(bs2.Statuses.Count == 2 && bs2.Statuses.All(x => x.Source == "vector" && !x.Garble), "正向：2 页全部矢量直提命中（来源=vector、乱码未触发）");
                Ok(bs2.Labels.ContainsKey(1) && bs2.Labels[1] == "PL-201 PIPE PLAN" && bs2.Labels.ContainsKey(2) && bs2.Labels[2] == "EQUIPMENT LAYOUT",
                    "正向：页签名提取结果=期望（第1页『" + (bs2.Labels.ContainsKey(1) ? bs2.Labels[1] : "?") + "』/ 第2页『" + (bs2.Labels.ContainsKey(2) ? bs2.Labels[2] : "?") + "』）");

                // A manual edit overwrites the extracted label for page 1.
                bs2.ModifyLabel(1, "PL-201 修改后");
                Ok(bs2.Labels[1] == "PL-201 修改后", "人工修改：第 1 页页签名改后=『PL-201 修改后』");

                // Three pages with four welds: two on page 1 and one each on pages 2 and 3. w1 and
                // w2 are pre-set to "OLD" to check overwrite and keep behaviour.
                AnnotationSession ann = new AnnotationSession { PageCount = 3 };
                var w1 = ann.AddWeld(1, 10, 10, 30, 30);
                var w1b = ann.AddWeld(1, 40, 40, 60, 60);
                var w2 = ann.AddWeld(2, 10, 10, 30, 30);
                var w3 = ann.AddWeld(3, 10, 10, 30, 30);
                w1.LineNumber = "OLD"; w2.LineNumber = "OLD";
                // Labels exist only for pages 1 and 3. The fill must return 3 (two welds on page 1
                // plus one on page 3), overwrite "OLD" on page 1, and leave the page-2 weld
                // unchanged.
                Dictionary<int, string> labels = new Dictionary<int, string> { { 1, "PL-201" }, { 3, "PL-303" } };
                BookmarkSession bs3 = new BookmarkSession();
                foreach (KeyValuePair<int, string> kv in labels) bs3.ModifyLabel(kv.Key, kv.Value);
                int filled = bs3.FillLineNumbers(ann);
                Ok(filled == 3 && w1.LineNumber == "PL-201" && w1b.LineNumber == "PL-201"
                    && w2.LineNumber == "OLD" && w3.LineNumber == "PL-303",
                    "批量填管线号：1 页 2 焊口→PL-201（覆盖已有 OLD）、2 页无页签名保持原值、3 页→PL-303（填 " + filled + " 个）");
                // Filling line numbers must not move the bubble from the 30,30 position the weld
                // was created with, and the weld must keep a non-empty unique code.
                Ok(w1.BubbleX == 30 && w1.BubbleY == 30 && w1.UniqueCode.Length > 0, "其它字段不动（气泡坐标/编号未变）");
            }

            // B5 写回大纲（019 副本：先清空旧大纲再写回，回读比对）。
            Directory.CreateDirectory(VerifyDir);
            // The source PDF is copied over any earlier copy, so each run clears and writes the
            // outline on a fresh file and the fixture itself is never changed.
            string copy = Path.Combine(VerifyDir, "019-大纲写回.pdf");
            // All later steps work on the copy, so a failed copy ends the section immediately with
            // its verdict.
            try { File.Copy(pdf019, copy, true); }
            catch (Exception ex) { Ok(false, "复制 019 失败: " + ex.Message); L("  R24 " + (fails == b ? "PASS" : "FAIL")); return; }

            // The number of outline entries already in the copy is only logged. The clear step
            // must then leave zero entries when the outline is read back.
            var oldOutline = BookmarkSession.ReadOutline(tool, copy);
            L("  [记录] 素材 019 自带旧大纲 " + oldOutline.Count + " 条（老案卷 B 组注入产物）→ 先 --clear 再写回");
            var clearRes = tool.OutlineClear(copy);
            var cleared = BookmarkSession.ReadOutline(tool, copy);
            Ok(T(clearRes, "ok") && cleared.Count == 0, "outline --clear 清空旧节点（clear 后大纲=" + cleared.Count + " 条）");

            // 标题拼编（SaveItemsJson）。
            BookmarkSession bsOut = new BookmarkSession();
            // Labels for pages 1, 3, 5 and 8 are saved as items JSON, which must report exactly 4
            // items.
            bsOut.ModifyLabel(1, "PL-201 管道平面图");
            bsOut.ModifyLabel(3, "设备布置图");
            bsOut.ModifyLabel(5, "管段轴测图-05");
            bsOut.ModifyLabel(8, "焊口总表");
            string itemsPath = Path.Combine(VerifyDir, "019-outline-items.json");
            var savedItems = bsOut.SaveItemsJson(itemsPath);
            Ok(T(savedItems, "ok") && Convert.ToInt32(savedItems["count"]) == 4, "items 生成 4 条: " + itemsPath);
            // The baseline items file lives in another case folder, and the comparison runs only
            // when it exists, so its absence is not a failure. Items are compared in order by page
            // and title.
            string baselineItemsPath = Path.Combine(wsRoot, ".tang", "cases", "20261017-书签对标与OCR", "素材", "b测试", "items-019.json");
            if (File.Exists(baselineItemsPath))
            {
                var mine = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(itemsPath, Encoding.UTF8));
                var theirs = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(baselineItemsPath, Encoding.UTF8));
                var mItems = (mine["items"] as System.Collections.IEnumerable).Cast<Dictionary<string, object>>().ToList();
                var tItems = (theirs["items"] as System.Collections.IEnumerable).Cast<Dictionary<string, object>>().ToList();
                bool same = mItems.Count == tItems.Count;
                for (int i = 0; same && i < mItems.Count; i++)
                    same = Convert.ToInt32(mItems[i]["page"]) == Convert.ToInt32(tItems[i]["page"])
                        && Convert.ToString(mItems[i]["title"]) == Convert.ToString(tItems[i]["title"]);
                Ok(same, "标题拼编与 2.0.4 案卷 b测试\\items-019.json 逐条一致（4 条）");
            }

            // items JSON → 写回大纲。
            var setRes = bsOut.WriteOutline(tool, copy, itemsPath, false);
            // The outline is written from the items file just saved, and the full result is
            // printed truncated to 160 characters.
            Ok(T(setRes, "ok"), "outline --set 写回 ok:true（" + Trunc(json.Serialize(setRes), 160) + "）");
            var outline = BookmarkSession.ReadOutline(tool, copy);
            // Each title read back is "第N页 " followed by the label, and the order must be pages 1,
            // 3, 5, 8. For example, the page-5 label becomes "第5页 管段轴测图-05".
            bool outlineOk = outline.Count == 4
                && Convert.ToInt32(outline[0]["page"]) == 1 && Convert.ToString(outline[0]["title"]) == "第1页 PL-201 管道平面图"
                && Convert.ToInt32(outline[1]["page"]) == 3 && Convert.ToString(outline[1]["title"]) == "第3页 设备布置图"
                && Convert.ToInt32(outline[2]["page"]) == 5 && Convert.ToString(outline[2]["title"]) == "第5页 管段轴测图-05"
                && Convert.ToInt32(outline[3]["page"]) == 8 && Convert.ToString(outline[3]["title"]) == "第8页 焊口总表";
            Ok(outlineOk, "写回后大纲读回 4 条：页码 1<3<5<8、标题与基线一致（大纲页数=" + outline.Count + "）");

            var annotsAfter = tool.Annots(copy);
            // After the write-back the copy must still report 8 pages and 139 annotations, so
            // writing the outline must leave existing annotations untouched.
            Ok(T(annotsAfter, "ok") && KernelTool.Int(annotsAfter, "pages", 0) == 8 && KernelTool.Int(annotsAfter, "annots", 0) == 139,
                "pdftools annots 不报错（ok:true）pages=8 annots=139 不变（产物 " + copy + "，" + new FileInfo(copy).Length + "B）");
            L("  R24 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ================= F3b 书签视觉 OCR 兜底 =================

        static void F3bBookmarkVisual()
        {
            // Snapshot of the failure count for this section's verdict.
            int b = fails;
            L("  F3b 书签视觉 OCR 兜底（乱码检测/矢量视觉探针/视觉图号行 + 乱码 PDF 真跑）");

            // 乱码判定（BookmarkCore.BmGarbled）。
            Ok(!BookmarkCore.BmGarbled("PL-201 管道平面图"), "乱码判定：≥2 连续中文 → 正常");
            Ok(!BookmarkCore.BmGarbled("2509-CC-65-002-EE42-P"), "乱码判定：纯图号 → 正常");
            Ok(!BookmarkCore.BmGarbled("ABC正常焊口"), "乱码判定：中英混合正常 → 正常");
            Ok(BookmarkCore.BmGarbled("\\LL}[[\\+ S]"), "乱码判定：含 \\ [ { 符号 → 乱码（2.0.4 王总实测样本形态）");
            Ok(BookmarkCore.BmGarbled("###"), "乱码判定：字母数字比 0 < 0.55 → 乱码");
            Ok(BookmarkCore.BmGarbled("   "), "乱码判定：空白剥离后为空 → 乱码");

            // 图号挑选（BookmarkVisual.RowsLabel）。
            Ok(BookmarkVisual.RowsLabel(Bm(new[] { new[] { "管道轴测图", "2509" }, new[] { "2509-CC-65-002-EE42-P" } })) == "2509-CC-65-002-EE42-P",
                "图号行：首个纯字母数字行命中 [2509-CC-65-002-EE42-P]（中文行跳过）");
            // When no row looks like a drawing number, the middle row is taken at index floor(3/2)
            // = 1 and its cells are joined with a space, giving "1 法兰".
            Ok(BookmarkVisual.RowsLabel(Bm(new[] { new[] { "序号", "描述" }, new[] { "1", "法兰" }, new[] { "2", "弯头" } })) == "1 法兰",
                "无图号行 → 中间行 c 拼接（3 行取中间第 2 行 [1 法兰]，2.0.4 floor(len/2) 口径）");
            // Both an empty list and null return an empty string instead of throwing.
            Ok(BookmarkVisual.RowsLabel(new List<Dictionary<string, object>>()) == "", "rows 空 → 空串（不抛）");
            Ok(BookmarkVisual.RowsLabel(null) == "", "rows null → 空串（不抛）");
            // 行内图号字段挑选。
            Ok(BookmarkVisual.RowsLabel(Bm(new[] { new[] { "65 2509-WW-80-003-CE41-N 0226006-250-2509-PD-430-WW003 0 3 0.75" } })) == "2509-WW-80-003-CE41-N",
                "行内图号字段挑选：整行 → 纯图号 [2509-WW-80-003-CE41-N]");
            Ok(BookmarkVisual.RowsLabel(Bm(new[] { new[] { "2509-CC-65-002-EE42-P" } })) == "2509-CC-65-002-EE42-P",
                "纯图号行原样（无多余字段不变化）");

            KernelTool tool = KernelTool.Locate(wsRoot);
            Ok(tool != null && tool.Available, "pdftools.exe 定位（探针矢量腿）: " + (tool != null ? tool.ExePath : "?"));
            string fixPdf = Path.Combine(MatDir, "书签矢量fixture.pdf");

            // 探针三态：矢量==视觉→vector / 矢量≠视觉→scan / 视觉无文字→auto（合成 fixture，mock 视觉引擎）。
            List<string> probeLog = new List<string>();
            // All three probes read page 1 of the synthetic PDF with a fixed page height of 842.
            // The first probe also writes its log lines into probeLog.
            using (MatOcrMockClient ocr = new MatOcrMockClient())
            {
                // Vision returns exactly the vector label of page 1, so the probe must choose
                // "vector". Differing text must give "scan", and a client with no rows must give
                // "auto".
                ocr.SetFixtureRows(new List<string[]> { new[] { "PL-201 PIPE PLAN" } });
                BookmarkProbe pv = new BookmarkProbe(tool, ocr, (p, pg) => 842, s => probeLog.Add(s));
                string vecMode = pv.ProbeMode(fixPdf, 1, null);
                Ok(vecMode == "vector", "探针：矢量『PL-201 PIPE PLAN』= 视觉同文本 → vector（实测 " + vecMode + "）");
                // The first log line must contain the template page and both texts, which shows
                // the probe reports through its own sink.
                Ok(probeLog.Count > 0 && probeLog[0].Contains("[bm] probe tpl=1 vec=[PL-201 PIPE PLAN] vis=[PL-201 PIPE PLAN]"),
                    "探针独立 log 留痕（自带接收器，不依赖调用方局部 log）: " + Trunc(probeLog.Count > 0 ? probeLog[0] : "", 100));

                MatOcrMockClient scanOcr = new MatOcrMockClient();
                scanOcr.SetFixtureRows(new List<string[]> { new[] { "SCAN-MODE-2509" } });
                BookmarkProbe pvScan = new BookmarkProbe(tool, scanOcr, (p, pg) => 842, null);
                Ok(pvScan.ProbeMode(fixPdf, 1, null) == "scan", "探针：矢量与视觉不一致 → scan");

                MatOcrMockClient emptyOcr = new MatOcrMockClient();
                BookmarkProbe pvAuto = new BookmarkProbe(tool, emptyOcr, (p, pg) => 842, null);
                Ok(pvAuto.ProbeMode(fixPdf, 1, null) == "auto", "探针：视觉无文字 → auto（逐页旧逻辑，零回归）");
            }

            // 兜底链 mock 真跑：auto 模式引擎兜底；有探针时判 scan 走视觉兜底。
            string pdf019 = Path.Combine(caseDir, "素材", "019.pdf");
            // Without a probe, 019 must go through the engine fallback: all 8 pages need OCR, none
            // are garbled, and every page carries the no-text notice.
            using (MatOcrMockClient visOcr = new MatOcrMockClient())
            {
                visOcr.SetFixtureRows(new List<string[]> { new[] { "2509-CC-65-002-EE42-P" } });
                BookmarkSession bsv = new BookmarkSession
                {
                    Fallback = new EngineBookmarkFallback(FixtureOcr()),
                    VisualFallback = new VisualOcrFallback(visOcr)
                };
                bsv.ExtractVector(tool, pdf019, 8, null);
                Ok(bsv.Statuses.Count == 8 && bsv.Statuses.All(x => x.NeedsOcr && !x.Garble),
                    "兜底链：019 矢量 0 命中 → 引擎兜底（8 页 Source=engine，过 NeedsOcr）");
                Ok(bsv.Statuses.All(x => x.NoText == "无文字"), "兜底链：auto 模式引擎正常但无文字 → 逐页提示「无文字」（2.0.4 talrolorBmNoText 口径）");
            }
            using (MatOcrMockClient visOcr = new MatOcrMockClient())
            {
                visOcr.SetFixtureRows(new List<string[]> { new[] { "2509-CC-65-002-EE42-P" } });
                // Here the probe reads the same vision client. 019 has no vector text, so the
                // comparison gives "scan", and every page must then be labelled from the visual
                // fallback's fixture row.
                BookmarkSession bsv = new BookmarkSession
                {
                    Fallback = new EngineBookmarkFallback(FixtureOcr()),
                    VisualFallback = new VisualOcrFallback(visOcr),
                    Probe = new BookmarkProbe(tool, visOcr, (p, pg) => 842, null)
                };
                bsv.ExtractVector(tool, pdf019, 8, null);
                Ok(bsv.Statuses.Count == 8 && bsv.Statuses.All(x => x.Source == "visual" && x.NeedsOcr),
                    "兜底链：探针判 scan → 019 全页视觉兜底，8 页 Source=visual（2.0.4 真机同链路）");
                Ok(bsv.Labels.ContainsKey(1) && bsv.Labels[1] == "2509-CC-65-002-EE42-P",
                    "兜底链：视觉图号行提取 [2509-CC-65-002-EE42-P]（第 1 页）");
            }
            using (MatOcrMockClient visOcr = new MatOcrMockClient())
            {
                visOcr.SetFixtureRows(new List<string[]> { new[] { "SCAN-MODE-2509" } });
                // Vector "PL-201 PIPE PLAN" against vision "SCAN-MODE-2509" makes the probe choose
                // scan. Both pages must then skip the vector and engine paths and take the vision
                // text as their label.
                BookmarkSession bsv = new BookmarkSession
                {
                    Fallback = new EngineBookmarkFallback(FixtureOcr()),
                    VisualFallback = new VisualOcrFallback(visOcr),
                    Probe = new BookmarkProbe(tool, visOcr, (p, pg) => 842, null)
                };
                bsv.ExtractVector(tool, fixPdf, 2, null);
                Ok(bsv.ProbeMode == "scan", "scan 模式：探针判 scan（矢量 PL-201 PIPE PLAN vs 视觉 SCAN-MODE-2509）");
                Ok(bsv.Statuses.Count == 2 && bsv.Statuses.All(x => x.Source == "visual" && x.Label == "SCAN-MODE-2509"),
                    "scan 模式：2 页全部视觉直扫（跳过矢量/引擎，Source=visual）");
            }

            string cadPdf = @"E:\Users\designer\OneDrive\Desktop\0226006-250-2509-PD-430-001_rev.0_2509管道轴测图 20261102.pdf";
            // File presence is asserted, and the real-engine checks below run only when both this
            // file and the engine are available.
            Ok(File.Exists(cadPdf), "乱码 CAD PDF 在位: " + cadPdf);

            // 真 matocr（引擎在位）：探针模板页 15 + 视觉兜底。
            string engDir = Path.Combine(wsRoot, "weld-project", "bin");
            // Real engine run. The page height of page 15 comes from the annotation tool's
            // PageSize, and 841.89 is used if that call throws or yields no positive height.
            using (MatOcrRealClient real = new MatOcrRealClient(engDir))
            {
                Ok(real.Available, "真 matocr 引擎在位（matocr_cpp.exe + models\\ppocrv5_dict.txt）");
                if (File.Exists(cadPdf) && real.Available)
                {
                    double ph = 0;
                    try
                    {
                        using (PdfAnnotRealClient tool0 = new PdfAnnotRealClient(engDir))
                        {
                            Dictionary<string, object> sz = tool0.PageSize(cadPdf, 15);
                            if (KernelTool.Truthy(sz, "ok") && sz.ContainsKey("size") && sz["size"] is Dictionary<string, object>)
                                ph = KernelTool.Num((Dictionary<string, object>)sz["size"], "h", 0);
                        }
                    }
                    catch { }
                    if (ph <= 0) ph = 841.89;
                    L("  [记录] 真跑模板页=15，页高=" + ph.ToString("0.##") + "pt，rect={380,790,340,24}（左上原点 pt，图号行条带）");
                    // Rectangle in points with a top-left origin: x=380, y=790, width 340, height
                    // 24, covering the drawing-number strip.
                    double[] rect = { 380, 790, 340, 24 };
                    List<string> runLog = new List<string>();
                    BookmarkProbe probe = new BookmarkProbe(tool, real, (p, pg) => ph, s => runLog.Add(s));
                    Stopwatch swr = Stopwatch.StartNew();
                    string mode = probe.ProbeMode(cadPdf, 15, rect);
                    swr.Stop();
                    L("  [记录] 探针日志: " + (runLog.Count > 0 ? runLog[runLog.Count - 1] : "(无)"));
                    // Either "scan" or "vector" is accepted. The elapsed time is only reported in
                    // the message.
                    Ok(mode == "scan" || mode == "vector", "真跑探针：模板页 15 判 [" + mode + "]（期望 scan/vector，耗时 " + swr.ElapsedMilliseconds + "ms）");

                    VisualOcrFallback vis = new VisualOcrFallback(real);
                    swr.Restart();
                    string lbl = vis.Label(cadPdf, 15, rect);
                    swr.Stop();
                    L("  [记录] 真跑视觉兜底：第 15 页提出 [" + lbl + "]（耗时 " + swr.ElapsedMilliseconds + "ms；对照 2.0.4 同 PDF 图号 2509-CC-65-002-EE42-P）");
                    // The visual label must be non-empty, pass the garble check, and contain both
                    // "CC" and "EE42".
                    Ok(!string.IsNullOrEmpty(lbl) && !BookmarkCore.BmGarbled(lbl), "真跑视觉兜底：非空且过乱码闸（[" + lbl + "]）");
                    Ok(lbl.Contains("CC") && lbl.Contains("EE42"), "真跑视觉兜底：含图号核心段 CC/EE42（=该页图号行 2509-CC-65-002-EE42-P 的引擎 OCR 读数）");
                }
            }
            L("  F3b " + (fails == b ? "PASS" : "FAIL"));
        }

        /// <summary>
        /// Wraps each cell array in the row dictionary shape that RowsLabel reads: cells under "c"
        /// and their count under "nc". The other keys are fixed defaults.
        /// </summary>
        static List<Dictionary<string, object>> Bm(string[][] rows)
        {
            List<Dictionary<string, object>> o = new List<Dictionary<string, object>>();
            foreach (string[] cells in rows) o.Add(new Dictionary<string, object>
            {
                { "k", 0 }, { "nc", cells.Length }, { "i", -1 }, { "col", 0 }, { "c", cells }, { "r", "" }
            });
            return o;
        }

        // ================= R7 领域对拍回归 =================

        static void R7TorvoFenTests()
        {
            // Snapshot of the failure count for this section's verdict.
            int b = fails;
            L("  R7 领域对拍回归（talrolor-native\\TorvoFen.Tests.exe 现存产物直接跑，不重编译、不碰 talrolor-native）");
            try
            {
                string exe = Path.Combine(wsRoot, "talrolor-native", "TorvoFen.Tests.exe");
                // Runs the existing test executable from its own folder. Standard error is read
                // asynchronously and discarded so that its pipe cannot fill up and block the
                // process while standard output is read to the end.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = exe, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Path.GetDirectoryName(exe)
                };
                using (Process p = Process.Start(psi))
                {
                    p.BeginErrorReadLine();
                    string output = p.StandardOutput.ReadToEnd();
                    // ReadToEnd returns once standard output closes. The process then has 120 s to
                    // exit before it is killed and the section ends as a failure.
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } Ok(false, "TorvoFen.Tests.exe 超时未退出"); return; }
                    // A pass needs exit code 0 and output containing both "ALL PASS" and "261".
                    // The last output line is logged either way.
                    bool allPass = output.Contains("ALL PASS") && output.Contains("261");
                    Ok(p.ExitCode == 0 && allPass, "TorvoFen.Tests.exe exit=" + p.ExitCode + "，" + (allPass ? "ALL PASS（261 项）" : "未含 ALL PASS/261"));
                    L("  （对拍输出末行）: " + LastLine(output));
                }
            }
            catch (Exception ex) { Ok(false, "TorvoFen.Tests 运行失败: " + ex.Message); }
            L("  R7 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ================= R4 零侵入与纪律 =================

        static void R4BaselineHash()
        {
            // Snapshot of the failure count for this section's verdict.
            int b = fails;
            L("  R4 零侵入红线复验（案卷\\基线-清单.txt SHA256 比对；外部变更按 00-用户拍板 §5 口径如实记录）");
            string list = Path.Combine(caseDir, "基线-清单.txt");
            if (!File.Exists(list)) { Ok(false, "基线清单不存在: " + list); L("  R4 FAIL"); return; }
            int total = 0, changed = 0, missing = 0;
            List<string> changes = new List<string>();
            try
            {
                // Each line that is not blank and not a '#' comment is a relative path, a tab and
                // a SHA-256 hex string. Lines with fewer than two fields are skipped and not
                // counted, and '/' is turned into '\' before the path is joined to the workspace
                // root.
                foreach (string raw in File.ReadAllLines(list, Encoding.UTF8))
                {
                    string l = raw.Trim();
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    string[] f = l.Split('\t');
                    if (f.Length < 2) continue;
                    string rel = f[0].Trim().Replace('/', '\\');
                    string expSha = f[1].Trim();
                    string abs = Path.Combine(wsRoot, rel);
                    total++;
                    if (!File.Exists(abs)) { missing++; changes.Add(rel + "（缺失）"); continue; }
                    string now;
                    // Hashes the file as a stream and renders the hash as uppercase hex without
                    // dashes. It is compared with the expected value case-insensitively.
                    using (SHA256 sh = SHA256.Create())
                    using (FileStream fs = File.OpenRead(abs)) now = BitConverter.ToString(sh.ComputeHash(fs)).Replace("-", "");
                    if (!string.Equals(now, expSha, StringComparison.OrdinalIgnoreCase))
                    {
                        changed++;
                        FileInfo fi = new FileInfo(abs);
                        changes.Add(rel + "（mtime=" + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") + " size=" + fi.Length + "B 期望=" + expSha + " 实测=" + now + "）");
                    }
                }
                foreach (string c in changes) L("  [记录] 外部变更: " + c);
                if (changed > 0) L("  [记录] R4：外部变更 " + changed + " 个（用户打包线并发写入特征，00-用户拍板 §5 口径：与本重写无关，证据保留）");
                // Only missing files fail the check. Changed files are logged with their
                // timestamp, size and both hashes, but they do not count as failures.
                Ok(missing == 0, "红线复验：" + total + " 个文件，变更 " + changed + " 个（外部已记录），缺失 " + missing + " 个");
            }
            catch (Exception ex) { Ok(false, "R4 复验异常: " + ex.Message); }
            L("  R4 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ================= GUI 冒烟 =================

        static void GuiSmoke()
        {
            // Snapshot of the failure count for this section's verdict.
            int b = fails;
            L("  GUI 冒烟（打开 019 副本 → 识别面板本页识别（mock fixture）→ 导出 xlsx → 书签提取 → 人工修改+写回大纲 → 关闭不崩溃）");
            string pdf019 = Path.Combine(caseDir, "素材", "019.pdf");
            if (!File.Exists(pdf019)) { Ok(false, "019 源 pdf 缺失: " + pdf019); L("  GUI 冒烟 FAIL"); return; }
            string copyPath = Path.Combine(tmpDir, "019-w3-冒烟.pdf");
            try { File.Copy(pdf019, copyPath, true); }
            catch (Exception ex) { Ok(false, "复制 019 失败: " + ex.Message); L("  GUI 冒烟 FAIL"); return; }

            Application app = Application.Current;
            // Closing the test window would otherwise end the application under the default
            // shutdown mode. Explicit shutdown is set here, and the previous mode is restored in
            // finally.
            ShutdownMode priorShutdown = app != null ? app.ShutdownMode : ShutdownMode.OnLastWindowClose;
            if (app != null) app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string why = "";
            bool ok = false;
            KernelTool tool = KernelTool.Locate(wsRoot);
            try
            {
                // The window is placed far off-screen and hidden from the taskbar. After the
                // document opens, the dispatcher is pumped for 2 s so that the tab and its view
                // can load.
                MainWindow win = new MainWindow();
                win.ShowInTaskbar = false;
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                win.Left = -32000; win.Top = -32000;
                win.Show();
                win.OpenDocument(copyPath);
                Pump(2000);
                PdfTabView view = ActiveView(win);
                if (view == null) { why = "打开后无活动标签页"; }
                else
                {
                    // 识别面板：注入 mock fixture 后端，本页识别 → 导出 xlsx（RecogExport.ExportXlsx）。
                    MatOcrMockClient fixOcr = FixtureOcr();
                    // The recognition panel gets the fixture session. The bookmark panel gets a
                    // row-less mock client for its engine, visual and probe paths, so extraction
                    // never depends on a real OCR engine.
                    win.RecogPanel.Session = new RecognitionSession(fixOcr, petroDict);
                    MatOcrMockClient noOcr = new MatOcrMockClient();
                    win.BookmarkPanel.Session.Fallback = new EngineBookmarkFallback(noOcr);
                    win.BookmarkPanel.Session.VisualFallback = new VisualOcrFallback(noOcr);
                    win.BookmarkPanel.Session.Probe = new BookmarkProbe(tool, noOcr, (p, pg) => 842, null);
                    PageOcrResult pr = win.RecogPanel.RecognizeCurrentPage();
                    string exportDir = Path.Combine(tmpDir, "w3-smoke-out");
                    Directory.CreateDirectory(exportDir);
                    win.RecogPanel.ExportDir = exportDir;
                    string xlsx = Path.Combine(exportDir, "GUI冒烟-识别导出.xlsx");
                    // Builds the single-table export from the recognized table, passing null when
                    // recognition returned nothing.
                    List<string[]> aoa = RecogExport.BuildSingleAoa(pr != null ? pr.Table : null, 1, "");
                    Dictionary<string, object> exp = RecogExport.ExportXlsx(xlsx, aoa, "识别表");

                    // 书签面板：提取 → 人工修改 → 写回大纲。
                    win.BookmarkPanel.ExportDir = exportDir;
                    // Extract, edit the page-1 label, then write. Reading the copy back must give
                    // exactly one outline entry, titled "第1页 " plus the edited label.
                    win.BookmarkPanel.ExtractFlow();
                    win.BookmarkPanel.Session.ModifyLabel(1, "PL-201 管道平面图-W3冒烟");
                    win.BookmarkPanel.WriteFlow();
                    var outline = BookmarkSession.ReadOutline(tool, copyPath);

                    ok = pr != null && pr.Ok && pr.Table.Rows.Count == 3 && T(exp, "ok") && File.Exists(xlsx)
                        && outline.Count == 1 && Convert.ToString(outline[0]["title"]) == "第1页 PL-201 管道平面图-W3冒烟";
                    why = "识别=" + (pr != null && pr.Ok ? pr.Table.Rows.Count + " 行" : "fail")
                        + " 导出=" + (File.Exists(xlsx) ? "ok" : "fail")
                        + " 书签提取=" + win.BookmarkPanel.Session.Statuses.Count + " 页"
                        + " 写回大纲=" + outline.Count + " 条" + (outline.Count > 0 ? "（" + Convert.ToString(outline[0]["title"]) + "）" : "");
                }
                // Pumping before and after Close lets queued dispatcher work run, so errors during
                // close surface inside the try block.
                Pump(800);
                win.Close();
                Pump(1200);
            }
            catch (Exception ex) { why = "异常: " + ex; }
            finally { if (app != null) app.ShutdownMode = priorShutdown; }
            // The single result covers all steps; why carries the per-step summary or the
            // exception text.
            Ok(ok, "打开 019 副本 → 识别/导出/书签提取/写回大纲 全部完成，窗口正常关闭：" + why);
            L("  GUI 冒烟 " + (fails == b ? "PASS" : "FAIL"));
            // The child-process smoke test runs whatever the in-process result was, and it adds
            // its own checks.
            SpawnGuiSmoke(copyPath);
        }

        /// <summary>
        /// Starts this same executable with --guismoke and the PDF copy. The environment variables
        /// force mock backends and point the child at VerifyDir.
        /// </summary>
        static void SpawnGuiSmoke(string pdfCopy)
        {
            int b = fails;
            L("  真 GUI --guismoke 子进程（TALROLOR_FORCE_MOCK=1，打开 019 副本走完整流程）");
            try
            {
                string exe = Assembly.GetExecutingAssembly().Location;
                Directory.CreateDirectory(VerifyDir);
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = exe, Arguments = "--guismoke \"" + pdfCopy + "\"",
                    UseShellExecute = false, CreateNoWindow = false,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                };
                psi.EnvironmentVariables["TALROLOR_FORCE_MOCK"] = "1";
                psi.EnvironmentVariables["TALROLOR_GUISMOKE_DIR"] = VerifyDir;
                using (Process p = Process.Start(psi))
                {
                    // Both streams are read asynchronously and discarded. The verdict comes from
                    // guismoke.log beside the executable, not from console output.
                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    // The child gets 180 s; on timeout it is killed and the remaining checks are
                    // skipped.
                    if (!p.WaitForExit(180000))
                    {
                        try { p.Kill(); } catch { }
                        Ok(false, "--guismoke 子进程超时未退出");
                        L("  真 GUI --guismoke FAIL");
                        return;
                    }
                    string logPath = Path.Combine(Path.GetDirectoryName(exe), "guismoke.log");
                    string log = File.Exists(logPath) ? File.ReadAllText(logPath, Encoding.UTF8) : "";
                    // The log must contain all three step markers; the exit code is checked
                    // separately.
                    bool stepsOk = log.Contains("STEP-RECOG OK") && log.Contains("STEP-EXPORT OK") && log.Contains("STEP-BOOKMARK EXTRACT");
                    Ok(p.ExitCode == 0, "--guismoke 退出码=" + p.ExitCode + "（期望 0）");
                    Ok(stepsOk, "--guismoke 日志含 STEP-RECOG OK / STEP-EXPORT OK / STEP-BOOKMARK EXTRACT");
                    if (File.Exists(logPath))
                    {
                        // The log is copied into VerifyDir as evidence, and every non-empty line
                        // is echoed into the report.
                        string stash = Path.Combine(VerifyDir, "GUI冒烟-子进程.log");
                        try { File.Copy(logPath, stash, true); } catch { }
                        L("  （记录）子进程日志留证: " + stash);
                        foreach (string ln in log.Split('\n')) if (ln.Trim().Length > 0) L("    | " + ln.Trim());
                    }
                }
            }
            catch (Exception ex) { Ok(false, "--guismoke 派生失败: " + ex.Message); }
            L("  真 GUI --guismoke " + (fails == b ? "PASS" : "FAIL"));
        }

        /// <summary>
        /// Returns null when no tab is selected or when the selected tab does not hold a
        /// PdfTabView.
        /// </summary>
        static PdfTabView ActiveView(MainWindow w)
        {
            TabItem ti = w.Tabs.SelectedItem as TabItem;
            return ti != null ? ti.Content as PdfTabView : null;
        }

        /// <summary>
        /// Runs a nested dispatcher loop for the given milliseconds: the timer stops itself and
        /// ends the frame, so UI work queued in the meantime gets executed. It must be called on
        /// the dispatcher's thread.
        /// </summary>
        static void Pump(int ms)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            timer.Tick += (s, e) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }

        // ================= 工具 =================

        static bool T(Dictionary<string, object> d, string k)
        {
            // A missing key or a null dictionary gives false. A bool is returned as is, and any
            // other value is converted to an integer, so "ok": 1 counts as true and 0 as false.
            if (d == null || !d.ContainsKey(k)) return false;
            object o = d[k];
            return o is bool ? (bool)o : Convert.ToInt32(o) != 0;
        }

        /// <summary>
        /// Applies FixCellEx with the given dictionary and column kind and returns the corrected
        /// text; Acq returns the hit count from the same call.
        /// </summary>
        static string Acp(string raw, string kind, Dictionary<string, object> d)
        {
            return Convert.ToString(OcrFix.FixCellEx(raw, kind, d)["text"]);
        }

        static int Acq(string raw, string kind, Dictionary<string, object> d)
        {
            return Convert.ToInt32(OcrFix.FixCellEx(raw, kind, d)["hits"]);
        }

        /// <summary>
        /// Uses the shared petroleum dictionary, so it only gives meaningful results after Run has
        /// loaded it.
        /// </summary>
        internal static string Acr(string raw, string kind)
        {
            return Convert.ToString(OcrFix.FixCellEx(raw, kind, petroDict)["text"]);
        }

        /// <summary>
        /// Cuts the text to n characters and appends an ellipsis, so "abcdef" with n=3 becomes
        /// "abc…". Null or empty input gives "".
        /// </summary>
        static string Trunc(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= n ? s : s.Substring(0, n) + "…";
        }

        /// <summary>
        /// Sets PYTHONIOENCODING to UTF-8 so that Chinese cell values printed by Python match the
        /// UTF-8 decoding of standard output. It returns trimmed output, or a marker on timeout,
        /// nonzero exit or exception.
        /// </summary>
        static string RunPython(string python, string args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = python, Arguments = args, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(python)
                };
                psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                using (Process p = Process.Start(psi))
                {
                    p.BeginErrorReadLine();
                    string output = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } return "<timeout>"; }
                    if (p.ExitCode != 0) return "<exit " + p.ExitCode + ">";
                    return (output ?? "").Trim();
                }
            }
            catch (Exception ex) { return "<ex: " + ex.Message + ">"; }
        }

        /// <summary>
        /// Trailing newlines are stripped first, so "a\nb\n" returns "b" and not an empty line.
        /// </summary>
        static string LastLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.TrimEnd('\r', '\n');
            int i = s.LastIndexOf('\n');
            return i >= 0 ? s.Substring(i + 1) : s;
        }
    }
}
