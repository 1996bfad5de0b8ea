/*
 * Applies and switches the StudioTheme. Each theme is one ResourceDictionary under Themes/ with the
 * same keys; App.xaml merges the dark one, Initialize swaps in the saved choice and Toggle swaps
 * the other one in, saves it under the "StudioTheme" preference and raises ThemeChanged. Views
 * read the brushes through DynamicResource, so they follow the swap without rebuilding.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Maui.Storage;

namespace PelbeTro.Services
{
    /// <summary>主题切换（暗色 / 亮色），选择保存在 Preferences。</summary>
    public static class ThemeService
    {
        private const string PreferenceKey = "StudioTheme";

        public static StudioTheme Current { get; private set; }

        public static bool IsLight => Current == StudioTheme.Light;

        /// <summary>Raised after Toggle has swapped the dictionaries.</summary>
        public static event EventHandler ThemeChanged;

        /// <summary>启动时应用保存的主题；没有保存或无法识别时为暗色。</summary>
        public static void Initialize()
        {
            Enum.TryParse(Preferences.Get(PreferenceKey, nameof(StudioTheme.Dark)), out StudioTheme saved);
            Apply(saved);
        }

        public static void Toggle()
        {
            Apply(IsLight ? StudioTheme.Dark : StudioTheme.Light);
            Preferences.Set(PreferenceKey, Current.ToString());
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        private static void Apply(StudioTheme theme)
        {
            Current = theme;
            var merged = Application.Current.Resources.MergedDictionaries;
            // 先移除上一套主题字典，再并入新的一套
            foreach (var old in merged.Where(d => d.Source?.OriginalString.Contains("/Themes/") == true).ToList())
                merged.Remove(old);
            merged.Add(new ResourceDictionary
            {
                Source = new Uri($"/PelbeTro;component/src/Themes/{theme}.xaml", UriKind.Relative)
            });
        }
    }
}
