/*
 * Renders the body of a headline-number scene onto a SkiaSharp canvas. A variant string picks one
 * of fourteen layouts, and the heading kicker and caption are then drawn on top. Every layout
 * reads the same context: bounds for sizing, the style palette, the typefaces, and the scene's
 * local time. Nearly every measure is a fraction of the frame height or width, so a layout scales
 * with the frame. Most layouts ease the local time into a progress value, pass it to NumberText so
 * the number counts up from zero, and place the optional label under it with BigLabel. Dual
 * instead shows the first two data points without counting.
 */
using System;
using System.Globalization;
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>
/// Has no fields. Each frame is drawn from the context alone, so one instance can draw any scene
/// and any frame in any order.
/// </summary>
public sealed class NumberSceneBody
{
    /// <summary>
    /// Dispatches on an exact, case-sensitive variant name. The body is drawn first, so the kicker
    /// and caption drawn afterwards sit above it on the canvas.
    /// </summary>
    public void Draw(SceneRenderContext ctx, string variant)
    {
        switch (variant)
        {
            case "gauge": Gauge(ctx); break;
            case "flip": Flip(ctx); break;
            case "halo": Halo(ctx); break;
            case "split": Split(ctx); break;
            case "ticker": Ticker(ctx); break;
            case "stamp": Stamp(ctx); break;
            case "dual": Dual(ctx); break;
            case "pillar": Pillar(ctx); break;
            case "matrix": Matrix(ctx); break;
            case "cell": Cell(ctx); break;
            case "thermo": Thermo(ctx); break;
            case "signal": Signal(ctx); break;
            case "outline": Outline(ctx); break;
            case "target": Target(ctx); break;
            // Any unrecognised or null variant falls back to the halo layout, so every scene
            // always draws some number.
            default: Halo(ctx); break;
        }

        // The kicker is drawn only when the heading has visible characters. The caption call runs
        // unconditionally.
        if (!string.IsNullOrWhiteSpace(ctx.Scene.Heading))
        {
            SceneChrome.DrawKicker(ctx, ctx.Scene.Heading);
        }
        SceneBodyShared.Caption(ctx);
    }

    /// <summary>Primary number text driven by bigNumber (animated from 0), fallback Points[0].</summary>
    private static string NumberText(SceneRenderContext ctx, double progress)
    {
        // Picks the source text in order: BigNumber, then the first point's value formatted with
        // up to two decimals, then the fixed "100". The result is therefore never blank.
        string text = ctx.Scene.BigNumber;
        if (string.IsNullOrWhiteSpace(text) && ctx.Scene.Points.Count > 0)
        {
            text = ctx.Scene.Points[0].Value.ToString("0.##", CultureInfo.InvariantCulture);
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            text = "100";
        }
        double value;
        // NumberStyles.Any with the invariant culture accepts signs, thousands separators and
        // exponents. A value such as "3.2M" fails to parse, so it is shown as written and does not
        // count up.
        if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
        {
            double shown = value * progress;
            // Values of magnitude 1000 or more get grouped whole numbers. For example, "2400" at
            // progress 0.5 gives 1200, shown as "1,200". Smaller values keep up to two decimals,
            // so "45.5" at 0.5 shows "22.75". The check uses the full value, not the shown one, so
            // the format does not switch partway through the count.
            string s = Math.Abs(value) >= 1000 ? shown.ToString("N0", CultureInfo.InvariantCulture)
                                               : shown.ToString("0.##", CultureInfo.InvariantCulture);
            return s;
        }
        return text;
    }

