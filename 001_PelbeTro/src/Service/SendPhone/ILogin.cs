using System.Threading.Tasks;
using PelbeTro.Models;

namespace PelbeTro.Service.SendPhone;

/// <summary>登录接口契约</summary>
public interface ILogin
{
    /// <summary>获取登录验证码。</summary>
    Task<string> GetLoginVerifyCode(string Phone);

    /// <summary>拿到验证码后调用，按手机号 + 验证码登录，返回统一的 <see cref="RequestModel"/>。</summary>
    Task<RequestModel> GetUserLoginInfo(string Phone, string Code);

    /// <summary>推送在线人数。</summary>
    void PushOnlineNumber(string Uid);

    /// <summary>微信登录：用 SDK 拿到的 wechatauth://?code= 调 Server WechatLogin。</summary>
    Task<RequestModel> GetWechatLoginInfo(string WechatCode);

    /// <summary>绑定手机号：微信首次登录未关联手机号时，带走 ticket + 手机号 + 验证码绑定。</summary>
    Task<RequestModel> BindWechatPhone(string Ticket, string Phone, string Code);

    /// <summary>Apple 登录：identityToken 是 ASAuthorization 返回的 JWT；user 标识符（Apple UID）+ email/fullName 仅首次有。</summary>
    Task<RequestModel> GetAppleLoginInfo(string identityToken, string? user = null, string? fullName = null, string? email = null);

    /// <summary>绑定手机号：Apple 首次登录未关联手机号时，带走 ticket + 手机号 + 验证码绑定。</summary>
    Task<RequestModel> BindApplePhone(string Ticket, string Phone, string Code);
}
