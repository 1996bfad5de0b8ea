/*
 * Checks how PromptToolChatClient gives tool calling to a model that only exchanges text. The
 * model delegate receives one prompt that lists the tools and the messages, and its JSON reply
 * becomes a FunctionCallContent, plain text, or a refusal message.
 */
using DorriTro.DataAgent.AgentChat;
using Microsoft.Extensions.AI;
using Xunit;

namespace PelbeTro.Tests;

public class DataAgentPromptToolTests
{
    private static readonly ChatOptions Options = new()
    {
        Tools = [AIFunctionFactory.Create((string query) => query, "search_web", "搜索公开网页")]
    };

    /// <summary>
    /// Each client wraps a delegate that records every prompt it gets and always answers with the
    /// fixed reply.
    /// </summary>
    private static PromptToolChatClient Client(string reply, List<string>? prompts = null, int maxToolCalls = 24)
        => new((prompt, _, _) => { prompts?.Add(prompt); return Task.FromResult(reply); }, maxToolCalls);

    [Fact]
    public async Task GetResponseAsync_TurnsAToolReplyIntoAFunctionCall()
    {
        var prompts = new List<string>();
        // Text before the JSON object is tolerated. The call gets the id call_1 and takes its
        // query from the arguments object.
        var client = Client("好的：{\"tool\":\"search_web\",\"arguments\":{\"query\":\"全国粮食产量 2020\"}}", prompts);

        var response = await client.GetResponseAsync([new ChatMessage(ChatRole.User, "找数据")], Options);

        var call = Assert.IsType<FunctionCallContent>(Assert.Single(response.Messages.Single().Contents));
        Assert.Equal(("search_web", "call_1"), (call.Name, call.CallId));
        Assert.Equal("全国粮食产量 2020", call.Arguments!["query"]);
        // The prompt lists each tool as a dash line of name and description, and it tags user
        // messages with a bracketed role.
        Assert.Contains("- search_web：搜索公开网页", prompts.Single());
        Assert.Contains("[用户] 找数据", prompts.Single());
    }

    [Fact]
    public async Task GetResponseAsync_TurnsAFinalReplyIntoText()
    {
        var response = await Client("{\"final\":\"已补齐 2020 年数据\"}").GetResponseAsync([new ChatMessage(ChatRole.User, "x")], Options);

        Assert.Equal("已补齐 2020 年数据", response.Text);
        Assert.DoesNotContain(response.Messages.SelectMany(m => m.Contents), c => c is FunctionCallContent);
    }

    [Fact]
    public async Task GetResponseAsync_RefusesUnknownToolsAndCallsBeyondTheLimit()
    {
        var unknown = await Client("{\"tool\":\"delete_all\"}").GetResponseAsync([new ChatMessage(ChatRole.User, "x")], Options);
        Assert.Equal("模型请求了不存在的工具：delete_all", unknown.Text);

        var client = Client("{\"tool\":\"search_web\",\"arguments\":{\"query\":\"q\"}}", maxToolCalls: 1);
        // The tool-call count carries over between calls on the same client. With a limit of 1,
        // the second call returns the limit message instead of a call.
        await client.GetResponseAsync([new ChatMessage(ChatRole.User, "x")], Options);
        var second = await client.GetResponseAsync([new ChatMessage(ChatRole.User, "x")], Options);
        Assert.Equal("已达到本轮工具调用上限（1 次）。请基于已有结果输出 final。", second.Text);
    }
}
