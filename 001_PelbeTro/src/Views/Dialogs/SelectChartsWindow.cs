/*
 * Builds the chart-type picker in code, with one button per chart type. The three cross-year types
 * appear only when the current dataset has years. The current type gets a check mark, and a click
 * stores the chosen id under SwitchChartTypeVal and closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Maui.Storage;
using PelbeTro.Service.TimeSeries;

namespace PelbeTro.Views.Dialogs;

public class SelectChartsWindow : Window
{
    /// <summary>
    /// Ids are what gets stored; labels are only shown on the buttons.
    /// </summary>
    private static readonly (string Id, string Label)[] Items =
    {
        ("bar", "条形排名图"),
        ("line", "线形趋势图"),
        ("pie", "比例饼图"),
        ("card_scroll", "卡片滚动"),
        ("race", "跨年跳动榜单"),
        ("year_line", "跨年份线形图"),
        ("year_pie", "跨年份饼图"),
    };

    public SelectChartsWindow()
    {
        Title = "选择图表类型";
        Width = 430;
        SizeToContent = SizeToContent.Height;
        Background = (Brush)Application.Current.Resources["BrushPanel"];

        var ds = TimeSeriesStore.GetCurrentDataset();
        // No dataset, or a YearCount of 0, hides race, year_line and year_pie.
        bool hasMultiYear = ds != null && ds.YearCount > 0;

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "选择图表类型",
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.Resources["BrushText"],
            Margin = new Thickness(0, 0, 0, 14)
        });

        string current = Appsetting.CurrentChartType;
        foreach (var (id, zh) in Items)
        {
            if (!hasMultiYear && (id == "race" || id == "year_line" || id == "year_pie")) continue;
            var btn = new Button
            {
                Content = zh,
                Style = (Style)Application.Current.Resources["BtnSecondary"],
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(14, 10, 14, 10),
                Tag = id
            };
            // The mark comes from Appsetting.CurrentChartType, while a click only writes the
            // preference.
            if (id == current) btn.Content = "✓ " + zh;
            btn.Click += (_, _) =>
            {
                Preferences.Set("SwitchChartTypeVal", id);
                Close();
            };
            panel.Children.Add(btn);
        }

        Content = panel;
    }
}
