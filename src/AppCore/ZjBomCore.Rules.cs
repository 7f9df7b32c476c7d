using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Row types of the HG/T 21629 tables in ZjBomCore.Tables.cs, and the rules that turn a support
    /// model code (family, then dash-separated parameters, e.g. G13-4-C-1880-509) into its bill of
    /// materials. Each component carries its usage for one support (metres of a section, pieces,
    /// sets) and, where the tables give it, the weight of that usage. A family the tables don't
    /// cover gives no components.
    /// </summary>
    public static partial class ZjBomCore
    {
        public class SubG { public string Spec; public double Kgm; public string Anchor; }
        /// <summary>Up to three sections (A, B, C) of a built-up member; B and C may be absent.</summary>
        public class SubI { public string A; public double Ak; public string B; public double Bk; public string C; public double Ck; }
        public class AnchorG { public double T; public string Anchor; public int AnchorL; public double AnchorKg; }
        public class Baseplate { public int Up; public int B; public int T; }
        public class Trunnion { public string Spec; public double Kgm; }
        public class E6Item { public string Name; public string Spec; public string Mat; public double Qty; public double Weight; public string Formula; }
        public class F17Row { public double[] D; public string Cap; public int MinL; }
        public class F3Base { public int Up; public int T; }
        public class J4Row { public int W; public int T; public double Kgm; public double Off; public string Bolt; public int Bt; }
        public class K1Row { public string Spec; public double Kgm; public int Len; public string Plate; }
        public class D15Row { public string A; public double Ak; public string B; public double Bk; public int Off; public int Gh; public double Gw; }
        public class E1Row { public string Plate; public string Liner; public string Spec; public double Kgm; }
        public class E2Row { public string Plate; public int H; public string Spec; public double Kgm; }
        public class T1Row { public string Bolt; public int A; public int T1; public int T2; public int T3; }
        public class T2Code { public int B; public string Steel; public string Bolt; }
        public class T2Row { public int N; public string Bolt; public int T1; public int T2; public int T3; }
        public class A1uRow { public double W; public string Bolt; }
        public class A2Row { public int DN; public double W; public string Bolt; }
        public class A3Row { public int DN; public double W; public string Bolt; }
        public class A4Row { public int DN; public double W; public string Bolt; }
        public class A5Row { public int DN; public double W; public string Bolt; }
        public class A6Row { public int DN; public double W; public string Bolt; }
        public class A7Row { public int DN; public double W; public string Bolt; }
        public class A8Row { public int DN; public double W; public string Bolt; }
        public class A9Row { public int DN; public double W; public string Bolt; }
        public class A18Row { public string Spec; public double Kgm; }

        static SubI Si(string spec, double kgm) { return new SubI { A = spec, Ak = kgm }; }
        static SubI SiAb(string specA, double kgmA, string specB, double kgmB) { return new SubI { A = specA, Ak = kgmA, B = specB, Bk = kgmB }; }
        static SubI SiAbc(string specA, double kgmA, string specB, double kgmB, string specC, double kgmC) { return new SubI { A = specA, Ak = kgmA, B = specB, Bk = kgmB, C = specC, Ck = kgmC }; }

        const double SteelKgPerMm3 = 7.85e-6;

        /// <summary>The family (first part, upper case) and the parameters after it.</summary>
        public static ZjBomResult ParseModel(string model)
        {
            var r = new ZjBomResult { Model = (model ?? "").Trim() };
            var parts = r.Model.ToUpperInvariant().Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
            if (parts.Count == 0) return r;
            r.Family = parts[0];
            r.Tokens = parts.Skip(1).ToList();
            return r;
        }

        /// <summary>The model with the components its family's tables give; none for a family they don't cover.</summary>
        public static ZjBomResult ComponentsFor(string model)
        {
            var r = ParseModel(model);
            try
            {
                switch (r.Family)
                {
                    case "G8": case "G11": case "G12": case "G13": case "G15": ConcreteFrame(r, 1); break;
                    case "G14": ConcreteFrame(r, 2); break;
                    case "J1": PipeShoe(r, J1Table); break;
                    case "J2": PipeShoe(r, J2Table); break;
                    case "J5": PipeShoe(r, J5Table); break;
                    case "K1": LimitStop(r); break;
                    case "F2": Trunnion2(r); break;
                    case "E6": foreach (var it in Lookup(E6Table, r.Tokens)) Add(r, it.Name, it.Spec, it.Mat, it.Qty, "件", it.Weight, it.Formula); break;
                    case "A2": PipeClamp(r, A2Table, a => a.W, a => a.Bolt); break;
                    case "A3": PipeClamp(r, A3Table, a => a.W, a => a.Bolt); break;
                    case "A4": PipeClamp(r, A4Table, a => a.W, a => a.Bolt); break;
                    case "A5": PipeClamp(r, A5Table, a => a.W, a => a.Bolt); break;
                    case "A6": PipeClamp(r, A6Table, a => a.W, a => a.Bolt); break;
                    case "A7": PipeClamp(r, A7Table, a => a.W, a => a.Bolt); break;
                    case "A8": PipeClamp(r, A8Table, a => a.W, a => a.Bolt); break;
                    case "A9": PipeClamp(r, A9Table, a => a.W, a => a.Bolt); break;
                    case "A10": PipeClamp(r, A10Table, a => a.W, a => a.Bolt); break;
                    case "A20": PipeClamp(r, A20Table, a => a.W, a => a.Bolt); break;
                    case "A21": PipeClamp(r, A21Table, a => a.W, a => a.Bolt); break;
                    case "A1": case "A1U": UBolt(r); break;
                    case "G2": AnchorPlate(r, AnchorGTable, "膨胀螺栓"); break;
                    case "G3": AnchorPlate(r, AnchorG3Table, "化学螺栓"); break;
                    case "Y1":
                        // Y1 pad DN: one pad of the row's {L, W, t} with the row's weight.
                        int yd = Ints(r.Tokens).FirstOrDefault();
                        double[] y;
                        if (Y1Table.TryGetValue(yd, out y)) Add(r, "垫板", y[0] + "x" + y[1] + "x" + y[2], Mat(r.Tokens), 1, "件", y[3], "查表 Y1(" + yd + ")=" + y[3] + "kg");
                        break;
                    case "E1": case "E2": Stop(r); break;
                    case "R1":
                        // R1 strut code-L: the table's pipe section {plate thickness, spec, kg/m} over L (the code is no length).
                        int ri = r.Tokens.FindIndex(t => R1Table.ContainsKey(t));
                        if (ri >= 0) Section(r, "拉撑杆", Convert.ToString(R1Table[r.Tokens[ri]][1]), (double)R1Table[r.Tokens[ri]][2], Lengths(Without(r.Tokens, ri)).Sum(), Mat(r.Tokens));
                        break;
                    case "A18":
                        // The section code (A1…, C1…) is no material code.
                        int ai = r.Tokens.FindIndex(t => A18Table.ContainsKey(t));
                        if (ai >= 0) Section(r, "型钢", A18Table[r.Tokens[ai]].Spec, A18Table[r.Tokens[ai]].Kgm, Lengths(r.Tokens).Sum(), Mat(Without(r.Tokens, ai)));
                        break;
                    default:
                        var byPiece = PieceTable(r.Family);
                        if (byPiece != null) { int d = Ints(r.Tokens).FirstOrDefault(); double w; if (byPiece.TryGetValue(d, out w)) Add(r, ZjNames.FamilyName(r.Family) ?? r.Family, "Φ" + d, Mat(r.Tokens), 1, "件", w, "查表 " + r.Family + "(" + d + ")=" + w + "kg"); }
                        else BuiltUp(r);
                        break;
                }
            }
            catch (Exception) { r.Components.Clear(); }
            return r;
        }

        /// <summary>Concrete-rooted frames: [anchors per plate]-g-lengths…: the SubG section over all lengths, the anchor plates and the anchor bolts.</summary>
        static void ConcreteFrame(ZjBomResult r, int plates)
        {
            int gi = r.Tokens.FindIndex(t => SubGTable.ContainsKey(t));
            if (gi < 0) return;
            var g = SubGTable[r.Tokens[gi]];
            double len = Lengths(r.Tokens.Skip(gi + 1)).Sum();
            if (len <= 0) return;
            Section(r, "型钢", g.Spec, g.Kgm, len, Mat(r.Tokens));
            Anchors(r, gi, AnchorGTable, plates, "膨胀螺栓");
        }

        /// <summary>G2/G3 concrete anchor plates [anchors]-letter: one plate and its anchors from the family's anchor table.</summary>
        static void AnchorPlate(ZjBomResult r, Dictionary<string, AnchorG> table, string bolt)
        {
            int li = r.Tokens.FindIndex(t => table.ContainsKey(t));
            if (li >= 0) Anchors(r, li, table, 1, bolt);
        }

        /// <summary>The anchor plates of the letter at tokens[li] and their anchors: the number before the letter per plate, else 4.</summary>
        static void Anchors(ZjBomResult r, int li, Dictionary<string, AnchorG> table, int plates, string bolt)
        {
            var anchor = table[r.Tokens[li]];
            int perPlate = Ints(r.Tokens.Take(li)).FirstOrDefault();
            if (perPlate <= 0) perPlate = 4;
            // The anchor table gives the plate's thickness only: its size comes from the drawing, so it carries no weight here.
            Add(r, "锚板", "δ" + anchor.T, MatByCodeS1(MatCode(r.Tokens), "Q235B"), plates, "块", 0, "板厚查锚板表 " + r.Tokens[li] + "：δ" + anchor.T + "（尺寸按图）");
            Add(r, bolt, anchor.Anchor + "x" + anchor.AnchorL, "", perPlate * plates, "套", anchor.AnchorKg * perPlate * plates,
                perPlate * plates + "x" + anchor.AnchorKg.ToString(CultureInfo.InvariantCulture) + "=" + R2(anchor.AnchorKg * perPlate * plates) + "kg");
        }

        /// <summary>J1 welded pipe shoe (and J2/J5 on the same {pl, pw, pht, bcln[, bclg]} layout) DN-H-L[-material]: base plate L×bcln×pl, web L×H×pw, two ribs H×bclg×pht where the table has them.</summary>
        static void PipeShoe(ZjBomResult r, Dictionary<int, double[]> table)
        {
            var n = Ints(r.Tokens).ToList();
            double[] row;
            if (n.Count < 3 || !table.TryGetValue(n[0], out row)) return;
            int h = n[1], l = n[2];
            string mat = MatByCodeS1(MatCode(r.Tokens), "Q235B");
            Plate(r, "底板", l, row[3], row[0], 1, mat);
            Plate(r, "腹板", l, h, row[1], 1, mat);
            if (row.Length > 4 && row[2] > 0 && row[4] > 0) Plate(r, "筋板", h, row[4], row[2], 2, mat);
        }

        /// <summary>E1/E2 stop code[-L]: a plate where the table gives one, else its section over L (E1) or over its height H (E2, two stops); E1's liner plate. E1 without a plate or a length gives nothing.</summary>
        static void Stop(ZjBomResult r)
        {
            string code = r.Tokens.FirstOrDefault(t => (r.Family == "E1" ? E1Table.ContainsKey(t) : E2Table.ContainsKey(t)));
            if (code == null) return;
            string mat = Mat(r.Tokens), pmat = MatByCodeS1(MatCode(r.Tokens), "Q235B");
            string plate = r.Family == "E1" ? E1Table[code].Plate : E2Table[code].Plate;
            string spec = r.Family == "E1" ? E1Table[code].Spec : E2Table[code].Spec;
            double kgm = r.Family == "E1" ? E1Table[code].Kgm : E2Table[code].Kgm;
            double len = r.Family == "E1" ? Lengths(r.Tokens).Sum() : E2Table[code].H;
            var p = Dims(plate);
            int n = r.Family == "E2" ? 2 : 1;
            if (p == null && len <= 0) return;
            if (p != null) Plate(r, "挡板", p[0], p[1], p[2], n, pmat);
            else Section(r, "型钢", spec, kgm, n * len, mat);
            var liner = r.Family == "E1" ? Dims(E1Table[code].Liner) : null;
            if (liner != null) Plate(r, "衬板", liner[0], liner[1], liner[2], 1, pmat);
        }

        /// <summary>K1 limit stop g-DN: two stops of the table's section and length, each on its plate where the table gives one.</summary>
        static void LimitStop(ZjBomResult r)
        {
            var k = Lookup(K1Table, r.Tokens).FirstOrDefault();
            if (k == null) return;
            string mat = Mat(r.Tokens);
            Section(r, "型钢", k.Spec, k.Kgm, 2 * k.Len, mat);
            var p = Dims(k.Plate);
            if (p != null) Plate(r, "垫板", p[0], p[1], p[2], 2, MatByCodeS1(MatCode(r.Tokens), "Q235B"));
        }

        /// <summary>F2 vertical trunnion DN-trunnionDN-material-L[-A]: the trunnion pipe over L, and with A a base plate from the base plate table.</summary>
        static void Trunnion2(ZjBomResult r)
        {
            var n = Ints(r.Tokens).ToList();
            Trunnion t;
            if (n.Count < 3 || !TrunnionTable.TryGetValue(n[1], out t)) return;
            string code = MatCode(r.Tokens);
            Section(r, "耳轴管", t.Spec, t.Kgm, n[2], MatByCode6(code));
            if (r.Tokens.Last() == "A")
            {
                var bp = BaseplateTable.FirstOrDefault(x => x.Up >= n[1]);
                if (bp != null) Plate(r, "底板", bp.B, bp.B, bp.T, 1, MatByCodeS1(code, "Q235B"));
            }
        }

        /// <summary>Pipe clamps (A2–A10, A20, A21) DN: the clamp by its table's piece weight, with the bolts and nuts its name counts (3螺栓管夹, 4螺栓管夹; else 2).</summary>
        static void PipeClamp<T>(ZjBomResult r, Dictionary<int, T> table, Func<T, double> weight, Func<T, string> bolt)
        {
            int dn = Ints(r.Tokens).FirstOrDefault();
            T a;
            if (!table.TryGetValue(dn, out a)) return;
            Add(r, "管夹", "DN" + dn, Mat(r.Tokens), 1, "件", weight(a), "查表 " + r.Family + "(DN" + dn + ")=" + weight(a) + "kg");
            var named = System.Text.RegularExpressions.Regex.Match(ZjNames.FamilyName(r.Family) ?? "", @"(\d)螺栓");
            int bolts = named.Success ? int.Parse(named.Groups[1].Value, CultureInfo.InvariantCulture) : 2;
            Add(r, "螺栓", bolt(a).Replace('×', 'x'), "", bolts, "套", 0, "");
            Add(r, "螺母", bolt(a).Split('×')[0], "", bolts, "个", 0, "");
        }

        /// <summary>A1 (A1U) U-bolt DN: the U-bolt by the table's weight, with its two nuts.</summary>
        static void UBolt(ZjBomResult r)
        {
            int dn = Ints(r.Tokens).FirstOrDefault();
            A1uRow a;
            if (!A1UTable.TryGetValue(dn, out a)) return;
            Add(r, "U形螺栓", a.Bolt + " DN" + dn, Mat(r.Tokens), 1, "件", a.W, "查表 A1U(DN" + dn + ")=" + a.W + "kg");
            Add(r, "螺母", a.Bolt, "", 2, "个", 0, "");
        }

        /// <summary>Built-up members keyed family|code (SubI and SubN tables, D2/D5/D7/D12/D13/D15): the code, then lengths for sections A, B, C in turn.</summary>
        static void BuiltUp(ZjBomResult r)
        {
            SubI s = null;
            int ci = -1;
            for (int i = 0; i < r.Tokens.Count && s == null; i++)
            {
                string key = r.Family + "|" + r.Tokens[i];
                if (SubITable.TryGetValue(key, out s) || SubNTable.TryGetValue(key, out s) || FamilyTable(r.Family, r.Tokens[i], out s)) ci = i;
            }
            if (s == null) return;
            var lens = Lengths(r.Tokens.Skip(ci + 1)).ToList();
            if (lens.Count == 0) return;
            var secs = new[] { new { S = s.A, K = s.Ak }, new { S = s.B, K = s.Bk }, new { S = s.C, K = s.Ck } }.Where(x => !string.IsNullOrEmpty(x.S)).ToList();
            string mat = Mat(Without(r.Tokens, ci));   // the code (D10's A1…, C1…) is no material code
            for (int i = 0; i < secs.Count; i++)
            {
                double len = i < lens.Count ? lens[i] : 0;
                if (i == secs.Count - 1) len += lens.Skip(secs.Count).Sum();
                if (len > 0) Section(r, "型钢", secs[i].S, secs[i].K, len, mat);
            }
        }

        static bool FamilyTable(string fam, string code, out SubI s)
        {
            s = null;
            D15Row d;
            switch (fam)
            {
                case "D2": return D2Table.TryGetValue(code, out s);
                case "D5": return D5Table.TryGetValue(code, out s);
                case "D7": return D7Table.TryGetValue(code, out s);
                case "D12": return D12Table.TryGetValue(code, out s);
                case "D13": return D13Table.TryGetValue(code, out s);
                case "D15": if (!D15Table.TryGetValue(code, out d)) return false; s = SiAb(d.A, d.Ak, d.B, d.Bk); return true;
                default: return false;
            }
        }

        static Dictionary<int, double> PieceTable(string fam)
        {
            switch (fam)
            {
                case "A11": return A11Table; case "A12": return A12Table; case "A14": return A14Table; case "A15": return A15Table;
                case "A16": return A16Table; case "A17": return A17Table; case "A19": return A19Table; case "A27": return A27Table;
                case "A30": return A30Table; default: return null;
            }
        }

        // ---------- helpers ----------

        static IEnumerable<T> Lookup<T>(Dictionary<string, T> table, List<string> tokens)
        {
            foreach (var t in tokens) { T v; if (table.TryGetValue(t, out v)) yield return v; }
        }

        static IEnumerable<int> Ints(IEnumerable<string> tokens)
        {
            foreach (var t in tokens) { int v; if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) yield return v; }
        }

        /// <summary>Member lengths in mm: the whole numbers from 10 up (smaller ones are counts or grades).</summary>
        static IEnumerable<double> Lengths(IEnumerable<string> tokens) { return Ints(tokens).Where(v => v >= 10).Select(v => (double)v); }

        static string MatCode(List<string> tokens)
        {
            return tokens.FirstOrDefault(t => t == "L" || t == "C1" || t == "C2" || t == "A1" || t == "A2" || t == "S" || t == "S1") ?? "";
        }
        static string Mat(List<string> tokens) { return MatByCode6(MatCode(tokens)); }
        static List<string> Without(List<string> tokens, int i) { return tokens.Where((t, k) => k != i).ToList(); }

        static double[] Dims(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return null;
            var p = spec.Split('x');
            double a, b, c;
            return p.Length == 3 && double.TryParse(p[0], out a) && double.TryParse(p[1], out b) && double.TryParse(p[2], out c) ? new[] { a, b, c } : null;
        }

        static void Section(ZjBomResult r, string name, string spec, double kgm, double lenMm, string mat)
        {
            double m = lenMm / 1000.0;
            Add(r, name, spec, mat, m, "m", m * kgm, lenMm + "/1000x" + kgm.ToString(CultureInfo.InvariantCulture) + "=" + R2(m * kgm) + "kg");
        }

        static void Plate(ZjBomResult r, string name, double l, double w, double t, int n, string mat)
        {
            double kg = l * w * t * SteelKgPerMm3 * n;
            Add(r, name, l + "x" + w + "x" + t, mat, n, "块", kg, n + "x" + l + "x" + w + "x" + t + "x7.85/1000000=" + R2(kg) + "kg");
        }

        static void Add(ZjBomResult r, string name, string spec, string mat, double qty, string unit, double total, string formula)
        {
            r.Components.Add(new ZjComponent { Name = name, Spec = spec, Mat = mat, Qty = qty, Unit = unit, Formula = formula, FixedTotal = total > 0 ? (double?)total : null });
        }

        static double R2(double v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
    }
}
