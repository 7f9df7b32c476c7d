using System;
using System.Collections.Generic;

namespace TelsaTro.AppCore
{
    /// <summary>Network results and their user-facing text: only the transport's offline flag means 断网, never an HTTP answer.</summary>
    public static class NetMsg
    {
        public static bool IsOffline(Dictionary<string, object> r) { return Flag(r, "offline"); }
        public static bool IsTimeout(Dictionary<string, object> r) { return Flag(r, "timeout"); }

        /// <summary>"断网，" + the action that failed; "断网" alone when there is none.</summary>
        public static string ForAction(string action) { return string.IsNullOrEmpty(action) ? "断网" : "断网，" + action; }

        private static bool Flag(Dictionary<string, object> r, string k)
        {
            if (r == null || !r.ContainsKey(k) || r[k] == null) return false;
            object v = r[k];
            if (v is bool) return (bool)v;
            try { return Convert.ToDouble(v) != 0; } catch { return false; }
        }
    }
}
