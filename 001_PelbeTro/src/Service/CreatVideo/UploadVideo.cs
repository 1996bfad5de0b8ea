/*
 * Talks to the content server. It uploads a video file, uploads a cover image and returns the
 * cover's URL, then publishes a video record from a cover URL and a video URL. Every method
 * catches its own exceptions, shows an error dialog through Core.Ui and returns null. Callers must
 * therefore check for null rather than catch exceptions.
 */
using System;
using System.Threading.Tasks;
using PelbeTro.Models;
using PelbeTro.Service.Network;
using Newtonsoft.Json;
using System.Text.Json;
using PelbeTro.Core;

namespace PelbeTro.Service.CreatVideo
{
	public class UploadVideo : IUploadVideo
	{
		/// <summary>
		/// 上传视频到服务器
		/// </summary>
		/// <param name="filePath">
		/// 文件路径
		/// </param>
		/// <param name="accessToken">
		/// 访问令牌
		/// </param>
		/// <returns>
		/// 上传视频响应
		/// </returns>
		public async Task<UploadVideoResponse> UploadVideotoServer(string filePath, string accessToken)
		{
			// Validation failures are thrown into the catch below, so the caller sees an error
			// dialog and a null result, not an exception.
			try
			{
				if (string.IsNullOrWhiteSpace(filePath))
					throw new ArgumentException("文件路径为空");
				if (!File.Exists(filePath))
					throw new FileNotFoundException("文件不存在", filePath);

				var fi = new FileInfo(filePath);
				if (fi.Length == 0)
					throw new InvalidOperationException("文件大小为0");

				if (string.IsNullOrWhiteSpace(accessToken))
					throw new InvalidOperationException("accessToken 为空");

                var url = ApiClient.BuildUrl("/youshu/v1/app/upload/video");

                // The token is sent bare. A leading "Bearer " is stripped, so "Bearer abc" becomes
                // "abc" in the Authorization header.
                var token = accessToken.Trim();
                if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    token = token.Substring("Bearer ".Length).Trim();

                // Uses its own client with a 10-minute timeout instead of ApiClient.Shared, which
                // allows long uploads; the client is disposed when the method returns.
                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromMinutes(10);

                using var content = new System.Net.Http.MultipartFormDataContent();
                var fileName = Path.GetFileName(filePath);

                // The file stream stays open until the method returns, because the request body
                // reads from it during SendAsync.
                using var fs = File.OpenRead(filePath);
                var streamContent = new System.Net.Http.StreamContent(fs);
                // The part is always labeled video/mp4, whatever the file's extension.
                streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("video/mp4");
                content.Add(streamContent, "file", fileName);

                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url);
                request.Headers.TryAddWithoutValidation("Authorization", token);
                request.Content = content;

                // Any status code is accepted here. A non-empty body of any status is parsed into
                // the response, and its contents are left to the caller.
                using var response = await client.SendAsync(request);
                var responseString = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(responseString))
                    throw new InvalidOperationException("服务器返回为空");

                var responseJson = JsonConvert.DeserializeObject<UploadVideoResponse>(responseString);
                return responseJson;
			}
			catch (Exception ex)
			{
				Core.Ui.Error("错误", $"上传视频出错：{ex.Message}");
				return null;
			}
		}

        /// <summary>
        /// Uploads an image through the shared ApiClient and returns its server URL. It returns
        /// null when the path is blank or the file is missing, when the reply code is not 200, or
        /// when any step throws; only the last case shows a dialog.
        /// </summary>
        public async Task<string?> UploadVideoCoverAsync(string photoPath, string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(photoPath))
                    return null;
                if (!File.Exists(photoPath))
                    return null;

                using var content = new System.Net.Http.MultipartFormDataContent();
                var name = Path.GetFileName(photoPath);
                using var fileStream = File.OpenRead(photoPath);
                var streamContent = new System.Net.Http.StreamContent(fileStream);
                content.Add(streamContent, "file", name);

                using var request = ApiClient.CreateRequest(System.Net.Http.HttpMethod.Post, "/youshu/v1/app/upload/cover", token);
                request.Content = content;

                using var response = await ApiClient.Shared.SendAsync(request);
                var responseString = await response.Content.ReadAsStringAsync();
                var root = JsonConvert.DeserializeObject<RequestModel>(responseString);
                if (root?.Code != 200)
                    return null;

                // Data is serialized back to JSON and parsed again so that it can be read as a
                // UserCover.
                var cover = JsonConvert.DeserializeObject<UserCover>(JsonConvert.SerializeObject(root.Data));
                return cover?.Url;
            }
            catch (Exception ex)
            {
                Core.Ui.Error("错误", $"上传封面出错：{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Synchronous wrapper that blocks until UploadVideoCoverAsync completes, then returns its
        /// URL or null.
        /// </summary>
        public string UploadVideoCover(FileStream coverStream, string photoPath, string token)
        {
            return UploadVideoCoverAsync(photoPath, token).GetAwaiter().GetResult();
        }
		
		/// <summary>
		/// 发布视频
		/// </summary>
		/// <param name="videoCover">
		/// 视频封面URL
		/// </param>
		/// <param name="describe">
		/// 视频描述
		/// </param>
		/// <param name="dataSource">
		/// 数据来源
		/// </param>
		/// <param name="phone">
		/// 用户手机号
		/// </param>
		/// <param name="title">
		/// 视频标题
		/// </param>
		/// <param name="typeId">
		/// 视频分类ID
		/// </param>
		/// <param name="videoUrl">
		/// 视频URL
		/// </param>
		/// <param name="accessToken">
		/// 访问令牌
		/// </param>
		/// <returns>
		/// 请求结果
		/// </returns>
        public async Task<PelbeTro.Models.RequestModel> ReleaseContent(string videoCover, string describe, string dataSource, string phone, string title, long typeId, string videoUrl, string accessToken)
        {
            // Description and source may be blank and are sent as empty strings when null. Every
            // other field is required, and typeId must be positive.
            try
            {
                if (string.IsNullOrWhiteSpace(videoCover))
                    throw new ArgumentException("视频封面URL为空");
                if (string.IsNullOrWhiteSpace(videoUrl))
                    throw new ArgumentException("视频URL为空");
                if (string.IsNullOrWhiteSpace(phone))
                    throw new ArgumentException("用户手机号为空");
                if (string.IsNullOrWhiteSpace(title))
                    throw new ArgumentException("视频标题为空");
                if (typeId <= 0)
                    throw new ArgumentException("视频分类ID无效");
                if (string.IsNullOrWhiteSpace(accessToken))
                    throw new ArgumentException("访问令牌为空");

                var model = new ReleaseContentModel
                {
                    cover = videoCover,
                    describe = describe ?? "",
                    source = dataSource ?? "",
                    phone = phone,
                    title = title,
                    typeId = typeId,
                    url = videoUrl
                };

                // Posted as JSON through ApiClient with the access token. The RequestModel is
                // returned as received, so a non-success code is for the caller to handle.
                var result = await ApiClient.PostJsonAsync<PelbeTro.Models.RequestModel>(
                    "/youshu/v1/video/video/up",
                    model,
                    accessToken);

                return result;
            }
            catch (Exception ex)
            {
                Core.Ui.Error("错误", $"发布视频出错：{ex.Message}");
                return null;
            }
        }
	}
}
