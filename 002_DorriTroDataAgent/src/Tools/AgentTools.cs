/*
 * Exposes the assistant's callable tools over one shared run context: each method reads the
 * request and parsed topic profile from it, calls a fetcher or validator, and writes results back.
 * Structured fetchers add records straight into the context. Page and search fetchers only return
 * text, which the assistant must turn into records and send back through SubmitRecords. Every
 * source fetch also appends an attempt entry, so later reporting can show what was tried.
 * CrossValidate and Finalize both recompute the report from all records so far and store it as the
 * context's last report; Finalize also marks the run as ended.
 */
using System.ComponentModel;
using System.Text.Json;
using DorriTro.DataAgent.Models;
using DorriTro.DataAgent.Sources;
using DorriTro.DataAgent.Validation;

namespace DorriTro.DataAgent.Tools;

public sealed class AgentTools
{
    /// <summary>
    /// Every tool reads and mutates this one context, so all tools built on it see the same
    /// records, attempts and report.
    /// </summary>
    private readonly DataAgentRunContext _context;

    public AgentTools(DataAgentRunContext context)
    {
        _context = context;
    }

    [Description("返回当前选题的解析结果：地域、行业、指标、单位、建议来源。无需参数。")]
    public string GetTopicProfile()
    {
        var p = _context.Profile;
        // A unit given in the request overrides the profile's parsed unit; a whitespace-only
        // request unit counts as not given.
        return AgentJson.Serialize(new
        {
            topic = p.Topic,
            region = p.Region,
            regionType = p.RegionType,
            province = p.Province,
            industry = p.Industry,
            metric = p.Metric,
            unit = string.IsNullOrWhiteSpace(_context.Request.Unit) ? p.Unit : _context.Request.Unit,
            isGlobal = p.IsGlobal,
            isPlatform = p.IsPlatform,
            suggestedSources = p.SuggestedSources,
            yearRange = $"{_context.Request.StartYear}-{_context.Request.EndYear}",
            rosterCount = _context.Request.Roster.Count
        });
    }

    [Description("列出当前选题可用的权威来源及降级顺序。无需参数。")]
    public string ListAuthoritativeSources()
    {
        // The list keeps the order that Suggest returns, so the assistant sees the fallback
        // sequence unchanged.
        var rows = AuthoritativeSourceRegistry.Suggest(_context.Profile)
            .Select(s => new
            {
                id = s.Id,
                name = s.Name,
                tier = s.Tier,
                scope = s.Scope,
                url = s.Url,
                access = s.Access,
                notes = s.Notes
            })
            .ToList();
        return AgentJson.Serialize(rows);
    }

    [Description("从世界银行公开 API 获取跨国年度指标。entitiesCsv 是逗号分隔的国家名（如“中国,美国,日本”）；留空则自动按选题决定。")]
    public async Task<string> FetchWorldBank(string entitiesCsv)
    {
        // Unlike FetchEastMoney, an empty or blank list does not stop the call; an empty entity
        // list is passed on to the fetcher.
        var entities = SplitEntities(entitiesCsv);
        var records = await HttpSourceFetchers.FetchWorldBankAsync(
            _context.Profile,
            entities,
            _context.Request.StartYear,
            _context.Request.EndYear,
            _context.Ct).ConfigureAwait(false);
        // added counts only the records the context accepted, which can be fewer than were
        // fetched, and the attempt status follows added rather than the fetched count.
        var added = _context.AddRecords(records, "世界银行公开数据", "https://data.worldbank.org/");
        _context.Attempts.Add(new AgentSourceAttempt
        {
            Name = "世界银行公开数据",
            Url = "https://data.worldbank.org/",
            Status = added > 0 ? "ok" : "empty",
            RecordCount = added
        });
        // Three outcomes get different replies: when some records are accepted, up to four samples
        // are shown; when records were fetched but none accepted, and when nothing was fetched,
        // the assistant gets separate hints.
        var note = added > 0
            ? "样例：" + Sample(records)
            : (records.Count > 0
                ? "抓到了数据，但单位与用户指定单位不兼容（通常是美元 vs 人民币），已跳过；请改用国家统计局/中经数据的人民币口径。"
                : "可能是该指标未映射到世界银行，请换用其他来源。");
        return $"世界银行：抓取 {records.Count} 条，新增 {added} 条。{note}";
    }

