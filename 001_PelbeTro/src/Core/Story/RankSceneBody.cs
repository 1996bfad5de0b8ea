/*
 * Draws the body of a ranking scene: a heading, up to a capped number of entries in one of twelve
 * layouts, then the unit and caption. `Draw` fetches the points once through
 * `SceneBodyShared.Points` and passes the same list to whichever private layout method the variant
 * string picks. Each layout reads `ctx.Bounds` and `ctx.Style` and places everything as fractions
 * of the bounds' width and height. Each entry's motion or opacity comes from
 * `StoryCanvas.Seg(ctx.LocalT, start, length)`, whose start grows with the entry index, so entries
 * enter one after another. The first entry (index 0) is always drawn in the accent colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelbeTro.Core.Story;

/// <summary>
/// 排名类场景正文。这是"书本感"的灵魂：领奖台、计分板、阶梯、塔楼、卡片、公转、
/// 表格、打字机、词云、勋章、进度条、列表。每种手法都按 <see cref="SceneRenderContext.LocalT"/>
/// 做入场动画，让数据"长出来"而不是印上去——呈现方式由场景声明（bodyVariant），
/// 而不是模板替它做决定。
/// </summary>
public sealed class RankSceneBody
{
    /// <summary>
    /// The heading is painted before the body and the unit and caption after it. Every layout
    /// therefore draws over the heading but under the unit and caption text.
    /// </summary>
    public void Draw(SceneRenderContext ctx, string variant)
    {
        SceneBodyShared.Heading(ctx, 0.16f);
        // The point cap is the kind's own maximum, raised to 3 when that is lower. So a podium can
        // always get its three places, even for kinds with a smaller limit.
        var pts = SceneBodyShared.Points(ctx, descending: true, max: Math.Max(3, SceneStyleCatalog.MaxPointsOf(ctx.Scene.Kind)));

        // The variant is matched as an exact, case-sensitive string. Any value not listed here,
        // including null, falls through to the bar list.
        switch (variant)
        {
            case "podium": Podium(ctx, pts); break;
            case "scoreboard": Scoreboard(ctx, pts); break;
            case "ladder": Ladder(ctx, pts); break;
            case "tower": Tower(ctx, pts); break;
            case "cards": Cards(ctx, pts); break;
            case "orbit": Orbit(ctx, pts); break;
            case "table": Table(ctx, pts); break;
            case "type": Typewriter(ctx, pts); break;
            case "tags": WordCloud(ctx, pts); break;
            case "badge": Badge(ctx, pts); break;
            case "progress": Progress(ctx, pts); break;
            case "barsList":
            default: BarsList(ctx, pts); break;
        }

        // The unit label is placed at fixed fractions of the bounds, 0.905 and 0.185. It does not
        // depend on the chosen layout.
        SceneBodyShared.Unit(ctx, 0.905f, 0.185f);
        SceneBodyShared.Caption(ctx);
    }

    // ---------------- 领奖台 ----------------
    private void Podium(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        // Every layout returns at once on an empty list. This also keeps later divisions by
        // `pts.Count` from ever seeing zero.
        if (pts.Count == 0) return;
        var rect = ctx.Bounds;
        var st = ctx.Style;
        var top = pts.Take(3).ToList();
        // Each tuple holds the point, its place number and its column height as a fraction of
        // `maxH`. The columns are drawn left to right in list order.
        var ordered = new List<(StoryPoint Point, int Place, float Height)>();
        if (top.Count >= 3)
        {
            // With three or more entries, the columns are arranged 2-1-3, so the champion stands
            // in the middle. The heights are 0.62, 0.92 and 0.44 of `maxH`.
            ordered.Add((top[1], 2, 0.62f));
            ordered.Add((top[0], 1, 0.92f));
            ordered.Add((top[2], 3, 0.44f));
        }
        else
        {
            // With one or two entries, the columns stay in rank order. Height falls by 0.22 per
            // place: one entry gives 0.92, and two give 0.92 and 0.70.
            for (var i = 0; i < top.Count; i++)
                ordered.Add((top[i], i + 1, 0.92f - i * 0.22f));
        }
        var baseY = rect.Height * 0.74f;
        var colW = rect.Width * 0.20f;
        var gap = rect.Width * 0.012f;
        // The group is centred on `MidX`. For three columns, the width is 3×0.20W + 2×0.012W =
        // 0.624W, so `startX` is `MidX` − 0.312W.
        var groupW = ordered.Count * colW + (ordered.Count - 1) * gap;
        var startX = rect.MidX - groupW / 2;
        var maxH = rect.Height * 0.34f;
        using var nameFont = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rect.Height * 0.0235f) { Embolden = true };
        using var valueFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.026f) { Embolden = true };
        using var rankFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.1f) { Embolden = true };
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };

        SceneInk.Line(ctx.Canvas, new(rect.Width * 0.08f, baseY), new(rect.Width * 0.92f, baseY), st.Accent, 1.4f, 140);
        for (var i = 0; i < ordered.Count; i++)
        {
            var (point, place, h) = ordered[i];
            // Column i starts its rise at 0.06 + 0.10·i of the scene time, so entries grow in
            // display order (place 2, then 1, then 3). A factor of 1.02 is passed to the ease.
            var t = StoryCanvas.EaseOutBack(StoryCanvas.Seg(ctx.LocalT, 0.06 + i * 0.10, 0.5), 1.02);
            // The 2-pixel floor keeps a thin bar visible before its animation starts. A zero `t`
            // still leaves a sliver on the baseline.
            var barH = Math.Max(2f, maxH * h * (float)t);
            var x = startX + i * (colW + gap);
            var bar = new SkiaSharp.SKRect(x, baseY - barH, x + colW, baseY);
            var isFirst = place == 1;
            // Lower places fade. Place 2 gets accent alpha 150 − 44 = 106 and place 3 gets 84.
            // Place 1 keeps the full accent colour and is the only column drawn with the bold and
            // stronger fill flags.
            var c = isFirst ? st.Accent : StoryStyle.Alpha(st.Accent, (byte)(150 - place * 22));
            SceneInk.WireBox(ctx.Canvas, bar, c, 1.8f, 230, isFirst ? (byte)60 : (byte)26, isFirst);
            // 奖牌数字
            paint.Color = StoryStyle.Alpha(isFirst ? st.Accent : st.InkDim, (byte)(220 * t));
            StoryCanvas.DrawTextCenter(ctx.Canvas, place.ToString(), bar.MidX, bar.Top + colW * 0.30f, rankFont, paint);
            // 名字与值
            paint.Color = StoryStyle.Alpha(st.Ink, (byte)(245 * t));
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(point.Name, nameFont, colW * 1.1f), bar.MidX, bar.Top - rect.Height * 0.03f, nameFont, paint);
            paint.Color = StoryStyle.Alpha(st.InkDim, (byte)(230 * t));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(point.Value), bar.MidX, bar.Top - rect.Height * 0.06f, valueFont, paint);
        }
        // 冠军光晕
        if (ordered.Count >= 2)
        {
            // With three columns the champion sits at index 1, and with two at index 0. The glow's
            // centre is therefore worked out from its slot, not assumed to be in the middle.
            var idx = ordered.FindIndex(o => o.Place == 1);
            var cx = startX + idx * (colW + gap) + colW / 2;
            // The glow sits at `baseY − maxH`, just above the champion's full 0.92·`maxH` height.
            // It fades in over its own window, starting at 0.35, after the columns have mostly
            // risen.
            var cy = baseY - maxH;
            var a = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.35, 0.4));
            using var glow = new SkiaSharp.SKPaint();
            glow.IsAntialias = true;
            glow.Color = StoryStyle.Alpha(st.Accent, (byte)(45 * a));
            glow.ImageFilter = SkiaSharp.SKImageFilter.CreateBlur(rect.Height * 0.02f, rect.Height * 0.02f);
            ctx.Canvas.DrawCircle(cx, cy, rect.Height * 0.05f, glow);
        }
    }

    // ---------------- 计分板（看板 + 状态指示灯） ----------------
    private void Scoreboard(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var rect = ctx.Bounds;
        var st = ctx.Style;
        // The board spans 0.1W to 0.9W and 0.255H to 0.755H, which gives a fixed height of 0.5H
        // whatever the entry count.
        var board = new SkiaSharp.SKRect(rect.Width * 0.1f, rect.Height * 0.255f,
            rect.Width * 0.9f, rect.Height * 0.755f);
        SceneInk.WireBox(ctx.Canvas, board, st.Accent, 1.6f, 200, 26, true, rect.Height * 0.024f);
        // The board height minus a 0.035H margin is shared evenly among the rows. For five points,
        // rowH = (0.5H − 0.035H)/5 = 0.093H. All three fonts scale with rowH, so text shrinks as
        // the count grows.
        var rowH = (board.Height - rect.Height * 0.035f) / Math.Max(1, pts.Count);
        var top = board.Top + rect.Height * 0.02f;
        using var rankFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rowH * 0.54f) { Embolden = true };
        using var nameFont = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rowH * 0.48f) { Embolden = true };
        using var valueFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rowH * 0.52f) { Embolden = true };
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };
        using var lamp = new SkiaSharp.SKPaint { IsAntialias = true };

        for (var i = 0; i < pts.Count; i++)
        {
            // Rows start 0.07 apart and fade over 0.35. A row whose eased alpha is still about
            // zero is skipped entirely, including its lamp and leader line.
            var a = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04 + i * 0.07, 0.35));
            if (a <= 0.001) continue;
            var y = top + i * rowH;
            var isFirst = i == 0;
            // 第一名整行高亮
            if (isFirst)
            {
                using var band = new SkiaSharp.SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(st.Accent, (byte)(34 * a)) };
                ctx.Canvas.DrawRect(new SkiaSharp.SKRect(board.Left + 1, y, board.Right - 1, y + rowH), band);
            }
            // 状态灯（脉动）
            lamp.Color = StoryStyle.Alpha(isFirst ? st.Accent2 : st.InkFaint,
                (byte)((isFirst ? 230 : 90) * a * (0.7 + 0.3 * Math.Sin(ctx.FrameIndex * 0.2 + i))));
            // The lamp alpha set just above pulses with the frame index. The factor 0.7 + 0.3·sin
            // swings between 0.4 and 1.0, and adding i to the phase keeps the lamps out of step.
            ctx.Canvas.DrawCircle(board.Left + rect.Width * 0.022f, y + rowH * 0.5f, rect.Height * 0.0055f, lamp);
            // 名次 + 名称
            paint.Color = StoryStyle.Alpha(isFirst ? st.Accent : st.InkFaint, (byte)(235 * a));
            // The rank is drawn as a two-digit number, right-aligned to a fixed column, so 01 to
            // 10 line up. The name starts 0.072W in, left-aligned.
            StoryCanvas.DrawTextRight(ctx.Canvas, (i + 1).ToString("00"), board.Left + rect.Width * 0.055f, y + rowH * 0.66f, rankFont, paint);
            paint.Color = StoryStyle.Alpha(st.Ink, (byte)(245 * a));
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, board.Width * 0.44f), board.Left + rect.Width * 0.072f, y + rowH * 0.64f, nameFont, paint);
            // 虚线引导线
            using (var dot = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke, StrokeWidth = 1.6f, StrokeCap = SkiaSharp.SKStrokeCap.Round, PathEffect = SkiaSharp.SKPathEffect.CreateDash(new[] { 2f, rect.Height * 0.008f }, 0), Color = StoryStyle.Alpha(st.InkFaint, (byte)(80 * a)) })
            {
                // The leader starts after the name's drawn width: its measured width capped at the
                // same 0.44 board-width limit used for the ellipsis, plus a 0.02W gap. It stops
                // 0.1W before the board's right edge, short of the right-aligned value.
                var nameRight = board.Left + rect.Width * 0.072f + Math.Min(board.Width * 0.44f, nameFont.MeasureText(pts[i].Name)) + rect.Width * 0.02f;
                ctx.Canvas.DrawLine(nameRight, y + rowH * 0.56f, board.Right - rect.Width * 0.1f, y + rowH * 0.56f, dot);
            }
            // 数值
            paint.Color = StoryStyle.Alpha(isFirst ? st.Accent : st.Ink, (byte)(245 * a));
            StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), board.Right - rect.Width * 0.025f, y + rowH * 0.66f, valueFont, paint);
        }
    }

    // ---------------- 阶梯 ----------------
    private void Ladder(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var rect = ctx.Bounds;
        var st = ctx.Style;
        // Step widths share 0.10W to 0.80W equally, so each is 0.7W/n. The value scale comes from
        // the largest value in the list.
        var max = SceneBodyShared.MaxValue(pts);
        var left = rect.Width * 0.10f;
        var right = rect.Width * 0.80f;
        var baseY = rect.Height * 0.74f;
        var segW = (right - left) / pts.Count;
        using var nameFont = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rect.Height * 0.0215f) { Embolden = true };
        using var valueFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.024f) { Embolden = true };
        using var rankFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.027f) { Embolden = true };
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };

        // `prevY` starts at the baseline, so the first step has no riser. Each later step's riser
        // joins its left edge to the previous step's top.
        var prevY = baseY;
        for (var i = 0; i < pts.Count; i++)
        {
            var a = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04 + i * 0.07, 0.42));
            // Step height is (0.1 + 0.26·value/max)·H, scaled by the eased progress. The top value
            // reaches 0.36H and a zero value 0.1H. Every step still shrinks to zero before its
            // window starts.
            var barH = rect.Height * (0.1f + 0.26f * (float)(pts[i].Value / max)) * (float)a;
            // If `barH` comes out negative, `y` stays at the baseline instead of dropping below
            // it.
            var y = Math.Min(baseY, baseY - barH);
            var x = left + i * segW;
            var xr = x + segW;
            // 台阶（横段）
            using (var fill = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill, Color = StoryStyle.Alpha(i == 0 ? st.Accent : st.Accent2, i == 0 ? (byte)54 : (byte)26) })
                ctx.Canvas.DrawRect(new SkiaSharp.SKRect(x, y, xr - segW * 0.05f, baseY), fill);
            // Each tread ends 5% of `segW` short of the next step. This leaves a small gap before
            // the next riser; only the first tread uses the bold accent line.
            SceneInk.Line(ctx.Canvas, new(x, y), new(xr - segW * 0.05f, y), i == 0 ? st.Accent : st.Accent2.Lighten(0.2f), 2.4f, 235, bold: i == 0);
            // 立管（与上一段连接）
            if (i > 0) SceneInk.Line(ctx.Canvas, new(x, y), new(x, prevY), st.InkFaint, 1.2f, 150);
            // The riser for the next step must read this step's top, so `prevY` is updated only
            // after the riser above has been drawn.
            prevY = y;
            // 序号/名/值
            paint.Color = StoryStyle.Alpha(i == 0 ? st.Accent : st.InkFaint, (byte)(230 * a));
            StoryCanvas.DrawTextLeft(ctx.Canvas, (i + 1).ToString(), x + segW * 0.08f, y + rect.Height * 0.038f, rankFont, paint);
            paint.Color = StoryStyle.Alpha(st.Ink, (byte)(240 * a));
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, segW * 0.92f), x + segW * 0.08f, y - rect.Height * 0.016f, nameFont, paint);
            paint.Color = StoryStyle.Alpha(st.InkDim, (byte)(230 * a));
            StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), xr - segW * 0.1f, y - rect.Height * 0.016f, valueFont, paint);
        }
        // 地面
        SceneInk.Line(ctx.Canvas, new(left, baseY), new(right, baseY), st.Ink, 1.2f, 120);
    }

    // ---------------- 塔楼（取很少的数据做"实体感"展示）----------------
    private void Tower(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var rect = ctx.Bounds;
        var st = ctx.Style;
        var max = SceneBodyShared.MaxValue(pts);
        var left = rect.Width * 0.10f;
        var right = rect.Width * 0.90f;
        // Columns share 0.10W to 0.90W equally, and each tower uses the middle 52% of its slot.
        var colW = (right - left) / pts.Count;
        var baseY = rect.Height * 0.745f;
        using var nameFont = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rect.Height * 0.0215f) { Embolden = true };
        using var valueFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.026f) { Embolden = true };
        using var rankFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.030f) { Embolden = true };
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };

        SceneInk.Line(ctx.Canvas, new(left, baseY), new(right, baseY), st.Accent, 1.5f, 160, bold: true);
        for (var i = 0; i < pts.Count; i++)
        {
            var a = StoryCanvas.EaseOutBack(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.07, 0.45), 1.03);
            // Height is 0.40H·value/max times the eased progress, with progress held at 0 or
            // above. A 0.02H floor keeps a stub visible even for zero values or before the
            // animation starts.
            var h = Math.Max(rect.Height * 0.02f, (float)(rect.Height * 0.40f * (pts[i].Value / max) * Math.Max(0, a)));
            var w = colW * 0.52f;
            var cx = left + colW * (i + 0.5f);
            var box = new SkiaSharp.SKRect(cx - w / 2, baseY - h, cx + w / 2, baseY);
            var first = i == 0;
            var c = first ? st.Accent : st.InkFaint;
            // 2.5D 结构感：实体块上沿同时画出一排"楼层线"（结构图）
            SceneInk.WireBox(ctx.Canvas, box, c, 1.5f, (byte)(first ? 240 : 180), (byte)(first ? 40 : 12), first);
            // One floor line is drawn per 0.045H of height, with at least 2 floors. A full-height
            // tower of 0.40H gives (int)8.9 = 8 floors, so 7 lines at h·f/8 above the base.
            var floors = Math.Max(2, (int)(h / (rect.Height * 0.045f)));
            using (var floorStroke = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke, StrokeWidth = 0.9f, Color = StoryStyle.Alpha(c, (byte)(first ? 120 : 60)) })
                for (var f = 1; f < floors; f++)
                {
                    var fy = baseY - h * f / floors;
                    ctx.Canvas.DrawLine(box.Left, fy, box.Right, fy, floorStroke);
                }
            // The rank and name use fixed alphas, not the animation progress, so they show from
            // the first frame. Only the value above the tower fades in, through
            // `SceneBodyShared.Fade`.
            paint.Color = StoryStyle.Alpha(first ? st.Accent : st.InkDim, 240);
            StoryCanvas.DrawTextCenter(ctx.Canvas, (i + 1).ToString(), cx, box.Top + rect.Height * 0.045f, rankFont, paint);
            paint.Color = StoryStyle.Alpha(st.Ink, (byte)(240 * SceneBodyShared.Fade(ctx, i, 0.05, 0.3)));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), cx, box.Top - rect.Height * 0.016f, valueFont, paint);
            paint.Color = StoryStyle.Alpha(st.InkDim, 235);
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, colW * 0.96f), cx, baseY + rect.Height * 0.040f, nameFont, paint);
        }
    }

    // ---------------- 悬浮卡片堆叠 ----------------
    private void Cards(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var rect = ctx.Bounds;
        var st = ctx.Style;
        // At most five cards are shown, whatever the point cap allows.
        var top = pts.Take(5).ToList();
        var cardW = rect.Width * 0.46f;
        var cardH = rect.Height * 0.15f;
        var stepX = rect.Width * 0.055f;
        var stepY = rect.Height * 0.058f;
        var startX = rect.Width * 0.16f;
        var startY = rect.Height * 0.33f;
        using var nameFont = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rect.Height * 0.032f) { Embolden = true };
        using var valueFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.038f) { Embolden = true };
        using var rankFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.055f) { Embolden = true };
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };

        // Cards are drawn from last to first. The top-ranked card is painted last and so covers
        // the others in the stack.
        for (var i = top.Count - 1; i >= 0; i--)
        {
            var a = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.03 + i * 0.07, 0.40));
            if (a <= 0.001) continue;
            // Each later card shifts 0.055W right and 0.058H down. Card 5 sits 0.22W and 0.232H
            // from card 1.
            var x = startX + i * stepX;
            var y = startY + i * stepY;
            var rectCard = new SkiaSharp.SKRect(x, y, x + cardW, y + cardH);
            var first = i == 0;
            var c = first ? st.Accent : st.InkFaint;
            // 投影
            using (var shadow = new SkiaSharp.SKPaint { IsAntialias = true, Color = new SkiaSharp.SKColor(0, 0, 0, (byte)(60 * a)), ImageFilter = SkiaSharp.SKImageFilter.CreateBlur(rect.Height * 0.012f, rect.Height * 0.012f) })
                ctx.Canvas.DrawRoundRect(new SkiaSharp.SKRect(rectCard.Left + rect.Width * 0.004f, rectCard.Top + rect.Height * 0.008f, rectCard.Right, rectCard.Bottom), rect.Height * 0.014f, rect.Height * 0.014f, shadow);
            // 卡底（用底色遮住下层）
            using (var fill = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill, Color = StoryStyle.Alpha(st.BgBottom, (byte)(215 * a)) })
                ctx.Canvas.DrawRoundRect(rectCard, rect.Height * 0.014f, rect.Height * 0.014f, fill);
            // The near-opaque background fill is drawn before the outline and text. This hides the
            // card beneath, so only its offset edge shows through.
            SceneInk.WireBox(ctx.Canvas, rectCard, c, 1.5f, (byte)((first ? 235 : 150) * a), 0, first, cornerRadius: rect.Height * 0.014f);
            paint.Color = StoryStyle.Alpha(first ? st.Accent : st.InkFaint, (byte)(230 * a));
            StoryCanvas.DrawTextLeft(ctx.Canvas, (i + 1).ToString("00"), rectCard.Left + rect.Width * 0.022f, rectCard.Top + cardH * 0.66f, rankFont, paint);
            paint.Color = StoryStyle.Alpha(st.Ink, (byte)(245 * a));
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, cardW * 0.56f), rectCard.Left + rect.Width * 0.085f, rectCard.Top + cardH * 0.58f, nameFont, paint);
            paint.Color = StoryStyle.Alpha(st.InkDim, (byte)(235 * a));
            StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), rectCard.Right - rect.Width * 0.022f, rectCard.Top + cardH * 0.60f, valueFont, paint);
            // 装饰细线
            SceneInk.Line(ctx.Canvas, new(rectCard.Left + rect.Width * 0.085f, rectCard.Top + cardH * 0.70f),
                new(rectCard.Right - rect.Width * 0.022f, rectCard.Top + cardH * 0.70f), c, 0.9f, (byte)(80 * a));
        }
    }

    // ---------------- 勋章阵列 ----------------
    private void Badge(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var rect = ctx.Bounds;
        var st = ctx.Style;
        var top = pts.Take(5).ToList();
        var spacing = rect.Width * 0.165f;
        // The badges are centred on `MidX`. For five, spacing 0.165W gives `startX` = `MidX` −
        // 0.33W, and a single badge sits exactly at the centre.
        var startX = rect.MidX - spacing * (top.Count - 1) / 2;
        var cy = rect.Height * 0.47f;
        var r = rect.Height * 0.075f;
        using var rankFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.060f) { Embolden = true };
        using var nameFont = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rect.Height * 0.024f) { Embolden = true };
        using var valueFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.022f) { Embolden = true };
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };

        for (var i = 0; i < top.Count; i++)
        {
            var a = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.09, 0.45));
            if (a <= 0.001) continue;
            // The ribbon is a five-point polygon. It hangs from 0.72r below the centre, and its
            // notch rises to 1.30r between two tips at 1.62r.
            var x = startX + i * spacing;
            var first = i == 0;
            var c = first ? st.Accent : st.Accent2;
            // 尾穗（金色感：三角形渐细意象）
            using (var tail = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill, Color = StoryStyle.Alpha(c, (byte)(90 * a)) })
            using (var path = SceneInk.Polygon(new SkiaSharp.SKPoint(x - r * 0.48f, cy + r * 0.72f),
                new SkiaSharp.SKPoint(x + r * 0.48f, cy + r * 0.72f), new SkiaSharp.SKPoint(x + r * 0.34f, cy + r * 1.62f),
                new SkiaSharp.SKPoint(x, cy + r * 1.30f), new SkiaSharp.SKPoint(x - r * 0.34f, cy + r * 1.62f)))
                ctx.Canvas.DrawPath(path, tail);
            // 外环（路径绘制动画）+ 内圆盘
            SceneInk.Ring(ctx.Canvas, new(x, cy), r, rect.Height * 0.007f, c, -90, (float)(360 * a), 235, first, true);
            // The outer ring's sweep grows with `a`, starting from −90 degrees. The thin inner
            // ring is always a full circle and only fades with `a`.
            SceneInk.Ring(ctx.Canvas, new(x, cy), r * 0.82f, 1f, c, -90, 360, (byte)(90 * a));
            paint.Color = StoryStyle.Alpha(first ? st.Accent : st.Ink, (byte)(245 * a));
            StoryCanvas.DrawTextCenter(ctx.Canvas, (i + 1).ToString(), x, cy + rect.Height * 0.02f, rankFont, paint);
            paint.Color = StoryStyle.Alpha(st.Ink, (byte)(245 * a));
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(top[i].Name, nameFont, spacing * 0.92f), x, cy + r * 1.95f, nameFont, paint);
            paint.Color = StoryStyle.Alpha(st.InkDim, (byte)(225 * a));
            // 数值标签放在姓名之下
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(top[i].Value), x, cy + r * 1.95f + rect.Height * 0.028f, valueFont, paint);
        }
    }

    // ---------------- 公转场（中心 + 环绕卫星，席位结构图）----------------
    private void Orbit(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var rect = ctx.Bounds;
        var st = ctx.Style;
        var center = new SkiaSharp.SKPoint(rect.MidX, rect.Height * 0.50f);
        // The orbit radius is 0.20H around the bounds' centre. A second, fainter circle at 55% of
        // that radius frames the count in the middle.
        var radius = rect.Height * 0.20f;
        var max = SceneBodyShared.MaxValue(pts);
        using var nameFont = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rect.Height * 0.0215f) { Embolden = true };
        using var valueFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.020f);
        using var rankFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.024f) { Embolden = true };
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };

        // 轨道
        SceneInk.DiscOutline(ctx.Canvas, center, radius, st.Accent, 1.2f, 90);
        SceneInk.DiscOutline(ctx.Canvas, center, radius * 0.55f, st.InkFaint, 1.0f, 60);
        // 数量
        using (var count = new SkiaSharp.SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(st.Ink, 240) })
        using (var f = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.075f) { Embolden = true })
            StoryCanvas.DrawTextCenter(ctx.Canvas, pts.Count.ToString(), center.X, center.Y + rect.Height * 0.012f, f, count);
        // The centre shows how many entries were drawn, with a fixed label below it. Both appear
        // at full strength without any entry animation.
        using (var lab = new SkiaSharp.SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(st.InkFaint, 220) })
        using (var f = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rect.Height * 0.018f))
            StoryCanvas.DrawTextCenter(ctx.Canvas, "席 位", center.X, center.Y + rect.Height * 0.042f, f, lab);

        for (var i = 0; i < pts.Count; i++)
        {
            var a = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.08, 0.4));
            // Entries are spaced 360/n degrees apart, starting at −90 degrees, converted to
            // radians. Because screen y grows downward, entry 1 sits straight above the centre and
            // the rest follow clockwise.
            var angle = (-90f + 360f * i / pts.Count) * (float)Math.PI / 180f;
            var p = new SkiaSharp.SKPoint(center.X + (float)Math.Cos(angle) * radius, center.Y + (float)Math.Sin(angle) * radius);
            var first = i == 0;
            var c = first ? st.Accent : st.Accent2;
            // The satellite radius runs from 0.014H for a zero value to 0.028H for the maximum.
            // Its rank number is drawn in the fill colour's contrast colour so it stays readable.
            var sr = rect.Height * (0.014f + 0.014f * (float)(pts[i].Value / max));
            // 连接虚线
            SceneInk.Line(ctx.Canvas, center, p, st.InkFaint, 1.0f, (byte)(70 * a), dash: SceneInk.Dash(4, 5));
            // 卫星
            using (var fill = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill, Color = StoryStyle.Alpha(c, (byte)(220 * a)) })
                ctx.Canvas.DrawCircle(p, sr, fill);
            paint.Color = StoryStyle.Alpha(c.Contrast(), (byte)(240 * a));
            StoryCanvas.DrawTextCenter(ctx.Canvas, (i + 1).ToString(), p.X, p.Y + sr * 0.36f, rankFont, paint);
            // 名称与值（放在外侧）
            var lx = center.X + (float)Math.Cos(angle) * (radius + rect.Height * 0.075f);
            var ly = center.Y + (float)Math.Sin(angle) * (radius + rect.Height * 0.075f);
            paint.Color = StoryStyle.Alpha(st.Ink, (byte)(240 * a));
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, rect.Width * 0.16f), lx, ly, nameFont, paint);
            paint.Color = StoryStyle.Alpha(st.InkDim, (byte)(220 * a));
            StoryCanvas.DrawTextCenter(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), lx, ly + rect.Height * 0.026f, valueFont, paint);
        }
    }

    // ---------------- 表格 ----------------
    private void Table(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var rect = ctx.Bounds;
        var st = ctx.Style;
        var left = rect.Width * 0.10f;
        var right = rect.Width * 0.90f;
        var top = rect.Height * 0.265f;
        // Row height is 0.062H, or less when needed to fit n rows into 0.46H. For ten entries,
        // 0.46H/10 = 0.046H.
        var rowH = Math.Min(rect.Height * 0.062f, rect.Height * 0.46f / pts.Count);
        using var headFont = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rect.Height * 0.0185f) { Embolden = true };
        using var nameFont = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rect.Height * 0.026f) { Embolden = true };
        using var valueFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.0265f) { Embolden = true };
        using var rankFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.027f) { Embolden = true };
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };

        // 表头
        paint.Color = StoryStyle.Alpha(st.InkFaint, 230);
        StoryCanvas.DrawTextLeft(ctx.Canvas, "名次", left, top - rect.Height * 0.012f, headFont, paint);
        StoryCanvas.DrawTextLeft(ctx.Canvas, "名称", left + rect.Width * 0.075f, top - rect.Height * 0.012f, headFont, paint);
        StoryCanvas.DrawTextRight(ctx.Canvas, "数值", right, top - rect.Height * 0.012f, headFont, paint);
        // The header rule sits on `top`. The header text is drawn 0.012H above it, so the first
        // row starts directly under the rule.
        SceneBodyShared.Rule(ctx, left, right, top, 130, 1.4f);

        for (var i = 0; i < pts.Count; i++)
        {
            var a = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04 + i * 0.06, 0.35));
            if (a <= 0.001) continue;
            var y = top + i * rowH;
            // Even-indexed rows, that is ranks 1, 3, 5 and so on, get a faint band. Their dividing
            // rule is also slightly stronger, 26 against 16.
            if (i % 2 == 0)
            {
                using var band = new SkiaSharp.SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(st.Ink, (byte)(22 * a)) };
                ctx.Canvas.DrawRect(new SkiaSharp.SKRect(left, y, right, y + rowH), band);
            }
            // The first row alone gets a narrow accent marker, 0.0035W wide, at its left edge.
            if (i == 0)
            {
                using var bar = new SkiaSharp.SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(st.Accent, (byte)(230 * a)) };
                ctx.Canvas.DrawRect(new SkiaSharp.SKRect(left, y, left + rect.Width * 0.0035f, y + rowH), bar);
            }
            paint.Color = StoryStyle.Alpha(i == 0 ? st.Accent : st.InkDim, (byte)(235 * a));
            StoryCanvas.DrawTextLeft(ctx.Canvas, (i + 1).ToString(), left + rect.Width * 0.008f, y + rowH * 0.66f, rankFont, paint);
            paint.Color = StoryStyle.Alpha(st.Ink, (byte)(245 * a));
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, right - left - rect.Width * 0.22f), left + rect.Width * 0.075f, y + rowH * 0.66f, nameFont, paint);
            paint.Color = StoryStyle.Alpha(i == 0 ? st.Accent : st.Ink, (byte)(240 * a));
            StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), right - rect.Width * 0.006f, y + rowH * 0.66f, valueFont, paint);
            SceneBodyShared.Rule(ctx, left, right, y + rowH, (byte)(i % 2 == 0 ? 26 : 16), 1f);
        }
    }

    // ---------------- 打字机 ----------------
    private void Typewriter(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var rect = ctx.Bounds;
        var st = ctx.Style;
        var left = rect.Width * 0.10f;
        var top = rect.Height * 0.30f;
        // Line spacing is 0.058H, or less when needed to fit all lines into 0.42H. The `y` used
        // below is each line's text baseline.
        var lineH = Math.Min(rect.Height * 0.058f, rect.Height * 0.42f / pts.Count);
        using var codeFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.028f);
        using var nameFont = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rect.Height * 0.026f) { Embolden = true };
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };

        for (var i = 0; i < pts.Count; i++)
        {
            var a = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.08, 0.30));
            if (a <= 0.001) continue;
            var y = top + i * lineH;
            var first = i == 0;
            paint.Color = StoryStyle.Alpha(first ? st.Accent : st.InkFaint, (byte)(220 * a));
            // Each line shows a prompt mark, a two-digit rank, the name, the value at 0.62W and a
            // mini bar from 0.70W to 0.90W.
            StoryCanvas.DrawTextLeft(ctx.Canvas, ">", left, y, codeFont, paint);
            paint.Color = StoryStyle.Alpha(st.InkDim, (byte)(200 * a));
            StoryCanvas.DrawTextLeft(ctx.Canvas, (i + 1).ToString("00"), left + rect.Width * 0.022f, y, codeFont, paint);
            paint.Color = StoryStyle.Alpha(st.Ink, (byte)(245 * a));
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, rect.Width * 0.40f), left + rect.Width * 0.058f, y, nameFont, paint);
            paint.Color = StoryStyle.Alpha(first ? st.Accent : st.Ink, (byte)(240 * a));
            StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), rect.Width * 0.62f, y, codeFont, paint);
            // 进度条
            using (var track = new SkiaSharp.SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(st.Ink, (byte)(18 * a)) })
                ctx.Canvas.DrawRect(new SkiaSharp.SKRect(rect.Width * 0.70f, y - rect.Height * 0.007f, rect.Width * 0.90f, y - rect.Height * 0.003f), track);
            // The maximum is found again for each line. The bar width is 0.20W·value/max and is
            // not scaled by `a`, so only its opacity animates.
            var max = (float)SceneBodyShared.MaxValue(pts);
            var w = rect.Width * 0.20f * (float)(pts[i].Value / max);
            using (var bar = new SkiaSharp.SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(first ? st.Accent : st.Accent2, (byte)(200 * a)) })
                ctx.Canvas.DrawRect(new SkiaSharp.SKRect(rect.Width * 0.70f, y - rect.Height * 0.007f, rect.Width * 0.70f + w, y - rect.Height * 0.003f), bar);
        }
        // The cursor blinks by frame count: it shows for frames 0–8, hides for 9–17, and so on.
        if (ctx.FrameIndex / 9 % 2 == 0)
        {
            // The cursor sits one line below the last line, but no further than eight lines below
            // `top`.
            var cy = top + Math.Min(pts.Count, 8) * lineH;
            using var cur = new SkiaSharp.SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(st.Accent, 230) };
            ctx.Canvas.DrawRect(new SkiaSharp.SKRect(left, cy - rect.Height * 0.022f, left + rect.Height * 0.013f, cy), cur);
        }
    }

    // ---------------- 词云（排序权重）----------------
    private void WordCloud(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var rect = ctx.Bounds;
        var st = ctx.Style;
        var max = SceneBodyShared.MaxValue(pts);
        var min = pts.Min(p => p.Value);
        // A span of at least 1e-6 avoids dividing by zero when all values are equal. Every word
        // then gets the smallest size.
        var span = Math.Max(1e-6, max - min);
        var left = rect.Width * 0.1f;
        var right = rect.Width * 0.9f;
        var width = right - left;
        var gapX = rect.Width * 0.026f;
        // 估算每项尺寸后分行
        var sizes = new float[pts.Count];
        var widths = new float[pts.Count];
        var lines = new List<List<int>>();
        var current = new List<int>();
        var lineW = 0f;
        // Words are laid out in index order with greedy line breaking. Sizes and widths are
        // measured once here and reused when drawing.
        for (var i = 0; i < pts.Count; i++)
        {
            var w01 = (pts[i].Value - min) / span;
            // Font size grows linearly from 0.040H for the minimum value to 0.102H for the
            // maximum.
            sizes[i] = rect.Height * (0.040f + 0.062f * (float)w01);
            using var f = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, sizes[i]) { Embolden = true };
            using var rf = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, sizes[i] * 0.40f) { Embolden = true };
            // A word's width is the name at full size plus the value at 40% size, plus a 0.014W
            // pad.
            widths[i] = f.MeasureText(pts[i].Name) + rf.MeasureText(SceneBodyShared.Value(pts[i].Value)) + rect.Width * 0.014f;
            // A new line starts only when the current line already holds something. A single word
            // wider than the area still gets its own line rather than being dropped.
            if (current.Count > 0 && lineW + widths[i] > width)
            {
                lines.Add(current);
                current = new();
                lineW = 0;
            }
            current.Add(i);
            // The gap is added after each word, so the overflow check above already counts the
            // gaps between words placed earlier.
            lineW += widths[i] + gapX;
        }
        // The last, partly filled line is only added here after the loop.
        if (current.Count > 0) lines.Add(current);
        var totalH = 0f;
        // Each line is 1.24 times its largest font size tall. The whole block is centred
        // vertically on 0.5H.
        foreach (var line in lines) totalH += line.Max(i => sizes[i]) * 1.24f;
        var y = rect.Height * 0.5f - totalH / 2;
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };
        foreach (var line in lines)
        {
            var rowH = line.Max(i => sizes[i]);
            // Row width counts the gaps between words but not after the last one, so each row is
            // centred horizontally on `MidX`.
            var rowW = line.Sum(i => widths[i] + gapX) - gapX;
            var x = rect.MidX - rowW / 2;
            var baseY = y + rowH * 0.82f;
            foreach (var i in line)
            {
                // Timing follows the word's index, not its place in the layout, so words appear in
                // rank order wherever they landed.
                var a = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04 + i * 0.05, 0.36));
                var size = sizes[i];
                using var nf = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, size) { Embolden = true };
                using var rf = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, size * 0.40f) { Embolden = true };
                // The first two indices, the top two ranks, are drawn in the accent colour with
                // higher alpha. All others are dimmer.
                var c = i < 2 ? st.Accent : st.InkDim;
                paint.Color = StoryStyle.Alpha(c, (byte)((i < 2 ? 250 : 185) * a));
                StoryCanvas.DrawTextLeft(ctx.Canvas, pts[i].Name, x, baseY, nf, paint);
                paint.Color = StoryStyle.Alpha(st.InkFaint, (byte)(225 * a));
                // The value is drawn 0.006W after the measured name and 0.004H higher than the
                // name's baseline.
                StoryCanvas.DrawTextLeft(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), x + nf.MeasureText(pts[i].Name) + rect.Width * 0.006f, baseY - rect.Height * 0.004f, rf, paint);
                x += widths[i] + gapX;
            }
            y += rowH * 1.24f;
        }
    }

    // ---------------- 进度条（清单）----------------
    private void Progress(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var rect = ctx.Bounds;
        var st = ctx.Style;
        var max = SceneBodyShared.MaxValue(pts);
        var left = rect.Width * 0.10f;
        // The columns are: rank right-aligned at 0.122W, name right-aligned at 0.30W, a track from
        // 0.33W to 0.83W, and value right-aligned at 0.90W.
        var labelR = rect.Width * 0.30f;
        var barL = rect.Width * 0.33f;
        var barR = rect.Width * 0.83f;
        var valueR = rect.Width * 0.90f;
        var top = rect.Height * 0.28f;
        // Row height is 0.068H, or less when needed to fit all rows into 0.44H.
        var rowH = Math.Min(rect.Height * 0.068f, rect.Height * 0.44f / pts.Count);
        using var rankFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.024f);
        using var nameFont = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rect.Height * 0.026f) { Embolden = true };
        using var valueFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.0265f) { Embolden = true };
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };

        for (var i = 0; i < pts.Count; i++)
        {
            var a = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04 + i * 0.06, 0.40));
            if (a <= 0.001) continue;
            var y = top + i * rowH;
            var cy = y + rowH * 0.42f;
            paint.Color = StoryStyle.Alpha(i == 0 ? st.Accent : st.InkFaint, (byte)(220 * a));
            StoryCanvas.DrawTextRight(ctx.Canvas, (i + 1).ToString(), left + rect.Width * 0.022f, cy + rect.Height * 0.006f, rankFont, paint);
            paint.Color = StoryStyle.Alpha(st.Ink, (byte)(245 * a));
            StoryCanvas.DrawTextRight(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, labelR - left - rect.Width * 0.03f), labelR, cy + rect.Height * 0.006f, nameFont, paint);
            using (var track = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill, Color = StoryStyle.Alpha(st.Ink, (byte)(40 * a)) })
                ctx.Canvas.DrawRoundRect(new SkiaSharp.SKRect(barL, cy - rect.Height * 0.005f, barR, cy + rect.Height * 0.005f), rect.Height * 0.005f, rect.Height * 0.005f, track);
            // Fill length is 0.5W·value/max with no progress factor. Rows keep their full length
            // and only their opacity rises.
            var w = (barR - barL) * (float)(pts[i].Value / max);
            var c = i == 0 ? st.Accent : st.Accent2;
            using (var fill = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill, Color = StoryStyle.Alpha(c, (byte)(235 * a)) })
                ctx.Canvas.DrawRoundRect(new SkiaSharp.SKRect(barL, cy - rect.Height * 0.005f, barL + w, cy + rect.Height * 0.005f), rect.Height * 0.005f, rect.Height * 0.005f, fill);
            // The white end dot is drawn only when the fill is longer than 2 pixels, so zero or
            // tiny values show no dot on the track's start.
            if (w > 2f)
            {
                using var end = new SkiaSharp.SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(StoryColors.White, 220) };
                ctx.Canvas.DrawCircle(barL + w, cy, rect.Height * 0.006f, end);
            }
            paint.Color = StoryStyle.Alpha(st.Ink, (byte)(240 * a));
            StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), valueR, cy + rect.Height * 0.006f, valueFont, paint);
        }
    }

    // ---------------- 列表 ----------------
    private void BarsList(SceneRenderContext ctx, List<StoryPoint> pts)
    {
        if (pts.Count == 0) return;
        var rect = ctx.Bounds;
        var st = ctx.Style;
        var max = SceneBodyShared.MaxValue(pts);
        var left = rect.Width * 0.1f;
        var right = rect.Width * 0.9f;
        var top = rect.Height * 0.28f;
        // Row height is 0.070H, or less when needed to fit all rows into 0.44H. Each bar uses 46%
        // of its row.
        var rowH = Math.Min(rect.Height * 0.070f, rect.Height * 0.44f / pts.Count);
        using var nameFont = new SkiaSharp.SKFont(ctx.Assets.CjkTypeface, rect.Height * 0.0235f) { Embolden = true };
        using var valueFont = new SkiaSharp.SKFont(ctx.Assets.DisplayTypeface, rect.Height * 0.025f) { Embolden = true };
        using var paint = new SkiaSharp.SKPaint { IsAntialias = true };

        for (var i = 0; i < pts.Count; i++)
        {
            var a = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05 + i * 0.06, 0.45));
            var y = top + i * rowH;
            var barH = rowH * 0.46f;
            // Each bar grows in with its row's entry progress `a`; fully grown, the longest bar covers
            // 86% of the width between `left` and `right`. This leaves room for the right-aligned
            // value, which is drawn outside the bar.
            var w = (right - left) * 0.86f * (float)(pts[i].Value / max) * (float)a;
            // Rank 1 uses the accent colour. Lower ranks use `Accent2` with alpha falling 12 per
            // rank, so index 5 gets 140.
            var c = i == 0 ? st.Accent : st.Accent2.WithAlpha((byte)(200 - i * 12));
            // The gradient runs along the bar's own length, from alpha 120 at the left to 245 at
            // its end, so every bar brightens toward its tip.
            using (var fill = new SkiaSharp.SKPaint { IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill, Shader = SkiaSharp.SKShader.CreateLinearGradient(new(left, y), new(left + w, y), new[] { c.WithAlpha(120), c.WithAlpha(245) }, null, SkiaSharp.SKShaderTileMode.Clamp) })
                ctx.Canvas.DrawRoundRect(new SkiaSharp.SKRect(left, y, left + w, y + barH), barH * 0.24f, barH * 0.24f, fill);
            // The name is drawn inside the bar, near its left edge, and is shortened to leave
            // 0.14W free for the value.
            paint.Color = StoryStyle.Alpha(st.Ink, (byte)(245 * a));
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(pts[i].Name, nameFont, right - left - rect.Width * 0.14f), left + rect.Width * 0.016f, y + barH * 0.7f, nameFont, paint);
            paint.Color = StoryStyle.Alpha(i == 0 ? st.Accent.Lighten(0.4f) : st.Ink, (byte)(240 * a));
            StoryCanvas.DrawTextRight(ctx.Canvas, SceneBodyShared.Value(pts[i].Value), right, y + barH * 0.7f, valueFont, paint);
        }
    }
}
