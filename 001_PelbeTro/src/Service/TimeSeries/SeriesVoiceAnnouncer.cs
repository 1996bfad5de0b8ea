/*
 * Produces and tracks spoken per-year announcement clips for the series whose style requests
 * voice. It obtains the platform text-to-speech service once through DependencyService and caches
 * it. For each voiced series and each year where that series has a point, EnsureClipsAsync reuses
 * an existing non-empty WAV at a fixed per-series, per-year path, or fills the text template and
 * synthesizes a new file. It records the path in the style's VoiceClips and persists the dataset
 * through TimeSeriesStore. InvalidateClips deletes a series' files and list, so the next
 * EnsureClipsAsync run synthesizes them again.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.Audio;
using PelbeTro.Service.VideoRender;

namespace PelbeTro.Service.TimeSeries;

/// <summary>静态播报门面：
/// 自行解析 TTS 服务、维护「每序列 × 每年」WAV 缓存、口播文本模板代入。
/// 导出前对开启播报的序列按年合成语音文件并登记到清单。</summary>
public static class SeriesVoiceAnnouncer
{
    /// <summary>
    /// Set only after a non-null resolution; a null result or a failed lookup is retried on the
    /// next call.
    /// </summary>
    private static ITtsService _cachedService;

    /// <summary>解析本平台 TTS 服务（经 <see cref="DependencyService"/> 取全局实例并缓存）。
    /// 解析失败时返回 null。</summary>
    public static ITtsService ResolveService()
    {
        if (_cachedService != null)
        {
            return _cachedService;
        }

        try
        {
            _cachedService = DependencyService.Get<ITtsService>(DependencyFetchTarget.GlobalInstance);
        }
        catch (Exception)
        {
            // 服务未注册 → 视为不可用而非抛出
            return null;
        }

        return _cachedService;
    }

    /// <summary>本机 TTS 是否可合成。</summary>
    public static bool IsAvailable => ResolveService()?.IsAvailable ?? false;

    /// <summary>异步探针版：含首次就绪探测。探测失败 → false。</summary>
    public static async Task<bool> IsAvailableAsync()
    {
        ITtsService tts = ResolveService();

        if (tts == null)
        {
            return false;
        }

        try
        {
            // Readiness is probed on every call rather than cached; any exception during the probe
            // counts as unavailable.
            return await tts.EnsureReadyAsync().ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>导出前对每个开启播报的序列按年准备分段 WAV。已有非空文件直接复用，
    /// 否则按模板生成文本并合成。返回本次实际合成的条数。</summary>
    public static async Task<int> EnsureClipsAsync(
        TimeSeriesDataset dataset,
        IProgress<string> progress = null,
        CancellationToken cancellationToken = default)
    {
        if (dataset == null)
        {
            return 0;
        }

        ITtsService tts = ResolveService();

        // When the service is missing or not ready, nothing is synthesized, no file is touched and
        // the dataset is not saved.
        if (tts == null || !await tts.EnsureReadyAsync().ConfigureAwait(false))
        {
            return 0;
        }

        var targets = dataset.Styles.Where(s => s.HasVoice).ToList();

        if (targets.Count == 0)
        {
            return 0;
        }

        int generated = 0;
        string dir = VoiceDirectory(dataset.Id);

        foreach (SeriesStyleOverride style in targets)
        {
            foreach (TimeSeriesFrame frame in dataset.Frames.OrderBy(f => f.Year))
            {
                // Cancellation throws before the final cleanup and save, so only the entries saved
                // every third synthesis survive an aborted run.
                cancellationToken.ThrowIfCancellationRequested();

                // Points are matched by the exact raw series name (ordinal), not by any normalized
                // form, so a name spelled differently in a frame gets no clip for that year.
                TimeSeriesPoint point = frame.Items
                    .FirstOrDefault(i => string.Equals(
                        i.Name, style.SeriesName, StringComparison.Ordinal));

                if (point == null)
                {
                    continue; // 该年缺序列 → 跳过，该年静默
                }

                // The path depends only on series name and year, so a changed template or value
                // still reuses the old file until InvalidateClips removes it.
                string file = Path.Combine(
                    dir, $"{SafeName(style.SeriesName)}_{NameKey(style.SeriesName)}_{frame.Year}.wav");

                VoiceClipRef exist = style.VoiceClips.FirstOrDefault(
                    c => c.Year == frame.Year);

                // 已有非空文件 → 复用并登记
                if (File.Exists(file) && new FileInfo(file).Length > 0)
                {
                    // An existing file is registered or re-pointed but not counted in the returned
                    // total, which reports new syntheses only.
                    if (exist == null)
                    {
                        style.VoiceClips.Add(new VoiceClipRef { Year = frame.Year, Path = file });
                    }
                    else
                    {
                        exist.Path = file;
                    }

                    continue;
                }

                string text = BuildAnnouncement(
                    style.VoiceText, style.SeriesName, frame.Year, point.Value, dataset.Unit);

                progress?.Report($"正在合成语音：{text}");

                string synthed = await tts.SynthesizeToWavAsync(text, file).ConfigureAwait(false);

                // A blank result is taken as a failed synthesis: the year stays silent and nothing
                // is registered or counted.
                if (string.IsNullOrWhiteSpace(synthed))
                {
                    continue;
                }

                if (exist == null)
                {
                    style.VoiceClips.Add(new VoiceClipRef { Year = frame.Year, Path = synthed });
                }
                else
                {
                    exist.Path = synthed;
                }

                generated++;

                // 增量持久化：每合成 3 条写盘一次，中途中断不丢已登记的清单条目
                if (generated % 3 == 0)
                {
                    // Saves after the 3rd, 6th, 9th and later syntheses.
                    TimeSeriesStore.SaveDataset(dataset);
                    progress?.Report($"已合成 {generated} 条播报…");
                }
            }
        }

        // 清理指向已不存在文件的 Clip
        foreach (SeriesStyleOverride style in targets)
        {
            // Drops entries whose file is gone, including clips registered earlier that were not
            // recreated in this run.
            style.VoiceClips.RemoveAll(c => !File.Exists(c.Path));
        }

        TimeSeriesStore.SaveDataset(dataset);
        progress?.Report(generated > 0 ? $"语音合成完成（新增 {generated} 条）" : "语音已就绪");
        return generated;
    }

    /// <summary>删除某序列已生成的语音文件并清空清单（便于重建）。</summary>
    public static void InvalidateClips(SeriesStyleOverride style)
    {
        if (style == null)
        {
            return;
        }

        // Each delete failure is swallowed individually, so the remaining files are still
        // attempted and the list is always cleared.
        foreach (VoiceClipRef clip in style.VoiceClips)
        {
            try
            {
                if (File.Exists(clip.Path))
                {
                    File.Delete(clip.Path);
                }
            }
            catch (Exception)
            {
                // 文件占用/IO 失败时不阻断清空本身
            }
        }

        style.VoiceClips.Clear();
    }

    #region 无序

    /// <summary>用模板代入序列名、年份、数值与单位生成播报文本；模板为空时使用默认模板。
    /// <paramref name="unit"/> 传数据集级单位。</summary>
    public static string BuildAnnouncement(
        string template, string name, int year, double value, string unit)
    {
        string safe = string.IsNullOrWhiteSpace(template)
            ? "{year}年，{name}{value}{unit}" : template;

        var sb = new System.Text.StringBuilder(safe);

        // Placeholders are replaced in this order and each replacement scans the whole text, so a
        // name containing literal "{year}" or "{unit}" would itself be substituted by the later
        // steps.
        sb.Replace("{name}", name ?? string.Empty);
        sb.Replace("{year}", year.ToString());
        // The value text comes from the same formatter the chart renderer uses, so the spoken
        // number matches the number shown on screen.
        sb.Replace("{value}", ChartFrameRenderer.FormatValue(value));
        sb.Replace("{unit}", unit ?? string.Empty);

        return sb.ToString();
    }

    private static string VoiceDirectory(string datasetId)
    {
        // Each dataset gets its own folder under the app data directory, keyed by the dataset id;
        // the folder is created on first use.
        string dir = Path.Combine(
            FileSystem.AppDataDirectory, "TimeSeries", "voice", datasetId);

        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        return dir;
    }

    private static string SafeName(string raw)
    {
        // Example: "A/B" becomes "A_B" because '/' is an invalid file-name character; names longer
        // than 20 characters keep only their first 20.
        string name = string.IsNullOrWhiteSpace(raw) ? "series" : raw.Trim();

        foreach (char ch in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(ch, '_');
        }

        return name.Length > 20 ? name[..20] : name;
    }

    private static string NameKey(string raw)
    {
        // Stable digest of the full raw name, so distinct names never share a file.
        byte[] hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw ?? string.Empty));
        return Convert.ToHexString(hash)[..16];
    }

    private const string Tag = "[Voice]";
    #endregion
}
