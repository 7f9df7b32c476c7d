/*
 * Measures zoom responsiveness on the real backend in single-page mode. Starting at 0.4x, it runs
 * two rounds of WheelZoomStep calls in and then out, pumping 50ms after each step, then sets 6x
 * and pans 24 quarter-viewports. PerfTiming.ZoomProbe collects step-to-frame and step-to-tile
 * latencies and kernel-call counts, fed per rendered frame by a Rendering handler. The run also
 * records wall time per step and per pan step, and the cache hits and misses relative to a
 * baseline. P95 provides the nearest-rank percentile for the printed summaries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    internal static class PerfZoomTest
    {
        // 缩放顺畅度量化：无头真内核打开 PDF → 单页模式 → 两轮滚轮缩放步（0.4x 每步 +20% 至 6x，
        // 再每步 −20% 回 0.4x，步间泵 50ms，每段末大泵 1500ms）→ 6x 下平移 24 步（每步泵 40ms）；
        // 统计 ZoomProbe 的步→帧延迟、步→瓦片上屏延迟、步墙钟耗时与平移耗时。
        public static void Run(MainWindow w, string pdfPath)
        {
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int code = 0;
            try
            {
                w.OpenDocument(Path.GetFullPath(pdfPath));
                var v = w.ActiveView;
                if (v == null) { Console.WriteLine("PERFZOOM FAIL：无活动视口"); Application.Current.Shutdown(1); return; }
                // Shifting RenderCapability.Tier right by 16 gives WPF's rendering tier number in
                // the high word.
                Console.WriteLine("PERFZOOM pages=" + v.Doc.PageCount + " backend=" + v.Doc.Backend + " tier=" + (RenderCapability.Tier >> 16) + " zoomfast=" + (PdfTabView.ZoomFast ? 1 : 0) + " zoomgpu=" + (PdfTabView.ZoomGpu ? 1 : 0));
                if (v.Doc.Backend != "real")
                {
                    Console.WriteLine("PERFZOOM SKIP：非真内核（时延无意义）");
                    Application.Current.Shutdown(0); return;
                }
                w.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // 单页模式：避免连续模式滚动干扰时延统计
                        v.SetMode(ViewMode.Single);
                        // The test page is page 50, or the last page for shorter documents, and
                        // never below 1.
                        int pg = Math.Max(1, Math.Min(v.Doc.PageCount, 50));
                        v.GotoPage(pg, false);
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(2500));
                        // 从 0.4x 起步
                        v.Doc.View.SetZoom(0.4);
                        v.Rerender(false, 1.0);
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1800));
                        Console.WriteLine("PERFZOOM start zoom=" + v.Doc.View.Zoom + " page=" + pg);
                        PerfTiming.ZoomProbe.Enabled = true; PerfTiming.ZoomProbe.Reset();
                        var c = v.Doc.Cache;
                        // Baseline cache counters; the summary prints differences, so earlier
                        // cache activity is excluded.
                        long h0 = c.Hits, m0 = c.Misses;
                        long frames = 0;
                        var sw = Stopwatch.StartNew();
                        // 每渲染传递帧计数，并交给 ZoomProbe.Frame
                        EventHandler rendF = (s, e) => { frames++; PerfTiming.ZoomProbe.Frame(); };
                        CompositionTarget.Rendering += rendF;
                        int steps = 0;
                        // Counts additive 0.2 steps from 0.4 to 6.0, which gives 28; the 1e-9
                        // margin stops accumulated floating error just below 6.0 from adding a
                        // 29th step.
                        for (double z = 0.4; z < 6.0 - 1e-9; z = Math.Min(6.0, z + 0.2)) steps++;
                        var stepGap = new System.Collections.Generic.List<long>(); // 每步墙钟耗时（含步后泵）
                        var pan = new System.Collections.Generic.List<long>();     // 6x 平移每步墙钟耗时
                        // 两轮：+20% 步至 6x，再 −20% 步回 0.4x
                        for (int rep = 0; rep < 2; rep++)
                        {
                            // Each stepGap entry includes the 50ms pump, so about 50ms is the
                            // floor; with 28 steps, 2 directions and 2 rounds there are 112
                            // entries.
                            for (int i = 0; i < steps; i++) { long el = sw.ElapsedMilliseconds; v.WheelZoomStep(true); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(50)); stepGap.Add(sw.ElapsedMilliseconds - el); }
                            GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                            for (int i = 0; i < steps; i++) { long el = sw.ElapsedMilliseconds; v.WheelZoomStep(false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(50)); stepGap.Add(sw.ElapsedMilliseconds - el); }
                            GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                        }
                        // Zoom is set to exactly 6 rather than relying on where the stepping
                        // ended, so panning always starts from a known scale.
                        v.Doc.View.SetZoom(6);
                        v.Rerender(false, 1.0);
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(2500));
                        for (int i = 0; i < 24; i++)
                        {
                            long el = sw.ElapsedMilliseconds;
                            v.ScrollByViewport(0.25);
                            GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(40));
                            pan.Add(sw.ElapsedMilliseconds - el);
                        }
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600));
                        CompositionTarget.Rendering -= rendF;
                        PerfTiming.ZoomProbe.Enabled = false; sw.Stop();
                        var lags = PerfTiming.ZoomProbe.Lags.ToList();
                        var frameLags = PerfTiming.ZoomProbe.FrameLatencies.ToList();
                        double probeSteps = PerfTiming.ZoomProbe.Steps;
                        double kernelCalls = PerfTiming.ZoomProbe.KernelCalls;
                        // Math.Max(1, …) prevents division by zero when the probe recorded no
                        // steps.
                        Console.WriteLine($"PERFZOOM steps={probeSteps} renders={lags.Count} kernelCalls={kernelCalls} kernelPerStep={Math.Round(kernelCalls / Math.Max(1, probeSteps), 2)} cacheHits={c.Hits - h0} cacheMisses={c.Misses - m0} elapsedMs={sw.ElapsedMilliseconds} frames={frames} fps={Math.Round(sw.Elapsed.TotalSeconds > 0 ? frames / sw.Elapsed.TotalSeconds : 0, 1)}");
                        Console.WriteLine($"PERFZOOM steplag(步→帧) n={frameLags.Count} avgMs={Math.Round(frameLags.Count > 0 ? frameLags.Average() : -1, 1)} p95Ms={(frameLags.Count > 0 ? P95(frameLags) : -1)} maxMs={(frameLags.Count > 0 ? frameLags.Max() : -1)} stutter>34ms={frameLags.Count(g => g > 34)}");
                        Console.WriteLine($"PERFZOOM tilelag(步→瓦片上屏) n={lags.Count} avgMs={Math.Round(lags.Count > 0 ? lags.Average() : -1, 1)} p95Ms={(lags.Count > 0 ? P95(lags) : -1)} maxMs={(lags.Count > 0 ? lags.Max() : -1)}");
                        Console.WriteLine($"PERFZOOM pan(6x平移) n={pan.Count} avgMs={Math.Round(pan.Count > 0 ? pan.Average() : -1, 1)} maxMs={(pan.Count > 0 ? pan.Max() : -1)}");
                        Console.WriteLine($"PERFZOOM stepWall(步泵动耗时,预算50ms) n={stepGap.Count} avgMs={Math.Round(stepGap.Count > 0 ? stepGap.Average() : -1, 1)} maxMs={(stepGap.Count > 0 ? stepGap.Max() : -1)} slow>70ms={stepGap.Count(g => g > 70)}");
                        Console.WriteLine("PERFZOOM steplagSeries=" + string.Join(",", frameLags.Take(40)));
                        Console.WriteLine("PERFZOOM tilelagSeries=" + string.Join(",", lags.Take(40)));
                        // 56 entries are the first round's 28 steps in and 28 steps out.
                        Console.WriteLine("PERFZOOM stepWallSeries=" + string.Join(",", stepGap.Take(56)));
                        Console.WriteLine("PERFZOOM DONE exit=0");
                    }
                    catch (Exception ex) { Console.WriteLine("PERFZOOM EX：" + ex.Message); code = 1; }
                    Application.Current.Shutdown(code);
                }));
            }
            catch (Exception ex)
            {
                Console.WriteLine("PERFZOOM EX：" + ex.Message);
                Application.Current.Shutdown(1);
            }
        }

        /// <summary>
        /// Copies and sorts the list, then takes the nearest-rank 95th percentile: for 112 values,
        /// ceil(106.4) − 1 = 106. An empty list would index −1 and throw, so callers check Count
        /// first.
        /// </summary>
        static long P95(System.Collections.Generic.List<long> xs)
        {
            var s = new System.Collections.Generic.List<long>(xs); s.Sort();
            return s[(int)Math.Ceiling(s.Count * 0.95) - 1];
        }
    }
}
