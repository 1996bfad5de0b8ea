/*
 * Serves the music picker and player. Catalog categories and tracks come from MusicCatalogApi and
 * are kept in memory for five minutes, and cloud tracks are downloaded into an app-data cache
 * folder on demand. Bundled files under Assets/Music are listed and played through NAudio.
 * Playback state lives in the output, reader and current-file fields, and every Play first tears
 * down the previous output, so only one track sounds at a time. Play, Stop and Pause run on the
 * thread pool and swallow errors.
 */
using NAudio.Wave;
using PelbeTro.Models;
using System.Text.RegularExpressions;

namespace PelbeTro.Service.MusicService;

public class MusicService : IMusicService
{
    private const string MusicCacheFolder = "music_cache";
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    private readonly object _sync = new object();
    private readonly object _playSync = new object();
    /// <summary>
    /// MinValue makes the first validity check fail, so the first call always goes to the server.
    /// </summary>
    private DateTime _cacheTime = DateTime.MinValue;

    private IWavePlayer? _output;
    private AudioFileReader? _reader;
    private string? _currentFile;

    private List<MusicCategoryModel>? _categories;
    private List<MusicTrackModel>? _tracks;

    public async Task<List<MusicCategoryModel>> GetCategoriesAsync(bool forceRefresh = false)
    {
        // Returns the cached list while it is younger than CacheTtl, and forceRefresh skips the
        // cache.
        if (!forceRefresh && IsCacheValid() && _categories != null)
            return _categories;

        var categories = await MusicCatalogApi.GetCategoriesAsync();
        lock (_sync)
        {
            _categories = categories;
            _cacheTime = DateTime.Now;
        }
        return categories;
    }

    public async Task<List<MusicTrackModel>> GetTracksAsync(bool forceRefresh = false)
    {
        if (!forceRefresh && IsCacheValid() && _tracks != null)
            return _tracks;

        // 曲库固定 200 首，一次取完，不做分页
        var tracks = await MusicCatalogApi.GetTracksAsync();
        // An empty catalog raises an error instead of being cached, so the next call asks the
        // server again.
        if (tracks.Count == 0)
            throw new Exception("服务端曲库暂无可用的背景音乐");

        lock (_sync)
        {
            _tracks = tracks;
        }
        return tracks;
    }

    private bool IsCacheValid()
    {
        // Example: with the cache stamped at 10:00, a call at 10:04 reuses it and a call at 10:05
        // or later fetches again.
        return DateTime.Now - _cacheTime < CacheTtl;
    }

    /// <summary>
    /// 解析可播放的本地路径：内置曲库直接返回，云端曲库先下载并缓存。
    /// 导出/合成阶段需要本地文件路径时调用。
    /// </summary>
    public async Task<string?> EnsureLocalFileAsync(MusicTrackModel track, CancellationToken cancellationToken = default)
    {
        if (track == null)
            return null;

        // Bundled tracks are never downloaded; a missing or empty local path yields null.
        if (track.IsBuiltin)
        {
            return string.IsNullOrWhiteSpace(track.LocalPath) || !File.Exists(track.LocalPath)
                ? null
                : track.LocalPath;
        }

        // A cloud track resolved earlier keeps its path for as long as that file still exists.
        if (!string.IsNullOrWhiteSpace(track.LocalPath) && File.Exists(track.LocalPath))
            return track.LocalPath;

        if (string.IsNullOrWhiteSpace(track.Url))
            return null;

        var cacheDir = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, MusicCacheFolder);
        Directory.CreateDirectory(cacheDir);

        var targetPath = Path.Combine(cacheDir, BuildCacheFileName(track));
        // A cached file of 1024 bytes or less is treated as unusable and downloaded again.
        if (File.Exists(targetPath) && new FileInfo(targetPath).Length > 1024)
        {
            track.LocalPath = targetPath;
            return targetPath;
        }

        // The download goes into a .part file that is renamed only after the copy completes. This
        // keeps a half-written file from sitting at targetPath, where the size check above would
        // accept it.
        var tempPath = targetPath + ".part";
        try
        {
            using var request = Network.ApiClient.CreateRequest(HttpMethod.Get, track.Url);
            using var response = await Network.ApiClient.Shared.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A non-success status throws into the catch below, which removes the partial file.
            response.EnsureSuccessStatusCode();

            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = File.Create(tempPath))
            {
                await input.CopyToAsync(output, cancellationToken);
            }

