/*
 * Two recovery steps for annotation files. StickerApRecovery reads the raw PDF bytes as text and
 * follows each sticker stamp's normal appearance to the first image XObject in its resources. That
 * image's stream becomes a data URL keyed by sticker id, found by regular expressions over the
 * file text. AnnoSeal rewrites, in place, each sealed business field of a session's annotations
 * and weld parameters back to plain text, and counts the fields it touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using TorvoFen;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Recovers sticker images of old files whose marker holds no image bytes: each sticker is also
    /// written into the PDF as a stamp annotation /NM(CPXSTK_&lt;id&gt;) whose appearance stream draws
    /// the picture, so the picture is read back from that image XObject (JPEG as it is; 8-bit RGB or
    /// grey Flate images as PNG).
    /// </summary>
    public static class StickerApRecovery
    {
        public static Dictionary<string, string> RecoverFromPdf(string path)
        {
            var res = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return res;
            byte[] bytes = File.ReadAllBytes(path);
            // Latin-1 maps each byte to one char, so any index in the string is also the byte
            // offset into bytes. ImageDataUrl relies on this when it copies stream data.
            string s = Encoding.GetEncoding("latin1").GetString(bytes);
            foreach (Match m in Regex.Matches(s, @"/NM\s*\(CPXSTK_([^)]*)\)"))
            {
                // Each sticker is handled on its own, so one malformed object does not stop the
                // rest.
                try
                {
                    string id = m.Groups[1].Value;
                    // The first stamp with a given id wins, and later duplicates are skipped.
                    if (id.Length == 0 || res.ContainsKey(id)) continue;
                    // The enclosing object runs from the nearest " obj" before the match to the
                    // next endobj after it.
                    int objStart = s.LastIndexOf(" obj", m.Index, StringComparison.Ordinal);
                    int objEnd = s.IndexOf("endobj", m.Index, StringComparison.Ordinal);
                    if (objStart < 0 || objEnd < 0) continue;
                    // Only an /N reference written directly in the /AP dictionary is found, that
                    // is, one that comes before any '>'.
                    var ap = Regex.Match(s.Substring(objStart, objEnd - objStart), @"/AP\s*<<[^>]*?/N\s+(\d+)\s+\d+\s+R");
                    if (!ap.Success) continue;
                    string form = ObjectText(s, ap.Groups[1].Value);
                    // The first named entry of the form's /XObject resources is taken as the
                    // picture.
                    var xo = form == null ? null : Regex.Match(form, @"/XObject\s*<<\s*/[^\s/]+\s+(\d+)\s+\d+\s+R");
                    if (xo == null || !xo.Success) continue;
                    string url = ImageDataUrl(s, bytes, xo.Groups[1].Value);
                    if (url != null) res[id] = url;
                }
                catch { }
            }
            return res;
        }

        private static string ObjectText(string s, string num)
        {
            // The lookbehind keeps object 12 from matching inside 112. Only generation 0 objects
            // match.
            var m = Regex.Match(s, @"(?<![0-9])" + num + @"\s+0\s+obj\b");
            if (!m.Success) return null;
            int end = s.IndexOf("endobj", m.Index, StringComparison.Ordinal);
            return end < 0 ? null : s.Substring(m.Index, end - m.Index);
        }

        private static string ImageDataUrl(string s, byte[] bytes, string num)
        {
            var m = Regex.Match(s, @"(?<![0-9])" + num + @"\s+0\s+obj\b");
            if (!m.Success) return null;
            int st = s.IndexOf("stream", m.Index, StringComparison.Ordinal);
            if (st < 0) return null;
            string dict = s.Substring(m.Index, st - m.Index);
            if (!Regex.IsMatch(dict, @"/Subtype\s*/Image")) return null;
            // Stream data begins after the stream keyword and at most one CR followed by one LF.
            int data = st + 6;
            if (s[data] == '\r') data++;
            if (s[data] == '\n') data++;
            var lm = Regex.Match(dict, @"/Length\s+(\d+)(\s+\d+\s+R)?");
            // A direct /Length is used as given. A length written as an indirect reference (12 0
            // R) is not followed; the length is instead measured up to endstream.
            int len = lm.Success && !lm.Groups[2].Success ? int.Parse(lm.Groups[1].Value) : s.IndexOf("endstream", data, StringComparison.Ordinal) - data;
            if (len <= 0 || data + len > bytes.Length) return null;
            var raw = new byte[len];
            Array.Copy(bytes, data, raw, 0, len);
            // DCT data is already a complete JPEG, so it is passed through unchanged.
            if (Regex.IsMatch(dict, @"/Filter\s*/DCTDecode")) return "data:image/jpeg;base64," + Convert.ToBase64String(raw);
            // Flate images with /DecodeParms, which may carry predictors, are not handled. Only
            // 8-bit DeviceRGB or DeviceGray images go on to PNG.
            if (!Regex.IsMatch(dict, @"/Filter\s*/FlateDecode") || Regex.IsMatch(dict, @"/DecodeParms")) return null;
            int w = IntOf(dict, "Width"), h = IntOf(dict, "Height"), bpc = IntOf(dict, "BitsPerComponent");
            int ch = Regex.IsMatch(dict, @"/ColorSpace\s*/DeviceRGB") ? 3 : Regex.IsMatch(dict, @"/ColorSpace\s*/DeviceGray") ? 1 : 0;
            if (w <= 0 || h <= 0 || bpc != 8 || ch == 0) return null;
            byte[] px;
            // DeflateStream reads raw deflate, so the two-byte zlib header at the start of the
            // Flate data is skipped.
            using (var z = new DeflateStream(new MemoryStream(raw, 2, raw.Length - 2), CompressionMode.Decompress))
            using (var ms = new MemoryStream()) { z.CopyTo(ms); px = ms.ToArray(); }
            // Decoded data must hold at least width × height × channels bytes, and any extra bytes
            // are ignored. Example: a 10×4 RGB image needs 120 bytes.
            if (px.Length < w * h * ch) return null;
            return "data:image/png;base64," + Convert.ToBase64String(Png(w, h, ch, px));
        }

        private static int IntOf(string dict, string key)
        {
            var m = Regex.Match(dict, "/" + key + @"\s+(\d+)");
            // A missing key gives 0, which the size checks then reject.
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        /// <summary>A PNG of 8-bit grey (ch 1) or RGB (ch 3) rows.</summary>
        internal static byte[] Png(int w, int h, int ch, byte[] px)
        {
            var rows = new MemoryStream();
            // Each row gets PNG filter byte 0 (None) in front of its w × ch pixel bytes.
            for (int y = 0; y < h; y++) { rows.WriteByte(0); rows.Write(px, y * w * ch, w * ch); }
            byte[] raw = rows.ToArray();
            var z = new MemoryStream();
            // The IDAT payload is a zlib stream: this two-byte header, then raw deflate from
            // DeflateStream, then the Adler-32 of the unfiltered rows written big-endian.
            z.WriteByte(0x78); z.WriteByte(0x01);
            // leaveOpen keeps z usable after the DeflateStream is disposed. Disposal flushes the
            // last deflate block before the checksum is appended.
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (byte v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
            WriteBE(z, (b << 16) | a);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)w); WriteBE(ihdr, (uint)h);
            // Bit depth 8, colour type 2 (RGB) or 0 (grey), then compression, filter and interlace
            // methods all 0.
            ihdr.Write(new byte[] { 8, (byte)(ch == 3 ? 2 : 0), 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream o, string type, byte[] data)
        {
            WriteBE(o, (uint)data.Length);
            byte[] t = Encoding.ASCII.GetBytes(type);
            o.Write(t, 0, 4); o.Write(data, 0, data.Length);
            uint c = 0xFFFFFFFF;
            foreach (byte[] part in new[] { t, data })
                foreach (byte v in part) { c ^= v; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
            WriteBE(o, c ^ 0xFFFFFFFF);
        }

        private static void WriteBE(Stream o, uint v) { o.WriteByte((byte)(v >> 24)); o.WriteByte((byte)(v >> 16)); o.WriteByte((byte)(v >> 8)); o.WriteByte((byte)v); }
    }

    /// <summary>
    /// Un-seals the business fields (line number, spec, material, thickness, remark) of welds that
    /// a 2.0.4 sealed file carries as "%CPXSEAL_" + base64 of the UTF-8 text. A file with no
    /// sealed field gives 0 and changes nothing.
    /// </summary>
    public static class AnnoSeal
    {
        public const string Prefix = "%CPXSEAL_";

        public static int UnsealSession(AnnotationSession s, string kernelBinDir)
        {
            if (s == null) return 0;
            int n = 0;
            // Null annotations and null weld parameter entries are skipped; the five fields of
            // each remaining entry are unsealed in place.
            foreach (var a in s.Annos)
            {
                if (a == null) continue;
                a.LineNumber = Unseal(a.LineNumber, ref n);
                a.Spec = Unseal(a.Spec, ref n);
                a.Material = Unseal(a.Material, ref n);
                a.Thickness = Unseal(a.Thickness, ref n);
                a.Remark = Unseal(a.Remark, ref n);
            }
            foreach (var p in s.WeldParams)
            {
                if (p == null) continue;
                p.LineNumber = Unseal(p.LineNumber, ref n);
                p.Spec = Unseal(p.Spec, ref n);
                p.Material = Unseal(p.Material, ref n);
                p.Thickness = Unseal(p.Thickness, ref n);
                p.Remark = Unseal(p.Remark, ref n);
            }
            return n;
        }

        private static string Unseal(string v, ref int n)
        {
            if (v == null || !v.StartsWith(Prefix, StringComparison.Ordinal)) return v;
            // n counts a prefixed value even when its base64 fails to decode; the field then
            // becomes empty. Values without the prefix come back as they are.
            try { n++; return Encoding.UTF8.GetString(Convert.FromBase64String(v.Substring(Prefix.Length))); }
            catch { return ""; }
        }
    }
}
