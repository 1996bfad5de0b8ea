/*
 * Holds immutable per-frame snapshots for a bar race (also drawn as a pie): the frame's year, the
 * transition progress, the axis maximum and every visible bar with its fractional rank.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace PelbeTro.Service.TimeSeries;

public sealed class RaceFrameState
{
    public int Year { get; init; }
    public double YearProgress { get; init; }
    public bool IsBeforeStart { get; init; }
    public double MaxValue { get; init; }
    public IReadOnlyList<RaceBar> Bars { get; init; } = Array.Empty<RaceBar>();
}

public sealed class RaceBar
{
    public string Name { get; init; } = string.Empty;
    public double Value { get; init; }
    /// <summary>Fractional rank: 0 is the top row; values between ranks mean the bar is moving.</summary>
    public double Rank { get; init; }
    public SKColor Color { get; init; }
    public float Alpha { get; init; } = 1f;
    public bool Highlight { get; init; }
    public bool IsEstimated { get; init; }
}
