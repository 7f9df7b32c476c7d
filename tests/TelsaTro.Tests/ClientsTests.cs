using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
using TelsaTro.TalrolorClients.Mock;
using TorvoFen;
using Xunit;

namespace TelsaTro.Tests
{
    public class ClientsTests
    {
        [Fact]
        public void JsonLineProc_GetsReplyFromChild_AndNullOnceChildExited()
        {
            using (var p = new JsonLineProc())
            {
                // /bin/cat writes each line back unchanged, so the reply is the request as sent.
                // Its req of 1 is the number Request put on this first request.
                Assert.True(p.Start("/bin/cat", Path.GetTempPath(), ""));
                var r = p.Request(new Dictionary<string, object> { { "cmd", "ping" } }, 5000);
                Assert.NotNull(r);
                Assert.Equal("ping", r["cmd"]);
                Assert.Equal(1, r["req"]);
            }
            using (var p = new JsonLineProc())
            {
                // /bin/true exits at once; the loop below waits up to 5 s for Running to drop, so
                // the request meets a child that is already gone.
                Assert.True(p.Start("/bin/true", Path.GetTempPath(), ""));
                var sw = Stopwatch.StartNew();
                while (p.Running && sw.ElapsedMilliseconds < 5000) System.Threading.Thread.Sleep(20);
                // Even with a 30 s timeout, a request to an exited child must come back null well
                // within 10 s and give the reason in LastError.
                Assert.Null(p.Request(new Dictionary<string, object> { { "cmd", "ping" } }, 30000));
                Assert.True(sw.ElapsedMilliseconds < 10000);
                Assert.Equal("process-not-running", p.LastError);
            }
        }

        [Fact]
        public void ClientFactory_MocksOnlyUnderForceMock_RealClientsOnMissingFolder()
        {
            using (var env = new TestEnv())
            {
                // With the switch set, every client is a mock.
                env.Set("TALROLOR_FORCE_MOCK", "1");
                using (var f = new ClientFactory(env.Dir))
                {
                    Assert.IsType<PdfAnnotMockClient>(f.Annot);
                    Assert.IsType<PdfCoreMockClient>(f.Core);
                    Assert.Equal("mock", f.Ocr.Backend);
                }
                env.Set("TALROLOR_FORCE_MOCK", null);
                // With the switch cleared, ForceMock reads false and a folder that doesn't exist
                // still yields the real clients. Each of them reports itself unavailable, and the
                // folder is kept exactly as given.
                using (var f = new ClientFactory(env.PathOf("missing")))
                {
                    Assert.False(ClientFactory.ForceMock);
                    Assert.IsType<PdfAnnotRealClient>(f.Annot);
                    Assert.IsType<PdfCoreRealClient>(f.Core);
                    Assert.Equal("real", f.Ocr.Backend);
                    Assert.False(f.Annot.Available);
                    Assert.False(f.Core.Available);
                    Assert.False(f.Ocr.Available);
                    Assert.Equal(env.PathOf("missing"), f.KernelBinDir);
                }
                env.Set("TALROLOR_KERNEL_BIN", env.Dir);
                // A null folder falls back to the TALROLOR_KERNEL_BIN variable.
                using (var f = new ClientFactory(null)) Assert.Equal(env.Dir, f.KernelBinDir);
            }
        }

        [Fact]
        public void PdfCoreMock_OpensAndSavesPayload_RefusesBadOne()
        {
            using (var env = new TestEnv())
            {
                string pdf = env.PathOf("a.pdf");
                File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
                IPdfCoreClient core = new PdfCoreMockClient();
                var open = core.Open(pdf);
                Assert.Equal(true, open["ok"]);

                var weld = new Weld { Id = "w1", Page = 1, Num = "1", BubbleX = 10, BubbleY = 20, LeaderX = 10, LeaderY = 20, Size = 32, LineWidth = 2 };
                string good = env.PathOf("good.json");
                // The payload holds one weld at scale 1.6, built by MockPayload.BuildAnnots and
                // written as JSON for Save to read.
                File.WriteAllText(good, new JavaScriptSerializer().Serialize(MockPayload.BuildAnnots(new List<Weld> { weld }, 1.6)));
                var saved = core.Save(good, pdf, "full");
                Assert.Equal(true, saved["ok"]);
                Assert.Equal(0, saved["rc"]);

                string bad = env.PathOf("bad.json");
                // A scale given as a string must be refused; the test pins the refusal's rc at 23.
                File.WriteAllText(bad, "{\"scale\":\"x\",\"annots\":[]}");
                var refused = core.Save(bad, pdf, "full");
                Assert.Equal(false, refused["ok"]);
                Assert.Equal(23, refused["rc"]);
            }
        }

        [Fact]
        public void MatOcrMock_AnswersFixtureRows()
        {
            var ocr = new MatOcrMockClient();
            Assert.StartsWith("READY", ocr.Ready);
            var rows = new List<string[]> { new[] { "管线号", "规格" }, new[] { "P-101", "DN80" } };
            // Fixture rows come back as given, header included: 2 rows in, 2 rows out, each a
            // dictionary whose "c" entry holds the cells.
            ocr.SetFixtureRows(rows);
            var r = ocr.Request("table", new Dictionary<string, object> { { "pdfPath", "x.pdf" }, { "page", 0 }, { "rx", 1 }, { "ry", 2 }, { "rw", 300 }, { "rh", 200 } });
            Assert.Equal(0, r["rc"]);
            var got = (object[])r["rows"];
            Assert.Equal(2, got.Length);
            Assert.Equal("P-101", ((object[])((Dictionary<string, object>)got[1])["c"])[0]);
        }
    }
}
