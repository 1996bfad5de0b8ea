/*
 * Static drawing helpers for story frames; they work on an SKCanvas passed in by the caller and
 * hold no state of their own. Timing helpers map a frame time to a 0–1 progress, and easing curves
 * reshape it. The backdrop routine layers gradient, glow, stars, grid, grain and vignette from a
 * StoryStyle and a StoryAssets. Further groups draw isometric boxes, glowing strokes and dots,
 * measure, trim and wrap text, and build and partially reveal smoothed paths. Rng supplies the
 * repeatable random numbers used to build the assets.
 */
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>
/// Painting primitives for the data-panel mode.
///
/// Isometric projection uses cos(30°) = 0.866 on the x axis and 0.5 on the
/// y axis, rather than the 2:1 “game” projection, which makes every box look
/// more squat.
/// </summary>
public static class StoryCanvas
{
    /// <summary>cos(30°)</summary>
    public const float IsoCos = 0.8660254f;

    /// <summary>
    /// Clamps to the closed range 0 to 1; NaN passes through unchanged because both comparisons are
    /// false.
    /// </summary>
    public static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    /// <summary>
    /// Local progress of a segment that begins at start and lasts dur: t = 1.5, start = 1, dur = 2
    /// gives 0.25. A zero or negative duration turns it into a step that jumps from 0 to 1 at
    /// start.
    /// </summary>
    public static double Seg(double t, double start, double dur) =>
        dur <= 0 ? (t >= start ? 1 : 0) : Clamp01((t - start) / dur);

    public static double EaseOutCubic(double x) => 1 - Math.Pow(1 - x, 3);

    /// <summary>
    /// Accelerates through the first half and decelerates through the second; x = 0.25 gives 0.0625
    /// and x = 0.5 gives exactly 0.5.
    /// </summary>
    public static double EaseInOutCubic(double x) =>
        x < 0.5 ? 4 * x * x * x : 1 - Math.Pow(-2 * x + 2, 3) / 2;

    /// <summary>
    /// Back-ease-out. Overshoots the target by a few percent and settles — this
    /// is the “bouncy” curve that makes a bar grow with intent rather than just
    /// stopping.
    /// </summary>
    public static double EaseOutBack(double x, double overshoot = 1.4)
    {
        // With the default overshoot of 1.4 the curve runs from 0 at x = 0 to 1 at x = 1 and rises
        // above 1 on the way; x = 0.8 gives about 1.037.
        var c1 = overshoot + 1.0;
        return 1 + c1 * Math.Pow(x - 1, 3) + overshoot * Math.Pow(x - 1, 2);
    }

    /// <summary>
    /// Gives about 0.969 at x = 0.5. The x &gt;= 1 branch returns exactly 1, which the formula
    /// alone never reaches.
    /// </summary>
    public static double EaseOutExpo(double x) =>
        x >= 1 ? 1 : 1 - Math.Pow(2, -10 * x);

    // ------------------------------------------------------------ backdrop

    /// <summary>
    /// Vertical base gradient, subtle radial glow, star dots, faint grid,
    /// paper grain, and vignette.
    /// </summary>
    public static void DrawBackground(SKCanvas canvas, SKRect full, StoryStyle style, StoryAssets assets)
    {
        // Each layer is painted over the whole rectangle and blends over the previous one, so
        // moving a block changes what covers what.
        using (var paint = new SKPaint())
        {
            paint.Shader = SKShader.CreateLinearGradient(
                new SKPoint(full.MidX, full.Top),
                new SKPoint(full.MidX, full.Bottom),
                [style.BgTop, style.BgBottom],
                null,
                SKShaderTileMode.Clamp);
            canvas.DrawRect(full, paint);
        }

        // A light palette gets a weaker glow than a dark one.
        var lightPalette = style.BgTop.Red + style.BgTop.Green + style.BgTop.Blue > 480;
        var glowCore = (byte)(lightPalette ? 62 : 120);
        var glowMid = (byte)(lightPalette ? 16 : 34);
        using (var paint = new SKPaint())
        {
            // The glow is centred 34% down the frame with a radius of 62% of the larger side,
            // 1190.4 pixels on a 1920×1080 canvas.
            paint.Shader = SKShader.CreateRadialGradient(
                new SKPoint(full.MidX, full.Top + full.Height * 0.34f),
                Math.Max(full.Width, full.Height) * 0.62f,
                [
                    StoryStyle.Alpha(style.BgGlow, glowCore),
                    StoryStyle.Alpha(style.BgGlow, glowMid),
                    StoryStyle.Alpha(style.BgGlow, 0)
                ],
                [0f, 0.45f, 1f],
                SKShaderTileMode.Clamp);
            canvas.DrawRect(full, paint);
        }

        if (style.Stars && assets.Stars.Count > 0)
        {
            DrawStars(canvas, assets, style);
        }

        if (style.Grid)
        {
            DrawGrid(canvas, full, style);
        }

        if (style.Grain && assets.GrainShader is not null)
        {
            using var paint = new SKPaint { Shader = assets.GrainShader, Color = SKColors.White };
            // The grain texture comes from the shared StoryAssets shader; an alpha of 16 keeps the
            // tiled overlay faint.
            paint.Color = new SKColor(255, 255, 255, 16);
            canvas.DrawRect(full, paint);
        }

        if (style.Vignette)
        {
            using var paint = new SKPaint();
            // The radius is 52% of the diagonal, about 1145 pixels at 1920×1080. The centre stays
            // clear up to 45% of it, and the rim darkens to an alpha of 170.
            paint.Shader = SKShader.CreateRadialGradient(
                new SKPoint(full.MidX, full.MidY),
                (float)Math.Sqrt(full.Width * full.Width + full.Height * full.Height) * 0.52f,
                [
                    new SKColor(0, 0, 0, 0),
                    new SKColor(0, 0, 0, 70),
                    new SKColor(0, 0, 0, 170)
                ],
                [0.45f, 0.78f, 1f],
                SKShaderTileMode.Clamp);
            canvas.DrawRect(full, paint);
        }
    }

