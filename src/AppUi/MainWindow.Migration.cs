/*
 * Builds the migration window's preview and controls. Source pages render in the background into
 * an image, with a marker overlay on top; the ◀/▶ and zoom buttons drive ShowPage and SetZoom.
 * BeginLoad first reads the source file's weld annotations into the source session and then shows
 * the current page. One button migrates a typed range and the other passes every page with own
 * welds to DoMigrate. Closing the window disposes the source document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    public partial class MainWindow
    {
        // 移植窗口的界面：源页预览（叠加焊口标记）+ 翻页/缩放 + 源页范围/目标位置 + 两个移植按钮
        public sealed partial class MigrationWindow : Window
        {
            /// <summary>
            /// The overlay shares the preview's grid cell and skips hit testing, so mouse input
            /// passes through it to the scroll viewer.
            /// </summary>
            private readonly Canvas overlay = new Canvas { IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            private readonly Image preview = new Image { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            private readonly Grid previewHost = new Grid { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            private readonly ScrollViewer previewScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            private readonly TextBox srcRange = new TextBox { Width = 110, Margin = new Thickness(4, 0, 10, 0), ToolTip = "空 = 当前预览页；可填 1,3-5" };
            private readonly TextBox dstRange = new TextBox { Width = 110, Margin = new Thickness(4, 0, 10, 0), ToolTip = "空 = 目标文件当前页" };
            private readonly TextBlock pageUi = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
            private readonly TextBlock winStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 6, 10, 8) };
            /// <summary>
            /// Preview scale factor, which SetZoom keeps between 0.1 and 8.
            /// </summary>
            private double zoom = 1.0;

            /// <summary>当前预览的源页（1 起）。</summary>
            private int SrcSel { get; set; }

            public MigrationWindow(MainWindow host, PdfDocument srcDoc, AnnotationSession srcSession, PdfTabView dst)
            {
                this.host = host; this.srcDoc = srcDoc; this.srcSession = srcSession; this.dst = dst;
                // Starts on page 1, the page BeginLoad shows once loading finishes.
                SrcSel = 1;
                Title = "标注移植 — " + Path.GetFileName(srcDoc.Path);
                Width = 960; Height = 760;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                var root = new DockPanel();
                var nav = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 8, 10, 6) };
                nav.Children.Add(Btn("◀", (s, e) => ShowPage(SrcSel - 1)));
                nav.Children.Add(pageUi);
                nav.Children.Add(Btn("▶", (s, e) => ShowPage(SrcSel + 1)));
                // Each step divides or multiplies the zoom by 1.25, for example 100% → 125% →
                // 156%.
                nav.Children.Add(Btn("−", (s, e) => SetZoom(zoom / 1.25)));
                zoomPctUi = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 44, TextAlignment = TextAlignment.Center };
                nav.Children.Add(zoomPctUi);
                nav.Children.Add(Btn("+", (s, e) => SetZoom(zoom * 1.25)));
                nav.Children.Add(Btn("适应", (s, e) => FitWidth()));
                DockPanel.SetDock(nav, Dock.Top); root.Children.Add(nav);
                var bar = new WrapPanel { Margin = new Thickness(10, 6, 10, 0) };
                bar.Children.Add(new TextBlock { Text = "源页范围", VerticalAlignment = VerticalAlignment.Center });
                bar.Children.Add(srcRange);
                bar.Children.Add(new TextBlock { Text = "目标位置", VerticalAlignment = VerticalAlignment.Center });
                bar.Children.Add(dstRange);
                btnOneUi = Btn("按范围移植", (s, e) => DoRange());
                btnAllUi = Btn("整本移植（同页码）", (s, e) => DoMigrate(WeldPages(), null, true));
                bar.Children.Add(btnOneUi); bar.Children.Add(btnAllUi);
                // The status line is docked before the bar, so it sits below the bar at the
                // bottom, and the scroll viewer added last fills the remaining space.
                DockPanel.SetDock(winStatus, Dock.Bottom); root.Children.Add(winStatus);
                DockPanel.SetDock(bar, Dock.Bottom); root.Children.Add(bar);
                previewHost.Children.Add(preview); previewHost.Children.Add(overlay);
                previewScroll.Content = previewHost;
                root.Children.Add(previewScroll);
                Content = root;
                // Disposes the source document on close and ignores any exception from Dispose.
                Closed += delegate { try { srcDoc.Dispose(); } catch { } };
            }

            private static Button Btn(string text, RoutedEventHandler click)
            {
                var b = new Button { Content = text, Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(8, 2, 8, 2) };
                b.Click += click;
                return b;
            }

            private void SetWin(string text) { winStatus.Text = text; }

            // 源文件中有本程序焊口的页
            private List<int> WeldPages()
            {
                // Pages that carry own (non-External) annotations, each listed once, in ascending
                // order.
                return srcSession.Annos.Where(a => a != null && !a.External).Select(a => a.Page).Distinct().OrderBy(p => p).ToList();
            }

            /// <summary>后台读取源文件的焊口数据，读完显示第一页。</summary>
            public void BeginLoad()
            {
                // winLoading stays true while the background read runs and is cleared on the UI
                // thread afterwards.
                winLoading = true;
                SetWin("正在读取源文件焊口数据…");
                Task.Run(() =>
                {
                    string err = null;
                    // An exception becomes the status error text; the page is shown either way.
                    try { AnnoLoader.LoadInto(srcSession, srcDoc.Path, srcDoc.PageCount, host.clients.Annot, host.clients.KernelBinDir, srcDoc); }
                    catch (Exception ex) { err = ex.Message; }
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        winLoading = false;
                        int n = srcSession.Annos.Count(a => a != null && !a.External);
                        SetWin(err != null ? "读取源文件焊口失败：" + err : "源文件共 " + srcDoc.PageCount + " 页，焊口 " + n + " 道（有焊口 " + WeldPages().Count + " 页）");
                        ShowPage(SrcSel);
                    }));
                });
            }

            private void ShowPage(int p)
            {
                // Out-of-range requests are ignored, so ◀ on page 1 and ▶ on the last page do
                // nothing.
                if (p < 1 || p > srcDoc.PageCount) return;
                SrcSel = p;
                pageUi.Text = p + " / " + srcDoc.PageCount;
                var annot = host.clients.Annot;
                string path = srcDoc.Path;
                Task.Run(() =>
                {
                    Dictionary<string, object> r = null;
                    // A render exception leaves r null, which the check below reports as a failed
                    // preview.
                    try { r = annot.RenderPage(path, p, 1.5, 85); } catch { }
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A newer page was requested while this one rendered, so this stale result
                        // is dropped.
                        if (p != SrcSel) return;
                        if (r == null || !r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"]) || !r.ContainsKey("dataUrl")) { SetWin("预览渲染失败：第 " + p + " 页"); return; }
                        string b64 = Convert.ToString(r["dataUrl"]);
                        // Strips the data-URL prefix up to the first comma; a string without a
                        // comma is decoded as it is.
                        int comma = b64.IndexOf(',');
                        var bi = new BitmapImage();
                        // OnLoad reads the whole stream during EndInit, and Freeze makes the
                        // bitmap read-only.
                        bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.StreamSource = new MemoryStream(Convert.FromBase64String(comma >= 0 ? b64.Substring(comma + 1) : b64));
                        bi.EndInit(); bi.Freeze();
                        curImg = bi;
                        preview.Source = bi; preview.Width = bi.PixelWidth; preview.Height = bi.PixelHeight;
                        DrawOverlay(bi, p);
                        // The first rendered page is fitted to the viewport width; later pages
                        // reapply the current zoom.
                        if (!fitOnceDone) { fitOnceDone = true; FitWidth(); } else SetZoom(zoom);
                    }));
                });
            }

            private void FitWidth()
            {
                // Needs a rendered image and a laid-out viewport; before layout, ViewportWidth is
                // 0 and nothing happens.
                if (curImg == null || previewScroll.ViewportWidth <= 0) return;
                // Example: a 1204 px viewport and a 2400 px image give a zoom of 0.5; the 4 px
                // margin keeps the scaled image inside the viewport.
                SetZoom((previewScroll.ViewportWidth - 4) / curImg.PixelWidth);
            }

            private void SetZoom(double z)
            {
                zoom = Math.Max(0.1, Math.Min(8, z));
                // A LayoutTransform changes the host's measured size, so the scroll viewer's
                // scrollbars follow the zoom, and the overlay scales together with the image.
                previewHost.LayoutTransform = new ScaleTransform(zoom, zoom);
                zoomPctUi.Text = Math.Round(zoom * 100) + "%";
            }
        }
    }
}
