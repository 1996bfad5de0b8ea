/*
 * Defines the payment settings and reply shapes for creating orders, getting pay parameters or a
 * QR code, and checking order status. Replies arrive in PaymentApiResponse<T>, whose Data holds
 * one of the payload types, and GetErrorMessage picks the first non-blank of msg and message.
 * TryValidateWechat checks WeChat parameters against PaymentConfig, so the client's AppId and the
 * server's must match exactly. The poll settings fit 120000 / 3000 = 40 three-second intervals
 * into the timeout.
 */
using Newtonsoft.Json;
using System;

namespace PelbeTro.Models
{
    public static class PaymentConfig
    {
        // 微信支付 AppID
        public const string WeChatAppId = "wx_your_wechat_app_id";

        public const string WeChatUniversalLink = "https://www.app-official.example/wechat/";

        // 统一下单接口路径
        public const string CreateOrderApi = "/payment/create-order";

        // 本地支付接口路径
        public const string PayApi = "/payment/pay";

        public const string CreateQrPayApi = "/payment/pay-qr";

        // 查询订单接口路径
        public const string QueryOrderApi = "/payment/query";

        // 前端轮询查订单间隔
        public const int PollIntervalMs = 3000;

        // 前端轮询超时时间
        public const int PollTimeoutMs = 120000;

        /// <summary>
        /// The same two-minute span as the poll timeout.
        /// </summary>
        public const int WeChatPayCallbackTimeoutMs = 120000;

            /// <summary>
            /// A shape check only: the id must be non-blank, start with wx in any letter case and
            /// have at least one more character. For example, wx alone fails and WX1 passes.
            /// </summary>
            public static bool IsWeChatConfigured =>
                !string.IsNullOrWhiteSpace(WeChatAppId) &&
                WeChatAppId.StartsWith("wx", StringComparison.OrdinalIgnoreCase) &&
                WeChatAppId.Length > 2;
    }

