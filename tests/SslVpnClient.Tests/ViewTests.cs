/*
 * Tests that every window lays out with its view model and that a language switch reaches all open
 * windows. Texts collects the visible strings from a window's logical tree. ChineseAsync polls
 * those strings until only data is still in Chinese. The language test first drives the control
 * view through its dialogs so that many status texts and dialogs are filled. It then switches to
 * English and back, and expects the Chinese texts to return unchanged.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SslVpnClient.Mac.Views;
using SslVpnClient.Models;
using SslVpnClient.Services;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Tests;

public sealed class ViewTests
{
    /// <summary>Every window lays out with the DataContext App gives it, and shows its texts.</summary>
    [AvaloniaFact]
    public async Task EveryWindowOpensWithItsViewModel()
    {
        var services = TestHost.Services("http://127.0.0.1:9");
        var main = services.Get<MainViewModel>();
        var control = services.Get<VpnControlViewModel>();
        await control.InitializeAsync(autoConnect: false);
        // Clears the devices result before the device window binds to the control view model.
        control.DevicesResult = null;
        var mainWindow = new MainWindow { DataContext = main };
        mainWindow.Show();
        main.CurrentView = control;

        Window[] windows =
        [
            new DevicesWindow { DataContext = control }, new ProductsWindow { DataContext = control },
            new TrafficWindow { DataContext = control }, new OrdersWindow { DataContext = control },
            new ShopCheckoutWindow { DataContext = control }, new AlipayQrWindow { DataContext = control },
            new LogWindow(services.Get<SessionLogService>()),
        ];
        foreach (var window in windows)
        {
            // Each window is shown owned by the main window; an empty title fails with the
            // window's type name as the message.
            window.Show(mainWindow);
            Assert.False(string.IsNullOrEmpty(window.Title), window.GetType().Name);
            window.Close();
        }

        // windows[0] is the devices window, so its text blocks must include the hint and this
        // device's name.
        var deviceTexts = windows[0].GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(AppLocalization.Current.T("DeviceHint"), deviceTexts);
        Assert.Contains(AppLocalization.Current.T("ThisDevice"), deviceTexts);
        var mainTexts = mainWindow.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(AppLocalization.Current.T("ConnectTitle"), mainTexts);
        Assert.Contains(AppLocalization.Current.T("BrandName"), mainTexts);
    }

    /// <summary>The texts a window shows: text blocks, string contents and headers, placeholders, titles.</summary>
    private static List<string> Texts(params Window[] windows) =>
        windows.SelectMany(w => w.GetLogicalDescendants().Prepend(w)).SelectMany(e => e switch
        {
            TextBlock t => [t.Text ?? string.Empty],
            ComboBox c => [c.PlaceholderText ?? string.Empty],
            Window w => [w.Title ?? string.Empty],
            HeaderedContentControl h => [h.Header as string ?? string.Empty, h.Content as string ?? string.Empty],
            ContentControl c => [c.Content as string ?? string.Empty],
            _ => Array.Empty<string>(),
        }).ToList();

    /// <summary>
    /// Texts still in Chinese but for the given data (product names, the language switch's 中文),
    /// waiting a moment for the ones reloaded after the switch.
    /// </summary>
    private static async Task<List<string>> ChineseAsync(Func<List<string>> texts, IEnumerable<string> data)
    {
        // The first pass always runs; after that the loop polls every 100 ms while Chinese text
        // remains, for at most 20 tries.
        List<string> left = [];
        for (var i = 0; i < 20 && (i == 0 || left.Count > 0); i++, await Task.Delay(100))
            left = texts().Where(t => t.Any(c => c is >= '\u4e00' and <= '\u9fff') && !data.Any(t.Contains)).ToList();
        return left;
    }

    /// <summary>
    /// Switching the language while every window is open: each text follows at once (Loc[Key]
    /// bindings, computed texts, status lines), and comes back on switching again; it is saved.
    /// </summary>
    [AvaloniaFact]
    public async Task LanguageSwitchReachesEveryOpenWindowAndIsSaved()
    {
        var user = TestHost.RandomName("l");
        await Portal.RegisterAsync(VpnLabTests.LabPortal, user, "secret123");
        // Signing in with a wrong password first leaves a failure message in the setup view, so a
        // status line is tested too.
        var (services, main, setup) = await TestHost.SignInAsync(VpnLabTests.LabPortal, VpnLabTests.LabPortal, user, "wrong123");
        var mainWindow = new MainWindow { DataContext = main };
        mainWindow.Show();
        main.IsEnglish = true;
        Assert.Equal(("JALNEVO - Sign in", "Sign-in failed: Incorrect username or password"), (main.WindowTitle, setup.StatusMessage));
        Assert.Empty(await ChineseAsync(() => Texts(mainWindow), ["中文"]));
        // The chosen language is saved, so the test waits until the settings read en-US.
        await TestHost.Until(() => services.Get<ConfigurationService>().LoadSettingsAsync().Result.Language == "en-US");
        main.IsChinese = true;

        setup.Password = "secret123";
        await setup.LoginCommand.ExecuteAsync(null);
        var control = services.Get<VpnControlViewModel>();
        control.SelectedNode = control.Nodes[0];
        // The account was registered but never activated, so this connect is stopped by the expiry
        // dialog.
        await control.ToggleConnectionCommand.ExecuteAsync(null);
        Assert.True(control.IsExpiryDialogVisible);
        await control.LoadAccountCommand.ExecuteAsync(null);
        control.SelectedRenewalCycle = control.RenewalCycles[0];
        await control.PayAlipayCommand.ExecuteAsync(null);
        var order = (await services.Get<ConfigurationService>().LoadSettingsAsync()).Orders[0];
        // The portal's test endpoint marks the order paid, and checking the payment then sees it.
        await Portal.PostAsync(VpnLabTests.LabPortal, "/test/order/paid", ("order_no", order.OrderNo));
        await control.CheckPaymentCommand.ExecuteAsync(null);
        control.ConnectProductCommand.Execute(control.ActiveProducts[1]);
        control.RemoveDeviceCommand.Execute(control.Devices.Single(d => d.CanRemove));
        await control.CheckUpdateCommand.ExecuteAsync(null);
        Assert.True(control.IsUpdateDialogVisible);
        // The account is taken through payment, a device removal and an update check, so their
        // dialogs and texts are filled; the connect then ends in Error, leaving an error status.
        await VpnLabTests.ConnectAsync(control);
        Assert.Equal(VpnConnectionState.Error, control.ConnectionState);

        Window[] windows = [mainWindow, new ShopCheckoutWindow(), new OrdersWindow(), new DevicesWindow()];
        // The main window is already shown, so only the other windows are bound and opened.
        foreach (var window in windows[1..])
        {
            window.DataContext = control;
            window.Show(mainWindow);
        }

        // The Chinese snapshot is taken before the switch; the same texts must come back
        // afterwards.
        var chinese = Texts(windows);
        // Product names and the language switch's own label stay in Chinese whatever the language,
        // so they are not counted.
        var data = control.RenewalCycles.Concat(control.CheckoutCycles).Select(c => c.Product.Name).Append("中文").ToList();
        try
        {
            main.IsEnglish = true;
            Assert.Empty(await ChineseAsync(() => Texts(windows), data));
            Assert.Contains("Quit", Texts(windows));
        }
        finally
        {
            // Switches back even if an assert failed, so no other test starts in English.
            main.IsChinese = true;
        }

        // Switching back must restore exactly the texts of the earlier snapshot, in the same
        // order.
        await TestHost.Until(() => Texts(windows).SequenceEqual(chinese), 5);
    }
}

