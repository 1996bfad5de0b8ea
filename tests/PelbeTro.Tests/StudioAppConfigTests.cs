using PelbeTro.Service;
using PelbeTro.Services;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>The update check and the video-save flag against the studio stand-in (started with 9.9.9, saving allowed).</summary>
[Collection("studio")]
public class StudioAppConfigTests(StudioServerFixture studio)
{
    [Fact]
    public async Task StudioUpdate_NewerVersionIsOfferedAndSameVersionIsNot()
    {
        var older = await StudioUpdateService.CheckAsync(forceCurrentVersion: "1.0.0");
        var same = await StudioUpdateService.CheckAsync(forceCurrentVersion: "9.9.9");

        Assert.True(older.Success && older.HasUpdate);
        Assert.Equal("9.9.9", older.Update.LatestVersion);
        Assert.True(same.Success);
        Assert.False(same.HasUpdate);
    }

    [Fact]
    public async Task StudioUpdate_NoVersionGivenAndUnreachableServer()
    {
        // This instance is started without UpdateVersion, so the check succeeds but has nothing to
        // offer.
        await studio.UsingServerAsync([], async () =>
        {
            var none = await StudioUpdateService.CheckAsync(forceCurrentVersion: "1.0.0");
            Assert.True(none.Success);
            Assert.False(none.HasUpdate);
        });
        await UsingUnreachableServer(async () =>
        {
            var error = await StudioUpdateService.CheckAsync(forceCurrentVersion: "1.0.0");
            Assert.False(error.Success);
            Assert.False(string.IsNullOrEmpty(error.Error));
        });
    }

    [Fact]
    public async Task VideoSave_FollowsServerFlagAndRefusesWhenUnreachable()
    {
        Assert.True(await DesktopVideoSaveService.IsVideoSaveAllowedAsync());
        await studio.UsingServerAsync(["--VideoSave", "false"], async () =>
            Assert.False(await DesktopVideoSaveService.IsVideoSaveAllowedAsync()));
        await UsingUnreachableServer(async () =>
            Assert.False(await DesktopVideoSaveService.IsVideoSaveAllowedAsync()));
    }

    /// <summary>Points the studio API at a closed local port for the body, then back.</summary>
    private async Task UsingUnreachableServer(Func<Task> body)
    {
        // Port 0 lets the OS pick a free port. Stopping the listener at once leaves that port
        // closed, so requests to it are refused instead of answered.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // UseServer moves every studio address at once, and the finally block restores the
        // fixture's address even if an assertion in the body throws.
        Appsetting.UseServer($"http://127.0.0.1:{port}");
        try { await body(); }
        finally { Appsetting.UseServer(studio.BaseUrl); }
    }
}
