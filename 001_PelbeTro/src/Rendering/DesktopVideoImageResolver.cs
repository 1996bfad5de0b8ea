/*
 * Resolves the images the video renderers ask for by key or path: an existing file path is decoded
 * as is; a bare name such as "logo.png" or a particle key is looked up in the program's image
 * folders. Anything absent or undecodable gives null, which every caller treats as "draw without".
 */
using System.IO;
using SkiaSharp;

namespace PelbeTro.Rendering;

public static class DesktopVideoImageResolver
{
    private static readonly string[] ImageFolders =
    {
        Path.Combine("Assets", "Images"),
        "Assets",
        Path.Combine("Resources", "Images"),
        "Images",
    };

    public static SKImage? Resolve(string keyOrPath)
    {
        if (string.IsNullOrWhiteSpace(keyOrPath)) return null;
        try
        {
            var file = FindFile(keyOrPath);
            if (file is null) return null;
            using var data = SKData.Create(file);
            return data is null ? null : SKImage.FromEncodedData(data);
        }
        catch
        {
            return null;
        }
    }

    private static string? FindFile(string keyOrPath)
    {
        if (keyOrPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || keyOrPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;
        if (Path.IsPathRooted(keyOrPath)) return File.Exists(keyOrPath) ? keyOrPath : null;

        var name = Path.GetFileName(keyOrPath);
        foreach (var folder in ImageFolders)
        {
            var candidate = Path.Combine(AppContext.BaseDirectory, folder, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
