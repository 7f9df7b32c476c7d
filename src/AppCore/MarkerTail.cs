/*
 * Stores an annotation snapshot inside a document file as base64-encoded UTF-8 JSON placed between
 * Tag and a '%' terminator, and reads it back. BuildMeta turns an AnnotationSession into the
 * dictionary that Write serializes. Write first cuts the file at the last tag and then appends the
 * new block. After the block it re-appends a copy of the file's closing "startxref" text, so the
 * file still ends with it. Read finds the last tag by scanning backward in chunks, and ReadAt
 * decodes the payload at a given offset. Every reader opens with ReadWrite|Delete sharing and
 * turns any exception into -1 or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TorvoFen;

namespace TelsaTro.AppCore
{
    public static class MarkerTail
    {
        /// <summary>
        /// The payload after this tag runs up to the first '%' found. The base64 alphabet has no
        /// '%', so that character always ends it.
        /// </summary>
        public const string Tag = "%SoltaRexAnnotationData:";
        public const string DeltaTag = "%SoltaRexDelta:";
        // 文档印章图像总大小上限（按 base64 字符索引计），防止单文档塞过多大图拖累 IO/UI
        public const long StickerImgBudgetChars = 40L << 20;
        // 最后一次（尾部）出现的 Tag 绝对位置；找不到返回 -1。
        // 尾部标记 = 当前可见标注；复制插入/删除清空标记等非正常路径会在文件中段残留
        // 老 Tag，若用首个 Tag 读取，标记函数会读到过期数据、撤销则因 Tag 位置不匹配而撤销失效。
        public static long LastTagPosition(string path)
        {
            try
            {
                // Latin-1 maps each byte to exactly one char, so a string index equals the byte
                // offset inside the chunk and start + idx is an absolute file position.
                var latin1 = Encoding.GetEncoding("latin1");
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long total = fs.Length;
                    // 4 << 20 = 4,194,304 bytes per window.
                    const int Chunk = 4 << 20;
                    long end = total;
                    while (end > 0)
                    {
                        // Windows move from the end toward the start. For a 10 MiB file they cover
                        // [6,10), [2,6) and then [0,2) MiB.
                        long start = Math.Max(0, end - Chunk);
                        int len = (int)(end - start);
                        var b = new byte[len];
                        fs.Seek(start, SeekOrigin.Begin);
                        int filled = 0;
                        // A single Read may return fewer bytes than asked, so reads repeat until
                        // the window is full or Read returns 0.
                        while (filled < len)
                        {
                            int n = fs.Read(b, filled, len - filled);
                            if (n <= 0) break;
                            filled += n;
                        }
                        string s = latin1.GetString(b, 0, filled);
                        int idx = s.LastIndexOf(Tag, StringComparison.Ordinal);
                        // The window nearest the end is searched first, and LastIndexOf is used
                        // inside it, so the first hit is the last tag in the file.
                        if (idx >= 0) return start + idx;
                        end = start;
                        // Once the window covering offset 0 has been searched, there is nothing
                        // left to scan.
                        if (start == 0) break;
                    }
                    // An empty file or a file without the tag gives -1. A missing file or an IO
                    // error also gives -1 through the catch.
                    return -1;
                }
            }
            catch { return -1; }
        }

        // 增量日志模式：统计文件里有多少个 Tag（= 日志段数）；非文件 / IO 异常 返回 -1
        public static int CountTags(string path)
        {
            try
            {
                var latin1 = Encoding.GetEncoding("latin1");
                int count = 0;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long total = fs.Length;
                    // The file is scanned forward in 4 MiB windows, and each window is counted on
                    // its own.
                    const int Chunk = 4 << 20;
                    long pos = 0;
                    while (pos < total)
                    {
                        int len = (int)Math.Min(Chunk, total - pos);
                        var b = new byte[len];
                        fs.Seek(pos, SeekOrigin.Begin);
                        int filled = 0;
                        while (filled < len)
                        {
                            int n = fs.Read(b, filled, len - filled);
                            if (n <= 0) break;
                            filled += n;
                        }
                        string s = latin1.GetString(b, 0, filled);
                        int idx = 0;
                        while (true)
                        {
                            int f = s.IndexOf(Tag, idx, StringComparison.Ordinal);
                            if (f < 0) break;
                            count++;
                            // Searching resumes after the whole match, so the count is of
                            // non-overlapping occurrences.
                            idx = f + Tag.Length;
                        }
                        // A zero-byte read means the file ended early. Stopping here keeps pos
                        // from staying put in an endless loop.
                        if (filled <= 0) break;
                        pos += filled;
                    }
                }
                // A readable file without any tag gives 0, which is kept apart from -1 for a
                // failure.
                return count;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Returns the snapshot stored at the last tag, which is the visible one. Returns null when
        /// there is no tag or on any failure.
        /// </summary>
        public static Dictionary<string, object> Read(string path)
        {
            try
            {
                long p = LastTagPosition(path);
                if (p < 0) return null;
                return ReadAt(path, p);
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads from just after the tag, keeps the text before the first '%', base64-decodes it to
        /// UTF-8 JSON and casts the result to a dictionary. Null is returned for a negative
        /// position, a missing or empty payload, bad base64, or JSON that is not an object, since
        /// the failed cast is caught.
        /// </summary>
        public static Dictionary<string, object> ReadAt(string path, long tagPos)
        {
            try
            {
                if (tagPos < 0) return null;
                var latin1 = Encoding.GetEncoding("latin1");
                string b64 = null;
                const long ChunkBytes = 64L << 20;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long start = tagPos + Tag.Length;
                    // At most 64 MiB (67,108,864 bytes) after the tag is read. A payload longer
                    // than that has no '%' inside the window and gives null.
                    long n = Math.Min(ChunkBytes, fs.Length - start);
                    var b = new byte[n];
                    fs.Seek(start, SeekOrigin.Begin);
                    int filled = 0;
                    while (filled < n)
                    {
                        int r = fs.Read(b, filled, (int)(n - filled));
                        if (r <= 0) break;
                        filled += r;
                    }
                    string tail = latin1.GetString(b, 0, filled);
                    int endIdx = tail.IndexOf('%');
                    // An index of 0 means the payload is empty. An index of -1 means there is no
                    // terminator.
                    if (endIdx <= 0) return null;
                    b64 = tail.Substring(0, endIdx);
                }
                if (string.IsNullOrEmpty(b64)) return null;
                byte[] raw = Convert.FromBase64String(b64);
                string jsonStr = Encoding.UTF8.GetString(raw);
                return (Dictionary<string, object>)json.DeserializeObject(jsonStr);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the text from the last "startxref" in the final 4096 bytes to the end of the
        /// file, with trailing CR, LF and NUL removed. Returns null when that keyword is absent.
        /// </summary>
        public static string ReadTailBlock(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long total = fs.Length;
                    int n = (int)Math.Min(4096, total);
                    var b = new byte[n];
                    // For a 10,000-byte file this seeks to 5,904. A file shorter than 4096 bytes
                    // is read whole from offset 0.
                    fs.Seek(total - n, SeekOrigin.Begin);
                    int filled = 0;
                    while (filled < n)
                    {
                        int r = fs.Read(b, filled, n - filled);
                        if (r <= 0) break;
                        filled += r;
                    }
                    string s = Encoding.GetEncoding("latin1").GetString(b, 0, filled);
                    int xr = s.LastIndexOf("startxref", StringComparison.Ordinal);
                    if (xr < 0) return null;
                    return s.Substring(xr).TrimEnd('\r', '\n', '\0');
                }
            }
            catch { return null; }
        }

        /// <summary>追加标记：先截掉最后一个 Tag 及其后的内容，再追加新的 Tag 块和尾部 startxref 块。
        /// meta 写入键：
        ///   _cleanBase : long  截断后文件的字节数
        ///   _lastSeg   : int   未提供时置 0</summary>
        /// <returns>本次追加的字节数</returns>
        public static long Write(string path, Dictionary<string, object> meta)
        {
            try
            {
                // A null meta is replaced so the bookkeeping keys below can still be added.
                if (meta == null) meta = new Dictionary<string, object>();
                // 先把文件截断到最后一个 Tag 的位置；没有 Tag 时不截断。
                try
                {
                    // Truncating at the last tag drops the previous block and the tail copied
                    // after it, so repeated writes replace the snapshot instead of stacking
                    // copies.
                    long latestTagPos = LastTagPosition(path);
                    // A result of -1 (no tag) or 0 leaves the file uncut.
                    if (latestTagPos > 0)
                    {
                        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                        {
                            fs.SetLength(latestTagPos);
                        }
                    }
                }
                catch { /* 截断失败不影响新写流程 */ }
                // The length is measured after the cut, so _cleanBase is the size of the content
                // that comes before the new block.
                long cleanBase = new FileInfo(path).Length;
                meta["_cleanBase"] = cleanBase;
                if (!meta.ContainsKey("_lastSeg")) meta["_lastSeg"] = 0;
                // The tail is read from the cut file before appending, so it is the startxref text
                // that existed before any annotation block. Writing it after the block keeps it as
                // the file's final text.
                string tail = ReadTailBlock(path);
                // _deltaBase.size 取决于追加长度，而追加长度又受 size 影响，最多迭代 4 轮收敛。
                var deltaBase = meta.ContainsKey("_deltaBase") ? meta["_deltaBase"] as Dictionary<string, object> : null;
                if (deltaBase != null)
                {
                    long growth = 0;
                    // The serialized size field changes the block length, and the block length
                    // feeds back into size. Example: cleanBase 1000 gives size 1000 and a length
                    // of 850. The next round uses size 1850, and if the length stays 850 the loop
                    // stops. A change in digit count can need extra rounds. After 4 rounds the
                    // last value stands.
                    for (int iter = 0; iter < 4; iter++)
                    {
                        deltaBase["size"] = cleanBase + growth;
                        long g2 = AppendLen(path, meta);
                        if (g2 == growth) break;
                        growth = g2;
                    }
                }
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(meta)));
                // This literal must match Tag. The CRLF padding and the '%' terminator are what
                // ReadAt relies on.
                var block = Encoding.GetEncoding("latin1").GetBytes("\r\n%SoltaRexAnnotationData:" + b64 + "%\r\n");
                long appendedLen = block.Length;
                // Append mode writes at the current end, which after truncation is the cut point.
                using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    fs.Write(block, 0, block.Length);
                    if (tail != null)
                    {
                        var tailBytes = Encoding.GetEncoding("latin1").GetBytes("\r\n" + tail + "\r\n");
                        fs.Write(tailBytes, 0, tailBytes.Length);
                        appendedLen += tailBytes.Length;
                    }
                    // Flush(true) also asks the OS to push the data to disk. A failure here is
                    // ignored because the bytes are already written to the stream.
                    try { fs.Flush(true); } catch { }
                }
                // The result is block bytes plus tail bytes. Any exception in the outer flow gives
                // 0.
                return appendedLen;
            }
            catch (Exception) { return 0; }
        }

        // 预估追加长度（Tag块 + 尾部块），与 Write 实际追加长度一致，用于给 _deltaBase.size 做自校正。
        private static long AppendLen(string path, Dictionary<string, object> meta)
        {
            try
            {
                // This must build the same bytes Write appends. A format change in Write that is
                // not copied here makes the size estimate drift.
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(meta)));
                var block = Encoding.GetEncoding("latin1").GetBytes("\r\n%SoltaRexAnnotationData:" + b64 + "%\r\n");
                long n = block.Length;
                string tail = ReadTailBlock(path);
                if (tail != null) n += Encoding.GetEncoding("latin1").GetBytes("\r\n" + tail + "\r\n").Length;
                return n;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Turns null into an empty string and converts any other value with Convert.ToString.
        /// </summary>
        private static string Str(object o) { return o == null ? "" : Convert.ToString(o); }

        /// <summary>
        /// Null strings become defaults, such as "circle" for the border and "#E60000" for the
        /// color. An empty ParamId is stored as null, so it serializes as JSON null.
        /// </summary>
        private static Dictionary<string, object> MarkerAnno(AppAnno w)
        {
            return new Dictionary<string, object> {
                { "id", w.Id ?? "" }, { "uniqueCode", w.UniqueCode ?? "" }, { "page", w.Page }, { "num", w.Num ?? "" },
                { "prefix", w.Prefix ?? "" }, { "suffix", w.Suffix ?? "" }, { "borderStyle", w.BorderStyle ?? "circle" },
                { "hasLeader", w.HasLeader }, { "leaderX", w.LeaderX }, { "leaderY", w.LeaderY },
                { "bubbleX", w.BubbleX }, { "bubbleY", w.BubbleY }, { "size", w.Size }, { "lineWidth", w.LineWidth },
                { "fontSize", w.FontSize }, { "color", w.Color ?? "#E60000" }, { "textColor", w.TextColor ?? "" },
                { "external", w.External }, { "paramId", string.IsNullOrEmpty(w.ParamId) ? null : w.ParamId }
            };
        }

        private static Dictionary<string, object> MarkerLine(TalrolorLine l)
        {
            return new Dictionary<string, object> {
                { "id", l.Id ?? "" }, { "page", l.Page }, { "x1", l.X1 }, { "y1", l.Y1 }, { "x2", l.X2 }, { "y2", l.Y2 },
                { "width", l.Width }, { "opacity", l.Opacity }, { "color", l.Color ?? "#E60000" }
            };
        }

        /// <summary>
        /// Points that are null or have fewer than two coordinates are dropped. Only the first two
        /// coordinates of each remaining point are kept.
        /// </summary>
        private static Dictionary<string, object> MarkerShape(TalrolorShape s)
        {
            var pts = new List<object>();
            if (s.Points != null)
            { foreach (var pt in s.Points) if (pt != null && pt.Length >= 2) pts.Add(new List<double> { pt[0], pt[1] }); }
            return new Dictionary<string, object> {
                { "id", s.Id ?? "" }, { "page", s.Page }, { "type", s.Type ?? "rect" }, { "points", pts },
                { "text", s.Text ?? "" }, { "width", s.Width }, { "opacity", s.Opacity }, { "color", s.Color ?? "#E60000" }
            };
        }

        /// <summary>
        /// Passes null bindings, so the result has no pageBindings key.
        /// </summary>
        public static Dictionary<string, object> BuildMeta(AnnotationSession s, int pageCount, string baseHash, int deltaCountOverride = -1)
        {
            return BuildMeta(s, pageCount, baseHash, deltaCountOverride, null);
        }

        public static Dictionary<string, object> BuildMeta(AnnotationSession s, int pageCount, string baseHash, int deltaCountOverride, List<Dictionary<string, object>> pageBindings)
        {
            var annos = new List<object>();
            foreach (var w in s.Annos) if (w != null) annos.Add(MarkerAnno(w));
            var lines = new List<object>();
            foreach (var l in s.Lines) if (l != null) lines.Add(MarkerLine(l));
            var shapes = new List<object>();
            // Shapes whose Id starts with "shf-" are left out of the snapshot.
            foreach (var sh in s.Shapes)
                if (sh != null && (sh.Id ?? "").IndexOf("shf-", StringComparison.Ordinal) != 0)
                    shapes.Add(MarkerShape(sh));
            var stickers = new List<object>();
            // Sticker geometry is multiplied by Scale, and a non-positive scale counts as 1. With
            // scale 2, x = 10 is stored as 20.
            double scaleOut = s.Scale > 0 ? s.Scale : 1;
            long imgBudget = StickerImgBudgetChars;
            long imgUsed = 0;
            int imgTrimmed = 0;
            // Images are included unless this variable equals "0". An unset variable counts as
            // include.
            bool saveImgs = System.Environment.GetEnvironmentVariable("TALROLOR_STK_MARKER") != "0";
            foreach (var k in s.Stickers)
            {
                if (k == null) continue;
                var item = new Dictionary<string, object> {
                    { "id", k.Id }, { "page", k.Page }, { "x", k.X * scaleOut }, { "y", k.Y * scaleOut }, { "w", k.W * scaleOut }, { "h", k.H * scaleOut }
                };
                if (!string.IsNullOrEmpty(k.Img) && saveImgs)
                {
                    // The budget is spent in session order. An image that would overflow it is
                    // skipped, but a later smaller one can still fit: with 39 MiB of chars used, a
                    // 2 MiB image is skipped while a 0.5 MiB one is added. A skipped sticker is
                    // still saved without its image.
                    if (imgUsed + k.Img.Length <= imgBudget) { item["img"] = k.Img; imgUsed += k.Img.Length; }
                    else imgTrimmed++;
                }
                stickers.Add(item);
            }
            var weldParams = new List<object>();
            foreach (var wp in s.WeldParams)
                if (wp != null) weldParams.Add(new Dictionary<string, object> {
                    { "id", wp.Id ?? "" }, { "lineNumber", wp.LineNumber ?? "" }, { "spec", wp.Spec ?? "" },
                    { "material", wp.Material ?? "" }, { "thickness", wp.Thickness ?? "" }, { "remark", wp.Remark ?? "" }
                });
            var settingsObj = new Dictionary<string, object> {
                { "startNum", s.Settings.StartNum }, { "prefix", s.Settings.Prefix ?? "" }, { "suffix", s.Settings.Suffix ?? "" },
                { "lineNumber", s.Settings.LineNumber ?? "" }, { "spec", s.Settings.Spec ?? "" }, { "material", s.Settings.Material ?? "" },
                { "thickness", s.Settings.Thickness ?? "" }, { "remark", s.Settings.Remark ?? "" },
                { "borderStyle", s.Settings.BorderStyle ?? "circle" }, { "leaderStyle", s.Settings.LeaderStyle ?? "line" },
                { "defaultSize", s.Settings.DefaultSize }, { "defaultLineWidth", s.Settings.DefaultLineWidth },
                { "defaultFontSize", s.Settings.DefaultFontSize }, { "annoColor", s.Settings.AnnoColor ?? "#E60000" },
                { "randomColor", s.Settings.RandomColor }, { "defaultParamId", string.IsNullOrEmpty(s.DefaultParamId) ? null : s.DefaultParamId }
            };
            // An override of 0 or more wins. Otherwise the session's DeltaCount is used.
            int deltaCount = deltaCountOverride >= 0 ? deltaCountOverride : s.DeltaCount;
            // The size key is not set here. Write fills it with the converged file size when this
            // dictionary is present.
            var deltaBase = new Dictionary<string, object> {
                { "ver", 1 }, { "pages", pageCount }, { "stickersHash", "" },
                { "deltaCount", deltaCount }, { "baseHash", baseHash ?? "" }
            };
            var meta = new Dictionary<string, object> {
                { "annotations", annos }, { "lines", lines }, { "shapes", shapes }, { "stickers", stickers },
                { "settings", settingsObj }, { "scale", s.Scale }, { "weldParams", weldParams }, { "plain", 1 },
                { "_deltaBase", deltaBase }
            };
            // The key is added only when at least one image was dropped.
            if (imgTrimmed > 0) meta["stkImgTrimmed"] = imgTrimmed;
            if (pageBindings != null && pageBindings.Count > 0) meta["pageBindings"] = pageBindings;
            return meta;
        }

        /// <summary>
        /// MaxJsonLength is raised because the serializer's default limit is far below payloads
        /// carrying embedded base64 images.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer json =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }
}
