/*
 * Finds an output folder that ffmpeg itself can write to. It walks a fixed candidate list, runs a
 * tiny real encode in each folder, and caches the first folder that passes for the rest of the
 * process. Resolve and Reset share one lock, and Reset makes the next Resolve probe again. If
 * every candidate fails, Resolve throws and lists what was tried.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Maui.Storage;

namespace PelbeTro.Rendering;

/// <summary>
/// 解析视频/图片渲染的输出目录，并保证该目录对编码管线（ffmpeg）可写。
///
/// 为什么需要这个：Windows 安全软件（受控文件夹访问等）会拦截
/// ffmpeg.exe 写入个人目录，表现为「管道已结束 + exit=-1」。这里按顺序尝试：
///   1. 设置里配置的自定义输出目录；
///   2. 应用缓存目录（CacheDirectory）；
///   3. 视频\PelbeTro\；
///   4. 程序目录\output；
///   5. 临时目录\PelbeTro\。
/// 每个候选都用真实 ffmpeg 探针确认「可写」，结果会缓存一次。
/// </summary>
public static class RenderOutputDirectory
{
    /// <summary>偏好 key（设置里配置的自定义输出目录）。</summary>
    public const string PreferenceKey = "RenderOutputDirectory";

    /// <summary>
    /// Gate guards _resolved. Probes run while it is held, so concurrent callers wait instead of
    /// probing in parallel.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _resolved;

    /// <summary>返回已确认对 ffmpeg 可写的输出目录。</summary>
    public static string Resolve()
    {
        lock (Gate)
        {
            // 已确认可写的路径直接复用，不重新确认。
            if (_resolved is not null) return _resolved;

            var failures = new List<string>();
            foreach (var candidate in Candidates())
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                // A folder that cannot be created is recorded with its error, and the next
                // candidate is tried.
                try { Directory.CreateDirectory(candidate); }
                catch (Exception ex) { failures.Add(candidate + "（无法创建：" + ex.Message + "）"); continue; }

                if (CanFfmpegWrite(candidate))
                {
                    _resolved = candidate;
                    return candidate;
                }
                failures.Add(candidate);
            }

            throw new InvalidOperationException(
                "视频无法写入任何候选目录，渲染已中止。\n\n" +
                "最常见原因是安全软件拦截了 ffmpeg.exe 写文件（Windows「受控文件夹访问」、" +
                "火绒/360 的文档保护等）。\n" +
                "处理办法（任选其一）：\n" +
                "  1. 把程序目录下的 ffmpeg\\ffmpeg.exe 加入安全软件信任/白名单；\n" +
                "  2. 在设置里指定一个可写的输出目录（偏好键 RenderOutputDirectory）。\n\n" +
                "已尝试：" + string.Join(" | ", failures));
        }
    }

    /// <summary>清空缓存（设置改变输出目录后调用）。</summary>
    public static void Reset()
    {
        lock (Gate) _resolved = null;
    }

    private static IEnumerable<string> Candidates()
    {
        string custom = string.Empty;
        // If reading preferences fails, the custom entry stays empty, and Resolve skips blank
        // candidates.
        try { custom = Preferences.Get(PreferenceKey, string.Empty); }
        catch { /* 偏好读取失败不影响主流程 */ }
        yield return custom;
        yield return FileSystem.CacheDirectory;                                                       // 应用缓存目录
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PelbeTro");
        yield return Path.Combine(AppContext.BaseDirectory, "output");
        yield return Path.Combine(Path.GetTempPath(), "PelbeTro");
    }

    /// <summary>真实探针：用 ffmpeg 建一个极小的黑屏视频，确认写入与编码都能通过。</summary>
    private static bool CanFfmpegWrite(string directory)
    {
        var ffmpeg = FfmpegLocator.FindFfmpeg();
        if (string.IsNullOrWhiteSpace(ffmpeg)) return false;

        // A random name keeps probes from colliding with each other or with existing files. The
        // finally block deletes the file whether or not the probe passed.
        var probeFile = Path.Combine(directory, ".probe_" + Guid.NewGuid().ToString("N") + ".mp4");
        try
        {
            // ArgumentList passes each token separately, so folders with spaces need no quoting.
            // The probe encodes 0.1 s of 32×32 black through libx264.
            using var probe = new Process
            {
                StartInfo = new ProcessStartInfo(ffmpeg)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardError = true, RedirectStandardOutput = true,
                    ArgumentList =
                    {
                        "-hide_banner", "-loglevel", "error", "-y",
                        "-f", "lavfi", "-i", "color=c=black:s=32x32:d=0.1",
                        "-c:v", "libx264", probeFile,
                    },
                },
            };
            if (!probe.Start()) return false;
            // A probe running past 8,000 ms is killed and counts as a failure.
            if (!probe.WaitForExit(8000)) { try { probe.Kill(true); } catch { } return false; }
            // To pass, ffmpeg must exit with code zero and the file must exist on disk.
            return probe.ExitCode == 0 && File.Exists(probeFile);
        }
        catch { return false; }
        finally
        {
            try { if (File.Exists(probeFile)) File.Delete(probeFile); } catch { }
        }
    }
}
