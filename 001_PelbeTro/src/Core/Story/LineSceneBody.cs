/*
 * Renders the data area of one story scene. Draw builds a SeriesData view from the scene, draws
 * the shared heading, and dispatches on the variant string to one of eighteen private drawing
 * methods. It then draws the shared unit note and caption on top. SeriesData aligns up to three
 * series to one common length and year axis, and supplies the X/Y mappings most variants share;
 * area, candle, waterfall, slope, dual and spark build their own scales instead. Every variant
 * turns ctx.LocalT into an eased progress value and uses it to clip, cut, grow or fade what it
 * draws, so calling Draw once per frame makes the picture advance with time. No state is kept
 * between calls, and every paint, font and path is created and disposed inside the call that uses
 * it.
 */
using DorriTro.DataAgent;
using PelbeTro.Services;
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>数据叙事场景的画面渲染：
/// 折线推进 + 面积 + 峰值标注，统一的横向"笔触"揭示，坐标轴与年份标签常驻；
/// 视觉形式按变体名在运行时切换。
/// x = 系列中的点（index），y = 数值；X 轴标签 = 年份，
/// 单系列面积，>1 系列叠加。数据统一从 Scene 读取（只有扁平点时走单序列兜底）。</summary>
public sealed class LineSceneBody
{
    /// <summary>变体数据视图：把 Scene 里的多系列（或单序列点）对齐成同一条年份轴，
    /// 缺值重复上一期；范围按全量取 min/max 并做最小极差保护。</summary>
    private sealed class SeriesData
    {
        /// <summary>
        /// Holds only the series that passed the filter in From, each padded to the same length, so
        /// index i means the same year in every series.
        /// </summary>
        public List<StorySeries> Series { get; } = new();
        /// <summary>
        /// Has one label per index and is never shorter than the value lists; blank or missing
        /// scene years are replaced by 1-based position numbers.
        /// </summary>
        public List<string> Years { get; } = new();
        /// <summary>
        /// Min and Max are global across all kept series rather than per series, so overlaid series
        /// share one vertical scale; spark and dual compute their own ranges instead.
        /// </summary>
        public double Min { get; private set; }
        public double Max { get; private set; }
        /// <summary>
        /// Taken from the first series because From pads every series to the longest length. It is
        /// 0 only when no series qualified, which Draw uses to skip the scene. Whenever it is
        /// non-zero it is at least 2, because From accepts only series with two or more values; the
        /// drawing methods rely on this when they index pts[0] and pts[^1].
        /// </summary>
        public int Count => Series.Count == 0 ? 0 : Series[0].Values.Count;

        /// <summary>
        /// Builds the aligned view from the scene: pick the usable series, pad them to one length,
        /// label every index with a year, then compute the shared value range.
        /// </summary>
        public static SeriesData From(SceneRenderContext ctx)
        {
            var d = new SeriesData();
            var scene = ctx.Scene;
            // Keeps series with at least two values, in scene order, and takes at most the first
            // three of them; series with a single value are dropped without notice.
            var ok = scene.Series.Where(s => s.Values.Count >= 2).Take(3).ToList();
            // Used only when no series qualified: the flat point list then becomes one series,
            // named after the heading or after the default label when the heading is blank.
            if (ok.Count == 0 && scene.Points.Count >= 2)
                ok = new() { new StorySeries(string.IsNullOrWhiteSpace(scene.Heading) ? "数值" : scene.Heading,
                    scene.Points.Select(p => p.Value).ToArray()) };
            // On an empty result Count is 0 and Min and Max stay 0; Draw returns before using
            // them.
            if (ok.Count == 0) return d;

            // n ends up as the longest kept series length; this becomes Count for every series.
            int n = ok[0].Values.Count;
            foreach (var s in ok) if (s.Values.Count > n) n = s.Values.Count;
            foreach (var s in ok)
            {
                // Copies the values so padding never changes the scene's own series. Shorter
                // series are padded by repeating their last value, e.g. [1, 2] padded to length 4
                // becomes [1, 2, 2, 2].
                var vs = s.Values.ToList();
                while (vs.Count < n) vs.Add(vs.Count > 0 ? vs[^1] : 0);
                // Blank series names get the same default label used for the point fallback, so
                // the legend and the slope labels always have text.
                d.Series.Add(new StorySeries(string.IsNullOrWhiteSpace(s.Name) ? "数值" : s.Name, vs.ToArray()));
            }
            // For example, with three scene years Y0, Y1 and Y2 and n = 5, the labels are Y0, Y1,
            // Y2, "4" and "5".
            for (int i = 0; i < n; i++)
                d.Years.Add(i < scene.Years.Count && !string.IsNullOrWhiteSpace(scene.Years[i])
                    ? scene.Years[i] : (i + 1).ToString());

            // Min and Max are computed after padding, but padding only repeats existing values, so
            // it never changes them.
            d.Min = d.Series.Min(s => s.Values.Min());
            d.Max = d.Series.Max(s => s.Values.Max());
            // A flat data set (all values equal) would give a zero range. Widening it by one on
            // each side keeps later divisions finite and puts the line in the middle; for example,
            // all values 5 give Min 4 and Max 6.
            if (d.Max - d.Min < 1e-6) { d.Max += 1; d.Min -= 1; }
            return d;
        }

        /// <summary>把第 i 期映射到绘图区 x（首尾贴齐绘图区两端）。</summary>
        public float X(int i, SKRect plot)
        {
            // Maps index i evenly across the plot width. With Count 5 and a plot from x = 100 to x
            // = 900, index 2 lands at 100 + 800 * 2 / 4 = 500. The Max(1, c - 1) guard keeps the
            // divisor positive.
            int c = Count;
            return plot.Left + plot.Width * i / Math.Max(1, c - 1);
        }

        /// <summary>把数值映射到绘图区 y，上下各留 pad 比例的余量（范围取全量加载后 min/max）。</summary>
        public float Y(double v, SKRect plot, double pad = 0.1)
        {
            // The range is floored at 1e-6, so the padding below never works on a zero span.
            double range = Math.Max(1e-6, Max - Min);
            // The range is widened by pad on both ends. With Min 0, Max 100 and pad 0.1, lo is -10
            // and hi is 110.
            double lo = Min - range * pad, hi = Max + range * pad;
            // Continuing that example, v = 50 gives t = 60 / 120 = 0.5, which is mid-height. Min
            // gives t of about 0.083 and Max about 0.917, so the extremes sit roughly 8% inside
            // the plot edges.
            double t = (v - lo) / Math.Max(1e-6, hi - lo);
            // Screen y grows downward, so larger values are subtracted further from the plot
            // bottom.
            return plot.Bottom - (float)(t * plot.Height);
        }

        /// <summary>
        /// Maps one series to screen points using the shared X and Y; seriesIndex must be below
        /// Series.Count. Callers choose pad: mountain passes 0.02 to put the ridge near the top,
        /// and horizon passes 0.15 to leave more room.
        /// </summary>
        public List<SKPoint> Points(int seriesIndex, SKRect plot, double pad = 0.1)
        {
            var list = new List<SKPoint>(Count);
            for (int i = 0; i < Count; i++)
                list.Add(new SKPoint(X(i, plot), Y(Series[seriesIndex].Values[i], plot, pad)));
            return list;
        }
    }

    /// <summary>
    /// Runs once per frame. When no usable data exists it returns before drawing anything,
    /// including the heading. Otherwise it layers heading, chart body, unit note and caption in
    /// that order, so the last two paint over whatever the variant drew.
    /// </summary>
    public void Draw(SceneRenderContext ctx, string variant)
    {
        // The data view is rebuilt on every call from ctx, so changes to the scene show up on the
        // next frame.
        var data = SeriesData.From(ctx);
        if (data.Count == 0) return;

        SceneBodyShared.Heading(ctx, 0.16f);
        // Variant names are matched exactly and case-sensitively; any other name, including null,
        // falls to the default branch and draws the grid chart.
        switch (variant)
        {
            case "grid": Grid(ctx, data); break;
            case "mountain": Mountain(ctx, data); break;
            case "area": Area(ctx, data); break;
            case "step": Step(ctx, data); break;
            case "spiral": Spiral(ctx, data); break;
            case "radar": Radar(ctx, data); break;
            case "ringTime": RingTime(ctx, data); break;
            case "spark": Spark(ctx, data); break;
            case "dual": Dual(ctx, data); break;
            case "small": Small(ctx, data); break;
            case "beam": Beam(ctx, data); break;
            case "polar": Polar(ctx, data); break;
            case "timeline": Timeline(ctx, data); break;
            case "candle": Candle(ctx, data); break;
            case "contour": Contour(ctx, data); break;
            case "slope": Slope(ctx, data); break;
            case "waterfall": Waterfall(ctx, data); break;
            case "horizon": Horizon(ctx, data); break;
            default: Grid(ctx, data); break;
        }
        // Drawn after the body so the footer text is never covered by a chart fill.
        SceneBodyShared.Unit(ctx, 0.905f, 0.185f);
        SceneBodyShared.Caption(ctx);
    }

    /// <summary>
    /// Default vertical band is 0.30 to 0.72. Candle and waterfall pass their own fractions;
    /// mountain, beam, contour and horizon build their rectangles directly instead of using this
    /// helper.
    /// </summary>
    private static SKRect Plot(SceneRenderContext ctx, float top = 0.30f, float bottom = 0.72f)
        => SceneBodyShared.Plot(ctx, top, bottom);

