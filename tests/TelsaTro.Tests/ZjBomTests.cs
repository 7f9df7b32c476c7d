/*
 * Tests the bill-of-materials expansion of support model strings. Each test parses or expands a
 * model and checks the resulting rows, components and weights against table values. Row arrays are
 * read by position: index 0 is the part name, 1 the spec, 2 the material, 3 the quantity and 7 the
 * row's total weight. The final test checks how a single component's usage and unit weight are
 * derived.
 */
using System;
using System.Globalization;
using System.Linq;
using TelsaTro.AppCore;
using Xunit;

namespace TelsaTro.Tests
{
    public class ZjBomTests
    {
        /// <summary>
        /// Parsing with the invariant culture keeps "2.389" readable on machines whose culture uses
        /// a comma as the decimal separator.
        /// </summary>
        static double D(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

        [Fact]
        public void CalcOne_ExpandsModelsFromTheTables_AndQuantityScalesTotals()
        {
            // The input has spaces and a lower-case family, so this checks that parsing trims the
            // text and upper-cases the family before splitting the rest into tokens.
            var p = ZjBomCore.ParseModel(" g13-4-C-1880-509 ");
            Assert.Equal("G13", p.Family);
            Assert.Equal(new[] { "4", "C", "1880", "509" }, p.Tokens);

            var g13 = ZjCalcCore.CalcOne("G13-4-C-1880-509", 1);
            // First throws if no row has this spec, so a missing section fails the test here
            // rather than at a later assert.
            var sec = g13.Rows.First(r => r[1] == "Z100x10");
            Assert.Equal(2.389, D(sec[3]), 3);
            Assert.Equal(2.389 * 15.12, D(sec[7]), 2);
            var bolts = g13.Rows.First(r => r[1] == "M16x140");
            Assert.Equal(4, D(bolts[3]));
            Assert.Equal(4 * 0.19, D(bolts[7]), 3);
            // The anchor plate: thickness from the section's anchor table (C: 16), its size from the drawing, so no weight.
            Assert.Contains(g13.Rows, r => r[0] == "锚板" && r[1] == "δ16");
            // Traced: 2.389 × 15.12 = 36.12168, plus the bolts' 0.76 gives 36.88168, which rounds
            // to 36.88.
            Assert.Equal(Math.Round(2.389 * 15.12 + 0.76, 2), g13.UnitWeight, 2);

            var two = ZjCalcCore.CalcOne("G13-4-C-1880-509", 2);
            // Quantity 2 doubles each row's total, but UnitWeight still describes one support and
            // stays the same.
            Assert.Equal(g13.UnitWeight, two.UnitWeight);
            Assert.Equal(2 * D(sec[7]), D(two.Rows.First(r => r[1] == "Z100x10")[7]), 2);

            var j1 = ZjCalcCore.CalcOne("J1-150-100-300-L", 1);
            Assert.Contains(j1.Rows, r => r[0] == "底板" && r[1] == "300x125x8" && r[2] == "Q345R");
            Assert.True(j1.UnitWeight > 0);
            var k1 = ZjCalcCore.CalcOne("K1-B-100", 1);
            Assert.Contains(k1.Rows, r => r[1] == "H100x100x6x8" && Math.Abs(D(r[7]) - 0.32 * 16.9) < 0.01);
            var f2 = ZjCalcCore.CalcOne("F2-700-350-C1-856-A", 1);
            Assert.Contains(f2.Rows, r => r[1] == "355.6x9.53" && Math.Abs(D(r[7]) - 0.856 * 81.33) < 0.01);
            Assert.Contains(f2.Rows, r => r[0] == "底板" && r[1] == "450x450x20");

            // An unknown family gives an empty result instead of an exception.
            Assert.Empty(ZjCalcCore.CalcOne("BADMODEL-123", 1).Rows);
            // A size that is missing from the J1 table likewise yields no components.
            Assert.Empty(ZjBomCore.ComponentsFor("J1-999-100-300").Components);
            Assert.Equal("角钢", ZjCompClass.TypeOf("型钢", "Z100x10", "m"));
            Assert.Equal("钢板", ZjCompClass.TypeOf("锚板", "200x200x16", "块"));
            Assert.Equal("锚栓", ZjCompClass.TypeOf("膨胀螺栓", "M16x140", "套"));
        }

        [Fact]
        public void ComponentsFor_ClampShoeAndStopFamilies_FromTheirTables_SectionCodesAreNoMaterial()
        {
            // This helper returns the column-7 weight of the first row with the given spec, for
            // quantity 1.
            Func<string, string, double> w = (model, spec) => D(ZjCalcCore.CalcOne(model, 1).Rows.First(r => r[1] == spec)[7]);
            Assert.Equal(3.01, w("A21-100", "DN100"), 2);
            Assert.Equal(2.1, w("A20-50", "DN50"), 2);
            // The panel refuses a family without a name (ZjPanel.ParseModelRaw): A1 is the U-bolt family there.
            Assert.True(ZjNames.Supported(ZjBomCore.ParseModel("A1-100").Family));
            Assert.Equal(0.41, w("A1-100", "M12 DN100"), 2);
            // A7 标准型3螺栓管夹 DN50: the table's 2.1 kg and three M16×50 bolts with nuts.
            var a7 = ZjBomCore.ComponentsFor("A7-50").Components;
            Assert.Equal(2.1, a7.Single(c => c.Name == "管夹").FixedTotal.Value, 3);
            Assert.Equal(3, a7.Single(c => c.Name == "螺栓" && c.Spec == "M16x50").Qty);
            Assert.Equal(3, a7.Single(c => c.Name == "螺母").Qty);
            // G3 (化学螺栓) with 6 anchors on letter B: AnchorG3 B is δ12 and M12×160 at 0.12 kg.
            var g3 = ZjBomCore.ComponentsFor("G3-6-B").Components;
            Assert.Equal("δ12", g3.Single(c => c.Name == "锚板").Spec);
            var chem = g3.Single(c => c.Name == "化学螺栓");
            Assert.Equal("M12x160", chem.Spec);
            Assert.Equal(6, chem.Qty);
            Assert.Equal(0.72, chem.FixedTotal.Value, 3);
            // Plate weights are millimetre dimensions times 7.85e-6 kg/mm³; for example, 300 × 120
            // × 10 × 7.85e-6 = 2.826 kg.
            Assert.Equal(300 * 120 * 10 * 7.85e-6, w("J2-200-100-300", "300x120x10"), 2);
            Assert.Equal(400 * 150 * 10 * 7.85e-6, w("J5-300-150-400", "400x150x10"), 2);
            Assert.Equal(0.5 * 10, w("E1-C-500", "[10"), 2);
            Assert.Equal(100 * 80 * 2 * 7.85e-6, w("E1-C-500", "100x80x2"), 3);
            Assert.Equal(2 * 0.075 * 14.5, w("E2-C", "[14a"), 3);   // two stops, as E6 counts them (2x75/1000x14.5)
            Assert.Equal(2 * 0.05 * 16.9, w("E6-B", "H100x100x6x8"), 2);
            // Without its length token, E1 expands to nothing.
            Assert.Empty(ZjBomCore.ComponentsFor("E1-C").Components);
            Assert.Equal(1.2 * 5.23, w("R1-80-1200", "57x4"), 2);
            Assert.Equal("Q235B", ZjBomCore.ComponentsFor("A18-A1-1000").Components.Single().Mat);
            Assert.Equal("Q235B", ZjBomCore.ComponentsFor("A18-C2-1000").Components.Single().Mat);
            // The trailing L changes the A18 material from Q235B to Q345E.
            Assert.Equal("Q345E", ZjBomCore.ComponentsFor("A18-C2-1000-L").Components.Single().Mat);
        }

        [Fact]
        public void CompWeight_UsesFixedWeightElseFastenerTable()
        {
            double usage, unitW; string unit;
            // With no FixedTotal, usage is the quantity (2) and the unit weight comes from the
            // fastener table (0.0826 for M12x100).
            ZjCalcCore.CompWeight(new ZjComponent { Name = "螺栓", Spec = "M12x100", Qty = 2, Unit = "套" }, out usage, out unit, out unitW);
            Assert.Equal(2, usage);
            Assert.Equal(0.0826, unitW, 4);
            // A fixed total is spread over the quantity: 5 / 0.5 gives a unit weight of 10, and
            // the given unit is kept.
            ZjCalcCore.CompWeight(new ZjComponent { Name = "型钢", Spec = "[10", Qty = 0.5, Unit = "m", FixedTotal = 5 }, out usage, out unit, out unitW);
            Assert.Equal(10, unitW, 6);
            Assert.Equal("m", unit);
            // A null quantity counts as a usage of 1, and a part with no fixed total or fastener
            // entry gets a unit weight of 0.
            ZjCalcCore.CompWeight(new ZjComponent { Name = "管夹", Spec = "DN50", Qty = null }, out usage, out unit, out unitW);
            Assert.Equal(1, usage);
            Assert.Equal(0, unitW);
        }
    }
}
