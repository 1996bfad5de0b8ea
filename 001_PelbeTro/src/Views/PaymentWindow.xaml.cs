/*
 * Runs checkout for one membership product. On load it fetches which payment channels are open and
 * disables closed ones; a click then creates an order, requests a WeChat or Alipay QR code for it,
 * draws the code and polls the order until it is paid, fails or times out. Every new order, method
 * switch, cancel or close first goes through CancelPolling, which cancels the token held in
 * _pollCts, so an older loop stops before a new one starts. A confirmed payment runs the caller's
 * callback, refreshes the main window's top bar and closes the window.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeTro.Core;
using PelbeTro.Models;
using PelbeTro.Service;
using QRCoder;

namespace PelbeTro.Views
{
    public partial class PaymentWindow : Window
    {
        private readonly MembershipProduct _product;
        private readonly string _categoryName;
        private readonly Action? _onPaid;

        /// <summary>
        /// Owns the token of the running order flow (order, QR request and poll loop); null when none
        /// is running.
        /// </summary>
        private CancellationTokenSource? _pollCts;
        private string? _orderNo;
        /// <summary>
        /// Null until a channel fetch returns data; while null both channels count as open.
        /// </summary>
        private PaymentChannelsData? _channels;

        public PaymentWindow(MembershipProduct product, string categoryName, Action? onPaid)
        {
            InitializeComponent();
            _product = product;
            _categoryName = categoryName;
            _onPaid = onPaid;

            ProductNameText.Text = product.ProductName;
            // Up to two decimals without trailing zeros: 39.9 shows as 39.9, 30 as 30.
            AmountText.Text = product.CurrentPrice.ToString("0.##");

            Loaded += OnWindowLoaded;
        }

        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            await LoadChannelsAsync();
        }

        private async System.Threading.Tasks.Task LoadChannelsAsync()
        {
            try
            {
                var payment = new PaymentApiService();
                // A failed request or missing data leaves every payment button as the XAML set it,
                // so ordering stays possible.
                var resp = await payment.GetChannelsAsync();
                _channels = resp?.Data;
                if (_channels == null) return;
                ApplyChannelState();
            }
            catch
            {
                // 拉取渠道失败不阻塞页面
            }
        }

        /// <summary>
        /// Only ever disables controls: a channel missing from the response counts as open, and
        /// nothing here turns a button back on.
        /// </summary>
        private void ApplyChannelState()
        {
            var wechat = _channels?.Wechat;
            var alipay = _channels?.Alipay;

            if (wechat != null && !wechat.Enabled)
            {
                PayWechat.IsEnabled = false;
                PayWechat.ToolTip = BuildDisabledTip("微信扫码", wechat.Reason);
            }

            if (alipay != null && !alipay.Enabled)
            {
                PayAlipay.IsEnabled = false;
                PayAlipay.ToolTip = BuildDisabledTip("支付宝扫码", alipay.Reason);
                AlipayHint.Text = "暂未开通";
                AlipayHint.Visibility = Visibility.Visible;
                AlipayTitle.Foreground = (Brush)FindResource("BrushTextMuted");
                AlipayDot.Opacity = 0.35;
                PayAlipayBorder.Background = Brushes.Transparent;
            }

            // If the selected channel was just closed and the other is open, the selection moves
            // to the open one; with both closed it stays.
            if (PayAlipay.IsChecked == true && alipay != null && !alipay.Enabled &&
                wechat != null && wechat.Enabled)
            {
                PayWechat.IsChecked = true;
            }
            else if (PayWechat.IsChecked == true && wechat != null && !wechat.Enabled &&
                     alipay != null && alipay.Enabled)
            {
                PayAlipay.IsChecked = true;
            }

            // With both channels closed, ordering is blocked and the polling card is reused to
            // show why, preferring WeChat's reason.
            bool anyEnabled = PayWechat.IsEnabled || PayAlipay.IsEnabled;
            CreateOrderBtn.IsEnabled = anyEnabled;
            if (!anyEnabled)
            {
                CreateOrderBtn.Content = "支付渠道维护中";
                PollingCard.Visibility = Visibility.Visible;
                PollingText.Text = "支付暂不可用";
                PollingHintText.Text = BuildDisabledTip("支付", wechat?.Reason ?? alipay?.Reason);
            }
        }

        private bool IsChannelDisabled(string method, out string? reason)
        {
            // Any method other than ALIPAY is checked against the WeChat entry; reason is an empty
            // string when the channel is open.
            var ch = method == "ALIPAY" ? _channels?.Alipay : _channels?.Wechat;
            if (ch != null && !ch.Enabled)
            {
                reason = BuildDisabledTip(method == "ALIPAY" ? "支付宝" : "微信支付", ch.Reason);
                return true;
            }
            reason = string.Empty;
            return false;
        }

        private static string BuildDisabledTip(string channel, string? reason)
        {
            // A blank reason leaves just the channel name and the fixed suffix; otherwise the
            // reason follows after a colon.
            if (!string.IsNullOrWhiteSpace(reason))
                return channel + "暂未开放：" + reason;
            return channel + "暂未开放";
        }

        /// <summary>
        /// As an async void handler this owns the whole order flow, so every failure is caught here
        /// and ends with the button usable again.
        /// </summary>
        private async void CreateOrder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The earlier loop is stopped and the old code cleared first, so a previous order
                // can't overwrite the new order's status.
                CancelPolling();
                ResetQrPanel();

                // WeChat is used whenever the Alipay option isn't checked.
                string method = PayAlipay.IsChecked == true ? "ALIPAY" : "WECHAT";
                if (IsChannelDisabled(method, out var disabledReason))
                {
                    Ui.Error("暂未开通", disabledReason!);
                    CreateOrderBtn.IsEnabled = true;
                    CreateOrderBtn.Content = "生成支付二维码";
                    return;
                }

                CreateOrderBtn.IsEnabled = false;
                CreateOrderBtn.Content = "创建订单中...";

                _pollCts = new CancellationTokenSource();
                var token = _pollCts.Token;

                var payment = new PaymentApiService();
                var orderResp = await payment.CreateOrderAsync(_product.Id);
                token.ThrowIfCancellationRequested();
                // An answer without an order number counts as failed; the message prefers Msg,
                // then Message, then a fixed text.
                if (orderResp?.Data == null || string.IsNullOrWhiteSpace(orderResp.Data.OrderNo))
                {
                    Ui.Error("下单失败", orderResp?.Msg ?? orderResp?.Message ?? "服务端未返回订单号");
                    CreateOrderBtn.IsEnabled = true;
                    CreateOrderBtn.Content = "生成支付二维码";
                    return;
                }

                _orderNo = orderResp.Data.OrderNo;
                OrderNoText.Text = "订单号 " + _orderNo;

                // Each click creates a fresh order, so this QR request always uses the order
                // number just returned.
                var qrResp = await payment.CreateQrPayAsync(_orderNo, method);
                token.ThrowIfCancellationRequested();
                if (qrResp?.Data == null || string.IsNullOrWhiteSpace(qrResp.Data.QrCodeUrl))
                {
                    string msg = qrResp?.Msg ?? qrResp?.Message ?? "服务端未返回二维码内容";
                    // A 503 answer refetches the channel list in the background, without awaiting
                    // it, so a channel that has just closed is greyed out.
                    if (qrResp?.Code == 503)
                        _ = LoadChannelsAsync();
                    Ui.Error("生成二维码失败", msg);
                    CreateOrderBtn.IsEnabled = true;
                    CreateOrderBtn.Content = "生成支付二维码";
                    return;
                }

                ShowQrCode(qrResp.Data, method);
                CreateOrderBtn.IsEnabled = true;
                CreateOrderBtn.Content = "重新生成二维码";

                // The handler stays suspended on the poll loop until it ends; a later click,
                // method switch or close cancels it through the source created above.
                await PollPaymentAsync(payment, method, _orderNo, token);
            }
            catch (System.OperationCanceledException)
            {
                // user / state switch cancelled
            }
            catch (System.Exception ex)
            {
                Ui.Error("错误", "支付流程出错：" + ex.Message);
                CreateOrderBtn.IsEnabled = true;
                CreateOrderBtn.Content = "生成支付二维码";
            }
        }

        private void ShowQrCode(QrPayData data, string method)
        {
            QrPanel.Visibility = Visibility.Visible;
            PollingCard.Visibility = Visibility.Visible;
            QrMethodText.Text = method == "ALIPAY" ? "支付宝扫码支付" : "微信扫码支付";
            QrHintText.Text = method == "ALIPAY"
                ? "打开支付宝 → 扫一扫，扫描上方二维码完成支付"
                : "打开微信 → 扫一扫，扫描上方二维码完成支付";
            // Always two decimals: 39.9 shows as ¥ 39.90.
            QrAmountText.Text = $"¥ {data.PayAmount:0.00}";
            // Without a server expiry a fixed 30-minute text is shown; the polling loop gives up
            // after five minutes either way.
            QrExpireText.Text = data.ExpireTime.HasValue
                ? $"有效期至 {data.ExpireTime.Value:HH:mm}"
                : "二维码有效期 30 分钟";

            QrImage.Source = CreateQrImage(data.QrCodeUrl);
            PollingText.Text = "等待扫码支付...";
            PollingHintText.Text = "扫码后在手机上确认支付，本窗口会自动确认结果。";
        }

        /// <summary>
        /// Encodes the text with error-correction level Q at eight pixels per module into PNG
        /// bytes, then decodes them into a WPF bitmap.
        /// </summary>
        private static ImageSource? CreateQrImage(string content)
        {
            try
            {
                using var generator = new QRCodeGenerator();
                using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q);
                using var pngQr = new PngByteQRCode(data);
                var bytes = pngQr.GetGraphic(pixelsPerModule: 8);

                using var ms = new MemoryStream(bytes);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so disposing the stream on return
                // is fine; Freeze makes the bitmap read-only and usable from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                // Any encoding or decoding failure leaves the image empty instead of throwing.
                return null;
            }
        }

        private async System.Threading.Tasks.Task PollPaymentAsync(PaymentApiService payment, string method, string orderNo, CancellationToken token)
        {
            // Five minutes from when polling starts; with a 2-second wait before each query that
            // is at most about 150 queries.
            var deadline = System.DateTime.UtcNow.AddMinutes(5);
            while (System.DateTime.UtcNow < deadline && !token.IsCancellationRequested)
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(2000, token);
                    var q = await payment.QueryOrderAsync(orderNo, token);
                    // An empty answer skips the status update and waits for the next round.
                    if (q?.Data == null) continue;

                    // Seconds left, clamped at zero: 4 minutes 10 seconds left shows as about
                    // 250s.
                    int remain = (int)(deadline - System.DateTime.UtcNow).TotalSeconds;
                    if (remain < 0) remain = 0;

                    // Status 1 means paid; closing the window here also cancels this loop's token
                    // through OnClosed.
                    if (q.Data.PayStatus == 1)
                    {
                        PollingText.Text = "支付成功，会员已开通";
                        PollingHintText.Text = "本窗口将在提示后自动关闭。";
                        Ui.Alert("支付成功", "会员已开通，AI 数据功能无限使用！");
                        _onPaid?.Invoke();
                        MainWindow.RefreshTopBarStatic();
                        Close();
                        return;
                    }

                    // Status -1 ends polling with the server's status text, or a fixed reason when
                    // it is blank; the order button stays enabled for a new code.
                    if (q.Data.PayStatus == -1)
                    {
                        string reason = string.IsNullOrWhiteSpace(q.Data.StatusText)
                            ? "订单已取消或关闭"
                            : q.Data.StatusText;
                        PollingText.Text = "支付失败：" + reason;
                        PollingHintText.Text = "请重新生成二维码后再支付。";
                        CreateOrderBtn.Content = "重新生成二维码";
                        Ui.Error("支付失败", "订单未完成支付：" + reason);
                        return;
                    }

                    PollingText.Text = $"等待扫码支付...（约 {remain}s）";
                    PollingHintText.Text = "当前方式：" + (method == "ALIPAY" ? "支付宝" : "微信") +
                                            " · 状态：" + q.Data.StatusText;
                }
                catch (System.OperationCanceledException)
                {
                    // Cancellation means a newer order, a method switch or closing took over, so
                    // the loop ends without any message.
                    return;
                }
                catch
                {
                    // swallow transient errors; keep polling
                }
            }

            // A cancelled loop ends silently; only a real timeout reports an error.
            if (token.IsCancellationRequested) return;
            PollingText.Text = "支付超时";
            PollingHintText.Text = "二维码已过期或尚未完成支付，请重新生成二维码。";
            CreateOrderBtn.Content = "重新生成二维码";
            Ui.Error("支付超时", "未在有效时间内确认支付，请重新生成二维码。");
        }

        private void PayMethod_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before named elements are set, so
            // nothing is reset then.
            if (QrPanel == null) return;
            // Switching method discards the shown code and its polling; the next click creates a
            // new order.
            CancelPolling();
            ResetQrPanel();
            CreateOrderBtn.IsEnabled = true;
            CreateOrderBtn.Content = "生成支付二维码";
        }

        private void ResetQrPanel()
        {
            if (QrPanel == null) return;
            QrPanel.Visibility = Visibility.Collapsed;
            PollingCard.Visibility = Visibility.Collapsed;
            QrImage.Source = null;
            PollingText.Text = "等待支付结果...";
            PollingHintText.Text = "扫码后在手机上确认支付，本窗口会自动确认结果。";
        }

        private void CancelPolling()
        {
            try
            {
                // Cancelling before disposing lets a loop waiting on the token stop; the field is
                // always cleared, so repeated calls do nothing.
                _pollCts?.Cancel();
                _pollCts?.Dispose();
            }
            catch { }
            finally
            {
                _pollCts = null;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CancelPolling();
            Close();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Runs on every close, including the one after a successful payment, so no loop goes
            // on updating a closed window.
            CancelPolling();
            base.OnClosed(e);
        }
    }
}
