/*
 * Runs self-checks with fixed inputs against the image-placement core, the monitor count,
 * share-code derivation, the weld-material, rename and PDF tool cores, and the export-field
 * preferences. Run first stores the output sink and resets the failure counter in static fields.
 * It then points the UI settings directory at a temp folder through an environment variable, so
 * the preference checks write only there. The four sections run in order, each in its own
 * try/catch, so an exception becomes one failed check and the later sections still run; Run
 * returns true only when no check failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorvoFen;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    // 定案对齐 B 专项自验（对应 docs/本地V0.2_定案对齐B.md）：
    //  [5] 贴图落点链（A4 打印 + 3 条故障回归 + 占用图离屏 + 绑定器选择性重渲染语义）
    //  [8] 监控当前页期望数（MONITOR-CURPAGE 191 yyyy 号）
    //  [10] 焊材用量 / 批量重命名(restore 自检) / PDF 拆分合并(预检自检) / 导出字段设置
    // 内部工具：--talrolor-alignb-selftest；不走 Core.Call，不写 projects/localProjects；
    // 写盘一律落 tmpDir；设置目录指向临时目录不碰用户真实设置。
    public static class AlignBSelftest
    {
        /// <summary>
        /// Output sink shared by every check; only Run sets it, so the section methods must not be
        /// called before Run.
        /// </summary>
        static Action<string> line;
        /// <summary>
        /// Failure counter; Run resets it and only Ok increments it.
        /// </summary>
        static int fails;

        /// <summary>
        /// Prints the check with a two-space indent, tagged OK or FAIL; each false condition adds
        /// one to fails, so the final verdict is the count of false calls.
        /// </summary>
        static void Ok(bool cond, string what) { line("  " + (cond ? "[OK] " : "[FAIL] ") + what); if (!cond) fails++; }

        public static bool Run(Action<string> ln, string tmpDir, string ws)
        {
            // Must come first, because Ok and every section read these statics.
            line = ln; fails = 0;
            // A failure here is swallowed so the checks still run; if CreateDirectory throws, the
            // variable is not set by this method.
            try
            {
                string sdir = Path.Combine(tmpDir, "alignb-settings");
                Directory.CreateDirectory(sdir);
                // Set on the process environment, so it stays in effect after Run returns.
                Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", sdir);
            }
            catch { }
            line("[ALIGNB] 定案对齐 B（5 TP-MUSTPASTE/2BLOCK/A4PRINT · 6 DROP 真机路径 · 8 MONITOR-CURPAGE · 10 工具类）");
            // An exception stops only its own section and is recorded as one failure with its
            // message; checks that already ran in that section keep their results.
            try { TietuChainCheck(); } catch (Exception e) { Ok(false, "[5] 贴图链段异常: " + e.Message); }
            try { MonitorCheck(); } catch (Exception e) { Ok(false, "[8] 监控段异常: " + e.Message); }
            try { ToolsCheck(tmpDir); } catch (Exception e) { Ok(false, "[10] 工具段异常: " + e.Message); }
            try { ExportFieldsCheck(); } catch (Exception e) { Ok(false, "[10] 导出字段段异常: " + e.Message); }
            // Summary line: PASS, or FAIL with the number of failed checks.
            line("[ALIGNB] " + (fails == 0 ? "PASS" : "FAIL：" + fails + " 项"));
            return fails == 0;
        }

        // ---------------- [5] 贴图落点链 ----------------

        static byte[] WhiteRaster(int w, int h)
        {
            // Four bytes per pixel, all 255, so the raster carries no ink; a 200×200 page gives
            // 160000 bytes.
            var px = new byte[w * h * 4];
            for (int k = 0; k < px.Length; k++) px[k] = 255; // 全页白
            return px;
        }

        // 落点矩形每一格必须全白（按页坐标 floor/ceil 换算栅格）
        static bool RegionWhite(TietuOcc occ, double x, double y, double w, double h)
        {
            // A null map or a negative origin counts as not white, so a "no position" result of -1
            // can never pass.
            if (occ == null || x < 0 || y < 0) return false;
            // A non-positive PxPerUnit falls back to 1, so page units map one-to-one to pixels.
            double ppu = occ.PxPerUnit > 0 ? occ.PxPerUnit : 1.0;
            // The origin rounds down and the size rounds up: with G=10 and scale 1, x=25, w=35
            // gives cx=2, cw=4, so cells 2–5 are tested.
            int cx = (int)Math.Floor(x * ppu / occ.G);
            int cy = (int)Math.Floor(y * ppu / occ.G);
            int cw = (int)Math.Ceiling(w * ppu / occ.G);
            int ch = (int)Math.Ceiling(h * ppu / occ.G);
            // A rectangle running past the right or bottom edge of the grid fails rather than
            // indexing out of range.
            if (cx + cw > occ.Cw || cy + ch > occ.Chh) return false;
            // Cells is row-major with Cw cells per row; any non-zero cell fails the region.
            for (int r = cy; r < cy + ch; r++)
                for (int c = cx; c < cx + cw; c++)
                    if (occ.Cells[r * occ.Cw + c] != 0) return false;
            return true;
        }

        /// <summary>
        /// Checks scale plans for an A4-sized and a larger page, the printed font size, row
        /// chunking, occupancy-grid building and slot search.
        /// </summary>
        static void TietuChainCheck()
        {
            line("  [5] TP-MUSTPASTE-20261117 + TP-2BLOCK-20261118 + TP-A4PRINT-20261117 贴图落点链");
            // 纯计算核：A4 页 kMinA4 由纸上 7pt 反推，钳进 [0.55, 2.5]；kCap 取页宽 595/300
            var planA4 = TietuPlaceCore.A4PlanOf(595, 842, 300, 120, 1, false);
            // Applies the same [0.55, 2.5] clamp the plan is checked against; the inner value
            // already lies inside it, so the expected value equals that value.
            double expKMin = Math.Max(0.55, Math.Min(2.5, 0.7615069133949066));
            Ok(Math.Abs(planA4.KMinA4 - expKMin) < 0.01, "A4 页 kMinA4≈" + expKMin.ToString("0.00") + "（纸上 7pt 反推）");
            Ok(Math.Abs(planA4.KCap - 1.983) < 0.01, "A4 页 kCap≈1.983（页宽 595/300 上限）");
            Ok(Math.Abs(planA4.KMin - expKMin) < 0.01, "可读轮下限 kMin=kMinA4");
            Ok(planA4.KStart > 1.0, "kStart>1.0（能大尽量大，先试更大）");
            // A2 页口径：A4 可读要求放大
            var bigPlan = TietuPlaceCore.A4PlanOf(1683.8, 1190.6, 300, 120, 1, false);
            Ok(Math.Abs(bigPlan.KMinA4 - 1.0769230769230769) < 0.01, "A2 页 kMinA4≈1.077（A4 可读要求放大——老版 L8119 例）");
            Ok(bigPlan.KMin > 0.55, "A2 页可读下限高于 0.55（绝不贴一张 A4 打印看不清的图）");
            // 兜底轮：下界放宽到 0.55 标准可读
            var planBig = TietuPlaceCore.A4PlanOf(1683.8, 1190.6, 300, 120, 1, true);
            Ok(Math.Abs(planBig.KMin - 0.55) < 0.001, "TP-MUSTPASTE：兜底轮下限放宽到 0.55 标准可读");
            Ok(planBig.KStart >= planBig.KMin && planBig.KStart < bigPlan.KMinA4, "兜底轮从 A4 档停下的地方接着往下试");
            // A4 打印后字号：13 × placedW/wPx × printScale
            double pt = TietuPlaceCore.FontPaperPt(300, 400, 595, 842);
            Ok(Math.Abs(pt - 6.894225) < 0.02, "A4 打印后字号=13×placedW/wPx×printScale≈6.89pt");
            // TP-2BLOCK：块划分核（5 行 k=1 → 1 块；k=2 → 3+2；k=7 → 逐行一块，后段为空块）
            var rows = new List<List<string>> { new List<string> { "r0" }, new List<string> { "r1" }, new List<string> { "r2" }, new List<string> { "r3" }, new List<string> { "r4" } };
            var blkK1 = TietuPlaceCore.ChunkRows(rows, 1);
            var blkK2 = TietuPlaceCore.ChunkRows(rows, 2);
            var blkK7 = TietuPlaceCore.ChunkRows(rows, 7);
            Ok(blkK1.Count == 1 && blkK1[0].Count == 5, "k=1 整表 1 块");
            Ok(blkK2.Count == 2 && blkK2[0].Count == 3 && blkK2[1].Count == 2, "k=2 前块多一行（3+2）");
            Ok(blkK7.Count == 7 && blkK7.Take(5).All(b => b.Count == 1) && blkK7[5].Count == 0 && blkK7[6].Count == 0, "k≥行数 → 逐行 1 块的后段为空块");
            // 占用图构建 + 落点搜索零墨位
            var occ = TietuPlaceCore.BuildOcc(WhiteRaster(200, 200), 200, 200, 1, 10, null, null, null);
            Ok(occ != null && occ.Cw == 20 && occ.Chh == 20, "占用图 200×200/G10 → 20×20 栅格");
            // Asks for a 100×100 slot; CleanX/CleanY hold a zero-ink position, and a negative
            // CleanX means none was found.
            var hit = TietuPlaceCore.SearchInOcc(occ, 100, 100, 0);
            Ok(hit != null && hit.CleanX >= 0, "全白页找到零墨位（CleanX=" + (hit.CleanX >= 0 ? hit.CleanX.ToString("0") : "null") + "）");
            // Re-checks the returned slot cell by cell with RegionWhite instead of trusting the
            // search alone.
            if (hit != null && hit.CleanX >= 0) Ok(RegionWhite(occ, hit.CleanX, hit.CleanY, 100, 100), "落点矩形内每一格全白（TP-ALLWHITE）");
            // 满墨页：无空单元格 → 无任何候选
            var allBlack = TietuPlaceCore.BuildOcc(WhiteRaster(200, 200), 200, 200, 1, 10,
                new List<OccStampRect> { new OccStampRect { X = 0, Y = 0, W = 200, H = 200 } }, null, null);
            var hitBlack = TietuPlaceCore.SearchInOcc(allBlack, 40, 40, 0);
            Ok(hitBlack != null && hitBlack.CleanX < 0 && hitBlack.BestX < 0, "满墨页：空单元格不足 → clean/best 均判负（老版 O(1) 判负同口径）");
            // 带状墨迹：无零墨位，但 TP-PRESS 给出重叠最少候选
            var stripes = new List<OccStampRect>();
            // Ten 10-wide vertical stamps every 20 units ink every other cell column, so any
            // 40-wide slot (4 columns) crosses two inked columns; only a least-overlap candidate
            // can exist.
            for (int x = 0; x < 200; x += 20) stripes.Add(new OccStampRect { X = x, Y = 0, W = 10, H = 200 });
            var occStripe = TietuPlaceCore.BuildOcc(WhiteRaster(200, 200), 200, 200, 1, 10, stripes, null, null);
            var hitStripe = TietuPlaceCore.SearchInOcc(occStripe, 40, 40, 0);
            Ok(hitStripe != null && hitStripe.CleanX < 0, "条纹页无零墨位（CleanX<0）");
            Ok(hitStripe != null && hitStripe.BestX >= 0, "条纹页给重叠最少位（TP-PRESS 兜底候选）");
            // 焊口/气泡必须避让：气泡盖住中心 → 绕开，有则必全白
            var occCircle = TietuPlaceCore.BuildOcc(WhiteRaster(200, 200), 200, 200, 1, 10, null,
                new List<OccStampCircle> { new OccStampCircle { X = 100, Y = 100, R = 30 } }, null);
            var hitCircle = TietuPlaceCore.SearchInOcc(occCircle, 80, 80, 0);
            Ok(hitCircle != null && hitCircle.CleanX >= 0, "有气泡页仍能找到零墨位");
            if (hitCircle != null && hitCircle.CleanX >= 0) Ok(RegionWhite(occCircle, hitCircle.CleanX, hitCircle.CleanY, 80, 80), "绕开气泡：落点全白（TP-NOOVERLAP 不压焊口）");
            // 贴图比整页大 → 无任何候选
            var hitTooBig = TietuPlaceCore.SearchInOcc(occ, 300, 300, 0); // 要 30 格 > 整页 20 格
            Ok(hitTooBig != null && hitTooBig.CleanX < 0 && hitTooBig.BestX < 0, "贴图比整页大 → 无任何落点（老版 forced 兜底链起点）");
        }

        // ---------------- [8] 监控当前页期望数 ----------------

        static void MonitorCheck()
        {
            line("  [8] MONITOR-CURPAGE-191 当前页期望数（__mPageExpect 同口径）+ 分享邀请码");
            // Fresh session, so the counts depend only on the annotations added below.
            var s = new AnnotationSession();
            // 1）焊口=2（气泡 1 + 编号 1）+ 带引线焊口再 +1 + 直线各 +1；第三方注释不计
            s.Annos.Add(new AppAnno { Id = "a1", Page = 1, Num = "1", Prefix = "", Suffix = "", HasLeader = false, BubbleX = 10, BubbleY = 10 });
            Ok(MainWindow.MonitorExpectCount(s, 1) == 2, "焊口=2（气泡 1 + 编号 1）");
            s.Annos.Add(new AppAnno { Id = "a2", Page = 1, Num = "2", Prefix = "", Suffix = "", HasLeader = true, BubbleX = 10, BubbleY = 10, LeaderX = 40, LeaderY = 40 });
            // Running total: 2 for a1 plus 3 for a2, which has a leader.
            Ok(MainWindow.MonitorExpectCount(s, 1) == 5, "带引线焊口=3（气泡+编号+引线），两焊口共 5");
            s.Lines.Add(new TalrolorLine { Id = "l1", Page = 1, X1 = 0, Y1 = 0, X2 = 10, Y2 = 10 });
            Ok(MainWindow.MonitorExpectCount(s, 1) == 6, "直线各 +1 → 6");
            // 2）MONITOR-CURPAGE：别页焊口/直线不计入
            s.Annos.Add(new AppAnno { Id = "a3", Page = 2, Num = "3", Prefix = "", Suffix = "", HasLeader = false, BubbleX = 10, BubbleY = 10 });
            Ok(MainWindow.MonitorExpectCount(s, 1) == 6, "MONITOR-CURPAGE：只数当前页（第 2 页焊口不计入）");
            // External=true on a current-page annotation must leave the count at 6.
            s.Annos.Add(new AppAnno { Id = "x1", Page = 1, Num = "9", Prefix = "", Suffix = "", HasLeader = false, External = true, BubbleX = 10, BubbleY = 10 });
            Ok(MainWindow.MonitorExpectCount(s, 1) == 6, "第三方注释不计入期望数");
            // 3）分享邀请码派生
            Ok(MainWindow.ShareCodeFrom("MOCK-DEVNUM-0000") == "um0000", "机器码 MOCK-DEVNUM-0000 → um0000");
            // "ABC-123!xyZ" → "abc123xyz" → last six "123xyz".
            Ok(MainWindow.ShareCodeFrom("ABC-123!xyZ") == "123xyz", "机器码 ABC-123!xyZ → 123xyz（小写化+去符号+后6位）");
            string empty = MainWindow.ShareCodeFrom("");
            // Empty input leaves nothing to keep, so a 12-character code starting with TALROLOR is
            // expected; the random tail is printed, not compared.
            Ok(empty.Length == 12 && empty.StartsWith("TALROLOR"), "无机器码 → TALROLOR+4 位随机（" + empty + "）");
        }

        // ---------------- [10] 工具类 ----------------

        static void ToolsCheck(string tmpDir)
        {
            line("  [10] 焊材用量 / 批量重命名 / PDF合并拆分");
            // ---- WELDMAT：算例反推 ----
            var rWeld = WeldMatCore.CalcOne(new WeldMatRow { Series = "A系列", Od = "219.1", WallStd = "美标", WallText = "Sch20",
                Material = "碳钢", Process = "GTAW+SMAW", Groove = "V形", C = "10" });
            Ok(rWeld.Ok, "金标算例计算成功" + (rWeld.Ok ? "" : "（" + rWeld.Err + "）"));
            if (rWeld.Ok)
            {
                Ok(Math.Abs(rWeld.Delta - 6.35) < 0.001, "NPS8 Sch20=6.35mm（美标查表回核）");
                Ok(rWeld.GrooveName == "V形" && Math.Abs(rWeld.C - 10) < 0.001, "坡口 V形、焊缝宽度 c=10（覆盖生效）");
                // GTAW+SMAW：焊条Φ4.0 + 焊丝Φ2.0 分家 → e32=0
                Ok(rWeld.E32 == 0 && rWeld.E40 > 0 && rWeld.W20 > 0 && rWeld.W0 > 0, "GTAW+SMAW：焊条Φ4.0+焊丝Φ2.0 分家（e32=0）");
                Ok(Math.Abs(rWeld.E40 + rWeld.W20 / 1.05 - rWeld.W0 / 0.56 * 0.8) < 0.5, "打底比例 δ=6.35→0.20 反推一致");
            }
            // B 系列 + 国标壁厚：B219 × 国标 "6" → 6mm
            var rB = WeldMatCore.CalcOne(new WeldMatRow { Series = "B系列", Od = "219", WallStd = "国标", WallText = "6", Material = "碳钢", Process = "SMAW" });
            Ok(rB.Ok && Math.Abs(rB.Delta - 6) < 0.001, "国标壁厚 6mm 直读（δ≤6 打底 0.30 → e32>0）");
            // 错误路径：材质表外 / 不兼容 / 角焊缝 V1.0 未开放
            Ok(!WeldMatCore.CalcOne(new WeldMatRow { Series = "A系列", Od = "219.1", WallStd = "美标", WallText = "Sch20", Material = "铸铁", Process = "SMAW" }).Ok,
                "材质表外值 → 该行失败（材质只能填：碳钢 / 不锈钢 / 合金钢）");
            Ok(!WeldMatCore.CalcOne(new WeldMatRow { Series = "B系列", Od = "219", WallStd = "美标", WallText = "Sch20", Material = "碳钢", Process = "SMAW" }).Ok,
                "B 系列配美标 Sch → 失败（美标 Sch 仅适配 A 系列外径）");
            Ok(!WeldMatCore.CalcOne(new WeldMatRow { Series = "A系列", Od = "219.1", WallStd = "国标", WallText = "6", Material = "碳钢", Process = "SMAW", Groove = "角焊缝" }).Ok,
                "角焊缝 V1.0 未开放 → 失败");
            // 模板结构往返：DataSheet → ParseRows → ResultAoa → XlsxSimple 写读
            var dataAoa = WeldMatCore.DataSheet();
            int hr;
            var lastErr = (List<WeldMatResult>)null;
            var weldErr = (string)null;
            // hr receives the header row index, lastErr one result per data row, and weldErr a
            // sheet-level error text.
            var rowsWeld = WeldMatCore.ParseRows(dataAoa, out hr, out lastErr, out weldErr);
            Ok(hr == 0 && rowsWeld.Count == 1 && string.IsNullOrEmpty(weldErr), "模板表头识别（hr=0，示例行 1 行）");
            Ok(lastErr.Count == 1 && lastErr[0].Ok, "模板示例行计算成功（219.1/Sch20/碳钢/GTAW+SMAW/V形/c10）");
            // Takes the original sheet, the header index and the per-row results; the checks
            // expect five columns at indices 10–14, with the status in column 13 of the data row.
            var outAoa = WeldMatCore.ResultAoa(dataAoa, hr, lastErr);
            // 结果 5 列落在第 10–14 列
            Ok(outAoa[0].Length >= 15 && outAoa[0][10] == "焊条Φ3.2(kg)" && outAoa[0][14] == "错误信息", "结果列追加在右侧（5 列）");
            Ok(outAoa[1].Length >= 15 && outAoa[1][13] == "成功", "数据行回写状态=成功");
            string xpath = Path.Combine(tmpDir, "weldmat-template.xlsx");
            // Writes three sheets to tmpDir; the read-back runs only if the write reports success,
            // and the first cell must be 序号 from the data-entry sheet.
            bool okWrite = XlsxSimple.WriteMulti(xpath, new List<XlsxSheet>
            {
                new XlsxSheet { Name = "数据录入", Rows = WeldMatCore.DataSheet() },
                new XlsxSheet { Name = "填写说明", Rows = WeldMatCore.GuideSheet() },
                new XlsxSheet { Name = "口径参考", Rows = WeldMatCore.RefSheet() }
            });
            var readBack = okWrite ? XlsxSimple.Read(xpath) : new List<string[]>();
            Ok(okWrite && readBack.Count > 0 && readBack[0][0] == "序号", "焊材模板 3 sheet 写盘 → 读回第一张=数据录入");

            // ---- 批量重命名：同名加 -1 / 撞名跳号 / 循环拒绝 / 非法拒绝 / 执行落盘 ----
            var entries = new List<RenameEntry>
            {
                new RenameEntry { OldName = "a.pdf", Ext = ".pdf", NewName = "X" },
                new RenameEntry { OldName = "b.pdf", Ext = ".pdf", NewName = "X" },
                new RenameEntry { OldName = "c.pdf", Ext = ".pdf", NewName = "X" }
            };
            var err0 = (string)null;
            var p0 = RenameCore.Plan(entries, tmpDir, out err0);
            Ok(p0 != null && p0.Count == 3, "3 条同名目标规划成功");
            if (p0 != null && p0.Count == 3)
            {
                // Sorted so the check does not depend on the order of the plan.
                var names0 = p0.Select(p => Path.GetFileName(p.New)).OrderBy(x => x).ToList();
                Ok(names0[0] == "X-1.pdf" && names0[1] == "X-2.pdf" && names0[2] == "X-3.pdf", "RNAUTO-1827：同名目标从 -1 编号（" + string.Join("、", names0) + "）");
            }
            // 撞名跳号：11→12、12→13
            var collide = new List<RenameEntry>
            {
                new RenameEntry { OldName = "11.pdf", Ext = ".pdf", NewName = "12" },
                new RenameEntry { OldName = "12.pdf", Ext = ".pdf", NewName = "13" }
            };
            // 11→12 and 12→13: 12.pdf is both a source and a target, and the plan must still yield
            // the names 12.pdf and 13.pdf.
            var pC = RenameCore.Plan(collide, tmpDir, out err0);
            Ok(pC != null && pC.Count == 2 && pC.Any(p => Path.GetFileName(p.New) == "12.pdf") && pC.Any(p => Path.GetFileName(p.New) == "13.pdf"), "已有 12/13.pdf 存在 → 撞名跳号得 12/13（后缀沿用原名 .pdf）");
            // A→B + B→A 循环 → 明确拒绝
            var circ = new List<RenameEntry>
            {
                new RenameEntry { OldName = "A.pdf", Ext = ".pdf", NewName = "B" },
                new RenameEntry { OldName = "B.pdf", Ext = ".pdf", NewName = "A" }
            };
            // A→B together with B→A must give a null plan and an error mentioning 循环.
            var pCirc = RenameCore.Plan(circ, tmpDir, out err0);
            Ok(pCirc == null && (err0 ?? "").Contains("循环"), "RNCHAIN：循环改名明确拒绝（" + err0 + "）");
            // 非法字符整体拒绝
            var bad = new List<RenameEntry> { new RenameEntry { OldName = "a.pdf", Ext = ".pdf", NewName = "x:y" } };
            var pBad = RenameCore.Plan(bad, tmpDir, out err0);
            // ':' is among the rejected characters; one bad entry rejects the whole plan.
            Ok(pBad == null && (err0 ?? "").Contains("非法字符"), "非法字符 \\/:*?\"<>| 执行前整体拒绝");
            // 真执行：a.pdf → Y、b.pdf → Y（撞名跳号）→ 执行落盘，目标在 tmpDir 内
            File.WriteAllText(Path.Combine(tmpDir, "a.pdf"), "%PDF-1.4");
            File.WriteAllText(Path.Combine(tmpDir, "b.pdf"), "%PDF-1.4");
            var liveEntries = new List<RenameEntry>
            {
                new RenameEntry { OldName = "a.pdf", Ext = ".pdf", NewName = "Y" },
                new RenameEntry { OldName = "b.pdf", Ext = ".pdf", NewName = "Y" }
            };
            var liveP = RenameCore.Plan(liveEntries, tmpDir, out err0);
            var res0 = liveP != null ? RenameCore.Execute(liveP) : null;
            // Success needs the ok flag in the result and both renamed files present on disk.
            bool execOk = res0 != null && KernelTool.Truthy(res0, "ok") && File.Exists(Path.Combine(tmpDir, "Y-1.pdf")) && File.Exists(Path.Combine(tmpDir, "Y-2.pdf"));
            Ok(execOk, "执行落盘：a→Y-1、b（撞名跳号）→Y-2（内置 executeRenames 原位改名有冲突时跳号）");

            // ---- PDF 预检 + 合并/拆分执行前拦截 ----
            // 完整 PDF = 头有 %PDF- + 尾近处有 %%EOF；坏文件 = 无头/无尾；过小 = <1KB
            string good = Path.Combine(tmpDir, "good.pdf");
            // Good file: %PDF- header, over 2 KB of filler, %%EOF at the end. Bad file: no header.
            // Small file: header only, under 1 KB.
            File.WriteAllText(good, "%PDF-1.4\n%fake\n" + new string('x', 2048) + "\n%%EOF\n");
            string badPdf = Path.Combine(tmpDir, "bad.pdf");
            File.WriteAllText(badPdf, "not a pdf " + new string('x', 2048));
            string small = Path.Combine(tmpDir, "short.pdf");
            File.WriteAllText(small, "%PDF-1.4");
            Ok(PdfToolsCore.PrecheckOne(good) == "", "MERGECHECK：完整 PDF 预检通过");
            Ok(PdfToolsCore.PrecheckOne(badPdf) == "不是 PDF 或已损坏", "MERGECHECK：坏文件检出（不是 PDF 或已损坏）");
            Ok(PdfToolsCore.PrecheckOne(small) == "文件过小（可能未下载完）", "MERGECHECK：过小文件检出");
            // 「输出 PDF 不能覆盖合并中的源文件」拦截
            var srcItems = new List<PdfMergeItem> { new PdfMergeItem { Path = good, Name = "good.pdf" } };
            // An output equal to a source path must be flagged; a different name in the same
            // folder must not.
            Ok(PdfToolsCore.OutputHitsSource(srcItems, good), "TOOLSMERGE-SAFE：输出名=源文件 → 拒绝合并");
            Ok(!PdfToolsCore.OutputHitsSource(srcItems, Path.Combine(tmpDir, "other.pdf")), "输出名≠源文件 → 放行");
            // 拆分页码范围执行前拦下（起始>结束 / 非数字段）
            string dummy = Path.Combine(tmpDir, "dummy-pdftools.exe");
            File.WriteAllText(dummy, "x");
            // "1-0" has a start greater than its end and "abc" is not a page range; each must
            // return ok false with the matching error text.
            var rBadRange = PdfToolsCore.Split(new KernelTool(dummy), good, tmpDir, "拆分", null, new List<string> { "1-0" });
            Ok(!KernelTool.Truthy(rBadRange, "ok") && Convert.ToString(rBadRange["error"]).Contains("起始页不能大于结束页"), "SPLITRANGE-SAFE：页码范围 1-0 执行前拦下");
            var rBadSeg = PdfToolsCore.Split(new KernelTool(dummy), good, tmpDir, "拆分", null, new List<string> { "abc" });
            Ok(!KernelTool.Truthy(rBadSeg, "ok") && Convert.ToString(rBadSeg["error"]).Contains("格式应为"), "SPLITRANGE-SAFE：非数字页码执行前拦下");
            // 合并数量门（<2 拦截）
            var rOne = PdfToolsCore.Merge(new KernelTool(dummy), new List<PdfMergeItem> { new PdfMergeItem { Path = good } }, Path.Combine(tmpDir, "m.pdf"));
            Ok(!KernelTool.Truthy(rOne, "ok"), "合并 <2 文件 → 拒绝");
        }

        // ---------------- [10]/TOOLSEXPFIELD-1839 导出字段设置 ----------------

        static void ExportFieldsCheck()
        {
            line("  [10] 导出字段设置（talrolor_export_fields 持久化）");
            // 默认模板 = 10 列全开
            UiPrefs.RestoreExportFields();
            var all = UiPrefs.ExportFields();
            Ok(all.Count == 10 && all.All(f => f.On), "默认模板=10 列全开（不改模板导出结果与以前完全一致）");
            // 保存：改列名 + 取消勾选
            UiPrefs.SaveExportFields(new List<ExportField>
            {
                new ExportField { K = "uniqueCode", Label = "唯一码(改)", On = true },
                new ExportField { K = "page", Label = "页码", On = false }
            });
            var got = UiPrefs.ExportFields();
            // The read-back must merge the saved entries over the defaults: ten fields, the saved
            // label and on/off kept, and unsaved keys on.
            Ok(got.Count == 10, "保存 2 条 → 读回补齐默认 10 条（缺失键补 on=true）");
            var uc = got.FirstOrDefault(f => f.K == "uniqueCode");
            var pg = got.FirstOrDefault(f => f.K == "page");
            Ok(uc != null && uc.Label == "唯一码(改)" && uc.On, "改列名+勾选保留");
            Ok(pg != null && !pg.On, "取消勾选保留（off 列导出跳过）");
            int onCount = got.Count(f => f.On);
            Ok(onCount == 9, "读回 on=9（page 关）");
            // 恢复默认
            UiPrefs.RestoreExportFields();
            var def = UiPrefs.ExportFields();
            Ok(def.Count == 10 && def.All(f => f.On), "恢复默认 → 10 列全开");
        }
    }
}
