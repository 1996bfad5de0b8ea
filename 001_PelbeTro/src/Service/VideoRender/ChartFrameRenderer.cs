/*
 * Turns a video timeline and a moment in milliseconds into a ChartFrameState of LiveCharts series
 * and axes, choosing bar, line or pie from the style's chart type. Each builder keeps only the
 * items whose AppearMs has passed. Items still growing are scaled by ProgressAt(ms), and every
 * series and axis has animation switched off so the frame shows exactly the values computed for
 * that moment. FormatValue and ToTwoLines are shared by all three builders for value text and
 * wrapped names.
 */
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using PelbeTro.Models;
using PelbeTro.Service.CreatVideo;
using SkiaSharp;

namespace PelbeTro.Service.VideoRender;

public sealed class ChartFrameRenderer
{
    private readonly ChartFrameStyle _style;
    private readonly VideoRenderOptions _options;

    public ChartFrameRenderer(ChartFrameStyle style, VideoRenderOptions options)
    {
        _style = style;
        _options = options;
    }

    /// <summary>
    /// Any ChartType other than "line" or "pie", including null, falls through to the bar chart.
    /// </summary>
    public ChartFrameState Build(VideoTimeline timeline, double ms)
    {
        return _style.ChartType switch
        {
            "line" => BuildLine(timeline, ms),
            "pie" => BuildPie(timeline, ms),
            _ => BuildBar(timeline, ms)
        };
    }

    private ChartFrameState BuildBar(VideoTimeline timeline, double ms)
    {
        var scale = _options.UiScale;
        // The typeface is matched to a CJK character so that Chinese names and unit suffixes have
        // glyphs.
        var labelPaint = new SolidColorPaint
        {
            Color = _style.LabelColor,
            SKTypeface = SKFontManager.Default.MatchCharacter('汉')
        };

        var visibleItems = timeline.Items
            .Where(x => ms >= x.AppearMs)
            .ToList();

        // Only the newest items stay on screen: with 12 visible items and MaxVisibleItems 8, the
        // first 4 are skipped.
        var displayItems = visibleItems.Count <= _options.MaxVisibleItems
            ? visibleItems
            : visibleItems.Skip(visibleItems.Count - _options.MaxVisibleItems).ToList();

        var pilots = displayItems
            .Select(cue => new PilotInfo(
                cue.Name,
                ms >= cue.FullMs ? cue.Value : cue.Value * cue.ProgressAt(ms),
                new SolidColorPaint(cue.Color),
                null,
                cue.VoicePath))
            .ToList();

        // The scale uses every item in the timeline, not just the visible ones, so bars do not
        // rescale as new items appear. An empty or non-positive maximum falls back to 100.
        var maxValue = timeline.Items.Count > 0
            ? timeline.Items.Max(x => x.Value)
            : 100;
        if (maxValue <= 0) maxValue = 100;

        var series = new CustomPilotRowSeries
        {
            Values = pilots,
            DataLabelsPaint = labelPaint,
            DataLabelsSize = _style.BarLabelSizeDp * scale,
            DataLabelsPosition = DataLabelsPosition.End,
            DataLabelsTranslate = new LiveChartsCore.Drawing.LvcPoint(0, 0),
            DataLabelsFormatter = point => FormatValue(point.Coordinate.PrimaryValue),
            MaxBarWidth = (float)(_style.BarMaxWidthDp * scale),
            Rx = 50,
            Ry = 50,
            Padding = 0,
            AnimationsSpeed = TimeSpan.Zero,
            EasingFunction = null
        };

        var yAxis = new Axis
        {
            ShowSeparatorLines = false,
            SeparatorsPaint = null,
            Position = AxisPosition.Start,
            IsVisible = true,
            TextSize = _style.BarAxisTextSizeDp * scale,
            Labels = displayItems.Select(x => ToTwoLines(x.Name, _style.LabelSplitLength)).ToList(),
            LabelsPaint = labelPaint,
            MinStep = _style.BarMinStep * scale,
            ForceStepToMin = true,
            AnimationsSpeed = TimeSpan.Zero,
            EasingFunction = null
        };

        var xAxis = new Axis
        {
            MinLimit = 0,
            MaxLimit = maxValue * 1.45,
            IsVisible = false,
            ShowSeparatorLines = false,
            SeparatorsPaint = null,
            LabelsPaint = labelPaint,
            AnimationsSpeed = TimeSpan.Zero,
            EasingFunction = null
        };

        return new ChartFrameState
        {
            Series = [series],
            XAxes = [xAxis],
            YAxes = [yAxis]
        };
    }

