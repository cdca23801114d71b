/*
 * Serializable record of one order created on this machine; CreatedAt defaults to local time at
 * construction and Paid starts false.
 */
namespace SslVpnClient.Models;

/// <summary>本机创建的一笔订单（<see cref="AppSettings.Orders"/>）。</summary>
public sealed class LocalOrderRecord
{
    public string OrderNo { get; set; } = string.Empty;
    public string ProductText { get; set; } = string.Empty;
    public PortalPayType PayType { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public bool Paid { get; set; }
}
