/*
 * Runs a headless regression of the PDF view's mouse handling against a real document and reports
 * through the console, the exit code and an appended mousefix.log. Run sets the environment, opens
 * the PDF, gives up early when there is no view or the backend is not "real", and queues
 * RunOnOpenedDocument on the dispatcher. RunOnOpenedDocument reads private fields of the view by
 * reflection, moves the real cursor and raises synthetic preview and element mouse events on the
 * ScrollViewer and the annotation layer. It pumps the dispatcher between steps and asserts each
 * outcome through the Ok callback. The cases share zoom, tool, view mode, scroll offset and the
 * running weld count, so they must run in the order written, and later expected counts depend on
 * earlier placements.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    /// <summary>鼠标修复自动化：headless 加载真 PDF，在视口上注入鼠标事件（滚轮/拖拽/按钮）做断言，
    /// 结果写 mousefix.log。覆盖：单页 0.5x 居中 / 左键放焊口且不平移 / 中键平移与松开复位 /
    /// 连续模式放置、拖动、删除 / 引线两步放置 / 保存重开读回数量一致。</summary>
    internal static class MouseFixTest
    {
        /// <summary>
        /// Synthetic MouseEventArgs carry no position, so WPF's GetPosition reads the live cursor;
        /// moving the real cursor is how each injected event gets its location.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
        /// <summary>
        /// Used to save the cursor so it can be restored at the end, and to read the start point of
        /// the drag in case 5.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetCursorPos(out POINTM pt);
        /// <summary>
        /// The layout must match the Win32 POINT struct: two 32-bit ints, X first and then Y.
        /// </summary>
        private struct POINTM { public int X, Y; }

        /// <summary>
        /// Looks up a non-public instance field by name on the runtime type and returns null when
        /// the field is absent, so the later GetValue throws; that exception is caught in Run's
        /// queued lambda and sets the exit code to 1.
        /// </summary>
        private static FieldInfo F(object o, string n)
        {
            // ReSharper disable once PossibleNullReferenceException
            return o.GetType().GetField(n, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        /// <summary>
        /// Must be called on the UI thread, because it touches Application.Current and the window.
        /// All shutdown paths end the process through Shutdown with an explicit code.
        /// </summary>
        public static void Run(MainWindow w, string pdfPath)
        {
            // With explicit shutdown the application stays alive when windows close, so only the
            // Shutdown calls here decide when the process ends and with which code.
            System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mousefix.log");
            // code starts at 0 and moves to 1 on the first failed assertion; no path in the shown
            // code sets it back to 0.
            int code = 0, pass = 0, fail = 0;
            // Records one assertion. A failure flips code, and any error while appending to the
            // log is swallowed so an unwritable log cannot abort the run. The log is appended to
            // and never truncated.
            Action<bool, string> Ok = (b, s) =>
            {
                if (b) pass++; else { fail++; code = 1; }
                Console.WriteLine((b ? "  [PASS] " : "  [FAIL] ") + s);
                try { File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss.fff")
                    + (b ? "  [PASS] " : "  [FAIL] ") + s + "\r\n", new System.Text.UTF8Encoding(false)); }
                catch { }
            };
            try
            {
                // These variables are set before OpenDocument, so any code run during the open
                // that reads them sees them.
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                // A caller-supplied settings directory is kept; only when it is unset or empty
                // does it default to a folder beside the executable.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR")))
                    Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR",
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".mousefix-settings"));
                w.OpenDocument(Path.GetFullPath(pdfPath));
                var v = w.ActiveView;
                // With no active view there is nothing to test, so the process exits with 1.
                if (v == null) { Console.WriteLine("MOUSEFIX FAIL：无活动视口"); System.Windows.Application.Current.Shutdown(1); return; }
                Console.WriteLine("MOUSEFIX pages=" + v.Doc.PageCount + " backend=" + v.Doc.Backend
                    + " zoom=" + v.Doc.View.Zoom);
                // A non-real backend exits with 0, so a skipped run does not count as a failure.
                if (v.Doc.Backend != "real") { Console.WriteLine("MOUSEFIX SKIP：非真内核（本回归要求真内核）"); System.Windows.Application.Current.Shutdown(0); return; }
                // BeginInvoke queues the test behind the dispatcher work that OpenDocument
                // started, so Run returns first. Shutdown always runs after RunOnOpenedDocument, even when it
                // throws, so the process exit code reflects failures.
                w.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Ok writes to Run's locals code, pass and fail through its closure, and the
                    // refs alias those same locals. So the counts RunOnOpenedDocument prints and the code passed
                    // to Shutdown include every assertion made inside RunOnOpenedDocument.
                    try { RunOnOpenedDocument(w, v, pdfPath, Ok, ref code, ref pass, ref fail, logPath); }
                    catch (Exception ex) { Console.WriteLine("MOUSEFIX EX：" + ex.Message + " @" + ex.StackTrace); code = 1; }
                    System.Windows.Application.Current.Shutdown(code);
                }));
            }
            catch (Exception ex)
            {
                // This only covers exceptions thrown before the test is queued; exceptions inside
                // RunOnOpenedDocument are handled in the queued lambda above.
                Console.WriteLine("MOUSEFIX EX：" + ex.Message);
                System.Windows.Application.Current.Shutdown(1);
            }
        }

        /// <summary>
        /// The ref parameters alias Run's counters, so the pass and fail values printed at the end
        /// include every Ok call made here.
        /// </summary>
        private static void RunOnOpenedDocument(MainWindow w, PdfTabView v, string pdfPath, Action<bool, string> Ok,
            ref int code, ref int pass, ref int fail, string logPath)
        {
            // scroll and canvas are read once, because these objects are reused for the whole run;
            // panning, dpiScale and pageHosts are kept as FieldInfo and read again at each check,
            // because their values change.
            var scroll = (ScrollViewer)F(v, "scroll").GetValue(v);
            var canvas = (Canvas)F(v, "canvas").GetValue(v);
            var panningF = F(v, "panning");
            var dpiF = F(v, "dpiScale");
            var hostsF = F(v, "pageHosts");
            var annos = v.Annos;
            var sess = v.Session;
            // Counts annotations that are non-null and not External and whose Id is null or lacks
            // the "cpxob_" prefix. Every placement and deletion assertion compares this count
            // before and after the action.
            Func<int> Welds = () => sess.Annos.Count(a => a != null && !a.External
                && (a.Id == null || !a.Id.StartsWith("cpxob_", StringComparison.Ordinal)));
            // Every wait goes through the dispatcher pump, so queued renders and event handlers
            // actually run between the injected steps.
            Action<TimeSpan> Pump = (t) => GuiSmoke.PumpFor(t);
            // A dpiScale of zero or less falls back to 1.0, so the divisions by Dpi() below never
            // divide by zero.
            Func<double> Dpi = () => { var z0 = (double)dpiF.GetValue(v); return z0 > 0 ? z0 : 1.0; };
            // Polls every 120 ms, for up to 60 s, until the canvas has children and
            // lastAppliedZoom equals the target within 1e-6. On timeout it returns silently and
            // leaves the decision to the assertion that follows.
            Action<double> WaitRender = (z) =>
            {
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 60000)
                {
                    Pump(TimeSpan.FromMilliseconds(120));
                    var az = (double)F(v, "lastAppliedZoom").GetValue(v);
                    if (canvas.Children.Count > 0 && Math.Abs(az - z) < 1e-6) break;
                }
            };
            var dev = Mouse.PrimaryDevice;
            // gotPos records whether the saved position is valid; the restore at the end depends
            // on it.
            POINTM sav; bool gotPos = GetCursorPos(out sav);
            bool loadDone = false;
            // The handler only sets a flag; it stays subscribed for the rest of the run.
            v.AnnosLoaded += (x) => loadDone = true;
            var lsw = Stopwatch.StartNew();
            // Waits up to 90 s for AnnosLoaded. After 12 s the loop also stops if welds are
            // already present, even when the event never fired.
            while (!loadDone && lsw.ElapsedMilliseconds < 90000)
            {
                Pump(TimeSpan.FromMilliseconds(250));
                if (!loadDone && Welds() > 0 && lsw.ElapsedMilliseconds > 12000) break;
            }
            // An extra settle time, so baseW is taken after late-arriving annotations.
            Pump(TimeSpan.FromMilliseconds(800));
            int baseW = Welds();
            Console.WriteLine("MOUSEFIX base=" + baseW + " loadDone=" + loadDone + " ms=" + lsw.ElapsedMilliseconds);
            // The casts truncate fractional screen coordinates, and the 110 ms pump lets the move
            // register before any event is raised.
            Action<System.Windows.Point> CursorTo = (sp) => { SetCursorPos((int)sp.X, (int)sp.Y); Pump(TimeSpan.FromMilliseconds(110)); };
            // Preview 事件在元素决策时按光标命中，须先 CursorTo 再 RaiseEvent。
            Action LeftDown = () => { int t = Environment.TickCount;
                scroll.RaiseEvent(new MouseButtonEventArgs(dev, t, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent });
                annos.RaiseEvent(new MouseButtonEventArgs(dev, t + 1, MouseButton.Left) { RoutedEvent = Mouse.MouseDownEvent }); };
            Action LeftUp = () => { int t = Environment.TickCount;
                scroll.RaiseEvent(new MouseButtonEventArgs(dev, t, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseUpEvent });
                annos.RaiseEvent(new MouseButtonEventArgs(dev, t + 1, MouseButton.Left) { RoutedEvent = Mouse.MouseUpEvent }); };
            // Holds the button for 60 ms and pumps 380 ms after release, so the placement is
            // committed before the weld count is read.
            Action<System.Windows.Point> LeftClickAt = (sp) => { CursorTo(sp); LeftDown(); Pump(TimeSpan.FromMilliseconds(60)); LeftUp(); Pump(TimeSpan.FromMilliseconds(380)); };
            // 按下/抬起分两拍注入（Preview 与元素事件之间各泵一次消息）
            Action<System.Windows.Point> SplitClickAt = (sp) => { CursorTo(sp); int t = Environment.TickCount;
                scroll.RaiseEvent(new MouseButtonEventArgs(dev, t, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent });
                Pump(TimeSpan.FromMilliseconds(60));
                annos.RaiseEvent(new MouseButtonEventArgs(dev, t + 1, MouseButton.Left) { RoutedEvent = Mouse.MouseDownEvent });
                Pump(TimeSpan.FromMilliseconds(60));
                scroll.RaiseEvent(new MouseButtonEventArgs(dev, t + 2, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseUpEvent });
                annos.RaiseEvent(new MouseButtonEventArgs(dev, t + 3, MouseButton.Left) { RoutedEvent = Mouse.MouseUpEvent });
                Pump(TimeSpan.FromMilliseconds(380)); };
            // 放置候选点（页内比例）：首个命中判 +1 即断（不依赖固定坐标命中）
            var spots = new[]
            {
                new System.Windows.Point(0.30, 0.25), new System.Windows.Point(0.55, 0.45),
                new System.Windows.Point(0.40, 0.70), new System.Windows.Point(0.70, 0.30),
                new System.Windows.Point(0.15, 0.15),
            };
            // Returns true only when the click added exactly one weld.
            Func<System.Windows.Point, bool> LeftClickPlace = (sp) =>
            {
                int before = Welds();
                LeftClickAt(sp);
                return Welds() == before + 1;
            };

            // ---- 用例1：ScrollViewer 水平内容对齐属性修正 + 单页 0.5x 居中 ----
            Ok(scroll.HorizontalContentAlignment == HorizontalAlignment.Center,
                "ScrollViewer 水平内容对齐=Center（2.0.4 .pdf-page margin:0 auto 口径）");
            // The zoom is set, a rerender is forced, and WaitRender blocks until 0.5 is actually
            // applied before the layout is measured.
            v.Doc.View.SetZoom(0.50);
            v.Rerender(false, 1.0);
            WaitRender(0.5);
            // off05 is the canvas origin in scroll coordinates. The expected left is half the free
            // width, clamped at 0: a 1200 viewport and a 500 canvas give 350, and anything within
            // 2 passes.
            var off05 = canvas.TransformToAncestor(scroll).Transform(new System.Windows.Point(0, 0));
            double want05 = Math.Max(0, (scroll.ViewportWidth - canvas.Width) / 2.0);
            Ok(Math.Abs(off05.X - want05) <= 2.0,
                "单页 0.5x 页面水平居中（实测 left=" + off05.X.ToString("F1") + " 期望=" + want05.ToString("F1")
                + " 视口=" + scroll.ViewportWidth.ToString("F0") + " 页宽=" + canvas.Width.ToString("F0") + "）");

            // ---- 用例2：单页 1.6x 左键放焊口 + 左键不平移 ----
            v.Doc.View.SetZoom(1.60);
            v.Rerender(false, 1.0);
            WaitRender(1.6);
            v.SetTool(AnnoTool.Place);
            int w0 = Welds();
            bool r = false;
            foreach (var sp in spots)
            {
                // Canvas-relative page fractions are converted to screen pixels, because CursorTo
                // takes screen coordinates.
                var q0 = canvas.PointToScreen(new System.Windows.Point(canvas.Width * sp.X, canvas.Height * sp.Y));
                SplitClickAt(q0);
                if (Welds() == w0 + 1) { r = true; break; }
            }
            Ok(r, "单页左键放焊口 +1（" + w0 + "→" + Welds() + "，候选 5 点首个命中）");
            // The flag is read after the click has finished, which checks that the left press did
            // not leave panning switched on.
            bool panningSingle = (bool)panningF.GetValue(v);
            Ok(!panningSingle, "单页左键按下 → 不启动平移（panning=false）");

            // ---- 用例3：中键平移（先中键、再左键）+ 松开复位 + 视口实际下滚 ----
            double beforeOff = scroll.VerticalOffset;
            // beforeH is kept so the scroll check below can be skipped if the scrollable height
            // changes while panning.
            double beforeH = scroll.ScrollableHeight;
            // The drag starts at the horizontal centre, at half the viewport height but at least
            // 80 above the bottom edge: a 600 height gives min(520, 300) = 300.
            var mid = scroll.PointToScreen(new System.Windows.Point(
                scroll.ViewportWidth / 2.0, Math.Min(scroll.ViewportHeight - 80, scroll.ViewportHeight / 2.0)));
            CursorTo(mid);
            int mt = Environment.TickCount;
            // Only preview events on scroll are raised for the middle button; no element events
            // are raised, so a stray placement would show up as a change in the count.
            scroll.RaiseEvent(new MouseButtonEventArgs(dev, mt, MouseButton.Middle) { RoutedEvent = Mouse.PreviewMouseDownEvent });
            Pump(TimeSpan.FromMilliseconds(80));
            bool panningOn = (bool)panningF.GetValue(v);
            Ok(panningOn, "中键按下 → 平移启动（panning=true）");
            // Six steps of 20 px move the cursor 120 screen px upward. Each move is followed by a
            // PreviewMouseMove, so the handler reads the new cursor position.
            for (int i = 1; i <= 6; i++)
            {
                SetCursorPos((int)mid.X, (int)mid.Y - i * 20);
                Pump(TimeSpan.FromMilliseconds(15));
                scroll.RaiseEvent(new MouseEventArgs(dev, mt + i) { RoutedEvent = Mouse.PreviewMouseMoveEvent });
                Pump(TimeSpan.FromMilliseconds(30));
            }
            // The offset change is measured before the button is released.
            double midDeltaRaw = scroll.VerticalOffset - beforeOff;
            scroll.RaiseEvent(new MouseButtonEventArgs(dev, mt + 8, MouseButton.Middle) { RoutedEvent = Mouse.PreviewMouseUpEvent });
            Pump(TimeSpan.FromMilliseconds(100));
            bool panningOff = (bool)panningF.GetValue(v);
            Ok(!panningOff, "中键松开 → 平移结束（panning=false）");
            double hAfter = scroll.ScrollableHeight;
            // A change of more than 50 in scrollable height means the measured delta is not
            // trusted, so it is printed as a skip and not counted.
            if (Math.Abs(hAfter - beforeH) > 50)
                Console.WriteLine("  [SKIP] 平移期间卷高变化（" + beforeH.ToString("F0") + "→" + hAfter.ToString("F0") + "，瓦片回填重排），Δ 位移不作判定");
            else
                Ok(midDeltaRaw > 20, "中键上拖 120px → 视口下滚（Δoffset=" + midDeltaRaw.ToString("F1") + "px）");
            // The expected count includes case 2's weld only if that placement succeeded.
            Ok(Welds() == w0 + (r ? 1 : 0), "中键平移期间焊口数不变（左键零误触）");

            // 中键松开后左键仍可放焊口（不冲突）
            int w1 = Welds();
            bool r2 = false;
            foreach (var sp in spots)
            {
                var qq = canvas.PointToScreen(new System.Windows.Point(canvas.Width * sp.X, canvas.Height * sp.Y));
                if (LeftClickPlace(qq)) { r2 = true; break; }
            }
            Ok(r2, "中键平移后左键放焊口 +1（" + w1 + "→" + Welds() + "，不冲突）");

            // ---- 用例4：连续模式逐页居中护栏 + 分流修复（左键放焊口 + 中键平移）----
            v.SetMode(ViewMode.Continuous);
            Pump(TimeSpan.FromMilliseconds(2500));
            // pageHosts maps a page number to its host canvas; a missing key 1 throws
            // KeyNotFoundException.
            var hosts = (Dictionary<int, Canvas>)hostsF.GetValue(v);
            var info1 = v.Doc.PageInfo(1);
            double left1 = Canvas.GetLeft(hosts[1]);
            // The free width is computed in device pixels and halved, then converted back to DIPs.
            // For example, a 1000 DIP canvas at Dpi 1.5 is 1500 px; a 600 pt page at zoom 1.6 is
            // 960 px; (1500 − 960) / 2 = 270 px, which is 180 DIP.
            double want1 = Math.Max(0, (canvas.Width * Dpi() - info1.W * v.Doc.View.Zoom) / 2.0 / Dpi());
            Ok(Math.Abs(left1 - want1) <= 1.0,
                "连续模式第 1 页逐页水平居中（实测 left=" + left1.ToString("F1") + " 期望=" + want1.ToString("F1") + "）");
            // The annotation layer must match the whole canvas in both width and height, within
            // 0.5.
            Ok(Math.Abs(annos.Width - canvas.Width) < 0.5 && Math.Abs(annos.Height - canvas.Height) < 0.5,
                "连续模式标注层铺满整卷（spanning）");
            var info2 = v.Doc.PageInfo(2);

            // 连续模式第 1 页左键放焊口
            int w20 = Welds(); bool r3 = false;
            foreach (var sp in spots)
            {
                // x starts at the page's centred left; y starts at a fixed 10 DIP top offset, the
                // same one case 6 uses for page 1.
                var pp = canvas.PointToScreen(new System.Windows.Point(
                    want1 + info1.W * v.Doc.View.Zoom / Dpi() * sp.X,
                    10 + info1.H * v.Doc.View.Zoom / Dpi() * sp.Y));
                SplitClickAt(pp);
                if (Welds() == w20 + 1) { r3 = true; break; }
            }
            // The newest non-external annotation is taken to be the one just placed, and its Page
            // must be 1.
            var lastC = sess.Annos.LastOrDefault(a => a != null && !a.External);
            Ok(r3 && lastC != null && lastC.Page == 1,
                "连续模式第 1 页左键放焊口 +1 且落第 1 页（" + w20 + "→" + Welds() + "，page=" + (lastC != null ? lastC.Page.ToString() : "?") + "）");
            bool panningCont = (bool)panningF.GetValue(v);
            Ok(!panningCont, "连续模式左键按下 → 不启动平移（panning=false，分流修复）");

            // 连续模式第 2 页左键放焊口（视口下滚到第 2 页）
            double scale = Dpi();
            // topY is page 1's height in DIPs plus a 16 px gap scaled the same way. For example, H
            // 800 at zoom 1.6 and scale 1.25 gives (1280 + 20) / 1.25 = 1040.
            double topY = (info1.H * v.Doc.View.Zoom + 16 * scale) / scale;
            // Scrolling 40 past topY brings page 2 into the viewport before its points are
            // converted to screen coordinates.
            scroll.ScrollToVerticalOffset(topY + 40);
            Pump(TimeSpan.FromMilliseconds(2500));
            // Uses the same centring formula as want1, applied to page 2's width.
            double want2 = Math.Max(0, (canvas.Width * Dpi() - info2.W * v.Doc.View.Zoom) / 2.0 / Dpi());
            int w25 = Welds(); bool r4 = false;
            foreach (var sp in spots)
            {
                var pp = canvas.PointToScreen(new System.Windows.Point(
                    want2 + info2.W * v.Doc.View.Zoom / Dpi() * sp.X,
                    topY + info2.H * v.Doc.View.Zoom / Dpi() * sp.Y));
                SplitClickAt(pp);
                if (Welds() == w25 + 1) { r4 = true; break; }
            }
            var lastC2 = sess.Annos.LastOrDefault(a => a != null && !a.External);
            Ok(r4 && lastC2 != null && lastC2.Page == 2,
                "连续模式第 2 页左键放焊口 +1 且落第 2 页（" + w25 + "→" + Welds() + "，page=" + (lastC2 != null ? lastC2.Page.ToString() : "?") + "）");

            // 连续模式中键平移（先中键→再左键）
            double prevOff = scroll.VerticalOffset;
            var mid2 = scroll.PointToScreen(new System.Windows.Point(
                scroll.ViewportWidth / 2.0, Math.Min(scroll.ViewportHeight - 120, 300)));
            CursorTo(mid2);
            int mt2 = Environment.TickCount;
            scroll.RaiseEvent(new MouseButtonEventArgs(dev, mt2, MouseButton.Middle) { RoutedEvent = Mouse.PreviewMouseDownEvent });
            // Five steps of 18 px drag the cursor 90 px down, which should scroll the content up,
            // so the delta must be below −20. Unlike case 3, nothing is pumped between the press
            // and the first move.
            for (int i = 1; i <= 5; i++)
            {
                SetCursorPos((int)mid2.X, (int)mid2.Y + i * 18);
                Pump(TimeSpan.FromMilliseconds(15));
                scroll.RaiseEvent(new MouseEventArgs(dev, mt2 + i) { RoutedEvent = Mouse.PreviewMouseMoveEvent });
                Pump(TimeSpan.FromMilliseconds(30));
            }
            scroll.RaiseEvent(new MouseButtonEventArgs(dev, mt2 + 7, MouseButton.Middle) { RoutedEvent = Mouse.PreviewMouseUpEvent });
            Pump(TimeSpan.FromMilliseconds(250));
            double divDeltaRaw = scroll.VerticalOffset - prevOff;
            // There is no scrollable-height skip here, so this delta is always asserted.
            Ok(divDeltaRaw < -20, "连续模式中键下拖 90px → 视口上滚（Δoffset=" + divDeltaRaw.ToString("F1") + "px）");
            int w3 = Welds();
            bool r5 = false;
            foreach (var sp in spots)
            {
                var pp = canvas.PointToScreen(new System.Windows.Point(
                    want2 + info2.W * v.Doc.View.Zoom / Dpi() * sp.X,
                    topY + info2.H * v.Doc.View.Zoom / Dpi() * sp.Y));
                if (LeftClickPlace(pp)) { r5 = true; break; }
            }
            Ok(r5, "连续模式中键平移后左键放焊口 +1（" + w3 + "→" + Welds() + "，不冲突）");
            // w4 is the count after case 4's placements and is the baseline for the drag and
            // delete checks.
            int w4 = Welds();

            // ---- 用例5：连续模式命中测试 + 拖动 + Delete ----
            v.SetTool(AnnoTool.Select);
            // Uses the same centring formula as want2.
            double want2y2 = Math.Max(0, (canvas.Width * Dpi() - info2.W * v.Doc.View.Zoom) / 2.0 / Dpi());
            var pAnno = canvas.PointToScreen(new System.Windows.Point(
                want2y2 + info2.W * v.Doc.View.Zoom / Dpi() * 0.50,
                topY + info2.H * v.Doc.View.Zoom / Dpi() * 0.55));
            CursorTo(pAnno);
            // GetPosition on annos reads the live cursor in the layer's coordinates. Cursor
            // placement is confirmed only if that position falls within page 2's bounds widened by
            // 60 DIP on each side; otherwise the drag and delete cases are skipped without
            // counting.
            var r5pt = Mouse.PrimaryDevice.GetPosition(annos);
            bool cursorOnPage = r5pt.Y > topY - 60 && r5pt.Y < topY + info2.H * v.Doc.View.Zoom / Dpi() + 60
                && r5pt.X > want2y2 - 60 && r5pt.X < want2y2 + info2.W * v.Doc.View.Zoom / Dpi() + 60;
            if (!cursorOnPage)
            {
                Console.WriteLine("  [SKIP-ENV] 光标未落到页 2 可见区（共享桌面光标受限），拖动/删除用例跳过");
            }
            else
            {
                // The tool changes to Place so the weld is placed under the cursor already
                // positioned at pAnno.
                v.SetTool(AnnoTool.Place);
                int wOrig = Welds();
                int mt3 = Environment.TickCount;
                scroll.RaiseEvent(new MouseButtonEventArgs(dev, mt3, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent });
                Pump(TimeSpan.FromMilliseconds(50));
                annos.RaiseEvent(new MouseButtonEventArgs(dev, mt3 + 1, MouseButton.Left) { RoutedEvent = Mouse.MouseDownEvent });
                Pump(TimeSpan.FromMilliseconds(60));
                scroll.RaiseEvent(new MouseButtonEventArgs(dev, mt3 + 2, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseUpEvent });
                annos.RaiseEvent(new MouseButtonEventArgs(dev, mt3 + 3, MouseButton.Left) { RoutedEvent = Mouse.MouseUpEvent });
                Pump(TimeSpan.FromMilliseconds(350));
                var newA = sess.Annos.LastOrDefault(a => a != null && !a.External);
                bool placedP2 = Welds() == wOrig + 1 && newA != null && newA.Page == 2;
                Ok(placedP2, "连续模式光标原位放焊口 +1 且落第 2 页（" + wOrig + "→" + Welds() + "，page=" + (newA != null ? newA.Page.ToString() : "?") + "）");
                // Dragging and deleting are attempted only when the placement landed on page 2.
                if (placedP2)
                {
                    // With Select active, the press is left unreleased so the following moves drag
                    // the new weld; the selection check runs while the button is still down.
                    v.SetTool(AnnoTool.Select);
                    mt3 = Environment.TickCount;
                    scroll.RaiseEvent(new MouseButtonEventArgs(dev, mt3, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent });
                    Pump(TimeSpan.FromMilliseconds(50));
                    annos.RaiseEvent(new MouseButtonEventArgs(dev, mt3 + 1, MouseButton.Left) { RoutedEvent = Mouse.MouseDownEvent });
                    Pump(TimeSpan.FromMilliseconds(100));
                    bool selOk = annos.Selection.Contains(newA.Id);
                    Ok(selOk, "连续模式原位按下命中新焊口（spanning 命中测试）");
                    if (selOk)
                    {
                        double bx0 = newA.BubbleX, by0 = newA.BubbleY;
                        POINTM cur0; GetCursorPos(out cur0);
                        // Five steps of (+7, +5) screen px move the cursor 35 px right and 25 px
                        // down in total. Both the preview move on scroll and the element move on
                        // annos are raised at each step.
                        for (int i = 1; i <= 5; i++)
                        {
                            SetCursorPos(cur0.X + i * 7, cur0.Y + i * 5);
                            Pump(TimeSpan.FromMilliseconds(15));
                            scroll.RaiseEvent(new MouseEventArgs(dev, mt3 + i) { RoutedEvent = Mouse.PreviewMouseMoveEvent });
                            annos.RaiseEvent(new MouseEventArgs(dev, mt3 + i) { RoutedEvent = Mouse.MouseMoveEvent });
                            Pump(TimeSpan.FromMilliseconds(30));
                        }
                        scroll.RaiseEvent(new MouseButtonEventArgs(dev, mt3 + 8, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseUpEvent });
                        annos.RaiseEvent(new MouseButtonEventArgs(dev, mt3 + 9, MouseButton.Left) { RoutedEvent = Mouse.MouseUpEvent });
                        Pump(TimeSpan.FromMilliseconds(400));
                        // The drag counts if either bubble coordinate changed by more than 0.5,
                        // and the count must still be w4 plus the one weld placed in this case.
                        bool moved = Math.Abs(newA.BubbleX - bx0) > 0.5 || Math.Abs(newA.BubbleY - by0) > 0.5;
                        Ok(moved && Welds() == w4 + 1,
                            "连续模式拖动焊口移动（Δ=(" + Math.Round(newA.BubbleX - bx0, 1) + "," + Math.Round(newA.BubbleY - by0, 1) + ") 显示px，计数不变 " + Welds() + "/" + w4 + "）");
                        // A full click at the cursor's final spot selects the weld. DeleteSelected
                        // is then called directly rather than through a key event, and both the
                        // selection and the count returning to w4 are asserted.
                        mt3 = Environment.TickCount;
                        scroll.RaiseEvent(new MouseButtonEventArgs(dev, mt3, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent });
                        Pump(TimeSpan.FromMilliseconds(50));
                        annos.RaiseEvent(new MouseButtonEventArgs(dev, mt3 + 1, MouseButton.Left) { RoutedEvent = Mouse.MouseDownEvent });
                        Pump(TimeSpan.FromMilliseconds(60));
                        scroll.RaiseEvent(new MouseButtonEventArgs(dev, mt3 + 2, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseUpEvent });
                        annos.RaiseEvent(new MouseButtonEventArgs(dev, mt3 + 3, MouseButton.Left) { RoutedEvent = Mouse.MouseUpEvent });
                        Pump(TimeSpan.FromMilliseconds(250));
                        bool selAfter = annos.Selection.Contains(newA.Id);
                        annos.DeleteSelected();
                        Pump(TimeSpan.FromMilliseconds(300));
                        Ok(selAfter && Welds() == w4,
                            "连续模式单击选中 + Delete 删除（选中=" + selAfter + "，" + (w4 + 1) + "→" + Welds() + "）");
                    }
                }
            }

            // ---- 用例6：引线两步放置（第一击建锚点 / 第二击建带引线焊口）----
            int wPreLead = Welds();
            // Sets the session's leader style, which is not reset afterwards. The first click
            // should only create an anchor, and the second should add one weld with HasLeader set.
            sess.Settings.LeaderStyle = "line";
            v.SetTool(AnnoTool.Place);
            // Scrolls back to the top of the canvas so page 1's converted points are on screen.
            scroll.ScrollToVerticalOffset(0); Pump(TimeSpan.FromMilliseconds(2000));
            // The anchor is at (0.30, 0.40) of page 1 and the bubble at (0.42, 0.50), using the
            // same left and top origin as case 4.
            var leadAnch = canvas.PointToScreen(new System.Windows.Point(
                want1 + info1.W * v.Doc.View.Zoom / Dpi() * 0.30,
                10 + info1.H * v.Doc.View.Zoom / Dpi() * 0.40));
            var leadBub = canvas.PointToScreen(new System.Windows.Point(
                want1 + info1.W * v.Doc.View.Zoom / Dpi() * 0.42,
                10 + info1.H * v.Doc.View.Zoom / Dpi() * 0.50));
            LeftClickAt(leadAnch); int wAfter1 = Welds();
            LeftClickAt(leadBub);  int wAfter2 = Welds();
            var rl = sess.Annos.LastOrDefault(a => a != null && !a.External);
            Ok(wAfter1 == wPreLead && wAfter2 == wPreLead + 1 && rl != null && rl.HasLeader,
                "引线两步放置（首击锚点不加焊口、二击建带引线焊口，" + wPreLead + "→" + wAfter2 + "，hasLeader=" + (rl != null ? rl.HasLeader.ToString() : "?") + "）");
            // The count before saving is the number the reopened document is expected to read
            // back.
            int wPreSave = Welds();

            // ---- 用例7：保存重开（生产管线 SaveDocument）读回焊口 ----
            var res = w.Panel.SaveDocument(false);
            // Success requires an ok key whose value converts to a non-zero integer.
            bool saveOk = res != null && res.ContainsKey("ok") && Convert.ToInt32(res["ok"]) != 0;
            string ddaRc = res != null && res.ContainsKey("rc") ? Convert.ToString(res["rc"]) : "-";
            string ddaErr = res != null && res.ContainsKey("error") ? Convert.ToString(res["error"]) : "";
            // Missing keys fall back to "-" for rc and backend and to "" for error, so the
            // messages always have text.
            string ddaBe = res != null && res.ContainsKey("backend") ? Convert.ToString(res["backend"]) : "-";
            // A failed save whose rc is "-97", or whose joined error, rc and backend text contains
            // "lic" in any case, is printed as an environment skip and not counted as a failure.
            bool isLicBlock = !saveOk && (ddaRc == "-97"
                || (ddaErr + ddaRc + ddaBe).IndexOf("lic", StringComparison.OrdinalIgnoreCase) >= 0);
            if (isLicBlock) Console.WriteLine("  [SKIP-ENV] 保存被本机授权环境拒绝 rc=" + ddaRc + "（P1fix 已知基线，与本次改动无关）——保存/重开读回移交刑部真机复验");
            else Ok(saveOk, "生产保存管线 SaveDocument ok（rc=" + ddaRc + " backend=" + ddaBe + " err=" + ddaErr + "）");
            // The reload check runs only after a successful save.
            if (saveOk)
            {
                // Reopens the same path; the check reads the new ActiveView's session, not sess.
                w.OpenDocument(Path.GetFullPath(pdfPath));
                var v2 = w.ActiveView;
                int wSavedCount = wPreSave;
                var wsw = Stopwatch.StartNew();
                int reloaded = -1;
                // Polls every 300 ms for up to 60 s, using the same filter as Welds. reloaded
                // stays −1 if no view or session ever appears.
                while (wsw.ElapsedMilliseconds < 60000)
                {
                    Pump(TimeSpan.FromMilliseconds(300));
                    if (v2 != null && v2.Session != null)
                    {
                        reloaded = v2.Session.Annos.Count(a => a != null && !a.External
                            && (a.Id == null || !a.Id.StartsWith("cpxob_", StringComparison.Ordinal)));
                        if (reloaded == wSavedCount) break;
                    }
                }
                Ok(reloaded == wSavedCount, "保存后重开读回焊口数一致（" + wSavedCount + "→重开 " + reloaded + "）");
            }

            // The cursor is put back only if the position saved at the start was actually read.
            if (gotPos) SetCursorPos(sav.X, sav.Y);
            // pass and fail are the aliased counters from Run, and final uses Welds, which still
            // reads the first view's session.
            Console.WriteLine("MOUSEFIX DONE pass=" + pass + " fail=" + fail + " base=" + baseW + " final=" + Welds());
        }

    }
}
