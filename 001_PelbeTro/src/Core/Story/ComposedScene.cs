/*
 * Renders one story scene from a fixed style descriptor. Each Draw first paints the descriptor's
 * motif background through SceneMotifs, then passes the same context to one of seven shared body
 * painters chosen by the descriptor's Body, along with its Variant. The body's primitives are
 * drawn after the motif, so they appear on top of it.
 */
using System;
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>
/// 通用组合场景。
/// <para>
/// 一个 <see cref="ComposedScene"/> 实例对应一份 <see cref="SceneStyleDescriptor"/>。
/// 它内部持有 7 个 body painter（Text / Column / Rank / Line / Number / Structure / Process 的 singleton），
/// 在 Draw 方法里：
/// <list type="number">
///   <item><description>调用 <see cref="SceneMotifs.Draw"/> 绘制 motif 背景层</description></item>
///   <item><description>按 body 调度到对应 body painter</description></item>
/// </list>
/// body 决定画什么 primitive，motif 决定主题背景，两者正交。
/// </para>
/// </summary>
public sealed class ComposedScene : IScenePainter
{
    private readonly SceneStyleDescriptor _descriptor;

    // body painter 用 singleton 静态字段复用，所有风格共享同一组 body painter 实例。
    private static readonly TextSceneBody TextBody = new();
    private static readonly ColumnSceneBody ColumnBody = new();
    private static readonly RankSceneBody RankBody = new();
    private static readonly LineSceneBody LineBody = new();
    private static readonly NumberSceneBody NumberBody = new();
    private static readonly StructureSceneBody StructureBody = new();
    private static readonly ProcessSceneBody ProcessBody = new();

    public ComposedScene(SceneStyleDescriptor descriptor)
    {
        // Null is rejected here, so Kind, Descriptor and Draw can read the descriptor without
        // checking it.
        _descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
    }

    /// <summary>
    /// The scene kind is the descriptor's Id.
    /// </summary>
    public string Kind => _descriptor.Id;
    public SceneStyleDescriptor Descriptor => _descriptor;

    public void Draw(SceneRenderContext ctx)
    {
        // 按 body 类型设定 motif alpha：
        //   Text body  → 0.75（纯文字子页，背景要让位）
        //   其他 body  → 1.0（motif 保持完整表达）
        float motifAlpha = _descriptor.Body == SceneBody.Text ? 0.75f : 1.0f;
        SceneMotifs.Draw(ctx, _descriptor.Motif, strength: motifAlpha);

        switch (_descriptor.Body)
        {
            case SceneBody.Text:    TextBody.Draw(ctx, _descriptor.Variant); break;
            case SceneBody.Column:  ColumnBody.Draw(ctx, _descriptor.Variant); break;
            case SceneBody.Rank:    RankBody.Draw(ctx, _descriptor.Variant); break;
            case SceneBody.Line:    LineBody.Draw(ctx, _descriptor.Variant); break;
            case SceneBody.Number:  NumberBody.Draw(ctx, _descriptor.Variant); break;
            case SceneBody.Structure: StructureBody.Draw(ctx, _descriptor.Variant); break;
            case SceneBody.Process:   ProcessBody.Draw(ctx, _descriptor.Variant); break;
            // An unrecognised Body value falls back to the text body with the "heroLeft" variant,
            // ignoring the descriptor's Variant. Because Body is not Text in this case, the motif
            // above was drawn at alpha 1.0, not 0.75.
            default: TextBody.Draw(ctx, "heroLeft"); break;
        }
    }
}
