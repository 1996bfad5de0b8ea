/*
 * Converts full-range Y, U, V samples to clamped 8-bit RGB using the BT.601 or BT.709 matrix, and
 * lists fixed normalised sample positions. Both converters centre chroma the same way and share
 * Clamp.
 */
using System;

namespace PelbeTro.Service.VideoRender
{
    /// <summary>
    /// 颜色诊断 / YUV→RGB 公式参考实现（BT.601、BT.709，full range）。
    /// </summary>
    internal static class ColorDiagnostics
    {
        /// <summary>BT.601 full-range：Y/U/V in [0,255] → RGB in [0,255]。</summary>
        public static (int R, int G, int B) YuvToRgbBt601Full(int y, int u, int v)
        {
            // Chroma is stored offset by 128, so subtracting it makes 128 mean no colour; with u =
            // v = 128 either matrix returns grey (y, y, y).
            double uu = u - 128;
            double vv = v - 128;
            double r = y + 1.402 * vv;
            double g = y - 0.344136 * uu - 0.714136 * vv;
            double b = y + 1.772 * uu;
            return (Clamp(r), Clamp(g), Clamp(b));
        }

        /// <summary>BT.709 full-range。</summary>
        public static (int R, int G, int B) YuvToRgbBt709Full(int y, int u, int v)
        {
            double uu = u - 128;
            double vv = v - 128;
            double r = y + 1.5748 * vv;
            double g = y - 0.1873 * uu - 0.4681 * vv;
            double b = y + 1.8556 * uu;
            return (Clamp(r), Clamp(g), Clamp(b));
        }

        private static int Clamp(double v)
        {
            // Out-of-range values are cut before rounding, and in-range ones use Math.Round's
            // default to-even rule, so 12.5 gives 12 and 13.5 gives 14.
            if (v < 0) return 0;
            if (v > 255) return 255;
            return (int)Math.Round(v);
        }

        /// <summary>
        /// 几个用于诊断的固定像素坐标（归一化坐标，0.5 取中间）。
        /// </summary>
        public static readonly (double X, double Y)[] FixedPoints =
        {
            (0.50, 0.50),
            (0.25, 0.25),
            (0.75, 0.75),
            (0.50, 0.125),
        };
    }
}
