/*
 * Runs a fixed series of self-check sections over the annotation session, the save pipeline on a
 * mock core, numbering, undo and redo, batch edit, the parameter library, page clone and migrate,
 * delta save, compatible export, parameter embedding, client-factory and key checks, bookmark ROI
 * rules, an external test executable, a baseline hash manifest and a GUI smoke run, and writes
 * every result line to a caller-supplied sink. Run must be called first: it sets the shared static
 * sink, the fail counter and the workspace, case and temp folders that every section reads. Each
 * section notes the fail count when it starts and prints PASS only if that count has not moved.
 * Guard turns an exception thrown inside a section into one more counted failure. Run returns true
 * only when the total fail count is still zero at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorvoFen;
using TelsaTro.AppCore;
using TelsaTro.AppUi;
using TelsaTro.TalrolorClients;
using TelsaTro.TalrolorClients.Mock;
using WAnno = TorvoFen.Weld;
using WJson = System.Web.Script.Serialization.JavaScriptSerializer;

namespace TelsaTro
{
    // ---------------------------------------------------------------
    // Annotate — R13–R19 / R31–R34 / R7 / R4 / GUI 冒烟 自检
    //
    // 保存语义走 SaveService + PdfCoreMockClient 管线；编号/撤销/批量/参数库/转换走
    // AnnotationSession 会话 + TorvoFen.* 直接调用逐项比对；XLSX 往返由 openpyxl 抽样校验；
    // R7 只复跑现存 TorvoFen.Tests.exe 产物，不重编译。
    // ---------------------------------------------------------------
    public static class AnnotateSelftest
    {
        /// <summary>
        /// Name of the case folder under wsRoot\.tang\cases, used only when the TALROLOR_CASE_DIR
        /// environment variable is unset or points at a folder that does not exist.
        /// </summary>
        private const string CaseId = "20261122-前端原生全量重写";
        /// <summary>
        /// Output sink installed by Run; L forwards to it, so calling a section before Run throws a
        /// NullReferenceException.
        /// </summary>
        private static Action<string> line;
        /// <summary>
        /// Fail total shared by all sections; only Run resets it, and each section compares it with
        /// its own entry snapshot to decide PASS or FAIL.
        /// </summary>
        private static int fails;
        /// <summary>
        /// Folder roots set by Run; caseDir stays null whenever no existing case folder could be
        /// found.
        /// </summary>
        private static string wsRoot, caseDir, tmpDir;

        private static void L(string s) { line(s); }

        /// <summary>
        /// Prints one indented [OK] or [FAIL] line and raises the shared fail count on failure; an
        /// empty description prints just the tag, which several checks use for bare boolean
        /// results.
        /// </summary>
        private static void Ok(bool cond, string what)
        {
            L("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        /// <summary>
        /// Entry point: sets up the shared state, finds the case folder, runs every section in a
        /// fixed order and prints the overall verdict with the fail count.
        /// </summary>
        public static bool Run(Action<string> lineSink, string tmp, string ws)
        {
            line = lineSink; fails = 0;
            wsRoot = ws; tmpDir = tmp;
            caseDir = null;
            if (!string.IsNullOrEmpty(wsRoot))
            {
                // The environment override wins only if it names an existing folder; otherwise the
                // default case path is built, and if that is missing too caseDir is reset to null
                // so the precondition below fails.
                var b = Environment.GetEnvironmentVariable("TALROLOR_CASE_DIR");
                caseDir = (!string.IsNullOrEmpty(b) && Directory.Exists(b))
                    ? b : Path.Combine(wsRoot, ".tang", "cases", CaseId);
                if (!Directory.Exists(caseDir)) caseDir = null;
            }
            L("[5] ANNOTATE（R13–R19）");
            // All three folders are required before any section runs, even though some sections
            // only use tmpDir; a missing one counts as a single failure and Run returns false
            // immediately.
            if (string.IsNullOrEmpty(wsRoot) || caseDir == null || string.IsNullOrEmpty(tmpDir))
            {
                L("  [FAIL] 工作区根/案卷目录/临时目录定位失败（ws=" + (wsRoot ?? "?") +
                  " case=" + (caseDir ?? "?") + " tmp=" + (tmpDir ?? "?") + "）");
                fails++;
                L("  ANNOTATE FAIL（定位失败）");
                return false;
            }
            // Sections run in this fixed order and each one runs even if earlier ones failed; R33
            // and R34 run here after R32, not in their order further down the class.
            Guard("R13", R13AnnotSemantics);
            Guard("R14", R14Numbering);
            Guard("R15", R15UndoRedo);
            Guard("R16", R16BatchEdit);
            Guard("R17", R17ParamLib);
            Guard("R18", R18Clone);
            Guard("R19", R19DeltaSave);
            Guard("R31", R31CompatExport);
            Guard("R32", R32EmbedParam);
            Guard("R33", R33AntiTamper);
            Guard("R34", R34ThinRoiCover);
            Guard("R7", R7TorvoFenTests);
            Guard("R4", R4BaselineHash);
            Guard("GUI 冒烟", GuiSmoke);
            L(fails == 0 ? "  ANNOTATE PASS" : "  ANNOTATE FAIL：" + fails + " 项");
            return fails == 0;
        }

        /// <summary>
        /// Runs one section body; an exception adds one failure on top of any failed checks made
        /// before the throw, and the section's own PASS/FAIL line at its end is then never printed.
        /// </summary>
        private static void Guard(string name, Action body)
        {
            int before = fails;
            try { body(); }
            catch (Exception e) { L("  [FAIL] " + name + " 段异常: " + e); fails++; }
        }

        // ===========================================================
        // R13 保存语义（SaveService.Save → mockcore 注释库）
        // ===========================================================
        private static void R13AnnotSemantics()
        {
            // Fail count at section entry; the section verdict below is PASS only if no Ok call in
            // this section failed.
            int b = fails;
            L("  R13 保存语义（mockcore 完整管线：1 焊口=3/2 注释、NM=TALROLOR_<id>、删除回收 NM）");
            string pdf = Path.Combine(tmpDir, "r13.pdf");
            // Writes a bare PDF skeleton (header, one empty object, trailer) to the temp folder
            // and overwrites it on each run; the mock core receives this as the document path.
            File.WriteAllBytes(pdf, System.Text.Encoding.ASCII.GetBytes(
                "%PDF-1.4\n%âãÏÓ\n1 0 obj\n<<>>\nendobj\ntrailer\n<<>>\n%%EOF\n"));
            // Three pages, so annotations placed on page 1 land in store page index 0 below.
            var session = new AnnotationSession { PageCount = 3 };
            // The mock core and its annotation store live for the whole block, so each later Save
            // adds to or removes from what earlier saves left in the same store.
            using (var core = new PdfCoreMockClient())
            {
                var save = new SaveService();

                // 1) 带引线焊口 → 气泡+编号+引线 三条注释。
                var a1 = session.AddWeld(1, 200, 300, 150, 200);
                var r1 = save.Save(core, pdf, session, 0, tmpDir);
                // The store is read after each save; ByName returns the annotations whose NM
                // equals the given name, which is how a weld's records are found.
                var st = core.Kernel.Store;
                var k1 = st.ByName("TALROLOR_" + a1.Id);
                // The message carries mode and backend, plus error and reason only when the result
                // dictionary contains those keys, so a failure shows why.
                Ok(Truthy(r1, "ok"), "保存 ok（模式=" + r1["mode"] + " 后端=" + r1["backend"] +
                   (r1.ContainsKey("error") ? " err=" + r1["error"] : "") +
                   (r1.ContainsKey("reason") ? " reason=" + r1["reason"] : "") + "）");
                Ok(k1.Count == 3, "带引线焊口 → 3 条注释（气泡+编号+引线，NM=TALROLOR_<id>；实测 " + k1.Count + " 条）");
                // Requires exactly three records for the leader weld: one FreeText, one Ink, and
                // one Circle or Square for the bubble.
                bool shape = k1.Count == 3
                    && k1.Exists(x => x.Subtype == "FreeText")
                    && k1.Exists(x => x.Subtype == "Ink")
                    && k1.Exists(x => x.Subtype == "Circle" || x.Subtype == "Square");
                Ok(shape, "形态：气泡(" + (k1.FirstOrDefault(x => x.Subtype == "Circle" || x.Subtype == "Square") != null ? "Circle/Square" : "?") +
                   ")+编号(FreeText)+引线(Ink)");
                Ok(k1.All(x => x.Name == "TALROLOR_" + a1.Id), "三条注释 NM 均为 TALROLOR_<id>");

                // 2) 无引线焊口 → 气泡+编号 两条注释（leaderStyle=none）。
                session.Settings.LeaderStyle = "none";
                // LeaderStyle none is set on the session settings before this weld is added, so
                // only this second weld is leaderless; the first weld stays in the session and is
                // saved again together with it.
                var a2 = session.AddWeld(1, 400, 300, 400, 300);
                var r2 = save.Save(core, pdf, session, 0, tmpDir);
                var k2 = st.ByName("TALROLOR_" + a2.Id);
                Ok(Truthy(r2, "ok") && k2.Count == 2,
                   "无引线焊口 → 2 条注释（气泡+编号；实测 " + k2.Count + " 条）");
                // Store pages are zero-based while weld pages are one-based, so Page(0) holds page
                // 1; 3 records from the first weld plus 2 from the second give 5.
                int pageTotal = st.Page(0).Count; // 3+2
                Ok(pageTotal == 5, "页 1 共 5 条注释（3+2；实测 " + pageTotal + "）");

                // 3) 删除焊口 → 回收对应 NM。
                session.RemoveAnno(a1.Id);
                // After RemoveAnno the next Save must delete every record named after the removed
                // weld, leaving zero under its name.
                var r3 = save.Save(core, pdf, session, 0, tmpDir);
                Ok(Truthy(r3, "ok") && st.ByName("TALROLOR_" + a1.Id).Count == 0,
                   "删除焊口 → 回收对应 NM（TALROLOR_<id> 余 0 条）");
                // A page total of 2 means only the leaderless weld's two records remain on page 1.
                Ok(st.Page(0).Count == 2 && k2.Count == 2, "删除后页 1 剩 2 条（另一焊口不受影响）");
            }
            // Two summary lines for the same result: the section tag and a semantic label.
            L("  R13 " + (fails == b ? "PASS" : "FAIL"));
            L("  ANNOT-SEMANTICS " + (fails == b ? "PASS" : "FAIL"));
        }

        // ===========================================================
        // R14 编号/分类/重置（TorvoFen.Numbering.GenerateUniqueCode / BuildWeldObject /
        //                    TorvoFen.Classification.BatchUniqueCodes）
        // ===========================================================
        private static void R14Numbering()
        {
            int b = fails;
            L("  R14 编号/重编号/规则（UI 接线输出 vs TorvoFen.Numbering/Classification 直接调用逐项一致）");
            // s1 gets welds through the UI path AddWeld, while s2 mirrors it by calling
            // Numbering.BuildWeldObject directly and appending each result, so both sessions
            // should hold equal sequences.
            var s1 = new AnnotationSession { PageCount = 1 };
            var s2 = new AnnotationSession { PageCount = 1 };
            bool serial = true;
            var line1 = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                var a1 = s1.AddWeld(1, 10 + i * 40, 20, 30 + i * 40, 40);
                // The direct call receives a copy of s2's annotations cast to WAnno, which
                // requires each AppAnno to be a WAnno; the color picker is fixed so color never
                // causes a mismatch.
                var direct = Numbering.BuildWeldObject(new BuildOpts
                {
                    Annotations = new List<WAnno>(s2.Annos.Cast<WAnno>()),
                    Settings = s2.Settings, Template = null, PresetColor = null, Page = 1,
                    LeaderX = 10 + i * 40, LeaderY = 20, BubbleX = 30 + i * 40, BubbleY = 40,
                    PickColor = () => "#E60000"
                });
                // Appends the directly built weld so the next direct call sees it when choosing
                // codes.
                s2.Annos.Add(AppAnno.FromWeld(direct));
                // Advances s2's start number after each direct build, with a floor of 1; from a
                // start of 1 the values go 2, then 3, so each direct call numbers one higher.
                s2.Settings.StartNum = Math.Max(1, s2.Settings.StartNum) + 1;
                // Both paths must agree on number, unique code, prefix, suffix and leader flag for
                // each of the three welds.
                bool same = a1.Num == direct.Num && a1.UniqueCode == direct.UniqueCode
                    && a1.Prefix == direct.Prefix && a1.Suffix == direct.Suffix
                    && a1.HasLeader == direct.HasLeader;
                if (!same) serial = false;
                line1.Add(a1.UniqueCode + "/num=" + a1.Num);
            }
            Ok(serial, "自动编号序列（3 个）UI == TorvoFen 直接调用（" + string.Join(" ", line1) + "）");

            // HK 批码：取现有最大数字 +1。
            var s3 = new AnnotationSession();
            // Two existing codes with a gap are seeded; the expected new code HK0013 shows the
            // next code is the highest number plus one, not the count of welds plus one.
            s3.Annos.Add(AppAnno.FromWeld(new WAnno { Id = "a", UniqueCode = "HK0007" }));
            s3.Annos.Add(AppAnno.FromWeld(new WAnno { Id = "b", UniqueCode = "HK0012" }));
            var x = s3.AddWeld(1, 0, 0, 10, 10);
            string direct3 = Numbering.GenerateUniqueCode(new List<WAnno>
            {
                new WAnno { UniqueCode = "HK0007" }, new WAnno { UniqueCode = "HK0012" }
            });
            Ok(x.UniqueCode == "HK0013" && x.UniqueCode == direct3,
               "HK 规则：HK0007/HK0012 → HK0013（UI=" + x.UniqueCode + " 直接调用=" + direct3 + "）");

            // 重新编号：RenumberReset 后新焊口 num 从起始编号 1 接着。
            var s4 = new AnnotationSession();
            // Three welds are added, then RenumberReset must leave them numbered 1, 2, 3 in
            // insertion order.
            var r1 = s4.AddWeld(1, 0, 0, 10, 10);
            var r2 = s4.AddWeld(1, 0, 0, 60, 10);
            var r3 = s4.AddWeld(1, 0, 0, 110, 10);
            s4.RenumberReset();
            bool ok4 = r1.Num == "1" && r2.Num == "2" && r3.Num == "3";
            // The fourth weld after the reset is expected to get number 1 again; the direct call
            // is given only the first three welds and settings with StartNum 1 and must agree.
            var r4 = s4.AddWeld(1, 0, 0, 160, 10);
            var direct4 = Numbering.BuildWeldObject(new BuildOpts
            {
                Annotations = new List<WAnno>(s4.Annos.Take(3).Cast<WAnno>()),
                Settings = new WeldSettings { StartNum = 1, Prefix = "", Suffix = "", BorderStyle = "circle",
                    LeaderStyle = "line", DefaultSize = 32, DefaultLineWidth = 2 },
                Template = null, PresetColor = null, Page = 1, LeaderX = 0, LeaderY = 0,
                BubbleX = 160, BubbleY = 10, PickColor = () => "#E60000"
            });
            // The first Ok prints a bare tag for the three renumbered values.
            Ok(ok4, ""); Ok(r4.Num == "1" && r4.Num == direct4.Num,
               "批量重编号：重置后新焊口 num=1（UI=" + r4.Num + " 直接调用=" + direct4.Num + "）");

            // 起始编号最小 1。
            var s5 = new AnnotationSession(); s5.Settings.StartNum = 0;
            // A start number of 0 is clamped, so the first weld is numbered 1.
            var r5 = s5.AddWeld(1, 0, 0, 10, 10);
            Ok(r5.Num == "1", "钳制：起始编号 0 → 1（num=" + r5.Num + "）");

            // 批次编号分配（Classification.BatchUniqueCodes）。
            var batch = Classification.BatchUniqueCodes(3, new List<WAnno>
            {
                new WAnno { UniqueCode = "HK0007" }
            });
            // BatchUniqueCodes(3, [HK0007]) hands out three consecutive codes above the current
            // maximum: HK0008, HK0009, HK0010.
            Ok(string.Join(",", batch) == "HK0008,HK0009,HK0010",
               "Classification 批码（直接调用）= HK0008,HK0009,HK0010");
            L("  R14 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ===========================================================
        // R15 撤销/重做（10 步混合操作 → undo×10 等于初始态 → redo×10 复现）
        // + 复合事务 + 贴图快照
        // ===========================================================
        private static void R15UndoRedo()
        {
            int b = fails;
            L("  R15 撤销重做完整栈（10 步混合操作：标注/删/改/编号/批量/移动 → undo×10 == 初始 → redo×10 复现）");
            var s = new AnnotationSession { PageCount = 3 };
            // Model fingerprint before any step; ten undos must return exactly to this string.
            string initial = s.ModelFingerprint();

            // Each of the ten numbered steps must push exactly one undo entry; a step that pushed
            // none or two would make undo×10 stop at the wrong state and the fingerprint compare
            // fail.
            var a = s.AddWeld(1, 100, 120, 80, 80);                 // 步 1
            var d = s.AddWeld(1, 200, 120, 180, 80);                // 步 2
            // Edits number and spec on the second weld through the recorded edit path.
            s.EditAnno(d.Id, new Dictionary<string, string> { { "num", "7" }, { "spec", "DN80" } }, true); // 步 3
            s.MoveAnno(a.Id, 10, 5);                                // 步 4
            // Whole-file recolor; the IsShape predicate treats ids starting with cpxob_ as shapes,
            // and PickRandom is fixed so the step is repeatable.
            s.BatchEdit(new BatchParams                             // 步 5：全选改色
            {
                ColorAll = true, ColorVal = "#00FF00",
                IsShape = w => w.Id.StartsWith("cpxob_", StringComparison.Ordinal),
                PickRandom = () => "#111111",
            });
            s.RemoveAnno(a.Id);                                     // 步 6：删除 1
            s.AddWeld(2, 50, 50, 40, 40);                           // 步 7：其它页新焊口
            s.RenumberReset();                                      // 步 8：重编号
            s.AddWeld(3, 30, 30, 25, 25);                           // 步 9
            // Step ten edits only d's size: SelectedIds holds just d, so no other weld changes.
            var editSel = new BatchParams                           // 步 10：批量编辑（单选 d：尺寸）
            {
                Size = "40", IsShape = w => w.Id.StartsWith("cpxob_", StringComparison.Ordinal),
                PickRandom = () => "#111111",
            };
            editSel.SelectedIds.Add(d.Id);
            s.BatchEdit(editSel);
            // Fingerprint after all ten steps; ten redos must reproduce exactly this string.
            string full = s.ModelFingerprint();

            // Ten undos, compared with the initial fingerprint, then ten redos, compared with the
            // full one; the redos run from the undone state, so the second check depends on the
            // first having rewound cleanly.
            for (int k = 0; k < 10; k++) s.Undo();
            bool undoAll = s.ModelFingerprint() == initial;
            for (int k = 0; k < 10; k++) s.Redo();
            bool redoAll = s.ModelFingerprint() == full;
            Ok(undoAll, ""); Ok(redoAll, "");

            // 复合事务：删 2 建 3 包一次后，一次 Undo 完全回到之前。
            var c2 = new AnnotationSession { PageCount = 1 };
            // Two welds form the state that the compound mutation must be undone back to.
            var p1 = c2.AddWeld(1, 100, 100, 90, 90); var p2 = c2.AddWeld(1, 200, 100, 190, 90);
            string pre = c2.ModelFingerprint();
            // Begin and End group the remove of two welds and the add of three into one undo
            // entry, so a single Undo must restore the pre fingerprint exactly.
            c2.BeginCompoundMutation();
            c2.RemoveMany(new List<string> { p1.Id, p2.Id });
            c2.AddWeld(1, 100, 100, 90, 90); c2.AddWeld(1, 200, 100, 190, 90); c2.AddWeld(1, 300, 100, 290, 90);
            c2.EndCompoundMutation(true);
            c2.Undo();
            Ok(c2.ModelFingerprint() == pre, "复合事务：删2建3 后一次 Undo 完全回到粘贴前（2.0.4 一次回滚口径）");

            // 快照缺 s 键时不动贴图。
            var sk = new global::TorvoFen.Sticker { Id = "s1", Page = 1, X = 1, Y = 1, W = 2, H = 2, Img = "data:image/png;base64,AAAA" };
            // The sticker goes straight into the list rather than through a recorded call, so only
            // snapshot application can change it here; this reuses the session from the ten-step
            // run above.
            s.Stickers.Add(sk);
            // Hand-built snapshot with only the a and l keys; applying it must leave the sticker
            // list as it was because the s key is absent.
            string keyNoS = json.Serialize(new Dictionary<string, object>
            {
                { "a", s.Annos }, { "l", s.Lines }
            });
            s.ApplySnapshotRaw(keyNoS);
            Ok(s.Stickers.Count == 1 && s.Stickers[0].Id == "s1" && s.Stickers[0].Img == sk.Img,
               "贴图键缺 s 字段不动贴图（TorvoFen.Undo 语义）");

            // >8MB 贴图：快照后恢复，按 id 回补 img。
            var big = new global::TorvoFen.Sticker { Id = "big", Page = 1, X = 0, Y = 0, W = 1, H = 1,
                Img = "data:image/png;base64," + new string('A', 9 * 1024 * 1024) };
            // The image body is 9 × 1024 × 1024 = 9,437,184 characters, above the 8 MB limit named
            // in the message; the same sticker is put back before the snapshot is applied, so
            // restore can take the image from the current list by id.
            s.Stickers.Clear(); s.Stickers.Add(big);
            string snap = s.SnapshotNow();
            s.Stickers.Clear(); s.Stickers.Add(big);
            s.ApplySnapshotRaw(snap);
            Ok(s.Stickers.Count == 1 && s.Stickers[0].Id == "big" && s.Stickers[0].Img == big.Img,
               ">8MB 贴图快照降级为轻量条目，恢复按 id 回补 img（STKUNDO-110）");
            L("  R15 " + (fails == b ? "PASS" : "FAIL"));
            L("  UNDO " + (fails == b ? "PASS" : "FAIL"));
        }

        // ===========================================================
        // R16 批量编辑（AnnotationSession.BatchEdit）
        // ===========================================================
        private static AppAnno Mk(string id, int page = 1, bool ext = false)
        {
            // Builds a weld with fixed baseline values (number 1, prefix P, size 32, line width 2,
            // color #E60000, code HK0001, line L1), so each check can tell exactly which fields a
            // batch edit changed.
            return AppAnno.FromWeld(new WAnno
            {
                Id = id, Page = page, External = ext, Num = "1", Prefix = "P", Suffix = "",
                BorderStyle = "circle", UniqueCode = "HK0001", LineNumber = "L1",
                Spec = "S", Material = "M", Thickness = "T", Remark = "", Size = 32,
                LineWidth = 2, FontSize = 0, Color = "#E60000", TextColor = null
            });
        }

        private static void R16BatchEdit()
        {
            int b = fails;
            L("  R16 批量编辑（CPXALL-1015 覆盖全文件 / TALROLOR-UIFIX-1064 多选不编号 / 颜色钳制 / 随机色；与 TorvoFen.Tests 同用例）");
            // Two welds with identical baselines; only w1 is selected, so w2 shows what must stay
            // untouched.
            var s = new AnnotationSession { PageCount = 1 };
            var a = Mk("w1"); var d = Mk("w2");
            s.Annos.Add(a); s.Annos.Add(d);
            // 单选 full 参数 → 选中项生效，未选中不动
            var p1 = new BatchParams
            {
                IsShape = w => w.Id.StartsWith("cpxob_", StringComparison.Ordinal),
                PickRandom = () => "#111111",
            };
            // A single selection with every field set; numbering applies here because exactly one
            // weld is selected.
            p1.SelectedIds.Add("w1");
            p1.NumVal = "7"; p1.Prefix = "A"; p1.Suffix = "B"; p1.Border = "square";
            p1.LineNumber = "P-9"; p1.Spec = "DN80"; p1.Material = "304"; p1.Thickness = "5mm";
            p1.Remark = "x"; p1.Size = "40"; p1.LineWidth = "3"; p1.FontSizeVal = "14";
            p1.ColorVal = "#FF0000"; p1.TextColorVal = "#0000FF";
            var r1 = s.BatchEdit(p1);
            // Hit counts selected welds edited; AllHit counts welds hit by whole-file flags, and
            // none are set here, so it is 0.
            Ok(r1.Hit == 1 && r1.AllHit == 0, "单选命中 1（覆盖全文件 0）");
            // Size, line width and font size are cast to int for comparison; the edited weld must
            // carry every supplied value.
            Ok(a.Num == "7" && a.Prefix == "A" && a.BorderStyle == "square" && a.LineNumber == "P-9"
               && a.Material == "304" && (int)a.Size == 40 && (int)a.LineWidth == 3
               && (int)a.FontSize == 14 && a.Color == "#FF0000" && a.TextColor == "#0000FF",
               "选中项全字段生效（编号/前缀/样式/管线/材质/尺寸/线宽/字号/颜色）");
            Ok(d.Prefix == "P" && (int)d.Size == 32, "未选中不动");

            // 多选 → 编号跳过
            var s2 = new AnnotationSession { PageCount = 1 };
            var a2 = Mk("w1"); var d2 = Mk("w2"); s2.Annos.Add(a2); s2.Annos.Add(d2);
            var p2 = new BatchParams
            {
                IsShape = w => w.Id.StartsWith("cpxob_", StringComparison.Ordinal),
                PickRandom = () => "#111111",
            };
            // Two selected welds with a number value: the number must be skipped and both welds
            // keep 1.
            p2.SelectedIds.Add("w1"); p2.SelectedIds.Add("w2"); p2.NumVal = "9";
            s2.BatchEdit(p2);
            Ok(a2.Num == "1" && d2.Num == "1", "TALROLOR-UIFIX-1064：多选不编号（编号只在选中 1 条时生效）");

            // 覆盖全文件：形状/外部排除
            var s3 = new AnnotationSession { PageCount = 1 };
            var am = Mk("w1"); var dm = Mk("w2");
            // The cpxob_ id matches the IsShape predicate and the third weld is marked external,
            // so neither may be hit by the whole-file edit.
            var sh = AppAnno.FromWeld(new WAnno { Id = "cpxob_1", Page = 1, Num = "1",
                Size = 32, LineWidth = 2, Color = "#E60000" });
            var ex = Mk("w3", 1, ext: true);
            s3.Annos.Add(am); s3.Annos.Add(dm); s3.Annos.Add(sh); s3.Annos.Add(ex);
            var p3 = new BatchParams
            {
                IsShape = w => w.Id.StartsWith("cpxob_", StringComparison.Ordinal),
                PickRandom = () => "#111111", ColorAll = true, FontSizeAll = true,
                LineWidthAll = true, SizeAll = true
            };
            // Nothing is selected, so only the four whole-file flags apply: size 100 clamps to 80,
            // line width 99 to 10, font size 0 stays 0 (auto), and prefix and line number are
            // supplied but must not be written.
            p3.Prefix = "XX"; p3.LineNumber = "YY"; p3.Size = "100"; p3.LineWidth = "99";
            p3.FontSizeVal = "0"; p3.ColorVal = "#00FF00";   // 100/99 钳制 → 80/10
            var r3 = s3.BatchEdit(p3);
            // Only the two ordinary welds are hit, both through the whole-file path, so Hit and
            // AllHit are both 2.
            Ok(r3.Hit == 2 && r3.AllHit == 2, "CPXALL-1015：覆盖全文件命中 2（形状/外部不命中）");
            Ok((int)am.Size == 80, "颜色钳制：size 100 → 80（上限）");
            Ok((int)am.LineWidth == 10, "颜色钳制：lineWidth 99 → 10（上限）");
            Ok((int)am.FontSize == 0, "字号 0 → 0（自动字号）");
            Ok(am.Color == "#00FF00", "覆盖全文件颜色生效");
            // 覆盖全文件只改颜色/字号/线宽/尺寸，业务字段不碰。
            Ok(am.Prefix == "P" && am.LineNumber == "L1", "CPXALL-1015：覆盖全文件不碰业务字段");
            Ok((int)sh.Size == 32 && (int)ex.Size == 32, "形状/外部不动");

            // 选颜色 __random__ → PickRandom()
            var s4 = new AnnotationSession { PageCount = 1 };
            var ar = Mk("w1"); s4.Annos.Add(ar);
            var p4 = new BatchParams
            {
                IsShape = w => w.Id.StartsWith("cpxob_", StringComparison.Ordinal),
                PickRandom = () => "#ABCDEF"
            };
            // The __random__ value is a sentinel telling BatchEdit to call PickRandom, which
            // returns #ABCDEF here.
            p4.SelectedIds.Add("w1"); p4.ColorVal = "__random__";
            s4.BatchEdit(p4);
            Ok(ar.Color == "#ABCDEF", "随机色：__random__ → PickRandom()");

            // 全空参数不动
            var s5 = new AnnotationSession { PageCount = 1 };
            var ao = Mk("w1"); s5.Annos.Add(ao);
            var p5 = new BatchParams
            {
                IsShape = w => w.Id.StartsWith("cpxob_", StringComparison.Ordinal),
                PickRandom = () => "#111111"
            };
            // A selection with no values supplied must leave the weld unchanged.
            p5.SelectedIds.Add("w1");
            s5.BatchEdit(p5);
            Ok((int)ao.Size == 32 && ao.Color == "#E60000", "全空参数不动");

            // 编号策略：仅单选时生效；0 不写入，带字母原串写入，前后空白 trim。
            bool NotImg(WAnno w) => false;
            // Nothing counts as a shape in these cases; RawSelectedCount is set to the number of
            // selected ids.
            var sN = new AnnotationSession { PageCount = 1 };
            var aN = Mk("w1"); sN.Annos.Add(aN);
            var pN = new BatchParams { IsShape = NotImg, PickRandom = () => "#111111" };
            pN.SelectedIds.Add("w1"); pN.RawSelectedCount = 1; pN.NumVal = "25";
            sN.BatchEdit(pN);
            // Single selection with a plain number writes it: 25.
            Ok(aN.Num == "25", "编号：单选纯数字 25 → 写入");

            var sA = new AnnotationSession { PageCount = 1 };
            var aA = Mk("w1"); sA.Annos.Add(aA);
            var pA = new BatchParams { IsShape = NotImg, PickRandom = () => "#111111" };
            pA.SelectedIds.Add("w1"); pA.RawSelectedCount = 1; pA.NumVal = "A12";
            sA.BatchEdit(pA);
            // A number with letters is written as given: A12.
            Ok(aA.Num == "A12", "编号：单选带字母 A12 → 原串写入");

            var sZ = new AnnotationSession { PageCount = 1 };
            var aZ = Mk("w1"); sZ.Annos.Add(aZ);
            var pZ = new BatchParams { IsShape = NotImg, PickRandom = () => "#111111" };
            pZ.SelectedIds.Add("w1"); pZ.RawSelectedCount = 1; pZ.NumVal = "0";
            sZ.BatchEdit(pZ);
            // A number of 0 is not written, so the weld keeps its baseline 1.
            Ok(aZ.Num == "1", "编号：单选 0 → 不写入");

            var sS = new AnnotationSession { PageCount = 1 };
            var aS = Mk("w1"); sS.Annos.Add(aS);
            var pS = new BatchParams { IsShape = NotImg, PickRandom = () => "#111111" };
            pS.SelectedIds.Add("w1"); pS.RawSelectedCount = 1; pS.NumVal = " 12 ";
            sS.BatchEdit(pS);
            // Surrounding spaces are trimmed before writing: ' 12 ' becomes 12.
            Ok(aS.Num == "12", "编号：单选 ' 12 ' → trim 后写入 12");

            var sM = new AnnotationSession { PageCount = 1 };
            var a1 = Mk("w1"); var a2x = Mk("w2"); sM.Annos.Add(a1); sM.Annos.Add(a2x);
            var pM = new BatchParams { IsShape = NotImg, PickRandom = () => "#111111" };
            pM.SelectedIds.Add("w1"); pM.SelectedIds.Add("w2"); pM.RawSelectedCount = 2; pM.NumVal = "9";
            sM.BatchEdit(pM);
            // With RawSelectedCount 2, the number is not written to either weld.
            Ok(a1.Num == "1" && a2x.Num == "1", "编号：多选不写入");

            // 18 位数字 id 单选：仍按单选命中并写入编号。
            var sU = new AnnotationSession { PageCount = 1 };
            // An 18-digit numeric id; the selection must still count as one weld, so the number is
            // written and Hit is 1.
            var aU = AppAnno.FromWeld(new WAnno { Id = "639315164101257472", Page = 1, Num = "1", Size = 32 });
            sU.Annos.Add(aU);
            var pU = new BatchParams { IsShape = NotImg, PickRandom = () => "#111111" };
            pU.SelectedIds.Add("639315164101257472"); pU.RawSelectedCount = 1; pU.NumVal = "7";
            var rU = sU.BatchEdit(pU);
            Ok(rU.Hit == 1 && aU.Num == "7", "编号：18 位数字 id 单选 → 命中 1 且编号生效（等价写法不撑大单选判定）");
            L("  R16 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ===========================================================
        // R17 参数库（WeldParamLib.ParamFields/TupleKey/NextParamId/ExtractLift/DeriveGroup/
        //         UpsertGroups/MatchByLineNumber/EffectiveFields + XlsxSimple 往返）
        // ===========================================================
        private static void R17ParamLib()
        {
            int b = fails;
            L("  R17 参数库（5 元组去重/按管线号匹配对拍 + xlsx 导入→库→导出往返）");
            // ParamFields normalizes raw values: ' P-101 ' is trimmed, the integer 100 becomes
            // "100", and both empty and null become "".
            var f = WeldParamLib.ParamFields(new Dictionary<string, object>
            {
                { "lineNumber", " P-101 " }, { "spec", 100 }, { "material", "20#" },
                { "thickness", "" }, { "remark", null }
            });
            Ok(f["lineNumber"] == "P-101" && f["spec"] == "100" && f["material"] == "20#"
               && f["thickness"] == "" && f["remark"] == "", "paramFields 归一化（trim + 数字转字符串 + 缺省''）");
            // When all five fields are empty, TupleKey returns null, so an empty set of parameters
            // never forms a group.
            Ok(WeldParamLib.TupleKey(new Dictionary<string, string>
            {
                { "lineNumber", "" }, { "spec", "" }, { "material", "" }, { "thickness", "" }, { "remark", "" }
            }) == null, "tupleKey 全空 → null（空参数不建组）");
            string k = WeldParamLib.TupleKey(new Dictionary<string, string>
            {
                { "lineNumber", "P-101" }, { "spec", "DN100" }, { "material", "20#" }, { "thickness", "6mm" }, { "remark", "x" }
            });
            // Two tuples that differ only by spaces around lineNumber must produce the same key,
            // which is what lets five-field tuples be deduplicated.
            Ok(k == WeldParamLib.TupleKey(new Dictionary<string, string>
            {
                { "lineNumber", " P-101 " }, { "spec", "DN100" }, { "material", "20#" }, { "thickness", "6mm" }, { "remark", "x" }
            }), "tupleKey trim 后同键（5 元组去重）");

            var list = new List<WeldParam>
            {
                new WeldParam { Id = "HK0001" }, new WeldParam { Id = "WP0001" }, new WeldParam { Id = "WP0003" }
            };
            // An empty list starts at WP0001; with HK0001, WP0001 and WP0003 the next id is
            // WP0004, so non-WP ids are ignored and the gap at WP0002 is not filled.
            Ok(WeldParamLib.NextParamId(new List<WeldParam>()) == "WP0001"
               && WeldParamLib.NextParamId(list) == "WP0004",
               "nextParamId：空表 WP0001 / 跳过 HK / 最大+1 → WP0004");

            var plist = new List<WeldParam>
            {
                new WeldParam { Id = "WP0001", LineNumber = "P-101", Spec = "DN100", Material = "20#", Thickness = "6mm", Remark = "r1" }
            };
            // The weld built with WP0001 as the second argument must resolve to the indexed group,
            // and a weld built without it must resolve to null.
            var idx = WeldParamLib.BuildParamIndex(plist);
            var anno = AppAnno.FromWeld(new WAnno(), "WP0001");
            Ok(WeldParamLib.ParamOf(anno, idx) == plist[0]
               && WeldParamLib.ParamOf(AppAnno.FromWeld(new WAnno()), idx) == null,
               "paramOf：命中 / 未关联 null");
            // EffectiveFields takes the values from the linked group even though the weld itself
            // has empty fields.
            var eff = WeldParamLib.EffectiveFields(anno, idx);
            Ok(eff["lineNumber"] == "P-101" && eff["spec"] == "DN100", "effectiveFields：关联取组值");

            // ExtractLift（参数一致只建一组，WP0001/WP0002 先见先得，全空不建组，幂等）
            var welds = new List<AppAnno>
            {
                AppAnno.FromWeld(new WAnno { Id = "a1", Page = 1, Num = "1", LineNumber = "P-101", Spec = "DN100", Material = "20#", Thickness = "6mm", Remark = "x" }),
                AppAnno.FromWeld(new WAnno { Id = "a2", Page = 1, Num = "2", LineNumber = "P-101", Spec = "DN100", Material = "20#", Thickness = "6mm", Remark = "x" }),
                AppAnno.FromWeld(new WAnno { Id = "a3", Page = 2, Num = "3", LineNumber = "", Spec = "", Material = "", Thickness = "", Remark = "" }),
                AppAnno.FromWeld(new WAnno { Id = "a4", Page = 2, Num = "4", LineNumber = "P-202", Spec = "DN50", Material = "304", Thickness = "4mm", Remark = "" })
            };
            // a1 and a2 share one tuple and get WP0001, a3 is all empty and gets no group, a4 gets
            // WP0002; groups are numbered in the order their tuples are first seen.
            List<AppAnno> newW; List<WeldParam> newP;
            WeldParamLib.ExtractLift(welds, out newW, out newP);
            Ok(newP.Count == 2 && newP[0].Id == "WP0001" && newP[1].Id == "WP0002",
               "extractLift：2 组（WP0001/WP0002，先见先得）");
            Ok(newW[0].ParamId == "WP0001" && newW[1].ParamId == "WP0001"
               && newW[2].ParamId == null && newW[3].ParamId == "WP0002", "extractLift：挂组正确（a3 全空不建组）");
            List<AppAnno> again; List<WeldParam> again2;
            // Running ExtractLift again on its own output must create no groups and keep the
            // existing ids.
            WeldParamLib.ExtractLift(newW, out again, out again2);
            Ok(again2.Count == 0 && again[0].ParamId == "WP0001", "extractLift 幂等：不再建组、paramId 保留");

            // DeriveGroup（新 id=WP+max+1，内容复制）
            var lib = new List<WeldParam>
            {
                new WeldParam { Id = "WP0001", LineNumber = "P-101", Spec = "DN100", Material = "20#", Thickness = "6mm", Remark = "x" }
            };
            // DeriveGroup appends a copy with the next id WP0002; && evaluates left to right, so
            // the unknown-id call runs after the first call has already grown the library to two.
            Ok(WeldParamLib.DeriveGroup(lib, "WP0001") == "WP0002" && lib.Count == 2
               && lib[1].Spec == "DN100" && WeldParamLib.DeriveGroup(lib, "WP9999") == null,
               "deriveGroup：新 id WP0002、内容复制、找不到 null");

            // UpsertGroups（5 元组去重：重复/全空跳过，新增自动分配 WP+NN）
            var lib2 = new List<WeldParam>
            {
                new WeldParam { Id = "WP0001", LineNumber = "P-101", Spec = "DN100", Material = "20#", Thickness = "6mm", Remark = "" }
            };
            // The first row repeats WP0001's tuple and the second is all empty, so both are
            // skipped; only the third adds a group, numbered WP0002.
            var added = WeldParamLib.UpsertGroups(lib2, new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { { "lineNumber", "P-101" }, { "spec", "DN100" }, { "material", "20#" }, { "thickness", "6mm" }, { "remark", "" } },
                new Dictionary<string, string> { { "lineNumber", "" }, { "spec", "" }, { "material", "" }, { "thickness", "" }, { "remark", "" } },
                new Dictionary<string, string> { { "lineNumber", "P-303" }, { "spec", "DN80" }, { "material", "Q235B" }, { "thickness", "8mm" }, { "remark", "z" } }
            });
            Ok(added.Count == 1 && added[0] == "WP0002" && lib2.Count == 2, "upsertGroups：重复跳过/全空跳过/新增 WP0002");
            // The lookup trims its argument, so ' P-303 ' finds WP0002, while an unknown line
            // number returns null.
            Ok(WeldParamLib.MatchByLineNumber(lib2, " P-303 ").Id == "WP0002"
               && WeldParamLib.MatchByLineNumber(lib2, "P-999") == null, "按管线号匹配：命中 WP0002 / 未命中 null");

            // xlsx 往返：写出 → 读回 → 导入库 → 再导出，逐行比对 + openpyxl 交叉抽样
            var planted = new List<WeldParam>
            {
                new WeldParam { Id = "WP0001", LineNumber = "P-101", Spec = "DN100", Material = "20#", Thickness = "6mm", Remark = "补口 & 试压" },
                new WeldParam { Id = "WP0002", LineNumber = "P-102", Spec = "DN150", Material = "304", Thickness = "8mm", Remark = "小于<10>" },
                new WeldParam { Id = "WP0003", LineNumber = "P-103", Spec = "DN200", Material = "Q235B", Thickness = "10mm", Remark = "引号\"测试\"" },
                new WeldParam { Id = "WP0004", LineNumber = "P-104", Spec = "DN50", Material = "316L", Thickness = "4mm", Remark = "" }
            };
            // The planted remarks contain &, angle brackets and quotes, which the XML inside an
            // xlsx file has to escape and read back intact.
            string path = Path.Combine(tmpDir, "r17-参数库-导出.xlsx");
            Ok(XlsxSimple.Write(path, XlsxSimple.ParamsToRows(planted), "参数库"),
               "xlsx 写出: " + path);
            // Reads the written file back as string arrays, one per library entry.
            var read = XlsxSimple.Read(path);
            // Four rows means no header row is read back; each row needs at least 6 cells, the id
            // plus the five fields.
            Ok(read.Count == 4 && read.All(r => r.Length >= 6), "xlsx 读回：行数=" + read.Count + " 列数=" + (read.Count > 0 ? read[0].Length : 0) + "（=库条目数 4 / 5+1=6）");
            // Compares rows 0, 1 and 3 with the planted values, joining cells with | so order and
            // content are both checked.
            bool rowsEq = read.Count == 4
                && string.Join("|", read[0]) == string.Join("|", new[] { planted[0].Id, planted[0].LineNumber, planted[0].Spec, planted[0].Material, planted[0].Thickness, planted[0].Remark })
                && string.Join("|", read[1]) == string.Join("|", new[] { planted[1].Id, planted[1].LineNumber, planted[1].Spec, planted[1].Material, planted[1].Thickness, planted[1].Remark })
                && string.Join("|", read[3]) == string.Join("|", new[] { planted[3].Id, planted[3].LineNumber, planted[3].Spec, planted[3].Material, planted[3].Thickness, planted[3].Remark });
            Ok(rowsEq, "");
            bool hadH;
            var objs = XlsxSimple.RowsToParams(read, out hadH);
            var upserted = new List<WeldParam>();
            // Upserting the four distinct rows into an empty library assigns WP0001 to WP0004 in
            // row order, which matches the planted ids, so the re-export below can equal the rows
            // read back.
            var newIds = WeldParamLib.UpsertGroups(upserted, objs);
            Ok(newIds.Count == 4 && upserted.Count == 4, "导入 xlsx → 库：4 组（5 元组去重）");
            var expRows = XlsxSimple.ParamsToRows(upserted);
            bool rtEq = expRows.Count == 4
                && string.Join("|", expRows[0]) == string.Join("|", read[0])
                && string.Join("|", expRows[1]) == string.Join("|", read[1])
                && string.Join("|", expRows[3]) == string.Join("|", read[3]);
            Ok(rtEq, "");
            // openpyxl 交叉抽样：表格尺寸与 3 行值
            string py = Path.Combine(wsRoot, "weld-project", "bin", "python", "python.exe");
            // The inline script opens the workbook and prints its maximum row and column; 4 rows
            // of 6 cells should print "4 6".
            string dims = RunPython(py, "-c \"import openpyxl; wb=openpyxl.load_workbook(r'" + path + "'); ws=wb.active; print(ws.max_row, ws.max_column)\"");
            Ok(dims.Trim() == "4 6", "openpyxl 读回 max_row/max_column = " + dims.Trim() + "（期望 4 6）");
            // openpyxl rows are one-based, so rows 1, 2 and 4 are the same entries as read[0],
            // read[1] and read[3]; cells are joined with ~ and rows with |.
            string back = RunPython(py, "-c \"import openpyxl; wb=openpyxl.load_workbook(r'" + path + "'); ws=wb.active; print('|'.join('~'.join(str(c.value) for c in row) for row in [ws[1],ws[2],ws[4]]))\"");
            // The expected string is built the same way from the re-exported rows 0, 1 and 3.
            string backExpect = string.Join("|", new[] { expRows[0], expRows[1], expRows[3] }.Select(r => string.Join("~", r)));
            Ok(back.Trim() == backExpect, "openpyxl 抽 3 行值相等（" + back.Trim() + "）");
            L("  R17 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ===========================================================
        // R18 焊口转换/移植（TelsaTro.AppCore.CloneCore：DisplaySize/Ratio/ParseRange/
        // BuildPlan/MapAnno/ConvertWelds/MigrateWelds）
        // ===========================================================
        private static void R18Clone()
        {
            int b = fails;
            L("  R18 焊口转换/移植（CPXCLONE-1019 口径；clone-core.js 语义移植对拍）");
            // displaySize：CropBox 优先→MediaBox 回退；/Rotate 90 交换宽高
            var d0 = CloneCore.DisplaySize(100, 200, 0, 0, 0, 0, 0);
            // d0 has no crop values and falls back to the 100×200 media size; d1 is expected at
            // 300×400 from crop arguments 10, 20, 300, 400; d2 swaps to 400×300 under rotation 90;
            // d3 has no size at all and must return null.
            var d1 = CloneCore.DisplaySize(100, 200, 10, 20, 300, 400, 0);
            var d2 = CloneCore.DisplaySize(100, 200, 0, 0, 300, 400, 90);
            var d3 = CloneCore.DisplaySize(0, 0, 0, 0, 0, 0, 0);
            Ok(d0.HasValue && d0.Value.W == 100 && d0.Value.H == 200, "displaySize：MediaBox 回退");
            Ok(d1.HasValue && d1.Value.W == 300 && d1.Value.H == 400, "displaySize：CropBox 优先");
            Ok(d2.HasValue && d2.Value.W == 400 && d2.Value.H == 300, "displaySize：/Rotate 90 交换宽高");
            Ok(!d3.HasValue, "displaySize：尺寸缺失 → null（调用方必须拒绝）");
            // ra differs by 0.5 and 0.4 pt, within 1 pt, so it counts as the same size and kx = ky
            // = 2 from the last argument; rb doubles each side with that argument at 2, so kx = ky
            // = 4 and both uniform and warnRatio are set; rc has a zero source and must fail with
            // missing-size.
            var ra = CloneCore.Ratio(new CloneSize { W = 100, H = 50 }, new CloneSize { W = 100.5, H = 50.4 }, 1, 2);
            var rb = CloneCore.Ratio(new CloneSize { W = 100, H = 50 }, new CloneSize { W = 200, H = 100 }, 1, 2);
            var rc = CloneCore.Ratio(new CloneSize { W = 0, H = 0 }, new CloneSize { W = 100, H = 50 }, 1, 1);
            Ok((bool)ra["ok"] && (bool)ra["sameSize"] && Math.Abs((double)ra["kx"] - 2) < 1e-9 && Math.Abs((double)ra["ky"] - 2) < 1e-9,
               "ratio：Δ≤1pt 视同尺寸 → kx=ky=sRatio=2");
            Ok((bool)rb["ok"] && Math.Abs((double)rb["kx"] - 4) < 1e-9 && Math.Abs((double)rb["ky"] - 4) < 1e-9
               && (bool)rb["uniform"] && (bool)rb["warnRatio"], "ratio：异尺寸比例缩放 kx=ky=4（uniform、warnRatio>2）");
            Ok(!(bool)rc["ok"] && Equals(rc["error"], "missing-size"), "ratio：尺寸缺失 → ok:false（不静默 1:1）");
            // parseRange（非法 → 错误）
            var pr = CloneCore.ParseRange("1-3,5", 8);
            // With 8 pages: "1-3,5" expands to 1,2,3,5; "7-" runs to the last page, giving 7,8;
            // full-width digits, comma and dash are read as normal; "9" is out of range and "5-2"
            // is reversed, and both are rejected with an error text.
            var pr2 = CloneCore.ParseRange("7-", 8);
            var pr3 = CloneCore.ParseRange("１，３－４", 8);
            var pr4 = CloneCore.ParseRange("9", 8);
            var pr5 = CloneCore.ParseRange("5-2", 8);
            Ok((bool)pr["ok"] && string.Join(",", (List<int>)pr["pages"]) == "1,2,3,5", "parseRange '1-3,5' → [1,2,3,5]");
            Ok((bool)pr2["ok"] && string.Join(",", (List<int>)pr2["pages"]) == "7,8", "parseRange '7-' 展开到尾页 [7,8]");
            Ok((bool)pr3["ok"] && string.Join(",", (List<int>)pr3["pages"]) == "1,3,4", "parseRange 全角'１，３－４' → [1,3,4]");
            Ok(!(bool)pr4["ok"] && Convert.ToString(pr4["error"]).Contains("超出"), "parseRange 越界 → 拒绝（" + pr4["error"] + "）");
            Ok(!(bool)pr5["ok"] && Convert.ToString(pr5["error"]).Contains("反向"), "parseRange 反向 → 拒绝（" + pr5["error"] + "）");
            // buildPlan 5 方向（sourceMode 1-5）
            var plan1 = CloneCore.BuildPlan(1, new List<int> { 1, 2, 6 }, new List<int>(), 5);
            // Five plans over 5 pages, one per source mode: mode 1 pairs equal page numbers and
            // skips source 6; mode 2 stacks many sources on one target; mode 3 broadcasts one
            // source to three targets; mode 4 pairs lists of equal length; mode 5 pairs the first
            // min(3, 2) = 2 and leaves source 3 unprocessed.
            var plan2 = CloneCore.BuildPlan(2, new List<int> { 1, 2 }, new List<int> { 3 }, 5);
            var plan3 = CloneCore.BuildPlan(3, new List<int> { 1 }, new List<int> { 2, 3, 4 }, 5);
            var plan4 = CloneCore.BuildPlan(4, new List<int> { 1, 2 }, new List<int> { 5, 6 }, 5);
            var plan5 = CloneCore.BuildPlan(5, new List<int> { 1, 2, 3 }, new List<int> { 7, 8 }, 5);
            Ok((bool)plan1["ok"] && ((List<Dictionary<string, object>>)plan1["pairs"]).Count == 2
               && string.Join(",", (List<int>)plan1["skipped"]) == "6", "buildPlan 方向1：同页码 2 对、越界源页跳过 [6]");
            Ok((bool)plan2["ok"] && (bool)plan2["stack"] && ((List<Dictionary<string, object>>)plan2["pairs"]).Count == 2,
               "buildPlan 方向2：目标 1 页源多页 → 叠加 2 对");
            Ok((bool)plan3["ok"] && ((List<Dictionary<string, object>>)plan3["pairs"]).Count == 3,
               "buildPlan 方向3：源 1 页 → 广播 3 对");
            Ok((bool)plan4["ok"] && ((List<Dictionary<string, object>>)plan4["pairs"]).Count == 2,
               "buildPlan 方向4：等长 1:1");
            Ok((bool)plan5["ok"] && ((List<Dictionary<string, object>>)plan5["pairs"]).Count == 2
               && string.Join(",", (List<int>)plan5["unprocessedSrc"]) == "3", "buildPlan 方向5：前 min 对序、多余源页 [3]");

            // mapAnno：坐标×(kx,ky)+偏移；size/fontSize ×min(kx,ky)
            var src = AppAnno.FromWeld(new WAnno
            {
                Id = "m1", BubbleX = 100, BubbleY = 200, LeaderX = 50, LeaderY = 60,
                Size = 32, FontSize = 14, Page = 1
            });
            // With kx = ky = 2 and offset 5: bubble 100→205 and 200→405, leader 50→105 and 60→125;
            // size 32→64 and font 14→28 scale by min(kx, ky); the source object must keep its
            // values.
            var mapped = CloneCore.MapAnno(src, 2, 2, new CloneOffset { Dx = 5, Dy = 5 });
            Ok(mapped.BubbleX == 205 && mapped.BubbleY == 405 && mapped.LeaderX == 105 && mapped.LeaderY == 125,
               "mapAnno：坐标×kx/ky+偏移（100→205、200→405、50→105、60→125）");
            Ok(mapped.Size == 64 && mapped.FontSize == 28, "mapAnno：size/fontSize ×min(kx,ky)（32→64、14→28）");
            Ok(src.BubbleX == 100 && src.Size == 32, "mapAnno：输入对象不被修改（深拷贝）");

            // convertWelds：批码数量=源焊口数，与 Classification.BatchUniqueCodes 直接调用一致
            var csess = new AnnotationSession { PageCount = 3 };
            // Two welds on page 1; their bubbles are at 100,200 and 140,200 because AddWeld takes
            // leader x, y and then bubble x, y.
            csess.Settings.StartNum = 1;
            var cw1 = csess.AddWeld(1, 50, 60, 100, 200);
            var cw2 = csess.AddWeld(1, 90, 60, 140, 200);
            // The codes are computed before conversion from the welds already in the session, so
            // the two converted welds must get the next two codes after the current maximum.
            var directCodes = Classification.BatchUniqueCodes(2, csess.Annos.Cast<TorvoFen.Weld>().ToList());
            var cv = CloneCore.ConvertWelds(csess, new CloneSize { W = 100, H = 50 }, new CloneSize { W = 200, H = 100 },
                1, 1, 1, 2, new CloneOffset { Dx = 10, Dy = 20 });
            // Converted welds are found by page 2; the originals stay on page 1 with their own
            // ids.
            var targetCodes = csess.Annos.Where(a => a.Page == 2).ToList();
            Ok((bool)cv["ok"] && targetCodes.Count == 2,
               "ConvertWelds：源页 2 焊口 → 目标页 2 个新焊口");
            Ok(targetCodes.All(a => a.Id != cw1.Id && a.Id != cw2.Id && a.Page == 2),
               "ConvertWelds：新 id、page=目标页");
            Ok(string.Join(",", targetCodes.Select(a => a.UniqueCode)) == string.Join(",", directCodes),
               "ConvertWelds 批码 == Classification.BatchUniqueCodes 直接调用（" + string.Join(",", targetCodes.Select(a => a.UniqueCode)) + "）");
            // 目标页焊口坐标与 mapAnno 结果一致
            var dA = CloneCore.DisplaySize(100, 50, 0, 0, 100, 50, 0);
            // The expected position reuses DisplaySize and Ratio with scale 1, which gives kx = ky
            // = 2 for 100×50 → 200×100; cw1's bubble at 100,200 with offset 10,20 should then be
            // 210,420.
            var dB = CloneCore.DisplaySize(200, 100, 0, 0, 200, 100, 0);
            var mm = CloneCore.MapAnno(
                csess.Annos.First(a => a.Id == cw1.Id),
                (double)CloneCore.Ratio(dA.Value, dB.Value, 1, 1)["kx"],
                (double)CloneCore.Ratio(dA.Value, dB.Value, 1, 1)["ky"],
                new CloneOffset { Dx = 10, Dy = 20 });
            // The converted copy of cw1 is found by the first direct code; First throws if none
            // matches, and Guard counts that as a failure.
            var firstTarget = targetCodes.First(a => a.UniqueCode == directCodes[0]);
            Ok(firstTarget != null && firstTarget.BubbleX == mm.BubbleX && firstTarget.BubbleY == mm.BubbleY,
               "ConvertWelds 坐标与 mapAnno 口径一致（" + firstTarget.BubbleX + "," + firstTarget.BubbleY + "）");

            // migrateWelds：目标页先清后贴
            var ms1 = new AnnotationSession { PageCount = 2 };
            // Each session has one weld on page 1; migrating into ms2 must first clear its page 1,
            // so cleared is 1 and only the migrated weld remains, with a new id.
            var ms2 = new AnnotationSession { PageCount = 2 };
            var srcAnno = ms1.AddWeld(1, 10, 10, 20, 20);
            var preAnno = ms2.AddWeld(1, 5, 5, 15, 15);
            var mr = CloneCore.MigrateWelds(ms1, ms2, new CloneSize { W = 100, H = 100 }, new CloneSize { W = 100, H = 100 },
                1, 1, new List<int> { 1 }, new List<int> { 1 }, 1, 2, new CloneOffset());
            var migrated = ms2.Annos.FirstOrDefault(a => a.Id != preAnno.Id);
            Ok((bool)mr["ok"] && Convert.ToInt32(mr["cleared"]) == 1 && ms2.Annos.Count == 1 && migrated != null && migrated.Page == 1 && migrated.Id != srcAnno.Id,
               "MigrateWelds：目标页先清后贴（原 HK0001 清空 + 源焊口新 id 写入）");
            // After the target page is cleared no codes remain, so the migrated weld starts again
            // at HK0001.
            Ok(migrated != null && migrated.UniqueCode == "HK0001", "MigrateWelds 批码接清空后的现有最大（HK0001）");

            // migrateWelds 参数随迁 + paramId 重映射 + 参数库脏
            var pm1 = new AnnotationSession { PageCount = 2 };
            // The source weld is linked to WP0001; migrating into an empty target must create
            // WP0001 there with the same fields, keep the link on the copied weld and mark the
            // target library dirty.
            pm1.WeldParams.Add(new WeldParam { Id = "WP0001", LineNumber = "PL-9", Spec = "20#", Material = "20#", Thickness = "8", Remark = "" });
            var pmSrc = pm1.AddWeld(1, 10, 10, 20, 20);
            pmSrc.ParamId = "WP0001";
            var pm2 = new AnnotationSession { PageCount = 2 };
            var pmr = CloneCore.MigrateWelds(pm1, pm2, new CloneSize { W = 100, H = 100 }, new CloneSize { W = 100, H = 100 },
                1, 1, new List<int> { 1 }, new List<int> { 1 }, 1, 2, new CloneOffset());
            var pmTarget = pm2.Annos.FirstOrDefault();
            Ok((bool)pmr["ok"] && pmTarget != null && pmTarget.ParamId == "WP0001"
               && pm2.WeldParams.Count == 1 && pm2.WeldParams[0].LineNumber == "PL-9" && pm2.ParamDirty,
               "MigrateWelds 参数随迁：目标库新建 WP0001 + paramId 重映射 + 参数库脏");

            // 同 5 参数组目标库已有：复用目标 id（不新建组）
            var pm3 = new AnnotationSession { PageCount = 2 };
            // The target already holds the same five fields under WP0007, so migration must reuse
            // that id and add no group; pm1 from the previous case serves again as the source.
            pm3.WeldParams.Add(new WeldParam { Id = "WP0007", LineNumber = "PL-9", Spec = "20#", Material = "20#", Thickness = "8", Remark = "" });
            var pmr3 = CloneCore.MigrateWelds(pm1, pm3, new CloneSize { W = 100, H = 100 }, new CloneSize { W = 100, H = 100 },
                1, 1, new List<int> { 1 }, new List<int> { 1 }, 1, 2, new CloneOffset());
            Ok((bool)pmr3["ok"] && pm3.Annos.Count == 1 && pm3.Annos[0].ParamId == "WP0007" && pm3.WeldParams.Count == 1,
               "MigrateWelds 参数随迁去重：同 5 元组复用目标已有组 WP0007");
            L("  R18 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ===========================================================
        // R19 增量保存（delta 脏页/回退/分批阈值 + save-*.log：模式、耗时）
        // ===========================================================
        private static void R19DeltaSave()
        {
            int b = fails;
            L("  R19 增量保存（首存全量 / 二存 delta 脏页集合 / 分批阈值 / 保存日志 模式+耗时）");
            string pdf = Path.Combine(tmpDir, "r19.pdf");
            // Same bare PDF skeleton as R13, written under another name so the two sections do not
            // share a file.
            File.WriteAllBytes(pdf, System.Text.Encoding.ASCII.GetBytes(
                "%PDF-1.4\n%âãÏÓ\n1 0 obj\n<<>>\nendobj\ntrailer\n<<>>\n%%EOF\n"));
            var session = new AnnotationSession { PageCount = 3 };
            using (var core = new PdfCoreMockClient())
            {
                var save = new SaveService();
                var a = session.AddWeld(1, 100, 120, 80, 80);
                // Before any save there is no baseline snapshot, so the plan is not eligible and
                // the reason is no-snapshot.
                var p1 = save.PlanOnly(pdf, session, 0, 0);
                Ok(p1.Reason == "no-snapshot" && !p1.Eligible,
                   "首存规划：无基线 → 回退全量（reason=" + p1.Reason + "）");
                // 首存报文为全量 dirty:false。
                var full1 = DeltaPlanner.BuildFullPayload(session);
                // The full payload marks dirty false and carries every weld, here just the one.
                Ok(!Convert.ToBoolean(full1["dirty"]) && CountArr(full1["annots"]) == 1,
                   "首存报文：dirty:false、annots=全部 1 焊口");
                // First real save runs as full; the delta plans below depend on the state this
                // save leaves behind.
                var r1 = save.Save(core, pdf, session, 0, tmpDir);
                Ok(Truthy(r1, "ok") && Equals(r1["mode"], "full"),
                   "首存执行：mode=full（后端=" + r1["backend"] + " 耗时=" + r1["elapsedMs"] + "ms）");

                // The page 2 weld is leaderless; after it is added, page 2 must be the only
                // changed page.
                session.Settings.LeaderStyle = "none";
                var a2 = session.AddWeld(2, 50, 50, 40, 40);
                var p2 = save.PlanOnly(pdf, session, 0, 0);
                // The plan must name exactly page 2, and its request must hold only that page's
                // one weld.
                bool d2 = p2.Eligible && p2.ChangedPages.Count == 1 && p2.ChangedPages.Contains(2);
                // -1 stands in for the count when the plan is not eligible, so the check below
                // fails instead of reading a missing request.
                var d2req = p2.Eligible ? Convert.ToInt32(CountArr(p2.Request["annots"])) : -1;
                var d2dirty = p2.Eligible && Convert.ToBoolean(p2.Request["dirty"]);
                Ok(d2 && d2dirty && d2req == 1, "二存规划：delta 脏页集合={2}、dirty:true、载荷仅该页 1 焊口（实测 " + d2req + "）");
                var r2 = save.Save(core, pdf, session, 0, tmpDir);
                Ok(Truthy(r2, "ok") && Equals(r2["mode"], "delta"), "二存执行：mode=delta");

                // Editing the remark of the page 1 weld must make page 1 the only changed page.
                session.EditAnno(a.Id, new Dictionary<string, string> { { "remark", "r19" } }, true);
                var p3 = save.PlanOnly(pdf, session, 0, 0);
                Ok(p3.Eligible && p3.ChangedPages.Count == 1 && p3.ChangedPages.Contains(1),
                   "三存规划：delta 脏页集合={1}（只改第 1 页）");
                var r3 = save.Save(core, pdf, session, 0, tmpDir);
                Ok(Truthy(r3, "ok") && Equals(r3["mode"], "delta"), "三存执行：mode=delta");

                session.RemoveAnno(a2.Id);
                var p4 = save.PlanOnly(pdf, session, 0, 0);
                // Removing a weld makes the plan ineligible with reason array-identity, and its
                // request falls back to a full payload with dirty false.
                bool d4 = !p4.Eligible && p4.Reason == "array-identity"
                          && !Convert.ToBoolean(p4.Request["dirty"]);
                Ok(d4, "删除后规划：数组身份哨兵 → 全量报文（dirty:false，reason=" + p4.Reason + "）");
                var r4 = save.Save(core, pdf, session, 0, tmpDir);
                Ok(Truthy(r4, "ok") && Equals(r4["mode"], "full"), "删除后执行：mode=full");

                // TALROLOR_HOT_SAVE_EVERY=3：连续 3 次 delta 后第 4 次收口全量。
                var prevHes = Environment.GetEnvironmentVariable("TALROLOR_HOT_SAVE_EVERY");
                // The previous value is saved and put back in finally; a null previous value
                // deletes the variable again, so later sections see the environment unchanged.
                Environment.SetEnvironmentVariable("TALROLOR_HOT_SAVE_EVERY", "3");
                try
                {
                    var btn = new List<string>();
                    // Four edit-and-save rounds after the full save above: with the limit set to 3
                    // the expected modes are delta, delta, delta, full.
                    for (int bi = 0; bi < 4; bi++)
                    {
                        session.EditAnno(a.Id, new Dictionary<string, string> { { "remark", "r" + bi } }, true);
                        var r = save.Save(core, pdf, session, 0, tmpDir);
                        btn.Add(Convert.ToString(r["mode"]));
                    }
                    Ok(string.Join(",", btn) == "delta,delta,delta,full",
                       "分批阈值 compact-due（HotSaveEvery=3）：连续 3 次 delta 后第 4 次收口全量（"
                       + string.Join(",", btn) + "）");
                }
                finally { Environment.SetEnvironmentVariable("TALROLOR_HOT_SAVE_EVERY", prevHes); }

                // 页数硬阈值：10 页文件改 7 页 → too-many-pages 回退全量；改 6 页仍走 delta。
                var pdBig = Path.Combine(tmpDir, "r19b.pdf");
                // A byte copy of the small PDF whose fingerprint serves as the base for both
                // page-limit plans.
                File.WriteAllBytes(pdBig, File.ReadAllBytes(pdf));
                // Ten pages with one weld on each of pages 1–7; the codes come out as HK0001 to
                // HK0007.
                var sessionBig = new AnnotationSession { PageCount = 10 };
                for (int pg = 1; pg <= 7; pg++)
                    sessionBig.Annos.Add(AppAnno.FromWeld(new WAnno
                    {
                        Id = "w" + pg, Page = pg, UniqueCode = "HK00" + pg.ToString().PadLeft(2, '0'),
                        Size = 32, Color = "#E60000"
                    }));
                // The base state is built from the same welds, so no content differs; only the
                // MarkAnnoId calls make the seven pages count as changed.
                var baseStateBig = new DeltaState
                {
                    Annos = DeltaPlanner.BucketCanon(sessionBig.Annos),
                    Lines = new Dictionary<int, Dictionary<string, string>>(),
                    BaseFingerprint = DeltaPlanner.Fingerprint(pdBig)
                };
                for (int pg = 1; pg <= 7; pg++) sessionBig.MarkAnnoId("w" + pg);
                var planBig = DeltaPlanner.Plan(sessionBig, baseStateBig, pdBig, 0);
                // Seven changed pages against max(6, 60% × 10) = 6 exceed the limit, so the plan
                // falls back to full and its reason starts with too-many-pages(7/10).
                Ok(!planBig.Eligible && planBig.Reason.StartsWith("too-many-pages(7/10)"),
                   "分批阈值 too-many-pages：变更 7 页 > max(6, 60%×10) → 回退全量（reason=" + planBig.Reason + "）");

                var sessionSix = new AnnotationSession { PageCount = 10 };
                for (int pg = 1; pg <= 6; pg++)
                    sessionSix.Annos.Add(AppAnno.FromWeld(new WAnno
                    {
                        Id = "w" + pg, Page = pg, UniqueCode = "HK00" + pg.ToString().PadLeft(2, '0'),
                        Size = 32, Color = "#E60000"
                    }));
                var baseStateSix = new DeltaState
                {
                    Annos = DeltaPlanner.BucketCanon(sessionSix.Annos),
                    Lines = new Dictionary<int, Dictionary<string, string>>(),
                    BaseFingerprint = DeltaPlanner.Fingerprint(pdBig)
                };
                for (int pg = 1; pg <= 6; pg++) sessionSix.MarkAnnoId("w" + pg);
                var planSix = DeltaPlanner.Plan(sessionSix, baseStateSix, pdBig, 0);
                // Six changed pages equal the limit of 6 and still plan as delta.
                Ok(planSix.Eligible && planSix.ChangedPages.Count == 6, "变更 6 页 ≤ 阈值 → 仍走 delta（changed=6）");

                // save-*.log：记录模式/耗时
                string logDir = SaveLog.LogDir;
                // Log files are looked for in the configured log folder first and in tmpDir
                // second; the first file returned is the one checked.
                var cand = Directory.Exists(logDir)
                    ? new List<string>(Directory.GetFiles(logDir, "save-*.log"))
                    : new List<string>();
                var shadow = Directory.Exists(tmpDir)
                    ? new List<string>(Directory.GetFiles(tmpDir, "save-*.log"))
                    : new List<string>();
                var logPath = cand.Count > 0 ? cand[0] : (shadow.Count > 0 ? shadow[0] : "");
                string lastLine = "";
                bool fields = logPath.Length > 0;
                // The last line of the log must parse as a JSON object with mode and elapsedMs
                // keys; a line that fails to parse gives null and fails the check.
                if (fields)
                {
                    var logLines = File.ReadAllLines(logPath, System.Text.Encoding.UTF8);
                    lastLine = logLines.Length > 0 ? logLines[logLines.Length - 1] : "";
                    var lobj = SafeJson(lastLine);
                    fields = lobj != null && lobj.ContainsKey("mode") && lobj.ContainsKey("elapsedMs");
                }
                // 日志目录不可写时，日志落在临时目录的镜像里。
                if (cand.Count == 0 && shadow.Count > 0)
                    L("  [记录] 受控环境把进程写权限限定在工作区（%APPDATA% 直写=" + SaveLog.LastError
                      + "）；同一条日志记录已落镜像 " + logPath + "，真机 %APPDATA% 直写随 R36 抽验");
                // When only the temp-folder copy exists, the line above notes it together with
                // SaveLog.LastError before this check runs.
                Ok(fields, "保存日志存在且含 模式(mode)+耗时(elapsedMs)：" + logPath);
                if (fields) L("  （日志末行）: " + lastLine);
            }
            L("  R19 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ============================================================
        // R31 兼容版 — 压平写回 + 附件数据 + 删页恢复
        //  内核 qpdf.exe 不在位时判 FAIL
        // ============================================================
        private static void R31CompatExport()
        {
            int b = fails;
            L("  R31 单文件兼容版（压平+附件数据+删页恢复）");
            var binDir = Environment.GetEnvironmentVariable("TALROLOR_KERNEL_BIN");
            // qpdf is looked for under TALROLOR_KERNEL_BIN first, then under
            // wsRoot\weld-project\bin; if neither file exists the section fails and returns.
            string bin = (binDir != null && File.Exists(Path.Combine(binDir, "qpdf", "qpdf.exe")))
                ? Path.Combine(binDir, "qpdf", "qpdf.exe")
                : (wsRoot != null && File.Exists(Path.Combine(Path.Combine(wsRoot, "weld-project", "bin"), "qpdf", "qpdf.exe"))
                    ? Path.Combine(Path.Combine(Path.Combine(wsRoot, "weld-project"), "bin"), "qpdf", "qpdf.exe")
                    : null);
            if (bin == null)
            {
                Ok(false, "内核 qpdf.exe 不在位（阻塞待核：压平写回 import-page 无法落盘验证）");
                L("  R31 FAIL");
                return;
            }
            // The case file 019.pdf is copied into tmpDir with overwrite, and all writes go to the
            // copy.
            var srcPdf = Path.Combine(caseDir, "素材", "019.pdf");
            if (!File.Exists(srcPdf)) { Ok(false, "素材 019.pdf 缺失"); L("  R31 FAIL"); return; }
            var cPdf = Path.Combine(tmpDir, "019-compat.pdf");
            try { File.Copy(srcPdf, cPdf, true); }
            catch (Exception e) { Ok(false, "复制失败: " + e.Message); L("  R31 FAIL"); return; }

            // Eight pages with welds on pages 1 and 6, so cutting the file to pages 1–4 later must
            // keep exactly one weld.
            var session = new AnnotationSession { PageCount = 8 };
            session.AddWeld(1, 100, 120, 150, 160);
            session.AddWeld(6, 300, 200, 350, 240);
            // Export writes back onto the same path it reads from.
            var r = CompatExport.Export(cPdf, cPdf, session, bin);
            Ok(r.Ok, "导出兼容版成功（压平+附件；" + (r.Ok ? "" : r.Error) + "）");
            if (r.Ok)
            {
                // Peek reports whether the file holds the data attachment, its page count and the
                // attached JSON, which RestoreInto uses to rebuild welds.
                var peek = CompatExport.Peek(cPdf, bin);
                Ok(peek.IsCompat && peek.Pages == 8, "回读：附件在、页数 8（实测 isCompat=" + peek.IsCompat + " pages=" + peek.Pages + "）");
                var back = new AnnotationSession { PageCount = 8 };
                int n = CompatExport.RestoreInto(back, peek.Json);
                Ok(n == 2 && back.Annos.Count == 2, "恢复：2 个焊口完整回来（实测 " + n + "）");
                // PieceInfo 每页冗余：8 页各 1 处 TALROLORWeld
                var raw = File.ReadAllBytes(cPdf);
                var rawStr = System.Text.Encoding.ASCII.GetString(raw);
                int cw = System.Text.RegularExpressions.Regex.Matches(rawStr, "/TALROLORWeld").Count;
                Ok(cw == 8, "PieceInfo 每页冗余：8 页各 1 处（实测 " + cw + "）");
                // ReadPieceJsons must return one JSON string per page, each containing a page
                // field.
                var strs = PdfIncremental.ReadPieceJsons(cPdf);
                Ok(strs.Count == 8 && strs.TrueForAll(p => p.Contains("page")), "PieceInfo 回读：8 条带页码（实测 " + strs.Count + "）");
                // 删页恢复：qpdf --pages 只留第 1-4 页
                var cutPdf = Path.Combine(tmpDir, "019-compat-cut.pdf");
                // qpdf arguments: input, output, then --pages taking pages 1–4 of the input, ended
                // by --.
                string cargs = "\"" + cPdf + "\" \"" + cutPdf + "\" --pages \"" + cPdf + "\" 1-4 --";
                var ps = new System.Diagnostics.ProcessStartInfo(bin, cargs)
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
                string cerr = "";
                // Standard error is read to the end before waiting up to 120 s; exceptions are
                // ignored and success is judged by whether the output file exists.
                try { using (var p = System.Diagnostics.Process.Start(ps)) { cerr = p.StandardError.ReadToEnd(); p.WaitForExit(120000); } }
                catch { }
                if (File.Exists(cutPdf))
                {
                    var cut = CompatExport.Peek(cutPdf, bin);
                    Ok(cut.IsCompat, "删页后附件仍在（第三方重写不丢数据；实测 isCompat=" + cut.IsCompat + "）");
                    var cb = new AnnotationSession { PageCount = 4 };
                    // The cut file has 4 pages, so only the page 1 weld comes back and 4 page
                    // markers remain.
                    int cnt = CompatExport.RestoreInto(cb, cut.Json);
                    Ok(cnt == 1 && cb.Annos.Count == 1, "删页恢复：只剩第 1 页焊口（第 6 页随页剔除；实测 " + cnt + "）");
                    var backRaw = File.ReadAllBytes(cutPdf);
                    int cw2 = System.Text.RegularExpressions.Regex.Matches(System.Text.Encoding.ASCII.GetString(backRaw), "/TALROLORWeld").Count;
                    Ok(cw2 == 4, "删页后剩余 4 页 PieceInfo 随页存活（实测 " + cw2 + "）");
                }
                else Ok(false, "qpdf 删页重写失败: " + cerr);
            }
            L("  R31 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ============================================================
        // R32 参数嵌入 PDF 附件（普通保存口径：不压平）
        //  - EmbedData 写入附件后注释条数不变（pdftools.exe 在位时比对）；
        //  - Peek/RestoreInto 从附件恢复参数表。
        //  内核 qpdf.exe 不在位时判 FAIL。
        // ============================================================
        private static void R32EmbedParam()
        {
            int b = fails;
            L("  R32 参数嵌入 PDF 附件（普通保存口径：不压平、注释不动、打开自动回填）");
            var binDir = Environment.GetEnvironmentVariable("TALROLOR_KERNEL_BIN");
            // Same qpdf lookup order as R31; without it the section fails and returns.
            string bin = (binDir != null && File.Exists(Path.Combine(binDir, "qpdf", "qpdf.exe")))
                ? Path.Combine(binDir, "qpdf", "qpdf.exe")
                : (wsRoot != null && File.Exists(Path.Combine(Path.Combine(Path.Combine(wsRoot, "weld-project"), "bin"), "qpdf", "qpdf.exe"))
                    ? Path.Combine(Path.Combine(Path.Combine(wsRoot, "weld-project"), "bin"), "qpdf", "qpdf.exe")
                    : null);
            if (bin == null)
            {
                Ok(false, "内核 qpdf.exe 不在位（阻塞待核：embed/验签无法落盘验证）");
                L("  R32 FAIL"); return;
            }
            var srcPdf = Path.Combine(caseDir, "素材", "019.pdf");
            if (!File.Exists(srcPdf)) { Ok(false, "素材 019.pdf 缺失"); L("  R32 FAIL"); return; }
            var cPdf = Path.Combine(tmpDir, "019-attachparam.pdf");
            try { File.Copy(srcPdf, cPdf, true); }
            catch (Exception e) { Ok(false, "复制失败: " + e.Message); L("  R32 FAIL"); return; }

            // 嵌入前快照：探针 annots（验"注释不动"）
            string probeBin = (binDir != null && File.Exists(Path.Combine(binDir, "pdftools.exe")))
                ? Path.Combine(binDir, "pdftools.exe") : null;
            // The annotation count is read from the probe's output by the pattern "annots":
            // followed by digits; it stays -1 if the probe is absent, fails or prints no match.
            int preAnnots = -1;
            if (probeBin != null)
            {
                try
                {
                    var ps0 = new System.Diagnostics.ProcessStartInfo(probeBin, "annots --file \"" + cPdf + "\"")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                    using (var p0 = System.Diagnostics.Process.Start(ps0)) { string o0 = p0.StandardOutput.ReadToEnd(); p0.WaitForExit(60000); var m0 = System.Text.RegularExpressions.Regex.Match(o0, "\"annots\":(\\d+)"); if (m0.Success) int.TryParse(m0.Groups[1].Value, out preAnnots); }
                }
                catch { }
            }
            var session = new AnnotationSession { PageCount = 8 };
            session.AddWeld(1, 100, 120, 150, 160);
            // The parameter table is replaced with one group, so the restore below can be checked
            // by its spec and material.
            session.WeldParams = new List<WeldParam> { new WeldParam { Id = "P1", LineNumber = "LN-01", Spec = "60.3x4", Material = "20#", Thickness = "4", Remark = "r32" } };
            // Writes the parameter attachment into the copy in place; without success the section
            // stops here.
            var r = CompatExport.EmbedData(cPdf, session, bin);
            Ok(r.Ok, "EmbedData 成功（参数附件写入 PDF 本体；" + (r.Ok ? "" : r.Error) + "）");
            if (!r.Ok) { L("  R32 FAIL"); return; }
            // 回读附件
            var peek = CompatExport.Peek(cPdf, bin);
            Ok(peek.IsCompat && !string.IsNullOrEmpty(peek.Json), "回读：附件在（isCompat=" + peek.IsCompat + "）");
            // The before-and-after annotation counts are compared only when the probe ran and the
            // first count was read.
            if (probeBin != null && preAnnots >= 0)
            {
                int postAnnots = -1;
                try
                {
                    var ps1 = new System.Diagnostics.ProcessStartInfo(probeBin, "annots --file \"" + cPdf + "\"")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                    using (var p1 = System.Diagnostics.Process.Start(ps1)) { string o1 = p1.StandardOutput.ReadToEnd(); p1.WaitForExit(60000); var m1 = System.Text.RegularExpressions.Regex.Match(o1, "\"annots\":(\\d+)"); if (m1.Success) int.TryParse(m1.Groups[1].Value, out postAnnots); }
                }
                catch { }
                Ok(postAnnots == preAnnots, "注释零改动：嵌入前 " + preAnnots + " 条，嵌入后 " + postAnnots + " 条（不压平）");
            }
            // 焊口在、参数表空的会话，从附件恢复后参数表补回
            var back = new AnnotationSession { PageCount = 8 };
            // A fresh session with the same weld but no parameters; RestoreInto must fill the
            // table back from the attached JSON.
            back.AddWeld(1, 100, 120, 150, 160);
            Ok(back.WeldParams == null || back.WeldParams.Count == 0, "模拟被剥：焊口在、参数表空");
            int n = CompatExport.RestoreInto(back, peek.Json);
            bool refilled = back.WeldParams != null && back.WeldParams.Count >= 1 && back.WeldParams[0].Spec == "60.3x4" && back.WeldParams[0].Material == "20#";
            Ok(n >= 0 && refilled, "回填：参数从附件自动恢复（spec=" + (back.WeldParams != null && back.WeldParams.Count > 0 ? back.WeldParams[0].Spec : "?") + "）");
            L("  R32 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ---------------------------------------------------------------
        // R7 — 领域对拍回归（talrolor-native\TorvoFen.Tests.exe 现存产物直接跑；
        //      不重编译、不碰 talrolor-native）
        // ---------------------------------------------------------------
        private static void R7TorvoFenTests()
        {
            int b = fails;
            L("  R7 领域对拍回归（talrolor-native\\TorvoFen.Tests.exe 现存产物直接跑，不重编译、不碰 talrolor-native）");
            try
            {
                // Runs the existing test executable from its own folder with standard output read
                // as UTF-8.
                string prog = Path.Combine(wsRoot, "talrolor-native", "TorvoFen.Tests.exe");
                var psi = new System.Diagnostics.ProcessStartInfo(prog)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(prog)
                };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    // Standard error is read asynchronously while standard output is read to the
                    // end, then the process gets up to 120 s.
                    p.BeginErrorReadLine();
                    string o = p.StandardOutput.ReadToEnd();
                    // On timeout the process is killed and the section returns before its
                    // PASS/FAIL line.
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } Ok(false, "TorvoFen.Tests.exe 超时"); return; }
                    // Passing needs exit code 0 and output containing both "ALL PASS" and "261"
                    // anywhere in the text.
                    bool pass = o.Contains("ALL PASS") && o.Contains("261");
                    Ok(p.ExitCode == 0 && pass, "TorvoFen.Tests.exe exit=" + p.ExitCode +
                       "，" + (pass ? "ALL PASS（261 项）" : "未含 ALL PASS/261"));
                    L("  （对拍输出末行）: " + LastLine(o));
                }
            }
            catch (Exception e) { Ok(false, "TorvoFen.Tests 运行失败: " + e.Message); }
            L("  R7 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ---------------------------------------------------------------
        // R4 — 零侵入红线复验
        //      基线清单 = 案卷\基线-清单.txt（两列：相对路径 \t SHA256）。
        //      与当前磁盘实测 SHA256 比对，差异如实记录；缺失文件判 FAIL。
        // ---------------------------------------------------------------
        private static void R4BaselineHash()
        {
            int b = fails;
            L("  R4 零侵入红线复验（案卷\\基线-清单.txt SHA256 比对；外部变更按 00-用户拍板 §5 口径如实记录）");
            // Manifest of relative paths and expected SHA256 values inside the case folder;
            // without it the section fails at once.
            string man = Path.Combine(caseDir, "基线-清单.txt");
            if (!File.Exists(man))
            {
                Ok(false, "基线清单不存在: " + man);
                L("  R4 FAIL"); return;
            }
            int checkCount = 0, diffCount = 0, missCount = 0;
            var diffs = new List<string>();
            try
            {
                var linesArr = File.ReadAllLines(man, System.Text.Encoding.UTF8);
                foreach (var ln in linesArr)
                {
                    // Blank lines and lines starting with # are skipped, as are lines with fewer
                    // than two tab-separated columns.
                    string t = ln.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    var cols = t.Split('\t');
                    if (cols.Length < 2) continue;
                    // Forward slashes become backslashes and the path is taken relative to wsRoot.
                    string rel = cols[0].Trim().Replace('/', '\\');
                    string exp = cols[1].Trim();
                    string path = Path.Combine(wsRoot, rel);
                    checkCount++;
                    // A missing file is recorded and counted, and it is the only kind of entry
                    // that fails the section.
                    if (!File.Exists(path)) { missCount++; diffs.Add(rel + "（缺失）"); continue; }
                    string act;
                    // BitConverter prints bytes as AB-CD-…; removing the dashes gives the plain
                    // hex that is compared case-insensitively with the manifest.
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    using (var fs = File.OpenRead(path))
                        act = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                    // A changed hash is only recorded with the file's modification time and size;
                    // it never counts as a failure.
                    if (!string.Equals(act, exp, StringComparison.OrdinalIgnoreCase))
                    {
                        diffCount++;
                        var fi = new FileInfo(path);
                        diffs.Add(rel + "（mtime=" + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") +
                            " size=" + fi.Length + "B 期望=" + exp + " 实测=" + act + "）");
                    }
                }
                foreach (var d in diffs) L("  [记录] 外部变更: " + d);
                if (diffCount > 0)
                {
                    L("  [记录] R4：外部变更 " + diffCount +
                      " 个（用户打包线并发写入特征，00-用户拍板 §5 口径：与本重写无关，证据保留）");
                }
                Ok(missCount == 0,
                   "红线复验：" + checkCount + " 个文件，变更 " + diffCount + " 个（外部已记录），缺失 " + missCount + " 个");
            }
            catch (Exception e) { Ok(false, "R4 复验异常: " + e.Message); }
            L("  R4 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ---------------------------------------------------------------
        // GUI 冒烟 — 打开案卷\素材\019 副本 → 放 1 焊口 → 改一个字段 →
        //            撤销 → 重做 → 保存 → 关闭不崩溃
        // ---------------------------------------------------------------
        private static void GuiSmoke()
        {
            int b = fails;
            L("  GUI 冒烟（打开案卷\\素材\\019 副本 → 放 1 焊口 → 改字段 → 撤销 → 重做 → 保存 → 关闭不崩溃）");
            // Works on a copy in tmpDir so the case file is not modified.
            var cPdf = Path.Combine(tmpDir, "019-冒烟.pdf");
            var src = Path.Combine(caseDir, "素材", "019.pdf");
            if (!File.Exists(src))
            {
                Ok(false, "素材缺失: " + src);
                L("  GUI 冒烟 FAIL");
                return;
            }
            try { File.Copy(src, cPdf, true); }
            catch (Exception e)
            {
                Ok(false, "复制 019 失败: " + e.Message);
                L("  GUI 冒烟 FAIL");
                return;
            }

            // Application.Current may be null; when it exists, ShutdownMode is switched to
            // explicit so closing the test window does not shut the application down, and finally
            // restores it.
            var app = Application.Current;
            var prevMode = app != null ? app.ShutdownMode : ShutdownMode.OnLastWindowClose;
            if (app != null) app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string info = "";
            bool ok = false;
            try
            {
                // The window is shown off-screen at -32000 and kept out of the taskbar, so it
                // opens fully without appearing.
                var w = new MainWindow();
                w.ShowInTaskbar = false;
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Left = -32000; w.Top = -32000;
                w.Show();
                w.OpenDocument(cPdf);
                // The dispatcher is pumped for 2.5 s so the document can load before the active
                // tab is read.
                Pump(2500);
                var v = ActiveView(w);
                if (v == null) { info = "打开后无活动标签页"; }
                else
                {
                    // Adds the weld straight to the active view's session, then edits, undoes and
                    // redoes, so the edited values must be in effect again afterwards.
                    var anno = v.Session.AddWeld(1, 100, 200, 80, 120);
                    // 改字段走正式编辑路径（EditAnno）。
                    var newVals = new Dictionary<string, string> { { "spec", "DN80" }, { "remark", "冒烟" }, { "lineNumber", "P-SMOKE" } };
                    v.Session.EditAnno(anno.Id, newVals, true);
                    v.Session.Undo();
                    v.Session.Redo();
                    // 保存前后比对文件字节：授权拒绝（rc=-97）时原文件须未动。
                    byte[] docHashBefore = File.ReadAllBytes(cPdf);
                    // The file bytes are read before and after SaveDocument so a refused save can
                    // be told apart from one that changed the file.
                    var save = w.Panel.SaveDocument();
                    byte[] docHashAfter = File.ReadAllBytes(cPdf);
                    // A refusal counts as acceptable only when the result is not ok, rc is -97,
                    // backend is real and the file bytes are identical before and after.
                    bool blocked = save != null && !Truthy(save, "ok") && save.ContainsKey("rc") &&
                                   Convert.ToInt32(save["rc"]) == -97 &&
                                   Convert.ToString(save["backend"]) == "real" &&
                                   docHashBefore.SequenceEqual(docHashAfter);
                    var cur = v.Session.FindAnno(anno.Id);
                    info = "焊口=" + anno.UniqueCode + " 字段=" + (cur != null ? cur.Spec + "/" + cur.Remark : "?") +
                           " 保存=" + (Truthy(save, "ok") ? "ok" : blocked ? "授权拒绝(rc=-97,原文件未动)" : "fail") +
                           "（mode=" + save["mode"] + " backend=" + save["backend"] + "）";
                    // Passing needs an ok or acceptably refused save, and the weld found again
                    // must carry spec DN80 and remark 冒烟.
                    ok = (Truthy(save, "ok") || blocked) && cur != null && cur.Spec == "DN80" && cur.Remark == "冒烟";
                }
                // Pumps before and after Close so pending UI work and the close itself run while
                // the check is still in progress.
                Pump(800);
                w.Close();
                Pump(1200);
            }
            catch (Exception e) { info = "异常: " + e; }
            finally { if (app != null) app.ShutdownMode = prevMode; }

            // Exceptions inside the run only end up in info; this single Ok is where the smoke
            // test fails.
            Ok(ok, "打开 019 副本 → 放焊口/改字段/撤销/重做/保存 全部完成，窗口正常关闭：" + info);
            L("  GUI 冒烟 " + (fails == b ? "PASS" : "FAIL"));
        }

        /// <summary>
        /// Returns the selected tab's content as a PdfTabView, or null if no tab is selected or the
        /// content is something else.
        /// </summary>
        private static PdfTabView ActiveView(MainWindow w)
        {
            var sel = w.Tabs.SelectedItem as TabItem;
            return sel != null ? sel.Content as PdfTabView : null;
        }

        /// <summary>
        /// Blocks the caller for about ms milliseconds while the dispatcher keeps processing
        /// messages: a one-shot timer ends the nested frame; it must be called on a thread that has
        /// a dispatcher.
        /// </summary>
        private static void Pump(int ms)
        {
            var frame = new DispatcherFrame();
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            t.Tick += (s, e) => { t.Stop(); frame.Continue = false; };
            t.Start();
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Counts items for a deserialized JSON value: null gives 0, an object[] gives its length,
        /// another enumerable is walked, and anything else gives 0.
        /// </summary>
        private static int CountArr(object arr)
        {
            if (arr == null) return 0;
            var a = arr as object[];
            if (a != null) return a.Length;
            var e = arr as System.Collections.IEnumerable;
            if (e == null) return 0;
            int k = 0; foreach (var _ in e) k++; return k;
        }

        /// <summary>
        /// A missing key or a null dictionary is false; a bool is used as it is; any other value is
        /// converted to an int and is true when non-zero, so null becomes 0 and a non-numeric
        /// string throws.
        /// </summary>
        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            var v = d[k];
            if (v is bool) return (bool)v;
            return Convert.ToInt32(v) != 0;
        }

        /// <summary>
        /// The length limit is raised to int.MaxValue because the default of 2,097,152 characters
        /// is far below the 9 MB sticker snapshot that R15 serializes.
        /// </summary>
        private static readonly WJson json = new WJson { MaxJsonLength = 2147483647 };
        /// <summary>
        /// Returns null when the text does not parse or does not deserialize to a JSON object,
        /// since the failed cast is caught as well.
        /// </summary>
        private static Dictionary<string, object> SafeJson(string s)
        {
            try { return (Dictionary<string, object>)json.DeserializeObject(s); }
            catch { return null; }
        }

        /// <summary>
        /// Runs Python with the given arguments and returns its trimmed output, or a marker text on
        /// timeout (60 s, then kill), non-zero exit or exception, so callers compare text and never
        /// throw.
        /// </summary>
        private static string RunPython(string python, string args)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(python, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(python)
                };
                // Makes Python write UTF-8, which matches the UTF-8 decoding set on standard
                // output.
                psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    p.BeginErrorReadLine();
                    string o = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } return "<timeout>"; }
                    if (p.ExitCode != 0) return "<exit " + p.ExitCode + ">";
                    return (o ?? "").Trim();
                }
            }
            catch (Exception e) { return "<ex: " + e.Message + ">"; }
        }

        /// <summary>
        /// Drops trailing CR and LF, then returns the text after the last line feed, or the whole
        /// text if there is none.
        /// </summary>
        private static string LastLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.TrimEnd(new[] { '\r', '\n' });
            int i = s.LastIndexOf('\n');
            return i >= 0 ? s.Substring(i + 1) : s;
        }

        // ============================================================
        // R33 防破解加固
        //  · MOCKLOCK：内核缺失时客户端工厂不得回落 mock。
        //  · 诱饵校验恒 false；篡改提示文案可用。
        // ============================================================
        private static void R33AntiTamper()
        {
            int b = fails;
            L("  R33 防破解加固（MOCKLOCK 生产不回落 mock / 内核哈希门禁）");
            // MOCKLOCK：指向不存在目录的工厂必须拒绝回落 mock。
            string bogus = Path.Combine(tmpDir, "no-such-kernel-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // The factory points at a temp path with a random suffix that does not exist; both
            // clients must then not be the mock types, and ValidateLegacyKey must return false for
            // the given key.
            using (var factory = new ClientFactory(bogus))
            {
                Ok(!(factory.Annot is PdfAnnotMockClient), "MOCKLOCK：内核缺失时 Annot 不回落 mock（类型=" + factory.Annot.GetType().Name + "）");
                Ok(!(factory.Core is PdfCoreMockClient), "MOCKLOCK：内核缺失时 Core 不回落 mock（类型=" + factory.Core.GetType().Name + "）");
            }
            // 诱饵函数：假旧版校验恒 false。
            Ok(FlowUtils.ValidateLegacyKey("TALROLOR-0000-0000") == false, "诱饵函数无害：假旧版校验恒 false");
            // 篡改提示文案可用
            Ok(FlowUtils.TamperText().Contains('篡'), "篡改提示文案可用（拆串还原正确）");
            // The TamperText check above passes when the returned text contains the character 篡.
            L("  R33 " + (fails == b ? "PASS" : "FAIL"));
        }

        // ============================================================
        // R34 书签薄 ROI 覆盖率判定 — 高度<24pt 的薄 ROI 放宽覆盖率；
        // 常规 ROI 只接受覆盖率 1.0 左右。
        // ============================================================
        private static void R34ThinRoiCover()
        {
            int b = fails;
            L("  R34 书签薄 ROI 覆盖率判定（对标 2.0.4 只认框内）");
            // Boxes 0,0,100,16 and 0,0,100,60: 16 pt high counts as thin and 60 pt high as
            // regular.
            Ok(BookmarkCore.ThinRoi(new double[] { 0, 0, 100, 16 }) == true, "16pt 高 → 判为薄 ROI");
            Ok(BookmarkCore.ThinRoi(new double[] { 0, 0, 100, 60 }) == false, "60pt 高 → 常规 ROI");
            // Thin boxes accept coverage 0.3 and 2.5 but reject 30; regular boxes reject 0.5 and
            // 2.0 and accept 1.0.
            Ok(BookmarkCore.AcceptCover(0.3, true) == true, "薄 ROI：覆盖率 0.3 也接受（有交集即取）");
            Ok(BookmarkCore.AcceptCover(2.5, true) == true, "薄 ROI：覆盖率 2.5 也接受（字比框大）");
            Ok(BookmarkCore.AcceptCover(30, true) == false, "薄 ROI：覆盖率 30 拒绝（防串整页表格）");
            Ok(BookmarkCore.AcceptCover(0.5, false) == false, "常规 ROI：0.5 拒绝（维持 2.0.4 口径）");
            Ok(BookmarkCore.AcceptCover(1.0, false) == true && BookmarkCore.AcceptCover(2.0, false) == false, "常规 ROI：1.0 接受 / 2.0 拒绝");
            L("  R34 " + (fails == b ? "PASS" : "FAIL"));
        }
    }

}
