/*
 * Pins down the rules for reading model replies. TimeSeriesJsonParser.Parse turns reply text into
 * frames restricted to the requested years, and ParseNameList pulls out a capped, deduplicated
 * roster. TimeSeriesNameGuard drops placeholder names and judges whether a roster lists data
 * sources rather than items.
 */
using PelbeTro.Service.TimeSeries;
using Xunit;

namespace PelbeTro.Tests;

public class TimeSeriesRulesTests
{
    [Fact]
    public void JsonParser_ServiceErrorAndNoJson_FailWithReason()
    {
        // A reply starting with the request-failure prefix fails with that text as its error,
        // while prose without any JSON fails with the fixed message.
        var err = TimeSeriesJsonParser.Parse("请求失败：超时", new[] { 2020 }, "万辆", 5);
        Assert.False(err.Success);
        Assert.StartsWith("请求失败", err.Error);

        var none = TimeSeriesJsonParser.Parse("抱歉，我查不到这些数据。", new[] { 2020 }, "万辆", 5);
        Assert.False(none.Success);
        Assert.Equal("响应里找不到 JSON 结构", none.Error);
    }

    [Fact]
    public void JsonParser_TruncatedReply_IsRepairedAndKeepsCompletedItems()
    {
        // 被 max_tokens 截断：最后一条只写了名字
        const string cut = "{\"years\":[{\"year\":2020,\"items\":[{\"name\":\"甲\",\"value\":30},{\"name\":\"乙\",\"value\":20}]}," +
                           "{\"year\":2021,\"items\":[{\"name\":\"甲\",\"value\":35},{\"name\":\"丙\",";
        // Repair keeps the completed 2021 item and drops the one that has only a name.
        var r = TimeSeriesJsonParser.Parse(cut, new[] { 2020, 2021 }, "", 5);

        Assert.True(r.Success, r.Error);
        Assert.Equal(new[] { 2020, 2021 }, r.Frames.Select(f => f.Year));
        Assert.Equal(new[] { "甲" }, r.Frames[1].Items.Select(i => i.Name));
    }

    [Fact]
    public void JsonParser_YearsOutsideTheRequest_AreDropped()
    {
        const string json = "{\"years\":[{\"year\":1999,\"items\":[{\"name\":\"甲\",\"value\":1}]},{\"year\":2020,\"items\":[{\"name\":\"甲\",\"value\":2}]}]}";
        var r = TimeSeriesJsonParser.Parse(json, new[] { 2020 }, "", 5);
        Assert.True(r.Success, r.Error);
        Assert.Equal(2020, Assert.Single(r.Frames).Year);

        // With every reply year outside the request, nothing remains, so the parse fails.
        var onlyOutside = TimeSeriesJsonParser.Parse(json.Replace("2020", "1998"), new[] { 2020, 2021 }, "", 5);
        Assert.False(onlyOutside.Success);
    }

    [Fact]
    public void NameList_CleansDuplicatesAndCaps_AndFailsOnBrokenJson()
    {
        // Object entries give their name, the bracketed suffix is stripped, the repeat is skipped,
        // an array yields its first element, and the cap of three excludes the last name.
        var r = TimeSeriesJsonParser.ParseNameList("名单如下：{\"names\":[{\"name\":\"印度\",\"firstYear\":1950},\"中国（大陆）\",\"印度\",[\"美国\",330],\"日本\"]}", cap: 3);
        Assert.True(r.Success, r.Error);
        Assert.Equal(new[] { "印度", "中国", "美国" }, r.Names);

        var spelled = TimeSeriesJsonParser.ParseNameList("{\"names\":\"甲、乙，丙\"}");
        Assert.Equal(new[] { "甲", "乙", "丙" }, spelled.Names);

        Assert.False(TimeSeriesJsonParser.ParseNameList("{\"names\":[\"甲\",").Success);
        Assert.False(TimeSeriesJsonParser.ParseNameList("请求失败：429").Success);
    }

    [Fact]
    public void NameGuard_FilterRoster_DropsPlaceholdersAndNormalizedDuplicates()
    {
        // Trimming makes the second 中国 a duplicate, placeholder names are dropped, and first-seen
        // order is kept.
        var kept = TimeSeriesNameGuard.FilterRoster(new[] { " 中国 ", "类目名", "中国", "", "Item", "美国" });
        Assert.Equal(new[] { "中国", "美国" }, kept);
    }

    [Fact]
    public void NameGuard_SourceRoster_ByOverlapWithSourcesOrAllInstitutions()
    {
        var sources = new[] { "国家统计局", "中经数据", "海关总署" };
        // Two of three names among the sources counts as a source roster and one does not; with no
        // sources given, all names must look like institutions.
        Assert.True(TimeSeriesNameGuard.LooksLikeSourceRoster(new[] { "国家统计局", "中经数据", "上海" }, sources));
        Assert.False(TimeSeriesNameGuard.LooksLikeSourceRoster(new[] { "国家统计局", "北京", "上海" }, sources));
        Assert.True(TimeSeriesNameGuard.LooksLikeSourceRoster(new[] { "开封市统计局", "中国汽车工业协会" }, null));
        Assert.False(TimeSeriesNameGuard.LooksLikeSourceRoster(new[] { "比亚迪", "中国汽车工业协会" }, null));
    }

    [Fact]
    public void JsonParser_PlainNumericString_IsNotDividedByTheUnit()
    {
        const string json = "{\"years\":[{\"year\":2020,\"items\":[{\"name\":\"甲\",\"value\":\"3.5\"},{\"name\":\"乙\",\"value\":\"35000万\"}]}]}";

        // A bare numeric string is taken as already in the requested unit, while 35000 carrying
        // its own smaller unit converts to 3.5.
        var r = TimeSeriesJsonParser.Parse(json, new[] { 2020 }, "亿元", 5);

        Assert.True(r.Success, r.Error);
        Assert.Equal(new[] { 3.5, 3.5 }, Assert.Single(r.Frames).Items.Select(i => Math.Round(i.Value, 6)));
    }
}
