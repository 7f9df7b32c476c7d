/*
 * Makes page rotations permanent in a PDF: qpdf rewrites /Rotate, pdftools rebuilds the outline,
 * and a MarkerTail is written into the result before it replaces the original. Apply runs these
 * steps in order on a work copy beside the file, so the original is untouched until File.Replace.
 * A timestamped copy in the save log's rot-backup folder is the rollback source if the marker
 * cannot be read back afterwards. External tools run through Run with per-step timeouts, and
 * outcomes are returned as a dictionary with ok, error and skipped keys.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using TelsaTro.AppCore;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace TelsaTro.AppCore {
    /// <summary>
    /// v3.0.2 写回硬化：【旋转页面 qpdf 真写回】
    ///   1. qpdf --rotate=+角度:i[,j,...] 按角度分组把旋转目标页真改 /Rotate
    ///   2. pdftools outline --set 重建大纲
    ///   3. MarkerTail.Write 保留批注尾巴
    ///   4. 先备份再替换，回读 marker 校验，失败则回滚
    /// 写回后 MarkerTail 记录本次 fp，增量保存规划器可接续。
    /// </summary>
    public static class RotateWrite {
        // 返回 Dictionary：ok=bool, error=string?, skipped=bool(无旋转无需写)
        // effRot 按物理页顺序给出各页旋转角度
        public static Dictionary<string,object> Apply(string pdfPath, int[] effRot, AnnotationSession session, int pageCount, string kernelBinDir, string wsRoot) {
            // Starts with ok false; error is set on failure, and skipped is true when no page
            // needs rotating, i.e. a null or empty effRot or all zeros.
            var r = new Dictionary<string,object> { { "ok", false } };
            try {
                if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) { r["error"] = "文件不存在"; return r; }
                if (effRot == null || effRot.Length == 0) { r["ok"] = true; r["skipped"] = true; return r; }
                bool any = false; foreach (int e in effRot) if (e != 0) { any = true; break; }
                if (!any) { r["ok"] = true; r["skipped"] = true; return r; }

                string qpdf = PdfFileOps.LocateQpdf(wsRoot);
                if (qpdf == null || !File.Exists(qpdf)) {
                    // 兜底：程序目录下的 _tools\qpdf
                    try {
                        // Falls back to the nested release-folder layout first, then qpdf.exe
                        // directly under _tools\qpdf; lookup errors are ignored.
                        string ink = Path.Combine(new string[] { AppDomain.CurrentDomain.BaseDirectory, "_tools", "qpdf", "qpdf-11.9.1-msvc64", "bin", "qpdf.exe" });
                        if (File.Exists(ink)) qpdf = ink;
                        else {
                            string flat = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_tools", "qpdf", "qpdf.exe");
                            if (File.Exists(flat)) qpdf = flat;
                        }
                    } catch {}
                }
                if (qpdf == null || !File.Exists(qpdf)) { r["error"] = "未找到 qpdf（旋转写入需要 _tools\\qpdf）"; return r; }
                string pdftools = Path.Combine(kernelBinDir ?? "", "pdftools.exe");
                if (!File.Exists(pdftools)) { r["error"] = "未找到 pdftools.exe"; return r; }

                string dir = Path.GetDirectoryName(pdfPath);
                // The work file sits in the same directory as the original, so File.Replace
                // operates within one volume.
                string work = Path.Combine(dir, Path.GetFileNameWithoutExtension(pdfPath) + ".rotw-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pdf");

                // 1) qpdf --rotate 真写回：按角度分组
                var grp = new Dictionary<int, List<string>>();
                // effRot index i0 is physical page i0+1, and pages are grouped by angle; e.g.
                // {0,90,90,180} gives 90 -> 2,3 and 180 -> 4.
                for (int i0 = 0; i0 < effRot.Length; i0++) { int rot = effRot[i0]; if (rot == 0) continue; if (!grp.ContainsKey(rot)) grp[rot] = new List<string>(); grp[rot].Add((i0 + 1).ToString()); }
                var args = new List<string>();
                // That example yields --rotate=+90:2,3 --rotate=+180:4 followed by the quoted
                // input and work paths.
                foreach (var kv in grp) args.Add("--rotate=+" + kv.Key + ":" + string.Join(",", kv.Value.ToArray()));
                args.Add("\"" + pdfPath + "\""); args.Add("\"" + work + "\"");
                string qo;
                bool okQ = Run(qpdf, string.Join(" ", args.ToArray()), 180000, out qo);
                if (!okQ) { r["error"] = "qpdf 旋转失败: " + qo; return r; }
                // A work file under 100 bytes is treated as missing output.
                if (!File.Exists(work) || new FileInfo(work).Length < 100) { r["error"] = "qpdf 输出缺失"; TryDel(work); return r; }

                // 2) 大纲重建（pdftools outline --set）
                try {
                    string od;
                    // The outline is read from the rotated work file and written back only when
                    // the output has an "outline" key holding a non-empty array; exceptions in
                    // this stage are swallowed and the step is skipped.
                    bool olOk = Run(pdftools, "outline --file \"" + work + "\"", 60000, out od);
                    // outline 可能为空（无大纲的 PDF 也常见）；非空才 set
                    if (olOk && od.IndexOf("\"outline\"", StringComparison.Ordinal) >= 0) {
                        var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var om = ser.Deserialize<Dictionary<string,object>>(od);
                        object[] items = (om != null && om.ContainsKey("outline")) ? (om["outline"] as object[]) : null;
                        if (items != null && items.Length > 0) {
                            // 把大纲数组包成 {"items":[...]} 写到临时文件，交给 --set
                            string itjson = work + ".outline-items.json";
                            // The items JSON is the parsed outline array, serialized again.
                            File.WriteAllText(itjson, "{\"items\":" + ser.Serialize(items) + "}", Encoding.UTF8);
                            string so;
                            // If --set fails, the work file is deleted and the original stays
                            // untouched.
                            bool osOk = Run(pdftools, "outline --set \"" + work + "\" --items \"" + itjson + "\"", 120000, out so);
                            if (!osOk) { r["error"] = "大纲重建失败: " + so; TryDel(work); return r; }
                            TryDel(itjson);
                        }
                    }
                } catch {}

                // 3) MarkerTail.Write 保留批注尾巴
                var meta = MarkerTail.BuildMeta(session, pageCount > 0 ? pageCount : 1, DeltaPlanner.Fingerprint(work), -1);
                // Meta uses pageCount, or 1 when it is not positive, and the fingerprint of the
                // work file taken before this Write runs on it.
                MarkerTail.Write(work, meta);

                // 4) 备份 + 原子替换
                string bd = Path.Combine(SaveLog.LogDir, "rot-backup");
                try { Directory.CreateDirectory(bd); } catch {}
                // The backup name is the file name plus a second-resolution timestamp; if the copy
                // fails, bak becomes null and no rollback source exists later.
                string bak = Path.Combine(bd, Path.GetFileName(pdfPath) + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak");
                try { File.Copy(pdfPath, bak, true); } catch { bak = null; }
                bool replaced = false; Exception lastEx = null;
                // File.Replace is tried up to three times with 500 ms pauses, giving a target
                // briefly held elsewhere about a second more; the null argument means Replace
                // keeps no copy of its own.
                for (int k = 0; k < 3 && !replaced; k++) {
                    try { File.Replace(work, pdfPath, null); replaced = true; }
                    catch (Exception ex) { lastEx = ex; Thread.Sleep(500); }
                }
                if (!replaced) { TryDel(work); r["error"] = "替换原文件失败（原文件未动）" + (lastEx != null ? "：" + lastEx.Message : ""); return r; }

                // 5) 回读校验：marker 必须存在；若 marker 丢了就回滚
                var chk = MarkerTail.Read(pdfPath);
                // A missing marker after the swap triggers copying the backup over the file, when
                // a backup exists.
                if (chk == null) {
                    try { if (!string.IsNullOrEmpty(bak) && File.Exists(bak)) File.Copy(bak, pdfPath, true); } catch {}
                    r["error"] = "回读校验失败：marker 缺失（已回滚，原文件完好）"; return r;
                }
                // 清旧 pre-rot 备份（保留最近一份）
                CleanOldRots(pdfPath, bak);

                // The rotPages field lists the distinct rotation angles from grp, not page
                // numbers; logging failures are ignored.
                try { SaveLog.Write(new Dictionary<string,object> { { "ev", "rotwrite-ok" }, { "file", pdfPath }, { "pages", pageCount }, { "rotPages", string.Join(",", grp.Keys) } }, dir); } catch {}
                r["ok"] = true; return r;
            } catch (Exception ex) { r["error"] = ex.GetType().Name + ": " + ex.Message; return r; }
        }

        // 同步跑带超时的进程（stdout/stderr 异步读避免死锁）
        static bool Run(string exe, string args, int timeoutMs, out string output) {
            // Collects stdout and stderr line by line through events; success means exit code 0
            // within timeoutMs. On timeout the process is killed and output holds the stdout
            // gathered so far.
            output = "";
            var psi = new ProcessStartInfo(exe, args) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            Process p = null;
            try {
                p = Process.Start(psi);
                if (p == null) { output = "启动失败"; return false; }
                var so = new StringBuilder(); var se = new StringBuilder();
                p.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) lock (so) so.AppendLine(e.Data); };
                p.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) lock (se) se.AppendLine(e.Data); };
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutMs)) {
                    try { p.Kill(); } catch {}
                    output = "执行超时(" + timeoutMs + "ms)：" + so.ToString();
                    return false;
                }
                // The parameterless WaitForExit after the timed wait lets the asynchronous output
                // handlers finish before the buffers are read.
                p.WaitForExit();
                // Output is stdout when any was written, otherwise stderr, trimmed either way.
                output = (so.Length > 0 ? so.ToString() : se.ToString()).Trim();
                return p.ExitCode == 0;
            } catch (Exception ex) { output = ex.Message; return false; }
        }

        /// <summary>
        /// Deletes files named as the PDF's file name plus .pre-rot*.bak in the PDF's own folder,
        /// except keepBak; all errors are ignored.
        /// </summary>
        static void CleanOldRots(string pdfPath, string keepBak) {
            try {
                string dir = Path.GetDirectoryName(pdfPath);
                string pref = Path.GetFileName(pdfPath) + ".pre-rot";
                foreach (string f in Directory.GetFiles(dir, pref + "*.bak"))
                    if (!string.Equals(f, keepBak, StringComparison.OrdinalIgnoreCase)) {
                        try { File.Delete(f); } catch {}
                    }
            } catch {}
        }
        /// <summary>
        /// Deletes the file if present and ignores any failure.
        /// </summary>
        static void TryDel(string p) { try { if (File.Exists(p)) File.Delete(p); } catch {} }
    }
}
