/*
 * Runs DesktopGenerateVideoService on small settings from CreatVideoKit and checks each mp4 with
 * ffprobe: size, length, audio track and comment tag. Other tests call GenerationControlHub from
 * inside the progress callback to terminate or pause a render, and one extracts a cover frame with
 * FfmpegMuxer. Sharing the CreatVideo collection makes xUnit run these tests one at a time
 * alongside the page tests.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Maui.Storage;
using PelbeTro.Rendering;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.VideoRender;
using PelbeTro.ViewModels;
using SkiaSharp;
using Xunit;

namespace PelbeTro.Tests;

[Collection("CreatVideo")]
public class CreatVideoGenerateTests
{
    /// <summary>
    /// ffprobe prints key=value lines such as width=240 or TAG:comment=…. Each line is split at the
    /// first '=' only, so values containing '=' stay whole, and an absent comment tag gives an
    /// empty string.
    /// </summary>
    private static (int Width, int Height, double Seconds, bool HasAudio, string Comment) Probe(string video)
    {
        var psi = new ProcessStartInfo("ffprobe")
        {
            RedirectStandardOutput = true,
            ArgumentList = { "-v", "error", "-show_entries", "stream=codec_type,width,height:format=duration:format_tags=comment", "-of", "default=nw=1", video },
        };
        using var p = Process.Start(psi)!;
        var lines = p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('=', 2)).Where(kv => kv.Length == 2).ToList();
        p.WaitForExit();
        // First throws when a key is absent, so a video with no width or duration fails here.
        string Get(string key) => lines.First(kv => kv[0] == key)[1];
        return (int.Parse(Get("width")), int.Parse(Get("height")),
                double.Parse(Get("duration"), CultureInfo.InvariantCulture),
                lines.Any(kv => kv[0] == "codec_type" && kv[1] == "audio"),
                lines.FirstOrDefault(kv => kv[0] == "TAG:comment")?[1] ?? "");
    }

    /// <summary>
    /// Each call builds a new service and view model with only MainTitle set; the chart itself
    /// comes from the global settings the kit wrote beforehand.
    /// </summary>
    private static Task<string?> Generate(IProgress<double>? progress = null)
        => new DesktopGenerateVideoService().GenerateVideoAsync(new CreatVideoViewModel { MainTitle = "测试" }, progress, CancellationToken.None);

    [Theory]
    [InlineData("bar")]
    [InlineData("race")]
    public async Task Generate_WritesAnMp4OfTheSetSizeAndLength(string chartType)
    {
        CreatVideoKit.SmallVideo(2);
        // race is given cross-year data, while bar uses a single series.
        if (chartType == "race") CreatVideoKit.CrossYear(chartType);
        else CreatVideoKit.Series(chartType);

        var video = await Generate();

        Assert.True(File.Exists(video));
        var (w, h, seconds, hasAudio, comment) = Probe(video!);
        Assert.Equal((240, 428), (w, h));
        // SmallVideo(2) sets a two-second video; the range leaves room for the container's
        // duration rounding.
        Assert.InRange(seconds, 1.9, 2.2);
        Assert.False(hasAudio);                                // no music, no voice: no track
        Assert.Contains("\"Label\":\"1\"", comment);           // the implicit AIGC label
        Assert.True(VideoRenderOutcome.HasResult);             // title band for the cover crop
        File.Delete(video!);
    }

    [Fact]
    public async Task Generate_WithMusicSelected_MuxesAnAudioTrackOfTheVideoLength()
    {
        CreatVideoKit.SmallVideo(2);
        CreatVideoKit.Series("bar");
        var music = Path.Combine(Path.GetTempPath(), $"bgm_{Guid.NewGuid():N}.wav");
        // A five-second 440 Hz tone, longer than the video, so the length check shows the track is
        // cut to about two seconds.
        Process.Start("ffmpeg", $"-v error -y -f lavfi -i sine=frequency=440:duration=5 \"{music}\"")!.WaitForExit();
        Preferences.Set("SelectedMusicPath", music);

        var video = await Generate();

        var (_, _, seconds, hasAudio, _) = Probe(video!);
        Assert.True(hasAudio);
        Assert.InRange(seconds, 1.9, 2.2);
        Preferences.Remove("SelectedMusicPath");
        File.Delete(video!);
        File.Delete(music);
    }

    [Fact]
    public async Task Terminate_StopsGenerationAndLeavesNoVideo()
    {
        // 60 seconds gives the render time to send a progress report well before it would finish.
        CreatVideoKit.SmallVideo(60);
        CreatVideoKit.Series("bar");
        var dir = RenderOutputDirectory.Resolve();
        var before = Directory.GetFiles(dir, "video_*.mp4").Length;
        // The page's stop button: the hub's terminate sets the shared cancel flag.
        var progress = new SyncProgress(p => { if (p > 0) GenerationControlHub.Terminate(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Generate(progress));

        Assert.Equal(before, Directory.GetFiles(dir, "video_*.mp4").Length);
        // Cleared so later generations in this collection don't start already cancelled.
        Appsetting.IsCanncelGenerateVideo = false;
    }

    [Fact]
    public async Task Pause_HoldsTheRenderUntilResumed()
    {
        CreatVideoKit.SmallVideo(3);
        CreatVideoKit.Series("bar");
        double last = 0;
        var paused = new TaskCompletionSource();
        var progress = new SyncProgress(p =>
        {
            last = p;
            // Pause is called once, on the first nonzero report; the TaskCompletionSource lets the
            // test wait for that moment.
            if (p > 0 && !paused.Task.IsCompleted) { GenerationControlHub.Pause(); paused.SetResult(); }
        });

        var run = Generate(progress);
        await paused.Task;
        await Task.Delay(300);
        // Any report during the next 300 ms would change last, so equal values show that progress
        // stopped while paused.
        var held = last;
        await Task.Delay(300);

        Assert.Equal(held, last);
        Assert.False(run.IsCompleted);
        GenerationControlHub.Resume();
        var video = await run;
        Assert.True(File.Exists(video));
        File.Delete(video!);
    }

    [Fact]
    public async Task Cover_IsExtractedFromTheGeneratedVideo()
    {
        CreatVideoKit.SmallVideo(2);
        CreatVideoKit.Series("bar");
        var video = await Generate();
        var cover = Path.Combine(Path.GetTempPath(), $"cover_{Guid.NewGuid():N}.png");

        Assert.True(await FfmpegMuxer.ExtractFrameAsync(video!, 1.5, cover));

        using var bmp = SKBitmap.Decode(cover);
        Assert.Equal((240, 428), (bmp.Width, bmp.Height));
        // The first bar (the smallest value, blue) has grown in by 1.5 s; H.264's 4:2:0 round trip
        // brings pure blue back as about (15, 14, 239).
        Assert.True(CreatVideoKit.PixelsOf(bmp, new SKColor(15, 14, 239)) > 20);
        File.Delete(cover);
        File.Delete(video!);
    }

    /// <summary>
    /// Runs the callback on the reporting thread, unlike Progress&lt;T&gt;, which posts it
    /// elsewhere. Pause and Terminate therefore take effect before rendering goes on.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
