/*
 * Drives a headless timing run of the annotation layer against a working copy of one PDF, then
 * shuts the application down with exit code 1 if a checked wait timed out or an exception escaped,
 * else 0. Run performs its stages in a fixed order: open, page flips, continuous mode and
 * scrolling, optional synthetic welds, stickers, an OFF/ON comparison, save and reopen, then
 * offscreen synthetic draws. Each wait snapshots AnnoFrame.Seq before an action and pumps the
 * dispatcher in 10 ms steps. It accepts only a later frame whose page, weld and sticker counters
 * meet that stage's condition.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorvoFen;
using TelsaTro.AppCore;
using TelsaTro.AppUi;
using static TelsaTro.AppCore.PerfTiming;

namespace TelsaTro
{
    /// <summary>ANNOFAST-20261124 真机探针。
    /// 测量 OPEN/首次/翻页/贴图/连续滚动时延（PerfTiming 视口帧）+ OnRender 直调 + RTB 纯绘制耗时 + 出图。
    /// TALROLOR_ANNOFAST=0/1 同进程 AB。</summary>
    internal static class AnnoFastProbe
    {
        /// <summary>
        /// Starts as a no-op so any logging before Run replaces it is dropped instead of touching a
        /// null log; Run swaps in a delegate that appends to log and echoes to the console with an
        /// ANNOFAST prefix.
        /// </summary>
        private static Action<string> L = s => { };
        /// <summary>
        /// Non-public OnRender of WeldLayer, looked up once by reflection so MeasureOnRenderDirect
        /// can call it with its own DrawingContext; if the lookup finds nothing the field is null
        /// and the Invoke there throws, which that method catches and logs.
        /// </summary>
        private static readonly MethodInfo OnRenderMi = typeof(WeldLayer).GetMethod(
            "OnRender", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Holds every log line of one run; it is written to annofast-probe.log at the end of Run,
        /// also when a stage threw.
        /// </summary>
        private static StringBuilder log;
        /// <summary>
        /// Target folder for the PNGs and the log, taken from TALROLOR_ANNOFAST_OUT or else
        /// annofast-out beside the executable.
        /// </summary>
        private static string outDir;

        /// <summary>
        /// Runs every probe stage in sequence on the window's active view, using pdfPath only as
        /// the source of the working copy, and always ends by shutting the application down with
        /// the collected result code.
        /// </summary>
        public static void Run(MainWindow w, string pdfPath)
        {
            // With explicit shutdown, closing or replacing windows during the probe does not end
            // the application; only the Shutdown call at the end does, so the exit code is the one
            // computed here.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            outDir = Environment.GetEnvironmentVariable("TALROLOR_ANNOFAST_OUT");
            if (string.IsNullOrEmpty(outDir))
                outDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "annofast-out");
            // A failed create is ignored here; the later PNG and log writes into the folder catch
            // their own exceptions.
            try { Directory.CreateDirectory(outDir); } catch { }
            log = new StringBuilder();
            // The console write is wrapped in try so a missing or broken console never interrupts
            // the run; the line is still kept in log.
            L = delegate(string s) { log.AppendLine(s); try { Console.WriteLine("ANNOFAST " + s); } catch { } };
            L("=== ANNOFAST-20261124 探针 · 视口帧探针 On=" + AnnoFrame.Enabled + " out=" + outDir + " ===");
            // extannot prints on when TALROLOR_EXTANNOT is unset.
            L("HOST: " + Environment.OSVersion.VersionString + " cores=" + Environment.ProcessorCount
              + " perf3=" + PerfTiming.On + " extannot=" + (Environment.GetEnvironmentVariable("TALROLOR_EXTANNOT") ?? "on"));
            // Result code: stays 0 unless a checked wait times out or an exception reaches the
            // outer catch, in which case it becomes 1 and is passed to Shutdown.
            int code = 0;
            try
            {
                // Both variables are set in this process before the document opens, so any code
                // that reads them later in the same process sees the headless flag and, unless the
                // caller already chose one, a settings folder beside the executable.
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR")))
                    Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR",
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".annofast-settings"));
                AnnoFrame.Enabled = true;       // 始终开启视口帧探针
                // Reset clears the frame counters before opening, so Seq and the decode totals
                // read later only count this run.
                AnnoFrame.Reset();
                string src = Path.GetFullPath(pdfPath);
                // The working copy lives in the output folder under the source name plus
                // -annofast-copy.pdf; the later save writes to this copy.
                string pdf = Path.Combine(outDir, Path.GetFileNameWithoutExtension(src) + "-annofast-copy.pdf");
                // An existing copy is reused when its length matches the source, so repeated runs
                // skip the copy; a differing length forces an overwrite.
                if (!File.Exists(pdf) || new FileInfo(pdf).Length != new FileInfo(src).Length)
                {
                    // If copying fails, the probe stops, so the later save never writes into the
                    // source itself.
                    try { File.Copy(src, pdf, true); } catch (Exception e0) { L("COPY-FAIL " + e0.Message); throw; }
                }
                L("SRC=" + src + " size=" + new FileInfo(src).Length);
                // copy compares the two path strings and is true whenever the working path differs
                // from the source path.
                L("WORK=" + pdf + " (copy=" + (pdf != src) + ")");

                // ===== ① 打开文档 =====
                long tOpen0 = PerfTiming.NowMs;
                // tOpen0 is taken right before this call, so every OPEN timing below includes the
                // open call itself.
                w.OpenDocument(pdf);
                PdfTabView v = w.ActiveView;
                // Without an active view nothing can be measured; the throw lands in the outer
                // catch, which sets code to 1.
                if (v == null) throw new Exception("无活动视口");
                // 装载完成回调时刻（标注真正落位的起点）
                bool loaded = false; long loadedAt = 0L; long loadedSeq = 0L; int loadedN = -1;
                // Subscribed after OpenDocument returns; the handler records when loading
                // finished, the frame sequence at that moment and the non-external weld count.
                v.AnnosLoaded += delegate(PdfTabView x)
                {
                    loaded = true; loadedAt = PerfTiming.NowMs; loadedSeq = AnnoFrame.Seq; loadedN = CountWelds(x.Session);
                    L("EVENT AnnosLoaded +" + (loadedAt - tOpen0) + "ms welds=" + loadedN);
                };
                // 打开就位判定：装载后第一个第 1 页且焊口数达到本页总数的视口帧 = 标注层首绘完成；
                // 5s 内未装载且文档无焊口则判为空文档。
                long landed = 0L; int page1Total = 0; int page1Drawn = 0; double landedFrameMs = 0;
                bool timedOut = false;
                var sw = Stopwatch.StartNew();
                // Waits up to 90 s for the first frame showing page 1 complete; without a load
                // event it keeps pumping, and only after 5 s with zero welds does it stop and
                // treat the document as empty.
                while (sw.ElapsedMilliseconds < 90000)
                {
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(10));
                    if (!loaded)
                    {
                        // If welds exist but the load event never fires, this branch never breaks
                        // and the loop runs to its 90 s limit, leaving landed at 0.
                        if (sw.ElapsedMilliseconds > 5000 && CountWelds(v.Session) == 0) { timedOut = true; break; }
                        continue;
                    }
                    // page1Total is re-read on each pass; when CountPage catches an exception it
                    // returns -1, and then any page-1 frame after load passes the weld-count test.
                    page1Total = CountPage(v.Session, 1);
                    // Landing needs a frame newer than the load-time sequence, drawn for page 1,
                    // with at least as many welds as page 1 holds. Example: with 139 welds on page
                    // 1, a frame reporting 120 is skipped and the loop waits for one reporting 139
                    // or more.
                    if (AnnoFrame.Seq > loadedSeq && AnnoFrame.LastPage == 1 && AnnoFrame.LastWelds >= page1Total)
                    {
                        landed = AnnoFrame.LastEndMs; page1Drawn = AnnoFrame.LastWelds; landedFrameMs = AnnoFrame.LastMs;
                        break;
                    }
                }
                // In the empty-document path no load frame exists to wait for, so a frame is
                // forced and its arrival time is used as the landing time instead.
                if (timedOut)
                {
                    // 空文档：强制一帧，测标注层空绘就位
                    long e0 = AnnoFrame.Seq, tE0 = PerfTiming.NowMs;
                    v.Annos.InvalidateAll();     // 显式强制一帧
                    var swE = Stopwatch.StartNew();
                    while (swE.ElapsedMilliseconds < 20000)
                    {
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(10));
                        // Any newer page-1 frame counts here, since there are no welds whose count
                        // could be checked.
                        if (AnnoFrame.Seq > e0 && AnnoFrame.LastPage == 1)
                        {
                            landed = AnnoFrame.LastEndMs; page1Drawn = AnnoFrame.LastWelds; landedFrameMs = AnnoFrame.LastMs;
                            break;
                        }
                    }
                    L("OPEN(empty-doc): 文件无本程序标注（装载 0）→ 标注层空绘就位 "
                      + (landed > 0 ? (landed - tE0).ToString() : "TIMEOUT") + "ms（层挂载+空帧开销）");
                }
                // Measured after the landing wait, so this total includes the waiting time, up to
                // 90 s of pumping on a timeout.
                long openMs = PerfTiming.NowMs - tOpen0;
                // FirstTileMs is used as a timestamp on the same clock as NowMs; a value of 0 or
                // less means no tile was recorded and prints n/a.
                int firstTile = PerfTiming.FirstTileMs;
                L("OPEN: pages=" + v.Doc.PageCount + " backend=" + v.Doc.Backend
                  + " firstTileMs=" + (firstTile > 0 ? (firstTile - tOpen0).ToString() : "n/a")
                  + " loadMs=" + (loadedAt > 0 ? (loadedAt - tOpen0).ToString() : "n/a")
                  + " welds=" + CountWelds(v.Session) + " page1Welds=" + page1Total
                  + " annoLayerVisibleMs=" + (landed > 0 ? (landed - tOpen0).ToString() : "TIMEOUT")
                  + " page1Drawn=" + page1Drawn + " annoFirstFrameMs=" + landedFrameMs.ToString("F1")
                  + " openTotalMs=" + openMs);
                // A missing landing frame, from either path, marks the whole run as failed.
                if (landed <= 0) code = 1;
                L("LOAD-EVENT(列表/面板刷新): handlerMs=" + AnnoFrame.LoadEventMs
                  + " handlerEndMs=" + (AnnoFrame.LoadEventAtMs > 0 ? (AnnoFrame.LoadEventAtMs - tOpen0).ToString() : "n/a")
                  + "（装载合并回调内同步；越大越推迟标注层首绘）");
                SaveAnnoPng(v, "01-open-page1");
                // Only logged when both timestamps exist; a negative value means the annotation
                // frame ended before the first tile.
                if (firstTile > 0 && landed > 0)
                    L("TIMING firstTile→anno=" + (landed - firstTile) + "ms（<0 表示标注层早于首瓦片；≈0 表示同一帧被标注层占满）");

                // ===== ② 翻页 1→N（自动选前若干带焊口页）=====
                var welded = new List<int>();
                // Collects up to six pages that hold at least one non-external weld, in ascending
                // order; a page whose count fails with -1 is skipped.
                for (int q = 1; q <= v.Doc.PageCount && welded.Count < 6; q++)
                    if (CountPage(v.Session, q) > 0) welded.Add(q);
                if (welded.Count == 0) L("FLIP: 无带焊口页，跳过");
                else foreach (int tp in welded)
                {
                    int wantP = CountPage(v.Session, tp);
                    // The frame sequence is captured before GotoPage so only frames produced after
                    // the flip can satisfy the check below.
                    long tFlip0 = PerfTiming.NowMs; long fSeq0 = AnnoFrame.Seq;
                    v.GotoPage(tp, false);
                    long landedF = 0L; int droP = 0; double flipMs = 0;
                    var swF = Stopwatch.StartNew();
                    while (swF.ElapsedMilliseconds < 30000)
                    {
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(10));
                        // A flip lands on the first newer frame for page tp with at least that
                        // page's weld count; 30 s without one logs TIMEOUT and sets code to 1.
                        if (AnnoFrame.Seq > fSeq0 && AnnoFrame.LastPage == tp && AnnoFrame.LastWelds >= wantP)
                        {
                            landedF = AnnoFrame.LastEndMs; droP = AnnoFrame.LastWelds; flipMs = AnnoFrame.LastMs;
                            break;
                        }
                    }
                    L("FLIP p" + tp + ": welds=" + wantP + " drawn=" + droP
                      + " flipToAnnoVisibleMs=" + (landedF > 0 ? (landedF - tFlip0).ToString() : "TIMEOUT")
                      + " frameMs=" + flipMs.ToString("F1"));
                    if (landedF <= 0) code = 1;
                    // Only the first flipped page is exported as an image; later flips are logged
                    // but not saved.
                    if (tp == welded[0]) SaveAnnoPng(v, "02-flip-p" + tp);
                }
                // Returns to page 1 and pumps 300 ms so the mode switch below starts from page 1
                // rather than from the last flipped page.
                if (welded.Count > 0) { v.GotoPage(1, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300)); }

                // ===== ③ 切连续模式 =====
                long tFlip1 = PerfTiming.NowMs; long c0 = AnnoFrame.Seq;
                v.SetMode(ViewMode.Continuous);
                long landedC = 0L; int droC = 0; int droCT = 0; double contMs = 0;
                var swC = Stopwatch.StartNew();
                while (swC.ElapsedMilliseconds < 30000)
                {
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(10));
                    // Continuous-mode frames are recognised by LastPage being 0; a timeout in this
                    // stage is logged but does not change code.
                    if (AnnoFrame.Seq > c0 && AnnoFrame.LastPage == 0)
                    {
                        landedC = AnnoFrame.LastEndMs; droC = AnnoFrame.LastWelds; droCT = AnnoFrame.LastTotalWelds; contMs = AnnoFrame.LastMs; break;
                    }
                }
                L("CONT-OPEN: weldsDrawn=" + droC + "/" + droCT + " annoFrameMs=" + contMs.ToString("F1")
                  + " modeSwitchToAnnoVisibleMs=" + (landedC > 0 ? (landedC - tFlip1).ToString() : "TIMEOUT"));
                SaveAnnoPng(v, "03-continuous-top");

                // 连续滚动到中页/末页
                foreach (int tsC in new[] { Math.Max(1, v.Doc.PageCount / 2), v.Doc.PageCount })
                {
                    long tS = PerfTiming.NowMs; long s0 = AnnoFrame.Seq;
                    v.GotoPage(tsC, false);                          // 连续模式直接 GotoPage(p,false)
                    long landedS = 0L; int dS = 0; int dST = 0; double ms = 0;
                    var swS = Stopwatch.StartNew();
                    while (swS.ElapsedMilliseconds < 30000)
                    {
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(10));
                        if (AnnoFrame.Seq > s0 && AnnoFrame.LastPage == 0) { landedS = AnnoFrame.LastEndMs; dS = AnnoFrame.LastWelds; dST = AnnoFrame.LastTotalWelds; ms = AnnoFrame.LastMs; break; }
                    }
                    L("CONT-SCROLL p" + tsC + ": weldsDrawn=" + dS + "/" + dST + " pageSwitchToAnnoVisibleMs="
                      + (landedS > 0 ? (landedS - tS).ToString() : "TIMEOUT") + " annoFrameMs=" + ms.ToString("F1"));
                    // Unlike the mode switch above, a scroll timeout sets code to 1.
                    if (landedS <= 0) code = 1;
                    // The tail PNG is written whenever the target equals the page count, which for
                    // a one-page document holds on both passes, so the file is written twice.
                    if (tsC == v.Doc.PageCount) SaveAnnoPng(v, "04-continuous-tail");
                }

                // 无焊口的大文档注入合成焊口（仅内存，不落盘）
                if (CountWelds(v.Session) == 0 && v.Doc.PageCount >= 100)
                {
                    // Twelve welds per page; 312 pages of usable size give 3744.
                    int synPer = 12;
                    int synTotal = InjectSyntheticWelds(v, synPer);
                    // Pumping happens before tM is taken, so these 300 ms are not part of the
                    // settle measurement.
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300));
                    long m0 = AnnoFrame.Seq; long tM = PerfTiming.NowMs;
                    // Switching to single and back to continuous, with 200 ms of pumping between,
                    // is how this stage forces a fresh continuous frame that includes the injected
                    // welds.
                    v.SetMode(ViewMode.Single); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(200));
                    v.SetMode(ViewMode.Continuous);                      // 刷新一帧
                    long landedM = 0L; int dM = 0; int dMT = 0; double msM = 0;
                    var swM = Stopwatch.StartNew();
                    while (swM.ElapsedMilliseconds < 60000)
                    {
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(10));
                        // Requiring LastTotalWelds to equal the injected total rejects continuous
                        // frames whose total differs from the number of welds just added.
                        if (AnnoFrame.Seq > m0 && AnnoFrame.LastPage == 0 && AnnoFrame.LastTotalWelds == synTotal)
                        { landedM = AnnoFrame.LastEndMs; dM = AnnoFrame.LastWelds; dMT = AnnoFrame.LastTotalWelds; msM = AnnoFrame.LastMs; break; }
                    }
                    L("CONT-SYNTH(" + synTotal + " welds/" + v.Doc.PageCount + "p): weldsDrawn=" + dM + "/" + dMT
                      + " settleToAnnoVisibleMs=" + (landedM > 0 ? (landedM - tM).ToString() : "TIMEOUT")
                      + " annoFrameMs=" + msM.ToString("F1"));
                    SaveAnnoPng(v, "05-continuous-synth");
                    // 连续模式跳到中页
                    long tR = PerfTiming.NowMs; long r0 = AnnoFrame.Seq;
                    // Same middle-page target as the scroll stage, for example page 156 of 312.
                    v.GotoPage(Math.Max(1, v.Doc.PageCount / 2), false);
                    long landedR = 0L; int dR = 0; int dRT = 0; double msR = 0;
                    var swR = Stopwatch.StartNew();
                    while (swR.ElapsedMilliseconds < 60000)
                    {
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(10));
                        if (AnnoFrame.Seq > r0 && AnnoFrame.LastPage == 0) { landedR = AnnoFrame.LastEndMs; dR = AnnoFrame.LastWelds; dRT = AnnoFrame.LastTotalWelds; msR = AnnoFrame.LastMs; break; }
                    }
                    L("CONT-SYNTH-FLIP: weldsDrawn=" + dR + "/" + dRT + " flipToAnnoVisibleMs=" + (landedR > 0 ? (landedR - tR).ToString() : "TIMEOUT")
                      + " annoFrameMs=" + msR.ToString("F1"));
                }

                // ===== ⑤ 回到单页模式并跳回第 1 页 =====
                v.SetMode(ViewMode.Single);
                // After the switch back to single mode, waits up to 20 s for the layer's
                // LocatePage to be cleared, which the log below reports as the end of spanning,
                // before jumping to page 1.
                var swS2 = Stopwatch.StartNew();
                while (swS2.ElapsedMilliseconds < 20000 && v.Annos.LocatePage != null) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(10));
                v.GotoPage(1, false);
                var swS1 = Stopwatch.StartNew();
                long s1 = AnnoFrame.Seq;
                // Waits for a newer page-1 frame but neither logs a timeout nor changes code if
                // none arrives.
                while (swS1.ElapsedMilliseconds < 20000)
                {
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(10));
                    if (AnnoFrame.Seq > s1 && AnnoFrame.LastPage == 1) break;
                }
                // spanning reports whether LocatePage is still set after that wait.
                L("BACK-SINGLE: spanning=" + (v.Annos.LocatePage != null) + " page=" + v.Doc.View.CurrentPage
                  + " annoPage=" + v.Annos.Page);

                // ===== ④ 贴图（4 张；仅内存注入后 InvalidateAll，统计解码次数与耗时）=====
                var stkData = MakeStickerPngs(4, out int stkBytes);
                // stkBytes sums the raw PNG sizes; integer division by 1024 rounds the KB figure
                // down.
                L("STICKER: 生成 " + stkData.Count + " 张 PNG，合计 " + (stkBytes / 1024) + "KB（base64 后更大）");
                var stkIds = new List<string>();
                for (int k = 0; k < stkData.Count; k++)
                {
                    // The numeric arguments spread the four stickers on page 1: x steps 60, 210,
                    // 360, 510 with k, y alternates 60 and 280, and each sticker gets the pair 420
                    // and 320.
                    var st = v.Session.AddSticker(1, 60 + k * 150, 60 + (k % 2) * 220, 420, 320, stkData[k]);
                    stkIds.Add(st.Id);
                }
                v.Session.MarkStickerPage(1);
                // Decode count and time are sampled before the forced frame, so STICKER-ADD
                // reports the decodes that happen between this point and its log line.
                long decBefore = AnnoFrame.DecodeCount; double decMsBefore = AnnoFrame.DecodeMs;
                long s2 = AnnoFrame.Seq; long tS0 = PerfTiming.NowMs;
                v.Annos.InvalidateAll();
                long frameFirst = 0L, frameAll = 0L; int imgsFirst = 0; double stdFirst = 0, stdAll = 0;
                var swK = Stopwatch.StartNew();
                // Keeps two results, the first newer page-1 frame, which may hold only some
                // images, and the first frame holding all four; the wait ends only on the second
                // or after 60 s.
                while (swK.ElapsedMilliseconds < 60000)
                {
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(10));
                    if (AnnoFrame.Seq <= s2 || AnnoFrame.LastPage != 1) continue;
                    // frameFirst still 0 means no qualifying frame has been seen yet.
                    if (frameFirst == 0) { frameFirst = AnnoFrame.LastEndMs; imgsFirst = AnnoFrame.LastStickerImgs; stdFirst = AnnoFrame.LastMs; }
                    // When the first qualifying frame already holds every image, it fills both
                    // results in the same pass.
                    if (AnnoFrame.LastStickerImgs >= stkData.Count) { frameAll = AnnoFrame.LastEndMs; stdAll = AnnoFrame.LastMs; break; }
                }
                L("STICKER-ADD: n=" + stkData.Count + " firstFrameMs=" + (frameFirst > 0 ? (frameFirst - tS0).ToString() : "TIMEOUT")
                  + " firstFrameImgs=" + imgsFirst + " firstFrameDrawMs=" + stdFirst.ToString("F1")
                  + " allVisibleMs=" + (frameAll > 0 ? (frameAll - tS0).ToString() : "TIMEOUT")
                  + " fullFrameDrawMs=" + stdAll.ToString("F1")
                  + " decodeCount=" + (AnnoFrame.DecodeCount - decBefore)
                  + " decodeMs=" + (AnnoFrame.DecodeMs - decMsBefore).ToString("F1"));
                // Only the all-images frame decides failure; a missing first frame alone does not
                // set code.
                if (frameAll <= 0) code = 1;
                SaveAnnoPng(v, "06-stickers-page1");
                // Three more forced frames over the already decoded stickers, averaged; -1 if none
                // arrived within 5 s.
                double warm = WarmRender(v, 3, 1);
                L("STICKER-WARM: drawMs=" + warm.ToString("F1") + "（已解码缓存后重绘，应无解码开销）");

                // ===== ⑥ AB（同进程对照）=====
                L("--- AB 同进程对照（OFF=原实现 TALROLOR_ANNOFAST=0，ON=优化后；每项稳态 3 帧均值；OnRender 耗时=UI 线程绘制指令构建成本）---");
                // OFF runs first and ON second, each right after clearing the AnnoFast caches, so
                // both start cold and AbOne's first sticker frame includes decoding.
                AnnoFast.On = false; v.Annos.ResetAnnoFastCaches(); AbOne(v, "OFF");
                AnnoFast.On = true; v.Annos.ResetAnnoFastCaches(); AbOne(v, "ON ");

                // ===== ④-续 保存后重开，测贴图就位 =====
                var wSave = w.Panel.SaveDocument(false);
                // The save counts as successful only when the result dictionary exists, has an ok
                // entry and that entry converts to true.
                bool sOk = wSave != null && wSave.ContainsKey("ok") && Convert.ToBoolean(wSave["ok"]);
                L("STICKER-SAVE: ok=" + sOk + (wSave != null && wSave.ContainsKey("mode") ? " mode=" + Convert.ToString(wSave["mode"]) : "") + (wSave != null && wSave.ContainsKey("error") ? " error=" + Convert.ToString(wSave["error"]) : ""));
                if (sOk)
                {
                    // Reads back what the save put into the working copy and counts the entries of
                    // its stickers collection, whatever their type.
                    var markerInfo = MarkerTail.Read(pdf);
                    int stkN = 0;
                    if (markerInfo != null && markerInfo.ContainsKey("stickers") && markerInfo["stickers"] is System.Collections.IEnumerable se)
                        foreach (var _ in se) stkN++;
                    L("STICKER-SAVE marker: hasMarker=" + (markerInfo != null) + " markerStickers=" + stkN);
                    // 重开：装载 → 全部贴图可见的时延
                    v.Doc.Dispose(); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(800)); AnnoFrame.Reset();
                    // Before this the old document was disposed, 800 ms pumped and AnnoFrame
                    // reset, so the decode totals printed below are absolute counts for the
                    // reopened document.
                    long tRe = PerfTiming.NowMs;
                    w.OpenDocument(pdf);
                    PdfTabView v2 = w.ActiveView;
                    if (v2 == null) throw new Exception("重开无活动视口");
                    bool l2 = false; long l2At = 0L; long l2Seq = 0L;
                    // As with the first open, the handler is attached after OpenDocument returns
                    // and records load time and frame sequence.
                    v2.AnnosLoaded += delegate { l2 = true; l2At = PerfTiming.NowMs; l2Seq = AnnoFrame.Seq; };
                    long reLand = 0L; int reSub = 0; double reMs = 0;
                    var swRe = Stopwatch.StartNew();
                    while (swRe.ElapsedMilliseconds < 90000)
                    {
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(10));
                        if (!l2) continue;
                        // Reopen is complete on a newer page-1 frame showing at least as many
                        // sticker images as were added; with no stickers restored this never holds
                        // and the loop runs the full 90 s.
                        if (AnnoFrame.Seq > l2Seq && AnnoFrame.LastPage == 1 && AnnoFrame.LastStickerImgs >= stkData.Count)
                        { reLand = AnnoFrame.LastEndMs; reSub = AnnoFrame.LastStickerImgs; reMs = AnnoFrame.LastMs; break; }
                    }
                    // Counts non-null entries of the reopened session's sticker collection.
                    int reStk = v2.Session.Stickers.Count(s => s != null);
                    L("STICKER-REOPEN: loadMs=" + (l2At > 0 ? (l2At - tRe).ToString() : "n/a") + " stickers=" + reStk + " welds=" + CountWelds(v2.Session)
                      + " openToAllStickersVisibleMs=" + (reLand > 0 ? (reLand - tRe).ToString() : "n/a")
                      + " imgsDrawn=" + reSub + " frameDrawMs=" + reMs.ToString("F1")
                      + " decodeCount=" + AnnoFrame.DecodeCount + " decodeMs=" + AnnoFrame.DecodeMs.ToString("F1"));
                    if (reStk == 0) L("STICKER-REOPEN-NOTE: 原生 3.0.0 既有装载链不恢复贴图（marker 只存贴图元数据、AnnoLoader.FromMarker 无贴图恢复；贴图 img 在 TALROLORData/内核侧）——属独立功能缺口，不在本次性能范围；贴图首帧/解码性能以会话内贴图（同一条 DrawSticker 渲染链）为准。");
                    if (reLand <= 0 && reStk > 0) code = 1;   // 贴图已恢复却未落位才算失败
                    SaveAnnoPng(v2, "07-reopen-stickers");
                } else L("STICKER-REOPEN: 跳过（保存未成功）");

                // ===== ⑦ 纯绘制（WeldLayer 直构造 + OnRender 直调 + RTB）=====
                L("--- PURE-DRAW sweep（单页 1191×842pt / zoom=1.2 / dpi=1.5；OnRender 绘制耗时 + RTB 光栅耗时）---");
                // Four weld counts on one synthetic page, each with a fresh session and layer, so
                // draw and raster times can be compared across sizes.
                foreach (int cnt in new[] { 139, 500, 1000, 2000 })
                {
                    double draw = -1, rtb = -1; int alpha = 0;
                    // draw receives the cold OnRender time, which this line logs as onRenderMs;
                    // MeasureSynthetic logs the warm time itself.
                    MeasureSynthetic(cnt, 1.2, 1.5, out draw, out rtb, out alpha);
                    L("PURE-DRAW welds=" + cnt + " onRenderMs=" + draw.ToString("F1") + " rasterMs=" + rtb.ToString("F1") + " alphaPx=" + alpha);
                }
                // 连续跨页：312 页 × 12 = 3744 焊口
                double draw2 = -1, rtb2 = -1; int alpha2 = 0;
                // 312 pages of 12 welds each gives 3744 welds in one spanning layer.
                MeasureSyntheticSpan(312, 12, out draw2, out rtb2, out alpha2);
                L("PURE-DRAW span312x12=3744 welds: onRenderMs=" + draw2.ToString("F1") + " rasterMs=" + rtb2.ToString("F1") + " alphaPx=" + alpha2);

                // Reached only if no stage threw; otherwise the outer catch logs the exception and
                // sets code.
                L("SUMMARY code=" + code);
            }
            catch (Exception ex)
            {
                // An exception from any stage skips all remaining stages; its message and stack
                // trace go to the log.
                L("PROBE EXCEPTION: " + ex.Message + " @ " + ex.StackTrace);
                code = 1;
            }
            // Written on both the normal and the exception path, as UTF-8 without a byte order
            // mark; a failed write is ignored so Shutdown still runs.
            try { File.WriteAllText(Path.Combine(outDir, "annofast-probe.log"), log.ToString(), new UTF8Encoding(false)); } catch { }
            Application.Current.Shutdown(code);
        }

        // ---------------- 计数 ----------------
        private static int CountWelds(AnnotationSession s)
        {
            // Counts non-null welds not marked External; -1 signals that enumeration threw.
            try { return s.Annos.Count(a => a != null && !a.External); } catch { return -1; }
        }
        private static int CountPage(AnnotationSession s, int page)
        {
            // Same filter as CountWelds, restricted to one page number, with -1 on exception.
            try { return s.Annos.Count(a => a != null && !a.External && a.Page == page); } catch { return -1; }
        }

        /// <summary>
        /// Forces times frames and averages the LastMs of those that arrived within 5 s each,
        /// returning -1 if none did. Example: 12.0 and 14.0 ms with one timeout gives 13.0.
        /// </summary>
        private static double WarmRender(PdfTabView v, int times, int page)
        {
            double sum = 0; int n = 0;
            for (int i = 0; i < times; i++)
            {
                long before = AnnoFrame.Seq;
                v.Annos.InvalidateAll();
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 5000 && AnnoFrame.Seq <= before) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(10));
                // A frame counts as arrived when Seq moved past the snapshot; timed-out rounds are
                // left out of the average.
                if (AnnoFrame.Seq > before) { sum += AnnoFrame.LastMs; n++; }
            }
            return n > 0 ? sum / n : -1;
        }

        // ---------------- 帧等待工具 ----------------
        private static void Pump(int ms) { GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(ms)); }

        /// <summary>强制一帧：无效化标注层 → 等下一视口帧。返回帧毫秒，-1=超时；out=该帧快照。</summary>
        private static double InvalidateFrame(PdfTabView v, bool spanning, out int drawn, out int total, out int stickers, out int stickerImgs)
        {
            drawn = total = stickers = stickerImgs = 0;
            long seq0 = AnnoFrame.Seq;
            v.Annos.InvalidateAll();
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 20000)
            {
                Pump(10);
                if (AnnoFrame.Seq <= seq0) continue;
                // In spanning mode only frames with LastPage 0 count; otherwise the frame must
                // match the layer's current page, re-read on every pass.
                if (spanning ? AnnoFrame.LastPage != 0 : (AnnoFrame.LastPage != v.Annos.Page)) continue;
                drawn = AnnoFrame.LastWelds; total = AnnoFrame.LastTotalWelds;
                stickers = AnnoFrame.LastStickers; stickerImgs = AnnoFrame.LastStickerImgs;
                return AnnoFrame.LastMs;
            }
            // Returned after 20 s without a matching frame, with every out value left at 0.
            return -1;
        }

        /// <summary>
        /// Averages n forced frames and skips timed-out ones; the out counts come from the last
        /// frame that arrived, and the result is -1 when none did.
        /// </summary>
        private static double InvalidateFrames(PdfTabView v, int n, bool spanning, out int drawn, out int total, out int stickers)
        {
            double sum = 0; int cnt = 0; drawn = 0; total = 0; stickers = 0;
            for (int i = 0; i < n; i++)
            {
                int d, t, s, si;
                double ms = InvalidateFrame(v, spanning, out d, out t, out s, out si);
                if (ms < 0) continue;
                sum += ms; cnt++; drawn = d; total = t; stickers = s;
            }
            return cnt > 0 ? sum / cnt : -1;
        }

        /// <summary>同进程 AB 一项：贴图首帧 + 单页稳态 + 连续稳态。</summary>
        private static void AbOne(PdfTabView v, string tag)
        {
            try
            {
                // The first forced frame follows right after the caller cleared the caches, so it
                // measures sticker drawing including decode; decSync is the decode time
                // accumulated during that frame.
                long before = AnnoFrame.DecodeCount; double decBefore = AnnoFrame.DecodeMs;
                int d1, d2, d3, d4; double stickerFirst = InvalidateFrame(v, false, out d1, out d2, out d3, out d4);
                double decSync = AnnoFrame.DecodeMs - decBefore;
                int s1, s2, s3; double single = InvalidateFrames(v, 3, false, out s1, out s2, out s3);
                // Each mode switch is followed by 800 ms of pumping before the next forced frames,
                // so frames from the switch itself are not averaged.
                v.SetMode(ViewMode.Continuous); Pump(800);
                int c1, c2, c3; double cont = InvalidateFrames(v, 3, true, out c1, out c2, out c3);
                // Ends in single mode, the mode Run was in before calling, so the ON pass and the
                // save start from the same state as the OFF pass.
                v.SetMode(ViewMode.Single); Pump(800);
                L("AB " + tag + ": stickerFirstFrameDrawMs=" + stickerFirst.ToString("F1") + " stickerImgsInFirstFrame=" + d4
                  + " stickerSyncDecodeMs=" + decSync.ToString("F1") + " | singlePageDrawMs=" + single.ToString("F1")
                  + "(" + s1 + "/" + s2 + "焊口) | continuousDrawMs=" + cont.ToString("F1") + "(" + c1 + "/" + c2 + "焊口)");
            }
            catch (Exception e) { L("AB " + tag + " EX: " + e.Message); }
        }

        // ---------------- 出图（PNG 导出+非空证据）----------------
        private static int SaveAnnoPng(PdfTabView v, string tag)
        {
            try
            {
                // Renders the layer offscreen at 96 dpi, counts pixels with alpha above 32 as
                // evidence that something was drawn, saves the PNG and returns that count; 0 when
                // the layer is under 8 in either dimension or anything throws.
                WeldLayer layer = v.Annos;
                // ActualWidth is used once layout has produced more than 1; otherwise the declared
                // Width.
                double w = layer.ActualWidth > 1 ? layer.ActualWidth : layer.Width;
                double h = layer.ActualHeight > 1 ? layer.ActualHeight : layer.Height;
                if (w < 8 || h < 8) { L("PNG " + tag + ": 尺寸过小 " + w + "x" + h); return 0; }
                // Clamped to 3000 by 20000 pixels, so anything of a tall spanning layer beyond
                // that is cut off. Example: a 952.8 by 673.6 layer becomes 953 by 674.
                int pw = Math.Min(3000, (int)Math.Ceiling(w));
                int ph = Math.Min(20000, (int)Math.Ceiling(h));
                var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(layer);
                byte[] px = new byte[pw * ph * 4];
                rtb.CopyPixels(px, pw * 4, 0);
                int nz = 0;
                // Pbgra32 stores blue, green, red, alpha per pixel, so starting at index 3 with
                // step 4 visits every alpha byte.
                for (int i = 3; i < px.Length; i += 4) if (px[i] > 32) nz++;
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using (var fs = new FileStream(Path.Combine(outDir, "annofast-" + tag + ".png"), FileMode.Create))
                    enc.Save(fs);
                L("PNG " + tag + ": " + pw + "x" + ph + " alphaPx=" + nz);
                return nz;
            }
            catch (Exception e) { L("PNG " + tag + " EX: " + e.Message); return 0; }
        }

        // ---------------- 注入合成焊口（仅内存，不落盘）----------------
        private static int InjectSyntheticWelds(PdfTabView v, int perPage)
        {
            int added = 0;
            // Weld coordinates are page size in points times the session scale, falling back to
            // 1.6 when the session has no positive scale.
            double scale = v.Session.Scale > 0 ? v.Session.Scale : 1.6;
            for (int p = 1; p <= v.Doc.PageCount; p++)
            {
                DocPage pg = v.Doc.PageInfo(p);
                // Pages under 10 points in width or height get no welds, so the returned count can
                // be below perPage times the page count.
                if (pg.W < 10 || pg.H < 10) continue;
                for (int k = 0; k < perPage; k++)
                {
                    // Places welds on an 8-column grid with fx = 0.12 + 0.07 × (k mod 8) and fy =
                    // 0.15 + 0.30 × (k div 8) + 0.05 × (k mod 3). Example k = 9: fx = 0.19, fy =
                    // 0.45, and the leader sits 0.04 and 0.02 further along.
                    double fx = 0.12 + 0.07 * (k % 8), fy = 0.15 + 0.30 * (k / 8) + 0.05 * (k % 3);
                    // Added only to the in-memory session list, with ids AFS-page-index; welds
                    // with even k get a leader.
                    v.Session.Annos.Add(new AppAnno
                    {
                        Id = "AFS-" + p + "-" + k, UniqueCode = "", Page = p, Num = (k + 1).ToString(),
                        Prefix = "", Suffix = "", BorderStyle = "circle", HasLeader = (k % 2 == 0),
                        LeaderX = pg.W * scale * (fx + 0.04), LeaderY = pg.H * scale * (fy + 0.02),
                        BubbleX = pg.W * scale * fx, BubbleY = pg.H * scale * fy,
                        Size = 32, LineWidth = 2, Color = "#E60000"
                    });
                    added++;
                }
            }
            L("INJECT: 合成焊口 " + added + " 个（" + perPage + "/页 × " + v.Doc.PageCount + " 页，仅内存）");
            return added;
        }

        /// <summary>测 OnRender 直调耗时。同层连调两次：前一次为冷，后一次≈重绘指令构建稳态。</summary>
        private static void MeasureOnRenderDirect(WeldLayer layer, out double coldMs, out double warmMs)
        {
            // Both times stay -1 if the call fails.
            coldMs = warmMs = -1;
            try
            {
                var dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    // The stopwatch runs only around the Invoke, so opening and closing the
                    // context are outside the measured time.
                    var sw = Stopwatch.StartNew();
                    OnRenderMi.Invoke(layer, new object[] { dc });
                    sw.Stop(); coldMs = sw.Elapsed.TotalMilliseconds;
                }
                // Second pass on the same layer and visual; its result is the warm time.
                using (DrawingContext dc = dv.RenderOpen())
                {
                    var sw = Stopwatch.StartNew();
                    OnRenderMi.Invoke(layer, new object[] { dc });
                    sw.Stop(); warmMs = sw.Elapsed.TotalMilliseconds;
                }
            }
            catch (Exception e) { L("PURE-DRAW OnRender EX: " + e.Message); }
        }

        /// <summary>
        /// Builds a one-page session of count welds, lays a WeldLayer out at page size × zoom ÷
        /// dpi, times a direct OnRender pair and one RenderTargetBitmap pass, and counts visible
        /// pixels.
        /// </summary>
        private static void MeasureSynthetic(int count, double zoom, double dpi, out double drawMs, out double rtbMs, out int alpha)
        {
            drawMs = rtbMs = -1; alpha = 0;
            try
            {
                double pw = 1191, ph = 842; // A3 横向 pt
                var sess = new AnnotationSession { PageCount = 1, Scale = 1.2 };
                // Fixed seed, so each run places the welds identically and results stay comparable
                // between runs.
                var rnd = new Random(20261124);
                for (int i = 0; i < count; i++)
                {
                    // Positions stay inside a margin: x from 40 up to 40 + 1309.2 and y from 40 up
                    // to 40 + 890.4, with the leader 26 further on both axes.
                    double fx = 40 + rnd.NextDouble() * (pw * 1.2 - 120), fy = 40 + rnd.NextDouble() * (ph * 1.2 - 120);
                    sess.Annos.Add(new AppAnno { Id = "SYN" + i, Num = (i + 1).ToString(), Prefix = "", Suffix = "", Page = 1,
                        BorderStyle = "circle", HasLeader = true, LeaderX = fx + 26, LeaderY = fy + 26, BubbleX = fx, BubbleY = fy, Size = 32, LineWidth = 2, Color = "#E60000" });
                }
                var layer = new WeldLayer { Session = sess, Page = 1, Zoom = zoom, DpiScale = dpi };
                // 1191 × 1.2 ÷ 1.5 = 952.8 and 842 × 1.2 ÷ 1.5 = 673.6 device-independent units.
                double wPx = pw * zoom / dpi, hPx = ph * zoom / dpi;
                layer.Measure(new Size(wPx, hPx)); layer.Arrange(new Rect(0, 0, wPx, hPx));
                double rtbDummy;
                // The second out value is the warm OnRender time, despite its local name; drawMs
                // receives the cold time.
                MeasureOnRenderDirect(layer, out drawMs, out rtbDummy);
                var swR = Stopwatch.StartNew();
                // The bitmap is capped at 2000 × 1600; for this page it is 953 × 674, and the
                // raster time includes allocating it.
                var rtb = new RenderTargetBitmap((int)Math.Min(2000, Math.Ceiling(wPx)), (int)Math.Min(1600, Math.Ceiling(hPx)), 96, 96, PixelFormats.Pbgra32);
                rtb.Render(layer);
                swR.Stop(); rtbMs = swR.Elapsed.TotalMilliseconds;
                L("PURE-DRAW welds=" + count + " onRenderColdMs=" + drawMs.ToString("F1") + " onRenderWarmMs=" + rtbDummy.ToString("F1") + " rasterMs=" + rtbMs.ToString("F1"));
                byte[] px = new byte[rtb.PixelWidth * rtb.PixelHeight * 4];
                rtb.CopyPixels(px, rtb.PixelWidth * 4, 0);
                for (int i = 3; i < px.Length; i += 4) if (px[i] > 32) alpha++;
            }
            catch (Exception e) { L("PURE-DRAW " + count + " EX: " + e.Message); }
        }

        /// <summary>
        /// Builds pages × perPage welds and one WeldLayer spanning all pages stacked vertically
        /// with a 20-unit gap, supplies page lookup and geometry through delegates, then times
        /// OnRender and a raster of the top rows.
        /// </summary>
        private static void MeasureSyntheticSpan(int pages, int perPage, out double drawMs, out double rtbMs, out int alpha)
        {
            drawMs = rtbMs = -1; alpha = 0;
            try
            {
                double pw = 1191, ph = 842, zoom = 1.2, dpi = 1.5, gap = 20;
                double wDip = pw * zoom / dpi, hDip = ph * zoom / dpi;
                var sess = new AnnotationSession { PageCount = pages, Scale = 1.2 };
                var rnd = new Random(7);
                for (int p = 1; p <= pages; p++)
                    for (int k = 0; k < perPage; k++)
                        sess.Annos.Add(new AppAnno { Id = "S" + p + "-" + k, Num = (k + 1).ToString(), Prefix = "", Suffix = "", Page = p,
                            BorderStyle = "circle", HasLeader = true,
                            LeaderX = 20 + rnd.NextDouble() * (pw * 1.2 - 100), LeaderY = 20 + rnd.NextDouble() * (ph * 1.2 - 100),
                            BubbleX = 20 + rnd.NextDouble() * (pw * 1.2 - 100), BubbleY = 20 + rnd.NextDouble() * (ph * 1.2 - 100),
                            Size = 32, LineWidth = 2, Color = "#E60000" });
                var layer = new WeldLayer { Session = sess, Zoom = zoom, DpiScale = dpi };
                // Maps y to a page by dividing by one page plus gap, clamped to 1..pages. Example:
                // each slot is 673.6 + 20 = 693.6, so y = 700 gives page 2.
                layer.LocatePage = delegate(double x, double y) { return Math.Max(1, Math.Min(pages, (int)(y / (hDip + gap)) + 1)); };
                layer.PageLeftDip = p => 0;
                // Page tops follow the same stacking: page 3 starts at 2 × 693.6 = 1387.2.
                layer.PageTopDip = p => (p - 1) * (hDip + gap);
                layer.PageWPt = p => pw;
                layer.PageHPt = p => ph;
                // Full stacked height, for example 312 × 693.6 = 216403.2 units.
                double hv = pages * (hDip + gap);
                layer.Measure(new Size(wDip, hv)); layer.Arrange(new Rect(0, 0, wDip, hv));
                double rtbDummy;
                MeasureOnRenderDirect(layer, out drawMs, out rtbDummy);
                var swR = Stopwatch.StartNew();
                // Only the top 1600 pixel rows are rasterized, covering the first two pages and
                // part of the third, so raster time and alpha count do not cover the whole span.
                var rtb = new RenderTargetBitmap((int)Math.Ceiling(wDip), 1600, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(layer);
                swR.Stop(); rtbMs = swR.Elapsed.TotalMilliseconds;
                L("PURE-DRAW span " + pages + "x" + perPage + " onRenderColdMs=" + drawMs.ToString("F1") + " onRenderWarmMs=" + rtbDummy.ToString("F1") + " rasterMs=" + rtbMs.ToString("F1"));
                byte[] px = new byte[rtb.PixelWidth * rtb.PixelHeight * 4];
                rtb.CopyPixels(px, rtb.PixelWidth * 4, 0);
                for (int i = 3; i < px.Length; i += 4) if (px[i] > 32) alpha++;
            }
            catch (Exception e) { L("PURE-DRAW span EX: " + e.Message); }
        }

        /// <summary>
        /// Creates count PNG images with System.Drawing and returns them as base64 data URIs;
        /// totalBytes sums the raw PNG sizes before encoding.
        /// </summary>
        private static List<string> MakeStickerPngs(int count, out int totalBytes)
        {
            var list = new List<string>();
            totalBytes = 0;
            var rnd = new Random(20261124);
            for (int i = 0; i < count; i++)
            {
                // Even indices are 1600 × 1200 and odd ones 2200 × 1650, so the four stickers
                // alternate between the two sizes.
                int ww = i % 2 == 0 ? 1600 : 2200, hh = i % 2 == 0 ? 1200 : 1650;
                using (var bmp = new System.Drawing.Bitmap(ww, hh))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                using (var ms = new MemoryStream())
                {
                    using (var lg = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.Rectangle(0, 0, ww, hh),
                        System.Drawing.Color.FromArgb(235, 240, 248), System.Drawing.Color.FromArgb(170, 190, 220), 35))
                        g.FillRectangle(lg, 0, 0, ww, hh);
                    // Sixty random lines from the fixed-seed generator are drawn over the
                    // gradient, so the same images come out on every run.
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(30, 30, 30), 6))
                        for (int j = 0; j < 60; j++) g.DrawLine(pen, rnd.Next(ww), rnd.Next(hh), rnd.Next(ww), rnd.Next(hh));
                    using (var font = new System.Drawing.Font("Arial", 48))
                    using (var br = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(60, 60, 60)))
                        g.DrawString("STICKER " + (i + 1), font, br, 30, 30);
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    byte[] bytes = ms.ToArray();
                    totalBytes += bytes.Length;
                    // Base64 makes each string about four thirds of the PNG size, plus the data
                    // URI prefix.
                    list.Add("data:image/png;base64," + Convert.ToBase64String(bytes));
                }
            }
            return list;
        }
    }
}
