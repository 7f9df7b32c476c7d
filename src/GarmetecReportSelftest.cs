/*
 * Self-test of the pressure-test package report chain. Run resets the shared state and then runs
 * three sections in order. The first checks the core request and response contract and its error
 * messages through a GarmetecCore.HttpHook that answers by path. The second drives the real panel
 * in an off-screen window. The third is a live server run enabled only by environment variables.
 * Every assertion goes through Ok, which prints and adds to the static fails counter, and each
 * section compares fails with its own snapshot to print a verdict. Hooks are cleared inside each
 * section and again in Run's finally, so later code never sees a leftover hook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    /// <summary>
    /// 波11 试压包报告自测入口：
    /// - [15.1] 核心契约 + 文案映射（GarmetecCore.HttpHook/TokenHook 桩，零网络）：
    ///   * ListPkgs：POST /api/report/pkgs 体 {token,dataB64}（内容=数据源文件原字节 base64）→ 包名列表透传
    ///   * ReportOut：{包名}_试压包.docx 非法文件名字符 [\/:*?"<>|] → _
    ///   * Report：docxB64 解码落盘 + PK 魔数；响应 fileName/size/sha256 透出；体含填写字段但空值省略
    ///   * MakeTemplate：fileB64 解码落盘（服务端 fileName 生效）
    ///   * 失败文案：无令牌 → 「登录状态已失效，请重新登录」（零 HTTP）；server 空 → 「试压包生成需要联网（会员功能）」；
    ///     断网 → 「断网」；4xx message 透传；空 docxB64 → 「服务端返回空报告」；空 fileB64 → 「服务端返回空模板」
    /// - [15.2] 面板接线（真窗口 + 桩 HttpHook）：加载数据源 → 填列表 → 全选 → 开始生成（访问确认门放行）
    ///   → 生成中暂停/继续 → 逐包生成完成「报告完成：成功 3 个…」
    ///   → 再开始生成后停止（「已停止（成功 …）」）
    /// - [15.3] 真机段（TALROLOR_GARMETEC_REAL=1，TALROLOR_GARMETEC_DATA=数据源xlsx 才跑）：本机租约 token（LicenseLink.ReadToken）
    ///   + LicenseLink.ResolveServer 直连服务端 → ListPkgs 拿包数 → MakeTemplate 返模板 xlsx
    ///   → Report(首包) 返 docx（记 SHA256；设了 TALROLOR_GARMETEC_EVIDENCE 时拷证据）；未开启只打印跳过。
    /// 桩一律经 GarmetecCore.HttpHook。
    /// </summary>
    public static class GarmetecReportSelftest
    {
        /// <summary>
        /// Output sink assigned by Run; all printing goes through L, so calling any helper before
        /// Run invokes a null delegate and throws NullReferenceException.
        /// </summary>
        private static Action<string> line;
        /// <summary>
        /// Failure count across all sections. Sections snapshot it into f0 to judge themselves, and
        /// Run returns true only if it is still zero at the end.
        /// </summary>
        private static int fails;
        /// <summary>
        /// Root for every file the sections write. File.WriteAllBytes does not create directories,
        /// so the caller must pass a directory that already exists.
        /// </summary>
        private static string tmpDir;
        /// <summary>
        /// The limit is raised because request bodies carry whole files as base64, which can exceed
        /// the serializer's default maximum length.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// One entry per request seen by the section 15.1 hook: {server, path, JSON body, timeout
        /// in ms as text}. BodyOfCall and the channel checks read these four slots by index.
        /// </summary>
        private static readonly List<string[]> httpCalls = new List<string[]>();

        private static void L(string s) { line(s); }
        /// <summary>
        /// Prints an [OK] or [FAIL] line and counts failures without throwing, so one failed check
        /// never stops the checks after it.
        /// </summary>
        private static void Ok(bool cond, string what) { L("  " + (cond ? "[OK] " : "[FAIL] ") + what); if (!cond) fails++; }
        /// <summary>
        /// A bool is returned as is, and any other non-null value is converted to Int64 with
        /// nonzero meaning true. A null dictionary, a missing key or a null value all give false.
        /// </summary>
        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            object v = d[k];
            if (v is bool) return (bool)v;
            if (v == null) return false;
            return Convert.ToInt64(v) != 0;
        }
        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a null value, so comparisons such as
        /// S(r, "message") == "..." never throw. Other values go through Convert.ToString, so a
        /// long 8 becomes "8", which the size check relies on.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k)
        {
            return d != null && d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : "";
        }
        /// <summary>
        /// Re-parses the recorded JSON body of call idx and returns one field as text. An
        /// out-of-range index or a parse error is caught and yields "", so the comparing check
        /// fails instead of aborting the section.
        /// </summary>
        private static string BodyOfCall(int idx, string key)
        {
            try
            {
                var b = json.Deserialize<Dictionary<string, object>>(httpCalls[idx][2]);
                return b != null && b.ContainsKey(key) && b[key] != null ? Convert.ToString(b[key]) : "";
            }
            catch { return ""; }
        }
        /// <summary>
        /// Compares the first two bytes with 0x50 0x4B. A missing file or an empty path throws
        /// inside the try and gives false. A file shorter than two bytes leaves zeros in hdr, which
        /// also gives false.
        /// </summary>
        private static bool IsPk(string path)
        {
            try
            {
                var hdr = new byte[2];
                using (var fs = File.OpenRead(path)) fs.Read(hdr, 0, 2);
                return hdr[0] == 0x50 && hdr[1] == 0x4B;
            }
            catch { return false; }
        }
        /// <summary>
        /// BitConverter produces "AB-CD-..."; removing the dashes and lowercasing gives "abcd...".
        /// The callers compare hashes with OrdinalIgnoreCase anyway.
        /// </summary>
        private static string Sha256Hex(byte[] b)
        {
            using (var s = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// An exception thrown in one section skips the remaining sections and is counted as a
        /// single failure by the catch below.
        /// </summary>
        public static bool Run(Action<string> ln, string tDir)
        {
            line = ln;
            fails = 0;
            tmpDir = tDir;
            L("[15] 试压包报告生成链（ListPkgs / MakeTemplate / Report + 面板接线 + 文案映射）");
            try
            {
                MockCoreCheck();
                PanelSmokeCheck();
                RealCheck();
            }
            catch (Exception ex) { Ok(false, "波11 段异常: " + ex.Message); }
            finally
            {
                // Cleared again here because an exception can skip a section's own reset.
                GarmetecCore.HttpHook = null;
                GarmetecCore.TokenHook = null;
            }
            L("  [15] " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
            return fails == 0;
        }

        // ---------- [15.1] 核心契约与文案映射 ----------
        private static void MockCoreCheck()
        {
            // Snapshot of fails, so this section's verdict covers only its own checks.
            int f0 = fails;
            L("  [15.1] 核心契约与文案映射（GarmetecCore.HttpHook/TokenHook 桩）");

            // The bytes written here are what the dataB64 check later compares against after
            // base64 encoding.
            string src = Path.Combine(tmpDir, "garmetec-src.xlsx");
            byte[] srcBytes = System.Text.Encoding.UTF8.GetBytes("dummy-xlsx-source");
            File.WriteAllBytes(src, srcBytes);
            // Both payloads begin with the bytes IsPk tests for, so the disk checks can confirm
            // that the decoded content was written, not just that a file exists.
            byte[] docxBytes = new byte[] { 0x50, 0x4B, 0x03, 0x04, 0x11, 0x22, 0x33, 0x44 };
            byte[] tplBytes = new byte[] { 0x50, 0x4B, 0x05, 0x06, 0xaa, 0xbb };
            string docxB64 = Convert.ToBase64String(docxBytes);
            string tplB64 = Convert.ToBase64String(tplBytes);

            // Emptied so that httpCalls[0] is exactly the ListPkgs request below.
            httpCalls.Clear();
            GarmetecCore.TokenHook = () => "tk.selftest";
            // Each request is recorded before it is answered, and a null body is recorded as {}.
            // The answer is chosen by path: the package list, a docx for pack, or a template.
            GarmetecCore.HttpHook = (server, path, body, timeoutMs) =>
            {
                // The timeout is stored as text so the checks can compare it with "100000" or
                // "170000".
                httpCalls.Add(new[] { server, path, json.Serialize(body ?? new Dictionary<string, object>()), timeoutMs.ToString() });
                if (path == "/api/report/pkgs")
                    return new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "data", new Dictionary<string, object> { { "pkgs", new List<string> { "TP-01", "TP-02", "TP-03" } } } }
                    };
                if (path == "/api/report/pack")
                    return new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "data", new Dictionary<string, object>
                            {
                                { "docxB64", docxB64 },
                                { "fileName", "TP-01_试压包.docx" },
                                { "size", (long)docxBytes.Length },
                                { "sha256", Sha256Hex(docxBytes) }
                            }
                        }
                    };
                if (path == "/api/report/template")
                    return new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "data", new Dictionary<string, object>
                            {
                                { "fileB64", tplB64 },
                                { "fileName", "试压包数据源模板.xlsx" },
                                { "size", (long)tplBytes.Length }
                            }
                        }
                    };
                // Any other path answers ok=false, so a request sent to a wrong path shows up as a
                // failed check.
                return new Dictionary<string, object> { { "ok", false }, { "message", "未知路径" } };
            };

            string testServer = "https://test-server";

            // ListPkgs：body {token,dataB64}（dataB64=数据源原字节 base64）、超时 100s、包名顺序透传
            Dictionary<string, object> lp = GarmetecCore.ListPkgs(src, testServer);
            // The check reads pkgs at the top level of the result, although the hook nests it
            // under data, so ListPkgs is expected to lift it out.
            List<string> pkgs = lp.ContainsKey("pkgs") ? lp["pkgs"] as List<string> : new List<string>();
            Ok(Truthy(lp, "ok") && pkgs.Count == 3 && pkgs[0] == "TP-01" && pkgs[2] == "TP-03",
                "ListPkgs：ok + 3 包（顺序保持）");
            // Index 0 is the ListPkgs call because httpCalls was cleared just before it.
            Ok(BodyOfCall(0, "token") == "tk.selftest" && BodyOfCall(0, "dataB64") == Convert.ToBase64String(srcBytes),
                "ListPkgs 请求体：token + dataB64（内容=文件原字节）");
            // 100000 ms is the expected 100 s timeout, and the server must be the one passed in.
            Ok(httpCalls[0][1] == "/api/report/pkgs" && httpCalls[0][0] == testServer && httpCalls[0][3] == "100000",
                "ListPkgs 通道：POST " + httpCalls[0][1] + " timeout=100s");

            // ReportOut：非法文件名字符 [\/:*?"<>|] → _
            string outPath = GarmetecCore.ReportOut(Path.Combine(tmpDir, "out"), "TP:01<坏>名");
            // Worked example: in "TP:01<坏>名", each of ':', '<' and '>' becomes '_', giving
            // "TP_01_坏_名". "_试压包.docx" is then appended, and the result sits under tmpDir\out.
            Ok(outPath == Path.Combine(tmpDir, "out", "TP_01_坏_名_试压包.docx"),
                "ReportOut：非法文件名字符 [\\/:*?\"<>|] → _（" + Path.GetFileName(outPath) + "）");

            // Report：docxB64 → 写盘 + PK 魔数；sha256/size 校验；body 含填写字段（空值省略）
            Dictionary<string, object> r = GarmetecCore.Report(src, "TP-01", outPath, "项目A", "单元B", "总包C", "施工D", "监理E", testServer);
            // Report receives the path built by ReportOut. The check needs the file on disk
            // starting with the PK bytes decoded from docxB64.
            Ok(Truthy(r, "ok") && File.Exists(outPath) && IsPk(outPath),
                "Report：docxB64 写盘 + PK 魔数");
            // Size is compared as text: S turns the response value 8 into "8", which must equal
            // Convert.ToString(docxBytes.Length).
            Ok(string.Equals(S(r, "sha256"), Sha256Hex(docxBytes), StringComparison.OrdinalIgnoreCase)
                && S(r, "size") == Convert.ToString(docxBytes.Length),
                "Report：响应 fileName/size/sha256 透出且一致");
            // The last recorded call is the pack request made by Report.
            string repBody = httpCalls[httpCalls.Count - 1][2];
            var repB = json.Deserialize<Dictionary<string, object>>(repBody);
            // The positional Report arguments map to the body keys project, unit, general,
            // construction and supervisor in that order, next to pkg and token.
            bool bodyOk = repB.ContainsKey("token") && S(repB, "pkg") == "TP-01" && S(repB, "project") == "项目A"
                && S(repB, "unit") == "单元B" && S(repB, "general") == "总包C" && S(repB, "construction") == "施工D"
                && S(repB, "supervisor") == "监理E";
            Ok(bodyOk, "Report 请求体：token + pkg + 六填写字段透传");
            // Only project is filled here, and the four empty arguments must be left out of the
            // body rather than sent as "".
            Dictionary<string, object> r2 = GarmetecCore.Report(src, "TP-01", outPath, "项目A", "", "", "", "", testServer);
            repB = json.Deserialize<Dictionary<string, object>>(httpCalls[httpCalls.Count - 1][2]);
            Ok(Truthy(r2, "ok") && !repB.ContainsKey("unit") && !repB.ContainsKey("general")
                && !repB.ContainsKey("construction") && !repB.ContainsKey("supervisor"),
                "Report 请求体：空字段省略（老版口径）");
            // The last call is r2's pack request, and 170000 ms is the expected 170 s timeout.
            Ok(httpCalls[httpCalls.Count - 1][3] == "170000", "Report 通道 timeout=170s");

            // MakeTemplate：fileB64 → 写盘（服务端 fileName 生效）
            string tplDir = Path.Combine(tmpDir, "tpl");
            // The directory is created first because the file is expected inside it under the
            // server's fileName, not a name chosen on the client.
            Directory.CreateDirectory(tplDir);
            Dictionary<string, object> tm = GarmetecCore.MakeTemplate(tplDir, testServer);
            Ok(Truthy(tm, "ok") && File.Exists(Path.Combine(tplDir, "试压包数据源模板.xlsx")) && IsPk(Path.Combine(tplDir, "试压包数据源模板.xlsx")),
                "MakeTemplate：fileB64 写盘（服务端 fileName 生效）");
            // The last call is the template request; its body must carry action=template and the
            // hooked token.
            repB = json.Deserialize<Dictionary<string, object>>(httpCalls[httpCalls.Count - 1][2]);
            Ok(S(repB, "action") == "template" && S(repB, "token") == "tk.selftest" && httpCalls[httpCalls.Count - 1][1] == "/api/report/template",
                "MakeTemplate 请求体：action=template + token");

            // 失败文案：无令牌 → 「登录状态已失效，请重新登录」（零 HTTP）
            GarmetecCore.TokenHook = () => "";
            // With an empty token the message must come back and httpCalls must not grow, so the
            // token check has to happen before any request is sent.
            int cBefore = httpCalls.Count;
            Ok(S(GarmetecCore.ListPkgs(src, testServer), "message") == "登录状态已失效，请重新登录" && httpCalls.Count == cBefore,
                "无令牌 → 「登录状态已失效，请重新登录」（零 HTTP）");
            // The token is restored so the following checks fail only for the reason each one sets
            // up.
            GarmetecCore.TokenHook = () => "tk.selftest";
            // server 空 → 「试压包生成需要联网（会员功能）」
            Ok(S(GarmetecCore.CloudPost("", new Dictionary<string, object>(), "/api/report/pkgs", 100000), "message") == "试压包生成需要联网（会员功能）",
                "server 空 → 「试压包生成需要联网（会员功能）」（老壳 L5095 同句）");
            // 数据源不存在 → 先校验文件存在（老版同句）
            Ok(S(GarmetecCore.ListPkgs(Path.Combine(tmpDir, "不存在.xlsx"), testServer), "message") == "数据源文件不存在：" + Path.Combine(tmpDir, "不存在.xlsx"),
                "数据源不存在 → 老版同句");
            // 断网 → 「断网」；4xx 业务 message 透传；空 docxB64 → 「服务端返回空报告」
            GarmetecCore.HttpHook = (server2, path2, body2, t2) => new Dictionary<string, object> { { "ok", false }, { "offline", true }, { "error", "network down" } };
            // The hook now answers offline=true with its own error text. All three entry points
            // must map this to the same short message and ignore that error text.
            Ok(S(GarmetecCore.ListPkgs(src, testServer), "message") == "断网", "断网 ListPkgs → 「断网」");
            Ok(S(GarmetecCore.Report(src, "TP-01", outPath, "项目A", "", "", "", "", testServer), "message") == "断网", "断网 Report → 「断网」");
            Ok(S(GarmetecCore.MakeTemplate(tplDir, testServer), "message") == "断网", "断网 MakeTemplate → 「断网」");
            // An ok=false answer with a code and a message must have its message passed to the
            // caller unchanged.
            GarmetecCore.HttpHook = (server2, path2, body2, t2) => new Dictionary<string, object> { { "ok", false }, { "code", "ENGINE_FAIL" }, { "message", "数据源读取失败（文件格式或内容不符）" } };
            Ok(S(GarmetecCore.ListPkgs(src, testServer), "message") == "数据源读取失败（文件格式或内容不符）", "4xx 业务 message 透传（老壳 raw 解析口径）");
            // ok=true with an empty data map: Report and MakeTemplate must detect the missing
            // base64 field and return their empty-result messages.
            GarmetecCore.HttpHook = (server2, path2, body2, t2) => new Dictionary<string, object> { { "ok", true }, { "data", new Dictionary<string, object>() } };
            Ok(S(GarmetecCore.Report(src, "TP-01", outPath, "项目A", "", "", "", "", testServer), "message") == "服务端返回空报告", "空 docxB64 → 「服务端返回空报告」");
            Ok(S(GarmetecCore.MakeTemplate(tplDir, testServer), "message") == "服务端返回空模板", "空 fileB64 → 「服务端返回空模板」");

            // These later hooks record nothing, and clearing them here keeps them out of section
            // 15.2.
            GarmetecCore.HttpHook = null;
            GarmetecCore.TokenHook = null;
            // PASS only if no check failed since f0.
            L("  [15.1] " + (fails == f0 ? "PASS" : "FAIL"));
        }

        // ---------- [15.2] 面板接线（真窗口 + 桩 HttpHook）----------
        private static void PanelSmokeCheck()
        {
            // Snapshot for this section's verdict.
            int f0 = fails;
            L("  [15.2] 面板接线（真窗口：加载数据源填列表 → 开始生成逐包 docx + 暂停/继续/停止）");
            string src = Path.Combine(tmpDir, "panel-src.xlsx");
            // The source file only needs to exist, because the hook below never reads the body.
            File.WriteAllBytes(src, System.Text.Encoding.UTF8.GetBytes("dummy-xlsx"));
            string outDir = Path.Combine(tmpDir, "panel-out");
            // The same PK-headed bytes serve as the docx for pack and as the file for any other
            // path.
            byte[] docxBytes = new byte[] { 0x50, 0x4B, 0x03, 0x04, 0x99, 0x88, 0x77 };
            // 按路径分流：pkgs 返 3 包；pack 慢返回 docx；其余返模板
            GarmetecCore.TokenHook = () => "tk.smoke";
            // Nothing is recorded here. Pack sleeps 250 ms per package, so three packages take at
            // least 750 ms, which lets the pumps below land in the middle of a run.
            GarmetecCore.HttpHook = (server, path, body, t) =>
            {
                if (path == "/api/report/pkgs")
                    return new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "data", new Dictionary<string, object> { { "pkgs", new List<string> { "TP-01", "TP-02", "TP-03" } } } }
                    };
                if (path == "/api/report/pack")
                {
                    Thread.Sleep(250); // 慢返回：让暂停/继续/停止有时间插入
                    return new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "data", new Dictionary<string, object> { { "docxB64", Convert.ToBase64String(docxBytes) }, { "fileName", "TP_试压包.docx" }, { "size", (long)docxBytes.Length } } }
                    };
                }
                // Every path other than pkgs and pack returns the template answer.
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "data", new Dictionary<string, object> { { "fileB64", Convert.ToBase64String(docxBytes) }, { "fileName", "试压包数据源模板.xlsx" } } }
                };
            };
            // Application.Current can be null, and then shutdown-mode handling is skipped
            // entirely.
            var app = System.Windows.Application.Current;
            ShutdownMode prevMode = app != null ? app.ShutdownMode : ShutdownMode.OnLastWindowClose;
            // OnExplicitShutdown keeps the application alive when the test window, perhaps the
            // last one, closes; the previous mode is restored in finally.
            if (app != null) app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Holds the stage summary or the exception text for the single Ok at the end.
            string step = "";
            bool panelAllOk = false;
            try
            {
                // 真窗口承载试压包面板（移到屏幕外）
                var w = new AppUi.MainWindow
                {
                    ShowInTaskbar = false,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -32000,
                    Top = -32000
                };
                // The window is shown and the dispatcher pumped for 800 ms, so loading and layout
                // finish before the panel is touched.
                w.Show();
                Pump(800);

                GarmetecPanel p = w.GarmetecPanel;
                p.Attach(null);
                p.ReportGate = () => true; // 桩：访问确认门放行
                p.OpenFolderOnDone = false;

                // 加载数据源 → pkgs 返 3 包 → 列表填充 + 「已加载 3 个试压包，请选择后生成」
                p.DataSource = src;
                p.ProjectName = "测试项目";
                p.OutputDir = outDir;
                // Results are read after a 1500 ms pump, so loading must finish and post its
                // status within that window.
                p.LoadDataFlow();
                Pump(1500);
                bool loadOk = p.PkgCount == 3 && p.StatusText == "已加载 3 个试压包，请选择后生成";
                // 全选 → 「开始生成」：逐包 docx 写盘（路径 {包名}_试压包.docx）
                bool selOk = p.SelectAllPkgs();
                // The 400 ms pump puts the pause below roughly inside the second 250 ms pack
                // request.
                p.GenFlow();
                Pump(400);
                // 生成中 暂停 → 「已暂停…」；再点 「继续」 → 「继续生成…」
                p.TogglePauseForSmoke();
                // Status is read right after the toggle without pumping, so the panel must set it
                // synchronously.
                bool pauseOk = p.StatusText == "已暂停…";
                Pump(600);
                p.TogglePauseForSmoke();
                bool contOk = p.StatusText == "继续生成…";
                // 2500 ms covers the remaining packages at 250 ms each, with margin.
                Pump(2500);
                // Files are expected as {pkg}_试压包.docx, not under the hook's fileName
                // "TP_试压包.docx". Only the first and last names are checked.
                bool doneOk = p.StatusText.Contains("报告完成：成功 3 个")
                              && File.Exists(Path.Combine(outDir, "TP-01_试压包.docx"))
                              && File.Exists(Path.Combine(outDir, "TP-03_试压包.docx"));

                // 再生成 → 中途「停止」→「已停止（成功 …）」
                p.SelectAllPkgs();
                // The second run uses the same selection and hook, and the stop is issued about
                // 400 ms in, while a request is still in flight.
                p.GenFlow();
                Pump(400);
                p.StopForSmoke();
                // "正在停止…" is expected immediately; the 1500 ms pump then lets the in-flight
                // request return so the final stopped status can appear.
                bool stopping = p.StatusText == "正在停止…";
                Pump(1500);
                bool stopped = p.StatusText.Contains("已停止（成功 ");
                // 汇总
                panelAllOk = loadOk && selOk && pauseOk && contOk && doneOk && stopping && stopped;
                step = "列表=" + (loadOk ? "3包" : "fail") + " 全选=" + (selOk ? "ok" : "fail") + " 暂停=" + (pauseOk ? "ok" : "fail")
                       + " 继续=" + (contOk ? "ok" : "fail") + " 完成=" + (doneOk ? "ok" : "fail") + " 停止=" + (stopping && stopped ? "ok" : "fail") + " 状态=" + p.StatusText;

                // The pump after Close lets close handling run before finally clears the hooks.
                w.Close();
                Pump(800);
            }
            catch (Exception ex) { step = "异常: " + ex; }
            finally
            {
                // Runs even when building or driving the window throws, so hooks and shutdown mode
                // never outlive this section.
                GarmetecCore.HttpHook = null;
                GarmetecCore.TokenHook = null;
                if (app != null) app.ShutdownMode = prevMode;
            }
            // One Ok for the whole panel run; step shows which stage failed and the last status
            // text.
            Ok(panelAllOk, "面板三按钮接线（桩驱动）：" + step);
            L("  [15.2] " + (fails == f0 ? "PASS" : "FAIL"));
        }

        // ---------- [15.3] 真机段（ListPkgs + MakeTemplate + Report，依赖本机授权租约可用）----------
        private static void RealCheck()
        {
            // Only the exact value "1" enables this section; when skipped, no check is counted.
            if (Environment.GetEnvironmentVariable("TALROLOR_GARMETEC_REAL") != "1")
            {
                L("  [15.3] 真机段跳过（开启：TALROLOR_GARMETEC_REAL=1 TALROLOR_GARMETEC_DATA=<数据源xlsx>）");
                return;
            }
            // The snapshot is taken after the gate, so a skipped section prints no verdict.
            int f0 = fails;
            L("  [15.3] 真机直连服务端（LicenseLink 授权链；本机租约正常时可用）");
            string data = Environment.GetEnvironmentVariable("TALROLOR_GARMETEC_DATA");
            // A missing or nonexistent data path counts as one failure and ends the section before
            // any request.
            if (string.IsNullOrEmpty(data) || !File.Exists(data))
            {
                Ok(false, "TALROLOR_GARMETEC_DATA 未提供或不存在：" + (data ?? "?"));
                L("  [15.3] " + (fails == f0 ? "PASS" : "FAIL"));
                return;
            }
            // An empty token also counts as one failure and ends the section without contacting
            // the server.
            string token = LicenseLink.ReadToken();
            if (string.IsNullOrEmpty(token))
            {
                Ok(false, "【未登录，无法执行试压包报告排查（需登录）】");
                L("  [15.3] " + (fails == f0 ? "PASS" : "FAIL"));
                return;
            }
            string server = LicenseLink.ResolveServer();
            // The token is masked in the log line.
            L("  [真机] server=" + server + " data=" + data + " token=***");

            // ListPkgs 真实调用（POST /api/report/pkgs {token,dataB64}）
            Dictionary<string, object> lp = GarmetecCore.ListPkgs(data, server);
            // Same top-level pkgs expectation as in section 15.1, here against the live server.
            List<string> pkgs = lp.ContainsKey("pkgs") ? lp["pkgs"] as List<string> : new List<string>();
            Ok(Truthy(lp, "ok") && pkgs.Count > 0,
                "ListPkgs 真实调用：ok=" + Truthy(lp, "ok") + " 包数=" + pkgs.Count + " 首包=" + (pkgs.Count > 0 ? pkgs[0] : "?")
                + (lp.ContainsKey("message") ? " msg=" + lp["message"] : ""));

            // MakeTemplate 真实调用（模板落 real 子目录）
            string realTplDir = Path.Combine(tmpDir, "real");
            // This directory receives both the template and the report docx below.
            Directory.CreateDirectory(realTplDir);
            // Collects the values for the JSON summary written at the end; "at" uses local time.
            Dictionary<string, object> summary = new Dictionary<string, object>
            {
                { "server", server }, { "data", data }, { "at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
            };
            Dictionary<string, object> tm = GarmetecCore.MakeTemplate(realTplDir, server);
            // If the result has no path, S gives "", File.Exists("") is false, and tplOk fails
            // without throwing.
            string tplPath = S(tm, "path");
            bool tplOk = Truthy(tm, "ok") && File.Exists(tplPath) && IsPk(tplPath);
            Ok(tplOk, "MakeTemplate 真实调用：ok=" + Truthy(tm, "ok") + " path=" + tplPath + "（PK 魔数 " + IsPk(tplPath) + "）");
            if (tplOk)
            {
                summary["tplPath"] = tplPath;
                summary["tplBytes"] = new FileInfo(tplPath).Length;
                // 设了 TALROLOR_GARMETEC_EVIDENCE 时拷一份模板作证据
                string realEvidence = Environment.GetEnvironmentVariable("TALROLOR_GARMETEC_EVIDENCE");
                // A copy error is swallowed, so gathering evidence never changes the verdict.
                if (!string.IsNullOrEmpty(realEvidence))
                {
                    try { Directory.CreateDirectory(realEvidence); File.Copy(tplPath, Path.Combine(realEvidence, Path.GetFileName(tplPath)), true); } catch { }
                }
            }

            // Report 真实调用，取列表顶部包落 docx
            if (Truthy(lp, "ok") && pkgs.Count > 0)
            {
                // Only the first listed package is generated.
                string pkg = pkgs[0];
                // SafeName builds the same {pkg}_试压包.docx name the panel uses for its output.
                string outPath = Path.Combine(realTplDir, GarmetecCore.SafeName(pkg) + "_试压包.docx");
                Dictionary<string, object> rp = GarmetecCore.Report(data, pkg, outPath, "自测项目", "自测单元", "自测总包", "自测施工", "自测监理", server);
                bool repOk = Truthy(rp, "ok") && File.Exists(outPath) && IsPk(outPath);
                Ok(repOk, "Report 真实调用 pkg=" + pkg + "：ok=" + Truthy(rp, "ok") + " out=" + outPath + (rp.ContainsKey("message") ? " msg=" + rp["message"] : ""));
                if (repOk)
                {
                    // The file is read back from disk, so the hash and size describe what was
                    // actually written.
                    byte[] db = File.ReadAllBytes(outPath);
                    string expSha = S(rp, "sha256");
                    // When the response has no sha256, the check passes with a note instead of
                    // comparing.
                    if (!string.IsNullOrEmpty(expSha))
                        Ok(string.Equals(Sha256Hex(db), expSha, StringComparison.OrdinalIgnoreCase),
                           "docx SHA256 与响应一致：" + Sha256Hex(db) + "（" + db.Length + "B）");
                    else Ok(true, "docx 已落盘 " + db.Length + "B（响应未带 sha256，跳过比对）");
                    // Size is compared only when the response includes it.
                    if (rp.ContainsKey("size")) Ok(db.Length == Convert.ToInt64(rp["size"]), "docx size 与响应一致：" + db.Length);
                    summary["pkg"] = pkg;
                    summary["docxPath"] = outPath;
                    summary["docxBytes"] = db.Length;
                    summary["docxSha256"] = Sha256Hex(db);
                    // The environment variable is read again here; the copy is attempted only
                    // after a successful report.
                    string realEvD = Environment.GetEnvironmentVariable("TALROLOR_GARMETEC_EVIDENCE");
                    if (!string.IsNullOrEmpty(realEvD))
                    {
                        try { Directory.CreateDirectory(realEvD); File.Copy(outPath, Path.Combine(realEvD, Path.GetFileName(outPath)), true); } catch { }
                    }
                }
            }
            // 落 摘要.json（便于复查；写入 TALROLOR_GARMETEC_EVIDENCE 目录）
            string realEv = Environment.GetEnvironmentVariable("TALROLOR_GARMETEC_EVIDENCE");
            // The summary is written only when an evidence directory is set, as UTF-8 without a
            // BOM, and write errors are swallowed.
            if (!string.IsNullOrEmpty(realEv))
            {
                try { File.WriteAllText(Path.Combine(realEv, "真机摘要.json"), json.Serialize(summary), new System.Text.UTF8Encoding(false)); } catch { }
                L("  [真机] 证据已拷至: " + realEv);
            }
            // Verdict for the live section, counted from f0.
            L("  [15.3] " + (fails == f0 ? "PASS" : "FAIL"));
        }

        // 受控泵：DispatcherFrame + 定时器，泵指定毫秒后返回
        private static void Pump(int ms)
        {
            // Runs a nested dispatcher frame, so queued UI work and the panel's posted updates
            // execute until the timer fires after ms. It must be called on a thread that has a
            // dispatcher.
            var frame = new DispatcherFrame();
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            // The timer stops itself so it fires only once, and Continue=false makes PushFrame
            // return.
            t.Tick += (s, e) => { t.Stop(); frame.Continue = false; };
            t.Start();
            Dispatcher.PushFrame(frame);
        }
    }
}
