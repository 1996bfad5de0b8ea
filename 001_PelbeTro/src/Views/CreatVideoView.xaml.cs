/*
 * Runs the data-video page: the user picks a chart type, edits data, watches a live preview and
 * then generates, saves, covers and publishes a video in one click. Most state lives outside the
 * view, in Appsetting, TimeSeriesStore and Preferences keys. The view re-reads it when the page
 * appears, on NotifyCreationChanged and on the "ChartDataCleared" message, and then calls
 * MarkSceneDirty. A 33 ms DispatcherTimer starts BuildSceneAsync whenever the scene is dirty and
 * advances a frame index, which PreviewCanvas_PaintSurface draws through SkiaVideoFrameComposer.
 * Generate_Click runs its checks, pre-synthesises voice clips and calls the generate service. It
 * then passes the file to UploadVideoWithCoverAsync, which crops a cover around the title band
 * recorded during rendering, uploads both files and publishes. An interlocked flag plus a
 * CancellationTokenSource keep generation to one run at a time and let the cancel button stop it.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Storage;
using PelbeTro.Core;
using PelbeTro.Helpers;
using PelbeTro.Models;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Pages;
using PelbeTro.Rendering;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.MusicService;
using PelbeTro.Service.TimeSeries;
using PelbeTro.Service.VideoRender;
using PelbeTro.Service;
using PelbeTro.Services;
using PelbeTro.ViewModels;
using PelbeTro.Views.Dialogs;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PelbeTro.Views
{
    /// <summary>
    /// 数据视频页：编辑数据 → 选图表 → 左侧实时预览 → 一键生成。
    /// </summary>
    public partial class CreatVideoView : UserControl, ISwitchablePage
    {
        /// <summary>
        /// The view model is both the DataContext and the object handed to VideoSceneFactory and
        /// the generate service, so the preview and the final render read the same titles and
        /// selections.
        /// </summary>
        private readonly CreatVideoViewModel _vm = new();
        private readonly DesktopGenerateVideoService _generateService = new();
        private readonly IUploadVideo _uploadService = new UploadVideo();

        /// <summary>
        /// Points at the instance that was loaded last, so the static NotifyCreationChanged can
        /// reach the live view; it is null while no view is loaded.
        /// </summary>
        private static CreatVideoView? _current;

        // ── 实时预览 ─────────────────────────────────────────
        private VideoScene? _scene;
        /// <summary>
        /// Created lazily on the first paint after a scene is accepted, and disposed and nulled
        /// whenever BuildSceneAsync swaps in a new scene, so it never draws a replaced scene.
        /// </summary>
        private SkiaVideoFrameComposer? _composer;
        private VideoRenderOptions? _options;
        /// <summary>
        /// Index of the frame being previewed; OnPreviewTick wraps it modulo TotalFrames and a new
        /// scene resets it to 0.
        /// </summary>
        private int _previewFrame;
        /// <summary>
        /// Bumped by every MarkSceneDirty; BuildSceneAsync snapshots it before awaiting and throws
        /// its result away if the value has moved on.
        /// </summary>
        private int _sceneRevision;
        private string? _buildError;
        /// <summary>
        /// Keeps a second build from starting while one is awaiting; _sceneDirty starts true so the
        /// first timer tick builds a scene.
        /// </summary>
        private bool _sceneBuilding;
        private bool _previewRunning = true;
        private bool _sceneDirty = true;
        private DispatcherTimer? _previewTimer;

        // ── 生成录制过程记录（用于封面智能裁切）──────────
        private double _recordedTitleCenterYRatio = 0.12;
        private double _recordedTitleHeightRatio = 0.08;

        // ── 生成状态 ─────────────────────────────────────────
        private CancellationTokenSource? _generationCts;
        /// <summary>
        /// Stored as an int so Interlocked can use it: 0 means idle, 1 means a generation is
        /// running.
        /// </summary>
        private int _isGenerating;
        private string? _producedVideoPath;

        /// <summary>
        /// Order matters here: the data context and saved series data are in place before the chips
        /// and summary are synced, and the timer starts last so the first build sees restored
        /// state.
        /// </summary>
        public CreatVideoView()
        {
            InitializeComponent();
            DataContext = _vm;

            _vm.MusicService = new MusicService();
            // PieSeries and the empty chart must exist before the restore and the chip switches.
            _vm.IniLiveCharts();
            // AI 已导入的本地数据
            _vm.TryRestoreLocalSeriesData();
            // 数据被清空时（例如成功抓到 AI 真数据），从持久化恢复图表类型选择
            WeakReferenceMessenger.Default.Register<CreatVideoView, string, string>(
                this, "ChartDataCleared", (recipient, _) =>
                    recipient.Dispatcher.BeginInvoke(() =>
                    {
                        // The message handler is queued on the dispatcher, so these UI updates run
                        // on the UI thread whichever thread sent the message.
                        recipient.SyncChartTypeChips();
                        recipient.UpdateCardToolsVisibility();
                        recipient.UpdateDataSummary();
                        recipient.MarkSceneDirty();
                    }));

            // Initial sync so the chips, card tools and summary show the persisted chart type and
            // data before the first preview frame.
            SyncChartTypeChips();
            UpdateCardToolsVisibility();
            UpdateDataSummary();

            // Render priority with a 33 ms interval gives about 30 ticks per second; each tick
            // both kicks off pending rebuilds and advances playback.
            _previewTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            _previewTimer.Tick += (_, _) => OnPreviewTick();
            _previewTimer.Start();
        }

        /// <summary>v1.1.3：每次切换到「数据视频」视图时调用（与安卓版OnAppearing一致）</summary>
        public void OnPageAppearing()
        {
            // MarkSceneDirty comes last so the rebuilt scene picks up the colours, background and
            // titles refreshed by the calls above it.
            SyncChartTypeChips();
            UpdateCardToolsVisibility();
            UpdateDataSummary();
            Views.Dialogs.SeriesColorMap.ApplyAll();   // v1.1.3
            // 新一轮创作开始：重放一次视频背景（新建/恢复草稿后背景也要跟着刷新）
            RefreshBackgroundFromPrefs();
            // 把之前填到AI卡片/数据页的视频信息带入确认区（安卓版这部分是跳页带过来的）
            SyncAiVideoInfoToConfirmSet();
            MarkSceneDirty();
        }

        /// <summary>新建/恢复草稿等场景：刷新图表类型选择与视频背景</summary>
        public static void NotifyCreationChanged()
        {
            // Does nothing while no view is loaded; otherwise it repeats the refresh steps of
            // OnPageAppearing on the live instance, apart from colours and AI titles.
            if (_current == null) return;
            _current.SyncChartTypeChips();
            _current.UpdateCardToolsVisibility();
            _current.UpdateDataSummary();
            _current.RefreshBackgroundFromPrefs();
            _current.MarkSceneDirty();
        }

        /// <summary>
        /// The title and video-settings dialogs save their titles in ConfirmVideoSet, while the
        /// preview and the render read the view model: their Save_Click hands the saved titles on
        /// here, and the dialog's Closed hook (NotifyCreationChanged) rebuilds the preview.
        /// </summary>
        public static void ApplySavedTitles(VideoSetModel model)
        {
            if (_current == null) return;
            _current._vm.MainTitle = model.MainTitle;
            _current._vm.SubTitle1 = model.SubTitle1;
            _current._vm.SubTitle2 = model.SubTitle2;
        }

        // 布局诊断：把预览区尺寸与位置写入 layout.log
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Records this as the current instance; the layout measurement is queued at Loaded
            // priority so actual sizes are final, and any failure writing the log is swallowed.
            _current = this;
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var ph = PreviewFrame.TranslatePoint(new Point(0, 0), this);
                    var st = PreviewStage.TranslatePoint(new Point(0, 0), this);
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelbeTro", "layout.log"),
                        $"[{DateTime.Now:HH:mm:ss}] root={ActualWidth:F0}x{ActualHeight:F0} stage={PreviewStage.ActualWidth:F0}@{st.X:F0},{st.Y:F0} phone={PreviewFrame.ActualWidth:F0}x{PreviewFrame.ActualHeight:F0}@{ph.X:F0},{ph.Y:F0}{Environment.NewLine}");
                }
                catch { }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void UserControl_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clears the static only if it still refers to this instance, so unloading an older
            // view cannot detach a newer one.
            if (_current == this) _current = null;
        }

        /// <summary>把AI卡片/AI数据页已填好的视频信息（日志上的"AI视频信息：AI提供"）合并进ConfirmVideoSet，并清掉对应的AI Preferences。</summary>
        private void SyncAiVideoInfoToConfirmSet()
        {
            try
            {
                // Reads the title and classification values left behind by the AI flow; SubTitle2
                // is passed through DataSourceSanitizer together with the main title before it is
                // used.
                var aiMain = Preferences.Get("AIMainTitle", null, null);
                var aiSub1 = Preferences.Get("AISubTitle1", null, null);
                var aiSub2 = DataSourceSanitizer.SanitizeDisplay(Preferences.Get("AISubTitle2", null, null), aiMain);
                var aiClassId = Preferences.Get("AIClassifyId", null, null);
                var aiClassTitle = Preferences.Get("AIClassifyTitle", null, null);

                // A classification title on its own does not count as AI input; at least one title
                // or the classification id must be non-blank.
                bool hasAi = !string.IsNullOrWhiteSpace(aiMain) || !string.IsNullOrWhiteSpace(aiSub1) || !string.IsNullOrWhiteSpace(aiSub2) || !string.IsNullOrWhiteSpace(aiClassId);

                var confirm = Preferences.Get("ConfirmVideoSet", null, null);
                // A missing ConfirmVideoSet, or JSON that deserializes to null, starts from a
                // fresh model; malformed JSON ends in the outer catch and only logs.
                var model = !string.IsNullOrWhiteSpace(confirm)
                    ? (Newtonsoft.Json.JsonConvert.DeserializeObject<VideoSetModel>(confirm) ?? new VideoSetModel())
                    : new VideoSetModel();

                bool rejectTitle = false;
                // For cross-year charts, AI titles must look related to the current dataset's
                // topic or display title; otherwise they are dropped and the AI keys are cleared
                // further down.
                if (hasAi && Appsetting.CurrentChartType is "race" or "year_line" or "year_pie")
                {
                    var ds = TimeSeriesStore.GetCurrentDataset();
                    if (ds != null && !TitleDataGuard.LooksRelatedToDataset($"{aiMain} {aiSub1}", ds.Topic, ds.DisplayTitle))
                    {
                        hasAi = false;
                        rejectTitle = true;
                    }
                }

                if (hasAi)
                {
                    // Only non-blank AI values overwrite, so a blank AI subtitle leaves both the
                    // saved model and the view model as they were.
                    if (!string.IsNullOrWhiteSpace(aiMain)) model.MainTitle = aiMain!;
                    if (!string.IsNullOrWhiteSpace(aiSub1)) model.SubTitle1 = aiSub1!;
                    if (!string.IsNullOrWhiteSpace(aiSub2)) model.SubTitle2 = aiSub2!;
                    // v1.1.3：同时写回VM字段——之后ConfirmVideoSet会被发布页内存里的model覆盖
                    if (!string.IsNullOrWhiteSpace(aiMain)) _vm.MainTitle = aiMain!;
                    if (!string.IsNullOrWhiteSpace(aiSub1)) _vm.SubTitle1 = aiSub1!;
                    if (!string.IsNullOrWhiteSpace(aiSub2)) _vm.SubTitle2 = aiSub2!;

                    // The id must parse as a positive long: "12" sets TypeId 12, SelectedClassify
                    // "12" and SelectVideoClassify, while "0" or non-numeric text leaves the
                    // classification untouched.
                    if (long.TryParse(aiClassId, out var classId) && classId > 0)
                    {
                        model.TypeId = classId;
                        model.SelectedClassify = classId.ToString();
                        var cm = new ClassifyModel { Id = classId, Title = aiClassTitle ?? string.Empty };
                        Preferences.Set("SelectVideoClassify", Newtonsoft.Json.JsonConvert.SerializeObject(cm), null);
                        if (_vm.SelectedClassify == null || _vm.SelectedClassify.Id != classId) _vm.SelectedClassify = cm;
                    }

                    // Saves the merged model and then deletes the AI keys, so each AI import is
                    // merged only once and is not applied again on the next appearance.
                    Preferences.Set("ConfirmVideoSet", Newtonsoft.Json.JsonConvert.SerializeObject(model), null);
                    Preferences.Set("IsDatafromAI", "false", null);
                    Preferences.Remove("AIMainTitle"); Preferences.Remove("AISubTitle1"); Preferences.Remove("AISubTitle2"); Preferences.Remove("AIClassifyId"); Preferences.Remove("AIClassifyTitle");
                }
                else if (Appsetting.CurrentChartType is "race" or "year_line" or "year_pie")
                {
                    // With no accepted AI input, cross-year mode fills only blank view-model
                    // titles from the dataset: MainTitle, or Topic when MainTitle is blank, then
                    // Unit for SubTitle1 and Source for SubTitle2.
                    var ds = TimeSeriesStore.GetCurrentDataset();
                    if (ds != null)
                    {
                        if (string.IsNullOrWhiteSpace(_vm.MainTitle)) _vm.MainTitle = string.IsNullOrWhiteSpace(ds.MainTitle) ? ds.Topic : ds.MainTitle;
                        if (string.IsNullOrWhiteSpace(_vm.SubTitle1) && !string.IsNullOrWhiteSpace(ds.Unit)) _vm.SubTitle1 = ds.Unit;
                        if (string.IsNullOrWhiteSpace(_vm.SubTitle2) && !string.IsNullOrWhiteSpace(ds.Source)) _vm.SubTitle2 = ds.Source;
                    }
                }

                if (rejectTitle)
                {
                    // Rejected titles are purged the same way as merged ones, so an unrelated AI
                    // title is not offered again.
                    Preferences.Set("IsDatafromAI", "false", null);
                    Preferences.Remove("AIMainTitle"); Preferences.Remove("AISubTitle1"); Preferences.Remove("AISubTitle2"); Preferences.Remove("AIClassifyId"); Preferences.Remove("AIClassifyTitle");
                }

                // Finally, any title still blank in the view model is taken from the saved model;
                // none of these lines ever replaces a non-blank view-model title.
                if (string.IsNullOrWhiteSpace(_vm.MainTitle) && !string.IsNullOrWhiteSpace(model.MainTitle)) _vm.MainTitle = model.MainTitle!;
                if (string.IsNullOrWhiteSpace(_vm.SubTitle1) && !string.IsNullOrWhiteSpace(model.SubTitle1)) _vm.SubTitle1 = model.SubTitle1!;
                if (string.IsNullOrWhiteSpace(_vm.SubTitle2) && !string.IsNullOrWhiteSpace(model.SubTitle2)) _vm.SubTitle2 = model.SubTitle2!;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[SyncAiVideoInfo] " + ex.Message);
            }
        }

        /// <summary>
        /// Both fields are needed: the flag tells the timer to start a build, and the counter lets
        /// a build that is already running detect that its inputs changed.
        /// </summary>
        private void MarkSceneDirty()
        {
            _sceneDirty = true;
            _sceneRevision++;
        }

        /// <summary>
        /// Background precedence: a selected background file that exists, then BackgroundType
        /// "image" with an existing file, then a hex colour when the type is "color", and white
        /// otherwise.
        /// </summary>
        private void RefreshBackgroundFromPrefs()
        {
            try
            {
                var type = Preferences.Get("BackgroundType", null, null);
                var value = Preferences.Get("BackgroundValue", null, null);
                var selectedPath = Preferences.Get("SelectBackgroundPath", null, null);

                if (!string.IsNullOrWhiteSpace(selectedPath) && File.Exists(selectedPath))
                {
                    // Image backgrounds also reset the colour to white, so an earlier colour
                    // choice does not stay behind the image.
                    _vm.BackgroundImage = Microsoft.Maui.Controls.ImageSource.FromFile(selectedPath);
                    _vm.HasBackgroundImage = true;
                    _vm.BackgroundColor = Microsoft.Maui.Graphics.Colors.White;
                    return;
                }

                if (type == "image" && !string.IsNullOrWhiteSpace(value) && File.Exists(value))
                {
                    _vm.BackgroundImage = Microsoft.Maui.Controls.ImageSource.FromFile(value);
                    _vm.HasBackgroundImage = true;
                    _vm.BackgroundColor = Microsoft.Maui.Graphics.Colors.White;
                    return;
                }

                _vm.BackgroundImage = null;
                _vm.HasBackgroundImage = false;
                // An invalid hex string throws into the catch below, which only logs, so the
                // background image fields are already cleared but the colour keeps its previous
                // value.
                _vm.BackgroundColor = type == "color" && !string.IsNullOrWhiteSpace(value)
                    ? Microsoft.Maui.Graphics.Color.FromHex(value)
                    : Microsoft.Maui.Graphics.Colors.White;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[RefreshBackgroundFromPrefs] " + ex.Message);
            }
        }

        // ================================================================
        // 图表类型芯片（基础 3 个 + 进阶 4 个）
        // ================================================================

        private bool _syncingChips;

        /// <summary>
        /// These three tags read the TimeSeriesStore dataset rather than Appsetting.SeriesData.
        /// </summary>
        private static bool IsCrossYearMode()
            => Appsetting.CurrentChartType is "race" or "year_line" or "year_pie";

        /// <summary>
        /// Checks exactly the radio button whose Tag equals the current chart type, by ordinal
        /// comparison; if no tag matches, every chip ends up unchecked.
        /// </summary>
        private void SyncChartTypeChips()
        {
            var cur = Appsetting.CurrentChartType;
            // While this flag is set, ChartType_Checked ignores the Checked events raised by these
            // assignments, and finally clears it even if one of them throws.
            _syncingChips = true;
            try
            {
                foreach (var rb in BasicChartPanel.Children.OfType<RadioButton>()
                    .Concat(AdvancedChartPanel.Children.OfType<RadioButton>()))
                {
                    rb.IsChecked = string.Equals(rb.Tag as string, cur, StringComparison.Ordinal);
                }
            }
            finally { _syncingChips = false; }
        }

        private void ChartType_Checked(object sender, RoutedEventArgs e)
        {
            // Skips programmatic checks made by SyncChartTypeChips, including the one this handler
            // itself triggers when it falls back to "bar".
            if (_syncingChips) return;

            if (sender is RadioButton rb && rb.Tag is string type)
            {
                if (rb.IsChecked == true)
                {
                    if (type is "race" or "year_line" or "year_pie")
                    {
                        var ds = TimeSeriesStore.GetCurrentDataset();
                        // A cross-year tag with no dataset, or a dataset with zero years, asks the
                        // user whether to enter data by hand now.
                        if (ds == null || ds.YearCount == 0)
                        {
                            if (!Core.Ui.Confirm(
                                "跨年数据",
                                "还没有跨年份数据集。\n\n「是」→ 手动录入跨年数据\n「取消」→ 回退为条形排名图（也可稍后用 AI 生成）"))
                            {
                                // Cancelling switches the choice to "bar", saves it and re-syncs
                                // the chips, so the bar chip shows as selected without re-entering
                                // this handler.
                                type = "bar";
                                Preferences.Set("SwitchChartTypeVal", type, null);
                                SyncChartTypeChips();
                            }
                            else
                            {
                                Preferences.Set("SwitchChartTypeVal", type, null);
                                // Confirming saves the cross-year choice and opens the data window
                                // modally with a null id; the switch below runs only after the
                                // window closes.
                                var win = new CrossYearDataWindow(null);
                                MainWindow.SetOwnerIfShown(win);
                                win.ShowDialog();
                            }
                        }
                    }

                    // Uses the final type, which may be "bar" after the fallback, and then
                    // refreshes the tools, the summary and the preview.
                    _vm.SwitchCharts(type);
                    UpdateCardToolsVisibility();
                    UpdateDataSummary();
                    MarkSceneDirty();
                }
            }
        }

        private void UpdateCardToolsVisibility()
        {
            // Card tools show only for card_scroll; series colours and batch edit need a
            // time-series dataset, so they show only in cross-year mode.
            CardToolsCard.Visibility = Appsetting.CurrentChartType == "card_scroll" ? Visibility.Visible : Visibility.Collapsed;
            // 系列配色 + 批量编辑：仅跨年模式有数据集可用
            SeriesStyleBtn.Visibility = IsCrossYearMode() ? Visibility.Visible : Visibility.Collapsed;
            BatchEditBtn.Visibility = IsCrossYearMode() ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BatchEdit_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while an upload is in progress; otherwise opens the data window on the
            // current dataset's id, or on null when there is none.
            if (_vm.isVideoUpload) return;
            var win = new CrossYearDataWindow(TimeSeriesStore.GetCurrentDataset()?.Id);
            MainWindow.SetOwnerIfShown(win);
            win.ShowDialog();
            // Opened directly, not through a modal route, so no Closed hook refreshes the page.
            NotifyCreationChanged();
        }

        /// <summary>
        /// Builds a one-line summary for each mode: a card count for card_scroll, dataset title
        /// plus years × series for cross-year, otherwise up to four names.
        /// </summary>
        private void UpdateDataSummary()
        {
            if (Appsetting.CurrentChartType == "card_scroll")
            {
                var n = Service.CreatVideo.CreationCardStore.Cards?.Count ?? 0;
                DataSummaryText.Text = n > 0 ? $"已配置 {n} 张卡片" : "尚未添加卡片";
                return;
            }
            if (IsCrossYearMode())
            {
                var ds = TimeSeriesStore.GetCurrentDataset();
                DataSummaryText.Text = ds == null
                    ? "尚无跨年数据集：点「编辑数据」逐条录入，或「批量编辑」整列粘贴"
                    : $"{ds.DisplayTitle} · {ds.YearCount} 年 × {ds.SeriesNames().Count} 系列";
                return;
            }

            var data = Appsetting.SeriesData;
            // For example, six rows named A to F produce "A、B、C、D 等 6 条"; four or fewer rows list
            // every name with no count.
            DataSummaryText.Text = data.Count == 0
                ? "尚未添加数据"
                : string.Join("、", data.Take(4).Select(p => p.Name))
                  + (data.Count > 4 ? $" 等 {data.Count} 条" : "");
        }

        // ================================================================
        // 实时预览 —— 与生成管线同源（VideoSceneFactory + SkiaVideoFrameComposer）
        // ================================================================

        private async void OnPreviewTick()
        {
            // The build is started without awaiting it, so playback keeps running on the old scene
            // meanwhile; builds also start while preview is paused.
            if (_sceneDirty && !_sceneBuilding)
                _ = BuildSceneAsync();

            if (!_previewRunning) return;

            // With no scene or no frames, the canvas is still invalidated so the placeholder text
            // is drawn, and the info line is left unchanged.
            var total = _options?.TotalFrames ?? 0;
            if (_scene == null || total <= 0)
            {
                PreviewCanvas.InvalidateVisual();
                return;
            }

            // Wraps around: with 300 frames, frame 299 is followed by frame 0.
            _previewFrame = (_previewFrame + 1) % total;
            PreviewCanvas.InvalidateVisual();

            // Elapsed time from frame index and fps, with 30 as the fallback; frame 45 at 30 fps
            // gives 1500 ms, shown as 1.5s.
            var tMs = _previewFrame * 1000.0 / (_options?.Fps ?? 30);
            PreviewInfoText.Text =
                $"预览 {_previewFrame}/{total}  ·  {tMs / 1000.0:F1}s / {_options?.DurationSeconds}s  ·  {ChartTypeName(Appsetting.CurrentChartType)}" +
                (_buildError != null ? $"  ·  ⚠️ 构建失败:{_buildError}" : $"  ·  粒子:{_scene.ParticleEffect}");
        }

        /// <summary>
        /// Maps chart tags to display names; an unknown tag is shown as it is.
        /// </summary>
        private static string ChartTypeName(string t) => t switch
        {
            "bar" => "条形排名图",
            "line" => "线形趋势图",
            "pie" => "比例饼图",
            "race" => "跨年跳动榜单",
            "year_line" => "跨年份线形图",
            "year_pie" => "跨年份饼图",
            "card_scroll" => "卡片滚动",
            _ => t
        };

        private async Task BuildSceneAsync()
        {
            // The dirty flag is cleared before the await, so edits made during the build set it
            // again and the timer schedules another build.
            _sceneBuilding = true;
            _sceneDirty = false;
            var revision = _sceneRevision;

            try
            {
                // Duration is applied from the dataset's frame count and the intro-quote setting
                // before the options are read, so the options match the current chart type.
                Appsetting.ApplyDurationForChartType(TimeSeriesStore.GetCurrentDataset()?.Frames?.Count ?? 0, Appsetting.IsIntroQuoteEnabled());
                var opt = VideoRenderOptions.FromAppsetting();
                // The build is never cancelled; a result that is out of date is thrown away by the
                // revision check below instead.
                var built = await VideoSceneFactory.CreateAsync(_vm, opt, DesktopVideoImageResolver.Resolve, CancellationToken.None);

                // 构建期间又被改动 => 丢弃，等下一轮
                if (revision != _sceneRevision)
                {
                    _sceneDirty = true;
                    return;
                }

                // Accepting a build swaps options and scene together and drops the old composer,
                // so the next paint makes one for the new scene starting at frame 0.
                _options = built.Options;
                _scene = built;
                _composer?.Dispose();
                _composer = null;
                _previewFrame = 0;
                _buildError = null;
            }
            catch (Exception ex)
            {
                // On failure the previous scene and options stay in place, so the preview keeps
                // playing the last good build while the info line shows the error.
                _buildError = ex.Message;   // 不再吞掉 —— 显示在预览上方
                System.Diagnostics.Debug.WriteLine($"[preview] build failed: {ex}");
            }
            finally
            {
                // Reset even after an exception, so a later tick can start another build.
                _sceneBuilding = false;
            }
        }

        private void PreviewCanvas_PaintSurface(object? sender, SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            // Clears to the same dark colour as the preview frame in XAML before drawing anything.
            canvas.Clear(new SKColor(0x14, 0x14, 0x16));

            if (_scene == null || _options == null)
            {
                using var empty = new SKFont(SKTypeface.Default, 26f);
                using var emptyPaint = new SKPaint { Color = new SKColor(0x9A, 0x9A, 0xA5) };
                canvas.DrawText("添加数据后开始预览", e.Info.Width / 2f, e.Info.Height / 2f, SKTextAlign.Center, empty, emptyPaint);
                return;
            }

            // 按像素比缩放：输出帧是逻辑坐标系，显示时等比放大
            var scaleX = e.Info.Width / (float)_options.Width;
            // One uniform scale from the tighter axis keeps the aspect ratio: a 720×1280 surface
            // showing 1080×1920 output gives 0.667 on both axes, and no translation is applied, so
            // the frame is anchored at the top left.
            var scale = Math.Min(scaleX, e.Info.Height / (float)_options.Height);

            canvas.Save();
            canvas.Scale(scale, scale);

            try
            {
                // Render errors are only logged, so one bad frame does not stop the timer; the
                // canvas keeps whatever was drawn before the failure.
                _composer ??= new SkiaVideoFrameComposer(_scene, DesktopVideoImageResolver.Resolve);
                _composer.RenderFrame(_previewFrame, canvas);
            }
            catch (Exception ex)
            {
                // 渲染异常不应中断预览，日志里留下原因
                System.Diagnostics.Debug.WriteLine($"[preview] composer failed: {ex}");
            }

            // v1.1.3：无数据时画提示
            if (!IsCrossYearMode() && Appsetting.SeriesData.Count == 0
                && Appsetting.CurrentChartType is "bar" or "line" or "pie")
            {
                // The hint is drawn in output coordinates, inside the scale, using a typeface
                // matched to a CJK character so the Chinese text has glyphs, with the default
                // typeface as fallback.
                using var tip = new SKFont(SKFontManager.Default.MatchCharacter('汉') ?? SKTypeface.Default, _options.Px(30));
                using var tipPaint = new SKPaint { Color = new SKColor(0x9A, 0x9A, 0xA5), IsAntialias = true };
                canvas.DrawText("请先在左侧「编辑数据」添加数据", _options.Width / 2f, _options.Height / 2f,
                    SKTextAlign.Center, tip, tipPaint);
            }

            // Pairs with the earlier Save so the scale does not carry over into later drawing on
            // this canvas.
            canvas.Restore();
        }

        private void PreviewToggle_Click(object sender, RoutedEventArgs e)
        {
            // Only pauses frame advancing and the info line; scene rebuilds still run on every
            // tick.
            _previewRunning = !_previewRunning;
            PreviewToggleBtn.Content = _previewRunning ? "⏸ 暂停预览" : "▶ 继续预览";
        }

        // ================================================================
        // 顶栏 / 底栏
        // ================================================================

        private void EditData_Click(object sender, RoutedEventArgs e)
        {
            // Both data entry points are blocked while an upload is in progress, so the data
            // cannot change during publishing.
            if (_vm.isVideoUpload) return;
            _vm.InputDataCommand?.Execute(null);
        }

        private void OpenAi_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.isVideoUpload) return;
            _vm.OpenAICommand?.Execute(null);
        }

        private void SeriesStyle_Click(object sender, RoutedEventArgs e)
        {
            // Series colours need a time-series dataset; the style page is pushed modally on the
            // shell page returned by GetCurrentPage.
            var ds = TimeSeriesStore.GetCurrentDataset();
            if (ds == null)
            {
                Core.Ui.Error("提示", "没有跨年份数据集");
                return;
            }
            _ = GetCurrentPage().Navigation.PushModalAsync(new SeriesStylePage(ds.Id));
        }

        /// <summary>
        /// 系列配色需要一个 Page 来弹 SeriesStylePage。纯 WPF 项目没有 Application.MainPage，
        /// 用一个壳 Page 兜住。
        /// </summary>
        private static Microsoft.Maui.Controls.Page GetCurrentPage()
        {
            // A new Page is created on every call and also stored in Appsetting.CurrentPage,
            // replacing the previous one.
            var page = new Microsoft.Maui.Controls.Page();
            Appsetting.CurrentPage = page;
            return page;
        }

        /// <summary>
        /// ★ 一键生成 ★ —— 校验 → 预制播报音频 → 生成视频 → 保存 → 上传发布。
        /// </summary>
        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            // Only the caller that swaps 0 to 1 continues; a second click while a run is active
            // returns at once, and finally resets the flag.
            if (Interlocked.CompareExchange(ref _isGenerating, 1, 0) != 0) return;
            string? generatedVideoPath = null;
            // Starts as None so UpdateProgress works before the source exists; it is reassigned
            // once the CancellationTokenSource is created.
            var token = CancellationToken.None;

            void UpdateProgress(double value)
            {
                // Stops updating once cancellation is requested and clamps the value, so 1.2 is
                // shown as 100%; the update is queued on the dispatcher.
                if (token.IsCancellationRequested) return;
                var p = Math.Clamp(value, 0, 1);
                Dispatcher.BeginInvoke(
                    () =>
                    {
                        OverlayProgress.Value = p;
                        OverlayText.Text = $"正在生成视频 {p * 100:0}%";
                    });
            }

            try
            {
                // All checks run before any UI change; each early return still passes through
                // finally, which resets the flag and the generating UI.
                if (!Appsetting.IsLogin)
                {
                    Core.Ui.Error("提示", "请先登录（点击左下角「登录」或右上角「未登录」即可登录）");
                    MainWindow.ShowLoginWindow();
                    return;
                }

                if (FfmpegLocator.FindFfmpeg() is null)
                {
                    Core.Ui.Error("缺少 FFmpeg",
                        "视频编码需要 ffmpeg.exe：\n\n" +
                        "1. 下载 Windows 版（gyan.dev 或 BtbN Releases）\n" +
                        "2. 放到程序目录 ffmpeg\\ffmpeg.exe\n" +
                        "3. 重启本程序");
                    return;
                }

                // Basic charts need at least two rows; cross-year and card modes skip this count.
                if (Appsetting.CurrentChartType is "bar" or "line" or "pie")
                {
                    var count = Appsetting.SeriesData?.Count ?? 0;
                    if (count < 2)
                    {
                        Core.Ui.Error("数据不足",
                            "当前只有 1 条数据，生成出来只有一根柱子/一个点。\n\n" +
                            "请回到 AI 数据里重新取数（要多个类目），或在「编辑数据」里补齐。");
                        return;
                    }
                }

                string? topic;
                string? datasetTitle;
                // What the title is checked against: in cross-year mode the dataset's topic and
                // display title, otherwise only the topic of the last AI import.
                if (IsCrossYearMode())
                {
                    var ds = TimeSeriesStore.GetCurrentDataset();
                    topic = ds?.Topic;
                    datasetTitle = ds?.DisplayTitle;
                }
                else
                {
                    topic = Preferences.Get("AILastImportTopic", null, null);
                    datasetTitle = null;
                }

                // The relatedness check runs only when there is something to compare; choosing the
                // second button returns without generating.
                if (!string.IsNullOrWhiteSpace(topic) || !string.IsNullOrWhiteSpace(datasetTitle))
                {
                    if (!TitleDataGuard.LooksRelatedToDataset(_vm.MainTitle, topic, datasetTitle))
                    {
                        var actual = !string.IsNullOrWhiteSpace(datasetTitle) ? datasetTitle : topic;
                        if (!Core.Ui.Confirm(
                                "标题和数据可能不是一回事",
                                $"视频标题：{_vm.MainTitle}\n当前数据说的是：{actual}\n\n" +
                                "标题看起来和这份数据不是同一个主题，生成出来会出现「标题讲一件事、图表讲另一件事」。\n\n" +
                                "建议先返回修改标题，或回到 AI 数据/跨年任务里重新取数。",
                                "仍然生成",
                                "返回修改"))
                        {
                            return;
                        }
                    }
                }

                // The global cancel flag is reset for the new run before the UI enters its
                // generating state and the view model prepares for recording.
                Appsetting.IsCanncelGenerateVideo = false;
                EnterGeneratingUiState();
                _vm.PrepareForRecording();

                // 让右侧状态/进度先完成一次呈现，再开始进入长耗时的导出流程。
                _generationCts = new CancellationTokenSource();
                token = _generationCts.Token;
                GenerateBtn.Content = "正在准备...";
                // The short delay lets the queued UI changes render before the long export begins;
                // it also honours cancellation.
                await Task.Delay(120, token);

                var progress = new Progress<double>(UpdateProgress);

                // Reset so that HasResult later reflects only this run.
                VideoRenderOutcome.Reset();

                // ① 播报音频必须在生成前合成。
                GenerateBtn.Content = "正在合成播报音频...";
                // Voice clips must exist before rendering; both helpers swallow their own errors,
                // so a failed synthesis does not stop generation.
                await EnsureRaceVoiceClipsAsync();

                // ② 卡片口播同理，提前预制。
                await EnsureCardVoiceClipsAsync();

                // The watermark nickname is set before the render reads it, and the preview is
                // marked dirty so it rebuilds with the same settings.
                Appsetting.VideoWatermarkNickname = GetNickname();
                MarkSceneDirty();
                OverlayText.Text = "正在生成视频 0%";

                generatedVideoPath = await _generateService.GenerateVideoAsync(_vm, progress, token);

                // 记录本次生成过程中的实际尺寸参数，供封面智能裁切使用
                if (Appsetting.UseFrameRenderPipeline && VideoRenderOutcome.HasResult)
                {
                    _recordedTitleCenterYRatio = VideoRenderOutcome.TitleCenterYRatio;
                    _recordedTitleHeightRatio = VideoRenderOutcome.TitleHeightRatio;
                }

                // Cancellation is detected through the token or the global flag; the partial file
                // is deleted and the method returns quietly.
                if (token.IsCancellationRequested || Appsetting.IsCanncelGenerateVideo)
                {
                    TryDelete(generatedVideoPath);
                    return;
                }

                // A missing or blank path becomes an exception, which the general catch shows as
                // an error dialog after trying to delete the file.
                if (string.IsNullOrWhiteSpace(generatedVideoPath) || !File.Exists(generatedVideoPath))
                {
                    TryDelete(generatedVideoPath);
                    throw new InvalidOperationException("视频生成服务没有返回有效的视频文件路径。");
                }

                _producedVideoPath = generatedVideoPath;
                var info = new FileInfo(generatedVideoPath);
                // Size in megabytes: 5,242,880 bytes is shown as 5.0 MB.
                ResTitleText.Text =
                    $"✅ 成片 {info.Length / 1024.0 / 1024.0:F1} MB · {Appsetting.VideoWidth}×{Appsetting.VideoHeight} @ {Appsetting.VideoFps}fps";
                Dispatcher.BeginInvoke(() =>
                {
                    OverlayProgress.Value = 1;
                    OverlayText.Text = "视频生成完成，准备上传...";
                });

                // Saving is offered first; upload and publish follow with the same token.
                await DesktopVideoSaveService.PromptAndSaveVideoAsync(generatedVideoPath, _vm.MainTitle);
                await UploadVideoWithCoverAsync(generatedVideoPath, token);
            }
            catch (OperationCanceledException)
            {
                // Reached by cancellation from the delay, from the generate service, or rethrown
                // from the upload step; the generated file is deleted and a toast is shown.
                TryDelete(generatedVideoPath);
                MainWindow.ShowToastStatic("已终止视频生成");
            }
            catch (Exception ex)
            {
                TryDelete(generatedVideoPath);
                Core.Ui.Error("生成失败", ex.Message);
            }
            finally
            {
                // Always clears the flag, disposes the token source and restores the UI, then
                // rebuilds the preview, whatever the outcome.
                Interlocked.Exchange(ref _isGenerating, 0);
                _producedVideoPath = null;
                _generationCts?.Dispose();
                _generationCts = null;
                ExitGeneratingUiState();
                MarkSceneDirty();
            }
        }

        /// <summary>昵称：登录用户信息里的 NickName/Name，拿不到就用「匿名用户」。</summary>
        private static string GetNickname()
        {
            try
            {
                var raw = Preferences.Get("UserLoginInfo", null, null);
                if (string.IsNullOrWhiteSpace(raw)) return "匿名用户";
                // The nickname is read from UserInfo, preferring NickName and then Name; malformed
                // JSON or a missing user falls back to the anonymous name.
                var json = Newtonsoft.Json.Linq.JObject.Parse(raw);
                var user = json["UserInfo"];
                var nick = user?.Value<string>("NickName") ?? user?.Value<string>("Name");
                return string.IsNullOrWhiteSpace(nick) ? "匿名用户" : nick!;
            }
            catch { return "匿名用户"; }
        }

        private void EnterGeneratingUiState()
        {
            // The changes are queued on the dispatcher, so they appear once the click handler
            // yields, at the first await.
            Dispatcher.BeginInvoke(() =>
            {
                GenerateBtn.IsEnabled = false;
                GenerateBtn.Content = "正在生成视频...";
                GenProgress.Value = 0;
                GenProgress.Visibility = Visibility.Visible;
                PauseBtn.Visibility = Visibility.Visible;
                CancelGenBtn.Visibility = Visibility.Visible;
                PauseBtn.Content = "暂停";

                PreviewOverlay.Visibility = Visibility.Visible;
                OverlayProgress.Value = 0;
                OverlayText.Text = "正在生成视频 0%";
            });
        }

        private void ExitGeneratingUiState()
        {
            // Mirrors EnterGeneratingUiState and hides the overlay again.
            Dispatcher.BeginInvoke(() =>
            {
                GenerateBtn.IsEnabled = true;
                GenerateBtn.Content = "▶  一键生成视频";
                GenProgress.Visibility = Visibility.Collapsed;
                PauseBtn.Visibility = Visibility.Collapsed;
                CancelGenBtn.Visibility = Visibility.Collapsed;

                PreviewOverlay.Visibility = Visibility.Collapsed;
            });
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            // The pause state in GenerationControlHub and Appsetting.IsVideoRenderPaused are
            // always switched together, so both stay in step.
            if (GenerationControlHub.IsPaused)
            {
                GenerationControlHub.Resume();
                Appsetting.IsVideoRenderPaused = false;
                PauseBtn.Content = "暂停";
                OverlayText.Text = "正在生成视频...";
            }
            else
            {
                GenerationControlHub.Pause();
                Appsetting.IsVideoRenderPaused = true;
                PauseBtn.Content = "继续";
                OverlayText.Text = "已暂停";
            }
        }

        private void CancelGen_Click(object sender, RoutedEventArgs e)
        {
            // Sets the global flag as well as cancelling the token; Generate_Click checks both
            // after the render returns.
            Appsetting.IsCanncelGenerateVideo = true;
            _generationCts?.Cancel();
        }

        /// <summary>
        /// 跨年系列配音：在生成前预制语音片段。
        /// </summary>
        private async Task EnsureRaceVoiceClipsAsync()
        {
            try
            {
                // Reads the saved chart type, defaulting to "bar"; clips are synthesised only for
                // cross-year charts whose dataset has a style with voice, and only when the
                // announcer is available (the async form readies the voice on first use).
                if (Preferences.Get("SwitchChartTypeVal", "bar") is not ("race" or "year_line" or "year_pie"))
                    return;
                var ds = TimeSeriesStore.GetCurrentDataset();
                if (ds == null || !ds.Styles.Any(s => s.HasVoice)) return;
                if (!await SeriesVoiceAnnouncer.IsAvailableAsync()) return;

                await SeriesVoiceAnnouncer.EnsureClipsAsync(ds);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[race voice pre-synth] {ex.Message}");
            }
        }

        /// <summary>卡片滚动 AI 口播预制。</summary>
        private async Task EnsureCardVoiceClipsAsync()
        {
            try
            {
                // Runs only for card_scroll with at least one card; failures are only logged.
                if (Preferences.Get("SwitchChartTypeVal", "bar") != "card_scroll") return;
                var cards = Service.CreatVideo.CreationCardStore.Cards;
                if (cards == null || cards.Count == 0) return;

                await CardVoiceAnnouncer.EnsureCardVoicesAsync(cards);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[card voice pre-synth] {ex.Message}");
            }
        }

        private async Task UploadVideoWithCoverAsync(string videoPath, CancellationToken token)
        {
            string? tempFramePath = null;
            // Blocks the data-editing buttons during upload; finally always clears the flag again.
            _vm.isVideoUpload = true;
            try
            {
                Dispatcher.BeginInvoke(() => OverlayText.Text = "正在准备上传...");

                // Merges any pending AI titles into ConfirmVideoSet first, so the title read below
                // already includes them.
                SyncAiVideoInfoToConfirmSet();

                // Needs stored login JSON, an access token and a phone number; if any is missing
                // an error is shown and nothing is published, though the video was already saved.
                var loginInfoStr = Preferences.Get("UserLoginInfo", null, null);
                if (string.IsNullOrWhiteSpace(loginInfoStr))
                {
                    Core.Ui.Error("错误", "本地登录信息丢失，请重启软件");
                    return;
                }

                var loginInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<UserLoginInfo>(loginInfoStr);
                if (loginInfo == null || string.IsNullOrWhiteSpace(loginInfo.AccessToken))
                {
                    Core.Ui.Error("错误", "登录凭证失效，请重新登录");
                    return;
                }

                var accessToken = loginInfo.AccessToken;
                var phone = loginInfo.UserInfo?.Phone;
                if (string.IsNullOrWhiteSpace(phone))
                {
                    Core.Ui.Error("错误", "无法获取用户手机号，请重新登录");
                    return;
                }

                var confirmJson = Preferences.Get("ConfirmVideoSet", null, null);
                var confirmObj = string.IsNullOrWhiteSpace(confirmJson) ? null : Newtonsoft.Json.Linq.JObject.Parse(confirmJson);

                // Title fallback order: MainTitle in ConfirmVideoSet, then the view model, then
                // AIMainTitle, then a fixed default.
                var title = confirmObj?.SelectToken("MainTitle")?.ToString();
                if (string.IsNullOrWhiteSpace(title))
                    title = _vm.MainTitle;
                if (string.IsNullOrWhiteSpace(title))
                    title = Preferences.Get("AIMainTitle", null, null);
                if (string.IsNullOrWhiteSpace(title))
                    title = "默认标题";

                // Each ?? moves on only when a key is absent; a key that is present but empty
                // stops the chain with an empty string.
                var describe = confirmObj?.SelectToken("VideoDescription")?.ToString()
                               ?? confirmObj?.SelectToken("Describe")?.ToString()
                               ?? confirmObj?.SelectToken("describe")?.ToString()
                               ?? "";
                var dataSource = confirmObj?.SelectToken("DataSource")?.ToString()
                                 ?? confirmObj?.SelectToken("SubTitle2")?.ToString()
                                 ?? confirmObj?.SelectToken("dataSource")?.ToString()
                                 ?? "";

                // The category id comes from TypeId in ConfirmVideoSet, else from the saved
                // classification; a non-positive id opens the video settings window and stops.
                long typeId = confirmObj?.Value<long?>("TypeId") ?? 0;
                if (typeId <= 0)
                {
                    var selectCSStr = Preferences.Get("SelectVideoClassify", null, null);
                    if (!string.IsNullOrWhiteSpace(selectCSStr))
                    {
                        var selectCS = Newtonsoft.Json.JsonConvert.DeserializeObject<ClassifyModel>(selectCSStr);
                        if (selectCS != null)
                            typeId = selectCS.Id;
                    }
                }

                if (typeId <= 0)
                {
                    Core.Ui.Error("提示", "请先在「视频设置」里选择发布分区后再发布");
                    Dispatcher.BeginInvoke(() =>
                    {
                        var win = new SetVideoWindow();
                        MainWindow.SetOwnerIfShown(win);
                        win.ShowDialog();
                    });
                    return;
                }

                string? coverUrl = null;

                {
                    // A user-chosen cover file that exists is uploaded first; frame capture is
                    // used only when this yields no URL.
                    var localCoverPath = Preferences.Get("VideoCoverPath", null, null);
                    if (!string.IsNullOrWhiteSpace(localCoverPath) && File.Exists(localCoverPath))
                    {
                        coverUrl = await _uploadService.UploadVideoCoverAsync(localCoverPath, accessToken);
                    }
                }

                if (string.IsNullOrWhiteSpace(coverUrl))
                {
                    var isGuidePageEnabled = GetIsGuidePageEnabled();
                    // The frame is taken at 4.0 s when the guide page is enabled and at 0.5 s
                    // otherwise; if that fails it is retried at 0 s.
                    var extractTime = isGuidePageEnabled ? 4.0 : 0.5;

                    Dispatcher.BeginInvoke(() =>
                        OverlayText.Text = isGuidePageEnabled ? "正在截取视频封面(4s)..." : "正在截取视频封面...");

                    // The crop keeps the full width and a vertical band around the title. Example:
                    // title height 0.2 gives 0.6, capped to 0.40; centre 0.9 gives a top of 0.7,
                    // which overflows and is moved up to 0.6.
                    float cropX = 0f, cropY = 0f, cropW = 1f, cropH = 0.3f;

                    try
                    {
                        cropH = (float)Math.Max(0.25f, Math.Min(0.40f, _recordedTitleHeightRatio * 3.0));
                        if (cropH < 0.2f) cropH = 0.3f;
                        cropY = (float)(_recordedTitleCenterYRatio - (cropH / 2.0));
                        if (cropY < 0f) cropY = 0f;
                        if (cropY + cropH > 1f) cropY = 1f - cropH;
                    }
                    catch { /* ignored */ }

                    tempFramePath = await ExtractVideoFrameAsync(videoPath, extractTime, cropX, cropY, cropW, cropH);
                    if (string.IsNullOrWhiteSpace(tempFramePath) && extractTime > 0)
                    {
                        tempFramePath = await ExtractVideoFrameAsync(videoPath, 0, cropX, cropY, cropW, cropH);
                    }
                    if (!string.IsNullOrWhiteSpace(tempFramePath) && File.Exists(tempFramePath))
                    {
                        coverUrl = await _uploadService.UploadVideoCoverAsync(tempFramePath, accessToken);
                    }
                }

                if (string.IsNullOrWhiteSpace(coverUrl))
                {
                    Core.Ui.Error("提示", "视频封面获取失败，请重试或手动选择封面");
                    return;
                }

                // A cancellation found at this point deletes the generated file and returns before
                // the video upload.
                if (token.IsCancellationRequested)
                {
                    TryDelete(videoPath);
                    return;
                }

                Dispatcher.BeginInvoke(() => OverlayText.Text = "正在上传视频文件...");

                var uploadResult = await _uploadService.UploadVideotoServer(videoPath, accessToken);
                if (uploadResult == null)
                {
                    Core.Ui.Error("提示", "视频文件上传失败");
                    return;
                }

                // Serialising the result to a JObject lets the URL be found by path: Data.Url,
                // then data.url, then Data or data as a whole value.
                var respObj = Newtonsoft.Json.Linq.JObject.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(uploadResult));
                var uploadedVideoUrl = respObj.SelectToken("Data.Url")?.ToString()
                                       ?? respObj.SelectToken("data.url")?.ToString()
                                       ?? respObj.SelectToken("Data")?.ToString()
                                       ?? respObj.SelectToken("data")?.ToString();

                if (string.IsNullOrWhiteSpace(uploadedVideoUrl))
                {
                    Core.Ui.Error("提示", "无法获取视频URL，上传可能失败");
                    return;
                }

                Dispatcher.BeginInvoke(() => OverlayText.Text = "正在发布视频...");

                var publishResult = await _uploadService.ReleaseContent(
                    coverUrl, describe, dataSource, phone, title, typeId,
                    uploadedVideoUrl, accessToken);

                // Only Code 200 counts as success, and only then is the creation state cleared;
                // any other result, or null, shows the server message or a generic text.
                if (publishResult?.Code == 200)
                {
                    Core.Ui.Alert("✅ 发布成功", "视频已成功发布！");
                    ClearVideoCreationData();
                }
                else
                {
                    Core.Ui.Error("提示", "视频发布失败: " + (publishResult?.Msg ?? "未知错误"));
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the handler in Generate_Click deletes the file and shows the
                // termination toast.
                throw;
            }
            catch (Exception ex)
            {
                Core.Ui.Error("错误", "上传失败：" + ex.Message);
            }
            finally
            {
                // The temporary cover is always removed; the raw frame is removed inside
                // ExtractVideoFrameAsync.
                if (!string.IsNullOrWhiteSpace(tempFramePath) && File.Exists(tempFramePath))
                {
                    try { File.Delete(tempFramePath); } catch { /* ignored */ }
                }
                _vm.isVideoUpload = false;
            }
        }

        private static bool GetIsGuidePageEnabled()
        {
            try
            {
                // A true preference decides at once; otherwise the first of these keys in
                // ConfirmVideoSet whose value parses as a bool decides, and parse errors give
                // false.
                if (Preferences.Get("IsGuidePageEnabled", false, null)) return true;

                var confirmJson = Preferences.Get("ConfirmVideoSet", null, null);
                if (!string.IsNullOrWhiteSpace(confirmJson))
                {
                    var obj = Newtonsoft.Json.Linq.JObject.Parse(confirmJson);
                    foreach (var key in new[] { "IsGuidePageEnabled", "EnableGuidePage", "IsGuidePage", "GuidePageEnabled", "isGuidePageEnabled", "GuidePage", "guidePage" })
                    {
                        if (bool.TryParse(obj.SelectToken(key)?.ToString(), out var v))
                            return v;
                    }
                }
            }
            catch { /* ignored */ }
            return false;
        }

        /// <summary>
        /// Extracts one frame with ffmpeg into the cache as PNG, crops it with Skia on a worker
        /// thread and writes a quality-90 JPEG; it returns that path or null.
        /// </summary>
        private async Task<string?> ExtractVideoFrameAsync(string videoPath, double timeInSeconds, 
            float cropX, float cropY, float cropWidth, float cropHeight)
        {
            if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
            {
                return null;
            }

            var cacheRoot = Path.Combine(FileSystem.CacheDirectory, "VideoFrames");
            Directory.CreateDirectory(cacheRoot);

            // GUID names keep repeated or retried extractions from overwriting each other's files.
            var rawFrame = Path.Combine(cacheRoot, $"raw_{Guid.NewGuid():N}.png");
            var outputFile = Path.Combine(cacheRoot, $"cover_{Guid.NewGuid():N}.jpg");

            try
            {
                var extracted = await FfmpegMuxer.ExtractFrameAsync(videoPath, timeInSeconds, rawFrame);
                // When ffmpeg reports failure, null is returned and finally still deletes any raw
                // file.
                if (!extracted) return null;

                await Task.Run(() =>
                {
                    using var rawBitmap = SKBitmap.Decode(rawFrame);
                    // An undecodable frame leaves no output file, so the method returns null.
                    if (rawBitmap == null) return;

                    var width = rawBitmap.Width;
                    var height = rawBitmap.Height;

                    // Fractions become a pixel rectangle kept inside the image: on 1080×1920 with
                    // cropY 0.6 and cropH 0.4 this gives y 1152 and height 768, and width and
                    // height never drop below 1.
                    var rectX = Math.Max(0, Math.Min((int)(width * cropX), width - 1));
                    var rectY = Math.Max(0, Math.Min((int)(height * cropY), height - 1));
                    var rectW = Math.Max(1, Math.Min((int)(width * cropWidth), width - rectX));
                    var rectH = Math.Max(1, Math.Min((int)(height * cropHeight), height - rectY));

                    using var croppedBitmap = new SKBitmap(rectW, rectH, false);
                    using (var canvas = new SKCanvas(croppedBitmap))
                    {
                        canvas.DrawBitmap(rawBitmap,
                            new SKRect(rectX, rectY, rectX + rectW, rectY + rectH),
                            new SKRect(0, 0, rectW, rectH));
                    }

                    using var image = SKImage.FromBitmap(croppedBitmap);
                    using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
                    using var stream = File.Create(outputFile);
                    data.SaveTo(stream);
                });

                // Any exception during extraction or cropping yields null rather than surfacing to
                // the upload flow.
                return File.Exists(outputFile) ? outputFile : null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                try { if (File.Exists(rawFrame)) File.Delete(rawFrame); } catch { /* ignored */ }
            }
        }

        /// <summary>
        /// Run after a successful publish: it wipes saved series data, music, background, colours,
        /// chart type and AI keys, and resets the matching view-model fields.
        /// </summary>
        private void ClearVideoCreationData()
        {
            try
            {
                // v1.1.3：直接调VM的清空方法（与安卓CreatMovieViewModel那几行Preferences.Remove同步补齐）
                _vm.ClearPersistedSeriesData();
                Appsetting.SeriesData = new System.Collections.ObjectModel.ObservableCollection<Models.PilotInfo>();
                Preferences.Remove("ConfirmVideoSet");
                Preferences.Remove("VideoCoverPath");
                // 补齐清理封面 URL（避免下一轮仍读到旧封面 URL）
                Preferences.Remove("UploadedCoverUrl");
                Preferences.Remove("VideoCoverServerUrl");
                Preferences.Remove("SelectVideoClassify");
                Preferences.Remove("SelectedClassify");
                Preferences.Remove("SelectedMusicPath");
                Preferences.Remove("CurrentMusicPath");
                Preferences.Remove("ConfirmMusicPath");
                _vm.ClearMusicSelection();

                Preferences.Remove("SelectedBackgroundEffect");
                Preferences.Remove("TakePhotoBackgroundPath");
                Preferences.Remove("SelectBackgroundPath");
                Preferences.Remove("BackgroundType");
                Preferences.Remove("BackgroundValue");
                Preferences.Remove("VideoBackgroundColor");
                _vm.BackgroundColor = Microsoft.Maui.Graphics.Colors.White;
                _vm.BackgroundImage = null;
                _vm.HasBackgroundImage = false;

                Preferences.Remove("SetMainTitleColor");
                Preferences.Remove("SetSubTitle_1_Color");
                Preferences.Remove("SetSubTitle_2_Color");
                Preferences.Remove("SetChartFontColor");
                Preferences.Remove("SetYearColor");
                Preferences.Remove("UpdateChartColor");
                Preferences.Remove("UpdateChartColorDataIndex");
                Preferences.Remove("CurrentLineColor");
                Preferences.Remove("PendingChartColor");
                Preferences.Remove("PendingChartColorIndex");

                Preferences.Remove("SwitchChartTypeVal");
                Preferences.Remove("SwitchChartType");
                Preferences.Remove("IsDatafromAI");
                Preferences.Remove("IsAIContentSource");
                Preferences.Remove("AIMainTitle");
                Preferences.Remove("AISubTitle1");
                Preferences.Remove("AISubTitle2");
                Preferences.Remove("AIClassifyId");
                Preferences.Remove("AIClassifyTitle");

                // The UI refresh is queued on the dispatcher, so chips, tools and summary show the
                // cleared state and the preview rebuilds from it.
                Dispatcher.BeginInvoke(() =>
                {
                    SyncChartTypeChips();
                    UpdateCardToolsVisibility();
                    UpdateDataSummary();
                    MarkSceneDirty();
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ClearVideoCreationData] {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts null, blank or missing paths without error, and only logs a failed delete.
        /// </summary>
        private static void TryDelete(string? path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    System.IO.File.Delete(path);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[TryDelete] " + ex.Message);
            }
        }
    }
}
