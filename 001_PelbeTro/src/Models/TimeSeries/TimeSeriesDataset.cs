/*
 * The persisted dataset: topic, titles, classification, credibility statistics, per-series styles
 * and the list of yearly frames. Newtonsoft.Json stores the settable properties. Members marked
 * JsonIgnore are recomputed from Frames or other fields after loading. SeriesNames treats the last
 * frame as the latest year, so call SortFrames after adding or editing frames to put them in year
 * order and rank each year's items. Style lookups compare trimmed names with ordinal,
 * case-sensitive equality. Id is a fresh GUID per instance, and a JSON payload carrying Id
 * replaces it on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PelbeTro.Models.TimeSeries;

public sealed class TimeSeriesDataset
{
    /// <summary>
    /// 本地数据集唯一标识。
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// 榜单/数据集标题，例如：美国 GNP、中国各省市 GDP。
    /// 榜单标题和大类都使用用户在新增弹窗输入的话题。
    /// </summary>
    public string Topic { get; set; } = string.Empty;

    /// <summary>
    /// 数据单位，用于合并不同 source 时做一致性检查。
    /// </summary>
    public string Unit { get; set; } = string.Empty;

    /// <summary>
    /// 整套数据的默认来源。
    /// </summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// 上传时填写的主标题，留空则沿用话题。
    /// </summary>
    public string MainTitle { get; set; } = string.Empty;

    /// <summary>
    /// 上传时填写的副标题（统计对象）。
    /// </summary>
    public string SubTitle1 { get; set; } = string.Empty;

    /// <summary>
    /// 上传時填写的副标题（时间单位）。留空则自动推断年/月/日。
    /// </summary>
    public string SubTitle2 { get; set; } = string.Empty;

    /// <summary>
    /// 上传时选择的大类（已有分类名，或本次新输入的分类名），留空则沿用话题。
    /// </summary>
    public string ClassifyTitle { get; set; } = string.Empty;

    /// <summary>
    /// 分类 ID（VideoClassify.Id）。0 表示未绑定分类，发布时用 Topic 作为 ClassifyTitle。
    /// </summary>
    public long ClassifyId { get; set; }

    /// <summary>
    /// 数据可信度评分（保留兼容）。
    /// </summary>
    public int Credibility { get; set; }

    /// <summary>
    /// 可信度计算依据 / AI 返回的可信度说明。
    /// </summary>
    public string CredibilityNote { get; set; } = string.Empty;

    /// <summary>
    /// 是否有有效的分类绑定。
    /// </summary>
    [JsonIgnore]
    public bool HasClassify => ClassifyId > 0;


    /// <summary>
    /// AI 抓取严谨度：casual（宽松，允许推断/行业研究）/ 其他为严谨检索。
    /// </summary>
    public string Rigor { get; set; } = string.Empty;

    /// <summary>
    /// 可信度验证统计：已被 Bing 校验到的数据点数量（.gov / .org / 主流媒体官方来源）。
    /// </summary>
    public int VerifiedPoints { get; set; }

    /// <summary>
    /// 可信度验证统计：AI 总共返回的数据点数量。
    /// </summary>
    public int TotalPoints { get; set; }

    /// <summary>
    /// 可信度平均置信度（0-100）。
    /// </summary>
    public int AverageConfidence { get; set; }

    /// <summary>
    /// 可信度闸门：是否通过发布校验（严谨模式需达标，宽松模式放行）。
    /// </summary>
    public bool CredibilityGatePassed { get; set; }

    /// <summary>
    /// 检索严谨度的中文文案，供 UI 展示。
    /// </summary>
    [JsonIgnore]
    public string RigorText => string.Equals(Rigor, "casual", StringComparison.OrdinalIgnoreCase)
        ? "宽松估算" : "严谨检索";

    /// <summary>
    /// TopN 配置，用于规则约束和 AI 总结 Prompt。
    /// 默认 15。
    /// </summary>
    public int TopN { get; set; } = 15;

    /// <summary>
    /// 名册模式：每年必含的数据项名称（AI 按此名单逐年检索）。
    /// </summary>
    public List<string> Roster { get; set; } = new();

    /// <summary>
    /// 各条数据项的样式覆盖列表。
    /// 未出现在列表中的数据项默认使用年份级或默认级资源。
    /// </summary>
    public List<SeriesStyleOverride> Styles { get; set; } = new();

    /// <summary>
    /// 创建时间。
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// 更新时间。
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    public List<TimeSeriesFrame> Frames { get; set; } = new();

    /// <summary>
    /// Counts frames rather than distinct years, so two frames with the same Year count twice.
    /// </summary>
    [JsonIgnore]
    public int YearCount => Frames.Count;

    /// <summary>
    /// Uses Min rather than the first frame, so the result is right even before SortFrames. An
    /// empty list returns 0 because Min throws on an empty sequence.
    /// </summary>
    [JsonIgnore]
    public int StartYear => Frames.Count == 0 ? 0 : Frames.Min(f => f.Year);

    /// <summary>
    /// Uses Max for the same reason StartYear uses Min. An empty list also gives 0 here.
    /// </summary>
    [JsonIgnore]
    public int EndYear => Frames.Count == 0 ? 0 : Frames.Max(f => f.Year);

    /// <summary>
    /// Frames for 2001, 1999 and 2005 give "1999-2005" in any list order.
    /// </summary>
    [JsonIgnore]
    public string YearRangeText => Frames.Count == 0 ? "无数据" : $"{StartYear}-{EndYear}";

    /// <summary>
    /// Falls back from MainTitle to Topic, then to a fixed placeholder. Whitespace-only values
    /// count as blank.
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle => string.IsNullOrWhiteSpace(MainTitle)
        ? (string.IsNullOrWhiteSpace(Topic) ? "跨年份榜单" : Topic)
        : MainTitle;

    /// <summary>
    /// The largest value across all years, usable as a shared axis limit.
    /// </summary>
    [JsonIgnore]
    public double GlobalMaxValue
    {
        get
        {
            var max = 0.0;
            foreach (var frame in Frames)
            {
                var m = frame.MaxValue;
                if (m > max) max = m;
            }

            // Empty data, or data with no positive value, returns 100, so the result is always
            // positive. Frames whose maxima are 30 and 80 give 80.
            return max <= 0 ? 100 : max;
        }
    }

    /// <summary>
    /// Returns the first frame with that year, or null when there is none.
    /// </summary>
    public TimeSeriesFrame? FrameOf(int year) => Frames.FirstOrDefault(f => f.Year == year);

    public void SortFrames()
    {
        // Replaces Frames and each Items with new sorted lists, so references taken earlier to the
        // old lists do not see the new order. Items go from largest to smallest: values 3, 9 and 5
        // become 9, 5, 3. Ties keep their relative order because OrderByDescending is stable.
        Frames = Frames.OrderBy(f => f.Year).ToList();
        foreach (var frame in Frames)
            frame.Items = frame.Items.OrderByDescending(i => i.Value).ToList();
    }

    /// <summary>
    /// 汇总出数据集里出现过的所有数据项名称（以最新年份为准，首次年份补全）。
    /// </summary>
    public List<string> SeriesNames()
    {
        // Names from the last frame come first, in that frame's order. Names seen only in earlier
        // frames are then appended in scan order. For example, a last frame A, B and an earlier
        // frame C, A give A, B, C. Blank names are skipped, and matching is ordinal, so "a" and
        // "A" stay separate.
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var latest = Frames.Count == 0 ? null : Frames[Frames.Count - 1];
        if (latest != null)
        {
            foreach (var it in latest.Items)
            {
                if (!string.IsNullOrWhiteSpace(it.Name) && seen.Add(it.Name))
                    list.Add(it.Name);
            }
        }
        foreach (var frame in Frames)
        {
            foreach (var it in frame.Items)
            {
                if (!string.IsNullOrWhiteSpace(it.Name) && seen.Add(it.Name))
                    list.Add(it.Name);
            }
        }
        return list;
    }

    /// <summary>
    /// 拿到（或新建）某个数据项的样式覆盖条目。
    /// </summary>
    public SeriesStyleOverride GetOrCreateStyle(string seriesName)
    {
        // Null becomes empty and the name is trimmed, so " A " and "A" share one entry. A missing
        // entry is created and appended to Styles, which changes the dataset.
        var name = (seriesName ?? string.Empty).Trim();
        var existing = Styles.FirstOrDefault(s => string.Equals(s.SeriesName, name, StringComparison.Ordinal));
        if (existing != null) return existing;
        var created = new SeriesStyleOverride { SeriesName = name };
        Styles.Add(created);
        return created;
    }

    /// <summary>
    /// Uses the same trimmed, ordinal match as GetOrCreateStyle but never creates an entry. It
    /// returns null when nothing matches.
    /// </summary>
    public SeriesStyleOverride? FindStyle(string seriesName) =>
        Styles.FirstOrDefault(s => string.Equals(s.SeriesName, (seriesName ?? string.Empty).Trim(), StringComparison.Ordinal));
}
