/*
 * Gathers every input for rendering one scene into an immutable record with init-only setters, so
 * all values are set in one object initializer or copied with a with-expression. Chart members are
 * nullable and stay null unless a scene supplies them.
 */
using System.Collections.Generic;
using SkiaSharp;
using PelbeTro.Models;
using PelbeTro.Service.TimeSeries;

namespace PelbeTro.Service.VideoRender;

public sealed record VideoScene
{
    public VideoRenderOptions Options { get; init; } = new();
    /// <summary>
    /// Defaults to null!, so callers must set it; HasIntroQuote reads Timeline.IntroEndMs and
    /// throws if it is left unset.
    /// </summary>
    public VideoTimeline Timeline { get; init; } = null!;
    public ChartFrameStyle ChartStyle { get; init; } = new();
    public string MainTitle { get; init; } = string.Empty;
    public string SubTitle1 { get; init; } = string.Empty;
    public string SubTitle2 { get; init; } = string.Empty;
    public SKColor MainTitleColor { get; init; } = SKColors.Black;
    public SKColor SubTitle1Color { get; init; } = SKColors.Black;
    public SKColor SubTitle2Color { get; init; } = SKColors.Black;
    public SKColor PageBackgroundColor { get; init; } = SKColors.White;
    public SKImage? BackgroundImage { get; init; }
    public SKImage? QuoteImage { get; init; }
    /// <summary>
    /// Needs both an image and a positive intro end; e.g. IntroEndMs of 0 hides a supplied
    /// QuoteImage.
    /// </summary>
    public bool HasIntroQuote => QuoteImage != null && Timeline.IntroEndMs > 0;
    public SKImage? WatermarkLogo { get; init; }
    public string WatermarkNickname { get; init; } = string.Empty;
    public bool ShowWatermark { get; init; }
    public bool ShowAIBadge { get; init; }
    public EffectType ParticleEffect { get; init; }
    public RaceSchedule? Race { get; init; }
    public RacePaintStyle? RaceStyle { get; init; }
    public YearLineSchedule? YearLine { get; init; }
    public YearLinePaintStyle? YearLineStyle { get; init; }
    public bool PieGeometry { get; init; }
    public PiePaintStyle? PieStyle { get; init; }
    public IReadOnlyList<CreationCardItem>? Cards { get; init; }
    public double TitleTopInsetDp { get; init; } = 24.0;
}
