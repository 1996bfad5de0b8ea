/*
 * A WPF window, built entirely in code, that stores each typed name and number as soon as it is
 * added. The current chart type picks the mode. For cross-year types, each entry goes into the
 * frame for one year of the current time-series dataset, and the first entry creates that dataset
 * from a typed topic. For other types, each entry is appended to the shared SeriesData list with
 * an automatic colour. LoadExisting fills the list from storage once the window loads, AddOne
 * saves and then appends one row, and Delete_Click removes from storage and then rebuilds the rows
 * through ReloadItems. Every change is saved at once and then reported through
 * CreatVideoView.NotifyCreationChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using LiveChartsCore.SkiaSharpView.Painting;
using PelbeTro.Core;
using PelbeTro.Models;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.LocalData;
using PelbeTro.Service.TimeSeries;
using DorriTro.DataAgent;
using SkiaSharp;

namespace PelbeTro.Views.Dialogs
{
    /// <summary>
    /// 桌面版「添加数据」弹窗：头部 + 可滚动主体（录入卡片 + 已添加列表）。
    /// 跨年图表（race/年线/年饼）逐条录入「数据名称=系列名（同名累积为一条曲线）」+ 年份 + 数值，
    /// 即时写入时间序列数据集；其余图表沿用点数据逻辑。
    /// </summary>
    public class DataEntryWindow : Window
    {
        /// <summary>
        /// Rows are snapshots of stored values, not live views of them, so after a delete the whole
        /// collection is cleared and refilled from storage instead of being edited in place.
        /// </summary>
        private readonly ObservableCollection<DataItemRow> _items = new();
        private readonly TextBox _nameBox = new();
        private readonly TextBox _valueBox = new();
        private readonly TextBox _yearBox = new();
        private readonly TextBox _topicBox = new();
        private readonly ListBox _list = new();
        private readonly TextBlock _emptyHint = new();
        /// <summary>
        /// Created only in cross-year mode and null otherwise; AddOne dereferences it only inside
        /// its cross-year branch.
        /// </summary>
        private StackPanel? _topicPanel;
        private TextBlock? _yearLabel;

        /// <summary>
        /// Reread from Appsetting.CurrentChartType on every access; exactly the three listed type
        /// strings select cross-year mode.
        /// </summary>
        private static bool IsCrossYear
        {
            get
            {
                var ct = Appsetting.CurrentChartType;
                return ct == "race" || ct == "year_line" || ct == "year_pie";
            }
        }

        /// <summary>
        /// The constructor only builds the visual tree and wires handlers; stored data is read
        /// later, in the Loaded handler.
        /// </summary>
        public DataEntryWindow()
        {
            Title = "添加数据";
            // Cross-year windows are larger to make room for the topic and year fields.
            Width = IsCrossYear ? 500 : 460;
            Height = IsCrossYear ? 680 : 620;
            Background = (Brush)Application.Current.Resources["BrushBg"];

            var root = new DockPanel { Margin = new Thickness(22, 18, 22, 18) };

            var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            header.Children.Add(new TextBlock { Text = "添加数据", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = (Brush)Application.Current.Resources["BrushText"] });
            header.Children.Add(new TextBlock
            {
                Text = IsCrossYear ? "逐条录入：数据名称=系列名（同名累积为一条曲线），填年份和数值" : "请输入数据名称和对应的数值",
                FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["BrushTextDim"],
                Margin = new Thickness(0, 3, 0, 0),
            });
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var doneBtn = new Button
            {
                Content = "完 成",
                Style = (Style)Application.Current.Resources["BtnPrimary"],
                Padding = new Thickness(0, 11, 0, 11),
                FontSize = 14,
            };
            // Closing needs no save step, because every add and delete has already been written to
            // storage.
            doneBtn.Click += (_, _) => Close();
            DockPanel.SetDock(doneBtn, Dock.Bottom);
            root.Children.Add(doneBtn);

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var col = new StackPanel();

            // ── 录入卡片 ──
            var card = new Border
            {
                Background = (Brush)Application.Current.Resources["BrushPanel"],
                BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 14, 16, 16),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var cardInner = new StackPanel();
            cardInner.Children.Add(new TextBlock
            {
                Text = "数据内容",
                FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = (Brush)Application.Current.Resources["BrushText"],
            });

            // The year field always appears in cross-year mode; the topic field appears only when
            // no dataset is current yet.
            if (IsCrossYear)
            {
                _topicPanel = MakeField("数据主题（首次录入将创建数据集）", _topicBox);
                // Visibility is decided once here; AddOne collapses the panel after it creates the
                // first dataset.
                _topicPanel.Visibility = TimeSeriesStore.GetCurrentDataset() == null ? Visibility.Visible : Visibility.Collapsed;
                cardInner.Children.Add(_topicPanel);

                _yearLabel = MakeLabel("年份");
                cardInner.Children.Add(_yearLabel);
                _yearBox.FontSize = 14;
                _yearBox.Padding = new Thickness(12, 9, 12, 9);
                cardInner.Children.Add(_yearBox);
            }

            cardInner.Children.Add(MakeLabel("数据名称"));
            _nameBox.FontSize = 14;
            _nameBox.Padding = new Thickness(12, 9, 12, 9);
            // Enter in the name box behaves differently per mode; see NameBox_KeyDown.
            _nameBox.KeyDown += NameBox_KeyDown;
            cardInner.Children.Add(_nameBox);

            cardInner.Children.Add(MakeLabel("数据值"));
            _valueBox.FontSize = 14;
            _valueBox.Padding = new Thickness(12, 9, 12, 9);
            _valueBox.KeyDown += ValueBox_KeyDown;
            cardInner.Children.Add(_valueBox);

            cardInner.Children.Add(new TextBlock
            {
                Text = "提示：仅支持数字输入",
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["BrushTextDim"],
                Margin = new Thickness(0, 4, 0, 12),
            });

            var addBtn = new Button
            {
                Content = "确定添加",
                Style = (Style)Application.Current.Resources["BtnPrimary"],
                Padding = new Thickness(0, 11, 0, 11),
                FontSize = 14,
            };
            addBtn.Click += (_, _) => AddOne();
            cardInner.Children.Add(addBtn);

            card.Child = cardInner;
            col.Children.Add(card);

            // ── 已添加列表 ──
            var listHeader = new TextBlock
            {
                Text = "已添加（即时生效，可直接关闭）",
                FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)Application.Current.Resources["BrushText"],
                Margin = new Thickness(2, 0, 0, 8),
            };
            col.Children.Add(listHeader);
            // Binding to an ObservableCollection makes Add and Clear on _items show up in the list
            // without a manual refresh.
            _list.ItemsSource = _items;
            _list.Background = Brushes.Transparent;
            _list.BorderThickness = new Thickness(0);
            _list.ItemTemplate = MakeItemTemplate();
            col.Children.Add(_list);

            _emptyHint.Text = "还没有数据，在上面输入后点「确定添加」。";
            _emptyHint.FontSize = 12;
            _emptyHint.Foreground = (Brush)Application.Current.Resources["BrushTextDim"];
            _emptyHint.Margin = new Thickness(6, 4, 0, 0);
            // The hint is shown or hidden by LoadExisting and AddOne according to whether _items
            // has any rows.
            col.Children.Add(_emptyHint);

            scroll.Content = col;
            root.Children.Add(scroll);
            Content = root;

            // Loading runs once the window is shown, so the Focus call at the end of LoadExisting
            // acts on a displayed text box.
            Loaded += (_, _) => { LoadExisting(); };
        }

        private TextBlock MakeLabel(string text) => new()
        {
            Text = text,
            FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["BrushText"],
            Margin = new Thickness(0, 0, 0, 5),
        };

        /// <summary>
        /// Gives the box the same font and padding as the other inputs and returns the wrapping
        /// panel, so the caller can hide label and box together.
        /// </summary>
        private StackPanel MakeField(string label, TextBox box)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            sp.Children.Add(MakeLabel(label));
            box.FontSize = 14;
            box.Padding = new Thickness(12, 9, 12, 9);
            sp.Children.Add(box);
            return sp;
        }

        /// <summary>
        /// Builds the row template with FrameworkElementFactory; plain mode gets colour button,
        /// name, value and delete, while cross-year mode gets name, year, value and delete.
        /// Handlers added to the factories are attached to every generated button, and each handler
        /// finds its row through the button's DataContext.
        /// </summary>
        private DataTemplate MakeItemTemplate()
        {
            var template = new DataTemplate();
            var sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            sp.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 3, 2, 3));

            // 颜色圆点（点击修改系列颜色）仅普通图表需要
            if (!IsCrossYear)
            {
                var dot = new FrameworkElementFactory(typeof(Button));
                dot.SetValue(ContentControl.ContentProperty, "");
                dot.SetValue(FrameworkElement.WidthProperty, 42.0);
                dot.SetValue(FrameworkElement.HeightProperty, 24.0);
                dot.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
                // Bound to DotBrush, which DataItemRow reports as changed whenever ColorHex is
                // set, so a recoloured dot appears without rebuilding the list.
                dot.SetValue(Control.BackgroundProperty, new Binding("DotBrush"));
                dot.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0x6a, 0x6a, 0x75)));
                dot.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                dot.SetValue(FrameworkElement.ToolTipProperty, "点击修改该条数据的颜色");
                dot.AddHandler(Button.ClickEvent, new RoutedEventHandler(RowColor_Click));
                sp.AppendChild(dot);
            }

            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            name.SetValue(FrameworkElement.WidthProperty, 170.0);
            name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            name.SetValue(TextBlock.FontSizeProperty, 13.0);
            sp.AppendChild(name);

            if (IsCrossYear)
            {
                var year = new FrameworkElementFactory(typeof(TextBlock));
                year.SetBinding(TextBlock.TextProperty, new Binding("YearText"));
                year.SetValue(FrameworkElement.WidthProperty, 70.0);
                year.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                year.SetValue(TextBlock.FontSizeProperty, 12.5);
                year.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
                sp.AppendChild(year);
            }

            var val = new FrameworkElementFactory(typeof(TextBlock));
            val.SetBinding(TextBlock.TextProperty, new Binding("ValueText"));
            val.SetValue(FrameworkElement.WidthProperty, 90.0);
            val.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            val.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            val.SetValue(TextBlock.FontSizeProperty, 13.0);
            val.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
            sp.AppendChild(val);

            var del = new FrameworkElementFactory(typeof(Button));
            del.SetValue(ContentControl.ContentProperty, "删除");
            del.SetValue(Control.FontSizeProperty, 11.0);
            del.SetValue(Control.PaddingProperty, new Thickness(9, 3, 9, 3));
            del.AddHandler(Button.ClickEvent, new RoutedEventHandler(Delete_Click));
            sp.AppendChild(del);

            template.VisualTree = sp;
            return template;
        }

        /// <summary>
        /// Opens a modal palette window for one row. Picking a swatch updates, in order, the
        /// PilotInfo paint used by the chart, the name-keyed SeriesColorMap entry, the row's
        /// ColorHex for the dot, and then raises the creation-changed notification before closing.
        /// </summary>
        private void RowColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.DataContext is not DataItemRow row) return;

            var win = new Window
            {
                Title = $"选择颜色 — {row.Name}",
                Width = 320,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.ToolWindow,
                Background = (Brush)Application.Current.Resources["BrushPanel"],
            };
            var inner = new StackPanel { Margin = new Thickness(16) };
            var swatchPanel = new WrapPanel();
            foreach (var hex in SeriesColorMap.Palette)
            {
                var sw = new Button
                {
                    Width = 62,
                    Margin = new Thickness(0, 0, 8, 8),
                    Content = "",
                    Background = SeriesColorMap.ToBrush(hex),
                };
                // Each swatch's handler keeps its own hex value, so clicking any swatch applies
                // that swatch's colour.
                var captured = hex;
                sw.Click += (_, _) =>
                {
                    // The chart paint is replaced only when the row carries a PilotInfo; the
                    // colour map and dot are updated either way.
                    if (row.Pilot != null)
                        row.Pilot.Paint = new SolidColorPaint(SKColor.Parse(captured));
                    SeriesColorMap.Set(row.Name, captured);
                    row.ColorHex = captured;
                    CreatVideoView.NotifyCreationChanged();
                    win.Close();
                };
                swatchPanel.Children.Add(sw);
            }
            inner.Children.Add(swatchPanel);
            var cancel = new Button
            {
                Content = "取消",
                Style = (Style)Application.Current.Resources["BtnSecondary"],
                Padding = new Thickness(14, 6, 14, 6),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            cancel.Click += (_, _) => win.Close();
            inner.Children.Add(cancel);
            win.Content = inner;
            MainWindow.SetOwnerIfShown(win);
            // Blocks until a swatch or Cancel closes the palette window.
            win.ShowDialog();
        }

        /// <summary>
        /// Appends rows from storage without clearing first, so a second call would duplicate rows;
        /// ReloadItems clears before calling it. In cross-year mode, each call also resets the year
        /// box to last year, for example 2024 when the clock reads 2025, including after a delete.
        /// </summary>
        private void LoadExisting()
        {
            if (IsCrossYear)
            {
                var dataset = TimeSeriesStore.GetCurrentDataset();
                _yearBox.Text = (DateTime.Now.Year - 1).ToString();
                if (dataset != null)
                {
                    // Each point of each frame becomes one row, ordered by frame and then by item;
                    // Name and SeriesName hold the same point name, while SeriesName and Year are
                    // the keys Delete_Click uses to find the point again.
                    foreach (var frame in dataset.Frames)
                        foreach (var p in frame.Items)
                            _items.Add(new DataItemRow
                            {
                                Name = p.Name,
                                ValueText = p.Value.ToString(),
                                YearText = frame.Year.ToString(),
                                SeriesName = p.Name,
                                Year = frame.Year,
                            });
                }
            }
            else
            {
                foreach (var p in Appsetting.SeriesData)
                {
                    // A name with no stored colour gets an empty hex, which DotBrush passes to
                    // ToBrush as is.
                    var hex = SeriesColorMap.Get(p.Name) ?? "";
                    _items.Add(new DataItemRow
                    {
                        Name = p.Name,
                        ValueText = p.Value.GetValueOrDefault().ToString(),
                        Pilot = p,
                        ColorHex = hex,
                    });
                }
            }
            _emptyHint.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _nameBox.Focus();
        }

        /// <summary>
        /// Rebuilds the list from storage so the rows match what was actually saved.
        /// </summary>
        private void ReloadItems()
        {
            _items.Clear();
            LoadExisting();
        }

        /// <summary>
        /// In cross-year mode, finds the frame by the row's Year and the first point in it with the
        /// row's SeriesName, removes that point, drops the frame if it is left empty, and saves. If
        /// no dataset is current or no frame matches, it returns before saving or reloading, and
        /// the list stays unchanged.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.DataContext is not DataItemRow row) return;

            if (IsCrossYear)
            {
                var dataset = TimeSeriesStore.GetCurrentDataset();
                if (dataset == null) return;
                var frame = dataset.Frames.FirstOrDefault(f => f.Year == row.Year);
                if (frame == null) return;
                var point = frame.Items.FirstOrDefault(p => p.Name == row.SeriesName);
                if (point != null) frame.Items.Remove(point);
                if (frame.Items.Count == 0) dataset.Frames.Remove(frame);
                dataset.UpdatedAt = DateTime.Now;
                TimeSeriesStore.SaveDataset(dataset);
                CreatVideoView.NotifyCreationChanged();
            }
            else
            {
                // Plain mode removes the entry by its PilotInfo reference and then saves the whole
                // SeriesData list.
                if (row.Pilot != null) Appsetting.SeriesData.Remove(row.Pilot);
                LocalChartDataStore.Save(Appsetting.SeriesData);
                CreatVideoView.NotifyCreationChanged();
            }
            ReloadItems();
        }

        private void NameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // In cross-year mode, Enter moves focus to the value box; in plain mode it tries the
            // add directly, using whatever the value box holds.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                if (IsCrossYear)
                    _valueBox.Focus();
                else
                    AddOne();
            }
        }

        private void ValueBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                AddOne();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Checks run in this order: a non-empty trimmed name, then a value that
        /// DataTransform.TryParseNumeric accepts, then the mode-specific rules. Any failure shows
        /// an error and stores nothing.
        /// </summary>
        private void AddOne()
        {
            var name = _nameBox.Text.Trim();
            var valText = _valueBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                Ui.Error("提示", "请输入数据名称");
                return;
            }
            if (!DataTransform.TryParseNumeric(valText, out var val))
            {
                Ui.Error("提示", "请输入正确的数字");
                return;
            }

            if (!IsCrossYear)
            {
                // The comparison is ordinal, so names that differ only in case, such as "GDP" and
                // "gdp", are both allowed.
                if (Appsetting.SeriesData.Any(p => string.Equals(p.Name, name, StringComparison.Ordinal)))
                {
                    Ui.Error("提示", "数据名称不能重复");
                    return;
                }
                // The colour is picked from the name before the PilotInfo is built, so the chart
                // paint, the colour map and the row's dot all start from the same hex.
                var hex = SeriesColorMap.NextAutoColor(name);
                var info = new PilotInfo(name, val, new SolidColorPaint(SKColor.Parse(hex)), "", "");
                Appsetting.SeriesData.Add(info);
                LocalChartDataStore.Save(Appsetting.SeriesData);
                // The new row is appended directly instead of reloading, so the rest of the list
                // keeps its current rows.
                _items.Add(new DataItemRow { Name = name, ValueText = val.ToString(), Pilot = info, ColorHex = hex });
                _emptyHint.Visibility = Visibility.Collapsed;
                CreatVideoView.NotifyCreationChanged();
            }
            else
            {
                var dataset = TimeSeriesStore.GetCurrentDataset();
                // The first cross-year entry creates the dataset; the trimmed topic must be at
                // least 2 characters long, so "A" is rejected.
                if (dataset == null)
                {
                    var topic = _topicBox.Text.Trim();
                    if (topic.Length < 2)
                    {
                        Ui.Error("提示", "请先填写数据主题（将创建为数据集）");
                        return;
                    }
                    dataset = new TimeSeriesDataset
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Topic = topic,
                        MainTitle = topic,
                        Unit = "",
                        Source = "手动录入",
                        SubTitle2 = "手动录入",
                        Rigor = "strict",
                        CreatedAt = DateTime.Now,
                        Styles = new List<SeriesStyleOverride>(),
                    };
                    // The new dataset is saved and made current before the year is checked, so if
                    // the year is invalid an empty dataset remains current and the next add reuses
                    // it.
                    TimeSeriesStore.SaveDataset(dataset);
                    TimeSeriesStore.SetCurrentDatasetId(dataset.Id);
                    _topicPanel!.Visibility = Visibility.Collapsed;
                }

                // Accepts only whole years from 1900 to 2200 inclusive.
                if (!int.TryParse(_yearBox.Text.Trim(), out var year) || year < 1900 || year > 2200)
                {
                    Ui.Error("提示", "年份不合法");
                    return;
                }

                var frame = dataset.Frames.FirstOrDefault(f => f.Year == year);
                if (frame == null)
                {
                    frame = new TimeSeriesFrame { Year = year };
                    dataset.Frames.Add(frame);
                    // Frames are re-sorted after an insert, so entering 2020 after 2022 still
                    // leaves the frames in ascending order.
                    dataset.Frames = dataset.Frames.OrderBy(f => f.Year).ToList();
                }
                var point = frame.Items.FirstOrDefault(p => p.Name == name);
                // An existing point with the same name in the same year has its value replaced, so
                // a frame never holds two points with one name.
                if (point != null)
                {
                    point.Value = val;
                    var oldRow = _items.FirstOrDefault(r => r.Year == year && r.SeriesName == name);
                    if (oldRow != null) _items.Remove(oldRow);
                }
                else
                {
                    frame.Items.Add(new TimeSeriesPoint { Name = name, Value = val, Estimated = false });
                    // A style entry is requested only when a series name first appears in this
                    // frame.
                    dataset.GetOrCreateStyle(name);
                }

                var series = dataset.SeriesNames();
                // TopN follows the number of series names from SeriesNames, clamped to 1..30; for
                // example, 45 series give 30.
                dataset.TopN = Math.Clamp(series.Count, 1, 30);
                dataset.Roster = series;
                dataset.UpdatedAt = DateTime.Now;
                TimeSeriesStore.SaveDataset(dataset);

                _items.Add(new DataItemRow
                {
                    Name = name, ValueText = val.ToString(), YearText = year.ToString(),
                    SeriesName = name, Year = year,
                });
                _emptyHint.Visibility = Visibility.Collapsed;
                CreatVideoView.NotifyCreationChanged();
                // The year advances by one, so the next value for the same series goes to the
                // following year, 2024 then 2025.
                _yearBox.Text = (year + 1).ToString();
            }

            // In both modes only the value box is cleared; the name is kept, so repeated entries
            // for one series need only new numbers.
            _valueBox.Clear();
            _valueBox.Focus();
            // _items cannot be empty here, because both branches appended a row just before.
            _list.ScrollIntoView(_items.Last());
        }

        /// <summary>列表项绑定的行对象（逐名称的颜色圆点通过 INotifyPropertyChanged 刷新）。
        /// 跨年模式下一行 = 一个年份的一条录入。</summary>
        public class DataItemRow : INotifyPropertyChanged
        {
            /// <summary>
            /// A single list row. In plain mode it carries the PilotInfo and its colour; in
            /// cross-year mode it carries the series name and year used to locate the stored point.
            /// </summary>
            public string Name { get; init; } = "";
            public string ValueText { get; init; } = "";
            public string YearText { get; init; } = "";
            public PilotInfo? Pilot { get; init; }
            /// <summary>系列显示名（TimeSeriesPoint.Name）—— 跨年模式删除时的定位键。</summary>
            public string SeriesName { get; init; } = "";
            /// <summary>帧年份（TimeSeriesFrame.Year）—— 跨年模式删除时的定位键。</summary>
            public int Year { get; init; }
            private string _colorHex = "";
            public string ColorHex
            {
                get => _colorHex;
                // Raises the change event for both ColorHex and DotBrush, because DotBrush is
                // computed from ColorHex and the template binds to DotBrush.
                set { _colorHex = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColorHex))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DotBrush))); }
            }
            /// <summary>
            /// A brush is built through SeriesColorMap.ToBrush on every read.
            /// </summary>
            public System.Windows.Media.Brush DotBrush => SeriesColorMap.ToBrush(ColorHex);
            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
