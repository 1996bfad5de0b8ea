/*
 * Holds immutable per-frame snapshots for a year line chart: the frame's year and axis window,
 * plus each series' styling, tip position and points.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace PelbeTro.Service.TimeSeries;

public sealed class YearLineFrameState
{
    public int Year { get; init; }
    public bool IsBeforeStart { get; init; }
    public double WindowStart { get; init; }
    /// <summary>
    /// Defaults give a frame built without these values a unit-wide window and a 0 to 100 vertical
    /// range.
    /// </summary>
    public double WindowSpan { get; init; } = 1;
    public double YMin { get; init; }
    public double YMax { get; init; } = 100;
    public IReadOnlyList<YearLineSeriesState> Series { get; init; } = Array.Empty<YearLineSeriesState>();
    public IReadOnlyList<int> Years { get; init; } = Array.Empty<int>();
}

public sealed class YearLineSeriesState
{
    public string Name { get; init; } = string.Empty;
    public SKColor Color { get; init; }
    public float Alpha { get; init; } = 1f;
    public bool Highlight { get; init; }
    public bool IsEstimated { get; init; }
    /// <summary>
    /// The series' tip coordinates are stored separately from Points.
    /// </summary>
    public double TipX { get; init; }
    public double TipY { get; init; }
    public IReadOnlyList<YearLinePoint> Points { get; init; } = Array.Empty<YearLinePoint>();
}

public sealed class YearLinePoint
{
    public double X { get; init; }
    public double Y { get; init; }
}
