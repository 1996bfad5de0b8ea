using System.Threading.Tasks;

namespace PelbeTro.Service.Audio;

/// <summary>文字转语音服务接口（TTS）</summary>
public interface ITtsService
{
    /// <summary>判定该 TTS 后端是否可用（如 SAPI 在 iOS/Android 上不可用）</summary>
    bool IsAvailable { get; }

    /// <summary>确保 TTS 已初始化（如在 Android 上等待系统 TTS ready）</summary>
    /// <returns>true 如用系统 TTS 初始化成功；false 则应走 fallback</returns>
    Task<bool> EnsureReadyAsync();

    /// <summary>合成语音并保存为 WAV；返回实际保存路径；失败时返回空字符串</summary>
    Task<string?> SynthesizeToWavAsync(string text, string? outputPath);
}