            // File.Move without overwrite fails when the target exists, so any older copy is
            // deleted first.
            if (File.Exists(targetPath))
                File.Delete(targetPath);
            File.Move(tempPath, targetPath);
            track.LocalPath = targetPath;
            return targetPath;
        }
        catch
        {
            // Cleanup errors are ignored so that the caller sees the original exception.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
    }

    /// <summary>上报试听（播放量 +1）。</summary>
    public Task ReportPlayAsync(long trackId) => MusicCatalogApi.ReportPlayAsync(trackId);

    /// <summary>上报引用（视频编辑时加载某音乐 +1）。</summary>
    public Task ReportUseAsync(long trackId) => MusicCatalogApi.ReportUseAsync(trackId);

    /// <summary>
    /// Builds "music_{Id}_{title}{ext}", where the id keeps names distinct when titles repeat.
    /// Example: Id 12, Title "Summer Breeze!" and a URL ending in .MP3 give
    /// "music_12_Summer_Breeze.mp3".
    /// </summary>
    private static string BuildCacheFileName(MusicTrackModel track)
    {
        var ext = ".mp3";
        try
        {
            // A URL that fails to parse throws into the empty catch, leaving the .mp3 default.
            var urlExt = Path.GetExtension(new Uri(track.Url).AbsolutePath);
            if (!string.IsNullOrWhiteSpace(urlExt))
                ext = urlExt.ToLowerInvariant();
        }
        catch { }

        var title = track.Title ?? "";
        title = Regex.Replace(title, @"[^\w\u4e00-\u9fa5\-]+", "_").Trim('_');
        if (string.IsNullOrWhiteSpace(title)) title = "music";
        // Titles are cut to 40 characters to keep cache paths short.
        if (title.Length > 40) title = title.Substring(0, 40);

        return $"music_{track.Id}_{title}{ext}";
    }

    public Task<List<MusicFile>> GetMusicList()
    {
        return Task.Run(() =>
        {
            var list = new List<MusicFile>();
            string dir = Path.Combine(AppContext.BaseDirectory, "Assets", "Music");

            if (Directory.Exists(dir))
            {
                // Only .mp3, .wav and .m4a count, compared case-insensitively, and files are
                // ordered by full path using the current culture.
                foreach (var f in Directory.GetFiles(dir)
                    .Where(f =>
                    {
                        var ext = Path.GetExtension(f).ToLowerInvariant();
                        return ext == ".mp3" || ext == ".wav" || ext == ".m4a";
                    })
                    .OrderBy(f => f, StringComparer.CurrentCulture))
                {
                    list.Add(new MusicFile
                    {
                        FileName = Path.GetFileNameWithoutExtension(f),
                        FullPath = f
                    });
                }
            }

            return list;
        });
    }

    public Task Play(string fileName)
    {
        return Task.Run(() =>
        {
            lock (_playSync)
            {
                try
                {
                    // Stopping first disposes the previous output and reader, so switching tracks does
                    // not leave an audio device or file handle open.
                    StopInternal();

                    var path = ResolvePath(fileName);
                    // When the name cannot be resolved, playback stays stopped and the current file
                    // keeps its previous value.
                    if (path == null) return;

                    _reader = new AudioFileReader(path);
                    _output = new WaveOutEvent();
                    _output.Init(_reader);
                    _output.Play();
                    // Set only after Play succeeds, so a failed Init or Play leaves the previous value
                    // in place.
                    _currentFile = path;
                }
                catch (Exception)
                {
                }
            }
        });
    }

    public Task Stop()
    {
        return Task.Run(StopInternal);
    }

    public Task Pause()
    {
        return Task.Run(() =>
        {
            try { _output?.Pause(); } catch { }
        });
    }

    /// <summary>
    /// Reports the last file that started playing. It is empty before any playback and is not
    /// cleared by Stop or Pause.
    /// </summary>
    public Task<string> GetCurrentMusic()
    {
        return Task.FromResult(_currentFile ?? string.Empty);
    }

    private void StopInternal()
    {
        lock (_playSync)
        {
            try { _output?.Stop(); } catch { }
            try { _output?.Dispose(); } catch { }
            try { _reader?.Dispose(); } catch { }

            // Nulling the fields makes a later Pause or Stop do nothing instead of touching disposed
            // objects.
            _output = null;
            _reader = null;
        }
    }

    /// <summary>
    /// Lookup order: the name as given, then the name under Assets/Music, then the same name with
    /// .mp3 appended; null if none exists.
    /// </summary>
    private static string? ResolvePath(string fileName)
    {
        if (File.Exists(fileName)) return fileName;

        string dir = Path.Combine(AppContext.BaseDirectory, "Assets", "Music");
        string full = Path.Combine(dir, fileName);
        if (File.Exists(full)) return full;

        string mp3 = Path.Combine(dir, fileName + ".mp3");
        return File.Exists(mp3) ? mp3 : null;
    }
}
