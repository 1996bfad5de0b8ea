/*
 * Checks a remote version endpoint for a newer Windows release, then helps the user get it: either
 * the download link is opened through the shell, or the installer is downloaded into a per-user
 * cache and launched. CheckAsync fills a StudioUpdateCheckResult, and its Update.DownloadUrl feeds
 * the rest of the class. OpenDownloadUrl, GetInstallerFileName and DownloadInstallerAsync each
 * pass that URL through TryGetSafeDownloadUri, which rejects non-HTTP schemes and hosts on
 * loopback, private or reserved addresses. The expected order is CheckAsync, then
 * DownloadInstallerAsync, then RunInstaller with the returned path. Failures come back through
 * result fields, tuples or false returns rather than exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelbeTro.Service.Network;

namespace PelbeTro.Service
{
    public static class StudioUpdateService
    {
        /// <summary>
        /// Compared against the trimmed, lower-cased platform field of the response; any other
        /// value is treated as "no update" rather than as an error.
        /// </summary>
        public const string Platform = "windows";
        /// <summary>
        /// Relative path handed to ApiClient; the platform query value is hard-coded and has to
        /// agree with Platform, or every response is ignored.
        /// </summary>
        private const string LatestPath = "AppConfig/Config/app-version/latest?platform=windows";
        public const string OfficialDownloadPageUrl = "https://www.studio-downloads.example/#download";

        public static string CurrentVersion =>
            _currentVersion ??= Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";

        private static string? _currentVersion;

        /// <summary>
        /// Success means the check itself completed; HasUpdate and Update are filled only on the
        /// final path. forceCurrentVersion replaces the compared local version, so a caller can
        /// test the comparison without changing the assembly.
        /// </summary>
        public static async Task<StudioUpdateCheckResult> CheckAsync(
            CancellationToken ct = default,
            string? forceCurrentVersion = null)
        {
            var result = new StudioUpdateCheckResult();
            var currentVersion = forceCurrentVersion ?? CurrentVersion;

            try
            {
                var json = await ApiClient.GetJsonAsync<JObject>(LatestPath, null, 1, ct).ConfigureAwait(false);
                // A null body is reported as a connection failure, not as "up to date".
                if (json == null)
                {
                    result.Error = "无法连接更新服务";
                    return result;
                }

                // A missing code field becomes 0, so it fails the 200 check below and reports
                // "服务返回 0" unless the body carries a msg.
                var code = json.Value<int?>("code") ?? 0;
                // 404 is read as "no release published": the check succeeds with HasUpdate left
                // false.
                if (code == 404)
                {
                    result.Success = true;
                    return result;
                }
                if (code != 200)
                {
                    result.Error = json.Value<string>("msg") ?? $"服务返回 {code}";
                    return result;
                }

                // This and the next three early returns (no data object, other platform, blank
                // versionName, unparsable versions) all mark Success with no update, so the caller
                // shows "up to date" instead of an error.
                if (json["data"] is not JObject data)
                {
                    result.Success = true;
                    return result;
                }

                var platform = data.Value<string>("platform")?.Trim().ToLowerInvariant() ?? string.Empty;
                if (platform != Platform)
                {
                    result.Success = true;
                    return result;
                }

                // ForceUpdate is true only when the field is exactly 1; VersionCode is captured
                // but plays no part in the comparison below.
                var latest = new StudioUpdateInfo
                {
                    LatestVersion = data.Value<string>("versionName")?.Trim() ?? string.Empty,
                    VersionCode = data.Value<long?>("versionCode") ?? 0,
                    DownloadUrl = data.Value<string>("downloadUrl")?.Trim(),
                    ForceUpdate = (data.Value<int?>("forceUpdate") ?? 0) == 1,
                    Description = data.Value<string>("description")
                };

                if (string.IsNullOrWhiteSpace(latest.LatestVersion))
                {
                    result.Success = true;
                    return result;
                }

                // Version.TryParse needs two to four numeric parts, so text such as "v1.2" or
                // "1.2-beta" yields no update.
                if (!Version.TryParse(latest.LatestVersion, out var latestVer) ||
                    !Version.TryParse(currentVersion, out var currentVer))
                {
                    result.Success = true;
                    return result;
                }

                result.Success = true;
                // Both tests must pass. For example, latest "1.21.0" is numerically greater than
                // current "1.2.10", but both normalize to "1210", so HasUpdate stays false.
                result.HasUpdate = latestVer > currentVer &&
                                   !IsEquivalentVersionText(latest.LatestVersion, currentVersion);
                result.Update = latest;
                return result;
            }
            catch (OperationCanceledException)
            {
                result.Error = "检查超时";
                return result;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Compares the versions as text after trimming and removing every dot, so "1.2.0" and
        /// "120" count as equivalent.
        /// </summary>
        private static bool IsEquivalentVersionText(string a, string b)
        {
            static string Normalize(string s) => (s ?? string.Empty).Trim().Replace(".", string.Empty);
            return string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);
        }

        /// <summary>服务端下发的官方安装包地址；打开前仍做 URL 与主机安全校验。</summary>
        public static bool TryGetSafeDownloadUri(string? url, out Uri? safeUri)
        {
            // safeUri is set only on the final success path and stays null on every false return.
            safeUri = null;
            if (string.IsNullOrWhiteSpace(url))
                return false;

            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
                return false;

            // Only http and https pass; this matters because OpenDownloadUrl hands the result to
            // the shell, which would also act on other schemes.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return false;

            var host = uri.Host;
            if (string.IsNullOrWhiteSpace(host))
                return false;

            // 只允许公网域名或公网 IP，拒绝内网/回环
            if (uri.IsLoopback)
                return false;
            // Host names are rejected by reserved suffix first, then resolved; a single private or
            // reserved address among the results rejects the URL. Dns.GetHostAddresses is
            // synchronous and blocks the calling thread while it resolves.
            if (Uri.CheckHostName(host) == UriHostNameType.Dns)
            {
                var lower = host.ToLowerInvariant();
                if (lower == "localhost" ||
                    lower.EndsWith(".localhost", StringComparison.Ordinal) ||
                    lower.EndsWith(".local", StringComparison.Ordinal) ||
                    lower.EndsWith(".internal", StringComparison.Ordinal))
                {
                    return false;
                }
                try
                {
                    var addrs = Dns.GetHostAddresses(host);
                    foreach (var a in addrs)
                    {
                        if (IsPrivateOrReserved(a))
                            return false;
                    }
                }
                catch
                {
                    // DNS 解析失败时仍给用户打开，由浏览器处理
                }
            }
            else
            {
                // The else branch covers IP literals and hosts that are neither a DNS name nor a
                // parseable IP; only a parseable public IP passes.
                if (IPAddress.TryParse(host, out var ip) && IsPrivateOrReserved(ip))
                    return false;
                // 拒绝既非域名也非 IP 的主机
                if (!IPAddress.TryParse(host, out _))
                    return false;
            }

            safeUri = uri;
            return true;
        }

        /// <summary>
        /// Returns true for addresses that must be refused: IPv4 0/8, 10/8, 127/8, 240/4 and above,
        /// 169.254/16, 172.16/12, 192.168/16 and 100.64/10, plus IPv6 link-local, site-local and
        /// fc00::/7. Any other address family is treated as reserved.
        /// </summary>
        private static bool IsPrivateOrReserved(IPAddress ip)
        {
            if (IPAddress.IsLoopback(ip))
                return true;
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                var b = ip.GetAddressBytes();
                // Defensive: an IPv4 address that does not yield four bytes is refused.
                if (b.Length != 4)
                    return true;
                if (b[0] == 0 || b[0] == 10 || b[0] == 127)
                    return true;
                if (b[0] >= 240)
                    return true;
                if (b[0] == 169 && b[1] == 254)
                    return true;
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                    return true;
                if (b[0] == 192 && b[1] == 168)
                    return true;
                if (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                    return true;
                return false;
            }
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal)
                    return true;
                var bytes = ip.GetAddressBytes();
                return bytes.Length > 0 && (bytes[0] & 0xFE) == 0xFC; // fc00::/7
            }
            return true;
        }

        /// <summary>
        /// Validates the URL again, so callers need no separate check. With UseShellExecute the OS
        /// opens the URL in the default handler; this returns false on a rejected URL or on any
        /// launch exception.
        /// </summary>
        public static bool OpenDownloadUrl(string? url)
        {
            if (!TryGetSafeDownloadUri(url, out var safeUri))
                return false;

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = safeUri!.AbsoluteUri,
                    UseShellExecute = true
                };
                using var p = Process.Start(psi);
                // Process.Start can return null when the shell hands the URL to an already running
                // process; that case is reported as false.
                return p != null;
            }
            catch
            {
                return false;
            }
        }

        // ── 应用内下载 / 启动安装包 ───────────────────────────────────────────

        private static readonly HttpClient DownloadHttp = new()
        {
            // 大文件下载需要慢连接也能链接完成
            Timeout = Timeout.InfiniteTimeSpan
        };

        /// <summary>
        /// Per-user roaming AppData folder; DownloadInstallerAsync creates it, and RunInstaller
        /// uses it as the only directory it will launch from.
        /// </summary>
        public static string UpdatesDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "PelbeTro", "updates");

        /// <summary>
        /// Uses the file name from the URL path when it ends in .exe; the query string is not part
        /// of LocalPath, so a path like /files/Setup.exe?x=1 gives "Setup.exe".
        /// </summary>
        public static string GetInstallerFileName(StudioUpdateInfo info)
        {
            try
            {
                if (TryGetSafeDownloadUri(info.DownloadUrl, out var uri) && uri != null)
                {
                    var fileName = Path.GetFileName(uri.LocalPath);
                    if (!string.IsNullOrWhiteSpace(fileName)
                        && fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        return fileName;
                    }
                }
            }
            catch { }

            // Fallback for unsafe URLs or non-.exe names; version "2.0.1" gives
            // "PelbeTro-Setup-2.0.1.exe".
            return $"PelbeTro-Setup-{info.LatestVersion}.exe";
        }

        /// <summary>下载安装包到本地缓存目录，返回本地路径。已存在且大小一致则跳过。</summary>
        public static async Task<(bool Success, string? LocalPath, string? Error)> DownloadInstallerAsync(
            StudioUpdateInfo info,
            IProgress<double>? progress,
            CancellationToken ct = default)
        {
            // Every handled failure becomes a (false, null, message) tuple; a successful result
            // always carries a path inside UpdatesDirectory.
            if (!TryGetSafeDownloadUri(info.DownloadUrl, out var uri) || uri == null)
                return (false, null, "下载地址无效或不可用");

            var localPath = Path.Combine(UpdatesDirectory, GetInstallerFileName(info));

            try
            {
                // DownloadHttp has no timeout of its own, so this 15-minute limit covers the HEAD
                // probe and the whole GET together; because the source is linked, the caller's
                // token still cancels both.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromMinutes(15));

                // 先探测总大小，若本地已完整安装包则直接返回
                using (var head = new HttpRequestMessage(HttpMethod.Head, uri))
                using (var resp = await DownloadHttp.SendAsync(head, timeoutCts.Token).ConfigureAwait(false))
                {
                    // HEAD 不被支持时跳过本地缓存检查，直接走 GET 下载
                    var total = resp.IsSuccessStatusCode ? (resp.Content.Headers.ContentLength ?? -1) : -1;
                    // The cached installer is reused only when the server reports a positive
                    // length and the local file matches it exactly; otherwise the installer is
                    // downloaded again.
                    if (File.Exists(localPath) && total > 0 && new FileInfo(localPath).Length == total)
                    {
                        progress?.Report(100);
                        return (true, localPath, null);
                    }
                }

                Directory.CreateDirectory(UpdatesDirectory);
                // Bytes go to a side file first, so a partial download never sits at localPath,
                // where the size check above or RunInstaller could pick it up.
                var tempPath = localPath + ".downloading";

                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                // ResponseHeadersRead returns once headers arrive, so the body is streamed in 64
                // KiB chunks instead of being buffered in memory.
                using var response = await DownloadHttp
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                var contentTotal = response.Content.Headers.ContentLength ?? -1;
                long received = 0;

                await using (var source = await response.Content.ReadAsStreamAsync(timeoutCts.Token).ConfigureAwait(false))
                await using (var target = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
                {
                    var buffer = new byte[65536];
                    int read;
                    while ((read = await source.ReadAsync(buffer, timeoutCts.Token).ConfigureAwait(false)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), timeoutCts.Token).ConfigureAwait(false);
                        received += read;
                        // Progress is a percentage and is reported only when the length is known;
                        // 524,288 of 2,097,152 bytes reports 25.
                        if (contentTotal > 0)
                            progress?.Report(received * 100.0 / contentTotal);
                    }
                }

                // A short body leaves the .downloading file in place. The sizes are shown in whole
                // MB by integer division, so 5,000,000 bytes prints as 4MB.
                if (contentTotal > 0 && received != contentTotal)
                    return (false, null, $"下载不完整（{received / 1024 / 1024}MB / {contentTotal / 1024 / 1024}MB），请重试");

                // overwrite lets a new download replace a stale installer with the same name.
                File.Move(tempPath, localPath, overwrite: true);
                progress?.Report(100);
                return (true, localPath, null);
            }
            catch (OperationCanceledException)
            {
                return (false, null, "下载已取消");
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Unicode charset binds the wide-character ShellExecuteW export.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr ShellExecute(
            IntPtr hwnd, string operation, string file, string? parameters, string? directory, int showCmd);

        private const int SW_SHOWNORMAL = 1;

        /// <summary>启动已下载的安装包。</summary>
        public static bool RunInstaller(string localPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(localPath))
                    return false;
                // GetFullPath resolves relative segments such as ".." before the prefix comparison
                // against UpdatesDirectory.
                var full = Path.GetFullPath(localPath);
                // 只允许执行我们自己下载的缓存安装包
                if (!full.StartsWith(UpdatesDirectory, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (!File.Exists(full) || !full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Under the Win32 contract, ShellExecute returns a value greater than 32 on
                // success and 32 or less as an error code.
                var result = ShellExecute(IntPtr.Zero, "open", full, null, null, SW_SHOWNORMAL);
                return result.ToInt64() > 32;
            }
            catch
            {
                return false;
            }
        }
    }
}
