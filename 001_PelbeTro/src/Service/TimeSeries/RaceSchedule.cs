/*
 * Builds an immutable-after-construction timeline for an animated ranking race and answers, for
 * any millisecond, which year is showing and how every bar should look. Build folds raw frames
 * into per-year value maps keyed by normalized names. It fills gaps between known years by linear
 * interpolation, precomputes each year's maximum and dense ranks, and sizes equal-length year
 * segments after an intro. StateAt then reads those maps and blends the previous year into the
 * current one over the first TransitionMs of each segment. It yields bar values, fractional ranks,
 * colours, dimming and the axis height. CueMsFor and YearIndexAt share the same segment
 * arithmetic, so they stay aligned with StateAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.VideoRender;
using SkiaSharp;

namespace PelbeTro.Service.TimeSeries;

/// <summary>动态排名赛的播放时间轴。纯算法无 UI 依赖。
/// 关键约定：每年精确占一段 MsPerYear，段尾恰为下一年起点；过渡在段前部完成后保持本年终态。
/// 动效默认线性（LinearMotion=true）：条形增长与排名变化匀速移动、快慢一致；缓入缓出保留为开关。
/// 若传入的 dataset 为空亦可构建，此时得到无年份的极短时间线。</summary>
public sealed class RaceSchedule
{
    #region 字段

    /// <summary>
    /// Opacity given to every non-highlighted bar, but only while at least one series is
    /// highlighted; otherwise all bars use 1.
    /// </summary>
    private const float DimmedAlpha = 0.32f;

    /// <summary>坐标轴留白：按各年最大值 × 1.1（AxisHeadroom），
    /// 相邻年份之间的轴高度平滑过渡。</summary>
    private const double AxisHeadroom = 1.1;

    /// <summary>
    /// Years in ascending order; a year's list index is its segment number, and all timing methods
    /// convert between the two through this list.
    /// </summary>
    private readonly List<int> _years = new();
    /// <summary>
    /// Per year, normalized series name to value, including values filled in by gap interpolation.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, double>> _valuesByYear = new();
    /// <summary>
    /// Per year, normalized name to a 0-based dense rank where 0 is the largest value; a rank below
    /// TopN means the bar is on screen.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, int>> _ranksByYear = new();
    private readonly Dictionary<int, double> _maxByYear = new();

    /// <summary>线性动效标记。<c>true</c> → 数值增长曲线与排名连续变化均采用线性插值；
    /// 这样各条形生长/位次升降的快慢完全一致，无缓入缓出的加减速感。缓入缓出保留为开关。</summary>
    private bool _useLinearMotion = true;
    /// <summary>
    /// Colours and highlight flags are keyed by normalized name, so lookups in StateAt must use
    /// keys from the value maps, never raw names.
    /// </summary>
    private readonly Dictionary<string, SKColor> _colors = new();
    private readonly Dictionary<string, bool> _highlight = new();
    /// <summary>
    /// Keys are "year|normalizedName" and exist only for points flagged Estimated in the source;
    /// interpolated gap values are never marked.
    /// </summary>
    private readonly Dictionary<string, bool> _estimatedByYear = new();

    #endregion

    /// <summary>构造。<paramref name="transitionRatio"/> ∈ [0.3, 1.0]（含），控制过渡占每段时长的比例，默认 1.0。
    /// <paramref name="linearMotion"/> 默认 <c>true</c>：数值与排名过渡均用线性插值（动效快慢恒定）；
    /// <c>false</c> 则用缓入缓出曲线。</summary>
    public static RaceSchedule Build(
        TimeSeriesDataset dataset, int topN, int maxDurationMs,
        int introEndMs, int tailHoldMs, double transitionRatio = 1.0,
        double voiceCueRatio = 0.75, bool linearMotion = true,
        int msPerYearFloor = 1200)
    {
        // Inputs are clamped rather than rejected, so any caller value yields a usable schedule:
        // transitionRatio 0.3..1, TopN 3..30, VoiceCueRatio 0.1..1, negative intro/tail become 0.
        double ratio = Math.Clamp(transitionRatio, 0.3, 1.0);
        var schedule = new RaceSchedule
        {
            TopN = Math.Clamp(topN, 3, 30),
            IntroEndMs = Math.Max(0, introEndMs),
            TailHoldMs = Math.Max(0, tailHoldMs),
            VoiceCueRatio = Math.Clamp(voiceCueRatio, 0.1, 1.0),
            UseLinearMotion = linearMotion,
            _useLinearMotion = linearMotion
        };

        // With no frames, the year list stays empty, so IsEmpty is true, YearIndexAt returns -1
        // and StateAt returns an IsBeforeStart state without bars.
        if (dataset == null || dataset.Frames.Count == 0)
        {
            // 容错：无数据时合成极短的单段时间线，渲染端可据此给出提示画面。
            schedule.TotalDurationMs = Math.Max(1000, introEndMs + tailHoldMs);
            schedule.MsPerYear = 1000;
            schedule.TransitionMs = 1000 * ratio;
            return schedule;
        }

        // 事先登记所有序列的配色与强调标记（按规范化键）
        var names = dataset.SeriesNames();
        // The palette index advances once per series name, including names that collapse onto an
        // already-registered key, so a series' fallback colour depends on its position in
        // SeriesNames.
        int colorIndex = 0;

        foreach (var name in names)
        {
            // The style is still looked up with the raw name, while colour and highlight are
            // stored under the normalized key.
            string key = NormalizeName(name);
            SeriesStyleOverride style = dataset.FindStyle(name);
            SKColor color = ParseColor(style?.ColorHex, colorIndex);

            // When two names normalize to the same key, the first one's colour and highlight win;
            // later duplicates are ignored.
            if (schedule._colors.TryAdd(key, color))
            {
                schedule._highlight[key] = style?.Highlight ?? false;
            }

            colorIndex++;
        }

        // Computed once here; StateAt uses it to decide whether any dimming happens at all.
        bool hasHighlight = schedule._highlight.Values.Any(v => v);
        schedule.HasHighlight = hasHighlight;

        double globalMax = 0;

        // Frames are sorted by year so that list index order equals chronological order, which
        // interpolation and segment timing both rely on.
        foreach (var frame in dataset.Frames.OrderBy(f => f.Year))
        {
            schedule._years.Add(frame.Year);

            // 同年重名序列取峰值（最显著者），避免数据释义误差导致条形闪动
            var dict = new Dictionary<string, double>(StringComparer.Ordinal);

            foreach (var point in frame.Items)
            {
                // Blank names are dropped entirely, so they never get a bar, a rank or an
                // estimated flag.
                if (string.IsNullOrWhiteSpace(point.Name))
                {
                    continue;
                }

                string key = NormalizeName(point.Name);

                // Example: a year holding "A" at 5 and " A " at 8 stores A = 8, since both
                // normalize to the same key and the larger value is kept.
                if (!dict.TryGetValue(key, out double existing) || point.Value > existing)
                {
                    dict[key] = point.Value;
                }

                // GlobalMax is taken from raw points before interpolation; interpolated values lie
                // between two raw values, so they cannot exceed it.
                if (point.Value > globalMax)
                {
                    globalMax = point.Value;
                }

                if (point.Estimated)
                {
                    schedule._estimatedByYear[$"{frame.Year}|{key}"] = true;
                }
            }

            schedule._valuesByYear[frame.Year] = dict;
        }

        // 缺失年线性插值——上下年均有值才补，起止年保真。
        var allKeys = schedule._valuesByYear.Values
            .SelectMany(d => d.Keys).Distinct().ToList();

        // For each series, missing years are filled only strictly between two years that have
        // values; years before its first value and after its last stay absent, so the series
        // enters and exits there.
        foreach (var key in allKeys)
        {
            // 该序列的有值年 → 缺失年插值
            var present = new List<(int index, double value)>();

            for (int i = 0; i < schedule._years.Count; i++)
            {
                if (schedule._valuesByYear[schedule._years[i]].TryGetValue(key, out double v))
                {
                    present.Add((i, v));
                }
            }

            // Example: values 10 at index 0 and 40 at index 3 give index 1 = 20 and index 2 = 30
            // (t = 1/3 and 2/3).
            for (int k = 1; k < present.Count; k++)
            {
                var (fromIdx, fromVal) = present[k - 1];
                var (toIdx, toVal) = present[k];
                for (int idx = fromIdx + 1; idx < toIdx; idx++)
                {
                    double t = (double)(idx - fromIdx) / (toIdx - fromIdx);
                    schedule._valuesByYear[schedule._years[idx]][key] = fromVal + (toVal - fromVal) * t;
                }
            }
        }

        // 预计算每年的最大值与排名
        foreach (var year in schedule._years)
        {
            var dict = schedule._valuesByYear[year];
            // An empty year gets maximum 0, which AxisMaxOf treats as "no positive value" and
            // replaces with a fallback.
            double maxValue = dict.Values.Count > 0 ? dict.Values.Max() : 0;
            schedule._maxByYear[year] = maxValue;

            // 连续位次（无并列）：按数值降序后用整数下标作排名。
            var ranked = dict.OrderByDescending(kv => kv.Value).ToList();
            // Ties receive distinct consecutive ranks in the order the sort yields them, so two
            // equal values never share a slot.
            var rankMap = new Dictionary<string, int>(StringComparer.Ordinal);

            for (int i = 0; i < ranked.Count; i++)
            {
                rankMap[ranked[i].Key] = i;
            }

            schedule._ranksByYear[year] = rankMap;
        }

        schedule.StartYear = schedule._years[0];
        schedule.EndYear = schedule._years[^1];
        // The 1.15 headroom applies only to this global ceiling; per-year axes use the separate
        // 1.1 AxisHeadroom.
        schedule.GlobalMax = globalMax <= 0 ? 100 : globalMax * 1.15;

        // 每年恰好占一段。可用时长（至少 3000ms）按年数均分，
        // MsPerYear 的最小值 ≥ msPerYearFloor，TotalDurationMs 据此设定。
        double baseline = Math.Max(3000.0,
            maxDurationMs - schedule.IntroEndMs - schedule.TailHoldMs);
        // Example: maxDurationMs 30000, intro 2000, tail 3000 and 10 years give a 25000 ms budget
        // and 2500 ms per year, for a total of exactly 30000.
        double msPerYear = baseline / Math.Max(1, schedule._years.Count);

        // The floor can push the total past maxDurationMs; the block below then scales segments
        // back down.
        msPerYear = Math.Max((double)msPerYearFloor, msPerYear);

        schedule.MsPerYear = msPerYear;
        schedule.TransitionMs = msPerYear * ratio;
        schedule.TotalDurationMs = (int)Math.Round(
            schedule.IntroEndMs + msPerYear * schedule._years.Count + schedule.TailHoldMs);

        // 安全：若段长把总时长推到上限之上，整体缩短
        if (schedule.TotalDurationMs > maxDurationMs)
        {
            // Example: max 10000, intro 1000, tail 1000, 10 years, floor 1200 gives a total of
            // 14000. The shrink is 8000/14000 ≈ 0.571, so MsPerYear ≈ 685.7 and
            // TotalDurationMs is set to 10000.
            double shrink = (double)(maxDurationMs - schedule.IntroEndMs - schedule.TailHoldMs)
                            / schedule.TotalDurationMs;

            schedule.MsPerYear = shrink > 0 ? schedule.MsPerYear * shrink : 400;
            schedule.TransitionMs = schedule.MsPerYear * ratio;
            schedule.TotalDurationMs = maxDurationMs;
        }

        return schedule;
    }

    /// <summary>默认色板；缺省或非法 hex 按序号循环取色。</summary>
    public static readonly SKColor[] DefaultPalette =
    {
        SKColor.Parse("#3B82F6"), SKColor.Parse("#10B981"), SKColor.Parse("#F59E0B"),
        SKColor.Parse("#EF4444"), SKColor.Parse("#8B5CF6"), SKColor.Parse("#06B6D4"),
        SKColor.Parse("#84CC16"), SKColor.Parse("#F97316"), SKColor.Parse("#EC4899"),
        SKColor.Parse("#64748B"), SKColor.Parse("#0EA5E9"), SKColor.Parse("#A855F7"),
        SKColor.Parse("#14B8A6"), SKColor.Parse("#EAB308"), SKColor.Parse("#F43F5E"),
        SKColor.Parse("#22C55E"), SKColor.Parse("#6366F1"), SKColor.Parse("#D946EF"),
        SKColor.Parse("#0891B2"), SKColor.Parse("#B45309")
    };

    #region 外观字段

    public int TopN { get; private init; } = 15;

    /// <summary>本年口播触发点（段内比例）。默认 0.75，即口播在年段后 25% 发声。</summary>
    public double VoiceCueRatio { get; private set; } = 0.75;

    /// <summary>线性动效标记。<c>true</c> → 数值增长曲线与排名连续变化均采用线性插值；
    /// 这样各条形生长/位次升降的快慢完全一致，无缓入缓出的加减速感。缓入缓出保留为开关，仅供构建期配置。</summary>
    public bool UseLinearMotion { get; private set; } = true;

    /// <summary>数值上限：全部数据最大值 × 1.15；无正值时为 100。</summary>
    public double GlobalMax { get; private set; } = 100;

    #endregion

    #region 时长字段

    public int StartYear { get; private set; }
    public int EndYear { get; private set; }
    public int YearCount => _years.Count;
    public int TotalDurationMs { get; private set; }
    public int IntroEndMs { get; private init; }
    public int TailHoldMs { get; private init; }
    public double MsPerYear { get; private set; }
    public double TransitionMs { get; private set; }
    public bool IsEmpty => _years.Count == 0;

    #endregion

    #region 公共方法

    public bool HasHighlight { get; private set; }

    /// <summary>年段 <paramref name="yearIndex"/> 的起始时间（毫秒）。年段连续：
    /// 第 i 年段占 [Intro + i×Spm, Intro + (i+1)×Spm)；段尾恰为下一年起点。</summary>
    public double SegmentStartMs(int yearIndex)
    {
        // Only negative indexes are clamped; an index past the last year still returns a time
        // beyond the final segment.
        if (yearIndex < 0)
        {
            yearIndex = 0;
        }

        return IntroEndMs + yearIndex * MsPerYear;
    }

    /// <summary>本年口播应触发的时刻（毫秒）——段内 <see cref="VoiceCueRatio"/> 处，封顶于段末前 50ms
    /// （避免压进下一段或被截断跳过）。</summary>
    public double CueMsFor(int year)
    {
        int index = _years.IndexOf(year);

        if (index < 0)
        {
            return IntroEndMs;
        }

        double segmentStart = SegmentStartMs(index);
        double cueMs = segmentStart + MsPerYear * VoiceCueRatio;

        // 封顶到本段末附近，避免口播压进下一段被截断跳过：
        // 取比例位置与「段末前 50ms」（不小于 0）的较小者。
        double segmentEnd = segmentStart + MsPerYear;

        // Example: intro 2000, 2500 ms per year, index 2, ratio 0.75 gives segment 7000..9500 and
        // a cue at 8875. Ratio 1.0 would give 9500, which is capped to 9450.
        return Math.Min(cueMs, Math.Max(0, segmentEnd - 50));
    }

    /// <summary>返回给定毫秒对应的年份索引（0..YearCount-1）。
    /// 年段起点 = IntroEnd + i×MsPerYear，段尾恰为下一年起点，过渡在段前部完成。</summary>
    public int YearIndexAt(double ms)
    {
        if (_years.Count == 0)
        {
            return -1;
        }

        if (ms < IntroEndMs)
        {
            return 0;
        }

        // Example: ms 9000, intro 2000, 2500 ms per year gives floor(2.8) = index 2.
        int index = (int)Math.Floor((ms - IntroEndMs) / MsPerYear);

        // Times in the tail hold fall past the last segment and clamp to the final year, so the
        // last frame stays on screen.
        return Math.Clamp(index, 0, _years.Count - 1);
    }

    /// <summary>返回给定毫秒对应的年份。</summary>
    public int YearAt(double ms)
    {
        int index = YearIndexAt(ms);

        return index >= 0 ? _years[index] : StartYear;
    }

    /// <summary>计算给定毫秒时刻的渲染帧状态。年段连续：段 i 过渡 [i×Spm, i×Spm+TransitionMs)，
    /// 之后保持本年终态。</summary>
    public RaceFrameState StateAt(double ms)
    {
        if (_years.Count == 0)
        {
            return new RaceFrameState { MaxValue = GlobalMax, IsBeforeStart = true };
        }

        if (ms < IntroEndMs)
        {
            return new RaceFrameState
            {
                Year = StartYear,
                YearProgress = 0,
                IsBeforeStart = true,
                MaxValue = GlobalMax
            };
        }

        // 年段连续：第 i 年段内过渡 [0, TransitionMs)；之后保持本年终态。
        int yearIndex = YearIndexAt(ms);
        // From here on the year list is known to be non-empty and ms is at or after the intro, so
        // yearIndex is a valid index.
        int year = _years[yearIndex];
        double segmentStart = SegmentStartMs(yearIndex);
        double elapsed = ms - segmentStart;
        // raw is the 0..1 fraction of the transition window; after TransitionMs it stays at 1, so
        // the rest of the segment holds this year's end state.
        double raw = TransitionMs <= 0 ? 1.0 : Math.Clamp(elapsed / TransitionMs, 0.0, 1.0);
        bool linear = _useLinearMotion;
        double t = linear ? raw : EaseInOutCubic(raw);

        // 轴高度：每段只有单次平滑过渡，上一年 AxisMaxOf → 本年 AxisMaxOf。
        // 第一年无上一年时两端相同（静止不动）。
        double axisMax = AxisMaxOf(yearIndex, GlobalMax);
        // If the previous year has no positive maximum, its axis falls back to this year's, so the
        // axis does not move in that segment.
        double prevYearAxis = yearIndex == 0 ? axisMax : AxisMaxOf(yearIndex - 1, axisMax);

        // Example: previous year max 50 (axis 55) and this year 100 (axis 110) give an axis of
        // 82.5 at t = 0.5; the 1e-6 floor keeps the renderer's divisor positive.
        axisMax = Math.Max(1e-6, prevYearAxis + (axisMax - prevYearAxis) * t);

        var valuesByName = _valuesByYear.TryGetValue(year, out var dict)
            ? dict
            : new Dictionary<string, double>();
        var rankByName = _ranksByYear.TryGetValue(year, out var rankDict)
            ? rankDict
            : new Dictionary<string, int>();

        // 上一年的数据（入榜/出榜过渡需用）
        Dictionary<string, double> prevValues = null;
        Dictionary<string, int> prevRanks = null;

        if (yearIndex > 0)
        {
            int prevYear = _years[yearIndex - 1];

            _valuesByYear.TryGetValue(prevYear, out prevValues);
            _ranksByYear.TryGetValue(prevYear, out prevRanks);
        }

        var bars = new List<RaceBar>();
        bool highlightActive = HasHighlight;

        // 本年有数据的序列
        foreach (var (name, value) in valuesByName)
        {
            // A series present in the value map always has a rank, so the TopN + 1 default only
            // marks it as off-screen.
            int rankNow = rankByName.TryGetValue(name, out int rnk) ? rnk : TopN + 1;
            int? rankPrev = prevRanks != null && prevRanks.TryGetValue(name, out int pr) ? pr : null;

            // rankPrev is null when the series had no value last year; a lifted comparison with
            // null is false, so such a series counts as newly entering.
            bool wasInView = rankPrev < TopN; // 上一年位于 0..TopN-1
            bool inView = rankNow < TopN || wasInView;

            if (!inView)
            {
                continue;
            }

            double prevValue = 0;

            if (prevValues != null && prevValues.TryGetValue(name, out double pv))
            {
                prevValue = pv;
            }

            double drawValue;
            double drawRank;

            // 数值与排名插补使用同一分数：线性(raw) 保证匀速，否则 t
            double curve = _useLinearMotion ? raw : t;

            // Value and rank use one fraction, so growth and reordering finish together. When
            // linear, t already equals raw.
            if (yearIndex == 0)
            {
                // 第一年无上一年参照：起算自 0 增长
                drawValue = value * curve;
                drawRank = rankNow;
            }
            else if (!wasInView)
            {
                // 新入榜：从视口下缘滑入，数值自 0 增长
                drawValue = value * curve;
                // Example: TopN 10, rankNow 4, curve 0.5 gives 11 + (4 − 11) × 0.5 = 7.5, sliding
                // up from just below the visible rows. The value starts from 0 even if the series
                // had a value below the view.
                drawRank = TopN + 1 + (rankNow - (TopN + 1)) * curve;
            }
            else if (rankNow >= TopN)
            {
                // 出榜：条形保持上一年数值，排名滑出视口
                drawValue = prevValue;
                // Example: rankPrev 8, TopN 10, curve 0.5 gives 8 + 3 × 0.5 = 9.5, heading to 11,
                // just past the last visible slot.
                drawRank = rankPrev.Value + (TopN + 1 - rankPrev.Value) * curve;
            }
            else
            {
                // A series that stays on screen blends both its value and its fractional rank from
                // last year's to this year's.
                drawValue = prevValue + (value - prevValue) * curve;
                drawRank = rankPrev.Value + (rankNow - rankPrev.Value) * curve;
            }

            // Highlight is reported only while some series is highlighted; a series without a
            // registered flag is treated as not highlighted.
            bool h = highlightActive && _highlight.TryGetValue(name, out bool hv) && hv;
            float alpha = !highlightActive || h ? 1f : DimmedAlpha;

            var bar = new RaceBar
            {
                Name = name,
                Value = drawValue,
                Rank = drawRank,
                Color = _colors.TryGetValue(name, out var color) ? color : DefaultPalette[0],
                Alpha = alpha,
                Highlight = h,
                IsEstimated = _estimatedByYear.ContainsKey($"{year}|{name}")
            };

            bars.Add(bar);
        }

        // Sorting by the fractional rank gives the renderer top-to-bottom draw order at this
        // instant.
        bars.Sort((a, b) => a.Rank.CompareTo(b.Rank));

        // 退场中的序列（上一年仍在榜、本年无数据）：数值保持上一年，排名越过视口边缘滑出
        if (prevValues != null && prevRanks != null && (_useLinearMotion ? raw : t) < 0.999)
        {
            // Series that were visible last year but have no value this year keep last year's
            // value and slide off below the view. They are added only while the transition is
            // under 0.999 complete, so they disappear once it ends.
            double curve = _useLinearMotion ? raw : t;

            foreach (var kv in prevValues)
            {
                if (valuesByName.ContainsKey(kv.Key))
                {
                    continue;
                }

                // The TopN + 1 default skips names without a previous rank, because only
                // previously visible rows need an exit animation.
                int pRank = prevRanks.TryGetValue(kv.Key, out int r) ? r : TopN + 1;

                if (pRank >= TopN)
                {
                    continue;
                }

                bool h = highlightActive && _highlight.TryGetValue(kv.Key, out bool hv) && hv;

                bars.Add(new RaceBar
                {
                    Name = kv.Key,
                    Value = kv.Value,
                    Rank = pRank + (TopN + 1 - pRank) * curve,
                    Color = _colors.TryGetValue(kv.Key, out var c) ? c : DefaultPalette[0],
                    Alpha = !highlightActive || h ? 1f : DimmedAlpha,
                    Highlight = h,
                    IsEstimated = false
                });
            }

            bars.Sort((a, b) => a.Rank.CompareTo(b.Rank));
        }

        // 标题年份：过渡前半段（raw < 0.5）显示上一年，之后（含 0.5）显示本年。
        int labelYear = yearIndex > 0 && raw < 0.5 ? _years[yearIndex - 1] : year;

        // The title shows the previous year until the transition is half done (raw < 0.5) and this
        // year from then on, so the label flips mid-motion rather than at the segment boundary.
        return new RaceFrameState
        {
            Year = labelYear,
            YearProgress = linear ? raw : t,
            IsBeforeStart = false,
            Bars = bars,
            MaxValue = axisMax
        };
    }

    /// <summary>某年的轴高度（该年最大值 × 1.1 留白）；该年无正值时返回 <paramref name="fallback"/>。</summary>
    private double AxisMaxOf(int yearIndex, double fallback)
    {
        int year = _years[yearIndex];

        // Called with the previous index from StateAt, whose fallback is the current axis, so a
        // year with no positive values never drags the axis toward zero.
        return _maxByYear.TryGetValue(year, out double max) && max > 0
            ? max * AxisHeadroom
            : fallback;
    }

    #endregion

    #region 私有助手

    /// <summary>
    /// Names that differ only in surrounding or inner whitespace, or in compatibility forms such as
    /// full-width letters, collapse to one key.
    /// </summary>
    private static string NormalizeName(string name) =>
        new(name.Trim().Normalize(System.Text.NormalizationForm.FormKC)
                 .Where(ch => !char.IsWhiteSpace(ch))
                 .ToArray());

    private static SKColor ParseColor(string hex, int fallbackIndex)
    {
        if (!string.IsNullOrWhiteSpace(hex))
        {
            try
            {
                return SKColor.Parse(hex);
            }
            catch
            {
                // 非法 hex 退化为调色板色
            }
        }

        // Palette colours repeat every 20 series; Math.Abs keeps the modulo non-negative.
        return DefaultPalette[Math.Abs(fallbackIndex) % DefaultPalette.Length];
    }

    /// <summary>
    /// Cubic ease with slow start and end; it is used only when linear motion is turned off.
    /// </summary>
    private static double EaseInOutCubic(double t) =>
        t < 0.5
            ? 4 * t * t * t
            : 1 - Math.Pow(-2 * t + 2, 3) / 2d;

    private static double EaseOutCubic(double t) => 1 - Math.Pow(1 - t, 3);

    #endregion
}
