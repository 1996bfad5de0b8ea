/*
 * Shared layout and drawing helpers for page bodies. They derive the plot rectangle and font sizes
 * from ctx.Bounds as fractions of canvas width and height. They also pick and rank the page's
 * points, turn values into display strings and fill ratios, and time staggered entrances from
 * ctx.LocalT. Heading and caption are passed on to SceneChrome, which uses the same caption
 * baseline value. Every drawing helper creates and disposes its own font and paint, so no drawing
 * state is held between calls.
 */
using System.Globalization;
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>页面本体共用的几何与配色约定。</summary>
public static class SceneBodyShared
{
    /// <summary>数据绘图区的左右留白（占画布宽度比例）。</summary>
    public const float PlotLeft = 0.09f, PlotRight = 0.91f;
    /// <summary>页底说明文字的基线（占画布高度比例）。</summary>
    public const float CaptionBaseline = 0.925f;

    /// <summary>数据绘图区（上下边用比例给出）。</summary>
    public static SKRect Plot(SceneRenderContext ctx, float top = 0.28f, float bottom = 0.74f)
    {
        // Coordinates are width and height fractions measured from the canvas origin, ignoring
        // b.Left and b.Top.
        var b = ctx.Bounds;
        // On 1920×1080 bounds with the default top and bottom, the plot spans x 172.8–1747.2 and y
        // 302.4–799.2.
        return new SKRect(b.Width * PlotLeft, b.Height * top, b.Width * PlotRight, b.Height * bottom);
    }

    /// <summary>页标题。</summary>
    public static void Heading(SceneRenderContext ctx, float topRatio = 0.16f) => SceneChrome.DrawHeading(ctx, ctx.Scene.Heading, topRatio);

    /// <summary>页底说明。</summary>
    public static void Caption(SceneRenderContext ctx) => SceneChrome.DrawCaption(ctx, ctx.Scene.Caption);