    private ChartFrameState BuildLine(VideoTimeline timeline, double ms)
    {
        var scale = _options.UiScale;
        var labelPaint = new SolidColorPaint
        {
            Color = _style.LabelColor,
            SKTypeface = SKFontManager.Default.MatchCharacter('汉')
        };

        var cues = timeline.Items;
        var rawSeriesPoints = new List<(ObservablePoint Point, SKColor VertexColor, VideoItemCue Cue)>();
        var previousY = 0.0;
        var hasPreviousPoint = false;

        var values = cues.Select(c => c.Value).ToList();
        var yMin = 0.0;
        var yMax = 100.0;
        if (values.Count > 0)
        {
            yMin = values.Min();
            yMax = values.Max();
            // Equal values would give a zero-height range, so it is widened by 1 each way: all
            // values 5 give 4..6. Otherwise the span is padded more above than below, leaving room
            // for the labels placed over points: values 10..60 give -1..84.
            if (Math.Abs(yMax - yMin) < 0.0001)
            {
                yMin -= 1;
                yMax += 1;
            }
            else
            {
                var span = yMax - yMin;
                yMin -= span * 0.22;
                yMax += span * 0.48;
            }
        }

        var baseY = yMin;

        // Cues are walked in list order, and the walk ends at the first cue whose AppearMs is
        // still ahead.
        foreach (var cue in cues)
        {
            if (ms < cue.AppearMs)
                break;

            var fullVisible = ms >= cue.FullMs;
            var progress = cue.ProgressAt(ms);

            // The first point has no predecessor, so it rises from the bottom of the range at x=1.
            // While it is still growing, nothing after it is drawn.
            if (!hasPreviousPoint)
            {
                previousY = baseY + (cue.Value - baseY) * progress;
                rawSeriesPoints.Add((
                    new ObservablePoint(1, previousY),
                    VertexColor(cue),
                    cue));
                hasPreviousPoint = true;

                if (!fullVisible)
                    break;

                continue;
            }

            if (fullVisible)
            {
                rawSeriesPoints.Add((
                    new ObservablePoint(cue.Index + 1, cue.Value),
                    VertexColor(cue),
                    cue));
                previousY = cue.Value;
            }
            else
            {
                // A growing point slides along both axes from the previous point. With Index 2 and
                // progress 0.5, x is 2.5, halfway from 2 to 3, and y is halfway from the previous
                // value to its own.
                rawSeriesPoints.Add((
                    new ObservablePoint(cue.Index + progress, previousY + (cue.Value - previousY) * progress),
                    VertexColor(cue),
                    cue));
                break;
            }
        }

        var lineSeries = new List<ISeries>(rawSeriesPoints.Count * 2);

        // Each segment is a separate two-point series, so it can take the color of the vertex it
        // leads to.
        for (var i = 0; i + 1 < rawSeriesPoints.Count; i++)
        {
            lineSeries.Add(new LineSeries<ObservablePoint>
            {
                Values = new[] { rawSeriesPoints[i].Point, rawSeriesPoints[i + 1].Point },
                Stroke = new SolidColorPaint(rawSeriesPoints[i + 1].VertexColor)
                {
                    StrokeThickness = (float)(_style.LineStrokeThicknessDp * scale)
                },
                Fill = null,
                GeometrySize = 0,
                LineSmoothness = 0,
                AnimationsSpeed = TimeSpan.Zero,
                EasingFunction = null
            });
        }

        // Markers are added after the segments so they are drawn on top of the lines.
        foreach (var point in rawSeriesPoints)
        {
            var cue = point.Cue;

            lineSeries.Add(new ScatterSeries<ObservablePoint>
            {
                Values = new[] { point.Point },
                GeometrySize = _style.LineGeometrySizeDp * scale,
                Fill = new SolidColorPaint(point.VertexColor),
                Stroke = new SolidColorPaint(point.VertexColor) { StrokeThickness = 2 },
                DataLabelsPaint = labelPaint,
                DataLabelsSize = _style.LineLabelSizeDp * scale,
                DataLabelsPosition = DataLabelsPosition.Top,
                DataLabelsFormatter = _ => ms >= cue.FullMs
                    ? $"{ToTwoLines(cue.Name, (int)_style.LinePointLabelSplitLength)}\n{FormatValue(cue.Value)}"
                    : string.Empty,
                AnimationsSpeed = TimeSpan.Zero,
                EasingFunction = null
            });
        }

        var xAxis = new Axis
        {
            IsVisible = false,
            ShowSeparatorLines = false,
            SeparatorsPaint = null,
            MinStep = 1,
            ForceStepToMin = true,
            LabelsRotation = 0,
            TextSize = 11 * scale,
            Position = AxisPosition.Start,
            Labels = null,
            MinLimit = 0.4,
            MaxLimit = cues.Count > 0 ? cues.Count + 0.6 : 6.6,
            LabelsPaint = labelPaint,
            AnimationsSpeed = TimeSpan.Zero,
            EasingFunction = null
        };

        var yAxis = new Axis
        {
            IsVisible = false,
            ShowSeparatorLines = false,
            SeparatorsPaint = null,
            MinLimit = yMin,
            MaxLimit = yMax,
            LabelsPaint = labelPaint,
            AnimationsSpeed = TimeSpan.Zero,
            EasingFunction = null
        };

        return new ChartFrameState
        {
            Series = lineSeries.ToArray(),
            XAxes = [xAxis],
            YAxes = [yAxis]
        };
    }

