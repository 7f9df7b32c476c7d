/*
 * Drives the annotation model end to end: AnnotationSession edits with their change and autosave
 * events, undo and redo, parameter groups and table import, page cloning, the meta tail written
 * onto a PDF, delta-save planning, bookmark labels, and the compatible export checked with qpdf.
 * Each test builds its own sessions, so no state passes between tests. Tests that touch files work
 * inside a TestEnv and write their PDFs with TestPdf. The assertions pin exact numbers, codes and
 * messages, so a change in clamping, numbering or error text in the model fails here first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TelsaTro.AppCore;
using TorvoFen;
using Xunit;

namespace TelsaTro.Tests
{
    public class AnnotationModelTests
    {
        [Fact]
        public void Session_PlacesEditsAndRemovesWelds_CountingChanges()
        {
            // The seeded weld carries HK0012, so new welds are numbered from the highest code
            // present: HK0013, then HK0014.
            var s = new AnnotationSession { PageCount = 9 };
            s.Annos.Add(new AppAnno { Id = "old", UniqueCode = "HK0012", Page = 1, Num = "3" });
            int ticks = 0, autosaves = 0;
            // ticks counts every ChangeTicked. The autosave counter is shared with the second
            // session below, and it is still 0 there, so these edits on pages 1 and 2 request no
            // autosave.
            s.ChangeTicked += () => ticks++;
            s.AutosaveRequested += () => autosaves++;

            var a = s.AddWeld(1, 10, 10, 40, 40);
            Assert.Equal("HK0013", a.UniqueCode);
            var b = s.AddWeld(2, 10, 10, 40, 40);
            Assert.Equal("HK0014", b.UniqueCode);

            // Out-of-range values are brought into range rather than rejected: size 100 comes back
            // as 80 and line width 0.5 as 1, while a font size of 0 is kept.
            s.EditAnno(a.Id, new Dictionary<string, string> { { "size", "100" }, { "lineWidth", "0.5" }, { "fontSize", "0" } }, true);
            Assert.Equal(80, a.Size);
            Assert.Equal(1, a.LineWidth);
            Assert.Equal(0, a.FontSize);

            var bp = new BatchParams { Spec = "DN80" };
            bp.SelectedIds.Add(a.Id); bp.SelectedIds.Add(b.Id);
            Assert.Equal(2, s.BatchEdit(bp).Hit);
            // The spec is read through EffectiveFields with the session's param index, so the
            // check holds whether BatchEdit wrote it on the weld or through its parameter group.
            // The seeded weld is filtered out.
            Assert.Equal(new[] { "DN80", "DN80" }, s.Annos.Where(x => x.Id != "old").Select(x => WeldParamLib.EffectiveFields(x, WeldParamLib.BuildParamIndex(s.WeldParams))["spec"]));

            // Unknown ids are skipped and only actual removals are counted, so one real id plus
            // missing gives 1.
            Assert.Equal(1, s.RemoveMany(new[] { b.Id, "missing" }));
            Assert.Null(s.FindAnno(b.Id));
            // There are five ticks: the two AddWeld calls, EditAnno, BatchEdit and RemoveMany tick
            // once each, so a batch over two welds counts as one change.
            Assert.Equal(5, ticks);

            // A new session starts with no marked pages. Four marks request nothing, and the fifth
            // or sixth crosses the threshold. After OnSaveOk, five marks over pages already marked
            // before the save request again, so the save restarts the count.
            var fresh = new AnnotationSession { PageCount = 9 };
            fresh.AutosaveRequested += () => autosaves++;
            fresh.MarkPage(1); fresh.MarkPage(2); fresh.MarkPage(3); fresh.MarkPage(4);
            Assert.Equal(0, autosaves);
            fresh.MarkPage(5); fresh.MarkPage(6);
            Assert.Equal(1, autosaves);
            fresh.OnSaveOk(false);
            for (int p = 1; p <= 5; p++) fresh.MarkPage(p);
            Assert.Equal(2, autosaves);
        }

        [Fact]
        public void Session_UndoRedo_CompoundIsOneStep()
        {
            // Fingerprints are taken before and after, so undo and redo are checked against the
            // whole model, not single fields.
            var s = new AnnotationSession { PageCount = 3 };
            string initial = s.ModelFingerprint();
            var a = s.AddWeld(1, 100, 120, 80, 80);
            s.MoveAnno(a.Id, 10, 5);
            s.AddLine(1, 0, 0, 10, 10, "#E60000", 2, 1);
            string full = s.ModelFingerprint();
            // The add, the move and the line are one undo step each, so a fourth Undo finds
            // nothing and returns false.
            for (int i = 0; i < 3; i++) Assert.True(s.Undo());
            Assert.Equal(initial, s.ModelFingerprint());
            Assert.False(s.Undo());
            for (int i = 0; i < 3; i++) Assert.True(s.Redo());
            Assert.Equal(full, s.ModelFingerprint());

            // Between BeginCompoundMutation and EndCompoundMutation the removal and two adds form
            // a single history entry, so one Undo restores weld a and the line. Annos holds 2
            // afterwards, which shows the line is kept outside Annos.
            s.BeginCompoundMutation();
            s.RemoveAnno(a.Id);
            s.AddWeld(2, 1, 1, 5, 5);
            s.AddWeld(3, 1, 1, 5, 5);
            s.EndCompoundMutation(true);
            Assert.Equal(2, s.Annos.Count);
            Assert.True(s.Undo());
            Assert.Equal(full, s.ModelFingerprint());
        }

        [Fact]
        public void ParamGroupsAndTableImport()
        {
            // Ids are numbered from the highest WP number. No params gives WP0001. HK0001 does not
            // count, and WP0003 gives WP0004 even though WP0002 is free.
            Assert.Equal("WP0001", WeldParamLib.NextParamId(new List<WeldParam>()));
            Assert.Equal("WP0004", WeldParamLib.NextParamId(new List<WeldParam> { new WeldParam { Id = "HK0001" }, new WeldParam { Id = "WP0001" }, new WeldParam { Id = "WP0003" } }));
            var annos = new List<AppAnno>
            {
                new AppAnno { Id = "1", LineNumber = "P-303", Spec = "DN80" },
                new AppAnno { Id = "2", LineNumber = "P-404" },
                new AppAnno { Id = "3", LineNumber = "P-303", Spec = "DN80" },
                new AppAnno { Id = "4" }
            };
            List<AppAnno> lifted; List<WeldParam> groups;
            // Annos with the same line number and spec share one group: 1 and 3 get WP0001 and 2
            // gets WP0002. Anno 4, with neither field, gets no group and a null ParamId.
            WeldParamLib.ExtractLift(annos, out lifted, out groups);
            Assert.Equal(new[] { "WP0001", "WP0002" }, groups.Select(g => g.Id));
            Assert.Equal(new[] { "WP0001", "WP0002", "WP0001", null }, lifted.Select(a => a.ParamId));
            // Line-number matching trims surrounding spaces, and an unknown line number gives
            // null.
            Assert.Equal("WP0001", WeldParamLib.MatchByLineNumber(groups, " P-303 ").Id);
            Assert.Null(WeldParamLib.MatchByLineNumber(groups, "P-999"));
            // A ParamId already held by an anno is reserved, so the only new group, for P-505, is
            // numbered WP0002.
            WeldParamLib.ExtractLift(new List<AppAnno> { new AppAnno { Id = "5", ParamId = "WP0001" }, new AppAnno { Id = "6", LineNumber = "P-505" } }, out lifted, out groups);
            Assert.Equal("WP0002", Assert.Single(groups).Id);

            // The CSV is encoded in code page 936, and ParseCsv has to read those bytes that way.
            // The quoted comma stays in its cell, the quoted CRLF becomes a single LF, and the
            // final newline adds no empty row, which gives 3 rows.
            var csv = Encoding.GetEncoding(936).GetBytes("唯一码,编号,规格,备注,修改确认\nHK0001,\"A5,带逗号\",DN80,换管,是\nHK0002,7,DN50,\"两行\r\n备注\",是\n");
            var parsed = ImportTableCore.ParseCsv(csv);
            Assert.Equal("唯一码", parsed[0][0]);
            Assert.Equal("A5,带逗号", parsed[1][1]);
            Assert.Equal(3, parsed.Count);
            Assert.Equal("两行\n备注", parsed[2][3]);

            var sess = new AnnotationSession { PageCount = 2 };
            sess.Annos.Add(new AppAnno { Id = "W1", UniqueCode = "HK0001", Page = 1, Num = "1", Size = 32 });
            sess.Annos.Add(new AppAnno { Id = "W2", UniqueCode = "HK0002", Page = 1, Num = "2", Size = 32 });
            // HK0001 has the confirm column set and is applied. HK0002 leaves it empty and is
            // skipped. HK9999 matches no weld and counts as not found, so each tally is 1.
            var rs = ImportTableCore.ProcessRows(sess, new List<string[]>
            {
                new[] { "唯一码", "编号", "规格", "备注", "修改确认" },
                new[] { "HK0001", "C5D", "DN80", "换管", "是" },
                new[] { "HK0002", "7", "", "", "" },
                new[] { "HK9999", "9", "DN50", "", "是" }
            }, false);
            Assert.Equal(1, Convert.ToInt32(rs["updated"]));
            Assert.Equal(1, Convert.ToInt32(rs["skipped"]));
            Assert.Equal(1, Convert.ToInt32(rs["notFound"]));
            var w1 = sess.FindAnno("W1");
            // The number cell C5D is split around its digits into prefix C, number 5 and suffix D.
            Assert.Equal("C|5|D", w1.Prefix + "|" + w1.Num + "|" + w1.Suffix);
            // A table without the 唯一码 column fails with ok false and an error that names the
            // column.
            var noCode = ImportTableCore.ProcessRows(sess, new List<string[]> { new[] { "编号", "规格" }, new[] { "1", "DN80" } }, false);
            Assert.Equal(false, noCode["ok"]);
            Assert.Contains("唯一码", Convert.ToString(noCode["error"]));
        }

        [Fact]
        public void CloneCore_RangesRatiosMappingAndMigration()
        {
            // ParseRange returns a dictionary holding either pages or error. An open end such as
            // 7- runs up to the page count 8, and full-width digits and punctuation are read like
            // ASCII.
            Assert.Equal(new[] { 1, 2, 3, 5 }, (List<int>)CloneCore.ParseRange("1-3,5", 8)["pages"]);
            Assert.Equal(new[] { 7, 8 }, (List<int>)CloneCore.ParseRange("7-", 8)["pages"]);
            Assert.Equal(new[] { 1, 3, 4 }, (List<int>)CloneCore.ParseRange("１，３－４", 8)["pages"]);
            // A page past the count and a reversed range each give an error instead of pages.
            Assert.Contains("超出", Convert.ToString(CloneCore.ParseRange("9", 8)["error"]));
            Assert.Contains("反向", Convert.ToString(CloneCore.ParseRange("5-2", 8)["error"]));

            // With the last argument 90 the returned width is 400, and all-zero input gives null
            // instead of a size.
            var d = CloneCore.DisplaySize(100, 200, 0, 0, 300, 400, 90);
            Assert.Equal(400, d.Value.W);
            Assert.Null(CloneCore.DisplaySize(0, 0, 0, 0, 0, 0, 0));
            // Sizes 100×50 and 100.5×50.4 differ by less than one unit, yet still give kx of
            // exactly 2.0. A source without a size gives missing-size.
            var same = CloneCore.Ratio(new CloneSize { W = 100, H = 50 }, new CloneSize { W = 100.5, H = 50.4 }, 1, 2);
            Assert.Equal(2.0, (double)same["kx"]);
            var missing = CloneCore.Ratio(new CloneSize(), new CloneSize { W = 100, H = 50 }, 1, 1);
            Assert.Equal("missing-size", missing["error"]);

            var src = AppAnno.FromWeld(new Weld { Id = "m1", BubbleX = 100, BubbleY = 200, LeaderX = 50, LeaderY = 60, Size = 32, FontSize = 14, Page = 1 }, "WP0001");
            // Worked example: bubble x 100×2+5 = 205 and y 200×2+5 = 405; leader 50×2+5 = 105 and
            // 60×2+5 = 125. Size 32 and font 14 are scaled to 64 and 28 without the offset. src
            // keeps BubbleX 100, so MapAnno returns a new object.
            var m = CloneCore.MapAnno(src, 2, 2, new CloneOffset { Dx = 5, Dy = 5 });
            Assert.Equal(new[] { 205.0, 405, 105, 125, 64, 28 }, new[] { m.BubbleX, m.BubbleY, m.LeaderX, m.LeaderY, m.Size, m.FontSize });
            Assert.Equal("WP0001", m.ParamId);
            Assert.Equal(100, src.BubbleX);

            var from = new AnnotationSession { PageCount = 2 };
            from.WeldParams.Add(new WeldParam { Id = "WP0001", LineNumber = "PL-9", Spec = "20#", Material = "20#", Thickness = "8" });
            from.AddWeld(1, 10, 10, 20, 20).ParamId = "WP0001";
            var to = new AnnotationSession { PageCount = 2 };
            var pre = to.AddWeld(1, 5, 5, 15, 15);
            // The weld already on target page 1 is cleared and counted. The moved weld gets a new
            // Id and code HK0001, and its parameter group is copied into the target, which sets
            // ParamDirty.
            var r = CloneCore.MigrateWelds(from, to, new CloneSize { W = 100, H = 100 }, new CloneSize { W = 100, H = 100 },
                1, 1, new List<int> { 1 }, new List<int> { 1 }, 1, 2, new CloneOffset());
            Assert.Equal(true, r["ok"]);
            Assert.Equal(1, Convert.ToInt32(r["cleared"]));
            var moved = Assert.Single(to.Annos);
            Assert.NotEqual(pre.Id, moved.Id);
            Assert.Equal("HK0001", moved.UniqueCode);
            Assert.Equal("WP0001", moved.ParamId);
            Assert.Equal("PL-9", Assert.Single(to.WeldParams).LineNumber);
            Assert.True(to.ParamDirty);
        }

        [Fact]
        public void MarkerTail_WritesAndReadsBackMeta()
        {
            using (var env = new TestEnv())
            {
                // The file length is recorded so the test can check afterwards that writing the
                // meta made the PDF grow.
                string pdf = TestPdf.Write(env.PathOf("m.pdf"), 2);
                long before = new FileInfo(pdf).Length;
                var s = new AnnotationSession { PageCount = 2 };
                s.AddWeld(2, 10, 10, 30, 30);
                s.AddLine(1, 0, 0, 5, 5, "#00FF00", 2, 1);
                // SyncDefaultSizeFrom accepts 200, but the stored default reads back as 80, the
                // same result EditAnno gives for size.
                Assert.True(s.SyncDefaultSizeFrom("200"));
                Assert.True(MarkerTail.Write(pdf, MarkerTail.BuildMeta(s, 2, "h")) > 0);
                Assert.Equal(1, MarkerTail.CountTags(pdf));
                // Writing a second time still leaves one tag, so Write replaces an earlier tail
                // instead of adding another.
                MarkerTail.Write(pdf, MarkerTail.BuildMeta(s, 2, "h"));
                Assert.Equal(1, MarkerTail.CountTags(pdf));
                var back = MarkerTail.Read(pdf);
                Assert.Single((System.Collections.IEnumerable)back["annotations"]);
                Assert.Single((System.Collections.IEnumerable)back["lines"]);
                Assert.Equal(80, Convert.ToInt32(((Dictionary<string, object>)back["settings"])["defaultSize"]));
                // The PDF header is left in place at the start of the file.
                Assert.StartsWith("%PDF-1.4", File.ReadAllText(pdf));
                Assert.True(new FileInfo(pdf).Length > before);
            }
        }

        [Fact]
        public void DeltaPlanner_FallsBackToFullOnTooManyPages()
        {
            using (var env = new TestEnv())
            {
                string pdf = TestPdf.Write(env.PathOf("d.pdf"), 1);
                // plan puts welds on the first pages of a 10-page session, takes a snapshot of
                // those same annos and the file's fingerprint, and marks each weld changed before
                // asking for a delta plan.
                Func<int, DeltaPlan> plan = changed =>
                {
                    var s = new AnnotationSession { PageCount = 10 };
                    for (int pg = 1; pg <= changed; pg++)
                        s.Annos.Add(AppAnno.FromWeld(new Weld { Id = "w" + pg, Page = pg, UniqueCode = "HK00" + pg.ToString("D2"), Size = 32, Color = "#E60000" }));
                    var st = new DeltaState { Annos = DeltaPlanner.BucketCanon(s.Annos), Lines = new Dictionary<int, Dictionary<string, string>>(), BaseFingerprint = DeltaPlanner.Fingerprint(pdf) };
                    for (int pg = 1; pg <= changed; pg++) s.MarkAnnoId("w" + pg);
                    return DeltaPlanner.Plan(s, st, pdf, 0);
                };
                // Seven changed pages out of ten are refused with the count in the reason, while
                // six are still eligible and all six are listed.
                Assert.StartsWith("too-many-pages(7/10)", plan(7).Reason);
                var six = plan(6);
                Assert.True(six.Eligible, six.Reason);
                Assert.Equal(6, six.ChangedPages.Count);
                // Without a snapshot the reason is no-snapshot. A full payload reports dirty as
                // false.
                Assert.Equal("no-snapshot", DeltaPlanner.Plan(new AnnotationSession(), null, pdf, 0).Reason);
                var full = DeltaPlanner.BuildFullPayload(new AnnotationSession { Annos = { new AppAnno { Id = "x", Page = 1 } } });
                Assert.Equal(false, full["dirty"]);
            }
        }

        [Fact]
        public void BookmarkLabels_FillLineNumbersAndRemove()
        {
            var s = new AnnotationSession { PageCount = 3 };
            var w1 = s.AddWeld(1, 10, 10, 30, 30);
            var w1b = s.AddWeld(1, 40, 40, 60, 60);
            var w2 = s.AddWeld(2, 10, 10, 30, 30);
            var w3 = s.AddWeld(3, 10, 10, 30, 30);
            // Welds on pages 1 and 2 start as OLD, and w1b and w3 start with no line number, so
            // the test can see which welds the labels overwrite.
            w1.LineNumber = "OLD"; w2.LineNumber = "OLD";
            var bs = new BookmarkSession();
            bs.ModifyLabel(1, "PL-201"); bs.ModifyLabel(3, "PL-303");
            // Only pages 1 and 3 have labels, so three welds are filled and page 2 keeps OLD. The
            // fill is a single undo step, since one Undo brings w1 back to OLD.
            Assert.Equal(3, bs.FillLineNumbers(s));
            Assert.Equal(new[] { "PL-201", "PL-201", "OLD", "PL-303" }, new[] { w1, w1b, w2, w3 }.Select(w => w.LineNumber));
            Assert.True(s.Undo());
            Assert.Equal("OLD", s.FindAnno(w1.Id).LineNumber);
            // Page 2 had no label, so removing pages 3 and 2 counts 1.
            Assert.Equal(1, bs.RemoveLabels(new[] { 3, 2 }));
            Assert.False(bs.Labels.ContainsKey(3));
        }

        [Fact]
        public void CompatExport_ExportsPeeksAndRestores_WithQpdf()
        {
            // The test needs the real qpdf binary and fails at once when it is absent.
            string qpdf = "/usr/bin/qpdf";
            Assert.True(File.Exists(qpdf), "qpdf is installed by .ci/run");
            using (var env = new TestEnv())
            {
                // An empty qpdf.exe under bin/qpdf is enough for LocateQpdf to return it when no
                // path is given.
                Directory.CreateDirectory(env.PathOf("bin/qpdf"));
                File.WriteAllText(env.PathOf("bin/qpdf/qpdf.exe"), "");
                Assert.Equal(env.PathOf("bin/qpdf/qpdf.exe"), PdfFileOps.LocateQpdf(null, env.PathOf("bin")));
                string pdf = TestPdf.Write(env.PathOf("c.pdf"), 2);
                var s = new AnnotationSession { PageCount = 2 };
                s.AddWeld(1, 10, 10, 30, 30);
                s.AddWeld(2, 10, 10, 30, 30).Spec = "DN50";
                // Export writes out.pdf. Peek reads the embedded data back as Json, and
                // RestoreInto returns how many welds it restored.
                var r = CompatExport.Export(pdf, env.PathOf("out.pdf"), s, qpdf);
                Assert.True(r.Ok, r.Error);
                var peek = CompatExport.Peek(r.OutPath, qpdf);
                Assert.True(peek.IsCompat, peek.Error);
                var back = new AnnotationSession { PageCount = 2 };
                Assert.Equal(2, CompatExport.RestoreInto(back, peek.Json));
                Assert.Equal(2, back.Annos.Count);

                // Reopened, one weld deleted, saved (the weld data appended, as a save leaves it), and flattened again onto the same file (AnnoPanel.Reflatten).
                Assert.True(back.RemoveAnno(back.Annos.Single(w => w.Page == 1).Id));
                // The meta tail is written onto the exported file, which is then exported again
                // over itself, and qpdf must find no error afterwards.
                Assert.True(MarkerTail.Write(r.OutPath, MarkerTail.BuildMeta(back, 2, "h")) > 0);
                var again = CompatExport.Export(r.OutPath, r.OutPath, back, qpdf);
                Assert.True(again.Ok, again.Error);
                Assert.Null(TestPdf.QpdfCheck(r.OutPath));
                var reopened = new AnnotationSession { PageCount = 2 };
                // Only the page 2 weld survives the re-export. The plain source PDF is not
                // compatible, and Json without data gives -1.
                Assert.Equal(1, CompatExport.RestoreInto(reopened, CompatExport.Peek(r.OutPath, qpdf).Json));
                Assert.Equal(2, reopened.Annos.Single().Page);
                Assert.False(CompatExport.Peek(pdf, qpdf).IsCompat);
                Assert.Equal(-1, CompatExport.RestoreInto(back, "{}"));

                // Pages at two depths of the page tree each get their own page's data; embedding again over that update replaces it.
                var mixed = CompatExport.Export(TestPdf.Write(env.PathOf("m.pdf"), 3, nested: 2), env.PathOf("m-out.pdf"), new AnnotationSession { PageCount = 3 }, qpdf);
                Assert.True(mixed.Ok && mixed.Error == null, mixed.Error);
                Assert.Equal(new[] { "\"page\":1", "\"page\":2", "\"page\":3" }, PieceData(mixed.OutPath).Select(j => Regex.Match(j, "\"page\":\\d").Value));
                string err;
                // The new data is passed as hex text, and each page's data is replaced by the
                // matching one-letter string rather than added to.
                Assert.True(PdfIncremental.EmbedPieceInfo(mixed.OutPath, new List<string> { "61", "62", "63" }, out err), err);
                Assert.Equal(new[] { "a", "b", "c" }, PieceData(mixed.OutPath));
                Assert.Null(TestPdf.QpdfCheck(mixed.OutPath));
            }
        }

        /// Each page's /PieceInfo weld data, in page order, read with PdfPig.
        static IEnumerable<string> PieceData(string pdf)
        {
            // ToList runs the query while the document is still open. Returning the lazy Select
            // would read pages after the using block had disposed the document.
            using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf, new UglyToad.PdfPig.ParsingOptions { SkipMissingFonts = true }))
                return doc.GetPages().Select(p => ((UglyToad.PdfPig.Tokens.DictionaryToken)((UglyToad.PdfPig.Tokens.DictionaryToken)p.Dictionary.Data["PieceInfo"]).Data["TALROLORWeld"]).Data["Data"])
                    .Select(t => Encoding.UTF8.GetString(((UglyToad.PdfPig.Tokens.HexToken)t).Bytes.ToArray())).ToList();
        }
    }
}
