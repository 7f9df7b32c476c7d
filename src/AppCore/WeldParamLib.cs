/*
 * Keeps a library of weld parameter groups, each a WeldParam with a "WP" id and five text fields,
 * and imports table rows into annotations. WeldParamLib turns any record into a tuple key built
 * from the five trimmed fields. It uses that key to dedupe, match and create groups, and
 * annotations point to their group through ParamId. ImportTableCore decodes CSV bytes into rows
 * and finds the header row with the unique-code column. It counts the rows, then may apply each
 * one to the annotation with that code and re-link the annotation to a matching or new group in
 * session.WeldParams.
 */
namespace TelsaTro.AppCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public static class WeldParamLib
{
    /// <summary>
    /// Only ids made of WP followed by digits count toward numbering; any other id is ignored by
    /// NextParamId.
    /// </summary>
    const string WpRe = @"^WP(\d+)$";
    /// <summary>
    /// This order fixes the layout of every tuple key, so reordering it changes all keys that
    /// TupleKey produces.
    /// </summary>
    public static readonly string[] Fields = { "lineNumber", "spec", "material", "thickness", "remark" };

    /// <summary>
    /// Always returns all five keys, with missing or null values as "" and every value trimmed;
    /// null or an unsupported type gives five empty strings.
    /// </summary>
    public static Dictionary<string, string> ParamFields(object p)
    {
        var o = new Dictionary<string, string>();
        foreach (var k in Fields) { var v = get(p, k); o[k] = (v ?? "").Trim(); }
        return o;
    }
    /// <summary>
    /// The key is a JSON array of the five trimmed values in Fields order, so " L1 " with nothing
    /// else set gives ["L1","","","",""]. It returns null when all five are empty, so blank records
    /// never form or match a group. Two records share a key only if all five trimmed values are
    /// equal, case included.
    /// </summary>
    public static string TupleKey(object p)
    {
        var t = ParamFields(p);
        var vals = new List<string>(); bool any = false;
        foreach (var k in Fields) { var v = t[k]; if (v.Length > 0) any = true; vals.Add(v); }
        if (!any) return null;
        return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(vals);
    }
    /// <summary>
    /// Dictionary&lt;string,object&gt; values go through Convert.ToString; a missing or null entry
    /// yields null, which ParamFields turns into "".
    /// </summary>
    static string get(object p, string k)
    {
        if (p is TorvoFen.Weld) { var w = (TorvoFen.Weld)p;
            switch (k) { case "lineNumber": return w.LineNumber; case "spec": return w.Spec; case "material": return w.Material; case "thickness": return w.Thickness; case "remark": return w.Remark; default: return null; }
        }
        if (p is WeldParam) { var w = (WeldParam)p;
            switch (k) { case "lineNumber": return w.LineNumber; case "spec": return w.Spec; case "material": return w.Material; case "thickness": return w.Thickness; case "remark": return w.Remark; default: return null; }
        }
        if (p is Dictionary<string, object>) { var d = (Dictionary<string, object>)p; return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : null; }
        if (p is Dictionary<string, string>) { var d = (Dictionary<string, string>)p; return d.ContainsKey(k) && d[k] != null ? d[k] : null; }
        return null;
    }

    /// <summary>
    /// Returns one above the highest numeric WP id, padded to at least four digits: WP0003 and
    /// WP0010 give WP0011, and an empty or null list gives WP0001. Gaps are not reused. Each call
    /// rescans the list, so adding each new group before the next call keeps ids increasing.
    /// </summary>
    public static string NextParamId(List<WeldParam> list)
    {
        int max = 0;
        foreach (var w in list ?? new List<WeldParam>())
        { if (w == null || string.IsNullOrEmpty(w.Id)) continue; var m = Regex.Match(w.Id, WpRe); if (!m.Success) continue; int n = int.Parse(m.Groups[1].Value); if (n > max) max = n; }
        return "WP" + (max + 1).ToString().PadLeft(4, '0');
    }

    /// <summary>
    /// When ids repeat, the first entry wins; null entries and entries without an id are left out.
    /// </summary>
    public static Dictionary<string, WeldParam> BuildParamIndex(List<WeldParam> list)
    {
        var idx = new Dictionary<string, WeldParam>();
        foreach (var w in list ?? new List<WeldParam>())
        { if (w == null || string.IsNullOrEmpty(w.Id)) continue; if (!idx.ContainsKey(w.Id)) idx[w.Id] = w; }
        return idx;
    }

