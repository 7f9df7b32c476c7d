/*
 * Runs a scripted regression against an already-built main window. It opens the given PDF and
 * drives bookmark extraction, label removal, recent-file order, side-tab selection, dirty tracking
 * and save, style dropdown counts, every shortcut, the theme and side-panel toggles, right-click
 * cancel, select-all and zoom stepping. It then runs several annotation and bookmark session
 * checks on fresh in-memory objects. Every check goes through one assertion helper that counts
 * passes and failures into a shared log. The window's Closed handler writes that log and shuts the
 * application down, so every way out of Run has to close the window.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    /// <summary>
    /// 能力键回归脚本（自检选项 --btncheck <pdf>）。
    /// 一切经真实路径触发：打开 PDF → 书签面板「提取」流程按钮 → 提取完跑「删除所选」→ 切标签 →
    /// 最近文件重开 → 深色模式切换。结果→btncheck.log（exe 同目录）。
    /// </summary>
    public static class BtnCheck
    {
        /// <summary>
        /// Shutdown does not happen here but in the Closed handler attached below, so this method's
        /// job is to run the steps in order and then close the window, including on early failure
        /// and exceptions.
        /// </summary>
        public static void Run(MainWindow w, string pdfPath)
        {
            // 显式关停：由窗口 Closed 写最终 log 后再 Shutdown
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The log path is built from the application base directory, so btncheck.log lands
            // beside the exe whatever the working directory is.
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "btncheck.log");
            var log = new StringBuilder();
            Action<string> L = s => { log.AppendLine(s); Console.WriteLine(s); };
            int code = 0, pass = 0, fail = 0;
            // The lambdas capture code, so once any assertion fails it stays 1 even if later ones
            // pass; for example, 15 passes and 1 failure give pass=15 fail=1 code=1.
            Action<bool, string> A = (b, name) => { if (b) pass++; else { fail++; code = 1; }
                L((b ? "  [PASS] " : "  [FAIL] ") + name); };

            // 一切完成 → 关掉窗口 → Closed 事件里写最终 log 再退出
            w.Closed += (s, e2) =>
            {
                // The summary is appended to the builder directly rather than through L, so it
                // reaches the file but not the console.
                log.AppendLine("BTNCHECK DONE pass=" + pass + " fail=" + fail + " code=" + code);
                // UTF8Encoding(false) writes no byte order mark, and the EXIT line is added only
                // to the file text; a failed write is swallowed so Shutdown(code) still runs.
                try { File.WriteAllText(logPath, log.ToString() + "EXIT code=" + code + "\n", new UTF8Encoding(false)); } catch { }
                Application.Current.Shutdown(code);
            };
            try
            {
                // These variables are set after the window exists, so they reach only reads made
                // later in this process; a settings directory that is already set and non-empty is
                // kept, otherwise settings go to .btncheck-settings beside the exe.
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");   // 无头模式
                // 未指定设置目录时隔离到 exe 同目录下
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR")))
                    Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR",
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".btncheck-settings"));

                // 1) 打开 PDF
                w.OpenDocument(Path.GetFullPath(pdfPath));
                var view = w.ActiveView;
                // An open failure bypasses the assertion helper, so the summary can read fail=0
                // with code=1; closing the window still lets the Closed handler write the log and
                // exit.
                if (view == null) { L("BTNCHECK FAIL：无活动视口"); code = 1; w.Close(); return; }
                L("BTNCHECK 打开=" + view.Doc.Path + " pages=" + view.Doc.PageCount + " backend=" + view.Doc.Backend);

                // 2) 书签面板「提取」
                var panel = w.BookmarkPanel;
                panel.ExtractFlow();
                // Extraction passes only with one status entry per page, so a 12-page PDF needs a
                // count of 12; probe mode and LastError go into the message for diagnosis.
                int statuses = panel.Session.Statuses.Count;
                A(statuses == view.Doc.PageCount,
                  "书签提取流程跑通（状态页 " + statuses + "/" + view.Doc.PageCount + "；探针=" + panel.Session.ProbeMode + "；"
                  + "LastError=" + (panel.Session.LastError ?? "无") + "）");

                // 3) 「删除所选」（删前 2 页的书签）
                if (statuses > 0)
                {
                    // The pages of the first one or two status entries are removed; with a
                    // one-page document rm holds one page, and RemoveLabels must report exactly
                    // that count.
                    var rm = panel.Session.Statuses.Take(Math.Min(2, statuses)).Select(x => x.Page).ToList();
                    int n = panel.Session.RemoveLabels(rm);
                    A(n == rm.Count, "书签删除所选（删 " + n + "/" + rm.Count + " 页）");
                }

                // 4) 切标签：打开后至少应有 1 个标签
                A(w.Tabs.Items.Count >= 1, "打开PDF→新标签（当前 " + w.Tabs.Items.Count + " 个）");

                // 5) 最近文件重开：UiPrefs 去重前移
                var recents = UiPrefs.RecentFiles();
                // The opened file must be first in the recent list, compared case-insensitively
                // against its full path, so a stored path that differs only in letter case still
                // matches.
                bool recentOk = recents.Count > 0
                    && recents[0].Equals(Path.GetFullPath(pdfPath), StringComparison.OrdinalIgnoreCase);
                A(recentOk, "最近文件去重前移（首条=" + (recents.Count > 0 ? Path.GetFileName(recents[0]) : "<空>")
                  + "；UiPrefs.LastError=" + UiPrefs.LastError + "）");

                // 6) 设置页签激活：打开成功 → 侧栏切到 set
                bool setShown = false;
                // Convert.ToString turns a null Tag into an empty string, so untagged tabs simply
                // don't match; the check needs the tab tagged "set" to be the selected item.
                foreach (TabItem ti in w.SideTabs.Items)
                    if (Convert.ToString(ti.Tag) == "set" && w.SideTabs.SelectedItem == ti) setShown = true;
                A(setShown, "SETTAB-OPEN：打开后侧栏=编号设置");

                // 7) 脏点判定真相源：session.HasUnsaved（不是任何面板字段）
                bool dirty0 = MainWindow.SessionHasUnsaved(view);
                // The flag is read before and after adding a weld on the current page, so this
                // step needs a freshly opened, unmodified document; an already dirty one fails
                // dirty0.
                view.Session.AddWeld(view.Doc.View.CurrentPage, 100, 100, 140, 120, null, null);
                bool dirty1 = MainWindow.SessionHasUnsaved(view);
                w.RefreshTabBarSafe();
                A(!dirty0 && dirty1, "脏点判定：打开无改动=否 → 加焊口=是（标签芯片同步重建）");

                // 8) 保存成功后脏点清除
                var saveRes = w.Panel.SaveDocument();
                // The assertion depends only on the dirty flag being cleared; the save result is
                // just logged, and "ok" is read only when the dictionary is non-null and has that
                // key.
                bool dirty2 = MainWindow.SessionHasUnsaved(view);
                A(!dirty2, "保存成功后脏点清除（保存ok=" + (saveRes != null && saveRes.ContainsKey("ok") && Convert.ToBoolean(saveRes["ok"])) + "）");

                // 9) 批量修改/编辑标注 样式下拉（圆/矩/三角/六角/无）
                A(w.Panel.EditStyleCount == 5, "编辑标注样式下拉=5 档（圆/矩/三角/六角/无，实际 " + w.Panel.EditStyleCount + "）");
                // The batch dropdown is expected to hold one more entry than the edit dropdown, a
                // no-change option plus the same five styles: 6 against 5.
                A(w.Panel.BatchStyleCount == 6, "批量修改样式下拉=6 档（不修改+5，实际 " + w.Panel.BatchStyleCount + "）");

                // 10) 快捷键全表 invoke 冒烟：逐条 invoke，命令日志须见每个 id
                CommandLog.Clear();
                // The command log was cleared first, so earlier commands cannot satisfy the check;
                // after invoking every entry, each distinct id must appear at least once, and ids
                // that repeat in the table are checked once.
                foreach (var d in ShortcutTable.All) w.InvokeShortcutById(d.Id);
                var uncovered = ShortcutTable.All.Select(d => d.Id).Distinct().Where(id => CommandLog.Count(id) == 0).ToList();
                A(uncovered.Count == 0, "快捷键全表 " + ShortcutTable.All.Select(d => d.Id).Distinct().Count() + " 条 invoke 全命中"
                  + (uncovered.Count > 0 ? "（缺 " + string.Join(",", uncovered) + "）" : ""));

                // 11) 深色模式切换
                string before = w.CurrentTheme;
                // Passes whenever the theme name changes; the write error and mirroring flag are
                // only logged, and the theme is not switched back for later steps.
                w.ToggleTheme();
                A(w.CurrentTheme != before, "深色模式切换（" + before + "→" + w.CurrentTheme
                  + "；写盘 LastError=" + ThemeState.LastError + " Mirrored=" + ThemeState.Mirrored + "）");

                // 12) 面板折叠切换（◁/▷）
                CommandLog.Clear();
                w.ToggleSidePanel();
                // Because the log was just cleared, exactly one sidebar:toggle entry is expected
                // from the single toggle; the second toggle only restores the panel and is not
                // asserted.
                A(CommandLog.Count("sidebar:toggle") == 1, "左栏折叠 ◁/▷ 切换生效");
                w.ToggleSidePanel();   // 复位

                // 13) 右键取消模式冒烟
                CommandLog.Clear();
                bool ctxOk = view.Annos.CancelViaRightClick();
                // Either a true return or exactly one logged cancel entry is enough to pass.
                A(ctxOk || CommandLog.Count("ctxmenu:cancel-mode") == 1, "画布右键=取消模式（留痕）");

                // 14) 当前页全选 → 批量模式自动开启
                w.AnnoList.SelectAllCurrentPage();
                // Batch mode and the checked set are reset after the assertion so later steps
                // start outside batch mode.
                A(w.Panel.BatchMode, "全选当前页→自动进批量模式（已选 " + w.Panel.BatchChecked.Count + "）");
                w.Panel.BatchMode = false;   // 复位：不影响后续回归
                w.Panel.BatchChecked.Clear();

                // 15) 缩放步进=加法口径（±0.2）
                var vsb = new ViewState { Zoom = 1.0 };
                // A standalone ViewState is stepped so the window's zoom is untouched; the step is
                // additive, 1.0 + 0.2 = 1.2, compared within 1e-9 to absorb floating-point error.
                vsb.ZoomStep(true);
                A(Math.Abs(vsb.Zoom - 1.2) < 1e-9, "缩放步进=+0.2 加法口径（1.0→1.2，F-VIEW-006 老版）");
                // Zoom is reset to exactly 1.2 so the down-step check, 1.2 − 0.2 = 1.0, does not
                // inherit rounding from the up step.
                vsb.Zoom = 1.2;
                vsb.ZoomStep(false);
                A(Math.Abs(vsb.Zoom - 1.0) < 1e-9, "缩放步进=−0.2 加法口径（1.2→1.0）");

                // 16) 参数钳制：EditAnno（size 100→80；lineWidth 0.5→1；fontSize 0=自动）
                var sb = new AnnotationSession();
                // A fresh session unrelated to the window is used; the edit must store size 100 as
                // 80, raise line width 0.5 to 1, and keep font size 0, which the message reads as
                // automatic.
                AppAnno weldCl = sb.AddWeld(1, 10, 10, 20, 20, null, null);
                sb.EditAnno(weldCl.Id, new System.Collections.Generic.Dictionary<string, string>
                    { { "size", "100" }, { "lineWidth", "0.5" }, { "fontSize", "0" } }, true);
                AppAnno clamped = sb.FindAnno(weldCl.Id);
                A(clamped != null && clamped.Size == 80 && clamped.LineWidth == 1 && clamped.FontSize == 0,
                  "EditAnno 钳制：size 100→80 / lineWidth 0.5→1 / fontSize 0→自动");

                // 17) 按书签填管线号（本页）：只填本页，其他页不动；随后删单页书签
                var sbp = new BookmarkSession();
                // Only page 1 has a label, so filling page 1 must report 1 and leave the page-2
                // weld's line number empty; Annos[0] and Annos[1] are read in insertion order.
                sbp.Labels[1] = "PL-201";
                var sessp = new AnnotationSession();
                sessp.AddWeld(1, 5, 5, 9, 9, null, null);
                sessp.AddWeld(2, 5, 5, 9, 9, null, null);
                int filledPage = sbp.FillLineNumbersPage(sessp, 1);
                A(filledPage == 1 && sessp.Annos[0].LineNumber == "PL-201" && string.IsNullOrEmpty(sessp.Annos[1].LineNumber),
                  "填管线号(本页)只填本页（1/1 命中，第 2 页不动）");
                // Removing the page-1 label must report 1 and leave no key for page 1.
                int removed = sbp.RemoveLabels(new[] { 1 });
                A(removed == 1 && !sbp.Labels.ContainsKey(1), "书签删除单页（RemoveLabels）");

                // 18) 按书签批量填管线号（全部）：页签名=管线号，写回参数组副本（不改原组对象）
                var sb7 = new BookmarkSession();
                sb7.Labels[1] = "PL-201";
                sb7.Labels[2] = "PL-202";
                var sess7 = new AnnotationSession();
                AppAnno f1 = sess7.AddWeld(1, 5, 5, 9, 9, null, null);
                // wpf starts with an empty line number and only f2 is linked to it. The fill must
                // reach all three welds, giving f1 and f2 PL-201 and f3 PL-202. Each needs a group
                // carrying that line number, and f2's group must be a new object that keeps Spec
                // DN80 while wpf stays empty.
                var wpf = new WeldParam { Id = "WP0001", LineNumber = "", Spec = "DN80", Material = "20#", Thickness = "6", Remark = "" };
                sess7.WeldParams.Add(wpf);
                AppAnno f2 = sess7.AddWeld(1, 5, 5, 19, 19, null, null);
                f2.ParamId = "WP0001";
                AppAnno f3 = sess7.AddWeld(2, 5, 5, 9, 9, null, null);
                int filledAll = sb7.FillLineNumbers(sess7);
                AppAnno f1r = sess7.FindAnno(f1.Id), f2r = sess7.FindAnno(f2.Id), f3r = sess7.FindAnno(f3.Id);
                // Groups are looked up again by each annotation's current ParamId because the
                // check requires f2 to point at a copy rather than at wpf.
                WeldParam w1r = sess7.WeldParams.FirstOrDefault(p => p != null && p.Id == f1r.ParamId);
                WeldParam w2r = sess7.WeldParams.FirstOrDefault(p => p != null && p.Id == f2r.ParamId);
                WeldParam w3r = sess7.WeldParams.FirstOrDefault(p => p != null && p.Id == f3r.ParamId);
                A(filledAll == 3 && f1r.LineNumber == "PL-201" && w1r != null && w1r.LineNumber == "PL-201"
                  && f2r.LineNumber == "PL-201" && w2r != null && w2r.LineNumber == "PL-201" && w2r.Spec == "DN80" && !ReferenceEquals(w2r, wpf) && string.IsNullOrEmpty(wpf.LineNumber)
                  && f3r.LineNumber == "PL-202" && w3r != null && w3r.LineNumber == "PL-202",
                  "批量填管线号写回参数组（组值=页签名/原组不污染/其余字段保留）");
                // The dirty set must contain pages 1 and 2 plus -1, which the message ties to the
                // parameter library.
                var dirty7 = sess7.DirtyPageSet();
                A(dirty7.Contains(1) && dirty7.Contains(2) && dirty7.Contains(-1),
                  "填充后逐 id 标脏（第1/2页 + 参数库 → 保存携带增量）");
                // A single undo is expected to revert the whole fill, so f1's line number must be
                // empty again.
                sess7.Undo();                                 // 整体快照单层 undo
                AppAnno f1u = sess7.FindAnno(f1.Id);
                A(f1u != null && string.IsNullOrEmpty(f1u.LineNumber), "批量填管线号 Ctrl+Z 整体撤销（老版 snapshotBeforeMutation 口径）");

                // 19) 编辑参数写回参数组：组值=本条当前值，原组对象不被改写（建副本）
                var se = new AnnotationSession();
                AppAnno we = se.AddWeld(1, 5, 5, 9, 9, null, null);
                // we is linked to wpe. Editing spec and remark must update both the annotation and
                // its group and keep LineNumber and Material. wpe must still read DN80 afterwards,
                // which shows the group was copied rather than changed in place.
                var wpe = new WeldParam { Id = "WP0001", LineNumber = "OLD-L", Spec = "DN80", Material = "20#", Thickness = "6", Remark = "" };
                se.WeldParams.Add(wpe);
                we.ParamId = "WP0001";
                se.EditAnno(we.Id, new System.Collections.Generic.Dictionary<string, string>
                    { { "spec", "DN150" }, { "remark", "新备注" } }, true);
                AppAnno we2 = se.FindAnno(we.Id);
                WeldParam wep2 = se.WeldParams.FirstOrDefault(p => p != null && p.Id == we2.ParamId);
                A(we2.Spec == "DN150" && we2.Remark == "新备注" && we2.LineNumber == "OLD-L" && we2.Material == "20#"
                  && wep2 != null && wep2.Spec == "DN150" && wep2.Remark == "新备注" && wep2.LineNumber == "OLD-L"
                  && wpe.Spec == "DN80" && wpe.LineNumber == "OLD-L",
                  "编辑面板参数修改写回参数组（组同步/原组不污染/其余字段保留）");
                // The batch edit targets only we2's id; its group is then found again through the
                // annotation's current ParamId and must carry the new line number and material
                // too.
                se.BatchEdit(new TorvoFen.BatchParams
                    { SelectedIds = new System.Collections.Generic.HashSet<string> { we2.Id }, LineNumber = "PL-B9", Material = "304" });
                AppAnno we3 = se.FindAnno(we.Id);
                WeldParam wep3 = se.WeldParams.FirstOrDefault(p => p != null && p.Id == we3.ParamId);
                A(we3.LineNumber == "PL-B9" && we3.Material == "304"
                  && wep3 != null && wep3.LineNumber == "PL-B9" && wep3.Material == "304",
                  "批量修改参数写回参数组（组同步）");

                // On the normal path, closing the window fires the Closed handler, which writes
                // the log and exits with the accumulated code.
                w.Close();
            }
            catch (Exception ex)
            {
                // The exception sets code without touching the fail counter, so the summary can
                // show fail=0 with code=1; Close is wrapped so a second failure does not escape
                // Run.
                L("BTNCHECK EXCEPTION：" + ex.Message); code = 1;
                try { w.Close(); } catch { }
            }
        }
    }
}
