/*
 * Upload reply and its payload, mapped from code, data and msg. Every payload field is nullable,
 * so a reply without them leaves Data, Name or Url null.
 */
using Newtonsoft.Json;

namespace PelbeTro.Models
{
    public class UploadVideoResponse
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("data")]
        public UploadVideoData? Data { get; set; }

        [JsonProperty("msg")]
        public string? Message { get; set; }
    }
    public class UploadVideoData
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("url")]
        public string? Url { get; set; }
    }
}
