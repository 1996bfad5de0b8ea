/*
 * Wraps the payment backend's endpoints as async methods. Each one checks its inputs, builds a
 * request through CreateRequest, sends it on ApiClient.Shared and passes the HTTP response and its
 * body to DeserializeResponse. Failures come back as coded results rather than exceptions: bad
 * input is 400, cancellation by the caller is 499, other cancellation is 408, connection errors
 * are 503 and anything else is 500. GetChannelsAsync is the exception to this and returns null on
 * any failure. Only CreateOrderAsync takes a product ID; the pay, QR, query and receipt calls all
 * take an order number.
 */
using Newtonsoft.Json;
using PelbeTro.Models;
using PelbeTro.Service.Network;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeTro.Service;

/// <summary>
/// Every method returns a PaymentApiResponse whose Code and Msg should be checked before reading
/// Data, because every failure path leaves Data null or default.
/// </summary>
public sealed class PaymentApiService
{
    /// <summary>
    /// The token is read again for each request, so a token change between calls applies to the
    /// next request without recreating the service.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, string requestPath)
    {
        var token = GetAccessToken();
        return ApiClient.CreateRequest(method, requestPath, token);
    }

    /// <summary>
    /// Returns the bare token. A blank setting gives an empty string, surrounding spaces are
    /// trimmed, and a leading Bearer prefix is dropped in any letter case, so "  bearer abc "
    /// becomes "abc".
    /// </summary>
    private static string GetAccessToken()
    {
        // If reading the setting throws, this is treated like a missing token and the request
        // still goes out.
        try
        {
            var token = Appsetting.AccessToken;

            if (string.IsNullOrWhiteSpace(token))
            {
                return string.Empty;
            }

            token = token.Trim();

            if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                token = token.Substring("Bearer ".Length).Trim();
            }

            return token;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// This overload gives the caller no way to cancel, so it can never return code 499.
    /// </summary>
    public Task<PaymentApiResponse<CreateOrderData>> CreateOrderAsync(long productId)
    {
        return CreateOrderAsync(productId, CancellationToken.None);
    }

    public async Task<PaymentApiResponse<CreateOrderData>> CreateOrderAsync(
        long productId,
        CancellationToken cancellationToken)
    {
        // Zero and negative IDs are rejected with 400 before any network work.
        if (productId <= 0)
        {
            return new PaymentApiResponse<CreateOrderData>
            {
                Code = 400,
                Msg = "商品ID必须大于零",
                Data = null
            };
        }

        try
        {
            using var request = CreateRequest(
                HttpMethod.Post,
                "/payment/create-order");

            using var form = new MultipartFormDataContent();
            // The ID is sent as a multipart form field in decimal text, so 42 is sent as "42".
            form.Add(new StringContent(productId.ToString()), "productId");
            request.Content = form;

            // ResponseContentRead buffers the whole body before SendAsync returns, so the read
            // below works on data already received.
            using var response = await ApiClient.Shared.SendAsync(
                    request,
                    HttpCompletionOption.ResponseContentRead,
                    cancellationToken)
                .ConfigureAwait(false);

            var responseText = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);

            // Error statuses also go through DeserializeResponse, so an error body from the
            // backend keeps its own Code and Msg.
            return DeserializeResponse<CreateOrderData>(response, responseText);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new PaymentApiResponse<CreateOrderData>
            {
                Code = 499,
                Msg = "创建订单请求已取消",
                Data = null
            };
        }
        catch (TaskCanceledException)
        {
            return new PaymentApiResponse<CreateOrderData>
            {
                Code = 408,
                Msg = "创建订单请求超时",
                Data = null
            };
        }
        catch (HttpRequestException)
        {
            return new PaymentApiResponse<CreateOrderData>
            {
                Code = 503,
                Msg = "无法连接服务器，请检查网络连接",
                Data = null
            };
        }
        catch (Exception ex)
        {
            return new PaymentApiResponse<CreateOrderData>
            {
                Code = 500,
                Msg = "创建订单异常：" + ex.Message,
                Data = null
            };
        }
    }

