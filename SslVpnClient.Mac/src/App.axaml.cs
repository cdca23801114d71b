using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SslVpnClient.ViewModels;
using SslVpnClient.Services;
using SslVpnClient.Mac.Native;
using SslVpnClient.Mac.Services;
using SslVpnClient.Mac.Views;

namespace SslVpnClient.Mac;

public class App : Application
{
    /// <summary>
    /// Assigned once in OnFrameworkInitializationCompleted; the null! initializer means any read
    /// before that point gets null despite the non-nullable type.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        CrashReport.Install(AppPaths.CrashUiPath);
        // The container is built after crash reporting is installed and before anything below
        // resolves services from it.
        Services = ServiceCollectionExtensions.ConfigureServices();
        RequestedThemeVariant = ThemeVariant.Light;

        try
        {
            // GetService, unlike GetRequiredService, gives null when no logger factory is
            // registered, and the ?. then hands the bootstrap a null logger instead of throwing.
            NativeLibraryBootstrap.Initialize(
                Services.GetService<ILoggerFactory>()?.CreateLogger("NativeLibraryBootstrap"));
        }
        catch
        {
            // Native bridge failures must not prevent the UI from showing.
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // All three are resolved from the container; the same controlVm instance becomes the
            // DataContext of every secondary window below.
            var mainVm = Services.GetRequiredService<MainViewModel>();
            var controlVm = Services.GetRequiredService<VpnControlViewModel>();
            var tray = Services.GetRequiredService<TrayIconService>();

            var mainWindow = new MainWindow { DataContext = mainVm };

            // No reference to the log window is kept, so each request constructs and shows a new
            // one.
            controlVm.OpenLogsRequested += () =>
            {
                var logs = new LogWindow(Services.GetRequiredService<SessionLogService>())
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                logs.Show(mainWindow);
            };

            // Secondary windows are opened on demand as non-modal windows owned by the main window;
            // an open one is activated instead of duplicated.
            AlipayQrWindow? alipayQrWindow = null;
            ShopCheckoutWindow? shopCheckoutWindow = null;
            var trafficHolder = new ChildWindowHolder<TrafficWindow>();
            var productsHolder = new ChildWindowHolder<ProductsWindow>();
            var ordersHolder = new ChildWindowHolder<OrdersWindow>();
            var devicesHolder = new ChildWindowHolder<DevicesWindow>();

            controlVm.OpenTrafficRequested += () => trafficHolder.Show(mainWindow, controlVm);
            controlVm.OpenProductsRequested += () => productsHolder.Show(mainWindow, controlVm);
            controlVm.OpenOrdersRequested += () => ordersHolder.Show(mainWindow, controlVm);
            controlVm.OpenDevicesRequested += () => devicesHolder.Show(mainWindow, controlVm);

            // Reconciles the QR window with view-model state. It shows or focuses the window only
            // when ShowAlipayQr is set and the PNG has bytes. Every other case, including a null
            // or empty PNG, falls through and closes any open window.
            void OpenAlipayQrWindow()
            {
                if (controlVm.ShowAlipayQr)
                {
                    var png = controlVm.AlipayQrPng;
                    if (png is { Length: > 0 })
                    {
                        if (alipayQrWindow is { IsVisible: true })
                        {
                            alipayQrWindow.Activate();
                            return;
                        }

                        alipayQrWindow = new AlipayQrWindow
                        {
                            DataContext = controlVm,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        };
                        alipayQrWindow.Closed += (_, _) =>
                        {
                            alipayQrWindow = null;
                            // User closed the QR window manually → dismiss so the VM stops showing it.
                            if (controlVm.ShowAlipayQr)
                            {
                                controlVm.DismissAlipayQr();
                            }
                        };
                        alipayQrWindow.Show(mainWindow);
                        return;
                    }
                }

                // Example: ShowAlipayQr stays true but AlipayQrPng becomes empty. The window is
                // closed here, its Closed handler still sees ShowAlipayQr true, and it calls
                // DismissAlipayQr, so the flag is cleared too.
                if (alipayQrWindow is { } qrWin)
                {
                    alipayQrWindow = null;
                    qrWin.Close();
                }
            }

            // Same reconciliation as the QR window, without a content check. Closing through the
            // title bar while ShowShopCheckout is true calls DismissShopCheckout.
            void OpenShopCheckoutWindow()
            {
                if (controlVm.ShowShopCheckout)
                {
                    if (shopCheckoutWindow is { IsVisible: true })
                    {
                        shopCheckoutWindow.Activate();
                        return;
                    }

                    shopCheckoutWindow = new ShopCheckoutWindow
                    {
                        DataContext = controlVm,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    };
                    shopCheckoutWindow.Closed += (_, _) =>
                    {
                        shopCheckoutWindow = null;
                        if (controlVm.ShowShopCheckout)
                        {
                            controlVm.DismissShopCheckout();
                        }
                    };
                    shopCheckoutWindow.Show(mainWindow);
                    return;
                }

                if (shopCheckoutWindow is { } shopWin)
                {
                    shopCheckoutWindow = null;
                    shopWin.Close();
                }
            }

            // Property changes drive both secondary windows. A change that keeps a window's
            // condition true only activates the existing window rather than recreating it.
            controlVm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(VpnControlViewModel.ShowAlipayQr)
                    or nameof(VpnControlViewModel.AlipayQrPng))
                {
                    OpenAlipayQrWindow();
                }

                if (e.PropertyName is nameof(VpnControlViewModel.ShowShopCheckout)
                    or nameof(VpnControlViewModel.SelectedCatalogFamily))
                {
                    OpenShopCheckoutWindow();
                }
            };

            // The tray gets the main window and both view models before the Closing hook is
            // attached and before the window is first shown.
            tray.Initialize(mainWindow, mainVm, controlVm);

            // Closing is handed to the tray service together with its cancelable event args.
            mainWindow.Closing += (_, e) => tray.HandleMainWindowClosing(e);
            desktop.MainWindow = mainWindow;
            mainWindow.Show();
            mainWindow.Activate();
            MacDockAppearance.ApplyBrandIcon();

            // Teardown order: tray preparation and disconnect run first. Tray disposal and the log
            // flush share one try block, so a throw from Dispose skips the flush. Container
            // disposal sits outside the try and runs even if either of those fails.
            desktop.ShutdownRequested += (_, _) =>
            {
                tray.PrepareForShutdown();
                mainVm.DisconnectOnExit();
                try
                {
                    tray.Dispose();
                    Services.GetRequiredService<SessionLogService>().Flush();
                }
                catch
                {
                    // best effort
                }

                (Services as IDisposable)?.Dispose();
            };

            // Called without await as the last step, after the window is shown and all handlers
            // are attached.
            mainVm.InitializeAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The new() constraint lets the holder construct any parameterless Window type. It keeps only
    /// the latest instance and tests IsVisible instead of handling Closed. Once that window is
    /// closed, the next Show creates a fresh one.
    /// </summary>
    private sealed class ChildWindowHolder<T> where T : Window, new()
    {
        private T? _window;

        public void Show(Window owner, object dataContext)
        {
            if (_window is { IsVisible: true })
            {
                _window.Activate();
                return;
            }

            _window = new T
            {
                DataContext = dataContext,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            _window.Show(owner);
        }
    }
}
