using System.Diagnostics;
using System.Globalization;
using Newtonsoft.Json.Linq;
using PelbeTro.Core.Story;
using PelbeTro.Service.AI;
using PelbeTro.Service.Network;
using SkiaSharp;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>The storyboard screen's jobs, run from the code it calls, against the studio stand-in.</summary>
[Collection("studio")]
public class StoryJobTests(StudioServerFixture studio)
{
    [Fact]
    public async Task FillAsync_FillsEveryScenesDataFromTheModel()
    {
        // The reply puts chatter before the JSON, and the second scene has four values for three
        // years, so the test also covers text around the object and surplus values.
        studio.WriteReply("县城人口补全", """
            好的：{"scenes":[
              {"index":0,"heading":"人口流向","caption":"一半去了省会","unit":"%","points":[{"name":"省会","value":21},{"name":"沿海","value":48},{"name":"本县","value":31}]},
              {"index":1,"heading":"十年走势","caption":"常住人口连降","years":["2022","2023","2024"],"series":[{"name":"常住","values":[52,50,47,45]}]},
              {"index":2,"heading":"净流出","caption":"每年都在走","bigNumber":"12.6%","bigLabel":"万人 · 十年净流出"}]}
            """);
        var framework = new StoryboardSpec
        {
            Title = "县城人口补全",
            Scenes =
            [
                new StorySceneSpec { Kind = "c-wire", Topic = "人口去哪儿了" },
                new StorySceneSpec { Kind = "l-mountain", Topic = "常住人口走势" },
                new StorySceneSpec { Kind = "stat", Topic = "净流出" }
            ]
        };

        // FillAsync fills the framework in place, so Assert.Same checks that it returns the object
        // it was given.
        var filled = await StoryPlanner.FillAsync(new AIChatService(), framework);

        Assert.Same(framework, filled);
        // The points arrive as 21, 48 and 31, and the expected order is by value, largest first:
        // 沿海 48, 本县 31, 省会 21.
        Assert.Equal(["沿海", "本县", "省会"], filled!.Scenes[0].Points.Select(p => p.Name));
        // Only as many values as there are years are kept, so the fourth value, 45, is dropped.
        Assert.Equal([52.0, 50, 47], filled.Scenes[1].Series[0].Values);
        Assert.Equal(("12.6%", "每年都在走"), (filled.Scenes[2].BigNumber, filled.Scenes[2].Caption));
        Assert.Contains("示意数据", filled.Subtitle);
        Assert.All(filled.Scenes, s => Assert.False(SceneCardItem.NeedsData(s)));
    }

    [Fact]
    public async Task ComposeAsync_BuildsTheStoryboardFromTheModelsOutlineAndData()
    {
        // The outline's scene lengths are 8 + 7 + 8 + 7 = 30 seconds, which matches the 30 seconds
        // requested.
        studio.WriteReply("设计一条分镜骨架", """
            {"title":"西北风电十年","subtitle":"装机、出力与弃风","scenes":[
             {"kind":"t-hero","seconds":8,"heading":"西北风电十年","caption":"风从戈壁来","narration":"十年间西北风电装机翻了几番。","sources":["国家能源局 · 统计公报 · 2024"]},
             {"kind":"c-wire","seconds":7,"heading":"各省装机","caption":"新疆甘肃领先","narration":"新疆和甘肃的装机最多。"},
             {"kind":"l-mountain","seconds":8,"heading":"装机走势","caption":"一路向上","narration":"装机量连年增长。"},
             {"kind":"t-quote","seconds":7,"heading":"风还在吹","caption":"下一个十年","narration":"下一个十年更值得期待。"}]}
            """);
        // The data reply has items only for indexes 1 and 2, the c-wire and l-mountain scenes; the
        // hero and quote scenes need no data.
        studio.WriteReply("你在给一条数据短片补数据", """
            {"items":[{"index":1,"unit":"万千瓦","points":[{"name":"新疆","value":3200},{"name":"甘肃","value":2600},{"name":"宁夏","value":1500},{"name":"青海","value":1100}]},
             {"index":2,"unit":"万千瓦","years":["2021","2022","2023","2024"],"series":[{"name":"装机","values":[6200,7100,8300,9400]}]}]}
            """);

        var result = await StoryComposer.ComposeAsync(new AIChatService(), "讲讲西北风电", 30, "night-tech");

        Assert.True(result.FromAi, result.Message);
        var spec = result.Spec;
        Assert.Equal(["t-hero", "c-wire", "l-mountain", "t-quote"], spec.Scenes.Select(s => s.Kind));
        Assert.Equal("新疆", spec.Scenes[1].Points[0].Name);
        Assert.Equal(4, spec.Scenes[2].Years.Count);
        Assert.Equal(30, spec.TotalSeconds, 0);
    }

