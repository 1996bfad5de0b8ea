/*
 * Holds progress and outcome records for an AI-driven yearly data fetch, plus a static bridge that
 * runs one fetch. FetchAsync wraps the chat service's streaming send as the agent's model call,
 * copies the task's settings into an AgentFetchRequest, and returns the agent's result unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorriTro.DataAgent;
using DorriTro.DataAgent.Models;
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.AI;

namespace PelbeTro.Service.TimeSeries;

public sealed class AiFetchProgress
{
    public int BatchFirstYear { get; init; }
    public int BatchLastYear { get; init; }
    public AiFetchTask Task { get; init; } = new();
    public string Message { get; init; } = string.Empty;
}

public sealed class AiFetchOutcome
{
    public TimeSeriesDataset? Dataset { get; init; }
    public bool Completed { get; init; }
    public bool Cancelled { get; init; }
    public AiFetchTask Task { get; init; } = new();
    public string Error { get; init; } = string.Empty;
}

public static class AgentDataFetchBridge
{
    public static async Task<AgentFetchResult> FetchAsync(
        AiFetchTask task,
        IReadOnlyList<string> roster,
        IAIChatService chatService,
        Action<string>? report,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(chatService);
        // The token is checked only before each model call and is not passed into the chat call
        // itself.
        var agent = new DataFetchAgent(async (prompt, maxTokens, ct) =>
        {
            ct.ThrowIfCancellationRequested();
            return await chatService.StreamSendMessageAsync(prompt, null, null, maxTokens, false, false).ConfigureAwait(false);
        }, report);

        // A null topic, unit or roster becomes an empty value, and strict mode is the inverse of
        // IsCasual. The credibility target and the round and tool-call limits are fixed here and
        // are not read from the task.
        var request = new AgentFetchRequest
        {
            Topic = task.Topic ?? string.Empty,
            Unit = task.Unit ?? string.Empty,
            Roster = roster ?? Array.Empty<string>(),
            StartYear = task.StartYear,
            EndYear = task.EndYear,
            TopN = task.TopN,
            IsStrict = !task.IsCasual,
            TargetCredibility = TimeSeriesGapFiller.TargetCredibility,
            MaxRounds = 3,
            MaxToolCallsPerRound = 20,
        };

        return await agent.FetchAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
