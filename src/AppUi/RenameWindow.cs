/*
 * Batch-renames the entries of one folder, either from rules typed into the window or from a
 * spreadsheet template that the user fills in and imports. Picking a folder or importing a
 * template replaces the in-memory entry list. RebuildList then redraws one editable row per entry,
 * and each edit writes back into the entry and refreshes its preview, the counters and the
 * four-step flow bar. The rename button hands the entries and the chosen folder to
 * RenameCore.Plan, runs RenameCore.Execute on a worker thread, reports the result on the UI thread
 * and reloads the folder.
 */
using TelsaTro.AppCore;

using Microsoft.Win32;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

// 文件批量重命名窗口：规则批改、Excel 命名模板导入，核对后交由 RenameCore 执行。
// 含「提取文件名 → 改 Excel → 导入」命名模板流程。
namespace TelsaTro.AppUi
{
    /// <summary>
    /// Keeps entries and previews index-aligned: row i of entryList, previews[i] and entries[i]
    /// describe the same item, and only RebuildList establishes that pairing.
    /// </summary>
    public sealed class RenameWindow : TalrolorToolWindow
    {
        // 文件清单卡片（构建后缓存，用于动态改说明文字）
        private Border listCardRef;
        private readonly TextBlock dirTb = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };

        // 规则控件
        private readonly TextBox prefixBox = new TextBox { Width = 84, FontSize = 11.5, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly TextBox suffixBox = new TextBox { Width = 84, FontSize = 11.5, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly TextBox findBox = new TextBox { Width = 84, FontSize = 11.5, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly TextBox replaceBox = new TextBox { Width = 84, FontSize = 11.5, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        private readonly CheckBox seqChk = new CheckBox { Content = "追加序号", VerticalAlignment = VerticalAlignment.Center, FontSize = 11.5 };
        /// <summary>
        /// Default start number is 1; ApplyRules rejects anything that is not a non-negative
        /// integer.
        /// </summary>
        private readonly TextBox seqStart = new TextBox { Width = 54, Text = "1", FontSize = 11.5, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Zero-padding width; ApplyRules clamps it to 1..6 and falls back to 1 when the text is
        /// not a number.
        /// </summary>
        private readonly TextBox seqWidth = new TextBox { Width = 54, Text = "2", FontSize = 11.5, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };

        // 文件清单
        private readonly ListBox entryList = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        /// <summary>
        /// Single-line message area; long messages are cut with an ellipsis at 520 px.
        /// </summary>
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11.5, MinHeight = 18, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 520 };
        private readonly TextBlock chipAll = new TextBlock();
        private readonly TextBlock chipWill = new TextBlock();
        private readonly TextBlock chipKeep = new TextBlock();
        private readonly TextBlock sumTb = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };

        /// <summary>
        /// Replaced as a whole by LoadDir and ImportTemplate, so any earlier edits are dropped;
        /// RebuildList must run after every replacement to keep rows in step.
        /// </summary>
        private List<RenameEntry> entries = new List<RenameEntry>();
        /// <summary>
        /// Empty until a folder is picked or an imported template supplies a location; it is the
        /// base folder given to RenameCore.Plan and reloaded after a run.
        /// </summary>
        private string rnDir = "";

        /// <summary>
        /// previews[i] is the status cell of row i; cleared and refilled by RebuildList.
        /// </summary>
        private readonly List<TextBlock> previews = new List<TextBlock>();
        /// <summary>
        /// Label TextBlocks of the four flow steps, filled by BuildUi and restyled by SetFlow.
        /// </summary>
        private readonly TextBlock[] flowSteps = new TextBlock[4];

        public RenameWindow()
            : base("🔤", "文件批量重命名", "把文件夹里的文件按规则或 Excel 模板统一改名", 1080, 660)
        {
            // The three Insert calls leave the footer starting with sumTb, then status, then the
            // locked checkbox, ahead of whatever else the footer already holds.
            status.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink500");
            Footer.Children.Insert(0, status);
            FooterButton("关闭", false, (s, e) => Close());
            var runBtn = FooterButton("执行重命名", true, (s, e) => RunRename());

            // 重名必定加 -1 序号（业务硬规则：始终开启且不可改）
            var keepCb = new CheckBox
            {
                Content = "重名自动加 -1 -2 -3（始终开启）",
                IsChecked = true,
                IsEnabled = false,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            keepCb.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink500");
            Footer.Children.Insert(1, keepCb);
            Footer.Children.Insert(0, sumTb);

            // Runs after the footer is set up, because BuildUi ends with UpdateFlow and the
            // counter texts.
            BuildUi();
        }

        /// <summary>
        /// Thin wrapper so the button calls below stay short.
        /// </summary>
        private static Button Sm(string text, bool primary)
        {
            return TalrolorCard.SmallButton(text, primary);
        }

        /// <summary>
        /// Lays out a three-row grid: the flow bar and the rule card take their natural height, and
        /// the file list card takes the rest of the space.
        /// </summary>
        private void BuildUi()
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // 流程条：四步一目了然
            var flow = new Border { Padding = new Thickness(8, 6, 10, 6), BorderThickness = new Thickness(0, 0, 0, 1) };
            flow.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
            flow.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink100");
            var fsp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // This local array holds only the step captions and hides the field of the same name;
            // this.flowSteps below keeps the matching label TextBlocks.
            string[] flowSteps = { "提取文件名", "选文件夹", "规则批改", "核对执行" };
            for (int fi = 0; fi < flowSteps.Length; fi++)
            {
                if (fi > 0)
                {
                    var arrow = new TextBlock { Text = "›", FontSize = 11, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                    arrow.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink300");
                    fsp.Children.Add(arrow);
                }
                var fpx = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var fc = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 4, 0) };
                fc.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface");
                fc.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink300");
                fc.Child = new TextBlock { Text = (fi + 1).ToString(), FontSize = 10, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                fpx.Children.Add(fc);
                var ft = new TextBlock { Text = flowSteps[fi], FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
                ft.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
                fpx.Children.Add(ft);
                fsp.Children.Add(fpx);
                // Stores the caption label rather than the numbered circle, so SetFlow recolours
                // only the text.
                this.flowSteps[fi] = ft;
            }
            flow.Child = fsp;
            Grid.SetRow(flow, 0);
            grid.Children.Add(flow);

            // 规则批改卡
            var rp = new StackPanel();
            var ruleRow1 = new StackPanel();

            // 编号规则行
            var numRow = new StackPanel();
            var tbNum = new TextBlock { Text = "编号规则", FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
            tbNum.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink700");
            numRow.Children.Add(tbNum);
            var wrapNum = new WrapPanel();
            wrapNum.Children.Add(Fl("前缀"));
            wrapNum.Children.Add(prefixBox);
            wrapNum.Children.Add(Fl("后缀"));
            wrapNum.Children.Add(suffixBox);
            var numOps = new WrapPanel { Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            numOps.Children.Add(seqChk);
            wrapNum.Children.Add(numOps);
            wrapNum.Children.Add(Fl("起始"));
            wrapNum.Children.Add(seqStart);
            wrapNum.Children.Add(Fl("位数"));
            wrapNum.Children.Add(seqWidth);
            numRow.Children.Add(wrapNum);
            ruleRow1.Children.Add(numRow);

            // 查找替换行
            var findRow = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var tbFind = new TextBlock { Text = "查找替换", FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
            tbFind.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink700");
            findRow.Children.Add(tbFind);
            var wrapFind = new WrapPanel();
            wrapFind.Children.Add(Fl("查找"));
            wrapFind.Children.Add(findBox);
            wrapFind.Children.Add(Fl("替换为"));
            wrapFind.Children.Add(replaceBox);
            findRow.Children.Add(wrapFind);
            var tbHint = new TextBlock { Text = "对「旧名称去掉扩展名」后的部分做替换，区分大小写。", FontSize = 10, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
            tbHint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
            findRow.Children.Add(tbHint);
            ruleRow1.Children.Add(findRow);
            // 命名模板区独立成块
            var extractBox = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var tbTpl = new TextBlock { Text = "命名模板（Excel 批量填写，适合复杂命名）", FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
            tbTpl.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink700");
            extractBox.Children.Add(tbTpl);
            var tplRow = new WrapPanel();
            Button btnExtract = Sm("选择文件夹并生成命名模板（Excel）", true);
            btnExtract.ToolTip = "选择文件夹，生成 rename-template.xlsx（旧版名称/文件类型/所在位置/新版名称/完整名称），填好后导入即完成命名";
            btnExtract.Click += (s, e) => ExtractTemplate();
            Button btnImport = Sm("导入命名模板（Excel）", false);
            btnImport.ToolTip = "导入填好「新版名称」的命名模板，核对后执行命名";
            btnImport.Click += (s, e) => ImportTemplate();
            tplRow.Children.Add(btnExtract);
            tplRow.Children.Add(btnImport);
            extractBox.Children.Add(tplRow);
            var tplHint = new TextBlock { Text = "模板五列：旧版名称 / 文件类型 / 所在位置 / 新版名称 / 完整名称", FontSize = 10, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
            tplHint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
            extractBox.Children.Add(tplHint);
            ruleRow1.Children.Add(extractBox);
            rp.Children.Add(ruleRow1);

            // 规则操作栏（独立容器，避免与命名模板区混淆）
            Button applyBtn = Sm("应用到全部", true);
            applyBtn.Click += (s, e) => ApplyRules();
            Button clearBtn = Sm("清空新名称", false);
            clearBtn.Click += (s, e) => ClearNewNames();
            var ruleOps = new StackPanel { Orientation = Orientation.Horizontal };
            ruleOps.Children.Add(applyBtn);
            ruleOps.Children.Add(clearBtn);
            // 规则操作栏放到规则批改卡右侧头部，和「文件清单」头部高度一致，对齐更齐整
            var ruleCard = TalrolorCard.Make("命名规则", "改完点「应用到全部」，也可逐行手工微调", ruleOps, rp);
            Grid.SetRow(ruleCard, 1);
            grid.Children.Add(ruleCard);

            // 文件清单
            var listBody = new Grid();
            listBody.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            listBody.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var hdrWrap = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            // The 36/42/22 star widths match the columns built per row in RebuildList, so the
            // headers stay above their cells.
            hdrWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36, GridUnitType.Star) });
            hdrWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42, GridUnitType.Star) });
            hdrWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22, GridUnitType.Star) });
            string[] cols = { "旧文件", "新文件名", "状态" };
            for (int hc = 0; hc < 3; hc++)
            {
                var hTb = new TextBlock { Text = cols[hc], FontSize = 10.5, FontWeight = FontWeights.Bold, Padding = new Thickness(0, 0, 0, 4), TextAlignment = TextAlignment.Left };
                hTb.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
                Grid.SetColumn(hTb, hc);
                hdrWrap.Children.Add(hTb);
            }
            listBody.Children.Add(hdrWrap);
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 180 };
            scroll.Content = entryList;
            Grid.SetRow(scroll, 1);
            listBody.Children.Add(scroll);
            // The "未选择文件夹" hint is later overwritten through SetListHint, and no right-hand
            // content is passed here because ReplaceCardRight fills that slot next.
            var listCard = TalrolorCard.Make("文件清单", "未选择文件夹", null, listBody, fill:true);
            Grid.SetRow(listCard, 2);
            grid.Children.Add(listCard);
            // 把汇总芯片和选文件夹按钮放到清单卡片 Header 的右侧，让「文件清单」标题行与「命名规则」标题行视觉对齐
            var rightPanel = new StackPanel { Orientation = Orientation.Horizontal };
            Chip(chipAll); Chip(chipWill); Chip(chipKeep);
            Button pickBtn = Sm("选择文件夹", false);
            pickBtn.Click += (s, e) => PickDir();
            rightPanel.Children.Add(chipAll);
            rightPanel.Children.Add(chipWill);
            rightPanel.Children.Add(chipKeep);
            rightPanel.Children.Add(pickBtn);
            // Puts the chips and the folder button into the header slot that Make left empty.
            ReplaceCardRight(listCard, rightPanel);
            listCardRef = listCard;  // 保留引用供 SetListHint 刷新时找到卡片头部 Grid.Column:1 的说明文字
            // 初始化芯片文字
            chipAll.Text = "共 0 项";
            chipWill.Text = "将改名 0";
            chipKeep.Text = "不变 0";
            sumTb.Text = "将改名 0 个 · 保持原名 0 个";
            sumTb.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            // With no entries and no folder, every step starts in the plain style.
            UpdateFlow();

            ContentHost.Children.Add(grid);
        }

