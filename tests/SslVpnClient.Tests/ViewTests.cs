using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SslVpnClient.Mac.Views;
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
            window.Show(mainWindow);
            Assert.False(string.IsNullOrEmpty(window.Title), window.GetType().Name);
            window.Close();
        }

        var deviceTexts = windows[0].GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(AppLocalization.Current.T("DeviceHint"), deviceTexts);
        Assert.Contains(AppLocalization.Current.T("ThisDevice"), deviceTexts);
        var mainTexts = mainWindow.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(AppLocalization.Current.T("ConnectTitle"), mainTexts);
        Assert.Contains(AppLocalization.Current.T("BrandName"), mainTexts);
    }
}