    [Fact]
    public async Task ComposeAsync_FallsBackToTheLocalTemplateWhenTheModelFails()
    {
        // A refusal with no JSON makes the composer fall back to its local template.
        studio.WriteReply("南海渔业这些年的兴衰变化", "抱歉，这个问题我无法回答。");

        var result = await StoryComposer.ComposeAsync(new AIChatService(), "南海渔业这些年的兴衰变化", 30, "");

        Assert.False(result.FromAi);
        // The style passed in is empty, so the expected style is the default "night-tech".
        Assert.Equal("night-tech", result.Spec.Style);
        Assert.True(result.Spec.Scenes.Count >= 2);
        Assert.Equal(30, result.Spec.TotalSeconds, 0);
    }

    [Fact]
    public async Task ResolveAsync_TakesTitleAndCategoryFromTheModel()
    {
        studio.WriteReply("你是数据短视频的运营编辑", """
            {"MainTitle":"县城人口竟然这样流走了","SubTitle1":"万人","SubTitle2":"AI 生成的示意数据",
             "Description":"十年间县城人口持续外流，省会和沿海吸走了大半。","ClassifyId":2,"ClassifyTitle":"人口"}
            """);

        var info = await StoryVideoInfoPlanner.ResolveAsync(new AIChatService(), StoryPresets.Create("county"));

        Assert.True(info.FromAi);
        Assert.Equal(("县城人口竟然这样流走了", 2L, "人口"), (info.MainTitle, info.ClassifyId, info.ClassifyTitle));
        // SubTitle2 is expected to be FallbackSource, whatever the reply's own SubTitle2 says.
        Assert.Equal(StoryVideoInfoPlanner.FallbackSource, info.SubTitle2);
    }

    [Fact]
    public async Task RenderAsync_WritesAnMp4OfTheStoryboardsLengthWithNarration()
    {
        var spec = StoryPresets.Create("ev-market");
        (spec.Width, spec.Height, spec.Fps) = (160, 90, 10);
        spec.Scenes = spec.Scenes.Take(2).ToList();
        // Two scenes of 1.5 seconds give 3 seconds of video, so the duration check allows 2.9 to
        // 3.3 seconds.
        spec.Scenes.ForEach(s => (s.Seconds, s.Narration) = (1.5, "Sales doubled."));
        var log = new List<string>();
        var video = await new StoryRenderer().RenderAsync(spec,
            new StoryRenderSettings { EnableNarration = true, VoiceId = "female-huihui", Log = log.Add });

        var probe = Probe(video);
        // Each narrated scene makes one narration segment, so two scenes log "旁白：2 段".
        Assert.Contains("旁白：2 段", log);
        Assert.Contains("width=160", probe);
        // An audio stream is present only because narration is enabled.
        Assert.Contains("codec_type=audio", probe);
        // [9..] drops the 9 characters of "duration=" and leaves the number, which is parsed
        // invariantly so a comma decimal locale cannot break it.
        var seconds = double.Parse(probe.Split('\n').First(l => l.StartsWith("duration=", StringComparison.Ordinal))[9..], CultureInfo.InvariantCulture);
        Assert.InRange(seconds, 2.9, 3.3);
        File.Delete(video);
    }

