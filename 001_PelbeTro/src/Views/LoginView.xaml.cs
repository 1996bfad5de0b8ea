/*
 * Drives both sign-in routes of the panel and finishes them the same way. The SMS route checks the
 * phone, requests a code, runs a one-second countdown on the send button, then exchanges phone and
 * code for login info. The QR route creates a session, draws its content as an image, and runs an
 * expiry timer and a status poll. The timer and the poll share one CancellationTokenSource per
 * session, and cancelling it stops both. Either route ends in CompleteLogin, which saves the
 * session to Preferences, updates Appsetting, navigates the main window and closes the hosting
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using PelbeTro.Core;
using PelbeTro.Service.Login;
using PelbeTro.Service.SendPhone;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Microsoft.Maui.Storage;
using QRCoder;

namespace PelbeTro.Views;

public partial class LoginView
{
    private readonly ILogin _login = new Login();
    private readonly QrLoginService _qrService = new QrLoginService();
    private System.Windows.Threading.DispatcherTimer? _countdownTimer;
    private int _countdown;
    private QrLoginService.QrSession? _qrSession;
    /// <summary>
    /// Token source of the current QR session. The poll loop and expiry timer each keep their own
    /// reference to it, so cancelling it still ends that session's work after a newer session has
    /// replaced this field.
    /// </summary>
    private CancellationTokenSource? _qrCts;
    private System.Windows.Threading.DispatcherTimer? _qrTimer;
    private int _qrSecondsLeft;
    /// <summary>
    /// Set while StartQrLoginAsync runs for the current _qrCts, so a second start from a tab
    /// re-check or a refresh click returns at once instead of creating a parallel session; after
    /// StopQrLogin clears _qrCts a new start proceeds.
    /// </summary>
    private bool _qrStarting;

    public LoginView()
    {
        InitializeComponent();
        // Stopping on unload cancels the poll loop and expiry timer, so they stop calling the
        // service and touching controls once the panel leaves the visual tree.
        Unloaded += (_, _) => StopQrLogin();
    }

    /// <summary>切换登录方式：扫码页签可见时启动二维码，否则停止</summary>
    private void LoginMode_Checked(object sender, RoutedEventArgs e)
    {
        // The SMS tab is checked in XAML, so this handler fires during InitializeComponent before
        // the panels declared after it exist; the null check skips that first call.
        if (SmsPanel == null || QrPanel == null) return;
        var qr = TabQr.IsChecked == true;
        SmsPanel.Visibility = qr ? Visibility.Collapsed : Visibility.Visible;
        QrPanel.Visibility = qr ? Visibility.Visible : Visibility.Collapsed;
        if (qr) StartQrLoginAsync();
        else StopQrLogin();
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        var phone = PhoneBox.Text.Trim();
        // Accepts only 11 characters starting with 1; the login handler below checks only the
        // length.
        if (phone.Length != 11 || !phone.StartsWith("1"))
        {
            Ui.Error("提示", "请输入 11 位手机号");
            return;
        }

        try
        {
            SendCodeBtn.IsEnabled = false;
            SendCodeBtn.Content = "发送中...";

            var result = await _login.GetLoginVerifyCode(phone);
            // A null response is read as an empty object, so Code is not 200 and the failure
            // branch shows the default message.
            var r = JsonConvert.DeserializeObject<Models.RequestModel>(result ?? "{}");
            if (r?.Code == 200)
            {
                MainWindow.ShowToastStatic("验证码已发送");
                StartCountdown(60);
            }
            else
            {
                // 服务端限流时在消息中携带剩余秒数，便于与按钮倒计时保持一致
                var msg = r?.Msg ?? "发送失败";
                // When a resend is throttled, the remaining seconds come back in the message. For
                // example, a message with the repeated-send wording and "45 秒" restarts the button
                // countdown at 45 instead of showing an error.
                var m = Regex.Match(msg, @"(\d+)\s*秒");
                if (msg.Contains("重复发送") && m.Success && int.TryParse(m.Groups[1].Value, out var left))
                {
                    StartCountdown(left);
                }
                else
                {
                    Ui.Error("提示", msg);
                    SendCodeBtn.IsEnabled = true;
                    SendCodeBtn.Content = "获取验证码";
                }
            }
        }
        catch (Exception ex)
        {
            Ui.Error("错误", "发送验证码失败：" + ex.Message);
            SendCodeBtn.IsEnabled = true;
            SendCodeBtn.Content = "获取验证码";
        }
    }

    /// <summary>
    /// With seconds = 60 the label reads 60s, 59s … 1s. On the tick that reaches 0 the timer stops
    /// and the button is enabled again.
    /// </summary>
    private void StartCountdown(int seconds)
    {
        _countdown = seconds;
        SendCodeBtn.IsEnabled = false;
        SendCodeBtn.Content = $"{_countdown}s";

        _countdownTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _countdownTimer.Tick += (_, _) =>
        {
            _countdown--;
            if (_countdown <= 0)
            {
                _countdownTimer?.Stop();
                SendCodeBtn.IsEnabled = true;
                SendCodeBtn.Content = "获取验证码";
            }
            else
            {
                SendCodeBtn.Content = $"{_countdown}s";
            }
        };
        _countdownTimer.Start();
    }

    private void CodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the code box runs the same checks and login path as the button.
        if (e.Key == Key.Enter)
            Login_Click(sender, e);
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var phone = PhoneBox.Text.Trim();
        var code = CodeBox.Text.Trim();

        if (phone.Length != 11)
        {
            Ui.Error("提示", "请输入 11 位手机号");
            return;
        }
        if (code.Length < 4)
        {
            Ui.Error("提示", "请输入验证码");
            return;
        }
        if (AgreeCheck.IsChecked != true)
        {
            Ui.Error("提示", "请先阅读并同意用户协议与隐私政策");
            return;
        }

        try
        {
            LoginBtn.IsEnabled = false;
            LoginBtn.Content = "登录中...";

            var res = await _login.GetUserLoginInfo(phone, code);
            if (res?.Code == 200)
            {
                // Data is typed loosely, so it is round-tripped through JSON to get a
                // UserLoginInfo. If that yields null, nothing more happens and the finally block
                // only restores the button.
                var json = JsonConvert.SerializeObject(res.Data);
                var info = JsonConvert.DeserializeObject<Models.UserLoginInfo>(json);
                if (info != null)
                {
                    CompleteLogin(info, phone);
                }
            }
            else
            {
                Ui.Error("登录失败", res?.Msg ?? "验证码错误或已过期");
            }
        }
        catch (Exception ex)
        {
            Ui.Error("错误", "登录出错：" + ex.Message);
        }
        finally
        {
            LoginBtn.IsEnabled = true;
            LoginBtn.Content = "登 录";
        }
    }

    private async Task StartQrLoginAsync()
    {
        if (_qrStarting && _qrCts != null) return;
        _qrStarting = true;
        // Cancels any previous session before the new token source is stored, so an old poll loop
        // or timer stops before the new one starts.
        StopQrLogin();
        var cts = new CancellationTokenSource();
        _qrCts = cts;
        try
        {
            QrImage.Source = null;
            QrRefreshBtn.Visibility = Visibility.Collapsed;
            QrExpireText.Text = "";
            QrStatusText.Text = "正在生成二维码…";

            var session = await _qrService.CreateAsync("糯包谷创作台（Windows）", cts.Token);
            // A StopQrLogin during the await, from a tab switch or unload, cancels this token;
            // returning here keeps a late result off the panel.
            if (cts.IsCancellationRequested) return;
            if (session == null)
            {
                ShowQrRetry("二维码生成失败，请检查网络后重试");
                return;
            }
            _qrSession = session;
            QrImage.Source = RenderQr(session.QrContent);
            QrStatusText.Text = "请使用「糯包谷」App 扫码登录";
            StartQrCountdown(session.ExpireSeconds, cts);
            // The poll runs unawaited, so this method returns and clears _qrStarting while polling
            // goes on until the token is cancelled or a final status arrives.
            _ = PollQrStatusAsync(session, cts);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception)
        {
            ShowQrRetry("二维码生成失败，请检查网络后重试");
        }
        finally
        {
            if (ReferenceEquals(_qrCts, cts)) _qrStarting = false;
        }
    }

    /// <summary>轮询扫码状态</summary>
    private async Task PollQrStatusAsync(QrLoginService.QrSession session, CancellationTokenSource cts)
    {
        // Counts consecutive polls without a status; a non-cancel exception counts the same as a
        // null result.
        var failures = 0;
        while (!cts.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(1800, cts.Token);
            }
            catch (OperationCanceledException) { break; }

            QrLoginService.QrStatus? status = null;
            try
            {
                status = await _qrService.GetStatusAsync(session, cts.Token);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { }
            // Cancellation can happen while GetStatusAsync is in flight, and this check keeps a
            // stale session from updating the UI.
            if (cts.IsCancellationRequested) return;

            // Polls run every 1800 ms, so the network warning appears on the fourth failure in a
            // row, about 7.2 s in. It stays until a later status overwrites it, and any status
            // resets the count.
            if (status == null) { if (++failures == 4) QrStatusText.Text = "网络不稳定，正在重试…"; continue; }
            failures = 0;

            // Status -1 is handled before the switch and uses the server's error text when there
            // is one.
            if (status.Status == -1)
            {
                ShowQrRetry(status.Error ?? "登录码已失效，请刷新二维码");
                return;
            }

            // Status 1 and unknown values keep polling, 2 logs in, and 3 and 4 end the loop with
            // the refresh button shown.
            switch (status.Status)
            {
                case 1:
                    QrStatusText.Text = "已扫码，请在手机上确认登录";
                    break;
                case 2:
                    // A confirmed scan without a non-blank access token is not accepted as a
                    // login.
                    if (status.Login?.AccessToken == null || string.IsNullOrWhiteSpace(status.Login.AccessToken))
                    {
                        ShowQrRetry("登录信息无效，请刷新二维码重试");
                        return;
                    }
                    StopQrLogin();
                    // A QR login may carry no phone; the empty string makes CompleteLogin keep any
                    // stored UserPhone.
                    CompleteLogin(status.Login, status.Login.UserInfo?.Phone ?? "");
                    return;
                case 3:
                    ShowQrRetry("已在手机上取消登录");
                    return;
                case 4:
                    ShowQrRetry("二维码已过期，请刷新");
                    return;
                default:
                    QrStatusText.Text = "等待手机扫码…";
                    break;
            }
        }
    }

    private void StartQrCountdown(int seconds, CancellationTokenSource cts)
    {
        // Values below 1 are clamped to 1, so a zero or negative expiry still shows a countdown
        // and expires on the first tick.
        _qrSecondsLeft = Math.Max(1, seconds);
        QrExpireText.Text = $"二维码 {_qrSecondsLeft} 秒后过期";
        _qrTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _qrTimer.Tick += (_, _) =>
        {
            if (cts.IsCancellationRequested) { _qrTimer?.Stop(); return; }
            _qrSecondsLeft--;
            if (_qrSecondsLeft <= 0)
            {
                _qrTimer?.Stop();
                QrExpireText.Text = "";
                ShowQrRetry("二维码已过期，请刷新");
                // Cancelling the shared token when the countdown reaches zero also ends this
                // session's poll loop.
                cts.Cancel();
                return;
            }
            QrExpireText.Text = $"二维码 {_qrSecondsLeft} 秒后过期";
        };
        _qrTimer.Start();
    }

    private void ShowQrRetry(string message)
    {
        QrStatusText.Text = message;
        QrExpireText.Text = "";
        QrRefreshBtn.Visibility = Visibility.Visible;
    }

    private void QrRefresh_Click(object sender, RoutedEventArgs e)
    {
        // If the QR tab was not checked, setting it raises the Checked handler, which starts a
        // session first; while that start awaits, the _qrStarting guard makes the next call
        // return.
        if (TabQr.IsChecked != true) TabQr.IsChecked = true;
        _ = StartQrLoginAsync();
    }

    private void StopQrLogin()
    {
        // Any exception from Cancel is swallowed so that disposal, the timer stop and the field
        // resets still run.
        try { _qrCts?.Cancel(); } catch { }
        _qrCts?.Dispose();
        _qrCts = null;
        _qrTimer?.Stop();
        _qrTimer = null;
        _qrSession = null;
    }

    private static BitmapImage RenderQr(string content)
    {
        using var gen = new QRCodeGenerator();
        // Error-correction level Q, 6 pixels per module, with the quiet-zone border drawn around
        // the code.
        using var data = gen.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(data).GetGraphic(6, drawQuietZones: true);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the pixels during EndInit, so the memory stream can be disposed right
        // after. Freeze makes the bitmap read-only and usable from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        using (var ms = new System.IO.MemoryStream(png))
        {
            image.StreamSource = ms;
            image.EndInit();
            image.Freeze();
        }
        return image;
    }

    private void CompleteLogin(Models.UserLoginInfo info, string phone)
    {
        // The full login info is stored as JSON under UserLoginInfo; the stored phone is replaced
        // only when one is known.
        Preferences.Set("UserLoginInfo", JsonConvert.SerializeObject(info));
        if (!string.IsNullOrWhiteSpace(phone)) Preferences.Set("UserPhone", phone);

        Appsetting.AccessToken = info.AccessToken ?? "";
        Appsetting.userModel = info.UserInfo;
        Appsetting.IsLogin = true;
        // Static session state is set before RaiseSessionChanged so listeners read the new token
        // and user.
        Appsetting.RaiseSessionChanged();
        // Also ends any QR polling when the SMS route is the one that logged in.
        StopQrLogin();

        MainWindow.RefreshTopBarStatic();
        MainWindow.ShowToastStatic("登录成功");
        MainWindow.Navigate("create");
        // The hosting window is closed last, after the main window has refreshed and navigated.
        Window.GetWindow(this)?.Close();
    }

    private void Agreement_Click(object sender, MouseButtonEventArgs e)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://www.studio.example/agreement.html",
            UseShellExecute = true
        });
    }

    private void Privacy_Click(object sender, MouseButtonEventArgs e)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://www.studio.example/privacy.html",
            UseShellExecute = true
        });
    }
}
