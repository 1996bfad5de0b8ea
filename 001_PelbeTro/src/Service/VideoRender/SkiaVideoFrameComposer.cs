/*
 * Composes one video frame per RenderFrame call, back to front: page color, an optional background
 * picture with opacity, desaturation and a black scrim, then particles, the chart area, the title
 * capsule with the watermark beneath it, the AI badge, and during the intro the quote picture on
 * top. The chart area uses the first available of card scroll, race pie, race bars, year line, or
 * a LiveCharts pie or cartesian chart built for the frame's millisecond time. The chart's top edge
 * comes from MeasureTitleHeight, which repeats DrawTitle's layout arithmetic. Across frames the
 * composer keeps the particle field, a particle image cache and two reusable chart objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LiveChartsCore.Drawing;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace PelbeTro.Service.VideoRender;

/// <summary>
/// Holds one scene and renders any of its frames on demand. When it owns its particle field, frames
/// must be rendered in order, because each call moves the particles forward one frame step.
/// </summary>
public sealed class SkiaVideoFrameComposer : IDisposable
{
    // 更平滑的采样
    private static readonly SKSamplingOptions HqSampling = new(SKFilterMode.Linear, SKMipmapMode.Linear);

    // 标题区尺寸以参考 dp 为单位,绘制时乘以 UiScale。
    private const double TitlePaddingH = 20.0;
    private const double TitlePaddingTop = 14.0;
    private const double TitlePaddingBottom = 12.0;
    private const double CapsuleRadius = 20.0;
    private const double CapsuleMinWidth = 200.0;
    private const double CapsuleMaxWidth = 390.0;
    private const double MainTitleSize = 20.0;
    private const double MainTitleMaxWidth = 280.0;
    private const double SubLabelSize = 11.0;
    private const double SubValueSize = 14.0;
    private const double SubValueMaxWidth = 120.0;
    private const double SubSpacing = 8.0;
    private const double TitleInnerSpacing = 7.0;
    private const double DividerWidth = 46.0;
    private const double DividerHeight = 3.0;
    private const string UnitLabel = "单位";
    private const string SourceLabel = "数据源";
    /// <summary>
    /// Upper bound on wrapped lines for each subtitle value block. Text beyond it ends in an
    /// ellipsis through BuildLines.
    /// </summary>
    private const int MaxSubLines = 2;

    private readonly VideoScene _scene;
    private readonly VideoRenderOptions _options;
    private readonly ChartFrameRenderer _chartRenderer;
    private readonly ParticleField _particles;
    /// <summary>
    /// Keyed by particle image key. Null results are cached too, so a key the resolver cannot
    /// supply is tried only once. Dispose disposes every cached image, so resolver results are
    /// treated as owned by this composer.
    /// </summary>
    private readonly Dictionary<string, SKImage?> _particleImageCache = new();
    /// <summary>
    /// Reused for every frame. Only size, series and axes are reassigned before each GetImage.
    /// </summary>
    private readonly LiveChartsCore.SkiaSharpView.SKCharts.SKCartesianChart _cartesianChart = new();
    private readonly LiveChartsCore.SkiaSharpView.SKCharts.SKPieChart _pieChart = new();
    private readonly SKTypeface _cjkTypeface;
    private readonly Func<string, SKImage?>? _imageResolver;
    /// <summary>
    /// Set on the first watermark draw that has a logo, so the logo's center pixel is read at most
    /// once.
    /// </summary>
    private bool _watermarkDiagLogged;

    private SKImage? _blurredQuote;      // 模糊后的开场引用图
    private SKShader? _capsuleShader;

    public SkiaVideoFrameComposer(VideoScene scene, Func<string, SKImage?>? imageResolver = null, ParticleField? sharedParticles = null)
    {
        _scene = scene;
        _options = scene.Options;
        _imageResolver = imageResolver;
        _chartRenderer = new ChartFrameRenderer(scene.ChartStyle, scene.Options);
        // A shared field lets several composers draw the same particles. Otherwise one is built
        // from the scene's effect, frame size, count, speed and UI scale.
        _particles = sharedParticles ?? ParticleField.Create(scene.ParticleEffect, scene.Options.Width, scene.Options.Height, scene.Options.ParticleCount, scene.Options.ParticleSpeedScale, scene.Options.UiScale);
        // Matching a common CJK character picks an installed typeface that can draw the Chinese
        // title, label and watermark text. The default typeface is the fallback when none matches.
        _cjkTypeface = SKFontManager.Default.MatchCharacter('汉') ?? SKTypeface.Default;
        _cartesianChart.AnimationsSpeed = TimeSpan.Zero;
        // 0 时长动画同样会提交一个粗略的回退插值器。
        // 我们把他们都关掉，让图表逐个渲染每一帧。
        _cartesianChart.EasingFunction = null;
        _cartesianChart.Background = SKColors.Transparent;
        _cartesianChart.DrawMarginFrame = null;
        _pieChart.AnimationsSpeed = TimeSpan.Zero;
        _pieChart.EasingFunction = null;
        _pieChart.Background = SKColors.Transparent;
        // Runs once here so the quote blur is not redone for every frame.
        PrepareQuoteLayers();
    }

    public int FrameCount => _options.TotalFrames;

    /// <summary>最近一次 DrawTitle 中标题白框所在的横向带(整幅宽度)。
    /// 从未绘制时为空矩形(<c>IsEmpty</c> 为 true)。</summary>
    public SKRect TitleBandRect { get; private set; }

    /// <summary>最近一次右下角水印 logo 的绘制矩形。
    /// 从未绘制 ⇒ <see cref="SKRect.IsEmpty"/>.</summary>
    public SKRect WatermarkLogoRect { get; private set; }

    /// <summary>
    /// Color of the watermark logo's center pixel, captured on the first watermark draw. It stays
    /// default if no logo was drawn or its pixels could not be peeked.
    /// </summary>
    public SKColor WatermarkLogoSourceColor { get; private set; }

    /// <summary>
    /// Draw order matters because later layers cover earlier ones: the intro quote sits above
    /// everything and the title sits above the chart. When externalParticles is given, the caller
    /// owns advancing it and the composer's own field is left untouched.
    /// </summary>
    public void RenderFrame(int frameIndex, SKCanvas canvas, ParticleField? externalParticles = null)
    {
        var ms = _options.FrameToMs(frameIndex);
        float width = _options.Width;
        float height = _options.Height;

        canvas.Clear(_scene.PageBackgroundColor);
        if (_scene.BackgroundImage is not null)
        {
            // 背景图按设置的不透明度绘制。
            var backgroundAlpha = (byte)Math.Clamp(_options.BackgroundImageOpacity * 255.0, 0, 255);
            // Example: an opacity of 0.6 gives alpha 153. Values outside 0..1 are clamped to 0 or
            // 255.
            using var backgroundPaint = new SKPaint { Color = SKColors.White.WithAlpha(backgroundAlpha), IsAntialias = true };
            // 背景饱和度:低于 1 时用颜色矩阵去饱和;
            // 1 ⇒ 不创建过滤器。
            var sat = (float)Math.Clamp(Appsetting.BackgroundSaturation, 0.0, 1.0);
            // The matrix blends each channel toward luminance. At sat 0 all three rows become
            // 0.213, 0.715, 0.072, so the picture turns gray. At sat 0.5 each row lies halfway
            // between that gray row and identity. At 1 the matrix would be identity, which is why
            // no filter is built then.
            if (sat < 1f)
            {
                backgroundPaint.ColorFilter = SKColorFilter.CreateColorMatrix(new[]
                {
                    0.213f + 0.787f*sat, 0.715f - 0.715f*sat, 0.072f - 0.072f*sat, 0f, 0f,
                    0.213f - 0.213f*sat, 0.715f + 0.285f*sat, 0.072f - 0.072f*sat, 0f, 0f,
                    0.213f - 0.213f*sat, 0.715f - 0.715f*sat, 0.072f + 0.928f*sat, 0f, 0f,
                    0f, 0f, 0f, 1f, 0f,
                });
            }
            // AspectFill covers the whole frame and crops the picture's overflow evenly on both
            // sides.
            canvas.DrawImage(_scene.BackgroundImage, AspectFill(_scene.BackgroundImage, new SKRect(0, 0, width, height)), HqSampling, backgroundPaint);
            // 背景昏暗层：在背景图片之上按设置的不透明度叠加黑色，压暗背景。
            var backgroundDim = Math.Clamp(Appsetting.BackgroundDimOpacity, 0.0, 1.0);
            // Example: a dim value of 0.4 gives a black layer of alpha 102 over the picture. The
            // scrim only applies when a background picture exists.
            if (backgroundDim > 0)
            {
                using var scrimPaint = new SKPaint { Color = SKColors.Black.WithAlpha((byte)(backgroundDim * 255)), IsAntialias = true };
                canvas.DrawRect(0, 0, width, height, scrimPaint);
            }
        }

        DrawParticles(canvas, frameIndex, externalParticles ?? _particles);
        DrawChart(canvas, ms);
        DrawTitle(canvas, (int)width);
        if (_scene.ShowAIBadge)
        {
            DrawAIBadge(canvas, (int)width, (int)height);
        }
        // Drawn only during the intro window of the timeline. Once ms reaches IntroEndMs, the
        // quote disappears.
        if (_scene.HasIntroQuote && ms < _scene.Timeline.IntroEndMs)
        {
            DrawIntroQuote(canvas, (int)width, (int)height);
        }
        if (externalParticles is null)
        {
            // Advanced after drawing, so frame 0 shows the initial particle positions. At 30 fps
            // each step is about 0.033 seconds. Particle motion ignores frameIndex, so skipping
            // frames or rendering out of order leaves the particles out of step with it.
            _particles.Advance(1.0 / _options.Fps);
        }
    }

    private void DrawParticles(SKCanvas canvas, int frameIndex, ParticleField particles)
    {
        if (particles.IsEmpty)
        {
            return;
        }

        foreach (var particle in particles.Particles)
        {
            // Particles whose image cannot be resolved are skipped rather than drawn as
            // placeholders.
            var image = ResolveParticleImage(particle.ImageKey);
            if (image is null)
            {
                continue;
            }

            var halfSize = (float)(particle.Size / 2.0);
            using var paint = new SKPaint
            {
                Color = SKColors.White.WithAlpha((byte)Math.Clamp(particle.Alpha * 255, 0, 255)),
                IsAntialias = true
            };

            // Translating to the particle position before rotating turns the image about its own
            // center. Save and Restore keep the transform from leaking into the next particle.
            canvas.Save();
            canvas.Translate((float)particle.X, (float)particle.Y);
            canvas.RotateDegrees((float)particle.Rotation);
            canvas.DrawImage(image, new SKRect(-halfSize, -halfSize, halfSize, halfSize), paint);
            canvas.Restore();
        }
    }

    private SKImage? ResolveParticleImage(string key)
    {
        if (_particleImageCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        SKImage? image = null;
        // Resolver exceptions are swallowed and stored as a null entry, so one bad key never
        // breaks a frame.
        try { image = _imageResolver?.Invoke(key); } catch { }
        _particleImageCache[key] = image;
        return image;
    }

    private void DrawChart(SKCanvas canvas, double ms)
    {
        var uiScale = _options.UiScale;

        // Build runs every frame, even when a later branch draws cards, race or year-line views
        // instead of its series.
        var state = _chartRenderer.Build(_scene.Timeline, ms);
        // 图表是一个浮动卡片：顶部让出标题区，右侧保留边距。
        float chartTopInset;
        const float sideMarginFactor = 0.15f;
        float bottomInset;
        // Preview mode uses fixed dp insets. Export mode places the chart top just below the
        // measured title capsule.
        if (Appsetting.PreviewMode)
        {
            chartTopInset = _options.Px(Appsetting.ChartTopInsetPlaybackDp);
            bottomInset = _options.Px(Appsetting.ChartBottomInsetPlaybackDp);
        }
        else
        {
            // The capsule padding is converted to pixels, and the capsule bottom measured by
            // replaying DrawTitle's layout (which already includes the title top inset) is added to it.
            chartTopInset = _options.Px(TitlePaddingTop + TitlePaddingBottom) + MeasureTitleHeight();
            // This value is subtracted from the frame width to set the chart's right edge. A width
            // of 1080 gives max(Px(10), 162) = 162, so the chart ends at x = 918.
            bottomInset = Math.Max(_options.Px(10.0), (float)(_options.Width * sideMarginFactor));
        }
        // 底部安全比例，限定在 0.50–0.98 之间。
        var bottomSafeRatio = (float)Math.Clamp(Appsetting.ChartBottomSafeRatio, 0.50, 0.98);
        // Example: a configured ratio of 1.2 is clamped to 0.98, so on a 1920-tall frame the chart
        // bottom is 1881.6.
        var chartRect = new SKRect(_options.Px(Appsetting.ChartLeftInsetDp), chartTopInset, _options.Width - bottomInset, _options.Height * bottomSafeRatio);
        // A chart rectangle 10 px or smaller in either direction is skipped entirely. This happens
        // when the title is tall or the insets overlap.
        if (chartRect.Height <= 10 || chartRect.Width <= 10) return;

        var isPie = _scene.ChartStyle.ChartType == "pie";
        var chartWidth = (int)Math.Round(chartRect.Width);
        var chartHeight = (int)Math.Round(chartRect.Height);
        // Translate, clip and translate back yield a clip equal to chartRect with its size rounded
        // to whole pixels. The saved count lets each branch restore the canvas before returning.
        var saveCount = canvas.Save();
        canvas.Translate(chartRect.Left, chartRect.Top);
        canvas.ClipRect(new SKRect(0, 0, chartWidth, chartHeight), operation: SKClipOperation.Intersect, antialias: false);
        canvas.Translate(-chartRect.Left, -chartRect.Top);
        // 卡片滚动优先。

        if (_scene.Cards is { Count: > 0 } cards)
        {
            // Cards take priority over every chart view. Their scroll position follows ms against
            // the whole video duration.
            CardScrollFramePainter.Draw(canvas, chartRect, cards, ms, _options.TotalDurationMs, _options.UiScale, _imageResolver);
            canvas.RestoreToCount(saveCount);
            return;
        }

        // 竞赛数据以饼图几何绘制。
        if (_scene.Race is not null && _scene.PieGeometry)
        {
            // Race data is drawn as a pie when the scene asks for pie geometry. Otherwise the same
            // race state is drawn as bars in the next branch.
            var rf = _scene.Race.StateAt(ms);
            PieFramePainter.Draw(canvas, chartRect, rf, _scene.PieStyle ?? new PiePaintStyle { UiScale = _options.UiScale }, _scene.Race.TopN);
            canvas.RestoreToCount(saveCount);
            return;
        }

        // 竞赛条形图。
        if (_scene.Race is not null)
        {
            var rf = _scene.Race.StateAt(ms);
            RaceFramePainter.Draw(canvas, chartRect, rf, _scene.RaceStyle ?? new RacePaintStyle { UiScale = _options.UiScale }, _scene.Race.TopN);
            canvas.RestoreToCount(saveCount);
            return;
        }

        // 年份折线几何。
        if (_scene.YearLine is not null)
        {
            var yf = _scene.YearLine.StateAt(ms);
            YearLineFramePainter.Draw(canvas, chartRect, yf, _scene.YearLineStyle ?? new YearLinePaintStyle { UiScale = _options.UiScale });
            canvas.RestoreToCount(saveCount);
            return;
        }

        // With no scene-specific painter, LiveCharts renders the built series off-screen at the
        // rounded chart size. The image is disposed after being drawn at chartRect's top-left.
        if (isPie)
        {
            _pieChart.Width = chartWidth;
            _pieChart.Height = chartHeight;
            _pieChart.Series = state.Series;
            using var image =_pieChart.GetImage();
            canvas.DrawImage(image, chartRect.Left, chartRect.Top);
        }
        else
        {
            _cartesianChart.Width = chartWidth;
            _cartesianChart.Height = chartHeight;
            _cartesianChart.Series = state.Series;
            // Axes apply only to the cartesian chart; the pie chart takes series alone.
            _cartesianChart.XAxes = state.XAxes;
            _cartesianChart.YAxes = state.YAxes;
            using var image =_cartesianChart.GetImage();
            canvas.DrawImage(image, chartRect.Left, chartRect.Top);
        }
        canvas.RestoreToCount(saveCount);
    }

    /// <summary>
    /// Computes the subtitle block under the divider. Both blocks start at InnerLeft, with the unit
    /// block above the source block, and each value column takes the capsule's inner width minus
    /// its own label.
    /// </summary>
    private SubtitleLayout MeasureSubtitle(float capsuleWidth, float centerX, float mainWidth, float scale,
        SKFont subValueFont, SKFont subLabelFont)
    {
        var layout = new SubtitleLayout
        {
            UnitLabelW = subLabelFont.MeasureText(UnitLabel),
            SourceLabelW = subLabelFont.MeasureText(SourceLabel),
            Spacing = (float)(SubSpacing * scale),
            LineH = (float)(18.2 * scale),
            CenterGap = (float)(20.0 * scale),
            StackedGap = (float)(6.0 * scale)
        };
        // 胶囊内侧左右各留 20dp。
        layout.InnerLeft = centerX - capsuleWidth / 2f + (float)(TitlePaddingH * scale);
        layout.InnerRight = centerX + capsuleWidth / 2f - (float)(TitlePaddingH * scale);
        layout.LeftGroupX = Math.Max(layout.InnerLeft, centerX - mainWidth / 2f);

        var totalAvailableWidth = layout.InnerRight - layout.InnerLeft;

        var values1 = SplitHardLines(_scene.SubTitle1);   // 每个硬换行一项
        var values2 = SplitSourceLines(_scene.SubTitle2); // 按换行、"、" 或 " / " 拆分

        // 两组上下堆叠：单位标签和数据源标签都以 InnerLeft 为锚点，
        // 各自的值在标签右侧，可用宽度为胶囊内侧剩余宽度。
        layout.Stacked = true;
        // Floors keep a usable column even when labels eat the width. At scale 1 the unit values
        // get at least 60 px and the source values at least 80 px.
        var block1Width = Math.Max(60f * scale, totalAvailableWidth - layout.UnitLabelW - layout.Spacing);
        var block2Width = Math.Max(80f * scale, totalAvailableWidth - layout.SourceLabelW - layout.Spacing);
        layout.UnitLines = BuildLines(values1, subValueFont, block1Width, MaxSubLines);
        // Sources are first split and de-duplicated, then rejoined with 、 into one string, so they
        // flow together instead of taking one line per source.
        layout.SourceLines = BuildLines(JoinSources(values2), subValueFont, block2Width, MaxSubLines);
        layout.UnitWidth = 0f;
        layout.SourceWidth = 0f;
        // BuildLines always returns at least one line per block, so at scale 1 the block height is
        // at least 2 × 18.2 + 6 = 42.4 px.
        layout.BlockH = (layout.UnitLines.Count + layout.SourceLines.Count) * layout.LineH + layout.StackedGap;
        return layout;
    }

    /// <summary>
    /// Replays DrawTitle's measurements without drawing, so DrawChart knows where the capsule ends
    /// before DrawTitle runs. Any change to title spacing in DrawTitle needs the same change here.
    /// </summary>
    private float MeasureTitleHeight()
    {
        var uiScale = _options.UiScale;
        using var mainFont = new SKFont(_cjkTypeface, (float)(MainTitleSize * uiScale), 1, 0) { Embolden = true };
        using var subFont = new SKFont(_cjkTypeface, (float)(SubValueSize * uiScale), 1, 0) { Embolden = true };
        using var labelFont = new SKFont(_cjkTypeface, (float)(SubLabelSize * uiScale), 1, 0);
        var scale = (float)uiScale;
        var mainLines = WrapText(_scene.MainTitle, mainFont, (float)(MainTitleMaxWidth * scale), 2);
        if (mainLines.Count == 0)
        {
            // An empty title still reserves one line of height here.
            mainLines.Add(string.Empty);
        }

        var mainWidth = MaxLineWidth(mainLines, mainFont);
        var mainHeight = (float)(mainLines.Count * MainTitleSize * 1.35 * scale);
        var centerX = _options.Width / 2f;
        // Example at scale 1: a 250 px title gives max(250, 300) + 40 = 340. A 380 px title gives
        // 420, which is clamped to 390.
        var capsuleWidth = Math.Clamp(Math.Max(mainWidth, 300f * scale) + (float)(40 * scale), (float)(CapsuleMinWidth * scale), (float)(CapsuleMaxWidth * scale));
        var layout = MeasureSubtitle(capsuleWidth, centerX, mainWidth, scale, subFont, labelFont);
        var dividerH = (float)(DividerHeight * scale);
        var dividerGap = (float)(26.0 * scale);
        var baseY = (float)(_scene.TitleTopInsetDp + 15.0) * scale;
        var line1Gap = (float)(TitleInnerSpacing * scale);
        // Returns the capsule's bottom in pixels from the frame top: start offset, title lines,
        // subtitle block, divider, the two 7 dp gaps and the 26 dp bottom allowance.
        return baseY + mainHeight + layout.BlockH + dividerH + line1Gap * 2f + dividerGap;
    }

    /// <summary>
    /// Draws the translucent capsule, the centered title lines, the divider and the unit and source
    /// blocks. It then records TitleBandRect and optionally draws the watermark just below.
    /// </summary>
    private void DrawTitle(SKCanvas canvas, int width)
    {
        var uiScale = (float)_options.UiScale;
        var centerX = width / 2f;

        using var mainFont = new SKFont(_cjkTypeface, (float)(MainTitleSize * uiScale), 1, 0)
        {
            Embolden = true
        };

        using var subFont = new SKFont(_cjkTypeface, (float)(SubValueSize * uiScale), 1, 0)
        {
            Embolden = true
        };

        using var labelFont = new SKFont(_cjkTypeface, (float)(SubLabelSize * uiScale), 1, 0);

        var mainLines = WrapText(_scene.MainTitle, mainFont, (float)(MainTitleMaxWidth * uiScale), 2);
        // Here an empty title has no lines and zero width, so the capsule width falls back to the
        // 300 dp floor.
        var mainWidth = mainLines.Count == 0 ? 0f : MaxLineWidth(mainLines, mainFont);
        var mainHeight = (float)(mainLines.Count * MainTitleSize * 1.35 * uiScale);

        var capsuleWidth = Math.Clamp(Math.Max(mainWidth, 300f * uiScale) + (float)(40 * uiScale), (float)(CapsuleMinWidth * uiScale), (float)(CapsuleMaxWidth * uiScale));
        var layout = MeasureSubtitle(capsuleWidth, centerX, mainWidth, uiScale, subFont, labelFont);
        var dividerH = (float)(DividerHeight * uiScale);
        // Example at scale 1 with one title line: 27 + 3 + 42.4 + 14 + 26 = 112.4 px tall.
        var capsuleHeight = mainHeight + dividerH + layout.BlockH + (float)(14.0 * uiScale) + (float)(26.0 * uiScale);

        var left = centerX - capsuleWidth / 2f;
        var top = (float)(_scene.TitleTopInsetDp + 15.0) * uiScale;
        var capsuleRect = new SKRect(left, top, left + capsuleWidth, top + capsuleHeight);

        // Vertical gradient from a darker top to a lighter bottom, both black with partial alpha.
        using (var capsulePaint = new SKPaint { IsAntialias = true, Shader = SKShader.CreateLinearGradient(new SKPoint(capsuleRect.Left, capsuleRect.Top), new SKPoint(capsuleRect.Left, capsuleRect.Bottom), new[] { new SKColor(0, 0, 0, 153), new SKColor(0, 0, 0, 92) }, new float[] { 0f, 1f }, SKShaderTileMode.Clamp) })
        {
            canvas.DrawRoundRect(capsuleRect, (float)(CapsuleRadius * uiScale), (float)(CapsuleRadius * uiScale), capsulePaint);
        }
        // The border width never drops below one pixel at small scales.
        using (var borderPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1f, uiScale), Color = new SKColor(255,255,255,34) })
            canvas.DrawRoundRect(capsuleRect, (float)(CapsuleRadius * uiScale), (float)(CapsuleRadius * uiScale), borderPaint);
        var titleY = top + (float)(14.0 * uiScale);
        using (var mainPaint = new SKPaint { IsAntialias = true, Color = _scene.MainTitleColor })
        {
            foreach (var line in mainLines)
            {
                var w = mainFont.MeasureText(line);
                var baseline = titleY + mainFont.Size * 0.98f;
                canvas.DrawText(line, new SKPoint(centerX - w / 2f, baseline), mainFont, mainPaint);
                // The 27 dp step equals MainTitleSize × 1.35, the per-line height used in
                // mainHeight, so the drawn lines fill exactly the reserved space.
                titleY += (float)(27.0 * uiScale);
            }
        }

        titleY += (float)(TitleInnerSpacing * uiScale);

        // 小分隔线
        using (var dividerPaint = new SKPaint { IsAntialias = true, Color = new SKColor(255,255,255,140) })
        {
            var lw = (float)(DividerWidth * uiScale);
            var lh = dividerH;
            var lrad = lh / 2f;
            canvas.DrawRoundRect(new SKRect(centerX - lw / 2f, titleY, centerX + lw / 2f, titleY + lh), lrad, lrad, dividerPaint);
        }
        // The order is fixed: title lines, a 7 dp gap, the divider, another 7 dp gap, then the
        // subtitle block.
        titleY += dividerH + (float)(TitleInnerSpacing * uiScale);

        var subtitleBlockTop = titleY;

        using (var labelP = new SKPaint { IsAntialias = true, Color = new SKColor(255,255,255,204) })
        using (var v1p = new SKPaint { IsAntialias = true, Color = _scene.SubTitle1Color })
        using (var v2p = new SKPaint { IsAntialias = true, Color = _scene.SubTitle2Color })
        if (layout.Stacked)
        {
            var block1H = layout.UnitLines.Count * layout.LineH;
            // Half a line height plus 0.36 of the font size places the label baseline so the text
            // sits roughly centered on the first line slot.
            var label1Y = subtitleBlockTop + layout.LineH / 2f + labelFont.Size * 0.36f;
            canvas.DrawText(UnitLabel, new SKPoint(layout.InnerLeft, label1Y), labelFont, labelP);
            DrawStackedLines(canvas, layout.UnitLines, subFont, v1p, layout.InnerLeft + layout.UnitLabelW + layout.Spacing, subtitleBlockTop, block1H, layout.LineH);

            // 单位块与数据源块之间隔开 StackedGap。
            var gap = block1H + layout.StackedGap;
            var block2H = layout.SourceLines.Count * layout.LineH;
            // The source label lines up with the first line of the second block, which starts
            // after all unit lines plus StackedGap.
            var label2Y = subtitleBlockTop + gap + layout.LineH / 2f + labelFont.Size * 0.36f;
            canvas.DrawText(SourceLabel, new SKPoint(layout.InnerLeft, label2Y), labelFont, labelP);
            DrawStackedLines(canvas, layout.SourceLines, subFont, v2p, layout.InnerLeft + layout.SourceLabelW + layout.Spacing, subtitleBlockTop + gap, block2H, layout.LineH);
        }
        else
        {
            var label1Y = subtitleBlockTop + (layout.BlockH - layout.UnitLines.Count * layout.LineH) / 2f
                          + layout.LineH / 2f + labelFont.Size * 0.36f;
            canvas.DrawText(UnitLabel, new SKPoint(layout.LeftGroupX, label1Y), labelFont, labelP);
            DrawStackedLines(canvas, layout.UnitLines, subFont, v1p, layout.LeftGroupX + layout.UnitLabelW + layout.Spacing, subtitleBlockTop, layout.BlockH, layout.LineH);

            var v2Left = Math.Max(layout.LeftGroupX + layout.UnitLabelW + layout.Spacing + layout.UnitWidth + layout.CenterGap, layout.InnerRight - layout.SourceLabelW - layout.Spacing - layout.SourceWidth);
            var label2Y = subtitleBlockTop + (layout.BlockH - layout.SourceLines.Count * layout.LineH) / 2f
                          + layout.LineH / 2f + labelFont.Size * 0.36f;
            canvas.DrawText(SourceLabel, new SKPoint(v2Left, label2Y), labelFont, labelP);
            DrawStackedLines(canvas, layout.SourceLines, subFont, v2p, v2Left + layout.SourceLabelW + layout.Spacing, subtitleBlockTop, layout.BlockH, layout.LineH);
        }

        // Spans the full frame width over the capsule's vertical extent and is replaced on every
        // DrawTitle call.
        TitleBandRect = new SKRect(0f, capsuleRect.Top, _options.Width, capsuleRect.Bottom);

        if (_scene.ShowWatermark)
        {
            // Positioned from the capsule rectangle, so it always follows the title's size.
            DrawWatermark(canvas, capsuleRect);
        }
    }

    // 水印：白色圆角底框内依次绘制 logo、品牌名和昵称；
    // 框的右缘与白框右缘对齐，位于白框下方。
    private void DrawWatermark(SKCanvas canvas, SKRect capsuleRect)
    {
        var uiScale = (float)_options.UiScale;
        using var font = new SKFont(_cjkTypeface, (float)(9f * uiScale), 1, 0);
        var brand = "星川图鉴";
        var nick = _scene.WatermarkNickname ?? "";
        var brandW = font.MeasureText(brand);
        var nickW = nick.Length == 0 ? 0f : font.MeasureText(nick);
        var logoSize = 14f * uiScale;
        var hGap = 4f * uiScale;
        var pad = (float)(8.0 * uiScale);
        var padV = (float)(3.0 * uiScale);
        var contentH = Math.Max(logoSize, font.Size);
        // Nickname space and its gap are added only when a nickname is present.
        var watermarkW = pad + logoSize + hGap + brandW + (nickW > 0 ? hGap + nickW : 0) + pad;
        var watermarkH = contentH + padV * 2f;
        var right = capsuleRect.Right - 15f * uiScale + 15f * uiScale;
        // The box is 14 + 2 × 3 = 20 dp tall, with its bottom 25 dp under the capsule, which
        // leaves a 5 dp gap between capsule and watermark. Its right edge lines up with the
        // capsule's.
        var bottom = capsuleRect.Bottom + 25f * uiScale;
        var wmRect = new SKRect(right - watermarkW, bottom - watermarkH, right, bottom);
        using (var watermarkPaint = new SKPaint { IsAntialias = true, Color = new SKColor(255, 255, 255, 230) })
        {
            // 圆角 8dp。
            canvas.DrawRoundRect(wmRect, (float)(8f * uiScale),
                (float)(8f * uiScale), watermarkPaint);
        }
        SKPaint? wmPaint;
        float textY;
        var logoX = wmRect.Left + pad;
        if (_scene.WatermarkLogo is { } logo)
        {
            // logo 拉伸到 logoSize 见方的框中，垂直居中。
            var logoRect = new SKRect(
                logoX, wmRect.MidY - logoSize / 2f,
                logoX + logoSize, wmRect.MidY + logoSize / 2f);
            // Recorded only when a logo is drawn. Without a logo it keeps its previous or empty
            // value.
            WatermarkLogoRect = logoRect;
            canvas.DrawImage(logo, logoRect, HqSampling);
            // 只记录一次 logo 中心像素的颜色。
            if (!_watermarkDiagLogged) {
                // The flag is set before reading, so a failed read is not retried on later frames.
                _watermarkDiagLogged = true;
                try {
                    // PeekPixels gives null when pixels are not directly readable, leaving the
                    // color at its default. Exceptions are swallowed.
                    var lp = _scene.WatermarkLogo.PeekPixels();
                    if (lp is not null) {
                        var c = lp.GetPixelColor(_scene.WatermarkLogo.Width / 2,
                            _scene.WatermarkLogo.Height / 2);
                        WatermarkLogoSourceColor = c;
                    }
                } catch { }
            }
        }

        // The logo slot is skipped even without a logo, so the brand text position never depends
        // on whether a logo exists.
        logoX += logoSize + hGap;
        wmPaint = new SKPaint { IsAntialias = true, Color = new SKColor(0, 0, 0, 138) };
        try
        {
            // Uses the same 0.36 × font size offset as the subtitles, centering the text on the
            // box's vertical middle.
            textY = wmRect.MidY + font.Size * 0.36f;
            canvas.DrawText(brand, new SKPoint(logoX, textY), font, wmPaint);
            logoX += brandW + hGap;
            if (nickW > 0)
            {
                canvas.DrawText(nick, new SKPoint(logoX, textY), font, wmPaint);
            }
        }
        finally
        {
            wmPaint.Dispose();
        }
    }

    // AI 生成标签，位于底部居中，距底边 10dp。
    private void DrawAIBadge(SKCanvas canvas, int width, int height)
    {
        var uiScale = (float)_options.UiScale;
        using var font = new SKFont(_cjkTypeface, (float)(9f * uiScale), 1, 0);
        var text = "AI 生成";
        var textW = font.MeasureText(text);
        var padH = (float)(7f * uiScale);
        var padV = (float)(3f * uiScale);
        var badgeW = textW + padH * 2f;
        var badgeH = font.Size + padV * 2f;   // 字体尺寸 + 上下内边距
        // Centered horizontally on the frame width.
        var left = (width - badgeW) / 2f;
        // At scale 1 the badge is 15 px tall (a 9 px font plus 3 px padding above and below), and
        // its bottom sits 10 px above the frame bottom.
        var top = height - 10f * uiScale - badgeH;
        var rect = new SKRect(left, top, left + badgeW, top + badgeH);

        using (var badgeP = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(255, 255, 255, 179)
        })
        {
            canvas.DrawRoundRect(rect, 6f * uiScale,
                6f * uiScale, badgeP);
        }

        using (var border =new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1f, uiScale),
            Color = new SKColor(0, 0, 0, 51),
        })
        {
            canvas.DrawRoundRect(rect, 6f * uiScale,
                6f * uiScale, border);
        }
        using var txt = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(0, 0, 0, 138),
        };
        canvas.DrawText(text, new SKPoint(rect.Left + padH,
            rect.MidY + font.Size * 0.36f), font, txt);
    }

    // ── 开场引用阶段 ─────────────────────────────────────────

    // 预先模糊开场引用图一次，避免每帧重复模糊。
    private void PrepareQuoteLayers()
    {
        if (_scene.QuoteImage is null)
        {
            return;
        }

        try
        {
            // Sigma scales with UI scale but never goes below 8. Scale 1 gives about 8.57, while
            // scale 0.5 would give 4.29 and is raised to 8.
            var blurSigma = Math.Max(8f, (float)(30.0 * _options.UiScale / 3.5));
            // The surface matches the source size, so blur that spreads past the edges is cut off.
            using var surface = SKSurface.Create(new SKImageInfo(_scene.QuoteImage.Width, _scene.QuoteImage.Height));
            if (surface is null)
            {
                return;
            }

            using var blurPaint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(blurSigma, blurSigma) };
            surface.Canvas.DrawImage(_scene.QuoteImage, 0, 0, blurPaint);
            _blurredQuote = surface.Snapshot();
        }
        catch (Exception)
        {
            // Any failure leaves no blurred layer rather than stopping construction.
            _blurredQuote = null;
        }
    }

    private void DrawIntroQuote(SKCanvas canvas, int width, int height)
    {
        if (_scene.QuoteImage is null)
        {
            return;
        }

        var uiScale = (float)_options.UiScale;
        const double quoteHeight = 440f, quoteCornerRadius = 24f;
        // 开场引用图占满宽度，高 440dp，垂直居中，圆角裁剪。
        var rectHeight = (float)(quoteHeight * uiScale);
        // Example: a height of 1920 at scale 2.5 gives a 1100 px band starting at 410. If the band
        // is taller than the frame, it starts at 0 and runs past the bottom.
        var quoteTop = Math.Max(0f, (height - rectHeight) / 2f);
        var rect = new SKRect(0, quoteTop, width, quoteTop + rectHeight);
        canvas.Save();
        // Clipping to a rounded rectangle gives the picture rounded corners. Restore drops the
        // clip before any later drawing.
        canvas.ClipRoundRect(new SKRoundRect(rect, (float)(quoteCornerRadius * uiScale), (float)(quoteCornerRadius * uiScale)), antialias: true);
        canvas.DrawImage(_scene.QuoteImage, AspectFill(_scene.QuoteImage, rect), HqSampling);
        canvas.Restore();
    }

    /// <summary>
    /// Scales uniformly by the larger ratio so the image covers dest, then centers it. Example:
    /// 1000 × 500 into 1080 × 1920 uses a scale of 3.84, giving 3840 × 1920 at x = −1380.
    /// </summary>
    private static SKRect AspectFill(SKImage image, SKRect dest)
    {
        var scale = Math.Max(dest.Width / image.Width, dest.Height / image.Height);
        var w = image.Width * scale;
        var h = image.Height * scale;
        var x = dest.Left + (dest.Width - w) / 2f;
        var y = dest.Top + (dest.Height - h) / 2f;
        return new SKRect(x, y, x + w, y + h);
    }

    /// <summary>
    /// Greedy per-character wrap: characters are added until the measured width would exceed
    /// maxWidth, and then a new line starts. A line always takes at least one character, so a glyph
    /// wider than maxWidth still gets its own line. Text past maxLines is dropped without a marker,
    /// and null or empty text gives an empty list.
    /// </summary>
    private static List<string> WrapText(string text, SKFont font, float maxWidth, int maxLines)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return lines;
        }

        var builder = string.Empty;
        foreach (var ch in text)
        {
            var next = builder + ch;
            if (font.MeasureText(next) > maxWidth && builder.Length > 0)
            {
                lines.Add(builder);
                if (lines.Count >= maxLines)
                {
                    return lines;
                }

                builder = ch.ToString();
            }
            else
            {
                builder = next;
            }
        }

        if (builder.Length > 0 && lines.Count < maxLines)
        {
            lines.Add(builder);
        }

        return lines;
    }

    private static float MaxLineWidth(List<string> lines, SKFont font)
    {
        float max = 0;
        foreach (var l in lines) max = Math.Max(max, font.MeasureText(l));
        return max;
    }

    // 按硬换行拆分：每行一项，去掉首尾空白并跳过空行。
    private static List<string> SplitHardLines(string text)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return result;
        }

        // 去掉 '\r' 后按 '\n' 拆分。
        foreach (var raw in text.Replace("\r", string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length > 0)
            {
                result.Add(line);
            }
        }

        return result;
    }

    // 数据源按换行、'、' 和 " / " 拆分，去除重复项。
    private static List<string> SplitSourceLines(string text)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return result;
        }

        // Example: "A、B / C\nA" yields A, B, C. "B/C" without spaces stays one entry, because only
        // " / " with surrounding spaces splits.
        foreach (var line in text.Replace("\r", string.Empty).Split(new[] { '\n', '、' }, StringSplitOptions.RemoveEmptyEntries).SelectMany(p => p.Split(new[] { " / " }, StringSplitOptions.RemoveEmptyEntries)))
        {
            var trimmed = line.Trim();
            // Duplicates are matched by exact ordinal text after trimming, so case variants count
            // as different sources.
            if (trimmed.Length > 0 && !result.Contains(trimmed, StringComparer.Ordinal))
            {
                result.Add(trimmed);
            }
        }

        return result;
    }

    private static List<string> JoinSources(List<string> hardLines)
    {
        // 用 "、" 把各数据源拼成一行，再由 BuildLines 按块宽度换行。
        var joined = string.Join("、", hardLines.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Empty or all-blank input gives an empty list, which BuildLines turns into one empty
        // line.
        return joined.Length == 0 ? new List<string>() : new List<string> { joined };
    }

    private static List<string> BuildLines(List<string> hardLines, SKFont font, float maxWidth, int maxLines)
    {
        // 每个硬换行单独换行，超出 maxWidth 时按字符折行，总行数不超过 maxLines。
        var lines = new List<string>();
        if (maxWidth <= 0)
        {
            // 没有可用宽度时，退化为一个字号的宽度。
            maxWidth = font.Size;
        }

        // Total characters across all hard lines, compared with consumed later to detect text cut
        // off by maxLines.
        var originalTotal = 0;
        foreach (var hard in hardLines)
        {
            originalTotal += hard.Length;
        }

        var consumed = 0;
        foreach (var hard in hardLines)
        {
            // Each hard line may only use the lines still left, so earlier lines can crowd out
            // later ones entirely.
            var remaining = maxLines - lines.Count;
            if (remaining <= 0) break;
            var wrapped = WrapText(hard, font, maxWidth, remaining);
            foreach (var line in wrapped)
            {
                lines.Add(line);
                consumed += line.Length;
            }
        }

        // 没有渲染任何内容 (empty input)
        if (lines.Count == 0)
        {
            lines.Add(string.Empty);
        }

        // 有内容未能显示时，在最后一行末尾加省略号。
        if (consumed < originalTotal)
        {
            // Example: three one-line hard lines with maxLines 2 consume only two of them, so the
            // second line gets the ellipsis even though it fit.
            lines[^1] = AppendEllipsis(lines[^1], font, maxWidth);
        }

        return lines;
    }

    // 在行尾追加 "…"；放不下时先截短内容，使整行不超过 maxWidth。
    private static string AppendEllipsis(string text, SKFont font, float maxWidth)
    {
        var candidate = text + "…";
        if (font.MeasureText(candidate) <= maxWidth)
        {
            return candidate;
        }

        var ellipsisWidth = font.MeasureText("…");
        // Example: if "…" measures 10 px and maxWidth is 100, the text is cut to at most 90 px
        // before the ellipsis is added. When maxWidth is below the ellipsis width, the result is
        // the ellipsis alone.
        var truncated = TruncateToWidth(text, font, Math.Max(0f, maxWidth - ellipsisWidth));
        return truncated + "…";
    }

    private static void DrawStackedLines(SKCanvas canvas, List<string> lines, SKFont font,
        SKPaint paint, float x, float blockTop, float blockH, float lineH)
    {
        // Centers the lines vertically inside the block. When blockH equals lines × lineH, as in
        // the stacked layout, the offset is zero.
        var totalTextH = lines.Count * lineH;
        var topY = blockTop + (blockH - totalTextH) / 2f;
        for (var i = 0; i < lines.Count; i++)
        {
            var baseline = topY + i * lineH + lineH / 2f + font.Size * 0.36f;
            canvas.DrawText(lines[i], new SKPoint(x, baseline), font, paint);
        }
    }

    /// <summary>
    /// Keeps the longest prefix, built character by character, that fits maxWidth. It returns an
    /// empty string when even the first character is too wide.
    /// </summary>
    private static string TruncateToWidth(string text, SKFont font, float maxWidth)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        if (font.MeasureText(text) <= maxWidth)
        {
            return text;
        }

        var result = string.Empty;
        foreach (var ch in text)
        {
            if (font.MeasureText(result + ch) > maxWidth)
            {
                break;
            }

            result += ch;
        }

        return result;
    }

    public void Dispose()
    {
        // Releases the cached particle images, the blurred quote and the typeface, so the composer
        // must not render after Dispose.
        _blurredQuote?.Dispose();
        _capsuleShader?.Dispose();
        foreach (var img in _particleImageCache.Values)
        {
            img?.Dispose();
        }

        _particleImageCache.Clear();
        _cjkTypeface.Dispose();
    }

    /// <summary>
    /// Holds MeasureSubtitle's results for DrawTitle: the unit and source lines, each with at least
    /// one entry.
    /// </summary>
    private sealed class SubtitleLayout
    {
        public float UnitWidth;
        public float SourceWidth;
        public bool Stacked;
        public float BlockH;
        public float InnerLeft;
        public float InnerRight;
        public float LeftGroupX;
        public float UnitLabelW;
        public float SourceLabelW;
        public float Spacing;
        public float LineH;
        public float CenterGap;
        public float StackedGap;
        public List<string> UnitLines = new();
        public List<string> SourceLines = new();
    }
}
