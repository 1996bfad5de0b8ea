/*
 * Stores a series-name-to-hex-colour map as JSON in MAUI Preferences under one key. Every read
 * reloads and parses the whole map, and every write serialises all of it again. ApplyAll pushes
 * saved colours onto Appsetting.SeriesData paints. NextAutoColor assigns and persists palette
 * colours to unnamed series.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Threading;
using LiveChartsCore.SkiaSharpView.Painting;
using Newtonsoft.Json;
using PelbeTro.Models;
using SkiaSharp;

namespace PelbeTro.Views.Dialogs;

/// <summary>
/// 自定义系列颜色：写入首选项，供 WPF 竞速条与 LiveCharts 折线图共用。
/// </summary>
internal static class SeriesColorMap
{
    private const string Key = "SeriesColors";
    /// <summary>
    /// Shared across threads and only changed through Interlocked in NextAutoColor.
    /// </summary>
    private static int _autoIndex;

    public static readonly string[] Palette =
    {
        "#5698c3","#f39c12","#2ecc71","#e74c3c","#9b59b6",
        "#1abc9c","#34495e","#e67e22","#3498db","#95a5a6"
    };

    public static Dictionary<string, string> Load()
    {
        try
        {
            // A missing key, bad JSON or a null result all yield an empty map, because the catch
            // swallows every failure.
            var json = Microsoft.Maui.Storage.Preferences.Get(Key, null!);
            if (!string.IsNullOrWhiteSpace(json))
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json)
                    ?? new Dictionary<string, string>();
        }
        catch { }
        return new Dictionary<string, string>();
    }

    public static void Set(string name, string hex)
    {
        var map = Load();
        map[name] = hex;
        Microsoft.Maui.Storage.Preferences.Set(Key, JsonConvert.SerializeObject(map));
    }

    public static string? Get(string name)
        => Load().TryGetValue(name, out var h) ? h : null;

    /// <summary>启动/加载后，将已保存颜色写回 Appsetting，供折线图 Series 使用。</summary>
    public static void ApplyAll()
    {
        var map = Load();
        if (map.Count == 0) return;
        foreach (var p in Appsetting.SeriesData)
        {
            if (map.TryGetValue(p.Name, out var hex) && !string.IsNullOrWhiteSpace(hex))
                p.Paint = new SolidColorPaint(SKColor.Parse(hex));
        }
    }

    /// <summary>
    /// A series with a saved colour keeps it. Otherwise the counter is incremented before indexing,
    /// so the first auto colour is Palette[1] and the cycle repeats every 10 names.
    /// </summary>
    public static string NextAutoColor(string name)
    {
        var existing = Get(name);
        if (!string.IsNullOrWhiteSpace(existing)) return existing!;
        var c = Palette[Interlocked.Increment(ref _autoIndex) % Palette.Length];
        Set(name, c);
        return c;
    }

    /// <summary>
    /// Empty or unparsable hex gives gray instead of an exception.
    /// </summary>
    public static Brush ToBrush(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return System.Windows.Media.Brushes.Gray;
        try { return (Brush)new BrushConverter().ConvertFromString(hex)!; }
        catch { return System.Windows.Media.Brushes.Gray; }
    }
}
