using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    /// <summary>
    /// 保存回归（--savetest）：在样本副本上加两个焊口 → 保存 → 重新打开读回比打开时多两个；删一个再存 → 读回比打开时多一个。
    /// 结果写 savetest.log（SAVETEST DONE pass=.. fail=..），退出码 0/1。
    /// </summary>
    public static class SaveTest
    {
        public static void Run(MainWindow w, string pdfPath)
        {
            // Keeps the app running after the window closes, so the exit code passed to Shutdown
            // in the Closed handler is the one the process ends with.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "savetest.log");
            var log = new StringBuilder();
            int pass = 0, fail = 0;
            Action<bool, string> A = delegate(bool b, string s) { if (b) pass++; else fail++; log.AppendLine((b ? "  [PASS] " : "  [FAIL] ") + s); };
            // Every path ends in w.Close(), so this handler is the only place the log is written
            // and the exit code chosen.
            w.Closed += delegate
            {
                log.AppendLine("SAVETEST DONE pass=" + pass + " fail=" + fail);
                // A failed log write is swallowed so the shutdown below still runs.
                try { File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(false)); } catch { }
                // Exit 0 needs no failure and at least one pass, so a run that checked nothing
                // reports failure.
                Application.Current.Shutdown(fail == 0 && pass > 0 ? 0 : 1);
            };
            try
            {
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                // 只在副本上改，样本原件不动
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".savetest");
                Directory.CreateDirectory(dir);
                // The copy is overwritten if two runs start in the same second.
                string copy = Path.Combine(dir, "savetest-" + DateTime.Now.ToString("HHmmss") + ".pdf");
                File.Copy(Path.GetFullPath(pdfPath), copy, true);
                w.OpenDocument(copy);
                PdfTabView v = w.ActiveView;
                if (v == null) { A(false, "打开失败：" + w.LastOpenError); w.Close(); return; }
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(1500));
                v.EnsureAnnoReady();
                // Baseline of the program's own welds only; the reopened count below uses the same
                // filter so the two compare.
                int before = v.Session.Annos.Count(a => a != null && !a.External);
                // Read back as a fresh open does: the file reopened and loaded into a session of its own; the program's own welds only.
                Func<int> reopened = () =>
                {
                    using (var cf = new ClientFactory(null))
                    {
                        var doc = PdfDocument.Open(cf.Annot, copy);
                        try
                        {
                            var s = new AnnotationSession { PageCount = doc.PageCount };
                            AnnoLoader.LoadInto(s, copy, doc.PageCount, cf.Annot, cf.KernelBinDir, doc);
                            return s.Annos.Count(a => a != null && !a.External);
                        }
                        finally { doc.Dispose(); }
                    }
                };
                // Only this weld is removed later, so the second check expects exactly one more
                // than the baseline.
                var added = v.Session.AddWeld(1, 60, 60, 120, 120);
                v.Session.AddWeld(1, 60, 200, 120, 260);
                var r1 = w.Panel.SaveDocument(true);
                // Shows the save mode on success, otherwise the error, otherwise "?".
                A(r1 != null && Equals(r1["ok"], true), "加两个焊口后保存：" + (r1 != null && r1.ContainsKey("mode") ? r1["mode"] : r1 != null && r1.ContainsKey("error") ? r1["error"] : "?"));
                int back1 = reopened();
                A(back1 == before + 2, "重新打开读回 " + back1 + " 个（打开时 " + before + "，应 +2）");
                v.Session.RemoveAnno(added.Id);
                var r2 = w.Panel.SaveDocument(true);
                int back2 = reopened();
                A(r2 != null && Equals(r2["ok"], true) && back2 == before + 1, "删一个再存，重新打开读回 " + back2 + " 个（应 " + (before + 1) + "）");
            }
            catch (Exception e) { A(false, "异常 " + e.Message); }
            w.Close();
        }
    }
}
