/*
 * Cleans up and completes a collectible price time series, stored as yearly frames of named
 * points, and changes the dataset in place. Detect finds absent years and interior category holes,
 * and TryMergeGapItems writes supplied values into those holes only. CalibrateMagnitudes,
 * RepairYearScaleDrift and RepairIsolatedOutliers rescale values that sit powers of ten away from
 * their peers. InterpolateRemaining fills the remaining holes linearly, and ExtendFutureYears and
 * ExtendLeadingYears project series outward with clamped growth rates. ComputeCredibility then
 * scores the share of non-estimated points; every cross-year match uses NormalizeKey, and each
 * changing method calls SortFrames only when something changed.
 */
using PelbeTro.Models.TimeSeries;

namespace PelbeTro.Service.TimeSeries;

/// <summary>
/// 时间序列口袋统计「智能补全」：规则/插值可自动补，已知类但年份数据不全的项交由 AI 联网补全。
/// 全部计算均在本机完成（不上传任何数据）。
/// </summary>
public static class TimeSeriesGapFiller
{
    /// <summary>
    /// 名称归一化 key：trim + NFKC + 去空白。
    /// 用于所有跨年份 key 比较（Detect / DetectCliffSwings / ApplyVerifiedValue /
    /// CalibrateMagnitudes / InterpolateRemaining）。
    /// </summary>
    public static string NormalizeKey(string name)
    {
        // Null, empty and whitespace-only names all collapse to the empty key.
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        // NFKC folds compatibility forms such as full-width letters and digits into their ordinary
        // forms, so "ＡＢ" and "AB" give the same key.
        string t   = name.Trim().Normalize(System.Text.NormalizationForm.FormKC);
        // Interior whitespace is removed too, not just the ends, so "Gold Coin" and "GoldCoin"
        // count as one category.
        var    chs = t.Where(ch => !char.IsWhiteSpace(ch)).ToArray();
        return new string(chs);
    }

    /// <summary>
    /// 相邻年份比值（崖际）阈值：同一类目相邻年份比值 ≥ 此值（取 ≥1 的方向）
    /// 视为量级突变，多为万单位录入错误；量级校准时也以它为幂的底数。
    /// </summary>
    public const double CliffMagnitude = 10.0;

    /// <summary>「智能补全」对藏品核验可信度的目标线（%）。</summary>
    public const int TargetCredibility = 70;

    /// <summary>
    /// 检测数据集中的数据空缺：
    /// - 缺失年份帧：[min,max] 之间没有对应帧的年份；
    /// - 类目缺失：某年份帧没有该类目。
    /// </summary>
    public static GapReport Detect(TimeSeriesDataset dataset)
    {
        // A null or frameless dataset yields an empty report, so callers can always read its
        // lists.
        var report = new GapReport();
        if (dataset == null || dataset.Frames.Count == 0) return report;

        // yearMin and yearMax are the extremes of existing frames, so years before the first frame
        // or after the last are never reported as missing.
        var orderedFrames = dataset.Frames.OrderBy(f => f.Year).ToList();
        int yearMin = orderedFrames[0].Year;
        int yearMax = orderedFrames[^1].Year;
        var frameYearSet = new HashSet<int>(orderedFrames.Select(f => f.Year));

        // 1) 缺失的年份帧（区间连续但无数据）
        for (int y = yearMin; y <= yearMax; y++)
        {
            // Example: frames 2018, 2019 and 2022 give missing years 2020 and 2021.
            if (!frameYearSet.Contains(y)) report.MissingFrameYears.Add(y);
        }

        // 2) 类目空缺（使用归一化 key 匹配：首尾/全半角空格差异视为同一名称）
        var nameKeys = orderedFrames
            .SelectMany(f => f.Items)
            .Where(i => !string.IsNullOrWhiteSpace(i.Name))
            .Select(i => i.Name.Trim())
            .GroupBy(NormalizeKey)
            // 展示时该键对应的「首选」显示名（第一个出现的原文）
            .Select(g => g.First())
            .ToList();

        // Each normalized category is handled once, and its reported name is the trimmed spelling
        // from its earliest occurrence in year order.
        foreach (string name in nameKeys)
        {
            string key = NormalizeKey(name);
            // 该类目实际出现的年份集合（按归一化 key 匹配）
            var presentYears = orderedFrames
                .Where(f => f.Items.Any(i => NormalizeKey(i.Name) == key))
                .Select(f => f.Year)
                .OrderBy(y => y)
                .ToList();

            // Only years that have a frame are scanned, so a whole missing year shows up in
            // MissingFrameYears and never as a category gap.
            foreach (var frame in orderedFrames)
            {
                int year = frame.Year;
                if (presentYears.Contains(year)) continue;
                // Gaps are interior only: years at or beyond the category's first and last present
                // year are leading or trailing absence. presentYears cannot be empty, because the
                // name was taken from some frame's items.
                if (year <= presentYears[0] || year >= presentYears[^1]) continue;
                int prev = presentYears.LastOrDefault(v => v < year);
                int next = presentYears.FirstOrDefault(v => v > year);
                // Span is the size of the whole hole around this year. A category present in 2018
                // and 2021, with frames for 2019 and 2020, gives two gaps, each with span 2021 −
                // 2018 − 1 = 2.
                int span = next - prev - 1;
                if (!report.MissingByYear.TryGetValue(year, out var missing))
                    report.MissingByYear[year] = missing = new List<string>();
                if (!missing.Contains(name))
                    missing.Add(name);
                report.CategoryGaps.Add(new CategoryGap { Name = name, Year = year, SpanYears = span });
            }
        }
        return report;
    }

