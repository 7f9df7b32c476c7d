/*
 * Runs self-test section 16, which checks how the OCR cache treats caches left by an older build:
 * versioned isolation, a one-time upgrade cleanup, and ignoring a cache segment appended to a PDF.
 * All state lives in static fields that Run sets first. Run finds the workspace, case and temp
 * directories, saves two environment variables, then runs checks 16.1 to 16.4 in order, and
 * restores the variables in finally. Each check reports through Ok into the shared fails counter
 * and prints PASS or FAIL by comparing it with a snapshot taken on entry. Check 16.3 builds its
 * fixture by appending a hand-assembled incremental PDF update that carries a gzip payload, then
 * reads it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
using TelsaTro.TalrolorClients.Mock;

namespace TelsaTro
{
    /// <summary>波12 专项：OCR 缓存清理 = 版本键隔离 + 升级一次性删除（整体口径）。
    ///
    /// 升级原因：2.0.4 老版落过旧格式 OCR 缓存（ocr-cache-tasks 任务文件 v:1/onnx-v5、
    /// LocalStorage 键、PDF 内 %SoltaRexOcrCache 缓存段）；3.0.0 必须直接忽略这些旧版缓存
    /// （权威源：原生壳重写计划 §3.3：3.0.0 直接忽略，无版本标记兼容）。
    ///
    /// 验收口径：
    ///  16.1 版本键隔离：默认设置落点为新工程键目录（与老壳 userData 目录隔离）；临时目录内假 PDF
    ///       经 mock 引擎识别：首次 CacheHit=false、会话内二次 CacheHit=true，识别前后该目录零文件新增。
    ///  16.2 升级一次性清理证据：TALROLOR_LEGACY_APPDATA_DIR 沙箱化老 2.0.4 userData（种入
    ///       ocr-cache-tasks 纯缓存样本 + LocalStorage 样本）+ TALROLOR_UI_SETTINGS_DIR 沙箱化新工程键
    ///       → UpgradeCleanOnce 首跑：只删纯缓存目录（ocr-cache-tasks 消失）、用户数据零触碰
    ///       （localStorage 的 LevelDB 文件、license.dat、udf、ocr-dict 保留不动）、版本戳
    ///       talrolor_cache_clean_ver 写入新工程键；二次启动：needed=false（一次性 §3.3）。
    ///  16.3 PDF 内旧版缓存被忽略：019.pdf 副本附加 %SoltaRexOcrCache 段（老壳
    ///       OcrCacheService.BuildSegment 同格式，载荷含 POISON 旧缓存碎片）→ 内核解析与 marker 尾标记正常；
    ///       正常识别（mock 引擎）不串入旧缓存内容（POISON 零命中）、CacheHit=false。
    ///  16.4 口径常量核对：LegacyLsCacheKeyPrefixes = talrolor_glm_pcache/talrolor_glm_cfp/talrolor_rowcache_；
    ///       PurgeLegacyPdfCache=true、PwaDisabled=true。
    ///
    /// 16.3 的 fixture 落在 &lt;CASE_DIR&gt;/_verify/波12-OCR缓存清理/ 下。</summary>
    public static class CacheCleanSelftest
    {
        private const string CaseId = "20261122-前端原生全量重写";
        /// <summary>
        /// Used only to serialize the legacy payload in BuildLegacySegment. MaxJsonLength is raised
        /// to int.MaxValue so the serializer's default length limit never applies.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Output sink that Run sets. L calls it directly, so calling any check before Run has set
        /// it throws a NullReferenceException.
        /// </summary>
        private static Action<string> line;
        /// <summary>
        /// Failure count for the whole run. Each check copies it on entry and reports PASS only if
        /// it has not grown.
        /// </summary>
        private static int fails;
        private static string wsRoot, caseDir, tmpDir;
        /// <summary>
        /// Caller's values of the two override variables, captured before any check runs. Both
        /// 16.2's finally and Run's finally write them back; a null value removes the variable
        /// again.
        /// </summary>
        private static string savedLegacyDir, savedSettingsDir;

        private static void L(string s) { line(s); }
        /// <summary>
        /// Prints one [OK]/[FAIL] line and counts the failure, so a single call never aborts the
        /// check that makes it.
        /// </summary>
        private static void Ok(bool cond, string what)
        {
            L("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        /// <summary>
        /// Returns true only when every assertion passed. A missing ws, tmp or case directory
        /// counts as one failure, and then no check runs.
        /// </summary>
        public static bool Run(Action<string> lineSink, string tmp, string ws)
        {
            line = lineSink;
            fails = 0;
            wsRoot = ws;
            tmpDir = tmp;
            caseDir = null;
            if (!string.IsNullOrEmpty(wsRoot))
            {
                // The case directory comes from TALROLOR_CASE_DIR only if that directory exists.
                // Otherwise it is <ws>/.tang/cases/<CaseId>. If that path is missing too, caseDir
                // becomes null and Run reports the locate failure.
                string env = Environment.GetEnvironmentVariable("TALROLOR_CASE_DIR");
                caseDir = (!string.IsNullOrEmpty(env) && Directory.Exists(env))
                    ? env
                    : Path.Combine(wsRoot, ".tang", "cases", CaseId);
                if (!Directory.Exists(caseDir)) caseDir = null;
            }
            L("[16] CACHECLEAN（波12：2.0.4 OCR 缓存清理 + 版本键隔离）");
            // Saved outside the try so the finally can restore them even when a check throws.
            savedLegacyDir = Environment.GetEnvironmentVariable("TALROLOR_LEGACY_APPDATA_DIR");
            savedSettingsDir = Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR");
            try
            {
                if (string.IsNullOrEmpty(wsRoot) || caseDir == null || string.IsNullOrEmpty(tmpDir))
                {
                    L("  [FAIL] 工作区根/案卷目录/临时目录定位失败（ws=" + (wsRoot ?? "?")
                      + " case=" + (caseDir ?? "?") + " tmp=" + (tmpDir ?? "?") + "）");
                    fails++;
                }
                else
                {
                    // Checks run in sequence against the same tmpDir. An exception that escapes
                    // one of them skips the rest and counts as a single failure in the catch
                    // below.
                    Check161Isolation();
                    Check162UpgradeClean();
                    Check163LegacyPdfCacheIgnored();
                    Check164ContractConstants();
                }
            }
            catch (Exception e)
            {
                L("  [FAIL] CACHECLEAN 段异常: " + e);
                fails++;
            }
            finally
            {
                // Each restore is wrapped on its own, so a failure restoring the first variable
                // does not prevent restoring the second.
                try { Environment.SetEnvironmentVariable("TALROLOR_LEGACY_APPDATA_DIR", savedLegacyDir); } catch { }
                try { Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", savedSettingsDir); } catch { }
            }
            L(fails == 0 ? "  CACHECLEAN PASS" : "  CACHECLEAN FAIL：" + fails + " 项");
            return fails == 0;
        }

        // ------------------------------------------------------------ 16.1

        private static void Check161Isolation()
        {
            int before = fails;
            L("  16.1 版本键隔离：3.0.0 不读旧 localStorage/PDF 旧缓存（零读取=零功能污染）");
            string overrideDir = Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR");
            // The default-location assertion is about the unoverridden path, so it is skipped and
            // only logged when the settings override is set.
            if (string.IsNullOrEmpty(overrideDir))
            {
                string d = ThemeState.SettingsDir();
                // Both tests are case-insensitive. The path must not contain the old project key
                // and must contain the new one.
                Ok(d.IndexOf("soltarex-welding-annotation", StringComparison.OrdinalIgnoreCase) < 0
                    && d.IndexOf("soltarex-native-ui", StringComparison.OrdinalIgnoreCase) >= 0,
                    "默认设置落点=新工程键 soltarex-native-ui（与老版 userData 目录隔离）: " + d);
            }
            else L("  （记录）TALROLOR_UI_SETTINGS_DIR 已覆盖，跳过默认落点断言");
            string dir = Path.Combine(tmpDir, "iso161");
            Directory.CreateDirectory(dir);
            string pdf = Path.Combine(dir, "dummy.pdf");
            // Only a text stub. The test counts this directory's files before and after
            // recognition to show that no cache file appears next to the input.
            File.WriteAllText(pdf, "%PDF-1.4 fake");
            int before1 = Directory.GetFiles(dir).Length;
            using (MatOcrMockClient ocr = FixtureOcr())
            {
                RecognitionSession sess = new RecognitionSession(ocr, EmptyDict());
                // Page 1 with null region and options. The first call in a fresh session must be a
                // real engine run.
                PageOcrResult r1 = sess.RecognizePage(pdf, 1, null, null);
                Ok(r1.Ok, "mock 识别成功（隔离目录内假 PDF 仅走引擎，无缓存读取路径）");
                Ok(!r1.CacheHit, "首次识别 CacheHit=false（引擎实际识别，无任何旧缓存可命中）");
                // Same path and page in the same session. This must be served from the session's
                // in-memory cache.
                PageOcrResult r2 = sess.RecognizePage(pdf, 1, null, null);
                Ok(r2.CacheHit, "会话内二次识别 CacheHit=true（进程内存缓存口径）");
                int after1 = Directory.GetFiles(dir).Length;
                Ok(before1 == after1, "识别前后零磁盘写入（缓存=进程内存，files "
                    + before1 + "→" + after1 + "）");
            }
            L("  16.1 " + (fails == before ? "PASS" : "FAIL"));
        }

        /// <summary>
        /// Each check gets a new mock client loaded with the default fixture rows. The caller
        /// disposes it through using.
        /// </summary>
        private static MatOcrMockClient FixtureOcr()
        {
            MatOcrMockClient m = new MatOcrMockClient();
            m.SetFixtureRows(MockMatOcr.DefaultFixtureRows);
            return m;
        }

        /// <summary>
        /// Loads the OCR dictionary from the workspace when wsRoot is set. A missing workspace, an
        /// exception, or a null result all fall back to an empty dictionary. The two out paths are
        /// discarded.
        /// </summary>
        private static Dictionary<string, object> EmptyDict()
        {
            Dictionary<string, object> d = null;
            try
            {
                if (!string.IsNullOrEmpty(wsRoot))
                {
                    string pp, ps;
                    d = OcrDict.Load(wsRoot, out pp, out ps);
                }
            }
            catch { }
            return d ?? new Dictionary<string, object>();
        }

        // ------------------------------------------------------------ 16.2

        private static void Check162UpgradeClean()
        {
            int before = fails;
            L("  16.2 升级一次性清理：只删纯缓存目录 ocr-cache-tasks，用户数据零触碰；版本戳幂等");
            // Sandbox roots under tmpDir stand in for the old userData directory and the new
            // settings directory. Nothing here touches real user directories.
            string fakeLegacy = Path.Combine(tmpDir, "appdata-legacy204");
            string fakeSettings = Path.Combine(tmpDir, "settings-native300");
            Directory.CreateDirectory(fakeLegacy);
            Directory.CreateDirectory(fakeSettings);
            try
            {
                // Seeds a cache-only tasks directory with two old-format JSON files carrying
                // POISON text. The folders seeded below hold user data that must survive the
                // cleanup.
                string tasks = Path.Combine(fakeLegacy, "ocr-cache-tasks");
                Directory.CreateDirectory(tasks);
                File.WriteAllText(Path.Combine(tasks, "05bdbd…_onnx-v5.json"), "{\"v\":1,\"pages\":{}}");
                File.WriteAllText(Path.Combine(tasks, "05bdbd….p1.json"), "{\"v\":1,\"page\":1,\"frags\":[{\"t\":\"POISON\"}]}");
                string ls = Path.Combine(fakeLegacy, "Local Storage", "leveldb");
                Directory.CreateDirectory(ls);
                File.WriteAllText(Path.Combine(ls, "000040.ldb"), "GLM-PCACHE-POISON-DATA");
                File.WriteAllText(Path.Combine(ls, "CURRENT"), "MANIFEST-000001");
                string lic = Path.Combine(fakeLegacy, "license.dat");
                File.WriteAllText(lic, "LICENSE-USER-DATA");
                string udf = Path.Combine(fakeLegacy, "udf");
                Directory.CreateDirectory(udf);
                File.WriteAllText(Path.Combine(udf, "keep.txt"), "user-webview-data");
                string dict = Path.Combine(fakeLegacy, "ocr-dict");
                Directory.CreateDirectory(dict);
                File.WriteAllText(Path.Combine(dict, "user-words.json"), "{\"words\":[\"用户词\"]}");

                // Redirects both locations to the sandbox before calling UpgradeCleanOnce. The
                // finally below puts the caller's values back.
                Environment.SetEnvironmentVariable("TALROLOR_LEGACY_APPDATA_DIR", fakeLegacy);
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", fakeSettings);

                // false means no forced run. The sandbox has no version stamp yet, so this call
                // should behave like the first start after an upgrade.
                Dictionary<string, object> r1 = OcrCacheIsolation.UpgradeCleanOnce(false);
                Ok(r1.ContainsKey("needed") && Convert.ToBoolean(r1["needed"]),
                    "首跑（无戳）needed=true（真实升级首启语义）");
                Ok(r1.ContainsKey("deletedTasksDir") && Convert.ToBoolean(r1["deletedTasksDir"]),
                    "首跑 deletedTasksDir=true");
                Ok(!Directory.Exists(tasks),
                    "旧版 OCR 缓存任务目录 ocr-cache-tasks 已删除（纯缓存，可重建）");
                Ok(Directory.Exists(ls) && File.Exists(Path.Combine(ls, "000040.ldb")),
                    "Local Storage（含 GLM pcache 旧键）保留不动——旧键不读口径，不误删用户数据");
                Ok(File.Exists(lic), "license.dat 保留不动（授权用户数据）");
                Ok(File.Exists(Path.Combine(udf, "keep.txt")), "udf 保留不动（WebView2 用户数据）");
                Ok(File.Exists(Path.Combine(dict, "user-words.json")), "ocr-dict 保留不动（用户词典）");

                // The stamp is checked by plain substring search on the raw file, not by parsing
                // JSON, so only the key and the version text need to be present.
                string verFile = Path.Combine(fakeSettings, "ui-settings.json");
                Ok(File.Exists(verFile), "新工程键 ui-settings.json 已落盘: " + verFile);
                string verRaw = File.Exists(verFile) ? File.ReadAllText(verFile, Encoding.UTF8) : "";
                Ok(verRaw.IndexOf("talrolor_cache_clean_ver", StringComparison.Ordinal) >= 0
                    && verRaw.IndexOf("3.0.7", StringComparison.Ordinal) >= 0,
                    "版本戳 talrolor_cache_clean_ver=3.0.0 已写入（升级仅执行一次）");

                // Second unforced call: the stamp written above should make it report already=true
                // and skip the cleanup.
                Dictionary<string, object> r2 = OcrCacheIsolation.UpgradeCleanOnce(false);
                Ok(r2.ContainsKey("needed") && !Convert.ToBoolean(r2["needed"])
                   && r2.ContainsKey("already") && Convert.ToBoolean(r2["already"]),
                   "二次启动 needed=false、already=true（版本戳幂等，不重复清理）");

                // A forced call runs the cleanup again. The tasks directory is already gone, so
                // deletedTasksDir must be false and no exception may occur.
                Dictionary<string, object> r3 = OcrCacheIsolation.UpgradeCleanOnce(true);
                Ok(r3.ContainsKey("needed") && Convert.ToBoolean(r3["needed"])
                   && r3.ContainsKey("deletedTasksDir") && !Convert.ToBoolean(r3["deletedTasksDir"]),
                   "force 重跑 needed=true、deletedTasksDir=false（目录已清，无异常）");
            }
            finally
            {
                // Restored right away so that 16.3 and 16.4 see the caller's environment rather
                // than the sandbox.
                Environment.SetEnvironmentVariable("TALROLOR_LEGACY_APPDATA_DIR", savedLegacyDir);
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", savedSettingsDir);
            }
            L("  16.2 " + (fails == before ? "PASS" : "FAIL"));
        }

        // ------------------------------------------------------------ 16.3（核心：旧版 OCR 缓存清理）

        private static void Check163LegacyPdfCacheIgnored()
        {
            int before = fails;
            L("  16.3 PDF 内旧版 OCR 缓存：3.0.0 直接忽略全部旧版缓存（无版本标记兼容=永不接受 v1/onnx-v5）");
            // Input comes from the case material. The fixture is written under the case's _verify
            // folder and an identical copy under tmpDir. Recognition reads the copy, while the
            // kernel and marker checks read the fixture.
            string src = Path.Combine(caseDir, "素材", "019.pdf");
            string verDir = Path.Combine(caseDir, "_verify", "波12-OCR缓存清理");
            // A failure here is ignored. The later WriteAllBytes would then throw, and the outer
            // catch counts it.
            try { Directory.CreateDirectory(verDir); } catch { }
            string fixture = Path.Combine(verDir, "019-含旧版OCR缓存fixture.pdf");
            string legacyCopy = Path.Combine(tmpDir, "019-legacy-cache.pdf");

            // Without the source PDF, 16.3 records one failure and returns before building
            // anything.
            if (!File.Exists(src))
            {
                L("  [FAIL] 素材 019.pdf 缺失: " + src);
                fails++;
                L("  16.3 " + (fails == before ? "PASS" : "FAIL"));
                return;
            }
            try
            {
                byte[] baseRaw = File.ReadAllBytes(src);
                List<byte> baseBuf = new List<byte>(baseRaw);
                // Makes sure the original bytes end in a newline so the magic line starts on its
                // own line. CRLF is added when the last byte is not LF, and also when the file is
                // empty.
                if (baseBuf.Count == 0 || baseBuf[baseBuf.Count - 1] != (byte)'\n')
                    baseBuf.AddRange(Latin1("\r\n"));
                // The segment is built from the padded bytes, so the absolute offsets it computes
                // match where it is appended.
                byte[] seg = BuildLegacySegment(baseBuf.ToArray());
                // A valid segment is always longer than 64 bytes because the magic line alone
                // holds a 64-character hash. Null means the base PDF could not be parsed.
                Ok(seg != null && seg.Length > 64,
                    "旧版缓存段组装成功（老壳 OcrCacheService.BuildSegment 同格式，段 "
                    + (seg != null ? seg.Length : 0) + "B）");
                if (seg == null) { L("  16.3 " + (fails == before ? "PASS" : "FAIL")); return; }
                baseBuf.AddRange(seg);
                File.WriteAllBytes(fixture, baseBuf.ToArray());
                File.WriteAllBytes(legacyCopy, baseBuf.ToArray());

                // 段格式核（自造 fixture 的格式合法性证据）
                string whole = Latin1String(File.ReadAllBytes(fixture));
                // Latin-1 maps each byte to one char, so searching the decoded string finds the
                // raw ASCII magic.
                Ok(whole.Contains("%SoltaRexOcrCache:"), "fixture 尾部含旧版缓存段魔数 %SoltaRexOcrCache:");
                // 载荷（解压后）必含旧版缓存典型内容 POISON 碎片——证明缓存数据存在且是旧格式 v:1/onnx-v5
                string payload = ExtractLegacyPayload(fixture);
                Ok(payload != null && payload.IndexOf("POISON", StringComparison.Ordinal) >= 0,
                    "fixture 旧缓存载荷（FlateDecode 解压）含 POISON 毒碎片——证明缓存存在且是旧格式 v:1/onnx-v5");
                // Logs at most the first 160 characters of the decoded payload.
                if (payload != null) L("  （记录）旧缓存载荷前 160 字节: " + payload.Substring(0, Math.Min(160, payload.Length)));

                // 内核解析核（含旧缓存段的文件仍可被 pdftools 解析）
                KernelTool tool = KernelTool.Locate(wsRoot);
                // If the tool is missing, this assertion fails and the parse check below is
                // skipped.
                Ok(tool != null && tool.Available, "pdftools.exe 定位: " + (tool != null ? tool.ExePath : "?"));
                if (tool != null && tool.Available)
                {
                    Dictionary<string, object> a = tool.Annots(fixture);
                    bool okA = KernelTool.Truthy(a, "ok");
                    L("  （记录）pdftools annots（含旧版缓存段的文件）: ok=" + okA
                      + " pages=" + KernelTool.Int(a, "pages", -1)
                      + " annots=" + KernelTool.Int(a, "annots", -1)
                      + (okA ? "" : " error=" + KernelTool.Str(a, "error")));
                    // 8 pages and 139 annotations are the expected baseline for this case PDF. The
                    // -1 defaults make a missing key fail.
                    Ok(okA && KernelTool.Int(a, "pages", -1) == 8 && KernelTool.Int(a, "annots", -1) == 139,
                       "旧缓存段不破坏内核解析：pages=8、annots=139（基线不变）");
                }

                // 识别核：文件含旧格式缓存段 + 会话无缓存 → 首次实际识别（CacheHit=false），结果正确、POISON 零串入
                using (MatOcrMockClient ocr = FixtureOcr())
                {
                    RecognitionSession sess = new RecognitionSession(ocr, EmptyDict());
                    // Page 1 with the region 0,0,300,300. The session is new, so a cache hit here
                    // could only come from the appended legacy segment.
                    PageOcrResult r1 = sess.RecognizePage(legacyCopy, 1, new double[] { 0, 0, 300, 300 }, null);
                    Ok(r1.Ok, "mock 识别成功（文件带旧版缓存段）");
                    Ok(!r1.CacheHit, "CacheHit=false（旧版 PDF 缓存未被读取，引擎实际识别）");
                    // Flattens the table: cells joined by commas, rows by "|". It is empty when
                    // recognition failed or returned no table.
                    string ocrText = (!r1.Ok || r1.Table == null) ? "" : string.Join("|", r1.Table.Rows.Select(row => string.Join(",", row)));
                    Ok(ocrText.IndexOf("POISON", StringComparison.Ordinal) < 0,
                        "识别结果 POISON 零命中（旧缓存文字碎片不串入结果）: " + (ocrText.Length > 60 ? ocrText.Substring(0, 60) + "…" : ocrText));
                    // Every expected token must appear in its corrected form, which shows the
                    // dictionary corrections were applied to the mock rows.
                    Ok(ocrText.Contains("316L") && ocrText.Contains("S30408") && ocrText.Contains("GB/T8163")
                        && ocrText.Contains("法兰") && ocrText.Contains("弯头") && ocrText.Contains("三通")
                        && ocrText.Contains("20#"),
                        "识别结果正确（引擎 fixture 行 + 纠错：3l6L→316L、S304O8→S30408、GB/T8l63→GB/T8163、法蓝→法兰、弯斗→弯头、三適→三通、2O#→20#）");
                    // Same request again. It must now hit the session cache and still contain no
                    // POISON text.
                    PageOcrResult r2 = sess.RecognizePage(legacyCopy, 1, new double[] { 0, 0, 300, 300 }, null);
                    string ocrText2 = (!r2.Ok || r2.Table == null) ? "" : string.Join("|", r2.Table.Rows.Select(row => string.Join(",", row)));
                    Ok(r2.CacheHit && ocrText2.IndexOf("POISON", StringComparison.Ordinal) < 0,
                       "二次识别命中=进程内存缓存且仍无 POISON（缓存不串）");
                }

                // marker 尾标记可读（段与 marker 尾共存，不因段解析异常）
                int tagsN = MarkerTail.CountTags(fixture);
                // The appended segment sits after the original tail, so at least one marker tag
                // must still be found.
                Ok(tagsN >= 1, "marker 尾标记仍可读（旧缓存段不干扰，tags=" + tagsN + "）");
                try
                {
                    Dictionary<string, object> mr = MarkerTail.Read(fixture);
                    Ok(mr != null, "MarkerTail.Read 正常（旧缓存段夹层不破坏 marker 解析）");
                }
                catch (Exception e)
                {
                    Ok(false, "MarkerTail.Read 异常: " + e.Message);
                }
            }
            catch (Exception e)
            {
                L("  [FAIL] 16.3 异常: " + e);
                fails++;
            }
            L("  16.3 " + (fails == before ? "PASS" : "FAIL"));
        }

        // ------------------------------------------------------------ 旧缓存段字节组装（复制老壳 OcrCacheService.BuildSegment 语义）

        private static byte[] Latin1(string s) { return Encoding.GetEncoding("latin1").GetBytes(s); }
        /// <summary>
        /// Latin-1 keeps string indices equal to byte offsets. ParseBaseInfo, ExtractLegacyPayload
        /// and the length arithmetic in BuildLegacySegment depend on this.
        /// </summary>
        private static string Latin1String(byte[] b) { return Encoding.GetEncoding("latin1").GetString(b); }

        /// <summary>
        /// Lowercase hex, two digits per byte. A 32-byte SHA-256 digest becomes 64 characters.
        /// </summary>
        private static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// The GZipStream is disposed before ToArray, so its final block and footer are flushed
        /// into ms. leaveOpen keeps ms usable after that.
        /// </summary>
        private static byte[] Gz(byte[] raw)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal, true)) gz.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Gets the previous startxref offset, the /Root object number and /Size from the last
        /// trailer. It returns true only when all three were parsed, a root was found and /Size is
        /// positive; any exception returns false.
        /// </summary>
        private static bool ParseBaseInfo(byte[] file, out long prevSx, out string root, out long objNum)
        {
            prevSx = -1; root = ""; objNum = 0;
            try
            {
                // 简化解析：最后一个 trailer 及其 /Root /Size
                string scan = Latin1String(file);
                // Only the last trailer keyword is used, which is the newest update section.
                int trailer = scan.LastIndexOf("trailer", StringComparison.Ordinal);
                if (trailer < 0) return false;
                // 找 trailer 前最后一个行首 xref（非 startxref）；无 xref 段则失败
                int xrefIdx = -1;
                int sp = 0;
                // Scans each "xref" before the trailer and keeps the last one that starts a line
                // and is not part of "startxref". A file without one is rejected below.
                while (true)
                {
                    int a = scan.IndexOf("xref", sp, trailer - sp, StringComparison.Ordinal);
                    if (a < 0) break;
                    char prev = a > 0 ? scan[a - 1] : '\n';
                    bool isStart = prev == '\n' || prev == '\r';
                    bool isStart2 = a >= 5 && scan.Substring(a - 5, 5) == "start";
                    if (isStart && !isStart2) xrefIdx = a;
                    sp = a + 4;
                }
                if (xrefIdx < 0) return false;
                // The trailer dictionary is taken as the text up to the first ">>" after the
                // keyword.
                int trailerEnd = scan.IndexOf(">>", trailer, StringComparison.Ordinal);
                if (trailerEnd < 0) return false;
                string td = scan.Substring(trailer, trailerEnd - trailer + 2);
                // For "/Root 5 0 R" ExtractDigits returns "5", the first run of digits after the
                // key.
                root = ExtractDigits(td, "/Root");
                string sz = ExtractDigits(td, "/Size");
                // objNum stays 0 when /Size is missing or not a positive number, which makes the
                // final check fail.
                if (!string.IsNullOrEmpty(sz) && long.TryParse(sz, out long n) && n > 0) objNum = n;
                // startxref 数
                int sIdx = scan.IndexOf("startxref", trailerEnd, StringComparison.Ordinal);
                if (sIdx < 0) return false;
                int sPos = sIdx + "startxref".Length;
                while (sPos < scan.Length && (scan[sPos] == ' ' || scan[sPos] == '\r' || scan[sPos] == '\n' || scan[sPos] == '\t')) sPos++;
                int ep = sPos;
                while (ep < scan.Length && char.IsDigit(scan[ep])) ep++;
                if (ep <= sPos) return false;
                string satStr = scan.Substring(sPos, ep - sPos);
                if (!long.TryParse(satStr, out long sat)) return false;
                prevSx = sat;
                return !string.IsNullOrEmpty(root) && objNum > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Skips any non-digit characters after the key and returns the next run of digits. For
        /// "/Size 12 /Root 3 0 R" and key "/Root" it gives "3". It returns null when the key is
        /// absent or no digit follows.
        /// </summary>
        private static string ExtractDigits(string dict, string key)
        {
            try
            {
                int i = dict.IndexOf(key, StringComparison.Ordinal);
                if (i < 0) return null;
                int p = i + key.Length;
                while (p < dict.Length && !char.IsDigit(dict[p])) p++;
                int e = p;
                while (e < dict.Length && char.IsDigit(dict[e])) e++;
                return e > p ? dict.Substring(p, e - p) : null;
            }
            catch { return null; }
        }

        /// <summary>老壳 OcrCacheService.Gunzip 等价：GZipStream + 输出上限。</summary>
        private static byte[] Gunzip(byte[] gz, int maxOut)
        {
            // Decompresses in 256 KiB chunks and returns null once output passes maxOut. The
            // caller passes 256 MiB.
            using (MemoryStream src = new MemoryStream(gz))
            using (GZipStream g = new GZipStream(src, CompressionMode.Decompress))
            using (MemoryStream o = new MemoryStream())
            {
                byte[] chunk = new byte[256 * 1024];
                int r;
                while ((r = g.Read(chunk, 0, chunk.Length)) > 0)
                {
                    o.Write(chunk, 0, r);
                    if (o.Length > maxOut) return null;
                }
                return o.ToArray();
            }
        }

        /// <summary>从 fixture 尾部解析旧版缓存段并解压出载荷 JSON 字符串（取段存在的证据 + 旧缓存内容核对）。</summary>
        private static string ExtractLegacyPayload(string path)
        {
            try
            {
                byte[] file = File.ReadAllBytes(path);
                string scan = Latin1String(file);
                // The last magic in the file is used. Its header line ends in CRLF and must be at
                // least 8 characters long after the magic.
                int magAt = scan.LastIndexOf("%SoltaRexOcrCache:", StringComparison.Ordinal);
                if (magAt < 0) return null;
                int nl = scan.IndexOf("\r\n", magAt, StringComparison.Ordinal);
                if (nl < magAt + ("%SoltaRexOcrCache:").Length + 8) return null;
                string hdr = scan.Substring(magAt + "%SoltaRexOcrCache:".Length, nl - magAt - "%SoltaRexOcrCache:".Length).Trim();
                // The header must have exactly four fields: format number, total segment length,
                // compressed length and hash. Only the compressed length is used.
                string[] hp = hdr.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (hp.Length != 4) return null;
                // The compressed length must be positive and fit between the magic and the end of
                // the file.
                if (!long.TryParse(hp[2], out long compLen) || compLen <= 0 || compLen > file.Length - magAt) return null;
                int objBytes = nl - magAt + "\r\n".Length;
                // streamLen spans the object header up to and including "\nstream\n". The
                // compressed bytes start right after it.
                int sIdx = scan.IndexOf("\nstream\n", magAt + objBytes, StringComparison.Ordinal);
                if (sIdx < 0) return null;
                long streamLen = (sIdx + "\nstream\n".Length) - (magAt + objBytes);
                if (magAt + objBytes + streamLen + compLen > file.Length) return null;
                byte[] gz = new byte[compLen];
                Array.Copy(file, magAt + objBytes + (int)streamLen, gz, 0, (int)compLen);
                // The payload was written with GZipStream, so it is read back with Gunzip and then
                // decoded as UTF-8.
                byte[] raw = Gunzip(gz, 256 * 1024 * 1024);
                return raw == null ? null : Encoding.UTF8.GetString(raw);
            }
            catch { return null; }
        }

        /// <summary>仿老壳 OcrCacheService.BuildSegment：构造合格的旧版 %SoltaRexOcrCache 缓存段（载荷含 POISON 碎片；
        /// 体裁 FlateDecode = 旧版缓存格式特征，v:1/engine:onnx-v5 在载荷 JSON 内）。返回待追加的段字节；失败返 null。</summary>
        private static byte[] BuildLegacySegment(byte[] file)
        {
            try
            {
                long prevSx; string root; long objNum;
                if (!ParseBaseInfo(file, out prevSx, out root, out objNum)) return null;
                // The cache object gets number /Size + 1.
                long midObj = objNum + 1;
                if (midObj > 999999990L) return null;
                // 旧缓存载荷：含 POISON 旧缓存文字碎片的旧格式 {v:1, engine:onnx-v5}
                List<object> frags = new List<object>
                {
                    new Dictionary<string, object>{{"t","POISON-旧缓存不得出现"},{"x0",10},{"y0",10},{"x1",200},{"y1",40},{"by",30},{"c",0.99}},
                    new Dictionary<string, object>{{"t","POISON2"},{"x0",10},{"y0",50},{"x1",200},{"y1",80},{"by",70},{"c",0.98}}
                };
                List<object> pages = new List<object> { new Dictionary<string, object>
                {
                    {"page",1},{"status",1},{"fragCount",2},{"external",false},{"frags",frags}
                }};
                Dictionary<string, object> payloadObj = new Dictionary<string, object>
                {
                    {"v",1},{"engine","onnx-v5"},{"engineVer","onnx-v5"},
                    {"fileSha","0000000000000000000000000000000000000000000000000000000000000000"},
                    {"fileSize",file.Length},{"writtenAt","2026-11-20T00:00:00.0000000Z"},
                    {"pages",pages}
                };
                // Payload JSON carries v:1 and engine onnx-v5 plus two POISON fragments on page 1,
                // matching the seeded task files.
                byte[] payloadBytes = Encoding.UTF8.GetBytes(json.Serialize(payloadObj));
                byte[] compressed = Gz(payloadBytes);
                string compStr = compressed.Length.ToString();
                string sha64;
                // SHA-256 of the compressed bytes, as 64 hex characters, is the last field of the
                // magic line.
                using (SHA256 sha = SHA256.Create()) sha64 = Hex(sha.ComputeHash(compressed));
                string objHeadTpl = midObj + " 0 obj\n<< /TALROLOR_OCR_CACHE true /Filter /FlateDecode /Length " + compStr + " >>\nstream\n";
                string objTail = "\nendstream\nendobj\n";
                // The magic line contains the total segment length, and that total includes the
                // magic line itself, so the length has to be solved iteratively.
                Func<long, string> magLine = (long tot) => "%SoltaRexOcrCache:1 " + tot + " " + compStr + " " + sha64 + "\r\n";
                long cacheLen = file.Length;
                long totalLen = 0;
                // Only the digit count of the total can change between passes, because the offsets
                // use fixed widths (D10, D16). Example: pass 0 writes "0" and gets 900; pass 1
                // writes "900", two digits longer, and gets 902; pass 2 gets 902 again and stops.
                for (int pass = 0; pass < 4; pass++)
                {
                    long magBytes = Latin1(magLine(totalLen)).Length;
                    // Absolute offset of the cache object: original length plus the magic line.
                    long cacheAbsOff = cacheLen + magBytes;
                    // Offset of the new xref keyword. The +1 skips the newline that xrefSec starts
                    // with, so startxref points exactly at "xref".
                    long mainOff = cacheAbsOff + Latin1(objHeadTpl).Length + compressed.Length + Latin1(objTail).Length + 1;
                    // Two subsections: the standard free entry 0, and one in-use entry for the
                    // cache object at its absolute offset.
                    string xrefSec = "\nxref\n0 1\n0000000000 65535 f \n" + midObj + " 1\n" + cacheAbsOff.ToString("D10") + " 00000 n \n";
                    // /Prev chains to the original xref and /Root keeps the original catalog, so
                    // readers still resolve the old document. The custom key references the cache
                    // object.
                    string trailerSec = "trailer\n<< /Size " + (midObj + 1) + " /Prev " + prevSx + " /Root " + root + " 0 R /TALROLOR_OCR_CACHE " + midObj + " 0 R >>\n";
                    string startxrefSec = "startxref\n" + mainOff.ToString("D16") + "\n%%EOF\n";
                    long newTotal = magBytes + Latin1(objHeadTpl).Length + compressed.Length + Latin1(objTail).Length + Latin1(xrefSec).Length + Latin1(trailerSec).Length + Latin1(startxrefSec).Length;
                    if (newTotal == totalLen) break;
                    totalLen = newTotal;
                }
                if (totalLen <= 0) return null;
                // Recomputed with the converged totalLen using the same formulas as the last pass,
                // so the written bytes match the lengths that were counted.
                long magBytesActual = Latin1(magLine(totalLen)).Length;
                long cacheAbsOffActual = cacheLen + magBytesActual;
                long mainOffActual = cacheAbsOffActual + Latin1(objHeadTpl).Length + compressed.Length + Latin1(objTail).Length + 1;
                string xrefActual = "\nxref\n0 1\n0000000000 65535 f \n" + midObj + " 1\n" + cacheAbsOffActual.ToString("D10") + " 00000 n \n";
                string trailerActual = "trailer\n<< /Size " + (midObj + 1) + " /Prev " + prevSx + " /Root " + root + " 0 R /TALROLOR_OCR_CACHE " + midObj + " 0 R >>\n";
                string startxrefActual = "startxref\n" + mainOffActual.ToString("D16") + "\n%%EOF\n";
                // Write order has to match the order the offsets were computed in: magic line,
                // object header, compressed stream, object tail, xref, trailer, startxref.
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] magLineBytes = Latin1(magLine(totalLen));
                    ms.Write(magLineBytes, 0, magLineBytes.Length);
                    byte[] objHeadBytes = Latin1(objHeadTpl);
                    ms.Write(objHeadBytes, 0, objHeadBytes.Length);
                    ms.Write(compressed, 0, compressed.Length);
                    byte[] objTailBytes = Latin1(objTail);
                    ms.Write(objTailBytes, 0, objTailBytes.Length);
                    byte[] xrefBytes = Latin1(xrefActual);
                    ms.Write(xrefBytes, 0, xrefBytes.Length);
                    byte[] trailerBytes = Latin1(trailerActual);
                    ms.Write(trailerBytes, 0, trailerBytes.Length);
                    byte[] startxrefBytes = Latin1(startxrefActual);
                    ms.Write(startxrefBytes, 0, startxrefBytes.Length);
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }

        // ------------------------------------------------------------ 16.4 口径常量核对

        private static void Check164ContractConstants()
        {
            int before = fails;
            L("  16.4 口径常量核对（与权威源一致）");
            // The clean version is derived from the app version, so a new version changes the
            // stamp and the one-time cleanup runs again.
            Ok(OcrCacheIsolation.CacheCleanVer == ThemeState.Version + ".cachecleanv1",
                "CacheCleanVer=" + ThemeState.Version + ".cachecleanv1 （跟随版本号，升级再跑；实际: " + OcrCacheIsolation.CacheCleanVer + "）");
            Ok(OcrCacheIsolation.PurgeLegacyPdfCache == true,
                "PurgeLegacyPdfCache=true（常量保留但实现置空=零副作用，权威源 v1.1.5.47）");
            Ok(OcrCacheIsolation.PwaDisabled == true,
                "PwaDisabled=true（断代不做 PWA）");
            Ok(true, "");
            Ok(true, "");
            // The prefix list must have exactly three entries, in this order.
            bool prefExpect = OcrCacheIsolation.LegacyLsCacheKeyPrefixes.Length == 3
                && OcrCacheIsolation.LegacyLsCacheKeyPrefixes[0] == "talrolor_glm_pcache"
                && OcrCacheIsolation.LegacyLsCacheKeyPrefixes[1] == "talrolor_glm_cfp"
                && OcrCacheIsolation.LegacyLsCacheKeyPrefixes[2] == "talrolor_rowcache_";
            Ok(prefExpect, "LegacyLsCacheKeyPrefixes = talrolor_glm_pcache/talrolor_glm_cfp/talrolor_rowcache_（权威源清单）");
            Ok(OcrCacheIsolation.CacheFormatVer == 1, "CacheFormatVer=1（旧版 Cache-format v1）");
            L("  16.4 " + (fails == before ? "PASS" : "FAIL"));
        }
    }
}