    /// <summary>
    /// A ParamId that is missing from the index is treated the same as no group at all.
    /// </summary>
    public static WeldParam ParamOf(AppAnno anno, Dictionary<string, WeldParam> index)
    {
        if (anno == null || string.IsNullOrEmpty(anno.ParamId)) return null;
        WeldParam w; return index != null && index.TryGetValue(anno.ParamId, out w) ? w : null;
    }

    /// <summary>
    /// Returns the group's fields, or five empty strings when there is no group; the annotation's
    /// own fields are never used.
    /// </summary>
    public static Dictionary<string, string> EffectiveFields(AppAnno anno, Dictionary<string, WeldParam> index)
    {
        var w = ParamOf(anno, index);
        return w != null ? ParamFields(w) : ParamFields(null);
    }

    /// <summary>
    /// Builds the output from CloneAnno results. Annotations that already have a ParamId keep it.
    /// The others share one new group per distinct non-blank tuple, and blank ones get a null
    /// ParamId. Example: tuples A, A, B with no ids give WP0001, WP0001, WP0002, provided no
    /// annotation already uses those ids.
    /// </summary>
    public static void ExtractLift(List<AppAnno> annos, out List<AppAnno> outAnnos, out List<WeldParam> weldParams)
    {
        outAnnos = new List<AppAnno>();
        weldParams = new List<WeldParam>();
        var keyToId = new Dictionary<string, string>();
        var used = new HashSet<string>();
        int counter = 0;
        // Existing ids are gathered first so that new ids skip them.
        foreach (var e0 in annos ?? new List<AppAnno>()) if (e0 != null && !string.IsNullOrEmpty(e0.ParamId)) used.Add(e0.ParamId);
        Func<string> nextNewId = delegate {
            string id;
            // Ids restart from WP0001 on each call and skip the ids the annotations already
            // carry; they are not checked against any existing library.
            do { counter++; id = "WP" + counter.ToString().PadLeft(4, '0'); } while (used.Contains(id));
            used.Add(id);
            return id;
        };
        foreach (var a0 in annos ?? new List<AppAnno>())
        {
            var a = a0.CloneAnno();
            if (!string.IsNullOrEmpty(a.ParamId)) { outAnnos.Add(a); continue; }
            string key = TupleKey(a);
            if (key == null) { a.ParamId = null; outAnnos.Add(a); continue; }
            string id;
            if (!keyToId.TryGetValue(key, out id))
            {
                id = nextNewId();
                // The group stores the annotation's values untrimmed (null becomes ""), while the
                // key that dedupes them is built from trimmed values.
                var wp = new WeldParam {
                    Id = id, LineNumber = a.LineNumber ?? "", Spec = a.Spec ?? "", Material = a.Material ?? "", Thickness = a.Thickness ?? "", Remark = a.Remark ?? ""
                };
                keyToId[key] = id; weldParams.Add(wp);
            }
            a.ParamId = id; outAnnos.Add(a);
        }
    }

    /// <summary>
    /// Copies the group srcId into a new group with the next id, appends it to list and returns its
    /// id; it returns null if no group has srcId. The copy has the same tuple as its source.
    /// </summary>
    public static string DeriveGroup(List<WeldParam> list, string srcId)
    {
        WeldParam src = null;
        foreach (var w in list ?? new List<WeldParam>()) if (w != null && w.Id == srcId) { src = w; break; }
        if (src == null) return null;
        var nw = new WeldParam {
            Id = NextParamId(list), LineNumber = src.LineNumber, Spec = src.Spec, Material = src.Material, Thickness = src.Thickness, Remark = src.Remark
        };
        list.Add(nw);
        return nw.Id;
    }

