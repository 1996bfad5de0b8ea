/*
 * Runs a QR sign-in. CreateAsync makes a random verifier and sends only its SHA-256 challenge with
 * the client name. It returns a session holding the server's ticket and QR content together with
 * the verifier. The caller then polls GetStatusAsync with that session, which sends the verifier
 * alongside the ticket so the server can match it against the challenge. Transport and format
 * failures come back as null, while a server-side rejection becomes a status of -1 with a readable
 * error.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PelbeTro.Models;
using PelbeTro.Service.Network;

namespace PelbeTro.Service.Login;

/// <summary>
/// 扫码登录：复用 <see cref="ApiClient"/> 的网络配置。
/// </summary>
public class QrLoginService
{
    public sealed class QrSession
    {
        public string Ticket { get; init; } = "";
        public string QrContent { get; init; } = "";
        public int ExpireSeconds { get; init; }
        /// <summary>
        /// Stays on this side at creation and is sent to the server only with status polls.
        /// </summary>
        public string Verifier { get; init; } = "";
    }

    public sealed class QrStatus
    {
        public int Status { get; set; }
        public string ClientName { get; set; } = "";
        public int ExpireSeconds { get; set; }
        public string? Error { get; set; }
        public UserLoginInfo? Login { get; set; }
    }

    private sealed class ApiEnvelope<T>
    {
        public int Code { get; set; }
        public string? Msg { get; set; }
        public T? Data { get; set; }
    }

    private sealed class CreateData
    {
        public string Ticket { get; set; } = "";
        public string QrContent { get; set; } = "";
        public int ExpireSeconds { get; set; }
    }

    /// <summary>创建二维码登录单（返回 null 表示失败）。</summary>
    public async Task<QrSession?> CreateAsync(string clientName, CancellationToken cancellationToken = default)
    {
        // PKCE：本地生成随机串，只把哈希发给启动端。
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The challenge hashes the verifier's encoded text, not the raw 32 bytes, so the server
        // must hash the same string.
        var challenge = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));

        using var request = ApiClient.CreateRequest(HttpMethod.Post, "/auth/qrcode/create");
        request.Content = new StringContent(
            JsonConvert.SerializeObject(new { challenge, clientName }),
            Encoding.UTF8,
            "application/json");

        using var response = await ApiClient.Shared.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body))
            return null;

        var envelope = JsonConvert.DeserializeObject<ApiEnvelope<CreateData>>(body);
        // A missing ticket or QR content counts as failure, since the session cannot be shown or
        // polled without them.
        if (envelope?.Code != 200 || envelope.Data == null
            || string.IsNullOrWhiteSpace(envelope.Data.Ticket)
            || string.IsNullOrWhiteSpace(envelope.Data.QrContent))
            return null;

        return new QrSession
        {
            Ticket = envelope.Data.Ticket,
            QrContent = envelope.Data.QrContent,
            ExpireSeconds = envelope.Data.ExpireSeconds > 0 ? envelope.Data.ExpireSeconds : 300,
            Verifier = verifier
        };
    }

    /// <summary>查询登录状态（凭证放 query，与启动端一致）。</summary>
    public async Task<QrStatus?> GetStatusAsync(QrSession session, CancellationToken cancellationToken = default)
    {
        // The millisecond timestamp differs on every poll, so no cache can return an earlier
        // status.
        var url = "/auth/qrcode/status?ticket=" + Uri.EscapeDataString(session.Ticket)
            + "&verifier=" + Uri.EscapeDataString(session.Verifier)
            + "&_t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();  // 反缓存

        using var request = ApiClient.CreateRequest(HttpMethod.Get, url);
        ApiEnvelope<QrStatus>? envelope;
        try
        {
            using var response = await ApiClient.Shared.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body))
                return null;

            envelope = JsonConvert.DeserializeObject<ApiEnvelope<QrStatus>>(body);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException
            || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return null;
        }
        if (envelope == null)
            return null;

        // 失效/错误用非成功码，Msg 就是界面可读的原因
        if (envelope.Code != 200)
        {
            // Status -1 is produced here, not by the server, so callers handle expiry and errors
            // through the single Status value.
            return new QrStatus
            {
                Status = -1,
                Error = string.IsNullOrWhiteSpace(envelope.Msg) ? "登录码已失效，请刷新二维码" : envelope.Msg
            };
        }

        // A success code with no data is treated the same as a transport failure.
        if (envelope.Data == null)
            return null;

        return new QrStatus
        {
            Status = envelope.Data.Status,
            ClientName = envelope.Data.ClientName,
            ExpireSeconds = envelope.Data.ExpireSeconds,
            Login = envelope.Data.Login
        };
    }

    /// <summary>
    /// Converts to unpadded base64url: '+' and '/' become '-' and '_', and trailing '=' is removed,
    /// so 32 bytes become 43 characters.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
