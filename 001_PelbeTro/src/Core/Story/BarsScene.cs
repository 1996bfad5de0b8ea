/*
 * Draws the six largest points as isometric boxes standing on one shared ground, labelling each
 * with its value above and its shortened name below. The drawing is driven by ctx.LocalT. Each box
 * grows on its own eased timing, offset further the later its index, so the boxes rise one after
 * another. Heights are scaled against the largest value shown. The heading is drawn first, and the
 * unit and caption last.
 */
using System;
using System.Linq;
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>直立 3D 分类柱（等距方块）。</summary>
public sealed class BarsScene : IScenePainter
{
    public string Kind => "bars";

    public void Draw(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        var all = ctx.Scene.Points;
        // An empty point list draws nothing, not even the heading.
        if (all.Count == 0) return;
        SceneChrome.DrawHeading(ctx, ctx.Scene.Heading, 0.16f);

        // The sort is descending, so index 0 is always the largest value and is the bar that gets
        // the accent colour.
        var pts = all.OrderByDescending(p => p.Value).Take(6).ToList();
        double vmax = pts.Max(p => p.Value);
        // If every value is zero or negative, vmax becomes 1 to avoid dividing by zero. Negative
        // heights are then raised to the 0.5 floor further down.
        if (vmax <= 0) vmax = 1;

        float marginX = b.Width * 0.1f;
        // Slots share the span from 10% to 90% of the width. For example, a width of 1000 with 4
        // bars gives slots of (900 - 100) / 4 = 200, with centres at 200, 400, 600 and 800.
        float slot = (b.Width * 0.9f - marginX) / pts.Count;
        float groundY = b.Height * 0.745f;
        float maxH = b.Height * 0.42f;
        float barW = Math.Min(slot * 0.3f, b.Height * 0.058f);

        StoryCanvas.DrawIsoGround(ctx.Canvas, b.MidX, groundY, b.Width * 0.4f, s, 85);

        float catSize = b.Height * 0.0235f, numSize = b.Height * 0.042f, unitSize = b.Height * 0.017f;
        using var cfont = new SKFont(ctx.Assets.CjkTypeface, catSize) { Embolden = true };
        using var nfont = new SKFont(ctx.Assets.DisplayTypeface, numSize) { Embolden = true };
        using var ufont = new SKFont(ctx.Assets.CjkTypeface, unitSize);
        using var paint = new SKPaint { IsAntialias = true };

        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            // The back-ease with 1.05 lets t go slightly past 1, so a bar overshoots and settles.
            // Bar i starts at 0.02 + 0.07·i.
            double t = StoryCanvas.EaseOutBack(StoryCanvas.Seg(ctx.LocalT, 0.02 + i * 0.07, 0.5), 1.05);
            float hh = (float)(maxH * (p.Value / vmax) * t);
            // The half-pixel floor keeps a thin visible box at the start and for zero values.
            if (hh < 0.5f) hh = 0.5f;
            float cx = marginX + slot * (i + 0.5f);
            var col = i == 0 ? StoryStyle.Lighten(s.Accent, 0.08f) : StoryStyle.Darken(s.BlockBase, i * 0.10f);
            StoryCanvas.DrawIsoBox(ctx.Canvas, cx, groundY, barW, hh, col, 255, true);

            // Value labels start 0.18 later than their bar and are skipped while still almost
            // invisible.
            double nt = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.20 + i * 0.07, 0.35));
            if (nt > 0.01)
            {
                paint.Color = StoryStyle.Alpha(s.Ink, (byte)(255 * nt));
                string val = FormatValue(p.Value);
                float ty = groundY - hh - barW * 1.05f - b.Height * 0.012f;
                StoryCanvas.DrawTextCenter(ctx.Canvas, val, cx, ty, nfont, paint);
            }
            // Capping t at 1 keeps 255·t inside the byte range while the back-ease overshoots.
            paint.Color = StoryStyle.Alpha(s.InkDim, (byte)(255 * Math.Min(1.0, t)));
            string name = StoryCanvas.Ellipsis(p.Name, cfont, slot * 0.92f);
            StoryCanvas.DrawTextCenter(ctx.Canvas, name, cx, groundY + barW * 0.7f + b.Height * 0.038f, cfont, paint);
        }

        string unit = SceneChrome.FormatUnit(ctx.Scene.Unit);
        if (unit.Length > 0)
        {
            paint.Color = StoryStyle.Alpha(s.InkFaint, 220);
            StoryCanvas.DrawTextRight(ctx.Canvas, unit, b.Width * 0.9f, b.Height * 0.185f, ufont, paint);
        }
        SceneChrome.DrawCaption(ctx, ctx.Scene.Caption);
    }

    private static string FormatValue(double v)
    {
        // The decimals shown depend on magnitude, and the invariant culture fixes the separators.
        // For example, 12345.6 gives "12,346", 123.4 gives "123", 12.34 gives "12.3" and 1.234
        // gives "1.23".
        if (Math.Abs(v) >= 1000) return v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        if (Math.Abs(v) >= 100) return v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        if (Math.Abs(v) >= 10) return v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
