/*
 * Keeps chart series on the machine as a JSON list in app preferences under one key, and rebuilds
 * that list on load. Save flattens each PilotInfo to a DTO and stores its paint as a #RRGGBB
 * string. Load reverses this and gives each item a solid paint. Both methods swallow errors: a
 * failed save leaves the previous value in place, and a failed load gives an empty collection.
 */
using System.Collections.ObjectModel;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using PelbeTro.Models;
using PelbeTro.Models.DTOS;
using SkiaSharp;

namespace PelbeTro.Service.CreatVideo;

public static class LocalChartDataStore
{
    /// <summary>
    /// Save, Load, HasData and Clear all use this one preferences key.
    /// </summary>
    private const string LocalSeriesDataKey = "LocalSeriesData";

    public static void Save(ObservableCollection<PilotInfo> seriesData)
    {
        try
        {
            // A null or empty list removes the stored entry rather than saving an empty array, so
            // HasData then reports false.
            if (seriesData == null || seriesData.Count == 0)
            {
                Clear();
                return;
            }

            // A missing value becomes 0, missing paths become empty strings, and a missing paint
            // color becomes the fallback hex.
            string json = JsonConvert.SerializeObject(seriesData
                .Select(x => new LocalPilotInfoDto
                {
                    Name = x.Name,
                    Value = x.Value ?? 0,
                    ColorHex = ToColorHex(x.Paint?.Color),
                    VideoPicture = x._VideoPicture ?? string.Empty,
                    VoicePath = x.VoicePath ?? string.Empty,
                })
                .ToList());
            Preferences.Set(LocalSeriesDataKey, json);
        }
        catch (Exception)
        {
        }
    }

    public static ObservableCollection<PilotInfo> Load()
    {
        try
        {
            string json = Preferences.Get(LocalSeriesDataKey, string.Empty);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new ObservableCollection<PilotInfo>();
            }

            List<LocalPilotInfoDto> items = JsonConvert.DeserializeObject<List<LocalPilotInfoDto>>(json);
            // A stored JSON null gives a null list, which is handled here as empty.
            if (items == null || items.Count == 0)
            {
                return new ObservableCollection<PilotInfo>();
            }

            return new ObservableCollection<PilotInfo>(items.Select(x => new PilotInfo(
                x.Name,
                x.Value,
                new SolidColorPaint(ParseColor(x.ColorHex)),
                x.VideoPicture,
                x.VoicePath)));
        }
        catch (Exception)
        {
            return new ObservableCollection<PilotInfo>();
        }
    }

    public static bool HasData()
    {
        // Returns true for any non-blank stored string, even one that Load would fail to parse.
        return !string.IsNullOrWhiteSpace(Preferences.Get(LocalSeriesDataKey, string.Empty));
    }

    public static void Clear()
    {
        Preferences.Remove(LocalSeriesDataKey);
    }

    /// <summary>
    /// Blank or unparseable input falls back to the same default color that ToColorHex writes.
    /// </summary>
    private static SKColor ParseColor(string? colorHex)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(colorHex))
            {
                return SKColor.Parse(colorHex);
            }
        }
        catch
        {
        }

        return SKColor.Parse("#5698c3");
    }

    private static string ToColorHex(SKColor? color)
    {
        try
        {
            if (color is { } value)
            {
                // Alpha is dropped. For example, red 255, green 16 and blue 0 give #FF1000.
                return $"#{value.Red:X2}{value.Green:X2}{value.Blue:X2}";
            }
        }
        catch
        {
        }

        return "#5698c3";
    }
}
