/*
 * Holds mixing options for the final video: optional background music, optional narration voice,
 * their gains, and a log callback.
 */
using System;

namespace PelbeTro.Core.Story;

/// <summary>成片合成选项：背景音乐 + 口播混音。</summary>
public sealed class StoryRenderSettings
{
    public string? BgmPath { get; set; }
    public float BgmGain { get; set; } = 0.32f;

    public bool EnableNarration { get; set; }
    public string? VoiceId { get; set; }
    public float VoiceGain { get; set; } = 1.2f;

    public Action<string>? Log { get; set; }
}
