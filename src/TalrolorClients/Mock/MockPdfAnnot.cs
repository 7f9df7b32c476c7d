/*
 * Answers a line-per-request JSON protocol with made-up page renders and annotation lists. Respond
 * parses one JSON object, dispatches on "cmd" to a handler, and adds the "req" number to every
 * reply whose line parsed. Documents live in an id-keyed table from open or open-lite until close,
 * and each handler first resolves that id and a 1-based page number. Image bytes come from white
 * JPEG or PNG encoders. Replies from render and renderpage are kept as serialized strings, and the
 * hit, miss, size and page-load counters are reported by cachestat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace TelsaTro.TalrolorClients.Mock
{
    /// <summary>
    /// 离线版 PdfAnnot.exe（-server 模式）：按 JSON-lines 协议对答。
    /// 渲染产物是与页面同尺寸的白图（JPEG/PNG），页面像素尺寸 = pt * scale。
    /// </summary>
    public class MockPdfAnnot
    {
        /// <summary>
        /// The unlimited MaxJsonLength lets replies carrying whole-page base64 images serialize
        /// past the serializer's default length cap.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Open documents keyed by the id that open returns; close drops the entry, and any later
        /// request for that id gets "noid".
        /// </summary>
        private readonly Dictionary<int, MockDoc> docs = new Dictionary<int, MockDoc>();
        /// <summary>
        /// Serialized reply bodies for render and renderpage, keyed by id, page, kind, scale in
        /// thousandths and a mode flag; entries are never evicted, not even on close.
        /// </summary>
        private readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        /// <summary>
        /// Counters for cachestat: bytes is a running total of cached string lengths in characters,
        /// entries copies cache.Count after each put, and loadPage counts handler calls that passed
        /// validation.
        /// </summary>
        private long hits, misses, bytes, entries, loadPage;
        /// <summary>
        /// Ids only increase, so a closed id is never handed out again and its leftover cache keys
        /// cannot be hit by a new document.
        /// </summary>
        private int nextId = 1;

        /// <summary>
        /// Static, so all instances share it, and each access locks on the dictionary itself; each
        /// size is encoded once per process.
        /// </summary>
        private static readonly Dictionary<long, byte[]> jpegCache = new Dictionary<long, byte[]>();

        private static string B64(string s) { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)); }

        /// <summary>同尺寸白页 JPEG。按尺寸缓存，避免每次 JPEG 编码开销。</summary>
        private static byte[] WhiteJpegOf(int w, int h)
        {
            // Packs the size into one key, e.g. 800x600 gives (800<<20)^600; the key uses the
            // requested size, not the size clamped below for encoding.
            long ckey = ((long)Math.Max(1,w)<<20) ^ Math.Max(1,h);
            lock (jpegCache)
            {
                byte[] hit; if (jpegCache.TryGetValue(ckey, out hit)) return hit;
                byte[] jpg;
                // If the imaging classes throw, a fixed four-byte array is cached and returned
                // instead, so that size is not encoded again.
                try
                {
                    // Encoding is capped at 4096 pixels per side, so a 5000x300 request yields a
                    // 4096x300 image stored under the 5000x300 key.
                    int ww = Math.Max(1, Math.Min(w, 4096)), hh = Math.Max(1, Math.Min(h, 4096));
                    byte[] px = new byte[ww*hh*4];
                    // Every channel at 0xFF in Bgra32 is opaque white; the stride passed below is
                    // four bytes per pixel times the width.
                    for (int i = 0; i < px.Length; i++) px[i] = 0xFF;
                    var src = System.Windows.Media.Imaging.BitmapSource.Create(ww, hh, 96, 96,
                        System.Windows.Media.PixelFormats.Bgra32, null, px, ww * 4);
                    var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 88 };
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
                    using (var ms = new System.IO.MemoryStream()) { enc.Save(ms); jpg = ms.ToArray(); }
                }
                catch { jpg = new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }; }
                jpegCache[ckey] = jpg; return jpg;
            }
        }
        /// <summary>
        /// Base64 text is recomputed from the cached bytes on every call.
        /// </summary>
        private static string WhiteJpeg64Of(int w, int h) { return Convert.ToBase64String(WhiteJpegOf(w, h)); }

        /// <summary>
        /// Encodes a 1x1 white PNG on every call, whatever w and h Render reports beside it; an
        /// encoding failure yields an empty string.
        /// </summary>
        private static string WhitePng64()
        {
            try
            {
                byte[] px = new byte[]{255,255,255,255};
                var src = System.Windows.Media.Imaging.BitmapSource.Create(1, 1, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null, px, 4);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
                using (var ms = new System.IO.MemoryStream()) { enc.Save(ms); return Convert.ToBase64String(ms.ToArray()); }
            }
            catch { return ""; }
        }

        private static Dictionary<string, object> Ok()
        { return new Dictionary<string, object> { { "ok", true } }; }
        private static Dictionary<string, object> Err(string error)
        { return new Dictionary<string, object> { { "ok", false }, { "error", error } }; }

        /// <summary>
        /// Formats the raw value as text and parses it, so JSON numbers and numeric strings both
        /// work; missing, null or unparseable values give def.
        /// </summary>
        private static double Num(Dictionary<string, object> q, string k, double def)
        {
            if (q == null || !q.ContainsKey(k) || q[k] == null) return def;
            double v; return double.TryParse(Convert.ToString(q[k]), out v) ? v : def;
        }
        /// <summary>
        /// Integral version of Num: a value like 1.5 fails long.TryParse and yields def, so a
        /// fractional page is read as page 1.
        /// </summary>
        private static long NumL(Dictionary<string, object> q, string k, long def)
        {
            if (q == null || !q.ContainsKey(k) || q[k] == null) return def;
            long v; return long.TryParse(Convert.ToString(q[k]), out v) ? v : def;
        }
        /// <summary>
        /// Absent or null keys read as the empty string, which is how a request without "cmd" ends
        /// in the badcmd branch.
        /// </summary>
        private static string Str(Dictionary<string, object> q, string k)
        { return (q != null && q.ContainsKey(k) && q[k] != null) ? Convert.ToString(q[k]) : ""; }

        /// <summary>处理一行请求，返回单行响应（含 `"req"` 回显）。</summary>
        public string Respond(string line)
        {
            // Null or blank lines produce null, meaning no reply line; a trailing carriage return
            // from CRLF input is dropped before the check.
            if (line == null) return null;
            line = line.TrimEnd('\r');
            if (line.Length == 0) return null;
            Dictionary<string, object> q;
            // The cast is inside the try, so a JSON array or scalar also ends as "parse"; these
            // replies carry no "req" because it was never read.
            try { q = (Dictionary<string, object>)json.DeserializeObject(line); }
            catch { return json.Serialize(Err("parse")); }
            if (q == null) return json.Serialize(Err("parse"));

            // A missing or non-integral req is echoed as -1.
            long req = NumL(q, "req", -1);
            string cmd = Str(q, "cmd");
            Dictionary<string, object> body;
            switch (cmd)
            {
                case "ping":
                    body = Ok(); body["pong"] = true;
                    break;
                case "open":
                    body = Open(Str(q, "path"), false);
                    break;
                case "open-lite":
                    body = Open(Str(q, "path"), true);
                    break;
                case "pagesize":
                    body = PageSize((int)NumL(q, "id", 0), (int)NumL(q, "page", 1));
                    break;
                case "render":
                {
                    int rid = (int)NumL(q, "id", 0), rp = (int)NumL(q, "page", 1);
                    double rs = Num(q, "scale", 1d);
                    bool rc = Str(q, "mode") == "crop";
                    // Scale is rounded to thousandths: id 3, page 2, scale 1.5 gives
                    // "3|2|R|1500|0", and scales 1.0004 and 1.0 share one key.
                    string ckey = rid + "|" + rp + "|R|" + Math.Round(rs*1000) + "|" + (rc?1:0);
                    string cached;
                    // A hit returns a freshly deserialized copy, so setting "req" below leaves the
                    // cached text unchanged; only ok bodies are stored and counted as misses, so
                    // errors are neither cached nor counted.
                    if (cache.TryGetValue(ckey, out cached)) { hits++; body = CloneBody(cached); }
                    else { body = Render(rid, rp, rs, rc); if (Convert.ToBoolean(body["ok"])) { misses++; CachePut(ckey, body); } }
                    break;
                }
                case "renderpage":
                {
                    int prid = (int)NumL(q, "id", 0), prp = (int)NumL(q, "page", 1);
                    double prs = Num(q, "scale", 1d);
                    // The "P" segment keeps renderpage entries apart from render entries with the
                    // same id, page and scale.
                    string pkey = prid + "|" + prp + "|P|" + Math.Round(prs*1000) + "|88";
                    string pcached;
                    if (cache.TryGetValue(pkey, out pcached)) { hits++; body = CloneBody(pcached); }
                    else { body = RenderPage(prid, prp, prs); if (Convert.ToBoolean(body["ok"])) { misses++; CachePut(pkey, body); } }
                    break;
                }
                case "rendertile":
                    // Single tiles are not cached; w and h default to 512 pixels and x, y to the
                    // top-left corner in pixel space.
                    body = RenderTile((int)NumL(q, "id", 0), (int)NumL(q, "page", 1), Num(q, "scale", 1d),
                        Num(q, "x", 0d), Num(q, "y", 0d), Num(q, "w", 512d), Num(q, "h", 512d));
                    break;
                case "rendertiles":
                    body = RenderTiles((int)NumL(q, "id", 0), (int)NumL(q, "page", 1), Num(q, "scale", 1d), (int)NumL(q, "tile", 512));
                    break;
                case "renderannots":
                    body = RenderAnnotsImage((int)NumL(q, "id", 0), (int)NumL(q, "page", 1), Num(q, "scale", 1d));
                    break;
                case "annots":
                    body = Annots((int)NumL(q, "id", 0), (int)NumL(q, "page", 1));
                    break;
                case "cachestat":
                    body = CacheStat();
                    break;
                case "close":
                    // Closing an unknown id still answers ok, and cached renders for a closed id
                    // stay in the cache.
                    docs.Remove((int)NumL(q, "id", 0));
                    body = Ok();
                    break;
                default:
                    body = Err("badcmd");
                    break;
            }
            // Set after dispatch, so every reply, including badcmd and handler errors, echoes the
            // request number.
            body["req"] = req;
            return json.Serialize(body);
        }

        private void CachePut(string key, Dictionary<string, object> body)
        {
            // Works on a shallow copy so the caller's dictionary keeps its keys; removing "req"
            // keeps cached text free of any request number.
            var clone = new Dictionary<string, object>(body);
            clone.Remove("req");
            string s = json.Serialize(clone);
            cache[key] = s; entries = cache.Count; bytes += s.Length;
        }

        /// <summary>
        /// Each call makes its own serializer with the same unlimited length and returns a new
        /// dictionary that callers may modify.
        /// </summary>
        private static Dictionary<string, object> CloneBody(string body)
        {
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return (Dictionary<string, object>)ser.DeserializeObject(body);
        }

        private MockDoc DocOf(int id) { MockDoc d; return docs.TryGetValue(id, out d) ? d : null; }

        private Dictionary<string, object> Open(string path, bool lite)
        {
            // Only emptiness is checked; the path goes to MockDocs.CreateDefault with size 0 and
            // is not read from disk here.
            if (string.IsNullOrEmpty(path)) return Err("open");
            int id = nextId++;
            var doc = MockDocs.CreateDefault(path, 0);
            doc.Id = id;
            docs[id] = doc;
            var sizes = new List<object>();
            foreach (var pg in doc.Pages) sizes.Add(new Dictionary<string, object> { { "w", pg.W }, { "h", pg.H } });
            var body = Ok();
            body["id"] = id;
            body["pages"] = doc.Pages.Count;
            body["sizes"] = sizes.ToArray();
            if (lite)
            {
                body["lite"] = true;
                body["size0"] = sizes[0]; // open-lite 带 size0
            }
            return body;
        }

        private Dictionary<string, object> PageSize(int id, int page1)
        {
            var doc = DocOf(id);
            if (doc == null) return Err("noid");
            // Page numbers are 1-based in requests; page 0 or a page past the count gives "page".
            int pi = page1 - 1;
            if (pi < 0 || pi >= doc.Pages.Count) return Err("page");
            MockDocPage pg = doc.Pages[pi];
            var body = Ok();
            body["page"] = page1;
            body["w"] = pg.W;
            body["h"] = pg.H;
            body["rot"] = pg.RotDeg;
            // Width and height swap only when RotDeg/90 is an odd whole number: 90 and 270 swap,
            // 180 and 45 do not; cropBox is then [0, 0, displayed width, displayed height].
            double dispW = (pg.RotDeg / 90.0) % 2 == 1 ? pg.H : pg.W;
            double dispH = (pg.RotDeg / 90.0) % 2 == 1 ? pg.W : pg.H;
            body["cropBox"] = new object[] { 0d, 0d, dispW, dispH };
            return body;
        }

        /// <summary>
        /// Points to pixels: 612 x 792 at scale 1.5 gives 918 x 1188, and halves round up, so 595.5
        /// at scale 1 gives 596.
        /// </summary>
        private static bool PagePixels(double pw, double ph, double scale, out int w, out int h)
        {
            w = 0; h = 0;
            // The negated comparisons reject zero, negative and NaN sizes or scales.
            if (!(pw > 0 && ph > 0) || !(scale > 0)) return false;
            w = (int)Math.Round(pw * scale, MidpointRounding.AwayFromZero);
            h = (int)Math.Round(ph * scale, MidpointRounding.AwayFromZero);
            // Sizes that round to zero, such as 0.3 points at scale 1, also fail, and callers
            // answer with a size error.
            return w > 0 && h > 0;
        }

        private Dictionary<string, object> Render(int id, int page1, double scale, bool crop)
        {
            var doc = DocOf(id);
            if (doc == null) return Err("noid");
            int pi = page1 - 1;
            if (pi < 0 || pi >= doc.Pages.Count) return Err("page");
            MockDocPage pg = doc.Pages[pi];
            // A page without annotations answers ok with "empty" and no image, before any size
            // check and without counting a page load; being ok, this reply is cached by render.
            if (pg.Annos.Count == 0)
            {
                var empty = new Dictionary<string, object>();
                empty["ok"] = true;
                empty["empty"] = true;
                return empty;
            }
            int w, h;
            if (!PagePixels(pg.W, pg.H, scale, out w, out h)) return Err("badsize");
            loadPage++; // 页面加载计数（→ cachestat.loadpage）
            var body = Ok();
            body["w"] = w;
            body["h"] = h;
            // png is the 1x1 image even though w and h give the page size in pixels.
            body["png"] = WhitePng64();
            // Crop mode reports origin 0,0 and the page size in points, so the image is described
            // as covering the whole page.
            if (crop)
            {
                body["x"] = 0;
                body["y"] = 0;
                body["pageW"] = pg.W;
                body["pageH"] = pg.H;
                body["crop"] = true;
            }
            return body;
        }

        private Dictionary<string, object> RenderPage(int id, int page1, double scale)
        {
            var doc = DocOf(id);
            if (doc == null) return Err("noid");
            int pi = page1 - 1;
            if (pi < 0 || pi >= doc.Pages.Count) return Err("page");
            MockDocPage pg = doc.Pages[pi];
            int w, h;
            if (!PagePixels(pg.W, pg.H, scale, out w, out h)) return Err("badsize");
            loadPage++;
            var body = Ok();
            body["w"] = w;
            body["h"] = h;
            body["jpg"] = WhiteJpeg64Of(w, h);
            return body;
        }

        private Dictionary<string, object> RenderTile(int id, int page1, double scale,
            double tx, double ty, double tw, double th)
        {
            var doc = DocOf(id);
            if (doc == null) return Err("noid");
            int pi = page1 - 1;
            if (pi < 0 || pi >= doc.Pages.Count) return Err("page");
            MockDocPage pg = doc.Pages[pi];
            // Tile sizes are rounded to whole pixels and must be 1 to 4096; larger sizes are
            // rejected, not clamped.
            int tileW = (int)Math.Round(tw);
            int tileH = (int)Math.Round(th);
            if (tileW <= 0 || tileH <= 0) return Err("badsize");
            if (tileW > 4096 || tileH > 4096) return Err("toolarge");
            int fullW, fullH;
            if (!PagePixels(pg.W, pg.H, scale, out fullW, out fullH)) return Err("badsize");
            loadPage++;
            // Only the origin is clamped to the full page in pixels; the tile itself may still
            // extend past the page edge.
            tx = Math.Min(Math.Max(tx, 0), fullW);
            ty = Math.Min(Math.Max(ty, 0), fullH);
            var body = Ok();
            body["w"] = tileW;
            body["h"] = tileH;
            // Pixel area to PDF points with y counted from the bottom: page height 792, scale 2,
            // ty 0, th 512 gives y = 792 - 256 = 536.
            body["x"] = tx / scale;  // PDF 坐标区域
            body["y"] = pg.H - (ty + th) / scale;
            // cropW and cropH use the unrounded request sizes, while w and h carry the rounded
            // pixel sizes of the image.
            body["cropW"] = tw / scale;
            body["cropH"] = th / scale;
            body["pageW"] = pg.W;
            body["pageH"] = pg.H;
            body["tile"] = true;
            body["jpg"] = WhiteJpeg64Of(tileW, tileH);
            return body;
        }

        private Dictionary<string, object> RenderTiles(int id, int page1, double scale, int tile)
        {
            var doc = DocOf(id);
            if (doc == null) return Err("noid");
            int pi = page1 - 1;
            if (pi < 0 || pi >= doc.Pages.Count) return Err("page");
            MockDocPage pg = doc.Pages[pi];
            // Sizes below 128 fall back to 512 rather than 128; sizes above 1024 are capped at
            // 1024.
            if (tile < 128) tile = 512;
            if (tile > 1024) tile = 1024;
            int fullW, fullH;
            if (!PagePixels(pg.W, pg.H, scale, out fullW, out fullH)) return Err("badsize");
            // Ceiling division: a page 1224 pixels wide with 512-pixel tiles gives 3 columns.
            int cols = (fullW + tile - 1) / tile;
            int rows = (fullH + tile - 1) / tile;
            var tiles = new List<object>();
            for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                // Edge tiles shrink to what is left, e.g. 1224 - 2*512 = 200 wide, and each gets
                // its own white JPEG at that size.
                int tw = Math.Min(tile, fullW - c * tile);
                int th = Math.Min(tile, fullH - r * tile);
                if (tw <= 0 || th <= 0) continue;
                tiles.Add(new Dictionary<string, object> {
                    { "c", c }, { "r", r }, { "w", tw }, { "h", th },
                    { "jpg", WhiteJpeg64Of(tw, th) }
                });
            }
            // One page load is counted per call, however many tiles were produced.
            loadPage++;
            var body = Ok();
            body["pageW"] = pg.W;
            body["pageH"] = pg.H;
            body["cols"] = cols;
            body["rows"] = rows;
            body["tile"] = tile;
            body["scale"] = scale;
            body["tiles"] = tiles.ToArray();
            return body;
        }

        /// <summary>
        /// Produces the same full-page white JPEG as RenderPage, but uncached and answering "size"
        /// for unusable dimensions.
        /// </summary>
        private Dictionary<string, object> RenderAnnotsImage(int id, int page1, double scale)
        {
            var doc = DocOf(id);
            if (doc == null) return Err("noid");
            int pi = page1 - 1;
            if (pi < 0 || pi >= doc.Pages.Count) return Err("page");
            MockDocPage pg = doc.Pages[pi];
            int w, h;
            if (!PagePixels(pg.W, pg.H, scale, out w, out h)) return Err("size");
            loadPage++;
            var body = Ok();
            body["w"] = w;
            body["h"] = h;
            body["jpg"] = WhiteJpeg64Of(w, h);
            return body;
        }

        /// <summary>
        /// Builds one annotation record; rect is ordered left, bottom, right, top, and author is a
        /// fixed string for every record.
        /// </summary>
        private static Dictionary<string, object> AnnotEntry(int i, int subtype, string type,
            double l, double b, double r, double t, string contents, string name, string color, bool hasAP)
        {
            var d = new Dictionary<string, object>();
            d.Add("i", i);
            d.Add("subtype", subtype);
            d.Add("type", type);
            d.Add("rect", new object[] { l, b, r, t });
            d.Add("contents", contents);
            d.Add("name", name);
            d.Add("author", "SoltaRexAnnotation");
            d.Add("color", color);
            d.Add("hasAP", hasAP);
            return d;
        }

        private Dictionary<string, object> Annots(int id, int page1)
        {
            var doc = DocOf(id);
            if (doc == null) return Err("noid");
            int pi = page1 - 1;
            if (pi < 0 || pi >= doc.Pages.Count) return Err("page");
            MockDocPage pg = doc.Pages[pi];
            loadPage++; // 与 renderpage 一并计入 loadpage 计数
            var list = new List<object>();
            int i = 0;
            // Rounds rotation to the nearest quarter turn and masks it to 0..3: 270 gives 3, 450
            // gives 1, 100 gives 1.
            int quarter = ((int)(pg.RotDeg / 90.0 + 0.5)) & 3;
            double dispW = (quarter % 2 == 1) ? pg.H : pg.W;
            double dispH = (quarter % 2 == 1) ? pg.W : pg.H;
            foreach (var m in pg.Annos)
            {
                double pr = m.Size / 2.0;
                double bx = m.BubbleX, by = m.BubbleY;
                // Maps bubble coordinates into page space for the quarter; quarter 0 flips y
                // against the displayed height, so bubble (100, 50) on a 792-high page becomes
                // (100, 742).
                double u = bx, p = by;
                switch (quarter)
                {
                    case 1: u = by; p = bx; break;
                    case 2: u = dispW - bx; p = by; break;
                    case 3: u = dispW - by; p = dispH - bx; break;
                    default: u = bx; p = dispH - by; break;
                }
                // The circle box is the mapped centre plus or minus half the marker size: size 20
                // at (100, 742) gives [90, 732, 110, 752].
                double l = u - pr, b = p - pr, r = u + pr, t = p + pr;
                // All records from one marker share this name, tying circle, leader and text
                // together, while i keeps counting across markers.
                string name = "TALROLOR_" + m.Id;
                list.Add(AnnotEntry(i++, 6, "Circle", l, b, r, t, "", name, m.Color, true));
                // Markers with a leader add an Ink record between circle and text, so each marker
                // yields two or three records and n counts them all.
                if (m.HasLeader)
                {
                    double lx = m.LeaderX, ly = m.LeaderY;
                    double qx = lx, qy = ly;
                    switch (quarter)
                    {
                        case 1: qx = ly; qy = lx; break;
                        case 2: qx = dispW - lx; qy = ly; break;
                        case 3: qx = dispW - ly; qy = dispH - lx; break;
                        default: qx = lx; qy = dispH - ly; break;
                    }
                    // The Ink box spans the bubble centre and the leader point after the same
                    // quarter mapping, padded by 2 on each side.
                    double ll = Math.Min(u, qx) - 2, bb = Math.Min(p, qy) - 2;
                    double rr = Math.Max(u, qx) + 2, tt = Math.Max(p, qy) + 2;
                    list.Add(AnnotEntry(i++, 15, "Ink", ll, bb, rr, tt, "", name, m.Color, true));
                }
                // The text record reuses the circle's rect and joins prefix, number and suffix as
                // its contents.
                list.Add(AnnotEntry(i++, 3, "FreeText", l, b, r, t, m.Prefix + m.Num + m.Suffix, name, m.Color, true));
            }
            var body = Ok();
            body["page"] = page1;
            body["n"] = list.Count;
            body["pageW"] = pg.W;
            body["pageH"] = pg.H;
            body["annots"] = list.ToArray();
            return body;
        }

        private Dictionary<string, object> CacheStat()
        {
            var body = Ok();
            // All values are running totals for this instance; nothing in the shown code resets
            // them.
            body["hits"] = hits;
            body["misses"] = misses;
            body["bytes"] = bytes;
            body["entries"] = entries;
            body["loadpage"] = loadPage;
            return body;
        }
    }
}
