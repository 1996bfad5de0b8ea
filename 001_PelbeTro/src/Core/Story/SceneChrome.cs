/*
 * Draws the frame elements shared by full-canvas pages: heading, kicker tag, caption, source block
 * and a faded rule, and it also formats units. Each method takes sizes from ctx.Bounds as
 * fractions of canvas height or width, returns early on blank text, and creates and disposes its
 * own fonts and paints. Heading, kicker, caption and rule fade with ctx.MasterAlpha, while the
 * source block uses fixed alphas.
 */
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>页面壳层：标题、说明、编号、来源等版式约定。</summary>
public static class SceneChrome
{
    /// <summary>画布左右留白（占宽度比例）。</summary>
    public const float MarginX = 0.05f;
    /// <summary>页底说明基线（占高度比例）。</summary>
    public const float CaptionBaseline = 0.925f;

    /// <summary>页底说明（全画幅页共用）。</summary>
    public static void DrawCaption(SceneRenderContext ctx, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return; }
        var b = ctx.Bounds;
        float fs = b.Height * 0.0335f;
        using var f = new SKFont(ctx.Assets.CjkTypeface, fs) { Embolden = true };
        using var p = new SKPaint { IsAntialias = true };
        // Ellipsis gets 82% of the canvas width as its limit, so the caption is kept to one line
        // of that width.
        var t = StoryCanvas.Ellipsis(text.Trim(), f, b.Width * 0.82f);
        float y = b.Top + b.Height * CaptionBaseline;
        // 文字不放进底框：颜色字 + 单一柔影，像字直接印在底图上。
        p.Color = new SKColor(0, 0, 0, (byte)(ctx.MasterAlpha * 0.32));
        // The shadow is drawn first, 6% of the font size lower, so the ink drawn next covers all
        // of it but that offset.
        StoryCanvas.DrawTextCenter(ctx.Canvas, t, b.MidX, y + fs * 0.06f, f, p);   // 柔影
        p.Color = StoryStyle.Alpha(ctx.Style.Ink, ctx.MasterAlpha);                // 正文
        StoryCanvas.DrawTextCenter(ctx.Canvas, t, b.MidX, y, f, p);
    }

    /// <summary>小标签（栏目，彩色小点引导）。</summary>
    public static void DrawKicker(SceneRenderContext ctx, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return; }
        var b = ctx.Bounds;
        float x = b.Width * MarginX;
        float y = b.Height * 0.115f;   // 栏目标签基线
        float fs = b.Height * 0.0175f;
        using var f = new SKFont(ctx.Assets.CjkTypeface, fs);
        using var p = new SKPaint { IsAntialias = true };
        // 小彩标记
        float dot = fs * 0.34f;
        p.Color = StoryStyle.Alpha(ctx.Style.Accent, ctx.MasterAlpha);
        // The marker is a bar 0.34 of the font size wide, rising from the baseline to 72% of the
        // font size.
        ctx.Canvas.DrawRect(new SKRect(x, y - fs * 0.72f, x + dot, y), p);
        p.Color = StoryStyle.Alpha(ctx.Style.InkDim, ctx.MasterAlpha);
        StoryCanvas.DrawTextLeft(ctx.Canvas, text.Trim(), x + dot + fs * 0.5f, y, f, p);
    }

    /// <summary>数据来源（左下方，小字）。</summary>
    public static void DrawSources(SceneRenderContext ctx)
    {
        var sources = ctx.Scene.Sources;
        if (sources is null || sources.Count == 0) { return; }
        var b = ctx.Bounds;
        float fs = b.Height * 0.0215f;
        using var f = new SKFont(ctx.Assets.CjkTypeface, fs);
        using var fb = new SKFont(ctx.Assets.CjkTypeface, fs) { Embolden = true };
        using var p = new SKPaint { IsAntialias = true };
        float x = b.Width * 0.085f;
        float wMax = b.Width * 0.55f;
        float lh = fs * 1.45f;
        float y1 = b.Height * 0.748f;            // 来源区上方的分隔线
        // The divider is wMax long, the same width the source text is wrapped to.
        SceneInk.Line(ctx.Canvas, new SKPoint(x, y1), new SKPoint(x + wMax, y1), ctx.Style.InkFaint, 1f, 44, false);
        float y = b.Height * 0.785f;
        // 标题行粗体主色 + 脚注墨字
        string head = "数据来源 / 参考资料（数据为 AI 估算示意）";
        p.Color = StoryStyle.Alpha(ctx.Style.Accent, 235);
        StoryCanvas.DrawTextLeft(ctx.Canvas, head, x, y, fb, p);
        // At most six sources are joined; the wrapped result is capped by passing 3 as the line
        // limit.
        var joined = string.Join(" · ", sources.Take(6));
        var lines = StoryCanvas.WrapText(joined, f, wMax, 3);
        p.Color = StoryStyle.Alpha(ctx.Style.InkDim, 230);                 // 脚注墨字（比标题行淡）
        for (int i = 0; i < lines.Count; i++)
        {
            // Line i sits i+1 line heights below the head line, each line height being 1.45 times
            // the font size.
            StoryCanvas.DrawTextLeft(ctx.Canvas, lines[i], x, y + lh * (i + 1), f, p);
        }
    }

    /// <summary>标题（普通文本页的主题行）。</summary>
    public static void DrawHeading(SceneRenderContext ctx, string? text, float topRatio = 0.16f)
    {
        if (string.IsNullOrWhiteSpace(text)) { return; }
        var b = ctx.Bounds;
        float fs = b.Height * 0.043f;
        using var f = new SKFont(ctx.Assets.CjkTypeface, fs) { Embolden = true };
        using var p = new SKPaint { IsAntialias = true };
        var t = StoryCanvas.Ellipsis(text.Trim(), f, b.Width * 0.78f);
        p.Color = StoryStyle.Alpha(ctx.Style.Ink, ctx.MasterAlpha);
        StoryCanvas.DrawTextLeft(ctx.Canvas, t, b.Width * MarginX, b.Top + b.Height * topRatio, f, p);
    }

    /// <summary>极细横线（数据页上下的节奏线，收进中心）。</summary>
    public static void DrawRule(SceneRenderContext ctx, float centerX, float y, float width, SKColor color)
    {
        using var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        // The gradient goes from transparent at both ends to MasterAlpha at centerX, so the rule
        // fades toward its ends.
        p.Shader = SKShader.CreateLinearGradient(new SKPoint(centerX - width / 2, y), new SKPoint(centerX + width / 2, y),
            [StoryStyle.Alpha(color, 0), StoryStyle.Alpha(color, ctx.MasterAlpha), StoryStyle.Alpha(color, 0)], null, SKShaderTileMode.Clamp);
        // The band is 2.4 pixels tall whatever the canvas size.
        ctx.Canvas.DrawRect(new SKRect(centerX - width / 2, y - 1.2f, centerX + width / 2, y + 1.2f), p);
    }

    /// <summary>单位展示（全角括号，原样显示）。</summary>
    public static string FormatUnit(string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit)) { return string.Empty; }
        // Wraps the trimmed unit in full-width parentheses, e.g. " 万元 " → "（万元）".
        return "（" + unit.Trim() + "）";
    }
}
