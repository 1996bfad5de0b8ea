/*
 * Renders a storyboard spec frame by frame into an encoded video, then can add a narration and
 * background-music track. RenderAsync normalizes the spec, builds a StoryDirector for timing,
 * bakes the background once and loads the watermark once. It then sends every frame through
 * RenderFrame into FfmpegVideoEncoder and finishes the encoder. RenderFrame stamps the baked
 * background, lets the painter registered for the scene's kind draw inside an alpha layer for
 * fades, and then draws the watermark and AI badge. ComposeAudioAsync runs only after encoding, so
 * an audio failure still leaves the silent video as the result, and RenderStill reuses the frame
 * path for one frame with fades off.
 */
using System.Diagnostics;
using Microsoft.Maui.Storage;
using Newtonsoft.Json.Linq;
using PelbeTro.Rendering;
using PelbeTro.Service;
using PelbeTro.Service.Audio;
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>
/// 动态叙事出片：分镜草稿 → 按帧绘制（动效 + 场景转场）→ ffmpeg 编码视频轨 →
/// 语音逐段合成旁白 + 背景音乐 → 混音 → 混流成片。帧循环与视频编码确定性、无依赖；
/// 语音分支是外部 API，任一环节失败都输出无/缺音轨的成片，不影响主产物。
/// </summary>
public sealed class StoryRenderer
{
    public const string AIBadgeText = "AI 生成";

    /// <summary>
    /// Share of the progress range given to frame drawing when audio follows; ComposeAudioAsync
    /// stages fill the remaining 0.2, so stage 0.5 reports 0.8 + 0.5 × 0.2 = 0.9.
    /// </summary>
    private const double FrameProgressShare = 0.8;
    /// <summary>
    /// Replaces settings.BgmGain whenever a narration track was actually produced.
    /// </summary>
    private const float BgmGainUnderNarration = 0.15f;

    /// <summary>
    /// Static lookup from scene kind to painter, built once per process; RenderFrame silently skips
    /// any scene whose Kind has no entry here.
    /// </summary>
    private static readonly Dictionary<string, IScenePainter> Painters = BuildPainters();
    private static readonly SKSamplingOptions HqSampling = new(SKFilterMode.Linear, SKMipmapMode.Linear);

    private static Dictionary<string, IScenePainter> BuildPainters()
    {
        // Keys match case-insensitively, so a Kind of "Bars" finds the bars painter.
        var map = new Dictionary<string, IScenePainter>(StringComparer.OrdinalIgnoreCase)
        {
            ["title"] = new TitleCardScene(),
            ["bars"] = new BarsScene(),
            ["rank"] = new RankScene(),
            ["ridge"] = new RidgeScene(),
            ["stat"] = new StatScene()
        };

        foreach (var descriptor in SceneStyleCatalog.All)
        {
            // Non-legacy catalog styles are added after the fixed entries, so a descriptor whose
            // Id equals a fixed key replaces that painter.
            if (!descriptor.IsLegacy)
            {
                map[descriptor.Id] = new ComposedScene(descriptor);
            }
        }
        return map;
    }

    public static IReadOnlyCollection<string> SupportedKinds => Painters.Keys;

