/*
 * Makes the agent's HTTP requests and turns the replies into records, search hits and page text.
 * The World Bank and EastMoney APIs give structured yearly records. The web search reads a Bing
 * result page into hits. The national and provincial statistics sites and CEI are searched with
 * site: and their top pages are read as text. Each fixed API address is a public static setting.
 * Every address that came from a model or a page (FetchUrlAsync, the pages behind search hits and
 * every redirect hop) passes UrlSafety first; a refusal comes back as the page's error.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DorriTro.DataAgent.Models;
using DorriTro.DataAgent.Sources;
using DorriTro.DataAgent.Validation;

namespace DorriTro.DataAgent.Providers;

public static class HttpSourceFetchers
{
    /// <summary>世界银行开放数据 API（v2）根地址。</summary>
    public static string WorldBankApiBase = "https://api.worldbank.org/v2/";

    /// <summary>东方财富证券代码联想检索。</summary>
    public static string EastMoneySuggestUrl = "https://searchapi.eastmoney.com/api/suggest/get";

    /// <summary>东方财富历史 K 线。</summary>
    public static string EastMoneyKlineUrl = "https://push2his.eastmoney.com/api/qt/stock/kline/get";

    /// <summary>网页搜索（必应结果页）。</summary>
    public static string WebSearchUrl = "https://cn.bing.com/search";

    /// <summary>固定 API 地址用：自动跟随重定向。</summary>
    private static readonly HttpClient Api = CreateClient(true);

    /// <summary>模型/网页给出的地址用：重定向逐跳交给 UrlSafety。</summary>
    private static readonly HttpClient Pages = CreateClient(false);

    /// <summary>指标关键词 → 世界银行指标、原始单位、换算系数。顺序即优先级（人均GDP 须在 GDP 之前）。</summary>
    private static readonly (string Keyword, string Indicator, string Unit, double Factor)[] WorldBankIndicators =
    [
        ("人均GDP", "NY.GDP.PCAP.CD", "美元", 1), ("GDP", "NY.GDP.MKTP.CD", "美元", 1),
        ("国内生产总值", "NY.GDP.MKTP.CD", "美元", 1), ("制造业", "NV.IND.MANF.CD", "美元", 1),
        ("出口", "NE.EXP.GNFS.CD", "美元", 1), ("进口", "NE.IMP.GNFS.CD", "美元", 1),
        ("人口", "SP.POP.TOTL", "人", 1), ("通胀", "FP.CPI.TOTL.ZG", "%", 1),
        ("失业", "SL.UEM.TOTL.ZS", "%", 1), ("寿命", "SP.DYN.LE00.IN", "岁", 1),
        // 百万吨 CO2 当量 → 万吨
        ("碳排放", "EN.GHG.CO2.MT.CE.AR5", "万吨", 100), ("债务", "GC.DOD.TOTL.GD.ZS", "%", 1),
    ];

    /// <summary>中文国名 → ISO3（世界银行国家代码）。</summary>
    private static readonly Dictionary<string, string> Countries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["中国"] = "CHN", ["美国"] = "USA", ["日本"] = "JPN", ["德国"] = "DEU", ["英国"] = "GBR", ["法国"] = "FRA",
        ["印度"] = "IND", ["俄罗斯"] = "RUS", ["韩国"] = "KOR", ["巴西"] = "BRA", ["加拿大"] = "CAN", ["澳大利亚"] = "AUS",
        ["意大利"] = "ITA", ["西班牙"] = "ESP", ["墨西哥"] = "MEX", ["印度尼西亚"] = "IDN", ["印尼"] = "IDN", ["土耳其"] = "TUR",
        ["沙特"] = "SAU", ["沙特阿拉伯"] = "SAU", ["荷兰"] = "NLD", ["瑞士"] = "CHE", ["阿根廷"] = "ARG", ["瑞典"] = "SWE",
        ["比利时"] = "BEL", ["泰国"] = "THA", ["以色列"] = "ISR", ["新加坡"] = "SGP", ["马来西亚"] = "MYS", ["越南"] = "VNM",
        ["菲律宾"] = "PHL", ["巴基斯坦"] = "PAK", ["孟加拉国"] = "BGD", ["孟加拉"] = "BGD", ["智利"] = "CHL", ["哥伦比亚"] = "COL",
        ["秘鲁"] = "PER", ["希腊"] = "GRC", ["葡萄牙"] = "PRT", ["捷克"] = "CZE", ["匈牙利"] = "HUN", ["阿联酋"] = "ARE",
        ["奥地利"] = "AUT", ["丹麦"] = "DNK", ["挪威"] = "NOR", ["芬兰"] = "FIN", ["乌克兰"] = "UKR", ["卡塔尔"] = "QAT",
        ["科威特"] = "KWT", ["摩洛哥"] = "MAR", ["南非"] = "ZAF", ["埃及"] = "EGY", ["尼日利亚"] = "NGA", ["新西兰"] = "NZL",
        ["世界"] = "WLD",
    };

    /// <summary>全球选题未给名册时的默认条目。</summary>
    private static readonly string[] MajorEconomies =
        ["美国", "中国", "日本", "德国", "印度", "英国", "法国", "意大利", "加拿大", "巴西", "俄罗斯", "韩国", "澳大利亚", "墨西哥", "西班牙"];

    private static readonly Regex DropBlocks = new(@"<(head|script|style|noscript|template|svg)\b[^>]*>.*?</\1\s*>|<!--.*?-->", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CellEnd = new(@"</t[dh]\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex LineEnd = new(@"<br\s*/?>|</(p|div|tr|li|h[1-6]|table|section|article|noframes)\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Tag = new(@"<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex Blank = new(@"[ \t\u00A0\u3000]+", RegexOptions.Compiled);
    private static readonly Regex TitleTag = new(@"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MetaCharset = new(@"<meta[^>]+charset=[""']?([\w-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HitLink = new(@"<h2[^>]*>.*?<a[^>]*href=""([^""]+)""[^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HitSnippet = new(@"<p[^>]*>(.*?)</p>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    static HttpSourceFetchers()
    {
        // 省级统计局等站点常用 GBK/GB2312。
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    private static HttpClient CreateClient(bool followRedirects)
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = followRedirects,
            AutomaticDecompression = DecompressionMethods.All,
        })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) DorriTroDataAgent/1.0");
        client.DefaultRequestHeaders.AcceptLanguage.ParseAdd("zh-CN,zh;q=0.9,en;q=0.6");
        return client;
    }

    /// <summary>
    /// 世界银行年度指标。指标由选题的指标/话题决定，未映射时返回空；条目为中文国名或 ISO3 代码，
    /// 留空时按选题决定（全球→主要经济体，外国→该国，全国→中国，省市→无）。
    /// 数值能换算到选题单位时换算，否则保留世界银行原始单位（如美元）。
    /// </summary>
    public static async Task<List<AgentDataRecord>> FetchWorldBankAsync(TopicProfile profile, IReadOnlyList<string> entities, int startYear, int endYear, CancellationToken ct)
    {
        var records = new List<AgentDataRecord>();
        var text = (profile.Metric + " " + profile.Topic).ToLowerInvariant();
        var indicator = WorldBankIndicators.FirstOrDefault(i => text.Contains(i.Keyword.ToLowerInvariant(), StringComparison.Ordinal));
        if (indicator.Indicator is null)
        {
            return records;
        }

        IReadOnlyList<string> names = entities ?? Array.Empty<string>();
        if (names.Count == 0)
        {
            names = !profile.IsGlobal
                ? (profile.RegionType == "national" ? ["中国"] : [])
                : Countries.ContainsKey(profile.Region) ? [profile.Region] : MajorEconomies;
        }

        // ISO3 → 调用方给的名称（记录里保留调用方的写法，便于和名册比对）。
        var byCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names.Select(n => n.Trim()).Where(n => n.Length > 0))
        {
            var code = Countries.TryGetValue(name, out var c) ? c : Regex.IsMatch(name, "^[A-Za-z]{3}$") ? name.ToUpperInvariant() : null;
            if (code is not null)
            {
                byCode.TryAdd(code, name);
            }
        }

        if (byCode.Count == 0)
        {
            return records;
        }

        var url = WorldBankApiBase.TrimEnd('/') + "/country/" + string.Join(";", byCode.Keys) + "/indicator/" + indicator.Indicator +
                  $"?format=json&date={Math.Min(startYear, endYear)}:{Math.Max(startYear, endYear)}&per_page=20000";
        var json = await Api.GetStringAsync(url, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        // 正常回复是 [分页信息, 数据数组]；出错时只有 [{"message":[…]}]。
        if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() < 2 || doc.RootElement[1].ValueKind != JsonValueKind.Array)
        {
            return records;
        }

        foreach (var row in doc.RootElement[1].EnumerateArray())
        {
            if (!row.TryGetProperty("value", out var v) || v.ValueKind != JsonValueKind.Number
                || !int.TryParse(Str(row, "date"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var year)
                || !byCode.TryGetValue(Str(row, "countryiso3code"), out var entity))
            {
                continue;
            }

            var value = v.GetDouble() * indicator.Factor;
            var unit = indicator.Unit;
            if (!string.IsNullOrWhiteSpace(profile.Unit)
                && CrossValidationEngine.TryAlignValue(value, unit, profile.Unit, out var aligned, out var ok) && ok)
            {
                value = aligned;
                unit = profile.Unit;
            }

            var iso2 = row.TryGetProperty("country", out var country) ? Str(country, "id") : string.Empty;
            records.Add(new AgentDataRecord
            {
                Entity = entity,
                Year = year,
                Value = value,
                Unit = unit,
                Source = "世界银行公开数据",
                SourceUrl = $"https://data.worldbank.org/indicator/{indicator.Indicator}?locations={iso2}",
                Tier = "A",
                Note = row.TryGetProperty("indicator", out var ind) ? Str(ind, "value") : string.Empty
            });
        }

        return records;
    }

    /// <summary>东方财富：按公司名/代码联想出证券，再取年 K 线的年末收盘价（不复权，元）。找不到的条目跳过。</summary>
    public static async Task<List<AgentDataRecord>> FetchEastMoneyAsync(IReadOnlyList<string> entities, int startYear, int endYear, CancellationToken ct)
    {
        var records = new List<AgentDataRecord>();
        foreach (var entity in (entities ?? Array.Empty<string>()).Select(e => e.Trim()).Where(e => e.Length > 0))
        {
            var suggest = await Api.GetStringAsync($"{EastMoneySuggestUrl}?input={Uri.EscapeDataString(entity)}&type=14&count=5", ct).ConfigureAwait(false);
            string quoteId, code, market;
            using (var doc = JsonDocument.Parse(suggest))
            {
                if (!doc.RootElement.TryGetProperty("QuotationCodeTable", out var table)
                    || !table.TryGetProperty("Data", out var data) || data.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                var first = data.EnumerateArray().FirstOrDefault(d => Str(d, "QuoteID").Length > 0);
                if (first.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                quoteId = Str(first, "QuoteID");
                code = Str(first, "Code");
                market = Str(first, "MktNum");
            }

            var kline = await Api.GetStringAsync(
                $"{EastMoneyKlineUrl}?secid={Uri.EscapeDataString(quoteId)}&fields1=f1,f2,f3,f4,f5,f6&fields2=f51,f52,f53,f54,f55,f56" +
                $"&klt=106&fqt=0&beg={Math.Min(startYear, endYear)}0101&end={Math.Max(startYear, endYear)}1231", ct).ConfigureAwait(false);
            using var kdoc = JsonDocument.Parse(kline);
            if (!kdoc.RootElement.TryGetProperty("data", out var kdata) || kdata.ValueKind != JsonValueKind.Object
                || !kdata.TryGetProperty("klines", out var lines) || lines.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var line in lines.EnumerateArray())
            {
                // 日期,开盘,收盘,最高,最低,成交量
                var parts = (line.GetString() ?? string.Empty).Split(',');
                if (parts.Length < 3
                    || !int.TryParse(parts[0].Split('-')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var year)
                    || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var close))
                {
                    continue;
                }

                records.Add(new AgentDataRecord
                {
                    Entity = entity,
                    Year = year,
                    Value = close,
                    Unit = "元",
                    Source = "东方财富证券历史行情",
                    SourceUrl = $"https://quote.eastmoney.com/{(market == "1" ? "sh" : "sz")}{code}.html",
                    Tier = "B",
                    Note = "年末收盘价（不复权）"
                });
            }
        }

        return records;
    }

    /// <summary>国家统计局/国家数据：site:stats.gov.cn 检索并读前几页正文。</summary>
    public static Task<(string Text, List<SearchHit> Hits)> FetchStatsGovAsync(string query, int? year, CancellationToken ct)
        => FetchSiteAsync("stats.gov.cn", query, year, ct);

    /// <summary>中经数据：site:cei.cn 检索并读前几页正文。</summary>
    public static Task<(string Text, List<SearchHit> Hits)> FetchCeiAsync(string query, int? year, CancellationToken ct)
        => FetchSiteAsync("cei.cn", query, year, ct);

    /// <summary>省统计局：按注册表的省统计局站点检索；省份未知时按“省名+统计局”全网检索。</summary>
    public static Task<(string Text, List<SearchHit> Hits)> FetchProvinceStatsAsync(string province, string query, int? year, CancellationToken ct)
    {
        var name = (province ?? string.Empty).Trim();
        return AuthoritativeSourceRegistry.ProvinceStatsUrls.TryGetValue(name, out var url)
            ? FetchSiteAsync(new Uri(url).Host, query, year, ct)
            : FetchSiteAsync(string.Empty, name + "统计局 " + query, year, ct);
    }

    /// <summary>网页搜索，返回至多 max 条命中。搜索失败按无结果处理。</summary>
    public static async Task<List<SearchHit>> SearchAsync(string query, CancellationToken ct, int max = 8)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        string html;
        try
        {
            html = await Api.GetStringAsync($"{WebSearchUrl}?q={Uri.EscapeDataString(query.Trim())}&count={max}", ct).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return [];
        }

        var hits = new List<SearchHit>();
        // 每条结果是一个 <li class="b_algo">：<h2><a href>标题</a></h2> … <p>摘要</p>
        foreach (var block in html.Split("class=\"b_algo\"").Skip(1))
        {
            var link = HitLink.Match(block);
            if (!link.Success)
            {
                continue;
            }

            var href = WebUtility.HtmlDecode(link.Groups[1].Value).Trim();
            if (!Uri.TryCreate(href, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || hits.Any(h => h.Url == href))
            {
                continue;
            }

            var snippet = HitSnippet.Match(block[(link.Index + link.Length)..]);
            hits.Add(new SearchHit
            {
                Title = HtmlToText(link.Groups[2].Value),
                Url = href,
                Snippet = snippet.Success ? HtmlToText(snippet.Groups[1].Value) : string.Empty
            });
            if (hits.Count >= max)
            {
                break;
            }
        }

        return hits;
    }

    /// <summary>
    /// 抓取任意网页并转成纯文本。地址与每一跳重定向都先经 UrlSafety 校验，被拒绝时返回带错误的
    /// FetchedPage（不抛异常）；非文本内容不读。
    /// </summary>
    public static async Task<FetchedPage> FetchUrlAsync(string url, CancellationToken ct)
    {
        var requested = url ?? string.Empty;
        var current = requested.Trim();
        try
        {
            for (var hop = 0; hop <= 5; hop++)
            {
                var (ok, error) = await UrlSafety.ValidateAsync(current, ct).ConfigureAwait(false);
                if (!ok)
                {
                    return new FetchedPage { Url = requested, FinalUrl = current, Error = error };
                }

                using var response = await Pages.GetAsync(current, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                if (status is >= 300 and < 400 && response.Headers.Location is { } location)
                {
                    current = new Uri(new Uri(current), location).ToString();
                    continue;
                }

                var mediaType = response.Content.Headers.ContentType?.MediaType ?? "text/html";
                if (!mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) && !mediaType.Contains("html", StringComparison.OrdinalIgnoreCase)
                    && !mediaType.Contains("json", StringComparison.OrdinalIgnoreCase) && !mediaType.Contains("xml", StringComparison.OrdinalIgnoreCase))
                {
                    return new FetchedPage { Url = requested, FinalUrl = current, StatusCode = status, Error = "不是网页正文（" + mediaType + "）" };
                }

                var html = await ReadTextAsync(response, ct).ConfigureAwait(false);
                var title = TitleTag.Match(html);
                var text = HtmlToText(html);
                return new FetchedPage
                {
                    Url = requested,
                    FinalUrl = current,
                    Title = title.Success ? HtmlToText(title.Groups[1].Value) : string.Empty,
                    Text = text,
                    StatusCode = status,
                    Error = response.IsSuccessStatusCode ? (string.IsNullOrWhiteSpace(text) ? "正文为空" : string.Empty) : "HTTP " + status
                };
            }

            return new FetchedPage { Url = requested, FinalUrl = current, Error = "重定向次数过多" };
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return new FetchedPage { Url = requested, FinalUrl = current, Error = ex.Message };
        }
    }

    private static async Task<(string Text, List<SearchHit> Hits)> FetchSiteAsync(string site, string query, int? year, CancellationToken ct)
    {
        var q = (site.Length > 0 ? "site:" + site + " " : string.Empty) + (query ?? string.Empty).Trim() + (year is { } y ? " " + y : string.Empty);
        var hits = await SearchAsync(q, ct, 5).ConfigureAwait(false);
        var text = new StringBuilder();
        // 搜索结果地址来自网页，经 FetchUrlAsync（UrlSafety）读取；读不到的跳过。
        foreach (var hit in hits.Take(3))
        {
            var page = await FetchUrlAsync(hit.Url, ct).ConfigureAwait(false);
            if (!page.Ok)
            {
                continue;
            }

            text.Append('【').Append(page.Title.Length > 0 ? page.Title : hit.Title).Append("】").AppendLine(page.FinalUrl);
            text.AppendLine(page.Text.Length <= 6000 ? page.Text : page.Text[..6000] + "…").AppendLine();
        }

        return (text.ToString().Trim(), hits);
    }

    private static async Task<string> ReadTextAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        var charset = response.Content.Headers.ContentType?.CharSet;
        if (string.IsNullOrWhiteSpace(charset))
        {
            var meta = MetaCharset.Match(Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 4096)));
            charset = meta.Success ? meta.Groups[1].Value : "utf-8";
        }

        Encoding encoding;
        try
        {
            encoding = Encoding.GetEncoding(charset.Trim('"', '\'', ' '));
        }
        catch (ArgumentException)
        {
            encoding = Encoding.UTF8;
        }

        return encoding.GetString(bytes);
    }

    /// <summary>HTML → 纯文本：去脚本/样式/注释，单元格以 " | " 分隔，块级结尾换行，合并空白，去空行。</summary>
    private static string HtmlToText(string html)
    {
        var s = DropBlocks.Replace(html ?? string.Empty, " ");
        s = CellEnd.Replace(s, " | ");
        s = LineEnd.Replace(s, "\n");
        s = WebUtility.HtmlDecode(Tag.Replace(s, " "));
        var lines = s.Split('\n')
            .Select(l => Blank.Replace(l, " ").Trim().Trim('|').Trim())
            .Where(l => l.Length > 0);
        var text = string.Join("\n", lines);
        return text.Length <= 20000 ? text : text[..20000];
    }

    private static string Str(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : string.Empty
            : string.Empty;
}
