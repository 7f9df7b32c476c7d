/*
 * Runs a scripted open, save and reopen check against one PDF through the main window, then ends
 * the application with a pass or fail exit code. It first reads the file's marker dictionary to
 * learn how many annotations were saved before, opens the document, pumps the UI until loading
 * settles, and checks the weld count. It then adds one fixed weld and its parameter, saves,
 * rereads the marker, disposes the document and reopens it to confirm the new weld and its fields
 * survived. Every check goes through one counter lambda, and all log lines are buffered until
 * Finish writes them and shuts down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi
{
    /// <summary>
    /// LOAD-ZERO 回放：打开 → 断言焊口装出 → 新增焊口+保存 → 关闭重开断言焊口仍在。
    /// 装载前先读文件 marker，按 marker 中的焊口数断言装载结果。
    /// </summary>
    internal static class LoadZeroProbe
    {
        /// <summary>
        /// The window must already exist and be able to open pdfPath. Whatever happens, the method
        /// ends the application, either through an early Finish or the final one.
        /// </summary>
        public static void Run(MainWindow w, string pdfPath)
        {
            // Closing and reopening the document must not end the process, so the only shutdown is
            // the explicit one in Finish, which carries the exit code.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var outDir = Environment.GetEnvironmentVariable("TALROLOR_LOADZERO_OUT");
            // Without the environment variable, output goes to a loadzero-out folder beside the
            // executable.
            if (string.IsNullOrEmpty(outDir)) outDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loadzero-out");
            // A failure here is ignored; the log and PNG writes later swallow their own errors.
            try { Directory.CreateDirectory(outDir); } catch { }
            var log = new StringBuilder();
            int pass = 0, fail = 0, code = 0;
            // Buffers each line for the log file and also echoes it to the console with a LOADZERO
            // prefix; console errors are ignored.
            Action<string> L = s => { log.AppendLine(s); try { Console.WriteLine("LOADZERO " + s); } catch { } };
            // A single false check sets code to 1 for good, so later passes cannot clear it.
            Action<bool, string> C = (b, s) => { if (b) pass++; else { fail++; code = 1; } L((b ? "[PASS] " : "[FAIL] ") + s); };
            // Routes the loader's own messages into the same log, with a LOADER prefix.
            AnnoLoader.Log = s => L("LOADER " + s);
            try
            {
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                // The settings directory is only defaulted when the caller has not already chosen
                // one.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR")))
                    Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".loadzero-settings"));
                var pdfAbs = Path.GetFullPath(pdfPath);
                // The size stays 0 if the file cannot be read.
                long origSize = 0; try { origSize = new FileInfo(pdfAbs).Length; } catch { }
                // 装载前读文件 marker 里的焊口数
                var marker = MarkerTail.Read(pdfAbs);
                // This is 0 when the marker is null or has no enumerable annotations entry.
                int markerAnnos = CountList(marker, "annotations");
                L("FILE=" + pdfAbs + " size=" + origSize);
                L("presave: marker=" + (marker != null) + " markerAnnos=" + markerAnnos);
                // ① 打开
                w.OpenDocument(pdfAbs);
                // Stop with exit code 1 here, since every later step needs a view.
                var v = w.ActiveView; if (v == null) { L("PROBE FAIL：无活动视口"); Finish(log, outDir, 1); return; }
                bool done1 = false;
                // The handler is attached only after OpenDocument returns, so the loop below also
                // accepts a non-empty annotation list as a sign that loading is done.
                v.AnnosLoaded += vv => { done1 = true; };
                // 有 marker 的调用方等装载；无 marker 的调用方只给较短窗口
                int budget = (marker != null && markerAnnos > 0) ? 90000 : 12000;
                var sw = Stopwatch.StartNew();
                // The loop exits on the loaded event, on annotations present once 2.5 s have
                // passed, or on budget expiry. For example, annotations that appear at 1 s still
                // keep the loop going until just past 2500 ms.
                while (sw.ElapsedMilliseconds < budget)
                {
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                    if (done1) break;
                    if (v.Session.Annos.Count > 0 && sw.ElapsedMilliseconds > 2500) break;
                }
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600));
                int loadedWelds = CountWelds(v);
                L("open: backend=" + v.Doc.Backend + " pages=" + v.Doc.PageCount + " loadDone=" + done1 + " loadMs=" + sw.ElapsedMilliseconds + " welds=" + loadedWelds + " params=" + v.Session.WeldParams.Count + " scale=" + v.Session.Scale.ToString("F2"));
                C(v.Doc.Opened, "打开成功（页数 " + v.Doc.PageCount + "，后端 " + v.Doc.Backend + "）");
                // The A-class check only requires more than zero welds, not the marker's exact
                // count.
                if (marker != null && markerAnnos > 0)
                    C(loadedWelds > 0, "A类：保存过的文件重开必须装载焊口（期望 " + markerAnnos + "，实际 " + loadedWelds + "）");
                else
                    L("A类：该文件打开前无 marker（首开/纯第三方注释文件），装载 0 属预期，跳过断言");
                // ② B类（第三方标准 PDF 注释）：等透明层就位再截
                int extP1 = v.ExternalAnnotCountOnPage(1);
                var bw = Stopwatch.StartNew();
                while (extP1 > 0 && bw.ElapsedMilliseconds < 20000 && v.ExternalOverlayCount == 0) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(200));
                L("bclass: page1External=" + extP1 + " overlayAttached=" + v.ExternalOverlayCount + " state=[" + v.ExternalOverlayState(1) + "] waitMs=" + (bw.ElapsedMilliseconds));
                if (extP1 > 0)
                {
                    var bPng = Path.Combine(outDir, "extannot-page1.png");
                    // The PNG result is only reported in the message; the check tests the overlay
                    // count.
                    bool b2 = v.SaveExternalOverlayPng(1, bPng);
                    C(v.ExternalOverlayCount > 0, "B类：第三方标准 PDF 注释已上画布（页1 内核注释 " + extP1 + " 条，透明层 " + v.ExternalOverlayCount + " 页就位；PNG 取证=" + b2 + "）");
                    L("bclassPng=" + bPng);
                }
                else L("B类：页1 无第三方标准注释，跳过断言");
                // ③ 新增一条焊口 → 保存
                var session = v.Session;
                int beforeWelds = CountWelds(v);
                // The Id LZWP1 is the value the new annotation's ParamId refers to.
                var wp = new WeldParam { Id = "LZWP1", LineNumber = "LZ-LINE-001", Spec = "DN100", Material = "20#", Thickness = "8.8", Remark = "loadzero-regress" };
                session.WeldParams.Add(wp);
                var anno = new AppAnno
                {
                    Id = "LZTEST1", UniqueCode = "LZ0001", Page = 1, Num = "LZ1", Prefix = "", Suffix = "",
                    BorderStyle = "circle", HasLeader = true, LeaderX = 80, LeaderY = 160, BubbleX = 120, BubbleY = 120, Size = 26, LineWidth = 2, Color = "#E60000",
                    ParamId = "LZWP1", LineNumber = "LZ-LINE-001", Spec = "DN100", Material = "20#", Thickness = "8.8", Remark = "loadzero-regress"
                };
                session.Annos.Add(anno);
                // These session flags are set after the annotation is added and before
                // SaveDocument reads the session.
                session.MarkPage(1); session.MarkAnnoId("LZTEST1"); session.MarkParamDirty(); session.ForceFullOnce = true;
                int afterAddWelds = CountWelds(v);
                L("addWeld: welds " + beforeWelds + "→" + afterAddWelds + "（新焊口 LZTEST1 带 5 参数）");
                var save = w.Panel.SaveDocument(false);
                // The save counts as successful only if a result came back and its ok entry is
                // truthy.
                bool saveOk = save != null && TruthyStatic(save, "ok");
                C(saveOk, "保存成功（welds=" + afterAddWelds + "，mode=" + (save?.ContainsKey("mode") == true ? Convert.ToString(save["mode"]) : "?") + "，backend=" + (save?.ContainsKey("backend") == true ? Convert.ToString(save["backend"]) : "?") + "）");
                if (save != null) L("save: " + DictToStr(save));
                var markerAfter = MarkerTail.Read(pdfAbs);
                int markerAfterAnnos = CountList(markerAfter, "annotations");
                L("postsave: marker=" + (markerAfter != null) + " markerAnnos=" + markerAfterAnnos + " size=" + new FileInfo(pdfAbs).Length);
                // The check needs an exact match. For example, 3 loaded welds plus the new one
                // means the marker must list 4.
                C(markerAfter != null && markerAfterAnnos == afterAddWelds, "保存后 marker 全量落地（" + markerAfterAnnos + "/" + afterAddWelds + "）");
                // ④ 关闭 → 重新打开
                v.Doc.Dispose();
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(900));
                w.OpenDocument(pdfAbs);
                var v2 = w.ActiveView; if (v2 == null) { L("PROBE FAIL：重开无活动视口"); Finish(log, outDir, 1); return; }
                bool done2 = false;
                v2.AnnosLoaded += vv => { done2 = true; };
                var sw2 = Stopwatch.StartNew();
                // Reopening always gets the full 90 s, since the save just wrote a marker.
                while (sw2.ElapsedMilliseconds < 90000)
                {
                    GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(150));
                    if (done2) break;
                    if (v2.Session.Annos.Count > 0 && sw2.ElapsedMilliseconds > 2500) break;
                }
                GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(600));
                int reOpenWelds = CountWelds(v2);
                L("reopen: loadDone=" + done2 + " loadMs=" + sw2.ElapsedMilliseconds + " welds=" + reOpenWelds + " params=" + v2.Session.WeldParams.Count);
                // CountWelds returns -1 on error, which can never equal the saved count, so an
                // error here fails the check.
                C(reOpenWelds == afterAddWelds, "关闭重开后焊口数一致（保存 " + afterAddWelds + " → 重开 " + reOpenWelds + "）");
                var surv = v2.Session.Annos.FirstOrDefault(a => a != null && a.Id == "LZTEST1");
                C(surv != null, "关闭重开后新增焊口仍在（LZTEST1）");
                // The check compares all five fields; the message shows four of them.
                C(surv != null && surv.LineNumber == "LZ-LINE-001" && surv.Spec == "DN100" && surv.Material == "20#" && surv.Thickness == "8.8" && surv.Remark == "loadzero-regress",
                    "关闭重开后标注列表参数齐全（线:[" + (surv?.LineNumber) + "] 规:[" + (surv?.Spec) + "] 材:[" + (surv?.Material) + "] 壁:[" + (surv?.Thickness) + "]）");
                int extP1b = v2.ExternalAnnotCountOnPage(1);
                { var bw2 = Stopwatch.StartNew(); while (extP1b > 0 && bw2.ElapsedMilliseconds < 20000 && v2.ExternalOverlayCount == 0) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(200)); }
                L("reopen bclass: page1External=" + extP1b + " overlayAttached=" + v2.ExternalOverlayCount);
                // This is only checked when the reopened page 1 reports third-party annotations.
                if (extP1b > 0) C(v2.ExternalOverlayCount > 0, "关闭重开第三方标准注释仍在画布（页1 " + extP1b + " 条）");
                L("SUMMARY pass=" + pass + " fail=" + fail);
            }
            catch (Exception ex) { L("PROBE EXCEPTION：" + ex.Message + " @" + ex.StackTrace); code = 1; }
            Finish(log, outDir, code);
        }

        private static void Finish(StringBuilder log, string outDir, int code)
        {
            // The log is written as UTF-8 without a BOM; a write failure is ignored so that
            // Shutdown still runs.
            try { File.WriteAllText(Path.Combine(outDir, "loadzero-probe.log"), log.ToString(), new UTF8Encoding(false)); } catch { }
            Application.Current.Shutdown(code);
        }

        private static int CountWelds(PdfTabView v)
        {
            // 焊口 = 会话里非外部的标注
            try { return v.Session.Annos.Count(a => a != null && !a.External); } catch { return -1; }
        }

        private static int CountList(Dictionary<string, object> meta, string key)
        {
            if (meta == null || !meta.ContainsKey(key)) return 0;
            // An entry that is not IEnumerable counts as 0; otherwise the items are counted one by
            // one.
            var l = meta[key] as IEnumerable; if (l == null) return 0;
            int n = 0; foreach (var _ in l) n++; return n;
        }

        private static bool TruthyStatic(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k)) return false;
            var val = d[k];
            if (val is bool) return (bool)val;
            // A value that is not bool goes through Convert.ToInt32, so 1 or "1" is true and 0 is
            // false. A value that cannot be converted throws into Run's catch.
            return Convert.ToInt32(val) != 0;
        }

        private static string DictToStr(Dictionary<string, object> d)
        {
            if (d == null) return "null";
            // Produces space-separated key=value pairs, such as ok=True, in the dictionary's
            // enumeration order.
            var sb = new StringBuilder(); foreach (var kv in d) { if (sb.Length > 0) sb.Append(' '); sb.Append(kv.Key).Append('=').Append(Convert.ToString(kv.Value)); }
            return sb.ToString();
        }
    }
}
