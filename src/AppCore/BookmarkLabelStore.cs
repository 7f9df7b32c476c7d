/*
 * Keeps bookmark labels per PDF as JSON files under the settings directory, and turns OCR output
 * for a page rectangle into a label. Each file is named by a hash of the PDF's path, size and
 * write time, so Save and Load meet only while the PDF is unchanged. For the visual label,
 * RoiTo300 widens the rectangle into a 300 dpi region, VisualRows asks the OCR client for rows
 * there, and RowsLabel picks one row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore {
    /// <summary>Persist bookmark labels next to settings.</summary>
    public static class BookmarkLabelStore {
        /// <summary>
        /// Null when the settings directory can't be resolved; callers then do nothing.
        /// </summary>
        static string Dir() {
            try { return Path.Combine(ThemeState.SettingsDir(), "bm-labels"); }
            catch { return null; }
        }
        /// <summary>
        /// The key is the first 16 hex characters of a SHA-1 over the lower-cased path, byte length
        /// and last-write ticks. Path case doesn't matter, but editing the PDF gives a new key. A
        /// missing file makes Length throw, which gives null.
        /// </summary>
        public static string KeyOf(string pdfPath) {
            try {
                var fi = new FileInfo(pdfPath);
                string raw = pdfPath.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                using (SHA1 sha = SHA1.Create()) {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    return string.Join("", h.Select(b => b.ToString("x2"))).Substring(0, 16);
                }
            } catch { return null; }
        }
        public static void Save(string pdfPath, BookmarkSession session) {
            try {
                if (string.IsNullOrEmpty(pdfPath) || session == null) return;
                string d = Dir(); if (string.IsNullOrEmpty(d)) return;
                Dictionary<int, string> snap;
                // Copied under the session lock, so serializing and writing run without holding
                // it.
                lock (session.Sync) snap = new Dictionary<int, string>(session.Labels);
                // An empty set writes nothing, so a file saved earlier for this key stays.
                if (snap.Count == 0) return;
                Directory.CreateDirectory(d);
                string key = KeyOf(pdfPath); if (string.IsNullOrEmpty(key)) return;
                // JSON keys are strings, so page numbers become text; empty labels are dropped.
                var row = new Dictionary<string, object> {
                    { "path", pdfPath },
                    { "saved", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                    { "labels", snap.Where(kv => !string.IsNullOrEmpty(kv.Value)).ToDictionary(kv => kv.Key.ToString(), kv => (object)kv.Value) }
                };
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Written with no byte-order mark. Errors are swallowed, so a failed save is
                // silent.
                File.WriteAllText(Path.Combine(d, key + ".json"), js.Serialize(row), new UTF8Encoding(false));
            } catch { }
        }
        /// <summary>
        /// Recomputes Save's key and reads the page-to-label map back. A missing file, changed PDF,
        /// bad JSON or exception gives an empty map, never null.
        /// </summary>
        public static Dictionary<int, string> Load(string pdfPath) {
            var result = new Dictionary<int, string>();
            try {
                if (string.IsNullOrEmpty(pdfPath)) return result;
                string d = Dir(); if (string.IsNullOrEmpty(d)) return result;
                string key = KeyOf(pdfPath); if (string.IsNullOrEmpty(key)) return result;
                string file = Path.Combine(d, key + ".json");
                if (!File.Exists(file)) return result;
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                var row = js.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
                if (row == null || !row.ContainsKey("labels")) return result;
                var labels = row["labels"] as Dictionary<string, object>;
                if (labels == null) return result;
                foreach (var kv in labels) {
                    // Non-integer keys and null labels are skipped.
                    int p; if (int.TryParse(kv.Key, out p) && kv.Value != null)
                        result[p] = Convert.ToString(kv.Value);
                }
            } catch { }
            return result;
        }
    }

    public static class BookmarkVisual {
        /// <summary>
        /// Converts a point rectangle (x, y, w, h) to 300 dpi pixels at 300/72 pixels per point.
        /// The rectangle is widened 15% on each side and its height is raised to 320 px, kept
        /// centred. E.g. {100, 200, 50, 20} becomes 92.5, 171.6, 65, 76.8 points, which is {385,
        /// 715, 271, 320} pixels.
        /// </summary>
        public static int[] RoiTo300(double[] rectPt) {
            if (rectPt == null || rectPt.Length < 4 || (rectPt[0]==0 && rectPt[1]==0 && rectPt[2]==0 && rectPt[3]==0))
                return new[] { 0, 0, 0, 0 };
            double D300 = 300.0 / 72.0;
            double x = rectPt[0] - rectPt[2] * 0.15, y = rectPt[1], w = rectPt[2] * 1.3, h = rectPt[3];
            double MIN = 320.0 / D300;
            if (h < MIN) { y -= (MIN - h) / 2.0; h = MIN; }
            // Overshoot past the left or top edge is cut at zero and taken off the size.
            if (x < 0) { w += x; x = 0; }
            if (y < 0) { h += y; y = 0; }
            w = Math.Max(1, w); h = Math.Max(1, h);
            return new[] { (int)Math.Round(x * D300), (int)Math.Round(y * D300),
                           (int)Math.Round(w * D300), (int)Math.Round(h * D300) };
        }

        /// <summary>
        /// The OCR request uses a zero-based page. A failed call or nonzero "rc" is retried once
        /// after 250 ms. A second failure gives null; a success without rows gives an empty list.
        /// </summary>
        public static List<Dictionary<string, object>> VisualRows(IMatOcrClient ocr, string pdfPath, int pageOneBased, double[] rectPt) {
            if (ocr == null || !ocr.Available) return null;
            int[] roi = RoiTo300(rectPt);
            var req = new Dictionary<string, object>() {
                {"pdfPath", pdfPath}, {"page", pageOneBased - 1},
                {"rx", roi[0]}, {"ry", roi[1]}, {"rw", roi[2]}, {"rh", roi[3]},
                {"cuts", new List<int>()}
            };
            var resp = ocr.Request("req", req);
            if (resp == null || Convert.ToInt32(resp.ContainsKey("rc") ? resp["rc"] : -1) != 0) {
                System.Threading.Thread.Sleep(250);
                resp = ocr.Request("req", req);
                if (resp == null) return null;
                if (Convert.ToInt32(resp.ContainsKey("rc") ? resp["rc"] : -1) != 0) return null;
            }
            var rows = new List<Dictionary<string, object>>();
            if (resp.ContainsKey("rows") && resp["rows"] != null && !(resp["rows"] is string)) {
                var en = resp["rows"] as System.Collections.IEnumerable;
                if (en != null) foreach (object o in en)
                    if (o is Dictionary<string, object>) rows.Add((Dictionary<string, object>)o);
            }
            return rows;
        }

        /// <summary>
        /// Row text is its "c" value, either cells joined by spaces or one scalar, with whitespace
        /// runs collapsed.
        /// </summary>
        static string JoinCells(Dictionary<string, object> row) {
            object c = row != null && row.ContainsKey("c") ? row["c"] : null;
            string raw;
            var en = c as System.Collections.IEnumerable;
            if (en != null && !(c is string))
                raw = string.Join(" ", en.Cast<object>().Select(x => Convert.ToString(x ?? "")));
            else raw = Convert.ToString(c ?? "");
            return System.Text.RegularExpressions.Regex.Replace(raw, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Priority: with BmCodeField on, the first bounded dashed code in any row returns at once.
        /// Otherwise it takes the first row of letters, digits, ".", "-", "_" and spaces that has
        /// both a letter and a digit and at least 4 characters. Failing that, it uses the middle
        /// row (index 2 of 4 or 5 rows), cut to a code if one matches.
        /// </summary>
        public static string RowsLabel(List<Dictionary<string, object>> rows) {
            if (rows == null) return "";
            string best = "";
            foreach (var row in rows) {
                string line = JoinCells(row);
                if (line.Length == 0) continue;
                if (UiPrefs.BmCodeField && System.Text.RegularExpressions.Regex.IsMatch(line, @"\d{3,4}-[A-Z]{2,4}-\d{2,3}-\d{3,4}-[A-Z0-9]{2,5}-[A-Z]")) {
                    // The bounded match rejects a code with a letter, digit or dash directly
                    // before or after it.
                    var m = System.Text.RegularExpressions.Regex.Match(line, @"(?<![0-9A-Za-z-])\d{3,4}-[A-Z]{2,4}-\d{2,3}-\d{3,4}-[A-Z0-9]{2,5}-[A-Z](?![0-9A-Za-z-])");
                    if (m.Success) return m.Value;
                }
                if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^[0-9A-Za-z][0-9A-Za-z.\-_ ]*$")
                    && System.Text.RegularExpressions.Regex.IsMatch(line, "[A-Za-z]")
                    && System.Text.RegularExpressions.Regex.IsMatch(line, "[0-9]")
                    && line.Length >= 4) {
                    if (best.Length == 0) best = line;
                }
            }
            if (best.Length > 0) return best;
            if (rows.Count == 0) return "";
            string lab = JoinCells(rows[rows.Count / 2]);
            if (UiPrefs.BmCodeField && System.Text.RegularExpressions.Regex.IsMatch(lab, @"\d{3,4}-[A-Z0-9]{2,5}-")) {
                var m2 = System.Text.RegularExpressions.Regex.Match(lab, @"(?<![0-9A-Za-z-])\d{3,4}-[A-Z]{2,4}-\d{2,3}-\d{3,4}-[A-Z0-9]{2,5}-[A-Z](?![0-9A-Za-z-])");
                if (m2.Success) return m2.Value;
            }
            return lab;
        }
    }
}
