/*
 * View model for the chart editor page: it turns the shared item list in Appsetting.SeriesData
 * into LiveCharts series and axes for bar, line and pie modes, and fills the titles for the
 * time-series and card-scroll modes. The current mode is kept in the "SwitchChartTypeVal"
 * preference, and every append, remove and colour change reads it to pick its branch. Each edit
 * goes through SeriesData first, then rebuilds the working copy _data and the bound Series,
 * PieSeries, XAxes and YAxes, and finally saves through LocalChartDataStore. Playback methods run
 * on the main thread and add items one at a time with delays, and they stop when
 * _isAnimationCancelled is set. PrepareForRecording takes a snapshot that the stop and restore
 * methods use to put the chart back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using PelbeTro.Pages.Model;
using PelbeTro.Models;
using Newtonsoft.Json;
using PelbeTro.Service;
using PelbeTro.Service.MusicService;
using PelbeTro.Service.VideoRender;
using PelbeTro.Pages;
using PelbeTro.Service.CreatVideo;
using SkiaSharp;

namespace PelbeTro.ViewModels;
/// <summary>
/// Change notification is done by hand: each bound setter stores its field and raises
/// PropertyChanged. A few setters first skip the event when the value is unchanged.
/// </summary>
public class CreatVideoViewModel : INotifyPropertyChanged
{
    #region UI

    /// <summary>
    /// Working copy that the current chart is built from. Nearly every switch, append, remove and
    /// playback path reassigns it. Some paths give it a fresh copy of Appsetting.SeriesData. Others
    /// make it the same collection (SwitchToPie, RemovePieData, StartBarAnimation), and then edits
    /// through _data change the shared data.
    /// </summary>
    private ObservableCollection<PilotInfo> _data;
    private PilotInfo _newPilotInfo;
    private string _name;
    private bool _isShowInputDataNameError;
    private bool _isShowInputDataError;
    private readonly List<string> _dataNameList;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised by bar and pie playback for each item as it enters. The arguments are the item, its
    /// zero-based index in playback order and the per-item delay in milliseconds, so a listener can
    /// keep its own effects in step with the chart.
    /// </summary>
    public event System.Action<PilotInfo, int, int>? OnBarItemInserted;

    public IMusicService MusicService { get; set; }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this with no
    /// argument.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            OnPropertyChanged();
        }
    }

    public PilotInfo NewPilotInfo
    {
        get => _newPilotInfo;
        set
        {
            _newPilotInfo = value;
            OnPropertyChanged();
        }
    }

    public bool IsShowInputDataNameError
    {
        get => _isShowInputDataNameError;
        set
        {
            _isShowInputDataNameError = value;
            OnPropertyChanged();
        }
    }

    public bool IsShowInputDataError
    {
        get => _isShowInputDataError;
        set
        {
            _isShowInputDataError = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Preferences key for the line colour, stored as "r%%g%%b". GetCurrentLineColor reads it
    /// before the older "UpdateChartColor" key.
    /// </summary>
    private const string CurrentLineColorKey = "CurrentLineColor";
    private const int MaxVisibleAnimatedItems = 6;
    /// <summary>
    /// Count of points the line chart currently shows. A full rebuild sets it to the item count,
    /// and during line playback it grows from zero up to the six-point window.
    /// </summary>
    private int _lineAnimationVisibleCount;
    /// <summary>
    /// The playback loops check this flag around each awaited delay and break once it is true. The
    /// stop and restore methods set it, and starting playback clears it. It is volatile so a write
    /// made outside the loop's continuation is seen there.
    /// </summary>
    private volatile bool _isAnimationCancelled;
    /// <summary>
    /// Read only when a series or axis is built, to choose zero or 500 ms animation speed. Changing
    /// it does not affect charts that are already built. It is a plain field, so the view gets no
    /// notification.
    /// </summary>
    public bool IsAnimationsDisabled;

    private bool _isVip;
    public bool IsVip
    {
        get => _isVip;
        set { _isVip = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Slider channel values. ConfirmColorCommand casts them straight to byte, so they are expected
    /// to stay within 0 to 255.
    /// </summary>
    private double _setRedColorVal;
    private double _setGreenColorVal;
    private double _setBlueColorVal;
    public double SetRedColorVal
    {
        get => _setRedColorVal;
        set { _setRedColorVal = value; OnPropertyChanged(); }
    }
    public double SetGreenColorVal
    {
        get => _setGreenColorVal;
        set { _setGreenColorVal = value; OnPropertyChanged(); }
    }

    public double SetBlueColorVal
    {
        get => _setBlueColorVal;
        set { _setBlueColorVal = value; OnPropertyChanged(); }
    }

    private Microsoft.Maui.Graphics.Color _pickerBackcolor;
    public Microsoft.Maui.Graphics.Color PickerBackcolor
    {
        get => _pickerBackcolor;
        set { _pickerBackcolor = value; OnPropertyChanged(); }
    }
    #endregion

    #region 图表
    /// <summary>
    /// Copies of the chart items taken when recording starts.
    /// RestorePreRecordingSnapshotAndStopAnimations uses them to put the data back. The copy is
    /// never cleared, so a later stop restores the same state again.
    /// </summary>
    List<PilotInfo> _preRecordingSnapshot;
    private ObservableCollection<ISeries> _Series;
    public ObservableCollection<ISeries> Series
    {
        get => _Series;
        set { _Series = value; OnPropertyChanged(); }
    }

    private ObservableCollection<ISeries> _PieSeries;
    public ObservableCollection<ISeries> PieSeries
    {
        get => _PieSeries;
        set { _PieSeries = value; OnPropertyChanged(); }
    }

    private PolarAxis[] _PolarAxes;
    public PolarAxis[] PolarAxes
    {
        get => _PolarAxes;
        set { _PolarAxes = value; OnPropertyChanged(); }
    }

    private ObservableCollection<Axis> _XAxes;
    public ObservableCollection<Axis> XAxes
    {
        get => _XAxes;
        set { _XAxes = value; OnPropertyChanged(); }
    }

    private ObservableCollection<Axis> _YAxes;
    public ObservableCollection<Axis> YAxes
    {
        get => _YAxes;
        set { _YAxes = value; OnPropertyChanged(); }
    }
    /// <summary>
    /// Visibility flags for the chart views. SwitchCharts sets them so that at most one view is
    /// shown. Bar, line and unknown ids show the cartesian chart, "pie" shows the pie, and the
    /// time-series and card ids hide both standard charts.
    /// </summary>
    private bool _IsCartesianVisible;

    public bool IsCartesianVisible
    {
        get => _IsCartesianVisible;
        set { _IsCartesianVisible = value; OnPropertyChanged(); }
    }

    private bool _IsPieVisible;

    public bool IsPieVisible
    {
        get => _IsPieVisible;
        set { _IsPieVisible = value; OnPropertyChanged(); }
    }

    private bool _IsCardScrollVisible;
    public bool IsCardScrollVisible
    {
        get => _IsCardScrollVisible;
        set { _IsCardScrollVisible = value; OnPropertyChanged(); }
    }

    public bool IsRaceVisible
    {
        get => _IsRaceVisible;
        set { _IsRaceVisible = value; OnPropertyChanged(); }
    }
    private bool _IsRaceVisible;

    public bool IsYearLineVisible
    {
        get => _IsYearLineVisible;
        set { _IsYearLineVisible = value; OnPropertyChanged(); }
    }
    private bool _IsYearLineVisible;
    private DrawMarginFrame _drawMarginFrame;
    public DrawMarginFrame DrawMarginFrame
    {
        get => _drawMarginFrame;
        set { _drawMarginFrame = value; OnPropertyChanged(); }
    }

    public Func<float, float> EasingFunction { get; set; }

    #endregion

    #region 标题
    private string _currentChartType;
    private bool _isExistence;
    private Microsoft.Maui.Graphics.Color _MainTitleColor;
    public Microsoft.Maui.Graphics.Color MainTitleColor
    {
        get => _MainTitleColor;
        set { _MainTitleColor = value; OnPropertyChanged(); }
    }

    private Microsoft.Maui.Graphics.Color _Sub_1_TitleColor;
    public Microsoft.Maui.Graphics.Color Sub_1_TitleColor
    {
        get => _Sub_1_TitleColor;
        set { _Sub_1_TitleColor = value; OnPropertyChanged(); }
    }

    private Microsoft.Maui.Graphics.Color _Sub_2_TitleColor;
    public Microsoft.Maui.Graphics.Color Sub_2_TitleColor
    {
        get => _Sub_2_TitleColor;
        set { _Sub_2_TitleColor = value; OnPropertyChanged(); }
    }


    private string _mainTitle;
    public string MainTitle
    {
        get => _mainTitle;
        set { _mainTitle = value; OnPropertyChanged(); }
    }

    private string _subTitle1;
    public string SubTitle1
    {
        get => _subTitle1;
        set { _subTitle1 = value; OnPropertyChanged(); }
    }

    private string _subTitle2;
    public string SubTitle2
    {
        get => _subTitle2;
        set { _subTitle2 = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// 视频生成加载条是否显示。
    /// </summary>
    public bool IsGeneratingVideoUi
    {
        get => _isGeneratingVideoUi;
        set
        {
            // The equality guard stops repeated sets from raising PropertyChanged again, so
            // bindings that react to the loading bar only fire on a real change.
            if (_isGeneratingVideoUi == value)
            {
                return;
            }

            _isGeneratingVideoUi = value;
            OnPropertyChanged();
        }
    }

    private bool _isGeneratingVideoUi;

    /// <summary>
    /// 视频生成期间顶部按钮的状态文案（暂停 / 继续）。
    /// </summary>
    public string GenerationPauseButtonText
    {
        get => _generationPauseButtonText;
        set
        {
            if (_generationPauseButtonText == value)
            {
                return;
            }

            _generationPauseButtonText = value;
            OnPropertyChanged();
        }
    }

    private string _generationPauseButtonText;

    /// <summary>
    /// 视频生成期间顶部按钮的图标（⏸ / ▶）。
    /// </summary>
    public string GenerationPauseButtonIcon
    {
        get => _generationPauseButtonIcon;
        set
        {
            if (_generationPauseButtonIcon == value)
            {
                return;
            }

            _generationPauseButtonIcon = value;
            OnPropertyChanged();
        }
    }

    private string _generationPauseButtonIcon;

    private VideoSetModel _VideoSetModel;
    public string PhotoPath;

    private string _VideoCoverValue;
    private UserLoginInfo _userLoginInfo;
    private string _userLoginInfoJson;
    private string _VideoUrl;

    /// <summary>
    /// True when the current data set is an AI-generated content source.
    /// </summary>
    private bool _isAIContentSource;
    public bool IsAIContentSource
    {
        get => _isAIContentSource;
        set
        {
            if (_isAIContentSource == value)
            {
                return;
            }

            _isAIContentSource = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Re-read the AIContentSource preference flag.</summary>
    public void RefreshAIContentSourceFlag()
    {
        // The flag is stored as a string. Only text that parses as true gives true; any other
        // text, and any exception from Preferences, leaves the flag false.
        try
        {
            string raw = Preferences.Get("IsAIContentSource", "false");
            IsAIContentSource = bool.TryParse(raw, out bool v) && v;
        }
        catch (Exception)
        {
            IsAIContentSource = false;
        }
    }
    #endregion

    /// <summary>
    /// Set while a video is being generated. Most commands check it and show the "being generated"
    /// toast instead of opening their dialog.
    /// </summary>
    public bool isVideoUpload = false;

    #region 语录
    private bool _QuoteIsVisible;
    public bool QuoteIsVisible
    {
        get => _QuoteIsVisible;
        set { _QuoteIsVisible = value; OnPropertyChanged(); }
    }

    private string _QuoteImagePath;
    public string QuoteImagePath
    {
        get => _QuoteImagePath;
        set { _QuoteImagePath = value; OnPropertyChanged(); }
    }
    #endregion

    public string VideoPicture
    {
        get => _VideoPicture;
        set { _VideoPicture = value; OnPropertyChanged(); }
    }
    private string _VideoPicture;

    private ClassifyModel _selectedClassify;


    public string VideoUrl
    {
        get => _VideoUrl;
        set { _VideoUrl = value; OnPropertyChanged(); }
    }


    public Microsoft.Maui.Graphics.Color BackgroundColor
    {
        get => _backgroundColor;
        set { _backgroundColor = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// The getter always looks at the "TakePhotoBackgroundPath" preference first. When that
    /// preference is set, it rebuilds an ImageSource from that file on every read and replaces
    /// whatever was assigned. The assigned value is returned only when the preference is absent.
    /// </summary>
    public ImageSource BackgroundImage
    {
        get
        {
            string takePhotoBackgroundPath = Preferences.Get("TakePhotoBackgroundPath", null);
            if (takePhotoBackgroundPath != null)
            {
                _backgroundImage = ImageSource.FromFile(takePhotoBackgroundPath);
                return _backgroundImage;
            }
            else
            {
                return _backgroundImage;
            }
        }
        set
        {
            _backgroundImage = value;
            OnPropertyChanged();
        }
    }

    public bool HasBackgroundImage
    {
        get => _hasBackgroundImage;
        set { _hasBackgroundImage = value; OnPropertyChanged(); }
    }

    private Microsoft.Maui.Graphics.Color _backgroundColor;
    private ImageSource _backgroundImage;
    private bool _hasBackgroundImage;

    public ClassifyModel SelectedClassify
    {
        get => _selectedClassify;
        set
        {
            _selectedClassify = value;
            OnPropertyChanged(nameof(SelectedClassify));
        }
    }
    #region 特效开关

    private bool _isChartAnimationEnabled;
    public bool IsChartAnimationEnabled
    {
        get => _isChartAnimationEnabled;
        set { _isChartAnimationEnabled = value; OnPropertyChanged(); }
    }

    private bool _isChartEntryAnimationEnabled;
    public bool IsChartEntryAnimationEnabled
    {
        get => _isChartEntryAnimationEnabled;
        set { _isChartEntryAnimationEnabled = value; OnPropertyChanged(); }
    }

    private bool _isBackgroundAnimationEnabled;
    public bool IsBackgroundAnimationEnabled
    {
        get => _isBackgroundAnimationEnabled;
        set { _isBackgroundAnimationEnabled = value; OnPropertyChanged(); }
    }
    #endregion

    /// <summary>
    /// Builds the empty bar layout. A new _data is bound as the values of a single
    /// CustomPilotRowSeries, the Y axis is hidden with no labels, and PieSeries gets an empty
    /// collection. Later code such as RebuildPieSeries clears PieSeries in place and needs it to be
    /// non-null, so this method must run before those paths.
    /// </summary>
    public void IniLiveCharts()
    {
        _data = new ObservableCollection<PilotInfo>();
        var pilotRowSeries = new CustomPilotRowSeries
        {
            Values = _data,
            DataLabelsPaint = new SolidColorPaint
            {
                Color = SKColors.Black,
                SKTypeface = SKFontManager.Default.MatchCharacter('汉')
            },
            DataLabelsSize = 12,
            DataLabelsPosition = DataLabelsPosition.Top,
            DataLabelsTranslate = new LvcPoint(-1, 0),
            DataLabelsFormatter = point => FormatChartValue(point.Coordinate.PrimaryValue),
            MaxBarWidth = 22,
            Rx = 50,
            Ry = 50,
            Padding = 0,
            AnimationsSpeed = IsAnimationsDisabled ? TimeSpan.Zero : TimeSpan.FromMilliseconds(500)
        };

        YAxes = new ObservableCollection<Axis>
        {
            new Axis
            {
                // Starts hidden with an empty label list. SwitchToBar, AppendBarData and
                // RemoveData replace this axis with a visible one whose labels are item names.
                ShowSeparatorLines = false,
                Position = AxisPosition.Start,
                IsVisible = false,
                Labels = new List<string>() { },
                LabelsPaint = new SolidColorPaint
                {
                    Color = SKColors.Black,
                    SKTypeface = SKFontManager.Default.MatchCharacter('汉')
                },
                ForceStepToMin = true,
                MinStep = 30,
                // Ensure Y animations match X animations in the optimized pipeline
                AnimationsSpeed = IsAnimationsDisabled ? TimeSpan.Zero : TimeSpan.FromMilliseconds(500)
            }
        };

        XAxes = new ObservableCollection<Axis>
        {
            new Axis
            {
                ShowSeparatorLines = false,
                AnimationsSpeed = IsAnimationsDisabled ? TimeSpan.Zero : TimeSpan.FromMilliseconds(500)
            }
        };

        Series = new ObservableCollection<ISeries>
        {
            pilotRowSeries
        };

        PieSeries = new ObservableCollection<ISeries>();

        IsCartesianVisible = true;
        IsPieVisible = false;
    }

    /// <summary>
    /// Writes the mode to preferences before anything else. GetCurrentChartType reads that key, so
    /// without the write, later appends, removes and colour changes would still follow the old
    /// mode.
    /// </summary>
    public void SwitchCharts(string chartId)
    {
        // 把当前模式写入持久化 Preferences：因为 GetCurrentChartType() 依赖这个 key，
        // 如果不更新它，下一次 AppendData / RemoveData 仍然会按旧模式处理，用户感觉不到切换。
        Preferences.Set("SwitchChartTypeVal", chartId);

        // "race" and "year_pie" share the race view. For example, "year_line" turns on only
        // IsYearLineVisible, while "bar", "line" and any unknown id leave only the cartesian chart
        // visible.
        IsRaceVisible = (chartId == "race" || chartId == "year_pie");
        IsYearLineVisible = (chartId == "year_line");
        IsCardScrollVisible = (chartId == "card_scroll");
        IsCartesianVisible = !IsRaceVisible && !IsYearLineVisible && !IsCardScrollVisible && chartId != "pie";
        IsPieVisible = !IsRaceVisible && !IsYearLineVisible && !IsCardScrollVisible && chartId == "pie";

        // Ids that match no branch only change the visibility flags and the stored mode; the
        // series are left as they were.
        if (chartId == "bar")
        {
            SwitchToBar();
        }
        else if (chartId == "line")
        {
            SwitchToLine();
        }
        else if (chartId == "pie")
        {
            SwitchToPie();
        }
        else if (chartId == "race" || chartId == "year_line" || chartId == "year_pie")
        {
            ApplyTimeSeriesPresentation();
        }
        else if (chartId == "card_scroll")
        {
            ApplyCardScrollPresentation();
        }

        OnPropertyChanged(nameof(IsCartesianVisible));
        OnPropertyChanged(nameof(IsPieVisible));
        OnPropertyChanged(nameof(IsRaceVisible));
        OnPropertyChanged(nameof(IsYearLineVisible));
        OnPropertyChanged(nameof(IsCardScrollVisible));
    }

    /// <summary>
    /// Fills a default title only when cards exist and MainTitle is blank, so a title set by the
    /// card page is kept. The topic preference is trimmed, and any exception is swallowed.
    /// </summary>
    private void ApplyCardScrollPresentation()
    {
        try
        {
            // 若卡片列表已由创作卡片页构建完成，顶部标题会在转圈前设置。
            // 此处只兜底一个默认标题（避免编辑器为空）。
            var cards = CreationCardStore.Cards;
            if (cards != null && cards.Count > 0 && string.IsNullOrWhiteSpace(MainTitle))
            {
                string topic = Preferences.Get("AICardTopic", null);
                MainTitle = string.IsNullOrWhiteSpace(topic) ? "精彩内容卡片盘点" : topic.Trim();
                SubTitle1 = "精选";
                SubTitle2 = "AI智能联网搜索";
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The main title and first subtitle are overwritten only when the dataset gives non-blank
    /// values. SubTitle2 is always replaced with the result of ResolveConcreteSource. Nothing
    /// changes when no dataset is current.
    /// </summary>
    private void ApplyTimeSeriesPresentation()
    {
        try
        {
            var dataset = Service.TimeSeries.TimeSeriesStore.GetCurrentDataset();
            if (dataset == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(dataset.DisplayTitle))
            {
                MainTitle = dataset.DisplayTitle;
            }

            if (!string.IsNullOrWhiteSpace(dataset.SubTitle1))
            {
                SubTitle1 = dataset.SubTitle1;
            }

            // 副标题 2 统一为 AI 检索的具体数据源（官方语句），而不是类别标签
            SubTitle2 = ResolveConcreteSource(dataset);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Picks the first concrete source in this order. It tries the dataset's SubTitle2, then up to
    /// three distinct per-point sources joined with " / ", then dataset.Source, and finally the
    /// fixed fallback text. Generic category labels are skipped at each step. For example, if
    /// SubTitle2 is "公开数据" and the points cite A, B, A, C, D, the result is "A / B / C".
    /// </summary>
    private static string ResolveConcreteSource(Models.TimeSeries.TimeSeriesDataset dataset)
    {
        string src = (dataset.SubTitle2 ?? string.Empty).Trim();
        if (src.Length > 0 && !IsCategoryLabel(src))
        {
            return src;
        }
        // 从逐点 Source 汇总
        var fromItems = (dataset.Frames ?? new List<Models.TimeSeries.TimeSeriesFrame>())
            .SelectMany(f => f.Items ?? new List<Models.TimeSeries.TimeSeriesPoint>())
            .Select(i => (i.Source ?? string.Empty).Trim())
            .Where(s => s.Length > 0 && !IsCategoryLabel(s))
            .Distinct(StringComparer.Ordinal)
            .Take(3)
            .ToList();
        // Distinct uses ordinal, case-sensitive comparison, and Take(3) keeps the first three in
        // frame order.
        if (fromItems.Count > 0)
        {
            return string.Join(" / ", fromItems);
        }
        string ds = (dataset.Source ?? string.Empty).Trim();
        if (ds.Length > 0 && !IsCategoryLabel(ds))
        {
            return ds;
        }
        return "AI 联网检索";
    }

    /// <summary>
    /// Ordinal substring test against a fixed list of generic labels: any text that contains one of
    /// them counts as a label. Callers trim and replace null with an empty string first, so s is
    /// never null here.
    /// </summary>
    internal static bool IsCategoryLabel(string s)
    {
        return s.Contains("官方统计口径", StringComparison.Ordinal)
            || s.Contains("统计局/年鉴", StringComparison.Ordinal)
            || s.Contains("公开数据", StringComparison.Ordinal)
            || s.Contains("网络检索", StringComparison.Ordinal)
            || s.Contains("AI 联网检索", StringComparison.Ordinal);
    }

    /// <summary>
    /// The thresholds test the absolute value, so negative numbers scale the same way. For example,
    /// 250000000 gives "2.5亿", -56789 gives "-5.68万" and 1234.5 stays "1234.5". "0.##" drops
    /// trailing zeros.
    /// </summary>
    private string FormatChartValue(double value)
    {
        double abs = Math.Abs(value);
        if (abs >= 1e8)
            return (value / 1e8).ToString("0.##") + "亿";
        if (abs >= 1e4)
            return (value / 1e4).ToString("0.##") + "万";
        return value.ToString("0.##");
    }

    /// <summary>
    /// Shapes a name into at most two lines of maxCharsPerLine characters. Blank input returns an
    /// empty string.
    /// </summary>
    private string FormatChartLabelToTwoLines(string text, int maxCharsPerLine = 10)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Removes every line break and all whitespace, including inner spaces, so "A B" becomes
        // "AB" before its length is measured.
        var normalized = System.Text.RegularExpressions.Regex
            .Replace(text.Replace("\r", "").Replace("\n", "").Trim(), @"\s+", "");

        // 指标名控制在两行以内：超过 maxCharsPerLine*2 的部分截掉
        if (normalized.Length > maxCharsPerLine * 2)
        {
            normalized = normalized.Substring(0, maxCharsPerLine * 2);
        }

        // With the default of 10, a 25-character name is cut to 20 characters and split after the
        // tenth. A 12-character name becomes 10 characters, a line break and 2 characters. Names
        // of 10 characters or fewer stay on one line.
        if (normalized.Length > maxCharsPerLine)
        {
            // 超过单行长度才分行，短文本不分行。
            return normalized.Substring(0, maxCharsPerLine) + "\n" + normalized.Substring(maxCharsPerLine);
        }

        return normalized;
    }

    /// <summary>
    /// Sorts by value ascending, with null counted as 0, and builds fresh PilotInfo copies, so the
    /// chart never holds the shared items. The Y-axis labels come from the same sorted list, so
    /// label i always names bar i.
    /// </summary>
    public void SwitchToBar()
    {
        var sortedData = (Appsetting.SeriesData ?? new ObservableCollection<PilotInfo>())
            .OrderBy(x => x.Value.GetValueOrDefault())
            .ToList();

        // When an item has no paint, the fallback is a new blue paint. The picture is copied over
        // through the initializer, while the constructor's fourth argument is null.
        _data = new ObservableCollection<PilotInfo>(
            sortedData.Select(item => new PilotInfo(
                item.Name,
                item.Value.GetValueOrDefault(),
                item.Paint ?? new SolidColorPaint { Color = item.Paint?.Color ?? SKColors.Blue },
                null,
                item.VoicePath)
            {
                _VideoPicture = item._VideoPicture
            }));

        // The whole series is replaced instead of only its values, so a switch from line or pie
        // mode gets a row series again.
        Series = new ObservableCollection<ISeries>
        {
            new CustomPilotRowSeries
            {
                Values = _data,
                DataLabelsPaint = new SolidColorPaint
                {
                    Color = SKColors.Black,
                    SKTypeface = SKFontManager.Default.MatchCharacter('汉')
                },
                DataLabelsSize = 12,
                DataLabelsPosition = DataLabelsPosition.Top,
                DataLabelsTranslate = new LvcPoint(-1, 0),
                DataLabelsFormatter = point => FormatChartValue(point.Coordinate.PrimaryValue),
                MaxBarWidth = 22,
                Rx = 50,
                Ry = 50,
                Padding = 0,
                AnimationsSpeed = IsAnimationsDisabled ? TimeSpan.Zero : TimeSpan.FromMilliseconds(500)
            }
        };

        // The labels are built from sortedData, the same order as _data, which keeps names and
        // bars lined up.
        YAxes = new ObservableCollection<Axis>
        {
            new Axis
            {
                ShowSeparatorLines = false,
                Position = AxisPosition.Start,
                IsVisible = true,
                TextSize = 12,
                Labels = sortedData
                    .Select(x => FormatChartLabelToTwoLines(x.Name, 10))
                    .ToList(),
                LabelsPaint = new SolidColorPaint
                {
                    Color = SKColors.Black,
                    SKTypeface = SKFontManager.Default.MatchCharacter('汉')
                },
                MinStep = 30,
                ForceStepToMin = true,
                AnimationsSpeed = IsAnimationsDisabled ? TimeSpan.Zero : TimeSpan.FromMilliseconds(500)
            }
        };

        XAxes = new ObservableCollection<Axis>
        {
            new Axis
            {
                ShowSeparatorLines = false,
                SeparatorsPaint = new SolidColorPaint(new SKColor(220, 220, 220)),
                LabelsPaint = new SolidColorPaint
                {
                    Color = SKColors.Black,
                    SKTypeface = SKFontManager.Default.MatchCharacter('汉')
                },
                AnimationsSpeed = IsAnimationsDisabled ? TimeSpan.Zero : TimeSpan.FromMilliseconds(500)
            }
        };
    }

    /// <summary>
    /// Line mode keeps the items in their entered order without sorting. Every point is painted
    /// with the one colour from GetCurrentLineColor, ignoring each item's own paint. The axes are
    /// sized from the item count and the value range.
    /// </summary>
    public void SwitchToLine()
    {
        if (Appsetting.SeriesData == null)
        {
            Appsetting.SeriesData = new ObservableCollection<PilotInfo>();
        }

        SKColor lineColor = GetCurrentLineColor();

        // These are copies, so recolouring the line here does not change the paints stored in
        // SeriesData.
        _data = new ObservableCollection<PilotInfo>(
            (Appsetting.SeriesData ?? new ObservableCollection<PilotInfo>())
                .Select(item => new PilotInfo(
                    item.Name,
                    item.Value.GetValueOrDefault(),
                    new SolidColorPaint(lineColor),
                    null,
                    item.VoicePath)
                {
                    _VideoPicture = item._VideoPicture
                }));
        // A full rebuild shows every item, so the visible count equals the data count.
        _lineAnimationVisibleCount = _data.Count;

        Series = new ObservableCollection<ISeries>
        {
            CreateLineSeries(_data, lineColor)
        };

        XAxes = new ObservableCollection<Axis>
        {
            BuildLineXAxisForDisplay(_data.Count)
        };

        YAxes = new ObservableCollection<Axis>
        {
            BuildLineYAxisForDisplay(_data)
        };

        IsCartesianVisible = true;
        IsPieVisible = false;

        OnPropertyChanged(nameof(Series));
        OnPropertyChanged(nameof(XAxes));
        OnPropertyChanged(nameof(YAxes));
    }

    /// <summary>
    /// Unlike bar and line modes, _data becomes the shared collection itself, not a copy.
    /// RebuildPieSeries clears PieSeries in place, so PieSeries must already exist.
    /// </summary>
    public void SwitchToPie()
    {
        _data = Appsetting.SeriesData ?? new ObservableCollection<PilotInfo>();

        RebuildPieSeries();
    }

    /// <summary>
    /// Sends the item to the append method for the stored mode, then saves and raises change events
    /// for all bound chart properties. Failures are shown in a dialog and not rethrown.
    /// </summary>
    public void AppendData(PilotInfo pilotInfo)
    {
        try
        {
            var chartType = GetCurrentChartType();
            IsCartesianVisible = chartType != "pie";
            IsPieVisible = chartType == "pie";

            if (chartType == "bar")
            {
                AppendBarData(pilotInfo);
            }
            else if (chartType == "line")
            {
                AppendLineData(pilotInfo);
            }
            else if (chartType == "pie")
            {
                AppendPieData(pilotInfo);
            }
            else
            {
                // Time-series and card modes cannot take a single item. The stored mode is reset
                // to bar and the item is appended as a bar.
                Preferences.Set("SwitchChartTypeVal", "bar");
                AppendBarData(pilotInfo);
            }

            // Saved after the branch so the store matches SeriesData whichever mode handled the
            // item.
            PersistSeriesData();

            OnPropertyChanged(nameof(Series));
            OnPropertyChanged(nameof(PieSeries));
            OnPropertyChanged(nameof(YAxes));
            OnPropertyChanged(nameof(XAxes));
        }
        catch (Exception ex)
        {
            ShowDialog(GetCurrentPage(), "添加数据失败");
        }
    }

    /// <summary>
    /// Upserts into SeriesData, re-sorts the copy and swaps the first series' values, then rebuilds
    /// the Y-axis labels from the same sorted list. The X axis is left unchanged.
    /// </summary>
    public void AppendBarData(PilotInfo pilotInfo)
    {
        // The default paint is written onto the caller's object, which may then be stored in
        // SeriesData as is.
        pilotInfo.Paint = pilotInfo.Paint ?? new SolidColorPaint
        {
            Color = SKColor.Parse("#5698c3")
        };
        if (Appsetting.SeriesData == null)
        {
            Appsetting.SeriesData = new ObservableCollection<PilotInfo>();
        }
        // When the name is blank or looks like metadata, the upsert does nothing and the chart is
        // only re-sorted.
        UpsertSeriesDataByName(pilotInfo);
        _data = new ObservableCollection<PilotInfo>((Appsetting.SeriesData ?? new ObservableCollection<PilotInfo>()));
        var sortedData = SortData();

        // Only the values are replaced, so the row series keeps its existing paint and label
        // settings.
        if (Series?.Count > 0)
        {
            Series[0].Values = sortedData;
        }

        YAxes = new ObservableCollection<Axis>
        {
            new Axis
            {
                ShowSeparatorLines = false,
                Position = AxisPosition.Start,
                IsVisible = true,
                TextSize = 12,
                Labels = sortedData
                    .Select(x => FormatChartLabelToTwoLines(x.Name, 10))
                    .ToList(),
                LabelsPaint = new SolidColorPaint
                {
                    Color = SKColors.Black,
                    SKTypeface = SKFontManager.Default.MatchCharacter('汉')
                },
                MinStep = 30,
                ForceStepToMin = true,
                AnimationsSpeed = IsAnimationsDisabled ? TimeSpan.Zero : TimeSpan.FromMilliseconds(500)
            }
        };
    }

    /// <summary>
    /// Forces the incoming item to the current line colour, upserts it, then rebuilds the line
    /// series and both axes from a full copy. It saves on its own as well.
    /// </summary>
    public void AppendLineData(PilotInfo pilotInfo)
    {
        if (Appsetting.SeriesData == null)
        {
            Appsetting.SeriesData = new ObservableCollection<PilotInfo>();
        }

        SKColor lineColor = GetCurrentLineColor();
        // Every point on the line shares one colour, so any paint the caller gave is replaced
        // here.
        pilotInfo.Paint = new SolidColorPaint(lineColor);

        UpsertSeriesDataByName(pilotInfo);
        _data = new ObservableCollection<PilotInfo>((Appsetting.SeriesData ?? new ObservableCollection<PilotInfo>()).Select(item => new PilotInfo(
            item.Name,
            item.Value.GetValueOrDefault(),
            new SolidColorPaint(lineColor),
            null,
            item.VoicePath)
        {
            _VideoPicture = item._VideoPicture
        }));
        _lineAnimationVisibleCount = _data.Count;
        Series = new ObservableCollection<ISeries>
        {
            CreateLineSeries(_data, lineColor)
        };

        XAxes = new ObservableCollection<Axis>
        {
            BuildLineXAxisForDisplay(_data.Count)
        };

        YAxes = new ObservableCollection<Axis>
        {
            BuildLineYAxisForDisplay(_data)
        };

        PersistSeriesData();

        OnPropertyChanged(nameof(Series));
        OnPropertyChanged(nameof(XAxes));
        OnPropertyChanged(nameof(YAxes));
    }

    /// <summary>
    /// Upserts the item, copies SeriesData into _data and rebuilds every slice from that copy.
    /// </summary>
    public void AppendPieData(PilotInfo pilotInfo)
    {
        if (Appsetting.SeriesData == null)
        {
            Appsetting.SeriesData = new ObservableCollection<PilotInfo>();
        }

        UpsertSeriesDataByName(pilotInfo);
        _data = new ObservableCollection<PilotInfo>((Appsetting.SeriesData ?? new ObservableCollection<PilotInfo>()));
        // A new collection is assigned first, so the bound PieSeries property changes and
        // RebuildPieSeries then fills that new collection.
        PieSeries = new ObservableCollection<ISeries>();
        RebuildPieSeries();

    }

    /// <summary>
    /// What the index means depends on the mode. In bar mode it is a position in the value-sorted
    /// order shown on screen; in line and pie modes it is a position in SeriesData. For example,
    /// with SeriesData [A:30, B:10, C:20], bar index 0 removes B.
    /// </summary>
    public void RemoveData(int dataIndex)
    {
        try
        {
            var chartType = GetCurrentChartType();
            if (Appsetting.SeriesData == null)
            {
                Appsetting.SeriesData = new ObservableCollection<PilotInfo>();
            }

            if (chartType == "bar")
            {
                // Bar 图展示的是“按值排序后的顺序”，删除索引必须按排序结果来。
                var sortedData = Appsetting.SeriesData
                    .OrderBy(x => x.Value.GetValueOrDefault())
                    .ToList();

                // An index outside the range returns at once, before anything is saved or any
                // change event is raised.
                if (dataIndex < 0 || dataIndex >= sortedData.Count)
                {
                    return;
                }

                // The sorted entry is matched back to SeriesData by both Name and Value. When two
                // entries share both, only the first in source order is removed.
                var targetBarItem = sortedData[dataIndex];

                // 只删除第一个匹配项
                var targetInSource = Appsetting.SeriesData.FirstOrDefault(x =>
                    x.Name == targetBarItem.Name &&
                    x.Value == targetBarItem.Value);

                if (targetInSource != null)
                {
                    Appsetting.SeriesData.Remove(targetInSource);
                }

                // _data is refreshed after the removal, so SortData reads the remaining items.
                _data = new ObservableCollection<PilotInfo>(Appsetting.SeriesData);
                var resortedData = SortData();
                _data = new ObservableCollection<PilotInfo>(resortedData);

                if (Series?.Count > 0)
                {
                    Series[0].Values = resortedData;
                }

                YAxes = new ObservableCollection<Axis>
                {
                    new Axis
                    {
                        ShowSeparatorLines = false,
                        Position = AxisPosition.Start,
                        IsVisible = true,
                        TextSize = 12,
                        Labels = resortedData
                            .Select(x => FormatChartLabelToTwoLines(x.Name, 10))
                            .ToList(),
                        LabelsPaint = new SolidColorPaint
                        {
                            Color = SKColors.Black,
                            SKTypeface = SKFontManager.Default.MatchCharacter('汉')
                        },
                        MinStep = 30,
                        ForceStepToMin = true,
                        AnimationsSpeed = IsAnimationsDisabled ? TimeSpan.Zero : TimeSpan.FromMilliseconds(500)
                    }
                };
                XAxes = new ObservableCollection<Axis>
                {
                    new Axis
                    {
                        ShowSeparatorLines = false,
                        SeparatorsPaint = new SolidColorPaint(new SKColor(220, 220, 220)),
                        LabelsPaint = new SolidColorPaint
                        {
                            Color = SKColors.Black,
                            SKTypeface = SKFontManager.Default.MatchCharacter('汉')
                        }
                    }
                };

                IsCartesianVisible = true;
                IsPieVisible = false;
            }
            else if (chartType == "line")
            {
                // The line index is bounds-checked against SeriesData, and SwitchToLine then
                // rebuilds the series and axes from what remains.
                if (dataIndex < 0 || dataIndex >= Appsetting.SeriesData.Count)
                {
                    return;
                }
                Appsetting.SeriesData.RemoveAt(dataIndex);
                SwitchToLine();
            }
            else if (chartType == "pie")
            {
                RemovePieData(dataIndex);
                IsCartesianVisible = false;
                IsPieVisible = true;
            }
            else
            {
                // Time-series and card modes have nothing to remove, so the method returns without
                // saving.
                return;
            }

            PersistSeriesData();
            OnPropertyChanged(nameof(Series));
            OnPropertyChanged(nameof(PieSeries));
            OnPropertyChanged(nameof(XAxes));
            OnPropertyChanged(nameof(YAxes));
            OnPropertyChanged(nameof(IsCartesianVisible));
            OnPropertyChanged(nameof(IsPieVisible));
        }
        catch (Exception ex)
        {
            // Besides showing the error, the failure path removes the "RemoveVideoDataVal"
            // preference.
            ShowDialog(GetCurrentPage(), $"报错：{ex.Message}");
            Preferences.Remove("RemoveVideoDataVal");
        }
    }

    /// <summary>
    /// Removes by SeriesData position. _data is the shared collection here, so RemoveAt edits
    /// SeriesData directly, and the assignment that follows writes back that same collection.
    /// </summary>
    public void RemovePieData(int dataIndex)
    {
        _data = Appsetting.SeriesData ?? new ObservableCollection<PilotInfo>();

        if (dataIndex < 0 || dataIndex >= _data.Count)
        {
            return;
        }

        _data.RemoveAt(dataIndex);
        Appsetting.SeriesData = _data;

        // When the last slice is removed, PieSeries is cleared in place and the rebuild is
        // skipped.
        if (_data.Count == 0)
        {
            PieSeries.Clear();
            return;
        }

        RebuildPieSeries();
    }

    public void SetNewPilotInfo(PilotInfo pilotInfo)
    {
        NewPilotInfo = pilotInfo;
    }

    /// <summary>
    /// Each item becomes its own PieSeries holding one value, so each slice has its own name, fill
    /// and label, "name" followed by a line break and the scaled value. The collection is cleared
    /// and refilled in place, so bindings to PieSeries stay attached.
    /// </summary>
    private void RebuildPieSeries()
    {
        PieSeries.Clear();
        var pieData = _data.ToList();
        for (int i = 0; i < pieData.Count; i++)
        {
            var item = pieData[i];
            // An item's own paint wins. Otherwise the colour comes from the palette by position,
            // so uncoloured slices keep their colour as long as their order does not change.
            var pieColor = item.Paint != null ? item.Paint.Color : GetPieColorByIndex(i);
            // displayName is a fresh local on each pass, so each label lambda captures its own
            // slice's name.
            string displayName = FormatChartLabelToTwoLines(item.Name, 10);
            PieSeries.Add(new PieSeries<double>
            {
                Values = new List<double> { item.Value.GetValueOrDefault() },
                DataLabelsPaint = new SolidColorPaint(SKColors.Black)
                {
                    SKTypeface = SKFontManager.Default.MatchCharacter('汉')
                },
                DataLabelsSize = 14,
                DataLabelsPosition = PolarLabelsPosition.Middle,
                DataLabelsFormatter = point => $"{displayName}\n{FormatChartValue(point.Coordinate.PrimaryValue)}",
                Name = displayName,
                Fill = new SolidColorPaint(pieColor),
                Stroke = new SolidColorPaint(new SKColor(255, 255, 255, 180), 2),
                AnimationsSpeed = IsAnimationsDisabled ? TimeSpan.Zero : TimeSpan.FromMilliseconds(500)
            });
        }
    }

    /// <summary>
    /// Sorts _data, not SeriesData, by value ascending with null as 0, into a new collection.
    /// OrderBy is stable, so equal values keep their original order.
    /// </summary>
    private ObservableCollection<PilotInfo> SortData()
    {
        return _data.OrderBy(x => x.Value.GetValueOrDefault()).ToObservableCollection();
    }

    /// <summary>
    /// Merges an item into SeriesData by name. An item with a matching name updates the existing
    /// entry; otherwise the item object itself is appended with its name untrimmed.
    /// </summary>
    private void UpsertSeriesDataByName(PilotInfo pilotInfo)
    {
        if (Appsetting.SeriesData == null)
        {
            Appsetting.SeriesData = new ObservableCollection<PilotInfo>();
        }

        // A null item or a blank name is ignored silently, with no error.
        string key = (pilotInfo?.Name ?? "").Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // 额外保护：避免把元数据（如 MainTitle、SubTitle2、ClassifyId 等）当作指标写入图表。
        if (key.Contains("MainTitle") || key.Contains("SubTitle1") || key.Contains("SubTitle2") ||
            key.Contains("ClassifyId") || key.Contains("ClassifyTitle") ||
            key.StartsWith("{") || key.StartsWith("\""))
        {
            return;
        }

        // Names match after trimming and ignoring case, so "GDP " and "gdp" count as the same
        // entry.
        var existItem = Appsetting.SeriesData.FirstOrDefault(x =>
            !string.IsNullOrWhiteSpace(x.Name) &&
            x.Name.Trim().Equals(key, StringComparison.OrdinalIgnoreCase));

        if (existItem != null)
        {
            // The value is always overwritten, even with null. Paint, picture and voice path are
            // copied only when the new item supplies them, so an update never erases existing
            // media.
            existItem.Value = pilotInfo.Value;

            if (pilotInfo.Paint != null)
            {
                existItem.Paint = pilotInfo.Paint;
            }

            if (!string.IsNullOrWhiteSpace(pilotInfo._VideoPicture))
            {
                existItem._VideoPicture = pilotInfo._VideoPicture;
            }

            if (!string.IsNullOrWhiteSpace(pilotInfo.VoicePath))
            {
                existItem.VoicePath = pilotInfo.VoicePath;
            }

            return;
        }

        // A new name is appended at the end, so line and pie modes show it last.
        Appsetting.SeriesData.Add(pilotInfo);
    }

    /// <summary>清空所有图表数据 + 图表模式 + 标题等页面级配置，回到"空白+bar"状态</summary>
    public void ClearPersistedSeriesData()
    {
        // Clears everything in a fixed order: the local store, the shared data, the chart objects
        // through IniLiveCharts, the mode flags, the card caches, the current time-series dataset
        // and the title settings. Then it notifies listeners. The outer catch swallows any
        // exception, which also skips every step after the one that failed.
        try
        {
            // 1. 清 LocalChartDataStore
            LocalChartDataStore.Clear();

            // 2. 清 Appsetting.SeriesData
            Appsetting.SeriesData = new ObservableCollection<PilotInfo>();

            // 3. 清 _data + 强制重建 XAxes/YAxes/Series，直接套 IniLiveCharts
            _data = new ObservableCollection<PilotInfo>();
            // IniLiveCharts assigns new Series, axes, _data and PieSeries, so the chart that was
            // bound before is dropped entirely.
            IniLiveCharts();
            PieSeries = new ObservableCollection<ISeries>();

            // 4. 图表模式重置到 bar，隐藏其他图表
            IsRaceVisible = false;
            IsYearLineVisible = false;
            IsCartesianVisible = true;
            IsPieVisible = false;
            IsCardScrollVisible = false;
            Preferences.Set("SwitchChartTypeVal", "bar");

            // 4.5 清卡片滚动的图片缓存 + 创作卡片
            try
            {
                Service.VideoRender.CardScrollFramePainter.ClearImageCache();
            }
            catch
            {
                // 忽略缓存清理失败，不阻断清空流程
            }

            CreationCardStore.Clear();
            Preferences.Remove("AICardTopic");

            // 5. 视频模块：图片 / 标题 / 副标题 / 分类 全部重置
            VideoPicture = string.Empty;

            // 清理当前跨年份数据集（不影响其他保存的数据集）
            ClearTimeSeriesData();

            ClearVideoTextSettings();

            // 刷新 UI
            OnPropertyChanged(nameof(Series));
            OnPropertyChanged(nameof(PieSeries));
            OnPropertyChanged(nameof(XAxes));
            OnPropertyChanged(nameof(YAxes));
            OnPropertyChanged(nameof(VideoPicture));
            OnPropertyChanged(nameof(IsRaceVisible));
            OnPropertyChanged(nameof(IsYearLineVisible));
            OnPropertyChanged(nameof(IsCartesianVisible));
            OnPropertyChanged(nameof(IsPieVisible));
            OnPropertyChanged(nameof(MainTitle));
            OnPropertyChanged(nameof(SubTitle1));
            OnPropertyChanged(nameof(SubTitle2));

            // 通知图表数据已清空
            try
            {
                // Sent as the string "cleared" with the token "ChartDataCleared". Only recipients
                // registered for that token receive it.
                WeakReferenceMessenger.Default.Send<string, string>("cleared", "ChartDataCleared");
            }
            catch
            {
                // 即便消息送不到也继续
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>清理当前跨年份数据集 + 所有关联 AI 任务</summary>
    private void ClearTimeSeriesData()
    {
        // The matching tasks are collected with ToList before any are deleted, so DeleteTask does
        // not change a list that is still being enumerated. Tasks go first, then the dataset. The
        // current id is cleared even when none was set.
        try
        {
            string currentId = PelbeTro.Service.TimeSeries.TimeSeriesStore.GetCurrentDatasetId();
            if (!string.IsNullOrWhiteSpace(currentId))
            {
                // 清掉与这个数据集关联的所有 AI 任务
                foreach (var task in PelbeTro.Service.TimeSeries.TimeSeriesStore
                    .ListTasks()
                    .Where(t => t.DatasetId == currentId)
                    .ToList())
                {
                    PelbeTro.Service.TimeSeries.TimeSeriesStore.DeleteTask(task.Id);
                }

                // 删除数据集本身
                PelbeTro.Service.TimeSeries.TimeSeriesStore.DeleteDataset(currentId);
            }

            // 把"当前选中"清空
            PelbeTro.Service.TimeSeries.TimeSeriesStore.SetCurrentDatasetId(null);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Clears the titles in memory and in their preference keys. The saved ConfirmVideoSet model is
    /// read, changed and written back, so its other fields survive.
    /// </summary>
    private void ClearVideoTextSettings()
    {
        try
        {
            // 清内存
            MainTitle = string.Empty;
            SubTitle1 = string.Empty;
            SubTitle2 = string.Empty;

            // 清 AI 路线的独立 Preferences
            Preferences.Remove("AIMainTitle");
            Preferences.Remove("AISubTitle1");
            Preferences.Remove("AISubTitle2");
            Preferences.Remove("IsDatafromAI");

            // 清视频设置保存用的 key
            var existingJson = Preferences.Get("ConfirmVideoSet", null);
            // Missing or null JSON gives a blank model, so the key is always rewritten in a
            // consistent shape.
            var confirmModel = !string.IsNullOrWhiteSpace(existingJson)
                ? JsonConvert.DeserializeObject<VideoSetModel>(existingJson) ?? new VideoSetModel()
                : new VideoSetModel();
            confirmModel.MainTitle = string.Empty;
            confirmModel.SubTitle1 = string.Empty;
            confirmModel.SubTitle2 = string.Empty;
            confirmModel.TypeId = 0;
            confirmModel.TypeName = string.Empty;
            confirmModel.SelectedClassify = string.Empty;
            Preferences.Set("ConfirmVideoSet", JsonConvert.SerializeObject(confirmModel));

            Preferences.Remove("SelectVideoClassify");
            Preferences.Remove("AIClassifyId");
            Preferences.Remove("AIClassifyTitle");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Copies SeriesData into _data and replays the stored mode through SwitchCharts, which
    /// rebuilds the series and axes. It then reapplies the saved font colour, with black as the
    /// default.
    /// </summary>
    public void ApplySeriesDataToCurrentChart()
    {
        try
        {
            if (Appsetting.SeriesData == null)
            {
                Appsetting.SeriesData = new ObservableCollection<PilotInfo>();
            }

            _data = new ObservableCollection<PilotInfo>(Appsetting.SeriesData);

            // The blank check only matters when an empty string was stored, because a missing key
            // already reads as "bar".
            string chartType = GetCurrentChartType();
            if (string.IsNullOrWhiteSpace(chartType))
            {
                chartType = "bar";
            }

            SwitchCharts(chartType);

            SetChartFontColorForAllChart(Preferences.Get("SetChartFontColor", "#000000"));

            OnPropertyChanged(nameof(Series));
            OnPropertyChanged(nameof(PieSeries));
            OnPropertyChanged(nameof(XAxes));
            OnPropertyChanged(nameof(YAxes));
            OnPropertyChanged(nameof(IsCartesianVisible));
            OnPropertyChanged(nameof(IsPieVisible));
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Data already in memory wins over the saved store. When both are empty, the chart is left as
    /// it is.
    /// </summary>
    public void TryRestoreLocalSeriesData()
    {
        try
        {
            if (Appsetting.SeriesData != null && Appsetting.SeriesData.Count > 0)
            {
                _data = new ObservableCollection<PilotInfo>(Appsetting.SeriesData);
                ApplySeriesDataToCurrentChart();
                return;
            }

            // The loaded list is copied twice, so SeriesData and _data are separate collections
            // that hold the same items.
            ObservableCollection<PilotInfo> saved = LocalChartDataStore.Load();
            if (saved == null || saved.Count == 0)
            {
                return;
            }

            Appsetting.SeriesData = new ObservableCollection<PilotInfo>(saved);
            _data = new ObservableCollection<PilotInfo>(saved);

            ApplySeriesDataToCurrentChart();
        }
        catch (Exception)
        {
        }
    }

    public void ClearMusicSelection()
    {
        try
        {
            Preferences.Remove("SelectedMusicPath");
            Preferences.Remove("CurrentMusicPath");
        }
        catch (Exception)
        {
        }
    }
    

    /// <summary>
    /// Call this before playback is recorded. It clears the cancel flag, turns animations back on
    /// and takes the snapshot that the stop and restore methods use.
    /// </summary>
    public void PrepareForRecording()
    {
        _isAnimationCancelled = false;
        IsAnimationsDisabled = false;
        CapturePreRecordingSnapshot();
    }

    public void CapturePreRecordingSnapshot()
    {
        try
        {
            var source = Appsetting.SeriesData ?? new ObservableCollection<PilotInfo>();
            // Each entry is rebuilt through the constructor, with blue as the paint fallback, so
            // later edits to the collection do not reach the snapshot list.
            _preRecordingSnapshot = source.Select(item => new PilotInfo(
                item.Name,
                item.Value.GetValueOrDefault(),
                item.Paint ?? new SolidColorPaint { Color = SKColors.Blue },
                item._VideoPicture,
                item.VoicePath)).ToList();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The flags are set first so any running playback loop breaks at its next check. The data is
    /// then restored from the snapshot, or from the current data when there is no snapshot. The
    /// chart is rebuilt, every animation speed is forced to zero, and the result is saved.
    /// </summary>
    public void RestorePreRecordingSnapshotAndStopAnimations()
    {
        try
        {
            _isAnimationCancelled = true;
            IsAnimationsDisabled = true;

            // An empty or missing snapshot falls back to the current data, so a restore never
            // empties a chart that has data.
            var restoreSource = (_preRecordingSnapshot != null && _preRecordingSnapshot.Count > 0)
                ? _preRecordingSnapshot
                : (Appsetting.SeriesData ?? new ObservableCollection<PilotInfo>()).ToList();

            var restored = restoreSource.Select(item => new PilotInfo(
                item.Name,
                item.Value.GetValueOrDefault(),
                item.Paint ?? new SolidColorPaint { Color = SKColors.Blue },
                item._VideoPicture,
                item.VoicePath)).ToList();

            Appsetting.SeriesData = new ObservableCollection<PilotInfo>(restored);
            _data = new ObservableCollection<PilotInfo>(restored);

            // The rebuild runs with IsAnimationsDisabled already true, so bar series and axes are
            // built with zero speed.
            ApplySeriesDataToCurrentChart();
            ForceZeroAnimationsOnCurrentChart();
            PersistSeriesData();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Needed after a rebuild because CreateLineSeries hard-codes a 350 ms speed, and the axes
    /// built by SetChartFontColorForAllChart set no speed at all. Neither follows
    /// IsAnimationsDisabled.
    /// </summary>
    private void ForceZeroAnimationsOnCurrentChart()
    {
        try
        {
            if (Series != null)
            {
                foreach (var series in Series)
                {
                    if (series != null)
                    {
                        series.AnimationsSpeed = TimeSpan.Zero;
                    }
                }
            }

            if (PieSeries != null)
            {
                foreach (var series in PieSeries)
                {
                    if (series != null)
                    {
                        series.AnimationsSpeed = TimeSpan.Zero;
                    }
                }
            }

            if (XAxes != null)
            {
                foreach (var axis in XAxes)
                {
                    if (axis != null)
                    {
                        axis.AnimationsSpeed = TimeSpan.Zero;
                    }
                }
            }

            if (YAxes != null)
            {
                foreach (var axis in YAxes)
                {
                    if (axis != null)
                    {
                        axis.AnimationsSpeed = TimeSpan.Zero;
                    }
                }
            }

            OnPropertyChanged(nameof(Series));
            OnPropertyChanged(nameof(PieSeries));
            OnPropertyChanged(nameof(XAxes));
            OnPropertyChanged(nameof(YAxes));
        }
        catch (Exception)
        {
        }
    }

    public void StopAllAnimationsAndResetChart()
    {
        try
        {
            // When a recording snapshot exists, stopping means the same as restoring it, and that
            // path also forces zero animation speed.
            if (_preRecordingSnapshot != null && _preRecordingSnapshot.Count > 0)
            {
                RestorePreRecordingSnapshotAndStopAnimations();
                return;
            }

            _isAnimationCancelled = true;
            IsAnimationsDisabled = true;

            if (Appsetting.SeriesData == null)
            {
                Appsetting.SeriesData = new ObservableCollection<PilotInfo>();
            }

            // A sorted copy is built here, but ApplySeriesDataToCurrentChart then refills _data
            // from SeriesData before it rebuilds the chart.
            _data = new ObservableCollection<PilotInfo>(
                (Appsetting.SeriesData ?? new ObservableCollection<PilotInfo>())
                    .OrderBy(x => x.Value.GetValueOrDefault())
                    .Select(item => new PilotInfo(
                        item.Name,
                        item.Value.GetValueOrDefault(),
                        item.Paint ?? new SolidColorPaint { Color = item.Paint?.Color ?? SKColors.Blue },
                        null,
                        item.VoicePath)
                    {
                        _VideoPicture = item._VideoPicture
                    }));

            ApplySeriesDataToCurrentChart();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Loads the item's colour into the sliders. When an item is given, it also stores the item's
    /// position in preferences for ConfirmColorCommand and closes the modal.
    /// </summary>
    public void SetColorSliderVal(PilotInfo pilotInfo)
    {
        // Without an item or an item paint, the sliders start from the current line colour.
        var initialColor = pilotInfo?.Paint?.Color ?? GetCurrentLineColor();
        PickerBackcolor = Microsoft.Maui.Graphics.Color.FromRgb(initialColor.Red, initialColor.Green, initialColor.Blue);
        SetRedColorVal = initialColor.Red;
        SetGreenColorVal = initialColor.Green;
        SetBlueColorVal = initialColor.Blue;

        if (pilotInfo != null)
        {
            var item = pilotInfo;
            var currentPage = Appsetting.CurrentPage;

            // The stored index is the position of the first entry with the same name, in
            // value-sorted order for bar mode and SeriesData order otherwise. When nothing
            // matches, the previously stored index stays in place.
            var indexSource = GetCurrentChartType() == "bar"
                ? Appsetting.SeriesData.OrderBy(x => x.Value.GetValueOrDefault()).ToList()
                : Appsetting.SeriesData.ToList();
            foreach (var i in indexSource)
            {
                if (i.Name == item.Name)
                {
                    Preferences.Set("UpdateChartColorDataIndex", indexSource.IndexOf(i).ToString());
                    break;
                }
            }
            // The modal is closed without awaiting, so the method returns before the page is gone.
            currentPage.Navigation.PopModalAsync();
        }
    }

    /// <summary>
    /// Recolours by the stored mode, then saves and raises change events. Time-series and card
    /// modes change nothing but are still saved.
    /// </summary>
    public void UpdateChartColor(byte r, byte g, byte b, int dataIndex)
    {
        var chartType = GetCurrentChartType();

        if (chartType == "bar")
        {
            UpdateBarChartColor(r, g, b, dataIndex);
        }
        else if (chartType == "line")
        {
            UpdateLineChartColor(r, g, b, dataIndex);
        }
        else if (chartType == "pie")
        {
            UpdatePieChartColor(r, g, b, dataIndex);
        }

        PersistSeriesData();

        OnPropertyChanged(nameof(Series));
        OnPropertyChanged(nameof(PieSeries));
        OnPropertyChanged(nameof(XAxes));
        OnPropertyChanged(nameof(YAxes));
    }

    private void UpdateBarChartColor(byte r, byte g, byte b, int dataIndex)
    {
        // Removes the "UpdateChartColor" fallback key that ConfirmColorCommand has just written.
        // CurrentLineColorKey is kept.
        Preferences.Remove("UpdateChartColor");
        if (Appsetting.SeriesData == null || Appsetting.SeriesData.Count == 0)
        {
            return;
        }

        var sortedData = Appsetting.SeriesData
            .OrderBy(x => x.Value.GetValueOrDefault())
            .ToList();

        if (dataIndex < 0 || dataIndex >= sortedData.Count)
        {
            return;
        }

        // As in RemoveData, the index is a position in value-sorted order, and the entry is found
        // in SeriesData by Name and Value.
        var targetItem = sortedData[dataIndex];

        // 按排序后的条目定位
        var targetInSource = Appsetting.SeriesData.FirstOrDefault(x =>
            x.Name == targetItem.Name &&
            x.Value == targetItem.Value);

        if (targetInSource != null)
        {
            targetInSource.Paint = new SolidColorPaint(new SKColor(r, g, b));
        }

        _data = new ObservableCollection<PilotInfo>(Appsetting.SeriesData);
        if (Series?.Count > 0)
        {
            Series[0].Values = SortData();
        }
    }

    /// <summary>
    /// The line has one colour, so dataIndex is ignored. Every item is repainted, the colour is
    /// stored under both keys and the series is rebuilt.
    /// </summary>
    public void UpdateLineChartColor(byte r, byte g, byte b, int dataIndex)
    {
        SKColor lineColor = new SKColor(r, g, b);
        // This format, "r%%g%%b", is the one GetCurrentLineColor splits on.
        Preferences.Set(CurrentLineColorKey, $"{r}%%{g}%%{b}");
        Preferences.Set("UpdateChartColor", $"{r}%%{g}%%{b}");

        if (Appsetting.SeriesData != null)
        {
            foreach (var item in Appsetting.SeriesData)
            {
                item.Paint = new SolidColorPaint(lineColor);
            }
        }

        SwitchToLine();
        PersistSeriesData();
    }

    /// <summary>
    /// The index is a SeriesData position, as in pie removal. The new paint is stored on the item,
    /// so the rebuild and later saves keep the colour.
    /// </summary>
    public void UpdatePieChartColor(byte r, byte g, byte b, int dataIndex)
    {
        if (Appsetting.SeriesData == null || dataIndex < 0 || dataIndex >= Appsetting.SeriesData.Count)
        {
            return;
        }

        Appsetting.SeriesData[dataIndex].Paint = new SolidColorPaint(new SKColor(r, g, b));
        _data = new ObservableCollection<PilotInfo>(Appsetting.SeriesData);
        RebuildPieSeries();

        // RebuildPieSeries has already used the new paint; setting Fill again on that slice gives
        // the same result.
        if (dataIndex >= 0 && dataIndex < PieSeries.Count && PieSeries[dataIndex] is PieSeries<double> pieSeries)
        {
            pieSeries.Fill = new SolidColorPaint(new SKColor(r, g, b));
        }
    }

    /// <summary>
    /// Acts only on the bar layout: the data labels of the row series and a rebuilt Y axis. Bar
    /// playback calls it on every step, so each step replaces YAxes with a new axis.
    /// </summary>
    public void SetChartFontColor(string colorValue)
    {
        var textColor = ParseChartColor(colorValue);

        if (Series != null && Series.Count > 0 && Series[0] is CustomPilotRowSeries customPilotRowSeries)
        {
            customPilotRowSeries.DataLabelsPaint = new SolidColorPaint
            {
                Color = textColor,
                SKTypeface = SKFontManager.Default.MatchCharacter('汉')
            };
        }

        if (YAxes != null && YAxes.Count > 0)
        {
            // The current labels are carried over so the new axis still names the visible bars.
            var labels = YAxes[0].Labels;
            YAxes = new ObservableCollection<Axis>
            {
                new Axis
                {
                    ShowSeparatorLines = false,
                    Position = AxisPosition.Start,
                    IsVisible = true,
                    TextSize = 12,
                    Labels = labels,
                    LabelsPaint = new SolidColorPaint
                    {
                        Color = textColor,
                        SKTypeface = SKFontManager.Default.MatchCharacter('汉')
                    },
                    MinStep = 30
                }
            };
        }

        OnPropertyChanged(nameof(Series));
        OnPropertyChanged(nameof(YAxes));
    }

    /// <summary>
    /// Applies one text colour across modes. Bar gets coloured data labels and a rebuilt Y axis,
    /// pie slices get coloured labels, and line mode rebuilds both hidden axes with the colour. The
    /// same paint object is shared by the bar labels, the pie labels and the bar Y axis.
    /// </summary>
    public void SetChartFontColorForAllChart(string colorValue)
    {
        var textColor = ParseChartColor(colorValue);
        var textPaint = new SolidColorPaint
        {
            Color = textColor,
            SKTypeface = SKFontManager.Default.MatchCharacter('汉')
        };

        if (Series != null && Series.Count > 0)
        {
            if (Series[0] is CustomPilotRowSeries customPilotRowSeries)
            {
                customPilotRowSeries.DataLabelsPaint = textPaint;
            }
            else if (Series[0] is LineSeries<PilotInfo> lineSeries)
            {
                // Line data labels are always set to black, whatever colourValue says.
                lineSeries.DataLabelsPaint = new SolidColorPaint
                {
                    Color = SKColors.Black,
                    SKTypeface = SKFontManager.Default.MatchCharacter('汉')
                };
            }
        }

        if (PieSeries != null)
        {
            foreach (var pieSeries in PieSeries.OfType<PieSeries<double>>())
            {
                pieSeries.DataLabelsPaint = textPaint;
            }
        }

        // The bar Y axis keeps its current labels and only swaps their paint.
        if (Series?.Count > 0 && Series[0] is CustomPilotRowSeries)
        {
            var labels = YAxes?.FirstOrDefault()?.Labels;
            YAxes = new ObservableCollection<Axis>
            {
                new Axis
                {
                    ShowSeparatorLines = false,
                    Position = AxisPosition.Start,
                    IsVisible = true,
                    TextSize = 12,
                    Labels = labels,
                    LabelsPaint = textPaint,
                    MinStep = 30,
                    ForceStepToMin = true
                }
            };
        }
        else if (Series?.Count > 0 && Series[0] is LineSeries<PilotInfo>)
        {
            // The line axes are rebuilt from the current _data count and values, so their limits
            // match the points on screen.
            XAxes = new ObservableCollection<Axis>
            {
                BuildLineXAxisForDisplay(_data?.Count ?? 0, textColor)
            };

            YAxes = new ObservableCollection<Axis>
            {
                BuildLineYAxisForDisplay(_data, textColor)
            };
        }

        OnPropertyChanged(nameof(Series));
        OnPropertyChanged(nameof(PieSeries));
        OnPropertyChanged(nameof(XAxes));
        OnPropertyChanged(nameof(YAxes));
    }

    /// <summary>
    /// Sets the first series' data labels back to black with the CJK typeface, whatever the chart
    /// type.
    /// </summary>
    public void SeriesTextColor()
    {
        if (Series != null && Series.Count > 0)
        {
            Series[0].DataLabelsPaint = new SolidColorPaint
            {
                Color = SKColors.Black,
                SKTypeface = SKFontManager.Default.MatchCharacter('汉')
            };
        }
    }

    public void SetVideoUrl(string videoUrl)
    {
        _VideoUrl = videoUrl;
    }

    /// <summary>
    /// Text starting with "#" is parsed as a hex colour, "黑" gives black, and any other text gives
    /// white. colorText must not be null.
    /// </summary>
    public void SetMainTitleColor(string colorText)
    {
        MainTitleColor = colorText.StartsWith("#") ? Microsoft.Maui.Graphics.Color.FromArgb(colorText) : colorText == "黑" ? Microsoft.Maui.Graphics.Color.Parse("#000000") : Microsoft.Maui.Graphics.Color.Parse("#ffffff");
    }

    public void SetSub_1_TitleColor(string colorText)
    {
        Sub_1_TitleColor = colorText.StartsWith("#") ? Microsoft.Maui.Graphics.Color.FromArgb(colorText) : colorText == "黑" ? Microsoft.Maui.Graphics.Color.Parse("#000000") : Microsoft.Maui.Graphics.Color.Parse("#ffffff");
    }

    public void SetSub_2_TitleColor(string colorText)
    {
        Sub_2_TitleColor = colorText.StartsWith("#") ? Microsoft.Maui.Graphics.Color.FromArgb(colorText) : colorText == "黑" ? Microsoft.Maui.Graphics.Color.Parse("#000000") : Microsoft.Maui.Graphics.Color.Parse("#ffffff");
    }

    public void SetPhotoUrl(string photoPath)
    {
        PhotoPath = photoPath;
    }

    /// <summary>
    /// Defaults to a white colour background. Any type other than "color" treats the stored value
    /// as an image file path. The BackgroundImage getter still gives priority to the
    /// "TakePhotoBackgroundPath" preference.
    /// </summary>
    public void LoadBackgroundSetting()
    {
        var backgroundType = Preferences.Get("BackgroundType", "color");
        var backgroundValue = Preferences.Get("BackgroundValue", "#FFFFFF");

        if (backgroundType == "color")
        {
            BackgroundColor = Microsoft.Maui.Graphics.Color.Parse(backgroundValue);
            HasBackgroundImage = false;
        }
        else
        {
            BackgroundImage = ImageSource.FromFile(backgroundValue);
            HasBackgroundImage = true;
        }
    }

    /// <summary>
    /// Shows the picture of the first item whose name matches exactly. A null or empty picture is
    /// assigned as well, which clears the previous picture.
    /// </summary>
    private void UpdateVideoPictureByItemName(string itemName)
    {
        if (string.IsNullOrWhiteSpace(itemName) || Appsetting.SeriesData == null || Appsetting.SeriesData.Count == 0)
        {
            return;
        }

        foreach (var configuredItem in Appsetting.SeriesData)
        {
            if (configuredItem.Name == itemName)
            {
                VideoPicture = configuredItem._VideoPicture;
                break;
            }
        }
    }

    /// <summary>
    /// Keeps the six largest values inserted so far, in ascending order. For example, if the
    /// inserted values are 5, 40, 10, 30, 20, 50 and 15, the window is 10, 15, 20, 30, 40, 50.
    /// </summary>
    private ObservableCollection<PilotInfo> BuildBarVisibleWindow(ObservableCollection<PilotInfo> currentInsertedData)
    {
        if (currentInsertedData == null || currentInsertedData.Count == 0)
        {
            return new ObservableCollection<PilotInfo>();
        }

        return new ObservableCollection<PilotInfo>(
            currentInsertedData.OrderBy(x => x.Value.GetValueOrDefault()).TakeLast(MaxVisibleAnimatedItems));
    }

    /// <summary>
    /// Reads the stored mode directly. "year_line" gets no playback, and "race", "year_pie",
    /// "card_scroll" and unknown ids fall through to bar playback. Any exception is swallowed.
    /// </summary>
    public void StartCurrentChartAnimation()
    {
        try
        {
            IsAnimationsDisabled = false;
            _isAnimationCancelled = false;

            string chartType = Preferences.Get("SwitchChartTypeVal", "bar");
            if (chartType == "bar")
            {
                StartBarAnimation();
            }
            else if (chartType == "line")
            {
                StartLineAnimation();
            }
            else if (chartType == "pie")
            {
                StartPieAnimation();
            }
            else if (chartType == "year_line")
            {
                // 跨年份折线：这里不启动动画。
            }
            else
            {
                StartBarAnimation();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Plays the bar chart on the main thread. It empties the series, then adds items from smallest
    /// to largest, each after a delay, and shows only the top-six window with matching labels and
    /// picture.
    /// </summary>
    public void StartBarAnimation()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                if (Series?.Count > 0 && Series[0] is CustomPilotRowSeries customSeries)
                {
                    customSeries.Values = new ObservableCollection<PilotInfo>();
                }

                var insertedData = new ObservableCollection<PilotInfo>();
                // _data becomes the shared collection itself for the rest of playback.
                _data = Appsetting.SeriesData ?? new ObservableCollection<PilotInfo>();
                var sortedDataForInsertion = SortData().ToList();

                // The budget is at least 5000 ms, split evenly across the items. With a 12000 ms
                // budget and 8 items, each waits 1500 ms, and with a grow ratio of 0.8 each bar
                // animates for 1200 ms.
                int totalItems = sortedDataForInsertion.Count;
                int totalAnimationDuration = Math.Max(5000, Appsetting.ChartAnimationBudgetMs);
                // With no items the delay falls back to 1000 ms, but the loop does not run.
                int delayPerItem = totalItems > 0 ? totalAnimationDuration / totalItems : 1000;
                int animationDuration = (int)(delayPerItem * Appsetting.ChartGrowDurationRatio);

                for (int i = 0; i < totalItems; i++)
                {
                    // Checked both before and after the delay, so a stop during the wait skips the
                    // insert.
                    if (_isAnimationCancelled) break;

                    var item = sortedDataForInsertion[i];

                    if (i > 0)
                    {
                        await Task.Delay(delayPerItem);
                    }
                    else
                    {
                        await Task.Delay(Appsetting.FirstItemDelayMs);
                    }

                    if (_isAnimationCancelled) break;

                    insertedData.Add(item);
                    var visibleWindow = BuildBarVisibleWindow(insertedData);

                    // Raised before the chart updates, with the per-item delay so listeners can
                    // time their effects.
                    OnBarItemInserted?.Invoke(item, i, delayPerItem);

                    if (Series?.Count > 0)
                    {
                        if (Series[0] is CustomPilotRowSeries pilotRowSeries)
                        {
                            pilotRowSeries.EasingFunction = LiveChartsCore.EasingFunctions.CubicOut;
                            pilotRowSeries.AnimationsSpeed = TimeSpan.FromMilliseconds(animationDuration);

                            // This call replaces YAxes with a new axis, so the label and speed
                            // update below acts on that new axis.
                            SetChartFontColor(Preferences.Get("SetChartFontColor", "#000000"));

                            pilotRowSeries.Values = visibleWindow;

                            UpdateVideoPictureByItemName(item.Name);
                        }
                    }

                    if (YAxes != null && YAxes.Count > 0)
                    {
                        // The labels come from the same window as the bars, so names stay aligned.
                        // The axis moves at half the bar growth time.
                        YAxes[0].Labels = visibleWindow
                            .Select(x => FormatChartLabelToTwoLines(x.Name, 10))
                            .ToList();
                        YAxes[0].AnimationsSpeed = TimeSpan.FromMilliseconds(animationDuration / 2);
                    }
                }
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Reads "r%%g%%b" from CurrentLineColorKey, falling back to "UpdateChartColor". For example,
    /// "255%%0%%0" gives pure red. A wrong part count or a part outside 0 to 255 falls back to the
    /// default colour.
    /// </summary>
    private SKColor GetCurrentLineColor()
    {
        string colorValue = Preferences.Get(CurrentLineColorKey, null) ?? Preferences.Get("UpdateChartColor", null);
        if (!string.IsNullOrWhiteSpace(colorValue))
        {
            try
            {
                string[] bits = colorValue.Split("%%");
                if (bits.Length == 3)
                {
                    return new SKColor(byte.Parse(bits[0]), byte.Parse(bits[1]), byte.Parse(bits[2]));
                }
            }
            catch
            {
                // 忽略颜色解析异常
            }
        }

        return SKColor.Parse("#5698C3");
    }

    private Axis BuildLineXAxisForDisplay(int itemCount, SKColor? textColor = null)
    {
        // The axis is hidden, and its limits pad each end of the indices 0 to n-1 by 0.6. Four
        // items give -0.6 to 3.6. Zero items give -0.6 to 5.6, room for six slots.
        return new Axis
        {
            IsVisible = false,
            ShowSeparatorLines = false,
            SeparatorsPaint = null,
            MinStep = 1,
            ForceStepToMin = true,
            LabelsRotation = 0,
            TextSize = 11,
            Position = AxisPosition.Start,
            Labels = null,
            MinLimit = -0.6,
            MaxLimit = itemCount <= 0 ? 5.6 : itemCount - 1 + 0.6,
            LabelsPaint = new SolidColorPaint
            {
                Color = textColor ?? SKColors.Black,
                SKTypeface = SKFontManager.Default.MatchCharacter('汉')
            }
        };
    }

    /// <summary>
    /// Null items and null values are skipped. With no values the range is 0 to 100.
    /// </summary>
    private Axis BuildLineYAxisForDisplay(IEnumerable<PilotInfo> data, SKColor? textColor = null)
    {
        var values = (data ?? Enumerable.Empty<PilotInfo>())
            .Where(x => x != null && x.Value.HasValue)
            .Select(x => x.Value!.Value)
            .ToList() ?? new List<double>();

        double min = 0;
        double max = 100;

        // For values 10 to 60 the range is 50, so the axis runs from -1 to 84. The extra room
        // above leaves space for the two-line labels.
        if (values.Count > 0)
        {
            min = values.Min();
            max = values.Max();

            // Identical values are widened by 1 each way, so the axis never gets a zero range.
            if (Math.Abs(max - min) < 0.0001)
            {
                min -= 1;
                max += 1;
            }
            else
            {
                // 下方放宽 22%，上方放宽 48%
                double rng = max - min;
                min -= rng * 0.22;
                max += rng * 0.48;
            }
        }

        return new Axis
        {
            IsVisible = false,
            ShowSeparatorLines = false,
            SeparatorsPaint = null,
            MinLimit = min,
            MaxLimit = max,
            LabelsPaint = new SolidColorPaint
            {
                Color = textColor ?? SKColors.Black,
                SKTypeface = SKFontManager.Default.MatchCharacter('汉')
            }
        };
    }

    /// <summary>
    /// Every point, its marker and its outline use one colour, with straight segments and no fill.
    /// Animation is fixed at 350 ms with CubicOut, whatever IsAnimationsDisabled says.
    /// </summary>
    private LineSeries<PilotInfo> CreateLineSeries(ObservableCollection<PilotInfo> values, SKColor? overrideColor = null)
    {
        SKColor lineColor = overrideColor ?? GetCurrentLineColor();
        return new LineSeries<PilotInfo>
        {
            Values = values,
            Fill = null,
            Stroke = new SolidColorPaint
            {
                Color = lineColor,
                StrokeThickness = 3
            },
            GeometrySize = 18,
            GeometryFill = new SolidColorPaint
            {
                Color = lineColor
            },
            GeometryStroke = new SolidColorPaint
            {
                Color = lineColor,
                StrokeThickness = 2
            },
            LineSmoothness = 0,
            DataLabelsPaint = new SolidColorPaint
            {
                Color = SKColors.Black,
                SKTypeface = SKFontManager.Default.MatchCharacter('汉')
            },
            DataLabelsSize = 13,
            DataLabelsPosition = DataLabelsPosition.Right,
            DataLabelsFormatter = point =>
            {
                try
                {
                    if (values == null || values.Count == 0) return string.Empty;
                    // The label is found by rounding the point's X coordinate to an index in the
                    // values collection that was passed in, so labels follow that collection even
                    // after it is replaced. An index outside the range gives an empty label.
                    var pointIndex = (int)Math.Round(point.Coordinate.SecondaryValue);
                    if (pointIndex < 0 || pointIndex >= values.Count) return string.Empty;
                    return FormatLinePointLabel(values[pointIndex]);
                }
                catch
                {
                    return string.Empty;
                }
            },
            AnimationsSpeed = TimeSpan.FromMilliseconds(350),
            EasingFunction = LiveChartsCore.EasingFunctions.CubicOut
        };
    }

    /// <summary>
    /// The label is the name, shaped to 8 characters per line, followed on the next line by the
    /// scaled value.
    /// </summary>
    private string FormatLinePointLabel(PilotInfo pilotInfo)
    {
        if (pilotInfo == null)
        {
            return string.Empty;
        }

        return $"{FormatChartLabelToTwoLines(pilotInfo.Name ?? string.Empty, 8)}\n{FormatChartValue(pilotInfo.Value.GetValueOrDefault())}";
    }

    /// <summary>
    /// Plays the line chart on the main thread. Points are added in entered order to a window that
    /// never holds more than six, and the Y axis is re-fitted on each step. At the end the chart is
    /// rebuilt from the last six source items.
    /// </summary>
    public void StartLineAnimation()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                // A snapshot of SeriesData is taken, so edits made during playback do not change
                // the order being played.
                var sourceData = Appsetting.SeriesData?.ToList() ?? new List<PilotInfo>();
                if (sourceData.Count == 0)
                {
                    return;
                }

                var lineColor = GetCurrentLineColor();
                var visibleWindow = new ObservableCollection<PilotInfo>();
                // During playback _data is the same collection as the visible window.
                _data = visibleWindow;
                _lineAnimationVisibleCount = 0;

                var lineSeries = CreateLineSeries(visibleWindow, lineColor);
                lineSeries.AnimationsSpeed = TimeSpan.FromMilliseconds(350);
                lineSeries.EasingFunction = LiveChartsCore.EasingFunctions.CubicOut;
                Series = new ObservableCollection<ISeries>
                {
                    lineSeries
                };

                XAxes = new ObservableCollection<Axis>
                {
                    BuildLineXAxisForDisplay(MaxVisibleAnimatedItems)
                };

                YAxes = new ObservableCollection<Axis>
                {
                    BuildLineYAxisForDisplay(visibleWindow)
                };

                OnPropertyChanged(nameof(Series));
                OnPropertyChanged(nameof(XAxes));
                OnPropertyChanged(nameof(YAxes));

                int totalItems = sourceData.Count;
                // The delay is the budget divided by the item count, and the animation is that
                // minus 50 ms, held between 250 and 1200. With a 9000 ms budget and 12 items, the
                // delay is 750 ms and the animation 700 ms. With 30 items over 3000 ms, the
                // animation rises to 250 ms.
                int delayPerItem = totalItems > 0 ? Appsetting.LinePieAnimationBudgetMs / totalItems : 1000;
                int animationDuration = Math.Min(1200, Math.Max(250, delayPerItem - 50));

                for (int i = 0; i < totalItems; i++)
                {
                    // The first point waits FirstItemDelayMs and every later point waits the
                    // per-item delay. Cancellation is checked only after the wait.
                    await Task.Delay(i == 0 ? Appsetting.FirstItemDelayMs : delayPerItem);
                    if (_isAnimationCancelled)
                    {
                        break;
                    }

                    var source = sourceData[i];
                    var pointData = new PilotInfo(
                        source.Name,
                        source.Value.GetValueOrDefault(),
                        new SolidColorPaint(lineColor),
                        null,
                        source.VoicePath)
                    {
                        _VideoPicture = source._VideoPicture
                    };

                    // The oldest points are dropped, so the window slides and holds at most six
                    // points.
                    while (visibleWindow.Count >= MaxVisibleAnimatedItems)
                    {
                        visibleWindow.RemoveAt(0);
                    }

                    visibleWindow.Add(pointData);
                    _lineAnimationVisibleCount = visibleWindow.Count;

                    if (Series != null && Series.Count > 0)
                    {
                        if (Series[0] is LineSeries<PilotInfo> existingSeries)
                        {
                            existingSeries.Values = visibleWindow;
                            existingSeries.AnimationsSpeed = TimeSpan.FromMilliseconds(animationDuration);
                            existingSeries.EasingFunction = LiveChartsCore.EasingFunctions.CubicOut;
                        }
                    }

                    YAxes = new ObservableCollection<Axis>
                    {
                        BuildLineYAxisForDisplay(visibleWindow)
                    };

                    UpdateVideoPictureByItemName(source.Name);

                    OnPropertyChanged(nameof(Series));
                    OnPropertyChanged(nameof(YAxes));
                }

                // The final state is always the last six source items, including after a cancelled
                // loop.
                var finalVisibleData = sourceData
                    .Skip(Math.Max(0, sourceData.Count - MaxVisibleAnimatedItems))
                    .ToList();

                _data = new ObservableCollection<PilotInfo>();
                foreach (var item in finalVisibleData)
                {
                    var step = new PilotInfo(
                        item.Name,
                        item.Value.GetValueOrDefault(),
                        new SolidColorPaint(lineColor),
                        null,
                        item.VoicePath)
                    {
                        _VideoPicture = item._VideoPicture
                    };
                    _data.Add(step);
                }
                _lineAnimationVisibleCount = _data.Count;

                Series = new ObservableCollection<ISeries>
                {
                    CreateLineSeries(_data, lineColor)
                };

                XAxes = new ObservableCollection<Axis>
                {
                    BuildLineXAxisForDisplay(MaxVisibleAnimatedItems)
                };

                YAxes = new ObservableCollection<Axis>
                {
                    BuildLineYAxisForDisplay(_data)
                };

                OnPropertyChanged(nameof(Series));
                OnPropertyChanged(nameof(XAxes));
                OnPropertyChanged(nameof(YAxes));
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Plays the pie chart on the main thread. Items are added one at a time, and all slices are
    /// rebuilt on each step. At the end, the items that were added replace SeriesData and are
    /// saved.
    /// </summary>
    public void StartPieAnimation()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                IsCartesianVisible = false;
                IsPieVisible = true;

                // A snapshot of the shared data is taken before _data is replaced, so the source
                // list stays fixed for the loop.
                var sourceData = Appsetting.SeriesData?.ToList() ?? new List<PilotInfo>();
                if (sourceData.Count == 0)
                {
                    return;
                }

                // A new collection is assigned so the view binds to it. Later steps clear and
                // refill it in place.
                PieSeries = new ObservableCollection<ISeries>();
                _data = new ObservableCollection<PilotInfo>();

                int totalItems = sourceData.Count;
                int totalAnimationDuration = Appsetting.LinePieAnimationBudgetMs;
                // The budget is split evenly, and the growth time is the delay times
                // ChartGrowDurationRatio, the same formula the bar chart uses.
                int delayPerItem = totalItems > 0 ? totalAnimationDuration / totalItems : 1000;
                int animationDuration = (int)(delayPerItem * Appsetting.ChartGrowDurationRatio);

                for (int i = 0; i < totalItems; i++)
                {
                    if (i > 0)
                    {
                        await Task.Delay(delayPerItem);
                    }
                    else
                    {
                        await Task.Delay(Appsetting.FirstItemDelayMs);
                    }
                    if (_isAnimationCancelled)
                    {
                        break;
                    }

                    var item = sourceData[i];
                    OnBarItemInserted?.Invoke(item, i, delayPerItem);
                    _data.Add(item);

                    // Every step redraws every slice, so the earlier slices resize as new ones
                    // join.
                    PieSeries.Clear();
                    for (int p = 0; p < _data.Count; p++)
                    {
                        var pieItem = _data[p];
                        // As in RebuildPieSeries, an item's own paint wins over the palette colour
                        // for its position. These labels show "name: value" with two decimals.
                        var pieColor = pieItem.Paint != null ? pieItem.Paint.Color : GetPieColorByIndex(p);
                        PieSeries.Add(new PieSeries<double>
                        {
                            Values = new List<double> { pieItem.Value.GetValueOrDefault() },
                            Name = pieItem.Name,
                            DataLabelsSize = 14,
                            DataLabelsPosition = PolarLabelsPosition.Middle,
                            DataLabelsFormatter = p => $"{pieItem.Name}: {p.Coordinate.PrimaryValue:N2}",
                            DataLabelsPaint = new SolidColorPaint(SKColors.Black)
                            {
                                SKTypeface = SKFontManager.Default.MatchCharacter('汉')
                            },
                            Fill = new SolidColorPaint(pieColor),
                            Stroke = new SolidColorPaint(new SKColor(255, 255, 255, 180), 2),
                            AnimationsSpeed = TimeSpan.FromMilliseconds(animationDuration)
                        });
                    }
                    UpdateVideoPictureByItemName(item.Name);

                    OnPropertyChanged(nameof(PieSeries));
                }

                // The shared data becomes _data, which holds only the items that were added.
                Appsetting.SeriesData = _data;
                PersistSeriesData();
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Each read of a command property creates a new Command. The generation guard here turns the
    /// action into a toast while a video is being made.
    /// </summary>
    public ICommand InsertCardCommand => new Microsoft.Maui.Controls.Command(async () =>
    {
        if (isVideoUpload)
        {
            await ShowGeneratingToastAsync();
            return;
        }

        await GetCurrentPage().Navigation.PushModalAsync(new InsertCardPopupDialog());
    });

    public ICommand EditCardsCommand => new Microsoft.Maui.Controls.Command(async () =>
    {
        if (isVideoUpload)
        {
            await ShowGeneratingToastAsync();
            return;
        }

        if (!CreationCardStore.HasCards)
        {
            // 没有卡片时，提示用户先插入或生成卡片
            await GetCurrentPage().DisplayAlert("提示",
                "还没有卡片可编辑，请先「插入卡片」或在 AI数据 页让 AI 生成", "确定");
            return;
        }

        await GetCurrentPage().Navigation.PushModalAsync(new CardListEditorPopup());
    });

    public ICommand OpenSelectChartsPopupCommand => new Microsoft.Maui.Controls.Command(async (x) =>
    {
        await GetCurrentPage().Navigation.PushModalAsync(new SelectChartsPopup());
    });

    /// <summary>
    /// Applies the slider colour to the item whose index SetColorSliderVal stored, then closes the
    /// modal. Both line-colour keys are written before the update.
    /// </summary>
    public ICommand ConfirmColorCommand => new Microsoft.Maui.Controls.Command(async () =>
    {
        try
        {
            // The cast to byte drops any fractional part of the slider values.
            byte r = (byte)SetRedColorVal;
            byte g = (byte)SetGreenColorVal;
            byte b = (byte)SetBlueColorVal;
            // A missing or unparsable index leaves -1. The bar and pie paths then ignore it, and
            // the line path does not use the index.
            int.TryParse(Preferences.Get("UpdateChartColorDataIndex", "-1"), out int dataIndex);

            Preferences.Set(CurrentLineColorKey, $"{r}%%{g}%%{b}");
            Preferences.Set("UpdateChartColor", $"{r}%%{g}%%{b}");
            UpdateChartColor(r, g, b, dataIndex);
            await GetCurrentPage().Navigation.PopModalAsync();
        }
        catch (Exception)
        {
        }
    });

    /// <summary>
    /// Opens manual data entry while no video is being generated.
    /// </summary>
    public ICommand InputDataCommand => new Microsoft.Maui.Controls.Command(async () =>
    {
        if (isVideoUpload)
        {
            await ShowGeneratingToastAsync();
            return;
        }

        // Marks the next data as entered by hand, stored as the text of false.
        Preferences.Set("IsDatafromAI", false.ToString());
        await GetCurrentPage().Navigation.PushModalAsync(new PopupDialog());
    });

    /// <summary>
    /// Requires stored login info. Without it a dialog asks the user to log in; otherwise the JSON
    /// is deserialized and passed to the video settings popup.
    /// </summary>
    public ICommand SetVideoCommand => new Microsoft.Maui.Controls.Command(async (e) =>
    {
        if (isVideoUpload)
        {
            await ShowGeneratingToastAsync();
            return;
        }

        _userLoginInfoJson = Preferences.Get("UserLoginInfo", null);
        if (_userLoginInfoJson == null)
        {
            ShowDialog(GetCurrentPage(), "请先登录");
            return;
        }
        _userLoginInfo = JsonConvert.DeserializeObject<UserLoginInfo>(_userLoginInfoJson);
        await GetCurrentPage().Navigation.PushModalAsync(new SetVideoPopupDialog(_userLoginInfo));
    });


    public ICommand CloseUpdateChartPopupDialog => new Microsoft.Maui.Controls.Command(async () =>
        await Appsetting.CurrentPage.Navigation.PopModalAsync());

    public ICommand OpenSetTitleCommand => new Microsoft.Maui.Controls.Command(async () =>
    {
        // The loading message goes out first, and a 100 ms wait gives it time to render before the
        // modal is pushed. The hide message is sent only when opening fails.
        try
        {
            // 发送加载状态消息
            WeakReferenceMessenger.Default.Send<object, string>(this, "ShowLoadingState");

            // 添加短暂延迟，让加载动画有时间显示
            await Task.Delay(100);

            // 打开设置弹窗
            if (Microsoft.Maui.Controls.Application.Current?.MainPage != null)
            {
                await Microsoft.Maui.Controls.Application.Current.MainPage.Navigation
                    .PushModalAsync(new SetVideoTitlePopup());
            }
        }
        catch (Exception ex)
        {
            // 确保隐藏加载状态
            WeakReferenceMessenger.Default.Send<object, string>(this, "HideLoadingState");

            if (Microsoft.Maui.Controls.Application.Current?.MainPage != null)
            {
                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("错误",
                    $"打开设置失败: {ex.Message}", "确定");
            }
        }
    });

    public ICommand OpenBackgroundSelectionCommand => new Microsoft.Maui.Controls.Command(async () =>
    {
        if (isVideoUpload)
        {
            await ShowGeneratingToastAsync();
            return;
        }

        await GetCurrentPage().Navigation.PushModalAsync(new BackgroundSelectionPopup());
    });
    public ICommand OpenAICommand => new Microsoft.Maui.Controls.Command(async (x) =>
    {
        // 直接导航到完整AI聊天页面
        await Microsoft.Maui.Controls.Application.Current.MainPage.Navigation.PushAsync(new AIChatPage());
    });

    /// <summary>
    /// Builds the confirmation text from the current time-series dataset and the card count, and
    /// clears only after the user confirms. Exceptions are swallowed.
    /// </summary>
    public ICommand ClearAllSeriesCommand => new Microsoft.Maui.Controls.Command(async () =>
    {
        try
        {
            if (isVideoUpload)
            {
                await ShowGeneratingToastAsync();
                return;
            }

            var currentDataset = PelbeTro.Service.TimeSeries.TimeSeriesStore.GetCurrentDataset();
            bool hasCurrentDataset = currentDataset != null;
            bool hasCards = CreationCardStore.HasCards;

            // The dataset's title is read only when hasCurrentDataset is true, which the
            // null-forgiving operator relies on.
            string extra = hasCurrentDataset
                ? $"将清空：图表数据、当前跨年份数据集「{currentDataset!.DisplayTitle}」，以及标题 / 单位 / 数据源设置。\n\n其他已保存的跨年份数据集不受影响（可在「跨年份」页里单独删除）。"
                : "将清空：图表数据，以及标题 / 单位 / 数据源设置。";

            if (hasCards)
            {
                extra += $"\n\n同时清空：全部创作卡片（{CreationCardStore.Cards.Count} 张）及卡片主题。";
            }

            bool confirm = await GetCurrentPage().DisplayAlert(
                "清空数据",
                extra + "\n\n确定继续吗？",
                "确定清空", "取消");

            if (!confirm)
            {
                return;
            }

            ClearPersistedSeriesData();

            PelbeTro.Core.DesktopUi.Toast("已清空当前数据与设置");
        }
        catch (Exception)
        {
        }
    });

    public ICommand OpenBackgroundEffectsCommand => new Microsoft.Maui.Controls.Command(async (x) =>
    await Microsoft.Maui.Controls.Application.Current.MainPage.Navigation.PushModalAsync(new BackgroundEffects()));

    public ICommand GoUploadContentPageCommand => new Microsoft.Maui.Controls.Command((x) =>
        Microsoft.Maui.Controls.Application.Current.MainPage.Navigation.PushAsync(new UploadContentPage()));

    public ICommand GoIntroductionPageCommand => new Microsoft.Maui.Controls.Command((x) =>
        Microsoft.Maui.Controls.Application.Current.MainPage.Navigation.PushAsync(new IntroductionPage()));

    public ICommand OpenMusicCommand => new Microsoft.Maui.Controls.Command(async () =>
    {
        if (isVideoUpload)
        {
            PelbeTro.Core.DesktopUi.Toast("视频正在生成中");
            return;
        }

        try
        {
            if (MusicService == null)
            {
                await GetCurrentPage().DisplayAlert("提示", "音乐服务不可用", "确定");
                return;
            }
            await GetCurrentPage().Navigation.PushModalAsync(new MusicSelectPopup(MusicService));
        }
        catch (Exception ex)
        {
            await GetCurrentPage().DisplayAlert("错误", $"打开音乐选择失败：{ex.Message}", "确定");
        }
    });

    /// <summary>
    /// The stored mode id, defaulting to "bar" when the key is missing.
    /// </summary>
    private string GetCurrentChartType()
    {
        return Preferences.Get("SwitchChartTypeVal", "bar");
    }

    /// <summary>
    /// Returns the registered current page. When none is registered, a blank Page is created and
    /// stored, so later calls reuse it.
    /// </summary>
    private Microsoft.Maui.Controls.Page GetCurrentPage()
    {
        if (Appsetting.CurrentPage is Microsoft.Maui.Controls.Page page)
        {
            return page;
        }

        var fallbackPage = new Microsoft.Maui.Controls.Page();
        Appsetting.CurrentPage = fallbackPage;
        return fallbackPage;
    }
    /// <summary>
    /// Wraps the synchronous toast in a Task so the commands can await it the same way on every
    /// path.
    /// </summary>
    private async Task ShowGeneratingToastAsync()
    {
        PelbeTro.Core.DesktopUi.Toast("视频正在生成中");
        await Task.CompletedTask;
    }
    /// <summary>
    /// Moves the alert to the main thread and does not wait for it to close.
    /// </summary>
    public void ShowDialog(Microsoft.Maui.Controls.Page page, string message)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            page.DisplayAlert("提示", message, "OK");
        });
    }

    /// <summary>
    /// "黑" and "白" map to black and white, text starting with "#" goes to SKColor.Parse, and
    /// anything else, including null, gives black.
    /// </summary>
    private SKColor ParseChartColor(string colorValue)
    {
        return colorValue switch
        {
            "黑" => SKColors.Black,
            "白" => SKColors.White,
            _ => !string.IsNullOrWhiteSpace(colorValue) && colorValue.StartsWith("#")
                ? SKColor.Parse(colorValue)
                : SKColors.Black
        };
    }

    /// <summary>
    /// Saves SeriesData as it stands, creating an empty list first when it is null. Save failures
    /// are swallowed.
    /// </summary>
    private void PersistSeriesData()
    {
        try
        {
            if (Appsetting.SeriesData == null)
            {
                Appsetting.SeriesData = new ObservableCollection<PilotInfo>();
            }

            LocalChartDataStore.Save(Appsetting.SeriesData);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Twelve fallback slice colours, used in order for items without their own paint.
    /// </summary>
    private readonly SKColor[] _piePalette = {
        SKColor.Parse("#5698C3"),
        SKColor.Parse("#9A6F8A"),
        SKColor.Parse("#C18A52"),
        SKColor.Parse("#728B95"),
        SKColor.Parse("#7F9882"),
        SKColor.Parse("#B3646A"),
        SKColor.Parse("#8A7693"),
        SKColor.Parse("#A0859C"),
        SKColor.Parse("#C08A7A"),
        SKColor.Parse("#7E8E86"),
        SKColor.Parse("#A09B78"),
        SKColor.Parse("#8A96A2")
    };

    /// <summary>
    /// The index wraps around the palette, and a negative index is treated as 0. Index 13 gives the
    /// second colour.
    /// </summary>
    private SKColor GetPieColorByIndex(int index)
    {
        return _piePalette[(index < 0 ? 0 : index) % _piePalette.Length];
    }
}
