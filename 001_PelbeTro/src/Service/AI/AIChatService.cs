/*
 * Sends user prompts to an AI endpoint whose settings come from a backend, and returns the reply
 * as plain text. Most entry points report failures as returned strings instead of throwing. Every
 * send follows one path: GetCurrentAiConfigAsync loads or reuses the cached config, then
 * BuildRequestBody shapes a chat-completions, responses or Anthropic-messages body and overlays
 * the configured requestParams. SendWithAdaptiveRetryAsync then posts that body under a shared
 * concurrency gate and spacing interval, reshaping it when a parameter is rejected, and
 * ParseAiResponse pulls text out of whichever reply shape came back. The config cache, the
 * rate-limit state, both HTTP clients and CurrentModelName are static, so every instance shares
 * them.
 */
using Newtonsoft.Json;
using PelbeTro.Service.Security;
using PelbeTro.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PelbeTro.Service.AI;

/// <summary>
/// AI 对话服务（多驱动：chat_completions / responses / anthropic）
/// </summary>
public class AIChatService : IAIChatService
{
    /// <summary>
    /// The config endpoint is fetched with GET; FetchAiConfigFromServerAsync appends a timestamp
    /// query so each fetch has a distinct URL.
    /// </summary>
    public static string AiConfigUrl => Appsetting.AtServer("https://config.service.example/api/ai/aiconfig/app/current");

    // API 格式常量
    public const string ApiFormatChat = "chat_completions";
    /// <summary>
    /// These values are what NormalizeApiFormat produces and what the switch statements in body
    /// building, protected-key lookup and URL building compare against.
    /// </summary>
    public const string ApiFormatResponses = "responses";
    /// <summary>
    /// Selecting this format changes the body layout, the authentication header and the URL suffix.
    /// </summary>
    public const string ApiFormatAnthropic = "anthropic";

