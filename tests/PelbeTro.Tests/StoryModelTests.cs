/*
 * Checks the storyboard model. StoryDirector lays scenes out in frames and gives per-frame
 * progress, and StoryPresets parses and normalises JSON specs. StoryDataText converts scene data
 * to and from text, StoryComposer stretches durations, and StoryPlanner reads a requested count
 * from Chinese text.
 */
using PelbeTro.Core.Story;
using Xunit;

namespace PelbeTro.Tests;

public class StoryModelTests
{
    [Fact]
    public void Director_LaysScenesEndToEndAndFadesAtTheirEdges()
    {
        var spec = new StoryboardSpec
        {
            Fps = 10,
            Scenes = [new StorySceneSpec { Kind = "title", Seconds = 2 }, new StorySceneSpec { Kind = "stat", Seconds = 3.04 }]
        };
        var director = new StoryDirector(spec);

        // At 10 fps, 2 s gives 20 frames and 3.04 s gives 30.4, kept as 30, for 50 frames and 5.0
        // s in total.
        Assert.Equal(50, director.TotalFrames);
        Assert.Equal(5.0, director.TotalSeconds, 6);
        var (first, second) = (director.Segments[0], director.Segments[1]);
        Assert.Equal((0, 20, 20, 30), (first.StartFrame, first.FrameCount, second.StartFrame, second.FrameCount));
        Assert.Same(first, director.Locate(19));
        Assert.Same(second, director.Locate(20));
        // Frame 50 is one past the last frame, so Locate finds no segment.
        Assert.Null(director.Locate(50));
        Assert.Equal(2000, director.StartMsOf(second));

        Assert.Equal(0, director.LocalT(second, 20), 6);
        // LocalT runs from 0 on a segment's first frame to 1 on its last, which is frame 49 here
        // after 29 steps.
        Assert.Equal(1, director.LocalT(second, 49), 6);
        // Fades take 0.4 s = 4 frames at each end of a segment.
        Assert.Equal(0.25, director.EnterProgress(second, 20), 6);
        // Frame 20 is the first of the four entering fade frames and gives 0.25, and frame 23
        // completes the fade.
        Assert.Equal(1, director.EnterProgress(second, 23), 6);
        Assert.Equal(0, director.ExitProgress(second, 45), 6);
        // The exit fade has not started at frame 45, and it reaches 0.75 on the last frame, 49.
        Assert.Equal(0.75, director.ExitProgress(second, 49), 6);
    }

    [Fact]
    public void UnsetSeconds_FallBackToTheStylesSuggestedLength()
    {
        var scene = new StorySceneSpec { Kind = "c-wire" };

        // With Seconds unset, the scene takes the catalog default for its kind, and the storyboard
        // total follows it.
        Assert.Equal(SceneStyleCatalog.DefaultSecondsOf("c-wire"), scene.EffectiveSeconds);
        Assert.Equal(scene.EffectiveSeconds, new StoryboardSpec { Scenes = [scene] }.TotalSeconds);
    }

    [Fact]
    public void Normalize_FillsDefaultsEvenSizeAndEmptyLists()
    {
        var spec = StoryPresets.TryParse("""
            {"Title":null,"Style":"","Width":721,"Height":0,"Fps":0,"BitRate":0,
             "Scenes":[null,{"Kind":" ","Points":null,"Series":[{"Name":"a","Values":null}]}]}
            """)!;

        // Width 721 is rounded down to an even 720, and the null, empty or zero fields take the
        // defaults shown.
        Assert.Equal(("", "night-tech", 720, 1080, 30), (spec.Title, spec.Style, spec.Width, spec.Height, spec.Fps));
        Assert.True(spec.BitRate > 0);
        // The null scene is dropped, the blank Kind becomes title, and null lists become empty
        // ones.
        var scene = Assert.Single(spec.Scenes);
        Assert.Equal("title", scene.Kind);
        Assert.Empty(scene.Points);
        Assert.Empty(scene.Series[0].Values);
    }

    [Fact]
    public void Presets_SurviveJsonRoundTrip()
    {
        var spec = StoryPresets.Create("ai-landscape");

        var back = StoryPresets.TryParse(StoryPresets.ToJson(spec))!;

        // The preset's JSON matches the JSON of its parsed copy, so no field is lost or changed on
        // the way through.
        Assert.Equal(StoryPresets.ToJson(spec), StoryPresets.ToJson(back));
        Assert.Equal(28.6, back.Scenes[1].Points[0].Value);
        Assert.Equal(1610, back.Scenes[2].Series[0].Values[^1]);
    }

    [Fact]
    public void DataText_RoundTripsPointsAndSeries()
    {
        var points = new StorySceneSpec { Kind = "c-wire", Points = [new("华东", 32.6), new("华南", 24.1)] };
        var series = new StorySceneSpec
        {
            Kind = "l-mountain", Years = ["2024", "2025"],
            Series = [new("营收", [960, 1180]), new("利润", [146, 181.5])]
        };

        foreach (var scene in new[] { points, series })
        {
            var text = StoryDataText.Format(scene);
            var copy = new StorySceneSpec { Kind = scene.Kind };
            // Parsing the formatted text into a bare scene of the same kind, then formatting
            // again, gives identical text.
            Assert.True(StoryDataText.TryParse(copy, text));
            Assert.Equal(text, StoryDataText.Format(copy));
        }
        // Points are written one per line as name, comma, value, joined with Environment.NewLine.
        Assert.Equal("华东,32.6" + Environment.NewLine + "华南,24.1", StoryDataText.Format(points));
        Assert.NotEmpty(StoryDataText.Hint("c-wire"));
    }

    [Theory]
    [InlineData("c-wire", "华东,abc")]
    [InlineData("c-wire", "华东")]
    [InlineData("c-wire", "  ")]
    [InlineData("l-mountain", "年份,营收\n2024,960,1")]
    [InlineData("t-hero", "华东,1")]
    public void DataText_RefusesBadTextAndKeepsTheScene(string kind, string text)
    {
        var scene = new StorySceneSpec { Kind = kind, Points = [new("原有", 1)], Years = ["2020"] };

        // Each bad input fails and leaves the scene's earlier points and years untouched: a
        // non-numeric value, a missing value, blank text, a row with an extra column, and text for
        // a t-hero scene.
        Assert.False(StoryDataText.TryParse(scene, text));
        Assert.Equal("原有", Assert.Single(scene.Points).Name);
        Assert.Equal("2020", Assert.Single(scene.Years));
    }

    [Fact]
    public void Rebalance_StretchesFewScenesToALongFilm()
    {
        var spec = new StoryboardSpec { Scenes = Enumerable.Range(0, 12).Select(_ => new StorySceneSpec { Kind = "c-wire" }).ToList() };

        // Twelve scenes at their default length are stretched so the total comes to 300 s, checked
        // to one decimal place.
        StoryComposer.Rebalance(spec, 300);

        Assert.Equal(300, spec.TotalSeconds, 1);
    }

    [Fact]
    public void ParseRequestedCount_ReadsCountsButNotTheArticleOneGe()
    {
        // 一个 used as an article is not a count, so the result is null, while 三个 reads as 3.
        Assert.Null(StoryPlanner.ParseRequestedCount("这是一个越来越大的市场"));
        Assert.Equal(3, StoryPlanner.ParseRequestedCount("三个城市的对比"));
    }
}
