/*
 * Defines the voice choices offered for dubbing. Each option pairs an AI voice name with matcher
 * fragments for installed system voices. The catalog starts as the built-in list. When
 * OneCoreTtsService reports the installed Chinese voices, the catalog is replaced with the
 * built-ins plus any voices that no matcher covers. Get resolves an id with fallbacks, and because
 * BuiltIn always has entries it never returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelbeTro.Service.Audio
{
    /// <summary>
    /// One voice entry for the video dubber.
    /// <para>
    /// Built-in entries carry an AI voice name for Qwen's cloud
    /// text-to-speech (<c>qwen3-tts-flash</c>); their matchers pick an
    /// installed Windows/OneCore voice.
    /// </para>
    /// </summary>
    public sealed class StoryVoiceOption
    {
        /// <summary>
        /// A Windows/OneCore voice id or display fragment matched
        /// against what is actually installed.
        /// </summary>
        public string[] Matchers { get; init; } = Array.Empty<string>();

        /// <summary>
        /// AI voice name handed straight to Qwen TTS (e.g. "Cherry").
        /// </summary>
        public string AiVoice { get; init; }

        /// <summary>
        /// Key that Get looks up; system entries use "sys-" plus the voice id.
        /// </summary>
        public string Id { get; init; } = string.Empty;

        /// <summary>Display text of the voice.</summary>
        public string Display { get; init; } = string.Empty;

        /// <summary>
        /// ResolveVoice compares this with the male label to choose a male fallback voice.
        /// </summary>
        public string Gender { get; init; } = "女声";

        /// <summary>
        /// Speaking rate for system voices, clamped to between 0.5 and 1.8 at synthesis.
        /// </summary>
        public double Rate { get; init; } = 1.0;
    }

    public static class StoryVoiceCatalog
    {
        public const string DefaultId = "female-huihui";

        /// <summary>
        /// Null until first read; after that it holds either the built-in list or the list that
        /// UpdateFromSystem produced.
        /// </summary>
        private static IReadOnlyList<StoryVoiceOption> _all;

        /// <summary>
        /// The built-in voices, plus any installed system voices added by
        /// <see cref="UpdateFromSystem"/>.
        /// </summary>
        public static IReadOnlyList<StoryVoiceOption> All => _all ?? (_all = BuiltIn);

        /// <summary>
        /// Adds installed Windows voices that no built-in entry's matchers
        /// already cover.
        /// </summary>
        public static void UpdateFromSystem(IReadOnlyList<SystemVoiceInfo> systemVoices)
        {
            // Always rebuilds from BuiltIn, so a second call replaces the system entries from the
            // first rather than adding to them.
            var merged = new List<StoryVoiceOption>(BuiltIn);

            foreach (SystemVoiceInfo voice in systemVoices)
            {
                // Each voice's full display name is tested against every matcher already in the
                // list, including the ids of system entries added earlier in this loop. For
                // example, "Microsoft Huihui" contains "Huihui" and is skipped.
                bool alreadyCovered = merged.Any(o =>
                    o.Matchers.Any(m => voice.Name.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0));
                if (alreadyCovered)
                {
                    continue;
                }

                merged.Add(new StoryVoiceOption
                {
                    Id = "sys-" + voice.Id,
                    Display = voice.GenderText + " · " + voice.FriendlyName,
                    Gender = voice.GenderText,
                    Matchers = new[] { voice.Id },
                    Rate = 1.0,
                });
            }

            _all = merged;
        }

        /// <summary>
        /// Matching is case-insensitive. An unknown or null id falls back to DefaultId, and then to
        /// the first built-in entry.
        /// </summary>
        public static StoryVoiceOption Get(string id)
        {
            return All.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase))
                   ?? All.FirstOrDefault(v => v.Id == DefaultId)
                   ?? BuiltIn[0];
        }

        /// <summary>
        /// Several entries share the Huihui or Kangkang matchers, so for system synthesis they
        /// resolve to the same installed voice and differ only in AiVoice.
        /// </summary>
        public static IReadOnlyList<StoryVoiceOption> BuiltIn { get; } = new List<StoryVoiceOption>
        {
            // 女声 · 知性、自然（AI）
            new StoryVoiceOption
            {
                Id = "female-huihui",
                Display = "女声 · Cherry（AI 自然）",
                Gender = "女声",
                AiVoice = "Cherry",
                Matchers = new[] { "Huihui", "慧慧" },
                Rate = 1.00,
            },

            // 男声 · 沉稳（AI）
            new StoryVoiceOption
            {
                Id = "male-kangkang",
                Display = "男声 · Ethan（AI 沉稳）",
                Gender = "男声",
                AiVoice = "Ethan",
                Matchers = new[] { "Kangkang", "康康" },
                Rate = 1.00,
            },

            // 童声 → 改用活泼的女声（AI），避免低沉成人声音做童声。
            new StoryVoiceOption
            {
                Id = "child-yaoyao",
                Display = "女声 · Jada（AI 灵动）",
                Gender = "女声",
                AiVoice = "Jada",
                Matchers = new[] { "Yaoyao", "瑶瑶" },
                Rate = 1.00,
            },

            // 更多女声
            new StoryVoiceOption
            {
                Id = "female-serena",
                Display = "女声 · Serena（AI 清亮）",
                Gender = "女声",
                AiVoice = "Serena",
                Matchers = new[] { "Huihui", "慧慧" },
                Rate = 1.00,
            },

            new StoryVoiceOption
            {
                Id = "female-chelsie",
                Display = "女声 · Chelsie（AI 温暖）",
                Gender = "女声",
                AiVoice = "Chelsie",
                Matchers = new[] { "Huihui", "慧慧" },
                Rate = 1.00,
            },

            // 更多男声
            new StoryVoiceOption
            {
                Id = "male-yunjian",
                Display = "男声 · Dylan（AI 浑厚）",
                Gender = "男声",
                AiVoice = "Dylan",
                Matchers = new[] { "Kangkang", "康康" },
                Rate = 1.00,
            },
        };
    }

    /// <summary>
    /// An installed voice as ToInfo builds it: Name holds the full display name and FriendlyName
    /// the shortened one.
    /// </summary>
    public sealed class SystemVoiceInfo
    {
        public string Id { get; init; } = string.Empty;

        public string Name { get; init; } = string.Empty;

        public string FriendlyName { get; init; } = string.Empty;

        public string GenderText { get; init; } = "女声";

        public bool IsChinese { get; init; }
    }
}
