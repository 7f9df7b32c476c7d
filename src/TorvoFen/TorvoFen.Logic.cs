/*
 * Applies batch edits from the properties form to weld annotations and builds new annotations.
 * ApplyBatchEdits walks the list once and changes each annotation at most once. It writes the text
 * fields only to selected annotations. The "all" flags let size, line width, font size and colours
 * reach unselected plain welds, and the method then returns counts. BuildWeldObject fills a new
 * Weld from a template when one is given, otherwise from WeldSettings, and calls
 * GenerateUniqueCode when the caller supplies no code.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace TorvoFen
{
    /// <summary>
    /// Input for ApplyBatchEdits. Every string left as "" means that field is not touched, and each
    /// *All flag widens its matching style field to unselected annotations.
    /// </summary>
    public class BatchParams
    {
        public HashSet<string> SelectedIds = new HashSet<string>();
        public bool SizeAll, LineWidthAll, FontSizeAll, ColorAll, TextColorAll;
        /// <summary>原始选中数。“编号”一格只在单选(=1)时才写；缺省(-1)→SelectedIds 数。</summary>
        public int RawSelectedCount = -1;
        public string Prefix = "", Suffix = "", NumVal = "", Border = "", LineNumber = "", Spec = "", Material = "", Thickness = "", Remark = "";
        public string Size = "", LineWidth = "", FontSizeVal = "", ColorVal = "", TextColorVal = "";
        /// <summary>组合图形标注判定：(a) => Classification.IsShapeAnno(a)。</summary>
        public Func<Weld,bool> IsShape = a => false;
        /// <summary>随机颜色：() => 一个预设色。</summary>
        public Func<string> PickRandom = () => "";
    }
    public class BatchResult
    {
        /// <summary>Hit = 被修改的标注数；AllHit = 其中未选中、仅按“全部”选项修改的标注数。</summary>
        public int Hit, AllHit;
    }
    public static class BatchEdit
    {
        /// <summary>
        /// Size is held to 16..80 and line width to 1..10. For example, a typed size of 100 becomes
        /// 80 and a line width of 0 becomes 1.
        /// </summary>
        static double ClampSize(double v) { return Math.Max(16, Math.Min(80, v)); }
        static double ClampLW(double v) { return Math.Max(1, Math.Min(10, v)); }
        /// <summary>
        /// Only whole numbers parse. Input such as "12.5" or "abc" gives null, which leaves Size
        /// and LineWidth unchanged but sets FontSize to 0.
        /// </summary>
        static int? ParseInt(string s) { int v; return int.TryParse(s, out v) ? (int?)v : null; }
        public static BatchResult ApplyBatchEdits(List<Weld> list, BatchParams p)
        {
            var r = new BatchResult();
            foreach (var a in list ?? new List<Weld>())
            {
                bool hitSel = p.SelectedIds.Contains(a.Id);
                // The "all" options reach only annotations that are not external and that IsShape
                // rejects. Selected annotations are edited whatever their kind.
                bool isBorder = a.External != true && p.IsShape(a) == false;
                bool wantColor = p.ColorVal != "" && (hitSel || (p.ColorAll && isBorder));
                bool wantTextColor = p.TextColorVal != "" && (hitSel || (p.TextColorAll && isBorder));
                bool wantSize = p.Size != "" && (hitSel || (p.SizeAll && isBorder));
                bool wantLW = p.LineWidth != "" && (hitSel || (p.LineWidthAll && isBorder));
                bool wantFont = p.FontSizeVal != "" && (hitSel || (p.FontSizeAll && isBorder));
                // Annotations that are neither selected nor reached by any "all" option are
                // skipped, so every annotation past this line counts as a hit.
                if (!hitSel && !wantSize && !wantLW && !wantFont && !wantColor && !wantTextColor) continue;
                r.Hit++;
                // Because of the skip above, every unselected annotation reaching this line
                // increments AllHit.
                if (!hitSel && (wantSize || wantLW || wantFont || wantColor || wantTextColor)) r.AllHit++;

                if (hitSel)
                {
                    // The number is written only when exactly one annotation was selected. With
                    // several selected, NumVal is ignored.
                    int selCount = p.RawSelectedCount >= 0 ? p.RawSelectedCount : p.SelectedIds.Count;
                    if (p.NumVal != "" && selCount == 1)
                    {
                        string v = (p.NumVal ?? "").Trim();
                        if (v.Length > 0)
                        {
                            // All-digit input goes through int, so "007" is stored as "7" and "0"
                            // writes nothing. If the parse fails, Num stays as it was. Any other
                            // text, such as "A3", is stored as typed.
                            if (v.All(c => char.IsDigit(c)))
                            {
                                int n;
                                if (int.TryParse(v, out n) && n > 0) a.Num = n.ToString();
                            }
                            else { a.Num = v; }
                        }
                    }
                    if (p.Prefix != "") a.Prefix = p.Prefix;
                    if (p.Suffix != "") a.Suffix = p.Suffix;
                    if (p.Border != "") a.BorderStyle = p.Border;
                    if (p.LineNumber != "") a.LineNumber = p.LineNumber;
                    if (p.Spec != "") a.Spec = p.Spec;
                    if (p.Material != "") a.Material = p.Material;
                    if (p.Thickness != "") a.Thickness = p.Thickness;
                    if (p.Remark != "") a.Remark = p.Remark;
                    // The value "__random__" calls PickRandom once per annotation, so each hit
                    // annotation can get a different colour.
                    if (wantColor) a.Color = p.ColorVal == "__random__" ? p.PickRandom() : p.ColorVal;
                    if (wantTextColor) a.TextColor = p.TextColorVal;
                    // For a selected annotation the style fields apply whenever given, because
                    // hitSel already makes each want flag true.
                    if (p.Size != "") { double? v = ParseInt(p.Size); if (v != null) a.Size = ClampSize((double)v); }
                    if (p.LineWidth != "") { double? v = ParseInt(p.LineWidth); if (v != null) a.LineWidth = ClampLW((double)v); }
                    // A font size that is missing, not an integer or not positive stores 0.
                    if (p.FontSizeVal != "") { int? v = ParseInt(p.FontSizeVal); a.FontSize = (v != null && (double)v > 0) ? (double)v : 0; }
                }
                else
                {
                    // Unselected annotations get only the style fields their "all" flag allowed.
                    // Text fields such as prefix and spec stay as they are.
                    if (wantColor) a.Color = p.ColorVal == "__random__" ? p.PickRandom() : p.ColorVal;
                    if (wantTextColor) a.TextColor = p.TextColorVal;
                    if (wantSize) { double? v = ParseInt(p.Size); if (v != null) a.Size = ClampSize((double)v); }
                    if (wantLW) { double? v = ParseInt(p.LineWidth); if (v != null) a.LineWidth = ClampLW((double)v); }
                    if (wantFont) { int? v = ParseInt(p.FontSizeVal); a.FontSize = (v != null && (double)v > 0) ? (double)v : 0; }
                }
            }
            return r;
        }
    }

    public static class Numbering
    {
        /// <summary>下一个唯一码：扫 HK 后的数字，最大+1，补足4位。</summary>
        public static string GenerateUniqueCode(List<Weld> list)
        {
            // The pattern is not anchored, so the first "HK" followed by digits anywhere in a code
            // counts. Codes HK0003 and HK0010 give "HK0011", and a null or empty list gives
            // "HK0001". Values above 9999 are not cut: HK12345 leads to HK12346.
            int maxNum = 0;
            if (list != null)
            {
                foreach (var a in list)
                {
                    if (a != null && a.UniqueCode != null)
                    {
                        Match m = Regex.Match(a.UniqueCode, @"HK(\d+)");
                        if (m.Success)
                        {
                            int n = int.Parse(m.Groups[1].Value);
                            if (n > maxNum) maxNum = n;
                        }
                    }
                }
            }
            return "HK" + (maxNum + 1).ToString().PadLeft(4, '0');
        }
        static string T(string s) { return s ?? ""; }
        /// <summary>
        /// Returns v only when it is positive, so null, 0 or a negative value falls back.
        /// </summary>
        static double N(double? v, double fallback) { return (v != null && v > 0) ? (double)v : fallback; }

        /// <summary>按设置（或模板）建一个新焊口标注。</summary>
        public static Weld BuildWeldObject(BuildOpts o)
        {
            WeldSettings s = o.Settings;
            Weld t = o.Template;
            var w = new Weld();
            // The generated id is UTC ticks plus a random fraction, written as a double in "R"
            // format. At tick magnitude a double steps by 128, so the fraction is lost and ids made
            // within about 13 µs match; AnnotationSession.AddWeld suffixes an id already taken.
            w.Id = o.Id != null ? o.Id : (DateTime.UtcNow.Ticks + new Random().NextDouble()).ToString("R");
            w.UniqueCode = o.UniqueCode != null ? o.UniqueCode : GenerateUniqueCode(o.Annotations);
            w.Page = o.Page;
            // The number always comes from StartNum, even when a template is used.
            w.Num = s.StartNum.ToString();
            w.Prefix = t != null ? T(t.Prefix) : T(s.Prefix);
            w.Suffix = t != null ? T(t.Suffix) : T(s.Suffix);
            w.Remark = t != null ? T(t.Remark) : T(s.Remark);
            w.Spec = t != null ? T(t.Spec) : T(s.Spec);
            w.Material = t != null ? T(t.Material) : T(s.Material);
            w.Thickness = t != null ? T(t.Thickness) : T(s.Thickness);
            w.LineNumber = t != null ? T(t.LineNumber) : T(s.LineNumber);
            w.BorderStyle = t != null ? T(t.BorderStyle) : T(s.BorderStyle);
            w.HasLeader = s.LeaderStyle == "line";
            w.LeaderX = o.LeaderX;
            w.LeaderY = o.LeaderY;
            w.BubbleX = o.BubbleX;
            w.BubbleY = o.BubbleY;
            // Size is the template's if positive, else the settings default if positive, else 32.
            // Line width falls back the same way to 2. FontSize is copied from the template as is,
            // so a template font of 0 stays automatic.
            w.Size = t != null ? N(t.Size, N(s.DefaultSize, 32.0)) : N(s.DefaultSize, 32.0);
            w.LineWidth = t != null ? N(t.LineWidth, N(s.DefaultLineWidth, 2.0)) : N(s.DefaultLineWidth, 2.0);
            w.FontSize = t != null ? t.FontSize : (s.DefaultFontSize ?? 0);
            // The colour is the first non-empty of the preset, the template colour and the picked
            // colour. PickColor is called before FirstTruthy runs, even when the preset wins.
            w.Color = t != null
                ? FirstTruthy(o.PresetColor, t.Color, o.PickColor != null ? o.PickColor() : "")
                : FirstTruthy(o.PresetColor, o.PickColor != null ? o.PickColor() : "");
            // Without a template TextColor is null rather than "", so the text follows the border
            // colour.
            w.TextColor = t != null ? T(t.TextColor) : null;
            // In "none" mode the leader point is moved onto the bubble centre, which keeps the
            // rule that a weld without a leader has both points at the same place.
            if (s.LeaderStyle == "none")
            {
                w.HasLeader = false;
                w.LeaderX = o.BubbleX;
                w.LeaderY = o.BubbleY;
            }
            return w;
        }
        static string FirstTruthy(params string[] vals)
        {
            foreach (var v in vals) if (!string.IsNullOrEmpty(v)) return v;
            return "";
        }
    }
}
