/*
 * Renders one of twelve animated structure diagrams into a story scene's canvas from a list of
 * named values. Draw first places the heading and fetches the points, then dispatches on the
 * variant string to one layout method, and last overlays the unit and caption. Every layout sizes
 * itself from the scene bounds and derives its fade-in from the scene's local time, eased, so
 * elements appear progressively with small per-item delays. Nothing is kept between calls: fonts
 * and paints are created and disposed inside each frame, and the bubble layout reseeds its random
 * generator every time so its positions repeat across frames.
 */
using SkiaSharp;
namespace PelbeTro.Core.Story;
/// <summary>关系 / 结构 scenes: hub, tree, concentric, venn, matrix, funnel, pyramid, quadrant, onion, chain, bubble.</summary>
public sealed class StructureSceneBody
{
    /// <summary>
    /// The variant string chooses the layout, and unknown or empty variants fall back to the hub
    /// network. The heading is drawn before the body and the unit and caption after it, so those
    /// two sit on top of any shape that reaches them.
    /// </summary>
    public void Draw(SceneRenderContext ctx, string variant)
    {
        SceneBodyShared.Heading(ctx, 0.16f);
        // The point cap is never below 3 even if the scene kind's own limit is smaller. Each
        // layout applies its own tighter cap where it has one: concentric, onion and chain use at
        // most five points.
        var pts = SceneBodyShared.Points(ctx, descending: true, max: Math.Max(3, SceneStyleCatalog.MaxPointsOf(ctx.Scene.Kind)));
        switch (variant)
        {
            case "network": Network(ctx, pts); break;
            case "sankey": Sankey(ctx, pts); break;
            case "tree": Tree(ctx, pts); break;
            case "concentric": Concentric(ctx, pts); break;
            case "venn": Venn(ctx, pts); break;
            case "matrixGrid": MatrixGrid(ctx, pts); break;
            case "funnel": Funnel(ctx, pts); break;
            case "pyramid": Pyramid(ctx, pts); break;
            case "quadrant": Quadrant(ctx, pts); break;
            case "onion": Onion(ctx, pts); break;
            case "chain": Chain(ctx, pts); break;
            case "bubble": Bubble(ctx, pts); break;
            default: Network(ctx, pts); break;
        }
        SceneBodyShared.Unit(ctx, 0.905f, 0.185f);
        SceneBodyShared.Caption(ctx);
    }

