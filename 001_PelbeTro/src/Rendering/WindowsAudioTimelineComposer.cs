/*
 * Builds fixed-length 16 kHz mono WAV files. ComposeTimelineAudioAsync adds each decoded voice
 * clip into a silent float buffer at its start offset and scales the sum down if its peak exceeds
 * 0.85. MixVoiceAndBgmAsync takes that timeline file, lays looping background music under it with
 * a gain, adds the voice and hard-clamps the result. Both decode through DecodeToMono16k and write
 * through WriteWav into the cache folder. A missing or undecodable clip is skipped and never
 * aborts the mix.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Maui.Storage;
using NAudio.Wave;
using PelbeTro;
using PelbeTro.Service;

namespace PelbeTro.Rendering;

/// <summary>
/// 把一段段人声接成一条定长的时间线音频（其余时间用静音填补到总时长）。
/// 输入是各个已生成的短音频（TTS 输出），用法：
///   var composer = new WindowsAudioTimelineComposer();
///   string timeline = await composer.ComposeTimelineAudioAsync(cues, durationMs);
/// 采样率统一为 16k 单声道，内部以 float 处理，输出 16 位 PCM wav。
/// </summary>
public sealed class WindowsAudioTimelineComposer : IAudioTimelineComposer
{
    /// <summary>
    /// SamplesOf turns 31,000 ms into 496,000 samples and maps zero or negative durations to 1. The
    /// long multiplication avoids int overflow.
    /// </summary>
    private const int TargetSampleRate = 16000;

    // 毫秒 → 采样数，限制在 int 范围内（至少 1）
    private static int SamplesOf(int durationMs)
        => (int)Math.Clamp(durationMs * (long)TargetSampleRate / 1000L, 1, int.MaxValue - 1);

    public async Task<string> ComposeTimelineAudioAsync(List<VoiceCue> cues, int totalDurationMs = 31000)
    {
        var totalSamples = SamplesOf(totalDurationMs);
        var mix = new float[totalSamples];

        foreach (var cue in cues ?? new List<VoiceCue>())
        {
            if (string.IsNullOrWhiteSpace(cue.VoicePath) || !File.Exists(cue.VoicePath)) continue;
            // Dropping cues that start at or after the end also keeps offset below totalSamples,
            // so copyLen stays positive.
            if (cue.StartMs >= totalDurationMs) continue;

            try
            {
                var chunk = await Task.Run(() => DecodeToMono16k(cue.VoicePath));
                if (chunk is null || chunk.Length == 0) continue;
                // A cue at 1,500 ms lands at sample 24,000; negative starts clamp to 0.
                // Overlapping cues are summed, and a clip that runs past the end is cut off.
                var offset = Math.Max(0, (int)(cue.StartMs * (long)TargetSampleRate / 1000));
                var copyLen = Math.Min(chunk.Length, totalSamples - offset);
                for (int i = 0; i < copyLen; i++) mix[offset + i] += chunk[i];
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[音频] 合并段落失败 {cue.Name}: {ex.Message}");
            }
        }

        // 多段叠加可能超出 [-1, 1]，写 wav 时会削波。峰值封顶：仅整体衰减、不动相对波形。
        float peak = 0f;
        foreach (var s in mix) { var a = Math.Abs(s); if (a > peak) peak = a; }
        // Example: a summed peak of 1.7 gives a scale of 0.5, bringing the peak down to 0.85.
        // Mixes at or below 0.85 are left untouched.
        if (peak > 0.85f)
        {
            var scale = Math.Min(4f, 0.85f / peak);   // 0.85 约留 1.4dB 余量，勿过满
            for (int i = 0; i < mix.Length; i++) mix[i] *= scale;
        }

        var outPath = Path.Combine(FileSystem.CacheDirectory, $"voice_timeline_{DateTime.Now:yyyyMMddHHmmss}.wav");
        WriteWav(mix, outPath);
        return outPath;
    }

    /// <summary>
    /// 把「人声时间线 wav」和「循环背景乐」混成一段定长音频，输出存到缓存目录。
    /// - bgmGain：背景乐增益，默认 0.35，偏低才不盖住解说。
    /// - voiceGain：人声增益，默认 1.0。
    /// - 混音采样在加法后 clamp 到 [-1, 1]。
    /// </summary>
    public async Task<string> MixVoiceAndBgmAsync(string? voiceTimelinePath,
                                                  string? bgmPath,
                                                  int totalDurationMs = 31000,
                                                  float bgmGain = 0.35f,
                                                  float voiceGain = 1.0f)
    {
        var totalSamples = SamplesOf(totalDurationMs);
        var mix = new float[totalSamples];

        // 1) BGM：循环拉满全长，轻微淡出，乘以 bgmGain
        if (!string.IsNullOrWhiteSpace(bgmPath) && File.Exists(bgmPath))
        {
            try
            {
                var bgm = await Task.Run(() => DecodeToMono16k(bgmPath!));
                if (bgm is not null && bgm.Length > 0)
                {
                    // The music fills the whole buffer, including its end fade, before bgmGain is
                    // applied.
                    FillLooped(bgm, mix, Appsetting.BgmLoopCrossfadeMs, Appsetting.BgmEndFadeMs);
                    for (int i = 0; i < totalSamples; i++) mix[i] *= bgmGain;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[音频] 解码背景乐失败 {bgmPath}: {ex.Message}");
            }
        }

        // 2) 人声：叠放在 BGM 之上
        if (!string.IsNullOrWhiteSpace(voiceTimelinePath) && File.Exists(voiceTimelinePath))
        {
            try
            {
                var voice = await Task.Run(() => DecodeToMono16k(voiceTimelinePath!));
                // The voice is added sample for sample from position 0. After a shorter voice only
                // music remains, and a longer voice is cut at totalSamples.
                if (voice is not null)
                    for (int i = 0, n = Math.Min(voice.Length, totalSamples); i < n; i++)
                        mix[i] += voice[i] * voiceGain;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[音频] 解码人声时间线失败 {voiceTimelinePath}: {ex.Message}");
            }
        }

        // Unlike the timeline step, this final mix is hard-clipped rather than rescaled.
        for (int i = 0; i < totalSamples; i++)
        {
            if (mix[i] > 1f) mix[i] = 1f;
            else if (mix[i] < -1f) mix[i] = -1f;
        }

        var outPath = Path.Combine(FileSystem.CacheDirectory, $"mixed_{DateTime.Now:yyyyMMddHHmmss}.wav");
        WriteWav(mix, outPath);
        return outPath;
    }

    // ----------------- 解码 / 混音工具 -----------------

    /// <summary>把任意格式的音频解码为单声道 16k float[]。</summary>
    private static float[] DecodeToMono16k(string path)
    {
        using var reader = new MediaFoundationReader(path);
        ISampleProvider provider = reader.ToSampleProvider();
        // Channels are averaged: a stereo pair of 0.4 and 0.2 becomes 0.3.
        if (reader.WaveFormat.Channels > 1)
            provider = provider.ToMono(0.5f, 0.5f);

        int srcRate = reader.WaveFormat.SampleRate;
        var list = new List<float>(1 << 20);       // 预留 1M 采样，避免反复扩容
        var buf = new float[srcRate];              // 每次读一秒
        int read;
        while ((read = provider.Read(buf)) > 0)
            for (int i = 0; i < read; i++) list.Add(buf[i]);

        var src = list.ToArray();
        if (srcRate == TargetSampleRate) return src;

        // Example: one second at 44,100 Hz gives outLen 16,000 and a step of 44,099/15,999 ≈ 2.756
        // source samples. The first and last outputs therefore equal the first and last inputs.
        int outLen = Math.Max(1, (int)(src.Length * (long)TargetSampleRate / srcRate));
        var dst = new float[outLen];
        // 线性插值重采样
        double ratio = src.Length > 1 ? (double)(src.Length - 1) / (outLen - 1) : 0;
        for (int i = 0; i < outLen; i++)
        {
            double pos = i * ratio;
            int idx = (int)pos;
            double frac = pos - idx;
            dst[i] = (idx + 1 < src.Length)
                ? (float)(src[idx] + (src[idx + 1] - src[idx]) * frac)
                : src[idx];
        }
        return dst;
    }

    /// <summary>把 bgm 循环铺满 target，头尾做等功率交叉淡化（环绕交叉淡化）+ 收尾淡出。</summary>
    private static void FillLooped(float[] bgm, float[] target, int crossfadeMs, int endFadeMs)
    {
        // With crossfadeMs 500, xfade is 8,000 samples. The first pass copies the whole track; later
        // passes resume at posInBgm = xfade and copy bgm.Length − xfade samples, so the music
        // repeats with that period.
        int xfade = Math.Max(0, crossfadeMs * TargetSampleRate / 1000);
        int endLen = Math.Max(1, endFadeMs * TargetSampleRate / 1000);

        int pos = 0, posInBgm = 0;
        while (pos < target.Length)
        {
            int chunkLen = Math.Min(bgm.Length - posInBgm, target.Length - pos);
            for (int i = 0; i < chunkLen; i++)
            {
                float s = bgm[posInBgm + i];
                // 在本段末尾（进入下一段复始前）做交叉淡化：把本段衰减的结尾与下一段开头叠加
                if (xfade > 0 && posInBgm + i >= bgm.Length - xfade)
                {
                    int k = posInBgm + i - (bgm.Length - xfade);
                    float t = k / (float)xfade;
                    float head = bgm[Math.Min(k, bgm.Length - 1)];
                    float tailW = MathF.Cos(t * MathF.PI / 2f);   // 当前段尾部权重：cos
                    float headW = MathF.Sin(t * MathF.PI / 2f);   // 下一段头部权重：sin
                    s = s * tailW * tailW + head * headW * headW; // 等功率交叉淡化
                }
                target[pos + i] += s;
            }
            pos += chunkLen;

            // 只有不足一个交叉淡化区就结束，余下部分走收尾淡出
            if (chunkLen < xfade + 1) break;
            posInBgm = xfade;
            if (bgm.Length - xfade <= 0) break;
        }

        // 收尾淡出：最后 endLen 采样线性衰减到 0
        int fadeStart = Math.Max(0, target.Length - endLen);
        // With endFadeMs 2000, the last 32,000 samples are multiplied by a linear ramp from 1 down
        // to 1/32,000. The ramp runs after looping, so it always ends the buffer.
        for (int i = fadeStart; i < target.Length; i++)
        {
            float t = (i - fadeStart) / (float)endLen;
            target[i] *= 1f - t;
        }
    }

    private static void WriteWav(float[] samples, string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var format = new WaveFormat(TargetSampleRate, 16, 1);
        using var writer = new WaveFileWriter(path, format);
        // Samples are clamped again, scaled by 32,767 and stored little-endian: 0.5 becomes 16,384
        // and −1 becomes −32,767.
        var pcm = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            float s = samples[i];
            if (s > 1f) s = 1f;
            else if (s < -1f) s = -1f;
            short v = (short)MathF.Round(s * short.MaxValue);
            pcm[i * 2] = (byte)(v & 0xFF);
            pcm[i * 2 + 1] = (byte)((v >> 8) & 0xFF);
        }
        writer.Write(pcm, 0, pcm.Length);
    }
}