    /// <summary>
    /// Draws the scene's BigLabel centred on cx at baseline y, using the CJK typeface at 2.9% of
    /// the frame height. Does nothing when the label is blank. Callers pass the number's position
    /// plus an offset, so the label stays under its number in every layout.
    /// </summary>
    private static void BigLabel(SceneRenderContext ctx, float cx, float y, byte alpha = 240)
    {
        if (string.IsNullOrWhiteSpace(ctx.Scene.BigLabel))
        {
            return;
        }
        var b = ctx.Bounds;
        float size = b.Height * 0.029f;
        using var cjk = new SKFont(ctx.Assets.CjkTypeface, size);
        using var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(ctx.Style.InkDim, alpha) };
        StoryCanvas.DrawTextCenter(ctx.Canvas, ctx.Scene.BigLabel, cx, y, cjk, paint);
    }

    // ---- gauge : engineering gauge ring filling, number in the center ----
    private void Gauge(SceneRenderContext ctx)
    {
        // Half-ring dial. The ring fill follows the scene ratio over one time window, while the
        // centre number counts up over a shorter one.
        var b = ctx.Bounds;
        var s = ctx.Style;
        var center = new SKPoint(b.MidX, b.Height * 0.58f);
        float radius = b.Height * 0.26f;
        double ratio = SceneBodyShared.Ratio(ctx.Scene.BigNumber);

        // EaseOutBack overshoots past 1 before settling. The clamp below keeps the drawn sweep
        // within the half circle while the overshoot still reads as a small bounce.
        double fill = StoryCanvas.EaseOutBack(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.65), 1.05) * ratio;
        // Base ring.
        SceneInk.Ring(ctx.Canvas, center, radius, b.Height * 0.016f, s.Ink, 180, 180, 32);
        // Outer tick ring.
        SceneInk.TickRing(ctx.Canvas, center, radius + b.Height * 0.012f, 36, b.Height * 0.014f, s.InkFaint, 180, 360, 80, 1.2f);
        // Progress ring (180 to 360 degrees).
        float sweep = (float)(180 * Math.Clamp(fill, 0, 1));
        // Angles start at 180 degrees, the left side. With the canvas y axis pointing down,
        // increasing angles run over the top to the right. A fill of 0.5 gives a sweep of 90,
        // ending at 270 degrees, straight above the centre.
        SceneInk.Ring(ctx.Canvas, center, radius, b.Height * 0.016f, s.Accent, 180, sweep, 240, true);
        // Pointer tip.
        float endAngle = (180 + sweep) * (float)Math.PI / 180f;
        // The pointer tip sits slightly inside the ring radius, so the needle ends within the ring
        // stroke rather than past it.
        var tip = new SKPoint(center.X + (float)Math.Cos(endAngle) * (radius - b.Height * 0.010f),
                              center.Y + (float)Math.Sin(endAngle) * (radius - b.Height * 0.010f));
        SceneInk.Line(ctx.Canvas, center, tip, StoryStyle.Lighten(s.Accent, 0.4f), 2.8f, 245);
        // Hub drawn after the needle so it covers the needle's base: an accent disc with a small
        // white dot on top.
        ctx.Canvas.DrawCircle(center, b.Height * 0.018f, new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, 240) });
        ctx.Canvas.DrawCircle(center, b.Height * 0.007f, new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(StoryColors.White, 230) });

        // Center number.
        string text = NumberText(ctx, StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.45)));
        // FitSize keeps the number within half the frame width, using 12% of the height as the
        // starting size. Longer counted values therefore shrink the font rather than overflow the
        // ring.
        float numberSize = SceneInk.FitSize(text, ctx.Assets.DisplayTypeface, b.Height * 0.12f, b.Width * 0.5f);
        using var numDisplay = new SKFont(ctx.Assets.DisplayTypeface, numberSize) { Embolden = true };
        using var numPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, 245) };
        // The number is placed above the hub, and the label below it, so the needle pivot stays
        // visible between them.
        StoryCanvas.DrawTextCenter(ctx.Canvas, text, center.X, center.Y - b.Height * 0.09f, numDisplay, numPaint);
        BigLabel(ctx, center.X, center.Y + b.Height * 0.075f);
    }

    // ---- flip : split-flap digit tiles (ASCII digits, avoids CJK font fallback) ----
    private void Flip(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        // The tiles are rebuilt from the counted text every frame. Their number changes as the
        // value grows; for example, "0" becomes "1,200", and the comma gets its own tile.
        string text = NumberText(ctx, StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.45)));
        if (string.IsNullOrEmpty(text))
        {
            // Guards the tile maths below, which divides by the text length.
            text = "88";
        }
        int n = text.Length;
        float pitch = b.Width * 0.012f;
        // Tiles are capped at 14% of the width. With more than five characters, they shrink so the
        // row fits in 70% of the width. Three characters keep 0.14W each, while six get about
        // 0.117W.
        float cellW = Math.Min(b.Width * 0.14f, b.Width * 0.7f / n);
        float cellH = cellW * 1.42f;
        // Total row width includes the gaps only between tiles, so the row is centred exactly on
        // the frame's midline.
        float total = n * cellW + (n - 1) * pitch;
        float left = b.MidX - total / 2f;
        float top = b.Height * 0.48f;

        using var digitFont = new SKFont(ctx.Assets.DisplayTypeface, cellH * 0.72f) { Embolden = true };
        using var digitPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, 245) };
        for (int i = 0; i < n; i++)
        {
            // Each tile's window starts 0.05 later than the previous one, so the tiles fade in one
            // after another from left to right.
            double delay = 0.05 + i * 0.05;
            double p = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, delay, 0.35));
            float x = left + i * (cellW + pitch);
            var cell = new SKRect(x, top - cellH / 2f, x + cellW, top + cellH / 2f);
            // The tile background alpha follows that tile's own progress. The digit paint does
            // not, so digits appear at full strength at once.
            using (var fill = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.BgBottom, (byte)(235 * p)) })
            {
                ctx.Canvas.DrawRoundRect(cell, b.Height * 0.012f, b.Height * 0.012f, fill);
            }
            // Wireframe frame.
            SceneInk.WireBox(ctx.Canvas, cell, s.Accent, 1.4f, (byte)(200 * p), 0, true, 0, b.Height * 0.012f);
            // Flap hinge line in the middle.
            SceneInk.Line(ctx.Canvas, new SKPoint(cell.Left, cell.MidY), new SKPoint(cell.Right, cell.MidY),
                s.BgTop, 1.8f, 220, false);
            // The baseline is lowered by a third of the font size so the digit sits roughly
            // centred on the hinge line.
            StoryCanvas.DrawTextCenter(ctx.Canvas, text[i].ToString(), cell.MidX, top + digitFont.Size * 0.33f, digitFont, digitPaint);
        }
        // The label goes just below the tile row. The row's bottom is at top + cellH/2, so
        // 0.65·cellH clears it with a margin.
        BigLabel(ctx, b.MidX, top + cellH * 0.65f + b.Height * 0.035f);
    }

    // ---- halo : giant center number with halo glow ----
    private void Halo(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        float cx = b.MidX;
        float cy = b.Height * 0.47f;
        // A single eased progress value drives the glow, the count and the number's fade-in
        // together.
        double p = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.5));

        // Soft halo.
        using (var glow = new SKPaint())
        {
            // The gradient radius matches the circle radius, so the glow fades to fully
            // transparent exactly at the disc edge and leaves no hard rim.
            glow.Shader = SKShader.CreateRadialGradient(new SKPoint(cx, cy), b.Height * 0.36f,
                new[] { StoryStyle.Alpha(s.BgGlow, (byte)(140 * p)), StoryStyle.Alpha(s.BgGlow, 0) },
                null, SKShaderTileMode.Clamp);
            ctx.Canvas.DrawCircle(cx, cy, b.Height * 0.36f, glow);
        }

        string text = NumberText(ctx, p);
        // Uses the largest number of all the layouts: up to 28% of the height, limited to 76% of
        // the width.
        float size = SceneInk.FitSize(text, ctx.Assets.DisplayTypeface, b.Height * 0.28f, b.Width * 0.76f);
        using var display = new SKFont(ctx.Assets.DisplayTypeface, size) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, (byte)(255 * p)) };
        // The baseline is shifted down by a third of the font size so the digits sit roughly
        // centred on cy. The label offset is measured from this baseline.
        float baseline = cy + size * 0.33f;
        StoryCanvas.DrawTextCenter(ctx.Canvas, text, cx, baseline, display, ink);
        BigLabel(ctx, cx, baseline + b.Height * 0.065f);
    }

    // ---- split : number inside a labelled target frame ----
    private void Split(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        // The frame spans 68% of the width and 46% of the height. The number, its font limit and
        // the label are all placed relative to this box.
        var box = new SKRect(b.Width * 0.16f, b.Height * 0.24f, b.Width * 0.84f, b.Height * 0.7f);
        double p = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.5));
        // Target wireframe frame.
        SceneInk.WireBox(ctx.Canvas, box, s.Accent, 1.4f, (byte)(190 * p), 20, true, b.Height * 0.04f);
        using var cap = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.017f);
        using var capPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, (byte)(200 * p)) };
        // The corner captions are fixed strings. They fade in with the frame, since both share the
        // same progress.
        StoryCanvas.DrawTextLeft(ctx.Canvas, "TARGET // 01", box.Left + b.Width * 0.016f, box.Top + b.Height * 0.035f, cap, capPaint);
        StoryCanvas.DrawTextRight(ctx.Canvas, "SEC: A", box.Right - b.Width * 0.016f, box.Top + b.Height * 0.035f, cap, capPaint);

        string text = NumberText(ctx, p);
        // The number may use at most 82% of the box width, so the label and corner captions keep
        // their room.
        float size = SceneInk.FitSize(text, ctx.Assets.DisplayTypeface, b.Height * 0.22f, box.Width * 0.82f);
        using var display = new SKFont(ctx.Assets.DisplayTypeface, size) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, (byte)(255 * p)) };
        StoryCanvas.DrawTextCenter(ctx.Canvas, text, box.MidX, box.MidY + size * 0.33f, display, ink);
        // The label is placed inside the frame near its bottom edge, not below it.
        BigLabel(ctx, box.MidX, box.Bottom - b.Height * 0.035f);
    }

    // ---- ticker : ticker tape scrolling event tape with center number ----
    private void Ticker(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        double p = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.5));

        // Two horizontal bands, near the top and near the bottom of the frame. Both get a faint
        // fill and hairlines on their edges.
        float tapeY = b.Height * 0.22f;
        float tapeY2 = b.Height * 0.74f;
        float tapeH = b.Height * 0.042f;
        using (var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, (byte)(24 * p)) })
        {
            ctx.Canvas.DrawRect(new SKRect(0, tapeY, b.Width, tapeY + tapeH), paint);
            ctx.Canvas.DrawRect(new SKRect(0, tapeY2, b.Width, tapeY2 + tapeH), paint);
            byte lineAlpha = (byte)(120 * p);
            SceneInk.Line(ctx.Canvas, new SKPoint(0, tapeY), new SKPoint(b.Width, tapeY), s.Accent, 1, lineAlpha, false);
            SceneInk.Line(ctx.Canvas, new SKPoint(0, tapeY + tapeH), new SKPoint(b.Width, tapeY + tapeH), s.Accent, 1, lineAlpha, false);
            SceneInk.Line(ctx.Canvas, new SKPoint(0, tapeY2), new SKPoint(b.Width, tapeY2), s.Accent, 1, lineAlpha, false);
            SceneInk.Line(ctx.Canvas, new SKPoint(0, tapeY2 + tapeH), new SKPoint(b.Width, tapeY2 + tapeH), s.Accent, 1, lineAlpha, false);

            // Scroll offset grows by 1.5 pixels per frame and wraps at 40% of the frame width. It
            // depends on the frame index, not on local time.
            float offset = (float)(ctx.FrameIndex * 1.5 % (b.Width * 0.4));
            using var tapeFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.019f);
            using var tapePaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, (byte)(180 * p)) };
            string tape = "INDEX +1.28%  ·  TOTAL 2.4T  ·  VOL 98.4B  ·  GAIN +34.2%  ·  ALPHA 0.88  ·  ";
            // The tape text is repeated twice so the line stays wider than the scrolled-off part.
            // The lower tape moves at 70% of the upper tape's speed.
            StoryCanvas.DrawTextLeft(ctx.Canvas, tape + tape, -offset, tapeY + tapeH * 0.68f, tapeFont, tapePaint);
            StoryCanvas.DrawTextLeft(ctx.Canvas, tape + tape, -offset * 0.7f, tapeY2 + tapeH * 0.68f, tapeFont, tapePaint);
        }

        string text = NumberText(ctx, p);
        float size = SceneInk.FitSize(text, ctx.Assets.DisplayTypeface, b.Height * 0.22f, b.Width * 0.7f);
        using var display = new SKFont(ctx.Assets.DisplayTypeface, size) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, (byte)(255 * p)) };
        // Here the number is placed directly at 52% of the height, with no font-size shift,
        // between the two tapes.
        StoryCanvas.DrawTextCenter(ctx.Canvas, text, b.MidX, b.Height * 0.52f, display, ink);
        BigLabel(ctx, b.MidX, b.Height * 0.61f);
    }

    // ---- stamp : tilted square seal ----
    private void Stamp(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        float cx = b.MidX;
        float cy = b.Height * 0.46f;
        float r = b.Height * 0.16f;
        // EaseOutBack with a 1.08 overshoot gives the seal its punch-in. Where it feeds an alpha,
        // it is capped at 1 below, so the alpha never exceeds 235 or 140.
        double p = StoryCanvas.EaseOutBack(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.4), 1.08);

        // The tilt is wrapped in Save/Restore. Everything up to the Restore is rotated 5 degrees
        // counter-clockwise about the seal centre.
        ctx.Canvas.Save();
        ctx.Canvas.RotateDegrees(-5, cx, cy);
        var outer = new SKRect(cx - r, cy - r, cx + r, cy + r);
        var seal = s.Accent3;
        SceneInk.WireBox(ctx.Canvas, outer, seal, 3.2f, (byte)(235 * Math.Min(1, p)), 26, false, 0, b.Height * 0.024f);
        // The inner border is inset by 1.2% of the height on each side, giving a double outline.
        var inner = SKRect.Inflate(outer, -b.Height * 0.012f, -b.Height * 0.012f);
        SceneInk.WireBox(ctx.Canvas, inner, seal, 1, (byte)(140 * Math.Min(1, p)), 0, false, 0, b.Height * 0.018f);

        string text = NumberText(ctx, StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.45)));
        // The number is fitted to 80% of the seal's width (2r), so it stays inside the inner
        // border.
        float size = SceneInk.FitSize(text, ctx.Assets.DisplayTypeface, b.Height * 0.13f, r * 1.6f);
        using var display = new SKFont(ctx.Assets.DisplayTypeface, size) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(seal, 245) };
        StoryCanvas.DrawTextCenter(ctx.Canvas, text, cx, cy + size * 0.33f, display, ink);
        // Restore comes before the label so the label is drawn upright below the tilted seal.
        ctx.Canvas.Restore();
        BigLabel(ctx, cx, cy + r * 1.35f);
    }

    // ---- dual : two side-by-side numbers with vertical divider ----
    private void Dual(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        var pts = ctx.Scene.Points;
        // With fewer than two points there is no pair to compare, so the whole scene is drawn as a
        // halo instead.
        if (pts.Count < 2)
        {
            Halo(ctx);
            return;
        }
        // Both values are formatted by SceneBodyShared.Value and are not counted up; only their
        // opacity animates. BigNumber and BigLabel are not used by this layout.
        string left = SceneBodyShared.Value(pts[0].Value);
        string right = SceneBodyShared.Value(pts[1].Value);
        string labelLeft = pts[0].Name;
        string labelRight = pts[1].Name;

        float leftX = b.Width * 0.30f;
        float rightX = b.Width * 0.70f;
        float cy = b.Height * 0.47f;
        double p = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.45));
        // The right number's window starts later than the left one's, so the right number fades in
        // after the left.
        double p2 = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.16, 0.45));

        // A faint vertical divider sits on the midline between the two number columns, which are
        // centred at 30% and 70% of the width.
        SceneInk.Line(ctx.Canvas, new SKPoint(b.MidX, b.Height * 0.28f), new SKPoint(b.MidX, b.Height * 0.66f),
            s.InkFaint, 1.2f, 120, false);

        // Each number is fitted on its own within 32% of the width, so the two can end up at
        // different font sizes.
        float size1 = SceneInk.FitSize(left, ctx.Assets.DisplayTypeface, b.Height * 0.16f, b.Width * 0.32f);
        using (var f = new SKFont(ctx.Assets.DisplayTypeface, size1) { Embolden = true })
        using (var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, (byte)(255 * p)) })
        {
            StoryCanvas.DrawTextCenter(ctx.Canvas, left, leftX, cy, f, paint);
        }
        float size2 = SceneInk.FitSize(right, ctx.Assets.DisplayTypeface, b.Height * 0.16f, b.Width * 0.32f);
        using (var f = new SKFont(ctx.Assets.DisplayTypeface, size2) { Embolden = true })
        using (var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent2, (byte)(255 * p2)) })
        {
            StoryCanvas.DrawTextCenter(ctx.Canvas, right, rightX, cy, f, paint);
        }

        using var cjk = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.026f);
        using var labelPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, 230) };
        // Point names are shortened with an ellipsis to the same 32% column width, so long labels
        // cannot run into the other column.
        StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(labelLeft, cjk, b.Width * 0.32f), leftX, cy + b.Height * 0.075f, cjk, labelPaint);
        StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(labelRight, cjk, b.Width * 0.32f), rightX, cy + b.Height * 0.075f, cjk, labelPaint);
    }

    // ---- pillar : vertical light-beam pillar with mechanical scale and number ----
    private void Pillar(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        float cx = b.MidX;
        float top = b.Height * 0.18f;
        float bottom = b.Height * 0.78f;
        double p = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.5));

        // The beam is twice beamW wide. A horizontal three-stop gradient is transparent at both
        // edges and peaks at the centre line with alpha 70·p.
        float beamW = b.Width * 0.06f;
        using (var paint = new SKPaint())
        {
            paint.Shader = SKShader.CreateLinearGradient(
                new SKPoint(cx - beamW, 0), new SKPoint(cx + beamW, 0),
                new[] { StoryStyle.Alpha(s.Accent, 0), StoryStyle.Alpha(s.Accent, (byte)(70 * p)), StoryStyle.Alpha(s.Accent, 0) },
                null, SKShaderTileMode.Clamp);
            ctx.Canvas.DrawRect(new SKRect(cx - beamW, top, cx + beamW, bottom), paint);
        }
        SceneInk.Line(ctx.Canvas, new SKPoint(cx, top), new SKPoint(cx, bottom), s.Accent, 1.6f, (byte)(200 * p));

        using var tick = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, (byte)(70 * p)) };
        // Draws 17 ticks, i from 0 to 16 inclusive, evenly spaced from top to bottom. Every fourth
        // tick, at i = 0, 4, 8, 12 and 16, is twice as long, marking the scale in quarters.
        for (int i = 0; i <= 16; i++)
        {
            float y = top + (bottom - top) * i / 16f;
            float len = i % 4 == 0 ? b.Width * 0.016f : b.Width * 0.008f;
            ctx.Canvas.DrawLine(cx - len, y, cx + len, y, tick);
        }

        string text = NumberText(ctx, p);
        float size = SceneInk.FitSize(text, ctx.Assets.DisplayTypeface, b.Height * 0.20f, b.Width * 0.65f);
        using var display = new SKFont(ctx.Assets.DisplayTypeface, size) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, (byte)(255 * p)) };
        StoryCanvas.DrawTextCenter(ctx.Canvas, text, cx, b.Height * 0.50f, display, ink);
        BigLabel(ctx, cx, b.Height * 0.60f);
    }

    // ---- matrix : falling digit rain with center number ----
    private void Matrix(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        // The generator is reseeded with the same constant every frame. Each column therefore
        // keeps the same start height and the same number from frame to frame, and only the
        // frame-driven fall moves it. Changing the order or number of Range calls reshuffles every
        // column.
        var rng = new StoryCanvas.Rng(51966u);
        using (var font = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.022f))
        using (var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, 30) })
        {
            // Columns are spaced 4.5% of the width apart across the middle 80% of the frame, which
            // gives about 18 columns.
            for (float x = b.Width * 0.1f; x < b.Width * 0.9f; x += b.Width * 0.045f)
            {
                // Each column starts at a random height and falls 1.5 pixels per frame. The modulo
                // wraps it within a band 55% of the height tall, starting at 22% of the height, so
                // the rain stays behind the number.
                float y = (float)(rng.Range(0.2, 0.8) * b.Height + ctx.FrameIndex * 1.5) % (b.Height * 0.55f) + b.Height * 0.22f;
                StoryCanvas.DrawTextLeft(ctx.Canvas, ((int)rng.Range(10, 99)).ToString(), x, y, font, paint);
            }
        }

        double p = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.5));
        string text = NumberText(ctx, p);
        float size = SceneInk.FitSize(text, ctx.Assets.DisplayTypeface, b.Height * 0.24f, b.Width * 0.72f);
        using var display = new SKFont(ctx.Assets.DisplayTypeface, size) { Embolden = true };
        // Unlike most layouts, the number's alpha is fixed here. Only its value counts up.
        using var ink = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, 245) };
        StoryCanvas.DrawTextCenter(ctx.Canvas, text, b.MidX, b.Height * 0.50f, display, ink);
        BigLabel(ctx, b.MidX, b.Height * 0.60f);
    }

    // ---- cell : cell selection brackets ----
    private void Cell(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        var box = new SKRect(b.Width * 0.24f, b.Height * 0.32f, b.Width * 0.76f, b.Height * 0.64f);
        double p = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.5));
        // The selection frame and its faint fill both fade in with the count progress.
        SceneInk.WireBox(ctx.Canvas, box, s.Accent, 2.2f, (byte)(235 * p), (byte)(30 * p), true, 0, 0);
        using (var dot = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, 240) })
        {
            float d = b.Height * 0.014f;
            // A small square handle of side 1.4% of the height is centred on the frame's
            // bottom-right corner.
            ctx.Canvas.DrawRect(new SKRect(box.Right - d / 2, box.Bottom - d / 2, box.Right + d / 2, box.Bottom + d / 2), dot);
        }
        using var cap = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.022f) { Embolden = true };
        using var capPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, 220) };
        // The fixed cell caption sits inside the top-left corner of the frame.
        StoryCanvas.DrawTextLeft(ctx.Canvas, "CELL // A1", box.Left + b.Width * 0.016f, box.Top + b.Height * 0.035f, cap, capPaint);

        string text = NumberText(ctx, p);
        float size = SceneInk.FitSize(text, ctx.Assets.DisplayTypeface, b.Height * 0.16f, box.Width * 0.82f);
        using var display = new SKFont(ctx.Assets.DisplayTypeface, size) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, 245) };
        StoryCanvas.DrawTextCenter(ctx.Canvas, text, box.MidX, box.MidY + size * 0.33f, display, ink);
        // The label is placed below the frame, not inside it.
        BigLabel(ctx, box.MidX, box.Bottom + b.Height * 0.048f);
    }

    // ---- thermo : long thermometer with number on the right ----
    private void Thermo(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        float tubeX = b.Width * 0.28f;
        float tubeTop = b.Height * 0.26f;
        float tubeBottom = b.Height * 0.70f;
        // The tube width and bulb radius come from the height, not the width, so the instrument
        // keeps its proportions on wide frames.
        float tubeW = b.Height * 0.062f;
        float bulb = b.Height * 0.054f;

        double ratio = SceneBodyShared.Ratio(ctx.Scene.BigNumber);
        // The liquid fill is the eased time window scaled by the scene ratio. A ratio of 0.5 stops
        // the liquid halfway up.
        double fill = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.65)) * ratio;

        var tube = new SKRect(tubeX - tubeW / 2f, tubeTop, tubeX + tubeW / 2f, tubeBottom);
        SceneInk.WireBox(ctx.Canvas, tube, s.Accent2, 1.4f, 180, 20, false, 0, tubeW / 2f);
        // The bulb centre is half a radius below the tube bottom, so the bulb overlaps the tube's
        // rounded end.
        ctx.Canvas.DrawCircle(tubeX, tubeBottom + bulb * 0.5f, bulb, new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent2, 50) });
        SceneInk.DiscOutline(ctx.Canvas, new SKPoint(tubeX, tubeBottom + bulb * 0.5f), bulb, s.Accent2, 1.4f, 210);

        // Liquid height is measured up from the tube bottom. For a fill of 0.5, liquidTop lands
        // midway between tubeTop and tubeBottom.
        float liquidTop = tubeBottom - (float)((tubeBottom - tubeTop) * fill);
        // The liquid is 80% of the tube width, leaving a gap inside the outline. The smaller disc
        // fills the bulb with the same paint.
        var liquid = new SKRect(tubeX - tubeW * 0.4f, liquidTop, tubeX + tubeW * 0.4f, tubeBottom);
        using (var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent2, 230) })
        {
            ctx.Canvas.DrawRect(liquid, paint);
            ctx.Canvas.DrawCircle(tubeX, tubeBottom + bulb * 0.5f, bulb * 0.75f, paint);
        }
        // Graduation rules.
        using (var rule = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, 80) })
        {
            // Eleven rules, i from 0 to 10, mark tenths of the tube height on its right side, with
            // the bottom rule at zero.
            for (int i = 0; i <= 10; i++)
            {
                float y = tubeBottom - (tubeBottom - tubeTop) * i / 10f;
                ctx.Canvas.DrawLine(tubeX + tubeW * 0.7f, y, tubeX + tubeW * 1.2f, y, rule);
            }
        }

        string text = NumberText(ctx, StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.5)));
        float size = SceneInk.FitSize(text, ctx.Assets.DisplayTypeface, b.Height * 0.22f, b.Width * 0.52f);
        using var display = new SKFont(ctx.Assets.DisplayTypeface, size) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, 245) };
        // The number is left-aligned from 46% of the width, so it grows rightward as the count
        // adds digits.
        StoryCanvas.DrawTextLeft(ctx.Canvas, text, b.Width * 0.46f, b.Height * 0.50f, display, ink);
        // The label is centred at 64% of the width, a fixed point in the number's column,
        // regardless of how long the number is.
        BigLabel(ctx, b.Width * 0.46f + b.Width * 0.18f, b.Height * 0.58f);
    }

    // ---- signal : signal bar group with number on the right ----
    private void Signal(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        float baseX = b.Width * 0.18f;
        float baseY = b.Height * 0.68f;
        float barWidth = b.Width * 0.045f;
        float gap = b.Width * 0.016f;

        double ratio = SceneBodyShared.Ratio(ctx.Scene.BigNumber);
        const int segments = 5;
        // Lit bars equal the ratio times five times the eased progress, rounded and never fewer
        // than one. A ratio of 0.62 at full progress gives 3.1, so three bars light. At the start,
        // the product is 0, but the first bar is still lit.
        int lit = Math.Max(1, (int)Math.Round(ratio * segments * StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.55))));
        for (int i = 0; i < segments; i++)
        {
            // Bar heights step by 6% of the frame height: 0.06, 0.12, up to 0.30H for the fifth
            // bar. All bars share the baseline at 68% of the height.
            float barH = b.Height * (0.06f + 0.06f * i);
            float x = baseX + i * (barWidth + gap);
            var bar = new SKRect(x, baseY - barH, x + barWidth, baseY);
            bool on = i < lit;
            var color = on ? s.Accent : s.InkFaint;
            // Off bars use the faint ink at low alpha for both fill and outline, so the full set
            // of bars always shows as a dim silhouette.
            using (var p = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(color, (byte)(on ? 230 : 34)) })
            {
                ctx.Canvas.DrawRoundRect(bar, b.Height * 0.006f, b.Height * 0.006f, p);
                SceneInk.WireBox(ctx.Canvas, bar, color, 1.2f, (byte)(on ? 240 : 80), 0, false, 0, b.Height * 0.006f);
            }
        }

        string text = NumberText(ctx, StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.45)));
        float size = SceneInk.FitSize(text, ctx.Assets.DisplayTypeface, b.Height * 0.20f, b.Width * 0.42f);
        using var display = new SKFont(ctx.Assets.DisplayTypeface, size) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, 245) };
        // The number is left-aligned from 54% of the width, to the right of the bars. Its label is
        // centred at 70% of the width.
        StoryCanvas.DrawTextLeft(ctx.Canvas, text, b.Width * 0.54f, b.Height * 0.50f, display, ink);
        BigLabel(ctx, b.Width * 0.54f + b.Width * 0.16f, b.Height * 0.58f);
    }

    // ---- outline : unfilled outlined number ----
    private void Outline(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        double p = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.5));
        string text = NumberText(ctx, p);
        float size = SceneInk.FitSize(text, ctx.Assets.DisplayTypeface, b.Height * 0.28f, b.Width * 0.8f);
        using var display = new SKFont(ctx.Assets.DisplayTypeface, size) { Embolden = true };
        // The number is drawn as a stroke only, with no fill. The stroke width is 0.55% of the
        // height, and the stroke alpha follows the count progress.
        SceneInk.StrokeText(ctx.Canvas, text, b.MidX, b.Height * 0.50f, display, s.Accent, b.Height * 0.0055f, (byte)(240 * p), true);
        BigLabel(ctx, b.MidX, b.Height * 0.60f);
    }

    // ---- target : target reticle with center number ----
    private void Target(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var s = ctx.Style;
        var center = new SKPoint(b.MidX, b.Height * 0.48f);
        float maxR = b.Height * 0.22f;
        double p = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.5));

        using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.2f, Color = StoryStyle.Alpha(s.Accent, (byte)(70 * p)) })
        {
            // Three concentric rings at one, two and three thirds of maxR.
            for (int i = 1; i <= 3; i++)
            {
                ctx.Canvas.DrawCircle(center, maxR * i / 3f, paint);
            }
            // The crosshair arms reach 1.2 times maxR from the centre, past the outer ring.
            SceneInk.Line(ctx.Canvas, new SKPoint(center.X - maxR * 1.2f, center.Y), new SKPoint(center.X + maxR * 1.2f, center.Y), s.Accent, 1.2f, (byte)(140 * p), false);
            SceneInk.Line(ctx.Canvas, new SKPoint(center.X, center.Y - maxR * 1.2f), new SKPoint(center.X, center.Y + maxR * 1.2f), s.Accent, 1.2f, (byte)(140 * p), false);
        }
        string text = NumberText(ctx, p);
        // The number is fitted to 1.5 times maxR, which is 75% of the outer ring's diameter, so it
        // stays inside the reticle.
        float size = SceneInk.FitSize(text, ctx.Assets.DisplayTypeface, b.Height * 0.16f, maxR * 1.5f);
        using var display = new SKFont(ctx.Assets.DisplayTypeface, size) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, (byte)(245 * p)) };
        StoryCanvas.DrawTextCenter(ctx.Canvas, text, center.X, center.Y + size * 0.33f, display, ink);
        // The label sits 1.35 times maxR below the centre, just past the end of the vertical
        // crosshair arm.
        BigLabel(ctx, center.X, center.Y + maxR * 1.35f);
    }
}
