using System.Diagnostics;
using System.Net.Http;
using PelbeTro.Models;
using PelbeTro.Service.Network;

namespace PelbeTro.Service.GetContent
{
    public static class MyVideoApi
    {
        public static async Task<GetMyVideoResult> GetMyVideos(string accessToken, int pageIndex, int pageSize, string keyword)
        {
            try
            {
                var url = $"/reportblack/ugc/video/list?page={pageIndex}&pageSize={pageSize}";
                if (!string.IsNullOrWhiteSpace(keyword)) url += "&keyword=" + Uri.EscapeDataString(keyword.Trim());
                var result = await ApiClient.GetJsonAsync<MyVideoListEnvelope>(url, accessToken, maxRetries: 2);
                if (result == null) return new GetMyVideoResult { Code = 0, Msg = "返回为空" };
                return new GetMyVideoResult
                {
                    Code = result.Code,
                    Msg = result.Msg,
                    Total = result.Data?.Total ?? 0,
                    Items = result.Data?.Items ?? new System.Collections.ObjectModel.ObservableCollection<MyVideoItemModel>()
                };
            }
            catch (Exception ex)
            {
                DebugReport("加载作品列表出错，错误信息：" + ex.Message);
                return new GetMyVideoResult { Code = 500, Msg = ex.Message };
            }
        }

        public static async Task<RequestModel> OfflineVideo(string accessToken, string vid)
        {
            try
            {
                var result = await ApiClient.PostJsonAsync<RequestModel>("/reportblack/ugc/video/offline", new { vid = vid ?? string.Empty }, accessToken);
                return result ?? new RequestModel { Code = 400, Msg = "返回为空" };
            }
            catch (Exception ex)
            {
                DebugReport("下架视频出错，错误信息：" + ex.Message);
                return new RequestModel { Code = 500, Msg = ex.Message };
            }
        }

        public static async Task<RequestModel> ReleaseVideo(string accessToken, string vid)
        {
            try
            {
                var result = await ApiClient.PostJsonAsync<RequestModel>("/reportblack/ugc/video/release", new { vid = vid ?? string.Empty }, accessToken);
                return result ?? new RequestModel { Code = 400, Msg = "返回为空" };
            }
            catch (Exception ex)
            {
                DebugReport("上架视频出错，错误信息：" + ex.Message);
                return new RequestModel { Code = 500, Msg = ex.Message };
            }
        }

        private static void DebugReport(string message)
        {
            #if DEBUG
            Debug.WriteLine(message);
            #endif
        }
    }
}
