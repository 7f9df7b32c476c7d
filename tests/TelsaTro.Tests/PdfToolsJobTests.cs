/*
 * Runs the PDF jobs end to end on small generated PDFs: merge and split, outline labels, box text
 * extraction by text layer and by recognition, and the pressure-test package. Each test uses a
 * TestEnv with the pdftools stubs and locates the kernel tool. It writes its input with TestPdf
 * and, where weld data matters, adds a marker tail through WithWeld. The results are read back
 * through the same tool, MarkerTail and PdfPig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
using Xunit;

namespace TelsaTro.Tests
{
    /// The PDF-tool jobs through the program's own code, with pdftools.exe answered by stubs/pdftools.
    public class PdfToolsJobTests
    {
        /// <summary>
        /// Adds one weld on weldPage to a fresh session and writes it as the file's marker tail. It
        /// returns the path so the call can wrap TestPdf.Write.
        /// </summary>
        static string WithWeld(string pdf, int pages, int weldPage)
        {
            var s = new AnnotationSession { PageCount = pages };
            s.AddWeld(weldPage, 100, 100, 140, 80, null, null);
            MarkerTail.Write(pdf, MarkerTail.BuildMeta(s, pages, "h"));
            return pdf;
        }

        static int[] WeldPages(string pdf)
        {
            // Page numbers of every annotation stored in the marker tail.
            var meta = MarkerTail.Read(pdf);
            return ((System.Collections.IEnumerable)meta["annotations"]).Cast<Dictionary<string, object>>().Select(a => Convert.ToInt32(a["page"])).ToArray();
        }

        /// "parent/child" for each second-level outline entry, read with PdfPig.
        static string[] ChildTitles(string pdf)
        {
            using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
            {
                UglyToad.PdfPig.Outline.Bookmarks marks;
                // A file with no outline gives an empty list.
                if (!doc.TryGetBookmarks(out marks)) return new string[0];
                return marks.Roots.SelectMany(r => r.Children.Select(c => r.Title + "/" + c.Title)).ToArray();
            }
        }

        [Fact]
        public void MergeAndSplit_CarryTheWeldDataToTheirPages()
        {
            using (var env = new TestEnv().WithPdfTools())
            {
                var tool = KernelTool.Locate(null);
                string a = WithWeld(TestPdf.Write(env.PathOf("a.pdf"), 3), 3, 2);
                string b = WithWeld(TestPdf.Write(env.PathOf("b.pdf"), 2), 2, 1);
                string merged = env.PathOf("out/m.pdf");
                // Takes a's pages 2–3, then all of b, for 2 + 2 = 4 pages. a's weld on page 2
                // becomes page 1, and b's weld on page 1 follows a's two pages and becomes page 3.
                var m = PdfToolsCore.Merge(tool, new List<PdfMergeItem> { new PdfMergeItem { Path = a, Range = "2-3" }, new PdfMergeItem { Path = b } }, merged);
                Assert.True(KernelTool.Truthy(m, "ok"), KernelTool.Str(m, "error"));
                Assert.Equal(4, m["pages"]);
                Assert.Equal(4, PdfToolsCore.PageCount(tool, merged));
                Assert.Equal(new[] { 1, 3 }, WeldPages(merged).OrderBy(p => p));

                // Splits a into "1" and "2-3"; the parts are named from the prefix and the range.
                var s = PdfToolsCore.Split(tool, a, env.PathOf("parts"), "图", null, new List<string> { "1", "2-3" });
                Assert.True(KernelTool.Truthy(s, "ok"), KernelTool.Str(s, "error"));
                var outs = ((List<object>)s["outputs"]).Select(Convert.ToString).ToList();
                Assert.Equal(new[] { "图_p1.pdf", "图_p2-3.pdf" }, outs.Select(Path.GetFileName));
                // The weld on page 2 moves with its part and becomes page 1 of the second file;
                // the first file has none.
                Assert.Equal(new[] { 1 }, WeldPages(outs[1]));
                Assert.Empty(WeldPages(outs[0]));
                Assert.Equal(2, PdfToolsCore.PageCount(tool, outs[1]));
            }
        }

        [Fact]
        public void Bookmarks_LabelsFromABox_WrittenAsTheOutline_KeepForeignEntriesAndWeldData()
        {
            using (var env = new TestEnv().WithPdfTools())
            {
                env.Set("TALROLOR_UI_SETTINGS_DIR", env.PathOf("settings"));
                var tool = KernelTool.Locate(null);
                // A third-party outline: "Index " (page 4, its title read back trimmed) with its child "Piping" (page 2).
                string pdf = WithWeld(TestPdf.Write(env.PathOf("bm.pdf"), 4, texts: new[]
                {
                    new[] { "400 60 PL-101", "72 400 NOTE" }, new[] { "400 60 PL-102" }, new[] { "400 60 PL-103" }
                }, catalogKeys: "/Outlines 11 0 R", extraObjects: new[]
                {
                    "<< /Type /Outlines /First 12 0 R /Last 12 0 R /Count 2 >>",
                    "<< /Title (Index ) /Parent 11 0 R /Dest [9 0 R /Fit] /First 13 0 R /Last 13 0 R /Count 1 >>",
                    "<< /Title (Piping) /Parent 12 0 R /Dest [5 0 R /Fit] >>"
                }), 4, 2);

                // Every page reports a height of 842 points.
                var bm = new BookmarkSession { PageHOf = (p, n) => 842 };
                bm.LoadFromOutline(BookmarkSession.ReadOutline(tool, pdf));
                Assert.True(bm.HasForeignOutline);
                // The box is x 380..470 and y 752..792 from the top, which is PDF y 50..90 on an
                // 842 page. It therefore holds each "PL-10n" at (400, 60) and not NOTE at (72,
                // 400).
                var r = bm.ExtractVector(tool, pdf, 3, new double[] { 380, 752, 90, 40 });
                Assert.True(KernelTool.Truthy(r, "ok"), bm.LastError);
                Assert.Equal("PL-101", bm.Labels[1]);
                Assert.Equal("PL-103", bm.Labels[3]);
                // A run stopped after one page is not cached, so the next reads every page.
                int asked = 0;
                // stop answers false on its first call and true afterwards, so this run ends after
                // one page.
                new BookmarkSession { PageHOf = (p, n) => 842 }.ExtractVector(tool, pdf, 3, null, stop: () => asked++ > 0);
                // 全部提取 before any pick reads whole pages: a status for every page.
                var whole = new BookmarkSession { PageHOf = (p, n) => 842 };
                Assert.True(KernelTool.Truthy(whole.ExtractVector(tool, pdf, 3, null), "ok"), whole.LastError);
                Assert.Equal(new[] { 1, 2, 3 }, whole.Statuses.Select(st => st.Page));
                // Whole-page reading yields the page's full text, not just the boxed label.
                Assert.Equal("PL-102 page 2", whole.Labels[2]);
                // The labels saved here come from the boxed session bm.
                BookmarkLabelStore.Save(pdf, bm);
                bm.SaveItemsJson(env.PathOf("items.json"));
                // Declining the takeover: the third-party entries stay once, the child with them, and the welds stay.
                Assert.True(KernelTool.Truthy(bm.WriteOutline(tool, pdf, env.PathOf("items.json")), "ok"));
                // The write changes the file, so the panel keeps its labels again after it (they are keyed by size and time).
                Assert.Empty(BookmarkLabelStore.Load(pdf));
                BookmarkLabelStore.Save(pdf, bm);
                // Saved again after the write, the box label for page 2 reads back.
                Assert.Equal("PL-102", BookmarkLabelStore.Load(pdf)[2]);
                var outline = BookmarkSession.ReadOutline(tool, pdf).Select(o => KernelTool.Int(o, "page", 0) + "=" + KernelTool.Str(o, "title")).ToList();
                // The three labels become "第N页 label" entries on pages 1–3. The foreign "Index "
                // entry keeps its page 4 and its trailing space.
                Assert.Equal(new[] { "1=第1页 PL-101", "2=第2页 PL-102", "3=第3页 PL-103", "4=Index " }, outline);
                Assert.Equal(new[] { "Index /Piping" }, ChildTitles(pdf));
                // The weld on page 2 loads again, so rewriting the outline kept the marker data.
                using (var annot = new PdfAnnotMockClient()) Assert.Equal(1, AnnoLoader.LoadInto(new AnnotationSession(), pdf, 4, annot, null, null, false));

                // With the takeover flag the foreign entries are replaced: four top-level entries
                // remain and no child is left.
                Assert.True(KernelTool.Truthy(bm.WriteOutline(tool, pdf, env.PathOf("items.json"), true), "ok"));
                Assert.Equal(4, BookmarkSession.ReadOutline(tool, pdf).Count);
                Assert.Empty(ChildTitles(pdf));
                // Every label deleted and written again: the file is left without an outline, and whole.
                bm.RemoveLabels(new[] { 1, 2, 3, 4 });
                bm.SaveItemsJson(env.PathOf("items.json"));
                Assert.True(KernelTool.Truthy(bm.WriteOutline(tool, pdf, env.PathOf("items.json"), true), "ok"));
                Assert.Empty(BookmarkSession.ReadOutline(tool, pdf));
                // The checker reports nothing on the rewritten file.
                Assert.Null(TestPdf.QpdfCheck(pdf));
            }
        }

        [Fact]
        public void DataExtract_BoxToTopDownLines_Conditions_CachedRegionReused()
        {
            using (var env = new TestEnv().WithPdfTools())
            {
                env.Set("TALROLOR_UI_SETTINGS_DIR", env.PathOf("settings"));
                var tool = KernelTool.Locate(null);
                string pdf = TestPdf.Write(env.PathOf("dx.pdf"), 2, texts: new[]
                {
                    new[] { "100 700 LINE-A 316L", "100 680 LINE-B 20#", "400 100 OUTSIDE" }, new[] { "100 700 LINE-C 316L", "100 670 LINE-C 316L" }
                });
                var box = new double[] { 90, 130, 200, 50 };   // top-left points: y 130..180 from the top = PDF y 662..712
                string how;
                // The text layer answers with the two lines in the box, top first (700 above 680).
                // OUTSIDE at (400, 100) is left out.
                var r1 = TextLayerRun.Region(tool, pdf, 1, 842, box, null, out how);
                Assert.Equal("文字层", how);
                Assert.Equal(new[] { "LINE-A 316L", "LINE-B 20#" }, r1.Items.Select(i => i.T));
                string err;
                // Only the first line contains 316L, so the match is index 0.
                Assert.Equal(new List<int> { 0 }, DataExtractCore.MatchIndexesEx(r1.Items.Select(i => i.T).ToList(), new List<string> { "316L" }, false, out err));
                // A recognizer that throws proves this call is served from the stored region.
                var again = TextLayerRun.Region(tool, pdf, 1, 842, box, (p, r) => { throw new InvalidOperationException("no recognition for a cached box"); }, out how);
                Assert.Equal("缓存", how);
                Assert.Equal(2, again.Items.Count);
                // Two calls on the same box leave one stored entry.
                Assert.Single(DataExtractCore.Load(pdf));
                // None of page 2's text lies at y 300..350 from the top (PDF y 492..542), so the
                // recognizer is called and its line is returned.
                var empty = TextLayerRun.Region(tool, pdf, 2, 842, new double[] { 300, 300, 50, 50 }, (p, r) => new List<TextItem> { new TextItem { T = "识别行", X = 300, Y = 300, W = 20, H = 8 } }, out how);
                Assert.Equal("识别", how);
                Assert.Equal("识别行", empty.Items.Single().T);
                // Two labels of the same text are two rows; they are merged only when the dedupe setting is on.
                Assert.Equal(new[] { "LINE-C 316L", "LINE-C 316L" }, TextLayerRun.Region(tool, pdf, 2, 842, box, null, out how).Items.Select(i => i.T));
                // Both LINE-C labels, at y 700 and 670, fall inside 662..712. Turning the dedupe
                // setting on in the settings folder leaves one of them.
                var prefs = new SettingsStore(env.PathOf("settings"));
                prefs.Set(UiPrefs.KTextLayerDedup, "1");
                prefs.Save();
                Assert.Equal("LINE-C 316L", TextLayerRun.Region(tool, pdf, 2, 842, box, null, out how).Items.Single().T);
            }
        }

        [Fact]
        public void DataExtract_RecognitionRoute_LayoutTextAndBoxes_MarkdownWithoutLayout()
        {
            using (var env = new TestEnv().WithPdfTools())
            {
                env.Set("TALROLOR_UI_SETTINGS_DIR", env.PathOf("settings"));
                var tool = KernelTool.Locate(null);
                string pdf = TestPdf.Write(env.PathOf("scan.pdf"), 1);
                // bbox_2d values are fractions of the box, markup inside content is stripped, and
                // the table block yields no item.
                string layout = "{\"ok\":true,\"md_results\":{\"markdown\":\"md only\"},\"layout_details\":[["
                    + "{\"content\":\"DN80 <b>316L</b>\",\"bbox_2d\":[0.1,0.6,0.5,0.9]},"
                    + "{\"content\":\"<table><tr><td>1</td></tr></table>\",\"bbox_2d\":[0,0,1,1]},"
                    + "{\"content\":\"LINE-A\",\"bbox_2d\":[0.1,0.1,0.5,0.3]}]]}";
                var lines = Enumerable.Range(1, 20).Select(i => "PL-" + i.ToString("00")).ToArray();
                var answers = new Dictionary<int, string> { { 1, "{\"ok\":true,\"md_results\":{\"markdown\":\"# 标题\\nLINE-B 20#\"}}" },
                    { 3, "{\"ok\":true,\"md_results\":{\"markdown\":\"" + string.Join("\\n", lines) + "\"}}" } };
                answers[4] = answers[3];
                int calls = 0;
                string answer;
                // Only /api/glm/ocr calls are counted. The second call gets the
                // heading-plus-LINE-B markdown, the fourth and fifth get the twenty lines, and
                // every other call gets the layout answer. Any other path gets "{}".
                using (var svr = new LoopbackHttp(p => Encoding.UTF8.GetBytes(p != "/api/glm/ocr" ? "{}" : answers.TryGetValue(calls++, out answer) ? answer : layout)))
                {
                    var cloud = new GllmClient { Server = svr.Url, Token = "tk", TimeoutMs = 10000 };
                    // The image only travels to the loopback server; Mono has no WPF imaging to crop or turn it.
                    string crop = Convert.ToBase64String(new byte[64]);
                    Func<int, double[], List<TextItem>> recognize = (p, rect) => TextLayerRun.Read(new MatOcrMockClient(), cloud, pdf, p, rect, crop, 0, 0, 0, 2);
                    string how;
                    // The first call gets the layout: LINE-A (0.1..0.3 down) comes before DN80
                    // 316L (0.6..0.9), with its tags stripped.
                    var r = TextLayerRun.Region(tool, pdf, 1, 842, new double[] { 100, 200, 200, 100 }, recognize, out how);
                    Assert.Equal("识别", how);
                    Assert.Equal(new[] { "LINE-A", "DN80 316L" }, r.Items.Select(i => i.T));
                    // LINE-A's fractions [0.1, 0.1, 0.5, 0.3] on the 200×100 box at (100, 200)
                    // give x 100+20 = 120, y 200+10 = 210, w 80 and h 20.
                    Assert.Equal(new[] { 120.0, 210, 80, 20 }, new[] { r.Items[0].X, r.Items[0].Y, r.Items[0].W, r.Items[0].H }.Select(v => Math.Round(v, 6)));
                    // The second call is markdown only; its "#" heading line yields no item.
                    var md = TextLayerRun.Region(tool, pdf, 1, 842, new double[] { 100, 400, 200, 100 }, recognize, out how);
                    Assert.Equal("LINE-B 20#", md.Items.Single().T);
                    // Two different boxes leave two stored regions.
                    Assert.Equal(2, DataExtractCore.Load(pdf).Count);
                    // Sent turned level by 90° (400×200 px → 200×400): the level image's top-left is the crop's top-right.
                    var a = TextLayerRun.Read(null, cloud, pdf, 1, new double[] { 100, 200, 200, 100 }, crop, 90, 200, 400, 2).Single(i => i.T == "LINE-A");
                    // The layout box on the 200×400 level image is 80×80 px with its centre at
                    // (60, 80). On the 400×200 crop that centre is (400−80, 60) = (320, 60) px.
                    // Halved at 2 px per point and moved by the box origin, it becomes (260, 230),
                    // 40×40 points.
                    Assert.Equal(new[] { 260.0, 230, 40, 40 }, new[] { a.X + a.W / 2, a.Y + a.H / 2, a.W, a.H }.Select(v => Math.Round(v, 6)));
                    // Markdown lines carry no box: they keep the answer's order.
                    Assert.Equal(lines, TextLayerRun.Region(tool, pdf, 1, 842, new double[] { 100, 600, 200, 100 }, recognize, out how).Items.Select(i => i.T));
                    // The engine boxed two of them: those follow by their place, the others keep the answer's order.
                    var two = TextLayerRun.Region(tool, pdf, 1, 842, new double[] { 300, 600, 200, 100 }, (p, rect) =>
                    {
                        // The fifth call: PL-02 and PL-19 are given boxes at y 650 and 610.
                        var read = recognize(p, rect);
                        read[1].Y = 650; read[18].Y = 610;
                        foreach (var t in new[] { read[1], read[18] }) { t.X = 310; t.W = 50; t.H = 10; }
                        return read;
                    }, out how);
                    // The eighteen unboxed lines keep their order, then PL-19 (610) comes before
                    // PL-02 (650), the one higher on the page first.
                    Assert.Equal(lines.Where((t, i) => i != 1 && i != 18).Concat(new[] { "PL-19", "PL-02" }), two.Items.Select(i => i.T));
                }
            }
        }

        [Fact]
        public void PressureTestMerge_AndTheMonitorsOwnAnnotationCount()
        {
            using (var env = new TestEnv().WithPdfTools())
            {
                var tool = KernelTool.Locate(null);
                // Every page's /Annots lists the shared circle named TALROLOR_w1 and an inline
                // square named other.
                string src = TestPdf.Write(env.PathOf("src.pdf"), 4, extraPageKeys: "/Annots [11 0 R << /Type /Annot /Subtype /Square /Rect [50 50 60 60] /NM (other) >>]",
                    extraObjects: new[] { "<< /Type /Annot /Subtype /Circle /Rect [10 10 30 30] /NM (TALROLOR_w1) >>" });
                // Pages 2 and 4 of the four-page source make a two-page package.
                var g = GarmetecCore.Merge(tool, src, new List<int> { 2, 4 }, env.PathOf("pkg.pdf"));
                Assert.True(KernelTool.Truthy(g, "ok"), KernelTool.Str(g, "error"));
                Assert.Equal(2, PdfToolsCore.PageCount(tool, env.PathOf("pkg.pdf")));

                // Page 2 alone counts 1 and all pages (null) count 4. So only the prefixed circle
                // counts, once for each page that lists it.
                Assert.Equal(1, KernelTool.Int(tool.AnnotsTalrolorCount(src, new List<int> { 2 }), "talrolor", -1));
                Assert.Equal(4, KernelTool.Int(tool.AnnotsTalrolorCount(src, null), "talrolor", -1));
            }
        }
    }
}
