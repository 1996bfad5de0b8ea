namespace PelbeTro.Core.Agent;

/// <summary>
/// Agent 执行阶段（供 Host 进度条 / Studio 状态胶囊读取）。
/// </summary>
public enum AgentJobStatus
{
    /// <summary>等待被调度器拾取。</summary>
    Pending,
    /// <summary>正在执行，<see cref="AgentJob.Steps"/> 中应有 state=Running 的项。</summary>
    Running,
    /// <summary>所有必需步骤完成；产物目录由 <see cref="AgentJob.OutputDir"/> 指向。</summary>
    Done,
    /// <summary>必需步骤失败，附带 <see cref="AgentJob.Error"/>。</summary>
    Failed,
    /// <summary>用户在进度条上点了取消或 Agent 自身取消。</summary>
    Cancelled,
}