    [Fact]
    public async Task PublishAsync_UploadsCoverAndVideoAndReleasesThePost()
    {
        // Publishing needs a signed-in user's token, and the listing call below reuses it.
        var token = (await studio.SignInAsync("13900000051")).AccessToken!;
        var spec = StoryPresets.Create("county");
        (spec.Width, spec.Height, spec.Fps) = (160, 90, 10);
        spec.Scenes = [spec.Scenes[0]];
        spec.Scenes[0].Seconds = 1.5;
        var video = await new StoryRenderer().RenderAsync(spec, new StoryRenderSettings());

        var result = await StoryPublisher.PublishAsync(video, "县城人口去哪儿了", "十年人口流向", "", 2, token, "13900000051");

        Assert.True(result.Ok, result.Message);
        // The title is used as the search keyword, so exactly one post should match it.
        var list = await ApiClient.GetJsonAsync<JObject>("/reportblack/ugc/video/list?page=1&pageSize=10&keyword=" + Uri.EscapeDataString("县城人口去哪儿了"), token);
        var item = Assert.Single(list!["data"]!["items"]!.Children<JObject>());
        Assert.Equal(("十年人口流向", result.CoverUrl, result.VideoUrl), ((string?)item["description"], (string?)item["cover"], (string?)item["url"]));
        using var http = new HttpClient();
        var cover = await http.GetByteArrayAsync(Appsetting.ossUrl + "/" + result.CoverUrl);
        // DecodeBounds reads only the image header, which is enough to check that the cover has
        // the video's 160×90 frame size.
        var info = SKBitmap.DecodeBounds(cover);
        Assert.Equal((160, 90), (info.Width, info.Height));
        File.Delete(video);
    }

    private static string Probe(string video)
    {
        // -of default=nw=1 prints plain key=value lines without section wrappers, which the
        // duration lookup above relies on.
        var psi = new ProcessStartInfo("ffprobe")
        {
            RedirectStandardOutput = true,
            ArgumentList = { "-v", "error", "-show_entries", "stream=codec_type,width:format=duration", "-of", "default=nw=1", video },
        };
        using var p = Process.Start(psi)!;
        // The output is read to the end before WaitForExit, so a full pipe buffer cannot leave
        // ffprobe blocked.
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }
}

public class StoryRenderTests
{
    [Fact]
    public void RenderStill_PaintsEveryKindAtTheSpecsSize()
    {
        var renderer = new StoryRenderer();
        // Shrinks the spec in place and returns it, so every still renders at 192×108.
        StoryboardSpec Small(StoryboardSpec spec)
        {
            (spec.Width, spec.Height) = (192, 108);
            return spec;
        }
        // A scene of an unknown kind serves as the bare background that every real kind is
        // measured against.
        var unknown = SceneStyleSample.For(SceneStyleCatalog.Get("c-wire"));
        unknown.Scenes[0].Kind = "no-such-kind";
        using var bare = renderer.RenderStill(Small(unknown), 0, 0.8);

        foreach (var descriptor in SceneStyleCatalog.All)
        {
            using var still = renderer.RenderStill(Small(SceneStyleSample.For(descriptor)), 0, 0.8);

            Assert.Equal((192, 108), (still.Width, still.Height));
            int changed = 0;
            // Every second pixel in each direction is sampled, 96 × 54 = 5184 points, and more
            // than 100 must differ from the bare still.
            for (int y = 0; y < 108; y += 2)
                for (int x = 0; x < 192; x += 2)
                    if (still.GetPixel(x, y) != bare.GetPixel(x, y)) changed++;
            Assert.True(changed > 100, $"{descriptor.Id}: {changed} pixels differ from the bare background");
        }
    }

    [Fact]
    public void RenderStill_DualColumnsWithAShorterSecondSeries()
    {
        var spec = SceneStyleSample.For(SceneStyleCatalog.Get("c-dual"));
        (spec.Width, spec.Height) = (192, 108);
        var second = spec.Scenes[0].Series[1].Values;
        // The second series loses its last value, so it is one shorter than the first; the test
        // only checks that rendering completes at the right size.
        second.RemoveAt(second.Count - 1);

        using var still = new StoryRenderer().RenderStill(spec, 0, 0.8);

        Assert.Equal((192, 108), (still.Width, still.Height));
    }

    [Fact]
    public void RenderStill_BarListRowsAreNotDrawnBeforeTheirEntry()
    {
        var spec = SceneStyleSample.For(SceneStyleCatalog.Get("r-bars"));
        (spec.Width, spec.Height) = (192, 108);
        var renderer = new StoryRenderer();
        // At time 0 the still with its points must match the still with none, pixel for pixel,
        // which proves no row is drawn before it enters.
        using var start = renderer.RenderStill(spec, 0, 0);
        spec.Scenes[0].Points.Clear();
        using var empty = renderer.RenderStill(spec, 0, 0);

        Assert.Equal(empty.Pixels, start.Pixels);
    }
}