        /// <summary>
        /// Gives the three counter chips a shared look; their text is set by RefreshCounts.
        /// </summary>
        private static void Chip(TextBlock chip)
        {
            chip.FontSize = 10.5;
            chip.Padding = new Thickness(6, 2, 6, 2);
            chip.Margin = new Thickness(0, 0, 6, 0);
            chip.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
        }

        /// <summary>
        /// Builds a small gray field label placed before each input box.
        /// </summary>
        private static TextBlock Fl(string text)
        {
            var t = new TextBlock { Text = text, FontSize = 11, Margin = new Thickness(6, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            return t;
        }

        /// <summary>把卡片头部的右侧元素（第一个 Grid.Column=2 元素）替换成新面板，并保持垂直居中。</summary>
        private static void ReplaceCardRight(Border card, UIElement right)
        {
            // Depends on the card layout: card.Child is a Grid whose first child is the header
            // Border holding a Grid. If any level does not match, it returns without changing
            // anything.
            if (card == null) return;
            Grid outer = card.Child as Grid;
            if (outer == null || outer.Children.Count == 0) return;
            Border head = outer.Children[0] as Border;
            if (head == null) return;
            Grid grid = head.Child as Grid;
            if (grid == null) return;
            UIElement oldRight = null;
            foreach (UIElement child in grid.Children)
            {
                if (Grid.GetColumn(child) == 2) { oldRight = child; break; }
            }
            if (oldRight != null) grid.Children.Remove(oldRight);
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);
            var fe = right as FrameworkElement;
            if (fe != null) fe.VerticalAlignment = VerticalAlignment.Center;
        }

        /// <summary>
        /// Step 1 is done once entries exist, step 2 once a folder is known, and step 3 is
        /// highlighted once any entry has a new name.
        /// </summary>
        private void UpdateFlow()
        {
            bool hasDir = !string.IsNullOrEmpty(rnDir);
            // Uses the same test as RefreshCounts' "will rename": a non-blank trimmed NewName or a
            // non-empty TargetFull.
            int changed = entries.Count(e => !string.IsNullOrEmpty((e.NewName ?? "").Trim()) || !string.IsNullOrEmpty(e.TargetFull));
            SetFlow(0, entries.Count > 0, false);
            SetFlow(1, hasDir, false);
            // Passing on as true makes step 3 bold and dark, because SetFlow checks on before
            // done.
            SetFlow(2, changed > 0, changed > 0);
            SetFlow(3, false, false); // 核对执行：不会在此高亮为已完成
        }

        /// <summary>
        /// on takes precedence over done. The done branch only switches to the success colour and
        /// leaves the font weight as it was; the final branch resets both weight and colour.
        /// </summary>
        private void SetFlow(int idx, bool done, bool on)
        {
            if (idx < 0 || idx >= flowSteps.Length || flowSteps[idx] == null) return;
            var tb = flowSteps[idx];
            if (on) { tb.FontWeight = FontWeights.Bold; tb.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink800"); }
            else if (done) { tb.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Success"); }
            else { tb.FontWeight = FontWeights.Normal; tb.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500"); }
        }

        private void PickDir()
        {
            // A cancelled dialog returns empty, and the current folder and entries stay as they
            // are.
            var d = FolderDialog.Pick(this);
            if (string.IsNullOrEmpty(d)) return;
            rnDir = d;
            LoadDir();
        }

        /// <summary>
        /// Lists only the top-level files and subfolders of rnDir. Ext keeps its leading dot and is
        /// taken from the last dot, so "a.tar.gz" gives ".gz", and a name starting with a dot such
        /// as ".env" gets no extension. On an exception only the status text changes and the old
        /// entries remain.
        /// </summary>
        private void LoadDir()
        {
            if (string.IsNullOrEmpty(rnDir)) return;
            try
            {
                var list = new List<RenameEntry>();
                foreach (var p in Directory.GetFileSystemEntries(rnDir))
                {
                    bool isDir = Directory.Exists(p);
                    string name = Path.GetFileName(p);
                    string ext = "";
                    if (!isDir)
                    {
                        int dot = name.LastIndexOf('.');
                        if (dot > 0) ext = name.Substring(dot);
                    }
                    // Loc is always the picked folder here, whereas ImportTemplate takes it from
                    // each row.
                    list.Add(new RenameEntry { OldName = name, IsDir = isDir, Ext = ext, Loc = rnDir });
                }
                entries = list;
                RebuildList();
                SetListHint("目录：" + rnDir);
                status.Text = "已读取 " + entries.Count + " 个条目（文件夹按目录改名，文件自动保留扩展名）";
            }
            catch (Exception ex)
            {
                status.Text = "读取失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Recreates every row from entries, so it must be called after any bulk change to NewName
        /// or TargetFull for the text boxes to show it.
        /// </summary>
        private void RebuildList()
        {
            entryList.Items.Clear();
            previews.Clear();
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                // Copies i so that each TextChanged closure keeps its own row index instead of the
                // loop's final value.
                int idx = i;
                var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36, GridUnitType.Star) });  // 0 旧文件
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42, GridUnitType.Star) });  // 1 新名称
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22, GridUnitType.Star) });  // 2 预览
                var old = new TextBlock
                {
                    Text = (e.IsDir ? "📁 " : "📄 ") + e.OldName,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 11.5,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = e.OldName,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                row.Children.Add(old);
                var box = new TextBox
                {
                    FontSize = 11.5,
                    Height = 26,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = "留空 = 不改名（文件名不带扩展名；文件夹=完整名）"
                };
                // Text is assigned before the handler is attached, so filling the box does not
                // count as a user edit.
                box.Text = e.NewName;
                box.TextChanged += (s2, e2) =>
                {
                    // Reads entries at event time, which writes into whatever list is current;
                    // RebuildList clears the old rows whenever that list is replaced.
                    var cur = entries[idx];
                    cur.NewName = box.Text;
                    UpdatePreview(idx, box, cur);
                    RefreshCounts();
                };
                Grid.SetColumn(box, 1);
                row.Children.Add(box);
                var prev = new TextBlock { FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                previews.Add(prev);
                Grid.SetColumn(prev, 2);
                row.Children.Add(prev);
                entryList.Items.Add(row);
                // Called after previews.Add, so previews[idx] already exists when UpdatePreview
                // checks its bounds.
                UpdatePreview(idx, box, e);
            }
            if (!string.IsNullOrEmpty(rnDir)) SetListHint("目录：" + rnDir);
            RefreshCounts();
        }

        // 更新文件清单说明行（头部第一个 Grid.Column=1 的 TextBlock 即为说明文字）
        private void SetListHint(string text)
        {
            if (listCardRef == null) return;
            Grid outer = listCardRef.Child as Grid;
            if (outer == null) return;
            Border head = outer.Children.Count > 0 ? outer.Children[0] as Border : null;
            Grid grid = head != null ? head.Child as Grid : null;
            if (grid == null) return;
            foreach (UIElement ch in grid.Children)
            {
                if (Grid.GetColumn(ch) == 1 && ch is TextBlock)
                {
                    ((TextBlock)ch).Text = text;
                    return;
                }
            }
        }

        /// <summary>
        /// An entry counts as unchanged only when its trimmed NewName is empty and it has no
        /// TargetFull. For example, 5 entries with 2 names filled give "将改名 2" and "不变 3".
        /// </summary>
        private void RefreshCounts()
        {
            int will = 0, keep = 0;
            foreach (var e in entries)
            {
                string nn = (e.NewName ?? "").Trim();
                if (nn.Length == 0 && string.IsNullOrEmpty(e.TargetFull)) keep++; else will++;
            }
            chipAll.Text = "共 " + entries.Count + " 项";
            chipWill.Text = "将改名 " + will;
            chipKeep.Text = "不变 " + keep;
            sumTb.Text = "将改名 " + will + " 个 · 保持原名 " + keep + " 个";
            UpdateFlow();
        }

        /// <summary>
        /// Checks in order: blank name, illegal characters, then the target compared with the old
        /// name. A blank NewName shows "不变" before TargetFull is looked at.
        /// </summary>
        private void UpdatePreview(int idx, TextBox box, RenameEntry e)
        {
            if (idx >= previews.Count || previews[idx] == null) return;
            var prev = previews[idx];
            string nn = (e.NewName ?? "").Trim();
            if (nn.Length == 0)
            {
                prev.Text = "不变";
                prev.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
                return;
            }
            // Only the typed name is checked here; ImportTemplate already drops TargetFull values
            // that RenameCore.Illegal rejects.
            if (RenameCore.Illegal(nn))
            {
                prev.Text = "✕ 含非法字符";
                prev.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Danger");
                return;
            }
            // TargetFull wins when set. Otherwise folders use the name as typed and files get Ext
            // added back, so old "a.txt" with Ext ".txt" and NewName " b " becomes "b.txt".
            string full = !string.IsNullOrEmpty(e.TargetFull) ? e.TargetFull
                        : (e.IsDir ? nn : nn + (string.IsNullOrEmpty(e.Ext) ? "" : e.Ext));
            // The comparison is ordinal, so changing only the case ("A.txt" to "a.txt") counts as
            // a real rename.
            if (string.Equals(full, e.OldName, StringComparison.Ordinal))
            {
                prev.Text = "与原名称相同";
                prev.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
            }
            else
            {
                prev.Text = "将保存为 " + full;
                prev.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Success");
            }
        }

        /// <summary>
        /// Overwrites NewName for every entry, which discards hand edits, but leaves TargetFull as
        /// it is, so imported overrides still win in the preview. Steps per name: drop the
        /// extension, find and replace, add prefix, add suffix, add sequence number. For example,
        /// "photo.jpg" with find "photo" to "img", prefix "P_", suffix "_x", start 1, width 2 at
        /// index 0 becomes "P_img_x01".
        /// </summary>
        private void ApplyRules()
        {
            if (entries.Count == 0) { status.Text = "请先选择文件夹"; return; }
            int startN;
            // Validation happens before any entry is touched, so a bad start number changes
            // nothing.
            if (!int.TryParse((seqStart.Text ?? "").Trim(), out startN) || startN < 0) { status.Text = "序号起始必须是数字"; return; }
            // Examples: "9" becomes 6, "0" becomes 1, and "abc" becomes 1.
            int width = Math.Max(1, Math.Min(6, ParseInt(seqWidth.Text, 1)));
            string prefix = prefixBox.Text, suffix = suffixBox.Text, find = findBox.Text, repl = replaceBox.Text;
            bool useSeq = seqChk.IsChecked.GetValueOrDefault();
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                // Folders keep their whole name; files lose everything from the last dot on, and
                // the extension is added back from Ext when the preview or plan builds the full
                // name.
                string baseN = e.IsDir ? e.OldName : (e.OldName.Contains(".") ? e.OldName.Substring(0, e.OldName.LastIndexOf('.')) : e.OldName);
                // string.Replace with string arguments is ordinal, which gives the case-sensitive
                // matching the hint text promises.
                if (!string.IsNullOrEmpty(find)) baseN = baseN.Replace(find, repl);
                if (!string.IsNullOrEmpty(prefix)) baseN = prefix + baseN;
                if (!string.IsNullOrEmpty(suffix)) baseN = baseN + suffix;
                // The number follows the entries' list order. The "00…" format pads but never
                // truncates: 7 at width 3 gives "007", and 123 at width 2 stays "123".
                if (useSeq) baseN = baseN + (startN + i).ToString(new string('0', width));
                e.NewName = baseN;
            }
            RebuildList();
            status.Text = "已按规则生成新名称，可逐行手工调整后执行";
        }

        /// <summary>
        /// Also clears TargetFull, so imported "完整名称" overrides are removed too.
        /// </summary>
        private void ClearNewNames()
        {
            foreach (var e in entries) { e.NewName = ""; e.TargetFull = ""; }
            RebuildList();
            status.Text = "已清空全部新名称";
        }

        /// <summary>
        /// Uses its own folder dialog and only writes a file; rnDir and entries are left unchanged.
        /// </summary>
        private void ExtractTemplate()
        {
            string d = FolderDialog.Pick(this);
            if (string.IsNullOrEmpty(d)) return;
            try
            {
                var rows = new List<string[]>
                {
                    new[] { "旧版名称", "文件类型", "所在位置", "新版名称", "完整名称" }
                };
                foreach (var p in Directory.GetFileSystemEntries(d))
                {
                    bool isDir = Directory.Exists(p);
                    string name = Path.GetFileName(p);
                    string ext = "";
                    if (!isDir)
                    {
                        int dot = name.LastIndexOf('.');
                        if (dot > 0) ext = name.Substring(dot + 1);
                    }
                    // The "新版名称" and "完整名称" cells are left blank for the user. The "文件夹" type text
                    // is the exact value ImportTemplate checks for.
                    rows.Add(new[] { name, isDir ? "文件夹" : "文件", d, "", "" });
                }
                var dlg = new SaveFileDialog
                {
                    Filter = "Excel 文件 (*.xlsx)|*.xlsx",
                    FileName = "rename-template.xlsx",
                    Title = "提取文件名（生成命名模板）"
                };
                // Cancelling the save dialog writes nothing and leaves the status unchanged.
                if (!dlg.ShowDialog(this).GetValueOrDefault()) return;
                if (XlsxSimple.Write(dlg.FileName, rows, "Sheet1"))
                {
                    status.Text = "✅ 命名模板已生成：" + dlg.FileName;
                    // Opens Explorer with the new file selected; a failure here is ignored so that
                    // it does not turn a successful write into an error message.
                    try { Process.Start("explorer.exe", "/select,\"" + dlg.FileName + "\""); } catch { }
                }
                else status.Text = "提取失败：模板写入失败";
            }
            catch (Exception ex)
            {
                status.Text = "提取失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Builds entries from a filled-in template. Depending on the rows, it either replaces the
        /// list and redraws it, or leaves the list unchanged and only updates the status text.
        /// </summary>
        private void ImportTemplate()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Excel 文件 (*.xlsx;*.xls)|*.xlsx;*.xls",
                Title = "导入命名模板"
            };
            if (!dlg.ShowDialog(this).GetValueOrDefault()) return;
            try
            {
                var rows = XlsxSimple.Read(dlg.FileName);
                int headIdx = -1;
                // Looks for the header only in the first 10 rows. Both titles may sit in any
                // column, but the data below is always read from fixed columns 0 to 4.
                for (int i = 0; i < Math.Min(rows.Count, 10); i++)
                {
                    var cells = (rows[i] ?? new string[0]).Select(c => (c ?? "").Trim()).ToList();
                    if (cells.Contains("旧版名称") && cells.Contains("新版名称")) { headIdx = i; break; }
                }
                if (headIdx < 0) { status.Text = "模板格式不对：找不到「旧版名称 / 新版名称」表头"; return; }
                var list = new List<RenameEntry>();
                string oldDir = "";
                for (int i = headIdx + 1; i < rows.Count; i++)
                {
                    var row = rows[i] ?? new string[0];
                    string old = row.Length > 0 ? (row[0] ?? "").Trim() : "";
                    // Rows with an empty old name are skipped, as are blank trailing rows.
                    if (old.Length == 0) continue;
                    string type = row.Length > 1 ? (row[1] ?? "").Trim() : "";
                    string loc = row.Length > 2 ? (row[2] ?? "").Trim() : "";
                    string nw = row.Length > 3 ? (row[3] ?? "").Trim() : "";
                    string full = row.Length > 4 ? (row[4] ?? "").Trim() : "";
                    // A cell starting with "=" is treated as formula text and discarded.
                    if (full.StartsWith("=")) full = ""; // 忽略公式残留
                    if (!string.IsNullOrEmpty(full) && RenameCore.Illegal(full)) full = ""; // 非法覆盖项忽略
                    // Only the exact text "文件夹" marks a folder; any other type, including blank,
                    // is treated as a file.
                    bool isDir = type == "文件夹";
                    int dot = old.LastIndexOf('.');
                    // Extension rule as in LoadDir: taken from the last dot with the dot kept, and
                    // none for folders or names starting with a dot.
                    string ext = (!isDir && dot > 0) ? old.Substring(dot) : "";
                    // 首个非空的所在位置作为未选目录时的兜底目录
                    if (string.IsNullOrEmpty(oldDir) && !string.IsNullOrEmpty(loc)) oldDir = loc;
                    string targetFull = "";
                    // 「完整名称」不为空且与（新版名称+后缀 / 新版名称）都不同，才当覆盖目标
                    if (!string.IsNullOrEmpty(full))
                    {
                        // For example, old "a.txt" with 新版名称 "b" expects "b.txt"; a 完整名称 of
                        // "b.txt" or "b" adds nothing, while "c.txt" becomes TargetFull.
                        string expectFile = isDir ? nw : nw + (string.IsNullOrEmpty(ext) ? "" : ext);
                        if (!string.Equals(full, expectFile, StringComparison.Ordinal) && !string.Equals(full, nw, StringComparison.Ordinal))
                            targetFull = full;
                    }
                    list.Add(new RenameEntry { OldName = old, IsDir = isDir, Ext = ext, Loc = loc, NewName = nw, TargetFull = targetFull });
                }
                // On this path the current entries and rnDir are left unchanged.
                if (list.Count == 0) { status.Text = "模板里没有可命名的条目（新版名称 / 完整名称均为空）"; return; }
                entries = list;
                // A folder already chosen is kept; the template location is used only when none
                // exists.
                if (string.IsNullOrEmpty(rnDir) && !string.IsNullOrEmpty(oldDir)) rnDir = oldDir;
                RebuildList();
                SetListHint(string.IsNullOrEmpty(rnDir) ? "模板导入" : "模板来源：" + rnDir);
                // NewName is already trimmed here, so whitespace-only cells do not count as
                // filled.
                int filled = entries.Count(e => !string.IsNullOrEmpty(e.NewName) || !string.IsNullOrEmpty(e.TargetFull));
                status.Text = "已从模板导入 " + entries.Count + " 条，其中 " + filled + " 条已填新名称";
            }
            catch (Exception ex)
            {
                status.Text = "导入失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Plan returns null plus an error message to abort before anything runs. Execute runs on a
        /// worker thread, and its result is handled through Dispatcher because the status text and
        /// list may only be touched on the UI thread.
        /// </summary>
        private void RunRename()
        {
            if (entries.Count == 0) { status.Text = "请先选择文件夹"; return; }
            string error;
            var pairs = RenameCore.Plan(entries, rnDir, out error);
            if (pairs == null) { status.Text = error; return; }
            // Recorded once per batch, before the rename starts.
            CommandLog.Record("rename:batch");
            status.Text = "正在重命名 " + pairs.Count + " 个条目…";
            Task.Run(() =>
            {
                var result = RenameCore.Execute(pairs);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    int ok = 0, fail = 0;
                    string firstError = "";
                    // Expects a "results" collection of dictionaries; if the key is missing, both
                    // counts stay 0 and the message reports 0 successes.
                    if (result.ContainsKey("results") && result["results"] is IEnumerable results)
                    {
                        foreach (var r0 in results)
                        {
                            var r = r0 as Dictionary<string, object>;
                            if (r == null) continue;
                            // A result without an "ok" key, or with ok false, counts as a failure,
                            // and only the first error text is kept for the message.
                            if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"])) ok++;
                            else
                            {
                                fail++;
                                if (string.IsNullOrEmpty(firstError) && r.ContainsKey("error")) firstError = Convert.ToString(r["error"]);
                            }
                        }
                    }
                    status.Text = "✅ 重命名完成：成功 " + ok + " 个" + (fail > 0 ? "，失败 " + fail + " 个（首个原因：" + firstError + "）" : "");
                    // Reloads the folder so rows show the names now on disk with blank new names;
                    // if rnDir is empty, LoadDir returns at once and the old entries stay.
                    LoadDir();
                }));
            });
        }

        /// <summary>
        /// Returns def when the trimmed text is not an integer; null counts as empty.
        /// </summary>
        private static int ParseInt(string s, int def)
        {
            int v;
            return int.TryParse((s ?? "").Trim(), out v) ? v : def;
        }
    }
}
