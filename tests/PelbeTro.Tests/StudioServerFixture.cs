/*
 * The "studio" collection: one in-process stand-in for the studio's servers (stubs/StudioServer)
 * shared by every test class marked [Collection("studio")], with the program pointed at it.
 *
 * - The server runs on a free 127.0.0.1 port with its own temp folders. The program is pointed at it
 *   with Appsetting.UseServer(BaseUrl), the setting that the PELBETRO_SERVER environment variable
 *   sets at start: Appsetting.url (= BaseUrl + "/api"), Appsetting.ossUrl (= BaseUrl) and every fixed
 *   address read through Appsetting.AtServer (AI config, quota, AI-chat membership badge, Qwen TTS,
 *   time-series fetch).
 * - DataDir: uploads (videos/, covers/), tts/, exceptions.log. MusicDir: the music catalog, each
 *   subfolder a category and its audio files the tracks.
 * - RepliesDir: model replies. The AI config names the stand-in's /v1 (chat_completions); a file
 *   RepliesDir/<keyword>.txt answers every chat prompt whose last user message contains <keyword>
 *   (longest keyword wins, case-insensitive); with no match the user's message is echoed back.
 *   WriteReply(keyword, text) writes one.
 * - Start options here: UpdateVersion 9.9.9, VideoSave true, DailyQuota 10, QrExpireSeconds 120.
 *   UsingServerAsync(args, body) runs body against a second instance started with other options.
 * - Stand-in-only calls: LastSmsCodeAsync(phone), ScanQrTicketAsync(ticket, phone) over HTTP, and
 *   MarkOrderPaid(orderNo), an in-process call on the stand-in's state (no route marks an order paid).
 *   SignInAsync(phone) logs in through the program's own SMS Login and stores the login as the login
 *   view does (Preferences "UserLoginInfo", Appsetting.AccessToken, userModel, IsLogin); each call
 *   gives a fresh token, but the daily AI quota is counted per user.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using PelbeTro.Models;
using PelbeTro.Service.SendPhone;
using Xunit;

namespace PelbeTro.Tests;

[CollectionDefinition("studio")]
public class StudioCollection : ICollectionFixture<StudioServerFixture>
{
}

public sealed class StudioServerFixture : IAsyncLifetime
{
    private static readonly HttpClient Http = new();
    private WebApplication? _app;
    private readonly string _root = Path.Combine(Path.GetTempPath(), "studio-" + Guid.NewGuid().ToString("N")[..8]);

    public string BaseUrl { get; private set; } = "";
    public string DataDir => Path.Combine(_root, "data");
    public string MusicDir => Path.Combine(_root, "music");
    public string RepliesDir => Path.Combine(_root, "replies");

    public async Task InitializeAsync()
    {
        (_app, BaseUrl) = await StartAsync(
            "--DataDir", DataDir, "--MusicDir", MusicDir, "--RepliesDir", RepliesDir,
            "--UpdateVersion", "9.9.9", "--VideoSave", "true");
        Appsetting.UseServer(BaseUrl);
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>Starts a stand-in on a free 127.0.0.1 port; returns it and its base address.</summary>
    private async Task<(WebApplication App, string BaseUrl)> StartAsync(params string[] args)
    {
        var app = StudioServer.StudioServerApp.Build(["--urls", "http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, address.TrimEnd('/'));
    }

    /// <summary>Runs body with the program pointed at a second stand-in started with args, then points it back.</summary>
    public async Task UsingServerAsync(string[] args, Func<Task> body)
    {
        var dir = Path.Combine(_root, "extra-" + Guid.NewGuid().ToString("N")[..6]);
        var (app, url) = await StartAsync(["--DataDir", dir, .. args]);
        try
        {
            Appsetting.UseServer(url);
            await body();
        }
        finally
        {
            Appsetting.UseServer(BaseUrl);
            await app.DisposeAsync();
        }
    }

    public void WriteReply(string keyword, string reply) =>
        File.WriteAllText(Path.Combine(RepliesDir, keyword + ".txt"), reply);

    public async Task<string> LastSmsCodeAsync(string phone)
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync($"{BaseUrl}/standin/sms/last?phone={phone}"));
        return doc.RootElement.GetProperty("data").GetProperty("code").GetString()!;
    }

    public Task ScanQrTicketAsync(string ticket, string phone = "13800000000") =>
        PostAsync($"/standin/qrcode/scan?ticket={Uri.EscapeDataString(ticket)}&phone={phone}");

    public bool MarkOrderPaid(string orderNo) => StudioServer.StudioServerApp.MarkOrderPaid(_app!, orderNo);

    private async Task PostAsync(string path)
    {
        using var resp = await Http.PostAsync(BaseUrl + path, null);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>SMS sign-in through the program's Login; stored as LoginView.CompleteLogin stores it.</summary>
    public async Task<UserLoginInfo> SignInAsync(string phone = "13800000000")
    {
        var login = new Login();
        await login.GetLoginVerifyCode(phone);
        var result = await login.GetUserLoginInfo(phone, await LastSmsCodeAsync(phone));
        var info = JsonConvert.DeserializeObject<UserLoginInfo>(JsonConvert.SerializeObject(result.Data))!;
        Microsoft.Maui.Storage.Preferences.Set("UserLoginInfo", JsonConvert.SerializeObject(info));
        Appsetting.AccessToken = info.AccessToken ?? "";
        Appsetting.userModel = info.UserInfo;
        Appsetting.IsLogin = true;
        return info;
    }
}
