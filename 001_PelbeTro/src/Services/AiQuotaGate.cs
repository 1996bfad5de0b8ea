/*
 * Gates AI calls on a daily quota that applies only to non-members. Callers await
 * EnsureCanUseAsync before a call and ConsumeAsync after it succeeds. Both methods resolve an
 * access token and let the call through when there is none. Both also skip members, whose status
 * comes from the membership API and is cached in shared static fields guarded by a semaphore. Any
 * failure lets the call through rather than blocking it.
 */
using System.Threading;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using PelbeTro.Models;
using PelbeTro.Service.Membership;

namespace PelbeTro.Services
{
    /// <summary>
    /// 每日 AI 额度前端门控（试用用户才受限；会员不限）。
    /// 用法：在每次 AI 调用前 await EnsureCanUseAsync(reason)；调用成功后 await ConsumeAsync()。
    /// 余额为 0 时由本类自动弹「开会员」引导；额度服务不可用时不拦截（降级放行）。
    /// </summary>
    public static class AiQuotaGate
    {
        // 会员状态缓存：避免每次 AI 调用都查一次接口
        private static readonly TimeSpan VipCacheTtl = TimeSpan.FromSeconds(60);
        /// <summary>
        /// A value of DateTime.MinValue marks the cache as empty, and InvalidateVipCache resets it
        /// to that value.
        /// </summary>
        private static DateTime _vipCachedAt = DateTime.MinValue;
        private static bool _vipCached;
        /// <summary>
        /// Single-slot semaphore, so callers that miss the cache send one membership request at a
        /// time and recheck the cache once they get in.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new(1, 1);

        /// <summary>余额是否足够；额度不足时自动弹窗引导开会员。</summary>
        public static async Task<bool> EnsureCanUseAsync(string? reason = null, string? benefit = null)
        {
            try
            {
                var token = ResolveToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    // With no token there is no signed-in user to meter, so the call is allowed.
                    return true;
                }

                // 会员不限额
                if (await IsVipAsync(token).ConfigureAwait(false))
                {
                    return true;
                }

                var quota = await AiQuotaService.TryGetRemainingAsync().ConfigureAwait(false);
                // Only a result carrying counts decides the outcome. A null result (no token, HTTP
                // or envelope failure, exception) falls through and allows the call.
                if (quota is { HasCounts: true })
                {
                    if (quota.Value.RemainingCount > 0)
                    {
                        return true;
                    }

                    // Shows the upgrade prompt with the caller's text, or with the default strings
                    // when reason or benefit is null, and then blocks the call.
                    await QuotaPromptService.ShowQuotaExhaustedAsync(
                        reason ?? "今日 AI 额度已用完",
                        benefit ?? "开通会员可无限使用 AI 数据功能。").ConfigureAwait(false);
                    return false;
                }

                return true;
            }
            catch
            {
                // Any exception, including one thrown by the prompt, lets the call through.
                return true;
            }
        }

        /// <summary>AI 调用成功后消耗 1 次额度（会员自动跳过）。</summary>
        public static async Task ConsumeAsync()
        {
            try
            {
                var token = ResolveToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    return;
                }

                // 会员不扣额度
                if (await IsVipAsync(token).ConfigureAwait(false))
                {
                    return;
                }

                // The consume result is discarded, so a failed or refused consume has no effect on
                // the caller.
                await AiQuotaService.TryConsumeAsync().ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>刷新会员状态缓存（登录/开通/切换账号后调用）。</summary>
        public static void InvalidateVipCache()
        {
            _vipCached = false;
            _vipCachedAt = DateTime.MinValue;
        }

        private static async Task<bool> IsVipAsync(string token)
        {
            // Fast path without taking the semaphore: a cached true less than 60 seconds old is
            // returned. A cached false never passes this check, so non-members reach the API on
            // every call.
            if (_vipCached && DateTime.Now - _vipCachedAt < VipCacheTtl)
            {
                return _vipCachedAt != DateTime.MinValue && _vipCached;
            }

            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again after acquiring the semaphore, because another caller may have
                // refreshed the cache while this one waited.
                if (_vipCached && DateTime.Now - _vipCachedAt < VipCacheTtl)
                {
                    return _vipCached;
                }

                var status = await new MembershipApi().GetCurrentStatusAsync(token).ConfigureAwait(false);
                // A user counts as a member only if the status exists, is flagged VIP and is not
                // flagged expired.
                var vip = status is not null && status.IsVip && !status.IsExpired;
                // Also demotes the user when EndTime parses to a moment already in the past, so
                // IsVip true with IsExpired false still yields false if the end time has passed.
                if (vip && !string.IsNullOrWhiteSpace(status!.EndTime) && DateTime.TryParse(status.EndTime, out var end) && end < DateTime.Now)
                {
                    vip = false;
                }

                _vipCached = vip;
                _vipCachedAt = DateTime.Now;
                return vip;
            }
            catch
            {
                // A failed lookup counts as non-member and leaves the cache untouched, so the
                // quota check then applies.
                return false;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Prefers the in-memory Appsetting.AccessToken, then the AccessToken inside the JSON
        /// stored under the UserLoginInfo preference. Returns an empty string when neither yields a
        /// token or the parsing throws.
        /// </summary>
        private static string ResolveToken()
        {
            if (!string.IsNullOrWhiteSpace(Appsetting.AccessToken))
            {
                return Appsetting.AccessToken;
            }

            try
            {
                var json = Preferences.Get("UserLoginInfo", null);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    return JsonConvert.DeserializeObject<UserLoginInfo>(json)?.AccessToken ?? string.Empty;
                }
            }
            catch
            {
                // ignore
            }

            return string.Empty;
        }
    }
}
