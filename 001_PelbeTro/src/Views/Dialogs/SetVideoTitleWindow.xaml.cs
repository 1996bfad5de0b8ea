/*
 * Edits the video's title texts, the quote switch and six colours, loading them from app
 * preferences when the window is built and writing them back only on Save. The constructor calls
 * LoadState, which fills the text boxes from one JSON preference and the colour fields from
 * separate string preferences, then paints the colour buttons. Each colour button opens
 * PickColorSimple, a modal picker whose choice replaces the matching field before the buttons are
 * repainted. Save_Click merges the texts into the stored JSON model, writes every colour in the
 * formats LoadState reads, and closes with a true dialog result.
 */
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelbeTro.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;

namespace PelbeTro.Views.Dialogs {
    public partial class SetVideoTitleWindow : Window {
        /// <summary>
        /// Bound to the quote check box through DataContext; Save_Click reads the check box itself
        /// rather than this property.
        /// </summary>
        public bool IsQuoteOpen { get; set; }

        /// <summary>
        /// These defaults stay in force when no preference is stored or a stored value fails to
        /// parse.
        /// </summary>
        private MediaColor _titleColor = MediaColors.Black;
        private MediaColor _sub1Color = MediaColors.Black;
        private MediaColor _sub2Color = MediaColors.Black;
        private MediaColor _chartFontColor = MediaColors.Black;
        private MediaColor _yearColor = MediaColors.Black;
        private MediaColor _lineColor = MediaColor.FromRgb(86, 152, 195);

        public SetVideoTitleWindow() {
            // InitializeComponent must run before LoadState, which writes to the named controls.
            InitializeComponent();
            LoadState();
            // IsQuoteOpen raises no change event, so the binding reads it only once LoadState set it.
            DataContext = this;
        }

        private void LoadState() {
            // When this JSON is missing or blank, the text boxes keep their empty XAML values.
            var json = Preferences.Get("ConfirmVideoSet", null);
            if (!string.IsNullOrWhiteSpace(json)) {
                var obj = JObject.Parse(json);
                MainTitleBox.Text = obj.Value<string>("MainTitle") ?? "";
                SubTitle1Box.Text = obj.Value<string>("SubTitle1") ?? "";
                SubTitle2Box.Text = obj.Value<string>("SubTitle2") ?? "";
                // "IsQuotevOpen" is the name Save_Click writes through VideoSetModel, so the
                // spelling must match on both sides.
                IsQuoteOpen = obj.Value<bool?>("IsQuotevOpen") ?? false;
            }

            _titleColor = ReadColorPref("SetMainTitleColor", _titleColor);
            _sub1Color = ReadColorPref("SetSubTitle_1_Color", _sub1Color);
            _sub2Color = ReadColorPref("SetSubTitle_2_Color", _sub2Color);
            _chartFontColor = ReadColorPref("SetChartFontColor", _chartFontColor);
            _yearColor = ReadColorPref("SetYearColor", _yearColor);

            // The line colour is stored as decimal channels joined by "%%", such as
            // "86%%152%%195". UpdateChartColor is read only when CurrentLineColor is absent, and
            // Save_Click never writes it.
            var lineStr = Preferences.Get("CurrentLineColor", null) ?? Preferences.Get("UpdateChartColor", null);
            if (!string.IsNullOrWhiteSpace(lineStr)) {
                var parts = lineStr.Split("%%");
                // Anything but exactly three parts, each 0–255, keeps the default. For example,
                // "86%%152" and "300%%0%%0" are both rejected.
                if (parts.Length == 3 && byte.TryParse(parts[0], out var r) && byte.TryParse(parts[1], out var g) && byte.TryParse(parts[2], out var b)) {
                    _lineColor = MediaColor.FromRgb(r, g, b);
                }
            }

            RefreshColorButtons();
        }

