/*
 * Sends the client's authentication requests: a request for an SMS code for a phone number, and
 * login or phone-binding requests for phone, WeChat and Apple accounts, all through the shared
 * ApiClient. The login and bind methods follow one pattern. Each builds a payload, posts it up to
 * three times with a one-second pause between tries until the reply looks usable, and returns the
 * last reply. An exception ends the attempts at once, is reported through IReportException with
 * the device model, shows an error dialog and makes the method return null, so callers must check
 * for null.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using Microsoft.Maui.Controls;
using PelbeTro.Service.Network;
using PelbeTro.Service.ReportException;

namespace PelbeTro.Service.SendPhone
{
    public class Login : ILogin
    {
        /// <summary>
        /// 获取验证码
        /// </summary>
        /// <param name="Phone"></param>
        /// <returns></returns>
        public async Task<string> GetLoginVerifyCode(string Phone)
        {
            try
            {
                var requestbody = new
                {
                    type = 1,
                    phone = Phone,
                };
                // The SMS request is sent once, with no retry, and the raw response body is
                // returned as text whatever the status code; parsing it is left to the caller.
                using var request = ApiClient.CreateRequest(HttpMethod.Post, "/auth/sms");
                var json = JsonConvert.SerializeObject(requestbody);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await ApiClient.Shared.SendAsync(request);
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                var phoneModel = Microsoft.Maui.Essentials.DeviceInfo.Model;
                // The ?. skips the report when no IReportException implementation is resolved; the
                // dialog below is still shown.
                DependencyService.Get<IReportException>()?.ReportException("发送验证码出错，错误信息：" + ex.Message, phoneModel);
                Core.Ui.Error("提示", "发送验证码出错，请联系官方客服反馈，有数谢谢你的参与(∩_∩)");
                // For this reference type default! is null; the ! only silences the nullable
                // warning, so the non-null return type does not hold on this path.
                return default!;
            }
        }

        /// <summary>
        /// 获取登录实体信息
        /// </summary>
        /// <param name="Phone">手机号码</param>
        /// <param name="Code">验证码</param>
        /// <returns></returns>
        public async Task<Models.RequestModel> GetUserLoginInfo(string Phone, string Code)
        {
            try
            {
                var model = new LoginModel
                {
                    phone = Phone,
                    code = Code
                };
                Models.RequestModel? resultModel = null;
                // Up to three posts, with a one-second wait after the first and second tries and
                // none after the third. The loop stops once the reply has a non-zero Code or any
                // Data, so only a null reply, or a Code 0 reply without Data, is retried.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    resultModel = await ApiClient.PostJsonAsync<Models.RequestModel>(
                        "/auth/phone/login",
                        model);
                    if (resultModel != null && (resultModel.Code != 0 || resultModel.Data != null)) break;
                    if (attempt < 2) await Task.Delay(1000);
                }
                // If no attempt passes the check, the last reply is returned as it is, which may
                // be null or an unsuccessful reply.
                return resultModel!;
            }
            catch (Exception ex)
            {
                var phoneModel = Microsoft.Maui.Essentials.DeviceInfo.Model;
                DependencyService.Get<IReportException>()?.ReportException("登录出错，错误信息：" + ex.Message, phoneModel);
                Core.Ui.Error("提示", "登录出错，请联系官方客服反馈，有数谢谢你的参与(∩_∩)");
                return default!;
            }
        }

        /// <summary>
        /// Exchanges a WeChat authorization code for login information, with the same three-attempt
        /// loop and error handling as phone login.
        /// </summary>
        public async Task<Models.RequestModel> GetWechatLoginInfo(string WechatCode)
        {
            try
            {
                var payload = new
                {
                    code = WechatCode
                };
                Models.RequestModel? resultModel = null;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    resultModel = await ApiClient.PostJsonAsync<Models.RequestModel>("/auth/wechat/login", payload);
                    // Here a reply is final when it has a non-zero Code or any Data, so only a
                    // null reply, or a Code 0 reply without Data, is retried; the bind and Apple
                    // methods below use the same rule.
                    if (resultModel != null && (resultModel.Code != 0 || resultModel.Data != null)) break;
                    if (attempt < 2) await Task.Delay(1000);
                }
                return resultModel!;
            }
            catch (Exception ex)
            {
                var phoneModel = Microsoft.Maui.Essentials.DeviceInfo.Model;
                DependencyService.Get<IReportException>()?.ReportException("微信登录出错，错误信息：" + ex.Message, phoneModel);
                Core.Ui.Error("提示", "微信登录出错，请联系官方客服反馈，有数谢谢你的参与(∩_∩)");
                return default!;
            }
        }

        /// <summary>
        /// 微信绑定手机号
        /// </summary>
        /// <param name="Ticket"></param>
        /// <param name="Phone"></param>
        /// <param name="Code"></param>
        /// <returns></returns>
        public async Task<Models.RequestModel> BindWechatPhone(string Ticket, string Phone, string Code)
        {
            try
            {
                var payload = new
                {
                    ticket = Ticket,
                    phone = Phone,
                    code = Code
                };
                Models.RequestModel? resultModel = null;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    resultModel = await ApiClient.PostJsonAsync<Models.RequestModel>("/auth/wechat/bind", payload);
                    if (resultModel != null && (resultModel.Code != 0 || resultModel.Data != null)) break;
                    if (attempt < 2) await Task.Delay(1000);
                }
                return resultModel!;
            }
            catch (Exception ex)
            {
                var phoneModel = Microsoft.Maui.Essentials.DeviceInfo.Model;
                DependencyService.Get<IReportException>()?.ReportException("微信绑定手机号出错，错误信息：" + ex.Message, phoneModel);
                Core.Ui.Error("提示", "微信登录出错，请联系官方客服反馈，有数谢谢你的参与(∩_∩)");
                return default!;
            }
        }

        /// <summary>
        /// Logs in with an Apple identity token plus an optional user, full name and email, retried
        /// like the other logins.
        /// </summary>
        public async Task<Models.RequestModel> GetAppleLoginInfo(string identityToken, string? user = null, string? fullName = null, string? email = null)
        {
            try
            {
                var payload = new
                {
                    identityToken = identityToken,
                    user = user,
                    fullName = fullName,
                    email = email
                };
                Models.RequestModel? resultModel = null;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    resultModel = await ApiClient.PostJsonAsync<Models.RequestModel>("/auth/apple/login", payload);
                    if (resultModel != null && (resultModel.Code != 0 || resultModel.Data != null)) break;
                    if (attempt < 2) await Task.Delay(1000);
                }
                return resultModel!;
            }
            catch (Exception ex)
            {
                var phoneModel = Microsoft.Maui.Essentials.DeviceInfo.Model;
                DependencyService.Get<IReportException>()?.ReportException("Apple 登录出错，错误信息：" + ex.Message, phoneModel);
                Core.Ui.Error("提示", "Apple 登录出错，请联系官方客服反馈，有数谢谢你的参与(∩_∩)");
                return default!;
            }
        }

        /// <summary>
        /// Links a phone to an Apple account by sending a ticket, the phone and its SMS code, with
        /// the same retry rule as the WeChat bind.
        /// </summary>
        public async Task<Models.RequestModel> BindApplePhone(string Ticket, string Phone, string Code)
        {
            try
            {
                var payload = new
                {
                    ticket = Ticket,
                    phone = Phone,
                    code = Code
                };
                Models.RequestModel? resultModel = null;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    resultModel = await ApiClient.PostJsonAsync<Models.RequestModel>("/auth/apple/bind", payload);
                    if (resultModel != null && (resultModel.Code != 0 || resultModel.Data != null)) break;
                    if (attempt < 2) await Task.Delay(1000);
                }
                return resultModel!;
            }
            catch (Exception ex)
            {
                var phoneModel = Microsoft.Maui.Essentials.DeviceInfo.Model;
                DependencyService.Get<IReportException>()?.ReportException("Apple 绑定手机号出错，错误信息：" + ex.Message, phoneModel);
                Core.Ui.Error("提示", "Apple 登录出错，请联系官方客服反馈，有数谢谢你的参与(∩_∩)");
                return default!;
            }
        }

        /// <summary>
        /// 获取在线人数
        /// </summary>
        /// <param name="Uid">为空说明是游客</param>
        public void PushOnlineNumber(string Uid)
        {
        }

        /// <summary>
        /// Payload for phone login; GetUserLoginInfo fills its phone and code fields.
        /// </summary>
        private class LoginModel
        {
            public string phone = "";
            public string password = "";
            public string code = "";
        }
    }
}
