using System.Collections.ObjectModel;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Maui.Storage;
using PelbeTro.Models;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Rendering;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.TimeSeries;
using PelbeTro.Service.VideoRender;
using PelbeTro.ViewModels;
using SkiaSharp;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>Sets up the create page's inputs (chart type, series, dataset, cards, small video size).</summary>
internal static class CreatVideoKit
{
    // LiveCharts sets itself up on first use and that set-up is not thread-safe: the page's preview
    // always makes that first use on one thread before any multi-threaded render, so do the same.
    static CreatVideoKit()
    {
        using var _ = new LiveChartsCore.SkiaSharpView.SKCharts.SKCartesianChart { Width = 8, Height = 8 }.GetImage();
    }

    public static void SmallVideo(int seconds, int fps = 10)
    {
        Appsetting.VideoWidth = 240;
        Appsetting.VideoHeight = 428;
        Appsetting.VideoFps = fps;
        Appsetting.VideoDurationSeconds = seconds;
        Appsetting.IsCanncelGenerateVideo = false;
        Preferences.Set("ConfirmVideoSet", "{}");
        Preferences.Remove("SelectedMusicPath");
        Preferences.Remove("CurrentMusicPath");
        foreach (var key in new[] { "SelectBackgroundPath", "TakePhotoBackgroundPath", "BackgroundValue" }) Preferences.Remove(key);
    }

    public static void Series(string chartType)
    {
        Preferences.Set("SwitchChartTypeVal", chartType);
        Appsetting.SeriesData = new ObservableCollection<PilotInfo>
        {
            new("甲", 30, new SolidColorPaint(SKColors.Red), ""),
            new("乙", 20, new SolidColorPaint(SKColors.Green), ""),
            new("丙", 10, new SolidColorPaint(SKColors.Blue), ""),
        };
    }

    public static void CrossYear(string chartType)
    {
        Preferences.Set("SwitchChartTypeVal", chartType);
        var dataset = new TimeSeriesDataset { Topic = "测试", Unit = "亿" };
        for (int year = 2000; year <= 2002; year++)
        {
            dataset.Frames.Add(new TimeSeriesFrame
            {
                Year = year,
                Items =
                {
                    new TimeSeriesPoint { Name = "甲", Value = 10 + year - 2000 },
                    new TimeSeriesPoint { Name = "乙", Value = 12 - (year - 2000) * 2 },
                    new TimeSeriesPoint { Name = "丙", Value = 5 },
                }
            });
        }
        TimeSeriesStore.SaveDataset(dataset);
        TimeSeriesStore.SetCurrentDatasetId(dataset.Id);
    }

    public static void Cards(string imagePath)
    {
        Preferences.Set("SwitchChartTypeVal", "card_scroll");
        CreationCardStore.Cards.Clear();
        CreationCardStore.Cards.Add(new CreationCardItem { Title = "卡一", ImagePath = imagePath });
        CreationCardStore.Cards.Add(new CreationCardItem { Title = "卡二", ImagePath = imagePath });
    }

    public static string RedPng()
    {
        var path = Path.Combine(Path.GetTempPath(), $"card_{Guid.NewGuid():N}.png");
        using var bmp = new SKBitmap(32, 32);
        bmp.Erase(SKColors.Red);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>Pixels within a small distance of the given colour.</summary>
    public static int PixelsOf(SKBitmap bmp, SKColor colour)
    {
        int count = 0;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                var c = bmp.GetPixel(x, y);
                if (Math.Abs(c.Red - colour.Red) + Math.Abs(c.Green - colour.Green) + Math.Abs(c.Blue - colour.Blue) < 40) count++;
            }
        return count;
    }
}

[Collection("CreatVideo")]
public class RenderPreviewTests
{
    [Theory]
    [InlineData("bar")]
    [InlineData("line")]
    [InlineData("pie")]
    [InlineData("race")]
    [InlineData("year_pie")]
    [InlineData("year_line")]
    [InlineData("card_scroll")]
    public async Task PreviewFrame_DrawsTheChartOfEachType(string chartType)
    {
        CreatVideoKit.SmallVideo(12);
        string? png = null;
        if (chartType is "race" or "year_pie" or "year_line") CreatVideoKit.CrossYear(chartType);
        else if (chartType == "card_scroll") CreatVideoKit.Cards(png = CreatVideoKit.RedPng());
        else CreatVideoKit.Series(chartType);

        // As the page's preview: options from the settings, a scene from the factory, one frame
        // from the composer.
        var options = VideoRenderOptions.FromAppsetting();
        var vm = new CreatVideoViewModel { MainTitle = "测试标题" };
        var scene = await VideoSceneFactory.CreateAsync(vm, options, DesktopVideoImageResolver.Resolve, CancellationToken.None);
        using var composer = new SkiaVideoFrameComposer(scene, DesktopVideoImageResolver.Resolve);
        using var bmp = new SKBitmap(options.Width, options.Height);
        using var canvas = new SKCanvas(bmp);

        // card_scroll moves its cards across the frame over the video; mid-video they are in view.
        // Every other chart is complete on the last frame.
        composer.RenderFrame(chartType == "card_scroll" ? options.TotalFrames / 2 : options.TotalFrames - 1, canvas);

        // Each series is drawn in its own colour: the series' paints, the race palette for the
        // dataset, the card's picture.
        SKColor[] expected = chartType switch
        {
            "race" or "year_pie" or "year_line" => RaceSchedule.DefaultPalette[..3],
            "card_scroll" => new[] { SKColors.Red },
            _ => new[] { SKColors.Red, SKColors.Green, SKColors.Blue },
        };
        foreach (var colour in expected)
            Assert.True(CreatVideoKit.PixelsOf(bmp, colour) > 20, $"{chartType}: {colour} missing");
        if (png != null) File.Delete(png);
    }

    [Fact]
    public void PieFrame_LabelWiderThanTheChartArea_StillDraws()
    {
        using var bmp = new SKBitmap(200, 200);
        using var canvas = new SKCanvas(bmp);
        var state = new RaceFrameState { Year = 2020, Bars = [new RaceBar { Name = new string('W', 40), Value = 1, Color = SKColors.Red }] };

        PieFramePainter.Draw(canvas, new SKRect(0, 0, 100, 100), state, new PiePaintStyle(), topN: 5);

        Assert.True(CreatVideoKit.PixelsOf(bmp, SKColors.Red) > 20);
    }

    [Fact]
    public async Task Scene_CoverImageThatTimesOut_IsLeftOut()
    {
        CreatVideoKit.SmallVideo(12);
        CreatVideoKit.Series("bar");
        // A host that takes the connection and never answers, so the download runs into its timeout.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        Preferences.Set("ConfirmVideoSet", $$"""{"IsQuotevOpen":true,"VideoCoverUrl":"http://localhost:{{((System.Net.IPEndPoint)silent.LocalEndpoint).Port}}/cover.png"}""");

        var scene = await VideoSceneFactory.CreateAsync(new CreatVideoViewModel(), VideoRenderOptions.FromAppsetting(), DesktopVideoImageResolver.Resolve, CancellationToken.None);

        Assert.Null(scene.QuoteImage);
        silent.Stop();
        Preferences.Set("ConfirmVideoSet", "{}");
    }
}
