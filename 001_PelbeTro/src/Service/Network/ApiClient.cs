/*
 * Provides one lazily created HttpClient and a set of JSON helpers that all build their requests
 * through CreateRequest. This means the safe-mode check, URL joining and token header apply
 * everywhere. The GET, POST, PUT and DELETE helpers run inside ExecuteWithRetryAsync, which
 * repeats an attempt with doubling delays when IsTransient accepts the exception. SendRawAsync
 * makes only one attempt. Response bodies are deserialized with Newtonsoft.Json whatever the
 * status code.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace PelbeTro.Service.Network;

/// <summary>
/// 全局 HttpClient 集中管理，避免 socket 耗尽。
/// 包含连接池、GZip 解压、重试、Cancellation 支持。
/// </summary>
public static class ApiClient
{
	/// <summary>
	/// Lazy&lt;T&gt; in its default mode builds the client once, even under concurrent first
	/// access, and every helper shares that client and its connection pool.
	/// </summary>
	private static readonly Lazy<HttpClient> _lazyClient = new(() => CreateConfiguredHttpClient());

	public static HttpClient Shared => _lazyClient.Value;

	private static HttpClient CreateConfiguredHttpClient()
	{
		var handler = new SocketsHttpHandler
		{
			PooledConnectionLifetime = TimeSpan.FromMinutes(15),
			PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
			MaxConnectionsPerServer = 32,
			AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
			EnableMultipleHttp2Connections = true,
			SslOptions = new System.Net.Security.SslClientAuthenticationOptions
			{
				EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
			},
		};

		// The 30 second timeout covers each attempt separately, not the whole retry sequence.
		var client = new HttpClient(handler)
		{
			Timeout = TimeSpan.FromSeconds(30),
		};

		client.DefaultRequestHeaders.Accept.Clear();
		client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
		client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));
		client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("br"));

		return client;
	}

	/// <summary>
	/// Example: with Appsetting.url ending in '/api/' and the path '/v1/x', the slashes are trimmed
	/// and the parts join as '…/api/v1/x'. Absolute http or https URLs pass unchanged, and a blank
	/// path yields the base URL itself.
	/// </summary>
	public static string BuildUrl(string pathOrUrl)
	{
		if (string.IsNullOrWhiteSpace(pathOrUrl))
			return Appsetting.url;

		if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
			|| pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			return pathOrUrl;

		var root = Appsetting.url.TrimEnd('/');
		var path = pathOrUrl.TrimStart('/');
		return $"{root}/{path}";
	}

	// 统一创建 HttpRequestMessage：将可选 token 设置为请求级 Authorization header
	public static HttpRequestMessage CreateRequest(HttpMethod method, string url, string? token = null)
	{
		// 安全模式闸门：所有 Web 访问（GetJson/PostJson/Put/Delete/SendRaw）都经此方法发出，
		// 开启安全模式时在此拒发，一次性拦截全部请求，新增接口天然生效。
		Security.SecurityModeGate.EnsureNetworkAllowed();

		var req = new HttpRequestMessage(method, BuildUrl(url));

		if (!string.IsNullOrWhiteSpace(token))
		{
			// 有些旧代码会存储完整的 "Bearer xxx"，这里兼容两种形式
			var tokenValue = token.Trim();
			// Example: 'Bearer abc' and 'abc' both end up as the header value 'abc'.
			// TryAddWithoutValidation skips format checks, so the value is sent as given.
			if (tokenValue.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
				tokenValue = tokenValue.Substring("Bearer ".Length).Trim();

			req.Headers.TryAddWithoutValidation("Authorization", tokenValue);
		}

		// 为每个请求至少设置 Accept 标记，确保服务端返回 JSON
		req.Headers.Accept.Clear();
		req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

		return req;
	}

	public static async Task<T?> GetJsonAsync<T>(string pathOrUrl, string? token = null, int maxRetries = 1, CancellationToken cancellationToken = default)
	{
		return await ExecuteWithRetryAsync(async ct =>
		{
			using var req = CreateRequest(HttpMethod.Get, pathOrUrl, token);
			// Status codes are not checked. Any body, including one from an error response, is
			// deserialized as T, and an empty or whitespace body returns default.
			using var response = await Shared.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
				.ConfigureAwait(false);
			var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

			if (string.IsNullOrWhiteSpace(json))
				return default;

			return JsonConvert.DeserializeObject<T>(json);
		}, maxRetries, cancellationToken);
	}

	public static async Task<TResponse?> PostJsonAsync<TResponse>(string pathOrUrl, object? payload = null, string? token = null, int maxRetries = 1, CancellationToken cancellationToken = default)
	{
		return await ExecuteWithRetryAsync(async ct =>
		{
			using var req = CreateRequest(HttpMethod.Post, pathOrUrl, token);
			if (payload != null)
			{
				// A string payload is sent verbatim as already-serialized JSON. Any other object
				// is serialized first. PUT follows the same rule.
				var json = payload is string text ? text : JsonConvert.SerializeObject(payload);
				req.Content = new StringContent(json, Encoding.UTF8, "application/json");
			}

			using var response = await Shared.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
				.ConfigureAwait(false);
			var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

			if (string.IsNullOrWhiteSpace(raw))
				return default;

			return JsonConvert.DeserializeObject<TResponse>(raw);
		}, maxRetries, cancellationToken);
	}

	/// <summary>
	/// 发送 PUT 请求，支持可选 Bearer token（自动去除前缀）
	/// </summary>
	public static async Task<TResponse?> PutJsonAsync<TResponse>(string pathOrUrl, object? payload = null, string? token = null, int maxRetries = 1, CancellationToken cancellationToken = default)
	{
		return await ExecuteWithRetryAsync(async ct =>
		{
			using var req = CreateRequest(HttpMethod.Put, pathOrUrl, token);
			if (payload != null)
			{
				var json = payload is string text ? text : JsonConvert.SerializeObject(payload);
				req.Content = new StringContent(json, Encoding.UTF8, "application/json");
			}

			using var response = await Shared.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
				.ConfigureAwait(false);
			var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

			if (string.IsNullOrWhiteSpace(raw))
				return default;

			return JsonConvert.DeserializeObject<TResponse>(raw);
		}, maxRetries, cancellationToken);
	}

	/// <summary>
	/// 发送 DELETE 请求
	/// </summary>
	public static async Task<TResponse?> DeleteJsonAsync<TResponse>(string pathOrUrl, string? token = null, int maxRetries = 1, CancellationToken cancellationToken = default)
	{
		return await ExecuteWithRetryAsync(async ct =>
		{
			using var req = CreateRequest(HttpMethod.Delete, pathOrUrl, token);

			using var response = await Shared.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
				.ConfigureAwait(false);
			var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

			if (string.IsNullOrWhiteSpace(raw))
				return default;

			return JsonConvert.DeserializeObject<TResponse>(raw);
		}, maxRetries, cancellationToken);
	}

	/// <summary>
	/// 自定义请求时返回原始字符串，方便上层自己 Deserialize
	/// </summary>
	public static async Task<string> SendRawAsync(HttpMethod method, string pathOrUrl, HttpContent? content = null, string? token = null, CancellationToken cancellationToken = default)
	{
		// This method does not retry. The caller's content is attached to the request and disposed
		// along with it.
		using var req = CreateRequest(method, pathOrUrl, token);
		if (content != null)
			req.Content = content;

		using var response = await Shared.SendAsync(req, cancellationToken).ConfigureAwait(false);
		return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
	}

	private static async Task<T?> ExecuteWithRetryAsync<T>(Func<CancellationToken, Task<T?>> action, int maxRetries, CancellationToken cancellationToken)
	{
		// Example with maxRetries 1: a transient failure on attempt 1 waits 500 ms and retries,
		// and a failure on attempt 2 no longer passes the filter and propagates. Delays double per
		// attempt (500, 1000, 2000 ms). maxRetries 0 means a single attempt, and cancellation
		// during a delay throws out of the loop.
		var attempts = 0;
		while (true)
		{
			try
			{
				attempts++;
				return await action(cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex) when (attempts <= maxRetries && IsTransient(ex) && !cancellationToken.IsCancellationRequested)
			{
				await Task.Delay(TimeSpan.FromMilliseconds(500 * Math.Pow(2, attempts - 1)), cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private static bool IsTransient(Exception ex)
	{
		// HttpRequestException covers failed sends. A TaskCanceledException counts only when its
		// own token was not canceled, so a caller's cancellation ends the loop.
		// SecurityModeBlockedException matches neither case and is never retried.
		return ex is HttpRequestException
			|| (ex is TaskCanceledException tce && !tce.CancellationToken.IsCancellationRequested);
	}

	public static string SanitizeSensitiveText(string text)
	{
		// Null or empty input returns an empty string. Example: '13812345678' becomes
		// '138****5678', and 'Token="abcd1234"&x=1' becomes 'Token=******&x=1', keeping the key's
		// case. Values shorter than four characters, such as 'code=12', are left as they are.
		if (string.IsNullOrEmpty(text))
			return string.Empty;

		// 脱敏手机号 (保留前3后4) - 避免误伤订单号等数字格式
		text = Regex.Replace(text, @"(1[3-9]\d)\d{4}(\d{4})", "$1****$2");
		// 脱敏验证码、token 等 (code, password, token, verifyCode) - 避免误伤业务参数
		text = Regex.Replace(text, @"(?i)(code|password|verifycode|token)=[""']?([^&""'\s]{4,})[""']?", "$1=******");
		return text;
	}
}
