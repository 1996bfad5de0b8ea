/*
 * Stateless drawing helpers for SkiaSharp scene illustration: lines, glows, wire and isometric
 * boxes, corner brackets, connectors, dot textures, hatching, rings, ticks and tracked or outlined
 * text. Each call creates its own paints and paths in using blocks, so no state carries over
 * between calls; colours go through StoryStyle.Alpha, and glow dots and paths are handed to
 * StoryCanvas. Glowing variants draw a wider, blurred, low-alpha halo first and the crisp stroke
 * second, so the stroke lies on top. Higher helpers build on lower ones: WireBox calls
 * CornerTicks, Connector and Axis call ArrowHead, and Elbow calls Line. The Spaced text helpers
 * measure with SpacedWidth, then draw with SpacedLeft using the same advance rule. Polygon and
 * Quad return new paths that the caller owns and must dispose, as IsoWireBox does.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>
/// Illustration vocabulary layered ABOVE the raw <see cref="StoryCanvas"/>
/// primitives: linework, glow, wireframe boxes, corner ticks, arrowed connectors, elbows,
/// axes, halftone / dot texture and tick rings — the building blocks stock scenes are
/// composed from. Every primitive is stateless and canvas-local; colours are passed through
/// <see cref="StoryStyle"/>.
/// </summary>
public static class SceneInk
{
    /// <summary>Dash pattern for hatch / dashed strokes.</summary>
    public static SKPathEffect? Dash(float on = 6f, float off = 6f)
        => SKPathEffect.CreateDash(new[] { on, off }, 0f);

    /// <summary>Single line segment. <paramref name="dash"/> turns it dashed (for connectors).</summary>
    public static void Line(SKCanvas canvas, SKPoint a, SKPoint b, SKColor color,
        float stroke = 1.4f, byte alpha = 220, bool glow = false, SKPathEffect? dash = null, bool dashed = false, bool bold = false)
    {
        // dashed uses the default Dash() pattern; bold draws the stroke 1.5 times as wide.
        using var dashedEffect = dashed && dash == null ? Dash() : null;
        if (bold) stroke *= 1.5f;
        // Main stroke paint. A null dash leaves the PathEffect empty, so the line is solid. Round
        // caps extend each end by half the stroke width past a and b.
        using var line = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = stroke,
            StrokeCap = SKStrokeCap.Round,
            Color = StoryStyle.Alpha(color, alpha),
            PathEffect = dash ?? dashedEffect
        };
        // Optional halo: five times as wide, 16% of the line alpha (220 gives 35), blurred by 2.4
        // times the stroke. It is drawn before the main line so the crisp stroke covers its
        // centre.
        if (glow)
        {
            using var halo = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = stroke * 5f,
                StrokeCap = SKStrokeCap.Round,
                Color = StoryStyle.Alpha(color, (byte)(alpha * 0.16f)),
                ImageFilter = SKImageFilter.CreateBlur(stroke * 2.4f, stroke * 2.4f)
            };
            canvas.DrawLine(a, b, halo);
        }
        canvas.DrawLine(a, b, line);
    }

    /// <summary>Halo-blurred stroked path (speed arcs, wave traces, guide rings).</summary>
    public static void GlowPath(SKCanvas canvas, SKPath path, SKColor color, float core = 2.2f, float intensity = 1f)
        => StoryCanvas.DrawGlowPath(canvas, path, color, core, intensity);

    /// <summary>Bright node dot with a soft blurred halo behind it.</summary>
    public static void GlowDot(SKCanvas canvas, SKPoint p, float radius, SKColor color)
        => StoryCanvas.DrawGlowDot(canvas, p, radius, color);

    /// <summary>
    /// Wireframe volume / panel: faint inner fill, a soft glow pass and a crisp stroke. Square
    /// right-angle corners by default — set <paramref name="cornerRadius"/> for rounded.
    /// </summary>
    public static void WireBox(SKCanvas canvas, SKRect rect, SKColor color,
        float stroke = 1.6f, byte lineAlpha = 230, byte fillAlpha = 0,
        bool glow = false, float cornerTicks = 0f, float cornerRadius = 0f)
    {
        // A box half a pixel or thinner in either direction draws nothing, not even its corner
        // ticks.
        if (rect.Width <= 0.5f || rect.Height <= 0.5f)
        {
            return;
        }

        // The default fillAlpha of 0 skips the fill, leaving a pure outline.
        if (fillAlpha > 0)
        {
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(color, fillAlpha) };
            // The same radius test is repeated for the fill, halo and stroke so all three passes
            // keep one shape; a radius of 0.5 or less means square corners.
            if (cornerRadius > 0.5f)
            {
                canvas.DrawRoundRect(rect, cornerRadius, cornerRadius, fill);
            }
            else
            {
                canvas.DrawRect(rect, fill);
            }
        }

        if (glow)
        {
            // Halo is four times the stroke width at 18% of lineAlpha (230 gives 41), blurred by
            // 2.2 times the stroke.
            using var halo = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = stroke * 4f,
                Color = StoryStyle.Alpha(color, (byte)(lineAlpha * 0.18f)),
                ImageFilter = SKImageFilter.CreateBlur(stroke * 2.2f, stroke * 2.2f)
            };
            if (cornerRadius > 0.5f)
            {
                canvas.DrawRoundRect(rect, cornerRadius, cornerRadius, halo);
            }
            else
            {
                canvas.DrawRect(rect, halo);
            }
        }

        // The crisp outline is drawn last, over the fill and halo.
        using var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = stroke, Color = StoryStyle.Alpha(color, lineAlpha) };
        if (cornerRadius > 0.5f)
        {
            canvas.DrawRoundRect(rect, cornerRadius, cornerRadius, line);
        }
        else
        {
            canvas.DrawRect(rect, line);
        }

        if (cornerTicks > 0.5f)
        {
            // Ticks are 0.6 px heavier than the outline and use the same alpha. They follow the
            // rectangle's sharp corners, even when the outline itself is rounded.
            CornerTicks(canvas, rect, color, cornerTicks, stroke + 0.6f, lineAlpha);
        }
    }

    /// <summary>
    /// Named-argument form: <paramref name="fill"/> false leaves the box outline only (fillAlpha
    /// is ignored), <paramref name="radius"/> rounds the corners and <paramref name="pad"/> grows
    /// the box outward on every side. The three come last in this order so that positional calls
    /// (glow, cornerTicks, cornerRadius) still reach the method above.
    /// </summary>
    public static void WireBox(SKCanvas canvas, SKRect rect, SKColor color,
        float stroke, byte lineAlpha, byte fillAlpha, float radius, float pad, bool fill)
        => WireBox(canvas, SKRect.Inflate(rect, pad, pad), color, stroke, lineAlpha, fill ? fillAlpha : (byte)0, cornerRadius: radius);

    /// <summary>L-shaped brackets on each corner — the "locked on" look.</summary>
    public static void CornerTicks(SKCanvas canvas, SKRect rect, SKColor color, float len, float stroke = 2f, byte alpha = 220)
    {
        // Butt caps keep each arm exactly l long, so it starts at the corner point without
        // sticking out beyond it.
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = stroke, StrokeCap = SKStrokeCap.Butt, Color = StoryStyle.Alpha(color, alpha) };
        // Arm length is capped at 40% of the shorter side so facing brackets never meet. For
        // example, len 20 on a 30×100 rect gives min(20, 12) = 12.
        var l = Math.Min(len, Math.Min(rect.Width, rect.Height) * 0.4f);
        // top-left
        canvas.DrawLine(rect.Left, rect.Top, rect.Left + l, rect.Top, paint);
        canvas.DrawLine(rect.Left, rect.Top, rect.Left, rect.Top + l, paint);
        // top-right
        canvas.DrawLine(rect.Right, rect.Top, rect.Right - l, rect.Top, paint);
        canvas.DrawLine(rect.Right, rect.Top, rect.Right, rect.Top + l, paint);
        // bottom-left
        canvas.DrawLine(rect.Left, rect.Bottom, rect.Left + l, rect.Bottom, paint);
        canvas.DrawLine(rect.Left, rect.Bottom, rect.Left, rect.Bottom - l, paint);
        // bottom-right
        canvas.DrawLine(rect.Right, rect.Bottom, rect.Right - l, rect.Bottom, paint);
        canvas.DrawLine(rect.Right, rect.Bottom, rect.Right, rect.Bottom - l, paint);
    }

    /// <summary>Nested concentric corner-bracket tiers, each inset by <paramref name="step"/>
    /// and fading by 70 alpha per tier.</summary>
    public static void CornerRings(SKCanvas canvas, SKRect rect, SKColor color, int layers, float step, float len, float stroke, byte alpha)
    {
        // Tier k is inset by step·k on every side, so tier 0 is the rectangle itself.
        for (int k = 0; k < layers; k++)
        {
            var inset = SKRect.Inflate(rect, -step * k, -step * k);
            // Stop as soon as the inset rectangle has collapsed; deeper tiers would only be
            // smaller still.
            if (inset.Width <= 0 || inset.Height <= 0)
            {
                break;
            }

            // The subtraction is done in int and clamped before the cast, so the alpha never
            // wraps: 220 gives 220, 150, 80, 10, 0. CornerTicks also re-applies its 40% arm cap on
            // every smaller tier.
            CornerTicks(canvas, inset, color, len, stroke, (byte)Math.Max(0, alpha - k * 70));
        }
    }

    /// <summary>Solid triangular arrowhead ending at <paramref name="tip"/>, pointing along (dx,dy).</summary>
    public static void ArrowHead(SKCanvas canvas, SKPoint tip, float dx, float dy, float size, SKColor color, byte alpha = 230)
    {
        // Only the direction of (dx, dy) matters, because it is normalised below, so a vector of
        // any length works.
        var len = (float)Math.Sqrt(dx * dx + dy * dy);
        // A zero-length direction has no orientation, so nothing is drawn rather than dividing by
        // zero.
        if (len < 0.0001f)
        {
            return;
        }

        var ux = dx / len;
        var uy = dy / len;
        // perpendicular
        var px = -uy;
        // (px, py) is the unit direction turned 90 degrees; it spreads the two base corners
        // sideways.
        var py = ux;
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(color, alpha) };
        using var path = new SKPath();
        path.MoveTo(tip);
        // The base corners sit size back from the tip and ±0.52·size sideways, so the base is
        // 1.04·size wide. For example, tip (100,100), direction (1,0) and size 10 give (90,105.2)
        // and (90,94.8).
        path.LineTo(tip.X - ux * size + px * size * 0.52f, tip.Y - uy * size + py * size * 0.52f);
        path.LineTo(tip.X - ux * size - px * size * 0.52f, tip.Y - uy * size - py * size * 0.52f);
        path.Close();
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Curved, dashed connector between two points — a quadratic bend controlled by
    /// <paramref name="bend"/>, arrowed at the target end, optionally glowing.
    /// </summary>
    public static void Connector(SKCanvas canvas, SKPoint from, SKPoint to, SKColor color,
        float bend = 0.3f, float stroke = 1.4f, byte alpha = 190, bool arrow = true, bool glow = false)
    {
        // The control point is the midpoint pushed along the perpendicular (−dy, dx) scaled by
        // bend. From (0,0) to (100,0) with bend 0.3, ctrl is (50,30), below the line on a y-down
        // canvas. Bend 0 gives a straight line, and a negative bend curves to the other side.
        var midX = (from.X + to.X) / 2f;
        var midY = (from.Y + to.Y) / 2f;
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        // bend the middle sideways to avoid a dead straight line
        var ctrl = new SKPoint(midX - dy * bend, midY + dx * bend);
        using var path = new SKPath();
        path.MoveTo(from);
        path.QuadTo(ctrl, to);
        // Dash length and gap are both 3.4 times the stroke, about 4.8 px at the default 1.4.
        using var lineP = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = stroke,
            StrokeCap = SKStrokeCap.Round,
            Color = StoryStyle.Alpha(color, alpha),
            PathEffect = Dash(stroke * 3.4f, stroke * 3.4f)
        };
        if (glow)
        {
            // Halo at 14% of the line alpha, four times as wide, blurred by 2.2 times the stroke.
            using var halo = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = stroke * 4f,
                Color = StoryStyle.Alpha(color, (byte)(alpha * 0.14f)),
                ImageFilter = SKImageFilter.CreateBlur(stroke * 2.2f, stroke * 2.2f)
            };
            canvas.DrawPath(path, halo);
        }
        canvas.DrawPath(path, lineP);
        if (arrow)
        {
            // Control-to-target is the curve's tangent at its end, so the head follows the bend.
            // Its size is 5.2 times the stroke (7.28 at default). When from equals to, ctrl equals
            // to as well, and ArrowHead draws nothing.
            ArrowHead(canvas, to, to.X - ctrl.X, to.Y - ctrl.Y, stroke * 5.2f, color, alpha);
        }
    }

    /// <summary>Right-angle elbow: from → vertical → horizontal → vertical → to.</summary>
    public static void Elbow(SKCanvas canvas, SKPoint from, SKPoint to, SKColor color,
        float stroke = 1.4f, byte alpha = 200, float midY = float.NaN)
    {
        // NaN is the "not given" sentinel: the horizontal run then sits halfway between the two y
        // values. Any real midY is used as is.
        var y = float.IsNaN(midY) ? (from.Y + to.Y) / 2f : midY;
        var p1 = new SKPoint(from.X, y);
        var p2 = new SKPoint(to.X, y);
        // Three plain Line calls; their round caps fill the two right-angle joints.
        Line(canvas, from, p1, color, stroke, alpha);
        Line(canvas, p1, p2, color, stroke, alpha);
        Line(canvas, p2, to, color, stroke, alpha);
    }

    /// <summary>
    /// Halftone dot grid filling a rectangle — screentone texture. Alpha optionally eases
    /// with depth.
    /// </summary>
    public static void HalftoneRect(SKCanvas canvas, SKRect rect, SKColor color,
        float gap = 9f, float radius = 1.6f, byte maxAlpha = 130, bool fadeDown = true)
    {
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        // Cells are counted with Ceiling, and the inclusive loops stop at the first point past the
        // edge. Dots therefore start on the top-left corner and never pass right or bottom. For
        // example, width 40 with gap 9 places dots at x offsets 0, 9, 18, 27 and 36.
        var cols = (int)Math.Ceiling(rect.Width / gap);
        var rows = (int)Math.Ceiling(rect.Height / gap);
        for (int row = 0; row <= rows; row++)
        {
            var y = rect.Top + row * gap;
            if (y > rect.Bottom)
            {
                break;
            }
            // t runs from 0 on the top row to 1 when row equals rows; a zero-height rect gives
            // rows 0, so t is taken as 1.
            var t = rows <= 0 ? 1f : row / (float)rows;
            // With fadeDown, alpha falls linearly to 15% of maxAlpha at t = 1: 130 at the top, 19
            // at the bottom.
            var a = fadeDown ? (byte)(maxAlpha * (1f - t * 0.85f)) : maxAlpha;
            // Rows whose alpha drops below 6 are skipped entirely.
            if (a < 6)
            {
                continue;
            }
            // Alpha depends only on the row, so the colour is set once per row.
            paint.Color = StoryStyle.Alpha(color, a);
            for (int col = 0; col <= cols; col++)
            {
                var x = rect.Left + col * gap;
                if (x > rect.Right)
                {
                    break;
                }
                canvas.DrawCircle(x, y, radius, paint);
            }
        }
    }

    /// <summary>
    /// Halftone disc: dots clipped to a circle, alpha and size falling off toward the top and
    /// bottom rim. Dots whose angle from the centre is below -<paramref name="openAngle"/>
    /// (radians) are left out, opening a gap in the upper part of the disc.
    /// </summary>
    public static void HalftoneDisc(SKCanvas canvas, SKPoint center, float radius, SKColor color,
        float gap = 8f, float dotR = 1.5f, byte maxAlpha = 210, float openAngle = 1.4f)
    {
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        // Rows are scanned from the top of the disc down in gap steps; the last row lands wherever
        // the step leaves it, at or above +radius.
        for (var dyy = -radius; dyy <= radius; dyy += gap)
        {
            var u = dyy / radius;
            // half is the chord half-width at this row: radius·√(1−u²). For radius 40 and dyy −32,
            // u is −0.8 and half is 24.
            var half = (float)Math.Sqrt(Math.Max(0f, 1f - u * u)) * radius;
            // Near the top and bottom rim the chord is under a pixel, and those rows are skipped.
            if (half < 1f)
            {
                continue;
            }
            // denser and larger in the middle, thinner toward top/bottom rim
            var density = 0.55f + 0.45f * (float)Math.Sqrt(Math.Max(0f, 1f - u * u));
            // density runs from 1 on the centre row to 0.55 at the rim. At maxAlpha 210 that gives
            // alpha 210 at the centre and about 167 at the rim, and dot radius from dotR down to
            // 0.55·dotR.
            var a = (byte)(maxAlpha * (0.55f + 0.45f * density));
            paint.Color = StoryStyle.Alpha(color, a);
            // Atan2 gives angles in [−π, π], and on a y-down canvas negative angles lie above the
            // centre. Dropping angles below −openAngle removes a wedge from due left (−π) up
            // through straight up (−π/2). At the default 1.4 rad it ends just right of vertical.
            // An openAngle above π removes nothing.
            for (var dxx = -half; dxx <= half; dxx += gap)
            {
                // skip dots that fall inside the open gap
                if ((float)Math.Atan2(dyy, dxx) < -openAngle)
                {
                    continue;
                }
                canvas.DrawCircle(center.X + dxx, center.Y + dyy, dotR * density, paint);
            }
        }
    }

    /// <summary>Thin outline circle (bezel, crosshair ring).</summary>
    public static void DiscOutline(SKCanvas canvas, SKPoint center, float radius, SKColor color,
        float stroke = 1.2f, byte alpha = 120)
    {
        // Plain stroked circle; the stroke is centred on radius, so it spreads half its width
        // inward and half outward.
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = stroke, Color = StoryStyle.Alpha(color, alpha) };
        canvas.DrawCircle(center, radius, paint);
    }

    /// <summary>
    /// Seeded random dot field: a grid of dots where roughly a third are skipped and the rest
    /// vary in alpha and size. An optional circular hole around (<paramref name="skipCenterX"/>,
    /// area mid-height) is left empty.
    /// </summary>
    public static void DotField(SKCanvas canvas, SKRect area, SKColor color, float gap, float dotR,
        byte alpha, float skipCenterX = float.NaN, float skipRadius = 0f, uint seed = 7u)
    {
        // A fresh generator is built from seed on every call, so no generator state carries over
        // between calls.
        var rng = new StoryCanvas.Rng(seed);
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        for (var yy = area.Top; yy <= area.Bottom; yy += gap)
        {
            for (var xx = area.Left; xx <= area.Right; xx += gap)
            {
                // The hole is tested only when skipCenterX is given; its centre is (skipCenterX,
                // area.MidY). The strict comparison keeps dots lying exactly on the radius.
                if (!float.IsNaN(skipCenterX))
                {
                    var sx = xx - skipCenterX;
                    var sy = yy - area.MidY;
                    if (sx * sx + sy * sy < skipRadius * skipRadius)
                    {
                        continue;
                    }
                }
                // One draw per grid point outside the hole sets skipping, alpha and size together,
                // so bigger dots are also brighter. Points inside the hole draw no value, so
                // resizing the hole shifts the pattern everywhere after it.
                var coin = rng.Next();
                if (coin < 0.35)
                {
                    continue;
                }
                // For coin c, alpha is alpha·(0.4+0.6c) and radius is dotR·(0.7+0.5c). For
                // example, c = 0.5 gives 70% alpha and 95% of dotR.
                var a = (byte)(alpha * (0.4 + coin * 0.6));
                paint.Color = StoryStyle.Alpha(color, a);
                canvas.DrawCircle(xx, yy, dotR * (float)(0.7 + coin * 0.5), paint);
            }
        }
    }

    /// <summary>Parallel thin hatch lines clipped to a path (iso panel faces, cutaway sections).</summary>
    public static void HatchPath(SKCanvas canvas, SKPath clip, SKColor color,
        float gap = 9f, float stroke = 1.2f, byte alpha = 150, float angleDeg = 45f)
    {
        // Empty bounds return before Save, so the Save/Restore pair below stays balanced.
        var b = clip.Bounds;
        if (b.Width <= 0 || b.Height <= 0)
        {
            return;
        }
        // The clip is scoped by Save/Restore so it does not affect later drawing on the same
        // canvas; the clip is anti-aliased.
        canvas.Save();
        canvas.ClipPath(clip, SKClipOperation.Intersect, true);
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = stroke, Color = StoryStyle.Alpha(color, alpha) };
        // Each line starts on the top edge's line, offset by off from the left, and runs span long
        // at angleDeg; positive angles slope down to the right on a y-down canvas. The clip trims
        // whatever falls outside the path.
        var span = b.Width + b.Height;
        var rad = angleDeg * (float)Math.PI / 180f;
        var cos = (float)Math.Cos(rad);
        var sin = (float)Math.Sin(rad);
        // gap is measured horizontally along the top edge, so the perpendicular spacing is
        // gap·sin(angle): 9 at 45 degrees gives about 6.4 px between lines.
        for (var off = -span; off <= span; off += gap)
        {
            var p1 = new SKPoint(b.Left + off, b.Top);
            var p2 = new SKPoint(b.Left + off + cos * span, b.Top + sin * span);
            canvas.DrawLine(p1, p2, paint);
        }
        canvas.Restore();
    }

    /// <summary>
    /// Zig-zag sawtooth polyline from→to (tone waves, heartbeat rows). Teeth alternate between
    /// full height on one side and a third of it on the other.
    /// </summary>
    public static void Sawtooth(SKCanvas canvas, SKPoint from, SKPoint to, SKColor color,
        float toothWidth, float toothHeight, float stroke = 1.2f, byte alpha = 210)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var len = (float)Math.Sqrt(dx * dx + dy * dy);
        // Segments shorter than a pixel draw nothing.
        if (len < 1f)
        {
            return;
        }
        var ux = dx / len;
        var uy = dy / len;
        var px = -uy;
        var py = ux;
        using var path = new SKPath();
        path.MoveTo(from);
        // The step is held to at least 2 px, which bounds the vertex count at roughly len/2.
        var step = Math.Max(2f, toothWidth);
        var up = true;
        // Teeth fall at each step strictly before the end, then the path joins to to. For example,
        // len 50 with step 10 gives vertices at 10, 20, 30 and 40.
        for (var d = step; d < len; d += step)
        {
            var base_ = new SKPoint(from.X + ux * d, from.Y + uy * d);
            // Heights alternate between +toothHeight and −0.35·toothHeight along the
            // perpendicular. For a left-to-right run on a y-down canvas the perpendicular is
            // (0,1), so the tall teeth point down.
            var h = up ? toothHeight : -toothHeight * 0.35f;
            path.LineTo(base_.X + px * h, base_.Y + py * h);
            up = !up;
        }
        path.LineTo(to);
        // Miter joins keep the tooth tips sharp instead of rounding them off.
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = stroke, StrokeJoin = SKStrokeJoin.Miter, Color = StoryStyle.Alpha(color, alpha) };
        canvas.DrawPath(path, paint);
    }

    /// <summary>Ring / arc stroke — progress arcs, orbit guides, measurement rings.</summary>
    public static void Ring(SKCanvas canvas, SKPoint center, float radius, float width, SKColor color,
        float startDeg = -90f, float sweepDeg = 360f, byte alpha = 220, bool glow = false, bool round = true)
    {
        // AddArc angles are measured in degrees clockwise from three o'clock on this y-down
        // canvas, so the default −90 starts at twelve o'clock.
        var rect = new SKRect(center.X - radius, center.Y - radius, center.X + radius, center.Y + radius);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = width,
            Color = StoryStyle.Alpha(color, alpha)
        };
        // Round caps soften the two ends of a partial arc; Butt ends it exactly at the start and
        // sweep angles.
        paint.StrokeCap = round ? SKStrokeCap.Round : SKStrokeCap.Butt;
        if (glow)
        {
            // Halo at 3.6 times the width and 22% alpha, blurred by 1.6 times the width, drawn on
            // its own copy of the arc before the crisp pass.
            using var halo = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = width * 3.6f,
                Color = StoryStyle.Alpha(color, (byte)(alpha * 0.22f)),
                ImageFilter = SKImageFilter.CreateBlur(width * 1.6f, width * 1.6f)
            };
            using var hp = new SKPath();
            hp.AddArc(rect, startDeg, sweepDeg);
            canvas.DrawPath(hp, halo);
        }
        using var path = new SKPath();
        path.AddArc(rect, startDeg, sweepDeg);
        canvas.DrawPath(path, paint);
    }

    /// <summary>Evenly spaced radial ticks along the outside of a circle (measuring-instrument ring).</summary>
    public static void TickRing(SKCanvas canvas, SKPoint center, float radius, int count, float len,
        SKColor color, float startDeg = 180f, float endDeg = 360f, byte alpha = 200, float stroke = 1.2f)
    {
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = stroke, Color = StoryStyle.Alpha(color, alpha) };
        // The inclusive loop draws count+1 ticks, so both the start and end angles get one. The
        // default 180 to 360 covers the upper half on a y-down canvas.
        for (int i = 0; i <= count; i++)
        {
            // Spacing is (end−start)/count; count 10 over 180 degrees puts a tick every 18
            // degrees.
            var deg = startDeg + (endDeg - startDeg) * i / count;
            var rad = deg * (float)Math.PI / 180f;
            var cos = (float)Math.Cos(rad);
            var sin = (float)Math.Sin(rad);
            // Every fifth tick (i = 0, 5, 10…) is major and full length; the others are 55% of
            // len. Each tick runs outward from radius to radius + its length.
            var major = i % 5 == 0;
            var l = major ? len : len * 0.55f;
            canvas.DrawLine(new SKPoint(center.X + cos * radius, center.Y + sin * radius),
                new SKPoint(center.X + cos * (radius + l), center.Y + sin * (radius + l)), paint);
        }
    }

    /// <summary>Straight axis with an optional arrow end (instrument axis, measure line).</summary>
    public static void Axis(SKCanvas canvas, SKPoint from, SKPoint to, SKColor color,
        float stroke = 1.2f, byte alpha = 170, bool arrow = true)
    {
        Line(canvas, from, to, color, stroke, alpha);
        if (arrow)
        {
            // The head is six times the stroke (7.2 at default) and points from→to. Its tip sits
            // on the line's end, so it covers the rounded cap.
            ArrowHead(canvas, to, to.X - from.X, to.Y - from.Y, stroke * 6f, color, alpha);
        }
    }

    /// <summary>Width of <paramref name="text"/> when each glyph carries extra advance (wide tracking).</summary>
    public static float SpacedWidth(string text, SKFont font, float extra)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0f;
        }
        // Each char is measured on its own and followed by extra, then the trailing extra is
        // removed. For chars 7 and 8 wide with extra 3, the result is 7+3+8+3−3 = 18. The result
        // is floored at 0.
        float w = 0f;
        foreach (var ch in text)
        {
            w += font.MeasureText(ch.ToString()) + extra;
        }
        return Math.Max(0f, w - extra);
    }

    /// <summary>
    /// Draws <paramref name="text"/> one glyph at a time with <paramref name="extra"/> px of added
    /// advance — the wide-tracked caption look. Easy to centre via <see cref="SpacedWidth"/>.
    /// </summary>
    public static void SpacedLeft(SKCanvas canvas, string text, float x, float baseline,
        SKFont font, SKPaint paint, float extra)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        float cx = x;
        foreach (var ch in text)
        {
            var s = ch.ToString();
            canvas.DrawText(s, cx, baseline, font, paint);
            // The advance is the same per-char measure plus extra that SpacedWidth sums, so the
            // measured width and the drawn text agree.
            cx += font.MeasureText(s) + extra;
        }
    }

    /// <summary>
    /// Starts the run at centerX minus half of SpacedWidth, so the tracked text is centred on
    /// centerX.
    /// </summary>
    public static void SpacedCenter(SKCanvas canvas, string text, float centerX, float baseline,
        SKFont font, SKPaint paint, float extra)
    {
        var w = SpacedWidth(text, font, extra);
        SpacedLeft(canvas, text, centerX - w / 2f, baseline, font, paint, extra);
    }

    /// <summary>
    /// Starts at rightX minus the full SpacedWidth; since the trailing extra is excluded, the last
    /// glyph ends at rightX.
    /// </summary>
    public static void SpacedRight(SKCanvas canvas, string text, float rightX, float baseline,
        SKFont font, SKPaint paint, float extra)
    {
        var w = SpacedWidth(text, font, extra);
        SpacedLeft(canvas, text, rightX - w, baseline, font, paint, extra);
    }

    /// <summary>
    /// Vertical inscription: top-to-bottom glyphs, each horizontally centred on <paramref name="x"/>,
    /// one <c>font.Size * gap</c> step apart.
    /// </summary>
    public static void VerticalText(SKCanvas canvas, string text, float x, float topY,
        SKFont font, SKPaint paint, float gap = 1.1f)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        // The first baseline sits 0.86·size below topY so the glyph tops land near topY. At size
        // 20 with gap 1.1, baselines fall at topY+17.2, 39.2 and 61.2.
        var baseline = topY + font.Size * 0.86f;
        foreach (var ch in text)
        {
            var s = ch.ToString();
            // Each char is measured separately so every glyph, narrow or wide, is centred on x.
            var w = font.MeasureText(s);
            canvas.DrawText(s, x - w / 2f, baseline, font, paint);
            baseline += font.Size * gap;
        }
    }

    /// <summary>
    /// Outline-only text (“wire type”), centred on <paramref name="centerX"/>, with an optional
    /// glow-blurred stroke pass behind it.
    /// </summary>
    public static void StrokeText(SKCanvas canvas, string text, float centerX, float baseline,
        SKFont font, SKColor color, float stroke, byte alpha = 235, bool glow = false)
    {
        // Centring measures the whole string once, so the halo and the outline share the same x.
        var x = centerX - font.MeasureText(text) / 2f;
        if (glow)
        {
            // Halo at 3.4 times the stroke and 20% alpha, blurred by twice the stroke, drawn
            // before the outline.
            using var halo = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = stroke * 3.4f,
                Color = StoryStyle.Alpha(color, (byte)(alpha * 0.2f)),
                ImageFilter = SKImageFilter.CreateBlur(stroke * 2f, stroke * 2f)
            };
            canvas.DrawText(text, x, baseline, font, halo);
        }
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = stroke,
            Color = StoryStyle.Alpha(color, alpha)
        };
        canvas.DrawText(text, x, baseline, font, paint);
    }

    /// <summary>
    /// Largest size (≤ base, never below 6) at which <paramref name="text"/> fits within
    /// <paramref name="maxWidth"/>. Measurement only.
    /// </summary>
    public static float FitSize(string text, SKTypeface typeface, float size, float maxWidth, bool bold = true)
    {
        // Embolden matches the measurement to bold rendering, since bold glyphs measure wider.
        using var font = new SKFont(typeface, size) { Embolden = bold };
        var measured = font.MeasureText(text);
        // Text that already fits, or measures zero (such as an empty string), keeps the base size.
        if (measured <= maxWidth || measured <= 0f)
        {
            return size;
        }
        // Shrinks in proportion to the overflow: size 24, measured 300 and max 200 give 16. The
        // floor of 6 means very long text can still overflow.
        return Math.Max(6f, size * maxWidth / measured);
    }

    /// <summary>Convenience: build a closed polygon from points.</summary>
    public static SKPath Polygon(IReadOnlyList<SKPoint> points)
    {
        // The caller owns and disposes the returned path; an empty list yields an empty path.
        var path = new SKPath();
        if (points.Count == 0)
        {
            return path;
        }
        // Points are joined in the given order and closed back to the first, so callers must list
        // corners around the outline.
        path.MoveTo(points[0]);
        for (int i = 1; i < points.Count; i++)
        {
            path.LineTo(points[i]);
        }
        path.Close();
        return path;
    }

    /// <summary>Closed polygon from separate points.</summary>
    public static SKPath Polygon(params SKPoint[] points) => Polygon((IReadOnlyList<SKPoint>)points);

    /// <summary>
    /// Four-corner shorthand for Polygon; corners must be given in order around the quad.
    /// </summary>
    public static SKPath Quad(SKPoint a, SKPoint b, SKPoint c, SKPoint d) => Polygon(new[] { a, b, c, d });

    // ---------------------------------------------------------------------
    // 2.5D isometric volumes.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Wired isometric box: top face, the two camera-facing sides, and silhouette edges.
    /// </summary>
    public static void IsoWireBox(SKCanvas canvas, float cx, float baseY, float halfSize, float height,
        SKColor color, float stroke = 1.5f, byte alpha = 215, byte fillAlpha = 0)
    {
        // P maps box coordinates (x and y in −1..1, z in pixels of height) to the screen. Corner
        // (1,1,0) lands at (cx, baseY+halfSize), the nearest bottom corner, and (−1,−1,0) at (cx,
        // baseY−halfSize). With halfSize 20, (1,−1,0) lands at (cx+34.64, baseY).
        SKPoint P(float x, float y, float z) => new(cx + (x - y) * StoryCanvas.IsoCos * halfSize, baseY + (x + y) * 0.5f * halfSize - z);
        // Boxes with height or halfSize of 0.6 px or less draw nothing.
        if (height <= 0.6f || halfSize <= 0.6f)
        {
            return;
        }
        using var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = stroke, StrokeJoin = SKStrokeJoin.Round, Color = StoryStyle.Alpha(color, alpha) };
        // One fill paint is reused with its colour changed per face: sides at 55% and 30% of
        // fillAlpha and the top at 85%, so the three faces differ in tone.
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(color, fillAlpha) };
        // The two camera-facing sides first, then the top.
        using (var right = Polygon(new[] { P(-1, 1, 0), P(-1, 1, height), P(1, 1, height), P(1, 1, 0) }))
        using (var front = Polygon(new[] { P(1, 1, 0), P(1, 1, height), P(1, -1, height), P(1, -1, 0) }))
        {
            // Each side is filled before it is outlined, and the top is drawn after both sides, so
            // its fill and outline lie over the side edges.
            if (fillAlpha > 0)
            {
                fill.Color = StoryStyle.Alpha(color, (byte)(fillAlpha * 0.55f));
                canvas.DrawPath(right, fill);
                fill.Color = StoryStyle.Alpha(color, (byte)(fillAlpha * 0.3f));
                canvas.DrawPath(front, fill);
            }
            canvas.DrawPath(right, line);
            canvas.DrawPath(front, line);
        }
        using (var top = Polygon(new[] { P(-1, -1, height), P(1, -1, height), P(1, 1, height), P(-1, 1, height) }))
        {
            if (fillAlpha > 0)
            {
                fill.Color = StoryStyle.Alpha(color, (byte)(fillAlpha * 0.85f));
                canvas.DrawPath(top, fill);
            }
            canvas.DrawPath(top, line);
        }
    }

    /// <summary>
    /// Capsule shape: a rectangle with rounded top corners (radius <paramref name="topRadius"/>,
    /// clamped to half the smaller side) and a flat bottom, filled with a diagonal gradient of
    /// <paramref name="color"/>, plus a short lip line near the top in <paramref name="topColor"/>.
    /// </summary>
    public static void Capsule(SKCanvas canvas, SKRect rect, SKColor color,
        float topRadius, SKColor topColor, byte fillAlpha = 235, float stroke = 1.2f,
        byte lineAlpha = 200)
    {
        if (rect.Width <= 0.5f || rect.Height <= 0.5f)
        {
            return;
        }
        // The gradient runs from the bottom-left corner at 55% of fillAlpha to the top-right at
        // full fillAlpha, clamped outside that line.
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        // Shade bottom-left (lighter) → top-right (full alpha).
        fill.Shader = SKShader.CreateLinearGradient(
            new SKPoint(rect.Left, rect.Bottom), new SKPoint(rect.Right, rect.Top),
            new[]
            {
                StoryStyle.Alpha(color, (byte)(fillAlpha * 0.55f)),
                StoryStyle.Alpha(color, fillAlpha),
            },
            null, SKShaderTileMode.Clamp);
        // The radius is capped at half the shorter side. For example, width 20, height 60 and
        // topRadius 15 give 10, a full semicircular top.
        var r = Math.Min(topRadius, Math.Min(rect.Width, rect.Height) / 2f);
        using var path = new SKPath();
        path.MoveTo(rect.Left, rect.Bottom);
        path.LineTo(rect.Left, rect.Top + r);
        // Quarter arc from 180 degrees (left) sweeping 90 to the top. With forceMoveTo false it
        // joins the previous point with a line, keeping one closed outline.
        path.ArcTo(new SKRect(rect.Left, rect.Top, rect.Left + r * 2, rect.Top + r * 2), 180f, 90f, false);
        path.LineTo(rect.Right - r, rect.Top);
        // Mirror quarter arc from 270 degrees (top) sweeping to the right side, before the flat
        // drop to the bottom.
        path.ArcTo(new SKRect(rect.Right - r * 2, rect.Top, rect.Right, rect.Top + r * 2), 270f, 90f, false);
        path.LineTo(rect.Right, rect.Bottom);
        path.Close();
        canvas.DrawPath(path, fill);
        fill.Shader = null;
        // The lip — a short line near the top, in the cap colour.
        if (rect.Height > 6f)
        {
            // The lip is drawn only on capsules taller than 6 px. Its width is 10% of the rect
            // width (at least 1 px), and its alpha is fixed at 200. It spans the middle 52% of the
            // width at 0.55·r below the top.
            using var lip = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
                StrokeWidth = Math.Max(1f, rect.Width * 0.1f), StrokeCap = SKStrokeCap.Round,
                Color = StoryStyle.Alpha(topColor, 200) };
            canvas.DrawLine(rect.Left + rect.Width * 0.24f, rect.Top + r * 0.55f,
                rect.Right - rect.Width * 0.24f, rect.Top + r * 0.55f, lip);
        }
    }
}
