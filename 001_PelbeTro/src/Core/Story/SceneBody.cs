/*
 * Two enums classify a scene: SceneBody picks the visual family and SceneDataShape tells whether
 * it has no data, points, a series or one number. No member has an explicit value, so declaration
 * order sets each integer.
 */
namespace PelbeTro.Core.Story;

/// <summary>
/// 场景主体类型，与用户 prompt 中给出的切风格硬规则一一对应。
/// 前端 / main 进程都读这个字符串枚举；序列化采用 snake_case 以便与 JSON 保持一致。
/// </summary>
public enum SceneBody
{
    /// <summary>legacy 8 种视觉，与新 6 类不冲突；保留用于回归对比。</summary>
    Legacy,

    /// <summary>gradient_title / atmosphere —— 氛围 / 点题，无轴。</summary>
    Text,

    /// <summary>bar / stair / pyramid / stock —— 纵向比较 / 阶梯 / 结构 / 量化。</summary>
    Column,

    /// <summary>sland_leaderboard / 排名条形图 —— 横向排名，头名突出。</summary>
    Rank,

    /// <summary>趋势 / 周期 / 对比曲线 / K 线；折线 &gt; 1 条。</summary>
    Line,

    /// <summary>map_highlight / map_counter / heatmap —— 单个或两个大数字冲击。</summary>
    Number,

    /// <summary>article_parse / terrace / 金字塔；结构模块化。</summary>
    Structure,

    /// <summary>会议 / 团队流程节点；与 rank 的视觉切换点（正交于语义）。</summary>
    Process,
}

/// <summary>数据形态；决策「要不要出折线」「要不要出数字卡」。与 <c>scene_type</c> 共同读取。</summary>
public enum SceneDataShape
{
    /// <summary>
    /// None is value 0, so an unset shape reads as None.
    /// </summary>
    None,
    /// <summary>文字页：与 None 同值。</summary>
    Text = None,
    Points,
    Series,
    Number,
}
