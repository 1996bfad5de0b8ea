using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelbeTro.Models;

namespace PelbeTro.Service.Membership;

/// <summary>
/// 商品与分类的读取接口。
/// 仅提供查询能力（分类列表、分类下商品列表、商品详情）。
/// 入参一律要求传入 <c>accessToken</c>。
/// </summary>
public interface IMembershipProductService
{
    /// <summary>获取全部分类列表</summary>
    Task<IReadOnlyList<MembershipCategory>> GetCategoriesAsync(
        string accessToken,
        CancellationToken cancellationToken = default);

    /// <summary>获取指定分类下的商品列表</summary>
    Task<IReadOnlyList<MembershipProduct>> GetProductsAsync(
        long categoryId,
        string accessToken,
        CancellationToken cancellationToken = default);

    /// <summary>获取指定商品详情，返回 null 表示商品不存在</summary>
    Task<MembershipProduct?> GetProductDetailAsync(
        long productId,
        string accessToken,
        CancellationToken cancellationToken = default);
}
