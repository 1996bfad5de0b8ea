/*
 * Drives a data-video storyboard editor: each scene in `_spec` has a card in `_cards`, the
 * selected card feeds the editor panel, and `SyncSpecFromCards` pushes card edits back into
 * `_spec` before any preview, thumbnail or render reads it. Three long jobs (AI compose, AI fill,
 * and render or render-and-publish) share the `_running` flag, `SetBusy` and one `_cts`, so only
 * one runs at a time and the Cancel button reaches whichever is active. `_suppress` is raised
 * around programmatic control updates so `Checked`, `TextChanged` and `LostFocus` handlers don't
 * write half-built state back into the spec. Version counters drop thumbnail rounds and compose
 * results that a later action has replaced. Publishing chains render, local save, AI-written video
 * info, category lookup from stored preferences, a cover still and upload, with progress mapped
 * into fixed bands of a bar that never moves backwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelbeTro.Core;
using PelbeTro.Core.Story;
using PelbeTro.Models;
using PelbeTro.Service.AI;
using PelbeTro.Service.Audio;
using PelbeTro.Services;
using PelbeTro.Views.Dialogs;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace PelbeTro.Views;

/// <summary>
/// 数据视频工坊：一句话让 AI 编排分镜，或载入示例框架后逐页挑样式、填数据，
/// 实时预览单帧，最后渲染成片（可配旁白和背景音乐）并自动发布。
/// </summary>
public partial class StoryboardView : UserControl
{
    /// <summary>最近用过的样式，样式区最多显示 6 个快捷按钮。</summary>
    private readonly List<string> _recentKinds = ["title", "bars", "rank", "ridge", "stat"];
    /// <summary>
    /// Shared by the editor preview, the cover still and the full render. Thumbnails build their
    /// own renderer per image on worker threads, so they never share this one with the UI thread.
    /// </summary>
    private readonly StoryRenderer _renderer = new();
    /// <summary>
    /// One card per scene, in display order. `RebuildCards` and `SyncSpecFromCards` rewrite each
    /// card's `Index` so it always equals its position in this list.
    /// </summary>
    private readonly List<SceneCardItem> _cards = [];
    /// <summary>
    /// Filled by `BuildCardUi` in the same order as `_cards`, so position i in `_cards`,
    /// `_cardBorders` and `_cardThumbs` always refers to the same page.
    /// </summary>
    private readonly List<Border> _cardBorders = [];
    /// <summary>
    /// Copied by `RefreshThumbnails` before it awaits, because `RebuildCards` clears and refills
    /// this list while a thumbnail round may still be running.
    /// </summary>
    private readonly List<Image> _cardThumbs = [];

    /// <summary>
    /// The document being edited. `LoadPreset`, the AI fill and the AI compose replace it whole,
    /// while `SyncSpecFromCards` replaces only its title, subtitle and scene list.
    /// </summary>
    private StoryboardSpec _spec = new();
    /// <summary>
    /// Null until the first `SelectCard`; most edit handlers return early while it is null.
    /// </summary>
    private SceneCardItem? _selected;

    /// <summary>
    /// Native Skia objects owned by this view. `ReleasePreview` disposes them before every
    /// re-render and when the view unloads.
    /// </summary>
    private SKBitmap? _previewBitmap;
    private SKImage? _previewImage;
    /// <summary>
    /// Also serves as the "already initialised" marker in the `Loaded` handler, which can run again
    /// if the control is re-added to the visual tree.
    /// </summary>
    private Style? _chipStyle;
    /// <summary>
    /// Shared by the render, compose and generate flows, so Cancel reaches whichever one is
    /// running. Each flow clears it when it finishes.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Re-entrancy guard for the async button handlers. It also blocks voice previews while a job
    /// runs.
    /// </summary>
    private bool _running;
    /// <summary>
    /// When set, the chip, text and focus handlers ignore the change, because the code itself is
    /// filling the controls.
    /// </summary>
    private bool _suppress;

    /// <summary>缩略图版本号：缩略图是异步逐张生成的，旧的一轮结果不能覆盖新的。</summary>
    private int _thumbVersion;
    /// <summary>编排版本号：取消后模型若延迟返回，不能覆盖用户之后的编辑。</summary>
    private int _composeVersion;
    /// <summary>
    /// High-water mark for `UpdateProgress`. It is reset to 0 only at the start of
    /// `GenerateVideo_Click`.
    /// </summary>
    private double _progressValue;
    /// <summary>
    /// Point in the scene passed to `RenderStill` for the editor preview; thumbnails use 0.76 and
    /// the cover uses 0.82.
    /// </summary>
    private const double PreviewT = 0.74;
    /// <summary>
    /// Created on the first preview and then reused for every later clip.
    /// </summary>
    private MediaPlayer? _voicePreviewPlayer;
    private const string VoicePreviewText = "你好，这是我的音色，用糯包谷创作台，一句话就能出一条数据视频。";
    /// <summary>
    /// Maps a voice id (case-insensitive) to its synthesised file. An entry is reused only while
    /// the file still exists, so a deleted temp file leads to synthesising again.
    /// </summary>
    private readonly Dictionary<string, string> _voicePreviewCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>渲染最多占到总进度的 70%，后面留给导出、标识、封面、AI 文案和上传发布。</summary>
    private const double RenderStageShare = 0.7;

    public StoryboardView()
    {
        // Initialisation that needs resources or the XAML controls waits for `Loaded`. `Unloaded`
        // frees the native preview bitmap and stops any audio preview.
        InitializeComponent();
        Loaded += StoryboardView_Loaded;
        Unloaded += (_, _) => { ReleasePreview(); StopVoicePreview(); };
    }

    private void StoryboardView_Loaded(object sender, RoutedEventArgs e)
    {
        // Builds the panels only once. Without this guard, a second `Loaded` would append
        // duplicate style chips and reload the preset over the user's edits.
        if (_chipStyle != null)
        {
            return;
        }

        // Must come first: every chip built below takes this style.
        _chipStyle = TryFindResource("Chip") as Style;
        BuildStyleChips();
        BuildKindChips();
        BuildVoiceCombo();
        RefreshBgmLabel();
        // Runs last because it selects the first card, which builds the kind chips and renders the
        // preview from the controls created above.
        LoadPreset("ai-landscape");
    }

    // ====================== 配音音色 ======================

    /// <summary>
    /// 填充配音音色列表，并记住用户上次选的音色。
    /// </summary>
    private void BuildVoiceCombo()
    {
        OneCoreTtsService.Instance.GetChineseVoices();
        VoiceCombo.ItemsSource = StoryVoiceCatalog.All;
        // 默认女声（慧慧），选择会保存下来。
        var saved = Microsoft.Maui.Storage.Preferences.Get("StoryTtsVoice", "female-huihui") ?? "female-huihui";
        // If the saved id is no longer in the catalog, falls back to the default voice. `First`
        // throws if even that id is missing from the catalog.
        VoiceCombo.SelectedItem = StoryVoiceCatalog.All.FirstOrDefault(v => v.Id == saved)
            ?? StoryVoiceCatalog.All.First(v => v.Id == "female-huihui");
        // Attached after the initial selection, so restoring the saved voice doesn't write it
        // back.
        VoiceCombo.SelectionChanged += (_, _) =>
        {
            if (VoiceCombo.SelectedItem is StoryVoiceOption option)
            {
                Microsoft.Maui.Storage.Preferences.Set("StoryTtsVoice", option.Id);
            }
        };
    }

    private string SelectedVoiceId()
    {
        // Used when building render settings. Returns the default voice when nothing is selected.
        return (VoiceCombo.SelectedItem as StoryVoiceOption)?.Id ?? "female-huihui";
    }

    /// <summary>点播放键试一下这个音色：只合成这一句，合成结果按音色缓存。</summary>
    private async void VoicePreviewButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handled at the preview stage so pressing the play button doesn't also count as a click
        // on the combo item underneath.
        e.Handled = true;
        // The button sits in the item template, so its `DataContext` is the voice option of that
        // row.
        if (sender is not Button { DataContext: StoryVoiceOption option } button)
        {
            return;
        }

        if (_running)
        {
            return;
        }
        // Cache hit: plays at once without synthesising again.
        if (_voicePreviewCache.TryGetValue(option.Id, out var cached) && File.Exists(cached))
        {
            PlayVoicePreview(cached);
            return;
        }

        // Disabled during synthesis so repeated presses can't start parallel synthesis. The
        // `finally` re-enables it on success, on failure and on exceptions.
        button.IsEnabled = false;
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "PelbeTro", "story-voice-preview");
            var wav = await StoryVoiceSynthesizer.SynthesizeAsync(VoicePreviewText, option.Id, dir);
            // A blank path or missing file means synthesis failed. Nothing is cached, so the next
            // press tries again.
            if (string.IsNullOrWhiteSpace(wav) || !File.Exists(wav))
            {
                Log("试听失败：这个音色暂时不可用（AI 语音与本机音色都没成功）");
                return;
            }

            _voicePreviewCache[option.Id] = wav;
            PlayVoicePreview(wav);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void PlayVoicePreview(string path)
    {
        try
        {
            if (_voicePreviewPlayer == null)
            {
                // The `MediaFailed` handler is attached once, when the player is created. The
                // event may arrive asynchronously, so the log write is posted to the dispatcher.
                _voicePreviewPlayer = new MediaPlayer();
                _voicePreviewPlayer.MediaFailed += (_, args) =>
                    Dispatcher.BeginInvoke(() => Log("试听播放失败：" + args.ErrorException.Message));
            }
            // Stop and Close release the previous clip before the new one is opened, so rapid
            // presses switch clips instead of overlapping them.
            _voicePreviewPlayer.Stop();
            _voicePreviewPlayer.Close();
            _voicePreviewPlayer.Open(new Uri(path));
            _voicePreviewPlayer.Play();
        }
        catch (Exception ex)
        {
            Log("试听播放失败：" + ex.Message);
        }
    }

    private void StopVoicePreview()
    {
        try
        {
            // Null-safe: runs on unload even if no preview was ever played.
            _voicePreviewPlayer?.Stop();
            _voicePreviewPlayer?.Close();
        }
        catch
        {
            // 播放器本身就是设备相关能力，关闭失败不能影响页面卸载。
        }
    }

    // ====================== 分镜样式 ======================

    private void BuildStyleChips()
    {
        // One radio chip per overall style in a shared group; `Tag` holds the style id that the
        // `Checked` handler reads.
        foreach (var style in StoryStyleLibrary.All)
        {
            var chip = new RadioButton
            {
                Style = _chipStyle,
                Content = style.Name,
                GroupName = "StoryStyle",
                Tag = style.Id,
                ToolTip = style.Description,
                Margin = new Thickness(0, 0, 5, 5)
            };
            chip.Checked += (s, _) =>
            {
                if (_suppress)
                {
                    return;
                }
                if (s is not RadioButton { Tag: string id })
                {
                    return;
                }

                _spec.Style = id;
                Log("风格切换：" + style.Name);
                RefreshThumbnails();
                RefreshPreview();
            };
            StylePanel.Children.Add(chip);
        }
    }

    /// <summary>当前样式置顶，其后是最近用过的样式，最多 6 个快捷按钮。</summary>
    private void BuildKindChips()
    {
        // Example: if the selected page is "map" and recent is [title, bars, rank, ridge, stat],
        // the chips are map, title, bars, rank, ridge, stat. If it is "bars", the chips are bars,
        // title, rank, ridge, stat, because duplicates are skipped case-insensitively.
        KindPanel.Children.Clear();
        var kinds = new List<string>();
        if (_selected != null)
        {
            kinds.Add(_selected.Kind);
        }
        foreach (var id in _recentKinds)
        {
            if (!kinds.Any(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase)))
            {
                kinds.Add(id);
            }
        }

        // Suppressed while the group is rebuilt, so any `Checked` raised by the new chips can't
        // re-apply a style.
        _suppress = true;
        try
        {
            foreach (var kind in kinds.Take(6))
            {
                var descriptor = SceneStyleCatalog.Get(kind);
                var chip = new RadioButton
                {
                    Style = _chipStyle,
                    Content = descriptor.Name,
                    GroupName = "StoryKind",
                    Tag = kind,
                    ToolTip = descriptor.Description,
                    Margin = new Thickness(0, 0, 5, 5),
                    IsChecked = _selected != null && string.Equals(_selected.Kind, kind, StringComparison.OrdinalIgnoreCase)
                };
                // The handler is attached after `IsChecked` was set in the initializer, so the
                // initial check doesn't call `ApplyStyle`.
                chip.Checked += (s, _) =>
                {
                    if (_suppress || _selected == null)
                    {
                        return;
                    }
                    if (s is not RadioButton { Tag: string id })
                    {
                        return;
                    }

                    ApplyStyle(id);
                };
                KindPanel.Children.Add(chip);
            }
        }
        finally
        {
            _suppress = false;
        }

        // Called after the chips exist, because it reads `KindPanel.Children.Count` to decide
        // whether to show the recent label.
        UpdateStyleCard();
    }

    /// <summary>
    /// Order matters. `Kind` is set first, then `ApplyToSpec` copies it into the underlying scene,
    /// and `TouchRecent` runs before `BuildKindChips` so the new kind heads the chip row.
    /// `RefreshDataEditors` then swaps the data panel to the new style's data shape.
    /// </summary>
    private void ApplyStyle(string id, bool writeLog = true)
    {
        if (_selected == null)
        {
            return;
        }

        // `Kind` takes the catalog descriptor's `Id` rather than the raw id passed in.
        var descriptor = SceneStyleCatalog.Get(id);
        var unchanged = string.Equals(_selected.Kind, descriptor.Id, StringComparison.OrdinalIgnoreCase);
        _selected.Kind = descriptor.Id;
        _selected.ApplyToSpec();
        _selected.UpdateSummary();
        TouchRecent(descriptor.Id);
        BuildKindChips();
        RefreshDataEditors();
        UpdateStyleCard();
        // Re-picking the current style writes no log, but still re-renders the thumbnails and
        // preview below.
        if (!unchanged && writeLog)
        {
            Log($"第 {_selected.Index + 1} 页样式：{descriptor.Name}（{SceneStyleCatalog.CategoryNameOf(descriptor.Id)}）");
        }
        RefreshThumbnails();
        RefreshPreview();
    }

    private void TouchRecent(string id)
    {
        // Moves the id to the front, with case-insensitive duplicate removal, and keeps at most 7
        // entries. Example: touching "rank" on [title, bars, rank, ridge, stat] gives [rank,
        // title, bars, ridge, stat].
        _recentKinds.RemoveAll(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
        _recentKinds.Insert(0, id);
        while (_recentKinds.Count > 7)
        {
            _recentKinds.RemoveAt(_recentKinds.Count - 1);
        }
    }

    private void UpdateStyleCard()
    {
        if (_selected == null)
        {
            return;
        }

        var descriptor = SceneStyleCatalog.Get(_selected.Kind);
        StyleNameText.Text = descriptor.Name;
        StyleMetaText.Text = SceneStyleCatalog.CategoryNameOf(descriptor.Id) + " · " + descriptor.Description;
        // The "recently used" label appears only when there is more than the current style's chip.
        RecentLabel.Visibility = KindPanel.Children.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void StylePicker_Click(object sender, MouseButtonEventArgs e)
    {
        if (_selected == null)
        {
            return;
        }

        // Modal picker, opened with the page's kind and the overall style. It is applied only when
        // confirmed with a non-blank id.
        var picker = new SceneStylePickerWindow(_selected.Kind, _spec.Style) { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedStyleId))
        {
            ApplyStyle(picker.SelectedStyleId);
        }
    }

    private void CheckStyleChip(string id)
    {
        // Suppressed so that moving the check to match `_spec.Style` doesn't log a style switch or
        // re-render.
        _suppress = true;
        try
        {
            foreach (var child in StylePanel.Children)
            {
                if (child is RadioButton { Tag: string tag } chip)
                {
                    chip.IsChecked = string.Equals(tag, id, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        finally
        {
            _suppress = false;
        }
    }

    private void CheckKindChip(string kind)
    {
        // The chips are rebuilt from `_selected`, which marks its kind as checked.
        BuildKindChips();
    }

    // ====================== 分镜列表 ======================

    private void LoadPreset(string id)
    {
        // Replaces the whole spec. The text boxes are filled under `_suppress` so their
        // `TextChanged` handlers don't write back while the spec is being loaded.
        _spec = StoryPresets.Create(id);
        _suppress = true;
        try
        {
            TitleBox.Text = _spec.Title;
            SubtitleBox.Text = _spec.Subtitle;
        }
        finally
        {
            _suppress = false;
        }

        _cards.Clear();
        for (var i = 0; i < _spec.Scenes.Count; i++)
        {
            _cards.Add(SceneCardItem.FromSpec(i, _spec.Scenes[i]));
        }
        CheckStyleChip(_spec.Style);
        // Also syncs `_spec` back from the new cards and selects the first page.
        RebuildCards(0);
        RefreshThumbnails();
        Log($"载入示例框架：{_spec.Title}（{_cards.Count} 页）");
    }

    private void RebuildCards(int selectIndex)
    {
        // The UI lists are cleared and refilled together, and the cards renumbered, so the click
        // index captured in `BuildCardUi` matches each card's position.
        SceneList.Children.Clear();
        _cardBorders.Clear();
        _cardThumbs.Clear();
        for (var i = 0; i < _cards.Count; i++)
        {
            _cards[i].Index = i;
        }
        foreach (var card in _cards)
        {
            SceneList.Children.Add(BuildCardUi(card));
        }

        // `_spec.Scenes` follows the new card order before anything renders.
        SyncSpecFromCards();
        UpdateListStat();
        // With no cards, `_selected` keeps whatever it held before.
        if (_cards.Count == 0)
        {
            return;
        }

        // Example: `selectIndex` 5 with 3 cards selects index 2.
        SelectCard(Math.Clamp(selectIndex, 0, _cards.Count - 1));
    }

    private Border BuildCardUi(SceneCardItem card)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 6),
            Background = Res("BrushChip"),
            BorderBrush = Res("BrushBorder"),
            Cursor = Cursors.Hand
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var thumbHost = new Border
        {
            Width = 96,
            Height = 54,
            CornerRadius = new CornerRadius(8),
            Background = Res("BrushInput"),
            ClipToBounds = true
        };
        var thumb = new Image { Stretch = Stretch.UniformToFill };
        thumbHost.Child = thumb;
        grid.Children.Add(thumbHost);
        // Appended in card order, which is what `RefreshThumbnails` relies on when it writes image
        // i.
        _cardThumbs.Add(thumb);

        var textStack = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var header = new TextBlock { FontSize = 9.5, Foreground = Res("BrushTextMuted") };
        // The header, topic and summary lines are bound to the card, so edits update the list
        // without rebuilding it.
        header.SetBinding(TextBlock.TextProperty, new Binding("HeaderLine") { Source = card });
        var topic = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0)
        };
        topic.SetBinding(TextBlock.TextProperty, new Binding("Topic") { Source = card });
        var summary = new TextBlock { FontSize = 9.5, Foreground = Res("BrushTextMuted"), Margin = new Thickness(0, 2, 0, 0) };
        summary.SetBinding(TextBlock.TextProperty, new Binding("Summary") { Source = card });
        textStack.Children.Add(header);
        textStack.Children.Add(topic);
        textStack.Children.Add(summary);
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);
        border.Child = grid;

        // Captured at build time. It stays valid because every insert, delete or move calls
        // `RebuildCards`, which builds all borders again.
        var index = card.Index;
        border.MouseLeftButtonUp += (_, _) => SelectCard(index);
        _cardBorders.Add(border);
        return border;
    }

    private void SelectCard(int index)
    {
        if (index < 0 || index >= _cards.Count)
        {
            return;
        }

        _selected = _cards[index];
        // Only the clicked border gets the accent brushes; all others are reset.
        for (var i = 0; i < _cardBorders.Count; i++)
        {
            var active = i == index;
            _cardBorders[i].Background = Res(active ? "BrushAccentSoft" : "BrushChip");
            _cardBorders[i].BorderBrush = Res(active ? "BrushAccent" : "BrushBorder");
        }

        // Swapping `EditorPanel`'s `DataContext` rebinds the editor boxes, so any handlers raised
        // by the rebind are ignored.
        _suppress = true;
        try
        {
            EditorPanel.DataContext = _selected;
            EditorTitle.Text = $"第 {index + 1} 页 · 分镜设置";
            FilledBadge.Visibility = _selected.IsFilled ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _suppress = false;
        }

        // After the editor switch: the kind chips, data editors, style card and preview all read
        // the new `_selected`.
        CheckKindChip(_selected.Kind);
        RefreshDataEditors();
        UpdateStyleCard();
        RefreshPreview();
    }

    private void UpdateListStat()
    {
        // Pages of 0.1 s or less count as 5 s. Example: pages of 6, 0 and 4.5 s show "3 页 · 约
        // 15.5s".
        var seconds = _cards.Sum(c => c.Seconds > 0.1 ? c.Seconds : 5);
        ListStatText.Text = $"{_cards.Count} 页 · 约 {seconds:0.0}s";
    }

    /// <summary>
    /// Must run before anything reads `_spec.Scenes`. It renumbers the cards, copies each card's
    /// edits into its scene, swaps in a fresh scene list in card order, then calls `Normalize`.
    /// </summary>
    private void SyncSpecFromCards()
    {
        _spec.Title = TitleBox.Text ?? string.Empty;
        _spec.Subtitle = SubtitleBox.Text ?? string.Empty;
        var scenes = new List<StorySceneSpec>(_cards.Count);
        for (var i = 0; i < _cards.Count; i++)
        {
            _cards[i].Index = i;
            _cards[i].ApplyToSpec();
            scenes.Add(_cards[i].Underlying);
        }
        _spec.Scenes = scenes;
        _spec.Normalize();
    }

    private void TitleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppress)
        {
            return;
        }

        // The title goes straight into the spec on each keystroke; the cards are not involved.
        _spec.Title = TitleBox.Text ?? string.Empty;
    }

    private void SubtitleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppress)
        {
            return;
        }

        _spec.Subtitle = SubtitleBox.Text ?? string.Empty;
    }

    /// <summary>
    /// The bound boxes have already updated the card's properties; this pushes them into the scene
    /// and refreshes the summary, duration total, filled badge and preview.
    /// </summary>
    private void EditorField_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_suppress || _selected == null)
        {
            return;
        }

        _selected.ApplyToSpec();
        _selected.UpdateSummary();
        UpdateListStat();
        FilledBadge.Visibility = _selected.IsFilled ? Visibility.Visible : Visibility.Collapsed;
        RefreshPreview();
    }

    /// <summary>
    /// The data boxes are filled by hand here, not bound, so `DataField_LostFocus` reads them back
    /// when they lose focus.
    /// </summary>
    private void RefreshDataEditors()
    {
        if (_selected == null)
        {
            return;
        }

        var scene = _selected.Underlying;
        var shape = SceneStyleCatalog.ShapeOf(_selected.Kind);
        // Number styles edit a big number and its label. Points and Series styles edit a text
        // table. Any other shape hides both panels.
        if (shape == SceneDataShape.Number)
        {
            StatPanel.Visibility = Visibility.Visible;
            DataPanel.Visibility = Visibility.Collapsed;
            BigNumberBox.Text = scene.BigNumber;
            BigLabelBox.Text = scene.BigLabel;
        }
        else if (shape == SceneDataShape.Points || shape == SceneDataShape.Series)
        {
            StatPanel.Visibility = Visibility.Collapsed;
            DataPanel.Visibility = Visibility.Visible;
            DataHint.Text = StoryDataText.Hint(_selected.Kind);
            DataBox.Text = StoryDataText.Format(scene);
        }
        else
        {
            StatPanel.Visibility = Visibility.Collapsed;
            DataPanel.Visibility = Visibility.Collapsed;
        }

        // 数据来源只在第一页编辑。
        var isFirst = _selected.Index == 0;
        // Only page 1 shows the sources editor; on other pages the box is emptied.
        SourcesPanel.Visibility = isFirst ? Visibility.Visible : Visibility.Collapsed;
        SourcesBox.Text = isFirst ? string.Join(Environment.NewLine, scene.Sources ?? new List<string>()) : string.Empty;
    }

    private void SourcesBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppress || _selected == null)
        {
            return;
        }

        // Keeps the first page's sources in step with every keystroke; the visuals are refreshed
        // only on focus loss.
        _selected.Underlying.Sources = ParseSources(SourcesBox.Text);
    }

    private void SourcesBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_suppress || _selected == null)
        {
            return;
        }

        _selected.Underlying.Sources = ParseSources(SourcesBox.Text);
        _selected.UpdateSummary();
        RefreshThumbnails();
        RefreshPreview();
    }

    /// <summary>每行一条来源，去空去重，单条最多 40 字，最多 6 条。</summary>
    private static List<string> ParseSources(string? text)
    {
        // Example: the lines " A ", "", "B", "A" give [A, B]. A line is cut to its first 40
        // characters before duplicates are removed, so two lines that differ only after character
        // 40 collapse into one. A seventh unique line is dropped.
        return (text ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Select(x => x.Length > 40 ? x.Substring(0, 40) : x)
            .Distinct(StringComparer.Ordinal)
            .Take(6)
            .ToList();
    }

    private void DataField_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_suppress || _selected == null)
        {
            return;
        }

        var scene = _selected.Underlying;
        var shape = SceneStyleCatalog.ShapeOf(_selected.Kind);
        // Number styles take the trimmed text as-is, including empty text, and still mark the page
        // filled below.
        if (shape == SceneDataShape.Number)
        {
            scene.BigNumber = BigNumberBox.Text?.Trim() ?? string.Empty;
            scene.BigLabel = BigLabelBox.Text?.Trim() ?? string.Empty;
        }
        else if (shape == SceneDataShape.Points || shape == SceneDataShape.Series)
        {
            // On a parse failure this logs and returns, so `IsFilled`, the badge and the images
            // stay as they were.
            if (!StoryDataText.TryParse(scene, DataBox.Text))
            {
                Log("数据格式不对：类目表用「名称,数值」，趋势表用「年份,数值…」");
                return;
            }
        }

        _selected.UpdateSummary();
        // Render and Generate need at least one card with `IsFilled` set.
        _selected.IsFilled = true;
        FilledBadge.Visibility = Visibility.Visible;
        RefreshThumbnails();
        RefreshPreview();
    }

    private void AddScene_Click(object sender, RoutedEventArgs e)
    {
        // Inserts after the selected page, or at position 0 when nothing is selected (-1 + 1).
        var index = (_selected?.Index ?? -1) + 1;
        // Starts from the sample scene of the "c-wire" style, so the new page has example data;
        // its topic, heading, narration and length are then overwritten.
        var scene = SceneStyleSample.SceneOf(SceneStyleCatalog.Get("c-wire"));
        scene.Topic = "新分镜";
        scene.Heading = "新分镜";
        scene.Narration = string.Empty;
        scene.Seconds = 6;
        _cards.Insert(index, SceneCardItem.FromSpec(index, scene));
        RebuildCards(index);
        RefreshThumbnails();
        Log($"新增分镜（含示例数据，可直接改或让 AI 重算），共 {_cards.Count} 页");
    }

    private void DeleteScene_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
        {
            return;
        }
        // At least one page must remain.
        if (_cards.Count <= 1)
        {
            Log("至少保留一页分镜");
            return;
        }

        var index = _selected.Index;
        _cards.RemoveAt(index);
        // Selects the page that moved into the deleted slot, or the new last page. Example:
        // deleting index 2 of 3 selects index 1.
        RebuildCards(Math.Min(index, _cards.Count - 1));
        RefreshThumbnails();
        Log($"删除一页，剩余 {_cards.Count} 页");
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null || _selected.Index <= 0)
        {
            return;
        }

        var index = _selected.Index;
        (_cards[index - 1], _cards[index]) = (_cards[index], _cards[index - 1]);
        RebuildCards(index - 1);
        RefreshThumbnails();
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null || _selected.Index >= _cards.Count - 1)
        {
            return;
        }

        var index = _selected.Index;
        (_cards[index + 1], _cards[index]) = (_cards[index], _cards[index + 1]);
        RebuildCards(index + 1);
        RefreshThumbnails();
    }

    // ====================== 预览与缩略图 ======================

    private void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        if (_selected == null)
        {
            return;
        }

        try
        {
            // Syncs first so the still shows edits that haven't yet been pushed to the spec.
            SyncSpecFromCards();
            // The old preview is released before rendering. If rendering throws, the canvas shows
            // only its background colour.
            ReleasePreview();
            _previewBitmap = _renderer.RenderStill(_spec, _selected.Index, PreviewT);
            _previewImage = SKImage.FromBitmap(_previewBitmap);
            // When the page's style needs data it doesn't have, a hint matched to the data shape
            // is overlaid on the still.
            if (SceneCardItem.NeedsData(_selected.Underlying, _selected.Kind))
            {
                PreviewHint.Text = SceneStyleCatalog.ShapeOf(_selected.Kind) switch
                {
                    SceneDataShape.Series => "这一页还没有趋势数据：在下方填「年份,数值…」",
                    SceneDataShape.Number => "这一页还没有大数字：在下方填「大数字 + 说明」",
                    _ => "这一页还没有类目数据：在下方填「名称,数值」，或点 AI 补全"
                };
                PreviewHint.Visibility = Visibility.Visible;
            }
            else
            {
                PreviewHint.Visibility = Visibility.Collapsed;
            }

            // `PaintSurface` runs later and draws `_previewImage`.
            PreviewCanvas.InvalidateVisual();
        }
        catch (Exception ex)
        {
            Log("预览失败：" + ex.Message);
        }
    }

    private void PreviewCanvas_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        canvas.Clear(new SKColor(9, 13, 22));
        if (_previewImage == null)
        {
            return;
        }

        var info = e.Info;
        // Fits the whole image into the canvas, with bars where needed. Example: a 1920×1080 image
        // on a 400×240 canvas gives scale min(0.208, 0.222) = 0.208, so the image is drawn 400×225
        // from y = 7.5 to 232.5.
        var scale = Math.Min((float)info.Width / _previewImage.Width, (float)info.Height / _previewImage.Height);
        var width = _previewImage.Width * scale;
        var height = _previewImage.Height * scale;
        var dest = new SKRect(
            (info.Width - width) / 2f,
            (info.Height - height) / 2f,
            (info.Width + width) / 2f,
            (info.Height + height) / 2f);
        canvas.DrawImage(_previewImage, dest, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
    }

    private void ReleasePreview()
    {
        // Both are native Skia objects. Setting them to null stops `PaintSurface` from drawing a
        // disposed image.
        _previewImage?.Dispose();
        _previewImage = null;
        _previewBitmap?.Dispose();
        _previewBitmap = null;
    }

    private async void RefreshThumbnails()
    {
        // The version is bumped even when there are no thumbnails, so any round already in flight
        // stops at its next check.
        var version = ++_thumbVersion;
        if (_cardThumbs.Count == 0)
        {
            return;
        }

        // The snapshot and the list copy are taken on the UI thread before any await, so later
        // edits and rebuilds can't change what this round reads.
        var snapshot = SnapshotSpec();
        var images = _cardThumbs.ToList();
        try
        {
            for (var i = 0; i < images.Count; i++)
            {
                var index = i;
                // Renders one page at a time on the thread pool. Execution resumes on the UI
                // thread, where the version check drops this round if a newer one has started.
                var bytes = await Task.Run(() => RenderThumbBytes(snapshot, index));
                if (version != _thumbVersion)
                {
                    return;
                }
                // A failed page keeps its previous image.
                if (bytes != null)
                {
                    var bitmap = ToBitmapImage(bytes);
                    if (bitmap != null)
                    {
                        images[index].Source = bitmap;
                    }
                }
            }
        }
        catch
        {
            // 缩略图只是辅助显示，生成失败不影响编辑。
        }
    }

    private static byte[]? RenderThumbBytes(StoryboardSpec spec, int index)
    {
        try
        {
            // A separate renderer per call, so a worker-thread render never shares `_renderer`
            // with the UI-thread preview.
            var renderer = new StoryRenderer();
            // Thumbnails are rendered at 320×180 and encoded as PNG below.
            using var bitmap = renderer.RenderStill(spec, index, 0.76, 320, 180);
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 88);
            return data?.ToArray();
        }
        catch
        {
            // Any failure returns null, and the thumbnail slot keeps its previous image.
            return null;
        }
    }

    /// <summary>
    /// The scene list is a new list, but the scene objects in it are the same instances `_spec`
    /// holds.
    /// </summary>
    private StoryboardSpec SnapshotSpec()
    {
        var snapshot = new StoryboardSpec
        {
            Title = _spec.Title,
            Subtitle = _spec.Subtitle,
            Style = _spec.Style,
            Width = _spec.Width,
            Height = _spec.Height,
            Fps = _spec.Fps,
            BitRate = _spec.BitRate,
            Scenes = _spec.Scenes.ToList()
        };
        snapshot.Normalize();
        return snapshot;
    }

    internal static BitmapImage? ToBitmapImage(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // `OnLoad` decodes fully during `EndInit`, so the stream can be disposed when the
            // `using` ends.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Frozen, so the image is immutable.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // Bytes that fail to decode yield null, and the caller then skips that thumbnail.
            return null;
        }
    }

    // ====================== AI 补全与渲染 ======================

    private async void FillButton_Click(object sender, RoutedEventArgs e)
    {
        if (_running)
        {
            return;
        }
        if (_cards.Count == 0)
        {
            return;
        }

        // Synced before the check, so text typed since the last focus change counts.
        SyncSpecFromCards();
        // The AI needs at least one page with a topic or narration to work from.
        if (_cards.All(c => string.IsNullOrWhiteSpace(c.Topic) && string.IsNullOrWhiteSpace(c.Narration)))
        {
            Log("请先给至少一页写分镜主题或播报文本，AI 才知道要讲什么");
            return;
        }

        // Checked before the view turns busy. The quota is consumed only after a successful fill.
        _running = true;
        if (!await AiQuotaGate.EnsureCanUseAsync("今日 AI 额度已用完，无法补全分镜", "开通会员可无限使用 AI 数据功能。"))
        {
            _running = false;
            ProgressText.Text = "今日 AI 额度已用完";
            return;
        }

        SetBusy(true);
        ProgressText.Text = $"AI 正在补全 {_cards.Count} 页分镜...";
        Log($"开始补全：{_spec.Title}（{_cards.Count} 页）");
        // Saved so the same position is reselected after the cards are replaced; `RebuildCards`
        // clamps it if fewer pages come back.
        var keepIndex = _selected?.Index ?? 0;
        try
        {
            var ai = new AIChatService();
            // Runs on the thread pool. Its log callback posts to the UI thread.
            var filled = await Task.Run(() => StoryPlanner.FillAsync(ai, _spec, msg => Dispatcher.BeginInvoke(() => Log(msg))));
            // A null result leaves the spec and cards unchanged.
            if (filled == null)
            {
                Log("补全没有返回可用内容，框架保持不变");
                ProgressText.Text = "补全失败，框架未改动";
                return;
            }

            // The filled spec replaces the current one, and the cards are rebuilt from its scenes.
            _spec = filled;
            _cards.Clear();
            for (var i = 0; i < _spec.Scenes.Count; i++)
            {
                _cards.Add(SceneCardItem.FromSpec(i, _spec.Scenes[i]));
            }
            RebuildCards(keepIndex);
            RefreshThumbnails();
            Log($"✅ 已补全 {_cards.Count} 页的画面内容");
            ProgressText.Text = "补全完成，检查后即可出片";
            try
            {
                // A failed quota deduction doesn't undo the fill.
                await AiQuotaGate.ConsumeAsync();
            }
            catch
            {
                // 额度扣减失败不影响已补全的内容。
            }
        }
        catch (Exception ex)
        {
            Log("❌ 补全失败：" + ex.Message);
            ProgressText.Text = "补全失败";
        }
        finally
        {
            _running = false;
            SetBusy(false);
        }
    }

    private async void RenderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_running)
        {
            return;
        }

        SyncSpecFromCards();
        // Only a local render: no login or quota check. It needs at least one filled page.
        if (_cards.All(c => !c.IsFilled))
        {
            Log("还没有画面内容，先点「AI 补全全部分镜」或手工填画面标题/字幕");
            return;
        }

        _running = true;
        SetBusy(true);
        _cts = new CancellationTokenSource();
        RenderProgress.Value = 0;
        ProgressText.Text = "准备渲染...";
        // The spec and settings are captured on the UI thread, because the settings read the check
        // boxes and the voice combo.
        var spec = _spec;
        var settings = new StoryRenderSettings
        {
            EnableNarration = NarrationCheck.IsChecked == true,
            VoiceId = SelectedVoiceId(),
            BgmPath = BgmCheck.IsChecked == true ? ResolveBgm() : null,
            Log = msg => Dispatcher.BeginInvoke(() => Log(msg))
        };
        // The `Progress` is created on the UI thread, so its callbacks are posted back there and
        // can touch the bar directly.
        var progress = new Progress<double>(p =>
        {
            RenderProgress.Value = p;
            ProgressText.Text = $"渲染中 {p * 100:0}%";
        });
        var sw = Stopwatch.StartNew();
        try
        {
            // Here the bar follows the renderer's 0..1 value directly, with no stage split as in
            // `GenerateVideo_Click`.
            var path = await Task.Run(() => _renderer.RenderAsync(spec, settings, progress, _cts.Token));
            if (string.IsNullOrWhiteSpace(path))
            {
                ProgressText.Text = "渲染没有返回有效文件";
                Log("❌ 渲染没有返回有效文件");
                return;
            }

            ProgressText.Text = $"完成 · {sw.Elapsed.TotalSeconds:0.0}s · {Path.GetFileName(path)}";
            Log("✅ 成片：" + path);
            // On success the output path goes to the clipboard.
            CopyPathToClipboard(path);
        }
        catch (OperationCanceledException)
        {
            ProgressText.Text = "已取消";
            Log("任务已取消");
        }
        catch (Exception ex)
        {
            ProgressText.Text = "渲染失败";
            Log("❌ 渲染失败：" + ex.GetType().Name + " - " + ex.Message);
        }
        finally
        {
            _running = false;
            SetBusy(false);
            // Disposed and cleared, so Cancel reports nothing running afterwards.
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cts == null)
        {
            Log("当前没有正在执行的任务");
            return;
        }

        // Only signals the token; each flow decides when to stop. For compose, this wakes the
        // delay task that `Compose_Click` is racing against the model.
        _cts.Cancel();
        ProgressText.Text = "正在取消...";
        ComposeStatus.Text = "正在取消...";
        Log("正在取消...");
    }

    // ====================== 一句话出片 ======================

    private void BriefBox_TextChanged(object sender, TextChangedEventArgs e)
    {
    }

    private async void Compose_Click(object sender, RoutedEventArgs e)
    {
        if (_running)
        {
            return;
        }

        var brief = BriefBox.Text?.Trim() ?? string.Empty;
        // Needs at least two characters after trimming.
        if (brief.Length < 2)
        {
            ComposeStatus.Text = "先用一句话说清楚这期要讲什么";
            Log("一句话出片：需求为空");
            return;
        }

        // Target length in seconds, 45 if the box can't be used. The box is rewritten with the
        // value in "0.#" format, so 30.5 stays "30.5" and 45 shows "45".
        var total = StoryComposer.ParseSeconds(TotalSecondsBox.Text, 45);
        TotalSecondsBox.Text = total.ToString("0.#");
        _running = true;
        if (!await AiQuotaGate.EnsureCanUseAsync("今日 AI 额度已用完，无法使用一句话出片", "开通会员可无限使用 AI 数据功能。"))
        {
            _running = false;
            ComposeStatus.Text = "今日 AI 额度已用完";
            return;
        }

        SetBusy(true);
        ComposeStatus.Text = $"AI 正在编排 {total:0.#} 秒...";
        ProgressText.Text = "AI 编排中...";
        RenderProgress.Value = 0;
        // Compose reports no percentage, so the bar runs in indeterminate mode until the
        // `finally`.
        RenderProgress.IsIndeterminate = true;
        var cts = new CancellationTokenSource();
        // Stored in `_cts` so Cancel reaches it, and kept in a local so the `finally` clears
        // `_cts` only if it still holds this one.
        _cts = cts;
        // Any compose started later makes this result stale.
        var version = ++_composeVersion;
        try
        {
            var ai = new AIChatService();
            var composeTask = StoryComposer.ComposeAsync(ai, brief, total, _spec.Style, msg =>
                Dispatcher.BeginInvoke(() =>
                {
                    Log(msg);
                    ComposeStatus.Text = msg;
                }));
            // Observes a fault that may arrive after the user has cancelled and this method has
            // returned, so it never surfaces as an unobserved task exception.
            composeTask.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            // This delay never finishes on its own; it completes, as cancelled, only when `cts` is
            // cancelled, which lets `WhenAny` end the wait.
            var cancelWait = Task.Delay(Timeout.Infinite, cts.Token);
            // On cancel this returns without awaiting the model. The request keeps running, and
            // its result is simply never applied.
            if (await Task.WhenAny(composeTask, cancelWait) != composeTask)
            {
                ComposeStatus.Text = "已取消：模型随后返回的内容会被丢弃";
                ProgressText.Text = "已取消 AI 编排";
                Log("已取消 AI 编排（界面已释放，模型结果不会写入分镜）");
                return;
            }

            var result = await composeTask;
            // Checked again after the await, so a result that a cancel or a newer compose has
            // overtaken is dropped.
            if (version != _composeVersion || cts.IsCancellationRequested)
            {
                Log("编排结果已过期，已忽略");
                return;
            }
            if (result.Spec == null)
            {
                ComposeStatus.Text = "编排失败，请换个说法再试";
                return;
            }

            _spec = result.Spec;
            // The spec is already replaced. The boxes and style chip are updated under `_suppress`
            // so their handlers don't re-log or re-render half-way.
            _suppress = true;
            try
            {
                TitleBox.Text = _spec.Title;
                SubtitleBox.Text = _spec.Subtitle;
                CheckStyleChip(_spec.Style);
            }
            finally
            {
                _suppress = false;
            }

            _cards.Clear();
            for (var i = 0; i < _spec.Scenes.Count; i++)
            {
                _cards.Add(SceneCardItem.FromSpec(i, _spec.Scenes[i]));
            }
            RebuildCards(0);
            RefreshThumbnails();
            var source = result.FromAi ? result.Message : "本地模板";
            ComposeStatus.Text = $"{_spec.Scenes.Count} 场 · {_spec.TotalSeconds:0.#} 秒 · {source}，可继续手改";
            // Warns when the result is more than 1 s off target. Example: target 45 s and 38 s
            // delivered reports a 7 s gap.
            if (Math.Abs(_spec.TotalSeconds - total) > 1)
            {
                Log($"注意：成片时长 {_spec.TotalSeconds:0.#} 秒，与目标 {total:0.#} 秒还差 {Math.Abs(total - _spec.TotalSeconds):0.#} 秒（模型给的场次不够）。可以手动加页或调每页时长。");
            }
            ProgressText.Text = "分镜就绪，点「生成视频」出片";
            Log($"一句话出片：{_spec.Scenes.Count} 场 / {_spec.TotalSeconds:0.#} 秒 / {source}");
        }
        catch (Exception ex)
        {
            ComposeStatus.Text = "编排失败：" + ex.Message;
            Log("❌ 一句话出片失败：" + ex.Message);
        }
        finally
        {
            RenderProgress.IsIndeterminate = false;
            _running = false;
            SetBusy(false);
            try
            {
                // Cancelling ends the pending delay task so it doesn't hang on; any exception here
                // is ignored.
                cts.Cancel();
            }
            catch
            {
                // 只用来释放等待中的取消任务。
            }
            if (_cts == cts)
            {
                _cts = null;
            }
            cts.Dispose();
        }
    }

    // ====================== 生成并发布 ======================

    private async void GenerateVideo_Click(object sender, RoutedEventArgs e)
    {
        if (_running)
        {
            return;
        }

        SyncSpecFromCards();
        // Checks run in this order: some content, data on every page that needs it, login, then AI
        // quota. Only then does the view turn busy.
        if (_cards.Count == 0 || _cards.All(c => !c.IsFilled))
        {
            Log("还没有画面内容：先用「AI 生成整片 / AI 补全全部分镜」，或手工填一页");
            return;
        }

        // Page numbers are shown 1-based. Example: pages at index 0 and 3 lacking data show "第 1
        // 页、第 4 页".
        var missing = _cards
            .Where(c => SceneCardItem.NeedsData(c.Underlying, c.Kind))
            .Select(c => c.Index + 1)
            .ToList();
        if (missing.Count > 0)
        {
            var pages = string.Join("、", missing.Select(i => "第 " + i + " 页"));
            ProgressText.Text = "有分镜还没填数据";
            Log("❌ " + pages + " 还没有数据，先补上（或换一个不需要数据的样式）再出片");
            Ui.Error("还差数据", pages + " 的样式需要数据但还没填。\n\n先补全那几页，再点「生成视频」。");
            return;
        }

        if (string.IsNullOrWhiteSpace(ResolveAccount().Token))
        {
            Log("❌ 未登录：发布需要糯包谷账号，请先在右上角登录");
            Ui.Error("提示", "请先登录糯包谷账号，再生成视频（成片会自动发布到你的作品里）。");
            return;
        }

        _running = true;
        if (!await AiQuotaGate.EnsureCanUseAsync("今日 AI 额度已用完，无法生成并发布视频", "开通会员可无限使用 AI 数据功能。"))
        {
            _running = false;
            return;
        }

        SetBusy(true);
        _cts = new CancellationTokenSource();
        // Reset here, so the bar for this run may start from 0.
        _progressValue = 0;
        UpdateProgress(0, "准备渲染");
        var spec = _spec;
        var settings = new StoryRenderSettings
        {
            EnableNarration = NarrationCheck.IsChecked == true,
            VoiceId = SelectedVoiceId(),
            BgmPath = BgmCheck.IsChecked == true ? ResolveBgm() : null,
            Log = msg => Dispatcher.BeginInvoke(() => Log(msg))
        };
        // Rendering fills only the first 70% of the bar. Example: render at 50% shows 35%.
        var renderProgress = new Progress<double>(p => UpdateProgress(p * RenderStageShare, "渲染中"));
        var sw = Stopwatch.StartNew();
        try
        {
            var path = await Task.Run(() => _renderer.RenderAsync(spec, settings, renderProgress, _cts.Token));
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                ProgressText.Text = "渲染没有返回有效文件";
                Log("❌ 渲染没有返回有效文件");
                return;
            }

            Log($"✅ 成片：{path}（{sw.Elapsed.TotalSeconds:0.0}s，已叠加「AI 生成」标识）");
            UpdateProgress(RenderStageShare, "成片已生成");
            // The token isn't passed to the save or info steps, so cancelling takes effect at the
            // checks that follow each step.
            await DesktopVideoSaveService.PromptAndSaveVideoAsync(path, spec.Title);
            if (_cts.IsCancellationRequested)
            {
                return;
            }

            UpdateProgress(0.74, "AI 正在填写视频信息");
            var info = await StoryVideoInfoPlanner.ResolveAsync(new AIChatService(), spec, msg => Dispatcher.BeginInvoke(() => Log(msg)));
            if (_cts.IsCancellationRequested)
            {
                return;
            }
            // The quota is consumed only when the video info actually came from the AI.
            if (info.FromAi)
            {
                try
                {
                    await AiQuotaGate.ConsumeAsync();
                }
                catch
                {
                    // 额度扣减失败不影响发布。
                }
            }

            Log($"发布信息 → {info}");
            // Category order: the AI's choice, then the one stored from earlier publishes, then
            // the platform fallback in the info. With none of these, publishing is skipped and the
            // video stays local.
            var typeId = info.ClassifyId > 0 ? info.ClassifyId : ResolveTypeId();
            var classifyName = ResolveClassifyName(typeId, info);
            if (typeId <= 0)
            {
                typeId = info.FallbackClassifyId;
                classifyName = info.FallbackClassifyTitle;
                if (typeId > 0)
                {
                    Log("AI 与本地设置都没有分区，按平台默认分区「" + classifyName + "」发布");
                }
            }
            if (typeId <= 0)
            {
                ProgressText.Text = "分区列表不可用，已跳过发布";
                Log("❌ 分区列表拉取失败且本地没有历史分区，成片只留在本地缓存");
                Ui.Error("跳过发布", "分区列表拉取失败，且本地没有可沿用的分区。\n\n视频已渲染完成，可在网络恢复后重试。");
                return;
            }

            // Stores the chosen title, description and category, so the next run's `ResolveTypeId`
            // can reuse the category.
            SaveVideoSet(info, typeId, classifyName);
            // The account is read again here, after the earlier check, for the token and phone the
            // upload needs.
            var (token, phone) = ResolveAccount();
            if (string.IsNullOrWhiteSpace(token))
            {
                ProgressText.Text = "未登录";
                Ui.Error("提示", "请先登录糯包谷账号，再发布视频");
                return;
            }

            UpdateProgress(0.88, "准备封面");
            // May be null; the null is passed through to the publisher as the last argument.
            var coverPath = RenderCoverStill(spec);
            UpdateProgress(0.89, "准备上传");
            Log("开始上传：封面 → 视频 → 发布");
            var result = await StoryPublisher.PublishAsync(
                path,
                info.MainTitle,
                info.Description,
                info.SubTitle2,
                typeId,
                token,
                phone,
                msg => Dispatcher.BeginInvoke(() =>
                {
                    Log(msg);
                    // Publisher messages move the bar through fixed stages via
                    // `UpdatePublishStage`.
                    UpdatePublishStage(msg);
                }),
                _cts.Token,
                coverPath);
            if (result.Ok)
            {
                UpdateProgress(1, "发布完成");
                Log("🎉 已自动发布到糯包谷");
                Ui.Success("发布成功", $"《{info.MainTitle}》已发布到「{classifyName}」分区。\n\n可在 APP「我的作品」里查看。");
                return;
            }

            ProgressText.Text = "发布失败";
            Log("❌ " + result.Message);
            Ui.Error("发布失败", result.Message);
        }
        catch (OperationCanceledException)
        {
            ProgressText.Text = "已取消";
            Log("任务已取消");
        }
        catch (Exception ex)
        {
            ProgressText.Text = "生成失败";
            Log("❌ 生成视频失败：" + ex.GetType().Name + " - " + ex.Message);
            Ui.Error("生成失败", ex.Message);
        }
        finally
        {
            _running = false;
            SetBusy(false);
            // Restores the button text, since `UpdateProgress` writes the percentage into it.
            GenerateVideoButton.Content = "生成视频";
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>进度只进不退，按钮上同步显示百分比。</summary>
    private void UpdateProgress(double value, string stage)
    {
        // Clamped to 0..1, then never below the last value. Example: at 0.74, a late render report
        // of 0.63 leaves the bar at 0.74.
        value = Math.Clamp(value, 0, 1);
        if (value < _progressValue)
        {
            value = _progressValue;
        }

        _progressValue = value;
        RenderProgress.Value = value;
        var percent = (int)Math.Round(value * 100);
        ProgressText.Text = $"{stage} {percent}%";
        // Below 100% the percentage is shown on the button; at 100% the plain label returns.
        GenerateVideoButton.Content = percent >= 100 ? "生成视频" : $"生成视频 {percent}%";
    }

    private void UpdatePublishStage(string message)
    {
        // Matches the start of the publisher's messages with ordinal comparison. Messages that
        // match no stage are only logged.
        if (message.StartsWith("正在截取封面", StringComparison.Ordinal))
        {
            UpdateProgress(0.88, "正在截取封面");
            return;
        }
        if (message.StartsWith("正在上传封面", StringComparison.Ordinal))
        {
            UpdateProgress(0.9, "正在上传封面");
            return;
        }
        if (message.StartsWith("正在上传视频", StringComparison.Ordinal))
        {
            UpdateProgress(0.93, "正在上传视频");
            return;
        }
        if (message.StartsWith("正在发布", StringComparison.Ordinal))
        {
            UpdateProgress(0.97, "正在发布到糯包谷");
        }
    }

    /// <summary>渲染一张封面图；失败时返回 null，由发布流程退回成片截帧。</summary>
    private string? RenderCoverStill(StoryboardSpec spec)
    {
        try
        {
            // Picks the first page with data, or the middle page when none has any.
            var index = PickCoverScene(spec);
            var dir = Path.Combine(Path.GetTempPath(), "PelbeTro", "story-cover");
            Directory.CreateDirectory(dir);
            // A timestamp down to the millisecond keeps each cover file separate.
            var file = Path.Combine(dir, $"cover_{DateTime.Now:yyyyMMddHHmmssfff}.png");
            using var bitmap = _renderer.RenderStill(spec, index, 0.82);
            using var image = SKImage.FromBitmap(bitmap);
            // The still is taken at 0.82 of the page, at the renderer's default size.
            using var data = image.Encode(SKEncodedImageFormat.Png, 92);
            if (data == null)
            {
                return null;
            }

            using var stream = File.Create(file);
            data.SaveTo(stream);
            Log($"封面取第 {index + 1} 页画面（{SceneStyleCatalog.Get(spec.Scenes[index].Kind).Name}）");
            return file;
        }
        catch (Exception ex)
        {
            Log("封面帧渲染失败，退回成片截帧：" + ex.Message);
            return null;
        }
    }

    /// <summary>封面优先取第一页带数据的画面，都没有数据时取中间一页。</summary>
    private static int PickCoverScene(StoryboardSpec spec)
    {
        if (spec.Scenes.Count == 0)
        {
            return 0;
        }

        for (var i = 0; i < spec.Scenes.Count; i++)
        {
            var scene = spec.Scenes[i];
            // A page counts as having data if it has points, series or a non-blank big number.
            if (scene.Points.Count > 0 || scene.Series.Count > 0 || !string.IsNullOrWhiteSpace(scene.BigNumber))
            {
                return i;
            }
        }

        // Example: 5 pages with no data give index 2, and 4 give index 2.
        return Math.Clamp(spec.Scenes.Count / 2, 0, spec.Scenes.Count - 1);
    }

    private static string ResolveClassifyName(long typeId, StoryVideoInfo info)
    {
        // With no valid id, the AI's category title is returned as-is.
        if (typeId <= 0)
        {
            return info.ClassifyTitle;
        }
        // Prefers the titles returned with the video info when their id matches the chosen one.
        if (info.ClassifyId == typeId && !string.IsNullOrWhiteSpace(info.ClassifyTitle))
        {
            return info.ClassifyTitle;
        }
        if (info.FallbackClassifyId == typeId && !string.IsNullOrWhiteSpace(info.FallbackClassifyTitle))
        {
            return info.FallbackClassifyTitle;
        }

        try
        {
            // Then the category stored from an earlier publish, used only if its id matches.
            var json = Microsoft.Maui.Storage.Preferences.Get("SelectVideoClassify", null);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var classify = JsonConvert.DeserializeObject<ClassifyModel>(json);
                if (classify != null && classify.Id == typeId && !string.IsNullOrWhiteSpace(classify.Title))
                {
                    return classify.Title;
                }
            }
        }
        catch
        {
            // 本地分区记录损坏时用编号兜底。
        }

        // Last resort: a label built from the id number.
        return "分区 " + typeId;
    }

    private static void SaveVideoSet(StoryVideoInfo info, long typeId, string classifyName)
    {
        try
        {
            // `SelectedClassify` stays empty when there is no positive id.
            var videoSet = new VideoSetModel
            {
                MainTitle = info.MainTitle,
                SubTitle1 = info.SubTitle1,
                SubTitle2 = info.SubTitle2,
                VideoDescription = info.Description,
                TypeId = typeId,
                TypeName = classifyName,
                SelectedClassify = typeId > 0 ? typeId.ToString(CultureInfo.InvariantCulture) : string.Empty,
                IsQuotevOpen = false
            };
            Microsoft.Maui.Storage.Preferences.Set("ConfirmVideoSet", JsonConvert.SerializeObject(videoSet));
            Microsoft.Maui.Storage.Preferences.Set("VideoDescription", info.Description);
            // A category record is saved only for a real id, so a later `ResolveTypeId` never
            // reads back 0 from it.
            if (typeId > 0)
            {
                var classify = new ClassifyModel { Id = typeId, Title = classifyName };
                Microsoft.Maui.Storage.Preferences.Set("SelectVideoClassify", JsonConvert.SerializeObject(classify));
            }
        }
        catch
        {
            // 保存发布设置失败不影响本次发布。
        }
    }

    private static long ResolveTypeId()
    {
        try
        {
            var videoSet = Microsoft.Maui.Storage.Preferences.Get("ConfirmVideoSet", null);
            if (!string.IsNullOrWhiteSpace(videoSet))
            {
                // Only the `TypeId` field is read from the stored video settings, through
                // `JObject`.
                var typeId = JObject.Parse(videoSet).Value<long?>("TypeId") ?? 0;
                if (typeId > 0)
                {
                    return typeId;
                }
            }

            var classifyJson = Microsoft.Maui.Storage.Preferences.Get("SelectVideoClassify", null);
            if (!string.IsNullOrWhiteSpace(classifyJson))
            {
                var classify = JsonConvert.DeserializeObject<ClassifyModel>(classifyJson);
                if (classify != null && classify.Id > 0)
                {
                    return classify.Id;
                }
            }
        }
        catch
        {
            // 本地记录不可用时视为没有分区。
        }

        // 0 means no stored category, whether the records are missing, invalid or broken.
        return 0;
    }

    private static (string Token, string Phone) ResolveAccount()
    {
        try
        {
            var json = Microsoft.Maui.Storage.Preferences.Get("UserLoginInfo", null);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var login = JsonConvert.DeserializeObject<UserLoginInfo>(json);
                // A stored login with a token wins; otherwise the in-memory `Appsetting` values
                // are used, with empty strings for anything missing.
                if (!string.IsNullOrWhiteSpace(login?.AccessToken))
                {
                    return (login.AccessToken, login.UserInfo?.Phone ?? string.Empty);
                }
            }
        }
        catch
        {
            // 登录记录损坏时退回内存中的登录状态。
        }

        return (Appsetting.AccessToken ?? string.Empty, Appsetting.userModel?.Phone ?? string.Empty);
    }

    private void SetBusy(bool busy)
    {
        // Disables every button that starts a job or changes the page list, and shows Cancel only
        // while busy.
        RenderButton.IsEnabled = !busy;
        FillButton.IsEnabled = !busy;
        ComposeButton.IsEnabled = !busy;
        GenerateVideoButton.IsEnabled = !busy;
        RefreshPreviewButton.IsEnabled = !busy;
        AddSceneButton.IsEnabled = !busy;
        DeleteSceneButton.IsEnabled = !busy;
        MoveUpButton.IsEnabled = !busy;
        MoveDownButton.IsEnabled = !busy;
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    // ====================== 背景音乐 ======================

    private string? ResolveBgm()
    {
        try
        {
            // The selected music path comes first, then the current one, and a path is used only
            // if the file exists.
            var path = Microsoft.Maui.Storage.Preferences.Get("SelectedMusicPath", null)
                ?? Microsoft.Maui.Storage.Preferences.Get("CurrentMusicPath", null);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                return path;
            }
        }
        catch
        {
            // 读取失败按未选择音乐处理。
        }

        // Returns null so the render goes ahead without music instead of failing.
        Log("还没有选背景音乐，先点「选择音乐」；本次只出旁白/无声");
        return null;
    }

    private void PickBgm_Click(object sender, RoutedEventArgs e)
    {
        // Modal. The label is refreshed after the window closes, whatever the result.
        new MusicSelectWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        RefreshBgmLabel();
    }

    private void RefreshBgmLabel()
    {
        var name = "未选择";
        try
        {
            var path = Microsoft.Maui.Storage.Preferences.Get("SelectedMusicPath", null);
            var musicName = Microsoft.Maui.Storage.Preferences.Get("SelectedMusicName", null);
            // The music box is ticked only when a valid selection is found; it is never unticked
            // here.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && !string.IsNullOrWhiteSpace(musicName))
            {
                name = musicName;
                BgmCheck.IsChecked = true;
            }
        }
        catch
        {
            // 读取失败按未选择音乐处理。
        }

        BgmNameText.Text = name;
    }

    private void CopyPathToClipboard(string path)
    {
        try
        {
            Clipboard.SetText(path);
            Log("成片路径已复制到剪贴板");
        }
        catch
        {
            // 剪贴板被占用时静默跳过。
        }
    }

    private Brush Res(string key)
    {
        // Unknown keys give a transparent brush, so a missing resource never leaves a null brush.
        return TryFindResource(key) as Brush ?? Brushes.Transparent;
    }

    private void Log(string message)
    {
        // Must run on the UI thread. Callbacks from worker threads reach it through
        // `Dispatcher.BeginInvoke`.
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }
}
