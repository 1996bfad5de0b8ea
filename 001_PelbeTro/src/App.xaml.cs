/*
 * Starts the desktop host in a fixed order. The constructor hooks two global exception handlers
 * that append to a crash.log under the roaming application data folder. OnStartup then registers
 * services with DependencyService and creates MAUI-style Application, Shell and placeholder Page
 * statics. It restores a saved login into Appsetting and sets a CJK-capable typeface for
 * LiveCharts. Only after that does it apply the theme and create MainWindow, so views built later
 * find these statics and services already in place.
 */
using Microsoft.Maui.Controls;
using PelbeTro.Core;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.AI;
using PelbeTro.Service.Audio;
using PelbeTro.Service.GetClassify;
using PelbeTro.Service.Membership;
using PelbeTro.Service.ReportException;
using PelbeTro.Service.SendPhone;
using PelbeTro.Service.MusicService;
using PelbeTro.Services;
using PelbeTro.Views;
using SkiaSharp;
using System;
using System.IO;
using System.Windows;
using Microsoft.Maui.Storage;

namespace PelbeTro;

/// <summary>
/// 应用入口（WPF 主机侧）。
/// 启动顺序：建目录 → 服务注册 → 初始化 MAUI 兼容壳状态并恢复登录态 →
/// LiveCharts 中文字体 → 主题 → 启动 WPF 主窗口。
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>WPF 主窗口引用。</summary>
    public static MainWindow? ShellWindow { get; private set; }

    public App()
    {
        // 兜底：任何未处理异常都不闪退
        DispatcherUnhandledException += (_, args) =>
        {
            // LogCrash runs before the dialog, so the exception is recorded even if showing the
            // message box throws; the empty catch keeps a failing dialog from raising a second
            // exception inside this handler.
            LogCrash("DispatcherUnhandledException", args.Exception);
            try
            {
                MessageBox.Show(
                    "操作出现异常，已为你拦截（程序继续运行）：\n\n" + args.Exception.Message +
                    "\n\n详细信息已记录到 crash.log",
                    "数据视频创作台", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch
            {
            }

            args.Handled = true; // 标记已处理，程序继续运行
        };

        // Exceptions from non-UI threads arrive here, where there is no Handled flag, so this
        // handler can only log before the runtime ends the process; a non-Exception object becomes
        // null and only the source line is written.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            LogCrash("AppDomain.UnhandledException", args.ExceptionObject as Exception);
        };
    }

    /// <summary>
    /// 启动入口：先建好 MAUI 兼容壳对象，再创建 WPF 主窗口。
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        Appsetting.UseServerFromEnvironment();
        FileSystem.EnsureDirectories();

        RegisterServices();
        InitShimState();
        LiveChartsConfig();

        base.OnStartup(e);

        // 主题必须在任何视图构造之前应用（主线程）
        ThemeService.Initialize();

        // ShellWindow keeps a typed static reference for other code, and assigning it to
        // Application.MainWindow as well makes WPF's own property return the same window.
        ShellWindow = new MainWindow();
        MainWindow = ShellWindow;
        ShellWindow.Show();
    }

    private static void LogCrash(string source, Exception? ex)
    {
        try
        {
            // Each entry is a local timestamp, the source name, ex.ToString() (empty for null) and
            // a blank line; the folder is created on demand, and every failure is swallowed
            // because this runs inside crash handlers.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelbeTro");
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "crash.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}\n{ex}\n\n");
        }
        catch
        {
        }
    }

    /// <summary>MAUI Shim 状态初始化。</summary>
    private static void InitShimState()
    {
        // Filling these statics means later reads of Application.Current, Shell.Current, MainPage
        // and Appsetting.CurrentPage get an instance instead of null.
        Microsoft.Maui.Controls.Application.Current = new Microsoft.Maui.Controls.Application();
        Microsoft.Maui.Controls.Shell.Current = new Microsoft.Maui.Controls.Shell();

        // 用一个空的 Page 占位，供访问 MainPage 的代码使用。
        Microsoft.Maui.Controls.Application.Current.MainPage = new Microsoft.Maui.Controls.Page();
        Appsetting.CurrentPage = Microsoft.Maui.Controls.Application.Current.MainPage;

        // 启动时恢复登录态（IsLogin / userModel / AccessToken）
        try
        {
            // A missing or blank preference leaves Appsetting at its logged-out defaults, and
            // malformed JSON is swallowed by the catch with the same result.
            var tempData = Microsoft.Maui.Storage.Preferences.Get("UserLoginInfo", null, null);
            if (!string.IsNullOrWhiteSpace(tempData))
            {
                var loginInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.UserLoginInfo>(tempData);
                if (loginInfo != null)
                {
                    Appsetting.AccessToken = loginInfo.AccessToken ?? "";
                    Appsetting.userModel = loginInfo.UserInfo;
                    // Login state comes only from the token, so a saved user with a null or empty
                    // token still counts as logged out.
                    Appsetting.IsLogin = !string.IsNullOrEmpty(Appsetting.AccessToken);
                }
            }
        }
        catch
        {
        }
    }

    private static void RegisterServices()
    {
        // Every interface is mapped to a type except ITtsService, which is bound to the existing
        // WindowsTtsService.Instance object.
        DependencyService.Register<IReportException, ReportException>();
        DependencyService.Register<ITtsService>(WindowsTtsService.Instance);
        DependencyService.Register<ILogin, Login>();
        DependencyService.Register<IUploadVideo, UploadVideo>();
        DependencyService.Register<IGetClassify, GetClassify>();
        DependencyService.Register<IMembershipApi, MembershipApi>();
        DependencyService.Register<IMembershipProductService, MembershipProductService>();
        DependencyService.Register<IAIChatService, AIChatService>();
        DependencyService.Register<IMusicService, MusicService>();
        DependencyService.Register<IAudioService, AudioService>();
    }

    /// <summary>
    /// LiveCharts 全局 SKTypeface ——用 SKFontManager.MatchCharacter('汉')
    /// 自动找可用中文字体；找不到时用 LiveCharts 自己的默认字体。
    /// </summary>
    private static void LiveChartsConfig()
    {
        // Any failure in font lookup or LiveCharts configuration is swallowed, so a missing font
        // never stops startup.
        try
        {
            var typeface = SKFontManager.Default.MatchCharacter('汉');
            if (typeface != null)
            {
                LiveChartsCore.LiveCharts.Configure(config =>
                    LiveChartsCore.SkiaSharpView.LiveChartsSkiaSharp.HasGlobalSKTypeface(config, typeface));
            }
        }
        catch (Exception)
        {
            // 失败时使用 LiveCharts 自带的兜底字体
        }
    }
}
