/*
 * Renders the column-chart body of one story scene onto a SkiaSharp canvas and picks one of twenty
 * drawing styles by a variant string. Draw puts the shared heading first, asks for the scene's
 * points with a cap of at least two, hands them to the chosen style and then lays the unit and
 * caption on top. Most styles build a Grid from the canvas bounds and share the same per-point
 * loop: scale the value against the largest value, multiply by a staggered growth factor from
 * SceneBodyShared.Grow, draw the shape, then fade in the value label and put the name under the
 * baseline. Stack, Radial, DotPlot and Tags do their own layout instead of using Grid, and Dual
 * reads the scene's series directly instead of the points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
namespace PelbeTro.Core.Story;

/// <summary>
/// Holds no per-frame state: every style method gets all it needs from the render context and the
/// point list, so a single instance can draw any frame in any order.
/// </summary>
public sealed class ColumnSceneBody
{
    /// <summary>
    /// Both constants are fractions of the canvas height. MaxBar is also reused as a bare 0.40: it
    /// places the Stack strip at 40% of the height and sets the Ribbon bar width and ribbon
    /// highlight in Ribbon, so changing it moves those too.
    /// </summary>
    private const float BaseY = 0.748f, MaxBar = 0.40f;

    /// <summary>
    /// Any variant string that is not matched, null included, falls through to the wire style. The
    /// heading is drawn before the body and the unit and caption after it, so those two sit on top
    /// of any bar that reaches them.
    /// </summary>
    public void Draw(SceneRenderContext ctx, string variant)
    {
        SceneBodyShared.Heading(ctx, 0.16f);
        // Math.Max keeps the point cap at two or more even when the catalog reports a smaller
        // maximum for this scene kind.
        var pts = SceneBodyShared.Points(ctx, true, Math.Max(2, SceneCatalogMax(ctx)));
        switch (variant)
        {
            case "wire": Wire(ctx, pts); break;
            case "skyline": Skyline(ctx, pts); break;
            case "dots": Dots(ctx, pts); break;
            case "capsule": Capsule(ctx, pts); break;
            case "glass": Glass(ctx, pts); break;
            case "pixel": Pixel(ctx, pts); break;
            case "hatch": Hatch(ctx, pts); break;
            case "slab": Slab(ctx, pts); break;
            case "radial": Radial(ctx, pts); break;
            case "hex": Hex(ctx, pts); break;
            case "candle": Candle(ctx, pts); break;
            case "ribbon": Ribbon(ctx, pts); break;
            case "stack": Stack(ctx, pts); break;
            case "waterfall": Waterfall(ctx, pts); break;
            // Dual is the only style that takes no point list; it reads ctx.Scene.Series and only
            // falls back to points when no series has two values.
            case "dual": Dual(ctx); break;
            case "stair": Stair(ctx, pts); break;
            case "dotplot": DotPlot(ctx, pts); break;
            case "tag": Tags(ctx, pts); break;
            case "mono": Mono(ctx, pts); break;
            case "origami": Origami(ctx, pts); break;
            default: Wire(ctx, pts); break;
        }
        SceneBodyShared.Unit(ctx, 0.905f, 0.185f);
        SceneBodyShared.Caption(ctx);
    }

    /// <summary>
    /// Looks up the catalog's point limit by the scene kind, so scenes of the same kind always get
    /// the same cap.
    /// </summary>
    private static int SceneCatalogMax(SceneRenderContext ctx) => SceneStyleCatalog.MaxPointsOf(ctx.Scene.Kind);

    /// <summary>
    /// Shared horizontal layout: the plot spans 9% to 91% of the width, split into equal slots with
    /// one category centred in each. At 1920x1080 with five points, Left is 172.8, Right is 1747.2,
    /// Slot is 314.88, Center(0) is 330.24, BaseY is 807.84 and MaxH is 432.
    /// </summary>
    private readonly struct Grid
    {
        public readonly float Left, Right, Slot, BaseY, MaxH;
        public Grid(SceneRenderContext ctx, int count)
        {
            var b = ctx.Bounds;
            Left = b.Width * SceneBodyShared.PlotLeft; Right = b.Width * SceneBodyShared.PlotRight;
            // Math.Max keeps a zero count from dividing by zero; the slot then spans the whole
            // plot width.
            Slot = (Right - Left) / Math.Max(1, count);
            // The field BaseY hides the class constant of the same name inside this struct, so the
            // constant has to be reached through the class name.
            BaseY = b.Height * ColumnSceneBody.BaseY; // 柱底
            MaxH = b.Height * MaxBar;
        }
        /// <summary>
        /// The 0.5 puts the point in the middle of its slot instead of on the slot's left edge.
        /// </summary>
        public float Center(int i) => Left + Slot * (i + 0.5f);
    }

    /// <summary>
    /// Outline bars: a thin-walled box with a dashed centre line and a heavy top edge, with the
    /// first point in full accent colour and the rest at alpha 190.
    /// </summary>
    private void Wire(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        // An empty list draws nothing at all, not even the baseline; every style that takes points
        // starts the same way.
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        // The baseline reaches 1% of the width past the plot on each side, so the outer bars don't
        // sit flush with its ends.
        SceneInk.Line(ctx.Canvas, new SKPoint(grid.Left - b.Width * 0.01f, grid.BaseY), new SKPoint(grid.Right + b.Width * 0.01f, grid.BaseY), s.Accent, 1.4f, 150, true);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.034f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        for (int i = 0; i < pts.Count; i++)
        {
            // Later indices start later, which makes the bars rise one after another from left to
            // right.
            var grew = SceneBodyShared.Grow(ctx, i, 0.06, 0.46);
            // Growth is clamped at zero, so the bar never hangs below the baseline while its turn
            // has not come. Height is MaxH times the value's share of the largest value: a value
            // of half the largest reaches 216 px at full growth on a 1080-high canvas.
            var h = (float)(grid.MaxH * (pts[i].Value / maxV) * Math.Max(0, grew));
            var w = grid.Slot * 0.56f; var cx = grid.Center(i);
            var rect = new SKRect(cx - w / 2, grid.BaseY - h, cx + w / 2, grid.BaseY);
            var col = i == 0 ? s.Accent : StoryStyle.Alpha(s.Accent, 190);
            // Bars of two pixels or less, zero and negative values included, skip the box, dash
            // and cap completely and leave only the two labels.
            if (h > 2f)
            {
                SceneInk.WireBox(ctx.Canvas, rect, col, 1.8f, 235, 34, true, 0f, 0f);
                SceneInk.Line(ctx.Canvas, new SKPoint(cx, grid.BaseY), new SKPoint(cx, grid.BaseY - h), col, 0.9f, 90, false,
                    SceneInk.Dash(b.Height * 0.012f, b.Height * 0.010f));
                SceneInk.Line(ctx.Canvas, new SKPoint(rect.Left, rect.Top), new SKPoint(rect.Right, rect.Top), col, 3.4f, 245);
            }
            // The value label fades on a shorter window than the bar grows, so the number shows up
            // before the bar is finished.
            var f2 = SceneBodyShared.Fade(ctx, i, 0.06, 0.30);
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * f2));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, rect.Top - b.Height * 0.018f, value, pTx);
            // Growth is capped at 1 so the byte alpha cannot pass 235.
            pTx.Color = StoryStyle.Alpha(s.InkDim, (byte)(235 * Math.Min(1.0, grew)));
            // Names are cut with an ellipsis to 96% of the slot, which keeps neighbouring labels
            // from touching.
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
    }

    /// <summary>
    /// Bars drawn as buildings, with a grid of lit windows and an antenna with a flag on the first
    /// point.
    /// </summary>
    private void Skyline(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        // Unlike the wire baseline, this ground line runs across the full canvas width.
        SceneInk.Line(ctx.Canvas, new SKPoint(0, grid.BaseY), new SKPoint(b.Width, grid.BaseY), s.Accent, 1.6f, 170, true);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.030f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        using var pBit = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Fill };
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.055, 0.44);
            var h = (float)(grid.MaxH * (pts[i].Value / maxV) * Math.Max(0, grew));
            var w = grid.Slot * 0.62f; var cx = grid.Center(i);
            var rect = new SKRect(cx - w / 2, grid.BaseY - h, cx + w / 2, grid.BaseY);
            bool peak = i == 0;
            var col = peak ? StoryStyle.Lighten(s.Accent, 0.12f) : s.Accent;
            SceneInk.WireBox(ctx.Canvas, rect, col, 1.5f, 225, (byte)(peak ? 30 : 16), peak, 0f, 0f);
            // Windows appear only once the building is taller than 3% of the height, so they do
            // not flicker in during the first frames of growth.
            if (h > b.Height * 0.030f)
            {
                // Window rows come from the height and columns from the width, both measured in
                // units of the canvas height. With h = 300 and w = 195 at 1080 high, that gives 10
                // rows of about 28 px and 9 columns; there are always at least 1 row and 2
                // columns.
                var bs = Math.Max(1, (int)(h / (b.Height * 0.026f))); var bc = Math.Max(2, (int)(w / (b.Height * 0.020f)));
                // The generator is seeded only from the point index. Given the same seed, each
                // frame lights the same windows, and each building gets its own pattern.
                float cw = w / bc, cs = h / bs; var rng = new StoryCanvas.Rng(1473u + (uint)(i * 977));
                for (int r = 0; r < bs; r++) for (int c = 0; c < bc; c++)
                    {
                        if (rng.Next() < 0.42) continue; // 建筑间留缝透出底色
                        // Each window is inset 22% into its column and 26% into its row and covers
                        // half the cell width and 42% of its height, which leaves dark mullions
                        // between windows.
                        float x = rect.Left + c * cw + cw * 0.22f, y = rect.Bottom - (r + 1) * cs + cs * 0.26f;
                        pBit.Color = StoryStyle.Alpha(StoryStyle.Lighten(col, 0.45f), (byte)(70 + rng.Next() * 90));
                        ctx.Canvas.DrawRect(new SKRect(x, y, x + cw * 0.5f, y + cs * 0.42f), pBit);
                    }
            }
            if (peak && h > b.Height * 0.05f) // 峰值建筑的细长天线
            {
                var ax = cx; var ay = rect.Top;
                SceneInk.Line(ctx.Canvas, new SKPoint(ax, ay), new SKPoint(ax, ay - b.Height * 0.055f), col, 1.4f, 230);
                using (var flag = new SKPath())
                {
                    // The flag is a triangle hanging from the antenna tip, reaching 3% of the
                    // width to the right and running down to 0.031 of the height below the antenna
                    // top.
                    flag.MoveTo(ax, ay - b.Height * 0.055f); flag.LineTo(ax + b.Width * 0.03f, ay - b.Height * 0.043f); flag.LineTo(ax, ay - b.Height * 0.031f); flag.Close();
                    using var pf = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(s.Ink, 225) };
                    ctx.Canvas.DrawPath(flag, pf);
                }
            }
            var f2 = SceneBodyShared.Fade(ctx, i, 0.05, 0.28);
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * f2));
            // The peak's value label is raised to 0.078 of the height so it clears the 0.055-high
            // antenna and its flag.
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, rect.Top - b.Height * (peak ? 0.078f : 0.02f), value, pTx);
            pTx.Color = StoryStyle.Alpha(s.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
    }

    /// <summary>
    /// A column of twelve dot slots for each point: lit dots count the value and dim small dots
    /// show the rest of the column.
    /// </summary>
    private void Dots(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.034f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        SceneInk.Line(ctx.Canvas, new SKPoint(grid.Left, grid.BaseY), new SKPoint(grid.Right, grid.BaseY), s.InkFaint, 1.0f, 90);
        const int maxDots = 12;
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.06, 0.46);
            var cx = grid.Center(i);
            // Rounded to whole dots and never fewer than one, so every category shows a lit dot
            // even before it starts to grow. A value of 40% of the largest lights round(4.8) = 5
            // dots at full growth.
            int filled = Math.Max(1, (int)Math.Round(pts[i].Value / maxV * maxDots * Math.Max(0, grew)));
            var dotR = grid.Slot * 0.075f;
            var step = b.Height * 0.030f;
            for (int k = 0; k < maxDots; k++)
            {
                var y = grid.BaseY - k * step;
                // With a baseline at 0.748 of the height and a 0.03 step, the top slot (k = 11)
                // sits at 0.418, so this cut-off at 0.30 does not trigger with the current
                // constants.
                if (y < b.Height * 0.30f) break;
                bool on = k < filled;
                // The same paint fills the dots and then draws the text, so its colour is set
                // again before each use.
                pTx.Color = on ? StoryStyle.Alpha(i == 0 ? s.Accent : s.Accent2, 245) : StoryStyle.Alpha(s.Ink, 28);
                ctx.Canvas.DrawCircle(cx, y, on ? dotR : dotR * 0.62f, pTx);
            }
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            // Dot k sits k steps above the baseline, so placing the label filled steps up puts it
            // one step above the highest lit dot.
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, grid.BaseY - filled * step - b.Height * 0.02f, value, pTx);
            pTx.Color = StoryStyle.Alpha(s.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
    }

    /// <summary>
    /// Rounded capsule bars: the first in accent colour, the rest in the block base colour,
    /// darkened a little more for each later index.
    /// </summary>
    private void Capsule(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.034f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.06, 0.46);
            // The 1.2%-of-height minimum keeps a zero or negative value visible as a small stub
            // instead of an empty slot.
            var h = Math.Max(b.Height * 0.012f, (float)(grid.MaxH * (pts[i].Value / maxV) * Math.Max(0, grew)));
            var w = grid.Slot * 0.46f; var cx = grid.Center(i);
            var rect = new SKRect(cx - w / 2, grid.BaseY - h, cx + w / 2, grid.BaseY);
            // Darkening grows with the index, 0.06 per step, so the tenth bar is darkened by 0.6.
            var col = i == 0 ? s.Accent : StoryStyle.Darken(s.BlockBase, i * 0.06f);
            // A corner radius of half the width turns the top and bottom into full semicircles.
            SceneInk.Capsule(ctx.Canvas, rect, col, w / 2, StoryStyle.Lighten(col, 0.5f), 235, 1.2f, 200);
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, rect.Top - b.Height * 0.022f, value, pTx);
            pTx.Color = StoryStyle.Alpha(s.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
    }

    /// <summary>
    /// Glass-like bars: a lightly filled outline, a diagonal white sheen cut to the bar, and a
    /// faint reflection below the baseline.
    /// </summary>
    private void Glass(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.034f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.06, 0.46);
            var h = Math.Max(b.Height * 0.010f, (float)(grid.MaxH * (pts[i].Value / maxV) * Math.Max(0, grew)));
            var w = grid.Slot * 0.58f; var cx = grid.Center(i);
            var rect = new SKRect(cx - w / 2, grid.BaseY - h, cx + w / 2, grid.BaseY);
            SceneInk.WireBox(ctx.Canvas, rect, s.Accent, 1.2f, 180, (byte)(i == 0 ? 62 : 34), i == 0, 0f, 0f);
            // Save and Restore enclose the clip, so the sheen is cut to this bar only and the
            // labels drawn after it are not clipped.
            ctx.Canvas.Save();
            using (var clip = new SKPath()) { clip.AddRect(rect); ctx.Canvas.ClipPath(clip, SKClipOperation.Intersect, false); }
            using (var gl = new SKPaint { IsAntialias = true })
            {
                gl.Color = StoryStyle.Alpha(StoryColors.White, (byte)(i == 0 ? 30 : 16));
                // The sheen runs from 10% to 34% of the width at the bottom to 46% to 70% at the
                // top, a band leaning right that the clip trims at the bar edges.
                using var pl = SceneInk.Polygon(new SKPoint(rect.Left + rect.Width * 0.10f, rect.Bottom), new SKPoint(rect.Left + rect.Width * 0.34f, rect.Bottom),
                    new SKPoint(rect.Left + rect.Width * 0.70f, rect.Top), new SKPoint(rect.Left + rect.Width * 0.46f, rect.Top));
                ctx.Canvas.DrawPath(pl, gl);
            }
            ctx.Canvas.Restore();
            // The reflection hangs below the baseline with a depth of 16% of the bar height, so it
            // grows along with the bar.
            using (var hl = new SKPaint { IsAntialias = true }) { hl.Color = StoryStyle.Alpha(s.Accent, 26); ctx.Canvas.DrawRect(new SKRect(rect.Left, grid.BaseY, rect.Right, grid.BaseY + h * 0.16f), hl); }
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, rect.Top - b.Height * 0.022f, value, pTx);
            pTx.Color = StoryStyle.Alpha(s.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
    }

    /// <summary>
    /// Stacked square blocks, up to nine per point, with each block shifted slightly sideways in
    /// alternation so the column looks hand-stacked.
    /// </summary>
    private void Pixel(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.030f) { Embolden = true };
        using var pp = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Fill };
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.05, 0.40);
            var cx = grid.Center(i);
            // The block pitch follows the slot but is capped at 4% of the height, so a few wide
            // slots do not give huge blocks.
            var pitch = Math.Min(grid.Slot * 0.24f, b.Height * 0.04f);
            int maxPix = 9; // 像素柱格粒：每格左右 ±4% 交错错位、不连续
            // The same at-least-one rounding as the dot style: a value equal to the largest fills
            // all nine blocks at full growth.
            int filled = Math.Max(1, (int)Math.Round(pts[i].Value / maxV * maxPix * Math.Max(0, grew)));
            for (int k = 0; k < maxPix; k++)
            {
                var y = grid.BaseY - (k + 1) * pitch;
                // Nine blocks at the largest pitch reach 0.36 of the height above a 0.748
                // baseline, ending at 0.388, so this 0.28 cut-off is only a guard with the current
                // constants.
                if (y < b.Height * 0.28f) break;
                bool on = k < filled;
                // Even blocks shift left and odd blocks right by 4% of the pitch.
                var jx = (k % 2 == 0 ? -1 : 1) * pitch * 0.04f;
                // Each block is 92% of the pitch tall, which leaves a thin gap between stacked
                // blocks.
                var r = new SKRect(cx - pitch * 0.5f + jx, y, cx + pitch * 0.5f + jx, y + pitch * 0.92f);
                if (on)
                {
                    pp.Color = StoryStyle.Alpha(i == 0 ? s.Accent : s.Accent2, 240);
                    ctx.Canvas.DrawRect(r, pp);
                    pp.Color = StoryStyle.Alpha(StoryColors.White, 46);
                    // A white strip over the top 18% of each lit block works as a highlight.
                    ctx.Canvas.DrawRect(new SKRect(r.Left, r.Top, r.Right, r.Top + pitch * 0.18f), pp);
                }
                else { pp.Color = StoryStyle.Alpha(s.Ink, 22); ctx.Canvas.DrawRect(r, pp); }
            }
            pp.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            // Block k covers from k+1 pitches up, so filled pitches up is the top of the highest
            // lit block; the label sits a small margin above that.
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, grid.BaseY - filled * pitch - b.Height * 0.016f, value, pp);
            pp.Color = StoryStyle.Alpha(s.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pp);
        }
    }

    /// <summary>
    /// Hatched bars: diagonal lines fill the bar, with the first point in accent colour and the
    /// rest in the dim ink.
    /// </summary>
    private void Hatch(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.034f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        SceneInk.Line(ctx.Canvas, new SKPoint(grid.Left, grid.BaseY), new SKPoint(grid.Right, grid.BaseY), s.Ink, 1.6f, 160);
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.06, 0.46);
            // A minimum height of 0.8% of the canvas keeps even zero values as a visible hatched
            // sliver.
            var h = Math.Max(b.Height * 0.008f, (float)(grid.MaxH * (pts[i].Value / maxV) * Math.Max(0, grew)));
            var w = grid.Slot * 0.56f; var cx = grid.Center(i);
            var rect = new SKRect(cx - w / 2, grid.BaseY - h, cx + w / 2, grid.BaseY);
            // The rectangle is rebuilt as a path because the hatching works on a path, not on a
            // rectangle.
            using var path = SceneInk.Quad(new SKPoint(rect.Left, rect.Top), new SKPoint(rect.Right, rect.Top), new SKPoint(rect.Right, rect.Bottom), new SKPoint(rect.Left, rect.Bottom));
            SceneInk.HatchPath(ctx.Canvas, path, i == 0 ? s.Accent : s.InkDim, b.Height * 0.013f, 1.4f, (byte)(i == 0 ? 235 : 165), 50f);
            SceneInk.WireBox(ctx.Canvas, rect, i == 0 ? s.Accent : s.InkDim, 1.6f, 235, 0, false);
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, rect.Top - b.Height * 0.020f, value, pTx);
            pTx.Color = StoryStyle.Alpha(s.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
    }

    /// <summary>
    /// Slanted slabs: a parallelogram face leaning right with a lighter cap on top, like a tilted
    /// block.
    /// </summary>
    private void Slab(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.034f) { Embolden = true };
        using var pp = new SKPaint { IsAntialias = true };
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.06, 0.46);
            var h = Math.Max(b.Height * 0.010f, (float)(grid.MaxH * (pts[i].Value / maxV) * Math.Max(0, grew)));
            var w = grid.Slot * 0.50f; var cx = grid.Center(i);
            // The lean scales with the bar height, so tall bars lean more: a 300 px bar shifts its
            // top edge 48 px to the right.
            var skew = h * 0.16f;
            // The face keeps its base on the grid and moves only its top corners right by the
            // skew.
            using var top = SceneInk.Polygon(
                new SKPoint(cx - w / 2 + skew, grid.BaseY - h), new SKPoint(cx + w / 2 + skew, grid.BaseY - h),
                new SKPoint(cx + w / 2, grid.BaseY), new SKPoint(cx - w / 2, grid.BaseY));
            var col = i == 0 ? s.Accent : s.Accent2;
            using (var gp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill })
            {
                // The fill fades from alpha 200 at the top to 60 at the baseline.
                gp.Shader = SKShader.CreateLinearGradient(new SKPoint(cx, grid.BaseY - h), new SKPoint(cx, grid.BaseY),
                    new[] { StoryStyle.Alpha(col, 200), StoryStyle.Alpha(col, 60) }, null, SKShaderTileMode.Clamp);
                ctx.Canvas.DrawPath(top, gp);
            }
            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.8f, Color = StoryStyle.Alpha(StoryStyle.Lighten(col, 0.35f), 240) };
            ctx.Canvas.DrawPath(top, stroke);
            // The cap shares the face's top edge and rises a further 0.55 skew, shifted back
            // toward the centre by 0.35 skew so it reads as a top face seen from an angle.
            using var cap = SceneInk.Polygon(
                new SKPoint(cx - w / 2 + skew, grid.BaseY - h), new SKPoint(cx + w / 2 + skew, grid.BaseY - h),
                new SKPoint(cx + w / 2 + skew * 0.35f, grid.BaseY - h - skew * 0.55f), new SKPoint(cx - w / 2 + skew * 0.35f, grid.BaseY - h - skew * 0.55f));
            using (var cp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(StoryStyle.Lighten(col, 0.45f), 245) }) ctx.Canvas.DrawPath(cap, cp);
            pp.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            // The value label follows the slant: it is shifted right by the skew and raised above
            // the cap.
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx + skew, grid.BaseY - h - skew * 0.55f - b.Height * 0.018f, value, pp);
            pp.Color = StoryStyle.Alpha(s.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pp);
        }
    }

    /// <summary>
    /// Rays spread out like a fan from a small central disc; each ray's length stands for a value
    /// and the labels sit on a fixed outer arc.
    /// </summary>
    private void Radial(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var maxV = SceneBodyShared.MaxValue(pts);
        // The centre sits at 52% of the height, above the common baseline, because the rays point
        // up and outward instead of standing on the ground.
        var c = new SKPoint(b.MidX, b.Height * 0.52f); var rInner = b.Height * 0.055f; var rMax = b.Height * 0.27f;
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0215f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.028f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        SceneInk.DiscOutline(ctx.Canvas, c, rInner, s.Accent, 1.4f, 180);
        SceneInk.Ring(ctx.Canvas, c, rInner, 1f, s.InkFaint, -200f, 220f, 60, false, false); // 基环
        // The fan opens by 26 degrees per gap, up to 150 degrees. Five points give 104 degrees
        // with 26 between rays; seven would need 156 and are held to 150, 25 apart.
        float spread = Math.Min(150f, 26f * Math.Max(1, pts.Count - 1));
        // A single point gets a step of zero, so its ray points straight up with no division by
        // zero.
        float step = pts.Count > 1 ? spread / (pts.Count - 1) : 0f;
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.06, 0.46);
            // Offsets are centred on the middle index, so the fan is symmetric about straight up.
            float off = (i - (pts.Count - 1) / 2f) * step;
            // -90 degrees points up because the canvas y axis grows downward.
            float a = (-90f + off) * (float)Math.PI / 180f;
            var len = (float)(rMax * (pts[i].Value / maxV) * Math.Max(0, grew));
            float dx = (float)Math.Cos(a), dy = (float)Math.Sin(a);
            // Rays start on the inner disc's edge instead of the centre, so a zero value gives a
            // ray of zero length at the rim.
            var p1 = new SKPoint(c.X + dx * rInner, c.Y + dy * rInner);
            var p2 = new SKPoint(c.X + dx * (rInner + len), c.Y + dy * (rInner + len));
            var col = i == 0 ? s.Accent : StoryStyle.Alpha(s.Accent2, 215);
            SceneInk.Line(ctx.Canvas, p1, p2, col, b.Height * 0.014f, 240, true);
            SceneInk.GlowDot(ctx.Canvas, p2, b.Height * 0.0055f, col); // 尾端光点
            // Labels sit at the full ray length plus a margin whatever the value, so they form an
            // even arc and a short ray does not pull its label inward.
            var tx = c.X + dx * (rInner + rMax + b.Height * 0.072f);
            var ty = c.Y + dy * (rInner + rMax + b.Height * 0.072f);
            pTx.Color = StoryStyle.Alpha(s.InkDim, (byte)(235 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, b.Width * 0.12f), tx, ty, label, pTx);
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), tx, ty + b.Height * 0.028f, value, pTx);
        }
    }

    /// <summary>
    /// Columns of hexagons stacked like a honeycomb, up to six per point, each one more opaque than
    /// the one below.
    /// </summary>
    private void Hex(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.034f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        const int rings = 6;
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.05, 0.42);
            var cx = grid.Center(i);
            float maxSpan = grid.BaseY - b.Height * 0.29f;
            // The radius is set so that six rings fit exactly between the baseline and 0.29 of the
            // height: the top hexagon's upper tip sits 1.5 + 5 * 1.78 + 1 = 11.4 radii up. At 1080
            // high that span is 494.6 px, giving a radius of about 43.4 unless the slot is
            // narrower.
            float r = Math.Min(grid.Slot * 0.26f, maxSpan / (1.5f + (rings - 1) * 1.78f + 1f));
            // Rounded with a minimum of one, like the dot style; half the largest value lights
            // three of the six rings at full growth.
            int filled = Math.Max(1, (int)Math.Round(pts[i].Value / maxV * rings * Math.Max(0, grew)));
            var fill = i == 0 ? s.Accent : s.Accent2;
            using var fill0 = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
            using var rp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.3f };
            // Only filled rings are drawn, so unlike the dot and block styles there is no dim
            // outline for the empty part.
            for (int ring = 0; ring < filled; ring++)
            {
                float ty = grid.BaseY - r * (1.5f + ring * 1.78f);
                if (ty < b.Height * 0.29f) break;
                using var path = new SKPath();
                for (int v = 0; v < 6; v++)
                {
                    // Vertices start at -90 degrees, so each hexagon has a point at the top and
                    // bottom, which lets the 1.78-radius spacing stack them with a small gap.
                    float a = (60f * v - 90f) * (float)Math.PI / 180f;
                    var pt = new SKPoint(cx + r * (float)Math.Cos(a), ty + r * (float)Math.Sin(a));
                    if (v == 0) path.MoveTo(pt); else path.LineTo(pt);
                }
                path.Close();
                // Opacity rises by 22 per ring, from 40 at the bottom to 150 at the sixth.
                fill0.Color = StoryStyle.Alpha(fill, (byte)(40 + ring * 22));
                ctx.Canvas.DrawPath(path, fill0);
                rp.Color = StoryStyle.Alpha(fill, 230);
                ctx.Canvas.DrawPath(path, rp);
            }
            // Computed from filled and not from the last ring actually drawn, so if the cut-off
            // ever stops the loop early the label still places itself for the full count.
            float lastY = grid.BaseY - r * (1.5f + (filled - 1) * 1.78f);
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, lastY - r - b.Height * 0.020f, value, pTx);
            pTx.Color = StoryStyle.Alpha(s.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
    }

    /// <summary>
    /// Candlestick-like bars: each body stands just above the baseline with a wick through it and
    /// is coloured by whether its value is at or above the mean.
    /// </summary>
    private void Candle(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        // The mean of all point values decides each candle's colour; the candles do not compare
        // with each other.
        var avg = pts.Average(p => p.Value);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.030f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        using var gl = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.0f, Color = StoryStyle.Alpha(s.Ink, 28) };
        // Four faint grid lines at 0, 1/3, 2/3 and all of the maximum bar height.
        for (int k = 0; k <= 3; k++) { var gy = grid.BaseY - grid.MaxH * k / 3f; ctx.Canvas.DrawLine(grid.Left, gy, grid.Right, gy, gl); }
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.06, 0.46);
            var cx = grid.Center(i);
            var h = Math.Max(b.Height * 0.010f, (float)(grid.MaxH * (pts[i].Value / maxV) * Math.Max(0, grew)));
            // Bodies start 2% of the height above the baseline, so the wick below them shows.
            var baseBar = grid.BaseY - b.Height * 0.020f;
            var topBar = baseBar - h;
            var bodyW = grid.Slot * 0.30f;
            bool bull = pts[i].Value >= avg; // 在均值之上算多头
            var col = bull ? s.Accent2 : s.Accent3;
            var wickTop = topBar - b.Height * 0.035f;
            // The wick ends 0.002 of the height above the baseline (2.16 px at 1080 high); on
            // canvases shorter than 500 px that would be under one pixel, so the cap at one pixel
            // above the baseline takes over.
            var wickBot = Math.Min(grid.BaseY - 1, baseBar + b.Height * 0.018f);
            SceneInk.Line(ctx.Canvas, new SKPoint(cx, wickTop), new SKPoint(cx, wickBot), col, 1.6f, 220);
            var body = new SKRect(cx - bodyW / 2, topBar, cx + bodyW / 2, baseBar);
            // Candles below the mean are drawn a little more transparent (215 against 235).
            using var pb = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(col, (byte)(bull ? 235 : 215)) };
            ctx.Canvas.DrawRect(body, pb);
            SceneInk.WireBox(ctx.Canvas, body, StoryStyle.Lighten(col, 0.35f), 1.2f, 220, 0, false);
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            // The value sits above the top of the wick, not above the body.
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, wickTop - b.Height * 0.014f, value, pTx);
            pTx.Color = StoryStyle.Alpha(s.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
    }

    /// <summary>
    /// Gradient bars with a curved ribbon stroke over each top that sways over time.
    /// </summary>
    private void Ribbon(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.032f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.06, 0.46);
            var h = Math.Max(b.Height * 0.012f, (float)(grid.MaxH * (pts[i].Value / maxV) * Math.Max(0, grew)));
            // The bar width is 40% of the slot because MaxBar is reused here as a width factor.
            var w = grid.Slot * MaxBar; var cx = grid.Center(i);
            var rect = new SKRect(cx - w / 2, grid.BaseY - h, cx + w / 2, grid.BaseY);
            var col = i == 0 ? s.Accent : s.Accent2;
            using (var wf = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill })
            {
                // The gradient goes from alpha 40 at the baseline to 220 at the top, the reverse
                // of the slab fade.
                wf.Shader = SKShader.CreateLinearGradient(new SKPoint(cx, grid.BaseY), new SKPoint(cx, rect.Top),
                    new[] { StoryStyle.Alpha(col, 40), StoryStyle.Alpha(col, 220) }, null, SKShaderTileMode.Clamp);
                ctx.Canvas.DrawRect(rect, wf);
            }
            SceneInk.WireBox(ctx.Canvas, rect, col, 1.2f, 160, 0, false);
            // The sway follows the local scene time, one full cycle per unit, with the index as a
            // phase offset so neighbouring ribbons do not move together; it moves only the
            // ribbon's left end, by up to 0.6% of the height.
            float wob = (float)(Math.Sin(ctx.LocalT * Math.PI * 2 + i) * b.Height * 0.006f);
            using (var rb = new SKPath())
            {
                // The ribbon is a two-curve S from 90% of the bar width left of centre to 95%
                // right, rising as high as 3% of the height above the bar top.
                rb.MoveTo(cx - w * 0.9f, rect.Top + wob);
                rb.QuadTo(cx - w * 0.3f, rect.Top - b.Height * 0.030f, cx, rect.Top - b.Height * 0.012f);
                rb.QuadTo(cx + w * 0.35f, rect.Top + b.Height * 0.006f, cx + w * 0.95f, rect.Top - b.Height * 0.026f);
                using var rp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = b.Height * 0.007f, StrokeCap = SKStrokeCap.Round, Color = StoryStyle.Alpha(StoryStyle.Lighten(col, MaxBar), 235) };
                ctx.Canvas.DrawPath(rb, rp);
            }
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            // The value is raised 4.8% of the height to clear the ribbon, which rises up to 3%.
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, rect.Top - b.Height * 0.048f, value, pTx);
            pTx.Color = StoryStyle.Alpha(s.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
    }

    /// <summary>
    /// One horizontal 100% strip split into segments by each point's share of the total, with a big
    /// total figure above and a legend below.
    /// </summary>
    private void Stack(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        double total = SceneBodyShared.Sum(pts);
        // This style does not use Grid: it takes the same 9% to 91% span but draws one strip
        // instead of columns.
        float left = b.Width * SceneBodyShared.PlotLeft, right = b.Width * SceneBodyShared.PlotRight, span = right - left;
        // The strip's top edge is at 40% of the height (MaxBar) and it is 14% of the height tall.
        float baseY = b.Height * MaxBar, stripH = b.Height * 0.14f;
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0215f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.026f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        using var pFill = new SKPaint { IsAntialias = true };
        SceneInk.WireBox(ctx.Canvas, new SKRect(left, baseY, right, baseY + stripH), s.InkFaint, 1.1f, 90, 0);
        float x = left;
        var legend = new List<(string, SKColor)>();
        for (int i = 0; i < pts.Count; i++)
        {
            // Growth is staggered by 0.06 per index, so segments fill one after another from left
            // to right.
            var grew = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.06, 0.45));
            // Shares use the absolute value, so a negative point still takes up width in
            // proportion to its size.
            var segW = (float)(span * (Math.Abs(pts[i].Value) / total)); // 整段按 total 占比布局（负端段取绝对值占比）
            // Only the drawn width grows; the cursor below always moves by the full share, so each
            // segment fills from its own final left edge and no later segment slides.
            var w = segW * (float)grew;
            var col = s.SeriesColor(i);
            // Segments under half a pixel are skipped; the cursor still moves past them.
            if (w > 0.5f)
            {
                // Later segments get slightly more transparent, 12 alpha units per index.
                pFill.Color = StoryStyle.Alpha(col, (byte)(210 - i * 12));
                ctx.Canvas.DrawRect(new SKRect(x, baseY, x + w, baseY + stripH), pFill);
                // A faint white line marks each segment's left edge as a divider.
                SceneInk.Line(ctx.Canvas, new SKPoint(x, baseY), new SKPoint(x, baseY + stripH), StoryColors.White, 1.0f, 60);
            }
            // In-strip text appears only once the drawn segment is wider than 7% of the canvas;
            // narrower segments show only in the legend.
            if (w > b.Width * 0.07f)
            {
                // Text colour comes from Contrast of the segment colour so it stays readable on
                // that fill, and its alpha follows the growth.
                pFill.Color = StoryStyle.Alpha(SceneBodyShared.Contrast(col), (byte)(235 * grew));
                StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, w * 0.86f), x + w / 2, baseY + stripH * 0.44f, label, pFill);
                StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), x + w / 2, baseY + stripH * 0.80f, value, pFill);
            }
            // Every point enters the legend, including segments too narrow to draw or label.
            legend.Add((pts[i].Name, col));
            x += segW;
        }
        pTx.Color = StoryStyle.Alpha(s.Ink, 245);
        using (var totalFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.070f) { Embolden = true })
            StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(total), right, baseY - b.Height * 0.035f, totalFont, pTx);
        // The small caption is drawn above the total figure, right-aligned to the same edge.
        using (var sub = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.020f)) { pTx.Color = StoryStyle.Alpha(s.InkDim, 225); StoryCanvas.DrawTextRight(ctx.Canvas, "合计", right, baseY - b.Height * 0.095f, sub, pTx); }
        SceneBodyShared.Legend(ctx, legend, baseY + stripH + b.Height * 0.055f, right);
    }

    /// <summary>
    /// Waterfall: each bar starts where the running total stood after the previous point and goes
    /// up or down by its own value, with dashed steps joining neighbouring bars.
    /// </summary>
    private void Waterfall(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        // 累计：以柱序为阶梯；最大端点作基准保证正负两侧统一比例
        double cum = 0; var start = new double[pts.Count]; var end = new double[pts.Count]; double maxCum = 0, minCum = 0;
        // Y reads maxCum and minCum when called, not when declared, so it must only be used after the loop
        // and the zero fallback below have set the scale.
        float Y(double v) => grid.BaseY - (float)((v - minCum) / (maxCum - minCum) * grid.MaxH);
        // The scale is the largest absolute running total or single value. For values 50, -20 and
        // 30 the totals are 50, 30 and 60, so maxCum is 60 and the first bar spans 50/60 of MaxH.
        for (int i = 0; i < pts.Count; i++) { start[i] = cum; cum += pts[i].Value; end[i] = cum; maxCum = Math.Max(maxCum, Math.Max(Math.Abs(cum), Math.Abs(pts[i].Value))); minCum = Math.Min(minCum, cum); }
        // Only all-zero values leave maxCum at zero; using 1 then avoids dividing by zero and
        // draws flat bars on the zero line.
        if (maxCum <= 0) maxCum = 1;
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0215f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.027f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        // The zero line is drawn through Y(0), which is the grid baseline unless a running total
        // is negative.
        SceneInk.Line(ctx.Canvas, new SKPoint(grid.Left, Y(0)), new SKPoint(grid.Right, Y(0)), s.Ink, 1.4f, 150);
        float w = grid.Slot * 0.52f;
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.06, 0.46);
            var cx = grid.Center(i);
            // A grew of 0 gives y0 = y1, so a bar that has not started is just a sliver at its
            // start level.
            float y0 = Y(start[i]), y1 = Y(start[i] + pts[i].Value * Math.Max(0, grew)); // 自该段起点生长到终点
            float top = Math.Min(y0, y1), bot = Math.Max(y0, y1);
            // The bar is never shorter than 1.5 px.
            if (bot - top < 1.5f) bot = top + 1.5f; // 极小增量保底可见
            bool neg = pts[i].Value < 0;
            // The colour depends only on the sign of the point, not on where the running total
            // stands.
            var col = neg ? s.Accent3 : s.Accent2;
            var rect = new SKRect(cx - w / 2, top, cx + w / 2, bot);
            using (var pf = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(col, 205) }) ctx.Canvas.DrawRect(rect, pf);
            SceneInk.WireBox(ctx.Canvas, rect, StoryStyle.Lighten(col, 0.30f), 1.2f, 220, 0, false);
            if (i > 0) // 相邻柱间起点处细虚连线（瀑布的“阶”）
            {
                // The step runs from the previous bar's right edge to this bar's left edge at this
                // bar's start level, which is where the previous bar ends at full growth.
                float lx = grid.Center(i - 1) + w / 2, rx = cx - w / 2;
                SceneInk.Line(ctx.Canvas, new SKPoint(lx, y0), new SKPoint(rx, y0), s.InkFaint, 1.0f, 130, false,
                    SceneInk.Dash(4f, 4f));
            }
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            // Non-negative values get an explicit plus sign; negatives already carry a minus from
            // the value text.
            string vs = (pts[i].Value >= 0 ? "+" : "") + SceneBodyShared.Value(pts[i].Value);
            StoryCanvas.DrawTextCenter(ctx.Canvas, vs, cx, top - b.Height * 0.016f, value, pTx);
            pTx.Color = StoryStyle.Alpha(s.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
    }

    /// <summary>
    /// Grouped pairs of bars for up to two series, one pair per category, with a legend for the
    /// series names.
    /// </summary>
    private void Dual(SceneRenderContext ctx)
    {
        var spec = ctx.Scene; var b = ctx.Bounds; var s = ctx.Style;
        // Only series with at least two values count, and only the first two such series are
        // drawn.
        var ss = spec.Series.Where(z => z.Values.Count >= 2).Take(2).ToList();
        // With no usable series it draws the wire style from up to eight points instead, including
        // that style's baseline and labels.
        if (ss.Count == 0) { Wire(ctx, SceneBodyShared.Points(ctx, true, 8)); return; }
        // Category labels come from the scene's years; without them they are 1, 2, 3 and so on for
        // the first series' length.
        var labels = spec.Years.Count > 0 ? spec.Years : Enumerable.Range(0, ss[0].Values.Count).Select(i => (i + 1).ToString()).ToList();
        // The category count is the smaller of the label count and the first series' length.
        int n = Math.Min(labels.Count, ss[0].Values.Count);
        var grid = new Grid(ctx, n);
        // The scale is the largest value across both series, so the pairs can be compared; if none
        // is positive it becomes 1.
        var maxV = ss.Max(z => z.Values.Count > 0 ? z.Values.Max() : 0); if (maxV <= 0) maxV = 1;
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0205f);
        using var pTx = new SKPaint { IsAntialias = true };
        SceneInk.Line(ctx.Canvas, new SKPoint(grid.Left, grid.BaseY), new SKPoint(grid.Right, grid.BaseY), s.Ink, 1.4f, 150);
        // The bar width is 30% of the slot but no more than 3.6% of the height, so few categories
        // do not give very wide bars.
        float w = Math.Min(grid.Slot * 0.30f, b.Height * 0.036f);
        for (int i = 0; i < n; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.05, 0.42);
            var cx = grid.Center(i);
            for (int k = 0; k < ss.Count; k++)
            {
                if (i >= ss[k].Values.Count) continue;
                var h = Math.Max(1.5f, (float)(grid.MaxH * (ss[k].Values[i] / maxV) * Math.Max(0, grew)));
                // The first series sits left and the second right of the centre by 0.62 of a bar
                // width, which leaves a gap of 0.24 bar widths between them.
                var x = cx + (k == 0 ? -w * 0.62f : w * 0.62f);
                var rect = new SKRect(x - w / 2, grid.BaseY - h, x + w / 2, grid.BaseY);
                var col = s.SeriesColor(k);
                using (var pf = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(col, (byte)(k == 0 ? 235 : 195)) }) ctx.Canvas.DrawRect(rect, pf);
                SceneInk.WireBox(ctx.Canvas, rect, StoryStyle.Lighten(col, 0.35f), 1.0f, 170, 0, false);
            }
            pTx.Color = StoryStyle.Alpha(s.InkDim, 230);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(labels[i], label, grid.Slot * 0.94f), cx, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
        // Blank series names are replaced by the numbered caption. The legend sits at 21.5% of the
        // height, right-aligned to 91% of the width.
        SceneBodyShared.Legend(ctx, ss.Select((z, i) => (string.IsNullOrWhiteSpace(z.Name) ? $"序列{i + 1}" : z.Name, s.SeriesColor(i))).ToList(),
            b.Height * 0.215f, b.Width * 0.91f);
    }

    /// <summary>
    /// Stair steps: points sorted from largest to smallest, each one a flat tread joined to the
    /// next by a riser, with the last riser dropping to the baseline.
    /// </summary>
    private void Stair(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        // Sorting changes the order of categories from the input order, so labels follow the
        // sorted order.
        var ordered = pts.OrderByDescending(p => p.Value).ToList(); // 从高到低阶梯
        var grid = new Grid(ctx, ordered.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0215f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.028f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        // All step levels are worked out first because each riser needs the level of the next
        // step.
        float[] lvl = new float[ordered.Count];
        for (int i = 0; i < ordered.Count; i++)
        {
            // Stagger of 0.08 per step, a little slower than the bar styles.
            var grew = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.08, 0.45));
            // Each level is 92% of the value-scaled height plus a lift of 6% of MaxH per step, so
            // lower steps rise a little. With MaxH 432 and values 100, 80 and 60, the levels are
            // 397.4, 343.9 and 290.3 px.
            lvl[i] = (float)(grid.MaxH * (ordered[i].Value / maxV) * 0.92 + grid.MaxH * 0.06 * i) * (float)grew;
        }
        for (int i = 0; i < ordered.Count; i++)
        {
            // Treads fill the whole slot so neighbouring steps meet at the risers.
            float left = grid.Left + grid.Slot * i, right = left + grid.Slot;
            float y = grid.BaseY - lvl[i];
            SceneInk.Line(ctx.Canvas, new SKPoint(left, y), new SKPoint(right, y), i == 0 ? s.Accent : s.InkDim, 2.4f, 220, i == 0);
            if (i < ordered.Count - 1)
            {
                float ny = grid.BaseY - lvl[i + 1];
                SceneInk.Line(ctx.Canvas, new SKPoint(right, y), new SKPoint(right, ny), s.InkFaint, 1.4f, 190);
            }
            else SceneInk.Line(ctx.Canvas, new SKPoint(right, y), new SKPoint(right, grid.BaseY), s.InkFaint, 1.4f, 190);
            // A thin filled band under each tread gets more opaque down the stair, 6 alpha units
            // per step.
            using (var stair = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(i == 0 ? s.Accent : s.Accent2, (byte)(20 + i * 6)) }) ctx.Canvas.DrawRect(new SKRect(left, y, right, y + b.Height * 0.008f), stair);
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(ordered[i].Value), (left + right) / 2, y - b.Height * 0.018f, value, pTx);
            pTx.Color = StoryStyle.Alpha(s.InkDim, 230);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(ordered[i].Name, label, grid.Slot * 0.94f), (left + right) / 2, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
        // The baseline is drawn last, so it lies over the bottom ends of the risers.
        SceneInk.Line(ctx.Canvas, new SKPoint(grid.Left, grid.BaseY), new SKPoint(grid.Right, grid.BaseY), s.Ink, 1.4f, 170);
    }

    /// <summary>
    /// A horizontal lollipop chart: rows sorted from largest to smallest, each a line from a
    /// vertical axis to a ringed dot at its value, with the name on the left and the value on the
    /// right.
    /// </summary>
    private void DotPlot(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var ordered = pts.OrderByDescending(p => p.Value).ToList();
        var maxV = SceneBodyShared.MaxValue(pts);
        // The axis is at 30% of the width and full value reaches 86%; names end 2.2% of the width
        // left of the axis.
        float axisX = b.Width * 0.30f, rightX = b.Width * 0.86f;
        float catW = axisX - b.Width * 0.022f;
        float y0 = b.Height * 0.29f, y1 = b.Height * 0.72f;
        // Rows split the band from 29% to 72% of the height equally; with eight points each row is
        // 5.4% of the height.
        float step = (y1 - y0) / ordered.Count;
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.024f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.024f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        using var pDot = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(StoryColors.White, 235) };
        SceneInk.Line(ctx.Canvas, new SKPoint(axisX, y0 - b.Height * 0.030f), new SKPoint(axisX, y1), s.Ink, 1.2f, 150);
        for (int i = 0; i < ordered.Count; i++)
        {
            var grew = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.05, 0.40));
            var cy = y0 + step * (i + 0.5f);
            // The dot's x is the value's share of the axis length times growth, so each dot slides
            // out from the axis.
            float endX = axisX + (rightX - axisX) * (float)(ordered[i].Value / maxV) * (float)grew;
            float lead = endX; // 柱头落点
            SceneInk.Line(ctx.Canvas, new SKPoint(axisX - b.Width * 0.008f, cy), new SKPoint(axisX, cy), s.InkFaint, 1.2f, 120);
            // Name and value alphas follow growth directly, so text appears as the dot moves out.
            pTx.Color = StoryStyle.Alpha(s.InkDim, (byte)(240 * grew));
            StoryCanvas.DrawTextRight(ctx.Canvas, StoryCanvas.Ellipsis(ordered[i].Name, label, b.Width * 0.16f), catW, cy + b.Height * 0.008f, label, pTx);
            // The largest value is always first after sorting, so the accent colour marks the
            // maximum.
            var col = i == 0 ? s.Accent : s.Accent2; // 最大端点强调
            SceneInk.Line(ctx.Canvas, new SKPoint(axisX, cy), new SKPoint(lead, cy), col, 1.6f, 130);
            pTx.Color = StoryStyle.Alpha(col, 245);
            ctx.Canvas.DrawCircle(lead, cy, b.Height * 0.014f, pTx);
            // A smaller white dot on top of the coloured one leaves a ring.
            ctx.Canvas.DrawCircle(lead, cy, b.Height * 0.0055f, pDot); // 中心小空洞
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * grew));
            StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(ordered[i].Value), lead + b.Width * 0.016f, cy + b.Height * 0.008f, value, pTx);
        }
        // An arrow head just past the value range, level with the bottom of the rows.
        SceneInk.ArrowHead(ctx.Canvas, new SKPoint(rightX + b.Width * 0.020f, y1), b.Width, 0, b.Height * 0.012f, s.Ink, 150);
    }

    /// <summary>
    /// Pill-shaped tags, each with a name and value, sized by value and wrapped into centred rows.
    /// </summary>
    private void Tags(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var maxV = SceneBodyShared.MaxValue(pts);
        float padX = b.Width * 0.022f;
        float regionW = b.Width * 0.62f;
        using var pp = new SKPaint { IsAntialias = true };
        var pills = new List<(StoryPoint p, float scale, float w, float h)>();
        foreach (var pt in pts)
        {
            // Scale runs from 0.8 for a zero value to 1.1 for the largest, so fonts and pill
            // height grow by up to about a third.
            var scale = 0.8f + 0.3f * (float)(pt.Value / maxV);
            var valueText = SceneBodyShared.Value(pt.Value);
            using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.032f * scale) { Embolden = true };
            using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.029f * scale) { Embolden = true };
            // The width budget is three paddings: one on the left, 0.6 between name and value, and
            // 1.4 on the right.
            float w = label.MeasureText(pt.Name) + value.MeasureText(valueText) + padX * 3f;
            float hPill = b.Height * (0.082f) * scale;
            // Fonts made for measuring are disposed here and made again at the same sizes when
            // drawing.
            pills.Add((pt, scale, w, hPill));
        }
        // 可用区带内顺次排布；超出 regionW 换行（每行水平居中、行间纵向居中）
        var lines = new List<List<int>>();
        var cur = new List<int>();
        float curW = 0;
        for (int i = 0; i < pills.Count; i++)
        {
            // A line breaks only if it already holds a pill, so a pill wider than the region gets
            // a line of its own instead of an endless loop or an empty line.
            if (cur.Count > 0 && curW + pills[i].w > regionW) { lines.Add(cur); cur = new List<int>(); curW = 0; }
            // The running width includes a 1.2%-of-width gap after each pill, so the wrap test
            // counts the gap that would come before the next pill.
            cur.Add(i); curW += pills[i].w + b.Width * 0.012f;
        }
        if (cur.Count > 0) lines.Add(cur);
        // Each line takes 1.35 times its tallest pill, and the whole block is centred on 48% of
        // the height.
        var totalH = lines.Sum(r => r.Max(i => pills[i].h) * 1.35f);
        float y = b.Height * 0.48f - totalH / 2f;
        for (int li = 0; li < lines.Count; li++)
        {
            var row = lines[li];
            float maxH = row.Max(i => pills[i].h);
            // The last pill has no gap after it, so one gap is taken off before centring the row.
            float rowW = row.Sum(i => pills[i].w + b.Width * 0.012f) - b.Width * 0.012f;
            float x = b.MidX - rowW / 2f;
            float cy = y + maxH / 2f;
            foreach (var i in row)
            {
                var it = pills[i];
                // The stagger uses the pill's index in the full list, not its place in the row, so
                // pills appear in input order across lines.
                var grew = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.06, 0.40));
                var rect = new SKRect(x, cy - it.h / 2, x + it.w, cy + it.h / 2);
                var col = i == 0 ? s.Accent : StoryStyle.Alpha(s.Accent2, 210);
                // The fill alpha rises from 26 to 66 as the pill grows.
                pp.Color = StoryStyle.Alpha(col, (byte)(26 + 40 * Math.Min(1, grew)));
                // A radius of half the height makes the ends fully round; the outline below uses
                // the same radius.
                ctx.Canvas.DrawRoundRect(rect, it.h / 2, it.h / 2, pp);
                SceneInk.WireBox(ctx.Canvas, rect, col, 1.2f, (byte)(190 * grew), 0, false, 0f, it.h / 2);
                using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.032f * it.scale) { Embolden = true };
                using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.029f * it.scale) { Embolden = true };
                pp.Color = StoryStyle.Alpha(s.Ink, (byte)(245 * grew));
                StoryCanvas.DrawTextLeft(ctx.Canvas, it.p.Name, x + padX, cy + it.h * 0.10f, label, pp);
                pp.Color = StoryStyle.Alpha(s.InkDim, (byte)(235 * grew));
                // The value starts after the left padding, the measured name and 0.6 padding more.
                StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(it.p.Value), x + padX * 1.6f + label.MeasureText(it.p.Name), cy + it.h * 0.10f, value, pp);
                x += it.w + b.Width * 0.012f;
            }
            y += maxH * 1.35f;
        }
    }

    /// <summary>
    /// Thin stems like needles: only the first point is drawn thick in accent colour with a glowing
    /// tip, and the rest are faint lines.
    /// </summary>
    private void Mono(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0195f);
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.03f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        SceneInk.Line(ctx.Canvas, new SKPoint(grid.Left, grid.BaseY), new SKPoint(grid.Right, grid.BaseY), s.Ink, 1.0f, 90);
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.05, 0.50);
            // Stems are never shorter than 2 px, so zero values still show a tick.
            var h = Math.Max(2f, (float)(grid.MaxH * (pts[i].Value / maxV) * Math.Max(0, grew)));
            var cx = grid.Center(i); var lead = i == 0;
            SceneInk.Line(ctx.Canvas, new SKPoint(cx, grid.BaseY), new SKPoint(cx, grid.BaseY - h),
                lead ? s.Accent : s.InkFaint, lead ? 3.4f : 1.6f, lead ? (byte)245 : (byte)150, lead);
            if (lead) SceneInk.GlowDot(ctx.Canvas, new SKPoint(cx, grid.BaseY - h), b.Height * 0.006f, s.Accent);
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, grid.BaseY - h - b.Height * 0.016f, value, pTx);
            pTx.Color = StoryStyle.Alpha(s.InkFaint, 220);
            // Names may take 102% of the slot, slightly more than the other styles, since these
            // labels use a smaller, non-bold font.
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 1.02f), cx, grid.BaseY + b.Height * 0.038f, label, pTx);
        }
    }

    /// <summary>
    /// Folded-paper bars: two four-sided faces meet at a slanted crease whose tip is the top of the
    /// bar.
    /// </summary>
    private void Origami(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds; var s = ctx.Style;
        var grid = new Grid(ctx, pts.Count);
        var maxV = SceneBodyShared.MaxValue(pts);
        using var label = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var value = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.032f) { Embolden = true };
        using var pTx = new SKPaint { IsAntialias = true };
        for (int i = 0; i < pts.Count; i++)
        {
            var grew = SceneBodyShared.Grow(ctx, i, 0.06, 0.46);
            var h = Math.Max(b.Height * 0.012f, (float)(grid.MaxH * (pts[i].Value / maxV) * Math.Max(0, grew)));
            var w = grid.Slot * 0.56f; var cx = grid.Center(i);
            // The crease tip is shifted right by 10% of the width, and the outer edges rise only
            // to 55% of the height, so each bar peaks at the crease.
            var fold = w * 0.1f; var top = grid.BaseY - h; var foldTop = grid.BaseY - h * 0.55f;
            var col = i == 0 ? s.Accent : s.Accent2;
            // The left face runs from the left edge up to the crease and is drawn lighter.
            using (var lp = SceneInk.Polygon(new SKPoint(cx - w / 2, grid.BaseY), new SKPoint(cx - w / 2, foldTop), new SKPoint(cx + fold, top), new SKPoint(cx, grid.BaseY)))
            { using var bp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(StoryStyle.Lighten(col, 0.35f), 225) }; ctx.Canvas.DrawPath(lp, bp); }
            // The right face mirrors it from the crease to the right edge at alpha 140, which
            // shades that side.
            using (var rp = SceneInk.Polygon(new SKPoint(cx, grid.BaseY), new SKPoint(cx + fold, top), new SKPoint(cx + w / 2, foldTop), new SKPoint(cx + w / 2, grid.BaseY)))
            { using var ap = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(col, 140) }; ctx.Canvas.DrawPath(rp, ap); }
            SceneInk.Line(ctx.Canvas, new SKPoint(cx, grid.BaseY), new SKPoint(cx + fold, top), StoryStyle.Lighten(col, 0.55f), 1.2f, 210); // 折线
            pTx.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.30)));
            // The value label is centred on the slot, not on the shifted crease tip.
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, top - b.Height * 0.018f, value, pTx);
            pTx.Color = StoryStyle.Alpha(s.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, label, grid.Slot * 0.96f), cx, grid.BaseY + b.Height * 0.040f, label, pTx);
        }
    }
}
