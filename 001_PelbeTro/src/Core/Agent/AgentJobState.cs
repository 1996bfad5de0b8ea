/*
 * Turns a job spec into the shared settings that rendering and publishing read, and clears the
 * previous video's state before a new job starts. ApplyToPreferences writes the chart type,
 * titles, classification and a serialized publish configuration into Preferences.
 * ClearPreviousVideo deletes the old data set and its fetch tasks unless the same failed or
 * cancelled instruction is being run again. It then resets the preference keys, in-memory chart
 * data and video parameters, and deletes cached render files. Every clearing step swallows its
 * exceptions.
 */
using System.IO;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using PelbeTro.Models;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.TimeSeries;

namespace PelbeTro.Core.Agent;

/// <summary>
/// 把 Agent 的拆解规格写成渲染器/合成所依赖的全局状态（Preferences + Appsetting）。
/// Agent 只是"自动设置"它们，曲线/图表/语音/子标题全走项目原有逻辑。
/// </summary>
public static class AgentJobState
{
    /// <summary>
    /// A blank chart type is stored as race. The main title falls back from the spec Title to the
    /// dataset MainTitle and then to the spec Topic.
    /// </summary>
    public static void ApplyToPreferences(JobSpec spec, TimeSeriesDataset? dataset)
    {
        // A null spec returns before any preference is written.
        if (spec is null) return;

        // 图表类型 → 渲染器读取
        Preferences.Set("SwitchChartTypeVal", string.IsNullOrWhiteSpace(spec.ChartType) ? "race" : spec.ChartType);

        // 主/副标题：规格优先，其次数据集，最后回落到主题/来源
        var main = !string.IsNullOrWhiteSpace(spec.Title) ? spec.Title
            : (!string.IsNullOrWhiteSpace(dataset?.MainTitle) ? dataset!.MainTitle! : spec.Topic);
        // For example, with a blank spec Unit and a dataset Unit of kt, the first subtitle is kt.
        // With no dataset it is empty.
        var sub1 = !string.IsNullOrWhiteSpace(spec.Unit) ? spec.Unit : (dataset?.Unit ?? string.Empty);
        // The second subtitle prefers the dataset SubTitle2, then the dataset Source, then the
        // spec Source.
        var sub2 = !string.IsNullOrWhiteSpace(dataset?.SubTitle2) ? dataset!.SubTitle2!
            : (!string.IsNullOrWhiteSpace(dataset?.Source) ? dataset!.Source! : (spec.Source ?? string.Empty));

        Preferences.Set("IsAIContentSource", "true");   // 让渲染器走 AIMainTitle/AISubTitle 口径
        Preferences.Set("IsDatafromAI", "True");        // 曲线口径：AI 数据
        Preferences.Set("AIMainTitle", main ?? string.Empty);
        Preferences.Set("AISubTitle1", sub1 ?? string.Empty);
        Preferences.Set("AISubTitle2", sub2 ?? string.Empty);

        // 分类 ID 落库
        if (spec.ClassifyId > 0)
        {
            // With a ClassifyId of zero or less these two keys are not written. After
            // ClearVideoState they stay absent, while ConfirmVideoSet still records that TypeId.
            Preferences.Set("AIClassifyId", spec.ClassifyId.ToString());
            Preferences.Set("AIClassifyTitle", spec.ClassifyTitle ?? string.Empty);
        }

        // 视频发布配置（创建出来的视频要能发布：入队时已带完整元数据）
        Preferences.Set("ConfirmVideoSet", JsonConvert.SerializeObject(new VideoSetModel
        {
            TypeId = spec.ClassifyId,
            TypeName = spec.ClassifyTitle,
            MainTitle = main ?? string.Empty,
            SubTitle1 = sub1 ?? string.Empty,
            SubTitle2 = sub2 ?? string.Empty,
            VideoDescription = spec.Topic,
            SelectedClassify = spec.ClassifyTitle,
            IsQuotevOpen = false,
        }));
    }

