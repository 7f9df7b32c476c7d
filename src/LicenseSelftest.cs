/*
 * Runs a headless self-test of the licensing layer by replacing LicenseCenter's HTTP hook and
 * kernel-status hook with in-memory stubs and pointing the license file at a temporary folder
 * through an environment variable. It then checks token parsing and evaluation, the HTTP request
 * contracts, the AuthGate decisions and text tables, window construction, and how offline and
 * timeout results are classified. Every assertion goes through Ok, which writes an OK or FAIL line
 * to the caller's callback and counts failures in shared static fields. Run must be called first
 * because it sets that state and installs the stubs. It restores the hooks, the variable and the
 * previously loaded token before reporting PASS or FAIL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using TelsaTro.AppCore;
using TelsaTro.AppUi;
using TelsaTro.TalrolorClients;

namespace TelsaTro
{
    /// <summary>
    /// 波6 壳退役 A：授权面板原生 — 无头自检（renderer license-panel.js 等价口径）。
    /// 全部走 LicenseCenter.HttpHook 桩 + 内核 KernelStatusHook 桩：零真实网络、零真实令牌。
    /// </summary>
    public static class LicenseSelftest
    {
        /// <summary>
        /// Output sink set by Run. Every helper writes through it, so calling a section method
        /// before Run would invoke a null delegate and throw NullReferenceException.
        /// </summary>
        private static Action<string> line;
        /// <summary>
        /// Failure counter, reset to zero at the start of each Run. Run returns true only when it
        /// is still zero at the end.
        /// </summary>
        private static int fails;
        /// <summary>
        /// Temporary folder holding license.dat. The L1 and L2 checks read the file back from this
        /// exact path to compare it with the token that was written.
        /// </summary>
        private static string tmpDir;

        /// <summary>
        /// Records one assertion without throwing, so a failed check does not stop the remaining
        /// checks in its section.
        /// </summary>
        private static void Ok(bool cond, string what)
        {
            line("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        /// <summary>
        /// Reads a flag from a result dictionary. A null dictionary, a missing key or a null value
        /// gives false, and a bool is returned as is. Anything else is converted to a number and
        /// tested for non-zero, so 1 gives true and 0 gives false.
        /// </summary>
        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            var v = d[k];
            if (v is bool) return (bool)v;
            if (v == null) return false;
            return Convert.ToInt64(v) != 0;
        }

        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a null value, so callers can use ==
        /// and Contains on the result without null checks.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k)
        {
            return d != null && d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : "";
        }

        /// <summary>
        /// Produces base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '='
        /// is removed. For example, four zero bytes encode to "AAAAAA==" and come out as "AAAAAA".
        /// </summary>
        private static string B64Url(byte[] b)
        {
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        /// <summary>构造一枚结构合法的服务器令牌（签名字节内容不参与 C# 侧判定）。</summary>
        private static string MkToken(string lvl, long exp, string id = "13800000001", string t = "phone", string[] feat = null)
        {
            // Claims in the payload: v is 1, t is the identity type, id is the identity, mc is a
            // fixed machine string, exp is Unix seconds and lvl is the level. Later checks use exp
            // = 0 as the never-expiring case.
            var obj = new Dictionary<string, object> { { "v", 1 }, { "t", t }, { "id", id }, { "mc", "MACHINE" }, { "exp", exp }, { "lvl", lvl } };
            // feat is added only when given. A token without it is the unrestricted case in the
            // LevelAllows checks.
            if (feat != null) obj["feat"] = feat;
            var json = new JavaScriptSerializer().Serialize(obj);
            // Builds the token as base64url(UTF-8 JSON) + "." + base64url of placeholder bytes,
            // which gives the two-part shape that ParseToken and WriteToken are expected to
            // accept.
            return B64Url(System.Text.Encoding.UTF8.GetBytes(json)) + "." + B64Url(System.Text.Encoding.UTF8.GetBytes("sig"));
        }

        /// <summary>
        /// Log of every stubbed request, stored as [path, method, serialized body]. Steps clear it
        /// first so that index 0 is always the first request of the step being checked.
        /// </summary>
        private static readonly List<string[]> httpCalls = new List<string[]>();

        private static void MockHttp(Dictionary<string, object> response)
        {
            // The installed stub returns the same dictionary for every request until the hook is
            // replaced. A null method or body is stored as an empty value, so log entries never
            // hold null.
            LicenseCenter.HttpHook = delegate(string path, string method, Dictionary<string, object> body)
            {
                httpCalls.Add(new string[] { path, method ?? "", new JavaScriptSerializer().Serialize(body ?? new Dictionary<string, object>()) });
                return response;
            };
        }

        private static void MockKernel(string machine, bool ok = true, string reason = "")
        {
            // The kernel stub always reports level vip, expire 0 and leaseOk true; only ok, reason
            // and machine vary. The machine value is what the contract checks expect to see echoed
            // in request bodies and query strings.
            LicenseCenter.KernelStatusHook = delegate()
            {
                return new Dictionary<string, object>
                {
                    { "ok", ok }, { "reason", reason }, { "machine", machine }, { "level", "vip" },
                    { "expire", 0L }, { "leaseOk", true }
                };
            };
        }

        public static bool Run(Action<string> ln, string tDir, string ws)
        {
            // Shared state is reassigned on every call, so Run can be invoked more than once in a
            // process.
            line = ln;
            fails = 0;
            tmpDir = tDir;
            var json = new JavaScriptSerializer();
            // The variable and the currently loaded token are captured before anything changes, so
            // the finally block can restore both.
            string savedEnv = Environment.GetEnvironmentVariable("TALROLOR_LICENSE_DAT");
            string savedToken = LicenseLink.ReadToken();
            line("[LICENSE] 波6 壳退役 A：授权面板原生（令牌/判定/微信扫码契约/兑换/支付/门槛/窗口存在性/断网；HttpHook 桩零真实网络）");
            try
            {
                // The L1 and L2 checks read back tmpDir\license.dat, so they pass only if
                // LicenseCenter writes its file where this variable points.
                string datPath = Path.Combine(tmpDir, "license.dat");
                Environment.SetEnvironmentVariable("TALROLOR_LICENSE_DAT", datPath);
                // Init receives the mock client and the temporary folder. The kernel stub is
                // installed right after, before any section asks for the machine id.
                LicenseCenter.Init(new PdfCoreMockClient(), tmpDir);
                MockKernel("ABCDEF0123456789ABCDEF0123456789");

                // Each section has its own try block. An exception counts as a single failure, and
                // the sections that follow still run.
                try { TokenAndEvalCheck(json); } catch (Exception ex) { Ok(false, "L1 令牌/判定段异常: " + ex.Message); }
                try { ContractCheck(json); } catch (Exception ex) { Ok(false, "L2 HTTP 契约段异常: " + ex.Message); }
                try { GateCheck(); } catch (Exception ex) { Ok(false, "L3 门槛/文案段异常: " + ex.Message); }
                // The L4 message appends the stack trace flattened to one line and cut to at most
                // 400 characters. Math.Min keeps Substring in range when the trace is shorter.
                try { UiCheck(); } catch (Exception ex) { Ok(false, "L4 窗口存在性段异常: " + ex.Message + " @ " + (ex.StackTrace ?? "").Replace("\n", " ").Substring(0, Math.Min(400, (ex.StackTrace ?? "").Replace("\n", " ").Length))); }
                try { OfflineCheck(); } catch (Exception ex) { Ok(false, "L5 断网段异常: " + ex.Message); }
            }
            finally
            {
                // Clearing the hooks here means later code in the process goes back to the real
                // transport and the real kernel status, even if Init or a section throws.
                LicenseCenter.HttpHook = null;
                LicenseCenter.KernelStatusHook = null;
                // Setting the variable to null removes it, so a process that had no such variable
                // does not keep the temporary path.
                if (savedEnv == null) Environment.SetEnvironmentVariable("TALROLOR_LICENSE_DAT", null);
                else Environment.SetEnvironmentVariable("TALROLOR_LICENSE_DAT", savedEnv);
                // The sections load many tokens, so the token saved at the start is reloaded to
                // leave the process license state as it was.
                LicenseCenter.LoadFromToken(savedToken);
            }
            line("[LICENSE] " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
            return fails == 0;
        }

        /// <summary>
        /// L1: pure token handling plus file round trip, with no HTTP involved.
        /// </summary>
        private static void TokenAndEvalCheck(JavaScriptSerializer json)
        {
            line("  [L1] 令牌解析 / 落盘 / 会员判定（license-panel parseToken/evaluate/membershipActive 口径）");
            // The time comes from LicenseCenter's own clock, so now + 86400 is one day in the
            // future and now - 100 is 100 seconds in the past by the same reckoning Evaluate uses.
            long now = LicenseCenter.UnixNow();
            string tok = MkToken("vip", now + 86400, "13800000001", "phone");
            var p = LicenseCenter.ParseToken(tok);
            // The expiry must come back as exactly the number that was serialized, not a rounded
            // or converted value.
            Ok(p != null && S(p, "lvl") == "vip" && S(p, "id") == "13800000001" && LicenseCenter.Num(p, "exp") == now + 86400, "ParseToken：lvl/id/exp 三字段解析正确");
            // Garbage input must give null rather than an exception.
            Ok(LicenseCenter.ParseToken("乱码!!") == null, "ParseToken：非法令牌返回 null（不抛）");

            // Write, then read from the explicit path. The check needs both the ok flag and exact
            // string equality with the original token.
            var w = LicenseCenter.WriteToken(tok);
            string read = LicenseCenter.ReadTokenFrom(Path.Combine(tmpDir, "license.dat"));
            Ok(Truthy(w, "ok") && read == tok, "WriteToken/ReadTokenFrom：DPAPI 加密落盘→解密读回一致（老壳 LicenseStore 口径）");
            // "not-a-token" has no dot-separated payload, so WriteToken must refuse it with ok
            // false.
            Ok(!Truthy(LicenseCenter.WriteToken("not-a-token"), "ok"), "WriteToken：非法格式拒绝（仅支持服务器令牌）");

            // Evaluate, MembershipActive and LevelAllows act on whatever token LoadFromToken
            // loaded last, so each case below loads its own token first.
            LicenseCenter.LoadFromToken(tok);
            Ok(Truthy(LicenseCenter.Evaluate(), "ok"), "Evaluate：vip 未到期 → ok");
            Ok(LicenseCenter.MembershipActive(LicenseCenter.Evaluate()), "MembershipActive：vip 未到期 → true");
            LicenseCenter.LoadFromToken(MkToken("vip", now - 100));
            Ok(S(LicenseCenter.Evaluate(), "reason") == "expired", "Evaluate：vip 已到期 → expired");
            // exp = 0 must count as permanent membership, not as a time in the past.
            LicenseCenter.LoadFromToken(MkToken("vip", 0));
            Ok(Truthy(LicenseCenter.Evaluate(), "ok") && LicenseCenter.MembershipActive(LicenseCenter.Evaluate()), "Evaluate：exp=0 永久会员 → ok（UX-1700 口径）");
            LicenseCenter.LoadFromToken(MkToken("trial", now + 3600));
            Ok(LicenseCenter.MembershipActive(LicenseCenter.Evaluate()), "MembershipActive：trial 未到期 → true");
            LicenseCenter.LoadFromToken(MkToken("trial", now - 100));
            Ok(!LicenseCenter.MembershipActive(LicenseCenter.Evaluate()), "MembershipActive：trial 到期 → false");
            // Loading an empty string leaves no token, and the expected reason is "no-license".
            LicenseCenter.LoadFromToken("");
            Ok(S(LicenseCenter.Evaluate(), "reason") == "no-license", "Evaluate：无令牌 → no-license");

            // Expected feat rules: no feat list allows every feature, a non-empty list allows only
            // the features it names, and a list containing "all" allows everything.
            LicenseCenter.LoadFromToken(tok);
            Ok(LicenseCenter.LevelAllows("export"), "LevelAllows：vip + feat 空 → 全放行");
            LicenseCenter.LoadFromToken(MkToken("vip", now + 86400, "13800000001", "phone", new string[] { "ocr" }));
            Ok(LicenseCenter.LevelAllows("ocr") && !LicenseCenter.LevelAllows("export"), "LevelAllows：feat 清单非空 → 作额外限制");
            LicenseCenter.LoadFromToken(MkToken("vip", now + 86400, "13800000001", "phone", new string[] { "all" }));
            Ok(LicenseCenter.LevelAllows("export"), "LevelAllows：feat 含 all → 放行");

            // Expected mask for an 11-digit number: the first 3 digits, four asterisks, then the
            // last 4 digits.
            Ok(LicenseCenter.MaskId("13800000001") == "138****0001", "MaskId：手机号脱敏 138****0001");
            // FmtDate(0) must give the permanent text, matching the exp = 0 convention above.
            Ok(LicenseCenter.FmtDate(0) == "永久有效", "FmtDate：0=永久有效");
        }

        /// <summary>
        /// L2: each step installs a canned response, calls one LicenseCenter method, then checks
        /// both the result and the logged request. Later steps rely on the login state left by
        /// earlier ones.
        /// </summary>
        private static void ContractCheck(JavaScriptSerializer json)
        {
            line("  [L2] HTTP 契约（HttpHook 桩：验证码/手机号登录/微信扫码三步/刷新/兑换/支付下单轮询/退出）");
            long now = LicenseCenter.UnixNow();

            // 1) 验证码
            httpCalls.Clear();
            // The payload sits under "data". GetCode is expected to lift data.code to the top
            // level of its result.
            MockHttp(new Dictionary<string, object> { { "ok", true }, { "data", new Dictionary<string, object> { { "code", "123456" } } } });
            var gc = LicenseCenter.GetCode("13800000001");
            Ok(Truthy(gc, "ok") && S(gc, "code") == "123456", "GetCode：ok + 固定验证码回读（占位短信口径）");
            // The body is checked as serialized JSON text, so a substring match on the phone
            // number is enough.
            Ok(httpCalls.Count == 1 && httpCalls[0][0] == "/api/user/get_code" && httpCalls[0][1] == "POST" && httpCalls[0][2].Contains("13800000001"), "GetCode：契约 POST /api/user/get_code {phone}（零真实网络）");

            // 2) 手机号+验证码登录
            httpCalls.Clear();
            // The login response carries a fresh token, and isNew = true is what should produce
            // the free-trial note checked below.
            string tok = MkToken("vip", now + 86400, "13800000001", "phone");
            MockHttp(new Dictionary<string, object>
            {
                { "ok", true },
                { "data", new Dictionary<string, object> { { "token", tok }, { "expire", now + 86400 }, { "level", "vip" }, { "isNew", true } } }
            });
            var lg = LicenseCenter.PhoneLogin("13800000001", "123456");
            Ok(Truthy(lg, "ok") && S(lg, "note").Contains("已领取 1 天免费试用") && S(lg, "note").Contains("会员到期："), "PhoneLogin：成功 + 试用文案「已领取 1 天免费试用」+ 到期日期");
            // The body must carry the machine id from the kernel stub and a deviceName built from
            // its first six characters, so "ABCDEF0123…" must produce text containing "ABCDEF".
            Ok(httpCalls.Count == 1 && httpCalls[0][0] == "/api/user/login" && httpCalls[0][1] == "POST"
               && httpCalls[0][2].Contains("\"phone\":\"13800000001\"") && httpCalls[0][2].Contains("\"code\":\"123456\"")
               && httpCalls[0][2].Contains("\"machine\":\"ABCDEF0123456789ABCDEF0123456789\"") && httpCalls[0][2].Contains("设备-ABCDEF"),
               "PhoneLogin：契约 {phone,code,machine,deviceName:设备-机器码前6大写}（NativeLogin 口径）");
            // A successful login must update both the in-memory State and the file in tmpDir.
            Ok(LicenseCenter.State.Token == tok && LicenseCenter.ReadTokenFrom(Path.Combine(tmpDir, "license.dat")) == tok,
               "PhoneLogin：令牌落盘（DPAPI）+ 展示态重建（applyLogin 口径）");

            // 3) 验证码错误（老版 codeNotice 文案）
            MockHttp(new Dictionary<string, object> { { "ok", false }, { "code", "CODE_WRONG" }, { "msg", "验证码错误或已过期" } });
            var lgBad = LicenseCenter.PhoneLogin("13800000001", "000000");
            Ok(!Truthy(lgBad, "ok") && S(lgBad, "msg").Contains("验证码错误或已过期"), "PhoneLogin：CODE_WRONG → 老版文案");

            // 4) 微信扫码三步（QRIMG-191 / WXTRIAL-15 / WXMCFIX-20261122）
            httpCalls.Clear();
            // WxQrStart is expected to lift state and qrUrl out of data.
            MockHttp(new Dictionary<string, object> { { "ok", true }, { "data", new Dictionary<string, object> { { "state", "STATE1" }, { "qrUrl", "https://open.weixin.qq.com/connect/qrcode/xxx" } } } });
            var qrs = LicenseCenter.WxQrStart();
            Ok(Truthy(qrs, "ok") && S(qrs, "state") == "STATE1" && S(qrs, "qrUrl").Contains("open.weixin.qq.com"), "WxQrStart：state + 微信官方 uuid 二维码图 URL（QRIMG-191 口径）");
            // This call is a GET, so machine and deviceName travel in the query string. deviceName
            // is expected to be percent-encoded.
            Ok(httpCalls.Count == 1 && httpCalls[0][0].StartsWith("/api/pay/wx/qr_start?machine=ABCDEF") && httpCalls[0][0].Contains("deviceName=%E7%94%B5%E8%84%91"),
               "WxQrStart：契约 GET /api/pay/wx/qr_start?machine=<机器码>&deviceName=电脑");

            // The hook is swapped for one call that reports a blank machine id, then restored at
            // once so that later steps see the full machine id again.
            var origHook = LicenseCenter.KernelStatusHook;
            LicenseCenter.KernelStatusHook = delegate() { return new Dictionary<string, object> { { "ok", true }, { "machine", "" } }; };
            var qrsNoMc = LicenseCenter.WxQrStart();
            LicenseCenter.KernelStatusHook = origHook;
            Ok(!Truthy(qrsNoMc, "ok") && S(qrsNoMc, "code") == "no-machine", "WxQrStart：机器码缺失 → 明确提示稍等再试（WXMCFIX-20261122，不发空值）");

            // WxQrCheck is expected to lift data.status to the top level of its result.
            MockHttp(new Dictionary<string, object> { { "ok", true }, { "data", new Dictionary<string, object> { { "status", "authorized" } } } });
            var qrc = LicenseCenter.WxQrCheck("STATE1");
            Ok(S(qrc, "status") == "authorized", "WxQrCheck：authorized 状态解析（2s 轮询口径）");

            httpCalls.Clear();
            MockHttp(new Dictionary<string, object> { { "ok", false }, { "code", "need_phone" }, { "msg", "该微信还没有绑定手机号，请填写手机号完成绑定" } });
            // With an empty phone, the logged body must not contain a "phone" key at all, and the
            // server's need_phone code must pass through.
            var bindBlank = LicenseCenter.WxBind("STATE1", "");
            Ok(!Truthy(bindBlank, "ok") && S(bindBlank, "code") == "need_phone" && !httpCalls[0][2].Contains("\"phone\""),
               "WxBind：免填绑定 → need_phone 回弹（老用户已绑定才免填登录）");

            httpCalls.Clear();
            string wxTok = MkToken("vip", now + 86400, "13900000002", "phone");
            MockHttp(new Dictionary<string, object>
            {
                { "ok", true },
                { "data", new Dictionary<string, object> { { "token", wxTok }, { "phone", "13900000002" }, { "expire", now + 86400 }, { "level", "vip" } } }
            });
            // Binding with a phone replaces the State token and id. From here on, Refresh, Redeem
            // and PayCreate send 13900000002.
            var bindTok = LicenseCenter.WxBind("STATE1", "13900000002");
            Ok(Truthy(bindTok, "ok") && LicenseCenter.State.Token == wxTok && LicenseCenter.State.Id == "13900000002",
               "WxBind：带手机号绑定 → 令牌落盘 + 展示态（新号建号/老号认领服务端口径）");
            Ok(httpCalls[0][0] == "/api/pay/wx/bind" && httpCalls[0][2].Contains("\"state\":\"STATE1\"") && httpCalls[0][2].Contains("\"phone\":\"13900000002\""),
               "WxBind：契约 POST /api/pay/wx/bind {state,phone,machine}");

            // 5) 兑换续租 Refresh
            httpCalls.Clear();
            // Unlike login, this response carries token and expire at the top level rather than
            // under data.
            MockHttp(new Dictionary<string, object> { { "ok", true }, { "token", MkToken("vip", now + 86400, "13900000002", "phone") }, { "expire", now + 86400 } });
            var rf = LicenseCenter.Refresh(true);
            Ok(Truthy(rf, "ok") && S(rf, "note").Contains("授权状态已刷新"), "Refresh：get_vip 重签令牌 + 手动提示「授权状态已刷新」");
            // The query string must contain the phone set by the bind step, the stub's machine id
            // and a version parameter.
            Ok(httpCalls.Count == 1 && httpCalls[0][0].StartsWith("/api/user/get_vip?phone=13900000002") && httpCalls[0][0].Contains("machine=ABCDEF") && httpCalls[0][0].Contains("version=3.0.7"),
               "Refresh：契约 GET /api/user/get_vip?phone&machine&token&version（LeaseService 口径）");

            // The code must pass through, while msg must be replaced by local text; the server's
            // "x" would fail the Contains check.
            MockHttp(new Dictionary<string, object> { { "ok", false }, { "code", "DEVICE_REPLACED" }, { "msg", "x" } });
            var rfBad = LicenseCenter.Refresh(true);
            Ok(!Truthy(rfBad, "ok") && S(rfBad, "code") == "DEVICE_REPLACED" && S(rfBad, "msg").Contains("其他设备登录"), "Refresh：DEVICE_REPLACED → 被顶替文案（不删本地凭证，1.7.5 口径）");

            // 兑换授权码：主路径 404 → 兜底路径
            httpCalls.Clear();
            // The first request answers with a 404 failure and every later request succeeds, which
            // drives Redeem onto its fallback route.
            LicenseCenter.HttpHook = delegate(string path, string method, Dictionary<string, object> body)
            {
                httpCalls.Add(new string[] { path, method ?? "", json.Serialize(body ?? new Dictionary<string, object>()) });
                if (httpCalls.Count == 1)
                    return new Dictionary<string, object> { { "ok", false }, { "httpStatus", 404 }, { "msg", "no route" } };
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "data", new Dictionary<string, object> { { "days", 30 }, { "expireTime", now + 30 * 86400 } } }
                };
            };
            var rdOk = LicenseCenter.Redeem("ABCD-EFGH-IJKL-MNOP");
            Ok(Truthy(rdOk, "ok") && S(rdOk, "note").Contains("已增加 30 天"), "Redeem：成功 → 「已增加 30 天，会员已生效」");
            // At least two requests are required: the primary route, then the fallback. Further
            // requests after the fallback are allowed.
            Ok(httpCalls.Count >= 2 && httpCalls[0][0] == "/api/auth/redeem" && httpCalls[1][0] == "/api/user/redeem",
               "Redeem：老版 /api/auth/redeem 主路径；404 → /api/user/redeem 兜底（任务口径双保险；随后静默续租 get_vip）");
            // The first request body must carry the redeem code and the phone taken from the
            // current login.
            Ok(httpCalls[0][2].Contains("\"code\":\"ABCD-EFGH-IJKL-MNOP\"") && httpCalls[0][2].Contains("\"phone\":\"13900000002\""),
               "Redeem：契约 {phone,machine,token,code}");

            // 6) 支付下单轮询（PAYAPI-2026 实契约：/api/pay/* + 80 元/年）
            httpCalls.Clear();
            // Payment response fields as the stub returns them: orderNo, qrcode and payUrl under
            // data.
            MockHttp(new Dictionary<string, object>
            {
                { "ok", true },
                { "data", new Dictionary<string, object>
                    {
                        { "orderNo", "TALROLOR202611230001" },
                        { "qrcode", "https://api.xunhupay.com/qr/x" },
                        { "payUrl", "https://api.xunhupay.com/pay/x" }
                    } }
            });
            var pc = LicenseCenter.PayCreate();
            // PayCreate is expected to expose the stub's qrcode value as qrUrl.
            Ok(Truthy(pc, "ok") && S(pc, "orderNo") == "TALROLOR202611230001" && S(pc, "qrUrl").Length > 0 && S(pc, "payUrl").Length > 0,
               "PayCreate：orderNo/qrcode/payUrl 解析（服务端实际返回字段）");
            // amount must serialize as the number 80, not the string "80", so the check looks for
            // "amount":80 without quotes.
            Ok(httpCalls[0][0] == "/api/pay/create" && httpCalls[0][2].Contains("\"plan_id\":\"year1\"") && httpCalls[0][2].Contains("\"amount\":80") && httpCalls[0][2].Contains("\"channel\":\"wechat\""),
               "PayCreate：契约 {phone,token,machine,plan_id:year1,amount:80,channel:wechat}（80 元/年）");

            MockHttp(new Dictionary<string, object>
            {
                { "ok", true },
                { "data", new Dictionary<string, object> { { "status", "paid" }, { "expireTime", now + 365 * 86400 } } }
            });
            // PayQuery is expected to lift data.status.
            var pq = LicenseCenter.PayQuery("TALROLOR202611230001");
            Ok(S(pq, "status") == "paid", "PayQuery：GET /api/pay/query?order_no= → paid（PAYAPI-2026 实契约）");

            // 7) Logout（老壳 licenseClear 口径：清凭证文件 + state.license=null）
            MockHttp(new Dictionary<string, object> { { "ok", true } });
            // Logout must delete tmpDir\license.dat and leave State.Token empty. A null token here
            // would throw on Length, and Run would record that as an L2 failure.
            var lo = LicenseCenter.Logout();
            Ok(Truthy(lo, "ok") && !File.Exists(Path.Combine(tmpDir, "license.dat")) && LicenseCenter.State.Token.Length == 0,
               "Logout：令牌文件删除 + 展示态复位（老壳 licenseClear 口径）");

            // 未登录兑换 → 引导（向导旧版中文化口径）
            var rdNoLogin = LicenseCenter.Redeem("ABCD-EFGH-IJKL-MNOP");
            Ok(!Truthy(rdNoLogin, "ok") && S(rdNoLogin, "msg").Contains("请先登录"), "Redeem：未登录 → 「请先登录，再点「🎁 兑换授权码」…」引导文案");
        }

        /// <summary>
        /// L3: AuthGate.Check returns null to allow an action; otherwise it returns a dictionary
        /// with needLogin, lic and body.
        /// </summary>
        private static void GateCheck()
        {
            line("  [L3] 联网授权门槛（AuthGate 内核权威）+ 文案表（LIC_TEXT/errText 全口径）");
            long now = LicenseCenter.UnixNow();

            MockKernel("ABCDEF0123456789ABCDEF0123456789", true, "");
            Ok(AuthGate.Check() == null, "AuthGate：内核 ok → 放行（null）");

            // No local token combined with a kernel no-license result must ask for login.
            LicenseCenter.LoadFromToken("");
            MockKernel("ABCDEF0123456789ABCDEF0123456789", false, "no-license");
            var ngNoLic = AuthGate.Check();
            Ok(Truthy(ngNoLic, "needLogin") && S(ngNoLic, "lic") == "no-license" && S(ngNoLic, "body").Contains("还没有登录授权"), "AuthGate：无令牌 no-license → needLogin + 「还没有登录授权」");

            // The kernel stub still reports no-license from the previous step. With a token
            // loaded, the expected result becomes lic "no-feature" with needLogin false, so the
            // gate must look at local login state and not only at the kernel reason.
            LicenseCenter.LoadFromToken(MkToken("vip", now - 100, "13800000001"));
            var ngNoFeat = AuthGate.Check();
            Ok(!Truthy(ngNoFeat, "needLogin") && S(ngNoFeat, "lic") == "no-feature" && S(ngNoFeat, "body").Contains("开通会员"),
               "AuthGate：已登录但内核拒 → 引导「开通会员/兑换授权码」不弹登录（send-only 体验修复口径）");

            // The remaining cases change only the kernel reason; the token loaded above stays in
            // place.
            MockKernel("", false, "expired");
            var ngExp = AuthGate.Check();
            Ok(S(ngExp, "lic") == "expired" && S(ngExp, "body").Contains("开通权限或充值"), "AuthGate：expired → 续费引导文案");

            MockKernel("", false, "clock-tampered");
            var ngClock = AuthGate.Check();
            Ok(S(ngClock, "lic") == "clock-tampered", "AuthGate：clock-tampered → 校准系统时间（不弹登录）");

            // An unrecognized kernel reason must map to lic "lease" with a notice that does not
            // block the user.
            MockKernel("", false, "kernel-missing");
            var ngKerMiss = AuthGate.Check();
            Ok(S(ngKerMiss, "lic") == "lease" && S(ngKerMiss, "body").Contains("授权校验暂时未通过"),
               "AuthGate：未知/缺内核 → 只提示不锁定（老版 guard 口径；OFFLINE-MSG-300 去掉「请检查网络」劝说）");

            // Both "offline" and "network" must reduce to a body that is exactly the one-word
            // offline text.
            MockKernel("", false, "offline");
            Ok(S(AuthGate.Check(), "body") == "断网", "AuthGate：内核 offline（真断网）→ 只显示「断网」");
            MockKernel("", false, "network");
            Ok(S(AuthGate.Check(), "body") == "断网", "AuthGate：内核 network（真断网）→ 只显示「断网」");

            // Covers each known reason in the text table, plus an unknown key ("xyz") that must
            // fall back to the default text.
            Ok(AuthGate.TextOf("no-license") == "还没有登录授权"
               && AuthGate.TextOf("bad-sign").Contains("签名校验未通过")
               && AuthGate.TextOf("machine-mismatch") == "授权与本机不匹配，请在本机重新登录"
               && AuthGate.TextOf("expired").Contains("开通权限或充值")
               && AuthGate.TextOf("clock-tampered").Contains("系统时间异常")
               && AuthGate.TextOf("offline-expired").Contains("7 天未联网校验")
               && AuthGate.TextOf("no-feature").Contains("尚未开通")
               && AuthGate.TextOf("xyz") == "当前账号无此功能权限", "AuthGate.TextOf：LIC_TEXT 全表（8 项 + 未知兜底）");

            // LicenseCenter.ErrorText（errText 表口径）
            Ok(LicenseCenter.ErrorText("TOKEN_INVALID", "", false, false) == "登录状态已失效，请重新登录"
               && LicenseCenter.ErrorText("DEVICE_REPLACED", "", false, false) == "该账号已在其他设备登录，当前设备已失效"
               && LicenseCenter.ErrorText("RATE_LIMITED", "", false, false) == "操作太频繁或尝试次数过多，请稍后再试"
               && LicenseCenter.ErrorText("NO_AUTH", "", false, false) == "没有权限"
               && LicenseCenter.ErrorText("", "连不上授权服务器（timed out）", false, false) == "网络超时，请重试"
               && LicenseCenter.ErrorText("", "", false, true) == "网络超时，请重试"
               && LicenseCenter.ErrorText("", "", true, false) == "断网"
               && LicenseCenter.ErrorText("", "服务器内部错误", false, false) == "服务器内部错误",
               "ErrorText：errText 表（TOKEN_INVALID/DEVICE_REPLACED/RATE_LIMITED/NO_AUTH/超时→网络超时/断网→断网/服务端错误透传）");
        }

        /// <summary>窗口内任一文案节点（TextBlock.Text 或 ContentControl 的字符串 Content）含指定子串即 true。</summary>
        private static bool HasText(DependencyObject root, string text)
        {
            // Walks the logical tree, which WPF builds in the constructor, so windows can be
            // checked without being shown or rendered.
            if (root == null) return false;
            foreach (object kid in LogicalTreeHelper.GetChildren(root))
            {
                // Only TextBlock.Text and string-valued ContentControl.Content are matched. A
                // string child of a ContentControl appears as a plain string, which is not a
                // DependencyObject, so its Content is read directly here.
                TextBlock tb = kid as TextBlock;
                if (tb != null && (tb.Text ?? "").Contains(text)) return true;
                ContentControl cc = kid as ContentControl;
                if (cc != null && cc.Content is string && Convert.ToString(cc.Content).Contains(text)) return true;
                DependencyObject child = kid as DependencyObject;
                // Depth-first search that stops at the first match.
                if (child != null && HasText(child, text)) return true;
            }
            return false;
        }

        /// <summary>
        /// L4: windows are created with a null owner and never shown. WPF requires an STA thread to
        /// create them; otherwise the constructors throw and Run records an L4 failure.
        /// </summary>
        private static void UiCheck()
        {
            line("  [L4] 授权面板窗口存在性（登录弹窗/开通会员/兑换授权码/会员条；截图无头不可靠 → 文字+窗口存在性证据）");

            var dlg = new LoginWindow(null, "phone", "还没有登录授权");
            // Besides the required texts, the phone-login tab label must be absent.
            Ok(dlg.Title == "登录授权" && HasText(dlg, "登录后即可使用 OCR 识别") && HasText(dlg, "微信扫码登录") && HasText(dlg, "绑定手机号")
               && HasText(dlg, "稍后登录（仅可浏览 PDF）") && !HasText(dlg, "手机号登录") && HasText(dlg, "还没有登录授权"),
               "LoginWindow：标题「登录授权」+ 仅微信扫码页（LOGINHIDE-20261129 隐藏手机号页签） + 验证码行 + 稍后登录 + 初始拒绝文案（老版 lc-dlg 布局口径）");

            // A vip token is loaded first, so PayWindow shows the current account number unmasked.
            LicenseCenter.LoadFromToken(MkToken("vip", LicenseCenter.UnixNow() + 86400, "13800000001"));
            var pay = new PayWindow(null);
            Ok(pay.Title == "开通会员" && HasText(pay, "80 元 / 年") && HasText(pay, "生成二维码") && HasText(pay, "充值账号") && HasText(pay, "13800000001"),
               "PayWindow：标题「开通会员」+ 80 元/年 + 生成二维码 + 充值账号（当前登录，老版 openPay 布局口径）");

            var rd = new RedeemWindow(null);
            Ok(rd.Title == "兑换授权码" && HasText(rd, "16 位兑换码") && HasText(rd, "立即兑换") && HasText(rd, "取消"),
               "RedeemWindow：标题「兑换授权码」+ 立即兑换/取消（send-only openRedeem 布局口径）");

            LicenseCenter.LoadFromToken("");
            // The chip is built with no token loaded. The same instance is then re-rendered after
            // a vip token is loaded, to check that Render reads the current state.
            var chipNone = new LicenseChip(null, false);
            Ok(chipNone.ChipText.Text != null && chipNone.ChipText.Text.Contains("还没有登录授权") && chipNone.ChipText.Text.Contains("去登录"),
               "LicenseChip：未登录 → 「⚠️ 还没有登录授权　去登录」（renderChip 口径）");
            LicenseCenter.LoadFromToken(MkToken("vip", LicenseCenter.UnixNow() + 86400, "13800000001"));
            chipNone.Render();
            // The chip must show the masked id followed by the expiry text.
            Ok(chipNone.ChipText.Text.Contains("👤 138****0001 · 会员 · 至 "), "LicenseChip：vip 登录 → 「👤 138****0001 · 会员 · 至 <日期>」");
        }

        /// <summary>
        /// L5: every flow must return ok = false instead of throwing. Offline results must show
        /// only the offline text, while server errors keep their own message.
        /// </summary>
        private static void OfflineCheck()
        {
            line("  [L5] 断网/超时 → 全流程 ok=false 不抛；界面文案只显示「断网」（OFFLINE-MSG-300，3.0.0 林总口径）");
            MockKernel("ABCDEF0123456789ABCDEF0123456789");
            // Every request reports offline = true. error says "timeout", but the expected
            // classification follows the offline flag, which NetClassCheck later contrasts with
            // timeout = true.
            LicenseCenter.HttpHook = delegate(string path, string method, Dictionary<string, object> body)
            {
                return new Dictionary<string, object> { { "ok", false }, { "offline", true }, { "error", "timeout" } };
            };
            // A valid token is loaded so that Refresh and Redeem have an account and reach the
            // stub, rather than stopping at the not-logged-in prompt.
            LicenseCenter.LoadFromToken(MkToken("vip", LicenseCenter.UnixNow() + 86400, "13800000001"));

            Dictionary<string, object> r = null;
            // Each call has its own try block, so a throw is recorded as a failure and the next
            // call still runs.
            try { r = LicenseCenter.PhoneLogin("13800000001", "123456"); } catch (Exception ex) { Ok(false, "PhoneLogin 断网抛异常: " + ex.Message); }
            Ok(r != null && !Truthy(r, "ok") && S(r, "msg") == "断网", "PhoneLogin：断网 → ok=false + 只显示「断网」");
            try { r = LicenseCenter.GetCode("13800000001"); } catch (Exception ex) { r = null; Ok(false, "GetCode 断网抛异常: " + ex.Message); }
            Ok(r != null && !Truthy(r, "ok") && S(r, "msg") == "断网", "GetCode：断网 → 只显示「断网」");
            try { r = LicenseCenter.Refresh(true); } catch (Exception ex) { r = null; Ok(false, "Refresh 断网抛异常: " + ex.Message); }
            Ok(r != null && !Truthy(r, "ok") && S(r, "msg") == "断网", "Refresh：断网 → 只显示「断网」（不再有「可能离线」劝说）");
            try { r = LicenseCenter.WxQrStart(); } catch (Exception ex) { r = null; Ok(false, "WxQrStart 断网抛异常: " + ex.Message); }
            Ok(r != null && !Truthy(r, "ok") && S(r, "msg") == "断网", "WxQrStart：断网 → 只显示「断网」（不再有联网后重试指引）");
            try { r = LicenseCenter.WxBind("state-selftest", ""); } catch (Exception ex) { r = null; Ok(false, "WxBind 断网抛异常: " + ex.Message); }
            Ok(r != null && !Truthy(r, "ok") && S(r, "msg") == "断网", "WxBind：断网 → 只显示「断网」");
            try { r = LicenseCenter.Redeem("ABCD-EFGH-IJKL-MNOP"); } catch (Exception ex) { r = null; Ok(false, "Redeem 断网抛异常: " + ex.Message); }
            Ok(r != null && !Truthy(r, "ok") && S(r, "msg") == "断网", "Redeem：断网 → 只显示「断网」不崩溃");

            // 服务端错误（非网络）→ 走后端 msg（保留针对性提示）
            LicenseCenter.HttpHook = delegate(string path, string method, Dictionary<string, object> body)
            {
                // A non-network failure carries its own code and msg. The expected result keeps
                // the server text rather than switching to the offline text.
                return new Dictionary<string, object> { { "ok", false }, { "code", "SERVER_ERR" }, { "msg", "服务器异常" } };
            };
            r = LicenseCenter.PhoneLogin("13800000001", "123456");
            Ok(r != null && !Truthy(r, "ok") && S(r, "msg").Contains("服务器异常") && S(r, "msg") != "断网",
               "服务端错误（SERVER_ERR）→ 保留「服务器异常」针对性提示（不是断网）");

            // NetClassCheck runs inside this method, so any exception it throws is reported under
            // the L5 catch in Run.
            NetClassCheck();
        }

        /// <summary>NETCLASS-20261130：超时≠断网。
        /// 超时/慢只报「网络超时，请重试」；只有真无网/DNS/拒连才走「断网」。</summary>
        private static void NetClassCheck()
        {
            line("  [L6] 网络超时 ≠ 断网（NETCLASS-20261130：超时只报「网络超时，请重试」）");
            // ① 真超时 → 「网络超时，请重试」（与断网区分）
            LicenseCenter.HttpHook = delegate(string path, string method, Dictionary<string, object> body)
            {
                // timeout = true with offline = false must produce the timeout text, not the
                // offline text. Each message also prints the actual msg for diagnosis.
                return new Dictionary<string, object> { { "ok", false }, { "offline", false }, { "timeout", true }, { "error", "The operation has timed out" } };
            };
            Dictionary<string, object> r = LicenseCenter.PhoneLogin("13800000001", "123456");
            Ok(r != null && !Truthy(r, "ok") && S(r, "msg") == "网络超时，请重试", "PhoneLogin 超时 → 「网络超时，请重试」（实测 " + S(r, "msg") + "）");
            r = LicenseCenter.WxQrStart();
            Ok(r != null && !Truthy(r, "ok") && S(r, "msg") == "网络超时，请重试", "WxQrStart 超时 → 「网络超时，请重试」（实测 " + S(r, "msg") + "）");
            r = LicenseCenter.WxBind("state-selftest", "");
            Ok(r != null && !Truthy(r, "ok") && S(r, "msg") == "网络超时，请重试", "WxBind 超时 → 「网络超时，请重试」（实测 " + S(r, "msg") + "）");
            // ② 真无网（DNS 失败）→ 仍是「断网」
            LicenseCenter.HttpHook = delegate(string path, string method, Dictionary<string, object> body)
            {
                // The reverse flags, offline = true with timeout = false, must still produce
                // exactly the offline text.
                return new Dictionary<string, object> { { "ok", false }, { "offline", true }, { "timeout", false }, { "error", "dns" } };
            };
            r = LicenseCenter.PhoneLogin("13800000001", "123456");
            Ok(r != null && !Truthy(r, "ok") && S(r, "msg") == "断网", "DNS 失败 → 仍是「断网」（口径不退化）");

            // ③ 手机号归一化（全角/空格/零宽字符 → 纯数字）
            string n1 = LicenseCenter.NormalizePhone("１370０００1２3４");
            Ok(n1 == "13700001234", "NormalizePhone：全角数字→半角（实测 " + n1 + "）");
            string n2 = LicenseCenter.NormalizePhone(" 137 0000 1234\u200B");
            Ok(n2 == "13700001234", "NormalizePhone：去空格/零宽字符（实测 " + n2 + "）");
            string n3 = LicenseCenter.NormalizePhone("13700001234");
            Ok(n3 == "13700001234", "NormalizePhone：正常号码原样不动");

            // Clears the stub hook here; Run's finally block clears it again in any case.
            LicenseCenter.HttpHook = null;
        }
    }
}
