/*
 * Two side tabs. BookmarkPanel, once attached to a PDF view, reloads the stored page labels into
 * its BookmarkSession, wires the OCR fallback chain and the probe, listens for the canvas crop,
 * and reads the file's own outline on a worker. A crop then extracts labels on a worker, reports
 * and saves them, and writes the outline straight away. Editing, removing and filling line numbers
 * act on the same session and save the label store again. LedgerPanel lists the UiPrefs export
 * fields as checkbox-and-textbox rows and writes them back when ExportGate allows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
using TorvoFen;

namespace TelsaTro.AppUi
{
    /// <summary>
    /// The 书签 side tab: reads a label (drawing number) per page from a picked area — the vector
    /// text through pdftools, then the OCR engine and the visual fallback where the text is missing —,
    /// lets the user edit and remove labels, writes them as the PDF outline and fills them into the
    /// welds' line numbers.
    /// </summary>
    public class BookmarkPanel : DockPanel
    {
        readonly IMatOcrClient ocr;
        readonly ListBox list = new ListBox { BorderThickness = new Thickness(0) };
        readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontSize = 11.5 };
        PdfTabView view;
        /// <summary>
        /// The last picked area in page points; it is null until the first pick, and ExtractFlow
        /// passes it on as is.
        /// </summary>
        double[] lastRect;
        /// <summary>
        /// True from a crop until its worker result is reported; ExtractFlow does nothing
        /// meanwhile, and ExtractBusy exposes the flag.
        /// </summary>
        volatile bool busy;

        public BookmarkSession Session { get; private set; }
        public KernelTool Tool { get; private set; }
        /// <summary>Where the outline items file is written before pdftools reads it.</summary>
        public string ExportDir = Path.Combine(Path.GetTempPath(), "talrolor-bookmarks");
        /// <summary>The view's page client and the kernel bin folder: the ONNX label fallback (onnx\onnx-ocr.exe) runs on them.</summary>
        public IPdfAnnotClient Annot;
        public string KernelBinDir;
        /// <summary>
        /// Created on the first Attach that finds KernelBinDir set, then reused across documents.
        /// </summary>
        OnnxOcrRealClient onnx;
        public string AttachedPath { get { return view != null ? view.Doc.Path : null; } }
        public string StatusText { get { return status.Text; } }
        public bool ExtractBusy { get { return busy; } }

        public BookmarkPanel(KernelTool tool, IMatOcrClient ocr)
        {
            Tool = tool;
            this.ocr = ocr;
            Session = new BookmarkSession();
            Margin = new Thickness(10);
            var bar = new WrapPanel();
            // Each button forwards to one flow; a double-click on the list edits the single
            // selected page.
            foreach (var b in new[] { Btn("框选提取", (s, e) => StartPickFlow()), Btn("全部提取", (s, e) => ExtractFlow()), Btn("写入书签", (s, e) => WriteFlow()),
                                       Btn("删除所选", (s, e) => RemoveSelected()), Btn("填入管线号", (s, e) => FillLineNumbers()) })
                bar.Children.Add(b);
            SetDock(bar, Dock.Top);
            Children.Add(bar);
            status.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            SetDock(status, Dock.Bottom);
            Children.Add(status);
            list.MouseDoubleClick += (s, e) => EditSelected();
            // Added last with no dock, so the list fills the space between the bar and the status
            // line.
            Children.Add(list);
        }

        static Button Btn(string text, RoutedEventHandler click)
        {
            var b = TalrolorCard.SmallButton(text, false);
            b.Margin = new Thickness(0, 0, 6, 6);
            b.Click += click;
            return b;
        }

        public void Attach(PdfTabView v)
        {
            // Re-attaching the same view does nothing, so the session is not reset and reloaded
            // twice.
            if (view == v) return;
            Detach();
            view = v;
            if (v == null) return;
            // Session state belongs to one document: it is cleared, then filled from the labels
            // stored for this path.
            Session.Reset();
            foreach (var kv in BookmarkLabelStore.Load(v.Doc.Path)) Session.ModifyLabel(kv.Key, kv.Value);
            Session.PageHOf = (pdf, page) => v.Doc.PageInfo(page).H;
            // Both engine fallbacks exist only when the engine is available. The ONNX visual
            // fallback takes the engine's visual fallback as its next step, and is used only when
            // the ONNX client is available and a page client is set.
            Session.Fallback = ocr != null && ocr.Available ? new EngineBookmarkFallback(ocr) : null;
            IBookmarkOcrFallback visual = ocr != null && ocr.Available ? new VisualOcrFallback(ocr) : null;
            if (onnx == null && !string.IsNullOrEmpty(KernelBinDir)) onnx = new OnnxOcrRealClient(KernelBinDir);
            Session.VisualFallback = onnx != null && onnx.Available && Annot != null ? new OnnxVisualFallback(Annot, onnx, visual) : visual;
            // The probe needs the kernel tool, and it shares the session's page-height function
            // and visual fallback.
            Session.Probe = Tool != null && Tool.Available ? new BookmarkProbe(Tool, ocr, Session.PageHOf, null, Session.VisualFallback) : null;
            v.Annos.CropRectSelected += OnCrop;
            Refresh();
            // The file's own outline (third-party bookmarks included) is read off the UI thread.
            string path = v.Doc.Path;
            if (Tool != null && Tool.Available)
                Task.Run(() => BookmarkSession.ReadOutline(Tool, path)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A result that arrives after the view changed, or that comes from a failed
                    // read, is dropped; the list is redrawn only when the outline gave labels or
                    // showed a third-party outline.
                    if (view != v || t.Status != TaskStatus.RanToCompletion) return;
                    if (Session.LoadFromOutline(t.Result) > 0 || Session.HasForeignOutline) Refresh();
                })));
        }

        public void Detach()
        {
            if (view == null) return;
            // Unsubscribing keeps a detached panel from reacting to crops on the old view.
            view.Annos.CropRectSelected -= OnCrop;
            view = null;
            Refresh();
        }

        void Refresh()
        {
            list.Items.Clear();
            if (view == null) { status.Text = "未打开文档"; return; }
            // Pages are 1-based; each item's Tag holds its page number for SelectedPages.
            for (int p = 1; p <= view.Doc.PageCount; p++)
            {
                string l;
                // Labels is read under Session.Sync because extraction runs on a worker thread.
                lock (Session.Sync) Session.Labels.TryGetValue(p, out l);
                var st = Session.Statuses.FirstOrDefault(x => x.Page == p);
                // An empty label shows the page's no-text reason in brackets when its status has
                // one, and a dash otherwise.
                list.Items.Add(new ListBoxItem { Content = "第 " + p + " 页  " + (string.IsNullOrEmpty(l) ? (st != null && st.NoText != null ? "（" + st.NoText + "）" : "—") : l), Tag = p });
            }
        }

        int[] SelectedPages() { return list.SelectedItems.Cast<ListBoxItem>().Select(i => (int)i.Tag).ToArray(); }

        /// <summary>Arms the crop on the canvas: the area picked next is where each page's label is read.</summary>
        public void StartPickFlow()
        {
            if (view == null) return;
            view.EnsureAnnoReady();
            // The cut-line tool is disarmed so that the next drag is a crop, and CropOwner marks
            // that crop as this panel's.
            view.Annos.CutLineArmed = false;
            view.Annos.CropArmed = true;
            view.Annos.CropOwner = this;
            status.Text = "请在图纸上框选页签名（图号）所在区域";
        }
        void OnCrop(double x0, double y0, double x1, double y1, double lw, double lh)
        {
            // Crops owned by another tool are ignored; clearing CropOwner makes one pick serve one
            // extraction.
            if (view == null || view.Annos.CropOwner != this) return;
            view.Annos.CropOwner = null;
            lastRect = view.Annos.CropRectPt(x0, y0, x1, y1);
            // The template page is the annotation layer's page when it is positive, otherwise the
            // viewer's current page.
            int tpl = view.Annos.Page > 0 ? view.Annos.Page : view.Doc.View.CurrentPage;
            busy = true;
            status.Text = "正在提取页签名…";
            // Path, page count and rect are captured on the UI thread, so the worker does not
            // touch the view.
            var path = view.Doc.Path; int pages = view.Doc.PageCount; var rect = lastRect;
            Task.Run(() => Extract(path, pages, rect, tpl)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
            {
                busy = false;
                // A faulted or cancelled task reports as a failure; either way WriteFlow follows,
                // so a pick writes the outline at once.
                Report(t.Status == TaskStatus.RanToCompletion ? t.Result : null);
                WriteFlow();
            })));
        }

        Dictionary<string, object> Extract(string path, int pages, double[] rect, int tpl)
        {
            return Session.ExtractVector(Tool, path, pages, rect, null, null, null, tpl);
        }

        /// <summary>Reads every page's label in place, from the last picked area or, before any pick, from the whole page; it has finished when it returns.</summary>
        public void ExtractFlow()
        {
            if (view == null || busy) return;
            Dictionary<string, object> r = null;
            // Runs synchronously on the UI thread with page 1 as the template; an exception's
            // message becomes Session.LastError, which Report then shows.
            try { r = Extract(view.Doc.Path, view.Doc.PageCount, lastRect, 1); } catch (Exception e) { Session.LastError = e.Message; }
            Report(r);
        }

        void Report(Dictionary<string, object> r)
        {
            // Labels are saved before the status is set, including when the extraction failed.
            if (view != null) BookmarkLabelStore.Save(view.Doc.Path, Session);
            Refresh();
            if (r == null) { status.Text = "提取失败：" + (Session.LastError ?? "?"); return; }
            // The counts come from the result's got, noText and fail entries; a failed result
            // shows its error entry or, when it has none, the session's last error.
            status.Text = Convert.ToBoolean(r["ok"]) ? "提取完成：取得 " + r["got"] + " 页，无文字 " + r["noText"] + " 页，失败 " + r["fail"] + " 页" : "提取失败：" + (r.ContainsKey("error") ? r["error"] : Session.LastError);
        }

        /// <summary>Writes the labels as the PDF outline (one bookmark a labelled page).</summary>
        public void WriteFlow()
        {
            if (view == null) return;
            try
            {
                Directory.CreateDirectory(ExportDir);
                // A random 8-character suffix gives each write its own items file.
                string items = Path.Combine(ExportDir, "items-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
                Session.SaveItemsJson(items);
                // A third-party outline is taken over (replaced by the labels, its titles kept where unchanged) once the user agrees.
                bool takeover = Session.HasForeignOutline && TalrolorModal.Confirm(Window.GetWindow(this), "此 PDF 带有其他软件的书签。写入时按当前页签名重建整个书签（未改动的原标题保留）？");
                var r = Session.WriteOutline(Tool, view.Doc.Path, items, takeover);
                bool ok = KernelTool.Truthy(r, "ok");
                // The write changes the file (size, time), and the labels are kept by them: keep them again under the new ones.
                if (ok) BookmarkLabelStore.Save(view.Doc.Path, Session);
                status.Text = ok ? "书签已写入 PDF（" + Session.Labels.Count + " 条）" : "书签写入失败：" + (r.ContainsKey("error") ? r["error"] : "?");
                // The temporary items file is removed once the write has returned; a failed delete
                // is ignored.
                try { File.Delete(items); } catch { }
            }
            catch (Exception e) { status.Text = "书签写入失败：" + e.Message; }
        }

        void RemoveSelected()
        {
            // The store is saved after removal, so deleted labels do not come back on the next
            // Attach.
            int n = Session.RemoveLabels(SelectedPages());
            if (view != null) BookmarkLabelStore.Save(view.Doc.Path, Session);
            Refresh();
            status.Text = "已删除 " + n + " 条页签名";
        }

        void EditSelected()
        {
            var pages = SelectedPages();
            // Editing needs exactly one selected page.
            if (pages.Length != 1) return;
            string cur;
            lock (Session.Sync) Session.Labels.TryGetValue(pages[0], out cur);
            var t = TextPrompt.Ask(Window.GetWindow(this), "第 " + pages[0] + " 页页签名", cur ?? "");
            // A cancelled prompt leaves the label unchanged; the answer is trimmed before it is
            // stored and saved.
            if (t == null) return;
            Session.ModifyLabel(pages[0], t.Trim());
            BookmarkLabelStore.Save(view.Doc.Path, Session);
            Refresh();
        }

        void FillLineNumbers()
        {
            if (view == null) return;
            // n is the number of welds filled; InvalidateAll redraws the annotations so the new
            // line numbers show.
            int n = Session.FillLineNumbers(view.Session);
            view.Annos.InvalidateAll();
            status.Text = "已把页签名填入 " + n + " 个焊口的管线号（Ctrl+Z 可撤销）";
        }
    }

    /// <summary>
    /// The ledger export fields: which columns 导出标注 writes and under what heading
    /// (UiPrefs.ExportFields), with ExportGate checked before the export.
    /// </summary>
    public class LedgerPanel : StackPanel
    {
        /// <summary>
        /// Holds one DockPanel per field: Tag is the field key, child 0 the on checkbox and child 1
        /// the label box; Save reads them back in that order.
        /// </summary>
        readonly StackPanel rows = new StackPanel();
        PdfTabView view;
        public Func<bool> ExportGate;

        public LedgerPanel()
        {
            Margin = new Thickness(10);
            var title = new TextBlock { Text = "导出字段", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
            Children.Add(title);
            Children.Add(rows);
            var bar = new WrapPanel();
            var save = TalrolorCard.SmallButton("保存字段", true); save.Margin = new Thickness(0, 6, 6, 0);
            save.Click += (s, e) => Save();
            var reset = TalrolorCard.SmallButton("恢复默认", false); reset.Margin = new Thickness(0, 6, 6, 0);
            // Restoring the defaults writes the preferences at once and then rebuilds the rows.
            reset.Click += (s, e) => { UiPrefs.RestoreExportFields(); Load(); };
            bar.Children.Add(save); bar.Children.Add(reset);
            Children.Add(bar);
            Load();
        }

        void Load()
        {
            rows.Children.Clear();
            foreach (var f in UiPrefs.ExportFields())
            {
                var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1), Tag = f.K };
                var on = new CheckBox { IsChecked = f.On, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                row.Children.Add(on);
                row.Children.Add(new TextBox { Text = f.Label, Height = 24 });
                rows.Children.Add(row);
            }
        }

        void Save()
        {
            // A false ExportGate cancels the save, and nothing is written.
            if (ExportGate != null && !ExportGate()) return;
            var list = new List<ExportField>();
            foreach (DockPanel row in rows.Children)
                list.Add(new ExportField { K = Convert.ToString(row.Tag), On = ((CheckBox)row.Children[0]).IsChecked == true, Label = ((TextBox)row.Children[1]).Text });
            UiPrefs.SaveExportFields(list);
            // The rows are rebuilt after saving so that they show the fields as stored.
            Load();
        }

        public void Attach(PdfTabView v) { view = v; }
        public void Detach() { view = null; }
    }
}
