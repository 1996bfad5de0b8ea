/*
 * Builds the particle-effect picker in code as a wrap of buttons, one per effect, with the saved
 * effect highlighted. A click applies at once: it saves the effect as JSON under
 * SelectedBackgroundEffect, moves the highlight, notifies the creation view and shows a toast. The
 * window stays open for further picks. _current and _buttons are the state that HighlightCurrent
 * reads after every change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using PelbeTro.Models;

namespace PelbeTro.Views.Dialogs;

public class BackgroundEffectsWindow : Window
{
    /// <summary>
    /// The effect shown as active. With no saved value it keeps the enum's default value.
    /// </summary>
    private EffectType _current;
    /// <summary>
    /// Keeps each button with its plain label, so the highlight can rewrite Content without
    /// stacking check marks.
    /// </summary>
    private readonly Dictionary<EffectType, (Button Button, string Label)> _buttons = new();

    public BackgroundEffectsWindow()
    {
        Title = "粒子动效";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        Background = (Brush)Application.Current.Resources["BrushPanel"];

        string? saved = null;
        // Corrupt saved JSON falls back to None instead of failing the window, and JSON that
        // deserializes to null also gives None through the ??.
        try
        {
            saved = Preferences.Get("SelectedBackgroundEffect", null);
            if (!string.IsNullOrWhiteSpace(saved))
                _current = JsonConvert.DeserializeObject<BackgroundEffectModel>(saved)?.Type ?? EffectType.None;
        }
        catch { _current = EffectType.None; }

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "选择粒子动效（视频画面中飘落的元素）",
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.Resources["BrushText"],
            Margin = new Thickness(0, 0, 0, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "选中即生效；预览画布为缩小视图，出片为 2K 原尺寸，粒子在成片里更大更明显",
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["BrushTextDim"],
            Margin = new Thickness(0, 0, 0, 14)
        });

        (EffectType type, string name)[] items =
        {
            (EffectType.None, "无动效"),
            (EffectType.Snow, "雪花"),
            (EffectType.Flowers, "樱花"),
            (EffectType.Leaves, "落叶"),
            (EffectType.Money, "钞票"),
            (EffectType.Hearts, "爱心"),
            (EffectType.Stars, "星星"),
            (EffectType.Bubbles, "泡泡"),
            (EffectType.Confetti, "彩带"),
            (EffectType.Petals, "花瓣"),
            (EffectType.Diamonds, "钻石"),
            (EffectType.Coins, "金币"),
            (EffectType.Fireflies, "萤火虫"),
            (EffectType.Sparkles, "闪光"),
            (EffectType.Rainbow, "彩虹"),
            (EffectType.Crystals, "水晶"),
            (EffectType.LaughCry, "笑哭"),
            (EffectType.Dog_GreenHat, "绿帽狗"),
            (EffectType.Grinning, "咧嘴笑"),
            (EffectType.Laugh, "大笑"),
        };

        var wrap = new WrapPanel();
        foreach (var (type, name) in items)
        {
            var btn = new Button
            {
                Content = name,
                Style = (Style)Application.Current.Resources["BtnSecondary"],
                Width = 118,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(0, 9, 0, 9),
                Tag = type
            };
            // Indexer assignment, so a repeated type would replace the earlier dictionary entry
            // while both buttons stay on screen.
            _buttons[type] = (btn, name);
            btn.Click += (_, _) => Select(type, name);
            wrap.Children.Add(btn);
        }
        panel.Children.Add(wrap);

        Content = panel;
        // Called only after every button exists, since it walks _buttons.
        HighlightCurrent();
    }

    private void Select(EffectType type, string name)
    {
        _current = type;
        // The preference is written first; the highlight, the creation view and the toast are
        // updated after it in that order.
        Preferences.Set("SelectedBackgroundEffect",
            JsonConvert.SerializeObject(new BackgroundEffectModel { Type = type, Name = name }));
        HighlightCurrent();
        CreatVideoView.NotifyCreationChanged();
        // None gets its own message; any other effect is named in the toast.
        MainWindow.ShowToastStatic(type == EffectType.None ? "已关闭粒子动效" : $"已选择粒子动效：{name}（预览与出片立即生效）");
    }

    private void HighlightCurrent()
    {
        var accent = (Brush)Application.Current.Resources["BrushAccent"];
        var border = (Brush)Application.Current.Resources["BrushBorder"];
        foreach (var (type, pair) in _buttons)
        {
            // Every button is reset, so the previously active one loses its accent border, thicker
            // outline and check mark.
            bool active = type == _current;
            pair.Button.BorderBrush = active ? accent : border;
            pair.Button.BorderThickness = new Thickness(active ? 2 : 1);
            pair.Button.Content = active ? "✓ " + pair.Label : pair.Label;
        }
    }
}
