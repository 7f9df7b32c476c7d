using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;

namespace TelsaTro.AppCore {
    /// <summary>[用户级文件关联]在 HKCU\Software\Classes 下把本程序登记为 .pdf 的「打开方式」候选（用户级、无需管理员、不改用户默认打开方式、可干净撤销）：
    ///   HKCU\Software\Classes\TelsaTro.Pdf\shell\open\command     = "<本exe>" "%1"
    ///   HKCU\Software\Classes\TelsaTro.Pdf\DefaultIcon            = "<本exe>,0"
    ///   HKCU\Software\Classes\.pdf\OpenWithProgids                   += TelsaTro.Pdf
    /// 注销时 Unregister() 删除 ProgId 整树，并从 OpenWithProgids 剔除本项。</summary>
    public static class FileAssoc {
        /// <summary>
        /// This ProgId is both the key name under HKCU\Software\Classes and the entry added to or
        /// removed from .pdf\OpenWithProgids. Changing it would leave keys written under the old
        /// name behind.
        /// </summary>
        public const string ProgId = "TelsaTro.Pdf";
        public const string Friendly = "PDF 文档（陈貔貅焊口标注）";

        /// <summary>
        /// Only the exact string "1" disables association. Any other value, or an unset variable,
        /// leaves it enabled.
        /// </summary>
        public static bool Disabled() { return System.Environment.GetEnvironmentVariable("TALROLOR_NO_ASSOC") == "1"; }

        /// <summary>[注册表写入计划的一项]</summary>
        public sealed class PlanEntry {
            public string Key;      // relative to HKCU\Software\Classes
            public string Name;     // value name; "" = default value
            public string Value;    // string value (REG_SZ)
            /// <summary>
            /// A non-null Multi makes ApplyPlan add this ProgId to, or remove it from, the subkey
            /// Key\Name, whose value names are the ProgIds. An empty array means remove it; a
            /// non-empty array means add it. Only the array's length is used, never its contents.
            /// </summary>
            public string[] Multi;  // for the OpenWithProgids subkey；null=普通值
            /// <summary>
            /// DeleteTree wins over Multi and Value; the entry's Name and Value are ignored.
            /// </summary>
            public bool DeleteTree;
        }

        /// <summary>
        /// The plan registers only a candidate handler under .pdf\OpenWithProgids. The .pdf default
        /// value is never touched, so the user's chosen default app stays unchanged.
        /// </summary>
        public static List<PlanEntry> BuildPlan() {
            string exe = ExePath();
            List<PlanEntry> plan = new List<PlanEntry>();
            plan.Add(new PlanEntry { Key = ".pdf", Name = "OpenWithProgids", Multi = new string[] { ProgId } });
            plan.Add(new PlanEntry { Key = ProgId, Name = "", Value = Friendly });
            plan.Add(new PlanEntry { Key = ProgId + "\\shell\\open\\command", Name = "", Value = Command() });
            // If the exe path is unknown, DefaultIcon gets an empty string. Ensure() stops before
            // applying the plan in that case, so this branch only matters when the plan is applied
            // directly.
            plan.Add(new PlanEntry { Key = ProgId + "\\DefaultIcon", Name = "", Value = string.IsNullOrEmpty(exe) ? "" : (exe + ",0") });
            return plan;
        }

        /// <summary>[注销计划]删自己的 ProgId 整树；.pdf\OpenWithProgids 子键的值名即 ProgId，只删本项、保留其它项，删空后删除该子键。</summary>
        public static List<PlanEntry> BuildUnregisterPlan() {
            List<PlanEntry> plan = new List<PlanEntry>();
            plan.Add(new PlanEntry { Key = ProgId, DeleteTree = true });
            // The empty array is the signal for removal, so only this ProgId is stripped and other
            // apps' OpenWith entries survive.
            plan.Add(new PlanEntry { Key = ".pdf", Name = "OpenWithProgids", Multi = new string[0] }); // 空 Multi=剔本项(保留其它OpenWith)
            return plan;
        }

        /// <summary>
        /// LastError is static and shared, and it is not reset here. ApplyPlan only ever sets it,
        /// so callers must clear it before a run, as Ensure() does.
        /// </summary>
        public static string LastError = ""; // 非空=本次未成功（异常信息）

