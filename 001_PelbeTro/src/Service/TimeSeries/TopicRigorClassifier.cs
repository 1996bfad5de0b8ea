/*
 * Labels a topic strict or casual by first asking the AI chat service for a JSON verdict, then
 * falling back to keyword lists, and finally defaulting to strict. Every AI problem, whether an
 * exception, a failure reply, unparseable text or an unknown value, ends as null or a caught
 * exception, so the keyword step takes over.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelbeTro.Service.AI;

namespace PelbeTro.Service.TimeSeries
{
    /// <summary>
    /// 选题严谨度分类：strict = 严谨统计类（有权威数据源）；
    /// casual = 娱乐主观类（无权威数据源，偏搞笑）。
    /// </summary>
    public static class TopicRigorClassifier
    {
        public const string Strict = "strict";
        public const string Casual = "casual";

        /// <summary>
        /// Checked before the strict list, so a topic with words from both, such as "最受欢迎" and
        /// "人口", is classified casual.
        /// </summary>
        private static readonly string[] CasualKeywords = new[]
        {
            "最受欢迎","最喜欢","人气","最好看","最帅","最美","最火","最热","二次元","动漫","动画","漫画",
            "偶像","明星","网红","主播","好看","喜欢","粉丝","颜值","综艺","弹幕"
        };

        /// <summary>
        /// Entries are lowercase to match the lowercased topic, e.g. "GDP" in a topic matches
        /// "gdp".
        /// </summary>
        private static readonly string[] StrictKeywords = new[]
        {
            "gdp","人口","产量","收入","贸易","出口","进口","外汇","财政","税收","粮食","能源",
            "发电","钢铁","煤炭","石油","汇率","通胀","cpi","失业","面积","寿命","教育","统计",
            "粮食产量","人均"
        };

        public static async Task<string> ClassifyAsync(string topic)
        {
            // A blank topic returns Strict without calling the AI.
            if (string.IsNullOrWhiteSpace(topic)) return Strict;
            try
            {
                var ai = await ClassifyByAiAsync(topic).ConfigureAwait(false);
                if (ai != null) return ai;
            }
            catch (Exception) { }
            var byKeyword = ClassifyByKeyword(topic);
            if (byKeyword != null) return byKeyword;
            // 默认按"严谨统计类"处理：走正常数据获取链路
            return Strict;
        }

        private static async Task<string> ClassifyByAiAsync(string topic)
        {
            var prompt =
                "你是数据选题分析助手。请判断下面这个数据选题属于哪一类：\n\n"
                + "【选题】" + topic + "\n\n"
                + "分类标准：\n"
                + "- strict（严谨统计类）：存在权威公开统计数据（世界银行、IMF、国家统计局、联合国等），"
                + "例如 GDP、人口、产量、贸易额、能源消费等可查证的客观指标。\n"
                + "- casual（娱乐主观类）：没有权威统计数据可言，例如\"最受欢迎的动漫人物\"、"
                + "\"最美的地方\"、人气榜、颜值榜等主观评价或娱乐话题。\n\n"
                + "只输出 JSON，不要解释：{\"rigor\":\"strict\"} 或 {\"rigor\":\"casual\"}";

            var ai = new AIChatService();
            var response = await ai.SendMessageAsync(prompt, null).ConfigureAwait(false);
            // A reply beginning with the service's failure prefix is treated as no answer.
            if (string.IsNullOrWhiteSpace(response) || response.StartsWith("请求失败", StringComparison.Ordinal)) return null;

            var json = ExtractJson(response);
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Malformed JSON makes Parse throw, which ClassifyAsync catches before falling back to
            // keywords.
            var jo = JObject.Parse(json);
            // Accepts either "rigor" or "Rigor" as the key, trimming and lowercasing the value so
            // "Casual " still counts.
            var v = (jo["rigor"] ?? jo["Rigor"])?.ToString()?.Trim().ToLowerInvariant();
            if (v == Casual) return Casual;
            if (v == Strict) return Strict;
            return null;
        }

        private static string ClassifyByKeyword(string topic)
        {
            var t = topic.ToLowerInvariant();
            if (CasualKeywords.Any(w => t.Contains(w, StringComparison.OrdinalIgnoreCase))) return Casual;
            if (StrictKeywords.Any(w => t.Contains(w, StringComparison.OrdinalIgnoreCase))) return Strict;
            return null;
        }

        private static string ExtractJson(string text)
        {
            var s = text.Trim();
            // A fenced block is preferred; for "ok ```json {"rigor":"casual"} ```" the fence
            // content minus the "json" tag is returned.
            var fenceStart = s.IndexOf("```", StringComparison.Ordinal);
            if (fenceStart >= 0)
            {
                var fenceEnd = s.IndexOf("```", fenceStart + 3, StringComparison.Ordinal);
                if (fenceEnd > fenceStart)
                {
                    var inner = s.Substring(fenceStart + 3, fenceEnd - fenceStart - 3).Trim();
                    if (inner.StartsWith("json", StringComparison.OrdinalIgnoreCase)) inner = inner.Substring(4).Trim();
                    if (inner.StartsWith("{")) return inner;
                }
            }
            // Without a usable fence, the text from the first "{" to the last "}" is taken, and
            // with no such pair an empty string is returned.
            var l = s.IndexOf('{');
            var r = s.LastIndexOf('}');
            return (l >= 0 && r > l) ? s.Substring(l, r - l + 1) : string.Empty;
        }
    }
}
