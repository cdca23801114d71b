/*
 * Models the member data, renewal products and price labels used on the portal's renewal page.
 * Price text follows the current UI language: PreferCny reads AppLocalization on every call, and
 * Format prints either the CNY or the USD amount. PortalProduct passes AlipayPrice as the CNY
 * amount and PaypalPrice as the USD amount. Its DisplayName is recomputed on each read and follows
 * language changes, while PortalCycleOption.DisplayText is built once in For and keeps the
 * language active at that moment.
 */
using System;
using System.Globalization;
using SslVpnClient.Services;

namespace SslVpnClient.Models;

/// <summary>从门户拉取的会员基本信息。</summary>
public sealed class PortalUserInfo
{
    public int Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public int VipType { get; init; }
    public DateTime? EndTime { get; init; }

    /// <summary>
    /// A missing end time counts as expired, and the comparison is against local time.
    /// </summary>
    public bool IsExpired => EndTime is null || EndTime.Value <= DateTime.Now;

    /// <summary>
    /// A null end time shows as a dash instead of a date.
    /// </summary>
    public string EndTimeText => EndTime?.ToString("yyyy-MM-dd HH:mm") ?? "—";
}

/// <summary>单个续费套餐商品。</summary>
public sealed class PortalProduct
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public decimal AlipayPrice { get; init; }
    public decimal PaypalPrice { get; init; }

    public string DisplayName =>
        PortalPriceDisplay.ProductLabel(Name, AlipayPrice, PaypalPrice);
}

/// <summary>续费页的产品系列。</summary>
public sealed class PortalProductFamily
{
    public required PortalProductFamilyKind Kind { get; init; }
    public required string Title { get; init; }
    public required string Introduction { get; init; }
}

/// <summary>某个产品下的购买时长选项。</summary>
public sealed class PortalCycleOption
{
    public required PortalProduct Product { get; init; }
    public int Month { get; init; } = 1;
    public string DisplayText { get; init; } = string.Empty;

    public static PortalCycleOption For(PortalProduct product, int month)
    {
        // Months below 1 are raised to 1, so For(p, 0) gives a one-month option whose label
        // matches.
        month = Math.Max(1, month);
        return new PortalCycleOption
        {
            Product = product,
            Month = month,
            DisplayText = PortalPriceDisplay.CycleLabel(product.Name, month, product.AlipayPrice, product.PaypalPrice),
        };
    }
}

/// <summary>
/// 续费产品价格显示：中文界面显示人民币，否则显示美元。
/// </summary>
public static class PortalPriceDisplay
{
    public static bool PreferCny => AppLocalization.Current.IsChinese;

    public static string Format(decimal cny, decimal usd)
    {
        // The 0.## format drops trailing zeros, so 12.50 prints as 12.5 and 30.00 as 30; invariant
        // culture keeps a dot as the separator.
        var amount = (PreferCny ? cny : usd).ToString("0.##", CultureInfo.InvariantCulture);
        return PreferCny ? "¥" + amount : "$" + amount;
    }

    public static string ProductLabel(string name, decimal cny, decimal usd) =>
        name + "  " + Format(cny, usd);

    public static string CycleLabel(string name, int month, decimal unitCny, decimal unitUsd)
    {
        month = Math.Max(1, month);
        // Unit prices are multiplied before formatting: 30 per month for 3 months gives ¥90 in the
        // Chinese UI.
        var total = Format(unitCny * month, unitUsd * month);
        // A single month shows only the name and price; longer terms use the localized
        // MonthsFormat template filled with month, name and total.
        return month <= 1
            ? name + "  " + total
            : AppLocalization.Current.Format("MonthsFormat", month, name, total);
    }
}
