/*
 * Turns a storyboard's seconds into frames. Each scene gets round(EffectiveSeconds × Fps) frames
 * (at least one), laid end to end from frame 0, so every frame belongs to exactly one segment.
 * Within a segment LocalT runs 0..1 over its frames, and the first and last FadeSeconds (at most a
 * quarter of the segment) fade the scene in and out; StoryRenderer multiplies the two into the
 * layer alpha.
 */
namespace PelbeTro.Core.Story;

/// <summary>分镜里一场在时间轴上的位置。</summary>
public sealed class StorySegment
{
    public StorySegment(int index, StorySceneSpec scene, int startFrame, int frameCount)
    {
        Index = index;
        Scene = scene;
        StartFrame = startFrame;
        FrameCount = frameCount;
    }

    public int Index { get; }
    public StorySceneSpec Scene { get; }
    public int StartFrame { get; }
    public int FrameCount { get; }
    public int EndFrame => StartFrame + FrameCount;
}

/// <summary>帧时间轴：场景 → 帧区间，以及每帧的进场 / 退场进度。</summary>
public sealed class StoryDirector
{
    /// <summary>进场淡入、退场淡出各占的秒数。</summary>
    public const double FadeSeconds = 0.4;

    private readonly List<StorySegment> _segments = new();

    public StoryDirector(StoryboardSpec spec)
    {
        Fps = spec.Fps > 0 ? spec.Fps : 30;
        int start = 0;
        for (int i = 0; i < spec.Scenes.Count; i++)
        {
            var scene = spec.Scenes[i];
            int count = Math.Max(1, (int)Math.Round(scene.EffectiveSeconds * Fps));
            _segments.Add(new StorySegment(i, scene, start, count));
            start += count;
        }
        TotalFrames = start;
    }

    public int Fps { get; }
    public int TotalFrames { get; }
    public double TotalSeconds => TotalFrames / (double)Fps;
    public IReadOnlyList<StorySegment> Segments => _segments;

    /// <summary>帧所在的场；越界返回 null。</summary>
    public StorySegment? Locate(int frame)
    {
        if (frame < 0 || frame >= TotalFrames) return null;
        foreach (var segment in _segments)
        {
            if (frame < segment.EndFrame) return segment;
        }
        return null;
    }

    /// <summary>场内进度 0..1：首帧 0，末帧 1。</summary>
    public double LocalT(StorySegment segment, int frame)
        => segment.FrameCount <= 1 ? 0 : Math.Clamp((frame - segment.StartFrame) / (double)(segment.FrameCount - 1), 0, 1);

    /// <summary>淡入进度：场首 FadeSeconds 内从 0 升到 1，之后恒为 1。</summary>
    public double EnterProgress(StorySegment segment, int frame)
        => Math.Clamp((frame - segment.StartFrame + 1) / (double)FadeFrames(segment), 0, 1);

    /// <summary>淡出进度：场尾 FadeSeconds 内从 0 升到 1，之前恒为 0。</summary>
    public double ExitProgress(StorySegment segment, int frame)
        => Math.Clamp((frame - (segment.EndFrame - FadeFrames(segment))) / (double)FadeFrames(segment), 0, 1);

    /// <summary>场景起点（毫秒）。</summary>
    public long StartMsOf(StorySegment segment)
        => (long)Math.Round(segment.StartFrame * 1000.0 / Fps);

    private int FadeFrames(StorySegment segment)
        => Math.Max(1, Math.Min((int)Math.Round(FadeSeconds * Fps), segment.FrameCount / 4));
}
