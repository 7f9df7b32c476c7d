/*
 * Turns a list of rename requests into an ordered list of full old and new paths, then performs
 * those renames on disk. Plan validates each entry and builds its target name. It then orders the
 * pairs so a name is freed before another pair takes it, rejects cycles, and gives colliding
 * targets a numeric suffix. Execute moves the pairs in list order and reports an outcome for each
 * one. The order Plan produces is what keeps chained renames from landing on a name that is still
 * occupied; the two methods share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace TelsaTro.AppCore
{
    public static class RenameCore
    {
        /// <summary>
        /// True only for a non-empty name that contains a reserved path character; null or empty
        /// counts as legal, so callers reject blank names separately.
        /// </summary>
        public static bool Illegal(string name)
        {
            return !string.IsNullOrEmpty(name) && IllegalRe.IsMatch(name);
        }

        // entries listed: OldName, NewName (trimmed), optional Ext/TargetFull/IsDir, Loc = containing folder (if omitted we use fallbackDir).
        // Returns list of RenamePair; returns null on error (message via out).
        public static List<RenamePair> Plan(List<RenameEntry> entries, string fallbackDir, out string error)
        {
            // On every failure path error is set and null is returned, so callers must check for
            // null rather than an empty list; the catch below turns any unexpected exception into
            // the same shape.
            error = "";
            List<RenamePair> pairs = new List<RenamePair>();
            try
            {
                if (entries == null) entries = new List<RenameEntry>();
                foreach (var e in entries)
                {
                    if (e == null) continue;
                    string nn = (e.NewName ?? "").Trim();
                    if (nn.Length == 0) continue;                       // blank new name = leave as-is
                    if (Illegal(nn)) { error = "「" + e.OldName + "」的新名称含非法字符 \\/:*?\"<>|，已取消本次执行（可逐行修改后重试）"; return null; }
                    if (nn == "." || nn == "..") { error = "「" + e.OldName + "」的新名称无效，已取消本次执行"; return null; }
                    // TargetFull wins when given; otherwise a folder keeps the bare new name and a
                    // file gets NewName plus Ext, e.g. NewName "report" with Ext ".txt" gives
                    // "report.txt".
                    string target = !string.IsNullOrEmpty(e.TargetFull) ? e.TargetFull
                                  : (e.IsDir ? nn : nn + (string.IsNullOrEmpty(e.Ext) ? "" : e.Ext));
                    // Ordinal comparison is case-sensitive, so "a.txt" to "A.txt" is kept as a
                    // real rename.
                    if (string.Equals(target, e.OldName, StringComparison.Ordinal)) continue; // unchanged
                    string loc = !string.IsNullOrEmpty(e.Loc) ? e.Loc : fallbackDir;
                    if (string.IsNullOrEmpty(loc)) { error = "缺少条目所在文件夹"; return null; }
                    // Old and new paths are both combined with the same folder.
                    pairs.Add(new RenamePair { Old = Path.Combine(loc, e.OldName), New = Path.Combine(loc, target) });
                }
                if (pairs.Count == 0) { error = "没有需要重命名的条目（新名称全部为空或未变化）"; return null; }

                // Swap/cycle detection: a target matching ANOTHER pair's old path -> chain/swap.
                if (pairs.Count > 1)
                {
                    // Repeatedly takes the first remaining pair whose target is not another
                    // remaining pair's old path, so a name is vacated before it is reused.
                    // Example: A→B with B→C yields B→C first, then A→B. A→B with B→A leaves
                    // nothing to pick and is reported as a cycle. The guard caps the loop at 1000
                    // picks.
                    List<RenamePair> okOrder = new List<RenamePair>();
                    List<RenamePair> remaining = new List<RenamePair>(pairs);
                    int guard = 0;
                    while (remaining.Count > 0 && guard++ < 1000)
                    {
                        int pick = -1;
                        for (int i = 0; i < remaining.Count; i++)
                        {
                            string tgtLc = remaining[i].New.ToLowerInvariant();
                            bool conflicts = false;
                            for (int j = 0; j < remaining.Count && !conflicts; j++)
                                if (j != i && string.Equals(remaining[j].Old, tgtLc, StringComparison.OrdinalIgnoreCase)) conflicts = true;
                            if (!conflicts) { pick = i; break; }
                        }
                        if (pick < 0) break; // cycle
                        okOrder.Add(remaining[pick]);
                        remaining.RemoveAt(pick);
                    }
                    if (remaining.Count > 0)
                    {
                        error = "存在循环改名（如 A→B 同时 B→A），无法一次完成。请分两次执行，或换一组名称（未做任何改动）";
                        return null;
                    }
                    pairs = okOrder;
                }

                // Duplicate-target detection within the batch and outside the batch (that level).
                Dictionary<string, int> batchTargets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Counts how many pairs share each target file name, case-insensitively; a count
                // above 1 marks every one of those pairs as colliding.
                foreach (var p in pairs)
                {
                    string nm = Path.GetFileName(p.New);
                    int c0; batchTargets.TryGetValue(nm, out c0); batchTargets[nm] = c0 + 1;
                }
                // Occupied names come only from the entries' current names; the folder itself is
                // not read here. Each processed pair frees its old name and claims its final name,
                // so in the chain above B→C frees "B" before A→B checks it.
                HashSet<string> currentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in entries) if (e != null && !string.IsNullOrEmpty(e.OldName)) currentNames.Add(e.OldName);
                List<RenamePair> resolved = new List<RenamePair>();
                foreach (var p in pairs)
                {
                    string oldName = Path.GetFileName(p.Old);
                    if (!string.IsNullOrEmpty(oldName)) currentNames.Remove(oldName);
                    string newName = Path.GetFileName(p.New);
                    string newDir = Path.GetDirectoryName(p.New);
                    int bc; batchTargets.TryGetValue(newName, out bc);
                    string use = newName;
                    bool collides = bc > 1 || currentNames.Contains(newName);
                    if (collides)
                    {
                        // e.g. 改一 -> 1 but 1 already exists (or two new files both become "改一")
                        int n = 1;
                        // Tries name-1, name-2 and so on, keeping the extension last: if "1.txt"
                        // is taken the result is "1-1.txt", then "1-2.txt". When two pairs both
                        // target "x", neither keeps "x": the first gets "x-1" and the second
                        // "x-2", because the batch count stays 2.
                        while (true)
                        {
                            string ext = Path.GetExtension(newName);
                            string bare = string.IsNullOrEmpty(ext) ? newName : newName.Substring(0, newName.Length - ext.Length);
                            string cand = (string.IsNullOrEmpty(ext) ? newName : bare) + "-" + n + ext;
                            if (!currentNames.Contains(cand)) { use = cand; break; }
                            n++;
                        }
                    }
                    currentNames.Add(use);
                    // When the new path has no directory part, the bare resolved name is used.
                    resolved.Add(new RenamePair { Old = p.Old, New = string.IsNullOrEmpty(newDir) ? use : Path.Combine(newDir, use) });
                }
                pairs = resolved;
                return pairs;
            }
            catch (Exception ex)
            {
                error = "规划失败：" + ex.Message;
                return null;
            }
        }

        // Sequential rename. Returns dictionary {ok, results: [...], error?}.
        public static Dictionary<string, object> Execute(List<RenamePair> pairs)
        {
            // Each pair runs in its own try, so a failure is recorded with ok=false and its
            // message, and the next pair still runs. The top-level ok stays true even when
            // individual pairs fail; only an exception outside that loop returns ok=false,
            // together with the results gathered so far.
            List<object> results = new List<object>();
            try
            {
                if (pairs == null) pairs = new List<RenamePair>();
                foreach (var p in pairs)
                {
                    try
                    {
                        bool srcIsDir = Directory.Exists(p.Old);
                        bool srcIsFile = File.Exists(p.Old);
                        if (!srcIsDir && !srcIsFile)
                        {
                            results.Add(new Dictionary<string, object> { { "ok", false }, { "old", p.Old }, { "new", p.New }, { "error", "原条目不存在" } });
                            continue;
                        }
                        // Moves are never overwrites. An existing target skips that pair and
                        // records a failure for it.
                        // A change in letter case alone points at the source itself on a
                        // case-insensitive file system, so it is not treated as an existing target.
                        bool caseOnly = string.Equals(p.Old, p.New, StringComparison.OrdinalIgnoreCase);
                        bool destExists = !caseOnly && (File.Exists(p.New) || Directory.Exists(p.New));
                        if (destExists)
                        {
                            results.Add(new Dictionary<string, object> { { "ok", false }, { "old", p.Old }, { "new", p.New }, { "error", "目标已存在" } });
                            continue;
                        }
                        if (srcIsDir && caseOnly)
                        {
                            // Folders renamed by case only go through a temporary name first.
                            string tmp = p.Old + "." + Guid.NewGuid().ToString("N");
                            Directory.Move(p.Old, tmp);
                            Directory.Move(tmp, p.New);
                        }
                        else if (srcIsDir) Directory.Move(p.Old, p.New); else File.Move(p.Old, p.New);
                        results.Add(new Dictionary<string, object> { { "ok", true }, { "old", p.Old }, { "new", p.New } });
                    }
                    catch (Exception ex)
                    {
                        results.Add(new Dictionary<string, object> { { "ok", false }, { "old", p.Old }, { "new", p.New }, { "error", ex.Message } });
                    }
                }
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object> { { "ok", false }, { "error", ex.Message }, { "results", results } };
            }
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "results", results }
            };
        }

        /// <summary>
        /// Matches any one of the nine characters \ / : * ? " &lt; &gt; |.
        /// </summary>
        private static readonly Regex IllegalRe = new Regex(@"[\\/:*?""<>|]");
    }
}
