/*
 * Runs cloud recognition for one page at a time in a batch, turns a finished BatchReport into the
 * progress bar, status line and exception list, exports the batch or single-page table to xlsx,
 * saves and applies position templates, and drives preview zoom. CloudBatchPage renders a page
 * under kernelRenderLock and sends the image through GlmChain.Run. When that yields no table, it
 * retries once with the whole page rotated 90°. BatchDone stores the report in lastBatch and sets
 * lastWasBatch, which Regenerate and ExportFlow later read to pick the batch export route. Every
 * zoom path ends in ApplyPvZoomLayout, and the flags pvSliderBusy and pvLayOutBusy stop slider and
 * resize handlers from re-entering it.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    // ③ 识别工作台：框选裁图→云端识别→表格→导出 Excel + 批量识别全部页 + 异常清单
    public sealed partial class RecogPanel : DockPanel
    {
        // ── 批量：单页云端识别（失败时尝试旋转 90° 再识别一次）──
        PageOcrResult CloudBatchPage(string path, long fileSize, int pageCount, int page, double[] rect, double[] cuts, double pw, double ph)
        {
            // Annot is read once into a local so the null check and the render call use the same
            // instance; when it is null the page fails at once, with no render or cloud call.
            var annot = Annot;
            if (annot == null) return new PageOcrResult { Page = page, Ok = false, Error = "渲染通道未就绪" };
            // The box width is the selection width when rect has at least 4 entries with a
            // positive width, else the page width (at least 1). Example for the scale below:
            // pw=2000, boxW=1000 gives min(4, 3, 3.2)=3; pw=8000 gives 0.75, which the outer Max
            // lifts to 1.
            double boxW = (rect != null && rect.Length >= 4 && rect[2] > 0) ? rect[2] : Math.Max(1, pw);
            // 渲染倍率：4× 封顶，且页宽不超 6000、框宽不超 3200
            double scale = Math.Max(1, Math.Min(Math.Min(4.0, 6000 / Math.Max(1, pw)), 3200 / Math.Max(1, boxW)));
            Dictionary<string, object> rp;
            // Rendering is serialized through kernelRenderLock; a throw inside becomes a failed
            // page result, and the lock statement still releases the lock.
            lock (kernelRenderLock)
            {
                try { rp = annot.RenderPage(path, page, scale, 85); }
                catch (Exception ex) { return new PageOcrResult { Page = page, Ok = false, Error = "页面渲染异常：" + ex.Message }; }
            }
            // A render counts as done only when the dictionary is non-null, its "ok" converts to
            // true and it holds a "dataUrl".
            object rok; bool ok = rp != null && rp.TryGetValue("ok", out rok) && Convert.ToBoolean(rok);
            if (!ok || !rp.ContainsKey("dataUrl")) return new PageOcrResult { Page = page, Ok = false, Error = "页面渲染失败" };
            // GlmChain.Run gets the scale RenderScaleActual reads from the render output, not the
            // requested one.
            double actual = RenderScaleActual(rp, pw, scale);
            GlmChainResult r = null;
            // The first attempt sends the selection rect and column cuts with a final false; the
            // rotated retry below sends null for both and true.
            try { r = GlmChain.Run(path, fileSize, pageCount, page, rect, Convert.ToString(rp["dataUrl"]), actual, cuts, false); }
            catch (Exception ex) { return new PageOcrResult { Page = page, Ok = false, Error = "云端识别异常：" + ex.Message }; }
            if (r == null) return new PageOcrResult { Page = page, Ok = false, Error = "云端无应答" };
            // Success needs at least one row; without a Session the table is an empty RecogTable
            // for the page, while RawRows still hold the rows.
            if (r.Ok && r.Rows != null && r.Rows.Count > 0)
            {
                var pr = new PageOcrResult { Page = page, Ok = true, CacheHit = r.Cached, RawRows = r.Rows };
                pr.Table = Session == null ? new RecogTable { Page = page } : Session.BuildTableRaw(page, r.Rows);
                return pr;
            }
            // 未识别出表格：整页旋转 90° 后不带框选再试一次（跳过缓存）
            if (!r.Hallucinated && !r.Offline && Environment.GetEnvironmentVariable("talrolor_glm_rot_try") != "0")
            {
                // The rotated retry runs only when the first answer was neither Hallucinated nor
                // Offline and talrolor_glm_rot_try is not "0"; any throw while decoding, rotating
                // or encoding is swallowed and falls through to the empty/failed handling below.
                try
                {
                    int w, h; byte[] px;
                    if (GlmPix.Decode(Convert.ToString(rp["dataUrl"]), out w, out h, out px))
                    {
                        byte[] rotated = GlmPix.Rotate90Px(w, h, px);
                        if (rotated != null)
                        {
                            // After a 90° turn, width and height swap, so Encode takes (h, w): an
                            // 1200×800 render becomes 800×1200.
                            string rotUrl = GlmPix.Encode(h, w, rotated, 85);
                            if (rotUrl != null)
                            {
                                // SkipCacheOnce is set only around this call; the inner catch
                                // turns a throw into null before the reset line, so the flag is
                                // always cleared.
                                GlmChain.SkipCacheOnce = true;
                                GlmChainResult rr2 = null;
                                try { rr2 = GlmChain.Run(path, fileSize, pageCount, page, null, rotUrl, actual, null, true); }
                                catch { rr2 = null; }
                                GlmChain.SkipCacheOnce = false;
                                if (rr2 != null && rr2.Ok && rr2.Rows != null && rr2.Rows.Count > 0)
                                {
                                    // The rotated result is marked in Note, and CacheHit is false
                                    // because the cache was skipped.
                                    rr2.Note = rr2.Note + "；旋转90°识别";
                                    var rot = new PageOcrResult { Page = page, Ok = true, CacheHit = false, RawRows = rr2.Rows };
                                    rot.Table = Session == null ? new RecogTable { Page = page } : Session.BuildTableRaw(page, rr2.Rows);
                                    return rot;
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            // The cloud answered with no rows, no error and no Hallucinated/Offline flag: the page
            // counts as a success with an empty table rather than a failed page.
            if (!r.Hallucinated && !r.Offline && string.IsNullOrEmpty(r.Error))
            {
                var rr = new PageOcrResult { Page = page, Ok = true, CacheHit = r.Cached, RawRows = new List<string[]>() };
                rr.Table = Session == null ? new RecogTable { Page = page } : Session.BuildTableRaw(page, new List<string[]>());
                return rr;
            }
            // Every other case is a failure; the timing mark logs ink as a percent with two
            // decimals and the rounded rect or "null", and its try keeps logging from changing the
            // result.
            string err = string.IsNullOrEmpty(r.Error) ? "云端未返回表格" : r.Error;
            try { PerfTiming.Mark("cloudfail p" + page + " hallu=" + r.Hallucinated + " ink=" + (r.PageInk * 100).ToString("F2") + "% rect=" + ((rect != null && rect.Length >= 4) ? Math.Round(rect[0]) + "," + Math.Round(rect[1]) + "," + Math.Round(rect[2]) + "x" + Math.Round(rect[3]) : "null") + " " + err); } catch { }
            // Quota from the response rides on the failed result.
            return new PageOcrResult { Page = page, Ok = false, CacheHit = r.Cached, Error = err, Quota = r.Quota };
        }

        /// <summary>
        /// Cancels the token source if one exists and does not wait; the status wording depends on
        /// whether a batch is running.
        /// </summary>
        public void RequestCancel()
        {
            if (cts != null) cts.Cancel();
            CommandLog.Record("recognize:cancel");
            status.Text = batchBusy ? "已请求停止批量识别：当前页跑完后不再派发新页（完成时会汇总已跑/未跑页数）" : "已请求停止：不再派发新页，进行中页完成后任务数归零";
        }

        /// <summary>
        /// canceled is the count of pages not run and chan is a label shown in brackets in the
        /// summary; busy state is cleared and both start buttons re-enabled before the report is
        /// examined.
        /// </summary>
        void BatchDone(BatchReport report, int canceled, string chan)
        {
            try { PerfTiming.Mark("batch-done-begin total=" + (report != null ? report.Total : -1) + " canceled=" + canceled); } catch { }
            batchBusy = false;
            lastBatch = report;
            lastWasBatch = true;
            lastBatchCanceled = canceled;
            if (startBtn != null) startBtn.IsEnabled = true;
            if (batchBtnUi != null) batchBtnUi.IsEnabled = true;
            // With a null report only the error texts change; the progress bar and exception list
            // keep their previous contents.
            if (report == null) { progressText.Text = "批量识别异常：无报告"; status.Text = "批量识别异常：未拿到识别报告"; Hint("批量识别异常：未拿到识别报告"); }
            else
            {
                int total = report.Total;
                // Pages actually attempted: total 20 with 5 canceled shows "done / 15".
                int doneTotal = Math.Max(0, total - canceled);
                progressSection.Visibility = Visibility.Visible;
                progress.Minimum = 0;
                // A maximum of at least 1 keeps the bar's range non-zero for an empty batch, and
                // Value is clamped so it never exceeds it.
                progress.Maximum = (double)Math.Max(1, total);
                progress.Value = Math.Min(progress.Maximum, report.Done + report.Failed);
                progressText.Text = "完成：" + report.Done + " / " + doneTotal + " 页成功，失败 " + report.Failed + " 页，缓存命中 " + report.CacheHits + " 页"
                    + (blankSkips > 0 ? "，跳过空白页 " + blankSkips + " 页" : "")
                    + (flaggedPages > 0 ? "，需人工确认 " + flaggedPages + " 页" : "")
                    + (canceled > 0 ? "，已停止（" + canceled + " 页未跑）" : "");
                // Pause state is reset, batchGate is set and the pause button label restored, so a
                // later batch starts unpaused.
                batchPaused = false;
                if (batchGate != null) { try { batchGate.Set(); } catch { } }
                if (batchPauseBtn != null) batchPauseBtn.Content = "⏸ 暂停";
                if (UiOpt("TALROLOR_UI_A_BATCH"))
                {
                    if (batchPauseRowUi != null) batchPauseRowUi.Visibility = Visibility.Collapsed;
                    if (regenBtnUi != null) regenBtnUi.IsEnabled = report != null && report.Results.Count > 0;
                }
                if (UiOpt("TALROLOR_UI_A_HINT"))
                {
                    if (startHintUi != null) startHintUi.Visibility = Visibility.Visible;
                    if (batchHintUi != null) batchHintUi.Visibility = Visibility.Visible;
                }
                // The list is rebuilt from scratch; the section shows only for failed, canceled or
                // flagged pages, so with blank skips alone it stays hidden and holds just "无失败页".
                reconcileBox.Items.Clear();
                excSection.Visibility = (report.Failed > 0 || canceled > 0 || flaggedPages > 0) ? Visibility.Visible : Visibility.Collapsed;
                if (report.Failed == 0 && canceled == 0 && flaggedPages == 0) reconcileBox.Items.Add("无失败页");
                else
                {
                    if (report.Failed > 0)
                    {
                        reconcileBox.Items.Add("失败页码（共 " + report.Failed + " 页）：");
                        foreach (int p in report.FailedPages) reconcileBox.Items.Add("  第 " + p + " 页");
                    }
                    if (flaggedPages > 0)
                    {
                        reconcileBox.Items.Add("需人工确认（共 " + flaggedPages + " 页，疑似截断/错位）：");
                        // Each flagged page shows its reason from lastBatchFlagReasons, or "?"
                        // when none was recorded.
                        foreach (int p in lastBatchFlagged) reconcileBox.Items.Add("  第 " + p + " 页：" + (lastBatchFlagReasons.ContainsKey(p) ? lastBatchFlagReasons[p] : "?"));
                    }
                    if (blankSkips > 0) reconcileBox.Items.Add("已跳过空白页 " + blankSkips + " 页（真空白，无识别内容）");
                    if (canceled > 0) reconcileBox.Items.Add("已停止：另有 " + canceled + " 页未识别（再点【⛏ 批量识别全部页】可重跑）");
                }
                // A preview failure is logged and counted as 0 rows, so the summary below is still
                // written.
                int previewRows;
                try { previewRows = ShowBatchPreview(report); }
                catch (Exception bex) { try { PerfTiming.Mark("batch-done-preview-ex " + bex.GetType().Name + " " + bex.Message); } catch { } previewRows = 0; }
                try { if (resFoot != null && report != null && report.Results.Count > 0) resFoot.Visibility = Visibility.Visible; } catch { }
                // total is the full page count including canceled pages; the export hint appears
                // only when the preview listed rows.
                var msg = "批量识别" + (canceled > 0 ? "已停止" : "完成") + "：共 " + total + " 页，成功 " + report.Done + " 页，失败 " + report.Failed + " 页"
                    + (report.CacheHits > 0 ? "（缓存命中 " + report.CacheHits + " 页）" : "")
                    + (blankSkips > 0 ? "，跳过空白 " + blankSkips + " 页" : "")
                    + (flaggedPages > 0 ? "，需人工确认 " + flaggedPages + " 页（见异常清单）" : "")
                    + (canceled > 0 ? "，未跑 " + canceled + " 页" : "")
                    + "【" + chan + "】"
                    + (previewRows > 0 ? "；结果已列出 " + previewRows + " 行，点【⬇ 导出识别表】导出全部页" : "");
                status.Text = msg; Hint(msg);
                // A quota stop replaces the summary text unless TALROLOR_GLM_BATCH_BREAK is "0".
                // Pages left = total minus (done + failed), never below 0.
                if (Environment.GetEnvironmentVariable("TALROLOR_GLM_BATCH_BREAK") != "0" && quotaStop)
                { int ran = report.Done + report.Failed; status.Text = "批量已中止：今日识别次数已用完，已识别 " + ran + " 页，剩余 " + Math.Max(0, total - ran) + " 页未识别"; }
                // Both steps need at least one successful page; the auto-export is queued on the
                // dispatcher, so it runs after this method returns with batchBusy already false
                // and passes ExportFlow's busy check.
                if (report.Done > 0) SplitAutoExpand();
                if (report.Done > 0 && UiPrefs.ExportAuto)
                    Dispatcher.BeginInvoke(new Action(() => { try { ExportFlow(); } catch { } }));  // 批量完成→自动导出 Excel
            }
        }

        // 报告为空则清空表格并返回 0，否则列出全部结果行
        int ShowBatchPreview(BatchReport report)
        {
            if (report == null) { ClearTableModel(); return 0; }
            return SetBatchModel(report);
        }

        void Regenerate()
        {
            // Refused while a batch is running, since lastBatch would be replaced when it ends.
            if (batchBusy) { status.Text = "批量识别进行中…（完成后再点【↻ 二次生成表格】）"; return; }
            // Regenerate needs a finished batch with at least one result; it rebuilds the table
            // from lastBatch (with the labels as they are now), takes the batch route again and runs the export.
            if (View == null || Session == null || lastBatch == null || lastBatch.Results.Count == 0) { status.Text = "没有可二次生成的结果（先跑一次批量识别）"; return; }
            // Queued on the dispatcher: SetBatchModel rebuilds the table, lastWasBatch forces the
            // batch branch in ExportFlow, and any throw is swallowed.
            Dispatcher.BeginInvoke(new Action(() => { try { SetBatchModel(lastBatch); lastWasBatch = true; ExportFlow(); } catch { } }));
        }

        // 复制识别结果为 TSV（可直接粘贴到 Excel）
        public void CopyResultFlow()
        {
            // Copies each non-null row as one tab-joined line; with no rows the clipboard is left
            // untouched.
            if (tableModel == null || tableModel.Count == 0)
            { status.Text = "没有识别结果可复制（先识别）"; return; }
            var sb = new System.Text.StringBuilder();
            foreach (var row in tableModel)
            {
                if (row == null) continue;
                sb.AppendLine(string.Join("\t", row));
            }
            // Clipboard.SetText can throw while another process holds the clipboard; the catch
            // turns that into a retry message.
            try
            { System.Windows.Clipboard.SetText(sb.ToString()); status.Text = "已复制识别结果（TSV，可直接粘贴到 Excel）"; }
            catch { status.Text = "复制失败（剪贴板被占用，请重试）"; }
        }

        // 重新识别当前框选区域
        public void ReRecognizeFlow()
        {
            // Needs an open file and an existing selection before handing off to
            // RecognizeWithEngine.
            if (View == null || Session == null) { status.Text = "未打开文件"; return; }
            if (cropRectPt == null) { status.Text = "请先在图纸上框选要识别的区域"; return; }
            RecognizeWithEngine();
        }

        void ExportFlow()
        {
            try { PerfTiming.Mark("export-begin"); } catch { }
            // Exports need an open document, because the default file name and folder come from
            // View.Doc.Path.
            if (View == null || Session == null) { status.Text = "未打开文件"; return; }
            // 批量进行中不导出，等汇总完成
            if (batchBusy) { status.Text = "批量识别进行中…请等完成汇总后再导出（进度条会显示「完成」）"; Hint("批量识别进行中，请稍候导出"); return; }
            try
            {
                List<string[]> rows = null; string sheet = "识别表"; List<XlsxSheet> extra = null;
                // Labels come from the BookmarkLabelsOf delegate when set; a throw or null leaves
                // an empty dictionary and the export goes on without labels.
                Dictionary<int, string> labels = null; try { if (BookmarkLabelsOf != null) labels = BookmarkLabelsOf(); } catch { }
                if (labels == null) labels = new Dictionary<int, string>();
                // The batch route needs both lastWasBatch and a stored batch with at least one
                // result; otherwise the single-page route below runs.
                if (lastWasBatch && lastBatch != null && lastBatch.Results.Count > 0)
                {
                    // The batch table on screen (edits included) is the export; rebuilt from the results only when it is gone.
                    rows = tableModelIsBatch && tableModel != null ? tableModel : RecogExport.BuildBatchAoaSameAsSingle(lastBatch.Results, labels);
                    sheet = "批量识别"; extra = null;
                }
                else
                {
                    // With no table model yet, the current page is recognized right here, and the
                    // export stops if that fails.
                    var model = CurrentModelTable();
                    if (model == null)
                    {
                        var r = RecognizeCurrentPage();
                        if (r == null || !r.Ok) { status.Text = "还没有识别结果可导出（请先识别）"; Hint("请先识别再导出"); return; }
                        model = r.Table;
                    }
                    // Row source order: lastGlm rows, else the model header followed by its rows
                    // (a header plus 3 rows gives 4), else the model rows alone.
                    var glm = (lastGlm != null && lastGlm.Rows != null) ? lastGlm.Rows
                        : model == null ? new List<string[]>() : model.HasHeader ? new[] { model.Header }.Concat(model.Rows).ToList() : model.Rows;
                    int page = CurrentModelPage(model);
                    // The single page is wrapped as one PageOcrResult so single and batch exports
                    // share the same row layout builder.
                    rows = RecogExport.BuildBatchAoaSameAsSingle(new[] { new PageOcrResult { Page = page, Ok = true, RawRows = glm } }, labels);
                    sheet = "识别表"; extra = null;
                }
                // Falls back to the document's folder when ExportDir is empty or missing.
                string dir = ExportDir; if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) dir = Path.GetDirectoryName(View.Doc.Path);
                // FileNames.Safe gets a fallback name, used when the document-based name cannot be
                // made safe.
                string def = Path.Combine(dir, FileNames.Safe(Path.GetFileNameWithoutExtension(View.Doc.Path) + "-识别导出.xlsx", "识别导出.xlsx"));
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel 工作簿 (*.xlsx)|*.xlsx", FileName = Path.GetFileName(def), InitialDirectory = dir, Title = "导出识别表" };
                // ShowDialog returns a nullable bool, so anything but true, including null, counts
                // as cancel.
                if (dlg.ShowDialog(Window.GetWindow(this)) != true) { status.Text = "已取消导出"; return; }
                string outPath = dlg.FileName;
                // The multi-sheet writer is used only when extra holds sheets; the result
                // dictionary carries "ok", "rows" and on failure "error".
                var dict = (extra != null && extra.Count > 0) ? RecogExport.ExportXlsxMulti(outPath, rows, sheet, extra) : RecogExport.ExportXlsx(outPath, rows, sheet);
                // 记录导出时表格模型的形状，供诊断
                try { RecogExport.LogExportDiag(tableModel, tableModelRawGlm); } catch { }
                // The sheet count shown is the extra sheets plus the main one.
                status.Text = Convert.ToBoolean(dict["ok"]) ? "已导出：" + outPath + "（" + dict["rows"] + " 行" + ((extra != null && extra.Count > 0) ? ("，" + (extra.Count + 1) + " 个工作表") : "") + "）" : ("导出失败：" + (dict.ContainsKey("error") ? dict["error"] : "?"));
            }
            catch (Exception ex)
            {
                try { PerfTiming.Mark("export-ex " + ex.GetType().Name + " " + ex.Message); } catch { }
                status.Text = "导出失败：" + ex.Message;
                Hint("导出失败：" + ex.Message);
            }
        }

        // ── 识别位置模板：存/套用【框选区域+列线+分隔符】──
        void SaveTplFlow()
        {
            try
            {
                if (View == null) { status.Text = "未打开文件"; return; }
                // A template needs a selection rect with all four values.
                if (cropRectPt == null || cropRectPt.Length < 4) { status.Text = "请先在图纸上框选识别区域，再点【▣ 存模板】"; return; }
                var tpls = UiPrefs.OcrTemplates();
                // The suggested name counts existing templates: with 2 saved it offers "模板3".
                string suggest = "模板" + (tpls.Count + 1);
                string name = PromptText("存模板", "模板名称（存本机，不上传）", suggest);
                if (string.IsNullOrEmpty(name)) return;
                name = name.Trim();
                var entry = new Dictionary<string, object>();
                entry["name"] = name;
                // rect and cuts are copied into new arrays, so later edits to the selection or
                // column lines leave the saved entry unchanged.
                entry["rect"] = new[] { cropRectPt[0], cropRectPt[1], cropRectPt[2], cropRectPt[3] };
                entry["cuts"] = colCuts.ToArray();
                entry["sep"] = sepBox == null ? "," : (sepBox.Text ?? ",");
                bool replaced = false;
                // A template with the same name is replaced in place, keeping its position;
                // otherwise the entry is appended.
                for (int i = 0; i < tpls.Count; i++)
                {
                    object n; tpls[i].TryGetValue("name", out n);
                    if (Convert.ToString(n) == name) { tpls[i] = entry; replaced = true; break; }
                }
                if (!replaced) tpls.Add(entry);
                // Persisted first, then the combo is refilled from the stored list.
                UiPrefs.SetOcrTemplates(tpls);
                RefreshTplCombo();
                status.Text = (replaced ? "已更新模板：" : "已存模板：") + name + "（下次从「— 套用模板 —」选择）";
            }
            catch (Exception ex) { status.Text = "存模板失败：" + ex.Message; }
        }
        // 刷新模板下拉（tplBusy 防误套用）
        void RefreshTplCombo()
        {
            if (tplCombo == null) return;
            try
            {
                // tplBusy stays true while the combo is refilled and reselected, and the finally
                // clears it even if reading the templates throws.
                tplBusy = true;
                tplCombo.Items.Clear();
                tplCombo.Items.Add("— 套用模板 —");
                foreach (var t in UiPrefs.OcrTemplates())
                {
                    object n; t.TryGetValue("name", out n);
                    tplCombo.Items.Add(Convert.ToString(n));
                }
                tplCombo.SelectedIndex = 0;
            }
            finally { tplBusy = false; }
        }
        // 套用模板：恢复框选 pt + 列线 + 分隔符
        void ApplyTpl(int idx)
        {
            try
            {
                var tpls = UiPrefs.OcrTemplates();
                // idx indexes the stored template list, not the combo, whose item 0 is the
                // placeholder.
                if (idx < 0 || idx >= tpls.Count) { status.Text = "模板不存在（可能已被删除）"; return; }
                var t = tpls[idx];
                double[] rect = null;
                // rect is read from any enumerable, so both the stored array and a deserialized
                // list work; fewer than 4 numbers rejects the template.
                if (t.TryGetValue("rect", out var rv) && rv is System.Collections.IEnumerable re)
                {
                    var rl = new List<double>();
                    foreach (var o in re) rl.Add(Convert.ToDouble(o));
                    if (rl.Count >= 4) rect = rl.ToArray();
                }
                if (rect == null) { status.Text = "模板数据不完整（缺框选区域）"; return; }
                // Column lines are cleared before reading, so a template without cuts leaves none.
                colCuts.Clear();
                if (t.TryGetValue("cuts", out var cv) && cv is System.Collections.IEnumerable ce)
                    foreach (var o in ce) colCuts.Add(Convert.ToDouble(o));
                if (t.TryGetValue("sep", out var sv) && sepBox != null) sepBox.Text = Convert.ToString(sv);
                // The rect is applied to the page now shown, not the page where it was saved.
                cropRectPt = rect; cropPage = View != null ? View.Doc.View.CurrentPage : 0;
                if (View != null) RenderPreview(OcrPageOf(), rect);
                var nm = t.ContainsKey("name") ? Convert.ToString(t["name"]) : "";
                status.Text = "已套用模板：" + nm + "（框选 " + Math.Round(rect[2]) + "×" + Math.Round(rect[3]) + " pt，列线 " + colCuts.Count + " 条）";
            }
            catch (Exception ex) { status.Text = "套用模板失败：" + ex.Message; }
        }

        // ── 预览缩放 ──
        double PvAvailWidth()
        {
            // Uses the scroll viewer width once it is past 60, else the panel width minus 24 with
            // a floor of 240; an unmeasured scroll viewer and ActualWidth 200 give 240.
            double w = pvScroll != null && pvScroll.ActualWidth > 60 ? pvScroll.ActualWidth : 0;
            if (w <= 60) w = Math.Max(240, ActualWidth - 24);
            return Math.Max(120, w);
        }
        // 适应宽度布局：按原图高宽比与可视宽度计算预览尺寸；超出最大高度时让出滚动条宽度
        void ApplyPvZoomLayout()
        {
            // Layout waits for the natural image size; pvLayOutBusy marks the pass for
            // PvRefitAfterResize.
            if (pvNatW <= 0 || pvNatH <= 0) return;
            pvLayOutBusy = true;
            try
            {
                // Example: natural 800×600 and 500 available gives width 498 and height
                // Round(373.5)=374 at zoom 1.
                double r = pvNatH / pvNatW;
                double wAvail = PvAvailWidth();
                double gbw = Math.Max(120, Math.Round(wAvail - 2));
                double bh = Math.Max(1, Math.Round(gbw * r));
                double hAvail = pvScroll != null ? pvScroll.MaxHeight : 0;
                // When the zoomed height plus border exceeds MaxHeight, 12 is taken off the width
                // for the vertical scrollbar and the fit recomputed.
                if (hAvail > 0 && bh * pvZoom + 2 > hAvail + 0.5)
                {
                    wAvail = wAvail - 12;
                    gbw = Math.Max(120, Math.Round(wAvail - 2));
                    bh = Math.Max(1, Math.Round(gbw * r));
                }
                // Base sizes are the zoom-1 fit; the displayed preview, column canvas and border
                // all scale from them by pvZoom.
                basePvW = gbw; basePvH = bh;
                previewW = Math.Max(1, Math.Round(basePvW * pvZoom));
                previewH = Math.Max(1, Math.Round(basePvH * pvZoom));
                previewImg.Width = previewW; previewImg.Height = previewH;
                colCanvas.Width = previewW; colCanvas.Height = previewH;
                if (pvHostBorder != null) { pvHostBorder.Width = previewW + 2; pvHostBorder.Height = previewH + 2; }
                if (pvZoomLabel != null) pvZoomLabel.Text = ((int)Math.Round(pvZoom * 100)) + "%";
                // The slider is moved under pvSliderBusy so its ValueChanged does not feed back;
                // its 40–600 range matches zoom 0.4–6.0.
                if (pvSliderUi != null) { pvSliderBusy = true; try { pvSliderUi.Value = Math.Max(40, Math.Min(600, pvZoom * 100)); } catch { } finally { pvSliderBusy = false; } }
                RefreshColLines();
            }
            finally { pvLayOutBusy = false; }
        }
        // 尺寸变化后重新适配（布局进行中跳过）
        void PvRefitAfterResize()
        {
            // Skips while a layout pass is running or before any image size is known; errors are
            // swallowed.
            if (pvLayOutBusy || pvNatW <= 0) return;
            try { ApplyPvZoomLayout(); } catch { }
        }
        // 滑块 ValueChanged——合并防抖，同帧只布局一次
        void PvSliderChanged()
        {
            // pvSliderPending coalesces several ValueChanged events into one Background-priority
            // callback that reads the slider's latest value.
            if (pvSliderBusy || pvSliderUi == null || pvNatW <= 0 || pvSliderPending) return;
            pvSliderPending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                pvSliderPending = false;
                try
                {
                    if (pvSliderUi == null || pvNatW <= 0) return;
                    // Zoom is rounded to two decimals, and a change under 0.001 is ignored.
                    double nz = Math.Round(pvSliderUi.Value / 100.0, 2);
                    if (Math.Abs(nz - pvZoom) < 0.001) return;
                    pvZoom = nz; ApplyPvZoomLayout();
                    status.Text = "预览缩放 " + ((int)Math.Round(pvZoom * 100)) + "%（滚轮调节滑块，－/＋/适应宽度同样生效）";
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // 滚轮缩放：有滑块时调滑块，否则以鼠标位置为锚点缩放
        void PvWheelZoom(MouseWheelEventArgs e)
        {
            // Marking the wheel event handled keeps the scroll viewer from also scrolling.
            if (pvNatW <= 0 || pvScroll == null) return;
            e.Handled = true;
            if (pvSliderUi != null)
            {
                // With a slider, each notch moves it 25 points and PvSliderChanged performs the
                // relayout.
                double ds = e.Delta > 0 ? 0.25 : -0.25;
                pvSliderUi.Value = Math.Max(40, Math.Min(600, pvSliderUi.Value + ds * 100));
                return;
            }
            var anchor = e.GetPosition(pvScroll);
            double beforeW = previewW > 0 ? previewW : 1, beforeH = previewH > 0 ? previewH : 1;
            // The point under the cursor is kept as a fraction of the content: offset 100 plus
            // mouse 50 over width 600 is 0.25, and after growing to 1200 the offset becomes
            // 0.25×1200−50=250.
            double fracX = (pvScroll.HorizontalOffset + anchor.X) / beforeW;
            double fracY = (pvScroll.VerticalOffset + anchor.Y) / beforeH;
            double dz = e.Delta > 0 ? 0.25 : -0.25;
            double nz = Math.Max(0.4, Math.Min(6.0, Math.Round(pvZoom + dz, 2)));
            if (Math.Abs(nz - pvZoom) < 0.001) return;
            pvZoom = nz;
            ApplyPvZoomLayout();
            // Scrolling is deferred to Loaded priority so the new sizes are laid out before the
            // offsets are applied.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    double ax = e.GetPosition(pvScroll).X, ay = e.GetPosition(pvScroll).Y;
                    pvScroll.ScrollToHorizontalOffset(Math.Max(0, fracX * previewW - ax));
                    pvScroll.ScrollToVerticalOffset(Math.Max(0, fracY * previewH - ay));
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
            status.Text = "预览缩放 " + ((int)Math.Round(pvZoom * 100)) + "%（滚轮/－＋继续缩放，拖动或滚动条查看局部）";
        }

        // －/＋ 按钮缩放
        void PvZoomBy(double d)
        {
            // The buttons step the slider when one exists; otherwise pvZoom changes directly,
            // clamped to 0.4–6.0.
            if (pvNatW <= 0) { status.Text = "请先框选识别区域（预览就绪后可缩放）"; return; }
            if (pvSliderUi != null)
            {
                pvSliderUi.Value = Math.Max(40, Math.Min(600, pvSliderUi.Value + d * 100));
                return;
            }
            pvZoom = Math.Max(0.4, Math.Min(6.0, Math.Round(pvZoom + d, 2)));
            ApplyPvZoomLayout();
        }
        void PvZoomReset()
        {
            // Resets to the fit-width zoom of 1.0, moves the slider without triggering its
            // handler, then scrolls back to the top-left.
            if (pvNatW <= 0) return;
            pvZoom = 1.0;
            if (pvSliderUi != null)
            {
                pvSliderBusy = true;
                try { pvSliderUi.Value = 100; } catch { } finally { pvSliderBusy = false; }
            }
            ApplyPvZoomLayout();
            try { pvScroll.ScrollToTop(); pvScroll.ScrollToLeftEnd(); } catch { }
            status.Text = "预览已恢复适应宽度";
        }

        // 一键打包诊断日志
        void DiagLogFlow()
        {
            try
            {
                // Without an open file the directory is null; the result dictionary reports "ok"
                // with "path", or "error".
                string dir = (View != null) ? Path.GetDirectoryName(View.Doc.Path) : null;
                var r = DiagPack.Build(dir, SaveLog.LogDir, "3.0.7", null);
                CommandLog.Record("ocr:packlogs");
                if (r != null && r.ContainsKey("ok") && Convert.ToBoolean(r["ok"])) status.Text = "🩺 诊断日志已打包：" + r["path"];
                else status.Text = "诊断日志打包失败：" + (r != null && r.ContainsKey("error") ? r["error"] : "?");
            }
            catch (Exception ex) { status.Text = "诊断日志打包异常：" + ex.Message; }
        }
    }
}
