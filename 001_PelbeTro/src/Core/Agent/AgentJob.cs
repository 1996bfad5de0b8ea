/*
 * Holds one agent generation job: its instruction, status, final error, output video path, publish
 * text, linked data set id, spec, and observable lists of steps and log lines. Setters raise
 * change notices for the display values derived from them, and those values are marked JsonIgnore,
 * so only stored fields reach job.json. A running job adds steps with AddStep, finds them again by
 * key with FindStep, and appends timestamped lines with Log.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace PelbeTro.Core.Agent;

/// <summary>
/// 一次 Agent 生成任务。状态可序列化（不含素材指针），用于列表展示与持久化。
/// </summary>
public sealed class AgentJob : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// The id is the first 12 hex characters of a dash-free GUID. It also names the job's folder on
    /// disk.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Instruction { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    private AgentJobStatus _status;
    public AgentJobStatus Status
    {
        get => _status;
        // HasOutput is announced again on every status change because it checks File.Exists when
        // read. A video written before the job finishes therefore shows up when the status flips.
        set { if (_status != value) { _status = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(HasOutput)); } }
    }

    private string _error = string.Empty;
    /// <summary>失败/取消时的最终说明（何时 + 为什么），供 Agent 与结果卡共用。</summary>
    public string Error
    {
        get => _error;
        // Unlike Status, this setter and the OutputPath and PublishMessage setters raise a notice
        // on every assignment, even when the value is unchanged. Null is stored as an empty
        // string.
        set { _error = value ?? string.Empty; OnPropertyChanged(); }
    }

    /// <summary>完成后的视频绝对路径（JSON 持久化；空串表示无）。</summary>
    private string _outputPath = string.Empty;
    public string OutputPath
    {
        get => _outputPath;
        set { _outputPath = value ?? string.Empty; OnPropertyChanged(); OnPropertyChanged(nameof(HasOutput)); }
    }

    /// <summary>发布结果文本（空串表示无）。</summary>
    private string _publishMessage = string.Empty;
    public string PublishMessage
    {
        get => _publishMessage;
        set { _publishMessage = value ?? string.Empty; OnPropertyChanged(); OnPropertyChanged(nameof(HasPublishMessage)); }
    }

    /// <summary>
    /// Both collections are created once and never replaced, so bindings to them stay valid for the
    /// life of the job.
    /// </summary>
    public ObservableCollection<AgentStep> Steps { get; } = new();
    public ObservableCollection<string> Logs { get; } = new();

    /// <summary>任务关联的 dataset id（任务内复用，避免重复生成）。</summary>
    public string DatasetId { get; set; } = string.Empty;

    /// <summary>模型拆解的结构化视频素材规格；旧任务可为空。</summary>
    private JobSpec? _spec;
    public JobSpec? Spec
    {
        get => _spec;
        set { _spec = value; OnPropertyChanged(); OnPropertyChanged(nameof(SpecSummary)); }
    }

    [JsonIgnore] public bool HasPublishMessage => !string.IsNullOrWhiteSpace(_publishMessage);
    [JsonIgnore] public bool IsRunning => Status == AgentJobStatus.Running;
    /// <summary>
    /// Because it reads the disk on each access, HasOutput turns false if the video is deleted or
    /// moved, even while OutputPath is still set.
    /// </summary>
    [JsonIgnore] public bool HasOutput => !string.IsNullOrWhiteSpace(OutputPath) && File.Exists(OutputPath);

    [JsonIgnore]
    public string StatusText => Status switch
    {
        AgentJobStatus.Running => "进行中",
        AgentJobStatus.Done => "已完成",
        AgentJobStatus.Failed => "失败",
        AgentJobStatus.Cancelled => "已取消",
        _ => "待开始",
    };

    /// <summary>
    /// With a spec whose topic is GDP and whose years are 2000 to 2020, this yields "GDP · (chart
    /// type text) · 2000-2020". With no spec it yields a dash.
    /// </summary>
    [JsonIgnore]
    public string SpecSummary => Spec is null ? "—" : $"{Spec.Topic} · {Spec.ChartTypeText} · {Spec.StartYear}-{Spec.EndYear}";

    public AgentStep AddStep(string key, string title)
    {
        var step = new AgentStep { Key = key, Title = title };
        Steps.Add(step);
        return step;
    }

    public AgentStep? FindStep(string key)
    {
        // Returns the first step with an ordinally equal key, or null. AddStep does not reject
        // duplicate keys, so a later step with the same key is never found.
        foreach (var s in Steps) if (s.Key == key) return s;
        return null;
    }

    /// <summary>
    /// Uses local time to the second, e.g. "[14:05:09] message".
    /// </summary>
    public void Log(string message) => Logs.Add($"[{DateTime.Now:HH:mm:ss}] {message}");

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
