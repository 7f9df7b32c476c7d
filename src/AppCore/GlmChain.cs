/*
 * Turns one page image and an optional selection rectangle into table rows by sending image
 * variants to a cloud recogniser, with several fallbacks. Run calls RunCore, then either aligns
 * the rows to a local engine's structure or passes them through a repair step. RunCore decodes the
 * page, crops and scales the selection, and checks three caches in order: the in-memory session
 * cache, the persistent cache and the content-fingerprint cache. Otherwise it tries tiled, banded,
 * whole-image and padded sends until some round returns rows. Every cloud request goes through
 * Extract, which tallies calls and tokens and records quota and offline state on the shared
 * GlmChainResult. The surviving rows are checked for hallucination, deduplicated, fitted to the
 * user's column lines and written back to all three caches.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using TelsaTro.AppCore;
using System.Threading;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TelsaTro.AppCore {
    public sealed class GlmChain {
        public readonly GllmClient Client;
        public Action<string> Log;
        public Func<string, Dictionary<string, object>, Dictionary<string, object>> Extractor;
        public Func<int, double[], double[], List<string[]>> EngineRowsProvider;
        public bool SkipCacheOnce;
        private int sessionCacheHits;
        /// <summary>
        /// Pipeline version text. The cache keys built in RunCore start with this same text, so
        /// anything stored under a different tag is never found again.
        /// </summary>
        public const string PipeVer = "v20261128e";

        // ---- 可调项（TALROLOR_GLM_* 环境变量 / 设置可覆盖）----
        public static double Qpt(double v) { try { return Math.Round(v / 10) * 10; } catch { return 0; } }
        /// <summary>
        /// Builds the base cache key. Qpt snaps each rectangle value to the nearest multiple of 10
        /// using Math.Round's default to-even rule, so small drags of the selection box still map
        /// to the same key. For example, fileKey "f", page 2 and rect [123, 47, 300, 205] give
        /// "f|2|120,50,300,200" plus the fixed suffix, because 20.5 rounds to 20. A null rectangle,
        /// or one with fewer than four values, yields zeros.
        /// </summary>
        public static string PKey(string fileKey, int page, double[] rectPt) {
            double x = 0, y = 0, w = 0, h = 0;
            if (rectPt != null && rectPt.Length >= 4) { x = Qpt(rectPt[0]); y = Qpt(rectPt[1]); w = Qpt(rectPt[2]); h = Qpt(rectPt[3]); }
            return fileKey + "|" + page + "|" + x + "," + y + "," + w + "," + h + "|T20261126";
        }
        // 列线感知：cache key 含线指纹——不同列线方案绝不共享结果
        public static string PKey(string fileKey, int page, double[] rectPt, double[] cutsPt) {
            // Appends the column-line fingerprint. NaN lines are dropped and the rest are rounded
            // and sorted, so [NaN, 150.6, 80.2] adds "|C80,151". With no lines the key equals the
            // base key, and two different line layouts on the same box never share a cached
            // result.
            string b = PKey(fileKey, page, rectPt);
            if (cutsPt == null || cutsPt.Length == 0) return b;
            var cs = cutsPt.Where(c => !double.IsNaN(c)).Select(c => (int)Math.Round(c)).OrderBy(c => c).ToArray();
            return b + "|C" + string.Join(",", cs);
        }
        public static int CapForRect(double[] rectPt) {
            // Size cap for the image sent in the first round. A missing rectangle, or one whose
            // width or height exceeds 600pt, gets 3200px; anything smaller gets 2400px. For
            // example, a 700x300 box gives 3200 and a 500x400 box gives 2400.
            if (rectPt == null || rectPt.Length < 4) return 3200;
            return Math.Max(rectPt[2], rectPt[3]) > 600 ? 3200 : 2400;
        }
        /// <summary>
        /// Both switches are read from the environment on every access, so changing them takes
        /// effect on the next run. DumpEnabled, by contrast, is decided once per process.
        /// </summary>
        public static bool CacheEnabled { get { return Environment.GetEnvironmentVariable("TALROLOR_GLM_CACHE") == "1"; } }
        public static bool RawMode { get { return Environment.GetEnvironmentVariable("TALROLOR_GLM_MODE") == "raw"; } }
        /// <summary>
        /// Lazily caches the dump decision. An unset environment switch falls back to checking for
        /// a flag file in the settings folder, and a failure while checking counts as off.
        /// </summary>
        static bool? dumpOn;
        public static bool DumpEnabled {
            get {
                if (dumpOn == null) {
                    bool on = Environment.GetEnvironmentVariable("TALROLOR_GLM_DUMP") == "1";
                    if (!on) { try { on = File.Exists(Path.Combine(ThemeState.SettingsDir(), "glm-dump.flag")); } catch { } }
                    dumpOn = on;
                }
                return dumpOn.Value;
            }
        }
        public static string DumpDirOf() {
            // An empty or missing override falls back to a folder under the temp path. A failure
            // to create the folder is ignored, so later writes can still fail, and DumpOne
            // swallows those failures.
            string d = Environment.GetEnvironmentVariable("TALROLOR_GLM_DUMP_DIR");
            if (string.IsNullOrEmpty(d)) d = Path.Combine(Path.GetTempPath(), "talrolor-glm-dump");
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }
        // 用户开关（Prefs 可覆盖）
        public Func<bool> NeedpadOn = () => UiPrefs.GlmNeedpad;
        /// <summary>
        /// Each toggle is a delegate that reads UiPrefs when called. A pref change therefore
        /// applies to the next run, and a host can replace any delegate to force a value.
        /// </summary>
        public Func<bool> PadOn     = () => UiPrefs.GlmPad;
        public Func<bool> PlainOn   = () => UiPrefs.GlmPlain;
        public Func<bool> TrimOn    = () => UiPrefs.GlmTrim;
        public Func<bool> Best2On   = () => UiPrefs.GlmBest2;
        public Func<bool> HiResOn   = () => UiPrefs.GlmHires;

        /// <summary>
        /// Guards sessionCache and reads of the hit counter. Keys use ordinal comparison, and the
        /// values RunCore stores are row lists.
        /// </summary>
        readonly object gate = new object();
        readonly Dictionary<string, object> sessionCache =
            new Dictionary<string, object>(StringComparer.Ordinal);

        public GlmChain(GllmClient client) { Client = client ?? new GllmClient(); }
        /// <summary>
        /// The counter is incremented with Interlocked in RunCore and read here under the lock.
        /// ClearSessionCache resets it together with the cache.
        /// </summary>
        public int SessionCacheHits { get { lock (gate) { return sessionCacheHits; } } }
        public void ClearSessionCache() { lock (gate) { sessionCache.Clear(); sessionCacheHits = 0; } }

        /// <summary>
        /// Copies Log once so a concurrent reassignment cannot null it between the check and the
        /// call. Exceptions thrown by the logger are swallowed so logging never breaks the
        /// pipeline.
        /// </summary>
        void Lg(string s) { Action<string> l = Log; if (l != null) { try { l(s); } catch { } } }

        /// <summary>
        /// Writes the decoded base64 bytes unchanged to
        /// "&lt;tag&gt;-p&lt;page&gt;-&lt;HHmmssfff&gt;.jpg". The tag prefixes (00, 01, 03…) order
        /// the files by pipeline stage, and the millisecond timestamp keeps repeated runs from
        /// overwriting each other.
        /// </summary>
        void DumpOne(string b64, int page, string tag) {
            if (!DumpEnabled || string.IsNullOrEmpty(b64)) return;
            try {
                string p = Path.Combine(DumpDirOf(), tag + "-p" + page + "-" + DateTime.Now.ToString("HHmmssfff") + ".jpg");
                File.WriteAllBytes(p, Convert.FromBase64String(b64));
                Lg("[dump] " + p);
            } catch { }
        }

        // trim: 压白边预处理——按像素行墨迹找出有字的内容带，裁掉上下大片白。
        // 只改送下的图，绝不捏造内容。
        // 返回裁切后的 BGRA；无内容/裁切后不足就返回 null（照常送原图）。
        internal static byte[] TrimPxPx(int w, int h, byte[] px, out int ow, out int oh) {
            // Ink is measured on a copy at most 400px wide, then the crop is mapped back with
            // factor s. For example, a 1200x1500 image gives s=3 and a 400x500 working copy. If
            // ink rows run from 100 to 300, the margin is max(2, round(7.5))=8, giving 92..308 and
            // keep=0.432. The crop then starts at row 276 with height 648 at full width. The ow
            // and oh outputs stay at the input size whenever null is returned.
            ow = w; oh = h;
            try {
                if (w <= 0 || h <= 0 || px == null) return null;
                int ew = Math.Min(400, w);
                double s = (double)w / ew;
                int eh = Math.Max(1, (int)Math.Round(h / s));
                byte[] e = (s > 1.0 || ew != w) ? GlmPix.ScalePx(w, h, px, ew, eh) : px;
                if (e == null) return null;
                double[] rf = GlmPix.RowInk(ew, eh, e, 200.0, 1);   // 行墨迹的 200 版统计
                int top = eh, bot = -1;
                // A row counts as content when more than 0.5% of it is ink, and only the first and
                // last such rows matter. Blank rows inside the content band are kept.
                for (int r = 0; r < eh; r++) if (rf[r] > 0.005) { if (r < top) top = r; if (r > bot) bot = r; }
                if (bot < 0) return null;
                int margin = Math.Max(2, (int)Math.Round(eh * 0.015));
                int t0 = Math.Max(0, top - margin), b0 = Math.Min(eh, bot + margin);
                double keep = (double)(b0 - t0) / eh;
                // Returns null when the band covers 98% or more of the height, since there is
                // little to trim. It also returns null below 15%, so a few specks cannot shrink
                // the image to almost nothing.
                if (keep >= 0.98 || keep < 0.15) return null;   // 没啥白边可裁 / 会把内容裁没
                // 坐标换回原图（比例 s），保持与原图同宽（只纵向裁）
                int ot = (int)Math.Round(t0 * s), oh2 = (int)Math.Round((b0 - t0) * s);
                if (oh2 <= 8) return null;
                // Rounding in the mapped coordinates can push ot+oh2 past the source height, so
                // the height is clamped to what remains below ot.
                oh2 = Math.Min(oh2, h - ot);
                if (oh2 <= 0) return null;
                oh = oh2;
                return GlmPix.CropPx(w, h, px, 0, ot, w, oh2);
            } catch { return null; }
        }

        // 送图体积：可选加白边，超过 maxPx 才等比缩小，框已经够小就原样送
        static byte[] CapPx(int w, int h, byte[] px, int maxPx, bool forcePad, bool padOn,
                            out int ow, out int oh) {
            // A forced pad adds the same margin on all four sides, while the pad toggle alone adds
            // it only as the first of PadPx's four amounts. The pad is max(10, 1.6% of width), so
            // 1000px gives 16. Only after padding is the result scaled down, and only if either
            // side exceeds maxPx. For example, 4000x1000 with maxPx 3200 gives sc=0.8 and
            // 3200x800. Any exception, or a failed scale, returns null.
            ow = w; oh = h;
            try {
                byte[] cur = px; int cw = w, ch = h;
                if (forcePad || padOn) {
                    int pad = Math.Max(10, (int)Math.Round(cw * 0.016));
                    if (forcePad) cur = GlmPix.PadPx(cw, ch, cur, pad, pad, pad, pad, out cw, out ch);
                    else          cur = GlmPix.PadPx(cw, ch, cur, pad, 0, 0, 0, out cw, out ch);
                }
                if (cw > maxPx || ch > maxPx) {
                    double sc = (double)maxPx / Math.Max(cw, ch);
                    int ww = Math.Max(1, (int)Math.Round(cw * sc));
                    int hh = Math.Max(1, (int)Math.Round(ch * sc));
                    cur = GlmPix.ScalePx(cw, ch, cur, ww, hh);
                    if (cur == null) return null;
                    cw = ww; ch = hh;
                }
                ow = cw; oh = ch; return cur;
            } catch { return null; }
        }

        // 淡图预处理：送图前增强
        // 几何：缩放顶到 ≥3200px（自身已够大则按容量封顶）+ 白边 + 对比度拉伸（>250 抹白）。
        static byte[] EnhancePx(int w, int h, byte[] px, int maxPx, out int ow, out int oh) {
            // Used for faint images. The target is at least 3200 even when maxPx is smaller, so an
            // 800x200 box with maxPx 2400 is scaled by 4 to 3200x800. Only when the long side
            // already reaches the target is the image instead capped to maxPx. A failed upscale
            // silently keeps the original size, but a failed downscale returns null.
            ow = w; oh = h;
            try {
                byte[] cur = px; int cw = w, ch = h;
                int target = Math.Max(maxPx, 3200);
                if (Math.Max(w, h) < target) {
                    double sc = (double)target / Math.Max(w, h);   // 窄框放大（两个方向一起）
                    int ww = Math.Max(1, (int)Math.Round(w * sc));
                    int hh = Math.Max(1, (int)Math.Round(h * sc));
                    byte[] s2 = GlmPix.ScalePx(w, h, px, ww, hh);
                    if (s2 != null) { cur = s2; cw = ww; ch = hh; }
                } else if (w > maxPx || h > maxPx) {
                    double sc = (double)maxPx / Math.Max(w, h);    // 极宽极高的框仍按容量封顶
                    cw = Math.Max(1, (int)Math.Round(w * sc));
                    ch = Math.Max(1, (int)Math.Round(h * sc));
                    cur = GlmPix.ScalePx(w, h, px, cw, ch);
                    if (cur == null) return null;
                }
                int pad = Math.Max(10, (int)Math.Round(cw * 0.016));
                byte[] padded = GlmPix.PadPx(cw, ch, cur, pad, 0, 0, 0, out int pw, out int ph);
                // The contrast stretch runs after padding, so the added margin goes through it as
                // well.
                GlmPix.Stretch(padded, 250);
                ow = pw; oh = ph; return padded;
            } catch { return null; }
        }
        // 首轮智能送图：墨迹稀疏（<2%）或强制时走增强变体，否则按容量送
        static byte[] SmartPx(int w, int h, byte[] px, int maxPx, bool forceEnh, bool padOn,
                              Action<string> log, out int ow, out int oh) {
            // Ink below 2% of the image, measured by FaintRatio, or a caller-forced flag selects
            // EnhancePx. If that yields null, the plain capped send is used instead, which also
            // overwrites the size outputs.
            ow = w; oh = h;
            try {
                double ink = GlmPix.FaintRatio(w, h, px);
                if (ink < 0.02 && log != null) { try { log("ink=" + (ink * 100).ToString("F2") + "%"); } catch { } }
                if (ink < 0.02 || forceEnh) {
                    if (log != null) { try { log("淡图预处理 → 增强后送"); } catch { } }
                    byte[] enh = EnhancePx(w, h, px, maxPx, out ow, out oh);
                    if (enh != null) return enh;
                }
                return CapPx(w, h, px, maxPx, false, padOn, out ow, out oh);
            } catch { return null; }
        }

        // 内容带放大：裁出有墨迹的内容带，放大到 target 后拉伸对比度、加白边；几何不变、不捏造文字
        static byte[] BandPx2(int w, int h, byte[] px, int target, out int ow, out int oh) {
            // Keeps rows whose ink exceeds 0.1% at threshold 245 and requires a band of at least 6
            // rows. It adds a margin of max(4, 10% of span) and scales the crop so its long side
            // reaches target, but never shrinks it. For example, w=1000 with ink on rows 200..400
            // gives a margin of 20 and nh=241. Then sc=3.2, so the image is scaled to 3200x771
            // before the stretch and the pad.
            ow = w; oh = h;
            try {
                double[] rf = GlmPix.RowInk(w, h, px, 245.0, 2);
                int top = -1, bot = -1;
                for (int r = 0; r < h; r++) if (rf[r] > 0.001) { if (top < 0) top = r; bot = r; }
                if (top < 0 || bot - top < 6) return null;
                int span = bot - top;
                int margin = Math.Max(4, (int)Math.Round(span * 0.1));
                top = Math.Max(0, top - margin); bot = Math.Min(h - 1, bot + margin);
                int nh = bot - top + 1;
                byte[] sub = GlmPix.CropPx(w, h, px, 0, top, w, nh);
                double sc = Math.Max(1.0, (double)target / Math.Max(1, Math.Max(w, nh)));
                int nw = Math.Max(2, (int)Math.Round(w * sc));
                int nh2 = Math.Max(2, (int)Math.Round(nh * sc));
                byte[] big = GlmPix.ScalePx(w, nh, sub, nw, nh2);
                if (big == null) return null;
                GlmPix.Stretch(big, 245);
                int pad = Math.Max(10, (int)Math.Round(nw * 0.016));
                return GlmPix.PadPx(nw, nh2, big, pad, 0, 0, 0, out ow, out oh);
            } catch { return null; }
        }

        // 瘦长条带专用放大：内容带高度不足 60% 时裁出内容带，
        // 把较大的方向顶到 1600px 再加白边（不改坐标、不捏造）
        static byte[] BandPx(int w, int h, byte[] px, out int ow, out int oh) {
            // Differs from BandPx2: the band must span at most 60% of the height, its margin is
            // 8%, and the long side is pushed to a fixed 1600px. The method gives up when the
            // scale factor would be under 1.05, that is when the crop's long side is already about
            // 1524px or more, since such a small enlargement adds little.
            ow = w; oh = h;
            try {
                double[] rf = GlmPix.RowInk(w, h, px, 245.0, 2);
                int top = -1, bot = -1;
                for (int r = 0; r < h; r++) if (rf[r] > 0.001) { if (top < 0) top = r; bot = r; }
                if (top < 0 || bot - top < 8) return null;
                if (bot - top > h * 0.6) return null;     // 高度占满度≥60% 不算「瘦长条」
                int span = bot - top;
                int margin = Math.Max(4, (int)Math.Round(span * 0.08));
                top = Math.Max(0, top - margin); bot = Math.Min(h - 1, bot + margin);
                int nh = bot - top + 1;
                byte[] sub = GlmPix.CropPx(w, h, px, 0, top, w, nh);
                double sc = 1600.0 / Math.Max(w, nh);
                if (sc < 1.05) return null;
                int nw = Math.Max(2, (int)Math.Round(w * sc));
                int nh2 = Math.Max(2, (int)Math.Round(nh * sc));
                byte[] big = GlmPix.ScalePx(w, nh, sub, nw, nh2);
                if (big == null) return null;
                GlmPix.Stretch(big, 238);
                int pad = Math.Max(10, (int)Math.Round(nw * 0.016));
                byte[] padded = GlmPix.PadPx(nw, nh2, big, pad, 0, 0, 0, out ow, out oh);
                return padded;
            } catch { return null; }
        }

        // ExtractPx/Extract: 走云端识别，累计调用次数与 tokens，并把失败状态写回 GlmChainResult。
        Dictionary<string, object> ExtractPx(int w, int h, byte[] px, double[] rectAbs,
            ref int calls, ref int tokens, GlmChainResult res, int colHint = 0) {
            // Encodes at quality 90. An encoding failure is reported in the same offline-style
            // dictionary shape that Extract produces, so callers need only one result format.
            string b64 = GlmPix.Encode(w, h, px, 90);
            if (b64 == null) return new Dictionary<string, object> { { "ok", false }, { "offline", true }, { "text", "断网" }, { "error", "送图编码失败" } };
            return Extract(b64, rectAbs, ref calls, ref tokens, res, colHint);
        }
        /// <summary>
        /// Every cloud request in RunCore goes through here. When res already carries the quota
        /// flag, the method returns at once without incrementing calls. The quota flag set on res
        /// is sticky, so every later call in the same run is skipped. Calls that did go out are
        /// always counted, even if they throw.
        /// </summary>
        Dictionary<string, object> Extract(string b64, double[] rectAbs,
                ref int calls, ref int tokens, GlmChainResult res, int colHint = 0) {
            // 云端额度用完→不要再空打 API
            if (res != null && res.Quota) return new Dictionary<string, object> { { "ok", false }, { "offline", false }, { "text", "今日识别次数已用完，请明天再试" }, { "error", "今日识别次数已用完，请明天再试" }, { "quota", true } };
            // Counted before the request so that failed or thrown attempts still appear in the
            // call total reported on the result.
            calls++;
            Dictionary<string, object> d;
            try {
                // Client.Log 自动挂上
                try { if (Client != null && Client.Log == null) Client.Log = Log; } catch { }
                // Extractor 与 Client.RecognizeImage 都接收 (b64, hints)；rect 与 colHint 作为 hints 的键
                var hints = (rectAbs != null || colHint > 0) ? new Dictionary<string, object>() : null;
                if (hints != null) { if (rectAbs != null) hints["rect"] = rectAbs; if (colHint > 0) hints["colHint"] = colHint; }
                d = Extractor != null ? Extractor(b64, hints) : Client.RecognizeImage(b64, hints);
            } catch (Exception ex) { d = new Dictionary<string, object> { { "ok", false }, { "offline", true }, { "text", "断网" }, { "error", ex.Message } }; }
            if (d == null) d = new Dictionary<string, object> { { "ok", false }, { "offline", true }, { "text", "断网" }, { "error", "提取无应答" } };
            // A quota marker in the response turns on res.Quota, which short-circuits all further
            // Extract calls. It writes the quota message only if no earlier error was recorded.
            if (res != null && d.ContainsKey("quota") && Convert.ToBoolean(d["quota"])) { res.Quota = true; if (string.IsNullOrEmpty(res.Error)) res.Error = "今日识别次数已用完，请明天再试"; }
            if (d.ContainsKey("tokens")) { try { tokens += Convert.ToInt32(d["tokens"]); } catch { } }
            // Only the first failure's message is kept in res.Error. Offline failures also set
            // res.Offline, while other failures prefer the error text over the display text.
            bool ok = d.ContainsKey("ok") && Convert.ToBoolean(d["ok"]);
            if (!ok) {
                bool off = d.ContainsKey("offline") && Convert.ToBoolean(d["offline"]);
                string txt = d.ContainsKey("text") ? Convert.ToString(d["text"]) : "";
                string err = d.ContainsKey("error") ? Convert.ToString(d["error"]) : "";
                if (off) { res.Offline = true; if (res.Error.Length == 0) res.Error = "断网"; }
                else if (res.Error.Length == 0) res.Error = "智能提取失败：" + (string.IsNullOrEmpty(err) ? txt : err);
            }
            return d;
        }

        /// <summary>
        /// Flags a cell that ends with a bare standard prefix such as "依据 GB/T", compared
        /// case-insensitively. That suggests the number after the prefix was cut off, so RunCore
        /// retries the send.
        /// </summary>
        static bool LooksTruncatedCell(string c) {
            if (string.IsNullOrEmpty(c)) return false;
            string t = c.Trim(); string[] tp = TruncPrefixes;
            foreach (string p in tp) if (t.EndsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Weights the row count first, then the widest row, then total characters. For example, 10
        /// rows, 4 columns and 250 characters score 10650. A null list scores 0, so any non-empty
        /// retry beats an empty first round.
        /// </summary>
        static int Best2Score(List<string[]> rows) {
            if (rows == null) return 0;
            int m = 0, ch = 0;
            foreach (string[] r in rows) { if (r == null) continue; if (r.Length > m) m = r.Length; foreach (string c in r) if (c != null) ch += c.Length; }
            return rows.Count * 1000 + m * 100 + ch;
        }
        /// <summary>
        /// Accepts "rows" either as string arrays or as any non-string sequence of cells,
        /// converting each cell with Convert.ToString and turning null into "". A bare string is
        /// rejected even though it is enumerable. If parsing throws partway, the rows collected so
        /// far are kept. Rows whose cells are all empty are removed.
        /// </summary>
        static List<string[]> RowsAny(Dictionary<string, object> res) {
            var o = new List<string[]>();
            try {
                if (res == null || !res.ContainsKey("rows")) return o;
                var raw = res["rows"] as IEnumerable;
                if (raw == null || res["rows"] is string) return o;
                foreach (var t in raw) {
                    var arr = t as string[];
                    if (arr != null) { o.Add(arr); continue; }
                    var ie = t as IEnumerable;
                    if (ie == null || t is string) continue;
                    var l = new List<string>();
                    foreach (var c in ie) l.Add(Convert.ToString(c ?? ""));
                    o.Add(l.ToArray());
                }
            } catch { }
            return o.Where(r => r != null && r.Any(c => !string.IsNullOrEmpty(c))).ToList();
        }

        /// <summary>
        /// Converts (x, y, w, h) into corner form (x0, y0, x1, y1). For example, [10, 20, 100, 50]
        /// becomes [10, 20, 110, 70]. A short or null array yields null, and Extract then sends no
        /// rect hint.
        /// </summary>
        internal static double[] RectAbs(double[] rectPt) {
            if (rectPt == null || rectPt.Length < 4) return null;
            return new double[] { rectPt[0], rectPt[1], rectPt[0] + rectPt[2], rectPt[1] + rectPt[3] };
        }

        // 引擎结构对齐包装：基础管道 RunCore，之后
        // 1) 云端成功且需要引擎时 → 本机引擎跑同框，按引擎结构合并行列
        // 2) 否则走结构修复层
        public static bool EngineAvailable = false;
        /// <summary>
        /// Engine alignment runs only for successful non-empty results, and only when merging is
        /// enabled, an engine exists and a provider is set. If NeedsEngine says the rows do not
        /// need it, or a merge succeeds, the method returns at once and the repair layer is
        /// skipped. Failures in either stage are swallowed and leave res as RunCore produced it.
        /// </summary>
        public GlmChainResult Run(string fileKey, long fileSize, int pageCount,
                                  int page, double[] rectPt, string pageDataUrl,
                                  double renderScale, double[] cutsPt = null, bool batch = false) {
            var res = RunCore(fileKey, fileSize, pageCount, page, rectPt, pageDataUrl,
                              renderScale, cutsPt, batch);
            // ---- 本机引擎结构对齐 ----
            try {
                if (res != null && res.Ok && res.Rows != null && res.Rows.Count > 0 &&
                    OcrStructMerge.Enabled && EngineAvailable && EngineRowsProvider != null) {
                    if (!OcrStructMerge.NeedsEngine(res.Rows)) return res;
                    var g = EngineRowsProvider(page, rectPt, cutsPt);
                    if (g != null && g.Count > 0) {
                        OcrStructMerge.Stats ms;
                        var merged = OcrStructMerge.Merge(g, res.Rows, out ms);
                        if (merged != null && merged.Count > 0) {
                            res.Rows = merged;
                            // Notes are joined with "；", so a cached or fresh note is kept in
                            // front of the merge statistics.
                            res.Note = (res.Note == null ? "" : res.Note + "；") + "引擎结构对齐 " + ms;
                            try { PerfTiming.Mark("glm-merge p" + page + " " + ms); } catch { }
                            return res;
                        }
                    }
                }
            } catch { }
            // ---- 结构修复层 ----
            try {
                if (res != null && res.Ok && res.Rows != null && res.Rows.Count > 0) {
                    OcrRepair.Stats rs;
                    // The repaired rows replace the originals only when the statistics report a
                    // change.
                    var repaired = OcrRepair.Apply(res.Rows, out rs);
                    if (rs != null && rs.Any) {
                        res.Rows = repaired;
                        res.Note = (res.Note == null ? "" : res.Note + "；") + "结构修复 " + rs;
                        try { PerfTiming.Mark("glm-repair p" + page + " " + rs); } catch { }
                    }
                }
            } catch { }
            return res;
        }
        /// <summary>
        /// Builds one result per call and threads httpCalls and tokens through every Extract by
        /// reference. The order is: decode, crop and scale, cache layers, trim and pre-gate, then
        /// cloud rounds. Each later round runs only while rows is still null, except the
        /// column-count recheck. Early returns leave Ok false, and RunCore records the reason in
        /// Error or Note.
        /// </summary>
        GlmChainResult RunCore(string fileKey, long fileSize, int pageCount, int page, double[] rectPt, string pageDataUrl, double renderScale, double[] cutsPt = null, bool batch = false) {
            GlmChainResult res = new GlmChainResult { Page = page };
            int httpCalls = 0, tokens = 0;
            bool merged = false;
            var sw = Stopwatch.StartNew(); long tDec = 0, tPre = 0, tCloud = 0;
            int userCutsN = 0;
            if (cutsPt != null && cutsPt.Length > 0) {
                // Only finite lines count. expectCols is the line count plus one, so 2 valid lines
                // expect 3 columns, while no lines leave expectCols at 0 and disable every column
                // rule below.
                var clean = cutsPt.Where(c => !double.IsNaN(c) && !double.IsInfinity(c)).OrderBy(c => c).ToArray();
                userCutsN = clean.Length; // 用户线数(去NaN后)，驱动 expectCols
            }
            // expectCols：≥1 条用户线 → 期望列数 = 线数+1
            int expectCols = userCutsN >= 1 ? userCutsN + 1 : 0;
            res.UserCuts = userCutsN;
            double roiW = (rectPt != null && rectPt.Length >= 4 && rectPt[2] > 0) ? rectPt[2] : 0;
            string b64 = pageDataUrl;
            // Strips a data-URL header up to the first comma. Without a rectangle, this page
            // base64 is what gets sent.
            int comma = string.IsNullOrEmpty(b64) ? -1 : b64.IndexOf(',');
            if (comma >= 0) b64 = b64.Substring(comma + 1);
            if (!GlmPix.Decode(b64, out int pw, out int ph, out byte[] px)) { res.Error = "页面渲染数据无法解码"; return res; }
            tDec = sw.ElapsedMilliseconds;
            byte[] pageMini = px;
            int pw2 = pw, ph2 = ph;
            // Page ink is measured on a copy whose long side is at most 400px. For example,
            // 1600x2000 gives rk=5 and a 320x400 thumbnail. PageInk later drives the hallucination
            // check.
            if (pw > 400 || ph > 400) {
                double rk = Math.Max(pw / 400.0, ph / 400.0);
                pageMini = GlmPix.ScalePx(pw, ph, px, Math.Max(2, (int)(pw / rk)), Math.Max(2, (int)(ph / rk)));
                pw2 = Math.Max(2, (int)(pw / rk)); ph2 = Math.Max(2, (int)(ph / rk));
            }
            double pageInk = GlmPix.FaintRatio(pw2, ph2, pageMini);
            res.PageInk = pageInk;
            DumpOne(b64, page, "00-page");
            // 裁框矩形调试叠加（只在 dump 开启时落盘，零行为影响）
            // rectPt = 框选矩形（pt）；renderScale = pt→页物理像素
            if (DumpEnabled && rectPt != null && rectPt.Length >= 4 && renderScale > 0) {
                try {
                    // The overlay draws on a clone, so px itself is untouched. setRed assumes four
                    // bytes per pixel, row-major, and writes 0,0,255,255. Out-of-page pixels are
                    // skipped, so boxes that cross the page edge draw only their visible part.
                    int rx0 = (int)Math.Round(rectPt[0] * renderScale), ry0 = (int)Math.Round(rectPt[1] * renderScale);
                    int rrw = (int)Math.Round(rectPt[2] * renderScale), rrh = (int)Math.Round(rectPt[3] * renderScale);
                    var boxed = (byte[])px.Clone();
                    Action<int, int> setRed = (rx, ry) => { if (rx < 0 || ry < 0 || rx >= pw || ry >= ph) return; int off = (ry * pw + rx) * 4; boxed[off] = 0; boxed[off + 1] = 0; boxed[off + 2] = 255; boxed[off + 3] = 255; };
                    for (int bt = 0; bt < 4; bt++) { // 4px 红框
                        for (int i = rx0; i <= rx0 + rrw; i++) { setRed(i, ry0 + bt); setRed(i, ry0 + rrh - bt); }
                        for (int j = ry0; j <= ry0 + rrh; j++) { setRed(rx0 + bt, j); setRed(rx0 + rrw - bt, j); }
                    }
                    string bb64 = GlmPix.Encode(pw, ph, boxed, 80);
                    DumpOne(bb64, page, "00-cropbox");
                } catch { }
            }
            int rw = pw, rh = ph;
            if (rectPt != null && rectPt.Length >= 4 && rectPt[2] > 0 && rectPt[3] > 0) {
                // The point rectangle is scaled to page pixels and clipped to the page. For
                // example, rx=-20 with rw=500 becomes rx=0 and rw=480. A box entirely outside the
                // page ends the run with an error.
                int rx = (int)Math.Round(rectPt[0] * renderScale), ry = (int)Math.Round(rectPt[1] * renderScale);
                rw = (int)Math.Round(rectPt[2] * renderScale); rh = (int)Math.Round(rectPt[3] * renderScale);
                if (rx < 0) { rw += rx; rx = 0; } // 裁切必须落在页内
                if (ry < 0) { rh += ry; ry = 0; }
                rw = Math.Min(rw, pw - rx); rh = Math.Min(rh, ph - ry);
                if (rw <= 0 || rh <= 0) { res.Error = "框选区域不在页面内"; return res; }
                px = GlmPix.CropPx(pw, ph, px, rx, ry, rw, rh);            // 只截选中区
                // 框选区本身很小（长边 <2400）时放大后再送；坐标不变
                try {
                    int bigDim = Math.Max(rw, rh);
                    // Regions whose long side is under 2400px are enlarged so that side becomes
                    // 2400. For example, 600x300 becomes 2400x1200. The scaled buffer is adopted
                    // only if its length matches 4 bytes per pixel, otherwise the original is
                    // kept.
                    if (bigDim > 0 && bigDim < 2400) {
                        double k = Math.Min(2400.0 / bigDim, 3600.0 / bigDim);
                        if (k > 1.0) {
                            int nw = (int)Math.Round(rw * k), nh = (int)Math.Round(rh * k);
                            if (nw > 0 && nh > 0) {
                                byte[] scaled = GlmPix.ScalePx(rw, rh, px, nw, nh);
                                if (scaled != null && scaled.Length == nw * nh * 4) { px = scaled; rw = nw; rh = nh; }
                            }
                        }
                    }
                } catch { }
                b64 = GlmPix.Encode(rw, rh, px, 92);
                if (b64 == null) { res.Error = "框选区编码失败"; return res; }
            }
            DumpOne(b64, page, "00-region");
            if (userCutsN >= 1)
                Lg("用户列线 " + userCutsN + " 条 → 期望 " + expectCols + " 列（区域 " + rw + "px，列线px=" + (roiW > 0 ? string.Join(",", cutsPt.Where(c => !double.IsNaN(c)).OrderBy(c => c).Select(c => (int)Math.Round(c * rw / roiW)).ToArray()) : "-") + "）");
            // 淡图判定用缩略图：长边 400px 上限
            byte[] san = px; int sw2 = rw, sh2 = rh;
            // Same 400px thumbnail rule as the page. A region with under 2% ink makes needFaint
            // true, which routes the whole-image sends through EnhancePx.
            if (rw > 400 || rh > 400) {
                double rk = Math.Max(rw / 400.0, rh / 400.0);
                san = GlmPix.ScalePx(rw, rh, px, Math.Max(2, (int)(rw / rk)), Math.Max(2, (int)(rh / rk)));
                sw2 = Math.Max(2, (int)(rw / rk)); sh2 = Math.Max(2, (int)(rh / rk));
            }
            bool needFaint = GlmPix.FaintRatio(sw2, sh2, san) < 0.02;   // 淡图预处理
            string ck0 = "v20261128e|" + PKey(fileKey, page, rectPt, cutsPt);   // 缓存键含管道版本与列线指纹
            object cr = null;
            // SkipCacheOnce bypasses all three cache layers for one run and is cleared once they
            // have been passed. A hit counts even if the entry is then rejected.
            if (CacheEnabled && !SkipCacheOnce) lock (gate) cr = sessionCache.ContainsKey(ck0) ? sessionCache[ck0] : null;
            if (cr != null) {
                var rows0 = cr as List<string[]>;
                Interlocked.Increment(ref sessionCacheHits);
                // A null entry or rows judged hallucinated against the page ink counts as
                // negative. Without a local engine there is no fallback, so the method sets
                // SkipCacheOnce to skip the persistent and fingerprint layers too and goes to the
                // cloud.
                if ((rows0 == null || GlmPix.Hallucinated(pageInk, rows0)) && !EngineAvailable) {
                    Lg("负缓存命中但本机引擎不可用 → 跳过缓存直接上云");
                    SkipCacheOnce = true; cr = null; // 落到下面走真实上云
                } else if (rows0 == null || GlmPix.Hallucinated(pageInk, rows0)) {
                    res.Cached = true;
                    res.Note = rows0 == null ? "会话负缓存 → 引擎兜底" : "会话缓存判幻觉 → 引擎兜底";
                    return res;
                } else {
                    res.Rows = rows0; res.Cached = true; res.Ok = true;
                    res.Note = "会话缓存命中（0 成本）"; SetColsMeta(res, rows0, expectCols); return res;
                }
            }
            // Pcache fall-back: cross-session hit (0 cost, survives restart); its verdict goes back
            // into the in-memory session cache too, so the rest of this run hits it.
            if (CacheEnabled && !SkipCacheOnce) {
                // The persistent cache follows the same negative-hit rule. A good hit is copied
                // into the session cache so later lookups in this session stop at the first layer.
                List<string[]> pr; bool pcNeg;
                if (GlmPcache.TryGet(ck0, out pr, out pcNeg)) {
                    bool pcBad = pcNeg || GlmPix.Hallucinated(pageInk, pr);
                    if (pcBad && !EngineAvailable) {
                        Lg("pcache-neg 命中但本机引擎不可用 → 跳过缓存直接上云");
                        SkipCacheOnce = true; // 落到下面走真实上云
                    } else {
                        if (pcBad) { res.Cached = true; res.Note = pcNeg ? "pcache-neg → 引擎兜底" : "pcache 判幻觉 → 引擎兜底"; return res; }
                        lock (gate) sessionCache[ck0] = pr;
                        res.Rows = pr; res.Cached = true; res.Ok = true;
                        res.Note = "pcache 命中（0 成本，跨重启）"; SetColsMeta(res, pr, expectCols); return res;
                    }
                }
            }
            // 内容指纹：框大框小只要罩住同一组内容就映射到同一个键；键带文件大小、页数、页码与列线指纹
            string fp = GlmPix.ContentFp(rw, rh, px);
            // The fingerprint key ties content to this file's size, page count and page, plus the
            // line count and rounded positions. When ContentFp returns empty, the key is empty and
            // this layer is neither read nor written.
            string cutsFp = userCutsN >= 1 ? "|C" + userCutsN.ToString() + ":" + string.Join(",", cutsPt.Where(ct => !double.IsNaN(ct)).OrderBy(ct => ct).Select(ct => ((int)Math.Round(ct)).ToString()).ToArray()) : "";
            string ckFp0 = fp.Length > 0 ? "v20261128e|" + fileSize + "|" + pageCount + "|" + page + "|" + fp + cutsFp : "";
            if (CacheEnabled && !SkipCacheOnce && ckFp0.Length > 0) {
                var cached = GlmCfp.Get(ckFp0);
                if (cached != null) {
                    if (GlmPix.Hallucinated(pageInk, cached)) {
                        res.Cached = true; res.Note = "内容指纹命中但判幻觉 → 引擎兜底";
                        return res;
                    }
                    // The fingerprint may have been stored under a different box, so the rows are
                    // realigned to the current line count before use.
                    if (userCutsN >= 1 && expectCols > 0) cached = GlmPix.AlignToCuts(cached, userCutsN);
                    lock (gate) sessionCache[ck0] = cached;
                    res.Rows = cached; res.Cached = true; res.Ok = true;
                    res.Note = "内容指纹命中（0 成本，框大框小同一张表）"; SetColsMeta(res, cached, expectCols); return res;
                }
            }
            // Clearing here makes the skip apply to a single run only.
            SkipCacheOnce = false;

            string sendB64 = b64;
            int tw = rw, th = rh; byte[] trimPx = px;
            // Trimming replaces the working pixels (trimPx, tw, th) that every later send variant
            // is built from, while px stays as the untrimmed region.
            if (TrimOn()) {
                byte[] trimmed = TrimPxPx(rw, rh, px, out int tw2, out int th2);
                if (trimmed != null) {
                    tw = tw2; th = th2; trimPx = trimmed;
                    sendB64 = GlmPix.Encode(tw, th, trimPx, 90) ?? b64;
                    Lg("trim 自动裁白（只送内容带）"); DumpOne(sendB64, page, "01-trim");
                }
            }
            // 列线绘制叠图：把用户框选的列线画进送图像素（裁白后/加边前）
            if (UiPrefs.GlmCutsDraw && cutsPt != null && cutsPt.Length > 0
                && rectPt != null && rectPt.Length >= 4 && rectPt[2] > 0) {
                // Drawing happens after trimming and before any padding. Cut positions are given
                // in rectangle points, with the rectangle width passed for scaling.
                try {
                    GlmPix.DrawCuts(trimPx, tw, th, cutsPt, rectPt[2]);
                    Lg("列线画进送图 " + cutsPt.Length + " 条（裁白后/加边前，严格按框选位置）");
                } catch { }
            }

            int cap = CapForRect(rectPt);
            // 高清档：首轮送图封顶 min(cap, 3200)
            int capHD = (HiResOn() && !UiPrefs.GlmHiFirst) ? Math.Min(cap, 3200) : cap;
            // Corner-form rectangle used as the rect hint for whole-image rounds. Tile and band
            // rounds pass null instead.
            double[] absR = RectAbs(rectPt);
            // Pre-gate: no text line band in the image -> don't spend a cloud call.
            if (!RawMode && UiPrefs.GlmPreGate && !GlmPix.GlmSelfTestNoGate) {
                // When no text band is found, the method returns before any cloud call with Ok
                // false and Error cleared, so only the note explains the outcome.
                double preInk = GlmPix.FaintRatio(tw, th, trimPx);
                int bands = GlmPix.CountTextBands(tw, th, trimPx);
                if (bands == 0) {
                    res.Error = ""; res.Note = res.Note + "预判闸：区域内没有任何文字行带(墨迹 " + (preInk * 100).ToString("F2") + "%)→未上云；";
                    Lg("预判闸拦截（无文字行带，墨迹 " + (preInk * 100).ToString("F2") + "%）→ 不上云，落本机引擎");
                    return res;
                }
            }
            List<string[]> rows = null;
            // 切块识别：≥2 块才进，基础模式（GlmPlain）下永远只发整图
            if (!PlainOn()) {
                // Each tile is already base64 and is sent without a rect hint. Tiles that return
                // no rows are dropped, and one productive tile is enough to merge and skip the
                // later rounds.
                var tiles = GlmPix.Blocks(tw, th, trimPx);
                if (tiles.Count > 1) {
                    var perTile = new List<List<string[]>>();
                    foreach (var tb in tiles) {
                        DumpOne(tb, page, "02-block");
                        var tr = Extract(tb, null, ref httpCalls, ref tokens, res);
                        var tRows = RowsAny(tr);
                        if (tRows.Count > 0) perTile.Add(tRows);
                    }
                    if (perTile.Count > 0) { rows = GlmPix.MergeBlockRows(perTile); merged = true; Lg("切块识别 blocks=" + tiles.Count + " rows=" + rows.Count); }
                }
            }
            // 长表切段：切块没接住时按文字行带切段各走一次云端再拼
            if (rows == null && !PlainOn()) {
                // Banding runs only when tiling produced nothing. Unlike tiling, it needs at least
                // two productive bands before merging, so a single band's rows are discarded and
                // the whole-image round runs.
                var bands1 = GlmPix.TallBands(tw, th, trimPx);
                if (bands1 != null && bands1.Count > 1) {
                    var perBand = new List<List<string[]>>();
                    foreach (string b1 in bands1) {
                        var rb1 = Extract(GlmPix.Smart(b1, cap, false, PadOn() && !RawMode, Lg), null, ref httpCalls, ref tokens, res);
                        var r1 = RowsAny(rb1);
                        if (r1.Count > 0) perBand.Add(r1);
                    }
                    if (perBand.Count > 1) { rows = GlmPix.MergeBlockRows(perBand); merged = true; Lg("长表切段 rows=" + rows.Count); }
                }
            }
            string sendB64b = null;
            if (rows == null) {
                // 首轮智能送图：淡图走增强变体
                int sendW, sendH; byte[] sendPx = SmartPx(tw, th, trimPx, capHD, needFaint, PadOn() && !RawMode, Lg, out sendW, out sendH);
                // The first whole-image send, capped at capHD, routed through EnhancePx when
                // needFaint is set, and passing expectCols as the column hint.
                if (sendPx == null) { res.Error = "送图编码失败"; return res; }
                // 预判首轮即带白边：列数 ≥3 或送图细长
                bool firstRoundPad = false;
                // Padding up front saves a retry when three or more columns are expected or
                // estimated, or when the image is over six times taller than wide. For example, a
                // 300x2000 send has a ratio of 6.67. A failed padded variant keeps the plain one.
                if (!RawMode && NeedpadOn()) {
                    int cntP = expectCols >= 2 ? expectCols : GlmPix.ColHint(tw, th, trimPx);
                    bool lineShaped = (sendH > 0 && sendW > 0 && ((double)sendH / sendW) > 6.0);
                    firstRoundPad = (cntP >= 3) || lineShaped;
                }
                if (firstRoundPad) {
                    int padW, padH; byte[] padded = CapPx(tw, th, trimPx, capHD, true, true, out padW, out padH);
                    if (padded != null) {
                        sendW = padW; sendH = padH; sendPx = padded;
                        Lg("首轮预判带白边（竖线/贴边表）→ 单次调用");
                    }
                }
                sendB64b = GlmPix.Encode(sendW, sendH, sendPx, 90); tPre = sw.ElapsedMilliseconds;
                DumpOne(sendB64b, page, "03-send");
                Dictionary<string, object> firstData = Extract(sendB64b, absR, ref httpCalls, ref tokens, res, expectCols); tCloud = sw.ElapsedMilliseconds;
                // An empty row list becomes null so that every later "rows == null" round treats
                // it as a miss.
                rows = RowsAny(firstData);
                if (rows != null && rows.Count == 0) rows = null;
            }
            // 首轮空手或疑似截断 → 同图重试一次，择优
            bool alignBad = rows == null || rows.Any(r => r != null && r.Any(c => LooksTruncatedCell(c)));
            // The retry resends the exact first-round bytes, so it runs only when the whole-image
            // round ran. It triggers on an empty result or on any cell ending in a bare standard
            // prefix. The retry wins only with a strictly higher Best2Score.
            if (!RawMode && alignBad && Best2On() && sendB64b != null) {
                Lg(rows == null ? "首轮空手 → 同图重试一次（BEST2 老版择优口径）" : "疑似截断 → 同图重试一次（BEST2 择优口径）");
                var data2 = Extract(sendB64b, absR, ref httpCalls, ref tokens, res, expectCols);
                var rows2 = RowsAny(data2);
                if (rows2 != null && rows2.Count > 0 && Best2Score(rows2) > Best2Score(rows)) { rows = rows2; Lg("同图重试更完整 rows=" + rows.Count); }
                else Lg(rows == null ? "同图重试仍空手" : "同图重试不优于首轮");
            }
            // 高清档：仍空手且首轮封顶低于 cap → 用 cap 重发一次
            if (!RawMode && rows == null && HiResOn() && capHD < cap) {
                // The same smart variant is resent at the full cap when the first round used a
                // lower cap and still got nothing.
                Lg("空手 → 高清档重试一次（" + capHD + "→" + cap + "）");
                int hiW, hiH; byte[] hiPx = SmartPx(tw, th, trimPx, cap, needFaint, PadOn() && !RawMode, Lg, out hiW, out hiH);
                if (hiPx != null) {
                    string hiB64 = GlmPix.Encode(hiW, hiH, hiPx, 90);
                    DumpOne(hiB64, page, "03c-hires");
                    var data2 = Extract(hiB64, absR, ref httpCalls, ref tokens, res, expectCols);
                    var rows2 = RowsAny(data2);
                    if (rows2 != null && rows2.Count > 0) { rows = rows2; Lg("高清档命中 rows=" + rows.Count); }
                    else Lg("高清档仍空手");
                }
            }
            if (!RawMode && rows == null && PadOn()) {
                // The last padded attempt pads all four sides, caps at the full cap and encodes at
                // quality 95.
                int padW2, padH2; byte[] padded2 = CapPx(tw, th, trimPx, cap, true, true, out padW2, out padH2);
                if (padded2 != null) {
                    string paddedB64 = GlmPix.Encode(padW2, padH2, padded2, 95);
                    DumpOne(paddedB64, page, "03d-padq95");
                    Lg("两轮空手 → 白边+95 质量再试一次");
                    var data3 = Extract(paddedB64, absR, ref httpCalls, ref tokens, res, expectCols);
                    var rows3 = RowsAny(data3);
                    if (rows3 != null && rows3.Count > 0) { rows = rows3; Lg("白边重试命中 rows=" + rows.Count); }
                    else Lg("白边重试仍空手（云端累计 " + httpCalls + " 次均未返回表格，tokens=" + tokens + "）");
                }
            }
            // 内容带放大重试：前几轮空手 → 裁出内容带放大到 3200 再送一次
            if (rows == null) {
                // Unlike the rounds above, this retry is not skipped in raw mode. It enlarges the
                // detected content band toward 3200px.
                int bW, bH; byte[] bandBig = BandPx2(tw, th, trimPx, 3200, out bW, out bH);
                if (bandBig != null) {
                    string bandB64 = GlmPix.Encode(bW, bH, bandBig, 92);
                    if (bandB64 != null) {
                        DumpOne(bandB64, page, "03e-bandup");
                        Lg("内容带放大重试（" + bW + "x" + bH + "）");
                        var bdata = Extract(bandB64, absR, ref httpCalls, ref tokens, res, expectCols);
                        var brows = RowsAny(bdata);
                        if (brows != null && brows.Count > 0) { rows = brows; Lg("内容带放大重试命中 rows=" + brows.Count); }
                        else Lg("内容带放大重试仍空手");
                    }
                }
            }
            // needpad 二次送图：列数少于期望或首列疑似缺序号 → 补送白边版；列数更多者胜
            if (!RawMode && rows != null && NeedpadOn()) {
                // The expected count comes from the user's lines when there are at least two
                // columns, otherwise from GlmPix.ColHint. Without lines, a shortfall counts only
                // when three or more columns are estimated. A suspected missing sequence column
                // also triggers the padded resend.
                int cnt = expectCols >= 2 ? expectCols
                          : GlmPix.ColHint(tw, th, trimPx);
                int col = rows.Max(r => r != null ? r.Length : 0);
                bool shortened = expectCols >= 2
                    ? (col > 0 && col < cnt)              // 用户线期望：至少对齐到期望列数
                    : (cnt >= 3 && col > 0 && col < cnt);    // 几何估计 ≥3 列
                if (shortened || GlmPix.LooksNoSeqCol(rows)) {
                    Lg("列数检查：" + (expectCols >= 2 ? "按列线应有 " : "图上约 ") + cnt + " 列，云端返回 " + col + " 列" + (shortened ? " → 少列，补送白边版" : " → 首列疑似缺序号，补送白边版"));
                    int pdW, pdH; byte[] padded = CapPx(tw, th, trimPx, capHD, true, true, out pdW, out pdH);
                    if (padded != null) {
                        string paddedB64 = GlmPix.Encode(pdW, pdH, padded, 88);
                        DumpOne(paddedB64, page, "04-needpad");
                        Dictionary<string, object> data2 = Extract(paddedB64, absR, ref httpCalls, ref tokens, res, expectCols);
                        var rows2 = RowsAny(data2);
                        if (rows2.Count > 0) {
                            int col2 = rows2.Max(r => r != null ? r.Length : 0);
                            // 采纳条件：严格更多列，且行数不少于首轮减一
                            if (col2 > col && rows2.Count >= rows.Count - 1) { rows = rows2; Lg("补送白边版：列数 " + col2 + " 行数 " + rows2.Count + "（已采用）"); }
                            else Lg("补送白边版无改善，保留首轮");
                        }
                    }
                }
            }
            // 瘦长条带放大重试
            if (rows == null) {
                // Last resort for thin strips: sent without a rect hint, and any single row is
                // accepted.
                int bdW, bdH; byte[] bandPx = BandPx(tw, th, trimPx, out bdW, out bdH);
                if (bandPx != null) {
                    string bandB64b = GlmPix.Encode(bdW, bdH, bandPx, 92);
                    DumpOne(bandB64b, page, "05-band");
                    var edata = Extract(bandB64b, null, ref httpCalls, ref tokens, res);
                    var erows = RowsAny(edata);
                    if (erows.Count >= 1) { rows = erows; Lg("band-retry 内容带放大 rows=" + erows.Count + " tokens=" + tokens); }
                }
            }
            // 幻觉判定：页墨迹与返回行数不符 → 弃用，交本机引擎
            if (!RawMode && rows != null && (batch || !UiPrefs.GlmHallucBatchOnly) && GlmPix.Hallucinated(pageInk, rows)) {
                // Runs in batch mode, or in every mode when the pref does not restrict it to
                // batch. Hallucinated rows are discarded without caching, and call and token
                // totals are still reported.
                Lg("幻觉判定：页墨迹 " + (pageInk * 100).ToString("F2") + "% 但云端返回 ≥8 数据行 → 弃用，落本机引擎");
                res.Hallucinated = true;
                res.Note = "幻觉弃用 → 本机引擎兜底";
                res.HttpCalls = httpCalls; res.Tokens = tokens;
                return res;
            }
            // T2-lite：墨迹带对账
            if (!RawMode && rows != null && rows.Count > 0 && res != null) {
                // Compares text bands with row count and only marks the result Suspicious. The
                // rows are still delivered and cached.
                try {
                    int inkBands = GlmPix.CountTextBands(tw, th, trimPx);
                    if (GlmPix.InkBandSuspicious(inkBands, rows.Count)) {
                        res.Suspicious = true;
                        res.Note = (res.Note == null ? "" : res.Note + "；") + "墨迹带对账可疑(rows=" + rows.Count + "/bands=" + inkBands + ")";
                        Lg("T2-lite：墨迹带少 rows=" + rows.Count + " bands=" + inkBands + " → 标记可疑");
                    }
                } catch { }
            }
            if (rows != null && rows.Count > 0) {
                // Deduplication runs after tile or band merging, or always when the pref allows
                // it.
                if (!RawMode && (merged || !UiPrefs.GlmDedupMergeOnly)) {
                    int dropped;
                    rows = GlmPix.DedupRows(rows, out dropped);
                    if (dropped > 0) Lg("重复行去重：丢弃 " + dropped + " 行");
                }
            }
            // 按用户列线分列
            if (userCutsN >= 1 && rows != null && rows.Count > 0) {
                // Logs the widest row before and after aligning to the lines. Extra columns are
                // left as they are.
                int ncBefore = rows.Max(r => r != null ? r.Length : 0);
                rows = GlmPix.AlignToCuts(rows, userCutsN);
                int ncAfter = rows.Max(r => r != null ? r.Length : 0);
                Lg("按列线分列：线 " + userCutsN + " 条 → 期望 " + expectCols + " 列；云端 " + ncBefore + " 列 → 交付 " + ncAfter + " 列" + (ncAfter > expectCols ? "（仍多列，保留原样）" : ncAfter < expectCols ? "（少列，保留内容）" : ""));
            }
            // 仍少列：差一列时把首格序号拆成独立列，再不足则右侧补空列
            if (userCutsN >= 1 && expectCols > 0 && rows != null && rows.Count > 0) {
                // One column short: a leading number of up to 4 digits followed by space, "." or
                // "、" moves into its own column. For example, "12. 阀门" becomes ["12", "阀门"]. Rows
                // that do not match get an empty first cell so all rows shift equally.
                int nc = rows.Max(r => r != null ? r.Length : 0);
                if (nc > 0 && nc < expectCols) {
                    if (nc == expectCols - 1) {
                        var split = new List<string[]>();
                        int splitN = 0;
                        foreach (string[] row in rows) {
                            var cells = new List<string>(row ?? new string[0]);
                            string first = cells.Count > 0 ? (cells[0] ?? "") : "";
                            var m = Regex.Match(first, @"^\s*(\d{1,4})[\s\.、]+(\S[\s\S]*)$");
                            if (m.Success) {
                                cells[0] = m.Groups[2].Value.Trim();
                                cells.Insert(0, m.Groups[1].Value);
                                splitN++;
                            } else cells.Insert(0, "");
                            split.Add(cells.ToArray());
                        }
                        rows = split;
                        if (splitN > 0) Lg("序号拆分补列：" + splitN + " 行把首格序号拆成独立列（云端 " + nc + " 列 → " + expectCols + " 列）");
                    }
                    int ncNow = rows.Max(r => r != null ? r.Length : 0);
                    // Any remaining shortfall is filled with empty cells on the right, so every
                    // row reaches expectCols.
                    if (ncNow < expectCols) {
                        var padRows = new List<string[]>();
                        foreach (string[] row in rows) {
                            var cells = new List<string>(row ?? new string[0]);
                            while (cells.Count < expectCols) cells.Add("");
                            padRows.Add(cells.ToArray());
                        }
                        rows = padRows;
                        Lg("按列线补齐：" + ncNow + " 列 → " + expectCols + " 列（右侧空列占位）");
                    }
                }
            }
            if (rows != null && rows.Count > 0) {
                // Stores the final rows in all three layers; the fingerprint layer is skipped when
                // its key is empty.
                if (CacheEnabled) { lock (gate) sessionCache[ck0] = rows; GlmPcache.Set(ck0, rows); if (ckFp0.Length > 0) GlmCfp.Set(ckFp0, rows); }
                res.Rows = rows; res.Ok = true; res.HttpCalls = httpCalls; res.Tokens = tokens; res.Note = rows.Count + " 行";
                SetColsMeta(res, rows, expectCols);
                // Stage times are differences between stopwatch marks. pre is tPre-tDec and cloud
                // is tCloud-tPre. Both stay 0 when the whole-image round did not run, such as
                // after a tile or band merge.
                string smsg = "glm-stage p" + page + " total=" + sw.ElapsedMilliseconds + " decode=" + tDec + " pre=" + (tPre > 0 ? tPre - tDec : 0) + " cloud=" + (tCloud > 0 ? tCloud - tPre : 0) + " post=" + (tCloud > 0 ? sw.ElapsedMilliseconds - tCloud : 0) + " httpCalls=" + httpCalls + " tokens=" + tokens + " rows=" + rows.Count;
                PerfTiming.Mark(smsg);
            } else {
                res.HttpCalls = httpCalls; res.Tokens = tokens; res.Note = "云端无结果";
                // An earlier Extract error, such as offline or quota, takes precedence over this
                // generic message.
                if (res.Error.Length == 0) res.Error = "智能提取失败：云端未返回表格";
                PerfTiming.Mark("glm-stage p" + page + " total=" + sw.ElapsedMilliseconds + " fail httpCalls=" + httpCalls);
            }
            return res;
        }

        // cols 元数据：Cols = 最大列数，ColShort = 少于期望列数
        static void SetColsMeta(GlmChainResult res, List<string[]> rows, int expectCols) {
            // Cols is the widest row, or 0 for none. ColShort is set only when the lines expect
            // two or more columns and rows are narrower. For example, expectCols 4 with a widest
            // row of 3 gives true.
            try {
                if (res == null) return;
                int maxCols = 0;
                if (rows != null) foreach (var r in rows) if (r != null && r.Length > maxCols) maxCols = r.Length;
                res.Cols = maxCols;
                res.ColShort = expectCols >= 2 && maxCols > 0 && maxCols < expectCols;
            } catch { }
        }

        /// <summary>
        /// Standard-code prefixes. A cell ending with one of these, with nothing after it, is
        /// treated as cut off by LooksTruncatedCell.
        /// </summary>
        static readonly string[] TruncPrefixes = { "SH/T", "GB/T", "HG/T", "NB/T", "JB/T", "SY/T", "ASME", "ASTM", "API", "ANSI", "DIN", "ISO" };
    }
}
