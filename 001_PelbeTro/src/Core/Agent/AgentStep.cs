/*
 * Models one step of a job as an observable object, so a bound view updates when its state, detail
 * or progress changes. Setting State also raises change notices for StateText and the three Is
 * flags, because those values are computed from State and would otherwise show stale text. The
 * computed members are left out of JSON, so only Key, Title, State, Detail and Percent are saved.
 */
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace PelbeTro.Core.Agent;

/// <summary>
/// Agent 任务中的单个步骤：状态、说明与进度。
/// </summary>
public sealed class AgentStep : System.ComponentModel.INotifyPropertyChanged
{
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;

    private AgentStepState _state;
    public AgentStepState State
    {
        get => _state;
        set { if (_state != value) { _state = value; OnPropertyChanged(); OnPropertyChanged(nameof(StateText)); OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(IsDone)); OnPropertyChanged(nameof(IsFailed)); } }
    }

    private string _detail = string.Empty;
    public string Detail
    {
        get => _detail;
        // A null value is stored as an empty string, so Detail is never null. The guard compares
        // the raw value, so assigning null over an empty detail still passes the check and raises
        // a notice.
        set { if (_detail != value) { _detail = value ?? string.Empty; OnPropertyChanged(); } }
    }

    private double _percent;
    public double Percent
    {
        get => _percent;
        // Changes smaller than 0.01 are dropped without a notice. For example, setting 42.004
        // after 42.0 keeps 42.0, so tiny progress updates raise no notifications.
        set { if (Math.Abs(_percent - value) >= 0.01) { _percent = value; OnPropertyChanged(); } }
    }

    [JsonIgnore] public bool IsRunning => State == AgentStepState.Running;
    [JsonIgnore] public bool IsDone => State == AgentStepState.Done;
    [JsonIgnore] public bool IsFailed => State == AgentStepState.Failed;

    [JsonIgnore]
    public string StateText => State switch
    {
        AgentStepState.Running => "进行中",
        AgentStepState.Done => "完成",
        AgentStepState.Failed => "失败",
        AgentStepState.Skipped => "跳过",
        _ => "等待",
    };

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
