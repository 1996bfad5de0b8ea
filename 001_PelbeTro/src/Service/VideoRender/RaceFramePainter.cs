/*
 * Draws one racing bar-chart frame. RacePaintStyle carries the sizes, colours, unit and toggles.
 * Draw fixes a row height, centres the block of rows vertically and paints the year first so the
 * bars paint over it. It then draws each bar (track, fill, optional highlight frame) and records a
 * LabelLayout for it. DrawLabels works in a second pass: it resolves vertical overlap between
 * labels, then places each name inside its bar or beside it. Bar ranks may be fractional, which
 * places a bar between rows while it moves.
 */
using PelbeTro.Service.TimeSeries;
using SkiaSharp;

namespace PelbeTro.Service.VideoRender;

/// <summary>竞赛排行条形图渲染样式。</summary>
public sealed class RacePaintStyle
{
    /// <summary>条形高度占行高的比例。</summary>
    public double BarHeightRatio { get; set; } = 0.62;
    /// <summary>条形最大宽度占区域宽度的比例(封顶,不足补空)。</summary>
    public double MaxBarWidthRatio { get; set; } = 0.74;
    /// <summary>是否绘制缺省满长的浅灰轨道。</summary>
    public bool ShowBarTrack { get; set; }
    /// <summary>行/柱圆角(dp)。</summary>
    public double BarCornerRadiusDp { get; set; } = 6;
    /// <summary>行高上限(dp),行数少时行高不会无限拉高。</summary>
    public double MaxRowHeightDp { get; set; } = 72;

    /// <summary>
    /// Multiplies every dp size in the style: fonts, corner radius and row-height cap.
    /// </summary>
    public double UiScale { get; set; } = 1;
    public double NameSizeDp { get; set; } = 13;
    public double ValueSizeDp { get; set; } = 13;
    public double YearSizeDp { get; set; } = 76;

    public SKColor LabelColor { get; set; } = SKColors.Black;
    public SKColor BarTextColor { get; set; } = SKColors.White;
    /// <summary>
    /// Translucent black by default, so the large year stays in the background.
    /// </summary>
    public SKColor YearColor { get; set; } = new(0, 0, 0, 60);
    public string Unit { get; set; } = string.Empty;
    public bool ShowYear { get; set; } = true;
}

/// <summary>
/// 竞赛排行条形图逐帧渲染器:按 <see cref="RaceFrameState"/> 绘制连续动画的
/// 水平条形排行榜与右下角年份。<br/>
/// 布局:条形从区域左缘起,按值长度横向伸缩;每行有名称与
/// 数值(单位)。条形能容纳名称时名称标在条内、数值标在条右;容纳不下则
/// 名称和数值一起标在条右。可见行数由调用方约定(常量行高的剪裁窗口)。
/// </summary>
public static class RaceFramePainter
{
    /// <summary>
    /// Holds one bar's label measurements and geometry between the two passes. FinalCenterY is set
    /// by DrawLabels.
    /// </summary>
    private sealed class LabelLayout
    {
        public string Name = string.Empty;
        public string ValueText = string.Empty;
        public float NameWidth;
        public float ValueWidth;
        public SKRect BarRect;
        public byte TextAlpha;
        public float CenterY;
        public float FinalCenterY;
    }

