/*
 * Turns an AI chat reply into chart input and hands it to the video-creation page. Plain-text
 * replies are read line by line with a fixed "数据名/数据值/数据单位" pattern after any trailing title JSON
 * is cut off. Values are scaled by 亿/万/千 suffixes, and the items become coloured bar entries whose
 * names are wrapped to two lines. JSON replies are found by brace balancing, or repaired when cut
 * short, and become a year-by-year TimeSeriesDataset with titles and a category. Shared state in
 * Appsetting.SeriesData and in Preferences keys such as AIMainTitle and ConfirmVideoSet is pushed
 * into the creation page's view model by reflection. A delayed navigation step then pops back to
 * that page and asks it to rebuild.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelbeTro;
using PelbeTro.Controls;
using PelbeTro.Models;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Pages;
using PelbeTro.Pages.Model;
using PelbeTro.Service;
using PelbeTro.Service.LocalData;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using static PelbeTro.Pages.LoginPage;

namespace PelbeTro.ViewModels
{
    public partial class AIChatViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns null unless the reply yields an object with startYear above 1900, endYear later
        /// than startYear, and a non-empty series array. At least one named line must keep two or
        /// more numeric values, and at least two years must end up with points.
        /// </summary>
        private TimeSeriesDataset TryParseYearLineDataset(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return null;
            string raw = content.Trim();
            // Fences are stripped only when the reply itself starts with one; braces inside
            // surrounding prose are left to the balanced scan below.
            if (raw.StartsWith("```", StringComparison.OrdinalIgnoreCase))
                raw = raw.Replace("```json", "", StringComparison.OrdinalIgnoreCase)
                         .Replace("```JSON", "", StringComparison.OrdinalIgnoreCase)
                         .Replace("```", "")
                         .Trim();

            // Prefers the last complete, brace-balanced object that mentions "series", so earlier
            // examples or stray braces in the prose are passed over.
            string json = FindLastBalancedJsonContaining(raw, "series");
            if (json == null)
            {
                // 流式输出常被 max_tokens 截断（JSON 没有闭合括号），既有括号平衡提取就找不到
                // series 块。此处对尾截断的 JSON 做补全再解析：常见形态是只缺最后一个闭合 ]
                // （内层对象已完整）；或截断在最后一个对象中段，需退到最后一个完整对象后再补 ]}。
                string trim = raw.TrimEnd();
                // A trailing comma is dropped so the appended closers can form valid JSON: for
                // example '...[1,2]},' becomes '...[1,2]}' before ']}' is tried.
                if (trim.EndsWith(",")) trim = trim.Substring(0, trim.Length - 1);
                // Candidates are tried in insertion order, and the first whose "series" parses as
                // a non-empty array is used.
                var closings = new List<string>();
                // Text that already ends in ']' is tried first with only the outer '}' added.
                if (trim.EndsWith("]")) closings.Add(trim + "}");            // 先到 series 数组末尾
                closings.Add(trim + "]}");
                // This candidate keeps everything up to and including the last "}]" and closes the
                // outer object, dropping any tail after it.
                int lastObjEnd = trim.LastIndexOf("}]", StringComparison.Ordinal);
                if (lastObjEnd > 0) closings.Add(trim.Substring(0, lastObjEnd + 2) + "}");
                foreach (var candidate in closings)
                {
                    // The check needs the double-quoted key, even though parsing below also
                    // accepts single-quoted JSON.
                    if (!candidate.Contains("\"series\"")) continue;
                    try
                    {
                        // Every ' is swapped for " before parsing so single-quoted replies still
                        // load. A parse failure just moves on to the next candidate.
                        var probe = JObject.Parse(candidate.Replace('\'', '"'))["series"] as JArray;
                        if (probe != null && probe.Count > 0) { json = candidate; break; }
                    }
                    catch { }
                }
            }
            if (json == null) return null;

            JObject obj;
            try { obj = JObject.Parse(json.Replace('\'', '"')); }
            catch { return null; }

            // The topic falls back first to the saved AIYearLineTopic preference and then to a
            // fixed label.
            var unit = obj.Value<string>("unit") ?? string.Empty;
            var topic = obj.Value<string>("topic")
                        ?? Microsoft.Maui.Storage.Preferences.Get("AIYearLineTopic", null, null)
                        ?? "跨年份对比";
            // The source text is always passed through DataSourceSanitizer together with the topic
            // before it is stored.
            var source = PelbeTro.Helpers.DataSourceSanitizer.Apply(topic, obj.Value<string>("source"));
            int start = obj.Value<int?>("startYear") ?? 0;
            int end = obj.Value<int?>("endYear") ?? 0;
            // Example: startYear 2015 with endYear 2024 passes, while startYear 1900 or endYear
            // equal to startYear returns null.
            if (start <= 1900 || end <= start) return null;

            var seriesArr = obj["series"] as JArray;
            if (seriesArr == null || seriesArr.Count == 0) return null;

            // For 2015–2024 this is 10. Extra values are ignored, and shorter arrays leave the
            // later years empty.
            int yearCount = end - start + 1;
            // 字段加密：启用加密时对 AI 返回的数值与名称解码后再使用
            DataTransform xform = (_uploadedFile != null && _isEncryptEnabled) ? _uploadedFile.Transform : null;
            // Each entry holds a decoded name, one nullable value per year position, and the
            // series' "estimated" flag.
            var valid = new List<(string name, double?[] v, bool est)>();
            foreach (var item in seriesArr)
            {
                // The series count is capped at Appsetting.YearLineMaxSeries; items after the cap
                // are not read.
                if (valid.Count >= Appsetting.YearLineMaxSeries) break;
                var name = item?.Value<string>("name")?.Trim();
                if (string.IsNullOrWhiteSpace(name)) continue;
                var vals = item["values"] as JArray;
                // A series needs at least two raw entries before its values are even looked at.
                if (vals == null || vals.Count < 2) continue;

                // The frame is as long as the shorter of the value array and the year span.
                double?[] frame = new double?[Math.Min(vals.Count, yearCount)];
                for (int i = 0; i < frame.Length; i++)
                {
                    var t = vals[i];
                    // A JSON null becomes a gap for that year rather than a zero.
                    if (t == null || t.Type == JTokenType.Null) { frame[i] = null; continue; }
                    if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
                    {
                        double d = t.Value<double>();
                        // NaN and infinity become gaps. Finite numbers go through DecodeValue only
                        // when a transform is active.
                        frame[i] = (!double.IsNaN(d) && !double.IsInfinity(d)) ? xform?.DecodeValue(d) ?? d : (double?)null;
                    }
                    else if (t.Type == JTokenType.String && DataTransform.TryParseNumeric(t.Value<string>() ?? string.Empty, out double parsed))
                        frame[i] = xform?.DecodeValue(parsed) ?? parsed;
                    else
                        frame[i] = null;
                }
                // Example: [null, 5, "n/a"] keeps only one real point, so that series is dropped.
                if (frame.Count(v => v.HasValue) < 2) continue;

                // The name is decoded the same way as the values, and "estimated" defaults to
                // false when missing.
                valid.Add((xform?.DecodeText(name) ?? name, frame, item.Value<bool?>("estimated") ?? false));
            }
            if (valid.Count == 0) return null;

            // TopN equals the number of kept series, clamped to the range from 1 to the configured
            // maximum.
            var dataset = new TimeSeriesDataset
            {
                Topic = topic,
                Unit = unit,
                Source = source,
                TopN = Math.Clamp(valid.Count, 1, Appsetting.YearLineMaxSeries),
                Rigor = "casual"
            };
            // One frame per year. The index maps a year to an array position, for example 2017
            // with start 2015 gives index 2.
            for (int y = start; y <= end; y++)
            {
                int idx = y - start;
                var frame = new TimeSeriesFrame { Year = y };
                foreach (var line in valid)
                    if (idx < line.v.Length && line.v[idx].HasValue)
                        frame.Items.Add(new TimeSeriesPoint { Name = line.name, Value = line.v[idx].Value, Estimated = line.est });
                // Years where every series has a gap are left out, so frames can skip years.
                if (frame.Items.Count > 0) dataset.Frames.Add(frame);
            }
            // At least two non-empty years are required; otherwise there is nothing to draw as a
            // line.
            if (dataset.Frames.Count < 2) return null;
            dataset.SortFrames();

            var videoInfo = obj["videoInfo"] as JObject;
            string mainTitle = videoInfo?.Value<string>("MainTitle");
            // A topic of ten or more characters is used as the title as is. A shorter one, for
            // example four characters, is wrapped as "没想到！…的走势太意外".
            if (string.IsNullOrWhiteSpace(mainTitle))
                mainTitle = topic.Length >= 10 ? topic : "没想到！" + topic + "的走势太意外";
            dataset.MainTitle = NormalizeVideoTitle(mainTitle);
            // The unit takes priority over videoInfo's SubTitle1, and "逐年对比" is the last fallback.
            dataset.SubTitle1 = !string.IsNullOrWhiteSpace(unit)
                ? unit : videoInfo?.Value<string>("SubTitle1") ?? "逐年对比";
            // The sanitized source takes priority. Otherwise videoInfo's SubTitle2, or a fixed
            // default, is sanitized with the topic.
            dataset.SubTitle2 = !string.IsNullOrWhiteSpace(source)
                ? source : PelbeTro.Helpers.DataSourceSanitizer.Apply(topic, videoInfo?.Value<string>("SubTitle2") ?? "AI 联网检索");
            var classifyId = videoInfo?.Value<long?>("ClassifyId");
            // A category is applied only for a positive id; a missing title then becomes an empty
            // string.
            if (classifyId.HasValue && classifyId.Value > 0)
            {
                dataset.ClassifyId = classifyId.Value;
                dataset.ClassifyTitle = videoInfo?.Value<string>("ClassifyTitle") ?? string.Empty;
            }
            return dataset;
        }

        // 从末尾起找最后一个"花括号平衡且包含目标 key"的 JSON 对象子串；
        // 避免被正文里的数学括号或说明文字的闭合符截断。
        private static string FindLastBalancedJsonContaining(string raw, string key)
        {
            // Start positions are tried from the end backwards. Example: for
            // '{"series":[{"n":1}]}' the inner '{"n":1}' balances first but lacks the key, so the
            // scan moves back to the outer brace and returns the whole object.
            for (int start = raw.Length - 1; start >= 0; start--)
            {
                if (raw[start] != '{') continue;
                int depth = 0;
                bool inStr = false, esc = false;
                // Walks forward from this '{' until the depth returns to zero. A start with no
                // matching close simply yields nothing.
                for (int i = start; i < raw.Length; i++)
                {
                    char c = raw[i];
                    // Escapes are honoured only inside strings, so a quoted \" does not toggle the
                    // string state.
                    if (esc) { esc = false; continue; }
                    if (c == '\\' && inStr) { esc = true; continue; }
                    // Braces inside string literals are ignored when counting depth.
                    if (c == '"') { inStr = !inStr; continue; }
                    if (inStr) continue;
                    if (c == '{') depth++;
                    else if (c == '}')
                    {
                        depth--;
                        if (depth == 0)
                        {
                            string cand = raw.Substring(start, i - start + 1);
                            // The key match is quoted and case-insensitive. A balanced object
                            // without it ends this start position, and the scan tries an earlier
                            // '{'.
                            if (!cand.Contains("\"" + key + "\"", StringComparison.OrdinalIgnoreCase)) break;
                            return cand;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs after a short wait on the main thread. Every exception is swallowed or only logged,
        /// so a caller is never failed by navigation trouble.
        /// </summary>
        private async Task AutoNavigateBackToCreatVideoPageAsync()
        {
            try
            {
                // The 800 ms wait comes before any navigation stack is read.
                await Task.Delay(800);
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        // The main page's navigation is preferred, with Appsetting.CurrentPage as
                        // the fallback.
                        var nav = Application.Current?.MainPage?.Navigation
                                  ?? Appsetting.CurrentPage?.Navigation;
                        if (nav?.NavigationStack == null) return;

                        // 多次问答/拉取可能让栈上不止一个 CreatVideoPage；从栈顶往下弹出全部实例，
                        // 避免用户一路 Pop() 回来撞上一个被遮住的页面
                        var popped = 0;
                        // Pops while the top page is a CreatVideoPage; the counter stops it after
                        // at most nine pops.
                        while (nav.NavigationStack.LastOrDefault() is CreatVideoPage)
                        {
                            await nav.PopAsync();
                            popped++;
                            if (popped > 8) break; // 防御：理论上只会有少量实例
                        }
                        if (popped > 0)
                        {
                            // Once anything was popped, the attach menu is re-enabled and the
                            // rebuild steps below are skipped.
                            Appsetting.DisableAiAttachMenu = false;
                            return;
                        }

                        // 用户可能已经主动离开生成页；此时记录指针会指向页面或页面模型，
                        // 页面模型可间接引用整页，因而不能仅以页面为 null 作为退出依据。
                        var page = Appsetting.CurrentCreatVideoPage;
                        var viewModel = page?.BindingContext;
                        // Carries on only when a recorded page or its view model exists and that
                        // page is the current top of the stack.
                        if (!((page != null || viewModel != null) && nav?.NavigationStack is { Count: > 0 }) ||
                            nav.NavigationStack.Last() != page) return;

                        var inStack = false;
                        foreach (var entry in nav.NavigationStack)
                            if (ReferenceEquals(entry, page))
                                inStack = true;

                        // 栈顶时直接回退；即便栈顶因覆盖层等未同步到引用，
                        // 只要当前生成页仍在栈中，也必须刷新它显示的数据。
                        if (ReferenceEquals(nav.NavigationStack.LastOrDefault(), page))
                            await nav.PopAsync();
                        else if (!inStack)
                            return;
                        // The attach menu is re-enabled before the optional rebuild, so a rebuild
                        // failure does not leave it disabled.
                        Appsetting.DisableAiAttachMenu = false;

                        // 回到生成界面后主动刷新序列，避免保持骨架/空数据，确保继续编辑使用最新 Appsetting.SeriesData
                        // 额外核对（仅针对"从 AI 保存跳转过去请求 AI 重新生成"的情形）：
                        // 布局等编辑里，若 CreatVideoPage 没有订阅刷新回调（部分加载路径不出图例），编辑保存后
                        // 图表不会同步而是保持骨架生成状态，其实需要热更新文件。此处补一次全局热更新请求以确保和布局界面一致。
                        // 这只是额外兜底，不改变其它已正常工作的表格操作的行为。
                        try
                        {
                            // 桌面版没有 MAUI 的面板栈 / QSKIT 容器页：生成页（CreatVideoView）订阅 "ChartDataCleared"，
                            // 收到后从持久化恢复图表类型、卡片工具与数据摘要并重建预览，用它代替栈内重建与换皮信号。
                            if (viewModel != null)
                                CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send<string, string>("refresh", "ChartDataCleared");
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"自动导航异常: {ex.Message}");
                    }
                });
            }
            catch { /* 不影响主流程 */ }
        }
        /// <summary>
        /// Returns the JSON text that carries title or category fields, or an empty string.
        /// Example: for '{"MainTitle":"x","v":{"a":1}}' the span from the last '{' is '{"a":1}}'
        /// without the key, so the fallback returns the whole span from the first '{'.
        /// </summary>
        private string ExtractJsonFromAi(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            raw = raw.Trim();
            // 去掉 ```json 围栏
            if (raw.StartsWith("```", StringComparison.OrdinalIgnoreCase))
                raw = raw.Replace("```json", "", StringComparison.OrdinalIgnoreCase)
                         .Replace("```JSON", "", StringComparison.OrdinalIgnoreCase)
                         .Replace("```", "").Trim();
            // 取最后一个 { 到最后一个 }
            var last = raw.LastIndexOf('{');
            var max = raw.LastIndexOf('}');
            // The first try takes the span from the last '{' to the last '}' and accepts it if it
            // mentions MainTitle or Classify.
            if (last >= 0 && max > last)
            {
                string candidate = raw.Substring(last, max - last + 1);
                if (candidate.Contains("MainTitle", StringComparison.OrdinalIgnoreCase)
                    || candidate.Contains("Classify", StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            // 兜底
            int start = raw.IndexOf('{');
            // The fallback spans from the first '{' to the last '}' and needs MainTitle.
            if (start >= 0 && max > start)
            {
                string alt = raw.Substring(start, max - start + 1);
                if (alt.Contains("MainTitle", StringComparison.OrdinalIgnoreCase))
                    return alt;
            }
            return string.Empty;
        }
        /// <summary>
        /// Never returns null: empty input or any exception gives the items collected so far, in
        /// line order.
        /// </summary>
        private List<ChatExtractedDataItem> ExtractChartDataPreserveRawValues(string content)
        {
            var list = new List<ChatExtractedDataItem>();
            if (string.IsNullOrWhiteSpace(content)) return list;

            try
            {
                // The trailing title JSON is removed first, so its fields can't be mistaken for
                // data lines.
                content = StripTrailingJson(content);
                var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(x => x.Trim())
                                   .Where(x => !string.IsNullOrWhiteSpace(x))
                                   .ToList();
                // Any name containing one of these words is treated as metadata or a summary row
                // and skipped.
                string[] metaKeywords = new[]
                {
            "榜单维度","数据单位","数据源","数据来源","解释","依据","说明",
            "MainTitle","SubTitle1","SubTitle2","ClassifyId","ClassifyTitle",
            "排名","格局","分析","趋势","总计","合计","占比"
        };

                // 数据名：xxx, 数据值：xxx, 数据单位：xxx  → 数据项
                var dataLinePattern = @"(?:^\d+\.\s*)?数据名[:：]\s*(.+?)\s*,\s*数据值[:：]\s*([^\s,，]+)\s*,\s*数据单位[:：]\s*([^\s,，]+)";
                foreach (var line in lines)
                {
                    // Example: "1. 数据名：北京, 数据值：2159.64亿, 数据单位：元" gives name 北京, raw value
                    // "2159.64亿" and unit 元. Lines that don't match are ignored.
                    var match = Regex.Match(line, dataLinePattern, RegexOptions.IgnoreCase);
                    if (!match.Success) continue;

                    string name = match.Groups[1].Value.Trim();
                    // 过滤掉带 * - • — " { } 等开头的
                    if (name.StartsWith("*") || name.StartsWith("-") || name.StartsWith("•") || name.StartsWith("—") ||
                        name.StartsWith("\"") || name.StartsWith("{") || name.StartsWith("}")) continue;
                    name = name.TrimStart('*', '-', '•', '—', ' ');
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    bool isMeta = false;
                    // Substring match, so a name such as "同比占比" is dropped because it contains 占比.
                    foreach (var key in metaKeywords)
                    {
                        if (name.Contains(key, StringComparison.OrdinalIgnoreCase))
                        {
                            isMeta = true;
                            break;
                        }
                    }
                    if (isMeta) continue;

                    string rawValueText = match.Groups[2].Value.Trim();
                    string unitText = match.Groups[3].Value.Trim();
                    // The value is scaled by unit words but otherwise kept as the AI gave it;
                    // 2159.64亿 becomes 215,964,000,000.
                    double value = ParseNumberKeepRawValue(rawValueText, unitText);

                    list.Add(new ChatExtractedDataItem
                    {
                        Name = name,
                        Value = value  // 保留AI原始数值（已含万/亿换算）
                    });
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"数据提取异常: {ex.Message}");
            }

            return list;
        }

        /// <summary>
        /// 多行格式提取：「数据名」与「数据值」分在两行或以空格隔开时（MultiLineNameValueRegex），
        /// 数值按 ParseNumberKeepRawValue 换算万/亿。
        /// </summary>
        private List<ChatExtractedDataItem> ExtractChartDataMultiLine(string content)
        {
            var list = new List<ChatExtractedDataItem>();
            if (string.IsNullOrWhiteSpace(content)) return list;
            foreach (Match m in MultiLineNameValueRegex.Matches(content))
            {
                string name = m.Groups["name"].Value.Trim().TrimStart('*', '-', '•', '—', ' ');
                if (string.IsNullOrWhiteSpace(name)) continue;
                list.Add(new ChatExtractedDataItem { Name = name, Value = ParseNumberKeepRawValue(m.Groups["value"].Value.Trim(), string.Empty) });
            }
            return list;
        }


        /// <summary>
        /// Fences are removed everywhere. Example: 'text {"MainTitle":"x"}' returns 'text', while
        /// content whose last object lacks MainTitle and ClassifyId comes back unchanged.
        /// </summary>
        private string StripTrailingJson(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return string.Empty;

            content = content.Replace("```json", "").Replace("```", "").Trim();

            int lastBrace = content.LastIndexOf('{');
            if (lastBrace >= 0)
            {
                int closingBrace = content.LastIndexOf('}');
                if (closingBrace > lastBrace)
                {
                    string candidate = content.Substring(lastBrace, closingBrace - lastBrace + 1);
                    if (candidate.Contains("MainTitle") || candidate.Contains("ClassifyId"))
                    {
                        return content.Substring(0, lastBrace).Trim();
                    }
                }
            }
            return content;
        }

        // 保留AI原始数值，返回double（万/亿等换算为绝对值）
        private double ParseNumberKeepRawValue(string rawValueText, string unitText)
        {
            // The order matters: a 亿/万/千 suffix is checked first, using the current culture's
            // number format. A plain number is then returned unscaled, even when unitText names 亿.
            // Blank input gives 0.
            if (string.IsNullOrWhiteSpace(rawValueText)) return 0;

            // 清理空格和千分位逗号
            string cleaned = rawValueText.Trim().Replace(",", "").Replace("，", "").Replace(" ", "");

            // 1. 处理数值本身含单位（如 "2159.64亿"、"12.3万"）
            if (cleaned.EndsWith("亿", StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(cleaned[..^1], out double valYi))
            {
                // Example: "2159.64亿" parses 2159.64 and multiplies it by 100,000,000.
                return valYi * 100_000_000;
            }
            if (cleaned.EndsWith("万", StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(cleaned[..^1], out double valWan))
            {
                // Example: "12.3万" gives 123,000.
                return valWan * 10_000;
            }
            if (cleaned.EndsWith("千", StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(cleaned[..^1], out double valQian))
            {
                return valQian * 1_000;
            }

            // 2. 纯数字：直接返回原始值（不换算，保留AI原始数值）
            if (double.TryParse(cleaned, out double pureNum))
                return pureNum;

            // 3. 数字结合单位文本（如数据单位为"亿元"）
            if (double.TryParse(cleaned, out double numNoUnit))
            {
                if (!string.IsNullOrWhiteSpace(unitText))
                {
                    if (unitText.Contains("亿")) return numNoUnit * 100_000_000;
                    if (unitText.Contains("万")) return numNoUnit * 10_000;
                    if (unitText.Contains("千")) return numNoUnit * 1_000;
                }
                return numNoUnit; // 无单位直接原值返回
            }

            // 4. 宽松匹配：数字+单位（保留原始数值）
            var match = Regex.Match(cleaned, @"(-?\d+(?:\.\d+)?)\s*(亿|万|千|w|k)?", RegexOptions.IgnoreCase);
            // Loose match over the first number in the text, parsed with the invariant culture.
            // Example: "约3.5k" picks 3.5 and k, giving 3,500, and "w" counts as 万.
            if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double baseNum))
            {
                string unit = match.Groups[2].Value.ToLowerInvariant();
                return unit switch
                {
                    "亿" => baseNum * 100_000_000,
                    "万" => baseNum * 10_000,
                    "千" => baseNum * 1_000,
                    "w" => baseNum * 10_000,
                    "k" => baseNum * 1_000,
                    _ => baseNum
                };
            }

            // Text with no digits at all gives 0.
            return 0;
        }

        /// <summary>新数据项保持提取顺序，颜色从调色板起始端重新分配。</summary>
        private List<PilotInfo> BuildPilotInfos(IEnumerable<ChatExtractedDataItem> items)
        {
            // Applies the same prefix and metadata filters as the text extraction. Colours follow
            // the kept-item index, so the eleventh entry reuses the first colour.
            var result = new List<PilotInfo>();
            var palette = GetDefaultPalette();
            int idx = 0;
            string[] metaKeywords = new[] { "榜单维度", "数据单位", "数据源", "数据来源", "解释", "依据", "说明", "MainTitle", "SubTitle1", "SubTitle2", "ClassifyId", "ClassifyTitle", "排名", "格局", "分析", "趋势", "总计", "合计", "占比" };
            foreach (var item in items.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name)))
            {
                var name = item.Name.Trim();
                if (name.StartsWith("*") || name.StartsWith("-") || name.StartsWith("•") || name.StartsWith("—") ||
                    name.StartsWith("\"") || name.StartsWith("{") || name.StartsWith("}")) continue;
                name = name.TrimStart('*', '-', '•', '—', ' ');
                if (string.IsNullOrWhiteSpace(name)) continue;
                bool isMeta = false;
                foreach (var keyword in metaKeywords)
                {
                    if (name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    {
                        isMeta = true;
                        break;
                    }
                }
                if (isMeta) continue;
                // Skips names made only of commas and colons, for example "，：".
                if (string.IsNullOrWhiteSpace(name.Replace(",", "").Replace("，", "").Replace(":", "").Replace("：", ""))) continue;
                var color = new SolidColorPaint(palette[idx % palette.Count]);
                // The stored label is built from item.Name, with all whitespace removed and
                // wrapped at ten characters.
                var name1 = FormatChartNameForStorage(item.Name, 10);
                double value1 = item.Value;
                result.Add(new PilotInfo(name1, value1, color, "", ""));
                idx++;
            }
            return result;
        }


        /// <summary>
        /// A fresh list of ten fixed colours on each call; callers index it modulo its count.
        /// </summary>
        private List<SKColor> GetDefaultPalette()
            => new List<SKColor>
    {
        SKColor.Parse("#5698c3"),
        SKColor.Parse("#f39c12"),
        SKColor.Parse("#2ecc71"),
        SKColor.Parse("#e74c3c"),
        SKColor.Parse("#9b59b6"),
        SKColor.Parse("#1abc9c"),
        SKColor.Parse("#34495e"),
        SKColor.Parse("#e67e22"),
        SKColor.Parse("#3498db"),
        SKColor.Parse("#95a5a6")
    };
        // 读取经 DataSourceSanitizer 净化过的副标题2，避免直接使用原始数据来源文本
        internal static string GetSanitizedAiSubTitle2()
        {
            // A null or blank saved subtitle is returned as is without sanitizing.
            var raw = Microsoft.Maui.Storage.Preferences.Get("AISubTitle2", null, null);
            if (string.IsNullOrWhiteSpace(raw)) return raw;
            // The topic used for sanitizing comes from the year-line topic first and the card
            // topic second, and may be null.
            var topic = Microsoft.Maui.Storage.Preferences.Get("AIYearLineTopic", null, null)
                        ?? Microsoft.Maui.Storage.Preferences.Get("AICardTopic", null, null);
            return PelbeTro.Helpers.DataSourceSanitizer.Apply(topic, raw);
        }

        /// <summary>
        /// Works only through reflection on the view model of Appsetting.CurrentCreatVideoPage.
        /// Missing properties or methods are skipped, and any other failure is logged.
        /// </summary>
        private void TryRefreshCurrentCreatVideoPage()
        {
            try
            {
                var creatPage = Appsetting.CurrentCreatVideoPage;
                if (creatPage == null) return;

                var vm = creatPage.BindingContext;
                if (vm == null) return;

                var vmType = vm.GetType();

                // 1) SeriesData
                var seriesProp = vmType.GetProperty("SeriesData", BindingFlags.Public | BindingFlags.Instance);
                if (seriesProp != null && seriesProp.CanRead)
                {
                    // An existing ObservableCollection is refilled in place so bindings on it keep
                    // working. Otherwise a new collection is set, but only if the property is
                    // writable.
                    if (seriesProp.GetValue(vm) is ObservableCollection<PilotInfo> currentSeries)
                    {
                        currentSeries.Clear();
                        foreach (var s in Appsetting.SeriesData)
                            currentSeries.Add(s);
                    }
                    else if (seriesProp.CanWrite)
                    {
                        seriesProp.SetValue(vm, new ObservableCollection<PilotInfo>(Appsetting.SeriesData));
                    }
                }

                // 2) 同步记住内容
                var preMain = Preferences.Get("AIMainTitle", null, null);
                var preSub1 = Preferences.Get("AISubTitle1", null, null);
                var preSub2 = GetSanitizedAiSubTitle2();
                var preClassifyId = Preferences.Get("AIClassifyId", null, null);
                var preClassifyTitle = Preferences.Get("AIClassifyTitle", null, null);

                var mainProp = vmType.GetProperty("MainTitle", BindingFlags.Public | BindingFlags.Instance);
                // Only non-blank saved titles overwrite the view model, so empty preferences never
                // clear what the page shows.
                if (mainProp != null && mainProp.CanWrite && !string.IsNullOrWhiteSpace(preMain))
                    mainProp.SetValue(vm, preMain);

                var sub1Prop = vmType.GetProperty("SubTitle1", BindingFlags.Public | BindingFlags.Instance);
                if (sub1Prop != null && sub1Prop.CanWrite && !string.IsNullOrWhiteSpace(preSub1))
                    sub1Prop.SetValue(vm, preSub1);

                var sub2Prop = vmType.GetProperty("SubTitle2", BindingFlags.Public | BindingFlags.Instance);
                if (sub2Prop != null && sub2Prop.CanWrite && !string.IsNullOrWhiteSpace(preSub2))
                    sub2Prop.SetValue(vm, preSub2);

                // 3) 恢复 ConfirmVideoSet + 分类
                var savedVideoSetJson = Preferences.Get("ConfirmVideoSet", null, null);
                // Starts from the saved ConfirmVideoSet, or from a new model when nothing is saved
                // or it deserializes to null.
                var targetVideoSet = string.IsNullOrWhiteSpace(savedVideoSetJson)
                    ? new VideoSetModel()
                    : (JsonConvert.DeserializeObject<VideoSetModel>(savedVideoSetJson) ?? new VideoSetModel());

                if (!string.IsNullOrWhiteSpace(preMain)) targetVideoSet.MainTitle = preMain;
                if (!string.IsNullOrWhiteSpace(preSub1)) targetVideoSet.SubTitle1 = preSub1;
                if (!string.IsNullOrWhiteSpace(preSub2)) targetVideoSet.SubTitle2 = preSub2;
                // The category is applied only when the saved id parses as a long. It is then
                // written to both the SelectVideoClassify preference and the SelectedClassify
                // property.
                if (!string.IsNullOrWhiteSpace(preClassifyId) && long.TryParse(preClassifyId, out long classifyId))
                {
                    targetVideoSet.SelectedClassify = classifyId.ToString();
                    var classify = new ClassifyModel
                    {
                        Id = classifyId,
                        Title = preClassifyTitle ?? string.Empty
                    };
                    Preferences.Set("SelectVideoClassify", JsonConvert.SerializeObject(classify), null);

                    var selectedClassifyProp = vmType.GetProperty("SelectedClassify", BindingFlags.Public | BindingFlags.Instance);
                    if (selectedClassifyProp != null && selectedClassifyProp.CanWrite)
                        selectedClassifyProp.SetValue(vm, classify);
                }
                // ConfirmVideoSet is written back even when no field changed.
                Preferences.Set("ConfirmVideoSet", JsonConvert.SerializeObject(targetVideoSet), null);

                // 4) 若页面有图表刷新方法则调用
                InvokeIfExists(vm, "LoadLocalChartData");
                InvokeIfExists(vm, "ReloadLocalChartData");
                InvokeIfExists(vm, "RefreshChartData");
                InvokeIfExists(vm, "RefreshSeriesData");
                InvokeIfExists(vm, "SyncSeriesData");
                InvokeIfExists(vm, "InitSeriesData");
                InvokeIfExists(vm, "UpdateChart");
                InvokeIfExists(vm, "ApplySeriesDataToCurrentChart");
                InvokeIfExists(vm, "TryRestoreLocalSeriesData");
                InvokeIfExists(vm, "RefreshAIContentSourceFlag");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"刷新 CreatVideoPage 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Only public, parameterless instance methods are called. An overloaded name makes
        /// GetMethod throw, and that is swallowed like any call failure.
        /// </summary>
        private void InvokeIfExists(object target, string methodName)
        {
            try
            {
                var method = target.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance);
                if (method != null && method.GetParameters().Length == 0)
                    method.Invoke(target, null);
            }
            catch
            {
                // 忽略
            }
        }
        /// <summary>
        /// Unparseable text does nothing. Otherwise the parsed value is shown in a modal
        /// PopupDialog on Appsetting.CurrentPage.
        /// </summary>
        private async void OnNumberClick(string number)
        {
            try
            {
                // 兼容带“万/亿/千”后缀的数字解析，支持自定义数据数值完整解析
                if (!TryParseDisplayNumber(number, out double numberValue))
                {
                    return;
                }

                PopupDialog popup = new PopupDialog(numberValue);
                await Appsetting.CurrentPage.Navigation.PushModalAsync(popup);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"打开数字详情异常：{ex.Message}");
            }
        }
        /// <summary>
        /// Example: "1.5w" gives 15,000, "3百" gives 300 and "2,000" gives 2,000. Only one trailing
        /// unit character is recognised.
        /// </summary>
        private bool TryParseDisplayNumber(string rawText, out double result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(rawText)) return false;

            // 1）先清理空格、逗号
            string cleaned = rawText.Trim()
                                   .Replace(",", "")
                                   .Replace("，", "");

            // 2）识别单位后缀并提取数字主体
            double multiplier = 1;
            string numericPart = cleaned;

            // Suffixes are checked from the largest scale down; the first match fixes the
            // multiplier and removes that character.
            if (cleaned.EndsWith("亿", StringComparison.OrdinalIgnoreCase))
            {
                multiplier = 100_000_000;
                numericPart = cleaned[..^1];
            }
            else if (cleaned.EndsWith("万", StringComparison.OrdinalIgnoreCase) ||
                     cleaned.EndsWith("w", StringComparison.OrdinalIgnoreCase))
            {
                multiplier = 10_000;
                numericPart = cleaned[..^1];
            }
            else if (cleaned.EndsWith("千", StringComparison.OrdinalIgnoreCase) ||
                     cleaned.EndsWith("k", StringComparison.OrdinalIgnoreCase))
            {
                multiplier = 1_000;
                numericPart = cleaned[..^1];
            }
            else if (cleaned.EndsWith("百", StringComparison.OrdinalIgnoreCase))
            {
                multiplier = 100;
                numericPart = cleaned[..^1];
            }

            // 3）解析数字主体
            if (double.TryParse(numericPart, NumberStyles.Any, CultureInfo.InvariantCulture, out double baseValue))
            {
                result = baseValue * multiplier;
                return true;
            }

            // 兜底：按当前区域格式解析
            return double.TryParse(numericPart, out result);
        }

        // 文字存储与 匹配格式
        /// <summary>
        /// 格式化柱状图/图例文字
        /// 规则：每行最多 maxCharsPerLine 个字符；若超过两行直接截断/忽略
        /// </summary>
        private string FormatChartNameForStorage(string text, int maxCharsPerLine = 10)
        {
            // Blank input gives an empty string rather than null.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // 统一清理空白
            string clean = text.Replace("\r", "").Replace("\n", "").Trim();
            // All whitespace, including spaces between words, is removed before length is
            // measured.
            clean = Regex.Replace(clean, @"\s+", "");
            // 兜底截断：若过长（如26字符），直接裁剪只保留允许的两行宽度，避免截断显示怪异
            int maxTotalChars = maxCharsPerLine * 2;
            // Example with the default width of 10: a 26-character name is cut to its first 20
            // characters.
            if (clean.Length > maxTotalChars)
                clean = clean.Substring(0, maxTotalChars);
            if (clean.Length <= maxCharsPerLine) return clean;
            // That 20-character result becomes the first ten characters, a newline, and the
            // remaining ten; a 13-character name becomes ten characters plus a newline and three.
            return clean.Substring(0, maxCharsPerLine) + "\n" + clean.Substring(maxCharsPerLine);
        }
    }
}
