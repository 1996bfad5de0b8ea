namespace PelbeTro.Service;

/// <summary>
/// 客户端检查更新结果
/// </summary>
public sealed class StudioUpdateCheckResult
{
    /// <summary>
    /// 请求是否成功（网络/HTTP/接口异常时为 false）
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 是否存在可用更新（仅在 Success == true 时有意义）
    /// </summary>
    public bool HasUpdate { get; set; }

    /// <summary>
    /// 失败原因（Success=false）或最新版本说明（可选）
    /// </summary>
    public string Error { get; set; }

    /// <summary>
    /// 服务端返回的更新信息（Success + HasUpdate 时非空）
    /// </summary>
    public StudioUpdateInfo Update { get; set; }
}
