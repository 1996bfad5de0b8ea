/*
 * Checks the timing and data rules behind the year-based charts. It covers how RaceSchedule and
 * YearLineSchedule split a duration budget into an intro, per-year segments and a tail hold, and
 * how Appsetting picks video length and bitrate by chart type. It also covers how TitleDataGuard
 * matches a title to the data, and how TimeSeriesGapFiller finds and repairs gaps. The class is in
 * the CreatVideo collection because it writes the same static Preferences and Appsetting values as
 * the render tests, and xUnit runs one collection's tests one at a time.
 */
using Microsoft.Maui.Storage;
using PelbeTro.Helpers;
using PelbeTro.Models;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.TimeSeries;
using Xunit;

namespace PelbeTro.Tests;

[Collection("CreatVideo")]
public class RenderRulesTests
{
    /// <summary>
    /// Builds one frame per year from from to to inclusive, holding the items the callback returns
    /// for that year. An empty array gives a frame with no items.
    /// </summary>
    private static TimeSeriesDataset Years(int from, int to, Func<int, (string, double)[]> items)
    {
        var dataset = new TimeSeriesDataset();
        for (int y = from; y <= to; y++)
        {
            var frame = new TimeSeriesFrame { Year = y };
            foreach (var (name, value) in items(y)) frame.Items.Add(new TimeSeriesPoint { Name = name, Value = value });
            dataset.Frames.Add(frame);
        }
        return dataset;
    }

    [Fact]
    public void RaceSchedule_SplitsTheBudgetIntoYearSegmentsAndCuesInsideThem()
    {
        // Four years share the 8000 ms left after the 1000 ms intro and 1000 ms tail, which gives
        // 2000 ms per year.
        var race = RaceSchedule.Build(Years(2000, 2003, _ => [("A", 1)]), topN: 10, maxDurationMs: 10000,
            introEndMs: 1000, tailHoldMs: 1000, voiceCueRatio: 0.75);

        Assert.Equal(2000, race.MsPerYear);
        Assert.Equal(10000, race.TotalDurationMs);
        // 5500 ms is 4500 ms past the intro, which is 2.25 segments in, so the third year, 2002.
        Assert.Equal(2002, race.YearAt(5500));
        Assert.Equal(2003, race.YearAt(9900));                 // tail hold stays on the last year
        // A year's cue sits at 75 % of its segment: the 1000 ms intro, plus one full segment, plus
        // 0.75 × 2000.
        Assert.Equal(1000 + 2000 + 1500, race.CueMsFor(2001));
        Assert.True(race.StateAt(500).IsBeforeStart);
    }

    [Fact]
    public void RaceSchedule_PerYearFloorOverBudgetShrinksBackToTheBudget()
    {
        // Ten years at the 1200 ms floor need 12000 ms, plus intro and tail, 14000 ms in all,
        // which is over the 10000 ms budget.
        var race = RaceSchedule.Build(Years(2000, 2009, _ => [("A", 1)]), topN: 10, maxDurationMs: 10000,
            introEndMs: 1000, tailHoldMs: 1000, msPerYearFloor: 1200);

        Assert.Equal(10000, race.TotalDurationMs);
        // The total is held to the budget, and the per-year time comes out as the floor scaled by
        // 8000/14000, about 686 ms.
        Assert.Equal(8000.0 / 14000 * 1200, race.MsPerYear, 6);

        // Sixty years in 20 s need less than the 400 ms default floor; every year still shows.
        var many = RaceSchedule.Build(Years(1960, 2019, _ => [("A", 1)]), topN: 10, maxDurationMs: 20000,
            introEndMs: 1000, tailHoldMs: 1000);
        // Sixty years in 18000 ms get 300 ms each, and 1 ms before the end still lands on the last
        // year.
        Assert.Equal(2019, many.YearAt(19999));
    }

    [Fact]
    public void RaceSchedule_OvertakingSwapsRanksThroughTheTransition()
    {
        var dataset = Years(2000, 2001, y => y == 2000 ? [("A", 10), ("B", 20)] : [("A", 30), ("B", 20)]);
        // With transitionRatio 1.0 the whole segment is transition, and linearMotion moves rank
        // and value in straight lines.
        var race = RaceSchedule.Build(dataset, topN: 10, maxDurationMs: 4000, introEndMs: 0, tailHoldMs: 0,
            transitionRatio: 1.0, linearMotion: true);

        var mid = race.StateAt(race.SegmentStartMs(1) + race.TransitionMs / 2);
        var a = mid.Bars.Single(b => b.Name == "A");
        // In 2000 A trails at rank 1 with 10; in 2001 it leads at rank 0 with 30. Halfway through,
        // that gives rank 0.5 and value 20.
        Assert.Equal(0.5, a.Rank, 6);
        Assert.Equal(20, a.Value, 6);

        var end = race.StateAt(race.SegmentStartMs(1) + race.TransitionMs);
        Assert.Equal(["A", "B"], end.Bars.Select(b => b.Name));
        Assert.Equal(2001, end.Year);
    }

