using Newtonsoft.Json;
using PelbeTro.Models;
using PelbeTro.Service.Login;
using PelbeTro.Service.SendPhone;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>SMS and QR sign-in against the studio stand-in.</summary>
[Collection("studio")]
public class StudioLoginTests(StudioServerFixture studio)
{
    [Fact]
    public async Task SmsLogin_SentCodeLogsInWithUserAndToken()
    {
        var login = new Login();
        var sent = JsonConvert.DeserializeObject<RequestModel>(await login.GetLoginVerifyCode("13900000001"))!;
        Assert.Equal(200, sent.Code);

        var result = await login.GetUserLoginInfo("13900000001", await studio.LastSmsCodeAsync("13900000001"));

        Assert.Equal(200, result.Code);
        // Data arrives untyped, so it is round-tripped through JSON to read it as UserLoginInfo.
        var info = JsonConvert.DeserializeObject<UserLoginInfo>(JsonConvert.SerializeObject(result.Data))!;
        Assert.False(string.IsNullOrWhiteSpace(info.AccessToken));
        Assert.Equal("13900000001", info.UserInfo!.Phone);
    }

    [Fact]
    public async Task SmsLogin_WrongCodeIsRefused()
    {
        var login = new Login();
        await login.GetLoginVerifyCode("13900000002");
        var code = await studio.LastSmsCodeAsync("13900000002");
        // Picks a code that surely differs from the sent one: 111111 if the sent code is 000000,
        // else 000000.
        var wrong = code == "000000" ? "111111" : "000000";

        var result = await login.GetUserLoginInfo("13900000002", wrong);

        Assert.NotEqual(200, result.Code);
        Assert.Null(result.Data);
    }

    [Fact]
    public async Task QrLogin_WaitsThenLogsInAfterScan()
    {
        var qr = new QrLoginService();
        var session = (await qr.CreateAsync("PelbeTro 测试"))!;
        Assert.Equal(0, (await qr.GetStatusAsync(session))!.Status);

        // The scan binds the ticket to this phone, and the next status poll returns that user's
        // login.
        await studio.ScanQrTicketAsync(session.Ticket, "13900000003");
        var status = (await qr.GetStatusAsync(session))!;

        Assert.Equal(2, status.Status);
        Assert.Equal("13900000003", status.Login!.UserInfo!.Phone);
        Assert.False(string.IsNullOrWhiteSpace(status.Login.AccessToken));
    }

    [Fact]
    public async Task QrLogin_ExpiredTicketReportsMinusOne() =>
        await studio.UsingServerAsync(["--QrExpireSeconds", "0"], async () =>
        {
            var qr = new QrLoginService();
            var session = (await qr.CreateAsync("PelbeTro 测试"))!;
            // The short wait puts the status query past the ticket's zero-second lifetime.
            await Task.Delay(50);

            var status = (await qr.GetStatusAsync(session))!;

            Assert.Equal(-1, status.Status);
            Assert.Contains("失效", status.Error);
        });
}
