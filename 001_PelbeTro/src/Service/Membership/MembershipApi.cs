/*
 * Fetches the signed-in user's membership status using the given access token, and maps each
 * failure to its own exception. A 401 raises UnauthorizedAccessException, other non-success codes
 * raise HttpRequestException with the status and body, and an empty or unparsable body raises
 * InvalidOperationException.
 */
using System.Net;
using PelbeTro.Models;
using PelbeTro.Service.Network;

namespace PelbeTro.Service.Membership;

public class MembershipApi : IMembershipApi
{
    private const string MembershipStatusPath = "/payment/membership/status";

    public async Task<MembershipStatusModel> GetCurrentStatusAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new ArgumentException("会员状态查询缺少登录令牌。", nameof(accessToken));

        using var request = Network.ApiClient.CreateRequest(HttpMethod.Get, MembershipStatusPath, accessToken);
        using var response = await ApiClient.Shared
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // The body is read before the status checks so that it can be quoted in the HTTP error
        // message.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // 401 is checked before the general success test so that callers can tell an expired login
        // from other failures.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("登录信息已失效，无法获取会员状态。");

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"获取会员状态失败，HTTP {(int)response.StatusCode}：{responseBody}");

        if (string.IsNullOrWhiteSpace(responseBody))
            throw new InvalidOperationException("会员状态接口返回了空数据。");

        var status = Newtonsoft.Json.JsonConvert.DeserializeObject<MembershipStatusModel>(responseBody);
        if (status == null)
            throw new InvalidOperationException("会员状态接口返回的数据格式无效。");

        return status;
    }
}
