/*
 * Paints one faint decorative layer over the scene, picked by a SceneMotif value, using the
 * context's bounds, canvas and style colours. Draw clamps the strength and dispatches to one
 * private painter per motif, and that painter multiplies every base alpha by the clamped strength.
 * Every placement is a fraction of the bounds, so a layer scales with the frame size. The motifs
 * that scatter elements take their positions from a StoryCanvas.Rng built from a constant, or from
 * the heading text in the circuit layer, rather than from the frame index.
 */
namespace PelbeTro.Core.Story;

using SkiaSharp;

/// <summary>Draws an optional decorative background layer behind a scene.</summary>
public static class SceneMotifs
{
    public static void Draw(SceneRenderContext ctx, SceneMotif motif, float strength = 1f)
    {
        // None returns before any paint or shader is created, so nothing is drawn.
        if (motif == SceneMotif.None) return;
        // Clamping to 0.15–1.6 keeps the layer faint but present: 0 becomes 0.15 and 3 becomes
        // 1.6. The largest base alpha used below is 150 (the horizon line), and 150 × 1.6 = 240
        // still fits in a byte.
        var s = Math.Clamp(strength, 0.15f, 1.6f);
        // An enum value that has no case here draws nothing.
        switch (motif)
        {
            case SceneMotif.Starfield: DrawStarfield(ctx, s); break;
            case SceneMotif.Horizon: DrawHorizon(ctx, s); break;
            case SceneMotif.Blueprint: DrawBlueprint(ctx, s); break;
            case SceneMotif.Circuit: DrawCircuit(ctx, s); break;
            case SceneMotif.Halftone: DrawHalftoneBackdrop(ctx, s); break;
            case SceneMotif.Scanlines: DrawScanlines(ctx, s); break;
            case SceneMotif.Candles: DrawCandleBackdrop(ctx, s); break;
            case SceneMotif.Pixels: DrawPixels(ctx, s); break;
            case SceneMotif.Notebook: DrawNotebook(ctx, s); break;
            case SceneMotif.Medical: DrawMedical(ctx, s); break;
            case SceneMotif.Orbits: DrawOrbits(ctx, s); break;
            case SceneMotif.Tape: DrawTape(ctx, s); break;
            case SceneMotif.Dots: DrawDots(ctx, s); break;
            case SceneMotif.Rays: DrawRays(ctx, s); break;
            case SceneMotif.Grid: DrawGrid(ctx, s); break;
        }
    }

    static void DrawStarfield(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        using var stars = new SKPaint { IsAntialias = true };
        // Individual stars are drawn only when the style enables them. The glow band below is
        // drawn either way.
        if (ctx.Style.Stars)
            foreach (var st in ctx.Assets.Stars)
            {
                // The clamp is needed because the star alpha is boosted by 1.35 and by s. For
                // example, 120 × 1.35 × 1.6 = 259.2, which would not fit a byte, so it becomes
                // 255.
                var a = (byte)Math.Clamp(st.Alpha * 1.35f * s, 0, 255);
                stars.Color = new SKColor(ctx.Style.Ink.Red, ctx.Style.Ink.Green, ctx.Style.Ink.Blue, a);
                ctx.Canvas.DrawCircle(st.X, st.Y, st.Radius * 0.9f, stars);
            }
        using var glow = new SKPaint();
        // The band runs from 60% to 96% of the height and is transparent at both ends. It peaks at
        // the 0.52 stop, about 0.6 + 0.52 × 0.36 ≈ 79% of the height.
        glow.Shader = SKShader.CreateLinearGradient(new SKPoint(b.MidX, b.Height * 0.6f), new SKPoint(b.MidX, b.Height * 0.96f), new[] { StoryStyle.Alpha(ctx.Style.BgGlow, 0), StoryStyle.Alpha(ctx.Style.BgGlow, (byte)(52f * s)), StoryStyle.Alpha(ctx.Style.BgGlow, 0) }, new[] { 0f, 0.52f, 1f }, SKShaderTileMode.Clamp);
        ctx.Canvas.DrawRect(new SKRect(0, b.Height * 0.6f, b.Width, b.Height * 0.96f), glow);
    }

