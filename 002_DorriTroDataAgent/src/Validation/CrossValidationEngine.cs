/*
 * Merges raw records into one scored point per entity and year, then summarises the points into a
 * report. Validate groups records by a normalised entity key and year. For each group it picks a
 * primary record by tier and splits the rest into agreeing and conflicting by comparing
 * unit-aligned values. Agreeing values are averaged with tier weights, expressed in the requested
 * unit when conversion allows, and given a confidence and a verification label. BuildReport counts
 * points with confidence of at least 70 and compares that percentage with the requested target;
 * the regexes and alias table are read-only, so no state is shared between calls.
 */
namespace DorriTro.DataAgent.Validation;

using System.Globalization;
using System.Text.RegularExpressions;
using DorriTro.DataAgent.Models;

public static class CrossValidationEngine
{
    /// <summary>
    /// Collapses any run of whitespace, including non-breaking spaces, so it can be removed
    /// entirely.
    /// </summary>
    private static readonly Regex SpaceRegex = new("[\\s\\u00A0]+", RegexOptions.Compiled);
    /// <summary>
    /// Anchored at the end, so only one trailing suffix is removed. Matching starts from the
    /// leftmost position, so the longest listed suffix wins: 自治区 is removed rather than just 区.
    /// </summary>
    private static readonly Regex SuffixRegex = new("(特别行政区|自治区|自治州|地区|省|市|县|区)$", RegexOptions.Compiled);

    /// <summary>
    /// Keys match only exactly (ordinal), after spaces are removed and brackets are unified but
    /// before suffixes are stripped. A new key must therefore be written without spaces and must
    /// carry any suffix it appears with.
    /// </summary>
    private static readonly Dictionary<string, string> EntityAliases = new(StringComparer.Ordinal)
    {
        ["金融保险业"] = "金融业",
        ["采掘业"] = "采矿业",
        ["信息传输、计算机服务和软件业"] = "信息传输、软件和信息技术服务业",
        ["电力、煤气及水的生产和供应业"] = "电力、热力、燃气及水生产和供应业",
        ["电力、燃气及水的生产和供应业"] = "电力、热力、燃气及水生产和供应业",
        ["科学研究和综合技术服务业"] = "科学研究和技术服务业",
        ["科学研究、技术服务和地质勘查业"] = "科学研究和技术服务业",
        ["卫生、体育和社会福利业"] = "卫生和社会工作",
        ["卫生、社会保障和社会福利业"] = "卫生和社会工作",
        ["交通运输、仓储及邮电通信业"] = "交通运输、仓储和邮政业",
        ["国家机关、政党机关和社会团体"] = "公共管理、社会保障和社会组织",
        ["公共管理和社会组织"] = "公共管理、社会保障和社会组织"
    };

