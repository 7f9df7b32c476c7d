/*
 * Runs an external PDF command-line tool and provides text-layout helpers for building page
 * bookmarks. KernelTool builds an argument list for each command and hands it to Run. Run first
 * takes a cross-process named mutex from PdfToolsGate, so only one tool call runs at a time, then
 * starts the process, drains both output streams and parses stdout from its first brace into a
 * dictionary. Failures come back as a dictionary with ok=false and an error text. OcrDict loads a
 * JSON dictionary and a word list under a workspace root and reports each file's path and a
 * 16-character SHA-256 prefix. BookmarkCore turns word boxes from tool output into TextItem lists,
 * then parses page ranges, picks and joins labels, formats outline titles and scores text quality.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace TelsaTro.AppCore {

    // pdftools.exe 子进程封装。
    // 所有返回均为解析后的 Dictionary<string,object>。
    public sealed class KernelTool {
        /// <summary>
        /// Null when Locate found no executable. Available re-checks the file on every read, so a
        /// file deleted after construction makes later calls fail without starting a process.
        /// </summary>
        private readonly string exePath;
        public string ExePath { get { return exePath; } }
        /// <summary>
        /// Cleared at the start of each Run and set on the failure paths, so after a successful
        /// call it is null.
        /// </summary>
        public string LastError { get; private set; }
        public bool Available { get { return exePath != null && File.Exists(exePath); } }

        // 出参可能很大 → 不限 JSON 长度,不截断
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// A missing executable does not throw here. The object is still built with LastError set,
        /// and every later command returns a failure dictionary.
        /// </summary>
        public KernelTool(string exePath) { this.exePath = exePath; if (!Available) LastError = "未找到 pdftools.exe"; }

        // 定位 pdftools.exe:优先环境变量 TALROLOR_PDFTOOLS,其次 {wsRoot}/weld-project/bin/pdftools.exe
        public static KernelTool Locate(string wsRoot) {
            // The environment variable wins only when it names an existing file. Otherwise the
            // fixed path under the workspace root is tried. If neither exists, the result wraps a
            // null path and Available is false.
            string env = Environment.GetEnvironmentVariable("TALROLOR_PDFTOOLS");
            if (!string.IsNullOrEmpty(env) && File.Exists(env)) return new KernelTool(env);
            if (!string.IsNullOrEmpty(wsRoot)) {
                string bin = Path.Combine(wsRoot, "weld-project", "bin", "pdftools.exe");
                if (File.Exists(bin)) return new KernelTool(bin);
            }
            return new KernelTool(null);
        }

        // 调用经 PdfToolsGate 全局串行(具名 MUTEX,跨进程);拿不到闸则直接失败。
        private System.Collections.Generic.Dictionary<string,object> Run(string[] args, int timeoutMs) {
            LastError = null;
            if (!Available) { LastError = "未找到 pdftools.exe"; return Fail(LastError); }
            // The wait limit is this call's timeout plus 10 s, so it outlasts one other call of
            // the same length. For example, a 120000 ms command waits up to 130000 ms for the
            // gate.
            IDisposable gate = PdfToolsGate.Enter(timeoutMs + 10000);
            // A null gate means the mutex was not obtained in time, so no process is started.
            if (gate == null) { LastError = "pdftools 并发闸忙（其他任务占用中）"; return Fail(LastError); }
            try {
            // Only stdout is decoded as UTF-8. The working directory is the executable's own
            // folder, so relative paths used by the tool resolve there.
            var psi = new ProcessStartInfo(exePath) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(exePath)
            };
            var sb = new StringBuilder();
            // Each argument is escaped by QuoteArg and separated by a single space. The result
            // becomes one command-line string.
            foreach (var a in args) { if (sb.Length > 0) sb.Append(' '); sb.Append(QuoteArg(a)); }
            psi.Arguments = sb.ToString();
            Process p = Process.Start(psi);
            // Process.Start may return null instead of throwing, and that case is reported as a
            // launch failure.
            if (p == null) { LastError = "pdftools 启动失败"; return Fail(LastError); }

            // 并发读 stdout/stderr:PDF 组件可能向 stderr 大量输出,
            // 若只读一路,另一路管道写满后进程阻塞 → 死锁。
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            // On timeout the process is killed and any exception from Kill is ignored. The message
            // shows whole seconds by integer division, so 120000 ms reads as 120s.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } LastError = "pdftools 超时（" + (timeoutMs/1000) + "s）"; return Fail(LastError); }
            // After exit, each reader gets up to 5 s to finish draining its pipe before the
            // results are read.
            outTask.Wait(5000); errTask.Wait(5000);
            string stdout = outTask.Result ?? "";
            string stderr = errTask.Result ?? "";
            string outTxt = stdout.Trim();
            // Empty stdout is a failure whose text carries the exit code and the trimmed stderr,
            // since stderr is the only diagnostic left.
            if (outTxt.Length == 0) { LastError = "pdftools 无输出（exit=" + p.ExitCode + " stderr=" + stderr.Trim() + "）"; return Fail(LastError); }
            // 组件可能先向 stdout 打印横幅/诊断行:从首个 '{' 起解析
            int start = outTxt.IndexOf('{');
            // Text is cut only when a brace appears after position 0. With no brace, the unchanged
            // text fails to parse and the catch below reports its first 120 characters.
            if (start > 0) outTxt = outTxt.Substring(start);
            // A JSON literal null deserializes to null, and that maps to a failure dictionary.
            try { return json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(outTxt) ?? Fail("空 JSON"); }
            catch (Exception ex) { LastError = "pdftools 非 JSON 输出: " + ex.Message + " [" + outTxt.Substring(0, Math.Min(120, outTxt.Length)) + "]"; return Fail(LastError); }
            }
            catch (Exception ex) { LastError = "pdftools 调用异常: " + ex.Message; return Fail(LastError); }
            finally { try { gate.Dispose(); } catch { } } // PdfToolsGate
        }

        // 命令行参数转义:含空白或引号时加引号,并转义引号及其前的反斜杠
        private static string QuoteArg(string a) {
            // Arguments with no space, tab or double quote pass through unchanged. Others are
            // wrapped in quotes using the Windows argument rules: backslashes are literal unless
            // they precede a quote. For example, say "hi" becomes "say \"hi\"".
            if (a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var q = new StringBuilder("\"");
            // Counts backslashes seen but not yet written. How many get written depends on what
            // follows them.
            int bs = 0;
            foreach (char c in a) {
                if (c == '\\') { bs++; continue; }
                // Before a quote, the n pending backslashes become 2n+1, so each is doubled and
                // one more escapes the quote itself.
                if (c == '"') { q.Append('\\', bs * 2 + 1); q.Append('"'); bs = 0; continue; }
                // Before any other character, pending backslashes are written once each, because
                // they are literal there.
                q.Append('\\', bs); bs = 0; q.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, a b\ becomes "a b\\".
            q.Append('\\', bs * 2); q.Append('"');
            return q.ToString();
        }

        // 解析后的 JSON 字典
        public System.Collections.Generic.Dictionary<string,object> RunRaw(string[] args, int timeoutMs) { return Run(args, timeoutMs); }

        /// <summary>
        /// The failure shape is {ok:false, error:msg}. Callers tell success from failure by the ok
        /// key.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string,object> Fail(string msg) { return new System.Collections.Generic.Dictionary<string,object> { {"ok",false},{"error",msg} }; }

        // 取 double / bool 辅助(出参字段类型不固定,可能给字符串)
        public static double Num(System.Collections.Generic.Dictionary<string,object> d, string k, double def) {
            // A missing key or a null value gives def. Other values are turned to text in
            // invariant culture and parsed as a float, so both 1.5 and "1.5" give 1.5, and
            // unparsable text gives def.
            if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
            double v; return double.TryParse(Convert.ToString(d[k], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }
        /// <summary>
        /// Parses whole numbers only, so a value such as 3.5 or "3.0" yields def.
        /// </summary>
        public static int Int(System.Collections.Generic.Dictionary<string,object> d, string k, int def) {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return def;
            int v; return int.TryParse(Convert.ToString(d[k]), out v) ? v : def;
        }
        /// <summary>
        /// A missing key or a null value gives an empty string, never null.
        /// </summary>
        public static string Str(System.Collections.Generic.Dictionary<string,object> d, string k) {
            if (d == null || !d.ContainsKey(k) || d[k] == null) return "";
            return Convert.ToString(d[k]);
        }
        /// <summary>
        /// A missing key is false. A bool is used as is. Any other value goes through
        /// Convert.ToInt32 and is true when nonzero, so 1 is true, and 0 or a null value is false.
        /// </summary>
        public static bool Truthy(System.Collections.Generic.Dictionary<string,object> d, string k) {
            if (d == null || !d.ContainsKey(k)) return false;
            object v = d[k]; if (v is bool) return (bool)v; return Convert.ToInt32(v) != 0;
        }

        // 契约 D2: extract-text-pages --file F [--x1 x1 --y1 y1 --x2 x2 --y2 y2] [--from n] [--to n]
        //   rect 传 null / 全 0 → 全页抽取;from/to 传 0 = 不限
        public System.Collections.Generic.Dictionary<string,object> ExtractTextPages(string pdfPath, double[] rect, int fromP, int toP) {
            var a = new System.Collections.Generic.List<string> { "extract-text-pages", "--file", pdfPath };
            // The rectangle is sent only when it has at least four entries and they are not all
            // zero. Coordinates use invariant culture, so the decimal separator is always a point.
            if (rect != null && rect.Length >= 4 && !(rect[0] == 0 && rect[1] == 0 && rect[2] == 0 && rect[3] == 0)) {
                a.Add("--x1"); a.Add(rect[0].ToString(CultureInfo.InvariantCulture));
                a.Add("--y1"); a.Add(rect[1].ToString(CultureInfo.InvariantCulture));
                a.Add("--x2"); a.Add(rect[2].ToString(CultureInfo.InvariantCulture));
                a.Add("--y2"); a.Add(rect[3].ToString(CultureInfo.InvariantCulture));
            }
            // Page bounds are sent only when positive, which lets 0 mean no limit on that side.
            if (fromP > 0) { a.Add("--from"); a.Add(fromP.ToString()); }
            if (toP > 0) { a.Add("--to"); a.Add(toP.ToString()); }
            // Text extraction gets a 2-minute timeout. The gate wait becomes 130 s.
            return Run(a.ToArray(), 120000);
        }

        // 契约 D1: outline --file (read)
        public System.Collections.Generic.Dictionary<string,object> OutlineRead(string pdfPath) {
            // Reading the outline only reads the file, and it gets the same 2-minute limit as
            // extraction.
            return Run(new string[] { "outline", "--file", pdfPath }, 120000);
        }
        // 契约 D1: outline --set F --items J [--takeover] (write) — items 临时 JSON 由调用方写盘
        public System.Collections.Generic.Dictionary<string,object> OutlineSet(string pdfPath, string itemsJsonPath, bool takeover=false) {
            // Outline writes get 5 minutes. The takeover switch is appended only when requested.
            // The items file must already be written by the caller before this call.
            if (takeover) return Run(new string[] { "outline", "--set", pdfPath, "--items", itemsJsonPath, "--takeover" }, 300000);
            return Run(new string[] { "outline", "--set", pdfPath, "--items", itemsJsonPath }, 300000);
        }
        // 契约 D1: outline --clear F
        public System.Collections.Generic.Dictionary<string,object> OutlineClear(string pdfPath) {
            // Clearing the outline is a write and gets the 5-minute limit.
            return Run(new string[] { "outline", "--clear", pdfPath }, 300000);
        }

        // 契约 D2b: annots --file F(全部页笔注)
        public System.Collections.Generic.Dictionary<string,object> Annots(string pdfPath) {
            // Reading annotations covers every page and gets 5 minutes.
            return Run(new string[] { "annots", "--file", pdfPath }, 300000);
        }

        // 契约 D2c: pagecount --file F
        public System.Collections.Generic.Dictionary<string,object> PageCount(string pdfPath) {
            // The page count uses the shortest limit of these commands, one minute.
            return Run(new string[] { "pagecount", "--file", pdfPath }, 60000);
        }
        // 契约 D2d: annots --cpxcount --pages 1,2,3
        public System.Collections.Generic.Dictionary<string,object> AnnotsTalrolorCount(string pdfPath, System.Collections.Generic.List<int> pages) {
            var a = new System.Collections.Generic.List<string> { "annots", "--file", pdfPath, "--cpxcount" };
            // Pages are joined with commas, so [1,2,3] is sent as 1,2,3. A null or empty list
            // sends no page filter.
            if (pages != null && pages.Count > 0) { a.Add("--pages"); a.Add(string.Join(",", pages)); }
            return Run(a.ToArray(), 120000);
        }
    }

    // 跨进程 PDF 组件全局串行:具名全局 MUTEX,同一时刻最多 1 个调用。
    // 等待超时返回 null;锁等待上限要大于单次调用超时。
    public sealed class PdfToolsGate {
        /// <summary>
        /// The Global prefix places the mutex in the machine-wide namespace, so processes in
        /// different sessions share the same gate.
        /// </summary>
        private const string MutexName = "Global\\talrolor-pdftools-gate-v1";
        public static IDisposable Enter(int waitMs) {
            // Opens the existing mutex or creates it, without taking ownership yet. Each call gets
            // its own handle.
            var m = new System.Threading.Mutex(false, MutexName);
            // The wait is at least 1 s. An abandoned mutex (its owner died) throws here but is
            // then owned by this thread, so it is taken over.
            try { if (m.WaitOne(Math.Max(1000, waitMs))) return new Holder(m); }
            catch (System.Threading.AbandonedMutexException) { return new Holder(m); }
            catch { }
            // On a failed wait or any other exception, the handle is closed and null tells the
            // caller the gate was not obtained.
            try { m.Close(); } catch { }
            return null;
        }
        /// <summary>
        /// Mutex ownership belongs to the thread that acquired it, so Dispose must run on that
        /// thread. Run does this in its finally block. Release comes before Close so the next
        /// waiter can proceed.
        /// </summary>
        private sealed class Holder : IDisposable {
            private readonly System.Threading.Mutex m;
            public Holder(System.Threading.Mutex mutex) { m = mutex; }
            public void Dispose() { try { m.ReleaseMutex(); } catch { } try { m.Close(); } catch { } }
        }
    }

    public static class OcrDict {
        /// <summary>
        /// Relative paths use backslash separators and are joined to the workspace root passed to
        /// the loaders.
        /// </summary>
        public const string DictRel = @"weld-project\biz\petro-dict.default.json";
        public const string LexiconRel = @"weld-project\biz\pipe_ocr_full_dict.txt";

        // Petro dictionary loader.
        // Returns the parsed dict, or an empty {terms:[], protected:[], categories:{}}
        // path: full file path actually loaded
        // sha16: SHA-256 first 16 chars
        public static System.Collections.Generic.Dictionary<string,object> Load(string wsRoot, out string path, out string sha16) {
            // Both out values stay null unless the file is found and parsed.
            path = null; sha16 = null;
            try {
                // Without a root, or without the file, the empty dictionary is returned and path
                // stays null.
                if (string.IsNullOrEmpty(wsRoot)) return EmptyDict();
                string p = System.IO.Path.Combine(wsRoot, DictRel);
                if (!System.IO.File.Exists(p)) return EmptyDict();
                string raw = System.IO.File.ReadAllText(p);
                // MaxJsonLength unlimited
                var jss = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // A file holding only JSON null falls back to the empty dictionary.
                var dict = jss.Deserialize<System.Collections.Generic.Dictionary<string,object>>(raw) ?? EmptyDict();
                path = p;
                using (var sha = System.Security.Cryptography.SHA256.Create()) {
                    // Hashes the file bytes in a second read. BitConverter gives uppercase hex
                    // pairs, so after removing the dashes the first 16 characters cover the first
                    // 8 hash bytes.
                    byte[] hash = sha.ComputeHash(System.IO.File.ReadAllBytes(p));
                    string hx = BitConverter.ToString(hash).Replace("-","");
                    sha16 = hx.Substring(0,16);
                }
                return dict;
            } catch { return EmptyDict(); }
        }

        /// <summary>
        /// Loads one word per line, trimmed, and drops blank lines. Duplicates and file order are
        /// kept. Any exception ends loading and returns the list as it stands, with path and sha16
        /// null if they were not yet set.
        /// </summary>
        public static System.Collections.Generic.List<string> LoadLexicon(string wsRoot, out string path, out string sha16) {
            path = null; sha16 = null;
            var words = new System.Collections.Generic.List<string>();
            try {
                if (string.IsNullOrEmpty(wsRoot)) return words;
                string p = System.IO.Path.Combine(wsRoot, LexiconRel);
                if (!System.IO.File.Exists(p)) return words;
                string[] raw = System.IO.File.ReadAllLines(p);
                for (int i = 0; i < raw.Length; i++) {
                    string t = (raw[i] ?? "").Trim();
                    if (t.Length > 0) words.Add(t);
                }
                path = p;
                using (var sha = System.Security.Cryptography.SHA256.Create()) {
                    byte[] hash = sha.ComputeHash(System.IO.File.ReadAllBytes(p));
                    string hx = BitConverter.ToString(hash).Replace("-", "");
                    sha16 = hx.Substring(0, 16);
                }
            } catch {}
            return words;
        }

        /// <summary>
        /// A new instance is built on every call, so a caller can change the returned lists without
        /// affecting later loads.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string,object> EmptyDict() {
            return new System.Collections.Generic.Dictionary<string,object> {
                {"terms", new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>()},
                {"protected", new System.Collections.Generic.List<string>()},
                {"categories", new System.Collections.Generic.Dictionary<string,object>()}
            };
        }
    }

    // C# core for Bookmark ops: page ranges + label aggregation + outline titles
    public static class BookmarkCore {

        // 页码范围清洗：逗号分段；连字符范围 → 展开；夹到 [1,total]；去重升序
        public static System.Collections.Generic.Dictionary<string,object> ParsePageRanges(string input, int total) {
            // A negative total is treated as 0.
            int T = Math.Max(0, total);
            string s = (input ?? "").Trim();
            if (s.Length == 0) return new System.Collections.Generic.Dictionary<string,object>{{"ok",false},{"pages",new System.Collections.Generic.List<int>{}},{"reason","空输入"}};

            // Segments split on either an ASCII comma or a full-width comma. Empty segments are
            // dropped, so "3,,5" reads as 3 and 5.
            var segs = System.Text.RegularExpressions.Regex.Split(s, "[,，]")
                .Select(t=>t.Trim()).Where(t=>t.Length>0).ToList();
            if (segs.Count == 0) return new System.Collections.Generic.Dictionary<string,object>{{"ok",false},{"pages",new System.Collections.Generic.List<int>{}},{"reason","空输入"}};

            var pages = new System.Collections.Generic.List<int>();
            // Out-of-range pages are clamped, not dropped. With total 12, "10-15" yields 10, 11
            // and 12. With total 0, every page clamps to 1. Repeats are added once.
            Action<int> add = p => { p=Math.Max(1,Math.Min(T,p)); if(!pages.Contains(p)) pages.Add(p); };

            foreach (string t in segs) {
                // A range is two numbers of up to six digits joined by a hyphen, tilde or
                // full-width tilde. The digit limit keeps int.Parse from overflowing.
                var m = System.Text.RegularExpressions.Regex.Match(t, @"^([0-9]{1,6})\s*[-~～]\s*([0-9]{1,6})$");
                if (m.Success) {
                    int x = int.Parse(m.Groups[1].Value), y = int.Parse(m.Groups[2].Value);
                    // A reversed range is swapped, so "9-3" expands to 3 through 9.
                    if (x > y) { int tmp=x; x=y; y=tmp; }
                    for (int i=x;i<=y;i++) add(i);
                    continue;
                }
                m = System.Text.RegularExpressions.Regex.Match(t, @"^[0-9]{1,6}$");
                if (m.Success) { add(int.Parse(m.Value)); continue; }

                // One unreadable segment rejects the whole input, and the reason names that
                // segment.
                return new System.Collections.Generic.Dictionary<string,object>{{"ok",false},{"pages",new System.Collections.Generic.List<int>{}},{"reason","无法解析："+t}};
            }
            if (pages.Count==0) return new System.Collections.Generic.Dictionary<string,object>{{"ok",false},{"pages",new System.Collections.Generic.List<int>{}},{"reason","范围内无有效页"}};
            // The result is ascending. For example, "7,3-5,4" with total 10 gives [3,4,5,7].
            pages.Sort();
            return new System.Collections.Generic.Dictionary<string,object>{{"ok",true},{"pages",pages}};
        }

        /// <summary>
        /// A word box with position X,Y and size W,H. Its center is the explicit Cx/Cy when set,
        /// otherwise the middle of the box.
        /// </summary>
        public class TextItem {
            public double X; public double Y; public double W; public double H;
            public string Text = "";
            public double? Cx; public double? Cy; // optional explicit center
            public static double CxOf(TextItem it) { return it.Cx.HasValue ? it.Cx.Value : it.X + it.W/2; }
            public static double CyOf(TextItem it) { return it.Cy.HasValue ? it.Cy.Value : it.Y + it.H/2; }
        }

        // 取离 (cx0,cy0) 最近的 5 个词中最长者，再按 X 拼接与其同一行的词
        public static string PickLabel(System.Collections.Generic.List<TextItem> items, double cx0, double cy0) {
            try {
                var meaningful = (items ?? new System.Collections.Generic.List<TextItem>()).Where(it=>it!=null && (it.Text??"").Trim().Length>0).ToList();
                if (meaningful.Count==0) return "";

                System.Func<TextItem,double> dist = it=> {
                    double dx = TextItem.CxOf(it)-cx0, dy = TextItem.CyOf(it)-cy0;
                    return Math.Sqrt(dx*dx+dy*dy);
                };
                // Distance is Euclidean from each word center to the given point. OrderBy is
                // stable, so equally distant words keep input order.
                var near = meaningful.OrderBy(dist).ToList();
                var candidates = near.Take(5).ToList();
                // The longest trimmed text among up to five nearest words wins. Strict
                // greater-than keeps the nearer word on a tie.
                TextItem best = candidates[0];
                for (int i=1;i<candidates.Count;i++) {
                    if ((candidates[i].Text??"").Trim().Length > (best.Text??"").Trim().Length) best = candidates[i];
                }

                // A missing height counts as 20. The band takes every word whose center lies
                // within 0.8 of that height vertically, for example within 8 units when the height
                // is 10, sorted left to right.
                double h0 = (best.H>0? best.H: 20.0);
                double cy = TextItem.CyOf(best);
                var band = meaningful.Where(it=> Math.Abs(TextItem.CyOf(it)-cy) <= h0*0.8).OrderBy(it=>TextItem.CxOf(it)).ToList();
                var seq = new System.Collections.Generic.List<string>();
                string last = "";
                foreach (var it in band) {
                    string t = (it.Text??"").Trim();
                    if (t.Length==0) continue;
                    // Only a word equal to the one just before it is skipped. The same text
                    // further along the band is kept.
                    if (t == last) continue;
                    last = t;
                    seq.Add(t);
                }
                // Band words are concatenated with no separator, then whitespace runs collapse to
                // one space.
                return System.Text.RegularExpressions.Regex.Replace(string.Join("", seq), @"\s+", " ").Trim();
            } catch {
                return "";
            }
        }

        // 块内排序：按行拼接（用 H 均值估行容差），返回拼好的字符串；空输入→""
        public static string JoinItems(System.Collections.Generic.List<TextItem> items) {
            try {
                var meaningful = (items ?? new System.Collections.Generic.List<TextItem>()).Where(it=>it!=null && (it.Text??"").Trim().Length>0).ToList();
                if (meaningful.Count==0) return "";

                // Averages word heights, counting a missing height as 12. Line tolerance is 0.6 of
                // that average but never below 6, so an average of 20 gives 12.
                double hSum=0; foreach (var it in meaningful) hSum += (it.H>0? it.H: 12.0);
                double hMed = hSum/meaningful.Count;
                double lineTol = Math.Max(6.0, hMed*0.6);

                var lines = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double,System.Collections.Generic.List<TextItem>>>();
                foreach (var it in meaningful) {
                    double cy = TextItem.CyOf(it);
                    System.Collections.Generic.List<TextItem> line = null;
                    // A word joins the first existing line whose key is within tolerance of its
                    // center Y. The key stays the first word's Y, so a line does not drift as
                    // words are added.
                    foreach (var L in lines) if (Math.Abs(L.Key-cy) <= lineTol) { line = L.Value; break; }
                    if (line==null) {
                        line = new System.Collections.Generic.List<TextItem>();
                        lines.Add(new System.Collections.Generic.KeyValuePair<double,System.Collections.Generic.List<TextItem>>(cy, line));
                    }
                    line.Add(it);
                }
                // Lines run top to bottom by key. Words within a line run left to right and are
                // joined with spaces.
                lines.Sort((x,y)=> x.Key.CompareTo(y.Key));
                var parts = lines.Select(L=> { L.Value.Sort((a,b)=> TextItem.CxOf(a).CompareTo(TextItem.CxOf(b))); return string.Join(" ", L.Value.Select(it=> (it.Text??"").Trim())); }).ToList();
                return System.Text.RegularExpressions.Regex.Replace(string.Join(" ", parts), @"\s+", " ").Trim();
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Page 3 with label "A-01" gives "第3页 A-01". A blank label gives an empty title.
        /// TryParseSelfTitle reads this format back.
        /// </summary>
        public static string OutlineTitle(int pageNum, string label) {
            string s = (label??"").Trim();
            return s.Length>0 ? ("第"+pageNum+"页 "+s) : "";
        }

        // 金样逐行比对
        public static System.Collections.Generic.Dictionary<string,object> GoldenCompare(System.Collections.Generic.Dictionary<int,string> got, System.Collections.Generic.Dictionary<int,string> golden) {
            // Only pages in golden are scored, in ascending order. A page missing from got
            // compares as an empty string. Rate is match/total, so 3 of 4 gives 0.75, and it is 0
            // for an empty golden set.
            var rows = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>();
            int match=0, total=0;
            foreach (var kv in (golden??new System.Collections.Generic.Dictionary<int,string>()).OrderBy(x=>x.Key)) {
                total++;
                string want = (kv.Value ?? "").Trim();
                string g = (got!=null && got.ContainsKey(kv.Key)) ? (got[kv.Key] ?? "").Trim() : "";
                bool ok = (g==want);
                if (ok) match++;
                rows.Add(new System.Collections.Generic.Dictionary<string,object>{{"page",kv.Key},{"got",g},{"want",want},{"ok",ok}});
            }
            var res = new System.Collections.Generic.Dictionary<string,object>{
                {"total",total},{"match",match},{"rate",(total>0? (double)match/total:0.0)},{"details",rows}};
            return res;
        }

        /// <summary>
        /// Characters counted as normal: CJK ideographs, CJK and full-width punctuation, ASCII
        /// letters and digits, whitespace, some quotes and dashes, and a few measurement and math
        /// signs.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex CommonChar = new System.Text.RegularExpressions.Regex(
            "[\\u4e00-\\u9fff\\u3000-\\u303f\\uff00-\\uffef\\u2018\\u2019\\u201c\\u201d\\u2014\\u2013\\u00b7\\u00d7\\u03c6\\u00d8\\u00b0A-Za-z0-9\\s\\-_/.#&()\\[\\]\\u2103\\u00b1\\u2264\\u2265]");

        /// <summary>
        /// Empty text is not garbled. A replacement character, a control other than tab, newline or
        /// carriage return, a private-use code unit or any surrogate half returns true at once.
        /// Otherwise, text is garbled when under half its characters are normal; 4 normal out of 10
        /// is garbled.
        /// </summary>
        public static bool GarbleDetect(string text) {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text) {
                if (c == '\uFFFD') return true;
                if (c < 0x20 && c != '\t' && c != '\n' && c != '\r') return true;
                if (c >= 0xE000 && c <= 0xF8FF || c >= 0xD800 && c <= 0xDFFF) return true;
            }
            int normal = 0;
            foreach (char c in text) if (CommonChar.IsMatch(c.ToString())) normal++;
            return (normal < text.Length * 0.50);
        }

        /// <summary>
        /// Whitespace is removed first and empty counts as garbled. Two adjacent CJK ideographs
        /// clear the text. Any of the listed symbols marks it garbled. Otherwise ASCII letters and
        /// digits must make up at least 55%, so "AB-12/" at 4 of 6 passes.
        /// </summary>
        public static bool BmGarbled(string s) {
            string t = System.Text.RegularExpressions.Regex.Replace(s??"", @"\s+", "");
            if (t.Length==0) return true;
            if (System.Text.RegularExpressions.Regex.IsMatch(t, "[\\u4e00-\\u9fff]{2,}")) return false;
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"[@\\\[\]{}<>|~^`]")) return true;
            int alnum=0; foreach (char c in t) if ((c>='0'&&c<='9')||(c>='A'&&c<='Z')||(c>='a'&&c<='z')) alnum++;
            return (double)alnum/t.Length < 0.55;
        }
        /// <summary>
        /// Plausible when the text contains any digit or a run of at least three CJK ideographs.
        /// </summary>
        public static bool Plausible(string s) {
            string t = s??"";
            return System.Text.RegularExpressions.Regex.IsMatch(t,"[0-9]") || System.Text.RegularExpressions.Regex.IsMatch(t,"[\\u4e00-\\u9fff]{3,}");
        }
        /// <summary>
        /// Removes spaces inside numbers, after quotes or slashes, and before them after a digit.
        /// For example, "10 / 20" becomes "10 /20" in the second step and "10/20" in the third.
        /// </summary>
        public static string TightLabel(string s) {
            string t = s??"";
            t = System.Text.RegularExpressions.Regex.Replace(t, @"(\d)\s+(?=\d)", "$1");
            t = System.Text.RegularExpressions.Regex.Replace(t, @"([""'/])\s+(?=[\-0-9A-Za-z])", "$1");
            t = System.Text.RegularExpressions.Regex.Replace(t, @"(\d)\s+(?=[\-""'/])", "$1");
            return t;
        }
        /// <summary>
        /// Words count as duplicates when their text matches and X and Y match after halving and
        /// rounding, roughly a 2-unit grid. Three identical words return 2. With fewer than two
        /// items the result is 0.
        /// </summary>
        public static int WordDupCount(System.Collections.Generic.List<TextItem> items) {
            if (items==null || items.Count<2) return 0;
            var seen = new System.Collections.Generic.HashSet<string>();
            int dup=0;
            foreach (var it in items) {
                string t = (it==null || it.Text==null ? "" : it.Text).Trim();
                if (t.Length==0) continue;
                string key = t + "\x01" + Math.Round(it.X/2) + "\x01" + Math.Round(it.Y/2);
                if (!seen.Add(key)) dup++;
            }
            return dup;
        }

        /// <summary>
        /// Whitespace counts toward the total but is never dirty. Sane needs at least one character
        /// and a dirty share strictly below 1%, so 2 dirty in 200 fails.
        /// </summary>
        public static bool Sane(System.Collections.Generic.IEnumerable<TextItem> items) {
            int dirty=0, total=0;
            if (items!=null) foreach (var it in items) {
                if (it==null || it.Text==null) continue;
                foreach (char c in it.Text) {
                    total++;
                    int cp=c;
                    if (c==' '||c=='\t'||c=='\n'||c=='\r'||c=='\f'||c=='\u00A0'||c=='\u3000') continue;
                    if (cp==0xFFFD || cp==0 || cp<0x20 || (cp>=0xE000 && cp<=0xF8FF)) dirty++;
                }
            }
            return total > 0 && (double)dirty/total < 0.01;
        }

        /// <summary>
        /// The rectangle is x, y, width, height. The result sums each item's overlap with it,
        /// divided by its area. Overlapping items are counted once each, so the value can exceed 1.
        /// One 50×10 word inside a 100×10 rectangle gives 0.5.
        /// </summary>
        public static double Cover(System.Collections.Generic.IEnumerable<TextItem> items, double[] rect) {
            if (items==null || rect==null || rect.Length<4 || rect[2]<=0 || rect[3]<=0) return 0.0;
            double ox=rect[0], oy=rect[1], pw=rect[2], ph=rect[3];
            double inter=0;
            foreach (var it in items) {
                if (it==null) continue;
                double ix0=Math.Max(it.X, ox), iy0=Math.Max(it.Y, oy);
                double ix1=Math.Min(it.X+it.W, ox+pw), iy1=Math.Min(it.Y+it.H, oy+ph);
                if (ix1>ix0 && iy1>iy0) inter += (ix1-ix0)*(iy1-iy0);
            }
            return inter/(pw*ph);
        }

        /// <summary>
        /// Reads back the OutlineTitle format. It needs whitespace after the page marker, a page of
        /// at least 1 that fits in an int, and a non-empty label.
        /// </summary>
        public static bool TryParseSelfTitle(string title, out int page, out string label) {
            page=0; label="";
            var m = System.Text.RegularExpressions.Regex.Match((title??"").Trim(), @"^第(\d+)页\s+(.+)$");
            if (!m.Success) return false;
            int p;
            if (!int.TryParse(m.Groups[1].Value, out p) || p<1) return false;
            page=p; label=m.Groups[2].Value.Trim();
            return label.Length>0;
        }

        /// <summary>
        /// Reads text from key t and the box from x, y, w and h. Line breaks in text become spaces,
        /// empty words are skipped, and missing or unparsable numbers become 0.
        /// </summary>
        public static System.Collections.Generic.List<TextItem> WordsToItems(System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string,object>> words) {
            var items = new System.Collections.Generic.List<TextItem>();
            if (words==null) return items;
            foreach (var w in words) {
                if (w==null) continue;
                string t = Convert.ToString(w.ContainsKey("t") ? w["t"] : "");
                t = System.Text.RegularExpressions.Regex.Replace(t??"", @"[\r\n]+", " ").Trim();
                if (t.Length==0) continue;
                items.Add(new TextItem {
                    X = Num(w,"x"), Y = Num(w,"y"), W = Num(w,"w"), H = Num(w,"h"), Text = t
                });
            }
            return items;
        }

        /// <summary>
        /// Same parsing as KernelTool.Num, with 0 as the fixed default.
        /// </summary>
        private static double Num(System.Collections.Generic.Dictionary<string,object> d, string k) {
            if (d==null || !d.ContainsKey(k) || d[k]==null) return 0;
            double v; return double.TryParse(Convert.ToString(d[k], System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// A thin region accepts coverage from 0.15 to 20. Any other region needs 0.8 to 1.8.
        /// </summary>
        public static bool AcceptCover(double cover, bool thinRoi) {
            return thinRoi ? (cover>=0.15 && cover<=20.0) : (cover>=0.8 && cover<=1.8);
        }

        /// <summary>
        /// The region is thin when its height, the fourth entry in the same layout Cover uses, is
        /// under 50.
        /// </summary>
        public static bool ThinRoi(double[] rectPt) {
            return rectPt!=null && rectPt.Length>=4 && rectPt[3]<50;
        }
    }
}