        /// <summary>
        /// Blank yields fallback. The two marker strings written by WriteColorPref map back to
        /// white and black. Any other text is parsed by ColorConverter, so "#3D7EFF" or a named
        /// colour works, and a parse failure returns fallback instead of throwing.
        /// </summary>
        private static MediaColor ReadColorPref(string key, MediaColor fallback) {
            var str = Preferences.Get(key, null);
            if (string.IsNullOrWhiteSpace(str)) return fallback;
            if (str == "白") return MediaColors.White;
            if (str == "黑") return MediaColors.Black;
            try { return (MediaColor)ColorConverter.ConvertFromString(str); }
            catch { return fallback; }
        }

        /// <summary>
        /// The inverse of ReadColorPref: opaque white and black get their markers, and anything
        /// else becomes "#RRGGBB" with alpha dropped. So FromRgb(61,126,255) is saved as "#3D7EFF",
        /// and a translucent colour loads back opaque.
        /// </summary>
        private static string WriteColorPref(MediaColor c) {
            if (c == MediaColors.White) return "白";
            if (c == MediaColors.Black) return "黑";
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        private void RefreshColorButtons() {
            TitleColorBtn.Background = new SolidColorBrush(_titleColor);
            Sub1ColorBtn.Background = new SolidColorBrush(_sub1Color);
            Sub2ColorBtn.Background = new SolidColorBrush(_sub2Color);
            ChartFontBtn.Background = new SolidColorBrush(_chartFontColor);
            YearColorBtn.Background = new SolidColorBrush(_yearColor);
            LineColorBtn.Background = new SolidColorBrush(_lineColor);
        }

        /// <summary>
        /// Shows a modal picker owned by this window. It returns result, which the button handlers
        /// set before closing the picker, so closing it any other way returns current unchanged.
        /// </summary>
        private MediaColor PickColorSimple(MediaColor current, string title) {
            var win = new Window { Title = title, Width = 300, SizeToContent = SizeToContent.Height, WindowStyle = WindowStyle.ToolWindow,
                Background = (System.Windows.Media.Brush)FindResource("BrushPanel") };
            var panel = new StackPanel { Margin = new Thickness(16) };
            MediaColor result = current;
            var presets = new[] {
                ("黑", MediaColors.Black), ("白", MediaColors.White), ("红", MediaColors.Red), ("橙", MediaColors.Orange),
                ("黄", MediaColors.Yellow), ("绿", MediaColors.Green), ("蓝", MediaColor.FromRgb(61, 126, 255)),
                ("紫", MediaColor.FromRgb(139, 92, 246)), ("灰", MediaColors.Gray),
            };
            var wp = new WrapPanel();
            foreach (var (name, c) in presets) {
                var btn = new Button {
                    Content = name, Width = 76, Margin = new Thickness(0, 0, 8, 8),
                    Background = new SolidColorBrush(c),
                    Foreground = c == MediaColors.White || c == MediaColors.Yellow ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White
                };
                btn.Click += (_, _) => { result = c; win.Close(); };
                wp.Children.Add(btn);
            }
            var customBtn = new Button { Content = "自定义…", Style = (Style)FindResource("BtnSecondary"), Width = 244, Padding = new Thickness(0, 8, 0, 8) };
            // A second modal box opens, prefilled with current as hex. When it closes, the picker
            // closes too, so result is whatever OK set, or current if the box was dismissed.
            customBtn.Click += (_, _) => {
                // simple input box
                var inputWin = new Window { Title = "自定义颜色", Width = 320, SizeToContent = SizeToContent.Height, WindowStyle = WindowStyle.ToolWindow,
                    Background = (System.Windows.Media.Brush)FindResource("BrushPanel") };
                var p = new StackPanel { Margin = new Thickness(16) };
                var box = new TextBox { Text = $"#{current.R:X2}{current.G:X2}{current.B:X2}", FontSize = 13 };
                var ok = new Button { Content = "确定", Style = (Style)FindResource("BtnPrimary"), Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(0, 8, 0, 8) };
                ok.Click += (_, _) => {
                    // Text the converter rejects yields current.
                    try { result = (MediaColor)ColorConverter.ConvertFromString(box.Text.Trim()); }
                    catch { result = current; }
                    inputWin.Close();
                };
                p.Children.Add(box);
                p.Children.Add(ok);
                inputWin.Content = p;
                inputWin.Owner = win;
                inputWin.ShowDialog();
                win.Close();
            };
            panel.Children.Add(wp);
            panel.Children.Add(customBtn);
            win.Content = panel;
            win.Owner = this;
            win.ShowDialog();
            return result;
        }

        /// <summary>
        /// Each handler replaces only its own field. Because a dismissed picker returns the value
        /// passed in, dismissing leaves the field unchanged.
        /// </summary>
        private void TitleColor_Click(object sender, RoutedEventArgs e) { _titleColor = PickColorSimple(_titleColor, "标题颜色"); RefreshColorButtons(); }
        private void Sub1Color_Click(object sender, RoutedEventArgs e) { _sub1Color = PickColorSimple(_sub1Color, "单位颜色"); RefreshColorButtons(); }
        private void Sub2Color_Click(object sender, RoutedEventArgs e) { _sub2Color = PickColorSimple(_sub2Color, "来源颜色"); RefreshColorButtons(); }
        private void ChartFont_Click(object sender, RoutedEventArgs e) { _chartFontColor = PickColorSimple(_chartFontColor, "图表字体颜色"); RefreshColorButtons(); }
        private void YearColor_Click(object sender, RoutedEventArgs e) { _yearColor = PickColorSimple(_yearColor, "时间(年份)颜色"); RefreshColorButtons(); }
        private void LineColor_Click(object sender, RoutedEventArgs e) { _lineColor = PickColorSimple(_lineColor, "折线/条形颜色"); RefreshColorButtons(); }

        private void Save_Click(object sender, RoutedEventArgs e) {
            // Deserializing the old JSON first means VideoSetModel properties this dialog does not
            // edit keep their stored values. A null result or malformed JSON falls back to a new model.
            var jsonOld = Preferences.Get("ConfirmVideoSet", null);
            VideoSetModel model;
            try
            {
                model = !string.IsNullOrWhiteSpace(jsonOld)
                    ? JsonConvert.DeserializeObject<VideoSetModel>(jsonOld) ?? new VideoSetModel()
                    : new VideoSetModel();
            }
            catch (JsonException) { model = new VideoSetModel(); }

            model.MainTitle = MainTitleBox.Text.Trim();
            model.SubTitle1 = SubTitle1Box.Text.Trim();
            model.SubTitle2 = SubTitle2Box.Text.Trim();
            model.IsQuotevOpen = QuoteCheck.IsChecked ?? false;

            var json = JsonConvert.SerializeObject(model);
            Preferences.Set("ConfirmVideoSet", json, null);
            CreatVideoView.ApplySavedTitles(model);

            // These keys and formats are exactly what LoadState reads back: markers or hex for
            // text colours, "R%%G%%B" for the line colour.
            Preferences.Set("SetMainTitleColor", WriteColorPref(_titleColor), null);
            Preferences.Set("SetSubTitle_1_Color", WriteColorPref(_sub1Color), null);
            Preferences.Set("SetSubTitle_2_Color", WriteColorPref(_sub2Color), null);
            Preferences.Set("SetChartFontColor", WriteColorPref(_chartFontColor), null);
            Preferences.Set("SetYearColor", WriteColorPref(_yearColor), null);
            Preferences.Set("CurrentLineColor", $"{_lineColor.R}%%{_lineColor.G}%%{_lineColor.B}", null);

            // The caller of ShowDialog receives true only from this path.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) {
            // Nothing is written, so every preference keeps its previous value.
            DialogResult = false;
            Close();
        }
    }
}
