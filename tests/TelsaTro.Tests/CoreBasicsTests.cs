/*
 * Checks the calculation cores with no child processes. It covers page-to-screen mapping, the
 * placement planner with its occupancy grid, and page grouping of template rows. It also covers
 * the weld consumables calculator, UI preferences and theme kept in a temporary settings folder,
 * and the command log. UiPrefs, ThemeState and CommandLog hold process-wide state, so those tests
 * point it at a fresh folder or clear it first, and the theme test puts back the value it changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelsaTro.AppCore;
using TorvoFen;
using Xunit;

namespace TelsaTro.Tests
{
    public class CoreBasicsTests
    {
        [Fact]
        public void Coord_PageToScreenRoundTrip_AllRotations()
        {
            // Runs a round trip for rotations 0 to 3, three scales and four points, including both
            // page corners. The worst distance between start and end must stay under half a point.
            double pw = 595.3, ph = 841.9, worst = 0;
            for (int rot = 0; rot < 4; rot++)
                foreach (double scale in new[] { 1.0, 2.0, 4.0 })
                    foreach (var p in new[] { new[] { 0.0, 0.0 }, new[] { pw, ph }, new[] { 37.5, 512.25 }, new[] { 594.9, 0.1 } })
                    {
                        double sx, sy, x, y;
                        Coord.PagePtToScreen(p[0], p[1], pw, ph, rot, scale, 1.5, 37.5, -25.25, out sx, out sy);
                        Coord.ScreenToPagePt(sx, sy, pw, ph, rot, scale, 1.5, 37.5, -25.25, out x, out y);
                        worst = Math.Max(worst, Coord.Dist(x, y, p[0], p[1]));
                    }
            Assert.True(worst < 0.5, "max error " + worst);
            double dw, dh;
            // Rotation 1 swaps the sides: a 100×200 page displays 200 wide.
            Coord.DisplayDims(100, 200, 1, out dw, out dh);
            Assert.Equal(200, dw);
        }

        /// <summary>
        /// Four bytes per pixel, all 255: a blank white image.
        /// </summary>
        static byte[] White(int w, int h) { var px = new byte[w * h * 4]; for (int i = 0; i < px.Length; i++) px[i] = 255; return px; }

        [Fact]
        public void TietuPlace_PlansChunksAndFindsCleanSpot()
        {
            // Pins the plan for a 595×842 page and a 300×120 table: KMinA4 about 0.76, KCap about
            // 1.98, and KStart above 1.
            var a4 = TietuPlaceCore.A4PlanOf(595, 842, 300, 120, 1, false);
            Assert.InRange(a4.KMinA4, 0.75, 0.77);
            Assert.InRange(a4.KCap, 1.97, 1.99);
            Assert.True(a4.KStart > 1.0);
            // With the last flag set on a 1683.8×1190.6 page, KMin is 0.55.
            var fallback = TietuPlaceCore.A4PlanOf(1683.8, 1190.6, 300, 120, 1, true);
            Assert.Equal(0.55, fallback.KMin, 3);

            var rows = Enumerable.Range(0, 5).Select(i => new List<string> { "r" + i }).ToList();
            // Five rows in two chunks give 3 then 2, the earlier chunk taking the extra row.
            // Asking for seven chunks still gives seven, with the last two empty.
            Assert.Equal(new[] { 3, 2 }, TietuPlaceCore.ChunkRows(rows, 2).Select(b => b.Count));
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 0, 0 }, TietuPlaceCore.ChunkRows(rows, 7).Select(b => b.Count));

            // A 200×200 image split into 10-unit cells. The circle at (100,100) with radius 30
            // occupies the centre cell (row 10, column 10).
            var circle = TietuPlaceCore.BuildOcc(White(200, 200), 200, 200, 1, 10, null, new List<OccStampCircle> { new OccStampCircle { X = 100, Y = 100, R = 30 } }, null);
            var hit = TietuPlaceCore.SearchInOcc(circle, 80, 80, 0);
            Assert.True(hit.CleanX >= 0);
            Assert.NotEqual(0, circle.Cells[10 * circle.Cw + 10]);
            // The 80×80 clean spot spans 8×8 cells from its top-left cell, and every one of them
            // must be free.
            for (int r = (int)(hit.CleanY / 10); r < (int)(hit.CleanY / 10) + 8; r++)
                for (int c = (int)(hit.CleanX / 10); c < (int)(hit.CleanX / 10) + 8; c++)
                    Assert.Equal(0, circle.Cells[r * circle.Cw + c]);
            // A rectangle over the whole image leaves no place at all: both the clean spot and the
            // best spot come back negative.
            var full = TietuPlaceCore.BuildOcc(White(200, 200), 200, 200, 1, 10, new List<OccStampRect> { new OccStampRect { X = 0, Y = 0, W = 200, H = 200 } }, null, null);
            var none = TietuPlaceCore.SearchInOcc(full, 40, 40, 0);
            Assert.True(none.CleanX < 0 && none.BestX < 0);
        }

        [Fact]
        public void TietuTemplate_GroupsRowsByPage()
        {
            // A name made of digits gives its page number; a name with a non-digit prefix gives 0.
            Assert.Equal(1, TietuPlaceCore.TietuPageFromName("01.jpg"));
            Assert.Equal(0, TietuPlaceCore.TietuPageFromName("图2.png"));
            var rows = new List<string[]>
            {
                new[] { "页码", "焊工号", "焊口号" }, new[] { "1", "张三", "A1" }, new[] { "2", "李四", "A2" },
                new[] { "01", "王五", "A3" }, new[] { "99", "赵六", "A4" }, new[] { "3", "", "" }, new[] { "", "孙七", "A5" }
            };
            string err;
            // With 4 as the limit passed in, only two pages end up with groups, and the rows "1"
            // and "01" both land in page 1's group.
            var g = TietuPlaceCore.GroupRowsByPage(rows, 4, out err);
            Assert.Null(err);
            Assert.Equal(2, g.Count);
            Assert.Equal(2, g[1].Count);
            // Without a 页码 header there are no groups, and the error names the missing column.
            Assert.Empty(TietuPlaceCore.GroupRowsByPage(new List<string[]> { new[] { "焊工号" } }, 4, out err));
            Assert.Contains("页码", err);
        }

        [Fact]
        public void WeldMat_CalculatesConsumablesAndRejectsBadRows()
        {
            // An American-standard Sch20 wall on a 219.1 pipe resolves to 6.35 mm. E32 comes out
            // 0, and E40, W20 and W0 must meet the pinned relation within 0.5.
            var r = WeldMatCore.CalcOne(new WeldMatRow { Series = "A系列", Od = "219.1", WallStd = "美标", WallText = "Sch20", Material = "碳钢", Process = "GTAW+SMAW", Groove = "V形", C = "10" });
            Assert.True(r.Ok, r.Err);
            Assert.Equal(6.35, r.Delta, 3);
            Assert.Equal(0, r.E32);
            Assert.True(Math.Abs(r.E40 + r.W20 / 1.05 - r.W0 / 0.56 * 0.8) < 0.5);
            // An unsupported material fails the row.
            Assert.False(WeldMatCore.CalcOne(new WeldMatRow { Series = "A系列", Od = "219.1", WallStd = "美标", WallText = "Sch20", Material = "铸铁", Process = "SMAW" }).Ok);
            // An X groove without a width takes one bevel's: 3 + (30 − 2)·tan 30° ≈ 19.166 mm.
            Func<string, double> xW0 = c => WeldMatCore.CalcOne(new WeldMatRow { Series = "A系列", Od = "219.1", WallStd = "国标", WallText = "30", Material = "碳钢", Process = "SMAW", Groove = "X", C = c }).W0;
            Assert.Equal(xW0("19.166"), xW0(""), 2);
            // A B-series row with the same Sch20 wall fails too.
            Assert.False(WeldMatCore.CalcOne(new WeldMatRow { Series = "B系列", Od = "219", WallStd = "美标", WallText = "Sch20", Material = "碳钢", Process = "SMAW" }).Ok);

            var data = WeldMatCore.DataSheet();
            int hr; List<WeldMatResult> res; string err;
            // The bundled sheet has its header on row 0 and exactly one data row.
            var parsed = WeldMatCore.ParseRows(data, out hr, out res, out err);
            Assert.Equal(0, hr);
            Assert.Single(parsed);
            // In the result table, the header row carries the electrode column at index 10 and the
            // data row reports 成功 at index 13.
            var outAoa = WeldMatCore.ResultAoa(data, hr, res);
            Assert.Equal("焊条Φ3.2(kg)", outAoa[0][10]);
            Assert.Equal("成功", outAoa[1][13]);
        }

        [Fact]
        public void UiPrefsAndTheme_PersistInSettingsDir()
        {
            using (var env = new TestEnv())
            {
                env.Set("TALROLOR_UI_SETTINGS_DIR", env.Dir);
                // A fresh settings folder shows the defaults: GlmOn true and SideTab "set".
                Assert.True(UiPrefs.GlmOn);
                Assert.Equal("set", UiPrefs.SideTab);
                // Saving two fields still reads back all ten. The changed label and the page
                // field's off state are kept, and the other eight stay on.
                UiPrefs.SaveExportFields(new List<ExportField>
                {
                    new ExportField { K = "uniqueCode", Label = "唯一码(改)", On = true },
                    new ExportField { K = "page", Label = "页码", On = false }
                });
                var got = UiPrefs.ExportFields();
                Assert.Equal(10, got.Count);
                Assert.Equal(9, got.Count(f => f.On));
                Assert.Equal("唯一码(改)", got.First(f => f.K == "uniqueCode").Label);
                // Restoring turns every field back on.
                UiPrefs.RestoreExportFields();
                Assert.True(UiPrefs.ExportFields().All(f => f.On));

                string before = ThemeState.Current;
                // ThemeState.Current is process-wide, so the finally puts back the value found
                // before the test.
                try
                {
                    ThemeState.Current = "dark";
                    string path = ThemeState.Save();
                    Assert.StartsWith(env.Dir, path);
                    Assert.Contains("\"theme\":\"dark\"", File.ReadAllText(path).Replace(" ", ""));
                    ThemeState.Current = "light";
                    // Load returns the saved "dark" even though Current has changed since the
                    // save.
                    Assert.Equal("dark", ThemeState.Load());
                }
                finally { ThemeState.Current = before; }
            }
        }

        [Fact]
        public void CommandLog_CountsEachInvokedShortcut()
        {
            // CommandLog is static; clearing it first keeps records from other tests out of the
            // counts.
            CommandLog.Clear();
            CommandLog.Record("save"); CommandLog.Record("save"); CommandLog.Record("undo");
            Assert.Equal(2, CommandLog.Count("save"));
            // Counts match ids exactly, so "sav" counts nothing.
            Assert.Equal(0, CommandLog.Count("sav"));
            Assert.Equal(new[] { "save", "undo" }, CommandLog.DistinctIds());
            Assert.Contains(ShortcutTable.All, d => d.Id == "save" && d.Gesture == "Ctrl+S");
        }
    }
}