    /// <summary>
    /// SendMessageAsync clamps this to 256..8192, which leaves 1300 unchanged;
    /// StreamSendMessageAsync uses it when the caller passes no maxTokens.
    /// </summary>
    private const int DefaultMaxTokens = 1300;
    /// <summary>
    /// Hot-topic replies are expected to be compact JSON, so a smaller output budget is sent.
    /// </summary>
    private const int HotTopicMaxTokens = 700;
    private const int HotTopicMaxAttempts = 1;
    /// <summary>
    /// Image requests pass this value straight through without clamping.
    /// </summary>
    private const int VisionMaxTokens = 4096;
    private const int MaxRetries = 3;
    /// <summary>
    /// The default client for every send and for the config fetch; its 60-second timeout surfaces
    /// as a TaskCanceledException, which the retry loop treats as retryable.
    /// </summary>
    private static readonly HttpClient httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(60) // 最长 60 秒，防止白屏卡死
    };
    // 长请求专用客户端：5 分钟超时
    private static readonly HttpClient httpClientLong = new()
    {
        Timeout = TimeSpan.FromMinutes(5)
    };

    // 热门话题请求独立超时
    private static readonly TimeSpan HotTopicTimeout = TimeSpan.FromSeconds(15);

    // 速率限制
    private static readonly SemaphoreSlim rateLimiter = new(5, 5); // 最多5个并发请求
    /// <summary>
    /// Time of the last request that went through the spacing check; it is shared by all instances
    /// and read and written in EnforceRateLimitAsync.
    /// </summary>
    private static DateTime lastRequestTime = DateTime.MinValue;
    /// <summary>
    /// With 200 ms spacing, a request that arrives 50 ms after the previous one waits the remaining
    /// 150 ms.
    /// </summary>
    private static readonly TimeSpan minRequestInterval = TimeSpan.FromMilliseconds(200); // 最小请求间隔

    /// <summary>
    /// Static, so every instance reports the same model; it holds the loading placeholder until the
    /// first config load succeeds, and it is then updated on every cache hit and every fetch.
    /// </summary>
    public static string CurrentModelName { get; private set; } = "加载中...";

    /// <summary>请求超时；设置后使用 5 分钟的长超时客户端，null 时走默认 60s 的客户端</summary>
    public TimeSpan? RequestTimeout { get; set; }

    /// <summary>
    /// Indexed by attempt number through GetRetryDelay, giving back-off waits of 1, 2 and 4
    /// seconds.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    {
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4)
    };

    /// <summary>
    /// 发送消息并获取 AI 回复
    /// </summary>
    public async Task<string> SendMessageAsync(string userMessage, List<ChatHistoryItem>? chatHistory = null, string? imageBase64 = null)
    {
        // Blank input returns an error string without touching the config or the network.
        if (string.IsNullOrWhiteSpace(userMessage))
        {
            return "错误：消息内容不能为空";
        }

        // Any failure in config loading, body building or sending becomes a "请求失败" string, so
        // callers never see an exception from this method.
        try
        {
            var config = await GetCurrentAiConfigAsync();
            // Math.Clamp(1300, 256, 8192) evaluates to 1300; the simple prompt is used, and
            // history comes before the current message.
            var body = BuildRequestBody(config, BuildSimpleSystemPrompt(), chatHistory, userMessage, imageBase64, Math.Clamp(DefaultMaxTokens, 256, 8192));
            // Uses the default 60-second client even when RequestTimeout is set; only the
            // streaming entry point consults PickClient.
            var responseText = await SendWithAdaptiveRetryAsync(config, body, CancellationToken.None, maxAttempts: 3);
            // Error strings produced by the retry loop start with "请求失败", so ParseAiResponse
            // passes them through unchanged.
            return ParseAiResponse(responseText, true);
        }
        catch (Exception ex)
        {
            // Exception messages, including the config validation errors, reach the caller as
            // text.
            return $"请求失败：{ex.Message}";
        }
    }

    /// <summary>
    /// 流式发送消息并获取 AI 回复
    /// </summary>
    public async Task<string> StreamSendMessageAsync(
        string userMessage,
        List<ChatHistoryItem>? chatHistory = null,
        Action<string>? onTextReceived = null,
        int? maxTokens = null,
        bool? enableThinking = null,
        bool allowReasoningFallback = true,
        string? imageBase64 = null,
        bool enableFailover = true,
        double? temperature = null,
        bool skipGlobalPrompts = false)
    {
        // Unlike the other send methods, this one throws on blank input, and nothing below catches
        // exceptions.
        if (string.IsNullOrWhiteSpace(userMessage))
            throw new ArgumentException("消息内容不能为空", nameof(userMessage));
        // Runs before the config fetch, so any exception it raises stops the call before a network
        // request is made.
        SecurityModeGate.EnsureNetworkAllowed();

        var config = await GetCurrentAiConfigAsync();
        // The caller's budget is clamped to 256..32768: for example, 100 becomes 256 and 50000
        // becomes 32768; with no budget given, 1300 is used.
        var body = BuildRequestBody(config, skipGlobalPrompts ? string.Empty : BuildFormatRulesSystemPrompt(), chatHistory, userMessage, imageBase64, Math.Clamp(maxTokens ?? DefaultMaxTokens, 256, 32768));
        if (temperature != null)
            body["temperature"] = temperature.Value;

        // 指定 enable_thinking 时写入请求体；关闭时同时去掉 thinking_budget；null = 不修改 body
        if (enableThinking != null)
        {
            // Set after BuildRequestBody has applied requestParams, so this value overrides any
            // enable_thinking coming from the backend config.
            body["enable_thinking"] = enableThinking.Value;
            // When thinking is turned off, any thinking_budget that requestParams added is removed
            // so it is not sent.
            if (!enableThinking.Value)
                body.Remove("thinking_budget");
        }

        // Up to 3 attempts. Because enable_thinking is not a protected key, a later attempt with
        // extras stripped can drop it.
        var responseText = await SendWithAdaptiveRetryAsync(config, body, CancellationToken.None, maxAttempts: 3, client: PickClient());
        // When allowReasoningFallback is false, a reply that has only reasoning text yields the
        // raw JSON rather than the reasoning.
        var parsed = ParseAiResponse(responseText, allowReasoningFallback);
        // The whole parsed reply is reported once, after the request has completed, and not piece
        // by piece.
        onTextReceived?.Invoke(parsed);
        return parsed;
    }

    /// <summary>
    /// 发送热门话题或新闻类请求。
    /// 这类能力依赖联网实时信息，必须强制刷新后台 AI 配置并使用可联网的上游模型执行。
    /// </summary>
    public async Task<string> SendHotTopicMessageAsync(string userMessage)
    {
        // The public overload always forces a fresh config fetch before sending.
        return await SendHotTopicMessageAsync(userMessage, true);
    }

    /// <summary>
    /// Picks the 5-minute client whenever RequestTimeout has any value, and the 60-second client
    /// otherwise.
    /// </summary>
    private HttpClient PickClient()
    {
        return RequestTimeout.HasValue ? httpClientLong : httpClient;
    }

    /// <summary>
    /// 发送热门话题或新闻类请求。
    /// forceRefreshConfig=true:每次都从服务器拉取最新 AI 配置(适合用户首次输入主题时)
    /// forceRefreshConfig=false:走缓存(适合重试时)
    /// </summary>
    public async Task<string> SendHotTopicMessageAsync(string userMessage, bool forceRefreshConfig)
    {
        // Blank input returns an error string before the config is fetched, even when a refresh
        // was requested.
        if (string.IsNullOrWhiteSpace(userMessage))
        {
            return "错误：消息内容不能为空";
        }

        try
        {
            // With forceRefreshConfig=true the 5-minute cache is bypassed, and the fetched result
            // replaces it.
            var config = await GetCurrentAiConfigAsync(forceRefreshConfig);

            // 热门话题是后台一次性生成任务：
            // 系统提示词要求输出严格的 JSON，budget 只需装下 JSON。
            var systemPrompt = BuildHotTopicSystemPrompt();
            // No history is sent, so each hot-topic request stands alone with only the JSON-only
            // system prompt.
            var body = BuildRequestBody(config, systemPrompt, null, userMessage, null, HotTopicMaxTokens);

            // 热门话题用独立超时，不受主 AI 流程影响；15 秒上限，超时则快速失败不拖主流程
            using var hotCts = new CancellationTokenSource(HotTopicTimeout);
            // A single attempt, bounded by the 15-second token. Cancelling that token is not
            // caught by the retry loop's timeout filter, so it arrives here as an
            // OperationCanceledException.
            var responseText = await SendWithAdaptiveRetryAsync(config, body, hotCts.Token, maxAttempts: 1);

            // The JSON text the model returns is handed back as a string, without being parsed
            // here.
            var parsed = ParseAiResponse(responseText, true);

            return parsed;
        }
        catch (OperationCanceledException)
        {
            // Covers cancellation while waiting on the shared rate limiter, during the spacing
            // delay, or during the HTTP call.
            return "请求失败：热门话题请求超时，请稍后重试";
        }
        catch (Exception ex)
        {
            return $"请求失败：{ex.Message}";
        }
    }

    /// <summary>
    /// 强制刷新 AI 配置(登录后立刻调,避免用户登录后第一次点热点选题时用上登录前的旧配置)
    /// </summary>
    public async Task RefreshCurrentAiConfigAsync()
    {
        // Replaces the cached config and CurrentModelName; the forced fetch throws if the backend
        // config is missing or invalid.
        await GetCurrentAiConfigAsync(true);
    }

    /// <summary>
    /// 获取最新运行时配置，供长耗时知识库生成过程在调用 DataAgent 前刷新 Key。
    /// </summary>
    public static async Task<(string ApiKey, string ApiUrl)> GetRuntimeAiCredentialsAsync()
    {
        // A new instance still uses the static cache, so this usually returns the cached key
        // without a network call.
        var service = new AIChatService();
        // Returns the normalized URL, with its path suffix, instead of the raw backend value.
        var config = await service.GetCurrentAiConfigAsync(forceRefresh: false);
        return (config.AiApiKey, config.AiApiUrl);
    }

    /// <summary>
    /// 发送图片消息并获取 AI 回复
    /// </summary>
    public async Task<string> SendImageMessageAsync(string imageUrl, string userMessage, List<ChatHistoryItem>? chatHistory = null)
    {
        // Blank image URLs return an error string; blank questions instead fall back to a default
        // prompt.
        if (string.IsNullOrWhiteSpace(imageUrl))
        {
            return "错误：图片地址不能为空";
        }

        // A missing question is replaced with a generic prompt asking what the image shows, so the
        // request always carries text.
        if (string.IsNullOrWhiteSpace(userMessage))
        {
            userMessage = "你看见了什么？";
        }

        try
        {
            var config = await GetCurrentAiConfigAsync();
            // The history is sent first; the image and the question form the final user message in
            // the layout the active format uses.
            var body = BuildRequestBody(config, BuildVisionSystemPrompt(), chatHistory, userMessage, imageUrl, VisionMaxTokens);
            var responseText = await SendWithAdaptiveRetryAsync(config, body, CancellationToken.None, maxAttempts: 3);
            return ParseAiResponse(responseText, true);
        }
        catch (Exception ex)
        {
            return $"请求失败：{ex.Message}";
        }
    }

    #region 系统提示词

    /// <summary>
    /// Used by SendMessageAsync.
    /// </summary>
    private static string BuildSimpleSystemPrompt()
    {
        return @"你是一个友好、专业的AI助手。请用简洁、准确的语言回答用户的问题。
如果可以联网，请优先利用实时信息进行回答。";
    }

    /// <summary>
    /// Used only by StreamSendMessageAsync, where the output is further processed and so must keep
    /// plain digits and list-style lines.
    /// </summary>
    private static string BuildFormatRulesSystemPrompt()
    {
        return @"你是一个友好、专业的AI助手、数据爬虫专家。请用简洁、准确的语言回答用户的问题。

重要规则：
1. 输出数字时，不要使用千分位分隔符
2. 数字必须直接输出，例如：18000
3. 保持数字的完整性和精确性
4. 如果数据过长，也要完整输出原始数字

格式规则：
1. 不要使用表格式，改用列表
2. 每条数据单独一行，使用序号标注

如果可以联网，请优先利用实时信息进行回答。";
    }

    /// <summary>
    /// Asks for strict JSON with no markdown, which is why the hot-topic budget can stay small.
    /// </summary>
    private static string BuildHotTopicSystemPrompt()
    {
        return @"你是一个热门话题分析助手。请务必联网搜索最新信息，输出严格的 JSON 格式，不要添加任何解释或 markdown 标记。";
    }

    /// <summary>
    /// Used only for image requests.
    /// </summary>
    private static string BuildVisionSystemPrompt()
    {
        return @"你是一个图像理解助手。请结合图片内容准确回答用户问题。";
    }

    #endregion

    #region 请求构建

    /// <summary>
    /// 根据 API 格式构建对应的请求体
    /// </summary>
    private static JsonObject BuildRequestBody(
        AiRuntimeConfig config,
        string systemPrompt,
        List<ChatHistoryItem>? chatHistory,
        string userMessage,
        string? imageUrl,
        int maxTokens)
    {
        // Any format other than responses or anthropic, including chat_completions, builds the
        // chat-completions layout.
        return config.ApiFormat switch
        {
            ApiFormatResponses => BuildResponsesBody(config, systemPrompt, chatHistory, userMessage, imageUrl, maxTokens),
            ApiFormatAnthropic => BuildAnthropicBody(config, systemPrompt, chatHistory, userMessage, imageUrl, maxTokens),
            _ => BuildChatCompletionsBody(config, systemPrompt, chatHistory, userMessage, imageUrl, maxTokens)
        };
    }

    /// <summary>
    /// 构建 Chat Completions 格式请求体（OpenAI 兼容）
    /// </summary>
    private static JsonObject BuildChatCompletionsBody(
        AiRuntimeConfig config,
        string systemPrompt,
        List<ChatHistoryItem>? chatHistory,
        string userMessage,
        string? imageUrl,
        int maxTokens)
    {
        // Message order is system prompt, then history in the given order, then the current user
        // message.
        var messages = new JsonArray();

        // A blank system prompt is left out rather than sent as an empty system message.
        if (!string.IsNullOrWhiteSpace(systemPrompt))
        {
            messages.Add(new JsonObject
            {
                ["role"] = "system",
                ["content"] = systemPrompt
            });
        }

        // History roles pass through NormalizeRole, so unknown roles become user; null content is
        // sent as an empty string.
        if (chatHistory != null)
        {
            foreach (var item in chatHistory)
            {
                messages.Add(new JsonObject
                {
                    ["role"] = NormalizeRole(item.Role),
                    ["content"] = item.Content ?? string.Empty
                });
            }
        }

        // With an image, the content becomes an array of parts, image first and text second;
        // without one it stays a plain string.
        if (!string.IsNullOrWhiteSpace(imageUrl))
        {
            messages.Add(new JsonObject
            {
                ["role"] = "user",
                ["content"] = new JsonArray
                {
                    new JsonObject
                    {
                        // Here the URL sits in a nested object, whereas the responses format puts
                        // it directly on the part.
                        ["type"] = "image_url",
                        ["image_url"] = new JsonObject
                        {
                            ["url"] = imageUrl
                        }
                    },
                    new JsonObject
                    {
                        ["type"] = "text",
                        ["text"] = userMessage
                    }
                }
            });
        }
        else
        {
            messages.Add(new JsonObject
            {
                ["role"] = "user",
                ["content"] = userMessage
            });
        }

        // The budget goes into max_tokens; the retry loop may later rename it to
        // max_completion_tokens.
        var body = new JsonObject
        {
            ["model"] = config.ModelId,
            ["messages"] = messages,
            ["max_tokens"] = maxTokens
        };

        // Runs after the layout is built, so requestParams can add fields but cannot replace the
        // protected ones.
        ApplyRequestParams(body, config);
        return body;
    }

    /// <summary>
    /// 构建 Responses 格式请求体（OpenAI 新格式）
    /// </summary>
    private static JsonObject BuildResponsesBody(
        AiRuntimeConfig config,
        string systemPrompt,
        List<ChatHistoryItem>? chatHistory,
        string userMessage,
        string? imageUrl,
        int maxTokens)
    {
        // 构建 input 数组：先是历史消息，最后是当前用户消息
        var input = new JsonArray();

        // Unlike chat-completions, the system prompt is not put in this array; history system
        // entries stay in it with role system.
        if (chatHistory != null)
        {
            foreach (var item in chatHistory)
            {
                input.Add(new JsonObject
                {
                    ["role"] = NormalizeRole(item.Role),
                    ["content"] = item.Content ?? string.Empty
                });
            }
        }

        // 构建当前用户消息的 content
        JsonNode userContent;
        // Image requests use input_image and input_text parts in place of a plain string.
        if (!string.IsNullOrWhiteSpace(imageUrl))
        {
            userContent = new JsonArray
            {
                new JsonObject
                {
                    // The URL is a direct string on the part here, not a nested object.
                    ["type"] = "input_image",
                    ["image_url"] = imageUrl
                },
                new JsonObject
                {
                    ["type"] = "input_text",
                    ["text"] = userMessage
                }
            };
        }
        else
        {
            userContent = userMessage;
        }

        // The current user message is always the last input entry.
        input.Add(new JsonObject
        {
            ["role"] = "user",
            ["content"] = userContent
        });

        // The responses format takes its budget in max_output_tokens.
        var body = new JsonObject
        {
            ["model"] = config.ModelId,
            ["input"] = input,
            ["max_output_tokens"] = maxTokens
        };

        // system prompt 用 instructions 字段
        if (!string.IsNullOrWhiteSpace(systemPrompt))
        {
            // A blank prompt leaves the instructions field absent.
            body["instructions"] = systemPrompt;
        }

        // instructions and input are protected for this format, so requestParams cannot override
        // them.
        ApplyRequestParams(body, config);
        return body;
    }

    /// <summary>
    /// 构建 Anthropic Messages 格式请求体
    /// </summary>
    private static JsonObject BuildAnthropicBody(
        AiRuntimeConfig config,
        string systemPrompt,
        List<ChatHistoryItem>? chatHistory,
        string userMessage,
        string? imageUrl,
        int maxTokens)
    {
        // Anthropic 的 system 是顶层字段，messages 里不能有 system 角色
        var systemParts = new List<string>();
        // The system prompt is collected first, so it comes before any system entries from the
        // history when the parts are joined.
        if (!string.IsNullOrWhiteSpace(systemPrompt))
        {
            systemParts.Add(systemPrompt);
        }

        var messages = new JsonArray();
        // Role normalization happens before the system check, so a history entry with role "System
        // " also moves into the top-level system text.
        if (chatHistory != null)
        {
            foreach (var item in chatHistory)
            {
                var role = NormalizeRole(item.Role);
                // A system entry is never added to messages; its text goes into the system parts,
                // and blank text is dropped.
                if (role == "system")
                {
                    // system 消息合并到 system 字段
                    if (!string.IsNullOrWhiteSpace(item.Content))
                    {
                        systemParts.Add(item.Content);
                    }
                    // Skips adding the entry to messages after its text has been taken.
                    continue;
                }
                messages.Add(new JsonObject
                {
                    ["role"] = role,
                    ["content"] = item.Content ?? string.Empty
                });
            }
        }

        // 当前用户消息
        if (!string.IsNullOrWhiteSpace(imageUrl))
        {
            // Image requests send an image part whose source is a URL, followed by the text part.
            messages.Add(new JsonObject
            {
                ["role"] = "user",
                ["content"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["type"] = "image",
                        ["source"] = new JsonObject
                        {
                            ["type"] = "url",
                            ["url"] = imageUrl
                        }
                    },
                    new JsonObject
                    {
                        ["type"] = "text",
                        ["text"] = userMessage
                    }
                }
            });
        }
        else
        {
            messages.Add(new JsonObject
            {
                ["role"] = "user",
                ["content"] = userMessage
            });
        }

        // max_tokens is protected for this format, so requestParams cannot change the budget.
        var body = new JsonObject
        {
            ["model"] = config.ModelId,
            ["max_tokens"] = maxTokens,
            ["messages"] = messages
        };

        // With no system text at all, the system field is omitted.
        if (systemParts.Count > 0)
        {
            // For example, a system prompt plus one history system entry "B" yields the prompt
            // text, a blank line, then B.
            body["system"] = string.Join("\n\n", systemParts);
        }

        // Overlaying happens last, after the system field is set, so a protected system key in
        // requestParams is ignored.
        ApplyRequestParams(body, config);
        return body;
    }

    #endregion

    #region 请求参数处理

    /// <summary>
    /// 将 requestParams 中的参数覆盖到请求体（参数白名单 + 保护模型名和消息结构）
    /// </summary>
    private static void ApplyRequestParams(JsonObject body, AiRuntimeConfig config)
    {
        // The config is null-checked, so a missing config just leaves the body as it was built.
        if (config?.RequestParams == null || config.RequestParams.Count == 0)
        {
            return;
        }

        // Protected keys are compared case-insensitively, so "Model" or "MESSAGES" in
        // requestParams is also skipped.
        var protectedKeys = GetProtectedKeys(config.ApiFormat);

        foreach (var param in config.RequestParams)
        {
            // Entries with blank keys or null values are ignored instead of writing an empty
            // field.
            if (string.IsNullOrWhiteSpace(param.Key) || param.Value == null)
            {
                continue;
            }

            // Keys are trimmed before the protected check, so " stream " is still treated as the
            // protected key stream.
            var key = param.Key.Trim();
            if (protectedKeys.Contains(key))
            {
                continue;
            }

            // Each value is cloned because a JsonNode can belong to only one parent. Attaching the
            // cached dictionary's node directly would tie it to this body and make the next
            // request fail.
            body[key] = CloneJsonNode(param.Value);
        }

        // Writes the model again after the overlay, from the configured id, whenever that id is
        // not blank.
        if (!string.IsNullOrWhiteSpace(config.ModelId))
        {
            body["model"] = config.ModelId;
        }
    }

    /// <summary>
    /// 获取不可被 requestParams 覆盖的保护字段
    /// </summary>
    private static HashSet<string> GetProtectedKeys(string apiFormat)
    {
        // Each format protects the keys that carry its model, message structure and stream flag;
        // anthropic also protects max_tokens. A new HashSet is built on every call.
        return apiFormat switch
        {
            ApiFormatResponses => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "model", "input", "instructions", "stream"
            },
            ApiFormatAnthropic => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "model", "messages", "system", "max_tokens", "stream"
            },
            _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "model", "messages", "stream"
            }
        };
    }

    #endregion

    #region 请求发送与重试

    /// <summary>
    /// Tries up to maxAttempts times and returns either the reply text or an error string instead
    /// of throwing. The three flags hold the adaptations learned from parameter errors and carry
    /// over to later attempts. Each attempt rebuilds its body from the untouched template.
    /// </summary>
    private static async Task<string> SendWithAdaptiveRetryAsync(
        AiRuntimeConfig config,
        JsonObject bodyTemplate,
        CancellationToken cancellationToken,
        int maxAttempts,
        HttpClient? client = null)
    {
        // Every caller except StreamSendMessageAsync omits the client, so it defaults to the
        // 60-second one.
        client ??= httpClient;
        // Only the retryable exception handlers set this; it feeds the final message when every
        // attempt threw.
        Exception? lastException = null;
        bool streamMode = false;
        bool strippedExtras = false;
        bool useMaxCompletionTokens = false;

        // For example, with maxAttempts 3, a 400 that requires streaming on attempt 0 turns on
        // stream mode for attempt 1. A 400 that mentions max_completion_tokens on attempt 1
        // switches the field name for attempt 2, and whatever attempt 2 returns is final.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                // The shared gate admits 5 callers at once. Cancellation here throws
                // OperationCanceledException, which the handlers below do not catch.
                await rateLimiter.WaitAsync(cancellationToken);
                try
                {
                    // The spacing delay runs while the gate slot is held.
                    await EnforceRateLimitAsync(cancellationToken);

                    // A fresh copy per attempt keeps the changes below out of the template, so
                    // each attempt applies only the current flags.
                    var attemptBody = CloneJsonObject(bodyTemplate);
                    if (streamMode)
                        attemptBody["stream"] = true;

                    // The rename happens only when a non-null max_tokens is present; the responses
                    // format uses max_output_tokens, so this step leaves it alone.
                    if (useMaxCompletionTokens && attemptBody.TryGetPropertyValue("max_tokens", out var mtVal) && mtVal != null)
                    {
                        attemptBody.Remove("max_tokens");
                        // The value is deep-cloned, so the new field gets a node with no parent.
                        attemptBody["max_completion_tokens"] = mtVal.DeepClone();
                    }

                    // Stripping runs after the rename, so it sees the renamed field as well.
                    if (strippedExtras)
                        StripExtraParams(attemptBody, config.ApiFormat);

                    // In stream mode the SSE reply is reassembled into plain text before it is
                    // returned, so the checks below treat both paths the same way.
                    var responseText = streamMode
                        ? await SendStreamingRequestAsync(config, attemptBody, cancellationToken, client)
                        : await SendPostRequestAsync(config, attemptBody, cancellationToken, client);

                    // Only error strings from the send helpers are checked: a 429 status, or an
                    // error mentioning "rate limit" or "too many requests", waits and retries.
                    // This happens only while attempts remain, and the wait uses the back-off for
                    // this attempt.
                    if (IsRateLimitError(responseText) && attempt < maxAttempts - 1)
                    {
                        await Task.Delay(GetRetryDelay(attempt), cancellationToken);
                        continue;
                    }

                    // A 400, 415 or 422 triggers at most one adaptation per attempt, and the body
                    // is resent only if TryAdaptRequestBody reports a change.
                    if (IsParameterRejection(responseText) && attempt < maxAttempts - 1 &&
                        TryAdaptRequestBody(responseText, attemptBody, config, streamMode, strippedExtras, useMaxCompletionTokens,
                            out streamMode, out strippedExtras, out useMaxCompletionTokens))
                    {
                        continue;
                    }

                    // Success bodies, and errors that cannot be retried or adapted, are returned
                    // as they are, so error strings reach ParseAiResponse.
                    return responseText;
                }
                finally
                {
                    // The gate is released after every attempt, including on continue and on
                    // exceptions, so the back-off delays in the handlers below run without holding
                    // a slot.
                    rateLimiter.Release();
                }
            }
            catch (HttpRequestException ex) when (IsRetryableError(ex))
            {
                // Status codes 429 and 5xx, and failures with no status at all (such as connection
                // errors), are retried; the filter lets other HttpRequestExceptions propagate.
                lastException = ex;
                // The last failed attempt does not wait; the loop simply ends and the summary
                // string is returned.
                if (attempt < maxAttempts - 1)
                {
                    await Task.Delay(GetRetryDelay(attempt), cancellationToken);
                }
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // A TaskCanceledException while the caller's token has not fired means the
                // HttpClient timeout expired, and that is retried. Caller cancellation fails the
                // filter and propagates.
                lastException = ex;
                if (attempt < maxAttempts - 1)
                {
                    await Task.Delay(GetRetryDelay(attempt), cancellationToken);
                }
            }
        }

        // Reached only when the last attempt threw a retryable exception; the message keeps the
        // 请求失败 prefix that ParseAiResponse recognizes.
        return $"请求失败：已重试 {maxAttempts} 次。最后错误：{lastException?.Message}";
    }

    /// <summary>
    /// Attempt numbers past the table reuse the last entry: attempt 0 waits 1 s, attempt 1 waits 2
    /// s, and attempt 5 waits 4 s.
    /// </summary>
    private static TimeSpan GetRetryDelay(int attempt)
    {
        return RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)];
    }

    /// <summary>
    /// Picks the first adaptation not yet applied, in a fixed order: switch to streaming, rename
    /// max_tokens, then strip extra parameters. Each one is turned on at most once. It returns
    /// false when nothing new applies, and the caller then returns the error text.
    /// </summary>
    private static bool TryAdaptRequestBody(
        string errorText,
        JsonObject attemptBody,
        AiRuntimeConfig config,
        bool curStream,
        bool curStripped,
        bool curMaxCompletion,
        out bool newStream,
        out bool newStripped,
        out bool newMaxCompletion)
    {
        // The out values start as the current state, so on a false return the caller's flags stay
        // unchanged.
        newStream = curStream;
        newStripped = curStripped;
        newMaxCompletion = curMaxCompletion;

        // Streaming is tried first because a stream-only endpoint would reject every other change
        // as well.
        if (!curStream && IsStreamRequiredError(errorText))
        {
            newStream = true;
            return true;
        }

        // Needs both a max_tokens field in the body and an error text that names
        // max_completion_tokens.
        if (!curMaxCompletion && attemptBody.ContainsKey("max_tokens") &&
            errorText.Contains("max_completion_tokens", StringComparison.OrdinalIgnoreCase))
        {
            newMaxCompletion = true;
            return true;
        }

        // Stripping is the last resort, used only when the body holds keys other than the
        // protected ones and max_tokens.
        if (!curStripped && HasExtraParams(attemptBody, config.ApiFormat))
        {
            newStripped = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Matches only the error strings built by the send helpers, whose format is the 请求失败 prefix
    /// followed by the status code in parentheses.
    /// </summary>
    private static bool IsParameterRejection(string? responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText)) return false;
        return responseText.StartsWith("请求失败 (400", StringComparison.OrdinalIgnoreCase) ||
               responseText.StartsWith("请求失败 (415", StringComparison.OrdinalIgnoreCase) ||
               responseText.StartsWith("请求失败 (422", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks for phrases, in English or Chinese, saying the upstream accepts only streamed
    /// requests.
    /// </summary>
    private static bool IsStreamRequiredError(string? responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText)) return false;
        // Lower-casing first makes the phrase checks case-insensitive.
        var t = responseText.ToLowerInvariant();
        // An error that mentions both enable_thinking and stream, in any positions, counts as a
        // stream requirement.
        if (t.Contains("enable_thinking") && t.Contains("stream")) return true;
        if (t.Contains("incremental_output") && t.Contains("stream")) return true;
        return t.Contains("only support stream") || t.Contains("only supports stream") ||
               t.Contains("only supports streaming") || t.Contains("requires stream") ||
               t.Contains("requires the stream") || t.Contains("must be streamed") ||
               t.Contains("请使用流式") || t.Contains("请使用stream");
    }

    /// <summary>
    /// For example, a chat body with model, messages and max_tokens has no extras, but adding
    /// temperature from requestParams makes this return true.
    /// </summary>
    private static bool HasExtraParams(JsonObject body, string apiFormat)
    {
        var protectedKeys = GetProtectedKeys(apiFormat);
        foreach (var kv in body)
        {
            // max_tokens is always kept even for formats that do not protect it, so the output
            // budget survives stripping.
            if (!protectedKeys.Contains(kv.Key) && !string.Equals(kv.Key, "max_tokens", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Removes every key that is neither protected nor max_tokens, such as requestParams additions
    /// and enable_thinking.
    /// </summary>
    private static void StripExtraParams(JsonObject body, string apiFormat)
    {
        var protectedKeys = GetProtectedKeys(apiFormat);
        // Iterates over a snapshot, because removing from a JsonObject while enumerating it would
        // throw.
        foreach (var kv in body.ToArray())
        {
            if (!protectedKeys.Contains(kv.Key) && !string.Equals(kv.Key, "max_tokens", StringComparison.OrdinalIgnoreCase))
                body.Remove(kv.Key);
        }
    }

    /// <summary>
    /// Non-success statuses do not throw. They come back as "请求失败 (code): body", which the retry
    /// checks parse by prefix.
    /// </summary>
    private static async Task<string> SendPostRequestAsync(AiRuntimeConfig config, JsonObject body, CancellationToken cancellationToken = default, HttpClient? client = null)
    {
        var jsonContent = body.ToJsonString();
        using var request = BuildHttpRequest(config, jsonContent);
        // Network failures and timeouts throw from here and are handled by the retry loop's
        // exception filters.
        using var response = await (client ?? httpClient).SendAsync(request, cancellationToken);

        // The body is read before the status is checked, so an error reply's details end up in the
        // returned string.
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return $"请求失败 ({(int)response.StatusCode}): {responseText}";
        }

        return responseText;
    }

    /// <summary>
    /// Sends with stream true but reads the whole event stream before returning, then joins the
    /// deltas into one string.
    /// </summary>
    private static async Task<string> SendStreamingRequestAsync(
        AiRuntimeConfig config,
        JsonObject body,
        CancellationToken cancellationToken = default,
        HttpClient? client = null)
    {
        var jsonContent = body.ToJsonString();
        using var request = BuildHttpRequest(config, jsonContent);
        // ResponseHeadersRead returns once headers arrive, but the full read below still waits for
        // the stream to end.
        using var response = await (client ?? httpClient).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return $"请求失败 ({(int)response.StatusCode}): {responseText}";
        }

        // Success results are plain text, not JSON, so ParseAiResponse returns them unchanged.
        return AggregateSseText(responseText);
    }

    /// <summary>
    /// 构建 HTTP 请求（根据 API 格式设置正确的认证头）
    /// </summary>
    private static HttpRequestMessage BuildHttpRequest(AiRuntimeConfig config, string jsonContent)
    {
        // The URL is the one already normalized by GetCurrentAiConfigAsync.
        var request = new HttpRequestMessage(HttpMethod.Post, config.AiApiUrl);
        request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
        // An Accept header is always set; the configured headers applied next can replace it
        // through Remove-then-add.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Configured headers go on first, and the key headers below are added only when the config
        // has not supplied them.
        ApplyConfiguredHeaders(request, config);

        // Anthropic requests get an x-api-key header, all other formats get a Bearer Authorization
        // header.
        if (config.ApiFormat == ApiFormatAnthropic)
        {
            // Anthropic 用 x-api-key 头，不是 Authorization
            if (!HasConfigHeader(config.RequestHeaders, "x-api-key") && !HasConfigHeader(config.RequestHeaders, "Authorization"))
            {
                // A configured x-api-key or Authorization header suppresses this, so the config
                // can supply its own authentication.
                var apiKey = config.AiApiKey?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
                }
            }
            // anthropic-version 头是 Anthropic API 必选字段
            if (!HasConfigHeader(config.RequestHeaders, "anthropic-version"))
            {
                // The version header is always present: either from the config or from this fixed
                // value.
                request.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
            }
        }
        else
        {
            // OpenAI 兼容格式用 Bearer token
            if (!HasConfigHeader(config.RequestHeaders, "Authorization"))
            {
                var apiKey = config.AiApiKey?.Trim() ?? string.Empty;
                // A key stored with a Bearer prefix has it removed here, so the header does not
                // carry the prefix twice.
                if (apiKey.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    // Skips the seven characters of "Bearer " and trims whatever remains.
                    apiKey = apiKey[7..].Trim();
                }
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    // A blank key means no Authorization header is added at all.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                }
            }
        }

        return request;
    }

    /// <summary>
    /// Reassembles a buffered server-sent-event body. It reads every "data:" line as JSON and
    /// collects chat-completions deltas, responses output_text.delta events and Anthropic
    /// content_block_delta events, keeping reasoning text apart from answer text.
    /// </summary>
    private static string AggregateSseText(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var content = new StringBuilder();
        var reasoning = new StringBuilder();

        // Splitting on \n and trimming \r handles both LF and CRLF line endings.
        foreach (var line in raw.Split('\n'))
        {
            var trimmed = line.TrimEnd('\r').Trim();
            // Event names, comments and blank lines are skipped; only data lines carry payloads.
            if (!trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) continue;
            // Strips the five characters of "data:" and any spaces that follow.
            var payload = trimmed[5..].Trim();
            // End markers and empty payloads are skipped so that they are not parsed as JSON.
            if (string.IsNullOrEmpty(payload) || payload.Equals("[DONE]", StringComparison.OrdinalIgnoreCase) || payload.Equals("DONE", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // A payload that is not valid JSON is dropped by the empty catch below, and the
                // remaining lines are still read.
                using var doc = JsonDocument.Parse(payload);
                var el = doc.RootElement;
                if (el.ValueKind != JsonValueKind.Object) continue;
                // Each choice may carry a delta with content and reasoning_content, or a legacy
                // top-level text field.
                if (el.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ch in choices.EnumerateArray())
                    {
                        if (ch.TryGetProperty("delta", out var delta))
                        {
                            AppendTextElement(delta, "content", content);
                            AppendTextElement(delta, "reasoning_content", reasoning);
                        }
                        AppendTextElement(ch, "text", content);
                    }
                }
                // Typed events cover the responses format, where delta is a string, and the
                // Anthropic format, where delta.text holds the string.
                if (el.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.String)
                {
                    var t = typeEl.GetString();
                    if (t == "response.output_text.delta" && el.TryGetProperty("delta", out var d) && d.ValueKind == JsonValueKind.String) content.Append(d.GetString());
                    else if (t == "content_block_delta" && el.TryGetProperty("delta", out var d2) && d2.TryGetProperty("text", out var tx) && tx.ValueKind == JsonValueKind.String) content.Append(tx.GetString());
                }
            }
            catch { }
        }
        var result = content.ToString();
        // Answer text wins; reasoning is returned only when no answer text arrived at all, and an
        // empty string when neither did.
        return string.IsNullOrWhiteSpace(result) ? reasoning.ToString() : result;
    }

    /// <summary>
    /// Appends only string values, so null, numeric or object properties are ignored.
    /// </summary>
    private static void AppendTextElement(JsonElement element, string propertyName, StringBuilder target)
    {
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String)
            target.Append(value.GetString());
    }

    #endregion

    #region 配置加载

    /// <summary>
    /// Returns a copy of the config, cached for five minutes. The fetch happens when refresh is
    /// forced or the cache is stale. A semaphore admits one caller at a time, so concurrent callers
    /// wait for a single fetch rather than each fetching.
    /// </summary>
    private async Task<AiRuntimeConfig> GetCurrentAiConfigAsync(bool forceRefresh = false)
    {
        // The semaphore is static, so it serializes config access across all instances.
        await configSemaphore.WaitAsync();
        try
        {
            // 非强制刷新时优先使用内存缓存，5 分钟内不重复拉取
            if (!forceRefresh && cachedConfig != null &&
                DateTime.UtcNow - cachedConfigTime < ConfigCacheDuration)
            {
                // A cache hit still updates the displayed model name.
                CurrentModelName = cachedConfig.ModelId;
                // Callers get a clone, so changes they make to the config or its header and
                // parameter dictionaries never reach the cached copy.
                return cachedConfig.Clone();
            }

            // forceRefresh=true 或缓存已过期 → 向服务器拉取
            var serverConfig = await FetchAiConfigFromServerAsync();
            // A failed fetch throws, and the old cache is not used as a fallback, even on a forced
            // refresh.
            if (serverConfig == null)
                throw new InvalidOperationException("无法获取服务器 AI 配置，请检查网络或后台 AI 设置");
            if (!serverConfig.IsEnabled)
                throw new InvalidOperationException("后台 AI 配置已禁用");

            // 标准化 API 格式
            serverConfig.ApiFormat = NormalizeApiFormat(serverConfig.ApiFormat);
            // 根据 API 格式拼接 URL（如果后台给的是 base URL 就补上路径，如果已经给了完整 URL 就不动）
            serverConfig.AiApiUrl = NormalizeAiApiUrl(serverConfig.ApiFormat, serverConfig.AiApiUrl);

            // These checks run after URL normalization, so a blank backend URL, which normalizes
            // to empty, fails here.
            if (string.IsNullOrWhiteSpace(serverConfig.AiApiUrl))
                throw new InvalidOperationException("服务器 AI 配置缺少 API 地址");
            if (string.IsNullOrWhiteSpace(serverConfig.ModelId))
                throw new InvalidOperationException("服务器 AI 配置缺少模型名称");
            if (string.IsNullOrWhiteSpace(serverConfig.AiApiKey))
                throw new InvalidOperationException("服务器 AI 配置未下发 API Key");

            // The cache and its timestamp are updated only after every check has passed, so a
            // failed fetch leaves the previous cache in place.
            cachedConfig = serverConfig.Clone();
            CurrentModelName = serverConfig.ModelId;
            cachedConfigTime = DateTime.UtcNow;
            // A separate clone is returned, so the caller and the cache never share dictionaries.
            return serverConfig.Clone();
        }
        finally
        {
            configSemaphore.Release();
        }
    }

    /// <summary>
    /// Returns null on any failure, whether a non-success status, a network error or unparsable
    /// JSON. GetCurrentAiConfigAsync turns that null into an exception.
    /// </summary>
    private async Task<AiRuntimeConfig?> FetchAiConfigFromServerAsync()
    {
        try
        {
            // 带时间戳参数并禁用缓存，确保拿到最新配置
            var url = $"{AiConfigUrl}?_t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MaxAge = TimeSpan.Zero
            };
            request.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));
            request.Headers.TryAddWithoutValidation("Expires", "0");
            // token 不放在 URL 中，走 Authorization header
            var token = GetAccessToken();
            if (!string.IsNullOrWhiteSpace(token))
            {
                // The stored token is sent as it is, after trimming, without adding any scheme
                // prefix.
                request.Headers.TryAddWithoutValidation("Authorization", token.Trim());
            }
            // Uses the shared 60-second client, so a slow config endpoint fails the fetch within
            // that time.
            using var response = await httpClient.SendAsync(request);
            var responseText = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return null; // 网络失败或服务器错误
            }
            // Parse errors thrown by JsonDocument inside this call are caught below and become
            // null.
            return ParseAiConfigResponse(responseText);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 获取访问令牌（从 UserLoginInfo 中）
    /// </summary>
    private static string? GetAccessToken()
    {
        // Reads the saved login JSON from Preferences; a missing entry, bad JSON or no token all
        // yield null, and the config request then goes out without Authorization.
        try
        {
            var json = Microsoft.Maui.Storage.Preferences.Get("UserLoginInfo", null);
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Deserialization uses Newtonsoft.Json, matching how the login info is read here.
            var login = Newtonsoft.Json.JsonConvert.DeserializeObject<UserLoginInfo>(json);
            return login?.AccessToken;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts either a bare config object or one wrapped in a data object. Each field is looked up
    /// in camelCase, snake_case and PascalCase spellings.
    /// </summary>
    private AiRuntimeConfig? ParseAiConfigResponse(string responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText)) return null;

        using var document = JsonDocument.Parse(responseText);
        var root = document.RootElement;

        // Only an object-valued data property is unwrapped; any other kind of data is ignored, and
        // the root is read directly.
        if (root.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Object)
        {
            root = dataElement;
        }

        var config = new AiRuntimeConfig
        {
            Id = GetLong(root, "id", "Id"),
            AiApiUrl = GetString(root, "aiApiUrl", "ai_api_url", "AiApiUrl") ?? string.Empty,
            AiApiKey = GetString(root, "aiApiKey", "ai_api_key", "AiApiKey") ?? string.Empty,
            AiApiKeyLast4 = GetString(root, "aiApiKeyLast4", "ai_api_key_last4", "AiApiKeyLast4"),
            ModelId = GetString(root, "modelId", "model_id", "ModelId") ?? string.Empty,
            ApiFormat = GetString(root, "apiFormat", "api_format", "ApiFormat") ?? string.Empty,
            IsEnabled = GetInt(root, 1, "isEnabled", "is_enabled", "IsEnabled") == 1,
            RequestHeaders = ReadJsonObject(root, "requestHeaders", "request_headers", "RequestHeaders"),
            RequestParams = ReadJsonObject(root, "requestParams", "request_params", "RequestParams")
        };
        // When the enabled flag is absent or unreadable it defaults to 1, so a config with no flag
        // counts as enabled.
        return config;
    }

    #endregion

    #region API 格式标准化

    /// <summary>
    /// 标准化 API 格式值（兼容常见别名）
    /// </summary>
    public static string NormalizeApiFormat(string? rawFormat)
    {
        // Null or blank formats default to chat_completions.
        if (string.IsNullOrWhiteSpace(rawFormat))
            return ApiFormatChat;

        // Trims, lower-cases and turns hyphens and spaces into underscores before matching:
        // "OpenAI-Responses" becomes openai_responses, so responses, and "Claude Messages" becomes
        // claude_messages, so anthropic. Unknown values fall back to chat.
        return rawFormat.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_') switch
        {
            "chat_completions" or "chat" or "openai_chat" or "completions" => ApiFormatChat,
            "responses" or "openai_responses" or "api_responses" => ApiFormatResponses,
            "anthropic" or "anthropic_messages" or "claude" or "claude_messages" or "messages" => ApiFormatAnthropic,
            _ => ApiFormatChat
        };
    }

    /// <summary>
    /// 根据 API 格式拼接完整 URL 路径。
    /// 如果已给完整路径就不动，如果只是 base URL 就补上。
    /// </summary>
    private static string NormalizeAiApiUrl(string apiFormat, string? aiApiUrl)
    {
        // For example, a URL ending in "/v1/chat/completions/" loses the trailing slash and the
        // suffix, leaving a base that ends in /v1. Chat then gets "/v1/chat/completions" back,
        // responses gets "/v1/responses", and anthropic, since the base already ends with /v1,
        // gets "/v1/messages".
        if (string.IsNullOrWhiteSpace(aiApiUrl))
            return string.Empty;

        var trimmed = aiApiUrl.Trim();

        // 先去掉所有已知格式的末尾路径，得到 base URL
        var basePath = trimmed.TrimEnd('/');

        // 去掉已知的 API 路径后缀
        var knownSuffixes = new[] { "/chat/completions", "/responses", "/messages", "/models", "/completions" };
        // Keeps stripping until no suffix matches, so stacked suffixes such as
        // "/chat/completions/responses" are all removed.
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var suffix in knownSuffixes)
            {
                // The match ignores case. The loop tests "/chat/completions" before
                // "/completions", so the whole chat path is removed in one step.
                if (basePath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    // Cuts the suffix and any slashes left in front of it, so the next check works
                    // on a clean end.
                    basePath = basePath[..^suffix.Length].TrimEnd('/');
                    changed = true;
                }
            }
        }

        // 根据格式补上正确的路径
        return apiFormat switch
        {
            ApiFormatResponses => basePath + "/responses",
            ApiFormatAnthropic => !basePath.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
                ? basePath + "/v1/messages"
                : basePath + "/messages",
            _ => basePath + "/chat/completions"
        };
    }

    #endregion

    #region 响应解析

    /// <summary>
    /// Turns a raw reply into display text. Blank replies, error strings, non-JSON text, JSON error
    /// objects and extracted content each take their own branch, and any parse exception becomes a
    /// message that includes the raw reply.
    /// </summary>
    private static string ParseAiResponse(string? responseText, bool allowReasoningFallback = true)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(responseText))
                return "AI 返回空响应";
            var text = responseText.Trim();
            // Strings produced by the send helpers and the retry loop already carry this prefix,
            // and they are returned without being parsed.
            if (text.StartsWith("请求失败", StringComparison.OrdinalIgnoreCase)) return text;
            // Text that cannot be a JSON object or array, such as reassembled stream output, is
            // treated as the reply itself.
            if (!text.StartsWith("{") && !text.StartsWith("[")) return text;
            using var obj = JsonDocument.Parse(text);
            var root = obj.RootElement;
            // Error payloads are checked before content, so a body with both error and choices is
            // reported as an error.
            var error = ExtractErrorMessage(root);
            if (!string.IsNullOrEmpty(error)) return $"AI 返回错误：{error}";
            var content = CollectResponseText(root, allowReasoningFallback);
            // When no text could be extracted, the raw JSON is returned so the caller still sees
            // something.
            return string.IsNullOrWhiteSpace(content) ? text : content;
        }
        catch (Exception ex)
        {
            return $"解析响应失败：{ex.Message} 原始响应：{responseText}";
        }
    }

    /// <summary>
    /// Accepts error as a string, error.message, a message in any object nested directly under
    /// error, or a root-level message that appears alongside a code property.
    /// </summary>
    private static string? ExtractErrorMessage(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        if (root.TryGetProperty("error", out var errEl))
        {
            if (errEl.ValueKind == JsonValueKind.String) return errEl.GetString();
            if (errEl.ValueKind == JsonValueKind.Object)
            {
                if (errEl.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String) return msg.GetString();
                // Returns the message from the first nested object that has one.
                foreach (var p in errEl.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) return m.GetString();
            }
        }
        // Requires a code property next to message, so an ordinary reply that happens to have a
        // message field is not taken for an error.
        if (root.TryGetProperty("message", out var rootMsg) && root.TryGetProperty("code", out _) && rootMsg.ValueKind == JsonValueKind.String) return rootMsg.GetString();
        return null;
    }

    /// <summary>
    /// Array roots are walked item by item, with text appended in order. Answer content is
    /// preferred, and reasoning is used only when the caller allows the fallback.
    /// </summary>
    private static string CollectResponseText(JsonElement root, bool allowReasoningFallback = true)
    {
        var content = new StringBuilder();
        var reasoning = new StringBuilder();
        // Scalar roots such as numbers or strings yield empty text, and ParseAiResponse then falls
        // back to the raw reply.
        if (root.ValueKind != JsonValueKind.Object && root.ValueKind != JsonValueKind.Array) return string.Empty;
        if (root.ValueKind == JsonValueKind.Array) foreach (var item in root.EnumerateArray()) CollectFromNode(item, content, reasoning);
        else CollectFromNode(root, content, reasoning);
        var c = content.ToString();
        if (!string.IsNullOrWhiteSpace(c)) return c;
        // With the fallback disabled, a reply carrying only reasoning_content gives an empty
        // string here.
        return allowReasoningFallback ? reasoning.ToString() : string.Empty;
    }

    /// <summary>
    /// Tries every known reply shape on the same node and appends from each one that is present:
    /// chat choices, responses output_text and output, an Anthropic content array, and a
    /// candidates/parts layout.
    /// </summary>
    private static void CollectFromNode(JsonElement node, StringBuilder content, StringBuilder reasoning)
    {
        if (node.ValueKind != JsonValueKind.Object) return;
        if (node.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array)
            foreach (var ch in choices.EnumerateArray())
            {
                // Both message and delta are read, so complete replies and single stream chunks
                // are handled the same way.
                if (ch.TryGetProperty("message", out var msg)) { AppendContentElement(msg, "content", content); AppendContentElement(msg, "reasoning_content", reasoning); }
                if (ch.TryGetProperty("delta", out var d)) { AppendContentElement(d, "content", content); AppendContentElement(d, "reasoning_content", reasoning); }
                if (ch.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String) content.Append(t.GetString());
            }
        // If both output_text and output are present, text from both is appended, and may appear
        // twice.
        if (node.TryGetProperty("output_text", out var ot) && ot.ValueKind == JsonValueKind.String) content.Append(ot.GetString());
        if (node.TryGetProperty("output", out var outArr) && outArr.ValueKind == JsonValueKind.Array)
            foreach (var item in outArr.EnumerateArray())
            {
                if (item.TryGetProperty("content", out var arr) && arr.ValueKind == JsonValueKind.Array) foreach (var part in arr.EnumerateArray()) AppendPartText(part, content);
                if (item.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String) content.Append(t.GetString());
            }
        // Top-level content parts are appended only when they are objects with a string text
        // field, or plain strings.
        if (node.TryGetProperty("content", out var contentEl) && contentEl.ValueKind == JsonValueKind.Array) foreach (var p in contentEl.EnumerateArray()) AppendPartText(p, content);
        // Each candidate's content.parts entries are appended in order.
        if (node.TryGetProperty("candidates", out var candidates) && candidates.ValueKind == JsonValueKind.Array)
            foreach (var cand in candidates.EnumerateArray())
                if (cand.TryGetProperty("content", out var contentProp) && contentProp.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array) foreach (var part in parts.EnumerateArray()) AppendPartText(part, content);
    }

    /// <summary>
    /// Content may be a plain string or an array of parts; any other kind is ignored.
    /// </summary>
    private static void AppendContentElement(JsonElement parent, string propertyName, StringBuilder target)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(propertyName, out var prop)) return;
        if (prop.ValueKind == JsonValueKind.String) target.Append(prop.GetString());
        else if (prop.ValueKind == JsonValueKind.Array) foreach (var item in prop.EnumerateArray()) AppendPartText(item, target);
    }

    /// <summary>
    /// String parts are appended as they are; object parts add only a string text field, so image
    /// or tool parts add nothing.
    /// </summary>
    private static void AppendPartText(JsonElement part, StringBuilder target)
    {
        if (part.ValueKind != JsonValueKind.Object)
        {
            if (part.ValueKind == JsonValueKind.String) target.Append(part.GetString());
            return;
        }
        if (part.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String) target.Append(text.GetString());
    }

    #endregion

    #region 速率限制与重试判断

    /// <summary>
    /// Spaces requests at least 200 ms apart across all instances, using the shared timestamp; for
    /// example, 120 ms after the last request it waits 80 ms.
    /// </summary>
    private static async Task EnforceRateLimitAsync(CancellationToken cancellationToken)
    {
        var elapsed = DateTime.UtcNow - lastRequestTime;
        if (elapsed < minRequestInterval)
            await Task.Delay(minRequestInterval - elapsed, cancellationToken);
        // The timestamp is taken after any wait, so it records when this request was released.
        lastRequestTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Copies the configured extra headers onto the request; each one replaces any existing header
    /// of the same name.
    /// </summary>
    private static void ApplyConfiguredHeaders(HttpRequestMessage request, AiRuntimeConfig config)
    {
        // The config is null-checked, so a missing config adds no headers.
        if (config?.RequestHeaders == null) return;
        foreach (var h in config.RequestHeaders)
        {
            if (string.IsNullOrWhiteSpace(h.Key) || h.Value == null) continue;
            var name = h.Key.Trim();
            // Content-Type is skipped because the body's type is set on the StringContent, not on
            // the request headers.
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
            var val = GetJsonNodeString(h.Value);
            // Values are converted with GetJsonNodeString, so a numeric 1 becomes "1"; blank
            // values are skipped, leaving any existing header in place.
            if (!string.IsNullOrWhiteSpace(val)) { request.Headers.Remove(name); request.Headers.TryAddWithoutValidation(name, val); }
        }
    }

    /// <summary>
    /// Name matching ignores case, matching the comparer of the configured header dictionary.
    /// </summary>
    private static bool HasConfigHeader(Dictionary<string, JsonNode>? headers, string headerName)
    {
        if (headers == null) return false;
        return headers.Keys.Any(x => x.Equals(headerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// No status code means a transport-level failure, and that is treated as retryable.
    /// </summary>
    private static bool IsRetryableError(HttpRequestException ex)
    {
        if (ex.StatusCode.HasValue)
        {
            var code = (int)ex.StatusCode.Value;
            // Only 429 and 500..599 are retried; for example, 404 makes the exception filter
            // false, so it propagates.
            return code == 429 || (code >= 500 && code < 600);
        }
        return true;
    }

    private static bool IsRateLimitError(string? responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText) || !responseText.StartsWith("请求失败", StringComparison.Ordinal)) return false;
        // Matches "429" only in the status prefix of an error string.
        return responseText.StartsWith("请求失败 (429", StringComparison.Ordinal) || responseText.Contains("rate limit", StringComparison.OrdinalIgnoreCase) || responseText.Contains("too many requests", StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region 工具方法

    /// <summary>
    /// Trims and lower-cases the role. Only user, assistant and system are kept; anything else,
    /// such as "tool", is sent as user, and blank input is also user.
    /// </summary>
    private static string NormalizeRole(string? role)
    {
        if (string.IsNullOrWhiteSpace(role)) return "user";
        role = role.Trim().ToLowerInvariant();
        return role switch { "user" => "user", "assistant" => "assistant", "system" => "system", _ => "user" };
    }

    /// <summary>
    /// Returns the first listed name whose value is a string; non-string values are skipped, and
    /// the next name is tried.
    /// </summary>
    private static string? GetString(JsonElement element, params string[] names)
    {
        foreach (var name in names)
            if (element.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String) return prop.GetString();
        return null;
    }

    /// <summary>
    /// The first name that parses wins, whether it is a JSON number or a numeric string; an
    /// unparsable value moves on to the next name, and defaultValue is returned when none parses.
    /// </summary>
    private static int GetInt(JsonElement element, int defaultValue, params string[] names)
    {
        foreach (var name in names)
        {
            if (!element.TryGetProperty(name, out var prop)) continue;
            if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var value)) return value;
            if (prop.ValueKind == JsonValueKind.String && int.TryParse(prop.GetString(), out var parsed)) return parsed;
        }
        return defaultValue;
    }

    /// <summary>
    /// Works like GetInt but with 64-bit values and a fixed default of 0.
    /// </summary>
    private static long GetLong(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (!element.TryGetProperty(name, out var prop)) continue;
            if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt64(out var value)) return value;
            if (prop.ValueKind == JsonValueKind.String && long.TryParse(prop.GetString(), out var parsed)) return parsed;
        }
        return 0;
    }

    /// <summary>
    /// Accepts an object directly or a string holding JSON object text; a blank or invalid string
    /// yields an empty case-insensitive dictionary.
    /// </summary>
    private static Dictionary<string, JsonNode> ReadJsonObject(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (!element.TryGetProperty(name, out var prop)) continue;
            // The first name found that holds an object is used; later spellings are not merged
            // in.
            if (prop.ValueKind == JsonValueKind.Object) return JsonObjectToDictionary(prop);
            // A string that parses to something other than an object falls through to the next
            // name.
            if (prop.ValueKind == JsonValueKind.String)
            {
                var text = prop.GetString();
                // A blank string stops the search and gives an empty dictionary, without checking
                // the remaining names.
                if (string.IsNullOrWhiteSpace(text)) return new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object) return JsonObjectToDictionary(doc.RootElement);
                }
                catch { return new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase); }
            }
        }
        return new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each property value is reparsed into an independent JsonNode, so the dictionary stays usable
    /// after the source JsonDocument is disposed.
    /// </summary>
    private static Dictionary<string, JsonNode> JsonObjectToDictionary(JsonElement element)
    {
        var result = new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in element.EnumerateObject())
            result[prop.Name] = JsonNode.Parse(prop.Value.GetRawText())!;
        return result;
    }

    /// <summary>
    /// Round-trips through JSON text to get a parentless copy that can be attached to a new body.
    /// </summary>
    private static JsonNode? CloneJsonNode(JsonNode? node)
    {
        return node == null ? null : JsonNode.Parse(node.ToJsonString())!;
    }

    /// <summary>
    /// A full JSON round-trip, so the copy shares no nodes with the original and can be changed
    /// freely.
    /// </summary>
    private static JsonObject CloneJsonObject(JsonObject obj)
    {
        return JsonNode.Parse(obj.ToJsonString())!.AsObject();
    }

    /// <summary>
    /// Returns string values without quotes. Other scalars use their JSON text with quotes trimmed,
    /// and objects or arrays their full JSON text.
    /// </summary>
    private static string GetJsonNodeString(JsonNode? node)
    {
        if (node == null) return string.Empty;
        if (node is JsonValue value)
        {
            // GetValue<string> throws for non-string values such as numbers or booleans, and that
            // exception sends them to the fallback.
            try { return value.GetValue<string>(); }
            catch { return value.ToJsonString().Trim('"'); }
        }
        return node.ToJsonString();
    }

    #endregion

    #region 内部类

    /// <summary>
    /// AI 运行时配置
    /// </summary>
    private class AiRuntimeConfig
    {
        /// <summary>
        /// Read from the backend, but not used by any request logic here.
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// After loading, this holds the full endpoint produced by NormalizeAiApiUrl, not the raw
        /// backend value.
        /// </summary>
        public string AiApiUrl { get; set; } = string.Empty;
        /// <summary>
        /// Sent as x-api-key or as a Bearer token, depending on the format, unless configured
        /// headers provide authentication.
        /// </summary>
        public string AiApiKey { get; set; } = string.Empty;
        public string? AiApiKeyLast4 { get; set; }
        /// <summary>
        /// Written into every request body and shown through CurrentModelName.
        /// </summary>
        public string ModelId { get; set; } = string.Empty;
        /// <summary>
        /// Holds one of the three format constants once loading has normalized it.
        /// </summary>
        public string ApiFormat { get; set; } = ApiFormatChat;
        /// <summary>
        /// Extra request headers; the case-insensitive comparer keeps the HasConfigHeader checks
        /// consistent.
        /// </summary>
        public Dictionary<string, JsonNode> RequestHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Extra body fields that ApplyRequestParams overlays, except the protected keys.
        /// </summary>
        public Dictionary<string, JsonNode> RequestParams { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Loading fails when this is false, so a disabled config is never cached.
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Copies the scalars and deep-clones every header and parameter node, so the cache and the
        /// callers never share mutable JSON.
        /// </summary>
        public AiRuntimeConfig Clone()
        {
            return new AiRuntimeConfig
            {
                Id = Id,
                AiApiUrl = AiApiUrl,
                AiApiKey = AiApiKey,
                AiApiKeyLast4 = AiApiKeyLast4,
                ModelId = ModelId,
                ApiFormat = ApiFormat,
                IsEnabled = IsEnabled,
                RequestHeaders = RequestHeaders?.ToDictionary(x => x.Key, x => CloneJsonNode(x.Value)!, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase),
                RequestParams = RequestParams?.ToDictionary(x => x.Key, x => CloneJsonNode(x.Value)!, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase)
            };
        }
    }

    /// <summary>
    /// Shared by all instances; it is only ever read through clones.
    /// </summary>
    private static AiRuntimeConfig? cachedConfig;
    /// <summary>
    /// Starts at MinValue, so the first lookup always counts as stale.
    /// </summary>
    private static DateTime cachedConfigTime = DateTime.MinValue;
    /// <summary>
    /// A cached config is reused for five minutes unless a refresh is forced.
    /// </summary>
    private static readonly TimeSpan ConfigCacheDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// One slot, so only one caller at a time can check or refill the cache.
    /// </summary>
    private static readonly SemaphoreSlim configSemaphore = new(1, 1);

    #endregion
}
