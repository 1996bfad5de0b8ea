/*
 * Produces publishing copy for three short-video platforms from a video's title and description.
 * GenerateAsync builds a prompt that demands a fixed JSON shape and sends it through
 * AIChatService. Parse then reads the span from the first to the last brace of the reply into a
 * DistributionCopy, normalizing tags with ReadTags. The To...Text helpers join each platform's
 * fields into one text. PublishByOpenApiAsync always reports failure with a fixed message, and the
 * URL constants point at each platform's web upload page.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using PelbeTro.Service.AI;

namespace PelbeTro.Services
{
    /// <summary>
    /// 一条分发文案：抖音 / B 站 / 视频号三套文字素材
    /// </summary>
    public sealed class DistributionCopy
    {
        public string DouyinTitle { get; set; } = string.Empty;
        public string DouyinDescription { get; set; } = string.Empty;
        public string DouyinTags { get; set; } = string.Empty;

        public string BilibiliTitle { get; set; } = string.Empty;
        public string BilibiliDescription { get; set; } = string.Empty;
        public string BilibiliTags { get; set; } = string.Empty;

        public string WechatTitle { get; set; } = string.Empty;
        public string WechatDescription { get; set; } = string.Empty;
        public string WechatTags { get; set; } = string.Empty;

        /// <summary>
        /// Joins title, description and tags with blank lines. Trim only removes outer whitespace,
        /// so an empty description leaves four newlines between title and tags.
        /// </summary>
        public string ToDouyinText() => $"{DouyinTitle}\n\n{DouyinDescription}\n\n{DouyinTags}".Trim();

        public string ToBilibiliText() => $"{BilibiliTitle}\n\n{BilibiliDescription}\n\n{BilibiliTags}".Trim();

        public string ToWechatText() => $"{WechatTitle}\n\n{WechatDescription}\n\n{WechatTags}".Trim();
    }

    /// <summary>
    /// 抖音 / B 站 / 视频号一键分发服务。
    /// 1. GenerateAsync：调 AI 按视频标题 + 简介生成三套平台文案。
    /// 2. PublishByOpenApiAsync：官方开放平台发布入口，目前未配置凭证，只返回提示。
    /// </summary>
    public static class DistributionService
    {
        // 抖音 / B 站创作者后台 H5 上传入口
        public const string DouyinUploadUrl = "https://creator.douyin.com/creator-micro/content/upload";
        public const string BilibiliUploadUrl = "https://member.bilibili.com/platform/upload/video/frame";
        // 微信视频号助手 H5 发表入口
        public const string WechatChannelsUploadUrl = "https://channels.weixin.qq.com/platform/post/create";

        /// <summary>
        /// 调 AI 按视频标题 + 简介生成抖音 / B 站 / 视频号三套分发文案。
        /// 失败返回 null（调用方按需提示「文案生成失败」）。
        /// </summary>
        public static async Task<DistributionCopy?> GenerateAsync(
            string videoTitle,
            string videoDescription,
            CancellationToken cancellationToken = default)
        {
            // Creates a new AIChatService for each call. A null or unparseable reply ends up as a
            // null result through Parse.
            var prompt = BuildPrompt(videoTitle, videoDescription);
            var aiChatService = new AIChatService();
            var aiText = await aiChatService.SendMessageAsync(prompt).ConfigureAwait(false);
            return Parse(aiText);
        }

        private static string BuildPrompt(string videoTitle, string videoDescription)
        {
            // The prompt sets length limits for each platform and names the exact keys Parse
            // reads: douyin, bilibili and wechat objects, each with title, description and tags.
            return
                "你是短视频多平台分发文案助手。根据下面这支数据可视化视频的信息，分别生成抖音、B 站、微信视频号三套发布文案。只输出 JSON，不要任何解释。\n" +
                "要求：\n" +
                "- 抖音 title：不超过 25 个中文字，要有钩子（悬念、反差、数字冲击），禁止平铺直叙\n" +
                "- 抖音 description：不超过 80 字，一句话说清看点\n" +
                "- 抖音 tags：3-5 个，每个以 # 开头，用空格分隔\n" +
                "- B站 title：不超过 60 个中文字，突出信息量与看点（可用「XX年数据」「谁在领跑」这类结构）\n" +
                "- B站 description：2-3 句，可含数据看点与来源\n" +
                "- B站 tags：3-5 个，不带 # 号，用逗号分隔\n" +
                "- 视频号 title（短标题）：6-16 个中文字，具体、有信息量，不用表情和符号\n" +
                "- 视频号 description：50-120 字；视频号默认只显示前两行，所以第一句必须是钩子，第二句给结论或数据看点，后面再补一句数据来源；不要放话题标签\n" +
                "- 视频号 tags：3-5 个，每个以 # 开头，用空格分隔\n" +
                "输出格式：\n" +
                "{\"douyin\":{\"title\":\"\",\"description\":\"\",\"tags\":[\"#标签\"]},\"bilibili\":{\"title\":\"\",\"description\":\"\",\"tags\":[\"标签\"]},\"wechat\":{\"title\":\"\",\"description\":\"\",\"tags\":[\"#话题\"]}}\n" +
                "视频标题：" + videoTitle + "\n" +
                "视频简介：" + (string.IsNullOrWhiteSpace(videoDescription) ? "（无）" : videoDescription);
        }

        private static DistributionCopy? Parse(string? aiText)
        {
            if (string.IsNullOrWhiteSpace(aiText))
            {
                return null;
            }

            // Taking the span from the first '{' to the last '}' strips any prose or code fences
            // around the JSON. For example, Here:{...} done yields just {...}.
            var start = aiText.IndexOf('{');
            var end = aiText.LastIndexOf('}');
            // No braces at all, or a last '}' before the first '{', means there is no JSON to
            // parse.
            if (start < 0 || end <= start)
            {
                return null;
            }

            try
            {
                var json = JObject.Parse(aiText.Substring(start, end - start + 1));
                var douyin = json["douyin"] as JObject;
                var bilibili = json["bilibili"] as JObject;
                var wechat = json["wechat"] as JObject;
                // Gives null only when all three platform objects are missing. A partial reply
                // still yields a copy, with empty strings for the missing platforms.
                if (douyin is null && bilibili is null && wechat is null)
                {
                    return null;
                }

                return new DistributionCopy
                {
                    DouyinTitle = ReadString(douyin, "title"),
                    DouyinDescription = ReadString(douyin, "description"),
                    DouyinTags = ReadTags(douyin, "tags", "#"),
                    BilibiliTitle = ReadString(bilibili, "title"),
                    BilibiliDescription = ReadString(bilibili, "description"),
                    BilibiliTags = ReadTags(bilibili, "tags", string.Empty),
                    WechatTitle = ReadString(wechat, "title"),
                    WechatDescription = ReadString(wechat, "description"),
                    WechatTags = ReadTags(wechat, "tags", "#")
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads only real JSON strings. A number, array or null under the key gives an empty
        /// string.
        /// </summary>
        private static string ReadString(JObject? obj, string key)
        {
            if (obj is not null && obj[key]?.Type == JTokenType.String)
            {
                return obj[key]!.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Accepts tags as a JSON array or as one string split on ASCII or full-width commas,
        /// spaces or enumeration commas. Any other token type yields no tags.
        /// </summary>
        private static string ReadTags(JObject? obj, string key, string prefix)
        {
            var token = obj?[key];
            if (token is null)
            {
                return string.Empty;
            }

            var tags = new System.Collections.Generic.List<string>();
            if (token.Type == JTokenType.Array)
            {
                foreach (var item in (JArray)token!)
                {
                    var value = item?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        tags.Add(value!);
                    }
                }
            }
            else if (token.Type == JTokenType.String)
            {
                foreach (var raw in token!.ToString()!.Split([',', '，', ' ', '、'], StringSplitOptions.RemoveEmptyEntries))
                {
                    var trimmed = raw.Trim();
                    if (!string.IsNullOrWhiteSpace(trimmed))
                    {
                        tags.Add(trimmed);
                    }
                }
            }

            // 带 # 前缀的一套用空格分隔；不带 # 的一套用逗号分隔
            var separator = prefix.Length > 0 ? " " : ", ";
            // For sets with a # prefix, tags lacking it get one, so ["data", "#GDP"] becomes
            // "#data #GDP". The unprefixed set keeps its tags as given, so ["a", "b"] becomes "a,
            // b".
            if (prefix.Length > 0)
            {
                for (var i = 0; i < tags.Count; i++)
                {
                    if (!tags[i].StartsWith("#", StringComparison.Ordinal))
                    {
                        tags[i] = "#" + tags[i];
                    }
                }
            }

            return string.Join(separator, tags);
        }

        /// <summary>
        /// 官方开放平台 API 自动发布入口。
        /// 目前返回未配置提示：调用方应改为打开创作者后台 H5 上传入口。
        /// </summary>
        public static Task<(bool Success, string Message)> PublishByOpenApiAsync(
            string platform,
            string videoPath,
            DistributionCopy copy,
            CancellationToken cancellationToken = default)
        {
            // Always completes with Success false and a fixed message. The platform, path, copy
            // and token arguments are not used.
            return Task.FromResult((false, "尚未配置开放平台凭证：抖音/B 站发布接口需要企业认证与权限审核，拿到 client_id / client_secret 并完成 OAuth 授权后即可在此接入。"));
        }
    }
}
