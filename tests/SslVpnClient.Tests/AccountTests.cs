using System.Globalization;
using System.Net;
using Avalonia.Headless.XUnit;
using SslVpnClient.Models;
using SslVpnClient.Services;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Tests;

public sealed class AccountTests : IClassFixture<PortalFixture>
{
    private readonly PortalFixture _portal;

    public AccountTests(PortalFixture portal) => _portal = portal;

    private static string T(string key) => AppLocalization.Current.T(key);

    /// <summary>
    /// Registers a fresh user with password secret123 and, if a product id is given, activates that
    /// product for it. It then signs in with the portal url passed as both addresses and returns
    /// the control view once its account has loaded. The type check fails the test if sign-in did
    /// not land on that view.
    /// </summary>
    private async Task<(IServiceProvider Services, VpnControlViewModel Control, string User)> SignedInAsync(int? productId = null)
    {
        var user = TestHost.RandomName("a");
        await Portal.RegisterAsync(_portal.Url, user, "secret123");
        if (productId is { } id)
            await Portal.ActivateAsync(_portal.Url, user, "secret123", id);
        var (services, main, _) = await TestHost.SignInAsync(_portal.Url, _portal.Url, user, "secret123");
        var control = Assert.IsType<VpnControlViewModel>(main.CurrentView);
        await control.LoadAccountCommand.ExecuteAsync(null);
        return (services, control, user);
    }

    /// <summary>Marks the pending order paid as only a test may, then checks the payment in the app.</summary>
    private async Task PayPendingOrderAsync(IServiceProvider services, VpnControlViewModel control)
    {
        // The last saved order is the one just created, and its number goes into the expected
        // not-paid message.
        var order = (await services.Get<ConfigurationService>().LoadSettingsAsync()).Orders[^1];
        await control.CheckPaymentCommand.ExecuteAsync(null);
        Assert.Equal(AppLocalization.Current.Format("OrderNotPaid", order.OrderNo), control.AccountStatus);
        await Portal.PostAsync(_portal.Url, "/test/order/paid", ("order_no", order.OrderNo));
        await control.CheckPaymentCommand.ExecuteAsync(null);
        Assert.Equal(T("PaymentUpdated"), control.AccountStatus);
    }

