/*
 * Runs one AI video job from the UI. Start_Click checks the prompt, the login and the AI quota,
 * resets the single AgentJob, then runs AgentRunner on a worker thread with a fresh cancellation
 * token. Runner callbacks are marshalled back with Dispatcher.Invoke, and AgentJob property
 * changes reach the controls through Dispatcher.BeginInvoke, so the job object is the state both
 * threads share. Whether the run ends normally, by cancel or by exception, the finally block
 * restores the buttons and shows the outcome bar if a video path exists. Import copies the job's
 * spec and dataset into preferences before opening the editor.
 */
using Microsoft.Maui.Storage;
using PelbeTro.Core;
using PelbeTro.Core.Agent;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.AI;
using PelbeTro.Service.TimeSeries;
using PelbeTro.Services;
using PelbeTro.Views.Dialogs;
using SkiaSharp;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace PelbeTro.Views;

/// <summary>
/// AI 任务界面——做一条「选题 → 取数 → 出片」的完整流水线。
///
/// 输入自然语言后执行：左侧是步骤进展，右侧是原始日志。成片生成后出现成片条，
/// 可以直接播放、打开目录、或者导入视频创作台继续编辑。
///
/// 这个界面本身不做任何推断：理解/取数/视频都委托给
/// AgentRunner 和它调用的现成服务，界面只负责「把过程看清楚」。
/// </summary>
public partial class AgentJobView : UserControl, IPageAppearing
{
    /// <summary>
    /// Created once and reused across runs, so the ItemsSource bindings set in the constructor stay
    /// pointed at the same Steps and Logs collections.
    /// </summary>
    readonly AgentJob _job = new AgentJob();
    CancellationTokenSource? _cts;
    /// <summary>
    /// Blocks a second start while a run is awaited; it is read and written only on the UI thread,
    /// because the awaited continuation resumes there.
    /// </summary>
    bool _running;

    public AgentJobView()
    {
        InitializeComponent();
        StepsList.ItemsSource = _job.Steps;
        LogsList.ItemsSource = _job.Logs;
        RefreshBgmLabel();
        _job.PropertyChanged += OnJobPropertyChanged;
        // Background priority queues the scroll after layout has placed the new log line, and
        // BeginInvoke lets lines added from the worker thread reach the UI thread.
        _job.Logs.CollectionChanged += (_, _) =>
            Dispatcher.BeginInvoke(() => LogScroll.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Background);
    }

    public void OnPageAppearing()
    {
        PromptBox.Focus();
    }

