/*
 * Per-series overrides for colour, highlight and narration, with narration files keyed by year so
 * that a lookup returns the clip for the frame being shown. Instances are kept in
 * TimeSeriesDataset.Styles and found there by series name.
 */
using System.Collections.Generic;
using System.Linq;

namespace PelbeTro.Models.TimeSeries;

/// <summary>
/// 某条数据项在某一年的语音资源引用。
/// </summary>
public sealed class VoiceClipRef
{
    /// <summary>
    /// 对应的年份。
    /// </summary>
    public int Year { get; set; }

    /// <summary>
    /// 语音文件路径或 URL。
    /// </summary>
    public string Path { get; set; } = string.Empty;
}

/// <summary>
/// 数据项样式覆盖。
/// 用户可以只给某个数据项设置局部播放高亮、选择模式高亮，或播放自定义语音；
/// 未设置的数据项继续使用年份级和默认级资源。
/// </summary>
public sealed class SeriesStyleOverride
{
    /// <summary>
    /// 需要覆盖样式的数据项名称。
    /// </summary>
    public string SeriesName { get; set; } = string.Empty;

    /// <summary>
    /// 局部颜色覆盖，格式：#FF818D9B。
    /// 为空表示沿用当前年份级或默认级逻辑。
    /// </summary>
    public string ColorHex { get; set; } = string.Empty;

    /// <summary>
    /// 局部高亮覆盖。
    /// false 表示清除局部高亮；是否最终高亮仍会服从播放/选择模式的通用策略。
    /// </summary>
    public bool Highlight { get; set; }

    /// <summary>
    /// 局部语音文案覆盖。
    /// </summary>
    public string VoiceText { get; set; } = string.Empty;

    /// <summary>
    /// 局部语音文件列表，按年份优先，避免切换年份后文件不对应。
    /// </summary>
    public List<VoiceClipRef> VoiceClips { get; set; } = new();

    /// <summary>
    /// HasVoice tests only VoiceText, so an override that has clip files but blank text reports no
    /// voice. PathOf takes the first clip whose Year matches, so any later clip for the same year
    /// is never returned.
    /// </summary>
    public bool HasVoice => !string.IsNullOrWhiteSpace(VoiceText);

    /// <summary>
    /// 返回指定年份的语音路径；缺省返回空串（调用方应回退到默认资源）。
    /// </summary>
    public string PathOf(int year) =>
        VoiceClips.FirstOrDefault(c => c.Year == year)?.Path ?? string.Empty;
}
