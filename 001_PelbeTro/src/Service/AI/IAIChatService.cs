using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelbeTro.Service.AI;

/// <summary>AI 对话服务接口</summary>
public interface IAIChatService
{
    /// <summary>发送消息并获取完整回复（非流式）</summary>
    /// <param name="userMessage">用户消息内容</param>
    /// <param name="chatHistory">历史对话记录</param>
    /// <returns>AI 回复文本</returns>
    /// <param name="imageBase64">可选：图片（base64 data URL），随消息一起发给模型</param>
    Task<string> SendMessageAsync(string userMessage, List<ChatHistoryItem>? chatHistory = null, string? imageBase64 = null);

    /// <summary>以流式返回方式发送消息。若 <paramref name="maxTokens"/> 为 null 用 Settings 的 <c>Stream:MaxTokens</c>（见 <c>StreamMaxTokensKeys</c>）。</summary>
    /// <param name="allowReasoningFallback">
    /// 为 <c>true</c> 时，当正文 <c>content</c> 拿到 0 字符而推理链 <c>reasoning</c> 非空
    /// 就把 reasoning 作为最终结果返回（保留原有行为）；为 <c>false</c> 时严格只认正文，
    /// 只给 <paramref name="onTextReceived"/> 推 reasoning、不回落。适用于「只能要正课一行字」
    /// 的场景（如 <c>GenerateBackgroundMusicAsync</c>）——推理链里常有「非歌词部分需 … 匿名关键词」
    /// 等说明字，会实实在在地印进翻译输出。
    /// </param>
    /// <param name="enableFailover">本服务只有一个上游模型，没有备用模型可切换；参数保留给调用方的调用形式</param>
    /// <param name="temperature">非 null 时写入请求体的 temperature</param>
    /// <param name="skipGlobalPrompts">为 <c>true</c> 时不发系统提示词，只用调用方 prompt 自己的要求</param>
    Task<string> StreamSendMessageAsync(
        string userMessage,
        List<ChatHistoryItem>? chatHistory = null,
        Action<string>? onTextReceived = null,
        int? maxTokens = null,
        bool? enableThinking = null,
        bool allowReasoningFallback = true,
        string? imageBase64 = null,
        bool enableFailover = true,
        double? temperature = null,
        bool skipGlobalPrompts = false);

    /// <summary>发送消息并获取完整回复，使用 HotTopicPrompt 系统提示词</summary>
    /// <param name="userMessage">用户消息内容</param>
    /// <returns>AI 回复文本</returns>
    Task<string> SendHotTopicMessageAsync(string userMessage);

    /// <summary>图片生成视频：按该大模型接口的多模态格式，把 <paramref name="imageUrl"/> 与文本一起发给当前大模型转成文本（翻译 / 分析 / 字幕等由 prompt 决定）</summary>
    /// <param name="imageUrl">图片 URL 或 base64 data URL；网页抓取类 URL 由 <see cref="IWebImageFetch"/> 转 data URL</param>
    /// <param name="userMessage">要传给大模型的文本 prompt</param>
    /// <param name="chatHistory">可选：历史对话记录（仅作为参考上下文）</param>
    /// <returns>模型返回的文本</returns>
    Task<string> SendImageMessageAsync(string imageUrl, string userMessage, List<ChatHistoryItem>? chatHistory = null);

    /// <summary>Settings.ini 自动刷新后调用</summary>
    Task RefreshCurrentAiConfigAsync();
}
