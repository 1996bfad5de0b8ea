/*
 * Chooses one upload category for a topic from a category list that is fetched over the network,
 * using the global cached collection when the fetch fails. ResolveAsync drives the chain:
 * LoadCategoriesAsync supplies the list, and AskAiAsync accepts only an ID that is present in that
 * list. MatchByKeyword then scans fixed keyword rules, and the first list entry is the last
 * resort. A successful fetch overwrites Appsetting.GlobleClassifyModel, so that shared collection
 * is both the fallback cache and state that other code may read. Each stage swallows its own
 * errors and returns null, so the result is null only when no categories could be loaded.
 */
using Microsoft.Maui.Controls;
using PelbeTro.Models;
using PelbeTro.Service.AI;
using PelbeTro.Service.GetClassify;
using Newtonsoft.Json.Linq;

namespace PelbeTro.Service.TimeSeries;

/// <summary>
/// 时间序列生成视频时的 B 站分区（ClassifyId）智能识别：网络请求 → 缓存兜底 → AI 匹配 → 关键词兜底 → 默认首项。
/// </summary>
public static class TimeSeriesCategoryService
{
    private const string Tag = "[TimeSeries][分类]";

    /// <summary>解析结果</summary>
    public sealed class CategoryPick
    {
        public long Id { get; init; }
        public string Title { get; init; } = string.Empty;
        /// <summary>来源：AI / 关键词 / 默认</summary>
        public string Source { get; init; } = string.Empty;
    }

    /// <summary>加载分类列表（网络请求，失败时用全局缓存兜底）。</summary>
    public static async Task<List<ClassifyModel>> LoadCategoriesAsync()
    {
        try
        {
            var classifyService = DependencyService.Get<IGetClassify>(DependencyFetchTarget.GlobalInstance);
            if (classifyService != null)
            {
                var result = await classifyService.ClassifyFromWeb().ConfigureAwait(false);
                // Only a 200 code with a non-empty list counts as success; anything else,
                // including an empty list, goes on to the cache instead of replacing it with
                // nothing.
                if (result != null && result.Code == 200 && result.Data != null && result.Data.Count > 0)
                {
                    // Replaces the shared cache with a new collection built from the fetched list,
                    // so a later failed fetch reads this copy.
                    Appsetting.GlobleClassifyModel = new System.Collections.ObjectModel.ObservableCollection<ClassifyModel>(result.Data);
                    return result.Data;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"{Tag} 分类兜底请求异常：{ex.Message}");
        }

        try
        {
            var cached = Appsetting.GlobleClassifyModel;
            if (cached != null && cached.Count > 0)
            {
                // The spread builds a new list, so callers do not hold the shared collection
                // itself.
                return [.. cached];
            }
        }
        catch
        {
            // ignore
        }

        // Reached when neither the fetch nor the cache yields anything; ResolveAsync treats an
        // empty list as no pick.
        return [];
    }

    /// <summary>
    /// 解析最终分类：AI（基于可用分区列表）→ 关键词兜底 → 默认首项。
    /// </summary>
    public static async Task<CategoryPick?> ResolveAsync(string topic, IProgress<string>? progress = null)
    {
        var categories = await LoadCategoriesAsync().ConfigureAwait(false);
        // With no categories there is nothing to fall back to, so null is returned before any AI
        // call is made.
        if (categories.Count == 0)
        {
            return null;
        }

        progress?.Report("正在选择视频分区…");
        var pick = await AskAiAsync(topic, categories).ConfigureAwait(false);
        if (pick != null)
        {
            return pick;
        }

        var keyword = MatchByKeyword(categories, topic);
        if (keyword != null)
        {
            return keyword;
        }

        // Reached only when both AI and keyword matching fail; the list is non-empty here, so
        // index 0 exists.
        var first = categories[0];
        return new CategoryPick { Id = first.Id, Title = first.Title, Source = "默认" };
    }

    /// <summary>通过公共 AIChatService 让大模型基于可用分区列表做判断。</summary>
    private static async Task<CategoryPick?> AskAiAsync(string topic, List<ClassifyModel> categories)
    {
        try
        {
            // Lists every category on its own line with its ID and title, so the model is shown
            // only what was loaded.
            var lines = string.Join("\n", categories.Select(c => $"ID: {c.Id}, 名称: {c.Title}"));
            var prompt = $"你是短视频分区运营助手。请从下面这份【可用分区列表】里，为选题选出一个最合适的分区。\n\n"
                + $"【选题】{topic}\n\n"
                + $"【可用分区列表】\n{lines}\n\n"
                + $"【硬性要求】\n"
                + $"1. 只能从上面列表里选，ClassifyId 必须与列表中的某个 ID 完全一致，不得自造。\n"
                + $"2. 只输出 JSON，不要解释、不要 markdown 代码块。\n"
                + $"3. 格式：{{\"ClassifyId\":2,\"ClassifyTitle\":\"科普博物\"}}";

            var ai = new AIChatService();
            var text = await ai.SendMessageAsync(prompt, null).ConfigureAwait(false);
            // Blank replies and replies that begin with the failure prefix are treated as no
            // answer.
            if (string.IsNullOrWhiteSpace(text) || text.StartsWith("请求失败", StringComparison.Ordinal))
            {
                return null;
            }

            var json = ExtractJson(text);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            var root = JObject.Parse(json);
            // Three key spellings are accepted because the reply's casing is not guaranteed; the
            // first one present wins.
            var token = root["ClassifyId"] ?? root["classifyId"] ?? root["Id"];
            if (token == null)
            {
                return null;
            }

            // Converting the token to text accepts both numeric and quoted IDs, for example 2 or
            // "2", which both parse to 2.
            if (!long.TryParse(token!.ToString(), out var id))
            {
                return null;
            }

            // Rejects IDs that are absent from the loaded list, so an invented ID sends control on
            // to the keyword fallback.
            var hit = categories.FirstOrDefault(c => c.Id == id);
            if (hit == null)
            {
                return null;
            }

            return new CategoryPick { Id = hit.Id, Title = hit.Title, Source = "AI" };
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"{Tag} AI 分类异常：{ex.Message}");
            return null;
        }
    }

