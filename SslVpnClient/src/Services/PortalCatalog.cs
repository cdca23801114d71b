using System.Collections.Generic;
using System.Linq;
using SslVpnClient.Models;

namespace SslVpnClient.Services;

/// <summary>
/// Portal product catalog (names, PHP filtering, renewal family rules).
/// </summary>
public static class PortalCatalog
{
    public static readonly int[] PersonalIds = { 1, 3, 4, 5, 10 };
    public static readonly int[] FourKIds = { 6, 7, 8, 9 };
    public static readonly int[] ProMonths = { 1, 3, 6, 12 };

    /// <summary>Unopened VIP codes (PHP User::isUnopen: vip 0 or 2); treated like expired for the product list.</summary>
    public static bool IsUnopenedStatus(int vipType) => vipType is 0 or 2;

    /// <summary>Existing renewal trial (vip 3).</summary>
    public static bool IsTrialStatus(int vipType) => vipType == 3;

    /// <summary>
    /// Product 2 is the only Pro product. Any id that is neither 2 nor in FourKIds, including an
    /// unknown one, counts as Personal.
    /// </summary>
    public static PortalProductFamilyKind FamilyOf(int productId) => productId switch
    {
        2 => PortalProductFamilyKind.Pro,
        _ when FourKIds.Contains(productId) => PortalProductFamilyKind.FourK,
        _ => PortalProductFamilyKind.Personal
    };

    /// <summary>
    /// Product family the account is attached to.
    ///
    /// The four-K line is not divided by bandwidth: every 4K account, regardless of its
    /// specific package, falls into the same family; everything else renews in the personal line.
    /// </summary>
    public static PortalProductFamilyKind FamilyOfUser(PortalUserInfo? user)
    {
        // Null, unopened (0 or 2) and trial (3) accounts all renew in the personal line.
        if (user == null || IsUnopenedStatus(user.VipType) || IsTrialStatus(user.VipType))
            return PortalProductFamilyKind.Personal;
        // VipType is compared against the 4K product ids, so vip values 6 to 9 land in FourK.
        // Every other value, including 1, renews as Personal.
        if (FourKIds.Contains(user.VipType))
            return PortalProductFamilyKind.FourK;
        return PortalProductFamilyKind.Personal;
    }

    /// <summary>PRO accounts on the official portal cannot be bought again or switched to another line until the account runs out.</summary>
    public static bool IsProPurchaseBlocked(PortalUserInfo? user)
        => user != null && !user.IsExpired && !IsUnopenedStatus(user.VipType);

    public static IReadOnlyList<PortalProductFamily> BuildFamilies()
    {
        var t = AppLocalization.Current;
        return new[]
        {
            new PortalProductFamily
            {
                Kind = PortalProductFamilyKind.Personal,
                Title = t.T("FamilyPersonalTitle"),
                Introduction = t.T("FamilyPersonalIntro")
            },
            new PortalProductFamily
            {
                Kind = PortalProductFamilyKind.FourK,
                Title = t.T("FamilyFourKTitle"),
                Introduction = t.T("FamilyFourKIntro")
            },
            new PortalProductFamily
            {
                Kind = PortalProductFamilyKind.Pro,
                Title = t.T("FamilyProTitle"),
                Introduction = t.T("FamilyProIntro")
            }
        };
    }

    public static IReadOnlyList<PortalCycleOption> CyclesForFamily(
        PortalProductFamilyKind kind,
        IReadOnlyList<PortalProduct> products)
    {
        // Pro is one product sold in several lengths (1, 3, 6 or 12 months). If id 2 is missing
        // from the list, no options are offered.
        if (kind == PortalProductFamilyKind.Pro)
        {
            var pro = products.FirstOrDefault(p => p.Id == 2);
            if (pro == null)
                return Array.Empty<PortalCycleOption>();
            return ProMonths.Select(m => PortalCycleOption.For(pro, m)).ToList();
        }

        // Other families get one one-month option per product. The order follows the products
        // list, not the id array.
        var ids = kind == PortalProductFamilyKind.FourK ? FourKIds : PersonalIds;
        return products.Where(p => ids.Contains(p.Id))
            .Select(p => PortalCycleOption.For(p, 1))
            .ToList();
    }

    /// <summary>Purchase options for renewal. reason is a hint when no options are available.</summary>
    public static IReadOnlyList<PortalCycleOption> RenewalCycles(
        PortalUserInfo? user,
        IReadOnlyList<PortalProduct> products,
        out string reason)
    {
        // With an empty list, reason is the no-cycles hint. Otherwise reason is the family note,
        // even when the family ends up with no options.
        if (products.Count == 0)
        {
            reason = AppLocalization.Current.T("NoCycles");
            return Array.Empty<PortalCycleOption>();
        }

        var family = FamilyOfUser(user);
        reason = family switch
        {
            PortalProductFamilyKind.FourK => AppLocalization.Current.T("RenewFourK"),
            PortalProductFamilyKind.Pro => AppLocalization.Current.T("RenewPro"),
            _ => AppLocalization.Current.T("RenewPersonal")
        };
        return CyclesForFamily(family, products);
    }

    public static string ProBlockedTitle => AppLocalization.Current.T("ProBlockedTitle");
    public static string ProBlockedBody => AppLocalization.Current.T("ProBlockedBody");
    public static string ProConfirmTitle => AppLocalization.Current.T("ProConfirmTitle");
    public static string ProConfirmBody => AppLocalization.Current.T("ProConfirmBody");
}
