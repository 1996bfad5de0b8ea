/*
 * Builds the video background picker in code: a wrap of colour swatches, a button that picks an
 * image file, and a reset. Every choice is written to the preferences the creation page and the
 * renderer read (BackgroundType "color"/"image", BackgroundValue, SelectBackgroundPath) and the
 * window closes; MainWindow's Closed hook then has the creation page reload its background. A
 * colour clears both image keys, because SelectBackgroundPath and TakePhotoBackgroundPath win
 * over a colour wherever the background is resolved.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Maui.Storage;
using Microsoft.Win32;

namespace PelbeTro.Views.Dialogs;

public class BackgroundSelectionWindow : Window
{
    private static readonly (string Hex, string Name)[] Colors =
    {
        ("#FFFFFF", "纯白"),
        ("#F5F0E6", "米白"),
        ("#000000", "纯黑"),
        ("#0B1020", "深夜蓝"),
        ("#1E3A5F", "海军蓝"),
        ("#12372A", "墨绿"),
        ("#4A1C2C", "酒红"),
        ("#2B2B2B", "炭灰"),
        ("#FFE8D6", "浅杏"),
        ("#E3F2FD", "浅蓝"),
    };

    public BackgroundSelectionWindow()
    {
        Title = "视频背景";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        Background = (Brush)Application.Current.Resources["BrushPanel"];

        var type = Preferences.Get("BackgroundType", null, null);
        var value = Preferences.Get("BackgroundValue", null, null);

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "选择视频背景",
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.Resources["BrushText"],
            Margin = new Thickness(0, 0, 0, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "纯色或一张本地图片；选中即生效",
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["BrushTextDim"],
            Margin = new Thickness(0, 0, 0, 14)
        });

        var wrap = new WrapPanel();
        foreach (var (hex, name) in Colors)
        {
            bool active = type == "color" && string.Equals(value, hex, System.StringComparison.OrdinalIgnoreCase);
            var swatch = new Button
            {
                Width = 80,
                Height = 56,
                Margin = new Thickness(0, 0, 8, 8),
                ToolTip = name,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                BorderBrush = (Brush)Application.Current.Resources[active ? "BrushAccent" : "BrushBorder"],
                BorderThickness = new Thickness(active ? 3 : 1),
            };
            swatch.Click += (_, _) => SelectColor(hex);
            wrap.Children.Add(swatch);
        }
        panel.Children.Add(wrap);

        var imageBtn = new Button
        {
            Content = type == "image" && !string.IsNullOrWhiteSpace(value) ? "✓ 背景图片：" + System.IO.Path.GetFileName(value) : "选择背景图片...",
            Style = (Style)Application.Current.Resources["BtnSecondary"],
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 8),
            Padding = new Thickness(14, 10, 14, 10)
        };
        imageBtn.Click += (_, _) => PickImage();
        panel.Children.Add(imageBtn);

        var resetBtn = new Button
        {
            Content = "恢复默认（白色）",
            Style = (Style)Application.Current.Resources["BtnSecondary"],
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 10, 14, 10)
        };
        resetBtn.Click += (_, _) =>
        {
            Preferences.Remove("BackgroundType");
            Preferences.Remove("BackgroundValue");
            Preferences.Remove("SelectBackgroundPath");
            Preferences.Remove("TakePhotoBackgroundPath");
            Close();
        };
        panel.Children.Add(resetBtn);

        Content = panel;
    }

    private void SelectColor(string hex)
    {
        Preferences.Set("BackgroundType", "color");
        Preferences.Set("BackgroundValue", hex);
        Preferences.Remove("SelectBackgroundPath");
        Preferences.Remove("TakePhotoBackgroundPath");
        Close();
    }

    private void PickImage()
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择背景图片",
            Filter = "图片 (*.png;*.jpg;*.jpeg;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.webp"
        };
        if (dlg.ShowDialog(this) != true) return;
        Preferences.Set("BackgroundType", "image");
        Preferences.Set("BackgroundValue", dlg.FileName);
        Preferences.Set("SelectBackgroundPath", dlg.FileName);
        Preferences.Remove("TakePhotoBackgroundPath");
        Close();
    }
}
