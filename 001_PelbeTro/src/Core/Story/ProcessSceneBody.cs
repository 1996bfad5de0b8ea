/*
 * Draws the body of one process-style story scene onto a SkiaSharp canvas for the current
 * animation frame. Draw first renders the shared heading and gathers the story points, then hands
 * them to one layout routine chosen by the variant string, and finally draws the unit and caption.
 * Every layout reads bounds, style, assets, canvas and LocalT from the same SceneRenderContext and
 * sizes everything as fractions of the bounds. Each layout turns LocalT into per-item eased
 * progress values that drive growth, position and alpha, so items appear one after another.
 */
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>
/// 流程型场景主体：横向/竖向流程、甘特、里程碑轴、环形循环、分支树、地铁线路、
/// 攀高、拱桥、阶梯卡片、扫描雷达、丝线。
/// </summary>
public sealed class ProcessSceneBody
{
    /// <summary>
    /// Entry point for one frame: heading, then the variant body, then unit and caption, in that
    /// order, so the unit and caption are painted after the body.
    /// </summary>
    public void Draw(SceneRenderContext ctx, string variant)
    {
        SceneBodyShared.Heading(ctx, 0.16f);
        // Asks for at least three points even when the style catalog allows fewer for this scene
        // kind; each layout then applies its own cap.
        var pts = SceneBodyShared.Points(ctx, false, Math.Max(3, SceneStyleCatalog.MaxPointsOf(ctx.Scene.Kind)));
        switch (variant)
        {
            case "horizontal":
                Horizontal(ctx, pts);
                break;
            case "vertical":
                Vertical(ctx, pts);
                break;
            case "gantt":
                Gantt(ctx, pts);
                break;
            case "milestone":
                Milestone(ctx, pts);
                break;
            case "cycle":
                Cycle(ctx, pts);
                break;
            case "branch":
                Branch(ctx, pts);
                break;
            case "subway":
                Subway(ctx, pts);
                break;
            case "climb":
                Climb(ctx, pts);
                break;
            case "arch":
                Arch(ctx, pts);
                break;
            case "stageCards":
                StageCards(ctx, pts);
                break;
            case "sweep":
                Sweep(ctx, pts);
                break;
            case "thread":
                Thread(ctx, pts);
                break;
            // Unknown or misspelled variant names fall back to the horizontal step flow instead of
            // leaving the body empty.
            default:
                Horizontal(ctx, pts);
                break;
        }
        SceneBodyShared.Unit(ctx, 0.905f, 0.185f);
        SceneBodyShared.Caption(ctx);
    }

