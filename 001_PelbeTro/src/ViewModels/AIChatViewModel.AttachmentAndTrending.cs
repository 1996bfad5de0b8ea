/*
 * Backs the AI chat screen's file attachment, safety mode and trending-topic panel with bindable
 * properties that also notify the properties derived from them. A picked file is read in full,
 * parsed off the UI thread into a workbook and kept in memory as an UploadedLocalFile. Every
 * attachment change goes through RefreshAttachmentMeta, so the panel, the summary and the
 * protection text stay in step. The safety-mode toggle drives SecurityModeGate, and the gate's
 * state is copied back into the UI when the page appears or leaves. Topics for the selected
 * category come from a 30-minute Preferences cache, a local pool, or an AI request that is
 * serialised by a semaphore, spaced by a minimum interval and retried once on a rate-limit error;
 * the reply is parsed leniently and padded from the local pool to ten items. A chosen topic is
 * then written into the input box according to the active command prefix.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using PelbeTro.Models;
using PelbeTro.Pages;
using PelbeTro.Service;
using PelbeTro.Service.AI;
using PelbeTro.Service.LocalData;
using PelbeTro.Service.Security;
using PelbeTro.Views;

namespace PelbeTro.ViewModels
{
    /// <summary>
    /// AI 对话视图模型：本地文件附件、热点话题面板、安全模式（断网时增强保护）。
    /// </summary>
    public partial class AIChatViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The private setter with an equality check means only RefreshAttachmentMeta changes this
        /// value, and bindings are notified only when it really changes.
        /// </summary>
        public bool IsAttachmentPanelVisible
        {
            get => _isAttachmentPanelVisible;
            private set
            {
                if (_isAttachmentPanelVisible == value) return;
                _isAttachmentPanelVisible = value;
                OnPropertyChanged(nameof(IsAttachmentPanelVisible));
            }
        }

        public string? AttachmentFileName
        {
            get => _attachmentFileName;
            // Unlike the visibility flag, this notifies on every assignment, even when the value
            // is the same; RefreshAttachmentMeta sets it on each refresh.
            private set { _attachmentFileName = value; OnPropertyChanged(nameof(AttachmentFileName)); }
        }

        public string? AttachmentMetaText
        {
            get => _attachmentMetaText;
            private set { _attachmentMetaText = value; OnPropertyChanged(nameof(AttachmentMetaText)); }
        }

        /// <summary>
        /// 是否启用“发送前加密”策略。
        /// 当选择“是”时，发送给 AI 的数据会先执行 <see cref="UploadedLocalFile.Transform"/> 脱敏。
        /// </summary>
        public bool IsEncryptEnabled
        {
            get => _isEncryptEnabled;
            // Raises notifications for the mirrored IsEncryptDisabled and for
            // ProtectionStatusText, then rebuilds the attachment summary, because the summary's
            // last segment depends on this flag.
            set
            {
                if (_isEncryptEnabled == value) return;
                _isEncryptEnabled = value;
                OnPropertyChanged(nameof(IsEncryptEnabled));
                OnPropertyChanged(nameof(IsEncryptDisabled));
                OnPropertyChanged(nameof(ProtectionStatusText));
                RefreshAttachmentMeta();
            }
        }

        /// <summary>
        /// Inverse of IsEncryptEnabled for a second radio-style binding. Setting it routes through
        /// IsEncryptEnabled, so all notifications are raised there.
        /// </summary>
        public bool IsEncryptDisabled
        {
            get => !_isEncryptEnabled;
            set => IsEncryptEnabled = !value;
        }

        /// <summary>
        /// 安全模式当前状态。
        /// </summary>
        public bool IsSecurityModeOn
        {
            get => _isSecurityModeOn;
            // Changed only by the toggle, the page-leave reset and the gate sync. It notifies the
            // button text and the protection text, which are both computed from it.
            private set
            {
                if (_isSecurityModeOn == value) return;
                _isSecurityModeOn = value;
                OnPropertyChanged(nameof(IsSecurityModeOn));
                OnPropertyChanged(nameof(SecurityModeButtonText));
                OnPropertyChanged(nameof(ProtectionStatusText));
            }
        }

        /// <summary>
        /// 安全模式按钮文案。
        /// </summary>
        public string SecurityModeButtonText => IsSecurityModeOn ? "已断网" : "安全模式";

        /// <summary>
        /// 受保护状态文本（发送前安全策略反馈）。
        /// </summary>
        public string ProtectionStatusText
        {
            get
            {
                // Empty when no file is loaded, so the status line disappears with the attachment.
                // Otherwise it joins the encryption choice with an extra network clause when the
                // safety mode is on.
                if (_uploadedFile == null) return string.Empty;
                var packaging = _isEncryptEnabled
                    ? "发送给 AI 的是脱敏加工后的数据，原始数据不会上传到服务器"
                    : "当前选择「不加密」：发送时将包含原始数据，建议开启加密";
                var networkBreak = IsSecurityModeOn ? "；安全模式已断开网络" : string.Empty;
                return "受保护状态：文件仅在本机解析，" + packaging + networkBreak;
            }
        }

        /// <summary>
        /// 附件区是否显示（仅在已读取文件后显示，避免占用对话界面）。
        /// </summary>
        public bool HasAttachment => _uploadedFile != null;

        /// <summary>
        /// The one place that resyncs every attachment-bound property from _uploadedFile; it runs
        /// after a load, a failed load, a removal and an encryption change. ProtectionStatusText is
        /// raised explicitly because it reads _uploadedFile directly and has no setter of its own.
        /// </summary>
        private void RefreshAttachmentMeta()
        {
            if (_uploadedFile == null)
            {
                IsAttachmentPanelVisible = false;
                OnPropertyChanged(nameof(ProtectionStatusText));
                AttachmentFileName = string.Empty;
                AttachmentMetaText = string.Empty;
                return;
            }
            var primary = _uploadedFile.Workbook.Primary;
            var sheetsWithData = _uploadedFile.Workbook.Sheets.Count(s => s.HasData);
            IsAttachmentPanelVisible = true;
            OnPropertyChanged(nameof(ProtectionStatusText));
            AttachmentFileName = _uploadedFile.FileName;
            // With no primary sheet the summary is empty. Example: a primary sheet of 120 rows by
            // 5 columns, 2 sheets with data and encryption on gives "120 行 × 5 列 · 共 2 张工作表 ·
            // 发送前将脱敏加工"; with only one sheet holding data, the sheet-count part is left out.
            AttachmentMetaText = primary == null
                ? string.Empty
                : $"{primary.RowCount} 行 × {primary.ColumnCount} 列"
                  + (sheetsWithData > 1 ? $" · 共 {sheetsWithData} 张工作表" : string.Empty)
                  + (_isEncryptEnabled ? " · 发送前将脱敏加工" : " · 未加密（按原样发送）");
        }

        /// <summary>
        /// 本机读取文件：Windows 端用 OpenFileDialog；在 WPF/Windows 宿主下会通过 <see cref="MainThread.InvokeOnMainThreadAsync"/> 调度到 UI 线程。
        /// </summary>
        private async Task PickLocalFileAsync()
        {
            try
            {
                string? pickedPath = null;
                // The dialog is created and shown on the UI thread. The lambda captures
                // pickedPath, so the result can be read once the await completes.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = "选择数据文件（xlsx / csv / txt / pdf）",
                        Filter = "数据文件 (*.xlsx;*.xls;*.csv;*.txt;*.pdf)|*.xlsx;*.xls;*.csv;*.txt;*.pdf|所有文件 (*.*)|*.*"
                    };
                    if (dlg.ShowDialog() == true)
                        pickedPath = dlg.FileName;
                });

                // A null or blank path means the dialog was cancelled. The current attachment is
                // kept, and the finally block still resets IsLoading.
                if (string.IsNullOrWhiteSpace(pickedPath))   // 用户取消
                    return;

                var fileName = System.IO.Path.GetFileName(pickedPath);
                // The whole file is read into memory, and the parser works on this byte array
                // together with the file name rather than on the path.
                var bytes = await System.IO.File.ReadAllBytesAsync(pickedPath);

                // 解析在后台线程执行，避免阻塞 UI。
                IsLoading = true;

                // Parsing runs on a thread-pool thread; any exception it throws surfaces at this
                // await and is handled by the catch below.
                var workbook = await Task.Run(() => LocalFileParser.Parse(fileName, bytes));

                // A new file replaces the previous attachment only after parsing has succeeded, so
                // a parse failure never leaves a half-built attachment.
                _uploadedFile = new UploadedLocalFile(fileName, workbook, new DataTransform(null));
                RefreshAttachmentMeta();

                var primary = workbook.Primary;
                // Counts sheets that hold data; the note appears only when there are two or more.
                var sheetsNote = workbook.Sheets.Count(s => s.HasData) > 1
                    ? $"，含 {workbook.Sheets.Count(s => s.HasData)} 张工作表"
                    : string.Empty;
                // If the workbook has no primary sheet, the message reports 0 rows by 0 columns
                // instead of failing.
                await ShowToastSafeAsync(
                    $"已读取「{fileName}」（{primary?.RowCount ?? 0} 行 × {primary?.ColumnCount ?? 0} 列{sheetsNote}）。"
                    + "文件仅在本机解析、不会上传原始文件；发送 @生成卡片 / @生成榜单 / @生成跨年线形图 时将携带脱敏数据");
            }
            catch (Exception ex)
            {
                // Any failure clears the attachment, including one loaded earlier, so the panel
                // never shows a stale file next to the error message.
                _uploadedFile = null;
                RefreshAttachmentMeta();
                await ShowToastSafeAsync("读取文件失败：" + ex.Message);
            }
            finally
            {
                // Runs on success, on cancel and on failure alike, so the loading indicator cannot
                // stay on.
                IsLoading = false;
            }
        }

        /// <summary>
        /// 从输入栏移除附件（仅清除内存中的预览与脱敏副本，不会有任何网络操作）。
        /// </summary>
        private void RemoveAttachment()
        {
            // Clearing the field and refreshing hides the panel and empties the file name, the
            // summary and the protection text.
            _uploadedFile = null;
            RefreshAttachmentMeta();
        }

        /// <summary>
        /// 切换安全模式开关：开启后，本应用的所有网络请求都会被拦截直到关闭。
        /// </summary>
        private async Task ToggleSecurityModeAsync()
        {
            // In both branches the gate is switched first and the bound flag second, so the button
            // text follows the gate's state.
            if (IsSecurityModeOn)
            {
                SecurityModeGate.Deactivate();
                IsSecurityModeOn = false;
                await ShowToastSafeAsync("已退出安全模式，网络恢复");
            }
            else
            {
                SecurityModeGate.Activate();
                IsSecurityModeOn = true;
                await ShowToastSafeAsync("安全模式已开启：本应用网络已断开，发送数据时会先完成本地加工再自动恢复");
            }
        }

        /// <summary>
        /// 页面离开时调用：若安全模式仍开启，关闭守门（恢复请求）并复位开关，避免下次进入页面时仍被拦截。
        /// </summary>
        public void OnPageDisappearingRestoreNetwork()
        {
            // Does nothing when the gate is already off. Otherwise it resets both the gate and the
            // flag, so a later visit starts with the network available.
            if (!SecurityModeGate.IsActive) return;
            SecurityModeGate.Deactivate();
            IsSecurityModeOn = false;
        }

        /// <summary>
        /// 页面可见时与 <see cref="SecurityModeGate"/> 对齐，避免 UI 与实际断网状态不一致。
        /// </summary>
        public void SyncSecurityModeUiFromGate()
        {
            // Treats the gate as the source of truth; the early return avoids raising
            // notifications when the UI already matches it.
            var active = SecurityModeGate.IsActive;
            if (_isSecurityModeOn == active) return;
            IsSecurityModeOn = active;
        }

        /// <summary>
        /// Clears the pending topic, the chart prompt and the card prompt together with the text,
        /// so no prepared prompt stays attached to an emptied input box.
        /// </summary>
        private void ClearInput()
        {
            _pendingTrendingTopic = string.Empty;
            _pendingTrendingPrompt = string.Empty;
            _pendingCardPrompt = string.Empty;
            InputText = string.Empty;
        }

        /// <summary>
        /// 是否已经展示过操作教学指引（展示过则以后每次默认折叠）。
        /// </summary>
        private bool HasShownTutorialBefore =>
            Preferences.Get(AI_CHAT_TUTORIAL_SHOWN_KEY, false);
        /// <summary>
        /// Startup never calls the AI. It shows the category's cached topics if they are fresh,
        /// otherwise the first ten from the local pool; an error only sets the status text.
        /// </summary>
        private void InitializeTrendingTopicsOnStartup()
        {
            try
            {
                if (TryLoadTrendingTopicsFromCache(SelectedCategory, out var cacheTopics))
                {
                    ApplyTrendingTopics(cacheTopics);
                    TrendingStatusText = $"已加载【{SelectedCategory}】缓存选题";
                    return;
                }

                var fallback = GetLocalTopicPoolByCategory(SelectedCategory)
                    .Take(10)
                    .ToList();
                ApplyTrendingTopics(fallback);
                TrendingStatusText = $"已加载【{SelectedCategory}】本地候选话题";
            }
            catch (Exception ex)
            {
                TrendingStatusText = $"初始化热点失败：{ex.Message}";
            }
        }

        /// <summary>
        /// Ignores null and a click on the category that is already selected. The switch passes
        /// loadNow false, so no AI request starts; live topics are fetched only on a manual
        /// refresh.
        /// </summary>
        private async Task OnSelectCategoryAsync(TopicCategoryItem category)
        {
            if (category == null || category.Name == SelectedCategory) return;

            SetSelectedCategory(category.Name, loadNow: false);
            if (TryLoadTrendingTopicsFromCache(SelectedCategory, out var cacheTopics))
            {
                ApplyTrendingTopics(cacheTopics);
                TrendingStatusText = $"已加载【{SelectedCategory}】缓存选题";
            }
            else
            {
                var fallback = GetLocalTopicPoolByCategory(SelectedCategory)
                    .Take(10)
                    .ToList();
                ApplyTrendingTopics(fallback);
                TrendingStatusText = $"已切换到【{SelectedCategory}】本地候选话题，可手动刷新";
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Every category item's flag is rewritten, so matching items are marked and all others
        /// cleared. With loadNow true, a forced refresh is started without awaiting it, which
        /// leaves its errors to be handled inside LoadTrendingTopicsAsync.
        /// </summary>
        private void SetSelectedCategory(string categoryName, bool loadNow)
        {
            SelectedCategory = categoryName;
            foreach (var item in TopicCategories)
            {
                item.IsSelected = item.Name == categoryName;
            }
            if (loadNow)
            {
                _ = LoadTrendingTopicsAsync(true);
            }
        }

        /// <summary>
        /// Wraps every AI call in this code. The semaphore lets only one request run at a time, the
        /// interval check spaces consecutive requests, and a rate-limit failure gets exactly one
        /// retry after a 6-second pause. Any other exception, or a failure during the retry,
        /// reaches the caller after the semaphore has been released.
        /// </summary>
        private async Task<string> ExecuteAiRequestWithProtectionAsync(
            string prompt,
            List<ChatHistoryItem> history,
            Action<string>? onStream = null,
            int? maxTokens = null)
        {
            // Acquired before the try, so the Release in finally only runs for a wait that
            // succeeded.
            await _aiRequestSemaphore.WaitAsync();
            try
            {
                await EnsureAiRequestIntervalAsync();
                try
                {
                    // A null onStream is replaced with a no-op, so the service always receives a
                    // callback.
                    var reply = await _aiChatService.StreamSendMessageAsync(
                        prompt,
                        history,
                        onStream ?? (_ => { }),
                        maxTokens,
                        null,
                        true);
                    // The timestamp is taken after the reply has finished, so the minimum interval
                    // is measured from the end of the previous request, not its start.
                    _lastAiRequestTime = DateTime.Now;
                    return reply;
                }
                catch (Exception ex) when (IsTooManyRequestsError(ex))
                {
                    // A fixed back-off. The interval check that follows still applies and measures
                    // from the last successful request.
                    await Task.Delay(6000);
                    await EnsureAiRequestIntervalAsync();
                    var retryReply = await _aiChatService.StreamSendMessageAsync(
                        prompt,
                        history,
                        onStream ?? (_ => { }),
                        maxTokens,
                        null,
                        true);
                    _lastAiRequestTime = DateTime.Now;
                    return retryReply;
                }
            }
            finally
            {
                _aiRequestSemaphore.Release();
            }
        }

        /// <summary>
        /// Waits out the rest of the minimum gap. Example: with a 5-second interval and 2 seconds
        /// elapsed it delays 3 seconds; once the elapsed time exceeds the interval it returns at
        /// once.
        /// </summary>
        private async Task EnsureAiRequestIntervalAsync()
        {
            var elapsed = DateTime.Now - _lastAiRequestTime;
            if (elapsed < _minAiRequestInterval)
            {
                await Task.Delay(_minAiRequestInterval - elapsed);
            }
        }

        /// <summary>
        /// Matches text in the full exception string, which includes inner exceptions, without
        /// regard to case, so no particular exception type is needed. A null exception gives an
        /// empty string and returns false.
        /// </summary>
        private bool IsTooManyRequestsError(Exception ex)
        {
            return (ex?.ToString() ?? string.Empty).Contains("TooManyRequests", StringComparison.OrdinalIgnoreCase)
                || (ex?.ToString() ?? string.Empty).Contains("429", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Without forceRefresh it only reloads from the cache or the local pool. A forced refresh
        /// stops early when the quota is exhausted or the cooldown has not passed; only then is the
        /// AI asked.
        /// </summary>
        private async Task LoadTrendingTopicsAsync(bool forceRefresh)
        {
            // Guards against overlapping loads, and it also blocks non-forced reloads while an AI
            // fetch is running.
            if (IsLoadingTrendingTopics) return;
            if (!forceRefresh)
            {
                if (TryLoadTrendingTopicsFromCache(SelectedCategory, out var cacheTopics))
                {
                    ApplyTrendingTopics(cacheTopics);
                    TrendingStatusText = $"已加载【{SelectedCategory}】缓存选题";
                }
                else
                {
                    var fallback = GetLocalTopicPoolByCategory(SelectedCategory).Take(10).ToList();
                    ApplyTrendingTopics(fallback);
                    TrendingStatusText = $"已加载【{SelectedCategory}】本地候选话题";
                }
                return;
            }
            if (IsQuotaExhausted)
            {
                TrendingStatusText = "今日AI使用次数已用完，开通VIP会员可无限使用";
                await ShowQuotaExhaustedPromptAsync();
                return;
            }
            var now = DateTime.Now;
            var timeSinceLast = now - _lastTrendingRefreshTime;
            if (timeSinceLast < _trendingCooldown)
            {
                // The remaining time is rounded up, so the message never shows 0 while the refresh
                // is still blocked; for example, 12.3 seconds left shows as 13.
                var remainSeconds = (int)Math.Ceiling((_trendingCooldown - timeSinceLast).TotalSeconds);
                TrendingStatusText = $"操作过快，请 {remainSeconds} 秒后再刷新";
                return;
            }
            // The cooldown starts at the attempt, not at success, so a failed fetch also starts
            // the wait.
            _lastTrendingRefreshTime = DateTime.Now;
            // Set only when the AI returned at least one usable topic; the quota is charged for
            // that case alone, after the loading flag has been cleared.
            var aiSucceeded = false;
            try
            {
                IsLoadingTrendingTopics = true;
                TrendingStatusText = $"正在获取【{SelectedCategory}】最近3天热点...";
                var currentTimeText = DateTime.Now.ToString("yyyy年MM月dd日");
                // The search window runs from three days before today to today, and both dates use
                // the same pattern. The prompt asks for an object with a topics array, which is
                // the first shape ParseTrendingTopics tries.
                var beforeThreeDaysText = DateTime.Now.AddDays(-3).ToString("yyyy年MM月dd日");
                var prompt = $"当前时间是 {currentTimeText}。请联网搜索最近3天（{beforeThreeDaysText} 到 {currentTimeText}）中国互联网上【{SelectedCategory}】分类的热点事件，从中挑选10个适合做“单一维度榜单”的选题。\n\n" +
                    "硬性要求：\n" +
                    $"1. 10个选题必须全部属于【{SelectedCategory}】分类，一个都不能混入其他分类。天气、社会新闻等其他领域的话题即使当下热度更高，也一律不要输出；如果搜索结果中该分类热点不足10个，就用该分类的赛事、行业、人物动态补足。\n" +
                    "2. 每个选题必须指向具体对象（赛事/球队/人物/产品/事件等），不要输出“近期XX相关排行”这类空泛表述。\n" +
                    "3. 必须返回纯 JSON 格式，不要包含任何 markdown 标记（不要 ```、不要 ** 加粗），也不要包含任何解释文字或开场白。\n" +
                    "4. JSON 必须是一个包含 \"topics\" 字段的对象，topics 必须是字符串数组，格式如下：\n" +
                    "{\n" +
                    "  \"topics\": [\"话题1\", \"话题2\", \"话题3\", \"话题4\", \"话题5\", \"话题6\", \"话题7\", \"话题8\", \"话题9\", \"话题10\"]\n" +
                    "}\n" +
                    "5. 不要输出多指标综合类选题，每个选题只能对应一个可独立排序的维度，且必须是近3天内的最新热点。";
                // Sent with an empty history so that earlier chat turns do not shape the topic
                // list. Streamed chunks are discarded, and only the final text is parsed.
                var aiText = await ExecuteAiRequestWithProtectionAsync(
                    prompt,
                    new List<ChatHistoryItem>(),
                    _ => { });
                var topics = ParseTrendingTopics(aiText);
                var localFallback = GetLocalTopicPoolByCategory(SelectedCategory);
                aiSucceeded = topics.Count > 0;
                if (topics.Count == 0)
                {
                    topics = localFallback.Take(10).ToList();
                    TrendingStatusText = $"接口异常，已提供【{SelectedCategory}】本地候选话题";
                }
                else if (topics.Count < 10)
                {
                    // Pads a short list. Example: 6 AI topics followed by the local pool are
                    // trimmed, deduplicated and cut to ten, so up to 4 pool topics fill the gap,
                    // or fewer if the pool repeats AI topics or is small. Distinct keeps first
                    // occurrences, so the AI topics stay in front.
                    topics = topics
                        .Concat(localFallback)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => x.Trim())
                        .Distinct()
                        .Take(10)
                        .ToList();
                    TrendingStatusText = $"已更新【{SelectedCategory}】话题（不足部分已补齐）";
                }
                else
                {
                    // Ten or more topics are simply cut to the first ten.
                    topics = topics.Take(10).ToList();
                    TrendingStatusText = $"已更新【{SelectedCategory}】热点话题";
                }
                ApplyTrendingTopics(topics);
                // Runs after all three branches, so even a list taken entirely from the local pool
                // is saved and will be served as cached for the next 30 minutes.
                SaveTrendingTopicsCache(SelectedCategory, topics);
            }
            catch (Exception ex)
            {
                // Any failure, including a rate-limit error that survived the single retry, falls
                // back to the local pool. Nothing is cached here, so the next load tries the cache
                // or the pool again.
                var localFallback = GetLocalTopicPoolByCategory(SelectedCategory).Take(10).ToList();
                ApplyTrendingTopics(localFallback);
                TrendingStatusText = IsTooManyRequestsError(ex)
                    ? "请求过于频繁，已切换为本地候选话题，请稍后再试"
                    : $"获取失败，已切换本地候选：{ex.Message}";
            }
            finally
            {
                IsLoadingTrendingTopics = false;
            }
            // Runs after the finally block; an exception thrown while charging the quota is not
            // caught in this method.
            if (aiSucceeded)
                await ConsumeQuotaAfterAiSuccessAsync();
        }

        /// <summary>
        /// Marshals the update to the UI thread because callers may resume on another thread after
        /// an await. The collection is replaced in full and capped at ten, then panel visibility is
        /// re-evaluated. Because this is a BeginInvoke, the change may land after the method
        /// returns.
        /// </summary>
        private void ApplyTrendingTopics(List<string> topics)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                TrendingTopics.Clear();
                foreach (var item in topics.Take(10))
                {
                    TrendingTopics.Add(item);
                }
                OnPropertyChanged(nameof(IsTrendingPanelVisible));
            });
        }

        /// <summary>
        /// Returns true only for a non-empty list saved at most 30 minutes ago for this category; a
        /// list saved at 10:00 passes at 10:29 and fails at 10:31. A missing key, an unreadable
        /// time, bad JSON or an exception all return false and leave topics empty.
        /// </summary>
        private bool TryLoadTrendingTopicsFromCache(string category, out List<string> topics)
        {
            topics = new List<string>();
            try
            {
                var timeKey = TRENDING_TOPICS_TIME_KEY_PREFIX + category;
                var dataKey = TRENDING_TOPICS_KEY_PREFIX + category;

                var timeText = Preferences.Get(timeKey, string.Empty);
                var dataText = Preferences.Get(dataKey, string.Empty);

                if (string.IsNullOrWhiteSpace(timeText) || string.IsNullOrWhiteSpace(dataText))
                    return false;

                // SaveTrendingTopicsCache writes the time in the round-trip "O" format, which
                // TryParse reads back here.
                if (!DateTime.TryParse(timeText, out var cacheTime))
                    return false;

                if ((DateTime.Now - cacheTime).TotalMinutes > 30)
                    return false;

                var cachedTopics = JsonSerializer.Deserialize<List<string>>(dataText);
                if (cachedTopics == null || cachedTopics.Count == 0)
                    return false;

                topics = cachedTopics;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both keys carry the category name, so each category has its own list and its own
        /// freshness window. Any failure here is swallowed.
        /// </summary>
        private void SaveTrendingTopicsCache(string category, List<string> topics)
        {
            try
            {
                var timeKey = TRENDING_TOPICS_TIME_KEY_PREFIX + category;
                var dataKey = TRENDING_TOPICS_KEY_PREFIX + category;

                var dataText = JsonSerializer.Serialize(topics);
                var timeText = DateTime.Now.ToString("O");

                Preferences.Set(dataKey, dataText);
                Preferences.Set(timeKey, timeText);
            }
            catch
            {
                // 缓存失败不影响主流程
            }
        }
        /// <summary>
        /// Accepts the reply in several shapes, tried in order: an object with an array under one
        /// of five keys, a bare array, a direct List&lt;string&gt; deserialisation, then plain
        /// lines. Each stage returns up to ten topics as soon as it finds any. A blank reply gives
        /// an empty list, which the caller treats as failure.
        /// </summary>
        private List<string> ParseTrendingTopics(string rawText)
        {
            if (string.IsNullOrWhiteSpace(rawText)) return new List<string>();
            var cleanText = rawText.Trim();

            // 移除 markdown 代码块前缀后缀
            if (cleanText.StartsWith("```", StringComparison.OrdinalIgnoreCase))
            {
                // Once the reply starts with a fence, every fence marker in the text is removed,
                // not only those at the ends.
                cleanText = cleanText
                    .Replace("```json", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("```JSON", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("```", "")
                    .Trim();
            }

            var jsonText = cleanText;
            // The outermost braces and brackets are found first, and the object span is used
            // whenever it exists, even if an array encloses it.
            var objStart = cleanText.IndexOf('{');
            var objEnd = cleanText.LastIndexOf('}');
            var arrStart = cleanText.IndexOf('[');
            var arrEnd = cleanText.LastIndexOf(']');

            // 1) 优先使用 {...}
            try
            {
                if (objStart >= 0 && objEnd > objStart)
                {
                    // Example: 'Sure {"topics":["A","B"]} done' is cut from the first { to the
                    // last }, the topics array is found, and ["A","B"] is returned.
                    jsonText = cleanText.Substring(objStart, objEnd - objStart + 1);

                    using var doc = JsonDocument.Parse(jsonText);
                    var root = doc.RootElement;

                    // 兼容多个常见键名
                    foreach (var key in new[] { "topics", "data", "items", "list", "results" })
                    {
                        // Keys are tried in the listed order, and the first array that yields at
                        // least one string wins; an object with none of them falls through to the
                        // later stages.
                        if (root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Array)
                        {
                            var list = ExtractStringsFromJsonArray(el);
                            if (list.Count > 0)
                                return list.Take(10).ToList();
                        }
                    }
                }
                // 2) 再尝试 [...]
                else if (arrStart >= 0 && arrEnd > arrStart)
                {
                    jsonText = cleanText.Substring(arrStart, arrEnd - arrStart + 1);

                    using var doc = JsonDocument.Parse(jsonText);
                    var root = doc.RootElement;

                    if (root.ValueKind == JsonValueKind.Array)
                    {
                        var list = ExtractStringsFromJsonArray(root);
                        if (list.Count > 0)
                            return list.Take(10).ToList();
                    }
                }
            }
            catch
            {
                // 继续后续兜底
            }

            // 3) 直接反序列化为 List<string>
            try
            {
                // jsonText is the span cut above, or the whole cleaned text if no span was found.
                // Unlike the earlier stages, this one also drops junk lines and duplicates.
                var directList = JsonSerializer.Deserialize<List<string>>(jsonText);
                if (directList?.Count > 0)
                {
                    return directList
                        .Select(CleanTopicText)
                        .Where(x => !string.IsNullOrWhiteSpace(x) && !IsJunkTopicLine(x))
                        .Distinct()
                        .Take(10)
                        .ToList();
                }
            }
            catch
            {
                // 继续兜底
            }

            // 4) 最终兜底：按行解析（只过滤掉明显的非话题行）
            return cleanText
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(CleanTopicText)
                .Where(l => !string.IsNullOrWhiteSpace(l) && !IsJunkTopicLine(l))
                .Distinct()
                .Take(10)
                .ToList();
        }

        /// <summary>
        /// Removes markdown emphasis and backticks, then leading bullets, list numbers, dots and quotes,
        /// then surrounding quotes and brackets, and finally collapses runs of spaces and tabs.
        /// Example: "  3. **Top scorers**  list " becomes "Top scorers list".
        /// </summary>
        private static string CleanTopicText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            var cleanText = text.Trim()
                .Replace("**", "")
                .Replace("__", "")
                .Replace("`", "");

            // 去掉常见无意义前缀
            cleanText = cleanText.TrimStart('-', '•', '·', '*', '.', '、', '[', ']', '"', '“', '”', '（', '(', ' ');
            cleanText = Regex.Replace(cleanText, @"^\d+[.、．)）](?!\d)\s*", string.Empty);

            // 去掉首尾引号/括号/空白
            cleanText = cleanText.Trim('"', '“', '”', '[', ']', ' ', '\t');

            // 多空白合并
            cleanText = string.Join(" ",
                cleanText.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));

            return cleanText.Trim();
        }

        /// <summary>
        /// 过滤 AI 输出中的引导语、结构化片段和提示语——这些内容不是选题。
        /// </summary>
        private static bool IsJunkTopicLine(string line)
        {
            // Rejects blank lines, lines that start with a brace, lines that end in a colon
            // (headings), and lines that begin with one of the listed greeting or wrap-up phrases.
            // Matching is ordinal and only at the start of the line.
            if (string.IsNullOrWhiteSpace(line)) return true;
            var trimmed = line.Trim();
            if (trimmed.StartsWith("{") || trimmed.StartsWith("}")) return true;
            if (trimmed.EndsWith("：") || trimmed.EndsWith(":")) return true;
            foreach (var phrase in new[] { "您发来", "你好", "您好", "以下是", "这是", "好的", "抱歉", "根据您", "希望", "以上", "注意：", "注意:", "说明：", "说明:", "总结：", "总结:", "如需", "如果需要" })
            {
                if (trimmed.StartsWith(phrase, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Collects plain strings, and from objects a string title or, failing that, a string name.
        /// Numbers, nested arrays, objects without those keys and items that clean down to nothing
        /// are skipped.
        /// </summary>
        private List<string> ExtractStringsFromJsonArray(JsonElement arrayEl)
        {
            var result = new List<string>();

            foreach (var item in arrayEl.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var text = CleanTopicText(item.GetString());
                    if (!string.IsNullOrWhiteSpace(text))
                        result.Add(text);
                }
                else if (item.ValueKind == JsonValueKind.Object)
                {
                    // 兼容 {"title":"..."} / {"name":"..."}
                    string? raw = null;

                    if (item.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String)
                        raw = t.GetString();
                    else if (item.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                        raw = n.GetString();

                    var text = CleanTopicText(raw);
                    if (!string.IsNullOrWhiteSpace(text))
                        result.Add(text);
                }
            }

            return result;
        }

        /// <summary>
        /// The semaphore serialises topic picks, so two quick taps cannot interleave their prompt
        /// building and input updates. When a menu command is active, only the text is swapped;
        /// otherwise the command prefix decides which pending prompt is prepared before the text is
        /// set.
        /// </summary>
        private async Task OnSelectTrendingTopicAsync(string topic)
        {
            await _selectTopicSemaphore.WaitAsync();
            try
            {
                // Returning here still passes through finally, so the semaphore is released.
                if (string.IsNullOrWhiteSpace(topic)) return;
                var normalizedTopic = topic.Trim();
                var prefix = ActiveCommandPrefix;
                if (!string.IsNullOrEmpty(_activeCommand))
                {
                    // 菜单内按钮点击：简单替换话题内容，保持 _activeCommand 不变
                    await SetInputTextSafelyAsync(normalizedTopic);
                    FocusMessageInput();
                }
                else if (prefix == CardCommandPrefix)
                {
                    // The card prompt is built before the input text is set, and the bare topic is
                    // also stored in Preferences under AICardTopic.
                    _pendingCardPrompt = await BuildCardGenerationPromptAsync(normalizedTopic);
                    Preferences.Set("AICardTopic", normalizedTopic);
                    await SetInputTextSafelyAsync($"{prefix} {normalizedTopic}");
                    FocusMessageInput();
                }
                else if (prefix == ChartCommandPrefix)
                {
                    // For charts, the pending topic keeps the prefix, while the prompt is built
                    // from the bare topic.
                    _pendingTrendingTopic = $"{prefix} {normalizedTopic}";
                    _pendingTrendingPrompt = await BuildTrendingTopicPrompt(normalizedTopic);
                    await SetInputTextSafelyAsync($"{prefix} {normalizedTopic}");
                    FocusMessageInput();
                }
                else if (prefix == YearLineCommandPrefix)
                {
                    // The line and pie commands prepare no pending prompt; only the prefixed text
                    // is placed in the box.
                    await SetInputTextSafelyAsync($"{prefix} {normalizedTopic}");
                    FocusMessageInput();
                }
                else if (prefix == YearPieCommandPrefix)
                {
                    await SetInputTextSafelyAsync($"{prefix} {normalizedTopic}");
                    FocusMessageInput();
                }
                else
                {
                    // With no command prefix, the bare topic is both the pending topic and the
                    // input text, and focus is not moved.
                    _pendingTrendingTopic = normalizedTopic;
                    _pendingTrendingPrompt = await BuildTrendingTopicPrompt(normalizedTopic);
                    await SetInputTextSafelyAsync(normalizedTopic);
                }
                // Shown after every branch that completes, including a replacement made inside a
                // menu command.
                await ShowToastSafeAsync("已添加到输入框，可直接发送");
            }
            catch (Exception)
            {
                // On failure, only the pending topic and chart prompt are cleared; the input text
                // and the card prompt stay as they were, and no message is shown.
                _pendingTrendingTopic = string.Empty;
                _pendingTrendingPrompt = string.Empty;
            }
            finally
            {
                _selectTopicSemaphore.Release();
            }
        }
    }
}
