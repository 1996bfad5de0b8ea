/*
 * Runs the publish path end to end against a running studio service: it signs in, makes a short
 * video with ffmpeg, takes a cover frame from it, uploads the cover and the video, releases the
 * content, then checks the listing and the stored cover. Each upload returns a URL that the
 * release call needs, so the steps must run in this order.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelbeTro.Models;
using PelbeTro.Rendering;
using PelbeTro.Service.CreatVideo;
using PelbeTro.Service.Network;
using Xunit;

namespace PelbeTro.Tests;

/// <summary>The create page's publish step against the studio stand-in.</summary>
[Collection("studio")]
public class CreatVideoPublishTests(StudioServerFixture studio)
{
    [Fact]
    public async Task Publish_UploadsCoverAndVideoWithTheTypedTitleAndDescription()
    {
        var token = (await studio.SignInAsync("13900000061")).AccessToken!;
        var dir = Directory.CreateTempSubdirectory().FullName;
        var video = Path.Combine(dir, "made.mp4");
        // ffmpeg writes a 2-second solid red clip at 240x428. WaitForExit makes sure the file is
        // finished before a frame is pulled from it.
        Process.Start("ffmpeg", $"-v error -y -f lavfi -i color=c=red:s=240x428:d=2 -pix_fmt yuv420p \"{video}\"")!.WaitForExit();
        // What the video settings window stores, and the keys the publish step reads back.
        var confirm = JObject.Parse(JsonConvert.SerializeObject(new VideoSetModel
        {
            MainTitle = "各省人口 2024", VideoDescription = "人口从多到少的变化", TypeId = 2,
        }));
        var title = confirm.SelectToken("MainTitle")!.ToString();
        // The description is read from VideoDescription first, then from Describe, then falls back
        // to empty, so either key supplies it.
        var describe = confirm.SelectToken("VideoDescription")?.ToString() ?? confirm.SelectToken("Describe")?.ToString() ?? "";
        var cover = Path.Combine(dir, "cover.png");
        var upload = new UploadVideo();

        Assert.True(await FfmpegMuxer.ExtractFrameAsync(video, 0.5, cover));
        var coverUrl = await upload.UploadVideoCoverAsync(cover, token);
        var uploaded = await upload.UploadVideotoServer(video, token);
        // ReleaseContent takes the cover URL from the cover upload and the video URL from the
        // video upload's Data. TypeId is read back from the serialized settings as a long.
        var release = await upload.ReleaseContent(coverUrl!, describe, "国家统计局", "13900000061", title, (long)confirm["TypeId"]!, uploaded.Data!.Url!, token);

        Assert.Equal(200, release.Code);
        var list = await ApiClient.GetJsonAsync<JObject>("/reportblack/ugc/video/list?page=1&pageSize=10&keyword=" + Uri.EscapeDataString(title), token);
        // Assert.Single fails if the title keyword matches no item or several items.
        var item = Assert.Single(list!["data"]!["items"]!.Children<JObject>());
        Assert.Equal(("各省人口 2024", "人口从多到少的变化", coverUrl), ((string?)item["title"], (string?)item["description"], (string?)item["cover"]));
        using var http = new HttpClient();
        // The stored cover is fetched from the object-storage base URL plus the returned relative
        // path, and it must match the extracted PNG byte for byte.
        Assert.Equal(File.ReadAllBytes(cover), await http.GetByteArrayAsync(Appsetting.ossUrl + "/" + coverUrl));
    }
}
