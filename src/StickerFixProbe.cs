/*
 * Runs an end-to-end check that stickers survive saving and reopening a PDF, through the main
 * window. It copies a source PDF to a work file, adds four generated PNG stickers on page 1 and
 * saves. It then reads the marker metadata and counts CPXSTK_ stamp annotations in the raw PDF
 * bytes. It closes and reopens the work file twice, comparing each restored sticker's page,
 * geometry and image hash with a snapshot taken at creation, and compares inked-pixel counts of
 * the rendered annotation layer. Altered copies of the saved file (marker images removed, data URL
 * prefixes stripped) and an optional external file are then reopened and resaved. Each check goes
 * through a local chk delegate that updates the shared pass, fail and code fields, and the log is
 * written to outDir before the application shuts down with code as its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Imaging;
using TorvoFen;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    /// <summary>
    /// STKFIX2 贴图 marker↔PDF 双源补偿实机证据。
    ///
    /// 验证项：
    ///   1) 4 个贴图正常保存，marker 与 PDF 图章（CPXSTK_）均落盘；
    ///   2) 关闭重开后贴图位置、大小、页码、图片一致；
    ///   3) 重开后再保存成功且 marker 中无重复贴图；
    ///   4) 旧文件（marker 无 img / 裸 base64）重开后贴图可恢复；
    ///   5) 可选：修复前真实保存件重开、再保存后 PDF 注释数不减少。
    /// </summary>
    internal static class StickerFixProbe
    {
        /// <summary>
        /// Accumulates every log line for the run; Run creates it, and it is written to
        /// stkfix-probe.log in outDir at the end whether or not an exception occurred.
        /// </summary>
        private static StringBuilder log;
        private static string outDir;
        /// <summary>
        /// Pass and fail tallies are bumped by chk, and on a missing sticker, directly in the first
        /// reopen loop; they are reported in the SUMMARY line.
        /// </summary>
        private static int pass;
        private static int fail;
        /// <summary>
        /// Exit code passed to Application.Shutdown: it stays 0 unless a check fails or an
        /// exception is caught, and any of those sets it to 1.
        /// </summary>
        private static int code;
        /// <summary>
        /// Starts as a no-op so helpers can log unconditionally; Run replaces it with a delegate
        /// that appends to log and echoes the line to the console with an "STKFIX " prefix.
        /// </summary>
        private static Action<string> L = delegate(string s) { };

        /// <summary>
        /// The file at pdfPath is only read and copied; every open and save targets copies in
        /// outDir. Run always ends by shutting the application down.
        /// </summary>
        public static void Run(MainWindow w, string pdfPath)
        {
            // With explicit shutdown the application keeps running while documents are disposed
            // and reopened, until the Shutdown(code) call at the end.
            System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            outDir = Environment.GetEnvironmentVariable("TALROLOR_STKFIX_OUT");
            // When TALROLOR_STKFIX_OUT is unset or empty, output goes to a stkfix-out folder under
            // the application base directory.
            if (string.IsNullOrEmpty(outDir)) outDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stkfix-out");
            // A failure to create the folder is ignored here; the later PNG and log writes each
            // catch their own exceptions.
            try { Directory.CreateDirectory(outDir); } catch { }
            log = new StringBuilder();
            L = delegate(string s) { log.AppendLine(s); try { Console.WriteLine("STKFIX " + s); } catch { } };
            code = 0;
            // Every check funnels through here: a false result increments fail and forces code to
            // 1, and either outcome is logged with a [PASS] or [FAIL] prefix.
            Action<bool, string> chk = delegate(bool ok, string name)
            {
                if (ok) { pass++; } else { fail++; code = 1; }
                L((ok ? "[PASS] " : "[FAIL] ") + name);
            };
            try
            {
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                // The settings directory is only overridden when the caller has not already set
                // TALROLOR_UI_SETTINGS_DIR.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR")))
                    Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".stkfix-settings"));
                // The waits below poll PerfTiming.AnnoFrame counters (Seq, LastPage,
                // LastStickerImgs), so the switch is turned on before any document is opened.
                PerfTiming.AnnoFrame.Enabled = true;

                string src = Path.GetFullPath(pdfPath);
                string work = Path.Combine(outDir, Path.GetFileNameWithoutExtension(src) + "-stkfix-work.pdf");
                // The copy overwrites any previous work file, so each run starts from the
                // unmodified source and every later save lands on the copy.
                File.Copy(src, work, true);
                L("SRC=" + src + " size=" + new FileInfo(src).Length);
                L("WORK=" + work);

                // ============ 打开 ============
                w.OpenDocument(work);
                PdfTabView view = w.ActiveView;
                if (view == null) throw new Exception("无活动视口");
                WaitLoaded(view, 90000);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(800));
                // Counts non-external annotations; the check below requires at least one, so the
                // source PDF must already contain such annotations for this check to pass.
                int weldsOpen = CountWelds(view.Session);
                L("OPEN: pages=" + view.Doc.PageCount + " welds=" + weldsOpen + " backend=" + view.Doc.Backend);
                chk(view.Doc.Opened && weldsOpen > 0,
                    "打开成功（" + view.Doc.PageCount + " 页，" + weldsOpen + " 焊口，" + view.Doc.Backend + "）");

                // ============ 添加 4 个贴图 ============
                int totalAdded;
                List<string> pngs = MakeStickerPngs(4, out totalAdded);
                L("STICKER: 生成 " + pngs.Count + " 张 PNG 合计 " + (totalAdded / 1024) + "KB");
                List<Dictionary<string, object>> created = new List<Dictionary<string, object>>();
                for (int i = 0; i < pngs.Count; i++)
                {
                    // Placement for i = 0..3: x = 90 + 160i gives 90, 250, 410, 570, and y
                    // alternates 80, 340, 80, 340; every sticker is 440 by 330 on page 1.
                    Sticker st = view.Session.AddSticker(1, 90 + i * 160, 80 + (i % 2) * 260, 440, 330, pngs[i]);
                    view.Session.MarkStickerPage(1);
                    // Snapshot of each sticker as created; the reopen checks look stickers up by
                    // this id and compare against these values and the 16-character image hash.
                    created.Add(new Dictionary<string, object>
                    {
                        { "id", st.Id }, { "page", st.Page }, { "x", st.X }, { "y", st.Y }, { "w", st.W }, { "h", st.H },
                        { "imgSha", Sha(st.Img) }, { "imgLen", st.Img.Length }
                    });
                }
                view.Annos.InvalidateAll();
                PumpUntilFrame(view, 1, 20000);
                // Waits for one new frame on page 1, then until the renderer reports at least as
                // many sticker images as were added. Both waits return silently on their 20 s
                // timeout, so a timeout only shows up as a lower alpha count.
                PumpFor(delegate { return PerfTiming.AnnoFrame.LastStickerImgs >= pngs.Count; }, 20000);
                int alpha1 = SaveOverlayPng(view, "01-pre-save-stickers");
                // 2000 opaque pixels is the threshold for "stickers are visibly drawn" on the
                // overlay.
                chk(alpha1 > 2000, "加 4 张贴图后标注层见墨 alpha=" + alpha1);

                // ============ 保存 #1 ============
                Dictionary<string, object> save1 = w.Panel.SaveDocument(false);
                // A save counts as successful only when the result dictionary exists, has an "ok"
                // key and that value converts to true.
                bool ok1 = save1 != null && save1.ContainsKey("ok") && Convert.ToBoolean(save1["ok"]);
                L("SAVE: ok=" + ok1 + (save1 != null && save1.ContainsKey("mode") ? " mode=" + Convert.ToString(save1["mode"]) : ""));
                chk(ok1, "生产保存成功（mode=" + (save1 != null && save1.ContainsKey("mode") ? Convert.ToString(save1["mode"]) : "?") + "）");
                Dictionary<string, object> meta1 = MarkerTail.Read(work);
                int mStickers1 = 0, mWithImg1 = 0;
                long mImgChars1 = 0;
                if (meta1 != null && meta1.ContainsKey("stickers") && meta1["stickers"] is System.Collections.IEnumerable)
                {
                    foreach (object o in (System.Collections.IEnumerable)meta1["stickers"])
                    {
                        Dictionary<string, object> d = o as Dictionary<string, object>;
                        if (d == null) continue;
                        mStickers1++;
                        // An img value of 20 characters or fewer is treated as absent, matching
                        // the threshold in CountMetaStickersWithImg.
                        if (d.ContainsKey("img") && Convert.ToString(d["img"]).Length > 20) { mWithImg1++; mImgChars1 += Convert.ToString(d["img"]).Length; }
                    }
                }
                L("MARKER: stickers=" + mStickers1 + " withImg=" + mWithImg1 + " imgChars=" + mImgChars1);
                // Both the sticker count and the count with images must equal four, the number
                // added.
                chk(mStickers1 == pngs.Count && mWithImg1 == pngs.Count,
                    "marker 落盘贴图 " + mStickers1 + " 张、带 img " + mWithImg1 + " 张（期望 " + pngs.Count + "）");
                int stampBefore = CountStampAnnotations(work);
                L("STAMP: 保存后 PDF 内 CPXSTK_ 图章注释=" + stampBefore + " 个（STKFIX2：全量保存也带 stickerChangedPages → 贴图图片落进 PDF）");
                // At least one stamp per sticker is required; more are accepted because the count
                // is a plain text scan of the whole file.
                chk(stampBefore >= pngs.Count, "贴图图片写入 PDF 图章（CPXSTK_ " + stampBefore + " ≥ " + pngs.Count + "，外部阅读器可见/可作旧文件恢复源）");

                // ============ 关闭重开 ============
                view.Doc.Dispose();
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(900));
                w.OpenDocument(work);
                PdfTabView v2 = w.ActiveView;
                if (v2 == null) throw new Exception("重开无活动视口");
                WaitLoaded(v2, 90000);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(900));
                int rs = v2.Session.Stickers.Count(delegate(Sticker s) { return s != null; });
                L("REOPEN: welds=" + CountWelds(v2.Session) + " stickers=" + rs);
                chk(rs == pngs.Count, "关闭重开后贴图数恢复（" + rs + "/" + pngs.Count + "）");
                foreach (Dictionary<string, object> c in created)
                {
                    // Stickers are matched by id rather than by order, so a reordered restore
                    // still passes.
                    Sticker got = v2.Session.Stickers.FirstOrDefault(delegate(Sticker s) { return s != null && s.Id == Convert.ToString(c["id"]); });
                    string tag = Convert.ToString(c["id"]);
                    // A missing sticker is recorded as a failure directly, without going through
                    // chk, and the loop moves on to the next snapshot.
                    if (got == null) { L("[FAIL] 贴图丢失 id=" + tag); code = 1; fail++; continue; }
                    double dx = Math.Abs(got.X - Convert.ToDouble(c["x"]));
                    double dy = Math.Abs(got.Y - Convert.ToDouble(c["y"]));
                    double dw = Math.Abs(got.W - Convert.ToDouble(c["w"]));
                    double dh = Math.Abs(got.H - Convert.ToDouble(c["h"]));
                    // Geometry must match within 0.05 on each of x, y, w and h, and the page must
                    // still be 1.
                    bool r = got.Page == 1 && dx < 0.05 && dy < 0.05 && dw < 0.05 && dh < 0.05;
                    // The image is compared by hash of the whole data string, so even a re-encoded
                    // image with identical pixels would fail.
                    bool same = !string.IsNullOrEmpty(got.Img) && Sha(got.Img) == Convert.ToString(c["imgSha"]);
                    L("RESTORE " + tag + ": page=" + got.Page + " d=(" + dx.ToString("F3") + "," + dy.ToString("F3") + "," + dw.ToString("F3") + "," + dh.ToString("F3") + ") imgOk=" + same + " imgLen=" + (got.Img == null ? 0 : got.Img.Length));
                    chk(r && same, "贴图恢复逐项一致 " + tag + "（位置/大小/页面/图片内容）");
                }
                v2.Annos.InvalidateAll();
                PumpUntilFrame(v2, 1, 20000);
                PumpFor(delegate { return PerfTiming.AnnoFrame.LastStickerImgs >= pngs.Count; }, 20000);
                int alpha2 = SaveOverlayPng(v2, "02-post-reopen-stickers");
                chk(alpha2 > 2000, "重开后标注层见墨 alpha=" + alpha2 + "（贴图实际画出）");
                // Requires an exact pixel-count match, so any difference in how the restored
                // stickers render fails this check.
                chk(alpha1 == alpha2, "重开前后贴图页 alpha 像素数一致（" + alpha1 + " → " + alpha2 + "）");

                // 重开后再保存也能过
                Dictionary<string, object> saveA = w.Panel.SaveDocument(false);
                bool okA = saveA != null && saveA.ContainsKey("ok") && Convert.ToBoolean(saveA["ok"]);
                chk(okA, "重开后再保存成功");
                Dictionary<string, object> metaA = MarkerTail.Read(work);
                // After resaving the reopened file the marker must still hold exactly four
                // stickers; appended duplicates would raise the count.
                chk(CountMetaStickers(metaA) == pngs.Count, "二次保存 marker 贴图仍 " + CountMetaStickers(metaA) + " 张（无重复）");

                // 再次关闭重开确认仍存在
                try { v2.Doc.Dispose(); } catch { }
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(900));
                w.OpenDocument(work);
                PdfTabView v3 = w.ActiveView;
                WaitLoaded(v3, 90000);
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(900));
                int rs3 = v3.Session.Stickers.Count(delegate(Sticker s) { return s != null; });
                bool pos3 = true;
                foreach (Dictionary<string, object> c in created)
                {
                    Sticker got = v3.Session.Stickers.FirstOrDefault(delegate(Sticker s) { return s != null && s.Id == Convert.ToString(c["id"]); });
                    // The second reopen compares only x and y against the snapshot, not size or
                    // image.
                    if (got == null || Math.Abs(got.X - Convert.ToDouble(c["x"])) > 0.05 || Math.Abs(got.Y - Convert.ToDouble(c["y"])) > 0.05) pos3 = false;
                }
                chk(rs3 == pngs.Count && pos3, "二次重开贴图仍 " + rs3 + " 张、位置不变");
                try { v3.Doc.Dispose(); } catch { }
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600));

                // ============ 旧文件回归 A（marker 中 img 抹掉） ============
                {
                    // Builds a copy of the twice-saved work file whose marker has every img key
                    // removed, then checks what reopening can still restore.
                    string legacyOld = Path.Combine(outDir, Path.GetFileNameWithoutExtension(src) + "-stkfix-legacy-noimg.pdf");
                    File.Copy(work, legacyOld, true);
                    Dictionary<string, object> meta = MarkerTail.Read(legacyOld);
                    int cleared = 0;
                    if (meta != null && meta.ContainsKey("stickers") && meta["stickers"] is System.Collections.IEnumerable)
                    {
                        foreach (object o in (System.Collections.IEnumerable)meta["stickers"])
                        {
                            Dictionary<string, object> d = o as Dictionary<string, object>;
                            if (d == null) continue;
                            if (d.ContainsKey("img")) { d.Remove("img"); cleared++; }
                        }
                    }
                    // Write returns the number of marker bytes written, which is only logged.
                    long written = MarkerTail.Write(legacyOld, meta);
                    L("LEGACY-A: stripped imgs " + cleared + " markerWritten=" + written + "B");
                    w.OpenDocument(legacyOld);
                    PdfTabView v4 = w.ActiveView;
                    WaitLoaded(v4, 90000);
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(900));
                    int n4 = v4.Session.Stickers.Count(delegate(Sticker s) { return s != null; });
                    int noImgCount = v4.Session.Stickers.Count(delegate(Sticker s) { return s != null && string.IsNullOrEmpty(s.Img); });
                    bool posA = true;
                    foreach (Dictionary<string, object> c in created)
                    {
                        Sticker got = v4.Session.Stickers.FirstOrDefault(delegate(Sticker s) { return s != null && s.Id == Convert.ToString(c["id"]); });
                        if (got == null || Math.Abs(got.X - Convert.ToDouble(c["x"])) > 0.05 || Math.Abs(got.Y - Convert.ToDouble(c["y"])) > 0.05 || Math.Abs(got.W - Convert.ToDouble(c["w"])) > 0.05)
                            posA = false;
                    }
                    // The stamp count decides the expectation: with stamps present every sticker
                    // must come back with an image, and without stamps every sticker must come
                    // back imageless.
                    int stampA = CountStampAnnotations(legacyOld);
                    if (stampA > 0)
                    {
                        chk(n4 == pngs.Count && noImgCount == 0 && posA,
                            "旧文件（marker 无 img，PDF 图章 " + stampA + " 个）→ AP 流提取原图，贴图 " + n4 + " 张完整恢复（无图 " + noImgCount + "）");
                    }
                    else
                    {
                        chk(n4 == pngs.Count && noImgCount == n4 && posA,
                            "旧文件（marker 无 img，PDF 无图章=图片从未持久化）" + n4 + " 张仅恢复位置/大小（img 缺失 " + noImgCount + " → 占位）");
                    }
                    v4.Annos.InvalidateAll();
                    PumpUntilFrame(v4, 1, 20000);
                    PumpFor(delegate { return PerfTiming.AnnoFrame.LastStickerImgs >= pngs.Count; }, 20000);
                    int alphaA = SaveOverlayPng(v4, "03-legacy-ap-recovered");
                    // Only requires some ink here; exact equality with the first render is checked
                    // only when stamps exist.
                    chk(alphaA > 0, "旧文件重开后标注层见墨 alpha=" + alphaA);
                    if (stampA > 0)
                        chk(alphaA == alpha1, "旧文件 AP 流恢复的贴图页渲染与保存前一致（alpha " + alpha1 + "→" + alphaA + "）");

                    // 旧文件再次保存后 PDF 注释数不减少
                    int stampCountBefore = CountPdfAnnots(legacyOld);
                    // Saves the active document, which at this point is the legacyOld view just
                    // opened.
                    Dictionary<string, object> saveLegacy = w.Panel.SaveDocument(false);
                    bool okSaveA = saveLegacy != null && saveLegacy.ContainsKey("ok") && Convert.ToBoolean(saveLegacy["ok"]);
                    int stampCountAfter = CountPdfAnnots(legacyOld);
                    L("LEGACY-A: save ok=" + okSaveA + " annots " + stampCountBefore + "→" + stampCountAfter);
                    chk(okSaveA && stampCountAfter >= stampCountBefore, "旧文件再保存成功且 PDF 注释数不减少（" + stampCountBefore + "→" + stampCountAfter + "，贴图图章保留）");
                    Dictionary<string, object> metaLegacy = MarkerTail.Read(legacyOld);
                    L("LEGACY-A: 再保存后 marker 贴图=" + CountMetaStickers(metaLegacy) + " 带img=" + CountMetaStickersWithImg(metaLegacy));
                    try { v4.Doc.Dispose(); } catch { }
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600));

                    // ============ 旧文件回归 B（裸 base64，伪造老 marker） ============
                    string legacyOld2 = Path.Combine(outDir, Path.GetFileNameWithoutExtension(src) + "-stkfix-legacy-rawb64.pdf");
                    File.Copy(work, legacyOld2, true);
                    Dictionary<string, object> meta2 = MarkerTail.Read(legacyOld2);
                    int rawConverted = 0;
                    if (meta2 != null && meta2.ContainsKey("stickers") && meta2["stickers"] is System.Collections.IEnumerable)
                    {
                        foreach (object o in (System.Collections.IEnumerable)meta2["stickers"])
                        {
                            Dictionary<string, object> d = o as Dictionary<string, object>;
                            if (d == null || !d.ContainsKey("img")) continue;
                            string s = Convert.ToString(d["img"]);
                            int cut = s.IndexOf(',');
                            // For example, "data:image/png;base64,iVBOR..." becomes "iVBOR...".
                            // Values without a comma, or with one at index 0, are left as they are
                            // and not counted.
                            if (cut > 0) { d["img"] = s.Substring(cut + 1); rawConverted++; }
                        }
                    }
                    MarkerTail.Write(legacyOld2, meta2);
                    L("LEGACY-B: 裸 base64 化 " + rawConverted + " 张");
                    w.OpenDocument(legacyOld2);
                    PdfTabView v5 = w.ActiveView;
                    WaitLoaded(v5, 90000);
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(900));
                    int n5 = v5.Session.Stickers.Count(delegate(Sticker s) { return s != null; });
                    // Passes only if every reopened sticker's image again starts with
                    // "data:image/", meaning the prefix was restored on load.
                    int hasData = v5.Session.Stickers.Count(delegate(Sticker s) { return s != null && !string.IsNullOrEmpty(s.Img) && s.Img.StartsWith("data:image/"); });
                    chk(n5 == pngs.Count && hasData == pngs.Count, "老版裸 base64 marker 恢复 " + n5 + " 张贴图、补 data URL 成功 " + hasData + " 张");
                    try { v5.Doc.Dispose(); } catch { }
                }

                // ============ 修复前真实保存件（可选） ============
                // 环境变量 TALROLOR_STKFIX_LEGACY 指向修复前的真实保存件
                string extraLegacy = Environment.GetEnvironmentVariable("TALROLOR_STKFIX_LEGACY");
                // This step runs only when TALROLOR_STKFIX_LEGACY names an existing file; the file
                // itself is never opened for editing, only copied.
                if (!string.IsNullOrEmpty(extraLegacy) && File.Exists(extraLegacy))
                {
                    try
                    {
                        string pre = Path.Combine(outDir, "stkfix-prefix-legacy.pdf");
                        File.Copy(extraLegacy, pre, true);
                        Dictionary<string, object> meta = MarkerTail.Read(pre);
                        L("PREFIX-LEGACY: " + Path.GetFileName(extraLegacy) + " markerStickers=" + CountMetaStickers(meta) + " withImg=" + CountMetaStickersWithImg(meta));
                        int annotsBefore = CountPdfAnnots(pre);
                        w.OpenDocument(pre);
                        PdfTabView v4 = w.ActiveView;
                        WaitLoaded(v4, 90000);
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(900));
                        int cs = v4.Session.Stickers.Count(delegate(Sticker s) { return s != null; });
                        int noImg = v4.Session.Stickers.Count(delegate(Sticker s) { return s != null && string.IsNullOrEmpty(s.Img); });
                        // Stamps are counted on the external file itself, which the copy mirrors
                        // byte for byte before its resave.
                        int stampPre = CountStampAnnotations(extraLegacy);
                        L("PREFIX-LEGACY: reopen stickers=" + cs + " noImg=" + noImg + " welds=" + CountWelds(v4.Session) + " pdfStamps=" + stampPre);
                        // Same two-way expectation as the first altered copy, except only cs > 0
                        // is required, because the sticker count of this file is not known in
                        // advance.
                        if (stampPre > 0)
                            chk(cs > 0 && noImg == 0,
                                "修复前真实保存件（PDF 图章 " + stampPre + " 个）→ AP 流提取原图，" + cs + " 张完整恢复（无图 " + noImg + "）");
                        else
                            chk(cs > 0 && noImg == cs,
                                "修复前真实保存件（PDF 无 CPXSTK 图章：图片从未持久化）→ " + cs + " 张仅恢复位置/大小（img 缺失 " + noImg + "，原图不可恢复；图章零 = 保存时内核未写图）");
                        v4.Annos.InvalidateAll();
                        PumpUntilFrame(v4, 1, 20000);
                        // The returned alpha is ignored here; the PNG is written for inspection
                        // only.
                        SaveOverlayPng(v4, "04-prefix-legacy-placeholder");
                        Dictionary<string, object> save = w.Panel.SaveDocument(false);
                        bool ok = save != null && save.ContainsKey("ok") && Convert.ToBoolean(save["ok"]);
                        int annotsAfter = CountPdfAnnots(pre);
                        L("PREFIX-LEGACY: save ok=" + ok + " annots " + annotsBefore + "→" + annotsAfter);
                        chk(ok && annotsAfter >= annotsBefore, "修复前文件再保存成功且 PDF 注释数不减少（" + annotsBefore + "→" + annotsAfter + "，贴图图章保留）");
                        try { v4.Doc.Dispose(); } catch { }
                        GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600));
                    }
                    catch (Exception e)
                    {
                        L("PREFIX-LEGACY EX: " + e.Message);
                        code = 1;
                    }
                }
                else
                {
                    L("PREFIX-LEGACY: 未提供 TALROLOR_STKFIX_LEGACY（跳过真实修复前文件验证）");
                }

                L("SUMMARY pass=" + pass + " fail=" + fail);
            }
            catch (Exception ex)
            {
                L("PROBE EXCEPTION: " + ex.Message + " @ " + ex.StackTrace);
                code = 1;
            }
            // The log is written as UTF-8 without a byte-order mark, and a write failure does not
            // prevent shutdown.
            try { File.WriteAllText(Path.Combine(outDir, "stkfix-probe.log"), log.ToString(), new UTF8Encoding(false)); } catch { }
            System.Windows.Application.Current.Shutdown(code);
        }

        /// <summary>
        /// Counts annotations in the session that are non-null and not External; returns -1 if
        /// enumeration throws.
        /// </summary>
        private static int CountWelds(AnnotationSession s)
        {
            try { return s.Annos.Count(delegate(AppAnno a) { return a != null && !a.External; }); }
            catch { return -1; }
        }

        /// <summary>
        /// Pumps in 15 ms steps until one exit condition holds. Loaded with at least one annotation
        /// returns at once; loaded but empty returns after 4 s; never loaded and empty returns
        /// after 6 s; otherwise it runs to timeoutMs. It returns nothing, so callers cannot tell
        /// which case ended it.
        /// </summary>
        private static void WaitLoaded(PdfTabView v, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool loaded = false;
            // The handler only flips the local flag; WaitLoaded is attached right after
            // OpenDocument, so a load event raised before this point is missed and the fallback
            // time limits apply.
            v.AnnosLoaded += delegate(PdfTabView x) { loaded = true; };
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(15));
                if (loaded && CountWelds(v.Session) > 0) return;
                if (loaded && sw.ElapsedMilliseconds > 4000) return;
                if (!loaded && sw.ElapsedMilliseconds > 6000 && CountWelds(v.Session) == 0) return;
            }
        }

        /// <summary>
        /// The condition is tested before each pump, so an already-true condition returns without
        /// pumping; a timeout returns silently.
        /// </summary>
        private static void PumpFor(Func<bool> cond, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (cond()) return;
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(15));
            }
        }

        private static void PumpUntilFrame(PdfTabView v, int page, int timeoutMs)
        {
            // The frame sequence is sampled before waiting, so only frames rendered after this
            // call count; page 0 or below accepts a frame for any page.
            long seq0 = PerfTiming.AnnoFrame.Seq;
            PumpFor(delegate { return PerfTiming.AnnoFrame.Seq > seq0 && (page <= 0 || PerfTiming.AnnoFrame.LastPage == page); }, timeoutMs);
        }

        /// <summary>
        /// Renders the annotation layer to a Pbgra32 bitmap, saves it as stkfix-&lt;tag&gt;.png and
        /// returns the number of pixels with alpha above 32; returns 0 when the layer is under 8
        /// pixels on a side or any step throws.
        /// </summary>
        private static int SaveOverlayPng(PdfTabView v, string tag)
        {
            try
            {
                WeldLayer wl = v.Annos;
                // ActualWidth and ActualHeight are used once laid out (over 1), otherwise the
                // declared Width and Height.
                double dw = wl.ActualWidth > 1 ? wl.ActualWidth : wl.Width;
                double dh = wl.ActualHeight > 1 ? wl.ActualHeight : wl.Height;
                if (dw < 8 || dh < 8) { L("PNG " + tag + ": 尺寸过小"); return 0; }
                // The size is capped at 3000 by 20000 pixels; for example, a 4200.4-wide layer
                // renders 3000 wide, so content beyond that is not counted.
                int pw = Math.Min(3000, (int)Math.Ceiling(dw));
                int ph = Math.Min(20000, (int)Math.Ceiling(dh));
                RenderTargetBitmap rtb = new RenderTargetBitmap(pw, ph, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rtb.Render(wl);
                // Four bytes per pixel, so the stride is pw * 4 and the buffer holds the whole
                // bitmap.
                byte[] px = new byte[pw * ph * 4];
                rtb.CopyPixels(px, pw * 4, 0);
                int alpha = 0;
                // In Pbgra32 each pixel is B, G, R, A, so starting at index 3 and stepping by 4
                // visits only alpha bytes.
                for (int i = 3; i < px.Length; i += 4) if (px[i] > 32) alpha++;
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using (FileStream fs = new FileStream(Path.Combine(outDir, "stkfix-" + tag + ".png"), FileMode.Create))
                    enc.Save(fs);
                L("PNG " + tag + ": " + pw + "x" + ph + " alphaPx=" + alpha);
                return alpha;
            }
            catch (Exception ex) { L("PNG " + tag + " EX: " + ex.Message); return 0; }
        }

        /// <summary>
        /// Counts marker sticker entries that are dictionaries; a null meta, a missing key or a
        /// non-enumerable value all give 0.
        /// </summary>
        private static int CountMetaStickers(Dictionary<string, object> meta)
        {
            int n = 0;
            if (meta == null || !meta.ContainsKey("stickers")) return 0;
            System.Collections.IEnumerable arr = meta["stickers"] as System.Collections.IEnumerable;
            if (arr == null) return 0;
            foreach (object o in arr) if (o is Dictionary<string, object>) n++;
            return n;
        }

        /// <summary>
        /// Like CountMetaStickers, but counts only entries whose img string is longer than 20
        /// characters.
        /// </summary>
        private static int CountMetaStickersWithImg(Dictionary<string, object> meta)
        {
            int n = 0;
            if (meta == null || !meta.ContainsKey("stickers")) return 0;
            System.Collections.IEnumerable arr = meta["stickers"] as System.Collections.IEnumerable;
            if (arr == null) return 0;
            foreach (object o in arr)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d != null && d.ContainsKey("img") && Convert.ToString(d["img"]).Length > 20) n++;
            }
            return n;
        }

        /// <summary>
        /// Latin-1 maps each byte to exactly one character, so the regex runs over the raw file
        /// bytes and counts literal "/NM(CPXSTK_" occurrences; returns -1 for a missing file or any
        /// read error.
        /// </summary>
        private static int CountStampAnnotations(string pdf)
        {
            try
            {
                if (!File.Exists(pdf)) return -1;
                byte[] data = File.ReadAllBytes(pdf);
                string asc = Encoding.GetEncoding("latin1").GetString(data);
                return Regex.Matches(asc, @"/NM\(CPXSTK_").Count;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Finds the workspace root from the base directory, locates the kernel tool there and
        /// reads its "annots" value; any failure or an unavailable tool yields -1.
        /// </summary>
        private static int CountPdfAnnots(string pdf)
        {
            try
            {
                string root = ViewportSelftest.FindWorkspaceRoot(AppDomain.CurrentDomain.BaseDirectory);
                KernelTool kt = KernelTool.Locate(root);
                if (kt == null || !kt.Available) return -1;
                Dictionary<string, object> r = kt.Annots(pdf);
                return KernelTool.Int(r, "annots", -1);
            }
            catch { return -1; }
        }

        /// <summary>
        /// Returns the first 16 hex characters (64 bits) of the SHA-256 of the UTF-8 string; null
        /// hashes as the empty string, and an exception returns "".
        /// </summary>
        private static string Sha(string s) { try { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))).Replace("-", "").Substring(0, 16); } catch { return ""; } }

        /// <summary>
        /// Builds count PNG data URLs with a fixed random seed, so the images are identical on
        /// every run and restored hashes can be compared. Even indexes are 1400 by 1000 and odd
        /// ones 1800 by 1300. totalBytes sums the raw PNG sizes, not the longer base64 text.
        /// </summary>
        private static List<string> MakeStickerPngs(int count, out int totalBytes)
        {
            List<string> outs = new List<string>();
            totalBytes = 0;
            Random rnd = new Random(20261124);
            for (int i = 0; i < count; i++)
            {
                int w = (i % 2 == 0) ? 1400 : 1800;
                int h = (i % 2 == 0) ? 1000 : 1300;
                using (Bitmap b = new Bitmap(w, h))
                using (Graphics g = Graphics.FromImage(b))
                using (MemoryStream ms = new MemoryStream())
                {
                    using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(235, 240, 248), Color.FromArgb(170, 190, 220), 35f))
                        g.FillRectangle(br, 0, 0, w, h);
                    using (Pen pen = new Pen(Color.FromArgb(30, 30, 30), 6f))
                    {
                        // Sixty dark random lines over the gradient make each image distinct and
                        // give the encoder real content to compress.
                        for (int k = 0; k < 60; k++) g.DrawLine(pen, rnd.Next(w), rnd.Next(h), rnd.Next(w), rnd.Next(h));
                    }
                    using (Font f = new Font("Arial", 48f))
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(60, 60, 60)))
                        g.DrawString("STICKER " + (i + 1), f, sb, 30, 30);
                    b.Save(ms, ImageFormat.Png);
                    byte[] bytes = ms.ToArray();
                    totalBytes += bytes.Length;
                    // Each PNG is wrapped as a data URL; the second altered copy strips this
                    // prefix to produce the bare base64 form.
                    outs.Add("data:image/png;base64," + Convert.ToBase64String(bytes));
                }
            }
            return outs;
        }
    }
}
