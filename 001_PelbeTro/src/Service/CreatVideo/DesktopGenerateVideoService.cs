/*
 * One-click generation for the create page and the agent: builds a VideoScene from the view model
 * and saved settings, renders every frame through VideoRenderPipeline into an ffmpeg encoder,
 * then lays the voice cues and the selected background music into one track and muxes it under
 * the video. Pause goes through GenerationControlHub's gate; cancel comes from the token or from
 * Appsetting.IsCanncelGenerateVideo, and deletes what was written. Returns the finished file.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Maui.Storage;
using PelbeTro.Rendering;
using PelbeTro.Service.VideoRender;
using PelbeTro.ViewModels;

namespace PelbeTro.Service.CreatVideo;

public sealed class DesktopGenerateVideoService
{
    /// <summary>画面渲染占总进度的比例，其余给音轨合成与混流。</summary>
    private const double FrameShare = 0.9;

    public async Task<string?> GenerateVideoAsync(CreatVideoViewModel viewModel, IProgress<double>? progress,
                                                  CancellationToken cancellationToken)
    {
        GenerationControlHub.BeginNewSession();
        VideoRenderOutcome.Reset();
        // The global cancel flag (set by the page or the agent view) cancels the same token the
        // pipeline watches.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var flagWatch = new Timer(_ =>
        {
            if (Appsetting.IsCanncelGenerateVideo)
            {
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
            }
        }, null, 100, 100);
        var token = cts.Token;
        string? videoPath = null;
        try
        {
            var options = VideoRenderOptions.FromAppsetting();
            var scene = await VideoSceneFactory.CreateAsync(viewModel, options, DesktopVideoImageResolver.Resolve, token)
                .ConfigureAwait(false);

            var dir = RenderOutputDirectory.Resolve();
            videoPath = Path.Combine(dir, $"video_{DateTime.Now:yyyyMMddHHmmssfff}.mp4");
            var output = videoPath;
            var pipeline = new VideoRenderPipeline(
                scene,
                o => new FfmpegVideoEncoder(output, o.Width, o.Height, o.Fps, o.BitRate, o.KeyFrameIntervalSeconds),
                DesktopVideoImageResolver.Resolve,
                msg => Debug.WriteLine("[generate] " + msg));
            var frameProgress = progress is null ? null : new Progress<double>(p => progress.Report(p * FrameShare));
            var result = await Task.Run(() => pipeline.Run(frameProgress, token), token).ConfigureAwait(false);
            VideoRenderOutcome.SetTitleGeometry(result.TitleCenterYRatio, result.TitleHeightRatio);

            token.ThrowIfCancellationRequested();
            progress?.Report(FrameShare);

            var finalPath = result.VideoPath;
            try
            {
                var muxed = await ComposeAudioAsync(result, token).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(muxed))
                {
                    TryDelete(result.VideoPath);
                    finalPath = muxed;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // 音轨失败时交付无声成片
                Debug.WriteLine("[generate] 音频合成失败（输出无音轨成片）：" + ex.Message);
            }

            token.ThrowIfCancellationRequested();
            progress?.Report(1);
            return finalPath;
        }
        catch (OperationCanceledException)
        {
            TryDelete(videoPath);
            throw;
        }
        finally
        {
            GenerationControlHub.EndSession();
        }
    }

    /// <summary>
    /// Voice cues whose clips exist and the chosen music make one track of the video's length,
    /// muxed under the video; null when there is nothing to hear or the mux failed.
    /// </summary>
    private static async Task<string?> ComposeAudioAsync(VideoRenderResult result, CancellationToken token)
    {
        var cues = result.VoiceCues
            .Where(c => !string.IsNullOrWhiteSpace(c.VoicePath) && File.Exists(c.VoicePath))
            .ToList();
        var bgm = Preferences.Get("SelectedMusicPath", null) ?? Preferences.Get("CurrentMusicPath", null);
        if (string.IsNullOrWhiteSpace(bgm) || !File.Exists(bgm)) bgm = null;
        if (cues.Count == 0 && bgm is null) return null;

        var totalMs = result.Options.EffectiveAudioDurationMs;
        IAudioTimelineComposer composer = new WindowsAudioTimelineComposer();
        string? voicePath = cues.Count > 0
            ? await composer.ComposeTimelineAudioAsync(cues, totalMs).ConfigureAwait(false)
            : null;
        token.ThrowIfCancellationRequested();

        var audioPath = bgm is null
            ? voicePath
            : await composer.MixVoiceAndBgmAsync(voicePath ?? string.Empty, bgm, totalMs,
                result.Options.BgmGain, result.Options.VoiceGain).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(audioPath)) return null;

        return await FfmpegMuxer.MergeAsync(result.VideoPath, audioPath, result.Options.TotalDurationMs).ConfigureAwait(false);
    }

    private static void TryDelete(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}
