/*
 * Works out when each SeriesData item appears and finishes growing, and when each narration clip
 * starts. Build sorts the items by ascending value and spaces them evenly over the chart window
 * after the intro and the first-item delay. It also derives a grow time for each item. The
 * renderer then asks VisibleAt and ProgressAt about a given millisecond. Item voice cues are
 * gathered in appearance order, and cues passed in by the scene factory are appended after them.
 */
using PelbeTro.Models;
using SkiaSharp;

namespace PelbeTro.Service.VideoRender;

public sealed class VideoItemCue
{
    public int Index { get; init; }
    public string Name { get; init; } = string.Empty;
    public PilotInfo Item { get; init; }
    public double Value { get; init; }
    public SKColor Color { get; init; }
    public string VoicePath { get; init; } = string.Empty;
    public double AppearMs { get; init; }
    public double FullMs { get; init; }

    /// <summary>
    /// Stays at 0 up to AppearMs, then passes the normalized position in the grow window through
    /// Ease. A zero or negative window jumps straight to 1.
    /// </summary>
    public double ProgressAt(double ms)
    {
        if (ms <= AppearMs)
        {
            return 0;
        }
        var budget = FullMs - AppearMs;
        if (budget <= 0)
        {
            return 1;
        }
        var progress = Math.Clamp((ms - AppearMs) / budget, 0, 1);
        return Ease(progress);
    }

    /// <summary>
    /// Uses a cubic ease-out below 0.7 and an exponential curve from there on, e.g. t = 0.5 gives 1
    /// − 0.5³ = 0.875.
    /// </summary>
    private double Ease(double t)
    {
        if (t < 0.7)
        {
            return 1 - Math.Pow(1 - t, 3);
        }
        return Math.Clamp(1 - Math.Pow(2, -10 * t), 0, 1);
    }
}

public sealed class VideoTimeline
{
    public string ChartType { get; private init; } = "bar";
    public double ChartStartMs { get; private init; }
    public double IntroEndMs { get; private init; }
    public double TotalMs { get; private init; }
    public IReadOnlyList<VideoItemCue> Items { get; private init; } = Array.Empty<VideoItemCue>();
    public IReadOnlyList<VoiceCue> VoiceCues { get; private init; } = Array.Empty<VoiceCue>();
    public bool HasItems => Items.Count > 0;

    public static VideoTimeline Build(
        VideoRenderOptions options,
        string chartType,
        IEnumerable<PilotInfo> data,
        bool hasIntroQuote,
        IReadOnlyList<VoiceCue>? extraVoiceCues = null)
    {
        // Null items are dropped and a missing value counts as 0, so the smallest value appears
        // first. OrderBy is stable, so ties keep their input order.
        var items = (data ?? Enumerable.Empty<PilotInfo>())
            .Where(x => x != null)
            .OrderBy(x => x.Value ?? 0)
            .ToList();
        var introEnd = hasIntroQuote ? options.IntroQuoteSeconds * 1000.0 : 0;
        var chartStart = introEnd;
        var count = items.Count;
        var chartEndMs = options.TotalDurationMs - options.ChartTailHoldMs;
        // The window is never shorter than 5000 ms. For example, 20000 total, 2000 tail hold, 3000
        // intro and 500 delay give 14500 ms, so 5 items appear 2900 ms apart.
        var budget = Math.Max(
            5000,
            chartEndMs - chartStart - options.FirstItemDelayMs);
        var cueInterval = count > 0 ? budget / count : 0;
        double barGrowMs;
        // Line items grow for nearly the whole interval and at least 300 ms (2850 ms in the
        // example above). Other types grow for the configured ratio of the interval.
        if (chartType == "line")
        {
            barGrowMs = Math.Max(300, cueInterval - 50);
        }
        else
        {
            barGrowMs = cueInterval * options.GrowDurationRatio;
        }
        var cues = new List<VideoItemCue>(count);
        var voices = new List<VoiceCue>(count);
        for (var i = 0; i < count; i++)
        {
            var item = items[i];
            var appear = chartStart + options.FirstItemDelayMs + (i == 0 ? 0 : i * cueInterval);
            var cue = new VideoItemCue
            {
                Index = i,
                Item = item,
                Name = item.Name ?? string.Empty,
                Value = item.Value ?? 0,
                Color = item.Paint?.Color ?? SKColors.SteelBlue,
                VoicePath = item.VoicePath ?? string.Empty,
                AppearMs = appear,
                FullMs = appear + barGrowMs
            };
            cues.Add(cue);
            if (!string.IsNullOrWhiteSpace(cue.VoicePath) && File.Exists(cue.VoicePath))
            {
                voices.Add(new VoiceCue
                {
                    Name = cue.Name,
                    VoicePath = cue.VoicePath,
                    StartMs = (long)Math.Round(cue.AppearMs)
                });
            }
        }
        if (extraVoiceCues != null && extraVoiceCues.Count > 0)
        {
            // These are appended after the item cues without re-sorting.
            voices.AddRange(extraVoiceCues);
        }
        return new VideoTimeline
        {
            ChartType = chartType,
            IntroEndMs = introEnd,
            ChartStartMs = chartStart,
            Items = cues,
            VoiceCues = voices,
            TotalMs = options.TotalDurationMs
        };
    }

    /// <summary>
    /// Returns the cues whose appear time has been reached, kept in ascending value order.
    /// </summary>
    public List<VideoItemCue> VisibleAt(double ms)
    {
        var result = new List<VideoItemCue>();
        foreach (var cue in Items)
        {
            if (ms >= cue.AppearMs)
            {
                result.Add(cue);
            }
        }
        return result;
    }
}
