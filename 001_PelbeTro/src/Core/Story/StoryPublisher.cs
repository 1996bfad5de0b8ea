/*
 * Publishes a finished video in three remote steps that must run in order: upload a cover image,
 * upload the video, then release a post that references both returned URLs. Inputs are validated
 * first, and a blank title or source gets a default. The cover is either a caller-supplied image
 * or a frame pulled from the video through FfmpegMuxer into a temp folder. Ordinary failures come
 * back as a Result with Ok false, while cancellation between steps throws
 * OperationCanceledException.
 */
using System;
using System.IO;
using System.Threading;
using PelbeTro.Models;
using PelbeTro.Rendering;
using PelbeTro.Service.CreatVideo;

namespace PelbeTro.Core.Story;

/// <summary>把成片发布到糯包谷：上传封面 → 上传视频 → 发布作品。</summary>
public static class StoryPublisher
{
    /// <summary>
    /// Seconds into the video for the first frame attempt; if that frame fails, extraction retries
    /// at second 0.
    /// </summary>
    private const double CoverSecond = 1.2;   // 掠过片头帧，取一张有内容的画面当封面

    public static async System.Threading.Tasks.Task<Result> PublishAsync(
        string videoPath,
        string title,
        string description,
        string source,
        long typeId,
        string accessToken,
        string phone,
        Action<string>? log = null,
        CancellationToken cancellationToken = default,
        string? coverImagePath = null)
    {
        // These checks return before any upload, so nothing is sent without an existing file, a
        // token and a positive typeId.
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
            return new Result { Ok = false, Message = "成片文件不存在" };
        if (string.IsNullOrWhiteSpace(accessToken))
            return new Result { Ok = false, Message = "未登录，无法发布到糯包谷" };
        if (typeId <= 0)
            return new Result { Ok = false, Message = "请先选择发布分区" };
        if (string.IsNullOrWhiteSpace(title))
            title = "AI 分镜片";
        if (string.IsNullOrWhiteSpace(source))
            source = "糯包谷创作台";

        var uploader = new UploadVideo();

        string? localCover;
        // A supplied cover is used only if its file exists; otherwise the code falls through to
        // extraction instead of failing.
        if (!string.IsNullOrWhiteSpace(coverImagePath) && File.Exists(coverImagePath))
        {
            // 优先用调用方提供的封面图，不再另抽。
            localCover = coverImagePath;
            log?.Invoke("使用内容帧作为封面");
        }
        else
        {
            log?.Invoke("正在截取封面...");
            localCover = await ExtractCoverAsync(videoPath, cancellationToken).ConfigureAwait(false);
        }
        if (string.IsNullOrWhiteSpace(localCover))
            return new Result { Ok = false, Message = "封面截取失败（请确认 FFmpeg 可用）" };

        // Cancellation is checked only between steps. An upload that has started runs to
        // completion, because the uploader calls are not given the token.
        cancellationToken.ThrowIfCancellationRequested();
        log?.Invoke("正在上传封面...");
        var coverUrl = await uploader.UploadVideoCoverAsync(localCover, accessToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(coverUrl))
            return new Result { Ok = false, Message = "封面上传失败" };

        cancellationToken.ThrowIfCancellationRequested();
        log?.Invoke("正在上传视频（文件较大，可能需要几分钟）...");
        var uploadResult = await uploader.UploadVideotoServer(videoPath, accessToken).ConfigureAwait(false);
        if (uploadResult == null)
            return new Result { Ok = false, Message = "视频上传失败" };

        // 服务端返回的视频地址字段形状不稳定，向下兼容几种写法
        string? videoUrl = null;
        try
        {
            // The upload result is round-tripped through JSON so its URL can be looked up by path
            // whatever its type. Paths are tried in the order Data.Url, data.url, Data, data, and
            // the first one present wins. Any exception leaves videoUrl null, which leads to the
            // error result below.
            var root = Newtonsoft.Json.Linq.JObject.Parse(
                Newtonsoft.Json.JsonConvert.SerializeObject(uploadResult));
            videoUrl = root.SelectToken("Data.Url")?.ToString()
                       ?? root.SelectToken("data.url")?.ToString()
                       ?? root.SelectToken("Data")?.ToString()
                       ?? root.SelectToken("data")?.ToString();
        }
        catch
        {
        }

        if (string.IsNullOrWhiteSpace(videoUrl))
            return new Result { Ok = false, Message = "上传成功但没有拿到视频地址" };

        cancellationToken.ThrowIfCancellationRequested();
        log?.Invoke("正在发布到糯包谷...");
        var release = await uploader.ReleaseContent(
            coverUrl, description ?? string.Empty, source, phone ?? string.Empty,
            title, typeId, videoUrl, accessToken).ConfigureAwait(false);

        // Only Code 200 counts as success; a null release response also fails.
        if (release?.Code == 200)
        {
            log?.Invoke("发布成功");
            return new Result { Ok = true, Message = "发布成功", VideoUrl = videoUrl, CoverUrl = coverUrl };
        }

        // Both URLs are still returned on failure, because the cover and the video were already
        // uploaded.
        return new Result
        {
            Ok = false,
            Message = "发布失败：" + (string.IsNullOrWhiteSpace(release?.Msg) ? "未知错误" : release!.Msg),
            VideoUrl = videoUrl,
            CoverUrl = coverUrl
        };
    }

    /// <summary>
    /// Tries the frame at CoverSecond, then at second 0, and accepts a frame only if the PNG exists
    /// and is non-empty. Any exception returns null, which PublishAsync reports as a cover failure.
    /// </summary>
    private static async System.Threading.Tasks.Task<string?> ExtractCoverAsync(
        string videoPath, CancellationToken cancellationToken)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "PelbeTro", "story-cover");
            Directory.CreateDirectory(dir);
            // A local timestamp with millisecond resolution keeps file names from separate
            // publishes apart in the shared temp folder.
            var stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            var png = Path.Combine(dir, $"cover_{stamp}.png");

            if (await FfmpegMuxer.ExtractFrameAsync(videoPath, CoverSecond, png).ConfigureAwait(false)
                && File.Exists(png) && new FileInfo(png).Length > 0)
                return png;

            // 退回到第 0 秒再试一次
            var fallback = Path.Combine(dir, $"cover0_{stamp}.png");
            if (await FfmpegMuxer.ExtractFrameAsync(videoPath, 0, fallback).ConfigureAwait(false)
                && File.Exists(fallback) && new FileInfo(fallback).Length > 0)
                return fallback;

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Message is never null, and VideoUrl and CoverUrl stay null until their upload steps succeed.
    /// </summary>
    public sealed class Result
    {
        public bool Ok { get; init; }
        public string Message { get; init; } = string.Empty;
        public string? VideoUrl { get; init; }
        public string? CoverUrl { get; init; }
    }
}
