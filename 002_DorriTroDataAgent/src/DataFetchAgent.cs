/*
 * Collects yearly statistics for a research topic in three stages: a parsed topic profile, anchor
 * records from fixed public sources, then a bounded loop of AI agent rounds that fill gaps through
 * tools. Every stage writes into one shared DataAgentRunContext. The agent tools, the prefetch
 * step and the loop all add records and source attempts to it. CrossValidationEngine is re-run on
 * those records after each round, and its report both decides whether to stop and feeds the next
 * round's prompt. The final validation produces the returned points, report and summary.
 */
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using DorriTro.DataAgent.AgentChat;
using DorriTro.DataAgent.Models;
using DorriTro.DataAgent.Sources;
using DorriTro.DataAgent.Tools;
using DorriTro.DataAgent.Validation;
using System.Text;
namespace DorriTro.DataAgent;
/// <summary>
/// 可通用运行的「取数 Agent」。
/// 任意主题：自动解析地域/行业/指标 -> 按行业适配的权威来源降级链逐条条目/逐年补数
/// -> 多来源交叉验证 -> 不达目标则换来源、换工具、换关键词继续补齐 -> 达标或穷尽来源。
/// </summary>
public sealed class DataFetchAgent
{
    /// <summary>
    /// Chat delegate that every round's PromptToolChatClient wraps, so all model calls go through
    /// it; a null value is rejected in the constructor.
    /// </summary>
    private readonly Func<string, int, CancellationToken, Task<string>> _chat;
    /// <summary>
    /// Optional sink for human-readable status lines; every call site uses ?.Invoke, so leaving it
    /// null just silences progress output.
    /// </summary>
    private readonly Action<string>? _progress;
    public DataFetchAgent(
        Func<string, int, CancellationToken, Task<string>> chat,
        Action<string>? progress = null)
    {
        _chat = chat ?? throw new ArgumentNullException(nameof(chat));
        _progress = progress;
    }
    public async Task<AgentFetchResult> FetchAsync(
        AgentFetchRequest request,
        CancellationToken ct = default)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.Topic))
            throw new ArgumentException("选题不能为空", nameof(request));
        // Normalising a null roster to an empty list lets later code call Roster.Count and
        // Roster.Take without null checks.
        request.Roster ??= [];
        ct.ThrowIfCancellationRequested();
        var profile = TopicProfileParser.Parse(
            request.Topic,
            request.RegionHint,
            request.IndustryHint,
            request.Unit);
        // Writes the parsed unit back onto the caller's request object, so the unit check in
        // prefetch, validation and the prompts all see the inferred unit, not a blank one.
        if (string.IsNullOrWhiteSpace(request.Unit))
            request.Unit = profile.Unit;
        var context = new DataAgentRunContext
        {
            Request = request,
            Profile = profile,
            Ct = ct
        };
        _progress?.Invoke("取数 Agent：" + profile.Describe());
        // Anchor sources run before any agent round, so round 1's prompt, gap summary and initial
        // report already include whatever they returned.
        await PrefetchDirectSourcesAsync(context, ct).ConfigureAwait(false);
        // Caps the loop at 1 to 5 rounds: MaxRounds 0 runs one round and MaxRounds 8 runs five.
        // The returned Rounds field carries this cap, not the number of rounds actually run.
        var rounds = Math.Clamp(request.MaxRounds, 1, 5);
        var (_, report) = CrossValidationEngine.Validate(context.Records, request);
        // Baseline for the no-progress check: the record count after prefetch, updated at the end
        // of each round that added records.
        var previousCount = context.Count;
        for (int round = 1; round <= rounds; round++)
        {
            ct.ThrowIfCancellationRequested();
            // Round 1 always runs, even when prefetch alone already passed the gate; later rounds
            // are skipped once the gate passes.
            if (report.GatePassed && round > 1) break;
            _progress?.Invoke($"取数 Agent 第 {round}/{rounds} 轮：可信度 {report.Credibility}%，" +
                $"已收集 {context.Count} 条，正在补齐缺口…");
            // A fresh tool set and agent are built each round, so no chat history carries over.
            // Continuity comes only from the shared context and the round prompt, which restates
            // the records, gaps and credibility.
            var tools = BuildTools(context);
            var agent = new ChatClientAgent(
                new PromptToolChatClient(_chat, request.MaxToolCallsPerRound),
                BuildSystemPrompt(request, profile),
                name: "DorriTroDataFetchAgent",
                description: "跨行业、跨地区、多来源交叉验证的数据取数 Agent",
                tools: tools);
            var prompt = BuildRoundPrompt(context, report, round, rounds);
            var before = context.Count;
            try
            {
                var response = await agent.RunAsync(prompt, cancellationToken: ct).ConfigureAwait(false);
                var text = response?.Text ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(text))
                    _progress?.Invoke("取数 Agent：" + Truncate(text, 240));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any non-cancellation failure ends the round without losing data: records the
                // tools already put into the context stay there and are validated below.
                _progress?.Invoke($"取数 Agent 第 {round} 轮异常（保留已有数据）：{ex.Message}");
            }
            (_, report) = CrossValidationEngine.Validate(context.Records, request);
            context.LastReport = report;
            _progress?.Invoke($"第 {round} 轮完成：新增 {context.Count - before} 条；{report.ToSummary()}");
            // Stops early when a round added nothing and the gate is still closed, so rounds that
            // make no progress do not keep spending model calls.
            if (context.Count == previousCount && !report.GatePassed)
            {
                _progress?.Invoke("取数 Agent：本轮没有新增记录，停止继续消耗调用。");
                break;
            }
            previousCount = context.Count;
            if (report.GatePassed) break;
        }
        // Final validation over all collected records; its points are the result, so a report from
        // inside the loop is never returned stale.
        var (points, finalReport) = CrossValidationEngine.Validate(context.Records, request);
        var summary = "取数完成：" + finalReport.ToSummary() + "。" +
            (finalReport.GatePassed
                ? $"已达到 {request.TargetCredibility}% 可信度目标。"
                : $"未达 {request.TargetCredibility}% 目标：已穷尽可用来源，剩余点按单源/估算标记，请人工复核或补充来源。");
        return new AgentFetchResult
        {
            Points = points,
            Report = finalReport,
            Attempts = context.Attempts.ToList(),
            Summary = summary,
            Rounds = rounds
        };
    }
    private async Task PrefetchDirectSourcesAsync(DataAgentRunContext context, CancellationToken ct)
    {
        var request = context.Request;
        var profile = context.Profile;
        // World Bank anchors are tried only for global topics or macro-style metrics, and only
        // when the unit is not tied to the Chinese currency.
        if (profile.IsGlobal || LooksLikeMacro(profile))
        {
            if (WorldBankUnitCompatible(request.Unit))
            {
                try
                {
                    var wb = await HttpSourceFetchers.FetchWorldBankAsync(profile, request.Roster,
                        request.StartYear, request.EndYear, ct).ConfigureAwait(false);
                    // The count of records the context actually accepted decides the status: "ok"
                    // when more than zero, "empty" otherwise.
                    var added = context.AddRecords(wb, "世界银行公开数据", "https://data.worldbank.org/");
                    context.Attempts.Add(new AgentSourceAttempt
                    {
                        Name = "世界银行公开数据", Url = "https://data.worldbank.org/",
                        Status = added > 0 ? "ok" : "empty", RecordCount = added
                    });
                    if (added > 0) _progress?.Invoke($"取数 Agent：世界银行锚点 {added} 条。");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A failed source is still logged as an attempt with its error message, so it
                    // shows up in the result's Attempts list.
                    context.Attempts.Add(new AgentSourceAttempt
                    {
                        Name = "世界银行公开数据", Url = "https://data.worldbank.org/",
                        Status = "error", Error = ex.Message
                    });
                }
            }
        }
        // Runs independently of the World Bank branch; a topic can trigger both, and a failure in
        // one does not skip the other.
        if (LooksLikeStock(profile, request.Topic))
        {
            try
            {
                var em = await HttpSourceFetchers.FetchEastMoneyAsync(request.Roster,
                    request.StartYear, request.EndYear, ct).ConfigureAwait(false);
                var added = context.AddRecords(em, "东方财富证券历史行情", "https://www.eastmoney.com/");
                context.Attempts.Add(new AgentSourceAttempt
                {
                    Name = "东方财富证券历史行情", Url = "https://www.eastmoney.com/",
                    Status = added > 0 ? "ok" : "empty", RecordCount = added
                });
                if (added > 0) _progress?.Invoke($"取数 Agent：东方财富锚点 {added} 条。");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                context.Attempts.Add(new AgentSourceAttempt
                {
                    Name = "东方财富证券历史行情", Url = "https://www.eastmoney.com/",
                    Status = "error", Error = ex.Message
                });
            }
        }
    }
    /// <summary>
    /// A blank unit counts as compatible. "亿美元" returns true on the US-dollar check first. "亿元" or
    /// "RMB" return false. A non-currency unit such as "万吨" falls through to true.
    /// </summary>
    private static bool WorldBankUnitCompatible(string unit)
    {
        if (string.IsNullOrWhiteSpace(unit)) return true;
        var u = unit.ToLowerInvariant();
        if (u.Contains("美元") || u.Contains("美金") || u.Contains("usd")) return true;
        if (u.Contains("人民币") || u.Contains("rmb") || u.Contains("cny") || u.Contains("元") && !u.Contains("美元"))
            return false;
        return true;
    }
    private static bool LooksLikeMacro(TopicProfile profile)
    {
        // Both fields are lower-cased so an upper-case "GDP" in the topic still matches.
        var text = (profile.Topic + " " + profile.Metric).ToLowerInvariant();
        return text.Contains("gdp") || text.Contains("人口") || text.Contains("人均") ||
               text.Contains("通胀") || text.Contains("失业") || text.Contains("寿命") ||
               text.Contains("碳排放") || text.Contains("制造业") || text.Contains("出口") ||
               text.Contains("进口") || text.Contains("债务");
    }
    private static bool LooksLikeStock(TopicProfile profile, string topic)
    {
        // Lower-casing lets "A股" match "a股". The "证券" keyword counts only when the parsed industry
        // is exactly "金融".
        var text = (topic + " " + profile.Industry + " " + profile.Metric).ToLowerInvariant();
        return text.Contains("股价") || text.Contains("股票") || text.Contains("市值") ||
               text.Contains("上市公司") || text.Contains("a股") || text.Contains("港股") ||
               (profile.Industry == "金融" && (text.Contains("证券")));
    }
    /// <summary>
    /// The string names registered here are the ones the system and round prompts tell the model to
    /// call. Renaming a tool means updating that prompt text too. Every tool shares the same
    /// context through one AgentTools instance.
    /// </summary>
    private static IList<AITool> BuildTools(DataAgentRunContext context)
    {
        var tools = new AgentTools(context);
        return new List<AITool>
        {
            AIFunctionFactory.Create(tools.GetTopicProfile,
                "get_topic_profile", "返回当前选题的解析结果（地域/行业/指标/单位/建议来源）"),
            AIFunctionFactory.Create(tools.ListAuthoritativeSources,
                "list_authoritative_sources", "列出当前选题可用的权威来源及降级顺序"),
            AIFunctionFactory.Create(tools.FetchWorldBank,
                "fetch_worldbank", "从世界银行公开 API 获取跨国年度指标"),
            AIFunctionFactory.Create(tools.FetchEastMoney,
                "fetch_eastmoney", "从东方财富获取股票/上市公司年度收盘价"),
            AIFunctionFactory.Create(tools.FetchStatsGov,
                "fetch_stats_gov", "站内检索并抓取国家统计局/国家数据的公开页面正文"),
            AIFunctionFactory.Create(tools.FetchCei,
                "fetch_cei", "站内检索并抓取中经数据的公开页面正文"),
            AIFunctionFactory.Create(tools.FetchProvinceStats,
                "fetch_province_stats", "站内检索并抓取选题所在省份统计局的公开页面正文"),
            AIFunctionFactory.Create(tools.SearchWeb,
                "search_web", "搜索公开网页，返回标题/链接/摘要"),
            AIFunctionFactory.Create(tools.FetchUrl,
                "fetch_url", "抓取任意公开 http/https 网页并转成纯文本"),
            AIFunctionFactory.Create(tools.SubmitRecords,
                "submit_records", "提交从网页/自身知识提取的数据记录"),
            AIFunctionFactory.Create(tools.FindGaps,
                "find_gaps", "查看当前数据缺口（按年份/条目）"),
            AIFunctionFactory.Create(tools.CrossValidate,
                "cross_validate", "对已提交记录做交叉验证并返回可信度"),
            AIFunctionFactory.Create(tools.Finalize,
                "finalize", "结束本次取数并返回最终摘要")
        };
    }
    /// <summary>
    /// Fixed rules for the agent: region defaults, the ordered source fallback chain, tier letters,
    /// the estimated flag and when to finalize. The 70% figure in these rules is literal text,
    /// while the round prompt uses request.TargetCredibility.
    /// </summary>
    private static string BuildSystemPrompt(AgentFetchRequest request, TopicProfile profile)
    {
        var builder = new StringBuilder();
        builder.AppendLine("你是晨帆的「数据取数 Agent」，由 Microsoft Agent Framework 驱动。");
        builder.AppendLine("你面向任意行业、任意地区、任意年份区间抓取公开数据，并用交叉验证提高可信度。");
        builder.AppendLine();
        builder.AppendLine("【硬性规则】");
        builder.AppendLine("1. 地域：绝不能默认贵阳/贵州。选题没写地区时按全国口径；写了省份/城市就按该省市；全球/各国选题走国际源。");
        builder.AppendLine("2. 行业：不限于任何行业。农业、工业、能源、汽车、钢铁、化工、食品、金融、房地产、外贸、零售、旅游、教育、医疗、交通、物流、电影、游戏、互联网、手机、人口、就业……都按同一套方法处理。");
        builder.AppendLine("3. 来源降级链（必须按这个顺序尝试，一个源查不到就换下一个）：");
        builder.AppendLine("   ① 国家统计局/国家数据/中国统计年鉴/统计公报；");
        builder.AppendLine("   ② 中经数据（中经网统计数据库）、EPS、Wind/iFinD 公开摘要；");
        builder.AppendLine("   ③ 行业主管部门/行业协会/行业年鉴；");
        builder.AppendLine("   ④ 上市公司年报/招股书/交易所公告；");
        builder.AppendLine("   ⑤ 平台官方数据/权威媒体；");
        builder.AppendLine("   ⑥ 确实没有公开数据时才估算，并把 estimated 设为 true。");
        builder.AppendLine("4. 每条记录必须有 source；尽量有 sourceUrl。tier：A=官方/一手，B=专业数据库/协会/年鉴，C=权威媒体/二手，D=估算/未知。");
        builder.AppendLine("5. 同一条目同一年尽量找 2 个独立来源；提交后调用 cross_validate 看可信度。");
        builder.AppendLine("6. 可信度低于 70% 时继续补：优先补“单源点”和“冲突点”，换来源、换关键词、换年份页面，不要重复已试过的来源。");
        builder.AppendLine("7. 严谨统计类禁止编造；娱乐/主观类可以估算，但必须 estimated=true。查不到就如实说查不到。");
        builder.AppendLine("8. 你可以使用自己的联网检索能力；也可以使用工具。工具一次调一个，格式严格遵守输出协议。");
        builder.AppendLine("9. 达到 70% 或确实穷尽来源后，调用 finalize 结束。");
        builder.AppendLine();
        builder.AppendLine("【选题画像】" + profile.Describe());
        builder.AppendLine("【选题性质】" + (request.IsStrict
            ? "严谨统计类：只能使用公开可查的真实数据，查不到就留缺口，禁止编造。"
            : "娱乐/主观类：可以使用公开榜单/平台数据，查不到可合理估算，但 estimated 必须为 true。"));
        // Min and Max order the years for display, so StartYear 2023 with EndYear 2018 prints
        // "2018-2023".
        builder.AppendLine("【年份】" + Math.Min(request.StartYear, request.EndYear) + "-" +
            Math.Max(request.StartYear, request.EndYear));
        builder.AppendLine("【单位】" + (string.IsNullOrWhiteSpace(request.Unit) ? "未指定（请使用该指标最通用的单位）" : request.Unit));
        return builder.ToString();
    }
    /// <summary>
    /// Per-round task text, rebuilt from the current context and report so each new agent sees the
    /// up-to-date state.
    /// </summary>
    private static string BuildRoundPrompt(
        DataAgentRunContext context,
        ValidationReport report,
        int round,
        int maxRounds)
    {
        var request = context.Request;
        var builder = new StringBuilder();
        builder.AppendLine("【任务】为「" + request.Topic + "」抓取 " +
            Math.Min(request.StartYear, request.EndYear) + "-" + Math.Max(request.StartYear, request.EndYear) + " 年数据。");
        // Lists at most 40 roster entries; with an empty roster, the model is told to derive the
        // entries itself before filling in years.
        builder.AppendLine("【名册】" + (request.Roster.Count == 0
            ? "未提供；请先用 get_topic_profile / 自身知识确定条目，再逐年补数。"
            : string.Join("、", request.Roster.Take(40))));
        builder.AppendLine("【已有记录】" + context.Count + " 条");
        // Record samples and gap summaries are truncated (32 records, 40 gaps) to bound prompt
        // size on large runs.
        if (context.Count > 0) builder.AppendLine(context.BuildRecordSample(32));
        builder.AppendLine();
        builder.AppendLine("【当前缺口】" + context.BuildGapSummary(40));
        builder.AppendLine();
        builder.AppendLine("【当前可信度】" + report.ToSummary());
        builder.AppendLine();
        builder.AppendLine("【本轮目标】第 " + round + "/" + maxRounds + " 轮。");
        // Chooses between gap-filling instructions and a cheap wrap-up. Credibility 55 with target
        // 70 gets the four-step fill list; 72 gets the finalize hint.
        if (report.Credibility < request.TargetCredibility)
        {
            builder.AppendLine("可信度未达 " + request.TargetCredibility + "%。请：");
            builder.AppendLine("1. 先调用 cross_validate 看哪些点是单源/冲突；");
            builder.AppendLine("2. 用 search_web / fetch_stats_gov / fetch_cei / fetch_province_stats / fetch_url 找新的独立来源；");
            builder.AppendLine("3. 把从网页正文提取的逐年数值用 submit_records 提交；");
            builder.AppendLine("4. 不要重复提交已有的同来源同值记录；不要编造。");
        }
        else
        {
            builder.AppendLine("可信度已达标。如果还有容易拿到的第二来源族，可补一次交叉核验；否则直接调用 finalize 结束，不要无谓消耗调用。");
        }
        builder.AppendLine();
        builder.AppendLine("建议起手：get_topic_profile → list_authoritative_sources → 按缺口选工具。");
        return builder.ToString();
    }
    /// <summary>
    /// Used to shorten the agent's reply for progress output: a 300-character reply becomes its
    /// first 240 characters plus an ellipsis, and null or empty text becomes empty.
    /// </summary>
    private static string Truncate(string text, int max)
        => string.IsNullOrEmpty(text) ? string.Empty : text.Length <= max ? text : text[..max] + "…";
}
