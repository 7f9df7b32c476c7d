/*
 * Runs one offline check of the lazy document-open path on a MainWindow. It reads the expected
 * annotations from the file's marker tail, opens the document and can flip to a far page to test
 * on-demand loading. It then pumps the dispatcher while waiting in turn for the first tile, the
 * page-1 annotations, stage 2 and the AnnosLoaded event. The final session is checked against the
 * marker counts and page bounds, and with ab it is compared against a second open with the lazy
 * path off. Results build up in shared static counters and a log buffer, which Finish writes to
 * disk before shutting the application down with the exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using TelsaTro.AppCore;
using TelsaTro.AppUi;
using TelsaTro.TalrolorClients;

namespace TelsaTro
{
    /// <summary>
    /// 懒装载打开路径离线探针（headless MainWindow 实例）。
    /// 环境变量：
    ///   TALROLOR_LAZYOPEN_OUT   结果目录
    ///   TALROLOR_LAZYOPEN_NOFLIP=1   跳过翻页优先验证（首屏单文档口径，用于 On/Off 计时对照）
    /// 参数 ab=true 时追加"老路径"同进程对比：LazyOpen.On=false 再开同一文件，终态焊口数必须与 marker 一致。
    /// 校验（零失败；`SUMMARY fail=0`）：marker 文件全量焊口零漏项、参数回填≥90%；首页标注在首瓦片后≤2s 可见；
    /// 第 1 页焊口全部可见；收尾完成（AnnosLoaded）；全部焊口气泡落在各自页显示区域内。
    /// </summary>
    internal static class LazyOpenProbe
    {
        /// <summary>
        /// Starts as a no-op, so logging before Run does nothing; Run replaces it with a writer to
        /// the log buffer and the console.
        /// </summary>
        private static Action<string> L = delegate (string s) { };
        private static StringBuilder log;
        private static string outDir;
        /// <summary>
        /// pass and fail count the Ok outcomes; code becomes 1 on any failed check or caught
        /// exception and becomes the process exit code.
        /// </summary>
        private static int pass, fail, code;

        public static void Run(MainWindow w, string pdfPath, bool ab)
        {
            // Keeps WPF from exiting on its own when no window is shown; Finish ends the process
            // explicitly with Shutdown(code).
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            outDir = Environment.GetEnvironmentVariable("TALROLOR_LAZYOPEN_OUT");
            if (string.IsNullOrEmpty(outDir)) outDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lazyopen-out");
            try { Directory.CreateDirectory(outDir); } catch { }
            log = new StringBuilder();
            L = delegate (string s) { log.AppendLine(s); try { Console.WriteLine("LAZYOPEN " + s); } catch { } };
            // Reset here so a second Run in the same process starts counting from zero.
            pass = 0; fail = 0; code = 0;
            L("=== LAZYOPEN-20261124 探针 · lazyOn=" + PerfTiming.LazyOpen.On + " annofast=" + PerfTiming.AnnoFast.On + " out=" + outDir + " ===");
            try
            {
                // 确保 headless + 设置隔离，绝不写用户真实设置目录。
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                // Only sets a default settings directory when the caller has not given one, so an
                // external value wins.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR")))
                    Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".lazyopen-settings"));
                // 加载器日志写进探针产物日志
                AnnoLoader.Log = delegate (string s) { L("LOADER " + s); };
                // Turns annotation-frame timing on and clears it before the open, so its figures
                // cover only this document.
                PerfTiming.AnnoFrame.Enabled = true;
                PerfTiming.AnnoFrame.Reset();
                string path = Path.GetFullPath(pdfPath);
                // Size is only logged; an unreadable file leaves it at 0 instead of aborting.
                long size = 0; try { size = new FileInfo(path).Length; } catch { }
                // The marker may be null; CountList and the loop below then treat the file as
                // having zero expected annotations.
                var marker = MarkerTail.Read(path);
                int expAnnos = CountList(marker, "annotations");
                Dictionary<int, int> onPage = new Dictionary<int, int>();
                // Builds onPage, a map from page number to marker annotation count; entries on
                // pages 1, 1 and 3 give {1:2, 3:1}.
                if (marker != null && marker.ContainsKey("annotations") && marker["annotations"] is IEnumerable)
                    foreach (object rawAnno in ((IEnumerable)marker["annotations"]))
                    {
                        Dictionary<string, object> pa = rawAnno as Dictionary<string, object>;
                        if (pa == null) continue; // 非法条目跳过
                        // A missing or unparsable page becomes 0, and pages below 1 get no bucket,
                        // so such entries count in expAnnos but on no page.
                        int pn = (int)Num(pa, "page", 0);
                        if (pn >= 1) onPage[pn] = onPage.ContainsKey(pn) ? onPage[pn] + 1 : 1;
                    }
                int page1Expected = onPage.ContainsKey(1) ? onPage[1] : 0;
                L("FILE=" + path + " size=" + size + " marker=" + (marker != null) + " expAnnos=" + expAnnos
                  + " expPages=" + onPage.Count + " expPage1=" + page1Expected);

                // ---- 阶段1：懒装载首屏 ----
                long tOpen = PerfTiming.NowMs;
                // Every TIMING value below is measured from tOpen, which is taken just before this
                // call.
                w.OpenDocument(path);
                PdfTabView view = w.ActiveView;
                if (view == null) { L("PROBE FAIL：无活动视口"); Finish(); return; }
                bool finalDone = false; long finalAt = 0;
                // The handler only sets a flag and a timestamp; the final wait loop polls them.
                view.AnnosLoaded += delegate (PdfTabView x) { finalDone = true; finalAt = PerfTiming.NowMs; };

                bool noFlip = Environment.GetEnvironmentVariable("TALROLOR_LAZYOPEN_NOFLIP") == "1";
                int farPage = -1;
                if (!noFlip)
                {
                    // Picks the highest marker page above 200, or failing that the highest page
                    // overall; {1,5,250,300} gives 300, {1,5} gives 5, and {1} gives 1, which then
                    // skips the flip.
                    foreach (KeyValuePair<int, int> kv in onPage) if (kv.Key > 200 && kv.Key > farPage) farPage = kv.Key;
                    if (farPage <= 0) foreach (KeyValuePair<int, int> kv in onPage) if (kv.Key > farPage) farPage = kv.Key;
                }
                long t1 = 0, t2 = 0;
                bool farVisible = false;
                // The flip runs only when the far page is beyond 1 and the marker annotations span
                // at least two pages.
                if (farPage > 1 && onPage.Count > 1)
                {
                    t1 = PerfTiming.NowMs;
                    view.GotoPage(farPage, false);
                    L("FLIP to page=" + farPage + " at +" + (t1 - tOpen) + "ms（阶段2 中按需提前验证；该页标注 " + onPage[farPage] + " 个）");
                    Stopwatch sw2 = Stopwatch.StartNew();
                    while (sw2.ElapsedMilliseconds < 20000 && CountPage(view.Session, farPage) < onPage[farPage]) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(20));
                    t2 = PerfTiming.NowMs;
                    farVisible = CountPage(view.Session, farPage) >= onPage[farPage];
                    L("TIMING farPageVisible=" + (farVisible ? (t2 - t1).ToString() : "TIMEOUT") + "ms got=" + CountPage(view.Session, farPage) + "/" + onPage[farPage] + " priorityHits=" + PerfTiming.LazyOpen.PriorityHits);
                    // Returns to page 1 so the page-1 checks below measure the normal first
                    // screen.
                    view.GotoPage(1, false);
                }
                else if (!noFlip) L("FLIP: 单页标注文件或无远页 → 按需提前验证豁免");
                else L("FLIP: TALROLOR_LAZYOPEN_NOFLIP=1 → 跳过翻页优先验证（干净首屏计时口径）");

                int firstTileMs = -1;
                Stopwatch swT = Stopwatch.StartNew();
                while (swT.ElapsedMilliseconds < 30000 && PerfTiming.FirstTileMs == 0) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(20));
                if (PerfTiming.FirstTileMs > 0) firstTileMs = (int)(PerfTiming.FirstTileMs - tOpen);
                L("TIMING firstTile=" + firstTileMs + "ms（open-begin→首瓦片） now=" + (PerfTiming.NowMs - tOpen));
                long stage1Page1At = 0;
                Stopwatch swP = Stopwatch.StartNew();
                while (swP.ElapsedMilliseconds < 20000)
                {
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(20));
                    // When the marker has no page-1 annotations, page 1 counts as ready as soon as
                    // the first tile has appeared.
                    if (page1Expected == 0) { if (PerfTiming.FirstTileMs > 0) { stage1Page1At = PerfTiming.NowMs; break; } }
                    else if (CountPage(view.Session, 1) >= page1Expected) { stage1Page1At = PerfTiming.NowMs; break; }
                }
                L("TIMING stage1Page1Visible=" + (stage1Page1At > 0 ? (stage1Page1At - tOpen).ToString() : "TIMEOUT") + "ms page1=" + CountPage(view.Session, 1) + "/" + page1Expected + "（首屏标注可见路径）");
                Stopwatch swW2 = Stopwatch.StartNew();
                while (swW2.ElapsedMilliseconds < 60000 && PerfTiming.LazyOpen.On && PerfTiming.LazyOpen.Stage2DoneMs == 0) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(20));
                L("TIMING stage2AllVisible=" + (PerfTiming.LazyOpen.Stage2DoneMs > 0 ? (PerfTiming.LazyOpen.Stage2DoneMs - tOpen).ToString() : "TIMEOUT") + "ms（全标注可见：其余页渐进解析完成）");
                Stopwatch swF = Stopwatch.StartNew();
                while (swF.ElapsedMilliseconds < 90000 && !finalDone) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(50));
                // The extra 1.5 s pump lets background finishing work settle before the session is
                // counted.
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                L("TIMING finalDone=" + (finalDone ? (finalAt - tOpen).ToString() : "TIMEOUT") + "ms lazyLoadComplete=" + view.LazyLoadComplete + " fallback=" + PerfTiming.LazyOpen.FallbackCount + "（后台收尾完成=SelfHeal/解封/参数兜底/起始编号 + 终态对账）");

                // ---- 校验 ----
                AnnotationSession Sess = view.Session;
                int welds = 0, paramss = 0;
                foreach (AppAnno a in Sess.Annos)
                {
                    if (a == null) continue;
                    welds++;
                    // A weld counts as having parameters when any one of the five text fields is
                    // non-empty.
                    if (!string.IsNullOrEmpty(a.LineNumber) || !string.IsNullOrEmpty(a.Spec) || !string.IsNullOrEmpty(a.Material) || !string.IsNullOrEmpty(a.Thickness) || !string.IsNullOrEmpty(a.Remark)) paramss++;
                }
                L("terminal: annos=" + welds + " params=" + paramss + " weldParams=" + Sess.WeldParams.Count + " lines=" + Sess.Lines.Count + " stickers=" + Sess.Stickers.Count);
                if (expAnnos > 0)
                {
                    Ok(welds == expAnnos, "终态焊口数=marker 全量（" + welds + "/" + expAnnos + "，懒装载+收尾对账 0 漏项）");
                    // Integer form of params/welds ≥ 0.9 with no division: 18 of 20 gives 180 ≥
                    // 180 and passes, while 17 gives 170 and fails.
                    Ok(paramss * 10 >= welds * 9, "参数回填覆盖≥90%（有参数 " + paramss + " / 装载 " + welds + "）");
                }
                else { Ok(welds == 0, "无 marker 标注文件装载 0（" + welds + "）"); Ok(true, ""); }
                // 每条非外部焊口的气泡中心须落在其所属页显示区域内。
                double dz = view.Doc.View.Zoom, Ss = Sess.Scale > 0 ? Sess.Scale : 1.0, D = view.Annos.DpiScale > 0 ? view.Annos.DpiScale : 1.0;
                int gTotal = 0; int gVisible = 0, gBadPages = 0;
                Dictionary<int, int> gExpected = new Dictionary<int, int>(), gSeen = new Dictionary<int, int>();
                foreach (AppAnno a in Sess.Annos)
                {
                    if (a == null || a.External) continue;
                    gTotal++;
                    // A page outside 1..PageCount counts as a bad page, and that bubble is not
                    // position-checked.
                    if (a.Page < 1 || a.Page > view.Doc.PageCount) { gBadPages++; continue; }
                    if (!gExpected.ContainsKey(a.Page)) gExpected[a.Page] = 0;
                    gExpected[a.Page]++;
                    DocPage pg = view.Doc.Pages[a.Page - 1];
                    // Page display size is the page size times zoom, divided by the DPI scale.
                    double shX = pg.W * dz / D, shY = pg.H * dz / D;
                    // Bubble values are in session scale, so they are divided by Ss and then
                    // scaled like the page; BubbleX 200, Ss 2, zoom 1.5, DPI 1.25 give 120. Size
                    // falls back to 32 when not positive.
                    double x = a.BubbleX / Ss * dz / D, y = a.BubbleY / Ss * dz / D, r = (a.Size > 0 ? a.Size : 32) / 2.0 / Ss * dz / D;
                    // Allows 1 unit of tolerance on each edge; the radius must exceed 0.5 for the
                    // bubble to count as visible.
                    if (x >= -1 && y >= -1 && x <= shX + 1 && y <= shY + 1 && r > 0.5) { gVisible++; if (!gSeen.ContainsKey(a.Page)) gSeen[a.Page] = 0; gSeen[a.Page]++; }
                }
                foreach (KeyValuePair<int, int> kv in gExpected)
                {
                    int got; if (!gSeen.TryGetValue(kv.Key, out got)) got = 0;
                    // Each page with fewer in-bounds bubbles than welds adds one bad page.
                    if (kv.Value > 0 && got < kv.Value) gBadPages++;
                }
                L("bounds: total=" + gTotal + " visible=" + gVisible + " badPages=" + gBadPages + " pageCount=" + view.Doc.PageCount);
                // The Ok(true, "") branches keep the number of checks the same whichever way a
                // condition goes.
                if (gTotal > 0) Ok(gVisible == gTotal && gBadPages == 0, "全部焊口落在各自页显示区域内（" + gVisible + "/" + gTotal + "，坏页 " + gBadPages + "）"); else Ok(true, "");
                if (page1Expected > 0)
                { // 第1页全可见：按标注画布尺寸判定
                    int vis1 = 0;
                    foreach (AppAnno a in Sess.Annos)
                    {
                        if (a == null || a.External || a.Page != 1) continue;
                        double x = a.BubbleX / Ss * dz / D, y = a.BubbleY / Ss * dz / D, r = (a.Size > 0 ? a.Size : 32) / 2.0 / Ss * dz / D;
                        // Uses the canvas's laid-out size, falling back to its declared Width and
                        // Height while the layout has not yet given a size above 1.
                        double w2 = view.Annos.ActualWidth > 1 ? view.Annos.ActualWidth : view.Annos.Width, h2 = view.Annos.ActualHeight > 1 ? view.Annos.ActualHeight : view.Annos.Height;
                        if (x >= -1 && y >= -1 && x <= w2 + 1 && y <= h2 + 1 && r > 0.5) vis1++;
                    }
                    Ok(vis1 == page1Expected, "第1页全部焊口可见（" + vis1 + "/" + page1Expected + "）");
                }
                // Passes only if the far page filled before its timeout and the loader reported at
                // least one priority hit.
                if (farPage > 1 && onPage.Count > 1) Ok(farVisible && PerfTiming.LazyOpen.PriorityHits >= 1, "翻页按需提前：远页标注在收尾前就绪（priorityHits=" + PerfTiming.LazyOpen.PriorityHits + "）");
                else Ok(true, "");
                Ok(finalDone, "");
                if (page1Expected > 0 && firstTileMs > 0 && stage1Page1At > 0)
                {
                    // Both values are absolute NowMs readings, so the gap runs from the first tile
                    // to page-1 visibility.
                    long gap = stage1Page1At - PerfTiming.FirstTileMs;
                    Ok(gap <= 2000, "首页标注在首瓦片后 ≤2s 可见（gap=" + gap + "ms，首屏路径零多余工作）");
                }

                // ---- AB 对比：旧路径基线=LazyOpen.On=false 同进程再开，终态必须零漏项 ----
                if (ab)
                {
                    L("--- AB：老路径（LazyOpen.On=false）同进程再开一次，终态等价比对 ---");
                    long tOpen2 = PerfTiming.NowMs;
                    // The second open runs in the same process with the lazy flag off, so it takes
                    // the non-lazy path.
                    PerfTiming.LazyOpen.On = false;
                    w.OpenDocument(path);
                    PdfTabView view2 = w.ActiveView;
                    bool done2 = false; long at2 = 0; int weldN = -1;
                    if (view2 == null) L("AB: 无活动视口");
                    else
                    {
                        // Counts the non-null welds at the moment AnnosLoaded fires.
                        view2.AnnosLoaded += delegate (PdfTabView x) { done2 = true; at2 = PerfTiming.NowMs; weldN = 0; foreach (AppAnno a in x.Session.Annos) { if (a != null) weldN++; } };
                        Stopwatch swAb = Stopwatch.StartNew();
                        // The limit is 90 s when annotations are expected and 12 s otherwise; the
                        // loop also stops once the session has any annotations after 3 s.
                        while (swAb.ElapsedMilliseconds < (expAnnos > 0 ? 90000 : 12000) && !done2)
                        {
                            GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                            if (view2.Session.Annos.Count > 0 && swAb.ElapsedMilliseconds > 3000) break;
                        }
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600));
                        // If the event never fired, the current session contents are counted
                        // instead.
                        if (weldN < 0) { weldN = 0; foreach (AppAnno a in view2.Session.Annos) if (a != null) weldN++; }
                        L("AB: legacy loadDone=" + done2 + " loadMs=" + (done2 ? (at2 - tOpen2).ToString() : "n/a") + " welds=" + weldN + "/" + expAnnos);
                        if (expAnnos > 0) Ok(weldN == expAnnos, "旧路径终态焊口数等价（" + weldN + "/" + expAnnos + "）");
                        else Ok(weldN == 0, "旧路径空标注装载 0（" + weldN + "）");
                    }
                    // Turns the lazy path back on after the comparison.
                    PerfTiming.LazyOpen.On = true;
                }

                L("SUMMARY pass=" + pass + " fail=" + fail + " code=" + code);
            }
            catch (Exception ex) { L("PROBE EXCEPTION：" + ex.Message); code = 1; }
            // Reached after a caught exception as well; the no-view path also ends through Finish.
            Finish();
        }

        private static void Ok(bool b, string s) { if (b) pass++; else { fail++; code = 1; } L((b ? "[PASS] " : "[FAIL] ") + s); }
        private static void Finish()
        {
            // Writes UTF-8 without a BOM and ignores write errors, so Shutdown still runs.
            try { File.WriteAllText(Path.Combine(outDir, "lazyopen-probe.log"), log.ToString(), new UTF8Encoding(false)); } catch { }
            Application.Current.Shutdown(code);
        }
        /// <summary>
        /// Counts non-null items and returns 0 for a null dictionary, a missing key or a value that
        /// is not enumerable.
        /// </summary>
        private static int CountList(Dictionary<string, object> d, string key) { if (d == null || !d.ContainsKey(key)) return 0; IEnumerable e = d[key] as IEnumerable; if (e == null) return 0; int n = 0; foreach (object o in e) if (o != null) n++; return n; }
        private static int CountPage(AnnotationSession s, int page) { int n = 0; foreach (AppAnno a in s.Annos) if (a != null && a.Page == page) n++; return n; }
        private static double Num(Dictionary<string, object> d, string k, double def = 0)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
            double v;
            // Goes through the string form, so numbers and numeric strings both parse; anything
            // unparsable returns def.
            return double.TryParse(Convert.ToString(d[k]), out v) ? v : def;
        }
    }
}
