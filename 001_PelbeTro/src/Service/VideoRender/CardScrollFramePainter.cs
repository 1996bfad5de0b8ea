/*
 * Renders one frame of a horizontal card carousel for video output. Every card sits in one row,
 * and the row's x offset comes from elapsed time over total duration, so successive Draw calls
 * slide it from the right edge until it has left fully on the left. For each visible card it draws
 * a blurred shadow, clips to the rounded card, and fills it with either an aspect-filled image
 * under a dark bottom gradient or a light placeholder. It then overlays text and top-left labels
 * through DrawCardTexts and strokes a border outside the clip. Images load once per path or URL
 * into a static cache that lasts across frames until ClearImageCache runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using PelbeTro.Models;

namespace PelbeTro.Service.VideoRender;

/// <summary>
/// 将视频创作中的图文卡片滚动条绘制到 Skia Canvas 上，
/// 与 Android <c>CardScrollPainter.draw()</c> 1:1 对应。
/// </summary>
public static class CardScrollFramePainter
{
    /// <summary>
    /// Matching a CJK character picks a typeface that can render Chinese text, with the default
    /// typeface as fallback; every font in this class uses it.
    /// </summary>
    private static readonly SKTypeface CjkTypeface =
        SKFontManager.Default.MatchCharacter('汉') ?? SKTypeface.Default;

    /// <summary>
    /// Keyed by image path or URL. Failed loads are stored as null too, so a broken image is not
    /// retried on every frame until the cache is cleared.
    /// </summary>
    private static readonly Dictionary<string, SKImage?> ImageCache = new();

    /// <summary>
    /// Linear filtering with linear mipmaps gives smoother results when large images are scaled
    /// down onto a card.
    /// </summary>
    private static readonly SKSamplingOptions HqSampling = new(
        SKFilterMode.Linear, SKMipmapMode.Linear);

    public static void Draw(
        SKCanvas canvas,
        SKRect bounds,
        IReadOnlyList<CreationCardItem> cards,
        double elapsedMs,
        double totalDurationMs,
        double uiScale = 1.0,
        Func<string, SKImage?>? imageResolver = null)
    {
        // Null or empty card lists and zero-size bounds draw nothing.
        if (cards == null || cards.Count == 0 || bounds.Width <= 0 || bounds.Height <= 0)
            return;

        // uiScale values below 0.5 are raised to 0.5.
        float s = (float)Math.Max(0.5, uiScale);

        // ── 与 Android 一致的布局尺寸 ──────────────────────────────────────
        float cardWidth   = (float)Math.Min(bounds.Width * 0.78, 330 * s);
        // Height is 1.28 times the width, capped at 88% of the frame height; with a card width of
        // 330 and a frame height of 400, the cap wins at 352.
        float cardHeight  = (float)Math.Min(cardWidth * 1.28, bounds.Height * 0.88);
        float gap         = 26 * s;
        int   n           = cards.Count;
        // Scroll distance is the frame width plus the whole row plus 50*s. With a width of 1000,
        // s=1 and 3 cards, card width is min(780, 330)=330, so the distance is 1000 + 3*356 + 50 =
        // 2118.
        float contentWidth = bounds.Width + n * (cardWidth + gap) + 50 * s;

        // ── 滚动速度（与 Android 一致：用经过时间驱动）──────────────────────
        float progress = (float)Math.Clamp(elapsedMs / Math.Max(1.0, totalDurationMs), 0.0, 1.0);
        // At progress 0 the first card starts at the right edge. At progress 1 in the example
        // above, the last card starts at Right-1406 and ends 76 past the left edge, beyond the 60
        // margin, so nothing is visible.
        float startX   = bounds.Right - progress * contentWidth;
        // Cards are centered vertically in the bounds.
        float y        = bounds.Top + (bounds.Height - cardHeight) / 2f;

        using var borderPaint = new SKPaint
        {
            Color      = new SKColor(255, 255, 255, 90),
            StrokeWidth = Math.Max(1.5f, 2f * s),
            IsAntialias = true,
            Style       = SKPaintStyle.Stroke
        };
        using var imgPaint = new SKPaint { IsAntialias = true };

        for (int i = 0; i < n; i++)
        {
            // Cards more than 60*s outside either edge are skipped; the margin keeps cards whose
            // blurred shadow still reaches into view.
            float cardX = startX + i * (cardWidth + gap);

            // 可见性检查
            if (cardX + cardWidth < bounds.Left - 60 * s) continue;
            if (cardX > bounds.Right + 60 * s) continue;

            var cardRect = new SKRect(cardX, y, cardX + cardWidth, y + cardHeight);
            float radius = 24 * s;
            var item     = cards[i];
            var img      = ResolveCardImage(item, imageResolver);

            // 卡片阴影
            using (var shadowPaint = new SKPaint
            {
                Color     = new SKColor(0, 0, 0, 45),
                IsAntialias = true,
                ImageFilter = SKImageFilter.CreateBlur(10f * s, 10f * s)
            })
            {
                // The shadow is inset by 2*s and blurred by 10*s. It is drawn before the clip so
                // it can spill outside the card.
                canvas.DrawRoundRect(SKRect.Inflate(cardRect, -2f * s, -2f * s),
                                     radius, radius, shadowPaint);
            }

            // 裁剪内容
            canvas.Save();
            // The clip gives the image, gradient and placeholder rounded corners; the matching
            // Restore removes it before the border is drawn.
            canvas.ClipRoundRect(new SKRoundRect(cardRect, radius, radius),
                                 SKClipOperation.Intersect, antialias: true);

            if (img != null)
            {
                // ── 有图：填满卡片 ────────────────────────────────────────
                canvas.DrawImage(img, AspectFill(img, cardRect), HqSampling, imgPaint);

                // 底部渐变遮罩（让文字清晰）
                float overlayH  = cardRect.Height * 0.52f;
                // The gradient covers the bottom 52% of the card and runs from light to dark,
                // behind where the text stack sits.
                var overlayRect = new SKRect(cardRect.Left, cardRect.Bottom - overlayH,
                                             cardRect.Right, cardRect.Bottom);
                using var shader = SKShader.CreateLinearGradient(
                    new SKPoint(overlayRect.Left, overlayRect.Top),
                    new SKPoint(overlayRect.Left, overlayRect.Bottom),
                    new[] { new SKColor(0, 0, 0, 40), new SKColor(0, 0, 0, 225) },
                    SKShaderTileMode.Clamp);
                using var gradPaint = new SKPaint { Shader = shader, IsAntialias = true };
                canvas.DrawRect(overlayRect, gradPaint);
            }
            else
            {
                // ── 无图：灰底 + 占位符图标 ──────────────────────────────
                using var bgPaint = new SKPaint
                {
                    Color     = new SKColor(248, 250, 252, 255),
                    IsAntialias = true
                };
                canvas.DrawRect(cardRect, bgPaint);

                using var placeholderFont = new SKFont(CjkTypeface, 40f * s);
                using var placeholderPaint = new SKPaint
                {
                    Color     = new SKColor(148, 163, 184),
                    IsAntialias = true
                };
                const string placeholder = "🖼";
                float phW = placeholderFont.MeasureText(placeholder, null);
                // The placeholder glyph is centered horizontally with its baseline at 34% of the
                // card height.
                canvas.DrawText(placeholder,
                    cardRect.MidX - phW / 2f,
                    cardRect.Top + cardRect.Height * 0.34f,
                    placeholderFont, placeholderPaint);
            }

            // 文字层叠在渐变之上
            DrawCardTexts(canvas, cardRect, item, hasImage: img != null, s);

            // Restoring first lets the border stroke draw on both sides of the card edge instead
            // of only the inner half.
            canvas.Restore();

            // 卡片描边
            canvas.DrawRoundRect(cardRect, radius, radius, borderPaint);
        }
    }

    // ── 文字绘制（与 Android drawTexts() 对应）────────────────────────────

    private static void DrawCardTexts(
        SKCanvas canvas,
        SKRect cardRect,
        CreationCardItem card,
        bool hasImage,
        float scale)
    {
        // Stacks the description, then the amount, then the title upward from the card bottom,
        // each limited to two wrapped lines, so the title moves up when there is more text below
        // it. Badge and tag sit at the top left.
        float padding   = 20 * scale;
        float textWidth = cardRect.Width - padding * 2;
        float bottomPad = 18 * scale;

        using var titleFont = new SKFont(CjkTypeface, 26f * scale) { Embolden = true };
        using var amountFont = new SKFont(CjkTypeface, 22f * scale) { Embolden = true };
        using var descFont  = new SKFont(CjkTypeface, 13f * scale);
        using var badgeFont = new SKFont(CjkTypeface, 11f * scale) { Embolden = true };
        using var tagFont   = new SKFont(CjkTypeface, 11f * scale) { Embolden = true };

        // 颜色：有图 → 白字；无图 → 深色字
        var titleColor  = hasImage ? SKColors.White : new SKColor(17, 24, 39);
        var amountColor = hasImage ? new SKColor(253, 224, 71) : new SKColor(220, 38, 38);
        var descColor   = hasImage ? new SKColor(255, 255, 255, 215) : new SKColor(100, 116, 139);

        using var titlePaint  = new SKPaint { Color = titleColor,  IsAntialias = true };
        using var amountPaint = new SKPaint { Color = amountColor, IsAntialias = true };
        using var descPaint   = new SKPaint { Color = descColor,   IsAntialias = true };

        // 底部文字（从下往上绘制）
        float y = cardRect.Bottom - bottomPad;

        if (!string.IsNullOrWhiteSpace(card.Description))
        {
            var lines = WrapText(card.Description.Trim(), descFont, textWidth, 2);
            // Lines are drawn in reverse because y walks upward; the last wrapped line lands
            // lowest. At scale 1 each description line takes 13*1.28 = 16.64, and the baseline
            // sits 0.95 of the font size below the line top.
            foreach (var line in lines.AsEnumerable().Reverse())
            {
                y -= descFont.Size * 1.28f;
                canvas.DrawText(line, cardRect.Left + padding, y + descFont.Size * 0.95f, descFont, descPaint);
            }
            // Gaps of 4*scale after the description and 6*scale after the amount separate the
            // blocks.
            y -= 4 * scale;
        }

        if (!string.IsNullOrWhiteSpace(card.Amount))
        {
            var lines = WrapText(card.Amount.Trim(), amountFont, textWidth, 2);
            foreach (var line in lines.AsEnumerable().Reverse())
            {
                y -= amountFont.Size * 1.30f;
                canvas.DrawText(line, cardRect.Left + padding, y + amountFont.Size * 0.95f, amountFont, amountPaint);
            }
            y -= 6 * scale;
        }

        if (!string.IsNullOrWhiteSpace(card.Title))
        {
            var lines = WrapText(card.Title.Trim(), titleFont, textWidth, 2);
            foreach (var line in lines.AsEnumerable().Reverse())
            {
                y -= titleFont.Size * 1.30f;
                canvas.DrawText(line, cardRect.Left + padding, y + titleFont.Size * 0.95f, titleFont, titlePaint);
            }
        }

        // 左上角标签 (Badge)
        using (var badgeBg = new SKPaint { Color = new SKColor(239, 68, 68), IsAntialias = true })
        using (var badgePaint = new SKPaint { Color = SKColors.White, IsAntialias = true })
        {
            // The pill is as wide as the measured text plus 8*scale on each side, and as tall as
            // the font size plus 3*scale above and below; at scale 1 that is 17 high.
            if (!string.IsNullOrWhiteSpace(card.Badge))
            {
                var text = card.Badge.Trim();
                float tw = badgeFont.MeasureText(text, null);
                float pad = 8 * scale;
                float vpad = 3 * scale;
                var r = new SKRect(
                    cardRect.Left + padding - 4 * scale,
                    cardRect.Top + 14 * scale,
                    cardRect.Left + padding - 4 * scale + tw + pad * 2,
                    cardRect.Top + 14 * scale + badgeFont.Size + vpad * 2
                );
                canvas.DrawRoundRect(r, 7 * scale, 7 * scale, badgeBg);
                canvas.DrawText(text, r.Left + pad, r.Bottom - vpad - 1.5f, badgeFont, badgePaint);
            }
        }

        // 左上角 Tag（位于 Badge 下方）
        using (var tagBg = new SKPaint { Color = new SKColor(0, 0, 0, 120), IsAntialias = true })
        using (var tagPaint = new SKPaint { Color = new SKColor(255, 255, 255, 235), IsAntialias = true })
        {
            if (!string.IsNullOrWhiteSpace(card.Tag))
            {
                var text = card.Tag.Trim();
                float tw = tagFont.MeasureText(text, null);
                float pad = 8 * scale;
                float vpad = 3 * scale;
                // The tag moves 26*scale down when a badge exists; with the badge 17 high at scale
                // 1, that leaves a 9 gap between them.
                var r = new SKRect(
                    cardRect.Left + padding - 4 * scale,
                    cardRect.Top + 14 * scale + (!string.IsNullOrWhiteSpace(card.Badge) ? 26 * scale : 0),
                    cardRect.Left + padding - 4 * scale + tw + pad * 2,
                    cardRect.Top + 14 * scale + (!string.IsNullOrWhiteSpace(card.Badge) ? 26 * scale : 0) + tagFont.Size + vpad * 2
                );
                canvas.DrawRoundRect(r, 7 * scale, 7 * scale, tagBg);
                canvas.DrawText(text, r.Left + pad, r.Bottom - vpad - 1.5f, tagFont, tagPaint);
            }
        }
    }

    // ── 内部工具 ────────────────────────────────────────────────────────────

    /// <summary>
    /// 释放卡片图片解析使用的缓存字典，
    /// 视频渲染流水线结束后应当调用。
    /// </summary>
    public static void ClearImageCache()
    {
        // Each image is disposed with exceptions swallowed, so one failure does not stop the rest;
        // after clearing, the next Draw reloads images from disk or the resolver.
        foreach (var img in ImageCache.Values)
        {
            try { img?.Dispose(); }
            catch { }
        }
        ImageCache.Clear();
    }

    /// <summary>
    /// The cache key is the image path when present, otherwise the URL. Loading tries the local
    /// file first, then the caller's resolver.
    /// </summary>
    private static SKImage? ResolveCardImage(
        CreationCardItem card,
        Func<string, SKImage?>? imageResolver)
    {
        // 优先使用本地文件路径
        string? cacheKey = !string.IsNullOrWhiteSpace(card.ImagePath) ? card.ImagePath
                         : !string.IsNullOrWhiteSpace(card.ImageUrl)  ? card.ImageUrl
                         : null;
        if (cacheKey == null) return null;

        // A cached null is returned as well, so missing images are not looked up again.
        if (ImageCache.TryGetValue(cacheKey, out var cached)) return cached;

        SKImage? img = null;

        // 尝试从本地文件加载
        try
        {
            if (!string.IsNullOrWhiteSpace(card.ImagePath) && File.Exists(card.ImagePath))
                img = SKImage.FromEncodedData(SKData.Create(card.ImagePath));
        }
        catch { /* 忽略解码失败 */ }

        // 从 URL 解析（委托给调用方提供的加载器）；本地路径解析不到时再按 URL 解析
        if (img == null && imageResolver != null)
        {
            // The resolver first receives the cache key, which may be a local path. If that yields
            // nothing and a different URL exists, it gets the URL.
            try { img = imageResolver(cacheKey) ?? (!string.IsNullOrWhiteSpace(card.ImageUrl) && card.ImageUrl != cacheKey ? imageResolver(card.ImageUrl) : null); }
            catch { /* 忽略 */ }
        }

        // The result is stored even when null; see the ImageCache note.
        ImageCache[cacheKey] = img;
        return img;
    }

    /// <summary>与 Android <c>cropImageToFill()</c> 中心裁剪一致。</summary>
    private static SKRect AspectFill(SKImage image, SKRect dest)
    {
        // Uses the larger scale so the image covers the whole card, centered and cropped by the
        // caller's clip. A 400x200 image on a 330x422 card scales by 2.11 to 844x422, with left
        // offset -257.
        float scaleX = dest.Width  / image.Width;
        float scaleY = dest.Height / image.Height;
        float scale  = Math.Max(scaleX, scaleY);
        float w = image.Width  * scale;
        float h = image.Height * scale;
        float left = dest.Left + (dest.Width  - w) / 2f;
        float top = dest.Top  + (dest.Height - h) / 2f;
        return new SKRect(left, top, left + w, top + h);
    }

    /// <summary>
    /// Greedy per-character wrapping, measuring each growing prefix. A line breaks when adding the
    /// next character would exceed maxWidth, and text past maxLines is dropped with no ellipsis.
    /// </summary>
    private static List<string> WrapText(string text, SKFont font, float maxWidth, int maxLines)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text)) return lines;

        string current = string.Empty;
        foreach (char ch in text)
        {
            string next = current + ch;
            float w = font.MeasureText(next, null);
            // The length check puts at least one character on each line, even one wider than
            // maxWidth, so wrapping always advances.
            if (w > maxWidth && current.Length > 0)
            {
                lines.Add(current);
                // Once maxLines lines are full the loop stops, and the condition below keeps the
                // leftover fragment from being added.
                if (lines.Count >= maxLines) break;
                current = ch.ToString();
            }
            else
            {
                current = next;
            }
        }
        if (current.Length > 0 && lines.Count < maxLines) lines.Add(current);
        return lines;
    }
}
