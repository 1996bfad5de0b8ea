/*
 * Builds and persists a year-by-year ranked dataset for one fetch task, resuming from whatever the
 * local store already holds. RunAsync is the only public entry point. It loads or creates the
 * dataset, classifies the topic and fixes a roster of entries. It then fills years either per
 * roster entry, three years at a time, or by ranked year batches when no roster is usable.
 * Afterwards it cross-checks against a second source family, lets a planning loop pick new sources
 * for remaining gaps, runs local magnitude and outlier repairs plus a model review, interpolates,
 * extends and scores credibility. The task and dataset objects are shared mutable state, saved to
 * the store after almost every change so an interrupted run can continue from task.NextYear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelbeTro.Helpers;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.AI;

namespace PelbeTro.Service.TimeSeries;

/// <summary>
/// 柱状图/折线图的 AI 联网抓取与本地保存。与儿童绘本取数链路解耦。
/// </summary>
public sealed class AiTimeSeriesFetchService
{
    /// <summary>
    /// Chat client used for every model call; set once in the constructor, which rejects null.
    /// </summary>
    private readonly IAIChatService _chatService;
    /// <summary>
    /// Upper bound of tries for one roster request, one year batch and one gap-fill prompt; each
    /// failed try except the last waits for the matching entry of RetryDelays.
    /// </summary>
    private const int MaxAttemptsPerBatch = 3;

    /// <summary>
    /// "复盘缺口 → 联网找新来源 → 再取数 → 再复盘"，最多两轮。
    /// </summary>
    private async Task<int> RunSourceAgentAsync(
        AiFetchTask task, TimeSeriesDataset dataset, IProgress<AiFetchProgress>? progress, CancellationToken cancellationToken)
    {
        // The roster is the stored list when present, otherwise every distinct trimmed item name
        // seen in any frame; with neither there is nothing to measure gaps against, so no round
        // runs and 0 is returned.
        var roster = BuildEffectiveRoster(dataset);
        if (roster.Count == 0) return 0;

        // tried holds every source name already dispatched in any round; it is sent to the
        // planning prompt and also used to drop repeat suggestions. usedSources keeps, in
        // first-success order, only sources that actually returned items.
        var tried = new List<string>();
        var usedSources = new List<string>();
        var fetched = 0;
        var filled = 0;

        // At most two rounds, and dispatching stops once 12 fetch jobs have been counted across
        // rounds, which bounds the per-source fetch calls at 12 however many sources and gaps are
        // found.
        for (var round = 1; round <= 2 && fetched < 12; round++)
        {
            // Up to six gap years per round, nearest to existing data first; gaps are recomputed
            // each round, so years filled in round 1 drop out of round 2.
            var gaps = FindDataGaps(dataset, task, roster, 6);
            if (gaps.Count == 0) break;

            // Builds the gap summary for the planner, e.g. "2014 年整年缺失；2016 年缺 3 项（A、B、C）",
            // listing at most six missing names per year.
            var gapText = string.Join("；", gaps.Select(g => g.WholeYear
                ? $"{g.Year} 年整年缺失"
                : $"{g.Year} 年缺 {g.Missing.Count} 项（{string.Join("、", g.Missing.Take(6))}）"));
            Report(progress, task, gaps.Select(g => g.Year).ToList(),
                $"取数 Agent 第 {round} 轮：复盘缺口，正在规划来源…");

            var plan = new List<TimeSeriesPrompt.SourceSuggestion>();
            // A planning failure other than cancellation leaves plan empty, which ends the loop
            // through the picked.Count check below instead of throwing.
            try
            {
                var planPrompt = TimeSeriesPrompt.BuildSourcePlanPrompt(task, gapText, tried);
                var planRaw = await _chatService.SendMessageAsync(planPrompt, imageBase64: null).ConfigureAwait(false);
                plan = TimeSeriesPrompt.ParseSourcePlan(planRaw);
            }
            catch (OperationCanceledException) { throw; }
            catch { /* 规划失败就停手 */ }

            // Keeps at most three new suggestions: blank names are dropped, and names whose
            // normalized key matches anything in tried are skipped, so a source is not queried
            // again even when the model spells it slightly differently.
            var picked = plan
                .Where(s => !string.IsNullOrWhiteSpace(s.Name))
                .Where(s => !tried.Any(t => TimeSeriesGapFiller.NormalizeKey(t) == TimeSeriesGapFiller.NormalizeKey(s.Name)))
                .Take(3)
                .ToList();

            if (picked.Count == 0)
            {
                Report(progress, task, gaps.Select(g => g.Year).ToList(),
                    "取数 Agent：没有更多可用来源，停止补数（保留已有数据与估算）");
                break;
            }

            Report(progress, task, gaps.Select(g => g.Year).ToList(),
                "取数 Agent：准备从 " + string.Join(" / ", picked.Select(s => s.Name)) + " 取数");

            // 每来源 × 每缺口年份 各发一次，最多 3 路并发。
            var gate = new SemaphoreSlim(3, 3);
            // One job per source and gap year; 3 sources and 6 gaps would make 18, but the cap
            // below keeps fetched plus queued jobs at 12 or fewer.
            var jobs = new List<Task<(int Year, string Source, List<TimeSeriesPoint> Items)>>();
            foreach (var picked0 in picked)
            {
                // Marked as tried before its jobs run, so even a source that returns nothing is
                // excluded from the next round.
                tried.Add(picked0.Name);
                foreach (var gap in gaps)
                {
                    // Stops queuing for this source once the 12-job budget is reached; later
                    // sources in picked are still added to tried but queue nothing.
                    if (fetched + jobs.Count >= 12) break;
                    var year = gap.Year;
                    var missing = gap.Missing;
                    // Anchors are the items of the latest earlier year that has data, given to the
                    // prompt as a scale reference; null when the gap precedes all known data.
                    var anchors = dataset.Frames
                        .Where(f => f.Year < year && f.Items.Count > 0)
                        .OrderByDescending(f => f.Year)
                        .FirstOrDefault()?.Items;
                    // Copies the loop variable so each queued lambda captures its own source; year
                    // and missing are likewise per-iteration locals.
                    var pickedSource = picked0;
                    jobs.Add(Task.Run(async () =>
                    {
                        // The semaphore keeps at most three fetches in flight and is released in
                        // finally, so a failed fetch never blocks the remaining jobs.
                        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                            var items = await FetchYearFromSourceAsync(task, pickedSource, year, missing, anchors, cancellationToken).ConfigureAwait(false);
                            return (year, pickedSource.Name, items);
                        }
                        finally { gate.Release(); }
                    }, cancellationToken));
                }
            }

            // FetchYearFromSourceAsync turns every failure except cancellation into an empty list,
            // so WhenAll here only throws when the run is cancelled.
            var results = await Task.WhenAll(jobs).ConfigureAwait(false);
            // Every dispatched job counts against the 12-job budget, whether it returned items or
            // not.
            fetched += results.Length;

            foreach (var src in results.Where(r => r.Items.Count > 0).Select(r => r.Source))
                if (!usedSources.Contains(src, StringComparer.Ordinal)) usedSources.Add(src);

            // 同年多源：按年合并，取中位数；各来源相差较大时标记为估算。
            foreach (var group in results.Where(r => r.Items.Count > 0).GroupBy(r => r.Year))
            {
                // Each year's non-empty results are merged once; the dataset is sorted and dataset
                // and task are saved only when at least one item was actually added.
                var filledNow = MergeMultiSource(dataset, group.Key, group.Select(r => r.Items).ToList(), task.TopN, roster);
                if (filledNow <= 0) continue;
                filled += filledNow;
                dataset.SortFrames();
                TimeSeriesStore.SaveDataset(dataset);
                task.CompletedYears = dataset.YearCount;
                TimeSeriesStore.SaveTask(task);
            }

            Report(progress, task, gaps.Select(g => g.Year).ToList(),
                $"取数 Agent 第 {round} 轮完成：补回 {filled} 条（共 {dataset.YearCount}/{task.TotalYears} 年）");
        }

        // 记下真正用过的来源
        if (filled > 0 && usedSources.Count > 0)
        {
            // Replaces the dataset source line with up to three sources that really delivered
            // items, and only when the agent filled something.
            dataset.Source = string.Join(" / ", usedSources.Take(3));
            TimeSeriesStore.SaveDataset(dataset);
        }
        // Returns the number of items added across all rounds; 0 when nothing was filled or no
        // roster exists.
        return filled;
    }

    /// <summary>
    /// Prefers the explicit roster; otherwise derives one from names already in the frames, trimmed
    /// and de-duplicated with ordinal comparison, so names differing only in case stay separate
    /// entries.
    /// </summary>
    private static List<string> BuildEffectiveRoster(TimeSeriesDataset dataset)
    {
        var roster = dataset.Roster;
        if (roster is { Count: > 0 }) return dataset.Roster!;

        return dataset.Frames
            .SelectMany(f => f.Items)
            .Where(i => !string.IsNullOrWhiteSpace(i.Name))
            .Select(i => i.Name.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// One year that needs work: Missing lists roster names absent from that year's frame, and
    /// WholeYear is true when every roster name is missing, whether or not a frame exists.
    /// </summary>
    private sealed class DataGap
    {
        public int Year { get; init; }
        public bool WholeYear { get; init; }
        public List<string> Missing { get; init; } = new();
    }

    /// <summary>
    /// 名册里整年缺失的年份、以及年份虽存在但缺了至少 2 项的年份。
    /// </summary>
    private static List<DataGap> FindDataGaps(TimeSeriesDataset dataset, AiFetchTask task, IReadOnlyList<string> roster, int maxYears)
    {
        // An empty roster yields no gaps, which callers treat as nothing to do.
        var gaps = new List<DataGap>();
        if (roster is null || roster.Count == 0) return gaps;

        // Years that already hold items, used only to rank gaps by distance to real data; e.g.
        // with known years 2015–2018, gaps 2013, 2019 and 2020 get distances 2, 1 and 2 and come
        // out as 2019, 2020, 2013.
        var knownYears = dataset.Frames.Where(f => f.Items.Count > 0).Select(f => f.Year).Distinct().ToList();
        // Never scans the current calendar year or later even when the task range reaches it; a
        // task ending this year is scanned only up to last year.
        var endYear = Math.Min(task.EndYear, DateTime.Now.Year - 1);

        for (var year = task.StartYear; year <= endYear; year++)
        {
            var frame = dataset.Frames.FirstOrDefault(f => f.Year == year);
            // Presence is compared on normalized keys, so a name written slightly differently in
            // the frame still counts as covered.
            var present = frame is null
                ? new HashSet<string>(StringComparer.Ordinal)
                : frame.Items.Select(i => TimeSeriesGapFiller.NormalizeKey(i.Name)).ToHashSet(StringComparer.Ordinal);

            var missing = roster.Where(n => !present.Contains(TimeSeriesGapFiller.NormalizeKey(n))).ToList();
            if (missing.Count == 0) continue;

            // 只缺一项通常是名称差异，不值得再去搜一遍。
            if (missing.Count < roster.Count && missing.Count < 2) continue;
            // A year is kept when every roster entry is missing or at least two are; with a
            // 10-name roster, 1 missing is skipped, 2 missing is a partial gap, and 10 missing is
            // a whole-year gap.
            gaps.Add(new DataGap { Year = year, Missing = missing, WholeYear = missing.Count == roster.Count });
        }

        // 离已有年份越近越优先，同距离时靠后的年份优先
        return gaps.OrderBy(g => knownYears.Count == 0 ? 0 : knownYears.Min(y => Math.Abs(y - g.Year)))
            .ThenByDescending(g => g.Year)
            .Take(maxYears)
            .ToList();
    }

    /// <summary>让指定来源查一年，只补已知名单里缺的条目。</summary>
    private async Task<List<TimeSeriesPoint>> FetchYearFromSourceAsync(
        AiFetchTask task, TimeSeriesPrompt.SourceSuggestion source, int year, IReadOnlyList<string> missingNames, IReadOnlyList<TimeSeriesPoint>? anchors, CancellationToken cancellationToken)
    {
        try
        {
            // Restricts the model to this one source and its direct reposts and tells it to omit
            // rather than substitute; the URL part appears only when the plan supplied one.
            var sourceLine = $"「{source.Name}」{(string.IsNullOrWhiteSpace(source.Url) ? string.Empty : $"（{source.Url}）")}" +
                             "：只使用该来源及其直接转载页；查不到就省略，不要用其他来源补。";
            // At most 20 names are asked per prompt, while the parser's expected count below still
            // comes from the full missing list clamped to 3–30.
            var names = missingNames.Take(20).ToList();
            var prompt = TimeSeriesPrompt.BuildRosterYearPrompt(task, year, names, anchors, sourceLine);

            // Streamed call with failover disabled and a 4000-token cap; any exception falls to
            // the catch below and yields an empty list.
            var raw = await _chatService
                .StreamSendMessageAsync(prompt, imageBase64: null, onTextReceived: null, maxTokens: 4000, enableFailover: false)
                .ConfigureAwait(false);
            // Parsed for this single year only; a failed parse or a missing frame gives an empty
            // list, never null.
            var parsed = TimeSeriesJsonParser.Parse(raw, new[] { year }, task.Unit, Math.Clamp(missingNames.Count, 3, 30),
                task.StartYear, task.EndYear);
            return parsed.Success ? parsed.Frames.FirstOrDefault(f => f.Year == year)?.Items ?? new() : new();
        }
        catch (OperationCanceledException) { throw; }
        catch { return new(); }
    }

    /// <summary>
    /// 同年多源融合：归一化键对齐名册 → 取中位数 → 各来源相差较大时标记为估算。
    /// </summary>
    private static int MergeMultiSource(TimeSeriesDataset dataset, int year, IReadOnlyList<List<TimeSeriesPoint>> lanes, int topN, IReadOnlyList<string>? roster)
    {
        // Points from all sources are pooled under the normalized key of the normalized name;
        // blank names and non-positive values are dropped first, so every pooled value is strictly
        // positive.
        var mergedByKey = new Dictionary<string, List<TimeSeriesPoint>>(StringComparer.Ordinal);
        foreach (var lane in lanes)
        {
            foreach (var p in lane)
            {
                if (p is null || string.IsNullOrWhiteSpace(p.Name) || p.Value <= 0) continue;
                var k = TimeSeriesGapFiller.NormalizeKey(IndustryNameNormalizer.Normalize(p.Name));
                if (!mergedByKey.TryGetValue(k, out var list))
                    mergedByKey[k] = list = new List<TimeSeriesPoint>();
                list.Add(p);
            }
        }
        if (mergedByKey.Count == 0) return 0;

        // Maps each normalized roster key to the first roster spelling; items are written under
        // that canonical name, and keys outside the roster are discarded below.
        var canonicalByKey = (roster is { Count: > 0 } ? roster : dataset.Roster)
            .GroupBy(n => TimeSeriesGapFiller.NormalizeKey(n)).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        var frame = dataset.Frames.FirstOrDefault(f => f.Year == year);
        // Creates the frame when the year was wholly missing; it is appended unsorted, which is
        // why the caller sorts after a successful merge.
        if (frame is null) { frame = new TimeSeriesFrame { Year = year, Items = new() }; dataset.Frames.Add(frame); }

        var prepared = new List<TimeSeriesPoint>();
        foreach (var kv in mergedByKey)
        {
            if (!canonicalByKey.TryGetValue(kv.Key, out var name)) continue; // 名册之外即噪声
            if (frame.Items.Any(i => TimeSeriesGapFiller.NormalizeKey(i.Name) == kv.Key)) continue; // 已有的不覆盖
            // Median of the sorted values: 100, 120 and 140 give 120; for 100 and 130 the two
            // middle values are averaged to 115.
            var values = kv.Value.Select(p => p.Value).OrderBy(v => v).ToList();
            var median = values.Count % 2 == 1 ? values[values.Count / 2] : (values[values.Count / 2 - 1] + values[values.Count / 2]) / 2.0;
            // 各来源数值相差超过 25% 时，只能算估算。
            var range = values.Count >= 2 && values[0] > 0 ? values[^1] / values[0] : 1;
            // The spread is max divided by min: 100 and 130 give 1.3, above 1.25, so the merged
            // point is estimated. A single source gives range 1 and is estimated only if that
            // source flagged it.
            var jumps = range > 1.25;
            prepared.Add(new TimeSeriesPoint
            {
                Name = name, Value = median,
                Estimated = jumps || kv.Value.All(p => p.Estimated)
            });
        }

        var added = 0;
        // Only the largest merged values are kept, at most topN clamped to 3–30, so small entries
        // can be dropped when many keys are filled at once; the count returned is what was
        // appended.
        foreach (var item in prepared.OrderByDescending(p => p.Value).Take(Math.Clamp(topN, 3, 30)))
        {
            frame.Items.Add(item);
            added++;
        }
        return added;
    }

    /// <summary>
    /// 复盘 LLM：看完整个序列，指出该删/该改量级的条目。
    /// 本地无法判定同一项目各年的口径是否一致。
    /// </summary>
    private async Task<int> RunLogicReviewAsync(
        AiFetchTask task, TimeSeriesDataset dataset, IProgress<AiFetchProgress>? progress, CancellationToken cancellationToken)
    {
        try
        {
            // Groups every positive item by normalized name across years, keeping the first
            // trimmed spelling seen, which is the earliest year since frames are walked in year
            // order, and one value per year.
            var byName = new Dictionary<string, (string Name, Dictionary<int, double> Years)>(StringComparer.Ordinal);
            foreach (var frame in dataset.Frames.OrderBy(f => f.Year))
            {
                foreach (var item in frame.Items)
                {
                    if (string.IsNullOrWhiteSpace(item.Name) || item.Value <= 0) continue;
                    var key = TimeSeriesGapFiller.NormalizeKey(item.Name);
                    if (!byName.TryGetValue(key, out var bucket))
                        byName[key] = bucket = (item.Name.Trim(), new Dictionary<int, double>());
                    bucket.Years[frame.Year] = item.Value;
                }
            }

            // Only series with at least two years are sent; a single point has no trend to judge.
            var reviewable = byName.Values.Where(v => v.Years.Count >= 2).ToList();
            if (reviewable.Count == 0) return 0;

            // The task unit wins over the dataset unit; an empty string is sent when neither has
            // one.
            var unit = !string.IsNullOrWhiteSpace(task.Unit) ? task.Unit : dataset.Unit;
            var prompt = TimeSeriesPrompt.BuildReviewPrompt(task.Topic, unit ?? string.Empty, TimeSeriesPrompt.BuildReviewSeriesText(reviewable), dataset.StartYear, dataset.EndYear);
            var raw = await _chatService.SendMessageAsync(prompt, imageBase64: null).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw)) return 0;

            // The reply may wrap the JSON in prose, so only the span from the first '{' to the
            // last '}' is parsed; any parse failure means no changes.
            var start = raw.IndexOf('{');
            var end = raw.LastIndexOf('}');
            if (start < 0 || end <= start) return 0;

            JToken doc;
            try { doc = JToken.Parse(raw.Substring(start, end - start + 1)); }
            catch { return 0; }

            // Expects an object with a non-empty "issues" array; anything else ends the review
            // with no changes.
            if (doc is not JObject || doc["issues"] is not JArray issues || issues.Count == 0) return 0;

            var fixedCount = 0;
            // At most 60 issues are applied. Each needs a name, an integer year and an action of
            // "remove" or "scale", and cancellation is checked before each one.
            foreach (var issue in issues.Take(60))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = issue?["name"]?.ToString()?.Trim();
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (!int.TryParse(issue?["year"]?.ToString()?.Trim(), out var year)) continue;
                var action = issue?["action"]?.ToString()?.Trim().ToLowerInvariant();
                if (action != "remove" && action != "scale") continue;

                var norm = TimeSeriesGapFiller.NormalizeKey(name);
                // The issue must name a series and year that were actually sent and still hold a
                // positive value; the live item is then found in the frame by the same key.
                if (!byName.TryGetValue(norm, out var bucket) || !bucket.Years.TryGetValue(year, out var currentValue) || currentValue <= 0)
                    continue;

                var frame = dataset.Frames.FirstOrDefault(f => f.Year == year);
                var point = frame?.Items.FirstOrDefault(i => TimeSeriesGapFiller.NormalizeKey(i.Name) == norm);
                if (point is null) continue;

                if (action == "remove")
                {
                    // 至少还须保留 2 点，否则连"走势"都没有
                    if (bucket.Years.Count <= 2) continue;
                    // Removal also updates the bucket, so a later issue for the same series sees
                    // one fewer year; a three-year series accepts one removal and refuses the
                    // next.
                    frame!.Items.Remove(point);
                    bucket.Years.Remove(year);
                    fixedCount++;
                }
                else
                {
                    // The factor must parse with the invariant culture as a positive, finite
                    // number.
                    if (!double.TryParse(issue?["factor"]?.ToString()?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var factor)
                        || factor <= 0 || double.IsInfinity(factor))
                        continue;

                    // 必须是 10 的整数次幂，且落在合理区间。
                    var logFactor = Math.Log10(factor);
                    // A factor of 1000 gives log 3.0 and passes; 500 gives about 2.699, off by 0.3
                    // from the nearest integer, and is skipped; exponents beyond ±8 are skipped as
                    // well.
                    var roundedLog = (int)Math.Round(logFactor);
                    if (Math.Abs(logFactor - roundedLog) > 0.01 || Math.Abs(roundedLog) > 8)
                        continue;

                    // 修正后的值要与同序列其他年份的中位数同量级
                    var peers = bucket.Years.Where(kv => kv.Key != year).Select(kv => kv.Value).ToList();
                    // With two or more other years, the scaled value must fall within 0.05× to 20×
                    // of their median, the upper middle value for even counts. Value 12 × 1000 =
                    // 12000 against peers 11000, 12500 and 13000 gives ratio 0.96 and is applied;
                    // with fewer than two peers this check is skipped.
                    if (peers.Count >= 2)
                    {
                        var ordered = peers.OrderBy(v => v).ToList();
                        var peerMedian = ordered[ordered.Count / 2];
                        var candidate = currentValue * factor;
                        var ratio = peerMedian > 0 ? candidate / peerMedian : double.NaN;
                        if (double.IsNaN(ratio) || ratio < 0.05 || ratio > 20)
                            continue;
                    }

                    // Point and bucket are both updated, so later issues for the same series
                    // compare against the corrected value.
                    point!.Value = currentValue * factor;
                    bucket.Years[year] = point.Value;
                    fixedCount++;
                }
            }

            // Sorting and saving happen only when something changed; the count feeds the final
            // repair summary.
            if (fixedCount <= 0) return 0;
            dataset.SortFrames();
            TimeSeriesStore.SaveDataset(dataset);
            return fixedCount;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Any other failure, including an unexpected reply shape, reports zero repairs instead
            // of stopping the run.
            return 0;
        }
    }

    /// <summary>
    /// Back-off waits are picked by attempt minus one: 1 s after the first failed try and 2 s after
    /// the second; the final try is not followed by a wait.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays = { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Endpoint of the server-side job; polling appends "/" and the returned job id.
    /// </summary>
    public static string ServerFetchUrl => Appsetting.AtServer("https://api.timeseries.example/api/timeseries/fetch");
    /// <summary>
    /// Cap on how many suspected magnitude jumps FillGapsAsync sends for verification in one pass.
    /// </summary>
    private const int MaxCliffVerifications = 5;

    /// <summary>
    /// One shared client for every server call, each request limited to 30 seconds.
    /// </summary>
    private static readonly HttpClient ServerHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    public AiTimeSeriesFetchService(IAIChatService chatService)
    {
        _chatService = chatService ?? throw new ArgumentNullException(nameof(chatService));
    }

    /// <summary>
    /// 主流程：抓取并合并进本地数据集。
    /// 支持后台任务中断续传（task.NextYear 持久化进度）。
    /// </summary>
    public async Task<AiFetchOutcome> RunAsync(
        AiFetchTask task,
        IProgress<AiFetchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (task is null) throw new ArgumentNullException(nameof(task));

        // A stored dataset is reused only when it matches topic, unit, year range and roster
        // sanity; otherwise a fresh one is created and saved, which also points task.DatasetId at
        // it.
        var existing = TimeSeriesStore.LoadDataset(task.DatasetId);
        var dataset = existing is not null && DatasetMatchesTask(existing, task)
            ? existing
            : CreateDataset(task);

        // 数据集已有单位而任务没有时，回写给任务。
        if (string.IsNullOrWhiteSpace(task.Unit) && !string.IsNullOrWhiteSpace(dataset.Unit))
            task.Unit = dataset.Unit;

        task.DatasetId = dataset.Id;
        // Zero or negative progress fields mean a new task: crawling starts at StartYear and the
        // completed count is taken from whatever the dataset already holds.
        if (task.NextYear <= 0) task.NextYear = task.StartYear;
        if (task.CompletedYears <= 0) task.CompletedYears = dataset.YearCount;
        task.Status = AiFetchTaskStatus.Running;
        task.LastError = string.Empty;
        // The Running status is saved before any model call so an interrupted run shows as in
        // progress.
        TimeSeriesStore.SaveTask(task);

        // 选题严谨性：先判后取。严谨选题走 AI 联网检索，娱乐选题走合理估算。
        if (string.IsNullOrWhiteSpace(task.Rigor))
        {
            // Runs once per task; the result is stored on both task and dataset so a resumed run
            // skips classification.
            task.Rigor = await TopicRigorClassifier.ClassifyAsync(task.Topic).ConfigureAwait(false);
            dataset.Rigor = task.Rigor;
            TimeSeriesStore.SaveTask(task);
            TimeSeriesStore.SaveDataset(dataset);
            Report(progress, task, new List<int> { task.StartYear },
                task.IsCasual ? "选题判定为娱乐/主观类，将基于公开信息合理估算" : "选题判定为严谨统计类，将联网检索真实数据");
        }

        // 名册化：每年复用同一批条目。已有名册的续传任务直接复用；否则先取一次。
        var useRoster = false;
        // 名册里每项首次出现的年份：早于该年份的不补。
        var firstYearByNorm = new Dictionary<string, int>(StringComparer.Ordinal);
        // A stored roster means a resumed run; firstYearByNorm then stays empty, so no first-year
        // limit applies to the per-year requests.
        if (dataset.Roster is { Count: > 0 })
        {
            useRoster = true;
        }
        else
        {
            // Cancellation before the roster request pauses the task after saving both objects.
            if (cancellationToken.IsCancellationRequested)
            {
                task.Status = AiFetchTaskStatus.Paused;
                TimeSeriesStore.SaveTask(task);
                TimeSeriesStore.SaveDataset(dataset);
                return new AiFetchOutcome { Task = task, Dataset = dataset, Completed = false, Cancelled = true };
            }

            Report(progress, task, new List<int> { task.StartYear }, "正在确定名册(区间内全部条目与生命周期)…");
            // Roster names are filtered, normalized and de-duplicated ordinally; names that become
            // empty after normalization are dropped.
            var (roster, rosterFirstYears, sources, rosterTitle, rosterUnit) = await FetchRosterWithRetryAsync(task, cancellationToken).ConfigureAwait(false);
            roster = TimeSeriesNameGuard.FilterRoster(roster);
            roster = roster.Select(IndustryNameNormalizer.Normalize).Where(n => n.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            // 名册命中的是数据来源名而不是类目时，不能当名册用。
            var reportSourceRosterFallback = false;
            if (roster.Count > 0 && TimeSeriesNameGuard.LooksLikeSourceRoster(roster, sources))
            {
                reportSourceRosterFallback = true;
                roster = new List<string>();
            }
            // Fewer than three names counts as no roster, and the run falls back to ranked year
            // batches.
            if (roster.Count < 3) roster = new List<string>();
            if (roster.Count > 0)
            {
                dataset.Roster = roster;
                firstYearByNorm = rosterFirstYears;
                if (!string.IsNullOrWhiteSpace(rosterTitle)) dataset.MainTitle = rosterTitle;
                // The roster reply's unit is adopted only when the task has none and it passes
                // IsPlausibleUnit, so a long sentence or an institution name is not taken as a
                // unit.
                if (string.IsNullOrWhiteSpace(task.Unit) && IsPlausibleUnit(rosterUnit))
                {
                    task.Unit = rosterUnit;
                    dataset.Unit = rosterUnit;
                    dataset.SubTitle1 = rosterUnit;
                }
                // Sources from the roster reply are merged into the dataset source line in both
                // branches, even when the roster itself is rejected.
                ApplyConcreteSources(dataset, task, authoritativeSource: null, aiSources: sources);
                TimeSeriesStore.SaveDataset(dataset);
                useRoster = true;
                Report(progress, task, new List<int> { task.StartYear }, $"名册确定:共 {roster.Count} 项，开始本地聚合抓取");
            }
            else
            {
                ApplyConcreteSources(dataset, task, authoritativeSource: null, aiSources: sources);
                Report(progress, task, new List<int> { task.StartYear },
                    reportSourceRosterFallback
                        ? "名册命中数据来源而非类目，改用逐年排行模式抓取"
                        : "名册获取失败，改用逐年排行模式抓取");
            }
        }

        if (useRoster)
        {
            // 先让取数 Agent 多源检索；不成功再走本地权威源引擎。
            string? acquiredSource;
            string? acquiredUnit;
            Dictionary<string, Dictionary<int, double>> acquiredByName;
            // When the agent returns real data the local authoritative engine is skipped, leaving
            // the acquired map empty and the acquired unit and source null.
            if (await TryRunAgentSourceAsync(task, dataset, progress, cancellationToken).ConfigureAwait(false))
            {
                acquiredByName = new Dictionary<string, Dictionary<int, double>>(StringComparer.Ordinal);
                acquiredUnit = null;
                acquiredSource = null;
            }
            else
            {
                (acquiredSource, acquiredUnit, acquiredByName) = await LocalAuthoritativeSourceEngine.TryFetchAuthoritativeAsync(
                    task.Topic, task.Unit, dataset.Roster, task.StartYear, task.EndYear, _chatService,
                    msg => Report(progress, task, new List<int> { task.StartYear }, msg),
                    cancellationToken).ConfigureAwait(false);
            }

            // Unit precedence: task unit, then the unit reported by the authoritative engine, then
            // the dataset's current unit.
            var effectiveUnit = !string.IsNullOrWhiteSpace(task.Unit)
                ? task.Unit.Trim()
                : !string.IsNullOrWhiteSpace(acquiredUnit) ? acquiredUnit!.Trim() : dataset.Unit;

            // Unit and first subtitle are kept equal; the dataset is saved only when either
            // differs.
            if (!string.Equals(dataset.Unit, effectiveUnit, StringComparison.Ordinal)
                || !string.Equals(dataset.SubTitle1, effectiveUnit, StringComparison.Ordinal))
            {
                dataset.Unit = effectiveUnit;
                dataset.SubTitle1 = effectiveUnit;
                TimeSeriesStore.SaveDataset(dataset);
            }
            if (!string.IsNullOrWhiteSpace(effectiveUnit) && !string.Equals(task.Unit, effectiveUnit, StringComparison.Ordinal))
            {
                task.Unit = effectiveUnit;
                TimeSeriesStore.SaveTask(task);
            }

            if (acquiredByName.Count > 0)
            {
                if (!string.IsNullOrWhiteSpace(acquiredSource))
                    ApplyConcreteSources(dataset, task, acquiredSource, aiSources: null);

                // Authoritative values are rescaled by the ratio of the two unit multipliers; if
                // the acquired unit's multiplier were 10000 and the target's 1, each value would
                // be multiplied by 10000. A non-positive target multiplier leaves values unscaled.
                var acquired = TimeSeriesJsonParser.GetUnitMagnitudeMultiplier(acquiredUnit);
                var target = TimeSeriesJsonParser.GetUnitMagnitudeMultiplier(effectiveUnit);
                var unitFactor = target > 0 ? acquired / target : 1.0;

                // Normalized roster keys; when the roster yields none, every acquired name is
                // accepted.
                var rosterNormSet = (dataset.Roster ?? new List<string>())
                    .Select(n => TimeSeriesGapFiller.NormalizeKey(IndustryNameNormalizer.Normalize(n)))
                    .Where(n => n.Length > 0)
                    .ToHashSet(StringComparer.Ordinal);

                foreach (var (name, yearly) in acquiredByName)
                {
                    var normalizedName = TimeSeriesGapFiller.NormalizeKey(IndustryNameNormalizer.Normalize(name));
                    if (rosterNormSet.Count > 0 && !rosterNormSet.Contains(normalizedName)) continue;
                    foreach (var (year, rawValue) in yearly)
                    {
                        var value = rawValue * unitFactor;
                        // Years outside the task range and values that are non-positive after
                        // rescaling are ignored.
                        if (year < task.StartYear || year > task.EndYear || value <= 0) continue;
                        var frame = dataset.Frames.FirstOrDefault(f => f.Year == year);
                        if (frame is null)
                        {
                            frame = new TimeSeriesFrame { Year = year, Items = new List<TimeSeriesPoint>() };
                            dataset.Frames.Add(frame);
                        }
                        // A frame takes the authoritative source only when it has none yet.
                        if (string.IsNullOrWhiteSpace(frame.Source) && !string.IsNullOrWhiteSpace(acquiredSource))
                            frame.Source = acquiredSource;

                        // Existing items with the same key are never overwritten; authoritative
                        // values only fill empty slots.
                        if (frame.Items.All(i => TimeSeriesGapFiller.NormalizeKey(i.Name) != normalizedName))
                        {
                            frame.Items.Add(new TimeSeriesPoint
                            {
                                Name = name,
                                Value = value,
                                Estimated = false
                            });
                        }
                    }
                }
                dataset.SortFrames();
                TimeSeriesStore.SaveDataset(dataset);
            }

            // Runs after all pre-crawl sources are merged, so per-year requests are computed only
            // against roster entries.
            PruneToRoster(dataset);

            // Years to crawl run from NextYear to EndYear; a NextYear past EndYear means no
            // per-year requests at all.
            var effectiveNextYear = task.NextYear;
            var yearsToCrawl = effectiveNextYear > task.EndYear
                ? new List<int>()
                : TimeSeriesPrompt.ExpandYears(effectiveNextYear, task.EndYear);

            // 每年只问名册里仍缺的条目，最多 3 年并发；数据集读写经同一把锁。
            var gateForRoster = new SemaphoreSlim(initialCount: 1, maxCount: 1);
            var completedInRun = dataset.YearCount;
            try
            {
                // Up to three years run at once. The single-slot semaphore guards every read and
                // write of dataset and task and is released during the network fetch, so the
                // workers overlap only on model calls.
                await Parallel.ForEachAsync(yearsToCrawl, new ParallelOptions
                {
                    MaxDegreeOfParallelism = 3,
                    CancellationToken = cancellationToken
                }, async (year, ct) =>
                {
                    ct.ThrowIfCancellationRequested();
                    var batch = new List<int> { year };

                    IReadOnlyList<TimeSeriesPoint>? sameCategoryAnchors = null;
                    await gateForRoster.WaitAsync(ct).ConfigureAwait(false);
                    List<string> missingNames;
                    HashSet<string> coveredNorms;
                    try
                    {
                        var existingFrame = dataset.Frames.FirstOrDefault(f => f.Year == year);
                        coveredNorms = existingFrame is null
                            ? new HashSet<string>(StringComparer.Ordinal)
                            : existingFrame.Items.Select(i => TimeSeriesGapFiller.NormalizeKey(i.Name)).ToHashSet(StringComparer.Ordinal);
                        // Missing names exclude those already covered by normalized key and those
                        // whose recorded first year is later; a name first appearing in 2015 is
                        // not requested for 2012.
                        missingNames = dataset.Roster.Where(n =>
                        {
                            var norm = TimeSeriesGapFiller.NormalizeKey(n);
                            if (coveredNorms.Contains(norm)) return false;
                            // 名册项首次出现之前的年份不补
                            return !firstYearByNorm.TryGetValue(norm, out var rosterFirst) || year >= rosterFirst;
                        }).ToList();
                        // Anchors are the items of the latest earlier frame, even an empty one.
                        sameCategoryAnchors = dataset.Frames
                            .OrderByDescending(f => f.Year)
                            .FirstOrDefault(f => f.Year < year)?.Items.ToList();
                    }
                    finally { gateForRoster.Release(); }

                    // Years already complete from earlier sources only refresh the completed
                    // count; NextYear is not moved here.
                    if (missingNames.Count == 0)
                    {
                        await gateForRoster.WaitAsync(ct).ConfigureAwait(false);
                        try
                        {
                            task.CompletedYears = dataset.YearCount;
                            TimeSeriesStore.SaveTask(task);
                            Report(progress, task, batch, $"已完成 {year} 年（权威源覆盖，共 {dataset.YearCount}/{task.TotalYears} 年）");
                        }
                        finally { gateForRoster.Release(); }
                        return;
                    }

                    Report(progress, task, batch, $"正在抓取 {year} 年（待检索 {missingNames.Count} 项）…");

                    // The expected count is clamped to 3–30 so a request for one or two names is
                    // still parsed.
                    var expectedTopN = Math.Clamp(missingNames.Count, 3, 30);
                    var prompt = TimeSeriesPrompt.BuildRosterYearPrompt(task, year, missingNames, sameCategoryAnchors);
                    var (frames, _) = await FetchBatchWithRetryAsync(
                        task, dataset, batch, progress, ct,
                        promptOverride: prompt,
                        topNOverride: expectedTopN).ConfigureAwait(false);

                    await gateForRoster.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        // A failed fetch marks the year skipped only when no frame for it exists;
                        // a partly filled year is left as it is.
                        if (frames.Count == 0)
                        {
                            // 整年缺失才记为跳过
                            if (dataset.Frames.All(f => f.Year != year))
                            {
                                task.SkippedYears.Add(year);
                                Report(progress, task, batch, $"检索失败，已跳过 {year} 年，继续后面的年份");
                            }

                            task.CurrentYearAttempts = 0;
                            TimeSeriesStore.SaveTask(task);
                            return;
                        }

                        // 只收 missingNames 里的条目，名称统一成名册写法。
                        var requested = missingNames
                            .Select(n => TimeSeriesGapFiller.NormalizeKey(IndustryNameNormalizer.Normalize(n)))
                            .ToHashSet(StringComparer.Ordinal);
                        var canonicalByKey = dataset.Roster
                            .GroupBy(n => TimeSeriesGapFiller.NormalizeKey(n))
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                        var yearFrame = dataset.Frames.FirstOrDefault(f => f.Year == year);
                        if (yearFrame is null)
                        {
                            yearFrame = new TimeSeriesFrame { Year = year, Items = new List<TimeSeriesPoint>() };
                            dataset.Frames.Add(yearFrame);
                        }

                        // Returned items are kept only if requested, not yet present and positive;
                        // they are stored under the roster spelling when one matches, else under
                        // the normalized returned name.
                        foreach (var item in frames[0].Items)
                        {
                            var normalized = IndustryNameNormalizer.Normalize(item.Name);
                            var norm = TimeSeriesGapFiller.NormalizeKey(normalized);
                            if (!requested.Contains(norm)
                                || yearFrame.Items.Any(i => TimeSeriesGapFiller.NormalizeKey(i.Name) == norm)
                                || item.Value <= 0)
                                continue;
                            yearFrame.Items.Add(new TimeSeriesPoint
                            {
                                Name = canonicalByKey.TryGetValue(norm, out var canonical) ? canonical : normalized,
                                Value = item.Value,
                                Estimated = item.Estimated
                            });
                        }

                        // A generic year source is cleared and falls back to the dataset source,
                        // itself cleared if generic.
                        yearFrame.Source = ConcreteSourceOrEmpty(yearFrame.Source);
                        if (string.IsNullOrWhiteSpace(yearFrame.Source))
                            yearFrame.Source = ConcreteSourceOrEmpty(dataset.Source);

                        dataset.SortFrames();
                        TimeSeriesStore.SaveDataset(dataset);
                        completedInRun = dataset.YearCount;
                        task.CompletedYears = completedInRun;
                        // Math.Max keeps NextYear from moving backward when years finish out of
                        // order: 2012 completing after 2013 leaves it at 2014.
                        task.NextYear = Math.Max(task.NextYear, year + 1);
                        task.CurrentYearAttempts = 0;
                        TimeSeriesStore.SaveTask(task);
                        Report(progress, task, batch, $"已完成 {year} 年（{yearFrame.Items.Count} 条，共 {dataset.YearCount}/{task.TotalYears} 年）");
                    }
                    finally { gateForRoster.Release(); }
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // 已经抓到的数据已经存盘，用户取消就照常走收口
            }

            // Cancellation is checked here after the parallel loop, whether it surfaced as an
            // exception or not; the task is paused with the fetched data already saved.
            if (cancellationToken.IsCancellationRequested)
            {
                task.Status = AiFetchTaskStatus.Paused;
                TimeSeriesStore.SaveTask(task);
                TimeSeriesStore.SaveDataset(dataset);
                return new AiFetchOutcome { Task = task, Dataset = dataset, Completed = false, Cancelled = true };
            }

            if (dataset.YearCount == 0)
            {
                task.Status = AiFetchTaskStatus.Failed;
                task.LastError = "AI 未返回任何数据（所有年份检索结果为空）。可能是该选题暂无公开数据，或模型联网检索受限。";
                TimeSeriesStore.SaveTask(task);
                return new AiFetchOutcome { Task = task, Dataset = dataset, Completed = false, Error = task.LastError };
            }
        }
        else
        {
            // 名册不可用 → 逐年排行抓取
            var yearsToFetch = task.NextYear > task.EndYear
                ? new List<int>()
                : TimeSeriesPrompt.ExpandYears(task.NextYear, task.EndYear);
            // Year batches of task.BatchYears each, run one after another with a 200 ms pause
            // after each successful batch.
            var batches = TimeSeriesPrompt.Chunk(yearsToFetch, task.BatchYears);
            var anyBatchSucceeded = false;
            var lastBatchError = string.Empty;
            foreach (var batch in batches)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    task.Status = AiFetchTaskStatus.Paused;
                    TimeSeriesStore.SaveTask(task);
                    TimeSeriesStore.SaveDataset(dataset);
                    return new AiFetchOutcome { Task = task, Dataset = dataset, Completed = false, Cancelled = true };
                }

                Report(progress, task, batch, "正在抓取 " + DescribeBatch(batch) + "…");
                var (frames, batchError) = await FetchBatchWithRetryAsync(task, dataset, batch, progress, cancellationToken).ConfigureAwait(false);
                if (frames.Count == 0)
                {
                    // 某批彻底失败（重试后仍无数据）：整批跳过，继续抓后面的年份。
                    task.SkippedYears.AddRange(batch);
                    // The cursor moves past a failed batch so a resumed run does not retry it;
                    // those years stay listed in SkippedYears.
                    task.NextYear = batch.Last() + 1;
                    task.CurrentYearAttempts = 0;
                    lastBatchError = string.IsNullOrWhiteSpace(batchError) ? "检索失败" : batchError;
                    TimeSeriesStore.SaveTask(task);
                    Report(progress, task, batch, "检索失败，已跳过 " + DescribeBatch(batch) + "，继续抓后面的年份");
                    continue;
                }

                anyBatchSucceeded = true;
                // MergeFrames replaces each returned year's frame as a whole, dropping any items
                // stored for that year before.
                MergeFrames(dataset, frames);
                dataset.SortFrames();
                TimeSeriesStore.SaveDataset(dataset);

                task.CompletedYears = dataset.YearCount;
                // The cursor follows the latest year actually returned, which may lie before the
                // batch end if the model left out later years.
                task.NextYear = frames.Max(f => f.Year) + 1;
                task.CurrentYearAttempts = 0;
                TimeSeriesStore.SaveTask(task);
                Report(progress, task, batch, $"已完成 {DescribeBatch(batch)}（共 {dataset.YearCount} 年）");

                await Task.Delay(200, cancellationToken).ConfigureAwait(false);
            }

            // Fails when no year holds data, or when there were batches and none succeeded, even
            // if years remain from an earlier run; the last batch error becomes the message.
            if (dataset.YearCount == 0 || (batches.Count > 0 && !anyBatchSucceeded))
            {
                task.Status = AiFetchTaskStatus.Failed;
                task.LastError = string.IsNullOrWhiteSpace(lastBatchError) ? "所有年份都检索失败" : lastBatchError;
                TimeSeriesStore.SaveTask(task);
                return new AiFetchOutcome { Task = task, Dataset = dataset, Completed = false, Error = task.LastError };
            }
        }

        // 抓完即做一次双源核验（两个独立来源族），在补齐流程之前执行，
        // 避免补上去的估算值又去外推相邻年份。
        if (dataset.YearCount > 0 && !cancellationToken.IsCancellationRequested)
        {
            // The second scope entry is the cross-check family; the first is only named in the
            // progress message.
            var scopes = TimeSeriesPrompt.BuildSourceScopes(task.Topic);
            var family = scopes[1];
            Report(progress, task, new List<int> { dataset.StartYear }, $"逐年在第二来源族交叉核对（{scopes[0].Item1} ↔ {family.Item1}）…");
            var confirmed = await RunCrossCheckAsync(task, dataset, progress, cancellationToken).ConfigureAwait(false);
            TimeSeriesStore.SaveDataset(dataset);
            Report(progress, task, new List<int> { dataset.StartYear }, $"交叉核对完成：{confirmed} 个数据点双源一致（其余标为估算）");
        }

        // 取数 Agent 循环：复盘缺口 → 规划来源 → 逐缺口并发取数 → 多源融合。
        if (dataset.YearCount > 0 && !cancellationToken.IsCancellationRequested)
        {
            // Its return value is not needed here; everything it fills is already saved inside it.
            await RunSourceAgentAsync(task, dataset, progress, cancellationToken).ConfigureAwait(false);
        }

        // 收尾：量级校准、整年单位修正、孤立异常修正、AI 逻辑审查，再插值补齐。
        var calibrated = TimeSeriesGapFiller.CalibrateMagnitudes(dataset);
        // The three local repairs run in this order before the model review; each returns a count
        // used only for the summary message.
        var yearScaleFixed = TimeSeriesGapFiller.RepairYearScaleDrift(dataset);
        var outlierFixed = TimeSeriesGapFiller.RepairIsolatedOutliers(dataset);
        var reviewRepairs = 0;
        // The review needs at least three years of data.
        if (dataset.YearCount >= 3 && !cancellationToken.IsCancellationRequested)
        {
            Report(progress, task, new List<int> { dataset.StartYear }, "AI 逻辑审查（只查不补，手机本地执行）…");
            reviewRepairs = await RunLogicReviewAsync(task, dataset, progress, cancellationToken).ConfigureAwait(false);
        }

        // Interpolation fills what remains; the check below then counts years that contain at
        // least one non-estimated item.
        var interpolatedCount = TimeSeriesGapFiller.InterpolateRemaining(dataset);
        var realCount = dataset.Frames.Count(f => f.Items.Any(i => !i.Estimated));
        // Ten years of which only two contain any non-estimated item fail the task, with the
        // interpolated values still saved.
        if (realCount < 3)
        {
            // 非估算数据不足 3 年时外推出的走势只是横线，直接失败
            var msg = $"有效数据不足（仅 {realCount} 年非估算数据），已停止外推以避免输出横线假数据。";
            task.Status = AiFetchTaskStatus.Failed;
            task.LastError = msg;
            TimeSeriesStore.SaveTask(task);
            TimeSeriesStore.SaveDataset(dataset);
            return new AiFetchOutcome { Task = task, Dataset = dataset, Completed = false, Error = msg };
        }

        // Extension to EndYear and back to StartYear runs only after the real-data check passes.
        var extended = TimeSeriesGapFiller.ExtendFutureYears(dataset, task.EndYear);
        var extendedLeading = TimeSeriesGapFiller.ExtendLeadingYears(dataset, task.StartYear);
        // Saves and reports only when at least one repair or fill step changed something.
        if (calibrated > 0 || yearScaleFixed > 0 || outlierFixed > 0 || reviewRepairs > 0 || interpolatedCount > 0 || extended > 0 || extendedLeading > 0)
        {
            TimeSeriesStore.SaveDataset(dataset);
            var repairParts = new List<string>();
            if (calibrated > 0) repairParts.Add($"量级校准 {calibrated} 处");
            if (yearScaleFixed > 0) repairParts.Add($"整年单位修正 {yearScaleFixed} 年");
            if (outlierFixed > 0) repairParts.Add($"孤立异常修正 {outlierFixed} 处");
            if (reviewRepairs > 0) repairParts.Add($"逻辑审查修正 {reviewRepairs} 处");
            if (interpolatedCount > 0) repairParts.Add($"插值补齐 {interpolatedCount} 条");
            if (extended > 0) repairParts.Add($"尾年预测补全 {extended} 年");
            if (extendedLeading > 0) repairParts.Add($"首年预测补全 {extendedLeading} 年");
            Report(progress, task, new List<int> { dataset.StartYear }, $"收尾完成（{string.Join("，", repairParts)}）");
        }

        // 来源归并与可信度评分落库
        ApplyFrameSources(dataset);
        // The stored score comes from ComputeCredibility, which runs after ApplyFrameSources has
        // marked years with missing or generic sources as estimated.
        dataset.Credibility = TimeSeriesGapFiller.ComputeCredibility(dataset);
        TimeSeriesStore.SaveDataset(dataset);
        Report(progress, task, new List<int> { dataset.StartYear },
            $"数据可信度 {dataset.Credibility}%（可核验点 {dataset.VerifiedPoints}/{dataset.TotalPoints}，" +
            $"平均置信度 {dataset.AverageConfidence}）" +
            (dataset.CredibilityGatePassed ? "，已达标" : "，未达 70% 目标"));

        task.CompletedYears = dataset.YearCount;
        task.Status = AiFetchTaskStatus.Completed;
        task.LastError = string.Empty;
        TimeSeriesStore.SaveTask(task);
        return new AiFetchOutcome { Task = task, Dataset = dataset, Completed = true };
    }

    // ---------------- 取数 Agent ----------------

    /// <summary>把取数 Agent 接进来；返回是否取到了真实数据</summary>
    private async Task<bool> TryRunAgentSourceAsync(
        AiFetchTask task, TimeSeriesDataset dataset, IProgress<AiFetchProgress>? progress, CancellationToken cancellationToken)
    {
        // Requires a roster, since the agent queries per roster entry.
        if (dataset.Roster is not { Count: > 0 })
            return false;
        try
        {
            // 按名册逐项从多个数据源查真实数据
            Report(progress, task, new List<int> { task.StartYear }, "取数 Agent：开始多源检索（统计局/中经数据/行业主管部门/世界银行…）");
            // The callback forwards agent messages as progress tied to the start year.
            var result = await AgentDataFetchBridge.FetchAsync(
                task,
                dataset.Roster,
                _chatService,
                msg => Report(progress, task, new List<int> { task.StartYear }, msg),
                cancellationToken).ConfigureAwait(false);
            // A null or empty result returns false so RunAsync falls back to the local
            // authoritative engine.
            if (result is null || result.Points.Count == 0)
            {
                Report(progress, task, new List<int> { task.StartYear }, "取数 Agent 未返回数据，回退本地权威源引擎");
                return false;
            }

            MergeAgentResult(dataset, task, result);
            Report(progress, task, new List<int> { task.StartYear },
                $"取数 Agent 完成：{result.Points.Count} 个数据点，可信度 {result.Credibility}%" +
                (result.GatePassed ? "（已达标）" : "（未达 70%，后续 AI 补余会继续）"));
            return true;
        }
        catch (OperationCanceledException)
        {
            // 用户取消必须穿透，不能当成"没找到数据"
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure is reported with its message and also falls back.
            Report(progress, task, new List<int> { task.StartYear }, $"取数 Agent 失败（{exception.Message}），回退本地权威源引擎");
            return false;
        }
    }

    /// <summary>
    /// 名册定稿后，把不在名册里的条目逐出数据集。
    /// 权威源、Agent 来源或抓取结果可能混进与主题无关的条目。
    /// </summary>
    private static void PruneToRoster(TimeSeriesDataset dataset)
    {
        // No-op without frames or roster, or when no roster name survives normalization, so an
        // unusable roster never empties the dataset.
        if (dataset?.Frames is null || dataset.Roster is not { Count: > 0 }) return;

        var rosterNorms = dataset.Roster
            .Select(n => TimeSeriesGapFiller.NormalizeKey(IndustryNameNormalizer.Normalize(n)))
            .Where(n => n.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        if (rosterNorms.Count == 0) return;

        foreach (var frame in dataset.Frames)
        {
            if (frame.Items is not { Count: > 0 }) continue;
            // Each frame's list is replaced with a filtered copy; null items and names whose
            // normalized key is not in the roster are dropped.
            frame.Items = frame.Items
                .Where(i => i is not null
                    && rosterNorms.Contains(TimeSeriesGapFiller.NormalizeKey(IndustryNameNormalizer.Normalize(i.Name))))
                .ToList();
        }
    }

    /// <summary>把取数 Agent 的结果按归一化键对齐名册后合入 dataset（含单位换算与可信度）</summary>
    private static void MergeAgentResult(TimeSeriesDataset dataset, AiFetchTask task, DorriTro.DataAgent.Models.AgentFetchResult result)
    {
        // Target unit precedence: task, dataset, then the first non-blank unit among the returned
        // points; the chosen unit is written to task, dataset and first subtitle.
        var unit = !string.IsNullOrWhiteSpace(task.Unit) ? task.Unit.Trim() : dataset.Unit;
        if (string.IsNullOrWhiteSpace(unit))
            unit = result.Points.Select(p => p.Unit).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(unit))
        {
            task.Unit = unit;
            dataset.Unit = unit;
            dataset.SubTitle1 = unit;
        }

        // Maps normalized keys to the first normalized roster spelling.
        var rosterByNorm = (dataset.Roster ?? new List<string>())
            .Select(IndustryNameNormalizer.Normalize)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .GroupBy(n => TimeSeriesGapFiller.NormalizeKey(n))
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        foreach (var point in result.Points)
        {
            // Points with no entity or outside the task year range are ignored.
            if (point is null || string.IsNullOrWhiteSpace(point.Entity) ||
                point.Year < task.StartYear || point.Year > task.EndYear) continue;
            var normalized = IndustryNameNormalizer.Normalize(point.Entity);
            var normKey = TimeSeriesGapFiller.NormalizeKey(normalized);
            if (!rosterByNorm.TryGetValue(normKey, out var canonical))
            {
                if ((dataset.Roster ?? new List<string>()).Count > 0) continue;
                canonical = normalized;
            }

            // When both units are known the value must be aligned; a point whose alignment fails
            // or reports a mismatch is dropped. A point without a unit keeps its raw value.
            var value = point.Value;
            if (!string.IsNullOrWhiteSpace(point.Unit) && !string.IsNullOrWhiteSpace(unit))
            {
                // 单位无法换算到目标单位的点不收
                if (!(DorriTro.DataAgent.Validation.CrossValidationEngine.TryAlignValue(point.Value, point.Unit!, unit!, out var aligned, out var align) && align))
                    continue;
                value = aligned;
            }
            if (value <= 0) continue;

            var frame = dataset.Frames.FirstOrDefault(f => f.Year == point.Year);
            if (frame is null)
            {
                frame = new TimeSeriesFrame { Year = point.Year, Items = new List<TimeSeriesPoint>() };
                dataset.Frames.Add(frame);
            }

            // A stored item with strictly higher confidence wins; with equal or lower confidence
            // it is replaced, so stored 80 against incoming 80 is replaced.
            var existing = frame.Items.FirstOrDefault(i => TimeSeriesGapFiller.NormalizeKey(i.Name) == TimeSeriesGapFiller.NormalizeKey(canonical));
            if (existing is not null)
            {
                if (existing.Confidence > point.Confidence) continue; // 已有更可信的值，不覆盖
                frame.Items.Remove(existing);
            }
            // Values are rounded to two decimals, and confidence below 70 also counts as
            // estimated: confidence 65 gives Estimated true even if the agent did not flag it.
            frame.Items.Add(new TimeSeriesPoint
            {
                Name = canonical,
                Value = Math.Round(value, 2),
                Estimated = point.Estimated || point.Confidence < 70,
                Source = point.Source ?? string.Empty,
                SourceUrl = point.SourceUrl ?? string.Empty,
                SourceTier = point.Tier ?? string.Empty,
                Confidence = point.Confidence,
                Verification = point.Verification ?? string.Empty
            });

            // 把本条数据的来源追加到该年来源
            if (!string.IsNullOrWhiteSpace(point.Source))
            {
                // The year source accumulates distinct sources joined by " / "; a source already
                // contained as a substring is not appended again.
                var bestSource = frame.Source?.Trim() ?? string.Empty;
                if (bestSource.Length == 0)
                    frame.Source = point.Source;
                else if (!bestSource.Contains(point.Source, StringComparison.Ordinal))
                    frame.Source = $"{bestSource} / {point.Source}";
            }
        }

        dataset.SortFrames();
        // Credibility fields are copied from the agent report; the final score is recomputed at
        // the end of RunAsync.
        dataset.Credibility = result.Report.Credibility;
        dataset.VerifiedPoints = result.Report.VerifiedPoints;
        dataset.TotalPoints = result.Report.TotalGroups;
        dataset.AverageConfidence = result.Report.AverageConfidence;
        dataset.CredibilityGatePassed = result.Report.GatePassed;
        dataset.CredibilityNote = result.Summary;
        // The dataset source is taken from the report only when it is still empty.
        if (string.IsNullOrWhiteSpace(dataset.Source) && result.Report.SourcesUsed.Count > 0)
            dataset.Source = string.Join(" / ", result.Report.SourcesUsed.Take(3));
        TimeSeriesStore.SaveDataset(dataset);
    }

    /// <summary>
    /// Repairs gaps in four passes: refetches whole missing years, asks for missing items per year,
    /// verifies suspected magnitude jumps, then interpolates. Each pass returns early on
    /// cancellation.
    /// </summary>
    private async Task FillGapsAsync(
        AiFetchTask task,
        TimeSeriesDataset dataset,
        IProgress<AiFetchProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The gap report is computed once; passes 1 and 2 work from that snapshot rather than from
        // gaps closed along the way.
        var report = TimeSeriesGapFiller.Detect(dataset);

        // 1) 逐个补回检测到的"整年缺失"年份
        foreach (var year in report.MissingFrameYears)
        {
            if (cancellationToken.IsCancellationRequested) return;
            var batch = new List<int> { year };
            Report(progress, task, batch, $"检测到 {year} 年整年缺失，正在补抓…");
            // Each missing year is fetched alone with the standard batch prompt; the returned
            // frame replaces any frame for that year.
            var (frames, _) = await FetchBatchWithRetryAsync(task, dataset, batch, progress, cancellationToken).ConfigureAwait(false);
            if (frames.Count > 0)
            {
                MergeFrames(dataset, frames);
                dataset.SortFrames();
                TimeSeriesStore.SaveDataset(dataset);
                Report(progress, task, batch, $"已补回 {year} 年（{frames[0].Items.Count} 条）");
            }
            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        }

        // 2) 按"年份缺项"再发一轮针对性补抓 prompt（只问缺失的那几条）
        var byYear = report.CategoryGaps
            .GroupBy(g => g.Year)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Name).ToList());
        foreach (var yearGap in byYear.OrderBy(x => x.Key))
        {
            if (cancellationToken.IsCancellationRequested) return;
            var year = yearGap.Key;
            var missingNames = yearGap.Value;
            var batch = new List<int> { year };
            Report(progress, task, batch, $"正在补抓 {year} 年缺失的 {missingNames.Count} 条数据…");

            var prompt = TimeSeriesPrompt.BuildGapFillPrompt(task, year, missingNames);

            // Up to three tries; a reply that fails to parse or has no frame is retried like an
            // exception, and the first usable reply ends the loop.
            for (var attempt = 1; attempt <= MaxAttemptsPerBatch; attempt++)
            {
                try
                {
                    var raw = await _chatService.SendMessageAsync(prompt, imageBase64: null).ConfigureAwait(false);
                    var parsed = TimeSeriesJsonParser.Parse(raw, batch, task.Unit, task.TopN, task.StartYear, task.EndYear);
                    if (parsed.Success && parsed.Frames.Count > 0)
                    {
                        var frame = parsed.Frames[0];
                        var mergedCount = TimeSeriesGapFiller.TryMergeGapItems(dataset, year, frame.Items);
                        TimeSeriesStore.SaveDataset(dataset);

                        // The remaining count is recomputed after merging to choose between the
                        // all-recovered and rest-estimated messages.
                        var stillMissing = TimeSeriesGapFiller.Detect(dataset).MissingByYear.TryGetValue(year, out var remain)
                            ? remain.Count : 0;
                        Report(progress, task, batch, stillMissing == 0 ? $"已补回 {year} 年全部缺失数据" : $"{year} 年补回 {mergedCount} 条，剩余 {stillMissing} 条转入估算");
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // 本次失败，按退避时间重试
                }

                if (attempt < MaxAttemptsPerBatch)
                {
                    var delay = RetryDelays[Math.Min(attempt - 1, RetryDelays.Length - 1)];
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
            }

            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        }

        // 3) 异常跳变的 AI 核实：让模型独立查这一年是真实变化（保留）还是口径变更（用可比值替换）。
        var cliffSwings = TimeSeriesGapFiller.DetectCliffSwings(dataset);
        // At most MaxCliffVerifications suspected jumps are checked, in the order
        // DetectCliffSwings returns them.
        foreach (var cliff in cliffSwings.Take(MaxCliffVerifications))
        {
            if (cancellationToken.IsCancellationRequested) return;
            var batch = new List<int> { cliff.Year };
            Report(progress, task, batch, $"正在核实 {cliff.Year} 年「{cliff.Name}」的数值口径（疑似量级跳变 {cliff.Magnitude:0.#} 倍）…");

            var prompt = TimeSeriesPrompt.BuildCliffVerifyPrompt(task, cliff.Year, cliff.Name, cliff.PrevValue, cliff.NewValue);
            try
            {
                var raw = await _chatService.SendMessageAsync(prompt, imageBase64: null).ConfigureAwait(false);
                var parsed = TimeSeriesJsonParser.Parse(raw, batch, task.Unit, task.TopN, task.StartYear, task.EndYear);
                if (parsed.Success && parsed.Frames.Count > 0)
                {
                    var corrected = parsed.Frames[0].Items.FirstOrDefault(i =>
                        TimeSeriesGapFiller.NormalizeKey(i.Name) == TimeSeriesGapFiller.NormalizeKey(cliff.Name));
                    // Only the item matching the jump's normalized name is applied; the dataset is
                    // saved only when ApplyVerifiedValue accepts it.
                    if (corrected is not null && TimeSeriesGapFiller.ApplyVerifiedValue(dataset, cliff.Year, cliff.Name, corrected.Value, corrected.Estimated))
                    {
                        TimeSeriesStore.SaveDataset(dataset);
                        // Counts as a correction when the verified value differs by at least 5%:
                        // 500 verified as 50 differs by 0.9, while 500 verified as 510 differs by
                        // 0.02 and is reported as a real change.
                        var wasCorrected = Math.Abs(corrected.Value - cliff.NewValue) / Math.Max(cliff.NewValue, 1e-9) >= 0.05;
                        Report(progress, task, batch, wasCorrected
                            ? $"已修正 {cliff.Year} 年「{cliff.Name}」：{cliff.NewValue:0.##} → {corrected.Value:0.##}（口径统一）"
                            : $"已核实 {cliff.Year} 年「{cliff.Name}」：确系真实变化，保留原值");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // 核实失败不影响主流程，保持原值
            }

            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        }

        // 4) 仍补不回来的年份/条目按相邻年份估算补齐
        var interpolated = TimeSeriesGapFiller.InterpolateRemaining(dataset);
        if (interpolated > 0)
        {
            TimeSeriesStore.SaveDataset(dataset);
            Report(progress, task, new List<int> { dataset.StartYear }, $"AI 补抓完成，{interpolated} 条缺口已按相邻年份估算补齐");
        }
        else if (report.HasGaps)
        {
            Report(progress, task, new List<int> { dataset.StartYear }, "数据缺口已全部补齐");
        }

        // Only the completed year count is updated; the task itself is not saved here.
        task.CompletedYears = dataset.YearCount;
    }

    // ---------------- 云端抓取模式 (Server-side fetch) ----------------

    private static async Task<(TimeSeriesDataset? Dataset, bool Accepted, string Error)> TryFetchFromServerAsync(
        AiFetchTask task, IProgress<AiFetchProgress>? progress, CancellationToken cancellationToken)
    {
        // Turns true once the server returns a job id and is returned with every later outcome,
        // telling the caller whether the job was queued.
        var accepted = false;
        try
        {
            // Years are sent in ascending order even if the task range is reversed; null unit and
            // rigor become empty strings.
            var payloadObj = new
            {
                topic = task.Topic,
                startYear = Math.Min(task.StartYear, task.EndYear),
                endYear = Math.Max(task.StartYear, task.EndYear),
                topN = task.TopN,
                unit = task.Unit ?? string.Empty,
                rigor = task.Rigor ?? string.Empty
            };

            var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payloadObj);
            var content = new StringContent(jsonPayload, Encoding.UTF8, new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"));

            string? jobId = null;
            using (var resp = await ServerHttp.PostAsync(ServerFetchUrl, content, cancellationToken))
            {
                var respBody = await resp.Content.ReadAsStringAsync(cancellationToken);
                // A non-success status before queuing returns Accepted false with only the status
                // code as the error.
                if (!resp.IsSuccessStatusCode)
                {
                    var errLabel = $"HTTP {(int)resp.StatusCode}";
                    return (null, false, errLabel);
                }
                // The job id may sit under "data" or at the root; ExtractJsonValue checks both.
                jobId = ExtractJsonValue(respBody, "jobId");
            }

            if (string.IsNullOrWhiteSpace(jobId))
                return (null, false, "未返回 jobId");

            // jobId 已入队，此后的失败都按"已受理"上报，不再退回本地。
            accepted = true;
            var pollUrl = ServerFetchUrl + "/" + jobId;
            // Polls every 2.5 seconds for up to 12 minutes, at most about 288 polls.
            var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(12);
            var consecutivePollErrors = 0;

            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(2500, cancellationToken).ConfigureAwait(false);

                string pollBody;
                try
                {
                    pollBody = await ServerHttp.GetStringAsync(pollUrl).ConfigureAwait(false);
                    consecutivePollErrors = 0;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception netEx)
                {
                    // Up to four consecutive poll failures are tolerated and a successful poll
                    // resets the count; the fifth ends the wait with the last error message.
                    consecutivePollErrors++;
                    if (consecutivePollErrors >= 5)
                        return (null, true, "网络连接中断: " + netEx.Message);
                    continue;
                }

                var status = ExtractJsonValue(pollBody, "status");
                var progressText = ExtractJsonValue(pollBody, "progress");

                // 优先用服务端下发的已完成年数；没有时从进度文字里取年份估算。
                if (int.TryParse(ExtractJsonValue(pollBody, "completedYears"), out var serverDone) && serverDone >= 0)
                    task.CompletedYears = serverDone;
                else if (!string.IsNullOrWhiteSpace(progressText))
                {
                    // Without a server count, the first 19xx or 20xx year in the progress text
                    // gives a lower bound: StartYear 2010 and text mentioning 2015 give 5. Years
                    // outside the task range are ignored, and the count never goes down this way.
                    var ym = System.Text.RegularExpressions.Regex.Match(progressText, @"(19|20)\d{2}");
                    if (ym.Success && int.TryParse(ym.Value, out var a) && a >= task.StartYear && a <= task.EndYear)
                        task.CompletedYears = Math.Max(task.CompletedYears, a - task.StartYear);
                }

                if (!string.IsNullOrWhiteSpace(progressText))
                    Report(progress, task, new List<int> { task.StartYear }, progressText!);

                if (string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase))
                {
                    var dataJson = ExtractJsonValue(pollBody, "dataset", raw: true);
                    if (string.IsNullOrWhiteSpace(dataJson))
                        return (null, true, "服务端返回数据集为空");

                    // The dataset arrives as raw JSON under "dataset" and is deserialized with
                    // Newtonsoft.Json; names are normalized and frames sorted before returning.
                    var dataset = Newtonsoft.Json.JsonConvert.DeserializeObject<TimeSeriesDataset>(dataJson!);
                    if (dataset is null || dataset.YearCount == 0)
                        return (null, true, "服务端未抓到有效年份数据");

                    IndustryNameNormalizer.NormalizeDataset(dataset);
                    dataset.SortFrames();
                    return (dataset, true, string.Empty);
                }

                if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    var errorText = ExtractJsonValue(pollBody, "error") ?? "服务端抓取失败";
                    return (null, true, errorText);
                }
            }

            // The deadline passed without a completed or failed status.
            return (null, true, "服务端抓取超时");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // 入队前的失败才允许退回本地；入队后的失败原样上报。
            return (null, accepted, ex.Message);
        }
    }

    /// <summary>
    /// Reads the property from the "data" object when it has it, else from the root; raw returns
    /// compact JSON text, otherwise ToString. Any parse failure returns null.
    /// </summary>
    private static string? ExtractJsonValue(string json, string key, bool raw = false)
    {
        try
        {
            var root = JObject.Parse(json);
            var dataObj = root["data"];
            JToken? target = null;
            if (dataObj is not null && dataObj[key] is not null)
                target = dataObj[key];
            else if (root[key] is not null)
                target = root[key];

            if (target is null) return null;
            return raw ? target.ToString(Formatting.None) : target.ToString();
        }
        catch { return null; }
    }

    // ---------------- 名册化取数 ----------------

    /// <summary>
    /// 取一次名册：完全依托 AI 联网检索返回的名称列表。
    /// 前两次用完整名册 prompt，最后一次改用纯名称清单 prompt；都失败则返回空名册。
    /// </summary>
    private async Task<(List<string> Names, Dictionary<string, int> FirstYears, List<string> Sources, string Title, string Unit)>
        FetchRosterWithRetryAsync(AiFetchTask task, CancellationToken cancellationToken)
    {
        var cap = TimeSeriesPrompt.RosterCap(task.TopN);
        var prompt = TimeSeriesPrompt.BuildRosterPrompt(task, cap);
        var lastResortPrompt = TimeSeriesPrompt.BuildRosterNamesPrompt(task, cap);
        for (var attempt = 1; attempt <= MaxAttemptsPerBatch; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Attempts 1 and 2 use the full roster prompt, attempt 3 the names-only prompt.
                var p = attempt == MaxAttemptsPerBatch ? lastResortPrompt : prompt;
                var raw = await _chatService
                    .StreamSendMessageAsync(p, imageBase64: null, onTextReceived: null, maxTokens: 4000, enableFailover: false)
                    .ConfigureAwait(false);
                var parsed = TimeSeriesJsonParser.ParseNameList(raw, cap: cap);
                // A reply counts only if it parses and yields at least three names; otherwise the
                // next attempt runs after the back-off delay.
                if (parsed.Success && parsed.Names.Count >= 3)
                    return (parsed.Names, parsed.FirstYears, parsed.Sources, parsed.Title, parsed.Unit);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // 本次失败，按退避时间重试
            }

            if (attempt < MaxAttemptsPerBatch)
            {
                var delay = RetryDelays[Math.Min(attempt - 1, RetryDelays.Length - 1)];
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
        // 没有合规名册：后续进入"逐年排行"降级模式
        return (new List<string>(), new Dictionary<string, int>(StringComparer.Ordinal), new List<string>(), string.Empty, string.Empty);
    }

    /// <summary>
    /// Asks the model for one batch of years with retries and returns the parsed frames, or an
    /// empty list plus the last error when every try fails.
    /// </summary>
    private async Task<(List<TimeSeriesFrame> Frames, string Error)> FetchBatchWithRetryAsync(
        AiFetchTask task,
        TimeSeriesDataset dataset,
        IReadOnlyList<int> batch,
        IProgress<AiFetchProgress>? progress,
        CancellationToken cancellationToken,
        string? promptOverride = null,
        int? topNOverride = null)
    {
        // Without an override the standard batch prompt is built; the roster path passes its own
        // prompt and expected count.
        var prompt = promptOverride ?? TimeSeriesPrompt.BuildBatchPrompt(task, batch);
        // 补项轮只问缺的几项，校验不能拿全量 topN 来卡
        var parseTopN = topNOverride ?? task.TopN;
        var lastError = string.Empty;

        for (var attempt = 1; attempt <= MaxAttemptsPerBatch; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The current attempt number is written to the task for progress display; callers
            // reset it to 0 afterwards.
            task.CurrentYearAttempts = attempt;

            if (attempt > 1)
                Report(progress, task, batch, $"第 {attempt} 次重试 {DescribeBatch(batch)}…");

            try
            {
                // 第二轮起在 prompt 后加严「直接输出 JSON」指令
                var finalPrompt = attempt == 1 ? prompt
                    : prompt + "\n\n【再次强调】上一次回复没有按要求输出 JSON。这次**不要输出任何思考、说明或英文推理**，直接以 { 开头输出 JSON。";
                var raw = await _chatService
                    .StreamSendMessageAsync(finalPrompt, imageBase64: null, onTextReceived: null, maxTokens: 4000, enableFailover: false)
                    .ConfigureAwait(false);
                var parsed = TimeSeriesJsonParser.Parse(raw, batch, task.Unit, parseTopN, task.StartYear, task.EndYear);
                // On success the presentation fields are filled in before the parsed frames are
                // returned.
                if (parsed.Success)
                {
                    FillPresentation(dataset, task);
                    return (parsed.Frames, string.Empty);
                }

                lastError = parsed.Error;

                // 模型返回了空列表：说明检索不到这几年，重试只会得到同样答案。
                if (raw is not null && (raw.Contains("\"items\":[]") || raw.Contains("\"items\": []")))
                {
                    lastError = "模型返回空列表（未检索到该年数据）";
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                lastError = exception.Message;
            }

            if (attempt < MaxAttemptsPerBatch)
            {
                var delay = RetryDelays[Math.Min(attempt - 1, RetryDelays.Length - 1)];
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }

        // After all tries fail, an empty list and the last error are returned; callers treat an
        // empty list as failure.
        return (new List<TimeSeriesFrame>(), lastError);
    }

    /// <summary>
    /// 双源核验：从第二个独立来源族再各抓一次数据，逐数值比对。
    /// 同值（差≤25%）合并取均值并提升置信度；分歧值保留主来源并标记为估算。
    /// </summary>
    private async Task<int> RunCrossCheckAsync(AiFetchTask task, TimeSeriesDataset dataset, IProgress<AiFetchProgress>? progress, CancellationToken cancellationToken)
    {
        var scopes = TimeSeriesPrompt.BuildSourceScopes(task.Topic);
        var family = scopes[1];

        // Every year holding items is re-queried in parallel, three at a time.
        var years = dataset.Frames.Where(f => f.Items.Count > 0).Select(f => f.Year).OrderBy(y => y).ToList();
        if (years.Count == 0) return 0;

        var gate = new SemaphoreSlim(3, 3);
        var results = await Task.WhenAll(years.Select(async year =>
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var frame = dataset.FrameOf(year);
                if (frame is null) return 0;
                // Up to 20 of the year's current names are asked for, with the previous non-empty
                // year as anchors and the second family's scope text as the source line.
                var names = frame.Items.Select(i => i.Name).Take(20).ToList();

                var anchors = dataset.Frames.Where(f => f.Year < year && f.Items.Count > 0)
                    .OrderByDescending(f => f.Year).FirstOrDefault()?.Items;
                var prompt = TimeSeriesPrompt.BuildRosterYearPrompt(task, year, names, anchors, family.Item2);
                var raw = await _chatService.StreamSendMessageAsync(prompt, imageBase64: null, onTextReceived: null, maxTokens: 3000, enableFailover: false).ConfigureAwait(false);
                var parsed = TimeSeriesJsonParser.Parse(raw, new[] { year }, task.Unit, Math.Clamp(names.Count, 3, 30),
                    task.StartYear, task.EndYear);
                if (!parsed.Success) return 0;

                var crossFrame = parsed.Frames.FirstOrDefault(f => f.Year == year);
                if (crossFrame is null) return 0;

                return MergeCrossCheck(dataset, year, crossFrame);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // A failed year contributes zero confirmations and does not stop the others.
                return 0;
            }
            finally
            {
                gate.Release();
            }
        }).ToList()).ConfigureAwait(false);

        return results.Sum();
    }

    /// <summary>
    /// 把第二来源的数值合入：同名+同值（差≤25%）→ 取均值并提升置信度；
    /// 分歧 → 保留主来源、标记为估算。
    /// </summary>
    private static int MergeCrossCheck(TimeSeriesDataset dataset, int year, TimeSeriesFrame cross)
    {
        var frame = dataset.FrameOf(year);
        if (frame is null) return 0;

        var crossSrc = ConcreteSourceOrEmpty(cross.Source);
        // Positive cross values keyed by normalized name; a later duplicate key overwrites an
        // earlier one.
        var crossByName = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var item in cross.Items)
            if (item.Value > 0) crossByName[TimeSeriesGapFiller.NormalizeKey(item.Name)] = item.Value;
        if (crossByName.Count == 0) return 0;

        // 第二来源覆盖不到一半条目时不算核验。
        if ((double)crossByName.Count / Math.Max(1, frame.Items.Count) < 0.5)
            return 0;

        var confirmedCount = 0;
        foreach (var item in frame.Items)
        {
            var key = TimeSeriesGapFiller.NormalizeKey(item.Name);
            if (crossByName.TryGetValue(key, out var other) && other > 0)
            {
                // 两边恰好相差 10 的整数次幂时，视为单位量级口误，先换算到同一量级再比。
                var ratio = other / item.Value;
                // Ratios near a whole power of ten are rescaled first: item 100 and cross 1020
                // give ratio 10.2 and log about 1.009, so the cross value becomes 102 and the
                // ratio 1.02. The log tolerance is 0.15, for at most six decades.
                if ((ratio < 0.8 || ratio > 1.25) && Math.Log10(ratio) is var dec && Math.Abs(dec - Math.Round(dec)) < 0.15 && Math.Abs(Math.Round(dec)) <= 6)
                {
                    other /= Math.Pow(10, Math.Round(dec));
                    ratio = other / item.Value;
                }
                // Agreement means a ratio of 0.8 to 1.25: 100 and 120 become 110 with confidence
                // at least 88.
                if (ratio is >= 0.8 and <= 1.25)
                {
                    // 两个独立来源一致 → 取均值并标记为高置信度、清除估算标记
                    item.Value = Math.Round((item.Value + other) / 2.0, 2);
                    item.Estimated = false;
                    item.Confidence = Math.Max(item.Confidence, 88);
                    item.Verification = "双源一致";
                    if (string.IsNullOrWhiteSpace(item.SourceTier)) item.SourceTier = "B";
                    if (string.IsNullOrWhiteSpace(item.Source) && !string.IsNullOrWhiteSpace(crossSrc)) item.Source = crossSrc;
                    confirmedCount++;
                    continue;
                }
            }

            // 第二来源查不到或数值不符：保留原值但标记为估算
            if (item.Confidence < 70)
            {
                // Unconfirmed items are downgraded only when their confidence is below 70: zero or
                // unset becomes 50, anything else is capped at 55; items at 70 or above keep their
                // value and flags.
                item.Estimated = true;
                item.Confidence = item.Confidence <= 0 ? 50 : Math.Min(item.Confidence, 55);
                item.Verification = "来源冲突";
            }
        }
        // The cross source is appended to the year's source unless already contained; a generic
        // main source is first reduced to empty.
        var mainSrc = ConcreteSourceOrEmpty(frame.Source);
        if (!string.IsNullOrWhiteSpace(crossSrc) && !mainSrc.Contains(crossSrc, StringComparison.Ordinal))
            frame.Source = mainSrc.Length == 0 ? crossSrc : $"{mainSrc} / {crossSrc}";
        return confirmedCount;
    }

    private static void MergeFrames(TimeSeriesDataset dataset, IEnumerable<TimeSeriesFrame> frames)
    {
        foreach (var frame in frames)
        {
            // 来源清洗：只留具体可溯源的来源名，笼统来源退回数据集来源
            frame.Source = ConcreteSourceOrEmpty(frame.Source);
            if (string.IsNullOrWhiteSpace(frame.Source))
                frame.Source = ConcreteSourceOrEmpty(dataset.Source);
            // The incoming frame replaces any stored frame for that year entirely; no per-item
            // merge happens here.
            dataset.Frames.RemoveAll(f => f.Year == frame.Year);
            dataset.Frames.Add(frame);
        }
    }

    /// <summary>
    /// 断点续传前校验：选题、单位、年份区间一致，且名册不是来源名清单时，才复用已有数据集。
    /// </summary>
    private static bool DatasetMatchesTask(TimeSeriesDataset dataset, AiFetchTask task)
    {
        // Topics must match exactly after trimming.
        if (!string.Equals((dataset.Topic ?? string.Empty).Trim(), (task.Topic ?? string.Empty).Trim(), StringComparison.Ordinal))
            return false;

        // A task unit, when set, must equal the dataset unit; a task without a unit accepts any
        // dataset unit.
        var wanted = (task.Unit ?? string.Empty).Trim();
        if (wanted.Length > 0 && !string.Equals(wanted, (dataset.Unit ?? string.Empty).Trim(), StringComparison.Ordinal))
            return false;

        // Any stored frame outside the task range rejects the dataset, so narrowing the range past
        // stored years starts a fresh one; widening it does not.
        if (dataset.Frames is { Count: > 0 } &&
            dataset.Frames.Any(f => f.Year < task.StartYear || f.Year > task.EndYear))
            return false;

        // The stored source line is split into names to test whether the roster is merely a list
        // of those sources.
        if (dataset.Roster is { Count: > 0 } && TimeSeriesNameGuard.LooksLikeSourceRoster(dataset.Roster!, SplitSourceNames(dataset.Source)))
            return false;

        return true;
    }

    private static List<string> SplitSourceNames(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return new List<string>();
        // Splits on line breaks, Chinese and Latin commas and semicolons, the enumeration comma
        // and slash; "A / B、C" gives A, B and C.
        return source
            .Split(new[] { '\n', '\r', '、', '，', ',', '/', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
    }

    /// <summary>单位须简短，且不能是检索说明或机构名。</summary>
    private static bool IsPlausibleUnit(string? unit)
    {
        // Empty values and values longer than 16 characters are rejected outright.
        var value = (unit ?? string.Empty).Trim();
        if (value.Length == 0 || value.Length > 16) return false;
        if (value.Contains("检索", StringComparison.Ordinal) ||
            value.Contains("来源", StringComparison.Ordinal) ||
            value.Contains("公开数据", StringComparison.Ordinal)) return false;
        return !TimeSeriesNameGuard.LooksLikeInstitution(value);
    }

    private static TimeSeriesDataset CreateDataset(AiFetchTask task)
    {
        var defaultSource = string.IsNullOrWhiteSpace(task.Source) ? "AI 联网检索" : task.Source!;
        var dataset = new TimeSeriesDataset
        {
            Topic = task.Topic,
            Unit = task.Unit,
            Source = defaultSource,
            TopN = task.TopN,
            MainTitle = task.Topic,
            SubTitle1 = task.Unit,
            SubTitle2 = defaultSource
        };
        // The new dataset is saved and made current immediately, before any fetch.
        task.DatasetId = dataset.Id;
        TimeSeriesStore.SaveDataset(dataset);
        TimeSeriesStore.SetCurrentDatasetId(dataset.Id);
        return dataset;
    }

    private static void ApplyFrameSources(TimeSeriesDataset dataset)
    {
        if (dataset == null || dataset.Frames == null) return;
        // 来源为空或笼统的年份，整年标为估算
        foreach (var frame in dataset.Frames)
        {
            // A year with no source or a generic one has all its items marked estimated.
            var src = (frame.Source ?? string.Empty).Trim();
            if (src.Length == 0 || src.Contains("公开数据", StringComparison.Ordinal) || src.Contains("网络检索", StringComparison.Ordinal))
                foreach (var item in frame.Items) item.Estimated = true;
        }

        // Up to three of the most frequent non-generic year sources become the dataset source and
        // second subtitle.
        var top = dataset.Frames
            .Select(f => (f.Source ?? string.Empty).Trim())
            .Where(s => s.Length > 0 && !s.Contains("公开数据", StringComparison.Ordinal) && !s.Contains("网络检索", StringComparison.Ordinal))
            .GroupBy(s => s, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .Take(3)
            .ToList();
        if (top.Count > 0)
        {
            dataset.Source = string.Join(" / ", top);
            dataset.SubTitle2 = dataset.Source;
        }

        // 整体可信度 = 非估算条目占比
        var totalItems = dataset.Frames.Sum(f => f.Items.Count);
        var realItems = dataset.Frames.Sum(f => f.Items.Count(i => !i.Estimated));
        // 45 real items out of 60 give 75; no items give 0.
        dataset.Credibility = totalItems == 0 ? 0 : (int)Math.Round(realItems * 100.0 / totalItems);
    }

    /// <summary>
    /// 让 AI 逐年判断这些带来源的数字是否可信；置信度低于 0.7 的年份整年标为估算。
    /// </summary>
    private async Task<(int Point, int Frames)> RunCredibilityCheckAsync(
        AiFetchTask task, TimeSeriesDataset dataset, CancellationToken cancellationToken)
    {
        // One row per year with a specific source, listing its eight largest values.
        var rows = new List<string>();
        foreach (var frame in dataset.Frames.OrderBy(f => f.Year))
        {
            if (frame.Items.Count == 0) continue;
            var src = (frame.Source ?? string.Empty).Trim();
            if (src.Length == 0 || src.Contains("公开数据", StringComparison.Ordinal) || src.Contains("网络检索", StringComparison.Ordinal))
                continue;
            var points = frame.Items.OrderByDescending(i => i.Value).Take(8)
                .Select(i => $"{i.Name}={i.Value:0.#}");
            rows.Add($"{frame.Year}｜来源：{src}｜{string.Join("；", points)}");
        }
        // With no eligible year the check is skipped and reports zero rows.
        if (rows.Count == 0) return (0, 0);

        try
        {
            var prompt = TimeSeriesPrompt.BuildCredibilityCheckPrompt(task.Topic, string.Join("\n", rows));
            var raw = await _chatService.StreamSendMessageAsync(prompt, imageBase64: null, onTextReceived: null, maxTokens: 2500, enableFailover: false).ConfigureAwait(false);
            var start = raw.IndexOf('{');
            var end = raw.LastIndexOf('}');
            if (start < 0 || end <= start) return (rows.Count, 0);

            var doc = JToken.Parse(raw[start..(end + 1)]);
            if (doc is not JObject { } root || root["years"] is not JArray years) return (rows.Count, 0);

            var kept = new HashSet<int>();
            foreach (var entry in years)
            {
                // An entry counts only with a positive year and a confidence of at least 0.7.
                int year = (int?)entry?["year"] ?? 0;
                double confidence = (double?)entry?["confidence"] ?? 0;
                if (year > 0 && confidence >= 0.7) kept.Add(year);
            }

            var flagged = 0;
            // Every non-empty frame with a non-blank source outside the kept set is marked wholly
            // estimated; years with generic sources were never sent, so they are flagged too.
            foreach (var frame in dataset.Frames)
            {
                if (frame.Items.Count == 0) continue;
                if (string.IsNullOrWhiteSpace(frame.Source)) continue;
                if (kept.Contains(frame.Year)) continue;
                foreach (var item in frame.Items) item.Estimated = true;
                flagged++;
            }
            // Returns rows sent and frames flagged; an unusable reply flags nothing.
            return (rows.Count, flagged);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return (rows.Count, 0);
        }
    }

    private static void FillPresentation(TimeSeriesDataset dataset, AiFetchTask task)
    {
        // Only empty fields are filled; existing titles, unit and a positive TopN are kept.
        if (string.IsNullOrWhiteSpace(dataset.MainTitle))
            dataset.MainTitle = task.Topic;
        if (string.IsNullOrWhiteSpace(dataset.SubTitle1))
            dataset.SubTitle1 = task.Unit;
        // The second subtitle is also rebuilt when it still contains the generic search label.
        if (string.IsNullOrWhiteSpace(dataset.SubTitle2) || dataset.SubTitle2.Contains("公开数据检索"))
        {
            // 只用具体来源；笼统来源一律显示为「AI 联网检索」，不写死具体机构。
            var concrete = ConcreteSourceOrEmpty(dataset.Source);
            if (string.IsNullOrWhiteSpace(concrete)) concrete = "AI 联网检索";
            dataset.SubTitle2 = DataSourceSanitizer.Apply(task.Topic, concrete);
        }
        if (string.IsNullOrWhiteSpace(dataset.Unit))
            dataset.Unit = task.Unit;
        if (dataset.TopN <= 0)
            dataset.TopN = task.TopN;
    }

    /// <summary>
    /// 汇总权威源、已有来源与 AI 给出的来源，去掉笼统来源和单位名，最多取 3 个写回数据集与任务。
    /// </summary>
    private static void ApplyConcreteSources(
        TimeSeriesDataset dataset, AiFetchTask task, string? authoritativeSource, List<string>? aiSources)
    {
        // Order of preference: the authoritative source, then pieces of the current source line
        // not yet listed, then model sources judged relevant to the topic.
        var sources = new List<string>();
        if (!string.IsNullOrWhiteSpace(authoritativeSource)) sources.Add(authoritativeSource.Trim());
        if (!string.IsNullOrWhiteSpace(dataset.Source))
        {
            foreach (var piece in dataset.Source.Split(new[] { '\n', '、', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var s = piece.Trim();
                if (!string.IsNullOrWhiteSpace(s) && !s.Contains("公开数据") && !s.Contains("聚合检索") && !sources.Contains(s))
                    sources.Add(s);
            }
        }
        if (aiSources is not null)
        {
            foreach (var raw in aiSources)
            {
                var s = raw?.Trim();
                if (!string.IsNullOrWhiteSpace(s) && !s.Contains("公开数据") && !sources.Contains(s) &&
                    DataSourceSanitizer.IsSourceRelevant(task.Topic, s)) sources.Add(s);
            }
        }

        // 单位名称不是来源，剔除
        var unit = (task.Unit ?? dataset.Unit ?? string.Empty).Trim();
        // A source equal to the unit text, ignoring case, is removed.
        if (unit.Length > 0)
            sources = sources.Where(s => !string.Equals(s.Trim(), unit, StringComparison.OrdinalIgnoreCase)).ToList();

        // 笼统来源不得作为来源
        sources = sources.Where(s => ConcreteSourceOrEmpty(s).Length > 0).ToList();

        // With nothing left the generic label is used; at most three entries are joined with line
        // breaks and written to dataset source, subtitle and task.
        if (sources.Count == 0) sources.Add("AI 联网检索");
        var display = FormatSourceList(sources.Take(3).ToList());
        dataset.Source = display;
        dataset.SubTitle2 = display;
        task.Source = display;
    }

    private static string FormatSourceList(IReadOnlyList<string> sources)
    {
        var list = sources.Where(s => !string.IsNullOrWhiteSpace(s)).Take(3).ToList();
        if (list.Count == 0) return "AI 联网检索";
        return string.Join("\n", list);
    }

    private static string ConcreteSourceOrEmpty(string? source)
    {
        // Returns the trimmed source, or empty when it contains a generic phrase, including the
        // fallback label itself, so the fallback never counts as a specific source.
        var s = (source ?? string.Empty).Trim();
        if (s.Length == 0) return string.Empty;
        if (s.Contains("官方统计口径", StringComparison.Ordinal) ||
            s.Contains("统计局/年鉴", StringComparison.Ordinal) ||
            s.Contains("公开数据", StringComparison.Ordinal) ||
            s.Contains("网络检索", StringComparison.Ordinal) ||
            s.Contains("AI 联网检索", StringComparison.Ordinal)) return string.Empty;
        return s;
    }

    private static string DescribeBatch(IReadOnlyList<int> batch)
    {
        // [2015] gives "2015 年" and [2015, 2016, 2017] gives "2015–2017 年".
        if (batch.Count == 0) return "数据";
        if (batch.Count == 1) return $"{batch[0]} 年";
        return $"{batch[0]}–{batch[^1]} 年";
    }

    private static void Report(
        IProgress<AiFetchProgress>? progress,
        AiFetchTask task,
        IReadOnlyList<int> batch,
        string message)
    {
        // Without a listener or a year there is nothing to report; the first and last batch
        // entries give the year range.
        if (progress is null || batch.Count == 0) return;
        progress.Report(new AiFetchProgress
        {
            Task = task,
            BatchFirstYear = batch[0],
            BatchLastYear = batch[^1],
            Message = message
        });
    }
}
