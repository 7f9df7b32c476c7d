/*
 * Runs a weld-marker conversion of a PDF from a WPF window, with a progress card over the window's
 * host grid while the work runs off the UI thread. Run picks a source file and scans it in a
 * background task. It then returns to the UI thread to check whether anything is convertible and
 * where to save, runs the write in a second background task, and reports through the status
 * callback. Both background stages report through one throttled progress delegate that feeds
 * WeldProgressOverlay.Set and an optional tap. A static busy flag and a shared done action allow
 * one run at a time and restore the button and overlay when a run ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TelsaTro.TalrolorClients;
using TelsaTro.AppCore;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Effects;
namespace TelsaTro.AppUi
{
    // 焊口转换内置进度浮层：覆盖宿主主区，条=写入阶段进度，由真实流水线驱动。
    public sealed class WeldProgressOverlay
    {
        /// <summary>
        /// owner may be null; HasUi is then false and no visuals are ever built, while LastMessage
        /// and LastPct are still recorded.
        /// </summary>
        readonly Window owner;
        Border overlay;
        TextBlock msgTb, pctTb;
        ColumnDefinition fillCol, restCol;
        /// <summary>
        /// hidden starts true, so Set before any Show only updates LastPct and LastMessage; the
        /// card, text blocks and both columns exist only after a Show that found a host.
        /// </summary>
        bool hidden = true;

        // 显示态（抬到此处，供测试环境无 UI 句柄时断言）
        public string LastMessage = "";
        public int LastPct = 0;

        public WeldProgressOverlay(Window owner) { this.owner = owner; }

        /// <summary>
        /// True only when there is an owner and TalrolorModal.HostOf finds a host panel for it.
        /// </summary>
        public bool HasUi { get { return owner != null && TalrolorModal.HostOf(owner) != null; } }

        public void Show(string msg)
        {
            LastMessage = msg ?? ""; LastPct = 0;
            if (!HasUi) return;
            var host = TalrolorModal.HostOf(owner);
            // Removes any card left from an earlier Show, so repeated calls do not stack overlays
            // on the host.
            Hide();
            overlay = new Border { Background = TalrolorModal.Overlay35 };
            var card = new Border
            {
                Background = TalrolorModal.CardWhite, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(28, 22, 28, 22), MinWidth = 340,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect{ Color = Colors.Black, BlurRadius = 40, ShadowDepth = 10, Direction = 270, Opacity = 0.25 }
            };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "焊口转换", FontFamily = TalrolorModal.YaHei, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0x1e, 0x29, 0x3b)), Margin = new Thickness(0,0,0,12) });
            msgTb = new TextBlock { Text = string.IsNullOrEmpty(msg) ? "正在转换…" : msg, FontFamily = TalrolorModal.YaHei, FontSize = 12, Foreground = TalrolorModal.Ink64748B, Margin = new Thickness(0,0,0,10), TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(msgTb);
            // 进度条
            var track = new Grid { Height = 8, Background = TalrolorModal.TrackE2E8F0 };
            // The clip rectangle is far wider than any card, so only its rounded 4-pixel corners
            // take effect, giving the track rounded ends.
            track.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 10000, 8)) { RadiusX = 4, RadiusY = 4 };
            // The fill and rest columns are star-sized and always sum to 100, so the fill weight
            // is the percentage: Set at 37 gives 37* and 63*, which is 37% of the track width.
            fillCol = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            restCol = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
            track.ColumnDefinitions.Add(fillCol); track.ColumnDefinitions.Add(restCol);
            var fill = new Border { Background = TalrolorModal.RedE60000, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            Grid.SetColumn(fill, 0);
            track.Children.Add(fill);
            panel.Children.Add(track);
            pctTb = new TextBlock { Text = "0%", FontFamily = TalrolorModal.YaHei, FontSize = 12, Foreground = TalrolorModal.Ink94A3B8, Margin = new Thickness(0,8,0,0), HorizontalAlignment = HorizontalAlignment.Right };
            panel.Children.Add(pctTb);
            card.Child = panel;
            overlay.Child = card;
            host.Children.Add(overlay);
            // hidden is cleared only after the visuals are attached to the host, so Set starts
            // drawing from this point.
            TalrolorModal.SpanGrid(host, overlay);
            hidden = false;
        }

        public void Set(int pct, string msg = null)
        {
            // Clamps to 0..100 before storing, so Set(150) shows 100% and Set(-5) shows 0%, and
            // the rest column never gets a negative weight.
            LastPct = Math.Max(0, Math.Min(100, pct));
            if (msg != null) LastMessage = msg;
            // fillCol is assigned only by a Show that passed HasUi, so owner is non-null past this
            // check.
            if (hidden || fillCol == null) return;
            var d = owner.Dispatcher;
            // Off the UI thread, the same call is queued on the owner's dispatcher with the
            // original arguments and this pass returns; a failing BeginInvoke is ignored.
            if (!d.CheckAccess()) { try { d.BeginInvoke((Action)(() => Set(pct, msg))); } catch { } return; }
            fillCol.Width = new GridLength(LastPct, GridUnitType.Star);
            restCol.Width = new GridLength(100 - LastPct, GridUnitType.Star);
            if (pctTb != null) pctTb.Text = LastPct + "%";
            if (msg != null && msgTb != null) msgTb.Text = msg;
        }

        public void Hide()
        {
            // hidden is set before the null check, so later Set calls stop drawing even when no
            // card was ever built.
            hidden = true;
            if (overlay == null) return;
            var host = TalrolorModal.HostOf(owner);
            try { if (host != null) host.Children.Remove(overlay); } catch { }
            overlay = null;
        }
    }

    // 焊口转换 UI 流程：
    //   - 进度浮层（overlay）：条 + 阶段文字，由真实流水线驱动
    //   - 转换按钮禁用「转换中…」，结束后恢复
    //   - 扫描与写入分离：先 Scan 拿 welds，无可转换焊口早退（不弹保存框）；有则弹保存框；
    //     保存由 Convert 复用同一份 scan 写出，输出不得与源文件相同。
    public static class WeldConvertUi
    {
        /// <summary>
        /// Set at the start of Run and cleared only by its done action, so a path that skips done
        /// leaves every later Run refused with a wait message.
        /// </summary>
        static bool busy;

        // activePath 当前预览文件；coreProvider 用时求值；status 标签钩子
        // btn 仅用于转换中禁用与文案回填（可为 null）。progressTap 镜像进度（测试枚举用）。
        public static void Run(Window owner, Button btn, string activePath, Func<IPdfCoreClient> coreProvider, Action<string, int> status, Action<int, string> progressTap = null)
        {
            if (busy) { status("正在转换，请稍候…", 2500); return; }
            busy = true;
            // The button's caption is saved before it is replaced with the in-progress text, so
            // done can restore it.
            string oldText = btn != null ? Convert.ToString(btn.Content) : "";
            if (btn != null) { btn.IsEnabled = false; btn.Content = "转换中…"; }

            // In headless mode, or when TALROLOR_WC_SRC or TALROLOR_WC_OUT is set, the matching
            // dialog is skipped. This lets the flow run without user input.
            bool headless = System.Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS") == "1";
            string srcOverride = System.Environment.GetEnvironmentVariable("TALROLOR_WC_SRC");
            string outOverride = System.Environment.GetEnvironmentVariable("TALROLOR_WC_OUT");
            var overlay = new WeldProgressOverlay(owner);
            // With no owner the application's dispatcher is used; the overlay then has no host and
            // only records its state.
            var disp = owner != null ? owner.Dispatcher : System.Windows.Application.Current.Dispatcher;
            long lastUiProg = 0;
            Action<int, string> prog = (int p, string m) =>
            {
                // ① 节流派到 UI 线程刷新条 ② 镜像进度（测试枚举用）
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // UI refreshes are limited to one per 100 ms, and lastUiProg starts at 0 so the
                // first report always passes. Reports at 0, 50 and 120 ms draw only the first and
                // third, while progressTap still receives all three.
                if (now - lastUiProg >= 100)
                {
                    lastUiProg = now;
                    disp.BeginInvoke((Action)(() =>
                    {
                        try { overlay.Set(p, m); } catch { }
                    }));
                }
                if (progressTap != null) { try { progressTap(p, m); } catch { } }
            };

            // The tap gets the starting state directly because Show does not go through prog.
            overlay.Show("正在读取文件…"); if (progressTap != null) { try { progressTap(0, "正在读取文件…"); } catch { } }

            // Exit step called on each early return, on completion and in both catch blocks: hides
            // the card, re-enables the button with its saved caption and clears busy.
            Action done = () =>
            {
                try { overlay.Hide(); } catch { }
                if (btn != null) { btn.IsEnabled = true; btn.Content = oldText; }
                busy = false;
            };

            try
            {
                // 源选择（headless 或 env 源覆盖时不弹打开框，缺省用当前预览文件）
                string src;
                if (headless || !string.IsNullOrEmpty(srcOverride))
                {
                    // Without a source override, the source falls back to activePath.
                    src = !string.IsNullOrEmpty(srcOverride) ? srcOverride : System.Environment.GetEnvironmentVariable("TALROLOR_WC_SRC");
                    if (string.IsNullOrEmpty(src)) src = activePath;
                }
                else
                {
                    var dlg = new OpenFileDialog { Filter = "PDF 文件|*.pdf", Multiselect = false, Title = "选择要转换的 PDF 文件" };
                    // Cancelling the open dialog ends the run through done with no status message.
                    if (dlg.ShowDialog(owner) != true) { done(); return; }
                    src = dlg.FileName;
                }
                if (string.IsNullOrEmpty(src) || !File.Exists(src))
                {
                    status("请先选择要转换的 PDF", 4000); done(); return;
                }

                double mb = 0;
                // Size in MiB, left at 0 if the file cannot be read. A 200,000,000-byte file gives
                // about 190.7, which is at least 150, so the message shows 191 MB and a longer
                // wait.
                try { mb = new FileInfo(src).Length / 1048576.0; } catch { }
                prog(2, mb >= 150 ? "文件 " + Math.Round(mb) + " MB（大文件，转换约需 1~3 分钟）…" : "正在读取文件…（大文件请稍候）");

                // ② 后台扫描 → 回 UI 收尾（扫描与写入分离）
                try { SaveLog.Write(new Dictionary<string, object> { { "ev", "wc-ui-start" }, { "src", src }, { "mb", Math.Round(mb, 1) } }); } catch { }
                // The scan runs off the UI thread and its exceptions are caught into scanErr,
                // because the outer try only covers the synchronous part of Run.
                Task.Run(() =>
                {
                    Dictionary<string, object> scan = null;
                    string scanErr = "";
                    var swS = System.Diagnostics.Stopwatch.StartNew();
                    try { scan = WeldConvertCore.Scan(src, prog); }
                    catch (Exception e) { scanErr = e.Message; }
                    swS.Stop();
                    try { SaveLog.Write(new Dictionary<string, object> { { "ev", "wc-ui-scan-ms" }, { "ms", swS.ElapsedMilliseconds } }); } catch { }
                    // 收尾回 UI 线程（按钮/浮层/保存框均 UI 线程）
                    disp.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            // A thrown error, a null result or a result whose ok entry is not
                            // truthy all count as failure; the thrown message is preferred over
                            // the result's error entry.
                            if (scanErr.Length > 0 || scan == null || !KernelTool.Truthy(scan, "ok"))
                            {
                                status("转换失败：" + (scanErr.Length > 0 ? scanErr : ErrOf(scan)), 7000);
                                try { SaveLog.Write(new Dictionary<string, object> { { "ev", "wc-ui-scan-fail" }, { "err", scanErr.Length > 0 ? scanErr : ErrOf(scan) } }); } catch { }
                                done(); return;
                            }
                            // A welds entry of any type other than List<Dictionary<string,
                            // object>> reads as null and counts as zero.
                            var wlds = scan.ContainsKey("welds") ? scan["welds"] as List<Dictionary<string, object>> : null;
                            int total = wlds != null ? wlds.Count : 0;
                            // 任一钩子非空才继续（圆泡 welds 或 编号型 nativeAnnos 至少一种）
                            var natAnnos = scan.ContainsKey("nativeAnnos") ? scan["nativeAnnos"] as List<Dictionary<string, object>> : null;
                            int natTotal = natAnnos != null ? natAnnos.Count : 0;
                            // Returns before any save dialog when neither list has entries.
                            if (total == 0 && natTotal == 0)
                            {
                                status("没有找到可转换的焊口标识（圆泡+编号型）", 5000);
                                done(); return;
                            }

                            // ③ 保存框 → 用户决定保存位置再写入，转换按钮保持「转换中…」
                            // 显式 env 输出覆盖或 headless：跳过保存框、直接写到覆盖路径（缺省为源目录下 -welded.pdf）。
                            string outPath;
                            if (headless || !string.IsNullOrEmpty(outOverride))
                            {
                                outPath = !string.IsNullOrEmpty(outOverride) ? outOverride : System.Environment.GetEnvironmentVariable("TALROLOR_WC_OUT");
                                // The default output goes beside the source: the source name
                                // without extension plus -welded.pdf, passed through
                                // FileNames.Safe with welded.pdf as fallback.
                                if (string.IsNullOrEmpty(outPath)) outPath = Path.Combine(Path.GetDirectoryName(src) ?? "", FileNames.Safe(Path.GetFileNameWithoutExtension(src) + "-welded.pdf", "welded.pdf"));
                            }
                            else
                            {
                                // Progress moves to 47 before the dialog, so the card shows the
                                // scan as finished while the user picks a path.
                                prog(47, "正在准备写入…");
                                string srcDir = ""; try { srcDir = Path.GetDirectoryName(src) ?? ""; } catch { }
                                var save = new SaveFileDialog
                                {
                                    Filter = "PDF 文件|*.pdf",
                                    FileName = FileNames.Safe(Path.GetFileNameWithoutExtension(src) + "-welded.pdf", "welded.pdf"),
                                    Title = "转换后的文件另存为（默认在源文件同一目录）"
                                };
                                // The dialog opens in the source folder only when that folder
                                // exists; any error leaves the dialog's default folder.
                                try { if (Directory.Exists(srcDir)) save.InitialDirectory = srcDir; } catch { }
                                if (save.ShowDialog(owner) != true) { done(); return; }  // 用户取消（关闭浮层）
                                outPath = save.FileName;
                            }

                            // 输出路径与源路径相同时拒绝写入，保护源图纸。
                            try
                            {
                                // Paths are compared after full resolution and without case, so a
                                // relative or differently cased spelling of the source is still
                                // refused; if resolving throws, the check is skipped and writing
                                // goes ahead.
                                if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(outPath), StringComparison.OrdinalIgnoreCase))
                                {
                                    status("转换失败：输出文件不能与源文件相同", 7000);
                                    done(); return;
                                }
                            }
                            catch { }

                            prog(50, "正在写入焊口…（大文件请稍候）");

                            // The write runs in a second background task and hands Convert the
                            // same scan result, so the file is not scanned again; coreProvider is
                            // only called here, on that background thread.
                            Task.Run(() =>
                            {
                                Dictionary<string, object> r = null;
                                string convErr = "";
                                try
                                {
                                    var cli = coreProvider != null ? coreProvider() : null;
                                    var swC = System.Diagnostics.Stopwatch.StartNew();
                                    // Elapsed time is logged only when Convert returns; a throw
                                    // goes straight to the catch.
                                    r = WeldConvertCore.Convert(src, outPath, cli, prog, scan);
                                    swC.Stop();
                                    try { SaveLog.Write(new Dictionary<string, object> { { "ev", "wc-ui-conv-ms" }, { "ms", swC.ElapsedMilliseconds } }); } catch { }
                                }
                                catch (Exception e) { convErr = e.Message; }
                                // 收尾回 UI 线程（toast + 按钮/浮层恢复）
                                disp.BeginInvoke((Action)(() =>
                                {
                                    try { SaveLog.Write(new Dictionary<string, object> { { "ev", "wc-ui-done" }, { "ok", r != null && KernelTool.Truthy(r, "ok") }, { "err", convErr } }); } catch { }
                                    if (convErr.Length > 0) { status("保存失败：" + convErr, 7000); done(); return; }
                                    if (r != null && KernelTool.Truthy(r, "ok"))
                                    {
                                        // welds and kept default to 0 when missing; with 12
                                        // converted and 3 kept, the message reports 15 in total.
                                        int cv = Convert.ToInt32(r.ContainsKey("welds") ? r["welds"] : 0);
                                        int kp = Convert.ToInt32(r.ContainsKey("kept") ? r["kept"] : 0);
                                        status("✅ 焊口转换完成：转换 " + cv + " 个 / 保留 " + kp + " 个 / 共 " + (cv + kp) + " 个焊口，已保存 " + Path.GetFileName(outPath), 9000);
                                        // 写完在资源管理器定位目标文件
                                        try { Process.Start("explorer.exe", "/select,\"" + outPath + "\""); } catch { }
                                    }
                                    else
                                    {
                                        status("保存失败：" + ErrOf(r), 7000);
                                    }
                                    done();
                                }));
                            });
                        }
                        catch (Exception e2)
                        {
                            // Catches errors thrown on the UI thread during the scan follow-up,
                            // such as from the save dialog, so the run still reaches done.
                            status("转换失败：" + (e2 != null ? e2.Message : "未知错误"), 7000);
                            done();
                        }
                    }));
                });
            }
            catch (Exception e)
            {
                // Covers only failures before the scan task is queued, such as from the open
                // dialog.
                status("转换失败：" + (e != null ? e.Message : "未知错误"), 7000);
                done();
            }
        }

        static string ErrOf(Dictionary<string, object> d)
        {
            // Falls back to a generic unknown-error text when the dictionary is null, has no error
            // entry, holds a null value there, or the conversion throws.
            try { return d != null && d.ContainsKey("error") && d["error"] != null ? Convert.ToString(d["error"]) : "未知错误"; }
            catch { return "未知错误"; }
        }
    }
}
