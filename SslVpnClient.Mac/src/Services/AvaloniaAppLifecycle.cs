using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using SslVpnClient.Abstractions;

namespace SslVpnClient.Mac.Services;

/// <summary>Ends the app for the installer: the VPN first, then the desktop lifetime.</summary>
public sealed class AvaloniaAppLifecycle : IAppLifecycle
{
    private readonly IVpnService _vpn;

    public AvaloniaAppLifecycle(IVpnService vpn)
    {
        _vpn = vpn;
    }

    public void ExitForInstall()
    {
        _vpn.DisconnectNow();
        Dispatcher.UIThread.Post(() =>
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.TryShutdown());
    }
}
