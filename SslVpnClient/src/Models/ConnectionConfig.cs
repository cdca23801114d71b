/*
 * Model serialized to config.json. Only the protected form of the password is written. An old
 * plain "Password" entry is still read into LegacyPassword, and it is omitted on write once it is
 * null.
 */
using System.Text.Json.Serialization;

namespace SslVpnClient.Models;

/// <summary>登录页保存的账号、服务器地址与上次连接状态（config.json）。</summary>
public sealed class ConnectionConfig
{
    public string ServerUrl { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;

    /// <summary>明文密码只在内存中；写盘的是 <see cref="ProtectedPassword"/>。</summary>
    [JsonIgnore]
    public string Password { get; set; } = string.Empty;

    public string? ProtectedPassword { get; set; }

    /// <summary>旧版本写入的明文密码，读取时仍然认得。</summary>
    [JsonPropertyName("Password")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyPassword { get; set; }

    public bool SplitTunnelEnabled { get; set; }
    public string? LastConnectedNodeName { get; set; }
    public string? LastConnectedNodeAddress { get; set; }
    public bool LastWasConnected { get; set; }
}
