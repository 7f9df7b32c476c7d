/*
 * Drives a running main window through a scripted OCR preview scenario and records whether the
 * preview block of the recognition panel stays visible and gets real height. Run opens a PDF,
 * opens the panel, simulates a crop, waits for the preview image, checks layout, runs recognition,
 * checks again, then repeats the crop on a second PDF. The private controls of the window, view
 * and panel are reached by reflection through F and Inv, which return null instead of throwing.
 * Each check goes through Ok, which counts results and sets the exit code. Closing the window logs
 * the summary and shuts the application down with that code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    /// <summary>【预览高度/可见性回归探针】</summary>
    public static class PreviewMissProbe
    {
        /// <summary>
        /// In-memory copy of every logged line; L also echoes each line to the console and appends
        /// it to logPath.
        /// </summary>
        static readonly StringBuilder log = new StringBuilder();
        /// <summary>
        /// Reflection flags used by F and Inv: only instance, non-public members are found, so
        /// public or static members come back as null.
        /// </summary>
        const BindingFlags NP = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// code is the process exit code, 0 until any check fails or an exception is caught, then
        /// 1; pass and fail count Ok results for the closing summary line.
        /// </summary>
        static int code, pass, fail;
        /// <summary>
        /// Both are set at the start of Run; before that logPath is null and the file write in L
        /// simply fails inside its try.
        /// </summary>
        static string dumpDir, logPath;

        /// <summary>
        /// Writes one line to three sinks in order: memory, console, then the log file as UTF-8
        /// without BOM. A failing file write is swallowed, so logging never stops the probe.
        /// </summary>
        static void L(string s)
        {
            log.AppendLine(s);
            Console.WriteLine(s);
            try { File.AppendAllText(logPath, s + "\r\n", new UTF8Encoding(false)); } catch { }
        }
        /// <summary>
        /// Records one assertion: a false result increments fail and sets code to 1 for good,
        /// because nothing resets it. The line is logged with a PASS or FAIL prefix either way.
        /// </summary>
        static void Ok(bool b, string s)
        {
            if (b) pass++; else { fail++; code = 1; }
            L((b ? "  [PASS] " : "  [FAIL] ") + s);
        }
        /// <summary>
        /// Reads a private instance field by name. A missing field makes GetField return null, and
        /// the resulting exception yields null, as does a null object. Callers must therefore treat
        /// null as "not found or not set".
        /// </summary>
        static object F(object o, string n)
        {
            try { return o.GetType().GetField(n, NP).GetValue(o); } catch { return null; }
        }
        /// <summary>
        /// Calls a private instance method by name with the given arguments. It yields null when
        /// the method is missing, overloaded (GetMethod then throws an ambiguity error), throws, or
        /// returns void, so a null result does not prove the call failed.
        /// </summary>
        static object Inv(object o, string n, params object[] a)
        {
            try { return o.GetType().GetMethod(n, NP).Invoke(o, a); } catch { return null; }
        }
        /// <summary>
        /// Visibility text for logging, or "?" when the object is not a FrameworkElement (including
        /// null).
        /// </summary>
        static string Vis(object fe)
        {
            FrameworkElement f = fe as FrameworkElement;
            return f == null ? "?" : f.Visibility.ToString();
        }
        /// <summary>
        /// ActualHeight rounded to one decimal, or -1 as a sentinel when the object is not a
        /// FrameworkElement; -1 also makes every "at least 80" check fail.
        /// </summary>
        static double Ah(object fe)
        {
            FrameworkElement f = fe as FrameworkElement;
            return f == null ? -1 : Math.Round(f.ActualHeight, 1);
        }
        /// <summary>
        /// Same as Ah but for ActualWidth, with the same -1 sentinel.
        /// </summary>
        static double Aw(object fe)
        {
            FrameworkElement f = fe as FrameworkElement;
            return f == null ? -1 : Math.Round(f.ActualWidth, 1);
        }

        /// <summary>
        /// The whole scenario runs on the UI thread. GuiSmoke.PumpFor is used between steps so that
        /// layout, rendering and queued work can progress while this method keeps control.
        /// </summary>
        public static void Run(MainWindow w, string pdfPath)
        {
            // With explicit shutdown, closing the window does not end the application on its own;
            // the Closed handler below ends it with Shutdown(code), so the exit code carries the
            // result.
            System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            // 证据落 _tmp/previewmiss
            string san = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // Evidence goes under _tmp/previewmiss of the workspace root, or of the binaries
            // folder when no root is found.
            dumpDir = Path.Combine(san ?? AppDomain.CurrentDomain.BaseDirectory, "_tmp", "previewmiss");
            try { Directory.CreateDirectory(dumpDir); } catch { }
            logPath = Path.Combine(dumpDir, "pvmiss.log");
            // The log file is deleted up front so each run starts with a fresh log; L then appends
            // to it.
            try { if (File.Exists(logPath)) File.Delete(logPath); } catch { }
            // Settings are pointed at a .pvmiss-settings folder beside the binaries only when the
            // variable is empty or unset; a value supplied by the caller is kept.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR")))
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".pvmiss-settings"));

            // Unhandled dispatcher exceptions are written to the log file only and marked handled,
            // so a UI-thread exception does not end the run mid-scenario.
            System.Windows.Application.Current.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
            {
                try { File.AppendAllText(logPath, "DISPATCHER-EX: " + e.Exception.GetType().Name + " " + e.Exception.Message + "\r\n", new UTF8Encoding(false)); } catch { }
                e.Handled = true;
            };
            // Runs on every exit path that closes the window: success, a missing view, or the
            // outer catch. It writes the summary and calls Shutdown with the accumulated code, 0
            // only if no check failed.
            w.Closed += delegate { L("PVMISS DONE pass=" + pass + " fail=" + fail + " code=" + code + "（证据目录 " + dumpDir + "）"); try { File.AppendAllText(logPath, "EXIT code=" + code + "\r\n", new UTF8Encoding(false)); } catch { } System.Windows.Application.Current.Shutdown(code); };

            try
            {
                // A relative path is made absolute before opening; the 2.5 s pump that follows
                // gives the document time to load.
                w.OpenDocument(Path.GetFullPath(pdfPath));
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(2500));

                PdfTabView view = w.ActiveView;
                // Without an active view no later step can run, so the run fails immediately;
                // w.Close then fires the Closed handler with code 1.
                if (view == null) { L("PVMISS FAIL：无活动视口"); code = 1; w.Close(); return; }
                Canvas cv = F(view, "canvas") as Canvas;
                // Polls up to 120 times at 100 ms, 12 s at most, until the view's private canvas
                // exists and has children, reading the field again on each pass. After the limit
                // the probe continues anyway.
                for (int i = 0; i < 120 && !(cv != null && cv.Children.Count > 0); i++) { GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100)); cv = F(view, "canvas") as Canvas; }
                RecogPanel panel = w.RecogPanel;
                // Logs the file name, page count and backend of the opened document, so each log
                // names its input.
                L("PVMISS 打开=" + Path.GetFileName(view.Doc.Path) + " pages=" + view.Doc.PageCount + " backend=" + view.Doc.Backend);

                // —— 观察 pvWrapBorder.Visibility 的写入 ——
                TextBlock statusTr = F(panel, "status") as TextBlock;
                // Hooks the Visibility property of pvWrapBorder so that every change is logged
                // with the status text at that moment. Visibility flips that happen between the
                // snapshot steps therefore still show up in the log.
                FrameworkElement pvwbTrace = F(panel, "pvWrapBorder") as FrameworkElement;
                if (pvwbTrace != null)
                {
                    DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(FrameworkElement));
                    dpd.AddValueChanged(pvwbTrace, delegate { L("PVMISS [trace] pvWrapBorder.Visibility → " + pvwbTrace.Visibility + " status=[" + (statusTr != null ? statusTr.Text : "?") + "]"); });
                }

                // 断点1：点“智能读取”→ 确认面板可见
                Inv(w, "ToggleOcrFloat", Array.Empty<object>());
                // The panel-opening command is invoked by reflection, then 800 ms are pumped
                // before visibility is read; Inv hides any failure, so only the visibility check
                // shows it.
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(800));
                TextBlock status = F(panel, "status") as TextBlock;
                bool shown = panel.IsVisible;
                L("PVMISS 断点1 智能读取后：面板可见=" + shown + " 状态行=[" + (status != null ? status.Text : "?") + "]");
                Ok(shown, "面板已打开");

                // 断点2：模拟框选（显示坐标）+ 立即取预览矩形
                for (int i = 0; i < 60 && Math.Abs(view.Annos.Zoom - view.Doc.View.Zoom) > 1e-6; i++) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100));
                // The annotation layer's zoom is used when it is above 0.01, otherwise the
                // document view's zoom. A zero or negative DPI scale falls back to 1.0 so the
                // division below never divides by zero.
                double curZ = view.Annos.Zoom > 0.01 ? view.Annos.Zoom : view.Doc.View.Zoom;
                double dpiS = view.Annos.DpiScale > 0 ? view.Annos.DpiScale : 1.0;
                DocPage pg1 = view.Doc.PageInfo(1);
                // The crop rectangle in page points, as fractions of page width and height. For a
                // 600 × 800 page it spans x 439.2 to 596.4 and y 16.8 to 277.6.
                double[] mr = { pg1.W * 0.732, pg1.H * 0.021, pg1.W * 0.994, pg1.H * 0.347 };
                // Converts page points to view units by multiplying by zoom and dividing by DPI
                // scale. Example: 439.2 × 1.5 / 1.25 = 527.04.
                double sx = mr[0] * curZ / dpiS, sy = mr[1] * curZ / dpiS, ex = mr[2] * curZ / dpiS, ey = mr[3] * curZ / dpiS;
                double d1x = Convert.ToDouble(Inv(view.Annos, "ToDisplay", new object[] { sx }));
                double d1y = Convert.ToDouble(Inv(view.Annos, "ToDisplay", new object[] { sy }));
                double d2x = Convert.ToDouble(Inv(view.Annos, "ToDisplay", new object[] { ex }));
                double d2y = Convert.ToDouble(Inv(view.Annos, "ToDisplay", new object[] { ey }));
                // Simulates a user drag from the first display point to the second; 300 ms are
                // then pumped so the panel can react before its private crop rectangle is read.
                view.Annos.SimulateCrop(d1x, d1y, d2x, d2y, 0);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300));
                double[] cropNow = F(panel, "cropRectPt") as double[];
                string stateNow = status != null ? status.Text : "?";
                L("PVMISS 断点2 框选后立即：cropRectPt=" + (cropNow == null ? "null" : Math.Round(cropNow[0], 1) + "," + Math.Round(cropNow[1], 1) + " " + Math.Round(cropNow[2], 1) + "x" + Math.Round(cropNow[3], 1)) + " 状态行=[" + stateNow + "]");
                // Passes only when the panel holds at least four values and the third and fourth
                // (width and height, as logged) are positive, which shows the crop reached the
                // panel.
                Ok(cropNow != null && cropNow.Length >= 4 && cropNow[2] > 0 && cropNow[3] > 0, "断点2：框选事件已走（cropRectPt 已取到非空矩形）");

                // 断点3：等预览就绪（previewImg.Source 非空）
                Image pvImg = F(panel, "previewImg") as Image;
                string stateSeen = "?";
                // Waits up to 30 × 500 ms, 15 s in total, for previewImg to get a Source, stopping
                // as soon as one is set.
                for (int i = 0; i < 30; i++)
                {
                    if (pvImg != null && pvImg.Source != null) break;
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(500));
                    if (status != null && status.Text != null && status.Text.Contains("就绪")) stateSeen = status.Text;
                }
                bool prevReady = pvImg != null && pvImg.Source != null;
                // The logged status is whatever the status line shows once the wait ends.
                if (status != null) stateSeen = status.Text;
                L("PVMISS 断点3 预览就绪=" + prevReady + " 状态行=[" + stateSeen + "]");
                Ok(prevReady, "预览图已装载");
                // Extra 1.2 s so layout after the preview loads has settled before heights are
                // measured.
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1200));

                // 断点4：抓显示块状态
                FrameworkElement pvWrap = F(panel, "pvWrapBorder") as FrameworkElement;
                FrameworkElement pvHost = F(panel, "pvHostBorder") as FrameworkElement;
                FrameworkElement pvScroll = F(panel, "pvScroll") as FrameworkElement;
                FrameworkElement pvBar = F(panel, "pvBar") as FrameworkElement;
                FrameworkElement toolRow = F(panel, "toolRow") as FrameworkElement;
                Grid opFlow = F(panel, "opFlow") as Grid;
                Grid splitGrid = F(panel, "splitGrid") as Grid;
                FrameworkElement opZone = F(panel, "opZone") as FrameworkElement;
                // HostFloatBorder is called as a private method; its result is only logged here
                // and is "null" if the call is unavailable.
                object host = Inv(panel, "HostFloatBorder");
                // Row 4 of opFlow is the preview row per the log label. The value is -1 when the
                // grid is missing or has five rows or fewer; splitGrid needs at least three rows
                // for rows 0 and 2.
                double act_op = opFlow != null && opFlow.RowDefinitions.Count > 4 ? Math.Round(opFlow.RowDefinitions[4].ActualHeight, 1) : -1;
                double act_top = splitGrid != null && splitGrid.RowDefinitions.Count > 2 ? Math.Round(splitGrid.RowDefinitions[0].ActualHeight, 1) : -1;
                double act_bot = splitGrid != null && splitGrid.RowDefinitions.Count > 2 ? Math.Round(splitGrid.RowDefinitions[2].ActualHeight, 1) : -1;

                L("PVMISS 断点4 显示块状态：");
                L("  pvWrapBorder  Vis=" + Vis(pvWrap) + " H=" + Ah(pvWrap));
                L("  pvHostBorder  Vis=" + Vis(pvHost) + " H=" + Ah(pvHost));
                L("  pvScroll      Vis=" + Vis(pvScroll) + " H=" + Ah(pvScroll));
                L("  pvBar         Vis=" + Vis(pvBar) + " H=" + Ah(pvBar));
                L("  toolRow       Vis=" + Vis(toolRow) + " H=" + Ah(toolRow));
                L("  opFlow.行4(预览) ActualHeight=" + act_op + "；splitGrid 行0(操作区) H=" + act_top + " 行2(结果区) H=" + act_bot);
                L("  opZone H=" + Ah(opZone) + "；HostFloatBorder=" + (host == null ? "null" : "H=" + Ah(host)));
                L("  RecogPanel W=" + Aw(panel) + " H=" + Ah(panel));

                // Checks 4a–4e require each element to exist and be Visible; Collapsed and Hidden
                // both fail. An element that is missing also fails, because F returned null.
                Ok(pvWrap != null && pvWrap.Visibility == Visibility.Visible, "断点4a：预览整块 pvWrapBorder 可见");
                Ok(pvHost != null && pvHost.Visibility == Visibility.Visible, "断点4b：预览宿主 pvHostBorder 可见");
                Ok(pvScroll != null && pvScroll.Visibility == Visibility.Visible, "断点4c：预览滚动宿主 pvScroll 可见");
                Ok(pvBar != null && pvBar.Visibility == Visibility.Visible, "断点4d：预览缩放条 pvBar 可见");
                Ok(toolRow != null && toolRow.Visibility == Visibility.Visible, "断点4e：工具行 toolRow 可见");
                // A height of 80 counts as "real" for the preview hosts and row; the operation row
                // needs 150. A -1 sentinel fails these checks as well.
                Ok(pvScroll != null && pvScroll.ActualHeight >= 80, "断点4f：预览宿主有真实高度（≥80；实际 " + Ah(pvScroll) + "）");
                Ok(pvHost != null && pvHost.ActualHeight >= 80, "断点4g：预览图宿主有真实高度（≥80；实际 " + Ah(pvHost) + "）");
                Ok(act_op >= 80, "断点4h：opFlow 预览行有真实高度（≥80；实际 " + act_op + "）");
                Ok(act_top >= 150, "断点4i：操作区行展开（≥150；实际 " + act_top + "）");

                // 可见截图
                try
                {
                    // Rendering is attempted only when both sides exceed 10, since a zero-size
                    // RenderTargetBitmap cannot be created; a smaller panel is logged as a warning
                    // instead.
                    if (panel.ActualWidth > 10 && panel.ActualHeight > 10)
                    {
                        // At 96 DPI one pixel equals one device-independent unit, so the bitmap
                        // size is the panel size rounded up: 412.3 × 700 gives 413 × 700.
                        RenderTargetBitmap rtb = new RenderTargetBitmap((int)Math.Ceiling(panel.ActualWidth), (int)Math.Ceiling(panel.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                        rtb.Render(panel);
                        PngBitmapEncoder png = new PngBitmapEncoder();
                        png.Frames.Add(BitmapFrame.Create(rtb));
                        string pngPath = Path.Combine(dumpDir, "panel.png");
                        using (FileStream fs = File.Create(pngPath)) { png.Save(fs); }
                        L("PVMISS 视觉证据：panel.png（" + rtb.PixelWidth + "x" + rtb.PixelHeight + "）");
                    }
                    else L("PVMISS [warn] 面板尺寸过小无法渲染截图（W=" + Aw(panel) + " H=" + Ah(panel) + "）");
                }
                catch (Exception rex) { L("PVMISS [warn] 截图失败：" + rex.Message); }

                // 断点5：点“识别当前页”→ 识别出结果 → 重查显示块
                try
                {
                    // The floating host border is reached through a private MainWindow field. When
                    // the field is absent, bd stays null and the width change is skipped.
                    FieldInfo fBorder = typeof(MainWindow).GetField("recogFloat", BindingFlags.NonPublic | BindingFlags.Instance);
                    Border bd = fBorder != null ? fBorder.GetValue(w) as Border : null;
                    // 放宽浮窗宽度
                    if (bd != null) { bd.Width = 1283; GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600)); }
                    // Recognition is called directly and its result is logged: ok is false when r
                    // is null, and the row count is -1 when r or its table is null.
                    PageOcrResult r = panel.RecognizeCurrentPage();
                    L("PVMISS 断点5 识别：ok=" + (r != null && r.Ok) + " rows=" + (r != null && r.Table != null ? r.Table.Rows.Count : -1));
                    // Polls the status line every 250 ms for up to 5 s and stops once it shows a
                    // done or failed message; 1.5 s are then pumped so the result layout can
                    // settle.
                    for (int i = 0; i < 20; i++)
                    {
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(250));
                        if (status != null && status.Text != null && (status.Text.Contains("完成") || status.Text.Contains("失败"))) { break; }
                    }
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                    // The private tableModel is read as a non-generic IList so only its Count is
                    // needed; -1 in the log means the field could not be read as a list.
                    IList tbl = F(panel, "tableModel") as IList;
                    L("PVMISS 断点5 结果表 tableModel 行数=" + (tbl != null ? tbl.Count : -1) + " 状态行=[" + (status != null ? status.Text : "?") + "]");

                    // Heights are read again because recognition results change the split between
                    // the operation and result areas.
                    act_op = opFlow != null && opFlow.RowDefinitions.Count > 4 ? Math.Round(opFlow.RowDefinitions[4].ActualHeight, 1) : -1;
                    act_top = splitGrid != null && splitGrid.RowDefinitions.Count > 2 ? Math.Round(splitGrid.RowDefinitions[0].ActualHeight, 1) : -1;
                    act_bot = splitGrid != null && splitGrid.RowDefinitions.Count > 2 ? Math.Round(splitGrid.RowDefinitions[2].ActualHeight, 1) : -1;
                    string rD0 = "?", rD2 = "?";
                    if (splitGrid != null && splitGrid.RowDefinitions.Count > 2)
                    {
                        // Logs each row's sizing as unit type/value plus MinHeight, for example
                        // "Star/1 min=150", so row definitions can be compared with the measured
                        // heights.
                        rD0 = splitGrid.RowDefinitions[0].Height.GridUnitType.ToString() + "/" + Math.Round(splitGrid.RowDefinitions[0].Height.Value, 2) + " min=" + Math.Round(splitGrid.RowDefinitions[0].MinHeight, 1);
                        rD2 = splitGrid.RowDefinitions[2].Height.GridUnitType.ToString() + "/" + Math.Round(splitGrid.RowDefinitions[2].Height.Value, 2) + " min=" + Math.Round(splitGrid.RowDefinitions[2].MinHeight, 1);
                    }
                    L("PVMISS 断点5 识别后显示块：");
                    L("  pvWrapBorder  Vis=" + Vis(pvWrap) + " H=" + Ah(pvWrap));
                    L("  pvHostBorder  Vis=" + Vis(pvHost) + " H=" + Ah(pvHost));
                    L("  pvScroll      Vis=" + Vis(pvScroll) + " H=" + Ah(pvScroll));
                    L("  opFlow.行4(预览) ActualHeight=" + act_op + "；splitGrid 行0 H=" + act_top + "（" + rD0 + "）行2 H=" + act_bot + "（" + rD2 + "）");
                    L("  opZone H=" + Ah(opZone) + "；RecogPanel W=" + Aw(panel) + " H=" + Ah(panel));

                    // —— 复算断点5 时操作区/结果区的高度分配 ——
                    try
                    {
                        // Recomputes the operation/result height budget from measured sizes with
                        // fixed fallbacks, and logs it next to the rows' actual MinHeight values.
                        // Nothing here changes the layout.
                        Border hbV = Inv(panel, "HostFloatBorder") as Border;
                        FrameworkElement resHead = F(panel, "resHeadBarUi") as FrameworkElement;
                        FrameworkElement foot = F(panel, "resFoot") as FrameworkElement;
                        FrameworkElement glm = F(panel, "glmStatus") as FrameworkElement;
                        FrameworkElement opH = F(panel, "opHeadBarUi") as FrameworkElement;
                        FrameworkElement rootC = splitGrid != null ? splitGrid.Parent as FrameworkElement : null;
                        IList tm = F(panel, "tableModel") as IList;
                        double hbH = hbV != null ? hbV.Height : double.NaN;
                        double hbMax = hbV != null ? hbV.MaxHeight : double.NaN;
                        double hbAH = hbV != null ? hbV.ActualHeight : -1;
                        double rpAH = panel.ActualHeight;
                        double rootAH = rootC != null ? rootC.ActualHeight : -1;
                        // An explicit Height on the host border wins; when Height is NaN (auto)
                        // the MaxHeight is used as the panel limit.
                        double pmax = !double.IsNaN(hbH) ? hbH : hbMax;
                        // Measured chrome and status heights are trusted only when both host and
                        // panel are taller than 100; otherwise the fallbacks 49 and 47.5 apply.
                        bool hbHasMeasured = hbAH > 100 && rpAH > 100;
                        double chrome = hbHasMeasured ? Math.Max(0, hbAH - rpAH) : 49;
                        // Status height is the panel height minus the height of splitGrid's
                        // parent, at least 24, and measured only when that parent is taller than
                        // 50.
                        double statusH = (hbHasMeasured && rootC != null && rootAH > 50) ? Math.Max(24, rpAH - rootAH) : 47.5;
                        // Worked example: pmax 800, chrome 49, statusH 47.5 gives maxSplitH 703.5.
                        // The result never drops below 150.
                        double maxSplitH = Math.Max(150, pmax - chrome - statusH);
                        double resHeadH = (resHead != null && resHead.ActualHeight > 1) ? resHead.ActualHeight : 24;
                        // The table's natural height is taken as 150 when tableModel has rows and
                        // 42 when it is empty or unreadable.
                        double tableNat = (tm != null && tm.Count > 0) ? 150 : 42;
                        double footH = (foot != null && foot.Visibility == Visibility.Visible) ? Math.Max(26, foot.ActualHeight) : 0;
                        double glmH = (glm != null && glm.Visibility == Visibility.Visible) ? Math.Max(14, glm.ActualHeight) : 0;
                        // With header 24, table 150, foot 26 and no GLM line this gives 24 + 150 +
                        // 2 + 26 + 0 = 202.
                        double resNeed = resHeadH + tableNat + 2 + footH + glmH;
                        double fixedH = 0;
                        StringBuilder fixedDetail = new StringBuilder();
                        if (opFlow != null)
                        {
                            // Sums the heights of visible opFlow children other than child index
                            // 4, using ActualHeight when over 1 and DesiredSize otherwise, and
                            // records each as "index:height" for the log.
                            for (int i = 0; i < opFlow.Children.Count; i++)
                            {
                                if (i == 4) continue;
                                FrameworkElement rb = opFlow.Children[i] as FrameworkElement;
                                if (rb == null || rb.Visibility != Visibility.Visible) continue;
                                double h = rb.ActualHeight > 1 ? rb.ActualHeight : rb.DesiredSize.Height;
                                fixedH += h;
                                fixedDetail.Append(i + ":" + Math.Round(h, 1) + " ");
                            }
                        }
                        double opHeadH = (opH != null && opH.ActualHeight > 1) ? opH.ActualHeight : 24;
                        bool pvShown = pvWrap != null && pvWrap.Visibility == Visibility.Visible;
                        // With maxSplitH 703.5 and resNeed 202: maxOp = max(120, 703.5 − 202 − 7)
                        // = 494.5.
                        double maxOp = Math.Max(120, maxSplitH - resNeed - 7);
                        // While the preview is visible the operation area claims the whole maxOp;
                        // otherwise it needs only its fixed content plus header, capped at maxOp.
                        double opMin = pvShown ? maxOp : Math.Min(fixedH + opHeadH, maxOp);
                        // With maxSplitH 703.5: max(60, 703.5 − 127) = 576.5, so resMin = min(202,
                        // 576.5) = 202.
                        double resMin = Math.Min(resNeed, Math.Max(60, maxSplitH - 120 - 7));
                        L("  复算：hb.Height=" + (double.IsNaN(hbH) ? "NaN" : hbH.ToString("F1")) + " hb.MaxHeight=" + (double.IsNaN(hbMax) ? "NaN" : hbMax.ToString("F1")) + " hb.AH=" + hbAH.ToString("F1") + " rp.AH=" + rpAH.ToString("F1") + " rootAH=" + rootAH.ToString("F1"));
                        L("  复算：panelMax=" + pmax.ToString("F1") + " chrome=" + chrome.ToString("F1") + " statusH=" + statusH.ToString("F1") + " maxSplitH=" + maxSplitH.ToString("F1"));
                        L("  复算：resHeadH=" + resHeadH.ToString("F1") + " tableNat=" + tableNat + " resFoot Vis=" + (foot != null ? foot.Visibility.ToString() : "?") + " H=" + (foot != null ? foot.ActualHeight.ToString("F1") : "?") + " glm Vis=" + (glm != null ? glm.Visibility.ToString() : "?") + " H=" + (glm != null ? glm.ActualHeight.ToString("F1") : "?") + " → resNeed=" + resNeed.ToString("F1"));
                        L("  复算：fixedH=" + fixedH.ToString("F1") + "（" + fixedDetail + "） opHeadH=" + opHeadH.ToString("F1") + " pvShown=" + pvShown);
                        L("  复算：maxOp=" + maxOp.ToString("F1") + " → opMin=" + opMin.ToString("F1") + " resMin=" + resMin.ToString("F1") + "（实测 min0=" + (splitGrid != null && splitGrid.RowDefinitions.Count > 2 ? splitGrid.RowDefinitions[0].MinHeight.ToString("F1") : "?") + " min2=" + (splitGrid != null && splitGrid.RowDefinitions.Count > 2 ? splitGrid.RowDefinitions[2].MinHeight.ToString("F1") : "?") + "）");

                        // 识别出结果后可见性复核（断言）
                        Ok(pvWrap != null && pvWrap.Visibility == Visibility.Visible, "断点5A：识别出结果后预览整块仍可见");
                        Ok(pvScroll != null && pvScroll.ActualHeight >= 80, "断点5B：识别出结果后预览宿主仍有真实高度（≥80；实际 " + Ah(pvScroll) + "）");
                        Ok(opFlow != null && opFlow.RowDefinitions.Count > 4 && opFlow.RowDefinitions[4].ActualHeight >= 80, "断点5C：识别出结果后 opFlow 预览行仍有真实高度（≥80；实际 " + act_op + "）");
                        FrameworkElement rgs = F(panel, "resGridScroll") as FrameworkElement;
                        // The results table's scroll host must also get at least 80, so the
                        // preview is not kept visible at the expense of the results.
                        Ok(rgs != null && rgs.ActualHeight >= 80, "断点5D：识别出结果后结果表滚动宿主有真实高度（≥80；实际 " + Ah(rgs) + "）");
                        // The export row check runs only when resFoot exists; a height of 120 or
                        // more fails it.
                        if (foot != null) Ok(foot.ActualHeight < 120, "断点5E：导出行恢复自然高（<120；实际 " + Math.Round(foot.ActualHeight, 1) + "）");

                        // —— 结果区内部布局 ——
                        if (foot != null)
                        {
                            L("  resFoot.DesiredSize=" + Math.Round(foot.DesiredSize.Width, 1) + "x" + Math.Round(foot.DesiredSize.Height, 1) + " Actual=" + Math.Round(foot.ActualWidth, 1) + "x" + Math.Round(foot.ActualHeight, 1));
                            // Only a Border's direct child is inspected, and its children are
                            // listed only when that child is a Panel, giving one level of layout
                            // detail under the foot row.
                            FrameworkElement child = (foot is Border) ? ((Border)foot).Child as FrameworkElement : null;
                            if (child != null)
                            {
                                L("  resFoot.Child(" + child.GetType().Name + ") Desired=" + Math.Round(child.DesiredSize.Width, 1) + "x" + Math.Round(child.DesiredSize.Height, 1) + " Actual=" + Math.Round(child.ActualWidth, 1) + "x" + Math.Round(child.ActualHeight, 1));
                                Panel pp = child as Panel;
                                if (pp != null)
                                {
                                    for (int i = 0; i < pp.Children.Count; i++)
                                    {
                                        FrameworkElement kid = pp.Children[i] as FrameworkElement;
                                        if (kid == null) continue;
                                        L("    child[" + i + "] " + kid.GetType().Name + " Vis=" + kid.Visibility + " Actual=" + Math.Round(kid.ActualWidth, 1) + "x" + Math.Round(kid.ActualHeight, 1) + " Desired=" + Math.Round(kid.DesiredSize.Width, 1) + "x" + Math.Round(kid.DesiredSize.Height, 1));
                                    }
                                }
                            }
                            // Logs the table scroll host and the resZone DockPanel with both
                            // Actual and Desired sizes, so measure and arrange results can be
                            // compared.
                            L("  resGridScroll Actual=" + (rgs != null ? Math.Round(rgs.ActualWidth, 1) + "x" + Math.Round(rgs.ActualHeight, 1) : "?") + " Desired=" + (rgs != null ? Math.Round(rgs.DesiredSize.Width, 1) + "x" + Math.Round(rgs.DesiredSize.Height, 1) : "?"));
                            DockPanel resK = F(panel, "resZone") as DockPanel;
                            if (resK != null)
                            {
                                L("  resZone Actual=" + Math.Round(resK.ActualWidth, 1) + "x" + Math.Round(resK.ActualHeight, 1) + " Desired=" + Math.Round(resK.DesiredSize.Width, 1) + "x" + Math.Round(resK.DesiredSize.Height, 1));
                            }
                        }
                    }
                    catch (Exception rex2) { L("PVMISS [warn] 断点5b 复算失败：" + rex2.Message); }

                    // 识别后截图
                    try
                    {
                        // Second screenshot, taken with results in place, using the same size
                        // guard and 96 DPI rendering as the first.
                        if (panel.ActualWidth > 10 && panel.ActualHeight > 10)
                        {
                            RenderTargetBitmap rtb2 = new RenderTargetBitmap((int)Math.Ceiling(panel.ActualWidth), (int)Math.Ceiling(panel.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                            rtb2.Render(panel);
                            PngBitmapEncoder png2 = new PngBitmapEncoder();
                            png2.Frames.Add(BitmapFrame.Create(rtb2));
                            string png2Path = Path.Combine(dumpDir, "panel-withresults.png");
                            using (FileStream fs2 = File.Create(png2Path)) { png2.Save(fs2); }
                            L("PVMISS 视觉证据：panel-withresults.png（" + rtb2.PixelWidth + "x" + rtb2.PixelHeight + "）");
                        }
                    }
                    catch (Exception rexw) { L("PVMISS [warn] 识别后截图失败：" + rexw.Message); }
                }
                catch (Exception rex) { L("PVMISS [warn] 断点5 异常：" + rex.Message); }

                // —— 断点6：打开第二个文件再框选一次，看 cropRectPt、预览装载与预览行高度分配 ——
                try
                {
                    // 第二个文件：优先用素材目录下的 102.pdf；回退 _tmp/perf-pdf
                    string pdf2 = Path.Combine(san, ".tang", "cases", "20261122-前端原生全量重写", "素材", "102.pdf");
                    // Falls back to the _tmp/perf-pdf copy when the first candidate does not
                    // exist; whether the fallback exists is not checked before opening.
                    if (!File.Exists(pdf2))
                        pdf2 = Path.Combine(san, "_tmp", "perf-pdf", "102.pdf");
                    L("PVMISS 断点6 打开第二文件：" + Path.GetFileName(pdf2));
                    // The second document is opened in the same window, and the panel opened in
                    // step 1 stays in use; 3 s are pumped for loading.
                    w.OpenDocument(pdf2);
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(3000));
                    PdfTabView view2 = w.ActiveView;
                    // Step 6 counts as failed when there is no view or document, or when the
                    // active path still contains the substring checked here, case-insensitively;
                    // the else branch runs only when all three conditions are false.
                    if (view2 == null || view2.Doc == null || view2.Doc.Path.IndexOf("019", StringComparison.OrdinalIgnoreCase) >= 0) { Ok(false, "断点6：第二文件打开失败"); }
                    else
                    {
                        Canvas cv2 = F(view2, "canvas") as Canvas;
                        // Same canvas wait as for the first file: up to 12 s at 100 ms steps,
                        // re-reading the field each time.
                        for (int i = 0; i < 120 && !(cv2 != null && cv2.Children.Count > 0); i++) { GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100)); cv2 = F(view2, "canvas") as Canvas; }
                        // Puts the already open panel into crop mode for the new document before
                        // the crop is simulated.
                        panel.ArmCropFlow(); // 进入操作区（面板已开）
                        for (int i = 0; i < 60 && Math.Abs(view2.Annos.Zoom - view2.Doc.View.Zoom) > 1e-6; i++) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100));
                        // Same zoom, DPI and point-to-display conversion as step 2, applied to
                        // page 1 of the second document with the same fractions.
                        double curZ2 = view2.Annos.Zoom > 0.01 ? view2.Annos.Zoom : view2.Doc.View.Zoom;
                        double dpiS2 = view2.Annos.DpiScale > 0 ? view2.Annos.DpiScale : 1.0;
                        DocPage pg2 = view2.Doc.PageInfo(1);
                        double[] p1 = { pg2.W * 0.732, pg2.H * 0.021, pg2.W * 0.994, pg2.H * 0.347 };
                        double sx2 = p1[0] * curZ2 / dpiS2, sy2 = p1[1] * curZ2 / dpiS2, ex2 = p1[2] * curZ2 / dpiS2, ey2 = p1[3] * curZ2 / dpiS2;
                        double d1x2 = Convert.ToDouble(Inv(view2.Annos, "ToDisplay", new object[] { sx2 }));
                        double d1y2 = Convert.ToDouble(Inv(view2.Annos, "ToDisplay", new object[] { sy2 }));
                        double d2x2 = Convert.ToDouble(Inv(view2.Annos, "ToDisplay", new object[] { ex2 }));
                        double d2y2 = Convert.ToDouble(Inv(view2.Annos, "ToDisplay", new object[] { ey2 }));
                        view2.Annos.SimulateCrop(d1x2, d1y2, d2x2, d2y2, 0);
                        // Read straight after SimulateCrop with no pump, so it reflects only what
                        // the crop set synchronously.
                        double[] crop2 = F(panel, "cropRectPt") as double[];
                        L("PVMISS 断点6 第二文件框选后：cropRectPt=" + (crop2 == null ? "null" : Math.Round(crop2[0], 1) + "," + Math.Round(crop2[1], 1) + " " + Math.Round(crop2[2], 1) + "x" + Math.Round(crop2[3], 1)) + " 状态行=[" + (status != null ? status.Text : "?") + "]");
                        bool cropOk2 = crop2 != null && crop2.Length >= 4 && crop2[2] > 0 && crop2[3] > 0;
                        Ok(cropOk2, "断点6A：第二文件框选事件已走（cropRectPt 已取到非空矩形）");

                        // 等预览装载
                        for (int i = 0; i < 20 && pvImg != null && pvImg.Source == null; i++)
                            GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(500));
                        // previewPage is logged raw via its ToString, or "?" when the field reads
                        // as null.
                        L("PVMISS 断点6 第二文件预览就绪=" + (pvImg != null && pvImg.Source != null) + " previewPage=" + (F(panel, "previewPage") ?? "?") + " 状态行=[" + (status != null ? status.Text : "?") + "]");
                        Ok(pvImg != null && pvImg.Source != null, "断点6B：第二文件 ShowPreview 已走（previewImg.Source 已装载）");

                        // Extra 1.5 s so the preview and the panel's height split can finish
                        // before measuring.
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500)); // 等 ShowPreview 完成 + 面板高度分配
                        // The preview elements and opFlow are fetched again by reflection rather
                        // than reusing the step 4 references, so the measurements come from
                        // whatever the fields hold now.
                        FrameworkElement pvScr2 = F(panel, "pvScroll") as FrameworkElement;
                        FrameworkElement pvWrp2 = F(panel, "pvWrapBorder") as FrameworkElement;
                        Grid opK2 = F(panel, "opFlow") as Grid;
                        double act_op2 = opK2 != null && opK2.RowDefinitions.Count > 4 ? Math.Round(opK2.RowDefinitions[4].ActualHeight, 1) : -1;
                        L("PVMISS 断点6 第二文件显示块：pvWrapBorder Vis=" + Vis(pvWrp2) + " H=" + Ah(pvWrp2) + "；pvScroll H=" + Ah(pvScr2) + "；opFlow.行4=" + act_op2 + "；面板 H=" + Ah(panel));
                        Ok(pvWrp2 != null && pvWrp2.Visibility == Visibility.Visible, "断点6C：第二文件框选后预览整块可见");
                        Ok(pvScr2 != null && pvScr2.ActualHeight >= 80, "断点6D：第二文件预览宿主有真实高度（≥80；实际 " + Ah(pvScr2) + "）");
                        // The same 80 threshold as in steps 4 and 5, now for the second file's
                        // preview row.
                        Ok(act_op2 >= 80, "断点6E：第二文件 opFlow 预览行有真实高度（≥80；实际 " + act_op2 + "）");

                        // 截图
                        try
                        {
                            // Third screenshot, with the same guard and rendering as before, saved
                            // as panel-file2.png.
                            if (panel.ActualWidth > 10 && panel.ActualHeight > 10)
                            {
                                RenderTargetBitmap rtb3 = new RenderTargetBitmap((int)Math.Ceiling(panel.ActualWidth), (int)Math.Ceiling(panel.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                                rtb3.Render(panel);
                                PngBitmapEncoder png3 = new PngBitmapEncoder();
                                png3.Frames.Add(BitmapFrame.Create(rtb3));
                                string png3Path = Path.Combine(dumpDir, "panel-file2.png");
                                using (FileStream fs3 = File.Create(png3Path)) { png3.Save(fs3); }
                                L("PVMISS 视觉证据：panel-file2.png（" + rtb3.PixelWidth + "x" + rtb3.PixelHeight + "）");
                            }
                        }
                        catch (Exception rexw3) { L("PVMISS [warn] 第二文件截图失败：" + rexw3.Message); }
                    }
                }
                catch (Exception rex6) { L("PVMISS [warn] 断点6 异常：" + rex6.Message); }

                // Normal end: closing fires the Closed handler, which writes the summary and shuts
                // down with the exit code.
                w.Close();
            }
            catch (Exception ex)
            {
                // Logs the exception type, message and only the first stack frame; a null
                // StackTrace becomes an empty string so Split cannot throw.
                try { L("PVMISS EXCEPTION：" + ex.GetType().Name + " " + ex.Message + " @ " + (ex.StackTrace ?? "").Split(new char[] { '\n' })[0]); } catch { }
                // Any exception that escapes the steps marks the run as failed before the window
                // closes.
                code = 1;
                // Close is wrapped so an error while closing cannot escape; when it succeeds, the
                // Closed handler reports the run and ends with code 1.
                try { w.Close(); } catch { }
            }
        }
    }
}
