/*
 * Streams rendered SkiaSharp frames as raw BGRA bytes into an external ffmpeg process over its
 * standard input, producing an H.264 MP4 with a fixed GOP and bitrate caps. The constructor
 * launches ffmpeg at once, so a missing executable fails before any frame is written. EncodeFrame
 * pushes one frame per call, Finish closes the pipe and waits for ffmpeg to exit, and Dispose
 * kills a process that was never finished. A rolling buffer of the last stderr lines, filled by a
 * background reader, is shared by Finish and the pipe-write path to explain failures.
 */
using System.Diagnostics;
using System.IO;
using SkiaSharp;
using PelbeTro.Service.VideoRender;

namespace PelbeTro.Rendering;

/// <summary>
/// 把 SKBitmap 帧序列用 ffmpeg 编码成 H.264 mp4（原始 BGRA 帧经 stdin 管道送入 ffmpeg）。
/// 使用方式：
///   using var enc = new FfmpegVideoEncoder(outputPath, 1080, 1920, 30, 2_500_000, 2);
///   foreach (var f in frames) enc.EncodeFrame(f.Bitmap, f.Index);
///   enc.Finish();
/// </summary>
public sealed class FfmpegVideoEncoder : IVideoFrameEncoder
{
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly int _bitRate;
    private readonly int _keyFrameIntervalSeconds;
    /// <summary>
    /// Both stay null until StartFfmpeg succeeds and are nulled again by Dispose; EncodeFrame
    /// silently drops frames while _stdin is null.
    /// </summary>
    private Process? _process;
    private Stream? _stdin;
    /// <summary>
    /// _finished makes Finish run once; _disposed makes Dispose run once and turns later
    /// EncodeFrame and Finish calls into no-ops.
    /// </summary>
    private bool _finished;
    private bool _disposed;
    public string OutputPath { get; }
    /// <summary>实际编码尺寸。</summary>
    public int ActualWidth { get; private set; }
    public int ActualHeight { get; private set; }
    public int ActualFps { get; private set; }
    /// <summary>ffmpeg 日志的最近错误（Finish 抛异常时用来描述原因）。</summary>
    public string? LastError { get; private set; }

    public FfmpegVideoEncoder(string outputPath, int width, int height, int fps, int bitRate,
                              int keyFrameIntervalSeconds)
    {
        OutputPath = outputPath;
        _width = width; _height = height; _fps = fps; _bitRate = bitRate;
        _keyFrameIntervalSeconds = keyFrameIntervalSeconds;
        ActualWidth = width; ActualHeight = height; ActualFps = fps;

        // A start-up failure is copied into LastError and rethrown unchanged.
        try { StartFfmpeg(); }
        catch (Exception ex) { LastError = ex.Message; throw; }
    }

    private void StartFfmpeg()
    {
        var ffmpeg = FfmpegLocator.FindFfmpeg()
                     ?? throw new InvalidOperationException("未找到 ffmpeg.exe（请放置于程序目录 ffmpeg\\ffmpeg.exe，或加入 PATH）");
        // GOP = 关键帧间隔秒数 × 帧率
        var keyInt = Math.Max(1, _keyFrameIntervalSeconds * _fps);

        var dir = Path.GetDirectoryName(OutputPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // With 2 s keyframes at 30 fps, keyInt is 60, so -g and -keyint_min are both 60 and the
        // GOP is fixed. A bitrate of 2,500,000 yields maxrate 3,375,000 and bufsize 5,000,000. The
        // arguments form one string, so the output path is quoted by hand.
        var args =
            $"-hide_banner -loglevel error -y " +
            $"-f rawvideo -pix_fmt bgra -s {_width}x{_height} -r {_fps} -i pipe:0 " +
            $"-an -c:v libx264 -preset fast " +
            $"-profile:v high -level 4.2 " +
            $"-pix_fmt yuv420p " +                                  // 兼容性优先
            $"-color_range 2 -colorspace smpte170m -color_trc smpte170m -color_primaries smpte170m " +
            $"-g {keyInt} -keyint_min {keyInt} " +
            $"-b:v {_bitRate} -maxrate {(long)(_bitRate * 1.35)} -bufsize {_bitRate * 2L} " +
            // AIGC 隐式标识元数据
            AigcImplicitMetadata.FfmpegMetadataArgs(null) +
            $"-movflags +faststart " +                              // 进素材库/文件流时直接播放
            $"\"{OutputPath}\"";

        var psi = new ProcessStartInfo(ffmpeg, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };

        _process = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg 进程启动失败");
        _stdin = _process.StandardInput.BaseStream;

        // 异步读 stderr 防止管道塞死
        var errBuffer = new List<string>();
        _process.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            // Only the newest 20 non-blank lines are kept. The lock is needed because this handler
            // runs on another thread while Finish or DescribeFfmpegFailure read the list.
            lock (errBuffer) { errBuffer.Add(e.Data); if (errBuffer.Count > 20) errBuffer.RemoveAt(0); }
        };
        _process.BeginErrorReadLine();
        _errorBuffer = errBuffer;
    }

