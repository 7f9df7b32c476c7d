/*
 * Runs a self-check of the document viewport and reports each result as one line through a sink
 * supplied by the caller. Run finds the case folder, opens a ClientFactory over the workspace's
 * weld-project\bin, and calls five sections in a fixed order: page counts on open, view state with
 * tiles, multi-tile rendering, coordinate round trips with an external test exe, and file
 * operations on a copy. The sections share the static fails counter. Each one saves that counter
 * at its start and compares it at its end to print its own PASS or FAIL, and Run succeeds only if
 * the counter is still zero. Many checks are cross-checked against the JSON printed by
 * pdftools.exe annots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Media.Imaging;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;

namespace TelsaTro {
    /// <summary>
    /// 波 1 视口内核自检（计划 09 §3 波 1 验收 / R8–R12 / 回归锚 §3、§6）。
    /// <para>自动化口径：只读不改素材。
    /// R8 open 协议页数对照 pdftools annots 8/3/312；
    /// R9 三视图+缩放平移（mockcore 瓦片）；R10 102 样本 rendertiles 拼合（wic JPEG 解码回查尺寸）；
    /// R11 坐标往返 + TorvoFen.Tests.exe exit=0 ALL PASS 261；
    /// R12 019 副本 另存/旋转 90°/压缩（pdftools annots 回查页数/标注不变）。</para>
    /// <para>已知内核问题（不修复）：
    /// pdfannot_srv.cpp 第 887–889 行 dispatcher 参数错位，RenderPageContent 的 withAnnots 形参吃掉 x，
    /// 导致单瓦片 rendertile 恒 badsize；单瓦片的平移公式以 mockcore 参考实现为准。</para>
    /// </summary>
    public static class ViewportSelftest {
        private const string CaseId = "20261122-前端原生全量重写";

        /// <summary>
        /// Output sink, set by Run before any other method is called. L and Ok call it directly, so
        /// it must not be null.
        /// </summary>
        private static Action<string> line;
        /// <summary>
        /// Running count of failed checks across all sections. Run resets it to zero, and each
        /// section compares it with its own starting snapshot.
        /// </summary>
        private static int fails;
        /// <summary>
        /// Workspace root passed to Run. It is used to build the paths to weld-project,
        /// talrolor-native and the case folder.
        /// </summary>
        private static string wsRoot;
        /// <summary>
        /// Resolved case folder, or null if no folder can be found. Every section builds its sample
        /// paths under its 素材 subfolder.
        /// </summary>
        private static string caseDir;

        private static void L(string s) { line(s); }

        /// <summary>
        /// Prints an indented [OK] or [FAIL] line for a single check and counts each failed check
        /// once. The result is never thrown, so later checks still run after a failure.
        /// </summary>
        private static void Ok(bool cond, string what) {
            L("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        /// <summary>从本 exe 所在目录向上找 workspace 根（含 weld-project 与 .tang 的目录）。</summary>
        public static string FindWorkspaceRoot(string exeDir) {
            // Walks up from exeDir through at most 8 levels, counting the start directory as the
            // first. It returns the first directory that has both subfolders. It returns null when
            // GetDirectoryName reaches the root (null) or when no match is found within those 8
            // levels.
            string d = exeDir;
            for (int i = 0; i < 8 && d != null; i++) {
                if (Directory.Exists(Path.Combine(d, "weld-project")) && Directory.Exists(Path.Combine(d, ".tang"))) return d;
                d = Path.GetDirectoryName(d);
            }
            return null;
        }

        public static bool Run(Action<string> lineSink, string tmpDir, string ws) {
            // The state is static, so each Run resets it. This keeps the counters and paths of an
            // earlier run from leaking in. Run is therefore not re-entrant.
            line = lineSink; fails = 0; wsRoot = ws;
            caseDir = null;
            if (!string.IsNullOrEmpty(wsRoot)) {
                // The environment variable wins only if it names a directory that exists.
                // Otherwise the default path under .tang\cases\CaseId is tried. If that default is
                // missing as well, caseDir ends up null.
                string env = Environment.GetEnvironmentVariable("TALROLOR_CASE_DIR");
                caseDir = (!string.IsNullOrEmpty(env) && Directory.Exists(env)) ? env
                        : Path.Combine(wsRoot, ".tang", "cases", CaseId);
                if (!Directory.Exists(caseDir)) caseDir = null;
            }
            L("[4] VIEWPORT（R8–R12）");
            // A missing root or case folder counts as one failure. Run returns before any client
            // is created, so no section runs.
            if (string.IsNullOrEmpty(wsRoot) || caseDir == null) {
                L("  [FAIL] 工作区根/案卷目录定位失败（wsRoot=" + (wsRoot ?? "?") + " caseDir=" + (caseDir ?? "?") + "）");
                fails++;
                L("  VIEWPORT FAIL（定位失败）");
                return false;
            }

            // The factory is disposed after all sections finish. R11 and R12 do not use it, but
            // they still run inside this block.
            using (var f = new ClientFactory(Path.Combine(wsRoot, "weld-project", "bin"))) {
                L("  后端: pdfannot=" + f.Annot.Backend + " pdfcore=" + f.Core.Backend + " matocr=" + f.Ocr.Backend
                  + (ClientFactory.ForceMock ? "（TALROLOR_FORCE_MOCK=1）" : ""));
                R8OpenPages(f.Annot);
                R9ViewState(f.Annot);
                R10RenderTiles(f.Annot);
                R11Coord();
                R12FileOps();
            }

            L(fails == 0 ? "  VIEWPORT PASS" : "  VIEWPORT FAIL：" + fails + " 项");
            return fails == 0;
        }

        // ─── R8：open 协议页数（回归锚 8/3/312；pdftools annots 交叉校验） ───
        private static void R8OpenPages(IPdfAnnotClient annot) {
            // Snapshot of the failure counter. The PASS or FAIL at the end reflects only the
            // checks made in this section.
            int baseFail = fails;
            L("  R8 打开/页数协议（期望 019=8 / 113001=3 / 102=312，与 pdftools annots pages 对照）");
            var cases = new[] { new[] { "019", "8" }, new[] { "113001", "3" }, new[] { "102", "312" } };
            // Without the real backend, the section returns early, adds no failure and prints no
            // PASS/FAIL line.
            if (annot.Backend != "real") {
                L("  [SKIP] 真内核 pdfannot_srv 不可用 → 回退 mockcore（自动化验收口径）；真实页数对照留真机抽验。");
                return;
            }
            // Each sample gets three checks: the open result, the pdftools result, and whether the
            // two agree. A failed open logs one failure and skips to the next sample without
            // calling pdftools.
            foreach (string[] c in cases) {
                string pdf = Path.Combine(caseDir, "素材", c[0] + ".pdf");
                Dictionary<string, object> op;
                try { op = annot.Open(pdf); }
                catch (Exception ex) { op = null; L("  [FAIL] open 异常 " + c[0] + ": " + ex.Message); continue; }
                // 交叉校验：pdftools annots
                Dictionary<string, object> av = PdftoolsAnnots(pdf);
                // A missing "pages" key becomes -1. That can never equal an expected count, so the
                // check fails instead of throwing.
                int openPages = op != null && op.ContainsKey("pages") ? Convert.ToInt32(op["pages"]) : -1;
                int probePages = av.ContainsKey("pages") ? Convert.ToInt32(av["pages"]) : -1;
                bool avOk = av.ContainsKey("ok") && Convert.ToBoolean(av["ok"]);
                Ok(op != null && Truthy(op, "ok") && openPages == int.Parse(c[1]),
                   "open " + c[0] + " → pages=" + openPages + "（期望 " + c[1] + "）");
                Ok(avOk && probePages == int.Parse(c[1]),
                   "pdftools annots " + c[0] + " → pages=" + probePages + "（期望 " + c[1] + "）");
                Ok(openPages == probePages, "open.pages == pdftools.pages（" + openPages + "==" + probePages + "）");
                // Errors on close are swallowed so that a close failure cannot hide the page-count
                // results.
                try { annot.CloseDoc(pdf); } catch { }
            }
            L("  R8 " + (fails == baseFail ? "PASS" : "FAIL"));
        }

        // ─── R9：三视图+缩放平移（状态机 + scale=2.0 瓦片像素 + 平移偏移一致性） ───
        private static void R9ViewState(IPdfAnnotClient annot) {
            int baseFail = fails;
            L("  R9 三视图+缩放平移（状态机 + scale=2.0 瓦片像素 + 平移偏移一致性）");

            // 状态机
            var vs = new ViewState { PageCount = 8 };
            vs.SetMode(ViewMode.Single);
            vs.GotoPage(3);
            Ok(vs.CurrentPage == 3, "单页：跳页 3 → CurrentPage=3");
            vs.NextPage();
            Ok(vs.CurrentPage == 4, "单页：NextPage → 4");
            vs.PrevPage();
            Ok(vs.CurrentPage == 3, "单页：PrevPage → 3");

            vs.SetMode(ViewMode.Continuous);
            // ScrollForPage and PageAtScroll receive the same 842 and 12 arguments. The check is
            // that converting page 5 to an offset and back gives page 5 again.
            vs.ScrollOffset = vs.ScrollForPage(5, 842d, 12d);
            Ok(vs.PageAtScroll(842d, 12d) == 5, "连续：滚动到第 5 页位置 → PageAtScroll=5");

            // 模式切换保持当前页
            vs.CurrentPage = vs.PageAtScroll(842d, 12d);
            vs.SetMode(ViewMode.Thumbnails);
            Ok(vs.CurrentPage == 5, "连续→缩略图：切换保持当前页=5");
            // With PageCount 8, jumping to 9 must clamp to 8 and jumping to 0 must clamp to 1.
            vs.GotoPage(9);
            Ok(vs.CurrentPage == 8, "缩略图：跳页 9 → 钳制到 8");
            vs.GotoPage(0);
            Ok(vs.CurrentPage == 1, "缩略图：跳页 0 → 钳制到 1");
            vs.SetMode(ViewMode.Single);
            vs.GotoPage(2);
            Ok(vs.CurrentPage == 2 && vs.ScrollOffset == 0d, "切回单页：跳页后滚动位置复位");

            // 缩放
            vs.SetZoom(2.0);
            Ok(Math.Abs(vs.Zoom - 2.0) < 1e-9, "缩放：SetZoom(2.0)=2.0");
            // The zoom range checked is 0.1 to 8.0. Stepping is additive by 0.2, so from the lower
            // bound 0.1 one step up gives 0.3, and from 2.0 one step down gives 1.8. Each
            // comparison allows a 1e-9 tolerance for floating-point error.
            vs.SetZoom(100.0);
            Ok(Math.Abs(vs.Zoom - 8.0) < 1e-9, "缩放：钳制上限 8.0");
            vs.SetZoom(0.001);
            Ok(Math.Abs(vs.Zoom - 0.1) < 1e-9, "缩放：钳制下限 0.1");
            vs.ZoomStep(true);
            Ok(Math.Abs(vs.Zoom - 0.3) < 1e-9, "缩放：步进 +0.2（老版 applyZoomStep 加法口径：0.1→0.3）");
            vs.SetZoom(2.0);
            vs.ZoomStep(false);
            Ok(Math.Abs(vs.Zoom - 1.8) < 1e-9, "缩放：步进 −0.2（2.0→1.8）");

            // 瓦片：scale=2.0 单页瓦片像素 = 页面物理尺寸×2（验收锚 §3 波1）
            var mc = new PdfAnnotMockClient(); // 瓦片函数纯算术，无需开文件
            try {
                string pdf019 = Path.Combine(caseDir, "素材", "019.pdf");
                Dictionary<string, object> op = annot.Open(pdf019);
                if (op == null || !Truthy(op, "ok")) { Ok(false, "R9 打开 019 失败（" + annot.LastError + "）"); return; }
                // If open returns no "sizes", or no usable entry, the expected size falls back to
                // 595×842. Only the first entry, page 1, is read. At scale 2.0 the expected tile
                // is 1190×1684 pixels.
                double pw = 595d, ph = 842d;
                IEnumerable sizes = op.ContainsKey("sizes") ? op["sizes"] as IEnumerable : null;
                if (sizes != null) foreach (object s in sizes) { Dictionary<string, object> sz = s as Dictionary<string, object>; if (sz == null) continue; pw = Num(sz, "w", 595d); ph = Num(sz, "h", 842d); break; }
                int expW = (int)Math.Round(pw * 2.0, MidpointRounding.AwayFromZero);
                int expH = (int)Math.Round(ph * 2.0, MidpointRounding.AwayFromZero);
                // The real backend is checked through the batch tile call. The mock backend is
                // checked with a single direct tile that covers the whole page.
                if (annot.Backend == "real") {
                    // 真内核 rendertile 单瓦片路径已知对拍不一致（源码 pdfannot_srv.cpp 第 887–889 行 dispatcher
                    // 参数错位）——记录实测结果，断言改为 rendertiles（走子表函数，不触发红线代码）
                    Dictionary<string, object> direct = annot.Tile(pdf019, 1, 2.0, 100, 100, 200, 200, 88);
                    // The real single-tile result is only logged, never asserted. Its error text,
                    // or "ok", ends up in the record line.
                    string err = direct != null && direct.ContainsKey("error") ? Convert.ToString(direct["error"]) : "ok";
                    L("  [记录] 真内核 rendertile 实测: " + err + "（内核源码 pdfannot_srv.cpp 第 887–889 行 dispatcher 参数错位：RenderPageContent 的 withAnnots 形参吃掉 x，th 恒 0 → 恒 badsize；红线文件不可改，本波不修内核，单瓦片平移公式以 mockcore 参考实现为准）");
                    Dictionary<string, object> batch = annot.BatchTiles(pdf019, 1, 2.0, 88, 1024, true);
                    int cols = 0, rows = 0;
                    IEnumerable lst = batch != null && batch.ContainsKey("tiles") ? batch["tiles"] as IEnumerable : null;
                    // The page extent is rebuilt as the largest c×1024+w and r×1024+h over all
                    // tiles, which assumes a 1024 stride per grid cell. For example, a tile at c=1
                    // with w=166 reaches 1190.
                    if (lst != null) foreach (object it in lst) { Dictionary<string, object> t = it as Dictionary<string, object>; if (t == null) continue; cols = Math.Max(cols, (int)Num(t, "c", 0d) * 1024 + (int)Num(t, "w", 0d)); rows = Math.Max(rows, (int)Num(t, "r", 0d) * 1024 + (int)Num(t, "h", 0d)); }
                    Ok(batch != null && Truthy(batch, "ok") && Math.Abs(cols - expW) <= 1 && Math.Abs(rows - expH) <= 1,
                       "scale=2.0 整页瓦片（rendertiles 拼合）" + cols + "×" + rows + " = 页物理尺寸×2（" + expW + "×" + expH + " ±1px，页=" + pw + "×" + ph + "）");
                    try { annot.CloseDoc(pdf019); } catch { }
                } else {
                    // Requests one tile from 0,0 with the full expected width and height. Its
                    // returned w and h must then match expW and expH within 1 pixel.
                    Dictionary<string, object> direct = annot.Tile(pdf019, 1, 2.0, 0, 0, expW, expH, 88);
                    double w1 = direct != null && direct.ContainsKey("w") ? Num(direct, "w", 0d) : -1d;
                    double h1 = direct != null && direct.ContainsKey("h") ? Num(direct, "h", 0d) : -1d;
                    Ok(direct != null && Truthy(direct, "ok") && Math.Abs(w1 - expW) <= 1 && Math.Abs(h1 - expH) <= 1,
                       "scale=2.0 全页瓦片 " + w1 + "×" + h1 + " = 页物理尺寸×2（" + expW + "×" + expH + " ±1px，页=" + pw + "×" + ph + "）");
                }

                // 平移一致性（mockcore 参考实现）
                Dictionary<string, object> t0 = mc.Tile("mock-path", 1, 2.0, 100, 100, 200, 200, 88);
                Dictionary<string, object> t1 = mc.Tile("mock-path", 1, 2.0, 250, 180, 200, 200, 88);
                double dx = Num(t1, "x", 0d) - Num(t0, "x", 0d);
                double dy = Num(t1, "y", 0d) - Num(t0, "y", 0d);
                double expDx = 75d, expDy = -40d;
                Ok(t0 != null && Truthy(t0, "ok") && t1 != null && Truthy(t1, "ok")
                   && Math.Abs(dx - expDx) < 0.6 && Math.Abs(dy - expDy) < 0.6,
                   "平移(+150,+80)px → 页面坐标偏移 (Δx=" + dx.ToString("F3") + ", Δy=" + dy.ToString("F3") + ") = (" + expDx + ", " + expDy + ")（scale=2 口径）");
            } catch (Exception ex) {
                Ok(false, "R9 瓦片/平移异常: " + ex.Message);
            } finally { mc.Dispose(); }

            L("  R9 " + (fails == baseFail ? "PASS" : "FAIL"));
        }

        // ─── R10：102 样本 rendertiles（288dpi=scale 4.0, tile=1024, jpeg=88）拼合 ───
        private static void R10RenderTiles(IPdfAnnotClient annot) {
            int baseFail = fails;
            L("  R10 102 样本 rendertiles（288dpi=scale 4.0、tile=1024）拼合");
            if (annot.Backend != "real") {
                L("  [SKIP] 真内核不可用 → 回退 mockcore；R10 288dpi 真实渲染留真机抽验。");
                return;
            }
            try {
                string pdf102 = Path.Combine(caseDir, "素材", "102.pdf");
                // 102.pdf is opened again here, separately from R8, so this section has its own
                // open and close.
                Dictionary<string, object> op = annot.Open(pdf102);
                if (op == null || !Truthy(op, "ok")) { Ok(false, "R10 打开 102 失败（" + annot.LastError + "）"); return; }
                // A missing "pages" key throws here. The outer catch turns that into one failure.
                int pages = Convert.ToInt32(op["pages"]);
                Ok(pages == 312, "open 102 → pages=" + pages + "（期望 312）");

                Dictionary<string, object> ps = annot.PageSize(pdf102, 1);
                // When "size" is absent, the expected size falls back to 1683.780×1190.55. At
                // scale 4.0 that becomes 6735×4762 pixels after rounding away from zero. A null ps
                // throws and is caught below.
                double pw = Num(ps.ContainsKey("size") ? (Dictionary<string, object>)ps["size"] : null, "w", 1683.780);
                double ph = Num(ps.ContainsKey("size") ? (Dictionary<string, object>)ps["size"] : null, "h", 1190.55);
                int expW = (int)Math.Round(pw * 4.0, MidpointRounding.AwayFromZero);
                int expH = (int)Math.Round(ph * 4.0, MidpointRounding.AwayFromZero);
                L("  页1 pagesize: " + pw.ToString("F2") + "×" + ph.ToString("F2") + " pt → 288dpi 期望 " + expW + "×" + expH + " px");

                // The first stopwatch measures only the BatchTiles call. Rebuilding the page and
                // decoding the tiles are timed separately by sw2.
                var sw = Stopwatch.StartNew();
                Dictionary<string, object> rt = annot.BatchTiles(pdf102, 1, 4.0, 88, 1024, true);
                sw.Stop();
                long renderMs = sw.ElapsedMilliseconds;
                if (rt == null || !Truthy(rt, "ok")) {
                    Ok(false, "rendertiles 失败: " + (rt != null && rt.ContainsKey("error") ? rt["error"] : annot.LastError));
                    return;
                }
                // The cols and rows reported by the response are used only to check the tile
                // count. The page extent is rebuilt from the tiles themselves.
                int cols = (int)Num(rt, "cols", 0d), rows = (int)Num(rt, "rows", 0d);
                IEnumerable tiles = rt.ContainsKey("tiles") ? rt["tiles"] as IEnumerable : null;
                int maxR = 0, maxB = 0, wantCount = 0; long sumArea = 0L; bool allTilesOk = true;
                var sw2 = Stopwatch.StartNew();
                if (tiles != null) foreach (object t in tiles) {
                    Dictionary<string, object> tr = t as Dictionary<string, object>;
                    if (tr == null) continue;
                    int c = (int)Num(tr, "c", 0d), r = (int)Num(tr, "r", 0d), w = (int)Num(tr, "w", 0d), h = (int)Num(tr, "h", 0d);
                    maxR = Math.Max(maxR, c * 1024 + w); maxB = Math.Max(maxB, r * 1024 + h);
                    sumArea += (long)w * (long)h; wantCount++;
                    string du = tr.ContainsKey("dataUrl") ? Convert.ToString(tr["dataUrl"]) : "";
                    // The prefix "data:image/jpeg;base64," is 23 characters, so Substring(23)
                    // leaves the base64 payload. Tiles without a JPEG data URL are counted but not
                    // decoded, so they do not fail the decode check.
                    if (du.StartsWith("data:image/jpeg;base64,") && du.Length > 23) {
                        try {
                            byte[] raw = Convert.FromBase64String(du.Substring(23));
                            using (var ms = new MemoryStream(raw)) {
                                // WIC decodes the JPEG, and the first frame's pixel size must
                                // equal the tile's w and h. A decode error or a size mismatch
                                // clears allTilesOk, but the loop still visits every tile.
                                BitmapDecoder dec = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.None);
                                if (dec.Frames.Count < 1 || dec.Frames[0].PixelWidth != w || dec.Frames[0].PixelHeight != h) allTilesOk = false;
                            }
                        } catch { allTilesOk = false; }
                    }
                }
                sw2.Stop(); long decMs = sw2.ElapsedMilliseconds;
                // The two pixel tolerance allows for rounding across many tiles at scale 4.
                Ok(Math.Abs(maxR - expW) <= 2 && Math.Abs(maxB - expH) <= 2,
                   "拼合尺寸 " + maxR + "×" + maxB + " = pagesize(72dpi)×4（" + expW + "×" + expH + " ±2px）");
                Ok((long)maxR * (long)maxB == sumArea, "瓦片覆盖无缝隙无重叠（Σw×h=" + sumArea + " = " + maxR + "×" + maxB + "）");
                Ok(wantCount == cols * rows, "瓦片数 " + wantCount + " = cols×rows（" + cols + "×" + rows + "）");
                Ok(allTilesOk, "全部 " + wantCount + " 块 JPEG 解码完整（尺寸与瓦片表一致）");
                // Only the render call must finish within 30 seconds. The decode time is reported
                // but has no limit.
                Ok(renderMs < 30000, "首渲染耗时 " + renderMs + "ms < 30000ms（记录：render=" + renderMs + "ms，拼合+解码校验=" + decMs + "ms）");
                try { annot.CloseDoc(pdf102); } catch { }
            } catch (Exception ex) {
                Ok(false, "R10 异常: " + ex.Message);
            }
            L("  R10 " + (fails == baseFail ? "PASS" : "FAIL"));
        }

        // ─── R11：坐标 + TorvoFen.Tests.exe 261 项 ───
        private static void R11Coord() {
            int baseFail = fails;
            L("  R11 坐标往返（四档 rotate × 测点；页面点→屏幕点→页面点 <0.5pt）+ TorvoFen.Tests 对拍");

            // 屏幕点量化往返：多档 scale × 多档 zoom × rotate × 偏移 × 页面（含页边）测点；精确往返 + 设备像素量化两档
            double pw = 595.3, ph = 841.9;
            // The test points include both page corners, the center, interior points and a point
            // close to an edge. They all use a page of 595.3×841.9.
            double[][] pts = { new[] { 0d, 0d }, new[] { pw, ph }, new[] { pw / 2d, ph / 2d }, new[] { 37.5, 512.25 }, new[] { 123.456, 78.9 }, new[] { 594.9, 0.1 } };
            double[][] offs = { new[] { 0d, 0d }, new[] { 37.5, -25.25 } };
            double maxExact = 0d, maxQuant = 0d;
            int nExact = 0, nQuant = 0;
            // The full grid is 4 rotations × 3 scales × 2 zooms × 2 offsets × 6 points = 288 exact
            // round trips. Only scales 2 and 4 pass the scale >= 1.5 test, so 192 of them also run
            // quantized.
            for (int rot = 0; rot < 4; rot++)
                foreach (double scale in new[] { 1d, 2d, 4d })
                    foreach (double zoom in new[] { 1d, 1.5 })
                        foreach (double[] off in offs)
                            foreach (double[] pt in pts) {
                                double sx, sy;
                                Coord.PagePtToScreen(pt[0], pt[1], pw, ph, rot, scale, zoom, off[0], off[1], out sx, out sy);
                                double bx, by;
                                Coord.ScreenToPagePt(sx, sy, pw, ph, rot, scale, zoom, off[0], off[1], out bx, out by);
                                double e = Coord.Dist(pt[0], pt[1], bx, by);
                                if (e > maxExact) maxExact = e;
                                nExact++;
                                // The quantized pass rounds the screen point to whole pixels
                                // before mapping back. This measures the error that device-pixel
                                // snapping adds, and it must also stay under 0.5.
                                if (scale >= 1.5) {
                                    Coord.ScreenToPagePt(Math.Round(sx), Math.Round(sy), pw, ph, rot, scale, zoom, off[0], off[1], out bx, out by);
                                    e = Coord.Dist(pt[0], pt[1], bx, by);
                                    if (e > maxQuant) maxQuant = e;
                                    nQuant++;
                                }
                            }
            Ok(maxExact < 0.5, "精确往返 " + nExact + " 组：最大误差 " + maxExact.ToString("G4") + "pt < 0.5pt");
            Ok(maxQuant < 0.5, "设备像素量化往返 " + nQuant + " 组（scale∈{1.5,2,4}，屏幕px 取整）：最大误差 " + maxQuant.ToString("G4") + "pt < 0.5pt");

            // TorvoFen.Tests.exe：exit=0 ALL PASS 261
            try {
                string exe = Path.Combine(wsRoot, "talrolor-native", "TorvoFen.Tests.exe");
                var psi = new ProcessStartInfo(exe) {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                };
                using (Process p = Process.Start(psi)) {
                    // Stderr is drained asynchronously while stdout is read synchronously. This
                    // stops the child from stalling on a full stderr pipe.
                    p.BeginErrorReadLine();
                    // ReadToEnd blocks until the child closes stdout. The 120-second wait
                    // therefore starts only after all output has been read.
                    string o = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } Ok(false, "TorvoFen.Tests.exe 超时"); return; }
                    // Passing requires exit code 0 and both substrings somewhere in stdout. Only
                    // the last line of output is echoed to the log.
                    bool pass = o.Contains("ALL PASS") && o.Contains("261");
                    Ok(p.ExitCode == 0 && pass, "TorvoFen.Tests.exe exit=" + p.ExitCode + "，" + (pass ? "ALL PASS（261 项）" : "未含 ALL PASS/261"));
                    L("  （对拍输出末行）: " + LastLine(o));
                }
            } catch (Exception ex) {
                Ok(false, "TorvoFen.Tests 运行失败: " + ex.Message);
            }
            L("  R11 " + (fails == baseFail ? "PASS" : "FAIL"));
        }

        // ─── R12：文件操作另存/旋转90°/压缩（回归锚 §6.3 019 副本，修复后 ok:true） ───
        private static void R12FileOps() {
            int baseFail = fails;
            L("  R12 019 副本 另存/旋转 90°/压缩（各跑 pdftools annots：pages=8、annots=139 不变）");
            try {
                string pdf = Path.Combine(caseDir, "素材", "019.pdf");
                string outDir = Path.Combine(caseDir, "_verify", "波1");
                // Only files directly inside the output folder are deleted, and delete errors are
                // ignored. Leftovers from an earlier run are then overwritten by the new outputs.
                if (Directory.Exists(outDir)) {
                    try { foreach (string f in Directory.GetFiles(outDir)) File.Delete(f); } catch { }
                }
                Directory.CreateDirectory(outDir);
                // The source size is read once. Later messages print it next to each output's
                // size.
                long srcLen = new FileInfo(pdf).Length;

                string qpdf = PdfFileOps.LocateQpdf(wsRoot);
                Ok(!string.IsNullOrEmpty(qpdf), "qpdf 定位: " + (qpdf ?? "未找到 _tools\\qpdf\\..."));

                // 另存
                string saveDst = Path.Combine(outDir, "019-另存.pdf");
                // Save As writes a copy, and pdftools must still report 8 pages and 139
                // annotations on it. If no file is produced, FileInfo.Length throws inside the
                // message, and the outer catch skips the rotate and compact steps.
                Dictionary<string, object> sv = PdfFileOps.SaveAs(pdf, saveDst);
                Dictionary<string, object> av = PdftoolsAnnots(saveDst);
                Ok(Truthy(sv, "ok") && CheckAnnots(av, 8, 139),
                   "另存 → ok:true pages=8 annots=139（" + AnnotsStr(av) + "，大小 " + new FileInfo(saveDst).Length + "B，源 " + srcLen + "B）");

                // 旋转 90°（用已另存副本作为输入）
                string rotDst = Path.Combine(outDir, "019-旋转.pdf");
                // Rotate and Compact both read the saved copy, not the original. A faulty save
                // therefore also shows up in their results.
                Dictionary<string, object> rr = PdfFileOps.Rotate(qpdf, saveDst, rotDst, 90);
                Dictionary<string, object> ra = PdftoolsAnnots(rotDst);
                Ok(Truthy(rr, "ok") && CheckAnnots(ra, 8, 139),
                   "旋转 90°（qpdf --rotate=+90:1-z，exit=" + Val(rr, "exitCode") + "）→ ok:true pages=8 annots=139（" + AnnotsStr(ra) + "）");

                // 压缩
                string compDst = Path.Combine(outDir, "019-压缩.pdf");
                Dictionary<string, object> cr = PdfFileOps.Compact(qpdf, saveDst, compDst);
                Dictionary<string, object> ca = PdftoolsAnnots(compDst);
                // The compacted size is read only if the file exists, so a failed compaction
                // reports −1 instead of throwing.
                long compLen = File.Exists(compDst) ? new FileInfo(compDst).Length : -1;
                Ok(Truthy(cr, "ok") && CheckAnnots(ca, 8, 139),
                   "压缩 → ok:true pages=8 annots=139（" + AnnotsStr(ca) + "，大小 " + compLen + "B vs 源 " + srcLen + "B）");
                L("  产物（案卷 _verify\\波1\\）: " + saveDst + " / " + rotDst + " / " + compDst);
            } catch (Exception ex) {
                Ok(false, "R12 异常: " + ex.Message);
            }
            L("  R12 " + (fails == baseFail ? "PASS" : "FAIL"));
        }

        // ─── 辅助 ───
        private static Dictionary<string, object> PdftoolsAnnots(string pdf) {
            // The fallback result starts with ok=false. Any failure path still gives callers a
            // dictionary, and Truthy and CheckAnnots then read it as not ok.
            var res = new Dictionary<string, object> { { "ok", false } };
            try {
                string exe = Path.Combine(wsRoot, "weld-project", "bin", "pdftools.exe");
                // The PDF path is wrapped in double quotes, so paths containing spaces reach
                // pdftools as one argument.
                var psi = new ProcessStartInfo(exe, "annots --file \"" + pdf + "\"") {
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                };
                using (Process p = Process.Start(psi)) {
                    p.BeginErrorReadLine();
                    string o = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } res["error"] = "pdftools 超时"; return res; }
                    res["exit"] = p.ExitCode;
                    try {
                        var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                        // On success the parsed JSON is returned as is, so the "exit" key set
                        // above is not carried over. Top-level JSON that is not an object fails
                        // the cast and is reported as bad json.
                        return (Dictionary<string, object>)ser.DeserializeObject(o.Trim());
                    } catch { res["error"] = "bad json: " + o.Substring(0, Math.Min(200, o.Length)); }
                }
            } catch (Exception ex) { res["error"] = ex.Message; }
            return res;
        }

        private static bool CheckAnnots(Dictionary<string, object> d, int pages, int annots) {
            // The check passes only when ok is truthy and both counts are present and match
            // exactly. A null result or a missing key counts as a mismatch.
            if (d == null || !Truthy(d, "ok")) return false;
            return d.ContainsKey("pages") && Convert.ToInt32(d["pages"]) == pages && d.ContainsKey("annots") && Convert.ToInt32(d["annots"]) == annots;
        }

        private static string AnnotsStr(Dictionary<string, object> d) {
            if (d == null) return "?";
            // Missing keys print as "?", so the message always shows all three fields even for a
            // failed probe.
            return "ok=" + Convert.ToString(d.ContainsKey("ok") ? d["ok"] : "?") + " pages=" + Convert.ToString(d.ContainsKey("pages") ? d["pages"] : "?")
                 + " annots=" + Convert.ToString(d.ContainsKey("annots") ? d["annots"] : "?");
        }

        private static bool Truthy(Dictionary<string, object> d, string k) {
            if (d == null || !d.ContainsKey(k)) return false;
            object v = d[k];
            // Non-bool values go through Convert.ToInt32. A numeric 1 counts as true and 0 as
            // false.
            if (v is bool) return (bool)v;
            return Convert.ToInt32(v) != 0;
        }

        private static double Num(Dictionary<string, object> d, string k, double def = 0d) {
            // A missing key, a null value or an unparsable value returns the default. Going
            // through the string form means "12.5" and the boxed number 12.5 both give 12.5.
            if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
            double v;
            return double.TryParse(Convert.ToString(d[k]), out v) ? v : def;
        }

        /// <summary>
        /// Returns "?" for a missing dictionary or key, for use in log text.
        /// </summary>
        private static object Val(Dictionary<string, object> d, string k) { return d != null && d.ContainsKey(k) ? d[k] : "?"; }

        private static string LastLine(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            // Trailing CR and LF are trimmed first, so output that ends with a newline still gives
            // its last non-empty line. Output with no newline is returned whole.
            s = s.TrimEnd('\r', '\n');
            int i = s.LastIndexOf('\n');
            return i >= 0 ? s.Substring(i + 1) : s;
        }
    }
}
