/*
 * Shows a yes/no prompt inside a window rather than as a separate window. Confirm builds a dimmed
 * overlay holding a white card with the message and two buttons, and adds it to the Panel that
 * HostOf takes from the window's Content. SpanGrid then stretches the overlay across a Grid host
 * and raises it above its siblings. Confirm blocks in a nested dispatcher frame until a button, a
 * click on the dim area or a key closes the overlay, and then returns the choice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace TelsaTro.AppUi
{
    public static class TalrolorModal
    {
        /// <summary>
        /// Alpha 0x73 is 115 of 255, about 45% black, and Overlay35 uses 0x59, which is 89 of 255,
        /// about 35%; both let the window show through behind the card.
        /// </summary>
        public static readonly Brush Overlay45 = Freeze(new SolidColorBrush(Color.FromArgb(0x73, 0, 0, 0)));
        public static readonly Brush Overlay35 = Freeze(new SolidColorBrush(Color.FromArgb(0x59, 0, 0, 0)));
        public static readonly Brush CardWhite = Freeze(new SolidColorBrush(Colors.White));
        public static readonly Brush Ink334155 = Freeze(new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55)));
        public static readonly Brush Ink64748B = Freeze(new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)));
        public static readonly Brush Ink94A3B8 = Freeze(new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)));
        public static readonly Brush TrackE2E8F0 = Freeze(new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)));
        public static readonly Brush Brand2563EB = Freeze(new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)));
        public static readonly Brush RedE60000 = Freeze(new SolidColorBrush(Color.FromRgb(0xE6, 0, 0)));
        public static readonly FontFamily YaHei = new FontFamily("Microsoft YaHei");

        /// <summary>
        /// Freezing makes the shared static brushes read-only, so one instance can be used by many
        /// elements and from any thread; if freezing fails, the error is ignored and the brush is
        /// returned unfrozen.
        /// </summary>
        static Brush Freeze(Brush b) { try { b.Freeze(); } catch { } return b; }

        // 确认遮罩：正文 + 底部按钮；
        // ESC/遮罩/取消 = 取消；OK/回车=确定；焦点落在确定。
        public static bool Confirm(Window owner, string message, string okText = "确定", string cancelText = "取消")
        {
            // With no Panel host, or when the headless variable is "1", nothing is shown and the
            // call answers true, as if the user had confirmed.
            Panel host = HostOf(owner);
            if (host == null || Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS") == "1") return true;

            // result stays false unless close(true) runs; closed lets close act only once, so a
            // key press followed by a click cannot remove the overlay twice or change the answer.
            bool result = false;
            bool closed = false;
            // The overlay must be focusable so that it can take keyboard focus and receive the
            // PreviewKeyDown handler below.
            var overlay = new Border { Background = Overlay45, Focusable = true };
            // The card size follows the host: on a 1000-wide host MaxWidth is 860, while on a
            // 300-wide host the floor of 340 wins; MaxHeight likewise never drops below 200.
            var card = new Border
            {
                Background = CardWhite,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(24, 22, 24, 22),
                MinWidth = 340,
                MaxWidth = Math.Max(340, host.ActualWidth * 0.86),
                MaxHeight = Math.Max(200, host.ActualHeight * 0.86),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            card.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 6, Direction = 270, Opacity = 0.22 };

            var panel = new StackPanel();
            // Long messages scroll inside this viewer; 120 is held back for padding and the button
            // row, so a 700-high host gives 602 - 120 = 482, with 160 as the floor.
            var body = new ScrollViewer
            {
                MaxHeight = Math.Max(160, host.ActualHeight * 0.86 - 120),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var msg = new TextBlock
            {
                Text = message ?? "",
                FontFamily = YaHei,
                FontSize = 14,
                Foreground = Ink334155,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22.4
            };
            body.Content = msg;
            panel.Children.Add(body);

            var btns = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            var cancelBtn = new Button
            {
                Content = string.IsNullOrEmpty(cancelText) ? "取消" : cancelText,
                FontFamily = YaHei,
                FontSize = 13,
                Foreground = Ink334155,
                Background = CardWhite,
                BorderBrush = TrackE2E8F0,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 7, 18, 7),
                MinHeight = 0,
                Height = 31,
                Margin = new Thickness(0, 0, 10, 0)
            };
            var okBtn = new Button
            {
                Content = string.IsNullOrEmpty(okText) ? "确定" : okText,
                FontFamily = YaHei,
                FontSize = 13,
                Foreground = Brushes.White,
                Background = Brand2563EB,
                BorderBrush = Brand2563EB,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(18, 7, 18, 7),
                MinHeight = 0,
                Height = 31
            };
            btns.Children.Add(cancelBtn);
            btns.Children.Add(okBtn);
            panel.Children.Add(btns);
            card.Child = panel;
            overlay.Child = card;

            // PushFrame below keeps a nested message loop running on this frame; close ends that
            // loop by clearing Continue, and that lets Confirm return.
            var frame = new DispatcherFrame();
            Action<bool> close = w =>
            {
                if (closed) return;
                closed = true;
                result = w;
                try { host.Children.Remove(overlay); } catch { }
                frame.Continue = false;
            };
            cancelBtn.Click += (s, e) => close(false);
            okBtn.Click += (s, e) => close(true);
            // Only clicks whose source is the overlay itself, meaning the dimmed area around the
            // card, cancel; clicks on the card or its buttons have other sources.
            overlay.MouseLeftButtonDown += (s, e) => { if (e.OriginalSource == overlay) close(false); };
            // PreviewKeyDown tunnels, so the overlay sees Escape and Enter before any focused
            // button does; Enter therefore confirms even when Cancel has focus.
            overlay.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { close(false); e.Handled = true; }
                else if (e.Key == Key.Return) { close(true); e.Handled = true; }
            };
            host.Children.Add(overlay);
            SpanGrid(host, overlay);
            // 弹出即聚焦确定 Button
            overlay.Dispatcher.BeginInvoke(new Action(() => { try { overlay.Focus(); okBtn.Focus(); } catch { } }),
                DispatcherPriority.Input);
            // Blocks here while input and rendering are still processed, until close sets
            // frame.Continue to false.
            Dispatcher.PushFrame(frame);
            return result;
        }

        // 取出 Window.Content 的 Panel
        internal static Panel HostOf(Window owner)
        {
            // Only a window whose Content is a Panel can host the overlay; any other content gives
            // null, which Confirm treats as confirmed.
            if (owner == null) return null;
            return owner.Content as Panel;
        }

        internal static void SpanGrid(Panel host, FrameworkElement layer)
        {
            try
            {
                // The high ZIndex draws the layer above the host's other children.
                Panel.SetZIndex(layer, 10000);
                var g = host as Grid;
                if (g == null) return;
                Grid.SetRow(layer, 0);
                Grid.SetColumn(layer, 0);
                // A span must be at least 1, and a Grid with no explicit definitions reports 0,
                // hence Math.Max; for example, 3 rows and no columns give RowSpan 3 and ColumnSpan
                // 1.
                Grid.SetRowSpan(layer, Math.Max(1, g.RowDefinitions.Count));
                Grid.SetColumnSpan(layer, Math.Max(1, g.ColumnDefinitions.Count));
            }
            catch { }
        }
    }
}