    [Description("从东方财富获取股票/上市公司年度收盘价。entitiesCsv 是逗号分隔的公司名（如“贵州茅台,五粮液”）。")]
    public async Task<string> FetchEastMoney(string entitiesCsv)
    {
        var entities = SplitEntities(entitiesCsv);
        // An empty list returns a prompt right away, without calling the fetcher or logging an
        // attempt.
        if (entities.Count == 0)
        {
            return "请提供至少一个公司/股票名称。";
        }

        var records = await HttpSourceFetchers.FetchEastMoneyAsync(entities, _context.Request.StartYear, _context.Request.EndYear, _context.Ct).ConfigureAwait(false);
        var added = _context.AddRecords(records, "东方财富证券历史行情", "https://www.eastmoney.com/");
        _context.Attempts.Add(new AgentSourceAttempt
        {
            Name = "东方财富证券历史行情",
            Url = "https://www.eastmoney.com/",
            Status = added > 0 ? "ok" : "empty",
            RecordCount = added
        });
        return $"东方财富：抓取 {records.Count} 条，新增 {added} 条。" + (added == 0 ? "未找到对应股票代码。" : "");
    }

    [Description("用站内检索抓取国家统计局/国家数据的公开页面正文。topic 留空则用当前选题；year 可空。返回网页正文，需你用 submit_records 提取数据。")]
    public async Task<string> FetchStatsGov(string topic, int year = 0)
    {
        var query = string.IsNullOrWhiteSpace(topic) ? _context.Request.Topic : topic;
        // A year of zero or below becomes null, so no year is passed to the search.
        var (text, hits) = await HttpSourceFetchers.FetchStatsGovAsync(query, year > 0 ? year : null, _context.Ct).ConfigureAwait(false);
        // For page sources, RecordCount holds the number of search hits, not records, since
        // nothing is added to the context here.
        _context.Attempts.Add(new AgentSourceAttempt
        {
            Name = "国家统计局/国家数据",
            Url = "https://data.stats.gov.cn/",
            Status = string.IsNullOrWhiteSpace(text) ? "empty" : "ok",
            RecordCount = hits.Count
        });
        // Text that is blank, shorter than 200 characters or containing the frame-page marker is
        // treated as unreadable. A merely short page was still logged above as ok, because that
        // status checks only for blank text.
        if (string.IsNullOrWhiteSpace(text) || text.Contains("此网页使用了框架", StringComparison.Ordinal) || text.Length < 200)
        {
            // Without a year, the suggested search query uses the current local year.
            var y = year > 0 ? year : DateTime.Now.Year;
            return "国家统计局站内检索没有拿到可读正文（年鉴页可能是框架/图片）。" +
                   $"请改用 search_web 搜索 “{query} 国家统计局 统计公报 {y}” 或换中经数据/行业主管部门。";
        }

        return "国家统计局检索结果（请从正文提取逐年数值，再用 submit_records 提交）：\n" + text;
    }

    [Description("用站内检索抓取中经数据（中经网统计数据库）的公开页面正文。topic 留空则用当前选题；year 可空。")]
    public async Task<string> FetchCei(string topic, int year = 0)
    {
        var query = string.IsNullOrWhiteSpace(topic) ? _context.Request.Topic : topic;
        var (text, hits) = await HttpSourceFetchers.FetchCeiAsync(query, year > 0 ? year : null, _context.Ct).ConfigureAwait(false);
        _context.Attempts.Add(new AgentSourceAttempt
        {
            Name = "中经数据",
            Url = "https://ceidata.cei.cn/",
            Status = string.IsNullOrWhiteSpace(text) ? "empty" : "ok",
            RecordCount = hits.Count
        });
        // Only blank text counts as failure here; short pages are passed through unchanged.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "中经数据没有拿到公开正文（可能需要登录）。请改用 search_web 找公开摘要，或换 EPS/Wind 公开摘要/行业主管部门。";
        }