    /// <summary>
    /// 把「AI 联网补全」返回的数据合并回数据集——仅补**缺失**的类目，不覆盖已有数据。
    /// 返回成功合并的数据点数。
    /// </summary>
    public static int TryMergeGapItems(
        TimeSeriesDataset dataset,
        int year,
        IEnumerable<TimeSeriesPoint> items)
    {
        if (dataset == null || items == null) return 0;
        var frame = dataset.Frames.FirstOrDefault(f => f.Year == year);
        // Nothing is merged into a year that has no frame; this method never creates frames.
        if (frame == null) return 0;

        // Gaps are recomputed from the current dataset, so only names that are still interior
        // holes in this year are accepted.
        var missingNames = Detect(dataset).CategoryGaps
            .Where(g => g.Year == year)
            .Select(g => g.Name)
            .Distinct()
            .ToList();
        // 归一化 key 匹配：模型返回的名称可能有全半角/首尾空格差异，归一化后比较
        var missingKeys = missingNames.Select(NormalizeKey).ToHashSet();
        // A year with no gaps accepts nothing, whatever the items contain.
        if (missingKeys.Count == 0) return 0;

        int added = 0;
        foreach (var point in items)
        {
            if (point == null || string.IsNullOrWhiteSpace(point.Name)) continue;
            // Non-finite values are dropped, while zero and negative values are accepted as given.
            if (double.IsNaN(point.Value) || double.IsInfinity(point.Value)) continue;
            string key = NormalizeKey(point.Name);
            // Names outside this year's gap list are ignored, so the supplied items can neither
            // add new categories nor change other years.
            if (!missingKeys.Contains(key)) continue;
            // 已存在则跳过（保护已知数据）
            if (frame.Items.Any(i => NormalizeKey(i.Name) == key)) continue;
            // 用缺失名单里原始拼写保留为显示名
            string canonical = missingNames.First(n => NormalizeKey(n) == key);
            // The point goes straight into frame.Items, so a later supplied point with the same
            // key fails the existence check above and the first one for each key wins. Estimated
            // is copied from the supplied point.
            frame.Items.Add(new TimeSeriesPoint
            {
                Name      = canonical,
                Value     = point.Value,
                Estimated = point.Estimated,
            });
            added++;
        }

        if (added > 0) dataset.SortFrames();
        return added;
    }

    /// <summary>
    /// 检测「崖际」：同一类目相邻年份比值（取 ≥1 的方向）达到 <see cref="CliffMagnitude"/> 的跳变，
    /// 按幅度降序返回，供确认面板逐项核对。
    /// </summary>
    public static List<CliffSwing> DetectCliffSwings(TimeSeriesDataset dataset)
    {
        var swings = new List<CliffSwing>();
        // At least two frames are needed to form an adjacent pair.
        if (dataset == null || dataset.Frames.Count < 2) return swings;

        var ordered = dataset.Frames.OrderBy(f => f.Year).ToList();
        // Adjacency follows frame order, not the calendar: with frames for only 2018 and 2021, the
        // 2021 values are compared with 2018.
        for (int i = 1; i < ordered.Count; i++)
        {
            var prevFrame = ordered[i - 1];
            var curFrame  = ordered[i];
            foreach (var item in curFrame.Items)
            {
                if (string.IsNullOrWhiteSpace(item.Name)) continue;
                // Only the first matching point in the previous frame is compared; further
                // spellings with the same key are not.
                var prev = prevFrame.Items.FirstOrDefault(
                    p => NormalizeKey(p.Name) == NormalizeKey(item.Name));
                // Non-positive values on either side are skipped, which also keeps the ratio and
                // its reciprocal finite.
                if (prev == null || prev.Value <= 0 || item.Value <= 0) continue;

                double ratio     = item.Value / prev.Value;
                // Rises and falls are measured alike: 5 → 60 gives ratio 12, and 80 → 5 gives
                // ratio 0.0625 and magnitude 16, so both reach the threshold of 10.
                double magnitude = ratio >= 1 ? ratio : 1 / ratio;
                if (magnitude < CliffMagnitude) continue;

                swings.Add(new CliffSwing
                {
                    Name      = item.Name.Trim(),
                    Year      = curFrame.Year,
                    PrevValue = prev.Value,
                    NewValue  = item.Value,
                    Magnitude = magnitude,
                });
            }
        }
        // The largest jumps come first, and a category that jumps in several years gives one entry
        // per year.
        return swings.OrderByDescending(s => s.Magnitude).ToList();
    }
    // ──────────────────────────────────────────────────────────
    // 「智能补全」三步（全在本地执行）：
    // ① 量级校准：同一类目某年数值与该类目中位数相差 100 倍及以上时，
    //    乘/除十的整数次幂带齐到同一量级——这是万单位录入错误的主力修正。
    // ② AI 联网补全（CategoryGapAiFillDialog）：已知类但年份数据不全的项交由 AI。
    // ③ 插值（InterpolateRemaining）：AI 仍未能补上的空缺用相邻年份插值兜底。
    // 另有「外延」（ExtendFutureYears / ExtendLeadingYears）：把末年/首年现有数据按
    // 历史年增长率逐年向外推到指定年份（最多 30 年），推出的点标为推断值。
    // ──────────────────────────────────────────────────────────

