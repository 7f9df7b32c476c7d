/*
 * Converts points between screen pixels, device-independent display pixels and PDF page points. A
 * page is drawn at a zoom scale, a DPI scale, a pan offset and a /Rotate of quarter turns. Each
 * conversion has a matching method that undoes it, and the two Screen/Page wrappers chain the
 * steps in the order given in the class summary.
 */
using System;

namespace TelsaTro.AppCore {
    /// <summary>[坐标变换公式]。点击命中 = 把屏幕坐标换成 PDF 页坐标，再与标注盒求交。
    /// 链路：屏幕 → 窗口内(减 panX/panY) → 显示像素（除 dpiScale ⇒ 设备无关像素）→ 页坐标（除 scale、做 /Rotate 逆变换）。
    /// /Rotate：PDF 原始页点(x 右, y 上)；显示像素(dx 右, dy 下) = 绕原点顺时针 r*90° 后的绘图。
    ///   r=0: dx=x*s            , dy=(h-y)*s
    ///   r=1: dx=y*s            , dy=x*s        ← 顺时针90°
    ///   r=2: dx=(w-x)*s        , dy=y*s
    ///   r=3: dx=(h-y)*s        , dy=(w-x)*s    ← 顺时针270°
    /// 逆变换见 DisplayPxToPagePt。</summary>
    public static class Coord {
        /// <summary>
        /// The rotation is reduced with &amp;3, so 4 acts as 0 and -1 as 3. An odd number of
        /// quarter turns swaps the sides: w=600, h=800, rot=1 gives dw=800 and dh=600.
        /// </summary>
        public static void DisplayDims(double w, double h, int rot, out double dw, out double dh) {
            rot &= 3; dw = (rot & 1) == 0 ? w : h; dh = (rot & 1) == 0 ? h : w;
        }
        /// <summary>页坐标（x 右、y 上）→ 显示像素 CSS 坐标（未除 dpiScale）。</summary>
        public static void PagePtToDisplayPx(double x, double y, double w, double h, int rot, double scale, out double dx, out double dy) {
            switch (rot & 3) {
                case 0: dx = x * scale;            dy = (h - y) * scale; break;
                // Worked case for rot=1, scale=2: page point (100,200) gives dx=400 and dy=200.
                // DisplayPxToPagePt with the same w, h, rot and scale returns (100,200).
                case 1: dx = y * scale;            dy = x * scale;       break;
                case 2: dx = (w - x) * scale;      dy = y * scale;       break;
                default: dx = (h - y) * scale;     dy = (w - x) * scale; break;
            }
        }
        /// <summary>显示像素 CSS → 页坐标（逆变换）。点击命中用此函数。</summary>
        public static void DisplayPxToPagePt(double dx, double dy, double w, double h, int rot, double scale, out double x, out double y) {
            double px = dx / scale, py = dy / scale;
            switch (rot & 3) {
                case 0: x = px;       y = h - py;   break;
                case 1: x = py;       y = px;       break;
                case 2: x = w - px;   y = py;       break;
                // Check for rot=3 with w=600, h=800, scale=1: display point (600,500) gives px=600
                // and py=500, so x=600-500=100 and y=800-600=200. PagePtToDisplayPx maps (100,200)
                // back to (600,500).
                default: x = w - py;  y = h - px;   break;
            }
        }
        /// <summary>屏幕 → 显示像素（设备无关）。减 panX/panY 再除 dpiScale。</summary>
        public static void ScreenToDisplayPx(double sx, double sy, double dpiScale, double panX, double panY, out double dx, out double dy) {
            // Example: sx=250 with panX=50 and dpiScale=1.5 gives dx=133.33.
            dx = (sx - panX) / dpiScale; dy = (sy - panY) / dpiScale;
        }
        /// <summary>显示像素 → 屏幕（逆方向）。</summary>
        public static void DisplayPxToScreen(double dx, double dy, double dpiScale, double panX, double panY, out double sx, out double sy) {
            sx = dx * dpiScale + panX; sy = dy * dpiScale + panY;
        }
        public static void PagePtToScreen(double x, double y, double w, double h, int rot, double scale, double dpiScale, double panX, double panY, out double sx, out double sy) {
            double dx, dy; PagePtToDisplayPx(x, y, w, h, rot, scale, out dx, out dy); DisplayPxToScreen(dx, dy, dpiScale, panX, panY, out sx, out sy);
        }
        public static void ScreenToPagePt(double sx, double sy, double w, double h, int rot, double scale, double dpiScale, double panX, double panY, out double x, out double y) {
            double dx, dy; ScreenToDisplayPx(sx, sy, dpiScale, panX, panY, out dx, out dy); DisplayPxToPagePt(dx, dy, w, h, rot, scale, out x, out y);
        }
        /// <summary>
        /// Plain Euclidean distance, in whatever unit both points share.
        /// </summary>
        public static double Dist(double ax, double ay, double bx, double by) { double dx = ax - bx, dy = ay - by; return Math.Sqrt(dx * dx + dy * dy); }
    }
}
