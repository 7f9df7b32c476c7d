/*
 * Serves PDF annotation requests from an in-process kernel. Request numbers each payload,
 * serializes it to JSON, hands the text to the kernel's Respond and parses the returned line back
 * into a dictionary. Each wrapper that takes a path first calls Open to get a document id, then
 * sends its page command with that id. It then copies the reply into a new dictionary, turning
 * numbers into doubles and base64 image data into data URLs. Failures come back as dictionaries
 * carrying an error string taken from LastError.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace TelsaTro.TalrolorClients
{
    /// IPdfAnnotClient implementation that routes every call through the in-process
    /// MockPdfAnnot kernel. Dictionary in → Dictionary out, exactly like the wire path.
    public class PdfAnnotMockClient : IPdfAnnotClient, IDisposable
    {
        private readonly TelsaTro.TalrolorClients.Mock.MockPdfAnnot kernel = new TelsaTro.TalrolorClients.Mock.MockPdfAnnot();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly object gate = new object();
        private int seq;

        /// <summary>
        /// This is set only on failure and never reset, so fallback strings such as "open-fail"
        /// appear only while no earlier call has failed.
        /// </summary>
        public string LastError { get; private set; }
        public string Backend { get { return "mock"; } }
        public bool Available { get { return true; } } // in-process: always ready

        public Dictionary<string, object> Request(Dictionary<string, object> payload)
        {
            int rq;
            // The caller's dictionary gains a "req" key. The lock gives concurrent calls distinct
            // numbers, though Respond itself runs outside it.
            lock (gate) { seq++; rq = seq; payload["req"] = rq; }
            string line = kernel.Respond(json.Serialize(payload));
            if (line == null) { LastError = "no-response"; return null; }
            // A reply that is valid JSON but not an object fails the cast and is reported as
            // "bad-response", just like unparseable text.
            try { return (Dictionary<string, object>)json.DeserializeObject(line); }
            catch { LastError = "bad-response"; return null; }
        }

        /// <summary>
        /// A null dictionary or a missing key counts as false, and a bool is used as it is. Any
        /// other value goes through Convert.ToInt32, so 1 or "1" is true, while 0, "0" or a null
        /// value is false.
        /// </summary>
        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            object v = d[k];
            if (v is bool) return (bool)v;
            return Convert.ToInt32(v) != 0;
        }

        /// <summary>
        /// Returns a boxed double so the value can go straight into a result dictionary. The value
        /// is parsed from its string form, so the int 612 becomes 612.0, while a missing, null or
        /// unparsable value gives def.
        /// </summary>
        private static object Num(Dictionary<string, object> d, string k, double def = 0.0)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
            double r; return double.TryParse(Convert.ToString(d[k]), out r) ? r : def;
        }

        // ---------- ergonomic wrappers ----------

        public Dictionary<string, object> Open(string path)
        {
            var r = Request(new Dictionary<string, object> { { "cmd", "open" }, { "path", path } });
            // Only ok, id, pages and sizes are copied into a fresh dictionary, so any other reply
            // fields are not passed on; a reply lacking one of these keys throws.
            if (r == null || !Truthy(r, "ok"))
                return new Dictionary<string, object> { { "ok", false }, { "error", LastError ?? "open-fail" } };
            return new Dictionary<string, object> { { "ok", true }, { "id", r["id"] }, { "pages", r["pages"] }, { "sizes", r["sizes"] } };
        }

        public Dictionary<string, object> OpenLite(string path)
        {
            var r = Request(new Dictionary<string, object> { { "cmd", "open-lite" }, { "path", path } });
            if (r == null || !Truthy(r, "ok"))
                return new Dictionary<string, object> { { "ok", false }, { "error", LastError ?? "open-lite-fail" } };
            return new Dictionary<string, object> { { "ok", true }, { "id", r["id"] }, { "pages", r["pages"] }, { "sizes", r["sizes"] }, { "lite", true } };
        }

        public Dictionary<string, object> PageSize(string path, int pageOneBased)
        {
            // The document is opened first to get its id. If that fails, Open's own failure
            // dictionary is returned unchanged.
            var o = Open(path); if (!Truthy(o, "ok")) return o;
            var r = Request(new Dictionary<string, object> { { "cmd", "pagesize" }, { "id", o["id"] }, { "page", pageOneBased } });
            if (r == null || !Truthy(r, "ok"))
                return new Dictionary<string, object> { { "ok", false }, { "error", LastError ?? "pagesize-fail" } };
            // Rotation appears twice, once inside "size" and once at the top level. cropBox is
            // passed on only when the reply has one.
            var res = new Dictionary<string, object> { { "ok", true }, { "size", new Dictionary<string, object> { { "w", Num(r, "w") }, { "h", Num(r, "h") }, { "rot", Num(r, "rot") } } }, { "rot", Num(r, "rot") } };
            if (r.ContainsKey("cropBox")) res["cropBox"] = r["cropBox"];
            return res;
        }

        public Dictionary<string, object> Tile(string path, int pageOneBased, double scale, int x, int y, int w, int h, int quality)
        {
            var o = Open(path); if (!Truthy(o, "ok")) return o;
            var r = Request(new Dictionary<string, object> {
                {"cmd","rendertile"}, {"id",o["id"]}, {"page",pageOneBased}, {"scale",scale},
                {"x",x}, {"y",y}, {"w",w}, {"h",h}, {"quality",quality}});
            if (r == null || !Truthy(r, "ok"))
                return new Dictionary<string, object> { { "ok", false }, { "error", LastError ?? "tile-fail" } };
            // The "jpg" field is treated as base64 text and prefixed to form a data URL. It is
            // read with the indexer, so a reply without it throws.
            return new Dictionary<string, object> {
                {"ok",true}, {"w",Num(r,"w")}, {"h",Num(r,"h")}, {"x",Num(r,"x")}, {"y",Num(r,"y")},
                {"cropW",Num(r,"cropW")}, {"cropH",Num(r,"cropH")}, {"pageW",Num(r,"pageW")}, {"pageH",Num(r,"pageH")},
                {"dataUrl","data:image/jpeg;base64,"+Convert.ToString(r["jpg"])} };
        }

        /// <summary>One-shot batched tiles for a whole page.</summary>
        public Dictionary<string, object> BatchTiles(string path, int pageOneBased, double scale,
            int quality, int tile, bool fast = true)
        {
            var o = Open(path); if (!Truthy(o, "ok")) return o;
            var r = Request(new Dictionary<string, object> {
                { "cmd", "rendertiles" }, { "id", o["id"] }, { "page", pageOneBased }, { "scale", scale },
                { "quality", quality }, { "tile", tile }, { "fast", fast } });
            if (r == null || !Truthy(r, "ok"))
                return new Dictionary<string, object> { { "ok", false }, { "error", LastError ?? "tiles-fail" } };
            var tiles = new List<object>();
            // A missing or non-enumerable "tiles" value still yields ok true with an empty tile
            // array, and entries that are not objects are skipped.
            var src = r.ContainsKey("tiles") ? r["tiles"] as System.Collections.IEnumerable : null;
            if (src != null) foreach (var item in src)
            {
                var t = item as Dictionary<string, object>; if (t == null) continue;
                tiles.Add(new Dictionary<string, object> {
                    { "c", t.ContainsKey("c") ? t["c"] : 0 }, { "r", t.ContainsKey("r") ? t["r"] : 0 },
                    { "w", t.ContainsKey("w") ? t["w"] : 0 }, { "h", t.ContainsKey("h") ? t["h"] : 0 },
                    { "dataUrl", "data:image/jpeg;base64," + Convert.ToString(t.ContainsKey("jpg") ? t["jpg"] : "") } });
            }
            return new Dictionary<string, object> {
                { "ok", true }, { "pageW", Num(r, "pageW") }, { "pageH", Num(r, "pageH") },
                { "cols", Num(r, "cols") }, { "rows", Num(r, "rows") }, { "tile", Num(r, "tile") },
                { "tiles", tiles.ToArray() } };
        }

        public Dictionary<string, object> RenderPage(string path, int pageOneBased, double scale, int quality)
        {
            var o = Open(path); if (!Truthy(o, "ok")) return o;
            var r = Request(new Dictionary<string, object> { {"cmd","renderpage"}, {"id",o["id"]}, {"page",pageOneBased}, {"scale",scale}, {"quality",quality} });
            if (r == null || !Truthy(r, "ok"))
                return new Dictionary<string, object> { { "ok", false }, { "error", LastError ?? "renderpage-fail" } };
            return new Dictionary<string, object> { { "ok", true }, { "w", Num(r, "w") }, { "h", Num(r, "h") }, { "dataUrl", "data:image/jpeg;base64," + Convert.ToString(r["jpg"]) } };
        }

        public Dictionary<string, object> Render(string path, int pageOneBased, double scale, bool crop)
        {
            var o = Open(path); if (!Truthy(o, "ok")) return o;
            // Cropping is asked for with mode "crop"; otherwise mode is the empty string.
            var r = Request(new Dictionary<string, object> { { "cmd", "render" }, { "id", o["id"] }, { "page", pageOneBased }, { "scale", scale }, { "mode", crop ? "crop" : "" } });
            if (r == null || !Truthy(r, "ok"))
                return new Dictionary<string, object> { { "empty", true }, { "error", LastError ?? "render-fail" } };
            if (Truthy(r, "empty")) return new Dictionary<string, object> { { "empty", true } };
            return new Dictionary<string, object> { { "empty", false }, { "w", Num(r, "w") }, { "h", Num(r, "h") }, { "dataUrl", "data:image/png;base64," + Convert.ToString(r["png"]) } };
        }

        public Dictionary<string, object> RenderAnnots(string path, int pageOneBased, double scale, int quality)
        {
            var o = Open(path); if (!Truthy(o, "ok")) return o;
            var r = Request(new Dictionary<string, object> { { "cmd", "renderannots" }, { "id", o["id"] }, { "page", pageOneBased }, { "scale", scale }, { "quality", quality } });
            if (r == null || !Truthy(r, "ok"))
                return new Dictionary<string, object> { { "ok", false }, { "error", LastError ?? "renderannots-fail" } };
            return new Dictionary<string, object> { { "ok", true }, { "w", Num(r, "w") }, { "h", Num(r, "h") }, { "dataUrl", "data:image/jpeg;base64," + Convert.ToString(r["jpg"]) } };
        }

        public Dictionary<string, object> Annots(string path, int pageOneBased)
        {
            var o = Open(path); if (!Truthy(o, "ok")) return o;
            // The raw reply is returned without reshaping, and it is null when Request fails,
            // unlike the wrappers above, which always return a dictionary.
            return Request(new Dictionary<string, object> { { "cmd", "annots" }, { "id", o["id"] }, { "page", pageOneBased } });
        }

        public Dictionary<string, object> CacheStat()
        {
            return Request(new Dictionary<string, object> { { "cmd", "cachestat" } });
        }

        /// <summary>Drop the cached doc for a path (cache-invalidation boundary).</summary>
        public void CloseDoc(string path)
        {
            var o = Open(path); // cached open returns id without re-parsing
            // Nothing is sent when Open fails, and the reply to close is discarded.
            if (Truthy(o, "ok")) Request(new Dictionary<string, object> { { "cmd", "close" }, { "id", o["id"] } });
        }

        public void Dispose() { /* nothing to release in-process */ }
    }
}
