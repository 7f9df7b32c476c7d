/*
 * Reads the stored license token, chooses the license server and sends JSON over HTTP. ReadToken
 * and ResolveServer each check an environment variable first and then fall back to a file; on any
 * failure they return an empty token or the default server. HttpJson is the transport used by
 * ProbeServer and by the ledger export, and it catches every exception. It returns either the
 * response's JSON keys merged over httpStatus and raw, or an error record with offline, timeout
 * and netStatus flags. LicenseState is a plain holder of license fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using TorvoFen;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// License token storage, server resolution and JSON HTTP transport.
    /// </summary>
    public static class LicenseLink
    {
        /// <summary>
        /// Prefix marking a license file whose remaining text is base64 of data protected with
        /// Windows DPAPI.
        /// </summary>
        private const string DpMagic = "CPXDP1:";
        public const string DefaultServer = "https://license.example";
        public const string ExportPath = "/api/export/ledger";
        public const string GlmOcrPath = "/api/glm/ocr";

        /// <summary>
        /// The per-user roaming application data folder; ReadToken looks for license.dat here
        /// unless the environment variable names another file.
        /// </summary>
        public static string UserDataDir
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "welding-annotation-desktop");
            }
        }

        public static string ReadToken()
        {
            try
            {
                string env = Environment.GetEnvironmentVariable("TALROLOR_LICENSE_DAT");
                string licFile = string.IsNullOrEmpty(env) ? System.IO.Path.Combine(UserDataDir, "license.dat") : env;
                if (!System.IO.File.Exists(licFile)) return "";
                string raw = System.IO.File.ReadAllText(licFile, Encoding.UTF8).Trim();
                // Decryption uses the current user's DPAPI scope, so a file protected under
                // another user or machine fails to unprotect and yields an empty token.
                if (raw.StartsWith(DpMagic, StringComparison.Ordinal))
                {
                    try
                    {
                        byte[] ct = Convert.FromBase64String(raw.Substring(DpMagic.Length));
                        byte[] pt = System.Security.Cryptography.ProtectedData.Unprotect(ct, null,
                            System.Security.Cryptography.DataProtectionScope.CurrentUser);
                        raw = Encoding.UTF8.GetString(pt).Trim();
                    }
                    catch { return ""; }
                }
                // Plain or decrypted text alike must match TokenRe, or the token is empty.
                return TokenRe.IsMatch(raw) ? raw : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Two non-empty segments of letters, digits, underscore or hyphen joined by exactly one
        /// dot, such as "abc.def"; a third segment or padding characters fail the match.
        /// </summary>
        private static readonly Regex TokenRe = new Regex(
            @"^[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+$", RegexOptions.Compiled);

        public static string ResolveServer()
        {
            try
            {
                string env = Environment.GetEnvironmentVariable("TALROLOR_LICENSE_SERVER");
                // The environment variable wins; it is trimmed and loses its trailing slashes so
                // that HttpJson can append a path starting with a slash.
                if (!string.IsNullOrEmpty(env)) return env.Trim().TrimEnd('/');
                string cfg = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license-config.js");
                if (System.IO.File.Exists(cfg))
                {
                    string s = System.IO.File.ReadAllText(cfg, Encoding.UTF8);
                    // Only a single-quoted server entry in license-config.js next to the
                    // executable is recognised; a double-quoted value or an empty one falls
                    // through to DefaultServer.
                    var m = System.Text.RegularExpressions.Regex.Match(s, @"server\s*:\s*'([^']*)'");
                    if (m.Success && m.Groups[1].Value.Length > 0)
                        return m.Groups[1].Value.Trim().TrimEnd('/');
                }
            }
            catch { }
            return DefaultServer;
        }

        public static Dictionary<string, object> HttpJson(string server, string path, string method,
            Dictionary<string, object> body, int timeoutMs, Dictionary<string, string> headers = null)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                // Adds TLS 1.2 to the process-wide allowed protocols without removing the others;
                // a failure here is ignored.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                string url = (server ?? "").TrimEnd('/') + path;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = string.IsNullOrEmpty(method) ? "POST" : method.ToUpperInvariant();
                // The same timeout covers connecting and each read or write on the streams.
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Accept = "application/json";
                req.UserAgent = "talrolor-native/3.0.7";
                if (headers != null)
                    foreach (var kv in headers)
                        if (!string.IsNullOrEmpty(kv.Key)) req.Headers[kv.Key] = kv.Value;

                int httpStatus;
                string respText;
                try
                {
                    // GET and HEAD send no body; every other method always sends JSON, an empty
                    // object when body is null.
                    if (req.Method != "GET" && req.Method != "HEAD")
                    {
                        var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                        byte[] bytes = Encoding.UTF8.GetBytes(ser.Serialize(body ?? new Dictionary<string, object>()));
                        req.ContentType = "application/json";
                        req.ContentLength = bytes.Length;
                        using (var rs = req.GetRequestStream()) { rs.Write(bytes, 0, bytes.Length); }
                        // Timing marks apply only to /api/glm/ paths. Upload, first byte and
                        // download are all read from one stopwatch, so each mark is cumulative
                        // from the start.
                        if (path != null && path.Contains("/api/glm/")) PerfTiming.Mark("glm-up-ms " + sw.ElapsedMilliseconds);
                    }
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        if (path != null && path.Contains("/api/glm/")) PerfTiming.Mark("glm-ttfb-ms " + sw.ElapsedMilliseconds);
                        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            httpStatus = (int)resp.StatusCode;
                            respText = sr.ReadToEnd();
                            if (path != null && path.Contains("/api/glm/")) PerfTiming.Mark("glm-down-ms " + sw.ElapsedMilliseconds);
                        }
                    }
                }
                catch (WebException we)
                {
                    // Non-2xx responses arrive as a WebException that carries a Response. They are
                    // read like a success, so callers see statuses such as 403 or 429 together
                    // with their body.
                    var resp = we.Response as HttpWebResponse;
                    if (resp == null)
                    {
                        // offline is true only for DNS and connect failures; timeouts, broken
                        // connections and TLS failures set timeout instead, and other statuses set
                        // neither.
                        bool net = (we.Status == WebExceptionStatus.NameResolutionFailure
                            || we.Status == WebExceptionStatus.ProxyNameResolutionFailure
                            || we.Status == WebExceptionStatus.ConnectFailure);
                        bool timeout = (we.Status == WebExceptionStatus.Timeout
                            || we.Status == WebExceptionStatus.ReceiveFailure
                            || we.Status == WebExceptionStatus.SendFailure
                            || we.Status == WebExceptionStatus.ConnectionClosed
                            || we.Status == WebExceptionStatus.KeepAliveFailure
                            || we.Status == WebExceptionStatus.TrustFailure
                            || we.Status == WebExceptionStatus.SecureChannelFailure);
                        return new Dictionary<string, object>
                        {
                            { "ok", false }, { "offline", net }, { "timeout", timeout },
                            { "netStatus", we.Status.ToString() }, { "error", we.Message }
                        };
                    }
                    httpStatus = (int)resp.StatusCode;
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        respText = sr.ReadToEnd();
                }

                var r = new Dictionary<string, object>
                {
                    { "httpStatus", httpStatus }, { "raw", respText ?? "" }
                };
                // JSON keys are copied over httpStatus and raw; a body that does not parse as a
                // JSON object sets ok to false while status and raw text are kept.
                try
                {
                    var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    var obj = (Dictionary<string, object>)ser.DeserializeObject(respText ?? "");
                    if (obj != null)
                        foreach (var kv in obj) r[kv.Key] = kv.Value;
                }
                catch { r["ok"] = false; }
                return r;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a malformed URL, gives netStatus exception with
                // both offline and timeout false.
                return new Dictionary<string, object>
                {
                    { "ok", false }, { "offline", false }, { "timeout", false },
                    { "netStatus", "exception" }, { "error", ex.Message }
                };
            }
        }

        /// <summary>
        /// A null server is resolved first. Any HTTP status from 1 to 499 counts as reachable, so a
        /// 404 gives true, while a 503 or no response at all gives false unless the body says ok
        /// true.
        /// </summary>
        public static bool ProbeServer(string server, int timeoutMs)
        {
            var r = HttpJson(server ?? ResolveServer(), "/api/version/get?version=" + Uri.EscapeDataString("3.0.7"), "GET", null, timeoutMs);
            try
            {
                int st = r.ContainsKey("httpStatus") ? Convert.ToInt32(r["httpStatus"]) : 0;
                if (st > 0 && st < 500) return true;
                if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"])) return true;
            }
            catch { }
            return false;
        }
    }

    /// <summary>
    /// A mutable holder with public fields; Feat can't be replaced, but its contents can change.
    /// </summary>
    public sealed class LicenseState
    {
        public Dictionary<string, object> Kernel;
        public string Token = "";
        public string Id = "";
        public string Mode = "";
        public string Level = "";
        public long Expire = 0;
        public long Iat = 0;
        public readonly List<string> Feat = new List<string>();
    }
}
