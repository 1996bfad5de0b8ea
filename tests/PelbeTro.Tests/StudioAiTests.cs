using PelbeTro.Service.AI;
using PelbeTro.Service.Audio;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>The AI config, the model and Qwen TTS against the studio stand-in.</summary>
[Collection("studio")]
public class StudioAiTests(StudioServerFixture studio)
{
    [Fact]
    public async Task AIChatService_FetchesConfigAndAnswersFromReplyFileElseEchoes()
    {
        studio.WriteReply("长江流域", "长江流域的人口约 4.6 亿。");
        var chat = new AIChatService();

        var (apiKey, apiUrl) = await AIChatService.GetRuntimeAiCredentialsAsync();
        var answered = await chat.SendMessageAsync("请介绍长江流域的人口");
        var echoed = await chat.SendMessageAsync("没有匹配的问题 42");

        Assert.StartsWith(studio.BaseUrl, apiUrl);
        Assert.False(string.IsNullOrEmpty(apiKey));
        Assert.Equal("长江流域的人口约 4.6 亿。", answered);
        Assert.Equal("没有匹配的问题 42", echoed);
    }

    [Fact]
    public async Task QwenTts_WritesSpokenWav()
    {
        var output = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ai_voice.wav");
        var log = new List<string>();

        var path = await QwenTtsService.Instance.SynthesizeToWavAsync("Population grew by two percent.", "Cherry", output, log.Add);

        // Any failure message carries the service's log lines, so a failed synthesis shows why.
        Assert.True(path == output, string.Join("\n", log));
        var bytes = File.ReadAllBytes(output);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.True(bytes.Length > 1000);
    }
}
