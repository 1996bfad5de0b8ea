using System.Threading.Tasks;
using PelbeTro.Models;

namespace PelbeTro.Service.GetClassify;

/// <summary>分类接口；返回值不做本地排序</summary>
public interface IGetClassify
{
    /// <summary>向分类接口发起请求，保留接口原始返回数据</summary>
    Task<RequestClassifyModel> ClassifyFromWeb();
}
