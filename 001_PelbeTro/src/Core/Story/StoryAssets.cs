/*
 * Precomputes drawing resources for one canvas size: a seeded star list, a tiled grain shader, a
 * typeface able to render Chinese text and a bold face for figures. The constructor resolves fonts
 * first and then draws star positions from a Rng. It then builds the grain tile from a second
 * sequence derived from the same seed, so equal size and seed always give the same stars and
 * grain. Dispose releases the shader, the bitmap and the typefaces held by the instance.
 */
using SkiaSharp;

namespace PelbeTro.Core.Story;

/// <summary>
/// The texture layer.
///
/// Everything here is computed once, sized to the story canvas, and shared
/// by reference: the star field, the paper-grain shader and the typefaces.
/// </summary>
public sealed class StoryAssets : IDisposable
{
    /// <summary>
    /// Immutable star record; Alpha is the base opacity and Phase an angle in radians between 0 and
    /// 2π.
    /// </summary>
    public readonly struct Star
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Radius;
        public readonly byte Alpha;
        public readonly float Phase;

        public Star(float x, float y, float radius, byte alpha, float phase)
        {
            X = x;
            Y = y;
            Radius = radius;
            Alpha = alpha;
            Phase = phase;
        }
    }

    /// <summary>
    /// The grain bitmap is kept as a field so it can be disposed together with the shader built
    /// from it.
    /// </summary>
    private readonly SKBitmap _grainBitmap;

    public List<Star> Stars { get; } = [];
    /// <summary>
    /// Stays null when the grain bitmap could not be built; the backdrop code checks for that
    /// before drawing grain.
    /// </summary>
    public SKShader GrainShader { get; private set; }
    public SKTypeface CjkTypeface { get; }
    public SKTypeface DisplayTypeface { get; }

    public StoryAssets(int width, int height, int starCount = 260, uint seed = 20261028u)
    {
        CjkTypeface = ResolveCjk();
        DisplayTypeface = ResolveDisplay(CjkTypeface);

        // Values are drawn in a fixed order per star (x, y, radius, alpha, phase). Reordering
        // these calls moves every star even with the same seed.
        var rng = new StoryCanvas.Rng(seed);
        for (var i = 0; i < starCount; i++)
        {
            var x = (float)rng.Range(0, width);
            // Stars stay in the top 92% of the height; at 1080 pixels none lands below 993.6.
            var y = (float)rng.Range(0, height * 0.92);
            var radius = (float)rng.Range(0.5, 2.1);
            // The byte cast truncates, so alpha ranges from 18 to 119 and reaches 120 only when
            // Next returns exactly 1.
            var alpha = (byte)rng.Range(18, 120);
            // Each star gets its own twinkle phase, so no two stars share a rhythm.
            var phase = (float)rng.Range(0, Math.PI * 2);
            Stars.Add(new Star(x, y, radius, alpha, phase));
        }

        _grainBitmap = BuildGrain(seed);
        if (_grainBitmap != null)
        {
            GrainShader = SKShader.CreateBitmap(_grainBitmap, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat);
        }
    }

    /// <summary>
    /// The data typeface.
    ///
    /// Figures want a bold display face, so the first installed candidate is
    /// taken in bold; when none of them is present this settles for the
    /// Chinese face.
    /// </summary>
    private static SKTypeface ResolveDisplay(SKTypeface fallback)
    {
        foreach (var family in new[] { "Bahnschrift", "DIN Alternate", "Arial Black", "Impact", "Segoe UI" })
        {
            var typeface = SKTypeface.FromFamilyName(family, SKFontStyle.Bold);
            // A lookup that reports the family name Default is treated as a miss, and the loop
            // moves on to the next candidate.
            if (typeface is not null && typeface.FamilyName != "Default")
            {
                return typeface;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Resolves a typeface that can render Chinese text.
    ///
    /// The character match wins wherever it works; the named list is only the
    /// escape hatch, and the default typeface is the last resort.
    /// </summary>
    private static SKTypeface ResolveCjk()
    {
        // MatchCharacter asks the font manager for any installed face with a glyph for this code
        // point, independent of family names.
        var match = SKFontManager.Default.MatchCharacter('\u6c49');
        if (match is not null)
        {
            return match;
        }

        foreach (var family in new[] { "Microsoft YaHei", "微软雅黑", "SimHei", "Noto Sans CJK SC" })
        {
            var typeface = SKTypeface.FromFamilyName(family);
            if (typeface is not null && typeface.FamilyName != "Default")
            {
                return typeface;
            }
        }

        return SKTypeface.Default;
    }

    /// <summary>
    /// Low-contrast noise tile. The draw site tiles it with Repeat/Repeat and
    /// draws it at modest alpha, which is what keeps the “paper” discreet
    /// instead of muddy.
    /// </summary>
    private static SKBitmap BuildGrain(uint seed)
    {
        const int size = 160;
        try
        {
            var bitmap = new SKBitmap(new SKImageInfo(size, size, SKColorType.Bgra8888, SKAlphaType.Premul));
            // XOR with a constant gives the grain its own random sequence, still fixed by the
            // seed, instead of repeating the star sequence.
            var rng = new StoryCanvas.Rng(seed ^ 0x51ED_270Bu);
            unsafe
            {
                var pixels = (byte*)bitmap.GetPixels();
                for (var y = 0; y < size; y++)
                {
                    for (var x = 0; x < size; x++)
                    {
                        // RowBytes is used for the row stride rather than size × 4, and each pixel
                        // takes four bytes in BGRA order.
                        var offset = y * bitmap.RowBytes + x * 4;
                        // Sparse fibres rather than dense noise: most pixels
                        // stay neutral, a minority darken. Dense noise reads
                        // as grey static and kills the contrast of small text.
                        var darkened = rng.Next() > 0.82;
                        // About 18% of pixels pass the 0.82 test and get an alpha of 30 to 120;
                        // the rest stay fully transparent. Neutral pixels skip the Range call, so
                        // the sequence advances by one or two values per pixel.
                        var alpha = (byte)(darkened ? rng.Range(30, 120) : 0);
                        pixels[offset + 0] = 0;
                        pixels[offset + 1] = 0;
                        pixels[offset + 2] = 0;
                        pixels[offset + 3] = alpha;
                    }
                }
            }
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        GrainShader?.Dispose();
        _grainBitmap?.Dispose();
        CjkTypeface?.Dispose();
        // DisplayTypeface falls back to the very object in CjkTypeface when no display family
        // resolves. This check keeps that object from being disposed twice.
        if (!ReferenceEquals(DisplayTypeface, CjkTypeface))
        {
            DisplayTypeface?.Dispose();
        }
    }
}
