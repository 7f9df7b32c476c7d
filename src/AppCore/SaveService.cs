/*
 * Saves an annotation session into its PDF through the pdfcore client and keeps a per-file
 * baseline so that the next save can be a delta. A save takes the process-wide gate and plans
 * through DeltaPlanner against the stored baseline. It then backs the file up and records it with
 * PowerGuard, cuts off the old marker tail, and has the kernel open and write the file. After that
 * it writes and verifies a new marker, stores the session as the new baseline and marks the
 * PowerGuard entry done. Every outcome, success or failure, returns the same result dictionary
 * after Finish has timed and logged it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using TelsaTro.TalrolorClients;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Saves an AnnotationSession into its PDF through the pdfcore client: a delta (only the changed
    /// pages) when DeltaPlanner allows it against this file's baseline, else a full save. The file is
    /// backed up to the save journal first (no backup, no write), the marker tail is written after
    /// the kernel, read back and checked, and every save is logged.
    /// </summary>
    public sealed class SaveService
    {
        /// <summary>One save at a time reaches the kernel, whose open document is process-wide.</summary>
        public static readonly object KernelSaveGate = new object();

        /// <summary>Raised with the kernel's answer when it refuses the save by licence (rc -97).</summary>
        public event Action<Dictionary<string, object>> AuthDenied;

        /// <summary>
        /// Keyed by full path, ignoring case, so a relative path and its absolute form share one
        /// entry; each access locks the dictionary.
        /// </summary>
        private readonly Dictionary<string, DeltaState> baselines = new Dictionary<string, DeltaState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A path that GetFullPath rejects is used as given, and null becomes "".
        /// </summary>
        private static string KeyOf(string path) { try { return Path.GetFullPath(path); } catch { return path ?? ""; } }

        /// <summary>True when another handle holds the file so that a full rewrite would fail.</summary>
        public static bool FullSavePrecheck(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            // Only a handle that no one else holds can be opened with FileShare.None, so an
            // IOException here means the file is held; any other exception, such as access denied,
            // reports false.
            try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false; }
            catch (IOException) { return true; }
            catch { return false; }
        }

        /// <summary>Takes the session as the file's baseline, so the next save can be a delta. Only a file that carries a marker has one.</summary>
        public bool RegisterBaseline(string path, AnnotationSession session)
        {
            if (session == null || string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            // A null result means the file has no marker, so no baseline is kept.
            var meta = MarkerTail.Read(path);
            if (meta == null) return false;
            var db = meta.ContainsKey("_deltaBase") ? meta["_deltaBase"] as Dictionary<string, object> : null;
            int deltaCount = 0;
            // The marker's delta count carries over; a missing or unparsable value stays 0, and
            // the next delta save then writes 1.
            if (db != null && db.ContainsKey("deltaCount")) int.TryParse(Convert.ToString(db["deltaCount"]), out deltaCount);
            lock (baselines) baselines[KeyOf(path)] = StateOf(session, path, deltaCount);
            return true;
        }

        public DeltaPlan PlanOnly(string path, AnnotationSession session, long baseLen, int markerBytes)
        {
            return DeltaPlanner.Plan(session, BaselineOf(path), path, markerBytes);
        }

        /// <summary>pageInfo: the document's page geometry (PdfDocument.PageInfo); the marker then binds each page with welds to its crop box and rotation.</summary>
        public Dictionary<string, object> Save(IPdfCoreClient core, string path, AnnotationSession session, long baseLen, string tmpDir, Func<int, DocPage> pageInfo = null)
        {
            lock (KernelSaveGate) return SaveLocked(core, path, session, baseLen, tmpDir, pageInfo);
        }

        private Dictionary<string, object> SaveLocked(IPdfCoreClient core, string path, AnnotationSession session, long baseLen, string tmpDir, Func<int, DocPage> pageInfo)
        {
            var sw = Stopwatch.StartNew();
            var res = new Dictionary<string, object> { { "ok", false }, { "backend", core != null ? core.Backend : "" }, { "file", path } };
            DeltaPlan plan = null;
            string payloadFile = null;
            try
            {
                long tag = MarkerTail.LastTagPosition(path);
                // Marker size is the distance from the last tag to the end: a 10,000-byte file
                // with its tag at 9,400 gives 600; with no tag it is 0.
                long markerBytes = tag > 0 && File.Exists(path) ? new FileInfo(path).Length - tag : 0;
                DeltaState baseline = BaselineOf(path);
                // Planning comes before the checks below, so the log records mode and reason even
                // when the save cannot start.
                plan = DeltaPlanner.Plan(session, baseline, path, markerBytes);
                bool delta = plan.Eligible;
                res["mode"] = delta ? "delta" : "full";
                res["reason"] = plan.Reason;
                res["changedPagesCount"] = delta ? plan.ChangedPages.Count : 0;
                // Sorted and comma-joined, for example "2,5,7"; a full save logs an empty list and
                // a count of 0.
                res["changedPages"] = delta ? string.Join(",", plan.ChangedPages.OrderBy(p => p)) : "";

                if (core == null) return Finish(res, sw, tmpDir, "open-fail: no pdfcore client");
                if (!File.Exists(path)) return Finish(res, sw, tmpDir, "open-fail: 文件不存在");
                string backup = SaveJournal.Backup(path);
                // Without a backup nothing has been changed yet, so the original file is left
                // exactly as it was.
                if (backup == null) { res["reason"] = "journal-failed"; return Finish(res, sw, tmpDir, "保存前备份失败，未写入原文件：" + SaveJournal.LastError); }
                // From here on, each failure path calls RestorePending before it returns.
                PowerGuard.WritePending(path, backup);

                // The old marker goes first, so the kernel writes onto the bare PDF and the new marker ends the file.
                if (tag > 0) using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) fs.SetLength(tag);
                // The kernel opens the file only after the old marker is cut off.
                var open = core.Open(path, baseLen);
                if (open == null || !Truthy(open, "ok"))
                {
                    PowerGuard.RestorePending(path);
                    return Finish(res, sw, tmpDir, "open-fail: " + (open != null && open.ContainsKey("error") ? Convert.ToString(open["error"]) : core.LastError));
                }

                // A short random name keeps parallel processes apart; the finally block deletes
                // the file on every path.
                payloadFile = Path.Combine(Path.GetTempPath(), "save-payload-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
                // The serializer's default length limit would reject a large request, so it is
                // raised to the maximum; the file is written as UTF-8 without BOM.
                File.WriteAllText(payloadFile, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(plan.Request), new UTF8Encoding(false));
                var kr = delta ? core.SaveAppend(payloadFile, path) : core.Save(payloadFile, path, "full");
                if (kr == null || !Truthy(kr, "ok"))
                {
                    PowerGuard.RestorePending(path);
                    // Copies the kernel's rc, lic and detail into the logged result when it
                    // returned them.
                    if (kr != null) foreach (var k in new[] { "rc", "lic", "detail" }) if (kr.ContainsKey(k)) res[k] = kr[k];
                    string err = kr != null && kr.ContainsKey("error") ? Convert.ToString(kr["error"]) : (core.LastError ?? "save-fail");
                    if (kr != null && AuthNoticeModel.IsAuthDeny(kr))
                    {
                        res["reason"] = "license";
                        // The result is logged before the handler runs, and an exception from the
                        // handler is swallowed so that the caller still gets the result.
                        Finish(res, sw, tmpDir, err);
                        var h = AuthDenied; if (h != null) try { h(res); } catch { }
                        return res;
                    }
                    return Finish(res, sw, tmpDir, err);
                }

                // A delta save counts one more than the baseline, so a count of 2 becomes 3; a
                // full save resets the count to 0.
                int deltaCount = delta ? baseline.DeltaCount + 1 : 0;
                // Each distinct page that carries a non-external annotation gets one binding, in
                // ascending page order; there are none when no page geometry is supplied.
                var bindings = pageInfo == null ? null : session.Annos.Where(a => a != null && !a.External).Select(a => a.Page).Distinct().OrderBy(p => p)
                    .Select(p => { var pi = pageInfo(p); return new Dictionary<string, object> { { "page", p }, { "cropBox", new object[] { pi.CbL, pi.CbB, pi.CbR, pi.CbT } }, { "rot", pi.Rot } }; }).ToList();
                res["marker"] = MarkerTail.Write(path, MarkerTail.BuildMeta(session, session.PageCount, DeltaPlanner.Fingerprint(path), deltaCount, bindings));
                var verify = SaveVerify.Verify(path, session);
                // A failed or unavailable verification is recorded but does not undo the save; ok
                // is still set to true.
                res["verified"] = verify.Ok && !verify.Unavailable;
                if (!verify.Ok) res["verifyMessage"] = verify.Message;
                session.OnSaveOk(delta);
                // The new baseline is taken after the marker is written, so its fingerprint
                // matches the file as it now stands.
                lock (baselines) baselines[KeyOf(path)] = StateOf(session, path, deltaCount);
                PowerGuard.MarkDone(path);
                res["ok"] = true;
                return Finish(res, sw, tmpDir, null);
            }
            catch (Exception e)
            {
                // A failure inside RestorePending is swallowed so that the original error is the
                // one reported.
                try { PowerGuard.RestorePending(path); } catch { }
                return Finish(res, sw, tmpDir, e.GetType().Name + ": " + e.Message);
            }
            finally
            {
                if (payloadFile != null) try { File.Delete(payloadFile); } catch { }
            }
        }

        private DeltaState BaselineOf(string path)
        {
            DeltaState st;
            // Stays null for a file with no registered baseline, and the planner receives that
            // null.
            lock (baselines) baselines.TryGetValue(KeyOf(path), out st);
            return st;
        }

        private static DeltaState StateOf(AnnotationSession s, string path, int deltaCount)
        {
            return new DeltaState
            {
                DeltaCount = deltaCount,
                Annos = DeltaPlanner.BucketCanon(s.Annos),
                Lines = DeltaPlanner.BucketCanonLines(s.Lines),
                Stickers = DeltaPlanner.BucketCanonStickers(s.Stickers),
                BaseFingerprint = DeltaPlanner.Fingerprint(path)
            };
        }

        private static Dictionary<string, object> Finish(Dictionary<string, object> res, Stopwatch sw, string tmpDir, string error)
        {
            if (error != null) res["error"] = error;
            res["elapsedMs"] = sw.ElapsedMilliseconds;
            // The log gets a copy taken at this point, and a logging failure never changes the
            // result.
            try { SaveLog.Write(new Dictionary<string, object>(res), tmpDir); } catch { }
            return res;
        }

        private static bool Truthy(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return false;
            object v = d[k]; if (v is bool) return (bool)v;
            // A bool is taken as it is and a number counts when it is non-zero; anything that
            // fails to convert, such as the string "true", counts as false.
            try { return Convert.ToDouble(v) != 0; } catch { return false; }
        }
    }
}
