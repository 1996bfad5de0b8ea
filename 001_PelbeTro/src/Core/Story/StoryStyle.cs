/*
 * Defines color schemes for story rendering and a catalog that resolves them by id. StoryStyle
 * holds background colors, ink tones, three accents and flags for background overlays, plus
 * helpers that cycle accents for data series and lighten or darken colors. StoryStyleLibrary keeps
 * three fixed schemes and returns the first for any blank or unknown id.
 */
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>
/// 配色方案：背景、文字与强调色。画面基调对齐 1028 参考片的"暗夜科技"路线：
/// 深蓝黑底 + 半透明蓝面板 + 青蓝/冰青/琥珀三色块高光。
/// "明亮商务"与"手绘纸感"提供另外两套心情。
/// </summary>
public sealed class StoryStyle
{
    /// <summary>
    /// Defaults apply only to a style built without these values; every catalog entry sets them
    /// explicitly.
    /// </summary>
    public string Id { get; init; } = "night-tech";

    public string Name { get; init; } = "暗夜科技";

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// The renderer also clears to this color before drawing the background.
    /// </summary>
    public SKColor BgTop { get; init; }

    public SKColor BgBottom { get; init; }

    public SKColor BgGlow { get; init; }

    public SKColor Ink { get; init; }

    public SKColor InkDim { get; init; }

    public SKColor InkFaint { get; init; }

    /// <summary>主强调色（示例图里的青蓝）。</summary>
    public SKColor Accent { get; init; }

    /// <summary>第二强调色（冰青）。</summary>
    public SKColor Accent2 { get; init; }

    /// <summary>第三强调色（琥珀）。</summary>
    public SKColor Accent3 { get; init; }

    /// <summary>几何块颜色基调，实际绘制时在它之上叠一层强调渐变。</summary>
    public SKColor BlockBase { get; init; }

    /// <summary>是否叠加星点。</summary>
    public bool Stars { get; init; }

    public bool Grid { get; init; }

    public bool Grain { get; init; }

    public bool Vignette { get; init; }

    /// <summary>
    /// A new array in Accent, Accent2, Accent3 order is built on every read.
    /// </summary>
    public SKColor[] Accents => new[] { Accent, Accent2, Accent3 };

    /// <summary>
    /// Wraps any index, negatives included: 4 gives 1 (Accent2), and −1 gives ((−1 % 3) + 3) % 3 =
    /// 2 (Accent3).
    /// </summary>
    public SKColor SeriesColor(int index) => Accents[((index % Accents.Length) + Accents.Length) % Accents.Length];

    /// <summary>
    /// Moves each channel toward 255 by amount and keeps alpha; red 100 at 0.5 gives 100 + 155 ×
    /// 0.5 = 177.5, cast to 177.
    /// </summary>
    public static SKColor Lighten(SKColor c, float amount)
        => new((byte)Math.Clamp(c.Red + (255 - c.Red) * amount, 0, 255),
               (byte)Math.Clamp(c.Green + (255 - c.Green) * amount, 0, 255),
               (byte)Math.Clamp(c.Blue + (255 - c.Blue) * amount, 0, 255), c.Alpha);

    /// <summary>
    /// Scales each channel toward 0 and keeps alpha; 200 at 0.25 gives 150, and amounts above 1
    /// clamp to black.
    /// </summary>
    public static SKColor Darken(SKColor c, float amount)
        => new((byte)Math.Clamp(c.Red * (1 - amount), 0, 255),
               (byte)Math.Clamp(c.Green * (1 - amount), 0, 255),
               (byte)Math.Clamp(c.Blue * (1 - amount), 0, 255), c.Alpha);

    public static SKColor Alpha(SKColor c, byte a) => c.WithAlpha(a);
}

