/*
 * Estimates welding consumable weights for each pipe butt weld from spreadsheet rows given as
 * arrays of cell strings. ParseRows finds a header row, maps columns by alias, turns each
 * non-blank line into a WeldMatRow and calls CalcOne on it. CalcOne resolves wall thickness from a
 * millimetre value or a schedule lookup, picks a groove, and derives the weld cross-section and
 * girth length. It converts these to deposited mass, then splits that mass between electrode and
 * wire by process. ResultAoa writes the results beside the same non-blank lines in the same order,
 * so it must get the results ParseRows produced for that sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TelsaTro.AppCore
{
    public static class WeldMatCore
    {
        /// <summary>
        /// Builds a name-to-value map from alternating key/value arguments; a trailing unpaired
        /// argument is ignored and a repeated key keeps the last value.
        /// </summary>
        static Dictionary<string, double> D(params object[] kv)
        {
            var d = new Dictionary<string, double>();
            for (int i = 0; i + 1 < kv.Length; i += 2)
                d[Convert.ToString(kv[i])] = Convert.ToDouble(kv[i + 1], CultureInfo.InvariantCulture);
            return d;
        }
        /// <summary>
        /// A-series size keys mapped to outside diameter in mm; used both to recover the size from
        /// an entered OD and to print the reference sheet.
        /// </summary>
        static readonly Dictionary<string, double> AOd = new Dictionary<string, double>
        {
            {"1/8",10.3},{"1/4",13.7},{"3/8",17.1},{"1/2",21.3},{"3/4",26.7},{"1",33.4},
            {"1 1/4",42.2},{"1 1/2",48.3},{"2",60.3},{"2 1/2",73.0},{"3",88.9},{"3 1/2",101.6},
            {"4",114.3},{"5",141.3},{"6",168.3},{"8",219.1},{"10",273.1},{"12",323.8},
            {"14",355.6},{"16",406.4},{"18",457.2},{"20",508.0},{"22",558.8},{"24",609.6}
        };
        /// <summary>
        /// Only RefSheet reads this table.
        /// </summary>
        static readonly Dictionary<string, double> BOd = new Dictionary<string, double>
        {
            {"DN15",18},{"DN20",25},{"DN25",32},{"DN32",38},{"DN40",45},{"DN50",57},
            {"DN65",76},{"DN80",89},{"DN100",108},{"DN125",133},{"DN150",159},{"DN200",219},
            {"DN250",273},{"DN300",325},{"DN350",377},{"DN400",426},{"DN450",478},{"DN500",529},
            {"DN600",630},{"DN700",720},{"DN800",820},{"DN900",920},{"DN1000",1020},{"DN1200",1220},
            {"DN1400",1420},{"DN1600",1620},{"DN1800",1820},{"DN2000",2020}
        };
        /// <summary>
        /// Wall thickness in mm by size, then by schedule label. Sizes without a row here, such as
        /// 1/8 or 22, have no lookup. A label missing from a size's row makes ResolveWall throw
        /// with the labels that row does have.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, double>> ASch = new Dictionary<string, Dictionary<string, double>>
        {
            {"1/2",D("10",2.11,"30",2.41,"STD",2.77,"40",2.77,"XS",3.73,"80",3.73,"160",4.78,"XXS",7.47)},
            {"3/4",D("10",2.11,"30",2.41,"STD",2.87,"40",2.87,"XS",3.91,"80",3.91,"160",5.56,"XXS",7.82)},
            {"1",D("10",2.77,"30",2.9,"STD",3.38,"40",3.38,"XS",4.55,"80",4.55,"160",6.35,"XXS",9.09)},
            {"1 1/4",D("10",2.77,"30",2.97,"STD",3.56,"40",3.56,"XS",4.85,"80",4.85,"160",6.35,"XXS",9.7)},
            {"1 1/2",D("10",2.77,"30",3.18,"STD",3.68,"40",3.68,"XS",5.08,"80",5.08,"160",7.14,"XXS",10.15)},
            {"2",D("10",2.77,"30",3.18,"STD",3.91,"40",3.91,"XS",5.54,"80",5.54,"160",8.74,"XXS",11.07)},
            {"2 1/2",D("10",3.05,"30",4.78,"STD",5.16,"40",5.16,"XS",7.01,"80",7.01,"160",9.53,"XXS",14.02)},
            {"3",D("10",3.05,"30",4.78,"STD",5.49,"40",5.49,"XS",7.62,"80",7.62,"160",11.13,"XXS",15.25)},
            {"3 1/2",D("10",3.05,"30",4.78,"STD",5.74,"40",5.74,"XS",8.08,"80",8.08)},
            {"4",D("10",3.05,"30",4.78,"STD",6.02,"40",6.02,"XS",8.56,"80",8.56,"100",11.13,"120",13.49,"160",17.12,"XXS",17.12)},
            {"5",D("10",3.4,"STD",6.55,"40",6.55,"XS",9.53,"80",9.53,"120",12.7,"160",15.88,"XXS",19.05)},
            {"6",D("10",3.4,"STD",7.11,"40",7.11,"XS",10.97,"80",10.97,"120",14.27,"160",18.26,"XXS",21.95)},
            {"8",D("10",3.76,"20",6.35,"30",7.04,"STD",8.18,"40",8.18,"60",10.31,"XS",12.7,"80",12.7,"100",15.09,"120",18.26,"140",20.62,"160",23.01,"XXS",22.23)},
            {"10",D("10",4.19,"20",6.35,"30",7.8,"STD",9.27,"40",9.27,"60",12.7,"80",15.09,"100",18.26,"120",21.44,"140",25.4,"160",28.58,"XXS",25.4)},
            {"12",D("10",4.57,"20",6.35,"30",8.38,"STD",9.53,"40",10.31,"60",14.27,"XS",12.7,"80",17.48,"100",21.44,"120",25.4,"140",28.58,"160",33.32,"XXS",25.4)},
            {"14",D("10",6.35,"20",7.92,"30",9.53,"STD",9.53,"40",11.13,"60",15.09,"XS",12.7,"80",19.05,"100",23.83,"120",27.79,"140",31.75,"160",35.71)},
            {"16",D("10",6.35,"20",7.92,"30",9.53,"STD",9.53,"40",12.7,"60",16.66,"XS",12.7,"80",21.44,"100",26.19,"120",30.96,"140",36.53,"160",40.19)},
            {"18",D("10",6.35,"20",7.92,"30",11.13,"STD",9.53,"40",14.27,"60",19.05,"XS",12.7,"80",23.83,"100",31.75,"120",34.93,"140",39.67,"160",45.24)},
            {"20",D("10",6.35,"20",9.53,"30",12.7,"STD",9.53,"40",15.09,"60",20.62,"XS",12.7,"80",26.19,"100",32.54,"120",38.1,"140",44.45,"160",50.01)},
            {"24",D("10",6.35,"20",9.53,"30",14.27,"STD",9.53,"40",17.48,"60",24.61,"XS",12.7,"80",30.96,"100",38.89,"120",46.02,"140",52.37,"160",59.54)}
        };
        /// <summary>
        /// Density per material in g/cm³, as the guide sheet states; its keys are also the only
        /// accepted material texts.
        /// </summary>
        static readonly Dictionary<string, double> Materials = new Dictionary<string, double> { { "碳钢", 7.85 }, { "不锈钢", 7.93 }, { "合金钢", 7.85 } };
        /// <summary>
        /// The only accepted process texts; anything other than the first two falls into CalcOne's
        /// all-wire branch.
        /// </summary>
        static readonly string[] Processes = { "SMAW", "GTAW+SMAW", "GTAW全氩", "GMAW" };
        public static readonly string[] Hdr = { "序号", "外径系列", "外径", "壁厚标准", "壁厚", "材质", "焊接工艺方案", "坡口型式", "焊缝宽度c", "备注" };
        /// <summary>
        /// Appended after the header width by ResultAoa, in this order.
        /// </summary>
        public static readonly string[] ResultCols = { "焊条Φ3.2(kg)", "焊条Φ4.0(kg)", "焊丝Φ2.0(kg)", "状态", "错误信息" };
        /// <summary>
        /// Maps each internal field key to the header texts it accepts; FindCol compares both sides
        /// after NormCell, so spacing and full-width brackets do not matter.
        /// </summary>
        static readonly Dictionary<string, string[]> Aliases = new Dictionary<string, string[]>
        {
            {"no",new[]{"序号"}},{"series",new[]{"外径系列","系列"}},{"od",new[]{"外径","OD","外径(mm)"}},
            {"wallStd",new[]{"壁厚标准"}},{"wallText",new[]{"壁厚","壁厚/Sch","壁厚(Sch)","壁厚 SCH"}},
            {"material",new[]{"材质"}},{"process",new[]{"焊接工艺方案","工艺方案","工艺"}},
            {"groove",new[]{"坡口型式","坡口"}},{"c",new[]{"焊缝宽度c","焊缝宽度c(mm)","焊缝宽度","c"}},
            {"note",new[]{"备注"}}
        };
        /// <summary>
        /// In the formulas below, B enters as a constant width, P is subtracted from the thickness,
        /// A is an angle in degrees halved before the tangent, and H scales the c term of the area.
        /// </summary>
        sealed class GrooveSpec { public string Name; public double B, P, A, H; }
        static readonly Dictionary<string, GrooveSpec> Grooves = new Dictionary<string, GrooveSpec>
        {
            {"I",new GrooveSpec{Name="I形",B=2.0,P=0,A=0,H=1.0}},
            {"V",new GrooveSpec{Name="V形",B=2.5,P=1.5,A=60,H=1.5}},
            {"X",new GrooveSpec{Name="X形",B=3.0,P=2.0,A=60,H=2.0}}
        };

        static double TanDeg(double d) { return Math.Tan(d * Math.PI / 180.0); }
        /// <summary>
        /// Math.Round without a mode rounds midpoints to even, so ties at the fourth decimal go to
        /// the even third digit.
        /// </summary>
        static double Round3(double x) { return Math.Round(x * 1000.0) / 1000.0; }

        static string NormSchText(string s)
        {
            string v = (s ?? "").ToUpperInvariant().Replace(" ", "");
            // Reduces a schedule entry to a table key. "Sch 40" and "SCH.40" both become "40", and
            // "XS" is kept. Any value starting with DN becomes empty, so it matches no key.
            v = Regex.Replace(v, @"^SCH\.?", ""); v = Regex.Replace(v, @"^SC", ""); v = Regex.Replace(v, @"^DN.*$", "");
            return v;
        }
        static string FindNpsByOd(double od)
        {
            // Returns the size whose OD lies within 0.45 mm of the input, or null. Because ties
            // use <=, a later table entry wins at an equal distance. Example: 219.0 matches "8"
            // (219.1).
            string best = null; double bestD = 0.45;
            foreach (var kv in AOd)
            {
                double diff = Math.Abs(kv.Value - od);
                if (diff <= bestD) { bestD = diff; best = kv.Key; }
            }
            return best;
        }
        /// <summary>
        /// Text containing 国 or GB reads WallText as millimetres with non-numeric characters
        /// stripped, so "6.35mm" gives 6.35. Otherwise, text containing 美 or SCH looks the
        /// thickness up by size and schedule. The GB test runs first, how is set only on success,
        /// and every failure throws a message that CalcOne reports.
        /// </summary>
        static double ResolveWall(WeldMatRow r, double od, out string how)
        {
            string std = (r.WallStd ?? "").Trim();
            if (std.IndexOf("国") >= 0 || std.IndexOf("GB", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                double mm;
                if (!double.TryParse(Regex.Replace(r.WallText ?? "", @"[^\d.\-]", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out mm) || mm <= 0) throw new Exception("壁厚必须填大于 0 的毫米数");
                how = "国标 " + mm + "mm"; return mm;
            }
            if (std.IndexOf("美") >= 0 || std.IndexOf("SCH", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A Series containing B is refused before any lookup.
                if (((r.Series ?? "").IndexOf("B") >= 0)) throw new Exception("美标 Sch 仅适配 A 系列外径，B 系列请改填国标壁厚(mm)");
                string nps = FindNpsByOd(od);
                if (nps == null) throw new Exception("外径 " + od + " 不在 A 系列表内（NPS 1/8\"~24\"）");
                string sch = NormSchText(r.WallText);
                Dictionary<string, double> row; double t;
                if (!(ASch.TryGetValue(nps, out row) && row != null && row.TryGetValue(sch, out t)))
                {
                    string opts = row == null ? "无" : String.Join("/", row.Keys);
                    throw new Exception("该管径(" + nps + "\", OD" + AOd[nps] + ")无 " + (r.WallText ?? "(空)") + "；可选 Sch: " + opts);
                }
                // Numeric schedules are prefixed with Sch in the description; STD, XS and XXS stay
                // as they are.
                string tag = (sch == "STD" || sch == "XS" || sch == "XXS") ? sch : ("Sch" + sch);
                how = "美标 " + tag + "=" + t + "mm"; return t;
            }
            throw new Exception("壁厚标准只能填「国标」或「美标」");
        }
        /// <summary>
        /// An explicit letter wins, tested in the order I, X, V, so text containing several
        /// resolves to the first found in that order. Fillet text throws. With nothing given,
        /// thickness decides: δ≤4 gives I, δ up to 26 gives V, thicker gives X, so 6.35 mm gives V.
        /// </summary>
        static string PickGroove(WeldMatRow r, double delta)
        {
            string g = (r.Groove ?? "").Trim();
            if (g.IndexOf("I") >= 0) return "I";
            if (g.IndexOf("X") >= 0) return "X";
            if (g.IndexOf("V") >= 0) return "V";
            if (g.IndexOf("角") >= 0 || g.IndexOf("fillet", StringComparison.OrdinalIgnoreCase) >= 0) throw new Exception("角焊缝 V1.0 未开放，请选 I/V/X 或留空");
            return delta <= 4.0 ? "I" : (delta <= 26.0 ? "V" : "X");
        }
        static double GrooveWidth(string g, double delta, GrooveSpec gp)
        {
            if (g == "I") return delta + 4.0;
            if (g == "X") return gp.B + (delta - gp.P) * TanDeg(gp.A / 2.0);
            return gp.B + 2.0 * (delta - gp.P) * TanDeg(gp.A / 2.0);
        }
        /// <summary>
        /// Cross-section in mm² is the gap strip B×δ, plus the bevel term (δ−P)²·tan(A/2), halved
        /// for X, plus a cap term 2Hc/3, doubled for X. Example, V with δ=6.35 and c=10: 15.875 +
        /// 13.581 + 10 = 39.456.
        /// </summary>
        static double GrooveArea(string g, double delta, GrooveSpec gp, double c)
        {
            double R = gp.B, P = gp.P, ang = gp.A, H = gp.H;
            if (g == "I") return R * delta + 2.0 * H * c / 3.0;
            if (g == "V") return R * delta + (delta - P) * (delta - P) * TanDeg(ang / 2.0) + 2.0 * H * c / 3.0;
            return R * delta + (delta - P) * (delta - P) * TanDeg(ang / 2.0) / 2.0 + 4.0 * H * c / 3.0;
        }
        /// <summary>
        /// Share of the deposit assigned to the root, falling as the wall thickens; 6.35 mm gives
        /// 0.20.
        /// </summary>
        static double RootRatio(double delta)
        {
            if (delta <= 6.0) return 0.30;
            if (delta <= 12.0) return 0.20;
            if (delta <= 20.0) return 0.12;
            return 0.08;
        }

        /// <summary>
        /// Checks run in order: OD, wall, wall against OD, material, process. The first failure
        /// throws, and the result carries Ok=false and the message, with its weight fields left at
        /// 0.
        /// </summary>
        public static WeldMatResult CalcOne(WeldMatRow r)
        {
            var res = new WeldMatResult();
            try
            {
                double od;
                // Non-numeric characters are stripped before parsing, so "219.1mm" reads as 219.1.
                if (!double.TryParse(Regex.Replace(r.Od ?? "", @"[^\d.\-]", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out od) || od <= 0) throw new Exception("外径必须大于 0");
                string how; double delta = ResolveWall(r, od, out how);
                // A wall of half the OD or more would leave no bore, so it is rejected.
                if (delta >= od / 2.0) throw new Exception("壁厚 " + delta + "mm 超出管径合理范围");
                string mat = (r.Material ?? "").Trim();
                if (!Materials.ContainsKey(mat)) throw new Exception("材质只能填：碳钢 / 不锈钢 / 合金钢");
                string proc = (r.Process ?? "").Trim();
                if (Array.IndexOf(Processes, proc) < 0) throw new Exception("工艺方案只能填：" + String.Join(" / ", Processes));
                string gr = PickGroove(r, delta);
                GrooveSpec gp = Grooves[gr];
                double cw; bool cOk = double.TryParse(Regex.Replace(r.C ?? "", @"[^\d.\-]", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out cw);
                // An entered c is used only when it parses to a positive number; blank, zero or
                // negative falls back to the groove geometry.
                double c = (cOk && cw > 0) ? cw : GrooveWidth(gr, delta, gp);
                double area = GrooveArea(gr, delta, gp, c);
                // Girth length uses the mean diameter OD−δ; for the sample row π×212.75 ≈ 668.38
                // mm.
                double length = Math.PI * (od - delta);
                // mm² × mm gives mm³, and multiplying by density in g/cm³ and 1e-6 gives kg.
                // Sample row (OD 219.1, Sch20 = 6.35, V, c = 10, carbon steel): 39.456 × 668.38 ×
                // 7.85 × 1e-6 ≈ 0.2070 kg.
                double w0 = area * length * Materials[mat] * 1e-6;
                double loss = 0.44;
                // Electrode weight grossed up for a 0.44 loss: 0.2070 / 0.56 ≈ 0.3697 kg.
                double w1 = w0 / (1.0 - loss);
                double wire = w0 * 1.05;
                double root = RootRatio(delta);
                // SMAW splits the electrode weight between the 3.2 and 4.0 sizes by root share.
                // GTAW+SMAW puts the root share on wire with 5% extra and the rest on 4.0
                // electrode; for the sample this gives E40 0.296 and W20 0.043. The other
                // processes use wire only.
                if (proc == "SMAW")
                {
                    res.E32 = Round3(w1 * root); res.E40 = Round3(w1 * (1.0 - root)); res.W20 = 0;
                }
                else if (proc == "GTAW+SMAW")
                {
                    res.E32 = 0; res.E40 = Round3(w1 * (1.0 - root)); res.W20 = Round3(w0 * root * 1.05);
                }
                else { res.E32 = 0; res.E40 = 0; res.W20 = Round3(wire); }
                res.Ok = true; res.Delta = Round3(delta); res.GrooveName = gp.Name; res.C = Round3(c);
                res.Area = Round3(area); res.W0 = Round3(w0);
            }
            catch (Exception e) { res.Ok = false; res.Err = e.Message; }
            return res;
        }

        public static List<string[]> DataSheet()
        {
            // Cloned so edits to the returned header leave Hdr unchanged; the second row is the
            // sample traced in CalcOne.
            var rows = new List<string[]> { (string[])Hdr.Clone() };
            rows.Add(new[] { "1", "A系列", "219.1", "美标", "Sch20", "碳钢", "GTAW+SMAW", "V形", "10", "示例行，可删" });
            return rows;
        }

        /// <summary>
        /// One instruction line per row, with blank single-cell rows as spacers. Its figures
        /// (groove thresholds, 0.44, 5%, densities, root shares) are literal text that does not
        /// follow the constants in CalcOne, so both must change together.
        /// </summary>
        public static List<string[]> GuideSheet()
        {
            var g = new List<string[]>();
            g.Add(new[] { "焊材用量填写说明（V1.0）" });
            g.Add(new[] { "" });
            g.Add(new[] { "一、怎么填" });
            g.Add(new[] { "1. 只填「数据录入」工作表；每一行 = 一道口，多道同规格请复制多行。" });
            g.Add(new[] { "2. 带 * 的列必填；下拉列请照抄下列允许值，表外文字该行会标红、不参与计算。" });
            g.Add(new[] { "3. 外径与壁厚必须配套：先选「外径系列」，再选「壁厚标准」。" });
            g.Add(new[] { "4. 壁厚·国标：直接填实际毫米数（如 6.35，不要带 mm）。" });
            g.Add(new[] { "5. 壁厚·美标：填 Sch 等级（如 Sch20 / Sch40 / Sch80 / STD / XS / XXS），程序按管径自动换算。" });
            g.Add(new[] { "6. 坡口型式可留空：留空时程序按壁厚自动判定（δ≤4 I形 / 4<δ≤26 V形 / δ>26 X形）。" });
            g.Add(new[] { "7. 焊缝宽度c 可留空：留空按坡口几何推算；有 WPS 实测值请直接填（金标算例 c=10）。" });
            g.Add(new[] { "" });
            g.Add(new[] { "二、允许值" });
            g.Add(new[] { "外径系列：A系列（英制大外径，ASME B36.10M） / B系列（公制小外径，GB/T 1047）" });
            g.Add(new[] { "壁厚标准：国标（填mm） / 美标（填Sch号）" });
            g.Add(new[] { "材质：碳钢 / 不锈钢 / 合金钢" });
            g.Add(new[] { "焊接工艺方案：SMAW（全焊条） / GTAW+SMAW（氩弧打底+焊条填充） / GTAW全氩 / GMAW（气保焊）" });
            g.Add(new[] { "坡口型式：I形 / V形 / X形（留空自动）" });
            g.Add(new[] { "" });
            g.Add(new[] { "三、结果列（程序回写，客户不用填）" });
            g.Add(new[] { "焊条Φ3.2(kg)、焊条Φ4.0(kg)、焊丝Φ2.0(kg)、状态、错误信息" });
            g.Add(new[] { "" });
            g.Add(new[] { "四、口径说明（估算，以项目 WPS/PQR 为准）" });
            g.Add(new[] { "环缝长度取中径周长 L=π(OD−δ)；焊条损失系数 0.44；焊丝损耗 5%；" });
            g.Add(new[] { "密度：碳钢/合金钢 7.85、不锈钢 7.93 g/cm³；打底比例按壁厚 0.30/0.20/0.12/0.08。" });
            g.Add(new[] { "标准依据：ASME B36.10M/B36.19M、GB/T 1047、GB/T 17395、GB 50236、SH/T 3501。" });
            g.Add(new[] { "" });
            g.Add(new[] { "五、常见错误" });
            g.Add(new[] { "外径不在A/B系列表 / Sch号与管径不匹配 / 材质为空或表外值 / 壁厚≤0 或 ≥外径一半 / 工艺方案表外值。" });
            return g;
        }

        /// <summary>
        /// Builds three tables: A sizes, B sizes, then a schedule grid with one row per A size. A
        /// grid cell is blank where ASch has no row for that size or no value for that schedule.
        /// </summary>
        public static List<string[]> RefSheet()
        {
            var r = new List<string[]>();
            r.Add(new[] { "A 系列外径（ASME B36.10M，mm）" });
            r.Add(new[] { "NPS(in)", "OD(mm)" });
            foreach (var kv in AOd) r.Add(new[] { kv.Key, kv.Value.ToString(CultureInfo.InvariantCulture) });
            r.Add(new[] { "" });
            r.Add(new[] { "B 系列外径（GB/T 1047 公制，mm）" });
            r.Add(new[] { "公称", "OD(mm)" });
            foreach (var kv in BOd) r.Add(new[] { kv.Key, kv.Value.ToString(CultureInfo.InvariantCulture) });
            r.Add(new[] { "" });
            r.Add(new[] { "美标 Sch 壁厚（mm，节选；未收录请改填国标实际壁厚）" });
            string[] schCols = { "10", "20", "30", "40", "60", "80", "100", "120", "140", "160", "STD", "XS", "XXS" };
            var schHdr = new List<string> { "NPS(in)", "OD(mm)" }; schHdr.AddRange(schCols);
            r.Add(schHdr.ToArray());
            foreach (string nps in AOd.Keys)
            {
                var line = new List<string> { nps, AOd[nps].ToString(CultureInfo.InvariantCulture) };
                Dictionary<string, double> row; if (!ASch.TryGetValue(nps, out row)) row = null;
                foreach (string s in schCols)
                {
                    double t;
                    line.Add(row != null && row.TryGetValue(s, out t) ? t.ToString(CultureInfo.InvariantCulture) : "");
                }
                r.Add(line.ToArray());
            }
            return r;
        }

        /// <summary>
        /// Removes ASCII and full-width spaces and turns full-width parentheses into ASCII ones, so
        /// header variants compare equal.
        /// </summary>
        static string NormCell(string v) { return (v ?? "").Replace(" ", "").Replace("　", "").Replace("（", "(").Replace("）", ")"); }
        /// <summary>
        /// For each alias key, records the first column whose normalized header equals one of its
        /// aliases; unmatched keys are absent. Matching is exact, which keeps 壁厚 and 壁厚标准 apart.
        /// </summary>
        public static Dictionary<string, int> FindCol(string[] headerArr)
        {
            var map = new Dictionary<string, int>();
            if (headerArr == null) return map;
            foreach (var kv in Aliases)
            {
                for (int c = 0; c < headerArr.Length; c++)
                {
                    string cell = NormCell(headerArr[c]);
                    if (cell.Length == 0) continue;
                    foreach (string a in kv.Value) if (cell == NormCell(a)) { map[kv.Key] = c; break; }
                    if (map.ContainsKey(kv.Key)) break;
                }
            }
            return map;
        }
        /// <summary>
        /// Returns an empty string when the key was not mapped or the line is shorter than the
        /// mapped column.
        /// </summary>
        internal static string CellAt(Dictionary<string, int> m, string k, string[] line) { int idx; return (m.TryGetValue(k, out idx) && idx < line.Length) ? line[idx] : ""; }

        /// <summary>
        /// Searches only the first 10 rows for a header, taking the first with both OD and wall
        /// columns. Blank lines are skipped without using a number, so RowNo counts data lines, and
        /// results[i] belongs to rows[i]. Rows are returned even when error is set.
        /// </summary>
        public static List<WeldMatRow> ParseRows(List<string[]> aoa, out int headerRow, out List<WeldMatResult> results, out string error)
        {
            results = new List<WeldMatResult>(); headerRow = -1; error = "";
            var rows = new List<WeldMatRow>();
            if (aoa == null || aoa.Count == 0) { error = "找不到「数据录入」工作表"; return rows; }
            Dictionary<string, int> map = null;
            for (int i = 0; i < Math.Min(aoa.Count, 10); i++)
            {
                var m = FindCol(aoa[i]);
                if (m.ContainsKey("od") && m.ContainsKey("wallText")) { headerRow = i; map = m; break; }
            }
            if (headerRow < 0) { error = "表头识别失败：找不到「外径」「壁厚」列（请用导出的模板填写）"; return rows; }
            int seq = 0;
            for (int r = headerRow + 1; r < aoa.Count; r++)
            {
                string[] line = aoa[r] ?? new string[0];
                bool any = false; foreach (string c in line) if (!String.IsNullOrEmpty((c ?? "").Trim())) { any = true; break; }
                if (!any) continue; seq++;
                var row = new WeldMatRow { RowNo = seq,
                    Series = CellAt(map, "series", line), Od = CellAt(map, "od", line), WallStd = CellAt(map, "wallStd", line),
                    WallText = CellAt(map, "wallText", line), Material = CellAt(map, "material", line), Process = CellAt(map, "process", line),
                    Groove = CellAt(map, "groove", line), C = CellAt(map, "c", line), Note = CellAt(map, "note", line) };
                rows.Add(row); results.Add(CalcOne(row));
            }
            if (rows.Count == 0) error = "「数据录入」里没有数据行";
            return rows;
        }

        public static List<string[]> ResultAoa(List<string[]> aoa, int headerRow, List<WeldMatResult> results)
        {
            // Works on copies of each row array, so the caller's sheet is left as it was.
            var outp = aoa.ConvertAll(r => (string[])(r ?? new string[0]).Clone());
            try
            {
                if (headerRow < 0 || headerRow >= outp.Count) return outp;
                int width = outp[headerRow].Length;
                // Result headings start at the header's length, and each data line is padded to
                // that width first, so results line up even under short lines.
                var hdr = new List<string>(outp[headerRow]); while (hdr.Count < width) hdr.Add(""); hdr.AddRange(ResultCols);
                outp[headerRow] = hdr.ToArray();
                int ri = 0;
                for (int r = headerRow + 1; r < outp.Count; r++)
                {
                    var line = new List<string>(outp[r] ?? new string[0]);
                    bool any = line.Any(c => !String.IsNullOrEmpty((c ?? "").Trim()));
                    if (!any) continue;
                    // Results are consumed in the same non-blank-line order ParseRows used; lines
                    // beyond the last result stay untouched.
                    if (ri >= results.Count) break;
                    WeldMatResult res = results[ri++];
                    while (line.Count < width) line.Add("");
                    line.Add(res.Ok ? res.E32.ToString("0.000") : "");
                    line.Add(res.Ok ? res.E40.ToString("0.000") : "");
                    line.Add(res.Ok ? res.W20.ToString("0.000") : "");
                    line.Add(res.Ok ? "成功" : "失败");
                    line.Add(res.Ok ? "" : res.Err);
                    outp[r] = line.ToArray();
                }
            }
            catch { }
            // An exception inside the loop leaves the rows processed so far in place and the copy
            // is returned anyway.
            return outp;
        }

        /// <summary>
        /// Uses local time, so the stamp follows the machine's clock and time zone.
        /// </summary>
        public static string FileStamp() { return DateTime.Now.ToString("yyyyMMdd"); }
    }
}