    private static void DrawStars(SKCanvas canvas, StoryAssets assets, StoryStyle style)
    {
        using var paint = new SKPaint { IsAntialias = true };
        foreach (var star in assets.Stars)
        {
            // Each star is tinted with the style's ink color at the star's own alpha, so the stars
            // follow the palette while the asset list holds no colors.
            paint.Color = new SKColor(style.Ink.Red, style.Ink.Green, style.Ink.Blue, star.Alpha);
            canvas.DrawCircle(star.X, star.Y, star.Radius, paint);
        }
    }

    private static void DrawGrid(SKCanvas canvas, SKRect full, StoryStyle style)
    {
        using var paint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = true };
        paint.Color = StoryStyle.Alpha(style.Ink, 16);
        // The frame is split into 16 columns and 9 rows. On a 1920×1080 canvas both steps are 120
        // pixels, giving square cells, and the <= comparison also draws the edge lines.
        var vertical = full.Width / 16f;
        for (var x = full.Left; x <= full.Right; x += vertical)
        {
            canvas.DrawLine(x, full.Top, x, full.Bottom, paint);
        }
        var horizontal = full.Height / 9f;
        for (var y = full.Top; y <= full.Bottom; y += horizontal)
        {
            canvas.DrawLine(full.Left, y, full.Right, y, paint);
        }
    }

    // ------------------------------------------------- isometric geometry

    /// <summary>
    /// Axonometric box standing on the ground plane at (cx, baseY).
    ///
    /// Draws three faces back-to-front. All colors derive from one base color:
    /// the top is lightened and the side faces are darkened, so a single
    /// catalog color reads as a solid with three surfaces rather than three
    /// unrelated flat fills.
    /// </summary>
    public static void DrawIsoBox(
        SKCanvas canvas,
        float cx,
        float baseY,
        float halfSize,
        float height,
        SKColor baseColor,
        byte alpha = 255,
        bool topEdgeGlow = true)
    {
        // Boxes under half a pixel in height or footprint are skipped, so a bar at zero value
        // draws nothing, not even its top face.
        if (height <= 0.5f || halfSize <= 0.5f)
        {
            return;
        }

        // Maps box coordinates to screen points, with x and y between -1 and 1 across the
        // footprint and z in pixels upward. Corner (1, 1, 0) lands at (cx, baseY + halfSize), the
        // lowest point, and (1, -1, 0) lands at (cx + 1.732 × halfSize, baseY). The footprint is
        // therefore a diamond centred on (cx, baseY).
        SKPoint P(float x, float y, float z) =>
            new(cx + (x - y) * IsoCos * halfSize, baseY + (x + y) * 0.5f * halfSize - z);

        // Only lightness differs between faces: the top is brightest and one side far darker than
        // the other, so every box shows the same apparent light direction.
        var top = StoryStyle.Lighten(baseColor, 0.30f);
        var right = StoryStyle.Darken(baseColor, 0.04f);
        var left = StoryStyle.Darken(baseColor, 0.40f);

        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        // The rim runs at 55% of the face alpha, 140 when alpha is 255.
        using var rim = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.4f,
            Color = StoryStyle.Alpha(StoryStyle.Lighten(baseColor, 0.55f), (byte)(alpha * 0.55f))
        };

        // Front-left face.
        using (var path = new SKPath())
        {
            // The two side faces drawn are x = 1 and y = 1, the ones nearest the viewer; the faces
            // at x = -1 and y = -1 are never drawn.
            path.MoveTo(P(1, -1, 0));
            path.LineTo(P(1, -1, height));
            path.LineTo(P(1, 1, height));
            path.LineTo(P(1, 1, 0));
            path.Close();
            fill.Color = StoryStyle.Alpha(left, alpha);
            canvas.DrawPath(path, fill);
            canvas.DrawPath(path, rim);
        }

        // Front-right face.
        using (var path = new SKPath())
        {
            path.MoveTo(P(1, 1, 0));
            path.LineTo(P(1, 1, height));
            path.LineTo(P(-1, 1, height));
            path.LineTo(P(-1, 1, 0));
            path.Close();
            fill.Color = StoryStyle.Alpha(right, alpha);
            canvas.DrawPath(path, fill);
            canvas.DrawPath(path, rim);
        }

        // Top face.
        using (var path = new SKPath())
        {
            // The top face is drawn last so it covers the upper edges of both side faces; its
            // corners are the footprint lifted by height.
            path.MoveTo(P(1, 1, height));
            path.LineTo(P(1, -1, height));
            path.LineTo(P(-1, -1, height));
            path.LineTo(P(-1, 1, height));
            path.Close();
            fill.Color = StoryStyle.Alpha(top, alpha);

            // The glow belongs to the top face only.
            if (topEdgeGlow)
            {
                // A drop shadow with zero offset and an 8-pixel blur acts as a halo around the top
                // face, tinted with the top color at 55% of alpha.
                fill.ImageFilter = SKImageFilter.CreateDropShadow(
                    0, 0, 8, 8,
                    StoryStyle.Alpha(top, (byte)(alpha * 0.55f)));
            }

            canvas.DrawPath(path, fill);
            fill.ImageFilter = null;
        }
    }

    /// <summary>Thin glowing ground line under the diagram, fading out at both ends.</summary>
    public static void DrawIsoGround(SKCanvas canvas, float cx, float baseY, float halfWidth, StoryStyle style, byte alpha = 90)
    {
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        paint.Shader = SKShader.CreateLinearGradient(
            new SKPoint(cx - halfWidth, baseY),
            new SKPoint(cx + halfWidth, baseY),
            [StoryStyle.Alpha(style.Accent, 0), StoryStyle.Alpha(style.Accent, alpha), StoryStyle.Alpha(style.Accent, 0)],
            null,
            SKShaderTileMode.Clamp);
        // The strip is 3 pixels tall and centred on baseY. It fades from transparent at both ends
        // to the given alpha at cx.
        canvas.DrawRect(new SKRect(cx - halfWidth, baseY - 1.5f, cx + halfWidth, baseY + 1.5f), paint);
    }

    // ---------------------------------------------------------- line/glow

    /// <summary>
    /// Glow line: wide low-alpha halos underneath a crisp core, plus a blurred
    /// outer bloom. The halo is what makes lines read as "live" rather than as
    /// plotted data.
    /// </summary>
    public static void DrawGlowPath(SKCanvas canvas, SKPath path, SKColor color, float coreWidth = 2.6f, float intensity = 1f)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        };

        // Outer halo → inner halo → core.
        foreach (var (width, alpha) in new[]
        {
            (coreWidth * 6.5f, (byte)(28f * intensity)),
            (coreWidth * 3.0f, (byte)(70f * intensity)),
            (coreWidth, (byte)(235f * intensity))
        })
        {
            // Passes run widest first so the narrower, brighter strokes land on top. With
            // coreWidth 2.6 and intensity 1 they are 16.9 px at alpha 28, 7.8 px at 70 and 2.6 px
            // at 235; intensity scales all three alphas linearly.
            paint.StrokeWidth = width;
            paint.Color = StoryStyle.Alpha(color, alpha);
            canvas.DrawPath(path, paint);
        }

        // A blurred wide stroke adds the soft outer bloom.
        using var blurred = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = coreWidth * 10f,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            Color = StoryStyle.Alpha(color, (byte)(20f * intensity)),
            ImageFilter = SKImageFilter.CreateBlur(coreWidth * 4f, coreWidth * 4f)
        };
        // The bloom is drawn after the core and lies over it. At coreWidth 2.6 it is a 26 px
        // stroke blurred with a sigma of 10.4 at alpha 20.
        canvas.DrawPath(path, blurred);
    }

    public static void DrawGlowDot(SKCanvas canvas, SKPoint center, float radius, SKColor color)
    {
        using var halo = new SKPaint { IsAntialias = true };
        // The halo reaches 4.2 times the dot radius and is nearly opaque at the centre. It fades
        // to alpha 90 about a third of the way out and to nothing at the edge.
        halo.Shader = SKShader.CreateRadialGradient(
            center,
            radius * 4.2f,
            [StoryStyle.Alpha(color, 240), StoryStyle.Alpha(color, 90), StoryStyle.Alpha(color, 0)],
            [0f, 0.34f, 1f],
            SKShaderTileMode.Clamp);
        canvas.DrawCircle(center, radius * 4.2f, halo);

        using var core = new SKPaint { IsAntialias = true, Color = SKColors.White };
        // A white core of 0.85 times the radius is painted over the halo whatever the color, so
        // every dot has the same bright centre.
        canvas.DrawCircle(center, radius * 0.85f, core);
    }

    // ------------------------------------------------------------- text

    public static float TextWidth(string text, SKFont font) => font.MeasureText(text);

    /// <summary>
    /// Left-aligned at (x, baseline). This and the *Center/*Right helpers below
    /// take an explicit baseline on purpose.
    /// </summary>
    public static void DrawTextLeft(SKCanvas canvas, string text, float x, float baseline, SKFont font, SKPaint paint)
    {
        canvas.DrawText(text, x, baseline, font, paint);
    }

    public static void DrawTextCenter(SKCanvas canvas, string text, float centerX, float baseline, SKFont font, SKPaint paint)
    {
        // The width is measured with the same font that draws the text, so the centring matches
        // the glyphs actually drawn.
        var width = font.MeasureText(text);
        canvas.DrawText(text, centerX - width / 2f, baseline, font, paint);
    }

    public static void DrawTextRight(SKCanvas canvas, string text, float rightX, float baseline, SKFont font, SKPaint paint)
    {
        var width = font.MeasureText(text);
        // Subtracting the measured width makes the text end at rightX.
        canvas.DrawText(text, rightX - width, baseline, font, paint);
    }

    /// <summary>
    /// Trim with an ellipsis so a text block can never exceed its panel.
    /// Callers decide first if shrinking is acceptable, otherwise this is the
    /// fallback.
    /// </summary>
    public static string Ellipsis(string text, SKFont font, float maxWidth)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        // Text that already fits is returned untouched, without an ellipsis.
        if (font.MeasureText(text) <= maxWidth)
        {
            return text;
        }
        var trimmed = text;
        // Removes one character at a time from the end and re-measures with the ellipsis attached.
        // If even the ellipsis alone is too wide, the loop empties the string and the result is
        // just the ellipsis.
        while (trimmed.Length > 0 && font.MeasureText(trimmed + "…") > maxWidth)
        {
            trimmed = trimmed[..^1];
        }
        return trimmed + "…";
    }

    /// <summary>Hard-wrap CJK text at the character level, which is what the templates want for CJK.</summary>
    public static List<string> WrapText(string text, SKFont font, float maxWidth, int maxLines = 3)
    {
        var lines = new List<string>();
        // Whitespace-only input returns an empty list, as null or empty input does.
        if (string.IsNullOrWhiteSpace(text))
        {
            return lines;
        }

        // Carriage returns are dropped and each newline starts a new paragraph, so an explicit
        // break always begins a new line; an empty paragraph adds no line.
        foreach (var paragraph in text.Replace("\r", string.Empty).Split('\n'))
        {
            var current = string.Empty;
            foreach (var ch in paragraph)
            {
                var candidate = current + ch;
                // A character that would overflow starts the next line only if the current line
                // already has text. A single character wider than maxWidth therefore still gets a
                // line of its own.
                if (font.MeasureText(candidate) > maxWidth && current.Length > 0)
                {
                    lines.Add(current);
                    current = ch.ToString();
                    // Once maxLines lines exist, the rest of the text is dropped without an
                    // ellipsis, including the character just carried to the next line.
                    if (lines.Count >= maxLines)
                    {
                        return TrimLast(lines, maxLines);
                    }
                }
                else
                {
                    current = candidate;
                }
            }
            if (current.Length > 0)
            {
                lines.Add(current);
            }
            if (lines.Count >= maxLines)
            {
                return TrimLast(lines, maxLines);
            }
        }
        return lines;
    }

    /// <summary>
    /// Removes any lines past maxLines and returns the same list instance.
    /// </summary>
    private static List<string> TrimLast(List<string> lines, int maxLines)
    {
        if (lines.Count > maxLines)
        {
            lines.RemoveRange(maxLines, lines.Count - maxLines);
        }
        return lines;
    }

    // ------------------------------------------------------------- paths

    /// <summary>
    /// Catmull-Rom-ish smoothing through data points.
    /// </summary>
    public static SKPath SmoothPath(IReadOnlyList<SKPoint> points, float tension = 0.5f)
    {
        var path = new SKPath();
        if (points.Count == 0)
        {
            return path;
        }
        // A single point yields a path holding only a move, so nothing is stroked.
        path.MoveTo(points[0]);
        for (var i = 0; i < points.Count - 1; i++)
        {
            // At the ends the missing neighbour is replaced by the end point itself, which
            // flattens the tangent there instead of reading past the list.
            var p0 = i > 0 ? points[i - 1] : points[i];
            var p1 = points[i];
            var p2 = points[i + 1];
            var p3 = i + 2 < points.Count ? points[i + 2] : p2;

            // Control points follow the Catmull-Rom to Bézier conversion. The default tension 0.5
            // offsets c1 by (p2 − p0) / 6, and tension 0 makes every segment straight.
            var c1 = new SKPoint(
                p1.X + (p2.X - p0.X) / 6f * tension * 2f,
                p1.Y + (p2.Y - p0.Y) / 6f * tension * 2f);
            var c2 = new SKPoint(
                p2.X - (p3.X - p1.X) / 6f * tension * 2f,
                p2.Y - (p3.Y - p1.Y) / 6f * tension * 2f);
            path.CubicTo(c1, c2, p2);
        }
        return path;
    }

    /// <summary>
    /// Progressive path reveal without SKPathEffect.CreateTrim.
    /// </summary>
    public static SKPath PartialPath(SKPath source, double progress)
    {
        var result = new SKPath();
        if (progress <= 0)
        {
            return result;
        }
        // Progress at or beyond 1 copies the whole source, so a finished reveal keeps every
        // contour.
        if (progress >= 1)
        {
            result.AddPath(source);
            return result;
        }

        // forceClosed is false, so open contours are measured as open; measure.Length reports the
        // contour the measure currently sits on, starting with the first.
        using var measure = new SKPathMeasure(source, false, 1f);
        var length = 0f;
        using (var total = new SKPathMeasure(source, false, 1f))
        {
            // The target is taken from the summed length of every contour.
            do
            {
                length += total.Length;
            } while (total.NextContour());
        }
        if (length <= 0)
        {
            return result;
        }
        // For a single contour of length 400 and progress 0.25 the target is 100, and the first
        // segment runs from 0 to 100.
        var target = (float)(length * progress);
        var consumed = 0f;
        // Walk the contours, taking a segment of each until the target length is used up.
        do
        {
            // Each pass takes from the current contour at most what is left of the target.
            // startWithMoveTo true makes every piece its own subpath.
            using var segment = measure.GetSegment(0f, Math.Min(target - consumed, measure.Length), true);
            if (segment is not null)
            {
                result.AddPath(segment);
            }
            // consumed grows by the whole current contour's length before NextContour moves on, so
            // the loop ends once the contours taken cover the target.
            consumed += measure.Length;
        } while (measure.NextContour() && consumed < target);
        return result;
    }

    // ------------------------------------------------------------ random

    /// <summary>
    /// Small deterministic xorshift generator. A template renderer needs
    /// identical frames across runs, so a re-render never shows different
    /// stars.
    /// </summary>
    public sealed class Rng
    {
        private uint _state;

        /// <summary>
        /// A zero seed is replaced because xorshift never leaves the all-zero state; any other seed
        /// is used as given.
        /// </summary>
        public Rng(uint seed) => _state = seed == 0 ? 0x9E37_79B9u : seed;

        public double Next()
        {
            // Each call advances the state with three shift-and-XOR steps before a value is read,
            // so no two calls return from the same state.
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            // Only the low 24 bits are used, divided by 2^24 − 1, so the result lies between 0 and
            // 1 with both ends reachable.
            return (_state & 0x00FFFFFFu) / 16777215.0;
        }

        /// <summary>
        /// Scales Next into the range min to max; because Next can return 1, max itself can come
        /// back.
        /// </summary>
        public double Range(double min, double max) => min + (max - min) * Next();
    }
}
