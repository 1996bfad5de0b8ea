/*
 * Collects the video settings in a dialog. On open it restores the titles, unit, source,
 * description, quote flag and cover from preferences. It then fetches the publishing categories
 * from the service and reselects the saved one. A cover chosen by click or drop is uploaded first,
 * and only a successful upload changes the shown cover and the cover preferences. Save checks the
 * inputs, writes one JSON settings record plus several separate preference keys, and closes with a
 * true dialog result, while Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Maui.Storage;
using Microsoft.Win32;
using Newtonsoft.Json;
using PelbeTro.Core;
using PelbeTro.Models;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.GetClassify;

namespace PelbeTro.Views.Dialogs
{
    public partial class SetVideoWindow : Window
    {
        private readonly ClassifyModel? _initialClassify;
        /// <summary>
        /// File path of the cover shown from disk. It stays null when the cover came from the
        /// server, which lets the saved local path in LoadAsync still apply.
        /// </summary>
        private string? _localCoverPath;
        /// <summary>
        /// Set from the restored settings record or by a successful upload. Save reads the cover
        /// URL from preferences rather than from this field.
        /// </summary>
        private string? _serverCoverUrl;

        public SetVideoWindow()
        {
            InitializeComponent();
            // The constructor cannot await, so the window opens with empty fields and they fill in
            // as each await in LoadAsync completes.
            _ = LoadAsync();
        }

        private async Task LoadAsync()
        {
            VideoSetModel? videoSetModel = null;
            // ConfirmVideoSet holds the JSON that Save_Click writes. A missing, blank or malformed
            // value skips restoring the fields and leaves videoSetModel null for the category lookup.
            string json = Preferences.Get("ConfirmVideoSet", null, null);
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    videoSetModel = JsonConvert.DeserializeObject<VideoSetModel>(json);
                }
                catch (JsonException) { }
                if (videoSetModel != null)
                {
                    MainTitleBox.Text = videoSetModel.MainTitle ?? "";
                    SubTitle1Box.Text = videoSetModel.SubTitle1 ?? "";
                    SubTitle2Box.Text = videoSetModel.SubTitle2 ?? "";
                    QuoteCheck.IsChecked = videoSetModel.IsQuotevOpen;
                    _serverCoverUrl = videoSetModel.VideoCoverUrl;
                    if (!string.IsNullOrWhiteSpace(_serverCoverUrl))
                    {
                        // Values starting with "public/" are server-relative and are joined to
                        // Appsetting.ossUrl with one slash, so "public/a.png" becomes ossUrl +
                        // "/public/a.png". Any other value is tried as a local file path.
                        if (_serverCoverUrl.StartsWith("public/"))
                        {
                            string remote = Appsetting.ossUrl + "/" + _serverCoverUrl;
                            await LoadRemoteCoverAsync(remote);
                        }
                        else if (File.Exists(_serverCoverUrl))
                        {
                            _localCoverPath = _serverCoverUrl;
                            ShowLocalCover(_localCoverPath);
                        }
                    }
                }
            }
            // The description has its own key, so it is restored even when no settings record
            // exists.
            DescribeBox.Text = Preferences.Get("VideoDescription", null, null) ?? "";

            string savedCover = Preferences.Get("VideoCoverPath", null, null);
            // Applies only when no local cover was set above. A remote cover leaves
            // _localCoverPath null, so an existing saved file then replaces the downloaded image.
            if (string.IsNullOrEmpty(_localCoverPath) && !string.IsNullOrEmpty(savedCover) && File.Exists(savedCover))
            {
                _localCoverPath = savedCover;
                ShowLocalCover(savedCover);
            }

            // Runs after the cover fetch, so a slow cover download delays the category list.
            await LoadClassifyAsync(videoSetModel);
        }

        private async Task LoadClassifyAsync(VideoSetModel? existing)
        {
            try
            {
                // The box stays disabled until a non-empty list arrives. On failure it remains
                // disabled and the status line becomes a retry link.
                ClassifyStatus.Text = "分区加载中…";
                ClassifyStatus.Cursor = null;
                ClassifyBox.IsEnabled = false;
                GetClassify getClassify = new GetClassify();
                RequestClassifyModel requestClassify = await getClassify.ClassifyFromWeb();
                if (requestClassify?.Data != null && requestClassify.Data.Count > 0)
                {
                    // Converts Data to ClassifyModel items by serializing and deserializing it. A
                    // null result becomes an empty list.
                    List<ClassifyModel> classifies = JsonConvert.DeserializeObject<List<ClassifyModel>>(
                        JsonConvert.SerializeObject(requestClassify.Data)) ?? new List<ClassifyModel>();
                    ClassifyBox.ItemsSource = classifies;
                    ClassifyBox.IsEnabled = true;
                    long savedId = 0L;
                    // Selection order is the Id stored in SelectVideoClassify first, then
                    // SelectedClassify from the settings record parsed as a number. An Id of 0 or
                    // less means none, and corrupt saved JSON falls through silently.
                    string savedClassifyJson = Preferences.Get("SelectVideoClassify", null, null);
                    if (!string.IsNullOrWhiteSpace(savedClassifyJson))
                    {
                        try
                        {
                            savedId = JsonConvert.DeserializeObject<ClassifyModel>(savedClassifyJson)?.Id ?? 0L;
                        }
                        catch { }
                    }
                    if (savedId <= 0L)
                    {
                        if (long.TryParse(existing?.SelectedClassify, out long parsedId))
                        {
                            savedId = parsedId;
                        }
                    }
                    // An Id that is not in the fetched list leaves nothing selected, and Save then
                    // asks for a category.
                    ClassifyModel? selected = savedId > 0L ? classifies.FirstOrDefault(c => c.Id == savedId) : null;
                    ClassifyBox.SelectedItem = selected;
                    ClassifyStatus.Text = "";
                    return;
                }
                // Reached when the service returns no items; the catch below treats thrown errors
                // the same way.
                ClassifyStatus.Text = "分区加载失败，点此重试";
                ClassifyStatus.Cursor = Cursors.Hand;
                // Removing the handler before adding it keeps exactly one Retry handler, however
                // many times loading fails.
                ClassifyStatus.MouseLeftButtonDown -= new MouseButtonEventHandler(ClassifyStatus_Retry);
                ClassifyStatus.MouseLeftButtonDown += new MouseButtonEventHandler(ClassifyStatus_Retry);
            }
            catch (Exception)
            {
                ClassifyStatus.Text = "分区加载失败，点此重试";
                ClassifyStatus.Cursor = Cursors.Hand;
                ClassifyStatus.MouseLeftButtonDown -= new MouseButtonEventHandler(ClassifyStatus_Retry);
                ClassifyStatus.MouseLeftButtonDown += new MouseButtonEventHandler(ClassifyStatus_Retry);
            }
        }

        private async void ClassifyStatus_Retry(object sender, MouseButtonEventArgs e)
        {
            // The model from the first load is not kept, so the fallback is rebuilt from
            // preferences. An absent record gives an empty model, leaving only SelectVideoClassify
            // able to preselect.
            VideoSetModel existing = new VideoSetModel();
            string saved = Preferences.Get("ConfirmVideoSet", null, null);
            if (!string.IsNullOrWhiteSpace(saved))
            {
                try { existing = JsonConvert.DeserializeObject<VideoSetModel>(saved) ?? new VideoSetModel(); }
                catch (JsonException) { }
            }
            await LoadClassifyAsync(existing);
        }

        private async Task LoadRemoteCoverAsync(string url)
        {
            try
            {
                using HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                // Any failure, including the 15-second timeout, is swallowed and the hint text
                // stays visible.
                var bytes = await http.GetByteArrayAsync(url);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the MemoryStream can be
                // disposed right after.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    CoverImage.Source = bmp;
                    CoverHint.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }

        private void ShowLocalCover(string path)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the file fully at EndInit so it is not held open afterwards. An
                // unreadable path or image is ignored and the hint remains.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                CoverImage.Source = bmp;
                CoverHint.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        private async void Cover_Click(object sender, MouseButtonEventArgs e)
        {
            OpenFileDialog openDlg = new OpenFileDialog();
            openDlg.Title = "请选择封面图片";
            openDlg.Filter = "图片 (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp";
            OpenFileDialog dlg = openDlg;
            // Cancelling the picker returns without touching the current cover.
            if (!dlg.ShowDialog().GetValueOrDefault())
                return;
            await UploadCoverAsync(dlg.FileName);
        }

        private async void Cover_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped file is used, and unlike the picker there is no extension
            // filter here.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length != 0)
            {
                await UploadCoverAsync(files[0]);
            }
        }

        private async Task UploadCoverAsync(string path)
        {
            // A login token is required; without it nothing is uploaded and the current cover is
            // kept.
            string token = Appsetting.AccessToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                Ui.Error("提示", "请先登录后再上传封面");
                return;
            }
            try
            {
                CoverProgress.Visibility = Visibility.Visible;
                // Disabling the border blocks a second click or drop while the upload runs. The
                // finally block re-enables it and hides the progress bar on every exit, including
                // the early return below.
                CoverBorder.IsEnabled = false;
                UploadVideo uploader = new UploadVideo();
                string url = await uploader.UploadVideoCoverAsync(path, token);
                // An empty URL counts as failure and leaves the fields and preferences as they
                // were.
                if (string.IsNullOrEmpty(url))
                {
                    Ui.Error("提示", "封面上传失败，请重试");
                    return;
                }
                _localCoverPath = path;
                _serverCoverUrl = url;
                // UploadedCoverUrl and VideoCoverServerUrl receive the same URL, and Save reads
                // the first with the second as fallback. VideoCoverPath lets LoadAsync show the
                // local file next time.
                Preferences.Set("UploadedCoverUrl", url, null);
                Preferences.Set("VideoCoverPath", path, null);
                Preferences.Set("VideoCoverServerUrl", url, null);
                ShowLocalCover(path);
            }
            finally
            {
                CoverProgress.Visibility = Visibility.Collapsed;
                CoverBorder.IsEnabled = true;
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in the order title, unit, category, and stop at the first gap with a
            // message.
            if (string.IsNullOrWhiteSpace(MainTitleBox.Text))
            {
                Ui.Error("提示", "请输入主标题");
                return;
            }
            if (string.IsNullOrWhiteSpace(SubTitle1Box.Text))
            {
                Ui.Error("提示", "请输入数据单位");
                return;
            }
            if (ClassifyBox.SelectedItem is not ClassifyModel classify)
            {
                Ui.Error("提示", "请选择发布分区");
                return;
            }
            if (string.IsNullOrWhiteSpace(SubTitle2Box.Text))
            {
                // A blank source is filled with default text in the box itself, so the screen and
                // the saved record agree.
                SubTitle2Box.Text = "创作者收集";
            }
            // The ?? falls back only when UploadedCoverUrl is absent, not when it is empty. An
            // empty result asks whether to save without a cover.
            string coverUrl = Preferences.Get("UploadedCoverUrl", null, null)
                              ?? Preferences.Get("VideoCoverServerUrl", null, null);
            if (string.IsNullOrEmpty(coverUrl) && !Ui.Confirm("提示", "未上传封面图片，是否继续？"))
            {
                return;
            }
            // SelectedClassify keeps the Id as text for LoadClassifyAsync to parse, while TypeId
            // and TypeName keep it typed together with the title.
            VideoSetModel model = new VideoSetModel
            {
                MainTitle = MainTitleBox.Text.Trim(),
                SubTitle1 = SubTitle1Box.Text.Trim(),
                SubTitle2 = SubTitle2Box.Text.Trim(),
                VideoDescription = DescribeBox.Text?.Trim() ?? "",
                SelectedClassify = classify.Id.ToString(),
                TypeId = classify.Id,
                TypeName = classify.Title,
                VideoCoverUrl = coverUrl ?? "",
                IsQuotevOpen = QuoteCheck.IsChecked.GetValueOrDefault()
            };
            Preferences.Set("ConfirmVideoSet", JsonConvert.SerializeObject(model), null);
            CreatVideoView.ApplySavedTitles(model);
            Preferences.Set("VideoDescription", model.VideoDescription, null);
            // The chosen category is also saved as its own JSON, so the next load reselects it by
            // Id before consulting the settings record.
            Preferences.Set("SelectVideoClassify", JsonConvert.SerializeObject(classify), null);
            // Every save also turns off IsGuidePageEnabled and sets IsDatafromAI to the string
            // "false".
            Preferences.Set("IsGuidePageEnabled", false, null);
            Preferences.Set("IsDatafromAI", "false", null);
            // A true DialogResult tells the caller that the settings were saved.
            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
