/*
 * Draws one or more series as smoothed lines over a four-line grid. The lines are revealed from
 * left to right by an eased front that also clips each series' gradient fill and carries a glowing
 * dot. If no series has two values, the scene's points become a single series named after the
 * heading. Year labels go under the axis, and a legend appears only when there is more than one
 * series.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>山脊折线：网格 + 逐年出现的折线 + 渐变面。</summary>
public sealed class RidgeScene : IScenePainter
{
    public string Kind => "ridge";

    public void Draw(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        var spec = ctx.Scene;
        // A series needs at least two values, because x positions divide by Count - 1.
        var series = spec.Series.Where(x => x.Values.Count >= 2).ToList();
        if (series.Count == 0)
        {
            if (spec.Points.Count >= 2)
                series = new List<StorySeries> { new(spec.Heading, spec.Points.Select(p => p.Value).ToArray()) };
            else
                return;
        }
        SceneChrome.DrawHeading(ctx, spec.Heading, 0.16f);

        float left = b.Width * 0.10f, right = b.Width * 0.90f;
        float top = b.Height * 0.30f, bottom = b.Height * 0.72f;

        double vmin = series.Min(x => x.Values.Min()), vmax = series.Max(x => x.Values.Max());
        // Flat data is widened by ±1 so that the normalisation on y does not divide by zero.
        if (vmax - vmin < 1e-6) { vmax += 1; vmin -= 1; }
        // 18% padding is added on each side. For example, 10..20 gets a pad of 1.8 and becomes
        // 8.2..21.8.
        double pad = (vmax - vmin) * 0.18;
        vmin -= pad; vmax += pad;
        // Year labels are spaced using the first series' point count.
        int n = series[0].Values.Count;

        // 网格
        using (var grid = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = StoryStyle.Alpha(s.Ink, 20) })
        {
            for (int g = 0; g <= 3; g++)
            {
                // Grid lines sit at the bottom, one third, two thirds and the top.
                float y = bottom - (bottom - top) * g / 3f;
                ctx.Canvas.DrawLine(left, y, right, y, grid);
            }
        }

        // 年份标签
        if (spec.Years.Count >= 2)
        {
            using var yfont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0185f);
            using var ypaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkFaint, 210) };
            // The step keeps about six labels or fewer. For example, 14 years gives a step of 3,
            // so labels are drawn at indices 0, 3, 6, 9 and 12.
            int step = Math.Max(1, (int)Math.Ceiling(spec.Years.Count / 6.0));
            for (int i = 0; i < spec.Years.Count; i += step)
            {
                float x = left + (right - left) * i / (n - 1);
                StoryCanvas.DrawTextCenter(ctx.Canvas, spec.Years[i], x, bottom + b.Height * 0.034f, yfont, ypaint);
            }
        }

        // The reveal begins at 0.08 and runs for 0.72 of the scene.
        double t = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.08, 0.72));
        // 绘制走入右侧的"逐年前缘"
        float frontX = left + (right - left) * (float)t;

        for (int si = 0; si < series.Count; si++)
        {
            var ser = series[si];
            var color = s.SeriesColor(si);
            var pts = new List<SKPoint>();
            for (int i = 0; i < ser.Values.Count; i++)
            {
                // Each series spaces its own points across the full width, so series of different
                // lengths still span left to right.
                float x = left + (right - left) * i / (ser.Values.Count - 1);
                double yy = (ser.Values[i] - vmin) / (vmax - vmin); // 值越大（如占比）越高
                float y = bottom - (float)(yy * (bottom - top));
                pts.Add(new SKPoint(x, y));
            }
            using var full = StoryCanvas.SmoothPath(pts, 0.55f);
            // 渐变面（按出现前缘裁切）
            if (t > 0.001)
            {
                // Save and Restore limit the front clip to the fill. The clip extends slightly
                // above the top and below the bottom.
                ctx.Canvas.Save();
                ctx.Canvas.ClipRect(new SKRect(left - 4, top - b.Height * 0.06f, frontX, bottom + b.Height * 0.02f), SKClipOperation.Intersect);
                using var fp = new SKPath(full);
                // The curve is closed down to a baseline just below the axis to form the filled
                // area.
                fp.LineTo(right, bottom + b.Height * 0.01f);
                fp.LineTo(left, bottom + b.Height * 0.01f);
                fp.Close();
                using var fpaint = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill,
                    Shader = SKShader.CreateLinearGradient(
                        new SKPoint(0, top), new SKPoint(0, bottom),
                        new[] { StoryStyle.Alpha(color, (byte)(si == 0 ? 62 : 26)), StoryStyle.Alpha(color, 0) },
                        null, SKShaderTileMode.Clamp)
                };
                ctx.Canvas.DrawPath(fp, fpaint);
                ctx.Canvas.Restore();
            }
            // 折线本体（前缘裁切）
            using var part = StoryCanvas.PartialPath(full, t);
            StoryCanvas.DrawGlowPath(ctx.Canvas, part, color, si == 0 ? 3 : 2, si == 0 ? 1 : 0.7f);
            // 前缘发光点
            if (t < 0.999 && pts.Count > 0)
            {
                var head = PointAt(pts, t);
                StoryCanvas.DrawGlowDot(ctx.Canvas, head, b.Height * 0.006f, color);
            }
        }

        // 图例
        if (series.Count > 1)
        {
            using var lfont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.019f);
            using var lpaint = new SKPaint { IsAntialias = true };
            float lx = right;
            // The legend is laid out from the right edge leftward, starting with the last series,
            // so series 0 ends up leftmost. Each entry uses its text width plus 54 pixels, with
            // its dot 18 pixels left of the text.
            for (int i = series.Count - 1; i >= 0; i--)
            {
                var ser = series[i];
                var c = s.SeriesColor(i);
                float w = lfont.MeasureText(ser.Name);
                // 右→左排布
                lpaint.Color = StoryStyle.Alpha(c, 230);
                ctx.Canvas.DrawCircle(lx - w - 18, b.Height * 0.235f, b.Height * 0.006f, lpaint);
                lpaint.Color = StoryStyle.Alpha(s.InkDim, 230);
                StoryCanvas.DrawTextRight(ctx.Canvas, ser.Name, lx, b.Height * 0.241f, lfont, lpaint);
                lx -= (w + 54);
            }
        }
        SceneChrome.DrawCaption(ctx, spec.Caption);
    }

    /// <summary>
    /// Interpolates linearly between the raw points. For example, with 5 points and t = 0.6, pos is
    /// 2.4, so i = 2 and f = 0.4. The clamp keeps i ≤ Count - 2, so t = 1 gives i = Count - 2 and f
    /// = 1, which is the last point.
    /// </summary>
    private static SKPoint PointAt(List<SKPoint> points, double t)
    {
        if (points.Count == 1) return points[0];
        double pos = t * (points.Count - 1);
        int i = Math.Clamp((int)pos, 0, points.Count - 2);
        float f = (float)(pos - i);
        var a = points[i];
        var c = points[i + 1];
        return new SKPoint(a.X + (c.X - a.X) * f, a.Y + (c.Y - a.Y) * f);
    }
}
