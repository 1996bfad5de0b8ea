/*
 * Draws one pie-chart frame from a race frame state. Bars with positive values are sorted by rank,
 * and the first few become slices; the rest are merged into a grey "其他" slice. Wedges run
 * clockwise from twelve o'clock. The wedge loop fills each Slice's StartDeg, SweepDeg and Percent,
 * so it must run before the percent pass and the side-label pass, which both read those angles.
 * DrawSideLabels stacks each side's name/value labels without overlap and draws leader lines to
 * them. The year is drawn last, shrunk to fit the centre.
 */
using PelbeTro.Service.TimeSeries;
using SkiaSharp;

namespace PelbeTro.Service.VideoRender;

/// <summary>
/// 饼图逐帧渲染器:按 Top-N 扇区分割绘制占比,大扇区就地标注比例,
/// 各扇区名称与数值引出到两侧;可在中心叠加年份。
/// </summary>
public static class PieFramePainter
{
    /// <summary>
    /// Per-slice working record; Name through IsEstimated come from the bar, and the angle and
    /// percent fields are filled during the wedge loop.
    /// </summary>
    private sealed class Slice
    {
        public string Name = string.Empty;
        public double Value;
        public SKColor Color;
        public float Alpha = 1f;
        public bool IsEstimated;
        public float StartDeg;
        public float SweepDeg;
        public float Percent;
    }

