using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.GetClassify;
using Newtonsoft.Json.Linq;
using PelbeTro.Service.GetContent;
using PelbeTro.Service.Network;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>Video categories, manual upload and publish, and the my-videos list against the studio stand-in.</summary>
[Collection("studio")]
public class StudioContentTests(StudioServerFixture studio)
{
    [Fact]
    public async Task GetClassify_ReadsCategoriesWithChildren()
    {
        var result = await new GetClassify().ClassifyFromWeb();

        Assert.Equal(200, result.Code);
        Assert.Contains(result.Data, c => c.ChildList?.Count > 0);
    }

    [Fact]
    public async Task UploadVideo_CoverVideoAndReleaseShowUpInMyVideos()
    {
        var token = (await studio.SignInAsync("13900000010")).AccessToken!;
        var dir = Directory.CreateTempSubdirectory().FullName;
        var cover = Path.Combine(dir, "cover.png");
        var video = Path.Combine(dir, "clip.mp4");
        File.WriteAllBytes(cover, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        File.WriteAllBytes(video, Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray());
        var upload = new UploadVideo();

        var coverUrl = await upload.UploadVideoCoverAsync(cover, token);
        var uploaded = await upload.UploadVideotoServer(video, token);
        var release = await upload.ReleaseContent(coverUrl!, "人口变化", "国家统计局", "13900000010", "人口榜单 2024", 2, uploaded.Data!.Url!, token);

        Assert.Equal(200, release.Code);
        using var http = new HttpClient();
        Assert.Equal(File.ReadAllBytes(video), await http.GetByteArrayAsync(Appsetting.ossUrl + "/" + uploaded.Data.Url));
        var item = Assert.Single(await MyVideos(token, 1, 20, "人口榜单"));
        Assert.Equal(coverUrl, (string?)item["cover"]);
        Assert.Equal(2, (int)item["status"]!);
    }

    [Fact]
    public async Task UploadVideo_EmptyReplyGivesNoResult()
    {
        // The stand-in answers an unknown token with a 401 and no body, as a gateway would.
        var video = Path.Combine(Directory.CreateTempSubdirectory().FullName, "clip.mp4");
        File.WriteAllBytes(video, new byte[2048]);

        var result = await UploadOrDialogFailure(() => new UploadVideo().UploadVideotoServer(video, "not-a-token"));

        Assert.Null(result);
    }

    [Fact]
    public async Task MyVideoApi_KeywordPagingTakeDownAndRelease()
    {
        var token = (await studio.SignInAsync("13900000011")).AccessToken!;
        var upload = new UploadVideo();
        foreach (var title in new[] { "GDP 排名 A", "GDP 排名 B", "人口 C" })
            Assert.Equal(200, (await upload.ReleaseContent("covers/x.png", "", "", "13900000011", title, 11, "videos/x.mp4", token)).Code);

        var page1 = Assert.Single(await MyVideos(token, 1, 1, "GDP"));
        var page2 = Assert.Single(await MyVideos(token, 2, 1, "GDP"));
        Assert.Equal(2, (await MyVideos(token, 1, 10, "GDP")).Count);
        Assert.NotEqual((string?)page1["vid"], (string?)page2["vid"]);

        var vid = (string)page1["vid"]!;
        Assert.Equal(200, (await MyVideoApi.OfflineVideo(token, vid)).Code);
        Assert.Equal(3, (int)(await MyVideos(token, 1, 10, "GDP")).Single(v => (string?)v["vid"] == vid)["status"]!);
        Assert.NotEqual(200, (await MyVideoApi.OfflineVideo(token, vid)).Code);
        Assert.Equal(200, (await MyVideoApi.ReleaseVideo(token, vid)).Code);
        Assert.Equal(2, (int)(await MyVideos(token, 1, 10, "GDP")).Single(v => (string?)v["vid"] == vid)["status"]!);
    }

    /// <summary>
    /// The my-videos list as MyVideoApi.GetMyVideos requests it (same path and query, through
    /// ApiClient). GetMyVideos itself can't be used here: its items (MyVideoItemModel) carry a WPF
    /// ImageSource, which doesn't load on Linux, so it answers 500 before reading the list.
    /// </summary>
    private static async Task<List<JObject>> MyVideos(string token, int page, int pageSize, string keyword)
    {
        var reply = await ApiClient.GetJsonAsync<JObject>($"/reportblack/ugc/video/list?page={page}&pageSize={pageSize}&keyword={Uri.EscapeDataString(keyword)}", token);
        Assert.Equal(200, (int)reply!["code"]!);
        return reply["data"]!["items"]!.Children<JObject>().ToList();
    }

    /// <summary>
    /// UploadVideo shows its error through Core.Ui before returning null; WPF can't load here, so
    /// that dialog call fails on its own and the null result is what the code returns past it.
    /// </summary>
    private static async Task<T?> UploadOrDialogFailure<T>(Func<Task<T?>> call) where T : class
    {
        try { return await call(); }
        catch (FileNotFoundException ex) when (ex.FileName?.StartsWith("PresentationFramework") == true) { return null; }
    }
}
