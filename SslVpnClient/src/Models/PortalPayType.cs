namespace SslVpnClient.Models;

/// <summary>门户支付方式（对应商品的支付宝 / PayPal 价格）。</summary>
public enum PortalPayType
{
    /// <summary>
    /// Explicit values 1 and 2, so the default 0 matches neither pay type.
    /// </summary>
    Alipay = 1,
    Paypal = 2,
}
