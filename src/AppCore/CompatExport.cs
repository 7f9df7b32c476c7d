/*
 * Serializes an AnnotationSession into a JSON envelope, stores it as a named PDF attachment
 * through an external qpdf executable, and later reads that attachment back and merges it into a
 * live session. BuildDataJson produces the envelope. EmbedData writes it into a PDF in place, and
 * Export writes it alongside flattened annotations. Peek extracts the attachment text, and
 * RestoreInto parses that text and merges it. Every qpdf call goes through RunQpdf, and each
 * writer stages a temporary JSON file and a temporary PDF beside its target before swapping the
 * result in. EmbedData, Export, Peek and RestoreInto catch exceptions and report failure through
 * Result, PeekInfo or a -1 count.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using System.Diagnostics;
using System.Web.Script.Serialization;

namespace TelsaTro.AppCore {
    /// <summary>
    /// 兼容版导出 + 兼容读取。
    /// 
    /// 批注数据以 talrolor-weld-data.json 作为 PDF 内嵌附件写入，与 /Annots 相互独立。
    /// 兼容导出时用 qpdf --flatten-annotations=all 把批注压平为页面内容，
    /// 同时写入附件，并按页写入冗余 PieceInfo。
    /// 
    /// 内嵌附件实现细节：
    /// 1) qpdf --add-attachment "data.json" --key=talrolor-weld-data.json 写附件
    /// 2) qpdf --show-attachment=talrolor-weld-data.json 读附件
    /// </summary>
    public static class CompatExport {
        /// <summary>
        /// Attachment key used by both writers and by Peek; Peek looks the attachment up by this
        /// exact key, so changing it hides the data in files already written.
        /// </summary>
        public const string AttachName = "talrolor-weld-data.json";
        /// <summary>
        /// Written as the "v" field of the envelope and of each per-page PieceInfo object; nothing
        /// in this class checks it when reading.
        /// </summary>
        public const string Version = "1";

        /// <summary>
        /// Shared serializer with the length cap lifted, so large sessions do not exceed
        /// JavaScriptSerializer's default maximum JSON length.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // ---------- 构建兼容 JSON ----------
        public static string BuildDataJson(AnnotationSession s) {
            // Inner payload shared by both serializations below; a null DefaultParamId is written
            // as an empty string.
            var payload = new Dictionary<string, object> {
                { "Annos", s.Annos },
                { "Lines", s.Lines },
                { "Stickers", s.Stickers },
                { "WeldParams", s.WeldParams },
                { "Settings", s.Settings },
                { "PageCount", s.PageCount },
                { "Scale", s.Scale },
                { "DefaultParamId", s.DefaultParamId ?? "" }
            };
            // This first envelope has no checksum and exists only to be hashed.
            var outer = new Dictionary<string, object> {
                { "v", Version },
                { "pages", s.PageCount },
                { "data", payload }
            };
            string djson = Json.Serialize(outer);
            // The checksum is the lowercase hex SHA-256 of the UTF-8 bytes of the checksum-free
            // envelope, 64 characters long; BitConverter yields uppercase pairs joined by dashes,
            // hence the Replace and the lowercasing.
            string md5; using (var sha = System.Security.Cryptography.SHA256.Create())
            { md5 = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(djson))).Replace("-","").ToLowerInvariant(); }
            // The final envelope repeats v and pages and adds checksum; RestoreInto only requires
            // the checksum key to exist and does not recompute it.
            var final2 = new Dictionary<string, object> {
                { "v", Version },
                { "pages", s.PageCount },
                { "checksum", md5 },
                { "data", payload }
            };
            return Json.Serialize(final2);
        }

        /// <summary>
        /// Merges an envelope from BuildDataJson into live. Returns -1 when the JSON is not an
        /// object with both checksum and data keys, when data is not an object, or when anything
        /// throws.
        /// </summary>
        public static int RestoreInto(AnnotationSession live, string json) {
            try {
                var top = Json.Deserialize<Dictionary<string, object>>(json);
                if (top == null || !top.ContainsKey("checksum") || !top.ContainsKey("data")) return -1;
                var data = top["data"] as Dictionary<string, object>;
                if (data == null) return -1;
                var restored = new AnnotationSession();
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // Converts the loosely typed data dictionary into a typed AnnotationSession by
                // serializing it again and deserializing into that type, which maps payload keys
                // onto same-named members.
                restored = ser.Deserialize<AnnotationSession>(ser.Serialize(data));
                if (restored == null) return -1;
                int added = 0;
                // 合并语义：本地为空则直接采用附件内容；
                // 否则逐 Id 去重合并，允许本地独有 + 附件独有并存
                if (live.Annos == null || live.Annos.Count == 0) {
                    // When live has no annos, the restored list replaces it outright, and added
                    // counts every restored entry.
                    live.Annos = restored.Annos ?? new List<AppAnno>();
                    added = live.Annos.Count;
                } else {
                    // Example: live holds annos a, b, c and the attachment holds b and d; only d
                    // is appended and added becomes 1. Entries with a null Id are always appended
                    // because they cannot be matched.
                    var seenIds = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var a in live.Annos) if (a != null && a.Id != null) seenIds.Add(a.Id);
                    foreach (var a in restored.Annos ?? new List<AppAnno>())
                        if (a != null && (a.Id == null || !seenIds.Contains(a.Id))) { live.Annos.Add(a); added++; }
                }
                // 对称补齐：Lines/Stickers/WeldParams 同逻辑去重合并
                if (live.Lines == null || live.Lines.Count == 0)
                    live.Lines = restored.Lines ?? new List<TalrolorLine>();
                else {
                    // Lines and stickers follow the same Id rules as annos but never change added.
                    var seenL = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var l in live.Lines) if (l != null && l.Id != null) seenL.Add(l.Id);
                    foreach (var l in restored.Lines ?? new List<TalrolorLine>())
                        if (l != null && (l.Id == null || !seenL.Contains(l.Id))) live.Lines.Add(l);
                }
                if (live.Stickers == null || live.Stickers.Count == 0)
                    live.Stickers = restored.Stickers ?? new List<TorvoFen.Sticker>();
                else {
                    var seenS = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var st in live.Stickers) if (st != null && st.Id != null) seenS.Add(st.Id);
                    foreach (var st in restored.Stickers ?? new List<TorvoFen.Sticker>())
                        if (st != null && (st.Id == null || !seenS.Contains(st.Id))) live.Stickers.Add(st);
                }
                // Weld parameters differ: an empty live list is appended to rather than replaced,
                // and nothing happens when the attachment has none.
                if (restored.WeldParams != null && restored.WeldParams.Count > 0) {
                    var seenW = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var w in live.WeldParams) if (w != null && w.Id != null) seenW.Add(w.Id);
                    foreach (var w in restored.WeldParams)
                        if (w != null && (w.Id == null || !seenW.Contains(w.Id))) live.WeldParams.Add(w);
                }
                // Settings, Scale and a non-empty DefaultParamId from the attachment override
                // local values whenever present, unlike PageCount.
                if (restored.Settings != null) live.Settings = restored.Settings;
                // PageCount：只在本地未加载时采用附件页数，避免本地页数被覆盖
                if (restored.PageCount > 0 && live.PageCount <= 0) live.PageCount = restored.PageCount;
                if (restored.Scale > 0) live.Scale = restored.Scale;
                // v3.0.1：附件里的默认参数也能从半成品恢复
                if (!string.IsNullOrEmpty(restored.DefaultParamId)) live.DefaultParamId = restored.DefaultParamId;
                // 页码边界过滤：清掉超出当前文档页数的批注/线/贴纸
                int pcNow = live.PageCount > 0 ? live.PageCount : int.MaxValue;
                // With no known page count the filter is skipped; otherwise items whose Page
                // exceeds it are dropped from all three lists.
                if (pcNow < int.MaxValue) {
                    live.Annos.RemoveAll(a => a != null && a.Page > pcNow);
                    live.Lines.RemoveAll(l => l != null && l.Page > pcNow);
                    live.Stickers.RemoveAll(st => st != null && st.Page > pcNow);
                    // After filtering, the result becomes the total number of annos in live, not
                    // just the appended ones; e.g. 3 local plus 1 appended gives 4 whenever
                    // PageCount is known.
                    added = live.Annos.Count;
                }
                return added;
            } catch { return -1; }
        }

        /// <summary>
        /// Returns qpdf's stdout, or null with err set on timeout, launch failure or exit code 2;
        /// any other exit code is returned as success. Both streams are read asynchronously before
        /// waiting, so a full pipe cannot stall the process.
        /// </summary>
        static string RunQpdf(string qpdf, string args, out string err) {
            var psi = new ProcessStartInfo(qpdf, args) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                CreateNoWindow = true, StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            string outp = "";
            try {
                using (var p = Process.Start(psi)) {
                    var so = p.StandardOutput.ReadToEndAsync();
                    var se = p.StandardError.ReadToEndAsync();
                    // 60 秒超时防挂死
                    if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } err = "qpdf timeout"; return null; }
                    // On success err holds qpdf's stderr, which can be non-empty even when stdout
                    // is returned.
                    outp = so.Result ?? "";
                    err = se.Result ?? "";
                    // exit code 2 视为失败
                    if (p.ExitCode == 2) { err = "qpdf exit=2: " + err; return null; }
                }
            } catch (Exception ex) { err = ex.Message; return null; }
            return outp;
        }

        // ---------- 兼容导出（附件 + 批注双轨） ----------
        public sealed class Result { public bool Ok; public string Error; public string OutPath; public int AnnotsAfter; }
        /// <summary>就地写入附件 talrolor-weld-data.json，不触碰 annots。
        /// 原文件先移为 .pre-attach.bak，替换成功后删除备份。</summary>
        public static Result EmbedData(string pdfPath, AnnotationSession session, string qpdfPath) {
            // AnnotsAfter starts at -1 and neither writer assigns it. Ok is set only after the new
            // file has replaced pdfPath.
            var r = new Result { AnnotsAfter = -1 };
            try {
                if (!File.Exists(pdfPath)) { r.Error = "文件不存在"; return r; }
                if (session == null)       { r.Error = "会话为空"; return r; }
                if (string.IsNullOrEmpty(qpdfPath) || !File.Exists(qpdfPath))
                    { r.Error = "qpdf 不可用: " + qpdfPath; return r; }
                var dir = Path.GetDirectoryName(pdfPath);
                // Creates the parent directory if missing; for a bare file name GetDirectoryName
                // is empty and nothing is created.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // 1) 生成附件文件到临时路径
                string tmpData = pdfPath + ".data-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json";
                // Staged JSON is written as UTF-8 without a BOM, beside the PDF, under a random
                // eight-hex-character suffix that keeps staging names distinct.
                File.WriteAllText(tmpData, BuildDataJson(session), new System.Text.UTF8Encoding(false));

                // 2) qpdf 附件写入到 temp 输出（不碰 annots/字体）
                string tmpPdf = pdfPath + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // Paths are quoted for the command line; the trailing -- closes the
                // --add-attachment option group.
                string qargs = "\"" + pdfPath + "\" \"" + tmpPdf + "\" "
                             + "--add-attachment \"" + tmpData + "\" --key=" + AttachName + " --";
                string qerr;
                // The outcome requires a non-null RunQpdf result and an existing tmpPdf.
                string qres = RunQpdf(qpdfPath, qargs, out qerr);
                // qpdf 返回失败或输出文件不存在均视为失败
                try { File.Delete(tmpData); } catch { }
                // The staged JSON is already gone whatever the outcome; on failure the temp PDF is
                // removed too and qerr is appended to the message.
                if (qres == null || !File.Exists(tmpPdf)) { try { File.Delete(tmpPdf); } catch { } r.Error = "qpdf 附件写入失败" + (string.IsNullOrEmpty(qerr) ? "" : ": " + qerr); return r; }
                // 备份原样本
                string bak = pdfPath + ".pre-attach.bak";
                // Moving the original aside is best effort; if it fails, the original stays put
                // and the next Move throws because the target exists, which is reported below.
                try { if (File.Exists(bak)) File.Delete(bak); File.Move(pdfPath, bak); } catch { }
                // If placing the new file fails, the backup is moved back so the original path
                // holds the old content again.
                try { File.Move(tmpPdf, pdfPath); }
                catch { try { if (File.Exists(bak)) File.Move(bak, pdfPath); } catch { } r.Error = "附件替换失败"; return r; }
                // The backup lives only until the swap succeeds.
                try { File.Delete(bak); } catch { }
                r.Ok = true; return r;
            } catch (Exception ex) { r.Error = ex.Message; return r; }
        }

        /// <summary>
        /// Writes a flattened copy of src to dst with the attachment added, then adds per-page
        /// PieceInfo on a best-effort basis. Ok is true once the flattened file is in place, even
        /// if the PieceInfo stage sets Error.
        /// </summary>
        public static Result Export(string src, string dst, AnnotationSession session, string qpdfPath) {
            var r = new Result { AnnotsAfter = -1 };
            try {
                if (!File.Exists(src)) { r.Error = "源文件不存在"; return r; }
                if (session == null) { r.Error = "会话为空"; return r; }
                if (string.IsNullOrEmpty(qpdfPath) || !File.Exists(qpdfPath)) { r.Error = "qpdf 不可用: " + qpdfPath; return r; }
                var outDir = Path.GetDirectoryName(dst);
                if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
                string tmpData = dst + ".data-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json";
                File.WriteAllText(tmpData, BuildDataJson(session), new System.Text.UTF8Encoding(false));
                // 1) 压平批注并写附件到 temp
                string tmpPdf = dst + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // --flatten-annotations=all turns annotations into page content, and --replace
                // lets the key overwrite an attachment already present in src.
                string qargs = "\"" + src + "\" \"" + tmpPdf + "\" --flatten-annotations=all --add-attachment \"" + tmpData + "\" --key=" + AttachName + " --replace --";
                // A failed qpdf run (null) counts as failed even when it left a partial tmpPdf,
                // which must not replace dst (the source itself when saving in place).
                string qerr; string qres = RunQpdf(qpdfPath, qargs, out qerr);
                try { File.Delete(tmpData); } catch { }
                if (qres == null || !File.Exists(tmpPdf)) { try { File.Delete(tmpPdf); } catch { } r.Error = "qpdf 压平失败" + (string.IsNullOrEmpty(qerr) ? "" : ": " + qerr); return r; }

                // 2) 按页写冗余 PieceInfo 到最终输出（失败不影响附件路径）
                try { File.Delete(dst); } catch { }
                // dst is deleted first because File.Move throws on an existing target; a Move
                // failure reaches the outer catch and Ok stays false.
                File.Move(tmpPdf, dst);
                try {
                    var pieceJsons = new List<string>();
                    // One entry per page from 1 to PageCount; with PageCount 0 an empty list is
                    // passed on.
                    for (int pg = 1; pg <= session.PageCount; pg++) {
                        var pd = new Dictionary<string, object> {
                            { "v", Version }, { "page", pg },
                            { "a", session.Annos.Where(w => w != null && w.Page == pg).ToList() },
                            { "l", session.Lines.Where(l => l != null && l.Page == pg).ToList() },
                            { "s", session.Stickers.Where(st => st != null && st.Page == pg).ToList() }
                        };
                        string pj = Json.Serialize(pd);
                        var b = System.Text.Encoding.UTF8.GetBytes(pj);
                        // Each page object becomes uppercase hex of its UTF-8 JSON, two characters
                        // per byte; e.g. the leading '{' becomes 7B.
                        pieceJsons.Add(BitConverter.ToString(b).Replace("-", ""));
                    }
                    string pierr;
                    // A false return or any exception in this stage only sets Error; Ok still
                    // becomes true because the attachment is already written.
                    if (!PdfIncremental.EmbedPieceInfo(dst, pieceJsons, out pierr))
                        r.Error = "PieceInfo 冗余写入失败（附件仍有效）: " + pierr;
                } catch (Exception pex) { r.Error = "PieceInfo 异常（附件仍有效）: " + pex.Message; }
                r.OutPath = dst; r.Ok = true; return r;
            } catch (Exception ex) { r.Error = ex.GetType().Name + ": " + ex.Message; return r; }
        }

        // ---------- 兼容读取 —— 从附件读取数据 ----------
        public sealed class PeekInfo { public bool IsCompat; public string Json; public string Error; public int Pages = -1; }
        /// <summary>
        /// IsCompat is true only when qpdf prints text that parses as a JSON object. A missing
        /// file, missing qpdf, failing run or empty output returns IsCompat false with Error null;
        /// only parse or conversion exceptions set Error.
        /// </summary>
        public static PeekInfo Peek(string path, string qpdfPath) {
            var r = new PeekInfo();
            try {
                if (!File.Exists(path) || string.IsNullOrEmpty(qpdfPath) || !File.Exists(qpdfPath)) return r;
                // 使用 qpdf 官方附件读取 API（--show-attachment）而非手搓 stream 定位
                string err;
                string outp = RunQpdf(qpdfPath, "--show-attachment=" + AttachName + " -- \"" + path + "\"", out err);
                if (outp == null || outp.Trim().Length == 0) return r;
                r.Json = outp.Trim();
                // Json keeps the trimmed raw attachment text, and Pages stays -1 when the envelope
                // has no pages field.
                var obj = Json.Deserialize<Dictionary<string, object>>(r.Json);
                if (obj != null) { r.IsCompat = true;
                    if (obj.ContainsKey("pages")) r.Pages = Convert.ToInt32(obj["pages"]);
                }
                return r;
            } catch (Exception ex) { r.Error = ex.Message; return r; }
        }
    }
}
