using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using TorvoFen;
using TelsaTro.AppCore;

namespace TelsaTro.TalrolorClients.Mock
{
    /// <summary>
    /// In-memory stand-in for the OCR engine process. A "PDF &lt;path&gt;" line
    /// marks the document as sent; REQ / ITM / ITC requests are answered with
    /// JSON results (REQ from <see cref="FixtureRows"/> when set, otherwise
    /// synthetic rows). Any other request kind is answered with an error line.
    /// </summary>
    public class MockMatOcr
    {
        /// <summary>Sample REQ fixture: a header row plus 3 items.</summary>
        public static readonly List<string[]> DefaultFixtureRows = new List<string[]>
        {
            new string[] {"序号", "描述", "尺寸",      "材质",    "数量"},
            new string[] {"1",    "法蓝", "DN80",      "3l6L",    "2"},
            new string[] {"2",    "弯斗", "DN150",     "S304O8",  "3"},
            new string[] {"3",    "三適", "GB/T8l63",  "2O#",     "4"}
        };

        /// <summary>
        /// Payloads such as the REQ fixture can be large, so the serializer's default length cap is
        /// lifted.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue
        };
        /// <summary>
        /// Set by a "PDF " line and cleared only by Start. While null, every valid request answers
        /// rc -2.
        /// </summary>
        private string pdfSent;

        /// <summary>Optional REQ fixture (table mode); when empty, REQ answers two synthetic rows.</summary>
        public List<string[]> FixtureRows;

        /// <summary>
        /// Resets to the no-document state, so requests after a restart answer rc -2 until a new
        /// "PDF " line arrives.
        /// </summary>
        public string Start()
        {
            pdfSent = null;
            return "READY 1";
        }

