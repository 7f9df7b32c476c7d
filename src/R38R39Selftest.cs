/*
 * Runs a self-test of reopening an already annotated PDF and saving it again, writing each check
 * as an [OK] or [FAIL] line to a caller-supplied sink and counting failures in shared static
 * state. Run resolves the workspace and case directories, then runs a mock pass and a real-kernel
 * pass. Each pass works on a copy: it loads existing welds into an AnnotationSession through
 * AnnoLoader, adds and removes welds, saves with SaveService and asserts the annotation counts.
 * The real pass also reads back the single marker tag in the file tail. Run must be called first,
 * because it sets the sink, paths and counter that every other method reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Diagnostics;
using TelsaTro.TalrolorClients;
using TelsaTro.AppCore;

namespace TelsaTro {

    /// <summary>
    /// R38/R39 修补段自检：
    ///   ① 已标注页加入不丢既有注释 —
    ///      打开 = 借 AnnoLoader 把既有注释装入编辑模型（页坐标→显示坐标）；保存 = SaveService 把模型
    ///      交给后端（mock/real）；旧焊口编号/气泡/接 #/W 原样不动；新焊口 HK 编号不撞既有号。
    ///   ② marker 尾标记落盘：保存后尾部含 %SoltaRexAnnotationData: 的 tag，marker JSON 读回
    ///      annotations 数 = 当前模型数、_deltaBase 字段齐备、_cleanBase 合理（0 &lt; cleanBase &lt; 文件长）；
    ///      连续保存仍恒 1 个 marker。
    /// 一律临时副本上测，不污染真文档。
    /// </summary>
    public static class R38R39Selftest {
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so that large pdftools outputs and marker
        /// payloads deserialize instead of hitting the serializer's default length limit.
        /// </summary>
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        const string CaseId = "20261122-前端原生全量重写";
        /// <summary>
        /// The sink, the failure counter and the paths are static and are reset by every Run, so
        /// all runs in one process share them.
        /// </summary>
        static Action<string> line;
        static int fails;
        static string wsRoot, caseDir, tmpDir;
        static void L(string s) { line(s); }
        /// <summary>
        /// Ok is the only place a check is counted. Each pass copies fails into f0 at its start and
        /// reports PASS only if the counter has not moved since.
        /// </summary>
        static void Ok(bool cond, string what) {
            L("  " + (cond ? "[OK] " : "[FAIL] ") + what);
            if (!cond) fails++;
        }

        /// <summary>
        /// Returns true only when no check failed. An exception in either pass is logged and
        /// counted as one failure, so the real pass still runs after the mock pass throws.
        /// </summary>
        public static bool Run(Action<string> lineSink, string tmp, string ws) {
            line = lineSink; fails = 0;
            wsRoot = ws; tmpDir = tmp; caseDir = null;
            if (!string.IsNullOrEmpty(wsRoot)) {
                // The environment variable overrides the case directory only when it names an
                // existing directory. Otherwise the path under wsRoot is used, and if that path is
                // also absent, caseDir becomes null.
                string h = Environment.GetEnvironmentVariable("TALROLOR_CASE_DIR");
                caseDir = !string.IsNullOrEmpty(h) && Directory.Exists(h) ? h
                    : Path.Combine(wsRoot, ".tang", "cases", CaseId);
                if (!Directory.Exists(caseDir)) caseDir = null;
            }
            L("[8b] R38R39（结案修补：已标注页合并既有注释 + marker 尾标记落盘）");
            // A missing workspace root, case directory or temp directory counts as one failure and
            // ends the run before either pass starts.
            if (string.IsNullOrEmpty(wsRoot) || caseDir == null || string.IsNullOrEmpty(tmpDir)) {
                L("  [FAIL] 工作区根/案卷目录/临时目录定位失败"); fails++; return false;
            }
            string kernelBin = Path.Combine(wsRoot, "weld-project", "bin");
            try { R38Mock(kernelBin); } catch (Exception ex) { L("  [FAIL] R38-mock 异常: " + ex.ToString()); fails++; }
            try { R38R39Real(kernelBin); } catch (Exception ex) { L("  [FAIL] R38/R39-real 异常: " + ex.ToString()); fails++; }
            L(fails == 0 ? "  R38R39 PASS" : ("  R38R39 FAIL：" + fails + " 项"));
            return fails == 0;
        }

        /// <summary>
        /// [R38-mock 既有注释装入编辑模型 + 保存载荷断言]。
        /// 打开即把文件注释装入编辑模型（AnnoLoader）；旧焊口编号/气泡原样；新焊口 HK 不撞既有号；
        /// 保存后：旧注释原样回写 + 新焊口注释落地。
        /// </summary>
        static void R38Mock(string kernelBin) {
            int f0 = fails;
            L("  R38-mock 既有注释装入编辑模型 + 保存载荷断言（旧注释原样回写）");
            string pdf = Path.Combine(tmpDir, "r38m.pdf");
            // Writes a minimal PDF skeleton with a header, one empty object, a trailer and %%EOF
            // so the path exists. The mock clients supply the annotations themselves.
            File.WriteAllBytes(pdf, Encoding.ASCII.GetBytes(
                "%PDF-1.4\n%âãÏÓ\n1 0 obj\n<<>>\nendobj\ntrailer\n<<>>\nstartxref\n0\n%%EOF\n"));
            using (var annot = new PdfAnnotMockClient()) using (var core = new PdfCoreMockClient()) {
                var s = new AnnotationSession { PageCount = 3 };
                // LoadInto returns the number of welds it placed in the session. The mock client
                // is expected to yield two, W1 and W2.
                int n = AnnoLoader.LoadInto(s, pdf, 3, annot, null, null, false);
                Ok(n == 2, "打开文档载入既有焊口 " + n + " 个（mock 默认 2 焊口）");
                var w1 = s.FindAnno("W1"); var w2 = s.FindAnno("W2");
                Ok(w1 != null && w2 != null, "载入焊口 id 保持原样（W1/W2，不重排）");
                Ok(w1 != null && w1.HasLeader && w1.Num == "1" && w1.Prefix == "HK"
                    && Math.Abs(w1.BubbleX - 120) < 0.01 && Math.Abs(w1.BubbleY - 700) < 0.01,
                    "载入焊口字段回读（W1：编号 HK/1、气泡 (120,700)、有引线；页坐标→显示坐标往返无损）");
                Ok(w1 != null && w1.UniqueCode == "HK0001" && w2 != null && w2.UniqueCode == "HK0002",
                    "HK 编号恢复（HK0001/HK0002，由编号标签反推）");
                // Opening through the core client fills the kernel store. There, each weld's
                // annotations are grouped under the name "TALROLOR_" plus the weld id.
                core.Open(pdf, 0);
                Ok(core.Kernel.Store.ByName("TALROLOR_W1").Count == 3 && core.Kernel.Store.ByName("TALROLOR_W2").Count == 2,
                    "打开即把文件既有注释装入注释库（W1×3 + W2×2 = 5）");
                // 新焊口（HK 自动编号：既有 HK0001/0002 不撞 → HK0003）
                var a3 = s.AddWeld(1, 400, 300, 320, 260);
                Ok(a3.UniqueCode == "HK0003", "HK 自动编号跳过已有号（新焊口=HK0003）");
                var svc = new SaveService();
                // Save returns a dictionary. The assertions read ok, backend, mode and marker from
                // it, and ok is judged by Truthy.
                var res = svc.Save(core, pdf, s, 0, tmpDir);
                Ok(Truthy(res, "ok") && Convert.ToString(res["backend"]) == "mock",
                    "保存 ok（mode=" + res["mode"] + " marker=" + res["marker"] + "B）");
                var st = core.Kernel.Store;
                var l1 = st.ByName("TALROLOR_W1"); var l2 = st.ByName("TALROLOR_W2"); var l3 = st.ByName("TALROLOR_" + a3.Id);
                Ok(l1.Count == 3 && l2.Count == 2 && l3.Count == 3,
                    "保存后：旧注释原样回写（W1×3/W2×2 不丢）+ 新焊口 3 注释（共 " + st.Page(0).Count + " 条）");
                Ok(l1.Any(a => a.Subtype == "FreeText" && a.Contents == "HK1") &&
                   l1.Any(a => a.Subtype == "Circle") && l1.Any(a => a.Subtype == "Ink") &&
                   l2.Any(a => a.Subtype == "FreeText" && a.Contents == "HK2"),
                   "旧注释内容/类型不变（W1 CT 三件套、W2 CT 标签）");
                // The circle's centre is the midpoint of its Rect corners. For example, a rect of
                // (110,690,130,710) gives (120,700), the bubble position asserted for W1.
                var cir = l1.First(a => a.Subtype == "Circle");
                double cx = (cir.Rect[0] + cir.Rect[2]) / 2, cy = (cir.Rect[1] + cir.Rect[3]) / 2;
                Ok(Math.Abs(cx - 120) < 0.01 && Math.Abs(cy - 700) < 0.01, "旧注释位置不变（W1 气泡中心 (120,700)）");
            }
            L("  R38-mock " + (fails == f0 ? "PASS" : "FAIL"));
        }

        /// <summary>
        /// [R38/R39-real] 113001 副本：打开载入 → 加 1 带引线（期望 104）→ 连存两次 → 加无引线（期望 106）→ 回收。
        /// 每步 save → pdftools annots 计数断言；R39 marker 尾标记断言。
        /// 产物（标注件）落案卷 _verify\波2\，源文件不动。环境项：内核租约不可续 → SKIP（非产品回归）。
        /// </summary>
        static void R38R39Real(string kernelBin) {
            int f0 = fails;
            L("  R38/R39-real 113001 副本（第 1 页 68 旧注释）：加 1 带引线 → 104；连存仍 104；加无引线 → 106；删回收 → 104 → 101");
            string src = Path.Combine(caseDir, "素材", "113001.pdf");
            if (!File.Exists(src)) { Ok(false, "案卷素材缺: " + src); return; }
            string outDir = Path.Combine(caseDir, "_verify", "波2");
            Directory.CreateDirectory(outDir);
            string pdf = Path.Combine(outDir, "113001-R38R39.pdf");
            // Overwrites any earlier output with a fresh copy, so every run starts from the
            // source's 101 annotations.
            File.Copy(src, pdf, true);
            bool haveKernel = File.Exists(Path.Combine(kernelBin, "pdfcore.exe")) && File.Exists(Path.Combine(kernelBin, "pdfannot_srv.exe"));
            if (!haveKernel) { Ok(false, "内核缺失: " + kernelBin); return; }
            // 内核租约先决：已绿 → 直接过；否则有令牌时现场续租一次。
            bool leaseOk = false;
            try {
                // The lease counts as valid when ok is truthy and leaseOk is either absent or
                // truthy. An exception from either check leaves leaseOk false.
                var kst = LicenseCenter.KernelStatusFresh();
                leaseOk = kst != null && LicenseCenter.Truthy(kst, "ok")
                    && (!kst.ContainsKey("leaseOk") || LicenseCenter.Truthy(kst, "leaseOk"));
            } catch { }
            // A refresh is attempted only when a token is stored, and the status is then checked
            // again by the same rule.
            if (!leaseOk && !string.IsNullOrEmpty(LicenseCenter.State.Token)) {
                try {
                    LicenseCenter.HttpHook = null;
                    LicenseCenter.Refresh(false);
                    var kst = LicenseCenter.KernelStatusFresh();
                    leaseOk = kst != null && LicenseCenter.Truthy(kst, "ok")
                        && (!kst.ContainsKey("leaseOk") || LicenseCenter.Truthy(kst, "leaseOk"));
                } catch { }
            }
            // Skipping does not increment fails, so this pass then reports nothing further and
            // does not fail the run.
            if (!leaseOk) { L("  [SKIP] R38/R39-real：内核租约不可续（无令牌或离线），真后端保存会被授权闸拦截；本段跳过（环境项，非产品回归）"); return; }

            using (var annot = new PdfAnnotRealClient(kernelBin))
            using (var core = new PdfCoreRealClient(kernelBin)) {
                var s = new AnnotationSession();
                string why;
                // If opening fails after all retries, the page count falls back to 3 and
                // diagnostics are logged, but loading is still attempted.
                var opened = RealOpenWithRetry(annot, pdf, kernelBin, out why);
                int pages = opened != null && opened.ContainsKey("pages") ? Convert.ToInt32(opened["pages"]) : 3;
                if (opened == null) { L("  [诊断] annot 打开失败: " + why + "；存活 pdfannot_srv=" + LiveKernelCount() + "；raw-ping=" + RawPingDiag(kernelBin)); }
                s.PageCount = pages;
                int n = AnnoLoader.LoadInto(s, pdf, pages, annot, kernelBin, null, false);
                int p1 = s.Annos.Count(a => a.Page == 1), p3 = s.Annos.Count(a => a.Page == 3);
                // The expected 35 welds split as 24 on page 1 and 11 on page 3.
                Ok(n == 35 && p1 == 24 && p3 == 11, "打开载入既有焊口 35 个（页1=24、页3=11；marker 权威源）");
                var loaded = s.Annos.Count > 0 ? s.Annos[0] : null;
                Ok(loaded != null && loaded.Id.StartsWith("px") && loaded.UniqueCode == "HK0001",
                    "载入焊口 id/唯一码保持原样（" + (loaded != null ? loaded.Id : "?")
                    + "/" + (loaded != null ? loaded.UniqueCode : "?") + "，不重排）");
                var svc = new SaveService();
                var a3 = s.AddWeld(1, 300, 260, 220, 180);   // 新焊口（HK 自动编号跳过已有号）
                L("  （新焊口唯一码 " + a3.UniqueCode + "：HK 自动编号跳过已有号）");
                // After each save, the annotation count is read from the same pdf path through the
                // pdftools annots command.
                var r1 = svc.Save(core, pdf, s, 0, outDir);
                // The expected 104 is the 101 original annotations plus 3 for a weld with a
                // leader.
                int c1 = PdftoolsAnnotsCount(pdf);
                Ok(Truthy(r1, "ok") && Convert.ToString(r1["backend"]) == "real",
                    "保存1 ok（mode=" + r1["mode"] + " backend=real marker=" + r1["marker"] + "B）");
                Ok(c1 == 104, "加 1 带引线焊口 → annots=" + c1 + "（期望 104 = 101 旧全在 + 新 3）");
                L("  【实测数字】104 = " + c1);
                // 连存两次（第 2、3 次保存）→ 仍 104（不重复不丢）
                var r2 = svc.Save(core, pdf, s, 0, outDir);
                var r3 = svc.Save(core, pdf, s, 0, outDir);
                int c2 = PdftoolsAnnotsCount(pdf), c3 = PdftoolsAnnotsCount(pdf);
                Ok(Truthy(r2, "ok") && c2 == 104, "连存第 2 次 → annots=" + c2 + "（仍 104，不重复不丢）");
                Ok(Truthy(r3, "ok") && c3 == 104, "连存第 3 次 → annots=" + c3 + "（仍 104）");
                // 再加 1 无引线 → 106
                s.Settings.LeaderStyle = "none";
                var a4 = s.AddWeld(1, 420, 320, 380, 260);
                var r4 = svc.Save(core, pdf, s, 0, outDir);
                int c4 = PdftoolsAnnotsCount(pdf);
                Ok(Truthy(r4, "ok") && c4 == 106, "同页再加 1 无引线 → annots=" + c4 + "（期望 106 = 104 + 2）");
                L("  【实测数字】106 = " + c4);
                // 回收：删无引线焊口 → 104；删带引线新焊口 → 101（回到原始件 101）
                s.RemoveAnno(a4.Id);
                var r5 = svc.Save(core, pdf, s, 0, outDir);
                int c5 = PdftoolsAnnotsCount(pdf);
                Ok(Truthy(r5, "ok") && c5 == 104, "删无引线焊口回收 → annots=" + c5 + "（期望 104）");
                s.RemoveAnno(a3.Id);
                var r6 = svc.Save(core, pdf, s, 0, outDir);
                int c6 = PdftoolsAnnotsCount(pdf);
                Ok(Truthy(r6, "ok") && c6 == 101, "删带引线焊口回收 → annots=" + c6 + "（期望 101，旧注释一条不丢）");
                L("  【实测数字】101 = " + c6);

                L("  R39 marker 尾标记（talrolor-shell DeltaSave/Marker 口径）");
                // After six saves, exactly one marker tag must remain in the file.
                int tags = MarkerTail.CountTags(pdf);
                Ok(tags == 1, "连续 6 次保存后 marker tag 数 = " + tags + "（恒 1 个，二次保存不重复）");
                var m = MarkerTail.Read(pdf);
                bool shapeOk = m != null && m.ContainsKey("annotations") && m.ContainsKey("settings")
                    && m.ContainsKey("scale") && m.ContainsKey("weldParams") && m.ContainsKey("_cleanBase") && m.ContainsKey("plain");
                Ok(shapeOk, "");
                int anCount = 0;
                if (m != null && m.ContainsKey("annotations")) {
                    // The annotations are counted through IEnumerable, so the count works whatever
                    // list type the marker JSON deserializes into.
                    var arr = m["annotations"] as IEnumerable;
                    if (arr != null) foreach (var _ in arr) anCount++;
                }
                Ok(m != null && anCount == s.Annos.Count, "marker.annotations = " + anCount + " = 当前模型 " + s.Annos.Count + " 个焊口");
                var db = m != null && m.ContainsKey("_deltaBase") ? m["_deltaBase"] as Dictionary<string, object> : null;
                Ok(db != null && db.ContainsKey("ver") && db.ContainsKey("pages") && db.ContainsKey("deltaCount")
                    && db.ContainsKey("baseHash") && db.ContainsKey("size") && db.ContainsKey("stickersHash"),
                    "_deltaBase 字段齐备（ver/pages/deltaCount/baseHash/size/stickersHash）");
                // _cleanBase must lie strictly between 0 and the file length. For example, 480000
                // in a 500000-byte file passes, while 0 or 500000 fails.
                bool cbOk = m != null && Convert.ToInt64(m["_cleanBase"]) > 0 && Convert.ToInt64(m["_cleanBase"]) < new FileInfo(pdf).Length;
                Ok(cbOk, "_cleanBase=" + (m != null ? m["_cleanBase"] : "?") + "（0 < cleanBase < 文件长 " + new FileInfo(pdf).Length + "）");
                // The marker tag is searched in the last 40000 bytes, while %%EOF and startxref
                // must appear in the last 400.
                string tail400 = ReadTail(pdf, 400), tail40k = ReadTail(pdf, 40000);
                bool tagSeg = tail40k.Contains("%SoltaRexAnnotationData:");
                bool hasEof = tail400.Contains("%%EOF");
                bool hasStartxref = tail400.Contains("startxref");
                Ok(tagSeg && hasEof, "尾部含 marker tag（末 40KB）且以 %%EOF 结尾");
                Ok(hasStartxref, "");
                // Logs at most 90 characters from the start of the tag. Math.Min keeps Substring
                // from running past the end of the tail.
                int mi = tail40k.IndexOf("%SoltaRexAnnotationData:", StringComparison.Ordinal);
                L("  （真实 tail：marker 段头）: " + (mi >= 0 ? tail40k.Substring(mi, Math.Min(90, tail40k.Length - mi)) : "?"));
                L("  （真实 tail，末 160 字节）: " + ReadTail(pdf, 160));
                Ok(s.Annos.All(a => a.Page >= 1) && pdftoolsAnnotsOk(pdf), "保存后 pdftools annots 仍可读（ok:true）");
                L("  产物（案卷 _verify\\波2\\）: " + pdf);
                // Errors from closing the document are ignored, because the checks above are
                // already recorded.
                try { annot.CloseDoc(pdf); } catch { }
            }
            L("  R38/R39-real " + (fails == f0 ? "PASS" : "FAIL"));
        }

        /// <summary>pdftools annots 取注释计数（失败为 -1）</summary>
        static int PdftoolsAnnotsCount(string pdf) {
            // Returns -1 when the tool fails or gives no annots key, so a count assertion fails
            // instead of throwing.
            var r = PdftoolsAnnots(pdf);
            return r != null && r.ContainsKey("annots") ? Convert.ToInt32(r["annots"]) : -1;
        }
        static bool pdftoolsAnnotsOk(string pdf) {
            var r = PdftoolsAnnots(pdf);
            return r != null && r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
        }
        /// <summary>
        /// Runs pdftools annots on the file and parses its UTF-8 stdout as a JSON object. Stderr is
        /// drained asynchronously so the child cannot block while stdout is read to the end. A
        /// 120-second timeout, output that is not JSON, or any other exception yields null.
        /// </summary>
        static Dictionary<string, object> PdftoolsAnnots(string pdf) {
            try {
                string exe = Path.Combine(wsRoot, "weld-project", "bin", "pdftools.exe");
                var psi = new ProcessStartInfo(exe, "annots --file \"" + pdf + "\"") {
                    WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
                };
                using (var p = Process.Start(psi)) {
                    p.BeginErrorReadLine();
                    string outText = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } return null; }
                    return (Dictionary<string, object>)json.DeserializeObject(outText.Trim());
                }
            } catch { return null; }
        }
        /// <summary>文件尾部 N 字节（latin1 解码，保字节位置；\r/\n 显式化便于读证据）</summary>
        static string ReadTail(string path, int bytes) {
            try {
                // Opens with ReadWrite and Delete sharing so the read succeeds even while another
                // process still holds the file.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    long len = fs.Length;
                    // Reads at most the file length. For example, asking for 400 bytes of a
                    // 150-byte file reads all 150 from offset 0.
                    int n = (int)Math.Min(bytes, len);
                    var buf = new byte[n];
                    fs.Seek(len - n, SeekOrigin.Begin);
                    int got = 0;
                    // Read may return fewer bytes than requested, so the loop continues until n
                    // bytes arrive or the stream ends.
                    while (got < n) { int r = fs.Read(buf, got, n - got); if (r <= 0) break; got += r; }
                    // Latin-1 maps each byte to one character, so positions in the string match
                    // byte offsets. CR and LF become literal \r and \n, so only single-line tokens
                    // can be searched in the result.
                    return Encoding.GetEncoding("latin1").GetString(buf, 0, got).Replace("\r", "\\r").Replace("\n", "\\n");
                }
            } catch { return ""; }
        }
        /// <summary>
        /// A bool is used as is, and anything else goes through Convert.ToInt32. For example, true
        /// and 1 are truthy, while false, 0 and "0" are not.
        /// </summary>
        static bool Truthy(Dictionary<string, object> d, string k) {
            if (d == null || !d.ContainsKey(k)) return false;
            var v = d[k];
            return v is bool ? (bool)v : Convert.ToInt32(v) != 0;
        }

        /// <summary>[R38-real-retry] worker 通道打开副本；失败则释放客户端，下次请求由它重启 helper 重试（共 3 次），调用方继续用同一客户端。</summary>
        static Dictionary<string, object> RealOpenWithRetry(PdfAnnotRealClient annot, string path, string kernelBin, out string diag) {
            diag = "";
            for (int attempt = 0; attempt < 3; attempt++) {
                try { return annot.Open(path); }
                catch (Exception ex) {
                    diag = ex.Message;
                    try { annot.Dispose(); } catch { }
                    if (attempt < 2) Thread.Sleep(1000);
                }
            }
            return null;
        }

        static int LiveKernelCount() {
            // Returns -1 if the process list cannot be read, and the count otherwise.
            try { return Process.GetProcessesByName("pdfannot_srv").Length; } catch { return -1; }
        }

        /// <summary>[one-shot-raw] 直起一个 pdfannot_srv 发 ping，15s 看有无响应。</summary>
        static string RawPingDiag(string kernelBin) {
            // Starts a separate server process, sends one JSON ping line and waits up to 15
            // seconds for one line of stdout. It returns that line, a fixed timeout or spawn text,
            // or "ex:" followed by the exception message.
            try {
                var psi = new ProcessStartInfo(Path.Combine(kernelBin, "pdfannot_srv.exe")) {
                    WorkingDirectory = kernelBin, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (var p = Process.Start(psi)) {
                    if (p == null) return "spawn-null";
                    p.BeginErrorReadLine();
                    p.StandardInput.WriteLine("{\"req\":1,\"cmd\":\"ping\"}");
                    p.StandardInput.Flush();
                    // The blocking ReadLine runs on a task so the wait can be bounded by
                    // Wait(15000).
                    var ta = Task.Run(() => p.StandardOutput.ReadLine());
                    if (!ta.Wait(15000)) return "ping-timeout(15s)";
                    return ta.Result;
                }
            } catch (Exception ex) { return "ex:" + ex.Message; }
        }
    }
}
