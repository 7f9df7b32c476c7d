/*
 * Status text block that raises Changed when its text is set to a new value, and also when Push
 * repeats the current text, so subscribers see every push.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TelsaTro.AppUi
{
    /// <summary>状态文字：文字变了（或重复推送同一文字）时通知订阅方。</summary>
    public sealed class StatusTextBlock : System.Windows.Controls.TextBlock
    {
        public event Action<string> Changed;

        static StatusTextBlock()
        {
            System.Windows.Controls.TextBlock.TextProperty.OverrideMetadata(typeof(StatusTextBlock), new FrameworkPropertyMetadata((object)null, FrameworkPropertyMetadataOptions.AffectsMeasure, new PropertyChangedCallback(OnTextChanged)));
        }

        public void Push(string text)
        {
            string t = text ?? "";
            // Setting Text to an equal value does not fire the property callback, so a repeated
            // push raises Changed directly; null becomes an empty string.
            if (string.Equals(Convert.ToString(Text), t, StringComparison.Ordinal)) { if (Changed != null) Changed(t); }
            else Text = t;
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            StatusTextBlock sb = d as StatusTextBlock;
            if (sb != null && sb.Changed != null) sb.Changed(Convert.ToString(e.NewValue));
        }
    }
}
