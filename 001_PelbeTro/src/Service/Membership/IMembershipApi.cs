using System.Threading;
using System.Threading.Tasks;
using PelbeTro.Models;

namespace PelbeTro.Service.Membership;

/// <summary>会员状态查询接口</summary>
public interface IMembershipApi
{
    /// <summary>获取当前用户的会员状态</summary>
    Task<MembershipStatusModel> GetCurrentStatusAsync(
        string accessToken,
        CancellationToken cancellationToken = default);
}
