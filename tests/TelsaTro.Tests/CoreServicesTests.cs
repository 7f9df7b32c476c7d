/*
 * Exercises the app's services outside the annotation model: xlsx writing and reading, ledger
 * export, table OCR with its cache and batch cancel, the cloud-OCR ink guard, OCR text fixes,
 * licence and auth refusals, the update check and hashed download, report calls, extraction
 * parsers, the diagnostics pack and startup helpers. Network services are replaced by static
 * hooks, a loopback server or mock clients. Every test that sets a hook clears it in finally,
 * because the hooks are static and outlive the test. Environment variables point settings and
 * licence paths into the TestEnv folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
using TorvoFen;
using Xunit;

namespace TelsaTro.Tests
{
    public class CoreServicesTests
    {
        [Fact]
        public void Xlsx_WritesSheetsThatReadBack_AndParamRows()
        {
            using (var env = new TestEnv())
            {
                // The remark holds an ampersand, so the write must escape it as XML and the read
                // must unescape it.
                string path = env.PathOf("t.xlsx");
                var ps = new List<WeldParam>
                {
                    new WeldParam { Id = "WP0001", LineNumber = "P-101", Spec = "DN100", Material = "20#", Thickness = "6mm", Remark = "补口 & 试压" },
                    new WeldParam { Id = "WP0002", LineNumber = "P-102", Spec = "DN150", Material = "304", Thickness = "8mm", Remark = "" }
                };
                Assert.True(XlsxSimple.WriteMulti(path, new List<XlsxSheet>
                {
                    new XlsxSheet { Name = "参数库", Rows = XlsxSimple.ParamsToRows(ps) },
                    new XlsxSheet { Name = "其它", Rows = new List<string[]> { new[] { "x" } } }
                }), XlsxSimple.LastError);
                // Read returns only the first sheet, and ParamsToRows writes no header, so there
                // are exactly the two param rows of six cells each.
                var back = XlsxSimple.Read(path);
                Assert.Equal(2, back.Count);
                Assert.Equal("WP0001|P-101|DN100|20#|6mm|补口 & 试压", string.Join("|", back[0]));
                Assert.Equal(6, back[1].Length);
                bool hadHeader;
                var objs = XlsxSimple.RowsToParams(back, out hadHeader);
                Assert.False(hadHeader);
                Assert.Equal("DN150", objs[1]["spec"]);
                // With a header row, columns are mapped by name, so 管线号 in the second column still
                // fills lineNumber.
                var withHeader = XlsxSimple.RowsToParams(new List<string[]> { new[] { "备注", "管线号" }, new[] { "r", "P-9" } }, out hadHeader);
                Assert.True(hadHeader);
                Assert.Equal("P-9", Assert.Single(withHeader)["lineNumber"]);
                // A file that is not a zip makes Read throw and leaves a message in LastError.
                File.WriteAllText(env.PathOf("bad.xlsx"), "not a zip");
                Assert.ThrowsAny<Exception>(() => XlsxSimple.Read(env.PathOf("bad.xlsx")));
                Assert.NotEqual("", XlsxSimple.LastError);

                // A workbook with shared strings, as spreadsheet programs write it.
                string shared = env.PathOf("shared.xlsx");
                // The sheet file is named data.xml and is named only through relationship rId7, so
                // Read has to follow the workbook rels.
                using (var z = ZipFile.Open(shared, ZipArchiveMode.Create))
                {
                    Action<string, string> put = (n, x) => { using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(x); };
                    put("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"A\" sheetId=\"1\" r:id=\"rId7\"/></sheets></workbook>");
                    put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId7\" Target=\"worksheets/data.xml\"/></Relationships>");
                    put("xl/sharedStrings.xml", "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>页码</t></si><si><r><t>焊</t></r><r><t>口</t></r></si></sst>");
                    // A1 and C1 are shared-string indexes, and the second string is split into
                    // rich-text runs. Row 2 is absent, and B3 holds a plain number.
                    put("xl/worksheets/data.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\" t=\"s\"><v>1</v></c></row><row r=\"3\"><c r=\"B3\"><v>12.5</v></c></row></sheetData></worksheet>");
                }
                var sh = XlsxSimple.Read(shared);
                // Gaps are filled: the missing row 2 still counts toward 3 rows, the missing B1
                // reads as an empty cell, the runs are joined, and 12.5 comes back as text.
                Assert.Equal(3, sh.Count);
                Assert.Equal(new[] { "页码", "", "焊口" }, sh[0]);
                Assert.Equal("12.5", sh[2][1]);
            }
        }

        [Fact]
        public void LedgerExport_LocalWritesRows_CloudWithoutTokenWritesHeaderOnly()
        {
            using (var env = new TestEnv())
            {
                // The licence path points at a file that does not exist, which gives the cloud
                // export below no token.
                env.Set("TALROLOR_LICENSE_DAT", env.PathOf("none.dat"));
                var welds = new List<Weld> { new Weld { UniqueCode = "HK0001", Page = 1, Num = "1", Spec = "DN50" }, new Weld { UniqueCode = "HK0002", Page = 2, Num = "2", External = true } };
                // Local mode writes the header plus one row per exported weld and reports code
                // local-dev.
                var local = LedgerExport.ExportXlsx(welds, null, w => false, env.PathOf("l.xlsx"), "焊口标注", false);
                Assert.True(local.Ok, local.Error);
                Assert.Equal("local-dev", local.Code);
                var rows = XlsxSimple.Read(env.PathOf("l.xlsx"));
                Assert.Equal(local.Rows + 1, rows.Count);
                Assert.Contains(rows, r => r.Contains("HK0001"));

                // The server is under the reserved .invalid domain. Without a token the export
                // still succeeds, with 0 rows, a notice, and a file holding only the header.
                var cloud = LedgerExport.ExportXlsx(welds, null, w => false, env.PathOf("c.xlsx"), "焊口标注", true, "https://license.invalid");
                Assert.True(cloud.Ok);
                Assert.Equal(0, cloud.Rows);
                Assert.NotEqual("", cloud.Notice);
                Assert.Single(XlsxSimple.Read(env.PathOf("c.xlsx")));
            }
        }

        /// <summary>
        /// Wraps the mock with a 30 ms delay per request so the batch is still in flight when the
        /// test looks. The sleep sits outside the lock so calls overlap, while the lock lets only
        /// one call reach the shared mock at a time.
        /// </summary>
        sealed class SlowOcr : IMatOcrClient
        {
            readonly MatOcrMockClient inner = new MatOcrMockClient();
            public string LastError { get { return inner.LastError; } }
            public string Backend { get { return "mock"; } }
            public bool Available { get { return true; } }
            public string Ready { get { return inner.Ready; } }
            public Dictionary<string, object> Request(string kind, Dictionary<string, object> arg) { Thread.Sleep(30); lock (inner) return inner.Request(kind, arg); }
            public void Dispose() { }
        }

        [Fact]
        public void TableOcr_RecognizesCachesBuildsAndExports_BatchCancels()
        {
            using (var env = new TestEnv())
            {
                env.Set("TALROLOR_UI_SETTINGS_DIR", env.Dir);
                var ocr = new MatOcrMockClient();
                ocr.SetFixtureRows(TelsaTro.TalrolorClients.Mock.MockMatOcr.DefaultFixtureRows);
                var s = new RecognitionSession(ocr, new Dictionary<string, object>());
                // The same file, page and region are asked for twice: the first call recognizes
                // the page and the second is served from the cache.
                var r1 = s.RecognizePage("a.pdf", 1, new double[] { 10, 10, 200, 100 }, null);
                Assert.True(r1.Ok, r1.Error);
                Assert.False(r1.CacheHit);
                Assert.True(s.RecognizePage("a.pdf", 1, new double[] { 10, 10, 200, 100 }, null).CacheHit);
                var t = r1.Table;
                Assert.True(t.HasHeader);
                Assert.Equal("序号", t.Header[0]);
                Assert.Contains(t.Rows, row => row.Contains("法兰") || row.Contains("316L"));
                // The single-page array written to xlsx reads back with the same number of rows.
                var aoa = RecogExport.BuildSingleAoa(t, 1, "PL-1");
                Assert.Equal(true, RecogExport.ExportXlsx(env.PathOf("o.xlsx"), aoa, "识别")["ok"]);
                Assert.Equal(aoa.Count, XlsxSimple.Read(env.PathOf("o.xlsx")).Count);
                // A note in the third raw column appears at index 3 of row 1 of the batch array,
                // one column further right.
                var noteRow = new PageOcrResult { Page = 2, Ok = true, RawRows = new List<string[]> { new[] { "", "", "注：材质见图纸" } } };
                Assert.Equal("注：材质见图纸", RecogExport.BuildBatchAoa(new[] { noteRow }, null, true, null)[1][3]);

                var slow = new RecognitionSession(new SlowOcr(), new Dictionary<string, object>());
                var cts = new CancellationTokenSource();
                int progress = 0, maxInflight = 0;
                // 200 pages are queued on a pool thread, so the progress callback runs off the
                // test thread and uses Interlocked.Exchange.
                var task = Task.Run(() => slow.BatchRun("b.pdf", Enumerable.Range(1, 200).ToList(), null, null, 4, (d, n) => Interlocked.Exchange(ref progress, d), cts.Token, null));
                // Polls every 10 ms, at most 40 times, until some request is in flight, then
                // cancels.
                for (int i = 0; i < 40 && maxInflight == 0; i++) { maxInflight = Math.Max(maxInflight, slow.Inflight); Thread.Sleep(10); }
                cts.Cancel();
                // task.Result waits for BatchRun to finish. After the cancel nothing is in flight,
                // fewer than 200 pages have results, and some progress was reported.
                var rep = task.Result;
                Assert.True(maxInflight > 0);
                Assert.Equal(0, slow.Inflight);
                Assert.True(rep.Results.Count < 200);
                Assert.True(progress > 0);
            }
        }

        [Fact]
        public void CloudOcr_InkGuard_KeepsAThinRuledTable_RefusesRowsFromABlankPage()
        {
            // A page rendered at 1600×2264 with a 40-row table of 2-px rules, measured on its 400-px thumbnail as the chain does.
            int w = 1600, h = 2264;
            // The page is an all-white RGBA buffer, and blank is copied before any rule is drawn.
            var page = Enumerable.Repeat((byte)255, w * h * 4).ToArray();
            var blank = (byte[])page.Clone();
            // The rules are 2 px thick. Horizontal rules run every 48 px from y 200 for 40 rows,
            // up to y 2120. Vertical rules run every 280 px at x 100, 380, 660, 940 and 1220. Only
            // the three colour channels are set to 0, so alpha stays 255.
            for (int y = 200; y < 200 + 40 * 48; y++)
                for (int x = 100; x < 1500; x++)
                    if ((y - 200) % 48 < 2 || (x - 100) % 280 < 2) for (int c = 0; c < 3; c++) page[(y * w + x) * 4 + c] = 0;
            // 282 is 1600×400/2264 rounded down, which keeps the page's aspect ratio at a height
            // of 400 px.
            int tw = 282, th = 400;
            var rows = Enumerable.Range(1, 40).Select(i => new[] { i.ToString(), "法兰", "DN50" }).ToList();
            // The ruled page's faint ratio on the thumbnail must exceed 0.02, so its 40 rows are
            // kept. The blank page with the same rows is flagged as hallucinated.
            double ink = GlmPix.FaintRatio(tw, th, GlmPix.ScalePx(w, h, page, tw, th));
            Assert.True(ink > 0.02, ink.ToString());
            Assert.False(GlmPix.Hallucinated(ink, rows));
            Assert.True(GlmPix.Hallucinated(GlmPix.FaintRatio(tw, th, GlmPix.ScalePx(w, h, blank, tw, th)), rows));
        }

        [Fact]
        public void OcrFix_CorrectsLookAlikesProtectedNamesAndTerms()
        {
            // The term list has a plain term, one limited to the size kind, and one whose wrong
            // side is also a protected name.
            var d = new Dictionary<string, object>
            {
                { "terms", new List<Dictionary<string, object>> { new Dictionary<string, object> { { "wrong", "法蓝" }, { "right", "法兰" }, { "enabled", true } },
                                                                    new Dictionary<string, object> { { "wrong", "Sch" }, { "right", "SCH" }, { "enabled", true }, { "kinds", new List<string> { "size" } } },
                                                                    new Dictionary<string, object> { { "wrong", "DN150" }, { "right", "DN160" }, { "enabled", true } } } },
                { "protected", new List<string> { "ABCD1234", "DN150" } }
            };
            Func<string, string, string> fix = (t, k) => Convert.ToString(OcrFix.FixCellEx(t, k, d)["text"]);
            // Look-alike letters in codes are corrected: l becomes 1 in 3l6L and GB/T8l63, and O
            // becomes 0 in S304O8. A correct desc, lowercase Sch included, is left alone because
            // the Sch term applies only to size.
            Assert.Equal("316L", fix("3l6L", "material"));
            Assert.Equal("GB/T8163", fix("GB/T8l63", "desc"));
            Assert.Equal("S30408", fix("S304O8", "material"));
            Assert.Equal("SMLS,20,GB/T8163,Sch40", fix("SMLS,20,GB/T8163,Sch40", "desc"));
            // ABCD1235 is one character away from the protected ABCD1234 and is restored. The
            // exact name counts 0 hits, and ABCD9999 is too far off to be changed.
            Assert.Equal("ABCD1234", fix("ABCD1235", "desc"));
            Assert.Equal(0, Convert.ToInt32(OcrFix.FixCellEx("ABCD1234", "desc", d)["hits"]));
            Assert.Equal("ABCD9999", fix("ABCD9999", "desc"));
            // A term also applies inside a longer word. DN150 is protected, so the DN150 to DN160
            // term does not fire.
            Assert.Equal("法兰盘", fix("法蓝盘", "desc"));
            Assert.Equal("DN150", fix("DN150", "size"));
            // ApplyDict honours the kinds list: Sch becomes SCH for size but not for desc.
            Assert.Equal("SCH-40", Convert.ToString(OcrFix.ApplyDict("Sch-40", d, "size")["text"]));
            Assert.Equal("Sch-40", Convert.ToString(OcrFix.ApplyDict("Sch-40", d, "desc")["text"]));

            // For cells 5, x2 and DN5O with kinds no, qty and size, one error and one warning are
            // reported.
            var chk = OcrFix.RowChecks(new List<string> { "5", "x2", "DN5O" }, new List<string> { "no", "qty", "size" }, 3);
            Assert.Single((System.Collections.IList)chk["errs"]);
            Assert.Single((System.Collections.IList)chk["warns"]);
        }

        [Fact]
        public void Licence_RefusalsAndGateDenials()
        {
            using (var env = new TestEnv())
            {
                // The licence file path points into the test folder, so the check below can show
                // that a failed login writes nothing there.
                env.Set("TALROLOR_LICENSE_DAT", env.PathOf("license.dat"));
                try
                {
                    // KernelStatusHook takes the place of the licence status and HttpHook the
                    // place of the server. Both are static, hence the reset in finally.
                    LicenseCenter.Init(new PdfCoreMockClient(), env.Dir);
                    LicenseCenter.KernelStatusHook = () => new Dictionary<string, object> { { "ok", false }, { "reason", "no-license" }, { "machine", "ABCDEF0123456789" } };
                    var calls = new List<string>();
                    LicenseCenter.HttpHook = (path, method, body) => { calls.Add(path); return new Dictionary<string, object> { { "ok", false }, { "code", "CODE_WRONG" }, { "msg", "验证码错误或已过期" } }; };
                    // A refused login passes the server message through, and its first request
                    // goes to /api/user/login. No licence file is written.
                    var login = LicenseCenter.PhoneLogin("13800000001", "000000");
                    Assert.Equal(false, login["ok"]);
                    Assert.Contains("验证码错误或已过期", Convert.ToString(login["msg"]));
                    Assert.Equal("/api/user/login", calls[0]);
                    Assert.False(File.Exists(env.PathOf("license.dat")));

                    // An offline reply is turned into the short 断网 message.
                    LicenseCenter.HttpHook = (path, method, body) => new Dictionary<string, object> { { "ok", false }, { "offline", true } };
                    Assert.Equal("断网", Convert.ToString(LicenseCenter.GetCode("13800000001")["msg"]));

                    // AuthGate reports the kernel reason as lic. no-license also asks for a login,
                    // expired passes through, and offline puts 断网 in body. With no hook, Check
                    // still returns a result.
                    var deny = AuthGate.Check();
                    Assert.Equal("no-license", deny["lic"]);
                    Assert.Equal(true, deny["needLogin"]);
                    LicenseCenter.KernelStatusHook = () => new Dictionary<string, object> { { "ok", false }, { "reason", "expired" } };
                    Assert.Equal("expired", AuthGate.Check()["lic"]);
                    LicenseCenter.KernelStatusHook = () => new Dictionary<string, object> { { "ok", false }, { "reason", "offline" } };
                    Assert.Equal("断网", AuthGate.Check()["body"]);
                    LicenseCenter.KernelStatusHook = null;
                    Assert.NotNull(AuthGate.Check());
                    // ForAction puts the offline text before the action. An HTTP 500 is not
                    // treated as offline.
                    Assert.Equal("断网，识别失败", NetMsg.ForAction("识别失败"));
                    Assert.False(NetMsg.IsOffline(new Dictionary<string, object> { { "httpStatus", 500 } }));
                }
                finally { LicenseCenter.HttpHook = null; LicenseCenter.KernelStatusHook = null; }
            }
        }

        [Fact]
        public void Update_ChecksLoopbackServer_AndDownloadVerifiesHash()
        {
            using (var env = new TestEnv())
            {
                // A seeded Random makes the payload repeatable, and the hash is lowercase hex
                // without dashes.
                var payload = new byte[50000];
                new Random(42).NextBytes(payload);
                string sha;
                using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
                // svr is declared first so the handler can put svr.Url into the version reply. The
                // lambda runs only when requests arrive, after the assignment.
                LoopbackHttp svr = null;
                svr = new LoopbackHttp(p => p.StartsWith("/api/version/get")
                    ? Encoding.UTF8.GetBytes("{\"ok\":true,\"data\":{\"hasNew\":true,\"version\":\"3.0.8\",\"url\":\"" + svr.Url + "/setup.exe\",\"sha256\":\"" + sha + "\",\"notes\":\"n\"}}")
                    : payload);
                using (svr)
                {
                    // 3.0.7 against the reported 3.0.8 gives hasNew true.
                    var chk = UpdateCheck.Check(svr.Url, "3.0.7", 6000);
                    Assert.Equal(true, chk["hasNew"]);
                    Assert.Equal("3.0.8", chk["version"]);
                    // With true as the second argument, the service accepts the loopback http URL.
                    // With false, the same call fails with an error that mentions https.
                    var svc = new UpdateService(env.Dir, true);
                    // The downloaded file must match the payload byte for byte. A wrong hash fails
                    // verification, and an empty hash is refused outright.
                    var dl = svc.Download(svr.Url + "/setup.exe", sha);
                    Assert.Equal(true, dl["ok"]);
                    Assert.Equal(payload, File.ReadAllBytes(Convert.ToString(dl["path"])));
                    var bad = svc.Download(svr.Url + "/setup.exe", new string('0', 64));
                    Assert.Contains("校验失败", Convert.ToString(bad["error"]));
                    Assert.Contains("SHA-256", Convert.ToString(svc.Download(svr.Url + "/setup.exe", "")["error"]));
                    Assert.Contains("https", Convert.ToString(new UpdateService(env.Dir, false).Download(svr.Url + "/setup.exe", sha)["error"]));
                }
                // A string that is not a URL gets a fixed failure text.
                Assert.Equal("检查失败：更新服务器地址不合法", UpdateCheck.Check("not-a-url", "3.0.7", 1000)["text"]);
            }
        }

        [Fact]
        public void Garmetec_ReportsThroughHooks_AndMapsFailures()
        {
            using (var env = new TestEnv())
            {
                string src = env.PathOf("src.xlsx");
                File.WriteAllText(src, "data");
                var docx = new byte[] { 0x50, 0x4B, 0x03, 0x04, 1, 2 };
                var paths = new List<string>();
                try
                {
                    GarmetecCore.TokenHook = () => "tk";
                    // The hook answers by path: pkgs lists two packages, pack returns the
                    // document, and any other path returns a named template file. Both documents
                    // carry the docx bytes, so written files can be compared exactly.
                    GarmetecCore.HttpHook = (server, path, body, ms) =>
                    {
                        paths.Add(path);
                        if (path == "/api/report/pkgs") return new Dictionary<string, object> { { "ok", true }, { "data", new Dictionary<string, object> { { "pkgs", new List<string> { "TP-01", "TP-02" } } } } };
                        if (path == "/api/report/pack") return new Dictionary<string, object> { { "ok", true }, { "data", new Dictionary<string, object> { { "docxB64", Convert.ToBase64String(docx) } } } };
                        return new Dictionary<string, object> { { "ok", true }, { "data", new Dictionary<string, object> { { "fileB64", Convert.ToBase64String(docx) }, { "fileName", "模板.xlsx" } } } };
                    };
                    var lp = GarmetecCore.ListPkgs(src, "https://s");
                    Assert.Equal(new[] { "TP-01", "TP-02" }, (List<string>)lp["pkgs"]);
                    // ReportOut turns the colon in TP:01 into an underscore and appends the report
                    // suffix.
                    string outPath = GarmetecCore.ReportOut(env.PathOf("out"), "TP:01");
                    Assert.EndsWith("TP_01_试压包.docx", outPath);
                    Assert.Equal(true, GarmetecCore.Report(src, "TP-01", outPath, "项目", "", "", "", "", "https://s")["ok"]);
                    Assert.Equal(docx, File.ReadAllBytes(outPath));
                    Assert.Equal(true, GarmetecCore.MakeTemplate(env.Dir, "https://s")["ok"]);
                    Assert.True(File.Exists(env.PathOf("模板.xlsx")));

                    // An offline reply maps to 断网. An empty token is reported as an expired login
                    // even while the hook would still answer offline.
                    GarmetecCore.HttpHook = (server, path, body, ms) => new Dictionary<string, object> { { "ok", false }, { "offline", true } };
                    Assert.Equal("断网", GarmetecCore.ListPkgs(src, "https://s")["message"]);
                    GarmetecCore.TokenHook = () => "";
                    Assert.Equal("登录状态已失效，请重新登录", GarmetecCore.ListPkgs(src, "https://s")["message"]);
                }
                finally { GarmetecCore.HttpHook = null; GarmetecCore.TokenHook = null; }
            }
        }

        [Fact]
        public void DataExtract_ParsersAndMatchers()
        {
            // Duplicates are dropped and ranges expanded, so 1,3,3,5-6 gives 1,3,5,6. A range past
            // the page count is cut to 8 pages, and text with no number gives an empty list.
            Assert.Equal(new[] { 1, 3, 5, 6 }, DataExtractCore.ParsePages("1,3,3,5-6", 10));
            Assert.Equal(8, DataExtractCore.ParsePages("1-100", 8).Count);
            Assert.Empty(DataExtractCore.ParsePages("x", 8));
            // Headings, rules and table rows are dropped. List markers and indentation are
            // stripped, which leaves the three item texts.
            var md = DataExtractCore.ParseMdItems("# 材料表\n\n---\n| 序号 | 规格 |\n|---|---|\nP13-A-20\nEL +5010\n  - E 178003 N 113590\n");
            Assert.Equal(new[] { "P13-A-20", "EL +5010", "E 178003 N 113590" }, md.Select(i => i.T));
            // Every keyword must appear, compared without regard to case: P-1 DN50 and p-3 dn80
            // match, but P-2 lacks D.
            Assert.Equal(new[] { 0, 3 }, DataExtractCore.MatchIndexes(new List<string> { "P-1 DN50", "P-2", "X", "p-3 dn80" }, new List<string> { "P", "D" }));
            string err;
            // With the flag true, an invalid pattern such as ( gives no matches and sets err
            // rather than throwing.
            Assert.Empty(DataExtractCore.MatchIndexesEx(new List<string> { "a" }, new List<string> { "(" }, true, out err));
            Assert.NotNull(err);
        }

        [Fact]
        public void DiagPack_MasksPathsAndHoldsVersionAndLog()
        {
            using (var env = new TestEnv())
            {
                string logs = env.PathOf("logs");
                Directory.CreateDirectory(logs);
                // The log holds a JSON-escaped user path and a plain drive path, and both must be
                // masked in the pack.
                File.WriteAllText(Path.Combine(logs, "save-20260101.log"), "{\"file\":\"C:\\\\Users\\\\li\\\\文件.pdf\"} D:\\report\\焊口.xlsx\n");
                var r = DiagPack.Build(env.PathOf("out"), logs, ThemeState.Version, null);
                Assert.Equal(true, r["ok"]);
                using (var z = ZipFile.OpenRead(Convert.ToString(r["path"])))
                {
                    // The zip holds exactly version.txt and the log, compared in ordinal order.
                    // The log is masked with *** and gains an app-version line.
                    Assert.Equal(new[] { "version.txt", "诊断日志.txt" }, z.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
                    string log = new StreamReader(z.GetEntry("诊断日志.txt").Open(), Encoding.UTF8).ReadToEnd();
                    Assert.Contains("***", log);
                    Assert.DoesNotContain("C:\\Users", log);
                    Assert.DoesNotContain("文件.pdf", log);
                    Assert.Contains("app-version=3.0.7", log);
                }
            }
        }

        [Fact]
        public void StartupHelpers_FileAssocPlanCliArgsAndCacheClean()
        {
            using (var env = new TestEnv())
            {
                // BuildPlan lists the registry entries. .pdf names the ProgId among several
                // handlers, and the open command quotes %1 so paths with spaces stay one argument.
                var plan = FileAssoc.BuildPlan();
                Assert.Contains(plan, e => e.Key == ".pdf" && e.Multi != null && e.Multi.Contains(FileAssoc.ProgId));
                Assert.Contains(plan, e => e.Key.EndsWith("shell\\open\\command") && e.Value.Contains("\"%1\""));
                // Ensure lists the program under the .pdf\OpenWithProgids key, whose value names are the ProgIds; Unregister takes it out.
                Assert.NotEqual("", FileAssoc.Ensure());
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids")) Assert.Contains(FileAssoc.ProgId, k.GetValueNames());
                FileAssoc.Unregister();
                Assert.False(FileAssoc.IsRegistered());
                // No arguments is not a CLI run, but the --guismoke flag makes it one.
                Assert.False(ShellSystem.SingleInstance.IsCliInvocation(new string[0]));
                Assert.True(ShellSystem.SingleInstance.IsCliInvocation(new[] { "x.pdf", "--guismoke" }));
                string a = env.PathOf("甲.pdf"), b = env.PathOf("乙.pdf");
                File.WriteAllText(a, "x"); File.WriteAllText(b, "x");
                // Flags are dropped, a is kept once and the missing file is left out. The results
                // are full paths in no fixed order, so the check sorts b last.
                var args = ShellSystem.PdfOpenArgs(new[] { a, "--open", b, "--selftest", a, env.PathOf("缺.pdf"), "--open" });
                Assert.Equal(new[] { Path.GetFullPath(a), Path.GetFullPath(b) }, args.OrderBy(x => x == Path.GetFullPath(b)).ToArray());

                // Set returns the env, so both variables are set in one chain. The legacy folder
                // gets the task cache folder and an unrelated udf folder.
                env.Set("TALROLOR_LEGACY_APPDATA_DIR", env.PathOf("legacy")).Set("TALROLOR_UI_SETTINGS_DIR", env.PathOf("settings"));
                Directory.CreateDirectory(Path.Combine(env.PathOf("legacy"), OcrCacheIsolation.TaskDirName));
                Directory.CreateDirectory(Path.Combine(env.PathOf("legacy"), "udf"));
                // The first clean deletes only the task folder and keeps udf. A second call
                // reports already, and the marker is the app version plus .cachecleanv1.
                var first = OcrCacheIsolation.UpgradeCleanOnce(false);
                Assert.Equal(true, first["needed"]);
                Assert.Equal(true, first["deletedTasksDir"]);
                Assert.False(Directory.Exists(Path.Combine(env.PathOf("legacy"), OcrCacheIsolation.TaskDirName)));
                Assert.True(Directory.Exists(Path.Combine(env.PathOf("legacy"), "udf")));
                Assert.Equal(true, OcrCacheIsolation.UpgradeCleanOnce(false)["already"]);
                Assert.Equal(ThemeState.Version + ".cachecleanv1", OcrCacheIsolation.CacheCleanVer);
            }
        }
    }
}
