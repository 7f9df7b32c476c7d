/*
 * Runs a fixed series of self-checks and prints one OK/FAIL line per assertion through a writer
 * supplied by the caller. The checks cover the annotation session, loader self-heal, the save
 * service, UI preference defaults, sticker-template and import-table helpers, and page prefetch.
 * Run stores the writer and resets the failure counter in static fields, then points the
 * settings-directory environment variable at a temp subfolder. It calls each check inside its own
 * try/catch, so an exception becomes one failed assertion and the later checks still run. Every
 * check reports only through Ok, which prints and counts failures, and Run returns true when that
 * count stays at zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using TelsaTro.AppCore;
using TelsaTro.AppUi;
using TelsaTro.TalrolorClients;

namespace TelsaTro
{
    /// <summary>
    /// 定案 C 第二批对齐段。
    /// 老版按需出口（-Aligncprobe）：SELFHEAL-1819（老版 L4060-4063/L29889-29945 打开自愈口径）/
    /// AUTOSAVE-5PAGES-20261125（脏页≥5 → 1.5s 防抖自动保存校验）/ 保存闸预检+模型快照（FULLSAVE-PRECHECK-20261120 占用预检 / BGSAVE-UI-20261120 后台保存）/
    /// 口径默认值（GLMFIRST 开态「优先 GLM」默认开 / NETAUTOSAVE-20261120 / SETTAB-OPEN-20261119 默认 set 页签）/
    /// 贴图批量族（STICKERIMG-199 第 N.png 分页 + 模板分组 + TP-TIETUPAR 并行度）/
    /// STKDPI-20261119 (150dpi+4096px) + STKJPEG-20261119 (JPEG 0.9) / 导入表格（老版 L26657-26815 CSV 解析/回写核心）/
    /// PARAMLIB-DROP-20261116 数据层核对（B 批已移除 UI）/ TP-FASTFLIP 相邻页预热口径（L7118-7126 同口径）。
    /// 本段隔离：设置目录=TALROLOR_UI_SETTINGS_DIR 临时目录。
    /// </summary>
    public static class AlignCSelftest
    {
        /// <summary>
        /// Output sink set by Run. Ok and every check write through it, so it must be assigned
        /// before any check runs.
        /// </summary>
        private static Action<string> line;
        /// <summary>
        /// Number of failed assertions since the last Run. Ok increments it and Run turns it into
        /// the final PASS/FAIL verdict.
        /// </summary>
        private static int fails;

        /// <summary>
        /// Prints one indented [OK] or [FAIL] line and counts the failure. The description is
        /// printed in both cases, so the log lists every assertion, not just the failing ones.
        /// </summary>
        private static void Ok(bool cond, string what)
        {
            line("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        /// <summary>
        /// Reads a flag from a result dictionary leniently. A null dictionary or a missing key
        /// gives false, and a bool is used as is. Anything else goes through Convert.ToInt32, so an
        /// "ok" stored as 1 gives true and 0 gives false. A value Convert.ToInt32 cannot handle
        /// throws, and Run's per-check catch records that as a failure.
        /// </summary>
        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            var v = d[k];
            if (v is bool) return (bool)v;
            return Convert.ToInt32(v) != 0;
        }

        /// <summary>返回 true = 全 OK（调用方仍会输出 PASS/FAIL 口径）。</summary>
        public static bool Run(Action<string> ln, string tmpDir, string ws)
        {
            // Static state is reset on every call, so a second run in the same process starts
            // again from zero failures.
            line = ln;
            fails = 0;
            // 定案隔离：设置落盘一律指向自检临时目录。
            try
            {
                // The variable is set before any check runs, so settings persisted during the
                // checks go under tmpDir; one example is the geometry fingerprint written in C1.
                // If this step throws, the exception is swallowed and the checks run against
                // whatever settings location is already in effect.
                var sd = Path.Combine(tmpDir, "settings");
                Directory.CreateDirectory(sd);
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", sd);
            }
            catch { }
            line("[ALIGNC] 定案对齐 C（SELFHEAL-1819 / AUTOSAVE-10PAGES / FULLSAVE-PRECHECK+BGSAVE / GLMFIRST+NETAUTOSAVE+SETTAB / 贴图批量族 / STKDPI+JPEG / 导入表格 / PARAMLIB-DROP 核对 / FASTFLIP）");
            // Each check has its own try/catch, so an exception counts as one failure carrying its
            // message. The checks share tmpDir and the settings directory, but none reads
            // another's result objects.
            try { SelfHealCheck(tmpDir); } catch (Exception ex) { Ok(false, "SELFHEAL 段异常: " + ex.Message); }
            try { Autosave10PagesCheck(); } catch (Exception ex) { Ok(false, "AUTOSAVE-10PAGES 段异常: " + ex.Message); }
            try { SaveGatesCheck(tmpDir); } catch (Exception ex) { Ok(false, "保存闸段异常: " + ex.Message); }
            try { DefaultsCheck(); } catch (Exception ex) { Ok(false, "口径默认值段异常: " + ex.Message); }
            try { TietuBatchCheck(); } catch (Exception ex) { Ok(false, "贴图批量族段异常: " + ex.Message); }
            try { StkDpiCheck(); } catch (Exception ex) { Ok(false, "STKDPI 段异常: " + ex.Message); }
            try { ImportTableCheck(tmpDir); } catch (Exception ex) { Ok(false, "导入表格段异常: " + ex.Message); }
            try { ParamLibDropCheck(); } catch (Exception ex) { Ok(false, "PARAMLIB-DROP 段异常: " + ex.Message); }
            try { FastFlipCheck(); } catch (Exception ex) { Ok(false, "FASTFLIP 段异常: " + ex.Message); }
            // Final verdict: PASS when no assertion failed, otherwise FAIL with the failure count.
            line("[ALIGNC] " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
            return fails == 0;
        }

        // ---- C1：SELFHEAL-1819 打开自愈 + 几何指纹 + 指纹不一致强制全量（老版 L29889-29945）----
        private static void SelfHealCheck(string tmpDir)
        {
            line("  [C1] SELFHEAL-1819（老版 L4060-4063/L29889-29945）：页号超页剔除 + 几何指纹→强制全量（不触发自动保存）");
            var pdf = Path.Combine(tmpDir, "c-selfheal.pdf");
            // A small file is written so that SelfHeal gets an existing path to key its
            // fingerprint on, while the PDF operations go to the mock client.
            File.WriteAllBytes(pdf, System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%âãÏÓ\n1 0 obj\n<<>>\nendobj\ntrailer\n<<>>\nstartxref\n0\n%%EOF\n"));
            using (var cli = new PdfAnnotMockClient())
            {
                // 领 3 个焊口（含 1 个超页 P9），无指纹记录 → 剔除 P9
                var s1 = new AnnotationSession { PageCount = 3 };
                // Three welds on a 3-page session, one of them on page 9. SelfHeal with pageCount
                // 3 should drop exactly that one: 3 in, 2 out.
                s1.Annos.Add(new AppAnno { Id = "P1", Page = 1, Size = 32, BubbleX = 100, BubbleY = 100 });
                s1.Annos.Add(new AppAnno { Id = "P2", Page = 2, Size = 32, BubbleX = 100, BubbleY = 100 });
                s1.Annos.Add(new AppAnno { Id = "P9", Page = 9, Size = 32, BubbleX = 100, BubbleY = 100 });
                bool autosaveFired = false;
                // The handler only records whether the event fired. Self-heal must leave it false
                // even though it marks the session dirty.
                s1.AutosaveRequested += () => autosaveFired = true;
                AnnoLoader.SelfHeal(s1, pdf, 3, cli, null, false);
                Ok(s1.Annos.Count == 2 && s1.Annos.All(a => a.Page <= 3), "页号 9 的焊口被剔除（剩 2 个，全部 ≤3 页）");
                Ok(s1.IdentityChanged, "剔除后标脏（IdentityChanged → 下次保存全量，修复随手动保存固化）");
                Ok(!autosaveFired, "自愈不触发自动保存（FIX2-1826：不触发自动保存、脏标随手动保存固化）");
                Ok(!string.IsNullOrEmpty(s1.SelfHealNote) && s1.SelfHealNote.Contains("打开自愈"), "自愈说明留痕（SelfHealNote）");
                Ok(s1.LoadAdaptNote != null && s1.LoadAdaptNote.Contains("剔除"), "自愈说明并入装载提示（不弹窗）");
                // 记入与实际页面不一致的指纹 → 再次装载强制全量
                UiPrefs.SetGeomFingerprint(pdf, "v2#3#999|999");
                // s2 has no out-of-range pages, so the only thing that can set ForceFullOnce here
                // is the mismatched fingerprint stored just above.
                var s2 = new AnnotationSession { PageCount = 3 };
                s2.Annos.Add(new AppAnno { Id = "Q1", Page = 1, Size = 32, BubbleX = 100, BubbleY = 100 });
                s2.Annos.Add(new AppAnno { Id = "Q2", Page = 2, Size = 32, BubbleX = 100, BubbleY = 100 });
                s2.Annos.Add(new AppAnno { Id = "Q3", Page = 3, Size = 32, BubbleX = 100, BubbleY = 100 });
                AnnoLoader.SelfHeal(s2, pdf, 3, cli, null, false);
                Ok(s2.ForceFullOnce, "页面几何与上次保存不一致 → 下次保存强制全量重写（ForceFullOnce）");
                // 再装载一次 → 指纹一致，不强制全量
                var s3 = new AnnotationSession { PageCount = 3 };
                s3.Annos.Add(new AppAnno { Id = "R1", Page = 1, Size = 32, BubbleX = 100, BubbleY = 100 });
                s3.Annos.Add(new AppAnno { Id = "R2", Page = 2, Size = 32, BubbleX = 100, BubbleY = 100 });
                s3.Annos.Add(new AppAnno { Id = "R3", Page = 3, Size = 32, BubbleX = 100, BubbleY = 100 });
                // This assertion only passes if the s2 load replaced the stale fingerprint with
                // the current geometry for the same path. s3 is identical in shape, so it must now
                // find a match.
                AnnoLoader.SelfHeal(s3, pdf, 3, cli, null, false);
                Ok(!s3.ForceFullOnce, "几何指纹一致 → 不强制全量");
                // 强制全量规划：规划层识别 ForceFullOnce → 回退全量
                var pdf2 = Path.Combine(tmpDir, "c-selfheal-save.pdf");
                File.WriteAllBytes(pdf2, new byte[] { 0x25, 0x50, 0x44, 0x46 });
                var ss = new SaveService();
                var s4 = new AnnotationSession { PageCount = 3 };
                s4.AddWeld(1, 50, 50, 120, 80, null, null);
                // A normal save runs first with the flag clear. The flag is then set by hand and
                // only PlanOnly is called, so the next assertion tests planning without a second
                // save.
                var sv = ss.Save(new PdfCoreMockClient(), pdf2, s4, 0, tmpDir);
                s4.ForceFullOnce = true; // 模拟打开自愈标记
                var plan = ss.PlanOnly(pdf2, s4, 0, 0);
                // Both conditions must hold: the earlier save reported ok, and the plan is
                // ineligible with reason selfheal-force-full. The reason is appended to the
                // message so that a mismatch shows what actually came back.
                Ok(Truthy(sv, "ok") && !plan.Eligible && plan.Reason == "selfheal-force-full", "规划层：ForceFullOnce → 回退全量（reason=" + plan.Reason + "）");
                // OnSaveOk is the path that must clear ForceFullOnce after a successful save. It
                // is called with false here, as in the autosave check.
                s4.OnSaveOk(false);
                Ok(!s4.ForceFullOnce, "保存成功后 ForceFullOnce 清位");
            }
        }

        // ---- C2：AUTOSAVE-5PAGES 脏页≥5 → 1.5s 防抖自动保存校验（老版 L1582-1607）----
        private static void Autosave10PagesCheck()
        {
            line("  [C2] AUTOSAVE-5PAGES-20261125（林总定案）：脏页 ≥5 页立即请求自动保存（1.5s 防抖由宿主执行）");
            // Twenty pages leave room for the ten distinct dirty pages used below.
            var s = new AnnotationSession { PageCount = 20 };
            int fired = 0;
            s.AutosaveRequested += () => fired++;
            // Pages 1 to 4 each get one weld marked dirty by id. That keeps the dirty page count
            // at 4, one below the threshold, so nothing fires.
            for (int p = 1; p <= 4; p++) { s.Annos.Add(new AppAnno { Id = "t" + p, Page = p, Size = 32, BubbleX = 100, BubbleY = 100 }); s.MarkAnnoId("t" + p); }
            Ok(fired == 0, "4 页脏 → 不触发（<5 页）");
            s.Annos.Add(new AppAnno { Id = "t5", Page = 5, Size = 32, BubbleX = 100, BubbleY = 100 });
            // The fifth distinct dirty page reaches the threshold of 5. The event fires during
            // MarkAnnoId itself, so fired is 1 immediately afterwards.
            s.MarkAnnoId("t5");
            Ok(fired == 1, "第 5 页脏 → 触发 1 次（脏页≥5 立即自动保存校验）");
            s.MarkAnnoId("t4"); // 同一轮继续改动 → 仍属同轮
            Ok(fired == 1, "同轮继续改动 → 不重复触发（老版 1.5s 防抖 + 每轮一次）");
            // Resets the round after a successful save. Without it, the pages below would count as
            // the same round and the event would not fire again.
            s.OnSaveOk(false); // 保存成功 → 复位
            // Pages 6 to 10 are five new dirty pages, so the count reaches 5 again and fired goes
            // from 1 to 2.
            for (int p = 6; p <= 10; p++) { s.Annos.Add(new AppAnno { Id = "t" + p, Page = p, Size = 32, BubbleX = 100, BubbleY = 100 }); s.MarkAnnoId("t" + p); }
            Ok(fired == 2, "保存成功复位后，再攒 5 页 → 重新触发（共 " + fired + " 次）");
        }

        // ---- C3：保存闸 —— 占用预检（FULLSAVE-PRECHECK-20261120）+ 后台保存模型快照（BGSAVE-UI-20261120）----
        private static void SaveGatesCheck(string tmpDir)
        {
            line("  [C3] FULLSAVE-PRECHECK-20261120 占用预检 + BGSAVE-UI-20261120 模型快照");
            var pdf = Path.Combine(tmpDir, "c-precheck.pdf");
            File.WriteAllBytes(pdf, new byte[] { 0x25, 0x50, 0x44, 0x46 });
            // FullSavePrecheck returns true when the save should be blocked. With no handle open
            // on the file it must return false.
            Ok(!SaveService.FullSavePrecheck(pdf), "无占用 → 预检通过（不拦截；本程序自身内核全共享句柄不误报）");
            // A handle that shares only reading makes the file look in use. The using block closes
            // it right after the assertion, so the next precheck must pass again.
            using (new FileStream(pdf, FileMode.Open, FileAccess.Read, FileShare.Read))
                Ok(SaveService.FullSavePrecheck(pdf), "本程序/内核已占用该 PDF（咱们的内核打开过但没刷掉）→ 预检拦截");
            Ok(!SaveService.FullSavePrecheck(pdf), "占用解除 → 预检通过");
            // 后台保存模型快照往返（BGSAVE-UI）
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var src = new AnnotationSession { PageCount = 3 };
            src.AddWeld(1, 50, 50, 120, 80, null, null);
            src.AddSticker(1, 10, 10, 40, 20, "data:image/png;base64,AAAA");
            // The snapshot is a plain dictionary of the session's model fields, serialized and
            // read back as a new AnnotationSession. The round trip must keep 1 weld, 1 sticker and
            // 3 pages.
            var snapDict = new Dictionary<string, object>
            {
                { "Annos", src.Annos }, { "Lines", src.Lines }, { "Stickers", src.Stickers },
                { "WeldParams", src.WeldParams }, { "Settings", src.Settings },
                { "PageCount", src.PageCount }, { "Scale", src.Scale }, { "DefaultParamId", src.DefaultParamId },
                { "ForceFullOnce", src.ForceFullOnce }, { "IdentityChanged", src.IdentityChanged }, { "ParamDirty", src.ParamDirty }
            };
            var snap = ser.Deserialize<AnnotationSession>(ser.Serialize(snapDict));
            Ok(snap != null && snap.Annos.Count == 1 && snap.Stickers.Count == 1 && snap.PageCount == 3, "后台保存模型快照往返无损（焊口/贴图/页数）");
            // 快照会话走全管线保存
            var pdf2 = Path.Combine(tmpDir, "c-bgsave.pdf");
            File.WriteAllBytes(pdf2, new byte[] { 0x25, 0x50, 0x44, 0x46 });
            var ss = new SaveService();
            // The deserialized copy is saved through the same SaveService.Save call as a live
            // session, using the mock core client.
            var sv = ss.Save(new PdfCoreMockClient(), pdf2, snap, 0, tmpDir);
            Ok(Truthy(sv, "ok"), "快照会话走 SaveService 全管线保存 ok（后台保存通道可用）");
        }

        // ---- C4：口径默认值（GLMFIRST 开态「优先 GLM」 / NETAUTOSAVE / SETTAB-OPEN 默认 set 页签）----
        private static void DefaultsCheck()
        {
            line("  [C4] GLMFIRST / NETAUTOSAVE / SETTAB-OPEN / PARAMCLOUD 口径默认值");
            // These properties are read with no values stored for their keys in the fresh settings
            // directory, so the assertions see the built-in defaults.
            Ok(UiPrefs.GlmOn && UiPrefs.GlmFirst, "GLM 总开关默认开（林总 2026-11-27 取消限制观察月成本；'0' 才关）+ GLM 开态「开始识别优先 GLM」默认开（talrolor_glm_first≠0）");
            Ok(UiPrefs.NetAutosave, "NETAUTOSAVE-20261120 默认开（talrolor_net_autosave≠0：网络文件失败自动引导另存为本地）");
            Ok(UiPrefs.SideTab == "set", "SETTAB-OPEN-20261119 左栏默认页签=编号设置（打开文件强制回 set 由真 GUI 冒烟断言）");
        }

        // ---- C5：贴图批量族（STICKERIMG-199 / TP-TIETUPAR）----
        private static void TietuBatchCheck()
        {
            line("  [C5] STICKERIMG-199 文件名分页 + 贴图模板分组 + TP-TIETUPAR 并行度");
            // Only the column count and the first and last headers are checked, not the six in
            // between.
            Ok(TietuPlaceCore.TIETU_HEADERS.Length == 8 && TietuPlaceCore.TIETU_HEADERS[0] == "页码" && TietuPlaceCore.TIETU_HEADERS[7] == "备注",
                "TIETU_HEADERS 8 列（页码/焊工号/焊口号/接头类型/焊接位置/检测类别/无损检测编号/备注，老版 L7462 原值）");
            // The page number is the leading digits of the file name: 1, 01, 001, 1-1 and 1_a all
            // give 1. A name starting with a non-digit gives 0.
            Ok(TietuPlaceCore.TietuPageFromName("1.png") == 1 && TietuPlaceCore.TietuPageFromName("01.jpg") == 1
               && TietuPlaceCore.TietuPageFromName("001.png") == 1 && TietuPlaceCore.TietuPageFromName("1-1.png") == 1
               && TietuPlaceCore.TietuPageFromName("1_a.png") == 1 && TietuPlaceCore.TietuPageFromName("图2.png") == 0,
                "tietuPageFromName：文件名开头数字=页码（1/01/001/1-1/1_a → 1；无数字 → 0）");
            var rows = new List<string[]>
            {
                new[] { "页码", "焊工号", "焊口号" },
                new[] { "1", "张三", "A1" },
                new[] { "2", "李四", "A2" },
                new[] { "01", "王五", "A3" }, // 01 → 归并进第 1 页
                new[] { "99", "赵六", "A4" }, // 超总页数 → 跳过
                new[] { "3", "", "" },        // 除页码外全空 → 跳过
                new[] { "", "孙七", "A5" }     // 页码为空 → 跳过
            };
            string err;
            // With 4 total pages, rows 1 and 01 go to page 1 and row 2 goes to page 2. Row 99, the
            // row with only a page number and the row with no page are dropped. The result is 2
            // groups holding 2 and 1 rows, with err null.
            var groups = TietuPlaceCore.GroupRowsByPage(rows, 4, out err);
            Ok(err == null && groups.ContainsKey(1) && groups.ContainsKey(2) && groups.Count == 2 && groups[1].Count == 2 && groups[2].Count == 1,
                "模板按页码分组：第 1 页 2 行（含 01）、第 2 页 1 行；超页 99 / 除页码外全空 / 页码为空 → 跳过");
            var noHead = new List<string[]> { new[] { "焊工号", "焊口号" } };
            // A header row without the page column yields an empty result and an error message
            // that names that column.
            var bad = TietuPlaceCore.GroupRowsByPage(noHead, 4, out err);
            Ok(bad.Count == 0 && err != null && err.Contains("页码"), "表头缺「页码」→ 报错");
            int par = TietuPlaceCore.TietuParallelism;
            // Only the range 1 to 3 is asserted, because the actual value depends on the machine's
            // core count.
            Ok(par >= 1 && par <= 3, "TP-TIETUPAR-20261117 并行度 " + par + "（核数≥8→3；4~7→2；弱机→1）");
        }

        // ---- C6：STKDPI-20261119（150dpi+4096px 上限）+ STKJPEG-20261119（JPEG 0.9）----
        private static void StkDpiCheck()
        {
            line("  [C6] STKDPI-20261119/STKJPEG-20261119（老版 L8207-8216）：150dpi + 4096px 上限 + JPEG 0.9");
            var head = new List<string> { "焊工号", "焊口号" };
            var rows = new List<List<string>> { new List<string> { "张三", "A1" }, new List<string> { "李四", "A2" } };
            // Two columns of 100 logical pixels give the expected table width of 200.
            var cw = new List<double> { 100, 100 };
            double wPx, hPx;
            string uri = TietuPanelRenderTablePng(head, rows, cw, out wPx, out hPx);
            Ok(!string.IsNullOrEmpty(uri) && uri.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal), "贴图表渲染输出 JPEG（STKJPEG：质量 0.9、白底、无透明通道）");
            // wPx/hPx 为逻辑尺寸（96dpi）：表宽 200、表高 78
            Ok(Math.Abs(wPx - 200.0) < 0.01 && Math.Abs(hPx - 78.0) < 0.01, "wPx/hPx=96dpi 逻辑像素（200×78；A4 字号换算语义不变）");
            // 渲染产物尺寸（4096px 上限内）
            try
            {
                // Substring(23) drops the 23-character "data:image/jpeg;base64," prefix checked
                // above, leaving only the base64 payload.
                byte[] png = Convert.FromBase64String(uri.Substring(23));
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                // OnLoad caching combined with Freeze reads the whole stream during EndInit, so
                // the pixel sizes are available immediately and the MemoryStream is no longer
                // needed.
                bi.BeginInit(); bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.StreamSource = new MemoryStream(png); bi.EndInit(); bi.Freeze();
                // 400×156 is exactly twice the 200×78 logical size. Any decode failure lands in
                // the catch below and counts as one failure with an empty description.
                Ok(bi.PixelWidth == 400 && bi.PixelHeight == 156 && bi.PixelWidth <= 4096 && bi.PixelHeight <= 4096, "渲染尺寸 400×156（150dpi 折算 vs 屏幕 2 倍取大、4096px 上限内）");
            }
            catch { Ok(false, ""); }
        }
        /// <summary>
        /// Passes its arguments straight to TietuPanel.RenderTablePngBridge. That call returns the
        /// image data URI plus the logical width and height.
        /// </summary>
        private static string TietuPanelRenderTablePng(List<string> head, List<List<string>> rows, List<double> colW, out double wPx, out double hPx)
        {
            // 经壳桥 RenderTablePngBridge 直调 TietuPanel 的表格渲染
            return TietuPanel.RenderTablePngBridge(head, rows, colW, out wPx, out hPx);
        }

        // ---- C7：导入表格（importCSV / processImportData 老版 L26657-26815 口径核心）----
        private static void ImportTableCheck(string tmpDir)
        {
            line("  [C7] 导入表格（老版 importCSV/processImportData L26657-26815）：CSV 解析 + 唯一码匹配回写 + 修改确认列");
            // ① CSV 解析：GBK(936) 解码 + 引号感知分列
            var csvBytes = System.Text.Encoding.GetEncoding(936).GetBytes("唯一码,编号,规格,备注,修改确认\nHK0001,\"A5,带逗号\",DN80,换管,是\n");
            var parsed = ImportTableCore.ParseCsv(csvBytes);
            Ok(parsed.Count == 2 && parsed[0][0] == "唯一码" && parsed[0].Length == 5, "GBK CSV 解码 + 表头 5 列");
            Ok(parsed[1].Length == 5 && parsed[1][1] == "A5,带逗号", "引号感知分列（引号内逗号不分列）");
            // ② 回写：编号拆分（C5D → 前缀 C / 编号 5 / 后缀 D）+ 规格/备注；未确认行跳过；未匹配统计
            var sess = new AnnotationSession { PageCount = 2 };
            // Two welds keyed by unique code. In rows1, HK0001 is a confirmed update, HK0002 has
            // an empty confirm cell, and HK9999 matches no weld.
            sess.Annos.Add(new AppAnno { Id = "W1", UniqueCode = "HK0001", Page = 1, Num = "1", Size = 32, BubbleX = 100, BubbleY = 100 });
            sess.Annos.Add(new AppAnno { Id = "W2", UniqueCode = "HK0002", Page = 1, Num = "2", Size = 32, BubbleX = 200, BubbleY = 100 });
            var rows1 = new List<string[]>
            {
                new[] { "唯一码", "编号", "规格", "备注", "修改确认" },
                new[] { "HK0001", "C5D", "DN80", "换管", "是" },
                new[] { "HK0002", "7", "", "", "" },
                new[] { "HK9999", "9", "DN50", "", "是" }
            };
            // A confirm column is present and at least one row is confirmed, so no question is
            // needed. The expected counts are updated 1 (HK0001), skipped 1 (unconfirmed HK0002)
            // and notFound 1 (HK9999).
            var rs = ImportTableCore.ProcessRows(sess, rows1, false);
            Ok(Truthy(rs, "ok") && !Convert.ToBoolean(rs["needAsk"]), "确认列存在且有确认行 → 不需要询问");
            Ok(Convert.ToInt32(rs["updated"]) == 1 && Convert.ToInt32(rs["skipped"]) == 1 && Convert.ToInt32(rs["notFound"]) == 1,
                "回写统计：更新 1（确认）/跳过 1（未确认）/未匹配 1（HK9999）");
            var w1 = sess.FindAnno("W1");
            Ok(w1 != null && w1.Prefix == "C" && w1.Num == "5" && w1.Suffix == "D" && w1.Spec == "DN80" && w1.Remark == "换管",
                "编号列拆分 C5D→前缀 C/编号 5/后缀 D + 规格/备注回写（老版 splitFullId+applyImportRow 口径）");
            var rows2 = new List<string[]>
            {
                new[] { "唯一码", "编号", "修改确认" },
                new[] { "HK0001", "8", "" },
                new[] { "HK0002", "9", "" }
            };
            // rows2 runs against the same session already updated by rows1. With no row confirmed
            // and the last argument false, needAsk must be true and matched 2. The call with true
            // then updates both rows.
            var rs2 = ImportTableCore.ProcessRows(sess, rows2, false);
            Ok(Truthy(rs2, "ok") && Convert.ToBoolean(rs2["needAsk"]) && Convert.ToInt32(rs2["matched"]) == 2,
                "全未确认 → needAsk=true（询问全部导入，前置统计 matched=2）");
            var rs2b = ImportTableCore.ProcessRows(sess, rows2, true);
            Ok(Convert.ToInt32(rs2b["updated"]) == 2, "点「确定」全部导入 → 更新 2 行");
            // ③ 缺「唯一码」列 → 明确报错
            var rs3 = ImportTableCore.ProcessRows(sess, new List<string[]> { new[] { "编号", "规格" }, new[] { "1", "DN80" } }, false);
            Ok(!Truthy(rs3, "ok") && Convert.ToString(rs3["error"]).Contains("唯一码"), "缺「唯一码」列 → 明确报错");
            // ④ xlsx 往返（贴图模板/导入共用 XlsxSimple）
            var xlsx = Path.Combine(tmpDir, "c-import-roundtrip.xlsx");
            var tmpl = new List<string[]>
            {
                (string[])TietuPlaceCore.TIETU_HEADERS.Clone(),
                new[] { "1", "张三", "A1", "", "", "", "", "备注1" }
            };
            Ok(XlsxSimple.Write(xlsx, tmpl, "Sheet1"), "xlsx 写盘 ok");
            var back = XlsxSimple.Read(xlsx);
            // Read must return the header and data row unchanged. Index 7 is the last of the 8
            // template columns.
            Ok(back.Count == 2 && back[0][0] == "页码" && back[1][0] == "1" && back[1][7] == "备注1", "xlsx 读回往返（贴图模板导入通道同源）");
        }

        // ---- C8：PARAMLIB-DROP-20261116 数据层口径核对（B 批已移除 UI）----
        private static void ParamLibDropCheck()
        {
            line("  [C8] PARAMLIB-DROP-20261116 数据层口径核对（B 批已移除 UI；数据层保留不动）");
            // ① 焊口 5 元组参数内联（保存 map）—— spec/material/thickness/lineNumber/remark 随保存报文
            var a = new AppAnno { Id = "P1", Page = 1, LineNumber = "PL-1", Spec = "DN80", Material = "20#", Thickness = "6", Remark = "备注", Size = 32 };
            // AnnotObj builds the per-weld map used in the save payload. The check requires all
            // five parameter keys and expects spec and material copied through as given.
            var m = DeltaPlanner.AnnotObj(a);
            Ok(m.ContainsKey("lineNumber") && m.ContainsKey("spec") && m.ContainsKey("material") && m.ContainsKey("thickness") && m.ContainsKey("remark")
               && Convert.ToString(m["spec"]) == "DN80" && Convert.ToString(m["material"]) == "20#",
                "焊口 5 元组参数内联随保存报文（参数直接跟焊口走，与 2.0.4 参数组弃用口径一致）");
            // ② 参数库数据层 UpsertGroups/MatchByLineNumber
            var lib = new List<WeldParam>();
            // Upserting one group into an empty library must add one entry and also return it in
            // the added list.
            var added = WeldParamLib.UpsertGroups(lib, new List<Dictionary<string, string>> {
                new Dictionary<string, string> { { "lineNumber", "PL-1" }, { "spec", "DN80" }, { "material", "20#" }, { "thickness", "6" }, { "remark", "" } } });
            Ok(added.Count == 1 && lib.Count == 1 && lib[0].LineNumber == "PL-1", "参数库数据层 UpsertGroups 可用（旧文件参数组读回兼容，UI 不显示）");
            // A lookup by the same line number must return the entry just added, with its spec
            // intact.
            var hit = WeldParamLib.MatchByLineNumber(lib, "PL-1");
            Ok(hit != null && hit.Spec == "DN80", "按管线号匹配可用（数据层完整；云端参数库 2.0.4 弃用态默认停用=口径一致）");
        }

        // ---- C9：TP-FASTFLIP-20261117 相邻页预热口径（PrefetchSet = 老版 L7118-7126）----
        private static void FastFlipCheck()
        {
            line("  [C9] TP-FASTFLIP-20261117（老版 L7118-7126）：相邻页预热=后 2 页 + 前 1 页");
            // For page 5 the expected order is next page, the page after that, then the previous
            // page: {6, 7, 4}. The order is asserted, not just the contents.
            int[] set = PdfTabView.PrefetchSet(5);
            Ok(set.Length == 3 && set[0] == 6 && set[1] == 7 && set[2] == 4,
                "PrefetchSet(5)={6,7,4}（老版 [pageNum+1, pageNum+2, pageNum-1] 原值）");
        }
    }
}
