/*
 * Runs one scripted recognition check on a PDF, then shuts the application down, writing
 * everything it prints to glmtime.log in the chain dump directory. Run opens the document in the
 * main window and waits for the annotation layer to get a real width. It then picks a mode from
 * the rect argument: inspect lists page geometry, goldrun records per-page recognition metrics to
 * JSON, goldcmp compares two such JSON files, rawcall sends the newest dumped image straight to
 * the client, and spanmath checks layer-to-page coordinate math. Any other value is read as a
 * fractional rectangle for a single recognition run. The recognition paths reach the panel's
 * non-public GlmRecognizeRectAsync by reflection and pump the dispatcher until its callback fires
 * or 150 s pass, and each mode ends by writing the log, closing the window and calling Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using TelsaTro.AppCore;
using TelsaTro.AppUi;

namespace TelsaTro
{
    /// <summary>
    /// 黄金图基准脚本（坐标偏差验证.md §6.3）：位图推流风格一键验收链路。
    /// 用法：<exe> --glmtime &lt;pdf&gt; &lt;rectX%,Y%,W%,H%&gt; [page] [cuts&lt;=0:全默认] [route=proxy|direct]
    /// 产物：chain-dump 目录\glmtime.log（PASS/FAIL）
    /// </summary>
    public static class GlmTimeProbe
    {
        /// <summary>
        /// Instance, non-public binding used to find the panel's private recognition method by
        /// name.
        /// </summary>
        private const BindingFlags NP = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Every exit path closes the window and shuts the WPF application down, so this must be
        /// the last thing the process does. The argument slots change meaning by mode: cutsStr
        /// carries the page list for goldrun, file A for goldcmp and the layer point for spanmath,
        /// while route carries the goldrun cuts and file B for goldcmp.
        /// </summary>
        public static void Run(MainWindow w, string pdfPath, string rectStr, int page, string cutsStr, string route)
        {
            // Process exit code: 0 for pass, 1 for any failure on the single-rect path; the log
            // footer repeats it.
            int code = 0;
            var sb = new StringBuilder();
            // Each message goes both to the console and to the buffer that becomes glmtime.log, so
            // the log matches what was printed.
            Action<string> L = s => { sb.AppendLine(s); Console.WriteLine(s); };
            try
            {
                // Set before OpenDocument so the variable is already present while the document
                // and view are being created.
                Environment.SetEnvironmentVariable("TALROLOR_UI_HEADLESS", "1");
                w.OpenDocument(Path.GetFullPath(pdfPath));
                var v = w.ActiveView;
                // A missing view jumps straight to writeLog with code 1 and skips every mode.
                if (v == null) { L("GLMTIME FAIL：打开失败"); code = 1; goto writeLog; }
                // 打开的视图首密封是 450px 无效态：等 Annos 布局出有效宽度再取坐标（GuiSmoke.OpenFixture 同款）
                for (int wGuard = 0; wGuard < 40 && v.Annos.ActualWidth < 100; wGuard++)
                { Dispatcher.CurrentDispatcher.Invoke(new Action(() => { }), DispatcherPriority.Background); Thread.Sleep(200); }
                // The layer has now either reached 100 px width or about 8 s (40 × 200 ms) have
                // passed; the wait does not fail on timeout. Each Background-priority Invoke lets
                // queued higher-priority dispatcher work, such as layout, run first.
                string fp = v.Doc.Path;
                // An empty route is logged as proxy, matching the single-rect path, where only
                // "direct" forces a direct connection.
                L("GLMTIME 打开=" + fp + " pages=" + v.Doc.PageCount + " route=" + (string.IsNullOrEmpty(route) ? "proxy" : route));

                // --glmtime pdf inspect：只列前 6 页的页几何（W/H/rot），不调用 GLM
                if (string.Equals(rectStr, "inspect", StringComparison.OrdinalIgnoreCase))
                {
                    // Caps the listing at six pages, so a 3-page document lists 3 pages and a
                    // 20-page one lists 6.
                    int inspN = Math.Min(6, v.Doc.PageCount);
                    for (int ip = 1; ip <= inspN; ip++)
                    {
                        var ig = v.Doc.PageInfo(ip);
                        L("GLMTIME inspect p" + ip + " W=" + ig.W + " H=" + ig.H + " rot=" + ig.Rot);
                    }
                    L("GLMTIME inspect done（几何取证，无 GLM 调用）");
                    // On normal completion this mode writes its own log and returns, so it does
                    // not reach writeLog; a failed write is ignored.
                    try { File.WriteAllText(Path.Combine(GlmChain.DumpDirOf(), "glmtime.log"), sb.ToString() + "EXIT code=0\n", new UTF8Encoding(false)); } catch { }
                    try { w.Close(); } catch { }
                    System.Windows.Application.Current.Shutdown(0);
                    return;
                }

                // --glmtime pdf goldrun <pages> <cuts>：逐页以泵区模板占比框跑 GlmRecognizeRectAsync（强制直连），
                // pages 支持 all / 单页列表 / 区间；cuts 为逗号分隔的 pt 切线。
                // 产物 _tmp\gold\<文件名>_<TALROLOR_GOLD_TAG>.json：ok/rows/cols/chars/ms/calls/cached 逐条
                if (string.Equals(rectStr, "goldrun", StringComparison.OrdinalIgnoreCase))
                {
                    // In goldrun the cuts argument slot carries the page selection; null or "all"
                    // selects every page.
                    string gpages = cutsStr ?? "all";
                    int gPageCount = v.Doc.PageCount;
                    var gList = new List<int>();
                    if (string.IsNullOrEmpty(gpages) || gpages == "all")
                    {
                        for (int gi = 1; gi <= gPageCount; gi++) gList.Add(gi);
                    }
                    else
                    {
                        // 支持 1,2,3,7 单页列表 / 1-6 闭区间 / 1-3,7-9 混合。"3-XX"=3 到 XX 页（CAD 错开号幽灵页过滤）
                        foreach (string tok in gpages.Split(new char[] { ',', '，' }))
                        {
                            string t = tok.Trim();
                            // Both '-' and '~' mark ranges, and a mark counts only after the first
                            // character. So "-2" goes to the single-page branch, where TryParse
                            // yields -2 and the bounds check drops it.
                            int dash = t.IndexOfAny(new char[] { '-', '~' });
                            if (dash > 0)
                            {
                                int ga, gb;
                                // Ranges are clamped to 1..PageCount: with 5 pages, "3-10" adds 3,
                                // 4, 5 and "0-2" adds 1, 2, while a reversed range like "5-3" adds
                                // nothing.
                                if (int.TryParse(t.Substring(0, dash), out ga) && int.TryParse(t.Substring(dash + 1), out gb))
                                    for (int ge = Math.Max(1, ga); ge <= Math.Min(gPageCount, gb); ge++) gList.Add(ge);
                            }
                            else
                            {
                                int gp;
                                // Single pages outside 1..PageCount are dropped silently; with 5
                                // pages, "1,7" yields only page 1.
                                if (int.TryParse(t, out gp) && gp >= 1 && gp <= gPageCount) gList.Add(gp);
                            }
                        }
                        // If every token was unusable, the run still covers page 1 instead of an
                        // empty list.
                        if (gList.Count == 0) gList.Add(1);
                    }
                    // 去重（多行区间 / 多个单页有重叠时避免网络重跑同一页）
                    gList = gList.Distinct().ToList();
                    // Cuts come from the route slot and are parsed only when it contains a comma,
                    // so a lone value like "300" is ignored and the run goes without cuts. Any
                    // non-numeric piece makes double.Parse throw into the outer catch.
                    double[] gcuts = null;
                    if (!string.IsNullOrEmpty(route) && route.IndexOf(',') >= 0)
                    {
                        string[] gp = route.Split(new char[] { ',' });
                        gcuts = new double[gp.Length];
                        for (int gi = 0; gi < gp.Length; gi++) gcuts[gi] = double.Parse(gp[gi]);
                    }
                    var gp2 = w.RecogPanel;
                    gp2.Attach(v);
                    // Direct connection is forced for every goldrun page, whatever the route
                    // argument says.
                    gp2.GlmChain.Client.ForceDirect = true;
                    // The recognition method is found by name through reflection. If it is
                    // missing, the mode only logs this and still exits with code 0.
                    System.Reflection.MethodInfo gm = gp2.GetType().GetMethod("GlmRecognizeRectAsync", NP);
                    if (gm == null) { L("GOLDRUN FAIL：未找到 GlmRecognizeRectAsync"); }
                    else
                    {
                        var entries = new List<Dictionary<string, object>>();
                        L("GOLDRUN pages=" + gList.Count + " cuts=" + (gcuts != null ? gcuts.Length : 0)
                          + "（泵区模板占比框）");
                        foreach (int gp in gList)
                        {
                            // Each page gets a rectangle built from its own geometry, so pages of
                            // different sizes get proportionally scaled boxes.
                            var gpi = v.Doc.PageInfo(gp);
                            // 泵区模板占比框：x=0.6757*W,y=0.0329*H,
                            // w=0.2956*W,h=0.7396*H（220.3×628.7 pt，≥4pt，tallRatio≥2.5 → 整图直送+cuts）。
                            // 原「统一占比框」x1=0.674 起在第 5 页切穿标题格→幻觉横线 126 次（验收 01-recog-l1.txt 实证）
                            double[] grect = new double[] { Math.Round(0.6757 * gpi.W, 1), Math.Round(0.0329 * gpi.H, 1),
                                Math.Round(0.2956 * gpi.W, 1), Math.Round(0.7396 * gpi.H, 1) };
                            // The result and the done flag are declared inside the loop, so each
                            // page starts unset; the callback fills them and the wait loop reads
                            // them.
                            TelsaTro.AppCore.GlmChainResult gr = null;
                            bool gdone = false;
                            // The timer starts before the invoke, so the recorded ms covers the
                            // call's synchronous part plus the waiting.
                            long gms = Environment.TickCount;
                            Action<TelsaTro.AppCore.GlmChainResult> gw = r2 => { gr = r2; gdone = true; };
                            // Arguments follow the method's parameter order: page number, rect in
                            // points as x, y, width, height, the cuts or null, and the completion
                            // callback.
                            gm.Invoke(gp2, new object[] { gp, grect, gcuts, gw });
                            var gs = Stopwatch.StartNew();
                            while (!gdone && gs.ElapsedMilliseconds < 150000) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(50));
                            // A page that does not finish within 150 s ends the whole loop; pages
                            // already measured are still written to the JSON below.
                            if (!gdone) { L("GOLDRUN p" + gp + " 超时"); break; }
                            long gms2 = Environment.TickCount - gms;
                            // A null result or null Rows counts as zero rows, so the entry records
                            // ok=false with rows 0.
                            var grows = (gr != null && gr.Rows != null) ? gr.Rows : new List<string[]>();
                            // cols is the widest row and chars the summed length of non-null
                            // cells; e.g. rows ["ab","c"] and ["defg"] give cols 2 and chars 7.
                            int gcols = 0, gchars = 0;
                            foreach (var rr in grows)
                            {
                                if (rr.Length > gcols) gcols = rr.Length;
                                foreach (var cc2 in rr) if (cc2 != null) gchars += cc2.Length;
                            }
                            // ok needs both the result's Ok flag and at least one row; calls is -1
                            // and err is "null-res" when no result object came back.
                            entries.Add(new Dictionary<string, object> {
                                { "page", gp }, { "ok", gr != null && gr.Ok && grows.Count > 0 },
                                { "rows", grows.Count }, { "cols", gcols }, { "chars", gchars },
                                { "ms", gms2 }, { "calls", gr != null ? gr.HttpCalls : -1 },
                                { "cached", gr != null && gr.Cached }, { "err", gr == null ? "null-res" : (gr.Error ?? "") } });
                            L("GOLDRUN p" + gp + " ok=" + (gr != null && gr.Ok && grows.Count > 0) + " rows="
                              + grows.Count + " cols=" + gcols + " chars=" + gchars + " ms=" + gms2
                              + " calls=" + (gr != null ? gr.HttpCalls : -1) + " cache=" + (gr != null && gr.Cached));
                        }
                        // 结果落 exe 目录 _tmp\gold\，文件名带 TALROLOR_GOLD_TAG（缺省 baseline）
                        string goldDir2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_tmp", "gold");
                        // A failure to create the folder is ignored here; the WriteAllText below
                        // would then throw into the outer catch, which jumps to writeLog with code
                        // 1.
                        try { Directory.CreateDirectory(goldDir2); } catch { }
                        // An unset TALROLOR_GOLD_TAG gives the name <pdf>_baseline.json. Reusing a tag
                        // overwrites the earlier file.
                        string goldTag = Environment.GetEnvironmentVariable("TALROLOR_GOLD_TAG") ?? "baseline";
                        string goldFile = Path.Combine(goldDir2,
                            Path.GetFileNameWithoutExtension(v.Doc.Path) + "_" + goldTag + ".json");
                        // MaxJsonLength is raised to int.MaxValue so the serializer's default size
                        // limit does not reject large entry lists.
                        File.WriteAllText(goldFile, new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                            .Serialize(new Dictionary<string, object> { { "file", v.Doc.Path }, { "entries", entries } }),
                            new UTF8Encoding(false));
                        L("GOLDRUN done → " + goldFile);
                    }
                    // Normal completion of goldrun exits with code 0 even after a timeout or a
                    // missing method; the outcome is in the log text and the JSON.
                    try { File.WriteAllText(Path.Combine(GlmChain.DumpDirOf(), "glmtime.log"), sb.ToString() + "EXIT code=0\n", new UTF8Encoding(false)); } catch { }
                    try { w.Close(); } catch { }
                    System.Windows.Application.Current.Shutdown(0);
                    return;
                }

                // --glmtime pdf goldcmp=A.json route=B.json：黄金图双轨差异比对（spec §19.5③）
                // 两份 goldrun JSON 同页号逐页对比：ok 不退化（A ok=true 页 B 必须也 ok）/ rows≥/ cols≥/ chars≥ /
                // ms≤110% / A.cached 则 B.cached。
                // 用法：--glmtime pdf goldcmp=%TEMP%\cuda.json route=%TEMP%\vulkan.json
                if (string.Equals(rectStr, "goldcmp", StringComparison.OrdinalIgnoreCase))
                {
                    var jsCmp = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    // A comes from the cuts slot and B from the route slot, so their order on the
                    // command line decides which file is the reference.
                    string fileA = cutsStr, fileB = route;
                    bool ok = true;
                    if (!File.Exists(fileA) || !File.Exists(fileB))
                    { L("GOLDCMP FAIL：文件缺失 " + fileA + " / " + fileB); ok = false; }
                    else
                    {
                        // The top-level JSON must be an object with an entries array whose items
                        // carry a page key; duplicate page numbers in one file make ToDictionary
                        // throw into the outer catch.
                        var ja = (Dictionary<string, object>)jsCmp.DeserializeObject(File.ReadAllText(fileA));
                        var jb = (Dictionary<string, object>)jsCmp.DeserializeObject(File.ReadAllText(fileB));
                        var A = ((System.Collections.IEnumerable)ja["entries"]).Cast<Dictionary<string, object>>().ToDictionary(x => Convert.ToInt32(x["page"]));
                        var B = ((System.Collections.IEnumerable)jb["entries"]).Cast<Dictionary<string, object>>().ToDictionary(x => Convert.ToInt32(x["page"]));
                        int pass = 0, fail = 0;
                        // Only pages present in A are checked, in page order; extra pages in B are
                        // ignored.
                        foreach (var kv in A.OrderBy(x => x.Key))
                        {
                            if (!B.ContainsKey(kv.Key)) { L("GOLDCMP p" + kv.Key + " FAIL：B 缺页"); fail++; ok = false; continue; }
                            var a = kv.Value; var b = B[kv.Key];
                            bool aOk = Convert.ToBoolean(a["ok"]), bOk = Convert.ToBoolean(b["ok"]);
                            int ar = Convert.ToInt32(a["rows"]), br = Convert.ToInt32(b["rows"]);
                            int ac = Convert.ToInt32(a["cols"]), bc = Convert.ToInt32(b["cols"]);
                            int ach = Convert.ToInt32(a["chars"]), bch = Convert.ToInt32(b["chars"]);
                            long ams = Convert.ToInt64(a["ms"]), bms = Convert.ToInt64(b["ms"]);
                            // 「退化」判定：A ok=true 但 B ok=false；B ok 时 rows/cols/chars 下降或 ms 超 A 的 110%（不含 A ms=0）；A 命中 cache 而 B 没命中
                            bool dropR = aOk && !bOk; bool dropC = bOk && (br < ar || bc < ac || bch < ach);
                            // The time limit is 10% over A: with A ms=1000, B may take up to 1100,
                            // so 1150 fails; A ms=0 disables the check.
                            bool dropT = bOk && ams > 0 && bms > ams * 1.1;
                            // A page cached in A must also be cached in B; a page cached in B but
                            // not in A does not matter.
                            bool cacheMiss = Convert.ToBoolean(a["cached"]) && !Convert.ToBoolean(b["cached"]);
                            bool bad = dropR || dropC || dropT || cacheMiss;
                            if (bad)
                            {
                                L("GOLDCMP p" + kv.Key + " FAIL A(rows=" + ar + " cols=" + ac + " ch=" + ach + " ms=" + ams + " cache=" + a["cached"] + ") B(rows=" + br + " cols=" + bc + " ch=" + bch + " ms=" + bms + " cache=" + b["cached"] + ")");
                                fail++; ok = false;
                            }
                            else { pass++; }
                        }
                        L("GOLDCMP done pass=" + pass + " fail=" + fail);
                    }
                    // The exit code follows the comparison: 1 if any page failed or a file was
                    // missing, otherwise 0.
                    try { File.WriteAllText(Path.Combine(GlmChain.DumpDirOf(), "glmtime.log"), sb.ToString() + "EXIT code=" + (ok ? 0 : 1) + "\n", new UTF8Encoding(false)); } catch { }
                    try { w.Close(); } catch { }
                    System.Windows.Application.Current.Shutdown(ok ? 0 : 1);
                    return;
                }

                // --glmtime pdf rawcall：最小网络验证（台账 §17）：取最近 dump 的 03-send.jpg → base64 →
                // RecognizeImage(image_base64=) → 原始响应 content 前 3KB，绕过整条识别链
                if (string.Equals(rectStr, "rawcall", StringComparison.OrdinalIgnoreCase))
                {
                    string dumpDir0 = GlmChain.DumpDirOf();
                    // Only files matching 03-send*.jpg are considered, newest last-write time
                    // first, and only the first is sent.
                    string[] sends = Directory.Exists(dumpDir0)
                        ? Directory.GetFiles(dumpDir0, "03-send*.jpg").OrderByDescending(f => File.GetLastWriteTimeUtc(f)).ToArray()
                        : new string[0];
                    if (sends.Length == 0) { L("RAWCALL FAIL：无 03-send dump"); }
                    else
                    {
                        L("RAWCALL 送图=" + Path.GetFileName(sends[0]) + "（" + new FileInfo(sends[0]).Length + "B）");
                        // The whole image file is read and base64-encoded, then passed to
                        // RecognizeImage with null as the second argument.
                        string imgB64 = Convert.ToBase64String(File.ReadAllBytes(sends[0]));
                        var wpR = w.RecogPanel; wpR.Attach(v);
                        var respR = wpR.GlmChain.Client.RecognizeImage(imgB64, null);
                        var jsR = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                        string rText = jsR.Serialize(respR);
                        // The serialized response is cut to 3000 characters plus an ellipsis to
                        // keep the log line bounded.
                        L("RAWCALL resp(len=" + rText.Length + ")=" + (rText.Length > 3000 ? rText.Substring(0, 3000) + "…" : rText));
                        // 打印 content 原文
                        try
                        {
                            // The content field is printed in full separately, so the truncation
                            // above does not hide the reply text.
                            if (respR != null && respR.ContainsKey("content") && respR["content"] != null)
                                L("RAWCALL md=" + Convert.ToString(respR["content"]));
                        }
                        catch { }
                    }
                    L("RAWCALL done");
                    try { File.WriteAllText(Path.Combine(GlmChain.DumpDirOf(), "glmtime.log"), sb.ToString() + "EXIT code=0\n", new UTF8Encoding(false)); } catch { }
                    try { w.Close(); } catch { }
                    System.Windows.Application.Current.Shutdown(0);
                    return;
                }

                // --glmtime pdf spanmath：直测 SpanMathRectAsync 的页内坐标（第三十八讲补遗 ③b，框选框 65pt 偏右假说）
                // 用法：--glmtime <pdf> spanmath cuts=<layerX>,<layerY>（图层坐标 dip，层自重算时传 -1,-1）
                if (string.Equals(rectStr, "spanmath", StringComparison.OrdinalIgnoreCase))
                {
                    // Default layer point used when no argument is given. If parsing fails after x
                    // was read, x keeps its parsed value and y keeps 24.
                    double lx = 783, ly = 24;
                    try { var ssm = (cutsStr ?? "783,24").Split(','); lx = double.Parse(ssm[0]); ly = double.Parse(ssm[1]); } catch { }
                    L("SPANMATH 目标层点=(" + lx + "," + ly + ")");
                    // 只要连续模式：跨页定位测试先切连续（本地态，合同工具不得写设置快照）
                    v.SetMode(ViewMode.Continuous);
                    for (int smw = 0; smw < 40; smw++) { GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(100)); }
                    L("SPANMATH mode=" + v.Doc.View.Mode + " layer=" + Math.Round(v.Annos.ActualWidth) + "x" + Math.Round(v.Annos.ActualHeight) + " zoom=" + v.Doc.View.Zoom + " locate=" + (v.Annos.LocatePage != null));
                    // LocatePage is a delegate on the layer; if it is not set, no coordinates are
                    // computed.
                    if (v.Annos.LocatePage == null) { L("SPANMATH FAIL：spanning 委托未挂"); }
                    else
                    {
                        int smPg = v.Annos.LocatePage(lx, ly);
                        double pl = v.Annos.PageLeftDip(smPg), pt0 = v.Annos.PageTopDip(smPg);
                        // Offsets are measured from the located page's top-left corner, in layer
                        // dips.
                        double relDip = lx - pl, relDip2 = ly - pt0;
                        // 我的公式：pt = relDip * DpiScale / zoom * scale
                        double smScale2 = (v.Session != null && v.Session.Scale > 0) ? v.Session.Scale : 1.0;
                        // Zoom is floored at 0.01 so the division never divides by zero.
                        double ptX = relDip * v.Annos.DpiScale / Math.Max(0.01, v.Doc.View.Zoom) * smScale2;
                        double ptY = relDip2 * v.Annos.DpiScale / Math.Max(0.01, v.Doc.View.Zoom) * smScale2;
                        // Dividing by the scale undoes the multiply, so pureX = relDip * DpiScale
                        // / zoom; e.g. relDip 100, DpiScale 1.25 and zoom 1.5 give 83.3 pt.
                        double pureX = ptX / smScale2;   // 去掉 scale 后的页内 pt
                        double pureY = ptY / smScale2;
                        L("SPANMATH page=" + smPg + " pageLeft=" + Math.Round(pl, 1) + "," + Math.Round(pt0, 1)
                           + " rel=" + Math.Round(relDip, 1) + "," + Math.Round(relDip2, 1)
                           + " pt=" + Math.Round(pureX, 1) + "," + Math.Round(pureY, 1)
                           + "（模板框左上应 ≈805,27）");
                    }
                    L("SPANMATH done");
                    try {
                        string dir3 = TelsaTro.AppCore.GlmChain.DumpDirOf();
                        File.WriteAllText(Path.Combine(dir3, "glmtime.log"), sb.ToString() + "EXIT code=0\n", new UTF8Encoding(false));
                    } catch { }
                    try { w.Close(); } catch { }
                    System.Windows.Application.Current.Shutdown(0);
                    return;
                }

                // The rect is four fractions of page width and height, in the order x, y, w, h;
                // e.g. "0.5,0.1,0.2,0.6" on a 1000×800 page becomes [500, 80, 200, 480] points.
                string[] rp = rectStr.Split(',');
                // Fewer than four parts fail with code 1, while extra parts are ignored;
                // non-numeric parts make double.Parse throw into the catch.
                if (rp.Length < 4) { L("GLMTIME FAIL：rect 格式应为 rx,ry,rw,rh"); code = 1; goto writeLog; }
                double rx = double.Parse(rp[0]), ry = double.Parse(rp[1]), rw = double.Parse(rp[2]), rh = double.Parse(rp[3]);
                // Page numbers below 1 are raised to 1; a page above PageCount goes to PageInfo
                // unchanged.
                if (page < 1) page = 1;
                // 页大见页几何（布局开关/旋转下 PageInfo 给的是屏显坐标，视图的单一事实源）
                var pgi = v.Doc.PageInfo(page);
                double pageW = pgi.W, pageH = pgi.H; double rot = pgi.Rot;
                L("GLMTIME pageInfo W=" + pageW + " H=" + pageH + " rot=" + rot
                   + " annoLayer=" + Math.Round(v.Annos.ActualWidth) + "x" + Math.Round(v.Annos.ActualHeight) + " viewZoom=" + v.Doc.View.Zoom);
                double[] rectPt = new double[] { Math.Round(rx * pageW, 1), Math.Round(ry * pageH, 1), Math.Round(rw * pageW, 1), Math.Round(rh * pageH, 1) };
                // tallRatio is height over width of the point rectangle, 480/200 = 2.4 in the
                // example above, and 0 when the width rounds to 0.
                L("GLMTIME page=" + page + " pageSize=" + pageW + "x" + pageH + " rectPt=[" + string.Join(",", rectPt) + "] tallRatio=" + (rectPt[2] > 0 ? Math.Round(rectPt[3] / rectPt[2], 2) : 0));
                double[] cutsPt = null;
                // Cuts are optional, and an empty value leaves cutsPt null; values are used as
                // given, in points.
                if (!string.IsNullOrEmpty(cutsStr))
                {
                    string[] cp = cutsStr.Split(','); cutsPt = new double[cp.Length];
                    for (int i = 0; i < cp.Length; i++) cutsPt[i] = double.Parse(cp[i]);
                    L("GLMTIME cutsPt=[" + string.Join(",", cutsPt) + "]");
                }
                var p = w.RecogPanel; p.Attach(v);
                // Only "direct" in any letter case forces a direct connection; any other value,
                // including empty, keeps the client's default route.
                bool direct = string.Equals(route, "direct", StringComparison.OrdinalIgnoreCase);
                // ForceDirect 在调用前设置
                if (direct) p.GlmChain.Client.ForceDirect = true;
                // 诊断日志：客户端日志转入本探针输出
                p.GlmChain.Client.Log = s => L("GLMTIME cl " + s);

                // swChain is stopped inside the completion callback, so chainMs runs from the
                // invoke to the callback, without the wait loop's polling delay.
                var swChain = Stopwatch.StartNew();
                TelsaTro.AppCore.GlmChainResult res = null; bool doneFlag = false;
                Action<TelsaTro.AppCore.GlmChainResult> doneCb = r => { swChain.Stop(); res = r; doneFlag = true; };
                MethodInfo m = p.GetType().GetMethod("GlmRecognizeRectAsync", NP);
                if (m == null) { L("GLMTIME FAIL：未找到 GlmRecognizeRectAsync"); code = 1; goto writeLog; }
                // The invoke returns before recognition finishes; the result arrives only through
                // doneCb.
                m.Invoke(p, new object[] { page, rectPt, cutsPt, doneCb });
                // 异步主线程投递（同 RunCompat 泵法）
                var sw = Stopwatch.StartNew();
                while (!doneFlag && sw.ElapsedMilliseconds < 150000) GuiSmoke.PumpFor(TimeSpan.FromMilliseconds(50));
                // A timeout sets code 1 and skips all result reporting.
                if (!doneFlag) { L("GLMTIME FAIL：识别超时 150s"); code = 1; goto writeLog; }

                // LastHttpStatus is read after completion, so it shows the client's most recent
                // request.
                L("GLMTIME chainMs=" + swChain.ElapsedMilliseconds + " httpStatus=" + p.GlmChain.Client.LastHttpStatus + " route=" + (direct ? "direct" : "proxy"));
                if (res == null) { L("GLMTIME FAIL：无结果"); code = 1; }
                else
                {
                    int rows = res.Rows != null ? res.Rows.Count : 0;
                    // cols here counts the widest row and is separate from res.Cols, which the
                    // next GLMTIME line reports.
                    int cols = 0, chars = 0;      // 列数 / 总字符数（goldline 取证用，铁律 #0 前置）
                    if (res.Rows != null)
                    {
                        foreach (var rr in res.Rows)
                        {
                            if (rr != null && rr.Length > cols) cols = rr.Length;
                            if (rr != null) foreach (var cc in rr) if (cc != null) chars += cc.Length;
                        }
                    }
                    // The GOLDLINE line uses the same ok rule and counters as the goldrun entries,
                    // so a single run can be compared with goldrun JSON.
                    L("GOLDLINE page=" + page + " ok=" + (res.Ok && rows > 0) + " rows=" + rows
                      + " cols=" + cols + " chars=" + chars + " ms=" + swChain.ElapsedMilliseconds
                      + " calls=" + res.HttpCalls + " cached=" + res.Cached);
                    L("GLMTIME ok=" + res.Ok + " rows=" + rows + " httpCalls=" + res.HttpCalls + " tokens=" + res.Tokens + " cached=" + res.Cached + " cols=" + res.Cols + " colShort=" + res.ColShort + " note=" + res.Note + (string.IsNullOrEmpty(res.Error) ? "" : " error=" + res.Error));
                    // Only the first three rows are echoed, with cells joined by " | ".
                    if (res.Rows != null) for (int i = 0; i < Math.Min(3, res.Rows.Count); i++) L("GLMTIME row" + i + "=[" + string.Join(" | ", res.Rows[i]) + "]");
                    // Passing needs Ok, at least one row and no more than two HTTP calls; e.g.
                    // rows=12 with 3 calls fails.
                    bool pass = res.Ok && rows > 0 && res.HttpCalls <= 2;
                    L(pass ? "GLMTIME PASS：rows>0 且 httpCalls≤2（切段默认关生效，整图直送为主）" : "GLMTIME FAIL：rows=" + rows + " httpCalls=" + res.HttpCalls + "（≥3=切段路径回归）");
                    if (!pass) code = 1;
                }
            }
            catch (Exception ex) { L("GLMTIME FAIL：异常 " + ex.Message); code = 1; }

            // 落日志（chain-dump 目录：记 PASS·FAIL）
            writeLog:
            try
            {
                // Reached by falling through from the single-rect path, or by goto on early
                // failures and exceptions; the footer records the final code.
                string dir = GlmChain.DumpDirOf();
                File.WriteAllText(Path.Combine(dir, "glmtime.log"), sb.ToString() + "EXIT code=" + code + "\n", new UTF8Encoding(false));
            }
            catch { }
            // Close errors are swallowed so that Shutdown is reached with the computed code.
            try { w.Close(); } catch { }
            System.Windows.Application.Current.Shutdown(code);
        }
    }
}
