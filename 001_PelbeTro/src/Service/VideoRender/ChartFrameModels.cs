/*
 * Holds the data behind one chart frame. ChartFrameStyle carries the chart type, colors and size
 * settings with defaults. ChartFrameState carries ready LiveCharts series and axes arrays.
 */
using System;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using SkiaSharp;

namespace PelbeTro.Service.VideoRender;

/// <summary>图表配色与版式（与 Android ChartFrameModels.kt 对齐）。</summary>
public sealed class ChartFrameStyle
{
    /// <summary>
    /// Chart kind as plain text, "bar" by default.
    /// </summary>
    public string ChartType { get; set; } = "bar";
    public SKColor LineColor { get; set; } = SKColor.Parse("#5698C3");
    public SKColor LabelColor { get; set; } = SKColors.Black;
    public SKColor SeparatorColor { get; set; } = new(0xDC, 0xDC, 0xDC);
    /// <summary>
    /// Ten colors by default.
    /// </summary>
    public SKColor[] PiePalette { get; set; } =
    [
        SKColor.Parse("#3B82F6"), SKColor.Parse("#10B981"), SKColor.Parse("#F59E0B"),
        SKColor.Parse("#EF4444"), SKColor.Parse("#8B5CF6"), SKColor.Parse("#06B6D4"),
        SKColor.Parse("#84CC16"), SKColor.Parse("#F97316"), SKColor.Parse("#EC4899"),
        SKColor.Parse("#64748B")
    ];
    /// <summary>
    /// Integer limit for splitting label text, 10 by default; the line point labels use a separate
    /// value, 8 by default.
    /// </summary>
    public int LabelSplitLength { get; set; } = 10;
    public double BarMaxWidthDp { get; set; } = 22;
    public double BarLabelSizeDp { get; set; } = 12;
    public double BarAxisTextSizeDp { get; set; } = 12;
    public double BarMinStep { get; set; } = 30;
    public double PieLabelSizeDp { get; set; } = 14;
    public double LineLabelSizeDp { get; set; } = 13;
    public double LineStrokeThicknessDp { get; set; } = 3;
    public double LineGeometrySizeDp { get; set; } = 18;
    public double LinePointLabelSplitLength { get; set; } = 8;
}

/// <summary>图表状态（LiveCharts 5）。</summary>
public sealed class ChartFrameState
{
    /// <summary>
    /// The arrays are init-only and start empty rather than null, so a state built without them has
    /// no series or axes.
    /// </summary>
    public ISeries[] Series { get; init; } = Array.Empty<ISeries>();
    public Axis[] XAxes { get; init; } = Array.Empty<Axis>();
    public Axis[] YAxes { get; init; } = Array.Empty<Axis>();
}
