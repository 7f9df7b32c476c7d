/*
 * Builds a fixed-size tool window with a progress bar, a page and percentage line, and a cancel
 * button. A caller updates it through Tick and polls Cancelled to learn whether the user asked to
 * stop. The cancel click only sets the flag and disables the button, so stopping the work and
 * closing the window are left to the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TelsaTro.AppUi
{
    /// <summary>贴图进度窗口；可取消，取消标志经 Cancelled 读取。</summary>
    internal sealed class TietuProgressWindow : Window
    {
        private readonly ProgressBar bar;
        private readonly TextBlock pct;
        private readonly Button cancelBtn;
        /// <summary>
        /// Volatile, so a read of Cancelled from a thread other than the UI thread sees the value
        /// set by the click handler.
        /// </summary>
        private volatile bool cancelled;

        public bool Cancelled { get { return cancelled; } }

        public TietuProgressWindow(Window owner, int total)
        {
            Title = "正在生成贴图…"; Width = 420; Height = 160;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            if (owner != null) Owner = owner;
            var sp = new StackPanel { Margin = new Thickness(16) };
            Content = sp;
            sp.Children.Add(new TextBlock { Text = "请稍候，正在逐页寻找空白位置并生成表格图片", FontSize = 12, TextWrapping = TextWrapping.Wrap });
            // Maximum is kept at least 1, so a total of 0 still gives a valid range.
            bar = new ProgressBar { Height = 14, Minimum = 0, Maximum = Math.Max(1, total) };
            sp.Children.Add(bar);
            pct = new TextBlock { Text = "第 0 / " + total + " 页（0%）", FontSize = 12, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
            sp.Children.Add(pct);
            cancelBtn = new Button { Content = "取消（已贴上的保留）", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(6, 4, 6, 4) };
            cancelBtn.SetResourceReference(FrameworkElement.StyleProperty, "Talrolor.BtnToolbar");
            cancelBtn.Click += (s, e) => { cancelled = true; cancelBtn.IsEnabled = false; cancelBtn.Content = "正在停止…（已贴上的保留）"; };
            sp.Children.Add(cancelBtn);
            SetResourceReference(BackgroundProperty, "Talrolor.WindowBg");
            // A theming failure is swallowed so the window still opens unstyled.
            try { ThemeStyler.Apply(this); } catch { }
        }

        /// <summary>汇报进度。</summary>
        public void Tick(int pagesDone, int pagesTotal, int stkCount, int page)
        {
            int t = Math.Max(1, pagesTotal);
            // The divisor is at least 1 and the result is rounded and capped at 100; for example,
            // 3 of 7 pages gives 300/7 = 42.86, shown as 43%.
            double v = Math.Min(100, Math.Round(pagesDone * 100.0 / t));
            bar.Value = pagesDone;
            // The block count and current-page parts are appended only when their values are
            // positive.
            pct.Text = "第 " + pagesDone + " / " + t + " 页（" + (int)v + "%）" + (stkCount > 0 ? " · 已生成 " + stkCount + " 块" : "") + (page > 0 ? " · 当前第 " + page + " 页" : "");
        }
    }
}
