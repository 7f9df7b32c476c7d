using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Corrections of OCR cell text: built-in look-alike fixes inside codes (3l6L→316L,
    /// S304O8→S30408), the dictionary's protected names (one wrong character is put right, an exact
    /// name is never touched) and its wrong→right terms (optionally only for some column kinds),
    /// plus per-row digit checks. A dictionary is {terms:[{wrong,right,enabled,kinds?}], protected:[…]}.
    /// </summary>
    public static class OcrFix
    {
        /// <summary>All corrections for one cell of a column kind: {text, hits}.</summary>
        public static Dictionary<string, object> FixCellEx(string text, string col, Dictionary<string, object> dict)
        {
            string s = text ?? "";
            int hits = 0;
            string b = BuiltIn(s);
            if (b != s) { s = b; hits++; }
            string best = null;
            foreach (string p in Protected(dict))
            {
                if (p == s) { best = null; break; }
                if (best == null && p.Length == s.Length && Distance1(p, s)) best = p;
            }
            if (best != null) return Result(best, hits + 1);
            var d = ApplyDict(s, dict, col);
            return Result(Convert.ToString(d["text"]), hits + Convert.ToInt32(d["hits"]));
        }

        /// <summary>The dictionary's enabled terms for this column kind, outside protected names: {text, hits}.</summary>
        public static Dictionary<string, object> ApplyDict(string text, Dictionary<string, object> dict, string col)
        {
            string s = text ?? "";
            int hits = 0;
            var prot = Protected(dict).Where(p => p.Length > 0).ToList();
            foreach (var t in List(dict, "terms").OfType<Dictionary<string, object>>())
            {
                string wrong = Str(t, "wrong"), right = Str(t, "right");
                if (wrong.Length == 0 || wrong == right || (t.ContainsKey("enabled") && !Convert.ToBoolean(t["enabled"]))) continue;
                var kinds = List(t, "kinds").Select(k => Convert.ToString(k)).ToList();
                if (kinds.Count > 0 && !kinds.Contains(col)) continue;
                var sb = new StringBuilder();
                int i = 0;
                for (int at = s.IndexOf(wrong, StringComparison.Ordinal); at >= 0; at = s.IndexOf(wrong, i, StringComparison.Ordinal))
                {
                    bool inside = prot.Any(p => Covers(s, p, at, wrong.Length));
                    sb.Append(s, i, at - i).Append(inside ? wrong : right);
                    if (!inside) hits++;
                    i = at + wrong.Length;
                }
                s = sb.Append(s.Substring(i)).ToString();
            }
            return Result(s, hits);
        }

        /// <summary>
        /// Digit checks of one row by column kind: a quantity must be a positive number, a sequence
        /// number should follow the previous row's, a size should hold no letter that looks like a
        /// digit between digits. {errs:[{col,msg}], warns:[{col,msg}]}.
        /// </summary>
        public static Dictionary<string, object> RowChecks(List<string> cells, List<string> kinds, double? prevPos)
        {
            var errs = new List<object>();
            var warns = new List<object>();
            for (int c = 0; c < (cells ?? new List<string>()).Count; c++)
            {
                string v = (cells[c] ?? "").Trim();
                string k = kinds != null && c < kinds.Count ? kinds[c] : "desc";
                if (v.Length == 0) continue;
                double n;
                if (k == "qty")
                {
                    if (!double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n)) errs.Add(Msg(c, "数量不是数字：" + v));
                    else if (n <= 0) warns.Add(Msg(c, "数量为 " + v));
                }
                else if (k == "no")
                {
                    int p;
                    if (!int.TryParse(v, out p)) { if (Regex.IsMatch(v, @"^\d+[lIOo]\d*$|^[lIOo]\d+$")) warns.Add(Msg(c, "序号含易混字符：" + v)); }
                    else if (prevPos.HasValue && p != prevPos.Value + 1) warns.Add(Msg(c, "序号不连续：" + prevPos.Value + " → " + p));
                }
                else if (k == "size" && BuiltIn(v) != v) warns.Add(Msg(c, "规格含易混字符：" + v));
            }
            return new Dictionary<string, object> { { "errs", errs }, { "warns", warns } };
        }

        /// <summary>A letter that looks like a digit (l I | → 1, O o → 0) between two digits becomes that digit.</summary>
        private static string BuiltIn(string s)
        {
            var a = s.ToCharArray();
            for (int i = 1; i + 1 < a.Length; i++)
            {
                if (!char.IsDigit(a[i - 1]) || !char.IsDigit(a[i + 1])) continue;
                if (a[i] == 'l' || a[i] == 'I' || a[i] == '|') a[i] = '1';
                else if (a[i] == 'O' || a[i] == 'o') a[i] = '0';
            }
            return new string(a);
        }

        private static bool Covers(string s, string p, int at, int len)
        {
            for (int q = s.IndexOf(p, StringComparison.Ordinal); q >= 0; q = s.IndexOf(p, q + 1, StringComparison.Ordinal))
                if (q <= at && at + len <= q + p.Length) return true;
            return false;
        }

        private static bool Distance1(string a, string b)
        {
            int diff = 0;
            for (int i = 0; i < a.Length && diff < 2; i++) if (a[i] != b[i]) diff++;
            return diff == 1;
        }

        private static IEnumerable<string> Protected(Dictionary<string, object> dict) { return List(dict, "protected").Select(o => Convert.ToString(o) ?? ""); }
        private static IEnumerable<object> List(Dictionary<string, object> d, string k)
        {
            var e = d != null && d.ContainsKey(k) ? d[k] as IEnumerable : null;
            return e == null || e is string ? new object[0] : e.Cast<object>();
        }
        private static string Str(Dictionary<string, object> d, string k) { return d.ContainsKey(k) ? Convert.ToString(d[k]) ?? "" : ""; }
        private static Dictionary<string, object> Msg(int col, string msg) { return new Dictionary<string, object> { { "col", col }, { "msg", msg } }; }
        private static Dictionary<string, object> Result(string text, int hits) { return new Dictionary<string, object> { { "text", text }, { "hits", hits } }; }
    }
}
