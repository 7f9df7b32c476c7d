/*
 * Checks box selection on the annotation canvas of an opened PDF in two ways, and both must pass
 * for exit code 0. First, points at 30% and 70% of the canvas, mapped into window coordinates,
 * must hit-test to the canvas itself. Second, raising down, move and up mouse events on the canvas
 * after arming crop mode must leave "框选：" in the recognition panel's status text. Open failure
 * jumps to Done, and the normal path falls through to it. There the log is written, the window is
 * closed and the application is shut down with the code.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    /// <summary>
    /// 框选命中回归
    /// (自检选项 --cropsim &lt;pdf&gt;)。
    /// 以「命中测试真相源」断言：画布内各探测点在 MainWindow 根的 InputHitTest 返回必须恰为画布本体
    /// （不得被上层截走）；随后从画布 RaiseEvent 真实鼠标事件，验证框选能产出矩形。
    /// </summary>
    public static class CropSim
    {
        public static void Run(MainWindow w, string pdfPath)
        {
            int code = 0;
            var log = new StringBuilder();
            Action<string> L = s => { log.AppendLine(s); Console.WriteLine(s); };
            try
            {
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                w.OpenDocument(Path.GetFullPath(pdfPath));
                PdfTabView view = w.ActiveView;
                if (view == null) { L("CROPSIM FAIL：打开失败"); code = 1; goto Done; }
                L("CROPSIM 打开=" + view.Doc.Path + " pages=" + view.Doc.PageCount);
                // 等渲染稳定（Annos 画布已有尺寸）
                for (int i = 0; i < 40 && view.Annos.ActualWidth < 100; i++)
                {
                    // Up to 40 rounds: each empty Background-priority invoke lets work queued at
                    // higher priority, such as layout, run first, then the thread sleeps 200 ms.
                    // The loop stops once the width reaches 100, after at most about 8 seconds,
                    // and otherwise carries on with whatever size the canvas has.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new Action(delegate { }),
                        System.Windows.Threading.DispatcherPriority.Background);
                    System.Threading.Thread.Sleep(200);
                }
                L("CROPSIM 画布尺寸=" + Math.Round(view.Annos.ActualWidth) + "x" + Math.Round(view.Annos.ActualHeight));
                w.RecogPanel.ArmCropFlow();   // 代操作：武装框选（模拟「开始框选」再画）
                L("CROPSIM 框选模式已武装 crop=" + view.Annos.CropArmed);
                // ---- ① 命中测试真相源（主判据）：命中必须恰为画布本体 ----
                // 从画布本体本地坐标 → 变换到窗口根坐标 → w.InputHitTest。
                bool allHit = true;
                // The same fraction applies to both axes, so the probes lie on the diagonal; an
                // 800x600 canvas gives points (240,180) and (560,420).
                double[] probes = { 0.3, 0.7 };   // 画布宽高的 30% / 70% 处
                foreach (double f in probes)
                {
                    double lx = view.Annos.ActualWidth * f;
                    double ly = view.Annos.ActualHeight * f;
                    string mapFault = null;
                    IInputElement mhit = null;
                    try
                    {
                        // TransformToAncestor throws when the canvas is not a descendant of the
                        // window; that is caught into mapFault, which fails this probe.
                        var tran = view.Annos.TransformToAncestor(w);
                        Point rootPt = tran.Transform(new Point(lx, ly));
                        mhit = w.InputHitTest(rootPt);
                        L("CROPSIM 命中测试[" + f + "] rootPt=" + Math.Round(rootPt.X, 1) + ","
                          + Math.Round(rootPt.Y, 1) + " hit=" + (mhit != null ? mhit.GetType().Name : "null"));
                    }
                    catch (Exception ex) { mapFault = ex.Message; L("CROPSIM 命中测试[" + f + "]异常：" + ex.Message); }
                    // Reference equality with the canvas is required, so a hit on an overlay above
                    // it or on any element inside it counts as a failure.
                    bool hitW = (mapFault == null && mhit == view.Annos);
                    if (!hitW) allHit = false;
                    L("CROPSIM 命中断言[" + f + "]=" + (hitW ? "PASS（命中 WeldLayer 本体，无上层拦截）"
                      : "FAIL（hit=" + (mhit != null ? mhit.GetType().Name : "null") + "）"));
                }
                // ---- ② 功能断言（辅）：从画布本体 RaiseEvent 按下/移动/松开 → 框选能产出矩形；
                //      状态行含「框选：」字样=通过。
                double x0 = view.Annos.ActualWidth * 0.3;
                double y0 = view.Annos.ActualHeight * 0.3;
                double x1 = view.Annos.ActualWidth * 0.7;
                double y1 = view.Annos.ActualHeight * 0.7;
                var p0 = new Point(x0, y0);
                var p1 = new Point(x1, y1);
                // The events are raised straight on the canvas with Source set to it, using the
                // primary mouse device and the current tick count. They reach the canvas's routed
                // handlers without going through window hit testing, which is why the hit test
                // above is the main criterion.
                var dnArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                { RoutedEvent = UIElement.MouseLeftButtonDownEvent, Source = view.Annos };
                view.Annos.RaiseEvent(dnArgs);
                var mvArgs = new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount)
                { RoutedEvent = UIElement.MouseMoveEvent, Source = view.Annos };
                view.Annos.RaiseEvent(mvArgs);
                var upArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                { RoutedEvent = UIElement.MouseLeftButtonUpEvent, Source = view.Annos };
                view.Annos.RaiseEvent(upArgs);
                L("CROPSIM 已发 按下/移动/松开");
                // Sleeping blocks this thread, so no dispatcher work queued on it runs during the
                // pause before the status text is read.
                System.Threading.Thread.Sleep(600);
                string status = "";
                // A missing panel or a throwing getter leaves status empty, which fails the
                // functional assertion instead of aborting the run.
                try { status = (w.RecogPanel != null) ? w.RecogPanel.StatusText : ""; } catch { }
                L("CROPSIM 状态行=" + status);
                bool funcOk = status.Contains("框选：");
                L(funcOk ? "CROPSIM 功能断言 PASS：框选事件链通（矩形已产生）" : "CROPSIM 功能断言 FAIL：框选矩形未产生（事件链断）");
                bool ok = allHit && funcOk;
                L(ok ? "CROPSIM PASS：真实命中链 + 框选功能双通过"
                     : ("CROPSIM FAIL：命中=" + allHit + " 功能=" + funcOk));
                if (!ok) code = 1;
            }
            catch (Exception ex) { L("CROPSIM FAIL：异常 " + ex.Message); code = 1; }
        Done:
            try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cropsim.log"), log.ToString() + "EXIT code=" + code + "\n", new UTF8Encoding(false)); } catch { }
            try { w.Close(); } catch { }
            Application.Current.Shutdown(code);
        }
    }
}