    /// <summary>
    /// 仅创建新视频任务时调用：确认“生成视频”后，清掉上一条明确不再需要的视频状态。
    /// <para>
    /// 范围严格限制在"上一条视频"的 AI 材料 & 视频级参数。绝不碰：
    /// 语音（VoiceVideoMappingStore / 语音原文 Preference）、
    /// 发布任务与视频缓存（PublishTaskStore.ClearCommittedVideoCacheAsync）、
    /// TTS 音色（TtsPipeline.DefaultVoice）、以及数据库里的历史数据（不删 ts_* 行）。
    /// 因此清理后，重新跑发布队列仍能重生成视频。
    /// </para>
    /// </summary>
    public static void ClearPreviousVideo(AgentJob? previousJob, string nextInstruction)
    {
        try
        {
            // Example: a Failed job with the instruction " sales " and a DatasetId, followed by
            // the next instruction "sales", matches after trimming, so its data set is kept. A
            // Done job, a missing DatasetId or differently cased text means no reuse.
            var reuseCurrent = previousJob is not null
                && (previousJob.Status is AgentJobStatus.Failed or AgentJobStatus.Cancelled)
                && !string.IsNullOrWhiteSpace(previousJob.DatasetId)
                && string.Equals((previousJob.Instruction ?? string.Empty).Trim(), (nextInstruction ?? string.Empty).Trim(), StringComparison.Ordinal);

            // Queue 单一 id 模型：旧任务的数据集是旧视频专属 → 生成新视频时清掉，避免历史数据累积
            // （语音/发布任务/视频缓存/音色不动，重新跑发布仍能重生成。）
            if (previousJob is not null && !string.IsNullOrWhiteSpace(previousJob.DatasetId) && !reuseCurrent)
            {
                // The id is blanked on the previous job object so it no longer points at a deleted
                // data set. The job is not saved here.
                DeleteDatasetAndTasks(previousJob.DatasetId);
                previousJob.DatasetId = string.Empty;
            }
            if (!reuseCurrent) TimeSeriesStore.SetCurrentDatasetId(null);

            // These calls run even when previousJob is null. A first job therefore also starts
            // from default video parameters and an empty render cache.
            ClearVideoState();
            PurgeRenderIntermediates();
        }
        catch (Exception) { }  // 清理失败不阻塞
    }

    /// <summary>删除一条视频记录关联的 dataset + 它名下全部抓取任务（语音/发布任务另算，不动）。</summary>
    private static void DeleteDatasetAndTasks(string datasetId)
    {
        // ToList collects the tasks with an exactly matching data set id before any deletion
        // starts. The data set itself is removed last.
        foreach (var t in TimeSeriesStore.ListTasks().Where(t => string.Equals(t.DatasetId, datasetId, StringComparison.Ordinal)).ToList())
            TimeSeriesStore.DeleteTask(t.Id);
        TimeSeriesStore.DeleteDataset(datasetId);
    }

    /// <summary>删上一条视频临时文件：frame_render_*.mp4 / voice_timeline_*.wav / mixed_*.wav（保音色/语音/发布缓存）。</summary>
    private static void PurgeRenderIntermediates()
    {
        try
        {
            // This is the MAUI Essentials app cache folder. If it does not exist there is nothing
            // to delete.
            var cache = FileSystem.CacheDirectory;
            if (!Directory.Exists(cache)) return;
            foreach (var pattern in new[] { "frame_render_*.mp4", "voice_timeline_*.wav", "mixed_*.wav" })
            {
                foreach (var f in Directory.EnumerateFiles(cache, pattern))
                {
                    // Each delete has its own catch, so a locked file is skipped and the remaining
                    // files are still removed.
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// This list must cover every key that ApplyToPreferences writes. A key written there but
    /// missing here would carry into the next video.
    /// </summary>
    private static readonly string[] PerVideoPreferenceKeys =
        [
            "SwitchChartTypeVal", // 图表类型
            "IsAIContentSource",  // 内容来源标记
            "IsDatafromAI",       // 曲线口径
            "AIMainTitle", "AISubTitle1", "AISubTitle2",
            "AIClassifyId", "AIClassifyTitle",
            // 发布弹窗 / 发布配置的残留，删除后强制以本视频为准，避免误用上一条的分类
            "SelectVideoClassify",
            "ConfirmVideoSet",
        ];

    /// <summary>
    /// 清空上一条视频的全部视频材料 & 参数（保留语音、发布任务/缓存、TTS 设置与数据库历史）。
    /// 图表类型会在 ApplyToPreferences 阶段按新视频重新写入，
    /// 所以这里连 SwitchChartTypeVal 一起列入（避免短暂的旧值干扰）。
    /// </summary>
    public static void ClearVideoState()
    {
        // All steps share one try block, so an exception in an early step skips the later resets,
        // including the preference removal and the video parameters.
        try
        {
            // 1) 图表/工程内存 AI 数据（只清这一份 dataset id 指向；历史 ts_* 行保留）
            TimeSeriesStore.SetCurrentDatasetId(null);
            // SeriesData gets a fresh empty instance and the local chart store is emptied, so the
            // next render starts with no series from the previous video.
            Appsetting.SeriesData = new();
            LocalChartDataStore.Clear();
            // 2) 由 ApplyToPreferences 写的口径
            foreach (var k in PerVideoPreferenceKeys) Preferences.Remove(k);
            // 3) 视频级参数（时长/码率）+ 音频时长归零 —— UI「视频参数」由此恢复默认
            Appsetting.VideoDurationSeconds = Appsetting.NormalVideoDurationSeconds;
            Appsetting.VideoBitRate = Appsetting.NormalVideoBitRate;
            // The audio duration is reset to zero until a new audio track sets it.
            Appsetting.VideoAudioDurationMs = 0;
        }
        catch (Exception) { }
    }
}
