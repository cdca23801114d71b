/*
 * Lists the connection states, including the in-between connecting, disconnecting and reconnecting
 * phases; each member carries a Chinese Description label.
 */
using System.ComponentModel;

namespace SslVpnClient.Models
{
    public enum VpnConnectionState
    {
        [Description("已断开")]
        Disconnected,
        [Description("连接中")]
        Connecting,
        [Description("已连接")]
        Connected,
        [Description("错误")]
        Error,
        [Description("正在断开")]
        Disconnecting,
        [Description("正在重连")]
        Reconnecting
    }
}
