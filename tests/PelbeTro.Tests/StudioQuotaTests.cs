/*
 * Signs in and reads the remaining daily AI count, then checks and consumes once per remaining
 * call until none are left. After that both the gate and a direct consume refuse. Signing in again
 * gives a new token, but the count stays at zero because the quota is kept per user.
 */
using PelbeTro.Services;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>The daily AI quota gate against the studio stand-in (default 10 calls per user per day).</summary>
[Collection("studio")]
public class StudioQuotaTests(StudioServerFixture studio)
{
    [Fact]
    public async Task AiQuotaGate_AllowsWhileCountsRemainAndRefusesAtZero()
    {
        await studio.SignInAsync("13900000030");
        var start = (await AiQuotaService.TryGetRemainingAsync())!.Value;
        Assert.True(start.RemainingCount > 0);

        for (int i = 0; i < start.RemainingCount; i++)
        {
            Assert.True(await AiQuotaGate.EnsureCanUseAsync());
            await AiQuotaGate.ConsumeAsync();
        }

        Assert.Equal(0, (await AiQuotaService.TryGetRemainingAsync())!.Value.RemainingCount);
        Assert.False(await AiQuotaGate.EnsureCanUseAsync());
        Assert.False((await AiQuotaService.TryConsumeAsync()).Success);

        await studio.SignInAsync("13900000030");
        Assert.Equal(0, (await AiQuotaService.TryGetRemainingAsync())!.Value.RemainingCount);
    }
}
