/*
 * Runs a self-test of the save path's delta mode, in which a save appends only the changed pages
 * to an existing PDF, and checks when it must fall back to a full rewrite. Run sets the shared
 * static state (output sink, failure count, temp folder) that every helper and case reads, so it
 * must be called first. Each case writes its own temp PDF with a marker tail, registers a baseline
 * on a fresh SaveService and then changes the session. It then checks either the plan from
 * PlanOnly or the result dictionary from Save, plus the file bytes, the save logs and a reload
 * through AnnoLoader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TelsaTro.AppCore;

namespace TelsaTro
{
    // ============================================================
    // DELTAALWAYS 恒增量验证（常规 + 首存带基线）
    // ============================================================
    // 验收项：
    //   D1 基线闸：无 marker 文件不建基线 → 首存全量兜底；有 marker → 建基线，首存可增量
    //   D2 大文件稳态加载：有 marker 文件打开 → 基线建立
    //   D3 413 页循环改 5 页 → 保存 mode=delta（首存"带基线"）
    //   D4 重开后改 1 页 → 保存 delta（常规）；重开后数据完整
    //   D5 改 200 页（>100）→ 收口全量（保留保护）
    //   D6 60% 页数口径不回退：10 页改 7 页 → 全量；改 6 页 → delta
    //   D7 保存耗时对比（delta vs full，实测日志）
    //   D9 贴图同链增量：只放贴图 → 首存 delta
    //      （stickerChangedPages 不占焊口变更页配额）；重开贴图在；焊口+贴图混合 delta
    //   D10 身份哨兵：删除焊口（数组换新）→ 全量兜底保留
    //
    // 验证口径：保存规划（mode/changedPages）+ 追加不重写（文件前缀不变、
    // marker 完整）+ 重开数据回归（AnnoLoader 全量回读）+ 身份哨兵全量回落。
    public static class DeltaAlwaysSelftest
    {
        /// <summary>
        /// Output sink that Run sets; Ok writes through it, so calling any case before Run would
        /// fail on a null delegate.
        /// </summary>
        static Action<string> line;
        /// <summary>
        /// Number of failed checks; Run resets it to zero and returns true only if it is still zero
        /// after every case.
        /// </summary>
        static int fails;
        /// <summary>
        /// Root folder for every test PDF and for the logs folder that AllLogText reads.
        /// </summary>
        static string tmpDir;

        /// <summary>
        /// Prints one check as [OK] or [FAIL] and counts failures, so a failed check never stops
        /// the case that made it.
        /// </summary>
        static void Ok(bool cond, string what) { line("  " + (cond ? "[OK] " : "[FAIL] ") + what); if (!cond) fails++; }

        // ok: bool 或 0/1 数字
        static bool Truthy(Dictionary<string, object> d, string k)
        {
            // A null result or a missing key reads as false, so a save result without "ok" counts
            // as a failure instead of throwing.
            if (d == null || !d.ContainsKey(k)) return false;
            object v = d[k];
            if (v is bool) return (bool)v;
            // Numbers and numeric strings work here; anything else throws, and the try around the
            // case in Run counts that as one failure.
            return Convert.ToInt32(v) != 0;
        }

        /// <summary>
        /// Builds a fixed small PDF body. Tests only need a file whose first bytes stay the same,
        /// so they can prove a delta save appended data and did not rewrite the file.
        /// </summary>
        static byte[] MinimalPdf()
        {
            return System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%âãÏÓ\n1 0 obj\n<<>>\nendobj\ntrailer\n<<>>\nstartxref\n0\n%%EOF\n");
        }

        // 构造带有效 marker 的"已标注"模拟 PDF：全量批注 + marker meta 指纹 = 文件自身
        static void MakeMarkerPdf(string path, AnnotationSession s, int pages)
        {
            // The body is written first, so the fingerprint stored in the marker meta covers the
            // file exactly as it stands before the marker tail is appended.
            File.WriteAllBytes(path, MinimalPdf());
            MarkerTail.Write(path, MarkerTail.BuildMeta(s, pages, DeltaPlanner.Fingerprint(path), 0));
        }

        /// <summary>
        /// Builds pages × perPage annotations with ids "W{page}-{k}"; for example (413, 30) gives
        /// 12390 entries, and W1-1 is the first. Positions move with k, e.g. k=1 puts the bubble at
        /// (120, 690) and k=2 at (140, 680).
        /// </summary>
        static AnnotationSession MakeBigSession(int pages, int perPage)
        {
            var s = new AnnotationSession { PageCount = pages };
            for (int p = 1; p <= pages; p++)
                for (int k = 1; k <= perPage; k++)
                    s.Annos.Add(new AppAnno { Id = "W" + p + "-" + k, Page = p, Num = k.ToString(), Prefix = "HK", Suffix = "",
                        BorderStyle = "circle", HasLeader = false, BubbleX = 100 + k * 20, BubbleY = 700 - k * 10,
                        LeaderX = 100 + k * 20, LeaderY = 700 - k * 10, Size = 32, LineWidth = 2, FontSize = 0, Color = "#E60000", TextColor = "" });
            return s;
        }

        /// <summary>
        /// Returns the first bytes of a file as text, or null on any error. Latin-1 maps each byte
        /// to one char, so comparing two prefixes compares the raw bytes.
        /// </summary>
        static string ReadPrefix(string path, int bytes)
        {
            try
            {
                // The share flags let the read succeed while other code still holds the file open
                // for writing or deleting.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Math.Min handles files shorter than the requested prefix.
                    var buf = new byte[Math.Min((long)bytes, fs.Length)];
                    int n = 0;
                    // Read may return fewer bytes than asked, so it loops until the buffer is full
                    // or the stream ends.
                    while (n < buf.Length) { int r = fs.Read(buf, n, buf.Length - n); if (r <= 0) break; n += r; }
                    return System.Text.Encoding.GetEncoding("latin1").GetString(buf, 0, n);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Joins all save-*.log files in the logs folder that Run pointed the app at. A missing
        /// folder gives an empty string, and a file that can't be read is skipped.
        /// </summary>
        static string AllLogText()
        {
            try
            {
                string dir = Path.Combine(tmpDir, "logs");
                if (!Directory.Exists(dir)) return "";
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (string f in Directory.GetFiles(dir, "save-*.log"))
                {
                    try { sb.Append(File.ReadAllText(f)); } catch { }
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        public static bool Run(Action<string> ln, string tmp, string ws)
        {
            line = ln; fails = 0; tmpDir = tmp;
            try
            {
                // These are set before any SaveService exists, so the settings and the save logs
                // land under the temp folder, which is where the D2 log check looks.
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(tmp, "settings"));
                Environment.SetEnvironmentVariable("TALROLOR_UI_LOG_DIR", Path.Combine(tmp, "logs"));
            }
            catch { }
            line("[21] DELTAALWAYS（恒增量：打开建基线 → 首存=delta 只写改动页；>100/60% 收口；贴图同链；journal 兜底）");

            // Each case runs in its own try, so an exception costs one failure and the later cases
            // still run; each case uses its own file names.
            try { D1_BaselineGate(); } catch (Exception ex) { Ok(false, "D1 基线闸异常: " + ex.Message); }
            try { D2_D5_BigFileCycle(); } catch (Exception ex) { Ok(false, "D2-D5 大文件循环异常: " + ex.Message); }
            try { D6_PageCap(); } catch (Exception ex) { Ok(false, "D6 60%收口异常: " + ex.Message); }
            try { D7_TimingCompare(); } catch (Exception ex) { Ok(false, "D7 耗时对比异常: " + ex.Message); }
            try { D9_StickerDelta(); } catch (Exception ex) { Ok(false, "D9 贴图增量异常: " + ex.Message); }
            try { D10_IdentityFull(); } catch (Exception ex) { Ok(false, "D10 身份哨兵异常: " + ex.Message); }

            line("[21] DELTAALWAYS " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
            return fails == 0;
        }

        // ---------------- D1：基线闸 ----------------
        static void D1_BaselineGate()
        {
            // Checks that a baseline is only accepted from a file that carries a marker tail.
            line("  [D1] 基线闸（无 marker 不建基线→全量兜底；有 marker 建基线→首存可增量）");

            // --- 无 marker 原文件 ---
            string f1 = Path.Combine(tmpDir, "d1-nomarker.pdf");
            // Plain body with no marker tail, so registration is expected to refuse.
            File.WriteAllBytes(f1, MinimalPdf());
            AnnotationSession s1 = MakeBigSession(20, 5);
            SaveService svc1 = new SaveService();
            Ok(!svc1.RegisterBaseline(f1, s1), "无 marker 文件 → 不建基线（安全兜底：首存全量）");
            s1.AddWeld(3, 100, 200, 130, 230, null, null);
            // With no baseline, the plan is expected to be ineligible with reason "no-snapshot",
            // which means a full save.
            DeltaPlan p1 = svc1.PlanOnly(f1, s1, 0L, 0);
            Ok(p1 != null && !p1.Eligible && p1.Reason == "no-snapshot", "无基线首存规划回全量（reason=no-snapshot，与修复前一致）");

            // --- 有 marker 原文件 ---
            string f2 = Path.Combine(tmpDir, "d1-marker.pdf");
            AnnotationSession s2 = MakeBigSession(20, 5);
            // The same session writes the marker and becomes the baseline, so the baseline matches
            // the file and only later edits count as changes.
            MakeMarkerPdf(f2, s2, 20);
            SaveService svc2 = new SaveService();
            Ok(svc2.RegisterBaseline(f2, s2), "有 marker 文件 → 建基线成功（打开后首存可增量）");
            s2.AddWeld(5, 100, 200, 130, 230, null, null);
            DeltaPlan p2 = svc2.PlanOnly(f2, s2, 0L, 0);
            // One weld was added on page 5, so the plan must list exactly that one page.
            Ok(p2 != null && p2.Eligible && p2.ChangedPages.Count == 1 && p2.ChangedPages.Contains(5), "有基线首存规划=delta（改动页仅 1 页：5）");
        }

        // ---------------- D2-D5：413 页大文件循环 ----------------
        static void D2_D5_BigFileCycle()
        {
            // Runs one 413-page file through open, delta save, reopen, second delta save, data
            // check and finally an over-threshold save.
            line("  [D2-D5] 413 页大文件：改 5 页 → 首存 delta；重开改 1 页 → delta；重开完整；改 200 页 → 收口全量");

            string big = Path.Combine(tmpDir, "big-413.pdf");
            AnnotationSession base1 = MakeBigSession(413, 30);   // 12390 焊口模型
            MakeMarkerPdf(big, base1, 413);
            SaveService svc = new SaveService();
            bool baseOk = svc.RegisterBaseline(big, base1);
            Ok(baseOk, "打开 413 页文件（" + base1.Annos.Count + " 焊口）→ delta 基线建立");

            // 改 5 页（3,17,42,88,130；页 200 留给重开后的单页改动）
            foreach (int p in new[] { 3, 17, 42, 88, 130 })
                base1.AddWeld(p, 100, 200, 130, 230, null, null);
            // Length and prefix are taken before saving, so the append-only check below has
            // something to compare against.
            long origBytes = new FileInfo(big).Length;
            string origPrefix = ReadPrefix(big, 64);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = svc.Save(new TalrolorClients.PdfCoreMockClient(), big, base1, 0, tmpDir);
            sw.Stop();
            bool ok1 = Truthy(r, "ok");
            Ok(ok1 && Convert.ToString(r["mode"]) == "delta", "改 5 页 → 首存 mode=delta（不再全量；耗时 " + sw.ElapsedMilliseconds + "ms，welds=" + base1.Annos.Count + "）");
            // Changed pages are expected as a comma-joined list in ascending page order, matching
            // the five edited pages.
            Ok(ok1 && Convert.ToInt32(r["changedPagesCount"]) == 5 &&
               Convert.ToString(r["changedPages"]) == "3,17,42,88,130",
               "changedPages=5（页 3,17,42,88,130，只写改动页）");
            long afterBytes = new FileInfo(big).Length;
            // A delta save must grow the file while its first 64 bytes stay the same.
            Ok(afterBytes > origBytes && ReadPrefix(big, 64) == origPrefix,
               "delta 只追加段：文件 " + origBytes + " → " + afterBytes + "B（+" + (afterBytes - origBytes) + "B），原文件主体字节未动（未整本重写）");
            // After the delta segment and the new marker, the file must still hold exactly one
            // marker tag.
            Ok(MarkerTail.CountTags(big) == 1, "marker tag 恒 1 个（增量段+marker 收尾）");
            Ok(PowerGuard.FindPending(big) == null, "保存成功 → pending 断电判据清除（journal 链闭环）");
            Ok(Directory.GetFiles(SaveJournal.Dir(), "*.pdf").Length >= 1, "保存前 journal 备份落盘（save-journal）");

            // 日志可审：保存日志显示 mode=delta changedPages=5
            string logTxt = AllLogText();
            // The log check looks for JSON-style fields, so the log must record the same mode and
            // page list that Save returned.
            Ok(logTxt.Contains("\"mode\":\"delta\"") && logTxt.Contains("\"changedPagesCount\":5") &&
               logTxt.Contains("\"changedPages\":\"3,17,42,88,130\""),
               "保存日志显示 mode=delta changedPages=5（李总验收口径）");

            // 模拟关闭并重开（模拟重启进程）
            var svc2 = new SaveService();
            // A new service and an empty session stand in for a process restart; nothing from svc
            // is carried over.
            var base2 = new AnnotationSession { PageCount = 413 };
            int reloaded;
            using (var ac = new TalrolorClients.PdfAnnotMockClient()) reloaded = AnnoLoader.LoadInto(base2, big, 413, ac, null, null, false);
            // The reload must find every annotation, including the five welds stored only in the
            // appended segment.
            Ok(reloaded == base1.Annos.Count, "保存后重开载入 " + reloaded + " 焊口（=" + base1.Annos.Count + "，5 页改动随 marker 回读）");

            Ok(svc2.RegisterBaseline(big, base2), "重开（模拟进程重启）后基线再建立");
            // Page 200 was left untouched so far, so this single weld is the only change after the
            // reopen.
            base2.AddWeld(200, 100, 200, 130, 230, null, null);
            var r1 = svc2.Save(new TalrolorClients.PdfCoreMockClient(), big, base2, 0, tmpDir);
            bool ok3 = Truthy(r1, "ok");
            Ok(ok3 && Convert.ToString(r1["mode"]) == "delta" && Convert.ToInt32(r1["changedPagesCount"]) == 1 &&
               Convert.ToString(r1["changedPages"]) == "200",
               "重启后首存改 1 页 → 仍 delta（changedPages=200，仅 1 页——老口径此处是全量重写）");
            // 数据完整：重开再载，6 个改动页各 31 条、其余页不变
            var base3 = new AnnotationSession { PageCount = 413 };
            int reloaded3;
            using (var ac = new TalrolorClients.PdfAnnotMockClient()) reloaded3 = AnnoLoader.LoadInto(base3, big, 413, ac, null, null, false);
            // Expected count per page: 30 from MakeBigSession, plus 1 on each of the six edited
            // pages, giving 31 on those pages.
            var exp = new Dictionary<int, int>();
            for (int p = 1; p <= 413; p++) exp[p] = 30;
            foreach (int p in new[] { 3, 17, 42, 88, 130, 200 }) exp[p]++;
            // Total must equal the live session: 12390 + 6 = 12396.
            bool dataOk = reloaded3 == base2.Annos.Count;
            foreach (int p in new[] { 3, 17, 42, 88, 130, 200 })
            {
                int pp = p;
                int got = System.Linq.Enumerable.Count(base3.Annos, a => a != null && a.Page == pp);
                if (got != exp[p]) dataOk = false;
            }
            // Pages 5 and 201 are spot checks for pages that were never edited.
            if (System.Linq.Enumerable.Count(base3.Annos, a => a != null && a.Page == 5) != 30) dataOk = false;
            if (System.Linq.Enumerable.Count(base3.Annos, a => a != null && a.Page == 201) != 30) dataOk = false;
            // Id sets are compared without regard to order, and null entries or null ids are
            // dropped from both sides.
            var ids3 = new HashSet<string>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(base3.Annos, a => a != null && a.Id != null), a => a.Id));
            var ids2 = new HashSet<string>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(base2.Annos, a => a != null && a.Id != null), a => a.Id));
            bool ids = ids3.SetEquals(ids2);
            Ok(dataOk && ids, "重开数据完整：6 个改动页各 31 条、其余页不变（30 条）、id 全集一致（" + reloaded3 + " 条）");

            // D5：改 200 页（>100）→ 收口全量（保留保护）
            for (int p = 1; p <= 200; p++)
                base2.AddWeld(p, 100, 200, 130, 230, null, null);
            // base2 now differs from its baseline on pages 1–200, which is above the 100-page
            // limit, so a full save with reason "changed-pages>100" is expected.
            var r5 = svc2.Save(new TalrolorClients.PdfCoreMockClient(), big, base2, 0, tmpDir);
            Ok(Truthy(r5, "ok") && Convert.ToString(r5["mode"]) == "full" && Convert.ToString(r5["reason"]) == "changed-pages>100",
               "改 200 页（>HotSaveMaxChangedPages=100）→ 收口全量（保护阈值保留；reason=" + (r5 != null ? Convert.ToString(r5["reason"]) : "?") + "）");
        }

        // ---------------- D6：60% 页数收口 ----------------
        static void D6_PageCap()
        {
            // Page-share limit on a 10-page file: 60% of 10 is 6 pages, so 7 changed pages must go
            // full and 6 must stay delta.
            line("  [D6] 60% 页数收口（10 页：改 7 页 → 全量；改 6 页 → delta）");
            string p1 = Path.Combine(tmpDir, "d6-7pages.pdf");
            AnnotationSession s1 = MakeBigSession(10, 5);
            MakeMarkerPdf(p1, s1, 10);
            SaveService sv1 = new SaveService();
            sv1.RegisterBaseline(p1, s1);
            // Seven of ten pages changed, one more than the 6-page limit.
            for (int p = 1; p <= 7; p++) s1.AddWeld(p, 100, 200, 130, 230, null, null);
            DeltaPlan pl1 = sv1.PlanOnly(p1, s1, 0L, 0);
            Ok(pl1 != null && !pl1.Eligible && pl1.Reason.StartsWith("too-many-pages", StringComparison.Ordinal),
               "改 7 页（>max(6,60%×10)）→ 全量收口（reason=" + (pl1 != null ? pl1.Reason : "?") + "）");

            string p2 = Path.Combine(tmpDir, "d6-6pages.pdf");
            AnnotationSession s2 = MakeBigSession(10, 5);
            MakeMarkerPdf(p2, s2, 10);
            SaveService sv2 = new SaveService();
            sv2.RegisterBaseline(p2, s2);
            // Six pages equals the limit, which does not exceed it, so the plan stays eligible.
            for (int p = 1; p <= 6; p++) s2.AddWeld(p, 100, 200, 130, 230, null, null);
            DeltaPlan pl2 = sv2.PlanOnly(p2, s2, 0L, 0);
            Ok(pl2 != null && pl2.Eligible && pl2.ChangedPages.Count == 6, "改 6 页（=60%，未超阈值）→ 仍 delta（changedPages=6）");
        }

        // ---------------- D7：保存耗时对比 ----------------
        static void D7_TimingCompare()
        {
            // Times one delta save and one full save on the same kind of 413 × 30 model with the
            // same five edited pages.
            line("  [D7] 保存耗时对比（413 页 × 30 焊口 = " + (413 * 30) + " 焊口模型）");
            const int docPages = 413, perPage = 30;
            // delta
            string bd = Path.Combine(tmpDir, "d7-delta.pdf");
            AnnotationSession sd = MakeBigSession(docPages, perPage);
            MakeMarkerPdf(bd, sd, docPages);
            SaveService svd = new SaveService();
            svd.RegisterBaseline(bd, sd);
            foreach (int p in new[] { 3, 17, 42, 88, 130 })
                sd.AddWeld(p, 100, 200, 130, 230, null, null);
            var swD = System.Diagnostics.Stopwatch.StartNew();
            var rd = svd.Save(new TalrolorClients.PdfCoreMockClient(), bd, sd, 0, tmpDir);
            swD.Stop();
            // full
            string bf = Path.Combine(tmpDir, "d7-full.pdf");
            AnnotationSession sf = MakeBigSession(docPages, perPage);
            MakeMarkerPdf(bf, sf, docPages);
            // With no baseline registered, this save has to take the full path, which gives the
            // comparison point.
            SaveService svf = new SaveService();  // 从未建基线 → 首存全量
            foreach (int p in new[] { 3, 17, 42, 88, 130 })
                sf.AddWeld(p, 100, 200, 130, 230, null, null);
            var swF = System.Diagnostics.Stopwatch.StartNew();
            var rf = svf.Save(new TalrolorClients.PdfCoreMockClient(), bf, sf, 0, tmpDir);
            swF.Stop();

            long tD = swD.ElapsedMilliseconds, tF = swF.ElapsedMilliseconds;
            Ok(Truthy(rd, "ok") && Convert.ToString(rd["mode"]) == "delta", "5 页增量保存 ok（耗时 " + tD + "ms）");
            Ok(Truthy(rf, "ok") && Convert.ToString(rf["mode"]) == "full", "首存全量口径保存 ok（耗时 " + tF + "ms）");
            // The ratio is the delta time as a percentage of the full time, e.g. 30ms vs 120ms
            // gives 25%; a 0ms full time is reported as not comparable.
            line("  【实测耗时】5 页增量 " + tD + "ms vs 全量 " + tF + "ms（模型 " + (docPages * perPage) + " 焊口；" + (tF > 0 ? "增量约为全量的 " + Math.Round(tD * 100.0 / tF) + "%" : "全量 0ms 不可比") + "）");
            line("  【实测字节】delta 文件 " + new FileInfo(bd).Length + "B（原主体保留+增量段）vs full 文件 " + new FileInfo(bf).Length + "B（整本重写，mock 输出口径）");
        }

        // ---------------- D9：贴图同链增量 ----------------
        static void D9_StickerDelta()
        {
            // Checks that stickers travel in the delta segment without counting toward the
            // changed-page list.
            line("  [D9] 贴图同链：只放贴图 → 首存 delta（sticker 独立通道）；重开贴图在；贴图+焊口混合 delta");
            string f = Path.Combine(tmpDir, "d9-stk.pdf");
            // Five pages with a single annotation on page 1, which keeps the baseline small.
            AnnotationSession s0 = new AnnotationSession { PageCount = 5 };
            s0.Annos.Add(new AppAnno { Id = "S1", Page = 1, Num = "1", Prefix = "HK", BorderStyle = "circle",
                BubbleX = 100, BubbleY = 100, LeaderX = 100, LeaderY = 100, Size = 32, LineWidth = 2,
                FontSize = 0, Color = "#E60000", TextColor = "" });
            MakeMarkerPdf(f, s0, 5);
            SaveService svc = new SaveService();
            Ok(svc.RegisterBaseline(f, s0), "贴图文件基线建立（打开即建）");

            // 只放贴图（在页 2 放一张）→ 首存
            s0.AddSticker(2, 10, 10, 100, 60, "data:image/png;base64,iVBORw0KGgo=");
            long before = new FileInfo(f).Length;
            string pre0 = ReadPrefix(f, 64);
            var r = svc.Save(new TalrolorClients.PdfCoreMockClient(), f, s0, 0/*expectedMtime*/, tmpDir);
            bool okR = Truthy(r, "ok");
            // Mode must be delta while changedPagesCount is 0, because the sticker page is tracked
            // on its own.
            Ok(okR && Convert.ToString(r["mode"]) == "delta" && Convert.ToInt32(r["changedPagesCount"]) == 0,
               "只放贴图（页 2）→ 首存 mode=delta（stickerChangedPages 独立通道，不占焊口变更页配额）");
            Ok(new FileInfo(f).Length > before && ReadPrefix(f, 64) == pre0,
               "贴图 delta 只追加段（文件 " + before + " → " + new FileInfo(f).Length + "B，未整本重写）");

            // 模拟关闭并重开 → 回填可见贴图
            var s1 = new AnnotationSession { PageCount = 5 };
            // Reloads into a new session to prove the sticker comes back from the appended data.
            using (var ac = new TalrolorClients.PdfAnnotMockClient()) AnnoLoader.LoadInto(s1, f, 5, ac, null, null, false);
            Ok(s1.Stickers.Count == 1 && s1.Stickers[0] != null && s1.Stickers[0].Page == 2 && !string.IsNullOrEmpty(s1.Stickers[0].Img),
               "重开贴图在（1 张，页 2，图片随 marker 恢复）");

            // 重基线（重开即建）后再放焊口+贴图 → 混合 delta
            var svc2 = new SaveService();
            // The reloaded session, sticker included, becomes the new baseline, so only the next
            // two edits count as changes.
            svc2.RegisterBaseline(f, s1);
            s1.AddWeld(3, 100, 200, 130, 230, null, null);
            s1.AddSticker(4, 20, 20, 80, 50, "data:image/png;base64,iVBORw0KGgo=");
            var r2 = svc2.Save(new TalrolorClients.PdfCoreMockClient(), f, s1, 0, tmpDir);
            // Only the weld page 3 is expected in the list; the sticker on page 4 stays out of it.
            Ok(Truthy(r2, "ok") && Convert.ToString(r2["mode"]) == "delta" && Convert.ToInt32(r2["changedPagesCount"]) == 1 && Convert.ToString(r2["changedPages"]) == "3",
               "贴图(页4)+焊口(页3)混合 → delta（changedPagesCount=1，贴图页独立通道）");
        }

        // ---------------- D10：身份哨兵 → 全量兜底 ----------------
        static void D10_IdentityFull()
        {
            line("  [D10] 身份哨兵（删除焊口换数组）→ 全量兜底保留");
            string f = Path.Combine(tmpDir, "d10-id.pdf");
            // Five pages × 4 = 20 annotations, and W1-1 is the first of them.
            AnnotationSession s = MakeBigSession(5, 4);
            MakeMarkerPdf(f, s, 5);
            SaveService svc = new SaveService();
            svc.RegisterBaseline(f, s);
            s.RemoveAnno("W1-1");   // RemoveAnno 内部重赋 Annos（数组身份换新）
            DeltaPlan plan = svc.PlanOnly(f, s, 0L, 0);
            // Removing an annotation is expected to make the plan ineligible with reason
            // "array-identity", so the save falls back to full.
            Ok(plan != null && !plan.Eligible && plan.Reason == "array-identity",
               "删除焊口（数组身份哨兵）→ 首存回全量（reason=array-identity，安全兜底保留）");
        }
    }
}