        return "中经数据检索结果（请从正文提取逐年数值，再用 submit_records 提交）：\n" + text;
    }

    [Description("用站内检索抓取选题所在省份统计局的公开页面正文。topic 留空则用当前选题；year 可空。")]
    public async Task<string> FetchProvinceStats(string topic, int year = 0)
    {
        var query = string.IsNullOrWhiteSpace(topic) ? _context.Request.Topic : topic;
        var province = _context.Profile.Province;
        // The attempt URL comes from the registry's province table and stays empty when the
        // profile has no province or the table lacks it; the fetch runs either way, even with a
        // blank province.
        var catalogUrl = string.IsNullOrWhiteSpace(province)
            ? string.Empty
            : AuthoritativeSourceRegistry.ProvinceStatsUrls.TryGetValue(province, out var u) ? u : string.Empty;
        var (text, hits) = await HttpSourceFetchers.FetchProvinceStatsAsync(province, query, year > 0 ? year : null, _context.Ct).ConfigureAwait(false);
        _context.Attempts.Add(new AgentSourceAttempt
        {
            Name = string.IsNullOrWhiteSpace(province) ? "省级统计局" : province + "统计局",
            Url = catalogUrl,
            Status = string.IsNullOrWhiteSpace(text) ? "empty" : "ok",
            RecordCount = hits.Count
        });
        if (string.IsNullOrWhiteSpace(text))
        {
            return "省级统计局没有拿到正文。请用 search_web 搜索该省市统计局/统计公报，或改用国家数据的分省数据。";
        }

        return "省级统计局检索结果（请从正文提取逐年数值，再用 submit_records 提交）：\n" + text;
    }

    [Description("搜索公开网页，返回标题、链接和摘要。query 使用自然语言或 site: 语法。")]
    public async Task<string> SearchWeb(string query)
    {
        // At most eight hits come back, numbered from 1, with the URL and snippet indented under
        // each title.
        var hits = await HttpSourceFetchers.SearchAsync(query, _context.Ct, 8).ConfigureAwait(false);
        if (hits.Count == 0)
        {
            return "没有搜索到结果。请换关键词，或直接使用 fetch_url 打开已知权威页面。";
        }

        return string.Join("\n", hits.Select((h, i) => $"{i + 1}. {h.Title}\n   {h.Url}\n   {h.Snippet}"));
    }

    [Description("抓取任意公开 http/https 网页并转成纯文本。用于中经数据、协会、年报、政府页面等。")]
    public async Task<string> FetchUrl(string url)
    {
        var page = await HttpSourceFetchers.FetchUrlAsync(url, _context.Ct).ConfigureAwait(false);
        // A failed fetch is reported as text rather than thrown, so the assistant can try another
        // URL.
        if (!page.Ok)
        {
            return $"抓取失败：{page.Error}（{url}）";
        }

        return $"标题：{page.Title}\n地址：{page.FinalUrl}\n正文：\n{page.Text}";
    }

    [Description("提交从联网检索/自身知识中提取的数据记录。recordsJson 可以是数组，也可以是 {\"records\":[...]}。" +
                 "每项字段：entity, year, value, unit, source, sourceUrl, tier(A/B/C/D), estimated。")]
    public string SubmitRecords(string recordsJson)
    {
        var records = ParseRecords(recordsJson);
        if (records.Count == 0)
        {
            return "没有解析到有效记录。请检查 JSON 字段：entity/year/value/unit/source/tier/estimated。";
        }

        var added = _context.AddRecords(records, "Agent 检索", "");
        // dropped counts every record AddRecords rejected, for any reason; for example, 10 parsed
        // and 7 added gives 3.
        var dropped = records.Count - added;
        // The range check uses min and max, so it still works when StartYear is after EndYear.
        // These diagnostic counts are taken over the parsed input, so they can overlap each other
        // and dropped.
        var outOfRange = records.Count(r =>
            r.Year < Math.Min(_context.Request.StartYear, _context.Request.EndYear) ||
            r.Year > Math.Max(_context.Request.StartYear, _context.Request.EndYear));
        var missingSource = records.Count(r => string.IsNullOrWhiteSpace(r.Source));
        var missingUrl = records.Count(r => string.IsNullOrWhiteSpace(r.SourceUrl));
        return $"已接收 {records.Count} 条，新增 {added} 条" +
               (dropped > 0 ? $"，去重/无效 {dropped} 条" : "") +
               (outOfRange > 0 ? $"，年份越界 {outOfRange} 条（已丢弃）" : "") +
               (missingSource > 0 ? $"，缺来源 {missingSource} 条（已补默认来源，但会降低可信度）" : "") +
               (missingUrl > 0 ? $"，缺来源链接 {missingUrl} 条（建议补 sourceUrl）" : "") +
               $"。当前共 {_context.Count} 条。";
    }

    [Description("查看当前数据缺口（按年份/条目）。无参数。")]
    public string FindGaps()
    {
        return _context.BuildGapSummary(40);
    }

    [Description("对已提交记录做交叉验证：同一条目同一年多来源比对，返回可信度、冲突、单源、估算统计。无参数。")]
    public string CrossValidate()
    {
        // Validation runs over every record so far, and the result replaces LastReport, so later
        // readers see the newest report.
        var (points, report) = CrossValidationEngine.Validate(_context.Records, _context.Request);
        _context.LastReport = report;
        // Only the first eight points marked as conflicting are quoted, in the order Validate
        // returned them.
        var conflicts = points
            .Where(p => string.Equals(p.Verification, "来源冲突", StringComparison.Ordinal))
            .Take(8)
            .Select(p => $"{p.Entity} {p.Year}：{p.Note}")
            .ToList();
        var text = new System.Text.StringBuilder();
        text.Append(report.ToSummary());
        if (conflicts.Count > 0)
        {
            text.Append("\n冲突样例：");
            foreach (var c in conflicts)
            {
                text.Append("\n  ").Append(c);
            }
        }

        // When the credibility gate fails, the reply names the target percentage and points the
        // assistant at single-source and conflicting points.
        if (!report.GatePassed)
        {
            text.Append("\n未达目标 ").Append(_context.Request.TargetCredibility).Append("%：请继续用 search_web / fetch_url / 其他来源补数据，优先补单源点和冲突点。");
        }

        return text.ToString();
    }

    [Description("结束本次取数，返回最终摘要。只有在可信度达标或已穷尽来源时调用。无参数。")]
    public string Finalize()
    {
        // Finalized is set before validation, so the run counts as ended even if Validate throws.
        _context.Finalized = true;
        // Only the report is kept here; the per-point results are discarded.
        var report = CrossValidationEngine.Validate(_context.Records, _context.Request).Item2;
        _context.LastReport = report;
        return "已结束。" + report.ToSummary() + "。当前记录 " + _context.Count + " 条。";
    }

    private static List<string> SplitEntities(string? csv)
    {
        // Splits on ASCII and full-width commas, the enumeration comma, semicolons and newlines,
        // then trims, drops empty entries, removes exact duplicates and keeps the first 30. For
        // example, "A，B, A" gives [A, B].
        return (csv ?? string.Empty)
            .Split(new[] { ',', '，', '、', '；', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Take(30)
            .ToList();
    }

    /// <summary>
    /// Accepts several shapes, tried in order: a bare array, an object with a non-empty records
    /// list, a single record object with an entity property, then an array under data, items or
    /// list. Blank input or any other shape gives an empty list.
    /// </summary>
    private static List<AgentDataRecord> ParseRecords(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        var trimmed = json.Trim();
        try
        {
            if (trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                return JsonSerializer.Deserialize(trimmed, AgentJsonContext.Default.AgentDataRecordArray)?.ToList()
                       ?? [];
            }

            // A wrapper whose records list is missing or empty falls through to the remaining
            // shapes instead of returning.
            var wrapper = JsonSerializer.Deserialize(trimmed, AgentJsonContext.Default.AgentRecordSubmission);
            if (wrapper?.Records is { Count: > 0 } items)
            {
                return items;
            }

            // The document is parsed only after the typed attempts, so malformed JSON usually
            // throws earlier and lands in the loose fallback.
            using var doc = JsonDocument.Parse(trimmed);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("entity", out _))
            {
                var single = JsonSerializer.Deserialize(trimmed, AgentJsonContext.Default.AgentDataRecord);
                if (single is not null)
                {
                    return [single];
                }
            }

            foreach (var key in new[] { "data", "items", "list" })
            {
                if (doc.RootElement.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    var many = JsonSerializer.Deserialize(arr.GetRawText(), AgentJsonContext.Default.AgentDataRecordArray);
                    if (many is { Length: > 0 })
                    {
                        return many.ToList();
                    }
                }
            }
        }
        catch
        {
            // 尝试宽松解析。
            try
            {
                // The loose pass runs only after an exception and only reads a list. It uses the
                // shared serializer options instead of the generated context, and a second failure
                // yields an empty list.
                var loose = JsonSerializer.Deserialize<List<AgentDataRecord>>(trimmed, AgentJson.Options);
                if (loose is not null)
                {
                    return loose;
                }
            }
            catch
            {
            }
        }

        return [];
    }

    private static string Sample(IReadOnlyList<AgentDataRecord> records)
    {
        // Takes the first four records and formats each value with G6 in the invariant culture;
        // for example, 12.3456789 becomes 12.3457.
        return string.Join("；", records.Take(4).Select(r => $"{r.Entity}{r.Year}={r.Value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)}{r.Unit}"));
    }
}
