/*
 * Runs a panel's table OCR in several ways and reviews the result. A debounced background pass
 * renders each page and sends it to a cloud recognition chain to fill a cache. A batch run shares
 * a page queue among parallel workers, recognizes each page in the cloud or locally under a lock,
 * retries a suspicious cloud page once, and tallies everything into a report that the UI thread
 * finishes. A cloud chat review builds a prompt from the current table model, parses the suggested
 * corrections into marks, and lets the user apply or revert them. The background pass and its
 * scheduler are linked through bgConvertSeq and a cancellation source, the batch workers share
 * quotaStop, batchPaused and batchGate, and llmMarks and llmOriginals link review, apply and
 * revert.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppUi {
    public sealed partial class RecogPanel : DockPanel {

        // 栅格背景低优先级转换：框选区域不变时后台逐页云端识别入缓存；
        // 关设置项或重新框选即停。
        private void ScheduleBgConvert() {
            // When the preference is off, this returns before touching the sequence or the timer.
            // cropRectPt needs at least four numbers because index 2 is read later as the crop
            // width.
            if (!UiPrefs.OcrCacheAutoconvert) return;
            if (cropRectPt == null || cropRectPt.Length < 4 || View == null) return;
            // Bumping the sequence makes any running background loop stop: its captured seq no
            // longer matches, so it breaks at its next page and stops posting status text.
            bgConvertSeq++;
            // Exceptions from Cancel are swallowed so rescheduling always goes on to restart the
            // timer.
            if (bgConvertCts != null) { try { bgConvertCts.Cancel(); } catch { } }   // 取消在途后台页
            // The timer is created once and reused. Its tick stops it first, so each debounce
            // window fires RunBgConvert at most once.
            if (bgConvertTimer == null) {
                bgConvertTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                bgConvertTimer.Tick += delegate { bgConvertTimer.Stop(); RunBgConvert(); };
            }
            // Stopping and then starting restarts the full 1500 ms interval, so calls arriving
            // less than 1.5 s apart keep pushing the run back.
            bgConvertTimer.Stop();
            bgConvertTimer.Start();                                                  // 防抖：停手 1.5s 才翻
        }
        private void RunBgConvert() {
            try {
                // bgConvertRunning blocks a second loop while one is active, so a tick that
                // arrives during a run is dropped rather than queued.
                if (bgConvertRunning || View == null || cropRectPt == null || cropRectPt.Length < 4) return;
                // The sequence is captured on the UI thread and compared on every page, which lets
                // ScheduleBgConvert end this run without waiting for cancellation.
                int seq = bgConvertSeq;
                string path = View.Doc.Path;
                int pc = View.Doc.PageCount;
                // The crop rect is cloned so that changes to cropRectPt on the UI thread do not
                // alter the rect the background loop is using.
                double[] rect = (double[])cropRectPt.Clone();
                double[] cuts = ColCuts;
                // 主线程计算 long fs + double[] pw（View 成员不能进 Task.Run——CA2010 且进锁会挂 UI）
                long size = 0;
                // If the file cannot be read, the size stays 0.
                try { size = new FileInfo(path).Length; } catch { }
                // pw is indexed by 1-based page number and slot 0 is unused. If PageInfo throws,
                // the remaining widths stay 0, and the Math.Max(1, …) guards below turn them into
                // 1.
                double[] pw = new double[pc + 1];
                try { for (int pg = 1; pg <= pc; pg++) { DocPage pi = View.Doc.PageInfo(pg); pw[pg] = pi.W; } } catch { }
                bgConvertCts = new CancellationTokenSource();
                CancellationToken ct = bgConvertCts.Token;
                // The flag is set before Task.Run and is cleared by the task itself when its loop
                // ends.
                bgConvertRunning = true;
                status.Text = "后台转换：1/" + pc + " 页（低优先级云端识别入缓存；重新框选即停）";
                Task.Run(delegate {
                    int conv = 0;
                    for (int p = 1; p <= pc; p++) {
                        // The loop stops at a page boundary if the run was canceled or
                        // rescheduled; the current page always finishes.
                        if (ct.IsCancellationRequested || seq != bgConvertSeq) break;
                        try {
                            // The render scale is at least 1 and at most the smallest of 4,
                            // 6000/page width and 3200/crop width. Example: page width 842 and
                            // crop width 600 give min(4, 7.13, 5.33) = 4; a crop width of 2000
                            // gives 1.6; a page width of 8000 gives 0.75, which is raised to 1.
                            double baseW = rect[2] > 0 ? rect[2] : Math.Max(1, pw[p]);
                            double s = Math.Max(1, Math.Min(Math.Min(4.0, 6000.0 / Math.Max(1, pw[p])), 3200.0 / Math.Max(1, baseW)));
                            // A null render result, for example when Annot is absent, skips the
                            // page without an error.
                            Dictionary<string, object> rb = Annot != null ? Annot.RenderPage(path, p, s, 85) : null;
                            // Only a render that reports ok and carries a data URL goes on to the
                            // recognition chain.
                            if (rb != null && rb.ContainsKey("ok") && Convert.ToBoolean(rb["ok"]) && rb.ContainsKey("dataUrl"))
                                GlmChain.Run(path, size, pc, p, rect, Convert.ToString(rb["dataUrl"]),
                                    RenderScaleActual(rb, pw[p], s), cuts, false);
                        } catch { }
                        // conv counts every page attempted, including pages that failed or were
                        // skipped, so the status shows how far the loop got, not how many pages
                        // succeeded.
                        conv++;
                        // cv copies this iteration's count so the posted delegate shows that
                        // number even if the loop has moved on.
                        int cv = conv;
                        if (seq == bgConvertSeq && !ct.IsCancellationRequested)
                            Dispatcher.BeginInvoke(new Action(delegate {
                                // The sequence is checked again here because a reschedule may
                                // happen between the post and the moment the dispatcher runs it.
                                if (seq == bgConvertSeq) status.Text = "后台转换：" + cv + "/" + pc + " 页（已入缓存；重新框选即停）";
                            }));
                    }
                    // This runs on the worker thread after every exit from the loop, whether the
                    // pages ran out or the loop broke early.
                    bgConvertRunning = false;
                });
            } catch { bgConvertRunning = false; }
        }
        /// <summary>
        /// The lock is static, so local kernel recognition runs one page at a time across every
        /// panel in the process, however many batch workers there are.
        /// </summary>
        private static readonly object kernelRenderLock = new object();

        /// <summary>
        /// Does a linear scan for the listed height closest to the target and accepts it only
        /// within 0.11. Example: with heights {0.5, 0.8}, a target of 0.62 is 0.12 from 0.5 and
        /// returns NaN, while 0.72 is 0.08 from 0.8 and returns 0.8. An empty list returns NaN.
        /// </summary>
        private static double NearestLineHeight(double target, ref LineHeightScan a) {
            double best = -1, bestD = 1e9;
            for (int i = 0; i < a.hs.Count; i++) {
                double d = Math.Abs(a.hs[i] - target);
                if (d < bestD) { bestD = d; best = a.hs[i]; }
            }
            return best >= 0 && bestD <= 0.11 ? best : double.NaN;
        }

        // 批量识别并发：UiPrefs.BatchPar（限 1~12）个 worker 共享页队列；本地内核渲染经
        // kernelRenderLock 串行；云端页结果硬校验不过时重试一次；失败页记入 FailedPages。
        private sealed class BatchJob {
            /// <summary>
            /// pages holds page numbers in processing order; workers index it through their shared
            /// claim counter.
            /// </summary>
            public List<int> pages;
            public RecogPanel Owner;
            public CancellationToken token;
            public int total;
            public double[] rect;
            /// <summary>
            /// pageW and pageH are indexed by 1-based page number.
            /// </summary>
            public double[] pageW;
            public double[] pageH;
            public double[] cuts;
            public bool anchorOn;
            public string path;
            public bool cloud;
            public long fileSize;
            public int pc;
            /// <summary>
            /// session is used only on the local, non-cloud path.
            /// </summary>
            public RecognitionSession session;
            /// <summary>
            /// report is also the lock object for every ledger update.
            /// </summary>
            public BatchReport report;
            public string chan;

            /// <summary>
            /// Blocks until every worker has returned, so it must not run on the dispatcher thread,
            /// which the workers post progress to.
            /// </summary>
            internal void RunWorkers()
            {
                BatchWorkers a = new BatchWorkers();
                a.Job = this;
                int num;
                // The worker count is BatchPar clamped to 1–12, then capped at the page count.
                // Example: BatchPar 20 with 5 pages gives 5 workers; an empty page list still
                // starts one worker, which exits at once.
                num = Math.Max(1, Math.Min(12, UiPrefs.BatchPar));
                int num2 = Math.Max(1, Math.Min(num, pages.Count));
                // next starts at -1 so that the first Interlocked.Increment claims index 0.
                a.next = -1;
                a.done = 0;
                a.succ = 0;
                a.fail = 0;
                List<Task> list = new List<Task>();
                for (int i = 0; i < num2; i = checked(i + 1))
                {
                    // All workers run Work on the same BatchWorkers instance, so next, done, succ
                    // and fail are shared counters.
                    list.Add(Task.Run(a.WorkAction ?? (a.WorkAction = new Action(a.Work))));
                }
                Task.WaitAll(list.ToArray());
                // Pages never counted as done, because of cancellation, quota or a claim abandoned
                // before the ledger, are reported as canceled. Example: total 40 and done 31 give
                // 9.
                a.canceledFinal = Math.Max(0, total - Volatile.Read(ref a.done));
                // Finish is queued to the UI thread and runs after this method returns.
                Owner.Dispatcher.BeginInvoke(new Action(a.Finish));
            }
        }
        private sealed class BatchWorkers {
            /// <summary>
            /// next is changed only through Interlocked, so each index is claimed by exactly one
            /// worker.
            /// </summary>
            public int next;
            /// <summary>
            /// succ and fail are changed under the report lock but read without it for progress
            /// text.
            /// </summary>
            public int succ;
            public int fail;
            public int done;
            public int canceledFinal;
            public BatchJob Job;
            public Action WorkAction;

            internal void Work()
            {
                while (true)
                {
                    // The atomic increment gives each worker a unique index, so no page is
                    // processed twice.
                    int num = Interlocked.Increment(ref next);
                    if (num >= Job.pages.Count)
                    {
                        break;
                    }
                    // Once a page reports quota, no worker takes new pages unless
                    // TALROLOR_GLM_BATCH_BREAK is "0". A page already claimed is not counted,
                    // which makes it appear in canceledFinal.
                    if (Environment.GetEnvironmentVariable("TALROLOR_GLM_BATCH_BREAK") != "0" && Job.Owner.quotaStop)
                    {
                        break;
                    }
                    // While paused, the worker polls batchGate every 160 ms and rechecks
                    // cancellation. An exception from Wait ends the pause wait but not the worker.
                    while (Job.Owner.batchPaused && !Job.token.IsCancellationRequested)
                    {
                        try
                        {
                            Job.Owner.batchGate.Wait(160);
                        }
                        catch
                        {
                            break;
                        }
                    }
                    // A page claimed but abandoned here is never counted as done, so it ends up in
                    // canceledFinal.
                    if (Job.token.IsCancellationRequested)
                    {
                        break;
                    }
                    int pageNum = Job.pages[num];
                    try
                    {
                        // succ and fail are read when the dispatcher runs this delegate, so the
                        // counts can be newer than the page number shown.
                        Job.Owner.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            if (Job.Owner.batchBusy)
                            {
                                Job.Owner.status.Text = string.Concat(new string[]
                                {
                                    "批量识别中…第 ",
                                    pageNum.ToString(),
                                    " / ",
                                    Job.total.ToString(),
                                    " 页（成功 ",
                                    succ.ToString(),
                                    "，失败 ",
                                    fail.ToString(),
                                    "）"
                                });
                            }
                        }));
                    }
                    catch
                    {
                    }
                    // The page's rect is derived from the base rect, that page's size and the
                    // template page size.
                    double[] array = RecogPanel.RectOfPage(pageNum, Job.rect, Job.pageW, Job.pageH, Job.Owner.tplPageW, Job.Owner.tplPageH);
                    // Column cuts are scaled by the page rect width divided by the base width.
                    // Example: a base width of 600 and a page width of 660 scale the cuts by 1.1;
                    // a base width of 0 leaves them unscaled.
                    double[] array2 = RecogPanel.ScaleCuts(Job.cuts, (Job.rect[2] > 0.0) ? (array[2] / Job.rect[2]) : 1.0);
                    // Anchoring replaces the rect only when it finds one; the cuts stay scaled
                    // from the rect before anchoring.
                    if (Job.anchorOn) { double[] ab = Job.Owner.AnchorRectOfPage(pageNum, array, Job.pageW, Job.pageH, Job.Owner.tplFrameLines); if (ab != null) array = ab; }
                    try { PerfTiming.Mark("batch-rect p" + pageNum + " base=" + Math.Round(Job.rect[0]) + "," + Math.Round(Job.rect[1]) + "," + Math.Round(Job.rect[2]) + "x" + Math.Round(Job.rect[3]) + " used=" + Math.Round(array[0]) + "," + Math.Round(array[1]) + "," + Math.Round(array[2]) + "x" + Math.Round(array[3]) + " pageW=" + Math.Round(Job.pageW[pageNum]) + " pageH=" + Math.Round(Job.pageH[pageNum]) + " tpl=" + Job.Owner.tplPageW + "x" + Job.Owner.tplPageH + " anchor=" + Job.anchorOn); } catch { }
                    PageOcrResult pageOcrResult = null;
                    try
                    {
                        bool blank = false;
                        // A failed blank check counts the page as not blank. The check also
                        // requires Annot.
                        try { blank = Job.Owner.Annot != null && Job.Owner.BlankPageCheck(Job.path, pageNum, Job.pageW[pageNum], Job.pageH[pageNum]); }
                        catch { }
                        // A blank page is recorded as a successful cache hit with an empty table,
                        // so it adds to Done and CacheHits without any recognition.
                        if (blank)
                        {
                            Interlocked.Increment(ref Job.Owner.blankSkips);
                            PageOcrResult pageOcrResult2 = new PageOcrResult
                            {
                                Page = pageNum,
                                Ok = true,
                                CacheHit = true,
                                Table = new RecogTable
                                {
                                    Page = pageNum
                                }
                            };
                            pageOcrResult = pageOcrResult2;
                        }
                        else if (Job.cloud)
                        {
                            // Cloud pages are not locked, so up to the worker count of requests
                            // can be in flight at once.
                            pageOcrResult = Job.Owner.CloudBatchPage(Job.path, Job.fileSize, Job.pc, pageNum, array, array2, Job.pageW[pageNum], Job.pageH[pageNum]);
                        }
                        else
                        {
                            // Local recognition is serialized through the static lock.
                            lock (RecogPanel.kernelRenderLock)
                            {
                                pageOcrResult = Job.session.RecognizePage(Job.path, pageNum, array, array2);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception becomes a failed result carrying its message, so the page
                        // still reaches the ledger.
                        pageOcrResult = new PageOcrResult
                        {
                            Page = pageNum,
                            Ok = false,
                            Error = ex.Message
                        };
                    }
                    // A null result from either path is recorded as a failure with an error text,
                    // so the ledger always gets a result.
                    if (pageOcrResult == null)
                    {
                        pageOcrResult = new PageOcrResult
                        {
                            Page = pageNum,
                            Ok = false,
                            Error = "识别无应答"
                        };
                    }

                    // The retry check applies only to a successful cloud table when cuts exist,
                    // since the cuts give the expected column count, and only when
                    // TALROLOR_BATCH_RETRY is not "0".
                    if (Job.cloud && pageOcrResult != null && pageOcrResult.Ok && pageOcrResult.Table != null && array2 != null && array2.Length > 0 && Environment.GetEnvironmentVariable("TALROLOR_BATCH_RETRY") != "0")
                    {
                        string hardOk = null;
                        // A non-null message from HardValidate is treated as a validation failure;
                        // an exception counts as a pass.
                        try { hardOk = RecognitionSession.HardValidate(pageOcrResult.Table); }
                        catch { hardOk = null; }
                        int realMax = 0;
                        try { foreach (string[] hr in pageOcrResult.Table.Rows) if (hr != null && hr.Length > realMax) realMax = hr.Length; }
                        catch { }
                        // n cuts split a row into n + 1 columns. Example: 6 cuts mean 7 expected
                        // cells; a row with 8 cells triggers the retry.
                        int expect = array2.Length + 1;
                        // 确认行保护（区域行缺号/重号/长度不符时打开，确认是 OCR 误判幻觉候选）。
                        bool regionBad = false;
                        // This strict row check applies only when
                        // TALROLOR_BATCH_FINALCONFIRM_CONFIRMROWS is "1" and hard validation
                        // reported HF2. Each data row must have exactly the expected length and
                        // begin with its own 1-based row number.
                        if (Environment.GetEnvironmentVariable("TALROLOR_BATCH_FINALCONFIRM_CONFIRMROWS") == "1" &&
                            hardOk != null && hardOk.IndexOf("HF2", StringComparison.Ordinal) >= 0 &&
                            pageOcrResult.Table != null && pageOcrResult.Table.Rows != null)
                        {
                            List<string[]> fcRows = pageOcrResult.Table.Rows;
                            bool ok = true;
                            // Row checking starts after the header row when there is one.
                            for (int hi = (pageOcrResult.Table.HasHeader ? 1 : 0); hi < fcRows.Count; hi++)
                            {
                                string[] rr = fcRows[hi];
                                if (rr.Length != expect) { ok = false; break; }
                                int re = 0;
                                if (!RecognitionSession.TryReadExactInt(rr, 0, out re) || re != hi) { ok = false; break; }
                            }
                            regionBad = !ok;
                        }
                        // A retry happens on a hard-validation message, on rows wider than
                        // expected, or on a failed strict row check.
                        if (hardOk != null || realMax > expect || regionBad)
                        {
                            string ret = Environment.GetEnvironmentVariable("TALROLOR_GLM_BATCH_RETRYWAIT_MS");
                            // The wait defaults to 500 ms. A non-numeric value in
                            // TALROLOR_GLM_BATCH_RETRYWAIT_MS throws here, outside any try block.
                            System.Threading.Thread.Sleep((ret == null || ret == "") ? 500 : Math.Max(0, Int32.Parse(ret)));
                            PageOcrResult retried = null;
                            try
                            {
                                retried = Job.Owner.CloudBatchPage(Job.path, Job.fileSize, Job.pc, pageNum, array, array2, Job.pageW[pageNum], Job.pageH[pageNum]);
                            }
                            catch { }
                            // The retry replaces the first result only if it is ok and has at
                            // least one row; otherwise the flagged first result is kept. There is
                            // at most one retry per page.
                            if (retried != null && retried.Ok && retried.Table != null && retried.Table.Rows != null && retried.Table.Rows.Count > 0)
                            {
                                pageOcrResult = retried;
                                PerfTiming.Mark("G1-retry p" + pageNum + " same-process recover banned-header hr=" + (hardOk == null ? "ok" : hardOk) + " colbad=" + (realMax > expect));
                            }
                        }
                    }

                    // quotaStop stays set on the owner, and every worker checks it before claiming
                    // its next page.
                    if (pageOcrResult.Quota && Environment.GetEnvironmentVariable("TALROLOR_GLM_BATCH_BREAK") != "0") Job.Owner.quotaStop = true;
                    // Results, the counters, FailedPages, succ and fail are updated together under
                    // the report lock, so the report stays consistent across workers.
                    object @lock = Job.report;
                    lock (@lock)
                    {
                        Job.report.Results.Add(pageOcrResult);
                        if (pageOcrResult.Ok)
                        {
                            Job.report.Done++;
                            int num2 = succ;
                            succ = checked(num2 + 1);
                            // Cache hits are a subset of Done; failed pages are never counted as
                            // hits.
                            if (pageOcrResult.CacheHit)
                            {
                                Job.report.CacheHits++;
                            }
                        }
                        else
                        {
                            Job.report.Failed++;
                            int num2 = fail;
                            fail = checked(num2 + 1);
                            Job.report.FailedPages.Add(pageNum);
                        }
                    }
                    // done rises only after the ledger entry, so canceledFinal never counts a
                    // recorded page.
                    Interlocked.Increment(ref done);
                    try { PerfTiming.Mark("batch-ledger p" + pageOcrResult.Page + " ok=" + pageOcrResult.Ok + " rows=" + (pageOcrResult.Table != null ? pageOcrResult.Table.Rows.Count : 0) + " cache=" + pageOcrResult.CacheHit + (string.IsNullOrEmpty(pageOcrResult.Error) ? "" : " err=" + pageOcrResult.Error)); } catch { }
                    // These snapshots pin this iteration's values for the posted delegate; cur may
                    // already include increments made by other workers.
                    int cur = Volatile.Read(ref done);
                    bool okNow = pageOcrResult.Ok;
                    int pageNow = pageOcrResult.Page;
                    string errNow = pageOcrResult.Error;
                    int sNow = succ;
                    int fNow = fail;
                    try
                    {
                        Job.Owner.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            if (Job.Owner.batchBusy)
                            {
                                // The progress value is clamped to the bar's maximum.
                                Job.Owner.progress.Value = Math.Min(Job.Owner.progress.Maximum, (double)cur);
                                // A failure reason is appended only when this page failed, with
                                // "未知错误" used when there is no error text.
                                Job.Owner.progressText.Text = cur.ToString() + " / " + Job.total.ToString() + "（成功 " + sNow.ToString() + "，失败 " + fNow.ToString() + "）" + (okNow ? "" : "；第 " + pageNow.ToString() + " 页失败：" + ((string.IsNullOrEmpty(errNow) == true) ? "未知错误" : RecogPanel.StripGlmPrefix(errNow)));
                            }
                        }));
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Runs on the UI thread and hands the report, the leftover page count and the channel
            /// to BatchDone.
            /// </summary>
            internal void Finish()
            {
                Job.Owner.BatchDone(Job.report, canceledFinal, Job.chan);
            }
        }

        /// <summary>
        /// Holds the list of line heights that NearestLineHeight searches.
        /// </summary>
        private struct LineHeightScan {
            public List<double> hs;
        }

        private struct RowRef {
            public RecogTable Table;
            public int RowIdx;
            public int Page;
            public bool IsFlagRow;
        }

        private struct WinRect {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Data rows are numbered from 0 at the first data row, skipping the header when
        /// tableModelHasHeader is set; LlmReviewFlow adds the header offset back. Example: with a
        /// header, model row 3 appears as row 2. The page shown is tableModelPage, or OcrPageOf()
        /// when that is not positive.
        /// </summary>
        private string LlmPromptOf() {
            string[] hdr = tableModel != null && tableModelHasHeader && tableModel.Count > 0 ? tableModel[0] : null;
            string header = hdr != null ? string.Join(" | ", hdr) : "";
            List<string> rows = new List<string>();
            int startRow = tableModelHasHeader ? 1 : 0;
            if (tableModel != null)
                for (int i = startRow; i < tableModel.Count; i++)
                    rows.Add((i - startRow) + " | " + string.Join(" | ", tableModel[i] ?? new string[0]));
            string src = (View != null ? View.Doc.Path : "") + " 第 " + ((tableModelPage > 0 ? tableModelPage : OcrPageOf())) + " 页";
            return "你是材料表核对助手。下面是 OCR 结果（行号从 0 开始，列号 col 也从 0 开始）。\n"
                + "表头：" + header + "\n"
                + "数据行：\n" + string.Join("\n", rows) + "\n\n"
                + "任务：找出最可能识别错的格子（最多 5 处）；没把握但可疑的放进 flags。\n"
                + "常见错误：形近字（安全阄→安全阀）；序号断档（T→7、1→11）；规格符号/小数点；字母数字混淆（B0LT→BOLT、3000B→3000LB）。\n"
                + "每行的 original 必须与该行该列现有内容一致；suggested 必须与 original 不同。\n"
                + "只输出 JSON：{\"corrections\":[{\"row\":0,\"col\":0,\"original\":\"原值\",\"suggested\":\"新值\",\"reason\":\"理由\"}],"
                + "\"flags\":[{\"row\":0,\"col\":0,\"reason\":\"理由\"}]}\n"
                + "来源：" + src + "。只输出 JSON。";
        }

        private void LlmReviewFlow() {
            if (llmBusy) return;
            // There is nothing to review until a table model exists.
            if (tableModel == null || tableModel.Count == 0) { status.Text = "没有识别结果可复核（先识别）"; return; }
            // The key is taken from Gllm.GlmKey, and from the key store only when that is empty.
            string key = string.IsNullOrEmpty(Gllm.GlmKey) ? GlmKeyStore.Get() : Gllm.GlmKey;
            if (string.IsNullOrEmpty(key)) { status.Text = "云端复核密钥不可用"; return; }
            // The busy flag and disabled button are restored in the dispatcher callback whether or
            // not the request succeeds.
            llmBusy = true; if (llmBtn != null) llmBtn.IsEnabled = false;
            string prompt = LlmPromptOf();
            status.Text = "智能复核中…（云端 AI 逐格核对，约 10~30 秒）";
            Task.Run(delegate {
                Dictionary<string, object> r = null;
                try {
                    // The request is a single user message with a low temperature of 0.2.
                    var payload = new Dictionary<string, object> {
                        { "model", "glm-4-flash" },
                        { "messages", new[] { new Dictionary<string, object> { { "role", "user" }, { "content", prompt } } } },
                        { "temperature", 0.2 }
                    };
                    // The timeout is 120000 ms. A thrown exception becomes a dictionary with only
                    // an "error" entry and no "raw", so parsing yields nothing.
                    r = LicenseLink.HttpJson("https://open.bigmodel.cn", "/api/paas/v4/chat/completions", "POST", payload, 120000, new Dictionary<string, string> { { "Authorization", "Bearer " + key } });
                } catch (Exception ex) { r = new Dictionary<string, object> { { "error", ex.Message } }; }
                // Parsing happens on the worker thread before the error check; if there is an
                // error, the parsed result is discarded.
                List<CellMark> parsed = LlmParseCorrections(r);
                // A reply without a body failed before the server answered; one with a body failed
                // when the server answered with another status than 200.
                string err = r == null || !r.ContainsKey("raw") ? Convert.ToString(r != null && r.ContainsKey("error") ? r["error"] : "无应答")
                    : (Convert.ToInt32(r["httpStatus"]) != 200 ? "HTTP " + r["httpStatus"] : null);
                // All access to tableModel and the controls happens on the UI thread.
                Dispatcher.BeginInvoke(new Action(delegate {
                    llmBusy = false; if (llmBtn != null) llmBtn.IsEnabled = true;
                    if (err != null) { status.Text = "智能复核失败：" + err; return; }
                    // Marks and originals from an earlier review are cleared, so a later revert
                    // restores only the cells from this review.
                    llmMarks.Clear(); llmOriginals.Clear();
                    int hdr = tableModelHasHeader ? 1 : 0;
                    foreach (CellMark m in parsed) {
                        // Example: with a header, AI row 0 maps to model row 1.
                        int gr = m.Row + hdr;   // LLM 按数据行号（0=首条数据行）→ model 行号
                        // Marks whose row or column falls outside the current model are dropped
                        // silently.
                        if (gr < 0 || gr >= tableModel.Count) continue;
                        string[] row = tableModel[gr];
                        if (m.Col < 0 || m.Col >= row.Length) continue;
                        // The stored original is the model's current cell value, not the AI's
                        // "original" text. Keys have the form "row|col", so a second mark on the
                        // same cell overwrites the key with the same value.
                        llmOriginals[gr + "|" + m.Col] = row[m.Col] ?? "";
                        llmMarks.Add(new CellMark { Row = gr, Col = m.Col, Type = "llm", Orig = m.Orig, New = m.New, Tip = m.Tip });
                    }
                    RenderTableModel();
                    if (llmMarks.Count == 0) {
                        status.Text = "智能复核完成：未发现可疑格（AI 无建议）";
                        if (llmApplyBtn != null) llmApplyBtn.Visibility = Visibility.Collapsed;
                        if (llmRevertBtn != null) llmRevertBtn.Visibility = Visibility.Collapsed;
                    } else {
                        if (llmApplyBtn != null) llmApplyBtn.Visibility = Visibility.Visible;
                        if (llmRevertBtn != null) llmRevertBtn.Visibility = Visibility.Collapsed;
                        status.Text = "智能复核完成：" + llmMarks.Count + " 处建议（黄标，悬停看理由）——「✓ 采纳智能复核」应用 / 关闭面板前可还原";
                    }
                }));
            });
        }
        /// <summary>
        /// Reads the response body, takes the content of the first choice that has a message
        /// content, then scans that text for JSON objects. Only "corrections" entries become marks.
        /// </summary>
        private static List<CellMark> LlmParseCorrections(Dictionary<string, object> r) {
            List<CellMark> list = new List<CellMark>();
            try {
                if (r == null || !r.ContainsKey("raw")) return list;
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                var so = ser.DeserializeObject(Convert.ToString(r["raw"])) as Dictionary<string, object>;
                System.Collections.IEnumerable choices = so != null && so.ContainsKey("choices") ? so["choices"] as System.Collections.IEnumerable : null;
                string content = null;
                if (choices != null) {
                    foreach (object c in choices) { var co = c as Dictionary<string, object>; var msg = co != null && co.ContainsKey("message") ? co["message"] as Dictionary<string, object> : null; if (msg != null && msg.ContainsKey("content")) { content = Convert.ToString(msg["content"]); break; } }
                }
                if (string.IsNullOrEmpty(content)) return list;
                // 可能带 ```json 包裹：逐个截出平衡的 {...}
                string s = content;
                int i = 0;
                // Each block runs from a '{' to the '}' that brings the nesting depth back to 0.
                // Example: content wrapped as ```json {…} ``` yields just the {…}. An unclosed
                // block ends the scan.
                while (i < s.Length) {
                    int st = s.IndexOf('{', i);
                    if (st < 0) break;
                    int depth = 0; int j = st; bool done = false;
                    while (j < s.Length) { if (s[j] == '{') depth++; else if (s[j] == '}') { depth--; if (depth == 0) { done = true; break; } } j++; }
                    if (!done) break;
                    try {
                        // Each block is parsed on its own. A block that fails, for example because
                        // a row is not numeric, is skipped and scanning goes on after it.
                        var one = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(s.Substring(st, j - st + 1)) as Dictionary<string, object>;
                        System.Collections.IEnumerable corrs = one != null && one.ContainsKey("corrections") ? one["corrections"] as System.Collections.IEnumerable : null;
                        if (corrs != null) {
                            foreach (object o in corrs) {
                                var d = o as Dictionary<string, object>; if (d == null) continue;
                                // A missing row or column becomes -1 and is skipped below.
                                int row = d.ContainsKey("row") ? Convert.ToInt32(d["row"]) : -1;
                                int col = d.ContainsKey("col") ? Convert.ToInt32(d["col"]) : -1;
                                string sug = d.ContainsKey("suggested") ? Convert.ToString(d["suggested"]) : "";
                                string orig = d.ContainsKey("original") ? Convert.ToString(d["original"]) : "";
                                // An entry is dropped when it has a negative index, an empty
                                // suggestion, or a suggestion equal to its original.
                                if (row < 0 || col < 0 || string.IsNullOrEmpty(sug) || sug == orig) continue;
                                string reason = d.ContainsKey("reason") ? Convert.ToString(d["reason"]) : "";
                                list.Add(new CellMark { Row = row, Col = col, Type = "llm", Orig = orig, New = sug, Tip = "AI 建议：" + orig + " → " + sug + (reason.Length > 0 ? "（" + reason + "）" : "") });
                            }
                        }
                    } catch { }
                    // Scanning resumes after the block's closing brace, so objects nested inside
                    // it are not parsed again.
                    i = j + 1;
                }
            } catch { }
            // Because failures are caught, the method returns whatever it collected before an
            // error, possibly an empty list.
            return list;
        }
        /// <summary>
        /// Writes each suggestion into the model. llmOriginals is left intact so that LlmRevert can
        /// undo the changes.
        /// </summary>
        private void LlmApply() {
            if (llmMarks.Count == 0) return;
            // The loop runs over a copy, so changes to llmMarks made during the loop cannot
            // disturb it.
            foreach (CellMark m in new List<CellMark>(llmMarks)) {
                if (string.IsNullOrEmpty(m.New)) continue;
                SetModelCell(m.Row, m.Col, m.New, true);   // 直接用（低风险、无需复核）
            }
            RenderTableModel();
            if (llmApplyBtn != null) llmApplyBtn.Visibility = Visibility.Collapsed;
            if (llmRevertBtn != null) llmRevertBtn.Visibility = Visibility.Visible;
            status.Text = "已采纳智能复核：" + llmMarks.Count + " 处（导出随修改；「↺ 还原智能修改」可全部还原）";
        }
        /// <summary>
        /// Parses each "row|col" key back to indices and restores the stored value. Both
        /// collections are then cleared, so a second revert does nothing.
        /// </summary>
        private void LlmRevert() {
            if (llmOriginals.Count == 0) return;
            foreach (var kv in llmOriginals) {
                string[] p = kv.Key.Split('|');
                int ri, ci;
                if (p.Length == 2 && int.TryParse(p[0], out ri) && int.TryParse(p[1], out ci))
                    SetModelCell(ri, ci, kv.Value, true);
            }
            llmOriginals.Clear(); llmMarks.Clear();
            RenderTableModel();
            if (llmApplyBtn != null) llmApplyBtn.Visibility = Visibility.Collapsed;
            if (llmRevertBtn != null) llmRevertBtn.Visibility = Visibility.Collapsed;
            status.Text = "已还原智能修改（恢复采纳前原值）";
        }
        /// <summary>
        /// Walks up three Parent links. The result is non-null only when the third ancestor is a
        /// Border.
        /// </summary>
        private Border HostFloatBorder() {
            // 父 → 祖父之上为浮动 Border 时返回该 Border，否则 null（停靠在 DockPanel 内）
            try {
                var dock = Parent as FrameworkElement;
                var up = dock != null ? dock.Parent as FrameworkElement : null;
                return up != null ? up.Parent as Border : null;
            } catch { return null; }
        }

        // 引擎表头异名 → 归一为规范列名，其余列名原样保留。
        private static void NormalizeEngineHeader(RecogTable t) {
            // A null or empty header is left unchanged. Otherwise the header is replaced with a
            // new array of the same length.
            if (t == null || t.Header == null || t.Header.Length == 0) return;
            var h = new string[t.Header.Length];
            for (int i = 0; i < t.Header.Length; i++) h[i] = CanonColName(t.Header[i]);
            t.Header = h;
        }
        // 规范列名命中表（按顺序）：
        // 序号/NO→序号；描述/Description→描述；公称直径·直径·尺寸·Size→公称直径；材料代码·代码·Code→材料代码；
        // 数量·QTY→数量；不匹配原样返回。
        private static string CanonColName(string cell) {
            string u = (cell ?? "").Trim().ToUpperInvariant();
            // Whitespace-only text is returned untrimmed; null becomes an empty string.
            if (u.Length == 0) return cell ?? "";
            if (u.Contains("序号") || u == "NO" || u.StartsWith("NO ")) return "序号";
            if (u.Contains("描述") || u.Contains("DESC")) return "描述";
            if (u.Contains("公称") || u.Contains("直径") || u.Contains("尺寸") || u.Contains("SIZE")) return "公称直径";
            if (u.Contains("材料代码") || u.Contains("代码") || u.Contains("CODE")) return "材料代码";
            if (u.Contains("数量") || u.Contains("QTY")) return "数量";
            // An unmatched name comes back in its original, untrimmed form.
            return cell;
        }
    }
}
