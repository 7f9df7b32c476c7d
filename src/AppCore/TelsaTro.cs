/*
 * Drives an external PDF command tool, reached through KernelTool, to count pages and to merge and
 * split PDFs, and moves a side data block read and written by MarkerTail from the source files
 * into the results. Merge and Split check their inputs, write a JSON job spec to a temporary file,
 * run the tool on it, and delete the spec in a finally block. Both report through a dictionary
 * holding "ok" plus either "error" or result fields. After a successful merge, MergeCarry
 * renumbers each source's per-page items into merged page order; after a split, CarryMeta
 * renumbers source items for each slice, and slices may then be renamed after bookmark titles. A
 * failure while carrying data never turns a successful merge or split into a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TelsaTro.AppCore {

/// <summary>
/// Holds no state; every method takes all of its inputs as arguments.
/// </summary>
public static class PdfToolsCore {
  /// <summary>
  /// Returns 0 for a missing or unavailable tool, a null reply, a reply whose "ok" is not truthy,
  /// or any exception, so callers cannot tell an empty file from a failure; otherwise it returns
  /// the "pages" field, which defaults to 0.
  /// </summary>
  public static int PageCount(KernelTool tool, string pdfPath) {
    try {
      if (tool == null || !tool.Available) return 0;
      var d = tool.PageCount(pdfPath);
      if (d == null || !KernelTool.Truthy(d, "ok")) return 0;
      return KernelTool.Int(d, "pages", 0);
    } catch { return 0; }
  }

  /// <summary>
  /// Each item contributes its path and its trimmed range text, with null ranges becoming empty,
  /// and list order becomes the page order of the output. Returns ok, plus pages and, when the data
  /// block was carried, the carried count.
  /// </summary>
  public static Dictionary<string, object> Merge(KernelTool tool, List<PdfMergeItem> files, string outPdf) {
    var r = new Dictionary<string, object> { { "ok", false } };
    // A null tool gets a fixed message; an unavailable tool reports its own LastError.
    if (tool == null || !tool.Available) { r["error"] = tool != null ? tool.LastError : "pdftools 不可用"; return r; }
    if (files == null || files.Count < 2) { r["error"] = "至少需要 2 个文件才能合并"; return r; }
    try {
      var spec = new Dictionary<string, object> {
        { "out", outPdf },
        { "files", files.Select(f => (object)new Dictionary<string, object> { { "path", f.Path }, { "range", (f.Range ?? "").Trim() } }).ToList() }
      };
      var js = new JavaScriptSerializer();
      var dir = Path.GetDirectoryName(outPdf);
      // The output folder is created first because the spec file is written into it.
      if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
      // An empty directory part leaves a bare file name, so the spec lands in the current
      // directory; only a null directory falls back to the system temp folder.
      var tmp = Path.Combine(dir ?? Path.GetTempPath(), "pdftools-merge-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
      // Written as UTF-8 without a byte order mark.
      File.WriteAllText(tmp, js.Serialize(spec), new UTF8Encoding(false));
      try {
        var d = tool.RunRaw(new[] { "merge", "--json", tmp }, 300000);
        // A null reply is treated as a failure to run, and the tool's LastError is reported.
        if (d == null) { r["error"] = tool.LastError; return r; }
        bool ok = KernelTool.Truthy(d, "ok");
        r["ok"] = ok;
        if (ok) {
          r["pages"] = KernelTool.Int(d, "pages", 0);
          // 合并数据块转移：各源的 marker 尾部按合并顺序拼进合并件的尾部。
          try {
            // Runs only after the merged file exists, since MergeCarry requires outPdf on disk;
            // its carried count is copied only when it reports ok.
            var carry = MergeCarry(tool, files, outPdf);
            if (carry != null && KernelTool.Truthy(carry, "ok")) r["carried"] = carry.ContainsKey("carried") ? carry["carried"] : 0;
          } catch {  // 转移失败 ≠ 合并失败：合并本身已成功
          }
        } else r["error"] = KernelTool.Str(d, "error") + (d.ContainsKey("rc") ? " (rc=" + d["rc"] + ")" : "");
      } finally { try { File.Delete(tmp); } catch { } }
    } catch (Exception e) { r["error"] = e.Message; }
    return r;
  }

  /// <summary>
  /// Blank input becomes a name built from the current local time in yyyyMMdd_HHmmss form. The
  /// result then passes through FileNames.Safe with a fixed fallback, and ".pdf" is appended when
  /// the extension is missing in any letter case.
  /// </summary>
  public static string MergeFileName(string userInput) {
    string s = (userInput ?? "").Trim();
    if (s.Length == 0) s = "合并_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf";
    s = FileNames.Safe(s, "合并.pdf");
    if (!s.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) s = s + ".pdf";
    return s;
  }

  /// <summary>
  /// Fixed-size chunks are used when every has a value, and the ranges are then ignored; otherwise
  /// the explicit ranges are used. Bookmark titles are read before the split so the slices can be
  /// renamed afterwards.
  /// </summary>
  public static Dictionary<string, object> Split(KernelTool tool, string srcPdf, string outDir, string prefix, int? every, List<string> ranges) {
    var r = new Dictionary<string, object> { { "ok", false } };
    if (tool == null || !tool.Available) { r["error"] = tool != null ? tool.LastError : "pdftools 不可用"; return r; }
    if (string.IsNullOrEmpty(srcPdf) || !File.Exists(srcPdf)) { r["error"] = "源 PDF 不存在"; return r; }
    try {
      string safePrefix = FileNames.Safe(string.IsNullOrEmpty(prefix) ? "拆分" : prefix, "拆分");
      var spec = new Dictionary<string, object> {
        { "file", srcPdf },
        { "outDir", outDir ?? Path.GetDirectoryName(srcPdf) },
        { "prefix", safePrefix }
      };
      if (every.HasValue) {
        // Zero or negative chunk sizes are rejected before anything touches the disk.
        if (every.Value < 1) { r["error"] = "每档页数必须 ≥1"; return r; }
        spec["every"] = every.Value;
      } else {
        // Blank entries are dropped; if none remain, a single empty string is sent, which the
        // validation loop below skips.
        var rs = (ranges ?? new List<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
        if (rs.Count == 0) rs.Add("");
        foreach (var one in rs) {
          if (string.IsNullOrEmpty(one)) continue;
          // Each entry must be either "a-b" with 1 ≤ a ≤ b, or a bare page number. "3-1" and "0-2"
          // are rejected, "1,2" matches neither form, and a number too large for int makes
          // int.Parse throw, which the outer catch reports as the error.
          var m = Regex.Match(one.Trim(), @"^([0-9]+)\s*-\s*([0-9]+)$");
          if (m.Success) {
            int from = int.Parse(m.Groups[1].Value), to = int.Parse(m.Groups[2].Value);
            if (from < 1 || to < from) { r["error"] = "页码范围有误：" + one + "（起始页不能大于结束页）"; return r; }
          } else if (!Regex.IsMatch(one.Trim(), @"^[0-9]+$")) { r["error"] = "页码范围有误：" + one + "（格式应为 1-3 或 5）"; return r; }
        }
        // Validation trims each entry, but the untrimmed strings are what get sent.
        spec["ranges"] = rs;
      }
      var js = new JavaScriptSerializer();
      string dir = outDir ?? Path.GetDirectoryName(srcPdf);
      if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
      // 拆分前先读书签标题 → 切片按起始页对应的书签标题重命名。
      Dictionary<int, string> titleByPage = null;
      // Keeps only the first title seen for each page and ignores entries with a page below 1 or
      // an empty title; any failure here just disables renaming.
      try {
        var ob = tool.OutlineRead(srcPdf);
        if (ob != null && KernelTool.Truthy(ob, "ok") && ob.ContainsKey("outline")) {
          titleByPage = new Dictionary<int, string>();
          var arr = ob["outline"] as System.Collections.IEnumerable;
          if (arr != null) {
            foreach (var o in arr) {
              var d = o as Dictionary<string, object>;
              if (d == null) continue;
              int pg = KernelTool.Int(d, "page", 0);
              string ti = KernelTool.Str(d, "title");
              if (pg >= 1 && !string.IsNullOrEmpty(ti) && !titleByPage.ContainsKey(pg)) titleByPage[pg] = ti;
            }
          }
        }
      } catch { titleByPage = null; }

      // Like Merge, the spec is placed in the output folder, or in the temp folder when that
      // folder is null.
      var tmp = Path.Combine(dir ?? Path.GetTempPath(), "pdftools-split-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
      File.WriteAllText(tmp, js.Serialize(spec), new UTF8Encoding(false));
      try {
        var d = tool.RunRaw(new[] { "split", "--json", tmp }, 300000);
        if (d == null) { r["error"] = tool.LastError; return r; }
        bool ok = KernelTool.Truthy(d, "ok");
        r["ok"] = ok;
        if (ok) {
          r["outDir"] = KernelTool.Str(d, "outDir");
          var outs = new List<object>();
          // Outputs are copied into a new list that is also the returned "outputs" value, so the
          // renames below, which replace entries in place, show up in the result.
          var arr = d.ContainsKey("outputs") ? d["outputs"] as System.Collections.IEnumerable : null;
          if (arr != null) { foreach (var o in arr) outs.Add(o); }
          r["outputs"] = outs;
          // 切片数据块搬运：读源 PDF 的 marker，按各切片文件名中的页范围搬进切片。写失败不影响切片成功。
          try {
            // The source data block is read once and reused for every slice.
            var pgmeta = MarkerTail.Read(srcPdf);
            if (pgmeta != null) {
              foreach (var o in outs) {
                string op = o != null ? Convert.ToString(o) : "";
                if (string.IsNullOrEmpty(op)) continue;
                // The page span comes from the slice file name: "x_p4-6.pdf" gives pages 4, 5 and
                // 6, and "x_p7.pdf" gives page 7 only; names without this suffix are skipped.
                var m = Regex.Match(op, @"_p(\d+)(?:-(\d+))?\.pdf$", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                int from = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                int to = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : from;
                if (from < 1 || to < from) continue;
                // Carrying happens before renaming, so it targets the path exactly as the tool
                // returned it.
                CarryMeta(pgmeta, op, RangeList(from, to));
              }
            }
          } catch { }
          // 切片按书签标题改名：同名已存在时追加 _2、_3… 后缀。
          if (titleByPage != null && titleByPage.Count > 0) {
            // Tracks destinations chosen in this run, so two slices whose start pages share the
            // title "Intro" become "Intro.pdf" and "Intro_2.pdf" even before either file is moved.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < outs.Count; i++) {
              string op = outs[i] != null ? Convert.ToString(outs[i]) : "";
              if (string.IsNullOrEmpty(op)) continue;
              // Relative outputs are resolved against the output folder.
              string abs = Path.IsPathRooted(op) ? op : Path.Combine(dir ?? "", op);
              var m = Regex.Match(Path.GetFileName(abs), @"_p(\d+)(?:-(\d+))?\.pdf$", RegexOptions.IgnoreCase);
              if (!m.Success) continue;
              int from;
              if (!int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out from)) continue;
              string ti;
              // Only slices whose first page has a bookmark are renamed; the match uses the start
              // page alone.
              if (!titleByPage.TryGetValue(from, out ti) || string.IsNullOrEmpty(ti)) continue;
              string newName = FileNames.Safe(ti.Trim(), "页.pdf");
              if (!newName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) newName += ".pdf";
              string dir2 = Path.GetDirectoryName(abs);
              if (string.IsNullOrEmpty(dir2)) dir2 = dir ?? Path.GetDirectoryName(srcPdf);
              string dst = Path.Combine(dir2, newName);
              int n = 2;
              // Numbering runs _2, _3 and onward; past 999 it falls back to the plain name, and if
              // the move then throws, the entry keeps its old path.
              while (!seen.Add(dst) || File.Exists(dst)) {
                dst = Path.Combine(dir2, Path.GetFileNameWithoutExtension(newName) + "_" + n + ".pdf"); n++;
                if (n > 999) { dst = Path.Combine(dir2, newName); break; }
              }
              try {
                // The move is skipped when the target equals the current path ignoring case, but
                // the entry is still set to the target string.
                if (!string.Equals(abs, dst, StringComparison.OrdinalIgnoreCase)) File.Move(abs, dst);
                outs[i] = dst;
              } catch { }
            }
          }
        } else r["error"] = KernelTool.Str(d, "error") + (d.ContainsKey("rc") ? " (rc=" + d["rc"] + ")" : "");
      } finally { try { File.Delete(tmp); } catch { } }
    } catch (Exception e) { r["error"] = e.Message; }
    return r;
  }

  // 按「原页→新页」映射，把 meta[key] 中页码落在映射内的项改写 page 后追加到 into。
  static void AppendByPage(Dictionary<string, object> meta, string key, Dictionary<int, int> map, List<object> into) {
    // Items without a readable page get page 0, which no map contains, so they are dropped. Each
    // kept item is a shallow copy, so the source meta keeps its original page numbers.
    var arr = meta != null && meta.ContainsKey(key) ? meta[key] as System.Collections.IEnumerable : null;
    if (arr == null) return;
    foreach (var o in arr) {
      var d = o as Dictionary<string, object>; if (d == null) continue;
      int page = 0;
      if (d.ContainsKey("page")) { try { page = Convert.ToInt32(d["page"]); } catch { page = 0; } }
      int np;
      if (!map.TryGetValue(page, out np)) continue;
      var copy = new Dictionary<string, object>(d);
      copy["page"] = np;
      into.Add(copy);
    }
  }

  // 页范围文本（"1-3,5,7-9"）→ 限合法区间的 1-based 页集合。空 → 全部页。
  static List<int> ParseRangeToPages(string range, int pages) {
    // With pages=6 and "1-3,5,9" the result is 1, 2, 3, 5, because 9 is out of range. A reversed
    // span such as "5-3" adds nothing, "0-2" yields 1 and 2, and parts may be separated by ASCII
    // or full-width commas, semicolons or spaces.
    var outs = new List<int>();
    if (pages <= 0) return outs;
    string r = (range ?? "").Trim();
    if (r.Length == 0) { for (int p = 1; p <= pages; p++) outs.Add(p); return outs; }
    foreach (var part in r.Split(new[] { ',', '，', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
      var m = Regex.Match(part.Trim(), @"^([0-9]+)\s*-\s*([0-9]+)$");
      if (m.Success) {
        int a = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
            b = int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        for (int x = a; x <= b && x <= pages; x++) if (x >= 1) outs.Add(x);
      } else {
        int v;
        if (int.TryParse(part.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 1 && v <= pages) outs.Add(v);
      }
    }
    return outs;
  }

  // 合并-数据块转移：按合并顺序拼接各源 marker（pageMap=原页序→合并页序），
  // 写进合并件尾部。返回 {ok, carried, error}。
  public static Dictionary<string, object> MergeCarry(KernelTool tool, List<PdfMergeItem> files, string outPdf) {
    // Pages are numbered by position across all sources. For example, file A with range "2-3" maps
    // 2→1 and 3→2, and pagePos becomes 2; file B of 3 pages with an empty range then maps 1→3, 2→4
    // and 3→5.
    var rr = new Dictionary<string, object> { { "ok", false }, { "carried", 0 } };
    try {
      if (string.IsNullOrEmpty(outPdf) || !File.Exists(outPdf)) { rr["error"] = "输出文件不存在"; return rr; }
      var ann = new List<object>(); var lns = new List<object>(); var shp = new List<object>();
      var stk = new List<object>(); var bnd = new List<object>(); var weldList = new List<object>();
      var seenWeld = new HashSet<string>(StringComparer.Ordinal);
      Dictionary<string, object> settings = null; object scale = null;
      int pagePos = 0; // 已折进前面源的总页数
      foreach (var f in files ?? new List<PdfMergeItem>()) {
        if (f == null || string.IsNullOrEmpty(f.Path) || !File.Exists(f.Path)) continue;
        // Uses the item's known page count when it is positive, otherwise asks the tool; a count
        // of 0 yields no pages, so the file is skipped without advancing pagePos.
        int total = f.Pages > 0 ? f.Pages : PageCount(tool, f.Path);
        var sel = ParseRangeToPages(f.Range, total);
        if (sel.Count == 0) continue;
        var pageMap = new Dictionary<int, int>();
        foreach (int p in sel) pageMap[p] = pagePos + pageMap.Count + 1;
        Dictionary<string, object> meta = null;
        // A source without a readable data block still advances pagePos, because its pages still
        // occupy the merged file.
        try { meta = MarkerTail.Read(f.Path); } catch { meta = null; }
        if (meta != null) {
          AppendByPage(meta, "annotations", pageMap, ann);
          AppendByPage(meta, "lines", pageMap, lns);
          AppendByPage(meta, "shapes", pageMap, shp);
          AppendByPage(meta, "stickers", pageMap, stk);
          AppendByPage(meta, "pageBindings", pageMap, bnd);
          // Settings and scale come from the first source that has them.
          if (settings == null && meta.ContainsKey("settings")) settings = meta["settings"] as Dictionary<string, object>;
          if (scale == null && meta.ContainsKey("scale")) scale = meta["scale"];
          var wel = meta.ContainsKey("weldParams") ? meta["weldParams"] as System.Collections.IEnumerable : null;
          if (wel != null) {
            foreach (var wv in wel) {
              var wd = wv as Dictionary<string, object>; if (wd == null) continue;
              string wid = wd.ContainsKey("id") ? Convert.ToString(wd["id"]) : "";
              // Entries without an id all share the empty id, so only the first of them is kept.
              if (!seenWeld.Add(wid)) continue; // 同 id 只保留首条
              weldList.Add(wd);
            }
          }
        }
        pagePos += sel.Count;
      }
      // If no source contributed pages, nothing is written and the call still counts as a success.
      if (pagePos == 0) { rr["ok"] = true; return rr; }
      // Missing settings default to an empty object and a missing scale to 1.2.
      var outputFields = new Dictionary<string, object> {
        { "annotations", ann },
        { "lines", lns },
        { "shapes", shp },
        { "stickers", stk },
        { "pageBindings", bnd },
        { "weldParams", weldList },
        { "settings", settings ?? new Dictionary<string, object>() },
        { "scale", scale ?? 1.2 },
        {"schemaVersion",2}
      };
      long w = MarkerTail.Write(outPdf, outputFields);
      // The count covers annotations, stickers, shapes and lines, but not page bindings or weld
      // entries.
      rr["carried"] = ann.Count + stk.Count + shp.Count + lns.Count;
      // Success means MarkerTail.Write returned a positive value.
      rr["ok"] = w > 0;
      if (!(w > 0)) rr["error"] = "写入数据块失败";
    } catch (Exception e) { rr["error"] = "合并数据块转移异常：" + e.Message; }
    return rr;
  }

  /// <summary>
  /// Builds the inclusive span from..to; invalid bounds give an empty list.
  /// </summary>
  static List<int> RangeList(int from, int to) {
    var outs = new List<int>();
    if (from < 1 || to < from) return outs;
    for (int p = from; p <= to; p++) outs.Add(p);
    return outs;
  }

  // 把源 PDF 的 marker 中 from..to 页的数据搬进子 PDF（子 PDF 中的页重新按 1..N 编号）。
  // 范围无效时直接返回 ok。
  public static Dictionary<string, object> CarryRange(string srcPdf, string dstPdf, int from, int to) {
    var rr = new Dictionary<string, object> { { "ok", true }, { "carried", 0 } };
    if (from < 1 || to < from) return rr;
    return Carry(srcPdf, dstPdf, RangeList(from, to));
  }

  /// <summary>
  /// A read failure becomes null meta, which CarryMeta treats as nothing to carry.
  /// </summary>
  public static Dictionary<string, object> Carry(string srcPdf, string dstPdf, List<int> pages) {
    Dictionary<string, object> data = null;
    try { data = MarkerTail.Read(srcPdf); } catch { } // 读失败 => 当作没有 marker，不中断
    return CarryMeta(data, dstPdf, pages);
  }

  // meta=已读出的 marker 对象；pages=要搬的 1-based 原页码集（重新编号 1..N）。返回 ok/carried。
  public static Dictionary<string, object> CarryMeta(Dictionary<string, object> meta, string dstPdf, List<int> pages) {
    // A missing destination file is an error, while missing meta is a success with zero items
    // carried.
    var rr = new Dictionary<string, object> { { "ok", false } };
    try {
      if (string.IsNullOrEmpty(dstPdf) || !File.Exists(dstPdf)) { rr["error"] = "文件不存在"; return rr; }
      if (meta == null) { rr["ok"] = true; rr["carried"] = 0; return rr; } // 真的没有 marker
      var set = new HashSet<int>();
      // For pages 5, 3, 3, 0 the set keeps {3, 5}, which sorts to the map 3→1 and 5→2, so
      // duplicates and non-positive pages disappear.
      foreach (int p in pages ?? new List<int>()) if (p > 0) set.Add(p);
      var kept = new List<int>(set); kept.Sort();
      var pageMap = new Dictionary<int, int>();
      for (int i = 0; i < kept.Count; i++) pageMap[kept[i]] = i + 1; // 原页 → 新页（保持相对顺序）

      // Same rule as AppendByPage: items whose page is missing, unreadable or not in the map are
      // dropped, and kept items are copies.
      Func<object, List<object>> mapByPage = (arrObj) => {
        var outs = new List<object>();
        var a = arrObj as System.Collections.IEnumerable; if (a == null) return outs;
        foreach (var o in a) {
          var d = o as Dictionary<string, object>; if (d == null) continue;
          int op = 0;
          if (d.ContainsKey("page")) { try { op = Convert.ToInt32(d["page"]); } catch { op = 0; } }
          int np;
          if (!pageMap.TryGetValue(op, out np)) continue;
          var copy = new Dictionary<string, object>(d);
          copy["page"] = np; // 整数
          outs.Add(copy);
        }
        return outs;
      };
      var mappedAnn = mapByPage(meta.ContainsKey("annotations") ? meta["annotations"] : null);
      var mappedStk = mapByPage(meta.ContainsKey("stickers") ? meta["stickers"] : null);
      // Weld entries, settings and scale are copied whole, not filtered by page.
      var outputFields = new Dictionary<string, object> {
        { "annotations", mappedAnn },
        { "lines", mapByPage(meta.ContainsKey("lines") ? meta["lines"] : null) },
        { "stickers", mappedStk },
        { "pageBindings", mapByPage(meta.ContainsKey("pageBindings") ? meta["pageBindings"] : null) },
        { "shapes", mapByPage(meta.ContainsKey("shapes") ? meta["shapes"] : null) },
        { "weldParams", meta.ContainsKey("weldParams") ? meta["weldParams"] : new List<object>() },
        { "settings", meta.ContainsKey("settings") ? meta["settings"] : new Dictionary<string, object>() },
        { "scale", meta.ContainsKey("scale") ? meta["scale"] : 1.2 },
        {"schemaVersion",2}
      };
      long w = MarkerTail.Write(dstPdf, outputFields);
      if (!(w > 0)) { rr["error"] = "写入数据块失败"; return rr; }
      rr["ok"] = true;
      // Only annotations and stickers are counted here, unlike in MergeCarry.
      rr["carried"] = mappedAnn.Count + mappedStk.Count;
    } catch (Exception e) { rr["error"] = "拆分数据块转移异常：" + e.Message; }
    return rr;
  }

  /// <summary>
  /// Returns an empty string when the file passes, otherwise a short reason; any exception reads as
  /// unreadable.
  /// </summary>
  public static string PrecheckOne(string path) {
    try {
      if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "无法读取";
      var fi = new FileInfo(path);
      // Files under 1024 bytes are rejected before the file is opened.
      if (fi.Length < 1024) return "文件过小（可能未下载完）";
      using (var fs = File.OpenRead(path)) {
        byte[] head = new byte[4];
        int n = fs.Read(head, 0, 4);
        bool ok = n >= 4 && head[0] == 0x25 && head[1] == 0x50 && head[2] == 0x44 && head[3] == 0x46; // '%PDF'
        if (!ok) return "不是 PDF 或已损坏";
        // Shorter files were rejected above, so this is always the last 1024 bytes, and the
        // end-of-file marker must appear somewhere in them.
        int tail = (int)Math.Min(1024, fi.Length);
        var buf = new byte[tail];
        fs.Seek(fi.Length - tail, SeekOrigin.Begin);
        fs.Read(buf, 0, tail);
        string tailText = Encoding.ASCII.GetString(buf);
        if (tailText.IndexOf("%%EOF", StringComparison.Ordinal) < 0) return "结尾缺 %%EOF（下载不完整）";
      }
      return "";
    } catch { return "无法读取"; }
  }

  /// <summary>
  /// Runs PrecheckOne on each non-null item; ok is true only when no reasons were collected, and
  /// "bad" lists the name, path and reason for each failing file.
  /// </summary>
  public static Dictionary<string, object> Precheck(List<PdfMergeItem> files) {
    var bad = new List<object>();
    foreach (var f in files ?? new List<PdfMergeItem>()) {
      if (f == null) continue;
      string reason = PrecheckOne(f.Path);
      if (!string.IsNullOrEmpty(reason)) bad.Add(new Dictionary<string, object> { { "name", f.Name }, { "path", f.Path }, { "reason", reason } });
    }
    return new Dictionary<string, object> { { "ok", bad.Count == 0 }, { "bad", bad } };
  }

  /// <summary>
  /// Compares paths after turning forward slashes into backslashes, ignoring letter case; any
  /// exception gives false.
  /// </summary>
  public static bool OutputHitsSource(List<PdfMergeItem> files, string outPath) {
    try {
      string o = outPath.Replace('/', '\\').ToLowerInvariant();
      foreach (var f in files ?? new List<PdfMergeItem>()) if (f != null && string.Equals((f.Path ?? "").Replace('/', '\\'), o, StringComparison.OrdinalIgnoreCase)) return true;
    } catch { }
    return false;
  }
}

/// <summary>
/// Plain data holders whose string fields start as empty rather than null.
/// </summary>
public class RenameEntry { public string OldName=""; public bool IsDir=false; public string Ext=""; public string Loc=""; public string NewName=""; public string TargetFull=""; }
public class RenamePair { public string Old=""; public string New=""; }
}
