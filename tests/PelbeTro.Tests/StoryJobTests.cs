using PelbeTro.Core.Story;
using PelbeTro.Service.AI;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>The storyboard screen's jobs, run from the code it calls, against the studio stand-in.</summary>
[Collection("studio")]
public class StoryJobTests(StudioServerFixture studio)
{
    [Fact]
    public async Task FillAsync_FillsEveryScenesDataFromTheModel()
    {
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

        var filled = await StoryPlanner.FillAsync(new AIChatService(), framework);

        Assert.Same(framework, filled);
        Assert.Equal(["沿海", "本县", "省会"], filled!.Scenes[0].Points.Select(p => p.Name));
        Assert.Equal([52.0, 50, 47], filled.Scenes[1].Series[0].Values);
        Assert.Equal(("12.6%", "每年都在走"), (filled.Scenes[2].BigNumber, filled.Scenes[2].Caption));
        Assert.Contains("示意数据", filled.Subtitle);
        Assert.All(filled.Scenes, s => Assert.False(SceneCardItem.NeedsData(s)));
    }
}
