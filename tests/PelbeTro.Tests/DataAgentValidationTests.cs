using DorriTro.DataAgent.Models;
using DorriTro.DataAgent.Validation;
using Xunit;

namespace PelbeTro.Tests;

public class DataAgentValidationTests
{
    private static AgentDataRecord Rec(double value, string unit, string source, string tier)
        => new() { Entity = "北京市", Year = 2020, Value = value, Unit = unit, Source = source, SourceUrl = "https://example.org/" + source, Tier = tier };

    [Fact]
    public void Validate_MarksDisagreeingSourcesAsConflictAndFailsTheGate()
    {
        var request = new AgentFetchRequest { Unit = "亿元", TargetCredibility = 70 };

        var (points, report) = CrossValidationEngine.Validate([Rec(100, "亿元", "统计局", "A"), Rec(130, "亿元", "媒体", "B")], request);

        var point = Assert.Single(points);
        Assert.Equal("来源冲突", point.Verification);
        Assert.Equal(55, point.Confidence);
        Assert.Equal(100, point.Value);
        Assert.Contains("存在冲突：媒体=130亿元", point.Note);
        Assert.Equal((1, 0, false), (report.ConflictPoints, report.Credibility, report.GatePassed));
    }

    [Theory]
    // Two tier-A sources must agree within 5 %, any other pair within 10 %.
    [InlineData(100, "亿元", "A", 106, "亿元", "A", "来源冲突")]
    [InlineData(100, "亿元", "A", 106, "亿元", "B", "双源一致")]
    // Values are aligned to one unit before they are compared.
    [InlineData(3, "亿元", "A", 30500, "万元", "A", "双源一致")]
    // Percentages are compared by absolute points.
    [InlineData(5.0, "%", "A", 5.9, "%", "A", "双源一致")]
    // Different currencies never agree.
    [InlineData(100, "亿美元", "A", 100, "亿元", "B", "来源冲突")]
    [InlineData(100, "亿欧元", "A", 100, "亿元", "B", "来源冲突")]
    // 百万 and 千万 are magnitudes of their own, not 万.
    [InlineData(100, "百万元", "A", 1, "亿元", "B", "双源一致")]
    public void Validate_ComparesTwoSourcesByTierUnitAndPercentRules(double a, string unitA, string tierA, double b, string unitB, string tierB, string expected)
    {
        var (points, _) = CrossValidationEngine.Validate([Rec(a, unitA, "甲", tierA), Rec(b, unitB, "乙", tierB)], new AgentFetchRequest());

        Assert.Equal(expected, Assert.Single(points).Verification);
    }

    [Fact]
    public void Validate_AveragesInThePrimaryRecordsUnit()
    {
        // 30500 万元 is primary (same tier, larger value); 3 亿元 is 30000 万元.
        var (points, _) = CrossValidationEngine.Validate([Rec(3, "亿元", "甲", "A"), Rec(30500, "万元", "乙", "A")], new AgentFetchRequest());

        var point = Assert.Single(points);
        Assert.Equal(("万元", 30250.0), (point.Unit, point.Value));
    }
}
