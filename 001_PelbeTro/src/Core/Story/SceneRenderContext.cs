/*
 * Bundles what one frame of a scene needs as an immutable object: the canvas, the bounds, the
 * scene spec, the style, the assets and the timing and enter/exit progress values. StoryColors
 * holds a shared static colour.
 */
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>
/// 画一次场景需要的一切：canvas + 背景 bounds + 场景语义对象 + 主题 + 资源 + 时间信息。
/// </summary>
public sealed class SceneRenderContext
{
    /// <summary>
    /// Every argument is stored exactly as given, with no null or range checks.
    /// </summary>
    public SceneRenderContext(
        SKCanvas canvas,
        SKRect bounds,
        StorySceneSpec scene,
        StoryStyle style,
        StoryAssets assets,
        double localT,
        double durationSeconds,
        int frameIndex,
        double enterProgress,
        double exitProgress)
    {
        Canvas = canvas;
        Bounds = bounds;
        Scene = scene;
        Style = style;
        Assets = assets;
        LocalT = localT;
        DurationSeconds = durationSeconds;
        FrameIndex = frameIndex;
        EnterProgress = enterProgress;
        ExitProgress = exitProgress;
    }

    public SKCanvas Canvas { get; }
    public SKRect Bounds { get; }
    public StorySceneSpec Scene { get; }
    public StoryStyle Style { get; }
    public StoryAssets Assets { get; }
    public double LocalT { get; }
    public double DurationSeconds { get; }
    public int FrameIndex { get; }
    public double EnterProgress { get; }
    public double ExitProgress { get; }

    /// <summary>场景整体透明度，固定为 255。</summary>
    public byte MasterAlpha => 255;
}

/// <summary>场景静态文字色。</summary>
internal static class StoryColors
{
    /// <summary>
    /// The three-argument SKColor constructor makes this fully opaque white.
    /// </summary>
    public static readonly SKColor White = new(255, 255, 255);
}
