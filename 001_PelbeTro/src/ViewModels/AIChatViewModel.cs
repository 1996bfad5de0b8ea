/*
 * View model for the AI chat screen. It holds the message list, the input text, the active command
 * chip, the trending-topic panel state and the membership and quota badge, and exposes them
 * through INotifyPropertyChanged properties and ICommand properties. The constructor resolves the
 * chat service, builds the category list and wires every command to its async handler. It then
 * calls LoadChatHistory and InitializeTrendingTopicsOnStartup and starts a background quota
 * refresh. Quota and membership results are written into ServerTotalQuota, ServerRemainingCount,
 * IsVip and IsVipStatusLoading, and each of these setters calls NotifyUsageChanged so the badge
 * text, badge color, exhaustion state and send availability update together.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using PelbeTro.Core;
using PelbeTro.Models;
using PelbeTro.Service.AI;
using PelbeTro.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Windows.Storage;
using Windows.Storage.Pickers;
namespace PelbeTro.ViewModels
{
    public partial class AIChatViewModel : INotifyPropertyChanged
    {
        const string TRENDING_TOPICS_KEY_PREFIX = "AI_Trending_Topics_Cache_";
        const string TRENDING_TOPICS_TIME_KEY_PREFIX = "AI_Trending_Topics_Cache_Time_";
        const string AI_CHAT_TUTORIAL_SHOWN_KEY = "AI_CHAT_TUTORIAL_SHOWN_KEY";
        public static string MembershipStatusUrl => Appsetting.AtServer("https://api.quota-service.example/api/payment/membership/status");

        /// <summary>
        /// Literal command markers. ExtractCommandFromText finds them anywhere in the input with an
        /// ordinal search, and SetActiveCommand only accepts values that appear in CommandCatalog.
        /// </summary>
        public const string CardCommandPrefix = "@生成卡片";
        public const string ChartCommandPrefix = "@生成榜单";
        public const string YearLineCommandPrefix = "@生成跨年线形图";
        public const string YearPieCommandPrefix = "@生成跨年饼图";

        bool _pendingPieImport = false;

        private bool _isSecurityModeOn;
        private bool _isAttachmentPanelVisible;

        private string _inputText;
        private bool _isLoading;
        private bool _isLoadingTrendingTopics;
        private string _trendingStatusText;
        private bool _isTutorialVisible;

        private bool _isFunctionMenuVisible = false;
        private bool _isVip;
        private bool _isVipStatusLoading;

        /// <summary>
        /// Server-reported daily counts, with 0 as the default. They are only treated as real once
        /// _quotaKnown becomes true.
        /// </summary>
        private int _serverTotalQuota;
        private int _serverRemainingCount;

        private ObservableCollection<ChatMessage> _messages;
        private readonly IAIChatService _aiChatService;
        private List<ChatHistoryItem> _chatHistory;

        private UploadedLocalFile _uploadedFile;

        /// <summary>
        /// Stays false until a server reply carries counts. IsQuotaExhausted depends on it, so the
        /// default 0 remaining never blocks the user before the first answer arrives.
        /// </summary>
        private bool _quotaKnown = false;
        /// <summary>
        /// Prompt preamble for attached local files. It tells the model that the workbook is the
        /// only data source, that values and names must be copied verbatim with their units, and
        /// that the locally built year-by-category summary sheet should be used as-is instead of
        /// re-aggregating detail rows.
        /// </summary>
        const string AttachmentRules =
    "【本地数据使用规则（最高优先级，覆盖其他一切联网检索要求）】\n" +
    "1. 严禁联网检索：下方本地文件数据是本次任务的唯一数据源。\n" +
    "2. 严禁编造、严禁改动任何数值与名称：只能原样引用（保留数值精度与单位后缀）。\n" +
    "3. 你的唯一任务是把这些数据整理成本提示词要求的输出格式。\n" +
    "4. 工作簿可能含多张工作表（明细表 / 年度汇总表 / 类型汇总表）：优先使用信息最完整、最贴合任务的工作表。\n" +
    "5. 标注「自动年度汇总」的表是 App 在本地按 年份×类目 精确聚合的结果 —— 有它就**直接抄它的数值**，不要自己再对明细行做聚合。";

        /// <summary>
        /// Runs the toast on the main thread because callers such as
        /// ConsumeQuotaAfterAiSuccessAsync may resume off the UI thread. Failures in both the
        /// dispatch and the toast are swallowed, so a toast never throws into its caller.
        /// </summary>
        private static async Task ShowToastSafeAsync(string message, int duration = 0, double textSize = 14)
        {
            try
            {
                await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
                {
                    try { Core.DesktopUi.Toast(message); } catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// The order of steps matters here. The collections are created first, the service lookup
        /// can abort construction, and the commands are assigned before anything sets InputText or
        /// IsLoading, because those setters cast the commands directly.
        /// </summary>
        public AIChatViewModel()
        {
            Messages = new ObservableCollection<ChatMessage>();
            _chatHistory = new List<ChatHistoryItem>();
            TrendingTopics = new ObservableCollection<string>();

            // Construction fails with InvalidOperationException when no IAIChatService is
            // registered, so an instance never exists without the service.
            _aiChatService = DependencyService.Get<IAIChatService>();
            if (_aiChatService == null)
            {
                throw new InvalidOperationException("IAIChatService 未注册。");
            }

            TopicCategories = new ObservableCollection<TopicCategoryItem>
{
    new TopicCategoryItem { Name = "时政" },
    new TopicCategoryItem { Name = "国际时政" },
    new TopicCategoryItem { Name = "娱乐" },
    new TopicCategoryItem { Name = "游戏" },
    new TopicCategoryItem { Name = "体育" },
    new TopicCategoryItem { Name = "科技" },
    new TopicCategoryItem { Name = "生活" },
    new TopicCategoryItem { Name = "教育" },
    new TopicCategoryItem { Name = "财经" },
    new TopicCategoryItem { Name = "旅游" },
    new TopicCategoryItem { Name = "历史" },
    new TopicCategoryItem { Name = "两性情感" },
    new TopicCategoryItem { Name = "心理" },
    new TopicCategoryItem { Name = "网络热梗" },
    new TopicCategoryItem { Name = "军事" },
    new TopicCategoryItem { Name = "二次元" },
    new TopicCategoryItem { Name = "音乐" },
    new TopicCategoryItem { Name = "影视" },
    new TopicCategoryItem { Name = "购物" }
};

            // Preselects the first category in the list, so SelectedCategory and TrendingTitle
            // have values before the trending topics are initialized further down.
            if (TopicCategories.Count > 0)
                SetSelectedCategory(TopicCategories[0].Name, false);
            // This command can execute only while CanSend is true. The InputText and IsLoading
            // setters call ChangeCanExecute so the button state follows them.
            SendCommand = new Command(async () => await SendMessage(), () => CanSend);
            NumberClickCommand = new Command<string>(OnNumberClick);
            LoadMoreCommand = new Command(() => { });
            ClearHistoryCommand = new Command(async () => await ClearChatHistory());
            // Disabled while trending topics are loading. The IsLoadingTrendingTopics setter
            // refreshes its CanExecute.
            RefreshTrendingTopicsCommand = new Command(async () => await LoadTrendingTopicsAsync(forceRefresh: true), () => !IsLoadingTrendingTopics);
            SelectTrendingTopicCommand = new Command<string>(async (t) => await OnSelectTrendingTopicAsync(t));
            SelectCategoryCommand = new Command<TopicCategoryItem>(async (c) => await OnSelectCategoryAsync(c));
            DismissTutorialCommand = new Command(DismissTutorial);
            ClearInputCommand = new Command(ClearInput, () => CanClearInput);

            PickLocalFileCommand = new Command(async () => await PickLocalFileAsync());
            RemoveAttachmentCommand = new Command(RemoveAttachment);
            ToggleSecurityModeCommand = new Command(async () => await ToggleSecurityModeAsync());
            SwitchActiveCommandCommand = new Command(async () => await SwitchActiveCommandAsync());

            ToggleFunctionMenuCommand = new Command(ToggleFunctionMenu);
            DismissFunctionMenuCommand = new Command(() => IsFunctionMenuVisible = false);
            SelectFunctionCommand = new Command<string>(async (cmd) => await OnSelectFunctionAsync(cmd));

            // The binding passes the parameter as object. Anything that is not a ChatMessage is
            // ignored.
            OneClickImportDataCommand = new Command(async o =>
            {
                if (!(o is ChatMessage m)) return;
                await ImportChartDataAsync(m);
            });

            // Chooses the primary import by content kind. Year-line content is tested first, so a
            // message flagged as both year-line and card goes to the year-line import. Anything
            // else becomes a chart import.
            SmartImportCommand = new Command(async o =>
            {
                if (!(o is ChatMessage m)) return;
                if (m.IsYearLineContent) await ImportYearLineDataAsync(m);
                else if (m.IsCardContent) await ImportCardsFromMessageAsync(m);
                else await ImportChartDataAsync(m);
            });
            // Offers the opposite action of SmartImportCommand: year-line or card content goes to
            // the chart import, and everything else goes to the card import.
            SecondaryImportCommand = new Command(async o =>
            {
                if (!(o is ChatMessage m)) return;
                if (m.IsYearLineContent || m.IsCardContent) await ImportChartDataAsync(m);
                else await ImportCardsFromMessageAsync(m);
            });

            // The quota check runs before anything is built. The topic falls back from the
            // parameter to SelectedCategory and then to "科技". For example, with a null parameter
            // and SelectedCategory "体育", the input becomes "生成体育卡片". _pendingCardPrompt is
            // assigned before SendMessage runs. All exceptions are swallowed.
            GenerateCardsAiCommand = new Command(async o =>
            {
                if (IsQuotaExhausted)
                {
                    await ShowQuotaExhaustedPromptAsync();
                    return;
                }
                try
                {
                    string topic = o as string;
                    if (string.IsNullOrWhiteSpace(topic))
                        topic = SelectedCategory;
                    if (string.IsNullOrWhiteSpace(topic))
                        topic = "科技";
                    Preferences.Set("AICardTopic", topic);
                    _pendingCardPrompt = await BuildCardGenerationPromptAsync(topic);
                    InputText = "生成" + topic + "卡片";
                    await SendMessage();
                }
                catch { }
            });

            LoadChatHistory();
            InitializeTrendingTopicsOnStartup();
            IsTutorialVisible = false;
            // 后台刷新服务器端剩余次数（仅用于前端展示，以服务器为准）
            _ = Task.Run(async () => { await RefreshServerQuotaAsync(); });
        }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the same collection is
        /// assigned again.
        /// </summary>
        public ObservableCollection<ChatMessage> Messages
        {
            get => _messages;
            set
            {
                _messages = value;
                OnPropertyChanged(nameof(Messages));
            }
        }

        public ObservableCollection<string> TrendingTopics { get; }
        public ObservableCollection<TopicCategoryItem> TopicCategories { get; }

        public ICommand SendCommand { get; }
        public ICommand NumberClickCommand { get; }
        public ICommand LoadMoreCommand { get; }
        public ICommand ClearHistoryCommand { get; }
        public ICommand RefreshTrendingTopicsCommand { get; }
        public ICommand SelectTrendingTopicCommand { get; }
        public ICommand SelectCategoryCommand { get; }
        public ICommand DismissTutorialCommand { get; }
        public ICommand OneClickImportDataCommand { get; }
        public ICommand SmartImportCommand { get; }   // 默认动作：生成图表 / 生成卡片
        public ICommand SecondaryImportCommand { get; } // 次级动作：生成卡片 / 生成图表
        public ICommand GenerateCardsAiCommand { get; }

        public ICommand ClearInputCommand { get; }
        public ICommand PickLocalFileCommand { get; }
        public ICommand RemoveAttachmentCommand { get; }
        public ICommand ToggleSecurityModeCommand { get; }
        public ICommand SwitchActiveCommandCommand { get; }
        public ICommand ToggleFunctionMenuCommand { get; }
        public ICommand DismissFunctionMenuCommand { get; }
        public ICommand SelectFunctionCommand { get; }

        /// <summary>
        /// Supplied by the page with the shape of an action sheet: title, cancel label, destruction
        /// label and buttons. It returns the chosen label. The menu methods return silently while
        /// it is null.
        /// </summary>
        public Func<string, string, string, string[], Task<string>> RequestActionSheetFunc { get; set; }

        public bool IsFunctionMenuVisible
        {
            get => _isFunctionMenuVisible;
            set
            {
                if (_isFunctionMenuVisible == value) return;
                _isFunctionMenuVisible = value;
                OnPropertyChanged(nameof(IsFunctionMenuVisible));
            }
        }


        /// <summary>
        /// async void because it is bound to a Command. It shows an action sheet instead of
        /// flipping IsFunctionMenuVisible. The quota check runs after a choice is made, so every
        /// option, including navigation to the cross-year ranking page, is blocked when the quota
        /// is exhausted.
        /// </summary>
        private async void ToggleFunctionMenu()
        {
            if (RequestActionSheetFunc == null)
                return;
            var action = await RequestActionSheetFunc(
                "选择功能",
                "取消",
                null,
                new[] { "生成滚动卡片", "生成数据榜单", "跨年份榜单", "跨年份线形图", "跨年份饼图" });
            // A dismissed sheet can return null or the cancel label. Both end the method without
            // any action.
            if (string.IsNullOrWhiteSpace(action) || action == "取消")
                return;
            if (IsQuotaExhausted)
            {
                await ShowQuotaExhaustedPromptAsync();
                return;
            }
            if (action == "生成滚动卡片")
            {
                await OnSelectFunctionAsync(CardCommandPrefix);
            }
            else if (action == "生成数据榜单")
            {
                await OnSelectFunctionAsync(ChartCommandPrefix);
            }
            else if (action == "跨年份线形图")
            {
                await OnSelectFunctionAsync(YearLineCommandPrefix);
            }
            else if (action == "跨年份饼图")
            {
                await OnSelectFunctionAsync(YearPieCommandPrefix);
            }
            else if (action == "跨年份榜单")
            {
                // Navigation only happens when Appsetting.CurrentPage is a Page. Otherwise the
                // choice does nothing.
                if (Appsetting.CurrentPage is Page page)
                    await page.Navigation.PushAsync(new Pages.TimeSeriesTaskPage());
            }
        }

        /// <summary>
        /// Charges one use after an AI reply has already been delivered. VIP users are not charged,
        /// and neither is a request made while the membership check is still running.
        /// </summary>
        private async Task ConsumeQuotaAfterAiSuccessAsync()
        {
            if (IsVip || IsVipStatusLoading)
                return;

            var quota = await AiQuotaService.TryConsumeAsync();
            // The counts are copied whenever the server returns them, even when the consume itself
            // fails, so the badge reflects the server's numbers.
            if (quota.HasCounts)
            {
                ServerTotalQuota = quota.TotalQuota;
                ServerRemainingCount = quota.RemainingCount;
                _quotaKnown = true;
            }
            // A failure never takes back the finished result. The toast tells apart a known
            // exhausted quota (counts present) from an unreachable server (no counts).
            if (!quota.Success)
            {
                await ShowToastSafeAsync(quota.HasCounts
                    ? "今日 AI 额度已用完，本次已为你完成；下次使用需开通会员"
                    : "本次已完成，但暂时无法确认剩余额度，请检查网络");
            }
        }

        public string ActiveCommandPrefix
        {
            get
            {
                if (!string.IsNullOrEmpty(_activeCommand))
                    return _activeCommand;
                var inputRaw = InputText;
                if (string.IsNullOrEmpty(inputRaw))
                    return string.Empty;
                var extracted = ExtractCommandFromText(inputRaw.Trim());
                return extracted.HasValue ? extracted.Value.prefix : string.Empty;
            }
        }

        static (string prefix, string rest)? ExtractCommandFromText(string input)
        {
            if (string.IsNullOrEmpty(input)) return null;
            string[] prefixes = { YearPieCommandPrefix, YearLineCommandPrefix, CardCommandPrefix, ChartCommandPrefix };
            foreach (var p in prefixes)
            {
                int i = input.IndexOf(p, StringComparison.Ordinal);
                if (i >= 0)
                {
                    string pre = input.Substring(0, i).Trim();
                    string post = input.Substring(i + p.Length).Trim();
                    // Empty pieces are dropped before joining, so a bare prefix gives an empty
                    // rest and no stray spaces appear. For example, "@生成卡片" alone gives rest "".
                    string rest = string.Join(" ", new[] { pre, post }.Where(s => s.Length > 0)).Trim();
                    return (p, rest);
                }
            }

            return null;
        }

        /// <summary>
        /// If the input already holds a typed prefix followed by other text, the prefix is removed
        /// and the remaining text is written back before the chip is set, so the command is not
        /// carried twice. When the input is only a prefix, rest is empty and the input is left as
        /// it is.
        /// </summary>
        private async Task OnSelectFunctionAsync(string commandPrefix)
        {
            IsFunctionMenuVisible = false;
            if (string.IsNullOrWhiteSpace(commandPrefix))
                return;

            var parsed = ExtractCommandFromText((InputText ?? string.Empty).Trim());
            if (parsed.HasValue && !string.IsNullOrWhiteSpace(parsed.Value.rest))
            {
                await SetInputTextSafelyAsync(parsed.Value.rest);
            }

            SetActiveCommand(commandPrefix);
            FocusMessageInput();
        }

        public bool IsCommandChipVisible => !string.IsNullOrEmpty(_activeCommand);
        /// <summary>
        /// CommandCatalog entries are used as (prefix, chip text, menu label). The chip text falls
        /// back to empty when no entry matches _activeCommand.
        /// </summary>
        public string CommandChipText => CommandCatalog.FirstOrDefault(c => c.Item1 == _activeCommand).Item2 ?? string.Empty;

        /// <summary>
        /// A prefix that is not in CommandCatalog is normalized to empty, which clears the chip.
        /// Setting the current value again raises no events.
        /// </summary>
        void SetActiveCommand(string prefix)
        {
            string next = CommandCatalog.Any(c => c.Item1 == prefix) ? prefix : string.Empty;
            if (_activeCommand == next)
                return;
            _activeCommand = next;
            OnPropertyChanged(nameof(IsCommandChipVisible));
            OnPropertyChanged(nameof(CommandChipText));
        }

        /// <summary>
        /// Builds the menu from the catalog labels plus two extra entries. Unlike
        /// ToggleFunctionMenu, this menu checks the quota only before navigating to the cross-year
        /// ranking page. Choosing an ordinary command only sets the chip.
        /// </summary>
        async Task SwitchActiveCommandAsync()
        {
            if (RequestActionSheetFunc == null)
                return;
            var labels = CommandCatalog.Select(c => c.Item3).ToList();
            labels.Add("跨年份榜单（条形竞赛图）");
            labels.Add("取消指令（普通对话）");
            var action = await RequestActionSheetFunc(
                "切换功能指令",
                "返回",
                null,
                labels.ToArray());
            if (string.IsNullOrWhiteSpace(action) || action == "返回")
                return;
            // The two extra entries are matched with StartsWith on their leading words, because
            // their labels carry extra descriptive text in parentheses.
            if (action.StartsWith("取消指令"))
            {
                SetActiveCommand(string.Empty);
                return;
            }
            if (action.StartsWith("跨年份榜单"))
            {
                if (IsQuotaExhausted)
                {
                    await ShowQuotaExhaustedPromptAsync();
                    return;
                }
                if (Appsetting.CurrentPage is Page page)
                    await page.Navigation.PushAsync(new Pages.TimeSeriesTaskPage());
                return;
            }
            var target = CommandCatalog.FirstOrDefault(c => c.Item3 == action);
            // If the label matches no catalog entry, the chip is left unchanged and the input
            // still receives focus.
            if (target.Item1 != null)
                SetActiveCommand(target.Item1);
            FocusMessageInput();
        }

        /// <summary>
        /// When the chat page is current, the text goes through the page's own fill method.
        /// Otherwise the property is set directly.
        /// </summary>
        async Task SetInputTextSafelyAsync(string text)
        {
            if (Appsetting.CurrentPage is Pages.AIChatPage page)
                await page.SafeFillInputTextAsync(text);
            else
                InputText = text;
        }

        /// <summary>
        /// Focus is best effort. Any exception from the page is swallowed.
        /// </summary>
        void FocusMessageInput()
        {
            try
            {
                if (Appsetting.CurrentPage is Pages.AIChatPage page)
                    page.FocusMessageInput();
            }
            catch { }
        }

        public string CurrentModelName
        {
            get => _currentModelName;
            set
            {
                if (_currentModelName == value) return;

                _currentModelName = value;
                OnPropertyChanged(nameof(CurrentModelName));
            }
        }

        /// <summary>
        /// The badge, the exhaustion state and send availability all depend on this value, so every
        /// change runs NotifyUsageChanged.
        /// </summary>
        public bool IsVip
        {
            get => _isVip;
            set
            {
                if (_isVip == value)
                    return;
                _isVip = value;
                OnPropertyChanged(nameof(IsVip));
                NotifyUsageChanged();
            }
        }

        public bool IsVipStatusLoading
        {
            get => _isVipStatusLoading;
            set
            {
                if (_isVipStatusLoading == value)
                    return;
                _isVipStatusLoading = value;
                OnPropertyChanged(nameof(IsVipStatusLoading));
                NotifyUsageChanged();
            }
        }

        public int ServerTotalQuota
        {
            get => _serverTotalQuota;
            set
            {
                if (_serverTotalQuota == value) return;
                _serverTotalQuota = value;
                OnPropertyChanged(nameof(ServerTotalQuota));
                NotifyUsageChanged();
            }
        }

        public int ServerRemainingCount
        {
            get => _serverRemainingCount;
            set
            {
                if (_serverRemainingCount == value) return;
                _serverRemainingCount = value;
                OnPropertyChanged(nameof(ServerRemainingCount));
                NotifyUsageChanged();
            }
        }

        /// <summary>
        /// The checks go in order of priority: the loading text, then the VIP text, then the
        /// counts. For example, 3 remaining out of 5 shows "今日剩余 3/5 次".
        /// </summary>
        public string UsageDisplayText
        {
            get
            {
                if (IsVipStatusLoading)
                    return "查询会员状态...";
                if (IsVip)
                    return "👑 VIP 无限使用";
                return $"今日剩余 {ServerRemainingCount}/{ServerTotalQuota} 次";
            }
        }

        /// <summary>
        /// Colors are ARGB hex values with alpha first. The red tint appears at 1 or fewer
        /// remaining, which also covers 0 and the default before any quota is known.
        /// </summary>
        public Color UsageBadgeBgColor
        {
            get
            {
                if (IsVipStatusLoading)
                    return Color.FromArgb("#33FFFFFF");
                if (IsVip)
                    return Color.FromArgb("#55FFD700");
                if (ServerRemainingCount <= 1)
                    return Color.FromArgb("#55FF4444");
                return Color.FromArgb("#33FFFFFF");
            }
        }

        /// <summary>
        /// Allows AI use while the membership check is still running, for VIP users, and when at
        /// least one use remains.
        /// </summary>
        public bool CanUseAi => IsVipStatusLoading || IsVip || ServerRemainingCount > 0;

        /// <summary>
        /// VIP users are never exhausted. Non-VIP users are only exhausted once the server has
        /// reported counts and the remaining count is 0 or below.
        /// </summary>
        public bool IsQuotaExhausted => !IsVip && _quotaKnown && ServerRemainingCount <= 0;
        /// <summary>
        /// When the total is 0 or below, the reason leaves out the counts. For example, 0 remaining
        /// out of 10 gives the reason with "（0/10 次）".
        /// </summary>
        public string QuotaExhaustedReason =>
            ServerTotalQuota <= 0
                ? "今日 AI 额度已用完"
                : $"今日 AI 额度已用完（{ServerRemainingCount}/{ServerTotalQuota} 次）";

        Task ShowQuotaExhaustedPromptAsync()
        {
            return PelbeTro.Services.QuotaPromptService.ShowQuotaExhaustedAsync(
                QuotaExhaustedReason,
                "开通会员可无限使用 AI 数据功能。");
        }

        /// <summary>
        /// One place that re-raises every property derived from the VIP state and the counts, and
        /// refreshes the CanExecute of both commands. The as casts with ?. do nothing while a
        /// command is still unassigned.
        /// </summary>
        void NotifyUsageChanged()
        {
            OnPropertyChanged(nameof(UsageDisplayText));
            OnPropertyChanged(nameof(UsageBadgeBgColor));
            OnPropertyChanged(nameof(CanUseAi));
            OnPropertyChanged(nameof(IsQuotaExhausted));
            OnPropertyChanged(nameof(QuotaExhaustedReason));
            OnPropertyChanged(nameof(CanSend));
            (SendCommand as Command)?.ChangeCanExecute();
            (RefreshTrendingTopicsCommand as Command)?.ChangeCanExecute();
        }

        /// <summary>
        /// Without a stored token the user is marked non-VIP and no request is sent. A non-success
        /// status, an empty body, an unreadable response or any exception also results in non-VIP.
        /// The finally block always clears the loading flag, including the early returns.
        /// </summary>
        public async Task RefreshVipStatusAsync()
        {
            try
            {
                var token = GetAccessToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    IsVip = false;
                    return;
                }

                IsVipStatusLoading = true;
                using var request = new HttpRequestMessage(HttpMethod.Get, MembershipStatusUrl);
                request.Headers.Accept.ParseAdd("application/json");
                // The stored token is sent as the raw Authorization value. TryAddWithoutValidation
                // accepts it even when it has no scheme prefix.
                request.Headers.TryAddWithoutValidation("Authorization", token.Trim());
                using var response = await _apiHttpClient.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead);
                var responseText = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.Unauthorized
                    || !response.IsSuccessStatusCode
                    || string.IsNullOrWhiteSpace(responseText))
                {
                    IsVip = false;
                    return;
                }

                var status = Newtonsoft.Json.JsonConvert.DeserializeObject<MembershipStatusResponse>(responseText);
                if (status == null)
                {
                    IsVip = false;
                    return;
                }

                // Expiry comes from the server flag, or from EndTime parsed as local time. For
                // example, IsExpired false with an EndTime earlier than DateTime.Now still counts
                // as expired. An EndTime that cannot be parsed leaves the flag as the only test.
                bool expired = status.IsExpired;
                if (!expired
                    && !string.IsNullOrWhiteSpace(status.EndTime)
                    && DateTime.TryParse(status.EndTime, out var end))
                {
                    expired = end < DateTime.Now;
                }

                IsVip = status.IsVip && !expired;
            }
            catch
            {
                IsVip = false;
            }
            finally
            {
                IsVipStatusLoading = false;
            }
        }

        /// <summary>
        /// A null result leaves the previous counts and _quotaKnown unchanged, so a failed refresh
        /// never resets the badge.
        /// </summary>
        public async Task RefreshServerQuotaAsync()
        {
            var quota = await AiQuotaService.TryGetRemainingAsync();
            if (!quota.HasValue)
                return;
            ServerTotalQuota = quota.Value.TotalQuota;
            ServerRemainingCount = quota.Value.RemainingCount;
            _quotaKnown = true;
        }

        /// <summary>
        /// Reads the stored login JSON. Missing data, data that fails to parse or a missing token
        /// all return null, and no exception ever escapes.
        /// </summary>
        private string GetAccessToken()
        {
            try
            {
                var data = Preferences.Get("UserLoginInfo", null);
                if (string.IsNullOrWhiteSpace(data))
                    return null;
                var user = Newtonsoft.Json.JsonConvert.DeserializeObject<UserLoginInfo>(data);
                return user?.AccessToken;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The membership and quota checks are independent, so they run in parallel and the page
        /// waits for both.
        /// </summary>
        public async Task OnPageAppearingAsync()
        {
            await Task.WhenAll(
                RefreshVipStatusAsync(),
                RefreshServerQuotaAsync());
        }

        public bool IsTutorialVisible
        {
            get => _isTutorialVisible;
            set
            {
                if (_isTutorialVisible == value)
                    return;

                _isTutorialVisible = value;
                OnPropertyChanged(nameof(IsTutorialVisible));
            }
        }

        bool _isCardImporting;
        public bool IsCardImporting
        {
            get => _isCardImporting;
            set
            {
                if (_isCardImporting == value) return;
                _isCardImporting = value;
                OnPropertyChanged(nameof(IsCardImporting));
            }
        }

        public string CardImportStatusText
        {
            get => _cardImportStatusText;
            set
            {
                if (_cardImportStatusText == value) return;
                _cardImportStatusText = value;
                OnPropertyChanged(nameof(CardImportStatusText));
            }
        }

        /// <summary>
        /// The setter also raises TrendingTitle, because that title is built from this value.
        /// </summary>
        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                _selectedCategory = value;
                OnPropertyChanged(nameof(SelectedCategory));
                OnPropertyChanged(nameof(TrendingTitle));
            }
        }

        public string TrendingTitle => $"🔥 {SelectedCategory} 热门话题（Top 10）";

        /// <summary>
        /// The panel is shown while topics exist, while a load is running or while a status message
        /// is set. The loading and status setters raise this property.
        /// </summary>
        public bool IsTrendingPanelVisible =>
            TrendingTopics.Count > 0
            || IsLoadingTrendingTopics
            || !string.IsNullOrWhiteSpace(TrendingStatusText);

        /// <summary>
        /// The setter casts RefreshTrendingTopicsCommand directly, so the command has to be
        /// assigned before this property is set.
        /// </summary>
        public bool IsLoadingTrendingTopics
        {
            get => _isLoadingTrendingTopics;
            set
            {
                _isLoadingTrendingTopics = value;
                OnPropertyChanged(nameof(IsLoadingTrendingTopics));
                OnPropertyChanged(nameof(IsTrendingPanelVisible));
                ((Command)RefreshTrendingTopicsCommand).ChangeCanExecute();
            }
        }

        public string TrendingStatusText
        {
            get => _trendingStatusText;
            set
            {
                _trendingStatusText = value;
                OnPropertyChanged(nameof(TrendingStatusText));
                OnPropertyChanged(nameof(IsTrendingPanelVisible));
            }
        }

        private string _selectedCategory = string.Empty;
        const int VideoTitleMaxChars = 16;
        string _pendingTrendingTopic = string.Empty;
        string _pendingTrendingPrompt = string.Empty;

        string _pendingCardPrompt = string.Empty;

        /// <summary>
        /// A single-permit semaphore, so only one holder runs at a time.
        /// </summary>
        readonly SemaphoreSlim _selectTopicSemaphore = new SemaphoreSlim(1, 1);
        const string CHAT_HISTORY_KEY = "AI_Chat_History";
        const string CHAT_MESSAGES_KEY = "AI_Chat_Messages";

        private readonly TimeSpan _minAiRequestInterval = TimeSpan.FromSeconds(4);
        private readonly TimeSpan _sendCooldown = TimeSpan.FromSeconds(4);
        private readonly TimeSpan _trendingCooldown = TimeSpan.FromSeconds(5);
        private DateTime _lastSendTime = DateTime.MinValue;
        private DateTime _lastTrendingRefreshTime = DateTime.MinValue;

        private bool _isEncryptEnabled = true;
        private string _attachmentFileName = string.Empty;
        private string _attachmentMetaText = string.Empty;

        /// <summary>
        /// Placeholder shown until CurrentModelName is assigned.
        /// </summary>
        private string _currentModelName = "加载中...";
        private string _activeCommand = string.Empty;

        private string _cardImportStatusText = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The text is stored while IsLoading is true too, so typing is never lost. Each change
        /// re-raises CanSend and CanClearInput and refreshes both commands.
        /// </summary>
        public string InputText
        {
            get => _inputText;
            set
            {
                if (_inputText == value) return;

                _inputText = value;   // 无论 IsLoading，输入框正常显示
                OnPropertyChanged(nameof(InputText));
                OnPropertyChanged(nameof(CanSend));
                OnPropertyChanged(nameof(CanClearInput));
                ((Command)SendCommand).ChangeCanExecute();
                ((Command)ClearInputCommand).ChangeCanExecute();
            }
        }

        /// <summary>
        /// The setter raises its events on every assignment, so setting the same value still
        /// refreshes the send button.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
                OnPropertyChanged(nameof(CanSend));
                ((Command)SendCommand).ChangeCanExecute();
            }
        }

        /// <summary>
        /// Sending needs non-blank input and no request in flight. The quota is checked elsewhere,
        /// not here.
        /// </summary>
        public bool CanSend => !string.IsNullOrWhiteSpace(InputText) && !IsLoading;
        public bool CanClearInput => !string.IsNullOrWhiteSpace(InputText);

    }
}
