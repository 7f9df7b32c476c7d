/*
 * Runs a scripted check of wheel page flipping, middle-button panning and wheel zoom on the active
 * PdfTabView. It drives the view only through raised preview mouse events and public methods, then
 * reads private fields by reflection to see the view's state. After each action it waits a fixed
 * time with PumpFor, then checks page, offset and zoom. Each check feeds the shared pass, fail and
 * code counters. Every path through Run ends by closing the window, and the Closed handler writes
 * the summary and shuts the application down with that exit code.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TelsaTro.AppUi;
using TelsaTro.AppCore;

namespace TelsaTro
{
    /// <summary>
    /// 滚轮翻页机制冒烟（/smoke-scrollnext）。
    ///
    /// 反射 PdfTabView 内部字段（scroll/dpiScale/panning/canvas/lastWheelFlipAt）。覆盖：
    ///   A 页底滚轮向下 / B 页顶滚轮向上 / C 页中滚轮上下 / D 首尾页边界自然停
    ///   / E 连发 100ms 冷却 / P1 中键平移启停 / P2 平移中滚轮不翻页 / P3 Ctrl 缩放与中键平移共存
    ///   / F 连续模式滚轮不翻页不缩放，滚动自然跨页，尾页自然停 / G Ctrl 滚轮缩放公共路径
    /// 结果写入 scrollnext.log（SCROLLNEXT DONE pass=.. fail=..）。
    /// </summary>
    public static class ScrollNextRepro
    {
        /// <summary>
        /// Expects a window that is already shown and a PDF with at least three pages; any other
        /// sample ends at once with code 1.
        /// </summary>
        public static void Run(MainWindow w, string pdfPath)
        {
            // With explicit shutdown, closing the window does not end the process, so
            // Shutdown(code) in the Closed handler sets the exit code.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scrollnext.log");
            var log = new StringBuilder();
            // Each line goes to the in-memory buffer, to the console and, as an append, to the log
            // file, so progress stays on disk even if the run stops partway. Write errors are
            // swallowed.
            Action<string> L = delegate(string s)
            {
                log.AppendLine(s); Console.WriteLine(s);
                try { File.AppendAllText(logPath, s + "\r\n", new UTF8Encoding(false)); } catch { }
            };
            // Marking dispatcher exceptions as handled keeps the message loop running, so the
            // remaining checks and the Closed handler can still run.
            Application.Current.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
            { try { File.AppendAllText(logPath, "DISPATCHER-EX: " + e.Exception.GetType().Name + " " + e.Exception.Message + "\r\n", new UTF8Encoding(false)); } catch { } e.Handled = true; };
            // These locals are captured by the lambdas below; the Closed handler reads their final
            // values when the window closes.
            int code = 0; int pass = 0, fail = 0;
            // A failed assertion sets code to 1 but does not stop the run, so later checks still
            // report.
            Action<bool, string> A = delegate(bool b, string s) { if (b) pass++; else { fail++; code = 1; } L((b ? "  [PASS] " : "  [FAIL] ") + s); };
            // Rewrites the whole log file from the buffer and adds the summary and exit line, then
            // ends the process with the collected code.
            w.Closed += delegate(object s, EventArgs e2)
            { log.AppendLine("SCROLLNEXT DONE pass=" + pass + " fail=" + fail + " code=" + code);
              try { File.WriteAllText(logPath, log.ToString() + "EXIT code=" + code + "\n", new UTF8Encoding(false)); } catch { }
              Application.Current.Shutdown(code); };
            try
            {
                // Set before OpenDocument so the view is built headless. The settings directory
                // gets a default only when none is already configured.
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR")))
                    Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".scrollnext-settings"));
                w.OpenDocument(Path.GetFullPath(pdfPath));

                // 窗口移到离屏，保持完整布局
                try { w.Left = -4000; w.Top = -4000; } catch { }

                PdfTabView v = w.ActiveView;
                // Early exits set code 1 and close the window, which still runs the Closed summary
                // and shutdown.
                if (v == null) { L("SCROLLNEXT FAIL：无活动视口"); code = 1; w.Close(); return; }
                L("SCROLLNEXT 打开=" + v.Doc.Path + " pages=" + v.Doc.PageCount + " backend=" + v.Doc.Backend);
                if (v.Doc.PageCount < 3) { L("SCROLLNEXT FAIL：样本页数 <3（" + v.Doc.PageCount + "），无法测翻页边界"); code = 1; w.Close(); return; }

                // 反射字段
                FieldInfo fScroll = typeof(PdfTabView).GetField("scroll", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo fDpi = typeof(PdfTabView).GetField("dpiScale", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo fPanning = typeof(PdfTabView).GetField("panning", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo fCanvas = typeof(PdfTabView).GetField("canvas", BindingFlags.Instance | BindingFlags.NonPublic);
                // If a field name does not exist, GetField returns null and the GetValue call
                // throws; the outer catch then records code 1.
                ScrollViewer scroll = (ScrollViewer)fScroll.GetValue(v);
                if (scroll == null) { L("SCROLLNEXT FAIL：反射取 ScrollViewer 失败"); code = 1; w.Close(); return; }

                // 在 ScrollViewer 上直接 RaiseEvent Preview 系列鼠标事件
                Func<double> dpi = delegate() { try { return (double)fDpi.GetValue(v); } catch { return 1.0; } };
                Func<bool> panBusy = delegate() { return (bool)fPanning.GetValue(v); };
                // Raises a preview wheel event directly on the ScrollViewer, so the view's preview
                // handlers see it without real input. A delta of -120 is one notch toward the user
                // (down) and +120 is one notch away (up).
                Action<int> Wheel = delegate(int delta)
                {
                    scroll.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, delta)
                    { RoutedEvent = Mouse.PreviewMouseWheelEvent });
                };
                // 中键按下/松开与鼠标移动（Preview 事件）
                Action MidDown = delegate()
                { scroll.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Middle)
                  { RoutedEvent = Mouse.PreviewMouseDownEvent }); };
                Action MidUp = delegate()
                { scroll.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Middle)
                  { RoutedEvent = Mouse.PreviewMouseUpEvent }); };
                Action MoveEv = delegate()
                { scroll.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount) { RoutedEvent = Mouse.PreviewMouseMoveEvent }); };

                // Fixed PumpFor waits separate each action from its check. The checks depend on
                // these durations, not on any completion signal.
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(2500));

                A(v.Doc.View.Mode == ViewMode.Single, "打开默认单页视图");

                // 放大直到页高超过视口（可滚距离 ≥ 40px）
                int guard = 0;
                // Zooms in until at least 40px can be scrolled, capped at 8 steps; if the cap is
                // hit, the check below still needs more than 20px.
                while (scroll.ScrollableHeight < 40 && guard < 8) { v.ZoomBy(true); guard++; GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500)); }
                // A zero canvas height means nothing was laid out, so one rerender is forced
                // before measuring.
                if (((Canvas)fCanvas.GetValue(v)).Height <= 0) { v.Rerender(false, 1); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(2000)); }

                double viewport = scroll.ViewportHeight, smax = scroll.ScrollableHeight;
                // Page height in layout units is the page height times zoom divided by the DPI
                // scale, e.g. 842 × 1.5 / 1.25 = 1010.4.
                double zoom = v.Doc.View.Zoom; double dpiS = dpi(); double page1H = v.Doc.PageInfo(1).H * zoom / dpiS;
                L("SCROLLNEXT 视口=" + viewport.ToString("F0") + " 可滚=" + smax.ToString("F0")
                  + " 页高(页1)=" + page1H.ToString("F0") + " zoom=" + zoom + " dpi=" + dpiS.ToString("F2"));
                A(viewport > 100 && smax > 20, "窗口已布局且页高>视口（可滚 " + smax.ToString("F0") + "px）");

                // 跳到第 1 页应顶对齐
                v.GotoPage(1, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1300));
                double offA = scroll.VerticalOffset;
                // The 20px tolerance allows for the 12px top margin named in the message.
                A(offA <= 20.0, "跳页 1 后顶对齐（offset=" + offA.ToString("F1") + "，12px 头距口径）");

                // === A：第 1 页滚到页底，滚轮向下 → 第 2 页顶 ===
                scroll.ScrollToVerticalOffset(scroll.ScrollableHeight);
                // The short wait lets the offset settle so the wheel notch is seen while at the
                // page bottom.
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                Wheel(-120);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1300));
                // Passes only if the flip landed on page 2 and the view sits at that page's top.
                A(v.Doc.View.CurrentPage == 2 && scroll.VerticalOffset <= 20.0,
                  "A 页底滚轮向下 → 第 2 页顶部（页=" + v.Doc.View.CurrentPage + " offset=" + scroll.VerticalOffset.ToString("F1") + "）");

                // === B：第 2 页在页顶，滚轮向上 → 第 1 页底部 ===
                Wheel(120);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1300));
                // The bottom of page 1 is the page height minus the viewport, floored at the 12px
                // margin. For example, 1010.4 − 600 = 410.4; with a page shorter than the viewport
                // at scale 1.25 it is 9.6.
                double expectSmax = Math.Max(12.0 / dpiS, page1H - viewport);
                // A 10px tolerance is allowed around that expected bottom offset.
                bool okC = v.Doc.View.CurrentPage == 1 && Math.Abs(scroll.VerticalOffset - expectSmax) <= 10.0;
                A(okC, "B 页顶滚轮向上 → 第 1 页底部（页=" + v.Doc.View.CurrentPage + " offset=" + scroll.VerticalOffset.ToString("F1") + " 期望≈" + expectSmax.ToString("F1") + "）");

                // === C：页中滚轮上下不翻页不缩放 ===
                scroll.ScrollToVerticalOffset(scroll.ScrollableHeight / 2.0);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                // From mid-page, one notch only scrolls. Zoom is compared to 1e-9, so any zoom
                // step at all fails the check.
                Wheel(-120); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300));
                bool okB1 = v.Doc.View.CurrentPage == 1 && Math.Abs(v.Doc.View.Zoom - zoom) < 1e-9;
                Wheel(120); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300));
                bool okB2 = v.Doc.View.CurrentPage == 1 && Math.Abs(v.Doc.View.Zoom - zoom) < 1e-9;
                A(okB1 && okB2, "C 页中滚轮上下不翻页不缩放（页=" + v.Doc.View.CurrentPage + " zoom=" + v.Doc.View.Zoom + "）");

                // === D：第一页向上 / 最后一页向下不循环 ===
                scroll.ScrollToVerticalOffset(0);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                // At offset 0 on page 1, a notch up must leave page 1 rather than wrap to the last
                // page.
                Wheel(120); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(500));
                bool okD1 = v.Doc.View.CurrentPage == 1;
                // The last page is scrolled to its bottom before the notch down, so the notch
                // would flip if flipping went past the end.
                v.GotoPage(v.Doc.PageCount, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1300));
                scroll.ScrollToVerticalOffset(scroll.ScrollableHeight);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                Wheel(-120); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(500));
                bool okD2 = v.Doc.View.CurrentPage == v.Doc.PageCount;
                A(okD1 && okD2, "D 第一页向上 / 最后一页向下自然停（页=" + v.Doc.View.CurrentPage + "，不循环）");

                // === E：100ms 冷却：5 格滚轮连发，每格都在底部 → 只翻 1 页 ===
                FieldInfo fFlipAt = typeof(PdfTabView).GetField("lastWheelFlipAt", BindingFlags.Instance | BindingFlags.NonPublic);
                // Resets to the bottom of page 1. The logged time since lastWheelFlipAt shows
                // whether an earlier flip could still be inside the cooldown.
                v.GotoPage(1, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1300));
                scroll.ScrollToVerticalOffset(scroll.ScrollableHeight);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                L("  [记录] E 前：页=" + v.Doc.View.CurrentPage + " offset=" + scroll.VerticalOffset.ToString("F1") + " 可滚=" + scroll.ScrollableHeight.ToString("F1")
                  + " 距上次翻页=" + (DateTime.Now - (DateTime)fFlipAt.GetValue(v)).TotalMilliseconds.ToString("F0") + "ms");
                // 5 格连发，中间不泵
                for (int i = 0; i < 5; i++) Wheel(-120);
                // Five notches go out with no pumping between them, so all of them arrive within
                // the 100ms cooldown, and this line records the state before the dispatcher runs.
                L("  [记录] E 后(未泵)：页=" + v.Doc.View.CurrentPage + " offset=" + scroll.VerticalOffset.ToString("F1"));
                // Eight snapshots, 400ms apart, are for diagnosis only. Only the final page check
                // below is asserted.
                for (int k = 1; k <= 8; k++)
                {
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(400));
                    L("  [记录] E后+" + (k * 400) + "ms：页=" + v.Doc.View.CurrentPage
                      + " offset=" + scroll.VerticalOffset.ToString("F1") + " 可滚=" + scroll.ScrollableHeight.ToString("F1")
                      + " canvas.H=" + ((Canvas)fCanvas.GetValue(v)).Height.ToString("F1"));
                }
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1300));
                A(v.Doc.View.CurrentPage == 2, "E 连发 5 格滚轮只翻 1 页（100ms 冷却；页=" + v.Doc.View.CurrentPage + "）");

                // === P1：中键平移生命周期 ===
                double zoomBeforePan = v.Doc.View.Zoom; int pageBeforePan = v.Doc.View.CurrentPage;
                // P1a 按下 → panning 启
                MidDown(); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                // The panning flag is read while the middle button is still down.
                bool p1_on = panBusy();
                // P1b 拖动
                MoveEv(); MoveEv();
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                // P1c 松开 → panning 止
                MidUp(); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                bool p1_off = !panBusy();
                // Requires panning to turn on at press and off at release, with page and zoom
                // unchanged by the drag.
                A(p1_on && p1_off && v.Doc.View.CurrentPage == pageBeforePan && Math.Abs(v.Doc.View.Zoom - zoomBeforePan) < 1e-9,
                  "P1 中键按住拖=平移管线（panning 启停 " + p1_on + "/" + p1_off + "，页/缩放不变，Diag 留证 pan-down btn=Middle）");

                // === P2：平移中滚轮不翻页，松开后恢复翻页 ===
                scroll.ScrollToVerticalOffset(scroll.ScrollableHeight);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                // Starts a pan from the page bottom, where a notch would normally flip.
                MidDown(); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100));
                bool pBusy = panBusy();
                Wheel(-120); Wheel(-120);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300));
                // Compared with the page from before P1, which P1 already asserted is unchanged.
                bool p2_frozen = v.Doc.View.CurrentPage == pageBeforePan;
                MidUp(); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(400));
                // After release, the view is returned to the bottom, and 600ms of waiting has
                // passed since the last wheel input. The next single notch should therefore flip;
                // the logged time since the last flip confirms this.
                scroll.ScrollToVerticalOffset(scroll.ScrollableHeight);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(200));
                bool pPanAfter = panBusy();
                int pagePanBefore = v.Doc.View.CurrentPage; double scrPanBefore = scroll.ScrollableHeight; double offPanBefore = scroll.VerticalOffset;
                L("  [记录] P2 末轮前：panning=" + pPanAfter + " 页=" + pagePanBefore + " offset=" + offPanBefore.ToString("F1")
                  + " 可滚=" + scrPanBefore.ToString("F1") + " 距上次翻页=" + (DateTime.Now - (DateTime)fFlipAt.GetValue(v)).TotalMilliseconds.ToString("F0") + "ms");
                Wheel(-120);
                L("  [记录] P2 末轮后(未泵)：页=" + v.Doc.View.CurrentPage + " offset=" + scroll.VerticalOffset.ToString("F1"));
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1300));
                int pagePanAfter = v.Doc.View.CurrentPage;
                // Any page change from the pre-pan page counts as a restored flip.
                bool pFlip = pagePanAfter != pageBeforePan;
                L("  [记录] P2 panning=" + pBusy + "→" + pPanAfter + " 页=" + pagePanBefore + "→" + pagePanAfter + " 可滚=" + scrPanBefore.ToString("F1") + " offset=" + offPanBefore.ToString("F1"));
                A(p2_frozen && pFlip, "P2 中键平移中滚轮不翻页（页=" + pageBeforePan + "），松开后普通滚轮恢复翻页（页=" + pagePanAfter + "）");

                // === P3：Ctrl 滚轮缩放未停稳时中键平移共存 ===
                double zoomBeforeCoexist = v.Doc.View.Zoom;
                // The zoom step and the press, move and release all run with no pumping between
                // them, so panning starts while the zoom is still pending.
                v.WheelZoomStep(true, 0.2, null);
                MidDown(); MoveEv(); MidUp();
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600));
                // Passes only if zoom rose by exactly 0.2 (within 1e-6), the mode is still
                // single-page, and panning has ended. For example, 1.5 goes to 1.7 and back to
                // 1.5.
                bool p3_coexist = Math.Abs(v.Doc.View.Zoom - (zoomBeforeCoexist + 0.2)) < 1e-6
                                  && v.Doc.View.Mode == ViewMode.Single && !panBusy();
                // 缩放往返：+0.2 → −0.2 ≈ 初值
                v.WheelZoomStep(false, 0.2, null);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600));
                // The round trip must return to the starting zoom.
                p3_coexist = p3_coexist && Math.Abs(v.Doc.View.Zoom - zoomBeforeCoexist) < 1e-6;
                A(p3_coexist, "P3 Ctrl 缩放未停稳立刻中键平移共存（zoom " + zoomBeforeCoexist.ToString("F1") + "→" + (zoomBeforeCoexist + 0.2).ToString("F1") + "→" + zoomBeforeCoexist.ToString("F1") + "，无异常）");

                // === F：连续视图 ===
                v.SetMode(ViewMode.Continuous); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                // Records the canvas and scroll range right after the switch to continuous mode.
                L("  [记录] F 进入连续后：mode=" + v.Doc.View.Mode + " canvas.H=" + ((Canvas)fCanvas.GetValue(v)).Height.ToString("F1") + " 可滚=" + scroll.ScrollableHeight.ToString("F1") + " offset=" + scroll.VerticalOffset.ToString("F1"));
                v.GotoPage(1, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1300));
                int pF1 = v.Doc.View.CurrentPage;
                // In continuous mode, three notches on page 1 must neither flip nor zoom. The zoom
                // is compared with the value captured after the initial zoom-in, which the P3
                // round trip restored.
                Wheel(-120); Wheel(-120); Wheel(-120);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300));
                int pF2 = v.Doc.View.CurrentPage;
                // 连续模式滚轮不翻页不缩放：停在第 1 页且 zoom 不变
                bool f1 = pF2 == 1 && Math.Abs(v.Doc.View.Zoom - zoom) < 1e-9;
                double offContBefore = scroll.VerticalOffset;
                // Ten steps of a quarter viewport move 2.5 viewports in total (e.g. 1500px for a
                // 600px viewport). This should cross into page 2, and the current page should then
                // follow the offset.
                for (int k = 0; k < 10; k++)
                {
                    scroll.ScrollToVerticalOffset(scroll.VerticalOffset + viewport * 0.25);
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                }
                L("  [记录] F 滚动10步后：offset=" + scroll.VerticalOffset.ToString("F1") + "（起 " + offContBefore.ToString("F1") + "）可滚=" + scroll.ScrollableHeight.ToString("F1") + " 页=" + v.Doc.View.CurrentPage + " canvas.H=" + ((Canvas)fCanvas.GetValue(v)).Height.ToString("F1"));
                int pF3 = v.Doc.View.CurrentPage;
                // 滚动自然跨页：至少到第 2 页，且 offset 前进
                bool f2 = pF3 >= 2 && scroll.VerticalOffset > offContBefore;
                // On the last page, three notches must leave the current page at the last page.
                v.GotoPage(v.Doc.PageCount, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1300));
                Wheel(-120); Wheel(-120); Wheel(-120);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300));
                int pF4 = v.Doc.View.CurrentPage;
                // 尾页自然停
                bool f3 = pF4 == v.Doc.PageCount;
                L("  [记录] F 页序列=" + pF1 + "→" + pF2 + "→" + pF3 + "→" + pF4 + " offset " + offContBefore.ToString("F1") + "→" + scroll.VerticalOffset.ToString("F1") + " zoom=" + v.Doc.View.Zoom);
                A(f1 && f2 && f3, "F 连续视图滚轮不翻转不缩放、滚动自然跨页、尾页自然停（页=" + pF4 + "）");

                // === G：Ctrl 滚轮缩放公共路径 +0.2/−0.2 往返 ===
                v.SetMode(ViewMode.Single); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1000));
                // Single-page mode is restored before the wheel-zoom round trip, so G uses the
                // same mode as P3.
                double zBefore = v.Doc.View.Zoom;
                v.WheelZoomStep(true, 0.2, null);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300));
                // Each step must change zoom by exactly 0.2, within 1e-6.
                bool g1 = Math.Abs(v.Doc.View.Zoom - (zBefore + 0.2)) < 1e-6;
                v.WheelZoomStep(false, 0.2, null);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300));
                bool g2 = Math.Abs(v.Doc.View.Zoom - zBefore) < 1e-6;
                A(g1 && g2, "G Ctrl 滚轮缩放公共路径 +0.2/−0.2 往返（zoom=" + v.Doc.View.Zoom + "）");

                // Normal completion. Closing triggers the Closed summary and shutdown.
                w.Close();
            }
            catch (Exception ex)
            {
                // If logging itself throws, a fixed marker line is appended to the file instead.
                try { L("SCROLLNEXT EXCEPTION：" + ex.GetType().Name + " " + ex.Message); }
                catch { try { File.AppendAllText(logPath, "SCROLLNEXT EXCEPTION-LOGFAIL\r\n", new UTF8Encoding(false)); } catch { } }
                // Close is guarded, so a failure while closing does not escape Run.
                code = 1; try { w.Close(); } catch { }
            }
        }
    }
}
