using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelsaTro.AppCore
{
    /// <summary>The takeoff of one support model: a row per component and the weight of one support.</summary>
    public class ZjCalcResult
    {
        /// <summary>名称, 规格, 材质, 单个用量, 总用量, 单位, 单重(kg), 总重(kg).</summary>
        public List<string[]> Rows = new List<string[]>();
        public double UnitWeight;
    }

    /// <summary>Weights of the BOM components (pipe-support takeoff).</summary>
    public static class ZjCalcCore
    {
        /// <summary>
        /// Usage of a component on one support, its unit and the weight of one unit: the weight
        /// the tables fixed for that usage, else the standard fastener weight of its spec (M16x140).
        /// </summary>
        public static void CompWeight(ZjComponent c, out double usage, out string unit, out double unitW)
        {
            usage = c != null && c.Qty.HasValue && c.Qty.Value > 0 ? c.Qty.Value : 1;
            unit = c == null ? "" : c.Unit ?? "";
            unitW = 0;
            if (c == null) return;
            if (c.FixedTotal.HasValue) { unitW = c.FixedTotal.Value / usage; return; }
            var m = Regex.Match(c.Spec ?? "", @"^(M\d+)(?:x(\d+))?", RegexOptions.IgnoreCase);
            if (!m.Success) return;
            string type = (c.Name ?? "").Contains("螺母") ? "nut" : (c.Name ?? "").Contains("垫") ? "washer"
                : (c.Name ?? "").Contains("化学") ? "chemical" : (c.Name ?? "").Contains("膨胀") ? "expansion" : "bolt";
            int len = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            unitW = FastenerTable.GetWeight(type, m.Groups[1].Value, len) ?? 0;
        }

        /// <summary>The takeoff of qty supports of a model; no rows for a model the tables don't cover.</summary>
        public static ZjCalcResult CalcOne(string model, int qty)
        {
            var res = new ZjCalcResult();
            int n = Math.Max(1, qty);
            var b = ZjBomCore.ComponentsFor(model);
            foreach (var c in b.Components)
            {
                double usage, unitW; string unit;
                CompWeight(c, out usage, out unit, out unitW);
                res.UnitWeight += usage * unitW;
                res.Rows.Add(new[] { c.Name, c.Spec, c.Mat, Num(usage), Num(usage * n), unit, Num(unitW), Num(usage * unitW * n) });
            }
            res.UnitWeight = Math.Round(res.UnitWeight, 2, MidpointRounding.AwayFromZero);
            return res;
        }

        static string Num(double v) { return Math.Round(v, 3, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>The kind of a component for the BOM's 组件名称 column, read from its spec.</summary>
    public static class ZjCompClass
    {
        public static string TypeOf(string name, string spec, string unit)
        {
            string s = (spec ?? "").Trim(), n = name ?? "";
            if (n.Contains("螺母")) return "螺母";
            if (n.Contains("垫圈") || n.Contains("垫片")) return "垫圈";
            if (Regex.IsMatch(s, @"^M\d+", RegexOptions.IgnoreCase)) return n.Contains("锚") || n.Contains("膨胀") || n.Contains("化学") ? "锚栓" : "螺栓";
            if (s.StartsWith("[") || s.Contains("×[") || s.StartsWith("2×[")) return "槽钢";
            if (s.StartsWith("L") || s.StartsWith("Z") || s.StartsWith("∠")) return "角钢";
            if (s.StartsWith("H") || s.StartsWith("1/2H")) return "H型钢";
            if (s.StartsWith("□")) return "方钢";
            if (Regex.IsMatch(s, @"^\d+(\.\d+)?x\d+(\.\d+)?x\d+(\.\d+)?$")) return "钢板";
            if (Regex.IsMatch(s, @"^\d+(\.\d+)?x\d+(\.\d+)?$")) return "钢管";
            return unit == "件" || unit == "套" ? "成品件" : "其它";
        }
    }
}
