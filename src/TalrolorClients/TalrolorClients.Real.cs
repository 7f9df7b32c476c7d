/*
 * Wraps external PDF helpers behind client interfaces. PdfAnnotRealClient and PdfCoreRealClient
 * send command dictionaries through a JsonLineProc child process and relaunch it when it is not
 * running; the two mock clients turn the same kinds of commands into text for in-process kernels.
 * PdfAnnotRealClient keeps a per-path cache of server document id, page count and page sizes under
 * one lock, and every rendering call first resolves the path through InfoOf so it can send the
 * cached id. Replies are reshaped so headless base64 images become data URLs and numbers become
 * doubles. Failures mostly come back as ok=false or empty=true dictionaries carrying an error
 * string, while failed opens throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelsaTro.TalrolorClients
{
    // ============================== PdfAnnot 真实实现 ==============================
    // 约定：
    //   open / open-lite {path}                    -> {ok,id,pages,sizes:[{w,h}或null]}（open-lite 可只带 size0）
    //   pagesize {id,page}                         -> + {w,h,rot}
    //   rendertile {id,page,scale,x,y,w,h,quality} -> + {x,y,cropW,cropH,pageW,pageH,jpg}
    //   rendertiles {id,page,scale,quality,tile,fast} -> + {pageW,pageH,cols,rows,tile,tiles:[{c,r,w,h,jpg}]}
    //   renderpage {id,page,scale,quality}         -> + {jpg,w,h}
    //   render {id,page,scale,mode:"crop"} -> {empty} 或 {w,h,png}|{crop,x,y,cropW,cropH,pageW,pageH,png}
    //   annots {id,page}       -> 原样返回
    //   cachestat              -> 原样返回
    //   close {id}
    //   jpg 是"无头 base64"；客户端统一加 data:image/jpeg;base64, 前缀。
    public sealed class PdfAnnotRealClient : IPdfAnnotClient
    {
        /// <summary>
        /// One child process carries every request this client makes; its LastError is what the
        /// failure dictionaries fall back to.
        /// </summary>
        private readonly JsonLineProc proc = new JsonLineProc();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly object gate = new object();
        /// <summary>
        /// Maps a file path, compared case-insensitively, to the id the current server process gave
        /// it; cleared with infoCache whenever the process has to be relaunched, so ids from an old
        /// process are not sent.
        /// </summary>
        private readonly Dictionary<string, int> pathIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-path info dictionaries holding id, pages, sizes and lite; PageSize writes into the
        /// cached sizes list in place.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> infoCache = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        public string BinDir { get; private set; }
        public string ExePath { get; private set; }
        public string LastError { get { return proc.LastError; } }
        public string Backend { get { return "real"; } }

        public PdfAnnotRealClient(string binDir)
        {
            BinDir = binDir;
            ExePath = Path.Combine(binDir, "pdfannot_srv.exe");
        }

        /// <summary>
        /// Only checks that the server executable and pdfium.dll sit in BinDir; nothing is started.
        /// </summary>
        public bool Available { get { return File.Exists(ExePath) && File.Exists(Path.Combine(BinDir, "pdfium.dll")); } }

        /// <summary>
        /// Launches the server, then pings up to three times with a 15 s timeout each and a 300 ms
        /// pause after a failed ping, so a dead server costs about 45.9 s before the exception.
        /// </summary>
        public void Start()
        {
            if (!proc.Start(ExePath, BinDir, null))
                throw new InvalidOperationException("pdfannot_srv 启动失败: " + proc.LastError);
            for (int i = 0; i < 3; i++)
            {
                Dictionary<string, object> r = proc.Request(new Dictionary<string, object> { { "cmd", "ping" } }, 15000);
                if (r != null && Truthy(r, "ok")) return;
                Thread.Sleep(300);
            }
            throw new InvalidOperationException("pdfannot_srv ping 无应答");
        }

        /// <summary>
        /// When the process is down, both caches are emptied before relaunching; a launch failure
        /// is stored in LastError and turned into a null reply, which every caller treats as a
        /// failed request.
        /// </summary>
        private Dictionary<string, object> Request(Dictionary<string, object> payload, int timeoutMs)
        {
            if (!proc.Running)
            {
                lock (gate) { pathIds.Clear(); infoCache.Clear(); }
                try { Start(); }
                catch (Exception ex) { proc.SetLastError(ex.Message); return null; }
            }
            return proc.Request(payload, timeoutMs);
        }

        // Open：返回里带 pages/sizes，文档信息缓存到 info，直到 CloseDoc
        public Dictionary<string, object> Open(string path)
        {
            // InfoOf returns any cached entry whatever mode created it, so after an earlier
            // OpenLite the sizes list here may hold only the first page.
            var info = InfoOf(path, lite: false);
            return new Dictionary<string, object>
            {
                { "ok", true }, { "id", info["id"] }, { "pages", info["pages"] }, { "sizes", info["sizes"] }
            };
        }

        // 精简打开：与 Open 共用 info 缓存。
        public Dictionary<string, object> OpenLite(string path)
        {
            // The lite flag in the reply is fixed to true and is not read from the cached info.
            var info = InfoOf(path, lite: true);
            return new Dictionary<string, object>
            {
                { "ok", true }, { "id", info["id"] }, { "pages", info["pages"] }, { "sizes", info["sizes"] }, { "lite", true }
            };
        }

        /// <summary>
        /// Sizes stored by InfoOf carry only w and h, so the cache answers only pages already
        /// fetched here with a rot value; the first call for each page always asks the server.
        /// </summary>
        public Dictionary<string, object> PageSize(string path, int pageOneBased)
        {
            var info = InfoOf(path, lite: true);
            int pages = Convert.ToInt32(info["pages"]);
            var sizes = (List<object>)info["sizes"];
            // Converts to a zero-based index: page 1 reads sizes[0]; page 0 or a page past the
            // count skips the cache but still queries the server.
            int i = pageOneBased - 1;
            if (i >= 0 && i < pages && i < sizes.Count && sizes[i] != null)
            {
                var s0 = sizes[i] as Dictionary<string, object>;
                if (s0 != null && s0.ContainsKey("rot")) return PageSizeResult(s0);
            }
            // 这页还没取过带 rot 的尺寸——按需补拉一次，并回写缓存
            var r = Request(new Dictionary<string, object> { { "cmd", "pagesize" }, { "id", info["id"] }, { "page", pageOneBased } }, 30000);
            // Only the process-level LastError is reported here, not an error field from the
            // reply.
            if (r == null || !Truthy(r, "ok")) return new Dictionary<string, object> { { "ok", false }, { "error", proc.LastError ?? "pagesize-fail" } };
            // Numbers are stored as doubles through Num; a reply without rot is recorded as
            // rotation 0, so the page is served from cache next time.
            var ss = new Dictionary<string, object> { { "w", Num(r, "w") }, { "h", Num(r, "h") }, { "rot", r.ContainsKey("rot") ? Num(r, "rot") : 0 } };
            if (r.ContainsKey("cropBox")) ss["cropBox"] = r["cropBox"];
            while (sizes.Count < pages) sizes.Add(null);
            // Pages outside 1..pages are answered but never written back.
            if (i >= 0 && i < pages) sizes[i] = ss;
            return PageSizeResult(ss);
        }

        /// <summary>
        /// Returns the size dictionary and repeats its rot, and cropBox when present, at the top
        /// level.
        /// </summary>
        private static Dictionary<string, object> PageSizeResult(Dictionary<string, object> ss)
        {
            var res = new Dictionary<string, object> { { "ok", true }, { "size", ss }, { "rot", ss["rot"] } };
            if (ss.ContainsKey("cropBox")) res["cropBox"] = ss["cropBox"];
            return res;
        }

        /// <summary>
        /// Renders one rectangle of a page as JPEG; the cached document id is sent, so the file
        /// must open successfully first or InfoOf throws.
        /// </summary>
        public Dictionary<string, object> Tile(string path, int pageOneBased, double scale, int x, int y, int w, int h, int quality)
        {
            var info = InfoOf(path, lite: false);
            var r = Request(new Dictionary<string, object> {
                { "cmd", "rendertile" }, { "id", info["id"] }, { "page", pageOneBased }, { "scale", scale },
                { "x", x }, { "y", y }, { "w", w }, { "h", h }, { "quality", quality }
            }, 120000);
            // A reply that claims ok but has no jpg is still a failure.
            if (r == null || !Truthy(r, "ok") || !r.ContainsKey("jpg"))
            {
                // Prefers the server's own error text, then LastError, then a fixed tag.
                string err = r != null && r.ContainsKey("error") ? Convert.ToString(r["error"]) : (proc.LastError ?? "tile-fail");
                return new Dictionary<string, object> { { "ok", false }, { "error", err } };
            }
            // Every coordinate passes through Num, so integer fields from the server are returned
            // as doubles and missing ones as 0.
            return new Dictionary<string, object>
            {
                { "ok", true }, { "w", Num(r, "w") }, { "h", Num(r, "h") }, { "x", Num(r, "x") }, { "y", Num(r, "y") },
                { "cropW", Num(r, "cropW") }, { "cropH", Num(r, "cropH") }, { "pageW", Num(r, "pageW") }, { "pageH", Num(r, "pageH") },
                { "dataUrl", "data:image/jpeg;base64," + Convert.ToString(r["jpg"]) }
            };
        }

        /// <summary>
        /// Renders a whole page as a grid of JPEG tiles in one request, with the longest timeout in
        /// this client (180 s).
        /// </summary>
        public Dictionary<string, object> BatchTiles(string path, int pageOneBased, double scale, int quality, int tile, bool fast = true)
        {
            var info = InfoOf(path, lite: false);
            var r = Request(new Dictionary<string, object> {
                { "cmd", "rendertiles" }, { "id", info["id"] }, { "page", pageOneBased }, { "scale", scale },
                { "quality", quality }, { "tile", tile }, { "fast", fast }
            }, 180000);
            if (r == null || !Truthy(r, "ok")) return new Dictionary<string, object> { { "ok", false }, { "error", proc.LastError ?? "tiles-fail" } };

            var tiles = new List<object>();
            IEnumerable arr = r.ContainsKey("tiles") ? r["tiles"] as IEnumerable : null;
            if (arr != null)
            {
                foreach (var o in arr)
                {
                    var t = o as Dictionary<string, object>;
                    // Entries that are not dictionaries are dropped, so the returned array can be
                    // shorter than cols times rows.
                    if (t == null) continue;
                    tiles.Add(new Dictionary<string, object>
                    {
                        { "c", t.ContainsKey("c") ? t["c"] : 0 }, { "r", t.ContainsKey("r") ? t["r"] : 0 },
                        { "w", t.ContainsKey("w") ? t["w"] : 0 }, { "h", t.ContainsKey("h") ? t["h"] : 0 },
                        { "dataUrl", "data:image/jpeg;base64," + Convert.ToString(t.ContainsKey("jpg") ? t["jpg"] : "") }
                    });
                }
            }
            return new Dictionary<string, object>
            {
                { "ok", true }, { "pageW", Num(r, "pageW") }, { "pageH", Num(r, "pageH") }, { "cols", Num(r, "cols") }, { "rows", Num(r, "rows") }, { "tile", Num(r, "tile") },
                { "tiles", tiles.ToArray() }
            };
        }

        /// <summary>
        /// Single JPEG of the whole page; unlike Tile, failures report only LastError, not the
        /// server's error text.
        /// </summary>
        public Dictionary<string, object> RenderPage(string path, int pageOneBased, double scale, int quality)
        {
            var info = InfoOf(path, lite: false);
            var r = Request(new Dictionary<string, object> { { "cmd", "renderpage" }, { "id", info["id"] }, { "page", pageOneBased }, { "scale", scale }, { "quality", quality } }, 120000);
            if (r == null || !Truthy(r, "ok") || !r.ContainsKey("jpg")) return new Dictionary<string, object> { { "ok", false }, { "error", proc.LastError ?? "renderpage-fail" } };
            return new Dictionary<string, object> { { "ok", true }, { "w", Num(r, "w") }, { "h", Num(r, "h") }, { "dataUrl", "data:image/jpeg;base64," + Convert.ToString(r["jpg"]) } };
        }

        /// <summary>
        /// Sends mode "crop" or an empty mode; images come back as PNG, not JPEG.
        /// </summary>
        public Dictionary<string, object> Render(string path, int pageOneBased, double scale, bool crop)
        {
            var info = InfoOf(path, lite: false);
            var r = Request(new Dictionary<string, object> {
                { "cmd", "render" }, { "id", info["id"] }, { "page", pageOneBased }, { "scale", scale }, { "mode", crop ? "crop" : "" }
            }, 120000);
            // Request failures are reported as empty=true plus an error, so a caller that checks
            // only empty cannot tell a failure from a blank page.
            if (r == null || !Truthy(r, "ok")) return new Dictionary<string, object> { { "empty", true }, { "error", proc.LastError ?? "render-fail" } };
            // A blank page is reported without size or image fields.
            if (Truthy(r, "empty")) return new Dictionary<string, object> { { "empty", true } };
            var res = new Dictionary<string, object>
            {
                { "empty", false }, { "w", Num(r, "w") }, { "h", Num(r, "h") }, { "dataUrl", "data:image/png;base64," + Convert.ToString(r["png"]) }
            };
            // Crop geometry is copied only when the server marks the reply as cropped; otherwise w
            // and h describe the whole image.
            if (Truthy(r, "crop"))
            {
                res["crop"] = true;
                res["x"] = Num(r, "x");
                res["y"] = Num(r, "y");
                res["cropW"] = Num(r, "cropW");
                res["cropH"] = Num(r, "cropH");
                res["pageW"] = Num(r, "pageW");
                res["pageH"] = Num(r, "pageH");
            }
            return res;
        }

        /// <summary>
        /// Annotation layer of a page rendered as JPEG at the given scale and quality.
        /// </summary>
        public Dictionary<string, object> RenderAnnots(string path, int pageOneBased, double scale, int quality)
        {
            var info = InfoOf(path, lite: false);
            var r = Request(new Dictionary<string, object> { { "cmd", "renderannots" }, { "id", info["id"] }, { "page", pageOneBased }, { "scale", scale }, { "quality", quality } }, 120000);
            if (r == null || !Truthy(r, "ok")) return new Dictionary<string, object> { { "ok", false }, { "error", proc.LastError ?? "renderannots-fail" } };
            return new Dictionary<string, object> { { "ok", true }, { "w", Num(r, "w") }, { "h", Num(r, "h") }, { "dataUrl", "data:image/jpeg;base64," + Convert.ToString(r["jpg"]) } };
        }

        public Dictionary<string, object> Annots(string path, int pageOneBased)
        {
            var info = InfoOf(path, lite: false);
            var r = Request(new Dictionary<string, object> { { "cmd", "annots" }, { "id", info["id"] }, { "page", pageOneBased } }, 30000);
            // The server reply is returned unchanged, including its own ok=false answers; only a
            // missing reply is replaced.
            return r ?? new Dictionary<string, object> { { "ok", false }, { "error", proc.LastError ?? "annots-fail" } };
        }

        public Dictionary<string, object> CacheStat()
        {
            // Needs no open document, but still relaunches the server when it is down.
            return Request(new Dictionary<string, object> { { "cmd", "cachestat" } }, 30000) ?? new Dictionary<string, object> { { "ok", false }, { "error", proc.LastError ?? "cachestat-fail" } };
        }

        /// <summary>
        /// Unknown paths return at once without contacting the server; the entry is dropped from
        /// both caches under the lock before close is sent, and the close reply is ignored.
        /// </summary>
        public void CloseDoc(string path)
        {
            int id;
            lock (gate)
            {
                if (!pathIds.TryGetValue(path, out id)) return;
                pathIds.Remove(path);
                infoCache.Remove(path);
            }
            Request(new Dictionary<string, object> { { "cmd", "close" }, { "id", id } }, 10000);
        }

        public void Dispose()
        {
            // Caches are emptied first so no id outlives the process being disposed.
            lock (gate) { pathIds.Clear(); infoCache.Clear(); }
            proc.Dispose();
        }

        // ---- 内部 ----

        // lite=true：发 open-lite；没有 sizes 时只用 size0 填第一页。info 里 sizes 始终是列表。
        private Dictionary<string, object> InfoOf(string path, bool lite)
        {
            // A cache hit needs the path in both maps.
            lock (gate)
            {
                Dictionary<string, object> cached;
                if (infoCache.TryGetValue(path, out cached) && pathIds.ContainsKey(path))
                    return cached;
            }
            // The process is contacted outside the lock.
            var r = Request(new Dictionary<string, object> { { "cmd", lite ? "open-lite" : "open" }, { "path", path } }, 120000);
            // The message carries a mode prefix plus the server error, "?" when the server gave
            // none, or LastError when no reply came.
            if (r == null || !Truthy(r, "ok")) throw new InvalidOperationException((lite ? "open-lite-fail:" : "open-fail:") + (r == null ? proc.LastError : Convert.ToString(r.ContainsKey("error") ? r["error"] : "?")));
            int id = Convert.ToInt32(r["id"]);
            var sizes = new List<object>();
            // A string is excluded because it is itself enumerable and would be walked character
            // by character.
            IEnumerable arr = r.ContainsKey("sizes") && !(r["sizes"] is string) ? r["sizes"] as IEnumerable : null;
            if (arr != null)
            {
                foreach (var o in arr)
                {
                    var d = o as Dictionary<string, object>;
                    // Missing width or height fall back to 595 and 842; entries that are not
                    // dictionaries stay null so the list index still equals page minus one.
                    sizes.Add(d != null ? (object)new Dictionary<string, object> { { "w", Num(d, "w", 595d) }, { "h", Num(d, "h", 842d) } } : null);
                }
            }
            else if (lite && r.ContainsKey("size0") && r["size0"] is Dictionary<string, object>)
            {
                var s0 = (Dictionary<string, object>)r["size0"];
                sizes.Add(new Dictionary<string, object> { { "w", Num(s0, "w", 595d) }, { "h", Num(s0, "h", 842d) } });
            }
            var info = new Dictionary<string, object>
            {
                { "id", id }, { "pages", Convert.ToInt32(r["pages"]) }, { "sizes", sizes }, { "lite", lite }
            };
            // Both maps are written together, replacing any entry another call stored for the same
            // path meanwhile.
            lock (gate) { pathIds[path] = id; infoCache[path] = info; }
            return info;
        }

        /// <summary>
        /// Missing keys are false, booleans are taken as they are, and other values count when they
        /// convert to a non-zero integer.
        /// </summary>
        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            object o = d[k];
            if (o is bool) return (bool)o;
            return Convert.ToInt32(o) != 0;
        }
        /// <summary>
        /// Goes through the string form so ints, doubles and numeric strings all come back as a
        /// boxed double; null, missing or unparsable values give the default, by default 0.
        /// </summary>
        private static object Num(Dictionary<string, object> d, string k, double def = 0)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
            double v;
            return double.TryParse(Convert.ToString(d[k]), out v) ? (object)v : def;
        }
    }

    // ============================== PdfCore / 授权 / MatOcr ==============================

    // ---- PdfCore mock 客户端：包一层 MockPdfCore ----
    public class PdfCoreMockClient : IPdfCoreClient
    {
        /// <summary>
        /// The in-process kernel that answers every request; exposed through Kernel.
        /// </summary>
        private readonly Mock.MockPdfCore kernel = new Mock.MockPdfCore();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public string LastError { get; private set; }
        public string Backend { get { return "mock"; } }
        public bool Available { get { return true; } }
        public Mock.MockPdfCore Kernel { get { return kernel; } }

        /// <summary>
        /// Serializes the payload to JSON text, hands it to the kernel and parses the answer; a
        /// null answer sets no-response and a parse or cast failure sets bad-response, and
        /// LastError is not cleared after a later success.
        /// </summary>
        private Dictionary<string, object> Send(Dictionary<string, object> payload)
        {
            string resp = kernel.Respond(json.Serialize(payload));
            if (resp == null) { LastError = "no-response"; return null; }
            try { return (Dictionary<string, object>)json.DeserializeObject(resp); }
            catch { LastError = "bad-response"; return null; }
        }

        public Dictionary<string, object> Ping() { return Send(new Dictionary<string, object> { { "cmd", "ping" } }); }
        /// <summary>
        /// The base length is sent only when positive, so 0 or a negative value omits the field.
        /// </summary>
        public Dictionary<string, object> Open(string file, long baseLen = 0)
        {
            var d = new Dictionary<string, object> { { "cmd", "open" }, { "file", file } };
            if (baseLen > 0) d["base"] = baseLen;
            return Send(d);
        }
        public Dictionary<string, object> Stat() { return Send(new Dictionary<string, object> { { "cmd", "stat" } }); }
        /// <summary>
        /// The mode is forwarded as given, with no default.
        /// </summary>
        public Dictionary<string, object> Save(string jsonFile, string outPath, string mode)
        {
            return Send(new Dictionary<string, object> { { "cmd", "save" }, { "json", jsonFile }, { "out", outPath }, { "mode", mode } });
        }
        public Dictionary<string, object> SaveAppend(string jsonFile, string outPath)
        {
            return Send(new Dictionary<string, object> { { "cmd", "save-append" }, { "json", jsonFile }, { "out", outPath } });
        }
        public Dictionary<string, object> Close() { return Send(new Dictionary<string, object> { { "cmd", "close" } }); }

        /// <summary>
        /// Goes straight to the kernel without the JSON round trip.
        /// </summary>
        public Dictionary<string, object> LicStatus() { return kernel.LicStatus(); }

        public void Dispose() { }
    }

    // ---- PdfCore 真实实现：pdfcore.exe --resident 常驻 ----
    public sealed class PdfCoreRealClient : IPdfCoreClient
    {
        /// <summary>
        /// Long-lived child process running pdfcore in resident mode.
        /// </summary>
        private readonly JsonLineProc proc = new JsonLineProc();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public string BinDir { get; private set; }
        public string ExePath { get; private set; }
        public string LastError { get { return proc.LastError; } }
        public string Backend { get { return "real"; } }

        public PdfCoreRealClient(string binDir)
        {
            BinDir = binDir;
            ExePath = Path.Combine(binDir, "pdfcore.exe");
        }

        public bool Available { get { return File.Exists(ExePath); } }

        /// <summary>
        /// Returns at once while the process runs; otherwise relaunches with ReqEcho turned off and
        /// pings up to three times with a 15 s timeout and 300 ms pauses, throwing when none
        /// answers.
        /// </summary>
        private void StartIfNeeded()
        {
            if (proc.Running) return;
            proc.ReqEcho = false;
            if (!proc.Start(ExePath, BinDir, "--resident"))
                throw new InvalidOperationException("pdfcore --resident 启动失败: " + proc.LastError);
            for (int i = 0; i < 3; i++)
            {
                Dictionary<string, object> r = proc.Request(new Dictionary<string, object> { { "cmd", "ping" } }, 15000);
                if (r != null && Truthy(r, "ok")) return;
                Thread.Sleep(300);
            }
            throw new InvalidOperationException("pdfcore ping 无应答");
        }

        /// <summary>
        /// Any launch failure becomes LastError plus a null reply, so callers never see the
        /// exception; there is no per-document cache to reset here.
        /// </summary>
        private Dictionary<string, object> Request(Dictionary<string, object> payload, int timeoutMs)
        {
            try { StartIfNeeded(); }
            catch (Exception ex) { proc.SetLastError(ex.Message); return null; }
            return proc.Request(payload, timeoutMs);
        }

        /// <summary>
        /// Forces a launch on first use, since every request goes through StartIfNeeded.
        /// </summary>
        public Dictionary<string, object> Ping() { return Request(new Dictionary<string, object> { { "cmd", "ping" } }, 15000); }
        public Dictionary<string, object> Open(string file, long baseLen = 0)
        {
            var d = new Dictionary<string, object> { { "cmd", "open" }, { "file", file } };
            if (baseLen > 0) d["base"] = baseLen;
            return Request(d, 120000);
        }
        public Dictionary<string, object> Stat() { return Request(new Dictionary<string, object> { { "cmd", "stat" } }, 30000); }
        public Dictionary<string, object> Save(string jsonFile, string outPath, string mode)
        {
            // A null or empty mode is sent as "incr".
            return Request(new Dictionary<string, object> { { "cmd", "save" }, { "json", jsonFile }, { "out", outPath }, { "mode", string.IsNullOrEmpty(mode) ? "incr" : mode } }, 180000);
        }
        public Dictionary<string, object> SaveAppend(string jsonFile, string outPath)
        {
            return Request(new Dictionary<string, object> { { "cmd", "save-append" }, { "json", jsonFile }, { "out", outPath } }, 180000);
        }
        /// <summary>
        /// The process is disposed right after the close reply, so the next request goes through
        /// StartIfNeeded again.
        /// </summary>
        public Dictionary<string, object> Close()
        {
            var r = Request(new Dictionary<string, object> { { "cmd", "close" } }, 15000);
            proc.Dispose();
            return r;
        }

        // ---- 授权 --licstatus ----
        // 单独启动一次 pdfcore.exe --licstatus，解析其标准输出里的 JSON。
        public Dictionary<string, object> LicStatus()
        {
            try
            {
                // Runs a separate short-lived process, not the resident one, with its output read
                // as UTF-8.
                var psi = new ProcessStartInfo(ExePath, "--licstatus")
                {
                    WorkingDirectory = BinDir, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (Process p = Process.Start(psi))
                {
                    // Process.Start can return null without throwing, which is reported as a start
                    // failure.
                    if (p == null) return new Dictionary<string, object> { { "ok", false }, { "reason", "licstatus-start-fail" } };
                    // Standard output is read to the end before waiting, so the 30 s limit starts
                    // only after the process closes its output.
                    string o = p.StandardOutput.ReadToEnd();
                    // On timeout the process is killed, ignoring kill errors, and a timeout reason
                    // is returned.
                    if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } return new Dictionary<string, object> { { "ok", false }, { "reason", "licstatus-timeout" } }; }
                    o = (o ?? "").Trim();
                    // Empty output reports the exit code so the caller still has something to go
                    // on.
                    if (o.Length == 0) return new Dictionary<string, object> { { "ok", false }, { "reason", "licstatus-empty" }, { "exit", p.ExitCode } };
                    // A JSON null also counts as bad JSON; when parsing throws, the first 200
                    // characters of the raw output are kept.
                    try { return (Dictionary<string, object>)json.DeserializeObject(o) ?? new Dictionary<string, object> { { "ok", false }, { "reason", "licstatus-bad-json" } }; }
                    catch { return new Dictionary<string, object> { { "ok", false }, { "reason", "licstatus-bad-json" }, { "raw", o.Length > 200 ? o.Substring(0, 200) : o } }; }
                }
            }
            catch (Exception ex) { return new Dictionary<string, object> { { "ok", false }, { "reason", "licstatus-ex: " + ex.Message } }; }
        }

        /// <summary>
        /// Disposes the resident process; LicStatus runs its own process per call and is not
        /// affected.
        /// </summary>
        public void Dispose() { proc.Dispose(); }

        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            object o = d[k];
            if (o is bool) return (bool)o;
            return Convert.ToInt32(o) != 0;
        }
    }

    // ---- matocr mock 客户端：包一层 MockMatOcr；fixture rows 经 SetFixtureRows 注入 ----
    public class MatOcrMockClient : IMatOcrClient
    {
        /// <summary>
        /// Kernel that receives the text commands; its reply to the last one is parsed as JSON.
        /// </summary>
        private readonly Mock.MockMatOcr kernel = new Mock.MockMatOcr();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Request counter; the first request gets id 1.
        /// </summary>
        private int seq;

        public string LastError { get; private set; }
        public string Backend { get { return "mock"; } }
        public bool Available { get { return true; } }
        /// <summary>
        /// Each read calls kernel.Start and returns its string.
        /// </summary>
        public string Ready { get { return kernel.Start(); } }

        public void SetFixtureRows(List<string[]> rows) { kernel.FixtureRows = rows; }

        /// <summary>
        /// Pulls the path, page, rectangle and cuts out of arg, with missing or unparsable numbers
        /// becoming 0, then sends two text lines to the kernel.
        /// </summary>
        public Dictionary<string, object> Request(string kind, Dictionary<string, object> arg)
        {
            string path = arg.ContainsKey("pdfPath") ? Convert.ToString(arg["pdfPath"]) : "";
            int page = ToInt(arg, "page", 0);
            int rx = ToInt(arg, "rx", 0), ry = ToInt(arg, "ry", 0), rw = ToInt(arg, "rw", 0), rh = ToInt(arg, "rh", 0);
            var cuts = new List<int>();
            if (arg.ContainsKey("cuts") && arg["cuts"] != null)
            {
                var c = arg["cuts"] as IEnumerable;
                // A string value is ignored even though it is enumerable; each other element must
                // convert to an integer.
                if (c != null && !(arg["cuts"] is string)) foreach (var o in c) cuts.Add(Convert.ToInt32(o));
            }

            // Announces the file first; the kernel's answer to this line is discarded.
            kernel.Respond("PDF " + path);
            int id = ++seq;
            // kind "items" maps to ITM, "template" to ITC and anything else to REQ.
            string tag = kind == "items" ? "ITM" : (kind == "template" ? "ITC" : "REQ");
            var sb = new StringBuilder();
            sb.Append(tag).Append(' ').Append(id).Append(' ').Append(page).Append(' ').Append(rx).Append(' ').Append(ry).Append(' ').Append(rw).Append(' ').Append(rh);
            // Only ITM omits the cut list: "template" with id 3, page 2, rect 10 20 30 40 and cuts
            // [5,9] sends "ITC 3 2 10 20 30 40 2 5 9", while "items" sends "ITM 4 2 10 20 30 40".
            if (tag != "ITM")
            {
                sb.Append(' ').Append(cuts.Count);
                foreach (int x in cuts) sb.Append(' ').Append(x);
            }
            string resp = kernel.Respond(sb.ToString());
            if (resp == null) { LastError = "no-response"; return null; }
            try { return (Dictionary<string, object>)json.DeserializeObject(resp); }
            catch { LastError = "bad-response: " + resp; return null; }
        }

        /// <summary>
        /// Parses the string form as an integer, so a value such as 1.5 falls back to the default.
        /// </summary>
        private static int ToInt(Dictionary<string, object> d, string k, int def)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
            int v; return int.TryParse(Convert.ToString(d[k]), out v) ? v : def;
        }

        public void Dispose() { }
    }
}
