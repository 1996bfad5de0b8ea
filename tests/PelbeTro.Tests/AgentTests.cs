/*
 * Runs AgentRunner end to end on a single instruction. The studio fixture answers the planning
 * prompt with a race spec, and fetch replies supply data for 2018–2020. The job must then finish
 * Done, with an mp4, a finished publish step and its state saved as job.json. The global render
 * speed is changed only for the run and restored in finally, so later tests see the original
 * value.
 */
using Newtonsoft.Json.Linq;
using PelbeTro.Core.Agent;
using PelbeTro.Service.AI;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>An agent task from one sentence to a rendered, published video, against the studio stand-in.</summary>
[Collection("studio")]
public class AgentTests(StudioServerFixture studio)
{
    [Fact]
    public async Task RunAsync_PlansFetchesRendersAndPublishes()
    {
        const string instruction = "帮我做一期2018到2020年测试矿产产量排行的跳动榜单";
        studio.WriteReply(instruction, "{\"topic\":\"代理测试矿产\",\"chartType\":\"race\",\"startYear\":2018,\"endYear\":2020,\"unit\":\"万吨\"," +
                                       "\"source\":\"测试矿业年鉴\",\"title\":\"没想到三年里甲矿一直第一\",\"classifyId\":12,\"classifyTitle\":\"贸易\",\"topN\":5}");
        TimeSeriesFetchTests.WriteFetchReplies(studio, "代理测试矿产", 2018, 2020);
        await studio.SignInAsync();
        CreatVideoKit.SmallVideo(10);
        // The previous value is kept so that finally can restore it even if RunAsync throws.
        int msPerYear = Appsetting.RaceMsPerYear;
        Appsetting.RaceMsPerYear = 1000;   // 3 年 → 最短 10 秒
        var job = new AgentJob { Instruction = instruction };

        try
        {
            await new AgentRunner(new AIChatService(), null!).RunAsync(job, CancellationToken.None);
        }
        finally
        {
            Appsetting.RaceMsPerYear = msPerYear;
        }

        // Error and every step log are joined into the failure message, so a failed run shows
        // where it stopped.
        Assert.True(job.Status == AgentJobStatus.Done, job.Error + "\n" + string.Join("\n", job.Logs));
        Assert.Equal(("代理测试矿产", "race"), (job.Spec!.Topic, job.Spec.ChartType));
        Assert.True(File.Exists(job.OutputPath));
        Assert.Equal(".mp4", Path.GetExtension(job.OutputPath));
        Assert.Equal(AgentStepState.Done, job.FindStep("publish")!.State);
        Assert.StartsWith("已发布到糯包谷", job.PublishMessage);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(studio.DataDir, "videos")));

        // job.json lies in the job's own directory and stores Status as the enum's integer, so it
        // is compared with the cast value.
        var saved = JObject.Parse(File.ReadAllText(Path.Combine(AgentJobStore.DirectoryOf(job.Id), "job.json")));
        Assert.Equal((int)AgentJobStatus.Done, saved["Status"]!.Value<int>());
        Assert.Equal(job.OutputPath, saved["OutputPath"]!.ToString());
        File.Delete(job.OutputPath);
    }
}
