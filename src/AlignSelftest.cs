/*
 * Runs a self-test of several weld-annotation features and reports each assertion as an [OK] or
 * [FAIL] line through a writer the caller supplies. Run resets the shared failure count, then
 * calls the four check methods in a fixed order, each inside its own try/catch. Every assertion
 * goes through Ok, which writes the line and counts failures, so Run returns true only if no
 * assertion failed and no section threw. The checks build their own inputs: fixed shape geometry,
 * a hand-written PDF under tmpDir passed to WeldConvertCore, marker metadata written by MarkerTail
 * and loaded by AnnoLoader against a page client with fixed answers, and an AnnotationSession
 * whose default size is synced and then serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TelsaTro.AppCore;
using TelsaTro.AppUi;
using TelsaTro.TalrolorClients;

namespace TelsaTro
{
    // ============================================================
    // ALIGN-20260712 钢印自检：定案对齐 A 的代码对齐点。
    //   [1] TRI-TEXT-199        — 三角/六角形状 + 三角形编号贴底边偏移
    //   [2] CONVERTSHAPE-199 + CONVERTCOLOR-199 — 第三方注释转焊口
    //   [3] BIND-AUTOFIX-20261117 — 换卷同名不同页框自动适配（不弹窗）+ 写回 marker pageBindings
    //   [4] TP-CROPDROP-20261119  — 裁剪框外焊口丢弃
    //   [7] SIZEDEFAULT-SYNC-20261120 — 改单个焊口大小 → 同步新默认 → marker settings.defaultSize 落盘
    // 本类用 stub client 走真实加载路径 + fixture PDF 走真实转换。
    // ============================================================
    public static class AlignSelftest
    {
        /// <summary>
        /// Output sink shared by every check. Run must assign it before anything calls Ok, because
        /// Ok writes through it unconditionally.
        /// </summary>
        private static Action<string> line;
        /// <summary>
        /// Failure count for the current Run. It is static, so it persists between runs until Run
        /// resets it to zero.
        /// </summary>
        private static int fails;

        /// <summary>
        /// Writes a result line with a two-space indent under the section header. Only a false
        /// condition increments fails; passing checks leave the count unchanged.
        /// </summary>
        private static void Ok(bool cond, string what)
        {
            line("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        /// <summary>
        /// tmpDir must be a writable directory, because the convert and binding checks write
        /// fixture PDFs there under fixed names and overwrite them on each run.
        /// </summary>
        public static bool Run(Action<string> ln, string tmpDir, string ws)
        {
            line = ln;
            fails = 0;
            line("[ALIGN] 定案对齐 A（1 TRI-TEXT / 2 CONVERTSHAPE+COLOR / 3 BIND-AUTOFIX / 4 TP-CROPDROP / 7 SIZEDEFAULT-SYNC）");
            // Each section has its own guard, so an exception such as a bad cast or a missing
            // dictionary key counts as one failure and the later sections still run.
            try { TriTextCheck(); } catch (Exception ex) { Ok(false, "TRI-TEXT 段异常: " + ex.Message); }
            try { ConvertCheck(tmpDir); } catch (Exception ex) { Ok(false, "CONVERT 段异常: " + ex.Message); }
            try { BindAutofixCheck(tmpDir); } catch (Exception ex) { Ok(false, "BIND-AUTOFIX 段异常: " + ex.Message); }
            try { SizeDefaultCheck(); } catch (Exception ex) { Ok(false, "SIZEDEFAULT 段异常: " + ex.Message); }
            // The summary reports the number of failed assertions, which includes one for each
            // section that threw.
            line("[ALIGN] " + (fails == 0 ? "PASS" : ("FAIL：" + fails + " 项")));
            return fails == 0;
        }

        // ---- [1] TRI-TEXT：三角/六角顶点 + 贴底边偏移 ----
        // rad=50：tri 顶点 (w/2,4)(w-4,y0+h-8)(4,y0+h-8) → 中心坐标 (0,-38)(46,42)(-46,42)；
        // hex 顶点朝上 (0,-46)，末顶点 (-43,-22)。
        // 贴底边偏移 = 0.12×2×rad → rad=25：6。
        private static void TriTextCheck()
        {
            line("  [1] TRI-TEXT-199 三角/六角形状 + 三角形编号贴底边");
            // The shape is centred at (0,0) with radius 50, so the expected vertices are offsets
            // from the centre. Each coordinate is compared with a 1e-6 tolerance instead of exact
            // equality.
            Point[] tri = AppUi.WeldLayer.ShapePolygonPts("tri", 0, 0, 50);
            Ok(tri != null && tri.Length == 3, "tri 顶点数=3");
            // The vertex checks are guarded by the count check, so a null or short array is
            // recorded as a single failure rather than throwing an IndexOutOfRange exception.
            if (tri != null && tri.Length == 3)
            {
                Ok(Math.Abs(tri[0].X - 0) < 1e-6 && Math.Abs(tri[0].Y - (-38)) < 1e-6, "tri 顶点1=尖朝上 (50,12)→(0,-38)");
                Ok(Math.Abs(tri[1].X - 46) < 1e-6 && Math.Abs(tri[1].Y - 42) < 1e-6, "tri 顶点2 (96,92)→(46,42)");
                Ok(Math.Abs(tri[2].X - (-46)) < 1e-6 && Math.Abs(tri[2].Y - 42) < 1e-6, "tri 顶点3 (4,92)→(-46,42)");
            }
            Point[] hex = AppUi.WeldLayer.ShapePolygonPts("hex", 0, 0, 50);
            Ok(hex != null && hex.Length == 6, "hex 顶点数=6");
            if (hex != null && hex.Length == 6)
            {
                Ok(Math.Abs(hex[0].X - 0) < 1e-6 && Math.Abs(hex[0].Y - (-46)) < 1e-6, "hex 顶点朝上 (50,4)→(0,-46)");
                Ok(Math.Abs(hex[5].X - (-43)) < 1e-6 && Math.Abs(hex[5].Y - (-22)) < 1e-6, "hex 末顶点 (7,28)→(-43,-22)");
            }
            // A circle has no polygon; the test expects null, not an empty array.
            Ok(AppUi.WeldLayer.ShapePolygonPts("circle", 0, 0, 50) == null, "circle 无多边形（走椭圆分支）");
            // Checks the shift as a plain function of the radius: 0.12 × 50 = 6.
            Ok(Math.Abs(AppUi.WeldLayer.TriTextShift(25) - 6) < 1e-9, "贴底边偏移 = 0.12 × 2×rad（rad=25 → 6）");
        }

        // ---- [2] CONVERTSHAPE + CONVERTCOLOR：真实转换 ----
        // 4 个第三方注释（非 SoltaRexAnnotation）：三角/六角/矩形（含引线+编号）+ 圆泡老口径；
        // 外加 1 个我方注释（SoltaRexAnnotation）用于跳过断言。
        // 断言：转 4 个 + borderStyle 各为 tri/hex/rect/circle + 引线不丢 + 颜色保留。
        private static string PdfObj(int n, string body)
        {
            // Builds one indirect object in the form "n 0 obj … endobj". A leading newline
            // separates it from the previous text, so objects can be appended one after another.
            return "\n" + n + " 0 obj\n" + body + "\nendobj\n";
        }

        private static void ConvertCheck(string tmpDir)
        {
            line("  [2] CONVERTSHAPE-199 + CONVERTCOLOR-199 第三方形状转焊口 + 保留原色");
            // The fixture is a fixed path under tmpDir and is rewritten on every run.
            string inp = Path.Combine(tmpDir, "weldconvert-fixture.pdf");
            // 注释1：青色 RG 0 1 1 → #00FFFF 三角形 + 引线，非我方 → 应转 tri
            string tri = "1 w\n0 1 1 RG\n100 300 m\n200 370 l\n60 370 l\nh\nS\n" +
                         "BT\n/F1 12 Tf\n<33> Tj\nET\n200 300 m\n250 320 l\nS\n";
            // 注释2：六边形（红色 RG 1 0 0 → #FF0000）+ 编号块 A1（PFSPLIT 拆 A+1）→ 应转 hex
            string hex = "1 w\n1 0 0 RG\n150 100 m\n170 115 l\n170 135 l\n150 150 l\n130 135 l\n130 115 l\nh\nS\n" +
                         "BT\n/F1 12 Tf\n[<41><31>] TJ\nET\n";
            // 注释3：矩形（绿色 RG 0 1 0 → #00FF00）+ 引线 + 编号 → 应转 rect
            string rc = "1 w\n0 1 0 RG\n300 100 m\n340 100 l\n340 130 l\n300 130 l\nh\nS\n" +
                        "BT\n/F1 12 Tf\n(7) Tj\nET\n300 100 m\n360 80 l\nh\nB\n";
            // 注释4：圆泡（蓝色 RG 0 0 1 → #0000FF）老口径贝塞尔圆 + 编号 → 应转 circle
            string cc = "1 w\n0 0 1 RG\n410 200 m\n" +
                        "410 205.523 405.523 210 400 210 c\n" +
                        "394.477 210 390 205.523 390 200 c\n" +
                        "390 194.477 394.477 190 400 190 c\n" +
                        "405.523 190 410 194.477 410 200 c\nS\nBT\n/F1 12 Tf\n(9) Tj\nET\n";
            // 注释5：我方 Ink 注释（SoltaRexAnnotation）→ 跳过计数
            string own = "1 w\n1 0 0 RG\n10 10 m\n30 10 l\nS\n";
            // The PDF is a single page of 400×600 points that carries five annotations. Objects
            // 11–15 are the appearance streams that the /AP /N entries of annotations 4, 6, 7, 8
            // and 9 point to.
            StringBuilder sb = new StringBuilder();
            sb.Append("%PDF-1.4\n");
            sb.Append(PdfObj(1, "<< /Type /Catalog /Pages 2 0 R >>"));
            sb.Append(PdfObj(2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>"));
            // MediaBox and CropBox are identical and Rotate is 0, so page space and crop space
            // coincide for the coordinates checked below.
            sb.Append(PdfObj(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 600] /CropBox [0 0 400 600] /Rotate 0 /Resources << >> /Annots [4 0 R 6 0 R 7 0 R 8 0 R 9 0 R] >>"));
            sb.Append(PdfObj(4, "<< /Type /Annot /Subtype /Stamp /Rect [40 290 240 390] /Contents (3) /AP << /N 11 0 R >> >>"));
            sb.Append(PdfObj(11, "<< /Length 200 >>\nstream\n" + tri + "endstream"));
            sb.Append(PdfObj(6, "<< /Type /Annot /Subtype /Stamp /Rect [120 90 190 160] /Contents (A1) /AP << /N 12 0 R >> >>"));
            sb.Append(PdfObj(12, "<< /Length 200 >>\nstream\n" + hex + "endstream"));
            sb.Append(PdfObj(7, "<< /Type /Annot /Subtype /Stamp /Rect [290 70 360 140] /Contents (7) /AP << /N 13 0 R >> >>"));
            sb.Append(PdfObj(13, "<< /Length 200 >>\nstream\n" + rc + "endstream"));
            // The circle appearance is four Bézier arcs of radius 10 around (400,200), with
            // control offsets of 5.523 ≈ 0.5523 × 10. It matches the /Rect [390 190 410 210].
            sb.Append(PdfObj(8, "<< /Type /Annot /Subtype /Circle /Rect [390 190 410 210] /Contents (9) /AP << /N 14 0 R >> >>"));
            sb.Append(PdfObj(14, "<< /Length 200 >>\nstream\n" + cc + "endstream"));
            // This annotation carries /T (SoltaRexAnnotation), which marks it as our own. It must
            // be counted in kept and must not appear in welds, which is why 4 welds are expected
            // from 5 annotations.
            sb.Append(PdfObj(9, "<< /Type /Annot /Subtype /Ink /Rect [0 0 40 40] /T (SoltaRexAnnotation) /NM (TALROLOR_keep1) /TALROLORData (x) /AP << /N 15 0 R >> >>"));
            sb.Append(PdfObj(15, "<< /Length 200 >>\nstream\n" + own + "endstream"));
            sb.Append("trailer\n<< /Root 1 0 R /Size 16 >>\n");
            // Latin-1 maps each char to one byte, so the ASCII content and the stream bodies are
            // written byte for byte.
            File.WriteAllText(inp, sb.ToString(), Encoding.GetEncoding("latin1"));

            // 扫描：4 个第三方领出；我方注释计入 kept
            Dictionary<string, object> sc = WeldConvertCore.Scan(inp, null);
            // On failure, the label gets the scanner's error text appended, if it returned one.
            Ok(sc.ContainsKey("ok") && Convert.ToBoolean(sc["ok"]), "扫描 ok" + (sc.ContainsKey("error") ? "（" + sc["error"] + "）" : ""));
            // This cast assumes the scan result holds a welds list. A missing key or a different
            // type throws here, and the section guard in Run catches it.
            List<Dictionary<string, object>> welds = (List<Dictionary<string, object>>)sc["welds"];
            Ok(welds.Count == 4, "转换 4 个（三角/六角/矩形/圆），保留 1 个我方注释（kept=" + sc["kept"] + "）");
            // The per-shape checks run only when the count is exactly 4. A wrong count therefore
            // gives one failure instead of a cascade of lookup failures.
            if (welds.Count == 4)
            {
                // Welds are matched by their number string, so if two share a number the first one
                // wins. The null check that follows turns a missing weld into a failure.
                Dictionary<string, object> wt = welds.FirstOrDefault(w => Convert.ToString(w["num"]) == "3");
                Ok(wt != null && Convert.ToString(wt["borderStyle"]) == "tri", "三角注释 → borderStyle=tri");
                if (wt != null)
                {
                    Ok(Convert.ToBoolean(wt["hasLeader"]), "三角引线不丢（l S 画法）");
                    // The expected (130,265) equals the centre of the triangle outline's bounding
                    // box, ((60+200)/2, (300+370)/2) = (130,335), with y measured down from the
                    // 600-point page top: 600 − 335 = 265.
                    Ok(Math.Abs(Convert.ToDouble(wt["bubbleX"]) - 130) < 0.01 && Math.Abs(Convert.ToDouble(wt["bubbleY"]) - 265) < 0.01,
                       "三角坐标 rot0 (130,265)");
                    // The leader segment runs from (200,300) to (250,320). Its end (250,320),
                    // flipped the same way, gives (250,280), and it is the end farther from the
                    // bubble.
                    Ok(Math.Abs(Convert.ToDouble(wt["leaderX"]) - 250) < 0.01 && Math.Abs(Convert.ToDouble(wt["leaderY"]) - 280) < 0.01,
                       "引线远端 (250,280)（距气泡较远一端）");
                    Ok(string.Equals(Convert.ToString(wt["color"]), "#00FFFF", StringComparison.OrdinalIgnoreCase), "CONVERTCOLOR：RG 0 1 1 青保留原色 #00FFFF");
                }
                // This weld is matched on both prefix and num, so it passes only if the
                // two-element TJ number splits into prefix A and number 1.
                Dictionary<string, object> wh = welds.FirstOrDefault(w => Convert.ToString(w["prefix"]) == "A" && Convert.ToString(w["num"]) == "1");
                Ok(wh != null && Convert.ToString(wh["borderStyle"]) == "hex", "六角注释 → borderStyle=hex（TJ 块编号 A1，PFSPLIT 拆 A+1）");
                if (wh != null) Ok(string.Equals(Convert.ToString(wh["color"]), "#FF0000", StringComparison.OrdinalIgnoreCase), "六角原色红 #FF0000");
                Dictionary<string, object> wr = welds.FirstOrDefault(w => Convert.ToString(w["num"]) == "7");
                Ok(wr != null && Convert.ToString(wr["borderStyle"]) == "rect", "矩形注释 → borderStyle=rect");
                if (wr != null) Ok(Convert.ToBoolean(wr["hasLeader"]), "矩形引线不丢（l h B 画法）");
                Dictionary<string, object> wc = welds.FirstOrDefault(w => Convert.ToString(w["num"]) == "9");
                Ok(wc != null && Convert.ToString(wc["borderStyle"]) == "circle", "圆泡注释 → borderStyle=circle（老口径不动）");
            }

            // 转换（mockcore 产 -welded.pdf）
            string outp = Path.Combine(tmpDir, "weldconvert-out.pdf");
            // The client is disposed when the block ends, even if Convert throws.
            using (PdfCoreMockClient mock = new PdfCoreMockClient())
            {
                Dictionary<string, object> cv = WeldConvertCore.Convert(inp, outp, mock, null, null);
                // A missing "ok" key counts as failure rather than throwing.
                bool csOk = cv.ContainsKey("ok") && Convert.ToBoolean(cv["ok"]);
                Ok(csOk, "Convert mockcore 成功（welds=" + (cv.ContainsKey("welds") ? cv["welds"] : "?") + "）");
                // Only checks that the output file exists, not what it contains.
                Ok(File.Exists(outp), "输出 -welded.pdf 落盘");
            }
        }

        // ---- [3] BIND-AUTOFIX + [4] TP-CROPDROP ----
        // 构造：marker 绑定 cropBox = (0,0,300,400)；当前页框为 (100,100,500,700)。
        // A (150,200)→适配 (50,500)  B (280,10)→(180,310)  C (290,390) 新框外→丢弃。
        private static Dictionary<string, object> AnnoDict(string id, double bx, double by)
        {
            // The annotation has a circle shape with no leader, and the bubble and leader are
            // placed at the same point. So the only fields the binding checks depend on are id and
            // the bubble coordinates.
            return new Dictionary<string, object> {
                { "id", id }, { "uniqueCode", "" }, { "page", 1 }, { "num", "1" }, { "prefix", "" }, { "suffix", "" },
                { "borderStyle", "circle" }, { "hasLeader", false }, { "leaderX", bx }, { "leaderY", by },
                { "bubbleX", bx }, { "bubbleY", by }, { "size", 32.0 }, { "lineWidth", 2.0 },
                { "fontSize", 0.0 }, { "color", "#E60000" }, { "textColor", "" }, { "external", false }
            };
        }

        private static void BindAutofixCheck(string tmpDir)
        {
            line("  [3] BIND-AUTOFIX-20261117 页面框不一致自动适配（不弹窗） + [4] TP-CROPDROP-20261119 裁剪外丢弃");

            // ---------- Marker pageBindings 往返 ----------
            List<Dictionary<string, object>> bindings = new List<Dictionary<string, object>>();
            // The bound crop box is 300×400 at the origin, with rotation 0, for page 1.
            bindings.Add(new Dictionary<string, object> { { "page", 1 }, { "cropBox", new object[] { 0.0, 0.0, 300.0, 400.0 } }, { "rot", 0.0 } });
            Dictionary<string, object> bmeta = MarkerTail.BuildMeta(new AnnotationSession(), 1, "h", 0, bindings);
            string bmk = Path.Combine(tmpDir, "bind-marker.pdf");
            // Writes a minimal PDF body so that MarkerTail has an existing file to attach metadata
            // to. This round trip checks only that the pageBindings key comes back, not its
            // values.
            File.WriteAllText(bmk, "%PDF-1.4\n1 0 obj\n<<>>\nendobj\ntrailer\n<<>>\n", Encoding.GetEncoding("latin1"));
            MarkerTail.Write(bmk, bmeta);
            Dictionary<string, object> bread = MarkerTail.Read(bmk);
            Ok(bread != null && bread.ContainsKey("pageBindings"), "marker pageBindings 往返落盘");

            // ---------- 适配装载 + 丢弃 ----------
            Dictionary<string, object> md = new Dictionary<string, object> {
                { "annotations", new object[] { AnnoDict("a", 150, 200), AnnoDict("b", 280, 10), AnnoDict("c", 290, 390) } },
                { "settings", new Dictionary<string, object>() }, { "scale", 1.0 }, { "weldParams", new object[0] },
                { "lines", new object[0] }, { "stickers", new object[0] }, { "plain", 1 },
                { "pageBindings", new object[] { new Dictionary<string, object>{ { "page", 1 }, { "cropBox", new object[] { 0.0, 0.0, 300.0, 400.0 } }, { "rot", 0.0 } } } }
            };
            // The fixture binds page 1 to the crop box (0,0,300,400). The client below reports
            // (100,100,500,700), a 400×600 box, so the two differ.
            string fixp = Path.Combine(tmpDir, "bind-fixture.pdf");
            File.WriteAllText(fixp, "%PDF-1.4\n1 0 obj\n<<>>\nendobj\ntrailer\n<<>>\n", Encoding.GetEncoding("latin1"));
            MarkerTail.Write(fixp, md);

            // The same client instance, with the same crop box, is reused by the matching-binding
            // case further down.
            StubAnnot stub = new StubAnnot();
            stub.Crop = new double[] { 100, 100, 500, 700 }; stub.Rot = 0;
            AnnotationSession s = new AnnotationSession();
            // The return value counts the annotations read from the marker before any are dropped,
            // which is why it is 3 while the session ends up holding 2.
            int n = AnnoLoader.LoadInto(s, fixp, 1, stub, null, null, false);
            Ok(n == 3, "装载 3 个焊口（适配前）");
            // Both expected positions are the originals shifted by (−100,+300). C shifted the same
            // way gives (190,690), past the 600-point height of the current box, and it is the one
            // expected to be gone.
            Ok(s.Annos.Count == 2, "TP-CROPDROP：裁剪外焊口 C 丢弃（丢 1，剩 2）");
            AppAnno AA = s.FindAnno("a"), AB = s.FindAnno("b");
            Ok(AA != null && Math.Abs(AA.BubbleX - 50) < 0.01 && Math.Abs(AA.BubbleY - 500) < 0.01, "A 自动适配到新框 (50,500)");
            Ok(AB != null && Math.Abs(AB.BubbleX - 180) < 0.01 && Math.Abs(AB.BubbleY - 310) < 0.01, "B 自动适配到新框 (180,310)");
            // Adapting or dropping must mark the session as changed and mark page 1 dirty, so that
            // the adapted positions are written back on save.
            Ok(s.IdentityChanged, "适配/丢弃标脏（进未保存态，保存写回）");
            HashSet<int> dp = s.DirtyPageSet();
            Ok(dp.Contains(1), "适配焊口逐 id 标脏 → 页 1 进脏页集");
            Ok(!string.IsNullOrEmpty(s.LoadAdaptNote), "适配提示非空（" + s.LoadAdaptNote + "）");

            // ---------- 绑定一致 → 不适配 ----------
            Dictionary<string, object> md2 = new Dictionary<string, object> {
                { "annotations", new object[] { AnnoDict("a", 150, 200) } },
                { "settings", new Dictionary<string, object>() }, { "scale", 1.0 }, { "weldParams", new object[0] },
                { "lines", new object[0] }, { "stickers", new object[0] }, { "plain", 1 },
                { "pageBindings", new object[] { new Dictionary<string, object>{ { "page", 1 }, { "cropBox", new object[] { 100.0, 100.0, 500.0, 700.0 } }, { "rot", 0.0 } } } }
            };
            // In this case the stored binding equals the crop box the client reports, so the
            // loader has no difference to adapt to.
            string fixp2 = Path.Combine(tmpDir, "bind-ok.pdf");
            File.WriteAllText(fixp2, "%PDF-1.4\n1 0 obj\n<<>>\nendobj\ntrailer\n<<>>\n", Encoding.GetEncoding("latin1"));
            MarkerTail.Write(fixp2, md2);
            AnnotationSession s2 = new AnnotationSession();
            AnnoLoader.LoadInto(s2, fixp2, 1, stub, null, null, false);
            AppAnno AA2 = s2.FindAnno("a");
            // BubbleY staying at 200 shows that no (−100,+300) shift was applied.
            Ok(s2.Annos.Count == 1 && AA2 != null && Math.Abs(AA2.BubbleY - 200) < 0.01, "绑定一致 → 坐标不动（无适配）");
            Ok(string.IsNullOrEmpty(s2.LoadAdaptNote), "绑定一致 → 无提示");
        }

        // ---- [7] SIZEDEFAULT-SYNC-20261120 ----
        // 尺寸文本同步为新默认大小（钳制 16..80），并随 marker settings.defaultSize 落盘。
        private static void SizeDefaultCheck()
        {
            line("  [7] SIZEDEFAULT-SYNC-20261120 改单个焊口大小 → 同步新默认");
            // The order matters here because the calls share one session. Rejected inputs leave
            // DefaultSize untouched, and each accepted call overwrites it, so the final value
            // comes from the "200" call.
            AnnotationSession s = new AnnotationSession();
            Ok(!s.SyncDefaultSizeFrom("abc"), "非法尺寸文本 → 不同步");
            // Text that parses to zero, even with leading spaces, is rejected, just like text that
            // does not parse.
            Ok(!s.SyncDefaultSizeFrom("  0"), "≤0 → 不同步");
            Ok(s.SyncDefaultSizeFrom("40"), "40 → 同步（DefaultSize=40）");
            Ok(s.Settings.DefaultSize.HasValue && Math.Abs(s.Settings.DefaultSize.Value - 40) < 1e-9, "DefaultSize=40");
            // Out-of-range values are still accepted, but clamped: 5 becomes 16 and 200 becomes
            // 80.
            Ok(s.SyncDefaultSizeFrom("5") && Math.Abs(s.Settings.DefaultSize.Value - 16) < 1e-9, "下限钳制 16（老版 Math.max(16,...)）");
            Ok(s.SyncDefaultSizeFrom("200") && Math.Abs(s.Settings.DefaultSize.Value - 80) < 1e-9, "上限钳制 80（老版 Math.min(80,...)）");
            // Serializes the same session after the last sync. This is the overload without page
            // bindings.
            Dictionary<string, object> md = MarkerTail.BuildMeta(s, 1, "h", -1);
            Dictionary<string, object> set = (md != null && md.ContainsKey("settings") ? md["settings"] as Dictionary<string, object> : null);
            // The settings entry must be a dictionary with a defaultSize key. If md or the entry
            // is missing, set is null and this records a failure instead of throwing.
            Ok(set != null && set.ContainsKey("defaultSize") && Math.Abs(Convert.ToDouble(set["defaultSize"]) - 80) < 1e-9,
               "同步后的默认大小 80 随 marker settings 落盘（新标注生效）");
        }

        // ---- stub：可设页框/旋转的 IPdfAnnotClient（本文件私有）----
        private sealed class StubAnnot : IPdfAnnotClient, IDisposable
        {
            /// <summary>
            /// The crop box that PageSize reports. BindAutofixCheck sets it before loading.
            /// </summary>
            public double[] Crop;
            public int Rot;

            /// <summary>
            /// The client always reports itself as available and error-free, so the loader never
            /// takes a failure path because of the client.
            /// </summary>
            public string LastError { get { return ""; } }
            public string Backend { get { return "stub"; } }
            public bool Available { get { return true; } }
            public Dictionary<string, object> Open(string path) { return new Dictionary<string, object> { { "ok", true }, { "id", 1 }, { "pages", 1 } }; }
            public Dictionary<string, object> OpenLite(string path) { return Open(path); }
            public Dictionary<string, object> PageSize(string path, int pageOneBased)
            { return new Dictionary<string, object> { { "ok", true }, { "w", 400.0 }, { "h", 600.0 }, { "rot", Rot }, { "cropBox", Crop } }; }
            public Dictionary<string, object> Tile(string path, int pageOneBased, double scale, int x, int y, int w, int h, int quality) { return null; }
            public Dictionary<string, object> BatchTiles(string path, int pageOneBased, double scale, int quality, int tile, bool fast = true) { return null; }
            public Dictionary<string, object> RenderPage(string path, int pageOneBased, double scale, int quality) { return null; }
            public Dictionary<string, object> Render(string path, int pageOneBased, double scale, bool crop) { return null; }
            public Dictionary<string, object> RenderAnnots(string path, int pageOneBased, double scale, int quality) { return null; }
            public Dictionary<string, object> Annots(string path, int pageOneBased) { return null; }
            public Dictionary<string, object> CacheStat() { return null; }
            public void CloseDoc(string path) { }
            public void Dispose() { }
        }
    }
}