    public async Task<string> RenderAsync(
        StoryboardSpec spec, StoryRenderSettings settings,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        if (spec == null) throw new ArgumentNullException(nameof(spec));
        // Normalize runs before anything is read from the spec, because the director, style, width
        // and height all come from it.
        spec.Normalize();

        var style = StoryStyleLibrary.Get(spec.Style);
        var director = new StoryDirector(spec);
        settings.Log?.Invoke($"分镜：{spec.Scenes.Count} 场 / {director.TotalSeconds:F1}s / {director.TotalFrames} 帧");

        var directory = RenderOutputDirectory.Resolve();
        // The timestamp has one-second resolution, so two renders started in the same second
        // target the same file name.
        var videoPath = Path.Combine(directory, $"story_{DateTime.Now:yyyyMMddHHmmss}.mp4");
        settings.Log?.Invoke("输出：" + videoPath);

        int width = spec.Width;
        int height = spec.Height;

        // Takes the same constructor arguments as RenderStill, so previews and video frames draw
        // from equally built assets.
        using var assets = new StoryAssets(width, height, 260, 20261028u);
        // This one bitmap is redrawn for every frame and handed to the encoder right after
        // RenderFrame, so frames must be encoded in order before the next draw.
        using var frame = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(frame);
        var bounds = new SKRect(0, 0, width, height);

        using var encoder = new FfmpegVideoEncoder(videoPath, width, height, spec.Fps, spec.BitRate, 1);

        // 背景只绘制一次并烘焙到位图，每帧整体上印，
        // 既保住锐度也摊销了常驻层的开销。
        using var background = BakeBackground(width, height, style, assets);

        // 水印 logo 整视频只加载一次，不是每帧重解码。
        using var watermark = Appsetting.VideoWatermarkEnabled ? LoadWatermarkLogo() : null;

        // Decides only the progress split; ComposeAudioAsync can still end up with no audio and
        // return null.
        bool producesAudio = settings.EnableNarration || !string.IsNullOrWhiteSpace(settings.BgmPath);

        var frameShare = producesAudio ? FrameProgressShare : 1.0;
        void ReportFrame(double value) => progress?.Report(value * frameShare);

        var renderTimer = Stopwatch.StartNew();

        try
        {
            for (int i = 0; i < director.TotalFrames; i++)
            {
                // Cancellation is checked once per frame and flows to the outer catch, which
                // deletes the partial video.
                cancellationToken.ThrowIfCancellationRequested();
                RenderFrame(canvas, bounds, director, style, assets, i, background, watermark);
                encoder.EncodeFrame(frame, i);

                // Reports every 15th frame and the last; with 300 frames, progress goes 1/300,
                // 16/300, … 286/300, then 300/300, each scaled by frameShare.
                if (i % 15 == 0 || i == director.TotalFrames - 1)
                {
                    ReportFrame((double)(i + 1) / director.TotalFrames);
                }
            }

            // Time before Finish is drawing time; the difference afterwards is the encoder's
            // finishing time.
            var finishStarted = renderTimer.ElapsedMilliseconds;
            encoder.Finish();

            settings.Log?.Invoke(
                $"画面完成：{director.TotalFrames} 帧 / 绘制 {finishStarted}ms / 收尾 {renderTimer.ElapsedMilliseconds - finishStarted}ms");

            var outputPath = videoPath;

            if (producesAudio)
            {
                // Marks the start of the audio stage at exactly the frame share before stage
                // callbacks add to it.
                progress?.Report(frameShare);
                settings.Log?.Invoke(settings.EnableNarration ? "开始合成旁白与音轨..." : "开始合成背景音乐...");

                try
                {
                    // A null result (no usable audio or no muxed file) keeps the silent video
                    // path.
                    outputPath = await ComposeAudioAsync(spec, director, videoPath, settings, cancellationToken,
                            stage => progress?.Report(frameShare + stage * (1 - frameShare)))
                        .ConfigureAwait(false) ?? videoPath;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the outer catch removes the video; any other
                    // audio error is only logged and the silent video is returned.
                    throw;
                }
                catch (Exception ex)
                {
                    settings.Log?.Invoke("音频合成失败（输出无音轨成片）：" + ex.Message);
                }
            }

            progress?.Report(1);
            settings.Log?.Invoke("出片完成：" + outputPath);
            return outputPath;
        }
        catch
        {
            // Any exception, cancellation included, deletes the encoded video file before
            // rethrowing.
            TryDelete(videoPath);
            throw;
        }
    }

    public SKBitmap RenderStill(StoryboardSpec spec, int sceneIndex, double localT)
        => RenderStill(spec, sceneIndex, localT, spec.Width, spec.Height);

