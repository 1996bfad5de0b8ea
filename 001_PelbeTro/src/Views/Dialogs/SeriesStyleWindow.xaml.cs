/*
 * Loads one dataset by id and builds an editable row per series name, each with palette swatches,
 * a highlight flag and an announcement template. Edits stay in the row view-models until Save,
 * which copies them into the dataset's style objects, saves, reloads to compare colour counts,
 * then awaits clip synthesis and saves again if any clips were made. Previews fill the template
 * from the earliest year's frame.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.TimeSeries;

namespace PelbeTro.Views.Dialogs;

/// <summary>
/// 系列样式编辑（颜色 / 高亮 / 语音播报自定义）。
/// 保存后重新合成系列的播报语音
/// （只对 VoiceText 非空的系列合成，性能安全）。
/// </summary>
public partial class SeriesStyleWindow : Window
{
    /// <summary>
    /// Shared by every handler. Only Save_Click mutates its styles, so cancelling leaves the stored
    /// dataset untouched.
    /// </summary>
    private readonly TimeSeriesDataset _dataset;
    private readonly ObservableCollection<SeriesRowVm> _rows = new();
    /// <summary>
    /// Stored colours are matched against these case-insensitively. A stored colour outside the
    /// list selects no swatch but still sets the row's ColorHex and dot.
    /// </summary>
    private static readonly string[] Palette =
        { "#EF4444","#F97316","#F59E0B","#84CC16","#10B981","#06B6D4","#3B82F6","#8B5CF6","#EC4899","#64748B" };
    /// <summary>
    /// Shown for a blank or unparseable colour, so a row left on default shows this grey dot.
    /// </summary>
    private static readonly Brush FallbackBrush = new SolidColorBrush(Color.FromRgb(0x6A, 0x6A, 0x74));
    private string _sampleName = "";
    /// <summary>
    /// Stays empty when the dataset has no frames, and UpdatePreview then shows no preview at all.
    /// </summary>
    private string _sampleYear = "";
    private string _sampleValue = "";

    public SeriesStyleWindow(string datasetId)
    {
        InitializeComponent();
        // A missing dataset throws out of the constructor, so the window is never shown.
        _dataset = TimeSeriesStore.LoadDataset(datasetId) ?? throw new InvalidOperationException("数据集不存在");
        TitleText.Text = _dataset.DisplayTitle;
        StatText.Text = $"{_dataset.SeriesNames().Count} 个系列 · {_dataset.YearCount} 年";

        // 示例值：最早一年第一系列，预览用
        var first = _dataset.Frames.OrderBy(f => f.Year).FirstOrDefault();
        if (first != null)
        {
            _sampleYear = first.Year.ToString();
            var p = first.Items.FirstOrDefault();
            if (p != null)
            {
                _sampleName = p.Name;
                // The "0.##" format drops trailing zeros and rounds to two places: 2.0 becomes "2"
                // and 3.456 becomes "3.46".
                _sampleValue = p.Value.ToString("0.##");
            }
        }

        // Binding before BuildRows means each row appears as it is added to the observable
        // collection.
        RowsHost.ItemsSource = _rows;
        BuildRows();
    }

    // ---------- 数据构建 ----------

    private static Brush ToBrush(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return FallbackBrush;
        try
        {
            // ConvertFromString throws on malformed text. The catch turns that into the fallback
            // brush, so a bad stored value never breaks the row.
            var brush = (Brush?)new BrushConverter().ConvertFromString(hex);
            return brush ?? FallbackBrush;
        }
        catch { return FallbackBrush; }
    }

    private void BuildRows()
    {
        _rows.Clear();
        foreach (var name in _dataset.SeriesNames())
        {
            var st = _dataset.GetOrCreateStyle(name);
            var row = new SeriesRowVm
            {
                Name = name,
                IsHighlight = st.Highlight,
                VoiceText = st.VoiceText ?? ""
            };
            foreach (var hex in Palette)
            {
                var sw = new SwatchVm { Hex = hex, GroupId = row.GroupId, Row = row };
                if (string.Equals(st.ColorHex, hex, StringComparison.OrdinalIgnoreCase)) sw.IsSelected = true;
                row.Swatches.Add(sw);
            }
            // Recomputes every swatch's selection and normalises a blank stored colour to null,
            // meaning default.
            row.SelectColor(st.ColorHex);
            UpdatePreview(row);
            _rows.Add(row);
        }
    }

    private void Swatch_Click(object sender, RoutedEventArgs e)
    {
        // The swatch button's DataContext is its SwatchVm, and the Row back-reference lets the
        // click reach the owning row.
        if ((sender as Button)?.DataContext is not SwatchVm sw) return;
        sw.Row?.SelectColor(sw.Hex);
    }

    private void DefaultColor_Click(object sender, RoutedEventArgs e)
    {
        // The default button lives in the row template, so its DataContext is the row itself.
        if ((sender as Button)?.DataContext is not SeriesRowVm row) return;
        row.SelectColor(null);
    }

    private void VoiceText_Changed(object sender, TextChangedEventArgs e)
    {
        if ((sender as TextBox)?.DataContext is not SeriesRowVm row) return;
        UpdatePreview(row);
    }

    private void UpdatePreview(SeriesRowVm row)
    {
        var tpl = row.VoiceText?.Trim();
        // A blank template, or a dataset with no frames, clears the preview.
        if (string.IsNullOrEmpty(tpl) || string.IsNullOrEmpty(_sampleYear))
        {
            row.PreviewText = "";
            return;
        }
        // 用最早一年的该系列数值作为预览
        var first = _dataset.Frames.OrderBy(f => f.Year).FirstOrDefault();
        // Looks for this series in the earliest frame by case-insensitive name. If it is absent,
        // the first item's value stands in.
        var p = first?.Items.FirstOrDefault(x => string.Equals(x.Name, row.Name, StringComparison.OrdinalIgnoreCase));
        var value = p != null ? p.Value.ToString("0.##") : _sampleValue;
        // The Replace calls are case-sensitive, so "{Name}" stays literal. For example,
        // "{value}{unit}" with value 12.5 and unit "t" gives "示例：12.5t".
        row.PreviewText = "示例：" + tpl
            .Replace("{name}", row.Name)
            .Replace("{year}", _sampleYear)
            .Replace("{value}", value)
            .Replace("{unit}", string.IsNullOrWhiteSpace(_dataset.Unit) ? "" : _dataset.Unit);
    }

    // ---------- 保存 ----------

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // 1) 回写样式
        int customColorCount = 0;
        // A null ColorHex is stored as "" and counts as default. Only non-blank colours are
        // counted as custom.
        foreach (var row in _rows)
        {
            var st = _dataset.GetOrCreateStyle(row.Name);
            st.ColorHex = row.ColorHex ?? "";
            if (!string.IsNullOrWhiteSpace(st.ColorHex)) customColorCount++;
            st.Highlight = row.IsHighlight;
            var voiceText = row.VoiceText?.Trim() ?? "";
            // A changed text drops the old clips, so EnsureClipsAsync below speaks the new one.
            if (st.VoiceText != voiceText) SeriesVoiceAnnouncer.InvalidateClips(st);
            st.VoiceText = voiceText;
        }
        TimeSeriesStore.SaveDataset(_dataset);

        // 落盘自检：重读数据集确认 styles 里的颜色已写入
        var verifyDs = TimeSeriesStore.LoadDataset(_dataset.Id);
        int colorPersisted = 0;
        foreach (var row in _rows)
        {
            var st = verifyDs?.FindStyle(row.Name);
            // If the reload returns null, every style lookup is null and the count stays 0. A
            // mismatch only raises a warning toast; saving continues.
            if (!string.IsNullOrWhiteSpace(st?.ColorHex)) colorPersisted++;
        }
        if (colorPersisted != customColorCount)
            MainWindow.ShowToastStatic($"⚠️ 保存异常：预期 {customColorCount} 个自定义色，落盘 {colorPersisted} 个");

        // 2) 仅对 VoiceText 非空的系列合成语音（不处理的系列沿用全局回退，性能安全）
        try
        {
            var synth = await SeriesVoiceAnnouncer.EnsureClipsAsync(_dataset);
            // The second save runs only when the announcer reports at least one series.
            if (synth > 0)
            {
                // 再落盘，确保 voice 绑定写入盘上 JSON
                TimeSeriesStore.SaveDataset(_dataset);
                MainWindow.ShowToastStatic($"样式已保存（{customColorCount} 个自定义色），为 {synth} 个系列合成播报音频");
            }
            else
            {
                MainWindow.ShowToastStatic($"样式已保存（{customColorCount} 个自定义色；未启用播报的系列跳过合成）");
            }
        }
        catch (Exception ex)
        {
            // The styles were already saved above, so the message still reports them as saved.
            MainWindow.ShowToastStatic("样式已保存，播报合成失败: " + ex.Message);
        }

        // Reached on every path, including a count mismatch or a synthesis failure.
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    // ---------- ViewModels ----------

    public class SeriesRowVm : INotifyPropertyChanged
    {
        public string Name { get; init; } = "";
        /// <summary>
        /// A plain field with no change notification. Change it through SelectColor so the dot is
        /// refreshed.
        /// </summary>
        public string? ColorHex;
        public ObservableCollection<SwatchVm> Swatches { get; } = new();
        /// <summary>
        /// A fresh hex GUID for each row, copied into each of its swatches.
        /// </summary>
        public string GroupId { get; } = Guid.NewGuid().ToString("N");

        private bool _isHighlight;
        public bool IsHighlight
        {
            get => _isHighlight;
            // These setters notify even when the value is unchanged.
            set { _isHighlight = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHighlight))); }
        }

        private string _voiceText = "";
        public string VoiceText
        {
            get => _voiceText;
            set { _voiceText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VoiceText))); }
        }

        private string _previewText = "";
        public string PreviewText
        {
            get => _previewText;
            set { _previewText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewText))); }
        }

        public void SelectColor(string? hex)
        {
            ColorHex = string.IsNullOrWhiteSpace(hex) ? null : hex;
            foreach (var sw in Swatches)
                sw.IsSelected = hex != null && string.Equals(sw.Hex, hex, StringComparison.OrdinalIgnoreCase);
            RefreshColorDot();
        }

        /// <summary>
        /// Recomputed on every read, so it only updates when RefreshColorDot raises the change.
        /// </summary>
        public Brush ColorBrush => ToBrush(ColorHex);
        public void RefreshColorDot() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColorBrush)));

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public class SwatchVm : INotifyPropertyChanged
    {
        public string Hex { get; init; } = "";
        public string GroupId { get; init; } = "";
        public SeriesRowVm? Row { get; init; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // Drives the template trigger that draws the 2-pixel border on the chosen swatch.
            set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public Brush Brush => ToBrush(Hex);
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
