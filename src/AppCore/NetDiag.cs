/*
 * Appends one JSON line per event to a daily file in a logs folder. A single lock keeps writers in
 * order, and every exception is swallowed. LogCall flattens a result dictionary into one event
 * string and hands it to Log, which escapes it and trims the file once it grows past a size limit.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TelsaTro.AppCore {
    /// <summary>纯本地网络/调用诊断日志：暴露"用户有没有点到""正在请求谁、状态、耗时、结果"，让"点了没反应/卡死"能定位。
    /// 只记到本机 logs 目录、有大小上限自裁，不上传、不检测容器、不读剪贴板。</summary>
    public static class NetDiag {
        static readonly object gate = new object();
        /// <summary>
        /// Falls back to a subfolder of the temp path when LicenseLink.UserDataDir throws.
        /// </summary>
        static string Dir { get { try { return Path.Combine(LicenseLink.UserDataDir, "logs"); } catch { return Path.Combine(Path.GetTempPath(), "talrolor-net"); } } }

        public static void Log(string what) {
            try {
                lock (gate) {
                    Directory.CreateDirectory(Dir);
                    string file = Path.Combine(Dir, "license-net-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    string line = "{\"ev\":\"" + Esc(what) + "\",\"ts\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"app\":\"telsatro\"}";
                    try {
                        var fi = new FileInfo(file);
                        // Past 2 MiB the file is rewritten from the first newline at or after its
                        // midpoint, so the kept half starts on a whole line. For example, a
                        // 3,000,000-char file keeps about its last 1,500,000 chars. If no such
                        // newline exists, the file is emptied.
                        if (fi.Exists && fi.Length > 2 * 1024 * 1024) {
                            var all = File.ReadAllText(file, System.Text.Encoding.UTF8);
                            int half = all.Length / 2; int nl = all.IndexOf('\n', half);
                            File.WriteAllText(file, nl > 0 ? all.Substring(nl + 1) : "", new System.Text.UTF8Encoding(false)); // 覆盖而非追加：丢弃前半
                        }
                    } catch { }
                    File.AppendAllText(file, line + "\n", new System.Text.UTF8Encoding(false));
                }
            } catch { }
        }

        /// <summary>记录一次许可 POST：方法/路径/耗时/HTTP 状态/是否网络类错误/错误原文（截断）。</summary>
        public static void LogCall(string path, string method, long ms, Dictionary<string, object> r) {
            try {
                // Each field is read only when its key exists, and a missing httpStatus shows as
                // "-". A value that Convert.ToBoolean cannot read throws, and the whole call logs
                // nothing.
                string http = r != null && r.ContainsKey("httpStatus") ? Convert.ToString(r["httpStatus"]) : "-";
                bool offline = r != null && r.ContainsKey("offline") && Convert.ToBoolean(r["offline"]);
                bool timeout = r != null && r.ContainsKey("timeout") && Convert.ToBoolean(r["timeout"]);
                string err = r != null && r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                string net = r != null && r.ContainsKey("netStatus") ? Convert.ToString(r["netStatus"]) : "";
                if (err.Length > 160) err = err.Substring(0, 160);
                Log("http " + (method ?? "POST") + " " + path + " ms=" + ms + " http=" + http + (offline ? " offline=1" : "") + (timeout ? " timeout=1" : "") + (net.Length > 0 ? " net=" + net : "") + (err.Length > 0 ? " err=" + err : ""));
            } catch { }
        }

        /// <summary>
        /// Backslashes are escaped before quotes so that the new quote escapes are not doubled. CR
        /// and LF become spaces so each event stays on one line.
        /// </summary>
        static string Esc(string s) { if (string.IsNullOrEmpty(s)) return ""; return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " "); }
    }
}
