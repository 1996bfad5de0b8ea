/*
 * Holds the sizes and colours for the year-by-year line animation. The scene factory sets the
 * scale, unit, year flag and both colours, and the other properties keep these defaults.
 */
using SkiaSharp;

namespace PelbeTro.Service.VideoRender;

/// <summary>
/// 年度折线视频渲染专属样式。
/// </summary>
public sealed class YearLinePaintStyle
{
    /// <summary>
    /// Set by the scene factory from the render options; defaults to 1.
    /// </summary>
    public double UiScale { get; set; } = 1.0;

    /// <summary>主折线相对基准的 dp 厚度。</summary>
    public double StrokeThicknessDp { get; set; } = 3.5;

    /// <summary>当前年末端圆点相对基准的 dp 半径。</summary>
    public double TipRadiusDp { get; set; } = 5.0;

    /// <summary>当前点数值标签的基础字号。</summary>
    public double TipLabelSizeDp { get; set; } = 12;

    /// <summary>X 轴年份标签的基础字号。</summary>
    public double YearTickSizeDp { get; set; } = 10;

    /// <summary>Y 网格刻度的基础字号。</summary>
    public double GridLabelSizeDp { get; set; } = 9;

    public SKColor LabelColor { get; set; } = SKColors.Black;
    /// <summary>
    /// The default grid is black at alpha 0x1A, fainter than the year colour's 0x3C.
    /// </summary>
    public SKColor GridColor { get; set; } = new(0x00, 0x00, 0x00, 0x1A);
    public SKColor YearColor { get; set; } = new(0x00, 0x00, 0x00, 0x3C);

    /// <summary>数值单位后缀。</summary>
    public string Unit { get; set; } = string.Empty;

    public bool ShowYear { get; set; } = true;

    /// <summary>当前年度水印大小的基础值。</summary>
    public double YearSizeDp { get; set; } = 64;

    /// <summary>年份刻度区高度。</summary>
    public double YearAxisHeightDp { get; set; } = 24;
}
