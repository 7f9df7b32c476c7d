/*
 * Keeps the app's license state in one shared static object and drives it from a compact token.
 * The token is stored DPAPI-encrypted on disk, and its first dot-separated segment is decoded as
 * base64url JSON into level, expiry, id, mode and feature list. The gate checks (Evaluate,
 * LevelAllows, MembershipActive) parse the token again on every call and fall back to State fields
 * when the payload cannot be read. Every server request goes through Call, which uses HttpHook
 * when it is set and otherwise the HTTP helper, and logs the timing. A successful login or a
 * refresh that returns a token passes through ApplyLogin, which saves the token, reloads State,
 * signals the engine and raises Changed. Init must run first so the core client and engine
 * directory are known; without them the machine code stays empty unless KernelStatusHook supplies
 * it, and NetOk does nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// 授权中心：令牌持久化、载荷解析、模块门禁判定、登录/兑换/支付/刷新等授权网络请求。
    /// 令牌以 CurrentUser DPAPI 加密保存（默认 LicenseLink.UserDataDir\license.dat，可由环境变量 TALROLOR_LICENSE_DAT 覆盖）。
    /// </summary>
    public static class LicenseCenter
    {
        /// <summary>
        /// Prefix marking a DPAPI-protected base64 blob; content without it is read by
        /// ReadTokenFrom as plain token text.
        /// </summary>
        private const string DpMagic = "CPXDP1:";
        /// <summary>
        /// Matches exactly two non-empty base64url segments joined by one dot; padding '=', spaces
        /// or a third segment all fail the match.
        /// </summary>
        private static readonly Regex TokenRe = new Regex(@"^[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+$", RegexOptions.Compiled);
        /// <summary>
        /// Single shared instance that LoadFromToken, ApplyLogin and the logout paths change in
        /// place, so readers see updates without a new reference; nothing here takes a lock.
        /// </summary>
        public static readonly LicenseState State = new LicenseState();
        /// <summary>
        /// Unix seconds of the last successful Refresh; only Refresh sets it.
        /// </summary>
        public static long LastOnlineOkTs;

        /// <summary>
        /// Raised through NotifyChanged after login, refresh and logout.
        /// </summary>
        public static event Action Changed;
        private static IPdfCoreClient core;
        private static string kernelBinDir;
        /// <summary>
        /// Time the engine status was cached; KernelStatus reuses the cached status while it is
        /// younger than 30 seconds.
        /// </summary>
        private static DateTime kernelCacheAt = DateTime.MinValue;
        /// <summary>
        /// Only non-null engine statuses are stored here, and Refresh sets it to null so the next
        /// read goes to the engine.
        /// </summary>
        private static Dictionary<string, object> kernelCache;
        /// <summary>
        /// Once a non-empty machine code is found it is kept for the rest of the process; nothing
        /// in this class clears it.
        /// </summary>
        private static string machineCache;

        /// <summary>
        /// When set, Call uses this instead of a real HTTP request, passing path, method and body;
        /// its result is timed and logged like a normal response.
        /// </summary>
        public static Func<string, string, Dictionary<string, object>, Dictionary<string, object>> HttpHook;
        /// <summary>
        /// When set, KernelStatus and KernelStatusFresh both return its result directly and skip
        /// the core client and the cache.
        /// </summary>
        public static Func<Dictionary<string, object>> KernelStatusHook;

        public static string Server
        {
            get { return LicenseLink.ResolveServer(); }
        }

        // ============================================================
        // 初始化
        // ============================================================
        public static void Init(IPdfCoreClient coreClient, string binDir)
        {
            // Saves the engine client and directory used later by KernelStatusFresh and NetOk,
            // then fills State from what LicenseLink.ReadToken returns.
            core = coreClient;
            kernelBinDir = binDir;
            LoadFromToken(LicenseLink.ReadToken());
        }

        // ============================================================
        // 令牌文件读写
        // ============================================================
        private static string TokenFilePath()
        {
            // A non-empty environment value is used as the full file path; otherwise the file is
            // license.dat in the user data directory.
            var env = Environment.GetEnvironmentVariable("TALROLOR_LICENSE_DAT");
            return string.IsNullOrEmpty(env) ? Path.Combine(LicenseLink.UserDataDir, "license.dat") : env;
        }
        /// <summary>
        /// 读取授权令牌：CurrentUser DPAPI(CPXDP1:<b64>) 先解密；旧版明文令牌也兼容。
        /// 始终只返回合法令牌格式，否则空串。
        /// </summary>
        public static string ReadTokenFrom(string path)
        {
            try
            {
                // Every failure here falls to the catch and yields an empty string: a missing
                // file, bad base64, or DPAPI rejecting a blob made under another Windows user.
                string raw = File.ReadAllText(path, Encoding.UTF8).Trim();
                if (raw.StartsWith(DpMagic, StringComparison.Ordinal))
                {
                    // Only the text after the prefix is base64; Unprotect is called without extra
                    // entropy, the same way WriteToken protects the data.
                    byte[] enc = Convert.FromBase64String(raw.Substring(DpMagic.Length));
                    raw = Encoding.UTF8.GetString(ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser)).Trim();
                }
                // Decrypted or legacy plain content is returned only if it fits the two-segment
                // token pattern.
                return TokenRe.IsMatch(raw) ? raw : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Validates, encrypts and writes the token, returning {"ok":true} or
        /// {"ok":false,"error":...}; exceptions are turned into the error entry.
        /// </summary>
        public static Dictionary<string, object> WriteToken(string token)
        {
            string t = (token ?? "").Trim();
            // Rejects text that fails the pattern or is longer than 8192 characters before any
            // disk access.
            if (!TokenRe.IsMatch(t) || t.Length > 8192)
                return new Dictionary<string, object> { { "ok", false }, { "error", "授权内容格式非法（仅支持服务器令牌）" } };
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(t);
                byte[] enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                string blob = DpMagic + Convert.ToBase64String(enc);
                string f = TokenFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                // The temporary file sits next to the target and gets a ticks-based name for this
                // call; the real file is replaced only after the whole blob has been written.
                string tmp = f + ".tmp-" + DateTime.Now.Ticks.ToString();
                // UTF8Encoding(false) writes no byte-order mark, so the file holds just the prefix
                // and base64 text.
                File.WriteAllText(tmp, blob, new UTF8Encoding(false));
                // File.Move throws when the target exists, so the fallback deletes the old file
                // and moves again; an error in that second move goes to the outer catch.
                try { File.Move(tmp, f); }
                catch { try { File.Delete(f); } catch { } File.Move(tmp, f); }
                return new Dictionary<string, object> { { "ok", true } };
            }
            catch (Exception e)
            {
                return new Dictionary<string, object> { { "ok", false }, { "error", e.Message } };
            }
        }

        public static void ClearToken()
        {
            // Errors are ignored; callers follow this with LoadFromToken("") so the in-memory
            // State is cleared as well.
            try { string f = TokenFilePath(); if (File.Exists(f)) File.Delete(f); } catch { }
        }

        // ============================================================
        // 令牌载荷解析（.NET Framework 4.x 无原生 base64url）
        // ============================================================
        public static Dictionary<string, object> ParseToken(string tok)
        {
            // Only the first segment is decoded as the payload; the second segment is not read
            // here.
            string t = (tok ?? "").Trim();
            if (t.Length == 0) return null;
            string[] parts = t.Split('.');
            string s = parts[0];
            if (s.Length == 0) return null;
            // Converts base64url to standard base64 by mapping '-' to '+' and '_' to '/', then
            // pads to a multiple of four. For example, a 10-character segment gets "==" to reach
            // 12. A length of 4n+1 cannot decode, so it throws and the method returns null.
            string b64 = s.Replace('-', '+').Replace('_', '/');
            while (b64.Length % 4 != 0) b64 += "=";
            try
            {
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                // 授权载荷的 feat/mod 数组可能较大，放开 JavaScriptSerializer 的长度上限，避免解析失败误报「未授权」。
                var jss = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // Malformed base64, invalid UTF-8 JSON or non-object JSON all end as null through
                // the catch, and callers treat null as "no payload".
                return jss.Deserialize<Dictionary<string, object>>(json);
            }
            catch { return null; }
        }

        public static void LoadFromToken(string token)
        {
            // Every field is reset before parsing, so an empty or unreadable token leaves State
            // blank instead of keeping the previous account's values.
            State.Token = token ?? "";
            State.Id = ""; State.Mode = ""; State.Level = ""; State.Expire = 0; State.Iat = 0;
            State.Feat.Clear();
            State.Kernel = null;
            if (State.Token.Length == 0) return;
            var p = ParseToken(State.Token);
            if (p == null) return;
            State.Level = Str(p, "lvl");
            State.Expire = Num(p, "exp");
            State.Iat = Num(p, "iat");
            State.Id = Str(p, "id");
            // Any "t" value other than "phone", including a missing key, gives mode "code".
            State.Mode = Str(p, "t") == "phone" ? "phone" : "code";
            var feat = p.ContainsKey("feat") ? p["feat"] as IEnumerable : null;
            // A JSON array arrives as an object list; the string check stops a plain string value,
            // which is also IEnumerable, from being split into single characters.
            if (feat != null && !(feat is string))
                foreach (object x in feat) State.Feat.Add(Convert.ToString(x ?? ""));
            // Code-mode tokens ignore their own feat list and always get the same four features.
            if (State.Mode == "code")
            {
                State.Feat.Clear();
                State.Feat.AddRange(new[] { "ocr", "annot", "sticker", "export" });
            }
        }

        // ============================================================
        // 授权检查
        // ============================================================
        public static Dictionary<string, object> Evaluate()
        {
            var p = ParseToken(State.Token);
            // Code mode is taken from State.Mode or from the payload's "t"; in that mode only
            // expiry is checked, and an exp of zero or less means no limit.
            bool isCode = State.Mode == "code" || (p != null && Str(p, "t") == "code");
            long now = UnixNow();
            if (isCode)
            {
                // Takes exp from the payload when it parses; otherwise it uses State.Expire.
                long exp = p != null ? Num(p, "exp") : State.Expire;
                if (exp > 0 && now > exp) return new Dictionary<string, object> { { "ok", false }, { "reason", "expired" } };
                return new Dictionary<string, object> { { "ok", true }, { "offlineLeft", 9999 } };
            }
            // With an unreadable payload and no code mode, State can still carry a level and
            // expiry filled by ApplyLogin from response data. In that case a vip, admin or code
            // level that is unexpired, or has expiry zero, is reported ok with "degraded".
            if (p == null)
            {
                string lvl0 = State.Level;
                if ((lvl0 == "vip" || lvl0 == "admin" || lvl0 == "code") && (State.Expire <= 0 || now < State.Expire))
                    return new Dictionary<string, object> { { "ok", true }, { "degraded", true } };
                return new Dictionary<string, object> { { "ok", false }, { "reason", "no-license" } };
            }
            // A parsed payload passes unless exp is positive and already past; the level is not
            // checked here, which is left to LevelAllows and MembershipActive.
            if (Num(p, "exp") > 0 && now > Num(p, "exp"))
                return new Dictionary<string, object> { { "ok", false }, { "reason", "expired" } };
            return new Dictionary<string, object> { { "ok", true }, { "offlineLeft", 9999 } };
        }

        /// <summary>授权中心徽章的会员判定：以 Evaluate 结果为前提。</summary>
        public static bool MembershipActive(Dictionary<string, object> ev)
        {
            // Counts only when the given Evaluate result says ok.
            if (ev == null || !Truthy(ev, "ok")) return false;
            var p = ParseToken(State.Token);
            // The payload's "lvl" is used whenever the key exists, even if empty; State.Level is
            // used only when the payload lacks it.
            string lvl = (p != null && p.ContainsKey("lvl") ? Str(p, "lvl") : State.Level).ToLowerInvariant();
            long exp = (p != null && p.ContainsKey("exp")) ? Num(p, "exp") : State.Expire;
            long now = UnixNow();
            // An empty level fails. For every other level, trial included, the result depends only
            // on expiry: zero, negative or later than now passes.
            if (lvl.Length == 0) return false;
            if (lvl == "trial") return exp <= 0 || now < exp;
            return exp <= 0 || now < exp;
        }

        /// <summary>直读 token.lvl（小写），取不到时用当前状态的等级。</summary>
        public static string LevelOf()
        {
            try
            {
                var p = ParseToken(State.Token);
                // As in MembershipActive, the payload's key wins over State even when its value is
                // empty.
                string lvl = (p != null && p.ContainsKey("lvl")) ? Str(p, "lvl") : State.Level;
                return (lvl ?? "").ToLowerInvariant();
            }
            catch { return ""; }
        }

        public static bool IsTrialLevel()
        {
            return LevelOf() == "trial";
        }

        /// <summary>batch_trial_deny 开关：试用(level=trial)时拦截批量处理。</summary>
        public static bool BatchBlockedForTrial()
        {
            try
            {
                // With the preference off the answer is false, and an exception while reading it
                // also gives false.
                if (!UiPrefs.BatchTrialDeny) return false;
                return IsTrialLevel();
            }
            catch { return false; }
        }

        public static bool LevelAllows(string feature)
        {
            // Evaluate must say ok first, so an expired token is refused before the level and
            // feature checks.
            var ev = Evaluate();
            if (ev == null || !Truthy(ev, "ok")) return false;
            var p = ParseToken(State.Token);
            string lvl = (p != null && p.ContainsKey("lvl")) ? Str(p, "lvl") : State.Level;
            long exp = (p != null && p.ContainsKey("exp")) ? Num(p, "exp") : State.Expire;
            long now = UnixNow();
            // Trial passes only while unexpired; vip, admin and code pass on level alone, since
            // expiry was already checked in Evaluate for parsed payloads.
            bool trialOk = lvl == "trial" && (exp <= 0 || now < exp);
            if (lvl != "vip" && lvl != "admin" && lvl != "code" && !trialOk) return false;
            // An empty feature list or a null feature lets the level decide alone. Otherwise the
            // feature must be listed or "all" present: Feat ["ocr"] refuses "export", while Feat
            // ["all"] allows it.
            if (State.Feat.Count == 0) return true;
            if (feature == null) return true;
            if (State.Feat.Contains(feature) || State.Feat.Contains("all")) return true;
            return false;
        }

        // ============================================================
        // 引擎状态 / 机器码
        // ============================================================
        public static Dictionary<string, object> KernelStatus()
        {
            if (KernelStatusHook != null) return KernelStatusHook();
            // Returns the cached status while it is younger than 30000 ms; a null result is never
            // cached, so a failing engine is asked again on the next call.
            if (kernelCache != null && (DateTime.Now - kernelCacheAt).TotalMilliseconds < 30000)
                return kernelCache;
            return KernelStatusFresh();
        }
        /// <summary>绕缓存拿一次引擎状态。</summary>
        public static Dictionary<string, object> KernelStatusFresh()
        {
            if (KernelStatusHook != null) return KernelStatusHook();
            Dictionary<string, object> r = null;
            // Exceptions from the engine client are swallowed and treated as no status.
            try { if (core != null) r = core.LicStatus(); } catch { }
            if (r != null) { kernelCache = r; kernelCacheAt = DateTime.Now; }
            return r;
        }

        public static string MachineCode()
        {
            if (!string.IsNullOrEmpty(machineCache)) return machineCache;
            // Makes up to six status reads with five 800 ms pauses between them, blocking the
            // calling thread for at least about four seconds when no machine value appears.
            for (int i = 0; i < 6; i++)
            {
                var st = KernelStatus();
                string m = (st != null && st.ContainsKey("machine")) ? Convert.ToString(st["machine"]) : "";
                if (!string.IsNullOrEmpty(m)) { machineCache = m; return m; }
                if (i < 5) Thread.Sleep(800);
            }
            return "";
        }

        /// <summary>调 pdfcore.exe --netok，通知引擎联网校验成功。</summary>
        public static void NetOk()
        {
            // Returns quietly when Init gave no directory or the engine executable is not present.
            if (string.IsNullOrEmpty(kernelBinDir)) return;
            string exe = Path.Combine(kernelBinDir, "pdfcore.exe");
            if (!File.Exists(exe)) return;
            try
            {
                var psi = new ProcessStartInfo(exe, "--netok")
                {
                    WorkingDirectory = kernelBinDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (var pr = Process.Start(psi))
                {
                    if (pr == null) return;
                    // Standard output is read to the end before waiting, so the child cannot stall
                    // on a full redirected pipe. The wait is capped at 5 seconds and the exit code
                    // is not checked.
                    try { pr.StandardOutput.ReadToEnd(); } catch { }
                    pr.WaitForExit(5000);
                }
            }
            catch { }
        }

        // ============================================================
        // 网络（HTTP 信封拆解）
        // ============================================================
        private static Dictionary<string, object> Call(string path, string method, Dictionary<string, object> body, int timeoutMs)
        {
            // The hook is read once into a local, so the same delegate is both checked and called;
            // hook results are timed and logged like network results.
            var hook = HttpHook;
            var sw = Stopwatch.StartNew();
            Dictionary<string, object> r;
            if (hook != null) r = hook(path, method, body);
            else r = LicenseLink.HttpJson(Server, path, method, body, timeoutMs, null);
            sw.Stop();
            NetDiag.LogCall(path, method, sw.ElapsedMilliseconds, r);
            return r;
        }
        private static Dictionary<string, object> BodyOf(Dictionary<string, object> r)
        {
            if (r == null) return null;
            // Unwraps a "data" object when present; otherwise the whole response is treated as the
            // body, so responses with or without the envelope both work.
            var d = r.ContainsKey("data") ? r["data"] as Dictionary<string, object> : null;
            return d != null ? d : r;
        }

        public static string NormalizePhone(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Full-width digits U+FF10 to U+FF19 become ASCII, so '１' becomes '1'. Zero-width
                // characters, BOM, no-break and ideographic spaces and all other whitespace are
                // dropped. Every other character, including letters and '+', is kept.
                if (c >= 0xFF10 && c <= 0xFF19) { sb.Append((char)('0' + (c - 0xFF10))); continue; }
                if (c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\uFEFF' || c == '\u00A0' || c == '\u3000') continue;
                if (char.IsWhiteSpace(c)) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static string NetFailText(Dictionary<string, object> r)
        {
            // Returns null when the failure is neither offline nor timeout, so callers can fall
            // through to ErrorText with ??.
            if (NetMsg.IsOffline(r)) return "断网";
            if (NetMsg.IsTimeout(r)) return "网络超时，请重试";
            return null;
        }
        /// <summary>人话化错误码。</summary>
        public static string ErrorText(string code, string message, bool offline = false, bool timeout = false)
        {
            // The lookup table is rebuilt on every call.
            var map = new Dictionary<string, string>
            {
                { "BAD_PARAM", "参数不正确" }, { "CODE_WRONG", "验证码错误或已过期" },
                { "RATE_LIMITED", "操作太频繁或尝试次数过多，请稍后再试" }, { "MACHINE_BLOCKED", "该设备已被停用（检测到程序被修改），请联系作者" },
                { "DEVICE_REPLACED", "该账号已在其他设备登录，当前设备已失效" }, { "TOKEN_INVALID", "登录状态已失效，请重新登录" },
                { "CODE_INVALID", "授权码不存在或已作废" }, { "CODE_EXPIRED", "授权码已过期" },
                { "CODE_BOUND_OTHER", "该授权码已绑定其他电脑" }, { "CARD_USED", "该卡密已被使用" },
                { "CARD_INVALID", "卡密不存在或非本平台" }, { "NO_AUTH", "没有权限" },
                { "SERVER_ERR", "服务器异常" }, { "LOGIN_REQUIRED", "请先登录后再充值（充值只能给登录账号本人）" },
                { "PHONE_MISMATCH", "只能给登录账号本人充值" }
            };
            // A known code wins over the offline and timeout flags. After that the order is: the
            // two flags, then an empty message, then keyword matching. For example, an unknown
            // code with message "Connection refused" yields the offline text, and anything
            // unmatched returns the raw message.
            if (map.ContainsKey(code ?? "")) return map[code];
            string m = message ?? "";
            if (offline) return "断网";
            if (timeout) return "网络超时，请重试";
            if (m.Length == 0) return "服务器异常";
            if (Regex.IsMatch(m, "超时|timeout|timed", RegexOptions.IgnoreCase)) return "网络超时，请重试";
            if (Regex.IsMatch(m, "offline|无法连接|connection|refused", RegexOptions.IgnoreCase)) return "断网";
            return m;
        }
        private static string ResMsg(Dictionary<string, object> r)
        {
            if (r == null) return "";
            // Uses the first non-empty value of msg, message and error.
            return Str(r, "msg").Length > 0 ? Str(r, "msg") : (Str(r, "message").Length > 0 ? Str(r, "message") : Str(r, "error"));
        }

        // ============================================================
        // API：发送验证码 / 登录 / 微信扫码 / 兑换 / 刷新 / 退出
        // ============================================================
        public static Dictionary<string, object> GetCode(string phone)
        {
            var r = Call("/api/user/get_code", "POST", new Dictionary<string, object> { { "phone", phone } }, 15000);
            // Str and ResMsg accept null, so a null response still produces a message built from
            // an empty code.
            if (r == null || !Truthy(r, "ok"))
                return new Dictionary<string, object> {
                    { "ok", false }, { "msg", NetFailText(r) ?? ("获取验证码失败：" + ErrorText(Str(r, "code"), ResMsg(r))) }
                };
            var d = BodyOf(r);
            // On success returns the body's "code" field, or an empty string when the server sends
            // none.
            string code = d != null ? Str(d, "code") : "";
            return new Dictionary<string, object> {
                { "ok", true }, { "code", code }
            };
        }

        public static Dictionary<string, object> PhoneLogin(string phone, string code)
        {
            // MachineCode can block for several seconds before the request is sent.
            string m = MachineCode();
            var body = new Dictionary<string, object> {
                { "phone", phone }, { "code", code }, { "machine", m },
                { "deviceName", "设备-" + (m.Length >= 6 ? m.Substring(0, 6).ToUpperInvariant() : "UNKNOWN") }
            };
            var r = Call("/api/user/login", "POST", body, 15000);
            if (r == null || !Truthy(r, "ok"))
            {
                string k = Str(r, "code");
                // A TOKEN_INVALID whose message contains ban or administrator wording is shown as
                // is and keeps the local token. Any other TOKEN_INVALID clears the stored token
                // and State.
                if (k == "TOKEN_INVALID")
                {
                    string m2 = ResMsg(r);
                    if (Regex.IsMatch(m2, "禁用|封禁|停用|管理员")) return new Dictionary<string, object> { { "ok", false }, { "msg", "登录失败：" + m2 } };
                    ClearToken(); LoadFromToken("");
                    return new Dictionary<string, object> { { "ok", false }, { "code", k }, { "msg", "本地授权已失效，已自动清除 ✓ 请再点一次【获取验证码】重新登录" } };
                }
                if (k == "CODE_WRONG") return new Dictionary<string, object> { { "ok", false }, { "code", k }, { "msg", "验证码错误或已过期，请重新点【获取验证码】（有效期 5 分钟）" } };
                return new Dictionary<string, object> { { "ok", false }, { "code", k }, { "msg", NetFailText(r) ?? ("登录失败：" + ErrorText(k, ResMsg(r))) } };
            }
            var d = BodyOf(r);
            string tok = Str(d, "token");
            // Success without a token is reported as a failure and nothing is written.
            if (tok.Length == 0) return new Dictionary<string, object> { { "ok", false }, { "msg", "服务器未返回登录令牌" } };
            var wr = ApplyLogin(d, "phone", phone);
            if (!Truthy(wr, "ok")) return new Dictionary<string, object> { { "ok", false }, { "msg", "保存登录状态失败：" + Str(wr, "error") } };
            // The note text depends on the body's isNew flag, and the expiry date is appended only
            // when it is positive.
            string wnote = Truthy(d, "isNew") ? "登录成功：已领取 1 天免费试用，试用结束后请联系管理员开通权限" : "登录成功：已在本设备登录，原登录设备已失效";
            long exp = Num(d, "expire");
            if (exp > 0) wnote += "（会员到期：" + FmtDate(exp) + "）";
            return new Dictionary<string, object> { { "ok", true }, { "note", wnote } };
        }

        public static Dictionary<string, object> WxQrStart()
        {
            string m = MachineCode();
            // Needs at least eight machine-code characters. Anything shorter, including the empty
            // result after MachineCode's retries, returns "no-machine" without any network call.
            if (m.Length < 8) return new Dictionary<string, object> { { "ok", false }, { "code", "no-machine" }, { "msg", "程序正在初始化，请稍等几秒后重新点「微信登录」" } };
            var r = Call("/api/pay/wx/qr_start?machine=" + Uri.EscapeDataString(m) + "&deviceName=" + Uri.EscapeDataString("电脑"), "GET", null, 15000);
            var d = BodyOf(r);
            string state = d != null ? Str(d, "state") : "";
            string qrUrl = d != null ? Str(d, "qrUrl") : "";
            // Success requires ok plus both a non-empty state and a non-empty qrUrl.
            if (r == null || !Truthy(r, "ok") || state.Length == 0 || qrUrl.Length == 0)
            {
                string emsg = ResMsg(r);
                return new Dictionary<string, object> { { "ok", false }, { "code", Str(r, "code") }, { "msg", NetFailText(r) ?? (emsg.Length > 0 ? emsg : "微信扫码暂不可用（服务器未就绪）") } };
            }
            return new Dictionary<string, object> { { "ok", true }, { "state", state }, { "qrUrl", qrUrl } };
        }

        public static Dictionary<string, object> WxQrCheck(string state)
        {
            var r = Call("/api/pay/wx/qr_check?state=" + Uri.EscapeDataString(state ?? ""), "GET", null, 10000);
            var d = BodyOf(r);
            // Always returns ok:true, and with no body the status defaults to "pending". Pollers
            // must check netFail to tell a network failure from a scan that is still waiting.
            string st = d != null ? Str(d, "status") : "pending";
            bool netFail = (NetMsg.IsOffline(r) || NetMsg.IsTimeout(r)) || r == null;
            return new Dictionary<string, object> {
                { "ok", true }, { "status", st }, { "msg", d != null ? Str(d, "msg") : "" },
                { "netFail", netFail }, { "offline", NetMsg.IsOffline(r) }, { "timeout", NetMsg.IsTimeout(r) }
            };
        }

        public static Dictionary<string, object> WxBind(string state, string phone)
        {
            // MachineCode runs while the body is built, so this call can also block during its
            // retries.
            var body = new Dictionary<string, object> { { "state", state ?? "" }, { "machine", MachineCode() } };
            if (!string.IsNullOrEmpty(phone)) body["phone"] = phone;
            var r = Call("/api/pay/wx/bind", "POST", body, 15000);
            if (r == null || !Truthy(r, "ok"))
            {
                string k = Str(r, "code");
                string emsg = ResMsg(r);
                return new Dictionary<string, object> { { "ok", false }, { "code", k }, { "msg", NetFailText(r) ?? (emsg.Length > 0 ? emsg : "微信登录失败，请重试") } };
            }
            var d = BodyOf(r);
            string tok = Str(d, "token");
            if (tok.Length == 0) return new Dictionary<string, object> { { "ok", false }, { "code", "no-token" }, { "msg", "服务器未返回登录令牌" } };
            // A phone number in the server body takes precedence over the argument.
            var wr = ApplyLogin(d, "phone", Str(d, "phone").Length > 0 ? Str(d, "phone") : phone);
            if (!Truthy(wr, "ok")) return new Dictionary<string, object> { { "ok", false }, { "code", "write-fail" }, { "msg", "保存登录状态失败：" + Str(wr, "error") } };
            return new Dictionary<string, object> { { "ok", true }, { "note", "登录成功，正在加载账户…" } };
        }

        public static Dictionary<string, object> ApplyLogin(Dictionary<string, object> data, string mode, string id)
        {
            string tok = data != null ? Str(data, "token") : "";
            if (tok.Length == 0) return new Dictionary<string, object> { { "ok", false }, { "error", "响应缺少令牌" } };
            // The token is written before State is touched, so a write failure returns its error
            // with State unchanged.
            var wr = WriteToken(tok);
            if (!Truthy(wr, "ok")) return wr;
            LoadFromToken(tok);
            // The mode argument overrides the mode parsed by LoadFromToken. A feat list fixed by
            // code-mode parsing stays unless the response carries its own.
            State.Mode = mode != null ? mode : State.Mode;
            if (!string.IsNullOrEmpty(id)) State.Id = id;
            if (data != null)
            {
                // Response fields only fill gaps: expire when the payload gave none or zero, level
                // when it is empty. A feat list in the response, however, replaces the token's
                // list.
                if (!(State.Expire > 0)) State.Expire = Num(data, "expire");
                if (State.Level.Length == 0) State.Level = Str(data, "level");
                var feat = data.ContainsKey("feat") ? data["feat"] as IEnumerable : null;
                if (feat != null && !(feat is string))
                {
                    State.Feat.Clear();
                    foreach (object x in feat) State.Feat.Add(Convert.ToString(x ?? ""));
                }
            }
            State.Kernel = null;
            // NetOk may start the engine process and wait up to five seconds before Changed is
            // raised.
            NetOk();
            NotifyChanged();
            return new Dictionary<string, object> { { "ok", true } };
        }

        public static Dictionary<string, object> Refresh(bool manual)
        {
            // Needs both a token and an id; the id is sent as the phone parameter.
            if (State.Token.Length == 0 || State.Id.Length == 0)
                return new Dictionary<string, object> { { "ok", false }, { "code", "no-license" }, { "msg", "还没有登录授权" } };
            string machine = MachineCode();
            string path = "/api/user/get_vip?phone=" + Uri.EscapeDataString(State.Id) + "&machine=" + Uri.EscapeDataString(machine) + "&token=" + Uri.EscapeDataString(State.Token) + "&version=" + Uri.EscapeDataString("3.0.7");
            var r = Call(path, "GET", null, 15000);
            // Retries once, and only when the first result is classed as offline.
            if (NetMsg.IsOffline(r)) r = Call(path, "GET", null, 15000);
            if (r == null || !Truthy(r, "ok"))
            {
                string k = Str(r, "code");
                // "kicked" is reported as DEVICE_REPLACED, and the local token is kept in that
                // case.
                if (k == "DEVICE_REPLACED" || k == "kicked")
                    return new Dictionary<string, object> { { "ok", false }, { "code", "DEVICE_REPLACED" }, { "msg", "该账号已在其他设备登录，当前设备已失效。\n如需在本机继续使用，请重新登录或联系管理员。" } };
                if (k == "TOKEN_INVALID")
                {
                    ClearToken(); LoadFromToken("");
                    return new Dictionary<string, object> { { "ok", false }, { "code", k }, { "msg", "登录状态已失效，请重新登录" } };
                }
                // Automatic refreshes return an empty msg so nothing is shown; manual ones get the
                // readable error.
                return new Dictionary<string, object> { { "ok", false }, { "code", k }, { "msg", manual ? (NetFailText(r) ?? ("刷新失败：" + ErrorText(k, ResMsg(r)))) : "" } };
            }
            var d = BodyOf(r);
            // A new token in the body goes through ApplyLogin with the current mode and id.
            // Without one, only the engine is notified and the cached engine data is dropped.
            if (d != null && Str(d, "token").Length > 0) ApplyLogin(d, State.Mode, State.Id);
            else { NetOk(); State.Kernel = null; kernelCache = null; }
            LastOnlineOkTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            kernelCache = null;
            NotifyChanged();
            // When expire is missing or zero, the manual note shows FmtDate's permanent wording.
            long expire = d != null ? Num(d, "expire") : 0;
            return new Dictionary<string, object> { { "ok", true }, { "expire", expire }, { "note", manual ? ("授权状态已刷新，会员到期：" + FmtDate(expire)) : "" } };
        }

        public static Dictionary<string, object> Redeem(string code)
        {
            if (State.Token.Length == 0 || State.Id.Length == 0)
                return new Dictionary<string, object> { { "ok", false }, { "code", "no-license" }, { "msg", "请先登录，再点「🎁 兑换授权码」输入你购买到的兑换码" } };
            var body = new Dictionary<string, object> { { "phone", State.Id }, { "machine", MachineCode() }, { "token", State.Token }, { "code", code } };
            var r = Call("/api/auth/redeem", "POST", body, 15000);
            // The fallback endpoint is tried when there is no response, or on a non-ok reply whose
            // httpStatus is 404.
            int hs = (r != null && r.ContainsKey("httpStatus")) ? Convert.ToInt32(r["httpStatus"]) : 0;
            if (r == null || (!Truthy(r, "ok") && hs == 404)) r = Call("/api/user/redeem", "POST", body, 15000);
            if (r == null || !Truthy(r, "ok"))
                return new Dictionary<string, object> { { "ok", false }, { "code", Str(r, "code") }, { "msg", NetFailText(r) ?? ("兑换失败：" + ErrorText(Str(r, "code"), ResMsg(r))) } };
            var d = BodyOf(r);
            long days = d != null ? Num(d, "days") : 0;
            string note = "兑换成功！" + (days > 0 ? ("已增加 " + days.ToString() + " 天，") : "") + "会员已生效";
            // The result of the silent refresh is ignored; the success note is returned either
            // way.
            Refresh(false);
            return new Dictionary<string, object> { { "ok", true }, { "note", note } };
        }

        public static Dictionary<string, object> PayCreate()
        {
            // Plan, amount and channel are fixed. The request is sent even without a login, and
            // the server's LOGIN_REQUIRED code maps to a readable message.
            var body = new Dictionary<string, object> {
                { "phone", State.Id }, { "token", State.Token }, { "machine", MachineCode() },
                { "plan_id", "year1" }, { "plan", "year" }, { "amount", 80 }, { "channel", "wechat" }
            };
            var r = Call("/api/pay/create", "POST", body, 20000);
            if (r == null || !Truthy(r, "ok"))
                return new Dictionary<string, object> { { "ok", false }, { "code", Str(r, "code") }, { "msg", NetFailText(r) ?? ("下单失败：" + ErrorText(Str(r, "code"), ResMsg(r))) } };
            var d = BodyOf(r);
            // Accepts either orderNo or outTradeNo as the order number.
            string orderNo = Str(d, "orderNo").Length > 0 ? Str(d, "orderNo") : Str(d, "outTradeNo");
            if (orderNo.Length == 0) return new Dictionary<string, object> { { "ok", false }, { "msg", "服务器未返回订单号，请联系作者" } };
            // qrText prefers qrText, then qrcode, then qrUrl; the returned qrUrl field carries
            // only the qrcode value.
            string qrText = Str(d, "qrText"); if (qrText.Length == 0) qrText = Str(d, "qrcode");
            if (qrText.Length == 0) qrText = Str(d, "qrUrl");
            string qrImage = Str(d, "qrImage"); if (qrImage.Length == 0) qrImage = Str(d, "qrImageUrl");
            return new Dictionary<string, object> {
                { "ok", true }, { "orderNo", orderNo }, { "qrText", qrText },
                { "qrUrl", Str(d, "qrcode") }, { "payUrl", Str(d, "payUrl") },
                { "qrImage", qrImage }, { "note", Str(d, "note") }
            };
        }

        public static Dictionary<string, object> PayQuery(string orderNo)
        {
            var r = Call("/api/pay/query?order_no=" + Uri.EscapeDataString(orderNo ?? ""), "GET", null, 10000);
            // Any failure is reported as ok with status pending, so polling keeps going through
            // network errors.
            if (r == null || !Truthy(r, "ok")) return new Dictionary<string, object> { { "ok", true }, { "status", "pending" } };
            var d = BodyOf(r);
            return new Dictionary<string, object> { { "ok", true }, { "status", Str(d, "status") }, { "expireTime", Num(d, "expireTime") } };
        }

        public static Dictionary<string, object> Logout()
        {
            // Uses a short 2.5 second timeout and ignores the result, so the local token is
            // cleared even when offline.
            Call("/api/user/logout", "POST", new Dictionary<string, object> {
                { "phone", State.Id }, { "machine", MachineCode() }, { "token", State.Token }
            }, 2500);
            ClearToken();
            LoadFromToken("");
            NotifyChanged();
            return new Dictionary<string, object> { { "ok", true }, { "note", "已退出登录，本机授权已解除" } };
        }

        public static byte[] DownloadImage(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            try
            {
                // Adds TLS 1.2 to the process-wide protocol setting, which also applies to later
                // requests in the process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.UserAgent = "talrolor-native/3.0.7";
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var ms = new MemoryStream())
                {
                    resp.GetResponseStream().CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }

        // ============================================================
        // 展示辅助（账号脱敏 + 到期人话）
        // ============================================================
        public static string MaskId(string id)
        {
            string s = id ?? "";
            // Eleven digits keep the first three and last four, e.g. "12345678901" becomes
            // "123****8901".
            if (Regex.IsMatch(s, @"^\d{11}$")) return s.Substring(0, 3) + "****" + s.Substring(7);
            if (Regex.IsMatch(s, @"^\d{8}$")) return s;
            // Eight-digit ids pass unchanged; other ids longer than 16 characters are cut to 8
            // plus an ellipsis.
            return s.Length > 16 ? s.Substring(0, 8) + "…" : s;
        }
        public static string FmtDate(long sec)
        {
            // Zero or negative means no expiry. Out-of-range seconds throw inside the try and get
            // the same text; other values are shown in local time.
            if (!(sec > 0)) return "永久有效";
            try
            {
                var dt = DateTimeOffset.FromUnixTimeSeconds(sec).ToLocalTime();
                return dt.ToString("yyyy-MM-dd");
            }
            catch { return "永久有效"; }
        }
        public static long UnixNow() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        /// <summary>
        /// The handler is copied to a local before invoking. A handler exception stops the
        /// remaining subscribers of a multicast delegate and is swallowed.
        /// </summary>
        public static void NotifyChanged() { var a = Changed; if (a != null) { try { a(); } catch { } } }

        // ============================================================
        // 小工具：安全取值 / 类型转换
        // ============================================================
        public static string Str(Dictionary<string, object> d, string k)
        {
            // A missing key or null value gives an empty string.
            return d != null && d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : "";
        }
        public static long Num(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return 0;
            // Parses the string form, so 42 or "42" give 42, while "1.5", "abc" or a value beyond
            // the long range give 0.
            long n; return long.TryParse(Convert.ToString(d[k]), out n) ? n : 0;
        }
        public static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            object v = d[k];
            // A bool is used as is; other non-null values go through Convert.ToInt64, so 1 or "1"
            // count as true and 0 or "0" as false.
            if (v is bool) return (bool)v;
            if (v == null) return false;
            return Convert.ToInt64(v) != 0;
        }
    }
}