    public Task<PaymentApiResponse<PayParamsData>> PayAsync(string orderNo, string paymentMethod)
    {
        return PayAsync(orderNo, paymentMethod, CancellationToken.None);
    }

    public async Task<PaymentApiResponse<PayParamsData>> PayAsync(
        string orderNo,
        string paymentMethod,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(orderNo))
        {
            return new PaymentApiResponse<PayParamsData>
            {
                Code = 400,
                Msg = "订单号不能为空",
                Data = null
            };
        }

        if (string.IsNullOrWhiteSpace(paymentMethod))
        {
            return new PaymentApiResponse<PayParamsData>
            {
                Code = 400,
                Msg = "支付方式不能为空",
                Data = null
            };
        }

        orderNo = orderNo.Trim();
        // Upper-casing first makes the method check case-insensitive, so " weixin " ends up as
        // WECHAT after the mapping below.
        paymentMethod = paymentMethod.Trim().ToUpperInvariant();

        if (paymentMethod == "ALIPAY")
        {
            paymentMethod = "ALIPAY";
        }
        else if (paymentMethod == "WECHAT"
                 || paymentMethod == "WECHATPAY"
                 || paymentMethod == "WEIXIN")
        {
            paymentMethod = "WECHAT";
        }
        else
        {
            // Any other method name is rejected with 400 and never reaches the backend.
            return new PaymentApiResponse<PayParamsData>
            {
                Code = 400,
                Msg = "支付方式只能是 ALIPAY 或 WECHAT",
                Data = null
            };
        }

        try
        {
            using var request = CreateRequest(
                HttpMethod.Post,
                "/payment/pay");

            // Both fields go out as UTF-8 text parts of a multipart form.
            using var form = new MultipartFormDataContent();
            form.Add(
                new StringContent(orderNo, Encoding.UTF8),
                "orderNo");

            form.Add(
                new StringContent(paymentMethod, Encoding.UTF8),
                "paymentMethod");

            request.Content = form;

            using var response = await ApiClient.Shared.SendAsync(
                    request,
                    HttpCompletionOption.ResponseContentRead,
                    cancellationToken)
                .ConfigureAwait(false);

            var responseText = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);

