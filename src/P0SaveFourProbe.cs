/*
 * Runs four save and document-state checks in one headless MainWindow session, working on a copy
 * of the given PDF in the output directory. It saves twice through SaveService, switching the
 * settings directory by environment variable: first to a writable folder, then to a plain file so
 * the journal folder cannot be created. It compares the work file's SHA-1 before and after the
 * second save. It then opens the copy with a mock annotation client to test save-as and rebinding,
 * checks AnnoListPanel.Safe formatting, and opens the copy in the window to test the
 * unsaved-change and close decisions. Finish writes the log and exits with the code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using TelsaTro.AppCore;
using TelsaTro.AppUi;
using TelsaTro.TalrolorClients;

namespace TelsaTro
{
    /// <summary>P0-save-04 探针（SaveService / 文档状态）：
    /// 1) 备份失败拒写原文件——原文件 sha 不变、结果 ok=false reason=journal-failed、错误原因留存
    /// （阻断=设置目录指向同名普通文件，使备份目录建不出来，无需特权）；
    /// 2) seal: 兜底——密文显示为占位 —，明文参数原样显示；
    /// 3) 另存=复制当前文件到新路径、成功后文档绑定切换；内核会话有效、页数与视口页码不变；
    /// 4) 关窗判定：刚打开不脏、标脏后有未保存改动；AskSaveBeforeClose（headless=discard 默认值）。
    /// 口径：PdfCoreMockClient / PdfAnnotMockClient + 真 SaveService/SaveJournal/PdfFileOps/AnnoListPanel。
    /// </summary>
    internal static class P0SaveFourProbe
    {
        /// <summary>
        /// Starts as a no-op; Run replaces it with a writer to the log buffer and the console.
        /// </summary>
        private static Action<string> L = delegate (string s) { };
        private static StringBuilder log;
        private static string outDir;
        /// <summary>
        /// pass and fail tally the checks; code is the exit code and becomes 1 after any failed
        /// check or exception.
        /// </summary>
        private static int pass, fail, code;

        public static void Run(MainWindow w, string pdfPath)
        {
            // 无可见主窗时不让 WPF 自行退出，由 Finish 中 Shutdown(code) 显式退出。
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            outDir = Environment.GetEnvironmentVariable("TALROLOR_P0SAVE4_OUT");
            if (string.IsNullOrEmpty(outDir)) outDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "p0save4-out");
            try { Directory.CreateDirectory(outDir); } catch { }
            log = new StringBuilder();
            L = delegate (string s) { log.AppendLine(s); try { Console.WriteLine("P0SAVE4 " + s); } catch { } };
            code = 0;
            // Each check increments pass or fail, and any failure sets code to 1.
            Action<bool, string> ok = delegate (bool b, string s) { if (b) pass++; else { fail++; code = 1; } L((b ? "[PASS] " : "[FAIL] ") + s); };
            try
            {
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1"); // 默认值：三选一=discard，无弹窗
                string srcPath = Path.GetFullPath(pdfPath);
                // The work copy is overwritten on each run, so the saves never touch the source
                // file.
                string work = Path.Combine(outDir, Path.GetFileNameWithoutExtension(srcPath) + "-p0save4-work.pdf");
                File.Copy(srcPath, work, true);
                L("SRC=" + srcPath + " size=" + new FileInfo(srcPath).Length);
                L("WORK=" + work);
                string setGood = Path.Combine(outDir, "settings-ok");
                string setBlocked = Path.Combine(outDir, "blocked.txt");
                // Written on every run so the blocking file exists even in a fresh output
                // directory.
                File.WriteAllText(setBlocked, "block"); // 普通文件 → 备份目录=Combine(blocked.txt,"save-journal") 建不出来
                PdfCoreMockClient C = new PdfCoreMockClient();
                SaveService S = new SaveService();

                // 1a) 备份正常 → 保存成功
                AnnotationSession s1 = new AnnotationSession { PageCount = 1, Scale = 1.0 };
                // One annotation, with page 1 marked and a forced full write, gives Save something
                // to write.
                s1.Annos.Add(new AppAnno { Id = "P1", UniqueCode = "U1", Page = 1, Num = "1", Prefix = "", Suffix = "", BorderStyle = "circle", Color = "#E60000" });
                s1.MarkPage(1);
                s1.ForceFullOnce = true;
                // Journal copies for this save are expected under the save-journal subfolder of
                // this directory.
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", setGood);
                Dictionary<string, object> r1 = S.Save(C, work, s1, 0L, outDir);
                // A save counts as successful only when the result is non-null, has ok, and ok
                // converts to true.
                bool ok1 = r1 != null && r1.ContainsKey("ok") && Convert.ToBoolean(r1["ok"]);
                // A missing journal folder leaves the count at 0, which fails the check below.
                int bakCount = 0; try { bakCount = Directory.GetFiles(Path.Combine(setGood, "save-journal"), "*.pdf").Length; } catch { }
                L("SAVE-OK: ok=" + ok1 + " journal副本=" + bakCount + " mode=" + (r1 != null && r1.ContainsKey("mode") ? Convert.ToString(r1["mode"]) : "?"));
                ok(ok1, "备份正常 → 保存成功（mode=" + (r1 != null && r1.ContainsKey("mode") ? Convert.ToString(r1["mode"]) : "?") + "）");
                ok(bakCount >= 1, "保存前备份副本已落盘 save-journal（" + bakCount + " 份）");

                // 1b) 备份失败 → 拒写原文件
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", setBlocked);
                // The bytes are captured before and after the blocked save; both the SHA-1 and the
                // length must match.
                byte[] before = File.ReadAllBytes(work);
                string shaBefore = Sha(before);
                AnnotationSession s2 = new AnnotationSession { PageCount = 1, Scale = 1.0 };
                s2.Annos.Add(new AppAnno { Id = "P2", UniqueCode = "U2", Page = 1, Num = "2", Prefix = "", Suffix = "", BorderStyle = "circle", Color = "#E60000" });
                s2.MarkPage(1);
                s2.ForceFullOnce = true;
                // Same client, service and work path as in 1a, so only the blocked settings
                // directory differs.
                Dictionary<string, object> r2 = S.Save(C, work, s2, 0L, outDir);
                bool ok2 = r2 != null && r2.ContainsKey("ok") && Convert.ToBoolean(r2["ok"]);
                string reason2 = r2 != null && r2.ContainsKey("reason") ? Convert.ToString(r2["reason"]) : "?";
                string err2 = r2 != null && r2.ContainsKey("error") ? Convert.ToString(r2["error"]) : "?";
                byte[] after = File.ReadAllBytes(work);
                string shaAfter = Sha(after);
                L("SAVE-FAIL: ok=" + ok2 + " reason=" + reason2 + " error=" + err2 + " size不变=" + (shaBefore == shaAfter));
                ok(!ok2, "备份失败 → 拒写（ok=false）");
                ok(reason2 == "journal-failed", "拒写原因 reason=journal-failed（实际 " + reason2 + "）");
                ok(shaBefore == shaAfter && before.Length == after.Length, "原文件字节未变（sha 一致，备份失败绝不静默继续写）");
                ok(!string.IsNullOrEmpty(SaveJournal.LastError), "备份失败原因已记录（LastError=" + SaveJournal.LastError + "）");

                // 恢复可写设置目录
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", setGood);

                // 3) 另存：复制到新路径 → 成功后文档绑定切换
                PdfAnnotMockClient aC = new PdfAnnotMockClient();
                PdfDocument aDoc = PdfDocument.Open(aC, work);
                ok(aDoc.Opened, "另存链路：打开副本成功（pages=" + aDoc.PageCount + "）");
                if (aDoc.Opened)
                {
                    // Clamps the target page to 2, or to 1 for short files: PageCount 5 gives 2, 1
                    // gives 1 and 0 gives 1.
                    int page = Math.Min(2, Math.Max(1, aDoc.PageCount));
                    aDoc.View.CurrentPage = page;
                    int oldPageCount = aDoc.PageCount;
                    string saveAs = Path.Combine(outDir, Path.GetFileNameWithoutExtension(srcPath) + "-p0save4-saveas.pdf");
                    // SaveAs only copies the file; the document is rebound in a separate step
                    // after the copy.
                    Dictionary<string, object> rSA = PdfFileOps.SaveAs(work, saveAs);
                    bool okSA = rSA != null && rSA.ContainsKey("ok") && Convert.ToBoolean(rSA["ok"]);
                    ok(okSA && File.Exists(saveAs), "另存=复制当前文件到新路径（" + (File.Exists(saveAs) ? new FileInfo(saveAs).Length : 0) + "B）");
                    // The rebind is judged by its return value together with Path, Opened,
                    // PageCount and CurrentPage.
                    bool rebound = aDoc.RebindTo(saveAs);
                    L("REBIND: ok=" + rebound + " path=" + aDoc.Path + " opened=" + aDoc.Opened + " page=" + aDoc.View.CurrentPage + "/" + aDoc.PageCount + " lastErr=" + aDoc.LastError);
                    ok(rebound && aDoc.Path == saveAs, "另存成功后文档绑定切换到新文件（Path=" + aDoc.Path + "）");
                    ok(aDoc.Opened && aDoc.PageCount == oldPageCount, "切换后内核会话有效、页数不变（" + aDoc.PageCount + "）");
                    ok(aDoc.View.CurrentPage == page, "切换后视口页码保持（第 " + aDoc.View.CurrentPage + " 页）");
                    aDoc.Dispose();
                }
                // The client is disposed whether or not the open succeeded, and disposal errors
                // are ignored.
                try { aC.Dispose(); } catch { }

                // 2) seal: 兜底（纯函数，独立于 PDF）
                ok(AnnoListPanel.Safe("seal:abc123def") == "—", "seal: 密文显示为 —（兜底）");
                ok(AnnoListPanel.Safe("DN100") == "DN100", "明文参数原样显示（DN100）");
                ok(AnnoListPanel.Safe("") == "—" && AnnoListPanel.Safe(null) == "—", "空参数显示 —");
                // 4) 关窗判定：打开后不脏、标脏后有未保存改动
                w.OpenDocument(work);
                PdfTabView tab = w.ActiveView;
                if (tab == null) { L("PROBE FAIL：无活动视口"); Finish(1); return; }
                // Invoking an empty action at ApplicationIdle priority runs the queued dispatcher
                // work first, so the open has settled before the dirty check.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new Action(delegate () { }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                bool noChange = !MainWindow.SessionHasUnsaved(tab);
                ok(noChange, "刚打开（无改动）→ 关窗判定不脏");
                // Marking page 1 is the change that should make the close decision see unsaved
                // work.
                tab.Session.MarkPage(1);
                bool dirty = MainWindow.SessionHasUnsaved(tab);
                ok(dirty, "标脏后 → 关窗判定有未保存改动");
                // Returns without a dialog because headless mode was set at the start of Run.
                string asked = w.AskSaveBeforeClose(tab);
                ok(asked == "discard", "headless 下三选一返回 discard（不弹模态框；弹窗路径由真 GUI 冒烟覆盖，与 F-FILE-008 同口径）");
                try { tab.Doc.Dispose(); } catch { }
                L("SUMMARY pass=" + pass + " fail=" + fail);
            }
            catch (Exception ex)
            {
                L("PROBE EXCEPTION：" + ex.Message + " @" + ex.StackTrace);
                code = 1;
            }
            // Runs after a caught exception too; the missing-view path exits through Finish(1)
            // instead.
            Finish(code);
        }

        private static string Sha(byte[] b)
        {
            // Returns the digest as lowercase hex without separators.
            using (System.Security.Cryptography.SHA1 h = System.Security.Cryptography.SHA1.Create()) { return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        }
        private static void Finish(int exitCode)
        {
            // Writes UTF-8 without a BOM and ignores write errors, so Shutdown still runs.
            try { File.WriteAllText(Path.Combine(outDir, "p0save4-probe.log"), log.ToString(), new UTF8Encoding(false)); } catch { }
            Application.Current.Shutdown(exitCode);
        }
    }
}
