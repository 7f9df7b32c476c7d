/*
 * Decides whether a feature may run. `Check` returns null to allow it, or a dictionary with `lic`,
 * `body` and `needLogin` to deny it. It reads the kernel status once and may start a one-time
 * background lease refresh. It denies at once if the kernel hash check fails. It then tries up to
 * two one-time recoveries, clock-file removal and a network call plus rescan, before mapping the
 * final reason code to a deny result. Three static flags limit each recovery to one attempt per
 * process, and `TextOf` supplies the user-facing text for reason codes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// 统一授权门：所有功能处理器在「真正执行前」都要过这里。后端内核校不过 → 统一拦下不执行，
    /// 返回弹登录/开通窗所需的信息（lic / body / needLogin）。
    /// </summary>
    public static class AuthGate
    {
        /// <summary>
        /// Matches case-insensitively, and a null code becomes empty and falls to the default
        /// no-permission text; "expired" and "lease-expired" share one message.
        /// </summary>
        public static string TextOf(string lic)
        {
            switch ((lic ?? "").ToLowerInvariant())
            {
                case "no-license": return "还没有登录授权";
                case "bad-format": return "授权信息格式异常，请重新登录";
                case "bad-sign": return "授权信息无效（签名校验未通过），请重新登录";
                case "machine-mismatch": return "授权与本机不匹配，请在本机重新登录";
                case "expired": case "lease-expired": return "试用已到期，请联系管理员开通权限或充值";
                case "offline-expired": return "已超过 7 天未联网校验，请联网后重试";
                case "clock-tampered": return "检测到系统时间异常，请校正系统时间后重试";
                case "no-feature": return "试用期/会员尚未开通，请联系作者获取授权码";
                default: return "当前账号无此功能权限";
            }
        }

        public static Dictionary<string, object> Check()
        {
            // This single status read feeds both the background refresh test and the later ok
            // test; a null status ends up as the reason "kernel-missing".
            var status = LicenseCenter.KernelStatus();

            // 租约过期且确有令牌且本进程未做过时，后台静默刷新一次令牌（不阻塞本次校验）。
            if (status != null && LicenseCenter.Truthy(status, "ok")
                && status.ContainsKey("leaseOk") && !LicenseCenter.Truthy(status, "leaseOk")
                && !string.IsNullOrEmpty(LicenseCenter.State.Token)
                && !_leaseHealedOnce)
            {
                // The flag is set before logging and scheduling, so even if either throws, no
                // second background refresh is tried in this process.
                _leaseHealedOnce = true;
                try { SaveLog.Write(new Dictionary<string, object> { { "ev", "lic-lease-heal-bg" } }); } catch { }
                // The refresh is not awaited, so this call still decides on the status already
                // read; exceptions inside the task are swallowed.
                try { Task.Run(() => { try { LicenseCenter.Refresh(false); } catch { } }); } catch { }
            }

            // 内核自身 hash 校验不过（被篡改/残缺）→ 统一拦下
            if (!KernelHashGate.Verify())
            {
                try { SaveLog.Write(new Dictionary<string, object> { { "ev", "kernel-hash-deny" }, { "what", KernelHashGate.Mismatch ?? "" }, { "actual", KernelHashGate.ActualHash ?? "" } }); } catch { }
                // The hash check runs before the ok test, so a failed hash denies even when the
                // status says ok; needLogin is false.
                return Deny("kernel-mismatch", FlowUtils.TamperText(), false);
            }

            // Null means allow; any non-null return is a denial.
            if (status != null && LicenseCenter.Truthy(status, "ok")) return null;
            string lic = status != null && status.ContainsKey("reason") ? Convert.ToString(status["reason"]) : "kernel-missing";

            // 因时钟被判异常时：删除 lic_clock.dat 后强制重扫一次，通过即放行。每进程只做一次。
            if (lic == "clock-tampered" && !_clockHealedOnce)
            {
                // The flag is set before touching files, so an exception inside this block still
                // uses up the single attempt.
                _clockHealedOnce = true;
                try
                {
                    string dir = LicenseLink.UserDataDir;
                    foreach (string file in new[] { "lic_clock.dat" })
                    {
                        string p = System.IO.Path.Combine(dir, file);
                        if (System.IO.File.Exists(p)) System.IO.File.Delete(p);
                    }
                    try { SaveLog.Write(new Dictionary<string, object> { { "ev", "lic-clock-heal" }, { "deleted", "lic_clock.dat" } }); } catch { }
                    // The status is read again after the deletion; on failure the new reason
                    // replaces `lic`, or the old one is kept if the retry has no reason.
                    var retry = LicenseCenter.KernelStatusFresh();
                    if (retry != null && LicenseCenter.Truthy(retry, "ok")) return null;
                    lic = retry != null && retry.ContainsKey("reason") ? Convert.ToString(retry["reason"]) : lic;
                    try { SaveLog.Write(new Dictionary<string, object> { { "ev", "lic-clock-heal-fail" }, { "reason", lic } }); } catch { }
                }
                catch { }
            }

            // 本机有令牌却校不过（且不是明确的硬拒绝原因）时：先联网一次，再强制重扫，通过即放行。每进程只做一次。
            if (!_anchorHealedOnce && !string.IsNullOrEmpty(LicenseCenter.State.Token)
                && lic != "no-license" && lic != "bad-sign" && lic != "machine-mismatch" && lic != "expired" && lic != "lease-expired"
                && lic != "clock-tampered" && lic != "offline-expired")
            {
                // Only reasons outside the listed hard ones get here, e.g. "bad-format" or
                // "kernel-missing"; the reason tested may already be the one rewritten by the
                // clock retry.
                _anchorHealedOnce = true;
                try
                {
                    // The return value of NetOk is ignored; only the fresh rescan below decides.
                    LicenseCenter.NetOk();
                    var anchored = LicenseCenter.KernelStatusFresh();
                    if (anchored != null && LicenseCenter.Truthy(anchored, "ok")) return null;
                    lic = anchored != null && anchored.ContainsKey("reason") ? Convert.ToString(anchored["reason"]) : lic;
                    try { SaveLog.Write(new Dictionary<string, object> { { "ev", "lic-anchor-heal-fail" }, { "reason", lic } }); } catch { }
                }
                catch { }
            }

            // A token turns "no-license" into a membership prompt without login, while no token
            // asks the user to log in.
            bool loggedIn = !string.IsNullOrEmpty(LicenseCenter.State.Token);
            switch (lic)
            {
                case "no-license":
                    if (loggedIn) return Deny("no-feature", "该功能需要开通会员：点右上角会员条 → 「开通会员」或「兑换授权码」", false);
                    return Deny(lic, TextOf(lic) + "（请点右上角会员图标登录/激活）", true);
                // Only these two reasons and a token-less "no-license" set needLogin to true.
                case "bad-sign": case "machine-mismatch":
                    return Deny(lic, TextOf(lic), true);
                case "expired": case "lease-expired":
                    return Deny("expired", TextOf("expired") + "（请在右上角会员面板续费或联网续租）", false);
                case "no-feature":
                    return Deny("no-feature", "该功能需要开通会员：点右上角会员条 → 「开通会员」或「兑换授权码」", false);
                case "clock-tampered":
                    return Deny(lic, TextOf("clock-tampered"), false);
                case "offline-expired":
                    return Deny(lic, TextOf("offline-expired"), false);
                case "offline": case "network":
                    return Deny(lic, "断网", false);
                default:
                    // Any other reason, such as "kernel-missing" or "bad-format", is reported as
                    // "lease" with the raw code appended to the body.
                    return Deny("lease", "授权校验暂时未通过（" + lic + "）", false);
            }
        }

        /// <summary>
        /// Builds the three-key result that every denial path returns.
        /// </summary>
        private static Dictionary<string, object> Deny(string lic, string body, bool needLogin)
        {
            return new Dictionary<string, object> { { "lic", lic }, { "body", body }, { "needLogin", needLogin } };
        }

        /// <summary>本进程是否已做过一次时钟自愈。</summary>
        private static bool _clockHealedOnce;
        /// <summary>本进程是否已尝试过一次联网重扫补救。</summary>
        private static bool _anchorHealedOnce;
        /// <summary>本进程是否已触发过一次后台租约刷新。</summary>
        private static bool _leaseHealedOnce;
    }
}