    void Preset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string text })
        {
            PromptBox.Text = text;
            PromptBox.Focus();
            PromptBox.CaretIndex = PromptBox.Text.Length;
        }
    }

    // Ctrl+Enter 发起任务（Enter 本来就是换行，留给用户写长指令）
    void PromptBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Marking the key handled stops the TextBox, which accepts returns, from also
            // inserting a newline.
            e.Handled = true;
            Start_Click(sender, e);
        }
    }

    // BGM 走「选择音乐」窗口，选好的曲目存在 Preferences["SelectedMusicPath"]。
    void PickBgm_Click(object sender, RoutedEventArgs e)
    {
        var win = new MusicSelectWindow { Owner = Window.GetWindow(this) };
        win.ShowDialog();
        RefreshBgmLabel();
    }

    void RefreshBgmLabel()
    {
        const string defaultLabel = "未选择（成片无 BGM）";
        string label = defaultLabel;
        try
        {
            // The name is shown only if a path is stored, that file still exists and a name is
            // stored; otherwise, or on any preference error, the default text is kept.
            var path = Preferences.Get("SelectedMusicPath", null);
            var name = Preferences.Get("SelectedMusicName", null);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && !string.IsNullOrWhiteSpace(name))
                label = name;
        }
        catch
        {
        }
        BgmNameText.Text = label;
    }

    async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (_running)
        {
            return;
        }

        // Null text becomes empty, so a blank prompt is rejected by the length check.
        var instruction = PromptBox.Text?.Trim() ?? string.Empty;
        if (instruction.Length == 0)
        {
            Ui.Error("提示", "先用一句话描述你想做的视频，例如「2020-2024 中国新能源汽车品牌销量榜」。");
            PromptBox.Focus();
            return;
        }

        if (!Appsetting.IsLogin)
        {
            Ui.Error("提示", "任务需要登录后才能使用 AI 检索。");
            MainWindow.ShowLoginWindow();
            return;
        }

        _running = true;
        // AI 额度不足时不执行任务
        if (!await AiQuotaGate.EnsureCanUseAsync(
                "今日 AI 额度已用完，无法再执行任务",
                "开通会员可无限使用 AI 数据功能。"))
        {
            _running = false;
            return;
        }

        AgentJobState.ClearPreviousVideo(_job, instruction);
        StartBtn.IsEnabled = false;
        StartBtn.Content = "执行中...";
        CancelBtn.Visibility = Visibility.Visible;
        EmptyPanel.Visibility = Visibility.Collapsed;
        JobPanel.Visibility = Visibility.Visible;
        OutcomeBar.Visibility = Visibility.Collapsed;
        JobInstructionText.Text = instruction;
        _job.Instruction = instruction;
        _job.PublishMessage = string.Empty;
        JobSpecText.Text = "正在理解任务...";
        JobStatusBadge.Text = "进行中";

        // A new source for each run; Cancel_Click cancels whichever one is current.
        _cts = new CancellationTokenSource();
        // Dispatcher.Invoke blocks the worker until the UI thread has run each callback, so UI
        // updates happen in the runner's order.
        var runner = new AgentRunner(new AIChatService(), action =>
        {
            Dispatcher.Invoke(action);
        });

        try
        {
            // Task.Run moves the whole run, including its synchronous start, off the UI thread;
            // the await resumes on the UI thread for the catch and finally.
            await Task.Run(() => runner.RunAsync(_job, _cts.Token));
        }
        catch (Exception ex)
        {
            Ui.Error("任务失败", ex.Message);
        }
        finally
        {
            _running = false;
            StartBtn.IsEnabled = true;
            StartBtn.Content = "✨  开始执行任务";
            CancelBtn.Visibility = Visibility.Collapsed;
            // 只要成片已生成就显示成片条，用户才能在这里播放它。
            if (_job.HasOutput)
            {
                OutcomeBar.Visibility = Visibility.Visible;
                OutcomePathText.Text = _job.OutputPath;
                OutcomePublishText.Text = _job.PublishMessage;
                OutcomePublishText.Visibility = _job.HasPublishMessage ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Cancellation is signalled twice: through the token the runner received and through
            // the global Appsetting flag; the catch swallows exceptions thrown by registered
            // cancel callbacks.
            _cts?.Cancel();
            Appsetting.IsCanncelGenerateVideo = true;
            _job.Log("已请求取消...");
        }
        catch
        {
        }
    }

    void OnJobPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes can be raised from the worker thread, so each update is queued to the UI thread;
        // property names not listed are ignored.
        Dispatcher.BeginInvoke(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(AgentJob.Spec):
                    JobSpecText.Text = _job.Spec == null ? "正在理解任务..." : _job.SpecSummary;
                    break;
                case nameof(AgentJob.Status):
                    JobStatusBadge.Text = _job.StatusText;
                    if (_job.Status == AgentJobStatus.Failed)
                    {
                        // On failure the error text replaces the spec summary line.
                        JobSpecText.Text = "失败：" + _job.Error;
                    }
                    break;
                case nameof(AgentJob.OutputPath):
                    // Showing the bar as soon as OutputPath is set lets the video be played before
                    // the run has fully finished.
                    if (_job.HasOutput)
                    {
                        OutcomeBar.Visibility = Visibility.Visible;
                        OutcomePathText.Text = _job.OutputPath;
                    }
                    break;
                case nameof(AgentJob.PublishMessage):
                    OutcomePublishText.Text = _job.PublishMessage;
                    OutcomePublishText.Visibility = _job.HasPublishMessage ? Visibility.Visible : Visibility.Collapsed;
                    break;
            }
        });
    }

    void PlayVideo_Click(object sender, RoutedEventArgs e)
    {
        if (!_job.HasOutput)
        {
            Ui.Error("提示", "成片还没有生成完成。");
            return;
        }
        try
        {
            // Shell execution opens the file with whatever player is associated with its type.
            Process.Start(new ProcessStartInfo(_job.OutputPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Ui.Error("无法播放", ex.Message);
        }
    }

    void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!_job.HasOutput)
        {
            return;
        }
        try
        {
            // /select makes Explorer open the containing folder with the file highlighted; the
            // quotes keep paths with spaces intact.
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                Arguments = $"/select,\"{_job.OutputPath}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Ui.Error("无法打开目录", ex.Message);
        }
    }

    void ImportToStudio_Click(object sender, RoutedEventArgs e)
    {
        // 把这条任务的设置和数据集同步给创作台，避免用户在创作台再设一遍
        if (_job.Spec != null)
        {
            // A dataset is loaded only when the job recorded an id.
            var dataset = string.IsNullOrWhiteSpace(_job.DatasetId) ? null : TimeSeriesStore.LoadDataset(_job.DatasetId);
            // spanFilled is 1 only when ExtendFutureYears reports a positive count toward
            // Spec.EndYear, and then the changed dataset is saved; a null dataset or a count of 0
            // or less leaves storage untouched.
            int spanFilled = (dataset == null || TimeSeriesGapFiller.ExtendFutureYears(dataset, _job.Spec.EndYear) <= 0)
                ? 0
                : 1;
            if (spanFilled > 0)
                TimeSeriesStore.SaveDataset(dataset!);
            // Preferences are applied even when no dataset was loaded, with null passed, but the
            // current dataset id changes only when one exists.
            AgentJobState.ApplyToPreferences(_job.Spec, dataset);
            if (dataset != null)
                TimeSeriesStore.SetCurrentDatasetId(dataset.Id);
        }

        // Runs even when Spec is null, so import always notifies the editor and switches to it.
        CreatVideoView.NotifyCreationChanged();
        MainWindow.Navigate("create");
    }
}