    public static (List<ValidatedPoint> Points, ValidationReport Report) Validate(
        IEnumerable<AgentDataRecord>? records, AgentFetchRequest request)
    {
        // A null sequence yields an empty result. Null records, blank entities, non-positive years
        // and the "__error__" sentinel entity are dropped before grouping.
        var raw = (records ?? Enumerable.Empty<AgentDataRecord>())
            .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Entity) && r.Year > 0)
            .Where(r => !string.Equals(r.Entity, "__error__", StringComparison.Ordinal))
            .ToList();

        // Sorting by year and then by ordinal key gives output in a deterministic order whatever
        // order the input arrives in.
        var groups = raw
            .GroupBy(r => (Key: EntityKey(r.Entity), r.Year))
            .OrderBy(g => g.Key.Year)
            .ThenBy(g => g.Key.Key, StringComparer.Ordinal)
            .ToList();

        var points = new List<ValidatedPoint>();
        foreach (var group in groups)
        {
            // Groups whose values are all filtered out return null and are omitted, so the report
            // counts only the points returned here.
            var point = ValidateGroup(group.ToList(), request);
            if (point != null)
                points.Add(point);
        }

        var report = BuildReport(points, request);
        return (points, report);
    }

    private static ValidatedPoint? ValidateGroup(List<AgentDataRecord> group, AgentFetchRequest request)
    {
        if (group.Count == 0) return null;
        // NaN, infinite and negative values are discarded; if nothing is left, the group yields no
        // point.
        group = group.Where(r => !double.IsNaN(r.Value) && !double.IsInfinity(r.Value) && r.Value >= 0).ToList();
        if (group.Count == 0) return null;

        // Estimated records take part only when the group has no non-estimated record at all.
        var authoritative = group.Where(r => !r.Estimated).ToList();
        var pool = authoritative.Count > 0 ? authoritative : group;

        // 选最高置信度的值作为基准：优先 Tier A > B > C > 其它，其次优先带 sourceUrl 的。
        var primary = pool
            .OrderByDescending(r => TierScore(r.Tier))
            .ThenByDescending(r => string.IsNullOrWhiteSpace(r.SourceUrl) ? 0 : 1)
            .ThenByDescending(r => r.Value)
            .First();

        // The primary record, and any record with the same source, value and year, always agree.
        // Every other record agrees only if AreClose accepts it against the primary's value and
        // unit.
        var agreeing = new List<AgentDataRecord>();
        var conflicting = new List<AgentDataRecord>();
        foreach (var candidate in pool)
        {
            if (ReferenceEquals(candidate, primary) || IsSameRecord(candidate, primary))
            {
                agreeing.Add(candidate);
                continue;
            }
            if (AreClose(primary, candidate, out _))
                agreeing.Add(candidate);
            else
                conflicting.Add(candidate);
        }

        var distinctSources = agreeing
            .Select(r => (r.Source ?? string.Empty).Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Floored at 1, so agreeing records without source names still count as one source.
        var sourceCount = Math.Max(1, distinctSources.Count);

        var allEstimated = group.All(r => r.Estimated);
        // WeightedAverage expresses the result in the unit of the first record it receives, so the
        // primary record is passed first.
        var aggregate = WeightedAverage(agreeing.OrderBy(r => ReferenceEquals(r, primary) ? 0 : 1).ToList());
        var unit = ChooseUnit(agreeing, request.Unit, out var converted);
        // If the requested unit cannot be reached, the primary record's unit is kept as the label.
        if (!converted && !string.IsNullOrWhiteSpace(primary.Unit))
            unit = primary.Unit;
        // The aggregate is rescaled from the primary's unit to the chosen unit only when the two
        // differ and TryAlignValue reports them compatible; otherwise it is left as averaged.
        if (!string.IsNullOrWhiteSpace(primary.Unit)
            && !UnitsEqual(primary.Unit, unit)
            && TryAlignValue(aggregate, primary.Unit, unit, out var alignedAggregate, out var alignOk) && alignOk)
        {
            aggregate = alignedAggregate;
        }

        int confidence;
        string verification;
        if (allEstimated)
        {
            confidence = 20;
            verification = "估算";
        }
        else if (agreeing.Count >= 2 && sourceCount >= 2)
        {
            // Up to three extra agreeing records add 8 each. Example: a tier A primary with three
            // sources, one of which has a URL, scores 75 + 16 + 4 + 4 = 99. The largest possible
            // sum, 107, is clamped to 100 below.
            confidence = BaseScore(primary.Tier) + 8 * Math.Min(3, agreeing.Count - 1)
                + (agreeing.Any(r => !string.IsNullOrWhiteSpace(r.SourceUrl)) ? 4 : 0)
                + (sourceCount >= 3 ? 4 : 0);
            verification = sourceCount >= 3 ? "多源一致" : "双源一致";
        }
        else if (conflicting.Count > 0)
        {
            // Reached only when there are fewer than two agreeing records or fewer than two
            // distinct sources; the score is capped at 55.
            confidence = Math.Min(BaseScore(primary.Tier), 55);
            verification = "来源冲突";
        }
        else
        {
            confidence = BaseScore(primary.Tier) + (string.IsNullOrWhiteSpace(primary.SourceUrl) ? 0 : 4);
            verification = TierScore(primary.Tier) >= 3 ? "单一权威源" : "单一来源";
        }

        confidence = Math.Clamp(confidence, 0, 100);
        // Applies a penalty of 7 when no URL is present. Example: a lone tier B record without a
        // URL scores 66 - 7 = 59, below the report's 70 threshold for a verified point.
        if (!agreeing.Any(r => !string.IsNullOrWhiteSpace(r.SourceUrl)) && string.IsNullOrWhiteSpace(primary.SourceUrl))
            confidence = Math.Max(0, confidence - 7);

        var noteParts = new List<string>();
        if (conflicting.Count > 0)
        {
            // Lists at most three conflicts, each as source=value followed directly by the unit,
            // with the value formatted to six significant digits in invariant culture.
            var summary = string.Join("；", conflicting.Take(3).Select(r => $"{r.Source}={r.Value.ToString("G6", CultureInfo.InvariantCulture)}{r.Unit}"));
            noteParts.Add($"存在冲突：{summary}");
        }
        if (!converted && !string.IsNullOrWhiteSpace(request.Unit)
            && !string.IsNullOrWhiteSpace(primary.Unit) && !UnitsEqual(primary.Unit, request.Unit))
        {
            noteParts.Add($"单位未能换算（原始 {primary.Unit}）");
        }
        // True when estimated records were left out of the pool because non-estimated ones exist.
        if (group.Count > agreeing.Count + conflicting.Count)
            noteParts.Add("部分记录因单位不可比未参与比对");

        // The longest trimmed entity name among the compared records becomes the display name.
        var entity = MostReadableEntity(agreeing.Concat(conflicting).ToList());

        return new ValidatedPoint
        {
            Entity = entity,
            Year = group[0].Year,
            Value = Math.Round(aggregate, 4),
            Unit = unit,
            Source = string.Join(" / ", distinctSources.Take(3)),
            SourceUrl = agreeing.Select(r => r.SourceUrl).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)) ?? string.Empty,
            Tier = (primary.Tier ?? "C").Trim().ToUpperInvariant(),
            Confidence = confidence,
            Verification = verification,
            Estimated = allEstimated,
            SourceCount = sourceCount,
            Note = string.Join("；", noteParts)
        };
    }

    /// <summary>
    /// Example: 7 verified points out of 9 gives 77.78, rounded to 78. Math.Round rounds halves to
    /// even, so 1 out of 8 (12.5) gives 12.
    /// </summary>
    public static ValidationReport BuildReport(List<ValidatedPoint> points, AgentFetchRequest request)
    {
        var total = points.Count;
        var verified = points.Count(p => p.Confidence >= 70);
        var report = new ValidationReport
        {
            TotalGroups = total,
            VerifiedPoints = verified,
            SingleSourcePoints = points.Count(p => p.SourceCount == 1 && !p.Estimated),
            ConflictPoints = points.Count(p => string.Equals(p.Verification, "来源冲突", StringComparison.Ordinal)),
            EstimatedPoints = points.Count(p => p.Estimated),
            Credibility = total == 0 ? 0 : (int)Math.Round(verified * 100.0 / total),
            AverageConfidence = total == 0 ? 0 : (int)Math.Round(points.Average(p => p.Confidence))
        };

        // Point sources were joined with " / ", so splitting on '/' recovers the individual names.
        // These are deduplicated case-insensitively and capped at 12.
        report.SourcesUsed = points
            .SelectMany(p => (p.Source ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries))
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();

        // The target is clamped to 1..100, so a target of zero or below still needs at least 1. An
        // empty point list has credibility 0 and fails.
        report.GatePassed = report.Credibility >= Math.Clamp(request.TargetCredibility, 1, 100);
        return report;
    }

    /// <summary>
    /// Converts b's value into a's unit. When the units cannot be aligned and both are set, the
    /// records never agree.
    /// </summary>
    private static bool AreClose(AgentDataRecord a, AgentDataRecord b, out double alignedB)
    {
        alignedB = b.Value;
        if (!TryAlignValue(b.Value, b.Unit, a.Unit, out alignedB, out var compatible) || !compatible)
        {
            if (!string.IsNullOrWhiteSpace(a.Unit) && !string.IsNullOrWhiteSpace(b.Unit))
                return false;
        }

        var aAbs = Math.Abs(a.Value);
        var bAbs = Math.Abs(alignedB);
        var diff = Math.Abs(a.Value - alignedB);

        // Percentages are compared by absolute difference, allowing up to one point.
        if (IsPercent(a.Unit) || IsPercent(b.Unit))
            return diff <= 1.0;

        // The tolerance is relative to the larger magnitude: 5% when both records are tier A,
        // otherwise 10%. Example: 100 against 106 gives 0.057, so the pair fails for A/A and
        // agrees for any other tier pair.
        var denom = Math.Max(aAbs, bAbs);
        // Guards against dividing by zero: two values near zero agree only if they are practically
        // equal.
        if (denom < 1e-9)
            return diff < 1e-9;

        var relative = diff / denom;
        var bothAuthoritative = TierScore(a.Tier) >= 3 && TierScore(b.Tier) >= 3;
        return relative <= (bothAuthoritative ? 0.05 : 0.10);
    }

    /// <summary>
    /// Returns true with the value unchanged when the units are equal, when either unit is blank,
    /// or when both are percentages. A mix of percent and non-percent, or two different detected
    /// currencies, returns false and sets compatible to false.
    /// </summary>
    public static bool TryAlignValue(double value, string? fromUnit, string? toUnit, out double aligned, out bool compatible)
    {
        aligned = value;
        compatible = true;
        if (UnitsEqual(fromUnit, toUnit)) return true;

        var from = (fromUnit ?? string.Empty).Trim();
        var to = (toUnit ?? string.Empty).Trim();
        if (from.Length == 0 || to.Length == 0) return true;

        var fromPct = IsPercent(from);
        var toPct = IsPercent(to);
        if (fromPct != toPct)
        {
            compatible = false;
            return false;
        }
        if (fromPct) return true;

        var cur1 = CurrencyOf(from);
        var cur2 = CurrencyOf(to);
        // A currency missing on one side is accepted, so only the magnitudes are compared.
        if (cur1.Length > 0 && cur2.Length > 0 && !string.Equals(cur1, cur2, StringComparison.Ordinal))
        {
            compatible = false;
            return false;
        }

        var m1 = MagnitudeOf(from);
        var m2 = MagnitudeOf(to);
        if (m1 <= 0 || m2 <= 0)
        {
            compatible = false;
            return false;
        }

        // Example: 3 in 亿元 converted to 万元 is 3 × (1e8 / 1e4) = 30000.
        aligned = value * (m1 / m2);
        return true;
    }

    private static bool UnitsEqual(string? a, string? b)
    {
        var x = NormalizeUnit(a);
        var y = NormalizeUnit(b);
        return string.Equals(x, y, StringComparison.Ordinal);
    }

    /// <summary>
    /// Lowercases the unit, removes ASCII spaces and maps both the full-width slash and 每 to "/",
    /// so different spellings of a rate compare equal.
    /// </summary>
    private static string NormalizeUnit(string? unit)
        => (unit ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", "").Replace("／", "/").Replace("每", "/");

    private static bool IsPercent(string? unit)
    {
        var u = NormalizeUnit(unit);
        return u.Contains('%') || u.Contains("百分比") || u.Contains("百分点");
    }

    /// <summary>
    /// Tests run in order and the first keyword found decides the currency, which matters for units
    /// that contain several keywords.
    /// </summary>
    private static string CurrencyOf(string? unit)
    {
        var u = NormalizeUnit(unit);
        if (u.Contains("美元") || u.Contains("usd") || u.Contains("美金")) return "USD";
        if (u.Contains("欧元") || u.Contains("eur")) return "EUR";
        if (u.Contains("日元") || u.Contains("jpy")) return "JPY";
        if (u.Contains("人民币") || u.Contains("元") || u.Contains("rmb") || u.Contains("cny")) return "CNY";
        if (u.Contains("英镑") || u.Contains("gbp")) return "GBP";
        return string.Empty;
    }

    private static double MagnitudeOf(string? unit)
    {
        var u = NormalizeUnit(unit);
        // 万亿 is tested first because it also contains 亿 and 万; a unit with no magnitude marker
        // counts as 1.
        if (u.Contains("万亿")) return 1e12;
        if (u.Contains("亿")) return 1e8;
        if (u.Contains("千万")) return 1e7;
        if (u.Contains("百万")) return 1e6;
        if (u.Contains("万")) return 1e4;
        if (u.Contains("千")) return 1e3;
        if (u.Contains("百")) return 1e2;
        return 1.0;
    }

    /// <summary>
    /// With no requested unit, returns the first non-blank record unit. Otherwise converted becomes
    /// true as soon as one record aligns compatibly, and a record with a blank unit always does.
    /// </summary>
    private static string ChooseUnit(List<AgentDataRecord> records, string? requestUnit, out bool converted)
    {
        converted = false;
        var target = (requestUnit ?? string.Empty).Trim();
        if (target.Length == 0)
            return records.Select(r => r.Unit).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)) ?? string.Empty;

        foreach (var record in records)
        {
            if (TryAlignValue(record.Value, record.Unit, target, out _, out var compatible) && compatible)
            {
                converted = true;
                return target;
            }
        }
        return records.Select(r => r.Unit).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)) ?? target;
    }

    /// <summary>
    /// Weights are A=3, B=2, C=1 and 0.8 for anything else, including a null tier. Records that
    /// cannot be aligned contribute their raw value. Example: A=100 and C=110 give (300 + 110) / 4
    /// = 102.5.
    /// </summary>
    private static double WeightedAverage(List<AgentDataRecord> records)
    {
        if (records.Count == 0) return 0;
        if (records.Count == 1) return records[0].Value;

        var targetUnit = records[0].Unit;
        double sum = 0;
        double weightSum = 0;
        foreach (var record in records)
        {
            double value = record.Value;
            if (TryAlignValue(record.Value, record.Unit, targetUnit, out var aligned, out var ok) && ok)
                value = aligned;

            var weight = record.Tier?.Trim().ToUpperInvariant() switch
            {
                "A" => 3.0,
                "B" => 2.0,
                "C" => 1.0,
                _ => 0.8
            };
            sum += value * weight;
            weightSum += weight;
        }
        return weightSum > 0 ? sum / weightSum : records[0].Value;
    }

    /// <summary>产业/行业名的规范化键：去空白、统一括号、应用别名表、去行政区划后缀。</summary>
    public static string EntityKey(string? entity)
    {
        var text = (entity ?? string.Empty).Trim();
        text = SpaceRegex.Replace(text, "");
        text = text.Replace("（", "(").Replace("）", ")");
        if (EntityAliases.TryGetValue(text, out var alias))
            text = alias;
        // Suffix removal runs after the alias lookup, so 北京市 and 北京 share a key. Lowercasing
        // affects only Latin letters.
        text = SuffixRegex.Replace(text, "");
        return text.ToLowerInvariant();
    }

    /// <summary>
    /// Ties in length keep the earlier record, because OrderByDescending is stable.
    /// </summary>
    private static string MostReadableEntity(List<AgentDataRecord> records)
        => records
            .Select(r => (r.Entity ?? string.Empty).Trim())
            .Where(e => e.Length > 0)
            .OrderByDescending(e => e.Length)
            .FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// Units are not compared, so the same source reporting the same number in another unit still
    /// counts as the same record.
    /// </summary>
    private static bool IsSameRecord(AgentDataRecord a, AgentDataRecord b)
        => string.Equals(a.Source, b.Source, StringComparison.OrdinalIgnoreCase)
           && Math.Abs(a.Value - b.Value) < 1e-12
           && a.Year == b.Year;

    /// <summary>
    /// A null tier is treated as C, while an unrecognised tier scores 0.
    /// </summary>
    private static int TierScore(string? tier) => (tier ?? "C").Trim().ToUpperInvariant() switch
    {
        "A" => 3,
        "B" => 2,
        "C" => 1,
        _ => 0
    };

    private static int BaseScore(string? tier) => TierScore(tier) switch
    {
        3 => 75,
        2 => 66,
        1 => 48,
        _ => 25
    };
}
