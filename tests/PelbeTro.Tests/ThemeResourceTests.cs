using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>
/// The views look their brushes and styles up by key (DynamicResource in XAML, FindResource and
/// Resources[...] in code), and FindResource throws on a missing key, so both theme dictionaries
/// that ThemeService swaps must define every key asked for. Read as text: WPF does not run here.
/// </summary>
public class ThemeResourceTests
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    [Fact]
    public void EveryResourceKeyAskedForIsDefinedInBothThemes()
    {
        var src = Path.Combine(RepoRoot(), "001_PelbeTro", "src");
        var themes = Path.Combine(src, "Themes");
        var asked = new SortedSet<string>(StringComparer.Ordinal);

        foreach (var file in Directory.EnumerateFiles(src, "*.xaml", SearchOption.AllDirectories))
        {
            if (file.StartsWith(themes)) continue;
            var text = File.ReadAllText(file);
            // Keys the file defines for itself (Window.Resources …) are not the themes' business.
            var local = XDocument.Parse(text).Descendants().Select(e => (string?)e.Attribute(X + "Key")).ToHashSet();
            foreach (Match m in Regex.Matches(text, @"\{(?:Dynamic|Static)Resource\s+(\w+)\s*\}"))
                if (!local.Contains(m.Groups[1].Value)) asked.Add(m.Groups[1].Value);
        }

        foreach (var file in Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(file);
            // Literals handed to a lookup, and the theme-named literals passed around before one.
            foreach (Match call in Regex.Matches(text, @"(?:FindResource\(|Resources\[)([^;]*?)[\)\]]"))
                foreach (Match lit in Regex.Matches(call.Groups[1].Value, "\"(\\w+)\""))
                    asked.Add(lit.Groups[1].Value);
            foreach (Match lit in Regex.Matches(text, "\"((?:Brush|Btn)[A-Z]\\w*|Chip)\""))
                asked.Add(lit.Groups[1].Value);
        }

        Assert.Contains("BrushWindowBg", asked);
        foreach (var theme in new[] { "Dark.xaml", "Light.xaml" })
        {
            var defined = XDocument.Load(Path.Combine(themes, theme)).Root!.Elements()
                .Select(e => (string?)e.Attribute(X + "Key")).ToHashSet();
            Assert.Equal(Array.Empty<string>(), asked.Where(k => !defined.Contains(k)).ToArray());
        }

        // App.xaml starts on the dark dictionary, the same path ThemeService swaps.
        Assert.Contains("/PelbeTro;component/src/Themes/Dark.xaml", File.ReadAllText(Path.Combine(src, "App.xaml")));
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "PelbeTro.sln"))) dir = dir.Parent;
        return dir.FullName;
    }
}
