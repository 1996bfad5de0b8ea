/*
 * Background music contract: category and track lists, each with a forceRefresh flag; download of
 * a track to a local file path; play and use reports by track id; and playback control.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelbeTro.Models;

namespace PelbeTro.Service.MusicService;

/// <summary>背景音乐服务：曲库、本地缓存与播放控制</summary>
public interface IMusicService
{
    /// <summary>获取音乐分类列表</summary>
    Task<List<MusicCategoryModel>> GetCategoriesAsync(bool forceRefresh = false);

    /// <summary>获取曲目列表</summary>
    Task<List<MusicTrackModel>> GetTracksAsync(bool forceRefresh = false);

    /// <summary>确保曲目已下载到本地，返回本地文件路径</summary>
    Task<string> EnsureLocalFileAsync(MusicTrackModel track, CancellationToken cancellationToken = default);

    /// <summary>获取本地音乐文件列表</summary>
    Task<List<MusicFile>> GetMusicList();

    /// <summary>上报一次播放</summary>
    Task ReportPlayAsync(long trackId);

    /// <summary>上报一次使用</summary>
    Task ReportUseAsync(long trackId);

    /// <summary>
    /// Playback takes a file name rather than a track id; GetCurrentMusic reports what is playing.
    /// </summary>
    Task Play(string fileName);

    Task Stop();

    Task Pause();

    /// <summary>获取当前播放的音乐</summary>
    Task<string> GetCurrentMusic();
}