    /// <summary>
    /// Adds one group per row whose tuple is non-blank and not yet present in the list or in an
    /// earlier row, and returns the new ids in order. Rows A, A, B against a list that already
    /// holds B add one group, for A.
    /// </summary>
    public static List<string> UpsertGroups(List<WeldParam> list, List<Dictionary<string, string>> rows)
    {
        var existing = new HashSet<string>();
        foreach (var w in list ?? new List<WeldParam>()) { string k = TupleKey(w); if (k != null) existing.Add(k); }
        var added = new List<string>();
        foreach (var r in rows ?? new List<Dictionary<string, string>>())
        {
            string k = TupleKey(r);
            if (k == null || existing.Contains(k)) continue;
            existing.Add(k);
            var f = ParamFields(r);
            var wp = new WeldParam {
                Id = NextParamId(list), LineNumber = f["lineNumber"], Spec = f["spec"], Material = f["material"], Thickness = f["thickness"], Remark = f["remark"]
            };
            list.Add(wp);
            added.Add(wp.Id);
        }
        return added;
    }

    /// <summary>
    /// Both sides are trimmed and compared case-sensitively, and the first hit wins; a blank
    /// lineNumber matches the first group whose line number is blank.
    /// </summary>
    public static WeldParam MatchByLineNumber(List<WeldParam> list, string lineNumber)
    {
        string t = (lineNumber ?? "").Trim();
        foreach (var w in list ?? new List<WeldParam>()) if (w != null && (w.LineNumber ?? "").Trim() == t) return w;
        return null;
    }

    /// <summary>
    /// Returns the first group whose whole tuple key equals that of fields, or null when fields are
    /// all blank.
    /// </summary>
    public static WeldParam MatchByTuple(List<WeldParam> list, Dictionary<string, string> fields)
    {
        string key = TupleKey(fields);
        if (key == null) return null;
        foreach (var w in list ?? new List<WeldParam>()) if (TupleKey(w) == key) return w;
        return null;
    }

    /// <summary>
    /// Writes the trimmed values onto the annotation and then links it. A blank tuple or a null lib
    /// clears ParamId. Otherwise the first group with an identical tuple is reused, or a new group
    /// is appended to lib. Returns the linked id or null.
    /// </summary>
    public static string ApplyParamFields(List<WeldParam> lib, AppAnno a,
        string lineNumber, string spec, string material, string thickness, string remark)
    {
        if (a == null) return null;
        var f = ParamFields(new Dictionary<string, string> {
            { "lineNumber", lineNumber ?? "" }, { "spec", spec ?? "" }, { "material", material ?? "" }, { "thickness", thickness ?? "" }, { "remark", remark ?? "" }
        });
        a.LineNumber = f["lineNumber"]; a.Spec = f["spec"]; a.Material = f["material"]; a.Thickness = f["thickness"]; a.Remark = f["remark"];
        if (TupleKey(f) == null) { a.ParamId = null; return null; }
        if (lib == null) { a.ParamId = null; return null; }
        var m = MatchByTuple(lib, f);
        if (m != null) { a.ParamId = m.Id; return m.Id; }
        var nw = new WeldParam {
            Id = NextParamId(lib), LineNumber = f["lineNumber"], Spec = f["spec"], Material = f["material"], Thickness = f["thickness"], Remark = f["remark"]
        };
        lib.Add(nw); a.ParamId = nw.Id; return nw.Id;
    }
}

public static class ImportTableCore
{
    /// <summary>
    /// Diagnostic sink; it does nothing unless a caller replaces it.
    /// </summary>
    public static Action<string> Log = delegate { };

    public static List<string[]> ParseCsv(byte[] bytes)
    {
        string text;
        // The strict UTF-8 decoder throws on invalid bytes, which triggers the fallback to code
        // page 936. If that fails too, the text is empty and no rows come back.
        try { text = new System.Text.UTF8Encoding(false, true).GetString(bytes ?? new byte[0]); }
        catch { try { text = System.Text.Encoding.GetEncoding(936).GetString(bytes ?? new byte[0]); } catch { text = ""; } }
        return ParseCsvText(text);
    }

    public static List<string[]> ParseCsvText(string text)
    {
        var rows = new List<string[]>();
        if (text == null) return rows;
        // All line endings become \n so that one split handles CRLF, CR and LF files.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        string pending = null;
        foreach (var line in text.Split(new[] { '\n' }))
        {
            string cur = pending == null ? line : pending + "\n" + line;
            // An odd number of quotes means a quoted cell continues on the next line. Example:
            // 'a,"x' followed by 'y",b' join into 'a,"x\ny",b', which has two quotes and so
            // becomes one row: a | x\ny | b.
            if (cur.Count(ch => ch == '"') % 2 == 1) { pending = cur; continue; }
            pending = null;
            if (cur.Trim().Length == 0) continue;
            rows.Add(ParseCsvLine(cur));
        }
        // A quote left unclosed at the end of the text still produces a final row.
        if (pending != null && pending.Trim().Length > 0) rows.Add(ParseCsvLine(pending));
        return rows;
    }

