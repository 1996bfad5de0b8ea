namespace PelbeTro.Core.Agent;

/// <summary>
/// 单步状态，用于驱动进度条上节点的呼吸动画 + 图标变化。
/// </summary>
public enum AgentStepState
{
    /// <summary>尚未开始。</summary>
    Pending,
    /// <summary>正在执行（应在前端做高亮动画）。</summary>
    Running,
    /// <summary>成功完成（产物已落盘）。</summary>
    Done,
    /// <summary>执行失败，<see cref="AgentStep.Detail"/> 应包含回退动作。</summary>
    Failed,
    /// <summary>可选步骤被跳过（例如前端传了 <c>skipVoice</c>）。</summary>
    Skipped,
}
