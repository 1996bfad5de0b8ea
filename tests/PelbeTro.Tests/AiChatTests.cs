/*
 * Drives AIChatViewModel the way the chat page does. Each test writes a canned reply into the
 * studio fixture, keyed by prompt text, signs in, sends through SendCommand and polls until the
 * model's bubble appears and loading ends. The reply then goes to an import command, and results
 * are read from shared state: Preferences, CreationCardStore, TimeSeriesStore and
 * Appsetting.SeriesData. The last test covers LocalFileParser and DataTransform without the model,
 * building its xlsx in memory.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.AI;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.LocalData;
using PelbeTro.Service.TimeSeries;
using PelbeTro.ViewModels;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>The AI chat view model against the model stand-in: replies, the four commands, imports, trending topics.</summary>
[Collection("studio")]
public class AiChatTests(StudioServerFixture studio)
{
    /// <summary>
    /// A trailing JSON object with the title fields and a category, appended after the rows of card
    /// and ranking replies.
    /// </summary>
    private const string TitleJson = "\n{\"MainTitle\":\"没想到这份榜单第一名竟然是它\",\"SubTitle1\":\"万辆\",\"SubTitle2\":\"测试协会\",\"ClassifyId\":7,\"ClassifyTitle\":\"汽车\"}";

    private async Task<AIChatViewModel> NewChatAsync()
    {
        await studio.SignInAsync();
        DependencyService.Register<IAIChatService, AIChatService>();
        return new AIChatViewModel();
    }

    /// <summary>Sends through SendCommand as the view does and waits for the model's bubble.</summary>
    private static async Task<ChatMessage> SendAsync(AIChatViewModel vm, string text)
    {
        // Only messages added after this count are searched, so an earlier reply in the same chat
        // can't end the wait.
        int before = vm.Messages.Count;
        vm.InputText = text;
        vm.SendCommand.Execute(null);
        // 300 polls of 100 ms give the model about 30 seconds before the TimeoutException.
        for (int i = 0; i < 300; i++)
        {
            // User bubbles and the thinking placeholder are skipped. A bubble found while
            // IsLoading is still true is not returned yet.
            var reply = vm.Messages.Skip(before).LastOrDefault(m => !m.IsUser && !m.IsThinking);
            if (reply != null && !vm.IsLoading) return reply;
            await Task.Delay(100);
        }
        throw new TimeoutException("no AI reply for: " + text);
    }

    private static async Task WaitUntil(Func<bool> done)
    {
        // Up to 100 polls of 100 ms, about 10 seconds; the assert then checks once more, so a
        // timeout fails as an assertion.
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    [Fact]
    public async Task Chat_PlainMessage_ShowsTheModelsReply()
    {
        studio.WriteReply("长城究竟多长", "长城全长约 21196.18 公里。");
        var vm = await NewChatAsync();

        var reply = await SendAsync(vm, "长城究竟多长？");

        Assert.Equal("长城全长约 21196.18 公里。", reply.Content);
        Assert.False(reply.IsSystemMessage);
    }

    [Fact]
    public async Task CardCommand_ReplyBecomesScrollingCards()
    {
        // Two cards, the first with 无 as its image and the second with a URL, followed by the
        // title JSON.
        studio.WriteReply("卡片星球甲", "卡片标题: 火星\n核心文案: 直径 6779 公里\n描述: 红色星球\n播报: 火星为什么是红的？\n图片: 无\n\n" +
                                    "卡片标题: 木星\n核心文案: 直径 139820 公里\n描述: 最大的行星\n播报: 木星能装下一千个地球\n图片: https://img.example/jupiter.png" + TitleJson);
        var vm = await NewChatAsync();

        var reply = await SendAsync(vm, "@生成卡片 卡片星球甲");
        Assert.True(reply.IsCardContent);
        // Import finishes asynchronously; the chart-type preference turning to card_scroll is what
        // the test waits for before reading the cards.
        vm.SmartImportCommand.Execute(reply);

        await WaitUntil(() => Preferences.Get("SwitchChartTypeVal", "") == "card_scroll");
        Assert.Equal(new[] { "火星", "木星" }, CreationCardStore.Cards.Select(c => c.Title));
        Assert.Equal("直径 6779 公里", CreationCardStore.Cards[0].Amount);
        Assert.Equal("https://img.example/jupiter.png", CreationCardStore.Cards[1].ImageUrl);
    }

    [Fact]
    public async Task RankingCommand_ReplyRowsBecomeChartData()
    {
        studio.WriteReply("榜单城市乙", "榜单维度: 常住人口\n数据单位: 万人\n" +
                                   "数据名: 重庆, 数据值: 3191, 数据单位: 万人\n数据名: 上海, 数据值: 2475, 数据单位: 万人\n数据名: 北京, 数据值: 2185, 数据单位: 万人" + TitleJson);
        var vm = await NewChatAsync();

        var reply = await SendAsync(vm, "@生成榜单 榜单城市乙");

        // Rows keep reply order, and values with no 万 or 亿 suffix stay as written, so 重庆 is 3191.
        Assert.Equal(new[] { "重庆", "上海", "北京" }, reply.ExtractedChartData.Select(d => d.Name));
        Assert.Equal(3191d, reply.ExtractedChartData[0].Value);
    }

    [Theory]
    [InlineData("@生成跨年线形图", "year_line")]
    [InlineData("@生成跨年饼图", "year_pie")]
    public async Task CrossYearCommands_ReplyBecomesTheCurrentDataset(string command, string chartType)
    {
        // 超过 40 年的跨度不走本地抓取，交给模型给 JSON
        string topic = "跨年测试" + chartType;
        // 51 values, 100 to 150, one for each year from 1960 to 2010 inclusive, used for both
        // series.
        var values = string.Join(",", Enumerable.Range(0, 51).Select(i => 100 + i));
        studio.WriteReply(topic, "{\"topic\":\"" + topic + "\",\"unit\":\"万吨\",\"source\":\"测试年鉴\",\"startYear\":1960,\"endYear\":2010," +
                                 "\"series\":[{\"name\":\"甲地\",\"estimated\":false,\"values\":[" + values + "]},{\"name\":\"乙地\",\"estimated\":false,\"values\":[" + values + "]}]," +
                                 "\"videoInfo\":{\"MainTitle\":\"没想到五十年里甲地竟然这样\",\"SubTitle1\":\"万吨\",\"SubTitle2\":\"测试年鉴\",\"ClassifyId\":3,\"ClassifyTitle\":\"历史\"}}");
        var vm = await NewChatAsync();

        var reply = await SendAsync(vm, $"{command} 1960-2010年 {topic}");
        Assert.True(reply.IsYearLineContent);
        // Set to bar first, so the wait below can pass only once the import writes the command's
        // own chart type.
        Preferences.Set("SwitchChartTypeVal", "bar");
        vm.SmartImportCommand.Execute(reply);

        await WaitUntil(() => Preferences.Get("SwitchChartTypeVal", "") == chartType);
        var dataset = TimeSeriesStore.LoadDataset(TimeSeriesStore.GetCurrentDatasetId())!;
        Assert.Equal((1960, 2010), (dataset.StartYear, dataset.EndYear));
        Assert.Equal(new[] { "乙地", "甲地" }, dataset.SeriesNames().OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal("没想到五十年里甲地竟然这样", Preferences.Get("AIMainTitle", ""));
    }

    [Fact]
    public async Task ImportChartData_FillsSeriesDataAndTitlePreferences()
    {
        studio.WriteReply("汽车销量导入丙", "榜单维度: 汽车销量\n数据单位: 万辆\n数据来源: 测试协会\n" +
                                      "1. 数据名: 比亚迪, 数据值: 427.21万, 数据单位: 辆\n2. 数据名: 吉利, 数据值: 217.7万, 数据单位: 辆\n3. 数据名: 长安, 数据值: 268.4万, 数据单位: 辆" +
                                      "\n{\"MainTitle\":\"没想到汽车销量第一名竟然是它\",\"SubTitle1\":\"万辆\",\"SubTitle2\":\"测试协会\",\"ClassifyId\":7,\"ClassifyTitle\":\"汽车\"}");
        // 标题与当前话题相关才保留（TitleDataGuard）；话题取自最近一次生成
        Preferences.Remove("AIYearLineTopic");
        // AIYearLineTopic is cleared so that only AICardTopic supplies the topic the main title is
        // checked against.
        Preferences.Set("AICardTopic", "汽车销量");
        var vm = await NewChatAsync();
        var reply = await SendAsync(vm, "汽车销量导入丙");

        vm.OneClickImportDataCommand.Execute(reply);

        await WaitUntil(() => Appsetting.SeriesData.Any(p => p.Name.Contains("吉利")));
        Assert.Equal(3, Appsetting.SeriesData.Count);
        // 427.21万 becomes 427.21 × 10,000 = 4,272,100.
        Assert.Equal(4_272_100d, Appsetting.SeriesData.Single(p => p.Name.Contains("比亚迪")).Value);
        Assert.Equal("没想到汽车销量第一名竟然是它", Preferences.Get("AIMainTitle", ""));
        Assert.Equal("万辆", Preferences.Get("AISubTitle1", ""));
        // ClassifyId 7 from the title JSON is stored as the string "7".
        Assert.Equal("7", Preferences.Get("AIClassifyId", ""));
    }

    [Fact]
    public async Task TrendingTopics_RefreshTakesTheModelsTopics()
    {
        var vm = await NewChatAsync();
        // The reply is written after NewChatAsync because its key includes the view model's
        // SelectedCategory.
        studio.WriteReply($"【{vm.SelectedCategory}】分类的热点事件", "{\"topics\":[\"热点一号\",\"热点二号\",\"热点三号\"]}");

        vm.RefreshTrendingTopicsCommand.Execute(null);

        await WaitUntil(() => vm.TrendingTopics.FirstOrDefault() == "热点一号");
        Assert.Equal(new[] { "热点一号", "热点二号", "热点三号" }, vm.TrendingTopics.Take(3));
    }

    [Fact]
    public void LocalFile_ParsedFromXlsxCsvTxt_AndMaskedReversiblyForTheModel()
    {
        // The same two-column table as CSV, as tab-separated text and as a generated xlsx must
        // parse to identical headers and first row.
        var csv = LocalFileParser.Parse("a.csv", Encoding.UTF8.GetBytes("城市,销量\n杭州,1200\n宁波,800\n"));
        var txt = LocalFileParser.Parse("a.txt", Encoding.UTF8.GetBytes("城市\t销量\n杭州\t1200\n宁波\t800\n"));
        var xlsx = LocalFileParser.Parse("a.xlsx", Xlsx(("城市", "销量"), ("杭州", "1200"), ("宁波", "800")));
        foreach (var wb in new[] { csv, txt, xlsx })
        {
            Assert.Equal(new[] { "城市", "销量" }, wb.Primary!.Headers);
            Assert.Equal(new[] { "杭州", "1200" }, wb.Primary.Rows[0]);
        }

        // With encrypt set, the prompt table hides both the names and the numbers. The same
        // DataTransform instance later maps coded text back.
        var transform = new DataTransform(7);
        var masked = transform.BuildPromptTable(xlsx.Primary!, encrypt: true);
        Assert.DoesNotContain("杭州", masked);
        Assert.DoesNotContain("1200", masked);

        // 模型按密文作答，回来后还原成原名原值
        var codedRow = masked.Split('\n')[1].Split(" | ");
        var decoded = transform.DecodeChartRowsText($"数据名: {codedRow[0]}, 数据值: {codedRow[1]}, 数据单位: 辆");
        Assert.Equal("数据名: 杭州, 数据值: 1200, 数据单位: 辆", decoded);

        // Past 26 names the codes carry a number; the longer code is restored whole.
        var many = new DataTransform(7);
        // After 27 names, 城市0 is coded 类目A and 城市26 is coded 类目A2, as the expected text shows.
        for (int i = 0; i < 27; i++) many.EncodeText("城市" + i);
        Assert.Equal("城市26 领先 城市0", many.DecodeTextIn("类目A2 领先 类目A"));
    }

    /// <summary>A minimal xlsx (inline strings) with the given rows.</summary>
    private static byte[] Xlsx(params (string A, string B)[] rows)
    {
        // Three entries are written: the workbook, its relationship to sheet1, and the sheet
        // itself.
        using var ms = new MemoryStream();
        // leaveOpen true keeps ms usable after the archive is disposed. Disposal finishes the zip,
        // which is why ToArray comes after the using block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Put(string name, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(xml);
            }
            Put("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            var sb = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            for (int r = 0; r < rows.Length; r++)
            {
                sb.Append($"<row r=\"{r + 1}\">");
                // Cell references come from r + 1, so the second row gives A2 and B2. Numeric text
                // becomes a plain <v> cell and other text an inline string, so 1200 is stored as a
                // number.
                foreach (var (col, v) in new[] { ("A", rows[r].A), ("B", rows[r].B) })
                    sb.Append(double.TryParse(v, out _)
                        ? $"<c r=\"{col}{r + 1}\"><v>{v}</v></c>"
                        : $"<c r=\"{col}{r + 1}\" t=\"inlineStr\"><is><t>{v}</t></is></c>");
                sb.Append("</row>");
            }
            Put("xl/worksheets/sheet1.xml", sb.Append("</sheetData></worksheet>").ToString());
        }
        return ms.ToArray();
    }
}
