/*
 * Builds four WPF cards (numbering settings, batch edit, line style, weld editor) and binds them
 * to one PdfTabView at a time, reading and writing that view's AnnotationSession and WeldLayer.
 * Attach subscribes to the layer's selection and the session's change ticks and autosave requests,
 * and Detach removes them, so only the attached view's events reach the panel. Canvas selections
 * join BatchChecked while batch mode or the batch card is active, and a single selection opens the
 * editor; ApplyBatch and ApplyEdit write through the session and repaint the layer. Saving goes
 * through Saver either at once (SaveDocument, which first waits on any background save) or on a
 * task over a cloned snapshot (SaveDocumentBackground), and both finish in AfterSave and
 * Reflatten. Change ticks feed the AutoSaveGate, whose threshold, like the session's autosave
 * requests, restarts a one-shot timer that saves in the background if changes are pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;
using TorvoFen;

namespace TelsaTro.AppUi
{
    /// <summary>
    /// The annotation side panel of the main window: the numbering settings card, the batch edit
    /// card, the line-style card and the selected-weld editor, plus saving the attached document
    /// (full or delta through SaveService, in the background for the toolbar and auto-save).
    /// </summary>
    public class AnnoPanel
    {
        /// <summary>
        /// Styles and StyleNames are parallel arrays: a combo index i built from StyleNames maps to
        /// Styles[i]. The batch combo puts "不修改" first, so its indexes are shifted by one; for
        /// example bStyle index 2 maps to Styles[1], "rect".
        /// </summary>
        static readonly string[] Styles = { "circle", "rect", "tri", "hex", "none" };
        static readonly string[] StyleNames = { "圆", "矩形", "三角", "六角", "无" };

        /// <summary>
        /// Called at each save, so the core client is taken when the save starts, not when the
        /// panel is built.
        /// </summary>
        readonly Func<IPdfCoreClient> coreOf;
        /// <summary>
        /// One-shot debounce timer: its Tick handler stops it first, and ScheduleAutoSave restarts
        /// it.
        /// </summary>
        readonly DispatcherTimer autoTimer;
        readonly AutoSaveGate gate = new AutoSaveGate();
        /// <summary>
        /// The last background save task; WaitBackgroundSaveIdle waits on it so a direct save
        /// doesn't overlap it.
        /// </summary>
        Task bgSave;
        PdfTabView view;
        /// <summary>
        /// True while LoadSettingsIntoPanel fills the settings boxes; ApplySettings does nothing
        /// while it is set.
        /// </summary>
        bool loading;

        public SaveService Saver { get; private set; }
        public StackPanel SettingsHost { get; private set; }
        public StackPanel BatchHost { get; private set; }
        public StackPanel LineHost { get; private set; }
        public StackPanel EditHost { get; private set; }
        /// <summary>
        /// Starts as a no-op, so status calls need no null check.
        /// </summary>
        public Action<string> StatusSink = s => { };
        /// <summary>qpdf, for re-flattening a compat-export document after each save.</summary>
        public string QpdfPath;
        public Func<bool> BatchPanelVisibleProvider;
        /// <summary>
        /// Weld ids checked for batch edit; they stay across page changes until SelectPage or 清空选择
        /// replaces or clears them.
        /// </summary>
        public readonly HashSet<string> BatchChecked = new HashSet<string>();
        public bool BatchMode;
        /// <summary>
        /// Set during both direct and background saves; SaveDocumentBackground returns without
        /// saving while it is true, so an auto-save that fires mid-save is dropped.
        /// </summary>
        public bool IsSaving;
        public event Action CheckChanged;

        /// <summary>
        /// Both are null while no view is attached, which is why most methods start by returning on
        /// null.
        /// </summary>
        public AnnotationSession Session { get { return view != null ? view.Session : null; } }
        public WeldLayer Layer { get { return view != null ? view.Annos : null; } }

        // settings card
        readonly TextBox startNum = Box(), prefix = Box(), suffix = Box(), lineNo = Box(), spec = Box(), material = Box(), thickness = Box(), remark = Box(), size = Box(), lineWidth = Box(), fontSize = Box(), color = Box();
        readonly ComboBox style = Combo(StyleNames), leader = Combo(new[] { "有引线", "无引线" });
        readonly CheckBox randomColor = new CheckBox { Content = "随机颜色", Margin = new Thickness(0, 4, 0, 0) };
        // batch card
        readonly TextBlock batchCount = new TextBlock { Margin = new Thickness(0, 0, 0, 6) };
        readonly TextBox bPrefix = Box(), bSuffix = Box(), bNum = Box(), bLineNo = Box(), bSpec = Box(), bMaterial = Box(), bThickness = Box(), bRemark = Box(), bSize = Box(), bLineWidth = Box(), bFont = Box(), bColor = Box();
        /// <summary>
        /// Index 0, "不修改", leaves the border style unchanged (ApplyBatch sends an empty Border).
        /// </summary>
        readonly ComboBox bStyle = Combo(new[] { "不修改" }.Concat(StyleNames).ToArray());
        // "all" flags: the value also goes to every unselected weld of this program (BatchParams.SizeAll…); random colour per weld
        readonly CheckBox bSizeAll = AllBox("直径"), bLineWidthAll = AllBox("线宽"), bFontAll = AllBox("字号"), bColorAll = AllBox("颜色"), bRandom = AllBox("随机颜色（每个焊口一色）");
        /// <summary>
        /// One static generator shared by all panels, used for per-weld random colours.
        /// </summary>
        static readonly Random batchRandom = new Random();
        // line card
        readonly TextBox lColor = Box("#E60000"), lWidth = Box("3"), lOpacity = Box("0.6");
        // edit card
        readonly TextBlock editTitle = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6), Text = "未选中焊口" };
        readonly TextBox eNum = Box(), ePrefix = Box(), eSuffix = Box(), eLineNo = Box(), eSpec = Box(), eMaterial = Box(), eThickness = Box(), eRemark = Box(), eSize = Box(), eLineWidth = Box(), eFont = Box(), eColor = Box();
        readonly ComboBox eStyle = Combo(StyleNames);
        string editId;

        public AnnoPanel(Func<IPdfCoreClient> coreOf)
        {
            this.coreOf = coreOf;
            Saver = new SaveService();
            // The auth dialog is posted to the UI dispatcher whichever thread raises AuthDenied;
            // any exception from showing it is swallowed.
            Saver.AuthDenied += r => Application.Current.Dispatcher.BeginInvoke(new Action(() => { try { AuthNoticeDialog.FromRes(r).ShowDialog(); } catch { } }));
            autoTimer = new DispatcherTimer();
            // Stops first so the timer fires once per schedule, then saves only if PowerGuard
            // reports pending changes for the session.
            autoTimer.Tick += (s, e) => { autoTimer.Stop(); if (Session != null && PowerGuard.HasPendingChanges(Session)) SaveDocumentBackground(); };
            // Reaching the tick threshold schedules a save 1.5 s later, and only when the
            // NetAutosave preference is on.
            gate.OnThreshold = () => { if (UiPrefs.NetAutosave) ScheduleAutoSave(1500); };

            SettingsHost = Card("编号设置",
                Row("起始编号", startNum), Row("前缀", prefix), Row("后缀", suffix), Row("管线号", lineNo), Row("规格", spec), Row("材质", material),
                Row("壁厚", thickness), Row("备注", remark), Row("样式", style), Row("引线", leader), Row("直径", size), Row("线宽", lineWidth),
                Row("字号(0=自动)", fontSize), Row("颜色", color), randomColor, Btn("应用设置", (s, e) => ApplySettings()));
            BatchHost = Card("批量修改", batchCount,
                Row("前缀", bPrefix), Row("后缀", bSuffix), Row("编号(单选)", bNum), Row("样式", bStyle), Row("管线号", bLineNo), Row("规格", bSpec), Row("材质", bMaterial),
                Row("壁厚", bThickness), Row("备注", bRemark), Row("直径", bSize), Row("线宽", bLineWidth), Row("字号", bFont), Row("颜色", bColor),
                new TextBlock { Text = "同时应用到全部焊口：", Margin = new Thickness(0, 4, 0, 0) }, bSizeAll, bLineWidthAll, bFontAll, bColorAll, bRandom,
                ButtonsRow(Btn("应用到所选", (s, e) => ApplyBatch()), Btn("全选本页", (s, e) => SelectPage()), Btn("清空选择", (s, e) => { BatchChecked.Clear(); SyncBatchSelectionToCanvas(); RaiseChecked(); })));
            LineHost = Card("直线样式", Row("颜色", lColor), Row("线宽", lWidth), Row("不透明度", lOpacity), Btn("应用", (s, e) => ApplyLineStyle()));
            EditHost = Card("编辑标注", editTitle,
                Row("编号", eNum), Row("前缀", ePrefix), Row("后缀", eSuffix), Row("样式", eStyle), Row("管线号", eLineNo), Row("规格", eSpec), Row("材质", eMaterial),
                Row("壁厚", eThickness), Row("备注", eRemark), Row("直径", eSize), Row("线宽", eLineWidth), Row("字号", eFont), Row("颜色", eColor),
                Btn("保存修改", (s, e) => ApplyEdit()));
        }

        /// <summary>
        /// The editor combo holds the style names only; the batch combo holds one more item, "不修改".
        /// </summary>
        public int EditStyleCount { get { return eStyle.Items.Count; } }
        public int BatchStyleCount { get { return bStyle.Items.Count; } }

        // ---------------- attach ----------------

        public void Attach(PdfTabView v)
        {
            // Re-attaching the same view does nothing; otherwise the old view is detached first so
            // handlers are never subscribed twice.
            if (view == v) return;
            Detach();
            view = v;
            if (v == null) return;
            v.Annos.SelectionChanged += OnCanvasSelection;
            v.Session.ChangeTicked += OnTick;
            v.Session.AutosaveRequested += OnAutosaveRequested;
            // The line style is pushed to the new layer, the settings card is filled, and the
            // current canvas selection is fed to the batch and editor.
            ApplyLineStyle();
            LoadSettingsIntoPanel();
            OnCanvasSelection();
        }

        public void Detach()
        {
            if (view == null) return;
            view.Annos.SelectionChanged -= OnCanvasSelection;
            view.Session.ChangeTicked -= OnTick;
            view.Session.AutosaveRequested -= OnAutosaveRequested;
            view = null;
            // Resetting the gate keeps ticks counted on the old document from triggering an
            // auto-save of the new one.
            gate.Reset();
            editId = null;
        }

        void OnTick() { gate.Tick(); }
        void OnAutosaveRequested() { ScheduleAutoSave(1500); }

        // ---------------- settings ----------------

        public void LoadSettingsIntoPanel()
        {
            var s = Session;
            if (s == null) return;
            loading = true;
            var st = s.Settings;
            startNum.Text = st.StartNum.ToString(); prefix.Text = st.Prefix; suffix.Text = st.Suffix; lineNo.Text = st.LineNumber;
            spec.Text = st.Spec; material.Text = st.Material; thickness.Text = st.Thickness; remark.Text = st.Remark;
            // An unknown border style gives IndexOf -1, which clamps to 0, "circle".
            style.SelectedIndex = Math.Max(0, Array.IndexOf(Styles, st.BorderStyle));
            leader.SelectedIndex = st.LeaderStyle == "none" ? 1 : 0;
            // Unset defaults show as 32, 2 and 0 (0 meaning automatic font size, per the row
            // label).
            size.Text = (st.DefaultSize ?? 32).ToString(); lineWidth.Text = (st.DefaultLineWidth ?? 2).ToString(); fontSize.Text = (st.DefaultFontSize ?? 0).ToString();
            color.Text = st.AnnoColor; randomColor.IsChecked = st.RandomColor;
            loading = false;
        }

        void ApplySettings()
        {
            var s = Session;
            if (s == null || loading) return;
            var st = s.Settings;
            // The start number changes only for a positive integer; other input keeps the stored
            // value.
            int n; if (int.TryParse(startNum.Text.Trim(), out n) && n > 0) st.StartNum = n;
            st.Prefix = prefix.Text; st.Suffix = suffix.Text; st.LineNumber = lineNo.Text; st.Spec = spec.Text; st.Material = material.Text; st.Thickness = thickness.Text; st.Remark = remark.Text;
            // No selection (index -1) clamps to the first style.
            st.BorderStyle = Styles[Math.Max(0, style.SelectedIndex)];
            st.LeaderStyle = leader.SelectedIndex == 1 ? "none" : "line";
            s.SyncDefaultSizeFrom(size.Text);
            double d;
            // A positive width is clamped to 1..10: "0.5" stores 1, "12" stores 10, while "0" or
            // non-numeric text leaves the stored width as it was.
            if (double.TryParse(lineWidth.Text, out d) && d > 0) st.DefaultLineWidth = Math.Max(1, Math.Min(10, d));
            if (double.TryParse(fontSize.Text, out d) && d >= 0) st.DefaultFontSize = d;
            // A blank colour keeps the previous one.
            if (!string.IsNullOrWhiteSpace(color.Text)) st.AnnoColor = color.Text.Trim();
            st.RandomColor = randomColor.IsChecked == true;
            s.MarkSettingsDirty();
            // Reloading shows the stored values, so any rejected entry reverts in the boxes.
            LoadSettingsIntoPanel();
            StatusSink("编号设置已应用（下一个焊口起用）");
        }

        void ApplyLineStyle()
        {
            var l = Layer;
            if (l == null) return;
            double w, o;
            // A blank colour falls back to the same red the box starts with; width must be
            // positive and opacity in (0, 1], else the layer's value stays.
            l.LineColor = string.IsNullOrWhiteSpace(lColor.Text) ? "#E60000" : lColor.Text.Trim();
            if (double.TryParse(lWidth.Text, out w) && w > 0) l.LineWidth = w;
            if (double.TryParse(lOpacity.Text, out o) && o > 0 && o <= 1) l.LineOpacity = o;
        }

        // ---------------- batch ----------------

        public bool IsBatchPanelVisible() { return BatchPanelVisibleProvider != null && BatchPanelVisibleProvider(); }

        /// <summary>
        /// Updates the count text and then notifies listeners through a local copy of the event.
        /// </summary>
        void RaiseChecked() { RefreshBatchCount(); var h = CheckChanged; if (h != null) h(); }

        public void RefreshBatchCount() { batchCount.Text = (BatchMode ? "批量模式：" : "") + "已选 " + BatchChecked.Count + " 个焊口"; }

        /// <summary>The canvas selection joins the batch.</summary>
        public void CarrySelectionIntoBatch()
        {
            var l = Layer;
            if (l == null) return;
            // Adds to the batch without clearing it.
            foreach (var id in l.Selection) BatchChecked.Add(id);
            RaiseChecked();
        }

        /// <summary>The batch selection is shown on the canvas (the current page's welds).</summary>
        public void SyncBatchSelectionToCanvas()
        {
            var l = Layer;
            if (l == null) return;
            // The canvas selection is replaced by the whole batch set, including ids on other
            // pages, then repainted.
            l.Selection.Clear();
            foreach (var id in BatchChecked) l.Selection.Add(id);
            l.InvalidateAll();
        }

        public void ResyncBatchHighlight() { if (BatchMode) SyncBatchSelectionToCanvas(); }

        void OnCanvasSelection()
        {
            var l = Layer;
            if (l == null) return;
            // In batch context the canvas selection is only added to the batch; deselecting on the
            // canvas never removes ids from it.
            if (BatchMode || IsBatchPanelVisible()) { foreach (var id in l.Selection) BatchChecked.Add(id); RaiseChecked(); }
            // Only a single selection opens the editor; a multi-selection leaves it showing the
            // previous weld.
            if (l.Selection.Count == 1) ShowEditor(l.Selection.First());
        }

        void SelectPage()
        {
            var s = Session;
            if (s == null) return;
            BatchMode = true;
            BatchChecked.Clear();
            // External annotations, null entries and welds on other pages are skipped.
            foreach (var a in s.Annos) if (a != null && !a.External && a.Page == view.Doc.View.CurrentPage) BatchChecked.Add(a.Id);
            SyncBatchSelectionToCanvas();
            RaiseChecked();
        }

        void ApplyBatch()
        {
            var s = Session;
            if (s == null) return;
            // An empty batch is reported and nothing is sent to the session.
            if (BatchChecked.Count == 0) { StatusSink("请先勾选要修改的焊口"); return; }
            var p = new BatchParams
            {
                Prefix = bPrefix.Text, Suffix = bSuffix.Text, NumVal = bNum.Text, LineNumber = bLineNo.Text, Spec = bSpec.Text, Material = bMaterial.Text,
                Thickness = bThickness.Text, Remark = bRemark.Text, Size = bSize.Text, LineWidth = bLineWidth.Text, FontSizeVal = bFont.Text,
                ColorVal = bRandom.IsChecked == true ? "__random__" : bColor.Text,
                Border = bStyle.SelectedIndex > 0 ? Styles[bStyle.SelectedIndex - 1] : "",
                IsShape = w => (w.Id ?? "").StartsWith("cpxob_", StringComparison.Ordinal),
                SizeAll = bSizeAll.IsChecked == true, LineWidthAll = bLineWidthAll.IsChecked == true, FontSizeAll = bFontAll.IsChecked == true, ColorAll = bColorAll.IsChecked == true,
                PickRandom = () => AnnotationSession.Palette[batchRandom.Next(AnnotationSession.Palette.Length)],
                // The number is written only for a single weld: the count is that of the checked welds, before the core adds their id variants.
                RawSelectedCount = BatchChecked.Count
            };
            // Ids are copied into the params after construction, in set order.
            foreach (var id in BatchChecked) p.SelectedIds.Add(id);
            var r = s.BatchEdit(p);
            Layer.InvalidateAll();
            StatusSink("批量修改：命中 " + r.Hit + " 个");
            RaiseChecked();
        }

        // ---------------- editor ----------------

        /// <summary>A weld picked in the list: selected on the canvas and opened in the editor.</summary>
        public void SelectFromList(string id)
        {
            HighlightOnCanvas(id);
            ShowEditor(id);
        }

        public void HighlightOnCanvas(string id)
        {
            var l = Layer; var s = Session;
            var a = s == null ? null : s.FindAnno(id);
            if (l == null || a == null) return;
            // The view moves to the weld's page first so the selection is visible.
            if (a.Page != view.Doc.View.CurrentPage) view.GotoPage(a.Page);
            l.Selection.Clear(); l.Selection.Add(id);
            l.InvalidateAll();
        }

        void ShowEditor(string id)
        {
            var s = Session;
            var a = s == null ? null : s.FindAnno(id);
            // editId stays null for an unknown id, and ApplyEdit then does nothing.
            editId = a == null ? null : a.Id;
            if (a == null) { editTitle.Text = "未选中焊口"; return; }
            // The parameter index is rebuilt from the session's weld params on each opening, so
            // the editor reflects their current state.
            var idx = WeldParamLib.BuildParamIndex(s.WeldParams);
            // A weld without a known group shows its own fields, which 保存修改 then writes back unchanged.
            var f = WeldParamLib.ParamOf(a, idx) != null ? WeldParamLib.EffectiveFields(a, idx) : WeldParamLib.ParamFields(a);
            editTitle.Text = "第 " + a.Page + " 页 · " + a.UniqueCode;
            eNum.Text = a.Num; ePrefix.Text = a.Prefix; eSuffix.Text = a.Suffix;
            eLineNo.Text = f["lineNumber"]; eSpec.Text = f["spec"]; eMaterial.Text = f["material"]; eThickness.Text = f["thickness"]; eRemark.Text = f["remark"];
            // An unknown border style shows as the first entry, which 保存修改 would then write.
            eStyle.SelectedIndex = Math.Max(0, Array.IndexOf(Styles, a.BorderStyle));
            eSize.Text = a.Size.ToString(); eLineWidth.Text = a.LineWidth.ToString(); eFont.Text = a.FontSize.ToString(); eColor.Text = a.Color;
        }

        void ApplyEdit()
        {
            var s = Session;
            if (s == null || editId == null) return;
            // Edits are refused while the layer is rotation-locked.
            if (Layer.RotLocked) { StatusSink("旋转视图下不能标注，请先转回 0°"); return; }
            // All thirteen fields are sent as raw text; EditAnno does the parsing.
            s.EditAnno(editId, new Dictionary<string, string>
            {
                { "num", eNum.Text }, { "prefix", ePrefix.Text }, { "suffix", eSuffix.Text }, { "lineNumber", eLineNo.Text }, { "spec", eSpec.Text },
                { "material", eMaterial.Text }, { "thickness", eThickness.Text }, { "remark", eRemark.Text }, { "borderStyle", Styles[Math.Max(0, eStyle.SelectedIndex)] },
                { "size", eSize.Text }, { "lineWidth", eLineWidth.Text }, { "fontSize", eFont.Text }, { "color", eColor.Text }
            }, true);
            Layer.InvalidateAll();
            // Reopening the editor shows the values as the session stored them.
            ShowEditor(editId);
            StatusSink("已保存焊口修改");
        }

        // ---------------- page and table ----------------

        public void ClearCurrentPage()
        {
            var s = Session;
            if (s == null) return;
            if (Layer.RotLocked) { StatusSink("旋转视图下不能标注，请先转回 0°"); return; }
            int page = view.Doc.View.CurrentPage;
            // Same filter as SelectPage: this page's non-external welds.
            var ids = s.Annos.Where(a => a != null && !a.External && a.Page == page).Select(a => a.Id).ToList();
            if (ids.Count == 0) { StatusSink("当前页没有焊口"); return; }
            // Cancelling the confirmation leaves the page untouched.
            if (MessageBox.Show("清空第 " + page + " 页的 " + ids.Count + " 个焊口？（可 Ctrl+Z 撤销）", "清空当前页", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            s.RemoveMany(ids);
            Layer.Selection.Clear();
            Layer.InvalidateAll();
            StatusSink("已清空第 " + page + " 页 " + ids.Count + " 个焊口");
        }

        /// <summary>Writes the confirmed rows of a ledger table (CSV or xlsx, keyed by 唯一码) back into the welds.</summary>
        public void ImportTableFlow()
        {
            var s = Session;
            if (s == null) return;
            var dlg = new OpenFileDialog { Filter = "表格 (*.xlsx;*.csv)|*.xlsx;*.csv", Title = "导入表格" };
            if (dlg.ShowDialog() != true) return;
            List<string[]> rows;
            // Files ending in ".csv" (any case) are parsed as CSV bytes, others read as xlsx; a
            // read failure returns before any mutation begins.
            try { rows = dlg.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? ImportTableCore.ParseCsv(File.ReadAllBytes(dlg.FileName)) : XlsxSimple.Read(dlg.FileName); }
            catch (Exception e) { StatusSink("表格读取失败：" + e.Message); return; }
            // The import is one undo step.
            s.BeginCompoundMutation();
            // r stays null if ProcessRows throws, so the finally block closes the compound
            // mutation with false.
            Dictionary<string, object> r = null;
            try
            {
                // The first pass (false) imports only confirmed rows; when none are confirmed it
                // reports needAsk and the matched count, and the second pass (true) imports every
                // matched row.
                r = ImportTableCore.ProcessRows(s, rows, false);
                // Returning inside try still runs the finally block, so the compound mutation is
                // always closed.
                if (r.ContainsKey("ok") && !Convert.ToBoolean(r["ok"])) { StatusSink("导入失败：" + Convert.ToString(r["error"])); return; }
                if (r.ContainsKey("needAsk") && Convert.ToBoolean(r["needAsk"]))
                {
                    if (MessageBox.Show("表格里没有勾选「修改确认」的行。是否按全部 " + r["matched"] + " 行导入？", "导入表格", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                    r = ImportTableCore.ProcessRows(s, rows, true);
                }
            }
            finally { s.EndCompoundMutation(r != null && Convert.ToInt32(r["updated"]) > 0); }
            // The user change is noted after the compound mutation is closed, and only when rows
            // were updated.
            if (Convert.ToInt32(r["updated"]) > 0) s.NoteUserChange();
            Layer.InvalidateAll();
            StatusSink("导入完成：更新 " + r["updated"] + "，跳过 " + r["skipped"] + "，未匹配 " + r["notFound"]);
        }

        public void AfterMigrate()
        {
            if (Layer != null) Layer.InvalidateAll();
            // A short 100 ms delay gets the migrated data saved soon.
            ScheduleAutoSave(100);
        }

        // ---------------- saving ----------------

        /// <summary>Saves the attached document now; quiet leaves the result to the caller.</summary>
        public Dictionary<string, object> SaveDocument(bool quiet = false)
        {
            var s = Session;
            // The error result uses the same "ok"/"error" keys as Saver's results.
            if (s == null || view == null) return new Dictionary<string, object> { { "ok", false }, { "error", "没有打开的文档" } };
            view.EnsureAnnoReady();
            // Waits up to 60 s for a running background save before starting this one.
            WaitBackgroundSaveIdle(60000);
            // If Save throws, the finally block clears IsSaving and the exception propagates
            // without AfterSave.
            IsSaving = true;
            Dictionary<string, object> r;
            try { r = Saver.Save(coreOf(), view.Doc.Path, s, 0, Path.GetDirectoryName(view.Doc.Path), view.Doc.PageInfo); }
            finally { IsSaving = false; }
            AfterSave(r, quiet);
            Reflatten(r, view, s);
            return r;
        }

        /// <summary>Saves a snapshot of the session on a background thread; the session is marked saved if it didn't change meanwhile.</summary>
        public void SaveDocumentBackground()
        {
            var s = Session;
            if (s == null || view == null || IsSaving) return;
            view.EnsureAnnoReady();
            // The save works on a clone so the background thread doesn't read the live session; if
            // no clone is made the save runs synchronously instead.
            var snap = s.CloneForSave();
            if (snap == null) { SaveDocument(); return; }
            // A JSON round trip (with the length limit lifted) gives the snapshot its own copies
            // of the shapes rather than the session's objects.
            snap.Shapes = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<List<TalrolorShape>>(new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(s.Shapes));
            snap.ForceFullOnce = s.ForceFullOnce; snap.IdentityChanged = s.IdentityChanged;
            // Dirty pages numbered 0 or below are not marked; sticker pages are copied as they
            // are.
            foreach (var p in s.DirtyPageSet()) if (p > 0) snap.MarkPage(p);
            foreach (var p in s.StickerChangedPages()) snap.MarkStickerPage(p);
            // The fingerprint taken now is compared after the save; if the session changed
            // meanwhile it is not marked saved, so those edits stay pending.
            string before = s.ModelFingerprint();
            var core = coreOf();
            string path = view.Doc.Path;
            var doc = view.Doc;
            // The core, path, document and view are captured now, so the continuation handles the
            // document that was saved even if another view is attached by then.
            var v = view;
            IsSaving = true;
            StatusSink("正在保存…");
            bgSave = Task.Run(() => Saver.Save(core, path, snap, 0, Path.GetDirectoryName(path), doc.PageInfo));
            // The continuation is posted to the UI dispatcher, where IsSaving is cleared and the
            // session is touched.
            bgSave.ContinueWith(t => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                IsSaving = false;
                // A faulted or cancelled task becomes an error result carrying the base
                // exception's message, or "保存失败".
                var r = t.Status == TaskStatus.RanToCompletion ? ((Task<Dictionary<string, object>>)t).Result : new Dictionary<string, object> { { "ok", false }, { "error", t.Exception != null ? t.Exception.GetBaseException().Message : "保存失败" } };
                // OnSaveOk is told whether the save ran in "delta" mode.
                if (Convert.ToBoolean(r.ContainsKey("ok") ? r["ok"] : false) && s.ModelFingerprint() == before) s.OnSaveOk(Convert.ToString(r["mode"]) == "delta");
                AfterSave(r, false);
                // The compat re-export uses the snapshot that was written, not the live session.
                Reflatten(r, v, snap);
            })));
        }

        /// <summary>A compat-export document is flattened again after a successful save, so its embedded data follows the edits.</summary>
        public void Reflatten(Dictionary<string, object> r, PdfTabView v, AnnotationSession saved)
        {
            // Runs only after a successful save of a compat-export document.
            if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"]) || v == null || !v.Doc.IsCompatExport) return;
            // The export writes over the same path it reads from.
            CompatExport.Result cr = CompatExport.Export(v.Doc.Path, v.Doc.Path, saved, QpdfPath);
            if (!cr.Ok) { StatusSink("已保存，但兼容版重新压平失败：" + (cr.Error ?? "?")); return; }
            // Reload failures are swallowed; the saved file stays as written.
            try { v.ReloadDocument(); } catch { }
        }

        void AfterSave(Dictionary<string, object> r, bool quiet)
        {
            bool ok = r != null && r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
            // The gate is reset only on success, so ticks counted before a failed save still count
            // toward the next auto-save.
            if (ok) gate.Reset();
            if (Layer != null) { Layer.InvalidateAll(); }
            if (quiet) return;
            // A read-back mismatch says what differs; "unavailable" is only for a check that couldn't run.
            if (ok) StatusSink(Convert.ToString(r.ContainsKey("verifyMessage") ? r["verifyMessage"] : r.ContainsKey("verified") && Convert.ToBoolean(r["verified"]) ? SaveVerify.OkText : SaveVerify.UnavailableText) + "（" + r["mode"] + "，" + r["elapsedMs"] + "ms）");
            else StatusSink("保存失败：" + (r != null && r.ContainsKey("error") ? Convert.ToString(r["error"]) : "?"));
        }

        public bool WaitBackgroundSaveIdle(int ms)
        {
            var t = bgSave;
            // True when no background save exists or it has finished; otherwise Wait returns false
            // on timeout.
            if (t == null || t.IsCompleted) return true;
            return t.Wait(ms);
        }

        public void ScheduleAutoSave(int ms)
        {
            // Restarting replaces any pending schedule, so bursts of requests produce one save;
            // the interval is at least 1 ms.
            autoTimer.Stop();
            autoTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, ms));
            autoTimer.Start();
        }

        // ---------------- building blocks ----------------

        static CheckBox AllBox(string text) { return new CheckBox { Content = text, Margin = new Thickness(0, 2, 0, 0) }; }

        static TextBox Box(string text = "") { return new TextBox { Text = text, Height = 24, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 0, 1) }; }

        static ComboBox Combo(string[] items)
        {
            var c = new ComboBox { Height = 24, Margin = new Thickness(0, 1, 0, 1) };
            foreach (var i in items) c.Items.Add(i);
            // Each combo starts on its first item.
            c.SelectedIndex = 0;
            return c;
        }

        static FrameworkElement Row(string label, FrameworkElement input)
        {
            var g = new Grid();
            // A fixed 86-unit label column; the input takes the rest of the width.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            var t = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
            // A resource reference rather than a fixed brush, so the label follows theme resource
            // changes.
            t.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink600");
            g.Children.Add(t);
            Grid.SetColumn(input, 1);
            g.Children.Add(input);
            return g;
        }

        static Button Btn(string text, RoutedEventHandler click)
        {
            var b = TalrolorCard.SmallButton(text, true);
            b.Margin = new Thickness(0, 6, 6, 0);
            b.Click += click;
            return b;
        }

        static FrameworkElement ButtonsRow(params Button[] buttons)
        {
            var p = new WrapPanel();
            foreach (var b in buttons) p.Children.Add(b);
            return p;
        }

        static StackPanel Card(string title, params FrameworkElement[] items)
        {
            var p = new StackPanel { Margin = new Thickness(10) };
            var t = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
            // The title colour comes from a resource reference, like the row labels.
            t.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink800");
            p.Children.Add(t);
            foreach (var i in items) p.Children.Add(i);
            return p;
        }
    }
}
