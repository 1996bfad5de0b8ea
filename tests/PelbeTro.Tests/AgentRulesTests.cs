/*
 * Checks JobSpecParser's two ways of building a job spec. The first reads the JSON in a model
 * reply, and the user's own words win over that plan. The second uses rules alone, for when no
 * reply can be parsed.
 */
using PelbeTro.Core.Agent;
using Xunit;

namespace PelbeTro.Tests;

public class AgentRulesTests
{
    [Fact]
    public void JobSpec_FromAiReply_UserWordsOverridePlannedChartUnitAndYears()
    {
        // The reply plans a race chart for 2010–2012 in 亿辆 with topN 50. Every one of these is
        // contradicted by the instruction passed with it.
        const string reply = "好的：```json\n{\"topic\":\"新能源车销量\",\"chartType\":\"race\",\"startYear\":2010,\"endYear\":2012," +
                             "\"unit\":\"亿辆\",\"title\":\"新能源车\",\"topN\":50}\n```";
        var spec = JobSpecParser.TryParseFromAi(reply, "做一个2015到2020年新能源车销量折线图，单位为万辆的谢谢");

        Assert.NotNull(spec);
        Assert.Equal("year_line", spec!.ChartType);
        Assert.Equal((2015, 2020), (spec.StartYear, spec.EndYear));
        Assert.Equal("万辆", spec.Unit);
        // The planned topN of 50 is expected back as 20, and the title is expected to land between
        // 10 and 16 characters.
        Assert.Equal(20, spec.TopN);
        Assert.InRange(spec.Title.Length, 10, 16);
    }

    [Fact]
    public void JobSpec_UnparsableReply_IsNull_AndRulesFillTheSpec()
    {
        // A refusal with no JSON and a malformed JSON body both give null rather than a partial
        // spec.
        Assert.Null(JobSpecParser.TryParseFromAi("我无法完成这个请求", "x"));
        Assert.Null(JobSpecParser.TryParseFromAi("{\"topic\": [1,}", "x"));

        var rules = JobSpecParser.ParseByRules("帮我做一期2023年各省粮食产量占比的视频");
        Assert.Equal("2023年各省粮食产量占比", rules.Topic);
        Assert.Equal("pie", rules.ChartType);
        Assert.Equal((2023, 2023), (rules.StartYear, rules.EndYear));
        Assert.Equal("万辆", JobSpecParser.ParseByRules("2015到2020年新能源车销量以万辆为单位统计").Unit);

        // With no year in the text, the end year falls back to the current year and the start year
        // lies before it.
        var noYears = JobSpecParser.ParseByRules("手机品牌销量");
        Assert.Equal("race", noYears.ChartType);
        Assert.Equal(DateTime.Now.Year, noYears.EndYear);
        Assert.True(noYears.StartYear < noYears.EndYear);
    }
}
