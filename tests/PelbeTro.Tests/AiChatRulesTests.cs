/*
 * Checks how AiChartDataExtractor turns free model text into name/value items: labelled pairs with
 * 亿 and 万 multipliers, markdown tables, colon lines and k suffixes.
 */
using PelbeTro.Helpers;
using Xunit;

namespace PelbeTro.Tests;

public class AiChatRulesTests
{
    [Fact]
    public void Extractor_LabelledPairs_ApplyUnitMultipliersAndSkipMetaRows()
    {
        const string reply = "榜单维度: 营收\n数据单位: 元\n" +
                             "1. 数据名: 北京, 数据值: 2159.64亿, 数据单位: 元\n" +
                             "2. 数据名: 上海, 数据值: 12.5万, 数据单位: 元\n" +
                             "数据名: 合计, 数据值: 300, 数据单位: 元";
        var items = AiChartDataExtractor.Extract(reply);

        Assert.Equal(new[] { "北京", "上海" }, items.Select(i => i.Name));
        // 2159.64亿 is 2159.64 × 10^8 = 215,964,000,000, and the 合计 row and header lines add no
        // item.
        Assert.Equal(215_964_000_000d, items[0].Value, 0);
        Assert.Equal(125_000d, items[1].Value, 0);
    }

    [Fact]
    public void Extractor_TableAndColonLines_LaterMentionOverwritesValueInPlace()
    {
        const string reply = "| 名称 | 数值 |\n|---|---|\n| 甲 | 1,200 |\n| 乙 | 3k |\n甲: 1500";
        var items = AiChartDataExtractor.Extract(reply);

        // The later line 甲: 1500 updates the table's 甲 in its first slot rather than adding a
        // third item.
        Assert.Equal(new[] { "甲", "乙" }, items.Select(i => i.Name));
        Assert.Equal(1500d, items[0].Value);
        Assert.Equal(3000d, items[1].Value);
    }
}
