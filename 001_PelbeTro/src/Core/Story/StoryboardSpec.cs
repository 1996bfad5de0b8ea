/*
 * The storyboard model: a StoryboardSpec holds the film's title, style id, output size, frame rate
 * and bit rate, and an ordered list of StorySceneSpec pages. A page carries its kind (a style id
 * from SceneStyleCatalog), its texts, its seconds and its data in one of three shapes: Points
 * (name + value), Years with Series, or BigNumber with BigLabel. All types are plain mutable
 * classes with parameterless constructors, so StoryPresets can save and load them with Newtonsoft.
 */
using Newtonsoft.Json;

namespace PelbeTro.Core.Story;

/// <summary>类目数据点：名称 + 数值。</summary>
public sealed class StoryPoint
{
    public StoryPoint()
    {
    }

    public StoryPoint(string name, double value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; set; } = string.Empty;
    public double Value { get; set; }
}

/// <summary>一条年份序列：名称 + 与 Years 一一对应的数值。</summary>
public sealed class StorySeries
{
    public StorySeries()
    {
    }

    public StorySeries(string name, IEnumerable<double> values)
    {
        Name = name;
        Values = values?.ToList() ?? new List<double>();
    }

    public string Name { get; set; } = string.Empty;
    public List<double> Values { get; set; } = new();
}

/// <summary>分镜里的一页（一场）。</summary>
public sealed class StorySceneSpec
{
    /// <summary>样式 id（SceneStyleCatalog），决定画面与数据形态。</summary>
    public string Kind { get; set; } = "title";
    public string Topic { get; set; } = string.Empty;
    public string Heading { get; set; } = string.Empty;
    public string Caption { get; set; } = string.Empty;
    public string Narration { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string BigNumber { get; set; } = string.Empty;
    public string BigLabel { get; set; } = string.Empty;

    /// <summary>本页时长（秒）；0 或负数表示未定，按样式建议时长走。</summary>
    public double Seconds { get; set; }

    public List<string> Sources { get; set; } = new();
    public List<StoryPoint> Points { get; set; } = new();
    public List<string> Years { get; set; } = new();
    public List<StorySeries> Series { get; set; } = new();

    /// <summary>实际时长：未定时取样式的建议时长。</summary>
    [JsonIgnore]
    public double EffectiveSeconds => Seconds > 0 ? Seconds : SceneStyleCatalog.DefaultSecondsOf(Kind);

    /// <summary>把反序列化或手改留下的空值补齐。</summary>
    internal void Normalize()
    {
        Kind = string.IsNullOrWhiteSpace(Kind) ? "title" : Kind.Trim();
        Topic ??= string.Empty;
        Heading ??= string.Empty;
        Caption ??= string.Empty;
        Narration ??= string.Empty;
        Unit ??= string.Empty;
        BigNumber ??= string.Empty;
        BigLabel ??= string.Empty;
        Sources ??= new List<string>();
        Points ??= new List<StoryPoint>();
        Years ??= new List<string>();
        Series ??= new List<StorySeries>();
        Points.RemoveAll(p => p == null);
        Series.RemoveAll(s => s == null);
        foreach (var p in Points) p.Name ??= string.Empty;
        foreach (var s in Series) s.Values ??= new List<double>();
    }
}

/// <summary>一部动态叙事片的分镜稿。</summary>
public sealed class StoryboardSpec
{
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;

    /// <summary>整体风格 id（StoryStyleLibrary）。</summary>
    public string Style { get; set; } = "night-tech";

    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int Fps { get; set; } = 30;
    public int BitRate { get; set; } = 12_000_000;

    public List<StorySceneSpec> Scenes { get; set; } = new();

    /// <summary>各页实际时长之和（秒）。</summary>
    [JsonIgnore]
    public double TotalSeconds => Scenes?.Sum(s => s.EffectiveSeconds) ?? 0;

    /// <summary>
    /// 读出前的统一收口：补空值、去空场；尺寸取正偶数（yuv420p 编码要求），帧率与码率给默认值。
    /// </summary>
    public void Normalize()
    {
        Title ??= string.Empty;
        Subtitle ??= string.Empty;
        if (string.IsNullOrWhiteSpace(Style)) Style = "night-tech";
        if (Width <= 0) Width = 1920;
        if (Height <= 0) Height = 1080;
        Width = Math.Max(2, Width & ~1);
        Height = Math.Max(2, Height & ~1);
        if (Fps <= 0) Fps = 30;
        if (BitRate <= 0) BitRate = 12_000_000;
        Scenes ??= new List<StorySceneSpec>();
        Scenes.RemoveAll(s => s == null);
        foreach (var scene in Scenes) scene.Normalize();
    }
}