    /// <summary>
    /// Hub-and-spoke layout: a central disc labelled 中心 with one spoke per point, evenly spaced
    /// around a circle of radius 0.235 × height.
    /// </summary>
    void Network(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var style = ctx.Style;
        var center = new SKPoint(b.MidX, b.Height * 0.5f);
        // Node size and spoke width are scaled by the value MaxValue returns, not by a sum. The
        // largest point gets a node radius of 0.034 × height, which is about 37 px at 1080 px
        // tall, and a spoke width of 3.4.
        double total = SceneBodyShared.MaxValue(pts);
        float radius = b.Height * 0.235f;
        using var tf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0215f) { Embolden = true };
        using var nf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.019f);
        using var ink = new SKPaint { IsAntialias = true };
        using var fill = new SKPaint { IsAntialias = true };
        double grow = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.03, 0.55));
        float hubR = b.Height * 0.055f;
        // The outer halo starts at 2 × hubR when grow is 0 and shrinks to 1.6 × hubR as grow
        // reaches 1, giving a contracting ring while the hub fades in.
        SceneInk.DiscOutline(ctx.Canvas, center, hubR * (1.6f + 0.4f * (1f - (float)grow)), style.Accent, 1.0f, (byte)(70 * grow));
        fill.Color = StoryStyle.Alpha(style.Accent, (byte)(60 * grow));
        ctx.Canvas.DrawCircle(center, hubR, fill);
        SceneInk.DiscOutline(ctx.Canvas, center, hubR, style.Accent, 1.8f, (byte)(235 * grow));
        ink.Color = StoryStyle.Alpha(style.Ink, (byte)(245 * grow));
        StoryCanvas.DrawTextCenter(ctx.Canvas, "中心", center.X, center.Y + b.Height * 0.008f, tf, ink);
        for (int i = 0; i < pts.Count; i++)
        {
            // Each spoke starts 0.05 later than the one before. Spokes whose eased progress is
            // still near zero are skipped entirely, so they don't draw as invisible strokes.
            double ph = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.10 + i * 0.05, 0.40));
            if (ph <= 0.001) continue;
            // Angles start at −90°, which is straight up because screen y grows downward, and step
            // clockwise. With four points the nodes fall at top, right, bottom and left.
            float a = (-90f + 360f * i / pts.Count) * 3.1415927f / 180f;
            var node = new SKPoint(center.X + (float)Math.Cos(a) * radius, center.Y + (float)Math.Sin(a) * radius);
            float nr = b.Height * (0.014f + 0.020f * (float)(pts[i].Value / total));
            SceneInk.Line(ctx.Canvas, center, node, style.Accent2, 1.0f + 2.4f * (float)(pts[i].Value / total), (byte)(150 * ph));
            // Only the first point's node uses the main accent, marking it as the lead item. All
            // other nodes use the secondary accent.
            fill.Color = StoryStyle.Alpha(i == 0 ? style.Accent : style.Accent2, (byte)(190 * ph));
            ctx.Canvas.DrawCircle(node, nr, fill);
            SceneInk.DiscOutline(ctx.Canvas, node, nr, StoryStyle.Lighten(style.Accent2, 0.4f), 1.2f, (byte)(220 * ph));
            // Labels sit on the same ray as the node, 0.062 × height farther out, so they clear
            // the node disc. The value line is drawn 0.026 × height below the name.
            float lx = center.X + (float)Math.Cos(a) * (radius + b.Height * 0.062f);
            float ly = center.Y + (float)Math.Sin(a) * (radius + b.Height * 0.062f);
            ink.Color = StoryStyle.Alpha(style.Ink, (byte)(235 * ph));
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, tf, b.Width * 0.16f), lx, ly, tf, ink);
            ink.Color = StoryStyle.Alpha(style.InkDim, (byte)(220 * ph));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), lx, ly + b.Height * 0.026f, nf, ink);
        }
    }

    /// <summary>
    /// Flow-ribbon layout. Each point is a source bar on the left, and a curved band runs from it
    /// to a single total bar on the right. Band thickness follows each point's share of the sum.
    /// </summary>
    void Sankey(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var style = ctx.Style;
        double total = SceneBodyShared.Sum(pts);
        float sx = b.Width * 0.20f, tx = b.Width * 0.78f;
        float top = b.Height * 0.28f, bottom = b.Height * 0.72f, height = bottom - top;
        float barW = b.Width * 0.012f, gap = b.Height * 0.014f;
        // Vertical space left after the gaps between bars. minThick is also capped at an equal
        // share of that space, so n minimum bars always fit.
        float usable = height - gap * (pts.Count - 1);
        float minThick = Math.Min(b.Height * 0.052f, usable / pts.Count);
        using var tf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.022f) { Embolden = true };
        using var nf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.0175f);
        using var ink = new SKPaint { IsAntialias = true };
        double grow = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.65));
        float y = top;
        float targetTop = top + height * 0.18f, targetBottom = bottom - height * 0.18f;
        // thickness per point (proportional, with a minimum so small points stay visible)
        float[] th = new float[pts.Count];
        float sum = 0;
        for (int i = 0; i < pts.Count; i++) { th[i] = Math.Max(minThick, (float)(usable * (Math.Abs(pts[i].Value) / total))); sum += th[i]; }
        // If the minimums pushed the total past the usable space, every thickness is scaled down
        // by the same factor. Example with usable 398 px, minThick 52 and values 70, 20, 5, 5: raw
        // sizes 278.6, 79.6, 52, 52 sum to 462.2, and scaling by 0.861 gives 239.9, 68.5, 44.8,
        // 44.8. After this step small bars can end up below minThick.
        if (sum > usable && sum > 0) for (int i = 0; i < pts.Count; i++) th[i] *= usable / sum;
        for (int i = 0; i < pts.Count; i++)
        {
            float th_i = th[i];
            float yTop = y, yBot = y + th_i;
            // Bars are stacked from the top. The running y moves past this bar plus one gap before
            // the next point is handled.
            y = yBot + gap;
            var color = style.SeriesColor(i);
            ctx.Canvas.DrawRect(new SKRect(sx, yTop, sx + barW, yBot),
                new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(color, (byte)(235 * grow)) });
            // The source span from top to bottom is mapped linearly into the narrower target span,
            // the middle 64% of the column. This makes the ribbons converge onto the total bar
            // while keeping their order and their relative thickness.
            float tyTop = targetTop + (targetBottom - targetTop) * (yTop - top) / height;
            float tyBot = targetTop + (targetBottom - targetTop) * (yBot - top) / height;
            using var ribbon = new SKPath();
            // Control points at 45% and 55% of the horizontal run keep the curve's tangents
            // horizontal at both ends, giving an S-shaped band.
            float cx1 = sx + (tx - sx) * 0.45f, cx2 = sx + (tx - sx) * 0.55f;
            ribbon.MoveTo(sx + barW, yTop);
            ribbon.CubicTo(cx1, yTop, cx2, tyTop, tx, tyTop);
            ribbon.LineTo(tx, tyBot);
            ribbon.CubicTo(cx2, tyBot, cx1, yBot, sx + barW, yBot);
            ribbon.Close();
            using var rp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
            // The gradient runs along x only, from alpha 110 at the source to 34 at the target,
            // both scaled by grow, so each ribbon fades toward the total.
            rp.Shader = SKShader.CreateLinearGradient(
                new SKPoint(sx, 0), new SKPoint(tx, 0),
                new[] { StoryStyle.Alpha(color, (byte)(110 * grow)), StoryStyle.Alpha(color, (byte)(34 * grow)) },
                null, SKShaderTileMode.Clamp);
            ctx.Canvas.DrawPath(ribbon, rp);
            // labels
            ink.Color = StoryStyle.Alpha(style.Ink, (byte)(240 * grow));
            StoryCanvas.DrawTextRight(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, tf, b.Width * 0.14f), sx - b.Width * 0.016f, (yTop + yBot) / 2 + b.Height * 0.007f, tf, ink);
            ink.Color = StoryStyle.Alpha(style.InkDim, (byte)(225 * grow));
            StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), sx - b.Width * 0.016f, (yTop + yBot) / 2 + b.Height * 0.032f, nf, ink);
        }
        // target bar
        ctx.Canvas.DrawRect(new SKRect(tx, targetTop, tx + barW, targetBottom),
            new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.Accent, (byte)(235 * grow)) });
        ink.Color = StoryStyle.Alpha(style.Ink, (byte)(245 * grow));
        StoryCanvas.DrawTextLeft(ctx.Canvas, "合计", tx + b.Width * 0.024f, targetTop + b.Height * 0.010f, tf, ink);
        using var bf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.045f) { Embolden = true };
        StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(total), tx + b.Width * 0.024f, targetTop + b.Height * 0.058f, bf, ink);
    }

    /// <summary>
    /// Org-chart layout. A root box holds the scene heading, and one child card per point sits in
    /// equal columns across 76% of the width.
    /// </summary>
    void Tree(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var style = ctx.Style;
        var root = new SKPoint(b.MidX, b.Height * 0.31f);
        float rootY = b.Height * 0.60f;
        float left = b.Width * 0.12f, right = b.Width * 0.88f;
        // Each column gets an equal share of the width whatever the values are. With 4 points on a
        // 1920-wide frame, each column is 364.8 px and each card is 84% of that.
        float colW = (right - left) / pts.Count;
        using var bf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.026f) { Embolden = true };
        using var cf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0205f) { Embolden = true };
        using var nf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.019f);
        using var ink = new SKPaint { IsAntialias = true };
        double grow = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.03, 0.50));
        // root box
        var rootRect = new SKRect(root.X - b.Width * 0.075f, root.Y - b.Height * 0.032f, root.X + b.Width * 0.075f, root.Y + b.Height * 0.032f);
        SceneInk.WireBox(ctx.Canvas, rootRect, style.Accent, 1.8f, (byte)(235 * grow), (byte)(40 * grow), fill: true, radius: 0f, pad: b.Height * 0.008f);
        ink.Color = StoryStyle.Alpha(style.Ink, (byte)(245 * grow));
        // When the scene has no heading, the root shows the fixed label 总览. The text is shortened
        // to 90% of the box width.
        StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(string.IsNullOrWhiteSpace(ctx.Scene.Heading) ? "总览" : ctx.Scene.Heading, bf, rootRect.Width * 0.9f), root.X, root.Y + b.Height * 0.009f, bf, ink);
        for (int i = 0; i < pts.Count; i++)
        {
            // Each branch and card starts 0.05 later than the previous one and is skipped while
            // its progress is near zero.
            double ph = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.12 + i * 0.05, 0.35));
            if (ph <= 0.001) continue;
            float x = left + colW * (i + 0.5f);
            float cardY = rootY;
            SceneInk.Elbow(ctx.Canvas, new SKPoint(root.X, rootRect.Bottom), new SKPoint(x, cardY - b.Height * 0.026f), style.Accent2, 1.2f, (byte)(140 * ph), midY: (rootRect.Bottom + cardY - b.Height * 0.026f) / 2f);
            // child card behind value
            var card = new SKRect(x - colW * 0.42f, cardY - b.Height * 0.026f, x + colW * 0.42f, cardY + b.Height * 0.026f);
            SceneInk.WireBox(ctx.Canvas, card, style.Accent2, 1.3f, (byte)(200 * ph), (byte)(22 * ph), fill: false, radius: 0f, pad: b.Height * 0.008f);
            ink.Color = StoryStyle.Alpha(style.Ink, (byte)(240 * ph));
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, cf, card.Width * 0.86f), x, cardY + b.Height * 0.008f, cf, ink);
            ink.Color = StoryStyle.Alpha(style.InkDim, (byte)(220 * ph));
            // The value is drawn below the card rather than inside it, 0.064 × height under the
            // card's centre line.
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), x, cardY + b.Height * 0.064f, nf, ink);
        }
    }

    /// <summary>
    /// Nested-circle layout. Point 0 is the innermost disc and later points form larger rings
    /// around it, with at most five rings.
    /// </summary>
    void Concentric(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var style = ctx.Style;
        var c = new SKPoint(b.MidX, b.Height * 0.50f);
        // The extra 0.6 step leaves a margin beyond the outermost ring. With three points the step
        // is 0.245/3.6 ≈ 0.068 × height, so the outer ring radius is about 0.204 × height.
        float step = b.Height * 0.245f / (Math.Min(pts.Count, 5) + 0.6f);
        int rings = Math.Min(pts.Count, 5);
        using var lf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.021f) { Embolden = true };
        using var nf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.018f);
        using var ink = new SKPaint { IsAntialias = true };
        using var fill = new SKPaint { IsAntialias = true };
        double grow = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.62));
        // Rings are drawn from outermost to innermost so each smaller disc paints over the larger
        // ones. Ring colours cycle through the first three series colours.
        for (int i = rings - 1; i >= 0; i--)
        {
            float r = step * (i + 1);
            var color = style.SeriesColor(i % 3);
            // Only the innermost disc gets a strong fill (alpha 60). The outer rings stay faint
            // (alpha 22) so they layer without hiding one another.
            fill.Color = StoryStyle.Alpha(color, (byte)((i == 0 ? 60 : 22) * grow));
            ctx.Canvas.DrawCircle(c, r * (float)grow, fill);
            SceneInk.DiscOutline(ctx.Canvas, c, r * (float)grow, color, 1.5f, (byte)(215 * grow));
            ink.Color = StoryStyle.Alpha(style.Ink, (byte)(235 * grow));
            // Each name sits just inside the top of its ring. The innermost name is lifted a
            // further 0.03 × height to make room for the large centre value.
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, lf, b.Width * 0.20f), c.X, c.Y - r + b.Height * 0.008f - (i == 0 ? b.Height * 0.030f : 0), lf, ink);
            if (i > 0)
            {
                ink.Color = StoryStyle.Alpha(style.InkDim, (byte)(215 * grow));
                // Outer ring values sit at 0.72 r along both axes, about 45° toward the upper
                // right and near the ring line.
                StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), c.X + r * 0.72f, c.Y - r * 0.72f, nf, ink);
            }
        }
        using var cf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.055f) { Embolden = true };
        ink.Color = StoryStyle.Alpha(style.Accent, (byte)(245 * grow));
        // Point 0's value is not drawn on its ring. It appears here instead as the large centred
        // figure in the accent colour.
        StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[0].Value), c.X, c.Y + b.Height * 0.019f, cf, ink);
    }

    /// <summary>
    /// Two-circle overlap layout. Point 0 is the left set, point 1 the right set, and an optional
    /// point 2 fills the shared region under a 交集 heading.
    /// </summary>
    void Venn(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var style = ctx.Style;
        // The centres are 0.16 × width apart and each radius is 0.185 × height. At 1920 × 1080
        // that is about 307 px between centres against radii of 200 px, so the circles overlap by
        // about 92 px.
        float r = b.Height * 0.185f;
        var c1 = new SKPoint(b.Width * 0.42f, b.Height * 0.50f);
        var c2 = new SKPoint(b.Width * 0.58f, b.Height * 0.50f);
        double grow = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.58));
        using var fill = new SKPaint { IsAntialias = true };
        using var ink = new SKPaint { IsAntialias = true };
        using var lf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.023f) { Embolden = true };
        using var vf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.026f) { Embolden = true };
        fill.Color = StoryStyle.Alpha(style.Accent, (byte)(54 * grow));
        ctx.Canvas.DrawCircle(c1, r * (float)grow, fill);
        fill.Color = StoryStyle.Alpha(style.Accent2, (byte)(54 * grow));
        ctx.Canvas.DrawCircle(c2, r * (float)grow, fill);
        SceneInk.DiscOutline(ctx.Canvas, c1, r * (float)grow, style.Accent, 1.8f, (byte)(235 * grow));
        SceneInk.DiscOutline(ctx.Canvas, c2, r * (float)grow, style.Accent2, 1.8f, (byte)(235 * grow));
        string a = pts[0].Name;
        // With a single point, the right circle still appears and is labelled 另一侧, but no value is
        // drawn for it.
        string bName = pts.Count > 1 ? pts[1].Name : "另一侧";
        ink.Color = StoryStyle.Alpha(style.Ink, (byte)(240 * grow));
        StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(a, lf, b.Width * 0.20f), c1.X - r * 0.42f, c1.Y - r * 0.62f, lf, ink);
        StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(bName, lf, b.Width * 0.20f), c2.X + r * 0.42f, c2.Y - r * 0.62f, lf, ink);
        // The value text uses fixed alpha rather than grow, so values show at full strength from
        // the first frame while the circles are still growing.
        ink.Color = StoryStyle.Alpha(style.Accent, 235);
        StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[0].Value), c1.X - r * 0.45f, c1.Y + b.Height * 0.008f, vf, ink);
        if (pts.Count > 1) { ink.Color = StoryStyle.Alpha(style.Accent2, 235); StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[1].Value), c2.X + r * 0.45f, c1.Y + b.Height * 0.008f, vf, ink); }
        ink.Color = StoryStyle.Alpha(style.Ink, 245);
        StoryCanvas.DrawTextCenter(ctx.Canvas, "交集", b.MidX, c1.Y - b.Height * 0.012f, lf, ink);
        if (pts.Count > 2)
        {
            // The third point's name gets a narrower width limit, 0.12 × width, so it fits within
            // the overlap region.
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[2].Name, lf, b.Width * 0.12f), b.MidX, c1.Y + b.Height * 0.022f, lf, ink);
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[2].Value), b.MidX, c1.Y + b.Height * 0.056f, vf, ink);
        }
    }

    /// <summary>
    /// Heat-grid layout. Cells are filled row by row, and each cell's fill strength follows its
    /// value relative to the maximum.
    /// </summary>
    void MatrixGrid(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var style = ctx.Style;
        // The grid is roughly square but never narrower than two columns. With 5 points: ceil(√5)
        // = 3 columns and 2 rows. With 1 point: 2 columns and 1 row, leaving one empty cell.
        int cols = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(pts.Count)));
        int rows = (int)Math.Ceiling(pts.Count / (double)cols);
        float padL = b.Width * 0.10f, padR = b.Width * 0.90f, padT = b.Height * 0.28f, padB = b.Height * 0.72f;
        float gap = b.Width * 0.008f;
        float cellW = (padR - padL - gap * (cols - 1)) / cols;
        float cellH = (padB - padT - gap * (rows - 1)) / rows;
        double max = SceneBodyShared.MaxValue(pts);
        using var lf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0195f) { Embolden = true };
        using var vf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.023f) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true };
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        for (int i = 0; i < pts.Count; i++)
        {
            // Row-major placement: index i goes to row i / cols and column i % cols, so the last
            // row may be partly empty.
            int row = i / cols, col = i % cols;
            double ph = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04 + i * 0.04, 0.35));
            var rect = new SKRect(padL + col * (cellW + gap), padT + row * (cellH + gap), padL + col * (cellW + gap) + cellW, padT + row * (cellH + gap) + cellH);
            double frac = pts[i].Value / max;
            // Colour comes from the column, not the index, so each column shares one series
            // colour.
            var color = style.SeriesColor(col);
            // Fill alpha ranges from 14 for a zero value to 144 at the maximum, all scaled by the
            // cell's fade. For example, frac 0.5 at full progress gives 79.
            fill.Color = StoryStyle.Alpha(color, (byte)((14 + 130 * frac) * ph));
            ctx.Canvas.DrawRoundRect(rect, b.Height * 0.008f, b.Height * 0.008f, fill);
            SceneInk.WireBox(ctx.Canvas, rect, color, 1.0f, (byte)(150 * ph), 0, fill: false, radius: 0f, pad: b.Height * 0.008f);
            ink.Color = StoryStyle.Alpha(style.Ink, (byte)(245 * ph));
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, lf, rect.Width * 0.86f), rect.Left + cellW * 0.08f, rect.Top + cellH * 0.40f, lf, ink);
            ink.Color = StoryStyle.Alpha(style.Ink, (byte)(240 * ph));
            StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), rect.Left + cellW * 0.08f, rect.Top + cellH * 0.78f, vf, ink);
        }
    }

    /// <summary>
    /// Funnel layout. Each stage is a trapezoid whose top width follows its own value and whose
    /// bottom width follows the next stage's value, so adjacent stages join edge to edge.
    /// </summary>
    void Funnel(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var style = ctx.Style;
        double max = SceneBodyShared.MaxValue(pts);
        float top = b.Height * 0.28f, bottom = b.Height * 0.72f;
        // Stages share the vertical band equally. Each stage uses 92% of its slot, leaving a small
        // gap below.
        float step = (bottom - top) / pts.Count;
        float maxW = b.Width * 0.44f;
        using var lf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.022f) { Embolden = true };
        using var vf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.023f) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true };
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        for (int i = 0; i < pts.Count; i++)
        {
            double ph = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04 + i * 0.07, 0.40));
            // Widths are scaled by the stage's own progress, so each trapezoid grows out from the
            // centre line as it appears.
            float wThis = maxW * (float)(pts[i].Value / max) * (float)ph;
            // The next stage's value is scaled by this stage's progress, which keeps the shared
            // edge consistent while this stage animates. The last stage has no successor and
            // narrows to 88% of its own width.
            float wNext = i + 1 < pts.Count ? maxW * (float)(pts[i + 1].Value / max) * (float)ph : wThis * 0.88f;
            float yt = top + i * step, yb = yt + step * 0.92f;
            // The funnel is shifted left by 0.04 × width to leave room for the value column on the
            // right.
            float cx = b.MidX - b.Width * 0.04f;
            var color = style.SeriesColor(i);
            // The fill is not faded by progress. Its alpha drops by 8 per stage from 70, so lower
            // stages look lighter.
            fill.Color = StoryStyle.Alpha(color, (byte)(70 - i * 8));
            using (var path = SceneInk.Quad(new SKPoint(cx - wThis / 2, yt), new SKPoint(cx + wThis / 2, yt), new SKPoint(cx + wNext / 2, yb), new SKPoint(cx - wNext / 2, yb)))
                ctx.Canvas.DrawPath(path, fill);
            SceneInk.Line(ctx.Canvas, new SKPoint(cx - wThis / 2, yt), new SKPoint(cx + wThis / 2, yt), color, 1.6f, (byte)(220 * ph));
            SceneInk.Line(ctx.Canvas, new SKPoint(cx - wThis / 2, yt), new SKPoint(cx - wNext / 2, yb), color, 1.2f, (byte)(170 * ph));
            SceneInk.Line(ctx.Canvas, new SKPoint(cx + wThis / 2, yt), new SKPoint(cx + wNext / 2, yb), color, 1.2f, (byte)(170 * ph));
            ink.Color = StoryStyle.Alpha(style.Ink, (byte)(240 * ph));
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, lf, maxW * 0.7f), cx, (yt + yb) / 2 + b.Height * 0.008f, lf, ink);
            ink.Color = StoryStyle.Alpha(style.InkDim, (byte)(230 * ph));
            // Values line up in one column just past the widest possible stage, maxW / 2 + 0.03 ×
            // width from the centre, whatever each stage's actual width is.
            StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx + maxW / 2 + b.Width * 0.03f, (yt + yb) / 2 + b.Height * 0.008f, vf, ink);
        }
    }

    /// <summary>
    /// Pyramid layout. Tier widths depend only on position, not on value, growing linearly from a
    /// point at the top to the full base at the bottom.
    /// </summary>
    void Pyramid(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var style = ctx.Style;
        float cx = b.Width * 0.42f;
        float top = b.Height * 0.28f;
        float bottom = b.Height * 0.72f;
        float widthScale = b.Width * 0.24f;
        float step = (bottom - top) / pts.Count;
        using var lf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.021f) { Embolden = true };
        using var vf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.022f) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true };
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.3f };
        for (int i = 0; i < pts.Count; i++)
        {
            double ph = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04 + i * 0.07, 0.42));
            float yt = top + i * step, yb = yt + step * 0.94f;
            // The half-width at the top of tier i is widthScale × i / n, so tier 0 is a triangle.
            // With 4 points the half-widths at the tier edges are 0, 0.06, 0.12, 0.18 and 0.24 ×
            // width.
            float wA = widthScale * ((float)i / pts.Count) * (float)ph;
            float wB = widthScale * ((i + 1f) / pts.Count) * (float)ph;
            // Colours are taken in reverse order, so the base tier gets series colour 0.
            var color = style.SeriesColor(pts.Count - 1 - i);
            using (var path = SceneInk.Quad(new SKPoint(cx - wA, yt), new SKPoint(cx + wA, yt), new SKPoint(cx + wB, yb), new SKPoint(cx - wB, yb)))
            {
                // The fill alpha steps down by 6 per tier from 64 and is not faded. The lightened
                // outline is faded by progress.
                fill.Color = StoryStyle.Alpha(color, (byte)(64 - i * 6));
                ctx.Canvas.DrawPath(path, fill);
                stroke.Color = StoryStyle.Alpha(StoryStyle.Lighten(color, 0.35f), (byte)(190 * ph));
                ctx.Canvas.DrawPath(path, stroke);
            }
            ink.Color = StoryStyle.Alpha(style.Ink, (byte)(240 * ph));
            // The name is limited to 1.8 × the tier's bottom half-width, about 90% of its base.
            // Names in the narrow top tiers are therefore shortened hardest.
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, lf, wB * 1.8f), cx, (yt + yb) / 2 + b.Height * 0.008f, lf, ink);
            ink.Color = StoryStyle.Alpha(style.InkDim, (byte)(230 * ph));
            // Values are placed in one column 0.05 × width past the widest base, so they never
            // overlap a tier.
            StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx + widthScale + b.Width * 0.05f, (yt + yb) / 2 + b.Height * 0.008f, vf, ink);
        }
    }

    /// <summary>
    /// Scatter-on-quadrants layout. A framed box is split into four by centre lines, and one dot
    /// per point is placed inside it.
    /// </summary>
    void Quadrant(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var style = ctx.Style;
        float left = b.Width * 0.14f, right = b.Width * 0.86f, top = b.Height * 0.28f, bottom = b.Height * 0.70f;
        var rect = new SKRect(left, top, right, bottom);
        using var ink = new SKPaint { IsAntialias = true };
        using var lf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0195f) { Embolden = true };
        // The frame, dividers and ticks use fixed alpha and appear at once. Only the dots and
        // their labels fade in.
        SceneInk.WireBox(ctx.Canvas, rect, style.InkFaint, 1.1f, 120, 0, fill: false, radius: 0f, pad: 0f);
        SceneInk.Line(ctx.Canvas, new SKPoint(rect.MidX, rect.Top), new SKPoint(rect.MidX, rect.Bottom), style.InkFaint, 1.1f, 120);
        SceneInk.Line(ctx.Canvas, new SKPoint(rect.Left, rect.MidY), new SKPoint(rect.Right, rect.MidY), style.InkFaint, 1.1f, 120);
        // axis ticks
        SceneInk.Line(ctx.Canvas, new SKPoint(rect.Left, rect.Top - b.Height * 0.010f), new SKPoint(rect.Left, rect.Top), style.InkFaint, 1.2f, 120);
        SceneInk.Line(ctx.Canvas, new SKPoint(rect.Right + b.Width * 0.010f, rect.Bottom), new SKPoint(rect.Right, rect.Bottom), style.InkFaint, 1.2f, 120);
        double max = SceneBodyShared.MaxValue(pts);
        for (int i = 0; i < pts.Count; i++)
        {
            double ph = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.06, 0.40));
            // Horizontal position comes from the index alone: points are spread evenly over the
            // middle 76% of the box. With 4 points, index 0 sits at 0.12 + 0.76 × 0.125 = 0.215 of
            // the box width.
            float x = rect.Left + rect.Width * (0.12f + 0.76f * ((i + 0.5f) / pts.Count));
            // Vertical position follows value / max, mapped into 10%–90% of the box height
            // measured up from the bottom. The largest value lands at 90%.
            float y = rect.Bottom - rect.Height * (0.10f + 0.80f * (float)(pts[i].Value / max));
            var col = style.SeriesColor(i);
            using (var halo = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(col, (byte)(54 * ph)) })
                ctx.Canvas.DrawCircle(x, y, b.Height * 0.034f, halo);
            using (var dot = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(col, (byte)(245 * ph)) })
                ctx.Canvas.DrawCircle(x, y, b.Height * 0.014f, dot);
            ink.Color = StoryStyle.Alpha(style.Ink, (byte)(240 * ph));
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, lf, b.Width * 0.14f), x + b.Width * 0.016f, y + b.Height * 0.006f, lf, ink);
            ink.Color = StoryStyle.Alpha(style.InkDim, (byte)(220 * ph));
            using var vf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.019f);
            StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), x + b.Width * 0.016f, y + b.Height * 0.028f, vf, ink);
        }
    }

    /// <summary>
    /// Half-ring layout. Up to five semicircular arcs share a centre low in the frame and sit on a
    /// horizontal baseline, with point 0 as the innermost arc.
    /// </summary>
    void Onion(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var style = ctx.Style;
        var c = new SKPoint(b.MidX, b.Height * 0.68f);
        float maxR = b.Width * 0.36f;
        int rings = Math.Min(pts.Count, 5);
        using var lf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.021f) { Embolden = true };
        using var vf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.018f);
        using var ink = new SKPaint { IsAntialias = true };
        double grow = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.62));
        for (int i = rings - 1; i >= 0; i--)
        {
            // Radii are evenly spaced fractions of maxR. With 4 rings they are 0.25, 0.5, 0.75 and
            // 1.0 × maxR, where maxR is 0.36 × width.
            float r = maxR * (i + 1) / rings;
            var color = style.SeriesColor(i % 3);
            var rect = new SKRect(c.X - r, c.Y - r, c.X + r, c.Y + r);
            // The arc starts at 180°, the left end, and sweeps clockwise over the top by 180 ×
            // grow, so each half-ring draws itself from left to right. The innermost arc uses a
            // heavier stroke.
            using (var arc = new SKPath()) { arc.AddArc(rect, 180, 180f * (float)grow); using (var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = i == 0 ? 2.4f : 1.6f, Color = StoryStyle.Alpha(color, (byte)(215 * grow)) }) ctx.Canvas.DrawPath(arc, p); }
            ink.Color = StoryStyle.Alpha(style.Ink, (byte)(235 * grow));
            // The name sits inside its arc at 0.62 r above the baseline. The value is just below
            // the baseline, offset right by 0.42 r, so successive values step outward.
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, lf, r * 1.2f), c.X, c.Y - r * 0.62f, lf, ink);
            ink.Color = StoryStyle.Alpha(style.InkDim, (byte)(215 * grow));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), c.X + r * 0.42f, c.Y + b.Height * 0.022f, vf, ink);
        }
        // The baseline is drawn last, across the full span plus 0.03 × width on each side, over
        // the arc ends.
        SceneInk.Line(ctx.Canvas, new SKPoint(c.X - maxR - b.Width * 0.03f, c.Y), new SKPoint(c.X + maxR + b.Width * 0.03f, c.Y), style.InkFaint, 1.2f, 110);
    }

    /// <summary>
    /// Step-chain layout. Up to five rounded boxes sit in a row, joined left to right by arrows,
    /// each with a two-digit step number above it.
    /// </summary>
    void Chain(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var style = ctx.Style;
        int count = Math.Min(pts.Count, 5);
        float pad = b.Width * 0.09f, right = b.Width * 0.91f;
        float gap = b.Width * 0.035f;
        // Boxes share the width left after the gaps. At 1920 wide with 5 boxes: (1574.4 − 4 ×
        // 67.2) / 5 ≈ 261 px each.
        float cellW = (right - pad - gap * (count - 1)) / count;
        float boxH = b.Height * 0.12f;
        float y = b.Height * 0.46f;
        using var lf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0215f) { Embolden = true };
        using var vf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.026f) { Embolden = true };
        using var ink = new SKPaint { IsAntialias = true };
        for (int i = 0; i < count; i++)
        {
            double ph = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04 + i * 0.08, 0.38));
            float x = pad + i * (cellW + gap);
            var box = new SKRect(x, y - boxH / 2, x + cellW, y + boxH / 2);
            // The first step is highlighted with the main accent, a filled box and an
            // accent-coloured value. Later steps are outline only.
            var col = i == 0 ? style.Accent : style.Accent2;
            SceneInk.WireBox(ctx.Canvas, box, col, 1.5f, (byte)(220 * ph), (byte)((i == 0 ? 44 : 22) * ph), fill: i == 0, radius: b.Height * 0.018f, pad: 0);
            ink.Color = StoryStyle.Alpha(style.Ink, (byte)(245 * ph));
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, lf, cellW * 0.86f), box.MidX, y - b.Height * 0.004f, lf, ink);
            ink.Color = StoryStyle.Alpha(i == 0 ? style.Accent : style.InkDim, (byte)(235 * ph));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), box.MidX, y + b.Height * 0.042f, vf, ink);
            if (i < count - 1)
            {
                // The arrow spans the gap between this box and the next, inset 0.006 × width at
                // each end. It fades with the box it leaves, not the box it points to.
                float lx = box.Right + b.Width * 0.006f, rx = box.Right + gap - b.Width * 0.006f;
                SceneInk.Line(ctx.Canvas, new SKPoint(lx, y), new SKPoint(rx, y), style.Accent2, 1.4f, (byte)(180 * ph));
                using var tri = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.Accent2, (byte)(200 * ph)) };
                // The triangle's tip is at the arrow's right end, and its base is 0.01 × width
                // behind the tip.
                using var head = SceneInk.Polygon(new SKPoint(rx, y), new SKPoint(rx - b.Width * 0.010f, y - b.Height * 0.010f), new SKPoint(rx - b.Width * 0.010f, y + b.Height * 0.010f));
                ctx.Canvas.DrawPath(head, tri);
            }
            ink.Color = StoryStyle.Alpha(style.InkFaint, (byte)(190 * ph));
            using var idx = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.017f);
            // Step numbers are 1-based and zero-padded to two digits, so 01 to 05.
            StoryCanvas.DrawTextLeft(ctx.Canvas, (i + 1).ToString("00"), box.Left + b.Width * 0.008f, box.Top - b.Height * 0.010f, idx, ink);
        }
    }

    /// <summary>
    /// Bubble layout. One circle per point has a radius scaled by value and a position jittered
    /// around an evenly spaced slot.
    /// </summary>
    void Bubble(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var b = ctx.Bounds;
        var style = ctx.Style;
        double max = SceneBodyShared.MaxValue(pts);
        // The generator is created anew every frame from a seed that depends only on the point
        // count. Each frame therefore starts from the same seed and the bubbles stay in place
        // rather than jumping. The two Range calls per point must stay in the same order, or every
        // later bubble would move.
        var rng = new StoryCanvas.Rng((uint)(0xB0BB + pts.Count * 31));
        using var lf = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0195f) { Embolden = true };
        using var vf = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.018f);
        using var ink = new SKPaint { IsAntialias = true };
        var placed = new List<(SKPoint pt, float r)>();
        for (int i = 0; i < pts.Count; i++)
        {
            double ph = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.06, 0.45));
            // The radius runs from 0.035 × height for a zero value to 0.12 × height at the
            // maximum.
            float r = b.Height * (0.035f + 0.085f * (float)(pts[i].Value / max));
            float slot = b.Width * 0.78f / pts.Count;
            // Each bubble gets an equal horizontal slot across 78% of the width and is nudged up
            // to ±18% of the slot sideways. Its vertical position is jittered by ±0.11 × height
            // around the middle.
            float x = b.Width * 0.11f + slot * (i + 0.5f) + (float)rng.Range(-slot * 0.18f, slot * 0.18f);
            float y = b.Height * 0.5f + (float)rng.Range(-b.Height * 0.11f, b.Height * 0.11f);
            var col = style.SeriesColor(i);
            using (var halo = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(col, (byte)(52 * ph)) })
                ctx.Canvas.DrawCircle(x, y, r * (float)ph, halo);
            SceneInk.DiscOutline(ctx.Canvas, new SKPoint(x, y), r * (float)ph, StoryStyle.Lighten(col, 0.3f), 1.5f, (byte)(225 * ph));
            // The small highlight disc is offset up and left and is not scaled by progress. It
            // fades in at its final size while the bubble grows.
            using (var glare = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(StoryColors.White, (byte)(40 * ph)) })
                ctx.Canvas.DrawCircle(x - r * 0.30f, y - r * 0.32f, r * 0.22f, glare);
            ink.Color = StoryStyle.Alpha(style.Ink, (byte)(240 * ph));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), x, y + b.Height * 0.008f, vf, ink);
            ink.Color = StoryStyle.Alpha(style.InkDim, (byte)(225 * ph));
            // The name goes below the bubble at its final radius, not its animated one, and may be
            // up to 1.4 slot widths long. Neighbouring names may overlap when there are many
            // points.
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, lf, slot * 1.4f), x, y + r + b.Height * 0.030f, lf, ink);
            placed.Add((new SKPoint(x, y), r));
        }
    }
}
