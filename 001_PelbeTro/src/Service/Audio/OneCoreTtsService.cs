/*
 * Singleton wrapper around the installed Windows speech voices. The first GetChineseVoices call
 * lists the voices whose language starts with "zh", caches them and reports them to
 * StoryVoiceCatalog; later calls reuse the cache. SynthesizeToWavAsync picks a cached voice for a
 * catalog option through ResolveVoice, speaks the text and copies the produced stream to a file.
 * It returns the file's path, or null on any failure, and sends reasons to the optional log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Media.SpeechSynthesis;

namespace PelbeTro.Service.Audio
{
    /// <summary>
    /// System speech access through WinRT.
    /// </summary>
    public sealed class OneCoreTtsService
    {
        private static readonly Lazy<OneCoreTtsService> LazyInstance = new(() => new OneCoreTtsService());
        /// <summary>
        /// Serializes the one-time probe and the filling of the cache.
        /// </summary>
        private static readonly object Gate = new();
        private List<VoiceInformation> _chineseVoices;
        private bool _probed;

        public static OneCoreTtsService Instance => LazyInstance.Value;

        public IReadOnlyList<SystemVoiceInfo> GetChineseVoices()
        {
            lock (Gate)
            {
                if (!_probed)
                {
                    // The flag is set before the attempt, so a failed probe is never retried and
                    // the cache stays empty for the life of the instance.
                    _probed = true;
                    try
                    {
                        _chineseVoices = SpeechSynthesizer.AllVoices
                            .Where(v => v.Language != null &&
                                        v.Language.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        // Report the installed Chinese voices to the voice catalog.
                        StoryVoiceCatalog.UpdateFromSystem(_chineseVoices.Select(ToInfo).ToList());
                        // Each call builds a fresh list of SystemVoiceInfo, so callers cannot
                        // change the cache.
                        return _chineseVoices.Select(ToInfo).ToList();
                    }
                    catch (Exception)
                    {
                        _chineseVoices = new List<VoiceInformation>();
                        return Array.Empty<SystemVoiceInfo>();
                    }
                }

                return _chineseVoices?.Select(ToInfo).ToList() ?? (IReadOnlyList<SystemVoiceInfo>)Array.Empty<SystemVoiceInfo>();
            }
        }

        /// <summary>
        /// Every cached voice passed the "zh" filter, so IsChinese is always true; any gender other
        /// than Male is labeled as the female text.
        /// </summary>
        private static SystemVoiceInfo ToInfo(VoiceInformation voice)
        {
            string display = voice.DisplayName ?? string.Empty;
            return new SystemVoiceInfo
            {
                Id = voice.Id ?? string.Empty,
                Name = display,
                FriendlyName = FriendlyName(display),
                GenderText = voice.Gender == VoiceGender.Male ? "男声" : "女声",
                IsChinese = true,
            };
        }

        /// <summary>
        /// Keeps the text before the first hyphen, with "Microsoft" removed and trimmed. For
        /// example, "Microsoft Huihui - Chinese" gives "Huihui". If nothing is left, the full
        /// display name is kept.
        /// </summary>
        private static string FriendlyName(string displayName)
        {
            string name = displayName.Split('-')[0].Replace("Microsoft", string.Empty).Trim();
            return string.IsNullOrWhiteSpace(name) ? displayName : name;
        }

        /// <summary>
        /// Tries each of the option's matchers in order against a voice's Id or DisplayName,
        /// ignoring case. If none matches, a male option takes the first male voice. Otherwise the
        /// first cached voice is used. Returns null only when no Chinese voice is installed.
        /// </summary>
        private VoiceInformation ResolveVoice(StoryVoiceOption option)
        {
            // Called for its side effect of probing the system and filling _chineseVoices before
            // they are read.
            GetChineseVoices();
            if (_chineseVoices == null || _chineseVoices.Count == 0)
            {
                return null;
            }

            // 优先用所选音色的匹配名去找。
            foreach (string matcher in option.Matchers)
            {
                VoiceInformation hit = _chineseVoices.FirstOrDefault(v =>
                    (v.Id ?? string.Empty).IndexOf(matcher, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (v.DisplayName ?? string.Empty).IndexOf(matcher, StringComparison.OrdinalIgnoreCase) >= 0);
                if (hit != null)
                {
                    return hit;
                }
            }

            // 都没找到时，男声按发音人性别选，否则用第一个中文语音。
            if (option.Gender == "男声")
            {
                VoiceInformation male = _chineseVoices.FirstOrDefault(v => v.Gender == VoiceGender.Male);
                if (male != null)
                {
                    return male;
                }
            }

            return _chineseVoices[0];
        }

        /// <summary>
        /// Speaks <paramref name="text"/> with the chosen system voice and writes
        /// the synthesizer-produced audio to <paramref name="outputPath"/>.
        /// </summary>
        public async Task<string> SynthesizeToWavAsync(
            string text,
            StoryVoiceOption option,
            string outputPath,
            Action<string> log = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            try
            {
                VoiceInformation voice = ResolveVoice(option);
                if (voice == null)
                {
                    log?.Invoke("系统里没有中文语音");
                    return null;
                }

                using var synth = new SpeechSynthesizer { Voice = voice };
                // The option's rate is clamped to between 0.5 and 1.8. For example, a rate of 2.5
                // speaks at 1.8, and 0.3 speaks at 0.5.
                synth.Options.SpeakingRate = Math.Clamp(option.Rate, 0.5, 1.8);

                using var stream = await synth.SynthesizeTextToStreamAsync(text).AsTask().ConfigureAwait(false);
                if (stream == null || stream.Size == 0)
                {
                    log?.Invoke("语音引擎没有返回音频");
                    return null;
                }

                // The whole stream is read into memory in one load, into an array sized from the
                // stream's Size.
                byte[] bytes = new byte[stream.Size];
                using (var reader = new Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0)))
                {
                    await reader.LoadAsync((uint)stream.Size).AsTask().ConfigureAwait(false);
                    reader.ReadBytes(bytes);
                }

                // Creates the target directory when outputPath includes one; a bare file name is
                // written relative to the current directory.
                string directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                await File.WriteAllBytesAsync(outputPath, bytes).ConfigureAwait(false);
                // Returns the path only when the written file exists and is not empty.
                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0 ? outputPath : null;
            }
            catch (Exception ex)
            {
                log?.Invoke("语音合成失败：" + ex.Message);
                return null;
            }
        }
    }
}
