/*
 * Plain data shapes: a fetched page reduced to text, with its status and error, and one search
 * result summary.
 */
namespace DorriTro.DataAgent.Sources;

/// <summary>抓取到的网页原文（纯 HTML→文本，未经加工）。</summary>
public sealed class FetchedPage
{
    public string Url { get; init; } = string.Empty;
    public string FinalUrl { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public int StatusCode { get; init; }
    public string Error { get; init; } = string.Empty;

    /// <summary>
    /// True only for a 2xx StatusCode with non-blank Text, so the default StatusCode 0 or an empty
    /// body gives false.
    /// </summary>
    public bool Ok => StatusCode is >= 200 and < 300 && !string.IsNullOrWhiteSpace(Text);
}

/// <summary>搜索结果摘要，供 agent 判断候选网页。</summary>
public sealed class SearchHit
{
    public string Title { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string Snippet { get; init; } = string.Empty;
}
