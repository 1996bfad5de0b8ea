/*
 * Loads a music catalog once when the window first shows, then lets the user filter, preview, pick
 * or clear a background track. Tracks flow from the service into _all, and ApplyFilter copies the
 * subset for the chosen category and keyword into _rows, which the list displays. _playing and
 * _selected are independent row references, so a track can be previewed without being chosen. The
 * service's Stop runs before every Play and on close, so at most one preview sounds. Use_Click
 * writes the chosen file's path, title and id to Preferences, and RestoreSelection reads them back
 * on the next open to highlight that track.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeTro;
using PelbeTro.Core;
using PelbeTro.Models;
using PelbeTro.Service.MusicService;
using Microsoft.Maui.Storage;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Window = System.Windows.Window;

namespace PelbeTro.Views.Dialogs;

/// <summary>
/// 背景音乐选择窗口。
/// 曲库数据来自服务器（一级分类 → 音乐列表），本地只下载音频文件。
/// </summary>
public partial class MusicSelectWindow : Window
{
    private readonly IMusicService _music = new MusicService();
    private readonly ObservableCollection<MusicCategoryModel> _categories = new();
    private readonly ObservableCollection<MusicTrackModel> _rows = new();
    /// <summary>
    /// Holds every loaded track; filtering never changes it, and only _rows is rebuilt from it.
    /// </summary>
    private List<MusicTrackModel> _all = new();

    private MusicCategoryModel? _selectedCategory;
    /// <summary>
    /// The row currently previewing, compared by reference; null when nothing plays.
    /// </summary>
    private MusicTrackModel? _playing;
    /// <summary>
    /// The row that Use_Click will save, set by list selection or by RestoreSelection.
    /// </summary>
    private MusicTrackModel? _selected;
    private bool _loaded;

    public MusicSelectWindow()
    {
        InitializeComponent();
        CategoryList.ItemsSource = _categories;
        MusicList.ItemsSource = _rows;
        Loaded += async (_, _) =>
        {
            // Loaded can fire more than once in WPF, so this flag keeps the catalog from being
            // fetched again.
            if (_loaded) return;
            _loaded = true;
            await LoadAsync();
        };
        // The returned task is discarded, so closing the window any way, including the title bar,
        // still stops a preview without waiting for it.
        Closed += (_, _) => _ = _music.Stop();
    }

    #region 加载数据

    private async Task LoadAsync()
    {
        try
        {
            // Categories and tracks are fetched one after the other; if either throws, the whole
            // server path is dropped in favour of bundled tracks.
            var categories = await _music.GetCategoriesAsync();
            var tracks = await _music.GetTracksAsync();
            _all = tracks;

            // Order matters: BuildCategories sets _selectedCategory before ApplyFilter reads it,
            // and ApplyFilter fills _rows before RestoreSelection selects a row in MusicList.
            BuildCategories(categories);
            ApplyFilter();
            RestoreSelection();

            // An empty library is not treated as a failure; the window stays on server data and
            // only shows this hint.
            if (_all.Count == 0)
                SubtitleText.Text = "曲库还没有音乐，请先在后台「背景音乐库」上传";
        }
        catch (Exception)
        {
            await LoadBuiltinAsync();
        }
    }

    /// <summary>服务器不可用时，退回安装包内置音乐。</summary>
    private async Task LoadBuiltinAsync()
    {
        try
        {
            var files = await _music.GetMusicList();
            // Built-in tracks all get Id 0 and CategoryId 0, so RestoreSelection can match them
            // only by path, and ApplyFilter never filters them by category.
            _all = files.Select(file => new MusicTrackModel
            {
                Id = 0,
                CategoryId = 0,
                CategoryCode = "builtin",
                CategoryName = "内置音乐",
                Title = file.FileName,
                Artist = "内置曲库",
                IsBuiltin = true,
                LocalPath = file.FullPath
            }).ToList();

            // One synthetic category replaces whatever the list held, already marked selected,
            // with its count taken from the bundled files.
            _selectedCategory = new MusicCategoryModel
            {
                Id = 0,
                Code = "builtin",
                Name = "内置音乐",
                Icon = "📦",
                TrackCount = _all.Count,
                IsSelected = true
            };
            _categories.Clear();
            _categories.Add(_selectedCategory);

            ApplyFilter();
            RestoreSelection();
            SubtitleText.Text = "曲库连接失败，正在使用安装包内置音乐";
        }
        catch (Exception ex)
        {
            // Reached only when both the server and the bundled list fail; the rows are left
            // unchanged and the count text is blanked.
            SubtitleText.Text = "音乐加载失败，请检查网络后重试";
            CountText.Text = "";
            Ui.Error("提示", $"加载曲库失败：{ex.Message}");
        }
    }

    private void BuildCategories(List<MusicCategoryModel> categories)
    {
        _categories.Clear();

        // For example, 3 server categories give "全部" plus those 3 with "全部" selected; 1 category
        // gives just that one, selected itself; 0 give an empty list.
        if (categories.Count > 1)
        {
            // 分类只有一个时不必加"全部"
            var all = new MusicCategoryModel
            {
                Id = 0,
                Code = "all",
                Name = "全部",
                Icon = "🎵",
                TrackCount = _all.Count,
                IsAll = true,
                IsSelected = true
            };
            _selectedCategory = all;
            _categories.Add(all);
        }

        foreach (var category in categories)
        {
            // True for every pass only when there is a single category, so that category becomes
            // the selection.
            if (categories.Count <= 1)
            {
                category.IsSelected = true;
                _selectedCategory = category;
            }
            _categories.Add(category);
        }

        // With no categories this resets to null, so ApplyFilter shows every track.
        if (_categories.Count == 0)
            _selectedCategory = null;
    }

    /// <summary>把之前选过的曲目高亮回去。</summary>
    private void RestoreSelection()
    {
        var savedId = Preferences.Get("SelectedMusicTrackId", "", null);
        var savedPath = Preferences.Get("SelectedMusicPath", "", null);

        MusicTrackModel? target = null;
        // Ids of 0 or less, as stored for built-in tracks, are skipped, and the saved path is used
        // instead.
        if (!string.IsNullOrWhiteSpace(savedId) && long.TryParse(savedId, out var id) && id > 0)
        {
            target = _all.FirstOrDefault(t => t.Id == id);
        }
        if (target == null && !string.IsNullOrWhiteSpace(savedPath))
        {
            // Both sides go through Path.GetFullPath and are compared ignoring case, so
            // differently written forms of the same Windows path still match.
            target = _all.FirstOrDefault(t =>
                !string.IsNullOrWhiteSpace(t.LocalPath) &&
                string.Equals(Path.GetFullPath(t.LocalPath), Path.GetFullPath(savedPath), StringComparison.OrdinalIgnoreCase));
        }
        if (target == null)
            return;

        // _selected and UseBtn are set directly, so "使用这首" works even if the target is not among
        // the filtered rows.
        _selected = target;
        target.IsSelected = true;
        MusicList.SelectedItem = target;
        MusicList.ScrollIntoView(target);
        UseBtn.IsEnabled = true;
    }

    #endregion

    #region 筛选

    private void ApplyFilter()
    {
        // SearchBox may still be null if this runs before the XAML elements exist; a missing or
        // blank box means no keyword filter.
        var keyword = (SearchBox?.Text ?? "").Trim();
        IEnumerable<MusicTrackModel> query = _all;

        // The "全部" entry and any category with Id 0, such as the built-in one, show every track.
        if (_selectedCategory != null && !_selectedCategory.IsAll && _selectedCategory.Id > 0)
        {
            query = query.Where(t => t.CategoryId == _selectedCategory.Id);
        }

        if (keyword.Length > 0)
        {
            // Case-insensitive substring match on any of four fields; for example, keyword "ROCK"
            // matches a track whose Tags is "rock,pop".
            query = query.Where(t =>
                Contains(t.Title, keyword) ||
                Contains(t.Artist, keyword) ||
                Contains(t.Mood, keyword) ||
                Contains(t.Tags, keyword));
        }

        // Clearing _rows can clear the list's selection, which through MusicList_SelectionChanged
        // disables UseBtn while _selected keeps the old track.
        _rows.Clear();
        foreach (var item in query)
            _rows.Add(item);

        CountText.Text = $"共 {_rows.Count} 首";
    }

    private static bool Contains(string? source, string keyword)
    {
        // Null, empty or whitespace-only fields never match.
        return !string.IsNullOrWhiteSpace(source) &&
               source.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Refilters on every keystroke; there is no delay between typing and filtering.
        ApplyFilter();
    }

    private void Category_Click(object sender, RoutedEventArgs e)
    {
        // The templated button's DataContext is the category row it draws.
        if ((sender as Button)?.DataContext is not MusicCategoryModel category)
            return;

        _selectedCategory = category;
        // Exactly one category keeps IsSelected, which drives the highlight trigger in the
        // template.
        foreach (var item in _categories)
            item.IsSelected = ReferenceEquals(item, category);

        ApplyFilter();
    }

    #endregion

    #region 试听

    private void MusicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, for example after the rows are rebuilt, disables UseBtn but leaves
        // _selected as it was.
        if (MusicList.SelectedItem is not MusicTrackModel track)
        {
            UseBtn.IsEnabled = false;
            return;
        }

        _selected = track;
        // Loops over _all rather than _rows, so rows hidden by the filter also lose their mark.
        foreach (var item in _all)
            item.IsSelected = ReferenceEquals(item, track);
        UseBtn.IsEnabled = true;
    }

    private async void PlayBtn_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.DataContext is not MusicTrackModel track)
            return;
        // The play button previews its own row without changing the list selection.
        await TogglePreviewAsync(track);
    }

    private async void MusicList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (MusicList.SelectedItem is MusicTrackModel track)
            await TogglePreviewAsync(track);
    }

    private async Task TogglePreviewAsync(MusicTrackModel row)
    {
        // 同一首正在播就停掉
        if (ReferenceEquals(_playing, row))
        {
            await StopPreviewAsync();
            return;
        }

        // 先停掉上一首
        if (_playing != null)
        {
            // The old row's flag is cleared before the new file is prepared, but its audio
            // continues until the Stop call below.
            _playing.IsPlaying = false;
            _playing = null;
        }

        try
        {
            row.IsDownloading = true;
            PlayingStatusText.Text = $"正在准备试听：{row.Title}";

            // May download the file; meanwhile IsDownloading disables this row's play button
            // through the template trigger.
            var path = await _music.EnsureLocalFileAsync(row);

            row.IsDownloading = false;

            // A null, blank or missing path ends the preview attempt with a message and no
            // playback.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                PlayingStatusText.Text = "";
                Ui.Error("提示", "这首音乐暂时无法播放，请换一首试试");
                return;
            }

            await _music.Stop();
            await _music.Play(path);

            row.IsPlaying = true;
            _playing = row;
            PlayingStatusText.Text = $"正在试听：{row.Title}";

            // The play report is not awaited, and its result and errors are ignored.
            _ = _music.ReportPlayAsync(row.Id);
        }
        catch (Exception ex)
        {
            // Clears the downloading flag so the row's play button is enabled again after a
            // failure.
            row.IsDownloading = false;
            PlayingStatusText.Text = "";
            Ui.Error("提示", $"试听失败：{ex.Message}");
        }
    }

    private async Task StopPreviewAsync()
    {
        // Works when nothing is playing too; Stop is still called on the service.
        if (_playing != null)
        {
            _playing.IsPlaying = false;
            _playing = null;
        }
        PlayingStatusText.Text = "";
        await _music.Stop();
    }

    #endregion

    #region 确定 / 取消 / 不使用

    private async void Use_Click(object sender, RoutedEventArgs e)
    {
        var target = _selected;
        if (target == null)
        {
            Ui.Error("提示", "请先在列表中选择一首音乐");
            return;
        }

        try
        {
            UseBtn.IsEnabled = false;
            PlayingStatusText.Text = $"正在准备：{target.Title}";

            // The chosen file is fetched again here, so a track never previewed is still
            // downloaded before it is saved.
            var path = await _music.EnsureLocalFileAsync(target);

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                PlayingStatusText.Text = "";
                Ui.Error("提示", "音乐准备失败，请检查网络后重试");
                return;
            }

            await StopPreviewAsync();

            Preferences.Set("SelectedMusicPath", path);
            Preferences.Set("CurrentMusicPath", path);
            Preferences.Set("ConfirmMusicPath", target.Title);
            Preferences.Set("SelectedMusicName", target.Title);

            // Stored as a string and read back by RestoreSelection; built-in tracks store "0", so
            // they are restored by path.
            Preferences.Set("SelectedMusicTrackId", target.Id.ToString());
            Preferences.Set("SelectedMusicTitle", target.Title);

            _ = _music.ReportUseAsync(target.Id);

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            Ui.Error("提示", $"选用失败：{ex.Message}");
        }
        finally
        {
            // Runs on every exit path, including the early return when the file is missing.
            UseBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Removes all six keys and still returns true, so the caller sees a completed choice with no
    /// music.
    /// </summary>
    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        await StopPreviewAsync();

        Preferences.Remove("SelectedMusicPath");
        Preferences.Remove("CurrentMusicPath");
        Preferences.Remove("ConfirmMusicPath");
        Preferences.Remove("SelectedMusicName");
        Preferences.Remove("SelectedMusicTrackId");
        Preferences.Remove("SelectedMusicTitle");

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Leaves Preferences untouched; IsCancel in the XAML also routes the Esc key here.
    /// </summary>
    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        await StopPreviewAsync();
        DialogResult = false;
        Close();
    }

    #endregion
}
