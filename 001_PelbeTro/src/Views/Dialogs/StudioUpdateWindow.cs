/*
 * Shows one found update, built in code: the new and current versions and the release notes. The
 * update button downloads the installer through StudioUpdateService into its cache folder with a
 * progress bar, then runs it and closes this window. When the
 * download or the start fails, the official download page is offered instead. A forced update
 * hides the "later" button.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTro.Core;
using PelbeTro.Service;

namespace PelbeTro.Views.Dialogs;

public class StudioUpdateWindow : Window
{
    private readonly StudioUpdateInfo _info;
    private readonly Button _updateBtn;
    private readonly Button _pageBtn;
    private readonly Button _laterBtn;
    private readonly ProgressBar _progress;
    private readonly TextBlock _statusText;
    /// <summary>Cancels a running download when the window closes.</summary>
    private readonly CancellationTokenSource _cts = new();

    public StudioUpdateWindow(StudioUpdateInfo info)
    {
        _info = info;
        Title = "发现新版本";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Background = (Brush)Application.Current.Resources["BrushPanel"];

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = $"发现新版本 v{info.LatestVersion}",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.Resources["BrushText"],
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"当前版本 v{StudioUpdateService.CurrentVersion}" + (info.ForceUpdate ? " · 此版本需要更新后才能继续使用" : ""),
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["BrushTextDim"],
            Margin = new Thickness(0, 4, 0, 12)
        });
        panel.Children.Add(new ScrollViewer
        {
            MaxHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(info.Description) ? "修复已知问题，提升稳定性。" : info.Description,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["BrushText"],
            }
        });

        _progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
        _statusText = new TextBlock
        {
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["BrushTextDim"],
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(_progress);
        panel.Children.Add(_statusText);

        _laterBtn = new Button { Content = "稍后再说", Style = (Style)Application.Current.Resources["BtnSecondary"], Margin = new Thickness(0, 0, 8, 0) };
        _pageBtn = new Button { Content = "打开下载页", Style = (Style)Application.Current.Resources["BtnSecondary"], Margin = new Thickness(0, 0, 8, 0) };
        _updateBtn = new Button { Content = "立即更新", Style = (Style)Application.Current.Resources["BtnPrimary"] };
        _laterBtn.Visibility = info.ForceUpdate ? Visibility.Collapsed : Visibility.Visible;
        _laterBtn.Click += (_, _) => Close();
        _pageBtn.Click += (_, _) => OpenDownloadPage();
        _updateBtn.Click += async (_, _) => await DownloadAndRunAsync();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        buttons.Children.Add(_laterBtn);
        buttons.Children.Add(_pageBtn);
        buttons.Children.Add(_updateBtn);
        panel.Children.Add(buttons);

        Content = panel;
        Closed += (_, _) => _cts.Cancel();
    }

    private async System.Threading.Tasks.Task DownloadAndRunAsync()
    {
        _updateBtn.IsEnabled = false;
        _progress.Visibility = Visibility.Visible;
        _progress.Value = 0;
        _statusText.Text = "正在下载安装包...";

        // Progress<T> reports back on the UI thread it was created on.
        var progress = new Progress<double>(p =>
        {
            _progress.Value = p;
            _statusText.Text = $"正在下载安装包... {p:0}%";
        });
        var (success, localPath, error) = await StudioUpdateService.DownloadInstallerAsync(_info, progress, _cts.Token);
        if (!IsLoaded) return;

        if (success && localPath != null && StudioUpdateService.RunInstaller(localPath))
        {
            Ui.Alert("开始更新", "安装程序已启动，请按提示完成更新。");
            Close();
            return;
        }

        _updateBtn.IsEnabled = true;
        _updateBtn.Content = "重试";
        _statusText.Text = success ? "无法启动安装程序。" : "下载失败：" + error;
        if (Ui.Confirm("更新失败", (success ? "安装程序没有启动" : "安装包下载失败：" + error) + "\n\n要打开官方下载页手动下载吗？"))
            OpenDownloadPage();
    }

    /// <summary>服务端给的安装包地址打不开时，退回官方下载页。</summary>
    private void OpenDownloadPage()
    {
        if (!StudioUpdateService.OpenDownloadUrl(_info.DownloadUrl) &&
            !StudioUpdateService.OpenDownloadUrl(StudioUpdateService.OfficialDownloadPageUrl))
        {
            Ui.Error("打开失败", "无法打开浏览器，请手动访问：" + StudioUpdateService.OfficialDownloadPageUrl);
        }
    }
}
