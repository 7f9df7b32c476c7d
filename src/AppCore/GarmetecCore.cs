/*
 * Groups rows of a pressure-test package data source by package name, cuts each package's pages
 * out of one source PDF with the pdftools merge command, and calls the /api/report service for
 * package lists, Word reports and data-source templates. ParsePages feeds BuildGroups, which feeds
 * RunAll, and RunAll calls Merge once for each package that has pages. ListPkgs, Report and
 * MakeTemplate all go through CloudPost, which adds the login token and can be redirected through
 * the static HttpHook and TokenHook that every caller shares. Failures come back as an ok=false
 * dictionary carrying "error" on the PDF side or "message" on the cloud side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// 试压包核心：按试压包聚合页码、调用 pdftools 合并 PDF，并经云服务生成报告与数据源模板。
    /// </summary>
    public static class GarmetecCore
    {
        /// <summary>外部数据源一行。</summary>
        public class GarmetecInfoRow
        {
            /// <summary>
            /// Keeps the page text exactly as written; BuildGroups stores it even when none of it
            /// parses into pages.
            /// </summary>
            public string PagesRaw = "";     // 页码文本，如 "1,3,5-8"
            public string LineNumber = "";  // 管线号
            public string Pkg = "";         // 试压包名
        }

        // 报告云接口钩子（测试/调用方可替换；缺省走 LicenseLink）
        public static Func<string, string, Dictionary<string, object>, int, Dictionary<string, object>> HttpHook;
        /// <summary>
        /// When set, its result replaces LicenseLink.ReadToken() as the token; a null or empty
        /// result gives MsgTokenInvalid.
        /// </summary>
        public static Func<string> TokenHook;
        public const string MsgTokenInvalid = "登录状态已失效，请重新登录";
        /// <summary>
        /// CloudPost also returns this text when no server address is given, so ListPkgs and
        /// MakeTemplate show it in that case too.
        /// </summary>
        public const string MsgNeedOnlinePack = "试压包生成需要联网（会员功能）";
        public const string MsgNeedOnlineList = "读取数据源需要联网（会员功能）";
        public const string MsgNeedOnlineTpl = "生成模板需要联网（会员功能）";

        /// <summary>
        /// Range separators are hyphen, tilde and em dash; a part containing any of them is handled
        /// only as a range.
        /// </summary>
        private static readonly Regex RangeRe = new Regex("[-~—]");
        /// <summary>
        /// ASCII digits only, with no sign, so "-3" is never read as a number.
        /// </summary>
        private static readonly Regex IntRe = new Regex(@"^[0-9]+$");

        /// <summary>
        /// 页码解析：数字 / "1,3,5-8" / "10-13,20" / "11、12、13、15-16、21-23"；
        /// 按出现顺序展开，不去重。
        /// </summary>
        public static List<int> ParsePages(object v)
        {
            // Non-string input goes through Convert.ToString, so ParsePages(7) gives [7].
            string s = (v == null ? "" : Convert.ToString(v)).Trim();
            var result = new List<int>();
            if (s.Length == 0) return result;
            // Splits on ASCII or full-width commas, the enumeration comma, ASCII or full-width
            // semicolons and whitespace; empty pieces at the ends are skipped by the length check
            // below.
            foreach (string part in Regex.Split(s, @"[，,、;；\s]+"))
            {
                string t = part.Trim();
                if (t.Length == 0) continue;
                // Malformed ranges such as "5-", "1-2-3" or "a-4" are dropped outright and do not
                // fall back to single numbers.
                if (RangeRe.IsMatch(t))
                {
                    string[] ab = RangeRe.Split(t);
                    if (ab.Length == 2 && IntRe.IsMatch(ab[0].Trim()) && IntRe.IsMatch(ab[1].Trim()))
                    {
                        // Digit runs too long for int make int.Parse throw OverflowException,
                        // which ParsePages does not catch.
                        int a = int.Parse(ab[0]), b = int.Parse(ab[1]);
                        // Reverse ranges count down: "8-5" gives 8,7,6,5, and "4-4" gives just 4.
                        int step = b >= a ? 1 : -1;
                        for (int x = a; step > 0 ? x <= b : x >= b; x += step) result.Add(x);
                    }
                }
                else if (IntRe.IsMatch(t)) result.Add(int.Parse(t));
            }
            // Order is kept and duplicates stay: "3,3-4" gives [3,3,4].
            return result;
        }

        /// <summary>
        /// 聚合试压包清单：第 1 行起每行 [页码(0), 管线号(1), 试压包名(2)]；按试压包名分组汇总页清单并去重，
        /// 每包页清单升序；第 3 列空则跳过，有包名的行记入 parsed。返 Dictionary pkg → 页码列表（升序）。
        /// </summary>
        public static Dictionary<string, List<int>> BuildGroups(List<string[]> rows, out List<GarmetecInfoRow> parsed)
        {
            parsed = new List<GarmetecInfoRow>();
            var byPkg = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            // Row 0 is a header and is never read, so a null or one-row list yields no groups.
            var all = rows ?? new List<string[]>();
            for (int i = 1; i < all.Count; i++)
            {
                string[] row = all[i];
                if (row == null || row.Length == 0) continue;
                // Names are trimmed and compared ordinally, so "P1" and "p1" form two groups.
                string pkg = (row.Length > 2 && row[2] != null ? row[2] : "").Trim();
                if (pkg.Length == 0) continue;
                // A package whose page text parses to nothing still gets a key with an empty list;
                // RunAll skips such packages.
                List<int> pages = ParsePages(row.Length > 0 ? row[0] : null);
                var info = new GarmetecInfoRow { PagesRaw = (row.Length > 0 && row[0] != null) ? row[0] : "",
                    LineNumber = (row.Length > 1 && row[1] != null) ? row[1] : "", Pkg = pkg };
                parsed.Add(info);
                List<int> list;
                if (!byPkg.TryGetValue(pkg, out list)) { list = new List<int>(); byPkg[pkg] = list; }
                // Deduplicates per package with a linear Contains, keeping first-seen order until
                // the sort below.
                foreach (int p in pages) if (!list.Contains(p)) list.Add(p);
            }
            // Keys are copied to a list first because assigning through the indexer while
            // enumerating Keys would break the enumerator; rows "5-6" and "3,5" for P1 end as
            // [3,5,6].
            foreach (string pkg in byPkg.Keys.ToList())
                byPkg[pkg] = byPkg[pkg].OrderBy(x => x).ToList();
            return byPkg;
        }

        /// <summary>试压包输出文件名：去路径非法字符。</summary>
        public static string SafeName(string pkg) { return FileNames.Safe(pkg, "试压包"); }

        /// <summary>
        /// 单试压包 PDF 合并：从源 PDF 按页码组合单包 PDF（经 pdftools merge --json 规格文件）。
        /// </summary>
        public static Dictionary<string, object> Merge(KernelTool tool, string srcPdf, IList<int> pages, string outPdf)
        {
            var o = new Dictionary<string, object> { { "ok", false } };
            // Both checks return before anything is written to disk.
            if (tool == null || !tool.Available) { o["error"] = tool != null ? tool.LastError : "pdftools 不可用"; return o; }
            if (pages == null || pages.Count == 0) { o["error"] = "页码列表为空"; return o; }
            // Exceptions from creating the directory or writing the spec become the error text
            // instead of propagating.
            try
            {
                // Serialized as {"out":..., "files":[{"path":srcPdf,"range":"3,5,6"}]}; the range
                // keeps the caller's page order.
                var spec = new Dictionary<string, object>
                {
                    { "out", outPdf },
                    { "files", new List<object> { new Dictionary<string, object> {
                        { "path", srcPdf },
                        { "range", string.Join(",", pages.Select(p => p.ToString())) }
                    } } }
                };
                string outDir = Path.GetDirectoryName(outPdf);
                if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
                // The spec file sits beside the output, uses a relative name in the working
                // directory when outPdf has no directory part, and goes to the temp folder only
                // when GetDirectoryName returns null; the 8-character GUID prefix makes name
                // clashes between concurrent merges unlikely.
                string tmpSpec = Path.Combine(outDir ?? Path.GetTempPath(), "garmetec-merge-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
                File.WriteAllText(tmpSpec, new JavaScriptSerializer().Serialize(spec), new UTF8Encoding(false));
                // The inner finally deletes the spec whether RunRaw returns or throws, and delete
                // errors are ignored so they never replace the merge result.
                try
                {
                    // A null reply means the tool could not be run, so its LastError is passed on.
                    var res = tool.RunRaw(new[] { "merge", "--json", tmpSpec }, 300000);
                    if (res == null) { o["error"] = tool.LastError; return o; }
                    // On failure the reported error gets " (rc=N)" appended when the reply carries
                    // an rc key.
                    bool ok = KernelTool.Truthy(res, "ok");
                    o["ok"] = ok;
                    if (ok) o["pages"] = KernelTool.Int(res, "pages", pages.Count);
                    else o["error"] = KernelTool.Str(res, "error") + (res.ContainsKey("rc") ? " (rc=" + res["rc"] + ")" : "");
                }
                finally { try { File.Delete(tmpSpec); } catch { } }
            }
            catch (Exception ex) { o["error"] = ex.Message; }
            return o;
        }

        /// <summary>
        /// 聚合 + 批量 PDF 合并：infoRows（页码/管线号/试压包名）→ BuildGroups → 逐包
        /// Merge(srcPdf,pages,outDir\{pkg}.pdf)；页码为空的包跳过。
        /// </summary>
        public static Dictionary<string, object> RunAll(KernelTool tool, string srcPdf, List<string[]> infoRows, string outDir)
        {
            // All four counters exist from the start, so a failure before the loop still returns
            // them as zero.
            var o = new Dictionary<string, object> { { "ok", false }, { "total", 0 }, { "okCount", 0 }, { "failCount", 0 } };
            try
            {
                List<GarmetecInfoRow> parsed;
                var groups = BuildGroups(infoRows, out parsed);
                var outputs = new List<Dictionary<string, object>>();
                // A null or invalid outDir throws here, and the catch below turns it into an error
                // with ok=false.
                Directory.CreateDirectory(outDir);
                int okN = 0, failN = 0;
                foreach (var kv in groups)
                {
                    List<int> pages = kv.Value;
                    // Skipped packages are not counted, so total can exceed okCount plus
                    // failCount.
                    if (pages.Count == 0) continue;
                    string outPdf = Path.Combine(outDir, SafeName(kv.Key) + ".pdf");
                    var r = Merge(tool, srcPdf, pages, outPdf);
                    outputs.Add(new Dictionary<string, object> { { "pkg", kv.Key }, { "pages", pages.Count }, { "out", outPdf }, { "ok", r["ok"] } });
                    if (KernelTool.Truthy(r, "ok")) okN++; else failN++;
                }
                // ok=true only means the batch ran to the end; failCount and each outputs entry
                // show which merges failed.
                o["ok"] = true;
                o["total"] = groups.Count;
                o["okCount"] = okN;
                o["failCount"] = failN;
                o["outputs"] = outputs;
            }
            catch (Exception ex) { o["error"] = ex.Message; }
            return o;
        }

        // ================================================================
        // 报告云调用（/api/report/*）
        // ================================================================
        /// <summary>
        /// 云调用壳：无 token → FailMsg(MsgTokenInvalid)；无地址 → FailMsg(MsgNeedOnlinePack)；
        /// 断网 → FailMsg("断网")；HttpHook 可替换作测试注入。响应含 raw 时按 JSON 解析。
        /// </summary>
        public static Dictionary<string, object> CloudPost(string server, Dictionary<string, object> body, string path, int timeoutMs)
        {
            try
            {
                // The token is checked before the server, so with neither present the caller sees
                // MsgTokenInvalid.
                string token = TokenHook != null ? TokenHook() : LicenseLink.ReadToken();
                if (string.IsNullOrEmpty(token)) return FailMsg(MsgTokenInvalid);
                if (string.IsNullOrEmpty(server)) return FailMsg(MsgNeedOnlinePack);
                // Copies the caller's body so the token is not added to it; a null body, or one
                // already holding "token", throws here and ends in the catch-all message.
                var b = new Dictionary<string, object>(body) { { "token", token } };
                // The hook is read once so the null test and the call use the same delegate even
                // if another thread replaces it.
                var hook = HttpHook;
                Dictionary<string, object> r = hook != null ? hook(server, path, b, timeoutMs) : LicenseLink.HttpJson(server, path, "POST", b, timeoutMs, null);
                if (r == null || NetMsg.IsOffline(r)) return FailMsg("断网");
                // A raw reply string is parsed as JSON and replaces r; if parsing fails or yields
                // null, r is returned unchanged, and MaxJsonLength is lifted because replies carry
                // Base64 files.
                if (r.ContainsKey("raw"))
                {
                    try
                    {
                        var jr = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(Convert.ToString(r["raw"]));
                        if (jr != null) r = jr;
                    }
                    catch { }
                }
                return r;
            }
            catch (Exception ex) { return FailMsg("试压包服务异常：" + ex.Message); }
        }

        /// <summary>
        /// Uses the "message" key read by ReportMessage, whereas Merge and RunAll use "error".
        /// </summary>
        private static Dictionary<string, object> FailMsg(string message)
        {
            return new Dictionary<string, object> { { "ok", false }, { "message", message } };
        }

        /// <summary>服务器返回 message 优先，无则默认文案。</summary>
        public static string ReportMessage(Dictionary<string, object> r, string defaultMsg)
        {
            // A null or empty message falls back to the default as well.
            if (r != null && r.ContainsKey("message"))
            {
                string m = Convert.ToString(r["message"]);
                if (!string.IsNullOrEmpty(m)) return m;
            }
            return defaultMsg;
        }

        /// <summary>报告输出路径：{dir}\{safe(pkg)}_试压包.docx。</summary>
        public static string ReportOut(string outDir, string pkg)
        {
            // A null outDir yields a bare file name, resolved against the working directory.
            return Path.Combine(outDir ?? "", SafeName(pkg) + "_试压包.docx");
        }

        /// <summary>
        /// 读取试压包列表：POST /api/report/pkgs（数据源文件 Base64）。
        /// 返 {ok, pkgs(list)} 或 {ok=false, message}。
        /// </summary>
        public static Dictionary<string, object> ListPkgs(string dataPath, string server = null)
        {
            var o = new Dictionary<string, object> { { "ok", false } };
            // Argument and file checks run before any network call.
            if (string.IsNullOrEmpty(dataPath)) { o["message"] = "参数不完整"; return o; }
            if (!File.Exists(dataPath)) { o["message"] = "数据源文件不存在：" + dataPath; return o; }
            string srv = string.IsNullOrEmpty(server) ? LicenseLink.ResolveServer() : server;
            // The whole file is loaded into memory and sent as Base64.
            var body = new Dictionary<string, object> { { "dataB64", Convert.ToBase64String(File.ReadAllBytes(dataPath)) } };
            var r = CloudPost(srv, body, "/api/report/pkgs", 100000);
            if (r == null || !KernelTool.Truthy(r, "ok")) { o["message"] = ReportMessage(r, MsgNeedOnlineList); return o; }
            var d = r.ContainsKey("data") ? r["data"] as Dictionary<string, object> : null;
            var pkgs = new List<string>();
            // A missing or non-enumerable pkgs value leaves an empty list with ok=true; each item
            // is stringified with Convert.ToString.
            if (d != null && d.ContainsKey("pkgs") && d["pkgs"] is System.Collections.IEnumerable)
            {
                foreach (var it in (System.Collections.IEnumerable)d["pkgs"]) pkgs.Add(Convert.ToString(it));
            }
            o["ok"] = true;
            o["pkgs"] = pkgs;
            return o;
        }

        /// <summary>
        /// 单包报告：数据源 Base64 + 试压包名 + 非空表头元数据 → POST /api/report/pack →
        /// 解码 docxB64 写 outPath。返 {ok, out, fileName, size, sha256} 或 {ok=false, message}。
        /// </summary>
        public static Dictionary<string, object> Report(string dataPath, string pkg, string outPath,
            string project, string unit, string general, string construction, string supervisor,
            string server = null)
        {
            var fail = new Dictionary<string, object> { { "ok", false } };
            if (string.IsNullOrEmpty(dataPath) || string.IsNullOrEmpty(pkg) || string.IsNullOrEmpty(outPath))
            { fail["message"] = "参数不完整"; return fail; }
            if (!File.Exists(dataPath)) { fail["message"] = "数据源文件不存在：" + dataPath; return fail; }
            var body = new Dictionary<string, object>
            {
                { "dataB64", Convert.ToBase64String(File.ReadAllBytes(dataPath)) },
                { "pkg", pkg }
            };
            var meta = new Dictionary<string, string>
            {
                { "project", project }, { "unit", unit }, { "general", general },
                { "construction", construction }, { "supervisor", supervisor }
            };
            // Only non-empty header values are sent; empty ones are left out of the body rather
            // than sent as empty strings.
            foreach (var kv in meta) if (!string.IsNullOrEmpty(kv.Value)) body[kv.Key] = kv.Value;
            string srv = string.IsNullOrEmpty(server) ? LicenseLink.ResolveServer() : server;
            var r = CloudPost(srv, body, "/api/report/pack", 170000);
            if (r == null || !KernelTool.Truthy(r, "ok")) { fail["message"] = ReportMessage(r, MsgNeedOnlinePack); return fail; }
            var d = r.ContainsKey("data") ? r["data"] as Dictionary<string, object> : null;
            string b64 = d != null && d.ContainsKey("docxB64") ? Convert.ToString(d["docxB64"]) : "";
            // A successful reply without docxB64 is still reported as a failure.
            if (string.IsNullOrEmpty(b64)) { fail["message"] = "服务端返回空报告"; return fail; }
            try
            {
                string dir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Invalid Base64 throws FormatException here and is reported as a write failure;
                // an existing file at outPath is overwritten.
                File.WriteAllBytes(outPath, Convert.FromBase64String(b64));
            }
            catch (Exception ex) { fail["message"] = "报告写入失败：" + ex.Message; return fail; }
            var ok = new Dictionary<string, object> { { "ok", true }, { "out", outPath } };
            // Optional fields are copied only when the server sends them.
            if (d != null)
            {
                if (d.ContainsKey("fileName")) ok["fileName"] = Convert.ToString(d["fileName"]);
                if (d.ContainsKey("size")) ok["size"] = Convert.ToInt64(d["size"]);
                if (d.ContainsKey("sha256")) ok["sha256"] = Convert.ToString(d["sha256"]);
            }
            return ok;
        }

        /// <summary>
        /// 生成数据源模板：POST /api/report/template → 解码 fileB64 写 {dir}\{safe(fileName)}。
        /// 返 {ok, path, fileName} 或 {ok=false, message}。
        /// </summary>
        public static Dictionary<string, object> MakeTemplate(string dir, string server = null)
        {
            var f0 = new Dictionary<string, object> { { "ok", false } };
            if (string.IsNullOrEmpty(dir)) { f0["message"] = "参数不完整"; return f0; }
            string srv = string.IsNullOrEmpty(server) ? LicenseLink.ResolveServer() : server;
            var body = new Dictionary<string, object> { { "action", "template" } };
            var r = CloudPost(srv, body, "/api/report/template", 30000);
            if (r == null || !KernelTool.Truthy(r, "ok")) { f0["message"] = ReportMessage(r, MsgNeedOnlineTpl); return f0; }
            var d = r.ContainsKey("data") ? r["data"] as Dictionary<string, object> : null;
            // Falls back to the default name when fileName is missing or empty, and FileNames.Safe
            // then cleans whatever name remains.
            string fn = d != null && d.ContainsKey("fileName") ? Convert.ToString(d["fileName"]) : "试压包数据源模板.xlsx";
            if (string.IsNullOrEmpty(fn)) fn = "试压包数据源模板.xlsx";
            fn = FileNames.Safe(fn, "试压包数据源模板.xlsx");
            string b64 = d != null && d.ContainsKey("fileB64") ? Convert.ToString(d["fileB64"]) : "";
            if (string.IsNullOrEmpty(b64)) { f0["message"] = "服务端返回空模板"; return f0; }
            // dir is not created here; if it does not exist, WriteAllBytes throws and the catch
            // returns the write-failure message.
            string path = Path.Combine(dir, fn);
            try
            {
                File.WriteAllBytes(path, Convert.FromBase64String(b64));
            }
            catch (Exception ex) { f0["message"] = "模板写入失败：" + ex.Message; return f0; }
            return new Dictionary<string, object> { { "ok", true }, { "path", path }, { "fileName", fn } };
        }
    }
}
