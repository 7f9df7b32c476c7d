using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    /// <summary>
    /// 真实滚轮复现（--realwheel）：与 ScrollNextRepro 同题，但用 user32 mouse_event 发系统滚轮，
    /// 走完整的输入路由。连续模式下向下滚若干格：滚动位置须增加、当前页随之前进；再向上滚回首页。
    /// 单页模式下滚到页底再向下滚：翻到下一页（PdfTabView.OnWheel 的页边翻页）。
    /// 结果写 realwheel.log，退出码 0/1。窗口须在前台、光标可移到视口上。
    /// </summary>
    public static class RealWheelRepro
    {
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);
        const uint MOUSEEVENTF_WHEEL = 0x0800;

        public static void Run(MainWindow w, string pdfPath)
        {
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "realwheel.log");
            var log = new StringBuilder();
            int pass = 0, fail = 0;
            Action<bool, string> A = delegate(bool b, string s) { if (b) pass++; else fail++; log.AppendLine((b ? "  [PASS] " : "  [FAIL] ") + s); };
            w.Closed += delegate
            {
                log.AppendLine("REALWHEEL DONE pass=" + pass + " fail=" + fail);
                try { File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(false)); } catch { }
                Application.Current.Shutdown(fail == 0 && pass > 0 ? 0 : 1);
            };
            try
            {
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                w.OpenDocument(Path.GetFullPath(pdfPath));
                PdfTabView v = w.ActiveView;
                if (v == null || v.Doc.PageCount < 3) { A(false, "需要至少 3 页的样本：" + w.LastOpenError); w.Close(); return; }
                v.SetMode(ViewMode.Continuous);
                w.Activate();
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                var scroll = (ScrollViewer)typeof(PdfTabView).GetField("scroll", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(v);
                Point c = scroll.PointToScreen(new Point(scroll.ActualWidth / 2, scroll.ActualHeight / 2));
                SetCursorPos((int)c.X, (int)c.Y);
                double off0 = scroll.VerticalOffset;
                for (int i = 0; i < 30; i++) { mouse_event(MOUSEEVENTF_WHEEL, 0, 0, -120, UIntPtr.Zero); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(60)); }
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(500));
                A(scroll.VerticalOffset > off0, "系统滚轮向下：滚动位置 " + Math.Round(off0) + " → " + Math.Round(scroll.VerticalOffset));
                A(v.Doc.View.CurrentPage > 1, "滚过页底后当前页前进到第 " + v.Doc.View.CurrentPage + " 页");
                for (int i = 0; i < 60 && scroll.VerticalOffset > 0; i++) { mouse_event(MOUSEEVENTF_WHEEL, 0, 0, 120, UIntPtr.Zero); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(60)); }
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(500));
                A(v.Doc.View.CurrentPage == 1, "向上滚回顶部：第 " + v.Doc.View.CurrentPage + " 页");
                v.SetMode(ViewMode.Single);
                v.GotoPage(1, false);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(800));
                scroll.ScrollToEnd();
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300));
                // Spaced wider than the view's 250 ms flip guard.
                for (int i = 0; i < 10 && v.Doc.View.CurrentPage == 1; i++) { mouse_event(MOUSEEVENTF_WHEEL, 0, 0, -120, UIntPtr.Zero); GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(300)); }
                A(v.Doc.View.CurrentPage == 2, "单页模式：页底向下滚 → 翻到第 " + v.Doc.View.CurrentPage + " 页");
            }
            catch (Exception e) { A(false, "异常 " + e.Message); }
            w.Close();
        }
    }
}