    /// <summary>
    /// 统一 API 返回结构
    /// </summary>
    public class PaymentApiResponse<T>
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("msg")]
        public string Msg { get; set; } = string.Empty;

        [JsonProperty("data")]
        public T? Data { get; set; }

        /// <summary>
        /// Read alongside msg; GetErrorMessage prefers msg.
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Returns msg, else message, else a fixed fallback. Whitespace-only text counts as
        /// missing, so msg of a single space with message Timeout gives Timeout.
        /// </summary>
        public string GetErrorMessage()
        {
            if (!string.IsNullOrWhiteSpace(Msg))
                return Msg;
            if (!string.IsNullOrWhiteSpace(Message))
                return Message;
            return "服务器未返回具体错误信息";
        }
    }

    /// <summary>
    /// 统一下单响应
    /// </summary>
    public class CreateOrderData
    {
        [JsonProperty("orderNo")]
        public string OrderNo { get; set; } = string.Empty;

        [JsonProperty("productName")]
        public string ProductName { get; set; } = string.Empty;

        [JsonProperty("orderAmount")]
        public decimal OrderAmount { get; set; }

        [JsonProperty("payAmount")]
        public decimal PayAmount { get; set; }
    }

    /// <summary>
    /// Carries the WeChat app-pay fields and also the OrderInfo and PayUrl fields, but only the
    /// WeChat fields are checked here.
    /// </summary>
    public sealed class PayParamsData
    {
        [JsonProperty("orderNo")]
        public string OrderNo { get; set; } = string.Empty;

        [JsonProperty("paymentMethod")]
        public string PaymentMethod { get; set; } = string.Empty;

        [JsonProperty("appId")]
        public string AppId { get; set; } = string.Empty;

        [JsonProperty("partnerId")]
        public string PartnerId { get; set; } = string.Empty;

        [JsonProperty("prepayId")]
        public string PrepayId { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to the fixed package value used by WeChat app pay, and TryValidateWechat
        /// restores it if the server sends a blank value.
        /// </summary>
        [JsonProperty("packageValue")]
        public string PackageValue { get; set; } = "Sign=WXPay";

        [JsonProperty("nonceStr")]
        public string NonceStr { get; set; } = string.Empty;

        /// <summary>
        /// Validation only requires a positive value; its unit is not checked.
        /// </summary>
        [JsonProperty("timeStamp")]
        public long TimeStamp { get; set; }

        [JsonProperty("sign")]
        public string Sign { get; set; } = string.Empty;

        [JsonProperty("orderInfo")]
        public string OrderInfo { get; set; } = string.Empty;

        [JsonProperty("payUrl")]
        public string PayUrl { get; set; } = string.Empty;

        /// <summary>
        /// Checks in a fixed order and reports only the first failure. The channel must be WECHAT
        /// in any case. AppId must be present and match PaymentConfig.WeChatAppId exactly,
        /// including case. Then the partner id, prepay id, nonce and signature must be non-blank
        /// and the timestamp positive. On success it may also fill a blank PackageValue, so calling
        /// it can change the object.
        /// </summary>
        public bool TryValidateWechat(out string errorMessage)
        {
            if (!string.Equals(PaymentMethod, "WECHAT", StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "服务器返回的支付渠道不是微信支付";
                return false;
            }

            // A blank AppId gets its own message before the equality test, so a missing id is not
            // reported as a mismatch.
            if (string.IsNullOrWhiteSpace(AppId))
            {
                errorMessage = "服务器未配置微信 AppId";
                return false;
            }

            if (!string.Equals(AppId, PaymentConfig.WeChatAppId, StringComparison.Ordinal))
            {
                errorMessage = "客户端与服务器的微信 AppId 不一致";
                return false;
            }
            if (string.IsNullOrWhiteSpace(PartnerId))
            {
                errorMessage = "服务器未返回微信支付商户号";
                return false;
            }

            if (string.IsNullOrWhiteSpace(PrepayId))
            {
                errorMessage = "服务器尚未创建微信预支付订单";
                return false;
            }

            if (string.IsNullOrWhiteSpace(NonceStr))
            {
                errorMessage = "服务器未返回微信支付随机字符串";
                return false;
            }

            if (TimeStamp <= 0)
            {
                errorMessage = "服务器返回的微信支付时间戳无效";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Sign))
            {
                errorMessage = "服务器未返回微信支付签名";
                return false;
            }

            // Fills in the default instead of failing, so a blank package value never fails
            // validation.
            if (string.IsNullOrWhiteSpace(PackageValue))
            {
                PackageValue = "Sign=WXPay";
            }

            errorMessage = string.Empty;
            return true;
        }
    }

    public sealed class QrPayData
    {
        [JsonProperty("orderNo")]
        public string OrderNo { get; set; } = string.Empty;

        [JsonProperty("paymentMethod")]
        public string PaymentMethod { get; set; } = string.Empty;

        [JsonProperty("qrCodeUrl")]
        public string QrCodeUrl { get; set; } = string.Empty;

        [JsonProperty("payAmount")]
        public decimal PayAmount { get; set; }

        /// <summary>
        /// Nullable, so a reply that omits it or sends null leaves it null; Newtonsoft converts a
        /// date string into it.
        /// </summary>
        [JsonProperty("expireTime")]
        public DateTime? ExpireTime { get; set; }
    }

    public sealed class PaymentChannelInfo
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("reason")]
        public string? Reason { get; set; }
    }

    /// <summary>
    /// Each channel is nullable, so a reply that omits wechat or alipay leaves it null, which is
    /// distinct from an entry with Enabled false.
    /// </summary>
    public sealed class PaymentChannelsData
    {
        [JsonProperty("wechat")]
        public PaymentChannelInfo? Wechat { get; set; }

        [JsonProperty("alipay")]
        public PaymentChannelInfo? Alipay { get; set; }
    }

    /// <summary>
    /// 订单查询响应
    /// </summary>
    public class QueryOrderData
    {
        [JsonProperty("orderNo")]
        public string OrderNo { get; set; } = string.Empty;

        /// <summary>
        /// Raw integer status; no codes are mapped here, and StatusText carries the server's own
        /// label.
        /// </summary>
        [JsonProperty("payStatus")]
        public int PayStatus { get; set; }

        [JsonProperty("statusText")]
        public string StatusText { get; set; } = string.Empty;
    }
}
