/*
 * Renders one chart frame onto a SkiaSharp canvas from a precomputed frame state and a style, with
 * every dp size multiplied by the style's UI scale. Draw reserves a bottom strip for year ticks
 * and builds two local closures that map window-relative year indices to X and values to Y. It
 * then paints the year label, grid, tick labels, series lines and tip dots in that order.
 * DrawTipLabels receives the same closures and the year label's rect, and lays out one pill-shaped
 * chip per series, moving chips vertically to keep them apart and inside the plot. Every paint and
 * font is created and disposed within the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelbeTro.Service.TimeSeries;
using SkiaSharp;

namespace PelbeTro.Service.VideoRender;

public static class YearLineFramePainter
{
    public static void Draw(SKCanvas canvas, SKRect rect, YearLineFrameState state, YearLinePaintStyle style)
    {
        // A null state or style, or a target too small to hold anything, leaves the canvas
        // untouched.
        if (state is null || style is null)
        {
            return;
        }

        if (rect.Width <= 20f || rect.Height <= 20f)
        {
            return;
        }

        var scale = (float)style.UiScale;
        // The typeface is chosen by a CJK glyph so that the year suffix and the estimate marker
        // can render; it falls back to the default typeface when no installed font has that glyph.
        var typeface = SKFontManager.Default.MatchCharacter('汉') ?? SKTypeface.Default;
        using var tipFont = new SKFont(typeface, (float)(style.TipLabelSizeDp * scale), 1f, 0f)
        {
            Embolden = true,
        };
        using var axisFont = new SKFont(typeface, (float)(style.YearTickSizeDp * scale), 1f, 0f);
        using var gridFont = new SKFont(typeface, (float)(style.GridLabelSizeDp * scale), 1f, 0f);
        using var yearFont = new SKFont(typeface, (float)(style.YearSizeDp * scale), 1f, 0f)
        {
            Embolden = true,
        };
        using var linePaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
        };
        using var dotPaint = new SKPaint { IsAntialias = true };
        using var ringPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
        };
        using var tipTextPaint = new SKPaint { IsAntialias = true, Color = SKColors.White };
        using var yearAxisTickPaint = new SKPaint
        {
            IsAntialias = true,
            Color = style.LabelColor.WithAlpha(0xB0),
        };

        using var gridPaint = new SKPaint { IsAntialias = true, Color = style.GridColor };
        using var gridLabelPaint = new SKPaint { IsAntialias = true, Color = style.LabelColor.WithAlpha(0x80) };
        using var yearPaint = new SKPaint { IsAntialias = true, Color = style.YearColor };
        using var estPaint = new SKPaint { IsAntialias = true, Color = style.LabelColor.WithAlpha(0x99) };

        // The bottom YearAxisHeightDp strip holds the year ticks, and the plot's top is inset by 4
        // scaled units.
        var yAxisHeight = (float)(style.YearAxisHeightDp * scale);
        var plot = new SKRect(
            rect.Left,
            rect.Top + 4f * scale,
            rect.Right,
            rect.Bottom - yAxisHeight);
        if (plot.Height <= 10f || plot.Width <= 10f)
        {
            return;
        }

        var years = state.Years;
        var yearCount = years.Count;
        if (yearCount == 0)
        {
            return;
        }

        var windowStart = state.WindowStart;
        // Clamped above zero so that X never divides by zero.
        var windowSpan = Math.Max(0.0001, state.WindowSpan);

        var yMin = state.YMin;
        // An empty or inverted range becomes [yMin, yMin + 100], which keeps Y's denominator
        // positive; for example, yMin = yMax = 50 puts 50 at the plot bottom.
        var yMax = state.YMax <= yMin ? yMin + 100d : state.YMax;

        // The window's right end is pulled in by the tip radius plus 10 dp, so a dot at the last
        // index is not cut off by the plot clip.
        var tipPad = (float)((style.TipRadiusDp + 10d) * scale);
        var plotRight = plot.Right - tipPad;

        // windowStart maps to plot.Left and windowStart + windowSpan maps to plotRight; for
        // example, start 2, span 4 and a 400-unit width put index 3 at Left + 100. Y maps yMin to
        // the plot bottom and yMax to the top.
        float X(double j) => (float)(plot.Left + (j - windowStart) / windowSpan * (plotRight - plot.Left));
        float Y(double v) => (float)(plot.Bottom - (v - yMin) / (yMax - yMin) * plot.Height);

        // Year label in the lower right of the plot; its rect is kept so tip chips can stay clear of it.
        var yearAvoid = SKRect.Empty;
        // The label is skipped before the start, and in that case yearAvoid stays empty, so chips
        // ignore it.
        if (style.ShowYear && !state.IsBeforeStart)
        {
            var label = $"{state.Year}年";
            var labelWidth = yearFont.MeasureText(label);
            var x = rect.Right - 8f * scale - labelWidth;
            var baseline = plot.Bottom - 10f * scale;
            var top = baseline - yearFont.Size * 1.05f;
            yearAvoid = new SKRect(x, top, rect.Right, baseline);
            canvas.DrawText(label, new SKPoint(x, baseline), yearFont, yearPaint);
        }

        // Five gridlines sit at 0, 25, 50, 75 and 100% of the value range, each labelled at its
        // left end.
        for (var tick = 0; tick <= 4; tick++)
        {
            var value = yMin + (yMax - yMin) * tick / 4d;
            var yy = Y(value);
            if (yy < plot.Top || yy > plot.Bottom)
            {
                continue;
            }

            canvas.DrawLine(new SKPoint(plot.Left, yy), new SKPoint(plot.Right, yy), gridPaint);
            var text = ChartFrameRenderer.FormatValue(value);
            canvas.DrawText(text, new SKPoint(plot.Left + 2f * scale, yy - 2f * scale), gridFont, gridLabelPaint);
        }

        // Only whole year indices inside the window get a tick, and the 0.0001 tolerance keeps an
        // index lying on a window edge. For example, start 1.5 and span 3 give indices 2 to 4,
        // clamped to valid list positions.
        var firstIdx = (int)Math.Ceiling(windowStart - 0.0001);
        var lastIdx = (int)Math.Floor(windowStart + windowSpan + 0.0001);
        for (var i = Math.Max(0, firstIdx); i <= Math.Min(yearCount - 1, lastIdx); i++)
        {
            var tx = X(i);
            var label = years[i].ToString();
            var width = axisFont.MeasureText(label);
            canvas.DrawText(label, new SKPoint(tx - width / 2f, rect.Bottom - 6f * scale), axisFont, yearAxisTickPaint);
        }

        // Before the start, only the axes and the grid are drawn.
        if (state.IsBeforeStart || state.Series.Count == 0)
        {
            return;
        }

        // Ordering by the bool puts highlighted series last so they paint on top; OrderBy is
        // stable, so the other series keep their order.
        var ordered = state.Series.OrderBy(s => s.Highlight).ToList();

        // Lines and dots are clipped to the plot, and the clip is restored before the chips are
        // drawn.
        canvas.Save();
        canvas.ClipRect(plot);

        foreach (var s in ordered)
        {
            if (s.Points.Count < 1)
            {
                continue;
            }

            // Alpha is a 0 to 1 fraction, scaled to a byte and clamped.
            var color = s.Color.WithAlpha((byte)Math.Clamp(s.Alpha * 255f, 0f, 255f));
            linePaint.Color = color;
            linePaint.StrokeWidth = (float)(style.StrokeThicknessDp * scale);
            using var path = new SKPath();
            path.MoveTo(X(s.Points[0].X), Y(s.Points[0].Y));
            for (var i = 1; i < s.Points.Count; i++)
            {
                path.LineTo(X(s.Points[i].X), Y(s.Points[i].Y));
            }

            canvas.DrawPath(path, linePaint);
        }

        var r = (float)(style.TipRadiusDp * scale);
        // The dots are drawn in a second pass so that no line crosses a dot. TipY is clamped into
        // the range, so a value above yMax still shows at the plot top.
        foreach (var s in ordered)
        {
            if (s.Points.Count < 1)
            {
                continue;
            }

            var tipCx = X(s.TipX);
            var tipCy = Y(Math.Clamp(s.TipY, yMin, yMax));
            ringPaint.StrokeWidth = Math.Max(1.5f, 2f * scale);
            ringPaint.Color = SKColors.White;
            // The white ring's radius is offset by half its stroke width so that its inner edge
            // meets the dot's edge.
            canvas.DrawCircle(tipCx, tipCy, r + ringPaint.StrokeWidth * 0.5f, ringPaint);

            dotPaint.Color = s.Color.WithAlpha((byte)Math.Clamp(s.Alpha * 255f, 0f, 255f));
            canvas.DrawCircle(tipCx, tipCy, r, dotPaint);

            // A highlighted series gets an extra thin, translucent halo 3 scaled units outside the
            // dot.
            if (s.Highlight)
            {
                ringPaint.StrokeWidth = Math.Max(1f, 1.2f * scale);
                ringPaint.Color = SKColors.White.WithAlpha(0xCC);
                canvas.DrawCircle(tipCx, tipCy, r + 3f * scale, ringPaint);
            }
        }

        canvas.Restore();

        DrawTipLabels(canvas, ordered, X, Y, yMin, yMax, plot, yearAvoid, style, tipFont, tipTextPaint, estPaint, scale);
    }

    /// <summary>
    /// Holds the mutable layout of one chip; the spacing passes change only Top.
    /// </summary>
    private sealed class ChipLayout
    {
        public YearLineSeriesState S = null!;
        public float Cx;
        public float DotY;
        public float ChipLeft;
        public float ChipW;
        public float Top;
        public string Text = string.Empty;
    }

    private static void DrawTipLabels(
        SKCanvas canvas,
        IReadOnlyList<YearLineSeriesState> series,
        Func<double, float> x,
        Func<double, float> y,
        double yMin,
        double yMax,
        SKRect plot,
        SKRect yearAvoid,
        YearLinePaintStyle style,
        SKFont tipFont,
        SKPaint tipTextPaint,
        SKPaint estPaint,
        float scale)
    {
        var chipPadX = (float)(7f * scale);
        var chipPadY = (float)(3f * scale);
        // All chips share this height: the font size plus padding above and below.
        var chipH = tipFont.Size + chipPadY * 2f;
        var gap = (float)(2f * scale);

        var chips = new List<ChipLayout>();
        foreach (var s in series)
        {
            if (s.Points.Count < 1)
            {
                continue;
            }

            var text = s.Name + " " + ChartFrameRenderer.FormatValue(s.TipY);
            var chipW = tipFont.MeasureText(text) + chipPadX * 2f;
            var tipCx = x(s.TipX);
            var dotY = y(Math.Clamp(s.TipY, yMin, yMax));
            // The chip is placed 10 units right of the dot when it fits before plot.Right, and
            // otherwise the same distance to the left. For example, a dot at 780 with a chip 120
            // wide and plot.Right at 800 gives a left edge of 650. Top centres the chip on the
            // clamped dot.
            var chipLeft = tipCx + (float)(10f * scale) + chipW <= plot.Right
                ? tipCx + (float)(10f * scale)
                : tipCx - (float)(10f * scale) - chipW;
            chips.Add(new ChipLayout
            {
                S = s,
                Cx = tipCx,
                DotY = dotY,
                ChipLeft = chipLeft,
                ChipW = chipW,
                Top = y(Math.Clamp(s.TipY, yMin, yMax)) - chipH / 2f,
                Text = text,
            });
        }

        if (chips.Count == 0)
        {
            return;
        }

        // The first pass runs top to bottom and pushes each chip down to at least gap below the
        // one before it. For example, with chipH 20, gap 2 and tops at 100 and 110, the second top
        // becomes 122.
        var ordered = chips.OrderBy(c => c.Top).ToList();
        var lowerBound = float.MinValue;
        foreach (var c in ordered)
        {
            if (c.Top < lowerBound + gap)
            {
                c.Top = lowerBound + gap;
            }

            lowerBound = c.Top + chipH;
        }

        // The second pass runs bottom to top. Each chip is raised above the plot bottom, or 4
        // units above the year label when it overlaps the label horizontally, then held below the
        // plot top, and the chip above it is pushed up if it is now closer than gap.
        for (var i = ordered.Count - 1; i >= 0; i--)
        {
            var c = ordered[i];
            var upper = plot.Bottom;
            if (!yearAvoid.IsEmpty &&
                c.ChipLeft + c.ChipW > yearAvoid.Left &&
                c.ChipLeft < yearAvoid.Right)
            {
                upper = Math.Min(upper, yearAvoid.Top - 4f * scale);
            }

            if (c.Top + chipH > upper)
            {
                c.Top = upper - chipH;
            }

            if (c.Top < plot.Top)
            {
                c.Top = plot.Top;
            }

            if (i > 0)
            {
                var prev = ordered[i - 1];
                if (prev.Top + chipH > c.Top - gap)
                {
                    prev.Top = c.Top - gap - chipH;
                }
            }
        }

        // A leader line is drawn only when spacing moved a chip's centre at least 0.55 chip
        // heights from its dot; the line starts at the chip edge that faces the dot.
        foreach (var c in ordered)
        {
            var chipCy = c.Top + chipH / 2f;
            if (Math.Abs(chipCy - c.DotY) < chipH * 0.55f)
            {
                continue;
            }

            var leaderEndX = c.ChipLeft > c.Cx ? c.ChipLeft : c.ChipLeft + c.ChipW;
            using var leaderPaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = Math.Max(1f, 1.4f * scale),
                Color = c.S.Color.WithAlpha((byte)Math.Clamp(c.S.Alpha * 130f, 0f, 255f)),
            };
            canvas.DrawLine(new SKPoint(leaderEndX, chipCy), new SKPoint(c.Cx, c.DotY), leaderPaint);
        }

        // The chips are drawn after all leaders, so each leader ends beneath its chip's edge.
        foreach (var c in ordered)
        {
            using var chipPaint = new SKPaint { IsAntialias = true };
            chipPaint.Color = c.S.Color.WithAlpha((byte)Math.Clamp(c.S.Alpha * 255f, 0f, 255f));
            var chipRect = new SKRect(c.ChipLeft, c.Top, c.ChipLeft + c.ChipW, c.Top + chipH);
            canvas.DrawRoundRect(chipRect, chipH / 2f, chipH / 2f, chipPaint);
            // The baseline is estimated as the top padding plus 0.92 of the font size.
            var textY = chipRect.Top + chipPadY + tipFont.Size * 0.92f;
            canvas.DrawText(c.Text, new SKPoint(chipRect.Left + chipPadX, textY), tipFont, tipTextPaint);

            // A dimmed estimate marker is drawn just above the chip's left end.
            if (c.S.IsEstimated)
            {
                canvas.DrawText("估算", new SKPoint(chipRect.Left, chipRect.Top - 2f * scale), tipFont, estPaint);
            }
        }
    }
}
