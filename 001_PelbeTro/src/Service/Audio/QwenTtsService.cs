/*
 * Sends narration text to a cloud speech endpoint with the runtime AI key, downloads the audio
 * that the reply links to, and writes it to outputPath. One singleton instance and one shared
 * HttpClient serve all calls. Failures never throw: they log a reason through the optional
 * callback and return null.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelbeTro.Service.Audio
{
    public sealed class QwenTtsService
    {
        private static readonly Lazy<QwenTtsService> LazyInstance = new(() => new QwenTtsService());

        /// <summary>
        /// Shared for the whole process. Its 90-second timeout is longer than the 60-second token
        /// that each call uses.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };

        public static string TtsUrl => Appsetting.AtServer("https://dashscope.aliyuncs.com/api/v1/services/aigc/multimodal-generation/generation");
        private const string ModelId = "qwen3-tts-flash";

        private const int MaxTextLength = 600;

        public static QwenTtsService Instance => LazyInstance.Value;

        public async Task<string> SynthesizeToWavAsync(string text, string voice, string outputPath, Action<string> log = null)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(voice))
            {
                return null;
            }

            // Longer text is cut off. For example, a 750-character script is sent as its first 600
            // characters, and the rest is never spoken.
            if (text.Length > MaxTextLength)
            {
                text = text.Substring(0, MaxTextLength);
            }

            try
            {
                // Runs inside the try, so any exception from this gate becomes a logged null
                // result.
                Security.SecurityModeGate.EnsureNetworkAllowed();

                string apiKey = (await AI.AIChatService.GetRuntimeAiCredentialsAsync().ConfigureAwait(false)).ApiKey;
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    log?.Invoke("没有可用的 AI 密钥");
                    return null;
                }

                var payload = new JObject
                {
                    ["model"] = ModelId,
                    ["input"] = new JObject
                    {
                        ["text"] = text,
                        ["voice"] = voice,
                    },
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, TtsUrl);
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                request.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");

                // One 60-second budget covers both the synthesis request and the audio download
                // below.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60));
                using HttpResponseMessage response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    log?.Invoke($"AI 语音服务返回 {(int)response.StatusCode}：{body}");
                    return null;
                }

                JObject root = JObject.Parse(body);
                // Success is judged by whether output.audio.url is present; without it, the body's
                // code and message are logged instead.
                string url = root.SelectToken("output.audio.url")?.Value<string>();
                if (string.IsNullOrWhiteSpace(url))
                {
                    string code = root.Value<string>("code");
                    string message = root.Value<string>("message");
                    log?.Invoke($"AI 语音失败：{code} {message}");
                    return null;
                }

                // The returned url points to the audio itself.
                byte[] bytes = await Http.GetByteArrayAsync(url, cts.Token).ConfigureAwait(false);
                // A download shorter than 1000 bytes is treated as no audio, and nothing is
                // written.
                if (bytes.Length < 1000)
                {
                    log?.Invoke("AI 语音服务没有返回音频");
                    return null;
                }

                string directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                await File.WriteAllBytesAsync(outputPath, bytes).ConfigureAwait(false);
                // The path is returned without re-checking the written file.
                return outputPath;
            }
            catch (Exception ex)
            {
                log?.Invoke("在线 AI 语音失败：" + ex.Message);
                return null;
            }
        }
    }
}
