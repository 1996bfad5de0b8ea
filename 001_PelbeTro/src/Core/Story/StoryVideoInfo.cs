/*
 * Holds a video's publishing fields and formats them into one summary line whose category part
 * depends on which category IDs are set.
 */
namespace PelbeTro.Core.Story;

/// <summary>视频稿件元数据。</summary>
public sealed class StoryVideoInfo
{
    public string MainTitle { get; set; } = string.Empty;
    public string SubTitle1 { get; set; } = string.Empty;
    public string SubTitle2 { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public long ClassifyId { get; set; }
    public string ClassifyTitle { get; set; } = string.Empty;
    /// <summary>兜底分区 ID。</summary>
    public long FallbackClassifyId { get; set; }
    public string FallbackClassifyTitle { get; set; } = string.Empty;
    /// <summary>分区来源（AI 分区为 true / 兜底为 false）</summary>
    public bool FromAi { get; set; }

    public override string ToString()
    {
        // A positive ClassifyId always wins. Otherwise a positive FallbackClassifyId yields the
        // undetermined text with only the fallback title, so ClassifyId 0 with FallbackClassifyId
        // 5 shows no number. Zero or negative IDs count as unset.
        var cls = ClassifyId > 0
            ? $"{ClassifyTitle}({ClassifyId})"
            : FallbackClassifyId > 0
                ? $"未确定（兜底 {FallbackClassifyTitle}）"
                : "未确定";
        return $"标题「{MainTitle}」 单位「{SubTitle1}」 来源「{SubTitle2}」 分区「{cls}」";
    }
}