/// <summary>颜色助手的扩展写法，转到 StoryStyle / SceneBodyShared 的静态方法。</summary>
public static class StoryColorExtensions
{
    public static SKColor Lighten(this SKColor c, float amount) => StoryStyle.Lighten(c, amount);
    public static SKColor Contrast(this SKColor c) => SceneBodyShared.Contrast(c);
}

/// <summary>配色目录与按 Id 解析。</summary>
public static class StoryStyleLibrary
{
    /// <summary>
    /// Order matters: the first entry is the fallback Get returns.
    /// </summary>
    private static readonly List<StoryStyle> Styles = new()
    {
        new StoryStyle
        {
            Id = "night-tech",
            Name = "暗夜科技",
            Description = "深蓝夜色 + 青蓝发光，参考片同款语法",
            BgTop = new SKColor(0x03, 0x06, 0x0F),
            BgBottom = new SKColor(0x0A, 0x18, 0x33),
            BgGlow = new SKColor(0x1E, 0x55, 0x9C),
            Ink = new SKColor(0xEA, 0xF3, 0xFF),
            InkDim = new SKColor(0x98, 0xAF, 0xD2),
            InkFaint = new SKColor(0x5C, 0x71, 0x94),
            Accent = new SKColor(0x5A, 0xB6, 0xFF),
            Accent2 = new SKColor(0x7C, 0xF2, 0xD6),
            Accent3 = new SKColor(0xFF, 0xB3, 0x5C),
            BlockBase = new SKColor(0x16, 0x40, 0x6F),
            Stars = true,
            Grid = true,
            Grain = true,
            Vignette = true
        },
        new StoryStyle
        {
            Id = "bright-biz",
            Name = "明亮商务",
            Description = "浅色背景 + 蓝橙对比，适合严肃汇报",
            BgTop = new SKColor(0xFF, 0xFF, 0xFF),
            BgBottom = new SKColor(0xE6, 0xEE, 0xFA),
            BgGlow = new SKColor(0xC9, 0xDD, 0xFF),
            Ink = new SKColor(0x0F, 0x1D, 0x33),
            InkDim = new SKColor(0x55, 0x69, 0x86),
            InkFaint = new SKColor(0x92, 0xA2, 0xB8),
            Accent = new SKColor(0x2B, 0x6E, 0xF6),
            Accent2 = new SKColor(0x00, 0xA8, 0x99),
            Accent3 = new SKColor(0xFF, 0x7A, 0x45),
            BlockBase = new SKColor(0x3B, 0x7B, 0xEA),
            Stars = false,
            Grid = true,
            Grain = false,
            Vignette = false
        },
        new StoryStyle
        {
            Id = "paper-ink",
            Name = "手绘纸感",
            Description = "暖纸底 + 墨色线条，适合人文叙事",
            BgTop = new SKColor(0xF7, 0xF1, 0xE5),
            BgBottom = new SKColor(0xE5, 0xD8, 0xC1),
            BgGlow = new SKColor(0xD9, 0xC6, 0xA2),
            Ink = new SKColor(0x2B, 0x21, 0x18),
            InkDim = new SKColor(0x6A, 0x5A, 0x47),
            InkFaint = new SKColor(0xA3, 0x92, 0x7B),
            Accent = new SKColor(0xBE, 0x4E, 0x38),
            Accent2 = new SKColor(0x3D, 0x6C, 0x5E),
            Accent3 = new SKColor(0xC4, 0x96, 0x3C),
            BlockBase = new SKColor(0x8B, 0x69, 0x49),
            Stars = false,
            Grid = false,
            Grain = true,
            Vignette = true
        }
    };

    public static IReadOnlyList<StoryStyle> All => Styles;

    public static StoryStyle Get(string? id)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            // The id is trimmed and compared case-insensitively, so " Paper-Ink " finds paper-ink.
            var found = Styles.FirstOrDefault(s => string.Equals(s.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
        }

        // A blank or unknown id falls back to night-tech instead of failing.
        return Styles[0];
    }
}
