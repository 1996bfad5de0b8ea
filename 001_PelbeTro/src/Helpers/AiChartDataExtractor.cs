/*
 * Turns free-form chat answers into name/value chart items. It first takes every labelled "数据名 …
 * 数据值" pair anywhere in the text. It then reads each line either as a table row or as a "name:
 * value" line. Every candidate name must pass a filter on bullet prefixes and blacklisted words,
 * and every value goes through a parser that applies the 亿, 万, 千, w and k multipliers.
 * AddOrReplace merges items by name, so a later mention overwrites the value while the item keeps
 * its first position. A value that cannot be parsed becomes 0 rather than dropping the item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PelbeTro.Models;

namespace PelbeTro.Helpers;

public static class AiChartDataExtractor
{
    /// <summary>
    /// Accepts both full-width and half-width colons and commas. The value stops at whitespace or a
    /// comma, and the optional unit group is handed to the parser as separate unit text.
    /// </summary>
    private static readonly Regex NameValueUnitRegex = new(
        @"数据名\s*[:：]\s*(?<name>[^,，\r\n]+)\s*[,，]\s*数据值\s*[:：]\s*(?<value>[^\s,，]+)\s*(?:[,，]\s*数据单位\s*[:：]\s*(?<unit>[^\r\n,，]+))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Anchored to a whole trimmed line. An optional leading "1." or "1、" is dropped. The name is
    /// the shortest run before a colon that contains no colon, pipe or comma, and the value is a
    /// single token with no spaces, so "1. A: 12万" gives name A and value 12万.
    /// </summary>
    private static readonly Regex ColonRegex = new(
        @"^(?:\d+\s*[\.\、]\s*)?(?<name>[^:：|,，]+?)\s*[:：]\s*(?<value>[^\s]+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Reads only the first two cells of a line that starts with a pipe. A row with three or more
    /// cells fails, because only one optional closing pipe may follow the value. A separator row
    /// "|---|---|" matches but yields the name "---", which IsHeader rejects.
    /// </summary>
    private static readonly Regex TableRowRegex = new(
        @"^\|\s*(?<name>[^|]+?)\s*\|\s*(?<value>[^|]+?)\s*\|?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matched as case-insensitive substrings, so any name containing one of these words, such as a
    /// "总计" summary row, is discarded.
    /// </summary>
    private static readonly string[] BlacklistKeywords = new[]
    {
        "榜单维度", "数据单位", "数据来源", "解释", "依据", "说明", "MainTitle", "SubTitle1", "SubTitle2",
        "ClassifyId", "ClassifyTitle", "排名", "格局", "分析", "趋势", "总计", "合计", "占比"
    };

    public static List<ChatExtractedDataItem> Extract(string? text)
    {
        var result = new List<ChatExtractedDataItem>();
        // Blank input returns an empty list, never null.
        if (string.IsNullOrWhiteSpace(text)) return result;

        // Converts all line endings to \n so that the line split and the regex exclusions see one
        // form.
        text = text.Replace("\r\n", "\n").Replace("\r", "\n");

        foreach (Match match in NameValueUnitRegex.Matches(text))
        {
            var name = match.Groups["name"].Value.Trim();
            var numberText = match.Groups["value"].Value.Trim();
            var unitText = match.Groups["unit"].Success ? match.Groups["unit"].Value.Trim() : string.Empty;
            if (IsInvalidName(name)) continue;

            var value = ParseSmartNumber(numberText, unitText);
            AddOrReplace(result, new ChatExtractedDataItem { Name = name, Value = value });
        }

        foreach (var rawLine in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var lineText = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(lineText)) continue;
            // Lines holding a labelled pair were already handled by the first pass. Skipping them
            // keeps the line patterns from parsing the same text a second, different way.
            if (lineText.Contains("数据名") && lineText.Contains("数据值")) continue;

            // The table form is tried first, and the colon form only when the line is not a table
            // row, so a row such as "| A | 1:2 |" is never split at its colon.
            var match = TableRowRegex.Match(lineText);
            if (match.Success)
            {
                var name = match.Groups["name"].Value.Trim();
                var rawValueText = match.Groups["value"].Value.Trim();
                if (!IsHeader(name) && !IsInvalidName(name))
                {
                    var value = ParseSmartNumber(rawValueText, string.Empty);
                    AddOrReplace(result, new ChatExtractedDataItem { Name = name, Value = value });
                }
            }
            else
            {
                var colonMatch = ColonRegex.Match(lineText);
                if (colonMatch.Success)
                {
                    var name = colonMatch.Groups["name"].Value.Trim();
                    var rawValueText = colonMatch.Groups["value"].Value.Trim();
                    if (!IsHeader(name) && !IsInvalidName(name))
                    {
                        var value = ParseSmartNumber(rawValueText, string.Empty);
                        AddOrReplace(result, new ChatExtractedDataItem { Name = name, Value = value });
                    }
                }
            }
        }

        return result;
    }

    private static bool IsInvalidName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;
        // Rejects captures that begin like list bullets, dashes, quotes or JSON braces, which are
        // usually prose or markup rather than item names.
        if (name.StartsWith("*") || name.StartsWith("-") || name.StartsWith("•") ||
            name.StartsWith("—") || name.StartsWith("\"") || name.StartsWith("{") ||
            name.StartsWith("}"))
        {
            return true;
        }
        foreach (var blacklist in BlacklistKeywords)
        {
            if (name.Contains(blacklist, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static double ParseSmartNumber(string? rawValueText, string? unitText)
    {
        if (string.IsNullOrWhiteSpace(rawValueText)) return 0;

        var text = rawValueText.Trim();
        // Removes both comma widths and spaces first, so "1,596.3 亿" becomes "1596.3亿" and then
        // parses to 159,630,000,000.
        text = text.Replace(",", "").Replace("，", "").Replace(" ", "").Trim();

        // 优先解析带单位的（如 1.596亿、158.7万、9569.2 亿）！千万不能用 Regex.Replace 去掉中文字符，消解了 LLM 指定的绝对基准单位。
        if (TryParseWithEmbeddedUnit(text, out double parsedNum))
        {
            return parsedNum;
        }

        var match = Regex.Match(text, @"-?\d+(?:\.\d+)?");
        if (!match.Success) return 0;

        if (!double.TryParse(match.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var numValue))
        {
            return 0;
        }

        // Joins the value text and the separate unit in lower case, then tests 亿 before 万/w and
        // 千/k, so the first multiplier in that order wins.
        var unit = (text + (unitText ?? string.Empty)).ToLowerInvariant();
        if (unit.Contains("亿")) return numValue * 100000000d;
        if (unit.Contains("万") || unit.Contains("w")) return numValue * 10000d;
        if (unit.Contains("千") || unit.Contains("k")) return numValue * 1000d;

        return numValue;
    }

    private static bool TryParseWithEmbeddedUnit(string text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var lower = text.ToLowerInvariant();
        // Takes the first number in the text, and a multiplier only if it follows directly.
        // "约3.2万" gives 32000, "2.5k" gives 2500 and "12%" gives 12. Text without digits returns
        // false with value 0.
        var match = Regex.Match(lower, @"(?<num>-?\d+(?:\.\d+)?)(?<unit>亿|万|千|w|k)?");
        if (!match.Success) return false;

        if (!double.TryParse(match.Groups["num"].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
        {
            return false;
        }

        var unit = match.Groups["unit"].Value;
        value = unit switch
        {
            "亿" => num * 100000000d,
            "万" => num * 10000d,
            "千" => num * 1000d,
            "w" => num * 10000d,
            "k" => num * 1000d,
            _ => num
        };

        return true;
    }

    private static void AddOrReplace(List<ChatExtractedDataItem> list, ChatExtractedDataItem? item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Name)) return;

        // A duplicate is found by ordinal or case-insensitive name match. The existing object is
        // updated in place, so "A: 10" followed later by "| a | 20 |" leaves a single item named A
        // with value 20.
        var exist = list.FirstOrDefault(x => x.Name == item.Name || 
                                             (!string.IsNullOrWhiteSpace(x.Name) && x.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)));
        if (exist != null)
        {
            // 同名数据项以后出现的值为准（AI 修正、确认或改口时覆盖更新）
            exist.Value = item.Value;
        }
        else
        {
            list.Add(item);
        }
    }

    private static bool IsHeader(string? text)
    {
        // A blank name counts as a header. Otherwise the whole trimmed name must equal a header
        // word, so a longer name that merely contains one, like "项目A", is kept.
        if (string.IsNullOrWhiteSpace(text)) return true;

        var normalized = text.Trim().ToLowerInvariant();
        var headers = new[]
        {
            "名称", "数据名", "项目", "name", "类别", "数值", "数据值", "value", "---"
        };

        return headers.Any(h => h.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }
}
