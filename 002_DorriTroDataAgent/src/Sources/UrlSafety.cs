/*
 * Screens outbound URLs in two stages. TryValidate checks scheme, host presence and a host-name
 * deny list without any network access. ValidateAsync runs TryValidate first and then judges the
 * host's IP addresses. IP literals are classified directly, while names are resolved through DNS
 * and accepted only if every returned address passes IsPublicIp. Verdicts for resolved names go
 * into a process-wide cache, so repeat calls for the same host skip DNS.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace DorriTro.DataAgent.Sources;

/// <summary>
/// 防御 SSRF 的 URL 校验：拒绝本机、回环、内网、链路本地、保留地址与云元数据端点。
///
/// 民用/政务数据 URL 理应解析到公网地址；只要解析到这些私有段即拒绝。
/// </summary>
public static class UrlSafety
{
    /// <summary>
    /// The cache is keyed case-insensitively by host, and entries are only added or overwritten,
    /// never removed. Resolution exceptions are not cached, so a failed lookup is retried on the
    /// next call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> HostCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Entries are compared after lowercasing and removing a trailing dot, both as the exact host
    /// and as a suffix after a dot, so a.metadata also matches.
    /// </summary>
    private static readonly string[] BlockedHosts =
    [
        "localhost",
        "localhost.localdomain",
        "metadata.google.internal",
        "metadata",
        "instance-data",
        "169.254.169.254",
        "100.100.100.200",
    ];

    /// <summary>同步校验（仅协议与域名字面量，不做 DNS 解析）。解析见 <see cref="ValidateAsync"/>。</summary>
    public static bool TryValidate(string? rawUrl, out Uri? uri, out string error)
    {
        uri = null;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            error = "URL 为空";
            return false;
        }

        // The input is trimmed before parsing, and relative URLs are rejected.
        if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var parsed))
        {
            error = "URL 不是绝对地址";
            return false;
        }

        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
        {
            error = "只允许 http/https";
            return false;
        }

        if (string.IsNullOrWhiteSpace(parsed.Host))
        {
            error = "URL 缺少 host";
            return false;
        }

        if (IsBlockedHost(parsed.Host))
        {
            error = "拒绝访问本机/内网/保留地址";
            return false;
        }

        uri = parsed;
        return true;
    }

    /// <summary>异步校验：在协议校验之上解析域名并拒绝解析到私有地址的情况。</summary>
    public static async Task<(bool Ok, string Error)> ValidateAsync(string? rawUrl, CancellationToken ct)
    {
        // After TryValidate succeeds, uri is non-null, which the null-forgiving access below
        // relies on.
        if (!TryValidate(rawUrl, out var uri, out var error))
        {
            return (false, error);
        }

        var host = uri!.Host;
        // IP literals are classified immediately, without DNS or the cache.
        if (IPAddress.TryParse(host, out var literal))
        {
            return IsPublicIp(literal) ? (true, string.Empty) : (false, "拒绝访问本机/内网/保留地址");
        }

        if (HostCache.TryGetValue(host, out var cached))
        {
            return cached ? (true, string.Empty) : (false, "拒绝访问本机/内网/保留地址");
        }

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            // An empty resolution result is cached as blocked.
            if (addresses.Length == 0)
            {
                HostCache[host] = false;
                return (false, "域名无法解析");
            }

            // One private address among several rejects the whole host, since a connection could
            // use any of them.
            foreach (var address in addresses)
            {
                if (!IsPublicIp(address))
                {
                    HostCache[host] = false;
                    return (false, "拒绝访问本机/内网/保留地址");
                }
            }

            HostCache[host] = true;
            return (true, string.Empty);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes a failure result carrying its
            // message, and nothing is cached.
            return (false, "域名解析失败：" + ex.Message);
        }
    }

    private static bool IsBlockedHost(string host)
    {
        // Normalisation makes LocalHost. compare as localhost.
        var lower = host.Trim().TrimEnd('.').ToLowerInvariant();
        if (BlockedHosts.Any(b => lower == b || lower.EndsWith("." + b, StringComparison.Ordinal)))
        {
            return true;
        }

        // 内网常见后缀直接拒绝
        if (lower.EndsWith(".local", StringComparison.Ordinal)
            || lower.EndsWith(".internal", StringComparison.Ordinal)
            || lower.EndsWith(".lan", StringComparison.Ordinal)
            || lower.EndsWith(".home", StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    private static bool IsPublicIp(IPAddress ip)
    {
        // The loopback test comes first and covers both address families.
        if (IPAddress.IsLoopback(ip))
        {
            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            // 0.0.0.0/8
            if (b[0] == 0) return false;
            // 10.0.0.0/8
            if (b[0] == 10) return false;
            // 100.64.0.0/10 CGNAT
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;
            // 127.0.0.0/8
            if (b[0] == 127) return false;
            // 169.254.0.0/16 链路本地（含 AWS/Azure 元数据 169.254.169.254）
            if (b[0] == 169 && b[1] == 254) return false;
            // 172.16.0.0/12
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
            // 192.168.0.0/16
            if (b[0] == 192 && b[1] == 168) return false;
            // 192.0.0.0/24、192.0.2.0/24
            if (b is { Length: 4 } && b[0] == 192 && b[1] == 0 && (b[2] == 0 || b[2] == 2)) return false;
            // 198.18.0.0/15、198.51.100.0/24
            if (b[0] == 198 && (b[1] == 18 || b[1] == 19)) return false;
            if (b[0] == 198 && b[1] == 51 && b[2] == 100) return false;
            // 203.0.113.0/24
            if (b[0] == 203 && b[1] == 0 && b[2] == 113) return false;
            // 224+.0.0.0/4（多播与 240 以后）
            if (b[0] >= 224) return false;
            // Any IPv4 address outside every listed range counts as public.
            return true;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.Equals(IPAddress.IPv6Loopback) || ip.Equals(IPAddress.IPv6Any)) return false;
            if (ip.IsIPv6LinkLocal || ip.IsIPv6Multicast || ip.IsIPv6SiteLocal) return false;
            // The mask 0xfe catches both fc and fd as the first byte.
            var b = ip.GetAddressBytes();
            // fc00::/7 唯一本地地址
            if ((b[0] & 0xfe) == 0xfc) return false;
            // fe80::/10
            if (b[0] == 0xfe && (b[1] & 0xc0) == 0x80) return false;
            // IPv4-mapped IPv6 退回 IPv4 规则判定
            if (ip.IsIPv4MappedToIPv6)
            {
                return IsPublicIp(ip.MapToIPv4());
            }
            return true;
        }

        // Addresses of any other family are always rejected.
        return false;
    }
}
