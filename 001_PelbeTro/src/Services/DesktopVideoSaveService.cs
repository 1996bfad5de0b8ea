/*
 * Lets the desktop app copy a finished video to a location the user picks, but only when a flag
 * from the server allows it. PromptAndSaveVideoAsync checks the source file, asks
 * IsVideoSaveAllowedAsync for the flag, and asks the user to confirm. It then shows a save dialog
 * on the main thread and copies the file to the chosen path, overwriting any existing file. The
 * dialog result comes back to the waiting code through a TaskCompletionSource, and every refusal
 * or failure along the way returns false.
 */
using System.IO;
using System.Net.Http;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PelbeTro.Core;
using PelbeTro.Service.Network;

namespace PelbeTro.Services
{
    public static class DesktopVideoSaveService
    {
        /// <summary>
        /// Relative path passed to ApiClient.SendRawAsync. The save flag is read from this config's
        /// response.
        /// </summary>
        private const string ConfigPath = "AppConfig/Config/video-save-config/current";

        public static async Task<bool> IsVideoSaveAllowedAsync()
        {
            try
            {
                // Limits the config fetch to 5 seconds. A timeout surfaces as an exception and is
                // treated as not allowed.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var responseBody = await ApiClient.SendRawAsync(
                    HttpMethod.Get,
                    ConfigPath,
                    null,
                    null,
                    timeoutCts.Token).ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(responseBody))
                {
                    return false;
                }

                // Accepts the flag either under data or at the top level, and the nested key wins
                // when present. For example, data.isallowvideosave false with a top-level true
                // yields false.
                var wrapper = JObject.Parse(responseBody);
                var dataToken = wrapper.SelectToken("data");
                if (dataToken != null)
                {
                    var nestedFlag = dataToken.SelectToken("isallowvideosave");
                    if (nestedFlag != null)
                    {
                        return nestedFlag.Value<bool>();
                    }
                }

                var topLevelFlag = wrapper.SelectToken("isallowvideosave");
                // A missing flag means saving is not allowed.
                return topLevelFlag != null && topLevelFlag.Value<bool>();
            }
            catch
            {
                // Any failure, such as malformed JSON or a flag value that cannot convert to bool,
                // denies saving.
                return false;
            }
        }

        /// <summary>
        /// 弹出「是否保存到电脑本地」对话框，确认后弹出文件保存位置窗口，
        /// 把生成好的视频文件复制到用户指定的目录。
        /// </summary>
        public static async Task<bool> PromptAndSaveVideoAsync(string sourceVideoPath, string? defaultTitle = null)
        {
            if (string.IsNullOrWhiteSpace(sourceVideoPath) || !File.Exists(sourceVideoPath))
            {
                return false;
            }

            if (!await IsVideoSaveAllowedAsync().ConfigureAwait(false))
            {
                return false;
            }

            // Declining this confirmation ends the flow before the save dialog is shown.
            var wantsSave = await Task.Run(() => Ui.Confirm("保存视频", "是否将生成的视频保存到电脑本地？"))
                .ConfigureAwait(false);
            if (!wantsSave)
            {
                return false;
            }

            // 弹出文件保存位置窗口
            string? destinationPath = null;
            // Carries the dialog outcome from the main thread back to this method. Each branch of
            // the callback sets it exactly once.
            var tcs = new TaskCompletionSource<bool>();

            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    var sanitizedTitle = SanitizeFileName(defaultTitle);
                    if (string.IsNullOrWhiteSpace(sanitizedTitle))
                    {
                        sanitizedTitle = "数据视频";
                    }

                    // Builds the suggested file name from the sanitized title plus a local
                    // timestamp. For example, a title of a/b becomes a_b_ followed by
                    // yyyyMMdd_HHmmss and .mp4.
                    var suggestedName = $"{sanitizedTitle}_{DateTime.Now:yyyyMMdd_HHmmss}.mp4";

                    var dialog = new SaveFileDialog
                    {
                        Title = "保存视频到电脑本地",
                        Filter = "MP4 视频文件 (*.mp4)|*.mp4|所有文件 (*.*)|*.*",
                        DefaultExt = ".mp4",
                        AddExtension = true,
                        FileName = suggestedName,
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                    };

                    // Gives the dialog the WPF main window as its owner only when that window is
                    // loaded. Otherwise the dialog opens without an owner.
                    var owner = System.Windows.Application.Current?.MainWindow;
                    var isOk = owner is { IsLoaded: true }
                        ? dialog.ShowDialog(owner)
                        : dialog.ShowDialog();

                    if (isOk == true)
                    {
                        destinationPath = dialog.FileName;
                    }

                    // ShowDialog returns bool?, and only an explicit true counts as a chosen path.
                    tcs.SetResult(isOk == true);
                }
                catch
                {
                    // A failure while building or showing the dialog resolves the wait as
                    // cancelled, so the waiting code does not hang.
                    tcs.SetResult(false);
                }
            });

            var chosen = await tcs.Task.ConfigureAwait(false);
            if (!chosen || string.IsNullOrWhiteSpace(destinationPath))
            {
                return false;
            }

            // 复制文件到用户选择的目录
            try
            {
                var destDir = Path.GetDirectoryName(destinationPath);
                // Creates the destination folder if it does not exist yet.
                if (!string.IsNullOrWhiteSpace(destDir) && !Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Overwrites any existing file at the chosen path.
                await Task.Run(() => File.Copy(sourceVideoPath, destinationPath, overwrite: true))
                    .ConfigureAwait(false);

                Ui.Alert("保存成功", $"视频已成功保存到本地：\n{destinationPath}");
                return true;
            }
            catch (Exception ex)
            {
                // Copy and directory errors are shown to the user with the exception message and
                // reported as false.
                Ui.Error("保存失败", $"写入目标文件失败：{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore, trims the result, and cuts
        /// it to 50 characters. Null or blank input yields an empty string, which the caller
        /// replaces with a default title.
        /// </summary>
        private static string SanitizeFileName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            var invalid = Path.GetInvalidFileNameChars();
            var chars = name.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }

            var sanitized = new string(chars).Trim();
            if (sanitized.Length > 50)
            {
                sanitized = sanitized[..50];
            }

            return sanitized;
        }
    }
}
