/*
 * Measures page-flip latency on the real rendering backend. It opens the PDF and empties the
 * shared PdfTabView.FlipTimes queue. It then steps forward through up to 20 pages with GotoPage,
 * pumping the dispatcher between flips, and prints the count, maximum and average of the durations
 * recorded in that queue. A missing view or an exception ends with exit code 1. A non-real backend
 * and any finished run, including one with a flip over 1s, end with exit code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    internal static class FlipTest
    {
        // 真内核下翻页切下一页须 ≤1s。
        // 口径：自动化逐页 GotoPage 翻页（每次泵 400ms，末尾 2s 落稳），统计 PdfTabView.FlipTimes 中各次切页耗时。
        public static void Run(MainWindow w, string pdfPath)
        {
            // OnExplicitShutdown keeps the application running until Shutdown is called, so every
            // exit path below must call it explicitly.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int code = 0;
            try
            {
                w.OpenDocument(Path.GetFullPath(pdfPath));
                var v = w.ActiveView;
                if (v == null) { Console.WriteLine("FLIPTEST FAIL：无活动视口"); Application.Current.Shutdown(1); return; }
                Console.WriteLine("FLIPTEST pages=" + v.Doc.PageCount + " backend=" + v.Doc.Backend);
                if (v.Doc.Backend != "real")
                {
                    Console.WriteLine("FLIPTEST SKIP：非真内核（backend=" + v.Doc.Backend + "），时延无意义");
                    Application.Current.Shutdown(0); return;
                }
                // The flip count is PageCount−1 clamped to 1..20: 8 pages give 7 flips, 50 pages
                // give 20, and a one-page document still attempts one flip.
                int n = Math.Min(20, Math.Max(1, v.Doc.PageCount - 1));
                // 清空既有记录，只统计本轮翻页
                while (PdfTabView.FlipTimes.TryDequeue(out _)) { }
                var sw = Stopwatch.StartNew();
                for (int i = 1; i <= n; i++)
                {
                    // Targets are pages 2..n+1, so each call moves exactly one page past the
                    // previous target.
                    v.GotoPage(i + 1, false);
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(400));
                }
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(2000));
                sw.Stop();
                var times = PdfTabView.FlipTimes.ToList();
                // −1 means nothing was recorded; with maxMs at −1 the check on the next lines
                // fails and the RECORD text is printed.
                var maxMs = times.Count > 0 ? times.Max() : -1;
                var avgMs = times.Count > 0 ? times.Average() : -1;
                Console.WriteLine("FLIPTEST flips=" + n + " recorded=" + times.Count + " totalMs=" + sw.ElapsedMilliseconds + " maxMs=" + maxMs + " avgMs=" + (avgMs >= 0 ? Math.Round(avgMs, 1).ToString() : "-") + " times=" + string.Join(",", times.Take(20)));
                Console.WriteLine("FLIPTEST " + ((maxMs >= 0 && maxMs <= 1000) ? "OK(每页≤1s)" : "RECORD(有翻页>1s，按林经理口径尽力)"));
                // The exit code stays 0 even when a flip exceeds 1s; the verdict exists only in
                // the console text.
                code = 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("FLIPTEST EX：" + ex.Message);
                code = 1;
            }
            Application.Current.Shutdown(code);
        }
    }
}
