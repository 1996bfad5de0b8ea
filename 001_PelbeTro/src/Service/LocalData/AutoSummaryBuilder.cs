/*
 * Turns a raw parsed table into a compact summary table, returning null whenever it cannot. Build
 * picks one year column, one category column and up to six numeric columns by scanning headers and
 * cell values. It then accumulates sums and counts per year and category, and emits either year ×
 * category rows or, when that cross product is too large, one row per year. TryGetYear parses
 * years both for column detection and for aggregation, and Round formats every output number.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PelbeTro.Service.LocalData;

/// <summary>
/// 未识别「数字透视表」时：总是自动进行数据处理，而不是只给原始表。
///
/// 1) 找年份列（表头含年份/年度，其次日期/时间，再次多数行可解析为年份）；
/// 2) 找分组列（非数字列，类目命名优先）和数值指标列；
/// 3) 按 年份 × 类目 汇总；组合过多时仅按年份汇总。
///
/// 输出：年份(+类目) + 每个数值指标(合计 和 平均)。
/// </summary>
public static class AutoSummaryBuilder
{
    /// <summary>
    /// Ceiling on years × categories for the crossed layout. For example, 8 years × 30 categories =
    /// 240 stays crossed, while 9 × 30 = 270 falls back to one row per year.
    /// </summary>
    private const int MaxCrossRows = 240;
    /// <summary>
    /// Metric columns are taken left to right and capped at six, so the output has at most 2 + 12
    /// columns.
    /// </summary>
    private const int MaxNumericColumns = 6;

    /// <summary>
    /// Anchored only at the start, so both "2023-05-01" and "2023年" yield 2023.
    /// </summary>
    private static readonly Regex YearText =
        new(@"^(19|20)\d{2}", RegexOptions.Compiled);

    /// <summary>
    /// Matched anywhere in the header text. A matching column is never used for grouping, and
    /// because the list includes the date and time words, a date column never becomes the category.
    /// </summary>
    private static readonly Regex IdLikeHeader =
        new(@"编号|编码|ID|id|身份证|手机号|电话|姓名|时间|日期|地址", RegexOptions.Compiled);

    private static readonly Regex CategoryLikeHeader =
        new(@"类型|类目|分类|品类|类别|地区|省份|城市|国家|渠道|品牌|门店|平台|系列|型号", RegexOptions.Compiled);

    public static ParsedTable? Build(ParsedTable source)
    {
        try
        {
            // Fewer than four rows gives null, which is the only "no summary" signal used by every
            // rejection below and by the catch.
            if (source == null || source.Rows.Count < 4) return null;
            var headers = source.Headers.Count > 0
                ? source.Headers
                : Enumerable.Range(0, source.ColumnCount).Select(i => $"列{i + 1}").ToList();
            var n = source.Rows.Count;
            // Only columns that have both a header and a declared data position are scanned.
            var colCount = Math.Min(headers.Count, source.ColumnCount);
            if (colCount < 2) return null;

            // ---------- 1) 找年份列 ----------
            int yearCol = -1;
            // 优先表头含"年份/年度"
            for (int i = 0; i < colCount; i++)
            {
                var h = headers[i] ?? string.Empty;
                if (h.Contains("年份") || h.Contains("年度")) { yearCol = i; break; }
            }
            // 次之表头是"日期/时间"
            if (yearCol < 0)
            {
                for (int i = 0; i < colCount; i++)
                {
                    var h = headers[i] ?? string.Empty;
                    // A date or time header is chosen on its name alone. If its cells do not parse
                    // as years, every row is skipped during aggregation and the year-count check
                    // returns null.
                    if (h.Contains("日期") || h.Contains("时间")) { yearCol = i; break; }
                }
            }
            // 再之：某一列大多数行能解析成年份
            if (yearCol < 0)
            {
                for (int i = 0; i < colCount; i++)
                {
                    int hit = 0;
                    foreach (var r in source.Rows)
                    {
                        if (i >= r.Count) continue;
                        if (TryGetYear(r[i], out _)) hit++;
                    }
                    // The 60% is measured against all rows, including short rows that lack this
                    // cell. For example, 10 rows need 6 parseable years.
                    if (hit >= n * 0.6) { yearCol = i; break; }
                }
            }
            if (yearCol < 0) return null;

            // ---------- 2) 找分组列（类目优先） ----------
            int groupCol = -1;
            int groupRank = -1; // 1=非数字、2=类目命名提示
            for (int i = 0; i < colCount; i++)
            {
                if (i == yearCol) continue;
                var h = headers[i] ?? string.Empty;
                if (IdLikeHeader.IsMatch(h)) continue;
                // 统计非数字 + 基数
                var distinct = new HashSet<string>(StringComparer.Ordinal);
                int nonNum = 0;
                foreach (var r in source.Rows)
                {
                    if (i >= r.Count) continue;
                    var s = (r[i] ?? string.Empty).Trim();
                    if (s.Length == 0) continue;
                    distinct.Add(s);
                    if (!DataTransform.TryParseNumeric(s, out _)) nonNum++;
                }
                // Blank cells count toward neither the distinct values nor the non-numeric tally,
                // so a candidate needs 2 to 30 distinct non-empty values.
                if (distinct.Count < 2 || distinct.Count > 30) continue;
                // For example, with 10 rows at least 5 cells must fail numeric parsing.
                if (nonNum < n * 0.5) continue; // 数字为主的列不当分组
                int rank = CategoryLikeHeader.IsMatch(h) ? 2 : 1;
                // Because the comparison is strict, the leftmost plain-text column holds until a
                // category-style header appears, and among category-style headers the leftmost
                // wins.
                if (rank > groupRank)
                {
                    groupCol = i;
                    groupRank = rank;
                }
            }
            if (groupCol < 0) return null;

            // ---------- 3) 找数值指标列 ----------
            var numericCols = new List<int>();
            for (int i = 0; i < colCount && numericCols.Count < MaxNumericColumns; i++)
            {
                if (i == yearCol || i == groupCol) continue;
                int hit = 0;
                foreach (var r in source.Rows)
                {
                    if (i < r.Count && DataTransform.TryParseNumeric(r[i], out _)) hit++;
                }
                if (hit >= n * 0.6) numericCols.Add(i);
            }
            if (numericCols.Count == 0) return null;

            // ---------- 4) 聚合 ----------
            var bucket = new SortedDictionary<int, Dictionary<string, (double[] sums, double[] counts)>>();
            foreach (var r in source.Rows)
            {
                // Rows too short for the year or group column are skipped, as are rows with an
                // unparseable year or a blank category.
                if (yearCol >= r.Count || groupCol >= r.Count) continue;
                if (!TryGetYear(r[yearCol], out var y)) continue;
                var key = (r[groupCol] ?? string.Empty).Trim();
                if (key.Length == 0) continue;
                if (!bucket.TryGetValue(y, out var gm))
                    bucket[y] = gm = new Dictionary<string, (double[], double[])>(StringComparer.Ordinal);
                if (!gm.TryGetValue(key, out var acc))
                {
                    acc = (new double[numericCols.Count], new double[numericCols.Count]);
                    gm[key] = acc;
                }
                for (int ci = 0; ci < numericCols.Count; ci++)
                {
                    var idx = numericCols[ci];
                    if (idx >= r.Count) continue;
                    if (DataTransform.TryParseNumeric(r[idx], out var v))
                    {
                        // acc is a copied tuple, but its two arrays are shared references, so
                        // these increments reach the stored entry. Counts are kept per metric, so
                        // averages ignore cells that fail to parse.
                        acc.Item1[ci] += v;
                        acc.Item2[ci] += 1;
                    }
                }
            }
            // At least two distinct years must survive aggregation.
            if (bucket.Count < 2) return null;

            // ---------- 5) 构建结果表 ----------
            // 防止宽表爆炸：如果年份数 × 分组数太大，降级为仅按年份汇总
            int yearCount = bucket.Count;
            int groupCountTotal = bucket.Values.SelectMany(x => x.Keys).Distinct().Count();
            bool groupByGroup = (yearCount * groupCountTotal) <= MaxCrossRows;

            var outHeaders = new List<string>();
            outHeaders.Add("年份");
            outHeaders.Add("类目");
            foreach (var idx in numericCols)
            {
                var h = ShortHeader(headers[idx] ?? $"列{idx + 1}");
                outHeaders.Add(h + "-合计");
                outHeaders.Add(h + "-平均");
            }
            // The category header is removed from position 1 so the headers line up with the
            // year-only rows.
            if (!groupByGroup) outHeaders.RemoveAt(1); // 去掉"类目"列

            var outRows = new List<List<string>>();
            if (!groupByGroup)
            {
                foreach (var y in bucket.Keys)
                {
                    var row = new List<string> { y.ToString() };
                    for (int ci = 0; ci < numericCols.Count; ci++)
                    {
                        double s = 0, c = 0;
                        // The year average is total sum over total count across categories. That
                        // is the mean of every parsed cell in that year, not a mean of category
                        // averages.
                        foreach (var gm in bucket[y].Values)
                        {
                            s += gm.Item1[ci];
                            c += gm.Item2[ci];
                        }
                        row.Add(Round(s));
                        row.Add(c > 0 ? Round(s / c) : "0");
                    }
                    outRows.Add(row);
                }
            }
            else
            {
                // 跨维度交叉（年份 × 类目）
                var groups = bucket.Values
                    .SelectMany(x => x.Keys)
                    .Distinct()
                    .OrderByDescending(g =>
                    {
                        // 按该类目所有指标的合计排序
                        return bucket.Values.SelectMany(x => x)
                            .Where(kv => kv.Key == g)
                            .Sum(kv => kv.Value.sums.Sum());
                    })
                    .ToList();
                // Categories are ranked once by their grand total over all metrics and years, so
                // every year lists the largest category first. A category absent in a year gets no
                // row for that year.
                foreach (var y in bucket.Keys)
                {
                    foreach (var g in groups)
                    {
                        if (!bucket[y].TryGetValue(g, out var acc)) continue;
                        var row = new List<string> { y.ToString(), g };
                        for (int ci = 0; ci < numericCols.Count; ci++)
                        {
                            row.Add(Round(acc.sums[ci]));
                            row.Add(acc.counts[ci] > 0 ? Round(acc.sums[ci] / acc.counts[ci]) : "0");
                        }
                        outRows.Add(row);
                    }
                }
            }

            return new ParsedTable
            {
                SheetName = source.SheetName,
                FileName = source.FileName,
                SourceKind = source.SourceKind,
                Headers = outHeaders,
                Rows = outRows
            };
        }
        catch
        {
            // Any exception degrades to "no summary" instead of propagating.
            return null;
        }
    }

    private static bool TryGetYear(string? cell, out int year)
    {
        year = 0;
        var s = (cell ?? string.Empty).Trim();
        if (s.Length == 0) return false;
        var m = YearText.Match(s);
        // Regex matches always fall between 1900 and 2099, so the range test here only guards the
        // parse.
        if (m.Success && int.TryParse(m.Groups[0].Value, out year) && year >= 1900 && year <= 2100)
            return true;
        // 宽年格式 2,026 → 2026
        if (DataTransform.TryParseNumeric(s, out var num))
        {
            // The cast truncates, so 2023.0 becomes 2023.
            var ny = (int)num;
            if (ny >= 1900 && ny <= 2100) { year = ny; return true; }
            // Excel 日期序号
            if (num >= 20000 && num <= 80000)
            {
                try
                {
                    // Values from 20000 to 80000 are read as spreadsheet day serials from
                    // 1899-12-30. For example, 45000 lands in 2023.
                    var d = new DateTime(1899, 12, 30).AddDays(num); // Excel 1900 系统
                    year = d.Year;
                    return true;
                }
                catch { }
            }
        }
        return false;
    }

    /// <summary>
    /// Headers are trimmed and cut to 10 characters, and an empty header becomes "数值".
    /// </summary>
    private static string ShortHeader(string h) => (h ?? string.Empty).Trim() is { Length: > 0 } x
        ? (x.Length > 10 ? x.Substring(0, 10) : x) : "数值";

    /// <summary>
    /// Rounds to four decimals and drops trailing zeros with an invariant "." separator. For
    /// example, 2.5 becomes "2.5" and 1/3 becomes "0.3333".
    /// </summary>
    private static string Round(double v) =>
        Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
}
