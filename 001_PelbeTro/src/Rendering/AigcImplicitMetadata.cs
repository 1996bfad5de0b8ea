/*
 * The implicit AIGC label written into every encoded video's metadata: a JSON "AIGC" record
 * (Label, ContentProducer, ProduceID) placed in the container's comment tag through ffmpeg
 * -metadata. The fragment ends in a space so it can be spliced into an argument string.
 */
using Newtonsoft.Json;

namespace PelbeTro.Rendering;

/// <summary>AI 生成内容隐式标识（写入视频元数据）。</summary>
public static class AigcImplicitMetadata
{
    public const string ContentProducer = "PelbeTro";

    /// <summary>
    /// 返回 ffmpeg 参数片段（以空格结尾）。produceId 为空时生成一个新的内容编号。
    /// </summary>
    public static string FfmpegMetadataArgs(object? produceId)
    {
        var id = produceId?.ToString();
        if (string.IsNullOrWhiteSpace(id)) id = Guid.NewGuid().ToString("N");
        var json = JsonConvert.SerializeObject(new
        {
            AIGC = new { Label = "1", ContentProducer, ProduceID = id }
        });
        // 参数串按命令行规则解析：引号内的 " 需写成 \"
        return $"-metadata comment=\"{json.Replace("\"", "\\\"")}\" ";
    }
}