            return DeserializeResponse<PayParamsData>(response, responseText);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new PaymentApiResponse<PayParamsData>
            {
                Code = 499,
                Msg = "支付请求已取消",
                Data = null
            };
        }
        catch (TaskCanceledException)
        {
            return new PaymentApiResponse<PayParamsData>
            {
                Code = 408,
                Msg = "支付请求超时",
                Data = null
            };
        }
        catch (HttpRequestException)
        {
            return new PaymentApiResponse<PayParamsData>
            {
                Code = 503,
                Msg = "无法连接服务器，请检查网络连接",
                Data = null
            };
        }
        catch (Exception ex)
        {
            return new PaymentApiResponse<PayParamsData>
            {
                Code = 500,
                Msg = "发起支付异常：" + ex.Message,
                Data = null
            };
        }
    }

    public Task<PaymentApiResponse<QrPayData>> CreateQrPayAsync(string orderNo, string paymentMethod)
    {
        return CreateQrPayAsync(orderNo, paymentMethod, CancellationToken.None);
    }

    /// <summary>
    /// Validation and normalization match PayAsync, written as a pattern match; the request goes to
    /// the QR endpoint and the body is read as QrPayData.
    /// </summary>
    public async Task<PaymentApiResponse<QrPayData>> CreateQrPayAsync(
        string orderNo,
        string paymentMethod,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(orderNo))
        {
            return new PaymentApiResponse<QrPayData>
            {
                Code = 400,
                Msg = "订单号不能为空",
                Data = null
            };
        }

        if (string.IsNullOrWhiteSpace(paymentMethod))
        {
            return new PaymentApiResponse<QrPayData>
            {
                Code = 400,
                Msg = "支付方式不能为空",
                Data = null
            };
        }

        orderNo = orderNo.Trim();
        paymentMethod = paymentMethod.Trim().ToUpperInvariant();

        if (paymentMethod is not ("ALIPAY" or "WECHAT" or "WECHATPAY" or "WEIXIN"))
        {
            return new PaymentApiResponse<QrPayData>
            {
                Code = 400,
                Msg = "支付方式只能是 ALIPAY 或 WECHAT",
                Data = null
            };
        }

        // Past the check above, only ALIPAY or one of the three WeChat spellings can reach this
        // point, so every non-ALIPAY value becomes WECHAT.
        if (paymentMethod != "ALIPAY")
        {
            paymentMethod = "WECHAT";
        }

        try
        {
            using var request = CreateRequest(
                HttpMethod.Post,
                "/payment/pay-qr");

            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(orderNo, Encoding.UTF8), "orderNo");
            form.Add(new StringContent(paymentMethod, Encoding.UTF8), "paymentMethod");
            request.Content = form;

            using var response = await ApiClient.Shared.SendAsync(
                    request,
                    HttpCompletionOption.ResponseContentRead,
                    cancellationToken)
                .ConfigureAwait(false);

            var responseText = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);

            return DeserializeResponse<QrPayData>(response, responseText);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new PaymentApiResponse<QrPayData>
            {
                Code = 499,
                Msg = "扫码支付请求已取消",
                Data = null
            };
        }
        catch (TaskCanceledException)
        {
            return new PaymentApiResponse<QrPayData>
            {
                Code = 408,
                Msg = "扫码支付请求超时",
                Data = null
            };
        }
        catch (HttpRequestException)
        {
            return new PaymentApiResponse<QrPayData>
            {
                Code = 503,
                Msg = "无法连接服务器，请检查网络连接",
                Data = null
            };
        }
        catch (Exception ex)
        {
            return new PaymentApiResponse<QrPayData>
            {
                Code = 500,
                Msg = "扫码支付异常：" + ex.Message,
                Data = null
            };
        }
    }

    /// <summary>
    /// 获取当前账号可用支付通道（异常时返回 null，便于界面回退默认按钮）
    /// </summary>
    public async Task<PaymentApiResponse<PaymentChannelsData>> GetChannelsAsync(
        CancellationToken cancellationToken = default)
    {
        // Every exception ends in null, caller cancellation included, so callers must check for
        // null before reading Code.
        try
        {
            using var request = CreateRequest(
                HttpMethod.Get,
                "/payment/channels");

            using var response = await ApiClient.Shared
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken)
                .ConfigureAwait(false);

            var responseText = await response.Content
                .ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);

            // An error status still gives a non-null coded response here; null means only that an
            // exception occurred.
            return DeserializeResponse<PaymentChannelsData>(response, responseText);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// This overload gives the caller no way to cancel, so it can never return code 499.
    /// </summary>
    public Task<PaymentApiResponse<QueryOrderData>> QueryOrderAsync(string orderNo)
    {
        return QueryOrderAsync(orderNo, CancellationToken.None);
    }

    public async Task<PaymentApiResponse<QueryOrderData>> QueryOrderAsync(
        string orderNo,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(orderNo))
        {
            return new PaymentApiResponse<QueryOrderData>
            {
                Code = 400,
                Msg = "订单号不能为空",
                Data = null
            };
        }

        try
        {
            // Escaping keeps order numbers with reserved characters intact in the query string;
            // for example "A B&1" becomes "A%20B%261".
            var escapedOrderNo = Uri.EscapeDataString(orderNo.Trim());

            using var request = CreateRequest(
                HttpMethod.Get,
                $"/payment/query?orderNo={escapedOrderNo}");

            using var response = await ApiClient.Shared.SendAsync(
                    request,
                    HttpCompletionOption.ResponseContentRead,
                    cancellationToken)
                .ConfigureAwait(false);

            var responseText = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);

            return DeserializeResponse<QueryOrderData>(response, responseText);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new PaymentApiResponse<QueryOrderData>
            {
                Code = 499,
                Msg = "查询订单请求已取消",
                Data = null
            };
        }
        catch (TaskCanceledException)
        {
            return new PaymentApiResponse<QueryOrderData>
            {
                Code = 408,
                Msg = "查询订单请求超时",
                Data = null
            };
        }
        catch (HttpRequestException)
        {
            return new PaymentApiResponse<QueryOrderData>
            {
                Code = 503,
                Msg = "无法连接服务器，请检查网络连接",
                Data = null
            };
        }
        catch (Exception ex)
        {
            return new PaymentApiResponse<QueryOrderData>
            {
                Code = 500,
                Msg = "查询订单异常：" + ex.Message,
                Data = null
            };
        }
    }

    /// <summary>
    /// There is no cancellation parameter, and the send uses CancellationToken.None. Every
    /// exception, including a timeout, is reported as 500 with its message.
    /// </summary>
    public async Task<PaymentApiResponse<QueryOrderData>> VerifyIAPAsync(string orderNo, string appleReceipt)
    {
        // Both the order number and the receipt are required, and a blank value for either one
        // gives a single combined 400 message.
        if (string.IsNullOrWhiteSpace(orderNo) || string.IsNullOrWhiteSpace(appleReceipt))
        {
            return new PaymentApiResponse<QueryOrderData>
            {
                Code = 400,
                Msg = "订单号或支付凭证不能为空",
                Data = null
            };
        }

        try
        {
            using var request = CreateRequest(HttpMethod.Post, "/payment/verify-apple-iap");

            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(orderNo, Encoding.UTF8), "orderNo");
            form.Add(new StringContent(appleReceipt, Encoding.UTF8), "receipt");
            request.Content = form;

            using var response = await ApiClient.Shared.SendAsync(
                    request,
                    HttpCompletionOption.ResponseContentRead,
                    CancellationToken.None)
                .ConfigureAwait(false);

            // The body is read without a token, in keeping with the send above that cannot be
            // cancelled.
            var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            return DeserializeResponse<QueryOrderData>(response, responseText);
        }
        catch (Exception ex)
        {
            return new PaymentApiResponse<QueryOrderData>
            {
                Code = 500,
                Msg = "校验异常：" + ex.Message,
                Data = null
            };
        }
    }

    /// <summary>
    /// Combines the HTTP status with the body. An empty body gives the status as Code, a parsed
    /// body keeps its own values with gaps filled from the status, and an unparsable body falls
    /// back to a message based on the status.
    /// </summary>
    private static PaymentApiResponse<T> DeserializeResponse<T>(HttpResponseMessage response, string responseText)
    {
        // A body that is only whitespace counts as empty, so a 204 reply becomes Code 204 with the
        // empty-content message.
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return new PaymentApiResponse<T>
            {
                Code = (int)response.StatusCode,
                Msg = $"服务器返回空内容，HTTP状态码：{(int)response.StatusCode}",
                Data = default
            };
        }

        try
        {
            var result = JsonConvert.DeserializeObject<PaymentApiResponse<T>>(responseText);

            if (result != null)
            {
                // A parsed body with no code, or with code 0, takes the HTTP status as its Code,
                // for example 200.
                if (result.Code == 0)
                {
                    result.Code = (int)response.StatusCode;
                }

                // A missing message is filled in from the status: a 2xx status gives the generic
                // success text, and any other status gives the failure text with the number.
                if (string.IsNullOrWhiteSpace(result.Msg))
                {
                    result.Msg = response.IsSuccessStatusCode
                        ? "请求成功"
                        : $"请求失败，HTTP状态码：{(int)response.StatusCode}";
                }

                return result;
            }
        }
        catch
        {
        }

        // Reached when parsing throws or the body is JSON null. A 2xx status then reports a format
        // error, and any other status reports the HTTP failure.
        return new PaymentApiResponse<T>
        {
            Code = (int)response.StatusCode,
            Msg = response.IsSuccessStatusCode
                ? "服务器返回数据格式错误"
                : $"请求失败，HTTP状态码：{(int)response.StatusCode}",
            Data = default
        };
    }
}
