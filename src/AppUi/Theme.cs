/*
 * Builds the shared look of the tool windows. ThemeStyler rewrites the application's Talrolor.*
 * brush resources from a fixed dark colour table, or restores the light values it snapshots from
 * those resources on its first run; controls bound by resource reference follow the change.
 * TalrolorToolWindow lays out a header, a footer and a content grid. TalrolorCard supplies card
 * blocks and the two small button styles used across panels, and FolderDialog shows the WinForms
 * folder picker owned by a WPF window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    /// <summary>
    /// Applies the light or dark theme (ThemeState) to the application's Talrolor.* brushes, which
    /// every control takes by resource reference, and to a window's background.
    /// </summary>
    public static class ThemeStyler
    {
        /// <summary>
        /// Dark values as hex strings, turned into new brushes on each dark Apply; the keys also
        /// decide which resources get swapped.
        /// </summary>
        static readonly Dictionary<string, string> Dark = new Dictionary<string, string>
        {
            { "Talrolor.Brand", "#3B82F6" }, { "Talrolor.Brand50", "#172554" }, { "Talrolor.Brand100", "#1E3A8A" }, { "Talrolor.Brand200", "#1D4ED8" },
            { "Talrolor.Ink50", "#0B1220" }, { "Talrolor.Ink100", "#1E293B" }, { "Talrolor.Ink200", "#334155" }, { "Talrolor.Ink300", "#475569" },
            { "Talrolor.Ink400", "#64748B" }, { "Talrolor.Ink500", "#94A3B8" }, { "Talrolor.Ink600", "#CBD5E1" }, { "Talrolor.Ink700", "#E2E8F0" },
            { "Talrolor.Ink800", "#F1F5F9" }, { "Talrolor.Ink900", "#F8FAFC" },
            { "Talrolor.Surface", "#1E293B" }, { "Talrolor.Surface2", "#0F172A" }, { "Talrolor.WindowBg", "#0F172A" }, { "Talrolor.CanvasBg", "#111827" },
            { "Talrolor.Page", "#1E293B" }, { "Talrolor.ToolbarBg", "#1E293B" }, { "Talrolor.TabBarBg", "#0F172A" }, { "Talrolor.SideBg", "#1E293B" },
            { "Talrolor.SepBd", "#334155" }, { "Talrolor.FgDim", "#94A3B8" }, { "Talrolor.Heading", "#F8FAFC" },
            { "Talrolor.HintBg", "#422006" }, { "Talrolor.HintBd", "#854D0E" }, { "Talrolor.HintFg", "#FDE68A" },
            { "Talrolor.Danger", "#F87171" }, { "Talrolor.Success", "#4ADE80" }
        };
        /// <summary>
        /// Light values captured on the first Apply that finds an application, before any dark
        /// value is written; kept for the rest of the process.
        /// </summary>
        static Dictionary<string, object> light;

        public static void Apply(Window w)
        {
            var app = Application.Current;
            if (app != null)
            {
                var res = app.Resources;
                if (light == null)
                {
                    light = new Dictionary<string, object>();
                    // A key missing from the resources at that moment gets no light entry.
                    foreach (var k in Dark.Keys) if (res.Contains(k)) light[k] = res[k];
                }
                foreach (var kv in Dark)
                    res[kv.Key] = ThemeState.IsDark ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(kv.Value)) : (light.ContainsKey(kv.Key) ? light[kv.Key] : res[kv.Key]);
            }
            // A resource reference rather than a fixed brush, so the window background follows
            // later theme switches.
            if (w != null) w.SetResourceReference(Control.BackgroundProperty, "Talrolor.WindowBg");
        }
    }

    /// <summary>The frame of the tool windows: a header with icon, title and subtitle, the content host and a footer of buttons.</summary>
    public class TalrolorToolWindow : Window
    {
        public Grid ContentHost { get; private set; }
        public StackPanel Footer { get; private set; }

        public TalrolorToolWindow(string icon, string title, string subtitle, double w, double h)
        {
            Title = title;
            Width = w; Height = h;
            // Minimums are capped at 640×420: a 900-wide window can shrink to 640, while a
            // 500-wide one cannot shrink below 500.
            MinWidth = Math.Min(w, 640); MinHeight = Math.Min(h, 420);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "Talrolor.WindowBg");

            var root = new DockPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 14, 18, 8) };
            head.Children.Add(new TextBlock { Text = icon, FontSize = 22, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            var titles = new StackPanel();
            var t = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink900");
            var st = new TextBlock { Text = subtitle ?? "", FontSize = 11.5 };
            st.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            titles.Children.Add(t); titles.Children.Add(st);
            head.Children.Add(titles);
            DockPanel.SetDock(head, Dock.Top);
            root.Children.Add(head);

            var foot = new Border { Padding = new Thickness(18, 10, 18, 12), BorderThickness = new Thickness(0, 1, 0, 0) };
            foot.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
            // Right-aligned, so buttons added by FooterButton appear left to right in call order
            // at the window's right edge.
            Footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foot.Child = Footer;
            DockPanel.SetDock(foot, Dock.Bottom);
            root.Children.Add(foot);

            // Added last to the DockPanel with no dock, so it fills the space between header and
            // footer.
            ContentHost = new Grid { Margin = new Thickness(18, 4, 18, 8) };
            root.Children.Add(ContentHost);
            Content = root;
        }

        /// <summary>Adds a button at the right end of the footer.</summary>
        public Button FooterButton(string text, bool primary, RoutedEventHandler click)
        {
            var b = TalrolorCard.SmallButton(text, primary);
            // The left margin spaces the buttons apart; a null handler adds a button with no click
            // action.
            b.Margin = new Thickness(8, 0, 0, 0);
            b.MinWidth = 84;
            if (click != null) b.Click += click;
            Footer.Children.Add(b);
            return b;
        }
    }

    /// <summary>The card blocks and small buttons of the tool windows.</summary>
    public static class TalrolorCard
    {
        /// <summary>A card: a Grid whose row 0 is the head Border (a 3-column Grid: title, subtitle, the optional right-hand element), row 1 the body (stretched when fill).</summary>
        public static Border Make(string title, string sub, UIElement head, UIElement body, bool fill = false)
        {
            var card = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0, 0, 0, 10) };
            card.SetResourceReference(Border.BackgroundProperty, "Talrolor.Surface");
            card.SetResourceReference(Border.BorderBrushProperty, "Talrolor.Ink200");
            var outer = new Grid();
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The body row takes the remaining height, which matters only when the card is
            // stretched by fill.
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var headGrid = new Grid();
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var t = new TextBlock { Text = title ?? "", FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink800");
            headGrid.Children.Add(t);
            // The subtitle sits in the star-sized middle column and trims with an ellipsis, so a
            // long subtitle does not push the right-hand element out.
            var s = new TextBlock { Text = sub ?? "", FontSize = 11, Margin = new Thickness(8, 0, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            s.SetResourceReference(TextBlock.ForegroundProperty, "Talrolor.Ink500");
            Grid.SetColumn(s, 1);
            headGrid.Children.Add(s);
            if (head != null) { Grid.SetColumn(head, 2); if (head is FrameworkElement hf) hf.VerticalAlignment = VerticalAlignment.Center; headGrid.Children.Add(head); }
            outer.Children.Add(new Border { Child = headGrid, Margin = new Thickness(0, 0, 0, 8) });
            if (body != null)
            {
                // Without fill the body is pinned to the top instead of being stretched.
                if (!fill && body is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetRow(body, 1);
                outer.Children.Add(body);
            }
            card.Child = outer;
            if (fill) card.VerticalAlignment = VerticalAlignment.Stretch;
            return card;
        }

        public static Button SmallButton(string text, bool primary)
        {
            var b = new Button { Content = text, FontSize = 11.5, Padding = new Thickness(10, 3, 10, 3), Height = 28 };
            // The style is taken by resource reference: Talrolor.BtnPrimary for primary, otherwise
            // Talrolor.BtnToolbar.
            b.SetResourceReference(FrameworkElement.StyleProperty, primary ? "Talrolor.BtnPrimary" : "Talrolor.BtnToolbar");
            return b;
        }
    }

    /// <summary>Folder picker (WinForms FolderBrowserDialog); null when cancelled.</summary>
    public static class FolderDialog
    {
        public static string Pick(Window owner)
        {
            using (var d = new System.Windows.Forms.FolderBrowserDialog { ShowNewFolderButton = true })
            {
                // A null owner, or one without a window handle yet, gives IntPtr.Zero, and the
                // dialog then opens with no owner.
                var handle = owner != null ? new System.Windows.Interop.WindowInteropHelper(owner).Handle : IntPtr.Zero;
                // Wrapping the handle lets the WinForms dialog be modal to the WPF window.
                var result = handle != IntPtr.Zero ? d.ShowDialog(new Win32Owner(handle)) : d.ShowDialog();
                // Cancel and an empty selection both give null.
                return result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(d.SelectedPath) ? d.SelectedPath : null;
            }
        }

        /// <summary>
        /// Minimal IWin32Window adapter that carries a raw window handle.
        /// </summary>
        sealed class Win32Owner : System.Windows.Forms.IWin32Window
        {
            public Win32Owner(IntPtr h) { Handle = h; }
            public IntPtr Handle { get; private set; }
        }
    }
}
