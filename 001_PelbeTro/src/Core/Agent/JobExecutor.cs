/*
 * Prepares a time-series dataset and a job spec for one render, then runs the desktop video
 * pipeline. RenderAsync first corrects the unit, repairs scale drift and isolated spikes, and
 * extrapolates missing trailing and leading years, saving the dataset after each step that changed
 * it. It then logs a credibility score. Next it snapshots the shared Preferences keys and static
 * Appsetting values, writes the job's chart type, series, duration and titles into them, and calls
 * DesktopGenerateVideoService. The finally block restores the snapshot, so the shared state is put
 * back whether rendering succeeds, throws or is cancelled.
 */
using System.Collections.ObjectModel;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Maui.Storage;
using PelbeTro.Models;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Rendering;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.TimeSeries;
using PelbeTro.ViewModels;
using SkiaSharp;

namespace PelbeTro.Core.Agent
{
    /// <summary>
    /// 把任务规格 + 数据集 写进引擎偏好后走桌面出片管线。
    /// 只读调用，通过备份恢复保持幂等，与 UI 流程共存不冲突。
    /// </summary>
    public static class JobExecutor
    {
        /// <summary>
        /// 出片前先做单位校正 / 尺度漂移 / 孤立脉冲 / 尾年补全 / 首年补全 / 可信度评估，
        /// 再把出片参数写入引擎状态并调用桌面出片管线，结束后恢复原引擎状态。
        /// </summary>
        public static async Task<string> RenderAsync(
            JobSpec spec,
            TimeSeriesDataset dataset,
            Action<string>? log = null,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            if (spec is null) throw new ArgumentNullException(nameof(spec));
            if (dataset is null) throw new ArgumentNullException(nameof(dataset));

            // The spec's unit wins over the dataset's, so a spec unit " 万辆 " becomes "万辆". An
            // empty spec unit falls back to the trimmed dataset unit, and when both are empty the
            // result is an empty string, which skips the correction below.
            var effectiveUnit = !string.IsNullOrWhiteSpace(spec.Unit) ? spec.Unit.Trim() : (dataset.Unit ?? string.Empty).Trim();
            // 单位口径强制校正：用户/结论已确定口径时，覆盖为 AI 抽出的实际单位
            if (!string.IsNullOrWhiteSpace(effectiveUnit) &&
                (!string.Equals(dataset.Unit, effectiveUnit, StringComparison.Ordinal)
                 || !string.Equals(dataset.SubTitle1, effectiveUnit, StringComparison.Ordinal)))
            {
                log?.Invoke($"单位口径校正：{dataset.Unit} → {effectiveUnit}");
                // Unit and SubTitle1 are overwritten and saved together whenever either one
                // differs, so the stored dataset keeps the two in step even if Unit already
                // matched.
                dataset.Unit = effectiveUnit;
                dataset.SubTitle1 = effectiveUnit;
                TimeSeriesStore.SaveDataset(dataset);
            }
            // Both repairs run before the year extensions below, so extrapolation reads the
            // repaired values; one save covers both.
            var fixedDrift = TimeSeriesGapFiller.RepairYearScaleDrift(dataset);
            var fixedSpikes = TimeSeriesGapFiller.RepairIsolatedOutliers(dataset);
            if (fixedDrift > 0 || fixedSpikes > 0)
            {
                TimeSeriesStore.SaveDataset(dataset);
                log?.Invoke($"已修正尺度异常：整年单位 {fixedDrift} 年、孤立点 {fixedSpikes} 处（标为估算）");
            }
            int extended = TimeSeriesGapFiller.ExtendFutureYears(dataset, spec.EndYear);
            if (extended > 0)
            {
                TimeSeriesStore.SaveDataset(dataset);
                // extended counts the years appended at the end, so the logged range is the last
                // extended years up to EndYear; for example, extended 2 logs (EndYear-1)-EndYear.
                log?.Invoke($"尾年预测补全：{spec.EndYear - extended + 1}-{spec.EndYear} 年（按近年趋势外推，标记为估算）");
            }
            int leading = TimeSeriesGapFiller.ExtendLeadingYears(dataset, spec.StartYear);
            if (leading > 0)
            {
                TimeSeriesStore.SaveDataset(dataset);
                // leading counts the years prepended from StartYear, so leading 3 logs StartYear
                // to StartYear+2.
                log?.Invoke($"首年预测补全：{spec.StartYear}-{spec.StartYear + leading - 1} 年（按早期趋势反向外推，标记为估算）");
            }
            // A source on a frame or on any of its points counts. When none exists, the percentage
            // is not shown and a cannot-verify message is logged instead, although
            // ComputeCredibility still runs.
            var hasAnySource = (dataset.Frames ?? new List<TimeSeriesFrame>())
                .Any(f => !string.IsNullOrWhiteSpace(f.Source) || (f.Items?.Any(i => !string.IsNullOrWhiteSpace(i.Source)) ?? false));
            int credibility = TimeSeriesGapFiller.ComputeCredibility(dataset);
            log?.Invoke(hasAnySource
                ? $"数据可信度：{credibility}%（可核验点 {dataset.VerifiedPoints}/{dataset.TotalPoints}，" +
                  $"平均置信度 {dataset.AverageConfidence}；" + (dataset.CredibilityGatePassed ? "已达标" : "未达 70% 目标") + "）"
                : "数据可信度：无法核验（本次数据未记录具体来源，可重新抓取或补充来源）");

            // Captured before anything below writes to Preferences or Appsetting, so the finally
            // block can put back the chart type, titles, dataset id, series, duration and bit rate
            // that were in place before this call.
            var previous = new EngineStateSnapshot();
            try
            {
                // The current dataset id is part of the snapshot, so the previously current id
                // comes back after the render.
                TimeSeriesStore.SetCurrentDatasetId(dataset.Id);

                // 1) 把数据集转成引擎图表序列
                string chartType;
                // Multi-year charts leave Appsetting.SeriesData untouched and rely on the current
                // dataset id; only single-year charts get a flattened series.
                if (spec.IsMultiYear)
                {
                    log?.Invoke($"跨年数据已就绪：{dataset.YearCount} 年 × {dataset.SeriesNames().Count} 个类目");
                }
                else
                {
                    // Only the last frame is used. An empty result throws here, and that exception
                    // still passes through the finally block, so state is restored.
                    var series = BuildSeriesFromDataset(dataset);
                    if (series.Count == 0) throw new InvalidOperationException("数据集为空，无法出片");
                    Appsetting.SeriesData = series;
                    LocalChartDataStore.Save(series);
                    log?.Invoke($"单年数据已就绪：{series.Count} 个类目");
                }

                // 2) 图型与视频总时长
                chartType = spec.ChartType;
                // Preferences stores strings, so the flag is the text "true"; the snapshot puts
                // the previous IsAIContentSource value back afterwards.
                Preferences.Set("SwitchChartTypeVal", chartType);
                Preferences.Set("IsAIContentSource", "true");
                // 视频总时长由图型+年数决定，忽略用户是否改过单图时长
                Appsetting.ApplyDurationForChartType(dataset.YearCount, Appsetting.IsIntroQuoteEnabled());

                // Logged after ApplyDurationForChartType, so it reports the duration that call
                // just set.
                log?.Invoke($"图型：{spec.ChartTypeText}，预计时长 {Appsetting.VideoDurationSeconds}s");

                // 3) 组装出片参数 ViewModel
                var viewModel = new CreatVideoViewModel
                {
                    MainTitle = string.IsNullOrWhiteSpace(spec.Title) ? dataset.MainTitle : spec.Title,
                    SubTitle1 = string.IsNullOrWhiteSpace(effectiveUnit) ? dataset.SubTitle1 : effectiveUnit,
                    SubTitle2 = ResolveDisplaySource(dataset),
                };

                // 3.9) Agent 端出片参数直接入状态（不走引擎页 UI）
                AgentJobState.ApplyToPreferences(spec, dataset);

                // 4) 桌面出片管线
                var service = new DesktopGenerateVideoService();
                // With ConfigureAwait(false), the finally block and Restore may run off the
                // calling thread. The service's returned string is passed through unchanged.
                return await service.GenerateVideoAsync(viewModel, progress, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Runs on success, exception and cancellation alike, undoing every preference and
                // Appsetting write made in the try block.
                previous.Restore();
            }
        }

        /// <summary>
        /// 视频片尾「数据来源」真实性闸门：只允许具体机构名（AI/网络检索/推算等模糊来源视为不可接受）。
        /// </summary>
        private static string ResolveDisplaySource(TimeSeriesDataset dataset)
        {
            // The credit line is chosen in three tiers: the dataset's own SubTitle2, then up to
            // three distinct per-point sources, then dataset.Source. A candidate is skipped when
            // it is empty or IsVagueSource flags it.
            var direct = (dataset.SubTitle2 ?? string.Empty).Trim();
            if (direct.Length > 0 && !IsVagueSource(direct)) return direct;

            var perPoint = (dataset.Frames ?? Enumerable.Empty<TimeSeriesFrame>())
                .SelectMany(f => f.Items ?? Enumerable.Empty<TimeSeriesPoint>())
                .Select(i => (i.Source ?? string.Empty).Trim())
                .Where(s => s.Length > 0 && !IsVagueSource(s))
                .Distinct(StringComparer.Ordinal)
                .Take(3)
                .ToList();
            // Points sourced A, B, A, C, D give "A / B / C": duplicates count once in first-seen
            // order, and a fourth distinct source is dropped.
            if (perPoint.Count > 0) return string.Join(" / ", perPoint);

            var source = (dataset.Source ?? string.Empty).Trim();
            if (source.Length > 0 && !IsVagueSource(source)) return source;

            // This fallback label is itself one that IsVagueSource flags, so it appears only when
            // no tier produced a specific source.
            return "AI 联网检索";
        }

        /// <summary>
        /// Ordinal substring match, so any text containing one of these generic phrases counts as
        /// vague, even when it also names a specific body.
        /// </summary>
        internal static bool IsVagueSource(string s) =>
            s.Contains("官方统计口径", StringComparison.Ordinal) ||
            s.Contains("统计局/年鉴", StringComparison.Ordinal) ||
            s.Contains("公开数据", StringComparison.Ordinal) ||
            s.Contains("网络检索", StringComparison.Ordinal) ||
            s.Contains("AI 联网检索", StringComparison.Ordinal);

        /// <summary>
        /// Hex colours assigned by rank; with more than ten items the eleventh reuses the first
        /// colour.
        /// </summary>
        private static readonly string[] Palette = { "#5698c3", "#f39c12", "#2ecc71", "#e74c3c", "#9b59b6",
            "#1abc9c", "#34495e", "#e67e22", "#3498db", "#95a5a6" };

        /// <summary>
        /// Flattens the last frame into PilotInfo entries sorted by value, largest first, and
        /// ignores earlier frames. It returns an empty collection, not null, when there is no frame
        /// or the last frame has no items.
        /// </summary>
        private static ObservableCollection<PilotInfo> BuildSeriesFromDataset(TimeSeriesDataset dataset)
        {
            var result = new ObservableCollection<PilotInfo>();
            var latest = dataset.Frames?.LastOrDefault();
            if (latest?.Items is not { Count: > 0 }) return result;

            var ordered = latest.Items.OrderByDescending(x => x.Value).ToList();
            int idx = 0;
            foreach (var item in ordered)
            {
                // idx wraps modulo the palette length, so the twelfth item (idx 11) gets the
                // second colour.
                var color = SKColor.Parse(Palette[idx % Palette.Length]);
                result.Add(new PilotInfo(item.Name, item.Value, new SolidColorPaint(color), string.Empty, string.Empty));
                idx++;
            }
            return result;
        }

        /// <summary>
        /// Holds the values RenderAsync overwrites, read at construction time. A null string field
        /// means the key was absent, and Restore then removes the key rather than writing an empty
        /// value.
        /// </summary>
        private sealed class EngineStateSnapshot : IDisposable
        {
            private readonly string? _chartType;
            private readonly string? _isDataFromAi;
            private readonly string? _isAiContent;
            private readonly string? _main;
            private readonly string? _sub1;
            private readonly string? _sub2;
            private readonly string? _videoSet;
            private readonly string? _classifyId;
            private readonly string? _classifyTitle;
            private readonly string? _datasetId;
            private readonly string? _seriesJson;
            /// <summary>
            /// Copied into a new collection, so later changes to Appsetting.SeriesData's contents
            /// do not alter what Restore puts back.
            /// </summary>
            private readonly ObservableCollection<PilotInfo>? _series;
            private readonly int _duration;
            private readonly int _bitRate;

            public EngineStateSnapshot()
            {
                _chartType = Preferences.Get("SwitchChartTypeVal", null);
                _isDataFromAi = Preferences.Get("IsDatafromAI", null);
                _isAiContent = Preferences.Get("IsAIContentSource", null);
                _main = Preferences.Get("AIMainTitle", null);
                _sub1 = Preferences.Get("AISubTitle1", null);
                _sub2 = Preferences.Get("AISubTitle2", null);
                _videoSet = Preferences.Get("ConfirmVideoSet", null);
                _classifyId = Preferences.Get("AIClassifyId", null);
                _classifyTitle = Preferences.Get("AIClassifyTitle", null);
                _datasetId = TimeSeriesStore.GetCurrentDatasetId();
                _seriesJson = Preferences.Get("LocalSeriesData", null);
                _series = Appsetting.SeriesData is null
                    ? null
                    : new ObservableCollection<PilotInfo>(Appsetting.SeriesData);
                _duration = Appsetting.VideoDurationSeconds;
                _bitRate = Appsetting.VideoBitRate;
            }

            public void Dispose() => Restore();

            public void Restore()
            {
                Set("SwitchChartTypeVal", _chartType);
                Set("IsDatafromAI", _isDataFromAi);
                Set("IsAIContentSource", _isAiContent);
                Set("AIMainTitle", _main);
                Set("AISubTitle1", _sub1);
                Set("AISubTitle2", _sub2);
                Set("AIClassifyId", _classifyId);
                Set("AIClassifyTitle", _classifyTitle);
                Set("ConfirmVideoSet", _videoSet);
                TimeSeriesStore.SetCurrentDatasetId(_datasetId);
                Set("LocalSeriesData", _seriesJson);
                // When no series existed before, the current collection is emptied in place rather
                // than set to null. Otherwise a fresh copy is installed, so the snapshot's own
                // copy is never handed out and Restore can run again.
                if (_series is null) Appsetting.SeriesData?.Clear();
                else Appsetting.SeriesData = new ObservableCollection<PilotInfo>(_series);
                Appsetting.VideoDurationSeconds = _duration;
                Appsetting.VideoBitRate = _bitRate;
            }

            private static void Set(string key, string? value)
            {
                // Matches the null that Preferences.Get(key, null) returns for a missing key, so a
                // key absent before the render is absent again afterwards.
                if (value is null) Preferences.Remove(key);
                else Preferences.Set(key, value);
            }
        }
    }
}
