/*
 * Persisted state of a background job that fetches a topic's data one year or batch at a time. It
 * tracks the next year to request, how many years are done, retries on the current year and the
 * years that were skipped. Create normalises the inputs. The progress members are derived from the
 * year fields and left out of JSON.
 */
using System;
using Newtonsoft.Json;

namespace PelbeTro.Models.TimeSeries;

/// <summary>
/// AI 联网检索任务 —— 持久化，供后台任务管理器和 UI 列表使用。
/// </summary>
public sealed class AiFetchTask
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string DatasetId { get; set; } = string.Empty;
    public string Topic { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string CategoryTitle { get; set; } = string.Empty;
    public int StartYear { get; set; }
    public int EndYear { get; set; }
    public int TopN { get; set; } = 15;
    public int BatchYears { get; set; } = 1;
    public string Rigor { get; set; } = string.Empty;
    public AiFetchTaskStatus Status { get; set; }
    public int NextYear { get; set; }
    public int CompletedYears { get; set; }
    public int CurrentYearAttempts { get; set; }
    public System.Collections.Generic.List<int> SkippedYears { get; set; } = new();
    public string LastError { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// A case-insensitive match against "casual", the same test TimeSeriesDataset.RigorText uses.
    /// </summary>
    [JsonIgnore] public bool IsCasual => string.Equals(Rigor, "casual", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The range is inclusive: 2000 to 2004 gives 5. A reversed range gives 0 instead of a negative
    /// count.
    /// </summary>
    [JsonIgnore] public int TotalYears => Math.Max(0, EndYear - StartYear + 1);
    /// <summary>
    /// Clamped to 0–1 so that more completed years than the span cannot overshoot a progress bar.
    /// For example, 3 of 5 years gives 0.6.
    /// </summary>
    [JsonIgnore] public double Progress => TotalYears <= 0
        ? 0 : Math.Clamp(CompletedYears / (double)TotalYears, 0, 1);
    [JsonIgnore] public string ProgressText => $"{CompletedYears}/{TotalYears} 年";

    /// <summary>
    /// Swaps reversed years so that StartYear is never above EndYear, and starts NextYear at the
    /// lower bound. topN is clamped to 3–30 and batchYears to 1–5, so a topN of 50 becomes 30.
    /// Rigor and CategoryTitle stay empty, so a task made here is not casual.
    /// </summary>
    public static AiFetchTask Create(string topic, string unit, int startYear, int endYear, int topN, int batchYears = 1, string source = "")
        => new()
        {
            Topic = topic,
            Unit = unit,
            Source = source,
            StartYear = Math.Min(startYear, endYear),
            EndYear = Math.Max(startYear, endYear),
            TopN = Math.Clamp(topN, 3, 30),
            BatchYears = Math.Clamp(batchYears, 1, 5),
            NextYear = Math.Min(startYear, endYear),
            Status = AiFetchTaskStatus.Pending
        };
}
