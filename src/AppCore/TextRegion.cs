/*
 * Plain data holders: a TextRegion keeps a page, a rectangle, a rotation, a timestamp, a config,
 * and the PDF's size and modification ticks, and it owns a list of TextItem entries. Each TextItem
 * carries text, a box, a confidence, a source and an angle.
 */
using System.Collections.Generic;

namespace TelsaTro.AppCore {
    public sealed class TextItem {
        public string T = "";
        public double X = -1, Y = -1, W = 0, H = 0;
        public double Conf = 0;
        public string Src = "";
        public double Angle = 0;
    }

    public sealed class TextRegion {
        public int Page;
        public double[] Rect;
        public double Rot;
        public long Ts;
        // 缓存一致性：缓存生成时该 PDF 文件的大小与修改时间 ticks
        public long FileSize;
        public long FileTicks;
        public string Cfg;

        public List<TextItem> Items = new List<TextItem>();
    }
}
