/*
 * Asks the update server whether a newer version exists and turns the JSON reply into a flat
 * result dictionary plus a display string. ResolveServer picks the base address. Check performs
 * one GET and always returns a dictionary carrying ok, offline, hasNew, version, text and error.
 * UiText derives the message from such a dictionary. Failures are reported in the dictionary
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Update check: queries `/api/version/get` on the update server and reports the result;
    /// it never downloads packages or overwrites files.
    /// </summary>
    public static class UpdateCheck
    {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // TALROLOR_UPD_SERVER 优先，否则由 LicenseLink 解析服务器地址
        public static string ResolveServer() {
            // Surrounding spaces and trailing slashes are removed, so the API path can be appended
            // directly.
            try { string env = Environment.GetEnvironmentVariable("TALROLOR_UPD_SERVER"); if (!string.IsNullOrEmpty(env)) return env.Trim().TrimEnd('/'); }
            catch { }
            return LicenseLink.ResolveServer();
        }

        public static Dictionary<string, object> Check(string server, string currentVersion, int timeoutMs = 6000)
        {
            var r = new Dictionary<string, object> {
                { "ok", false }, { "offline", false }, { "hasNew", false },
                { "version", "" }, { "text", "" }, { "error", "" }
            };
            try {
                // A null server yields a relative URL that fails the scheme check below; the
                // version is escaped as a query value.
                var url = (server ?? "").TrimEnd('/') + "/api/version/get?version=" + Uri.EscapeDataString(currentVersion ?? "");
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                    r["text"] = "检查失败：更新服务器地址不合法";
                    r["error"] = "更新服务器地址不合法";
                    return r;
                }
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Accept = "application/json";
                // Timeout covers obtaining the response and ReadWriteTimeout covers reading the
                // body; both use the same budget.
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8)) {
                        var text = sr.ReadToEnd();
                        // GetResponse throws WebException for error statuses, so this branch sees
                        // only other non-200 codes that still returned a response.
                        if (resp.StatusCode != HttpStatusCode.OK) { r["text"] = "检查失败：服务器返回 HTTP " + (int)resp.StatusCode; r["error"] = "HTTP " + (int)resp.StatusCode; return r; }
                        var outer = json.Deserialize<Dictionary<string, object>>(text);
                        var data = outer;
                        // Replies may wrap the payload in a "data" object; otherwise the top-level
                        // object is read directly.
                        if (outer != null && outer.ContainsKey("data") && outer["data"] is Dictionary<string, object>) data = (Dictionary<string, object>)outer["data"];
                        // A payload without "ok" counts as success; when "ok" is present,
                        // Convert.ToBoolean decides.
                        r["ok"] = data != null && (!data.ContainsKey("ok") || Convert.ToBoolean(data["ok"]));
                        var hasNew = data != null && data.ContainsKey("hasNew") && Convert.ToBoolean(data["hasNew"]);
                        r["hasNew"] = hasNew;
                        r["version"] = data != null && data.ContainsKey("version") ? Convert.ToString(data["version"]) : "";
                        foreach (var k in new [] { "url", "sha256", "md5", "notes", "size", "base", "frontend" })
                            if (data != null && data.ContainsKey(k) && !r.ContainsKey(k)) r[k] = data[k];
                        r["text"] = hasNew ? ("发现新版本 V" + Convert.ToString(r["version"])) : "已是最新版本";
                        return r;
                    }
                }
            }
            catch (WebException wex) {
                var resp = wex.Response as HttpWebResponse;
                if (resp != null) {
                    // An HTTP error response is not treated as offline: offline stays false and ok
                    // stays false.
                    r["error"] = "HTTP " + (int)resp.StatusCode;
                    r["text"] = "检查失败：服务器返回 HTTP " + (int)resp.StatusCode;
                    return r;
                }
                // A WebException with no response, as with name-resolution, connection or timeout
                // failures, marks the result offline.
                r["ok"] = false; r["offline"] = true; r["text"] = "断网"; r["error"] = wex.GetType().Name + ": " + wex.Message;
                return r;
            }
            catch (Exception ex) {
                // Keep update failures non-blocking. The UI shows `断网`.
                r["ok"] = false; r["offline"] = true; r["text"] = "断网"; r["error"] = ex.GetType().Name + ": " + ex.Message;
                return r;
            }
        }

        public static string UiText(Dictionary<string, object> r)
        {
            if (r == null) return "检查失败：无结果";
            // Checks run in the order offline, then not ok, then hasNew, so an offline result
            // shows 断网 whatever the other flags say.
            if (r.ContainsKey("offline") && Convert.ToBoolean(r["offline"])) return "断网";
            bool ok = r.ContainsKey("ok") && r["ok"] != null && Convert.ToBoolean(r["ok"]);
            if (!ok) return "检查失败：" + (r.ContainsKey("error") && Convert.ToString(r["error"]).Length > 0 ? Convert.ToString(r["error"]) : "服务器异常");
            if (r.ContainsKey("hasNew") && Convert.ToBoolean(r["hasNew"])) return "发现新版本 V" + Convert.ToString(r.ContainsKey("version") ? r["version"] : "");
            return "已是最新版本";
        }
    }
}
