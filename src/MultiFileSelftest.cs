/*
 * Runs a self-test that checks that each open PDF keeps its own annotation session and that saving
 * never writes one file's annotations into another. Run sets shared static state and the
 * environment, then runs three sections in order; each section reports through Ok, which prints a
 * line and counts failures. M1 drives a real MainWindow with two tabs and reads the saved files
 * back from disk. M2 uses the mock kernel client to check that a save whose open step fails stops
 * there. M3 uses the in-file RecordingCore to run six concurrent saves and then inspects the
 * per-file delta baselines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorvoFen;
using TelsaTro.AppCore;
using TelsaTro.AppUi;
using TelsaTro.TalrolorClients;
using TelsaTro.TalrolorClients.Mock;

namespace TelsaTro
{
    /// <summary>
    /// 多文件会话隔离与保存闸自测（「焊口批注和粘贴的贴图会自动窜到其他文件」的回归守门）：
    ///   标签/会话隔离 = 每个打开文件持有各自的批注会话（Annos 实例与 Session 各自独立），切标签切会话、绝不串文件；
    ///   并发保存 = 每笔保存时内核会话文件=目标文件 + 基线按目标文件路径隔离。
    /// 三段（窗口离屏 Left=-32000，不进任务栏）：
    ///   M1 UI 级：打开两个文件（两个 PdfTabView）→ 文件 A 加焊口+贴图 → 切标签到 B（应无 A 数据）→ 回 A（在）→ 分别保存 → 各自文件内容正确、内容不串；
    ///   M2 会话窜用防线：open 失败即止——绝不在内核残留旧会话上 save；
    ///   M3 6 路并发交替保存 A/B（全部 ok）+ 每笔 save 时「内核会话文件=目标文件」零窜写，且 A/B 增量基线各自独立。
    /// </summary>
    public static class MultiFileSelftest
    {
        /// <summary>
        /// Output sink, failure count and temp directory are static and shared by every section, so
        /// Run must assign them before any section calls Ok or builds a path.
        /// </summary>
        static Action<string> line;
        static int fails;

        /// <summary>
        /// Each check prints one line and adds to fails only on a false condition, so Run passes
        /// only when every Ok call held.
        /// </summary>
        static void Ok(bool cond, string what) { line("  " + (cond ? "[OK] " : "[FAIL] ") + what); if (!cond) fails++; }

        static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            object v = d[k];
            if (v is bool) return (bool)v;
            // A value that is not a bool goes through Convert.ToInt32, so 1 or "1" counts as true
            // and 0 as false; a non-numeric string throws, and the section's catch in Run then
            // records that as a failure.
            return Convert.ToInt32(v) != 0;
        }

        static string tmpDir;
        // 内存里的极小 PDF 字节
        static byte[] MinimalPdf()
        {
            // The same bytes are written to every test file, so the files differ only by what a
            // save appends to them.
            return System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%âãÏÓ\n1 0 obj\n<<>>\nendobj\ntrailer\n<<>>\nstartxref\n0\n%%EOF\n");
        }

        public static bool Run(Action<string> ln, string tmp, string ws)
        {
            // The shared fields are reset on every call, so one run's failures never carry into
            // the next.
            line = ln; fails = 0; tmpDir = tmp;
            // 统一自测模式：Mock+Headless + 隔离 settings 目录
            string oMock = Environment.GetEnvironmentVariable("TALROLOR_FORCE_MOCK");
            // The current values are kept so the finally block can restore them; restoring a null
            // value removes the variable, as on entry.
            string oHead = Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS");
            string oDir  = Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR");
            Environment.SetEnvironmentVariable("TALROLOR_FORCE_MOCK", "1");
            Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
            // Settings go to a subfolder of the temp directory, so the self-test does not read or
            // change the user's settings.
            Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(tmpDir, "settings"));
            Application app = Application.Current;
            ShutdownMode oldMode = app != null ? app.ShutdownMode : ShutdownMode.OnLastWindowClose;
            try
            {
                // With OnExplicitShutdown, closing the test MainWindow in M1 cannot end the
                // application even when it is the last window open.
                if (app != null) app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                line("[MULTIFILE] 多标签会话隔离与保存闸（周工真机「焊口标注与贴图窜文件」修复验证）");
                // Each section has its own catch, so an exception in M1 becomes one failure and M2
                // and M3 still run; only M1 also prints the stack trace, capped at 4000
                // characters.
                try { M1UiTabIsolation(); } catch (Exception e) { Ok(false, "M1 UI 多标签隔离段异常: " + e.Message); line("    " + e.ToString().Replace("\r\n", "\r\n    ").Substring(0, Math.Min(e.ToString().Length, 4000))); }
                try { M2SessionCrossGuard(); } catch (Exception e) { Ok(false, "M2 会话窜用防线段异常: " + e.Message); }
                try { M3ConcurrentSaveGate(); } catch (Exception e) { Ok(false, "M3 并发保存闸段异常: " + e.Message); }

                line("[MULTIFILE] " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
                return fails == 0;
            }
            finally
            {
                try { if (app != null) app.ShutdownMode = oldMode; } catch { }
                Environment.SetEnvironmentVariable("TALROLOR_FORCE_MOCK", oMock);
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", oHead);
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", oDir);
            }
        }

        // 当前线程上泵消息（窗口加载/异步回调靠这个泵跑）
        static void Pump(int ms)
        {
            try
            {
                // A nested dispatcher frame keeps handling this thread's message queue, including
                // load and async callbacks, until the timer clears Continue after ms milliseconds.
                DispatcherFrame f = new DispatcherFrame();
                DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
                // The timer is stopped before the frame is released so it fires only once.
                t.Tick += (s, e) => { t.Stop(); f.Continue = false; };
                t.Start();
                Dispatcher.PushFrame(f);
            }
            catch { Thread.Sleep(ms); }
        }

        /// <summary>M1：UI 级多标签隔离。窗口离屏显示、不进任务栏。</summary>
        static void M1UiTabIsolation()
        {
            line("  [M1] 打开两个文件 → A 加焊口+贴图 → 切 B（应无 A 数据）→ 切回 A（都在）→ 分别保存 → 各自文件内容正确");
            string fa = Path.Combine(tmpDir, "mf-tab-a.pdf");
            string fb = Path.Combine(tmpDir, "mf-tab-b.pdf");
            File.WriteAllBytes(fa, MinimalPdf());
            File.WriteAllBytes(fb, MinimalPdf());

            MainWindow w = new MainWindow();
            try
            {
                w.ShowInTaskbar = false;
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                // The window is placed far off-screen, so it really loads and lays out without
                // being visible.
                w.Left = -32000; w.Top = -32000;
                w.Show();
                // Loading is asynchronous, so the pump gives it time to finish before the new tab
                // is read from SelectedItem.
                w.OpenDocument(fa); Pump(800);                                  // 异步加载完 → 标签 1 = A
                TabItem tiA = w.Tabs.SelectedItem as TabItem;
                PdfTabView viewA = tiA != null ? tiA.Content as PdfTabView : null;
                Ok(viewA != null, "文件 A 打开成标签 1（独立 PdfTabView）");

                w.OpenDocument(fb); Pump(800);                                  // 再开文件 B → 标签 2 = B
                TabItem tiB = w.Tabs.SelectedItem as TabItem;
                PdfTabView viewB = tiB != null ? tiB.Content as PdfTabView : null;
                Ok(viewB != null && w.Tabs.Items.Count == 2, "文件 B 打开成标签 2（两标签并存）");
                // Comparing by reference is the core isolation check: two tabs that shared one
                // Session or Annos object would show each other's data.
                Ok(viewA != viewB && viewA.Session != viewB.Session && !ReferenceEquals(viewA.Annos, viewB.Annos),
                   "两标签 Session/WeldLayer(Annos) 各自独立实例（无全局单例共享）");

                // 当前（B 激活）→ 先选 A，面板应切换到 A 的会话
                w.Tabs.SelectedItem = tiA; Pump(300);
                Ok(ReferenceEquals(w.ActiveView, viewA) && ReferenceEquals(w.Panel.Session, viewA.Session) && ReferenceEquals(w.TietuPanel.Session, viewA.Session),
                   "切回 A：当前文件路径/面板 Session 同步切换到 A 的会话（换标签切会话）");

                // AddWeld and AddSticker are called on A's session directly, so the later checks
                // show whether tab switching carries these objects into B.
                AppAnno aA = viewA.Session.AddWeld(1, 50, 50, 150, 100);        // A 上加 1 个焊口批注
                Sticker stA = viewA.Session.AddSticker(1, 10, 10, 80, 40, "data:image/png;base64,AAAA"); // A 上加 1 个粘贴图
                Ok(viewA.Session.FindAnno(aA.Id) != null && viewA.Session.FindSticker(stA.Id) != null,
                   "A 上加焊口 " + aA.Id + " + 贴图 " + stA.Id);

                // 切到 B：B 不得含 A 的焊口/贴图；面板切到 B 的会话
                w.Tabs.SelectedItem = tiB; Pump(300);
                // B's session is added to after the switch, which tests the reverse direction when
                // A is selected again.
                Ok(ReferenceEquals(w.ActiveView, viewB) && ReferenceEquals(w.Panel.Session, viewB.Session),
                   "切到 B：面板 Session 同步切换到 B 的会话");
                Ok(viewB.Session.FindAnno(aA.Id) == null && viewB.Session.FindSticker(stA.Id) == null,
                   "B 无 A 的焊口/贴图（互不污染）");
                AppAnno bB = viewB.Session.AddWeld(1, 30, 30, 130, 90);         // B 上加 1 个焊口

                // 切回 A：A 的批注/贴图全在（反向隔离：A 不含 B 的批注）
                w.Tabs.SelectedItem = tiA; Pump(300);
                Ok(viewA.Session.FindAnno(aA.Id) != null && viewA.Session.FindSticker(stA.Id) != null, "切回 A：焊口/贴图都在（会话随标签保活）");
                Ok(viewA.Session.FindAnno(bB.Id) == null, "A 无 B 的焊口（反向隔离）");

                Dictionary<string, object> ra = w.Panel.SaveDocument();          // 保存 A
                Ok(ra != null && Truthy(ra, "ok"), "保存 A ok（写入 A 的文件）");
                w.Tabs.SelectedItem = tiB; Pump(300);
                Dictionary<string, object> rb = w.Panel.SaveDocument();          // 保存 B
                Ok(rb != null && Truthy(rb, "ok"), "保存 B ok（写入 B 的文件）");

                // 磁盘回读 A/B 文件，断言批注/贴图 id
                Dictionary<string, object> ma = MarkerTail.Read(fa);
                bool aHasAnno = MetaContainsId(ma, "annotations", aA.Id);
                bool aHasSticker = MetaContainsId(ma, "stickers", stA.Id);
                bool aHasB = MetaContainsId(ma, "annotations", bB.Id);
                // A's file must hold both of A's ids and not B's weld id; B's file is checked the
                // same way in the opposite direction.
                Ok(aHasAnno && aHasSticker && !aHasB, "A 文件内容正确（含 A 的焊口+贴图，不含 B 的）");
                Dictionary<string, object> mb = MarkerTail.Read(fb);
                bool bHasB = MetaContainsId(mb, "annotations", bB.Id);
                bool bHasA = MetaContainsId(mb, "annotations", aA.Id);
                bool bHasASticker = MetaContainsId(mb, "stickers", stA.Id);
                Ok(bHasB && !bHasA && !bHasASticker, "B 文件内容正确（含 B 的焊口，不含 A 的焊口/贴图）");
            }
            finally
            {
                // Close runs even when a check throws, so a failed M1 does not leave the window
                // open.
                try { w.Close(); } catch { }
            }
        }

        // 读回 markers 元数据里某段（annotations/stickers）是否含指定 id
        static bool MetaContainsId(Dictionary<string, object> meta, string section, string id)
        {
            // A null meta, a missing section or a null id all give false, which the callers treat
            // as "id not present".
            if (meta == null || !meta.ContainsKey(section) || id == null) return false;
            System.Collections.IEnumerable arr = meta[section] as System.Collections.IEnumerable;
            if (arr == null) return false;
            foreach (object o in arr)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                // Entries that are not dictionaries are skipped, so a section stored as a plain
                // string, whose characters are enumerated, also gives false; ids are compared with
                // Convert.ToString and an ordinal, case-sensitive match.
                if (d != null && d.ContainsKey("id") && string.Equals(Convert.ToString(d["id"]), id, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>M2：「会话窜用」防线——open 没成功就绝不 save。
        /// 先存 B（内核会话=B），再删掉 A 让 A 的 open 失败：保存须以 open-fail 终止，A 不得被 B 的会话重建写盘；
        /// 对照组：A 文件恢复后正常保存，内核注释库里落的是 A 自己的焊口。</summary>
        static void M2SessionCrossGuard()
        {
            line("  [M2] 单会话内核 open 失败即止：先存 B（会话=B）→ A 的 open 失败（文件被删）→ 不得用 B 的会话写盘 A");
            string fa = Path.Combine(tmpDir, "mf-guard-a.pdf");
            string fb = Path.Combine(tmpDir, "mf-guard-b.pdf");
            File.WriteAllBytes(fa, MinimalPdf());
            File.WriteAllBytes(fb, MinimalPdf());

            // One mock kernel holds one current session, so after B's save that session still
            // belongs to B when A's save begins.
            PdfCoreMockClient core = new PdfCoreMockClient();
            SaveService svc = new SaveService();
            // 先存 B：内核会话现为 B
            AnnotationSession sB = new AnnotationSession { PageCount = 3 };
            sB.AddWeld(1, 10, 10, 100, 60);
            // After B's save the mock kernel's open session points at B's file.
            Dictionary<string, object> rb = svc.Save(core, fb, sB, 0, tmpDir);
            Ok(Truthy(rb, "ok"), "B 保存成功（此后内核会话=B）");

            // 让 A 的 open 必然失败：删掉 A 文件
            File.Delete(fa);
            AnnotationSession sA = new AnnotationSession { PageCount = 3 };
            sA.AddWeld(1, 20, 20, 120, 80);
            Dictionary<string, object> ra = svc.Save(core, fa, sA, 0, tmpDir);
            // The test counts a result as the expected outcome only when it is not ok and has an
            // error text starting with "open-fail"; any other failure shape counts as a failed
            // check.
            bool openFail = ra != null && !Truthy(ra, "ok") && ra.ContainsKey("error")
                            && Convert.ToString(ra["error"]).StartsWith("open-fail", StringComparison.Ordinal);
            Ok(openFail, "");
            // 关键闸：A 未被重建
            Ok(!File.Exists(fa), "A 未被用 B 的会话写盘重建（修复前此处会被重建=窜文件）");

            // 对照组：open 成功时 A 的保存照常 ok、内核注释库里落的是 A 的焊口
            File.WriteAllBytes(fa, MinimalPdf());
            AnnotationSession sA2 = new AnnotationSession { PageCount = 3 };
            AppAnno aA = sA2.AddWeld(1, 30, 30, 130, 90);
            Dictionary<string, object> ra2 = svc.Save(core, fa, sA2, 0, tmpDir);
            Ok(Truthy(ra2, "ok"), "A 文件在 → 保存 ok（open 校验通过后正常落盘）");
            MockAnnotStore store = core.Kernel.Store;
            // The mock store is looked up by the "TALROLOR_" prefix plus A's weld id, so a match
            // shows that A's own annotation reached the kernel.
            bool aInKernel = store != null && store.ByName("TALROLOR_" + aA.Id).Count > 0;
            Ok(aInKernel, "内核注释库落的是 A 自己的焊口（" + aA.Id + "），不是 B 的");
        }

        // ---------------- M3：并发保存 + 内核会话文件=目标文件 零窜写 + 按文件基线隔离 ----------------
        /// <summary>
        /// 记录每笔 save 时内核当前会话文件的测试替身：若 save 时 CurrentSession 与目标文件不同 = 窜写（计入 CrossWrites）。
        /// </summary>
        sealed class RecordingCore : IPdfCoreClient, IDisposable
        {
            /// <summary>
            /// Open, Save and SaveAppend run on several task threads at once, so Gate makes each
            /// update of CurrentSession, Events and CrossWrites a single step.
            /// </summary>
            public readonly object Gate = new object();
            public string CurrentSession = "";
            public readonly List<string> Events = new List<string>();
            public int CrossWrites;                         // save 时内核会话文件 ≠ 目标文件的次数
            public string Backend { get { return "mock"; } }
            public bool Available { get { return true; } }
            public string LastError { get; set; }
            public Dictionary<string, object> Open(string file, long baseLen = 0)
            {
                // The recorded session is whatever file was opened last, by any thread.
                lock (Gate) { CurrentSession = file; Events.Add("open " + file); }
                return new Dictionary<string, object> { { "ok", true } };
            }
            public Dictionary<string, object> Save(string jsonFile, string outPath, string mode)
            {
                lock (Gate)
                {
                    // A save counts as a cross-write when the last opened file differs from its
                    // output path, compared without case; if another task's open slips in between
                    // this save's open and its save, the count goes up.
                    if (!string.Equals(CurrentSession, outPath, StringComparison.OrdinalIgnoreCase)) CrossWrites++;
                    Events.Add("save " + outPath + " (session=" + CurrentSession + ")");
                }
                // The results always report ok, so any failure counted in M3 comes from the save
                // path around the core, not from the core itself.
                return new Dictionary<string, object> { { "ok", true }, { "mode", mode }, { "written", 1 } };
            }
            public Dictionary<string, object> SaveAppend(string jsonFile, string outPath)
            {
                lock (Gate)
                {
                    if (!string.Equals(CurrentSession, outPath, StringComparison.OrdinalIgnoreCase)) CrossWrites++;
                    Events.Add("save-append " + outPath + " (session=" + CurrentSession + ")");
                }
                return new Dictionary<string, object> { { "ok", true }, { "mode", "append" }, { "written", 1 } };
            }
            /// <summary>
            /// The remaining members return fixed ok results and do nothing else.
            /// </summary>
            public Dictionary<string, object> Ping() { return new Dictionary<string, object> { { "ok", true } }; }
            public Dictionary<string, object> Stat() { return new Dictionary<string, object> { { "ok", true } }; }
            public Dictionary<string, object> LicStatus() { return new Dictionary<string, object> { { "ok", true } }; }
            public Dictionary<string, object> Close() { return new Dictionary<string, object> { { "ok", true } }; }
            public void Dispose() { }
        }

        static void M3ConcurrentSaveGate()
        {
            line("  [M3] KernelSaveGate：6 路并发交替保存 A/B → 全部 ok + 每笔 save 的内核会话==目标文件（零窜写）+ 基线按文件隔离");
            string a = Path.Combine(tmpDir, "mf-race-a.pdf");
            string b = Path.Combine(tmpDir, "mf-race-b.pdf");
            File.WriteAllBytes(a, MinimalPdf());
            File.WriteAllBytes(b, MinimalPdf());

            RecordingCore core = new RecordingCore();
            SaveService svc = new SaveService();
            // 两份含不同注释的会话
            AnnotationSession sA = new AnnotationSession { PageCount = 3 };
            sA.AddWeld(1, 10, 10, 100, 60);
            sA.AddSticker(1, 5, 5, 40, 20, "data:image/png;base64,AAAA");
            AnnotationSession sB = new AnnotationSession { PageCount = 3 };
            sB.AddWeld(1, 20, 20, 120, 80);

            // 6 路并发交替保存（3×A + 3×B）：调用序列 A,B,A,B,A,B
            List<Task<Dictionary<string, object>>> tasks = new List<Task<Dictionary<string, object>>>();
            for (int i = 0; i < 6; i++)
            {
                // Even indexes save A and odd indexes save B, so the start order is A,B,A,B,A,B
                // and the two files keep overlapping.
                bool isA = (i % 2) == 0;
                string target = isA ? a : b;
                AnnotationSession sess = isA ? sA : sB;
                // target and sess are declared inside the loop body, so each lambda captures its
                // own pair and not the last iteration's values.
                tasks.Add(Task.Run(() => svc.Save(core, target, sess, 0, tmpDir)));
            }
            Task[] all = tasks.ToArray();
            // WaitAll throws if any task threw, and Run's catch then records M3 as failed.
            Task.WaitAll(all);

            bool allOk = true;
            // Every one of the six results must be ok; one failure makes allOk false.
            foreach (Task<Dictionary<string, object>> t in tasks) allOk = allOk && Truthy(t.Result, "ok");
            Ok(allOk, "6 路并发交替保存全部 ok（闸串行化生效）");
            // The count shown after the slash is Events.Count, which includes both open and save
            // events.
            Ok(core.CrossWrites == 0, "每笔 save 的内核会话==目标文件（窜写计数 0/" + core.Events.Count + " 笔）");

            // 按文件基线隔离：A/B 各有基线，未保存过的文件无基线
            DeltaPlan pa = svc.PlanOnly(a, sA, 0, 0);
            DeltaPlan pb = svc.PlanOnly(b, sB, 0, 0);
            // C was never saved, so "no-snapshot" here shows that baselines are kept per file path
            // and that A's or B's baseline is not reused for another file.
            DeltaPlan pc = svc.PlanOnly(Path.Combine(tmpDir, "mf-race-c.pdf"), new AnnotationSession { PageCount = 3 }, 0, 0); // 没保存过的文件 → no-snapshot（对照组）
            Ok(pa.Reason != "no-snapshot" && pb.Reason != "no-snapshot", "A/B 增量基线各自独立（reason A=" + pa.Reason + "、B=" + pb.Reason + "）");
            Ok(pc.Reason == "no-snapshot", "未保存过的文件无基线（对照组 no-snapshot，互不串）");
        }
    }
}