    /// <summary>
    /// 量级校准：对每个类目，取其全部非零数值的**中位数**为基准量级 m0，
    /// 找与 m0 相差 ≥ 100 倍的年份，乘/除十的整数次幂带到 m0 附近。
    /// 误差窗口：结果必须落在 [m0/20, m0*20]。
    /// 返回被调整的数据点数量。
    /// </summary>
    public static int CalibrateMagnitudes(TimeSeriesDataset dataset)
    {
        if (dataset == null || dataset.Frames.Count == 0) return 0;
        int adjusted = 0;
        var ordered = dataset.Frames.OrderBy(f => f.Year).ToList();

        // 按类目归一化 key 聚合（首尾/全半角空格差异视为同一类目）
        var namedPoints = new Dictionary<string, List<(int year, TimeSeriesPoint p)>>(
            StringComparer.Ordinal);
        foreach (var frame in ordered)
            foreach (var p in frame.Items)
            {
                // Zero and negative values are left out of both the median and the correction, so
                // they are never rescaled.
                if (string.IsNullOrWhiteSpace(p.Name) || p.Value <= 0) continue;
                string key = NormalizeKey(p.Name);
                if (!namedPoints.TryGetValue(key, out var list))
                    namedPoints[key] = list = new List<(int, TimeSeriesPoint)>();
                list.Add((frame.Year, p));
            }

        foreach (var kvp in namedPoints)
        {
            var pts = kvp.Value;
            // A category with only one positive value has nothing to compare with and is left
            // alone.
            if (pts.Count < 2) continue;

            // 基准量级：全部非零数值的中位数（不用首个出现年份——首年可能本身就是错位数据）
            var sortedVals = pts.Select(s => s.p.Value).OrderBy(v => v).ToList();
            // For an even count this picks the upper of the two middle values: for 100, 120, 150
            // and 1000000, m0 is 150.
            double m0 = sortedVals[sortedVals.Count / 2];
            if (m0 <= 0) continue;

            foreach (var (year, p) in pts)
            {
                double v = p.Value;
                // 与基准量级相差 ≥ 100 倍（两个数量级）才视为错位需校准
                double orderDiff = Math.Log10(m0 / v);
                // Example: values 100, 120 and 1000000 give m0 = 120. For 1000000, log10(120 /
                // 1000000) ≈ −3.92, so the shift is −4 and the candidate is 100, which becomes the
                // new value. For 100, log10(1.2) ≈ 0.08 is below 2, so it stays.
                if (Math.Abs(orderDiff) < 2.0) continue;

                // 带到基准量级：只做十的整数次幂移位（万单位录入错误的主力形态）
                int shift = (int)Math.Round(orderDiff);
                // CliffMagnitude is 10, so this is a pure power-of-ten shift; changing that
                // constant changes this base as well as the cliff threshold.
                double cand = v * Math.Pow(CliffMagnitude, shift);

                // 误差窗口：结果必须落在基准量级的 1/20 ~ 20 倍之间，否则不动
                double ratio = cand / m0;
                if (ratio < 0.05 || ratio > 20) continue;

                // The point is changed in place and its Estimated flag is untouched, so a rescaled
                // real value still counts as non-estimated.
                p.Value = cand;
                adjusted++;
            }
        }
        if (adjusted > 0) dataset.SortFrames();
        return adjusted;
    }

