/*
 * Generates posting copy for three platforms from one AI call and saves the video's remote file to
 * a local folder. On load, and again on each Generate click, AiQuotaGate is checked before
 * DistributionService is called. Only a non-null result fills the nine text boxes and then
 * consumes quota, so empty or failed generations cost nothing. Copy buttons join one platform's
 * title, description and tags for the clipboard, and open buttons pass a fixed upload URL to the
 * shell. Download streams the video URL into a timestamped file under the user's Videos folder and
 * then selects it in Explorer.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using PelbeTro.Core;
using PelbeTro.Models;
using PelbeTro.Services;

namespace PelbeTro.Views.Dialogs;

public partial class DistributeWindow : Window
{
    /// <summary>
    /// Static, so every dialog instance reuses one client and its connection pool.
    /// </summary>
    private static readonly HttpClient DownloadHttp = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    private readonly MyVideoItemModel _item;
    private bool _downloadedOnce;

    /// <summary>
    /// Throws on a null item; generation is started from Loaded rather than here, so the quota
    /// check runs once the window and its controls exist.
    /// </summary>
    public DistributeWindow(MyVideoItemModel item)
    {
        InitializeComponent();
        _item = item ?? throw new ArgumentNullException(nameof(item));
        VideoTitleText.Text = string.IsNullOrWhiteSpace(item.Title) ? "(无标题)" : item.Title;

        Loaded += async (_, _) => await EnsureQuotaThenGenerateAsync();
    }

    private async System.Threading.Tasks.Task EnsureQuotaThenGenerateAsync()
    {
        // A refusal on open disables Generate, so the user cannot retry in this dialog.
        if (!await AiQuotaGate.EnsureCanUseAsync(
            "今日 AI 额度已用完，无法生成分发文案",
            "开通会员可无限使用 AI 数据功能。"))
        {
            StatusText.Text = "今日 AI 额度已用完";
            GenerateBtn.IsEnabled = false;
            return;
        }

        await GenerateAsync();
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        // The click path re-checks quota on every press; a refusal leaves the button enabled.
        if (!await AiQuotaGate.EnsureCanUseAsync(
            "今日 AI 额度已用完，无法生成分发文案",
            "开通会员可无限使用 AI 数据功能。"))
            return;

        await GenerateAsync();
    }

    /// <summary>
    /// The button stays disabled for the whole call and is re-enabled in finally, which also blocks
    /// overlapping generations.
    /// </summary>
    private async System.Threading.Tasks.Task GenerateAsync()
    {
        GenerateBtn.IsEnabled = false;
        StatusText.Text = "AI 正在生成抖音 / B 站两套文案...";
        try
        {
            var copy = await DistributionService.GenerateAsync(_item.Title, _item.Description);
            // A null result changes only the status: the boxes keep their earlier text and no
            // quota is consumed.
            if (copy == null)
            {
                StatusText.Text = "AI 没有返回可用文案，可点「AI 生成文案」重试";
                return;
            }
            DouyinTitleBox.Text = copy.DouyinTitle;
            DouyinDescBox.Text = copy.DouyinDescription;
            DouyinTagsBox.Text = copy.DouyinTags;
            BiliTitleBox.Text = copy.BilibiliTitle;
            BiliDescBox.Text = copy.BilibiliDescription;
            BiliTagsBox.Text = copy.BilibiliTags;
            WechatTitleBox.Text = copy.WechatTitle;
            WechatDescBox.Text = copy.WechatDescription;
            WechatTagsBox.Text = copy.WechatTags;
            // Quota is charged only after all nine boxes are filled; an exception thrown before
            // this line leaves the quota untouched.
            await AiQuotaGate.ConsumeAsync();
            StatusText.Text = "已生成，可直接复制或打开投稿页";
            if (Application.Current?.MainWindow is MainWindow mw)
                mw.RefreshVipAndQuotaAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "生成失败：" + ex.Message;
        }
        finally
        {
            GenerateBtn.IsEnabled = true;
        }
    }

    private void CopyDouyin_Click(object sender, RoutedEventArgs e)
        => CopyText($"{DouyinTitleBox.Text}\n\n{DouyinDescBox.Text}\n\n{DouyinTagsBox.Text}", "抖音");

    private void CopyBilibili_Click(object sender, RoutedEventArgs e)
        => CopyText($"{BiliTitleBox.Text}\n\n{BiliDescBox.Text}\n\n{BiliTagsBox.Text}", "B 站");

    private void CopyWechat_Click(object sender, RoutedEventArgs e)
        => CopyText($"{WechatTitleBox.Text}\n\n{WechatDescBox.Text}\n\n{WechatTagsBox.Text}", "视频号");

    /// <summary>
    /// Trim drops separators left by empty parts: with an empty title, "\n\ndesc\n\ntags" becomes
    /// "desc\n\ntags". Clipboard errors are reported to the user and leave the status unchanged.
    /// </summary>
    private void CopyText(string text, string platform)
    {
        try
        {
            Clipboard.SetText(text.Trim());
            StatusText.Text = "已复制" + platform + "文案，粘贴到投稿页即可";
        }
        catch (Exception ex)
        {
            Ui.Error("复制失败", ex.Message);
        }
    }

    private void OpenDouyin_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://creator.douyin.com/creator-micro/content/upload");

    private void OpenBilibili_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://member.bilibili.com/platform/upload/video/frame");

    private void OpenWechat_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://channels.weixin.qq.com/platform/post/create");

    /// <summary>
    /// UseShellExecute passes the URL to the default browser instead of trying to start it as a
    /// program.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Ui.Error("无法打开浏览器", ex.Message);
        }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_item.Url))
        {
            Ui.Error("提示", "这条作品没有可用的视频地址。");
            return;
        }

        DownloadBtn.IsEnabled = false;
        StatusText.Text = "正在下载视频...";
        try
        {
            string saveDir = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos),
                "PelbeTro", "distribute");
            Directory.CreateDirectory(saveDir);

            string baseName = SanitizeFileName(_item.Title);
            // The extension comes from the URL path only, so a query string is ignored:
            // ".../clip.mov?x=1" gives ".mov", and a path with no extension gets ".mp4". An
            // invalid URL throws here and is reported by the catch below.
            string ext = System.IO.Path.GetExtension(new Uri(_item.Url).AbsolutePath);
            if (string.IsNullOrWhiteSpace(ext))
                ext = ".mp4";
            // A second-level timestamp keeps repeated downloads of the same title from overwriting
            // each other.
            string target = System.IO.Path.Combine(
                saveDir,
                $"{baseName}_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");

            // ResponseHeadersRead streams the body to disk without buffering it in memory, and a
            // non-success status throws before any file is created.
            using var response = await DownloadHttp.GetAsync(_item.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync())
            await using (var output = File.Create(target))
            {
                await input.CopyToAsync(output);
            }

            _downloadedOnce = true;
            StatusText.Text = "已下载：" + target;

            // If Explorer fails to start, the error is ignored because the file is already saved.
            try
            {
                Process.Start(new ProcessStartInfo("explorer.exe")
                {
                    Arguments = $"/select,\"{target}\"",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "下载失败：" + ex.Message;
            Ui.Error("下载失败", ex.Message);
        }
        finally
        {
            DownloadBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// An empty title gets a fixed default name, each invalid character becomes "_", and the result
    /// is cut to 50 UTF-16 chars, so "a/b:c" gives "a_b_c".
    /// </summary>
    private static string SanitizeFileName(string title)
    {
        string name = string.IsNullOrWhiteSpace(title) ? "糯包谷视频" : title.Trim();
        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        if (name.Length > 50)
            name = name.Substring(0, 50);
        return name;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
