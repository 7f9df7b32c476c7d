/*
 * Exercises opening, viewing, saving, restoring, loading, converting, renaming and PDF-tool
 * prechecks against mock clients and small PDFs written on the fly. Each test works inside a
 * TestEnv folder and points settings, logs and mock switches at it through environment variables
 * set with env.Set. Within a test the order of steps matters, because later saves depend on the
 * marker tail and baseline left by earlier ones.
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
    public class DocumentSaveTests
    {
        /// <summary>
        /// Opens a PDF through the annotation mock, then checks page data, view clamping, scroll
        /// round trips, rebinding to a copy and tile cache eviction.
        /// </summary>
        [Fact]
        public void OpenDocument_PagesAndViewState()
        {
            using (var env = new TestEnv())
            using (var annot = new PdfAnnotMockClient())
            {
                string pdf = TestPdf.Write(env.PathOf("o.pdf"), 1);
                var doc = PdfDocument.Open(annot, pdf);
                Assert.True(doc.Opened, doc.LastError);
                // The file written has one page, yet the document reports three, so page data here
                // comes from the mock client rather than the file's own page tree.
                Assert.Equal(3, doc.PageCount);
                Assert.Equal("mock", doc.Backend);
                var p2 = doc.PageInfo(2);
                // Page 2 reports rotation 90 and a width of 842, which is the default test height,
                // while a page past the end (99) still answers with a width of 612.
                Assert.Equal(90, p2.Rot);
                Assert.Equal(90, doc.FileRotOf(2));
                Assert.Equal(842, p2.W);
                Assert.Equal(612, doc.PageInfo(99).W);
                // A missing path yields a document whose Opened is false, not an exception.
                Assert.False(PdfDocument.Open(annot, env.PathOf("missing.pdf")).Opened);

                var v = doc.View;
                // GotoPage(99) is clamped to the last page, 3; three PrevPage calls then go
                // 3→2→1→1, so the view stops at page 1.
                v.GotoPage(99);
                Assert.Equal(3, v.CurrentPage);
                v.PrevPage(); v.PrevPage(); v.PrevPage();
                Assert.Equal(1, v.CurrentPage);
                // A zoom of 100 is clamped to 8.0; a tiny zoom is clamped to the minimum, and one
                // step in lands on 0.3, compared to nine decimal places so that floating error
                // does not fail the test.
                v.SetZoom(100); Assert.Equal(8.0, v.Zoom);
                v.SetZoom(0.001); v.ZoomStep(true); Assert.Equal(0.3, v.Zoom, 9);
                v.SetMode(ViewMode.Continuous);
                // The offset computed for page 3 must map back to page 3 when the same two layout
                // numbers are passed to PageAtScroll.
                v.ScrollOffset = v.ScrollForPage(3, 842, 12);
                Assert.Equal(3, v.PageAtScroll(842, 12));

                string copy = env.PathOf("copy.pdf");
                Assert.Equal(true, PdfFileOps.SaveAs(pdf, copy)["ok"]);
                v.GotoPage(2);
                // Rebinding switches the path to the copy while the view keeps its current page,
                // 2.
                Assert.True(doc.RebindTo(copy));
                Assert.Equal(copy, doc.Path);
                Assert.Equal(2, v.CurrentPage);

                // With a 10-byte budget, two 6-byte tiles add up to 12, so the first one put is
                // evicted and only the second remains, leaving UsedBytes at 6.
                doc.Cache.Budget = 10;
                doc.Cache.Put(TileCache.Key(doc.CacheStamp, doc.DocId, 1, 1600, 0, 0), new byte[6]);
                doc.Cache.Put(TileCache.Key(doc.CacheStamp, doc.DocId, 1, 1600, 1, 0), new byte[6]);
                byte[] t;
                Assert.False(doc.Cache.TryGet(TileCache.Key(doc.CacheStamp, doc.DocId, 1, 1600, 0, 0), out t));
                Assert.True(doc.Cache.TryGet(TileCache.Key(doc.CacheStamp, doc.DocId, 1, 1600, 1, 0), out t));
                Assert.Equal(6, doc.Cache.UsedBytes);
            }
        }

        /// <summary>
        /// Runs three saves on one session: full with no snapshot, delta after adding on page 2,
        /// and full again once an annotation is removed.
        /// </summary>
        [Fact]
        public void Save_FullThenDeltaThenFullAfterRemoval()
        {
            using (var env = new TestEnv())
            {
                // Settings and log folders are redirected into the test folder; the save logs
                // written there are read back at the end.
                env.Set("TALROLOR_UI_SETTINGS_DIR", env.PathOf("settings")).Set("TALROLOR_UI_LOG_DIR", env.PathOf("logs"));
                string pdf = TestPdf.Write(env.PathOf("s.pdf"), 3);
                var core = new PdfCoreMockClient();
                var svc = new SaveService();
                var s = new AnnotationSession { PageCount = 3 };
                s.AddWeld(1, 10, 10, 40, 40);
                // The first save has no snapshot, so it goes full with reason "no-snapshot"; the
                // page delegate's 300×400 size with rotation 90 shows up in the single page
                // binding as rot 90 and cropBox [0,0,300,400].
                var r1 = svc.Save(core, pdf, s, 0, env.Dir, p => new DocPage { W = 300, H = 400, Rot = 90, CbR = 300, CbT = 400 });
                Assert.Equal(true, r1["ok"]);
                var binding = Assert.Single(((System.Collections.IEnumerable)MarkerTail.Read(pdf)["pageBindings"]).Cast<Dictionary<string, object>>());
                Assert.Equal(1, binding["page"]);
                Assert.Equal(90, binding["rot"]);
                Assert.Equal(new object[] { 0, 0, 300, 400 }, ((System.Collections.IEnumerable)binding["cropBox"]).Cast<object>().ToArray());
                Assert.Equal("full", r1["mode"]);
                Assert.Equal("no-snapshot", r1["reason"]);
                // Exactly one marker tag sits in the file after a save.
                Assert.Equal(1, MarkerTail.CountTags(pdf));

                // A weld on page 2 makes the next save a delta, with changedPages given as the
                // string "2"; the file grows, still carries one tag, leaves no pending backup and
                // clears the session's pending state.
                var w2 = s.AddWeld(2, 10, 10, 40, 40);
                long before = new FileInfo(pdf).Length;
                File.WriteAllText(env.PathOf("no-folder"), "x");    // a folder the save can't write into: the payload goes to the temp folder
                var r2 = svc.Save(core, pdf, s, 0, env.PathOf("no-folder"));
                Assert.Equal("delta", r2["mode"]);
                Assert.Equal("2", r2["changedPages"]);
                Assert.True(new FileInfo(pdf).Length > before);
                Assert.Equal(1, MarkerTail.CountTags(pdf));
                Assert.Null(PowerGuard.FindPending(pdf));
                Assert.False(PowerGuard.HasPendingChanges(s));

                // Removing an annotation forces a full save with reason "array-identity", and the
                // marker then holds only the one remaining annotation.
                s.RemoveAnno(w2.Id);
                var r3 = svc.Save(core, pdf, s, 0, env.Dir);
                Assert.Equal("full", r3["mode"]);
                Assert.Equal("array-identity", r3["reason"]);
                Assert.Single(((System.Collections.IEnumerable)MarkerTail.Read(pdf)["annotations"]).Cast<object>());

                // As the view opens a file: loaded into a session of its own, then taken over by the view's session.
                var loaded = new AnnotationSession { PageCount = 3 };
                // The loader returns the count of annotations it loaded, here 1.
                using (var annot = new PdfAnnotMockClient()) Assert.Equal(1, AnnoLoader.LoadInto(loaded, pdf, 3, annot, null, null, false));
                var reopened = new AnnotationSession { PageCount = 3 };
                int ticks = 0;
                reopened.ChangeTicked += () => ticks++;
                // Taking over a loaded session raises ChangeTicked exactly once.
                reopened.TakeLoaded(loaded);
                Assert.Equal(1, ticks);
                Assert.Single(reopened.Annos);
                var fresh = new SaveService();
                // A fresh service can take its baseline from a file with a marker, but not from a
                // bare PDF. After that, its first save of the reopened session already goes delta.
                Assert.True(fresh.RegisterBaseline(pdf, reopened));
                Assert.False(fresh.RegisterBaseline(TestPdf.Write(env.PathOf("bare.pdf"), 1), reopened));
                reopened.AddWeld(3, 1, 1, 5, 5);
                Assert.Equal("delta", fresh.Save(core, pdf, reopened, 0, env.Dir)["mode"]);

                // All save-*.log files are joined so that the delta entry and its elapsedMs field
                // are found whichever file holds them.
                string log = string.Concat(Directory.GetFiles(env.PathOf("logs"), "save-*.log").Select(File.ReadAllText));
                Assert.Contains("\"mode\":\"delta\"", log);
                Assert.Contains("\"elapsedMs\"", log);
            }
        }

        /// <summary>
        /// Checks that a save leaves the PDF untouched when no backup can be made, when the source
        /// is missing, when the licence check denies, and when the file is immutable.
        /// </summary>
        [Fact]
        public void Save_RefusesWithoutBackup_OpenFailAndLicenceDenial()
        {
            using (var env = new TestEnv())
            {
                string pdf = TestPdf.Write(env.PathOf("f.pdf"), 1);
                byte[] orig = File.ReadAllBytes(pdf);
                var s = new AnnotationSession { PageCount = 1 };
                s.AddWeld(1, 10, 10, 40, 40);
                var svc = new SaveService();

                // A plain file at the settings path keeps the journal from being written, so the
                // save stops with "journal-failed" and the PDF bytes stay as they were.
                File.WriteAllText(env.PathOf("blocked"), "x");
                env.Set("TALROLOR_UI_SETTINGS_DIR", env.PathOf("blocked"));
                var r = svc.Save(new PdfCoreMockClient(), pdf, s, 0, env.Dir);
                Assert.Equal(false, r["ok"]);
                Assert.Equal("journal-failed", r["reason"]);
                Assert.Equal(orig, File.ReadAllBytes(pdf));

                env.Set("TALROLOR_UI_SETTINGS_DIR", env.PathOf("settings"));
                // A missing source gives an error starting with "open-fail", and no file is
                // created at that path.
                var gone = svc.Save(new PdfCoreMockClient(), env.PathOf("gone.pdf"), s, 0, env.Dir);
                Assert.StartsWith("open-fail", Convert.ToString(gone["error"]));
                Assert.False(File.Exists(env.PathOf("gone.pdf")));

                // The mock deny switch makes Save return rc -97 and raise AuthDenied with that
                // same dictionary; the file is unchanged, no pending record remains, and the
                // session still counts as having pending changes.
                env.Set("TALROLOR_MOCK_AUTH_DENY", "1");
                Dictionary<string, object> denied = null;
                svc.AuthDenied += d => denied = d;
                var refused = svc.Save(new PdfCoreMockClient(), pdf, s, 0, env.Dir);
                Assert.Equal(false, refused["ok"]);
                Assert.Equal(-97, refused["rc"]);
                Assert.Same(refused, denied);
                Assert.Equal(orig, File.ReadAllBytes(pdf));
                Assert.Null(PowerGuard.FindPending(pdf));
                Assert.True(PowerGuard.HasPendingChanges(s));

                // A file nobody may write, root included (immutable): the save fails, the backup can't go back, the file is unchanged.
                env.Set("TALROLOR_MOCK_AUTH_DENY", null);
                // chattr +i makes the file immutable, and it needs the tool and enough rights,
                // hence the exit-code check; the finally clears the flag so the file can be
                // deleted again afterwards.
                MarkerTail.Write(pdf, MarkerTail.BuildMeta(s, 1, "h"));
                Func<string, int> chattr = flag => { var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chattr", flag + " " + pdf) { UseShellExecute = false }); p.WaitForExit(); return p.ExitCode; };
                Assert.Equal(0, chattr("+i"));
                try { Assert.Equal(false, svc.Save(new PdfCoreMockClient(), pdf, s, 0, env.Dir)["ok"]); }
                finally { chattr("-i"); }
                Assert.Null(PowerGuard.FindPending(pdf));
            }
        }

        /// <summary>
        /// Simulates a save cut off mid-write and restores the original from the journal, then
        /// checks the auto-save tick threshold and its suppression.
        /// </summary>
        [Fact]
        public void PowerGuard_RestoresAfterCutSave_AndAutoSaveGateCounts()
        {
            using (var env = new TestEnv())
            {
                // Settings point at the test folder itself, so the journal directory and its
                // backups stay under it.
                env.Set("TALROLOR_UI_SETTINGS_DIR", env.Dir);
                string pdf = env.PathOf("pg.pdf");
                File.WriteAllText(pdf, "ORIGINAL");
                // Ten backups of files whose names sort after this one: the new backup is kept all the same.
                Directory.CreateDirectory(SaveJournal.Dir());
                for (int i = 0; i < 10; i++) File.WriteAllText(Path.Combine(SaveJournal.Dir(), "zz-" + i + ".pdf"), "x");
                string bak = SaveJournal.Backup(pdf);
                // Recording the pending backup before overwriting mirrors a save in progress;
                // writing "HALF" stands for the cut write, and RestorePending puts back "ORIGINAL"
                // and clears the record.
                PowerGuard.WritePending(pdf, bak);
                Assert.Equal(bak, PowerGuard.FindPending(pdf));
                File.WriteAllText(pdf, "HALF");
                Assert.True(PowerGuard.RestorePending(pdf));
                Assert.Equal("ORIGINAL", File.ReadAllText(pdf));
                Assert.Null(PowerGuard.FindPending(pdf));
                File.Delete(pdf);
                // With the file deleted, the latest backup still restores it; a path that was
                // never backed up has no latest backup.
                Assert.True(PowerGuard.RestoreFromBackup(pdf, PowerGuard.FindLatestBackup(pdf)));
                Assert.Equal("ORIGINAL", File.ReadAllText(pdf));
                Assert.Null(PowerGuard.FindLatestBackup(env.PathOf("other.pdf")));

                // With a threshold of 3, ticks 1 and 2 fire nothing, tick 3 fires and tick 4 fires
                // again, giving 2, so the count is not cleared when it fires.
                env.Set("TALROLOR_AUTOSAVE_TICKS", "3");
                int fired = 0;
                var g = new AutoSaveGate { OnThreshold = () => fired++ };
                g.Tick(); g.Tick();
                Assert.Equal(0, fired);
                g.Tick(); g.Tick();
                Assert.Equal(2, fired);
                g.Reset();
                // Suppress is static, so Resume sits in a finally; the three ticks made while
                // suppressed leave Ticks at 0.
                AutoSaveGate.Suppress();
                try { g.Tick(); g.Tick(); g.Tick(); } finally { AutoSaveGate.Resume(); }
                Assert.Equal(0, g.Ticks);
                env.Set("TALROLOR_AUTOSAVE_TICKS", null);
                // Without the variable, the threshold is 100.
                Assert.Equal(100, AutoSaveGate.Threshold);
            }
        }

        /// <summary>
        /// Loads annotations from the mock kernel, then checks that a marker bound to a different
        /// crop box is flagged as adapted.
        /// </summary>
        [Fact]
        public void AnnoLoader_LoadsKernelAnnotsAndAdaptsToCropBox()
        {
            using (var env = new TestEnv())
            using (var annot = new PdfAnnotMockClient())
            {
                string pdf = TestPdf.Write(env.PathOf("l.pdf"), 1);
                var s = new AnnotationSession { PageCount = 3 };
                // l.pdf has no marker, so the two annotations, W1 and W2, come from the mock
                // client; W1 carries a leader, the parts HK, 1 and HK0001, and a bubble at (120,
                // 700).
                Assert.Equal(2, AnnoLoader.LoadInto(s, pdf, 3, annot, null, null, false));
                var w1 = s.FindAnno("W1");
                Assert.NotNull(w1);
                Assert.NotNull(s.FindAnno("W2"));
                Assert.True(w1.HasLeader);
                Assert.Equal("HK|1|HK0001", w1.Prefix + "|" + w1.Num + "|" + w1.UniqueCode);
                Assert.Equal(120, w1.BubbleX, 2);
                Assert.Equal(700, w1.BubbleY, 2);

                string bound = TestPdf.Write(env.PathOf("b.pdf"), 1);
                var a = new AppAnno { Id = "a", Page = 1, Num = "1", BubbleX = 150, BubbleY = 200, LeaderX = 150, LeaderY = 200, Size = 32, LineWidth = 2, Color = "#E60000" };
                var src = new AnnotationSession { PageCount = 1, Scale = 1.0 };
                src.Annos.Add(a);
                // The binding records a 300×400 crop box, while the written page is 595×842;
                // loading sees the mismatch, sets IdentityChanged and leaves a non-empty note.
                var binding = new Dictionary<string, object> { { "page", 1 }, { "cropBox", new object[] { 0.0, 0.0, 300.0, 400.0 } }, { "rot", 0.0 } };
                MarkerTail.Write(bound, MarkerTail.BuildMeta(src, 1, "h", 0, new List<Dictionary<string, object>> { binding }));
                var adapted = new AnnotationSession { PageCount = 1 };
                AnnoLoader.LoadInto(adapted, bound, 1, annot, null, null, false);
                Assert.True(adapted.IdentityChanged);
                Assert.NotEqual("", adapted.LoadAdaptNote);
            }
        }

        /// <summary>
        /// Builds PDFs by hand to scan a third-party circle bubble beside a native stamp, convert
        /// the result, and read the newest revision of an updated page.
        /// </summary>
        [Fact]
        public void WeldConvert_ScansThirdPartyBubbles_AndConvertsWithMarker()
        {
            using (var env = new TestEnv())
            {
                env.Set("TALROLOR_UI_LOG_DIR", env.PathOf("logs"));
                // Four Bézier curves draw a circle of radius 10 around (400, 200), matching the
                // Rect [390 190 410 210] of object 4, with the text "9" inside.
                string circle = "1 w\n0 0 1 RG\n410 200 m\n410 205.523 405.523 210 400 210 c\n394.477 210 390 205.523 390 200 c\n390 194.477 394.477 190 400 190 c\n405.523 190 410 194.477 410 200 c\nS\nBT\n/F1 12 Tf\n(9) Tj\nET\n";
                string native = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"id\":\"k1\",\"uniqueCode\":\"HK0001\",\"page\":1,\"num\":\"5\",\"prefix\":\"\",\"suffix\":\"\",\"borderStyle\":\"circle\",\"hasLeader\":false,\"leaderX\":0,\"leaderY\":0,\"bubbleX\":50,\"bubbleY\":60,\"size\":32,\"lineWidth\":2,\"fontSize\":0,\"color\":\"#E60000\",\"textColor\":\"\",\"external\":false,\"_s\":1}"));
                var sb = new StringBuilder("%PDF-1.4\n");
                sb.Append("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                sb.Append("2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
                sb.Append("3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 600 400] /Resources << >> /Annots [4 0 R 6 0 R] >>\nendobj\n");
                sb.Append("4 0 obj\n<< /Type /Annot /Subtype /Circle /Rect [390 190 410 210] /Contents (9) /AP << /N 5 0 R >> >>\nendobj\n");
                sb.Append("5 0 obj\n<< /Length 200 >>\nstream\n" + circle + "endstream\nendobj\n");
                // Object 6 is a native stamp whose data field holds the encoded record, while
                // object 4 is the third-party circle the scan should pick up.
                sb.Append("6 0 obj\n<< /Type /Annot /Subtype /Stamp /Rect [30 50 70 90] /T (SoltaRexAnnotation) /NM (TALROLOR_keep1) /TALROLORData (" + native + ") >>\nendobj\n");
                sb.Append("trailer\n<< /Root 1 0 R /Size 7 >>\n");
                string pdf = env.PathOf("w.pdf");
                // Latin-1 maps each char to one byte; the file has no xref table or startxref, yet
                // the scan is expected to succeed.
                File.WriteAllText(pdf, sb.ToString(), Encoding.GetEncoding("latin1"));

                // The scan reports the native stamp (kept 1) and one third-party weld numbered 9,
                // which receives HK0002 because HK0001 is already held by the native record.
                var scan = WeldConvertCore.Scan(pdf, null);
                Assert.Equal(true, scan["ok"]);
                Assert.Equal(true, scan["native"]);
                var welds = (List<Dictionary<string, object>>)scan["welds"];
                var w = Assert.Single(welds);
                Assert.Equal("9", Convert.ToString(w["num"]));
                Assert.Equal("HK0002", Convert.ToString(w["uniqueCode"]));
                Assert.Equal(1, Convert.ToInt32(scan["kept"]));

                string outPdf = env.PathOf("w-welded.pdf");
                // Converting carries at least one annotation over and leaves a readable marker in
                // the output.
                var res = WeldConvertCore.Convert(pdf, outPdf, new PdfCoreMockClient(), null, scan);
                Assert.Equal(true, res["ok"]);
                Assert.True(Convert.ToInt32(res["carriedAnnos"]) >= 1);
                Assert.NotNull(MarkerTail.Read(outPdf));

                // An incremental update gives the page a loose circle, its number and a far line, none with contents:
                // the newest copy of the page is scanned, and the far line is no leader.
                var upd = new StringBuilder("%PDF-1.4\n");
                // The first revision's page has no /Annots; the later object 3 adds them, so only
                // reading the newest copy finds the circle, the FreeText "12" inside it and the
                // line at 500–560.
                upd.Append("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                upd.Append("2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
                upd.Append("3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 600 400] >>\nendobj\n");
                upd.Append("trailer\n<< /Root 1 0 R /Size 4 >>\n");
                upd.Append("3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 600 400] /Annots [4 0 R 5 0 R 6 0 R] >>\nendobj\n");
                upd.Append("4 0 obj\n<< /Type /Annot /Subtype /Circle /Rect [100 100 120 120] >>\nendobj\n");
                upd.Append("5 0 obj\n<< /Type /Annot /Subtype /FreeText /Rect [105 105 115 115] /Contents (12) >>\nendobj\n");
                upd.Append("6 0 obj\n<< /Type /Annot /Subtype /Line /Rect [500 300 560 390] >>\nendobj\n");
                upd.Append("trailer\n<< /Root 1 0 R /Size 7 >>\n");
                string updPdf = env.PathOf("upd.pdf");
                File.WriteAllText(updPdf, upd.ToString(), Encoding.GetEncoding("latin1"));
                // The three parts combine into one weld taking the FreeText number, and the far
                // line is not taken as its leader.
                var trio = Assert.Single((List<Dictionary<string, object>>)WeldConvertCore.Scan(updPdf, null)["welds"]);
                Assert.Equal("12", Convert.ToString(trio["num"]));
                Assert.Equal(false, trio["hasLeader"]);
            }
        }

        /// <summary>
        /// Plans renames that collide, form a cycle or use a bad character, then executes a plan
        /// over real files and a folder.
        /// </summary>
        [Fact]
        public void RenameCore_PlansNumberedTargetsAndExecutes()
        {
            using (var env = new TestEnv())
            {
                string err;
                // Three entries sharing the name X get the suffixes -1 to -3; the result is sorted
                // before comparing, so plan order is not assumed.
                var three = RenameCore.Plan(new List<RenameEntry>
                {
                    new RenameEntry { OldName = "a.pdf", Ext = ".pdf", NewName = "X" },
                    new RenameEntry { OldName = "b.pdf", Ext = ".pdf", NewName = "X" },
                    new RenameEntry { OldName = "c.pdf", Ext = ".pdf", NewName = "X" }
                }, env.Dir, out err);
                Assert.Equal(new[] { "X-1.pdf", "X-2.pdf", "X-3.pdf" }, three.Select(p => Path.GetFileName(p.New)).OrderBy(x => x));
                // A→B with B→A is a cycle, so Plan returns null and err holds the cycle message;
                // the colon in "x:y" likewise gives null with the illegal-character message.
                Assert.Null(RenameCore.Plan(new List<RenameEntry>
                {
                    new RenameEntry { OldName = "A.pdf", Ext = ".pdf", NewName = "B" },
                    new RenameEntry { OldName = "B.pdf", Ext = ".pdf", NewName = "A" }
                }, env.Dir, out err));
                Assert.Contains("循环", err);
                Assert.Null(RenameCore.Plan(new List<RenameEntry> { new RenameEntry { OldName = "a.pdf", Ext = ".pdf", NewName = "x:y" } }, env.Dir, out err));
                Assert.Contains("非法字符", err);

                // As the window lists a picked folder (Loc, IsDir, Ext) and its rules name the entries (prefix + sequence).
                File.WriteAllText(env.PathOf("a.pdf"), "%PDF-1.4");
                File.WriteAllText(env.PathOf("b.pdf"), "%PDF-1.4");
                Directory.CreateDirectory(env.PathOf("sub"));
                var listed = new List<RenameEntry>
                {
                    new RenameEntry { OldName = "a.pdf", Ext = ".pdf", Loc = env.Dir, NewName = "Y" },
                    new RenameEntry { OldName = "b.pdf", Ext = ".pdf", Loc = env.Dir, NewName = "Y" },
                    new RenameEntry { OldName = "sub", IsDir = true, Loc = env.Dir, NewName = "P_sub01" }
                };
                // The base folder is null here because each entry carries its own Loc; executing
                // renames a.pdf and b.pdf to Y-1 and Y-2 and the sub folder to P_sub01.
                var plan = RenameCore.Plan(listed, null, out err);
                Assert.True(KernelTool.Truthy(RenameCore.Execute(plan), "ok"));
                Assert.True(File.Exists(env.PathOf("Y-1.pdf")) && File.Exists(env.PathOf("Y-2.pdf")));
                Assert.True(Directory.Exists(env.PathOf("P_sub01")));
                Assert.False(File.Exists(env.PathOf("a.pdf")));
            }
        }

        /// <summary>
        /// Checks the PDF prechecks, output-over-source detection and range parsing, which all
        /// answer before any helper process is used.
        /// </summary>
        [Fact]
        public void PdfTools_PrechecksAndRangeErrorsBeforeTheHelperRuns()
        {
            using (var env = new TestEnv())
            {
                string good = env.PathOf("good.pdf");
                // good.pdf has the header, more than 2048 bytes and an EOF marker; bad.pdf lacks
                // the header and small.pdf is only the header, and each gets its own message.
                File.WriteAllText(good, "%PDF-1.4\n" + new string('x', 2048) + "\n%%EOF\n");
                File.WriteAllText(env.PathOf("bad.pdf"), "not a pdf " + new string('x', 2048));
                File.WriteAllText(env.PathOf("small.pdf"), "%PDF-1.4");
                Assert.Equal("", PdfToolsCore.PrecheckOne(good));
                Assert.Equal("不是 PDF 或已损坏", PdfToolsCore.PrecheckOne(env.PathOf("bad.pdf")));
                Assert.Equal("文件过小（可能未下载完）", PdfToolsCore.PrecheckOne(env.PathOf("small.pdf")));
                var items = new List<PdfMergeItem> { new PdfMergeItem { Path = good, Name = "good.pdf" } };
                // Writing the output over one of the inputs is detected.
                Assert.True(PdfToolsCore.OutputHitsSource(items, good));
                // The helper is a text file, so the range errors for "1-0" (start after end) and
                // "abc" (bad format) can only come from parsing, and Merge with it is expected to
                // fail.
                File.WriteAllText(env.PathOf("pdftools.exe"), "x");
                var tool = new KernelTool(env.PathOf("pdftools.exe"));
                Assert.Contains("起始页不能大于结束页", Convert.ToString(PdfToolsCore.Split(tool, good, env.Dir, "拆分", null, new List<string> { "1-0" })["error"]));
                Assert.Contains("格式应为", Convert.ToString(PdfToolsCore.Split(tool, good, env.Dir, "拆分", null, new List<string> { "abc" })["error"]));
                Assert.False(KernelTool.Truthy(PdfToolsCore.Merge(tool, items, env.PathOf("m.pdf")), "ok"));
                // The colon becomes an underscore and ".pdf" is appended.
                Assert.Equal("合并_1.pdf", PdfToolsCore.MergeFileName("合并:1"));
            }
        }
    }
}
