/*
 * Groups one year's points and derives their estimate flag, maximum and total on every read, with
 * no caching, so the results always follow edits to Items.
 */
using System.Collections.Generic;
using System.Linq;

namespace PelbeTro.Models.TimeSeries;

/// <summary>
/// MaxValue checks for an empty list because Enumerable.Max throws on an empty sequence, while Sum
/// simply returns 0. For values 5, 12 and 7, MaxValue is 12 and TotalValue is 24.
/// </summary>
public sealed class TimeSeriesFrame
{
    public int Year { get; set; }
    public List<TimeSeriesPoint> Items { get; set; } = new();

    /// <summary>
    /// 这一年整体数据来源。
    /// 可以是 GDP 统计公报，也可以是玩家手动输入，也可以是 AI 联网抓取。
    /// </summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// 当年是否包含估算数据。
    /// </summary>
    public bool HasEstimated => Items.Any(i => i.Estimated);

    /// <summary>
    /// 当前年份中最大值，用于 BarChart 初始化 Y 轴上限。
    /// </summary>
    public double MaxValue => Items.Count == 0 ? 0 : Items.Max(i => i.Value);

    /// <summary>
    /// 当前年份总值，可选。
    /// AI 生成后会用于后续排名和总计数据展示。
    /// </summary>
    public double TotalValue => Items.Sum(i => i.Value);
}
