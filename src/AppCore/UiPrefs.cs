/*
 * Reads and writes interface and OCR preferences as values in a SettingsStore, with every read
 * falling back to a default instead of throwing. Each getter and setter opens its own store
 * through Store(), so a setter's Save() is seen by the next read without any shared cache. Flags
 * are kept as "1"/"0" strings, and list and map settings as JSON text through
 * JavaScriptSerializer. Some readers also accept a value that is already a list or dictionary.
 * Failures go into LastError rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using TorvoFen;

namespace TelsaTro.AppCore
{
    /// <summary>UI 偏好持久化：读取设置 → 反序列化/回退默认，写入时抑制异常。
    /// 收拢为一个类，底层为 SettingsStore，目录取 ThemeState.SettingsDir()。</summary>
    public static class UiPrefs
    {
        /// <summary>
        /// Keys are stored exactly as spelled, mixing snake_case and camelCase; renaming one leaves
        /// the value saved under the old spelling unread.
        /// </summary>
        public const string KAnnoListCollapsed = "talrolor_anno_list_collapsed";
        public const string KSidebarWidth = "talrolorSidebarWidth";
        public const string KRecentFiles = "talrolor_recent_files";
        public const string KOcrForceEngine = "talrolor_ocr_force_engine";
        public const string KOcrDigitRecheck = "talrolorDigitRecheck";
        public const string KOcrHires = "talrolorOcrHires";
        public const string KGlmOn = "talrolor_glm_on";
        public const string KOcrLastBox = "talrolor_ocr_lastbox";
        public const string KSideHidden = "talrolor_side_hidden";
        public const string KSideTab = "talrolor_side_tab";
        public const string KExportFields = "talrolor_export_fields";
        public const string KGlmFirst = "talrolor_glm_first";
        public const string KNetAutosave = "talrolor_net_autosave";
        public const string KGeomPrefix = "talrolor_geom_";
        public const string KTextLayer = "talrolor_text_layer";
        /// <summary>
        /// Upper bound on the entries RecentFiles returns and PushRecentFile keeps.
        /// </summary>
        public const int RecentMax = 10;
        public const string KTextLayerMaskAnnot = "talrolor_textlayer_maskannot";
        public const string KTextLayerDedup = "talrolor_textlayer_dedup";
        public const string KTextLayerDropNum = "talrolor_textlayer_dropnum";
        public const string KTextLayerEnhance = "talrolor_textlayer_enhance";
        public const string KTextLayerBinarize = "talrolor_textlayer_binarize";
        public const string KTextLayerSweep = "talrolor_textlayer_sweep";
        public const string KGlmPad = "talrolor_glm_pad";
        public const string KGlmNeedpad = "talrolor_glm_needpad";
        public const string KGlmPlain = "talrolor_glm_plain";
        public const string KGlmSem = "talrolor_glm_sem";
        public const string KGlmTrim = "talrolor_glm_trim";
        public const string KGlmHallucBatchOnly = "talrolor_glm_halluc_batch";
        public const string KGlmDedupMergeOnly = "talrolor_glm_dedup_merge";
        public const string KGlmDirect = "talrolor_glm_direct";
        public const string KTearOff = "talrolor_tear";
        public const string KGlmHiFirst = "talrolor_glm_hifirst";
        public const string KGlmPreGate = "talrolor_glm_pregate";
        public const string KGlmCutsDraw = "talrolor_glm_cutsdraw";
        public const string KGlmBest2 = "talrolor_glm_best2";
        public const string KGlmHires = "talrolor_glm_hires";
        public const string KExportAuto = "talrolor_export_auto";
        public const string KBatchPar = "talrolor_batch_par";
        public const string KBmCodeField = "talrolor_bm_codefield";
        public const string KGlmDirectFallback = "talrolor_glm_direct_fallback";
        public const string KAutoCols = "talrolorAutoCols";
        public const string KAutoZoom = "talrolorAutoZoom";
        public const string KAutoRun = "talrolor_auto_run";
        public const string KBatchAnchor = "talrolorBatchAnchor";
        public const string KOcrFixRules = "talrolor_ocr_fixrules";
        public const string KOcrCacheAutoconvert = "talrolor_ocr_cache_autoconvert";
        public const string KBatchTrialDeny = "talrolor_batch_trial_deny";
        public const string KOcrMode = "talrolor_ocr_mode";
        /// <summary>
        /// These keys are private, so their values are only reached through the accessors declared
        /// in this class.
        /// </summary>
        private const string KOcrTemplates = "ocr_templates";
        private const string KOcrSeparator = "ocr_separator";
        private const string KGarmetecParams = "garmetec_params";

        /// <summary>
        /// Tries the settings directory first, then a settings-mirror folder beside the executable,
        /// and returns null when both constructors throw; callers treat null as nothing stored.
        /// LastError keeps the first failure with the mirror failure appended.
        /// </summary>
        private static SettingsStore Store()
        {
            string dir = ThemeState.SettingsDir();
            try { return new SettingsStore(dir); }
            catch (Exception ex)
            {
                LastError = ex.GetType().Name + ": " + ex.Message;
                try { return new SettingsStore(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings-mirror")); }
                catch (Exception ex2) { LastError += "；镜像: " + ex2.GetType().Name + " " + ex2.Message; return null; }
            }
        }

        private static string GetStr(string key, string def = null)
        {
            // A missing store or key gives def; any stored value, including a non-string one, is
            // turned into text with Convert.ToString.
            try { var s = Store(); return (s != null && s.Get(key) != null) ? Convert.ToString(s.Get(key)) : def; }
            catch { return def; }
        }

        private static void SetStr(string key, object value)
        {
            // A null value removes the key instead of storing it, which makes the matching getter
            // fall back to its default; each call saves immediately.
            try { var s = Store(); if (s == null) return; if (value == null) s.Remove(key); else s.Set(key, value); s.Save(); }
            catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
        }

        // ---- 标注列表折叠 ----
        public static bool AnnoListCollapsed
        {
            // Off by default: only a stored "1" reads as collapsed.
            get { return GetStr(KAnnoListCollapsed) == "1"; }
        }

        public static void SetAnnoListCollapsed(bool collapsed) { SetStr(KAnnoListCollapsed, collapsed ? "1" : "0"); }

        // ---- 侧边栏宽度（<220 回退 280） ----
        public static int SidebarWidth
        {
            get
            {
                // Unparsable text or a width under 220 yields 280. Example: stored "200" parses
                // but misses the 220 floor, so 280 is returned, not 220.
                int v = 280; var raw = GetStr(KSidebarWidth);
                if (!string.IsNullOrEmpty(raw) && int.TryParse(raw, out v) && v >= 220) return v;
                return 280;
            }
        }

        /// <summary>
        /// Widths below 220 are raised before saving, so 150 is stored as "220" and reads back as
        /// 220.
        /// </summary>
        public static void SetSidebarWidth(int w) { SetStr(KSidebarWidth, Math.Max(220, w).ToString()); }

        // ---- 侧栏隐藏 / 当前面板页签 ----
        public static bool SideHidden
        {
            get { return GetStr(KSideHidden) == "1"; }
        }

        public static void SetSideHidden(bool hidden) { SetStr(KSideHidden, hidden ? "1" : "0"); }

        public static string SideTab
        {
            // A missing or empty tab reads as "set".
            get { var t = GetStr(KSideTab); return string.IsNullOrEmpty(t) ? "set" : t; }
        }

        public static void SetSideTab(string k) { SetStr(KSideTab, k ?? "set"); }

        // ---- 导出字段勾选 ----
        public static List<ExportField> ExportFields()
        {
            // Every fallback path builds new ExportField objects from the defaults, so callers can
            // change the returned items without touching the default list.
            var defaults = ExportLedger.DefaultFields();
            try
            {
                var s = Store();
                var raw = s != null ? s.Get(KExportFields) : null;
                List<ExportField> arr = new List<ExportField>();
                // The stored value may be JSON text or an already parsed list of dictionaries;
                // both forms are accepted.
                if (raw is string rs && !string.IsNullOrEmpty(rs))
                {
                    var ser = new JavaScriptSerializer();
                    var parsed = ser.Deserialize<List<ExportField>>(rs);
                    if (parsed != null) arr = parsed;
                }
                else if (raw is System.Collections.IEnumerable ie && !(raw is string))
                {
                    foreach (var o in ie)
                    {
                        // For dictionary items, a missing or non-boolean on counts as enabled, and
                        // a missing k or label becomes an empty string.
                        if (o is Dictionary<string, object> d)
                            arr.Add(new ExportField
                            {
                                K = d.ContainsKey("k") ? Convert.ToString(d["k"]) : "",
                                Label = d.ContainsKey("label") ? Convert.ToString(d["label"]) : "",
                                On = !d.ContainsKey("on") || !(d["on"] is bool) || (bool)d["on"]
                            });
                    }
                }
                // An empty stored list, including the "[]" that SaveExportFields writes for null,
                // gives the defaults with their own On values.
                if (arr.Count == 0) return defaults.Select(f => new ExportField { K = f.K, Label = f.Label, On = f.On }).ToList();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var clean = new List<ExportField>();
                foreach (var f in arr)
                {
                    // Entries with no key are dropped and the first entry per key wins. Example:
                    // stored a, a (off), b with defaults a, b, c gives the first a, then b, then c
                    // appended.
                    if (f == null || string.IsNullOrEmpty(f.K) || seen.Contains(f.K)) continue;
                    seen.Add(f.K);
                    clean.Add(f);
                }
                // Default fields missing from the stored list are appended and switched on,
                // whatever their default On value is.
                foreach (var f in defaults) if (!seen.Contains(f.K)) clean.Add(new ExportField { K = f.K, Label = f.Label, On = true });
                return clean;
            }
            catch { }
            return defaults.Select(f => new ExportField { K = f.K, Label = f.Label, On = f.On }).ToList();
        }

        public static void SaveExportFields(List<ExportField> arr)
        {
            // A null list is saved as an empty JSON array, which reads back as the defaults.
            try { SetStr(KExportFields, new JavaScriptSerializer().Serialize(arr ?? new List<ExportField>())); }
            catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
        }

        /// <summary>
        /// Removing the key makes ExportFields return the defaults again.
        /// </summary>
        public static void RestoreExportFields() { SetStr(KExportFields, null); }

        // ---- 最近打开 ----
        public static List<string> RecentFiles()
        {
            var list = new List<string>();
            try
            {
                var s = Store();
                var raw = s != null ? s.Get(KRecentFiles) : null;
                if (raw is string rs && !string.IsNullOrEmpty(rs))
                {
                    var ser = new JavaScriptSerializer();
                    var parsed = ser.Deserialize<List<string>>(rs);
                    if (parsed != null) list = parsed;
                }
                else if (raw is System.Collections.IEnumerable ie && !(raw is string))
                {
                    // Null items become empty strings rather than being skipped.
                    foreach (var o in ie) list.Add(Convert.ToString(o ?? ""));
                }
            }
            catch { }
            while (list.Count > RecentMax) list.RemoveAt(list.Count - 1);
            // The trim above keeps the first RecentMax entries, which are the most recently pushed
            // paths.
            return list;
        }

        public static void PushRecentFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                var list = RecentFiles();
                // Entries equal to path, ignoring case, are removed before it goes to the front,
                // so reopening a file moves it to the top. Example: [A.pdf, B.pdf] and path
                // "a.pdf" give [a.pdf, B.pdf].
                list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                list.Insert(0, path);
                while (list.Count > RecentMax) list.RemoveAt(list.Count - 1);
                // Stored as JSON text, one of the forms RecentFiles reads.
                SetStr(KRecentFiles, new JavaScriptSerializer().Serialize(list));
            }
            catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
        }

        public static void ClearRecentFiles() { SetStr(KRecentFiles, null); }

        // ---- OCR 开关 ----
        public static bool OcrForceEngine { get { return GetStr(KOcrForceEngine) == "1"; } }
        public static void SetOcrForceEngine(bool on) { SetStr(KOcrForceEngine, on ? "1" : "0"); }
        /// <summary>
        /// Flags read with != "0" are on by default because a missing key gives null; flags read
        /// with == "1" are off by default. Swapping the test flips the default for anyone who never
        /// set the flag.
        /// </summary>
        public static bool OcrDigitRecheck { get { return GetStr(KOcrDigitRecheck) != "0"; } }
        public static void SetOcrDigitRecheck(bool on) { SetStr(KOcrDigitRecheck, on ? "1" : "0"); }
        public static bool OcrHires { get { return GetStr(KOcrHires) != "0"; } }
        public static void SetOcrHires(bool on) { SetStr(KOcrHires, on ? "1" : "0"); }
        public static bool GlmOn { get { return GetStr(KGlmOn) != "0"; } }
        public static void SetGlmOn(bool on) { SetStr(KGlmOn, on ? "1" : "0"); }
        public static bool TextLayer { get { return GetStr(KTextLayer) == "1"; } }
        public static void SetTextLayer(bool on) { SetStr(KTextLayer, on ? "1" : "0"); }
        /// <summary>
        /// No setter for this key and several of the flags below is declared in this class.
        /// </summary>
        public static bool TextLayerMaskAnnot { get { return GetStr(KTextLayerMaskAnnot) != "0"; } }
        public static bool TextLayerDedup { get { return GetStr(KTextLayerDedup) == "1"; } }
        public static bool TextLayerDropNum { get { return GetStr(KTextLayerDropNum) != "0"; } }
        public static bool TextLayerEnhance { get { return GetStr(KTextLayerEnhance) == "1"; } }
        public static bool TextLayerBinarize { get { return GetStr(KTextLayerBinarize) == "1"; } }
        public static bool TextLayerSweep { get { return GetStr(KTextLayerSweep) != "0"; } }
        public static bool GlmFirst { get { return GetStr(KGlmFirst) != "0"; } }
        public static bool GlmPad { get { return GetStr(KGlmPad) != "0"; } }
        public static bool GlmNeedpad { get { return GetStr(KGlmNeedpad) == "1"; } }
        public static bool GlmPlain { get { return GetStr(KGlmPlain) != "0"; } }
        public static bool GlmSem { get { return GetStr(KGlmSem) == "1"; } }
        public static bool GlmTrim { get { return GetStr(KGlmTrim) != "0"; } }
        public static bool GlmHallucBatchOnly { get { return GetStr(KGlmHallucBatchOnly) == "1"; } }
        public static bool GlmDedupMergeOnly { get { return GetStr(KGlmDedupMergeOnly) != "0"; } }
        public static bool GlmDirect { get { return GetStr(KGlmDirect) == "1"; } }
        public static bool GlmDirectFallback { get { return GetStr(KGlmDirectFallback) == "1"; } }
        public static bool TearOff { get { return GetStr(KTearOff) == "1"; } }
        public static bool GlmBest2 { get { return GetStr(KGlmBest2) != "0"; } }
        public static bool GlmHiFirst { get { return GetStr(KGlmHiFirst) != "0"; } }
        public static bool GlmPreGate { get { return GetStr(KGlmPreGate) != "0"; } }
        public static bool GlmCutsDraw { get { return GetStr(KGlmCutsDraw) == "1"; } }
        public static bool GlmHires { get { return GetStr(KGlmHires) != "0"; } }
        public static bool ExportAuto { get { return GetStr(KExportAuto) != "0"; } }
        /// <summary>
        /// Accepts 1 to 12 inclusive; missing, unparsable or out-of-range text gives 12. Example:
        /// "0" and "20" both yield 12.
        /// </summary>
        public static int BatchPar { get { int p; return (int.TryParse(GetStr(KBatchPar), out p) && p >= 1 && p <= 12) ? p : 12; } }
        public static bool BmCodeField { get { return GetStr(KBmCodeField) != "0"; } }
        public static bool AutoCols { get { return GetStr(KAutoCols) == "1"; } }
        public static void SetAutoCols(bool on) { SetStr(KAutoCols, on ? "1" : "0"); }
        public static bool AutoZoom { get { return GetStr(KAutoZoom) != "0"; } }
        public static void SetAutoZoom(bool on) { SetStr(KAutoZoom, on ? "1" : "0"); }
        public static bool AutoRun { get { return GetStr(KAutoRun) == "1"; } }
        public static void SetAutoRun(bool on) { SetStr(KAutoRun, on ? "1" : "0"); }
        public static bool BatchAnchor { get { return GetStr(KBatchAnchor) == "1"; } }
        public static void SetBatchAnchor(bool on) { SetStr(KBatchAnchor, on ? "1" : "0"); }
        public static bool BatchTrialDeny { get { return GetStr(KBatchTrialDeny) != "0"; } }
        /// <summary>
        /// A missing or empty mode reads as "cloud"; values are lowercased on read, not when
        /// written.
        /// </summary>
        public static string OcrMode { get { var m = GetStr(KOcrMode); return string.IsNullOrEmpty(m) ? "cloud" : m.ToLowerInvariant(); } }
        /// <summary>
        /// Passing null removes the key, so the getter returns "cloud" again.
        /// </summary>
        public static void SetOcrMode(string m) { SetStr(KOcrMode, m); }
        public static void SetBatchTrialDeny(bool on) { SetStr(KBatchTrialDeny, on ? "1" : "0"); }
        public static bool OcrCacheAutoconvert { get { return GetStr(KOcrCacheAutoconvert) == "1"; } }

        /// <summary>
        /// Keeps only rules with a non-empty string from, a string to (empty allowed) and a cols
        /// value that is a non-string collection with at least one item. Other entries are skipped
        /// silently, and kept rules are returned as the parsed dictionaries, unchanged.
        /// </summary>
        public static List<Dictionary<string, object>> OcrFixRules()
        {
            var Ok = new List<Dictionary<string, object>>();
            try
            {
                string Raw = GetStr(KOcrFixRules);
                // Returns an empty list, never null, when nothing is stored or parsing fails.
                if (string.IsNullOrEmpty(Raw)) return Ok;
                var Arr = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(Raw);
                if (Arr == null) return Ok;
                foreach (var D in Arr)
                {
                    if (D == null) continue;
                    object From = null; D.TryGetValue("from", out From);
                    object To = null; D.TryGetValue("to", out To);
                    object Cols = null; D.TryGetValue("cols", out Cols);
                    var List = Cols as System.Collections.IEnumerable;
                    if (From is string && !string.IsNullOrEmpty((string)From) && To is string && List != null && !(Cols is string))
                    {
                        bool Any = false;
                        // Emptiness is checked by taking at most one item instead of counting the
                        // whole collection.
                        foreach (var _ in List) { Any = true; break; }
                        if (Any) Ok.Add(D);
                    }
                }
            }
            catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
            return Ok;
        }

        // ---- 自动保存（默认开） ----
        public static bool NetAutosave { get { return GetStr(KNetAutosave) != "0"; } }

        // ---- 标注条导出几何指纹（按文件） ----
        public static string GeomFingerprintOf(string filePath) { return GetStr(KGeomPrefix + filePath); }
        /// <summary>
        /// The key is the prefix plus the path exactly as given, so two spellings of one path keep
        /// separate fingerprints; a null or empty fingerprint removes the key.
        /// </summary>
        public static void SetGeomFingerprint(string filePath, string fp) { SetStr(KGeomPrefix + filePath, string.IsNullOrEmpty(fp) ? null : fp); }

        // ---- 最近一次查表选区 ----
        public static Dictionary<string, object> LastBox
        {
            // Returns null when nothing is stored, parsing fails, or the stored value is neither
            // JSON text nor a dictionary.
            get
            {
                try
                {
                    var s = Store();
                    var raw = s != null ? s.Get(KOcrLastBox) : null;
                    if (raw is string rs && !string.IsNullOrEmpty(rs))
                    {
                        var ser = new JavaScriptSerializer();
                        return ser.Deserialize<Dictionary<string, object>>(rs);
                    }
                    if (raw is Dictionary<string, object> d) return d;
                }
                catch { }
                return null;
            }
        }

        public static void SaveLastBox(double rx, double ry, double rw, double rh, string file)
        {
            try
            {
                // Coordinates are rounded to six decimals, a null file becomes an empty string,
                // and ts holds local-time DateTime.Now ticks.
                var d = new Dictionary<string, object> {
                    {"rx", Math.Round(rx, 6)},{"ry", Math.Round(ry, 6)},{"rw", Math.Round(rw, 6)},{"rh", Math.Round(rh, 6)},
                    {"file", file ?? ""},{"ts", DateTime.Now.Ticks}
                };
                SetStr(KOcrLastBox, new JavaScriptSerializer().Serialize(d));
            }
            catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
        }

        // ---- OCR 字段模板 / 分隔符 ----
        public static List<Dictionary<string, object>> OcrTemplates()
        {
            // Returns an empty list, never null, when nothing is stored or parsing fails.
            var list = new List<Dictionary<string, object>>();
            try
            {
                var raw = GetStr(KOcrTemplates);
                if (!string.IsNullOrEmpty(raw))
                {
                    var ser = new JavaScriptSerializer();
                    var parsed = ser.Deserialize<List<Dictionary<string, object>>>(raw);
                    if (parsed != null) list = parsed;
                }
            }
            catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
            return list;
        }

        public static void SetOcrTemplates(List<Dictionary<string, object>> list)
        {
            try { SetStr(KOcrTemplates, new JavaScriptSerializer().Serialize(list ?? new List<Dictionary<string, object>>())); }
            catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
        }

        /// <summary>
        /// Only a missing key gives the comma default; a stored empty string is returned as it is.
        /// </summary>
        public static string OcrSeparator { get { var s = GetStr(KOcrSeparator); return s == null ? "," : s; } }
        /// <summary>
        /// Null is written as an empty string instead of removing the key, unlike the other setters
        /// here.
        /// </summary>
        public static void SetOcrSeparator(string s) { SetStr(KOcrSeparator, s ?? ""); }

        // ---- 实绘参数映射 ----
        public static Dictionary<string, string> GarmetecParams()
        {
            var m = new Dictionary<string, string>();
            try
            {
                var raw = GetStr(KGarmetecParams);
                if (!string.IsNullOrEmpty(raw))
                {
                    var ser = new JavaScriptSerializer();
                    var o = ser.Deserialize<Dictionary<string, object>>(raw);
                    // Each value is turned into text with Convert.ToString, and a null value
                    // becomes an empty string.
                    if (o != null) foreach (var kv in o) m[kv.Key] = kv.Value == null ? "" : Convert.ToString(kv.Value);
                }
            }
            catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
            return m;
        }

        public static void SetGarmetecParams(Dictionary<string, string> d)
        {
            // A null dictionary is saved as an empty JSON object, which reads back as an empty
            // map.
            try { SetStr(KGarmetecParams, new JavaScriptSerializer().Serialize(d ?? new Dictionary<string, string>())); }
            catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
        }

        /// <summary>
        /// Shared by all accessors and overwritten by each new failure, so it reflects only the
        /// latest error; successful calls never clear it.
        /// </summary>
        public static string LastError = "";
    }
}
