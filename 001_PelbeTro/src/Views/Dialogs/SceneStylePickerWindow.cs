/*
 * Builds the page-style picker in code: a search box over SceneStyleCatalog and a wrap of cards,
 * one per style, grouped by category in catalog order, with the page's current style highlighted.
 * Each card shows a small preview of the style's sample scene (SceneStyleSample) drawn in the
 * storyboard's overall style; previews are rendered one by one off the UI thread after the window
 * opens. Clicking a card sets SelectedStyleId and closes the window with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeTro.Core.Story;
using SkiaSharp;

namespace PelbeTro.Views.Dialogs;

public class SceneStylePickerWindow : Window
{
    private readonly string _kind;
    private readonly string _storyStyle;
    private readonly StackPanel _list = new();
    private readonly Dictionary<string, Image> _previews = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ImageSource> _previewCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>确认时选中的样式 id；取消为 null。</summary>
    public string? SelectedStyleId { get; private set; }

    /// <param name="kind">当前页的样式 id（高亮显示）。</param>
    /// <param name="styleId">整片配色 id，预览按它着色。</param>
    public SceneStylePickerWindow(string kind, string styleId)
    {
        _kind = kind ?? string.Empty;
        _storyStyle = string.IsNullOrWhiteSpace(styleId) ? "night-tech" : styleId;
        Title = "选择页面样式";
        Width = 900;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.Resources["BrushPanel"];

        var root = new DockPanel { Margin = new Thickness(20) };
        var search = new TextBox { Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(6, 4, 6, 4) };
        search.TextChanged += (_, _) => Fill(search.Text);
        DockPanel.SetDock(search, Dock.Top);
        root.Children.Add(search);
        root.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        Fill(string.Empty);
        Loaded += async (_, _) => await RenderPreviewsAsync();
    }

    /// <summary>按检索词重建卡片，按类别分组。</summary>
    private void Fill(string query)
    {
        _list.Children.Clear();
        _previews.Clear();
        var hits = SceneStyleCatalog.Search(query);
        foreach (var category in SceneStyleCatalog.Categories.OrderBy(c => c.Order))
        {
            var styles = hits.Where(s => string.Equals(s.CategoryId, category.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            if (styles.Count == 0) continue;

            _list.Children.Add(new TextBlock
            {
                Text = category.Name + " · " + category.Description,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)Application.Current.Resources["BrushText"],
                Margin = new Thickness(0, 8, 0, 8)
            });
            var wrap = new WrapPanel();
            foreach (var style in styles)
            {
                wrap.Children.Add(BuildCard(style));
            }
            _list.Children.Add(wrap);
        }
    }

    private Button BuildCard(SceneStyleDescriptor style)
    {
        bool current = string.Equals(style.Id, _kind, StringComparison.OrdinalIgnoreCase);
        var image = new Image { Width = 192, Height = 108, Stretch = Stretch.Uniform };
        if (_previewCache.TryGetValue(style.Id, out var cached)) image.Source = cached;
        _previews[style.Id] = image;

        var body = new StackPanel();
        body.Children.Add(image);
        body.Children.Add(new TextBlock
        {
            Text = (current ? "✓ " : string.Empty) + style.Name,
            Foreground = (Brush)Application.Current.Resources["BrushText"],
            Margin = new Thickness(0, 6, 0, 0)
        });
        body.Children.Add(new TextBlock
        {
            Text = style.Description,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Width = 192,
            Foreground = (Brush)Application.Current.Resources["BrushTextDim"]
        });

        var card = new Button
        {
            Content = body,
            ToolTip = style.Id,
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(6),
            BorderBrush = (Brush)Application.Current.Resources[current ? "BrushAccent" : "BrushBorder"],
            BorderThickness = new Thickness(current ? 2 : 1)
        };
        card.Click += (_, _) =>
        {
            SelectedStyleId = style.Id;
            DialogResult = true;
        };
        return card;
    }

    /// <summary>逐个在后台画预览图；窗口关了就停。</summary>
    private async Task RenderPreviewsAsync()
    {
        foreach (var style in SceneStyleCatalog.All)
        {
            if (!IsVisible) return;
            if (_previewCache.ContainsKey(style.Id)) continue;
            var bytes = await Task.Run(() => RenderPreview(style));
            if (bytes == null) continue;
            var source = ToImage(bytes);
            if (source == null) continue;
            _previewCache[style.Id] = source;
            if (_previews.TryGetValue(style.Id, out var image)) image.Source = source;
        }
    }

    private byte[]? RenderPreview(SceneStyleDescriptor style)
    {
        try
        {
            var spec = SceneStyleSample.For(style, _storyStyle);
            using var bitmap = new StoryRenderer().RenderStill(spec, 0, 0.82, 384, 216);
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 88);
            return data?.ToArray();
        }
        catch
        {
            // 预览只是辅助，画不出来就留空。
            return null;
        }
    }

    private static ImageSource? ToImage(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }
}
