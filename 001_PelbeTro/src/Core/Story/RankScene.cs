/*
 * Draws up to eight points as ranked horizontal rows. Each row has a number, a name, a gradient
 * bar and the value. Every row fades in and slides its name in on a staggered timing. Its bar
 * grows on a second, later timing.
 */
using System;
using System.Linq;
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>横向排名条（首位用强调色，其余内容依次淡入 + 条推进）。</summary>
public sealed class RankScene : IScenePainter
{
    public string Kind => "rank";

    public void Draw(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        var all = ctx.Scene.Points;
        // An empty point list draws nothing at all.
        if (all.Count == 0) return;
        SceneChrome.DrawHeading(ctx, ctx.Scene.Heading, 0.16f);

        var pts = all.OrderByDescending(p => p.Value).Take(8).ToList();
        // vmax has a floor of 1. Values under 1 therefore never stretch to the full length: a
        // largest value of 0.5 fills half the bar span. This also avoids dividing by zero.
        double vmax = Math.Max(1, pts.Max(p => p.Value));

        float top = b.Height * 0.255f;
        // Rows share 44% of the height, with each row capped at 8.2%. Up to five rows use the cap;
        // eight rows get 5.5% each.
        float rowH = Math.Min(b.Height * 0.082f, b.Height * 0.44f / pts.Count);
        float left = b.Width * 0.095f;
        float nameMax = b.Width * 0.30f;
        float barMax = b.Width * 0.80f;
        float right = b.Width * 0.905f;

        // Font sizes follow rowH, so the text shrinks when there are more rows.
        float rankSize = rowH * 0.52f, nameSize = rowH * 0.40f, valSize = rowH * 0.42f;
        using var rfont = new SKFont(ctx.Assets.DisplayTypeface, rankSize) { Embolden = true };
        using var nfont = new SKFont(ctx.Assets.CjkTypeface, nameSize) { Embolden = true };
        using var vfont = new SKFont(ctx.Assets.DisplayTypeface, valSize) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        using var barPaint = new SKPaint { IsAntialias = true };

        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            double enter = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.055, 0.45));
            // Rows whose entry has not started yet are skipped entirely.
            if (enter <= 0.001) continue;
            float y = top + i * rowH;
            // The name starts 28 pixels to the left and reaches its place as enter reaches 1.
            float slide = (float)((1 - enter) * -28);
            // 底条（极淡分隔线）
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(18 * enter));
            ctx.Canvas.DrawRect(new SKRect(nameMax, y + rowH - 1, right, y + rowH), paint);
            // 排名序号
            paint.Color = StoryStyle.Alpha(i == 0 ? s.Accent : s.InkFaint, (byte)(220 * enter));
            StoryCanvas.DrawTextRight(ctx.Canvas, (i + 1).ToString(), left + 46, y + rowH * 0.62f, rfont, paint);
            // 类目名（左对齐，截断）
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(245 * enter));
            // The width limit for the name uses fixed pixel offsets, unlike the proportional
            // layout around it.
            string name = StoryCanvas.Ellipsis(p.Name, nfont, nameMax - left - 90);
            StoryCanvas.DrawTextLeft(ctx.Canvas, name, left + 62 + slide, y + rowH * 0.60f, nfont, paint);
            // 条（错开推进）
            double barT = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.12 + i * 0.055, 0.55));
            // The bar span runs from nameMax to barMax, which is half the width. Zero or negative
            // values give a width of 0.5 or less and are not drawn.
            float bw = (float)((barMax - nameMax) * (p.Value / vmax) * barT);
            float barH = rowH * 0.30f;
            float barY = y + rowH * 0.34f;
            if (bw > 0.5f)
            {
                // Bars after the first fade by rank: alpha 176 for i = 1 down to 92 for i = 7.
                var main = i == 0 ? s.Accent : StoryStyle.Alpha(s.Accent, (byte)(190 - i * 14));
                // The gradient runs from the bar's start to its current end, so it stretches as
                // the bar grows.
                barPaint.Shader = SKShader.CreateLinearGradient(
                    new SKPoint(nameMax, 0), new SKPoint(nameMax + bw, 0),
                    new[] { StoryStyle.Alpha(main, 120), StoryStyle.Alpha(main, 235) }, null, SKShaderTileMode.Clamp);
                ctx.Canvas.DrawRoundRect(new SKRect(nameMax, barY, nameMax + bw, barY + barH), barH / 2, barH / 2, barPaint);
                barPaint.Shader = null;
            }
            // 数值
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(235 * enter));
            StoryCanvas.DrawTextRight(ctx.Canvas, FormatValue(p.Value), right, y + rowH * 0.61f, vfont, paint);
        }

        string unit = SceneChrome.FormatUnit(ctx.Scene.Unit);
        if (unit.Length > 0)
        {
            using var ufont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.017f);
            paint.Color = StoryStyle.Alpha(s.InkFaint, 200);
            StoryCanvas.DrawTextRight(ctx.Canvas, unit, right, b.Height * 0.215f, ufont, paint);
        }
        SceneChrome.DrawCaption(ctx, ctx.Scene.Caption);
    }

    /// <summary>
    /// Uses the same magnitude tiers as the bar scene, so 1234.5 is shown as "1,235" and 3.456 as
    /// "3.46".
    /// </summary>
    private static string FormatValue(double v)
    {
        if (Math.Abs(v) >= 1000) return v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        if (Math.Abs(v) >= 100) return v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        if (Math.Abs(v) >= 10) return v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
