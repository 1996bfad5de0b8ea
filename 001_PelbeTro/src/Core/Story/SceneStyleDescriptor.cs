/*
 * Plain data types that describe style categories and the styles within them, with a keyword
 * search over the styles. A style points to its category through a matching CategoryId.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelbeTro.Core.Story;

/// <summary>
/// 样式类别定义。
/// </summary>
public sealed class SceneStyleCategory
{
    /// <summary>排列次序。</summary>
    public int Order { get; init; }

    /// <summary>稳定标识。</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>中文名。</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>一句话定义。</summary>
    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// 样式的自描述。
/// </summary>
public sealed class SceneStyleDescriptor
{
    /// <summary>稳定标识。</summary>
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary>所属类别 ID（对应一个 SceneStyleCategory.Id）。</summary>
    public string CategoryId { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>变体名（默认为空）。</summary>
    public string Variant { get; init; } = string.Empty;

    /// <summary>检索词。</summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    public SceneDataShape Shape { get; init; }

    /// <summary>修辞母题。</summary>
    public SceneMotif Motif { get; init; }

    /// <summary>场景物件构造。</summary>
    public SceneBody Body { get; init; }

    /// <summary>
    /// True exactly when Body is SceneBody.Legacy.
    /// </summary>
    public bool IsLegacy => Body == SceneBody.Legacy;

    /// <summary>建议时长（秒）。</summary>
    public double Seconds { get; init; } = 6;

    /// <summary>最多展示的数据点数。</summary>
    public int MaxPoints { get; init; } = 6;

    /// <summary>
    /// A blank keyword matches everything. Otherwise the trimmed keyword is looked for, ignoring
    /// case, as a substring of Id, Name, Description or any tag. For example, "  BAR " matches the
    /// Id "bars". Variant is not searched.
    /// </summary>
    public bool Matches(string keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword)) return true;
        string k = keyword.Trim();
        if (Id.Contains(k, StringComparison.OrdinalIgnoreCase)) return true;
        if (Name.Contains(k, StringComparison.OrdinalIgnoreCase)) return true;
        if (Description.Contains(k, StringComparison.OrdinalIgnoreCase)) return true;
        return Tags.Any(t => t.Contains(k, StringComparison.OrdinalIgnoreCase));
    }
}
