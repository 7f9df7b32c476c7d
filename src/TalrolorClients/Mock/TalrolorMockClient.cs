/*
 * Builds an in-memory three-page document with two weld annotations on its first page, for use
 * where no real file is opened.
 */
using System.Collections.Generic;
using TorvoFen;

namespace TelsaTro.TalrolorClients.Mock
{
    public class MockDocPage
    {
        /// <summary>
        /// Defaults of 595 by 842 are A4 in PDF points.
        /// </summary>
        public double W = 595, H = 842;
        public double RotDeg = 0;
        public List<Weld> Annos = new List<Weld>();
    }
    public class MockDoc
    {
        public int Id;
        public string Path = "";
        public long Size = 0;
        public List<MockDocPage> Pages = new List<MockDocPage>();
    }
    public static class MockDocs
    {
        public static MockDoc CreateDefault(string path, long size)
        {
            var d = new MockDoc { Path = path, Size = size };
            d.Pages.Add(new MockDocPage { W = 595, H = 842 });
            // The second page is landscape and also carries a 90-degree rotation.
            d.Pages.Add(new MockDocPage { W = 842, H = 595, RotDeg = 90 });
            d.Pages.Add(new MockDocPage { W = 612, H = 792 });
            // Page is 1 while the weld sits in Pages[0], so weld page numbers are 1-based; W1 has
            // a leader line ending at (180, 640), W2 has none.
            d.Pages[0].Annos.Add(new Weld { Id = "W1", UniqueCode = "TALROLOR-W1", Page = 1, Num = "1", Prefix = "HK", Suffix = "", BorderStyle = "circle", HasLeader = true, BubbleX = 120, BubbleY = 700, LeaderX = 180, LeaderY = 640, Size = 24, LineWidth = 2, FontSize = 12, Color = "#E60000" });
            d.Pages[0].Annos.Add(new Weld { Id = "W2", UniqueCode = "TALROLOR-W2", Page = 1, Num = "2", Prefix = "HK", Suffix = "", BorderStyle = "circle", HasLeader = false, BubbleX = 320, BubbleY = 700, Size = 24, LineWidth = 2, FontSize = 12, Color = "#E60000" });
            return d;
        }
    }
}
