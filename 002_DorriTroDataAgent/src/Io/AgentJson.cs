/*
 * Shared JSON settings of the agent: AgentJson writes tool replies and call arguments for the
 * prompt (Chinese left unescaped, camelCase names) and is the loose reader for model output
 * (any case, numbers given as strings, trailing commas, comments). AgentJsonContext is the
 * source-generated strict reader for the record shapes that submit_records accepts.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorriTro.DataAgent.Models;

namespace DorriTro.DataAgent.Io;

public static class AgentJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}

/// <summary>提交记录的严格解析（源生成）；失败时由调用方退回 <see cref="AgentJson.Options"/> 宽松解析。</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(AgentDataRecord[]))]
[JsonSerializable(typeof(AgentRecordSubmission))]
[JsonSerializable(typeof(AgentDataRecord))]
internal sealed partial class AgentJsonContext : JsonSerializerContext
{
}
