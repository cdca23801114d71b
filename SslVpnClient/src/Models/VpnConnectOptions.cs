/*
 * Groups the client-side options for a connection: split tunneling, the chosen gateway's address
 * and name, and a saved server URL, with each string null when unset.
 */
namespace SslVpnClient.Models
{
    /// <summary>
    /// 客户端侧连接选项。
    /// </summary>
    public class VpnConnectOptions
    {
        public bool SplitTunnelEnabled { get; set; } // 分流功能
        /// <summary>用户手选的工作站地址。</summary>
        public string? GatewayNodeAddress { get; set; }
        /// <summary>用户选定节点的友好名。</summary>
        public string? GatewayNodeName { get; set; }
        /// <summary>
        /// 已保存的服务器地址。
        /// </summary>
        public string? SavedServerUrl { get; set; }
    }
}
