/*
 * Account tab of VpnControlViewModel. LoadAccountAsync reads the saved credentials, fetches the
 * user and the product list from the portal, and rebuilds the renewal periods. The four pay
 * commands all go through PayAsync, which creates a portal order and records it in local settings,
 * then opens PayPal or shows an Alipay QR and starts a poll. The poll and the manual check both
 * end in OnPaidAsync, which marks the local order paid and reloads the account. _pendingOrderNo
 * links these steps, so only the latest order is polled or checked. Failures are reported through
 * AccountStatus rather than thrown.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SslVpnClient.Helpers;
using SslVpnClient.Models;
using SslVpnClient.Services;

namespace SslVpnClient.ViewModels;

/// <summary>One row of the orders window.</summary>
public sealed record OrderRow(string Title, string Details, string State);

/// <summary>Account tab: plan and term, renewal, buying a plan, payment and the local orders.</summary>
public partial class VpnControlViewModel
{
    private static readonly TimeSpan PaymentPollInterval = TimeSpan.FromSeconds(3);
    private IReadOnlyList<PortalProduct> _products = Array.Empty<PortalProduct>();
    /// <summary>
    /// A new order replaces this value, which also ends the poll for the previous order.
    /// </summary>
    private string? _pendingOrderNo;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PackageText), nameof(ExpiryText), nameof(StateText))]
    private PortalUserInfo? _account;

    [ObservableProperty]
    private string _accountStatus = string.Empty;

    [ObservableProperty]
    private string _renewalHint = string.Empty;

    [ObservableProperty]
    private PortalCycleOption? _selectedRenewalCycle;

    [ObservableProperty]
    private bool _showAlipayQr;

    [ObservableProperty]
    private byte[]? _alipayQrPng;

    [ObservableProperty]
    private bool _showShopCheckout;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShopOrderTitle))]
    private PortalProductFamily? _selectedCatalogFamily;

    [ObservableProperty]
    private PortalCycleOption? _selectedCheckoutCycle;

    [ObservableProperty]
    private bool _isProNoticeVisible;

    [ObservableProperty]
    private bool _isProBlocked;

    [ObservableProperty]
    private IReadOnlyList<OrderRow> _orders = Array.Empty<OrderRow>();

    public ObservableCollection<PortalCycleOption> RenewalCycles { get; } = new();

    public ObservableCollection<PortalCycleOption> CheckoutCycles { get; } = new();

    public IReadOnlyList<PortalProductFamily> ActiveProducts => PortalCatalog.BuildFamilies();

    /// <summary>
    /// The first matching arm wins, so unopened is tested before trial, and both before the 4K and
    /// personal families. Any other plan shows its number.
    /// </summary>
    public string PackageText => Account switch
    {
        null => T("StatusNotLoaded"),
        { VipType: var v } when PortalCatalog.IsUnopenedStatus(v) => T("NotOpened"),
        { VipType: var v } when PortalCatalog.IsTrialStatus(v) => T("FreeTrial"),
        { VipType: var v } when PortalCatalog.FourKIds.Contains(v) => T("FamilyFourKTitle"),
        { VipType: var v } when PortalCatalog.PersonalIds.Contains(v) => T(Account.IsExpired ? "PersonalExpired" : "PersonalMember"),
        _ => F("PackageNumber", Account.VipType),
    };

    public string ExpiryText => Account?.EndTimeText ?? "—";

    /// <summary>
    /// An unopened status takes precedence over expiry.
    /// </summary>
    public string StateText => Account switch
    {
        null => T("StatusNotLoaded"),
        { VipType: var v } when PortalCatalog.IsUnopenedStatus(v) => T("NotOpened"),
        { IsExpired: true } => T("Expired"),
        _ => T("Active"),
    };

    public string ShopOrderTitle => F("ShopOrderTitle", SelectedCatalogFamily?.Title ?? string.Empty);

    public string ProNoticeTitle => IsProBlocked ? PortalCatalog.ProBlockedTitle : PortalCatalog.ProConfirmTitle;

    public string ProNoticeBody => IsProBlocked ? PortalCatalog.ProBlockedBody : PortalCatalog.ProConfirmBody;

    public string ProNoticeButton => T(IsProBlocked ? "CatalogConfirm" : "CatalogContinue");

    /// <summary>
    /// The three notice texts depend on IsProBlocked, so they are re-announced whenever it changes.
    /// </summary>
    partial void OnIsProBlockedChanged(bool value)
    {
        OnPropertyChanged(nameof(ProNoticeTitle));
        OnPropertyChanged(nameof(ProNoticeBody));
        OnPropertyChanged(nameof(ProNoticeButton));
    }

    [RelayCommand]
    private async Task LoadAccountAsync()
    {
        // Credentials are read from the saved config on every call, so a change there applies to
        // the next load.
        var config = await _configurationService.LoadAsync().ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(config.Username) || string.IsNullOrWhiteSpace(config.Password))
        {
            AccountStatus = T("NoLocalAccount");
            return;
        }

        AccountStatus = T("LoadingAccount");
        try
        {
            // Account is assigned before the products are fetched. If the product call fails, the
            // new account shows but the periods are not rebuilt.
            Account = await _portalAccount.GetUserInfoAsync(config.Username, config.Password).ConfigureAwait(true);
            _products = await _portalAccount.GetProductsAsync().ConfigureAwait(true);
            RefreshCycles();
            AccountStatus = string.Empty;
        }
        catch (PortalApiException ex)
        {
            AccountStatus = T("AccountFetchFailed") + ": " + ex.Message;
        }
        catch (HttpRequestException)
        {
            AccountStatus = T("AccountPortalUnreachable");
        }
        catch (Exception ex)
        {
            AccountStatus = T("AccountNetworkError") + ": " + ex.Message;
        }
    }

    private void RefreshCycles()
    {
        // Only the product id is remembered. The selection returns when a rebuilt period with that
        // product exists, and is otherwise cleared.
        var keep = SelectedRenewalCycle?.Product.Id;
        RenewalCycles.Clear();
        var cycles = PortalCatalog.RenewalCycles(Account, _products, out var reason);
        foreach (var cycle in cycles)
            RenewalCycles.Add(cycle);
        // The suffix is added only when products exist but none yields a period for this account.
        RenewalHint = RenewalCycles.Count == 0 && _products.Count > 0 ? reason + T("NoCycleSuffix") : reason;
        SelectedRenewalCycle = RenewalCycles.FirstOrDefault(c => c.Product.Id == keep);
    }

    [RelayCommand]
    private Task PayAlipayAsync() => PayAsync(SelectedRenewalCycle, PortalPayType.Alipay, "SelectRenewalCycle");

    [RelayCommand]
    private Task PayPaypalAsync() => PayAsync(SelectedRenewalCycle, PortalPayType.Paypal, "SelectRenewalCycle");

    [RelayCommand]
    private Task CheckoutPayAlipayAsync() => PayAsync(SelectedCheckoutCycle, PortalPayType.Alipay, "SelectProductCycle");

    [RelayCommand]
    private Task CheckoutPayPaypalAsync() => PayAsync(SelectedCheckoutCycle, PortalPayType.Paypal, "SelectProductCycle");

    /// <summary>Creates the order, saves it locally, then shows the QR or opens PayPal.</summary>
    private async Task PayAsync(PortalCycleOption? cycle, PortalPayType payType, string selectKey)
    {
        if (Account == null)
        {
            AccountStatus = T("LoadAccountFirst");
            return;
        }

        if (cycle == null)
        {
            AccountStatus = T(selectKey);
            return;
        }

        AccountStatus = T("CreatingOrder");
        var config = await _configurationService.LoadAsync().ConfigureAwait(true);
        PortalOrder order;
        try
        {
            order = await _portalAccount.CreateOrderAsync(config.Username, config.Password, cycle.Product.Id, cycle.Month, payType)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AccountStatus = F("OrderFailed", ex.Message);
            return;
        }

        // The order is recorded and becomes pending before the pay URL is checked. An order
        // without a URL therefore still appears in the list and can be checked with
        // CheckPaymentAsync.
        _pendingOrderNo = order.OrderNo;
        var record = new LocalOrderRecord { OrderNo = order.OrderNo, ProductText = cycle.DisplayText, PayType = payType };
        await UpdateSettingsAsync(s => s.Orders.Add(record)).ConfigureAwait(true);
        await LoadOrdersAsync().ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(order.PayUrl))
        {
            AccountStatus = T("OrderNoPayUrl");
            return;
        }

        // PayPal starts no poll; its payment is confirmed through CheckPaymentAsync.
        if (payType == PortalPayType.Paypal)
        {
            OpenUrl(order.PayUrl);
            AccountStatus = F("PaypalOpened", order.OrderNo);
            return;
        }

        // If encoding fails, the QR stays hidden and no poll starts.
        try
        {
            AlipayQrPng = QrPngEncoder.Encode(order.PayUrl);
        }
        catch (Exception ex)
        {
            AccountStatus = F("QrFailed", ex.Message);
            return;
        }

        ShowAlipayQr = true;
        AccountStatus = T("AlipayPayHint");
        // The poll is not awaited. It runs on the UI context and ends on its own.
        _ = PollPaymentAsync(order.OrderNo);
    }

    private async Task PollPaymentAsync(string orderNo)
    {
        // The loop stops when the QR is dismissed or a newer order becomes pending. Both
        // conditions are checked again after the delay because either can change while waiting.
        while (ShowAlipayQr && _pendingOrderNo == orderNo)
        {
            await Task.Delay(PaymentPollInterval).ConfigureAwait(true);
            if (!ShowAlipayQr || _pendingOrderNo != orderNo)
                return;
            try
            {
                var config = await _configurationService.LoadAsync().ConfigureAwait(true);
                if (await _portalAccount.QueryOrderPaidAsync(config.Username, config.Password, orderNo).ConfigureAwait(true))
                {
                    DismissAlipayQr();
                    await OnPaidAsync(orderNo).ConfigureAwait(true);
                    return;
                }
            }
            catch (Exception)
            {
                // keep polling while the QR is shown
            }
        }
    }

    [RelayCommand]
    private async Task CheckPaymentAsync()
    {
        // The manual check works for both pay types, since it relies only on the pending order
        // number.
        if (_pendingOrderNo is not { } orderNo)
        {
            AccountStatus = T("NoPendingOrder");
            return;
        }

        try
        {
            var config = await _configurationService.LoadAsync().ConfigureAwait(true);
            if (!await _portalAccount.QueryOrderPaidAsync(config.Username, config.Password, orderNo).ConfigureAwait(true))
            {
                AccountStatus = F("OrderNotPaid", orderNo);
                return;
            }
        }
        catch (Exception ex)
        {
            AccountStatus = F("QueryFailed", ex.Message);
            return;
        }

        DismissAlipayQr();
        await OnPaidAsync(orderNo).ConfigureAwait(true);
    }

    private async Task OnPaidAsync(string orderNo)
    {
        AccountStatus = T("PaymentRefreshing");
        // Clearing the pending number first makes any running poll exit at its next check.
        _pendingOrderNo = null;
        await UpdateSettingsAsync(s =>
        {
            foreach (var o in s.Orders.Where(o => o.OrderNo == orderNo))
                o.Paid = true;
        }).ConfigureAwait(true);
        await LoadOrdersAsync().ConfigureAwait(true);
        // LoadAccountAsync clears AccountStatus on success, so an empty status here means the
        // reload worked; a failure leaves its error text visible.
        await LoadAccountAsync().ConfigureAwait(true);
        if (AccountStatus.Length == 0)
            AccountStatus = T("PaymentUpdated");
    }

    /// <summary>
    /// Hiding the QR also stops the poll at its next check.
    /// </summary>
    public void DismissAlipayQr()
    {
        ShowAlipayQr = false;
        AlipayQrPng = null;
    }

    [RelayCommand]
    private void ConnectProduct(PortalProductFamily? family)
    {
        if (family == null)
            return;
        // Clearing the selection first means RefreshCheckoutCycles has nothing to keep, so each
        // opening starts with no period selected.
        SelectedCheckoutCycle = null;
        RefreshCheckoutCycles(family.Kind);
        // The notice appears for every Pro family; IsProBlocked only decides whether it offers to
        // continue or closes the checkout.
        IsProBlocked = family.Kind == PortalProductFamilyKind.Pro && PortalCatalog.IsProPurchaseBlocked(Account);
        IsProNoticeVisible = family.Kind == PortalProductFamilyKind.Pro;
        SelectedCatalogFamily = family;
        ShowShopCheckout = true;
    }

    /// <summary>The checkout's periods of the family; the chosen one stays chosen.</summary>
    private void RefreshCheckoutCycles(PortalProductFamilyKind kind)
    {
        var keep = SelectedCheckoutCycle;
        CheckoutCycles.Clear();
        foreach (var cycle in PortalCatalog.CyclesForFamily(kind, _products))
            CheckoutCycles.Add(cycle);
        // A period counts as the same only when both the product id and the month match.
        SelectedCheckoutCycle = CheckoutCycles.FirstOrDefault(c => c.Product.Id == keep?.Product.Id && c.Month == keep.Month);
    }

    /// <summary>Pro notice: Continue when allowed; OK on the blocked notice closes the checkout.</summary>
    [RelayCommand]
    private void AcceptProNotice()
    {
        IsProNoticeVisible = false;
        if (IsProBlocked)
            DismissShopCheckout();
    }

    /// <summary>
    /// Closing the checkout also hides the Pro notice, so it cannot remain visible on its own.
    /// </summary>
    public void DismissShopCheckout()
    {
        ShowShopCheckout = false;
        IsProNoticeVisible = false;
    }

    private async Task LoadOrdersAsync()
    {
        var settings = await _configurationService.LoadSettingsAsync().ConfigureAwait(true);
        // Newest orders come first, and paid orders reuse the PaymentUpdated text as their state.
        Orders = settings.Orders
            .OrderByDescending(o => o.CreatedAt)
            .Select(o => new OrderRow(
                F("OrderNoFormat", o.OrderNo),
                $"{o.ProductText} · {T(o.PayType == PortalPayType.Alipay ? "Alipay" : "Paypal")} · {o.CreatedAt:yyyy-MM-dd HH:mm}",
                T(o.Paid ? "PaymentUpdated" : "OrderPending")))
            .ToList();
    }

    private void OpenUrl(string url)
    {
        try
        {
            // Shell execution lets the operating system open the URL with its default handler. The
            // returned process handle is disposed at once, and a failure is only logged.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not open {Url}: {Error}", url, ex.Message);
        }
    }
}
