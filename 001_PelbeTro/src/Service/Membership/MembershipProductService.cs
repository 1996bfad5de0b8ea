/*
 * Lists membership product categories, the products in one category, and a single product's
 * details. All three calls go through GetAsync, which sends an authenticated GET and returns the
 * deserialized value. It raises MembershipApiException, carrying the HTTP status, for a
 * non-success response, an empty body, a null result or malformed JSON. GetListAsync wraps it for
 * the list endpoints.
 */
using Newtonsoft.Json;
using PelbeTro.Models;

namespace PelbeTro.Service.Membership;

public class MembershipProductService : IMembershipProductService
{
    private const string BasePath = "/payment/product";

    public Task<IReadOnlyList<MembershipCategory>> GetCategoriesAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
        => GetListAsync<MembershipCategory>($"{BasePath}/categories", accessToken, cancellationToken);

    public Task<IReadOnlyList<MembershipProduct>> GetProductsAsync(
        long categoryId,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var url = $"{BasePath}/list?categoryId={categoryId}";
        return GetListAsync<MembershipProduct>(url, accessToken, cancellationToken);
    }

    public Task<MembershipProduct?> GetProductDetailAsync(
        long productId,
        string accessToken,
        CancellationToken cancellationToken = default)
        => GetAsync<MembershipProduct>($"{BasePath}/detail/{productId}", accessToken, cancellationToken);

    private async Task<IReadOnlyList<T>> GetListAsync<T>(
        string url,
        string accessToken,
        CancellationToken cancellationToken)
    {
        var result = await GetAsync<List<T>>(url, accessToken, cancellationToken);
        return result ?? new List<T>();
    }

    private async Task<T?> GetAsync<T>(
        string url,
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var request = Network.ApiClient.CreateRequest(HttpMethod.Get, url, accessToken);
        using var response = await Network.ApiClient.Shared
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // The message comes from GetErrorMessage, which prefers the server's own text.
            throw new MembershipApiException(GetErrorMessage(body, (int)response.StatusCode), (int)response.StatusCode);
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            throw new MembershipApiException("服务器返回了空数据。", (int)response.StatusCode);
        }

        try
        {
            var data = JsonConvert.DeserializeObject<T>(body);

            // 解析结果为空视为异常
            if (data == null)
            {
                // This is not a JsonException, so it passes the catch below unchanged. Example: a
                // body of "null" deserializes to null and ends up here.
                throw new MembershipApiException("服务器返回的数据格式无效。", (int)response.StatusCode);
            }

            return data;
        }
        catch (JsonException ex)
        {
            // Malformed JSON is rethrown with the status code, and the parser error is kept as the
            // inner exception.
            throw new MembershipApiException("无法解析会员套餐数据。", (int)response.StatusCode, ex);
        }
    }

    /// <summary>
    /// Uses the body's Message field when the body parses and that field is non-empty. Otherwise,
    /// including for non-JSON bodies, it falls back to a fixed text per status: 404 gives the
    /// not-found text, and 500 gives the generic text with "HTTP 500".
    /// </summary>
    private static string GetErrorMessage(string? responseBody, int statusCode)
    {
        if (!string.IsNullOrWhiteSpace(responseBody))
        {
            try
            {
                var apiError = JsonConvert.DeserializeObject<MembershipApiError>(responseBody);
                if (!string.IsNullOrWhiteSpace(apiError?.Message))
                {
                    return apiError.Message;
                }
            }
            catch (JsonException)
            {
            }
        }

        return statusCode switch
        {
            401 => "登录状态已失效，请重新登录。",
            403 => "当前账号无权访问会员套餐。",
            404 => "未找到对应的会员套餐。",
            _ => $"会员服务请求失败，HTTP {statusCode}。"
        };
    }
}

/// <summary>
/// Carries the HTTP status beside the message; for an empty or unparsable body this is the status
/// of a successful response.
/// </summary>
public class MembershipApiException : Exception
{
    public MembershipApiException(string message, int statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    public MembershipApiException(string message, int statusCode, Exception innerException)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
