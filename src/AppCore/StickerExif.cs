using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelsaTro.AppCore
{
    /// <summary>
    /// Sticker images upright: a JPEG's EXIF orientation is burnt into the pixels, so every viewer
    /// and the PDF show the picture the way the camera held it.
    /// </summary>
    public static class StickerExif
    {
        const string JpegPrefix = "data:image/jpeg;base64,";

        /// <summary>A JPEG data URL with an EXIF orientation other than 1 comes back as an upright PNG data URL; anything else unchanged.</summary>
        public static string NormalizeJpegDataUrlToPng(string dataUrl)
        {
            if (string.IsNullOrEmpty(dataUrl) || !dataUrl.StartsWith(JpegPrefix, StringComparison.OrdinalIgnoreCase)) return dataUrl;
            try
            {
                byte[] jpg = Convert.FromBase64String(dataUrl.Substring(JpegPrefix.Length));
                int o = Orientation(jpg);
                if (o <= 1 || o > 8) return dataUrl;
                return "data:image/png;base64," + Convert.ToBase64String(EncodePng(Upright(Decode(new MemoryStream(jpg)), o)));
            }
            catch { return dataUrl; }
        }

        /// <summary>Loads an image file, turned upright by its EXIF orientation; null when it is no readable image.</summary>
        public static BitmapSource LoadOrientedFile(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                BitmapSource img = Upright(Decode(new MemoryStream(bytes)), Orientation(bytes));
                if (img.CanFreeze) img.Freeze();
                return img;
            }
            catch { return null; }
        }

        /// <summary>The EXIF orientation tag (1–8) of a JPEG, or 0 when it has none.</summary>
        public static int Orientation(byte[] b)
        {
            if (b == null || b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return 0;
            int p = 2;
            while (p + 4 <= b.Length && b[p] == 0xFF)
            {
                int marker = b[p + 1], len = (b[p + 2] << 8) | b[p + 3];
                if (marker == 0xDA || len < 2) break;
                if (marker == 0xE1 && len >= 16 && p + 2 + len <= b.Length && b[p + 4] == 'E' && b[p + 5] == 'x' && b[p + 6] == 'i' && b[p + 7] == 'f')
                {
                    int t = p + 10;
                    bool le = b[t] == 'I';
                    Func<int, int> u16 = i => le ? b[i] | (b[i + 1] << 8) : (b[i] << 8) | b[i + 1];
                    Func<int, int> u32 = i => le ? b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24) : (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
                    int ifd = t + u32(t + 4);
                    if (ifd + 2 > p + 2 + len) return 0;
                    int n = u16(ifd);
                    for (int k = 0; k < n; k++)
                    {
                        int e = ifd + 2 + k * 12;
                        if (e + 12 > p + 2 + len) break;
                        if (u16(e) == 0x0112) return u16(e + 8);
                    }
                    return 0;
                }
                p += 2 + len;
            }
            return 0;
        }

        private static BitmapSource Decode(Stream s)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.PreservePixelFormat;
            bi.StreamSource = s;
            bi.EndInit();
            return bi;
        }

        private static BitmapSource Upright(BitmapSource src, int o)
        {
            if (o <= 1 || o > 8) return src;
            // 2 mirror, 3 turn 180, 4 flip, 5 mirror + turn 270, 6 turn 90, 7 mirror + turn 90, 8 turn 270.
            int angle = o == 3 || o == 4 ? 180 : o == 5 || o == 8 ? 270 : o == 6 || o == 7 ? 90 : 0;
            bool mirror = o == 2 || o == 4 || o == 5 || o == 7;
            var tg = new TransformGroup();
            if (mirror) tg.Children.Add(new ScaleTransform(-1, 1));
            if (angle != 0) tg.Children.Add(new RotateTransform(angle));
            return new TransformedBitmap(src, tg);
        }

        private static byte[] EncodePng(BitmapSource img)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(img));
            using (var ms = new MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
        }
    }
}
