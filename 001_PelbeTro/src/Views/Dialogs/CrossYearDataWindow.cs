/*
 * Builds a dialog in code where each grid row is one year and each column after the year is one
 * data series. Series names live in _seriesNames, and the grid's columns are rebuilt from that
 * list whenever it changes. Each YearRow keeps its cell text in a dictionary keyed by series name.
 * LoadExisting runs once the window has loaded and either fills in an existing dataset or seeds a
 * default table. Save checks every cell before it writes anything, then rebuilds the dataset's
 * frames from _seriesNames in their current order.
 */
using PelbeTro;
using PelbeTro.Core;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.LocalData;
using PelbeTro.Service.TimeSeries;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PelbeTro.Views.Dialogs
{
    /// <summary>
    /// 跨年格式数据录入：每行一个年份，每列一个系列。
    /// </summary>
    public class CrossYearDataWindow : Window
    {
        /// <summary>
        /// A null id means a new dataset is being created; the same value picks the title here and
        /// decides at save time whether to load or create.
        /// </summary>
        private readonly string? _datasetId;
        /// <summary>
        /// Bound directly as the grid's ItemsSource, so adding, removing or clearing rows updates
        /// the grid.
        /// </summary>
        private readonly ObservableCollection<YearRow> _rows = new();
        /// <summary>
        /// Column order and the only list of series that Save reads; names stay unique because
        /// AddSeries and LoadExisting both check Contains.
        /// </summary>
        private readonly List<string> _seriesNames = new();

        private DataGrid _grid = new();
        private TextBox _topicBox = new();
        private TextBox _unitBox = new();
        private TextBox _sourceBox = new();
        private TextBox _startYearBox = new();
        private TextBox _endYearBox = new();

        public CrossYearDataWindow(string? datasetId = null)
        {
            Title = datasetId == null
                ? Multilingual.Instance.GetValueByKey("NewCrossYearData")
                : Multilingual.Instance.GetValueByKey("EditCrossYearData");
            Width = 760;
            Height = 640;
            Background = (Brush)Application.Current.Resources["BrushBg"];
            _datasetId = datasetId;
            Content = BuildUi();
            // Loading is deferred to Loaded so the grid already exists when rows and columns are
            // filled.
            Loaded += (_, _) => LoadExisting();
        }

        // ─────────────────────────────────────────────
        //  UI
        // ─────────────────────────────────────────────

        private UIElement BuildUi()
        {
            var root = new DockPanel { Margin = new Thickness(18) };

            var head = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            var topRow = new Grid();
            // Five columns: three field columns, with columns 1 and 3 narrowed to 10-pixel gaps
            // between them.
            for (var i = 0; i < 5; i++) topRow.ColumnDefinitions.Add(new ColumnDefinition());
            topRow.ColumnDefinitions[1].Width = new GridLength(10);
            topRow.ColumnDefinitions[3].Width = new GridLength(10);
            AddField(topRow, 0, "主题（必填）", _topicBox);
            AddField(topRow, 2, "单位（如 万人）", _unitBox);
            AddField(topRow, 4, "数据来源（选填）", _sourceBox);
            head.Children.Add(topRow);
            DockPanel.SetDock(head, Dock.Top);
            root.Children.Add(head);

            var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            toolbar.Children.Add(MakeToolBtn("＋ 添加系列", () => AddSeries(null)));
            toolbar.Children.Add(MakeToolBtn("－ 删除末列系列", RemoveLastSeries));
            toolbar.Children.Add(MakeToolBtn("＋ 添加一年", () => AddYearRow()));
            var rangeLbl = new TextBlock
            {
                Text = "年份区间 ",
                FontSize = 11.5,
                Foreground = (Brush)Application.Current.Resources["BrushTextDim"],
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 4, 0)
            };
            _startYearBox.Width = 58;
            _endYearBox.Width = 58;
            _startYearBox.FontSize = 12;
            _endYearBox.FontSize = 12;
            toolbar.Children.Add(rangeLbl);
            toolbar.Children.Add(_startYearBox);
            toolbar.Children.Add(new TextBlock { Text = " ~ ", Foreground = (Brush)Application.Current.Resources["BrushTextDim"], VerticalAlignment = System.Windows.VerticalAlignment.Center });
            toolbar.Children.Add(_endYearBox);
            toolbar.Children.Add(MakeToolBtn("按区间生成", GenerateYearRange));

            var gridHost = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            gridHost.Children.Add(toolbar);

            // Columns are built by hand: column 0 is always the year, and RebuildColumns owns
            // every column after it.
            _grid = new DataGrid
            {
                ItemsSource = _rows,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = (Brush)Application.Current.Resources["BrushText"],
                RowBackground = System.Windows.Media.Brushes.Transparent,
                AlternatingRowBackground = (Brush)Application.Current.Resources["BrushPanelLight"],
                AutoGenerateColumns = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
            };
            _grid.Columns.Add(new DataGridTextColumn { Header = "年份", Binding = new Binding(nameof(YearRow.Year)), Width = 90 });
            gridHost.Children.Add(_grid);
            root.Children.Add(gridHost);

            var footer = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            var cancel = new Button { Content = "取消", Style = (Style)Application.Current.Resources["BtnSecondary"], Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 10, 0) };
            cancel.Click += (_, _) => Close();
            var save = new Button { Content = "保存数据集", Style = (Style)Application.Current.Resources["BtnPrimary"], Padding = new Thickness(20, 8, 20, 8) };
            save.Click += (_, _) => Save();
            footer.Children.Add(cancel);
            footer.Children.Add(save);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            return root;
        }

        /// <summary>
        /// Puts a caption above the given box, places both in the grid column col, and applies the
        /// shared input font and padding.
        /// </summary>
        private static void AddField(Grid grid, int col, string label, TextBox box)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            System.Windows.Controls.Grid.SetColumn(panel, col);
            panel.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = (Brush)Application.Current.Resources["BrushTextDim"], Margin = new Thickness(0, 0, 0, 4) });
            box.FontSize = 12.5;
            box.Padding = new Thickness(9, 6, 9, 6);
            panel.Children.Add(box);
            grid.Children.Add(panel);
        }

        /// <summary>
        /// Wraps a parameterless action as a toolbar button's Click handler, so callers like
        /// AddSeries(null) need no event arguments.
        /// </summary>
        private Button MakeToolBtn(string text, Action onClick)
        {
            var b = new Button
            {
                Content = text,
                Style = (Style)Application.Current.Resources["BtnSecondary"],
                FontSize = 11.5,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 6)
            };
            b.Click += (_, _) => onClick();
            return b;
        }

        // ─────────────────────────────────────────────
        //  加载现有
        // ─────────────────────────────────────────────

        private void LoadExisting()
        {
            var d = _datasetId == null ? null : TimeSeriesStore.LoadDataset(_datasetId);
            // No id, or a stored dataset that failed to load, falls back to a blank table with ten
            // years ending the year before the current one. For current year Y that gives rows
            // Y-10 through Y-1.
            if (d == null)
            {
                var now = DateTime.Now.Year;
                var maxY = now - 1;
                var minY = maxY - 9;
                _topicBox.Text = "";
                _sourceBox.Text = "手动录入";
                _startYearBox.Text = minY.ToString();
                _endYearBox.Text = maxY.ToString();
                AddSeries("系列A");
                AddSeries("系列B");
                for (int y = minY; y <= maxY; y++)
                    AddYearRow(y.ToString());
                return;
            }

            _topicBox.Text = d.Topic;
            _unitBox.Text = d.Unit;
            _sourceBox.Text = d.Source;

            // Duplicate names in the roster are added to _seriesNames only once, but row cells are
            // still filled for every roster entry.
            var roster = d.SeriesNames();
            foreach (var n in roster)
                if (!_seriesNames.Contains(n)) _seriesNames.Add(n);
            if (_seriesNames.Count == 0) { AddSeries("系列A"); AddSeries("系列B"); }

            foreach (var f in d.Frames.OrderBy(f => f.Year))
            {
                var row = new YearRow { Year = f.Year.ToString() };
                foreach (var name in roster)
                {
                    // Values are matched to series names ignoring case; a series with no point in
                    // a frame gets an empty cell.
                    var p = f.Items.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    row[name] = p != null ? p.Value.ToString() : "";
                }
                _rows.Add(row);
            }

            RebuildColumns();
        }

        // ─────────────────────────────────────────────
        //  表头 / 行操作
        // ─────────────────────────────────────────────

        private void AddSeries(string? name)
        {
            if (_seriesNames.Count >= 30)
            {
                Ui.Error("提示", "最多 30 个系列");
                return;
            }
            string? chosen = name;
            var n = 1;
            while (string.IsNullOrWhiteSpace(chosen) || _seriesNames.Contains(chosen))
            {
                chosen = name != null ? $"{name}{++n}" : $"系列{_seriesNames.Count + n++}";
                if (name != null && n > 50)
                    chosen = $"系列{DateTime.Now.Ticks % 1000}";
            }
            _seriesNames.Add(chosen!);
            foreach (var row in _rows)
                row[chosen!] = row[chosen!];
            RebuildColumns();
        }

        /// <summary>
        /// Only drops the name from _seriesNames. Row dictionaries keep their values, but Save
        /// ignores them because it reads only listed names.
        /// </summary>
        private void RemoveLastSeries()
        {
            if (_seriesNames.Count <= 1)
            {
                Ui.Error("提示", "至少保留一个系列");
                return;
            }
            _seriesNames.RemoveAt(_seriesNames.Count - 1);
            RebuildColumns();
        }

        private void AddYearRow(string? year = null)
        {
            _rows.Add(new YearRow { Year = year ?? NextYear().ToString() });
        }

        /// <summary>
        /// Returns one past the highest parsable row year, counting only years above last year and
        /// below 2200. For current year Y with rows up to Y-1, the result is Y; with a row of Y+5
        /// it is Y+6. The current year is returned only if last year itself is past 2199.
        /// </summary>
        private int NextYear()
        {
            var last = DateTime.Now.Year - 1;
            foreach (var r in _rows)
                if (int.TryParse(r.Year, out var v) && v > last && v < 2200)
                    last = v;
            return last + 1 <= 2200 ? last + 1 : DateTime.Now.Year;
        }

        private void GenerateYearRange()
        {
            // Both years must parse and fall within 1900–2200 in ascending order, the same year
            // range Save enforces.
            if (!int.TryParse(_startYearBox.Text.Trim(), out var a) ||
                !int.TryParse(_endYearBox.Text.Trim(), out var b) ||
                b < a || a < 1900 || b > 2200)
            { Ui.Error("提示", "年份区间不合法"); return; }
            // The span is inclusive: 2000 to 2009 is 10 years and must not exceed
            // Appsetting.MaxFetchYears.
            var cap = Appsetting.MaxFetchYears;
            if (b - a + 1 > cap)
            { Ui.Error("提示", $"年份跨度最多 {cap} 年"); return; }
            // Replaces every row, so values already entered are discarded.
            _rows.Clear();
            for (int y = a; y <= b; y++) _rows.Add(new YearRow { Year = y.ToString() });
        }

        /// <summary>
        /// Drops every column after the year column and adds one star-width column per series. Each
        /// column binds through the YearRow indexer with the path "[name]".
        /// </summary>
        private void RebuildColumns()
        {
            while (_grid.Columns.Count > 1) _grid.Columns.RemoveAt(1);
            foreach (var name in _seriesNames)
            {
                var col = new DataGridTextColumn
                {
                    Header = name,
                    Binding = new Binding($"[{name}]"),
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                };
                _grid.Columns.Add(col);
            }
        }

        // ─────────────────────────────────────────────
        //  保存
        // ─────────────────────────────────────────────

        private void Save()
        {
            var topic = _topicBox.Text.Trim();
            if (topic.Length < 2) { Ui.Error("提示", "请填写主题"); return; }
            if (_seriesNames.Count == 0) { Ui.Error("提示", "至少一个系列"); return; }
            if (_rows.Count == 0) { Ui.Error("提示", "至少一年数据"); return; }

            var parsed = new List<(int year, double[] values)>();
            foreach (var row in _rows)
            {
                if (!int.TryParse(row.Year?.Trim(), out var year) || year < 1900 || year > 2200)
                { Ui.Error("提示", "年份「" + row.Year + "」不合法"); return; }
                var values = new double[_seriesNames.Count];
                for (var i = 0; i < _seriesNames.Count; i++)
                {
                    // A row with no entry for a series is treated the same as an empty cell.
                    var raw = row.Values.TryGetValue(_seriesNames[i], out var v) ? (v?.Trim() ?? "") : "";
                    if (!DataTransform.TryParseNumeric(raw, out var val))
                    { Ui.Error("提示", $"「{row.Year} · {_seriesNames[i]}」的数值「{raw}」不合法"); return; }
                    values[i] = val;
                }
                parsed.Add((year, values));
            }

            // The dataset is reloaded from the store rather than kept from LoadExisting. A missing
            // one is replaced by a new dataset with a fresh 32-hex-digit id.
            var d = _datasetId == null ? null : TimeSeriesStore.LoadDataset(_datasetId);
            if (d == null)
            {
                d = new TimeSeriesDataset
                {
                    Id = Guid.NewGuid().ToString("N"),
                    CreatedAt = DateTime.Now,
                };
            }
            d.Topic = topic;
            d.Unit = _unitBox.Text.Trim();
            // A blank source is stored as "手动录入", the same default LoadExisting puts in a new
            // table, and that value also becomes SubTitle2.
            d.Source = string.IsNullOrWhiteSpace(_sourceBox.Text) ? "手动录入" : _sourceBox.Text.Trim();
            d.MainTitle = topic;
            d.SubTitle1 = string.IsNullOrWhiteSpace(d.Unit) ? "数值" : d.Unit;
            d.SubTitle2 = d.Source;
            d.Rigor = "strict";
            d.TopN = Math.Clamp(_seriesNames.Count, 1, 30);
            // Copied so that later edits to _seriesNames in this window cannot change the saved
            // roster.
            d.Roster = _seriesNames.ToList();
            d.UpdatedAt = DateTime.Now;
            // Styles are kept from an existing dataset and created only when missing, so earlier
            // per-series style choices survive a re-save.
            d.Styles ??= new();

            // Frames are rebuilt from scratch in ascending year order. Each frame lists points in
            // _seriesNames order, indexed to the parsed values array.
            d.Frames = parsed
                .OrderBy(p => p.year)
                .Select(p => new TimeSeriesFrame
                {
                    Year = p.year,
                    Items = _seriesNames.Select((n, i) => new TimeSeriesPoint
                    {
                        Name = n,
                        Value = p.values[i],
                        Estimated = false,
                    }).ToList()
                })
                .ToList();

            // Makes sure every series has a style entry before the dataset is written.
            foreach (var n in _seriesNames)
                d.GetOrCreateStyle(n);

            TimeSeriesStore.SaveDataset(d);
            TimeSeriesStore.SetCurrentDatasetId(d.Id);
            // Setting DialogResult to true lets a ShowDialog caller tell a save from a cancel,
            // which closes without setting it.
            DialogResult = true;
            Close();
        }

        // ─────────────────────────────────────────────
        //  行模型
        // ─────────────────────────────────────────────

        public class YearRow
        {
            private readonly Dictionary<string, string> _values = new();

            public string Year { get; set; } = "";

            public string this[string series]
            {
                // An unknown series reads as "" instead of throwing, which AddSeries relies on to
                // seed new keys.
                get => _values.TryGetValue(series, out var v) ? v : "";
                set
                {
                    _values[series] = value;
                    // "[]" is the property name for an indexer.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("[]"));
                }
            }

            /// <summary>
            /// A read-only view Save uses to tell a missing entry apart from an empty string.
            /// </summary>
            public IReadOnlyDictionary<string, string> Values => _values;

            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
