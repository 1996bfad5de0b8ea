/*
 * Fetches the video category list without an access token and maps every outcome onto a
 * RequestClassifyModel status code: 200 with data, 400 for server or general failure, and 408 for
 * timeouts. Callers branch on Code instead of catching.
 */
using PelbeTro.Models;
using PelbeTro.Service.Network;
using PelbeTro.Service.ReportException;
using System;
using System.Net.Http;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Essentials;

namespace PelbeTro.Service.GetClassify
{
    public class GetClassify : IGetClassify
    {
        public async Task<RequestClassifyModel> ClassifyFromWeb()
        {
            var requestModel = new RequestClassifyModel();

            try
            {
                // Passes no access token, with 2 as the retry limit.
                var result = await ApiClient.GetJsonAsync<RequestClassifyModel>("/youshu/v1/video/video/type", null, 2);
                if (result != null && result.Code == 200)
                {
                    requestModel.Code = 200;
                    requestModel.Msg = "OK";
                    requestModel.Data = result.Data;
                }
                else
                {
                    requestModel.Code = 400;
                    // The server's message is passed through when present, and a fixed
                    // network-failure text is used otherwise.
                    requestModel.Msg = result?.Msg ?? "网络请求失败";
                }
            }
            catch (TaskCanceledException ex)
            {
                // TaskCanceledException is handled ahead of the general catch so timeouts get
                // their own 408 code.
                requestModel.Code = 408;
                requestModel.Msg = "请求超时，请检查网络连接";
                string phoneModel = DeviceInfo.Model;
                // Reporting is skipped when no IReportException is registered, because of the
                // null-conditional call.
                DependencyService.Get<IReportException>(DependencyFetchTarget.GlobalInstance)?.ReportException($"获取分区超时，错误信息：{ex.Message}", phoneModel);
            }
            catch (Exception ex)
            {
                requestModel.Code = 400;
                requestModel.Msg = "网络请求失败，请重试";
                string phoneModel = DeviceInfo.Model;
                DependencyService.Get<IReportException>(DependencyFetchTarget.GlobalInstance)?.ReportException($"获取分区出错，错误信息：{ex.Message}", phoneModel);
            }

            return requestModel;
        }
    }
}
