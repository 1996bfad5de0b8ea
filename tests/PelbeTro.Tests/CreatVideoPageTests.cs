/*
 * Exercises the create page's view model and helpers without showing the page. It covers chart
 * chips built from saved series data, a snow background drawn by the Skia frame composer, and
 * narration clips from SeriesVoiceAnnouncer and CardVoiceAnnouncer. A recording TTS, registered
 * once in the static constructor, writes silent WAV files and keeps every text it was asked to
 * speak, so tests can count syntheses and check their texts.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using NAudio.Wave;
using Newtonsoft.Json;
using PelbeTro.Models;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Rendering;
using PelbeTro.Service.Audio;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.TimeSeries;
using PelbeTro.Service.VideoRender;
using PelbeTro.ViewModels;
using SkiaSharp;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>The create page's jobs beneath the screen: chart chips, effects and narration clips.</summary>
[Collection("CreatVideo")]
public class CreatVideoPageTests
{
    [Fact]
    public void PieChip_AfterThePageStart_BuildsOneSlicePerItem()
    {
        // The asserts expect this kit data to hold 甲, 乙 and 丙, in that order, for the pie.
        CreatVideoKit.Series("bar");
        var vm = new CreatVideoViewModel();
        // As the page's constructor: the empty chart, then the saved data; then the pie chip.
        vm.IniLiveCharts();
        vm.TryRestoreLocalSeriesData();
        vm.SwitchCharts("pie");

        Assert.True(vm.IsPieVisible);
        Assert.False(vm.IsCartesianVisible);
        Assert.Equal(new[] { "甲", "乙", "丙" }, vm.PieSeries.Select(s => s.Name));
    }

    [Fact]
    public async Task SnowEffect_DrawsParticlesAndTheLogoOnThePreview()
    {
        CreatVideoKit.SmallVideo(4);
        CreatVideoKit.Series("bar");
        // The effect is stored as serialized JSON under this key, and removed in finally so other
        // tests render without it.
        Preferences.Set("SelectedBackgroundEffect", JsonConvert.SerializeObject(new BackgroundEffectModel { Type = EffectType.Snow }));
        try
        {
            var options = VideoRenderOptions.FromAppsetting();
            var scene = await VideoSceneFactory.CreateAsync(new CreatVideoViewModel(), options, DesktopVideoImageResolver.Resolve, CancellationToken.None);
            using var composer = new SkiaVideoFrameComposer(scene, DesktopVideoImageResolver.Resolve);
            using var bmp = new SKBitmap(options.Width, options.Height);
            using var canvas = new SKCanvas(bmp);
            composer.RenderFrame(0, canvas);

            Assert.NotNull(scene.WatermarkLogo);
            // The placeholder particle image is one plain colour.
            Assert.True(CreatVideoKit.PixelsOf(bmp, new SKColor(0x8E, 0xC5, 0xFF)) > 50);
        }
        finally
        {
            Preferences.Remove("SelectedBackgroundEffect");
        }
    }

    /// <summary>The announcers keep the first TTS they resolve, so the tests share this one.</summary>
    private static readonly RecordingTts Tts = new();

    /// <summary>
    /// Registered in the static constructor, so it is in place before any test in the class asks
    /// for a TTS.
    /// </summary>
    static CreatVideoPageTests() => DependencyService.Register<ITtsService>(Tts);

    /// <summary>A TTS that writes a short silent WAV and records what it was asked to say.</summary>
    private sealed class RecordingTts : ITtsService
    {
        public readonly List<string> Spoken = new();
        public bool IsAvailable => true;
        public Task<bool> EnsureReadyAsync() => Task.FromResult(true);

        public Task<string?> SynthesizeToWavAsync(string text, string? outputPath)
        {
            Spoken.Add(text);
            // 3200 zero bytes at 16 kHz, 16-bit mono are 1600 samples, or 0.1 s of silence.
            using (var writer = new WaveFileWriter(outputPath!, new WaveFormat(16000, 16, 1)))
                writer.Write(new byte[3200], 0, 3200);
            return Task.FromResult<string?>(outputPath);
        }
    }

    [Fact]
    public async Task EditedNarration_IsSpokenAgainOnlyAfterItsClipsAreDropped()
    {
        var tts = Tts;
        var dataset = new TimeSeriesDataset { Topic = "播报", Unit = "亿" };
        for (int year = 2000; year <= 2001; year++)
            dataset.Frames.Add(new TimeSeriesFrame { Year = year, Items = { new TimeSeriesPoint { Name = "甲", Value = 3 } } });
        // One style for 甲 covers both frames; its {year} placeholder is filled per year, giving
        // two clips.
        var style = dataset.GetOrCreateStyle("甲");
        style.VoiceText = "旧文案{year}";
        var card = new CreationCardItem { Title = "卡", VoiceText = "旧卡片" };

        // The returned counts are clips newly synthesized: one per year for the series and one for
        // the card.
        Assert.Equal(2, await SeriesVoiceAnnouncer.EnsureClipsAsync(dataset));
        Assert.Equal(1, await CardVoiceAnnouncer.EnsureCardVoicesAsync(new[] { card }));

        // A changed text alone reuses the clips on disk, as the series-style and card dialogs did.
        style.VoiceText = "新文案{year}";
        card.VoiceText = "新卡片";
        Assert.Equal(0, await SeriesVoiceAnnouncer.EnsureClipsAsync(dataset));
        Assert.Equal(0, await CardVoiceAnnouncer.EnsureCardVoicesAsync(new[] { card }));

        // Invalidating drops the stored clips, so the next ensure call speaks the new texts.
        SeriesVoiceAnnouncer.InvalidateClips(style);
        CardVoiceAnnouncer.InvalidateClip(card);
        Assert.Equal(2, await SeriesVoiceAnnouncer.EnsureClipsAsync(dataset));
        Assert.Equal(1, await CardVoiceAnnouncer.EnsureCardVoicesAsync(new[] { card }));
        // TakeLast(3) reads only this test's syntheses, since the shared recorder also holds texts
        // from earlier tests.
        Assert.Equal(new[] { "新文案2000", "新文案2001", "新卡片" }, tts.Spoken.TakeLast(3));
        Assert.All(style.VoiceClips, c => Assert.True(File.Exists(c.Path)));
    }

    [Fact]
    public void BarChip_RemovingABar_TakesItsLabelOffTheChart()
    {
        CreatVideoKit.Series("bar");
        var vm = new CreatVideoViewModel();
        vm.IniLiveCharts();
        vm.TryRestoreLocalSeriesData();
        vm.SwitchCharts("bar");

        vm.RemoveData(0); // bars are ordered by value, so index 0 is 丙 (10)

        Assert.Equal(new[] { "甲", "乙" }, Appsetting.SeriesData.Select(p => p.Name));
        // The labels run from the smallest value up, so with 丙 gone they read 乙 then 甲.
        Assert.Equal(new[] { "乙", "甲" }, vm.YAxes[0].Labels!);
    }

    [Fact]
    public async Task SeriesSharingTheirFirstTwentyCharacters_EachGetTheirOwnClip()
    {
        var dataset = new TimeSeriesDataset { Topic = "播报", Unit = "亿" };
        // Two names that match in their first 20 characters and differ only in the 21st.
        string a = new string('甲', 20) + "一", b = new string('甲', 20) + "二";
        dataset.Frames.Add(new TimeSeriesFrame { Year = 2000, Items = { new TimeSeriesPoint { Name = a, Value = 1 }, new TimeSeriesPoint { Name = b, Value = 2 } } });
        dataset.GetOrCreateStyle(a).VoiceText = "{name}";
        dataset.GetOrCreateStyle(b).VoiceText = "{name}";

        // Two clips, not one, so clips are told apart by more than the first 20 characters of a
        // name.
        Assert.Equal(2, await SeriesVoiceAnnouncer.EnsureClipsAsync(dataset));
    }
}
