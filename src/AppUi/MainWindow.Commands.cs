/*
 * Defines the main window's routed commands and the helpers that attach key gestures and shortcut
 * actions to them. It also holds the flows that rotate or compact the active PDF through the
 * external qpdf path, a pass that fits the first toolbar's optional labels to its width, and
 * startup sizing against a screen's work area. Rotation and compaction follow the same order:
 * check for an active tab and qpdf, pick a destination, call PdfFileOps, then copy the marker tail
 * from source to output as a best-effort step. Startup sizing converts the screen's pixel work
 * area to DIPs, clamps the size with a pure calculation, and writes the result back only when
 * something shrank.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TelsaTro.AppCore;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppUi {
public partial class MainWindow : Window
{
    /// <summary>
    /// Each command holds only its display text and name; key gestures are attached through Bind
    /// and handlers through Wire, not here.
    /// </summary>
    static readonly RoutedUICommand CmdSave = new RoutedUICommand("保存标注", "save", typeof(MainWindow));
    static readonly RoutedUICommand CmdSaveAs = new RoutedUICommand("另存为", "saveas", typeof(MainWindow));
    static readonly RoutedUICommand CmdUndo = new RoutedUICommand("撤销", "undo", typeof(MainWindow));
    static readonly RoutedUICommand CmdRedo = new RoutedUICommand("重做", "redo", typeof(MainWindow));
    static readonly RoutedUICommand CmdZoomIn = new RoutedUICommand("放大", "zoomin", typeof(MainWindow));
    static readonly RoutedUICommand CmdZoomOut = new RoutedUICommand("缩小", "zoomout", typeof(MainWindow));
    static readonly RoutedUICommand CmdZoomReset = new RoutedUICommand("缩放重置", "zoomreset", typeof(MainWindow));
    static readonly RoutedUICommand CmdFitWidth = new RoutedUICommand("适应宽度", "fitwidth", typeof(MainWindow));
    static readonly RoutedUICommand CmdFitPage = new RoutedUICommand("适应页面", "fitpage", typeof(MainWindow));
    static readonly RoutedUICommand CmdPrev = new RoutedUICommand("上一页", "prevpage", typeof(MainWindow));
    static readonly RoutedUICommand CmdNext = new RoutedUICommand("下一页", "nextpage", typeof(MainWindow));
    static readonly RoutedUICommand CmdFirst = new RoutedUICommand("第一页", "firstpage", typeof(MainWindow));
    static readonly RoutedUICommand CmdLast = new RoutedUICommand("最后一页", "lastpage", typeof(MainWindow));
    static readonly RoutedUICommand CmdSpace = new RoutedUICommand("空格", "space-scroll", typeof(MainWindow));
    static readonly RoutedUICommand CmdBorder = new RoutedUICommand("边框样式循环", "border-cycle", typeof(MainWindow));
    static readonly RoutedUICommand CmdCancel = new RoutedUICommand("取消", "cancel", typeof(MainWindow));
    static readonly RoutedUICommand CmdDeleteSel = new RoutedUICommand("删除选中", "delete-sel", typeof(MainWindow));
    static readonly RoutedUICommand CmdCopy = new RoutedUICommand("复制", "copy", typeof(MainWindow));
    static readonly RoutedUICommand CmdPaste = new RoutedUICommand("粘贴", "paste", typeof(MainWindow));
    static readonly RoutedUICommand CmdShield = new RoutedUICommand("屏蔽调试", "shield-devtools", typeof(MainWindow));
    private static readonly RoutedUICommand CmdUpdate = new RoutedUICommand("检查更新", "update", typeof(MainWindow));
    static readonly RoutedUICommand CmdHelp = new RoutedUICommand("快捷键帮助", "help", typeof(MainWindow));

    /// <summary>
    /// KeyGesture throws for some key and modifier pairs, such as a plain letter key with no
    /// modifier, and the empty catch skips that binding without letting the exception escape.
    /// </summary>
    private void Bind(RoutedUICommand cmd, Key key, ModifierKeys mod){try{ this.InputBindings.Add(new KeyBinding(cmd, new KeyGesture(key, mod))); }catch{} }
    /// <summary>
    /// The id maps to the latest action in shortcutActions, while each call adds another
    /// CommandBinding; execution goes through InvokeShortcut with both the id and the action.
    /// </summary>
    private void Wire(RoutedUICommand cmd, string id, Action act){ shortcutActions[id] = act; this.CommandBindings.Add(new CommandBinding(cmd, (s,e)=>InvokeShortcut(id, act))); }

    // ---- 旋转：qpdf 旋转后另存新 PDF；原文件尾部的贴图与参数数据一并携带 ----
    private void RotateFlow(int degrees) {
        PdfTabView t = Active(); if (t == null) return;
        if (qpdfPath == null) { MessageBox.Show(this, "未找到 qpdf（_tools\\qpdf\\...）", "旋转", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        SaveFileDialog dlg = new SaveFileDialog {
            Filter = "PDF 文件 (*.pdf)|*.pdf",
            FileName = TelsaTro.AppCore.FileNames.Safe(Path.GetFileNameWithoutExtension(t.Doc.Path) + "-旋转" + degrees + ".pdf", "旋转" + degrees + ".pdf"),
            Title = "旋转 " + degrees + "° 另存"
        };
        bool? picked = dlg.ShowDialog(this);
        // A null result (dialog closed) and false both count as a cancel.
        if (!picked.GetValueOrDefault()) return;
        // Output goes straight to the chosen file with no temporary copy; a result without an "ok"
        // key counts as failure.
        var r = TelsaTro.AppCore.PdfFileOps.Rotate(qpdfPath, t.Doc.Path, dlg.FileName, degrees);
        if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"])) {
            // This must run after the rotated file exists, since it writes into it; a null marker
            // or any exception leaves carried false, and the rotation is still reported as done.
            bool carried=false;try{var marker=TelsaTro.AppCore.MarkerTail.Read(t.Doc.Path);if(marker!=null){TelsaTro.AppCore.MarkerTail.Write(dlg.FileName,marker); carried=true;}}catch{}
            MessageBox.Show(this, "旋转完成: " + dlg.FileName + (carried ? "\n（已携带贴图与参数数据）" : ""), "旋转", MessageBoxButton.OK, MessageBoxImage.Information);
        } else MessageBox.Show(this, "旋转失败: " + (r.ContainsKey("error") ? r["error"] : "?"), "旋转", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    // ---- 压缩：qpdf 输出到临时文件，成功后复制为压缩版；原文件不改动 ----
    private void CompactFlow() {
        PdfTabView t = Active(); if (t == null) return;
        if (qpdfPath == null) { MessageBox.Show(this, "未找到 qpdf（_tools\\qpdf\\...）", "压缩", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Compaction reads the file on disk, so unsaved session edits would not reach the output.
        if (SessionHasUnsaved(t)) { SetStatus("当前文件有未保存的改动：请先「保存」或「另存为」，再导出压缩版"); return; }
        // Only the exact value "1" selects headless mode; anything else shows the dialog.
        bool headless = Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS") == "1";
        string dst;
        string suggested = TelsaTro.AppCore.FileNames.Safe(Path.GetFileNameWithoutExtension(t.Doc.Path) + "_压缩版.pdf", "压缩版.pdf");
        // Headless mode writes beside the source under the suggested name and logs
        // "compact-dialog" in place of the prompt.
        if (headless) { dst = Path.Combine(Path.GetDirectoryName(t.Doc.Path), suggested); TelsaTro.AppCore.CommandLog.Record("compact-dialog"); }
        else {
            SaveFileDialog dlg = new SaveFileDialog {
                Filter = "PDF 文件 (*.pdf)|*.pdf",
                FileName = suggested,
                Title = "另存为压缩版（qpdf 无损瘦身+线性化，原文件不改动）"
            };
            bool? s2 = dlg.ShowDialog(this);
            if (!s2.GetValueOrDefault()) return;
            dst = dlg.FileName;
        }
        string src = t.Doc.Path;
        // The temp file sits in the destination's folder, for example
        // out.pdf.compact-tmp-1a2b3c4d.pdf, using the first 8 hex digits of a new GUID, so a
        // failed qpdf run never touches dst.
        string tmp = dst + ".compact-tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pdf";
        var cr = TelsaTro.AppCore.PdfFileOps.Compact(qpdfPath, src, tmp);
        if (!cr.ContainsKey("ok") || !Convert.ToBoolean(cr["ok"])) {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch {}
            string err = cr.ContainsKey("error") ? Convert.ToString(cr["error"]) : "?";
            MessageBox.Show(this, "导出压缩版失败: " + err + "\n（原文件未改动）", "压缩", MessageBoxButton.OK, MessageBoxImage.Error);
        } else {
            // Overwrite is true, so an existing destination is replaced; if copying fails the temp
            // file is removed and the method returns before any size report.
            try { File.Copy(tmp, dst, true); File.Delete(tmp); }
            catch (Exception cpEx) { try { if (File.Exists(tmp)) File.Delete(tmp); } catch {} MessageBox.Show(this, "导出压缩版失败（原文件未改动）: " + cpEx.Message, "压缩", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            // Either size stays 0 if its FileInfo read fails.
            long o=0,n=0; try { o = new FileInfo(src).Length; n = new FileInfo(dst).Length; } catch {}
            bool carried=false; try { var marker = TelsaTro.AppCore.MarkerTail.Read(src); if (marker != null) { TelsaTro.AppCore.MarkerTail.Write(dst, marker); carried = true; } } catch {}
            // With o = 10,485,760 and n = 7,864,320 this gives 25; o of 0 yields "?", and a larger
            // output gives a negative figure.
            string saved = o > 0 ? Math.Round((1.0 - (double)n / o) * 100, 1).ToString() : "?";
            SetStatus("已导出压缩版：" + dst + "（" + (o/1048576.0).ToString("0.00") + "MB → " + (n/1048576.0).ToString("0.00") + "MB，瘦身 " + saved + "%，原文件未改动" + (carried ? "，贴图与参数数据已携带" : "") + "）");
            // Explorer opens the folder with the new file selected; a failure to launch is
            // ignored.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dst + "\""); } catch {}
        }
    }

    // ---- 工具栏溢出：按自然宽度估算，放不下时先隐藏版本徽标，再隐藏租约标签 ----
    private static double MeasureNaturalW(FrameworkElement fe) {
        // Measuring against infinite space yields the width the element wants unconstrained; a
        // null element or any exception gives 0.
        try {
            if (fe == null) return 0;
            fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return fe.DesiredSize.Width;
        } catch { return 0; }
    }

    private void UpdateToolbarOverflow() {
        try {
            if (bar1 == null || verPillBox == null || licChip == null) return;
            double avail = bar1.ActualWidth;
            // ActualWidth is 0 before the first layout, so nothing changes until the bar has a
            // width.
            if (avail <= 0) return;
            TextBlock lease = licChip.LeaseLabel;
            // 只在可见时测量并记下自然宽，隐藏后沿用记下的值
            if (verPillBox.Visibility == Visibility.Visible) { double w = MeasureNaturalW(verPillBox); if (w > 0) verPillNatW = w; }
            if (lease != null && lease.Visibility == Visibility.Visible) { double w = MeasureNaturalW(lease); if (w > 0) leaseNatW = w; }
            // Until a label has been measured once, its cached width is 0 and it adds nothing to
            // the total.
            double verW = verPillNatW > 0 ? verPillNatW : 0;
            double leaseW = leaseNatW > 0 ? leaseNatW : 0;
            double total = 0;
            // The version box and lease label count with their cached widths whatever their
            // visibility, while other children count only when visible.
            foreach (UIElement child in bar1.Children) {
                FrameworkElement fe = child as FrameworkElement;
                if (fe == null) continue;
                if (fe == verPillBox) total += verW;
                else if (lease != null && fe == lease) total += leaseW;
                else if (fe.Visibility == Visibility.Visible) total += MeasureNaturalW(fe);
            }
            // With avail 800, verW 100 and total 850, the version is hidden but 750 fits, so the
            // lease stays; at total 950 both hide, and the lease is never hidden while the version
            // shows.
            bool showVer = total <= avail;
            bool showLease = showVer || total - verW <= avail;
            bool verShown = verPillBox.Visibility == Visibility.Visible;
            bool leaseShown = lease != null && lease.Visibility == Visibility.Visible;
            // Visibility is written only when it differs, avoiding needless layout passes.
            if (verShown != showVer) verPillBox.Visibility = showVer ? Visibility.Visible : Visibility.Collapsed;
            if (lease != null && leaseShown != showLease) lease.Visibility = showLease ? Visibility.Visible : Visibility.Collapsed;
            bar1.InvalidateMeasure();
        } catch {}
    }

    // ---- 启动时把窗口尺寸收进鼠标所在屏幕的工作区，并居中 ----
    public static bool FitWindowIntoWorkArea(Rect workArea, ref double width, ref double height, ref double minWidth, ref double minHeight, out double left, out double top) {
        // Out parameters must be set before the early return.
        left = workArea.Left;
        top = workArea.Top;
        // An empty or negative work area returns false and leaves all sizes untouched.
        if (workArea.Width <= 0 || workArea.Height <= 0) return false;
        // The 16 DIP margin has a 640 by 480 floor, so on a work area under 656 DIPs wide the
        // limit can exceed the area.
        double maxW = Math.Max(640, workArea.Width - 16);
        double maxH = Math.Max(480, workArea.Height - 16);
        double newW = Math.Min(width, maxW);
        double newH = Math.Min(height, maxH);
        double newMinW = Math.Min(minWidth, maxW);
        double newMinH = Math.Min(minHeight, maxH);
        // Sizes only ever shrink; for a 1366 by 728 area a 1600 by 900 window becomes 1350 by 712,
        // with left at the area's Left plus 8.
        bool changed = newW < width || newH < height || newMinW < minWidth || newMinH < minHeight;
        width = newW;
        height = newH;
        minWidth = newMinW;
        minHeight = newMinH;
        // Centering uses the new size; when the floor makes it wider than the area, left falls
        // before the area's Left.
        left = workArea.Left + (workArea.Width - newW) / 2;
        top = workArea.Top + (workArea.Height - newH) / 2;
        return changed;
    }

    private static Rect TargetWorkAreaDip() {
        try {
            // The screen under the mouse cursor is chosen, and its WorkingArea is in physical
            // pixels.
            var vs = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Control.MousePosition);
            System.Drawing.Rectangle pixels = vs.WorkingArea;
            System.Windows.Forms.Screen ps = System.Windows.Forms.Screen.PrimaryScreen;
            // The ratio is primary physical width over WPF's primary width in DIPs, for example
            // 2560 / 1706.67 = 1.5, and it is applied to whichever screen was picked.
            double scale = (ps != null && ps.Bounds.Width > 0 && System.Windows.SystemParameters.PrimaryScreenWidth > 0)
                ? (double)ps.Bounds.Width / System.Windows.SystemParameters.PrimaryScreenWidth
                : 1.0;
            if (scale <= 0) scale = 1.0;
            return new System.Windows.Rect(pixels.X / scale, pixels.Y / scale, pixels.Width / scale, pixels.Height / scale);
        } catch {
            // Any exception falls back to the primary screen's work area.
            return SystemParameters.WorkArea;
        }
    }

    private void ApplyWorkAreaSafeStartupSize() {
        try {
            System.Windows.Rect work = TargetWorkAreaDip();
            // Properties cannot be passed by ref, so they are copied into locals first.
            double width = Width, height = Height, minWidth = MinWidth, minHeight = MinHeight;
            double left, top;
            if (!FitWindowIntoWorkArea(work, ref width, ref height, ref minWidth, ref minHeight, out left, out top)) return;
            // Minimums are lowered before Width and Height, so the smaller size is not held up by
            // the old minimums.
            MinWidth = minWidth;
            MinHeight = minHeight;
            Width = width;
            Height = height;
            // Manual placement is needed for the computed Left and Top to apply.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        } catch {}
    }

    /// <summary>
    /// Core is read from the window's clients on every access, so callers see whatever client it
    /// holds at that moment.
    /// </summary>
    private sealed class CoreProvider : IPdfCoreClientProvider {
        private readonly MainWindow w;
        public CoreProvider(MainWindow w) { this.w = w; }
        public IPdfCoreClient Core { get { return w.clients.Core; } }
    }

    public sealed partial class MigrationWindow : Window {
        /// <summary>
        /// host, srcDoc, srcSession and dst are readonly and can be assigned only in a constructor
        /// of this class; the remaining fields are mutable window state.
        /// </summary>
        private readonly MainWindow host;
        private readonly PdfDocument srcDoc;
        private readonly AnnotationSession srcSession;
        private readonly PdfTabView dst;
        private TextBlock zoomPctUi;
        private bool fitOnceDone;
        private Button btnAllUi;
        private Button btnOneUi;
        private bool migBusy;
        private BitmapImage curImg;
        private bool winLoading;
    }
}
}
