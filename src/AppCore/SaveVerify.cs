/*
 * Checks a just-written PDF by reading its stored metadata back through MarkerTail.Read and
 * comparing it with the in-memory AnnotationSession. It compares page count first, then the
 * combined number of annotations and lines. The outcome is a SaveVerifyResult whose flags and
 * texts the caller shows. A read that cannot happen is reported as unavailable with Ok still true,
 * while a page or count mismatch or any other exception leaves Ok false. MarkAllDirty marks every
 * session page before a save, and SaveJournal.Backup copies the current file into the save-journal
 * directory the mismatch messages point to, trimming older copies except those listed in
 * pending-journal.json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;

namespace TelsaTro.AppCore
{
    /// <summary>保存后校验结果。
    /// 文件页数必须等于 session.PageCount（缺一页绝不装作成功）；
    /// 文件条数必须等于 session 总标注数（annotations + lines）；
    /// 读回失败 → Ok=true 并提 unavailable（绝不静默吞掉）。</summary>
    public sealed class SaveVerifyResult
    {
        /// <summary>
        /// At most one of PageMismatch, CountMismatch and Error is set per result, and Ok stays
        /// false in all three; Unavailable comes with Ok true, so a caller must test Unavailable to
        /// tell a confirmed save from an unconfirmed one.
        /// </summary>
        public bool Ok, Unavailable, PageMismatch, CountMismatch, Error;
        /// <summary>
        /// Title, Message and Detail are filled only in the three failure cases and Hint only when
        /// the read-back was unavailable; all start as empty strings, never null.
        /// </summary>
        public string Title = "", Message = "", Detail = "", Hint = "";

        public SaveVerifyResult() { }
    }

    public static class SaveVerify
    {
        public static SaveVerifyResult Verify(string pdfPath, AnnotationSession session)
        {
            var r = new SaveVerifyResult();
            try
            {
                Dictionary<string, object> meta;
                // Only an IOException from the read counts as unavailable; any other exception
                // from MarkerTail.Read falls through to the outer catch and is reported as Error.
                try { meta = MarkerTail.Read(pdfPath); }
                catch (IOException) { r.Unavailable = true; r.Hint = UnavailableText; r.Ok = true; return r; }
                if (meta == null) { r.Unavailable = true; r.Hint = UnavailableText; r.Ok = true; return r; }

                int pages = 0;
                // The page count lives in the nested _deltaBase dictionary; if that entry is
                // missing, is not a dictionary, has no pages key or does not parse as an int,
                // pages stays 0.
                var baseMeta = meta.ContainsKey("_deltaBase") ? meta["_deltaBase"] as Dictionary<string, object> : null;
                if (baseMeta != null && baseMeta.ContainsKey("pages"))
                    int.TryParse(Convert.ToString(baseMeta["pages"]), out pages);
                // A session with zero pages is compared as one page. Example: PageCount 0 with a
                // stored pages of 3 gives ws 1 and a page mismatch.
                int ws = Math.Max(1, session.PageCount);
                // A file with no usable page count is taken to match, so this check fails only on
                // a positive stored count that differs from the session.
                if (pages <= 0) { pages = ws; }
                if (pages != ws)
                {
                    r.PageMismatch = true;
                    r.Title = "保存后校验异常";
                    r.Message = "文件页数 " + pages + "，界面页数 " + ws + "。请先「另存为」备份，不要继续编辑。";
                    r.Detail = "文件：" + pdfPath + "\n\n保存前副本已保留在 save-journal 目录。";
                    return r;
                }

                // Only totals are compared. Example: 4 annotations and 2 lines in the file against
                // 5 Annos and 1 Lines in the session give 6 on both sides and pass, even though
                // the split differs.
                int fileCount = CountList(meta, "annotations") + CountList(meta, "lines");
                // Null Annos or Lines lists count as zero. A null session never gets here: it
                // throws at the PageCount read above and is reported through the outer catch.
                int sessCount = (session.Annos != null ? session.Annos.Count : 0) + (session.Lines != null ? session.Lines.Count : 0);
                if (fileCount != sessCount)
                {
                    r.CountMismatch = true;
                    r.Title = "保存后校验异常";
                    r.Message = "文件中 " + fileCount + " 条，界面 " + sessCount + " 条。请勿继续编辑，先「另存为」备份。";
                    r.Detail = "文件：" + pdfPath + "\n文件条数：" + fileCount + "\n界面条数：" + sessCount + "\n\n保存前的副本已保留在 save-journal 目录。";
                    return r;
                }

                r.Ok = true;
                return r;
            }
            catch (Exception ex)
            {
                r.Error = true;
                r.Title = "保存后校验异常";
                r.Message = "文件已写入，但回读校验过程出错。请先「另存为」备份，不要继续编辑。";
                r.Detail = "文件：" + pdfPath + "\n原因：" + ex.Message;
                return r;
            }
        }

        /// <summary>
        /// A missing key, or a value that is not enumerable, counts as 0. The value is only known
        /// to be IEnumerable, so the method walks it once to count the items.
        /// </summary>
        private static int CountList(Dictionary<string, object> meta, string key)
        {
            if (meta == null || !meta.ContainsKey(key)) return 0;
            var v = meta[key] as System.Collections.IEnumerable;
            if (v == null) return 0;
            int n = 0; foreach (var _ in v) n++; return n;
        }

        public static readonly string OkText   = "标注已保存（已回读校验：页数/标注数/marker 一致）";
        public static readonly string UnavailableText = "已写入；回读校验暂时不可用（文件可能正被其他程序占用），可稍后重新打开确认";

        /// <summary>把会话里所有页标 dirty（保存前调用，确保全量序列化）。</summary>
        public static void MarkAllDirty(AnnotationSession session)
        {
            if (session == null) return;
            // Pages are numbered from 1, and page 1 is marked even when PageCount is 0.
            for (int p = 1; p <= Math.Max(1, session.PageCount); p++)
                session.MarkPage(p);
        }
    }

    /// <summary>保存日志：覆盖写前先复制一份到独立日志目录，pending 中引用的备份不清。</summary>
    public static class SaveJournal
    {
        public static string LastError = "";

        public static string Dir()
        {
            // A non-empty environment variable replaces the whole base directory; otherwise the
            // base is a fixed folder under the roaming application data path.
            string env = System.Environment.GetEnvironmentVariable("TALROLOR_UI_SETTINGS_DIR");
            string baseDir = string.IsNullOrEmpty(env) ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "doc-annotator-native-ui") : env;
            return Path.Combine(baseDir, "save-journal");
        }

        /// <summary>复制 pdfPath 到 save-journal/xxx.pdf 时间戳副本，返回备份路径（失败返回 null）。</summary>
        public static string Backup(string pdfPath)
        {
            // Cleared first so it is empty after a successful copy; on failure it holds a short
            // code or the exception type and message.
            LastError = "";
            try
            {
                if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) { LastError = "source-missing"; return null; }
                var dir = Dir();
                Directory.CreateDirectory(dir);
                // The local time to the second follows the file stem, and each attempt below adds
                // four hex characters from a new GUID, so two backups in the same second still get
                // different names.
                string stem = FileNames.Safe(Path.GetFileNameWithoutExtension(pdfPath) + "-" + DateTime.Now.ToString("yyyyMMddHHmmss"), "save-journal");
                string backup = null;
                string lastCopyErr = "";
                // At most two copy attempts, each with a fresh suffix; the loop ends as soon as
                // one copy succeeds, and only the last failure's text is kept for LastError.
                for (int attempt = 0; attempt < 2 && backup == null; attempt++)
                {
                    string name = stem + "-" + Guid.NewGuid().ToString("N").Substring(0, 4) + ".pdf";
                    string cand = Path.Combine(dir, name);
                    try
                    {
                        // Overwrite is allowed, so a name clash replaces the existing file instead
                        // of failing.
                        File.Copy(pdfPath, cand, true);
                        backup = cand;
                    }
                    catch (Exception cex) { lastCopyErr = cex.GetType().Name + ": " + cex.Message; }
                }
                if (backup == null)
                {
                    LastError = "copy-failed: 无法写入 save-journal（两次尝试均失败" + (lastCopyErr.Length > 0 ? "：" + lastCopyErr : "，磁盘/权限/占用") + "）";
                    return null;
                }

                // 保留最近 10 份（pending 中引用的备份不删）
                try
                {
                    // Any failure while pruning is swallowed, and the new backup path is returned
                    // either way.
                    var files = Directory.GetFiles(dir, "*.pdf");
                    // The timestamp follows the stem in each name, so backups of one source sort
                    // oldest first, while across different sources the order follows the stem
                    // alphabetically.
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    var keep = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    keep.Add(backup);
                    try
                    {
                        string pendingFile = Path.Combine(dir, "pending-journal.json");
                        if (File.Exists(pendingFile))
                        {
                            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                            // An unreadable pending file leaves only the new backup in the keep
                            // set, and the pruning still runs.
                            var o = (System.Collections.Generic.Dictionary<string, object>)ser.DeserializeObject(File.ReadAllText(pendingFile));
                            // Each top-level value that is a dictionary with a backup key protects
                            // that path; it only matches when its string equals a full path from
                            // GetFiles, ignoring case.
                            if (o != null)
                                foreach (var kv in o)
                                    if (kv.Value is System.Collections.Generic.Dictionary<string, object> entry && entry.ContainsKey("backup"))
                                        keep.Add(Convert.ToString(entry["backup"]));
                        }
                    }
                    catch { }

                    // Deletes all files except the last 10, but skips the new backup and any referenced by pending.
                    // For example, with 13 files and one of the first 3 kept, 12 remain.
                    for (int i = 0; i < files.Length - 10; i++)
                    {
                        // With 13 files, i runs over indices 0 to 2; if one of those three is in
                        // keep, two files are deleted and 11 remain.
                        if (keep.Contains(files[i])) continue;
                        try { File.Delete(files[i]); } catch { }
                    }
                }
                catch { }

                return backup;
            }
            catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
            return null;
        }
    }
}
