/*
 * Draws one headline number centred inside three faint rings. A blurred accent arc sweeps around
 * the number while it counts up from zero. A label sits below the number, and the kicker and
 * caption are drawn last. Two eased timings from LocalT drive the scene: ringGrow controls the
 * count-up and the text fade, and arcT controls the sweep.
 */
using System;
using System.Linq;
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>大数字：中央环境同心环 + 大数字 countUp + 标签。</summary>
public sealed class StatScene : IScenePainter
{
    public string Kind => "stat";

    public void Draw(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        var spec = ctx.Scene;
        double t = ctx.LocalT;

        // 环境同心环
        double ringGrow = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(t, 0.02, 0.40));
        float cx = b.MidX, cy = b.Height * 0.455f;
        float radius = b.Height * 0.235f;

        using (var ring = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.4f, Color = StoryStyle.Alpha(s.Ink, 26) })
        {
            for (int i = 1; i <= 3; i++)
                ctx.Canvas.DrawCircle(cx, cy, radius * (0.55f + i * 0.30f), ring);
        }

        // 主强调弧
        double arcT = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(t, 0.15, 0.70));
        if (arcT > 0.001)
        {
            using var arc = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = b.Height * 0.008f,
                StrokeCap = SKStrokeCap.Round,
                Color = StoryStyle.Alpha(s.Accent, 235),
                ImageFilter = SKImageFilter.CreateBlur(6, 6)
            };
            var oval = new SKRect(cx - radius, cy - radius, cx + radius, cy + radius);
            using var path = new SKPath();
            // The arc starts at the top (-90°) and sweeps 360·arcT degrees.
            path.AddArc(oval, -90, (float)(360.0 * arcT));
            ctx.Canvas.DrawPath(path, arc);
        }

        // 大数字：优先 BigNumber，否则取第一个点
        string numText = ResolveNumber(spec, ringGrow);
        float labelY = cy;
        if (!string.IsNullOrWhiteSpace(numText))
        {
            float numSize = b.Height * 0.225f;
            using var font = new SKFont(ctx.Assets.DisplayTypeface, numSize) { Embolden = true };
            float maxW = b.Width * 0.62f;
            float w = font.MeasureText(numText);
            // Text width scales linearly with size, so scaling proportionally fits the text
            // exactly. For example, 800 px of text against a 620 px limit shrinks the size by
            // 0.775.
            if (w > maxW) numSize = numSize * maxW / w;
            using var font2 = new SKFont(ctx.Assets.DisplayTypeface, numSize) { Embolden = true };
            using var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, (byte)(255 * ringGrow)) };
            // Dropping the baseline by 0.34 of the size places the digits roughly centred on cy.
            float baseline = cy + numSize * 0.34f;
            StoryCanvas.DrawTextCenter(ctx.Canvas, numText, cx, baseline, font2, paint);
            // The label follows the number's baseline. When there is no number, the label is
            // placed relative to cy.
            labelY = baseline;
        }

        // 故事主标签
        if (!string.IsNullOrWhiteSpace(spec.BigLabel))
        {
            float labelSize = b.Height * 0.030f;
            using var font = new SKFont(ctx.Assets.CjkTypeface, labelSize);
            using var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, (byte)(255 * ringGrow)) };
            StoryCanvas.DrawTextCenter(ctx.Canvas, spec.BigLabel, cx, labelY + labelSize * 2.15f, font, paint);
        }

        SceneChrome.DrawKicker(ctx, spec.Heading);
        SceneChrome.DrawCaption(ctx, spec.Caption);
    }

    /// <summary>
    /// If BigNumber is blank, the first point's value is used. If there are no points either, an
    /// empty string is returned.
    /// </summary>
    private static string ResolveNumber(StorySceneSpec spec, double progress)
    {
        string raw = spec.BigNumber;
        if (string.IsNullOrWhiteSpace(raw))
        {
            if (spec.Points.Count == 0) return string.Empty;
            raw = spec.Points[0].Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
        // NumberStyles.Any accepts forms such as "1,234" or "1e3".
        if (double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            // The format is chosen by the target's magnitude rather than the current value's. A
            // target of 2500 at progress 0.5 therefore shows "1,250", and the count-up stays in
            // the comma style throughout.
            double shown = v * progress;
            // 按目标数的量级选择格式
            if (Math.Abs(v) >= 1000) return shown.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            return shown.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
        // 非纯数字（如 "1/3"）：按原样显示
        return raw;
    }
}
