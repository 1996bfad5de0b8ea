/*
 * Screens candidate series names in four ways: exact placeholder words, names containing
 * institution markers, whole lists that are really source rosters, and cleanup of placeholders and
 * duplicates. Roster detection and deduplication both compare names through
 * TimeSeriesGapFiller.NormalizeKey, so a name and a source count as equal whenever their
 * normalized keys match.
 */
namespace PelbeTro.Service.TimeSeries;

/// <summary>
/// 时序名称守门员。把"名称列表"从第三方机构名、占位词等脏东西里区分开。
/// 所有要把字符串列表灌进时序库的入口（用户批量导入、AI 返回解析、名称补全）都应先过这里。
/// </summary>
public static class TimeSeriesNameGuard
{
    /// <summary>
    /// 常见占位/无意义名称。命中这些的永远不会当作条目。
    /// </summary>
    static readonly string[] PlaceholderNames =
    {
        "类目名", "类目", "条目名", "条目", "名称", "项目名", "项目",
        "示例", "样例", "待定", "待补充", "待填写", "未知", "暂无",
        "name", "item", "series", "category", "label", "value", "data"
    };

    /// <summary>
    /// 机构/来源标志词：名称里包含这些的，基本是数据**发布方**而不是**被统计的条目**。
    /// 与条目名相混用（"开封市统计局、住建部"）会把条目名列表污染。
    /// </summary>
    static readonly string[] InstitutionMarkers =
    {
        "统计局", "数据局", "协会", "联会", "研究院", "研究所", "研究中心", "委员会",
        "住建部", "住房和城乡建设部", "信通院", "指数系统", "数据中心", "数据库",
        "信息中心", "调查中心", "官网", "官方网站", "官方", "公开数据", "联网检索",
        "数据平台", "统计年鉴", "年鉴", "公报", "白皮书"
    };

    public static bool IsPlaceholder(string? name)
    {
        var t = (name ?? string.Empty).Trim();
        // Null or blank counts as a placeholder, so FilterRoster drops empty entries through this
        // check.
        if (t.Length == 0) return true;
        // Only whole-name matches count, ignoring case: "Item" is rejected, "item 1" is kept.
        return PlaceholderNames.Any(p => string.Equals(p, t, StringComparison.OrdinalIgnoreCase));
    }

    public static bool LooksLikeInstitution(string? name)
    {
        var t = (name ?? string.Empty).Trim();
        if (t.Length == 0) return false;
        // Substring match, so any name that merely contains a marker such as "官方" is flagged.
        return InstitutionMarkers.Any(m => t.Contains(m, StringComparison.Ordinal));
    }

    /// <summary>
    /// 判断"整个列表是不是一份来源/机构名单"而不是数值条目。
    ///
    /// 以下任一信号成立时算机构名单：
    /// 1. 与历史来源名单呈现**基数级交集**
    ///    （至少占名称数 60% 且 ≥2 个）。
    /// 2. 每个名称都满足 <see cref="LooksLikeInstitution"/>（本就该被过滤）。
    ///
    /// 调用方拿到 true 时应拒绝灌库，避免把 "开封市统计局 住建部 信通院..." 写成条目。
    /// </summary>
    public static bool LooksLikeSourceRoster(IReadOnlyList<string>? names, IReadOnlyList<string>? sources)
    {
        if (names == null || names.Count == 0) return false;
        var nameList = names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
        // A non-empty list holding only blanks is treated as a roster and refused, unlike a null
        // or empty list.
        if (nameList.Count == 0) return true;

        if (sources != null && sources.Count > 0)
        {
            var sourceSet = sources
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => TimeSeriesGapFiller.NormalizeKey(s))
                .ToHashSet(StringComparer.Ordinal);

            int hit = nameList.Count(n => sourceSet.Contains(TimeSeriesGapFiller.NormalizeKey(n)));
            // With 4 names, ceil(2.4)=3 hits are needed; the floor of 2 means a single-name list
            // never qualifies through this check.
            if (hit >= Math.Max(2, (int)Math.Ceiling(nameList.Count * 0.6)))
                return true;
        }

        return nameList.All(LooksLikeInstitution);
    }

    /// <summary>
    /// 过滤名单中的占位词与重复项，统一 Trim。
    /// </summary>
    public static List<string> FilterRoster(IReadOnlyList<string>? names)
    {
        var list = new List<string>();
        if (names == null) return list;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in names)
        {
            var n = (raw ?? string.Empty).Trim();
            if (IsPlaceholder(n)) continue;
            // Duplicates are judged by normalized key, and the first spelling seen is the one
            // kept.
            if (!seen.Add(TimeSeriesGapFiller.NormalizeKey(n))) continue;
            list.Add(n);
        }
        return list;
    }
}
