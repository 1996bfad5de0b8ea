/*
 * One named value in a year's ranking, plus fields recording where the figure came from and how it
 * was checked. The class does no validation. Confidence is not clamped to 0–100, and the tier and
 * verification strings are free text, so callers must keep them within the listed vocabularies.
 * Every string starts empty, never null.
 */
namespace PelbeTro.Models.TimeSeries;

public sealed class TimeSeriesPoint
{
    /// <summary>
    /// 数据项名称，如“北京市”。
    /// 不支持多级数据项。
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 数据值。
    /// 是否仍按 TopN 排好序，由调用方负责。
    /// </summary>
    public double Value { get; set; }

    /// <summary>
    /// 数据来源。
    /// </summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// 官方来源链接，AI 抓取结果中经 Bing 校验后回填，手动/导入数据为空。
    /// </summary>
    public string SourceUrl { get; set; } = string.Empty;

    /// <summary>
    /// 数据来源等级：official-stats / intl-org / media / encyclopedia，由 Bing 校验回填。
    /// </summary>
    public string SourceTier { get; set; } = string.Empty;

    /// <summary>
    /// 校验结论：verified / partial / unverified / mismatch，手动数据为空。
    /// </summary>
    public string Verification { get; set; } = string.Empty;

    /// <summary>
    /// 是否估算数据。
    /// </summary>
    public bool Estimated { get; set; }

    /// <summary>
    /// AI 自评可信度：0-100，越高越可信。
    /// </summary>
    public int Confidence { get; set; }
}
