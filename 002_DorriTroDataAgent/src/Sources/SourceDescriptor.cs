/*
 * Describes one data source by tier, scope, URL, access method and the industries and indicators
 * it covers, and decides through keyword overlap whether it fits a topic's industry and metric.
 */
namespace DorriTro.DataAgent.Sources;

public sealed class SourceDescriptor
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Tier { get; init; } = "B";
    public string Scope { get; init; } = "national";
    public string Url { get; init; } = string.Empty;
    public string Access { get; init; } = "html";
    public string[] Industries { get; init; } = Array.Empty<string>();
    public string[] Indicators { get; init; } = Array.Empty<string>();
    public string Notes { get; init; } = string.Empty;

    /// <summary>
    /// An empty keyword list matches anything. Otherwise a keyword must contain, or be contained
    /// in, the given value, ignoring case; for example, "auto" matches "automotive". A blank value
    /// fails whenever the list is non-empty, and both conditions must hold.
    /// </summary>
    public bool Matches(string? industry, string? metric)
    {
        var industryOk = Industries.Length == 0 || Industries.Any(k =>
            !string.IsNullOrWhiteSpace(industry) && (industry.Contains(k, StringComparison.OrdinalIgnoreCase) ||
                                                     k.Contains(industry, StringComparison.OrdinalIgnoreCase)));
        var metricOk = Indicators.Length == 0 || Indicators.Any(k =>
            !string.IsNullOrWhiteSpace(metric) && (metric.Contains(k, StringComparison.OrdinalIgnoreCase) ||
                                                   k.Contains(metric, StringComparison.OrdinalIgnoreCase)));
        return industryOk && metricOk;
    }
}