        /// <summary>执行 registry 写计划；Multi=在 OpenWithProgids 子键里加/删本 ProgId 值而非覆写。
        /// 每项的异常写入 LastError，继续下一项。</summary>
        public static void ApplyPlan(List<PlanEntry> plan) {
            // The steps run in order, and a failing step does not stop later ones. Only the last
            // failure's message remains in LastError.
            if (plan == null) return;
            foreach (PlanEntry e in plan) {
                try {
                    if (e.DeleteTree) {
                        // throwOnMissing=false makes a repeated unregister a no-op instead of an
                        // error.
                        Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\" + e.Key, false);
                        continue;
                    }
                    if (e.Multi != null) {
                        // OpenWithProgids is a subkey: each value name is a ProgId, with empty data.
                        // Value names ignore case, so "telsatro.pdf" written by hand is also
                        // removed, and a repeated Ensure() rewrites the same value.
                        string sub = "Software\\Classes\\" + e.Key + "\\" + e.Name;
                        bool empty;
                        using (RegistryKey kk = Registry.CurrentUser.CreateSubKey(sub)) {
                            if (e.Multi.Length == 0) kk.DeleteValue(ProgId, false);
                            else kk.SetValue(ProgId, "", RegistryValueKind.String);
                            empty = kk.ValueCount == 0 && kk.SubKeyCount == 0;
                        }
                        // Deleting the emptied subkey leaves no empty OpenWithProgids behind.
                        if (empty) Registry.CurrentUser.DeleteSubKey(sub, false); // 无它项→删空子键
                        continue;
                    }
                    using (RegistryKey kk = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + e.Key)) { kk.SetValue(e.Name, e.Value); }
                } catch (Exception ex) {
                    LastError = ex.GetType().Name + ": " + ex.Message;
                }
            }
        }

        public static string ExePath() {
            // Location can be empty when the assembly is loaded from bytes. Callers treat "" as
            // unknown.
            try { return Assembly.GetExecutingAssembly().Location; } catch { return ""; }
        }
        public static string Command() {
            string e = ExePath();
            if (string.IsNullOrEmpty(e)) return "";
            // Both the path and %1 are quoted, so paths and PDFs with spaces arrive as single
            // arguments. Example: "C:\A B\x.exe" "%1".
            return "\"" + e + "\" \"%1\"";
        }

        /// <summary>启动时调用：把「打开方式」候选关联校正到本 exe 路径（幂等）。成功返回注册的命令；
        /// 禁用/exe 路径未知/写入出错/异常时返回空串并设 LastError，绝不假报关联成功。</summary>
        public static string Ensure() {
            try {
                LastError = "";
                if (Disabled()) { LastError = "disabled"; return ""; }
                string cmd = Command();
                if (string.IsNullOrEmpty(cmd)) { LastError = "exe path unknown"; return ""; }
                ApplyPlan(BuildPlan());
                // Any error recorded during ApplyPlan makes this return "", even if most writes
                // succeeded.
                return LastError.Length == 0 ? cmd : ""; // 写入出错→空（本次未成功注册）
            } catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; return ""; }
        }

        /// <summary>[卸载]把本 app 的用户级关联全部撤回：删 ProgId 整树（含 shell\open\command 与 DefaultIcon），
        /// 从 .pdf\OpenWithProgids 剔除本项；可重入；任何异常吞掉（不崩卸载）。</summary>
        public static void Unregister() {
            try { ApplyPlan(BuildUnregisterPlan()); } catch { }
        }

        /// <summary>[自检]注册表里的打开命令是否就是本 exe（含 %1），不弹 UI。</summary>
        public static bool IsRegistered() {
            try {
                using (RegistryKey kk = Registry.CurrentUser.OpenSubKey("Software\\Classes\\" + ProgId + "\\shell\\open\\command")) {
                    string v = kk == null ? null : kk.GetValue("") as string;
                    // A missing key yields null, which never equals a command, so the result is
                    // false. It is also false when the exe has moved since registration, because
                    // the stored path differs from the current one.
                    return string.Equals(v, Command(), StringComparison.OrdinalIgnoreCase);
                }
            } catch { return false; }
        }
    }
}
