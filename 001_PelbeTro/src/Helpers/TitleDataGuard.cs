/*
 * Decides whether a title plausibly matches a dataset's text. Both strings are first reduced to
 * lowercase letters and digits, with any other character turned into a space. If either is too
 * short to judge, or one contains the other, they count as related. Otherwise each string is
 * split into ASCII runs and CJK character pairs, common words are removed, and any shared fragment
 * means related. A side left with no fragments also
 * counts as related.
 */
using System.Text.RegularExpressions;

namespace PelbeTro.Helpers;

public static class TitleDataGuard
{
    /// <summary>
    /// Entries are matched ordinally against whole fragments from Grams, so each one removes an
    /// identical CJK pair or ASCII run.
    /// </summary>
    private static readonly HashSet<string> Generic = new(StringComparer.Ordinal)
    {
        "数据", "统计", "视频", "排行", "榜单", "排名", "分析", "报告", "年度", "最新", "一览",
        "大盘", "趋势", "变化", "上涨", "下跌", "增长", "下降", "中国", "全球", "世界", "各国",
        "揭秘", "真相", "意外", "第一", "冠军", "王座", "洗牌", "格局", "背后", "到底", "为何",
        "如何", "怎样", "什么", "哪些", "这个", "那个", "今年", "去年", "明年", "近年"
    };

    public static bool LooksRelated(string? title, string? datasetText)
    {
        var left = Clean(title);
        var right = Clean(datasetText);
        if (left.Length < 2 || right.Length < 2)
            return true;
        if (left.Contains(right) || right.Contains(left))
            return true;

        var leftGrams = Grams(left);
        var rightGrams = Grams(right);
        leftGrams.RemoveWhere(g => Generic.Contains(g));
        rightGrams.RemoveWhere(g => Generic.Contains(g));
        if (leftGrams.Count == 0 || rightGrams.Count == 0)
            return true;
        return leftGrams.Overlaps(rightGrams);
    }

    public static bool LooksRelatedToDataset(string? title, string? datasetTopic, string? datasetTitle)
    {
        // Clean keeps the joining space, so the end of the topic and the start of the title stay
        // separate fragments.
        var text = $"{datasetTopic ?? ""} {datasetTitle ?? ""}".Trim();
        return LooksRelated(title, text);
    }

    private static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        return new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray()).Trim();
    }

    private static HashSet<string> Grams(string text)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        // Clean turns separators into spaces, so "gdp growth" gives the runs "gdp" and
        // "growth", and a lone ASCII letter never becomes a fragment.
        foreach (Match m in Regex.Matches(text, @"[a-z0-9]{2,}"))
            set.Add(m.Value);

        // Every adjacent CJK pair is taken, overlapping: three CJK characters give two pairs.
        for (var i = 0; i + 1 < text.Length; i++)
        {
            var a = text[i];
            var b = text[i + 1];
            if (IsCjk(a) && IsCjk(b))
                set.Add($"{a}{b}");
        }

        return set;
    }

    private static bool IsCjk(char c) => c >= '\u4e00' && c <= '\u9fff';
}