    /// <summary>The term ends the plan's months from now (to the minute the portal shows).</summary>
    private static void AssertEndsInMonths(VpnControlViewModel control, int months)
    {
        var end = DateTime.ParseExact(control.ExpiryText, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // The gap must lie between 0 and 2 minutes, because the expiry text drops seconds and some
        // time passes before this check. For example, an expiry shown as 12:00 against now plus
        // the months at 12:01:30 gives 1.5.
        Assert.InRange((DateTime.Now.AddMonths(months) - end).TotalMinutes, 0, 2);
    }

    [AvaloniaFact]
    public async Task PlanTextsFollowTheAccount()
    {
        var (_, control, _) = await SignedInAsync();
        Assert.Equal((T("NotOpened"), T("NotOpened"), "—"), (control.PackageText, control.StateText, control.ExpiryText));
        Assert.Equal(T("RenewPersonal"), control.RenewalHint);
        // Five cycles match the five personal products the portal lists, ids 1, 3, 4, 5 and 10.
        Assert.Equal(5, control.RenewalCycles.Count);

        // Product 6 is a 4K plan, so the account shows the 4K family and only the 4K cycles 6 to
        // 9.
        var (_, fourK, _) = await SignedInAsync(productId: 6);
        Assert.Equal(T("FamilyFourKTitle"), fourK.PackageText);
        Assert.Equal(T("RenewFourK"), fourK.RenewalHint);
        Assert.Equal([6, 7, 8, 9], fourK.RenewalCycles.Select(c => c.Product.Id));
    }

    [AvaloniaFact]
    public async Task AlipayRenewalShowsAQrAndIsPaidOnlyAfterTheTestCall()
    {
        var (services, control, _) = await SignedInAsync();
        // Product 3 is the three-month personal plan, which is why the term is checked at three
        // months after payment.
        control.SelectedRenewalCycle = control.RenewalCycles.Single(c => c.Product.Id == 3);
        await control.PayAlipayCommand.ExecuteAsync(null);
        Assert.True(control.ShowAlipayQr);
        Assert.NotEmpty(control.AlipayQrPng!);
        Assert.Equal(T("AlipayPayHint"), control.AccountStatus);

        var order = Assert.Single((await services.Get<ConfigurationService>().LoadSettingsAsync()).Orders);
        Assert.Equal(PortalPayType.Alipay, order.PayType);
        Assert.Equal(AppLocalization.Current.Format("OrderNoFormat", order.OrderNo), Assert.Single(control.Orders).Title);
        await PayPendingOrderAsync(services, control);

        Assert.False(control.ShowAlipayQr);
        Assert.Equal((T("PersonalMember"), T("Active")), (control.PackageText, control.StateText));
        AssertEndsInMonths(control, 3);
        Assert.True((await services.Get<ConfigurationService>().LoadSettingsAsync()).Orders[0].Paid);
        // With the only order now paid, another check reports that nothing is pending.
        await control.CheckPaymentCommand.ExecuteAsync(null);
        Assert.Equal(T("NoPendingOrder"), control.AccountStatus);
    }

    [AvaloniaFact]
    public async Task ProIsConfirmedThenBoughtAndThenBlockedWhileActive()
    {
        var (services, control, _) = await SignedInAsync();
        var pro = control.ActiveProducts.Single(f => f.Kind == PortalProductFamilyKind.Pro);
        control.ConnectProductCommand.Execute(pro);
        Assert.False(control.IsProBlocked);
        Assert.Equal(T("CatalogContinue"), control.ProNoticeButton);
        control.AcceptProNoticeCommand.Execute(null);
        Assert.True(control.ShowShopCheckout);
        Assert.False(control.IsProNoticeVisible);
        // Pro has no fixed length (Months 0 in the portal), so checkout offers month counts and
        // the order's month sets the term. The first entry, one month, is checked at the end.
        Assert.Equal([1, 3, 6, 12], control.CheckoutCycles.Select(c => c.Month));
        Assert.Equal(AppLocalization.Current.Format("ShopOrderTitle", pro.Title), control.ShopOrderTitle);

        // Paying before any cycle is chosen must stop with the select-cycle message.
        await control.CheckoutPayPaypalCommand.ExecuteAsync(null);
        Assert.Equal(T("SelectProductCycle"), control.AccountStatus);
        control.SelectedCheckoutCycle = control.CheckoutCycles[0];
        await control.CheckoutPayAlipayCommand.ExecuteAsync(null);
        await PayPendingOrderAsync(services, control);

        Assert.Equal(T("Active"), control.StateText);
        Assert.NotEqual(T("NotOpened"), control.PackageText);
        AssertEndsInMonths(control, 1);
        // With Pro active, asking for it again shows the blocked notice, and accepting that notice
        // no longer opens checkout.
        control.ConnectProductCommand.Execute(pro);
        Assert.True(control.IsProBlocked);
        Assert.Equal(PortalCatalog.ProBlockedTitle, control.ProNoticeTitle);
        control.AcceptProNoticeCommand.Execute(null);
        Assert.False(control.ShowShopCheckout);
    }

    private sealed class Answer(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
    }

    [Fact]
    public async Task AFailureWithoutAMessageShowsTheFallbackWithTheCode()
    {
        // The portal address is set through the environment before the service is built. The fake
        // handler answers every request the same way, so that address is never contacted.
        Environment.SetEnvironmentVariable("JALNEVO_PORTAL_URL", "http://portal.test");
        // Code 7 with an empty message must give the localized fallback that carries the code.
        var portal = new PortalAccountService(new HttpClient(new Answer("""{"code":7,"msg":"","data":null}""")));

        var e = await Assert.ThrowsAsync<PortalApiException>(() => portal.QueryOrderPaidAsync("someone1", "secret123", "1"));
        Assert.Equal(AppLocalization.Current.Format("AccountLookupFailed", 7), e.Message);
    }
}
