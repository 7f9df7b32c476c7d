/*
 * Turns a save result that was refused for licensing into a Chinese notice for the user.
 * IsAuthDeny decides from the result dictionary whether the refusal came from licensing. Build
 * picks the notice body from the lic code and the detail text, and returns the title, the body and
 * lic and detail unchanged, with nulls turned into empty strings.
 */
using System;
using System.Collections.Generic;

namespace TelsaTro.AppCore {
    /// <summary>[授权失败中文友好提示]Build(lic, detail) 取中文标题+正文（title "授权提示"），并原样带回 lic/detail；
    /// IsAuthDeny(result) 判「这次结果是授权拒保存」（rc==-97 / reason=license / lic 非空 / error 含 授权|license）。</summary>
    public static class AuthNoticeModel {
        /// <summary>按 lic/detail 关键词给中文友好正文。</summary>
        public static Dictionary<string, object> Build(string lic, string detail) {
            string title = "授权提示";
            string body;
            string L = (lic ?? "").Trim().ToLowerInvariant();
            string all = (lic ?? "") + " " + (detail ?? "");
            // The first matching branch wins, so a trimmed lic of "offline" or "network" in any
            // case beats the keyword tests. The "time" keyword matches anywhere in lic plus
            // detail, so a detail such as "timeout" leads to the lease message even when lic is
            // "no-feature".
            if (L == "offline" || L == "network") body = "断网";
            else if (System.Text.RegularExpressions.Regex.IsMatch(all, "clock-tampered", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                body = "系统时间异常：请把电脑时间校准为网络时间后重试（已登录状态保留，不需要重新登录）";
            else if (System.Text.RegularExpressions.Regex.IsMatch(all, "offline-expired|lease|time", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                body = "保存需要联网校验授权：请检查网络/系统时间后重试；已登录状态保留，不需要重新登录";
            else if ((lic ?? "") == "no-feature") body = "当前授权未包含「标注」功能，请联系作者开通后再保存";
            else body = "保存被拒绝：" + (string.IsNullOrEmpty(detail) ? "当前账号无标注编辑权限" : detail);
            return new Dictionary<string, object> { { "title", title }, { "body", body },
                { "lic", lic ?? "" }, { "detail", detail ?? "" } };
        }

        /// <summary>判授权拒保存：rc==-97 / reason=license / lic 非空 / error 含 授权|license。</summary>
        public static bool IsAuthDeny(Dictionary<string, object> r) {
            if (r == null) return false;
            // The checks run in order and any one of them is enough. An empty dictionary falls
            // through to an empty error text and returns false. A null rc converts to 0, so it
            // does not count as a refusal.
            if (r.ContainsKey("rc") && Convert.ToInt32(r["rc"]) == -97) return true;
            if (r.ContainsKey("reason") && Convert.ToString(r["reason"]) == "license") return true;
            if (r.ContainsKey("lic") && !string.IsNullOrEmpty(Convert.ToString(r["lic"]))) return true;
            string err = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
            return err.IndexOf("授权", StringComparison.Ordinal) >= 0 || err.IndexOf("license", StringComparison.OrdinalIgnoreCase) >= 0;
        }

    }
}
