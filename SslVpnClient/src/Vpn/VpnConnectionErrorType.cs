/*
 * Classifies why a connection failed, with None for no error and Unknown for anything unmatched.
 * Each member's Chinese Description message says what went wrong, and several also say what to
 * check.
 */
using System.ComponentModel;

namespace SslVpnClient.Vpn
{
    public enum VpnConnectionErrorType
    {
        [Description("无错误")]
        None,
        [Description("连接超时，请检查网络或防火墙设置")]
        Timeout,
        [Description("认证失败，请检查用户名和密码")]
        AuthenticationFailed,
        [Description("无法解析服务器地址")]
        ServerUnreachable,
        [Description("证书校验失败")]
        CertificateError,
        [Description("同时连接会话数已达授予上限")]
        SessionLimitExceeded,
        [Description("未知错误")]
        Unknown
    }
}
