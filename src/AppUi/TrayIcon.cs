/*
 * Puts an icon in the notification area with a runtime-drawn image and a context menu whose
 * entries, like a double-click, call back into the main window. Show must be called before the
 * icon appears, and Dispose hides it and then frees both the NotifyIcon and its image.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TelsaTro.AppUi
{
    /// <summary>托盘图标：双击或「显示主窗口」回到主窗口，另有「检查更新」「退出」。</summary>
    public sealed class TrayIcon : IDisposable
    {
        public static readonly string[] MenuTexts = { "显示主窗口", "检查更新", "退出" };

        private readonly NotifyIcon icon;
        private readonly Icon image;

        public TrayIcon(MainWindow w)
        {
            // Kept in a field so Dispose can free the Icon that the NotifyIcon displays.
            image = BuildTrayIcon();
            var menu = new ContextMenuStrip();
            menu.Items.Add(MenuTexts[0], null, (s, e) => w.ShowFromTray());
            // The window is brought back first so the update dialog opens over a visible window.
            menu.Items.Add(MenuTexts[1], null, (s, e) => { w.ShowFromTray(); w.ShowUpdateDialog(false); });
            // 退出 closes the window, so its Closing handler asks about unsaved tabs first.
            menu.Items.Add(MenuTexts[2], null, (s, e) => w.Close());
            icon = new NotifyIcon { Icon = image, Text = "TelsaTro", ContextMenuStrip = menu };
            icon.DoubleClick += (s, e) => w.ShowFromTray();
        }

        public void Show() { icon.Visible = true; }

        public void Dispose()
        {
            // Hides the icon before disposing, and disposes the NotifyIcon before the Icon it
            // still references.
            icon.Visible = false;
            icon.Dispose();
            image.Dispose();
        }

        /// <summary>运行时绘制的 32×32 图标：品牌色圆底 + 白色焊口圈。</summary>
        public static Icon BuildTrayIcon()
        {
            using (var bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                using (var fill = new SolidBrush(Color.FromArgb(37, 99, 235)))
                using (var pen = new Pen(Color.White, 3))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    g.FillEllipse(fill, 1, 1, 30, 30);
                    // A 3-wide ring of diameter 14 centred on the 30-wide filled disc.
                    g.DrawEllipse(pen, 9, 9, 14, 14);
                }
                // GetHicon creates an unmanaged handle that Icon.FromHandle does not own. Clone
                // gives an Icon independent of it, so the handle can be destroyed in finally.
                IntPtr h = bmp.GetHicon();
                try { return (Icon)Icon.FromHandle(h).Clone(); }
                finally { DestroyIcon(h); }
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);
    }
}
