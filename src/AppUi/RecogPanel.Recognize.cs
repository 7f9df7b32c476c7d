/*
 * Runs the recognition steps of the panel. Single-page recognition goes either to the local engine
 * (on a background task, with the result marshalled back to the UI thread) or to the cloud chain,
 * chosen from the OCR mode, engine readiness, the ForceEngine flag and the column cuts. Each path
 * can fall back to the other: the engine falls back on zero rows, and the cloud falls back on
 * short columns. Recognition needs a selection box, and batch recognition also needs one finished
 * single recognition. The flows share the busy flags (ocrBusy, glmBusy, batchBusy), which lock the
 * buttons and keep runs from overlapping. Batch runs snapshot their settings into BatchRun and
 * iterate on the thread pool. Two static helpers crop and trim rendered page images into base64
 * JPEG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Generic;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Win32;

namespace TelsaTro.AppUi
{
    /// <summary>【从图纸识别】面板（规格 7.4、前6.4/前6.12）：PDF.js 预览 + 向导 + 表格 + 校对 + 已发现问题。
    /// 第一步：选报告类型/框选/网格考虑/出表/导出（含「清空页面标注框」）。
    /// 默认走"云端 OCR + LLM 摘录 + 本机分列"链路（GlmChain）；本机引擎（Ocr）仅留作回退。</summary>
    public sealed partial class RecogPanel : DockPanel
    {
        /// <summary>
        /// LLM 文本坐标系裁剪（前6.12 cropllm）。
        /// pdf.js pt → 按 scale 得渲染像素 → 用 BitmapImage 解 dataURL + CroppedBitmap 截取 → JpegBitmapEncoder 质量 90
        /// → base64 字符串（无 data: 前缀）。
        /// 失败时返回 null + 写 err（调用方据此提示用户重框）。
        /// rectPt=null 视为整页（直接解码整张 dataUrl 重编码成 jpg/90，仍走同一字节格式以统一上游流程）。
        /// </summary>
        private static string CropJpegB64(string dataUrl, double[] rectPt, double scale, out string err)
        {
            // Starting with null means every successful return leaves err unset, so callers can
            // test err alone.
            err = null;
            try
            {
                // The payload starts after the first comma, and whatever header comes before it is
                // ignored. A string with no comma is rejected before any decoding.
                int c = dataUrl.IndexOf(',');
                if (c < 0) { err = "渲染数据格式异常"; return null; }
                byte[] raw = System.Convert.FromBase64String(dataUrl.Substring(c + 1));
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the pixels immediately so the MemoryStream is not needed later.
                // Freeze makes the bitmap read-only and usable from other threads.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(raw);
                bi.EndInit(); bi.Freeze();
                int pw = bi.PixelWidth, ph = bi.PixelHeight;
                int x = 0, y = 0, cw = pw, ch = ph;
                // The rectangle is read as [x, y, width, height] in points. For example, [10, 20,
                // 100, 50] at scale 2 gives pixel rect x=40? no: x=20, y=40, width 200, height
                // 100. Arrays shorter than 4 keep the full page.
                if (rectPt != null && rectPt.Length >= 4)
                {
                    x = (int)Math.Round(rectPt[0] * scale);
                    y = (int)Math.Round(rectPt[1] * scale);
                    cw = (int)Math.Round(rectPt[2] * scale);
                    ch = (int)Math.Round(rectPt[3] * scale);
                    // A negative origin shrinks the size by the overshoot before both sides are
                    // clamped to the bitmap. For example, x=-30 with cw=200 becomes x=0, cw=170,
                    // and on a 150 px wide page cw becomes 150.
                    if (x < 0) { cw += x; x = 0; }
                    if (y < 0) { ch += y; y = 0; }
                    cw = Math.Min(cw, pw - x); ch = Math.Min(ch, ph - y);
                    // A box that lies fully outside the page, or has zero size after clamping,
                    // ends up here. This includes any x at or beyond the page width.
                    if (cw <= 0 || ch <= 0) { err = "框选区域不在页面内"; return null; }
                }
                var crop = new System.Windows.Media.Imaging.CroppedBitmap(bi, new System.Windows.Int32Rect(x, y, cw, ch));
                var enc = new JpegBitmapEncoder();
                enc.QualityLevel = 90;
                enc.Frames.Add(BitmapFrame.Create(crop));
                var ms = new MemoryStream();
                enc.Save(ms);
                // Only the raw base64 of the JPEG bytes is returned, with no data: header.
                return System.Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception ex)
            {
                // Any exception from decoding, cropping or encoding is reported through err
                // instead of being thrown.
                err = "图像处理异常：" + ex.Message;
                return null;
            }
        }
        // 取 renderpage 响应里真正的渲染比例 w/pageWpt（渲染尺寸可能 ≠ 调用方请求 scale，
        // 若仍按请求值裁框就会整片错位）。缺字段/非法时退回请求值。
        private static double RenderScaleActual(Dictionary<string, object> renderResp, double pageWpt, double requestedScale)
        {
            try
            {
                // "w" is the rendered pixel width. For example, a 595 pt wide page rendered at
                // 1190 px gives 2.0, even if 1.5 was requested.
                double rw = renderResp != null && renderResp.ContainsKey("w") ? System.Convert.ToDouble(renderResp["w"]) : 0;
                if (pageWpt > 0 && rw > 0) return rw / pageWpt;
            }
            catch { }
            // Conversion errors are swallowed and land here too. A non-positive requested scale
            // becomes 1.0.
            return requestedScale > 0 ? requestedScale : 1.0;
        }
        // 识别所用页码：框选模式下固定为框选所在页 cropPage，否则用当前页
        private int OcrPageOf()
        {
            // The box page is used only when a full 4-value box exists and cropPage is positive.
            // Without a View, page 1 is used.
            if (cropRectPt != null && cropRectPt.Length >= 4 && cropPage > 0) return cropPage;
            return View != null ? View.Doc.View.CurrentPage : 1;
        }
        // 裁掉框选图四周的空白：按行/列做深色投影找墨迹首尾，外扩 1.5% 边距后重编码 jpg/90。
        // 纵向收益 < 2% 或墨迹高度不足 10% 时不裁；横向只在裁后宽度介于 15%~98% 时才裁。
        // 解码失败 / 整片都不含深色 / 不值得裁 → 返回 null。
        private static string TrimWhiteJpeg(string b64)
        {
            try
            {
                // Empty input returns null and means "leave the image as is", like every other
                // exit that does not crop.
                if (string.IsNullOrEmpty(b64)) return null;
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(System.Convert.FromBase64String(b64));
                bi.EndInit(); bi.Freeze();
                int W = bi.PixelWidth, H = bi.PixelHeight;
                if (W <= 0 || H <= 0) return null;
                // 深色判定：灰度 < 200 算墨迹（防浅灰 / JPEG 噪点误判）
                // 投影前先按宽 ≤400 缩到一个工作分辨率：扫描件原图常 1000+px；原图裁剪仍按缩放倒推
                double scale = W > 400 ? W / 400.0 : 1.0;
                int wk = Math.Max(1, (int)Math.Round(W / scale));
                int hk = Math.Max(1, (int)Math.Round(H / scale));
                var src = new TransformedBitmap(bi, new ScaleTransform(1.0 / scale, 1.0 / scale));
                // The buffer and stride assume 4 bytes per pixel. Each pixel is read as blue,
                // green, red at offsets 0, 1, 2.
                byte[] px = new byte[wk * hk * 4];
                src.CopyPixels(px, wk * 4, 0);
                // 行方向 / 列方向各做一次深色投影
                double[] rowF = new double[hk]; double[] colF = new double[wk];
                for (int y = 0; y < hk; y++)
                {
                    int rc = 0;
                    for (int x = 0; x < wk; x++)
                    {
                        int i = (y * wk + x) * 4;
                        // These are the standard luma weights, applied in blue, green, red byte
                        // order.
                        double g = (px[i] * 114 + px[i + 1] * 587 + px[i + 2] * 299) / 1000.0;
                        if (g < 200) { rc++; colF[x] += 1; }
                    }
                    // rowF holds the fraction of dark pixels in each row. colF collects raw counts
                    // here and is normalised by the height afterwards.
                    rowF[y] = (double)rc / (double)wk;
                }
                for (int x = 0; x < wk; x++) colF[x] = colF[x] / (double)hk;
                int g0 = hk, g1 = -1;
                // A row counts as ink only above 0.5% dark. On a 400 px working width that means
                // at least 3 dark pixels, because 2/400 is exactly 0.005.
                for (int y = 0; y < hk; y++) if (rowF[y] > 0.005) { if (y < g0) g0 = y; if (y > g1) g1 = y; }
                if (g1 < 0) return null;
                // The margin is 1.5% of the working height, with at least 2 px. botV is an
                // exclusive bound clamped to hk.
                int margV = Math.Max(2, (int)Math.Round(hk * 0.015));
                int topV = Math.Max(0, g0 - margV);
                int botV = Math.Min(hk, g1 + margV);
                // For example, hk=200, g0=50, g1=120 gives a margin of 3, so topV=47 and botV=123.
                // newH is 0.38, so the image is cropped.
                double newH = (double)(botV - topV) / hk;
                if (newH >= 0.98) return null;   // 几乎没裁（< 2% 收益）→ 不裁
                if (newH < 0.10) return null;    // 墨迹高度不足 10% → 不裁
                // Working-resolution rows are multiplied by the scale to get rows in the original
                // bitmap.
                int crY = (int)Math.Round(topV * scale);
                int crH = (int)Math.Round((botV - topV) * scale);
                // A vertical band of 8 px or less in the original is treated as not worth
                // cropping.
                if (crH <= 8) return null;
                // Rounding after the scale-up can push the band past the bottom edge, so the
                // height is clamped to H.
                crH = Math.Min(crH, H - crY);
                if (crH <= 0) return null;
                // 列方向：深色首尾
                int c0 = wk, c1 = -1;
                // Columns use the same 0.5% threshold, measured against the working height. A page
                // can have ink rows but no ink column above the threshold, and then the full width
                // is kept.
                for (int x = 0; x < wk; x++) if (colF[x] > 0.005) { if (x < c0) c0 = x; if (x > c1) c1 = x; }
                int crX = 0, crW = W;
                if (c1 >= c0)
                {
                    int margH = Math.Max(2, (int)Math.Round(wk * 0.015));
                    int leftH = Math.Max(0, c0 - margH);
                    int rightH = Math.Min(wk, c1 + margH);
                    double newW = (double)(rightH - leftH) / wk;
                    // The horizontal crop is applied only if it saves at least 2% and keeps at
                    // least 15% of the width. Otherwise only the vertical trim is used.
                    if (newW < 0.98 && newW >= 0.15)
                    {
                        crX = (int)Math.Round(leftH * scale);
                        crW = (int)Math.Round((rightH - leftH) * scale);
                        if (crW < 8) { crX = 0; crW = W; }   // 极端情况兜底：列窗过小 → 退回原横向
                    }
                }
                var rect = new System.Windows.Int32Rect(crX, crY, crW, crH);
                var cropped = new System.Windows.Media.Imaging.CroppedBitmap(bi, rect);
                var enc = new JpegBitmapEncoder();
                enc.QualityLevel = 90;
                enc.Frames.Add(BitmapFrame.Create(cropped));
                var ms = new MemoryStream();
                enc.Save(ms);
                return System.Convert.ToBase64String(ms.ToArray());
            }
            catch { return null; }
        }

        // 用本机引擎识别识别页「框选区域」内容（按列线分列）→ 出表；失败写状态栏。
        public PageOcrResult RecognizeCurrentPage()
        {
            // Runs synchronously on the caller's thread, using the current box and column cuts.
            if (View == null || Session == null) { status.Text = "未打开文件"; return null; }
            int page = OcrPageOf();
            try
            {
                var r = Session.RecognizePage(View.Doc.Path, page, cropRectPt, ColCuts);
                // The result is returned even on failure, so callers can inspect Ok and Error
                // themselves.
                if (r.Ok) ShowTable(r); else status.Text = "识别失败：" + r.Error;
                return r;
            }
            catch (Exception e) { status.Text = "识别异常：" + e.Message; return null; }
        }
        // 第一步【▶ 开始识别】：engine 模式、或 auto 模式且框内有列线（引擎可用时）走本机引擎，
        // 其余走"云端 OCR + LLM 摘录 + 本机分列"链路（GlmChain）。
        public void StartRecognizeFlow()
        {
            // Logs the box width and height in points. Timing failures never affect the flow.
            try { PerfTiming.Mark("ocr-flow-start rect=" + (cropRectPt != null ? Math.Round(cropRectPt[2], 1) + "x" + Math.Round(cropRectPt[3], 1) : "null")); } catch { }
            if (View == null || Session == null) { status.Text = "未打开文件"; Hint("未打开文件"); return; }
            if (batchBusy) { status.Text = "批量识别进行中…（可点【■ 停止】中断后再单页识别）"; Hint("批量识别进行中"); return; }
            if (cropRectPt == null || cropRectPt.Length < 4)
            {
                // 规格 7.4：不框选不识别整页（单页最重，防止默认识别成本爆掉）。
                status.Text = "请先在图纸上框选要识别的区域";
                Hint("请先在图纸上框选要识别的区域"); return;
            }
            // Runs before the mode decision, so its checks apply to engine and cloud alike.
            PreRecognizeChecks();
            // The engine's readiness is passed to GlmChain before routing, so the cloud chain sees
            // the same state as this decision.
            try { GlmChain.EngineAvailable = EngineReady; } catch { }
            // Modes are compared as exact strings. Any value other than "engine" or "auto" goes to
            // the cloud unless ForceEngine is set and the engine is ready.
            string ocrMode = UiPrefs.OcrMode;   // cloud/auto/engine
            bool engReady = EngineReady;
            try { PerfTiming.Mark("ocr-mode=" + ocrMode + " engine=" + engReady + " cuts=" + (ColCuts != null ? ColCuts.Length : 0)); } catch { }
            // In auto mode the engine is used only when cut lines exist. Without them, auto goes
            // to the cloud, as does any mode whose engine is not ready.
            // 强制引擎识别 (Session.ForceEngine) sends it to the engine as choosing "engine" does.
            if ((ocrMode == "engine" || (Session != null && Session.ForceEngine)) && engReady)
            {
                // 显式选了本机引擎（保留旧链路）
                RecognizeWithEngine();
            }
            else if (ocrMode == "auto" && engReady && ColCuts != null && ColCuts.Length > 0)
            {
                // auto：框内有列线就走本机引擎按线分列，没列线才云端。
                RecognizeWithEngine();
            }
            else RecognizeWithCloud();
        }

        // 本机引擎链路：按框选区域与列线识别；引擎不可用或识别出零行时转云端。
        private void RecognizeWithEngine()
        {
            // These guards repeat the entry checks because this method is also reached from the
            // cloud's short-column fallback.
            if (View == null || Session == null) { status.Text = "未打开文件"; Hint("未打开文件"); return; }
            if (batchBusy) { status.Text = "批量识别进行中…（可点【■ 停止】中断后再单页识别）"; return; }
            if (cropRectPt == null || cropRectPt.Length < 4) { status.Text = "请先在图纸上框选要识别的区域"; Hint("请先在图纸上框选要识别的区域"); return; }
            if (ocrBusy) return;   // 防连点
            // An unavailable engine silently switches to the cloud path, which runs its own
            // guards.
            if (!EngineReady) { RecognizeWithCloud(); return; }
            // 把识别放到后台线程：在 UI 线程跑会把界面冻住，看不到「识别中…」读数
            var cuts = ColCuts;
            var session = Session;
            string pathA = View.Doc.Path;
            int pageA = OcrPageOf();
            double[] rectA = cropRectPt;
            // Busy mode starts before the task is queued, so a second click is stopped by the
            // ocrBusy guard.
            BeginOcrBusy("识别中");
            System.Threading.Tasks.Task.Run(() =>
            {
                PageOcrResult r = null; string err = null;
                // Exceptions are turned into a message inside the task, so nothing escapes the
                // thread-pool thread.
                try { r = session.RecognizePage(pathA, pageA, rectA, cuts); } catch (Exception ex) { err = ex.Message; }
                // All UI updates go back through the Dispatcher because status, buttons and the
                // table belong to the UI thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Busy mode ends first so the cloud fallback below is not blocked by its own
                    // ocrBusy guard.
                    EndOcrBusy();
                    if (err != null) { RecognizeFailed("识别异常：" + err); return; }
                    if (r == null) { RecognizeFailed("识别失败：本机识别引擎无应答"); return; }
                    if (!r.Ok) { RecognizeFailed("识别失败：" + (string.IsNullOrEmpty(r.Error) ? "未知错误" : r.Error)); return; }
                    if (r.Table == null || r.Table.Rows.Count == 0)
                    {
                        // 引擎零行 = 框没套住内容：先清掉上轮产物防止被导出，再转云端识别
                        ClearTableModel();
                        try { PerfTiming.Mark("engine-empty → 转云端 p" + r.Page); } catch { }
                        RecognizeWithCloud(); return;
                    }
                    // 本机链路也做一次表头别名归一
                    try { NormalizeEngineHeader(r.Table); } catch { }
                    ShowTable(r);
                }));
            });
        }

        // 去掉 GLM 错误文本的「智能提取失败：」前缀（环境变量 TALROLOR_MSG_ONE_PREFIX=0 时保留原文）
        private static string StripGlmPrefix(string s)
        {
            // When the variable is exactly "0", the text is returned untouched, with null mapped
            // to "".
            if (Environment.GetEnvironmentVariable("TALROLOR_MSG_ONE_PREFIX") == "0") return s ?? "";
            string t = s ?? "";
            // Only one leading prefix is removed, using ordinal comparison.
            if (t.StartsWith("智能提取失败：", StringComparison.Ordinal)) t = t.Substring("智能提取失败：".Length);
            return t;
        }

        // 自动化环境放行 mock：ForceMock（cfg 注入）或以 --selftest / --guismoke 启动。
        private static bool AutomationMockAllowed
        {
            get
            {
                // A ForceMock setting is enough by itself. Otherwise any exact --selftest or
                // --guismoke argument allows the mock.
                if (ClientFactory.ForceMock) return true;
                try { foreach (string a in Environment.GetCommandLineArgs()) if (a == "--selftest" || a == "--guismoke") return true; } catch { }
                return false;
            }
        }

        // 本机引擎是否可用：Backend=="real" 放行；自动化环境的 mock 也放行；其余拒绝
        private bool EngineReady
        {
            get
            {
                // Ocr is read once, so the null check and the Backend check use the same instance.
                var o = Ocr;
                if (o == null) return false;
                // "real" is matched without regard to case. Any other backend counts as ready only
                // under the automation conditions.
                if (string.Equals(o.Backend, "real", StringComparison.OrdinalIgnoreCase)) return true;
                return AutomationMockAllowed;
            }
        }

        // 写到主窗口状态栏（识别/批量/拦截提示）
        private void Hint(string text)
        {
            // Does nothing when the panel is not hosted in a MainWindow. Errors are swallowed.
            try { if (Window.GetWindow(this) is MainWindow w) w.SetStatus(text); } catch { }
        }

        // 识别期间禁用「开始识别」「批量识别」防连点；统一完成/失败复位。
        // 同时起一个 1 秒跳动读数（「识别中…（已用 x 秒）」）。
        private void BeginOcrBusy(string label)
        {
            // The label defaults to "识别中" when it is empty.
            ocrBusy = true;
            ocrBusyLabel = string.IsNullOrEmpty(label) ? "识别中" : label;
            ocrBusyT0 = DateTime.Now;
            if (startBtn != null) startBtn.IsEnabled = false;               // 第一步按钮
            if (batchBtnUi != null) batchBtnUi.IsEnabled = false;           // 第3步按钮
            status.Text = ocrBusyLabel + "…（已用 0 秒）";
            Hint(ocrBusyLabel + "…请稍候");
            // The timer is created once and reused. Later calls only restart it.
            if (ocrBusyTimer == null)
            {
                ocrBusyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                // The tick stops the timer as soon as ocrBusy is false, so a missed Stop call
                // cannot keep it running. It reads ocrBusyLabel on each tick, so the latest label
                // is shown.
                ocrBusyTimer.Tick += (s, e) => {
                    if (!ocrBusy) { ocrBusyTimer.Stop(); return; }
                    // Elapsed time is wall-clock time since ocrBusyT0, truncated to whole seconds.
                    status.Text = ocrBusyLabel + "…（已用 " + (int)(DateTime.Now - ocrBusyT0).TotalSeconds + " 秒）";
                };
            }
            ocrBusyTimer.Start();
        }
        private void EndOcrBusy()
        {
            // The flag is cleared before the timer stops, so a tick that is already queued also
            // sees idle and stops itself.
            ocrBusy = false;
            if (ocrBusyTimer != null) try { ocrBusyTimer.Stop(); } catch { }
            if (startBtn != null) startBtn.IsEnabled = true;   // 恢复按钮
            if (batchBtnUi != null) batchBtnUi.IsEnabled = true;
        }

        private void RecognizeFailed(string msg)
        {
            // An empty message is replaced by a generic one, so the status bar and dialog are
            // never blank.
            if (string.IsNullOrEmpty(msg)) msg = "识别失败（未知原因）";
            status.Text = msg;
            Hint(msg);
            try
            {
                Window w = Window.GetWindow(this);
                // The warning box is owned by the hosting window when there is one. Otherwise it
                // is shown unowned.
                if (w != null) MessageBox.Show(w, msg, "识别失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                else MessageBox.Show(msg, "识别失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch { }
        }


        // 前6.12 默认链路：云端 OCR + LLM 摘录（GlmChain）。识别当前框选区域 → Markdown 表（按用户列线分列）。
        private void RecognizeWithCloud()
        {
            if (View == null || Session == null) { status.Text = "未打开文件"; Hint("未打开文件"); return; }
            if (batchBusy) { status.Text = "批量识别进行中…（可点【■ 停止】中断后再单页识别）"; return; }   // 勿与批量同抢后端
            if (cropRectPt == null || cropRectPt.Length < 4)
            {
                status.Text = "请先在图纸上框选要识别的区域";
                Hint("请先在图纸上框选要识别的区域"); return;
            }
            // Both the single-page flag and the cloud flag block a new request, so only one cloud
            // call runs at a time.
            if (ocrBusy || glmBusy) return;   // 防连点
            int page = OcrPageOf();
            // 按钮锁定 + 每秒跳动的「已用 x 秒」读数
            BeginOcrBusy("云端识别中");
            // The first callback receives the extracted rows. The second receives an error text.
            // Each callback ends busy mode before anything else.
            GlmRecognizeAsync(rows =>
            {
                EndOcrBusy();
                // Marks that a single page was recognized, which StartBatchFlow requires, and
                // records single mode as the latest run.
                singleRecognized = true; lastWasBatch = false;   // 方式切换两态：单页 vs 批量（横幅文案按态生成）
                // Null or empty rows both clear the table, so an old result cannot be exported
                // under a new run.
                if (rows == null || rows.Count == 0)
                {
                    ClearTableModel();   // 空表不留上轮产物
                    status.Text = "云端识别完成：0 行（云端多次请求都没返回内容——选区可能太淡/太小，请核对框选或画线后重试）";
                    Hint("云端识别完成：0 行（未识别到表格内容，请核对框选区域/列线）");
                }
                else
                {
                    // The short-column fallback needs at least one user cut, a ColShort flag and a
                    // ready engine. For example, 3 cuts expect 4 columns, and a 2-column result
                    // switches to the engine, which can run because busy mode has already ended.
                    var gr = lastGlm;
                    // 少列兜底：云端返回列数少于列线应有列数、且引擎可用时，改走本机引擎按列线分列
                    if (gr != null && gr.UserCuts >= 1 && gr.ColShort && EngineReady)
                    {
                        status.Text = "云端仅返回 " + gr.Cols + " 列（按列线应有 " + (gr.UserCuts + 1) + " 列）→ 改用本机引擎按列线分列…";
                        Hint("云端少列，改用本机引擎按列线分列");
                        RecognizeWithEngine();
                        return;
                    }
                    // The rows are stored with the page they came from before validation reads the
                    // model back.
                    SetGlmModel(rows, page);
                    singleHardFlag = "";
                    var tbl = CurrentModelTable();
                    // A null validation result counts as "no problem". Validation errors are
                    // ignored.
                    if (tbl != null) { try { singleHardFlag = RecognitionSession.HardValidate(tbl) ?? ""; } catch { } }
                    string base0 = "云端识别完成：" + rows.Count + " 行（第 " + page + " 页" + CutsSuffix() + "）";
                    if (!string.IsNullOrEmpty(singleHardFlag))
                    {
                        try
                        {
                            // The warning row goes at index 1, just below the header row, and is
                            // padded to the header width. For example, a 5-column header gives the
                            // warning cell plus 4 empty cells.
                            if (tableModel != null && tableModel.Count > 0)
                                tableModel.Insert(1, new[] { "\u26a0 需人工确认（" + singleHardFlag + "）" }
                                    .Concat(Enumerable.Repeat("", Math.Max(0, tableModel[0].Length - 1))).ToArray());
                            // The table is redrawn because the model was changed after
                            // SetGlmModel.
                            RenderTableModel();
                        }
                        catch { }
                        base0 += "；⚠ 需人工确认：" + singleHardFlag;
                    }
                    status.Text = base0;
                    Hint(base0);
                    SplitAutoExpand();
                }
            }, err =>
            {
                EndOcrBusy();
                // Errors go through StripGlmPrefix so the "识别失败" prefix below is not stacked on an
                // existing one.
                string msg = string.IsNullOrEmpty(err) ? "识别失败：云端未返回结果" : StripGlmPrefix(err);
                // Any message containing "断网" is shortened to that word. Other messages gain the
                // "识别失败：" prefix unless they already contain it.
                if (msg.IndexOf("断网", StringComparison.Ordinal) >= 0) msg = "断网";
                else if (msg.IndexOf("识别失败", StringComparison.Ordinal) < 0) msg = "识别失败：" + msg;
                status.Text = msg; Hint(msg);
            });
        }


        // 有用户列线时追加「，按列线 N 条分列 → M 列」（云端少列时注明应有列数）
        private string CutsSuffix()
        {
            var gr = lastGlm;
            // No suffix is added without cloud metadata or without at least one user cut line.
            if (gr == null || gr.UserCuts < 1) return "";
            // For example, with 2 cuts and 2 columns returned with ColShort set, the text reads
            // "按列线 2 条分列 → 2 列（云端少列：应有 3 列）". Zero columns shows "未出结果".
            string s = "，按列线 " + gr.UserCuts + " 条分列 → " + (gr.Cols > 0 ? gr.Cols + " 列" : "未出结果");
            if (gr.ColShort) s += "（云端少列：应有 " + (gr.UserCuts + 1) + " 列）";   // 用户一眼知少列不是识别没跑
            return s;
        }


        // 单页识别完成：填表 + 状态栏；没有表则清空表格。
        private void ShowTable(PageOcrResult r)
        {
            // A missing result or table clears the model instead of keeping the previous one.
            if (r == null || r.Table == null)
            {
                ClearTableModel();
                return;
            }
            singleRecognized = true; lastWasBatch = false;
            // The flag value false is the same one the batch flow does not use here, so the table
            // is filled as a single-page result.
            SetTableModelFromResult(r, false);
            // 有结果就显示第2步底栏
            if (resFoot != null && tableModel != null && tableModel.Count > 0) resFoot.Visibility = Visibility.Visible;
            if (UiOpt("TALROLOR_UI_A_INFO") && resSubUi != null)
            {
                // The suspect count adds the non-empty check strings and every mark. For example,
                // checks ["", "x", ""] with 2 marks gives 3.
                int flags = r.Table.Checks.Count(c => c.Length > 0) + r.Table.Marks.Count;
                resSubUi.Text = "第 " + r.Page + " 页 · " + r.Table.Rows.Count + " 行" + (flags > 0 ? " · 可疑 " + flags + " 处" : "");
            }
            // Listeners are told a result exists. Exceptions in a handler do not stop the status
            // update.
            try { if (ResultsChanged != null) ResultsChanged(true); } catch { }
            status.Text = "识别完成：第 " + r.Page + " 页 " + r.Table.Rows.Count + " 行" + (r.CacheHit ? "（缓存命中）" : "")
                        + "；可疑/错误 " + r.Table.Checks.Count(c => c.Length > 0) + " 行" + MarksSuffix(r.Table.Marks);
            SplitAutoExpand();
        }

        // 「⛏ 批量识别全部页」：校验前提 → 确认 → 输入页码范围 → 拍下本轮快照、备好进度区 → 后台逐页识别。
        public void StartBatchFlow()
        {
            var run = new BatchRun();
            run.panel = this;
            // The trial-licence check runs before any other precondition, so trial users get this
            // message even with no file open.
            if (LicenseCenter.BatchBlockedForTrial())
            {
                status.Text = "批量识别为正式版功能，试用版暂不支持（可逐页识别）";
                Hint("批量识别需正式版授权：可先逐页识别，或加微信 support-demo 升级");
                try { PerfTiming.Mark("batch:trial-deny lvl=" + LicenseCenter.LevelOf()); } catch { }
                return;
            }
            if (View == null || Session == null) { status.Text = "未打开文件"; Hint("未打开文件"); return; }
            if (batchBusy) { status.Text = "批量识别进行中…（可点【■ 停止】中断）"; return; }
            // 防重入：单页识别进行中不再开一轮批量
            if (ocrBusy || glmBusy) { status.Text = "识别进行中，请稍候再点批量识别"; Hint("识别进行中，请稍候再批量"); return; }
            if (cropRectPt == null || cropRectPt.Length < 4)
            {
                status.Text = "请先框选要识别的区域，点【▶ 开始识别】识别一页并调好列线，再点【⛏ 批量识别全部页】";
                Hint("请先框选识别区域并识别一页，再批量识别全部页");
                return;
            }
            // At least one single-page recognition must have finished, so the box and cuts have
            // been checked before they are applied to every page.
            if (!singleRecognized)
            {
                // 先用单页识别一页校对确认（列线/列功能调准）再批量
                status.Text = "请先点【▶ 开始识别】识别一次、确认结果与列线无误，再点【⛏ 批量识别全部页】";
                Hint("请先识别一次并调好列线，再批量识别全部页");
                return;
            }
            run.total = View.Doc.PageCount;
            if (!(run.total > 0)) { status.Text = "文件页数无效，无法批量识别"; Hint("文件页数无效，无法批量识别"); return; }
            double[] cuts = ColCuts;
            // With no cut lines, the confirmation names the separator from sepBox instead, shown
            // as "," when there is no box.
            bool hasCuts = cuts != null && cuts.Length >= 1;
            bool confirmed = ConfirmFlow("将对全部 " + run.total + " 页，按当前选区位置" + (hasCuts ? "和列线" : $"与分隔符「{(sepBox != null ? sepBox.Text : ",")}」") + "逐页识别，并带页码合并导出。\n\n过程中可点「⏸ 暂停」断点续跑、「■ 停止」中断。是否开始？", "开始批量");
            if (!confirmed) { status.Text = "已取消批量识别"; return; }
            // 批量前让用户输入页码范围（默认全部）
            bool isFullDef = false;
            // A null answer means the prompt was cancelled.
            string pageInput = PromptRangeFlow("批量页码（默认全部；可填 1,4-8,12）：", "全部", ref isFullDef);
            if (pageInput == null) { status.Text = "已取消批量识别（未输入页码范围）"; return; }
            var parsedPages = RecognitionSession.ParsePageRange(pageInput, run.total);
            // A null parse result means all pages from 1 to total. An empty list cancels on the
            // next line.
            run.pages = parsedPages ?? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(1, run.total));
            if (run.pages.Count == 0) { status.Text = "页码范围无效，已取消批量识别"; Hint("页码范围无效"); return; }
            // From here on, total counts the selected pages. pc keeps the document's page count.
            run.total = run.pages.Count;
            run.session = Session;
            run.path = View.Doc.Path;
            // The box is cloned so later box edits do not reach the background run. The cuts are
            // stored as the same array.
            run.rect = (double[])cropRectPt.Clone();   // 拍快照，防批量中途改框影响后台识别
            run.cuts = cuts;
            run.pc = View.Doc.PageCount;
            // 文件字节数（取不到记 0）
            run.fileSize = 0; try { run.fileSize = new System.IO.FileInfo(run.path).Length; } catch { }
            try { GlmChain.EngineAvailable = EngineReady; } catch { }
            string ocrModeB = UiPrefs.OcrMode;
            // The engine is used only when it is ready and either the mode is "engine" or
            // ForceEngine is set. Unlike the single-page flow, auto mode never picks the engine
            // here.
            run.cloud = (!EngineReady) || (ocrModeB != "engine" && !run.session.ForceEngine);   // 只有显式选本机引擎（或强制引擎）且引擎可用才走本机
            run.chan = run.cloud ? "云端" : "本机引擎";
            // The arrays have pc+1 slots so they can be indexed by 1-based page numbers. Slot 0 is
            // unused.
            run.pageW = new double[run.pc + 1]; run.pageH = new double[run.pc + 1];
            // If one page fails, the loop stops, and that page and the rest keep width and height
            // 0.
            try { for (int i = 1; i <= run.pc; i++) { DocPage info = View.Doc.PageInfo(i); run.pageW[i] = info.W; run.pageH[i] = info.H; } } catch { }
            // 拓展③：模板锚定（UiPrefs.BatchAnchor 开启且有模板列线时）
            run.anchorOn = UiPrefs.BatchAnchor && tplFrameLines != null;
            // Per-run counters, flagged-page lists and reasons start fresh for each batch.
            blankSkips = 0; flaggedPages = 0;
            lastBatchFlagged = new List<int>(); lastBatchFlagReasons = new Dictionary<int, string>();
            // A new token source is made for each run and its token goes into the snapshot. The
            // gate starts signalled and batchPaused starts false.
            cts = new CancellationTokenSource(); run.token = cts.Token; batchPaused = false;
            batchGate = new ManualResetEventSlim(true);
            run.report = new BatchReport { Total = run.total };
            lastBatch = run.report; lastBatchCanceled = 0;
            // Setting batchBusy makes every single-page entry point refuse to start until it is
            // cleared.
            batchBusy = true;
            quotaStop = false;
            if (UiOpt("TALROLOR_UI_A_HINT"))
            {
                if (startHintUi != null) startHintUi.Visibility = Visibility.Collapsed;
                if (batchHintUi != null) batchHintUi.Visibility = Visibility.Collapsed;
            }
            if (UiOpt("TALROLOR_UI_A_BATCH"))
            {
                if (batchPauseRowUi != null) batchPauseRowUi.Visibility = Visibility.Visible;   // 暂停/停止只给批量态
                if (regenBtnUi != null) regenBtnUi.IsEnabled = false;   // 批量进行中禁止重新生成
            }
            if (startBtn != null) startBtn.IsEnabled = false;
            if (batchBtnUi != null) batchBtnUi.IsEnabled = false;
            progressSection.Visibility = Visibility.Visible;
            // The progress bar runs over the number of selected pages, not the document's page
            // count.
            progress.Minimum = 0; progress.Maximum = run.total; progress.Value = 0;
            progressText.Text = "0 / " + run.total + "（成功 0，失败 0）";
            excSection.Visibility = Visibility.Collapsed;
            reconcileBox.Items.Clear();
            status.Text = "批量识别中…共 " + run.total + " 页（" + run.chan + "逐页识别，第 1 页开始；可点【■ 停止】中断）";
            Hint("批量识别开始：共 " + run.total + " 页（" + run.chan + "）");
            // Iterate runs on the thread pool with the run object as its only shared snapshot.
            // This method returns straight away.
            Task.Run(new Action(run.Iterate));
        }

        // 一轮批量识别的快照（页范围、框、列线、通道、进度报告等），在后台线程上执行
        private sealed partial class BatchRun
        {
            /// <summary>
            /// The owning panel, for callbacks from the background run.
            /// </summary>
            public RecogPanel panel;
            /// <summary>
            /// Number of selected pages, matching the length of pages.
            /// </summary>
            public int total;
            public List<int> pages;
            public RecognitionSession session;
            public string path;
            public double[] rect;
            public double[] cuts;
            /// <summary>
            /// Document page count. It sets the size of pageW and pageH, which are indexed by page
            /// number.
            /// </summary>
            public int pc;
            public long fileSize;
            public bool cloud;
            public string chan;
            public double[] pageW;
            public double[] pageH;
            /// <summary>
            /// Template anchoring applies only when the preference was on and template frame lines
            /// existed at launch.
            /// </summary>
            public bool anchorOn;
            public CancellationToken token;
            public BatchReport report;
        }
    }
}