    private List<string>? _errorBuffer;

    /// <summary>把一帧 SKBitmap 写入 ffmpeg 的 stdin。帧的尺寸必须与启动参数一致。</summary>
    public void EncodeFrame(SKBitmap frame, int frameIndex)
    {
        if (_stdin is null || _disposed) return;
        // 帧尺寸必须匹配 ffmpeg 启动参数（-s WxH），不匹配时写入会得到
        // Broken pipe 或花屏。调用方应保证渲染尺寸与 ActualWidth/ActualHeight 一致。
        if (frame.Width != ActualWidth || frame.Height != ActualHeight)
            throw new InvalidOperationException(
                $"帧尺寸不匹配: {frame.Width}x{frame.Height} != {ActualWidth}x{ActualHeight}");
        // At width 1080 a tight row is 4,320 bytes, so a 1080×1920 frame is one 8,294,400-byte
        // write. ffmpeg splits the stream into frames purely by this size, so a short write would
        // shift every later frame.
        var rowBytes = ActualWidth * 4; // BGRA
        unsafe
        {
            var pixelsPtr = frame.GetPixels();
            if (frame.RowBytes == rowBytes)
            {
                // 紧凑布局（标准情况）——直接整块写入
                var span = new ReadOnlySpan<byte>(pixelsPtr.ToPointer(), rowBytes * ActualHeight);
                WriteOrThrow(span);
                return;
            }
            // 非紧凑（行尾有填充字节） —— 逐行喂
            var row = new byte[rowBytes];
            var src = (byte*)pixelsPtr.ToPointer();
            for (int y = 0; y < ActualHeight; y++)
            {
                // A padded row is copied into the reused buffer without its trailing padding bytes
                // and then written.
                fixed (byte* dst = row) Buffer.MemoryCopy(src + (long)y * frame.RowBytes, dst, rowBytes, rowBytes);
                WriteOrThrow(new ReadOnlySpan<byte>(row, 0, rowBytes));
            }
        }
    }

    public void Finish()
    {
        if (_finished || _disposed) return;
        _finished = true;

        // Closing stdin is ffmpeg's end-of-input signal; without it the wait below would run until
        // the timeout.
        try { _stdin?.Flush(); _stdin?.Close(); } catch { }

        // Waits up to 120,000 ms; on timeout the whole process tree is killed and a
        // TimeoutException is thrown.
        if (_process is not null && !_process.WaitForExit(120000))
        {
            try { _process.Kill(true); } catch { }
            throw new TimeoutException("ffmpeg 编码超时（2 分钟未完成收尾）");
        }

        // A nonzero exit code becomes LastError, with the buffered stderr lines joined by
        // newlines.
        if (_process is not null && _process.ExitCode != 0)
        {
            var stderr = "";
            if (_errorBuffer is not null) lock (_errorBuffer) stderr = string.Join("\n", _errorBuffer);
            LastError = $"ffmpeg 退出码 {_process.ExitCode}: {stderr}";
            throw new InvalidOperationException($"视频编码失败：{LastError}");
        }
    }

    /// 管道写入失败时把 ffmpeg 进程反馈的真实原因补进异常。Broken pipe 的根因几乎总是
    /// ffmpeg 启动即崩（参数非法）——之前直接向上层透传裸 IOException，只能看到“管道
    /// 已结束”，定位不到 ffmpeg 究竟为什么退出。这里把退出码 + 末尾几行 stderr 带出去。
    private void WriteOrThrow(ReadOnlySpan<byte> buffer)
    {
        try { _stdin!.Write(buffer); }
        catch (IOException ex)
        {
            throw new IOException("ffmpeg 编码中断：" + DescribeFfmpegFailure(), ex);
        }
    }

    /// <summary>
    /// Produces text such as "exit=1 line1 | line2"; the code stays -1 while ffmpeg is still
    /// running or cannot be queried.
    /// </summary>
    private string DescribeFfmpegFailure()
    {
        var stderr = new List<string>();
        if (_errorBuffer is not null) lock (_errorBuffer) stderr.AddRange(_errorBuffer);
        int code = -1;
        try { if (_process is not null && _process.HasExited) code = _process.ExitCode; } catch { }
        var tail = string.Join(" | ", stderr);
        if (string.IsNullOrWhiteSpace(tail)) tail = "（ffmpeg 未输出错误信息）";
        return $"exit={code} {tail}";
    }

    /// <summary>
    /// Called without Finish, it closes the pipe and kills the process tree without waiting for the
    /// encode to complete.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (!_finished && _stdin is not null) _stdin.Close();
        }
        catch { }
        try
        {
            if (_process is not null && !_process.HasExited) _process.Kill(true);
        }
        catch { }
        try { _process?.Dispose(); } catch { }
        _process = null; _stdin = null;
    }
}
