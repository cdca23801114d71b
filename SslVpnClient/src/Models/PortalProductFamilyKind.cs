/*
 * Product families on the renewal page, with values numbered explicitly from zero.
 */
namespace SslVpnClient.Models;

/// <summary>授权门户续费页的产品大类。</summary>
public enum PortalProductFamilyKind
{
    Personal = 0,
    FourK = 1,
    Pro = 2,
}