    static void DrawHorizon(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        // The horizon sits at 70% of the height. The warm gradient above it rises from transparent
        // at 48% to full accent alpha at the line.
        float hy = b.Height * 0.7f;
        using var warm = new SKPaint();
        warm.Shader = SKShader.CreateLinearGradient(new SKPoint(b.MidX, hy - b.Height * 0.22f), new SKPoint(b.MidX, hy), new[] { StoryStyle.Alpha(ctx.Style.Accent, 0), StoryStyle.Alpha(ctx.Style.Accent, (byte)(46f * s)) }, null, SKShaderTileMode.Clamp);
        ctx.Canvas.DrawRect(new SKRect(0, hy - b.Height * 0.22f, b.Width, hy), warm);
        SceneInk.Line(ctx.Canvas, new SKPoint(0, hy), new SKPoint(b.Width, hy), ctx.Style.Accent, 1.4f, (byte)(150f * s), true);
    }

    static void DrawBlueprint(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        var c = ctx.Style.Accent;
        // The cell size comes from the width alone and is used for both axes, so the cells stay
        // square.
        float minor = b.Width / 26f;
        using var thin = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 0.8f, Color = StoryStyle.Alpha(c, (byte)(26f * s)) };
        using var major = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.1f, Color = StoryStyle.Alpha(c, (byte)(44f * s)) };
        int n = 0;
        // Every fifth line, counting from the edge (n = 0, 5, 10, …), uses the heavier major
        // paint. The loop runs one cell past the edge so the far side is always covered.
        for (float x = 0; x <= b.Width + minor; x += minor, n++) ctx.Canvas.DrawLine(x, 0, x, b.Height, (n % 5 == 0) ? major : thin);
        n = 0;
        for (float y = 0; y <= b.Height + minor; y += minor, n++) ctx.Canvas.DrawLine(0, y, b.Width, y, (n % 5 == 0) ? major : thin);
        // Large registration frame.
        var margin = new SKRect(b.Width * 0.035f, b.Height * 0.045f, b.Width * 0.965f, b.Height * 0.955f);
        SceneInk.WireBox(ctx.Canvas, margin, c, 1.2f, (byte)(70f * s), 0, false, b.Height * 0.035f);
    }

    static void DrawCircuit(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        var c = ctx.Style.Accent;
        uint seed = 49600u;
        // The seed comes from the heading text alone, by multiplying by 31 and adding each
        // character code. A null heading is treated as empty, which leaves the seed at 49600.
        foreach (char ch in ctx.Scene.Heading ?? string.Empty) seed = seed * 31u + ch;
        var rng = new StoryCanvas.Rng(seed);
        using var trace = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.2f, Color = StoryStyle.Alpha(c, (byte)(38f * s)) };
        using var dot = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(c, (byte)(70f * s)) };
        float margin = b.Width * 0.26f;
        for (int i = 0; i < 9; i++)
        {
            // Even traces start at the left edge and odd ones at the right, so the nine traces
            // alternate sides.
            bool left = (i % 2) == 0;
            float y = (float)rng.Range(0.10, 0.86) * b.Height;
            float y2 = y + (float)rng.Range(-0.12, 0.12) * b.Height;
            float xo = left ? 0f : b.Width;
            // Each trace ends between half and all of the margin in from its edge, which is
            // 13%–26% of the width. For i = 0, a factor of 0.8 puts the end at 0.208 of the width.
            float xm = left ? margin * (float)rng.Range(0.5, 1.0) : b.Width - margin * (float)rng.Range(0.5, 1.0);
            float xMid = (xo + xm) / 2f;
            using var path = new SKPath();
            // Each trace is a right-angled route: across to the halfway point, vertically by up to
            // ±12% of the height, then across to the end, where a dot is drawn.
            path.MoveTo(xo, y); path.LineTo(xMid, y); path.LineTo(xMid, y2); path.LineTo(xm, y2);
            ctx.Canvas.DrawPath(path, trace);
            ctx.Canvas.DrawCircle(xm, y2, 2.6f, dot);
        }
    }

    static void DrawHalftoneBackdrop(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        // Both patches extend past the canvas edges, so the dots bleed off the top-right and
        // bottom-left corners. The near patch uses the accent colour and the low one uses ink at
        // about half the alpha.
        var offsetNear = new SKRect(b.Width * 0.52f, -b.Height * 0.10f, b.Width * 1.06f, b.Height * 0.74f);
        SceneInk.HalftoneRect(ctx.Canvas, offsetNear, ctx.Style.Accent, b.Height * 0.028f, b.Height * 0.0042f, (byte)(110f * s), true);
        var offsetLow = new SKRect(-b.Width * 0.04f, b.Height * 0.62f, b.Width * 0.34f, b.Height * 1.04f);
        SceneInk.HalftoneRect(ctx.Canvas, offsetLow, ctx.Style.Ink, b.Height * 0.032f, b.Height * 0.0036f, (byte)(54f * s), false);
    }

    static void DrawScanlines(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        using var line = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(ctx.Style.Ink, (byte)(16f * s)) };
        // A bar 1.2 px tall is drawn every 4 px. Antialiasing is off so the bars stay hard-edged.
        for (float y = 0; y < b.Height; y += 4f) ctx.Canvas.DrawRect(new SKRect(0, y, b.Width, y + 1.2f), line);
    }

    static void DrawCandleBackdrop(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        var rng = new StoryCanvas.Rng(0x4B1Du);
        float baseY = b.Height * 0.86f;
        float step = b.Width / 34f;
        using var warm = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(ctx.Style.Accent2, (byte)(30f * s)) };
        using var cool = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(ctx.Style.Accent3, (byte)(26f * s)) };
        using var wick = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.0f, Color = StoryStyle.Alpha(ctx.Style.Ink, (byte)(22f * s)) };
        float x = b.Width * 0.02f;
        // Up to 34 candles are drawn, one step (a 34th of the width) apart, starting at 2% of the
        // width. The loop stops early if x passes the width.
        for (int i = 0; i < 34 && x < b.Width; i++)
        {
            float h = (float)rng.Range(0.02, 0.13) * b.Height;
            // Candle tops fall between 76% and 86% of the height, and bodies are 2%–13% of the
            // height tall.
            float y = baseY - (float)rng.Range(0.0, 0.10) * b.Height;
            float w = step * 0.5f;
            // The wick extends 1% of the height above and below the body, centred on its half-step
            // width.
            ctx.Canvas.DrawLine(x + w / 2, y - b.Height * 0.01f, x + w / 2, y + h + b.Height * 0.01f, wick);
            // The body's colour is chosen by a further random draw: the warm accent when Next
            // exceeds 0.5, otherwise the cool one.
            ctx.Canvas.DrawRect(new SKRect(x, y, x + w, y + h), rng.Next() > 0.5 ? warm : cool);
            x += step;
        }
    }

    static void DrawPixels(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        var rng = new StoryCanvas.Rng(0x9E11u);
        float cell = b.Height * 0.034f;
        using var px = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Fill };
        for (int i = 0; i < 90; i++)
        {
            // Flooring to a multiple of the cell size snaps each random square onto a grid whose
            // cell is 3.4% of the height. For a cell of 20 and a random value of 57.3, the square
            // lands at 40.
            float cx = (float)Math.Floor((float)rng.Range(0, b.Width) / cell) * cell;
            float cy = (float)Math.Floor((float)rng.Range(0, b.Height) / cell) * cell;
            // The random alpha of 14–46 is truncated to a byte first and then scaled by s.
            byte a = (byte)rng.Range(14, 46);
            px.Color = StoryStyle.Alpha(rng.Next() > 0.7 ? ctx.Style.Accent2 : ctx.Style.Accent, (byte)(a * s));
            // Each square covers 92% of its cell, which leaves a small gap between neighbours.
            ctx.Canvas.DrawRect(new SKRect(cx, cy, cx + cell * 0.92f, cy + cell * 0.92f), px);
        }
    }

    static void DrawNotebook(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        float lineH = b.Height * 0.052f;
        using var rule = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.0f, Color = StoryStyle.Alpha(ctx.Style.Accent, (byte)(30f * s)) };
        // Rules start one line-height down, so there is no rule at the very top edge, and they are
        // spaced 5.2% of the height apart.
        for (float y = lineH; y < b.Height; y += lineH) ctx.Canvas.DrawLine(0, y, b.Width, y, rule);
        SceneInk.Line(ctx.Canvas, new SKPoint(b.Width * 0.075f, 0), new SKPoint(b.Width * 0.075f, b.Height), ctx.Style.Accent3, 1.2f, (byte)(38f * s));
    }

    static void DrawMedical(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        // The grid is square, with a 30th of the width used for both axes. Six plus marks are then
        // placed at random, with arms 1.6% of the height long.
        float cell = b.Width / 30f;
        using var grid = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 0.8f, Color = StoryStyle.Alpha(ctx.Style.Accent2, (byte)(24f * s)) };
        for (float x = 0; x <= b.Width; x += cell) ctx.Canvas.DrawLine(x, 0, x, b.Height, grid);
        for (float y = 0; y <= b.Height; y += cell) ctx.Canvas.DrawLine(0, y, b.Width, y, grid);
        var rng = new StoryCanvas.Rng(0x3C05u);
        using var mark = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2.0f, StrokeCap = SKStrokeCap.Round, Color = StoryStyle.Alpha(ctx.Style.Accent2, (byte)(52f * s)) };
        for (int i = 0; i < 6; i++)
        {
            float cx = (float)rng.Range(0.06, 0.94) * b.Width;
            float cy = (float)rng.Range(0.08, 0.92) * b.Height;
            float a = b.Height * 0.016f;
            ctx.Canvas.DrawLine(cx - a, cy, cx + a, cy, mark);
            ctx.Canvas.DrawLine(cx, cy - a, cx, cy + a, mark);
        }
    }

    static void DrawOrbits(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        // Scaling MidY by 0.98 lifts the shared centre slightly above the middle of the bounds.
        var center = new SKPoint(b.MidX, b.MidY * 0.98f);
        using var ring = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.1f, Color = StoryStyle.Alpha(ctx.Style.Accent, (byte)(40f * s)) };
        using var body = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(ctx.Style.Accent2, (byte)(120f * s)) };
        for (int i = 0; i < 4; i++)
        {
            // The rings grow and turn together. Ring 0 has rx 0.26W, ry 0.10H and −16°, and ring 3
            // has rx 0.56W, ry 0.235H and +5°.
            float rx = b.Width * (0.26f + i * 0.10f);
            float ry = b.Height * (0.10f + i * 0.045f);
            float angle = -16f + i * 7f;
            // Save and Restore keep each ring's translate and rotate from stacking onto the next
            // ring. The translate makes the rotation pivot on the centre.
            ctx.Canvas.Save();
            ctx.Canvas.Translate(center.X, center.Y);
            ctx.Canvas.RotateDegrees(angle);
            ctx.Canvas.DrawOval(new SKRect(-rx, -ry, rx, ry), ring);
            ctx.Canvas.Restore();
        }
        ctx.Canvas.DrawCircle(center.X + b.Width * 0.26f, center.Y - b.Height * 0.03f, b.Height * 0.006f, body);
        ctx.Canvas.DrawCircle(center.X - b.Width * 0.36f, center.Y + b.Height * 0.02f, b.Height * 0.005f, body);
    }

    static void DrawTape(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        // The strip starts 2% of the width left of the canvas edge, so it looks as though it runs
        // off-page, and ends at 20% of the width.
        var tapeStrip = new SKRect(-b.Width * 0.02f, b.Height * 0.02f, b.Width * 0.20f, b.Height * 0.09f);
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(ctx.Style.Accent, (byte)(34f * s)) };
        ctx.Canvas.DrawRect(tapeStrip, fill);
        using var stripe = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3f, Color = StoryStyle.Alpha(ctx.Style.Accent3, (byte)(46f * s)) };
        // Each stripe rises from the strip's bottom to its top, shifted right by the strip height,
        // so it slants at 45°. Stripes are spaced 12 px apart.
        ctx.Canvas.Save();
        ctx.Canvas.ClipRect(tapeStrip);
        for (float x = -tapeStrip.Width; x < tapeStrip.Width * 2; x += 12f) ctx.Canvas.DrawLine(x, tapeStrip.Bottom, x + tapeStrip.Height, tapeStrip.Top, stripe);
        ctx.Canvas.Restore();
    }

    static void DrawDots(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        float r = b.Height * 0.075f;
        using var d = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        // Dots sit on a grid with a pitch of 7.5% of the height, inset by half a pitch.
        for (float y = r * 0.5f; y < b.Height; y += r)
            for (float x = r * 0.5f; x < b.Width; x += r)
            {
                float t = (float)Math.Sqrt((x - b.MidX) * (x - b.MidX) + (y - b.MidY) * (y - b.MidY));
                // f is 1 at the centre and falls to 0 at 0.62 of the width away. The alpha keeps a
                // 25% floor, so at s = 1 a dot at the centre gets 52 and a dot in the far corners
                // gets 13.
                float f = 1f - Math.Clamp(t / (b.Width * 0.62f), 0f, 1f);
                byte a = (byte)(52f * s * (0.25f + f * 0.75f));
                d.Color = StoryStyle.Alpha(ctx.Style.Ink, a);
                ctx.Canvas.DrawCircle(x, y, b.Height * 0.0028f, d);
            }
    }

    static void DrawRays(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        using var ray = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        for (int i = 0; i < 5; i++)
        {
            // The five rays are centred at 12%, 31%, 50%, 69% and 88% of the width.
            float cx = b.Width * (0.12f + i * 0.19f);
            float w0 = b.Width * 0.035f, w1 = b.Width * 0.11f;
            ray.Shader = SKShader.CreateLinearGradient(new SKPoint(cx, 0), new SKPoint(cx, b.Height), new[] { StoryStyle.Alpha(ctx.Style.BgGlow, (byte)(40f * s)), StoryStyle.Alpha(ctx.Style.BgGlow, 0) }, null, SKShaderTileMode.Clamp);
            // Each ray is a trapezoid that is ±3.5% of the width at the top and widens to ±11% at
            // the bottom, while its gradient fades from top to bottom.
            using var path = SceneInk.Polygon(new[] { new SKPoint(cx - w0, 0), new SKPoint(cx + w0, 0), new SKPoint(cx + w1, b.Height), new SKPoint(cx - w1, b.Height) });
            ctx.Canvas.DrawPath(path, ray);
        }
        ray.Shader = null;
    }

    static void DrawGrid(SceneRenderContext ctx, float s)
    {
        var b = ctx.Bounds;
        // The page is divided into 12 × 8 cells. The loops start one cell in and stop before the
        // edge, so only interior lines are drawn.
        float cellX = b.Width / 12f, cellY = b.Height / 8f;
        using var quiet = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 0.9f, Color = StoryStyle.Alpha(ctx.Style.Ink, (byte)(20f * s)) };
        for (float x = cellX; x < b.Width; x += cellX) ctx.Canvas.DrawLine(x, 0, x, b.Height, quiet);
        for (float y = cellY; y < b.Height; y += cellY) ctx.Canvas.DrawLine(0, y, b.Width, y, quiet);
        using var emphasis = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.1f, Color = StoryStyle.Alpha(ctx.Style.Ink, (byte)(46f * s)) };
        float mx = b.Width * 0.03f;
        ctx.Canvas.DrawLine(mx, b.Height * 0.08f, mx, b.Height * 0.92f, emphasis);
        // The 21 ticks span 8%–92% of the height. Ticks 0, 5, 10, 15 and 20 are twice as long as
        // the others.
        for (int i = 0; i <= 20; i++)
        {
            float y = b.Height * 0.08f + b.Height * 0.84f * i / 20f;
            float len = i % 5 == 0 ? b.Height * 0.016f : b.Height * 0.008f;
            ctx.Canvas.DrawLine(mx, y, mx + len, y, emphasis);
        }
    }
}
