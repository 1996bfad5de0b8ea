/*
 * Holds one chat message for data binding and works out what its bubble shows and which import
 * buttons it offers. Setting Content runs RebuildRenderableContent, which moves http or https
 * links out of $IMAGE:url$ markers into ImageUrls and writes the remaining text to DisplayContent.
 * It then raises change notices for the properties computed from Content. IsCardContent and
 * IsYearLineContent run regexes over Content each time they are read, and ImportButtonText and
 * SecondaryActionText pick their captions from those results and ImportKind. StoredMessage keeps
 * only the fields written to a local file.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using PelbeTro.Models;
namespace PelbeTro.ViewModels;
/// <summary>
/// 聊天记录：可由玩家输入，也可由 AI 输出。
/// 用于在圆弧中展示历史消息、主题颜色随 IsUser 区分。
/// </summary>
public class ChatMessage : INotifyPropertyChanged
{
    /// <summary>
    /// Stays null until Content is first set; RebuildRenderableContent treats null as an empty
    /// string.
    /// </summary>
    private string _content = null!;

    /// <summary>系统提示气泡（非模型正文），用于高亮样式。</summary>
    private bool _isSystemMessage;

    /// <summary>
    /// 展示用文本：<see cref="Content"/> 去掉 $IMAGE:url$ 标记后的内容。
    /// </summary>
    private string _displayContent = null!;

    /// <summary>是否是教程目标气泡（高亮显示，等待玩家点击）。</summary>
    private bool _isTutorialTarget;

    /// <summary>是否显示教程数字提示（在气泡顶部浮现数字提示）。</summary>
    private bool _showTutorialNumberHint;

    /// <summary>是否显示教程箭头（从气泡指向输入框）。</summary>
    private bool _showTutorialArrow;

    public bool IsSystemMessage
    {
        get => _isSystemMessage;
        set
        {
            _isSystemMessage = value;
            OnPropertyChanged(nameof(IsSystemMessage));
            // HasImportableChartData reads this flag, so its bindings must be told to re-read it.
            OnPropertyChanged(nameof(HasImportableChartData));
        }
    }

    // ── 消息气泡各段 Part 集合（文字/图片交错排列）──────────────
    /// <summary>
    /// 消息各段（文字或图片）。
    /// </summary>
    public ObservableCollection<MessagePart> MessageParts { get; set; } = new();

    // ── $IMAGE:url$ 标记中提取的图片地址 ──────
    /// <summary>消息正文中 $IMAGE:url$ 标记里的图片地址。</summary>
    public ObservableCollection<string> ImageUrls { get; set; } = new();

    // ─── 类级编译正则：避免每次 RebuildRenderableContent 重新编译 ───
    private static readonly System.Text.RegularExpressions.Regex ImageUrlRegex =
        new System.Text.RegularExpressions.Regex(
            @"\$IMAGE:(https?://[^\$]+)\$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    public string Content
    {
        get => _content;
        set
        {
            _content = value;
            // Runs before the notices below, so DisplayContent and ImageUrls are already current
            // when bindings react to Content.
            RebuildRenderableContent();
            OnPropertyChanged(nameof(Content));
            // These properties are computed from Content on every read, so raising notices is the
            // only step needed to refresh them.
            OnPropertyChanged(nameof(IsCardContent));
            OnPropertyChanged(nameof(ImportButtonText));
            OnPropertyChanged(nameof(SecondaryActionText));
        }
    }

    public string DisplayContent
    {
        get => _displayContent;
        set { _displayContent = value; OnPropertyChanged(nameof(DisplayContent)); }
    }
    public bool IsUser { get; set; }
    public bool IsAI => !IsUser;

    public string TimeStamp { get; set; }

    private bool _isThinking;
    public bool IsThinking
    {
        get => _isThinking;
        set
        {
            _isThinking = value;
            OnPropertyChanged(nameof(IsThinking));
            // A message that is still thinking offers no import, and the button caption is
            // refreshed as well.
            OnPropertyChanged(nameof(HasImportableChartData));
            OnPropertyChanged(nameof(ImportButtonText));
        }
    }

    /// <summary>
    /// 教程目标气泡：显示特殊高亮样式，玩家点击后退出教程并结束录音。
    /// </summary>
    public bool IsTutorialTarget
    {
        get => _isTutorialTarget;
        set
        {
            _isTutorialTarget = value;
            // The border colour always follows the flag; "#E0E0E0" matches the field's initial
            // value, so clearing the flag restores the normal look.
            TutorialBorderColor = value ? "Red" : "#E0E0E0";
            OnPropertyChanged(nameof(IsTutorialTarget));
        }
    }

    /// <summary>
    /// 是否显示教程数字提示（在气泡顶部浮现数字提示）。
    /// </summary>
    public bool ShowTutorialNumberHint
    {
        get => _showTutorialNumberHint;
        set { _showTutorialNumberHint = value; OnPropertyChanged(nameof(ShowTutorialNumberHint)); }
    }

    /// <summary>
    /// 是否显示教程箭头（从气泡指向输入框）。
    /// </summary>
    public bool ShowTutorialArrow
    {
        get => _showTutorialArrow;
        set { _showTutorialArrow = value; OnPropertyChanged(nameof(ShowTutorialArrow)); }
    }

    /// <summary>
    /// 边框颜色（教程时红色，正常时灰色）。
    /// </summary>
    private string _tutorialBorderColor = "#E0E0E0";
    public string TutorialBorderColor
    {
        get => _tutorialBorderColor;
        set { _tutorialBorderColor = value; OnPropertyChanged(nameof(TutorialBorderColor)); }
    }

    /// <summary>
    /// 聊天气泡里识别出的“名称 + 数值”数据行。
    /// </summary>
    private ObservableCollection<ChatExtractedDataItem> _extractedChartData = new();

    public ObservableCollection<ChatExtractedDataItem> ExtractedChartData
    {
        get => _extractedChartData;
        set
        {
            // A null assignment becomes an empty collection, so the getter never returns null.
            _extractedChartData = value ?? new ObservableCollection<ChatExtractedDataItem>();
            OnPropertyChanged(nameof(ExtractedChartData));
            OnPropertyChanged(nameof(HasImportableChartData));
            OnPropertyChanged(nameof(ImportButtonText));
        }
    }

    /// <summary>
    /// 是否有可直接导入主窗口的结构化数据。
    /// </summary>
    public bool HasImportableChartData => IsAI && !IsThinking && !IsSystemMessage;

    /// <summary>
    /// 用于快速识别“滚动卡片 / 结构化植入”消息。
    /// 只根据 AI 输出里显式出现的字段标签判断，避免误判普通聊天回复。
    /// </summary>
    public bool IsCardContent
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Content)) return false;
            // A label only counts when a colon follows it, either ASCII or full-width, with
            // optional spaces between, so "核心数据：" matches but a bare "核心数据" in ordinary text does
            // not.
            return Regex.IsMatch(Content, @"(?:卡片标题|卡片名称|核心文案|核心数据|关键数据|口播|播报)\s*[:：]", RegexOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// 是否是跨年线形图内容。
    /// 用于让气泡直接出现调用应用的按钮。
    /// </summary>
    public bool IsYearLineContent
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Content)) return false;
            var content = Content;
            // Both keys are needed: a series key, either the text "series" in double quotes
            // anywhere or a quoted series followed by a colon, and then a quoted values key
            // followed by a colon and "[". For example, {"series":[{"values":[1,2]}]} passes,
            // while a series key with no values array fails.
            if (!content.Contains("\"series\"", StringComparison.OrdinalIgnoreCase) &&
                !Regex.IsMatch(content, @"['""]series['""]\s*[:：]", RegexOptions.IgnoreCase))
                return false;
            return Regex.IsMatch(content, @"['""]values['""]\s*[:：]\s*\[", RegexOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// AI 导入类型标记。
    /// year_pie 表示跨年饼图，按钮需要独立显示。
    /// </summary>
    public string ImportKind { get; set; }

    /// <summary>
    /// 气泡里第一个按钮的显示文案。
    /// 跨年饼图、跨年线形图和普通数据榜单需要分开提示，避免按钮指向错误。
    /// </summary>
    public string ImportButtonText
    {
        get
        {
            // The order of these checks sets priority: year_pie beats line-chart detection,
            // line-chart detection beats card labels, and anything else falls back to plain data
            // import.
            if (ImportKind == "year_pie")
                return "一键生成跨年饼图";
            if (IsYearLineContent)
                return "一键生成跨年线形图";
            if (!IsCardContent)
                return "📥 一键导入数据";
            return "🎬 一键生成滚动卡片";
        }
    }

    /// <summary>
    /// 卡片消息额外提供一个“按数据榜单导入”的备选按钮；
    /// 这样当模型把内容写成名称+数值表格时，玩家仍然能直接喂给右侧图表页。
    /// </summary>
    public string SecondaryActionText => IsYearLineContent
        ? "作为单期数据榜单导入"
        : (IsCardContent ? "作为数据榜单导入" : "改为生成滚动卡片");
    /// <summary>
    /// 从 Content 中收集 $IMAGE:url$ 标记里的图片地址，
    /// 并把去掉标记后的文本写入 DisplayContent。
    /// </summary>
    public void RebuildRenderableContent()
    {
        // The list is cleared first so that setting Content again does not add the same links
        // twice.
        ImageUrls.Clear();

        var raw = _content ?? string.Empty;

        foreach (Match m in ImageUrlRegex.Matches(raw))
        {
            // Whitespace-only captures are skipped here, but the Replace below still removes their
            // markers from the displayed text.
            var url = m.Groups[1].Value?.Trim();
            if (!string.IsNullOrWhiteSpace(url))
                ImageUrls.Add(url);
        }

        // Only markers with an http or https link match, so a marker with any other scheme stays
        // in DisplayContent.
        DisplayContent = ImageUrlRegex.Replace(raw, "").Trim();
        // The collection instance itself never changes; this notice only asks bindings to read
        // ImageUrls again.
        OnPropertyChanged(nameof(ImageUrls));
    }

    /// <summary>
    /// 属性变更通知：WPF 完全依赖此事件刷新绑定。
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        // With no subscribers the event is null and the call does nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
/// <summary>
/// 持久化聊天记录：
/// 用于写入本地文件。
/// </summary>
public class StoredMessage
{
    /// <summary>
    /// Only these four values are kept; ImageUrls and DisplayContent can be rebuilt from Content
    /// through ChatMessage's Content setter.
    /// </summary>
    public string Content { get; set; }
    public bool IsUser { get; set; }
    public string TimeStamp { get; set; }
    public bool IsSystemMessage { get; set; }
}
