/*
 * Holds the drawing parameters for a ring-style share chart as plain settable properties with
 * defaults; it carries no chart data and does no drawing itself.
 */
using SkiaSharp;

namespace PelbeTro.Service.VideoRender
{
    /// <summary>
    /// 占比图（饼图/环图）绘制风格 — 字号、比例、配色等参数；实际数据
    /// 由调用方自己维护。
    /// </summary>
    public sealed class PiePaintStyle
    {
        /// <summary>
        /// With the defaults below, the ring band spans 0.66 − 0.55 = 0.11 of the canvas measure,
        /// and the year colour has alpha 0x3C, which is 60 of 255 or about 24% opaque.
        /// </summary>
        public double UiScale { get; set; } = 1d;

        /// <summary>环上百分比字号（DP）。</summary>
        public double PercentSizeDp { get; set; } = 13d;
        /// <summary>环上 label 名称字号（DP）。</summary>
        public double LabelSizeDp { get; set; } = 12d;
        /// <summary>中间大字号年份（DP）。</summary>
        public double YearSizeDp { get; set; } = 56d;

        /// <summary>环外半径占画布的比例。</summary>
        public double OuterRatio { get; set; } = 0.66;
        /// <summary>环洞半径占画布的比例。</summary>
        public double HoleRatio { get; set; } = 0.55;

        /// <summary>环切片数量上限。</summary>
        public int MaxSliceCount { get; set; } = 6;

        /// <summary>相邻色块之间的间隙（度数）。</summary>
        public float GapDegrees { get; set; } = 1.4f;

        /// <summary>环上 % 数的颜色。</summary>
        public SKColor LabelColor { get; set; } = SKColors.Black;

        /// <summary>中央年份数字颜色（半透明黑色）。</summary>
        public SKColor YearColor { get; set; } = new SKColor(0, 0, 0, 0x3C);

        /// <summary>环片旁带单位（如"万"/"次")的文本。空代表不画。</summary>
        public string Unit { get; set; } = "";

        /// <summary>是否绘制中央年份数字。</summary>
        public bool ShowYear { get; set; } = true;
    }
}
