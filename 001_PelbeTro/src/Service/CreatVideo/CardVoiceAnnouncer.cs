/*
 * Produces a voice-over WAV for each content card through the shared TTS service. Files are stored
 * as card_{Id}.wav under the app data directory. An existing non-empty file is reused, and only
 * newly synthesized files are counted. Cancellation is checked before each card, so a cancel stops
 * the loop between cards rather than mid-synthesis.
 */
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using PelbeTro.Models;
using PelbeTro.Service.Audio;
using PelbeTro.Service.TimeSeries;

namespace PelbeTro.Service.CreatVideo;

/// <summary>
/// 为配音视频的每张数据卡片生成配音 WAV。
/// </summary>
public static class CardVoiceAnnouncer
{
    private const string Tag = "[CardVoice]";

    /// <summary>为还没有配音 WAV 的卡片逐张生成 TTS，并回写到 card.VoicePath。</summary>
    public static async Task<int> EnsureCardVoicesAsync(IEnumerable<CreationCardItem> cards, CancellationToken cancellationToken = default)
    {
        if (cards == null) return 0;
        var tts = SeriesVoiceAnnouncer.ResolveService(); // 复用 TTS 服务
        // Returns 0 without touching any card if no TTS service resolves or it fails to become
        // ready.
        if (tts == null || !await tts.EnsureReadyAsync().ConfigureAwait(false)) return 0;
        var dir = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "CardVoices");
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        int generated = 0;
        foreach (var card in cards)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var text = card.VoiceText;
            if (string.IsNullOrWhiteSpace(text))
            {
                // 兜底：用 标题 + 金额 + 描述 拼出台词
                text = $"{card.Title}，{card.Amount}。{card.Description}";
            }
            if (string.IsNullOrWhiteSpace(text)) continue;
            // Named by card Id alone, so once a file exists, later text changes for that card are
            // not re-synthesized.
            var safeName = "card_" + card.Id + ".wav";
            var outPath = Path.Combine(dir, safeName);
            // A reused file sets VoicePath but does not add to the returned count.
            if (File.Exists(outPath) && new FileInfo(outPath).Length > 0)
            {
                card.VoicePath = outPath;
                continue;
            }
            var path = await tts.SynthesizeToWavAsync(text, outPath).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                // Stores the path the service returned, which is kept only if that file exists.
                card.VoicePath = path;
                generated++;
            }
        }
        return generated;
    }

    /// <summary>删除某卡片已生成的配音并清空 VoicePath（朗读文案改动后调用），下次 EnsureCardVoicesAsync 重新合成。</summary>
    public static void InvalidateClip(CreationCardItem card)
    {
        if (card == null) return;
        try
        {
            File.Delete(Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "CardVoices", "card_" + card.Id + ".wav"));
        }
        catch (Exception)
        {
            // 文件占用/IO 失败时不阻断清空本身
        }
        card.VoicePath = string.Empty;
    }
}
