/*
 * A plain settable data holder. LatestVersion starts as an empty string, while DownloadUrl and
 * Description stay null until they are assigned.
 */
namespace PelbeTro.Service;

/// <summary>
/// 小工具客户端更新信息
/// - LatestVersion：展示用
/// - VersionCode：用于比较是否需要更新
/// - DownloadUrl：更新包下载地址
/// - ForceUpdate：是否强制更新
/// - Description：更新内容描述
/// </summary>
public sealed class StudioUpdateInfo
{
    public string LatestVersion { get; set; } = string.Empty;

    public long VersionCode { get; set; }

    public string DownloadUrl { get; set; }

    public bool ForceUpdate { get; set; }

    public string Description { get; set; }
}
