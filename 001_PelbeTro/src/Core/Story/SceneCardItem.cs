/*
 * Wraps one StorySceneSpec as a bindable list card. FromSpec copies Kind, Topic, Narration and
 * Seconds into the card's own fields, and ApplyToSpec writes them back; Heading and Caption read
 * and write the spec directly instead. Setters raise PropertyChanged only on a real change, and
 * Index and Kind also raise their derived header and label properties. UpdateSummary builds the
 * status line from the spec and the catalog style for Kind. It must be called again after the
 * spec's data changes, while IsFilled is computed in FromSpec and not by UpdateSummary.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeTro.Core.Story;

/// <summary>
/// 工作台里一张“页面编排卡片”。
///
/// 它把一个 StorySceneSpec 摊平成可绑定、可勾选、可拖拽的形态：
/// 老板只在列表里看到“第几页 / 什么类型 / 主题 / 旁白 / 时长”，
/// 点下去才展开该页面真正要填的数据（说明文案、数据点）。
/// </summary>
public sealed class SceneCardItem : INotifyPropertyChanged
{
    private int _index;
    private string _kind = "title";
    private string _topic = string.Empty;
    private string _narration = string.Empty;
    /// <summary>
    /// Holds 5 seconds until FromSpec replaces it with the spec's EffectiveSeconds.
    /// </summary>
    private double _seconds = 5;
    private bool _isFilled;
    private string _summary = string.Empty;
    private bool _isSelected;

    /// <summary>在页面队列里的顺序（从 0 开始）。</summary>
    public int Index { get => _index; set { if (SetField(ref _index, value)) { OnPropertyChanged(nameof(HeaderLine)); } } }
    /// <summary>页面类型 key（见 <see cref="SceneStyleCatalog"/>）。</summary>
    public string Kind { get => _kind; set { if (SetField(ref _kind, value)) { OnPropertyChanged(nameof(KindLabel)); OnPropertyChanged(nameof(KindIcon)); OnPropertyChanged(nameof(HeaderLine)); } } }
    /// <summary>页面主题（一句话说清这一页讲什么）。</summary>
    public string Topic { get => _topic; set => SetField(ref _topic, value); }
    /// <summary>旁白 / 讲解词（配音朗读的文本）。</summary>
    public string Narration { get => _narration; set => SetField(ref _narration, value); }
    /// <summary>标题：统一绑定 <see cref="StorySceneSpec.Heading"/>，避免两个来源互相覆盖。</summary>
    public string Heading { get => Underlying.Heading; set { if (Underlying.Heading == value) { return; } Underlying.Heading = value ?? string.Empty; OnPropertyChanged(nameof(Heading)); } }
    /// <summary>说明文案：统一绑定 <see cref="StorySceneSpec.Caption"/>。</summary>
    public string Caption { get => Underlying.Caption; set { if (Underlying.Caption == value) { return; } Underlying.Caption = value ?? string.Empty; OnPropertyChanged(nameof(Caption)); } }
    /// <summary>停留秒数。</summary>
    public double Seconds { get => _seconds; set => SetField(ref _seconds, value); }
    /// <summary>是否已填充数据（有数据点 / 有系列 / 有 BigNumber / 有说明文案）。</summary>
    public bool IsFilled { get => _isFilled; set => SetField(ref _isFilled, value); }
    /// <summary>一行状态摘要（“3 项 · 首位 …”之类）。</summary>
    public string Summary { get => _summary; set => SetField(ref _summary, value); }
    /// <summary>是否选中。</summary>
    public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }

    /// <summary>底层数据（与卡片双向同步）。</summary>
    public StorySceneSpec Underlying { get; set; } = new();

    /// <summary>显示名。</summary>
    public string KindLabel => SceneStyleCatalog.NameOf(Kind);
    /// <summary>卡片头部：序号 · 类型名（类型图标已移除，避免与页内元素混淆）。</summary>
    public string HeaderLine => $"{Index + 1:00} · {KindLabel}";
    /// <summary>类型分组名（页面面板的分组标题）。</summary>
    public string KindCategory => SceneStyleCatalog.CategoryNameOf(Kind);
    /// <summary>类型图标（已停用，恒为空）。</summary>
    public string KindIcon => string.Empty;

    /// <summary>从计划构建。</summary>
    public static SceneCardItem FromSpec(int index, StorySceneSpec spec)
    {
        // A page counts as filled with any point, any series, a big number or a caption; this is
        // looser than NeedsData, which wants at least two points or years.
        bool filled = spec.Points.Count > 0 || spec.Series.Count > 0 || !string.IsNullOrWhiteSpace(spec.BigNumber) || !string.IsNullOrWhiteSpace(spec.Caption);
        var card = new SceneCardItem
        {
            Index = index,
            Kind = spec.Kind,
            Topic = string.IsNullOrWhiteSpace(spec.Topic) ? spec.Heading : spec.Topic,
            Narration = spec.Narration,
            Seconds = spec.EffectiveSeconds,
            IsFilled = filled,
            Underlying = spec
        };
        // Summary depends on Kind and Underlying, which the initializer has just set, so it has to
        // run after construction.
        card.UpdateSummary();
        return card;
    }

    /// <summary>把卡片上能改的字段写回底层计划。</summary>
    public void ApplyToSpec()
    {
        // Heading and Caption are not copied here because their setters already write through to
        // Underlying.
        Underlying.Kind = Kind;
        Underlying.Topic = Topic;
        Underlying.Narration = Narration;
        Underlying.Seconds = Seconds;
        // 标题为空时用主题兜底，避免渲染页标题空白
        if (string.IsNullOrWhiteSpace(Underlying.Heading))
        {
            // Only a blank heading is filled in; an existing heading is kept even if Topic
            // changed.
            Underlying.Heading = Topic;
        }
    }

    /// <summary>根据底层数据刷新摘要与完成标记（数据驱动，不再列每一种页面）。</summary>
    public void UpdateSummary()
    {
        var style = SceneStyleCatalog.Get(Kind);
        // Each case applies only when its data is present; otherwise control falls through to the
        // fallback after the switch. A Points page with zero points skips the first case and ends
        // as "待补数据".
        switch (style.Shape)
        {
            case SceneDataShape.Points when Underlying.Points.Count > 0:
                // Any Points page with at least one point returns here, so a page with a single
                // point shows a count even though NeedsData wants two. The first-point name is
                // read only after the guard ensured one exists.
                Summary = style.Body == SceneBody.Rank ? $"Top {Underlying.Points.Count}"
                        : style.Body == SceneBody.Process ? $"{Underlying.Points.Count} 个环节"
                        : style.Body == SceneBody.Structure ? $"{Underlying.Points.Count} 个节点"
                        : style.Body == SceneBody.Column && style.Variant == "stack" ? $"{Underlying.Points.Count} 项构成"
                        : $"{Underlying.Points.Count} 项 · 首位 {Underlying.Points[0].Name}";
                return;
            case SceneDataShape.Series when Underlying.Years.Count > 0:
                // Only the years are counted, so a page with years but no series still shows a
                // trend count.
                Summary = $"{Underlying.Years.Count} 期趋势";
                return;
            case SceneDataShape.Number when !string.IsNullOrWhiteSpace(Underlying.BigNumber):
                Summary = $"大字 {Underlying.BigNumber}";
                return;
            case SceneDataShape.None:
            {
                int n = Underlying.Sources?.Count ?? 0;
                // Pages with no data shape show a source count or an intro/transition label for
                // the "open" category, and otherwise a text-page label. This case has no guard, so
                // it always returns.
                Summary = style.CategoryId == "open" ? (n > 0 ? $"片头 · {n} 条来源" : "片头/转场") : "文案页";
                return;
            }
        }
        // Text pages report ready from IsFilled; other shapes that missed their guard use
        // NeedsData. A Series page with no years lands here and reads "待补数据".
        Summary = style.Shape == SceneDataShape.Text ? (IsFilled ? "已就绪" : "待补全") : (NeedsData(Underlying, Kind) ? "待补数据" : "已就绪");
    }

    /// <summary>这一页按页面类型是否还缺“样例数据”（文字页与骨架页自足，不警示）。</summary>
    public static bool NeedsData(StorySceneSpec? scene, string? kind = null) => scene is not null && SceneStyleCatalog.ShapeOf(kind ?? scene.Kind) switch
    {
        SceneDataShape.Points => scene.Points.Count < 2,
        SceneDataShape.Series => scene.Years.Count < 2 || scene.Series.Count == 0,
        SceneDataShape.Number => string.IsNullOrWhiteSpace(scene.BigNumber),
        _ => false,
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Object.Equals handles nulls, so assigning the same value raises nothing and returns
        // false, which lets callers skip their extra notifications.
        if (Equals(field, value)) { return false; }
        field = value;
        // The name comes from CallerMemberName, so it is the calling property's name.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
