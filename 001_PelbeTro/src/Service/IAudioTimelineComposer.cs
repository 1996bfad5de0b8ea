using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelbeTro.Service;

/// <summary>时间轴音频合成与 BGM 混音</summary>
public interface IAudioTimelineComposer
{
    /// <summary>按语音片段时间点合成整条时间轴音频，返回输出文件路径</summary>
    Task<string> ComposeTimelineAudioAsync(List<VoiceCue> cues, int totalDurationMs = 31000);

    /// <summary>把语音时间轴与 BGM 按增益混音，返回输出文件路径</summary>
    Task<string> MixVoiceAndBgmAsync(string voiceTimelinePath, string bgmPath, int totalDurationMs = 31000, float bgmGain = 0.35f, float voiceGain = 1f);
}
