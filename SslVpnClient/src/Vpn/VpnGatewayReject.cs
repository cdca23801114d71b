/*
 * Sorts gateway failure text into a VpnConnectionErrorType and turns that type into a localized
 * user message. Classify tests keyword groups in a fixed order, and the session-limit and
 * login-reject phrase lists share the case-insensitive ContainsAny matcher. ShouldOfferForceLogoff
 * reuses those lists, so raw text can trigger the force-logoff offer whatever type it was given.
 */
using System;
using SslVpnClient.Services;

namespace SslVpnClient.Vpn
{
    /// <summary>
    /// 将网关返回的认证/会话类失败统一归类，避免并发登录等情况被当成泛化「连接失败」。
    /// </summary>
    public static class VpnGatewayReject
    {
        public static string OccupiedMessage => AppLocalization.Current.T("OccupiedMessage");

        public static VpnConnectionErrorType Classify(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return VpnConnectionErrorType.Unknown;

            // The lowered copy serves the English keywords, while Chinese keywords are matched
            // against the original text with ordinal comparison.
            var m = message.ToLowerInvariant();
            // Timeout is tested first, so "TLS handshake timed out" yields Timeout, not
            // CertificateError.
            if (m.Contains("timeout") || m.Contains("timed out") || message.Contains("超时", StringComparison.Ordinal))
                return VpnConnectionErrorType.Timeout;

            // A plain gateway rejection such as "login failed" is reported as SessionLimitExceeded
            // rather than AuthenticationFailed, so it gets the occupied message; checked before
            // certificates, "ssl: max session reached" also lands here.
            if (LooksLikeSessionLimit(message) || LooksLikeGatewayAuthReject(message))
                return VpnConnectionErrorType.SessionLimitExceeded;

            // These substring tests are broad: any remaining text containing "ssl" or "tls" is
            // classed as a certificate error.
            if (m.Contains("cert") || m.Contains("ssl") || m.Contains("tls") || message.Contains("证书", StringComparison.Ordinal))
                return VpnConnectionErrorType.CertificateError;

            if (m.Contains("unreachable") || m.Contains("resolve") || message.Contains("无法连接", StringComparison.Ordinal))
                return VpnConnectionErrorType.ServerUnreachable;

            return VpnConnectionErrorType.Unknown;
        }

        public static string FriendlyMessage(VpnConnectionErrorType errorType, string? detail)
        {
            var L = AppLocalization.Current;
            // Unknown and any other unmapped type return the caller's detail unchanged when it has
            // visible text, otherwise the generic failure text.
            return errorType switch
            {
                VpnConnectionErrorType.Timeout => L.T("Timeout"),
                VpnConnectionErrorType.AuthenticationFailed or VpnConnectionErrorType.SessionLimitExceeded => OccupiedMessage,
                VpnConnectionErrorType.ServerUnreachable => L.T("ServerUnreachable"),
                VpnConnectionErrorType.CertificateError => L.T("CertificateError"),
                _ => string.IsNullOrWhiteSpace(detail) ? L.T("GenericConnectFailed") : detail
            };
        }

        /// <summary>网关明确拒绝登录（含弹窗文案「登录失败」），一律提示线路/账号占用。</summary>
        public static bool LooksLikeGatewayAuthReject(string? message)
        {
            return ContainsAny(message,
                "login failed", "登录失败", "认证失败", "auth failed", "authentication failed",
                "failed to obtain", "xml post failed", "网关拒绝登录", "网关登录失败");
        }

        public static bool LooksLikeSessionLimit(string? message)
        {
            return ContainsAny(message,
                "session limit", "connection limit", "too many", "no more session", "maximum number",
                "max session", "concurrent", "simultaneous", "no license", "license exceed",
                "already logged", "logged in from", "another computer", "another device",
                "同时在线", "会话数", "连接数", "超限", "许可已满", "其它设备", "其他设备");
        }

        public static bool ShouldOfferForceLogoff(VpnConnectionErrorType errorType, string? message)
        {
            if (errorType == VpnConnectionErrorType.AuthenticationFailed
                || errorType == VpnConnectionErrorType.SessionLimitExceeded)
                return true;
            // Covers messages classified otherwise, for example Timeout whose text also contains
            // "concurrent".
            return LooksLikeSessionLimit(message) || LooksLikeGatewayAuthReject(message);
        }

        private static bool ContainsAny(string? message, params string[] needles)
        {
            // Null or empty input makes every phrase check false.
            if (string.IsNullOrEmpty(message))
                return false;

            foreach (var needle in needles)
            {
                // Case-insensitive ordinal matching lets "LOGIN FAILED" match "login failed".
                if (message.Contains(needle, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
