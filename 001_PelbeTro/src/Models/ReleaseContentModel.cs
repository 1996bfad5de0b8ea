/*
 * A plain payload for publishing a video: cover and video URLs, title, description, data source,
 * contact phone and content type id. It has no behaviour, and its strings are not initialised, so
 * any that are left unset stay null.
 */
namespace PelbeTro.Models;

public class ReleaseContentModel
{
    /// <summary>
    /// 封面url
    /// </summary>
    public string cover { get; set; }
    /// <summary>
    /// 视频描述
    /// </summary>
    public string describe { get; set; }
    /// <summary>
    /// 数据来源 
    /// </summary>
    public string source { get; set; }
    /// <summary>
    /// 联系方式
    /// </summary>
    public string phone { get; set; }
    /// <summary>
    /// 视频标题
    /// </summary>
    public string title { get; set; }
    /// <summary>
    /// 内容类型id
    /// </summary>
    public  long typeId { get; set; }
    /// <summary>
    /// 内容视频url
    /// </summary>
    public  string  url { get; set; }
    
}
