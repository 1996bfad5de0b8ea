/*
 * Publishes a video in three network steps, each needing the one before: upload the cover, upload
 * the video, then release content using both returned URLs. The file paths come from file dialogs
 * and are kept in fields, and the path boxes only display them. The category list loads without
 * waiting when the control is built. If loading fails, the status text becomes a clickable retry.
 * Validation runs before any network call, and the button and progress bar are restored on every
 * exit.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelbeTro.Core;
using PelbeTro.Models;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.GetClassify;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace PelbeTro.Views;

public partial class UploadContentView : UserControl, IRefreshablePage
{
    private string? _videoPath;
    private string? _coverPath;
    private readonly IUploadVideo _upload = new UploadVideo();

    public UploadContentView()
    {
        InitializeComponent();
        // The task is discarded, but LoadClassifyAsync catches every exception inside its own
        // body, so none are left unobserved.
        _ = LoadClassifyAsync();
    }

    public void OnPageAppearing() { }

    private async Task LoadClassifyAsync()
    {
        try
        {
            ClassifyStatus.Text = "分区加载中…";
            // This resets the hand cursor left by an earlier failed load.
            ClassifyStatus.Cursor = null;
            // The box stays disabled while loading so nothing can be picked from a stale or empty
            // list.
            ClassifyBox.IsEnabled = false;
            var result = await new GetClassify().ClassifyFromWeb();
            if (result?.Data != null && result.Data.Count > 0)
            {
                // 深拷贝分区列表
                var items = JsonConvert.DeserializeObject<List<ClassifyModel>>(JsonConvert.SerializeObject(result.Data)) ?? new List<ClassifyModel>();
                ClassifyBox.ItemsSource = items;
                ClassifyBox.IsEnabled = true;
                // Preselecting the first category lets Upload_Click find a category without the
                // user touching the box.
                if (items.Count > 0) ClassifyBox.SelectedIndex = 0;
                ClassifyStatus.Text = "";
            }
            else
            {
                ClassifyStatus.Text = "分区加载失败，点此重试";
                ClassifyStatus.Cursor = System.Windows.Input.Cursors.Hand;
                // Removing the handler before adding it keeps exactly one subscription after
                // repeated failures. Without this, one click would start several loads at once.
                ClassifyStatus.MouseLeftButtonDown -= ClassifyStatus_Retry;
                ClassifyStatus.MouseLeftButtonDown += ClassifyStatus_Retry;
            }
        }
        catch
        {
            ClassifyStatus.Text = "分区加载失败，点此重试";
            ClassifyStatus.Cursor = System.Windows.Input.Cursors.Hand;
            ClassifyStatus.MouseLeftButtonDown -= ClassifyStatus_Retry;
            ClassifyStatus.MouseLeftButtonDown += ClassifyStatus_Retry;
        }
    }

    private async void ClassifyStatus_Retry(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        await LoadClassifyAsync();
    }

    private void PickVideo_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "选择视频文件", Filter = "视频 (*.mp4)|*.mp4" };
        if (dlg.ShowDialog() == true) { _videoPath = dlg.FileName; VideoPathBox.Text = dlg.FileName; }
    }

    private void PickCover_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "选择封面图片", Filter = "图片 (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
        if (dlg.ShowDialog() == true) { _coverPath = dlg.FileName; CoverPathBox.Text = dlg.FileName; }
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in this order, and the first one that fails shows its message and stops. Only
        // input that passes every check reaches the network.
        if (!Appsetting.IsLogin) { Ui.Error("提示", "请先登录"); return; }
        if (string.IsNullOrEmpty(_videoPath) || !File.Exists(_videoPath)) { Ui.Error("提示", "请选择视频文件"); return; }
        if (string.IsNullOrEmpty(_coverPath) || !File.Exists(_coverPath)) { Ui.Error("提示", "请选择封面图片"); return; }
        if (string.IsNullOrWhiteSpace(TitleBox.Text)) { Ui.Error("提示", "请填写标题"); return; }
        if (string.IsNullOrWhiteSpace(SourceBox.Text)) { Ui.Error("提示", "请填写数据来源"); return; }
        var classify = ClassifyBox.SelectedItem as ClassifyModel;
        // SelectedItem is null when the categories failed to load, so this also catches that case.
        if (classify == null) { Ui.Error("提示", "请选择发布分区"); return; }

        try
        {
            UploadBtn.IsEnabled = false;
            UpProgress.Visibility = Visibility.Visible;
            StatusText.Text = "上传封面...";

            var token = Appsetting.AccessToken;
            var coverUrl = await _upload.UploadVideoCoverAsync(_coverPath, token);
            // A return inside the try still runs the finally, so the button is re-enabled and the
            // progress bar hidden.
            if (string.IsNullOrEmpty(coverUrl)) { Ui.Error("提示", "封面上传失败"); return; }

            StatusText.Text = "上传视频（大文件需要几分钟）...";
            var upResult = await _upload.UploadVideotoServer(_videoPath, token);
            if (upResult == null) { Ui.Error("提示", "视频上传失败"); return; }

            // 用 JPATH 提取视频URL，兼容 Url/url/Data 不同大小写和嵌套格式
            var raw = JObject.Parse(JsonConvert.SerializeObject(upResult));
            // The paths are tried in order. The last fallback turns the whole Data token into
            // text, so a Data that is itself a URL string is used as is.
            string? videoUrl =
                raw.SelectToken("Data.Url")?.ToString()
                ?? raw.SelectToken("data.url")?.ToString()
                ?? raw.SelectToken("Data")?.ToString();

            if (string.IsNullOrWhiteSpace(videoUrl)) { Ui.Error("提示", "无法获取视频URL"); return; }

            StatusText.Text = "发布中...";
            // A missing user model sends an empty phone value instead of failing.
            var phone = Appsetting.userModel?.Phone ?? "";
            // Only the title is trimmed; the description and source are sent exactly as typed.
            var result = await _upload.ReleaseContent(coverUrl, DescBox.Text, SourceBox.Text, phone, TitleBox.Text.Trim(), classify.Id, videoUrl, token);

            // Only Code 200 counts as success. Title and description are then cleared, while the
            // file paths, source and category stay for the next upload.
            if (result?.Code == 200)
            {
                Ui.Alert("✅ 发布成功", "视频已成功发布！");
                TitleBox.Clear(); DescBox.Clear(); StatusText.Text = "✅ 已发布";
            }
            else
            {
                Ui.Error("提示", "发布失败: " + (result?.Msg ?? "未知错误"));
                StatusText.Text = "";
            }
        }
        catch (Exception ex) { Ui.Error("错误", "上传失败：" + ex.Message); StatusText.Text = ""; }
        finally { UploadBtn.IsEnabled = true; UpProgress.Visibility = Visibility.Collapsed; }
    }
}
