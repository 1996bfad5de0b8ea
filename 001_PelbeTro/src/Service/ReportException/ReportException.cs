/*
 * Sends an exception report to the backend after ApiClient.SanitizeSensitiveText masks phone
 * numbers and secret-looking key=value pairs.
 */
using Newtonsoft.Json;
using PelbeTro.Service.Network;

namespace PelbeTro.Service.ReportException;

public class ReportExceptionModel
{
    public string deviceModel { get; set; } = string.Empty;
    public string exceptionContent { get; set; } = string.Empty;
}


/// <summary>
/// 将APP异常信息进行上报给后端专门处理异常的接口
/// </summary>
public class ReportException : IReportException
{
    void IReportException.ReportException(string ExceptionContent, string DeviceModel)
    {
        try
        {
            // 在上报前对异常内容进行脱敏（防止手机号/验证码/密码/token 等敏感字段被带出设备）
            var sanitized = PelbeTro.Service.Network.ApiClient.SanitizeSensitiveText(ExceptionContent);
            var model = new ReportExceptionModel
            {
                deviceModel = DeviceModel ?? string.Empty,
                exceptionContent = sanitized,
            };
            // The post's task is not awaited and uses maxRetries 0. The call therefore returns at
            // once, makes a single attempt, and failures inside the task never reach the catch
            // below.
            PelbeTro.Service.Network.ApiClient.PostJsonAsync<object>("/renronia/v1/app/log/exception/create", model, null, 0);
        }
        catch (Exception)
        {
        }

    }
}
