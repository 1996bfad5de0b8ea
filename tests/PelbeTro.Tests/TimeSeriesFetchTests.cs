using Microsoft.Maui.Storage;
using PelbeTro.Service.TimeSeries;
using PelbeTro.ViewModels;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>The cross-year fetch screen's view model against the model stand-in.</summary>
[Collection("studio")]
public class TimeSeriesFetchTests(StudioServerFixture studio)
{
    /// <summary>
    /// Replies for one topic's fetch: rigor, roster, the data agent (finds nothing), the
    /// authoritative-source engine (all years), the cross check and the logic review.
    /// </summary>
    internal static void WriteFetchReplies(StudioServerFixture studio, string topic, int startYear, int endYear)
    {
        var names = new[] { "甲矿", "乙矿", "丙矿" };
        // Values depend only on position: (3 - i) * 100 gives 甲矿 300, 乙矿 200 and 丙矿 100.
        string Items(int year) => string.Join(",", names.Select((n, i) => $"{{\"name\":\"{n}\",\"value\":{(3 - i) * 100},\"estimated\":false}}"));
        // The range is inclusive: 2018 to 2020 gives a count of 3 and the years 2018, 2019 and
        // 2020.
        var years = Enumerable.Range(startYear, endYear - startYear + 1).ToList();

        studio.WriteReply("你是数据选题分析助手", "{\"rigor\":\"strict\"}");
        studio.WriteReply("你是数据质量审查专家", "{\"issues\":[]}");
        studio.WriteReply("你是晨帆的「数据取数 Agent」", "本轮没有查到可提交的公开数据。");
        // The roster reply lists the three names with unit and source, and is matched by the topic
        // and year span quoted in the prompt.
        studio.WriteReply($"「{topic}」在 {startYear} 至 {endYear} 年期间，每一年排名前列的条目，输出",
            "{\"names\":[" + string.Join(",", names.Select(n => $"{{\"name\":\"{n}\",\"firstYear\":1990}}")) + "],\"unit\":\"万吨\",\"sources\":[\"测试矿业年鉴\"]}");
        // The source engine's reply covers every year with the same three items and names the
        // source that the saved dataset later reports.
        studio.WriteReply("【条目范围】只给以下条目", "{\"years\":[" + string.Join(",", years.Select(y => $"{{\"year\":{y},\"source\":\"测试矿业年鉴\",\"items\":[{Items(y)}]}}")) + "]}");
        // 第二来源族逐年核对：不带年份的条目数组落到所问的那一年
        studio.WriteReply($"「{topic}」下列每个条目在", "{\"items\":[" + Items(startYear) + "]}");
    }

    private static async Task WaitIdle(TimeSeriesTaskViewModel vm)
    {
        // Polls every 100 ms for at most 600 rounds, about a minute, before asserting the run has
        // ended.
        for (int i = 0; i < 600 && vm.IsRunning; i++) await Task.Delay(100);
        Assert.False(vm.IsRunning);
    }

    [Fact]
    public async Task StartFetch_SavesTheFetchedDataset()
    {
        WriteFetchReplies(studio, "测试矿产产量", 2018, 2020);
        await studio.SignInAsync();
        // Setting the trial month to now and the count to 0 leaves this month's trial unused, so
        // this fetch may run.
        Preferences.Set("TimeSeriesTrialMonth", DateTime.Now.ToString("yyyy-MM"));
        Preferences.Set("TimeSeriesTrialCount", 0);
        var vm = new TimeSeriesTaskViewModel { Topic = "测试矿产产量", StartYear = "2018", EndYear = "2020", TopN = "3" };

        vm.StartFetch();
        // The wait lets the background run start and raise IsRunning, so WaitIdle does not see an
        // idle model before the work begins.
        await Task.Delay(200);
        await WaitIdle(vm);

        Assert.StartsWith("✅", vm.StatusText);
        var dataset = TimeSeriesStore.ListDatasets().First(d => d.Topic == "测试矿产产量");
        Assert.Equal(new[] { 2018, 2019, 2020 }, dataset.Frames.Select(f => f.Year));
        Assert.Equal(300d, dataset.FrameOf(2020)!.Items.Single(i => i.Name == "甲矿").Value);
        Assert.Contains("测试矿业年鉴", dataset.Source);
        Assert.Equal(1, Preferences.Get("TimeSeriesTrialCount", 0));
    }

    [Fact]
    public async Task RigorClassifier_ModelVerdictFirst_ThenKeywords_ThenStrict()
    {
        // The verdict is wrapped in prose and a fenced block, with mixed case and a trailing
        // space, yet is still read as Casual.
        studio.WriteReply("【选题】人口测试甲", "结论：```json\n{\"rigor\":\"Casual \"}\n```");
        studio.WriteReply("【选题】最美测试城市乙", "无法判断");
        studio.WriteReply("【选题】无关键词测试丙", "无法判断");

        Assert.Equal(TopicRigorClassifier.Casual, await TopicRigorClassifier.ClassifyAsync("人口测试甲"));
        Assert.Equal(TopicRigorClassifier.Casual, await TopicRigorClassifier.ClassifyAsync("最美测试城市乙"));
        Assert.Equal(TopicRigorClassifier.Strict, await TopicRigorClassifier.ClassifyAsync("无关键词测试丙"));
    }

    [Fact]
    public async Task StartFetch_RefusesWithoutLoginAndOverTheMonthlyTrial()
    {
        var vm = new TimeSeriesTaskViewModel { Topic = "测试拒绝主题", StartYear = "2018", EndYear = "2020", TopN = "5" };
        int tasksBefore = TimeSeriesStore.ListTasks().Count;
        // 试用次数未用：未登录的那次只能被登录检查拦下
        Preferences.Set("TimeSeriesTrialMonth", DateTime.Now.ToString("yyyy-MM"));
        Preferences.Set("TimeSeriesTrialCount", 0);

        // An empty token makes this start fail the login check; the count staying 0 shows the
        // trial was not spent.
        Appsetting.AccessToken = "";
        vm.StartFetch();
        await Task.Delay(300);
        Assert.Equal(0, Preferences.Get("TimeSeriesTrialCount", 0));

        await studio.SignInAsync();
        // Signed in now, but with the count already at 1 the second start is refused before any
        // task is recorded.
        Preferences.Set("TimeSeriesTrialCount", 1);
        vm.StartFetch();
        await Task.Delay(300);

        Assert.False(vm.IsRunning);
        Assert.Equal(tasksBefore, TimeSeriesStore.ListTasks().Count);
        Assert.Equal(1, Preferences.Get("TimeSeriesTrialCount", 0));
    }
}
