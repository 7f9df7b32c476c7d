/*
 * Lets the user move weld markers ("焊口") from pages of the source document onto pages of a second,
 * destination document, and draws those markers over the source-page preview. DrawOverlay turns
 * each source annotation into canvas shapes scaled to the preview bitmap. DoRange turns the two
 * range text boxes into page lists and passes them to DoMigrate. DoMigrate runs in a fixed order:
 * busy checks, page-size lookup, a non-destructive CloneCore.PreviewMigration, a confirmation
 * through Confirm, and only then CloneCore.MigrateWelds. The migBusy flag and the two buttons stay
 * locked from the preview until the commit finishes, so a second click cannot start a second
 * migration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    public partial class MainWindow
    {
        /// <summary>Independent clone-migration window (X-range + page-count ranges vs a
        /// second file's ranges).</summary>
        public sealed partial class MigrationWindow : Window
        {
            private void DrawOverlay(BitmapImage bi, int p)
            {
                // The overlay is cleared and shrunk to zero size first, and only gets the bitmap's
                // size on the last step of the try block. Any early return or swallowed exception
                // therefore leaves it empty and taking no space.
                overlay.Children.Clear();
                overlay.Width = 0; overlay.Height = 0;
                // Test hook: TALROLOR_MIG_OVERLAY=0 disables the marker overlay so real-input
                // scenarios (O/P family) can drag the full preview surface; default behavior
                // (host + clone-preview windows) is unchanged.
                if (Environment.GetEnvironmentVariable("TALROLOR_MIG_OVERLAY") == "0") return;
                try
                {
                    // Bitmaps narrower than 8 px are treated as not yet rendered and get no
                    // markers.
                    if (srcSession == null || bi == null || bi.PixelWidth < 8) return;
                    // If PageInfo throws, or reports a width of 1 or less, the page width falls
                    // back to 1, so a failed lookup still gives a usable divisor.
                    double pageW = 1; try { var inf = srcDoc.PageInfo(p); pageW = inf.W > 1 ? inf.W : 1; } catch { }
                    if (pageW < 1) return;
                    double vw = bi.PixelWidth;
                    // A session scale of 0.1 or less is treated as unset and replaced with 1.2.
                    double s = srcSession.Scale > 0.1 ? srcSession.Scale : 1.2;
                    // Worked example: a 1428 px wide bitmap of a 595 pt page at scale 1.2 gives kd
                    // = 1428 / 595 / 1.2 = 2.0. A bubble stored at (100, 50) is then drawn at
                    // canvas (200, 100).
                    double kd = vw / pageW / s; // canvas-px → PDF-pt
                    foreach (AppAnno a in srcSession.Annos)
                    {
                        // External annotations and those belonging to other pages are skipped, so
                        // only this page's own markers are drawn.
                        if (a == null || a.External || a.Page != p) continue;
                        double cx = a.BubbleX * kd, cy = a.BubbleY * kd;
                        // Size is a diameter, so it is halved into a radius. The radius is kept at
                        // 2 px or more, and the stroke at 1 px or more, so tiny markers stay
                        // visible.
                        double rad = Math.Max(a.Size * kd / 2.0, 2);
                        double sw = Math.Max(a.LineWidth * kd, 1);
                        string col = string.IsNullOrEmpty(a.Color) ? "#E60000" : a.Color;
                        Brush br;
                        // An empty colour falls back to red, and a colour string that
                        // BrushConverter cannot parse also becomes red instead of aborting the
                        // whole overlay.
                        try { br = (Brush)new BrushConverter().ConvertFromString(col); } catch { br = Brushes.Red; }
                        // Only the "rect" and "square" border styles get a square outline; every
                        // other value, including null, is drawn as a circle.
                        if (a.BorderStyle == "rect" || a.BorderStyle == "square")
                        {
                            var r = new Rectangle { Width = rad * 2, Height = rad * 2, Stroke = br, StrokeThickness = sw };
                            Canvas.SetLeft(r, cx - rad); Canvas.SetTop(r, cy - rad);
                            overlay.Children.Add(r);
                        }
                        else
                        {
                            var e = new Ellipse { Width = rad * 2, Height = rad * 2, Stroke = br, StrokeThickness = sw };
                            Canvas.SetLeft(e, cx - rad); Canvas.SetTop(e, cy - rad);
                            overlay.Children.Add(e);
                        }
                        // A leader whose end point is exactly (0, 0) is treated as absent even
                        // when HasLeader is set.
                        if (a.HasLeader && (a.LeaderX != 0 || a.LeaderY != 0))
                        {
                            double lx = a.LeaderX * kd, ly = a.LeaderY * kd;
                            double dx = lx - cx, dy = ly - cy, d = Math.Sqrt(dx * dx + dy * dy);
                            // No line is drawn when the leader end lies inside the marker or
                            // within half a pixel of its edge.
                            if (d > rad + 0.5)
                            {
                                // The line starts on the marker's edge, not at its centre.
                                // Example: centre (0, 0), leader end (30, 40), distance 50 and
                                // radius 10 give a start point of (6, 8).
                                double lx0 = cx + (dx / d) * rad, ly0 = cy + (dy / d) * rad;
                                var ln = new Line { X1 = lx0, Y1 = ly0, X2 = lx, Y2 = ly, Stroke = br, StrokeThickness = sw };
                                overlay.Children.Add(ln);
                            }
                        }
                        string lab = a.Prefix + a.Num + a.Suffix;
                        if (!string.IsNullOrEmpty(lab))
                        {
                            // The label is scaled like the shapes from a nominal 9 pt size, but
                            // never drops below 6 px.
                            double fs = Math.Max(9 * kd, 6);
                            var tb = new TextBlock { Text = lab, FontFamily = new FontFamily("Arial"),
                                FontWeight = FontWeights.Bold, FontSize = fs, Foreground = br, TextAlignment = TextAlignment.Center };
                            // The TextBlock is measured before it is added to the canvas so that
                            // DesiredSize is known and the label can be centred on the marker.
                            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                            Canvas.SetLeft(tb, cx - tb.DesiredSize.Width / 2);
                            Canvas.SetTop(tb, cy - tb.DesiredSize.Height / 2);
                            overlay.Children.Add(tb);
                        }
                    }
                    overlay.Width = bi.PixelWidth; overlay.Height = bi.PixelHeight;
                }
                catch { }
            }

            private void DoRange()
            {
                var srcPagesIn = (srcRange.Text ?? "").Trim();
                List<int> srcPages;
                // An empty source range means only the currently selected source page is migrated.
                if (srcPagesIn.Length == 0) srcPages = new List<int> { SrcSel };
                else
                {
                    // ParseRange returns a dictionary with "ok", plus "error" on failure or
                    // "pages" on success. It is checked against the source document's own page
                    // count.
                    var pr = TelsaTro.AppCore.CloneCore.ParseRange(srcPagesIn, srcDoc.PageCount);
                    if (!(bool)pr["ok"]) { SetWin("源页范围：" + pr["error"]); return; }
                    srcPages = (List<int>)pr["pages"];
                }
                List<int> dstPages = null;
                var dstPagesIn = (dstRange.Text ?? "").Trim();
                // An empty destination range leaves dstPages null, and DoMigrate then uses the
                // destination's current page.
                if (dstPagesIn.Length > 0)
                {
                    var pr = TelsaTro.AppCore.CloneCore.ParseRange(dstPagesIn, dst.Doc.PageCount);
                    if (!(bool)pr["ok"]) { SetWin("目标位置：" + pr["error"]); return; }
                    dstPages = (List<int>)pr["pages"];
                }
                DoMigrate(srcPages, dstPages, false);
            }

            private void DoMigrate(List<int> srcPages, List<int> dstPages, bool wholeBook)
            {
                // These guards return before the try block, so they leave migBusy and the buttons
                // as they are.
                if (migBusy) { SetWin("移植进行中，请稍候…"); return; }
                if (winLoading) { SetWin("正在读取源文件焊口数据，请稍候…"); return; }
                // In whole-book mode, an empty list of source pages means no weld markers were
                // found, so the run is refused in both this window and the host status bar.
                if (wholeBook && srcPages.Count == 0) { SetWin("源文件未检测到焊口标记，移植未执行"); host.SetStatus("源文件未检测到焊口标记，移植未执行"); return; }
                try
                {
                    if (dst == null || dst.Session == null)
                    {
                        // A tab switch/dispose racing the (deferred) open must surface, not
                        // silently no-op while the caller reports success.
                        SetWin("目标文档已关闭");
                        host.SetStatus("移植失败：目标文档已关闭");
                        return;
                    }
                    migBusy = true;
                    if (btnAllUi != null) btnAllUi.IsEnabled = false;
                    if (btnOneUi != null) btnOneUi.IsEnabled = false;
                    // TEST HOOK: phase start marker (before preview compute).
                    try { TelsaTro.AppCore.SaveLog.Write(new Dictionary<string, object> { { "ev", "wc-mig-start" }, { "pages", srcPages.Count }, { "whole", wholeBook } }); } catch { }
                    // Page 1 of each document supplies the base display size. The crop box width
                    // and height are passed as right minus left and top minus bottom, together
                    // with the rotation. A null result falls back to 595×842.
                    var s1 = srcDoc.PageInfo(1);
                    var d1 = dst.Doc.PageInfo(1);
                    var ssrc = TelsaTro.AppCore.CloneCore.DisplaySize(s1.W, s1.H, s1.CbL, s1.CbB, s1.CbR - s1.CbL, s1.CbT - s1.CbB, s1.Rot) ?? new TelsaTro.AppCore.CloneSize { W = 595, H = 842 };
                    var sdst = TelsaTro.AppCore.CloneCore.DisplaySize(d1.W, d1.H, d1.CbL, d1.CbB, d1.CbR - d1.CbL, d1.CbT - d1.CbB, d1.Rot) ?? new TelsaTro.AppCore.CloneSize { W = 595, H = 842 };
                    // The per-page size lookups let CloneCore size each mapped page on its own,
                    // instead of reusing page 1.
                    Func<int, TelsaTro.AppCore.CloneSize?> gsrc = (int p) => { var inf = srcDoc.PageInfo(p); return TelsaTro.AppCore.CloneCore.DisplaySize(inf.W, inf.H, inf.CbL, inf.CbB, inf.CbR - inf.CbL, inf.CbT - inf.CbB, inf.Rot); };
                    Func<int, TelsaTro.AppCore.CloneSize?> gdst = (int p) => { var inf = dst.Doc.PageInfo(p); return TelsaTro.AppCore.CloneCore.DisplaySize(inf.W, inf.H, inf.CbL, inf.CbB, inf.CbR - inf.CbL, inf.CbT - inf.CbB, inf.Rot); };
                    // Mode 1 is used for whole-book runs and mode 2 for range runs. Both are
                    // passed unchanged to the preview and the commit.
                    int mode = wholeBook ? 1 : 2;
                    var dstList = (dstPages != null && dstPages.Count > 0) ? dstPages : new List<int> { dst.Doc.View.CurrentPage };
                    // The preview and the commit get identical arguments, so the plan the user
                    // confirms is the one that is written.
                    var pv = TelsaTro.AppCore.CloneCore.PreviewMigration(srcSession, dst.Session, ssrc, sdst,
                        srcSession.Scale, dst.Session.Scale, srcPages, dstList, mode, dst.Doc.PageCount, gsrc, gdst);
                    if (!(bool)pv["ok"])
                    {
                        string reason = Convert.ToString(pv["reason"]);
                        // Known failure reasons get specific messages. The "page-size:" and
                        // "plan:" prefixes are stripped so that only their detail is shown.
                        if (reason == "src-empty") { SetWin("源文件未检测到焊口标记，移植未执行"); host.SetStatus("源文件未检测到焊口标记，移植未执行"); }
                        else if (reason == "dst-page-unavailable") { SetWin("目标页不可用（页码超出目标文件页数）"); }
                        else if (reason != null && reason.StartsWith("page-size:", StringComparison.Ordinal)) SetWin("移植已取消：页面尺寸缺失（第 " + reason.Substring("page-size:".Length) + " 页映射，拒绝静默 1:1）");
                        else if (reason != null && reason.StartsWith("plan:", StringComparison.Ordinal)) SetWin("移植计划无效：" + reason.Substring("plan:".Length));
                        else SetWin("移植失败：" + reason);
                        try { TelsaTro.AppCore.SaveLog.Write(new Dictionary<string, object> { { "ev", "wc-mig-preview-fail" }, { "reason", reason } }); } catch { }
                        migBusy = false;
                        if (btnAllUi != null) btnAllUi.IsEnabled = true;
                        if (btnOneUi != null) btnOneUi.IsEnabled = true;
                        return;
                    }
                    // Declining the dialog unlocks the UI and returns before MigrateWelds, so the
                    // destination stays untouched.
                    if (!Confirm(pv, wholeBook, srcPages))
                    {
                        migBusy = false;
                        if (btnAllUi != null) btnAllUi.IsEnabled = true;
                        if (btnOneUi != null) btnOneUi.IsEnabled = true;
                        SetWin("已取消移植");
                        return;
                    }
                    // Preview succeeded and human confirmed → now do the destructive clear + commit.
                    var res = TelsaTro.AppCore.CloneCore.MigrateWelds(srcSession, dst.Session, ssrc, sdst,
                        srcSession.Scale, dst.Session.Scale, srcPages, dstList, mode, dst.Doc.PageCount,
                        default(TelsaTro.AppCore.CloneOffset), gsrc, gdst);
                    // Success is only accepted when the result is non-null, has an "ok" key, and
                    // that value converts to true.
                    if (res != null && res.ContainsKey("ok") && Convert.ToBoolean(res["ok"]))
                    {
                        var ids = res.ContainsKey("ids") ? (List<string>)res["ids"] : new List<string>();
                        var pages = res.ContainsKey("pages") ? (List<int>)res["pages"] : new List<int>();
                        // New ids are added to the existing selection and also become the
                        // fine-tune set. The fine-tune set is cleared first, so it holds only this
                        // run's ids.
                        foreach (var id in ids) dst.Annos.Selection.Add(id);
                        // Fine-tuning starts on the first page written, or on the current page if
                        // the result lists none.
                        dst.Annos.FineTunePage = pages.Count > 0 ? pages[0] : dst.Doc.View.CurrentPage;
                        dst.Annos.FineTuneIds.Clear();
                        foreach (var id in ids) dst.Annos.FineTuneIds.Add(id);
                        dst.Annos.InvalidateAll();
                        host.Panel.AfterMigrate();
                        host.SetStatus("✅ 移植完成：写入 " + res["added"] + " 道 / " + pages.Count + " 页（Ctrl+Z 可撤销；已自动保存）｜新焊口已高亮选中：拖动任一=整组平移｜方向键 1px、Shift 10px｜Esc 结束微调");
                        SetWin("✅ 已移植完成（" + (wholeBook ? "整本移植" : "本页→当前页") + "）");
                    }
                    else
                    {
                        string reason = (res != null && res.ContainsKey("reason")) ? Convert.ToString(res["reason"]) : "?";
                        SetWin("移植失败：" + reason);
                        host.SetStatus("移植失败：" + reason);
                    }
                    // The done log records the same success test as above, and failed runs are
                    // logged too.
                    try { TelsaTro.AppCore.SaveLog.Write(new Dictionary<string, object> { { "ev", "wc-mig-done" }, { "ok", res != null && res.ContainsKey("ok") && Convert.ToBoolean(res["ok"]) } }); } catch { }
                }
                catch (Exception ex)
                {
                    SetWin("移植失败：" + ex.Message);
                    host.SetStatus("移植失败：" + ex.Message);
                }
                finally
                {
                    // The finally block unlocks the UI on every path, including the early returns
                    // inside the try block and thrown exceptions.
                    migBusy = false;
                    if (btnAllUi != null) btnAllUi.IsEnabled = true;
                    if (btnOneUi != null) btnOneUi.IsEnabled = true;
                }
            }

            /// <summary>
            /// A missing dictionary or missing key counts as false. A bool is returned as it is,
            /// and any other value counts as true when Convert.ToInt32 gives a non-zero result. A
            /// value that is not numeric makes Convert.ToInt32 throw.
            /// </summary>
            private static bool TruthyWin(Dictionary<string, object> d, string k)
            {
                if (d == null || !d.ContainsKey(k)) return false;
                object v = d[k]; if (v is bool) return (bool)v; return Convert.ToInt32(v) != 0;
            }

            /// <summary>
            /// The preview dictionary must contain "pairs", "dstList", "unprocessedSrc",
            /// "unprocessedDst" and "skipped". A missing key or wrong type throws, and DoMigrate's
            /// catch block reports that as a failed migration.
            /// </summary>
            private bool Confirm(Dictionary<string, object> pv, bool wholeBook, List<int> srcPages)
            {
                var pairs = (List<Dictionary<string, object>>)pv["pairs"];
                var dstList = (List<int>)pv["dstList"];
                var lines = new List<string>(); var ratios = new List<string>();
                foreach (var pr in pairs)
                {
                    lines.Add("第 " + pr["srcPage"] + " 页 → 第 " + pr["dstPage"] + " 页（" + pr["count"] + " 道）");
                    bool sameSize = (bool)pr["sameSize"];
                    double kx0 = (double)pr["kx"], ky0 = (double)pr["ky"];
                    // "(同尺寸 1:1)" is added only when the pair is flagged as same size and both kx
                    // and ky are within 1e-9 of 1. The warnRatio flag adds a check-this warning.
                    ratios.Add("源页显示 " + Math.Round((double)pr["srcW"]) + "×" + Math.Round((double)pr["srcH"]) + " → kx=" + kx0.ToString("0.000") + "/ky=" + ky0.ToString("0.000") + " → 目标 " + Math.Round((double)pr["dstW"]) + "×" + Math.Round((double)pr["dstH"]) + (sameSize && Math.Abs(kx0 - 1) < 1e-9 && Math.Abs(ky0 - 1) < 1e-9 ? "（同尺寸 1:1）" : "") + ((bool)pr["warnRatio"] ? " ⚠比例异常，请核对" : ""));
                }
                // A range run with exactly one pair names its two pages in the title; more pairs
                // give a generic multi-page title.
                string title = wholeBook ? "整文件移植（源第 X 页 → 目标第 X 页）" : (pairs.Count == 1 ? "单页移植（源第 " + pairs[0]["srcPage"] + " 页 → 目标第 " + pairs[0]["dstPage"] + " 页）" : "多页移植");
                bool stack = (pv.ContainsKey("stack") && Convert.ToBoolean(pv["stack"]));
                // A pair with a count of 0 means the target page will be cleared and nothing will
                // be written to it, which triggers an extra warning line.
                bool hasEmpty = pairs.Any(pr => Convert.ToInt32(pr["count"]) == 0);
                var unprocessedSrc = (List<int>)pv["unprocessedSrc"];
                var unprocessedDst = (List<int>)pv["unprocessedDst"];
                var skipped = (List<int>)pv["skipped"];
                string msg = "移植确认\n" + title +
                    "\n来源：" + System.IO.Path.GetFileName(srcDoc.Path) + (wholeBook ? "\n整文件移植：源共 " + srcDoc.PageCount + " 页（有焊口 " + srcPages.Count + " 页）→ 目标同页码 1:1 逐页对应" : "") +
                    "\n\n映射（共 " + pairs.Count + " 对）：\n" + string.Join("\n", lines.Take(8)) + (lines.Count > 8 ? "\n…共 " + lines.Count + " 对" : "") +
                    "\n\n换算比例：\n" + string.Join("\n", ratios.Take(8)) + (ratios.Count > 8 ? "\n…共 " + ratios.Count + " 对" : "") +
                    (hasEmpty ? "\n\n⚠ 源页中有无焊口页：确认后目标对应页将只清空不写入" : "") +
                    "\n\n将清空并重写以下目标页：" + string.Join("、", dstList) + "（先清后贴，编号不变、id/唯一码重新生成）" +
                    (stack ? "\n⚠ 多页叠加：全部源页将叠加到目标第 " + pairs[0]["dstPage"] + " 页" : "") +
                    (unprocessedSrc.Count > 0 ? "\n未处理：源第 " + string.Join("、", unprocessedSrc) + " 页未移植" : "") +
                    (unprocessedDst.Count > 0 ? "\n未处理：目标第 " + string.Join("、", unprocessedDst) + " 页不动" : "") +
                    (skipped.Count > 0 ? "\n跳过：第 " + string.Join("、", skipped) + " 页（目标文件无此页）" : "") +
                    "\n\n是否继续？（移植后可按 Ctrl+Z 一键撤销）";
                bool ok = MessageBox.Show(host, msg, "移植确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                // When several source pages stack onto one target page, a second Yes/No dialog
                // about the first pair's destination page is required. Answering No to either
                // dialog returns false.
                if (ok && stack)
                    ok = MessageBox.Show(host, "多页叠加到同一目标页（第 " + pairs[0]["dstPage"] + " 页）：将先清空该页再按源页顺序全部写入，是否再次确认？", "移植确认", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes;
                return ok;
            }
        }
    }
}
