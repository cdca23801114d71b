using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using SslVpnClient.Models;
using SslVpnClient.Services;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Mac.Services;

/// <summary>
/// Menu-bar icon and menu; closing the main window hides it to the tray until shutdown is
/// prepared; system notifications while they are enabled.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly ILogger<TrayIconService> _logger;
    private TrayIcon? _trayIcon;
    private Window? _window;
    private MainViewModel? _mainVm;
    private VpnControlViewModel? _controlVm;
    private NativeMenuItem? _toggleItem;
    private bool _shutdownPrepared;
    private bool _keepRunningNotified;
    private VpnConnectionState _lastState;

    public TrayIconService(ILogger<TrayIconService> logger)
    {
        _logger = logger;
    }

    private static AppLocalization L => AppLocalization.Current;

    public void Initialize(Window window, MainViewModel mainVm, VpnControlViewModel controlVm)
    {
        _window = window;
        _mainVm = mainVm;
        _controlVm = controlVm;
        mainVm.Dialog.QuitConfirmed += Shutdown;
        controlVm.PropertyChanged += OnControlChanged;
        controlVm.UpdateReady += Notify;
        L.LanguageChanged += BuildMenu;

        using var icon = AssetLoader.Open(new Uri("avares://SslVpnClient.Mac/Assets/tray-icon.png"));
        _trayIcon = new TrayIcon { Icon = new WindowIcon(icon), IsVisible = true };
        _trayIcon.Clicked += (_, _) => ShowWindow();
        BuildMenu();
        if (Application.Current is { } app)
            TrayIcon.SetIcons(app, new TrayIcons { _trayIcon });
    }

    /// <summary>Closing hides the window to the tray, unless the app is shutting down.</summary>
    public void HandleMainWindowClosing(WindowClosingEventArgs e)
    {
        if (_shutdownPrepared || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
            return;
        e.Cancel = true;
        _window?.Hide();
        if (!_keepRunningNotified)
        {
            _keepRunningNotified = true;
            Notify(L.T("TrayKeepRunning"));
        }
    }

    public void PrepareForShutdown() => _shutdownPrepared = true;

    /// <summary>Once shutdown is prepared the icon is being released: its texts and menu stay as they are.</summary>
    private void BuildMenu()
    {
        if (_trayIcon == null || _shutdownPrepared)
            return;
        var show = new NativeMenuItem(L.T("TrayShow"));
        show.Click += (_, _) => ShowWindow();
        _toggleItem = new NativeMenuItem();
        _toggleItem.Click += (_, _) => _controlVm?.ToggleConnectionCommand.Execute(null);
        var quit = new NativeMenuItem(L.T("TrayQuit"));
        // Posted: the click arrives as a D-Bus call that is answered when the handler returns, so
        // quitting inside it would stop the dispatcher before the caller's answer and what follows.
        quit.Click += (_, _) => Dispatcher.UIThread.Post(Quit);
        _trayIcon.Menu = new NativeMenu { show, _toggleItem, new NativeMenuItemSeparator(), quit };
        UpdateStateTexts();
    }

    private void UpdateStateTexts()
    {
        if (_controlVm == null || _trayIcon == null || _toggleItem == null || _shutdownPrepared)
            return;
        _toggleItem.Header = L.T(_controlVm.IsActive ? "TrayDisconnect" : "TrayConnect");
        var node = _controlVm.IsConnected ? " · " + _controlVm.ServerName : string.Empty;
        _trayIcon.ToolTipText = L.Format("TrayTooltip", L.T(_controlVm.ConnectionState switch
        {
            VpnConnectionState.Connected => "NotifyConnected",
            VpnConnectionState.Connecting => "Connecting",
            VpnConnectionState.Reconnecting => "Reconnecting",
            VpnConnectionState.Disconnecting => "Disconnecting",
            VpnConnectionState.Error => "ConnectFailed",
            _ => "Disconnected",
        }), node);
    }

    private void OnControlChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(VpnControlViewModel.ConnectionState) || _controlVm == null)
            return;
        var state = _controlVm.ConnectionState;
        if (state == VpnConnectionState.Connected && _lastState != VpnConnectionState.Connected)
            Notify(L.T("NotifyConnected") + " · " + _controlVm.ServerName);
        else if (state == VpnConnectionState.Disconnected && _lastState != VpnConnectionState.Disconnected)
            Notify(L.T("NotifyDisconnected"));
        else if (state == VpnConnectionState.Error)
            Notify(L.T("NotifyConnectFailed"));
        _lastState = state;
        UpdateStateTexts();
    }

    private void ShowWindow()
    {
        _window?.Show();
        _window?.Activate();
    }

    /// <summary>Quit while connected asks first, in the main window.</summary>
    private void Quit()
    {
        if (_controlVm is { IsActive: true } && _mainVm != null)
        {
            ShowWindow();
            _mainVm.Dialog.IsQuitConfirmVisible = true;
            return;
        }

        Shutdown();
    }

    /// <summary>TryShutdown raises ShutdownRequested, so App's shutdown handler runs.</summary>
    private void Shutdown()
    {
        PrepareForShutdown();
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.TryShutdown();
    }

    /// <summary>A system notification while notifications are on (macOS: osascript).</summary>
    private void Notify(string body)
    {
        if (_controlVm is not { NotificationsEnabled: true })
            return;
        _logger.LogDebug("notification: {Body}", body);
        if (!OperatingSystem.IsMacOS())
            return;
        try
        {
            var psi = new ProcessStartInfo("osascript") { UseShellExecute = false };
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add($"display notification \"{body.Replace("\"", "\\\"")}\" with title \"{L.T("BrandName")}\"");
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug("notification failed: {Error}", ex.Message);
        }
    }

    public void Dispose()
    {
        if (_trayIcon != null)
        {
            _trayIcon.IsVisible = false;
            // The bus answers the release on the tray's D-Bus handlers, which run on the UI thread:
            // let the answer arrive while the dispatcher runs, or it throws after the dispatcher stops.
            var frame = new DispatcherFrame();
            DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(250));
            Dispatcher.UIThread.PushFrame(frame);
            _trayIcon.Dispose();
            _trayIcon = null;
        }
    }
}
