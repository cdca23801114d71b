/*
 * Holds the user's settings and the gateway entries offered in the node picker. AppSettings is a
 * plain property bag whose initializers apply to every new instance: Chinese UI, notifications on,
 * the other switches off, an empty order list and a fresh device id. The device id is a new GUID
 * in N form, 32 hex digits with no hyphens. GatewayNode picks its label from its names and
 * address, and one static switch shared by all nodes decides whether English names win.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace SslVpnClient.Models
{
    public sealed class AppSettings
    {
        public bool StartOnBoot { get; set; }
        public bool AutoConnectOnLaunch { get; set; }
        public bool IgnoreCertificateErrors { get; set; }
        /// <summary>Kill Switch 功能开关。</summary>
        public bool KillSwitchEnabled { get; set; }
        public bool DarkTheme { get; set; }
        public bool DebugTraffic { get; set; }

        /// <summary>界面语言：<c>zh-CN</c> 或 <c>en-US</c>。</summary>
        public string Language { get; set; } = "zh-CN";

        /// <summary>是否接收系统通知。</summary>
        public bool NotificationsEnabled { get; set; } = true;

        /// <summary>设备标识（默认随机生成的 GUID）</summary>
        public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>订单记录（本地缓存以前的）</summary>
        public List<LocalOrderRecord> Orders { get; set; } = new();
    }

    /// <summary>
    /// 工作站下拉候选项。<see cref="ToString"/> 返回 <see cref="DisplayName"/>。
    /// </summary>
    public class GatewayNode
    {
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;

        /// <summary>显示用英文名，<see cref="PreferEnglish"/> 为 true 时优先展示。</summary>
        public string? NameEn { get; set; }

        /// <summary>客户端区域分组。</summary>
        public string? UserGroup { get; set; }

        /// <summary>全局：是否优先显示英文名。</summary>
        public static bool PreferEnglish { get; set; }

        /// <summary>
        /// With PreferEnglish on and NameEn set, NameEn wins; otherwise Name, and Address only when
        /// Name is blank. With PreferEnglish off, NameEn is ignored even when set.
        /// </summary>
        public string DisplayName =>
            PreferEnglish && !string.IsNullOrWhiteSpace(NameEn)
                ? NameEn!
                : (string.IsNullOrWhiteSpace(Name) ? Address : Name);

        /// <summary>
        /// The label is worked out on each call, so flipping the static PreferEnglish switch
        /// changes what every node returns next time.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
