/*
 * Sends a base64 image for table recognition, either through the server proxy at /api/glm/ocr or
 * directly to the cloud layout_parsing endpoint, and returns every outcome as a string-keyed
 * dictionary carrying ok, offline, text and error. RecognizeImage builds the request, optionally
 * takes a static three-slot semaphore shared by all instances, and picks the direct or proxy
 * route; a failed proxy call may fall back to DirectOnce. Both routes go through HttpOnce, which
 * retries a 429 once after a wait unless the body has code QUOTA. IsNetFail separates socket-level
 * failures from HTTP errors, so HTTP errors (429 included) come back through Fail with
 * offline=false. ParseResponse and ParseDirect turn the proxy's tables and the direct response's
 * HTML tables into rows of strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// 识别客户端：经服务端代理调 /api/glm/ocr，必要时直连云端 layout_parsing。
    /// 断网判定：只有套接字级连接失败 / 超时才算断网；HTTP 错误 / 429 限流
    /// 都不算断网 —— 助手仍在线，只是提取不可用。
    /// </summary>
    public sealed class GllmClient
    {
        public string Server = "";                 // 为空时由 LicenseLink 解析
        public string Token = "";                   // 为空时由 LicenseLink 读取
        /// <summary>
        /// Used for every HttpJson call, including the 429 retry, so a throttled request with the
        /// defaults can take up to 60 s + 15 s + 60 s = 135 s.
        /// </summary>
        public int TimeoutMs = 60000;               // layout_parsing 单页长，给足
        public int Http429WaitMs = 15000;           // 429 后重试前的等待
        /// <summary>
        /// Reset to null at the start of each RecognizeImage call and filled only on some failure
        /// paths; DirectOnce also writes it on a direct network failure.
        /// </summary>
        public string LastError;
        /// <summary>
        /// Written by HttpOnce only when the first response is not a network failure, so it can
        /// hold the status of an earlier call.
        /// </summary>
        public int LastHttpStatus;                  // 最近一次请求的 HTTP 状态
        public Action<string> Log;                  // 可选日志注入（调用方传入才追加）
        // 直连密钥；为空时运行时读 GlmKeyStore
        public string GlmKey = "";
        /// <summary>
        /// ForceProxy wins when both flags are set, because the direct branch in RecognizeImage
        /// tests !ForceProxy first.
        /// </summary>
        public bool ForceDirect;
        public bool ForceProxy;
        /// <summary>
        /// 跨实例共享的并发闸口（最多 3 个并发请求）。
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim GlmSem =
            new System.Threading.SemaphoreSlim(3, 3);
        // true(默认)=代理失败时再试一次直连; false=代理失败直接失败
        public bool AllowDirect = true;

        /// <summary>
        /// MinValue makes the first IsOnline read always probe.
        /// </summary>
        DateTime lastProbe = DateTime.MinValue;

        /// <summary>
        /// 服务器地址：实例字段优先，否则由 LicenseLink 解析。
        /// </summary>
        string ServerOf() { return string.IsNullOrEmpty(Server) ? LicenseLink.ResolveServer() : Server; }
        string TokenOf() { return string.IsNullOrEmpty(Token) ? LicenseLink.ReadToken() : Token; }

        /// <summary>快速联网探测；5 秒内复用上次结果，前台不反复等待超时</summary>
        public bool IsOnline
        {
            get
            {
                try
                {
                    // A read within 5 seconds of the last successful probe returns the cached
                    // result without network traffic.
                    if ((DateTime.UtcNow - lastProbe).TotalSeconds < 5)
                        return lastProbeOk;
                    // The probe waits at most 4000 ms; if it throws, false is returned and
                    // lastProbe is not updated, so the next read probes again.
                    lastProbeOk = LicenseLink.ProbeServer(ServerOf(), 4000);
                    lastProbe = DateTime.UtcNow;
                    return lastProbeOk;
                }
                catch { return false; }
            }
        }
        /// <summary>
        /// Cached result of the last completed probe, paired with lastProbe.
        /// </summary>
        bool lastProbeOk = false;

        // 可见文案严格口径: AI/密钥/额度等账户概念不入可见字符串;
        // 智谱/bigmodel 禁止出现在面向客户的字面 —— 仅允许 Trace/日志。
                // 可见文案严禁出现显著模型命名(GLM)或智谱 —— 统一"识别接口"措辞
        public static string SanitizeMsg(string s)
        {
            try
            {
                // Null input comes back as an empty string, never null.
                if (string.IsNullOrEmpty(s)) return s ?? "";
                // Replacements are ordinal and case-sensitive, so only the listed spellings
                // change; "bigmodel.cn" is replaced before "bigmodel", otherwise "bigmodel.cn"
                // would become "云端.cn".
                return s
                    .Replace("GLM", "识别").Replace("glm", "识别")
                    .Replace("智谱", "云端").Replace("bigmodel.cn", "云端").Replace("bigmodel", "云端")
                    .Replace("API key", "密钥").Replace("api key", "密钥").Replace("API_KEY", "密钥");
            }
            catch { return s ?? ""; }
        }

        /// <summary>
        /// Builds the offline result shape with fixed text; besides real network failures it is
        /// also used for missing input, missing keys and any exception.
        /// </summary>
        static Dictionary<string, object> Off(string error)
        {
            return new Dictionary<string, object> {
                { "ok", false },
                { "offline", true },
                { "text", "断网" },
                { "error", SanitizeMsg(error) }
            };
        }

        // 云端处理异常/超时/后端繁忙 —— 统一话术(不暴露 GLM/智谱)
        static Dictionary<string, object> Fail(string text, string error)
        {
            // Non-offline failure shape; a null text falls back to the generic failure wording,
            // and error is always sanitized.
            return new Dictionary<string, object> {
                { "ok", false },
                { "offline", false },
                { "text", text ?? "提取失败" },
                { "error", SanitizeMsg(error) }
            };
        }

        /// <summary>
        /// 调 /api/glm/ocr —— 经服务端代理识别。
        /// 返回: { ok, offline, text, error, rows, content, tokens }
        /// </summary>
        public Dictionary<string, object> RecognizeImage(string b64, Dictionary<string, object> dict)
        {
            LastError = null;
            // Records whether this call actually took the semaphore, so the finally block releases
            // only what was acquired.
            bool semHeld0 = false;
            try
            {
                // Missing image data is reported through the offline shape even though no request
                // was made.
                if (string.IsNullOrEmpty(b64)) return Off("缺少图片数据（未渲染到识别区域）");
                string tok = TokenOf();
                if (string.IsNullOrEmpty(tok)) return Off("无授权令牌（请先在老壳登录）");
                var req = new Dictionary<string, object>
                {
                    { "token", tok },
                    { "fileB64", b64 }
                };
                if (dict != null && dict.ContainsKey("rect") && dict["rect"] != null && !(dict["rect"] is string))
                {
                    var nums = new List<double>();
                    foreach (var o in (IEnumerable)dict["rect"]) nums.Add(Convert.ToDouble(o));
                    // Only the first four numbers are sent: [10, 20, 300, 400, 5] becomes [10, 20,
                    // 300, 400]; fewer than four drops rect entirely.
                    if (nums.Count >= 4) req["rect"] = new double[] { nums[0], nums[1], nums[2], nums[3] };
                }
                // colHint 透传（列数提示），仅取正整数
                if (dict != null && dict.ContainsKey("colHint"))
                {
                    // A value that cannot convert is silently ignored, and 0 or negative values
                    // are not forwarded.
                    try { int ch = Convert.ToInt32(dict["colHint"]); if (ch > 0) req["colHint"] = ch; } catch { }
                }

                // Wait has no timeout, so a fourth concurrent caller blocks until one of the three
                // slots is released.
                if (UiPrefs.GlmSem)
                {
                    GlmSem.Wait();
                    semHeld0 = true;
                }

                // 直连模式：ForceProxy 优先；ForceDirect 或 UiPrefs.GlmDirect 时直连
                if (!ForceProxy && (ForceDirect || UiPrefs.GlmDirect))
                {
                    // In forced direct mode the proxy is never tried; without a key the call ends
                    // here.
                    string dkey = DirectKeyOf();
                    if (string.IsNullOrEmpty(dkey)) return Off("直连密钥不可用");
                    var dres = DirectOnce(b64, dkey);
                    // DirectOnce returns null for every failure, so this path always reports the
                    // generic retry message.
                    return dres ?? Fail("提取失败，请稍后重试", "直连失败");
                }

                // 代理链路
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // No extra headers are sent; the token travels in the JSON body.
                var resp = HttpOnce(ServerOf(), "/api/glm/ocr", req, null);
                // The elapsed time includes any 429 wait and retry inside HttpOnce.
                try { PerfTiming.Mark("glm-http-ms " + sw.ElapsedMilliseconds); } catch { }

                if (IsNetFail(resp))
                {
                    // 套接字级失败 → 真断网
                    LastError = resp.ContainsKey("error") ? Convert.ToString(resp["error"]) : "网络不可达";
                    return Off(LastError);
                }

                // A missing httpStatus becomes 0, which below counts as a service-side failure and
                // can trigger the direct fallback.
                int http = resp.ContainsKey("httpStatus") ? Convert.ToInt32(resp["httpStatus"]) : 0;
                string msg = resp.ContainsKey("message") ? Convert.ToString(resp["message"]) : "";
                // The proxy's message field is preferred; msg is read only when message is empty.
                if (string.IsNullOrEmpty(msg) && resp.ContainsKey("msg")) msg = Convert.ToString(resp["msg"]);
                bool okFlag = resp.ContainsKey("ok") && Convert.ToBoolean(resp["ok"]);

                // Success needs both HTTP 200 and a true ok flag; a 200 with ok false falls
                // through to the failure handling.
                if (http == 200 && okFlag)
                {
                    var parsed = ParseResponse(resp);
                    LastError = null;
                    return parsed;
                }

                // 代理错误体：用 proxy 提供的 message 作为可见文案的友好版
                bool keyIssue = msg.IndexOf("密钥", StringComparison.Ordinal) >= 0
                             || msg.IndexOf("未配置", StringComparison.Ordinal) >= 0;
                // True for every status except 408, 413 and 429, including 0 and 5xx: a 500 falls
                // back to direct, while a 429 whose message mentions 密钥 still falls back through
                // keyIssue.
                bool serviceSideFail = http != 408 && http != 413 && http != 429;

                // 代理失败或密钥问题 → 回落直连（408/413/429 不因状态码回落）
                if ((serviceSideFail || keyIssue) && AllowDirect &&
                    UiPrefs.GlmDirectFallback)
                {
                    string dkey = DirectKeyOf();
                    // Without a direct key the fallback is skipped quietly and the proxy's own
                    // error is reported.
                    if (!string.IsNullOrEmpty(dkey))
                    {
                        if (Log != null) { try { Log("[cld] 服务端代理失败(http=" + http + ") → 云端直连通道"); } catch { } }
                        var dres = DirectOnce(b64, dkey);
                        // A failed direct attempt leaves resp untouched, so the status checks
                        // below still use the proxy's status.
                        if (dres != null) { LastError = null; return dres; }
                        // 直连也失败 → 返回代理给的原始提示
                    }
                }

                if (http == 413) return Fail("文件超出限制，请缩小范围或拆分", msg);
                if (http == 408) return Fail("提取超时，请缩小范围重试", msg);
                // 429 here means HttpOnce's retry also got 429, or the first reply was a QUOTA
                // short-circuit.
                if (http == 429)
                {
                    // code QUOTA is compared case-insensitively; the extra quota flag lets callers
                    // tell a daily limit from ordinary throttling.
                    bool quotaHit = resp.ContainsKey("code") &&
                        string.Equals(Convert.ToString(resp["code"]), "QUOTA", StringComparison.OrdinalIgnoreCase);
                    var ret = Fail(quotaHit ? "今日识别次数已用完，请明天再试" : "请求较多，请稍后重试", msg);
                    if (quotaHit) ret["quota"] = true;
                    return ret;
                }

                // With no message, LastError records the bare status, e.g. "http=502".
                LastError = string.IsNullOrEmpty(msg) ? ("http=" + http) : msg;
                return Fail("提取失败，请稍后重试", msg);
            }
            catch (Exception ex)
            {
                // Any exception, including conversion errors while reading the request or
                // response, is reported as offline.
                LastError = ex.Message;
                return Off(ex.Message);
            }
            finally
            {
                // Release errors are swallowed so the finally block never replaces the method's
                // result with an exception.
                if (semHeld0) { try { GlmSem.Release(); } catch { } }
            }
        }

        // ── 直连 layout_parsing（代理失败时兜底 / 主动直连）──
        string DirectKeyOf() { return string.IsNullOrEmpty(GlmKey) ? GlmKeyStore.Get() : GlmKey; }
        /// <summary>
        /// Returns null for every failure so the caller chooses the visible message; the image is
        /// always labelled as a JPEG data URI whatever its real format.
        /// </summary>
        Dictionary<string, object> DirectOnce(string b64, string key)
        {
            var payload = new Dictionary<string, object>
            {
                { "model", "glm-ocr" },
                { "file", "data:image/jpeg;base64," + b64 },
                { "return_crop_images", false },
                { "need_layout_visualization", false }
            };
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + key } };
            var res = HttpOnce("https://open.bigmodel.cn", "/api/paas/v4/layout_parsing", payload, headers);
            // Only network failures set LastError here; a non-200 status or an empty body return
            // null without touching it.
            if (IsNetFail(res)) { LastError = res.ContainsKey("error") ? Convert.ToString(res["error"]) : "直连网络不可达"; return null; }
            int st = res.ContainsKey("httpStatus") ? Convert.ToInt32(res["httpStatus"]) : 0;
            if (st != 200) return null;
            // The parsed result is built from the raw response text rather than from the decoded
            // fields HttpJson returns.
            string raw = res.ContainsKey("raw") ? Convert.ToString(res["raw"]) : "";
            if (string.IsNullOrEmpty(raw)) return null;
            return ParseDirect(raw);
        }

        /// <summary>解析直连 layout_parsing 的原始响应：
        /// layout_details[].content 中的 &lt;table&gt;/&lt;tr&gt;/&lt;td&gt; HTML 片段转为行，
        /// 另取 md_results.markdown 与 usage.total_tokens；原始响应放在 raw（文字层按 layout_details 取框）。</summary>
        public static Dictionary<string, object> ParseDirect(string rawJson)
        {
            var rows = new List<string[]>();
            string md = "";
            int total = 0;
            try
            {
                // MaxJsonLength is raised to int.MaxValue so large layout responses are not
                // rejected by the serializer's default length limit.
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var j = ser.DeserializeObject(rawJson ?? "") as Dictionary<string, object>;
                if (j != null)
                {
                    if (j.ContainsKey("layout_details"))
                    {
                        var ld = j["layout_details"] as System.Collections.IEnumerable;
                        if (ld != null) foreach (var page in ld)
                        {
                            var pl = page as System.Collections.IEnumerable;
                            // Each page is expected to be a list of blocks; strings are skipped
                            // because a string is itself enumerable.
                            if (pl == null || page is string) continue;
                            foreach (var block in pl)
                            {
                                var bd = block as Dictionary<string, object>;
                                string c = (bd != null && bd.ContainsKey("content")) ? Convert.ToString(bd["content"]) : "";
                                // Blocks without a table fragment contribute nothing to rows.
                                if (c.IndexOf("<table", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                // The lazy pattern matches each row separately, so rows from all
                                // tables on all pages go into one flat list.
                                foreach (Match rm in Regex.Matches(c, "<tr[^>]*>([\\s\\S]*?)</tr>", RegexOptions.IgnoreCase))
                                {
                                    var cells = new List<string>();
                                    foreach (Match cm in Regex.Matches(rm.Groups[1].Value, "<t[dh][^>]*>([\\s\\S]*?)</t[dh]>", RegexOptions.IgnoreCase))
                                        cells.Add(Regex.Replace(cm.Groups[1].Value, "<[^>]+>", "").Replace("&nbsp;", " ").Replace("&amp;", "&").Trim());
                                    // Rows with no td/th cells are dropped.
                                    if (cells.Count > 0) rows.Add(cells.ToArray());
                                }
                            }
                        }
                    }
                    if (j.ContainsKey("md_results"))
                    {
                        var mr = j["md_results"] as Dictionary<string, object>;
                        if (mr != null && mr.ContainsKey("markdown")) md = Convert.ToString(mr["markdown"]);
                    }
                    if (j.ContainsKey("usage"))
                    {
                        var u = j["usage"] as Dictionary<string, object>;
                        if (u != null && u.ContainsKey("total_tokens")) total = Convert.ToInt32(u["total_tokens"]);
                    }
                }
            }
            catch { }
            // note "direct" is what separates a direct result from a proxy result, whose note is
            // empty.
            return new Dictionary<string, object> {
                { "ok", true }, { "online", true }, { "text", "" },
                { "rows", rows }, { "content", md }, { "tokens", total }, { "note", "direct" }, { "raw", rawJson ?? "" }
            };
        }

        // 429 等待 + 重试一次（QUOTA 配额终态不重试，TALROLOR_GLM_QUOTA_FAST=0 时关闭此短路）
        Dictionary<string, object> HttpOnce(string server, string path, Dictionary<string, object> body, Dictionary<string, string> headers)
        {
            var r = LicenseLink.HttpJson(server, path, "POST", body, TimeoutMs, headers);
            // A network failure is returned as is, before LastHttpStatus is touched.
            if (IsNetFail(r)) return r;
            int http = r.ContainsKey("httpStatus") ? Convert.ToInt32(r["httpStatus"]) : 0;
            LastHttpStatus = http;
            if (http == 429)
            {
                // QUOTA 配额终态：等再试仍是同样的 QUOTA 错误 → 快速短路不重试
                bool quotaFast = Environment.GetEnvironmentVariable("TALROLOR_GLM_QUOTA_FAST") != "0";
                bool quotaFastHit = quotaFast
                    && r.ContainsKey("code")
                    && string.Equals(Convert.ToString(r["code"]), "QUOTA", StringComparison.OrdinalIgnoreCase);
                if (!quotaFastHit)
                {
                    if (Log != null) { try { Log("[cld] 429 限流 → 等 " + (Http429WaitMs / 1000.0).ToString("0.#") + " 秒重试一次"); } catch { } }
                    // The wait blocks the calling thread, and inside RecognizeImage it holds a
                    // semaphore slot if one was taken.
                    System.Threading.Thread.Sleep(Http429WaitMs);
                    // Only one retry is made; a second 429 is returned unchanged to the caller.
                    r = LicenseLink.HttpJson(server, path, "POST", body, TimeoutMs, headers);
                    // 重试断网时保留上一次的 httpStatus
                    if (!r.ContainsKey("offline") || !Convert.ToBoolean(r["offline"])) LastHttpStatus = r.ContainsKey("httpStatus") ? Convert.ToInt32(r["httpStatus"]) : 0;
                }
                else if (Log != null) { try { Log("[cld] 429 QUOTA 配额终态 → 不重试"); } catch { } }
            }
            return r;
        }

        static bool IsNetFail(Dictionary<string, object> r)
        {
            // A null response counts as a network failure; values that cannot convert to bool are
            // ignored rather than thrown.
            if (r == null) return true;
            try { if (r.ContainsKey("offline") && Convert.ToBoolean(r["offline"])) return true; } catch { }
            try { if (r.ContainsKey("timeout") && Convert.ToBoolean(r["timeout"])) return true; } catch { }
            return false;
        }

        /// <summary>解析 ocr_server 响应体：tables / md_results.markdown / usage.total_tokens；原始响应体放在 raw</summary>
        public static Dictionary<string, object> ParseResponse(Dictionary<string, object> j)
        {
            var rows = new List<string[]>();
            object tables = null;
            // A top-level tables key takes priority over data.tables.
            if (j != null && j.ContainsKey("tables")) tables = j["tables"];
            else if (j != null && j.ContainsKey("data"))
            {
                var d = j["data"] as Dictionary<string, object>;
                if (d != null && d.ContainsKey("tables")) tables = d["tables"];
            }
            var tbl = tables as System.Collections.IEnumerable;
            // Expected shape is tables → rows → cells; string entries at any level are skipped
            // instead of being iterated character by character.
            if (tbl != null && !(tables is string))
            {
                foreach (var t in tbl)
                {
                    var rowsEnum = t as System.Collections.IEnumerable;
                    if (rowsEnum == null || t is string) continue;
                    foreach (var r in rowsEnum)
                    {
                        var cells = r as System.Collections.IEnumerable;
                        if (cells == null || r is string) continue;
                        var row = new List<string>();
                        foreach (var c in cells)
                            row.Add(Regex.Replace(Convert.ToString(c ?? ""), @"[\r\n]+", " ").Trim());
                        // Unlike ParseDirect, a row with zero cells is still added.
                        rows.Add(row.ToArray());
                    }
                }
            }

            string md = "";
            try
            {
                if (j != null && j.ContainsKey("md_results"))
                {
                    var mr = j["md_results"] as Dictionary<string, object>;
                    if (mr != null && mr.ContainsKey("markdown")) md = Convert.ToString(mr["markdown"]);
                }
            }
            catch { }

            int total = 0;
            try
            {
                if (j != null && j.ContainsKey("usage"))
                {
                    var u = j["usage"] as Dictionary<string, object>;
                    if (u != null && u.ContainsKey("total_tokens")) total = Convert.ToInt32(u["total_tokens"]);
                }
            }
            catch { }

            // raw is copied from the response's own raw entry, or "" when there is none.
            return new Dictionary<string, object> {
                { "ok", true },
                { "online", true },
                { "text", "" },
                { "rows", rows },
                { "content", md },
                { "tokens", total },
                { "note", "" },
                { "raw", j != null && j.ContainsKey("raw") ? j["raw"] : "" }
            };
        }
    }
}
