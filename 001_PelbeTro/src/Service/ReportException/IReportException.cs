namespace PelbeTro.Service.ReportException;

/// <summary>异常上报接口</summary>
public interface IReportException
{
    /// <summary>上报异常</summary>
    /// <param name="ExceptionContent">异常内容</param>
    /// <param name="DeviceModel">设备型号</param>
    void ReportException(string ExceptionContent, string DeviceModel);
}