    /// <summary>
    /// Returns without drawing for a null state or style, a state before its start, or a rect 60 px
    /// or smaller on either side.
    /// </summary>
    public static void Draw(SKCanvas canvas, SKRect rect, RaceFrameState state, PiePaintStyle style, int topN)
    {
        if (state is null || style is null) return;
        if (state.IsBeforeStart) return;                 // 起点前:不渲染
        if (rect.Width <= 60 || rect.Height <= 60) return;

        float scale = (float)style.UiScale;
        float cx = rect.MidX, cy = rect.MidY;
        // The radius is half the shorter side scaled by OuterRatio; rHole is used only to place
        // the in-slice percent text and to cap the year width, because each wedge is filled from
        // the centre.
        float r = Math.Min(rect.Width, rect.Height) / 2f * (float)style.OuterRatio;
        float rHole = r * (float)style.HoleRatio;

        // Uses a typeface that can render CJK glyphs, so the Chinese slice name and the year
        // suffix draw correctly; falls back to the default typeface.
        SKTypeface cjk = SKFontManager.Default.MatchCharacter('汉') ?? SKTypeface.Default;
        using var labelFont = new SKFont(cjk, (float)(style.LabelSizeDp * scale)) { Embolden = true };
        using var pctFont = new SKFont(cjk, (float)(style.PercentSizeDp * scale)) { Embolden = true };
        using var yearFont = new SKFont(cjk, (float)(style.YearSizeDp * scale)) { Embolden = true };
        using var fillPaint = new SKPaint { IsAntialias = true };
        using var leaderPaint = new SKPaint
        {
            IsAntialias = true,
            StrokeWidth = MathF.Max(1f, scale * 0.8f),
            Color = style.LabelColor.WithAlpha(89),
        };
        using var textPaint = new SKPaint { IsAntialias = true, Color = style.LabelColor };
        using var whitePaint = new SKPaint { IsAntialias = true, Color = SKColors.White };
        using var yearPaint = new SKPaint { IsAntialias = true, Color = style.YearColor };

        // 按排名排序,截取前 N 扇区,余下合并为"其他"
        var sorted = state.Bars
            .Where(b => b.Value > 1e-9)
            .OrderBy(b => b.Rank)
            .ToList();
        // When every bar is an estimate, no slice gets the " 估" mark, since marking all of them
        // tells the viewer nothing.
        bool allEstimated = sorted.Count > 0 && sorted.All(b => b.IsEstimated);

        // At least three slices are kept even if MaxSliceCount is lower; for example,
        // MaxSliceCount 0 still yields the top 3 plus "其他".
        int topCount = Math.Max(3, style.MaxSliceCount);
        var slices = sorted.Take(topCount).Select(b => new Slice
        {
            Name = b.Name,
            Value = b.Value,
            Color = b.Color,
            Alpha = (float)Math.Clamp(b.Alpha, 0, 1),
            IsEstimated = b.IsEstimated && !allEstimated,
        }).ToList();
        double otherValue = sorted.Skip(topCount).Sum(b => b.Value);
        if (otherValue > 1e-9)
        {
            slices.Add(new Slice
            {
                Name = "其他",
                Value = otherValue,
                Color = new SKColor(148, 163, 184),
            });
        }

        double total = slices.Sum(s => s.Value);
        // Stops when the slices sum to effectively zero, which also avoids dividing by zero below.
        if (total <= 1e-9) return;

        // In Skia's y-down coordinates, -90° points straight up, and positive sweeps go clockwise.
        float startAngle = -90f;
        foreach (var s in slices)
        {
            s.Percent = (float)(s.Value / total * 100.0);
            s.SweepDeg = (float)(s.Value / total * 360.0);
            s.StartDeg = startAngle;

            // Each wedge is shortened by the gap and starts half a gap late, so gaps are centred
            // on the boundaries. For example, a 90° slice with a 2° gap is drawn from start+1°
            // over 88°. The 0.4° floor keeps tiny slices visible.
            float sweep = Math.Max(0.4f, s.SweepDeg - style.GapDegrees);
            using var path = new SKPath();
            path.MoveTo(cx, cy);
            path.ArcTo(new SKRect(cx - r, cy - r, cx + r, cy + r),
                startAngle + style.GapDegrees / 2f, sweep, false);
            path.Close();
            fillPaint.Color = s.Color.WithAlpha((byte)Math.Clamp(s.Alpha * 255f, 0f, 255f));
            canvas.DrawPath(path, fillPaint);
            // Advances by the full, unshortened sweep so that each slice boundary matches its true
            // share.
            startAngle += s.SweepDeg;
        }

        // 大扇区:比例数字就地标在扇区环带中段
        float textR = (r + rHole) / 2f;
        foreach (var s in slices)
        {
            // 18° is a 5% share. Narrower slices get no in-wedge number; they get the percent
            // appended to their value line instead (see valueLine).
            if (s.SweepDeg < 18f) continue;
            float mid = (s.StartDeg + s.SweepDeg / 2f) * MathF.PI / 180f;
            float tx = cx + MathF.Cos(mid) * textR;
            float ty = cy + MathF.Sin(mid) * textR;
            string pct = FormatPercent(s.Percent);
            float w = pctFont.MeasureText(pct);
            // Offsetting the baseline by 0.36 × font size roughly centres the text's height on the
            // anchor point.
            float baseline = ty + pctFont.Size * 0.36f;
            whitePaint.Color = SKColors.White.WithAlpha((byte)Math.Clamp(s.Alpha * 255f, 0f, 255f));
            canvas.DrawText(pct, new SKPoint(tx - w / 2f, baseline), pctFont, whitePaint);
        }

        // 名称与数值:引出线放到饼图左右两侧,标签按 y 排序后互不重叠;小扇区在数值后附比例
        float leader1 = r + 2f * scale;
        float leader2 = leader1 + 6f * scale;
        float lineH = labelFont.Size * 1.22f;
        float itemH = lineH * 2f;
        var rightSideLabels = new List<(Slice s, float y, string name, string value)>();
        var leftSideLabels = new List<(Slice s, float y, string name, string value)>();
        foreach (var s in slices)
        {
            // Slices under 0.8% get no side label at all.
            if (s.Percent < 0.8f) continue;
            string pct = FormatPercent(s.Percent);
            string val = ChartFrameRenderer.FormatValue(s.Value);
            if (!string.IsNullOrWhiteSpace(style.Unit)) val = val + " " + style.Unit;
            if (s.IsEstimated) val += " 估";
            string valueLine = s.SweepDeg < 18f ? val + " " + pct : val;
            float mid = (s.StartDeg + s.SweepDeg / 2f) * MathF.PI / 180f;
            float midSin = MathF.Sin(mid);
            float targetY = cy + midSin * (r + 12f * scale);
            // Slices whose mid-angle is on the right half (cos ≥ 0) are drawn with side +1, so their
            // labels extend rightwards; the others extend leftwards.
            if (MathF.Cos(mid) >= 0) rightSideLabels.Add((s, targetY, s.Name, valueLine));
            else leftSideLabels.Add((s, targetY, s.Name, valueLine));
        }

        DrawSideLabels(canvas, rightSideLabels, +1, cx, cy, leader1, leader2, lineH, itemH,
            rect, labelFont, textPaint, leaderPaint, scale);
        DrawSideLabels(canvas, leftSideLabels, -1, cx, cy, leader1, leader2, lineH, itemH,
            rect, labelFont, textPaint, leaderPaint, scale);

        // 年份(饼图中心,宽度不超过中心孔)
        if (style.ShowYear)
        {
            string year = $"{state.Year}年";
            float maxYearW = rHole * 2f * 0.86f;
            float yearSize = (float)(style.YearSizeDp * scale);
            yearFont.Size = yearSize;
            float w = yearFont.MeasureText(year);
            if (w > maxYearW) { yearFont.Size *= maxYearW / w; w = yearFont.MeasureText(year); }
            float baseline = cy + yearFont.Size * 0.36f;
            canvas.DrawText(year, new SKPoint(cx - w / 2f, baseline), yearFont, yearPaint);
        }
    }