    [Fact]
    public void YearLineSchedule_GrowsOverYearStepsWithAWindowThatFollowsTheTip()
    {
        var line = YearLineSchedule.Build(Years(2000, 2009, y => [("A", y - 1999)]), maxDurationMs: 20000,
            introEndMs: 1000, tailHoldMs: 1000, maxVisibleYears: 6);

        Assert.Equal(2000, line.MsPerYear);                    // 18000 ms over 9 steps
        Assert.Equal(20000, line.TotalDurationMs);
        // Values are year − 1999, so 2000 is 1 and 2009 is 10. Sampling 7.5 steps after the 1000
        // ms intro puts the tip between indexes 7 and 8.
        var state = line.StateAt(1000 + 7.5 * 2000);
        Assert.Equal(2.5, state.WindowStart, 6);               // span 5, tip at 7.5
        Assert.Equal(8.5, state.Series.Single().TipY, 1);      // monotone data: tip between 8 and 9
        Assert.True(line.StateAt(500).IsBeforeStart);
    }

    [Fact]
    public void ApplyDurationForChartType_SetsLengthAndBitrateByChartType()
    {
        // The chart type is read from Preferences, so each case sets it before calling
        // ApplyDurationForChartType.
        Preferences.Set("SwitchChartTypeVal", "race");
        Appsetting.ApplyDurationForChartType(10);
        // Ten years of race give 51 seconds at the race bitrate, and eleven years of year_line
        // below give 45 seconds.
        Assert.Equal((51, Appsetting.RaceVideoBitRate), (Appsetting.VideoDurationSeconds, Appsetting.VideoBitRate));

        Preferences.Set("SwitchChartTypeVal", "year_line");
        Appsetting.ApplyDurationForChartType(11);
        Assert.Equal(45, Appsetting.VideoDurationSeconds);

        Preferences.Set("SwitchChartTypeVal", "card_scroll");
        CreationCardStore.Cards.Clear();
        for (int i = 0; i < 10; i++) CreationCardStore.Cards.Add(new CreationCardItem { Title = "c" + i });
        Appsetting.ApplyDurationForChartType();
        // Called without a year count and with ten cards in the store, card_scroll gets 40 seconds
        // and a bitrate of 12,000,000.
        Assert.Equal((40, 12_000_000), (Appsetting.VideoDurationSeconds, Appsetting.VideoBitRate));
        // The card store is static, so it is cleared here so that later tests do not see these
        // cards.
        CreationCardStore.Cards.Clear();

        Preferences.Set("SwitchChartTypeVal", "race");
        Appsetting.ApplyDurationForChartType(0);               // no years: the normal video
        Assert.Equal((31, Appsetting.NormalVideoBitRate), (Appsetting.VideoDurationSeconds, Appsetting.VideoBitRate));
    }

    /// <summary>
    /// A shared fragment counts as related. A title with only a generic word gets no verdict and so
    /// passes as related.
    /// </summary>
    [Theory]
    [InlineData("2024年中国新能源汽车销量排行", "各国汽车销量", null, true)]  // a shared fragment
    [InlineData("全球手机出货量排行", "各国GDP", "世界各国GDP排名", false)]
    [InlineData("中国", "世界人口", null, true)]                   // only a generic word: no judgement
    [InlineData("GDP growth", "gdp", null, true)]
    public void TitleDataGuard_JudgesWhetherTheTitleMatchesTheData(string title, string topic, string? datasetTitle, bool related)
        => Assert.Equal(related, TitleDataGuard.LooksRelatedToDataset(title, topic, datasetTitle));

    [Fact]
    public void TimeSeriesGapFiller_DetectsMissingYearsAndInnerCategoryGaps()
    {
        var dataset = Years(2018, 2021, y => y switch
        {
            2018 => [("A", 1), ("B", 1)],
            2021 => [("A", 4), ("B", 4)],
            _ => [("A", 2)],
        });
        // 2020 is removed after the dataset is built, so the years jump from 2019 to 2021, and B
        // is also absent in 2019.
        dataset.Frames.RemoveAll(f => f.Year == 2020);

        var report = TimeSeriesGapFiller.Detect(dataset);

        Assert.Equal([2020], report.MissingFrameYears);
        var gap = Assert.Single(report.CategoryGaps);
        // B's gap starts in 2019 and spans two years, counting the missing 2020 frame.
        Assert.Equal(("B", 2019, 2), (gap.Name, gap.Year, gap.SpanYears));
    }

    [Fact]
    public void TimeSeriesGapFiller_CalibratesAPointOrdersOfMagnitudeOff()
    {
        // The values run 100, 120 and then 1 000 000, so the last one is four orders of magnitude
        // off the others.
        var dataset = Years(2000, 2002, y => [("A", y == 2002 ? 1_000_000 : 100 + (y - 2000) * 20)]);

        Assert.Equal(1, TimeSeriesGapFiller.CalibrateMagnitudes(dataset));
        // The one corrected point is changed in place, and 1 000 000 / 10^4 gives 100.
        Assert.Equal(100, dataset.FrameOf(2002)!.Items[0].Value, 6);
    }

    [Fact]
    public void YearLineSchedule_FramesWithoutSeries_GiveEmptyStates()
    {
        var line = YearLineSchedule.Build(Years(2000, 2002, _ => []), maxDurationMs: 20000,
            introEndMs: 1000, tailHoldMs: 1000);

        Assert.True(line.StateAt(500).IsBeforeStart);
        // With no series at all, a time past the intro gives an empty series list rather than
        // failing.
        Assert.Empty(line.StateAt(3000).Series);
    }
}