    /// <summary>底部年份：多系列共用同一条 x 轴，标签按最大点数均匀抽样。</summary>
    private static void YearTicks(SceneRenderContext ctx, SeriesData data, SKRect plot, int maxTicks = 7)
    {
        var b = ctx.Bounds;
        // Font size scales with canvas height (1.85%), so labels keep their proportion at any
        // output resolution.
        using var font = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0185f);
        using var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(ctx.Style.InkFaint, 210) };
        // step = ceil(Count / maxTicks). For 20 years with maxTicks 7, step is 3, so labels go at
        // indices 0, 3, …, 18; the final year is labelled only when its index is a multiple of
        // step.
        int step = Math.Max(1, (int)Math.Ceiling(data.Count / (double)maxTicks));
        // Labels sit 3.4% of canvas height below the bottom edge of whatever rectangle the caller
        // passes, which is how beam and contour move them lower.
        for (int i = 0; i < data.Count; i += step)
            StoryCanvas.DrawTextCenter(ctx.Canvas, data.Years[i], data.X(i, plot),
                plot.Bottom + b.Height * 0.034f, font, paint);
    }

    /// <summary>多系列图例：色板按系列顺序取色。</summary>
    private static void Legend(SceneRenderContext ctx, SeriesData data, float baselineY)
        => SceneBodyShared.Legend(ctx, data.Series.Select((s, i) => (s.Name, ctx.Style.SeriesColor(i))).ToList(), baselineY, ctx.Bounds.Width * 0.91f);

    // =================== grid：折线推进 + 面积 ===================

    private void Grid(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        // Plot band from the shared helper with its default 0.30 to 0.72 fractions.
        var plot = Plot(ctx);
        // Five horizontal guides at 0, 25, 50, 75 and 100% of plot height. They are fixed
        // divisions and are not tied to data values.
        using (var grid = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f,
                                        Color = StoryStyle.Alpha(style.Ink, 26) })
            for (int i = 0; i <= 4; i++)
            {
                float y = plot.Bottom - plot.Height * i / 4f;
                ctx.Canvas.DrawLine(plot.Left, y, plot.Right, y, grid);
            }

        YearTicks(ctx, data, plot);

        // prog is the eased reveal fraction. The clip edge, the partial stroke and the head dot
        // all use it, so fill, line and head advance together.
        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.08, 0.70));
        // drawX converts prog into the screen x where the reveal currently ends; it is used only
        // as the clip's right edge.
        float drawX = plot.Left + plot.Width * (float)prog;
        for (int si = 0; si < data.Series.Count; si++)
        {
            // All series use the shared Min/Max through data.Points, so overlaid lines are
            // directly comparable in height.
            var pts = data.Points(si, plot);
            using var curve = StoryCanvas.SmoothPath(pts, 0.5f);
            var c = style.SeriesColor(si);
            // 填充：折线下方渐变到透明（揭示随进度生长），首条系列更浓，其余更淡
            ctx.Canvas.Save();
            // The clip reaches 4 px left of the plot and 5% of canvas height above it, so content
            // just outside the plot near the top is not cut. Its right edge is drawX, which is
            // what reveals the fill from left to right.
            ctx.Canvas.ClipRect(new SKRect(plot.Left - 4, plot.Top - b.Height * 0.05f, drawX, plot.Bottom + 2));
            // The fill copies the smoothed curve and closes it through the plot's bottom-right and
            // bottom-left corners. The gradient runs from alpha 70 for the first series (30 for
            // the others) at the plot top down to transparent at the plot bottom.
            using (var fill = new SKPath(curve))
            {
                fill.LineTo(plot.Right, plot.Bottom);
                fill.LineTo(plot.Left, plot.Bottom);
                fill.Close();
                using var fillP = new SKPaint
                {
                    IsAntialias = true, Style = SKPaintStyle.Fill,
                    Shader = SKShader.CreateLinearGradient(new SKPoint(0, plot.Top), new SKPoint(0, plot.Bottom),
                        new[] { StoryStyle.Alpha(c, (byte)(si == 0 ? 70 : 30)), StoryStyle.Alpha(c, 0) }, null, SKShaderTileMode.Clamp)
                };
                ctx.Canvas.DrawPath(fill, fillP);
            }
            // Pairs with the Save above. Without it the clip would also cut the stroke and every
            // later series.
            ctx.Canvas.Restore();
            // The stroke is not clipped; it is cut by PartialPath with the same prog. The first
            // series gets a thicker width and full opacity, the others 2.0 and 0.7.
            using var partial = StoryCanvas.PartialPath(curve, prog);
            StoryCanvas.DrawGlowPath(ctx.Canvas, partial, c, si == 0 ? 2.8f : 2.0f, si == 0 ? 1f : 0.7f);
            // Until the reveal is essentially complete (prog < 0.999), a dot marks the moving
            // head. After that the dot settles on the last point and the final value is written
            // right-aligned above it.
            if (prog < 0.999)
            {
                // The head position is interpolated from the point list by prog rather than
                // measured along the smoothed curve.
                var head = PointAt(pts, prog);
                StoryCanvas.DrawGlowDot(ctx.Canvas, head, b.Height * 0.006f, c);
            }
            else if (pts.Count > 0)
            {
                var last = pts[^1];
                StoryCanvas.DrawGlowDot(ctx.Canvas, last, b.Height * 0.006f, c);
                using var font = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.030f);
                font.Embolden = true;
                using var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.Ink, 245) };
                // Text is right-aligned at the plot's right edge and placed 2.4% of height above
                // the last point. With several series, each one writes its own final value.
                StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(data.Series[si].Values[^1]), plot.Right, last.Y - b.Height * 0.024f, font, paint);
            }
        }
        // The legend is shown only when there is more than one series to tell apart.
        if (data.Series.Count > 1)
            Legend(ctx, data, b.Height * 0.215f);
    }

    /// <summary>
    /// Linear interpolation along a polyline by index fraction t. For 5 points and t = 0.6, f =
    /// 2.4, so i = 2 and u = 0.4, giving 40% of the way from point 2 to point 3.
    /// </summary>
    private static SKPoint PointAt(List<SKPoint> points, double t)
    {
        // A single point is returned as is. The only caller in this file passes two or more
        // points.
        if (points.Count == 1) return points[0];
        double f = t * (points.Count - 1);
        // The index is clamped to Count - 2 so that t = 1 gives i = Count - 2 and u = 1, landing
        // exactly on the last point instead of reading past the end.
        int i = Math.Clamp((int)f, 0, points.Count - 2);
        float u = (float)(f - i);
        var a = points[i]; var c = points[i + 1];
        return new SKPoint(a.X + (c.X - a.X) * u, a.Y + (c.Y - a.Y) * u);
    }

    // =================== mountain：山体峰顶 + 标注 ===================

    private void Mountain(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        // Uses its own fixed rectangle (5–95% of width, 34–80% of height) instead of the Plot
        // helper, giving the mountain a taller and wider area. Only the first series is drawn.
        var plot = new SKRect(b.Width * 0.05f, b.Height * 0.34f, b.Width * 0.95f, b.Height * 0.80f);
        // Pad 0.02 puts the highest point almost at the plot top, which makes the peak stand out.
        var pts = data.Points(0, plot, 0.02);
        var c = style.Accent;
        // Here Seg receives 0.04 and 0.75, so this reveal starts and runs on a different schedule
        // from grid.
        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.75));
        float drawX = plot.Left + plot.Width * (float)prog;

        // 山体填充：只揭示已绘制的那部分山（clip 到 drawX）
        ctx.Canvas.Save();
        // The clip runs horizontally from the plot left to drawX, and vertically from 15% of
        // height to the bottom of the canvas. Both the fill and the fold lines inside it show only
        // to the left of the reveal edge.
        ctx.Canvas.ClipRect(new SKRect(plot.Left, b.Height * 0.15f, drawX, b.Height));
        // The body uses straight segments rather than a smoothed path: from the bottom under the
        // first point, up through every point, and down under the last point.
        using (var fill = new SKPath())
        {
            fill.MoveTo(pts[0].X, plot.Bottom);
            foreach (var p in pts) fill.LineTo(p);
            fill.LineTo(pts[^1].X, plot.Bottom);
            fill.Close();
            // The three-stop gradient (126, 38, 0 at offsets 0, 0.55, 1) starts 6% of height above
            // the plot top, so even the peak is slightly below full strength.
            using var fillP = new SKPaint
            {
                IsAntialias = true, Style = SKPaintStyle.Fill,
                Shader = SKShader.CreateLinearGradient(new SKPoint(0, plot.Top - b.Height * 0.06f), new SKPoint(0, plot.Bottom),
                    new[] { StoryStyle.Alpha(c, 126), StoryStyle.Alpha(c, 38), StoryStyle.Alpha(c, 0) }, new[] { 0f, 0.55f, 1f }, SKShaderTileMode.Clamp)
            };
            ctx.Canvas.DrawPath(fill, fillP);
        }
        // 水平纹理线（山体褶皱）
        using (var grid = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.1f,
                                        Color = StoryStyle.Alpha(c, 70) })
            for (int i = 1; i <= 3; i++)
            {
                // Each fold line moves every ridge point toward the plot bottom by (i / 4) * 0.72
                // of its height above the bottom: 18%, 36% and 54% for i = 1, 2, 3. The lines
                // therefore follow the ridge shape and flatten toward the base.
                using var line = new SKPath();
                for (int k = 0; k < pts.Count; k++)
                {
                    float yy = pts[k].Y + (plot.Bottom - pts[k].Y) * (i / 4f) * 0.72f;
                    if (k == 0) line.MoveTo(pts[k].X, yy); else line.LineTo(pts[k].X, yy);
                }
                ctx.Canvas.DrawPath(line, grid);
            }
        // Ends the clip. The ridge stroke below is not clipped and is cut by PartialPath instead.
        ctx.Canvas.Restore();

        // 峰顶折线（揭示生长）
        using (var curve = new SKPath())
        {
            // Built from the same straight segments as the fill, so the stroke lies exactly on the
            // fill's top edge.
            curve.MoveTo(pts[0]);
            for (int i = 1; i < pts.Count; i++) curve.LineTo(pts[i]);
            using var partial = StoryCanvas.PartialPath(curve, prog);
            StoryCanvas.DrawGlowPath(ctx.Canvas, partial, StoryStyle.Lighten(c, 0.55f), 2.6f, 1f);
        }
        // 锯齿笔触描在山脊上
        for (int i = 0; i < pts.Count - 1; i++)
        {
            // x is the segment's width. It sets the size argument Math.Max(4f, x / 8f), which
            // never drops below 4.
            float x = pts[i + 1].X - pts[i].X;
            // The loop stops at the first segment whose start lies right of drawX. A whole
            // segment's marks therefore appear as soon as its start is passed, and the alpha 235 *
            // prog fades them in.
            if (pts[i].X > drawX) break;
            SceneInk.Sawtooth(ctx.Canvas, pts[i], pts[i + 1], StoryStyle.Lighten(c, 0.5f),
                Math.Max(4f, x / 8f), b.Height * 0.017f, 1.1f, (byte)(235 * prog));
        }
        // 峰值标注（最高点）
        if (prog > 0.55)
        {
            int peak = 0;
            // The highest value has the smallest screen y. The strict < keeps the first index when
            // values tie.
            for (int i = 1; i < pts.Count; i++) if (pts[i].Y < pts[peak].Y) peak = i;
            // aP follows its own timing from Seg with 0.55 and 0.35, so the label fades in
            // independently of the ridge reveal.
            double aP = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.55, 0.35));
            var c2 = pts[peak];
            // A short leader rises 4.5% of height from the peak. Its alpha 180 * aP matches the
            // label's fade.
            SceneInk.Line(ctx.Canvas, new SKPoint(c2.X, c2.Y), new SKPoint(c2.X, c2.Y - b.Height * 0.045f),
                StoryStyle.Lighten(c, 0.4f), 1.1f, (byte)(180 * aP));
            using var font = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.034f) { Embolden = true };
            using var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.Ink, (byte)(245 * aP)) };
            // The label shows series 0's value at the peak index, centred 5.6% of height above the
            // peak point.
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(data.Series[0].Values[peak]), c2.X, c2.Y - b.Height * 0.056f, font, paint);
        }
        // 起终年份标签
        using (var font = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.02f))
        using (var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.InkFaint, 220) })
        {
            // Only the first and last years are shown, at the two plot corners, because mountain
            // does not call YearTicks.
            StoryCanvas.DrawTextLeft(ctx.Canvas, data.Years[0], plot.Left, plot.Bottom + b.Height * 0.042f, font, paint);
            StoryCanvas.DrawTextRight(ctx.Canvas, data.Years[^1], plot.Right, plot.Bottom + b.Height * 0.042f, font, paint);
        }
    }

    // =================== area：多系列累计堆叠面积 ===================
    // 多系列面积逐序列累计堆叠，按 X 轴 index 对齐。

    private void Area(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        var plot = Plot(ctx);
        int n = data.Series.Count;
        int count = data.Count;
        // cum[s, i] is the running sum of absolute values of series 0..s at index i. For example,
        // values 3, -2 and 4 at one index give cum 3, 5 and 9. Negative values are stacked by
        // their magnitude.
        double[,] cum = new double[n, count];
        double total = 0;
        for (int i = 0; i < count; i++)
        {
            double tot = 0;
            for (int s = 0; s < n; s++) { tot += Math.Abs(data.Series[s].Values[i]); cum[s, i] = tot; }
            // total becomes the tallest stack over all indices and sets the vertical scale.
            total = Math.Max(total, tot);
        }
        // If every value is zero, the stack height is 0; using 1 keeps the division below finite
        // and draws all bands flat on the bottom.
        if (total <= 0) total = 1;
        // This local scale maps 0 to the plot bottom and total to the plot top with no padding,
        // unlike SeriesData.Y.
        float Y(double y) => plot.Bottom - (float)(y / total * plot.Height);

        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.06, 0.70));
        float drawX = plot.Left + plot.Width * (float)prog;
        ctx.Canvas.Save();
        // The reveal clip starts exactly at the plot left and extends 6% of height above the plot,
        // with drawX as its right edge.
        ctx.Canvas.ClipRect(new SKRect(plot.Left, plot.Top - b.Height * 0.06f, drawX, plot.Bottom + 2));
        // Each band is a closed polygon: forward along this series' cumulative top, then back
        // along the previous series' top (or zero for the first). The bands therefore stack
        // without overlap.
        for (int s = 0; s < n; s++)
        {
            using var path = new SKPath();
            for (int i = 0; i < count; i++)
            {
                var p = new SKPoint(data.X(i, plot), Y(cum[s, i]));
                if (i == 0) path.MoveTo(p); else path.LineTo(p);
            }
            for (int i = count - 1; i >= 0; i--)
            {
                // 折线下一边紧贴下一条累计面积基线
                double baseV = s == 0 ? 0 : cum[s - 1, i];
                path.LineTo(data.X(i, plot), Y(baseV));
            }
            path.Close();
            var c = style.SeriesColor(s);
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill,
                Color = StoryStyle.Alpha(c, (byte)(96 - s * 18)) };
            ctx.Canvas.DrawPath(path, fill);
            using var edge = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.8f,
                Color = StoryStyle.Alpha(StoryStyle.Lighten(c, 0.4f), 235) };
            // The edge stroke traces only the band's top line, not the shared boundary going back.
            using (var edgePath = new SKPath())
            {
                for (int i = 0; i < count; i++)
                {
                    var p = new SKPoint(data.X(i, plot), Y(cum[s, i]));
                    if (i == 0) edgePath.MoveTo(p); else edgePath.LineTo(p);
                }
                ctx.Canvas.DrawPath(edgePath, edge);
            }
        }
        // The clip ends before the ticks and legend so they are drawn in full.
        ctx.Canvas.Restore();

        YearTicks(ctx, data, plot);
        // The legend is drawn here even for a single series, unlike grid and step.
        Legend(ctx, data, b.Height * 0.215f);
    }

    private void Step(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        var plot = Plot(ctx);
        // Four guides at thirds of the plot height. They are fixed divisions, not data levels.
        using (var grid = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f,
                                        Color = StoryStyle.Alpha(style.Ink, 22) })
            for (int i = 0; i <= 3; i++)
            {
                float y = plot.Bottom - plot.Height * i / 3f;
                ctx.Canvas.DrawLine(plot.Left, y, plot.Right, y, grid);
            }
        // The reveal schedule comes from Seg with 0.06 and 0.72.
        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.06, 0.72));
        for (int si = 0; si < data.Series.Count; si++)
        {
            var pts = data.Points(si, plot);
            var c = style.SeriesColor(si);
            using var path = new SKPath();
            // Starts at the first point; the path needs at least one point, which Count ≥ 2
            // guarantees.
            path.MoveTo(pts[0]);
            for (int i = 1; i < pts.Count; i++)
            {
                // Each year's value holds until the next year: from (x0, y0) the path goes flat to
                // (x1, y0), then vertically to (x1, y1).
                path.LineTo(pts[i].X, pts[i - 1].Y);
                path.LineTo(pts[i].X, pts[i].Y);
            }
            // The step outline is cut by prog. The first series is thicker and fully opaque.
            using var partial = StoryCanvas.PartialPath(path, prog);
            StoryCanvas.DrawGlowPath(ctx.Canvas, partial, c, si == 0 ? 2.6f : 1.9f, si == 0 ? 1f : 0.7f);
            using var pointP = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.6f,
                Color = StoryStyle.Alpha(StoryStyle.Lighten(c, 0.4f), 230) };
            foreach (var p in pts)
            {
                // Markers are drawn only for points whose x fraction is at most prog. Because x
                // increases with index, the loop can stop at the first point past the reveal.
                if ((p.X - plot.Left) / plot.Width > prog) break;
                // Each marker is an outlined square 1% of canvas height wide, centred on the
                // point.
                ctx.Canvas.DrawRect(new SKRect(p.X - b.Height * 0.005f, p.Y - b.Height * 0.005f, p.X + b.Height * 0.005f, p.Y + b.Height * 0.005f), pointP);
            }
        }
        YearTicks(ctx, data, plot);
        if (data.Series.Count > 1)
            Legend(ctx, data, b.Height * 0.215f);
    }

    // =================== spiral：年轮生长 ===================

    private void Spiral(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        SKPoint center = new SKPoint(b.MidX, b.Height * 0.52f);
        // The spiral runs from minR (9% of height) at the first year out to maxR (30%) at the
        // last.
        float maxR = b.Height * 0.30f, minR = b.Height * 0.09f;
        // The value range is the global one, used only for dot sizes below.
        double gmin = data.Min, gmax = data.Max;
        double grange = Math.Max(1e-6, gmax - gmin);
        var pts = new List<SKPoint>();
        // The position encodes time only: two full turns (720°) starting at the top (-90°), with
        // the radius growing linearly. With 9 points, point 4 has t = 0.5, angle 270° (back at the
        // top after one turn) and a radius halfway between minR and maxR.
        for (int i = 0; i < data.Count; i++)
        {
            float t = data.Count <= 1 ? 0 : (float)i / (data.Count - 1);
            float deg = (-90f + 720f * t) * (float)Math.PI / 180f;
            float r = minR + (maxR - minR) * t;
            pts.Add(new SKPoint(center.X + (float)Math.Cos(deg) * r, center.Y + (float)Math.Sin(deg) * r));
        }

        // Three guide circles at one, two and three thirds of the way from minR to maxR.
        using (var grid = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f,
                                        Color = StoryStyle.Alpha(style.Ink, 34) })
            for (int i = 1; i <= 3; i++)
                ctx.Canvas.DrawCircle(center, minR + (maxR - minR) * i / 3f, grid);

        // The same prog cuts the smoothed curve and limits which dots and labels appear.
        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.75));
        using (var curve = StoryCanvas.SmoothPath(pts, 0.35f))
        using (var partial = StoryCanvas.PartialPath(curve, prog))
            StoryCanvas.DrawGlowPath(ctx.Canvas, partial, style.Accent, 2.6f, 1f);

        using var yearFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.026f) { Embolden = true };
        using var labelFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0185f);
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < pts.Count; i++)
        {
            float t = data.Count <= 1 ? 0 : (float)i / (data.Count - 1);
            // A dot appears only once the reveal reaches its time fraction; because t increases
            // with i, the loop can stop there.
            if (t > prog) break;
            SKPoint p = pts[i];
            // The value is normalized to 0..1 on the global range. The dot radius then runs from
            // 0.5% of height at Min to 1.5% at Max.
            float r = (float)((data.Series[0].Values[i] - gmin) / grange);
            float dotR = b.Height * (0.005f + 0.010f * r);
            // The final year uses Accent2, which sets the end of the spiral apart.
            StoryCanvas.DrawGlowDot(ctx.Canvas, p, dotR, i == pts.Count - 1 ? style.Accent2 : style.Accent);
            // Labels go on every Count / 6 points (at least every point) plus the last one. For 13
            // points the step is 2, giving indices 0, 2, …, 12.
            if (i % Math.Max(1, data.Count / 6) == 0 || i == pts.Count - 1)
            {
                paint.Color = StoryStyle.Alpha(style.InkDim, 225);
                // Labels are shifted 1.2% of width away from the centre horizontally: leftward for
                // points left of the centre, rightward otherwise.
                float lx = p.X + (p.X < center.X ? -b.Width * 0.012f : b.Width * 0.012f);
                StoryCanvas.DrawTextLeft(ctx.Canvas, data.Years[i], lx, p.Y, labelFont, paint);
                paint.Color = StoryStyle.Alpha(style.Ink, 235);
                // The value is drawn 2.4% of height below the year, in the bold display font.
                StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(data.Series[0].Values[i]), lx, p.Y + b.Height * 0.024f, yearFont, paint);
            }
        }
        using var centerFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.020f);
        paint.Color = StoryStyle.Alpha(style.InkFaint, 210);
        // The centre shows the span from the first to the last year, drawn every frame regardless
        // of progress.
        StoryCanvas.DrawTextCenter(ctx.Canvas, data.Years[0] + " → " + data.Years[^1], center.X, center.Y, centerFont, paint);
    }

    // =================== radar：雷达蛛网 ===================

    private void Radar(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        SKPoint center = new SKPoint(b.MidX, b.Height * 0.505f);
        float maxR = b.Height * 0.235f;
        // n ends up as the point count capped at eight, so at most the first eight years of each
        // series form the web.
        int n = Math.Min(data.Count, data.Series.Count >= 2 ? Math.Min(data.Count, 8) : Math.Min(data.Count, 8));
        // A web needs at least three spokes. With fewer, the whole grid chart is drawn instead.
        if (n < 3) { Grid(ctx, data); return; }
        double gmin = data.Min, gmax = data.Max;
        double grange = Math.Max(1e-6, gmax - gmin);

        using (var web = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f,
                                       Color = StoryStyle.Alpha(style.Ink, 40) })
        {
            // Four concentric polygons at quarter steps of maxR, with n corners each.
            for (int ring = 1; ring <= 4; ring++)
            {
                float r = maxR * ring / 4f;
                using var path = new SKPath();
                for (int i = 0; i < n; i++)
                {
                    // Spoke 0 points straight up. With screen y pointing down, increasing angles
                    // go clockwise in equal steps of 360 / n degrees.
                    float deg = (-90f + 360f * i / n) * (float)Math.PI / 180f;
                    var p = new SKPoint(center.X + (float)Math.Cos(deg) * r, center.Y + (float)Math.Sin(deg) * r);
                    if (i == 0) path.MoveTo(p); else path.LineTo(p);
                }
                path.Close();
                ctx.Canvas.DrawPath(path, web);
            }
            using var spokePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f,
                                                 Color = StoryStyle.Alpha(style.Ink, 34) };
            for (int i = 0; i < n; i++)
            {
                float deg = (-90f + 360f * i / n) * (float)Math.PI / 180f;
                ctx.Canvas.DrawLine(center, new SKPoint(center.X + (float)Math.Cos(deg) * maxR,
                    center.Y + (float)Math.Sin(deg) * maxR), spokePaint);
            }
        }

        // Radar uses ease-out rather than ease-in-out, so the shapes expand quickly and then
        // settle.
        double prog = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.06, 0.65));
        for (int si = 0; si < data.Series.Count; si++)
        {
            var c = style.SeriesColor(si);
            using var path = new SKPath();
            for (int i = 0; i < n; i++)
            {
                float deg = (-90f + 360f * i / n) * (float)Math.PI / 180f;
                // The value is normalized on the global range shared by all series.
                double v = (data.Series[si].Values[i] - gmin) / grange;
                // r = maxR * (0.18 + 0.82 * v) * prog. Min sits at 18% of the radius and Max at
                // the full radius, and the whole polygon grows out from the centre as prog rises.
                // For example, v = 0.5 at prog 1 gives 0.59 * maxR.
                float r = (float)(maxR * (0.18 + 0.82 * v) * prog);
                var p = new SKPoint(center.X + (float)Math.Cos(deg) * r, center.Y + (float)Math.Sin(deg) * r);
                if (i == 0) path.MoveTo(p); else path.LineTo(p);
            }
            path.Close();
            // The first series is filled more strongly (alpha 70) than the others (42); every
            // series gets the same lighter outline.
            using (var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill,
                                            Color = StoryStyle.Alpha(c, (byte)(si == 0 ? 70 : 42)) })
                ctx.Canvas.DrawPath(path, fill);
            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2f,
                Color = StoryStyle.Alpha(StoryStyle.Lighten(c, 0.3f), 240) };
            ctx.Canvas.DrawPath(path, stroke);
        }

        using var labelFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0185f);
        using var labelPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.InkDim, 225) };
        for (int i = 0; i < n; i++)
        {
            // Labels would go on every n / 7 spokes plus the last. Because n is at most 8, n / 7
            // is 0 or 1, so the step is 1 and every spoke is labelled.
            if (i % Math.Max(1, n / 7) != 0 && i != n - 1) continue;
            float deg = (-90f + 360f * i / n) * (float)Math.PI / 180f;
            // Year labels sit 4.2% of height outside the outer ring, along each spoke's direction.
            var p = new SKPoint(center.X + (float)Math.Cos(deg) * (maxR + b.Height * 0.042f),
                center.Y + (float)Math.Sin(deg) * (maxR + b.Height * 0.042f));
            StoryCanvas.DrawTextCenter(ctx.Canvas, data.Years[i], p.X, p.Y, labelFont, labelPaint);
        }
        if (data.Series.Count > 1)
            Legend(ctx, data, b.Height * 0.215f);
    }

    // =================== ring_time：年轮环（尺度环 + 时间环 + 中心数值） ===================

    private void RingTime(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        SKPoint center = new SKPoint(b.MidX, b.Height * 0.505f);
        // R is the base ring radius. Points are pulled inward from it according to their value.
        float R = b.Height * 0.215f;
        double gmin = data.Min, gmax = data.Max;
        double grange = Math.Max(1e-6, gmax - gmin);

        SceneInk.Ring(ctx.Canvas, center, R, 1.2f, style.Ink, 0, 360, 45, false, true);
        // The tick ring sits just outside R and receives Count - 1 as its count argument.
        SceneInk.TickRing(ctx.Canvas, center, R + b.Height * 0.012f, data.Count - 1, b.Height * 0.012f,
            style.InkFaint, 0, 360, 50, 1f);

        // One prog drives the dot reveal, the progress arc and the centre readout.
        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.70));
        using var labelFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0175f);
        using var labelPaint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < data.Count; i++)
        {
            // t runs from 0 to 1 over one full turn starting at the top, so the first and last
            // years share the top position.
            float t = data.Count <= 1 ? 0 : (float)i / (data.Count - 1);
            if (t > prog) break;
            float deg = (-90f + 360f * t) * (float)Math.PI / 180f;
            double v = (data.Series[0].Values[i] - gmin) / grange;
            // dist = R - v * 5.5% of height, so Min sits on the ring and larger values lie further
            // inside. On a 1000 px-high canvas, v = 0.5 is 27.5 px inside R.
            float dist = R - (float)(v * b.Height * 0.055f);
            var p = new SKPoint(center.X + (float)Math.Cos(deg) * dist, center.Y + (float)Math.Sin(deg) * dist);
            StoryCanvas.DrawGlowDot(ctx.Canvas, p, b.Height * 0.006f,
                i == data.Count - 1 ? style.Accent2 : style.Accent);
            // A year label goes on every Count / 6 dots, at least one step. The last year is not
            // added separately here.
            if (i % Math.Max(1, data.Count / 6) == 0)
            {
                var lp = new SKPoint(center.X + (float)Math.Cos(deg) * (R + b.Height * 0.048f),
                    center.Y + (float)Math.Sin(deg) * (R + b.Height * 0.048f));
                labelPaint.Color = StoryStyle.Alpha(style.InkDim, 220);
                StoryCanvas.DrawTextCenter(ctx.Canvas, data.Years[i], lp.X, lp.Y, labelFont, labelPaint);
            }
        }

        // 进度弧
        SceneInk.Ring(ctx.Canvas, center, R, b.Height * 0.008f, style.Accent, -90f,
            360f * (float)prog, 240, true, true);

        using var yearFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.105f) { Embolden = true };
        using var yearPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.Ink, 245) };
        // The centre readout uses index round(prog * (Count - 1)). With 11 years at prog 0.44 this
        // is round(4.4) = 4. Max(0, …) keeps the index from going below 0.
        int reveal = Math.Max(0, (int)Math.Round(prog * (data.Count - 1)));
        StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(data.Series[0].Values[reveal]),
            center.X, center.Y + b.Height * 0.024f, yearFont, yearPaint);
        // The year of the same index is drawn smaller, below the big value.
        using var yearLabel = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.020f);
        yearPaint.Color = StoryStyle.Alpha(style.InkFaint, 225);
        StoryCanvas.DrawTextCenter(ctx.Canvas, data.Years[reveal], center.X, center.Y + b.Height * 0.062f, yearLabel, yearPaint);
    }

    // =================== spark：迷你走势排（标签区 + sparkline 区 + 末期数值/变化） ===================

    private void Spark(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        int n = data.Series.Count;
        // Fixed columns for every row: names end at 26% of width, sparklines run from 30% to 78%,
        // and values end at 90%.
        float labelX = b.Width * 0.10f, sparkLeft = b.Width * 0.26f, sparkStart = b.Width * 0.30f, sparkRight = b.Width * 0.78f;
        float valueRight = b.Width * 0.90f;
        float top = b.Height * 0.30f;
        // rowH = min(11% of height, 40% / n). With at most three series, 40% / 3 ≈ 13.3% is still
        // larger, so every row is 11% of height tall.
        float rowH = Math.Min(b.Height * 0.11f, (b.Height * 0.40f) / n);
        using var labelFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.022f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.032f) { Embolden = true };
        using var changeFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.018f);
        using var paint = new SKPaint { IsAntialias = true };

        for (int si = 0; si < n; si++)
        {
            var c = style.SeriesColor(si);
            float rowTop = top + si * rowH;
            float midY = rowTop + rowH * 0.42f;
            paint.Color = StoryStyle.Alpha(style.Ink, 230);
            // Names are shortened to fit 15% of width and right-aligned just before the sparkline
            // column.
            StoryCanvas.DrawTextRight(ctx.Canvas, StoryCanvas.Ellipsis(data.Series[si].Name, labelFont,
                b.Width * 0.15f), sparkLeft, midY + b.Height * 0.006f, labelFont, paint);

            // Each sparkline uses its own series' min and max, so every row fills its full height
            // and row shapes are not comparable in absolute size.
            double gmin = data.Series[si].Values.Min(), gmax = data.Series[si].Values.Max();
            double r = Math.Max(1e-6, gmax - gmin);
            var pts = new List<SKPoint>();
            for (int i = 0; i < data.Count; i++)
            {
                float x = sparkStart + (sparkRight - sparkStart) * i / System.Math.Max(1, data.Count - 1);
                // y runs from midY + 3.2% of height at the series minimum up to midY - 3.8% at its
                // maximum, a band 7% of height tall.
                float y = midY + b.Height * 0.032f - (float)((data.Series[si].Values[i] - gmin) / r) * b.Height * 0.07f;
                pts.Add(new SKPoint(x, y));
            }
            // Each row starts 0.06 later than the one above, so the lines draw in one after
            // another.
            double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.08 + si * 0.06, 0.60));
            using var curve = StoryCanvas.SmoothPath(pts, 0.45f);
            using var partial = StoryCanvas.PartialPath(curve, prog);
            StoryCanvas.DrawGlowPath(ctx.Canvas, partial, c, 1.8f, 0.9f);
            // The end dot is drawn at the final point from the first frame, before the line
            // reaches it.
            if (pts.Count > 0) StoryCanvas.DrawGlowDot(ctx.Canvas, pts[^1], b.Height * 0.0045f, c);

            // 数值（末期）
            paint.Color = StoryStyle.Alpha(style.Ink, 240);
            // The final value is right-aligned at valueRight on the row's middle line.
            StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(data.Series[si].Values[^1]), valueRight, midY, valueFont, paint);
            // The change is last minus first. Zero counts as a rise and is shown with the up arrow
            // in Accent2; falls use Accent3 and show the magnitude.
            double change = data.Series[si].Values[^1] - data.Series[si].Values[0];
            paint.Color = StoryStyle.Alpha(change >= 0 ? style.Accent2 : style.Accent3, 230);
            StoryCanvas.DrawTextRight(ctx.Canvas, (change >= 0 ? "▲ " : "▼ ") + SceneBodyShared.Value(Math.Abs(change)), valueRight, midY + b.Height * 0.026f, changeFont, paint);
            // A faint rule along each row's bottom edge separates the rows.
            SceneBodyShared.Rule(ctx, labelX, valueRight, rowTop + rowH - 1f, 22, 1f);
        }
    }

    // =================== dual：双纵轴对比（第一系列折线 + 第二系列柱） ===================

    private void Dual(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        var plot = Plot(ctx);
        // With only one series there is nothing to compare, so the grid chart is drawn instead.
        if (data.Series.Count < 2) { Grid(ctx, data); return; }
        // Each series is scaled to its own maximum. A non-positive maximum is replaced by 1 so the
        // divisions stay finite.
        double maxA = data.Series[0].Values.Max(); double maxB = data.Series[1].Values.Max();
        if (maxA <= 0) maxA = 1; if (maxB <= 0) maxB = 1;
        // Each bar is 34% of width / Count wide, centred on the same x as the line point for that
        // year.
        float barW = plot.Width / data.Count * 0.34f;

        double progStroke = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.70));
        for (int i = 0; i < data.Count; i++)
        {
            float x = data.X(i, plot);
            // Bar height reaches 78% of the plot height at the second series' maximum. It is
            // multiplied by progStroke, so all bars grow together while the line draws.
            float h = (float)(plot.Height * 0.78 * (data.Series[1].Values[i] / maxB) * progStroke);
            var rect = new SKRect(x - barW / 2, plot.Bottom - h, x + barW / 2, plot.Bottom);
            using var bar = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill,
                                          Color = StoryStyle.Alpha(style.Accent3, 70) };
            ctx.Canvas.DrawRect(rect, bar);
            // Each bar gets a wire outline in the same Accent3 colour as its fill.
            SceneInk.WireBox(ctx.Canvas, rect, style.Accent3, 1f, 110, 0, false);
        }

        var pts = new List<SKPoint>();
        for (int i = 0; i < data.Count; i++)
            pts.Add(new SKPoint(data.X(i, plot), plot.Bottom - (float)(plot.Height * 0.78 * (data.Series[0].Values[i] / maxA))));
        using var curve = StoryCanvas.SmoothPath(pts, 0.45f);
        using var partial = StoryCanvas.PartialPath(curve, progStroke);
        StoryCanvas.DrawGlowPath(ctx.Canvas, partial, style.Accent, 2.6f, 1f);
        using var nameFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.018f);
        using var namePaint = new SKPaint { IsAntialias = true };
        namePaint.Color = StoryStyle.Alpha(style.Accent, 230);
        // Series names are placed as axis captions: the line's name at the top left, the bars'
        // name at the top right, each in its series colour.
        StoryCanvas.DrawTextLeft(ctx.Canvas, data.Series[0].Name, plot.Left - b.Width * 0.02f, plot.Top - b.Height * 0.02f, nameFont, namePaint);
        namePaint.Color = StoryStyle.Alpha(style.Accent3, 230);
        StoryCanvas.DrawTextRight(ctx.Canvas, data.Series[1].Name, plot.Right + b.Width * 0.02f, plot.Top - b.Height * 0.02f, nameFont, namePaint);
        // The end dot sits on the final point from the first frame.
        StoryCanvas.DrawGlowDot(ctx.Canvas, pts[^1], b.Height * 0.006f, style.Accent);
        YearTicks(ctx, data, plot);
    }

    private void Small(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        // Two columns for up to four years, otherwise three; for example, 7 years gives 3 columns
        // and 3 rows.
        int cols = data.Count <= 4 ? 2 : 3;
        int rows = (int)Math.Ceiling(data.Count / (double)cols);
        // This clamp leaves cols unchanged whenever Count is at least 2, but rows has already been
        // computed with the unclamped value.
        cols = Math.Max(1, Math.Min(cols, data.Count));
        float marginX = b.Width * 0.10f, right = b.Width * 0.90f;
        float top = b.Height * 0.27f;
        float gap = b.Width * 0.012f, gapY = b.Height * 0.018f;
        // The cell width divides the 10–90% band minus the gaps between columns.
        float cellW = (right - marginX - gap * (cols - 1)) / cols;
        // Rows share 46% of height minus the gaps, and each cell is capped at 20%. With 3 rows,
        // (46% - 2 * 1.8%) / 3 gives about 14.1% of height.
        float cellH = Math.Min(b.Height * 0.20f, (b.Height * 0.46f - gapY * (rows - 1)) / Math.Max(1, rows));
        using var yearFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.019f) { Embolden = true };

        using var deltaFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.018f);
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < data.Count; i++)
        {
            int r = i / cols, c = i % cols;
            // Cells appear one after another, each starting 0.05 later, and every fade below
            // scales with grow.
            double grow = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04 + i * 0.05, 0.38));
            var rect = new SKRect(marginX + c * (cellW + gap), top + r * (cellH + gapY), marginX + c * (cellW + gap) + cellW,
                top + r * (cellH + gapY) + cellH);
            // The most recent year's cell is highlighted with the accent colour and a stronger
            // fill.
            bool latest = i == data.Count - 1;
            SceneInk.WireBox(ctx.Canvas, rect, latest ? style.Accent : style.InkFaint, 1.2f,
                (byte)((latest ? 230 : 120) * grow), (byte)((latest ? 34 : 14) * grow), latest, 0f, b.Height * 0.012f);
            paint.Color = StoryStyle.Alpha(style.InkDim, (byte)(225 * grow));
            StoryCanvas.DrawTextLeft(ctx.Canvas, data.Years[i], rect.Left + cellW * 0.1f, rect.Top + cellH * 0.3f, yearFont, paint);
            paint.Color = StoryStyle.Alpha(style.Ink, (byte)(245 * grow));
            string v = SceneBodyShared.Value(data.Series[0].Values[i]);
            // The value font starts at 4.5% of height and is passed to FitSize with 82% of the
            // cell width, so long numbers fit the cell.
            float size = SceneInk.FitSize(v, ctx.Assets.DisplayTypeface, b.Height * 0.045f, cellW * 0.82f, true);
            using var valFont = new SKFont(ctx.Assets.DisplayTypeface, size) { Embolden = true };
            StoryCanvas.DrawTextLeft(ctx.Canvas, v, rect.Left + cellW * 0.1f, rect.Top + cellH * 0.68f, valFont, paint);
            if (i > 0)
            {
                double delta = data.Series[0].Values[i] - data.Series[0].Values[i - 1];
                // Percentage change is measured against the previous year; for example, 80 to 100
                // shows ▲25.0%. A previous value near zero shows 0.0% to avoid dividing by zero.
                double pct = Math.Abs(data.Series[0].Values[i - 1]) < 1e-6 ? 0 : (delta / data.Series[0].Values[i - 1] * 100);
                paint.Color = StoryStyle.Alpha(delta >= 0 ? style.Accent2 : style.Accent3, (byte)(235 * grow));
                StoryCanvas.DrawTextRight(ctx.Canvas, (delta >= 0 ? "▲" : "▼") + Math.Abs(pct).ToString("0.0") + "%",
                    rect.Right - cellW * 0.1f, rect.Top + cellH * 0.3f, deltaFont, paint);
            }
        }
    }

    // =================== beam：时间光轴 ===================

    private void Beam(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        // All beams start from one origin at the bottom centre, 86% of height.
        SKPoint origin = new SKPoint(b.MidX, b.Height * 0.86f);
        var plot = new SKRect(b.Width * 0.08f, b.Height * 0.28f, b.Width * 0.92f, b.Height * 0.7f);
        // Only the first series is drawn, with pad 0.05.
        var pts = data.Points(0, plot, 0.05);

        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.70));
        using (var lightPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill })
        {
            for (int i = 0; i < pts.Count; i++)
            {
                // A beam is added once prog reaches its point's index fraction, and the loop stops
                // at the first one not yet reached.
                if ((data.Count <= 1 ? 1f : (float)i / (data.Count - 1)) > prog) break;
                // Each beam's gradient runs from alpha 80 at the origin to transparent at its data
                // point, so it fades toward the value.
                lightPaint.Shader = SKShader.CreateLinearGradient(origin, pts[i],
                    new[] { StoryStyle.Alpha(style.Accent2, 80), StoryStyle.Alpha(style.Accent2, 0) }, null, SKShaderTileMode.Clamp);
                // Each beam is a quadrilateral 0.8% of width wide at the origin, widening to 2% at
                // the data point.
                using var path = SceneInk.Polygon(new[] { new SKPoint(origin.X - b.Width * 0.004f, origin.Y),
                    new SKPoint(origin.X + b.Width * 0.004f, origin.Y),
                    new SKPoint(pts[i].X + b.Width * 0.010f, pts[i].Y),
                    new SKPoint(pts[i].X - b.Width * 0.010f, pts[i].Y) });
                ctx.Canvas.DrawPath(path, lightPaint);
            }
            // The shader is cleared before the paint is disposed.
            lightPaint.Shader = null;
        }

        using var approach = StoryCanvas.SmoothPath(pts, 0.45f);
        using var partialApproach = StoryCanvas.PartialPath(approach, prog);
        StoryCanvas.DrawGlowPath(ctx.Canvas, partialApproach, style.Accent, 2.6f, 1f);
        // The final-point dot uses Accent2 and appears from the first frame.
        if (pts.Count > 0) StoryCanvas.DrawGlowDot(ctx.Canvas, pts[^1], b.Height * 0.007f, style.Accent2);

        // A baseline across 8–92% of width at the origin's height.
        SceneInk.Line(ctx.Canvas, new SKPoint(b.Width * 0.08f, origin.Y), new SKPoint(b.Width * 0.92f, origin.Y),
            style.Accent, 1.2f, 140, true);
        // Ticks get a rectangle whose bottom is at 74% of height, so the year labels sit below the
        // beam area and not at the plot's own bottom.
        YearTicks(ctx, data, new SKRect(plot.Left, plot.Top, plot.Right, b.Height * 0.74f));
        using var tickFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.030f) { Embolden = true };
        using var tickPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.Ink, 240) };
        // The final value is drawn centred 2.4% of height above the last point from the first
        // frame.
        StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(data.Series[0].Values[^1]),
            pts[^1].X, pts[^1].Y - b.Height * 0.024f, tickFont, tickPaint);
    }

    private void Polar(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        // Fewer than three years would give too few wedges, so the grid chart is drawn instead.
        if (data.Count < 3) { Grid(ctx, data); return; }
        SKPoint center = new SKPoint(b.MidX, b.Height * 0.50f);
        float maxR = b.Height * 0.225f;
        // Wedges are scaled against the global maximum, but only series 0 is drawn. A non-positive
        // maximum becomes 1.
        double vmax = data.Max; if (vmax <= 0) vmax = 1;

        using var labelFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0175f);
        using var valFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.018f) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        using (var ring = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f,
                                        Color = StoryStyle.Alpha(style.Ink, 34) })
            for (int k = 1; k <= 3; k++) ctx.Canvas.DrawCircle(center, maxR * k / 3f, ring);

        // Each year gets an equal slice. With 8 years, each slice is 45°, and the 3° inset on each
        // side leaves a 39° wedge.
        float sweep = 360f / data.Count;
        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.72));
        for (int i = 0; i < data.Count; i++)
        {
            // Each wedge starts growing 0.05 after the previous one, with its own eased factor.
            double grow = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04 + i * 0.05, 0.38));
            float startAngle = -90f + sweep * i + 3f;
            // The sweep grows with grow, so each wedge opens clockwise from its start angle.
            float sweepAngle = (sweep - 6f) * (float)grow;
            // The radius is proportional to value / vmax. It is floored at 2% of height, so small,
            // zero or negative values still show a sliver.
            float outer = maxR * (float)(data.Series[0].Values[i] / vmax);
            if (outer < b.Height * 0.02f) outer = b.Height * 0.02f;
            // Colours cycle through the first three series colours, and fill alpha drops with the
            // same cycle (86, 68, 50).
            var c = style.SeriesColor(i % 3);

            using (var wedge = new SKPath())
            {
                wedge.MoveTo(center);
                wedge.ArcTo(new SKRect(center.X - outer, center.Y - outer, center.X + outer, center.Y + outer),
                    startAngle, sweepAngle, false);
                wedge.Close();
                using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill,
                    Color = StoryStyle.Alpha(c, (byte)(86 - (i % 3) * 18)) };
                ctx.Canvas.DrawPath(wedge, fill);
                using var edge = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.4f,
                    Color = StoryStyle.Alpha(StoryStyle.Lighten(c, 0.35f), (byte)(210 * grow)) };
                ctx.Canvas.DrawPath(wedge, edge);
            }

            // The label follows the middle of the current sweep, so it moves as the wedge opens.
            float midDeg = (startAngle + sweepAngle / 2f) * (float)Math.PI / 180f;
            float lr = maxR + b.Height * 0.052f;
            var lp = new SKPoint(center.X + (float)Math.Cos(midDeg) * lr, center.Y + (float)Math.Sin(midDeg) * lr);
            paint.Color = StoryStyle.Alpha(style.InkDim, (byte)(230 * grow));
            StoryCanvas.DrawTextCenter(ctx.Canvas, data.Years[i], lp.X, lp.Y, labelFont, paint);
            paint.Color = StoryStyle.Alpha(style.Ink, (byte)(235 * grow));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(data.Series[0].Values[i]), lp.X, lp.Y + b.Height * 0.026f, valFont, paint);
        }
        // The centre shows the year at round(prog * (Count - 1)), clamped to a valid index.
        int progYear = Math.Clamp((int)Math.Round(prog * (data.Count - 1)), 0, data.Count - 1);
        using var centerFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.018f);
        paint.Color = StoryStyle.Alpha(style.InkFaint, 205);
        StoryCanvas.DrawTextCenter(ctx.Canvas, data.Years[progYear], center.X, center.Y + b.Height * 0.006f, centerFont, paint);
    }

    // =================== timeline：时间轨道刻点 ===================

    private void Timeline(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        float left = b.Width * 0.10f, right = b.Width * 0.90f;
        float baseY = b.Height * 0.52f;
        // The axis runs across 10–90% of width at 52% of height, with a small overhang on the
        // right.
        SceneInk.Axis(ctx.Canvas, new SKPoint(left, baseY), new SKPoint(right + b.Width * 0.012f, baseY),
            style.InkFaint, 1.2f, 150, true);
        double gmin = data.Min, gmax = data.Max;
        double grange = Math.Max(1e-6, gmax - gmin);

        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.68));
        using var yearFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.019f);
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.024f) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        using var dot = new SKPaint { IsAntialias = true };
        for (int i = 0; i < data.Count; i++)
        {
            // The reveal limit uses each year's time fraction; the loop stops at the first year
            // not yet reached.
            float t = data.Count <= 1 ? 1 : (float)i / (data.Count - 1);
            if (t > prog) break;
            // A zero-height rectangle is passed only to reuse data.X, which spreads the years
            // evenly from left to right.
            float x = data.X(i, new SKRect(left, 0, right, 0));
            double v = (data.Series[0].Values[i] - gmin) / grange;
            // Stem length runs from 6% of height at Min to 22% at Max of the global range.
            float h = b.Height * (0.06f + 0.16f * (float)v);
            // Even indices point up and odd ones down, so neighbouring labels do not collide.
            bool up = i % 2 == 0;
            float y = up ? baseY - h : baseY + h;
            SceneInk.Line(ctx.Canvas, new SKPoint(x, baseY), new SKPoint(x, y), style.InkFaint, 1.1f, 130);
            // The most recent year's dot on the axis uses Accent2; the others use Accent.
            var c = i == data.Count - 1 ? style.Accent2 : style.Accent;
            dot.Color = StoryStyle.Alpha(c, 240);
            ctx.Canvas.DrawCircle(x, baseY, b.Height * 0.008f, dot);
            paint.Color = StoryStyle.Alpha(style.Ink, 240);
            // The value sits just beyond the stem tip, with the year further out. Both offsets
            // flip for stems below the axis.
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(data.Series[0].Values[i]),
                x, up ? y - b.Height * 0.012f : y + b.Height * 0.034f, valueFont, paint);
            paint.Color = StoryStyle.Alpha(style.InkFaint, 220);
            StoryCanvas.DrawTextCenter(ctx.Canvas, data.Years[i], x,
                up ? y - b.Height * 0.040f : y + b.Height * 0.062f, yearFont, paint);
        }
    }

    // =================== candle：涨跌柱（只有单值序列，以相邻两期作开收） ===================

    private void Candle(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        // Candles use a plot band slightly shorter than the default, ending at 0.70.
        var plot = Plot(ctx, 0.30f, 0.70f);
        var vals = data.Series[0].Values;
        double gmin = data.Min, gmax = data.Max, gspan = Math.Max(1e-6, gmax - gmin);
        // A local scale with no padding: Min maps to the plot bottom and Max to the top.
        float Y(double v) => plot.Bottom - (float)((v - gmin) / gspan) * plot.Height;
        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.72));
        // The width is split into one slot per value, and each candle sits at its slot's centre.
        float slot = plot.Width / Math.Max(1, vals.Count);
        float bodyW = slot * 0.42f;
        using var bull = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.Accent2, 220) };
        using var bear = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.Accent3, 210) };
        using var wick = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.3f };
        // Starts at 1 because each candle goes from the previous value to the current one; slot 0
        // stays empty.
        for (int i = 1; i < vals.Count; i++)
        {
            // Candle i appears once prog reaches i / (Count - 1), so the last one needs prog 1.
            if ((float)i / Math.Max(1, vals.Count - 1) > prog) break;
            float x = plot.Left + slot * (i + 0.5f);
            double prev = vals[i - 1], cur = vals[i];
            // An unchanged value counts as a rise.
            bool up = cur >= prev;
            float openY = Y(prev), closeY = Y(cur);
            float top = Math.Min(openY, closeY), bot = Math.Max(openY, closeY);
            // A change too small to see still gets a body at least 2 px tall.
            if (bot - top < 2f) bot = top + 2f;
            // The wick reaches past the body by 60% of the body height plus 0.8% of canvas height
            // on each side. A 50 px body on a 1000 px-high canvas gets 30 + 8 = 38 px of wick
            // above and below.
            float wickY = Math.Abs(closeY - openY) * 0.6f + b.Height * 0.008f;
            // 实体上下各留的"影线"，长度按两期之差推出
            wick.Color = StoryStyle.Alpha(up ? style.Accent2 : style.Accent3, 180);
            ctx.Canvas.DrawLine(x, top - wickY, x, bot + wickY, wick);
            var rect = new SKRect(x - bodyW / 2, top, x + bodyW / 2, bot);
            ctx.Canvas.DrawRect(rect, up ? bull : bear);
            SceneInk.WireBox(ctx.Canvas, rect, StoryStyle.Lighten(up ? style.Accent2 : style.Accent3, 0.3f), 0.9f, 160);
        }
        YearTicks(ctx, data, plot);
        using var valFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.030f) { Embolden = true };
        using var valPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.Ink, 240) };
        // The final value is shown at the top right of the plot from the first frame.
        StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(vals[^1]), plot.Right, plot.Top - b.Height * 0.02f, valFont, valPaint);
    }

    // =================== contour：等值线地形（按数据大小逐级绘等值带，无地理含义） ===================

    private void Contour(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        var plot = new SKRect(b.Width * 0.08f, b.Height * 0.30f, b.Width * 0.92f, b.Height * 0.72f);
        // Only the first series is drawn, with pad 0.10.
        var pts = data.Points(0, plot, 0.10);
        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.70));
        // The filled area is drawn in full from the first frame; only the lines below depend on
        // prog.
        using (var fill = new SKPath())
        {
            fill.MoveTo(pts[0].X, plot.Bottom);
            foreach (var p in pts) fill.LineTo(p);
            fill.LineTo(pts[^1].X, plot.Bottom);
            fill.Close();
            using var fillP = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill,
                Shader = SKShader.CreateLinearGradient(new SKPoint(0, plot.Top), new SKPoint(0, plot.Bottom),
                    new[] { StoryStyle.Alpha(style.Accent, 54), StoryStyle.Alpha(style.Accent, 6) }, null, SKShaderTileMode.Clamp) };
            ctx.Canvas.DrawPath(fill, fillP);
        }
        // 纵向细线：随进度出现
        using var band = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 0.9f,
            Color = StoryStyle.Alpha(style.Accent, 40) };
        // Vertical lines from each point down to the plot bottom appear as prog passes their index
        // fraction.
        for (int i = 0; i < pts.Count; i++)
        {
            if ((float)i / Math.Max(1, pts.Count - 1) > prog) break;
            ctx.Canvas.DrawLine(pts[i].X, pts[i].Y, pts[i].X, plot.Bottom, band);
        }
        using var labelFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.016f);
        using var labelPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.InkFaint, 210) };
        for (int k = 0; k <= 3; k++)
        {
            // Four dashed levels at 22, 46, 70 and 94% of plot height. Their length grows with
            // prog, and the top level is stronger (alpha 90 versus 55).
            float y = plot.Bottom - plot.Height * (0.22f + 0.24f * k);
            SceneInk.Line(ctx.Canvas, new SKPoint(plot.Left, y), new SKPoint(plot.Left + plot.Width * (float)prog, y),
                style.InkFaint, 1f, (byte)(k == 3 ? 90 : 55), false, SceneInk.Dash(b.Width * 0.008f, b.Width * 0.006f));
            // Each level label shows the data value at that line's height under the same padded
            // mapping the curve uses, and is drawn to the right of the plot.
            double frac = 0.22 + 0.24 * k;
            double val = data.Min + (data.Max - data.Min) * (frac * 1.2 - 0.10);
            StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(val), plot.Right + b.Width * 0.008f, y + b.Height * 0.006f, labelFont, labelPaint);
        }
        using (var curve = StoryCanvas.SmoothPath(pts, 0.45f))
        using (var partial = StoryCanvas.PartialPath(curve, prog))
            StoryCanvas.DrawGlowPath(ctx.Canvas, partial, StoryStyle.Lighten(style.Accent, 0.35f), 2.6f, 1f);
        // 峰值标注
        if (pts.Count > 0 && prog > 0.9)
        {
            int peak = 0;
            for (int i = 1; i < pts.Count; i++) if (pts[i].Y < pts[peak].Y) peak = i;
            StoryCanvas.DrawGlowDot(ctx.Canvas, pts[peak], b.Height * 0.006f, style.Accent2);
            using var font = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.030f) { Embolden = true };
            using var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.Ink, 240) };
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(data.Series[0].Values[peak]), pts[peak].X, pts[peak].Y - b.Height * 0.024f, font, paint);
        }
        // Ticks get a rectangle extended 4% of height downward, so year labels sit further below
        // the plot.
        YearTicks(ctx, data, new SKRect(plot.Left, plot.Top, plot.Right, plot.Bottom + b.Height * 0.04f));
    }

    // =================== slope：坡度起终对比（只比较最早/最晚两个值） ===================

    private void Slope(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        // Falls back to the grid chart when there are fewer than two years.
        if (data.Count < 2) { Grid(ctx, data); return; }
        // Two vertical axes at 34% and 66% of width stand for the first and the last year.
        float left = b.Width * 0.34f, right = b.Width * 0.66f;
        float top = b.Height * 0.30f, bottom = b.Height * 0.70f;
        double gmin = data.Min, gmax = data.Max, gspan = Math.Max(1e-6, gmax - gmin);
        // Every series shares one scale with no padding, from the global Min at the bottom to Max
        // at the top.
        float Y(double v) => bottom - (float)((v - gmin) / gspan) * (bottom - top);
        using var yearFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.022f) { Embolden = true };
        using var valueFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.024f) { Embolden = true };
        using var labelFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.020f);
        using var paint = new SKPaint { IsAntialias = true };
        using var dot = new SKPaint { IsAntialias = true };
        SceneInk.Line(ctx.Canvas, new SKPoint(left, top), new SKPoint(left, bottom), style.InkFaint, 1.2f, 130);
        SceneInk.Line(ctx.Canvas, new SKPoint(right, top), new SKPoint(right, bottom), style.InkFaint, 1.2f, 130);
        paint.Color = StoryStyle.Alpha(style.InkDim, 230);
        StoryCanvas.DrawTextCenter(ctx.Canvas, data.Years[0], left, top - b.Height * 0.022f, yearFont, paint);
        StoryCanvas.DrawTextCenter(ctx.Canvas, data.Years[^1], right, top - b.Height * 0.022f, yearFont, paint);
        // Uses ease-out, so the lines extend quickly and then settle.
        double prog = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.6));
        for (int si = 0; si < data.Series.Count; si++)
        {
            var c = style.SeriesColor(si);
            // Only the first and last values are used; the years in between are ignored.
            float y0 = Y(data.Series[si].Values[0]), y1 = Y(data.Series[si].Values[^1]);
            // 坡度线按进度从左端揭示
            float drawRight = left + (right - left) * (float)prog;
            // The line's end moves along the straight segment by prog, so its slope is correct
            // from the first frame.
            SceneInk.Line(ctx.Canvas, new SKPoint(left, y0), new SKPoint(drawRight, y0 + (y1 - y0) * (float)prog), c, 2.6f, 235, true);
            dot.Color = StoryStyle.Alpha(c, 240);
            ctx.Canvas.DrawCircle(left, y0, b.Height * 0.007f, dot);
            // The end dot, the final value and, with several series, the series name on the left
            // appear only once prog passes 0.95.
            if (prog > 0.95)
            {
                dot.Color = StoryStyle.Alpha(c, 240);
                ctx.Canvas.DrawCircle(right, y1, b.Height * 0.007f, dot);
                paint.Color = StoryStyle.Alpha(style.Ink, 240);
                StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(data.Series[si].Values[^1]), right + b.Width * 0.016f, y1 + b.Height * 0.008f, valueFont, paint);
                if (data.Series.Count > 1)
                {
                    paint.Color = StoryStyle.Alpha(style.InkDim, 220);
                    StoryCanvas.DrawTextRight(ctx.Canvas, data.Series[si].Name, left - b.Width * 0.016f, y0 + b.Height * 0.008f, labelFont, paint);
                }
            }
        }
    }

    // =================== waterfall：累计瀑布（每期值作增减，累加成走势） ===================

    private void Waterfall(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        var plot = Plot(ctx, 0.30f, 0.72f);
        var vals = data.Series[0].Values;
        // cumMinus holds the running total before each step and cumPlus the total after it. For
        // values [3, -1, 2], cumMinus is [0, 3, 2], cumPlus is [3, 2, 4] and maxCum is 4.
        double cum = 0;
        double[] cumPlus = new double[vals.Count], cumMinus = new double[vals.Count];
        double maxCum = 0;
        double minCum = 0;
        for (int i = 0; i < vals.Count; i++)
        {
            cumMinus[i] = cum;
            cum += vals[i];
            cumPlus[i] = cum;
            // maxCum also considers each raw value, so a single large step never exceeds the
            // scale.
            maxCum = Math.Max(maxCum, Math.Max(Math.Abs(cum), Math.Abs(vals[i])));
            minCum = Math.Min(minCum, cum);
        }
        // All-zero data would give a zero scale; 1 keeps the division finite.
        if (maxCum <= 0) maxCum = 1;
        // The lowest running total (or 0 if none is negative) maps to the plot bottom and maxCum
        // to the top, with no padding.
        float Y(double v) => plot.Bottom - (float)((v - minCum) / (maxCum - minCum) * plot.Height);
        // One slot per value. Each bar is 52% of its slot wide and centred in it.
        float slot = plot.Width / vals.Count;
        float bw = slot * 0.52f;
        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.72));
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < vals.Count; i++)
        {
            // Bar i appears once prog reaches (i + 1) / Count. For 4 values the bars appear at
            // 0.25, 0.5, 0.75 and 1, so the last needs full progress.
            if ((float)(i + 1) / vals.Count > prog) break;
            float x = plot.Left + slot * (i + 0.5f);
            // Each bar spans from the previous total to the new total.
            float y0 = Y(cumMinus[i]), y1 = Y(cumPlus[i]);
            float top = Math.Min(y0, y1), bottom = Math.Max(y0, y1);
            // A zero step still draws a 2 px bar.
            if (bottom - top < 2f) bottom = top + 2f;
            // Increases use Accent2 and decreases Accent3.
            var c = vals[i] >= 0 ? style.Accent2 : style.Accent3;
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(c, 190) };
            ctx.Canvas.DrawRect(new SKRect(x - bw / 2, top, x + bw / 2, bottom), fill);
            SceneInk.WireBox(ctx.Canvas, new SKRect(x - bw / 2, top, x + bw / 2, bottom), StoryStyle.Lighten(c, 0.3f), 1f, 190);
            // A dashed connector at the previous total links the prior bar's right edge to this
            // bar's left edge.
            if (i > 0)
                SceneInk.Line(ctx.Canvas, new SKPoint(plot.Left + slot * (i - 0.5f) + bw / 2, y0), new SKPoint(x - bw / 2, y0),
                    style.InkFaint, 1f, 110, false, SceneInk.Dash(4f, 4f));
            paint.Color = StoryStyle.Alpha(style.InkDim, 215);
            using var font = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.0175f);
            // Year labels go under every bar at its slot centre, placed directly instead of
            // through YearTicks, so every year is labelled.
            StoryCanvas.DrawTextCenter(ctx.Canvas, data.Years[i], x, plot.Bottom + b.Height * 0.034f, font, paint);
        }
    }

    // =================== horizon：地平线渐显（按相对值映射到地平线上方，无地理含义） ===================

    private void Horizon(SceneRenderContext ctx, SeriesData data)
    {
        var b = ctx.Bounds; var style = ctx.Style;
        // The plot spans 36–66% of height, and the horizon line sits just below it at 68%.
        var plot = new SKRect(b.Width * 0.08f, b.Height * 0.36f, b.Width * 0.92f, b.Height * 0.66f);
        // Only the first series is drawn, with pad 0.15 to keep the curve well away from the
        // horizon.
        var pts = data.Points(0, plot, 0.15);
        float hy = b.Height * 0.68f;
        // A glow band 10% of height tall rises from the horizon, fading from alpha 70 at the line
        // to transparent at its top.
        using (var mask = new SKPaint {
            Shader = SKShader.CreateLinearGradient(new SKPoint(b.MidX, hy - b.Height * 0.10f), new SKPoint(b.MidX, hy),
                new[] { StoryStyle.Alpha(style.Accent, 0), StoryStyle.Alpha(style.Accent, 70) }, null, SKShaderTileMode.Clamp) })
            ctx.Canvas.DrawRect(new SKRect(0, hy - b.Height * 0.10f, b.Width, hy), mask);
        // The horizon line spans the full canvas width.
        SceneInk.Line(ctx.Canvas, new SKPoint(0, hy), new SKPoint(b.Width, hy), style.Accent, 1.2f, 130, true);
        double prog = StoryCanvas.EaseInOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.75));
        using (var curve = StoryCanvas.SmoothPath(pts, 0.5f))
        using (var partial = StoryCanvas.PartialPath(curve, prog))
        {
            // Only the stroke is cut by prog.
            StoryCanvas.DrawGlowPath(ctx.Canvas, partial, StoryStyle.Lighten(style.Accent, 0.4f), 2.8f, 1f);
            // 曲线到地平线之间填充渐变
            ctx.Canvas.Save();
            // The fill copies the whole curve and closes it down to the horizon at both plot ends,
            // so the fill is complete from the first frame.
            using (var merged = new SKPath(curve))
            {
                merged.LineTo(plot.Right, hy);
                merged.LineTo(plot.Left, hy);
                merged.Close();
                using var fillP = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill,
                    Shader = SKShader.CreateLinearGradient(new SKPoint(0, plot.Top), new SKPoint(0, hy),
                        new[] { StoryStyle.Alpha(style.Accent, 40), StoryStyle.Alpha(style.Accent, 6) }, null, SKShaderTileMode.Clamp) };
                ctx.Canvas.DrawPath(merged, fillP);
            }
            ctx.Canvas.Restore();
        }
        // The final dot and value appear only once prog passes 0.9.
        if (prog > 0.9 && pts.Count > 0)
        {
            var last = pts[^1];
            StoryCanvas.DrawGlowDot(ctx.Canvas, last, b.Height * 0.007f, style.Accent2);
            using var valFont = new SKFont(ctx.Assets.DisplayTypeface, b.Height * 0.038f) { Embolden = true };
            using var valPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.Ink, 245) };
            StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(data.Series[0].Values[^1]), plot.Right, last.Y - b.Height * 0.028f, valFont, valPaint);
        }
        using var yearFont = new SKFont(ctx.Assets.CjkTypeface, b.Height * 0.020f);
        using var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(style.InkFaint, 215) };
        // Only the first and last years are shown, 4.2% of height below the horizon at the plot's
        // two ends.
        StoryCanvas.DrawTextLeft(ctx.Canvas, data.Years[0], plot.Left, hy + b.Height * 0.042f, yearFont, paint);
        StoryCanvas.DrawTextRight(ctx.Canvas, data.Years[^1], plot.Right, hy + b.Height * 0.042f, yearFont, paint);
    }

}
