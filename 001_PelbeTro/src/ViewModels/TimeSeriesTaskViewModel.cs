/*
 * Validates the user's inputs, checks the daily AI gate and a monthly task count, then runs a
 * cancellable collection of yearly figures for a topic and saves the resulting dataset. The
 * monthly counts and the dataset choice are kept in Preferences. StartFetch builds and saves a
 * task, hands it to the fetch service with a progress reporter, and turns the outcome into status
 * text. PauseFetch cancels the shared token source that StartFetch creates for each run. The
 * dataset list is reloaded whenever the page appears or a dataset is saved or deleted.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Microsoft.Maui.Storage;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service;
using PelbeTro.Service.AI;
using PelbeTro.Service.TimeSeries;
using PelbeTro.Services;
using PelbeTro.Views;
using Newtonsoft.Json;

namespace PelbeTro.ViewModels;

public class TimeSeriesTaskViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Monthly run limits: paying accounts get 60 per calendar month and free accounts get one.
    /// </summary>
    private const int VipMonthlyTaskQuota = 60;
    private const int TrialTasksPerMonth = 1;

    // ==================== 字段 ====================

    private string _topic = "";
    private string _unit = "";
    private string _startYear = "";
    private string _endYear = "";
    private string _topN = "15";
    private bool _isRunning;
    private double _progress;
    private string _statusText = "填写主题与年份区间，抓取跨年公开数据。";
    private string _estimateText = "";
    /// <summary>
    /// Exists only while a run is active; StartFetch creates it and its finally block disposes it
    /// and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _cts;

    // ==================== 属性 ====================

    public ObservableCollection<TimeSeriesDataset> Datasets { get; } = new();

    /// <summary>
    /// Topic and both year setters call RefreshEstimate, so the estimate follows the user's typing.
    /// </summary>
    public string Topic { get => _topic; set { _topic = value; OnPropertyChanged(nameof(Topic)); RefreshEstimate(); } }
    public string Unit { get => _unit; set { _unit = value; OnPropertyChanged(nameof(Unit)); } }
    public string StartYear { get => _startYear; set { _startYear = value; OnPropertyChanged(nameof(StartYear)); RefreshEstimate(); } }
    public string EndYear { get => _endYear; set { _endYear = value; OnPropertyChanged(nameof(EndYear)); RefreshEstimate(); } }
    public string TopN { get => _topN; set { _topN = value; OnPropertyChanged(nameof(TopN)); } }

    /// <summary>
    /// CanStart is derived from IsRunning, so its change is raised here too.
    /// </summary>
    public bool IsRunning { get => _isRunning; set { _isRunning = value; OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(CanStart)); } }
    public bool CanStart => !IsRunning;

    public double Progress { get => _progress; set { _progress = value; OnPropertyChanged(nameof(Progress)); } }
    public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(nameof(StatusText)); } }
    public string EstimateText { get => _estimateText; set { _estimateText = value; OnPropertyChanged(nameof(EstimateText)); } }

    // ==================== 事件 ====================

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string n)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    // ==================== 生命周期 ====================

    public void OnPageAppearing()
    {
        ReloadDatasets();
        RefreshEstimate();
    }

    // ==================== 核心功能 ====================

    private void ReloadDatasets()
    {
        try
        {
            // A null result is treated as an empty list; datasets are shown newest first by
            // UpdatedAt.
            var list = TimeSeriesStore.ListDatasets() ?? new();
            Datasets.Clear();
            foreach (var d in list.OrderByDescending(d => d.UpdatedAt))
                Datasets.Add(d);
        }
        catch (Exception)
        {
        }
    }

    private void RefreshEstimate()
    {
        // The estimate stays blank unless both years parse, the end year is not before the start
        // year, and the start year is after 1900.
        if (!int.TryParse(StartYear, out var sy) || !int.TryParse(EndYear, out var ey) || ey < sy || sy <= 1900)
        {
            EstimateText = "";
            return;
        }
        var years = Math.Min(ey - sy + 1, Appsetting.MaxFetchYears);
        // Each year is assumed to take about 8 seconds, rounded up to whole minutes with a floor
        // of 1; for 2000–2023 (24 years, if MaxFetchYears allows it), 24 × 8 = 192 s is 3.2
        // minutes, which shows as 4.
        var minutes = Math.Max(1, (int)Math.Ceiling(years * 8.0 / 60.0));
        EstimateText = $"将抓取 {years} 年，约 {years} 次 AI 联网调用，预计 {minutes} 分钟";
    }

    /// <summary>开始抓取</summary>
    public async void StartFetch()
    {
        // Blocks a second run while one is active.
        if (IsRunning) return;
        var topic = Topic.Trim();
        if (topic.Length < 2)
        {
            Core.Ui.Error("提示", "请填写主题");
            return;
        }
        if (!int.TryParse(StartYear, out var sy) || sy < 1900 || sy > DateTime.Now.Year)
        {
            Core.Ui.Error("提示", "起始年份不合法");
            return;
        }
        if (!int.TryParse(EndYear, out var ey) || ey < sy)
        {
            Core.Ui.Error("提示", "结束年份不合法");
            return;
        }
        if (ey - sy + 1 > Appsetting.MaxFetchYears)
        {
            Core.Ui.Error("提示", $"年份跨度最多 {Appsetting.MaxFetchYears} 年");
            return;
        }
        if (!int.TryParse(TopN, out var topN) || topN < 3 || topN > 30)
        {
            Core.Ui.Error("提示", "条数需在 3~30 之间");
            return;
        }
        if (string.IsNullOrWhiteSpace(Appsetting.AccessToken))
        {
            Core.Ui.Error("提示", "请先登录");
            return;
        }
        // The daily AI gate is only checked here; it is consumed further down, and only after a
        // run produces data.
        IsRunning = true;
        var canUse = await AiQuotaGate.EnsureCanUseAsync("今日 AI 额度已用完，无法继续抓取数据", "开通会员可无限使用 AI 数据功能。");
        IsRunning = false;
        if (!canUse)
        {
            return;
        }
        if (!IsVipAccount())
        {
            // Reserving raises the month's count at once, before the fetch runs, so a run that
            // fails or is paused still uses that month's slot.
            if (!TryReserveMonthly("TimeSeriesTrialMonth", "TimeSeriesTrialCount", TrialTasksPerMonth))
            {
                if (Core.Ui.Confirm(
                        "额度已用完",
                        $"本月免费跨年任务额度已用完（{TrialTasksPerMonth}/月）。\n\n开通会员每月可用 {VipMonthlyTaskQuota} 次，是否现在开通？",
                        "去开通会员", "取消"))
                    _ = Core.DesktopUi.GoToAsync("membership");
                return;
            }
        }
        else if (!TryReserveMonthly("TimeSeriesVipMonth", "TimeSeriesVipCount", VipMonthlyTaskQuota))
        {
            Core.Ui.Error("提示", $"本月会员任务额度已用完（{VipMonthlyTaskQuota}/月）");
            return;
        }

        // Running state is set before the try block so that the finally block always clears it,
        // whatever the outcome.
        IsRunning = true;
        Progress = 0;
        StatusText = "正在创建抓取任务...";
        AiFetchOutcome? outcome = null;
        try
        {
            var task = AiFetchTask.Create(topic, Unit.Trim(), sy, ey, topN, Appsetting.FetchBatchYears, "");
            // The task is saved before the run starts, so it exists in the store even if the run
            // is cancelled or fails.
            TimeSeriesStore.SaveTask(task);
            _cts = new CancellationTokenSource();
            var fetcher = new AiTimeSeriesFetchService(new AIChatService());
            // Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // these property updates are safe for binding.
            var progress = new Progress<AiFetchProgress>(p =>
            {
                // The bar moves only when the range spans more than one year; for 2010–2019 with 4
                // years done, 4 / 10 gives 0.4.
                if (p.Task is { } t && t.EndYear > t.StartYear)
                {
                    var done = t.CompletedYears;
                    var total = t.EndYear - t.StartYear + 1;
                    Progress = Math.Clamp((double)done / Math.Max(1, total), 0, 1);
                }
                // A blank message keeps the previous status text.
                StatusText = string.IsNullOrWhiteSpace(p.Message) ? StatusText : p.Message;
            });
            StatusText = $"正在抓取 {topic}...";
            outcome = await fetcher.RunAsync(task, progress, _cts.Token);
            var ds = outcome?.Dataset;
            // A run counts as a success only if it returns a dataset with at least one year; then
            // the dataset and the updated task are stored, the list is refreshed and the daily AI
            // quota is consumed.
            if (ds is not null && ds.YearCount > 0)
            {
                TimeSeriesStore.SaveDataset(ds);
                TimeSeriesStore.SaveTask(outcome?.Task!);
                ReloadDatasets();
                await AiQuotaGate.ConsumeAsync();
                StatusText = $"✅ 完成：{ds.DisplayTitle}（{ds.YearCount} 年 × {ds.SeriesNames().Count} 系列）";
                Core.DesktopUi.Toast("跨年数据抓取完成，可在创作页选「跨年榜单」出片");
            }
            else if (outcome?.Cancelled == true)
            {
                StatusText = "已暂停。可稍后点「继续抓取」接着跑。";
            }
            else
            {
                StatusText = string.IsNullOrWhiteSpace(outcome?.Error)
                    ? "抓取未产出有效数据，可稍后点「继续抓取」重试。"
                    : $"抓取失败：{outcome!.Error}";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation can arrive as this exception or as outcome.Cancelled, and both paths
            // show the same paused message.
            StatusText = "已暂停。可稍后点「继续抓取」接着跑。";
        }
        catch (Exception ex)
        {
            StatusText = $"抓取失败：{ex.Message}";
        }
        finally
        {
            IsRunning = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    public void PauseFetch()
    {
        // Cancels only during a run; the service sees the cancellation through the token passed to
        // RunAsync.
        if (IsRunning) _cts?.Cancel();
    }

    /// <summary>应用数据集到当前创作</summary>
    public void UseDataset(TimeSeriesDataset dataset)
    {
        try
        {
            // The dataset choice and its titles are written to Preferences, the chart type is set
            // to "race", and then the app moves to the create page.
            TimeSeriesStore.SetCurrentDatasetId(dataset.Id);
            Preferences.Set("SwitchChartTypeVal", "race");
            Preferences.Set("AIMainTitle", dataset.MainTitle ?? "");
            Preferences.Set("AISubTitle1", dataset.SubTitle1 ?? "");
            Preferences.Set("AISubTitle2", dataset.SubTitle2 ?? "");
            // The category keys are written only when ClassifyId is positive; otherwise they keep
            // their earlier values.
            if (dataset.ClassifyId > 0)
            {
                Preferences.Set("AIClassifyId", dataset.ClassifyId.ToString());
                Preferences.Set("AIClassifyTitle", dataset.ClassifyTitle ?? "");
                Preferences.Set("SelectVideoClassify",
                    JsonConvert.SerializeObject(new Models.ClassifyModel { Id = dataset.ClassifyId, Title = dataset.ClassifyTitle }));
            }
            Preferences.Set("IsDatafromAI", "true");
            Preferences.Set("IsAIContentSource", "true");
            Core.DesktopUi.Toast("已切换到跨年榜单，去创作页生成视频");
            _ = Core.DesktopUi.GoToAsync("create");
        }
        catch (Exception ex)
        {
            Core.Ui.Error("错误", $"应用数据集失败: {ex.Message}");
        }
    }

    /// <summary>删除数据集</summary>
    public void DeleteDataset(TimeSeriesDataset dataset)
    {
        // Nothing is deleted unless the user confirms.
        if (!Core.Ui.Confirm("删除确认", $"确定删除「{dataset.DisplayTitle}」吗？"))
            return;
        TimeSeriesStore.DeleteDataset(dataset.Id);
        ReloadDatasets();
    }

    // ==================== 辅助方法 ====================

    private static bool IsVipAccount()
    {
        try
        {
            var raw = Preferences.Get("UserLoginInfo", null);
            if (string.IsNullOrWhiteSpace(raw)) return false;
            var info = JsonConvert.DeserializeObject<Models.UserLoginInfo>(raw);
            // The account counts as paying only when the stored login JSON has UserInfo.Level of 1
            // or more; a missing entry, a missing field or a parse error all mean a free account.
            return info?.UserInfo?.Level is >= 1;
        }
        catch { return false; }
    }

    private static bool TryReserveMonthly(string monthKey, string countKey, int limit)
    {
        // The month key uses local time as "yyyy-MM"; a new month resets the stored count to 0
        // before it is checked.
        var month = DateTime.Now.ToString("yyyy-MM");
        if (Preferences.Get(monthKey, "") != month)
        {
            Preferences.Set(monthKey, month);
            Preferences.Set(countKey, 0);
        }
        var used = Preferences.Get(countKey, 0);
        // With a limit of 1, the first call in a month reads 0, stores 1 and returns true; the
        // next call reads 1 and returns false.
        if (used >= limit) return false;
        Preferences.Set(countKey, used + 1);
        return true;
    }
}
