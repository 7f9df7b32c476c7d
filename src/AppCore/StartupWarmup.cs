/*
 * Warms up document opening in the background at startup: it starts the annotation kernel, opens
 * each given PDF, prefetches page 1 tiles into that document's tile cache and hands the opened
 * document to WarmOpenCache. The opener later calls WarmOpenCache.Take with the same path. Once a
 * path is taken, any warm document arriving for it is disposed, and DropAll disposes whatever was
 * never taken. Warmup runs only when PerfTiming.On is set and the annotation client is a
 * PdfAnnotRealClient.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore {
    // 启动预热：后台启动标注内核，预先打开文档并预取第 1 页瓦片，结果交给 WarmOpenCache。
    public static class StartupWarmup {
        public static void Start(ClientFactory clients, List<string> pdfPaths) {
            if (!PerfTiming.On || clients == null || pdfPaths == null || pdfPaths.Count == 0) return;
            var annot = clients.Annot as PdfAnnotRealClient;
            if (annot == null) return;
            // Runs off the calling thread. A failed open or an exception for one file is logged,
            // and the loop moves on to the next file.
            Task.Run(() => {
                try {
                    PerfTiming.Mark("warmup-begin");
                    annot.Start();
                    PerfTiming.Mark("warmup-kernel-ready");
                    foreach (var pdf in pdfPaths) {
                        try {
                            var doc = PdfDocument.Open(clients.Annot, pdf);
                            if (!doc.Opened) { PerfTiming.Mark("warmup-open-fail " + (doc.LastError ?? "?")); continue; }
                            PerfTiming.Mark("warmup-open-ok pages=" + doc.PageCount);
                            PrefetchPageOne(clients.Annot, doc);
                            PerfTiming.Mark("warmup-tiles-ok");
                            WarmOpenCache.Store(pdf, doc);
                        } catch (Exception ex) { PerfTiming.Mark("warmup-ex " + ex.GetType().Name); }
                    }
                } catch { }
            });
        }
        // 预取第 1 页瓦片并写入 doc.Cache（仅缓存预热）
        static void PrefetchPageOne(IPdfAnnotClient annot, PdfDocument doc) {
            try {
                // Cache keys hold the zoom in thousandths, so this 2.4 scale becomes level 2400.
                double prefetchScale = 1.6d * 1.5d;
                int zInt = (int)Math.Round(prefetchScale * 1000);
                var p = annot.BatchTiles(doc.Path, 1, prefetchScale, 93, 512, false);
                // A missing or false "ok" ends the prefetch without caching anything.
                if (p == null || !Truthy(p, "ok")) return;
                var tiles = p.ContainsKey("tiles") ? p["tiles"] as System.Collections.IEnumerable : null;
                if (tiles == null) return;
                foreach (var o in tiles) {
                    var t = o as Dictionary<string, object>;
                    if (t == null) continue;
                    string url = t.ContainsKey("dataUrl") ? Convert.ToString(t["dataUrl"]) : "";
                    byte[] raw = RawJpeg(url);
                    if (raw == null) continue;
                    // Each tile is keyed by page 1, the scale level and its column "c" and row
                    // "r"; a missing or unparsable coordinate falls back to 0.
                    doc.Cache.Put(TileCache.Key(doc.CacheStamp, doc.DocId, 1, zInt, (int)Num(t, "c"), (int)Num(t, "r")), raw);
                }
            } catch { }
        }
        /// <summary>
        /// Accepts a bool, or anything Convert.ToInt32 can read, with nonzero meaning true; a value
        /// it cannot convert throws, and the catch in PrefetchPageOne absorbs that.
        /// </summary>
        static bool Truthy(Dictionary<string, object> d, string k) { if (d == null || !d.ContainsKey(k)) return false; object v = d[k]; if (v is bool) return (bool)v; return Convert.ToInt32(v) != 0; }
        static double Num(Dictionary<string, object> d, string k, double def = 0) { if (d == null || !d.ContainsKey(k) || d[k] == null) return def; double r; return double.TryParse(Convert.ToString(d[k]), out r) ? r : def; }
        /// <summary>
        /// Only JPEG data URLs are accepted. The prefix is 23 characters long, so the rest is
        /// decoded as base64, and malformed base64 yields null.
        /// </summary>
        static byte[] RawJpeg(string dataUrl) { if (string.IsNullOrEmpty(dataUrl) || !dataUrl.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal)) return null; try { return Convert.FromBase64String(dataUrl.Substring(23)); } catch { return null; } }
    }

    // 启动预热兑现点：首次打开标注时取用预先打开的文档。
    public static class WarmOpenCache {
        static readonly object Gate = new object();
        static readonly Dictionary<string, PdfDocument> Ready = new Dictionary<string, PdfDocument>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> Consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Store(string path, PdfDocument doc) {
            lock (Gate) {
                string key;
                // Keys are full paths compared case-insensitively, so relative and differently
                // cased spellings of one file meet; a path that GetFullPath rejects is used as
                // given.
                try { key = System.IO.Path.GetFullPath(path); } catch { key = path; }
                if (doc == null || !doc.Opened) { try { if (doc != null) doc.Dispose(); } catch { } return; }
                if (Consumed.Contains(key)) { try { doc.Dispose(); } catch { } return; }
                // The first document stored for a path wins, and later ones are disposed.
                if (!Ready.ContainsKey(key)) Ready[key] = doc; else { try { doc.Dispose(); } catch { } }
            }
        }

        public static PdfDocument Take(string path) {
            lock (Gate) {
                string key;
                try { key = System.IO.Path.GetFullPath(path); } catch { key = path; }
                // The path is marked consumed even when nothing is ready, so a warmup that
                // finishes after this call disposes its document instead of keeping it.
                Consumed.Add(key);
                PdfDocument doc;
                if (Ready.TryGetValue(key, out doc)) { Ready.Remove(key); return doc; }
                return null;
            }
        }

        public static void DropAll() {
            lock (Gate) {
                // Consumed is left intact, so documents stored after DropAll for already-taken
                // paths are still disposed.
                foreach (var kv in Ready) { try { kv.Value.Dispose(); } catch { } }
                Ready.Clear();
            }
        }
    }
}