    /// <summary>
    /// 「插值」兜底：对每个类目按首现/末现年份之内的相邻年份做线性插值，
    /// 补上仍缺失的空缺年份（value = v_left + (v_right-v_left)*t）。
    /// 凡补全出的点数据集中标为 <c>Estimated=true</c>。不修改任何已有数据。
    /// 返回本次新增的数据点数量。
    /// </summary>
    public static int InterpolateRemaining(TimeSeriesDataset dataset)
    {
        if (dataset == null || dataset.Frames.Count == 0) return 0;

        var orderedFrames = dataset.Frames.OrderBy(f => f.Year).ToList();
        int added = 0;

        // key = 归一化类目名（trim + NFKC + 去空白），首尾/全半角空格差异视为同一类目
        // 值字典仍保留原始 Name（首个出现的版本），新增点用原始名，避免泄漏内部 key
        var nameSeries  = new Dictionary<string, Dictionary<int, double>>(StringComparer.Ordinal);
        // Maps each key to the trimmed spelling first seen in year order; AddPoint names every new
        // point with it.
        var canonicalByNorm = new Dictionary<string, string>(StringComparer.Ordinal);

        // 在指定年份帧（没有则新建）里补一个推断点；该类目已存在则不动
        void AddPoint(int targetYear, string key, double value)
        {
            // The search runs over dataset.Frames, not orderedFrames, so a frame created by an
            // earlier call for the same year is found and reused.
            var target = dataset.Frames.FirstOrDefault(f => f.Year == targetYear);
            if (target == null)
            {
                target = new TimeSeriesFrame { Year = targetYear, Items = new() };
                dataset.Frames.Add(target);
            }
            // Existing points are never overwritten, and a point added by the first pass stops the
            // second pass from adding another for the same year.
            if (target.Items.Any(p => NormalizeKey(p.Name) == key)) return;

            target.Items.Add(new TimeSeriesPoint
            {
                Name      = canonicalByNorm[key],
                Value     = value,
                Estimated = true,
            });
            added++;
        }

        foreach (var frame in orderedFrames)
        {
            foreach (var pt in frame.Items)
            {
                if (string.IsNullOrWhiteSpace(pt.Name)) continue;
                string key = NormalizeKey(pt.Name);
                // The series hold only the original values because AddPoint never updates them, so
                // both passes interpolate between real data, never between earlier estimates.
                if (!nameSeries.TryGetValue(key, out var series))
                    nameSeries[key] = series = new Dictionary<int, double>();
                // 同年多个写法命中同一 key 时取较大值
                if (!series.ContainsKey(frame.Year) || pt.Value > series[frame.Year])
                    series[frame.Year] = pt.Value;
                if (!canonicalByNorm.ContainsKey(key))
                    canonicalByNorm[key] = pt.Name.Trim();
            }
        }

        // Frame years are captured before any frame is added, so the first pass targets exactly
        // the years that were missing at the start.
        var frameYearSet  = new HashSet<int>(orderedFrames.Select(f => f.Year));
        int yearMin = orderedFrames[0].Year;
        int yearMax = orderedFrames[^1].Year;

        // 仅对数据集年份区间内缺失的年份帧做插值（不外推，外延由 ExtendFutureYears 负责）
        for (int year = yearMin; year <= yearMax; year++)
        {
            if (frameYearSet.Contains(year)) continue;

            foreach (var kvp in nameSeries)
            {
                var series = kvp.Value;
                // 严格左右最近的已有年份
                int a = series.Keys.Where(v => v < year).OrderBy(v => v).LastOrDefault();
                int b = series.Keys.Where(v => v > year).OrderBy(v => v).FirstOrDefault();
                // This pass has no span limit: a category present in 2010 and 2020 gets a point in
                // every missing frame year between them.
                if (a == 0 || b == 0) continue;   // 不存在左或右端点 → 不外推

                // Example: 2018 = 100 and 2021 = 160 give t = 1/3 and 120 for 2019, then t = 2/3
                // and 140 for 2020.
                double t   = (double)(year - a) / (b - a);
                double val = series[a] + (series[b] - series[a]) * t;

                AddPoint(year, kvp.Key, val);
            }
        }

        // 「相邻年份补全」：按该类目自身的出现年份骨架，对两端均有真实值、
        // 间隔 ≤5 年的内部空缺做线性插值；大跨度空缺不动。
        foreach (var kvp in nameSeries)
        {
            string key = kvp.Key;
            var series = kvp.Value;
            var ys = series.Keys.OrderBy(v => v).ToList();
            for (int i = 1; i < ys.Count; i++)
            {
                int a0 = ys[i - 1], a1 = ys[i];
                int span = a1 - a0 - 1;
                // Unlike the first pass, this one also fills years whose frame exists but lacks
                // the category. Span counts the missing years, so 2018 and 2024 (span 5) are
                // filled, but 2018 and 2025 (span 6) are not.
                if (span <= 0 || span > 5) continue;   // 只填 ≤5 年的内部空缺，不动大跨度
                for (int y = a0 + 1; y < a1; y++)
                {
                    double t   = (double)(y - a0) / (a1 - a0);
                    double val = series[a0] + (series[a1] - series[a0]) * t;
                    AddPoint(y, key, val);
                }
            }
        }

        if (added > 0) dataset.SortFrames();
        return added;
    }

