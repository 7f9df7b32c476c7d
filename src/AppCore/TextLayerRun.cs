using System;
using System.Collections.Generic;
using System.Linq;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// 数据提取 for one page and box, over DataExtractCore: the cached region first; else the vector
    /// words of the box; where the box holds none, the recognition route; then the tidy-up, the
    /// reading order and the region saved. Boxes are PDF points with a top-left origin {x, y, w, h}.
    /// </summary>
    public static class TextLayerRun
    {
        /// <summary>The region's text lines; note says where they came from (缓存 / 文字层 / 识别).</summary>
        public static TextRegion Region(KernelTool tool, string pdf, int page, double pageH, double[] rectPt,
            Func<int, double[], List<TextItem>> recognize, out string note)
        {
            string why;
            TextRegion hit = DataExtractCore.FindCached(pdf, page, rectPt, out why);
            if (hit != null) { note = "缓存"; return hit; }
            List<TextItem> items = VectorLines(tool, pdf, page, pageH, rectPt);
            note = "文字层";
            if (items.Count == 0 && recognize != null) { items = recognize(page, rectPt) ?? new List<TextItem>(); note = "识别"; }
            // Same-text labels in several places are real; they are merged only when the setting asks.
            if (UiPrefs.TextLayerDedup) items = DataExtractCore.DedupeItems(items);
            if (UiPrefs.TextLayerDropNum) items = DataExtractCore.DropPlainNumbers(items);
            // Lines without boxes (a markdown answer) keep the answer's own order.
            IEnumerable<int> order = items.Any(i => i.W > 0) ? DataExtractCore.ReadingOrder(items) : Enumerable.Range(0, items.Count);
            var region = new TextRegion { Page = page, Rect = rectPt, Ts = DateTime.Now.Ticks, Items = order.Select(i => items[i]).ToList() };
            if (region.Items.Count > 0) DataExtractCore.Save(pdf, region);
            return region;
        }

        /// <summary>The box's vector words as lines. The words come bottom-left; they are turned top-down (page height − y − h) before clustering.</summary>
        public static List<TextItem> VectorLines(KernelTool tool, string pdf, int page, double pageH, double[] rectPt)
        {
            var words = new List<TextItem>();
            if (tool == null || !tool.Available) return words;
            var ep = tool.ExtractTextPages(pdf, new[] { rectPt[0], pageH - rectPt[1] - rectPt[3], rectPt[0] + rectPt[2], pageH - rectPt[1] }, page, page);
            var pages = KernelTool.Truthy(ep, "ok") && ep.ContainsKey("pages") ? ep["pages"] as System.Collections.IEnumerable : null;
            foreach (Dictionary<string, object> pg in (pages ?? new object[0]).OfType<Dictionary<string, object>>())
            {
                if (KernelTool.Int(pg, "page", 0) != page) continue;
                var ws = pg.ContainsKey("words") ? pg["words"] as System.Collections.IEnumerable : null;
                foreach (BookmarkCore.TextItem w in BookmarkCore.WordsToItems((ws ?? new object[0]).OfType<Dictionary<string, object>>()))
                    words.Add(new TextItem { T = w.Text, X = w.X, Y = pageH - w.Y - w.H, W = w.W, H = w.H, Src = "text" });
            }
            int dropped;
            words = DataExtractCore.DropBlobWords(DataExtractCore.MergeFragmentWords(DataExtractCore.DedupeWordsByPosition(words)), out dropped);
            return DataExtractCore.TidyVectorLines(DataExtractCore.ClusterItemsToLines(words));
        }

        /// <summary>
        /// The recognition route for a box without vector text: the page rendered by the view's client, cropped with the
        /// masks whited out, its contrast stretched and binarized when the settings ask; a crop whose text runs at a main
        /// slant is turned level before it is read (<see cref="Read"/>); word angles are estimated from the crop.
        /// </summary>
        public static List<TextItem> Recognize(IPdfAnnotClient annot, IMatOcrClient ocr, GllmClient cloud, string pdf, int page, double[] rectPt, List<double[]> masks)
        {
            const double scale = 2.0;
            var r = annot.RenderPage(pdf, page, scale, 90);
            string url = r != null && r.ContainsKey("dataUrl") ? Convert.ToString(r["dataUrl"]) : null;
            if (string.IsNullOrEmpty(url)) return new List<TextItem>();
            string err;
            string crop = DataExtractCore.CropAndMask(url, rectPt, scale, UiPrefs.TextLayerMaskAnnot ? masks : null, out err);
            if (crop == null) return new List<TextItem>();
            int w, h; byte[] px;
            if (UiPrefs.TextLayerEnhance && GlmPix.Decode(crop, out w, out h, out px)) { GlmPix.Stretch(px, 250); crop = GlmPix.Encode(w, h, px, 90) ?? crop; }
            if (UiPrefs.TextLayerBinarize) crop = DataExtractCore.Binarize(crop, 180, out err) ?? crop;
            var angles = DataExtractCore.DetectMainAngles(crop, 1);
            double a = angles.Count > 0 ? angles[0] : 0;
            int nw = 0, nh = 0;
            // RotateImage takes a data URL; the crop and the enhanced crop are bare base64.
            string level = a != 0 ? DataExtractCore.RotateImage(crop.StartsWith("data:", StringComparison.Ordinal) ? crop : "data:image/jpeg;base64," + crop, -a, out nw, out nh, out err) : null;
            var items = Read(ocr, cloud, pdf, page, rectPt, level ?? crop, level != null ? a : 0, nw, nh, scale);
            DataExtractCore.EstimateAngles(crop, items, rectPt, scale);
            return items;
        }

        /// <summary>
        /// The lines of a box from its image (base64, scale px per pt; turned level by slant degrees into sentW×sentH when
        /// slant isn't 0): boxes from the engine's ITM items over the box's tiles, text from the cloud's layout answer
        /// (ParseLayoutItems; its markdown when it has no layout), which keeps its own box, turned back onto the page,
        /// where the engine has none.
        /// </summary>
        public static List<TextItem> Read(IMatOcrClient ocr, GllmClient cloud, string pdf, int page, double[] rectPt, string send, double slant, int sentW, int sentH, double scale)
        {
            var itm = new List<TextItem>();
            if (ocr != null && ocr.Available)
                foreach (var tile in DataExtractCore.SplitItmTiles(rectPt, 1600))
                    itm.AddRange(DataExtractCore.ParseItmItems(ocr.Request("items", new Dictionary<string, object> {
                        { "pdfPath", pdf }, { "page", page - 1 }, { "rx", tile.Rx }, { "ry", tile.Ry }, { "rw", tile.Rw }, { "rh", tile.Rh } }), tile.Rect));
            var res = cloud != null ? cloud.RecognizeImage(send.Substring(send.IndexOf(',') + 1), new Dictionary<string, object> { { "rect", GlmChain.RectAbs(rectPt) } }) : null;
            var glm = new List<TextItem>();
            if (res != null && KernelTool.Truthy(res, "ok"))
            {
                glm = DataExtractCore.ParseLayoutItems(res.ContainsKey("raw") ? Convert.ToString(res["raw"]) : "", slant == 0 ? rectPt : new double[] { 0, 0, sentW, sentH });
                double rad = slant * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
                foreach (var t in glm.Where(t => slant != 0 && t.W > 0))
                {
                    // Centre in the level image → turned back by the slant about the crop's centre → page points.
                    double dx = t.X + t.W / 2 - sentW / 2.0, dy = t.Y + t.H / 2 - sentH / 2.0;
                    t.W /= scale; t.H /= scale;
                    t.X = rectPt[0] + rectPt[2] / 2 + (dx * cos - dy * sin) / scale - t.W / 2;
                    t.Y = rectPt[1] + rectPt[3] / 2 + (dx * sin + dy * cos) / scale - t.H / 2;
                }
                if (glm.Count == 0) glm = DataExtractCore.ParseMdItems(Convert.ToString(res["content"]));
            }
            var items = glm.Count == 0 ? itm : itm.Count == 0 ? glm : DataExtractCore.AlignGlmToItm(glm, itm);
            for (int i = 0; items != glm && i < items.Count && i < glm.Count; i++)
                if (items[i].W <= 0 && glm[i].W > 0) { items[i].X = glm[i].X; items[i].Y = glm[i].Y; items[i].W = glm[i].W; items[i].H = glm[i].H; }
            return items;
        }
    }
}
