/*
 * Checks three TorvoFen helpers by their outputs: weld code numbering and new-weld building,
 * clamped batch edits over selected welds, and OCR rows mapped to weld specs.
 */
using System.Collections.Generic;
using System.Linq;
using TorvoFen;
using Xunit;

namespace TelsaTro.Tests
{
    public class WeldModelTests
    {
        [Fact]
        public void Numbering_ContinuesAfterHighestCode()
        {
            var list = new List<Weld> { new Weld { UniqueCode = "HK0007" }, new Weld { UniqueCode = "HK0012" }, new Weld { UniqueCode = "X" } };
            // The highest numeric code is 12, so the next is HK0013; "X" is skipped, and an empty
            // list starts at HK0001.
            Assert.Equal("HK0013", Numbering.GenerateUniqueCode(list));
            Assert.Equal("HK0001", Numbering.GenerateUniqueCode(new List<Weld>()));
            // With LeaderStyle "none" there is no leader, and the leader point is taken from the
            // bubble (10), not LeaderX 1; Num follows StartNum 5.
            var w = Numbering.BuildWeldObject(new BuildOpts { Settings = new WeldSettings { StartNum = 5, LeaderStyle = "none" }, Annotations = list, Page = 2, BubbleX = 10, BubbleY = 20, LeaderX = 1, LeaderY = 1 });
            Assert.Equal("5", w.Num);
            Assert.Equal("HK0013", w.UniqueCode);
            Assert.False(w.HasLeader);
            Assert.Equal(10, w.LeaderX);
        }

        [Fact]
        public void BatchEdit_ClampsSizeAndWidth_KeepsNumOnMultiSelection()
        {
            var a = new Weld { Id = "a", Num = "1", Size = 30, LineWidth = 2 };
            var b = new Weld { Id = "b", Num = "2", Size = 30, LineWidth = 2 };
            // Size 100 is held at 80 and LineWidth 99 at 10, and with two welds selected NumVal is
            // not applied.
            var p = new BatchParams { Size = "100", LineWidth = "99", NumVal = "25", Spec = "DN50" };
            p.SelectedIds.Add("a"); p.SelectedIds.Add("b");
            var r = BatchEdit.ApplyBatchEdits(new List<Weld> { a, b }, p);
            Assert.Equal(2, r.Hit);
            Assert.Equal(80, a.Size);
            Assert.Equal(10, b.LineWidth);
            Assert.Equal("1", a.Num);
            Assert.Equal("DN50", b.Spec);

            // With one weld selected, NumVal is written and a Size of 5 is raised to 16.
            var single = new BatchParams { Size = "5", NumVal = "25" };
            single.SelectedIds.Add("a");
            BatchEdit.ApplyBatchEdits(new List<Weld> { a, b }, single);
            Assert.Equal(16, a.Size);
            Assert.Equal("25", a.Num);
        }

        [Fact]
        public void OcrMapping_MapsColumnsAndDropsEmptyRows()
        {
            var header = new[] { " 管线号 ", "规格", "材质" };
            var rows = new List<string[]> { new[] { "P-1", " DN80 ", "20#" }, new[] { "", "", "" }, new[] { "P-2" } };
            // Padded header cells still match the column map, the all-blank row is dropped, and
            // the short P-2 row gets an empty Material.
            var ws = OcrMapping.RowsToWeldSpecs(rows, header, OcrMapping.DefaultColMap);
            Assert.Equal(2, ws.Count);
            Assert.Equal("DN80", ws[0].Spec);
            Assert.Equal("", ws[1].Material);
        }
    }
}
