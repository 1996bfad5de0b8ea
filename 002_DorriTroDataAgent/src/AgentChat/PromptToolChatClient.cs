/*
 * Turns one framework chat request into a single text prompt and parses the model's plain-text
 * reply back into a response. The prompt holds fixed role lines, the optional task instructions,
 * each tool's name, description and schema, the last 12 messages, and a numbered JSON output
 * protocol. It goes to the injected send delegate with a clamped token budget. The reply becomes
 * either one FunctionCallContent or assistant text. Each issued call id is remembered so that tool
 * results in later prompts are labelled with the tool's name, and calls are checked against the
 * offered tools and the instance's limit.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;
using DorriTro.DataAgent.Models;

namespace DorriTro.DataAgent.AgentChat;

/// <summary>
/// Microsoft Agent Framework 的 IChatClient 适配器。
///
/// 框架仍负责：工具调用、多轮编排与上下文管理。
/// 本适配器仅把「一轮完整对话」序列化为单条文本输入，
/// 并把模型输出解析回 ChatResponse 的工具调用或最终文本。
/// 禁止在此处生成虚构数据。
/// </summary>
public sealed class PromptToolChatClient : IChatClient
{
    /// <summary>
    /// Receives the prompt, the output token cap and the cancellation token, and returns the
    /// model's raw reply text.
    /// </summary>
    private readonly Func<string, int, CancellationToken, Task<string>> _send;
    /// <summary>
    /// Clamped to 1..64 in the constructor, so 0 becomes 1 and 100 becomes 64; the same value is
    /// printed into rule 6 of the prompt.
    /// </summary>
    private readonly int _maxToolCalls;
    /// <summary>
    /// Source of call ids, incremented with Interlocked so each id is unique within this instance.
    /// </summary>
    private int _callCounter;
    /// <summary>
    /// Counts tool calls issued by this instance; only ToolCall reads or increments it.
    /// </summary>
    private int _toolCallCount;
    /// <summary>
    /// Maps issued call ids to tool names so FormatMessage can label FunctionResultContent entries
    /// by tool.
    /// </summary>
    private readonly Dictionary<string, string> _callNames = new(StringComparer.Ordinal);

    public PromptToolChatClient(Func<string, int, CancellationToken, Task<string>> send, int maxToolCalls = 24)
    {
        _send = send ?? throw new ArgumentNullException(nameof(send));
        _maxToolCalls = Math.Clamp(maxToolCalls, 1, 64);
    }

    public async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        var messageList = messages?.ToList() ?? [];
        var tools = options?.Tools?.OfType<AIFunctionDeclaration>().ToList() ?? [];
        var prompt = BuildPrompt(messageList, options, tools);
        // The output budget defaults to 3500 and is held to 512..12000, so a request for 200
        // becomes 512.
        var maxTokens = Math.Clamp(options?.MaxOutputTokens ?? 3500, 512, 12000);
        var raw = await _send(prompt, maxTokens, cancellationToken).ConfigureAwait(false);
        return Parse(raw, tools);
    }

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // There is no incremental output: the full reply is awaited and then split into updates,
        // so callers see nothing until the model finishes.
        var response = await GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);
        foreach (var update in response.ToChatResponseUpdates()) yield return update;
    }

    public object? GetService(Type serviceType, object? serviceKey = null) => null;

    public void Dispose() { }

    private string BuildPrompt(List<ChatMessage> messages, ChatOptions? options, List<AIFunctionDeclaration> tools)
    {
        var sb = new StringBuilder();
        sb.AppendLine("你是由 Microsoft Agent Framework 驱动的数据取数智能体。");
        sb.AppendLine("你可以使用工具查询权威数据源，也可以使用你自己的联网检索能力查找公开数据。");
        sb.AppendLine("你的目标：为任意行业/地区/年份区间产出可核验的数据，并尽可能让可信度达到 70% 以上。");
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(options?.Instructions))
        {
            sb.AppendLine("【本次任务指令】");
            sb.AppendLine(options!.Instructions);
            sb.AppendLine();
        }

        if (tools.Count > 0)
        {
            sb.AppendLine("【可用工具】");
            foreach (var tool in tools)
            {
                // A declaration without a schema is shown as an empty object, so its schema line
                // is never blank.
                var schema = tool.JsonSchema.ValueKind == JsonValueKind.Undefined ? "{}" : tool.JsonSchema.GetRawText();
                sb.Append("- ").Append(tool.Name).Append("：").AppendLine(tool.Description ?? string.Empty);
                sb.Append("  参数 Schema：").AppendLine(Truncate(schema, 1800));
            }
            sb.AppendLine();
        }

        sb.AppendLine("【对话记录】");
        // Only the last 12 messages reach the prompt; messages that format to whitespace are
        // skipped but still count toward those 12.
        foreach (var message in messages.TakeLast(12))
        {
            var text = FormatMessage(message);
            if (string.IsNullOrWhiteSpace(text)) continue;
            sb.Append('[').Append(RoleName(message.Role)).Append("] ");
            sb.AppendLine(Truncate(text, 2200));
        }

        sb.AppendLine();
        sb.AppendLine("【输出协议（必须严格遵守）】");
        sb.AppendLine("1. 需要调用工具时，只输出一个 JSON 对象：");
        sb.AppendLine("   {\"tool\":\"工具名\",\"arguments\":{参数名:参数值}}");
        sb.AppendLine("2. 已经拿到足够数据、准备结束时，只输出：");
        sb.AppendLine("   {\"final\":\"一句话说明你完成了什么、还缺什么\"}");
        sb.AppendLine("3. 一次只调用一个工具；不要输出 markdown 代码块、不要输出解释文字。");
        sb.AppendLine("4. 如果工具返回的是网页正文，请从正文中提取逐年数值，再用 submit_records 提交；");
        sb.AppendLine("   不要凭记忆编造，查不到就说明查不到。");
        sb.AppendLine("5. 如果任务是严谨统计类，绝不要编造；如果是娱乐/主观类，可以估算，但 estimated 必须为 true。");
        // This is the same limit ToolCall enforces, so the model is told when further calls will
        // be refused.
        sb.AppendLine("6. 每轮最多调用工具 " + _maxToolCalls + " 次；达到上限后请直接输出 final。");
        sb.AppendLine("7. 每次 submit_records 最多提交 30 条；数据多时分成多次提交，避免输出被截断。");
        sb.AppendLine();
        sb.AppendLine("现在开始。只输出一个 JSON 对象。");
        return sb.ToString();
    }

    private static string RoleName(ChatRole role) => role == ChatRole.System ? "系统" : role == ChatRole.User ? "用户" : role == ChatRole.Assistant ? "助手" : role == ChatRole.Tool ? "工具" : role.Value;

    private string FormatMessage(ChatMessage message)
    {
        var sb = new StringBuilder();
        foreach (var content in message.Contents)
        {
            switch (content)
            {
                case TextContent text:
                    sb.AppendLine(text.Text);
                    break;
                case FunctionCallContent call:
                    sb.Append("[调用工具] ").Append(call.Name).Append(' ').AppendLine(AgentJson.Serialize(call.Arguments));
                    break;
                case FunctionResultContent result:
                    // A result whose call id this instance never issued, or whose id is null, gets
                    // the generic tool label.
                    var name = _callNames.TryGetValue(result.CallId ?? string.Empty, out var known) ? known : "工具";
                    // Tool output is cut to 4500 chars here, but the whole message is cut again to
                    // 2200 when it is added to the prompt, so the smaller cap wins.
                    sb.Append("[工具结果 ").Append(name).Append("] ").AppendLine(Truncate(FormatResult(result.Result), 4500));
                    break;
                case DataContent data:
                    sb.Append("[数据内容] ").AppendLine(data.MediaType ?? "unknown");
                    break;
                case UriContent uri:
                    sb.Append("[链接] ").AppendLine(uri.Uri?.ToString() ?? string.Empty);
                    break;
                default:
                    sb.AppendLine(content.ToString());
                    break;
            }
        }
        return sb.ToString().Trim();
    }

    private static string FormatResult(object? result)
    {
        if (result is null) return string.Empty;
        // Strings pass through unchanged so they are not wrapped in JSON quotes; other values are
        // serialized, falling back to ToString if serialization throws.
        if (result is string s) return s;
        try { return JsonSerializer.Serialize(result, AgentJson.Options); }
        catch { return result.ToString() ?? string.Empty; }
    }

    private ChatResponse Parse(string? raw, List<AIFunctionDeclaration> tools)
    {
        // Checks run in a fixed order: empty reply, bare array, tool_calls, records, tool aliases,
        // final aliases, result aliases. Anything unmatched returns the whole reply as final text.
        var text = (raw ?? string.Empty).Trim();
        if (text.Length == 0) return Final("模型返回空响应。");

        // 模型可能直接吐出 records 数组；包装成工具调用以保持流程一致。
        if (text.StartsWith("[", StringComparison.Ordinal) && tools.Any(t => string.Equals(t.Name, "submit_records", StringComparison.OrdinalIgnoreCase)))
        {
            // The whole trimmed reply is passed as recordsJson, even if text follows the array.
            return ToolCall("submit_records", new Dictionary<string, object?> { ["recordsJson"] = text }, tools);
        }

        // Slices from the first brace to the last, so prose or code fences around one object are
        // tolerated; "ok {\"final\":\"done\"} bye" yields {"final":"done"}.
        var json = ExtractJsonObject(text);
        if (json is null) return Final(text);

        try
        {
            // Invalid JSON throws here, and the empty catch sends control to the final-text
            // fallback.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only the first entry of an OpenAI-style tool_calls array is used, and the nested
            // function object is optional.
            if (root.TryGetProperty("tool_calls", out var toolCalls) && toolCalls.ValueKind == JsonValueKind.Array && toolCalls.GetArrayLength() > 0)
            {
                var first = toolCalls[0];
                var function = first.TryGetProperty("function", out var fn) ? fn : first;
                var name = GetString(function, "name");
                var args = function.TryGetProperty("arguments", out var a) ? a : default;
                if (!string.IsNullOrWhiteSpace(name)) return ToolCall(name!, ParseArguments(args), tools);
            }

            if (root.TryGetProperty("records", out var records) && records.ValueKind == JsonValueKind.Array)
            {
                if (tools.Any(t => string.Equals(t.Name, "submit_records", StringComparison.OrdinalIgnoreCase)))
                    return ToolCall("submit_records", new Dictionary<string, object?> { ["recordsJson"] = records.GetRawText() }, tools);
            }

            // "name" is the last alias tried, so an object with only a name field is still treated
            // as a tool call.
            var tool = GetString(root, "tool") ?? GetString(root, "tool_name") ?? GetString(root, "name");
            if (!string.IsNullOrWhiteSpace(tool))
            {
                var argsElement = default(JsonElement);
                if (root.TryGetProperty("arguments", out var args)) argsElement = args;
                else if (root.TryGetProperty("args", out args)) argsElement = args;
                else if (root.TryGetProperty("parameters", out args)) argsElement = args;
                return ToolCall(tool!, ParseArguments(argsElement), tools);
            }

            // Only string or number values count, as GetString returns null for other kinds.
            var final = GetString(root, "final") ?? GetString(root, "answer") ?? GetString(root, "text");
            if (!string.IsNullOrWhiteSpace(final)) return Final(final!);

            var result = GetString(root, "result") ?? GetString(root, "summary");
            if (!string.IsNullOrWhiteSpace(result)) return Final(result!);
        }
        catch { }

        return Final(text);
    }

    private ChatResponse ToolCall(string name, IDictionary<string, object?> args, List<AIFunctionDeclaration> tools)
    {
        // Tool names are matched case-insensitively. An unknown name becomes a final message
        // naming it and uses none of the call budget.
        if (!tools.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
            return Final($"模型请求了不存在的工具：{name}");
        // Once the limit is reached, every later request ends the round with a final message
        // instead of a call.
        if (_toolCallCount >= _maxToolCalls)
            return Final($"已达到本轮工具调用上限（{_maxToolCalls} 次）。请基于已有结果输出 final。");
        _toolCallCount++;
        // The third call issued by an instance gets the id call_3.
        var callId = "call_" + Interlocked.Increment(ref _callCounter);
        _callNames[callId] = name;
        var call = new FunctionCallContent(callId, name, args);
        return new ChatResponse(new ChatMessage(ChatRole.Assistant, [call]));
    }

    private static ChatResponse Final(string text) => new(new ChatMessage(ChatRole.Assistant, text ?? string.Empty));

    private static string? GetString(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        if (!element.TryGetProperty(property, out var value)) return null;
        // Numbers come back as their raw text, so a year 2020 is read as "2020".
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
    }

    private static IDictionary<string, object?> ParseArguments(JsonElement args)
    {
        // Keys are case-insensitive; if two keys differ only in case, the later value wins.
        var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (args.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in args.EnumerateObject())
                dict[property.Name] = ConvertElement(property.Value);
        }
        else if (args.ValueKind == JsonValueKind.String)
        {
            // Arguments given as a JSON-encoded string are parsed a second time; a string that is
            // not a JSON object, or cannot be parsed, yields an empty dictionary.
            var raw = args.GetString();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    using var doc = JsonDocument.Parse(raw!);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        foreach (var property in doc.RootElement.EnumerateObject())
                            dict[property.Name] = ConvertElement(property.Value);
                }
                catch { }
            }
        }
        return dict;
    }

    /// <summary>
    /// Arrays and objects are converted recursively into lists and dictionaries of plain values.
    /// </summary>
    private static object? ConvertElement(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var l) ? (object)l : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null => null,
        JsonValueKind.Array => element.EnumerateArray().Select(ConvertElement).ToList(),
        JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => ConvertElement(p.Value)),
        _ => element.GetRawText(),
    };

    private static string? ExtractJsonObject(string text)
    {
        var start = text.IndexOf('{');
        if (start < 0) return null;
        var end = text.LastIndexOf('}');
        // Text with no brace after the first opening one, such as "}{", yields null and the reply
        // is treated as final text.
        if (end <= start) return null;
        return text.Substring(start, end - start + 1);
    }

    private static string Truncate(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // A cut string is max characters plus one ellipsis, so Truncate(text, 2200) can return 2201
        // characters.
        return text.Length <= max ? text : text.Substring(0, max) + "…";
    }
}
