/*
 * Renders one title or closing scene into ctx.Canvas, choosing the layout from a variant string.
 * Draw dispatches to a private layout method. Each layout reads the bounds, style palette and
 * local progress from the context. It takes its text through Title and Sub, wraps it with Lines,
 * and draws through the StoryCanvas, SceneInk and SceneBodyShared helpers. Every position and size
 * is a fraction of the bounds, so a layout scales with the frame size. The class holds no fields,
 * and each call creates and disposes its own fonts and paints, so calls for different frames do
 * not depend on each other.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>文字/结尾场景：标题版式变体的集合。每个变体给自己的几何。</summary>
public sealed class TextSceneBody
{
    /// <summary>
    /// Entry point called once per frame. The switch compares strings exactly and is
    /// case-sensitive, so any spelling not listed, including null, reaches the default branch.
    /// </summary>
    public void Draw(SceneRenderContext ctx, string variant)
    {
        switch (variant)
        {
            case "heroLeft":    HeroLeft(ctx); break;
            case "cinemaBand":  CinemaBand(ctx); break;
            case "cover":       Cover(ctx); break;
            case "blueprintTitle": BlueprintTitle(ctx); break;
            case "glyph":       Glyph(ctx); break;
            case "editorial":   Editorial(ctx); break;
            case "collage":     Collage(ctx); break;
            case "neon":        Neon(ctx); break;
            case "terminal":    Terminal(ctx); break;
            case "quote":       Quote(ctx); break;
            case "chapter":     Chapter(ctx); break;
            case "hudTitle":    HudTitle(ctx); break;
            // An unknown variant still produces a title scene by falling back to the left-aligned
            // hero layout.
            default:            HeroLeft(ctx); break;
        }
    }

    /// <summary>
    /// Picks the first of Heading, Topic and Caption that has visible characters, in that order. If
    /// all are blank or null it returns an empty string, so the layouts never receive null.
    /// </summary>
    private static string Title(SceneRenderContext ctx)
    {
        string? title = ctx.Scene.Heading;
        if (string.IsNullOrWhiteSpace(title)) title = ctx.Scene.Topic;
        if (string.IsNullOrWhiteSpace(title)) title = ctx.Scene.Caption;
        return title ?? string.Empty;
    }

    /// <summary>
    /// Returns Caption as the subtitle, unless Title already fell back to the exact same Caption
    /// text (ordinal compare), in which case it returns empty so the same words are not drawn
    /// twice. A null Caption also gives empty, and every layout skips the subtitle when the length
    /// is zero.
    /// </summary>
    private static string Sub(SceneRenderContext ctx)
        => string.Equals(ctx.Scene.Caption, Title(ctx), StringComparison.Ordinal) ? string.Empty : (ctx.Scene.Caption ?? string.Empty);

    /// <summary>
    /// Draws the narration tag only when Narration has non-whitespace text. Among the layouts here,
    /// only HeroLeft calls it.
    /// </summary>
    private static void Kicker(SceneRenderContext ctx)
    {
        if (!string.IsNullOrWhiteSpace(ctx.Scene.Narration))
            SceneChrome.DrawKicker(ctx, ctx.Scene.Narration);
    }

    /// <summary>按容框预排标题行（定长基线，避免逐帧 Fit 变字号）。</summary>
    private static List<(string Text, float Baseline)> Lines(SceneRenderContext ctx, string text, float size, float maxWidth, float firstBaseline, float lineGap, int maxLines = 2)
    {
        // The measuring font is emboldened the same way as the fonts the layouts draw with, so the
        // widths used for wrapping match the drawn glyphs.
        using var font = new SKFont(ctx.Assets.CjkTypeface, size);
        font.Embolden = true;
        var wrapped = StoryCanvas.WrapText(text, font, maxWidth, maxLines);
        var result = new List<(string Text, float Baseline)>();
        // Baselines step by size × lineGap from the first one. With size 99.36, gap 1.24 and a
        // first baseline of 453.6, the second line sits at 453.6 + 123.2 = 576.8.
        for (int i = 0; i < wrapped.Count; i++)
            result.Add((wrapped[i], firstBaseline + i * size * lineGap));
        return result;
    }

    // ── 变体 ──────────────────────────────────────────────────────────────

    /// <summary>左起大字 + 左侧强调竖线：标题场景默认形态。</summary>
    private void HeroLeft(SceneRenderContext ctx)
    {
        var r = ctx.Bounds;
        var s = ctx.Style;
        // This single eased value drives the growth of the accent bar. The title lines and the
        // subtitle use their own later, staggered segments.
        double e = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.04, 0.55));
        // The title size is tied to the frame height: at 1080 px high this is about 99.4 px.
        float size = r.Height * 0.092f;
        // 强调竖线（随进度伸长）
        float tick = r.Height * 0.2f * (float)e;
        // Skips the bar while it is shorter than one pixel, so nothing is stroked at the very
        // start of the scene.
        if (tick > 1f)
            SceneInk.Line(ctx.Canvas, new SKPoint(r.Width * 0.088f, r.Height * 0.335f), new SKPoint(r.Width * 0.088f, r.Height * 0.335f + tick), s.Accent, 3.2f, 245, true);

        // 标题逐行淡入（错开）
        var lines = Lines(ctx, Title(ctx), size, r.Width * 0.68f, r.Height * 0.42f, 1.24f, 3);
        using var font = new SKFont(ctx.Assets.CjkTypeface, size) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < lines.Count; i++)
        {
            // Each further line starts 0.08 later in local time, so the lines appear one after
            // another from top to bottom.
            double li = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.1 + i * 0.08, 0.45));
            // Slide-in offset: li = 0 gives −26 px (left of the resting x), li = 0.5 gives −13 px,
            // and li = 1 gives 0.
            float dx = (float)((1 - li) * -26);
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(255 * li));
            StoryCanvas.DrawTextLeft(ctx.Canvas, lines[i].Text, r.Width * 0.118f + dx, lines[i].Baseline, font, paint);
        }

        // 副标题 + 角标
        string sub = Sub(ctx);
        if (sub.Length > 0)
        {
            double se = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.32, 0.4));
            float subSize = r.Height * 0.03f;
            using var subFont = new SKFont(ctx.Assets.CjkTypeface, subSize);
            using var subPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, (byte)(240 * se)) };
            // The subtitle y sits just below the last title row. At 1080 px high with two lines:
            // 453.6 + 99.36 × 1.24 × 2 + 21.6 ≈ 721.6. Math.Max(1, …) keeps one title row of space
            // even when Lines returns no lines.
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(sub, subFont, r.Width * 0.62f), r.Width * 0.118f,
                r.Height * 0.42f + size * 1.24f * System.Math.Max(1, lines.Count) + r.Height * 0.02f, subFont, subPaint);
        }

        // Drawn last so the kicker sits above everything else in this layout.
        Kicker(ctx);
    }

    /// <summary>影院级横幅：上下遮幅 + 大字水平居中。</summary>
    private void CinemaBand(SceneRenderContext ctx)
    {
        var r = ctx.Bounds;
        var s = ctx.Style;
        // The letterbox bands and their accent rules fade in over the first eased segment, which
        // starts at time 0.
        double e = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0, 0.35));
        float bandH = r.Height * 0.115f;
        // One paint serves both bands, so the top and bottom bars always share the same alpha, up
        // to 190.
        using var bandPaint = new SKPaint { IsAntialias = true, Color = new SKColor(0, 0, 0, (byte)(190 * e)) };
        ctx.Canvas.DrawRect(new SKRect(0, 0, r.Width, bandH), bandPaint);
        ctx.Canvas.DrawRect(new SKRect(0, r.Height - bandH, r.Width, r.Height), bandPaint);
        // 遮幅上下细强调线
        SceneInk.Line(ctx.Canvas, new SKPoint(0, bandH), new SKPoint(r.Width, bandH), s.Accent, 1.2f, (byte)(90 * e));
        SceneInk.Line(ctx.Canvas, new SKPoint(0, r.Height - bandH), new SKPoint(r.Width, r.Height - bandH), s.Accent, 1.2f, (byte)(90 * e));

        float size = r.Height * 0.082f;
        // The title is capped at two centred lines within 78% of the width. Lines beyond the cap
        // are handled by WrapText.
        var lines = Lines(ctx, Title(ctx), size, r.Width * 0.78f, r.Height * 0.455f, 1.22f, 2);
        using var font = new SKFont(ctx.Assets.CjkTypeface, size) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < lines.Count; i++)
        {
            // A larger 0.1 stagger than HeroLeft. With two lines, the second starts at 0.24.
            double le = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.14 + i * 0.1, 0.5));
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(255 * le));
            StoryCanvas.DrawTextCenter(ctx.Canvas, lines[i].Text, r.MidX, lines[i].Baseline, font, paint);
        }
        string sub = Sub(ctx);
        if (sub.Length > 0)
        {
            double se = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.36, 0.4));
            float subSize = r.Height * 0.026f;
            using var subFont = new SKFont(ctx.Assets.CjkTypeface, subSize);
            using var subPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, (byte)(220 * se)) };
            // The letter spacing scales with the subtitle size: at 1080 px high the size is about
            // 28.1 px and the spacing about 6.2 px.
            SceneInk.SpacedCenter(ctx.Canvas, StoryCanvas.Ellipsis(sub, subFont, r.Width * 0.66f), r.MidX, r.Height * 0.545f, subFont, subPaint, subSize * 0.22f);
        }
    }

    /// <summary>杂志封面：大字标题 + 半调圆 + 强调竖条 + 竖排期号。</summary>
    private void Cover(SceneRenderContext ctx)
    {
        var r = ctx.Bounds;
        var s = ctx.Style;
        // One eased value fades the halftone disc, its outline, the accent bar, the vertical issue
        // mark and the barcode together. Only the title lines use their own staggered timing.
        double e = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.02, 0.5));
        // 右侧半调圆
        SceneInk.HalftoneDisc(ctx.Canvas, new SKPoint(r.Width * 0.76f, r.Height * 0.52f), r.Height * 0.3f, s.Accent,
            r.Height * 0.024f, r.Height * 0.0046f, (byte)(190 * e));
        // The outline uses the same centre and radius as the halftone disc, so it frames the dots
        // exactly.
        SceneInk.DiscOutline(ctx.Canvas, new SKPoint(r.Width * 0.76f, r.Height * 0.52f), r.Height * 0.3f, s.Accent, 1.2f, (byte)(70 * e));
        // 左侧强调竖条
        using (var accentPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, (byte)(230 * e)) })
            ctx.Canvas.DrawRect(new SKRect(r.Width * 0.088f, r.Height * 0.16f, r.Width * 0.099f, r.Height * 0.72f), accentPaint);

        float size = r.Height * 0.098f;
        // Up to three lines in a narrow 55% column, which keeps the title left of the disc centred
        // at 76% of the width.
        var lines = Lines(ctx, Title(ctx), size, r.Width * 0.55f, r.Height * 0.4f, 1.18f, 3);
        using var font = new SKFont(ctx.Assets.CjkTypeface, size) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < lines.Count; i++)
        {
            double le = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.1 + i * 0.07, 0.45));
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(255 * le));
            StoryCanvas.DrawTextLeft(ctx.Canvas, lines[i].Text, r.Width * 0.125f, lines[i].Baseline, font, paint);
        }
        // 竖排期号
        using (var vFont = new SKFont(ctx.Assets.CjkTypeface, r.Height * 0.021f))
        using (var vPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, (byte)(210 * e)) })
            SceneInk.VerticalText(ctx.Canvas, "ISSUE 01", r.Width * 0.075f, r.Height * 0.3f, vFont, vPaint, 1.22f);
        // The subtitle has no fade of its own and appears at a fixed alpha of 230 from the first
        // frame.
        string sub = Sub(ctx);
        if (sub.Length > 0)
        {
            float subSize = r.Height * 0.028f;
            using var subFont = new SKFont(ctx.Assets.CjkTypeface, subSize);
            using var subPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, 230) };
            // The subtitle is placed one title row per drawn line below the first baseline, plus
            // 0.9 of its own size. Math.Max keeps at least one row when there are no title lines.
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(sub, subFont, r.Width * 0.52f), r.Width * 0.125f,
                r.Height * 0.4f + size * 1.18f * System.Math.Max(1, lines.Count) + subSize * 0.9f, subFont, subPaint);
        }
        // 底部条码式刻度（固定种子）
        using var tickPaint = new SKPaint { IsAntialias = false, Color = StoryStyle.Alpha(s.Ink, (byte)(120 * e)) };
        // A new generator with a constant seed is built on every frame, so the bar widths repeat
        // identically from frame to frame instead of flickering.
        var rg = new StoryCanvas.Rng(87310);
        float x = r.Width * 0.66f, fy = r.Height * 0.83f;
        // Each of the 42 bars advances x by its own width, 0.2–0.5% of the frame width, plus a
        // fixed 0.42% gap.
        for (int i = 0; i < 42; i++)
        {
            float w = (float)rg.Range(r.Width * 0.002f, r.Width * 0.005f);
            ctx.Canvas.DrawRect(new SKRect(x, fy, x + w, fy + r.Height * 0.048f), tickPaint);
            x += w + r.Width * 0.0042f;
        }
    }

    /// <summary>工程图标题：标题框 + 引注线 + 图签。</summary>
    private void BlueprintTitle(SceneRenderContext ctx)
    {
        var r = ctx.Bounds;
        var s = ctx.Style;
        double e = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.05, 0.5));
        float size = r.Height * 0.068f;
        // Only the text and the count are used from this result. The baselines are recomputed from
        // the box below, so the 0.44 first baseline has no effect here.
        var lines = Lines(ctx, Title(ctx), size, r.Width * 0.46f, r.Height * 0.44f, 1.2f, 2);
        using var font = new SKFont(ctx.Assets.CjkTypeface, size) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        float boxW = r.Width * 0.52f;
        // The box grows with the line count: one line gives 0.245 of the height, two lines give
        // 0.33.
        float boxH = r.Height * (0.16f + lines.Count * 0.085f);
        var box = new SKRect(r.Width * 0.1f, r.Height * 0.3f, r.Width * 0.1f + boxW, r.Height * 0.3f + boxH);
        // The box fill alpha (20 × e) stays far below the stroke alpha (215 × e), so the box reads
        // as an outline over a faint tint.
        SceneInk.WireBox(ctx.Canvas, box, s.Accent, 1.6f, (byte)(215 * e), (byte)(20 * e), true, r.Height * 0.02f, 0);
        for (int i = 0; i < lines.Count; i++)
        {
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(255 * e));
            // The first baseline is 0.105 of the height below the box top, and later lines step by
            // size × 1.2, the same gap passed to Lines.
            StoryCanvas.DrawTextLeft(ctx.Canvas, lines[i].Text, box.Left + r.Width * 0.035f, box.Top + r.Height * 0.105f + i * size * 1.2f, font, paint);
        }
        // 角注引线指向右侧一个圆环
        var anchor = new SKPoint(box.Right, box.MidY);
        // The leader runs from the midpoint of the box's right edge to a fixed ring. Because the
        // box height depends on the line count, the leader's angle changes between one-line and
        // two-line titles.
        var target = new SKPoint(r.Width * 0.8f, r.Height * 0.46f);
        SceneInk.Line(ctx.Canvas, anchor, target, s.Accent, 1.2f, (byte)(170 * e));
        SceneInk.DiscOutline(ctx.Canvas, target, r.Height * 0.022f, s.Accent, 1.4f, (byte)(210 * e));
        // A short horizontal stroke across the ring, extending 0.03 of the height on each side of
        // its centre.
        SceneInk.Line(ctx.Canvas, new SKPoint(target.X - r.Height * 0.03f, target.Y), new SKPoint(target.X + r.Height * 0.03f, target.Y), s.Accent, 1, (byte)(120 * e));
        using (var noteFont = new SKFont(ctx.Assets.CjkTypeface, r.Height * 0.019f))
        using (var notePaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, (byte)(205 * e)) })
        {
            StoryCanvas.DrawTextRight(ctx.Canvas, "DWG · STORY", r.Width * 0.92f, r.Height * 0.8f, noteFont, notePaint);
            StoryCanvas.DrawTextRight(ctx.Canvas, "SCALE 1 : 1", r.Width * 0.92f, r.Height * 0.845f, noteFont, notePaint);
        }
        string sub = Sub(ctx);
        if (sub.Length > 0)
        {
            float subSize = r.Height * 0.026f;
            using var subFont = new SKFont(ctx.Assets.CjkTypeface, subSize);
            using var subPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, 225) };
            // The subtitle sits 1.6 subtitle sizes below the box bottom, so it moves down with the
            // box when the title wraps.
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(sub, subFont, r.Width * 0.56f), r.Width * 0.1f, box.Bottom + subSize * 1.6f, subFont, subPaint);
        }
    }

    /// <summary>巨字：以标题首字做超大描边衬底 + 小标题。</summary>
    private void Glyph(SceneRenderContext ctx)
    {
        var r = ctx.Bounds;
        var s = ctx.Style;
        double e = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.03, 0.6));
        string title = Title(ctx);
        // Takes the first UTF-16 character of the title. An empty title uses a fixed fallback
        // character, so the backdrop is always drawn.
        string glyph = title.Length > 0 ? title[..1] : "数";
        // 超大首字放在右半屏，半透明压在底层
        float glyphSize = r.Height * 0.6f;
        using (var gFont = new SKFont(ctx.Assets.CjkTypeface, glyphSize) { Embolden = true })
        {
            // The stroked outline and the faint fill below both use the same centre x (half width
            // plus 10%) and baseline (70% of the height).
            SceneInk.StrokeText(ctx.Canvas, glyph, r.MidX + r.Width * 0.1f, r.Height * 0.7f, gFont, s.Accent,
                r.Height * 0.0045f, (byte)(120 * e), true);
            using var backFill = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, (byte)(16 * e)) };
            float adv = gFont.MeasureText(glyph);
            // DrawText draws from the left edge, so half of the measured advance is subtracted to
            // centre the fill on the same x as the outline.
            ctx.Canvas.DrawText(glyph, r.MidX + r.Width * 0.1f - adv / 2f, r.Height * 0.7f, gFont, backFill);
        }
        // 小标题
        float size = r.Height * 0.04f;
        using var font = new SKFont(ctx.Assets.CjkTypeface, size) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, 245) };
        // The small title gets at most two lines in 52% of the width. The loop recomputes the
        // baselines with the same formula Lines used, so the results are identical.
        var lines = Lines(ctx, title, size, r.Width * 0.52f, r.Height * 0.79f, 1.3f, 2);
        for (int i = 0; i < lines.Count; i++)
            StoryCanvas.DrawTextLeft(ctx.Canvas, lines[i].Text, r.Width * 0.09f, r.Height * 0.79f + i * size * 1.3f, font, paint);
        // The thin rule sits just above the small title's first baseline, which is at 0.79 of the
        // height.
        SceneBodyShared.Rule(ctx, r.Width * 0.09f, r.Width * 0.3f, r.Height * 0.755f, (byte)(60 * e));
        string sub = Sub(ctx);
        if (sub.Length > 0)
        {
            using var subFont = new SKFont(ctx.Assets.CjkTypeface, r.Height * 0.024f);
            using var subPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, 235) };
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(sub, subFont, r.Width * 0.5f), r.Width * 0.09f, r.Height * 0.865f, subFont, subPaint);
        }
    }

    /// <summary>报刊版式：报头 + 大标题 + 三栏正文示意。</summary>
    private void Editorial(SceneRenderContext ctx)
    {
        var r = ctx.Bounds;
        var s = ctx.Style;
        double e = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.02, 0.5));
        // 报头：报名 + 特刊标记
        SceneBodyShared.Rule(ctx, r.Width * 0.08f, r.Width * 0.92f, r.Height * 0.155f, (byte)(120 * e), 2.2f);
        SceneBodyShared.Rule(ctx, r.Width * 0.08f, r.Width * 0.92f, r.Height * 0.172f, (byte)(70 * e), 1);
        using (var edFont = new SKFont(ctx.Assets.CjkTypeface, r.Height * 0.022f) { Embolden = true })
        using (var edPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, (byte)(230 * e)) })
        {
            SceneInk.SpacedLeft(ctx.Canvas, "THE DATA TIMES", r.Width * 0.08f, r.Height * 0.135f, edFont, edPaint, r.Height * 0.004f);
            StoryCanvas.DrawTextRight(ctx.Canvas, "特 刊", r.Width * 0.92f, r.Height * 0.135f, edFont, edPaint);
        }
        // 大标题
        float size = r.Height * 0.072f;
        // The headline is wrapped to two lines in 62% of the width. Each line fades in with a 0.08
        // stagger in the loop that follows.
        var lines = Lines(ctx, Title(ctx), size, r.Width * 0.62f, r.Height * 0.285f, 1.2f, 2);
        using var font = new SKFont(ctx.Assets.CjkTypeface, size) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < lines.Count; i++)
        {
            double le = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.1 + i * 0.08, 0.45));
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(255 * le));
            StoryCanvas.DrawTextLeft(ctx.Canvas, lines[i].Text, r.Width * 0.08f, r.Height * 0.285f + i * size * 1.2f, font, paint);
        }
        // 三栏正文示意线
        float colTop = r.Height * (0.3f + 0.075f * lines.Count + 0.06f);
        var gutter = r.Width * 0.022f;
        // The three columns fill 84% of the width minus two gutters. At 1920 px wide: (1612.8 − 2
        // × 42.24) / 3 ≈ 509.4 px per column.
        float colW = (r.Width * 0.84f - gutter * 2f) / 3f;
        using var colPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = StoryStyle.Alpha(s.Ink, (byte)(46 * e)) };
        for (int c = 0; c < 3; c++)
        {
            float cx = r.Width * 0.08f + c * (colW + gutter);
            // Placeholder text rows every 0.016 of the height from colTop down to 80% of the
            // height. With a two-line headline, colTop is 0.51 of the height. A row is full width
            // when (int)(y/7) % 3 ≠ 0 and 86% wide otherwise: y = 700 gives 100 % 3 = 1 (full), y
            // = 693 gives 99 % 3 = 0 (shortened).
            for (float y = colTop; y < r.Height * 0.8f; y += r.Height * 0.016f)
                ctx.Canvas.DrawRect(new SKRect(cx, y, cx + colW * (0.86f + 0.14f * ((int)(y / 7) % 3 != 0 ? 1 : 0)), y + r.Height * 0.0055f), colPaint);
        }
        string sub = Sub(ctx);
        if (sub.Length > 0)
        {
            float subSize = r.Height * 0.027f;
            using var subFont = new SKFont(ctx.Assets.CjkTypeface, subSize);
            using var subPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, 240) };
            // The subtitle is drawn in the accent colour just above the first column row, so it
            // also moves down when the headline wraps.
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(sub, subFont, r.Width * 0.62f), r.Width * 0.08f, colTop - r.Height * 0.028f, subFont, subPaint);
        }
    }

    /// <summary>拼装纸片：错位的薄片承载标题。</summary>
    private void Collage(SceneRenderContext ctx)
    {
        var r = ctx.Bounds;
        var s = ctx.Style;
        double e = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.02, 0.55));
        // 三张线框片错位叠放（半透明衬底）
        foreach ((float cx, float cy, float w, float h, float rot, SKColor col, byte a) in new[]
        {
            (0.33f, 0.46f, 0.42f, 0.30f, -7f, s.Accent, (byte)60),
            (0.62f, 0.55f, 0.30f, 0.24f, 5f, s.Accent2, (byte)42),
            (0.72f, 0.35f, 0.20f, 0.16f, -3f, s.Ink, (byte)26),
        })
        {
            // Each card rotates about its own centre between Save and Restore, so the rotations do
            // not build up from one card to the next or carry over into the title.
            ctx.Canvas.Save();
            ctx.Canvas.RotateDegrees(rot, r.Width * cx, r.Height * cy);
            // The card rectangle is built from centre, width and height fractions before the
            // rotation is applied, so it stays centred on its pivot.
            var ro = new SKRect(r.Width * (cx - w / 2), r.Height * (cy - h / 2), r.Width * (cx + w / 2), r.Height * (cy + h / 2));
            SceneInk.WireBox(ctx.Canvas, ro, col, 1.4f, (byte)(150 * e), (byte)(a * e));
            ctx.Canvas.Restore();
        }
        // 斜置的强调色条
        ctx.Canvas.Save();
        // The stripe is tilted −28° about a point near its own left end. Restore below keeps the
        // title text upright.
        ctx.Canvas.RotateDegrees(-28, r.Width * 0.2f, r.Height * 0.3f);
        using (var stripePaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent3, (byte)(110 * e)) })
            ctx.Canvas.DrawRect(new SKRect(r.Width * 0.155f, r.Height * 0.275f, r.Width * 0.285f, r.Height * 0.315f), stripePaint);
        ctx.Canvas.Restore();

        float size = r.Height * 0.062f;
        // A narrow 34% column with up to three lines keeps the title on the largest, left-hand
        // card.
        var lines = Lines(ctx, Title(ctx), size, r.Width * 0.34f, r.Height * 0.42f, 1.18f, 3);
        using var font = new SKFont(ctx.Assets.CjkTypeface, size) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < lines.Count; i++)
        {
            // Unlike most layouts, every line shares the same eased alpha, so all title lines fade
            // in together.
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(255 * e));
            StoryCanvas.DrawTextLeft(ctx.Canvas, lines[i].Text, r.Width * 0.155f, r.Height * 0.42f + i * size * 1.18f, font, paint);
        }
        // The fixed "01" chip is placed over the small top-right card.
        SceneBodyShared.Chip(ctx, "01", r.Width * 0.665f, r.Height * 0.3f, s.Accent, true);
        string sub = Sub(ctx);
        if (sub.Length > 0)
        {
            using var subFont = new SKFont(ctx.Assets.CjkTypeface, r.Height * 0.024f);
            using var subPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, 235) };
            // The subtitle sits to the right, at 52% of the width, over the middle card rather
            // than under the title.
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(sub, subFont, r.Width * 0.36f), r.Width * 0.52f, r.Height * 0.585f, subFont, subPaint);
        }
    }

    /// <summary>霓虹：描边标题 + 倒影。</summary>
    private void Neon(SceneRenderContext ctx)
    {
        var r = ctx.Bounds;
        var s = ctx.Style;
        double e = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.02, 0.42));
        // 亮度随帧缓慢脉动
        double pulse = 0.84 + 0.16 * System.Math.Sin(ctx.FrameIndex * 0.55) * System.Math.Sin(ctx.FrameIndex * 0.13 + 1.1);
        // The pulse ranges from 0.68 to 1.0, since the product of the two sines lies in [−1, 1].
        // The clamp keeps the scaled alpha inside the byte range before the cast.
        byte alpha = (byte)System.Math.Clamp(255 * e * pulse, 0, 255);
        // 顶部横线与两条竖线
        float bandY = r.Height * 0.255f;
        SceneInk.Line(ctx.Canvas, new SKPoint(r.Width * 0.14f, bandY), new SKPoint(r.Width * 0.86f, bandY), s.InkFaint, 2.4f, (byte)(150 * e));
        SceneInk.Line(ctx.Canvas, new SKPoint(r.Width * 0.24f, bandY), new SKPoint(r.Width * 0.24f, r.Height * 0.36f), s.InkFaint, 1.4f, (byte)(120 * e));
        SceneInk.Line(ctx.Canvas, new SKPoint(r.Width * 0.76f, bandY), new SKPoint(r.Width * 0.76f, r.Height * 0.36f), s.InkFaint, 1.4f, (byte)(120 * e));
        string title = Title(ctx);
        // Titles longer than seven characters start from the smaller size: 8/14 ≈ 0.57 > 0.5,
        // while 7/14 = 0.5 does not pass.
        float size = (StoryCanvas.Clamp01(title.Length / 14.0) > 0.5f) ? r.Height * 0.082f : r.Height * 0.105f;
        // FitSize is given 66% of the width as its limit, and the result replaces the starting
        // size.
        size = SceneInk.FitSize(title, ctx.Assets.CjkTypeface, size, r.Width * 0.66f, true);
        using var font = new SKFont(ctx.Assets.CjkTypeface, size) { Embolden = true };
        // The outline width scales with the chosen size (2.8% of it), so a shrunk title also gets
        // a thinner stroke.
        SceneInk.StrokeText(ctx.Canvas, title, r.MidX, r.Height * 0.5f, font, s.Accent, size * 0.028f, alpha, true);
        // 镜像反射倒影
        using (var refPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, (byte)(alpha * 0.16f)) })
        {
            float adv = font.MeasureText(title);
            ctx.Canvas.Save();
            // Translate then flip maps each y to Height − y, so text drawn at baseline 0 is
            // mirrored with its baseline on the bottom edge of the bounds. Restore keeps the flip
            // away from the frame box and the subtitle.
            ctx.Canvas.Translate(0, r.Height);
            ctx.Canvas.Scale(1, -1);
            ctx.Canvas.DrawText(title, r.MidX - adv / 2f, 0, font, refPaint);
            ctx.Canvas.Restore();
        }
        // The frame box around the title uses the second accent colour and is drawn after the
        // title and reflection, so it sits on top of them.
        SceneInk.WireBox(ctx.Canvas, new SKRect(r.Width * 0.16f, r.Height * 0.38f, r.Width * 0.84f, r.Height * 0.6f), s.Accent2, 1.4f, (byte)(120 * e), 0, true, 0, r.Height * 0.02f);
        string sub = Sub(ctx);
        if (sub.Length > 0)
        {
            using var subFont = new SKFont(ctx.Assets.CjkTypeface, r.Height * 0.024f);
            using var subPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, 235) };
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(sub, subFont, r.Width * 0.6f), r.MidX, r.Height * 0.655f, subFont, subPaint);
        }
    }

    /// <summary>终端：逐行出现的命令 + 标题揭示 + 闪烁光标。</summary>
    private void Terminal(SceneRenderContext ctx)
    {
        var r = ctx.Bounds;
        var s = ctx.Style;
        // Raw local time with no easing. The command lines, the title reveal and the rail all read
        // it directly.
        double t = ctx.LocalT;
        float lineH = r.Height * 0.052f;
        float y0 = r.Height * 0.27f;
        float x0 = r.Width * 0.1f;
        string[] lines = { "$ story --init", "[ok] load motif / layout", "[ok] mount dataset", "$ render --scene" };
        using var font = new SKFont(ctx.Assets.DisplayTypeface, r.Height * 0.028f);
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < lines.Length; i++)
        {
            // The command lines are offset by 0.11 each, from 0.02 up to 0.35.
            double li = StoryCanvas.Seg(t, 0.02 + i * 0.11, 0.18);
            // Stops at the first line whose segment value is not positive, so no later line is
            // drawn on that frame.
            if (li <= 0) break;
            // The alpha reaches its full 225 once li × 3 reaches 1, that is when li ≥ 1/3.
            byte a = (byte)(225 * System.Math.Min(1, li * 3));
            // Only the first command line uses the accent colour. The rest use the faint ink.
            paint.Color = StoryStyle.Alpha(i == 0 ? s.Accent : s.InkFaint, a);
            StoryCanvas.DrawTextLeft(ctx.Canvas, lines[i], x0, y0 + i * lineH, font, paint);
        }
        // 标题揭示
        double rp = StoryCanvas.Seg(t, 0.55, 0.3);
        // The title appears only once its segment, starting at 0.55, is positive. Before that,
        // only the command lines and the rail show.
        if (rp > 0)
        {
            string title = Title(ctx);
            // The title is a single line fitted to 78% of the width, with no wrapping.
            float titleSize = SceneInk.FitSize(title, ctx.Assets.CjkTypeface, r.Height * 0.078f, r.Width * 0.78f, true);
            using var tFont = new SKFont(ctx.Assets.CjkTypeface, titleSize) { Embolden = true };
            using var tPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, (byte)(255 * System.Math.Min(1, rp * 2))) };
            // The title baseline sits one 0.1-of-height step below where a fifth command line
            // would go.
            StoryCanvas.DrawTextLeft(ctx.Canvas, title, x0, y0 + 4 * lineH + r.Height * 0.1f, tFont, tPaint);
            // 光标
            if ((ctx.FrameIndex / 9) % 2 == 0)
            {
                // Reached only while (FrameIndex / 9) % 2 == 0, so the cursor shows for frames
                // 0–8, hides for 9–17, and so on.
                using var cPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, 235) };
                float cw = titleSize * 0.5f;
                // The cursor x is estimated from the character count times the size, not from a
                // measured advance. A 10-character title at size 84 puts it about 823 px right of
                // x0.
                ctx.Canvas.DrawRect(new SKRect(x0 + titleSize * title.Length * 0.98f, y0 + 4 * lineH + r.Height * 0.1f - titleSize * 0.78f, x0 + titleSize * title.Length * 0.98f + cw, y0 + 4 * lineH + r.Height * 0.1f), cPaint);
            }
        }
        string sub = Sub(ctx);
        if (sub.Length > 0)
        {
            using var subFont = new SKFont(ctx.Assets.CjkTypeface, r.Height * 0.026f);
            using var subPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, 235) };
            // The subtitle y is fixed relative to the command block and does not depend on whether
            // the title has appeared yet.
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(sub, subFont, r.Width * 0.5f), x0, y0 + 4 * lineH + r.Height * 0.19f, subFont, subPaint);
        }
        // 右侧编号刻度线
        float railX = r.Width * 0.72f;
        // The rail fades with raw time and reaches alpha 90 only at the end of the scene.
        SceneInk.Line(ctx.Canvas, new SKPoint(railX, r.Height * 0.26f), new SKPoint(railX, r.Height * 0.74f), s.Accent, 1, (byte)(90 * t));
        using (var railFont = new SKFont(ctx.Assets.DisplayTypeface, r.Height * 0.017f))
        using (var railPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkFaint, (byte)(190 * t)) })
        {
            // Twelve ticks 0.04 of the height apart, from 0.28 to 0.72 of the height, each
            // labelled "01" to "12".
            for (int i = 0; i < 12; i++)
            {
                float ry = r.Height * 0.28f + i * r.Height * 0.04f;
                SceneInk.Line(ctx.Canvas, new SKPoint(railX - r.Width * 0.006f, ry), new SKPoint(railX, ry), s.InkFaint, 1, (byte)(90 * t));
                StoryCanvas.DrawTextLeft(ctx.Canvas, (i + 1).ToString("00"), railX + r.Width * 0.01f, ry + r.Height * 0.006f, railFont, railPaint);
            }
        }
    }

    /// <summary>引语：大引号 + 标题 + 短线与副标题。</summary>
    private void Quote(SceneRenderContext ctx)
    {
        var r = ctx.Bounds;
        var s = ctx.Style;
        double e = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.02, 0.5));
        // 装饰型大引号
        using (var qFont = new SKFont(ctx.Assets.CjkTypeface, r.Height * 0.26f) { Embolden = true })
        using (var qPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Accent, (byte)(70 * e)) })
            StoryCanvas.DrawTextLeft(ctx.Canvas, "“", r.Width * 0.085f, r.Height * 0.4f, qFont, qPaint);
        // The title starts just under the large quote mark's baseline (0.40 of the height) and is
        // indented to 16% of the width, clear of the mark.
        float size = r.Height * 0.072f;
        // A generous 1.32 line gap with up to three lines. The third line ends up near 0.63 of the
        // height, above the rule at 0.70.
        var lines = Lines(ctx, Title(ctx), size, r.Width * 0.7f, r.Height * 0.44f, 1.32f, 3);
        using var font = new SKFont(ctx.Assets.CjkTypeface, size) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < lines.Count; i++)
        {
            // Each line starts 0.1 later than the one above it.
            double le = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.1 + i * 0.1, 0.45));
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(255 * le));
            StoryCanvas.DrawTextLeft(ctx.Canvas, lines[i].Text, r.Width * 0.16f, lines[i].Baseline, font, paint);
        }
        // 副标题前的短线
        SceneInk.Line(ctx.Canvas, new SKPoint(r.Width * 0.16f, r.Height * 0.7f), new SKPoint(r.Width * 0.3f, r.Height * 0.7f), s.Accent, 1.6f, (byte)(200 * e));
        // The rule and the subtitle share the height of about 0.70. The subtitle starts at 33% of
        // the width, just past the rule's end at 30%.
        string sub = Sub(ctx);
        if (sub.Length > 0)
        {
            using var subFont = new SKFont(ctx.Assets.CjkTypeface, r.Height * 0.026f);
            using var subPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, 235) };
            // The subtitle is cut to 62% of the width with an ellipsis.
            StoryCanvas.DrawTextLeft(ctx.Canvas, StoryCanvas.Ellipsis(sub, subFont, r.Width * 0.62f), r.Width * 0.33f, r.Height * 0.705f, subFont, subPaint);
        }
    }

    /// <summary>章节标记：大号编号 + 竖线 + CHAPTER 标签 + 标题。</summary>
    private void Chapter(SceneRenderContext ctx)
    {
        var r = ctx.Bounds;
        var s = ctx.Style;
        double e = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.02, 0.55));
        // 超大编号衬底
        using (var numFont = new SKFont(ctx.Assets.DisplayTypeface, r.Height * 0.34f) { Embolden = true })
            SceneInk.StrokeText(ctx.Canvas, "01", r.Width * 0.27f, r.Height * 0.62f, numFont, s.Accent, r.Height * 0.0032f, (byte)(150 * e), false);
        // 分隔竖线与标签
        SceneInk.Line(ctx.Canvas, new SKPoint(r.Width * 0.455f, r.Height * 0.3f), new SKPoint(r.Width * 0.455f, r.Height * 0.62f), s.InkFaint, 1.2f, (byte)(120 * e));
        // The letter-spaced label sits right of the divider at 45.5%, above the title column,
        // which starts at 50%.
        using (var labelFont = new SKFont(ctx.Assets.CjkTypeface, r.Height * 0.02f) { Embolden = true })
        using (var labelPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, (byte)(220 * e)) })
            SceneInk.SpacedLeft(ctx.Canvas, "CHAPTER", r.Width * 0.5f, r.Height * 0.335f, labelFont, labelPaint, r.Height * 0.006f);
        // 章节标题
        float size = r.Height * 0.058f;
        // The title is limited to 40% of the width starting at 50%, so it stays right of the
        // divider, with up to three lines.
        var lines = Lines(ctx, Title(ctx), size, r.Width * 0.4f, r.Height * 0.44f, 1.28f, 3);
        using var font = new SKFont(ctx.Assets.CjkTypeface, size) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true };
        for (int i = 0; i < lines.Count; i++)
        {
            // The first title line starts at 0.14, later than in the other layouts.
            double le = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0.14 + i * 0.08, 0.45));
            paint.Color = StoryStyle.Alpha(s.Ink, (byte)(255 * le));
            StoryCanvas.DrawTextLeft(ctx.Canvas, lines[i].Text, r.Width * 0.5f, lines[i].Baseline, font, paint);
        }
    }

    /// <summary>HUD 标题：角标框 + 角环 + 刻度环。</summary>
    private void HudTitle(SceneRenderContext ctx)
    {
        var r = ctx.Bounds;
        var s = ctx.Style;
        // The whole HUD frame, its rings, its marks and the title share one eased fade that starts
        // at time 0.
        double e = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(ctx.LocalT, 0, 0.5));
        // The inset rectangle anchors the corner ticks, the corner rings and the two centre marks.
        var inset = new SKRect(r.Width * 0.075f, r.Height * 0.18f, r.Width * 0.925f, r.Height * 0.8f);
        SceneInk.CornerTicks(ctx.Canvas, inset, s.Accent, r.Height * 0.055f, 2.2f, (byte)(220 * e));
        SceneInk.CornerRings(ctx.Canvas, inset, s.InkFaint, 2, r.Height * 0.022f, r.Height * 0.026f, 1, (byte)(90 * e));
        SceneInk.Line(ctx.Canvas, new SKPoint(r.MidX, inset.Top), new SKPoint(r.MidX, inset.Top + r.Height * 0.05f), s.InkFaint, 1.2f, (byte)(160 * e));
        SceneInk.Line(ctx.Canvas, new SKPoint(r.MidX, inset.Bottom), new SKPoint(r.MidX, inset.Bottom - r.Height * 0.05f), s.InkFaint, 1.2f, (byte)(160 * e));
        // The tick ring is centred just above the title baseline (0.49 vs 0.50 of the height) so
        // it surrounds the text.
        SceneInk.TickRing(ctx.Canvas, new SKPoint(r.MidX, r.Height * 0.49f), r.Height * 0.2f, 40, r.Height * 0.014f, s.Accent, 150, 390, (byte)(110 * e), 1.1f);

        string title = Title(ctx);
        // The title is a single line sized by FitSize from 6% of the height against 56% of the
        // width, so it stays inside the tick ring's span.
        float fit = SceneInk.FitSize(title, ctx.Assets.CjkTypeface, r.Height * 0.06f, r.Width * 0.56f, true);
        using var font = new SKFont(ctx.Assets.CjkTypeface, fit) { Embolden = true };
        using var paint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.Ink, (byte)(255 * e)) };
        StoryCanvas.DrawTextCenter(ctx.Canvas, title, r.MidX, r.Height * 0.5f, font, paint);
        string sub = Sub(ctx);
        if (sub.Length > 0)
        {
            using var subFont = new SKFont(ctx.Assets.CjkTypeface, r.Height * 0.024f);
            using var subPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(s.InkDim, 235) };
            // The subtitle is centred below the title, at 0.585 of the height, and cut to half the
            // width.
            StoryCanvas.DrawTextCenter(ctx.Canvas, StoryCanvas.Ellipsis(sub, subFont, r.Width * 0.5f), r.MidX, r.Height * 0.585f, subFont, subPaint);
        }
    }
}