    /// <summary>
    /// The caller owns the returned bitmap and must dispose it; only assets, canvas and background
    /// are disposed here.
    /// </summary>
    public SKBitmap RenderStill(StoryboardSpec spec, int sceneIndex, double localT, int width, int height)
    {
        spec.Normalize();

        var style = StoryStyleLibrary.Get(spec.Style);
        var director = new StoryDirector(spec);

        // An out-of-range scene index falls back to the first scene instead of throwing.
        if (sceneIndex < 0 || sceneIndex >= director.Segments.Count)
        {
            sceneIndex = 0;
        }

        var segment = director.Segments[sceneIndex];
        // localT maps onto the segment's frames; StartFrame 90, FrameCount 61 and localT 0.5 give
        // 90 + round(0.5 × 60) = 120, and localT is not clamped here.
        int frameIndex = segment.StartFrame + (int)Math.Round(localT * Math.Max(0, segment.FrameCount - 1));

        using var assets = new StoryAssets(width, height, 260, 20261028u);
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        var bounds = new SKRect(0, 0, width, height);

        using var background = BakeBackground(width, height, style, assets);
        // skipFade draws the scene at full opacity, and no watermark is passed, so stills carry
        // only the AI badge.
        RenderFrame(canvas, bounds, director, style, assets, frameIndex, background, null, true);
        return bitmap;
    }

