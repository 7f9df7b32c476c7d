/*
 * Self-tests the auto-save chain and reports every check as an [OK] or [FAIL] line. The chain
 * covers the change-count gate, which session operations raise a change tick, open-time self-heal
 * raising no tick, the PowerGuard backup/pending/restore cycle, the "no changes, no save"
 * criterion, and a full save through a mock client. Run stores the output sink and resets the
 * failure count in static fields, points the settings directory at a temp sandbox, then runs six
 * sections in order. Each section is wrapped in its own try/catch, so an exception costs one
 * failure and the remaining sections still run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TorvoFen;
using TelsaTro.AppCore;

namespace TelsaTro
{
    // ---------- 打开自愈三项的 CI 锁（FIX2-1826）----------
    public static class AutoSaveSelftest
    {
        /// <summary>
        /// Output sink assigned by Run. Ok and every section write through it, so they only work
        /// after Run has set it.
        /// </summary>
        private static Action<string> line;
        /// <summary>
        /// Count of failed assertions for the current Run. Run returns true only if it is still
        /// zero at the end.
        /// </summary>
        private static int fails;

        /// <summary>
        /// Prints an indented [OK] or [FAIL] line and counts the failure instead of throwing, so
        /// the later checks in a section still execute.
        /// </summary>
        private static void Ok(bool cond, string what)
        {
            line("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        public static bool Run(Action<string> ln, string tmpDir, string ws)
        {
            line = ln;
            // Reset here so failures from an earlier Run do not leak into this result.
            fails = 0;
            // 设置目录指向临时沙箱
            try
            {
                // Settings go to a "settings" folder under tmpDir. Any error creating it or
                // setting the variable is swallowed, so the test sections run regardless.
                var st = Path.Combine(tmpDir, "settings");
                Directory.CreateDirectory(st);
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", st);
            }
            catch { }
            line("[20] AUTOSAVE-100V2（改动计数+满100/停手1.5s 触发）+ 断电保护恢复链（PowerGuard）");
            // Sections run in this fixed order. An exception message becomes a single failed check
            // with the section's label.
            try { GateCheck(); } catch (Exception ex) { Ok(false, "计数闸段异常: " + ex.Message); }
            try { TickSourceCheck(); } catch (Exception ex) { Ok(false, "计数来源段异常: " + ex.Message); }
            try { SelfHealNoTickCheck(tmpDir); } catch (Exception ex) { Ok(false, "自愈不触发段异常: " + ex.Message); }
            try { PendingCheck(tmpDir); } catch (Exception ex) { Ok(false, "pending 恢复段异常: " + ex.Message); }
            try { PendingChangesCheck(); } catch (Exception ex) { Ok(false, "无改动判据段异常: " + ex.Message); }
            try { SaveLandCheck(tmpDir); } catch (Exception ex) { Ok(false, "改动→保存→落盘段异常: " + ex.Message); }
            line("[20] AUTOSAVE-POWER " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
            return fails == 0;
        }

        // 计数闸单元自检。
        private static void GateCheck()
        {
            line("  [T1] 计数闸（满阈值触发/失败重试语义/Reset/批量抑制）");
            // The threshold is lowered to 5 before the gate is created and cleared at the end of
            // this section.
            Environment.SetEnvironmentVariable("TALROLOR_AUTOSAVE_TICKS", "5");   // 测试开关：暂测 5 次小阈值
            var g = new AutoSaveGate();
            int fired = 0;
            g.OnThreshold = () => fired++;
            // Trace: four ticks give Ticks=4 with fired=0. The fifth reaches 5 and fires once, and
            // a sixth fires again because firing does not clear the count.
            for (int i = 0; i < 4; i++) g.Tick();
            Ok(g.Ticks == 4 && fired == 0, "4 次改动未满 5 → 不触发（ticks=4）");
            g.Tick();
            Ok(g.Ticks == 5 && fired == 1, "第 5 次改动 → 满阈值触发 1 次");
            g.Tick();
            Ok(fired == 2, "阈值后每次改动仍触发（保存失败重试语义：触发不清零，保存成功才 Reset）");
            g.Reset();
            Ok(g.Ticks == 0, "Reset 清零（保存成功/换文档复位）");
            // Suppress and Resume are called on the type, not on g. Trace after Reset: ten
            // suppressed ticks leave 0, four more give 4 with fired still 2, and the next one
            // fires for a third time.
            AutoSaveGate.Suppress();
            for (int i = 0; i < 10; i++) g.Tick();
            Ok(g.Ticks == 0, "Suppress（批量排版期间）Tick 不计数");
            AutoSaveGate.Resume();
            for (int i = 0; i < 4; i++) g.Tick();
            Ok(g.Ticks == 4 && fired == 2, "Resume 后恢复计数（4 次未满阈值不触发）");
            g.Tick();
            Ok(g.Ticks == 5 && fired == 3, "Resume 后满阈值触发");
            Environment.SetEnvironmentVariable("TALROLOR_AUTOSAVE_TICKS", null);   // 解除测试开关
        }

        // 操作计数来源自检：用户操作各 +1；内部标脏（Mark*）不动计数。
        private static void TickSourceCheck()
        {
            line("  [T2] 计数来源（焊口/参数/贴图各计 1 次；内部标脏与计数去耦）");
            var s = new AnnotationSession { PageCount = 5 };
            // n counts ChangeTicked events, one expected per user operation.
            int n = 0;
            s.ChangeTicked += () => n++;
            var w = s.AddWeld(1, 10, 10, 40, 40);               // ① 新建焊口
            Ok(n == 1, "放焊口 +1（n=1）");
            s.MoveAnno(w.Id, 5, 5);                            // ② 移动焊口
            Ok(n == 2, "移动焊口 +1");
            s.EditAnno(w.Id, new Dictionary<string, string> { { "lineNumber", "P-101" } }, true); // ③ 参数修改（编辑面板）
            Ok(n == 3, "参数修改（编辑面板）+1");
            var w2 = s.AddWeld(1, 100, 100, 130, 130);          // 备用焊口
            s.RemoveAnno(w2.Id);                                // ④ 删焊口
            // Expected 5 because adding w2 and removing it each tick once.
            Ok(n == 5, "删焊口 +1（放+删共 2）");
            var w3 = s.AddWeld(2, 10, 10, 40, 40);              // 批量删除测试焊口
            s.RemoveMany(new[] { w3.Id });                      // ④b 批量删除
            // Adding w3 gives 6. RemoveMany is one operation, so it adds one tick, giving 7.
            Ok(n == 7, "批量删除（删焊口）按操作 +1");
            var bp = new BatchParams { SelectedIds = new HashSet<string> { w.Id }, LineNumber = "P-102" };
            var br = s.BatchEdit(bp);                           // ⑤ 批量修改
            // Batch edit should tick only when it matched something, so every later expectation
            // shifts by one depending on hit.
            bool hit = br.Hit > 0;
            Ok(n == (hit ? 8 : 7), "批量修改（参数修改）命中 +1");
            var st = s.AddSticker(1, 5, 5, 50, 30, "data:image/png;base64,AA=="); // ⑥ 贴图放置
            Ok(n == (hit ? 9 : 8), "贴图放置 +1（李总明确：贴图也触发）");
            s.MoveSticker(st.Id, 1, 1);
            s.ResizeSticker(st.Id, 60, 40);
            s.RemoveSticker(st.Id);
            // Trace with hit: 8 after batch edit, 9 after the sticker, then move, resize and
            // remove give 12.
            Ok(n == (hit ? 12 : 11), "贴图移动/缩放/删除各 +1");
            var ln = s.AddLine(1, 5, 5, 50, 50, "#E60000", 2, 0.6);    // ⑦ 延长线
            s.MoveLine(ln.Id, 1, 1);
            s.RemoveLine(ln.Id);
            // Line add, move and remove add three more: 15 with hit, 14 without.
            Ok(n == (hit ? 15 : 14), "直线放/移/删各 +1");
            int before = n;
            s.Undo();                                           // ⑧⑨ 撤销/重做
            s.Redo();
            Ok(n == before + 2, "撤销/重做各 +1");
            int q = n;
            s.MarkAnnoId(w.Id);                                 // 内部标脏：不计数
            s.MarkPage(1);
            s.MarkParamDirty();
            s.MarkStickerPage(1);
            // Internal marking used by loading and adaptation paths must leave the tick count
            // unchanged.
            Ok(n == q, "Mark* 内部标脏不重复计数（装载/适配路径与操作计数去耦）");
            int m = n;
            s.NoteUserChange();                                 // ⑩ 画布拖动/整组微调提交点
            Ok(n == m + 1, "NoteUserChange（画布拖动/整组微调提交点）+1");
        }

        // 打开自愈（FIX2-1826）= 内部整理，不触发计数；
        // 修复（剔除的超页焊口）随下一次手动保存固化（IdentityChanged 仍在）。
        private static void SelfHealNoTickCheck(string tmpDir)
        {
            line("  [T3] 打开自愈不触发（FIX2-1826）");
            var p = Path.Combine(tmpDir, "as-selfheal.pdf");
            // A small PDF-like file gives SelfHeal a real path to open.
            File.WriteAllBytes(p, Encoding.ASCII.GetBytes("%PDF-1.4\n%âãÏÓ\n1 0 obj\n<<>>\nendobj\ntrailer\n<<>>\nstartxref\n0\n%%EOF\n"));
            using (var mock = new TalrolorClients.PdfAnnotMockClient())
            {
                var s = new AnnotationSession { PageCount = 2 };
                s.Annos.Add(new AppAnno { Id = "P1", Page = 1, Size = 32, BubbleX = 100, BubbleY = 100 });
                // Page 9 lies beyond PageCount 2, so this annotation is the orphan self-heal
                // should drop.
                s.Annos.Add(new AppAnno { Id = "P9", Page = 9, Size = 32, BubbleX = 100, BubbleY = 100 }); // 孤儿
                int fired = 0;
                s.ChangeTicked += () => fired++;
                // Self-heal should raise no tick but still set IdentityChanged, so the repair is
                // kept at the next save.
                AnnoLoader.SelfHeal(s, p, 2, mock, null, false);
                Ok(fired == 0, "打开自愈（剔除超页焊口）不触发改动计数");
                Ok(s.IdentityChanged, "自愈标脏仍在（修复随手动保存固化）");
            }
        }

        // PowerGuard：保存前备份 → pending → 保存成功清除 → 主文件损坏/缺失时从备份恢复。
        private static void PendingCheck(string tmpDir)
        {
            line("  [T4] PowerGuard（保存前备份 → pending → 损坏/缺失恢复 → MarkDone）");
            var pdf = Path.Combine(tmpDir, "pg-main.pdf");
            // Known bytes let the restore checks compare content exactly.
            var orig = Encoding.UTF8.GetBytes("PDF-ORIGINAL-CONTENT-0123456789");
            File.WriteAllBytes(pdf, orig);
            // The backup has to exist before WritePending records its path.
            string bak = SaveJournal.Backup(pdf);
            Ok(!string.IsNullOrEmpty(bak) && File.Exists(bak), "保存前备份成功（save-journal）");
            Ok(PowerGuard.FindPending(pdf) == null, "未记录 pending 前查询为 null");
            PowerGuard.WritePending(pdf, bak);
            Ok(string.Equals(PowerGuard.FindPending(pdf), bak, StringComparison.Ordinal), "WritePending 后可查询到备份路径（断电判据）");
            // Overwriting the main file stands in for a save interrupted mid-write while a pending
            // record exists.
            File.WriteAllBytes(pdf, Encoding.UTF8.GetBytes("CORRUPTED-HALF-WRITE"));          // 模拟保存中途断电
            Ok(PowerGuard.RestorePending(pdf), "RestorePending 恢复成功");
            var back = File.ReadAllBytes(pdf);
            Ok(back.Length == orig.Length && Encoding.UTF8.GetString(back) == Encoding.UTF8.GetString(orig), "主文件字节恢复到保存前状态");
            // A successful RestorePending is expected to also clear the pending record.
            Ok(PowerGuard.FindPending(pdf) == null, "恢复后 pending 记录清除");
            // 损坏主文件 → 搜最新备份替换主文件
            File.WriteAllBytes(pdf, Encoding.UTF8.GetBytes("CORRUPTED-AGAIN"));
            // The test expects the earlier backup to be found again here even after RestorePending
            // ran.
            string latest = PowerGuard.FindLatestBackup(pdf);
            Ok(!string.IsNullOrEmpty(latest), "FindLatestBackup 命中（损坏恢复路径）");
            Ok(PowerGuard.RestoreFromBackup(pdf, latest) && File.ReadAllBytes(pdf).Length == orig.Length, "RestoreFromBackup 恢复（损坏主文件 → 备份覆盖）");
            File.Delete(pdf);                                                                  // 模拟主文件缺失
            // The same backup must recreate the main file when it is missing entirely.
            Ok(PowerGuard.RestoreFromBackup(pdf, latest) && File.Exists(pdf), "文件缺失 → 从备份恢复");
            // 保存成功后清除：MarkDone 删除 pending 记录
            PowerGuard.WritePending(pdf, bak);
            // Rewriting the record first makes sure MarkDone has a record to clear.
            PowerGuard.MarkDone(pdf);
            Ok(PowerGuard.FindPending(pdf) == null, "MarkDone（保存成功）清除 pending");
        }

        // "无改动不存"：HasPendingChanges 判据自检。
        // 仅 ForceFullOnce 仍判无改动；保存成功后脏清空。
        private static void PendingChangesCheck()
        {
            line("  [T5] HasPendingChanges（无改动不存判据）");
            var s = new AnnotationSession { PageCount = 3 };
            Ok(!PowerGuard.HasPendingChanges(s), "全新会话无改动 → 不存");
            // ForceFullOnce alone must not count as a change.
            s.ForceFullOnce = true;
            Ok(!PowerGuard.HasPendingChanges(s), "仅 ForceFullOnce（打开自愈）→ 不触发自动保存");
            s.ForceFullOnce = false;
            s.AddWeld(1, 10, 10, 40, 40);
            // OnSaveOk is expected to clear all dirty state, so each following check starts from a
            // clean session.
            s.OnSaveOk(false);
            Ok(!PowerGuard.HasPendingChanges(s), "保存成功后无改动 → 不存");
            s.AddSticker(1, 5, 5, 50, 30, "data:image/png;base64,AA==");
            Ok(PowerGuard.HasPendingChanges(s), "贴图放置 → 有改动（贴图也触发）");
            s.OnSaveOk(false);
            s.MarkParamDirty();
            Ok(PowerGuard.HasPendingChanges(s), "参数修改 → 有改动");
            s.OnSaveOk(false);
            // Setting IdentityChanged alone, with no other dirty state, must count as a change.
            s.IdentityChanged = true;
            Ok(PowerGuard.HasPendingChanges(s), "身份哨兵（删/撤销换数组）→ 有改动");
        }

        // 改动 → 满阈值（测试下 2）→ 保存触发 → mockcore 保存成功 → 文件落盘 → pending 已清。
        private static void SaveLandCheck(string tmpDir)
        {
            line("  [T6] 改动触发自动保存 → 文件落盘（测试开关 TALROLOR_AUTOSAVE_TICKS + mockcore 保存管线）");
            // With a threshold of 2, the second user operation should fire the gate.
            Environment.SetEnvironmentVariable("TALROLOR_AUTOSAVE_TICKS", "2");
            int fired = 0;
            var gate = new AutoSaveGate();
            gate.OnThreshold = () => fired++;
            var s = new AnnotationSession { PageCount = 3 };
            // Connects session ticks to the gate, so every user operation counts toward the
            // threshold.
            s.ChangeTicked += () => gate.Tick();      // 用户操作即计数
            var pdf = Path.Combine(tmpDir, "as-land.pdf");
            File.WriteAllBytes(pdf, Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n"));
            s.AddWeld(1, 10, 10, 40, 40);
            Ok(fired == 0, "1 个改动未满阈值 → 不触发");
            s.AddSticker(1, 5, 5, 50, 30, "data:image/png;base64,AA==");            // 贴图放置也计数
            Ok(fired == 1, "贴图放置计第 2 次 → 满阈值触发（测试开关）");
            Ok(PowerGuard.HasPendingChanges(s), "触发时存在待保存改动");
            var svc = new SaveService();
            var save = svc.Save(new TalrolorClients.PdfCoreMockClient(), pdf, s, 0, tmpDir);
            // The save result is a dictionary. Success needs a non-null result with an "ok" entry
            // that converts to a nonzero int.
            bool ok = save != null && save.ContainsKey("ok") && Convert.ToInt32(save["ok"]) != 0;
            Ok(ok, "SaveService 保存成功（模式=" + (save != null && save.ContainsKey("mode") ? Convert.ToString(save["mode"]) : "?") + "）");
            Ok(File.Exists(pdf) && new FileInfo(pdf).Length > 0, "文件已落盘");
            Ok(!PowerGuard.HasPendingChanges(s), "保存成功后脏清空（下次自动保存判据=无改动不存）");
            // Expects SaveService to clear the pending record itself after a successful save.
            Ok(PowerGuard.FindPending(pdf) == null, "保存成功后 pending 记录已清（SaveService MarkDone 接线）");
            Environment.SetEnvironmentVariable("TALROLOR_AUTOSAVE_TICKS", null);
        }
    }
}
