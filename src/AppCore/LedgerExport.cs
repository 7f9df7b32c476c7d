/*
 * Builds a weld ledger as an xlsx file and returns the outcome to the caller as a result object
 * instead of showing dialogs. ExportXlsx is the entry point. When cloud export is on, it sends a
 * structured payload through CloudExport, which calls LicenseLink.HttpJson and turns each HTTP
 * outcome into either a checked file or a failure dictionary holding a short code and a notice; a
 * failed cloud call still leaves a local workbook that has only the header row. When cloud export
 * is off, ExportLedger builds the full table locally and XlsxSimple writes it. The Notices map
 * links each failure code to the text shown to the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TorvoFen;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Xlsx ledger export. Shows no MessageBox; the result goes back to the caller.
    /// </summary>
    public static class LedgerExport
    {
        public const string NoticeOffline = "数据需联网授权填充";
        public const string NoticeNetwork = "断网";
        public const string NoticeDenied = "账号状态异常，请联系客服";
        public const string NoticeMismatch = "请升级后重试";
        public const string NoticeKicked = "账号已在其他设备登录，请重新登录";
        public const string NoticeRate = "请求过于频繁，请稍后重试";

        /// <summary>
        /// Failure codes mapped to user notices; old-version shares the mismatch notice, and
        /// FailCloud and ExportXlsx fall back to the offline notice for any code not listed here.
        /// </summary>
        private static readonly Dictionary<string, string> Notices = new Dictionary<string, string>
        {
            { "offline", NoticeOffline }, { "network", NoticeNetwork }, { "denied", NoticeDenied },
            { "mismatch", NoticeMismatch }, { "old-version", NoticeMismatch },
            { "kicked", NoticeKicked }, { "rate", NoticeRate }
        };

        /// <summary>
        /// Defaults to on. Only the exact trimmed value 0 turns cloud export off; any other value,
        /// or no value, leaves it on, so " 0 " gives false while "false" gives true.
        /// </summary>
        public static bool CloudExportOn()
        {
            bool on = true;
            try
            {
                string raw = Environment.GetEnvironmentVariable("TALROLOR_EXPORT_CLOUD");
                if (!string.IsNullOrEmpty(raw))
                {
                    raw = raw.Trim();
                    if (raw == "0") on = false;
                    else if (raw == "1") on = true;
                }
            }
            catch { }
            return on;
        }

        /// <summary>
        /// Looks for the server's code first among the top-level keys HttpJson merged into the
        /// result, then by parsing the raw response text again. Any parse error or missing key
        /// yields an empty string, which matches none of the codes the callers compare against.
        /// </summary>
        private static string BodyCode(Dictionary<string, object> r)
        {
            try
            {
                string code = (r != null && r.ContainsKey("code")) ? Convert.ToString(r["code"]) : "";
                if (!string.IsNullOrEmpty(code)) return code;
                string raw = (r != null && r.ContainsKey("raw")) ? Convert.ToString(r["raw"]) : "";
                if (!string.IsNullOrEmpty(raw))
                {
                    var o = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                        .Deserialize<Dictionary<string, object>>(raw);
                    if (o != null && o.ContainsKey("code")) return Convert.ToString(o["code"]);
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// POST /api/export/ledger.
        /// Success requires HTTP 200 && ok === true && file.dataB64 with ZIP signature, then size/sha256.
        /// </summary>
        public static Dictionary<string, object> CloudExport(string server, string token, Dictionary<string, object> payload)
        {
            try
            {
                // A missing token, a non-https server or a payload without rows is never sent;
                // each of these is reported as offline.
                if (string.IsNullOrEmpty(token)) return FailCloud("offline");
                if (string.IsNullOrEmpty(server) || !server.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return FailCloud("offline");
                if (payload == null || !payload.ContainsKey("rows")) return FailCloud("offline");

                var body = new Dictionary<string, object>
                {
                    { "token", token },
                    { "version", "3.0.7" },
                    { "payload", payload }
                };
                // Uses a 15-second timeout. HttpJson copies the keys of the JSON body into its
                // result, next to httpStatus and raw.
                var r = LicenseLink.HttpJson(server, LicenseLink.ExportPath, "POST", body, 15000, null);

                // HttpJson sets offline only on DNS or connect failures. Timeouts and TLS failures
                // have no httpStatus, so they reach the final return as offline, and only real
                // no-connection cases get the network notice.
                if (r.ContainsKey("offline") && Convert.ToBoolean(r["offline"])) return FailCloud("network");
                int status = r.ContainsKey("httpStatus") ? Convert.ToInt32(r["httpStatus"]) : 0;
                // A missing or null ok counts as false, so a 200 response without an explicit ok
                // true is not treated as a success.
                bool ok = r.ContainsKey("ok") && r["ok"] != null && Convert.ToBoolean(r["ok"]);

                if (status == 200 && ok)
                {
                    var file = r.ContainsKey("file") ? r["file"] as Dictionary<string, object> : null;
                    string b64 = (file != null && file.ContainsKey("dataB64")) ? Convert.ToString(file["dataB64"]) : "";
                    if (string.IsNullOrEmpty(b64)) return FailCloud("offline");

                    byte[] data;
                    try { data = Convert.FromBase64String(b64); }
                    catch { return FailCloud("offline"); }
                    // PK signature check before claiming cloud success, so a non-xlsx body is
                    // never written to disk and reported as a cloud-filled file.
                    if (data.Length <= 1 || data[0] != 0x50 || data[1] != 0x4B) return FailCloud("offline");

                    try
                    {
                        if (r.ContainsKey("size"))
                        {
                            long expected = Convert.ToInt64(r["size"]);
                            // A size of zero or less is ignored; otherwise the decoded byte count
                            // must match exactly, so size 2048 with 2047 decoded bytes fails.
                            if (expected > 0 && data.Length != expected) return FailCloud("offline");
                        }
                        if (r.ContainsKey("sha256"))
                        {
                            string expectSha = Convert.ToString(r["sha256"]);
                            if (!string.IsNullOrEmpty(expectSha))
                            {
                                string actual;
                                using (var sha = SHA256.Create())
                                    actual = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                                if (!string.Equals(actual, expectSha, StringComparison.OrdinalIgnoreCase))
                                    return FailCloud("offline");
                            }
                        }
                    }
                    catch { return FailCloud("offline"); }

                    string name = (file != null && file.ContainsKey("name")) ? Convert.ToString(file["name"]) : "";
                    string mime = (file != null && file.ContainsKey("mime")) ? Convert.ToString(file["mime"]) : "";
                    // The success result keeps the base64 text rather than the decoded bytes, and
                    // ExportXlsx decodes it again to write the file. A success result has no code
                    // key.
                    return new Dictionary<string, object>
                    {
                        { "ok", true }, { "dataB64", b64 }, { "fileName", name ?? "" }, { "mime", mime ?? "" }, { "size", data.Length }
                    };
                }
                // Blocked cloud requests map to stable codes.
                if (status == 403)
                {
                    // On a 403 response, only kicked and old-version keep their own codes; any
                    // other body code, or none, becomes denied.
                    string c = BodyCode(r);
                    if (c == "kicked") return FailCloud("kicked");
                    if (c == "old-version") return FailCloud("old-version");
                    return FailCloud("denied");
                }
                if (status == 422) return FailCloud("mismatch");
                if (status == 429) return FailCloud("rate");
                // 200-with-ok-false collapses to offline so the caller never treats a fake success
                // as cloud-filled. Stable codes still ride through if explicit.
                if (status == 200 && r != null)
                {
                    string c2 = BodyCode(r);
                    if (c2 == "denied") return FailCloud("denied");
                    if (c2 == "kicked") return FailCloud("kicked");
                    if (c2 == "old-version") return FailCloud("old-version");
                    if (c2 == "mismatch") return FailCloud("mismatch");
                    // Inside a 200 body the rate limit arrives as RATE_LIMITED, while the 429
                    // status path needs no body code.
                    if (c2 == "RATE_LIMITED") return FailCloud("rate");
                }
                return FailCloud("offline");
            }
            catch (Exception) { return FailCloud("offline"); }
        }

        /// <summary>
        /// Builds every failure result: ok false, the given code, and that code's notice, or the
        /// offline notice when the code is not in Notices.
        /// </summary>
        private static Dictionary<string, object> FailCloud(string code)
        {
            return new Dictionary<string, object>
            {
                { "ok", false },
                { "code", code },
                { "message", Notices.ContainsKey(code) ? Notices[code] : NoticeOffline }
            };
        }

        /// <summary>Header labels only — local-dev / fallback.</summary>
        public static List<string> BuildHeader(List<ExportField> fields)
        {
            // A null or empty field list falls back to the default fields; null and disabled
            // entries are dropped, and a blank label shows the key instead.
            var fs = (fields != null && fields.Count > 0) ? fields : ExportLedger.DefaultFields();
            return fs.Where(x => x != null && x.On)
                .Select(x => string.IsNullOrEmpty(x.Label) ? x.K : x.Label).ToList();
        }

        /// <summary>Structured payload for the cloud contract. Numeric strings are sent as strings.</summary>
        private static Dictionary<string, object> BuildCloudPayload(List<Weld> welds, List<ExportField> fields)
        {
            var fs = ((fields != null && fields.Count > 0) ? fields : ExportLedger.DefaultFields()).Where(x => x != null && x.On).ToList();
            // External welds are left out. Sorting is by page, then by the numeric value of Num,
            // where a non-numeric Num counts as 0, so "10" comes after "9" instead of before it as
            // a string sort would place it.
            var list = (welds ?? new List<Weld>()).Where(w => w != null && !w.External).ToList();
            Func<string, double> numOf = s => { double d; return double.TryParse(s, out d) ? d : 0.0; };
            list.Sort((a, b) => { int c = a.Page - b.Page; return c != 0 ? c : numOf(a.Num).CompareTo(numOf(b.Num)); });
            var rows = new List<Dictionary<string, object>>();
            // Every row carries the same fixed keys whatever fields are enabled, with null strings
            // sent as empty and paramId always null; the fields list tells the server which
            // columns to show.
            foreach (var w in list)
                rows.Add(new Dictionary<string, object>
                {
                    { "uniqueCode", w.UniqueCode ?? "" }, { "page", w.Page },
                    { "num", w.Num ?? "" }, { "prefix", w.Prefix ?? "" }, { "suffix", w.Suffix ?? "" },
                    { "borderStyle", w.BorderStyle ?? "" }, { "paramId", null },
                    { "lineNumber", w.LineNumber ?? "" }, { "spec", w.Spec ?? "" }, { "material", w.Material ?? "" },
                    { "thickness", w.Thickness ?? "" }, { "remark", w.Remark ?? "" }
                });
            return new Dictionary<string, object>
            {
                { "sheetName", "焊口标注" },
                { "fields", fs.Select(x => new Dictionary<string, object> { { "k", x.K }, { "label", string.IsNullOrEmpty(x.Label) ? x.K : x.Label } }).ToList() },
                { "rows", rows }
            };
        }

        private static string WriteErrorSuffix()
        {
            // Adds XlsxSimple's last error inside full-width parentheses, or nothing when that
            // error is empty.
            return string.IsNullOrEmpty(XlsxSimple.LastError) ? "" : "（" + XlsxSimple.LastError + "）";
        }

        /// <summary>
        /// No MessageBox; the result is returned. Cloud on → server first;
        /// on failure a header-only local file plus notice. Cloud off → local build.
        /// </summary>
        public static LedgerExportResult ExportXlsx(List<Weld> welds, List<ExportField> fields,
            Func<Weld, bool> isShape, string outPath, string sheetName,
            bool cloudOn, string server = null, string token = null)
        {
            var res = new LedgerExportResult();
            try
            {
                var fs = (fields != null && fields.Count > 0) ? fields : ExportLedger.DefaultFields();

                if (cloudOn)
                {
                    // An empty server triggers resolution, but only a null token triggers
                    // ReadToken; an empty-string token passes through and CloudExport reports it
                    // as offline.
                    string srv = string.IsNullOrEmpty(server) ? LicenseLink.ResolveServer() : server;
                    string tok = token ?? LicenseLink.ReadToken();
                    var cloud = CloudExport(srv, tok, BuildCloudPayload(welds, fs));
                    // A success result has no code key, so code is offline here even on success
                    // until the write below clears it.
                    string code = cloud.ContainsKey("code") ? Convert.ToString(cloud["code"]) : "offline";
                    res.Code = code;
                    res.Notice = Notices.ContainsKey(code) ? Notices[code] : NoticeOffline;
                    if (Convert.ToBoolean(cloud["ok"]) && cloud.ContainsKey("dataB64"))
                    {
                        try
                        {
                            File.WriteAllBytes(outPath, Convert.FromBase64String(Convert.ToString(cloud["dataB64"])));
                            // Row count of the written worksheet, header excluded.
                            var read = XlsxSimple.Read(outPath);
                            // The read-back count includes the header row, so 1 read row means 0
                            // data rows. If the write or the read-back throws, Ok stays false,
                            // Error is set, and Code and Notice keep the offline values.
                            res.Ok = true; res.Path = outPath; res.Rows = read.Count > 0 ? read.Count - 1 : 0;
                            res.Notice = ""; res.Code = "";
                        }
                        catch (Exception we) { res.Error = "云端文件落盘失败：" + we.Message; }
                        // Returns here even when writing fails; after a cloud success no
                        // header-only fallback is tried.
                        return res;
                    }
                    // Fallback: header-only local file + notice.
                    var fallback = new List<string[]> { BuildHeader(fs).ToArray() };
                    // The fallback sets Ok true with Rows 0 while Code and Notice keep the failure
                    // reason, so callers must check Code to tell a header-only file from a filled
                    // one.
                    if (XlsxSimple.Write(outPath, fallback, sheetName)) { res.Ok = true; res.Path = outPath; res.Rows = 0; }
                    else res.Error = "xlsx 写入失败" + WriteErrorSuffix();
                    return res;
                }

                // When isShape is null, it defaults to a predicate that marks no weld.
                var aoa = ExportLedger.BuildExportAoa(welds ?? new List<Weld>(), fs, isShape ?? (_ => false));
                // Array.Clone gives shallow copies, so XlsxSimple.Write receives new row arrays
                // rather than the ones BuildExportAoa returned.
                var writeRows = aoa.Select(r => (string[])r.Clone()).ToList();
                if (XlsxSimple.Write(outPath, writeRows, sheetName))
                {
                    // Rows excludes the header row, and the local-dev code marks a file built
                    // locally.
                    res.Ok = true; res.Code = "local-dev"; res.Path = outPath; res.Rows = writeRows.Count - 1;
                }
                else res.Error = "xlsx 写入失败" + WriteErrorSuffix();
            }
            catch (Exception ex) { res.Error = ex.Message; }
            return res;
        }
    }
}
