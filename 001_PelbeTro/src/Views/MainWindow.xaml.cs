/*
 * Hosts the studio's page views in one ContentControl and reacts to the navigation, modal, toast
 * and tutorial events raised by the shared DesktopUi layer. The constructor fills two static
 * factory tables, one building pages by route key and one building dialog windows from a page type
 * name. It then subscribes to those events and opens the create page. Pages are built once per
 * window and kept in _viewCache, so switching back reuses the same instance. Static entry points
 * forward to the window held in _instance and do nothing when none exists, while top-bar badges
 * are filled by async membership, quota and model calls whose failures are swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Page = Microsoft.Maui.Controls.Page;
using PelbeTro.Controls;
using PelbeTro.Core;
using PelbeTro.Service;
using PelbeTro.Views.Dialogs;

namespace PelbeTro.Views
{
    /// <summary>
    /// 主窗口 —— 对应 MAUI 端的"路由壳"。
    /// 它做三件 MAUI 端不需要做的事：
    ///   1) 接住 DesktopUi.PushRequested/PopRequested（业务层调用导航）并切换 ContentHost；
    ///   2) 缓存每个一级页面的 UserControl，保证 "内容页" 之间切换时状态不丢（与 MAUI Tab 行为一致）；
    ///   3) 接住 ModalPushRequested 打开对应的 Dialog 视图（SetVideoTitle、SelectCharts…）。
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 当前活跃的 MainWindow 实例。
        /// 线程安全：本类所有 UI 代码都跑在 WPF Dispatcher 上，不会出现并发读写 _instance。
        /// </summary>
        private static MainWindow _instance;
        public static MainWindow CurrentInstance => _instance;

        public MainWindow()
        {
            InitializeComponent();
            // _instance is set before anything else so that Navigate("create") below, which goes
            // through the static entry point, already finds this window; each later MainWindow
            // replaces it, so the newest one receives all static calls.
            _instance = this;

            Services.ThemeService.ThemeChanged += OnThemeChanged;
            // Called once directly because ThemeChanged only reports later changes; the icon and
            // label have no text in XAML until this runs.
            UpdateThemeChrome();

            // Factories must exist before Navigate below, otherwise NavigateInternal finds no
            // factory for "create" and returns silently, leaving ContentHost empty.
            RegisterViews();
            RegisterModals();
            WireDesktopUi();
            RefreshTopBar();

            Navigate("create");

            // Started without awaiting so the constructor returns at once; the badges fill in when
            // the network calls finish.
            _ = RefreshVipAndQuotaAsync();
            ScheduleStartupUpdateCheck();
            Loaded += MainWindow_Loaded_Diag;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Queues the refresh on this window's Dispatcher so the named elements are touched on
            // the UI thread, whichever thread raises the event.
            Dispatcher.BeginInvoke((Action)UpdateThemeChrome);
        }

        private void UpdateThemeChrome()
        {
            bool isLight = Services.ThemeService.IsLight;
            if (ThemeIcon != null)
                ThemeIcon.Text = isLight ? "\uE706" : "\uE708";
            if (ThemeLabel != null)
                ThemeLabel.Text = isLight ? "白天" : "夜间";
            if (AuroraBackground != null)
                AuroraBackground.Opacity = isLight ? 0.6 : 0.72;
        }

        private void ThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            Services.ThemeService.Toggle();
        }

        private async void UpdateCheck_Click(object sender, RoutedEventArgs e)
        {
            // Holding Shift while clicking turns on testMode.
            await CheckForUpdateAsync(true, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        }

        private bool _checkingUpdate;

        /// <summary>
        /// manual decides whether failures and the "already latest" result are reported; the
        /// automatic daily check only shows something when an update is found.
        /// </summary>
        private async Task CheckForUpdateAsync(bool manual, bool testMode = false)
        {
            // Drops a second request while one is running, such as a click during the startup
            // check; the flag is reset in finally even when the check throws.
            if (_checkingUpdate) return;
            _checkingUpdate = true;
            try
            {
                // Task.Run with an async delegate is unwrapped by await, so result is the check
                // result itself, not a task.
                var result = await Task.Run(() =>
                {
                    // testMode passes the literal version string to CheckAsync; otherwise null is
                    // passed.
                    var version = testMode ? "0.0.1" : null;
                    return Service.StudioUpdateService.CheckAsync(System.Threading.CancellationToken.None, version);
                });

                // All three conditions must hold before the dialog is built, since it takes
                // result.Update as its argument.
                if (result.Success && result.HasUpdate && result.Update != null)
                {
                    // The dot stays visible after the dialog closes, marking that an update is
                    // available.
                    UpdateDot.Visibility = Visibility.Visible;
                    var dialog = new Views.Dialogs.StudioUpdateWindow(result.Update) { Owner = this };
                    dialog.ShowDialog();
                    return;
                }

                // Reached both on failure and when there is no update, so the dot is cleared in
                // both cases.
                UpdateDot.Visibility = Visibility.Collapsed;
                if (manual)
                {
                    if (!result.Success)
                        Ui.Error("检查更新失败", result.Error ?? "网络异常，请稍后再试");
                    else
                        Ui.Alert("检查更新", $"已是最新版本 v{Service.StudioUpdateService.CurrentVersion}");
                }
            }
            finally
            {
                _checkingUpdate = false;
            }
        }

        private void ScheduleStartupUpdateCheck()
        {
            // InvokeAsync runs the delegate on the UI thread, so the awaits resume there and any
            // update dialog opens on it.
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await Task.Delay(3000);
                    // The day is the local date as an eight-digit year-month-day string; if it
                    // equals the stored value, a check already ran that day and nothing happens.
                    var today = DateTime.Now.ToString("yyyyMMdd");
                    if (Microsoft.Maui.Storage.Preferences.Get("StudioUpdateLastCheckDay", string.Empty) == today)
                        return;
                    // The day is stored before checking, so a failed check is not retried until
                    // the next day; manual checks through the button are unaffected.
                    Microsoft.Maui.Storage.Preferences.Set("StudioUpdateLastCheckDay", today);
                    await CheckForUpdateAsync(false);
                }
                catch { }
            });
        }

        // ============================================================
        // ① 路由 → View/Window 映射
        // ============================================================
        private static readonly ConcurrentDictionary<string, Func<UserControl>> ViewFactories = new();
        /// <summary>
        /// Per-window cache: each key's view is built at most once per MainWindow, so its fields
        /// and bindings survive switching between pages.
        /// </summary>
        private readonly Dictionary<string, UserControl> _viewCache = new();

        /// <summary>
        /// Static and re-run by every constructor; assigning by key overwrites entries, so repeated
        /// calls still leave one factory per key.
        /// </summary>
        private static void RegisterViews()
        {
            ViewFactories["create"]     = () => new CreatVideoView();
            ViewFactories["story"]      = () => new StoryboardView();
            ViewFactories["agent"]      = () => new AgentJobView();
            ViewFactories["aichat"]     = () => new AIChatView();
            ViewFactories["timeseries"] = () => new TimeSeriesTaskView();
            ViewFactories["membership"] = () => new MembershipView();
            ViewFactories["upload"]     = () => new UploadContentView();
            ViewFactories["myvideo"]    = () => new MyVideoView();
        }

        // ============================================================
        // ② Modal 路由 → Window 映射
        // ============================================================
        private static readonly ConcurrentDictionary<string, Func<Page, Window>> ModalFactories = new();

        private static void RegisterModals()
        {
            ModalFactories["SetVideoTitlePopup"]      = _ => new SetVideoTitleWindow();
            ModalFactories["SelectChartsPopup"]       = _ => new SelectChartsWindow();
            ModalFactories["BackgroundEffects"]       = _ => new BackgroundEffectsWindow();
            ModalFactories["BackgroundSelectionPopup"]= _ => new BackgroundSelectionWindow();
            ModalFactories["MusicSelectPopup"]        = _ => new MusicSelectWindow();
            ModalFactories["SetVideoPopupDialog"]     = _ => new SetVideoWindow();
            ModalFactories["PopupDialog"]             = _ => new DataEntryWindow();
            ModalFactories["CardListEditorPopup"]     = _ => new CardListEditorWindow();
            ModalFactories["InsertCardPopupDialog"]   = _ => new InsertCardWindow(null);
            // The only factory that reads the page: it needs the DatasetId of a SeriesStylePage
            // and returns null for any other page type, which OpenModal treats as nothing to show.
            ModalFactories["SeriesStylePage"] = page =>
            {
                if (page is not Pages.SeriesStylePage sp) return null;
                return new SeriesStyleWindow(sp.DatasetId);
            };

            // 所有模态框关闭后刷新创作页统计与连续创作弹窗（对应 MAUI CreatVideoPage.OnAppearing）
            foreach (var key in ModalFactories.Keys.ToArray())
            {
                var original = ModalFactories[key];
                ModalFactories[key] = page =>
                {
                    // A null window gets no handler and is passed straight through.
                    var win = original(page);
                    if (win != null)
                        win.Closed += (_, _) => CreatVideoView.NotifyCreationChanged();
                    return win;
                };
            }
        }

        /// <summary>
        /// 跨层切页入口：供项目列表等业务逻辑调用。必须走当前 MainWindow 的 ContentHost，
        /// 不能用 Application.MainWindow（与频道列表同一窗口时可能指向别的窗口）。
        /// </summary>
        public static void Navigate(string key)
        {
            // Before any MainWindow exists the call is dropped.
            _instance?.NavigateInternal(key);
        }

        /// <summary>
        /// 若主窗口已显示，则把子窗口 Owner 挂到主窗口上。
        /// 登录/注册等认证窗口可能先于主窗口构造或打开，此时只应 ShowDialog 并走正常关闭流程，
        /// 不能把子窗口 Owner 指向尚未 Show 的主窗口再 Hide 自己（否则 dispose 时拿到 HWND=0）。
        /// </summary>
        public static void SetOwnerIfShown(Window win)
        {
            // IsLoaded is false during construction and before Show, so windows opened then get no
            // Owner.
            if (_instance != null && _instance.IsLoaded)
                win.Owner = _instance;
        }

        private void NavigateInternal(string key)
        {
            // The first visit builds the view through its factory and caches it; later visits
            // reuse it. An unknown key returns before ContentHost changes, so the current page
            // stays.
            if (!_viewCache.TryGetValue(key, out var view))
            {
                if (!ViewFactories.TryGetValue(key, out var factory)) return;
                view = factory();
                _viewCache[key] = view;
            }

            ContentHost.Content = view;

            // 一级页面出现：覆盖栈路由的 OnAppearing（连续创作、agent 列表刷新等）
            try
            {
                // Appearing hooks run on every navigation, cached or not; the view is checked
                // first, then its DataContext, and only one of them is called. An exception is
                // reported after ContentHost already shows the view.
                if (view is ISwitchablePage appearing)
                    appearing.OnPageAppearing();
                else if (view.DataContext is ISwitchablePage vmAppearing)
                    vmAppearing.OnPageAppearing();
            }
            catch (Exception ex)
            {
                Ui.Error("页面加载提示", ex.Message);
            }

            // 同步左侧导航高亮（避免调用方从 "我的" 跳回 "创作" 时按钮不高亮）
            _suppressNav = true;
            try
            {
                // _suppressNav is raised just before this so that setting IsChecked, which raises
                // Checked, does not call NavigateInternal again and rerun the hooks. aichat lights
                // NavCreate, and keys without a case, such as story or timeseries, leave the
                // buttons as they are.
                switch (key)
                {
                    case "create":     NavCreate.IsChecked = true; break;
                    case "agent":      NavAgent.IsChecked  = true; break;
                    case "aichat":     NavCreate.IsChecked = true; break;
                    case "myvideo":    NavMyVideo.IsChecked = true; break;
                    case "membership": NavMembership.IsChecked = true; break;
                    case "upload":     NavUpload.IsChecked = true; break;
                }
            }
            finally
            {
                _suppressNav = false;
            }
        }

        /// <summary>
        /// True only while NavigateInternal itself sets IsChecked; both nav handlers ignore events
        /// raised during that time.
        /// </summary>
        private bool _suppressNav;

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // 通过 Tag 直接驱动显示，比依赖 Click 事件可靠（左侧按钮被拖滚动条时也会触发）
            if (_suppressNav) return;
            if (sender is RadioButton rb && rb.Tag is string route && ContentHost != null)
                NavigateInternal(route);
        }

        /// <summary>
        /// Checked is raised only when a button changes to checked, while Click also arrives when
        /// the already checked button is clicked again, so NavigateInternal reruns with the cached
        /// view and its appearing hook.
        /// </summary>
        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressNav) return;
            if (sender is RadioButton rb && rb.Tag is string route && ContentHost != null)
                NavigateInternal(route);
        }

        // ============================================================
        // ③ DesktopUi 事件订阅
        // ============================================================
        private void WireDesktopUi()
        {
            // Pushes map the page type name through KeyOf, and an unmatched name is used
            // unchanged, so it only navigates if it equals a registered key. Pops always return to
            // the create page, not to a previous one.
            DesktopUi.PushRequested    += (_, page) => NavigateInternal(KeyOf(page.GetType().Name));
            DesktopUi.PopRequested     += (_, _)    => NavigateInternal("create");
            // Both spellings of the creat route and the parent route ".." go to create; any other
            // route string is used directly as a view key.
            DesktopUi.RouteRequested   += (_, route) =>
            {
                if (route == "//creat" || route == "creat") NavigateInternal("create");
                else if (route == "..")                     NavigateInternal("create");
                else                                        NavigateInternal(route);
            };
            DesktopUi.ModalPushRequested += (_, page) => OpenModal(page);
            DesktopUi.ModalPopRequested  += (_, _)    => { /* Dialog 自关闭，无需处理 */ };
            DesktopUi.ToastRequested     += (_, msg) => ShowToast(msg);

            // Tutorial text and focus requests reach the AI chat view only when it is the page
            // currently shown; otherwise they are ignored.
            DesktopUi.AiChatFillInputRequested += (_, text) =>
                (ContentHost.Content as AIChatView)?.FillInputFromTutorial(text);
            DesktopUi.AiChatFocusInputRequested += (_, _) =>
                (ContentHost.Content as AIChatView)?.FocusInputFromTutorial();
        }

        /// <summary>page.GetType().Name → 内嵌视图 key</summary>
        private static string KeyOf(string typeName) => typeName switch
        {
            "CreatVideoPage"         => "create",
            "AIChatPage"             => "aichat",
            "TimeSeriesTaskPage"     => "timeseries",
            "MembershipCenterPage"   => "membership",
            "UploadContentPage"      => "upload",
            "LoginPage"              => "create", // 登录页由顶栏入口打开模态
            _                        => typeName
        };

        private void OpenModal(Page page)
        {
            // The modal key is the page's runtime type name, matched against the names registered
            // in RegisterModals.
            var key = page.GetType().Name;
            if (!ModalFactories.TryGetValue(key, out var factory))
            {
                Ui.Error("提示", "桌面端暂未实现该弹窗：" + key);
                return;
            }

            // This is the wrapped factory, so the returned window already carries the Closed
            // handler.
            var win = factory(page);
            if (win == null) return;
            win.Owner = this;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // ShowDialog blocks until the dialog closes, and its Closed handler then calls
            // NotifyCreationChanged.
            win.ShowDialog();
        }

        /// <summary>
        /// 任意位置调用：在当前主窗口上显示 Toast；主窗口不存在时忽略。
        /// </summary>
        public static void ShowToastStatic(string msg)
        {
            _instance?.ShowToast(msg);
        }

        // ============================================================
        // ④ 简易 Toast
        // ============================================================
        public void ShowToast(string msg)
        {
            ToastText.Text = msg;
            // Fades in over 180 ms from the current opacity, so a new message during a fade-out
            // brings the toast back to full.
            ToastHost.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));

            // Toast 计时器用 WPF DispatcherTimer 挂在自身 Dispatcher
            _toastTimer ??= new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2.6)
            };
            // The timer is created once and reused; after 2.6 s the tick stops it and fades the
            // toast out over 400 ms.
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer.Stop();
                ToastHost.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, TimeSpan.FromMilliseconds(400)));
            };
            _toastTimer.Start();
        }

        private System.Windows.Threading.DispatcherTimer _toastTimer;

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles maximize and returns before DragMove, which is only called
            // while the left button is still down because WPF throws otherwise.
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
                return;
            }
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void BtnMaximize_Click(object sender, RoutedEventArgs e) => ToggleMaximize();
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void ToggleMaximize()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>窗口级静态入口：主窗口未创建时安静跳过（如登录弹窗在主窗口前打开），登录成功后主窗口加载会再刷新一次。</summary>
        public static void RefreshTopBarStatic()
        {
            // 登录 / 支付后会员状态可能已变：清掉 AI 额度闸门的 VIP 缓存，并重拉 VIP / 额度徽章
            Services.AiQuotaGate.InvalidateVipCache();
            _instance?.RefreshTopBar();
            _ = _instance?.RefreshVipAndQuotaAsync();
        }

        // ============================================================
        // ⑤ 用户名 / 登录 / VIP / 配额
        // ============================================================
        public void RefreshTopBar()
        {
            // Logged-in needs both the flag and a user model, so a flag left true without a model
            // shows as logged out.
            bool logged = Appsetting.IsLogin && Appsetting.userModel != null;
            // Prefers NickName and falls back to Name when the nickname is blank.
            UserNameText.Text = logged
                ? (string.IsNullOrWhiteSpace(Appsetting.userModel.NickName)
                    ? Appsetting.userModel.Name
                    : Appsetting.userModel.NickName)
                : "未登录";

            if (LogoutLabel != null)
            {
                LogoutLabel.Text = logged ? "退出登录" : "登录";
                LogoutIcon.Text = logged ? "⎋" : "👤";
                BtnLogout.ToolTip = logged ? "退出当前账号" : "登录云映账号";
            }

            // Logging out hides both badges here; showing them again is left to
            // RefreshVipAndQuotaAsync.
            if (!logged)
            {
                if (QuotaBadge != null) QuotaBadge.Visibility = Visibility.Collapsed;
                if (VipBadge != null) VipBadge.Visibility = Visibility.Collapsed;
            }
        }

        public static void ShowLoginWindow()
        {
            // Static so it can run before any MainWindow exists. The white fallback covers having
            // no current Application or a resource that is not a Brush.
            var win = new Window
            {
                Title = "登录云映",
                Width = 900,
                Height = 620,
                SizeToContent = SizeToContent.Manual,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                // 不直接绑定 Owner：主窗口构造完成后弹登录，Owner.Dispose 顺序错会导致 HWND=0
                Background = System.Windows.Application.Current?.FindResource("BrushWindowBg") as Brush ?? Brushes.White,
                Content = new LoginView(),
            };
            SetOwnerIfShown(win);
            // ShowDialog blocks until login closes; the badges are then refreshed without
            // awaiting, whether or not login succeeded.
            win.ShowDialog();
            _instance?.RefreshVipAndQuotaAsync();
        }

        public async Task RefreshVipAndQuotaAsync()
        {
            // Runs first and swallows its own errors, so the model label is set even when the
            // steps below fail.
            await RefreshModelBadgeAsync();

            try
            {
                var token = Appsetting.AccessToken;
                // No token means no session: both badges are hidden and no network call is made.
                if (string.IsNullOrWhiteSpace(token))
                {
                    QuotaBadge.Visibility = Visibility.Collapsed;
                    VipBadge.Visibility = Visibility.Collapsed;
                    return;
                }

                // 先查会员，再决定是否显示 AI 额度（对齐 MAUI CreatVideoPage.RefreshMembershipAndQuotaAsync）
                var membershipApi = new Service.Membership.MembershipApi();
                var memberStatus = await membershipApi.GetCurrentStatusAsync(token);
                // A null status counts as not VIP, and VIP also requires the membership not to be
                // expired.
                var isVip = memberStatus?.IsVip == true && !memberStatus.IsExpired;
                VipBadge.Visibility = isVip ? Visibility.Visible : Visibility.Collapsed;

                // VIP hides the quota badge and skips the quota request.
                if (isVip)
                {
                    QuotaText.Text = "";
                    QuotaBadge.Visibility = Visibility.Collapsed;
                    return;
                }

                var quota = await Services.AiQuotaService.TryGetRemainingAsync();
                // Shown only when the quota exists and has counts. For example, 3 remaining of 10
                // shows 3/10 in cyan, while 0 of 10 switches the text, icon and border to the
                // danger brush and changes the tooltip.
                if (quota != null && quota.Value.HasCounts)
                {
                    var r = quota.Value;
                    QuotaText.Text = $"{r.RemainingCount}/{r.TotalQuota}";
                    QuotaBadge.Visibility = Visibility.Visible;
                    var exhausted = r.RemainingCount <= 0;
                    var fg = (Brush)FindResource(exhausted ? "BrushDanger" : "BrushCyan");
                    QuotaText.Foreground = fg;
                    QuotaIcon.Fill = fg;
                    QuotaBadge.BorderBrush = (Brush)FindResource(exhausted ? "BrushDanger" : "BrushGlassBorder");
                    QuotaBadge.ToolTip = exhausted
                        ? "今日 AI 额度已用完，点击开通会员无限使用"
                        : $"今日 AI 额度剩余 {r.RemainingCount} 次（共 {r.TotalQuota} 次），点击查看会员权益";
                    return;
                }

                // Without quota data the badge is hidden.
                QuotaText.Text = "";
                QuotaBadge.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // 配额/会员刷新失败不阻塞主流程
            }
        }

        private async Task RefreshModelBadgeAsync()
        {
            try
            {
                var chatService = new Service.AI.AIChatService();
                await chatService.RefreshCurrentAiConfigAsync();
                var name = Service.AI.AIChatService.CurrentModelName;
                // A blank name or the loading placeholder falls back to the default-model label,
                // as does any exception.
                ModelText.Text = string.IsNullOrWhiteSpace(name) || name == "加载中..."
                    ? "默认模型"
                    : name;
            }
            catch
            {
                ModelText.Text = "默认模型";
            }
        }

        private void VipBadge_Click(object sender, MouseButtonEventArgs e) => NavigateInternal("membership");
        private void QuotaBadge_Click(object sender, MouseButtonEventArgs e) => NavigateInternal("membership");

        private void UserName_Click(object sender, MouseButtonEventArgs e)
        {
            // Only opens login when logged out; clicking the name while logged in does nothing.
            if (!Appsetting.IsLogin)
                ShowLoginWindow();
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            // The same button logs in when there is no session.
            if (!Appsetting.IsLogin)
            {
                ShowLoginWindow();
                return;
            }

            if (!Ui.Confirm("退出登录", "确定退出当前账号吗？退出后需要重新登录才能发布作品。"))
                return;

            try
            {
                // Session state is cleared before RaiseSessionChanged and RefreshTopBar, so both
                // read the logged-out values.
                Microsoft.Maui.Storage.Preferences.Remove("UserLoginInfo");
                Appsetting.AccessToken = "";
                Appsetting.userModel = null;
                Appsetting.IsLogin = false;
                Appsetting.RaiseSessionChanged();

                // Badges are hidden directly because RefreshVipAndQuotaAsync is not called here.
                VipBadge.Visibility = Visibility.Collapsed;
                QuotaText.Text = "";
                QuotaBadge.Visibility = Visibility.Collapsed;
                RefreshTopBar();
                ShowToast("已退出登录");
                NavigateInternal("create");
            }
            catch (Exception ex)
            {
                Ui.Error("提示", "退出登录报错：" + ex.Message);
            }
        }

        // ==================== 自定义窗口边框诊断 ====================
        // 窗口加载后记录窗口、根元素、屏幕尺寸、DPI 与关键按钮位置，
        // 追加写到 %APPDATA%\PelbeTro\layout2.log
        private void MainWindow_Loaded_Diag(object sender, RoutedEventArgs e)
        {
            try
            {
                var rootFE = Content as FrameworkElement;
                var presentationSource = System.Windows.PresentationSource.FromVisual(this);
                // Runs on Loaded, when actual sizes and positions exist. M11 is the device-pixel
                // scale, for example 1.00 at 96 DPI and 1.50 at 144 DPI, or 0 when there is no
                // presentation source.
                var dpi = presentationSource?.CompositionTarget?.TransformToDevice.M11 ?? 0.0;
                // Each position is the element's top-left corner translated into window
                // coordinates.
                var closeBtn = BtnClose.TranslatePoint(new Point(0, 0), this);
                var themeBtn = ThemeToggle.TranslatePoint(new Point(0, 0), this);
                var userBtn = UserNameText.TranslatePoint(new Point(0, 0), this);
                var log = $"[{DateTime.Now:HH:mm:ss}] win={ActualWidth:F0}x{ActualHeight:F0} " +
                        $"root={rootFE?.ActualWidth:F0}x{rootFE?.ActualHeight:F0} " +
                        $"screen={SystemParameters.PrimaryScreenWidth:F0}x{SystemParameters.PrimaryScreenHeight:F0} " +
                        $"dpi={dpi:F2} close={closeBtn.X:F0},{closeBtn.Y:F0} theme={themeBtn.X:F0} user={userBtn.X:F0}{Environment.NewLine}";
                var logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelbeTro", "layout2.log");
                // Each load appends one line, and any failure is swallowed so logging never blocks
                // the window.
                System.IO.File.AppendAllText(logPath, log);
            }
            catch { /* 诊断代码不得阻断主窗口 */ }
        }
    }
}
