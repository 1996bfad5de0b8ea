using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>
/// 场景画师接口；每种 <c>scene_kind</c> 一个实例，由 <see cref="StoryRenderer"/> 统一调度。
/// 画师实现要求：
/// 1. 无状态（或只读静态字段），同输入两次调用的画面应像素级一致；
/// 2. 所有几何尺寸由 <see cref="SceneRenderContext.Scale"/> 派生，保证 720p/上架都清晰；
/// 3. 文本必须使用中文字体链（PingFang SC / Source Han Sans SC），否则 ASCII 回退字样会乱码。
/// </summary>
public interface IScenePainter
{
    /// <summary>回填到主进程 <c>video_classify.scene_kind</c> 的字符串 id。</summary>
    string Kind { get; }

    /// <summary>绘制一帧时间切片；不需要自己维护 <c>Clear</c>，由调用方提前清成白色。</summary>
    void Draw(SceneRenderContext ctx);
}
