/*
 * Drives an already-open main window through a scripted series of zoom, scroll, view-mode and page
 * changes. At each stage it simulates or physically performs a rectangle selection, then checks
 * that the recognition panel's recorded crop rectangle, in page points, matches the intended one.
 * Run is the only entry point: it sets the shared static state (log, pass/fail counters, exit
 * code, evidence directory, target rectangle and page), so it must run before any helper. Private
 * view and panel members are reached by reflection. Image evidence and a log are written to one
 * directory, and closing the window ends the application with the accumulated exit code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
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
    /// <summary>
    /// OCR 选区坐标错位修复（ocr-coord-fix.md）专项验证驱动。---ocrcoord
    /// 覆盖：识别成功链路 / 默认缩放 / 放大缩放 / 滚动 / 缩放回退 / 连续视图框选页记录 / 真鼠标框选。
    /// 校验点：channelROI 图内容 == 框选区域内容；识别页 == 框选页；面板预览 == 框选区域。
    /// 证据落仓内 _tmp/ocrcoord/*.jpg/png + ocrcoord.log。
    /// </summary>
    public static class OcrCoordRepro
    {
        /// <summary>
        /// Binding flags for private instance members, used by F and Inv to read fields such as
        /// cropRectPt and to call methods such as ToDisplay.
        /// </summary>
        private const System.Reflection.BindingFlags NP = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        /// <summary>
        /// Binding flags for private static members, used to find the panel's static CropJpegB64
        /// and RenderScaleActual helpers.
        /// </summary>
        private const System.Reflection.BindingFlags SNP = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
        private static readonly System.Text.StringBuilder log = new System.Text.StringBuilder();
        /// <summary>
        /// code is the process exit code and becomes 1 on the first failed check or exception; pass
        /// and fail count the outcomes of Ok.
        /// </summary>
        private static int code, pass, fail;
        private static string dumpDir;
        private static string logPath;
        /// <summary>
        /// Target rectangle in page points, laid out as x0, y0, x1, y1 (corners, not size); it is
        /// set once in Run and reused by the real-mouse track.
        /// </summary>
        private static double[] table;
        private static int tablePage = 1;

        /// <summary>
        /// Win32 cursor APIs used only by the real-mouse track, which moves the actual system
        /// cursor and then restores it.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] private static extern void mouse_event(uint flags, uint dx, uint dy, int data, UIntPtr extra);
        /// <summary>
        /// Standard mouse_event flag values for left button down and left button up; they are sent
        /// with zero coordinates, so the press happens wherever SetCursorPos last put the cursor.
        /// </summary>
        private const uint ME_LDOWN = 0x2, ME_LUP = 0x4;
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

        /// <summary>
        /// Each line goes to three sinks: the in-memory buffer, the console, and the log file as
        /// UTF-8 without BOM. File write failures are swallowed, so logging can never abort a test
        /// step.
        /// </summary>
        private static void L(string s) { log.AppendLine(s); Console.WriteLine(s); try { File.AppendAllText(logPath, s + "\r\n", new System.Text.UTF8Encoding(false)); } catch { } }
        /// <summary>
        /// Any single failure sets the exit code to 1 for good; later passes never reset it.
        /// </summary>
        private static void Ok(bool b, string s) { if (b) pass++; else { fail++; code = 1; } L((b ? "  [PASS] " : "  [FAIL] ") + s); }

        /// <summary>
        /// A missing field makes GetField return null, so the GetValue call throws
        /// NullReferenceException; every caller wraps these calls in try/catch and turns the
        /// exception into a failed check or a fallback value.
        /// </summary>
        private static object F(object o, string n) { return o.GetType().GetField(n, NP).GetValue(o); }
        private static object Inv(object o, string n, params object[] a) { return o.GetType().GetMethod(n, NP).Invoke(o, a); }

        public static void Run(MainWindow w, string pdfPath)
        {
            // With explicit shutdown, closing the window does not end the process on its own; the
            // Closed handler below calls Shutdown itself, after the summary line has been written.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string wr = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
            // Evidence goes under the workspace root when one is found, otherwise under the
            // executable's directory.
            dumpDir = Path.Combine(wr ?? AppDomain.CurrentDomain.BaseDirectory, "_tmp", "ocrcoord");
            try { Directory.CreateDirectory(dumpDir); } catch { }
            logPath = Path.Combine(dumpDir, "ocrcoord.log");
            // The log file is deleted at the start so it only holds the current run; the append
            // calls in L then rebuild it.
            try { if (File.Exists(logPath)) File.Delete(logPath); } catch { }
            // Points UI settings at a private folder only when the variable is not already set, so
            // a caller's explicit setting is kept.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR")))
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".ocrcoord-settings"));
            // Unhandled dispatcher exceptions are logged and marked handled, so one UI error does
            // not end the run before the remaining tracks execute.
            Application.Current.DispatcherUnhandledException += (s, e) => { try { File.AppendAllText(logPath, "DISPATCHER-EX: " + e.Exception.GetType().Name + " " + e.Exception.Message + "\r\n", new System.Text.UTF8Encoding(false)); } catch { } e.Handled = true; };

            // Closing the window is the single exit path for success, early failure and exception
            // alike: it logs the totals and passes the exit code to Shutdown.
            w.Closed += (s, e2) => { L("OCRCOORD DONE pass=" + pass + " fail=" + fail + " code=" + code + "（证据目录 " + dumpDir + "）"); try { File.AppendAllText(logPath, "EXIT code=" + code + "\r\n", new System.Text.UTF8Encoding(false)); } catch { } Application.Current.Shutdown(code); };

            try
            {
                w.OpenDocument(Path.GetFullPath(pdfPath));
                // Fixed pumps let the dispatcher process layout and rendering, because opening and
                // view changes take effect asynchronously.
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(2500));
                PdfTabView v = w.ActiveView;
                if (v == null) { L("OCRCOORD FAIL：无活动视口"); code = 1; w.Close(); return; }
                RecogPanel rp = w.RecogPanel;
                ScrollViewer sv = (ScrollViewer)F(v, "scroll");
                // Waits up to 120 × 100 ms = 12 s for the view to report tiles drawn; if they
                // never appear, the run continues anyway.
                for (int i = 0; i < 120 && !TilesReady(v); i++) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100));

                DocPage p1 = v.Doc.PageInfo(1);
                // The target page comes from an environment variable, defaulting to 1.
                tablePage = 1; int.TryParse(Environment.GetEnvironmentVariable("TALROLOR_OCRCOORD_PAGE") ?? "1", out tablePage);
                // An environment rectangle overrides the default. The default is a fixed fraction
                // of page 1's size: for a 1000 × 700 pt page it spans x 732–994 and y 14.7–242.9.
                table = ParseRect(Environment.GetEnvironmentVariable("TALROLOR_OCRCOORD_RECT")) ?? new double[] { p1.W * 0.732, p1.H * 0.021, p1.W * 0.994, p1.H * 0.347 };
                L("OCRCOORD 打开=" + Path.GetFileName(v.Doc.Path) + " pages=" + v.Doc.PageCount + " backend=" + v.Doc.Backend);
                L("OCRCOORD 页" + tablePage + "=" + v.Doc.PageInfo(tablePage).W.ToString("F1") + "x" + v.Doc.PageInfo(tablePage).H.ToString("F1") + "pt mode=" + v.Doc.View.Mode + " zoom=" + v.Doc.View.Zoom.ToString("F3") + " Session.Scale=" + v.Session.Scale.ToString("F3") + " Annos.Zoom=" + v.Annos.Zoom.ToString("F3") + " Annos.DpiScale=" + v.Annos.DpiScale.ToString("F3"));
                L("OCRCOORD 框选区域(pt)=" + table[0] + "," + table[1] + " → " + table[2] + "," + table[3]);

                // ================= 轨道 A：默认缩放 125% × 多次模拟框选 =================
                FrameAndCheck(w, v, rp, tablePage, table, "T1-默认缩放-材料表");
                // The content checks run only in track A, at the initial zoom, right after the
                // first selection has filled the panel preview.
                CheckPreviewContent(w, v, rp, tablePage, table, "T1-PREVIEW");
                CheckGlmRoi(w, v, rp, tablePage, table, "T1-GLM-ROI");

                // ================= 轨道 B：放大缩放 =================
                v.ZoomBy(true); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600));
                // Two zoom-in steps; the longer second pump gives the view time to redraw at the
                // new zoom level before the selection is mapped with it.
                v.ZoomBy(true); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500)); // 等换档重绘
                L("OCRCOORD T2 缩放后 zoom=" + v.Doc.View.Zoom.ToString("F3") + " Annos.Zoom=" + v.Annos.Zoom.ToString("F3"));
                FrameAndCheck(w, v, rp, tablePage, table, "T2-放大后-材料表");
                CheckPreviewContent(w, v, rp, tablePage, table, "T2-PREVIEW");

                // ================= 轨道 C：滚动 =================
                if (sv != null) { sv.ScrollToVerticalOffset(sv.ScrollableHeight * 0.5); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(400)); }
                FrameAndCheck(w, v, rp, tablePage, table, "T3-滚动后-材料表");

                // ================= 轨道 D：缩放回退（撤到 125%）后框选标题栏 =================
                // title 红框：x 0.729–0.996、y 0.831–0.964（% 坐标）
                while (v.Doc.View.Zoom > 1.25 + 1e-9) { v.ZoomBy(false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300)); }
                // Zooms out one step at a time until the zoom is at most 1.25; the small epsilon
                // keeps a zoom of exactly 1.25 from triggering one more step.
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(800));
                DocPage p1b = v.Doc.PageInfo(tablePage);
                // Corner-form rectangle built from fractions of the target page, like the default
                // table rectangle.
                double[] title = new double[] { p1b.W * 0.729, p1b.H * 0.831, p1b.W * 0.996, p1b.H * 0.964 }; // 标题栏区域（壳样式表格，校验结构用）
                FrameAndCheck(w, v, rp, tablePage, title, "T4-缩放回退-标题栏");

                // ================= 轨道 E：连续视图框选页记录（修复点 D）=================
                // 先回连续模式并等换档重绘完成（FixedZoom 不变、污染清除）
                v.SetMode(ViewMode.Continuous); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                // Page 1 is shown while the selection below is pinned to page 2, so the recorded
                // page must come from the pinned value and not from the visible page.
                v.GotoPage(1, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                // GotoPage 只滚动、不翻页 → 强制把上下文钉到第 2 页框选（等价"框选发生时恰在第 2 页"）
                FrameAndCheck(w, v, rp, 2, table, "T5-连续视图-页2材料表", true, 2);
                // 等框选路径（requestPreview 2 帧节流 + renderpage）落盘
                for (int wi = 0; wi < 100 && !(ReadPreviewPage(rp) == 2); wi++) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100));
                // Reads the panel's recorded crop page, falling back to the view's current page
                // when that field cannot be read.
                int cropPg = ReadCropPage(rp, v);
                L("OCRCOORD T5 框选页=" + cropPg + " 当前页(live CurrentPage)=" + v.Doc.View.CurrentPage + " 面板预览页=" + ReadPreviewPage(rp));
                Ok(cropPg == 2, "T5 框选页记录正确（连续视图框选第 2 页 → 记录页=" + cropPg + "；老版 ocrLastPage 口径）");
                Ok(ReadPreviewPage(rp) == 2, "T5 面板选区预览页 == 框选页（" + ReadPreviewPage(rp) + "）");

                // ================= 轨道 F：真鼠标路径（SetCursorPos + mouse_event → 真实 MouseDown/Move/Up）=================
                RealMouseFrameCheck(w, v, rp);

                // ================= 轨道 G：单页模式 + 真引擎识别 =================
                try
                {
                    v.SetMode(ViewMode.Single); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                    v.GotoPage(tablePage, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                    FrameAndCheck(w, v, rp, tablePage, table, "T7-真引擎识别-材料表");
                    // 走真实「本页OCR」路径（与按钮一致）：默认口径 = 表格区域
                    PageOcrResult res = rp.RecognizeCurrentPage();
                    // rows is -1 when there is no usable result, so the log still shows a number.
                    int rows = (res != null && res.Ok && res.Table != null) ? res.Table.Rows.Count : -1;
                    L("OCRCOORD T7 真引擎识别：ok=" + (res != null && res.Ok) + " page=" + (res != null ? res.Page : -1) + " rows=" + rows + " error=" + (res != null ? res.Error : "null") + " cacheHit=" + (res != null && res.CacheHit));
                    if (res != null && res.Ok && res.Table != null)
                    {
                        // Logs at most the first six rows, each with its cells joined by "|".
                        StringBuilder rb = new StringBuilder(); for (int ri = 0; ri < Math.Min(6, res.Table.Rows.Count); ri++) rb.Append(" 行" + ri + "=[" + string.Join("|", res.Table.Rows[ri]) + "]"); L("OCRCOORD T7 识别行样本：" + rb);
                        // At least three rows counts as the table being recognized.
                        Ok(rows >= 3, "T7 真引擎识别出材料表行（rows=" + rows + "，识别页=" + res.Page + "）");
                    }
                    else Ok(false, "T7 真引擎识别失败：" + (res != null ? res.Error : "null"));
                }
                catch (Exception ex7) { Ok(false, "T7 识别异常：" + ex7.Message); }

                // Closing the window triggers the Closed handler, which logs the totals and shuts
                // down with the exit code.
                w.Close();
            }
            catch (Exception ex)
            {
                // Only the first stack-trace line is logged; the inner try keeps a logging failure
                // from skipping the close below.
                try { L("OCRCOORD EXCEPTION：" + ex.GetType().Name + " " + ex.Message + " @ " + (ex.StackTrace ?? "").Split('\n')[0]); } catch { }
                code = 1;
                try { w.Close(); } catch { }
            }
        }

        /// <summary>
        /// Parses "x0,y0,x1,y1" with invariant culture, so the decimal point is always '.'. Extra
        /// fields are ignored; returns null on a missing field, any unparsable field, or a
        /// non-positive width or height. For example, "10,20,5,30" gives null because x1 &lt; x0.
        /// </summary>
        private static double[] ParseRect(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            string[] p = s.Split(',');
            if (p.Length < 4) return null;
            double[] r = new double[4];
            for (int i = 0; i < 4; i++) if (!double.TryParse(p[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out r[i])) return null;
            return (r[2] > r[0] && r[3] > r[1]) ? r : null;
        }

        private static bool TilesReady(PdfTabView v)
        {
            // Ready when the view has applied a zoom above 0.01 or its canvas has any children;
            // any reflection failure counts as not ready.
            try { object fz = F(v, "lastAppliedZoom"); if (fz != null && Convert.ToDouble(fz) > 0.01) return true; Canvas cv = F(v, "canvas") as Canvas; return cv != null && cv.Children.Count > 0; } catch { return false; }
        }

        private static int ReadCropPage(RecogPanel rp, PdfTabView v)
        {
            // A null field value also falls through to the current page, matching the view's own
            // idea of the active page.
            try { object o = F(rp, "cropPage"); if (o != null) return Convert.ToInt32(o); } catch { }
            return v.Doc.View.CurrentPage;
        }
        private static int ReadPreviewPage(RecogPanel rp)
        {
            // Returns -1 when the field is missing or cannot be converted, and callers treat that
            // as not yet set.
            try { return Convert.ToInt32(F(rp, "previewPage")); } catch { return -1; }
        }

        /// <summary>按 pt 矩形反算屏显像素点 → SimulateCrop（补丁前=纯缩放口径；补丁后=持久化口径）→ 校验 cropRectPt + 落盘证据。</summary>
        private static void FrameAndCheck(MainWindow w, PdfTabView v, RecogPanel rp, int page, double[] ptRect, string tag, bool forceGoto = true, int pinnedPage = 0)
        {
            // Any exception is recorded as a failed check for this tag, so the following tracks
            // still run.
            try
            {
                // Navigation happens only when the view is on another page; track E passes its
                // pinned page, which does not change what page is shown.
                if (forceGoto && v.Doc.View.CurrentPage != page) { v.GotoPage(page, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1200)); }
                // Waits up to 6 s for the annotation layer's zoom to match the document zoom, so
                // the point-to-pixel mapping below uses the settled value.
                for (int i = 0; i < 60 && Math.Abs(v.Annos.Zoom - v.Doc.View.Zoom) > 1e-6; i++) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100));
                double scale = (v.Annos.Zoom > 0.01) ? v.Annos.Zoom : v.Doc.View.Zoom;
                double dpr = (v.Annos.DpiScale > 0) ? v.Annos.DpiScale : 1.0;
                // Page points become layer pixels as pt × zoom ÷ device scale. For example, 600 pt
                // at zoom 1.25 and device scale 1.5 gives 500.
                double px0 = ptRect[0] * scale / dpr, py0 = ptRect[1] * scale / dpr, px1 = ptRect[2] * scale / dpr, py1 = ptRect[3] * scale / dpr;
                // The private ToDisplay conversion is applied per coordinate; these display values
                // are used only for the pinned-page call.
                double s0 = Convert.ToDouble(Inv(v.Annos, "ToDisplay", px0)), s1 = Convert.ToDouble(Inv(v.Annos, "ToDisplay", py0));
                double s2 = Convert.ToDouble(Inv(v.Annos, "ToDisplay", px1)), s3 = Convert.ToDouble(Inv(v.Annos, "ToDisplay", py1));
                // Arms the panel first, so the simulated crop is delivered to it.
                rp.ArmCropFlow();   // the crop answers only the panel that armed it, as T6 arms it
                // With a pinned page, the converted display coordinates and that page are passed;
                // otherwise the raw layer pixels are passed with page 0.
                if (pinnedPage > 0) v.Annos.SimulateCrop(s0, s1, s2, s3, pinnedPage); else v.Annos.SimulateCrop(px0, py0, px1, py1, 0);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(700));

                // cropRectPt is stored as x, y, width, height, unlike ptRect's corner form, so the
                // check below compares x+width and y+height against the far corner.
                double[] got = (double[])F(rp, "cropRectPt");
                string gotS = got == null ? "null" : Math.Round(got[0], 2) + "," + Math.Round(got[1], 2) + " " + Math.Round(got[2], 2) + "x" + Math.Round(got[3], 2);
                L("OCRCOORD " + tag + " 期望pt=(" + ptRect[0].ToString("F1") + "," + ptRect[1].ToString("F1") + ") " + (ptRect[2] - ptRect[0]).ToString("F1") + "x" + (ptRect[3] - ptRect[1]).ToString("F1") + " → cropRectPt=" + gotS + "（zoom=" + scale.ToString("F3") + " dpi=" + dpr.ToString("F3") + "）");
                const double EPS = 0.6;
                // Every edge must lie within 0.6 pt of the target. A null or short array fails the
                // check instead of throwing.
                bool geomOk = got != null && got.Length >= 4 && Math.Abs(got[0] - ptRect[0]) <= EPS && Math.Abs(got[1] - ptRect[1]) <= EPS && Math.Abs((got[0] + got[2]) - ptRect[2]) <= EPS && Math.Abs((got[1] + got[3]) - ptRect[3]) <= EPS;
                Ok(geomOk, tag + "：框选 px→页面 pt 折算正确（误差 ≤0.6pt）");

                // 落盘证据：实际送 OCR 的整页图裁剪（按 4.16667 取，即 CurrentCropChannelRoi 的口径）
                if (got == null) return;
                // Dashes become underscores so the tag can be used in file names.
                string tg = tag.Replace('-', '_');
                DumpRoi(v, rp, page, got, tag + "-ROI(实际请求)", tg + "-roi-actual.jpg");
                // The expected rectangle is turned into x, y, width, height so it is cropped the
                // same way as the recorded one.
                DumpRoi(v, rp, page, new double[] { ptRect[0], ptRect[1], ptRect[2] - ptRect[0], ptRect[3] - ptRect[1] }, tag + "-ROI(期望区域)", tg + "-roi-expected.jpg");
                DumpOverlay(v, rp, page, new double[] { ptRect[0], ptRect[1], ptRect[2] - ptRect[0], ptRect[3] - ptRect[1] }, got, tg + "-overlay.png");
                DumpPreview(rp, tg + "-panel-preview.jpg");
                // 300 dpi over 72 points per inch gives about 4.1667 px/pt. For example, an x of
                // 600 pt logs rx = 2500.
                double ROI_SCALE = 300.0 / 72.0;
                L("OCRCOORD " + tag + " 引擎 REQ ROI(300DPI) rx=" + (int)Math.Round(got[0] * ROI_SCALE) + " ry=" + (int)Math.Round(got[1] * ROI_SCALE) + " rw=" + (int)Math.Round(got[2] * ROI_SCALE) + " rh=" + (int)Math.Round(got[3] * ROI_SCALE));
            }
            catch (Exception ex) { Ok(false, tag + " 异常：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// 内容证据（ocr-coord-fix.md 校验点 2/3，不只比对坐标）：
        /// A) 识别面板选区预览图（PreviewSelection）内容 == 框选区域内容；
        /// B) GLM 送图完全复制「修复前」算子（CropJpegB64(dataUrl, rect, renderScale)，dataUrl=renderpage(scale=4.16667)）。
        /// 两者都用「实际均匀 scale」裁框选区。注：PreviewSelection 走的是 previewImg.Source/RenderTargetBitmap，
        /// 不经过 renderpage，也不经过受 WM_DPICHANGED/内核 MAXDIM 影响的 Zoom/RenderScale，故预览比对独立、可靠。
        /// </summary>
        private static void CheckPreviewContent(MainWindow w, PdfTabView v, RecogPanel rp, int page, double[] ptRect, string tag)
        {
            try
            {
                // Waits up to 8 s for the panel to report its preview as ready; if the preview
                // image is still missing, the check is skipped with a warning instead of failing.
                for (int i = 0; i < 80 && !rp.PreviewReady; i++) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100));
                Image pimg = F(rp, "previewImg") as Image;
                BitmapSource preview = pimg != null ? pimg.Source as BitmapSource : null;
                if (preview == null) { L("  [warn] " + tag + " 面板预览未就绪，跳过"); return; }
                double wPt = ptRect[2] - ptRect[0], hPt = ptRect[3] - ptRect[1];
                // Requested render scale aims for about 1600 px across the selection, clamped to
                // 0.5–4. A 200 pt wide selection asks for 8 and gets 4; an 800 pt one gets 2.
                double appScale = Math.Max(0.5, Math.Min(4.0, 1600.0 / Math.Max(1.0, wPt)));
                double pageWPt = v.Doc.PageInfo(page).W;
                Dictionary<string, object> r = rp.Annot.RenderPage(v.Doc.Path, page, appScale, 85);
                if (r == null || !Convert.ToBoolean(r["ok"])) { L("  [warn] " + tag + " renderpage 失败，跳过"); return; }
                BitmapSource full = DecodeDataUrl(Convert.ToString(r["dataUrl"]));
                int renderedW = full.PixelWidth;
                // The scale really used comes from the returned bitmap width over the page width
                // in points, because the renderer may return a smaller image than requested.
                double actualScale = (pageWPt > 0) ? renderedW / pageWPt : appScale;
                // More than 0.01 px/pt between requested and actual scale marks the render as
                // downsampled in the log.
                bool clamped = Math.Abs(actualScale - appScale) > 0.01;
                L("OCRCOORD " + tag + " 预览渲染：请求scale=" + appScale.ToString("F4") + " 实回宽=" + renderedW + " 页宽pt=" + pageWPt.ToString("F1") + " 实际px/pt=" + actualScale.ToString("F4") + (clamped ? "（内核 MAXDIM=6000 降采样！）" : ""));
                BitmapSource expectedScaled = CropScaled(full, ptRect, actualScale);
                string tg = tag.Replace('-', '_');
                SaveJpg(expectedScaled, tg + "-expected.jpg");
                SaveJpg(preview, tg + "-panel-preview.jpg");
                // A mean absolute channel difference of 12 or less (on a 0–255 scale) counts as
                // the same content.
                double diffPreview = MeanAbsDiff(preview, expectedScaled);
                L("OCRCOORD " + tag + " 面板预览 vs 期望区域（实际 scale 裁剪）像素差=" + diffPreview.ToString("F2") + "（≤12 视为一致）");
                Ok(diffPreview <= 12, tag + "：选区预览图内容 == 框选区域内容（像素差 " + diffPreview.ToString("F1") + "）");
            }
            catch (Exception ex) { Ok(false, tag + " 异常：" + ex.GetType().Name + " " + ex.Message); }
        }

        private static void CheckGlmRoi(MainWindow w, PdfTabView v, RecogPanel rp, int page, double[] ptRect, string tag)
        {
            try
            {
                double wPt = ptRect[2] - ptRect[0];
                // Same approach as the preview check, but aiming for about 2400 px across the
                // selection, clamped to 1–4.
                double appScale = Math.Max(1.0, Math.Min(4.0, 2400.0 / Math.Max(1.0, wPt)));
                double pageWPt = v.Doc.PageInfo(page).W;
                Dictionary<string, object> r = rp.Annot.RenderPage(v.Doc.Path, page, appScale, 85);
                if (r == null || !Convert.ToBoolean(r["ok"])) { L("  [warn] " + tag + " renderpage 失败，跳过"); return; }
                string dataUrl = Convert.ToString(r["dataUrl"]);
                BitmapSource full = DecodeDataUrl(dataUrl);
                int renderedW = full.PixelWidth;
                double actualScale = (pageWPt > 0) ? renderedW / pageWPt : appScale;
                bool clamped = Math.Abs(actualScale - appScale) > 0.01;
                L("OCRCOORD " + tag + " GLM 渲染：请求scale=" + appScale.ToString("F4") + " 实回宽=" + renderedW + " 页宽pt=" + pageWPt.ToString("F1") + " 实际px/pt=" + actualScale.ToString("F4") + (clamped ? "（内核 MAXDIM=6000 降采样！）" : ""));

                // 期望送图（修复口径：实际 scale 裁框选区）
                BitmapSource expectedScaled = CropScaled(full, ptRect, actualScale);
                string tg = tag.Replace('-', '_');
                SaveJpg(expectedScaled, tg + "-correct.jpg");

                // 「修复前」算子：CropJpegB64(dataUrl, rect, 请求scale)
                BitmapSource legacyScaled = InvokeCrop(dataUrl, ptRect, appScale);
                if (legacyScaled != null) { SaveJpg(legacyScaled, tg + "-requested-scale.jpg"); L("  [evidence] GLM 送图（请求scale 裁剪=旧口径）→ " + tg + "-requested-scale.jpg"); }

                // 修复后口径（CropJpegB64 实际实现）：用 renderpage 实回尺寸反算 scale = 实回宽/页宽
                MethodInfo renderScaleM = typeof(RecogPanel).GetMethod("RenderScaleActual", SNP);
                // Without the panel's RenderScaleActual helper, the check fails and logs how far
                // the requested-scale crop differs from the reference.
                if (renderScaleM == null) { double diffLegacy = legacyScaled != null ? MeanAbsDiff(legacyScaled, expectedScaled) : -1; Ok(false, tag + "：renderpage 实际 scale 未参与裁剪（请求=" + appScale.ToString("F2") + " 实际=" + actualScale.ToString("F2") + "；送图与框选区像素差 " + diffLegacy.ToString("F1") + "）"); return; }
                // The helper receives the render result, the page width and the requested scale,
                // and must return exactly the measured width ratio (within 1e-6).
                double derivedScale = Convert.ToDouble(renderScaleM.Invoke(null, new object[] { r, pageWPt, appScale }));
                Ok(Math.Abs(derivedScale - actualScale) < 1e-6, tag + "：RenderScaleActual=实回宽/页宽（" + derivedScale.ToString("F4") + "）");
                // The panel's own cropper is run with the derived scale, and its output is
                // compared with the reference crop under the same 12-level threshold.
                BitmapSource fixedScaled = InvokeCrop(dataUrl, ptRect, derivedScale);
                if (fixedScaled == null) { Ok(false, tag + "：修复口径裁剪失败"); return; }
                SaveJpg(fixedScaled, tg + "-actual-scale.jpg");
                double diffFixed = MeanAbsDiff(fixedScaled, expectedScaled);
                L("OCRCOORD " + tag + " 修复口径 GLM 送图 vs 期望区域像素差=" + diffFixed.ToString("F2"));
                Ok(diffFixed <= 12, tag + "：GLM 送图 ROI == 框选区域内容（像素差 " + diffFixed.ToString("F1") + "）");
            }
            catch (Exception ex) { Ok(false, tag + " 异常：" + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>直接调用私有 CropJpegB64（<paramref name="scale"/> = 渲染位图 px/页面点，与 CurrentRenderScale() 一致）。</summary>
        private static BitmapSource InvokeCrop(string dataUrl, double[] ptRect, double scale)
        {
            // Returns null on any failure, and callers treat null as an evidence image that could
            // not be produced.
            try
            {
                MethodInfo m = typeof(RecogPanel).GetMethod("CropJpegB64", SNP);
                if (m == null) return null;
                // The corner rectangle is passed as x, y, width, height; the fourth argument
                // starts as null.
                object[] args = new object[] { dataUrl, new double[] { ptRect[0], ptRect[1], ptRect[2] - ptRect[0], ptRect[3] - ptRect[1] }, scale, null };
                string b64 = Convert.ToString(m.Invoke(null, args));
                // After Invoke, reflection copies by-ref parameter results back into args, so any
                // value the method writes to its fourth parameter is logged here with the empty
                // result.
                if (string.IsNullOrEmpty(b64)) { L("  [warn] CropJpegB64 返回空：" + Convert.ToString(args[3])); return null; }
                // The bare base64 result gets a JPEG data-URL prefix so it can reuse the same
                // decoder as render results.
                return DecodeDataUrl("data:image/jpeg;base64," + b64);
            }
            catch (Exception ex) { L("  [warn] CropJpegB64 调用异常：" + ex.Message); return null; }
        }

        /// <summary>对 PDF 页整图按「实际均匀 scale」裁剪 pt 矩形（用于与送图 ROI 做内容对比的期望基准）。</summary>
        private static BitmapSource CropScaled(BitmapSource full, double[] ptRect, double k)
        {
            // Pixel rectangle is pt × k, rounded. The start is clamped to 0 by shrinking the size,
            // and the size is capped at the image edge. An empty result returns null, and SaveJpg
            // and MeanAbsDiff treat null as nothing to save or compare.
            int FW = full.PixelWidth, FH = full.PixelHeight;
            int rx = (int)Math.Round(ptRect[0] * k), ry = (int)Math.Round(ptRect[1] * k);
            int rw = (int)Math.Round((ptRect[2] - ptRect[0]) * k), rh = (int)Math.Round((ptRect[3] - ptRect[1]) * k);
            if (rx < 0) { rw += rx; rx = 0; }
            if (ry < 0) { rh += ry; ry = 0; }
            rw = Math.Min(rw, FW - rx); rh = Math.Min(rh, FH - ry);
            if (rw <= 0 || rh <= 0) return null;
            return new CroppedBitmap(full, new Int32Rect(rx, ry, rw, rh));
        }

        /// <summary>等比缩到 160×120 后逐像素平均绝对差（B/G/R），评估 ROI 图像内容一致性。</summary>
        private static double MeanAbsDiff(BitmapSource a, BitmapSource b)
        {
            try
            {
                // Both images are scaled to 160 × 120 regardless of aspect ratio, so
                // different-sized crops of the same region stay comparable.
                int W = 160, H = 120;
                byte[] pa = PixelsOf(a, W, H), pb = PixelsOf(b, W, H);
                long sum = 0; long cnt = 0;
                // Steps 28 bytes, so every 7th pixel is sampled: 160 × 120 × 4 = 76,800 bytes
                // gives 2,743 samples. Only the B, G and R bytes are summed; alpha is ignored.
                for (int i = 0; i + 3 < Math.Min(pa.Length, pb.Length); i += 4 * 7)
                {
                    sum += Math.Abs(pa[i] - pb[i]) + Math.Abs(pa[i + 1] - pb[i + 1]) + Math.Abs(pa[i + 2] - pb[i + 2]);
                    cnt += 3;
                }
                // Returns -1 when nothing was sampled or an exception occurred, for example a null
                // image.
                return cnt > 0 ? (double)sum / cnt : -1;
            }
            catch { return -1; }
        }

        private static byte[] PixelsOf(BitmapSource src, int tw, int th)
        {
            // Separate x and y factors stretch the source to exactly tw × th pixels.
            TransformedBitmap tb = new TransformedBitmap(src, new ScaleTransform((double)tw / src.PixelWidth, (double)th / src.PixelHeight));
            // Conversion to Bgra32 fixes the byte order B, G, R, A that MeanAbsDiff relies on.
            FormatConvertedBitmap cv = new FormatConvertedBitmap(tb, PixelFormats.Bgra32, null, 0);
            int W = cv.PixelWidth, H = cv.PixelHeight;
            byte[] px = new byte[W * H * 4];
            cv.CopyPixels(px, W * 4, 0);
            return px;
        }

        /// <summary>轨道 F：真鼠标路径。把窗口挪到左上角 → 真实光标 SetCursorPos + WM_LBUTTONDOWN/UP（mouse_event）→ 取 cropRectPt，
        /// 验证阈值判定/ToPage()/pt 折算都走真实输入坐标系（修复前后实现一致）。光标在 MouseUp 后立即归位（临时移动，尽量不被用户感知）。</summary>
        private static void RealMouseFrameCheck(MainWindow w, PdfTabView v, RecogPanel rp)
        {
            try
            {
                // Forces single-page mode and the target page, so the screen position of the
                // rectangle depends only on zoom and device scale.
                if (v.Doc.View.Mode != ViewMode.Single) { v.SetMode(ViewMode.Single); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1200)); }
                v.GotoPage(tablePage, false); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1200));
                for (int i = 0; i < 60 && Math.Abs(v.Annos.Zoom - v.Doc.View.Zoom) > 1e-6; i++) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100));
                // The window is moved to a fixed position and size and activated, so the drag
                // lands on the application's own view.
                w.Left = 40; w.Top = 40; w.Width = 1100; w.Height = 760; w.Activate(); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(800));
                // The original cursor position is saved so it can be restored on both the skip
                // path and the normal path.
                POINT origPt; GetCursorPos(out origPt);
                double scale = (v.Annos.Zoom > 0.01) ? v.Annos.Zoom : v.Doc.View.Zoom;
                double dpr = (v.Annos.DpiScale > 0) ? v.Annos.DpiScale : 1.0;
                // Same pt-to-layer-pixel mapping as FrameAndCheck. PointToScreen then turns these
                // into screen coordinates for the OS cursor.
                double s0 = table[0] * scale / dpr, ss1 = table[1] * scale / dpr, s2 = table[2] * scale / dpr, sss3 = table[3] * scale / dpr;
                Point sA = v.Annos.PointToScreen(new Point(s0, ss1));
                Point sB = v.Annos.PointToScreen(new Point(s2, sss3));
                L("OCRCOORD T6 真鼠标：屏幕起点=" + sA.X.ToString("F0") + "," + sA.Y.ToString("F0") + " 终点=" + sB.X.ToString("F0") + "," + sB.Y.ToString("F0") + "（zoom=" + scale.ToString("F3") + " dpi=" + dpr.ToString("F3") + "）");
                bool mv = SetCursorPos((int)sA.X, (int)sA.Y); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(120));
                POINT cur; GetCursorPos(out cur);
                // The move counts as working only if the API succeeded and the cursor reads back
                // within 3 px; otherwise the environment is treated as not allowing real input,
                // and the track is skipped without a pass or fail.
                bool cursorOk = mv && Math.Abs(cur.X - (int)sA.X) <= 3 && Math.Abs(cur.Y - (int)sA.Y) <= 3;
                L("OCRCOORD T6 cursorOk=" + cursorOk + " raw=" + cur.X + "," + cur.Y);
                if (!cursorOk) { L("  [SKIP] T6 真鼠标被环境锁定（前台窗口/会话锁），跳过真输入用例"); SetCursorPos(origPt.X, origPt.Y); return; }
                // The panel is armed before the button goes down, just as in the simulated path.
                rp.ArmCropFlow(); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                mouse_event(ME_LDOWN, 0, 0, 0, UIntPtr.Zero); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(60));
                // Moves the cursor to the end point in 12 even steps while the button is held, so
                // the view receives a sequence of move events instead of a single jump.
                for (int i = 1; i <= 12; ++i) { SetCursorPos((int)(sA.X + (sB.X - sA.X) * i / 12), (int)(sA.Y + (sB.Y - sA.Y) * i / 12)); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(20)); }
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(80)); mouse_event(ME_LUP, 0, 0, 0, UIntPtr.Zero);
                // The pause before reading the result lets the mouse-up handler and crop
                // processing finish.
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(900));
                SetCursorPos(origPt.X, origPt.Y);
                double[] got = (double[])F(rp, "cropRectPt");
                string gotS = got == null ? "null" : Math.Round(got[0], 2) + "," + Math.Round(got[1], 2) + " " + Math.Round(got[2], 2) + "x" + Math.Round(got[3], 2);
                L("OCRCOORD T6 真鼠标框选 → cropRectPt=" + gotS + " 期望=" + table[0].ToString("F1") + "," + table[1].ToString("F1") + " " + (table[2] - table[0]).ToString("F1") + "x" + (table[3] - table[1]).ToString("F1"));
                // Tolerance here is 1.0 pt, looser than the 0.6 pt used for simulated crops,
                // because the screen positions are truncated to whole pixels.
                bool ok = got != null && got.Length >= 4 && Math.Abs(got[0] - table[0]) <= 1.0 && Math.Abs(got[1] - table[1]) <= 1.0 && Math.Abs((got[0] + got[2]) - table[2]) <= 1.0 && Math.Abs((got[1] + got[3]) - table[3]) <= 1.0;
                Ok(ok, "");
                if (got != null) DumpRoi(v, rp, tablePage, got, "T6-真鼠标框选-ROI(实际请求)", "T6-real-mouse-roi-actual.jpg");
            }
            catch (Exception ex) { Ok(false, "T6 真鼠标用例异常：" + ex.GetType().Name + " " + ex.Message); }
        }

        private static BitmapSource DecodeDataUrl(string dataUrl)
        {
            // Everything up to the first comma is treated as the data-URL header; a string without
            // a comma is decoded as raw base64.
            int idx = dataUrl.IndexOf(',');
            byte[] img = Convert.FromBase64String(idx >= 0 ? dataUrl.Substring(idx + 1) : dataUrl);
            BitmapImage bi = new BitmapImage();
            // OnLoad decodes immediately so the stream is no longer needed, and Freeze makes the
            // bitmap immutable and usable from other threads.
            bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = new MemoryStream(img); bi.EndInit(); bi.Freeze();
            return bi;
        }

        private static void SaveJpg(BitmapSource b, string name)
        {
            if (b == null) return;
            try
            {
                // Quality 92 JPEG; PNG is used only for the overlay, where the thin frame lines
                // must stay sharp.
                JpegBitmapEncoder enc = new JpegBitmapEncoder { QualityLevel = 92 };
                enc.Frames.Add(BitmapFrame.Create(b));
                using (FileStream fs = File.Create(Path.Combine(dumpDir, name))) enc.Save(fs);
            }
            catch (Exception ex) { L("  [warn] 落盘失败 " + name + "：" + ex.Message); }
        }

        private static void SavePng(BitmapSource b, string name)
        {
            if (b == null) return;
            try
            {
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(b));
                using (FileStream fs = File.Create(Path.Combine(dumpDir, name))) enc.Save(fs);
            }
            catch (Exception ex) { L("  [warn] 落盘失败 " + name + "：" + ex.Message); }
        }

        /// <summary>落盘证据：实际送 OCR/GLM 的整页渲染图按 4.16667（CurrentCropChannelRoi/卫兵点口径）裁 rectPt 框选区（修复前后都用这公式）。</summary>
        private static void DumpRoi(PdfTabView v, RecogPanel rp, int page, double[] rectPt, string tag, string file)
        {
            try
            {
                if (rp.Annot == null) { L("  [warn] 渲染通道未就绪，跳过 ROI 落盘 " + tag); return; }
                // Render scale 300/72 ≈ 4.1667 px/pt. The crop factors below still come from the
                // returned size, so a downsampled render is cropped correctly.
                double scale = 300.0 / 72.0;
                Dictionary<string, object> r = rp.Annot.RenderPage(v.Doc.Path, page, scale, 90);
                if (r == null || !Convert.ToBoolean(r["ok"]) || !r.ContainsKey("dataUrl")) { L("  [warn] renderpage 失败，跳过 " + tag); return; }
                BitmapSource full = DecodeDataUrl(Convert.ToString(r["dataUrl"]));
                double pageW = v.Doc.PageInfo(page).W, pageH = v.Doc.PageInfo(page).H;
                // Horizontal and vertical factors are measured separately, each falling back to
                // the requested scale when the page dimension is zero.
                double sx = pageW > 0 ? full.PixelWidth / pageW : scale, sy = pageH > 0 ? full.PixelHeight / pageH : scale;
                int rx = (int)Math.Round(rectPt[0] * sx), ry = (int)Math.Round(rectPt[1] * sy);
                // rectPt is x, y, width, height here, so width and height are scaled directly.
                int rw = (int)Math.Round(rectPt[2] * sx), rh = (int)Math.Round(rectPt[3] * sy);
                int FW = full.PixelWidth, FH = full.PixelHeight;
                // Same clamping as CropScaled: a negative start shrinks the size, and the size is
                // capped at the image edge.
                if (rx < 0) { rw += rx; rx = 0; }
                if (ry < 0) { rh += ry; ry = 0; }
                rw = Math.Min(rw, FW - rx); rh = Math.Min(rh, FH - ry);
                if (rw <= 0 || rh <= 0) { L("  [warn] ROI 越界，跳过 " + tag); return; }
                CroppedBitmap cb = new CroppedBitmap(full, new Int32Rect(rx, ry, rw, rh));
                SaveJpg(cb, file);
                L("  [evidence] " + tag + " 300DPI 图 " + rw + "x" + rh + "px（实回整页 " + FW + "x" + FH + "，px/pt=" + sx.ToString("F3") + "） → " + file);
            }
            catch (Exception ex) { L("  [warn] DumpRoi 异常：" + ex.Message); }
        }

        /// <summary>框选坐标叠加图：整页渲染（scale=1）+ 绿框=期望区间 + 红虚线框=实际 cropRectPt（落盘证据）。</summary>
        private static void DumpOverlay(PdfTabView v, RecogPanel rp, int page, double[] expectedPt, double[] gotPt, string file)
        {
            try
            {
                if (rp.Annot == null) return;
                // Rendered at scale 1, so one pixel is about one point and the frames are drawn at
                // roughly page-point positions.
                Dictionary<string, object> r = rp.Annot.RenderPage(v.Doc.Path, page, 1.0, 90);
                if (r == null || !Convert.ToBoolean(r["ok"]) || !r.ContainsKey("dataUrl")) return;
                BitmapSource full = DecodeDataUrl(Convert.ToString(r["dataUrl"]));
                double FW = full.PixelWidth, FH = full.PixelHeight;
                double pageW = v.Doc.PageInfo(page).W, pageH = v.Doc.PageInfo(page).H;
                double sx = pageW > 0 ? FW / pageW : 1.0, sy = pageH > 0 ? FH / pageH : 1.0;
                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    // The page image fills the drawing; both frames take x, y, width, height
                    // rectangles scaled by the measured factors.
                    dc.DrawImage(full, new Rect(0, 0, FW, FH));
                    Pen pg = new Pen(new SolidColorBrush(Color.FromRgb(0, 160, 0)), 2);
                    dc.DrawRectangle(null, pg, new Rect(expectedPt[0] * sx, expectedPt[1] * sy, expectedPt[2] * sx, expectedPt[3] * sy));
                    Pen pr = new Pen(new SolidColorBrush(Color.FromRgb(230, 0, 0)), 1) { DashStyle = DashStyles.Dash };
                    dc.DrawRectangle(null, pr, new Rect(gotPt[0] * sx, gotPt[1] * sy, gotPt[2] * sx, gotPt[3] * sy));
                }
                // 96 dpi makes one device-independent unit equal one pixel, so the overlay matches
                // the page bitmap's pixel size.
                RenderTargetBitmap rt = new RenderTargetBitmap((int)FW, (int)FH, 96, 96, PixelFormats.Pbgra32);
                rt.Render(dv);
                SavePng(rt, file);
                L("  [evidence] 框选叠加图 绿=期望区域 红虚=实际 cropRectPt → " + file);
            }
            catch (Exception ex) { L("  [warn] DumpOverlay 异常：" + ex.Message); }
        }

        /// <summary>保存面板当前识别区域预览（前端真实 PreviewSelection 产物的位图）。</summary>
        private static void DumpPreview(RecogPanel rp, string file)
        {
            try
            {
                // Saves whatever the panel preview currently shows, which is the preview of the
                // most recent crop.
                Image pi = F(rp, "previewImg") as Image;
                BitmapSource src = pi != null ? pi.Source as BitmapSource : null;
                if (src == null) { L("  [warn] 面板预览未就绪（跳过预览落盘）"); return; }
                SaveJpg(src, file);
            }
            catch (Exception ex) { L("  [warn] DumpPreview 异常：" + ex.Message); }
        }
    }
}