    private SKColor VertexColor(VideoItemCue cue)
    {
        // This falls back to the style's line color when the cue has no item or paint.
        return cue.Item?.Paint?.Color ?? _style.LineColor;
    }

    private ChartFrameState BuildPie(VideoTimeline timeline, double ms)
    {
        var scale = _options.UiScale;
        var labelPaint = new SolidColorPaint
        {
            Color = _style.LabelColor,
            SKTypeface = SKFontManager.Default.MatchCharacter('汉')
        };

        var series = new List<ISeries>();
        var visible = timeline.Items.Where(x => ms >= x.AppearMs).ToList();

        for (var i = 0; i < visible.Count; i++)
        {
            var cue = visible[i];
            // The palette is used only when the item has no paint of its own. It cycles by index,
            // so with 5 colors the sixth slice reuses the first.
            var color = cue.Item?.Paint?.Color ?? _style.PiePalette[i % _style.PiePalette.Length];
            var displayName = ToTwoLines(cue.Name, _style.LabelSplitLength);

            series.Add(new PieSeries<double>
            {
                Values = new List<double> { ms >= cue.FullMs ? cue.Value : cue.Value * cue.ProgressAt(ms) },
                DataLabelsPaint = labelPaint,
                DataLabelsSize = _style.PieLabelSizeDp * scale,
                DataLabelsPosition = PolarLabelsPosition.ChartCenter,
                DataLabelsFormatter = point => $"{displayName}\n{FormatValue(point.Coordinate.PrimaryValue)}",
                Name = displayName,
                Fill = new SolidColorPaint(color),
                Stroke = new SolidColorPaint(new SKColor(255, 255, 255, 180), (float)(2 * scale)),
                AnimationsSpeed = TimeSpan.Zero,
                EasingFunction = null
            });
        }

        return new ChartFrameState
        {
            Series = series.ToArray(),
            XAxes = Array.Empty<Axis>(),
            YAxes = Array.Empty<Axis>()
        };
    }

    /// <summary>
    /// Values from 10,000 use the ten-thousand suffix, and values from 100,000,000 use the
    /// hundred-million suffix, both with up to two decimals: 123456 gives "12.35万". The sign is
    /// kept.
    /// </summary>
    public static string FormatValue(double value)
    {
        var abs = Math.Abs(value);
        if (abs >= 100000000) return $"{value / 100000000:0.##}亿";
        if (abs >= 10000) return $"{value / 10000:0.##}万";
        return value.ToString("0.##");
    }

    /// <summary>
    /// All line breaks and whitespace are removed, the text is cut to two lines' worth, and a
    /// newline is inserted after the first line. With a limit of 4, "ABCDEFGHIJ" becomes
    /// "ABCD\nEFGH". Null or blank text gives an empty string.
    /// </summary>
    public static string ToTwoLines(string text, int maxCharsPerLine)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var value = text.Replace("\r", "").Replace("\n", "").Trim();
        value = System.Text.RegularExpressions.Regex.Replace(value, @"\s+", "");

        if (value.Length > maxCharsPerLine * 2)
            value = value[..(maxCharsPerLine * 2)];

        if (value.Length > maxCharsPerLine)
            return value[..maxCharsPerLine] + "\n" + value[maxCharsPerLine..];

        return value;
    }
}