    /// <summary>
    /// Splits on commas outside quotes. Inside quotes a doubled "" yields one literal quote, and
    /// the quote marks themselves are dropped. Always returns at least one cell, so an empty line
    /// gives [""] and a trailing comma adds an empty last cell.
    /// </summary>
    static string[] ParseCsvLine(string line)
    {
        var cells = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inQuote = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuote)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else inQuote = false;
                }
                else sb.Append(c);
            }
            else { if (c == '"') inQuote = true; else if (c == ',') { cells.Add(sb.ToString()); sb.Length = 0; } else sb.Append(c); }
        }
        cells.Add(sb.ToString());
        return cells.ToArray();
    }

    /// <summary>
    /// Works in two passes. The first counts rows, confirmations, prefix and suffix cells and code
    /// matches. If needAsk is set and importAll is false, it returns those counts without changing
    /// anything. The second pass applies the rows. Any exception ends up in result["error"].
    /// </summary>
    public static Dictionary<string, object> ProcessRows(AnnotationSession session, List<string[]> tableData, bool importAll)
    {
        var result = new Dictionary<string, object> { { "ok", false }, { "needAsk", false }, { "rows", 0 }, { "matched", 0 }, { "prefix", 0 }, { "suffix", 0 }, { "updated", 0 }, { "skipped", 0 }, { "notFound", 0 } };
        try {
        // At least a header row and one data row are required.
        if (session == null || tableData == null || tableData.Count < 2) { result["error"] = "表格内容为空"; return result; }
        var hh = TorvoFen.ImportLedger.FindHeaderRow(tableData);
        if (hh == null) {
            var cand = tableData[0] ?? new string[0];
            var first = new List<string>();
            foreach (var x in cand) { var s = (x ?? "").Trim(); if (s.Length > 0) first.Add(s); }
            result["error"] = "没找到“唯一码”列，无法匹配标注。\n请用软件导出的表格（自带“唯一码”列，勿删除或改名），填好后再导入。\n\n读到的第一行内容：" + (first.Count > 0 ? string.Join("、", first) : "(空)");
            return result;
        }
        var headers = hh.Headers; int codeIdx = hh.CodeIndex;
        int confirmIdx = -1;
        // The first header containing the confirm text, or "confirm" in any case, becomes the
        // confirm column; -1 means every row counts as confirmed.
        for (int k = 0; k < headers.Length; k++)
        {
            var h = headers[k] ?? "";
            if (h.Contains("修改确认") || System.Text.RegularExpressions.Regex.IsMatch(h, "confirm", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { confirmIdx = k; break; }
        }
        bool hasPrefix = headers.Any(h => (h ?? "").Contains("前缀"));
        bool hasSuffix = headers.Any(h => (h ?? "").Contains("后缀"));
        var codeToAnno = new Dictionary<string, AppAnno>(StringComparer.Ordinal);
        // The first annotation with a given code wins, compared ordinally; lookups use the trimmed
        // code from the table.
        foreach (var a in session.Annos) if (a != null && a.UniqueCode != null && a.UniqueCode.Length > 0 && !codeToAnno.ContainsKey(a.UniqueCode)) codeToAnno[a.UniqueCode] = a;
        var dataRows = new List<string[]>();
        for (int i = hh.HeaderRowIdx + 1; i < tableData.Count; i++)
        {
            var row = tableData[i]; if (row == null || row.Length == 0) continue;
            // Rows with a blank code are dropped here, before any counting.
            string code = codeIdx < row.Length ? (row[codeIdx] ?? "") : ""; if (code.Trim().Length == 0) continue;
            dataRows.Add(row);
        }
        int confirmed = 0, hasPF = 0, hasSF = 0, wouldMatch = 0;
        int prefixIdx = Array.FindIndex(headers, h => (h ?? "").Contains("前缀"));
        int suffixIdx = Array.FindIndex(headers, h => (h ?? "").Contains("后缀"));
        foreach (var row in dataRows)
        {
            if (confirmIdx == -1 || (confirmIdx < row.Length && TorvoFen.ImportLedger.ConfirmYes(row[confirmIdx]))) confirmed++;
            if (prefixIdx >= 0 && prefixIdx < row.Length && (row[prefixIdx] ?? "").Trim().Length > 0) hasPF++;
            if (suffixIdx >= 0 && suffixIdx < row.Length && (row[suffixIdx] ?? "").Trim().Length > 0) hasSF++;
            string code = codeIdx < row.Length ? (row[codeIdx] ?? "").Trim() : "";
            if (codeIdx < row.Length && codeToAnno.ContainsKey(code)) wouldMatch++;
        }
        // Example: a confirm column exists and none of 5 rows is confirmed, so needAsk is true;
        // calling again with importAll true applies all 5 rows.
        bool needAsk = confirmIdx != -1 && confirmed == 0 && dataRows.Count > 0;
        result["needAsk"] = needAsk; result["rows"] = dataRows.Count; result["matched"] = wouldMatch;
        result["prefix"] = hasPF; result["suffix"] = hasSF;
        if (needAsk && !importAll) { result["ok"] = true; return result; }

        int updated = 0, notFound = 0, skipped = 0;
        int diagLeft = 2;
        var ctx = new TorvoFen.ImportCtx {
            CodeIndex = codeIdx,
            HasPrefixCol = hasPrefix,
            HasSuffixCol = hasSuffix,
            IsCodeCol = TorvoFen.ImportLedger.IsCodeCol
        };
        var cIdx = ctx;
        // Groups are re-linked only if at least one parameter column header is present; otherwise
        // session.WeldParams is left as it is.
        bool anyParamCol = headers.Any(h => (h ?? "").Contains("管线号") || (h ?? "").Contains("规格") || (h ?? "").Contains("材质") || (h ?? "").Contains("壁厚") || (h ?? "").Contains("备注"));
        Dictionary<string, WeldParam> pidToWp = anyParamCol ? WeldParamLib.BuildParamIndex(session.WeldParams) : null;
        foreach (var row in dataRows)
        {
            string code = (codeIdx < row.Length ? (row[codeIdx] ?? "") : "").Trim();
            if (code.Length == 0) continue;
            // Without importAll, and only when a confirm column exists, unconfirmed rows are
            // counted as skipped.
            if (!importAll && confirmIdx != -1 && (confirmIdx >= row.Length || !TorvoFen.ImportLedger.ConfirmYes(row[confirmIdx]))) { skipped++; continue; }
            AppAnno a;
            if (!codeToAnno.TryGetValue(code, out a)) { notFound++; continue; }
            TorvoFen.ImportLedger.ApplyImportRow(headers, row, cIdx, a);
            if (anyParamCol)
            {
                // The group is looked up from the annotation's ParamId as it stands after the row
                // was applied.
                var wp = WeldParamLib.ParamOf(a, pidToWp);
                // Annotation fields still empty take the value from its current group. Example:
                // group spec S1, annotation spec "", new material M2 gives the tuple with S1 and
                // M2, which then matches a group or creates one.
                WeldParamLib.ApplyParamFields(session.WeldParams, a,
                    ada(a.LineNumber, wp != null ? wp.LineNumber : ""), ada(a.Spec, wp != null ? wp.Spec : ""),
                    ada(a.Material, wp != null ? wp.Material : ""), ada(a.Thickness, wp != null ? wp.Thickness : ""), ada(a.Remark, wp != null ? wp.Remark : ""));
            }
            session.MarkAnnoId(a.Id);
            // Only the first two updated rows are logged.
            if (diagLeft > 0) { Log("diag-import: headers=" + string.Join("|", headers) + " row=" + string.Join("|", row) + " id=" + a.Id); diagLeft--; }
            updated++;
        }
        result["ok"] = true; result["updated"] = updated; result["skipped"] = skipped; result["notFound"] = notFound;
        } catch (Exception ex) { result["error"] = ex.Message; }
        return result;
    }

    /// <summary>
    /// Returns cur unless it is null or empty; otherwise it returns gv, with null turned into "".
    /// </summary>
    internal static string ada(string cur, string gv) { return string.IsNullOrEmpty(cur) ? (gv ?? "") : cur; }
}
