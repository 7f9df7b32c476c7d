/*
 * Packs annotations, lines and stickers into one JSON string for undo, and rebuilds them. When
 * sticker images total more than 8388608 in length, the snapshot stores them without images, and
 * Restore refills each missing image from the current sticker with the same Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace TorvoFen
{
    public class SnapObj
    {
        public List<Weld> a { get; set; } = new List<Weld>();

        public List<Weld> l { get; set; } = new List<Weld>();

        public List<Sticker> s { get; set; }
    }

    public class SnapResult
    {
        public List<Weld> Annotations = new List<Weld>();

        public List<Sticker> Stickers = null;

        public List<Weld> Lines = new List<Weld>();
    }

    public static class Undo
    {
        public static string Snapshot(List<Weld> annos, List<Weld> lines, List<Sticker> stickers)
        {
            long sz = 0L;
            foreach (Sticker st in stickers ?? new List<Sticker>()) if (st.Img != null) sz += (long)st.Img.Length;
            bool trim = sz > 8388608L;
            // Builds copies instead of nulling Img in place, so the live stickers keep their
            // images.
            List<Sticker> outStk = trim ? (from st in stickers ?? new List<Sticker>() select new Sticker() { Id = st.Id, Page = st.Page, X = st.X, Y = st.Y, W = st.W, H = st.H, Img = null }).ToList() : stickers;
            return Ser.Serialize(new SnapObj() { a = annos, l = lines, s = outStk });
        }

        public static SnapResult Restore(string str, List<Sticker> curStickers)
        {
            SnapObj obj;
            try
            {
                obj = Ser.Deserialize<SnapObj>(str);
            }
            catch
            {
                // Text that is not a SnapObj is read as a bare Weld list, giving annotations only;
                // if that parse fails too, the exception propagates.
                var legacy = Ser.Deserialize<List<Weld>>(str);
                return new SnapResult() { Annotations = legacy, Lines = new List<Weld>(), Stickers = null };
            }
            List<Sticker> outStk = null;
            if(obj.s != null)
            {
                var cur = new Dictionary<string, Sticker>();
                // Only the first sticker for each Id is kept.
                foreach (Sticker c in curStickers ?? new List<Sticker>()) if (c != null && c.Id != null && !cur.ContainsKey(c.Id)) cur[c.Id] = c;
                // A snapshot entry that has an image or no Id is kept as it is; otherwise it gets
                // a copy with the current image, or stays imageless.
                outStk = (from sn in obj.s select (sn == null || sn.Id == null || sn.Img != null) ? sn : (cur.TryGetValue(sn.Id, out Sticker c) && c.Img != null) ? new Sticker() { Id = sn.Id, Page = sn.Page, X = sn.X, Y = sn.Y, W = sn.W, H = sn.H, Img = c.Img } : sn).ToList();
            }
            return new SnapResult() { Annotations = obj.a ?? new List<Weld>(), Lines = obj.l ?? new List<Weld>(), Stickers = outStk };
        }

        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
    }
}
