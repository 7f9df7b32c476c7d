/*
 * Builds a sidebar list of the weld annotations on the current page of an attached PdfTabView,
 * with a search filter, a collapse toggle and red marking for repeated numbers. Attach subscribes
 * Refresh to the view's annotation-mutation, selection and page-change events, so each such event
 * rebuilds all rows from the session through PageWelds and MakeRow. Row clicks go through
 * OnRowClick. Outside batch mode a click forwards the id to SelectRequest. In batch mode
 * ToggleCheck edits the checked set owned by the attached AnnoPanel, which is then pushed to the
 * canvas. RowCount, RowTexts, DupRowIds and RowVisual read the built rows back for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    /// <summary>侧边栏的「标注列表」：列出当前页的焊口标注，可收起为窄条 ▷。点击行 = 选中它 / 批量模式下切换勾选。</summary>
    public sealed class AnnoListPanel : System.Windows.Controls.DockPanel
    {
        /// <summary>
        /// Null until Attach and again after Detach; Refresh, PageWelds and BuildDupKeySet return
        /// empty results while it or its Session is null.
        /// </summary>
        private PdfTabView view;
        private AnnoPanel annoPanel;        // 批量勾选集从它读写
        private readonly System.Windows.Controls.Button toggleBtn;   // 头部的收起 / 展开按钮
        private System.Windows.Controls.TextBlock searchMark;        // 搜索框为空时显示的提示
        /// <summary>
        /// Set by plain clicks and toggles. It is cleared when the checked set is cleared or
        /// replaced, and ToggleCheck ignores Shift while it is null.
        /// </summary>
        private string lastClickId;          // Shift 连选的锚点行
        private bool collapsed;              // 已收起成窄条

        /// <summary>主窗口填：非批量模式下点一行 = 在图纸上选中该焊口。</summary>
        public Action<string> SelectRequest;
        public Action<string> HighlightRequest;
        /// <summary>
        /// When set, Hint sends its message here instead of writing it into the panel's own status
        /// text block.
        /// </summary>
        public Action<string> StatusSink;
        /// <summary>
        /// Doubles as a marker: MakeRow puts it on duplicate rows as their tooltip, and DupRowIds
        /// recognises duplicates by comparing tooltips to it.
        /// </summary>
        public const string DupTip = "重复焊口：同页存在相同编号";

        public bool Collapsed { get { return collapsed; } }

        /// <summary>当前页实际列出的行数（诊断用，远比走 visual tree 稳）。</summary>
        public int RowCount
        {
            get
            {
                // Only rows with a string Tag are counted. The placeholder row for an empty page
                // or an unmatched search has no Tag, so such a page reports 0 even though the
                // ListBox holds one item.
                int n = 0;
                foreach (object it in listBox.Items)
                {
                    System.Windows.Controls.ListBoxItem li = it as System.Windows.Controls.ListBoxItem;
                    if (li != null && li.Tag is string) n++;
                }
                return n;
            }
        }

        /// <summary>当前页的焊口数（不含外接部件）。</summary>
        public int CurrentPageWeldCount { get { return PageWelds().Count; } }


        /// <summary>列表卷到最下方。</summary>
        public void ScrollToEnd()
        {
            // The last item may be the placeholder row; any exception from ScrollIntoView is
            // swallowed.
            try { if (listBox.Items.Count > 0) listBox.ScrollIntoView(listBox.Items[listBox.Items.Count - 1]); } catch { }
        }

        /// <summary>当前列出的各行文字（诊断/探测用）。</summary>
        public List<string> RowTexts()
        {
            // Each row's visible text pieces are joined by "|", for example "W12| · L-100|页:3 框:圆形
            // …". A row that has not been laid out yet has no visual children, so its entry may be
            // an empty string.
            List<string> o = new List<string>();
            foreach (object it in listBox.Items)
            {
                System.Windows.Controls.ListBoxItem li = it as System.Windows.Controls.ListBoxItem;
                if (li == null || !(li.Tag is string)) continue;
                List<string> parts = new List<string>();
                WalkText(li, parts);
                o.Add(string.Join("|", parts));
            }
            return o;
        }
        /// <summary>
        /// Depth-first walk that stops descending at the first TextBlock with non-empty text. A
        /// TextBlock with empty text is walked into like any other element.
        /// </summary>
        private static void WalkText(DependencyObject root, List<string> parts)
        {
            if (root == null) return;
            System.Windows.Controls.TextBlock tb = root as System.Windows.Controls.TextBlock;
            if (tb != null && !string.IsNullOrEmpty(tb.Text)) { parts.Add(tb.Text); return; }
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++) WalkText(System.Windows.Media.VisualTreeHelper.GetChild(root, i), parts);
        }

        /// <summary>折叠态变了时通知外部（重算布局）。</summary>
        public event Action CollapsedChanged;

        private void Hint(string text)
        {
            if (StatusSink != null) StatusSink(text); else status.Text = text;
        }

        private readonly System.Windows.Controls.TextBlock countText = new System.Windows.Controls.TextBlock { Text = "0 个", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        private readonly System.Windows.Controls.ListBox listBox = new System.Windows.Controls.ListBox { FontSize = 12, BorderThickness = new System.Windows.Thickness(0) };
        private readonly System.Windows.Controls.TextBlock status = new System.Windows.Controls.TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        private readonly System.Windows.Controls.TextBox searchBox = new System.Windows.Controls.TextBox { FontSize = 12, Padding = new System.Windows.Thickness(6, 3, 6, 3), Margin = new System.Windows.Thickness(6, 0, 6, 4) };

        /// <summary>
        /// The toggle button must exist before Build, because Build places it in the header.
        /// </summary>
        public AnnoListPanel()
        {
            toggleBtn = new System.Windows.Controls.Button { Content = "◁", Width = 24, Height = 22, Padding = new System.Windows.Thickness(0), ToolTip = "收起 / 展开标注列表" };
            toggleBtn.Click += delegate { ToggleCollapsed(); };
            Build();
        }

        private void Build()
        {
            // Header, then search box, both docked to the top; the list is added last with no
            // dock, so the outer DockPanel lets it fill the remaining space.
            System.Windows.Controls.DockPanel head = new System.Windows.Controls.DockPanel
            {
                LastChildFill = true,
                Margin = new System.Windows.Thickness(6, 4, 4, 4)
            };
            // Docking order matters: the button claims the right edge first, and the title takes
            // the left. Because LastChildFill is true, the count holder added last fills whatever
            // space is left, and its Dock.Right is then ignored.
            head.Children.Add(toggleBtn);
            System.Windows.Controls.DockPanel.SetDock(toggleBtn, System.Windows.Controls.Dock.Right);
            System.Windows.Controls.TextBlock title = new System.Windows.Controls.TextBlock
            {
                Text = "标注列表",
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 8, 0)
            };
            // A resource reference is resolved dynamically, so the colour follows later changes to
            // the named resource.
            title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Talrolor.Ink800");
            System.Windows.Controls.DockPanel.SetDock(title, System.Windows.Controls.Dock.Left);
            head.Children.Add(title);
            countText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Talrolor.Ink500");
            System.Windows.Controls.DockPanel headtail = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 2, 0, 0) };
            headtail.Children.Add(countText);
            System.Windows.Controls.DockPanel.SetDock(headtail, System.Windows.Controls.Dock.Right);
            head.Children.Add(headtail);
            System.Windows.Controls.DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
            this.Children.Add(head);

            System.Windows.Controls.Grid searchGrid = new System.Windows.Controls.Grid();
            searchBox.ToolTip = "搜索编号 / 管线号 / 规格";
            // Every keystroke rebuilds the whole list and shows or hides the placeholder hint.
            searchBox.TextChanged += delegate { Refresh(); UpdateSearchMark(); };
            searchGrid.Children.Add(searchBox);
            // The hint overlays the text box in the same Grid cell, and IsHitTestVisible false
            // lets clicks reach the box. Its left margin of 12 matches the box's margin 6 plus
            // padding 6, so the hint starts where typed text would.
            searchMark = new System.Windows.Controls.TextBlock
            {
                Text = "搜索编号 / 管线号 / 规格",
                FontSize = 12,
                Margin = new System.Windows.Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            searchMark.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Talrolor.Ink400");
            searchGrid.Children.Add(searchMark);
            System.Windows.Controls.DockPanel.SetDock(searchGrid, System.Windows.Controls.Dock.Top);
            this.Children.Add(searchGrid);

            listBox.SelectionMode = System.Windows.Controls.SelectionMode.Single;
            // The ListBox never keeps a selection. Highlighting comes only from MakeRow's card
            // styling, and clicks are handled by each row's PreviewMouseLeftButtonUp handler.
            listBox.SelectionChanged += delegate { if (listBox.SelectedItem != null) listBox.SelectedItem = null; };
            this.Children.Add(listBox);
        }

        /// <summary>切换图纸页 ↦ 重建列表</summary>
        private void OnPageChanged(PdfTabView v) { Refresh(); }
        /// <summary>批量模式（由 AnnoPanel 维护）；勾选集合从 AnnoPanel 借用（共用一套批量状态）</summary>
        public bool BatchMode { get { return annoPanel != null && annoPanel.BatchMode; } }
        /// <summary>
        /// Returns AnnoPanel's live set, so changes made here are seen there. Without a panel each
        /// read gives a fresh empty set, and edits to it are not kept.
        /// </summary>
        private HashSet<string> BatchChecked { get { return annoPanel != null ? annoPanel.BatchChecked : new HashSet<string>(); } }

        /// <summary>当前页的焊口（不含外接部件）</summary>
        private List<AppAnno> PageWelds()
        {
            // Keeps non-null, non-external annotations on the current page whose Id does not start
            // with "cpxob_"; null Ids are kept.
            if (view == null || view.Session == null) return new List<AppAnno>();
            int page = view.Doc.View.CurrentPage;
            // Numeric Num values sort ascending. Non-numeric ones get double.MaxValue and go last,
            // so "12", "3", "A1" list as 3, 12, A1. OrderBy is stable, so non-numeric entries keep
            // their session order.
            return view.Session.Annos
                .Where(a => a != null && !a.External && a.Page == page && (a.Id == null || !a.Id.StartsWith("cpxob_", StringComparison.Ordinal)))
                .OrderBy(a => NumOf(a)).ToList();                // 本页焊口按编号**从小到大**
        }
        private static double NumOf(AppAnno a) { double n; return double.TryParse(a.Num, out n) ? n : double.MaxValue; }
        private static int TotalWelds(AnnotationSession s) // 外接部件不算焊口
        {
            if (s == null) return 0;
            // Same filter as PageWelds but without the page test, so the header count spans every
            // page.
            return s.Annos.Count(a => a != null && !a.External && (a.Id == null || !a.Id.StartsWith("cpxob_", StringComparison.Ordinal)));
        }
        /// <summary>同页「编号」相同 ↦ 重复焊口</summary>
        private static string DupKey(AppAnno a) { return (a.Page + "|" + a.Prefix + a.Num + a.Suffix); }
        /// <summary>
        /// Counts annotations on the page per DupKey (page plus displayed number; page 2 with "W"
        /// and "5" gives "2|W5") and returns keys seen more than once. Only "cpxob_" Ids are
        /// skipped here, so external annotations also take part in the count.
        /// </summary>
        private HashSet<string> BuildDupKeySet(int page)
        {
            HashSet<string> dup = new HashSet<string>(StringComparer.Ordinal);
            if (view == null || view.Session == null) return dup;
            Dictionary<string, int> cnt = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (AppAnno a in view.Session.Annos)
            {
                if (a == null || a.Page != page) continue;
                if (a.Id != null && a.Id.StartsWith("cpxob_", StringComparison.Ordinal)) continue;
                // TryGetValue leaves v at 0 for a new key, so the first sighting stores 1.
                string k = DupKey(a); int v; cnt.TryGetValue(k, out v); cnt[k] = v + 1;
            }
            foreach (var kv in cnt) if (kv.Value > 1) dup.Add(kv.Key);
            return dup;
        }

        public List<string> DupRowIds()   // 列表里被标为「重复」的行
        {
            List<string> o = new List<string>();
            foreach (object it in listBox.Items)
            {
                ListBoxItem li = it as ListBoxItem;
                if (li != null && li.Tag is string && string.Equals(Convert.ToString(li.ToolTip), DupTip, StringComparison.Ordinal)) o.Add((string)li.Tag);
            }
            return o;
        }

        /// <summary>某一行的边框颜色、厚度、编号颜色和提示（诊断用）</summary>
        private static string Hex(Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }
        /// <summary>
        /// Depends on MakeRow's structure: Border, then a StackPanel, whose first child is a
        /// StackPanel holding the number TextBlock. A plain row gives
        /// "border=#E2E8F0;thickness=0,0,0,1;num=#334155;tip=" when its colour is empty. An unknown
        /// id gives "missing".
        /// </summary>
        public string RowVisual(string id)
        {
            foreach (object it in listBox.Items)
            {
                System.Windows.Controls.ListBoxItem li = it as System.Windows.Controls.ListBoxItem;
                if (li == null || !(li.Tag is string) || !string.Equals((string)li.Tag, id, StringComparison.Ordinal)) continue;
                string bc = "-", nc = "-", th = "-"; System.Windows.Controls.Border b = li.Content as System.Windows.Controls.Border;
                if (b != null)
                {
                    SolidColorBrush s = b.BorderBrush as SolidColorBrush; bc = s != null ? Hex(s.Color) : "-";
                    th = b.BorderThickness.Left.ToString("0.#") + "," + b.BorderThickness.Top.ToString("0.#") + "," + b.BorderThickness.Right.ToString("0.#") + "," + b.BorderThickness.Bottom.ToString("0.#");
                    System.Windows.Controls.StackPanel sp = b.Child as System.Windows.Controls.StackPanel;
                    System.Windows.Controls.StackPanel row1 = (sp != null && sp.Children.Count > 0) ? sp.Children[0] as System.Windows.Controls.StackPanel : null;
                    System.Windows.Controls.TextBlock num = (row1 != null && row1.Children.Count > 0) ? row1.Children[0] as System.Windows.Controls.TextBlock : null;
                    SolidColorBrush ns = num != null ? num.Foreground as System.Windows.Media.SolidColorBrush : null; if (ns != null) nc = Hex(ns.Color);
                }
                return "border=" + bc + ";thickness=" + th + ";num=" + nc + ";tip=" + Convert.ToString(li.ToolTip ?? "");
            }
            return "missing";
        }

        public void Refresh()
        {
            // Before checking any filter, the count shown in the header is reset to zero while no
            // session is attached.
            if (view == null || view.Session == null) { listBox.Items.Clear(); countText.Text = "0 个"; return; }
            countText.Text = TotalWelds(view.Session) + " 个";           // 计数包含所有页的焊口，不只是当前页
            int page = view.Doc.View.CurrentPage;
            // Case-insensitive substring search. Query "l-1" matches line number "L-100", because
            // the haystack joins the displayed number, line number and spec with spaces.
            string q = (searchBox.Text ?? "").Trim().ToLower();

            List<ListBoxItem> eff = new List<ListBoxItem>();
            // A row that throws is counted in skipped and only the first error text is kept. An
            // error outside the row loop replaces it with an "ALL" entry, and whatever rows were
            // built are still shown.
            int welds = 0; int skipped = 0; string skipEx = "";
            try
            {
                HashSet<string> dupSet = BuildDupKeySet(page); // 仅「当前页」：本页上编号相同 = 误标
                // Annotations with a null Id bypass this check and are always listed.
                HashSet<string> seen = new HashSet<string>();   // 同一个 Id 只列一行
                List<AppAnno> pageAnnos = PageWelds();
                welds = pageAnnos.Count;
                foreach (AppAnno a in pageAnnos)
                {
                    try
                    {
                        if (a.Id != null && !seen.Add(a.Id)) continue;
                        if (q.Length > 0)
                        {
                            string hay = (a.Prefix + a.Num + a.Suffix + " " + (a.LineNumber ?? "") + " " + (a.Spec ?? "")).ToLower();
                            if (!hay.Contains(q)) continue;
                        }
                        eff.Add(MakeRow(a, page, dupSet.Contains(DupKey(a))));
                    }
                    catch (Exception ex) { skipped++; if (skipEx.Length == 0) skipEx = ex.GetType().Name + ":" + ex.Message; }
                }
            }
            catch (Exception ex) { skipEx = "ALL " + ex.GetType().Name + ":" + ex.Message; }

            try
            {
                // Items are swapped only after every row is built, so a failed build never leaves
                // a half-cleared list.
                listBox.Items.Clear();
                foreach (ListBoxItem item in eff) listBox.Items.Add(item);
                // The placeholder is disabled and has no Tag, so the diagnostics and click
                // handling ignore it.
                if (listBox.Items.Count == 0)
                    listBox.Items.Add(new System.Windows.Controls.ListBoxItem { IsEnabled = false, Content = new System.Windows.Controls.TextBlock { Text = q.Length > 0 ? "没有匹配「" + searchBox.Text.Trim() + "」的标注" : "本页还没有标注：直接在图纸上点一下即可加焊口", Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)), FontSize = 12, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(4) } });
                else
                    try { listBox.ScrollIntoView(listBox.Items[0]); } catch { }
            }
            catch { }
            // One log entry per rebuild, recording page, weld count, rows shown, rows skipped, the
            // query and the first error.
            try { SaveLog.Write(new Dictionary<string, object> { { "ev", "annolist-refresh" }, { "page", page }, { "welds", welds }, { "rows", eff.Count }, { "skipped", skipped }, { "q", q }, { "ex", skipEx } }); } catch { }
        }

        private void UpdateSearchMark()
        {
            // The hint is shown only when the text is exactly empty. A lone space hides it, even
            // though the trimmed query is then empty and every row is listed.
            if (searchMark != null) searchMark.Visibility = string.IsNullOrEmpty(searchBox.Text) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }


        private System.Windows.Controls.ListBoxItem MakeRow(AppAnno a, int page, bool dup)
        {
            // Checked styling needs batch mode; canvas-selection styling applies only outside it.
            // So a row never shows both states from different sources.
            bool bm = BatchMode, chk = bm && BatchChecked.Contains(a.Id);
            bool mine = !bm && view.Annos.Selection.Contains(a.Id);   // 非批量模式下这一行就是画布上选中的（高亮）

            // Any other BorderStyle, including null, shows as "无".
            string shape = a.BorderStyle == "circle" ? "圆形" : a.BorderStyle == "rect" ? "矩形" : a.BorderStyle == "tri" ? "三角形" : a.BorderStyle == "hex" ? "六边形" : "无";
            System.Windows.Controls.StackPanel text = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(2, 2, 2, 2) };
            System.Windows.Controls.StackPanel row1 = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            System.Windows.Controls.TextBlock num = new System.Windows.Controls.TextBlock
            {
                Text = a.Prefix + a.Num + a.Suffix,
                FontWeight = FontWeights.Bold,
                Foreground = Brushed(a.Color)
            };
            row1.Children.Add(num);
            string meta;
            if (!string.IsNullOrEmpty(a.LineNumber))
            {
                // The line number is cut with an ellipsis past 420 pixels; its tooltip carries the
                // full text.
                System.Windows.Controls.TextBlock t = new System.Windows.Controls.TextBlock { Text = " · " + a.LineNumber, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420 };
                t.ToolTip = "管线号：" + a.LineNumber;
                row1.Children.Add(t);
            }
            text.Children.Add(row1);
            // Safe turns empty or "seal:"-prefixed values into a dash, so a null Spec reads "规:—".
            meta = "页:" + page + " 框:" + shape
                + " 规:" + Safe(a.Spec)
                + " 材:" + Safe(a.Material)
                + " 壁:" + Safe(a.Thickness)
                + " 线:" + Safe(a.LineNumber);

            text.Children.Add(new System.Windows.Controls.TextBlock { Text = meta, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)) });
            if (!string.IsNullOrEmpty(a.Remark))
                text.Children.Add(new System.Windows.Controls.TextBlock { Text = Safe(a.Remark), FontSize = 11, TextWrapping = TextWrapping.Wrap });

            System.Windows.Controls.Border card = new System.Windows.Controls.Border
            {
                Child = text,
                Padding = new System.Windows.Thickness(2),
                Margin = new System.Windows.Thickness(1, 0, 1, 1),
                CornerRadius = new CornerRadius(4)
            };
            // Selected or checked rows get a full blue outline on a light background. Other rows
            // get only a bottom separator line.
            if (mine || chk)
            {
                card.Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));
                card.BorderBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235));
                card.BorderThickness = new System.Windows.Thickness(1);
            }
            else
            {
                card.BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240));
                card.BorderThickness = new System.Windows.Thickness(0, 0, 0, 1);
            }

            // Tag holds the Id. A row with a null Id has no string Tag, so the diagnostics skip it
            // and its clicks do nothing.
            System.Windows.Controls.ListBoxItem li = new System.Windows.Controls.ListBoxItem { Content = card, Tag = a.Id, Padding = new System.Windows.Thickness(0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
            string clickId = a.Id ?? "";
            // Marking the mouse-up as handled keeps the ListBox from acting on it. The id is
            // captured per row, so each handler reports its own annotation.
            li.PreviewMouseLeftButtonUp += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { if (clickId.Length == 0) return; e.Handled = true; try { SaveLog.Write(new Dictionary<string, object> { { "ev", "annolist-rowclick" }, { "id", clickId } }); } catch { } OnRowClick(clickId); };
            if (dup)
            {   // 同页里已经有一个同编号焊口 = 误标：行标红（编号、边线换红）
                // Applied after the selection styling, so a duplicate row's red border and
                // thickness win even when selected; a selected row keeps its light blue
                // background.
                card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Talrolor.Danger");
                card.BorderThickness = new System.Windows.Thickness(3, 1, 1, 1);
                num.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Talrolor.Danger");
                li.ToolTip = DupTip;
            }
            return li;
        }

        private static Brush Brushed(string color)
        {
            // Empty colour falls back to #334155; any value that fails to convert ends up as
            // black.
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(string.IsNullOrEmpty(color) ? "#334155" : color)); }
            catch { return Brushes.Black; }
        }

        /// <summary>
        /// Used for all metadata fields and the remark, so empty and "seal:" values never show
        /// their raw text.
        /// </summary>
        internal static string Safe(string v) { return string.IsNullOrEmpty(v) ? "—" : (v.StartsWith("seal:", StringComparison.Ordinal) ? "—" : v); }

        private void OnRowClick(string id)
        {
            if (id == null) return;
            // 批量面板可见却不在批量模式 ↦ 自动切回批量模式
            if (!BatchMode && annoPanel != null && annoPanel.IsBatchPanelVisible()) { try { annoPanel.BatchMode = true; try { SaveLog.Write(new Dictionary<string, object> { { "ev", "batch-selfheal" }, { "from", "annolist-rowclick" } }); } catch { } } catch { } }
            if (BatchMode)
            {
                // Shift is read at click time, so holding it extends a range from lastClickId
                // instead of toggling a single row.
                ToggleCheck(id, (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0);
                // ToggleCheck only updates the list and the count; pushing the checks to the
                // canvas happens here.
                if (annoPanel != null) annoPanel.SyncBatchSelectionToCanvas();
            }
            else
            {
                if (SelectRequest != null) SelectRequest(id);   // 点列表 = 选中图纸上「这一个」焊口
                // Recording the id here means a later Shift click in batch mode extends from the
                // row last selected on the canvas.
                lastClickId = id;
            }
        }

        /// <summary>挂到一个图纸视图和标注面板上（先解除旧的绑定）</summary>
        public void Attach(PdfTabView v, AnnoPanel ap)
        {
            // Detaching first prevents double subscriptions when the same view is attached again.
            Detach();
            view = v; annoPanel = ap;
            if (view != null) { view.Annos.Mutated += Refresh; view.Annos.SelectionChanged += Refresh; view.PageChanged += OnPageChanged; }
            Refresh();
        }
        /// <summary>解除绑定并清空列表</summary>
        public void Detach()
        {
            // Removal uses the same method groups that Attach added, so the handlers match and
            // really come off.
            if (view != null) { view.Annos.Mutated -= Refresh; view.Annos.SelectionChanged -= Refresh; view.PageChanged -= OnPageChanged; }
            view = null; annoPanel = null; listBox.Items.Clear(); countText.Text = "0 个";
        }

        /// <summary>
        /// A Shift range only adds ids, never removes them. It uses the current page's sorted
        /// order, so with order [a,b,c,d], anchor b and a click on d, it adds b, c, d. Nothing is
        /// added if either id is missing from that order. A plain click toggles one id, but it
        /// first empties the set if any checked annotation lies on a different page than the
        /// clicked one.
        /// </summary>
        private void ToggleCheck(string id, bool shift)
        {
            HashSet<string> ck = BatchChecked;
            AppAnno me = view.Session.FindAnno(id);
            // An unknown id leaves the set and the anchor untouched.
            if (me == null) return;
            if (shift && lastClickId != null && lastClickId != id)
            {   // ① Shift 区间连选：按当前页列表的次序取锚点行到本行之间的全部焊口
                List<string> order = PageWelds().Select(x => x.Id).ToList();
                int i1 = order.IndexOf(lastClickId), i2 = order.IndexOf(id);
                if (i1 >= 0 && i2 >= 0) { int a = Math.Min(i1, i2), b = Math.Max(i1, i2); for (int i = a; i <= b; i++) ck.Add(order[i]); }
            }
            else
            {
                if (!ck.Contains(id) && ck.Count > 0)
                {   // ② 勾选别页的焊口 ↦ 先清空之前跨页的勾选
                    bool crossPage = false;
                    foreach (string c in ck)
                    {
                        AppAnno o = view.Session.FindAnno(c);
                        if (o != null && o.Page != me.Page) { crossPage = true; break; }
                    }
                    if (crossPage)
                    {
                        ck.Clear(); lastClickId = null;
                    }
                    // 还是同页 ↦ 继续累加。
                }
                if (ck.Contains(id)) ck.Remove(id); else ck.Add(id);
            }
            // The anchor moves even after a range, so the next Shift click extends from this row.
            lastClickId = id;
            try { SaveLog.Write(new Dictionary<string, object> { { "ev", "annolist-check" }, { "id", id ?? "" }, { "size", ck.Count }, { "checked", ck.Contains(id) } }); } catch { }
            if (annoPanel != null) annoPanel.RefreshBatchCount();
            // Refresh re-renders the cards so the new checks show.
            Refresh();
        }

        /// <summary>全选当前页：会先清空之前的选择</summary>
        public void SelectAllCurrentPage()
        {
            if (annoPanel == null || view == null) return;
            // Forces batch mode and replaces, rather than extends, the checked set with every weld
            // of the current page.
            annoPanel.BatchMode = true;
            annoPanel.BatchChecked.Clear();
            lastClickId = null;
            foreach (AppAnno a in PageWelds()) annoPanel.BatchChecked.Add(a.Id);
            Refresh();
            annoPanel.SyncBatchSelectionToCanvas();
            Hint(annoPanel.BatchChecked.Count > 0 ? "已全选当前页 " + annoPanel.BatchChecked.Count + " 个标注（已清空之前的选择）" : "当前页没有可选的焊口（已清空之前的选择）");
        }

        /// <summary>清空复选（同时同步到画布）</summary>
        public void ClearCheck()
        {
            if (annoPanel == null) return;
            // The list is refreshed before the canvas sync, matching the order used in
            // SelectAllCurrentPage.
            annoPanel.BatchChecked.Clear(); lastClickId = null; Refresh(); annoPanel.SyncBatchSelectionToCanvas();
        }

        /* ══════════════════════════════════════════════════════════════════
         *  列表折叠（头部的 ◁ 收起 / ▷ 展开）
         * ══════════════════════════════════════════════════════════════════ */
        public void ToggleCollapsed() { SetCollapsed(!collapsed); }

        /// <summary>
        /// Only swaps the glyph and tooltip and raises CollapsedChanged; nothing here hides the
        /// list, so resizing is left to the event's handlers. The event is raised even if the value
        /// did not change.
        /// </summary>
        public void SetCollapsed(bool c)
        {
            collapsed = c;
            toggleBtn.Content = collapsed ? "▷" : "◁";
            toggleBtn.ToolTip = collapsed ? "展开标注列表" : "收起标注列表";
            if (CollapsedChanged != null) CollapsedChanged();
        }

        /// <summary>
        /// Takes the starting state from UiPrefs.AnnoListCollapsed and goes through SetCollapsed,
        /// so handlers are notified once.
        /// </summary>
        public void InitCollapsed() { SetCollapsed(UiPrefs.AnnoListCollapsed); }
    }
}