    /// <summary>
    /// 「外延」——从最后一个有数据的年份起，把其中的类目按年增长率逐年向后推到 endYear
    /// （最多 30 年）：
    /// <para>
    ///   ① 候选类目：在末年有正值，且在至少 2 个年份出现过；
    ///   ② 该类目年增长率按其最近几个相邻年份比值的几何均值估算并钳到 ±8%；
    ///      没有专属增长率的类目用候选增长率的中位数；
    ///   ③ 下一年 = 上一年值 × (1 + 年率)；已有数据不覆盖，并作为下一年推算的起点。
    /// </para>
    /// 推出的点标为 <c>Estimated=true</c>。返回处理的年份数。
    /// </summary>
    public static int ExtendFutureYears(TimeSeriesDataset dataset, int endYear)
    {
        if (dataset == null || dataset.Frames == null || dataset.Frames.Count == 0) return 0;

        var ordered = dataset.Frames.OrderBy(f => f.Year).ToList();
        // lastFrame is the latest frame that has items; empty frames after it are reused as
        // targets rather than treated as the end of the data.
        var lastFrame = ordered.LastOrDefault(f => f.Items != null && f.Items.Count > 0);
        if (lastFrame == null) return 0;
        int currentMaxYear = lastFrame.Year;

        // endYear must fall after that year and no more than 30 years past it; otherwise nothing
        // changes and 0 is returned.
        if (endYear <= currentMaxYear || endYear - currentMaxYear > 30)
            return 0;

        // 候选类目：末年有正值，且至少在 2 个不同年份出现过该类目
        var growthRateByKey = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var p in lastFrame.Items)
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Name) || p.Value <= 0) continue;
            string norm = NormalizeKey(p.Name);
            // A category counts as seen in a year when that frame holds any positive point with
            // its key.
            int metCount = ordered.Count(f => f.Items.Any(i =>
                i != null && i.Value > 0 && NormalizeKey(i.Name) == norm));
            if (metCount < 2) continue;
            // The cap of 0.08 keeps each category's rate between −8% and +8% a year.
            growthRateByKey[norm] = EstimateAnnualGrowth(ordered, p.Name, 0.08);
        }

        if (growthRateByKey.Count == 0) return 0;

        // Median of the candidate rates, taking the upper middle for an even count; it serves
        // last-year points that are not candidates, such as categories seen in only one year.
        // Rates 0.02, 0.05 and 0.08 give 0.05.
        double representativeRate = growthRateByKey.Values.OrderBy(v => v).ElementAt(growthRateByKey.Count / 2);

        // Snapshot of the last year's positive points; each entry is moved forward year by year
        // and is the base for the next projection.
        var lastYearPoints = lastFrame.Items.Where(i => i != null && !string.IsNullOrWhiteSpace(i.Name) && i.Value > 0).Select(i => new { Name = i.Name, Value = i.Value }).ToList();
        int added = 0;

        for (int year = currentMaxYear + 1; year <= endYear; year++)
        {
            var targetFrame = dataset.Frames.FirstOrDefault(f => f.Year == year);
            if (targetFrame == null)
            {
                targetFrame = new TimeSeriesFrame { Year = year, Items = new() };
                dataset.Frames.Add(targetFrame);
            }

            foreach (var lastYearPoint in lastYearPoints)
            {
                string norm = NormalizeKey(lastYearPoint.Name);
                if (!targetFrame.Items.Any(i => NormalizeKey(i.Name) == norm))
                {
                    double rate = growthRateByKey.TryGetValue(norm, out double specific) ? specific : representativeRate;
                    // Example: a base of 121 at rate 0.08 gives 130.68 for the next year, rounded
                    // to two decimals.
                    double nextVal = Math.Round(lastYearPoint.Value * (1 + rate), 2);
                    // A value that rounds to zero, possible for a tiny base with a negative rate,
                    // is not added.
                    if (nextVal > 0)
                    {
                        targetFrame.Items.Add(new TimeSeriesPoint
                        {
                            Name      = lastYearPoint.Name,
                            Value     = nextVal,
                            Estimated = true
                        });
                    }
                }
            }

            // After each year the base becomes whatever the target frame now holds for that key,
            // so an existing real value takes over as the starting point. When the frame has no
            // point for it, the old base is kept for the next year.
            for (int i = 0; i < lastYearPoints.Count; i++)
            {
                var item = lastYearPoints[i];
                TimeSeriesPoint? actualNextItem = targetFrame.Items.FirstOrDefault(
                    x => NormalizeKey(x.Name) == NormalizeKey(item.Name));
                if (actualNextItem != null) lastYearPoints[i] = new { Name = item.Name, Value = (double)actualNextItem.Value };
            }

            // The return value counts years processed, not points added.
            added++;
        }

        if (added > 0) dataset.SortFrames();
        return added;
    }

    /// <summary>
    /// 单类目向前外延用的几何均年增长率：取最早几个相邻「有数据的年份」比值的几何均值，
    /// 再钳到 (-cap, +cap)。数据不足 2 个年份时返回 0（保守：退化为首年固定值延出）。
    /// </summary>
    private static double EstimateLeadingGrowth(
        IReadOnlyList<TimeSeriesFrame> frames, string name, double cap)
    {
        string key = NormalizeKey(name);
        // 该类目按年排序的值序列（取该类目在每年的原始取值）
        var series = new List<(int year, double v)>();
        foreach (var f in frames)
        {
            // Only the first matching point in each frame is used, and frames without a positive
            // value are skipped, so one ratio may span several calendar years.
            var pt = f.Items?.FirstOrDefault(i => i != null && NormalizeKey(i.Name) == key);
            if (pt != null && pt.Value > 0) series.Add((f.Year, pt.Value));
        }
        if (series.Count < 2) return 0;
        // 前 3 个相邻比值的几何均值（过滤非法/正负号异常）
        var ratios = new List<double>();
        // Takes the earliest adjacent pairs, at most three ratios, as these lie nearest the years
        // projected backward from the first year.
        for (int i = 1; i < series.Count && ratios.Count < 3; i++)
        {
            double r = series[i].v / series[i - 1].v;
            if (r <= 0 || double.IsNaN(r) || double.IsInfinity(r)) continue;
            ratios.Add(r);
        }
        if (ratios.Count == 0) return 0;
        // Example: values 100, 110 and 121 give ratios 1.1 and 1.1 and a rate of 0.10, which the
        // clamp lowers to the cap of 0.08.
        double gm = Math.Pow(ratios.Aggregate(1.0, (acc, r) => acc * r), 1.0 / ratios.Count) - 1;
        if (double.IsNaN(gm) || double.IsInfinity(gm)) return 0;
        return Math.Clamp(gm, -cap, cap);
    }

    /// <summary>
    /// 「年尺缩放漂移」修复：
    /// 当一年的**大量不同类目**相对前一年系统性地偏离一个或多个数量级——
    /// 这是万单位录入错误的激进形态，若不先修复，外延会据此生成离谱外推值。
    ///
    /// 检测：对相邻年，按类目算比值（至少 3 个共同类目）；若中位数比值 ≥5× 或 ≤0.2×，
    /// 说明该年的值集相对前一年整体偏移。
    /// 修复：把中位数比值取对数后四舍五入到最近的十的整数次幂，
    /// 把该年的**所有**正值统一乘/除 10^k，使中位数比值回到 ~1×。
    /// 返回被修复的年份数。
    /// </summary>
    public static int RepairYearScaleDrift(TimeSeriesDataset dataset)
    {
        if (dataset == null || dataset.Frames == null || dataset.Frames.Count < 2) return 0;

        // Frames are processed in year order and scaled in place, and each comparison reads the
        // previous frame's current values. So once a year is rescaled, the following year is
        // judged against the corrected numbers.
        var ordered  = dataset.Frames.OrderBy(f => f.Year).ToList();
        int repaired = 0;
        for (int i = 1; i < ordered.Count; i++)
        {
            var prevFrame = ordered[i - 1];
            var curFrame  = ordered[i];
            if (prevFrame.Items.Count == 0 || curFrame.Items.Count == 0) continue;

            var prevMap = new Dictionary<string, double>(StringComparer.Ordinal);
            // When several points in the previous frame share a key, the last positive one sets
            // the value.
            foreach (var p in prevFrame.Items)
                if (p.Value > 0) prevMap[NormalizeKey(p.Name)] = p.Value;

            var ratios = new List<double>();
            foreach (var p in curFrame.Items)
            {
                if (p.Value <= 0) continue;
                if (!prevMap.TryGetValue(NormalizeKey(p.Name), out double prev) || prev <= 0) continue;
                ratios.Add(p.Value / prev);
            }
            // 至少 3 个共同类目才判（避免少量类目噪声）
            if (ratios.Count < 3) continue;
            ratios.Sort();
            // The decision rests on the median ratio, so a few single-category jumps cannot
            // rescale a whole year; for an even count the upper middle is used.
            double rMed = ratios[ratios.Count / 2];
            if (rMed <= 0) continue;

            // 对齐到最近的十的整数次幂：roundK<0 表示当前年相对前一年偏大（应缩小），>0 表示偏小（应放大）
            int roundK = 0;
            const double decade = 10.0;
            // Example: ratios 9000, 10000 and 11000 have median 10000 and log10 = 4, so roundK =
            // −4 and every positive value in the year is multiplied by 0.0001. Medians strictly
            // between 0.2 and 5 leave the year untouched, and a median of exactly 5 rounds log10 5
            // ≈ 0.70 to 1 and scales by 0.1.
            if (rMed >= 5)
                roundK = -(int)Math.Round(Math.Log10(rMed));
            else if (rMed <= 0.2)
                roundK = (int)Math.Round(Math.Log10(1.0 / rMed));
            if (roundK == 0) continue;

            double factor = Math.Pow(decade, roundK);
            // Every positive point in the year is scaled, including categories absent from the
            // previous year, and the results are rounded to two decimals.
            foreach (var p in curFrame.Items) if (p.Value > 0) p.Value = Math.Round(p.Value * factor, 2);
            repaired++;
        }
        if (repaired > 0) dataset.SortFrames();
        return repaired;
    }

    /// <summary>
    /// 当前数据集对**藏品核验**的可信度（%）：
    /// 有置信度数据时，统计 Confidence ≥ <see cref="TargetCredibility"/> 且非推断的点；
    /// 没有任何置信度数据时，统计非推断的点。结果写回数据集，
    /// 用于在「智能补全」面板实时显示并决定是否达到 <see cref="TargetCredibility"/> 目标线。
    /// </summary>
    public static int ComputeCredibility(TimeSeriesDataset dataset)
    {
        if (dataset?.Frames == null) return 0;
        // OfType drops null entries, so they count neither as points nor as verified.
        var all = dataset.Frames.SelectMany(f => f.Items).OfType<TimeSeriesPoint>().ToList();
        int total = all.Count;
        // An empty dataset resets every score field and fails the gate.
        if (total == 0)
        {
            dataset.VerifiedPoints     = 0;
            dataset.TotalPoints        = 0;
            dataset.AverageConfidence  = 0;
            dataset.Credibility        = 0;
            dataset.CredibilityGatePassed = false;
            return 0;
        }
        // 有非零 Confidence 的点数（抓取核验产物）；旧数据无抓取时全为 0
        bool hasVerified = all.Any(p => p.Confidence > 0);
        // When any point carries a confidence, only non-estimated points with a confidence of at
        // least TargetCredibility count as verified; otherwise every non-estimated point counts.
        int verified = hasVerified
            ? all.Count(p => p.Confidence >= TargetCredibility && !p.Estimated)
            : all.Count(p => !p.Estimated);
        // The average covers only points with a positive confidence and, when there are none,
        // falls back to the verified percentage. Ten points with confidences 80, 90 and 60 and no
        // estimates give 2 verified, an average of 77 and a credibility of 20.
        int avg = hasVerified
            ? (int)Math.Round(all.Where(p => p.Confidence > 0).Average(p => p.Confidence))
            : (int)Math.Round(verified * 100.0 / total);
        // 「可信度（可核验覆盖率）」= 被核验（非插值补全）的点 / 全部点。
        //   - 有抓取核验产物：达到目标置信度的非推断点占比
        //   - 无抓取核验产物：退回到非推断点覆盖率
        int credibility = (int)Math.Round(verified * 100.0 / total);
        dataset.VerifiedPoints        = verified;
        dataset.TotalPoints           = total;
        dataset.AverageConfidence     = avg;
        dataset.Credibility           = credibility;
        // The gate uses the same TargetCredibility that served above as a per-point confidence
        // cutoff, here read as a percentage of all points.
        dataset.CredibilityGatePassed = credibility >= TargetCredibility;
        dataset.CredibilityNote = dataset.CredibilityGatePassed
            ? $"可核验点 {verified}/{total}，平均置信度 {avg}"
            : $"可核验点 {verified}/{total}，平均置信度 {avg}；未达 {TargetCredibility}% 目标，建议人工复核单源/冲突点";
        return credibility;
    }

    /// <summary>
    /// 孤点校正：某类目「本年值」明显偏离**前后相邻年份的几何中点**（高于 ×2 或低于 ×0.5）
    /// ——多为「百万/千万」单位错位。仅当两端邻值相近（相差不超过 1.6 倍）时修复，
    /// 避免把骤变顶点误改。修复值取邻值几何中点并标为推断值。返回修复的数据点数量。
    /// </summary>
    public static int RepairIsolatedOutliers(TimeSeriesDataset dataset)
    {
        // Fewer than three frames cannot give a point with neighbours on both sides.
        if (dataset == null || dataset.Frames == null || dataset.Frames.Count < 3) return 0;
        var ordered = dataset.Frames.OrderBy(f => f.Year).ToList();

        // 按归一化类目名建 年→点
        var map = new Dictionary<string, List<(TimeSeriesFrame f, TimeSeriesPoint p)>>(StringComparer.Ordinal);
        foreach (var f in ordered)
            foreach (var p in f.Items.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name) && p.Value > 0))
            {
                string key = NormalizeKey(p.Name);
                if (!map.TryGetValue(key, out var list)) map[key] = list = new();
                list.Add((f, p));
            }

        int repaired = 0;
        foreach (var kv in map)
        {
            // Neighbours are the previous and next years in which the category has a positive
            // value, not necessarily consecutive calendar years.
            var seq = kv.Value.OrderBy(x => x.f.Year).ToList();
            if (seq.Count < 3) continue;
            for (int i = 1; i < seq.Count - 1; i++)
            {
                double prev = seq[i - 1].p.Value, cur = seq[i].p.Value, next = seq[i + 1].p.Value;
                if (prev <= 0 || next <= 0 || cur <= 0) continue;
                double lo = Math.Min(prev, next);
                // 两端邻值相近（避免骤变顶点被误判为孤点）
                if (Math.Max(prev, next) / lo > 1.6) continue;
                // Example: prev 100, next 120 and cur 1100. 120 / 100 = 1.2 is within 1.6, the
                // geometric midpoint is √12000 ≈ 109.54, and 1100 / 109.54 ≈ 10 is above 2, so the
                // point becomes 109.54.
                double geo = Math.Sqrt(prev * next);
                double ratio = cur / geo;
                if (ratio <= 2.0 && ratio >= 0.5) continue;   // 仍在趋势内，不是错位
                // The change is made in place during the scan, so at the next step the repaired
                // value serves as that point's left neighbour.
                seq[i].p.Value     = Math.Round(geo, 2);
                // Marking the point Estimated removes it from the verified count in
                // ComputeCredibility.
                seq[i].p.Estimated = true;
                repaired++;
            }
        }
        if (repaired > 0) dataset.SortFrames();
        return repaired;
    }

    /// <summary>
    /// 「首年外延」——从第一个有数据的年份起，把其中的类目按年增长率逐年向前推到 startYear
    /// （最多 30 年）：候选类目须在首年有正值且至少在 2 个年份出现过；
    /// 年增长率按其最早几个相邻年份比值的几何均值估算并钳到 ±8%，
    /// 没有专属增长率的类目用候选增长率的中位数；上一年 = 本年值 / (1 + 年率)。
    /// 已有数据不覆盖，推出的点标为 <c>Estimated=true</c>。
    /// 返回处理的年份数。
    /// </summary>
    public static int ExtendLeadingYears(TimeSeriesDataset dataset, int startYear)
    {
        if (dataset == null || dataset.Frames == null || dataset.Frames.Count == 0) return 0;

        var ordered = dataset.Frames.OrderBy(f => f.Year).ToList();
        var firstFrame = ordered.FirstOrDefault(f => f.Items != null && f.Items.Count > 0);
        if (firstFrame == null) return 0;
        int currentMinYear = firstFrame.Year;

        // startYear must fall before the first data year and no more than 30 years earlier;
        // otherwise 0 is returned.
        if (startYear >= currentMinYear || currentMinYear - startYear > 30)
            return 0;

        // 候选类目：首年有正值，且至少在 2 个不同年份出现过该类目
        var growthRateByKey = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var p in firstFrame.Items)
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Name) || p.Value <= 0) continue;
            string norm = NormalizeKey(p.Name);
            int metCount = ordered.Count(f => f.Items.Any(i =>
                i != null && i.Value > 0 && NormalizeKey(i.Name) == norm));
            if (metCount < 2) continue;
            growthRateByKey[norm] = EstimateLeadingGrowth(ordered, p.Name, 0.08);
        }
        if (growthRateByKey.Count == 0) return 0;

        double representativeRate = growthRateByKey.Values.OrderBy(v => v).ElementAt(growthRateByKey.Count / 2);

        var firstYearPoints = firstFrame.Items.Where(i => i != null && !string.IsNullOrWhiteSpace(i.Name) && i.Value > 0).Select(i => new { Name = i.Name, Value = i.Value }).ToList();
        int added = 0;

        // Walks backward from the year before the first data year down to startYear, inclusive.
        for (int year = currentMinYear - 1; year >= startYear; year--)
        {
            var targetFrame = dataset.Frames.FirstOrDefault(f => f.Year == year);
            if (targetFrame == null)
            {
                targetFrame = new TimeSeriesFrame { Year = year, Items = new() };
                dataset.Frames.Add(targetFrame);
            }

            foreach (var firstYearPoint in firstYearPoints)
            {
                string norm = NormalizeKey(firstYearPoint.Name);
                if (!targetFrame.Items.Any(i => NormalizeKey(i.Name) == norm))
                {
                    double rate = growthRateByKey.TryGetValue(norm, out double specific) ? specific : representativeRate;
                    // Dividing undoes one year of growth: 100 at a rate of 0.05 gives 95.24 for
                    // the year before.
                    double nextVal = Math.Round(firstYearPoint.Value / (1 + rate), 2);
                    if (nextVal > 0)
                    {
                        targetFrame.Items.Add(new TimeSeriesPoint
                        {
                            Name      = firstYearPoint.Name,
                            Value     = nextVal,
                            Estimated = true
                        });
                    }
                }
            }

            // As in the forward case, an existing value found in the target year becomes the base
            // for the next earlier year.
            for (int i = 0; i < firstYearPoints.Count; i++)
            {
                var item = firstYearPoints[i];
                TimeSeriesPoint? actualNextItem = targetFrame.Items.FirstOrDefault(
                    x => NormalizeKey(x.Name) == NormalizeKey(item.Name));
                if (actualNextItem != null) firstYearPoints[i] = new { Name = item.Name, Value = (double)actualNextItem.Value };
            }

            added++;
        }

        if (added > 0) dataset.SortFrames();
        return added;
    }

    /// <summary>
    /// 单类目的几何均年增长率：取最近几个相邻「有数据的年份」比值的几何均值，
    /// 再钳到 (-cap, +cap)。数据不足 2 个年份时返回 0（保守：退化为末年固定值延出）。
    /// </summary>
    private static double EstimateAnnualGrowth(
        IReadOnlyList<TimeSeriesFrame> frames, string name, double cap)
    {
        string key = NormalizeKey(name);
        // 该类目按年排序的值序列（取该类目在每年的原始取值）
        var series = new List<(int year, double v)>();
        foreach (var f in frames)
        {
            var pt = f.Items?.FirstOrDefault(i => i != null && NormalizeKey(i.Name) == key);
            if (pt != null && pt.Value > 0) series.Add((f.Year, pt.Value));
        }
        // With fewer than two positive values the rate is 0, so the category is extended at a flat
        // value.
        if (series.Count < 2) return 0;
        // 自末年向前取近 3 个相邻比值的几何均值（过滤同年重复与非法值）
        var ratios = new List<double>();
        // Walks from the latest pair backward and takes at most three ratios. For values 100, 100,
        // 100, 110 and 121 it uses 121/110, 110/100 and 100/100, whose geometric mean gives a rate
        // of about 0.066.
        for (int i = series.Count - 1; i > 0 && ratios.Count < 3; i--)
        {
            // Pairs that share a year are skipped; this happens only when two frames carry the
            // same year.
            if (series[i].year == series[i - 1].year) continue;
            double r = series[i].v / series[i - 1].v;
            if (r <= 0 || double.IsNaN(r) || double.IsInfinity(r)) continue;
            ratios.Add(r);
        }
        if (ratios.Count == 0) return 0;
        double gm = Math.Pow(ratios.Aggregate(1.0, (acc, r) => acc * r), 1.0 / ratios.Count) - 1;
        if (double.IsNaN(gm) || double.IsInfinity(gm)) return 0;
        return Math.Clamp(gm, -cap, cap);
    }

    // ──────────────────────────────────────────────────────────
    // 智能补全报告
    // ──────────────────────────────────────────────────────────
    /// <summary>类目级空缺项。</summary>
    public sealed class CategoryGap
    {
        /// <summary>类目名（规范拼写，可能含全角字母等）。</summary>
        public string Name { get; init; } = string.Empty;
        /// <summary>该类目在此年份缺失（前后年份均有该类目时）。</summary>
        public int Year { get; init; }
        /// <summary>缺失跨度（连续几年缺）。</summary>
        public int SpanYears { get; init; }
        /// <summary>该类目的可量化特征（前后年份有值）；交 AI 联网补全。</summary>
        public bool Estimatable => true;
    }

    /// <summary>
    /// Result of Detect: missing frame years, plus category holes given both as a flat list and
    /// grouped by year.
    /// </summary>
    public sealed class GapReport
    {
        /// <summary>缺失的年份帧（区间内但没有该年数据）</summary>
        public List<int> MissingFrameYears { get; } = new();
        /// <summary>类目遗漏（按 类目 分组：该类在此年缺失）</summary>
        public List<CategoryGap> CategoryGaps { get; } = new();
        /// <summary>每个年份需补全的类目名称（来自已识别的类目，便于 AI 搜索）</summary>
        public Dictionary<int, List<string>> MissingByYear { get; } = new();

        /// <summary>
        /// Counted from MissingByYear, which holds each name once per year.
        /// </summary>
        public int TotalCategoryGaps => MissingByYear.Values.Sum(v => v.Count);
        public bool HasGaps => MissingFrameYears.Count > 0 || TotalCategoryGaps > 0;
    }

    /// <summary>
    /// One adjacent-frame jump found by DetectCliffSwings; Year is the later frame's year and
    /// Magnitude is the larger of the ratio and its reciprocal, so it is always at least 1.
    /// </summary>
    public sealed class CliffSwing
    {
        public string Name { get; init; } = string.Empty;
        public int Year { get; init; }
        public double PrevValue { get; init; }
        public double NewValue { get; init; }
        public double Magnitude { get; init; }
    }

    /// <summary>在确认面板里被用户修改后应用的值</summary>
    public static bool ApplyVerifiedValue(TimeSeriesDataset dataset, int year,
                                            string name, double value, bool estimated)
    {
        if (dataset == null || string.IsNullOrWhiteSpace(name)) return false;
        if (double.IsNaN(value) || double.IsInfinity(value)) return false;

        var frame = dataset.Frames.FirstOrDefault(f => f.Year == year);
        // Only existing frames and points are updated; when either is absent the method returns
        // false and adds nothing.
        if (frame == null) return false;

        // 用归一化 key 匹配已有项，避免首尾/全半角空格差异误判为新项
        string key = NormalizeKey(name);
        // The first point whose key matches is updated, and other spellings with the same key in
        // that frame are left as they are.
        var item = frame.Items.FirstOrDefault(
            i => NormalizeKey(i.Name) == key);
        if (item == null) return false;

        item.Value     = value;
        // Estimated can be set but never cleared: a point that is already estimated stays
        // estimated even when estimated is false.
        item.Estimated = estimated || item.Estimated;
        return true;
    }
}