    /// <summary>单位（右上角弱标注）。</summary>
    public static void Unit(SceneRenderContext ctx, float x = 0.905f, float y = 0.185f)
    {
        var unit = SceneChrome.FormatUnit(ctx.Scene.Unit);
        // FormatUnit returns empty for a null or blank unit, so nothing is drawn then; otherwise
        // the text already carries full-width brackets.
        if (unit.Length == 0) return;
        var b = ctx.Bounds;
        using var f = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0175f);
        using var p = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(ctx.Style.InkFaint, 215) };
        StoryCanvas.DrawTextRight(ctx.Canvas, unit, b.Width * x, b.Height * y, f, p);
    }

    /// <summary>取点（按页面要求排序）。</summary>
    public static List<StoryPoint> Points(SceneRenderContext ctx, bool descending = true, int max = 8)
    {
        // A null point list is treated as empty, so the result is an empty list rather than an
        // exception.
        var list = ctx.Scene.Points ?? new List<StoryPoint>();
        // OrderByDescending is a stable sort, so equal values keep their input order; with
        // descending false the input order is kept as is.
        IEnumerable<StoryPoint> seq = descending ? list.OrderByDescending(p => p.Value) : list.AsEnumerable();
        // Take caps the count at max; a max of zero or less yields an empty list.
        return seq.Take(max).ToList();
    }

    public static double MaxValue(IReadOnlyList<StoryPoint> points)
    {
        // Falls back to 1 for an empty list or when every value is zero or negative, so callers
        // can divide by the result without a zero or a flipped sign.
        if (points.Count == 0) return 1;
        var max = points.Max(p => p.Value);
        return max <= 0 ? 1 : max;
    }

    public static double Sum(IReadOnlyList<StoryPoint> points)
    {
        // Magnitudes are summed, so negative values add to the total; an empty list or all-zero
        // values give 1, keeping shares finite.
        var sum = points.Sum(p => Math.Abs(p.Value));
        return sum <= 0 ? 1 : sum;
    }

    /// <summary>数值紧凑展示（4660 → 4,660，46.6 → 46.6）。</summary>
    public static string Value(double v)
    {
        // Thresholds compare the magnitude, so negatives format like positives: 4660 → "4,660",
        // 123.6 → "124", 46.56 → "46.6", 3.14159 → "3.14". N0 with the invariant culture adds
        // comma separators and drops decimals.
        if (Math.Abs(v) >= 10000) return v.ToString("N0", CultureInfo.InvariantCulture);
        if (Math.Abs(v) >= 1000) return v.ToString("N0", CultureInfo.InvariantCulture);
        if (Math.Abs(v) >= 100) return v.ToString("0", CultureInfo.InvariantCulture);
        if (Math.Abs(v) >= 10) return v.ToString("0.#", CultureInfo.InvariantCulture);
        return v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>把“73.7%/0.737/737亿”这类大数折成 0~1 的填充比例（只用于示意）。</summary>
    public static double Ratio(string? bigNumber)
    {
        // Blank input yields the fixed fill 0.62.
        if (string.IsNullOrWhiteSpace(bigNumber)) return 0.62;
        var s = bigNumber.Trim();
        bool pct = s.Contains('%') || s.Contains('％');
        // Keeps only digits, dots and minus signs, so "73.7%" becomes "73.7" and "737亿" becomes
        // "737"; "2020-2021" stays as is, fails to parse and falls back to 0.62.
        var digits = new string(s.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
        if (!double.TryParse(digits, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) return 0.62;
        // A percent sign means the number is a percentage: "73.7%" → 0.737. Every branch clamps to
        // 0.02–1, so a sliver always remains visible.
        if (pct) return Math.Clamp(Math.Abs(v) / 100, 0.02, 1);
        // A written decimal of about 1 or less is read as a fraction directly: "0.737" → 0.737.
        if (Math.Abs(v) <= 1.0001 && s.Contains('.')) return Math.Clamp(Math.Abs(v), 0.02, 1);
        // Anything else is divided by 100: "45" → 0.45, and "737亿" → 7.37, which is clamped to 1.
        return Math.Clamp(Math.Abs(v) / 100, 0.02, 1);
    }

    /// <summary>数据层（主/次/第三）的颜色。</summary>
    public static SKColor Accent(SceneRenderContext ctx) => ctx.Style.Accent;
    public static SKColor Accent2(SceneRenderContext ctx) => ctx.Style.Accent2;
    public static SKColor Accent3(SceneRenderContext ctx) => ctx.Style.Accent3;

    /// <summary>放在某底色之上的反色。</summary>
    public static SKColor Contrast(SKColor bg)
    {
        // Uses Rec. 601 luma weights on 0–255 channels and ignores the alpha channel. Pure yellow
        // (255,255,0) gives 225, which is above 155, so it gets the near-black ink; darker
        // backgrounds get near-white.
        int lum = (int)(bg.Red * 0.299 + bg.Green * 0.587 + bg.Blue * 0.114);
        return lum > 155 ? new SKColor(10, 18, 34) : new SKColor(243, 247, 255);
    }

    /// <summary>分组温柔放大出现（index×stagger 为错峰）。</summary>
    public static double Grow(SceneRenderContext ctx, int index, double stagger = 0.06, double dur = 0.46)
        => StoryCanvas.EaseOutBack(StoryCanvas.Seg(ctx.LocalT, 0.02 + index * stagger, dur), 1.02);

    /// <summary>分组淡入出现。</summary>
    public static double Fade(SceneRenderContext ctx, int index, double stagger = 0.06, double dur = 0.34)
        => StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + index * stagger, dur));

    /// <summary>图注：右对齐、自动排开。</summary>
    public static void Legend(SceneRenderContext ctx, IReadOnlyList<(string Name, SKColor Color)> items, float baselineY, float rightX)
    {
        if (items.Count == 0) return;
        var b = ctx.Bounds;
        using var f = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0185f);
        using var p = new SKPaint { IsAntialias = true };
        // Items are placed right to left from rightX, so the last item ends at rightX and the
        // first ends up leftmost, which keeps reading order.
        float x = rightX;
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var (name, color) = items[i];
            float w = f.MeasureText(name);
            p.Color = StoryStyle.Alpha(color, 240);
            // The dot sits left of the label by the label's measured width plus 0.012 of the
            // height, slightly above the baseline.
            ctx.Canvas.DrawCircle(x - w - b.Height * 0.012f, baselineY - b.Height * 0.006f, b.Height * 0.0062f, p);
            p.Color = StoryStyle.Alpha(ctx.Style.InkDim, 235);
            StoryCanvas.DrawTextRight(ctx.Canvas, name, x, baselineY, f, p);
            // Steps left by the label width plus 0.048 of the height. The dot reaches only 0.0182
            // of the height past the label, so it stays inside that gap.
            x -= w + b.Height * 0.048f;
        }
    }

    /// <summary>页面里一条细横线（数据分隔、轴线）。</summary>
    public static void Rule(SceneRenderContext ctx, float x1, float x2, float y, byte alpha = 40, float width = 1)
        => SceneInk.Line(ctx.Canvas, new SKPoint(x1, y), new SKPoint(x2, y), ctx.Style.Ink, width, alpha);

    /// <summary>小标签胶囊（描边为主，避免大面积色块）。</summary>
    public static void Chip(SceneRenderContext ctx, string text, float x, float y, SKColor color, bool fill = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var b = ctx.Bounds;
        using var f = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0185f) { Embolden = true };
        float padX = b.Height * 0.014f, h = b.Height * 0.038f;
        float w = f.MeasureText(text) + padX * 2;
        // The box is 0.038 of the canvas height tall, 72% above baseline y and 28% below; its
        // width is the text plus padding on both sides.
        var r = new SKRect(x, y - h * 0.72f, x + w, y + h * 0.28f);
        if (fill)
        {
            // WireBox receives the chip rectangle and h * 0.5f, half the chip height; the text
            // then starts after the left padding.
            SceneInk.WireBox(ctx.Canvas, r, color, 1.2f, 220, 48, false, 0, h * 0.5f);
            using var p = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(color, 240) };
            StoryCanvas.DrawTextLeft(ctx.Canvas, text, x + padX, y, f, p);
        }
        else
        {
            using var p = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(color, 225) };
            // Without fill no box is drawn, and the text starts at x itself with no padding.
            StoryCanvas.DrawTextLeft(ctx.Canvas, text, x, y, f, p);
        }
    }
}
