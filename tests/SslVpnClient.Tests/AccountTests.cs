using System.Globalization;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using SslVpnClient.Mac.Converters;
using SslVpnClient.Models;
using SslVpnClient.Services;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Tests;

public sealed class AccountTests : IClassFixture<PortalFixture>
{
    private readonly PortalFixture _portal;

    public AccountTests(PortalFixture portal) => _portal = portal;

    private static string T(string key) => AppLocalization.Current.T(key);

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

    [AvaloniaFact]
    public async Task PlanTextsFollowTheAccount()
    {
        var (_, control, _) = await SignedInAsync();
        Assert.Equal((T("NotOpened"), T("NotOpened"), "—"), (control.PackageText, control.StateText, control.ExpiryText));
        Assert.Equal(T("RenewPersonal"), control.RenewalHint);
        Assert.Equal(5, control.RenewalCycles.Count);

        var (_, active, _) = await SignedInAsync(productId: 1);
        Assert.Equal((T("PersonalMember"), T("Active")), (active.PackageText, active.StateText));
        Assert.Equal(DateTime.Now.AddMonths(1).ToString("yyyy-MM-dd"), active.ExpiryText[..10]);

        var (_, fourK, _) = await SignedInAsync(productId: 6);
        Assert.Equal(T("FamilyFourKTitle"), fourK.PackageText);
        Assert.Equal(T("RenewFourK"), fourK.RenewalHint);
        Assert.Equal([6, 7, 8, 9], fourK.RenewalCycles.Select(c => c.Product.Id));

        control.Account = new PortalUserInfo { VipType = 1, EndTime = DateTime.Now.AddDays(-1) };
        Assert.Equal((T("PersonalExpired"), T("Expired")), (control.PackageText, control.StateText));
        control.Account = new PortalUserInfo { VipType = 3, EndTime = DateTime.Now.AddDays(3) };
        Assert.Equal(T("FreeTrial"), control.PackageText);
        control.Account = new PortalUserInfo { VipType = 42, EndTime = DateTime.Now.AddDays(3) };
        Assert.Equal(AppLocalization.Current.Format("PackageNumber", 42), control.PackageText);
    }

    [AvaloniaFact]
    public async Task AlipayOrderShowsAQrAndIsPaidOnlyAfterTheTestCall()
    {
        var (services, control, _) = await SignedInAsync();
        await control.PayAlipayCommand.ExecuteAsync(null);
        Assert.Equal(T("SelectRenewalCycle"), control.AccountStatus);

        control.SelectedRenewalCycle = control.RenewalCycles[0];
        await control.PayAlipayCommand.ExecuteAsync(null);
        Assert.True(control.ShowAlipayQr);
        Assert.Equal(T("AlipayPayHint"), control.AccountStatus);
        Assert.IsType<Bitmap>(new PngBytesToBitmapConverter().Convert(control.AlipayQrPng, typeof(Bitmap), null, CultureInfo.InvariantCulture));
        Assert.True(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(control.AlipayQrPng.AsSpan(16)) >= 29 * 8);

        var order = Assert.Single((await services.Get<ConfigurationService>().LoadSettingsAsync()).Orders);
        Assert.Equal(PortalPayType.Alipay, order.PayType);
        Assert.Equal(AppLocalization.Current.Format("OrderNoFormat", order.OrderNo), Assert.Single(control.Orders).Title);
        await control.CheckPaymentCommand.ExecuteAsync(null);
        Assert.Equal(AppLocalization.Current.Format("OrderNotPaid", order.OrderNo), control.AccountStatus);
        Assert.True(control.ShowAlipayQr);

        await Portal.PostAsync(_portal.Url, "/test/order/paid", ("order_no", order.OrderNo));
        await control.CheckPaymentCommand.ExecuteAsync(null);

        Assert.False(control.ShowAlipayQr);
        Assert.Equal(T("PaymentUpdated"), control.AccountStatus);
        Assert.Equal(T("Active"), control.StateText);
        Assert.True((await services.Get<ConfigurationService>().LoadSettingsAsync()).Orders[0].Paid);
        await control.CheckPaymentCommand.ExecuteAsync(null);
        Assert.Equal(T("NoPendingOrder"), control.AccountStatus);
    }

    [AvaloniaFact]
    public async Task ProIsBlockedForAnActiveAccountAndConfirmedOtherwise()
    {
        var (_, active, _) = await SignedInAsync(productId: 1);
        var pro = active.ActiveProducts.Single(f => f.Kind == PortalProductFamilyKind.Pro);
        active.ConnectProductCommand.Execute(pro);
        Assert.True(active.ShowShopCheckout);
        Assert.True(active.IsProBlocked);
        Assert.Equal(PortalCatalog.ProBlockedTitle, active.ProNoticeTitle);
        active.AcceptProNoticeCommand.Execute(null);
        Assert.False(active.ShowShopCheckout);

        var (_, fresh, _) = await SignedInAsync();
        fresh.ConnectProductCommand.Execute(pro);
        Assert.False(fresh.IsProBlocked);
        Assert.Equal(T("CatalogContinue"), fresh.ProNoticeButton);
        fresh.AcceptProNoticeCommand.Execute(null);
        Assert.True(fresh.ShowShopCheckout);
        Assert.False(fresh.IsProNoticeVisible);
        Assert.Equal([1, 3, 6, 12], fresh.CheckoutCycles.Select(c => c.Month));
        Assert.Equal(AppLocalization.Current.Format("ShopOrderTitle", pro.Title), fresh.ShopOrderTitle);

        await fresh.CheckoutPayPaypalCommand.ExecuteAsync(null);
        Assert.Equal(T("SelectProductCycle"), fresh.AccountStatus);
    }
}
