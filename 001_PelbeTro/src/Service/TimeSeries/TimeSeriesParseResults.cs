using PelbeTro.Models.TimeSeries;

namespace PelbeTro.Service.TimeSeries;

/// <summary>
/// 时序数据解析结果：成功时携带按年组织的 <see cref="TimeSeriesFrame"/> 列表，
/// 失败时携带错误原因。
/// </summary>
public sealed class TimeSeriesParseResult
{
    /// <summary>是否解析成功；失败时 <see cref="Error"/> 写明错误原因。</summary>
    public bool Success { get; init; }

    /// <summary>失败原因；默认为空串。</summary>
    public string Error { get; init; } = string.Empty;

    /// <summary>按年组织的时序帧；失败时为空。</summary>
    public List<TimeSeriesFrame> Frames { get; init; } = new();

    /// <summary>构造一个失败结果。</summary>
    public static TimeSeriesParseResult Fail(string error) => new() { Success = false, Error = error };
}

/// <summary>
/// 时序数据名称列表读取结果：名称清单、各名称的首年、来源、整体描述与单位。
/// </summary>
public sealed class TimeSeriesNameListResult
{
    /// <summary>是否成功读取。</summary>
    public bool Success { get; init; }

    /// <summary>失败原因；默认为空串。</summary>
    public string Error { get; init; } = string.Empty;

    /// <summary>数据元素名称列表。</summary>
    public List<string> Names { get; init; } = new();

    /// <summary>每个数据元素的最早年份。</summary>
    public Dictionary<string, int> FirstYears { get; init; } = new(StringComparer.Ordinal);

    /// <summary>数据元素来源。</summary>
    public List<string> Sources { get; init; } = new();

    /// <summary>整体描述。</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>输出单位。</summary>
    public string Unit { get; init; } = string.Empty;

    /// <summary>构造一个失败结果。</summary>
    public static TimeSeriesNameListResult Fail(string error) => new() { Success = false, Error = error };
}
