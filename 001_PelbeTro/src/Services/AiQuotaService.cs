/*
 * Talks to the payment backend's quota endpoints for the signed-in user: a GET that reads the
 * remaining AI calls and a POST that consumes one. Both read the access token from the
 * UserLoginInfo preference and send it as the Authorization header through one shared HttpClient
 * with a 15-second timeout. Both unpack a code/msg/data envelope into AiQuotaResult through
 * BuildResult. Failures are swallowed: the read returns null and the consume returns
 * AiQuotaResult.Unavailable, so callers can tell "no answer" from real counts.
 */
using System.Net.Http.Headers;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using PelbeTro;
using PelbeTro.Models;
using PelbeTro.Service.Security;

namespace PelbeTro.Services
{
    /// <summary>
    /// Immutable quota snapshot. HasCounts is true only when the backend supplied data, so callers
    /// check it before trusting the two counts.
    /// </summary>
    public readonly struct AiQuotaResult
    {
        public bool Success { get; init; }
        public int TotalQuota { get; init; }
        public int RemainingCount { get; init; }
        public bool HasCounts { get; init; }

        /// <summary>
        /// Failure value with HasCounts false and both counts left at zero.
        /// </summary>
        public static AiQuotaResult Unavailable => new() { Success = false, HasCounts = false };
    }

    /// <summary>
    /// 查询 / 消耗当前登录用户的 AI 每日调用额度。
    /// 端点：GET  /api/payment/user/quota/remaining
    ///       POST /api/payment/user/quota/consume
    /// </summary>
    public static class AiQuotaService
    {
        /// <summary>
        /// Both URLs are recomputed through Appsetting.AtServer on every access rather than stored.
        /// </summary>
        public static string QuotaRemainingUrl => Appsetting.AtServer("https://api.payment.example/api/payment/user/quota/remaining");
        public static string QuotaConsumeUrl => Appsetting.AtServer("https://api.payment.example/api/payment/user/quota/consume");

        /// <summary>
        /// One static client is reused by both methods. Headers are set on each request message, so
        /// the client itself holds no per-user state.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

        private sealed class QuotaApiResponse
        {
            [JsonProperty("code")] public int Code { get; set; }
            [JsonProperty("msg")] public string? Message { get; set; }
            [JsonProperty("data")] public QuotaData? Data { get; set; }
        }

        private sealed class QuotaData
        {
            [JsonProperty("totalQuota")] public int TotalQuota { get; set; }
            [JsonProperty("remainingCount")] public int RemainingCount { get; set; }
            /// <summary>
            /// Defaults to true, so a consume response that omits success is treated as successful.
            /// </summary>
            [JsonProperty("success")] public bool Success { get; set; } = true;
        }

        /// <summary>查询剩余额度（只读，不扣减）。拿不到时返回 null。</summary>
        public static async Task<AiQuotaResult?> TryGetRemainingAsync()
        {
            try
            {
                // Sits inside the try, so any exception from this check becomes a null result.
                SecurityModeGate.EnsureNetworkAllowed();
                var token = GetAccessToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    return null;
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, QuotaRemainingUrl);
                request.Headers.Accept.ParseAdd("application/json");
                // The trimmed token is sent as the whole header value with no scheme prefix.
                // TryAddWithoutValidation accepts such a value without parsing it.
                request.Headers.TryAddWithoutValidation("Authorization", token.Trim());

                using var response = await _http.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(content))
                {
                    return null;
                }

                var result = JsonConvert.DeserializeObject<QuotaApiResponse>(content);
                // Requires the envelope code to be 200 in addition to an HTTP success status. Any
                // other code, or missing data, yields null.
                if (result is not { Code: 200, Data: not null })
                {
                    return null;
                }

                // A successful read is always reported with Success true. Only the consume path
                // takes success from the payload.
                return BuildResult(result.Data, success: true);
            }
            catch
            {
                return null; // 额度服务不可用时不拦截
            }
        }

        /// <summary>消耗一次额度；返回消耗后的剩余额度信息。仅在 AI 调用成功后调用。</summary>
        public static async Task<AiQuotaResult> TryConsumeAsync()
        {
            try
            {
                SecurityModeGate.EnsureNetworkAllowed();
                var token = GetAccessToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    return AiQuotaResult.Unavailable;
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, QuotaConsumeUrl);
                request.Headers.Accept.ParseAdd("application/json");
                request.Headers.TryAddWithoutValidation("Authorization", token.Trim());

                using var response = await _http.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(content))
                {
                    return AiQuotaResult.Unavailable;
                }

                var result = JsonConvert.DeserializeObject<QuotaApiResponse>(content);
                // Unlike the read, this path does not check the envelope code. Any response with a
                // data object becomes a result.
                if (result?.Data is null)
                {
                    return AiQuotaResult.Unavailable;
                }

                // Success comes from the payload's success flag, which is true when the field is
                // absent.
                return BuildResult(result.Data, result.Data.Success);
            }
            catch
            {
                return AiQuotaResult.Unavailable;
            }
        }

        /// <summary>
        /// Fills in a missing total from the remaining count. For example, total 0 with 3 remaining
        /// becomes 3/3, while total 0 with 0 remaining stays 0/0. HasCounts is always true here.
        /// </summary>
        private static AiQuotaResult BuildResult(QuotaData data, bool success)
        {
            var total = data.TotalQuota;
            var remain = data.RemainingCount;

            // 后端未下发总额度（0 或负数）时，用剩余次数做总额度兜底，避免 UI 出现 1/0
            if (total <= 0 && remain > 0)
            {
                total = remain;
            }

            return new AiQuotaResult
            {
                Success = success,
                TotalQuota = total,
                RemainingCount = remain,
                HasCounts = true
            };
        }

        /// <summary>
        /// Reads only the persisted login JSON, unlike AiQuotaGate.ResolveToken, which checks the
        /// in-memory token first. Missing or malformed JSON gives null.
        /// </summary>
        private static string? GetAccessToken()
        {
            try
            {
                var loginJson = Preferences.Get("UserLoginInfo", null);
                if (string.IsNullOrWhiteSpace(loginJson))
                {
                    return null;
                }

                var loginInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<UserLoginInfo>(loginJson);
                return loginInfo?.AccessToken;
            }
            catch
            {
                return null;
            }
        }
    }
}
