/*
 * Runs the application's startup: a first scan of the arguments looks for headless switches
 * (self-tests, probes, file association registration). Each of these does its work, prints to
 * standard output or files, and shuts down with an exit code before any window exists. Otherwise a
 * second scan collects GUI test switches, startup stops while an update lock is held, and the
 * single-instance gate is taken unless this is a command-line call. The main window is then built
 * with crash-save hooks and shown. After that either exactly one test driver takes the window, or
 * the app enters resident mode with a tray icon, an activation listener, a background association
 * and update check, and opening of PDF arguments. The static tray and singleHandle are shared
 * between OnStartup and the window's Closed handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using TelsaTro.AppCore;

namespace TelsaTro.AppUi {
    public partial class App : Application {
        /// <summary>
        /// Created only in resident mode, when singleHandle is non-null; disposed by the main
        /// window's Closed handler.
        /// </summary>
        static TrayIcon tray;
        /// <summary>
        /// Set only when the gate was taken for a non-command-line start and Acquire let it
        /// proceed; a non-null value is what later selects resident tray mode.
        /// </summary>
        static ShellSystem.SingleInstance.Handle singleHandle;

        // 贴图全链路探针（无 GUI）：args[1]=xlsx，args[2]=输出目录（缺省为临时目录）
        static int TietuProbeRun(string[] args) {
            // args[0] is the switch itself; a missing xlsx argument hands an empty path to
            // XlsxSimple.Read, so what happens then depends on that reader.
            var xlsxPath = args.Length > 1 ? args[1] : "";
            var dir = args.Length > 2 ? args[2] : Path.GetTempPath();
            // Created up front so every early return that writes probe.txt has a directory to
            // write into.
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            var rows = XlsxSimple.Read(xlsxPath);
            sb.AppendLine("xlsx=" + xlsxPath);
            sb.AppendLine("aoa rows=" + rows.Count);
            // Only the first three rows are dumped, each clipped to ten cells; a null row prints
            // length -1 and no cells.
            foreach (var r in rows.Take(3)) sb.AppendLine("row[" + (r != null ? r.Length : -1) + "]: [" + string.Join(" | ", (r ?? new string[0]).Take(10)) + "]");
            // The header is the first row with a cell whose trimmed text equals 页码; pageCol is
            // that cell's index and head is the whole row trimmed. For example, row ["序号", " 页码 ",
            // "名称"] gives pageCol 1 and head ["序号", "页码", "名称"].
            int pageCol = -1; List<string> head = null;
            foreach (var r in rows) {
                if (r == null) continue;
                for (int i = 0; i < r.Length; i++)
                    if ((r[i] ?? "").Trim() == "页码") { pageCol = i; head = r.Select(x => (x ?? "").Trim()).ToList(); break; }
                // The inner break only leaves the cell loop, so this check stops the row loop once
                // a header is found.
                if (pageCol >= 0) break;
            }
            sb.AppendLine("pageCol=" + pageCol + " headCols=" + (head != null ? head.Count() : -1));
            if (head != null) sb.AppendLine("head: [" + string.Join(" | ", head.Take(10)) + "]");
            // Exit code 2 means no header row was found; probe.txt still gets the partial log.
            if (pageCol < 0) {
                File.WriteAllText(Path.Combine(dir, "probe.txt"), sb.ToString(), new System.Text.UTF8Encoding(false));
                return 2;
            }
            string err;
            // The error text from grouping is only logged; the only thing that decides failure is
            // an empty result, which gives exit code 3.
            var groups = TietuPlaceCore.GroupRowsByPage(rows, 9999, out err);
            sb.AppendLine("groups=" + groups.Count + " err=" + err);
            if (groups.Count == 0) {
                File.WriteAllText(Path.Combine(dir, "probe.txt"), sb.ToString(), new System.Text.UTF8Encoding(false));
                return 3;
            }
            // Takes the lowest page number, whatever order the dictionary holds its keys in; keys
            // {5, 2, 9} pick page 2.
            int firstPage = groups.Keys.OrderBy(x => x).First();
            var firstGroup = groups[firstPage];
            sb.AppendLine("firstPage=" + firstPage + " rows=" + firstGroup.Count);
            foreach (var r in firstGroup.Take(2)) sb.AppendLine("  data: [" + string.Join(" | ", (r ?? new string[0]).Take(10)) + "]");
            var opt = new TietuOptions { PageCol = pageCol };
            // Every non-null row long enough to contain the page column, the header row included,
            // is copied to a mutable list and passed to SlimTable as the original data. Only the
            // first page's rows are the rows to slim.
            var origData = rows.Where(r => r != null && r.Length > pageCol).Select(r => r.ToList()).ToList();
            var slim = TietuTable.SlimTable(head, firstGroup.Select(r => r.ToList()).ToList(), opt, origData);
            sb.AppendLine("slim head=" + slim.Head.Count + " rows=" + slim.Rows.Count);
            if (slim.Head.Count > 0) sb.AppendLine("slim head: [" + string.Join(" | ", slim.Head.Take(10)) + "]");
            if (slim.Rows.Count > 0) sb.AppendLine("slim row0: [" + string.Join(" | ", (slim.Rows[0] ?? new List<string>()).Take(10)) + "]");
            // Widths come from the slimmed head and WidthRows, measured with MeasureStub instead
            // of a real text measurer; they are logged rounded to one decimal.
            var colW = TietuTable.ComputeColWidths(slim.Head, slim.WidthRows, TietuTable.MeasureStub, opt);
            sb.AppendLine("colW: [" + string.Join(", ", colW.Select(x => Math.Round(x, 1))) + "]");
            double wPx, hPx;
            // The PNG comes back as a base64 string, and the rendered size comes back through the
            // two out parameters.
            var png = TietuPanel.RenderTablePngBridge(slim.Head, slim.Rows, colW, out wPx, out hPx);
            sb.AppendLine("png len=" + (png != null ? png.Length : -1) + " wPx=" + wPx + " hPx=" + hPx);
            // 落盘一份 PNG，供外部脚本直接量实际像素
            if (png != null) {
                // Everything up to the first comma is stripped, so "data:image/png;base64,AAAA"
                // decodes only "AAAA". With no comma after position 0, the whole string is
                // decoded.
                int comma = png.IndexOf(',');
                var png2 = Convert.FromBase64String(comma > 0 ? png.Substring(comma + 1) : png);
                File.WriteAllBytes(Path.Combine(dir, "table.png"), png2);
            }
            // probe.txt is rewritten at the end with the full log as BOM-less UTF-8, echoed to the
            // console, and the probe reports success with 0.
            File.WriteAllText(Path.Combine(dir, "probe.txt"), sb.ToString(), new System.Text.UTF8Encoding(false));
            Console.WriteLine(sb.ToString());
            return 0;
        }

        public static readonly string BuildStamp = "20261202-0345";

        /// <summary>
        /// The first argument loop returns before base.OnStartup for every headless switch. Because
        /// it walks all arguments in order, a switch anywhere on the command line triggers it, and
        /// the earliest matching argument wins.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e) {
            // A logging failure is swallowed so startup never depends on SaveLog.
            try { SaveLog.Write(new Dictionary<string, object> { { "ev", "build-stamp" }, { "stamp", BuildStamp } }); } catch { }
            PerfTiming.Mark("startup-enter");
            foreach (var a in e.Args) {
                // The value Selftest.Run returns becomes the process exit code.
                if (a == "--selftest") { Shutdown(Selftest.Run()); return; }
                if (a == "--theme-check") {
                    // 主题状态自检：打印 THEME/SETTINGS/MIRRORED，出错 exit 1
                    int code = 0;
                    try {
                        // Prints three KEY=value lines; any exception during load or printing
                        // turns the exit code into 1.
                        var theme = ThemeState.Load();
                        var stdout = Console.OpenStandardOutput();
                        // A writer over raw standard output with BOM-less UTF-8 and AutoFlush, so
                        // each line is written at once; disposing it also closes the stream.
                        using (var sw = new StreamWriter(stdout, new UTF8Encoding(false)) { AutoFlush = true }) {
                            sw.WriteLine("THEME=" + theme);
                            sw.WriteLine("SETTINGS=" + ThemeState.LastSettingsPath);
                            sw.WriteLine("MIRRORED=" + ThemeState.Mirrored);
                        }
                    } catch { code = 1; }
                    Shutdown(code);
                    return;
                }
                if (a == "--cache-clean-check") {
                    // OCR 隔离旧根清理检查：打印 UpgradeCleanOnce 的结果，出错 exit 1
                    int code = 0;
                    try {
                        // A key missing from the result prints "?", except "already" and "error",
                        // which print empty.
                        var r = OcrCacheIsolation.UpgradeCleanOnce(false);
                        var stdout = Console.OpenStandardOutput();
                        using (var sw = new StreamWriter(stdout, new UTF8Encoding(false)) { AutoFlush = true }) {
                            sw.WriteLine("CLEAN_NEEDED=" + (r.ContainsKey("needed") ? Convert.ToString(r["needed"]) : "?"));
                            sw.WriteLine("CLEAN_ALREADY=" + (r.ContainsKey("already") ? Convert.ToString(r["already"]) : ""));
                            sw.WriteLine("CLEAN_TASKS=" + (r.ContainsKey("tasksDir") ? Convert.ToString(r["tasksDir"]) : "?"));
                            sw.WriteLine("CLEAN_DELETED=" + (r.ContainsKey("deletedTasksDir") ? Convert.ToString(r["deletedTasksDir"]) : "?"));
                            sw.WriteLine("CLEAN_ERROR=" + (r.ContainsKey("error") ? Convert.ToString(r["error"]) : ""));
                        }
                    } catch { code = 1; }
                    Shutdown(code);
                    return;
                }
                // For these three runners a thrown exception maps to exit 1. wc-bench starts at 1,
                // so an exception there keeps 1 and prints its message.
                if (a == "--zjconv-test") { int zt = 0; try { zt = ZjConvTest.Run(e.Args); } catch { zt = 1; } Shutdown(zt); return; }
                if (a == "--wc-bench") { int wb = 1; try { wb = WcBench.Run(e.Args); } catch (Exception ex) { try { Console.WriteLine("WC-BENCH EX " + ex.Message); } catch { } } Shutdown(wb); return; }
                if (a == "--p0conv-test") { int p0 = 0; try { p0 = P0ConvTest.Run(e.Args); } catch { p0 = 1; } Shutdown(p0); return; }
                if (a == "--compat-export") {
                    // 兼容版出片+读回：--compat-export <src.pdf> <out.pdf> → 导出 → Peek 读回 → 回填核对
                    if (e.Args.Length >= 3) {
                        // When TALROLOR_KERNEL_BIN is unset, qp stays null and is passed through
                        // as null.
                        var kb = Environment.GetEnvironmentVariable("TALROLOR_KERNEL_BIN");
                        // qpdf.exe is looked for under the kernel directory named by the variable.
                        var qp = kb != null ? Path.Combine(kb, "qpdf", "qpdf.exe") : null;
                        // A fixed fixture: an eight-page session holding one weld on page 1,
                        // exported into the output PDF.
                        var s = new AnnotationSession { PageCount = 8 };
                        s.AddWeld(1, 100, 120, 150, 160);
                        var er = CompatExport.Export(e.Args[1], e.Args[2], s, qp);
                        Console.WriteLine("EXPORT ok=" + er.Ok + (er.Error != null ? " err=" + er.Error : "") + " out=" + er.OutPath);
                        // Exit codes: 0 when export succeeded, the output reads back as compatible
                        // and restore finds at least one weld. 4 for any other outcome after
                        // export. 2 when the two paths are missing.
                        if (er.Ok) {
                            var info = CompatExport.Peek(e.Args[2], qp);
                            Console.WriteLine("PEEK isCompat=" + info.IsCompat + " pages=" + info.Pages + (info.Error != null ? " err=" + info.Error : ""));
                            if (info.IsCompat) {
                                // A fresh session, so the printed weld, line and sticker counts
                                // reflect only what RestoreInto read back from the embedded JSON.
                                var s2 = new AnnotationSession { PageCount = 0 };
                                int wrecs = CompatExport.RestoreInto(s2, info.Json);
                                Console.WriteLine("RESTORE welds=" + wrecs + " lines=" + s2.Lines.Count + " stickers=" + s2.Stickers.Count);
                                Shutdown(er.Ok && wrecs >= 1 ? 0 : 4);
                                return;
                            }
                        }
                        Shutdown(4);
                        return;
                    }
                    Shutdown(2);
                    return;
                }
                if (a == "--flatten-probe") {
                    // PDFium 压平：--flatten-probe <src.pdf> <out.pdf>
                    if (e.Args.Length >= 3) {
                        var kb = Environment.GetEnvironmentVariable("TALROLOR_KERNEL_BIN");
                        // Exit 0 on success and 3 on failure; 2 when source and output paths are
                        // missing.
                        var fr = PdfiumFlatten.Flatten(e.Args[1], e.Args[2], kb);
                        Console.WriteLine("FLATTEN ok=" + fr.Ok + " pages=" + fr.Pages + " flattened=" + fr.Flattened + (fr.Error != null ? " err=" + fr.Error : "") + " out=" + fr.OutPath);
                        Shutdown(fr.Ok ? 0 : 3);
                        return;
                    }
                    Shutdown(2);
                    return;
                }
                // DebugXref's return value becomes the exit code; a missing path gives 2.
                if (a == "--xref-probe") { if (e.Args.Length >= 2) Shutdown(PdfIncremental.DebugXref(e.Args[1])); else Shutdown(2); return; }
                if (a == "--delta-probe") { Shutdown(OcrProbeRun.DeltaProbe(e.Args)); return; }
                if (a == "--tile-probe") { Shutdown(OcrProbeRun.TileRun(e.Args)); return; }
                if (a == "--pdfium-render") {
                    // PDFium 渲染：--pdfium-render <pdf> <pageIdx0> <outPng> <scale:float> <dpi:int>
                    if (e.Args.Length >= 6) {
                        // The page argument is zero-based and is turned into a one-based page with
                        // pg + 1, so "0" renders page 1. An unparsable page becomes 0 and so page
                        // 1.
                        int pg; int.TryParse(e.Args[2], out pg);
                        int dpi; int.TryParse(e.Args[5], out dpi);
                        // An unparsable or non-positive scale falls back to 1.5.
                        double sc; double.TryParse(e.Args[4], out sc); if (sc <= 0) sc = 1.5;
                        Shutdown(PdfiumFlatten.RenderToBmp(e.Args[1], pg + 1, e.Args[3], 0, sc, Environment.GetEnvironmentVariable("TALROLOR_KERNEL_BIN"))); return;
                    }
                    Shutdown(2); return;
                }
                if (a == "--obj-probe") {
                    // 对象级编辑内核探针：--obj-probe <pdf> <page>
                    if (e.Args.Length >= 3) { int pg; int.TryParse(e.Args[2], out pg); Shutdown(PdfiumFlatten.ObjProbe(e.Args[1], pg, Environment.GetEnvironmentVariable("TALROLOR_KERNEL_BIN"))); return; }
                    Shutdown(2); return;
                }
                if (a == "--annot-probe") {
                    Shutdown(OcrProbeRun.AnnotsRun(e.Args)); return;
                }
                if (a == "--render-probe") {
                    Shutdown(OcrProbeRun.RenderRun(e.Args)); return;
                }
                if (a == "--ocr-probe") { Shutdown(OcrProbeRun.Run(e.Args)); return; }
                if (a == "--tietu-sim") { int ts = 1; try { ts = TietuSimRun.Run(e.Args); } catch (Exception exts) { try { Console.WriteLine("TIETU-SIM EX " + exts); } catch { } ts = 1; } Shutdown(ts); return; }
                if (a == "--tietu-probe") {
                    // 贴图全链路探针（无 GUI）：--tietu-probe <xlsx> <outDir>
                    int tp = 0;
                    // Any exception from the probe is printed in full and mapped to exit 1.
                    try { tp = TietuProbeRun(e.Args); } catch (Exception extp) { try { Console.WriteLine("tietu-probe-ex: " + extp); } catch { } tp = 1; }
                    Shutdown(tp); return;
                }
                if (a == "--reg-assoc") {
                    // 只做文件关联注册的命令行入口
                    try {
                        // An empty or null result from Ensure counts as failure and prints
                        // LastError with exit 1; otherwise the returned text is printed with exit
                        // 0.
                        string got = FileAssoc.Ensure();
                        Console.WriteLine("assoc: " + (string.IsNullOrEmpty(got) ? "FAILED " + FileAssoc.LastError : got));
                        Shutdown(string.IsNullOrEmpty(got) ? 1 : 0);
                    } catch { Shutdown(1); }
                    return;
                }
                if (a == "--unreg-assoc") {
                    // 撤销开关：清除文件关联
                    try {
                        FileAssoc.Unregister();
                        Console.WriteLine("assoc: unregistered");
                        Shutdown(0);
                    } catch { Shutdown(1); }
                    return;
                }
                if (a == "--instance-probe") {
                    // The switch's own index is passed so the mode and its operands are read
                    // relative to it, wherever it sits among the arguments.
                    InstanceProbe(e.Args, Array.IndexOf(e.Args, "--instance-probe"));
                    return;
                }
            }

            // Second scan for GUI test switches, each taking the next argument as its value. The
            // loop bound i + 1 < Length ignores a switch given last, and a repeated switch keeps
            // its last value.
            string guiSmoke = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--guismoke") guiSmoke = e.Args[i + 1];
            string btnCheck = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--btncheck") btnCheck = e.Args[i + 1];
            string ctxProbe = null;
            string cropSim = null;
            // A crop simulation also turns off the automatic update prompt through the environment
            // variable that StartAutoUpdateCheck reads.
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--cropsim") {
                cropSim = e.Args[i + 1];
                try { Environment.SetEnvironmentVariable("TALROLOR_UPD_NO_AUTOPROMPT", "1"); } catch { }
            }
            string glmProbe = null;
            string glmMin = null;
            string glmRate = null;
            string glmLaunch = null;
            int glmN = 1;
            string floatDrag = null;
            string floatDragOut = null;
            bool floatDragReal = false;
            // --floatdrag takes an optional output argument at i + 2 unless it starts with "--" or
            // is "real", and "real" anywhere from i + 2 on turns on real mode. For example,
            // "--floatdrag a.pdf out.txt real" gives output "out.txt" and real true. Settings and
            // perf output are redirected to folders beside the base directory.
            for (int i = 0; i + 1 < e.Args.Length; i++) {
                if (e.Args[i] == "--floatdrag") {
                    floatDrag = e.Args[i + 1];
                    int oi = i + 2;
                    if (oi < e.Args.Length && !e.Args[oi].StartsWith("--") && e.Args[oi] != "real") floatDragOut = e.Args[oi];
                    if (e.Args.Length > i + 2) floatDragReal = Array.IndexOf(e.Args, "real", i + 2) >= 0;
                    try {
                        string gdir = AppDomain.CurrentDomain.BaseDirectory;
                        Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(gdir, ".floatdrag-settings"));
                        Environment.SetEnvironmentVariable("TALROLOR_UPD_NO_AUTOPROMPT", "1");
                        string pdir = Path.GetFullPath(Path.Combine(gdir, "..", "_tmp", "floatdrag", "perf"));
                        Directory.CreateDirectory(pdir);
                        Environment.SetEnvironmentVariable("TALROLOR_PERF_DIR", pdir);
                    } catch { }
                }
            }
            // --glmtime reads positional operands after its value: a minimum at i + 2, a count at
            // i + 3 only when it parses as an integer, then "proxy" or "direct" as launch mode,
            // else a rate, and a launch mode at i + 5 that overrides. "--glmtime p 5 3 direct"
            // gives min "5", n 3 and launch "direct".
            for (int i = 0; i + 1 < e.Args.Length; i++) {
                if (e.Args[i] == "--glmtime") {
                    glmProbe = e.Args[i + 1];
                    int gi = i + 2;
                    if (gi < e.Args.Length && !e.Args[gi].StartsWith("--")) glmMin = e.Args[gi];
                    int gn;
                    if (gi + 1 < e.Args.Length && !e.Args[gi + 1].StartsWith("--") && int.TryParse(e.Args[gi + 1], out gn)) glmN = gn;
                    if (gi + 2 < e.Args.Length && !e.Args[gi + 2].StartsWith("--")) {
                        if (e.Args[gi + 2] == "proxy" || e.Args[gi + 2] == "direct") glmLaunch = e.Args[gi + 2]; else glmRate = e.Args[gi + 2];
                    }
                    if (gi + 3 < e.Args.Length && !e.Args[gi + 3].StartsWith("--")) glmLaunch = e.Args[gi + 3];
                    try {
                        string gdir = AppDomain.CurrentDomain.BaseDirectory;
                        Environment.SetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR", Path.Combine(gdir, ".glmtime-settings"));
                        Environment.SetEnvironmentVariable("TALROLOR_GLM_DUMP", "1");
                        Environment.SetEnvironmentVariable("TALROLOR_UPD_NO_AUTOPROMPT", "1");
                        string ddir = Path.GetFullPath(Path.Combine(gdir, "..", "_tmp", "glmdump"));
                        Directory.CreateDirectory(ddir);
                        Environment.SetEnvironmentVariable("TALROLOR_GLM_DUMP_DIR", ddir);
                    } catch { }
                }
            }
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--ctxprobe") ctxProbe = e.Args[i + 1];
            string fliptest = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--fliptest") fliptest = e.Args[i + 1];
            string perfscroll = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--perfscroll") perfscroll = e.Args[i + 1];
            string savetest = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--savetest") savetest = e.Args[i + 1];
            string bmscroll = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--bmscroll") bmscroll = e.Args[i + 1];
            string bmpick = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--bmpick") bmpick = e.Args[i + 1];
            string bmfinal = null;
            string bmfinalKm = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--bmfinal") {
                bmfinal = e.Args[i + 1];
                if (i + 2 < e.Args.Length && !e.Args[i + 2].StartsWith("--")) bmfinalKm = e.Args[i + 2];
            }
            string scrollnext = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--scrollnext") scrollnext = e.Args[i + 1];
            string perfzoom = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--perfzoom") perfzoom = e.Args[i + 1];
            string pancheck = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--pancheck") pancheck = e.Args[i + 1];
            string realwheel = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--realwheel") realwheel = e.Args[i + 1];
            string mousefix = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--mousefix") mousefix = e.Args[i + 1];
            string oldanno = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--oldanno") oldanno = e.Args[i + 1];
            string loadzero = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--loadzero") loadzero = e.Args[i + 1];
            string ocrcoord = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--ocrcoord") ocrcoord = e.Args[i + 1];
            string annofast = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--annofast") annofast = e.Args[i + 1];
            string stkfix = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--stkfix") stkfix = e.Args[i + 1];
            string p0save4 = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--p0save4") p0save4 = e.Args[i + 1];
            string lazyopen = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--lazyopen") lazyopen = e.Args[i + 1];
            string pvmiss = null;
            for (int i = 0; i + 1 < e.Args.Length; i++) if (e.Args[i] == "--pvmiss") pvmiss = e.Args[i + 1];
            // A bare flag with no value; only LazyOpenProbe uses it.
            var lazyAb = Array.IndexOf(e.Args, "--ab") >= 0;
            // --perfquit N：N 毫秒后正常关窗退出
            int quitMs = 0;
            // A parse failure leaves 0, which means no quit timer; the timer is armed only in the
            // non-test branch below.
            for (int qi = 0; qi + 1 < e.Args.Length; qi++) if (e.Args[qi] == "--perfquit") int.TryParse(e.Args[qi + 1], out quitMs);

            // Reached only after both argument scans, so no headless mode ever runs the base
            // startup.
            base.OnStartup(e);
            PerfTiming.Mark("startup-event-done");
            // 滚动条宽/高改为 12
            try {
                // Overrides the system scroll bar metric keys in application resources, so
                // controls that resolve these keys get 12-pixel bars; a failure keeps the system
                // sizes.
                Resources[SystemParameters.VerticalScrollBarWidthKey] = 12d;
                Resources[SystemParameters.HorizontalScrollBarHeightKey] = 12d;
            } catch { }

            // 升级进行中：提示后退出
            if (ShellSystem.UpdateLockBlocked()) {
                try { MessageBox.Show("软件正在更新，安装完成后会自动重新打开，请稍候。", "明川焊口标注", MessageBoxButton.OK, MessageBoxImage.Information); } catch { }
                Shutdown(0);
                return;
            }

            // 单实例闸：非命令行调用时取单实例，未放行即退出
            bool replacedZombie = false;
            // Command-line invocations skip the gate entirely and leave singleHandle null, which
            // later also means no tray icon and no activation listener.
            if (!ShellSystem.SingleInstance.IsCliInvocation(e.Args)) {
                var sg = ShellSystem.SingleInstance.Acquire();
                if (!sg.Proceed) {
                    Shutdown(0);
                    return;
                }
                singleHandle = sg.Handle;
                // Remembered so that a status message can be shown once the window is up.
                replacedZombie = singleHandle.ZombieFallback;
            }

            PerfTiming.Mark("single-instance-done");
            // OCR 隔离升级清理：失败吞掉，不影响功能
            try { OcrCacheIsolation.OnStartupCleanOnce(); } catch { }

            var startDir = AppDomain.CurrentDomain.BaseDirectory;
            // When no workspace root is found, binRoot is null and ClientFactory gets null.
            var slnRoot = ViewportSelftest.FindWorkspaceRoot(startDir);
            var binRoot = slnRoot != null ? Path.Combine(slnRoot, "weld-project", "bin") : null;
            var clientFactory = new ClientFactory(binRoot);
            // 仅计时路径预热
            if (PerfTiming.On && !ClientFactory.ForceMock) StartupWarmup.Start(clientFactory, ShellSystem.PdfOpenArgs(e.Args));
            if (PerfTiming.On) PerfTiming.EnableStartupBoost();
            MainWindow w;
            // Registered before the window exists, so the preopen cache is dropped on any later
            // shutdown path.
            Exit += delegate {
                try { WarmOpenCache.DropAll(); } catch { }   // 退出时丢弃预开缓存
            };
            PerfTiming.Mark("pre-mainwindow");
            w = new MainWindow(clientFactory);
            MainWindow = w;
            // 崩溃急保：TALROLOR_NO_CRASHSAVE 非空则关；UI 线程 + 非 UI 线程双钩
            bool crashSafeOn = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TALROLOR_NO_CRASHSAVE"));
            if (crashSafeOn) {
                // Logs the UI-thread exception and calls EmergencySave; the handler does not mark
                // the exception handled.
                Current.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e2) {
                    try { SaveLog.Write(new Dictionary<string, object> { { "ev", "ui-ex" }, { "msg", e2 != null && e2.Exception != null ? e2.Exception.GetType().Name + " " + e2.Exception.Message : "?" } }); } catch { }
                    try { w.EmergencySave(); } catch { }
                };
                // The object is logged by type name and its string form; EmergencySave is then run
                // synchronously on the window's dispatcher.
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e2) {
                    try { SaveLog.Write(new Dictionary<string, object> { { "ev", "unhandled-ex" }, { "msg", e2 != null && e2.ExceptionObject != null ? e2.ExceptionObject.GetType().Name + " " + (e2.ExceptionObject as object) : "?" } }); } catch { }
                    // The crash may be on a worker thread: the tabs are only reachable on the window's own thread.
                    try { w.Dispatcher.Invoke(new Func<int>(w.EmergencySave)); } catch { }
                };
            }
            PerfTiming.Mark("win-show-begin");
            w.Show();
            PerfTiming.Mark("win-show-end");
            // At most one test driver runs: the first non-null switch in this fixed order wins, so
            // --guismoke together with --savetest runs only GuiSmoke. No test run gets the quit
            // timer, tray, association, update check or PDF opening.
            if (guiSmoke != null) GuiSmoke.Run(w, guiSmoke);
            else if (btnCheck != null) BtnCheck.Run(w, btnCheck);
            else if (cropSim != null) CropSim.Run(w, cropSim);
            else if (glmProbe != null) GlmTimeProbe.Run(w, glmProbe, glmMin, glmN, glmRate, glmLaunch);
            else if (floatDrag != null) FloatDragProbe.Run(w, floatDrag, floatDragOut, floatDragReal);
            else if (ctxProbe != null) CtxProbe.Run(w, ctxProbe);
            else if (fliptest != null) FlipTest.Run(w, fliptest);
            else if (perfscroll != null) PerfScrollTest.Run(w, perfscroll);
            else if (savetest != null) SaveTest.Run(w, savetest);
            else if (bmscroll != null) BmScrollRepro.Run(w, bmscroll);
            else if (bmpick != null) BmPickRepro.Run(w, bmpick);
            else if (bmfinal != null) BmFinalRepro.Run(w, bmfinal, bmfinalKm);
            else if (scrollnext != null) ScrollNextRepro.Run(w, scrollnext);
            else if (perfzoom != null) PerfZoomTest.Run(w, perfzoom);
            else if (pancheck != null) PanCheckTest.Run(w, pancheck);
            else if (realwheel != null) RealWheelRepro.Run(w, realwheel);
            else if (mousefix != null) MouseFixTest.Run(w, mousefix);
            else if (oldanno != null) OldAnnoProbe.Run(w, oldanno);
            else if (loadzero != null) LoadZeroProbe.Run(w, loadzero);
            else if (ocrcoord != null) OcrCoordRepro.Run(w, ocrcoord);
            else if (annofast != null) AnnoFastProbe.Run(w, annofast);
            else if (stkfix != null) StickerFixProbe.Run(w, stkfix);
            else if (lazyopen != null) LazyOpenProbe.Run(w, lazyopen, lazyAb);
            else if (p0save4 != null) P0SaveFourProbe.Run(w, p0save4);
            else if (pvmiss != null) PreviewMissProbe.Run(w, pvmiss);
            else {
                // The DispatcherTimer ticks on the UI thread and stops itself before Shutdown, so
                // it fires once.
                if (quitMs > 0) {
                    var qt = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(quitMs) };
                    qt.Tick += delegate { try { qt.Stop(); Shutdown(0); } catch { } };
                    qt.Start();
                }
                // Resident mode only when this process holds the single-instance gate.
                if (singleHandle != null) {                  // 常驻主态：托盘 + 活化监听
                    tray = new TrayIcon(w);
                    tray.Show();
                    // The activation callback is marshalled with BeginInvoke so ShowFromTray runs
                    // on the window's thread without blocking the listener.
                    singleHandle.WaitForActivate(delegate {
                        try { w.Dispatcher.BeginInvoke((Action)w.ShowFromTray); } catch { }
                    });
                    // On close, the tray and the gate handle are disposed, each guarded so one
                    // failure does not skip the other.
                    w.Closed += delegate {                   // 主窗关闭时释放托盘与单实例句柄
                        try { if (tray != null) tray.Dispose(); } catch { }
                        try { if (singleHandle != null) singleHandle.Dispose(); } catch { }
                    };
                }
                // Shown only after the gate fell back past an unresponsive earlier instance.
                if (replacedZombie) w.SetStatus("旧实例无响应已接管启动（僵尸恢复）");
                // 后台确保文件关联，不阻塞界面
                System.Threading.Tasks.Task.Run(delegate {
                    try { if (!FileAssoc.Disabled()) FileAssoc.Ensure(); } catch { }
                });
                // 后台检查软件更新（不阻塞窗口出现；有新版本弹询问框）
                StartAutoUpdateCheck(w);
                // 文件参数：逐个打开文档
                foreach (var pdfArg in ShellSystem.PdfOpenArgs(e.Args))
                    w.OpenDocument(pdfArg);
            }
        }

        // 双进程夹具探针：--instance-probe second <tag> <flagfile>（exit 2=放行，0=被拦）
        // 或 --instance-probe hold <tag> <ms> <watchfile>（占位并听活化）
        static void InstanceProbe(string[] args, int idx) {
            // Exit codes: second mode gives 2 when let through and 0 when blocked. Hold mode gives
            // 3 when the gate was not taken and 0 after holding. 4 is an unknown mode and 1 is any
            // exception.
            int exitCode = 0;
            try {
                string mode = idx + 1 < args.Length ? args[idx + 1] : "";
                string tag = idx + 2 < args.Length ? args[idx + 2] : "";
                // The tag is placed in the process environment before Acquire is called.
                Environment.SetEnvironmentVariable("TALROLOR_INSTANCE_TAG", tag);
                var h = ShellSystem.SingleInstance.Acquire();
                if (mode == "second") {
                    string flag = idx + 3 < args.Length ? args[idx + 3] : "";
                    // The flag file gets one appended line per run, so repeated runs accumulate.
                    if (!string.IsNullOrEmpty(flag)) System.IO.File.AppendAllText(flag, "proceed=" + h.Proceed + Environment.NewLine);
                    exitCode = h.Proceed ? 2 : 0;
                } else if (mode == "hold") {
                    int ms = 5000;
                    // The default hold is 5000 ms; an unparsable value leaves 0, so the hold ends
                    // at once.
                    if (idx + 3 < args.Length) int.TryParse(args[idx + 3], out ms);
                    var watch = idx + 4 < args.Length ? args[idx + 4] : "";
                    if (!h.Proceed) {
                        // 未拿到占位：也落盘"second"
                        if (!string.IsNullOrEmpty(watch)) System.IO.File.WriteAllText(watch, "second");
                        exitCode = 3;
                    } else {
                        if (!string.IsNullOrEmpty(watch)) System.IO.File.AppendAllText(watch, "hold-start\n");
                        // Each activation received during the hold appends "activated" to the
                        // watch file; write failures are ignored.
                        h.Handle.WaitForActivate(delegate {
                            try { if (!string.IsNullOrEmpty(watch)) System.IO.File.AppendAllText(watch, "activated" + Environment.NewLine); } catch { }
                        });
                        // The hold is a blocking sleep on the calling thread; the gate is held for
                        // its duration.
                        System.Threading.Thread.Sleep(ms);
                        exitCode = 0;
                    }
                } else exitCode = 4;
            } catch { exitCode = 1; }
            // Application.Current is used because this method is static.
            Application.Current.Shutdown(exitCode);
        }

        /// <summary>
        /// Three guards skip the check: forced mock clients, headless mode, and the no-autoprompt
        /// variable that the crop, floatdrag and glmtime switches set.
        /// </summary>
        static void StartAutoUpdateCheck(MainWindow w) {
            try {
                if (ClientFactory.ForceMock) return;
                if (Environment.GetEnvironmentVariable("TALROLOR_UI_HEADLESS") == "1") return;
                if (Environment.GetEnvironmentVariable("TALROLOR_UPD_NO_AUTOPROMPT") == "1") return;
                System.Threading.Tasks.Task.Run(async () => {
                    try {
                        // Runs on the thread pool and waits eight seconds first so the window
                        // appears before any network call.
                        await System.Threading.Tasks.Task.Delay(8000);   // 让窗口先出来
                        var fake = Environment.GetEnvironmentVariable("TALROLOR_UPD_FAKEVER");
                        // TALROLOR_UPD_FAKEVER overrides the reported current version so the
                        // prompt path can be exercised.
                        var curVer = string.IsNullOrEmpty(fake) ? "3.0.7" : fake; // 用户面版本，非 AssemblyVersion 3.0.7.0
                        var srv = UpdateCheck.ResolveServer();
                        var r = UpdateCheck.Check(srv, curVer, 10000);
                        // A null result or missing keys yield no new version, an empty version and
                        // empty notes; Convert.ToBoolean throws on an unconvertible value, and the
                        // outer catch swallows that.
                        bool hasNew = r != null && r.ContainsKey("hasNew") && Convert.ToBoolean(r["hasNew"]);
                        string ver = r != null && r.ContainsKey("version") ? Convert.ToString(r["version"]) : "";
                        string notes = r != null && r.ContainsKey("notes") ? Convert.ToString(r["notes"]) : "";
                        // The prompt needs both the flag and a non-empty version; it is posted to
                        // the window's dispatcher because this code runs off the UI thread. Yes
                        // opens the update dialog with true.
                        if (hasNew && !string.IsNullOrEmpty(ver)) {
                            w.Dispatcher.BeginInvoke((Action)delegate {
                                try {
                                    var rr = MessageBox.Show(w, "发现新版本 V" + ver + (notes.Length > 0 ? "\n\n" + notes : "") + "\n\n是否立即下载并安装？", "明川焊口标注", MessageBoxButton.YesNo, MessageBoxImage.Information);
                                    if (rr == MessageBoxResult.Yes) w.ShowUpdateDialog(true);
                                } catch { }
                            });
                        }
                    } catch { }
                });
            } catch { }
        }
    }
}
