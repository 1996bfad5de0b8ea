/*
 * Turns AI chat replies into chart data and hands it to the video page through shared stores and
 * Preferences keys. ImportChartDataAsync runs up to three ranking-row extractors in order of
 * preference, rebuilds Appsetting.SeriesData from the first one that yields rows, saves it with
 * LocalChartDataStore, and fills AIMainTitle and the two subtitles. RunYearLineAgentFetchAsync
 * runs a multi-year fetch service for a topic, while ImportYearLineDataAsync parses a year dataset
 * from an existing message. Both save to TimeSeriesStore, mark it current, and set
 * SwitchChartTypeVal. Every successful path then refreshes the open video page before navigating
 * back to it. SearchPublicImageUrlAsync is independent: it asks Openverse and then Wikimedia
 * Commons for the first usable image URL.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using DorriTro.DataAgent.Models;
using PelbeTro.Helpers;
using PelbeTro.Models;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.AI;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.TimeSeries;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using PelbeTro.Services;
using System.ComponentModel;

namespace PelbeTro.ViewModels
{
    public partial class AIChatViewModel : INotifyPropertyChanged
    {
        // 用于搜索公共图片 API 的方法
        private static async Task<string> SearchPublicImageUrlAsync(HttpClient http, string keyword)
        {
            // Each source has its own try block, so a network error or bad JSON from Openverse
            // falls through to Commons instead of ending the search.
            try
            {
                string encoded = Uri.EscapeDataString(keyword);

                // Openverse（文字描述 → 真实图片 URL）
                string openverseUrl = $"https://api.openverse.org/v1/images/?q={encoded}&page_size=5&license_type=all";
                // GetStringAsync throws on a non-success status, and the catch below turns that
                // into a fallback. ConfigureAwait(false) lets the continuation leave the caller's
                // context, and this static method reads no UI state.
                string openverseJson = await http.GetStringAsync(openverseUrl).ConfigureAwait(false);

                using (JsonDocument ovDoc = JsonDocument.Parse(openverseJson))
                {
                    JsonElement ovRoot = ovDoc.RootElement;
                    // A missing or non-array results property ends the Openverse attempt without
                    // throwing, so control moves on to Commons.
                    if (ovRoot.TryGetProperty("results", out JsonElement ovResults) &&
                        ovResults.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement item in ovResults.EnumerateArray())
                        {
                            if (item.TryGetProperty("url", out JsonElement urlEl) &&
                                urlEl.ValueKind == JsonValueKind.String)
                            {
                                string url = urlEl.GetString();
                                // The first of up to five results with an absolute http or https
                                // URL wins. For example, if result one has an empty url and result
                                // two has an https url, the second is returned.
                                if (!string.IsNullOrWhiteSpace(url) &&
                                    (url.StartsWith("http://") ||
                                     url.StartsWith("https://")))
                                {
                                    return url;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignore and fallback
            }

            try
            {
                // Wikimedia Commons（搜索文件并通过 imageinfo 获取真实图片 url）
                string encoded = Uri.EscapeDataString(keyword);
                // generator=search in namespace 6 with prop=imageinfo&iiprop=url asks for up to
                // five file pages together with their direct file URLs.
                string commonsSearchUrl = $"https://commons.wikimedia.org/w/api.php?action=query&generator=search&gsrsearch={encoded}&gsrnamespace=6&gsrlimit=5&prop=imageinfo&iiprop=url&format=json";
                string commonsJson = await http.GetStringAsync(commonsSearchUrl).ConfigureAwait(false);

                using (JsonDocument cmDoc = JsonDocument.Parse(commonsJson))
                {
                    JsonElement cmRoot = cmDoc.RootElement;
                    if (cmRoot.TryGetProperty("query", out JsonElement queryEl) &&
                        queryEl.TryGetProperty("pages", out JsonElement pagesEl))
                    {
                        // Commons returns pages as an object keyed by page id rather than as an
                        // array, so properties are walked in the order they appear in the JSON.
                        foreach (JsonProperty page in pagesEl.EnumerateObject())
                        {
                            JsonElement pageEl = page.Value;
                            if (pageEl.TryGetProperty("imageinfo", out JsonElement imageinfoEl) &&
                                imageinfoEl.ValueKind == JsonValueKind.Array)
                            {
                                foreach (JsonElement ii in imageinfoEl.EnumerateArray())
                                {
                                    if (ii.TryGetProperty("url", out JsonElement iiUrlEl) &&
                                        iiUrlEl.ValueKind == JsonValueKind.String)
                                    {
                                        string iiUrl = iiUrlEl.GetString();
                                        // Unlike the Openverse branch, only https URLs are
                                        // accepted here.
                                        if (!string.IsNullOrWhiteSpace(iiUrl) &&
                                            iiUrl.StartsWith("https://"))
                                        {
                                            return iiUrl;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignore and fallback
            }

            // An empty string, not null, means neither source gave a URL, so callers must test for
            // empty.
            return string.Empty;
        }

        // 导入图表数据方法
        private async Task ImportChartDataAsync(ChatMessage message)
        {
            // A null or blank message stops here with a toast, and the existing SeriesData is left
            // untouched.
            if (message == null || string.IsNullOrWhiteSpace(message.Content))
            {
                await ShowToastSafeAsync("当前消息没有可导入的数据");
                return;
            }
            
            try
            {
                // 确保 SeriesData 已初始化
                if (Appsetting.SeriesData == null)
                {
                    // The collection is created on first use so the Clear and Add calls below
                    // never run on null.
                    Appsetting.SeriesData = new System.Collections.ObjectModel.ObservableCollection<PilotInfo>();
                }

                // 解析AI返回的数据
                // 1. 首先尝试从消息内容中提取数据；若为加密附件，则用解码结果继续解析
                string messageContent = DecodeAttachmentContentIfNeeded(message.Content);

                // The stripped text feeds the first two extractors. The multi-line extractor in
                // step 3 gets the unstripped messageContent instead.
                string contentForParsing = StripTrailingJson(messageContent);
                var chartRows = ExtractChartDataPreserveRawValues(contentForParsing);

                // 2. 降级：单行格式提取器
                var extractedItems = new List<ChatExtractedDataItem>();
                // The single-line extractor runs only when the raw-value row parser found nothing.
                if (chartRows.Count == 0)
                {
                    var rawItems = AiChartDataExtractor.Extract(contentForParsing);
                    foreach (var item in rawItems)
                    {
                        if (string.IsNullOrWhiteSpace(item.Name)) continue;
                        // Metadata lines such as 榜单维度, 数据单位 and 数据来源, title and classify keys, and
                        // names starting with { or a quote would otherwise be read as ranking
                        // rows, so they are skipped.
                        if (item.Name.Contains("榜单维度") || item.Name.Contains("数据单位") || item.Name.Contains("数据源")
                            || item.Name.Contains("数据来源")
                            || item.Name.Contains("解释") || item.Name.Contains("依据")
                            || item.Name.Contains("MainTitle") || item.Name.Contains("SubTitle") || item.Name.Contains("ClassifyId") || item.Name.Contains("ClassifyTitle")
                            || item.Name.StartsWith("{") || item.Name.StartsWith("\""))
                            continue;
                        extractedItems.Add(item);
                    }
                }

                // 3. 再降级：多行格式提取器
                var secondaryExtractedItems = new List<ChatExtractedDataItem>();
                // Runs only when both earlier stages found nothing.
                if (chartRows.Count == 0 && extractedItems.Count == 0)
                {
                    var multiLineItems = ExtractChartDataMultiLine(messageContent);
                    foreach (var item in multiLineItems)
                    {
                        if (string.IsNullOrWhiteSpace(item.Name)) continue;
                        // Only title and classify keys are filtered here. The metadata-label
                        // filter of step 2 is not applied.
                        if (item.Name.Contains("MainTitle") || item.Name.Contains("SubTitle") || item.Name.Contains("ClassifyId") || item.Name.Contains("ClassifyTitle"))
                            continue;
                        secondaryExtractedItems.Add(item);
                    }
                }

                // 4. 执行导入逻辑：将提取结果聚合为 PilotInfo
                var finalData = chartRows.Count > 0 ? chartRows : extractedItems.Count > 0 ? extractedItems : secondaryExtractedItems;

                if (finalData.Count == 0)
                {
                    await ShowToastSafeAsync("当前消息没有可导入的数据，请让AI重新生成");
                    return;
                }

                // BuildPilotInfos can return fewer entries than it received rows, so the result is
                // checked again.
                var pilots = BuildPilotInfos(finalData);

                if (pilots.Count == 0)
                {
                    await ShowToastSafeAsync("未能提取到有效数据，请让AI重新生成");
                    return;
                }

                // A single entry is rejected as not being a ranking. Because every early return
                // comes before Clear, the previous SeriesData survives.
                if (pilots.Count < 2)
                {
                    await ShowToastSafeAsync("只解析到 1 条数据，这不像是完整榜单。请让 AI 重新生成（需要多个类目）");
                    return;
                }

                // The shared collection is cleared and refilled on the main thread, so its change
                // notifications are raised there.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    Appsetting.SeriesData.Clear();
                    foreach (var pilot in pilots)
                    {
                        Appsetting.SeriesData.Add(pilot);
                    }
                });

                // 持久化到本地文件供视频页读取，并标记数据为 AI 导入
                LocalChartDataStore.Save(Appsetting.SeriesData);
                // Flags are stored as the string form of true, not as booleans.
                Preferences.Set("IsDatafromAI", true.ToString());

                // 当前话题（最后一次生成时的类目名）
                var aiTopic = Preferences.Get("AIYearLineTopic", null)
                             ?? Preferences.Get("AICardTopic", null)
                             ?? SelectedCategory;

                // 已有的 AIMainTitle 若与当前话题无关，则清除标题，避免串标题
                string existingTitle = Preferences.Get("AIMainTitle", null, null);
                // A stale title unrelated to the current topic is dropped together with both
                // subtitles, so no half of an old title set survives.
                if (!string.IsNullOrWhiteSpace(existingTitle) && !TitleDataGuard.LooksRelated(existingTitle, aiTopic))
                {
                    Preferences.Remove("AIMainTitle");
                    Preferences.Remove("AISubTitle1");
                    Preferences.Remove("AISubTitle2");
                }

                // 记录本次导入的话题
                if (!string.IsNullOrWhiteSpace(aiTopic))
                    Preferences.Set("AILastImportTopic", aiTopic.Trim());

                // 标记内容来源为 AI
                Preferences.Set("IsAIContentSource", true.ToString());

                // 没有 AIMainTitle 时，从 AI 返回文本提取【榜单维度】等信息构造标题
                if (string.IsNullOrWhiteSpace(Preferences.Get("AIMainTitle", null, null)))
                {
                    // Same stripped text as contentForParsing, recomputed for the title search.
                    var contentForTitle = StripTrailingJson(messageContent);
                    // Each pattern takes the rest of the line after its label and accepts an ASCII
                    // or a full-width colon.
                    var rankingMatch = Regex.Match(contentForTitle, @"榜单维度\s*[:：]\s*([^\r\n]+)");
                    var unitMatch    = Regex.Match(contentForTitle, @"数据单位\s*[:：]\s*([^\r\n]+)");
                    var sourceMatch  = Regex.Match(contentForTitle, @"数据来源\s*[:：]\s*([^\r\n]+)");

                    if (rankingMatch.Success && !string.IsNullOrWhiteSpace(rankingMatch.Groups[1].Value))
                    {
                        // Inner whitespace is removed first. A dimension under 10 characters, such
                        // as 手机销量, is wrapped into 没想到！手机销量第一名竟然是它, while longer text is used as
                        // it stands. Both then go through NormalizeVideoTitle.
                        var rankingDim = Regex.Replace(rankingMatch.Groups[1].Value.Trim(), @"\s+", string.Empty);
                        var longTitle = rankingDim;
                        if (longTitle.Length < 10)
                            longTitle = $"没想到！{rankingDim}第一名竟然是它";
                        Preferences.Set("AIMainTitle", NormalizeVideoTitle(longTitle));
                    }
                    // The subtitles are set independently of the main title, and only when their
                    // labels are found.
                    if (unitMatch.Success && !string.IsNullOrWhiteSpace(unitMatch.Groups[1].Value))
                    {
                        Preferences.Set("AISubTitle1", unitMatch.Groups[1].Value.Trim());
                    }
                    if (sourceMatch.Success && !string.IsNullOrWhiteSpace(sourceMatch.Groups[1].Value))
                    {
                        // Same topic chain as aiTopic. The source text is passed through
                        // DataSourceSanitizer together with that topic before being stored.
                        var topic = Preferences.Get("AIYearLineTopic", null)
                                   ?? Preferences.Get("AICardTopic", null)
                                   ?? SelectedCategory;
                        Preferences.Set("AISubTitle2", DataSourceSanitizer.Apply(
                            topic, sourceMatch.Groups[1].Value.Trim()));
                    }
                }
                // 最终兜底：如果仍然没有 AIMainTitle，用类目话题或前几个实体名构造
                if (string.IsNullOrWhiteSpace(Preferences.Get("AIMainTitle", null, null)))
                {
                    // Last resort when no title exists yet. With no topic and pilots A, B, C, D,
                    // the title source becomes A、B、C.
                    var topic = (aiTopic ?? string.Empty).Trim();
                    if (topic.Length == 0)
                        topic = string.Join("、", pilots.Take(3).Select(p => p.Name));
                    if (topic.Length > 0)
                    {
                        var longTitle = NormalizeVideoTitle(topic);
                        Preferences.Set("AIMainTitle", longTitle);
                    }
                }

                // 尝试刷新当前的视频创建页面
                TryRefreshCurrentCreatVideoPage();
                
                // 通知用户导入成功
                await ShowToastSafeAsync($"已成功导入 {pilots.Count} 条数据，正在返回视频页...");

                await AutoNavigateBackToCreatVideoPageAsync();
            }
            catch (System.Exception ex)
            {
                // Any exception becomes a toast. If it happens after the collection was refilled,
                // the in-memory rows stay replaced.
                await ShowToastSafeAsync("导入失败：" + ex.Message);
            }
        }

        private string DecodeAttachmentContentIfNeeded(string content)
        {
            // Input is returned unchanged when there is no uploaded file, encryption is off, or
            // the content is blank.
            if (_uploadedFile == null || !_isEncryptEnabled || string.IsNullOrWhiteSpace(content))
                return content;

            try
            {
                return _uploadedFile.Transform.DecodeChartRowsText(content);
            }
            catch
            {
                // A decode failure falls back to the raw text, so parsing still runs on it.
                return content;
            }
        }

        /// <summary>
        /// 从用户话题启动 AI 代理任务，逐年抓取跨年数据（跨年线形图/饼图）。
        /// </summary>
        private async Task RunYearLineAgentFetchAsync(string topic, (int, int)? yearRange, bool wantsPie)
        {
            // With no range and current year Y, the fetch covers Y-15 to Y, which is 16 years. The
            // start year is never earlier than 1990.
            int endYear = yearRange?.Item2 ?? DateTime.Now.Year;
            int startYear = yearRange?.Item1 ?? Math.Max(1990, endYear - 15);

            var commandMessage = new ChatMessage
            {
                Content = (wantsPie ? YearPieCommandPrefix : YearLineCommandPrefix) + " " + topic,
                IsUser = true,
                TimeStamp = DateTime.Now.ToString("HH:mm")
            };
            // The command is echoed into the chat as a user message with the pie or line prefix.
            ParseMessageContent(commandMessage);
            Messages.Add(commandMessage);

            InputText = string.Empty;
            // IsLoading is always reset in the finally block, whether the fetch succeeds or fails.
            IsLoading = true;

            // A placeholder message shows progress, is overwritten by progress reports, and is
            // removed when the run ends.
            var thinking = new ChatMessage
            {
                Content = $"正在逐年抓取 {startYear}-{endYear} 年数据（名册 → 逐年 → 多源补数），可能需要几分钟…",
                IsUser = false,
                TimeStamp = DateTime.Now.ToString("HH:mm"),
                IsThinking = true
            };
            ParseMessageContent(thinking);
            Messages.Add(thinking);
            bool aiSucceeded = false;

            try
            {
                // Asks for the top 10 entries of a single series over the computed years.
                var task = AiFetchTask.Create(
                    topic: topic,
                    unit: string.Empty,
                    startYear: startYear,
                    endYear: endYear,
                    topN: 10);
                task.CategoryTitle = SelectedCategory;

                // Progress<T> posts callbacks to the context captured when it was constructed, so
                // updates to thinking.Content arrive there.
                var progress = new Progress<AiFetchProgress>(p =>
                {
                    thinking.Content = string.IsNullOrWhiteSpace(p.Message)
                        ? $"正在抓取 {p.BatchFirstYear}-{p.BatchLastYear} 年…"
                        : p.Message;
                });

                var service = new AiTimeSeriesFetchService(_aiChatService);
                // A default token is passed, so the run cannot be cancelled from here.
                var outcome = await service.RunAsync(task, progress, default);

                // At least two years are required. The service's own error text is used when it
                // provided one.
                if (outcome.Dataset == null || outcome.Dataset.YearCount < 2)
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(outcome.Error) ? "没有抓到可用数据" : outcome.Error);

                var dataset = outcome.Dataset;
                // The series are trimmed to 10 before saving, so the stored dataset matches what
                // the chart shows.
                TrimYearLineSeries(dataset, 10);
                TimeSeriesStore.SaveDataset(dataset);
                TimeSeriesStore.SetCurrentDatasetId(dataset.Id);

                Preferences.Set("SwitchChartTypeVal", wantsPie ? "year_pie" : "year_line");
                Preferences.Set("IsDatafromAI", true.ToString());
                Preferences.Set("IsAIContentSource", true.ToString());
                Preferences.Set("AIMainTitle", dataset.MainTitle);
                Preferences.Set("AISubTitle1", dataset.SubTitle1);
                Preferences.Set("AISubTitle2", dataset.SubTitle2);
                // Classify keys are written only when present. Otherwise earlier values stay in
                // Preferences.
                if (dataset.HasClassify)
                {
                    Preferences.Set("AIClassifyId", dataset.ClassifyId.ToString());
                    Preferences.Set("AIClassifyTitle", dataset.ClassifyTitle);
                }

                // Set before the UI reply and navigation. If those later throw, the catch still
                // runs but the quota is still consumed.
                aiSucceeded = true;

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // The placeholder may already be gone, so it is checked before removal.
                    if (Messages.Contains(thinking))
                        Messages.Remove(thinking);

                    var reply = new ChatMessage
                    {
                        Content = $"已完成「{dataset.DisplayTitle}」：" +
                                  $"{dataset.StartYear}-{dataset.EndYear} 年 × {dataset.SeriesNames().Count} 个类目（逐年多源检索，缺失年份标注估算）。" +
                                  $"已切换到{(wantsPie ? "跨年饼图" : "跨年线形图")}，返回视频页即可出片。",
                        IsUser = false,
                        TimeStamp = DateTime.Now.ToString("HH:mm")
                    };
                    ParseMessageContent(reply);
                    Messages.Add(reply);
                });

                // 尝试刷新当前视频创建页面
                TryRefreshCurrentCreatVideoPage();
                // Navigation happens only on success. Failures keep the user in the chat with an
                // error message.
                await AutoNavigateBackToCreatVideoPageAsync();
            }
            catch (Exception ex)
            {
                // Failures replace the placeholder with a system message that carries the
                // exception text.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (Messages.Contains(thinking))
                        Messages.Remove(thinking);

                    var err = new ChatMessage
                    {
                        Content = "跨年数据抓取失败：" + ex.Message,
                        IsUser = false,
                        IsSystemMessage = true,
                        TimeStamp = DateTime.Now.ToString("HH:mm")
                    };
                    ParseMessageContent(err);
                    Messages.Add(err);
                });
            }
            finally
            {
                IsLoading = false;
            }

            // AI 成功完成后才消耗配额（不预扣）
            if (aiSucceeded)
                await ConsumeQuotaAfterAiSuccessAsync();
        }

        /// <summary>
        /// Keeps at most maxSeries series, chosen by value in the latest year and topped up from
        /// SeriesNames order. For example, with maxSeries 10 and 7 items in the last year, those 7
        /// are kept plus the first 3 other names. Names are matched by NormalizeKey using ordinal
        /// comparison.
        /// </summary>
        private static void TrimYearLineSeries(TimeSeriesDataset dataset, int maxSeries)
        {
            if (dataset == null || dataset.Frames.Count == 0 || maxSeries <= 0)
                return;

            // Frames may be unordered, so they are sorted by year to find the latest one.
            var last = dataset.Frames.OrderBy(f => f.Year).Last();
            var keep = new HashSet<string>(
                last.Items.OrderByDescending(i => i.Value).Take(maxSeries)
                    .Select(i => TimeSeriesGapFiller.NormalizeKey(i.Name)),
                StringComparer.Ordinal);

            foreach (var name in dataset.SeriesNames())
            {
                // The top-up stops once the set is full. Names already in it do not count twice.
                if (keep.Count >= maxSeries) break;
                keep.Add(TimeSeriesGapFiller.NormalizeKey(name));
            }

            foreach (var frame in dataset.Frames)
            {
                frame.Items = frame.Items
                    .Where(i => keep.Contains(TimeSeriesGapFiller.NormalizeKey(i.Name)))
                    .ToList();
            }
            // Frames left empty are dropped, so the year count can shrink after trimming.
            dataset.Frames = dataset.Frames.Where(f => f.Items.Count > 0).ToList();
            dataset.SortFrames();
            // TopN can only go down here, never up.
            dataset.TopN = Math.Min(dataset.TopN, maxSeries);
        }

        /// <summary>
        /// 导入跨年份线形数据。
        /// 解析后写入本地时间序列库，并切换到「跨年线形图」或「跨年饼图」。
        /// </summary>
        private async Task ImportYearLineDataAsync(ChatMessage message)
        {
            if (message == null || string.IsNullOrWhiteSpace(message.Content))
            {
                await ShowToastSafeAsync("当前消息没有可导入的数据");
                return;
            }

            try
            {
                // The dataset must have at least two frames, meaning two years, to be imported.
                var dataset = TryParseYearLineDataset(message.Content);
                if (dataset == null || dataset.Frames.Count < 2)
                {
                    await ShowToastSafeAsync("未能解析出跨年份线形数据（至少需要 2 年 × 1 个类目），请让 AI 重新生成");
                    return;
                }

                // 加密附件时使用本地文件构造的标题
                if (_uploadedFile != null && _isEncryptEnabled)
                    dataset.MainTitle = _uploadedFile.BuildLocalTitle();

                // 持久化为本地数据，供视频页读取
                TimeSeriesStore.SaveDataset(dataset);
                // The dataset is saved before being marked current, so the current id always
                // points at stored data.
                TimeSeriesStore.SetCurrentDatasetId(dataset.Id);

                // 根据触发命令切换图表类型
                bool wantsPie = message.ImportKind == "year_pie"
                    || (message.Content ?? string.Empty).Contains("饼图", StringComparison.Ordinal);
                Preferences.Set("SwitchChartTypeVal", wantsPie ? "year_pie" : "year_line");

                // 同步 AI 标记与标题
                Preferences.Set("IsDatafromAI", true.ToString());
                Preferences.Set("IsAIContentSource", true.ToString());
                Preferences.Set("AIMainTitle", dataset.MainTitle);
                Preferences.Set("AISubTitle1", dataset.SubTitle1);
                Preferences.Set("AISubTitle2", dataset.SubTitle2);
                // As in the fetch path, classify keys are written only when the dataset has them.
                if (dataset.HasClassify)
                {
                    Preferences.Set("AIClassifyId", dataset.ClassifyId.ToString());
                    Preferences.Set("AIClassifyTitle", dataset.ClassifyTitle);
                }

                // 若视频页已打开，则刷新
                TryRefreshCurrentCreatVideoPage();

                // The toast reports TopN as the number of curves.
                await ShowToastSafeAsync($"已导入「{dataset.DisplayTitle}」（{dataset.StartYear}-{dataset.EndYear} × {dataset.TopN} 条曲线），正在返回视频页...");

                await AutoNavigateBackToCreatVideoPageAsync();
            }
            catch (Exception ex)
            {
                // Parse and storage errors end as a toast, and no navigation happens.
                await ShowToastSafeAsync("跨年线形数据导入失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 导入滚动卡片：按「卡片标题/核心文案/描述/播报/图片」逐行解析，写入 CreationCardStore，
        /// 并切换到「文字卡滚动」。本地上传数据的卡片（图片写「无」）按标题另行检索配图。
        /// </summary>
        private async Task ImportCardsFromMessageAsync(ChatMessage message)
        {
            if (message == null || string.IsNullOrWhiteSpace(message.Content))
            {
                await ShowToastSafeAsync("当前消息没有可导入的数据");
                return;
            }

            try
            {
                string content = StripTrailingJson(message.Content);
                if (_uploadedFile != null && _isEncryptEnabled)
                    content = _uploadedFile.Transform.DecodeTextIn(content);

                var cards = new List<CreationCardItem>();
                CreationCardItem current = null;
                foreach (var rawLine in content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var m = Regex.Match(rawLine.Trim(), @"^(?:\d+[\.、]\s*)?\**(卡片标题|卡片名称|核心文案|核心数据|关键数据|描述|口播|播报|图片)\**\s*[:：]\s*(.*)$");
                    if (!m.Success) continue;
                    string key = m.Groups[1].Value, val = m.Groups[2].Value.Trim();
                    if (key is "卡片标题" or "卡片名称")
                    {
                        current = new CreationCardItem { Title = val };
                        cards.Add(current);
                    }
                    else if (current == null) continue;
                    else if (key is "核心文案" or "核心数据" or "关键数据") current.Amount = val;
                    else if (key == "描述") current.Description = val;
                    else if (key is "口播" or "播报") current.VoiceText = val;
                    else if (val.StartsWith("http", StringComparison.OrdinalIgnoreCase)) current.ImageUrl = val;
                }
                cards = cards.Where(c => !string.IsNullOrWhiteSpace(c.Title)).ToList();
                if (cards.Count == 0)
                {
                    await ShowToastSafeAsync("未能解析出卡片，请让 AI 重新生成");
                    return;
                }

                // 提示词里承诺：本地上传数据的卡片由 App 另行配图
                if (_uploadedFile != null)
                    foreach (var card in cards.Where(c => string.IsNullOrWhiteSpace(c.ImageUrl)))
                        card.ImageUrl = await SearchPublicImageUrlAsync(_apiHttpClient, card.Title);

                CreationCardStore.Save(cards);
                Preferences.Set("SwitchChartTypeVal", "card_scroll");
                Preferences.Set("IsDatafromAI", true.ToString());
                Preferences.Set("IsAIContentSource", true.ToString());

                TryRefreshCurrentCreatVideoPage();
                await ShowToastSafeAsync($"已导入 {cards.Count} 张卡片，正在返回视频页...");
                await AutoNavigateBackToCreatVideoPageAsync();
            }
            catch (Exception ex)
            {
                await ShowToastSafeAsync("卡片导入失败：" + ex.Message);
            }
        }
    }
}
