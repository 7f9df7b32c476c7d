/*
 * Builds a two-pane PDF tool window: one pane orders several PDFs into a single output file, the
 * other cuts one PDF into parts. Both panes share one footer start button and one status line, and
 * the button's click picks RunMerge or RunSplit from the mergeTab flag. Page counting in AddFiles,
 * the merge and the split all go through PdfToolsCore on a thread-pool task, and each task reports
 * back through Dispatcher.BeginInvoke. The busy flag is set before each run task and cleared in
 * its callback; while it is set, a second run and the close button are both ignored. The merge
 * list is redrawn from the files list after every edit, and the split preview is recomputed from
 * the current inputs whenever they change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using TelsaTro.AppCore;

// =====================================================================
// PDF tools: one tool with two tabs — 合并 (merge) and 拆分 (split). The
// chrome is the shared TalrolorToolWindow frame, so the tab strip sits as the
// top row of the body and the footer gets a start button + status line.
// =====================================================================
namespace TelsaTro.AppUi
{
    /// <summary>
    /// Takes its footer, body host and FooterButton helper from TalrolorToolWindow; everything
    /// built here is attached to those two containers.
    /// </summary>
    public sealed class PdfToolsWindow : TalrolorToolWindow
    {
        /// <summary>
        /// Kernel handle passed on to every PdfToolsCore call and to OutlineRead; PickSplitSrc
        /// checks it for null before reading bookmarks, and the other paths pass it on as is.
        /// </summary>
        readonly KernelTool tool;
        /// <summary>
        /// Ordered merge queue: list order is merge order. AddFiles keeps paths unique, ignoring
        /// case. Each item carries its page count and the page-range text that its row's box writes
        /// back into.
        /// </summary>
        readonly List<PdfMergeItem> files = new List<PdfMergeItem>();

        readonly Button tabMerge, tabSplit;
        readonly Grid mergePane = new Grid();
        readonly StackPanel splitPane = new StackPanel();
        /// <summary>
        /// Counter shown inside the merge tab button; RebuildMergeList refreshes it with
        /// files.Count on every redraw.
        /// </summary>
        readonly TextBlock mergeCountChip = new TextBlock { FontSize = 10.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };

        readonly ListBox mergeList = new ListBox { Height = 300, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        readonly TextBlock mergeOutDirTb = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        readonly TextBox mergeOutName = new TextBox { FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center, Height = 32 };
        /// <summary>
        /// Empty until AddFiles derives it from the first file or the user picks a folder. Clearing
        /// the list does not reset it, so a later batch keeps the earlier folder.
        /// </summary>
        string mergeOutDir = "";

        /// <summary>
        /// splitSrc stays empty until a file is picked in PickSplitSrc. splitOutDir is filled from
        /// the source's folder only while it is still empty, so picking a second source keeps the
        /// first folder.
        /// </summary>
        string splitSrc = "", splitOutDir = "";
        readonly TextBlock splitFileTb = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Both radio buttons share one group name, so checking one unchecks the other; RunSplit
        /// and UpdateSplitPreview test rbEvery.IsChecked to choose between a fixed page count and a
        /// range list.
        /// </summary>
        readonly RadioButton rbEvery = new RadioButton { Content = "每 N 页一档", GroupName = "splitMode", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        readonly RadioButton rbRanges = new RadioButton { Content = "按页码范围", GroupName = "splitMode", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        /// <summary>
        /// Read through ParseInt and clamped with Math.Max(1, …), so blank, non-numeric, zero or
        /// negative text all mean one page per part.
        /// </summary>
        readonly TextBox everyN = new TextBox { Width = 56, Text = "1", FontSize = 12, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        readonly TextBox rangesBox = new TextBox { Width = 200, Text = "", FontSize = 12, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Prefix for split part names; when blank, the fixed default string is used, and either
        /// way it goes through FileNames.Safe before use.
        /// </summary>
        readonly TextBox prefixBox = new TextBox { Width = 140, Text = "拆分", FontSize = 12, Height = 32, VerticalContentAlignment = VerticalAlignment.Center };
        readonly TextBlock splitOutDirTb = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        readonly TextBlock splitPreview = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Page number → bookmark title from the split source's outline, refilled on each pick.
        /// Only the first title seen for a page is kept, and pages below 1 or empty titles are
        /// dropped.
        /// </summary>
        Dictionary<int, string> splitBm;

        /// <summary>
        /// Single status line in the footer; long messages are cut with an ellipsis at 560 px.
        /// </summary>
        readonly TextBlock status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            MinHeight = 18,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 560,
        };

        readonly Button runBtn;
        bool mergeTab = true;
        /// <summary>
        /// True from the moment a merge or split task is started until its Dispatcher callback
        /// runs; checked by both Run methods and by the close button.
        /// </summary>
        bool busy;

        public PdfToolsWindow(KernelTool tool)
            : base("📑", "PDF 合并 / 拆分", "把多份图纸合成一份，或把一份按页拆开", 980, 660)
        {
            this.tool = tool;

            // The captions passed here are also what SegButton compares to decide which tab a
            // click selects.
            tabMerge = SegButton("合并", true);
            tabSplit = SegButton("拆分", false);

            // Closing is refused while a task is running, so the window stays up until the
            // Dispatcher callback clears busy.
            FooterButton("关闭", false, (s, e) => { if (!busy) Close(); });
            // One shared button whose caption SwitchTab swaps; the handler reads mergeTab at click
            // time.
            runBtn = FooterButton("开始合并", true, (s, e) => { if (mergeTab) RunMerge(); else RunSplit(); });
            status.Margin = new Thickness(0, 0, 12, 0);
            status.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            // Inserted at index 0 after the buttons are added, so the status text sits before them
            // in the footer.
            Footer.Children.Insert(0, status);

            // Runs last because it places tabMerge and tabSplit, which must already exist.
            BuildUi();
        }

        /// <summary>
        /// The click handler compares the captured text argument, not Content. It therefore still
        /// selects the right tab after BuildUi replaces the merge button's Content with a label
        /// plus counter.
        /// </summary>
        Button SegButton(string text, bool active)
        {
            Button b = new Button
            {
                Content = text,
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 12,
                Margin = new Thickness(0, 0, 2, 0),
            };
            b.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            ApplySegState(b, active);
            b.Click += (s, e) => SwitchTab(text == "合并");
            return b;
        }

        /// <summary>
        /// The active state binds background, foreground and border brush to theme resources. The
        /// inactive state sets a local transparent background and zero border thickness, which
        /// hides any border brush left from an earlier active state.
        /// </summary>
        void ApplySegState(Button b, bool active)
        {
            if (active)
            {
                b.SetResourceReference(Control.BackgroundProperty, "Talrolor.Surface");
                b.SetResourceReference(Control.ForegroundProperty, "Talrolor.Brand");
                b.SetResourceReference(Control.BorderBrushProperty, "Talrolor.Ink200");
                b.BorderThickness = new Thickness(1);
                b.FontWeight = FontWeights.Bold;
            }
            else
            {
                b.Background = Brushes.Transparent;
                b.SetResourceReference(Control.ForegroundProperty, "Talrolor.Ink600");
                b.BorderThickness = new Thickness(0);
                b.FontWeight = FontWeights.Normal;
            }
        }

        /// <summary>
        /// Keeps four things in step: the flag the run button reads, both tab styles, which pane is
        /// visible, and the run button's caption.
        /// </summary>
        void SwitchTab(bool merge)
        {
            mergeTab = merge;
            ApplySegState(tabMerge, merge);
            ApplySegState(tabSplit, !merge);
            mergePane.Visibility = merge ? Visibility.Visible : Visibility.Collapsed;
            splitPane.Visibility = merge ? Visibility.Collapsed : Visibility.Visible;
            runBtn.Content = merge ? "开始合并" : "开始拆分";
        }

        /// <summary>
        /// Two rows: the segmented tab strip sized to content on top, and the pane area taking the
        /// remaining height.
        /// </summary>
        void BuildUi()
        {
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // segmented tab control
            Border seg = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(2),
                Margin = new Thickness(0, 6, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            seg.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
            seg.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
            StackPanel segRow = new StackPanel { Orientation = Orientation.Horizontal };
            StackPanel mergeSeg = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            mergeSeg.Children.Add(new TextBlock { Text = "合并", VerticalAlignment = VerticalAlignment.Center });
            // Starts at 0; RebuildMergeList overwrites it with the live count.
            mergeCountChip.Text = "0";
            mergeSeg.Children.Add(mergeCountChip);
            // Replaces the plain caption set in SegButton with caption plus counter; the click
            // handler is unaffected.
            tabMerge.Content = mergeSeg;
            segRow.Children.Add(tabMerge);
            tabSplit.Content = "拆分";
            segRow.Children.Add(tabSplit);
            seg.Child = segRow;
            // Restyles the counter with the muted theme colour at chip size.
            hintChip(mergeCountChip);
            Grid.SetRow(seg, 0);
            grid.Children.Add(seg);

            // body — both panes stacked, one visible at a time.
            Grid body = new Grid();
            // Both panes occupy the same grid cell and only their Visibility decides which shows.
            // Split starts collapsed to match mergeTab's initial true value.
            mergePane.Children.Add(BuildMergePane());
            splitPane.Children.Add(BuildSplitPane());
            splitPane.Visibility = Visibility.Collapsed;
            body.Children.Add(mergePane);
            body.Children.Add(splitPane);
            Grid.SetRow(body, 1);
            grid.Children.Add(body);

            ContentHost.Children.Add(grid);
        }

        /// <summary>
        /// Applies the muted foreground resource and small font size to a chip.
        /// </summary>
        static void hintChip(TextBlock chip)
        {
            chip.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            chip.FontSize = 10.5;
        }

        /// <summary>
        /// Field label for the 72 px first column of the form rows, with muted colour and a right
        /// gap.
        /// </summary>
        static TextBlock Lbl(string text)
        {
            TextBlock tb = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 8, 0),
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            return tb;
        }

        /// <summary>
        /// Two rows: the file-list card stretches, and the output card below keeps its natural
        /// height.
        /// </summary>
        UIElement BuildMergePane()
        {
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // ── file list ────────────────────────────────────────────
            Button addBtn = TalrolorCard.SmallButton("＋ 添加 PDF", true);
            addBtn.Click += (s, e) => AddFiles();
            Button clearBtn = TalrolorCard.SmallButton("清空", false);
            // Empties the queue and redraws; the output folder and name box keep their values.
            clearBtn.Click += (s, e) => { files.Clear(); RebuildMergeList(); };
            StackPanel toolbar = new StackPanel { Orientation = Orientation.Horizontal };
            toolbar.Children.Add(addBtn);
            toolbar.Children.Add(clearBtn);

            Grid listBody = new Grid();
            listBody.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            ScrollViewer sv = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MinHeight = 150,
            };
            sv.Content = mergeList;
            listBody.Children.Add(sv);

            // The list card's subtitle tells the user that row order is merge order, matching what
            // MoveFile changes.
            Border listCard = TalrolorCard.Make("待合并文件", "顺序即合并顺序，用 ↑ ↓ 调整", toolbar, listBody, true);
            Grid.SetRow(listCard, 0);
            grid.Children.Add(listCard);

            // ── output settings ──────────────────────────────────────
            StackPanel outBody = new StackPanel();

            // Three columns: a fixed 72 px label, a stretching name box, and a hint sized to
            // content.
            Grid nameRow = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock nameLbl = Lbl("文件名");
            nameRow.Children.Add(nameLbl);
            Grid.SetColumn(mergeOutName, 1);
            nameRow.Children.Add(mergeOutName);
            TextBlock nameHint = new TextBlock
            {
                Text = "留空将按日期自动命名",
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            nameHint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
            Grid.SetColumn(nameHint, 2);
            nameRow.Children.Add(nameHint);
            outBody.Children.Add(nameRow);

            Grid dirRow = new Grid { Margin = new Thickness(0, 5, 0, 1) };
            dirRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            dirRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dirRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            dirRow.Children.Add(Lbl("保存到"));
            Border dirPath = new Border
            {
                Height = 32,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 0, 10, 0),
            };
            dirPath.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
            dirPath.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
            // Placeholder text until AddFiles or the folder picker sets a real folder.
            mergeOutDirTb.Text = "默认：第一个文件的目录";
            dirPath.Child = mergeOutDirTb;
            Grid.SetColumn(dirPath, 1);
            dirRow.Children.Add(dirPath);
            Button pickDir = TalrolorCard.SmallButton("选择目录…", false);
            pickDir.Click += (s, e) =>
            {
                string d = FolderDialog.Pick(this);
                // A cancelled or empty pick leaves the previous folder unchanged.
                if (!string.IsNullOrEmpty(d)) { mergeOutDir = d; mergeOutDirTb.Text = d; }
            };
            Grid.SetColumn(pickDir, 2);
            dirRow.Children.Add(pickDir);
            outBody.Children.Add(dirRow);

            Border outCard = TalrolorCard.Make("输出设置", "合并后的文件保存到哪里", null, outBody);
            Grid.SetRow(outCard, 1);
            grid.Children.Add(outCard);

            // Initial redraw with no files sets the counter to 0 and the status line to the
            // empty-list hint.
            RebuildMergeList();
            return grid;
        }

        /// <summary>
        /// Multi-select add: appends new paths, defaults the output folder, redraws at once, then
        /// fills in page counts in the background and redraws again.
        /// </summary>
        void AddFiles()
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "PDF 文件 (*.pdf)|*.pdf",
                Title = "添加 PDF（可多选）",
                Multiselect = true,
            };
            // Returns early on cancel or an empty selection, before any list, folder or status
            // change.
            if (dlg.ShowDialog(this) != true || dlg.FileNames.Length == 0) return;
            foreach (string fp in dlg.FileNames)
            {
                // Skips a path already queued, comparing case-insensitively, so re-adding the same
                // file is a no-op.
                if (files.Any(f => string.Equals(f.Path, fp, StringComparison.OrdinalIgnoreCase))) continue;
                files.Add(new PdfMergeItem { Path = fp, Name = Path.GetFileName(fp) });
            }
            // Only the first add after start (while no folder is set) derives the output folder,
            // taken from the current first entry.
            if (string.IsNullOrEmpty(mergeOutDir) && files.Count > 0)
            {
                mergeOutDir = Path.GetDirectoryName(files[0].Path);
                mergeOutDirTb.Text = "输出目录：" + mergeOutDir;
            }
            RebuildMergeList();

            // Page counts resolved off the UI thread (a kernel call each).
            List<PdfMergeItem> snapshot = files.ToList();
            Task.Run(() =>
            {
                foreach (PdfMergeItem f in snapshot)
                {
                    // Every queued file is recounted, including files added earlier, one kernel
                    // call each.
                    f.Pages = PdfToolsCore.PageCount(tool, f.Path);
                }
                // The redraw is marshalled back to the UI thread because it touches controls.
                Dispatcher.BeginInvoke(new Action(RebuildMergeList));
            });
        }

        /// <summary>
        /// Discards and recreates every row from files, so all per-row state must live on the
        /// PdfMergeItem, not in the controls.
        /// </summary>
        void RebuildMergeList()
        {
            mergeList.Items.Clear();
            for (int i = 0; i < files.Count; i++)
            {
                PdfMergeItem f = files[i];
                // A per-iteration copy of the index, so each row's buttons act on their own
                // position when clicked.
                int idx = i;
                DockPanel row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 3, 0, 3) };

                StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };
                Button up = new Button { Content = "↑", Padding = new Thickness(5, 0, 5, 0), Height = 24, FontSize = 11.5 };
                up.Click += (s, e) => MoveFile(idx, -1);
                Button down = new Button { Content = "↓", Padding = new Thickness(5, 0, 5, 0), Height = 24, FontSize = 11.5 };
                down.Click += (s, e) => MoveFile(idx, +1);
                Button del = new Button { Content = "✕", Padding = new Thickness(5, 0, 5, 0), Height = 24, FontSize = 11.5 };
                // Removes by position, then redraws so the remaining rows capture fresh indexes.
                del.Click += (s, e) => { files.RemoveAt(idx); RebuildMergeList(); };
                actions.Children.Add(up);
                actions.Children.Add(down);
                actions.Children.Add(del);
                DockPanel.SetDock(actions, Dock.Right);
                row.Children.Add(actions);

                StackPanel info = new StackPanel { Orientation = Orientation.Horizontal };
                TextBlock idxTb = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 10.5,
                    Width = 22,
                    TextAlignment = TextAlignment.Center,
                };
                idxTb.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
                info.Children.Add(idxTb);
                info.Children.Add(new TextBlock
                {
                    Text = f.Name ?? "",
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 12,
                    MaxWidth = 420,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = f.Path,
                });
                TextBlock pagesTb = new TextBlock
                {
                    Text = f.Pages > 0 ? "（" + f.Pages + " 页）" : "（页数未知）",
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 10.5,
                    Margin = new Thickness(6, 0, 8, 0),
                };
                pagesTb.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
                info.Children.Add(pagesTb);

                TextBlock rangeLbl = new TextBlock
                {
                    Text = "取页",
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 10.5,
                    Margin = new Thickness(0, 0, 4, 0),
                };
                rangeLbl.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
                info.Children.Add(rangeLbl);
                TextBox rangeBox = new TextBox
                {
                    Width = 76,
                    Text = f.Range,
                    FontSize = 11,
                    Height = 24,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                // Every keystroke is copied into the item, so the range survives the next redraw
                // and reaches Merge.
                rangeBox.TextChanged += (s, e) => f.Range = rangeBox.Text;
                info.Children.Add(rangeBox);

                row.Children.Add(info);
                mergeList.Items.Add(row);
            }
            mergeCountChip.Text = files.Count.ToString();
            // Only the empty case writes status; otherwise the last message stays as it was.
            if (files.Count == 0) status.Text = "还没有添加文件";
        }

        /// <summary>
        /// Swaps neighbours; for example i=0, d=-1 gives j=-1, and i=last, d=+1 gives j=Count, so
        /// both return without change.
        /// </summary>
        void MoveFile(int i, int d)
        {
            int j = i + d;
            if (j < 0 || j >= files.Count) return;
            (files[i], files[j]) = (files[j], files[i]);
            RebuildMergeList();
        }

        /// <summary>
        /// The blank-name fallback noted beside the name box is left to PdfToolsCore.MergeFileName.
        /// </summary>
        string MergeOutName() => PdfToolsCore.MergeFileName(mergeOutName.Text);

        /// <summary>
        /// Checks run in this order: busy, empty list, fewer than two files, output equal to an
        /// input, existing output, then damaged inputs. Only after all pass is busy set and the
        /// merge task started.
        /// </summary>
        void RunMerge()
        {
            if (busy) return;
            if (files.Count == 0) { status.Text = "请先添加 PDF 文件"; return; }
            if (files.Count < 2) { status.Text = "至少需要 2 个文件才能合并"; return; }
            // Falls back to the system temp folder when no output folder has been derived or
            // chosen.
            string outPath = Path.Combine(
                string.IsNullOrEmpty(mergeOutDir) ? Path.GetTempPath() : mergeOutDir,
                MergeOutName());

            // Hard safety: the output must never be one of the
            // inputs — that would clobber the source mid-merge.
            if (PdfToolsCore.OutputHitsSource(files, outPath))
            {
                status.Text = "输出文件名与待合并的源文件相同，会覆盖原图。请换个文件名再合并（原图未被改动）";
                return;
            }

            // Confirm before overwriting an existing distinct file.
            if (File.Exists(outPath))
            {
                MessageBoxResult ow = MessageBox.Show(this,
                    "输出目录已有同名文件「" + Path.GetFileName(outPath) + "」。\n" +
                    "继续合并会覆盖它（不做备份）。是否继续？",
                    "合并", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (ow != MessageBoxResult.OK)
                {
                    status.Text = "输出文件已存在，已取消（可换个文件名）";
                    return;
                }
            }

            // Pre-check the whole list; damaged inputs do NOT abort the
            // merge — they are skipped (after asking), the rest still merge.
            var pre = PdfToolsCore.Precheck(files);
            IEnumerable bad = pre.ContainsKey("bad") ? pre["bad"] as IEnumerable : null;
            int badCount = 0;
            // Counts every element of "bad", including ones that are not dictionaries and are
            // skipped when listing.
            if (bad != null) foreach (object _ in bad) badCount++;
            if (badCount > 0)
            {
                List<string> lines = new List<string>();
                int shown = 0;
                if (bad != null)
                {
                    foreach (object o in bad)
                    {
                        Dictionary<string, object> e = o as Dictionary<string, object>;
                        if (e == null) continue;
                        shown++;
                        // At most 8 entries are listed; the rest are summed up in the overflow
                        // line below.
                        if (lines.Count < 8) lines.Add("· " + e["name"] + "（" + e["reason"] + "）");
                    }
                }
                // Example: 11 bad out of 15 lists 8 names, adds the line for the other 3, and
                // offers to merge the remaining 4.
                string detail = "预检发现 " + badCount + " 个损坏/不完整的 PDF：\n\n" +
                    string.Join("\n", lines) + (badCount > 8 ? "\n…… 另有 " + (badCount - 8) + " 个" : "") +
                    "\n\n点「是」= 跳过这些文件，合并其余 " + (files.Count - badCount) + " 个；\n点「否」= 不合并。";
                MessageBoxResult ask = MessageBox.Show(this, detail, "合并预检", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (ask != MessageBoxResult.Yes)
                {
                    status.Text = "已取消合并。请先修复损坏文件";
                    return;
                }
                // Paths are matched case-insensitively, the same rule AddFiles uses for
                // duplicates.
                HashSet<string> badSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                if (bad != null)
                {
                    foreach (object o in bad)
                    {
                        Dictionary<string, object> e = o as Dictionary<string, object>;
                        if (e != null) badSet.Add(Convert.ToString(e["path"]));
                    }
                }
                // Removing the bad files changes the visible queue as well, not only this run.
                files.RemoveAll(f => badSet.Contains(f.Path));
                RebuildMergeList();
                // Re-checked because skipping can drop the queue below two, for example 3 files
                // with 2 bad.
                if (files.Count < 2) { status.Text = "跳过坏文件后不足 2 个文件，无法合并"; return; }
            }

            // Set just before the task starts, so every early return above leaves the window idle.
            busy = true;
            status.Text = "正在合并 " + files.Count + " 个文件…";
            CommandLog.Record("pdftools:merge");
            Task.Run(() =>
            {
                // Runs off the UI thread; the list copy and outPath are handed to
                // PdfToolsCore.Merge, and the result dictionary is read for "ok", "pages" and
                // "error".
                Dictionary<string, object> r = PdfToolsCore.Merge(tool, files.ToList(), outPath);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    busy = false;
                    if (KernelTool.Truthy(r, "ok"))
                    {
                        status.Text = "✅ 合并完成，共 " + (r.ContainsKey("pages") ? r["pages"] : "?") + " 页：" + outPath;
                        // Opens Explorer with the new file selected; any failure to launch is
                        // swallowed so the success message still stands.
                        try { Process.Start("explorer.exe", "/select,\"" + outPath + "\""); } catch { }
                    }
                    else
                    {
                        // Shows the reported error text, or a generic message when the result has
                        // no "error" key.
                        status.Text = "合并失败：" + (r.ContainsKey("error") ? r["error"] : "未知错误");
                    }
                }));
            });
        }

        /// <summary>
        /// Four cards stacked in a scroll viewer: source file, split mode, output settings, and a
        /// live preview of the part names.
        /// </summary>
        UIElement BuildSplitPane()
        {
            StackPanel body = new StackPanel();

            Button pickSrc = TalrolorCard.SmallButton("📂 重新选择", false);
            pickSrc.Click += (s, e) => PickSplitSrc();
            StackPanel srcBar = new StackPanel { Orientation = Orientation.Horizontal };
            srcBar.Children.Add(pickSrc);
            Grid srcBody = new Grid();
            srcBody.Children.Add(splitFileTb);
            splitFileTb.Text = "未选择文件";
            splitFileTb.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink600");
            body.Children.Add(TalrolorCard.Make("要拆分的文件", null, srcBar, srcBody));

            StackPanel modeBody = new StackPanel();
            StackPanel radioRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 4),
            };
            radioRow.Children.Add(rbEvery);
            radioRow.Children.Add(rbRanges);
            modeBody.Children.Add(radioRow);
            StackPanel everyRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 2),
            };
            TextBlock everyLbl = Lbl("每档页数");
            everyRow.Children.Add(everyLbl);
            everyRow.Children.Add(everyN);
            TextBlock everyHint = new TextBlock
            {
                Text = "按固定页数均分",
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            everyHint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
            everyRow.Children.Add(everyHint);
            modeBody.Children.Add(everyRow);
            StackPanel rangeRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 2),
            };
            rangeRow.Children.Add(Lbl("页码范围"));
            rangeRow.Children.Add(rangesBox);
            TextBlock rangeHint = new TextBlock
            {
                Text = "如 1-3,5,7-9，留空=全部",
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            rangeHint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
            rangeRow.Children.Add(rangeHint);
            modeBody.Children.Add(rangeRow);

            // Each edit of the count or the ranges re-reads the page count through the kernel and
            // rebuilds the preview; before a source is picked, a count of 0 or less shows the
            // placeholder.
            everyN.TextChanged += (s, e) => UpdateSplitPreview(PdfToolsCore.PageCount(tool, splitSrc));
            rangesBox.TextChanged += (s, e) => UpdateSplitPreview(PdfToolsCore.PageCount(tool, splitSrc));
            // The mode radios only swap which input row is visible; the preview refreshes on the
            // next text edit or source pick.
            rbEvery.Checked += (s, e) => { everyRow.Visibility = Visibility.Visible; rangeRow.Visibility = Visibility.Collapsed; };
            rbRanges.Checked += (s, e) => { everyRow.Visibility = Visibility.Collapsed; rangeRow.Visibility = Visibility.Visible; };
            // Set by hand because rbEvery was already checked before its handler was attached, so
            // that handler never ran for the initial state.
            rangeRow.Visibility = Visibility.Collapsed;

            body.Children.Add(TalrolorCard.Make("拆分方式", "二选一", null, modeBody));

            StackPanel outBody = new StackPanel();
            Grid nameRow = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            // Prefix box sized to content in the middle column; the naming hint takes the
            // stretching last column.
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            nameRow.Children.Add(Lbl("文件名前缀"));
            Grid.SetColumn(prefixBox, 1);
            nameRow.Children.Add(prefixBox);
            TextBlock nameHint = new TextBlock
            {
                Text = "最终名称 = 前缀 _ 原文件名 _ 序号",
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            nameHint.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink400");
            Grid.SetColumn(nameHint, 2);
            nameRow.Children.Add(nameHint);
            outBody.Children.Add(nameRow);

            Grid dirRow = new Grid { Margin = new Thickness(0, 5, 0, 1) };
            dirRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            dirRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dirRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            dirRow.Children.Add(Lbl("保存到"));
            Border dirPath = new Border
            {
                Height = 32,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 0, 10, 0),
            };
            dirPath.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface2");
            dirPath.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
            // Placeholder until PickSplitSrc or the folder picker fills splitOutDir.
            splitOutDirTb.Text = "默认：源文件目录（自动新建「源文件名_拆分」子文件夹）";
            dirPath.Child = splitOutDirTb;
            Grid.SetColumn(dirPath, 1);
            dirRow.Children.Add(dirPath);
            Button pickDir = TalrolorCard.SmallButton("选择目录…", false);
            pickDir.Click += (s, e) =>
            {
                string d = FolderDialog.Pick(this);
                if (!string.IsNullOrEmpty(d)) { splitOutDir = d; splitOutDirTb.Text = d; }
            };
            Grid.SetColumn(pickDir, 2);
            dirRow.Children.Add(pickDir);
            outBody.Children.Add(dirRow);

            body.Children.Add(TalrolorCard.Make("输出设置", "拆出来的文件放到哪里、怎么命名", null, outBody));

            Border previewCard = TalrolorCard.Make("拆分结果预览", "执行前先看清楚会生成哪些文件", null, splitPreview);
            body.Children.Add(previewCard);

            // initial preview + a scroll viewer for the whole pane
            splitPreview.Text = "选择要拆分的 PDF 后显示";
            splitPreview.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");

            // The whole split pane scrolls as one, since the preview can grow long.
            ScrollViewer sv = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0),
            };
            sv.Content = body;
            return sv;
        }

        /// <summary>
        /// Picks one source, shows its page count, loads its outline into splitBm, defaults the
        /// output folder, then draws the preview.
        /// </summary>
        void PickSplitSrc()
        {
            OpenFileDialog dlg = new OpenFileDialog { Filter = "PDF 文件 (*.pdf)|*.pdf", Title = "选择要拆分的 PDF" };
            if (dlg.ShowDialog(this) != true) return;
            splitSrc = dlg.FileName;
            // Called on the UI thread; a result of 0 or less omits the page suffix and leaves the
            // preview on its placeholder.
            int pages = PdfToolsCore.PageCount(tool, splitSrc);
            splitFileTb.Text = splitSrc + (pages > 0 ? "（共 " + pages + " 页）" : "");
            // Single-page bookmark scan so the preview below can
            // show what a 按页 split would name each part.
            splitBm = new Dictionary<int, string>();
            try
            {
                // A null tool or a result without ok or outline leaves the map empty, and the
                // preview then falls back to numbered names.
                Dictionary<string, object> r = tool != null ? tool.OutlineRead(splitSrc) : null;
                if (r != null && KernelTool.Truthy(r, "ok") && r.ContainsKey("outline"))
                {
                    IEnumerable ol = r["outline"] as IEnumerable;
                    if (ol != null)
                    {
                        foreach (object o in ol)
                        {
                            Dictionary<string, object> e = o as Dictionary<string, object>;
                            if (e == null) continue;
                            int pg = KernelTool.Int(e, "page", 0);
                            string t = KernelTool.Str(e, "title");
                            if (pg >= 1 && !string.IsNullOrEmpty(t) && !splitBm.ContainsKey(pg)) splitBm[pg] = t;
                        }
                    }
                }
            }
            catch { splitBm = new Dictionary<int, string>(); }
            if (string.IsNullOrEmpty(splitOutDir))
            {
                splitOutDir = Path.GetDirectoryName(splitSrc);
                splitOutDirTb.Text = "输出目录：" + splitOutDir;
            }
            UpdateSplitPreview(pages);
        }

        /// <summary>
        /// Lists the files a split would produce from the current mode, count, ranges and prefix,
        /// naming a part by bookmark when its first page has one.
        /// </summary>
        void UpdateSplitPreview(int pages)
        {
            if (pages <= 0) { splitPreview.Text = "选择要拆分的 PDF 后显示"; return; }
            // Example: "0", "abc" or "-2" all give 1 page per part.
            int each = Math.Max(1, ParseInt(everyN.Text));
            // Blank prefix text becomes the default string, which then goes through FileNames.Safe
            // like any typed prefix.
            string prefix = (string.IsNullOrEmpty(prefixBox.Text) ? "拆分" : prefixBox.Text) is string pp
                && !string.IsNullOrEmpty(pp)
                ? FileNames.Safe(pp, "拆分") : "拆分";
            string baseName = Path.GetFileNameWithoutExtension(splitSrc);

            // 书签命名 — if the source has a bookmark starting at
            // a given page, the part is named by that bookmark instead
            // of a bare _01/_02.
            Func<int, string> bookmarkFor = pg =>
            {
                // Looks up only the part's first page; the title is trimmed, passed through
                // FileNames.Safe, and ".pdf" is appended if the result lacks it.
                if (splitBm != null && splitBm.TryGetValue(pg, out string t) && !string.IsNullOrEmpty(t))
                {
                    string s = FileNames.Safe(t.Trim(), "页.pdf");
                    if (!s.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) s += ".pdf";
                    return s;
                }
                return null;
            };

            List<string> preview = new List<string>();
            if (rbEvery.IsChecked == true)
            {
                // Example: 10 pages with 4 per part start at 1, 5 and 9, giving ranges 1-4, 5-8
                // and 9-10, the last clipped by Math.Min.
                for (int start = 1; start <= pages; start += each)
                {
                    string o = bookmarkFor(start);
                    // The sequence number is the number of lines already in the preview, two
                    // digits and zero-based, so the first part is _00.
                    preview.Add((o ?? (prefix + "_" + baseName + "_" + preview.Count.ToString("00") + ".pdf"))
                        + "  [第 " + start + "-" + Math.Min(start + each - 1, pages) + " 页]" + (o != null ? "（书签命名）" : ""));
                }
            }
            else
            {
                // Splits on both ASCII and full-width commas and drops blank pieces, the same
                // parsing RunSplit uses.
                List<string> specs = (rangesBox.Text ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                // An empty range list previews a single part covering every page, numbered _01.
                if (specs.Count == 0)
                {
                    string o = bookmarkFor(1);
                    preview.Add((o ?? (prefix + "_" + baseName + "_01.pdf")) + "  [第 1-" + pages + " 页]" + (o != null ? "（书签命名）" : ""));
                }
                else
                {
                    foreach (string spec in specs)
                    {
                        // "a-b" with optional spaces around the dash; the bookmark is looked up at
                        // a, and the shown range is the raw text, not checked against the page
                        // count.
                        Match m = Regex.Match(spec, @"^(\d+)\s*-\s*(\d+)$");
                        int from = 1;
                        if (m.Success)
                        {
                            from = ParseInt(m.Groups[1].Value);
                            string o = bookmarkFor(from);
                            preview.Add((o ?? (prefix + "_" + baseName + "_" + preview.Count.ToString("00") + ".pdf"))
                                + "  [第 " + m.Groups[1].Value + "-" + m.Groups[2].Value + " 页]" + (o != null ? "（书签命名）" : ""));
                        }
                        else
                        {
                            // Any other piece is treated as one page. Text that is not a number
                            // parses to 1, so it takes page 1's bookmark, while the label keeps
                            // the raw text.
                            from = ParseInt(spec);
                            string o = bookmarkFor(from);
                            preview.Add((o ?? (prefix + "_" + baseName + "_" + preview.Count.ToString("00") + ".pdf"))
                                + "  [第 " + spec + " 页]" + (o != null ? "（书签命名）" : ""));
                        }
                    }
                }
            }
            // Shows at most 20 lines, then the total; for example 35 parts list 20 names followed
            // by the count line.
            splitPreview.Text = "将生成 " + preview.Count + " 份文件（写入 " + (splitOutDir ?? "源文件目录")
                + " 下自动新建的 <源文件名>_拆分 子文件夹）\n" + string.Join("\n", preview.Take(20))
                + (preview.Count > 20 ? "\n…共 " + preview.Count + " 份" : "");
        }

        /// <summary>
        /// Returns 1, not 0, for null, blank or non-numeric input; callers rely on this as the
        /// default page count and start page.
        /// </summary>
        static int ParseInt(string s)
        {
            return int.TryParse((s ?? "").Trim(), out int n) ? n : 1;
        }

        /// <summary>
        /// Validates the source, resolves folder, prefix and mode the same way the preview does,
        /// then runs PdfToolsCore.Split on a background task.
        /// </summary>
        void RunSplit()
        {
            if (busy) return;
            // Also catches a source that was deleted or moved after it was picked.
            if (string.IsNullOrEmpty(splitSrc) || !File.Exists(splitSrc))
            {
                status.Text = "请先选择要拆分的 PDF";
                return;
            }
            // Without a chosen or derived folder, the output goes beside the source.
            string outDir = string.IsNullOrEmpty(splitOutDir) ? Path.GetDirectoryName(splitSrc) : splitOutDir;
            string prefix = (string.IsNullOrEmpty(prefixBox.Text) ? "拆分" : prefixBox.Text) is string pp
                && !string.IsNullOrEmpty(pp) ? FileNames.Safe(pp, "拆分") : "拆分";
            int? every = null;
            List<string> ranges = null;
            // Exactly one of every or ranges is non-null: every in fixed-count mode, the parsed
            // list in range mode, possibly empty.
            if (rbEvery.IsChecked == true) every = Math.Max(1, ParseInt(everyN.Text));
            else
            {
                ranges = (rangesBox.Text ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            }

            busy = true;
            status.Text = "正在拆分…";
            CommandLog.Record("pdftools:split");
            Task.Run(() =>
            {
                // The result is read for "ok", "outputs", "outDir" and "error"; the status reports
                // the number of outputs and the folder.
                Dictionary<string, object> r = PdfToolsCore.Split(tool, splitSrc, outDir, prefix, every, ranges);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    busy = false;
                    if (KernelTool.Truthy(r, "ok"))
                    {
                        int n = 0;
                        IEnumerable oo = r.ContainsKey("outputs") ? r["outputs"] as IEnumerable : null;
                        if (oo != null) foreach (object _ in oo) n++;
                        // Prefers the folder reported back in the result, falling back to the
                        // folder that was requested.
                        string dir = r.ContainsKey("outDir") ? Convert.ToString(r["outDir"]) : outDir;
                        status.Text = "✅ 拆分完成，共 " + n + " 个文件，已放入新文件夹：" + dir;
                        // Opens the output folder in Explorer; a failed launch is ignored so the
                        // success message remains.
                        try { Process.Start("explorer.exe", "\"" + dir + "\""); } catch { }
                    }
                    else
                    {
                        // Shows the reported error, or a generic message when the result has no
                        // "error" key.
                        status.Text = "拆分失败：" + (r.ContainsKey("error") ? r["error"] : "未知错误");
                    }
                }));
            });
        }
    }
}
