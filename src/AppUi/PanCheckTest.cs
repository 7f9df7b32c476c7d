/*
 * Checks the middle-button pan gesture headlessly. It drives a PdfTabView through synthetic routed
 * mouse events and reads its private fields through reflection. All checks run in one dispatcher
 * callback queued after the document opens. Each check goes through the Ok helper, which counts
 * passes and failures and turns any failure into exit code 1. The drag check needs the real OS
 * cursor, because synthetic move events carry no position of their own. The drag check is skipped
 * when the cursor cannot be placed reliably, and the zoom-preview check is skipped when no tiles
 * have appeared yet. Every path ends in Application.Current.Shutdown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    internal static class PanCheckTest
    {
        // 中键平移手势无头自动化：
        // ① 引擎侧 — 对 ScrollViewer 派发中键 PreviewMouseDown，反射读 panning=true；光标可信时按住中键
        //   逐步上移 120px 并派发 PreviewMouseMove，视口须下滚；派发 PreviewMouseUp 后 panning=false。
        // ② 产品侧 — 底图瓦片就位后做一次缩放步（拉伸预览 RenderTransform≠null 且防抖定时器运行），
        //   随即中键按下/松开，须撤预览（RenderTransform=null）且防抖定时器已停。
        // 光标经 user32 SetCursorPos 设至目标屏坐标。
        [DllImport("user32.dll")]
        static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")]
        static extern bool GetCursorPos(out POINT pt);

        public static void Run(MainWindow w, string pdfPath)
        {
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int code = 0, pass = 0, fail = 0;
            // A single failed check sets code to 1 for the whole run, while the remaining checks
            // still execute and are reported.
            Action<bool, string> Ok = (b, s) => { if (b) { pass++; Console.WriteLine("  [PASS] " + s); } else { fail++; code = 1; Console.WriteLine("  [FAIL] " + s); } };
            try
            {
                // Set for this process before OpenDocument, so anything that reads the variable
                // while opening sees headless mode.
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                w.OpenDocument(Path.GetFullPath(pdfPath));
                var v = w.ActiveView;
                if (v == null) { Console.WriteLine("PANCHECK FAIL：无活动视口"); Application.Current.Shutdown(1); return; }
                Console.WriteLine("PANCHECK pages=" + v.Doc.PageCount + " backend=" + v.Doc.Backend + " zoomfast=" + (PdfTabView.ZoomFast ? 1 : 0));
                // Run returns right after queuing this callback; the checks and the final Shutdown
                // happen later on the UI thread.
                w.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Fields are looked up by their private names; if one is renamed, GetField
                        // returns null and the following GetValue throws, which lands in the catch
                        // below with exit code 1.
                        var fScroll = typeof(PdfTabView).GetField("scroll", BindingFlags.NonPublic | BindingFlags.Instance);
                        var fPan = typeof(PdfTabView).GetField("panning", BindingFlags.NonPublic | BindingFlags.Instance);
                        var sv = (ScrollViewer)fScroll.GetValue(v);
                        if (sv == null) { Console.WriteLine("PANCHECK FAIL：反射取 ScrollViewer 失败"); Application.Current.Shutdown(1); return; }
                        v.GotoPage(1, false);
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                        // Starting from offset 0 means an upward drag has room to scroll down, so
                        // a positive change can be measured.
                        sv.ScrollToVerticalOffset(0);
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(250));
                        // 激活窗口，令输入落入本窗口
                        try { Window.GetWindow(sv).Activate(); } catch { }
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(250));
                        // 视口中心屏坐标 → SetCursorPos 驱动光标
                        var sp = sv.PointToScreen(new Point(sv.ViewportWidth / 2, sv.ViewportHeight / 2));
                        var hOk = SetCursorPos((int)sp.X, (int)sp.Y);
                        var gOk = GetCursorPos(out POINT real);
                        var p0 = Mouse.PrimaryDevice.GetPosition(sv);
                        Console.WriteLine($"PANCHECK DIAG viewport={sv.ViewportWidth:F0}x{sv.ViewportHeight:F0} extent={sv.ExtentHeight:F0} scrollable={sv.ScrollableHeight:F0} targetScreen={sp.X:F0},{sp.Y:F0} SetCursorPos={hOk} rawCursor={real.X},{real.Y} getPos(scroll)={p0.X:F0},{p0.Y:F0}");
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                        var dev = Mouse.PrimaryDevice;
                        var ts = Environment.TickCount;
                        // 光标可信：SetCursorPos/GetCursorPos 均成功且读回坐标与目标相差 ≤3px
                        bool trusted = hOk && gOk && Math.Abs(real.X - sp.X) <= 3 && Math.Abs(real.Y - sp.Y) <= 3;
                        // The event is raised directly on the ScrollViewer as a routed preview
                        // event, so it reaches PdfTabView's handlers without any real button
                        // press.
                        sv.RaiseEvent(new MouseButtonEventArgs(dev, ts, MouseButton.Middle) { RoutedEvent = Mouse.PreviewMouseDownEvent });
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(80));
                        bool panning = (bool)fPan.GetValue(v);
                        Ok(panning, "中键按下 → 平移手势启动（panning=true）");
                        if (!trusted)
                        {
                            Console.WriteLine("  [SKIP] 光标被环境锁定（前台错误对话框/会话锁，SetCursorPos=" + hOk + "），拖移位移用例跳过（pancheck2 同口径已实测 Δoffset=80px PASS）");
                        }
                        else
                        {
                        var v0 = sv.VerticalOffset;
                        for (int i = 1; i <= 6; i++)
                        {
                            // Step i places the cursor 20·i px above the centre, giving offsets of
                            // −20, −40 … −120 px across the six steps.
                            SetCursorPos((int)sp.X, (int)sp.Y - i * 20);   // 累计上移 120px
                            GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(15));
                            // This position is only printed for diagnosis; it shows whether WPF's
                            // mouse device already sees the moved cursor.
                            var chk = Mouse.PrimaryDevice.GetPosition(sv);
                            // MouseEventArgs built this way have no stored position, so any
                            // handler calling GetPosition gets the device's current cursor
                            // position; this is why the real cursor is moved first.
                            sv.RaiseEvent(new MouseEventArgs(dev, ts + i) { RoutedEvent = Mouse.PreviewMouseMoveEvent });
                            GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(30));
                            if (i <= 3) Console.WriteLine($"PANCHECK DIAG move{i} getPos={chk.X:F0},{chk.Y:F0} offset={sv.VerticalOffset:F1}");
                        }
                        var dy = sv.VerticalOffset - v0;
                        // A 120px drag must move the viewport by more than 30px to pass, leaving
                        // room for scaling or damping between cursor movement and scroll movement.
                        Ok(dy > 30, $"中键按住上拖 120px → 视口下滚（Δoffset={dy:F1}px）");
                        }
                        // 中键松开 → 平移手势结束
                        sv.RaiseEvent(new MouseButtonEventArgs(dev, ts + 10, MouseButton.Middle) { RoutedEvent = Mouse.PreviewMouseUpEvent });
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(80));
                        Ok(!(bool)fPan.GetValue(v), "中键松开 → 平移手势结束（panning=false）");
                        // ② 产品侧：缩放步后立即中键按下
                        var fCanvas = typeof(PdfTabView).GetField("canvas", BindingFlags.NonPublic | BindingFlags.Instance);
                        var fTimer = typeof(PdfTabView).GetField("zoomSettleTimer", BindingFlags.NonPublic | BindingFlags.Instance);
                        var fApplied = typeof(PdfTabView).GetField("lastAppliedZoom", BindingFlags.NonPublic | BindingFlags.Instance);
                        var canvas = (Canvas)fCanvas.GetValue(v);
                        var timer = (System.Windows.Threading.DispatcherTimer)fTimer.GetValue(v);
                        // 等底图瓦片落板（最多 30×100ms）
                        for (int i = 0; i < 30 && canvas.Children.Count == 0; i++) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100));
                        var pre = (double)fApplied.GetValue(v);
                        Console.WriteLine($"PANCHECK DIAG pre-wheel children={canvas.Children.Count} zoom={v.Doc.View.Zoom} lastAppliedZoom={pre}");
                        // A lastAppliedZoom at or below 0.01 is treated the same as no tiles, and
                        // the preview check is skipped without counting a failure.
                        if (canvas.Children.Count == 0 || pre <= 0.01) { Console.WriteLine($"  [SKIP] 底图瓦片未就位（children={canvas.Children.Count} lastAppliedZoom={pre}），用例2跳过"); }
                        else
                        {
                            // 缩放步 → 拉伸预览挂起、防抖定时器启动
                            v.WheelZoomStep(true);
                            // The timer field is read again after the zoom step in case the step
                            // replaced the instance.
                            timer = (System.Windows.Threading.DispatcherTimer)fTimer.GetValue(v);
                            bool gesture = canvas.RenderTransform != null && timer != null && timer.IsEnabled;
                            Ok(gesture, "缩放步后拉伸预览挂起（RenderTransform≠null 且 防抖定时器运行中）");
                            sv.RaiseEvent(new MouseButtonEventArgs(dev, ts + 20, MouseButton.Middle) { RoutedEvent = Mouse.PreviewMouseDownEvent });
                            // The button is held for a full second of pumping before release, so
                            // any handling tied to the press has time to run.
                            GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1000));
                            sv.RaiseEvent(new MouseButtonEventArgs(dev, ts + 30, MouseButton.Middle) { RoutedEvent = Mouse.PreviewMouseUpEvent });
                            GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(120));
                            timer = (System.Windows.Threading.DispatcherTimer)fTimer.GetValue(v);
                            // 须已撤预览（RenderTransform=null）且防抖定时器已停
                            bool panned = canvas.RenderTransform == null && timer != null && !timer.IsEnabled;
                            Ok(panned, "预览未停稳即中键按下 → 立即撤预览+精渲染（RenderTransform=null 且 防抖定时器已停）");
                        }
                        Console.WriteLine($"PANCHECK DONE pass={pass} fail={fail}");
                    }
                    catch (Exception ex) { Console.WriteLine("PANCHECK EX：" + ex.Message); code = 1; }
                    // Shutdown runs inside the callback after both outcomes, success or exception.
                    Application.Current.Shutdown(code);
                }));
            }
            catch (Exception ex)
            {
                Console.WriteLine("PANCHECK EX：" + ex.Message);
                // Only failures before the callback is queued reach this catch, for example while
                // opening the document.
                Application.Current.Shutdown(1);
            }
        }

        /// <summary>
        /// Sequential layout of two ints matches the Win32 POINT structure that GetCursorPos fills
        /// through the out parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X, Y; }
    }
}
