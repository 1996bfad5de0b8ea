/*
 * Wraps the cloud music catalog endpoints. Each read unwraps a Code/Msg/Data envelope and returns
 * an empty list when no envelope comes back. It throws with the server's message, or a fixed
 * fallback, when Code is not 200, and otherwise returns the data. The two report calls send one
 * POST per track id and swallow every failure, so callers can await them without handling errors.
 */
using Newtonsoft.Json;
using PelbeTro.Models;
using PelbeTro.Service.Network;

namespace PelbeTro.Service.MusicService;

/// <summary>
/// 云端曲库接口 /reportblack/music（服务端已用 SaToken 白名单放行，无需登录）。
/// </summary>
public static class MusicCatalogApi
{
    private const string Prefix = "/reportblack/music";

    /// <summary>
    /// Shared response shape: Code 200 marks success, and otherwise Msg carries the reason shown to
    /// the user.
    /// </summary>
    private class Envelope<T>
    {
        public int Code { get; set; }
        public string? Msg { get; set; }
        public T? Data { get; set; }
    }

    /// <summary>
    /// Paged list payload; only Items is read here, and the paging counters are deserialized but
    /// not used.
    /// </summary>
    private class TrackPage
    {
        public int Total { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int TotalPage { get; set; }
        public List<MusicTrackModel> Items { get; set; } = new();
    }

    /// <summary>获取曲库分类列表。</summary>
    public static async Task<List<MusicCategoryModel>> GetCategoriesAsync(CancellationToken ct = default)
    {
        var result = await ApiClient.GetJsonAsync<Envelope<List<MusicCategoryModel>>>(
            Prefix + "/categories", null, 2, ct);
        if (result == null) return new List<MusicCategoryModel>();
        if (result.Code != 200)
            throw new Exception(string.IsNullOrWhiteSpace(result.Msg) ? "曲库分类获取失败" : result.Msg);
        return result.Data ?? new List<MusicCategoryModel>();
    }

    /// <summary>
    /// 分页获取曲库音乐。categoryId 为 null 时取全部；固定曲库 200 首，一页取完。
    /// </summary>
    public static async Task<List<MusicTrackModel>> GetTracksAsync(
        long? categoryId = null, string? keyword = null, int page = 1, int pageSize = 200, CancellationToken ct = default)
    {
        // Example: categoryId 3 and keyword " rain " give
        // "?page=1&pageSize=200&categoryId=3&keyword=rain". A categoryId of 0 or below is treated
        // like null and left out.
        var query = $"?page={page}&pageSize={pageSize}";
        if (categoryId.HasValue && categoryId.Value > 0)
            query += "&categoryId=" + categoryId.Value;
        if (!string.IsNullOrWhiteSpace(keyword))
            query += "&keyword=" + Uri.EscapeDataString(keyword.Trim());

        var result = await ApiClient.GetJsonAsync<Envelope<TrackPage>>(Prefix + "/list" + query, null, 2, ct);
        if (result == null) return new List<MusicTrackModel>();
        if (result.Code != 200)
            throw new Exception(string.IsNullOrWhiteSpace(result.Msg) ? "曲库获取失败" : result.Msg);
        return result.Data?.Items ?? new List<MusicTrackModel>();
    }

    /// <summary>上报试听（播放量 +1，点击播放触发）。失败静默。</summary>
    public static async Task ReportPlayAsync(long trackId)
    {
        // Non-positive ids are skipped without sending a request.
        if (trackId <= 0) return;
        try { await ApiClient.PostJsonAsync<object>($"{Prefix}/play/{trackId}"); }
        catch (Exception) { }
    }

    /// <summary>上报引用（视频编辑时加载某音乐 +1）。失败静默。</summary>
    public static async Task ReportUseAsync(long trackId)
    {
        if (trackId <= 0) return;
        try { await ApiClient.PostJsonAsync<object>($"{Prefix}/use/{trackId}"); }
        catch (Exception) { }
    }
}
