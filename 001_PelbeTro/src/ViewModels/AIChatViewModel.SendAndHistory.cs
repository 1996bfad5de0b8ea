/*
 * Keeps the chat assistant's state in Preferences and drives one send from input to AI reply.
 * LoadChatHistory and SaveChatHistory store two lists: the messages shown in the chat, and the
 * model-facing history that holds the full prompts. SendMessage picks a prompt from the active
 * command capsule, a command found in the text, or a pending trending or card hook. It may hand
 * year charts to a local agent instead of the AI. Otherwise it swaps a thinking placeholder for
 * the reply, trims the history and saves. Every added message goes through ParseMessageContent.
 * Replies are also mined for video titles and chart data.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using PelbeTro.Helpers;
using PelbeTro.Service.AI;
using PelbeTro.Services;
using PelbeTro.Models;
using PelbeTro.Service.LocalData;
using PelbeTro.Service.Security;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ChatHistoryItem = PelbeTro.Service.AI.ChatHistoryItem;
using MauiPage = Microsoft.Maui.Controls.Page;

namespace PelbeTro.ViewModels
{
    public partial class AIChatViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Rebuilds Messages from the stored JSON and runs each one through ParseMessageContent, so
        /// display text and chart data are recomputed, not read back. The catch covers bad or
        /// unreadable JSON and falls back to the welcome message. Messages already added before the
        /// exception stay in the list.
        /// </summary>
        private void LoadChatHistory()
        {
            try
            {
                // 加载聊天消息
                var messagesJson = Preferences.Get(CHAT_MESSAGES_KEY, string.Empty);
                if (!string.IsNullOrEmpty(messagesJson))
                {
                    // Only the four StoredMessage fields come back from storage. Other ChatMessage
                    // properties, such as ImportKind or the tutorial flags, are not restored.
                    var storedMessages = JsonSerializer.Deserialize<List<StoredMessage>>(messagesJson);
                    if (storedMessages != null && storedMessages.Count > 0)
                    {
                        foreach (var storedMessage in storedMessages)
                        {
                            var message = new ChatMessage
                            {
                                Content = storedMessage.Content,
                                IsUser = storedMessage.IsUser,
                                TimeStamp = storedMessage.TimeStamp,
                                IsSystemMessage = storedMessage.IsSystemMessage
                            };

                            // 解析消息内容
                                ParseMessageContent(message);

                            Messages.Add(message);
                        }
                    }
                }

                // 加载聊天历史
                var historyJson = Preferences.Get(CHAT_HISTORY_KEY, string.Empty);
                if (!string.IsNullOrEmpty(historyJson))
                {
                    // _chatHistory is the list sent to the AI and holds the real prompts, not the
                    // short text the user saw. A null result leaves the current list in place.
                    var history = JsonSerializer.Deserialize<List<ChatHistoryItem>>(historyJson);
                    if (history != null)
                    {
                        _chatHistory = history;
                    }
                }

                // 如果没有历史消息，添加欢迎消息
                if (Messages.Count == 0)
                {
                    AddWelcomeMessage();
                }
            }
            catch (Exception )
            {
                // 加载失败时只显示欢迎消息
                AddWelcomeMessage();
            }
        }

        /// <summary>
        /// Thinking placeholders are filtered out, so a reload during a request can't restore a
        /// spinner with no request behind it. Only the same four fields that LoadChatHistory reads
        /// are written. Exceptions are swallowed, which leaves the last successfully stored values
        /// in Preferences.
        /// </summary>
        private void SaveChatHistory()
        {
            try
            {
                // 保存聊天消息
                var storedMessages = Messages.Where(m =>!m.IsThinking).Select(m => new StoredMessage {
                    Content = m.Content, IsUser = m.IsUser, TimeStamp = m.TimeStamp, IsSystemMessage = m.IsSystemMessage })
                    .ToList();
                var storedMessagesJson = JsonSerializer.Serialize(storedMessages);
                Preferences.Set(CHAT_MESSAGES_KEY, storedMessagesJson);

                // 保存聊天历史
                var historyJson = JsonSerializer.Serialize(_chatHistory);
                Preferences.Set(CHAT_HISTORY_KEY, historyJson);
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Clears only after the user confirms; cancelling changes nothing. Removing
        /// AI_CHAT_TUTORIAL_SHOWN_KEY lets the tutorial overlay appear again on the next real AI
        /// reply. The pending trending hooks are emptied so a stale prompt can't be reused.
        /// Trending topics are then loaded again for the fresh chat.
        /// </summary>
        private async Task ClearChatHistory()
        {
            var confirm = await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(
                "确认清除",
                "确定要清除所有聊天记录吗？此操作不可恢复。",
                "确定",
                "取消");

            if (confirm)
            {
                Preferences.Remove(CHAT_MESSAGES_KEY);
                Preferences.Remove(CHAT_HISTORY_KEY);
                Preferences.Remove(AI_CHAT_TUTORIAL_SHOWN_KEY);
                _pendingTrendingTopic = string.Empty;
                _pendingTrendingPrompt = string.Empty;
                InputText = string.Empty;
                Messages.Clear();
                _chatHistory.Clear();
                IsTutorialVisible = false;
                AddWelcomeMessage();

                // 触发预加载
                InitializeTrendingTopicsOnStartup();

                await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert("成功", "聊天记录已清除", "确定");
            }
        }

        /// <summary>
        /// A wider reset than ClearChatHistory, with no confirmation. It also drops the
        /// per-category trending-topic caches and every video-info key that
        /// SaveAIVideoInfoFromResponse and the year-line branch write. The whole body is wrapped in
        /// a catch that swallows errors, so a failure part-way can leave a partial reset.
        /// </summary>
        public void ClearAllAICachesAndReset()
        {
            try
            {
                // 清除聊天记录
                Preferences.Remove(CHAT_HISTORY_KEY);
                Preferences.Remove(CHAT_MESSAGES_KEY);
                // 清除所有内置分类的AI热门话题缓存
                var builtInCategories = new[] {
                    "时政", "国际时政", "娱乐", "游戏", "体育", "科技", "生活",
                    "教育", "财经", "旅游", "历史", "两性情感", "心理",
                    "网络热梗", "军事", "二次元", "音乐", "影视", "购物"
                };
                // Each cache is stored under two keys: the data key and the time key, each a
                // prefix plus the category name. Only the built-in names listed above are cleared.
                // The inner try lets the loop go on if one removal fails.
                foreach (var cat in builtInCategories)
                {
                    if (!string.IsNullOrWhiteSpace(cat))
                    {
                        try
                        {
                            Preferences.Remove(TRENDING_TOPICS_KEY_PREFIX + cat);
                            Preferences.Remove(TRENDING_TOPICS_TIME_KEY_PREFIX + cat);
                        }
                        catch { }
                    }
                }
                // These keys are read as fallbacks elsewhere. For example, AIYearLineTopic is the
                // first topic SaveAIVideoInfoFromResponse tries, so it must go to avoid leaking an
                // old topic into new titles.
                Preferences.Remove("AIMainTitle");
                Preferences.Remove("AISubTitle1");
                Preferences.Remove("AISubTitle2");
                Preferences.Remove("AIClassifyId");
                Preferences.Remove("AIClassifyTitle");
                Preferences.Remove("IsDatafromAI");
                Preferences.Remove("AIYearLineTopic");
                Preferences.Remove(AI_CHAT_TUTORIAL_SHOWN_KEY);
                // 重置ViewModel状态
                _pendingTrendingTopic = string.Empty;
                _pendingTrendingPrompt = string.Empty;
                InputText = string.Empty;
                IsTutorialVisible = false;
                Messages.Clear();
                _chatHistory.Clear();
                AddWelcomeMessage();

                // 触发预加载
                InitializeTrendingTopicsOnStartup();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The welcome is flagged as a system message, so AttachExtractedChartData gives it an
        /// empty chart list. ParseMessageContent still runs to build its display content.
        /// </summary>
        private void AddWelcomeMessage()
        {
            var welcome = new ChatMessage
            {
                Content = "您好！我是AI数据采集助手。点「＋ 功能指令」选好指令后，在输入框直接输入主题即可（指令在输入框左侧的胶囊里，点胶囊可随时切换）；也可先选分类点上方热点话题，或点「上传文件」用本地数据生成视频。",
                IsUser = false,
                IsSystemMessage = true,
                TimeStamp = DateTime.Now.ToString("HH:mm")
            };
            ParseMessageContent(welcome);
            Messages.Add(welcome);
        }

        private async Task SendMessage()
        {
            if (string.IsNullOrWhiteSpace(InputText) || IsLoading)
                {
        return;
                    }
            if (IsQuotaExhausted)
            {
                await ShowQuotaExhaustedPromptAsync();
                return;
            }

            // 发送冷却检查
            TimeSpan delta = DateTime.Now - _lastSendTime;
            // Worked example: if the cooldown were 3 s and the last send was 1.2 s ago, 1.8 s
            // remains, Math.Ceiling gives 2, and the toast asks for 2 seconds. _lastSendTime is
            // set only after this check passes, so rejected taps don't extend the wait.
            if (delta < _sendCooldown)
            {
                int remain = (int)Math.Ceiling((_sendCooldown - delta).TotalSeconds);
                        await MainThread.InvokeOnMainThreadAsync(() =>
                    PelbeTro.Core.DesktopUi.Toast($"发送过快，请 {remain} 秒后再试"));
                return;
            }
            _lastSendTime = DateTime.Now;

            string visibleUserMessage = InputText.Trim();
            string inputMessage = visibleUserMessage;
            // The trending hook is used only while the input still equals the pending topic
            // exactly (ordinal comparison). If the user edits the text, it falls through to the
            // normal prompt. The card hook applies whenever it is set, whatever the text says.
            bool shouldUseTrendingPrompt = !string.IsNullOrWhiteSpace(_pendingTrendingTopic)
                && !string.IsNullOrWhiteSpace(_pendingTrendingPrompt)
                && string.Equals(visibleUserMessage, _pendingTrendingTopic, StringComparison.Ordinal);
            bool shouldUseCardPrompt = !string.IsNullOrWhiteSpace(_pendingCardPrompt);

            // 安全模式开启时先关闭，恢复网络后再请求 AI
            if (SecurityModeGate.IsActive)
            {
                SecurityModeGate.Deactivate();
                IsSecurityModeOn = false;
                await ShowToastSafeAsync("本地数据已完成加工，网络已恢复，正在请求 AI…", 0, 14);
            }

            // ---- 命令识别 ----
            // 优先使用输入框里当前生效的功能指令（胶囊标签）；
            // 其次从消息正文里识别指令
            string textForCommandDetection = visibleUserMessage;
            // The capsule command wins over text detection. Only the first occurrence of the
            // command text is cut out. Example: with command C and input "C 2000-2020年 GDP", idx
            // is 0, the halves join as "  2000-2020年 GDP", and Trim gives "2000-2020年 GDP".
            string command = _activeCommand; // 活动指令（胶囊）优先
            System.Nullable<int> requestMaxTokens = null;
            if (!string.IsNullOrEmpty(command)) {
                // 把正文里出现的指令文字剥掉
                int idx = textForCommandDetection.IndexOf(command, StringComparison.Ordinal);
                if (idx >= 0) {
                    textForCommandDetection = (textForCommandDetection.Substring(0, idx) + " " + textForCommandDetection.Substring(idx + command.Length)).Trim();
                }
            }
            else
            {
                // When no capsule is active, a command written in the text is used. Item2 is the
                // remaining topic text.
                var detected = ExtractCommandFromText(visibleUserMessage);
                if (detected.HasValue)
                {
                    command = detected.Value.Item1;
                    textForCommandDetection = detected.Value.Item2;
                }
            }

            // The topic falls back from the typed text to SelectedCategory, then to a fixed
            // default. It is saved as AICardTopic, which SaveAIVideoInfoFromResponse reads when
            // AIYearLineTopic is absent.
            if (command == CardCommandPrefix)
            {

                string cardTopic = textForCommandDetection;
                if (string.IsNullOrWhiteSpace(cardTopic))
                {
                    cardTopic = SelectedCategory;
                }
                if (string.IsNullOrWhiteSpace(cardTopic))
                {
                    cardTopic = "科技";
                }

                Preferences.Set("AICardTopic", cardTopic);
                inputMessage = await BuildCardGenerationPromptAsync(cardTopic);
            }
            else if (command == ChartCommandPrefix)
            {
                string topicText = string.IsNullOrWhiteSpace(textForCommandDetection) ? SelectedCategory : textForCommandDetection;
                if (string.IsNullOrWhiteSpace(topicText)) topicText = "热门话题";
                inputMessage = await BuildTrendingTopicPrompt(topicText);
            }
            else if (command == YearLineCommandPrefix || command == YearPieCommandPrefix)
            {
                // The flag tags the AI reply with ImportKind "year_pie", and the local agent
                // receives it as a parameter; every path below clears it.
                _pendingPieImport = command == YearPieCommandPrefix;
                string topicText = string.IsNullOrWhiteSpace(textForCommandDetection) ? SelectedCategory : textForCommandDetection;
                if (string.IsNullOrWhiteSpace(topicText)) topicText = "科技";

                // Saved before the span check, so the topic is stored even when the range is then
                // rejected.
                Preferences.Set("AIYearLineTopic", topicText);

                // 自定义年份范围（如「2000-2020年」「近10年」），没写年份时为空
                (int low, int high)? yearRange = TryParseYearRange(topicText);

                // 年份跨度硬上限：总跨度 > 100 年时，直接在输入层拦住
                if (yearRange.HasValue)
                {
                    // Worked example: "1900-2020" gives 2020 - 1900 + 1 = 121, which is over 100.
                    // The alert shows and the method returns before InputText is cleared, so the
                    // user can fix the years in place. "近200年" is caught here too.
                    int badYearLow = yearRange.Value.low;
                    int badYearHigh = yearRange.Value.high;
                    int badSpan = badYearHigh - badYearLow + 1;
                    if (badSpan > 100)
                    {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            if (Appsetting.CurrentPage is MauiPage cur)
                            {
                                await cur.DisplayAlert(
                                    "年份范围超出上限",
                                    $"跨年份线形图最多支持 100 年跨度（你输入的是 {badYearLow}-{badYearHigh}，共 {badSpan} 年）。\n\n请把年份范围改到 100 年以内再重新发送。",
                                    "重新输入");
                            }
                        });
                        // 不把这条消息追加到聊天框，让用户直接编辑年份继续发送
                        _pendingPieImport = false;
                        FocusMessageInput();
                        return;
                    }
                }

                // 没有上传本地文件且跨度不超过 40 年时，交给本地数据代理抓取，不经 AI
                int effYears = yearRange.HasValue ? (yearRange.Value.high - yearRange.Value.low + 1) : 16;
                if (_uploadedFile == null && effYears <= 40)
                {
                    await RunYearLineAgentFetchAsync(topicText, yearRange, _pendingPieImport);
                    _pendingPieImport = false;
                    return;
                }
                // Only this branch raises the output limit; every other path passes null and
                // leaves the service default.
                inputMessage = await BuildYearLinePromptAsync(topicText, yearRange);
                // 跨年数据需要较大输出空间
                requestMaxTokens = 4000;
            }
            else if (shouldUseTrendingPrompt)
            {
                inputMessage = _pendingTrendingPrompt;
            }
            else if (shouldUseCardPrompt)
            {
                inputMessage = _pendingCardPrompt;
            }
            else
            {
                // Plain input with no command and no hook gets the general prompt.
                inputMessage = await BuildNormalMessagePromptAsync(visibleUserMessage);
            }
            // 提示词已确定，清空待发送的钩子
            _pendingTrendingTopic = string.Empty;
            _pendingTrendingPrompt = string.Empty;
            _pendingCardPrompt = string.Empty;

            // Cleared only after every early return, so a rejected send keeps what the user typed.
            InputText = string.Empty;

            // 添加用户消息（显示原始输入）
            var userMessage = new ChatMessage
            {
                Content = visibleUserMessage,
                IsUser = true,
                TimeStamp = DateTime.Now.ToString("HH:mm")
            };
            // 解析消息内容
            ParseMessageContent(userMessage);
            // The chat shows the short visible text, while the history entry added next carries
            // the full built prompt.
            Messages.Add(userMessage);

            // 添加到聊天历史（发送实际的提示词）
            _chatHistory.Add(new ChatHistoryItem { Role = "user", Content = inputMessage });

            // 显示加载中
            IsLoading = true;

            // 添加思考中的消息
            var thinkingMessage = new ChatMessage
            {
                Content = "AI 正在抓取公开数据，大约需要几秒 ~ 40 秒，请稍候…",
                IsUser = false,
                TimeStamp = DateTime.Now.ToString("HH:mm"),
                IsThinking = true
            };
            // 解析思考中的消息内容
            ParseMessageContent(thinkingMessage);
            // This placeholder is found and removed later by its IsThinking flag. SaveChatHistory
            // never stores it.
            Messages.Add(thinkingMessage);

            bool aiSucceeded = false;
            try
            {
                // 调用AI服务
                string aiResponse;
                try
                {
                    // The empty lambda ignores progress updates. The token limit is non-null only
                    // for year-line and year-pie requests.
                    aiResponse = await ExecuteAiRequestWithProtectionAsync(
                        inputMessage,
                        _chatHistory,
                        _ => { },
                        requestMaxTokens);

                    // 保存视频生成信息到Preferences
                    SaveAIVideoInfoFromResponse(aiResponse);

            // 移除思考中的消息，添加实际响应
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                        // Only the first thinking message is removed. This relies on at most one
                        // being present, which the IsLoading guard on entry helps keep true.
                        var thinkingMessageToRemove = Messages.FirstOrDefault(m => m.IsThinking);
                        if (thinkingMessageToRemove != null)
                        {
                            Messages.Remove(thinkingMessageToRemove);
                        }

                        var newAIMessage = new ChatMessage
                        {
                    Content = aiResponse,
                    IsUser = false,
                    TimeStamp = DateTime.Now.ToString("HH:mm"),
                    IsThinking = false
                };
                // 跨年饼图指令的回复打上对应的导入类型
                if (_pendingPieImport)
                {
                    // Marks the reply so its chart data imports as a pie rather than a line.
                    newAIMessage.ImportKind = "year_pie";
                }
                // 解析AI响应内容
                ParseMessageContent(newAIMessage);
                        Messages.Add(newAIMessage);
                // Runs after the reply is added, so the reply can become the tutorial target.
                TryShowTutorialForFirstRealAiMessage(newAIMessage);
            });

            // 添加到聊天历史
            _chatHistory.Add(new ChatHistoryItem { Role = "assistant", Content = aiResponse });

            // 保持历史记录在合理范围内
            if (_chatHistory.Count > 20)
            {
                _chatHistory.RemoveRange(0, _chatHistory.Count - 20);
            }

            // 保存聊天历史
            SaveChatHistory();

                    aiSucceeded = !string.IsNullOrWhiteSpace(aiResponse);
                    if (aiSucceeded && _uploadedFile != null && _isEncryptEnabled)
                    {
                        // 开启加密时才按已加工数据生成标题；明文传输必须保留原始 AI 标题。
                        Preferences.Set("AIMainTitle", _uploadedFile.BuildLocalTitle());
                    }
                }
                catch (Exception ex)
                {
                    // 移除思考中的消息
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        // Same cleanup as on success, so the spinner never outlives a failed
                        // request.
                        var thinkingMessageToRemove = Messages.FirstOrDefault(m => m.IsThinking);
                        if (thinkingMessageToRemove != null)
                        {
                            Messages.Remove(thinkingMessageToRemove);
                        }

                        // Rate-limit errors get a short retry hint; any other error shows its
                        // exception message as a system message. System messages get no chart
                        // extraction. Nothing is added to _chatHistory here.
                        var rateLimited = IsTooManyRequestsError(ex);
                        var errorText = rateLimited
                            ? "请求过于频繁，请稍后几秒再试。"
                            : "抱歉，发生了错误：" + ex.Message;
                        var errorMessage = new ChatMessage
                        {
                            Content = errorText,
                        IsUser = false,
                        IsSystemMessage = true,
                        TimeStamp = DateTime.Now.ToString("HH:mm"),
                        IsThinking = false
                    };
                        ParseMessageContent(errorMessage);
                        Messages.Add(errorMessage);
                    });
                }
            }
            finally
            {
                // 无论成功失败都关闭加载动画
                IsLoading = false;
                _pendingPieImport = false;
            }
            if (aiSucceeded)
            {
                // Charged after the finally block has reset IsLoading, so quota handling never
                // keeps the UI in its loading state.
                await ConsumeQuotaAfterAiSuccessAsync();
            }
        }

        /// <summary>
        /// 把已解析的本地表格整理成拼进 prompt 的文本块。
        /// 加密关闭时给出原始文件名和明文数据，开启时给出脱敏加工后的数据。
        /// 取样上限：最多 4 张有数据的工作表，每张最多 24 行 × 12 列。
        /// </summary>
        private string BuildAttachmentDataBlock()
        {
            // Returns null when there is no upload or no sheet has data. The caller can treat null
            // as "no attachment".
            if (_uploadedFile == null) return null;

            var tables = _uploadedFile.Workbook.Sheets
                .Where(s => s.HasData)
                .Take(4)
                .ToList();
            if (tables.Count == 0) return null;

            var sheetBlocks = new List<string>();
            foreach (var table in tables)
            {
                var block = new System.Text.StringBuilder();
                // 能自动汇总时先给出本地计算的年度汇总，原始行数据作为样本附在后面
                var aggregated = AutoSummaryBuilder.Build(table);
                if (aggregated != null && aggregated.HasData)
                {
                    block.AppendLine($"【工作表「{table.SheetName}」的自动年度汇总（本地精确计算，优先直接引用）】");
                    AppendTable(block, aggregated, maxRows: 244, maxCols: 16);
                    block.AppendLine();
                }
                // The sample note appears only for long sheets. Example: a 100-row sheet is
                // labelled as the first 24 rows of 100, and a 20-row sheet gets no note.
                block.AppendLine($"【工作表「{table.SheetName}」原始数据{(table.RowCount > 24 ? $"（仅前 24 行样本，共 {table.RowCount} 行）" : string.Empty)}】");
                AppendTable(block, table, maxRows: 24, maxCols: 12);
                sheetBlocks.Add(block.ToString().TrimEnd('\r', '\n'));
            }

            if (sheetBlocks.Count == 0) return null;

            // The real file name is revealed only in plaintext mode. In encrypted mode a generic
            // source label is used.
            var modeText = _isEncryptEnabled ? "已脱敏加工" : "未加密";
            var sourceText = _isEncryptEnabled ? "本地表格" : _uploadedFile.FileName;
            return $"【用户本地文件数据：{sourceText}（{modeText}；共 {tables.Count} 张工作表）】\n" +
                   string.Join("\n\n", sheetBlocks) +
                   "\n【本地文件数据结束】";
        }

        /// <summary>
        /// Renders the whole table through the file's Transform, in encrypted or plain form to
        /// match _isEncryptEnabled. It then cuts each '|'-separated line to the first maxCols
        /// trimmed cells, rejoined with " | ". Example: "a|b|c" with maxCols 2 becomes "a | b".
        /// Lines that end up empty are skipped and not counted. rowCount counts emitted lines, so a
        /// header line uses up one of maxRows.
        /// </summary>
        private void AppendTable(System.Text.StringBuilder sb, ParsedTable table, int maxRows, int maxCols)
        {
            string tableText = _uploadedFile.Transform.BuildPromptTable(
                table,
                _isEncryptEnabled);
            if (string.IsNullOrWhiteSpace(tableText)) return;

            int rowCount = 0;
            foreach (string line in tableText.Split('\n'))
            {
                string projected = string.Join(" | ", line.Split('|').Take(maxCols).Select(x => x.Trim()));
                if (projected.Length == 0) continue;
                sb.AppendLine(projected);
                if (++rowCount >= maxRows) break;
            }
            return;
        }

        /// <summary>从话题文本里解析年份范围，返回 (low, high) 正序；没有提到年份时返回 null。</summary>
        private static (int low, int high)? TryParseYearRange(string topic)
        {
            if (string.IsNullOrWhiteSpace(topic)) return null;

            // 显式区间：2000-2020 / 2000～2020 / 2000至2020 / 2000年-2020年 / 2000年至2020年 / 2000-2020年
            var m = Regex.Match(topic, @"(19|20)\d{2}\s*年?\s*[-—~～到至]\s*(19|20)\d{2}\s*年?");
            if (m.Success)
            {
                // Only the two four-digit years are pulled back out of the match, so separators
                // and the 年 character don't matter. A range that starts and ends on the same year
                // has a span of 1 and falls through to the later patterns.
                var yrs = Regex.Matches(m.Value, @"(19|20)\d{2}");
                if (yrs.Count == 2)
                {
                    int y1 = int.Parse(yrs[0].Value), y2 = int.Parse(yrs[1].Value);
                    int low = Math.Min(y1, y2), high = Math.Max(y1, y2);
                    // 区间至少包含 2 年
                    if (high - low + 1 >= 2) return (low, high);
                }
            }

            // 长度口气：最近N年 / 近N年 / 过去N年 → 今年-(N-1) ~ 今年
            var m2 = Regex.Match(topic, @"(?:最近|近|过去)(\d{1,3})\s*年");
            // Accepts 2 to 999 years. Large values such as 200 pass here and are rejected later by
            // the 100-year check in SendMessage.
            if (m2.Success && int.TryParse(m2.Groups[1].Value, out int n1) && n1 >= 2 && n1 <= 999)
            {
                int now = DateTime.Now.Year;
                return (now - n1 + 1, now);
            }

            // 单独带「年」的两位或三位数（如「30年」）：按近 N 年处理，只接受 10-999
            var m3 = Regex.Match(topic, @"(?<!\d)(\d{2,3})\s*年");
            if (m3.Success && int.TryParse(m3.Groups[1].Value, out int n2) && n2 >= 10 && n2 <= 999)
            {
                int now = DateTime.Now.Year;
                return (now - n2 + 1, now);
            }
            return null;
        }

        /// <summary>整理 AI 给出的视频标题：去掉引号、书名号和空白，并截断到最大长度</summary>
        private static string NormalizeVideoTitle(string rawTitle)
        {
            if (string.IsNullOrWhiteSpace(rawTitle)) return rawTitle;

            string title = rawTitle.Trim().Trim('"', '\'', '“', '”', '「', '」', '《', '》').Trim();
            title = Regex.Replace(title, @"\s+", string.Empty);
            if (title.Length > VideoTitleMaxChars)
            {
                title = title.Substring(0, VideoTitleMaxChars);
            }
            return title;
        }

        /// <summary>从 AI 回复里提取视频标题、分类等信息并保存到 Preferences</summary>
        private void SaveAIVideoInfoFromResponse(string aiResponse, string topic = null)
        {
            // 未指定话题时依次取跨年话题、卡片话题、当前分类
            string effectiveTopic = string.IsNullOrWhiteSpace(topic)
                ? Preferences.Get("AIYearLineTopic", null) ?? Preferences.Get("AICardTopic", null) ?? SelectedCategory
                : topic;
            try
            {
                string json = ExtractJsonFromAi(aiResponse);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        // Trailing commas and comments are allowed so that slightly loose model
                        // output still parses. GetString throws on a non-string value, for example
                        // a numeric MainTitle, which drops into the regex fallback below.
                        var options = new JsonDocumentOptions
                        {
                            AllowTrailingCommas = true,
                            CommentHandling = JsonCommentHandling.Skip
                        };
                        using (var doc = JsonDocument.Parse(json, options))
                        {
                            var root = doc.RootElement;
                            string mainTitle = root.TryGetProperty("MainTitle", out var mainTitleElement) ? mainTitleElement.GetString() : null;
                            string subTitle1 = root.TryGetProperty("SubTitle1", out var subTitle1Element) ? subTitle1Element.GetString() : null;
                            string subTitle2 = root.TryGetProperty("SubTitle2", out var subTitle2Element) ? subTitle2Element.GetString() : null;
                            string classifyTitle = root.TryGetProperty("ClassifyTitle", out var classifyTitleElement) ? classifyTitleElement.GetString() : null;
                            string classifyId = null;
                            // ClassifyId may come as a string or a bare number. A number is kept
                            // as its raw JSON text, so 12 is stored as "12".
                            if (root.TryGetProperty("ClassifyId", out var classifyIdElement))
                            {
                                if (classifyIdElement.ValueKind == JsonValueKind.String)
                                {
                                    classifyId = classifyIdElement.GetString();
                                }
                                else if (classifyIdElement.ValueKind == JsonValueKind.Number)
                                {
                                    classifyId = classifyIdElement.GetRawText();
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(mainTitle))
                                Preferences.Set("AIMainTitle", NormalizeVideoTitle(mainTitle));
                            if (!string.IsNullOrWhiteSpace(subTitle1))
                                Preferences.Set("AISubTitle1", subTitle1);
                            if (!string.IsNullOrWhiteSpace(subTitle2))
                                Preferences.Set("AISubTitle2", DataSourceSanitizer.Apply(effectiveTopic, subTitle2));
                            if (!string.IsNullOrWhiteSpace(classifyId))
                                Preferences.Set("AIClassifyId", classifyId);
                            if (!string.IsNullOrWhiteSpace(classifyTitle))
                                Preferences.Set("AIClassifyTitle", classifyTitle);
                        }
                    }
                    catch
                    {
                        // JSON 不规范时逐个字段用正则兜底
                        string ReadField(string name)
                        {
                            // The fallback reads each value up to the first quote, comma, line
                            // break or closing brace. Example: "MainTitle": "A,B" yields only "A".
                            // Fields are looked up one by one, so a badly formed field doesn't
                            // block the others.
                            var match = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"?([^\",\\r\\n}]+)\"?", RegexOptions.CultureInvariant);
                            return match.Success ? match.Groups[1].Value.Trim() : null;
                        }

                        string mainTitle = ReadField("MainTitle");
                        if (mainTitle != null)
                            Preferences.Set("AIMainTitle", NormalizeVideoTitle(mainTitle));
                        string subTitle1 = ReadField("SubTitle1");
                        if (subTitle1 != null)
                            Preferences.Set("AISubTitle1", subTitle1);
                        string subTitle2 = ReadField("SubTitle2");
                        if (subTitle2 != null)
                            Preferences.Set("AISubTitle2", DataSourceSanitizer.Apply(effectiveTopic, subTitle2));
                        string classifyTitle = ReadField("ClassifyTitle");
                        if (classifyTitle != null)
                            Preferences.Set("AIClassifyTitle", classifyTitle);
                        string classifyId = ReadField("ClassifyId");
                        if (classifyId != null)
                            Preferences.Set("AIClassifyId", classifyId);
                    }
                }
                Preferences.Set("IsDatafromAI", true.ToString());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>第一条真实的 AI 回复出现时显示教程蒙层（或推进全局教程步骤）</summary>
        private void TryShowTutorialForFirstRealAiMessage(ChatMessage aiMessage)
        {
            // Skips thinking, user and empty messages, so only a reply with visible content can
            // start the tutorial.
            if (aiMessage == null || aiMessage.IsThinking || aiMessage.IsUser || string.IsNullOrWhiteSpace(aiMessage.DisplayContent))
                return;

            if (AppTutorialManager.IsTutorialActive)
            {
                // When the app-wide tutorial is running it takes over: a reply only moves it from
                // the send step to the import step, and the local overlay is not shown.
                if (AppTutorialManager.CurrentStep == TutorialStep.Step4_ClickSend)
                {
                    AppTutorialManager.MoveToStep(TutorialStep.Step5_ClickImport);
                }
                return;
            }

            if (HasShownTutorialBefore) return;

            // Flags on all messages are cleared first, so only this reply carries the number hint
            // and arrow.
            foreach (var message in Messages)
            {
                message.IsTutorialTarget = false;
                message.ShowTutorialNumberHint = false;
                message.ShowTutorialArrow = false;
            }
            aiMessage.IsTutorialTarget = true;
            aiMessage.ShowTutorialNumberHint = true;
            aiMessage.ShowTutorialArrow = true;
            IsTutorialVisible = true;
        }

        private void DismissTutorial()
        {
            // Runs on the main thread because it changes bound message properties. It stores the
            // flag under AI_CHAT_TUTORIAL_SHOWN_KEY, the same key that both clear methods remove.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Preferences.Set(AI_CHAT_TUTORIAL_SHOWN_KEY, true);
                foreach (var message in Messages)
                {
                    message.IsTutorialTarget = false;
                    message.ShowTutorialNumberHint = false;
                    message.ShowTutorialArrow = false;
                }
                IsTutorialVisible = false;
            });
        }

        /// <summary>
        /// Called for every message before it is added, including restored ones. The parts are
        /// cleared before the rebuild, so calling it again doesn't duplicate them. A thinking
        /// message with no rendered text shows its raw Content, or a default string when Content is
        /// null.
        /// </summary>
        private void ParseMessageContent(ChatMessage message)
        {
            message.MessageParts.Clear();
            message.RebuildRenderableContent();
            if (message.IsThinking && string.IsNullOrWhiteSpace(message.DisplayContent))
            {
                message.DisplayContent = message.Content ?? "AI正在思考中...";
            }
            AttachExtractedChartData(message);
        }

        /// <summary>从 AI 回复里提取可导入的图表数据；用户、思考中和系统消息不提取</summary>
        private void AttachExtractedChartData(ChatMessage message)
        {
            if (message == null || message.IsUser || message.IsThinking || message.IsSystemMessage)
            {
                message.ExtractedChartData = new ObservableCollection<ChatExtractedDataItem>();
                return;
            }

            try
            {
                var items = AiChartDataExtractor.Extract(message.Content ?? string.Empty);
                if (items.Count == 0)
                {
                    items = ExtractChartDataMultiLine(message.Content ?? string.Empty);
                }
                message.ExtractedChartData = new ObservableCollection<ChatExtractedDataItem>(items);
            }
            catch
            {
                try
                {
                    message.ExtractedChartData = new ObservableCollection<ChatExtractedDataItem>(ExtractChartDataMultiLine(message.Content ?? string.Empty));
                }
                catch
                {
                    message.ExtractedChartData = new ObservableCollection<ChatExtractedDataItem>();
                }
            }
        }
    }
}
