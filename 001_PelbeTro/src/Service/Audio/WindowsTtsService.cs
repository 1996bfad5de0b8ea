/*
 * Wraps one lazily created System.Speech synthesizer as a shared instance. EnsureReadyAsync builds
 * it once under a static lock and picks the first enabled installed voice whose culture starts
 * with zh. SynthesizeToWavAsync then reuses that synthesizer to write text to a WAV file, and it
 * returns null until setup has succeeded.
 */
using System;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading.Tasks;

namespace PelbeTro.Service.Audio;

/// <summary>
/// 基于 Windows 系统自带 SpeechSynthesizer (SAPI) 的 TTS 引擎 —— 完全本地、免费、无需 API Key。
/// 自动挑选已安装的中文音色；初始化失败时不可用。
/// </summary>
public sealed class WindowsTtsService : ITtsService
{
    private static WindowsTtsService? _instance;
    public static WindowsTtsService Instance => _instance ??= new WindowsTtsService();

    private static readonly object _gate = new();
    private SpeechSynthesizer? _synth;
    private bool _ready;

    public bool IsAvailable => _ready && _synth != null;

    public Task<bool> EnsureReadyAsync()
    {
        // This check skips the lock when setup is already done, and the repeated check inside the
        // lock stops two concurrent callers from both building a synthesizer.
        if (_ready) return Task.FromResult(true);
        return Task.Run(() =>
        {
            lock (_gate)
            {
                if (_ready) return true;
                try
                {
                    var synth = new SpeechSynthesizer();
                    // 优先选中文本地音色；没有就保持系统默认
                    var zhVoice = PickChineseVoice(synth);
                    if (zhVoice != null) synth.SelectVoice(zhVoice);
                    else synth.SetOutputToDefaultAudioDevice();
                    // Between jobs the output stays on the null sink. Each synthesis points it at
                    // its file and resets it afterwards.
                    synth.SetOutputToNull();
                    _synth = synth;
                    _ready = true;
                }
                catch (Exception)
                {
                    // A failure leaves _synth unset, so IsAvailable stays false and the next call
                    // retries setup.
                    _ready = false;
                }
                return _ready;
            }
        });
    }

    private static string? PickChineseVoice(SpeechSynthesizer synth)
    {
        try
        {
            var voices = synth.GetInstalledVoices();
            // 取第一个已启用的中文音色
            var pick = voices.FirstOrDefault(v =>
                v.VoiceInfo.Culture != null &&
                v.VoiceInfo.Culture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) &&
                v.Enabled);
            // Null is returned when no enabled Chinese voice exists or enumeration throws, and the
            // default voice is then kept.
            return pick?.VoiceInfo.Name;
        }
        catch { return null; }
    }

    public Task<string?> SynthesizeToWavAsync(string text, string outputPath)
    {
        if (!_ready) return Task.FromResult<string?>(null);
        if (string.IsNullOrWhiteSpace(text)) return Task.FromResult<string?>(null);

        return Task.Run(() =>
        {
            try
            {
                // SpeechSynthesizer 本身非线程安全，锁住实例
                lock (_gate)
                {
                    var synth = _synth!;
                    synth.SetOutputToWaveFile(outputPath);
                    try { synth.Speak(text); }
                    finally { synth.SetOutputToNull(); }
                }
                // Success requires an existing, non-empty file, and any exception, including one
                // from a bad path, yields null.
                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0 ? outputPath : null;
            }
            catch (Exception)
            {
                return (string?)null;
            }
        });
    }
}
