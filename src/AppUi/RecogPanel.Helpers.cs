/*
 * Keeps the recognition panel's result table as a list of string rows plus cell and row marks, and
 * redraws it into resGrid. The model is filled from an engine page result, from cloud rows or from
 * a merged batch report. Each setter clears llmMarks and llmOriginals and then calls
 * RenderTableModel, and most of them also notify ResultsChanged. Alongside sit the per-page
 * rectangle and column-cut scaling used by batch runs, a blank-page test, and automatic column
 * cuts and zoom after a preview. It also holds the pause toggle, the prompts, middle-button
 * panning between two scroll viewers, and tearing the panel out into its own window, which puts it
 * back in its old slot when that window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    // 结果表格模型（右侧识别结果区）、批量的逐页框/列线换算、提示对话框、暂停、中键平移与「登」独立出窗。
    public sealed partial class RecogPanel : DockPanel
    {
        // ── 结果表格模型 ──

        private void ClearTableModel()
        {
            // Resets every part of the model, redraws an empty grid, hides the footer and reports
            // that no results remain; an exception from a listener is swallowed, so clearing
            // always completes.
            tableModel = null; tableModelMarks = null; tableModelHasHeader = false; tableModelIsBatch = false;
            tableModelPage = 0; tableModelHeaderNote = ""; tableModelRawGlm = false;
            llmMarks.Clear(); llmOriginals.Clear();
            RenderTableModel();
            if (resFoot != null) resFoot.Visibility = Visibility.Collapsed;
            try { if (ResultsChanged != null) ResultsChanged(false); } catch { }
        }

        // 引擎结果：表头 + 数据行；可疑行（Checks）与格标记（Marks）按模型行号记下
        private void SetTableModelFromResult(PageOcrResult r, bool isBatch)
        {
            RecogTable t = r.Table;
            var model = new List<string[]>();
            if (t.HasHeader) model.Add(t.Header);
            model.AddRange(t.Rows);
            // Engine rows are numbered without the header, but in the model the header is row 0,
            // so each mark's Row is shifted by hdr; e.g. a mark on engine row 2 of a table with a
            // header lands on model row 3.
            int hdr = t.HasHeader ? 1 : 0;
            var marks = new List<CellMark>();
            foreach (CellMark m in t.Marks)
                marks.Add(new CellMark { Row = m.Row + hdr, Col = m.Col, Type = m.Type, Orig = m.Orig, New = m.New, Tip = m.Tip });
            // Each non-empty Checks entry becomes a whole-row mark with Col -1; RenderTableModel
            // tints such rows, and CurrentModelTable leaves them out.
            for (int i = 0; i < t.Checks.Count; i++)
                if (!string.IsNullOrEmpty(t.Checks[i])) marks.Add(new CellMark { Row = i + hdr, Col = -1, Type = "check", Tip = t.Checks[i] });
            tableModel = model; tableModelMarks = marks; tableModelHasHeader = t.HasHeader;
            tableModelIsBatch = isBatch; tableModelPage = r.Page; tableModelRawGlm = false;
            lastGlm = null;   // the table shown is the engine's now: export must not take the earlier cloud rows
            llmMarks.Clear(); llmOriginals.Clear();
            RenderTableModel();
        }

        // 云端结果：行数组原样引用（改格即改导出用的原始行）；首行像表头才当表头
        private void SetGlmModel(List<string[]> rows, int page)
        {
            // The list is copied but the string arrays are not, so SetModelCell edits write into
            // the caller's rows; a null list gives an empty model.
            tableModel = new List<string[]>(rows ?? new List<string[]>());
            // Whether there is a header is guessed from the first row's content, not given by the
            // source.
            tableModelHasHeader = tableModel.Count > 0 && RecogExport.LooksLikeHeaderRow(tableModel[0]);
            tableModelMarks = new List<CellMark>(); tableModelIsBatch = false; tableModelPage = page; tableModelRawGlm = true;
            llmMarks.Clear(); llmOriginals.Clear();
            RenderTableModel();
            try { if (ResultsChanged != null) ResultsChanged(tableModel.Count > 0); } catch { }
        }

        // 批量结果：与导出同一张合并表（页码/管线号 + 各页行）；返回数据行数
        private int SetBatchModel(BatchReport rep)
        {
            // Labels come from the BookmarkLabelsOf callback when one is set; a missing callback,
            // or one that throws, gives an empty map.
            Dictionary<int, string> labels = null; try { if (BookmarkLabelsOf != null) labels = BookmarkLabelsOf(); } catch { }
            tableModel = RecogExport.BuildBatchAoaSameAsSingle(rep.Results, labels ?? new Dictionary<int, string>());
            // The merged table's first row always counts as the header, so there are Count - 1
            // data rows, and ResultsChanged is true only when at least one data row follows; e.g.
            // 5 model rows return 4.
            tableModelHasHeader = tableModel.Count > 0; tableModelMarks = new List<CellMark>();
            // Whether the rows count as raw cloud output is carried over from the last batch run.
            tableModelIsBatch = true; tableModelPage = 0; tableModelRawGlm = lastBatchRawGlm;
            llmMarks.Clear(); llmOriginals.Clear();
            RenderTableModel();
            try { if (ResultsChanged != null) ResultsChanged(tableModel.Count > 1); } catch { }
            return Math.Max(0, tableModel.Count - 1);
        }

        // 单页模型 → RecogTable（批量合并表或没有结果时为 null）
        private RecogTable CurrentModelTable()
        {
            // A merged batch table spans many pages and has no single RecogTable, so it gets null,
            // the same as an empty model.
            if (tableModel == null || tableModel.Count == 0 || tableModelIsBatch) return null;
            var t = new RecogTable { Page = CurrentModelPage(null) };
            if (tableModelHasHeader) t.Header = tableModel[0];
            t.Rows.AddRange(tableModel.Skip(tableModelHasHeader ? 1 : 0));
            // Only cell marks are copied; row-level check marks (Col < 0) stay with the panel.
            if (tableModelMarks != null) t.Marks.AddRange(tableModelMarks.Where(m => m.Col >= 0));
            return t;
        }

        /// <summary>
        /// The page is resolved in this order: the given table's own positive page, then the
        /// model's page, then OcrPageOf(); batch models store page 0 and so fall through.
        /// </summary>
        private int CurrentModelPage(RecogTable model)
        {
            if (model != null && model.Page > 0) return model.Page;
            return tableModelPage > 0 ? tableModelPage : OcrPageOf();
        }

        private void SetModelCell(int r, int c, string text, bool user)
        {
            // Coordinates that are out of range or point at a null row are ignored; r counts the
            // header as row 0 when there is one.
            if (tableModel == null || r < 0 || r >= tableModel.Count || tableModel[r] == null || c < 0 || c >= tableModel[r].Length) return;
            tableModel[r][c] = text ?? "";
            // 用户认定的格不再标可疑
            if (user && tableModelMarks != null) tableModelMarks.RemoveAll(m => m.Row == r && m.Col == c);
        }

        private void RenderTableModel()
        {
            if (resGrid == null) return;
            // The grid is rebuilt from scratch on every call; with no model it is left empty.
            resGrid.Children.Clear(); resGrid.RowDefinitions.Clear(); resGrid.ColumnDefinitions.Clear();
            if (tableModel == null || tableModel.Count == 0) return;
            // The column count is the length of the longest row, and shorter rows get blank
            // trailing cells; e.g. rows of 3, 5 and 4 items give 5 columns.
            int cols = tableModel.Max(row => row != null ? row.Length : 0);
            for (int c = 0; c < cols; c++) resGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int r = 0; r < tableModel.Count; r++)
            {
                resGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                string[] row = tableModel[r] ?? new string[0];
                bool head = tableModelHasHeader && r == 0;
                // The row mark is the first mark with Col < 0 on this row; it colours only those
                // cells that have no mark of their own.
                CellMark rowMark = tableModelMarks != null ? tableModelMarks.FirstOrDefault(m => m.Row == r && m.Col < 0) : null;
                for (int c = 0; c < cols; c++)
                {
                    // An LLM mark wins over an engine mark on the same cell.
                    CellMark mark = llmMarks.FirstOrDefault(m => m.Row == r && m.Col == c)
                        ?? (tableModelMarks != null ? tableModelMarks.FirstOrDefault(m => m.Row == r && m.Col == c) : null);
                    var cell = new Border
                    {
                        BorderThickness = new Thickness(0, 0, 1, 1),
                        Padding = new Thickness(4, 1, 4, 1),
                        Child = new TextBlock { Text = c < row.Length ? row[c] ?? "" : "", FontSize = 11.5, FontWeight = head ? FontWeights.Bold : FontWeights.Normal },
                    };
                    cell.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink100");
                    // Background priority is: header surface, then a cell mark (yellow for LLM,
                    // rose for others), then the pale row tint; the tooltip follows the same
                    // cell-then-row order.
                    if (head) cell.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
                    else if (mark != null) cell.Background = mark.Type == "llm" ? Brushes.LightYellow : Brushes.MistyRose;
                    else if (rowMark != null) cell.Background = new SolidColorBrush(Color.FromRgb(255, 241, 241));
                    string tip = mark != null ? mark.Tip : rowMark != null ? rowMark.Tip : null;
                    if (!string.IsNullOrEmpty(tip)) cell.ToolTip = tip;
                    Grid.SetRow(cell, r); Grid.SetColumn(cell, c);
                    resGrid.Children.Add(cell);
                }
            }
        }

        private string MarksSuffix(List<CellMark> marks)
        {
            // Gives the status-line tail for a mark count, or an empty string when there are no
            // marks.
            return marks == null || marks.Count == 0 ? "" : "；标记可疑格 " + marks.Count + " 处（红底，悬停看原因）";
        }

        // ── 识别前 / 预览后 ──

        private void PreRecognizeChecks()
        {
            // 没画列线时提示一次：列按识别结果自动分
            if ((ColCuts == null || ColCuts.Length == 0) && !noCutHintShown)
            {
                // noCutHintShown limits this hint to once for the panel's lifetime.
                noCutHintShown = true;
                Hint("未画列线：按识别结果自动分列（在预览上点击可加竖向列线，按线精确分列）");
            }
        }

        // 设置开启「自动分列」时：预览里贯穿大半高度的竖向表格线（边框除外）作为列线
        private void AutoColsAfterPreview()
        {
            // Runs only when the preference is on, no cuts are drawn yet and a previewed region is
            // known; a preview image that cannot be decoded ends it quietly.
            if (!UiPrefs.AutoCols || colCuts.Count > 0 || lastPreviewRect == null) return;
            int w, h; byte[] px;
            if (!GlmPix.Decode(lastPreviewB64, out w, out h, out px)) return;
            // The outermost ruled lines are the table's own frame (at the crop's edges or inside it), not column cuts.
            var lines = GlmPix.RuledLines(w, h, px).OrderBy(lx => lx).ToList();
            // The sorted pixel positions lose their first and last line, so fewer than three lines
            // yield no cuts. The rest map from preview pixels to region width; e.g. lines at 5,
            // 120, 300 and 590 in a 600-pixel preview of a 300-wide region give cuts 60 and 150.
            foreach (double lx in lines.Skip(1).Take(lines.Count - 2))
                colCuts.Add(Math.Round(lx / w * lastPreviewRect[2], 2));
            if (colCuts.Count == 0) return;
            colCuts.Sort();
            RefreshColLines();
            status.Text = "已按表格竖线自动分列：" + colCuts.Count + " 条列线（可拖动微调/双击删除）";
        }

        // 设置开启「自动缩放」时：新选区的预览就绪后按宽度适配
        private void AutoZoomToRegion()
        {
            // Queued at ContextIdle so that the new preview has been laid out first; a pvNatW of 0
            // or less means no image width is known yet, and nothing is zoomed.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (pvNatW <= 0) return;
                pvZoom = 1.0;
                ApplyPvZoomLayout();
            }), DispatcherPriority.ContextIdle);
        }

        // ── 批量：逐页框与列线 ──

        // 选区按本页与模板页的尺寸比例换算（同尺寸页原样）
        private static double[] RectOfPage(int page, double[] rect, double[] pageW, double[] pageH, int tplW, int tplH)
        {
            // A page index beyond the size arrays counts as size 0, which, like an unknown
            // template size, keeps the rect unchanged.
            double pw = page < pageW.Length ? pageW[page] : 0, ph = page < pageH.Length ? pageH[page] : 0;
            // Sizes within 1 unit of the template count as equal; a copy is returned so the caller
            // never shares the template rect.
            if (tplW <= 0 || tplH <= 0 || pw <= 0 || ph <= 0 || (Math.Abs(pw - tplW) < 1 && Math.Abs(ph - tplH) < 1))
                return (double[])rect.Clone();
            // Each axis scales on its own; e.g. a 600×800 template and a 1200×1600 page turn
            // [10,20,30,40] into [20,40,60,80].
            double sx = pw / tplW, sy = ph / tplH;
            return new[] { rect[0] * sx, rect[1] * sy, rect[2] * sx, rect[3] * sy };
        }

        private static double[] ScaleCuts(double[] cuts, double s)
        {
            // Cuts are offsets along the region width, scaled by one factor and rounded to two
            // decimals; null stays null.
            return cuts == null ? null : cuts.Select(c => Math.Round(c * s, 2)).ToArray();
        }

        // 模板锚定：选区保持相对模板图框（x0/y0，模板页 pt）左上角的原尺寸偏移，图框随页尺寸等比移动；没有图框线则不锚定
        private double[] AnchorRectOfPage(int page, double[] rect, double[] pageW, double[] pageH, Dictionary<string, object> frameLines)
        {
            // Null means no anchoring: there is no x0/y0 in the frame lines, the template size is
            // unknown, or the page is out of range or has zero size.
            if (frameLines == null || !frameLines.ContainsKey("x0") || !frameLines.ContainsKey("y0") || tplPageW <= 0 || tplPageH <= 0) return null;
            if (page >= pageW.Length || pageW[page] <= 0 || pageH[page] <= 0) return null;
            double fx0 = Convert.ToDouble(frameLines["x0"]), fy0 = Convert.ToDouble(frameLines["y0"]);
            double sx = pageW[page] / tplPageW, sy = pageH[page] / tplPageH;
            // rect 已按页比例换算：先还原成模板页上的偏移与尺寸
            return new[] { fx0 * sx + (rect[0] / sx - fx0), fy0 * sy + (rect[1] / sy - fy0), rect[2] / sx, rect[3] / sy };
        }

        // 真空白页：低倍渲染整页，几乎没有深色像素
        private bool BlankPageCheck(string pdf, int page, double w, double h)
        {
            // Renders so that the longer side is about 600 pixels, with the scale clamped to
            // 0.1–1.0; a 1200×1600 page renders at 0.375, and a 100-wide page at 1.0.
            double scale = Math.Max(0.1, Math.Min(1.0, 600.0 / Math.Max(1, Math.Max(w, h))));
            Dictionary<string, object> r = Annot.RenderPage(pdf, page, scale, 70);
            // A failed render or an image that cannot be decoded counts as not blank.
            if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"]) || !r.ContainsKey("dataUrl")) return false;
            int pw, ph; byte[] px;
            if (!GlmPix.Decode(Convert.ToString(r["dataUrl"]), out pw, out ph, out px)) return false;
            // The page counts as blank when FaintRatio of the decoded image is below 0.0001.
            return GlmPix.FaintRatio(pw, ph, px) < 0.0001;
        }

        private sealed partial class BatchRun
        {
            // 后台线程：按本轮快照建任务并发跑完，结束回 UI 线程汇总（BatchDone）
            internal void Iterate()
            {
                // Copies this run's snapshot fields into a new BatchJob and calls RunWorkers on
                // it.
                new BatchJob
                {
                    pages = pages, Owner = panel, token = token, total = total, rect = rect, pageW = pageW, pageH = pageH,
                    cuts = cuts, anchorOn = anchorOn, path = path, cloud = cloud, fileSize = fileSize, pc = pc,
                    session = session, report = report, chan = chan,
                }.RunWorkers();
            }
        }

        private void ToggleBatchPause()
        {
            // Ignored when no batch is running or there is no gate. While paused the gate is
            // reset, and on resume it is set again; the button label and the status line follow
            // the new state.
            if (!batchBusy || batchGate == null) return;
            batchPaused = !batchPaused;
            if (batchPaused) batchGate.Reset(); else batchGate.Set();
            if (batchPauseBtn != null) batchPauseBtn.Content = batchPaused ? "▶ 继续" : "⏸ 暂停";
            status.Text = batchPaused ? "批量识别已暂停（点【▶ 继续】从断点续跑）" : "批量识别继续…";
        }

        // ── 对话框 ──

        // 窗内确认遮罩（无界面探针下自动确定）
        private bool ConfirmFlow(string msg, string title)
        {
            // Message and title are joined into one text, title first, with a blank line between
            // them.
            return TalrolorModal.Confirm(Window.GetWindow(this), title + "\n\n" + msg);
        }

        // 取消返回 null；isDefault = 用户保留了默认值（无界面探针下取默认值，如 TalrolorModal.Confirm 自动确定）
        private string PromptRangeFlow(string prompt, string def, ref bool isDefault)
        {
            // With TALROLOR_UI_HEADLESS=1 no dialog opens, and the default counts as kept.
            if (Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS") == "1") { isDefault = true; return def; }
            string s = TextPrompt.Ask(Window.GetWindow(this), prompt, def);
            // isDefault is true only when an answer came back and, after trimming, equals the
            // default.
            isDefault = s != null && s.Trim() == def;
            return s;
        }

        private string PromptText(string title, string msg, string def)
        {
            // Title and message share one prompt line, joined with a full-width colon.
            return TextPrompt.Ask(Window.GetWindow(this), title + "：" + msg, def);
        }

        // ── 中键拖动平移滚动区 ──

        private void AttachMiddlePan(ScrollViewer source, ScrollViewer target)
        {
            // The three handlers share these captured locals: whether a pan is active, the press
            // point, and the offsets at the time of the press.
            bool on = false; Point p0 = new Point(); double h0 = 0, v0 = 0;
            source.PreviewMouseDown += (s, e) =>
            {
                if (e.ChangedButton != MouseButton.Middle) return;
                // The position is taken relative to target, whose own placement does not change as
                // it scrolls, so the drag delta stays steady.
                on = true; p0 = e.GetPosition(target); h0 = target.HorizontalOffset; v0 = target.VerticalOffset;
                // Capturing on source keeps move and up events arriving when the pointer leaves
                // it; Handled stops the middle press from reaching other handlers.
                source.CaptureMouse(); source.Cursor = Cursors.SizeAll; e.Handled = true;
            };
            source.PreviewMouseMove += (s, e) =>
            {
                if (!on) return;
                Point p = e.GetPosition(target);
                // Offsets move opposite to the pointer so the content follows it; e.g. dragging 30
                // to the right from offset 100 scrolls to 70.
                target.ScrollToHorizontalOffset(h0 - (p.X - p0.X));
                target.ScrollToVerticalOffset(v0 - (p.Y - p0.Y));
            };
            source.PreviewMouseUp += (s, e) =>
            {
                // Only the middle button's release ends the pan.
                if (!on || e.ChangedButton != MouseButton.Middle) return;
                on = false; source.ReleaseMouseCapture(); source.Cursor = null; e.Handled = true;
            };
        }

        // ── 「登」独立出窗：按住操作区顶栏拖出主窗口 → 面板移入独立窗口；关闭独立窗口即放回原处 ──

        private void EnsureTearHook()
        {
            // tearHooked makes the handlers attach only once; with no head bar yet, nothing is
            // hooked and a later call can try again.
            if (tearHooked || opHeadBarUi == null) return;
            tearHooked = true;
            opHeadBarUi.MouseLeftButtonDown += (s, e) => { tearDragging = true; tearStartScreen = PointToScreen(e.GetPosition(this)); };
            opHeadBarUi.MouseLeftButtonUp += (s, e) => tearDragging = false;
            opHeadBarUi.MouseMove += (s, e) =>
            {
                // Any move without the left button pressed ends the drag state, which covers a
                // release that happened outside the bar.
                if (!tearDragging || tornOut || e.LeftButton != MouseButtonState.Pressed) { tearDragging = e.LeftButton == MouseButtonState.Pressed && tearDragging; return; }
                Window owner = Window.GetWindow(this);
                if (owner == null) return;
                Point cur = PointToScreen(e.GetPosition(this));
                WinRect wr;
                if (!GetWindowRect(new WindowInteropHelper(owner).Handle, out wr)) return;
                // Cursor and owner rectangle are compared in screen coordinates; the panel tears
                // out only once the cursor leaves the owner window.
                if (cur.X >= wr.Left && cur.X <= wr.Right && cur.Y >= wr.Top && cur.Y <= wr.Bottom) return;
                TearOut(owner, cur);
            };
        }

        private void TearOut(Window owner, Point screen)
        {
            var host = Parent as Panel;
            if (host == null) return;
            // The index is kept so that closing the window reinserts the panel at its old
            // position.
            int idx = host.Children.IndexOf(this);
            // The window is at least 480×360 even when the docked panel was smaller.
            double w = Math.Max(480, ActualWidth), h = Math.Max(360, ActualHeight);
            tearDragging = false;
            // The panel is removed from the host first, because an element can have only one
            // parent before it becomes the window's content.
            host.Children.Remove(this);
            tornOut = true;
            // Placed so that the cursor sits 40 to the right of and 12 below the window's top-left
            // corner.
            tearWindow = new Window { Title = "智能识别", Content = this, Width = w, Height = h, Left = screen.X - 40, Top = screen.Y - 12, Owner = owner, ShowInTaskbar = false };
            tearWindow.Closed += delegate
            {
                // Clearing Content frees the panel from the closed window before it is reinserted;
                // the index is clamped in case the host lost children in the meantime.
                tearWindow.Content = null; tearWindow = null; tornOut = false;
                host.Children.Insert(Math.Min(idx, host.Children.Count), this);
            };
            tearWindow.Show();
            status.Text = "识别面板已独立出窗（关闭该窗口即放回）";
        }
    }
}
