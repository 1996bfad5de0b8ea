/*
 * Exercises the data agent's source fetchers and its full fetch loop against a local HTTP app that
 * serves CSV and HTML files written to a temp folder. The fixture starts that app, points the
 * static fetcher URL fields at it, and restores them afterwards. Each test then calls a fetcher,
 * the AgentTools wrapper, or DataFetchAgent driven by a scripted model function. That function
 * steps through search, submit, cross-validate and final, so each resulting point carries two
 * sources.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using DorriTro.DataAgent;
using DorriTro.DataAgent.Models;
using DorriTro.DataAgent.Providers;
using DorriTro.DataAgent.Sources;
using DorriTro.DataAgent.Tools;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>Starts stubs/WebSources on a free 127.0.0.1 port over a data folder written here and points the fetchers at it.</summary>
public sealed class WebSourcesFixture : IAsyncLifetime
{
    /// <summary>
    /// A GUID-named folder under the temp path keeps separate fixture instances from sharing files.
    /// DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "websources-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The four static endpoint fields are captured when the fixture is constructed, before
    /// InitializeAsync overwrites them, so DisposeAsync can put them back for other test classes.
    /// </summary>
    private readonly (string, string, string, string) _saved =
        (HttpSourceFetchers.WorldBankApiBase, HttpSourceFetchers.EastMoneySuggestUrl, HttpSourceFetchers.EastMoneyKlineUrl, HttpSourceFetchers.WebSearchUrl);
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "pages"));
        // The India 2019 row has an empty value, and the population test expects that row to be
        // skipped.
        File.WriteAllLines(Path.Combine(_dir, "worldbank.csv"),
        [
            "indicator,iso3,iso2,country,year,value",
            "NY.GDP.MKTP.CD,USA,US,United States,2019,21380000000000",
            "NY.GDP.MKTP.CD,USA,US,United States,2020,20890000000000",
            "NY.GDP.MKTP.CD,CHN,CN,China,2019,14280000000000",
            "NY.GDP.MKTP.CD,CHN,CN,China,2020,14690000000000",
            "SP.POP.TOTL,CHN,CN,China,2020,1411100000",
            "SP.POP.TOTL,IND,IN,India,2019,",
            "SP.POP.TOTL,IND,IN,India,2020,1396387000",
        ]);
        File.WriteAllLines(Path.Combine(_dir, "stocks.csv"),
        [
            "code,market,name,date,open,close,high,low,volume",
            "600519,1,贵州茅台,2019-01-02,609.98,598.98,612.00,595.01,62286",
            "600519,1,贵州茅台,2019-12-31,1183.00,1183.00,1188.00,1176.51,22588",
            "600519,1,贵州茅台,2020-01-02,1128.00,1130.00,1145.06,1116.00,148099",
            "600519,1,贵州茅台,2020-12-31,1941.00,1998.00,1998.00,1936.00,38860",
        ]);
        // The page text holds four GDP figures in the sentence form the model's regex reads. It
        // also has a canonical link whose URL the other regex picks up.
        File.WriteAllText(Path.Combine(_dir, "pages", "weo.html"),
            "<html><head><title>IMF 世界经济展望数据库</title><link rel=\"canonical\" href=\"https://www.imf.org/en/Publications/WEO\"></head>" +
            "<body><p>IMF 世界经济展望 各国 GDP：美国 2019 年 GDP 21.5 万亿美元；美国 2020 年 GDP 21.1 万亿美元；" +
            "中国 2019 年 GDP 14.3 万亿美元；中国 2020 年 GDP 14.7 万亿美元。</p></body></html>");

        // Port 0 lets the OS pick a free port. The data folder is already filled because its path
        // is passed in at build time.
        _app = WebSources.WebSourcesApp.Build(["--urls", "http://127.0.0.1:0", "--DataDir", _dir]);
        await _app.StartAsync();
        // The real address is known only after StartAsync, so the fetcher fields are set
        // afterwards. The trailing slash is trimmed before paths are appended.
        BaseUrl = _app.Urls.First().TrimEnd('/');
        HttpSourceFetchers.WorldBankApiBase = BaseUrl + "/v2/";
        HttpSourceFetchers.EastMoneySuggestUrl = BaseUrl + "/api/suggest/get";
        HttpSourceFetchers.EastMoneyKlineUrl = BaseUrl + "/api/qt/stock/kline/get";
        HttpSourceFetchers.WebSearchUrl = BaseUrl + "/search";
    }

    public async Task DisposeAsync()
    {
        (HttpSourceFetchers.WorldBankApiBase, HttpSourceFetchers.EastMoneySuggestUrl, HttpSourceFetchers.EastMoneyKlineUrl, HttpSourceFetchers.WebSearchUrl) = _saved;
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }

        Directory.Delete(_dir, true);
    }
}

public class DataAgentSourceTests : IClassFixture<WebSourcesFixture>
{
    private readonly WebSourcesFixture _web;

    public DataAgentSourceTests(WebSourcesFixture web) => _web = web;

    /// <summary>
    /// Model stand-in: searches, reads the figures out of the search snippet in its prompt, submits
    /// them, cross-validates, then ends.
    /// </summary>
    private static Task<string> Model(string prompt, int maxTokens, CancellationToken ct)
    {
        string reply;
        // The reply depends on which tool results already appear in the prompt, so each call moves
        // one step: search, then submit, then cross-validate, then final.
        if (!prompt.Contains("[工具结果 search_web]"))
        {
            reply = """{"tool":"search_web","arguments":{"query":"IMF 世界经济展望 GDP"}}""";
        }
        else if (!prompt.Contains("[工具结果 submit_records]"))
        {
            // The source URL and the figures are scraped from the search result text in the
            // prompt. Values are parsed with the invariant culture so the decimal point is read
            // the same on every machine.
            var url = Regex.Match(prompt, @"https://www\.imf\.org/\S+").Value;
            var records = Regex.Matches(prompt, @"(美国|中国) (\d{4}) 年 GDP ([\d.]+) 万亿美元").Select(m => new
            {
                entity = m.Groups[1].Value,
                year = int.Parse(m.Groups[2].Value),
                value = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
                unit = "万亿美元",
                source = "IMF 世界经济展望",
                sourceUrl = url,
                tier = "A"
            });
            // recordsJson is a JSON string nested inside the arguments object, so the records are
            // serialized twice.
            reply = JsonSerializer.Serialize(new { tool = "submit_records", arguments = new { recordsJson = JsonSerializer.Serialize(records) } });
        }
        else if (!prompt.Contains("[工具结果 cross_validate]"))
        {
            reply = """{"tool":"cross_validate","arguments":{}}""";
        }
        else
        {
            reply = """{"final":"已用世界银行与 IMF 两个来源交叉验证。"}""";
        }

        return Task.FromResult(reply);
    }

    [Fact]
    public async Task FetchAsync_AnchorsOnWorldBankAndCrossValidatesTheSourceTheModelFound()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var request = new AgentFetchRequest { Topic = "全球GDP", Roster = ["美国", "中国"], StartYear = 2019, EndYear = 2020 };

        var result = await new DataFetchAgent(Model).FetchAsync(request, cts.Token);

        Assert.True(result.GatePassed, result.Summary);
        // Four points (two entities over two years), each confirmed by both sources, give a
        // credibility of 100.
        Assert.Equal(100, result.Credibility);
        Assert.Equal(4, result.Points.Count);
        Assert.All(result.Points, p => Assert.Equal("双源一致", p.Verification));
        var usa2020 = result.Points.Single(p => p.Entity == "美国" && p.Year == 2020);
        Assert.Equal("万亿美元", usa2020.Unit);
        // The World Bank figure 20890000000000 becomes 20.89 in 万亿美元 and the page gives 21.1, so
        // the point is their mean, 20.995.
        Assert.Equal((20.89 + 21.1) / 2, usa2020.Value, 3);
        Assert.Contains("IMF 世界经济展望", usa2020.Source);
        var worldBank = Assert.Single(result.Attempts, a => a.Name == "世界银行公开数据");
        // The anchor attempt is logged once, with status ok and the four GDP rows for the two
        // countries over the two years.
        Assert.Equal(("ok", 4), (worldBank.Status, worldBank.RecordCount));
    }

    [Fact]
    public async Task FetchWorldBankAsync_ReadsTheApiReplyIntoRecordsInTheTopicUnit()
    {
        var profile = TopicProfileParser.Parse("各国人口");

        // The roster mixes a Chinese name with an ISO3 code, and each record keeps the entity
        // exactly as it was requested.
        var records = await HttpSourceFetchers.FetchWorldBankAsync(profile, ["中国", "IND"], 2019, 2020, CancellationToken.None);

        // India 2019 has no value in the reply and is skipped.
        Assert.Equal(2, records.Count);
        var china = records.Single(r => r.Entity == "中国");
        Assert.Equal((2020, "亿人", "A"), (china.Year, china.Unit, china.Tier));
        // 1411100000 people divided by 10^8 gives 14.111 in 亿人.
        Assert.Equal(14.111, china.Value, 6);
        // The source URL is built from the indicator code and the two-letter country code.
        Assert.Equal("https://data.worldbank.org/indicator/SP.POP.TOTL?locations=CN", china.SourceUrl);
        Assert.Equal(13.96387, records.Single(r => r.Entity == "IND").Value, 6);
    }

    [Fact]
    public async Task FetchWorldBankTool_KeepsDollarFiguresOutOfAYuanRequest()
    {
        var request = new AgentFetchRequest { Topic = "中国GDP", Unit = "亿元", StartYear = 2019, EndYear = 2020 };
        // The 亿元 unit hint goes into the topic profile, so the dollar GDP rows from the World Bank
        // reply do not fit it.
        var context = new DataAgentRunContext { Request = request, Profile = TopicProfileParser.Parse(request.Topic, unitHint: request.Unit) };

        var reply = await new AgentTools(context).FetchWorldBank("中国");

        // Two rows are fetched but none is added because their unit is incompatible. The record
        // count stays 0 and the attempt is logged as empty.
        Assert.Contains("抓取 2 条，新增 0 条", reply);
        Assert.Contains("单位与用户指定单位不兼容", reply);
        Assert.Equal(0, context.Count);
        Assert.Equal("empty", Assert.Single(context.Attempts).Status);
    }

    [Fact]
    public async Task FetchEastMoneyAsync_GivesYearEndClosesAndSkipsUnknownNames()
    {
        var records = await HttpSourceFetchers.FetchEastMoneyAsync(["贵州茅台", "不存在的公司"], 2019, 2020, CancellationToken.None);

        // Each year's value is the close on that year's last row in stocks.csv (1183.00 and
        // 1998.00). The unknown name adds nothing and does not fail the call.
        Assert.Equal([(2019, 1183.0), (2020, 1998.0)], records.Select(r => (r.Year, r.Value)).ToList());
        Assert.All(records, r => Assert.Equal(("贵州茅台", "元", "https://quote.eastmoney.com/sh600519.html"), (r.Entity, r.Unit, r.SourceUrl)));
    }

    [Theory]
    [InlineData("{web}/pages/weo.html", "拒绝访问本机/内网/保留地址")]
    [InlineData("http://localhost:8080/", "拒绝访问本机/内网/保留地址")]
    [InlineData("http://192.168.1.10/admin", "拒绝访问本机/内网/保留地址")]
    [InlineData("file:///etc/passwd", "只允许 http/https")]
    public async Task FetchUrlAsync_RefusesLocalAndPrivateAddresses(string url, string error)
    {
        // The first address is the running stand-in itself, so a refusal is not a failed connection.
        var page = await HttpSourceFetchers.FetchUrlAsync(url.Replace("{web}", _web.BaseUrl), CancellationToken.None);

        Assert.False(page.Ok);
        // A refused request reports status code 0, and the error text names the rule that refused
        // it.
        Assert.Equal(0, page.StatusCode);
        Assert.Equal(error, page.Error);
    }

    [Fact]
    public void Parse_IndonesiaTopicIsNotTakenForIndia()
    {
        // The topic starts with a name that contains the shorter name 印度, yet the region comes out
        // as 印度尼西亚 with region type global.
        var profile = TopicProfileParser.Parse("印度尼西亚人口");

        Assert.Equal(("印度尼西亚", "global"), (profile.Region, profile.RegionType));
    }
}