    /// <summary>
    /// Step flow: up to five numbered circles spaced evenly along a rail at 44% height, with the
    /// name and value under each circle.
    /// </summary>
    private void Horizontal(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var s = ctx.Style;
        // Points beyond the fifth are dropped.
        int n = Math.Min(pts.Count, 5);
        float x0 = b.Width * 0.12f, x1 = b.Width * 0.88f;
        // Math.Max(1, n - 1) keeps the division defined for a single point; that case is centred
        // on MidX below. Example: width 1000 gives x0 = 120, x1 = 880, and five points give gap =
        // 190.
        float gap = (x1 - x0) / Math.Max(1, n - 1);
        float y = b.Height * 0.44f;
        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.0185f);
        using var numberFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.026f) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        // Rail progress runs ahead of the nodes, so the line grows from x0 toward x1 while the
        // circles pop in.
        double rail = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.55));
        // 轨道
        SceneInk.Line(ctx.Canvas, new SKPoint(x0, y), new SKPoint(x0 + (x1 - x0) * (float)rail, y),
            s.InkFaint, 1.2f, (byte)150);
        for (int i = 0; i < n; i++)
        {
            // Each node's progress window starts 0.07 later than the previous node's. EaseOutBack
            // with 1.04 can overshoot past 1, which briefly swells the circle.
            double t = StoryCanvas.EaseOutBack(StoryCanvas.Seg(ctx.LocalT, 0.08 + i * 0.07, 0.4), 1.04);
            float x = n == 1 ? b.MidX : x0 + gap * i;
            float r = b.Height * 0.038f;
            // Alpha values are capped with Math.Min(1, t) before scaling, so an overshooting t
            // cannot push the byte past its intended peak.
            using (var glow = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, (byte)(34 * Math.Min(1, t))) })
                ctx.Canvas.DrawCircle(x, y, r * 1.7f, glow);
            // The fill radius is held at no less than 5% of r, so the disc is never drawn with
            // zero size at the very start.
            using (var fill = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.BgBottom, (byte)(245 * Math.Min(1, t))) })
                ctx.Canvas.DrawCircle(x, y, r * (float)Math.Max(0.05, t), fill);
            SceneInk.DiscOutline(ctx.Canvas, new SKPoint(x, y), r * (float)Math.Max(0.05, t),
                s.Accent, 1.8f, (byte)235);
            paint.Color = StoryStyle.Alpha(s.Accent, (byte)(245 * Math.Min(1, t)));
            StoryCanvas.DrawTextCenter(ctx.Canvas, (i + 1).ToString(), x, y + b.Height * 0.009f, numberFont, paint);
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * t));
            // Names are cut to 92% of the node spacing, so neighbouring labels do not run into
            // each other.
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, gap * 0.92f),
                x, y + b.Height * 0.082f, nameFont, paint);
            paint.Color = StoryStyle.Alpha(s.InkDim, (byte)(215 * t));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), x, y + b.Height * 0.112f, valueFont, paint);
        }
    }

    /// <summary>
    /// Vertical step list: a dashed accent rail at 20% width, numbered discs down it, names to the
    /// right and values right-aligned at 90% width.
    /// </summary>
    private void Vertical(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var s = ctx.Style;
        int n = Math.Min(pts.Count, 5);
        float x = b.Width * 0.20f;
        float y0 = b.Height * 0.28f, y1 = b.Height * 0.73f;
        // Example: height 1000 gives y0 = 280 and y1 = 730, and four points give gap = 150. A
        // single point sits at y0 rather than in the middle.
        float gap = (y1 - y0) / Math.Max(1, n - 1);
        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.025f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.022f) { Embolden = true };
        using var numberFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.026f) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        double rail = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.5));
        // The dashed rail grows downward from y0 as its progress rises.
        SceneInk.Line(ctx.Canvas, new SKPoint(x, y0), new SKPoint(x, y0 + (y1 - y0) * (float)rail),
            s.Accent, 1.6f, (byte)160, dashed: true);
        for (int i = 0; i < n; i++)
        {
            double t = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.06 + i * 0.07, 0.38));
            float y = n == 1 ? y0 : y0 + gap * i;
            using (var fill = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.BgTop, (byte)(245 * Math.Min(1, t))) })
                ctx.Canvas.DrawCircle(x, y, b.Height * 0.030f, fill);
            // The outline is drawn at full alpha from the start; only the fill and the text fade
            // in with t.
            SceneInk.DiscOutline(ctx.Canvas, new SKPoint(x, y), b.Height * 0.030f, s.Accent, 1.6f, (byte)230);
            paint.Color = StoryStyle.Alpha(s.Accent, (byte)(245 * Math.Min(1, t)));
            StoryCanvas.DrawTextCenter(ctx.Canvas, (i + 1).ToString(), x, y + b.Height * 0.008f, numberFont, paint);
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(245 * t));
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, b.Width * 0.46f),
                x + b.Width * 0.05f, y + b.Height * 0.008f, nameFont, paint);
            paint.Color = StoryStyle.Alpha(s.InkDim, (byte)(225 * t));
            StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), b.Width * 0.90f,
                y + b.Height * 0.008f, valueFont, paint);
        }
    }

    /// <summary>
    /// Gantt-style rows: up to six bars under a fixed T1–T7 grid, each bar's start staggered by row
    /// and its length scaled by value against the largest value.
    /// </summary>
    private void Gantt(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var s = ctx.Style;
        int n = Math.Min(pts.Count, 6);
        float left = b.Width * 0.28f, right = b.Width * 0.90f;
        float baseY = b.Height * 0.30f;
        // Row height is the smaller of 6.2% of the height and 40% of the height shared across n
        // rows. With six rows the share is about 6.67%, so the 6.2% cap applies.
        float rowH = Math.Min(b.Height * 0.062f, b.Height * 0.40f / n);
        // The largest point value becomes the denominator for every bar length.
        double maxV = SceneBodyShared.MaxValue(pts);
        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.021f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.0165f);
        using var paint = new SKPaint { IsAntialias = true };
        // 时间刻度线
        using var gridPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 0.9f, Color = StoryStyle.Alpha(s.Ink, 24) };
        // Seven evenly spaced vertical lines (g = 0..6) are labelled T1 to T7. They run from just
        // above the first row to the bottom of the last row.
        for (int g = 0; g <= 6; g++)
        {
            float gx = left + (right - left) * g / 6f;
            ctx.Canvas.DrawLine(gx, baseY - b.Height * 0.020f, gx, baseY + rowH * n, gridPaint);
            paint.Color = StoryStyle.Alpha(s.InkFaint, 170);
            StoryCanvas.DrawTextCenter(ctx.Canvas, "T" + (g + 1), gx, baseY - b.Height * 0.028f, valueFont, paint);
        }
        for (int i = 0; i < n; i++)
        {
            double t = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.07, 0.45));
            // Each bar is half a row tall and starts 22% down into its row.
            float y = baseY + i * rowH + rowH * 0.22f;
            float barH = rowH * 0.5f;
            // 自成体系的起止点：起点逐行错位、终点由数值定，长度跟随比例
            float startFrac = 0.06f * i + 0.04f;
            // Example: row 2 with half of the maximum value gives startFrac = 0.16 and endFrac =
            // 0.36, so the fully grown bar spans from 16% to 52% of the track. Small values still
            // get at least 10% of the track.
            float endFrac = Math.Max(0.10f, 0.72f * (float)(pts[i].Value / maxV));
            float bx = left + (right - left) * startFrac;
            float bw = (right - left) * endFrac * (float)t;
            var c = s.SeriesColor(i);
            // The gradient runs along the current bar width. Math.Max(1f, bw) keeps its two end
            // points apart while the bar still has zero width.
            using (var barPaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Shader = SKShader.CreateLinearGradient(new SKPoint(bx, 0), new SKPoint(bx + Math.Max(1f, bw), 0),
                    new[] { StoryStyle.Alpha(c, 235), StoryStyle.Alpha(c, 120) }, null, SKShaderTileMode.Clamp),
            })
                ctx.Canvas.DrawRoundRect(new SKRect(bx, y, bx + bw, y + barH), barH * 0.34f, barH * 0.34f, barPaint);
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * t));
            // Names are right-aligned just left of the track and trimmed to 22% of the width.
            StoryCanvas.DrawTextRight(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, b.Width * 0.22f),
                left - b.Width * 0.02f, y + barH * 0.7f, nameFont, paint);
        }
    }

    /// <summary>
    /// Milestone axis: a dashed line at mid-height with diamond markers, each joined by a stem to a
    /// label that alternates above and below the line.
    /// </summary>
    private void Milestone(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var s = ctx.Style;
        int n = Math.Min(pts.Count, 6);
        float x0 = b.Width * 0.10f, x1 = b.Width * 0.90f;
        float y = b.Height * 0.5f;
        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.021f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.0175f);
        using var paint = new SKPaint { IsAntialias = true };
        double rail = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.55));
        SceneInk.Line(ctx.Canvas, new SKPoint(x0, y), new SKPoint(x0 + (x1 - x0) * (float)rail, y),
            s.Accent, 1.6f, (byte)170, dashed: true);
        for (int i = 0; i < n; i++)
        {
            // Markers start 0.08 apart in time and use a back-ease with 1.05 overshoot.
            double t = StoryCanvas.EaseOutBack(StoryCanvas.Seg(ctx.LocalT, 0.10 + i * 0.08, 0.38), 1.05);
            // Markers span 10%–90% of the width; a single marker is centred.
            float mx = n == 1 ? b.MidX : x0 + (x1 - x0) * i / (n - 1);
            // Even indexes label above and odd indexes below. Stem length also cycles every three
            // items (5.5%, 6.7%, 7.9% of height), so labels on the same side stagger.
            bool above = i % 2 == 0;
            float stem = b.Height * (0.055f + 0.012f * (i % 3));
            float sq = b.Height * 0.014f;
            // 菱形节点
            using (var diamond = SceneInk.Polygon(
                       new SKPoint(mx, y - sq), new SKPoint(mx + sq, y), new SKPoint(mx, y + sq), new SKPoint(mx - sq, y)))
            using (var dp = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(i == n - 1 ? s.Accent2 : s.Accent, (byte)(245 * Math.Min(1, t))) })
                ctx.Canvas.DrawPath(diamond, dp);
            // 连杆
            SceneInk.Line(ctx.Canvas, new SKPoint(mx, y), new SKPoint(mx, above ? y - stem : y + stem),
                s.InkFaint, 1f, (byte)(120 * t));
            // The offset below the line is larger than the one above, which leaves room for the
            // name before the value line beneath it.
            float ty = above ? y - stem - b.Height * 0.012f : y + stem + b.Height * 0.036f;
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * t));
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, b.Width * 0.16f),
                mx, ty, nameFont, paint);
            paint.Color = StoryStyle.Alpha(s.InkDim, (byte)(220 * t));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), mx, ty + b.Height * 0.028f,
                valueFont, paint);
        }
    }

    /// <summary>
    /// Cycle diagram: up to five nodes on a ring at the centre, curved arrows between them, labels
    /// outside each node and a fixed centre word.
    /// </summary>
    private void Cycle(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var s = ctx.Style;
        int n = Math.Min(pts.Count, 5);
        var c = new SKPoint(b.MidX, b.Height * 0.5f);
        float radius = b.Height * 0.205f;
        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0215f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.0175f);
        using var paint = new SKPaint { IsAntialias = true };
        double t0 = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.62));
        // The base ring is drawn clockwise as a growing sweep from 0 to 360 degrees with ring
        // progress t0.
        SceneInk.Ring(ctx.Canvas, c, radius, 1.6f, s.Accent, 0f, 360f * (float)t0, 130);
        // 节点角度
        var pos = new List<SKPoint>();
        for (int i = 0; i < n; i++)
        {
            // The first node sits at -90 degrees, which is the top on the y-down canvas. The
            // others follow at equal angular steps.
            float a = (-90f + 360f * i / n) * MathF.PI / 180f;
            pos.Add(new SKPoint(c.X + MathF.Cos(a) * radius, c.Y + MathF.Sin(a) * radius));
        }
        // 旋转箭头
        for (int i = 0; i < n; i++)
        {
            // Each arrow arc leaves 18 degrees clear after its own node and before the next one.
            // Example: five nodes give 72-degree slots, so each arc starts 18 degrees past a node
            // and sweeps 36 degrees. A single node gets a 324-degree arc.
            float sweep = 360f / n - 36f;
            float start = -90f + 360f * i / n + 18f;
            using var path = new SKPath();
            path.AddArc(new SKRect(c.X - radius, c.Y - radius, c.X + radius, c.Y + radius), start, sweep);
            using (var arc = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 2.2f,
                Color = StoryStyle.Alpha(s.Accent2, (byte)(235 * t0)),
            })
                ctx.Canvas.DrawPath(path, arc);
            // 弧尾箭头
            float endA = (start + sweep) * MathF.PI / 180f;
            var tip = new SKPoint(c.X + MathF.Cos(endA) * radius, c.Y + MathF.Sin(endA) * radius);
            // (-sin, cos) is the direction of increasing angle on the circle, so the arrowhead
            // points along the arc's clockwise travel at its end.
            var tangent = new SKPoint(-MathF.Sin(endA), MathF.Cos(endA));
            SceneInk.ArrowHead(ctx.Canvas, tip, tangent.X, tangent.Y, b.Height * 0.018f, s.Accent2,
                (byte)(235 * t0));
        }
        for (int i = 0; i < n; i++)
        {
            double t = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.08 + i * 0.06, 0.35));
            var p = pos[i];
            using (var nodeFill = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.BgBottom, (byte)(245 * Math.Min(1, t))) })
                ctx.Canvas.DrawCircle(p, b.Height * 0.026f, nodeFill);
            SceneInk.DiscOutline(ctx.Canvas, p, b.Height * 0.026f, s.Accent, 1.5f, (byte)(230 * t));
            // 阶段词放在节点外缘
            float a = (-90f + 360f * i / n) * MathF.PI / 180f;
            float tx = p.X + MathF.Cos(a) * b.Height * 0.055f;
            float ty = p.Y + MathF.Sin(a) * b.Height * 0.055f;
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * t));
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, b.Width * 0.16f),
                tx, ty, nameFont, paint);
            paint.Color = StoryStyle.Alpha(s.InkDim, (byte)(215 * t));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), tx, ty + b.Height * 0.026f,
                valueFont, paint);
        }
        // 中心主题词
        using var coreFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.023f) { Embolden = true };
        paint.Color = StoryStyle.Alpha(s.InkDim, 235);
        // The centre text is a fixed word drawn with extra spacing; it does not depend on the
        // points.
        SceneInk.SpacedCenter(ctx.Canvas, "循 环", c.X, c.Y, coreFont, paint, b.Height * 0.010f);
    }

    /// <summary>
    /// Branch tree: a highlighted root box with a fixed label on the left, elbow connectors fanning
    /// out to up to four leaf boxes on the right, and values beside the leaves.
    /// </summary>
    private void Branch(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var s = ctx.Style;
        int n = Math.Min(pts.Count, 4);
        float rootX = b.Width * 0.22f;
        float splitX = b.Width * 0.52f;
        float farX = b.Width * 0.80f;
        float midY = b.Height * 0.5f;
        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0205f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.0175f);
        using var paint = new SKPaint { IsAntialias = true };
        double t0 = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.55));
        var rootRect = new SKRect(rootX - b.Width * 0.075f, midY - b.Height * 0.034f,
            rootX + b.Width * 0.075f, midY + b.Height * 0.034f);
        // The root box fades in with t0. Its fill alpha stays far below its stroke alpha, so it
        // reads as an outline with a faint tint.
        SceneInk.WireBox(ctx.Canvas, rootRect, s.Accent, 1.8f, (byte)(235 * t0), (byte)(40 * t0), true, 0f, b.Height * 0.008f);
        paint.Color = StoryStyle.Alpha(s.Ink, (byte)(245 * t0));
        StoryCanvas.DrawTextCenter(ctx.Canvas, "起点", rootX, midY + b.Height * 0.008f, nameFont, paint);
        // 子分支
        float topY = b.Height * 0.32f, botY = b.Height * 0.69f;
        for (int i = 0; i < n; i++)
        {
            double t = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.16 + i * 0.08, 0.40));
            // Leaves are spread evenly from 32% to 69% of the height; a lone leaf sits at
            // mid-height. Example: four leaves land at 32%, about 44.3%, about 56.7% and 69%.
            float by = n == 1 ? midY : topY + (botY - topY) * i / Math.Max(1, n - 1);
            // The connector runs from the root box's right edge at mid-height to just before the
            // split dot, bending halfway between the two heights.
            SceneInk.Elbow(ctx.Canvas, new SKPoint(rootRect.Right, midY),
                new SKPoint(splitX - b.Width * 0.02f, by), s.Accent2, 1.1f, (byte)(150 * t));
            // 分叉点
            var sp = new SKPoint(splitX, by);
            using (var pt = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent2, (byte)(220 * t)) })
                ctx.Canvas.DrawCircle(sp, b.Height * 0.010f, pt);
            // 子节点
            var leafRect = new SKRect(farX - b.Width * 0.085f, by - b.Height * 0.028f,
                farX + b.Width * 0.085f, by + b.Height * 0.028f);
            SceneInk.WireBox(ctx.Canvas, leafRect, s.InkFaint, 1.2f, (byte)(190 * t), (byte)(16 * t), false, 0f, b.Height * 0.008f);
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(235 * t));
            // Leaf names are trimmed to 86% of the box width.
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, leafRect.Width * 0.86f),
                farX, by + b.Height * 0.007f, nameFont, paint);
            paint.Color = StoryStyle.Alpha(s.InkDim, (byte)(215 * t));
            // Values sit just outside the leaf box's right edge, left-aligned.
            StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), leafRect.Right + b.Width * 0.012f,
                by + b.Height * 0.007f, valueFont, paint);
        }
    }

    /// <summary>
    /// Route line: up to six stations alternating above and below mid-height, joined by a glowing
    /// S-shaped curve that draws in progressively, with labels on the outer side of each station.
    /// </summary>
    private void Subway(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var s = ctx.Style;
        int n = Math.Min(pts.Count, 6);
        float x0 = b.Width * 0.12f, x1 = b.Width * 0.88f;
        // Example: width 1000 gives x0 = 120 and x1 = 880, and six stops give gap = 152.
        float gap = (x1 - x0) / Math.Max(1, n - 1);
        float midY = b.Height * 0.5f;
        float swing = b.Height * 0.055f;
        // 站点坐标：偶奇交错，S 形路线
        var stops = new List<SKPoint>();
        // Even stops sit swing above the middle and odd stops swing below, which is what makes the
        // S pattern.
        for (int i = 0; i < n; i++)
            stops.Add(new SKPoint(x0 + gap * i, midY + (i % 2 == 0 ? -swing : swing)));

        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0205f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.0175f);
        using var paint = new SKPaint { IsAntialias = true };
        double line = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.60));
        // 主线：光效路径
        using (var full = new SKPath())
        {
            full.MoveTo(stops[0]);
            for (int i = 1; i < stops.Count; i++)
            {
                var a = stops[i - 1];
                var c = stops[i];
                // Both control points are offset 34% of the gap horizontally from their end stops,
                // so each segment leaves and enters a station level and bends only in between.
                // With one stop the path holds only its starting point.
                full.CubicTo(a.X + gap * 0.34f, a.Y, c.X - gap * 0.34f, c.Y, c.X, c.Y);
            }
            // PartialPath trims the full route to the current progress, so the glow reveals the
            // line from the first station toward the last.
            using var part = StoryCanvas.PartialPath(full, line);
            StoryCanvas.DrawGlowPath(ctx.Canvas, part, s.Accent, 2.8f, 1f);
        }
        for (int i = 0; i < n; i++)
        {
            double t = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.10 + i * 0.06, 0.35));
            var p = stops[i];
            bool above = i % 2 == 0;
            using (var st = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.BgBottom, (byte)(245 * Math.Min(1, t))) })
                ctx.Canvas.DrawCircle(p, b.Height * 0.014f, st);
            SceneInk.DiscOutline(ctx.Canvas, p, b.Height * 0.014f, s.Accent, 2f, (byte)(235 * t));
            // Labels go above stations that sit high and below stations that sit low, keeping text
            // off the route.
            float ty = above ? p.Y - b.Height * 0.035f : p.Y + b.Height * 0.055f;
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * t));
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, gap * 0.92f), p.X, ty, nameFont, paint);
            paint.Color = StoryStyle.Alpha(s.InkDim, (byte)(220 * t));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), p.X, ty + b.Height * 0.028f, valueFont, paint);
        }
    }

    /// <summary>
    /// Staircase climb: up to five steps whose heights scale with value against the maximum, a flag
    /// on the last step and a baseline at 72% height.
    /// </summary>
    private void Climb(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var s = ctx.Style;
        int n = Math.Min(pts.Count, 5);
        double maxV = SceneBodyShared.MaxValue(pts);
        float x0 = b.Width * 0.12f;
        float baseY = b.Height * 0.72f;
        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0205f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.021f) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        // The steps share 74% of the width equally. Each tread and fill uses 92% of its slot,
        // which leaves a gap before the next step.
        float stepW = b.Width * 0.74f / n;
        for (int i = 0; i < n; i++)
        {
            double t = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.08, 0.42));
            // Height is 36% of the bounds at the maximum value, multiplied by this step's
            // progress. Example: height 1000 and half the maximum gives 180 once t reaches 1.
            float h = (float)(b.Height * 0.36f * (pts[i].Value / maxV) * t);
            float left = x0 + i * stepW;
            float top = baseY - h;
            // 台阶：水平台 + 立面
            SceneInk.Line(ctx.Canvas, new SKPoint(left, top), new SKPoint(left + stepW * 0.92f, top),
                i == n - 1 ? s.Accent : s.InkDim, 2.2f, (byte)(230 * t), i == n - 1);
            if (i > 0)
            {
                // The riser joins this tread to the previous step's height scaled by this step's
                // own t, so both ends of the riser rise together.
                float prevH = (float)(b.Height * 0.36f * (pts[i - 1].Value / maxV) * t);
                SceneInk.Line(ctx.Canvas, new SKPoint(left, top), new SKPoint(left, baseY - prevH),
                    s.InkFaint, 1.2f, (byte)(160 * t), false);
            }
            // 立面填充
            using (var stepFill = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(i == n - 1 ? s.Accent : s.Accent2, (byte)(20 * t)) })
                ctx.Canvas.DrawRect(new SKRect(left, top, left + stepW * 0.92f, baseY), stepFill);
            // 阶段名
            paint.Color = StoryStyle.Alpha(s.InkDim, (byte)(225 * t));
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, stepW * 0.9f),
                left + stepW * 0.04f, top - b.Height * 0.014f, nameFont, paint);
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * t));
            // The value is drawn above the name, both left-aligned just inside the step.
            StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), left + stepW * 0.04f,
                top - b.Height * 0.042f, valueFont, paint);
        }
        // 最高点旗帜
        if (n > 0)
        {
            float topX = x0 + (n - 1) * stepW + stepW * 0.46f;
            // The flag uses the last step's full height, not the animated one, and its own
            // progress window starts at 0.50.
            float topY = baseY - (float)(b.Height * 0.36f * (pts[n - 1].Value / maxV));
            double flag = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.50, 0.40));
            if (flag > 0)
            {
                SceneInk.Line(ctx.Canvas, new SKPoint(topX, topY), new SKPoint(topX, topY - b.Height * 0.07f),
                    s.Accent, 1.6f, (byte)(230 * flag), false);
                using var flagPath = SceneInk.Polygon(
                    new SKPoint(topX, topY - b.Height * 0.070f),
                    new SKPoint(topX + b.Width * 0.035f, topY - b.Height * 0.058f),
                    new SKPoint(topX, topY - b.Height * 0.044f));
                using (var fp = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent2, (byte)(235 * flag)) })
                    ctx.Canvas.DrawPath(flagPath, fp);
            }
        }
        // 水平基线
        SceneInk.Line(ctx.Canvas, new SKPoint(x0, baseY), new SKPoint(b.Width * 0.90f, baseY),
            s.Ink, 1.2f, 120, false);
    }

    /// <summary>
    /// Arch layout: a half-ellipse stroke that grows from the left end, with up to five nodes and
    /// labels placed along the span once the arch's progress reaches their position.
    /// </summary>
    private void Arch(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var s = ctx.Style;
        int n = Math.Min(pts.Count, 5);
        float baseY = b.Height * 0.70f;
        float rX = b.Width * 0.34f, rY = b.Height * 0.34f;
        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0205f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.019f);
        using var paint = new SKPaint { IsAntialias = true };
        double t0 = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.62));
        // 拱身
        var rect = new SKRect(b.MidX - rX, baseY - rY, b.MidX + rX, baseY + rY);
        using (var path = new SKPath())
        {
            // The sweep grows with t0, so the arch draws from left to right.
            path.AddArc(rect, 180, 180 * (float)t0);
            using var arch = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.6f,
                Color = StoryStyle.Alpha(s.Accent, 190),
            };
            ctx.Canvas.DrawPath(path, arch);
        }
        for (int i = 0; i < n; i++)
        {
            double t = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.10 + i * 0.07, 0.40));
            // frac runs from 0 to 1 across the nodes; a single node uses 0.5.
            float frac = n == 1 ? 0.5f : (float)i / (n - 1);
            float ang = (180 + 180 * frac) * MathF.PI / 180f;
            float x = b.MidX + MathF.Cos(ang) * rX;
            float y = baseY + MathF.Sin(ang) * rY;
            // 落差轴仅到当前进度
            if (frac <= t0)
            {
                SceneInk.Line(ctx.Canvas, new SKPoint(x, y), new SKPoint(x, baseY),
                    s.InkFaint, 1f, (byte)(90 * t), false);
                // The node fill is opaque regardless of t; only the outline and the text fade with
                // t.
                using (var fill = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.BgBottom, 245) })
                    ctx.Canvas.DrawCircle(x, y, b.Height * 0.018f, fill);
                SceneInk.DiscOutline(ctx.Canvas, new SKPoint(x, y), b.Height * 0.018f, s.Accent2, 1.5f, (byte)(230 * t));
                paint.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * t));
                StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, b.Width * 0.17f),
                    x, baseY + b.Height * 0.042f, nameFont, paint);
                paint.Color = StoryStyle.Alpha(s.InkDim, (byte)(215 * t));
                StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), x, baseY + b.Height * 0.072f,
                    valueFont, paint);
            }
        }
        // 跨度地平线
        SceneInk.Line(ctx.Canvas, new SKPoint(b.MidX - rX * 1.10f, baseY), new SKPoint(b.MidX + rX * 1.10f, baseY),
            s.Ink, 1.2f, 130, false);
    }

    /// <summary>
    /// Stage cards: up to four cards centred in a row, each with a large two-digit index, a name
    /// and a value; the last card is highlighted and small arrows sit in the gaps.
    /// </summary>
    private void StageCards(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var s = ctx.Style;
        int n = Math.Min(pts.Count, 4);
        float gap = b.Width * 0.028f;
        // Card width is capped at 19% of the width and shrinks so that cards plus gaps fit in 78%.
        // Example: width 1000 and four cards gives (780 - 84) / 4 = 174, a total of 780, and x0 =
        // 110.
        float cardW = Math.Min(b.Width * 0.19f, (b.Width * 0.78f - gap * (n - 1)) / n);
        float cardH = b.Height * 0.30f;
        float total = n * cardW + (n - 1) * gap;
        float x0 = b.MidX - total / 2f;
        float cardY = b.Height * 0.47f;
        using var bigFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.075f) { Embolden = true };
        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0225f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.019f);
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < n; i++)
        {
            // Cards start 0.09 apart in time and use a slight back-ease overshoot of 1.03.
            double t = StoryCanvas.EaseOutBack(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.09, 0.42), 1.03);
            float left = x0 + i * (cardW + gap);
            var rect = new SKRect(left, cardY - cardH / 2f, left + cardW, cardY + cardH / 2f);
            // The last card is the focus card: Accent stroke, stronger alpha and the filled style
            // flag.
            bool focus = i == n - 1;
            SceneInk.WireBox(ctx.Canvas, rect, focus ? s.Accent : s.InkFaint, 1.4f,
                (byte)((focus ? 230 : 150) * Math.Min(1, t)), (byte)((focus ? 38 : 20) * Math.Min(1, t)), focus,
                0f, b.Height * 0.012f);
            paint.Color = StoryStyle.Alpha(focus ? s.Accent : s.InkFaint, (byte)(150 * t));
            // The index is formatted with two digits, so the first card shows 01.
            StoryCanvas.DrawTextLeft(ctx.Canvas, (i + 1).ToString("00"), left + cardW * 0.10f, rect.Top + cardH * 0.34f,
                bigFont, paint);
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(245 * t));
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, cardW * 0.82f),
                left + cardW * 0.10f, rect.Top + cardH * 0.66f, nameFont, paint);
            paint.Color = StoryStyle.Alpha(s.InkDim, (byte)(225 * t));
            StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), left + cardW * 0.10f,
                rect.Top + cardH * 0.84f, valueFont, paint);
            // 卡片之间的微型箭头
            if (i < n - 1)
            {
                float ax0 = rect.Right + b.Width * 0.004f;
                // The shaft starts 0.4% of the width after the card's right edge and stops 0.8%
                // short of the next card. The triangular head is drawn back from that same end
                // point.
                SceneInk.Line(ctx.Canvas, new SKPoint(ax0, cardY), new SKPoint(ax0 + gap - b.Width * 0.008f, cardY),
                    s.Accent2, 1.2f, (byte)(170 * t), false);
                using var head = SceneInk.Polygon(
                    new SKPoint(ax0 + gap - b.Width * 0.008f, cardY),
                    new SKPoint(ax0 + gap - b.Width * 0.016f, cardY - b.Height * 0.008f),
                    new SKPoint(ax0 + gap - b.Width * 0.016f, cardY + b.Height * 0.008f));
                using (var hp = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent2, (byte)(190 * t)) })
                    ctx.Canvas.DrawPath(head, hp);
            }
        }
    }

    /// <summary>
    /// Radar sweep: three rings and a crosshair, a rotating pointer with a trailing glow sector,
    /// and every point plotted as a dot with its name and value on the right half of the radar.
    /// </summary>
    private void Sweep(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var s = ctx.Style;
        var c = new SKPoint(b.MidX, b.Height * 0.5f);
        float r = b.Height * 0.235f;
        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.019f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.0165f);
        using var paint = new SKPaint { IsAntialias = true };
        // 雷达同心环 + 十字
        for (int i = 1; i <= 3; i++)
            SceneInk.DiscOutline(ctx.Canvas, c, r * i / 3f, s.Accent, 1f, (byte)60);
        SceneInk.Line(ctx.Canvas, new SKPoint(c.X - r, c.Y), new SKPoint(c.X + r, c.Y), s.Accent, 0.9f, (byte)50, false);
        SceneInk.Line(ctx.Canvas, new SKPoint(c.X, c.Y - r), new SKPoint(c.X, c.Y + r), s.Accent, 0.9f, (byte)50, false);
        // 扫描指针 + 扇形余辉
        float sweepAngle = -90f + (float)((ctx.LocalT * 360.0 * 1.6) % 360.0);
        using (var sectorPath = new SKPath())
        {
            sectorPath.MoveTo(c);
            // The glow sector spans the 42 degrees behind the pointer, from the centre out to
            // radius r.
            sectorPath.ArcTo(new SKRect(c.X - r, c.Y - r, c.X + r, c.Y + r), sweepAngle - 42f, 42f, false);
            sectorPath.Close();
            using var glow = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Shader = SKShader.CreateSweepGradient(c,
                    new[] { StoryStyle.Alpha(s.Accent, 0), StoryStyle.Alpha(s.Accent, 90) },
                    new[] { (sweepAngle - 42f) / 360f, sweepAngle / 360f }),
            };
            ctx.Canvas.DrawPath(sectorPath, glow);
        }
        SceneInk.Line(ctx.Canvas, c,
            new SKPoint(c.X + MathF.Cos(sweepAngle * MathF.PI / 180f) * r,
                        c.Y + MathF.Sin(sweepAngle * MathF.PI / 180f) * r),
            s.Accent, 1.8f, (byte)230, true);
        // 测点
        for (int i = 0; i < pts.Count; i++)
        {
            double t = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.15 + i * 0.07, 0.40));
            // Points whose progress is still near zero are skipped entirely.
            if (t <= 0.001) continue;
            // Angles spread evenly from -70 to +70 degrees, so the dots fan across the right side
            // of the centre.
            float ang = (-70f + 140f * i / Math.Max(1, pts.Count - 1)) * MathF.PI / 180f;
            // The distance scatters via (i * 37) % 100. Example: i = 0 gives 0.35r, i = 1 about
            // 0.55r, i = 2 about 0.76r and i = 3 about 0.41r.
            float dist = r * (0.35f + 0.55f * (((i * 37) % 100) / 100f));
            var p = new SKPoint(c.X + MathF.Cos(ang) * dist, c.Y + MathF.Sin(ang) * dist);
            using (var dot = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent2, (byte)(230 * t)) })
                ctx.Canvas.DrawCircle(p, b.Height * 0.007f, dot);
            using (var ring = new SKPaint
            {
                IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f,
                Color = StoryStyle.Alpha(s.Accent2, (byte)(90 * t)),
            })
                ctx.Canvas.DrawCircle(p, b.Height * 0.016f, ring);
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(235 * t));
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, b.Width * 0.14f),
                p.X + b.Width * 0.012f, p.Y - b.Height * 0.004f, nameFont, paint);
            paint.Color = StoryStyle.Alpha(s.InkDim, (byte)(215 * t));
            StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), p.X + b.Width * 0.012f,
                p.Y + b.Height * 0.018f, valueFont, paint);
        }
    }

    /// <summary>
    /// Wave thread: a glowing sine curve across the middle that draws in progressively, with up to
    /// five nodes placed on the curve and alternating labels.
    /// </summary>
    private void Thread(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var s = ctx.Style;
        int n = Math.Min(pts.Count, 5);
        float x0 = b.Width * 0.10f, x1 = b.Width * 0.90f;
        float midY = b.Height * 0.5f;
        float amp = b.Height * 0.085f;
        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.021f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.0175f);
        using var paint = new SKPaint { IsAntialias = true };
        // The reveal progress m is declared outside the path block, so the node loop can hide
        // nodes the curve has not reached yet.
        double m;
        // 连续正弦丝线
        using (var full = new SKPath())
        {
            // 81 samples (steps 0..80) trace 1.5 sine periods (3π), with a 0.6 radian phase shift
            // and an amplitude of 8.5% of the height.
            const int steps = 80;
            for (int step = 0; step <= steps; step++)
            {
                float f = step / (float)steps;
                float x = x0 + (x1 - x0) * f;
                float y = midY + MathF.Sin(f * MathF.PI * 3f + 0.6f) * amp;
                if (step == 0) full.MoveTo(x, y); else full.LineTo(x, y);
            }
            m = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.65));
            using var part = StoryCanvas.PartialPath(full, m);
            StoryCanvas.DrawGlowPath(ctx.Canvas, part, s.Accent, 2.2f, 1f);
        }
        for (int i = 0; i < n; i++)
        {
            double t = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.10 + i * 0.07, 0.40));
            // Nodes are spread evenly over the curve; a lone node sits at the middle fraction 0.5.
            float frac = n == 1 ? 0.5f : (float)i / (n - 1);
            // A node is skipped until the revealed part of the thread has passed its fraction.
            if (frac > m) continue;
            // The node uses the same sine formula as the path, so it lands exactly on the drawn
            // curve.
            var p = new SKPoint(x0 + (x1 - x0) * frac, midY + MathF.Sin(frac * MathF.PI * 3f + 0.6f) * amp);
            using (var node = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.BgBottom, 245) })
                ctx.Canvas.DrawCircle(p, b.Height * 0.016f, node);
            SceneInk.DiscOutline(ctx.Canvas, p, b.Height * 0.016f, s.Accent2, 1.6f, (byte)(235 * t));
            // 标注错落在文字层，避开丝线
            float labelY = (i % 2 == 0) ? p.Y - b.Height * 0.048f : p.Y + b.Height * 0.068f;
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(240 * t));
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, b.Width * 0.17f), p.X, labelY, nameFont, paint);
            paint.Color = StoryStyle.Alpha(s.InkDim, (byte)(215 * t));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), p.X, labelY + b.Height * 0.028f, valueFont, paint);
        }
    }
}