    /// <summary>从可能带 markdown 的文本里提取第一个 JSON 对象。</summary>
    private static string ExtractJson(string text)
    {
        var t = text.Trim();
        // A fenced block is tried first; for example, ```json {"ClassifyId":2}``` yields
        // {"ClassifyId":2} once the json tag is stripped.
        var fence = t.IndexOf("```", StringComparison.Ordinal);
        if (fence >= 0)
        {
            var end = t.IndexOf("```", fence + 3, StringComparison.Ordinal);
            if (end > fence)
            {
                var inner = t.Substring(fence + 3, end - fence - 3).Trim();
                if (inner.StartsWith("json", StringComparison.OrdinalIgnoreCase))
                {
                    inner = inner[4..].Trim();
                }

                // If the fenced text is not an object, control falls through to brace scanning
                // over the whole text.
                if (inner.StartsWith("{"))
                {
                    return inner;
                }
            }
        }

        // Takes everything from the first opening brace to the last closing brace, so nested
        // objects stay whole; extra braces in surrounding text can make JObject.Parse throw, which
        // AskAiAsync catches.
        var start = t.IndexOf('{');
        var stop = t.LastIndexOf('}');
        if (start < 0 || stop <= start)
        {
            return string.Empty;
        }

        return t.Substring(start, stop - start + 1);
    }

    /// <summary>
    /// Rules are tried in order, and each pairs lowercase topic words with title fragments; the
    /// first rule whose words occur in the topic and whose hints match a title wins.
    /// </summary>
    private static readonly (string[] Keywords, string[] CategoryHints)[] KeywordRules = new[]
    {
        (new[] { "gdp", "经济", "人均", "收入", "贸易", "出口", "进口", "外汇", "债务", "财政", "消费", "物价", "cpi" },
         new[] { "财经", "经济", "商业", "金融" }),
        (new[] { "粮食", "产量", "农业", "小麦", "水稻", "玉米", "畜牧", "水产", "化肥" },
         new[] { "三农", "农业", "科普", "生活" }),
        (new[] { "人口", "城市", "省份", "国家", "地区", "排名", "世界", "全球", "各国" },
         new[] { "科普", "人文", "历史", "地理", "资讯" }),
        (new[] { "能源", "电力", "石油", "煤炭", "光伏", "风电", "核", "发电", "碳" },
         new[] { "科技", "科普", "工业", "能源" }),
        (new[] { "科技", "芯片", "半导体", "人工智能", "ai", "手机", "汽车", "新能源", "专利", "研发" },
         new[] { "科技", "数码", "汽车", "科普" }),
        (new[] { "军", "武器", "舰", "飞机", "导弹", "国防" },
         new[] { "军事", "科普" }),
        (new[] { "体育", "奥运", "足球", "篮球", "金牌", "联赛" },
         new[] { "体育", "运动" }),
        (new[] { "电影", "票房", "音乐", "游戏", "动漫", "综艺" },
         new[] { "娱乐", "影视", "游戏", "动漫" }),
        (new[] { "历史", "朝代", "战争", "帝国", "王朝" },
         new[] { "历史", "人文", "科普" }),
    };

    private static CategoryPick? MatchByKeyword(List<ClassifyModel> categories, string topic)
    {
        if (string.IsNullOrWhiteSpace(topic))
        {
            return null;
        }

        // Lowercasing lets Latin keywords such as gdp or cpi match in any case; the Chinese words
        // are unaffected.
        var normalized = topic.ToLowerInvariant();

        foreach (var (keywords, hints) in KeywordRules)
        {
            // This is plain substring matching, so a one-character word such as 核 also matches
            // inside longer terms.
            if (!keywords.Any(w => normalized.Contains(w, StringComparison.Ordinal)))
            {
                continue;
            }

            // Hints are tried in order, and the first title containing a hint is taken; for the
            // first rule, 财经 is checked before 经济. If no hint matches, later rules are still
            // tried.
            foreach (var hint in hints)
            {
                var hit = categories.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.Title) &&
                    c.Title.Contains(hint, StringComparison.Ordinal));
                if (hit != null)
                {
                    return new CategoryPick
                    {
                        Id = hit.Id,
                        Title = hit.Title,
                        Source = "关键词",
                    };
                }
            }
        }

        return null;
    }
}
