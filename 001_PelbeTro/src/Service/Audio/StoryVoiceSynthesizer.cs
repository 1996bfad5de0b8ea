/*
 * Produces one WAV narration file per scene by trying up to three engines in order and returning
 * the first path that comes back non-empty, or null when the text is blank or every engine fails.
 * The voice id is resolved once through StoryVoiceCatalog, and each engine writes to its own
 * prefixed file name built from one shared stamp, so an attempt that fails never collides with the
 * next one.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelbeTro.Service.Audio;

/// <summary>
/// 故事旁白语音合成总控：按音色选择在线 AI 语音、OneCore(本机音色) 或 SAPI(系统中文音色)，
/// 每段输出一个 WAV 文件。
/// </summary>
public static class StoryVoiceSynthesizer
{
    /// <summary>
    /// 合成单段旁白。按音色选择音源：
    /// 在线 AI 语音(AiVoice) → 本机 OneCore → 系统 SAPI 中文音色 兜底。
    /// </summary>
    public static async Task<string?> SynthesizeAsync(
        string text, string voiceId, string outputDir, int sceneIndex = 0,
        Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        Directory.CreateDirectory(outputDir);

        var voice = StoryVoiceCatalog.Get(voiceId);
        // The stamp joins clock time to the millisecond with the scene index, so 14:03:07.125 for
        // scene 3 gives 140307125_3, and two scenes rendered in the same millisecond still get
        // distinct names.
        var stamp = $"{DateTime.Now:HHmmssfff}_{sceneIndex}";

        // 1) 在线 AI 语音
        if (!string.IsNullOrWhiteSpace(voice.AiVoice))
        {
            var aiOut = Path.Combine(outputDir, "ai_" + stamp + ".wav");
            var aiFile = await QwenTtsService.Instance.SynthesizeToWavAsync(
                text, voice.AiVoice, aiOut, log).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(aiFile)) return aiFile;
            log?.Invoke("在线 AI 语音不可用，本段改用本机音色");
        }

        // 2) OneCore（本机音色）
        var oneOut = Path.Combine(outputDir, "onecore_" + stamp + ".wav");
        var oneFile = await OneCoreTtsService.Instance.SynthesizeToWavAsync(text, voice, oneOut, log).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(oneFile)) return oneFile;

        // 3) SAPI 兜底（系统中文音色）
        await WindowsTtsService.Instance.EnsureReadyAsync().ConfigureAwait(false);
        // If the SAPI engine could not be created, null is returned and synthesis is not
        // attempted.
        if (!WindowsTtsService.Instance.IsAvailable) return null;
        var sapiOut = Path.Combine(outputDir, "sapi_" + stamp + ".wav");
        return await WindowsTtsService.Instance.SynthesizeToWavAsync(text, sapiOut).ConfigureAwait(false);
    }
}