    /// <summary>绘制一帧:条形排行 + 年份。</summary>
    public static void Draw(SKCanvas canvas, SKRect rect, RaceFrameState state, RacePaintStyle style, int maxRows)
    {
        if (state is null || style is null) return;
        if (rect.Width <= 20 || rect.Height <= 20) return;

        // Example: a 600 px rect with 10 rows at scale 1 gives min(60, 72) = 60 px rows. With 5
        // rows the height is capped at 72, and innerTop = (600 − 360) / 2 = 120 centres the block.
        int visibleRows = Math.Max(1, maxRows);
        float scale = (float)style.UiScale;
        float rowHeight = Math.Min(rect.Height / visibleRows, (float)(style.MaxRowHeightDp * scale));
        float innerTop = (rect.Height - rowHeight * visibleRows) / 2f;

        SKTypeface cjk = SKFontManager.Default.MatchCharacter('汉') ?? SKTypeface.Default;
        using var nameFont = new SKFont(cjk, (float)(style.NameSizeDp * scale)) { Embolden = true };
        using var valueFont = new SKFont(cjk, (float)(style.ValueSizeDp * scale)) { Embolden = true };
        using var yearFont = new SKFont(cjk, (float)(style.YearSizeDp * scale)) { Embolden = true };
        using var namePaint = new SKPaint { IsAntialias = true, Color = style.LabelColor };
        using var valuePaint = new SKPaint { IsAntialias = true, Color = style.LabelColor };
        using var barTextPaint = new SKPaint { IsAntialias = true, Color = style.BarTextColor };
        using var yearPaint = new SKPaint { IsAntialias = true, Color = style.YearColor };
        using var fillPaint = new SKPaint { IsAntialias = true };
        using var trackPaint = new SKPaint { IsAntialias = true, Color = new SKColor(0, 0, 0, 14) };

        // 条长标度取帧状态的最大值,缺省为 100。
        double scaleMax = state.MaxValue <= 0 ? 100 : state.MaxValue;
        float maxBarWidth = (float)(rect.Width * style.MaxBarWidthRatio);
        float barH = (float)(rowHeight * style.BarHeightRatio);
        float barCorner = (float)(style.BarCornerRadiusDp * scale);

        if (style.ShowYear)
        {
            string year = $"{state.Year}年";
            float yw = yearFont.MeasureText(year);
            canvas.DrawText(year, new SKPoint(rect.Right - yw - 8f * scale, rect.Bottom - 12f * scale), yearFont, yearPaint);
        }

        // 全部条形都是估值时不再逐条标注 " 估"。
        bool allBarsEstimated = state.Bars.Count > 0
            && state.Bars.All(b => b.IsEstimated);

        // ===== 第一遍:计算每条的几何信息与标签宽度(用于相邻条重叠规避) =====
        var labels = new List<LabelLayout>();
        int drawn = 0;
        foreach (var bar in state.Bars)
        {
            // Ranks at or beyond the visible row count, or above -0.5, are not drawn; this gives
            // bars entering or leaving the window a partial row of slack at the top.
            if (bar.Rank >= visibleRows) continue;         // 视口外
            if (bar.Rank < -0.5) continue;                 // 已完全离开窗口

            float baseTy = rect.Top + innerTop + (float)(bar.Rank * rowHeight);
            float ty = baseTy + (rowHeight - barH) / 2f;
            // A further vertical cull with a margin of one bar height on each side of the rect.
            if (ty + barH < rect.Top - barH || ty > rect.Bottom + barH) continue;

            float ratio = (float)Math.Clamp(bar.Value / scaleMax, 0, 1);
            // Value/scaleMax is clamped to 0..1 so bars never exceed maxBarWidth. The 2 px floor
            // keeps a zero-valued bar visible as a sliver.
            float w = MathF.Max(2f, maxBarWidth * ratio);
            var barRect = new SKRect(rect.Left, ty, rect.Left + w, ty + barH);

            if (style.ShowBarTrack)
                canvas.DrawRoundRect(new SKRect(rect.Left, ty, rect.Left + maxBarWidth, ty + barH), barCorner, barCorner, trackPaint);

            var fill = bar.Color.WithAlpha((byte)Math.Clamp(bar.Alpha * 255f, 0, 255));
            fillPaint.Color = fill;
            canvas.DrawRoundRect(barRect, barCorner, barCorner, fillPaint);

            // 高亮条:条外描一圈白色圆角边框。
            if (bar.Highlight)
            {
                using var frame = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = MathF.Max(1.5f, 2f * scale),
                    Color = SKColors.White.WithAlpha(204),
                };
                canvas.DrawRoundRect(barRect, barCorner, barCorner, frame);
            }

            float nameW = nameFont.MeasureText(bar.Name);
            string valueText = ChartFrameRenderer.FormatValue(bar.Value);
            if (!string.IsNullOrWhiteSpace(style.Unit)) valueText = valueText + " " + style.Unit;
            // The " 估" mark is added only when some, but not all, bars are estimates.
            if (bar.IsEstimated && !allBarsEstimated) valueText += " 估";
            float valueW = valueFont.MeasureText(valueText);

            labels.Add(new LabelLayout
            {
                Name = bar.Name,
                NameWidth = nameW,
                ValueText = valueText,
                ValueWidth = valueW,
                BarRect = barRect,
                TextAlpha = fill.Alpha,
                CenterY = baseTy + rowHeight / 2f,
            });
            drawn++;
            // Stops collecting after visibleRows + 24 bars, as a bound on work per frame.
            if (drawn > visibleRows + 24) break;          // 安全上限,防意外大量
        }