    /// <summary>绘制饼图一侧的引出标签(left/right)。两行:名称 / 数值+比例。</summary>
    private static void DrawSideLabels(SKCanvas canvas,
        List<(Slice s, float y, string name, string value)> items,
        int side, float cx, float cy, float leader1, float leader2,
        float lineH, float itemH, SKRect rect,
        SKFont font, SKPaint textPaint, SKPaint leaderPaint, float scale)
    {
        // Items are ordered by their target y. Each label is pushed down until it is at least
        // itemH below the previous one; for example, targets 100 and 110 with itemH 40 become 100
        // and 140. If the last label then passes the bottom margin, all labels shift up by that
        // excess.
        if (items.Count == 0) return;

        float gap = 6f * scale;
        var sorted = items.OrderBy(i => i.y).ToList();
        var ys = new float[sorted.Count];
        for (int i = 0; i < sorted.Count; i++) ys[i] = sorted[i].y;
        for (int i = 1; i < ys.Length; i++)
            if (ys[i] < ys[i - 1] + itemH) ys[i] = ys[i - 1] + itemH;
        float over = ys[^1] - (rect.Bottom - itemH / 2f);
        if (over > 0f) for (int i = 0; i < ys.Length; i++) ys[i] -= over;

        for (int i = 0; i < sorted.Count; i++)
        {
            // A final clamp keeps each label's centre at least half an item height inside the rect
            // vertically, even after the upward shift.
            float labelY = Math.Clamp(ys[i], rect.Top + itemH / 2f, rect.Bottom - itemH / 2f);
            var (s, _, name, value) = sorted[i];

            float mid = (s.StartDeg + s.SweepDeg / 2f) * MathF.PI / 180f;
            float lx = cx + MathF.Cos(mid) * leader1;
            float ly = cy + MathF.Sin(mid) * leader1;
            // The leader runs from the slice's mid-angle point at radius leader1 to an elbow at cx
            // ± leader2, at the label's resolved y.
            float kx = cx + side * leader2;
            float ky = labelY;
            canvas.DrawLine(lx, ly, kx, ky, leaderPaint);

            float nameTw = font.MeasureText(name);
            float valueTw = font.MeasureText(value);
            float textW = Math.Max(nameTw, valueTw);
            // On the +1 side the text starts after the elbow; on the other side it ends before it.
            // It is then clamped so the wider of the two lines stays inside the rect horizontally;
            // a line wider than the rect starts at its left edge.
            float textX = side > 0 ? kx + gap : kx - gap - textW;
            textX = Math.Clamp(textX, rect.Left, Math.Max(rect.Left, rect.Right - textW));
            float itemTop = labelY - itemH / 2f;
            // The item is two lines tall: the name is centred in the upper line and the value in
            // the lower one.
            float nameBaseline = itemTop + lineH / 2f + font.Size * 0.36f;
            float valueBaseline = itemTop + lineH * 1.5f + font.Size * 0.36f;
            canvas.DrawText(name, new SKPoint(textX, nameBaseline), font, textPaint);
            canvas.DrawText(value, new SKPoint(textX, valueBaseline), font, textPaint);
        }
    }

    /// <summary>
    /// Values of 10% or more are rounded to a whole number (23.6 → "24%"); smaller values keep one
    /// decimal (7.46 → "7.5%").
    /// </summary>
    private static string FormatPercent(float percent)
        => percent >= 10f ? $"{MathF.Round(percent):0}%" : $"{percent:0.0}%";
}
