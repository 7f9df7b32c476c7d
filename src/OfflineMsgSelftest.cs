/*
 * Runs self-test 18, which checks that real network failures show only the bare offline text while
 * server-side and configuration errors keep their own messages. Run resets the shared failure
 * counter and scratch directory, then calls four checks in a fixed order. Each check reports
 * through Ok, which writes a line to the caller's sink and counts failures. The offline and
 * server-error checks overwrite process-wide environment variables and static hooks on
 * LicenseCenter and GarmetecCore, then restore the saved values in finally blocks so later checks
 * and the rest of the process see the originals. Run returns true only when no Ok call failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Web.Script.Serialization;
using TorvoFen;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    // 18-OfflineMsg：断网提示统一简洁「断网」——真断网只显示「断网」（或「断网，<操作对象>」），
    // 不提示「请检查网络」「联网后」「请联系作者」。
    //
    // 做法是**复用既有链路真跑一遍、断言实际显示文案**（非纯读常量源码）：
    //   - 把 TALROLOR_LICENSE_SERVER / TALROLOR_UPD_SERVER 指向一个黑洞端口（127.0.0.1:9 关闭端口 → 立即连接被拒），
    //     保证每条生产网络路径都是「离线」/「网络层失败」——这正是生产中**真实的断网状态**，而不是伪造响应；
    //   - 同时把各 Http*Hook 置 null、内核状态 Hook 置「offline」，分两路确认「两路都判断对」：
    //       · 路径 A：网络层对连接被拒的请求返回 offline=true、text="断网"；
    //       · 路径 B：各调用方读自己的「内核离线」快照（LicenseCenter.KernelStatusHook）的分支。
    // 本自检盖到用户看得到的每一处：授权中心（登录/验证码/扫码/刷新/兑换/下单、AuthGate.Check）、检查更新弹窗、
    // 台账导出、云端试压包、GLM 云端图片识别（4.5.1 链路）、保存授权弹窗。
    //
    // 「保留针对性说明」的反例同样真跑（正常可区分的错误，不是断网不能误改）：HttpHook 返回 SERVER_ERR /
    // RATE_LIMITED、更新服务器地址不合法——这些文案**不含**断网字样，证明修改没有把「服务器异常 /
    // 数据缺失 / 过期 / 风险 / 频繁 / 配置错误」误判成断网。
    public static class OfflineMsgSelftest
    {
        /// <summary>
        /// These three fields are shared by every check and are set only by Run. A check called
        /// before Run would hit a null line sink, and concurrent runs would mix their failure
        /// counts.
        /// </summary>
        private static Action<string> line;
        private static int fails;
        private static string tmpDir;

        private static void L(string s) { line(s); }
        /// <summary>
        /// A false condition logs FAIL and bumps fails but does not stop the check, so every later
        /// assertion still runs and reports.
        /// </summary>
        private static void Ok(bool cond, string what)
        {
            L("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        public static bool Run(Action<string> l)
        {
            // Resetting fails here lets Run be called repeatedly, with each run counting only its
            // own failures.
            line = l; fails = 0;
            try
            {
                // The scratch directory is wiped and recreated so files from an earlier run cannot
                // affect this one. If any step throws, for example in a read-only base directory,
                // it falls back to Selftest.FreshTempDir.
                tmpDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".selftest-offlinemsg");
                if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
                Directory.CreateDirectory(tmpDir);
            }
            catch { tmpDir = Selftest.FreshTempDir(); }
            L("  [18] 断网提示统一简洁（OFFLINE-MSG-300：真断网只显示「断网」；服务端错误保留针对性提示）");

            // Each check restores what it changed, so hook and environment state does not leak
            // from one check into the next.
            CopyCenterCheck();
            OfflinePathsCheck();
            ServerErrorCheck();
            OnlineRegressionCheck();

            L("  [18] " + (fails == 0 ? "PASS" : "FAIL"));
            // Cleanup errors are swallowed so they can never turn a finished run into an exception
            // or change the result.
            try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true); } catch { }
            return fails == 0;
        }

        // ---- 本地文案：复制中心前缀 + 全集断言 ------------------------------------------
        private static void CopyCenterCheck()
        {
            Ok(true, "");
            // ForAction is expected to join with a full-width comma: "识别失败" gives "断网，识别失败", while
            // an empty action collapses to plain "断网".
            Ok(NetMsg.ForAction("识别失败") == "断网，识别失败", "断网+操作对象最小说明：「断网，识别失败」");
            Ok(NetMsg.ForAction("") == "断网", "无操作对象时退化为「断网」");
            // 正常 HTTP 响应（哪怕是 5xx）绝不算断网：业务 5xx 与「连不上网」可区分
            Ok(NetMsg.IsOffline(new Dictionary<string, object> { { "offline", true } })
               && !NetMsg.IsOffline(new Dictionary<string, object> { { "httpStatus", 500 } }),
               "NetMsg.IsOffline：仅网络层 offline 标记算断网（HTTP 响应不算）");
        }

        // ---- 路径级：每个调用方读自己的离线快照；外加网络层真实黑洞端口 ------------------
        private static void OfflinePathsCheck()
        {
            // Every global this check overwrites is captured first, so the finally block can put
            // it back even if a call in between throws.
            string oldLic = Environment.GetEnvironmentVariable("TALROLOR_LICENSE_SERVER");
            string oldUpd = Environment.GetEnvironmentVariable("TALROLOR_UPD_SERVER");
            Func<Dictionary<string, object>> oldStatus = LicenseCenter.KernelStatusHook;
            Func<string, string, Dictionary<string, object>, Dictionary<string, object>> oldHlic = LicenseCenter.HttpHook;
            Func<string, string, Dictionary<string, object>, int, Dictionary<string, object>> oldHship = GarmetecCore.HttpHook;
            Func<string> oldTok = GarmetecCore.TokenHook;
            string localFile = null;
            try
            {
                // 黑洞端口：连接被拒 → 立即返回 offline=true / text="断网"（无需等超时）
                Environment.SetEnvironmentVariable("TALROLOR_LICENSE_SERVER", "https://127.0.0.1:9");
                Environment.SetEnvironmentVariable("TALROLOR_UPD_SERVER", "https://127.0.0.1:9");
                // Clearing the HTTP hooks makes the calls below go through the real network layer
                // instead of canned responses.
                LicenseCenter.HttpHook = null;
                GarmetecCore.HttpHook = null;
                GarmetecCore.TokenHook = () => "tk.selftest";
                // Callers on path B read this snapshot, and reason "offline" selects their offline
                // branch.
                LicenseCenter.KernelStatusHook = () => new Dictionary<string, object>
                {
                    { "ok", false }, { "reason", "offline" }, { "machine", "ABCDEF0123456789ABCDEF0123456789" }
                };
                // This loads a "vip" token that expires 24 × 3600 = 86400 s from now. The account
                // counts as logged in and unexpired, so the failures below come from the network
                // and not from the licence.
                LicenseCenter.LoadFromToken(MkToken("vip", UnixNow() + 24 * 3600));

                // 路径 A：更新检查 —— 网络层 offline → text「断网」（检查更新弹窗同一数据源）
                var chk = UpdateCheck.Check(UpdateCheck.ResolveServer(), "3.0.7", 4000);
                // All three conditions must hold: the offline flag, the UI text, and the raw text
                // field. The error field is printed only to help diagnose a failure.
                Ok(NetMsg.IsOffline(chk) && UpdateCheck.UiText(chk) == "断网" && Convert.ToString(chk["text"]) == "断网",
                    "更新检测真断网 → 「断网」（UiText=" + UpdateCheck.UiText(chk) + "；error=" + Convert.ToString(chk["error"]) + "）");

                // 路径 A（UI 实控）：检查更新弹窗 —— 状态行显示的正是同一份后端快照
                var dlg = new UpdateDialog("https://127.0.0.1:9", "3.0.7");
                dlg.RunCheck();
                // RunCheck is called directly, and the assertion reads what the dialog's Status
                // label actually shows.
                Ok(dlg.Status.Text == "断网", "检查更新弹窗断网文案只显示「断网」（Status=" + dlg.Status.Text + "）");

                // 路径 B：授权中心手机号登录 —— KernelStatusHook「offline」分支
                var pl = LicenseCenter.PhoneLogin("13800000001", "123456");
                // Each path-B assertion needs ok to be falsy and msg to equal "断网" exactly, so a
                // longer message that only contains it still fails.
                Ok(!Truthy(pl, "ok") && S(pl, "msg") == "断网", "手机号登录真断网 → 「断网」（msg=" + S(pl, "msg") + "）");

                // 路径 B：获取验证码
                var gc = LicenseCenter.GetCode("13800000001");
                Ok(!Truthy(gc, "ok") && S(gc, "msg") == "断网", "获取验证码真断网 → 「断网」");

                // 路径 B：微信扫码启动 / 绑定
                var wq = LicenseCenter.WxQrStart();
                Ok(!Truthy(wq, "ok") && S(wq, "msg") == "断网", "微信扫码启动真断网 → 「断网」");
                var wb = LicenseCenter.WxBind("state-selftest", "");
                Ok(!Truthy(wb, "ok") && S(wb, "msg") == "断网", "微信绑定真断网 → 「断网」");

                // 路径 B：会员刷新
                var rf = LicenseCenter.Refresh(true);
                Ok(!Truthy(rf, "ok") && S(rf, "msg") == "断网", "会员刷新真断网 → 「断网」（msg=" + S(rf, "msg") + "）");

                // 路径 B：兑换授权码 / 开通会员下单（授权中心开通页）
                var rd = LicenseCenter.Redeem("ABCD-EFGH-IJKL-MNOP");
                Ok(!Truthy(rd, "ok") && S(rd, "msg") == "断网", "兑换授权码真断网 → 「断网」");
                var pc = LicenseCenter.PayCreate();
                Ok(!Truthy(pc, "ok") && S(pc, "msg") == "断网", "开通会员下单真断网 → 「断网」");

                // 路径 B：AuthGate —— body 必须是「断网」、不弹登录
                var ga = AuthGate.Check();
                Ok(S(ga, "body") == "断网" && !Truthy(ga, "needLogin"),
                    "AuthGate：内核 offline → 「断网」不弹登录（body=" + S(ga, "body") + "）");
                // 非 offline 的 network → 同样只显示「断网」
                LicenseCenter.KernelStatusHook = () => new Dictionary<string, object> { { "ok", false }, { "reason", "network" } };
                // Reason "network" must map to the same bare text as "offline", so both failure
                // kinds look identical to the user.
                Ok(S(AuthGate.Check(), "body") == "断网", "AuthGate：内核 network → 「断网」");

                // 路径 B：保存授权弹窗 —— 断网分支说明只剩「断网」
                Ok(Convert.ToString(AuthNoticeModel.Build("offline", "授权校验未通过（offline）")["body"]) == "断网", "保存授权弹窗：offline → 只显示「断网」");
                Ok(Convert.ToString(AuthNoticeModel.Build("network", "")["body"]) == "断网", "保存授权弹窗：network → 只显示「断网」");

                // 4.5.1 GLM 云端图片识别：服务器确实不可达 → 「断网」
                var cli = new GllmClient { Server = "https://127.0.0.1:9", Token = "tk.selftest", TimeoutMs = 4000, ForceProxy = true };
                var rcg = cli.RecognizeImage("YWJj", null);
                Ok(!Truthy(rcg, "ok") && Truthy(rcg, "offline") && Convert.ToString(rcg["text"]) == "断网",
                    "GLM 云端识别真断网 → 「断网」（ok=false、offline=true、text=" + Convert.ToString(rcg["text"]) + "）");
                // 4.5.1 GLM 防护链离线结果
                var chain = new GlmChain(new GllmClient());
                // The chain's extractor is replaced with a fixed offline result. This tests only
                // how the chain maps that result into cr.Offline and cr.Error.
                chain.Extractor = (string b64, Dictionary<string, object> dict) => new Dictionary<string, object>
                { { "ok", false }, { "offline", true }, { "text", "断网" }, { "error", "network down" } };
                // A uniform 64×64 buffer of 4096 bytes, all 0xFF, gives the chain a valid encoded
                // image to pass along.
                var px = new byte[64 * 64]; for (int i = 0; i < px.Length; i++) px[i] = 0xFF;
                string recPath = GlmPix.Encode(64, 64, px, 80);
                var cr = chain.Run("offlinemsg-selftest", 1024, 1, 1, null, "data:image/jpeg;base64," + recPath, 1.0, null, false);
                Ok(cr != null && cr.Offline && cr.Error == "断网",
                    "GLM 防护链离线结果 → Offline=true、Error=「断网」（error=" + (cr == null ? "null" : cr.Error) + "）");

                // 台账导出云端：网络不可用 → code=network、提示「断网」
                var exp = LedgerExport.CloudExport("https://127.0.0.1:9", "tk.selftest", new Dictionary<string, object> { { "rows", new List<object>() } });
                // A cloud export that cannot reach its server must report code "network" and the
                // bare offline message.
                Ok(Convert.ToString(exp["code"]) == "network" && Convert.ToString(exp["message"]) == "断网",
                    "台账云端导出真断网 → code=network + 提示「断网」（code=" + Convert.ToString(exp["code"]) + "、message=" + Convert.ToString(exp["message"]) + "）");

                // 试压包云端的统一断网提示
                var pkgs = GarmetecCore.CloudPost("https://127.0.0.1:9", new Dictionary<string, object>(), "/api/report/pkgs", 4000);
                Ok(!Truthy(pkgs, "ok") && S(pkgs, "message") == "断网", "试压包云端真断网 → 「断网」（message=" + S(pkgs, "message") + "）");

                // 全集断言：所有断网文案都不得含旧劝说句（这正是「统一简洁」的核心验收）
                var deprecated = new[] { "请检查网络", "请确认电脑已联网", "联网后", "请联系作者", "请升级", "稍后重试" };
                // The texts collected from eight earlier calls are checked together. A null cr
                // contributes "", which then fails the exact-match test.
                bool allClean = true;
                string[] all = {
                    UpdateCheck.UiText(chk), S(pl, "msg"), S(wq, "msg"), S(rf, "msg"),
                    Convert.ToString(rcg["text"]), cr == null ? "" : cr.Error, Convert.ToString(exp["message"]), S(pkgs, "message")
                };
                foreach (var s in all)
                {
                    // Any text that is not exactly "断网" fails and is logged with its value. A
                    // deprecated phrase, checked on the next line, also fails the check but adds
                    // no line of its own.
                    if (string.IsNullOrEmpty(s) || s != "断网") { allClean = false; L("    [FAIL] 断网文案不是「断网」：" + s); }
                    foreach (var bad in deprecated) if ((s ?? "").IndexOf(bad, StringComparison.Ordinal) >= 0) allClean = false;
                }
                Ok(allClean, "");

                localFile = Path.Combine(tmpDir, "offlinemsg-local.xlsx");
            }
            finally
            {
                Environment.SetEnvironmentVariable("TALROLOR_LICENSE_SERVER", oldLic);
                Environment.SetEnvironmentVariable("TALROLOR_UPD_SERVER", oldUpd);
                LicenseCenter.KernelStatusHook = oldStatus;
                LicenseCenter.HttpHook = oldHlic;
                GarmetecCore.HttpHook = oldHship;
                GarmetecCore.TokenHook = oldTok;
                try { if (localFile != null && File.Exists(localFile)) File.Delete(localFile); } catch { }
            }
        }

        // ---- 反例：正常可区分的错误绝不被误改成断网（用户能从不同提示判断怎么办）----------
        private static void ServerErrorCheck()
        {
            // Only the hooks are saved here; the environment variables were already restored by
            // OfflinePathsCheck.
            Func<string, string, Dictionary<string, object>, Dictionary<string, object>> oldHlic = LicenseCenter.HttpHook;
            Func<Dictionary<string, object>> oldStatus = LicenseCenter.KernelStatusHook;
            Func<string, string, Dictionary<string, object>, int, Dictionary<string, object>> oldHship = GarmetecCore.HttpHook;
            Func<string> oldTok = GarmetecCore.TokenHook;
            string localFile = null;
            try
            {
                // ErrorText 分类：HTTP/服务端响应错误 → 透传 service message / 「服务器异常」；只有网络层失败才断网
                Ok(LicenseCenter.ErrorText("", "服务器内部错误", false, false) == "服务器内部错误"
                   && LicenseCenter.ErrorText("", "", false, false) == "服务器异常",
                    "ErrorText：服务端响应错误 → 透传 service message / 「服务器异常」，不显示断网");
                Ok(LicenseCenter.ErrorText("", "timed out", false, false) == "断网",
                    "ErrorText：网络层超时（无 offline 标记的兜底路径）→ 仍识别为「断网」");

                // LicenseCenter.PhoneLogin：服务端业务错误（响应体是 {ok:false,code:SERVER_ERR,msg:服务器异常}）
                LicenseCenter.HttpHook = (p, m, b) => new Dictionary<string, object>
                { { "ok", false }, { "code", "SERVER_ERR" }, { "msg", "服务器异常" } };
                // The hook returns a canned SERVER_ERR body. The message must keep "服务器异常" and
                // must not equal the offline text.
                var pl = LicenseCenter.PhoneLogin("13800000001", "123456");
                Ok(!Truthy(pl, "ok") && S(pl, "msg").Contains("服务器异常") && S(pl, "msg") != "断网",
                    "登录遇服务端 5xx/业务错误 → 保留「服务器异常」针对性提示（不是断网）");

                // 限流：提示含「频繁」
                LicenseCenter.HttpHook = (p, m, b) => new Dictionary<string, object>
                { { "ok", false }, { "code", "RATE_LIMITED" }, { "msg", "" } };
                // With RATE_LIMITED and an empty msg, the caller must fill in its own rate-limit
                // wording containing "操作太频繁".
                var rl = LicenseCenter.PhoneLogin("13800000001", "123456");
                Ok(!Truthy(rl, "ok") && S(rl, "msg").Contains("操作太频繁"), "登录遇 429 限流 → 保留「操作太频繁」针对性提示（不是断网）");

                // 更新服务器地址不合法：配置错误提示「服务器地址不合法」
                var chk = UpdateCheck.Check("not-a-url", "3.0.7", 1000);
                // A malformed URL must not be flagged offline and must produce exactly the
                // configuration-error text.
                Ok(!NetMsg.IsOffline(chk) && Convert.ToString(chk["text"]) == "检查失败：更新服务器地址不合法",
                    "更新服务器地址不合法 → 针对性配置错误提示（不是断网）");

                // 台账导出：无令牌本就是「需联网授权」提示，绝不冒充文件损坏/服务器异常
                var exp = LedgerExport.CloudExport("https://127.0.0.1:9", "", new Dictionary<string, object> { { "rows", new List<object>() } });
                // With an empty token, the export returns code "offline" but with the licence-fill
                // message rather than "断网". This keeps a missing token separate from a network
                // outage.
                Ok(Convert.ToString(exp["code"]) == "offline" && Convert.ToString(exp["message"]) == "数据需联网授权填充",
                    "台账导出无令牌 → 仍走「数据需联网授权填充」授权提示（无令牌≠断网）");

                // AuthGate：lease 状态（非断网）保留针对性说明，且去掉「请检查网络」劝说
                LicenseCenter.KernelStatusHook = () => new Dictionary<string, object> { { "ok", false }, { "reason", "lease" } };
                // Reason "lease" must keep its own explanation while dropping the "请检查网络" advice.
                var ga = AuthGate.Check();
                Ok(S(ga, "lic") == "lease" && S(ga, "body").Contains("授权校验暂时未通过") &&
                   S(ga, "body").IndexOf("请检查网络", StringComparison.Ordinal) < 0,
                   "AuthGate：lease（非断网）→ 保留针对性说明且去掉「请检查网络」劝说（body=" + S(ga, "body") + "）");
                // Clock tampering must keep wording that mentions online licence verification
                // instead of collapsing to the offline text.
                Ok(Convert.ToString(AuthNoticeModel.Build("clock-tampered", "系统时间异常")["body"]).Contains("联网校验授权"),
                   "保存授权弹窗：时钟篡改（非断网）→ 保留针对性文案，不误改成断网");

                // 试压包返回的业务 message 原样透传（服务端错误不冒充断网）
                GarmetecCore.TokenHook = () => "tk.selftest";
                // Every GarmetecCore call in this check now gets a fixed ENGINE_FAIL response
                // whose message must come through verbatim.
                GarmetecCore.HttpHook = (server, path, body, ms) => new Dictionary<string, object>
                { { "ok", false }, { "code", "ENGINE_FAIL" }, { "message", "数据源读取失败（文件格式或内容不符）" } };
                localFile = Path.Combine(tmpDir, "offlinemsg-src.xlsx");
                // A small file is written so ListPkgs gets a source path that exists on disk.
                File.WriteAllBytes(localFile, new byte[] { 0x50, 0x4B, 0x03, 0x04 });
                Ok(S(GarmetecCore.ListPkgs(localFile, "https://test-server"), "message") == "数据源读取失败（文件格式或内容不符）",
                   "试压包遇服务端业务错误 → 透传针对性 message（不是断网）");
            }
            finally
            {
                // Restoring the hooks here keeps the canned error responses from affecting
                // OnlineRegressionCheck or later callers.
                LicenseCenter.HttpHook = oldHlic;
                LicenseCenter.KernelStatusHook = oldStatus;
                GarmetecCore.HttpHook = oldHship;
                GarmetecCore.TokenHook = oldTok;
                try { if (localFile != null && File.Exists(localFile)) File.Delete(localFile); } catch { }
            }
        }

        // ---- 正常路径回归（在线成功分支不得因本改动坏掉）--------------------------------
        private static void OnlineRegressionCheck()
        {
            // 本地台账导出：导出成功（本地开发 local-dev）——文件照常生成
            string localOut = Path.Combine(tmpDir, "offlinemsg-local-export.xlsx");
            // TALROLOR_EXPORT_CLOUD is saved and restored in finally so the export below cannot
            // change it for the rest of the process.
            string oldCloud = Environment.GetEnvironmentVariable("TALROLOR_EXPORT_CLOUD");
            try
            {
                // A single fully populated weld gives the export one row to write.
                var welds = new List<Weld> { new Weld { Id = "w1", UniqueCode = "T-001", Page = 1, Num = "1", LineNumber = "PL-001", Spec = "DN10", Material = "20#", Thickness = "3mm", BorderStyle = "circle" } };
                var res = LedgerExport.ExportXlsx(welds, ExportLedger.DefaultFields(), w => false, localOut, "焊口标注", false, null, null);
                // The check passes only if the result is Ok, the code is "local-dev" and the
                // output file exists on disk.
                Ok(res.Ok && res.Code == "local-dev" && File.Exists(localOut),
                    "正常路径回归：本地台账导出成功（code=" + res.Code + "，文件已落盘）");
            }
            finally
            {
                Environment.SetEnvironmentVariable("TALROLOR_EXPORT_CLOUD", oldCloud);
                try { if (File.Exists(localOut)) File.Delete(localOut); } catch { }
            }
        }

        // ---- 测试助手 --------------------------------------------------------------
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

        /// <summary>
        /// A null dictionary, a missing key or a null value gives false, and a bool is returned as
        /// is. Anything else counts as true when it converts to a non-zero Int64: 1 gives true and
        /// "0" gives false, while a value that fails to convert, such as "yes", gives false.
        /// </summary>
        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return false;
            object v = d[k]; if (v is bool) return (bool)v;
            try { return Convert.ToInt64(v) != 0; } catch { return false; }
        }
        /// <summary>
        /// Returning "" for a missing or null entry lets the callers use == and Contains without
        /// null checks.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k) { return d != null && d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : ""; }
        private static long UnixNow() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        /// <summary>
        /// This produces base64url without padding: '+' becomes '-', '/' becomes '_', and trailing
        /// '=' is removed.
        /// </summary>
        private static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        private static string MkToken(string lvl, long exp, string id = "13800000001", string t = "phone")
        {
            // The token has two dot-separated base64url parts: the JSON payload built here and a
            // fixed placeholder signature made from the bytes of "sig".
            var m = new Dictionary<string, object> { { "v", 1 }, { "t", t }, { "id", id }, { "mc", "MACHINE" }, { "exp", exp }, { "lvl", lvl } };
            string j = json.Serialize(m);
            return B64Url(Encoding.UTF8.GetBytes(j)) + "." + B64Url(Encoding.UTF8.GetBytes("sig"));
        }
    }
}
