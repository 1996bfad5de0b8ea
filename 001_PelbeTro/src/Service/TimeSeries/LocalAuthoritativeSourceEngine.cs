/*
 * 本地权威源引擎：取数 Agent 没拿到数据时由 AiTimeSeriesFetchService 调用。先用 DorriTro.DataAgent 的
 * TopicProfileParser 解析话题，再由 AuthoritativeSourceRegistry 挑出该话题最权威的发布机构；然后让模型
 * 只按这些机构公开发布的数据，给名册各条目逐年取值（TimeSeriesPrompt.BuildBatchPrompt 的口径），用
 * TimeSeriesJsonParser 解析。只收非估算的正数；一个都没有时 source 与 unit 为 null、byName 为空。
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorriTro.DataAgent.Sources;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.AI;

namespace PelbeTro.Service.TimeSeries;

public static class LocalAuthoritativeSourceEngine
{
    public static async Task<(string? source, string? unit, Dictionary<string, Dictionary<int, double>> byName)> TryFetchAuthoritativeAsync(
        string topic,
        string unit,
        List<string> roster,
        int startYear,
        int endYear,
        IAIChatService chatService,
        Action<string> report,
        CancellationToken cancellationToken)
    {
        var byName = new Dictionary<string, Dictionary<int, double>>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(topic) || roster is not { Count: > 0 })
            return (null, null, byName);

        // 话题 → 地域/行业/指标 → 权威机构（按等级与地域范围排好序）
        var profile = TopicProfileParser.Parse(topic, unitHint: unit);
        var authorities = AuthoritativeSourceRegistry.Suggest(profile).Take(3).Select(s => s.Name).ToList();
        if (authorities.Count == 0)
            return (null, null, byName);
        var effectiveUnit = string.IsNullOrWhiteSpace(unit) ? profile.Unit : unit.Trim();
        report?.Invoke($"本地权威源引擎：按 {string.Join(" / ", authorities)} 的公开数据逐年取数");

        var task = AiFetchTask.Create(topic, effectiveUnit, startYear, endYear, roster.Count);
        var years = TimeSeriesPrompt.ExpandYears(task.StartYear, task.EndYear);
        var prompt = TimeSeriesPrompt.BuildBatchPrompt(task, years)
            + "\n\n【条目范围】只给以下条目，name 与下列写法逐字一致：" + string.Join("、", roster)
            + "\n【来源限定】只使用 " + string.Join("、", authorities) + " 公开发布的数据，source 写实际引用的机构名；这些机构查不到的条目或年份直接省略。";

        cancellationToken.ThrowIfCancellationRequested();
        string raw;
        try
        {
            raw = await chatService
                .StreamSendMessageAsync(prompt, imageBase64: null, onTextReceived: null, maxTokens: 4000, enableFailover: false)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // 调用方不接异常：请求失败同「没取到」，抓取接着走逐年模式
            report?.Invoke("本地权威源引擎请求失败：" + ex.Message);
            return (null, null, byName);
        }
        var parsed = TimeSeriesJsonParser.Parse(raw, years, effectiveUnit, task.TopN, task.StartYear, task.EndYear);
        if (!parsed.Success)
        {
            report?.Invoke("本地权威源引擎未取到数据：" + parsed.Error);
            return (null, null, byName);
        }

        string? source = null;
        foreach (var frame in parsed.Frames)
        {
            foreach (var item in frame.Items)
            {
                if (item.Estimated || item.Value <= 0 || string.IsNullOrWhiteSpace(item.Name)) continue;
                if (!byName.TryGetValue(item.Name, out var yearly))
                    byName[item.Name] = yearly = new Dictionary<int, double>();
                yearly[frame.Year] = item.Value;
                if (string.IsNullOrWhiteSpace(source) && !string.IsNullOrWhiteSpace(frame.Source))
                    source = frame.Source.Trim();
            }
        }
        if (byName.Count == 0)
            return (null, null, byName);
        report?.Invoke($"本地权威源引擎：取得 {byName.Count} 个条目的权威数据");
        return (source ?? authorities[0], effectiveUnit, byName);
    }
}