        /// <summary>
        /// Handles one protocol line. A null return means no reply line is sent: this happens for
        /// null, blank and "PDF " lines.
        /// </summary>
        public string Respond(string line)
        {
            if (line == null) return null;
            // Lines may arrive CRLF-terminated. Without this, a trailing '\r' would stick to the
            // last token and break its int parse.
            line = line.TrimEnd('\r');
            if (line.Length == 0) return null;
            // Everything after "PDF " is kept, trimmed, as the document path. A second PDF line
            // replaces the first.
            if (line.StartsWith("PDF ")) { pdfSent = line.Substring(4).Trim(); return null; }
            if (line.StartsWith("ERR")) return "ERR mock: error line";
            // Splits on single spaces only. A double space yields an empty token and shifts every
            // later field by one position.
            string[] t = line.Split(' ');
            string kind = t[0];
            if (kind != "REQ" && kind != "ITM" && kind != "ITC") return "ERR mock: unknown request";
            int id;
            // A missing or non-integer id is rejected before the document check, so it never
            // yields an rc -2 result.
            if (t.Length < 2 || !int.TryParse(t[1], out id)) return "ERR mock: bad id";
            // Requests before any PDF line -> rc -2, no result.
            if (pdfSent == null)
            {
                // The rc -2 reply still carries the request id and an empty rows array, so callers
                // can match and parse it like a normal result.
                var dead = new Dictionary<string, object> {
                    {"id", id}, {"rc", -2}, {"ms", 0}, {"n", 0}, {"rows", new object[0]}
                };
                return json.Serialize(dead);
            }
            // Tokens t[3]..t[7] are optional. A field that is absent or fails to parse stays 0;
            // t[2] is not read.
            int pageIdx = 0, page = 0, w = 0, h = 0, k = 0;
            if (t.Length > 3) int.TryParse(t[3], out pageIdx);
            if (t.Length > 4) int.TryParse(t[4], out page);
            if (t.Length > 5) int.TryParse(t[5], out w);
            if (t.Length > 6) int.TryParse(t[6], out h);
            if (t.Length > 7) int.TryParse(t[7], out k);

            if (kind == "ITM")
            {
                // A w or h of 0 falls back to 2480 or 3508. For example, "ITM 5 x 0 1" answers
                // w=2480, h=3508 with one item.
                var res = new Dictionary<string, object> {
                    {"id", id}, {"rc", 0}, {"ms", 1},
                    {"w", w == 0 ? 2480 : w}, {"h", h == 0 ? 3508 : h},
                    {"n", 1}, {"items", new object[] { new Dictionary<string, object> { {"i", 0} } }}
                };
                return json.Serialize(res);
            }

            // REQ answers the table fixture when one is set; ITC answers k synthetic rows.
            if (kind == "REQ" && FixtureRows != null && FixtureRows.Count > 0)
            {
                var trows = new List<object>();
                for (int r = 0; r < FixtureRows.Count; r++)
                {
                    var cells = new List<object>();
                    // Null cells are written as "", so every cell in the JSON is a string and nc
                    // equals the row's cell count.
                    foreach (string c in FixtureRows[r]) cells.Add(c ?? "");
                    // Row index i follows fixture order, so the header row is i=0 and the items
                    // start at i=1.
                    trows.Add(new Dictionary<string, object> {
                        {"k", 0}, {"nc", cells.Count},
                        {"i", r}, {"col", 0}, {"c", cells.ToArray()}, {"r", ""}
                    });
                }
                var tres = new Dictionary<string, object> {
                    {"id", id}, {"rc", 0}, {"ms", 1},
                    {"n", trows.Count}, {"rows", trows.ToArray()}
                };
                return json.Serialize(tres);
            }

            // For ITC, k comes from t[7]. When it is absent or unparsable, k is 0 and the reply
            // has no rows.
            int n = kind == "REQ" ? 2 : k;   // REQ = two synthetic rows, ITC = k rows
            var rows = new List<object>();
            for (int ri = 0; ri < n; ri++) rows.Add(new Dictionary<string, object> { {"i", ri} });
            var res2 = new Dictionary<string, object> {
                {"id", id}, {"rc", 0}, {"ms", 1}, {"n", n}, {"rows", rows.ToArray()}
            };
            return json.Serialize(res2);
        }
    }
    /// <summary>Payload validation plus the deterministic segment /
    /// full-output byte generators. Pure static helpers; no client state.</summary>
    public static class MockPayload
    {
        /// <summary>
        /// A scale of 1.0 means payload coordinates are passed through unchanged.
        /// </summary>
        public const double DefaultScale = 1.0;

        /// <summary>Annot keys that must be present and numeric.</summary>
        public static readonly string[] NumericKeys =
        {
            "page", "bubbleX", "bubbleY", "leaderX", "leaderY",
            "size", "lineWidth", "fontSize"
        };
        /// <summary>
        /// textColor is not listed, so Validate accepts payloads without it.
        /// </summary>
        public static readonly string[] StringKeys =
        {
            "prefix", "num", "suffix", "borderStyle", "color", "id"
        };
        public static readonly string[] BoolKeys =
        {
            "hasLeader", "external"
        };

        /// <summary>Marshal a weld set into a save payload.</summary>
        public static Dictionary<string, object> BuildAnnots(List<Weld> welds, double scale)
        {
            var annots = new List<object>();
            foreach (Weld w in welds)
            {
                annots.Add(new Dictionary<string, object>
                {
                    {"page", w.Page}, {"bubbleX", w.BubbleX}, {"bubbleY", w.BubbleY},
                    {"leaderX", w.LeaderX}, {"leaderY", w.LeaderY}, {"hasLeader", w.HasLeader},
                    {"size", w.Size}, {"lineWidth", w.LineWidth}, {"fontSize", w.FontSize},
                    {"prefix", w.Prefix}, {"num", w.Num}, {"suffix", w.Suffix},
                    {"borderStyle", w.BorderStyle}, {"color", w.Color}, {"id", w.Id},
                    {"external", w.External}
                });
            }
            return new Dictionary<string, object>
            {
                {"scale", scale}, {"annots", annots},
                {"stickers", new List<object>()},
                {"lines", new List<object>()}, {"shapes", new List<object>()},
                {"texts", new List<object>()}, {"clearPages", new List<object>()},
                {"dirty", false}
            };
        }

        /// <summary>Checks the payload shape: numeric scale and fully typed annots.</summary>
        public static bool Validate(Dictionary<string, object> payload, out string err)
        {
            // On success err stays "". On failure it names the first offending key, and checking
            // stops there.
            err = "";
            if (payload == null) { err = "no payload"; return false; }
            if (!payload.ContainsKey("scale") || !IsNum(payload["scale"])) { err = "bad scale"; return false; }
            // An empty annots collection passes. Extra keys on the payload or on an annot are
            // ignored.
            if (!payload.ContainsKey("annots") || !(payload["annots"] is System.Collections.IEnumerable))
            { err = "no annots"; return false; }
            // Each annot must be exactly a Dictionary<string, object>, which is the shape
            // JavaScriptSerializer produces for JSON objects.
            var annots = (System.Collections.IEnumerable)payload["annots"];
            foreach (var a in annots)
            {
                var ad = a as Dictionary<string, object>;
                if (ad == null) { err = "annot not object"; return false; }
                foreach (string nk in NumericKeys)
                    if (!ad.ContainsKey(nk) || !IsNum(ad[nk])) { err = "annot missing/non-numeric: " + nk; return false; }
                foreach (string sk in StringKeys)
                    if (!ad.ContainsKey(sk) || !(ad[sk] is string)) { err = "annot missing/non-string: " + sk; return false; }
                foreach (string bk in BoolKeys)
                    if (!ad.ContainsKey(bk) || !(ad[bk] is bool)) { err = "annot missing/non-bool: " + bk; return false; }
            }
            return true;
        }

        private static bool IsNum(object v)
        {
            // JavaScriptSerializer yields int, long or decimal for JSON numbers, while BuildAnnots
            // yields double. All of these count as numeric. A numeric string does not.
            return v is int || v is long || v is double || v is float || v is decimal;
        }

        /// <summary>The demo segment output: one 128-byte line, zero-padded
        /// and '\n'-terminated.</summary>
        public static byte[] SegmentBytes()
        {
            string seg = "%TALROLOR-MOCK-SEGMENT wave0";
            // The 28-char marker is padded with '0' to 127 chars, so the line plus "\n" is 128
            // chars. The text is ASCII, so that is 128 bytes. A marker longer than 127 would not
            // be padded or truncated.
            if (seg.Length < 127) seg = seg + new string('0', 127 - seg.Length);
            seg = seg + "\n";   // exactly 128 bytes including the terminator
            return Encoding.UTF8.GetBytes(seg);
        }

        /// <summary>The demo full output in the same form (an equal-length
        /// 128-byte line).</summary>
        public static byte[] FullOutputBytes()
        {
            string seg = "%TALROLOR-MOCK-FULL wave0";
            // Same rule as SegmentBytes. The 25-char marker gets 102 zeros, giving an identical
            // 128-byte length.
            if (seg.Length < 127) seg = seg + new string('0', 127 - seg.Length);
            seg = seg + "\n";
            return Encoding.UTF8.GetBytes(seg);
        }
    }
    /// <summary>One painted-annot record of the mock document: subtype,
    /// rect, contents, id marker, colour and whether it has an appearance
    /// stream.</summary>
    public class MockAnnot
    {
        /// <summary>
        /// Set from NextIdx at insertion time: the total record count across all pages. After a
        /// reclaim, indices can repeat or leave gaps.
        /// </summary>
        public int I;
        public string Subtype = "";     // Square | Circle | FreeText | Ink
        public string Type = "annot";
        public List<double> Rect = new List<double>();
        public string Contents = "";
        public string Name = "";        // the TALROLOR id marker
        public string Author = "LinQiao";
        public string Color = "";       // #rrggbb
        /// <summary>
        /// Always true for records built here.
        /// </summary>
        public bool HasAP = true;
    }

    /// <summary>Per-document mock store: page index -> ordered annots, with
    /// the reclaim + paint steps of a save applied in memory.</summary>
    public class MockAnnotStore
    {
        public readonly List<List<MockAnnot>> Pages = new List<List<MockAnnot>>();
        public MockAnnotStore(int pageCount)
        {
            for (int i = 0; i < pageCount; i++) Pages.Add(new List<MockAnnot>());
        }
        /// <summary>
        /// Takes a 0-based index and returns null when it is out of range, so callers skip unknown
        /// pages instead of throwing.
        /// </summary>
        public List<MockAnnot> Page(int idx0)
        {
            return (idx0 < 0 || idx0 >= Pages.Count) ? null : Pages[idx0];
        }
        public int Count
        {
            get { int n = 0; foreach (var pg in Pages) n += pg.Count; return n; }
        }
        public List<MockAnnot> All()
        {
            var list = new List<MockAnnot>();
            foreach (var pg in Pages) foreach (var a in pg) list.Add(a);
            return list;
        }
        public List<MockAnnot> ByName(string name)
        {
            var list = new List<MockAnnot>();
            foreach (var pg in Pages) foreach (var a in pg) if (a.Name == name) list.Add(a);
            return list;
        }

        private int NextIdx()
        {
            int n = 0;
            foreach (var pg in Pages) n += pg.Count;
            return n;
        }

        /// <summary>A bubble is a border annot (Square or Circle) plus a
        /// FreeText with the number, both sharing one id; an Ink leader is
        /// added only when hasLeader. The text uses the weld's text colour
        /// when set, otherwise the border colour.</summary>
        public void PaintWeld(Weld w)
        {
            // External welds, pages below 1, and non-positive sizes paint nothing. So does a page
            // beyond the store, checked next.
            if (w == null || w.External || w.Page < 1 || w.Size <= 0) return;
            var pg = Page(w.Page - 1);
            if (pg == null) return;
            string id = "TALROLOR_" + w.Id;
            // The rect is centred on the bubble. For example, BubbleX=100, BubbleY=50, Size=20
            // gives [90, 40, 110, 60].
            double left = w.BubbleX - w.Size / 2.0, top = w.BubbleY - w.Size / 2.0;
            double right = w.BubbleX + w.Size / 2.0, bottom = w.BubbleY + w.Size / 2.0;
            // Records go in a fixed order: border, then text, then optional leader. They share one
            // Name, so ByName returns them together.
            pg.Add(new MockAnnot
            {
                I = NextIdx(),
                Subtype = (w.BorderStyle == "rect" || w.BorderStyle == "square") ? "Square" : "Circle",
                Rect = new List<double> { left, top, right, bottom },
                Name = id, Color = w.Color ?? "#E60000"
            });
            pg.Add(new MockAnnot
            {
                I = NextIdx(), Subtype = "FreeText",
                Rect = new List<double> { left, top, right, bottom },
                Contents = w.Prefix + w.Num + w.Suffix, Name = id,
                Color = string.IsNullOrEmpty(w.TextColor) ? (w.Color ?? "#E60000") : w.TextColor
            });
            if (w.HasLeader)
            {
                // The leader rect is the normalised box between the bubble centre and the leader
                // point. For example, (100,50)->(40,80) gives [40, 50, 100, 80].
                pg.Add(new MockAnnot
                {
                    I = NextIdx(), Subtype = "Ink",
                    Rect = new List<double> { Math.Min(w.BubbleX, w.LeaderX), Math.Min(w.BubbleY, w.LeaderY),
                        Math.Max(w.BubbleX, w.LeaderX), Math.Max(w.BubbleY, w.LeaderY) },
                    Name = id, Color = w.Color ?? "#E60000"
                });
            }
        }

        /// <summary>A line as an Ink record with its bounding rect.</summary>
        public void PaintLine(TalrolorLine l)
        {
            // Lines use the "TALROLOR_LN_" prefix. They still match the TALROLOR_ reclaim sweep
            // but never share a Name with a weld.
            if (l == null || l.Page < 1) return;
            var pg = Page(l.Page - 1);
            if (pg == null) return;
            pg.Add(new MockAnnot
            {
                I = NextIdx(), Subtype = "Ink",
                Rect = new List<double> { Math.Min(l.X1, l.X2), Math.Min(l.Y1, l.Y2),
                    Math.Max(l.X1, l.X2), Math.Max(l.Y1, l.Y2) },
                Name = "TALROLOR_LN_" + l.Id, Color = l.Color ?? "#E60000"
            });
        }

        /// <summary>
        /// Only TALROLOR_-prefixed names count as ours. With includeStickers false, CPXSTK_ names
        /// are always left alone.
        /// </summary>
        private static bool IsMine(MockAnnot a, bool includeStickers)
        {
            if (a == null || a.Name == null) return false;
            if (!includeStickers && a.Name.StartsWith("CPXSTK_", StringComparison.Ordinal)) return false;
            return a.Name.StartsWith("TALROLOR_", StringComparison.Ordinal);
        }

        /// <summary>Remove our own TALROLOR_ annot records on the page (stickers
        /// are not swept here).</summary>
        public void ReclaimPage(int idx0)
        {
            var pg = Page(idx0);
            if (pg == null) return;
            // Records from other authors and stickers survive. Every weld and line record on the
            // page is removed, whichever id it had.
            pg.RemoveAll(a => IsMine(a, false));
        }

        /// <summary>Apply one save payload: every page touched by annots,
        /// lines, removedAnnots / removedLines, clearPages or
        /// stickerChangedPages is reclaimed and then repainted from the
        /// payload's welds and lines.</summary>
        public void ApplySave(Dictionary<string, object> payload)
        {
            // Each part of the payload is gathered first; then each dirty page is reclaimed once
            // and repainted. Painting inline would let a later reclaim erase earlier welds on the
            // same page.
            var dirty = new HashSet<int>();
            var welds = new Dictionary<int, List<Weld>>();
            var lines = new Dictionary<int, List<TalrolorLine>>();
            var annotsIn = payload.ContainsKey("annots") ? payload["annots"] as System.Collections.IEnumerable : null;
            if (annotsIn != null) foreach (var a in annotsIn)
            {
                var d = a as Dictionary<string, object>;
                if (d == null) continue;
                bool ext = d.ContainsKey("external") && Convert.ToBoolean(d["external"]);
                int pg = d.ContainsKey("page") ? Convert.ToInt32(d["page"]) : 0;
                double size = d.ContainsKey("size") ? Convert.ToDouble(d["size"]) : 0;
                // The same skip rules as PaintWeld apply here, so skipped welds neither dirty
                // their page nor get painted.
                if (ext || pg < 1 || size <= 0) continue;
                // Missing keys take defaults: circle border, #E60000, line width 2. An empty id
                // still paints, under the bare "TALROLOR_" name.
                var w = new Weld
                {
                    Id = d.ContainsKey("id") ? Convert.ToString(d["id"]) : "",
                    Page = pg,
                    BubbleX = d.ContainsKey("bubbleX") ? Convert.ToDouble(d["bubbleX"]) : 0,
                    BubbleY = d.ContainsKey("bubbleY") ? Convert.ToDouble(d["bubbleY"]) : 0,
                    LeaderX = d.ContainsKey("leaderX") ? Convert.ToDouble(d["leaderX"]) : 0,
                    LeaderY = d.ContainsKey("leaderY") ? Convert.ToDouble(d["leaderY"]) : 0,
                    HasLeader = d.ContainsKey("hasLeader") && Convert.ToBoolean(d["hasLeader"]),
                    Size = size,
                    LineWidth = d.ContainsKey("lineWidth") ? Convert.ToDouble(d["lineWidth"]) : 2,
                    FontSize = d.ContainsKey("fontSize") ? Convert.ToDouble(d["fontSize"]) : 0,
                    Prefix = d.ContainsKey("prefix") ? Convert.ToString(d["prefix"]) : "",
                    Num = d.ContainsKey("num") ? Convert.ToString(d["num"]) : "",
                    Suffix = d.ContainsKey("suffix") ? Convert.ToString(d["suffix"]) : "",
                    BorderStyle = d.ContainsKey("borderStyle") ? Convert.ToString(d["borderStyle"]) : "circle",
                    Color = d.ContainsKey("color") ? Convert.ToString(d["color"]) : "#E60000",
                    TextColor = d.ContainsKey("textColor") ? Convert.ToString(d["textColor"]) : ""
                };
                // Welds keep payload order within a page, so repaint order matches input order.
                if (!welds.ContainsKey(pg - 1)) welds[pg - 1] = new List<Weld>();
                welds[pg - 1].Add(w);
                dirty.Add(pg - 1);
            }
            var linesIn = payload.ContainsKey("lines") ? payload["lines"] as System.Collections.IEnumerable : null;
            if (linesIn != null) foreach (var a in linesIn)
            {
                var d = a as Dictionary<string, object>;
                if (d == null) continue;
                int pg = d.ContainsKey("page") ? Convert.ToInt32(d["page"]) : 0;
                string id = d.ContainsKey("id") ? Convert.ToString(d["id"]) : "";
                // Lines without a page or id are dropped and do not dirty their page.
                if (pg < 1 || id.Length == 0) continue;
                var l = new TalrolorLine
                {
                    Id = id, Page = pg,
                    X1 = d.ContainsKey("x1") ? Convert.ToDouble(d["x1"]) : 0,
                    Y1 = d.ContainsKey("y1") ? Convert.ToDouble(d["y1"]) : 0,
                    X2 = d.ContainsKey("x2") ? Convert.ToDouble(d["x2"]) : 0,
                    Y2 = d.ContainsKey("y2") ? Convert.ToDouble(d["y2"]) : 0,
                    Width = d.ContainsKey("width") ? Convert.ToDouble(d["width"]) : 3,
                    Color = d.ContainsKey("color") ? Convert.ToString(d["color"]) : "#E60000"
                };
                if (!lines.ContainsKey(pg - 1)) lines[pg - 1] = new List<TalrolorLine>();
                lines[pg - 1].Add(l);
                dirty.Add(pg - 1);
            }
            // The removed arrays mark their pages dirty the same way.
            foreach (string rk in new string[] { "removedAnnots", "removedLines" })
            {
                var removedIn = payload.ContainsKey(rk) ? payload[rk] as System.Collections.IEnumerable : null;
                if (removedIn == null) continue;
                foreach (var a in removedIn)
                {
                    var d = a as Dictionary<string, object>;
                    if (d == null) continue;
                    int pg = d.ContainsKey("page") ? Convert.ToInt32(d["page"]) : 0;
                    string id = d.ContainsKey("id") ? Convert.ToString(d["id"]) : "";
                    // Only the page is used. Since reclaim clears all of our records on the page,
                    // any welds there that are absent from annots disappear.
                    if (pg >= 1 && id.Length > 0) dirty.Add(pg - 1);
                }
            }
            var clears = payload.ContainsKey("clearPages") ? payload["clearPages"] as System.Collections.IEnumerable : null;
            if (clears != null) foreach (var a in clears)
            {
                // Convert.ToInt32 throws on a non-numeric entry, which aborts the whole save
                // before any page changes.
                int pg1 = Convert.ToInt32(a);
                if (pg1 >= 1) dirty.Add(pg1 - 1);
            }
            // Pages whose stickers changed are marked dirty too.
            var stickerPagesIn = payload.ContainsKey("stickerChangedPages") ? payload["stickerChangedPages"] as System.Collections.IEnumerable : null;
            if (stickerPagesIn != null) foreach (var a in stickerPagesIn)
            {
                int pg1 = Convert.ToInt32(a);
                if (pg1 >= 1) dirty.Add(pg1 - 1);
            }
            // A page that is dirty but has no welds or lines in the payload ends up with none of
            // our records.
            foreach (int dp in dirty)
            {
                // Pages beyond the store are ignored without error.
                if (Page(dp) == null) continue;
                ReclaimPage(dp);
                List<Weld> ws;
                if (welds.TryGetValue(dp, out ws)) foreach (var w in ws) PaintWeld(w);
                List<TalrolorLine> ls;
                if (lines.TryGetValue(dp, out ls)) foreach (var l in ls) PaintLine(l);
            }
        }

        /// <summary>The annot records of one page (1-based) as dictionaries.</summary>
        public List<Dictionary<string, object>> AnnotsOf(int page1Based)
        {
            var list = new List<Dictionary<string, object>>();
            var pg = Page(page1Based - 1);
            if (pg == null) return list;
            // Each rect is copied, so callers can change the returned list without altering the
            // store.
            foreach (var a in pg)
                list.Add(new Dictionary<string, object>
                {
                    {"i", a.I}, {"subtype", a.Subtype}, {"type", a.Type},
                    {"rect", new List<double>(a.Rect)}, {"contents", a.Contents}, {"name", a.Name},
                    {"author", a.Author}, {"color", a.Color}, {"hasAP", a.HasAP}
                });
            return list;
        }
    }
}
