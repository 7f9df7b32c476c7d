/*
 * Measures scroll smoothness in continuous mode on the real backend. After switching modes, it
 * enables and resets PerfTiming.ScrollProbe and counts WPF Rendering callbacks. It then jumps page
 * by page with GotoPage. At the end it reports the probe's lag samples (average, maximum and
 * nearest-rank p95), the frame rate, and the document cache's hit, miss and usage counters. The
 * work runs in a queued dispatcher callback that always ends with Shutdown.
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
    internal static class PerfScrollTest
    {
        // 连续模式翻页流畅度量化：无头真内核打开 PDF → 切连续模式 → 逐页 GotoPage（每页泵 200ms）→
        // 统计 ScrollProbe.Lags（平均/最大/p95）、渲染帧率与瓦片缓存命中。
        public static void Run(MainWindow w, string pdfPath)
        {
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int code = 0;
            try
            {
                w.OpenDocument(Path.GetFullPath(pdfPath));
                var v = w.ActiveView;
                if (v == null) { Console.WriteLine("PERFSCROLL FAIL：无活动视口"); Application.Current.Shutdown(1); return; }
                Console.WriteLine("PERFSCROLL pages=" + v.Doc.PageCount + " backend=" + v.Doc.Backend);
                if (v.Doc.Backend != "real")
                {
                    Console.WriteLine("PERFSCROLL SKIP：非真内核（时延无意义）");
                    Application.Current.Shutdown(0); return;
                }
                w.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        v.SetMode(ViewMode.Continuous);
                        // Enabling before Reset and disabling right after the run limits the lags
                        // to this pass.
                        PerfTiming.ScrollProbe.Enabled = true; PerfTiming.ScrollProbe.Reset();
                        // 探针渲染帧率采样：Rendering 每渲染传递帧 +1（仅本探针使用）
                        long frames = 0;
                        EventHandler rendAdv = (s, e) => { frames++; };
                        CompositionTarget.Rendering += rendAdv;
                        var sw = Stopwatch.StartNew();
                        // The page count is clamped to 2..25, so even a one-page document gets two
                        // GotoPage calls.
                        int n = Math.Min(25, Math.Max(2, v.Doc.PageCount));
                        // 连续模式下逐页跳转
                        for (int i = 1; i <= n; i++)
                        {
                            v.GotoPage(i, false);
                            GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(200));
                        }
                        // The final 1200ms pump lets work triggered by the last jump finish, and
                        // it is included in the elapsed time.
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1200));
                        sw.Stop();
                        // The handler is removed before the results are read, so the frame count
                        // stops with the stopwatch.
                        CompositionTarget.Rendering -= rendAdv;
                        PerfTiming.ScrollProbe.Enabled = false;
                        var lags = PerfTiming.ScrollProbe.Lags.ToList();
                        var avg = lags.Count > 0 ? lags.Average() : -1;
                        var max = lags.Count > 0 ? lags.Max() : -1;
                        double p95 = -1;
                        if (lags.Count > 0)
                        {
                            var ordered = lags.OrderBy(x => x).ToList();
                            // Nearest-rank p95: with 20 lags, ceil(19) − 1 = 18 is the index of
                            // the 19th smallest value.
                            p95 = ordered[(int)Math.Ceiling(ordered.Count * 0.95) - 1];
                        }
                        // The frame rate is frames divided by the whole run, pumps included; e.g.
                        // 1500 frames over 6.2s gives 241.9.
                        var fps = sw.Elapsed.TotalSeconds > 0 ? frames / sw.Elapsed.TotalSeconds : 0;
                        var c = v.Doc.Cache;
                        // Cache counters are cumulative for the document's cache and are not reset
                        // here; UsedBytes is divided by 1048576 to report MiB.
                        Console.WriteLine($"PERFSCROLL pages={n} lags={lags.Count} avgMs={Math.Round(avg, 1)} maxMs={max} p95Ms={p95} fps={Math.Round(fps, 1)} cacheHits={c.Hits} cacheMisses={c.Misses} cacheUsedMB={c.UsedBytes / 1048576}");
                        Console.WriteLine("PERFSCROLL lags=" + string.Join(",", lags.Take(30)));
                    }
                    catch (Exception ex) { Console.WriteLine("PERFSCROLL EX：" + ex.Message); code = 1; }
                    Application.Current.Shutdown(code);
                }));
            }
            catch (Exception ex)
            {
                Console.WriteLine("PERFSCROLL EX：" + ex.Message);
                Application.Current.Shutdown(1);
            }
        }
    }
}
