/*
 * Decides, using keyword lists, whether a stated data source fits a ranking topic, and replaces an
 * unfitting or empty source with NeutralSource. Apply checks a single source. ApplyToLines splits
 * a list on several separators and keeps the fitting parts. SanitizeDisplay strips a leading label
 * and then calls Apply. All three rely on IsSourceRelevant, which matches lower-cased substrings.
 */
using System;
using System.Linq;

namespace PelbeTro.Helpers;

/// <summary>
/// 数据来源内容校验工具：过滤/归一化可能出错、或与榜单话题无关的数据来源声明。
/// （例如给「美国GNP」榜单回填了「世界银行」—— GNP 是各国官方统计，与世界银行无关）。
/// </summary>
public static class DataSourceSanitizer
{
    /// <summary>
    /// 全局中性来源描述（无法给出可靠官方来源时使用）。
    /// </summary>
    public const string NeutralSource = "AI 联网检索";

    /// <summary>
    /// 过滤与话题不匹配的数据来源；若最终为空则返回中性来源。
    /// </summary>
    public static string Apply(string? topic, string? source)
    {
        var s = (source ?? string.Empty).Trim();
        // Whitespace-only input also becomes NeutralSource, so Apply never returns an empty
        // string.
        if (s.Length == 0) return NeutralSource;
        return IsSourceRelevant(topic, s) ? s : NeutralSource;
    }

    /// <summary>
    /// 将「一行一个来源」的字符串逐行校验，保留与话题相关的来源；
    /// 若最终为空则返回中性来源。
    /// </summary>
    public static string ApplyToLines(string? topic, string? source)
    {
        var s = (source ?? string.Empty).Trim();
        if (s.Length == 0) return NeutralSource;
        // Splits on newline, 、, / and both semicolon widths, and rejoins the kept parts with
        // newlines. For topic "电影票房", "世界银行、行业报告" becomes "行业报告". If every part is dropped, the
        // result is NeutralSource.
        var lines = s.Split(new[] { '\n', '、', '/', '；', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0 && IsSourceRelevant(topic, x))
            .ToList();
        return lines.Count > 0 ? string.Join("\n", lines) : NeutralSource;
    }

    /// <summary>
    /// 清理已经入库的历史数据：去掉「数据来源：」前缀后再过滤不匹配的来源。
    /// 用于修复旧数据里把国统局 GDP 误显示为世界银行的问题。
    /// </summary>
    public static string SanitizeDisplay(string? source, string? topic = null)
    {
        var s = (source ?? string.Empty).Trim();
        // Unlike Apply, an empty source stays empty here, so blank records are not relabelled.
        // Prefixes are tried once each in list order, so two stacked labels are both removed only
        // when they appear in that order.
        if (s.Length == 0) return s;
        // 去掉历史残留的前缀（大小写不敏感）
        foreach (var prefix in new[] { "数据来源：", "数据来源:", "数据源：", "数据源:" })
        {
            if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                s = s.Substring(prefix.Length).Trim();
        }
        return Apply(topic, s);
    }

    /// <summary>
    /// 判断「来源」与「话题」是否相关。
    /// 策略（宽严结合，避免误杀有效来源）：
    ///  - 来源不含任何已知官方/统计机构关键词 → 不过滤（语义不可穷尽）。
    ///  - 来源含官方统计/国际组织关键词（如世界银行、国家统计局）→ 必须与宏观经济类话题相关才保留，
    ///    否则是误杀/误指，过滤掉。
    /// </summary>
    public static bool IsSourceRelevant(string? topic, string? source)
    {
        var s = (source ?? string.Empty).Trim();
        // An empty source counts as not relevant. Apply and ApplyToLines handle that case before
        // calling here.
        if (s.Length == 0) return false;
        var t = (topic ?? string.Empty).Trim().ToLowerInvariant();
        // 话题为空时不做话题相关性判断：仅当来源属于宏观/国际组织类时才过滤（如以生活类话题误带 GDP 来源）
        if (string.IsNullOrWhiteSpace(t))
        {
            // With no topic, only macro or international sources are rejected. National statistics
            // sources and all other sources pass.
            return !ContainsAny(s, MacroSourceKeywords);
        }
        var macroTopic = IsMacroTopic(t);

        // 1) 国际组织/宏观经济类来源（世界银行、WB、IMF、国际货币基金、OECD、UN 等）。
        //    这些来源只适用于 GDP/人口/经济总量/贸易等宏观话题。
        if (ContainsAny(s, MacroSourceKeywords))
        {
            // Macro sources are checked first, so a source naming both 世界银行 and 国家统计局 is judged
            // only by the topic being macro.
            return macroTopic;
        }

        // 2) 国家官方统计机构来源（国家统计局/海关总署/统计局）：优先用于中国境内宏观/公开统计话题，
        //    但也可能被误指给个人/企业话题——只有当话题与之无关时才过滤。
        if (ContainsAny(s, OfficialStatsKeywords))
        {
            // Topic "各省人口" is macro through 人口, so 国家统计局 passes. Topic "奶茶销量" has no macro word
            // and no 统计, 公报 or 指数, so the same source is rejected.
            return macroTopic || t.Contains("统计") || t.Contains("公报") || t.Contains("指数");
        }

        // 3) 其余来源（普通网站、私人指数等）——无法穷尽判断，默认保留。
        return true;
    }

    /// <summary>
    /// 话题是否属于宏观/公开统计类。
    /// </summary>
    private static bool IsMacroTopic(string lowerTopic)
    {
        // Expects a topic that is already lower-cased, as IsSourceRelevant supplies it, so "GDP"
        // has to arrive as "gdp" to hit the keyword.
        if (lowerTopic.Length == 0) return false;
        foreach (var kw in MacroTopicKeywords)
        {
            if (lowerTopic.Contains(kw)) return true;
        }
        return false;
    }

    /// <summary>
    /// 文本中是否包含任意一个给定关键词（不区分大小写）。
    /// </summary>
    private static bool ContainsAny(string source, string[] keywords)
    {
        // Only the source is lower-cased, so keywords must be written in lower case to match, as
        // they are in the lists below.
        var lower = source.ToLowerInvariant();
        foreach (var kw in keywords)
        {
            if (lower.Contains(kw)) return true;
        }
        return false;
    }

    // 国际组织/跨国银行/开放数据（宏观经济相关）
    private static readonly string[] MacroSourceKeywords = new[]
    {
        "世界银行", "world bank", "imf", "国际货币基金", "经济合作组织", "oecd", "联合国贸发", "un comtrade"
    };

    // 国家官方统计机构（公开可查的宏观/行业统计）
    private static readonly string[] OfficialStatsKeywords = new[]
    {
        "国家统计局", "统计局", "海关总署", "人民银行"
    };

    // 宏观经济/公开统计类话题关键词
    private static readonly string[] MacroTopicKeywords = new[]
    {
        "gdp", "人口", "经济", "外贸", "进出口", "贸易", "通胀", "cpi", "ppi", "人均", "财政",
        "税收", "利率", "汇率", "能源", "产量", "产值", "ppi", "发电量", "粗钢", "粮食", "国土", "面积",
        "indent", "macro"
    };
}
