/*
 * Opens the PDF and takes the first tab of the first TabControl found in the window's visual tree.
 * It asks the window to show that tab's menu, then finds the item with the header "打开文件所在位置",
 * closes the menu and raises the item's Click event. It passes only when CommandLog then holds
 * exactly one "ctxmenu:show-in-folder" entry. Each failing step jumps to Done, where the log is
 * written, the window is closed and the application exits with 0 or 1.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    /// <summary>
    /// 标签菜单冻结回归（自检选项 --ctxprobe <pdf>）。
    /// 断言「菜单弹出 + 菜单项点击必须走通」，点击效果以 CommandLog 佐证。
    /// </summary>
    public static class CtxProbe
    {
        public static void Run(MainWindow w, string pdfPath)
        {
            int code = 0;
            var log = new StringBuilder();
            Action<string> L = s => { log.AppendLine(s); Console.WriteLine(s); };
            try
            {
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                w.OpenDocument(Path.GetFullPath(pdfPath));
                PdfTabView view = w.ActiveView;
                if (view == null) { L("CTXPROBE FAIL：无活动视口（打开失败）LastOpenError=" + w.LastOpenError); code = 1; goto Done; }
                L("CTXPROBE 打开=" + view.Doc.Path + " pages=" + view.Doc.PageCount);

                TabItem tab = null;
                try
                {
                    var tc = FindVisualChild<TabControl>(w);
                    // Only the item at index 0 of the first TabControl reached is tested, and only
                    // if it is a TabItem; any lookup exception leaves tab null and fails the run.
                    if (tc != null && tc.Items.Count > 0) tab = tc.Items[0] as TabItem;
                }
                catch { }
                if (tab == null) { L("CTXPROBE FAIL：找不到标签"); code = 1; goto Done; }

                // ① 菜单必须弹开
                bool opened = w.ShowTabMenu(tab);
                L("CTXPROBE 菜单弹开=" + opened);
                if (!opened) { L("CTXPROBE FAIL：菜单未弹开"); code = 1; goto Done; }
                // The menu is read back from the tab's Tag, so ShowTabMenu must leave the
                // ContextMenu there; a null menu makes folderItem null and fails the next step.
                var ctx = tab.Tag as ContextMenu;

                // ② 菜单项点击必须走通
                MenuItem folderItem = ctx != null
                    ? System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<MenuItem>(ctx.Items),
                        m => (m.Header as string) == "打开文件所在位置")
                    : null;
                // The item is matched by exact header text, so a header that is not a plain string
                // never matches.
                if (folderItem == null) { L("CTXPROBE FAIL：菜单项缺失"); code = 1; goto Done; }
                ctx.IsOpen = false;   // 先关菜单再点击
                folderItem.RaiseEvent(new System.Windows.RoutedEventArgs(MenuItem.ClickEvent));
                // The command log is not cleared first, so an exact count of 1 relies on no
                // earlier show-in-folder entry in this process.
                int hits = CommandLog.Count("ctxmenu:show-in-folder");
                L("CTXPROBE 点击菜单项后 CommandLog=" + hits);
                if (hits != 1) { L("CTXPROBE FAIL：菜单项点击未触发"); code = 1; }
                else L("CTXPROBE PASS：菜单弹出 + 菜单项点击有效");
            }
            catch (Exception ex) { L("CTXPROBE FAIL：异常 " + ex.Message); code = 1; }
            // This runs after every path out of the try block. A failed write is ignored so the
            // shutdown code still goes out.
        Done:
            try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ctxprobe.log"), log.ToString() + "EXIT code=" + code + "\n", new UTF8Encoding(false)); } catch { }
            try { w.Close(); } catch { }
            Application.Current.Shutdown(code);
        }

        /// <summary>
        /// Depth-first pre-order search of the visual tree: each child is tested before its subtree
        /// is searched, the first match is returned, and a null root or a tree without a match
        /// gives null.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) return default(T);
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject c = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                var hit = c as T;
                if (hit != null) return hit;
                var deep = FindVisualChild<T>(c);
                if (deep != null) return deep;
            }
            return default(T);
        }
    }
}
