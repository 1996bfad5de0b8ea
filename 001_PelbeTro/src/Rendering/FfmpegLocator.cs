/*
 * Finds the ffmpeg executable: first ffmpeg\ffmpeg.exe (ffmpeg/ffmpeg elsewhere) next to the
 * program, then the PATH. Returns null when neither has it.
 */
using System.IO;

namespace PelbeTro.Rendering;

/// <summary>定位 ffmpeg：程序目录 ffmpeg\ffmpeg.exe 优先，其次 PATH。</summary>
public static class FfmpegLocator
{
    public static string? FindFfmpeg()
    {
        var exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

        var local = Path.Combine(AppContext.BaseDirectory, "ffmpeg", exe);
        if (File.Exists(local)) return local;

        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir.Trim('"'), exe);
                if (File.Exists(candidate)) return candidate;
            }
            catch { /* PATH 里的非法目录跳过 */ }
        }
        return null;
    }
}