        DrawLabels(canvas, labels, rect, style, nameFont, valueFont,
            namePaint, valuePaint, barTextPaint, scale);
    }

    /// <summary>
    /// 标签布局:按 CenterY 排序相邻条形,避免相邻标签互相重叠,
    /// 同时把标签限制在所属条形中线附近半个标签高度之内。
    /// </summary>
    private static void DrawLabels(SKCanvas canvas,
        List<LabelLayout> labels, SKRect rect, RacePaintStyle style,
        SKFont nameFont, SKFont valueFont, SKPaint namePaint, SKPaint valuePaint,
        SKPaint barTextPaint, float scale)
    {
        // Labels are one item tall, which is 1.15 × the name font size.
        if (labels.Count == 0) return;

        float gap = 6f * scale;
        float nameBarPadding = 6f * scale;

        // 标签高度 = nameFont.Size * 1.15,标签偏离条形中线不超过其一半。
        var itemHeight = nameFont.Size * 1.15f;
        var halfItemHeight = itemHeight * 0.5f;

        // 按 CenterY 排序,相邻项间距至少为 itemHeight。
        var sorted = labels.OrderBy(l => l.CenterY).ToList();
        // Scanning top-down, each label's centre is pushed below the previous label's bottom edge.
        // It is then clamped to within half an item height of its own bar's middle, so a label
        // never drifts far from its bar even if it still overlaps the one above. The next label's
        // limit comes from this clamped position.
        float lastBottom = float.MinValue;
        foreach (var layout in sorted)
        {
            float centerY = layout.CenterY;
            if (centerY - itemHeight / 2 < lastBottom)
                centerY = lastBottom + itemHeight / 2;
            var middleY = (layout.BarRect.Top + layout.BarRect.Bottom) / 2;
            if (centerY > middleY + halfItemHeight) centerY = middleY + halfItemHeight;
            if (centerY < middleY - halfItemHeight) centerY = middleY - halfItemHeight;
            layout.FinalCenterY = centerY;
            lastBottom = centerY + itemHeight / 2;
        }

        foreach (var layout in sorted)
        {
            var textY = layout.FinalCenterY + nameFont.Size * 0.36f;

            // The name goes inside the bar only if the bar is wider than the name plus padding on
            // both sides and the label's full height fits within the bar. For example, a 37 px bar
            // with a 15 px label accepts centres from 7.5 px below its top to 7.5 px above its
            // bottom.
            if (layout.BarRect.Width > layout.NameWidth + nameBarPadding * 2
                && layout.FinalCenterY >= layout.BarRect.Top + itemHeight * 0.5f
                && layout.FinalCenterY <= layout.BarRect.Bottom - itemHeight * 0.5f)
            {
                // Inside placement: the name is right-aligned against the bar's end in the bar
                // text colour, and the value follows one gap past the bar.
                canvas.DrawText(layout.Name,
                    new SKPoint(layout.BarRect.Right - nameBarPadding - layout.NameWidth,
                        textY),
                    nameFont, barTextPaint);
                canvas.DrawText(layout.ValueText,
                    new SKPoint(layout.BarRect.Right + gap,
                        textY),
                    valueFont, valuePaint);
            }
            else
            {
                // Outside placement: the name starts one gap past the bar end, and the value
                // follows after the name's width plus a second gap.
                canvas.DrawText(layout.Name,
                    new SKPoint(layout.BarRect.Right + gap,
                        textY),
                    nameFont, namePaint);
                canvas.DrawText(layout.ValueText,
                    new SKPoint(layout.BarRect.Right + gap * 2 + layout.NameWidth,
                        textY),
                    valueFont, valuePaint);
            }
        }
    }
}