    /// <summary>
    /// 把背景一次性烘成位图。走 SaveLayer 离屏合成的场景配色会被
    /// FilterQuality.High 退化成 None，表现为明显的锯齿与发虚；烘焙路径直接绘制位图，
    /// 每帧整体上印。
    /// </summary>
    private static SKImage BakeBackground(int width, int height, StoryStyle style, StoryAssets assets)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        var bounds = new SKRect(0, 0, width, height);
        // Clearing with BgTop first gives every pixel the style's base color before DrawBackground
        // draws over it.
        canvas.Clear(style.BgTop);
        StoryCanvas.DrawBackground(canvas, bounds, style, assets);
        canvas.Flush();
        return SKImage.FromBitmap(bitmap);
    }

    private static void RenderFrame(
        SKCanvas canvas, SKRect bounds, StoryDirector director, StoryStyle style,
        StoryAssets assets, int frame, SKImage background, SKImage? watermark = null, bool skipFade = false)
    {
        // Each frame starts by stamping the baked background; nothing else resets the reused
        // canvas between frames.
        canvas.DrawImage(background, 0, 0);

        var segment = director.Locate(frame);
        if (segment != null && Painters.TryGetValue(segment.Scene.Kind, out var painter))
        {
            double localT = director.LocalT(segment, frame);
            double enter = skipFade ? 1.0 : director.EnterProgress(segment, frame);
            double exit = skipFade ? 0.0 : director.ExitProgress(segment, frame);
            // Fade alpha is enter × (1 − exit); enter 0.5 with exit 0.2 gives 255 × 0.4 = 102, and
            // a result of 0 skips painting entirely.
            byte alpha = (byte)Math.Clamp(255.0 * enter * (1 - exit), 0, 255);

            if (alpha > 0)
            {
                // 场景转场走 SaveLayer 做 alpha 合成；背景已改为烘焙位图单独绘制，
                // 这一层只剩内容，不会再触碰 FilterQuality.High 的退化路径。
                var ctx = new SceneRenderContext(
                    canvas, bounds, segment.Scene, style, assets, localT, segment.Scene.EffectiveSeconds, frame, enter, exit);

                using var paint = new SKPaint { Color = new SKColor(255, 255, 255, alpha) };
                // The layer paint's alpha fades everything the painter draws as one group, so
                // overlapping shapes don't show through each other.
                int layer = canvas.SaveLayer(bounds, paint);
                try
                {
                    painter.Draw(ctx);
                    // Source credits appear only in the first scene and sit inside the same layer,
                    // so they fade with it.
                    if (segment.Index == 0 && ctx.Scene.Sources is { Count: > 0 })
                    {
                        SceneChrome.DrawSources(ctx);
                    }
                }
                finally
                {
                    // Restoring in finally keeps the canvas save stack balanced even if a painter
                    // throws.
                    canvas.RestoreToCount(layer);
                }
            }
        }

        // Watermark and badge are drawn outside the layer at full opacity on every frame,
        // including frames with no matching painter.
        if (watermark != null)
        {
            DrawWatermark(canvas, bounds, assets, watermark);
        }

        DrawAIBadge(canvas, bounds, assets);
    }

    /// <summary>
    /// 出片水印 logo。解析失败返回 null，此时不画水印。
    /// </summary>
    private static SKImage? LoadWatermarkLogo()
    {
        try
        {
            return DesktopVideoImageResolver.Resolve("logo.png");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Nickname comes from the app setting, then NickName or Name under UserInfo in the stored
    /// login JSON, otherwise the anonymous-user label; parse errors fall back to that label too.
    /// </summary>
    private static string ResolveWatermarkNickname()
    {
        if (!string.IsNullOrWhiteSpace(Appsetting.VideoWatermarkNickname))
        {
            return Appsetting.VideoWatermarkNickname;
        }

        try
        {
            var loginInfoJson = Preferences.Get("UserLoginInfo", null, null);
            if (string.IsNullOrWhiteSpace(loginInfoJson)) return "匿名用户";

            var userInfo = JObject.Parse(loginInfoJson)["UserInfo"];
            var nickName = userInfo?.Value<string>("NickName") ?? userInfo?.Value<string>("Name");
            return string.IsNullOrWhiteSpace(nickName) ? "匿名用户" : nickName;
        }
        catch
        {
            return "匿名用户";
        }
    }

    private static void DrawWatermark(SKCanvas canvas, SKRect bounds, StoryAssets assets, SKImage logo)
    {
        // Scale is relative to a 1440-pixel-wide frame with a floor of 0.55; 1920 wide gives s ≈
        // 1.333 and font 24, while 720 wide gives 0.5, raised to 0.55.
        var s = Math.Max(0.55f, bounds.Width / 1440f);
        float fontSize = 18f * s;
        // Resolved on every frame, so setting and preference lookups repeat for each frame drawn.
        var nickName = ResolveWatermarkNickname();

        using var font = new SKFont(assets.CjkTypeface, fontSize);

        float brandWidth = font.MeasureText("星河工作室");
        float nickWidth = string.IsNullOrEmpty(nickName) ? 0 : font.MeasureText(nickName);
        float iconSize = 28f * s;
        float iconGap = 5.5f * s;
        float horizontalPadding = 12f * s;
        float verticalPadding = 6f * s;
        float contentHeight = Math.Max(iconSize, font.Size);
        // Padding on both sides, icon, gap and brand text, plus a second gap and the nickname only
        // when the nickname measured wider than zero.
        float width = horizontalPadding * 2 + iconSize + iconGap + brandWidth
                      + (nickWidth > 0 ? iconGap + nickWidth : 0);
        float badgeHeight = contentHeight + verticalPadding * 2;

        // Right edge is inset from the frame's right side, so the badge grows leftward as text
        // gets longer.
        float right = bounds.Right - 20f * s;
        float top = 16f * s;
        var badge = new SKRect(right - width, top, right, top + badgeHeight);

        using (var bg = new SKPaint { IsAntialias = true, Color = new SKColor(255, 255, 255, 230) })
        {
            canvas.DrawRoundRect(badge, 9.5f * s, 9.5f * s, bg);
        }

        float x = badge.Left + horizontalPadding;
        float centerY = badge.MidY;
        var iconRect = new SKRect(x, centerY - iconSize / 2, x + iconSize, centerY + iconSize / 2);
        canvas.DrawImage(logo, iconRect, HqSampling);
        x += iconSize + iconGap;

        using var inkPaint = new SKPaint { IsAntialias = true, Color = new SKColor(0, 0, 0, 138) };
        // Baseline at center plus 0.36 × font size brings the glyphs near the badge's vertical
        // middle.
        float baseline = centerY + font.Size * 0.36f;
        canvas.DrawText("星河工作室", new SKPoint(x, baseline), font, inkPaint);
        if (nickWidth > 0)
        {
            x += brandWidth + iconGap;
            canvas.DrawText(nickName, new SKPoint(x, baseline), font, inkPaint);
        }
    }

    private static void DrawAIBadge(SKCanvas canvas, SKRect bounds, StoryAssets assets)
    {
        // Uses the same 1440-based scale as the watermark; the badge is centered horizontally and
        // sits just above the bottom edge.
        var s = Math.Max(0.55f, bounds.Width / 1440f);
        float fontSize = 22f * s;

        using var font = new SKFont(assets.CjkTypeface, fontSize);
        float horizontalPadding = 16f * s;
        float verticalPadding = 7f * s;
        float textWidth = font.MeasureText(AIBadgeText);
        float width = textWidth + horizontalPadding * 2;
        float height = fontSize + verticalPadding * 2;
        float centerX = bounds.MidX;
        float bottom = bounds.Bottom - 12f * s;
        var rect = new SKRect(centerX - width / 2, bottom - height, centerX + width / 2, bottom);
        float radius = 8f * s;

        using (var bg = new SKPaint { IsAntialias = true, Color = new SKColor(255, 255, 255, 179) })
        {
            canvas.DrawRoundRect(rect, radius, radius, bg);
        }

        using (var border = new SKPaint
               {
                   IsAntialias = true,
                   Style = SKPaintStyle.Stroke,
                   StrokeWidth = Math.Max(1, s),
                   Color = new SKColor(0, 0, 0, 51)
               })
        {
            canvas.DrawRoundRect(rect, radius, radius, border);
        }

        using var paint = new SKPaint { IsAntialias = true, Color = new SKColor(0, 0, 0, 138) };
        canvas.DrawText(AIBadgeText, new SKPoint(rect.Left + horizontalPadding, rect.MidY + fontSize * 0.36f), font, paint);
    }

    /// <summary>
    /// 音频合成：逐段生成语音道 → 与 BGM 混音 → 混流进视频。
    /// 旁白模式下 BGM 自动压到 0.15，避免背景音乐压住讲解。
    /// 每个环节失败都走降级：无语音 / 无 BGM 都退回原路径继续混流，最坏输出无音轨成片。
    /// </summary>
    private static async Task<string?> ComposeAudioAsync(
        StoryboardSpec spec, StoryDirector director, string videoPath,
        StoryRenderSettings settings, CancellationToken cancellationToken,
        Action<double>? stage = null)
    {
        // Total length in whole milliseconds; 12.3456 s rounds to 12346 ms and bounds both the
        // voice timeline and the mux.
        int totalMs = (int)Math.Round(director.TotalSeconds * 1000);
        var cues = new List<VoiceCue>();

        // 逐镜合成一段语音，每段按场景起点对齐为一个 VoiceCue。
        if (settings.EnableNarration)
        {
            var voice = StoryVoiceCatalog.Get(settings.VoiceId);
            var systemVoices = OneCoreTtsService.Instance.GetChineseVoices();
            bool hasAiVoice = !string.IsNullOrWhiteSpace(voice.AiVoice);

            // With no online voice and no Chinese system voice, waits for the Windows TTS service
            // before deciding whether narration can run.
            if (!hasAiVoice && systemVoices.Count == 0)
            {
                // 本机无中文语音：先确保系统语音可用。
                await WindowsTtsService.Instance.EnsureReadyAsync().ConfigureAwait(false);
            }

            if (hasAiVoice)
            {
                settings.Log?.Invoke("配音音色：" + voice.Display + "（在线 AI 语音，断网自动回落本机音色）");
            }
            else if (systemVoices.Count > 0)
            {
                settings.Log?.Invoke("配音音色：" + voice.Display + "（本机音色）");
            }

            // Narration runs only if some voice source exists; otherwise no cues are made and only
            // BGM can follow.
            if (hasAiVoice || systemVoices.Count > 0 ||
                WindowsTtsService.Instance.IsAvailable)
            {
                var ttsDirectory = Path.Combine(Path.GetTempPath(), "PelbeTro", "story-tts");
                Directory.CreateDirectory(ttsDirectory);

                foreach (var segment in director.Segments)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Narration text wins, Caption is the fallback, and a scene with neither is
                    // skipped.
                    var text = string.IsNullOrWhiteSpace(segment.Scene.Narration)
                        ? segment.Scene.Caption
                        : segment.Scene.Narration;
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    var segmentVoicePath = await StoryVoiceSynthesizer.SynthesizeAsync(
                            text, settings.VoiceId, ttsDirectory, segment.Index).ConfigureAwait(false);
                    // An empty path from synthesis skips just that scene; the rest still get cues.
                    if (string.IsNullOrWhiteSpace(segmentVoicePath)) continue;

                    cues.Add(new VoiceCue
                    {
                        Name = "scene" + segment.Index,
                        VoicePath = segmentVoicePath,
                        StartMs = director.StartMsOf(segment) + 260
                    });

                    // Fills 0 to 0.55 of the audio stage by scene position; with 4 scenes, scene
                    // index 1 reports 0.55 × 2 / 4 = 0.275, and skipped scenes report nothing.
                    int denominator = Math.Max(1, director.Segments.Count);
                    stage?.Invoke(0.55 * (segment.Index + 1) / denominator);
                }

                settings.Log?.Invoke($"旁白：{cues.Count} 段");
            }
        }

        var composer = new WindowsAudioTimelineComposer();

        // With no cues there is no voice track, and the BGM branch gets no narration.
        var voicePath = cues.Count > 0
            ? await composer.ComposeTimelineAudioAsync(cues, totalMs).ConfigureAwait(false)
            : null;
        stage?.Invoke(0.72);

        string? bgmVoicePath = null;
        if (!string.IsNullOrWhiteSpace(settings.BgmPath) && File.Exists(settings.BgmPath))
        {
            // The lowered gain applies only when a voice track exists; otherwise the user's
            // BgmGain is kept.
            float gain = voicePath != null ? BgmGainUnderNarration : settings.BgmGain;
            settings.Log?.Invoke(gain != settings.BgmGain
                ? $"混入 BGM（旁白模式自动压低到 {gain:0.00}）：{Path.GetFileName(settings.BgmPath)}"
                : "混入 BGM：" + Path.GetFileName(settings.BgmPath));

            // With no narration an empty string is passed as the voice path.
            bgmVoicePath = await composer.MixVoiceAndBgmAsync(
                voicePath ?? string.Empty, settings.BgmPath, totalMs, gain, settings.VoiceGain).ConfigureAwait(false);
        }

        // The mixed track is preferred, then voice alone; with neither, null tells the caller to
        // keep the silent video.
        var audioPath = bgmVoicePath ?? voicePath;
        if (string.IsNullOrWhiteSpace(audioPath))
        {
            return null;
        }

        stage?.Invoke(0.85);
        settings.Log?.Invoke("正在把音轨混流进成片...");
        // The muxed path is returned as is; a null here also makes the caller keep the silent
        // video.
        var muxed = await FfmpegMuxer.MergeAsync(videoPath, audioPath, totalMs).ConfigureAwait(false);
        stage?.Invoke(1);
        return muxed;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Errors are swallowed so cleanup never replaces the exception being rethrown.
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }
}
