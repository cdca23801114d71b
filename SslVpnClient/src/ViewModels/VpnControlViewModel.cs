/*
 * Holds the services shared by all tabs and wires the VPN service's state, output and statistics
 * events so each handler runs on the UI thread. After sign-in, InitializeAsync loads in order:
 * config and traffic history, settings, the split switch and nodes, then the device list. The
 * account then loads in the background, and an auto-connect may follow. Lasting changes from every
 * tab go through UpdateSettingsAsync or UpdateConfigAsync, which share one semaphore so each
 * load-modify-save finishes before the next starts. A language change re-raises every property and
 * retranslates the status texts already stored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SslVpnClient.Abstractions;
using SslVpnClient.Models;
using SslVpnClient.Services;
using SslVpnClient.Services.GitHub;

namespace SslVpnClient.ViewModels;

/// <summary>
/// The control view after sign-in (connect, account and settings tabs) and the DataContext of
/// the secondary windows. Each area lives in its own partial file.
/// </summary>
public partial class VpnControlViewModel : ObservableObject
{
    private readonly ConfigurationService _configurationService;
    private readonly VpnProfileService _profileService;
    private readonly GatewayNodeCacheService _nodeCache;
    private readonly PortalAccountService _portalAccount;
    private readonly PortalWebSessionService _webSession;
    private readonly IVpnService _vpn;
    private readonly SessionLogService _sessionLog;
    private readonly IUiDispatcher _dispatcher;
    private readonly GitHubMirrorClient _mirrors;
    private readonly IAppUpdateInstaller _updateInstaller;
    private readonly IAppLifecycle _lifecycle;
    private readonly ILogger<VpnControlViewModel> _logger;
    /// <summary>
    /// One permit, so settings and config saves run one at a time across all tabs.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    /// <summary>0 connect, 1 account, 2 settings.</summary>
    [ObservableProperty]
    private int _selectedHomeTab;

    [ObservableProperty]
    private string _username = string.Empty;

    public VpnControlViewModel(
        ConfigurationService configurationService,
        VpnProfileService profileService,
        GatewayNodeCacheService nodeCache,
        PortalAccountService portalAccount,
        PortalWebSessionService webSession,
        IVpnService vpn,
        SessionLogService sessionLog,
        IUiDispatcher dispatcher,
        GitHubMirrorClient mirrors,
        IAppUpdateInstaller updateInstaller,
        IAppLifecycle lifecycle,
        ILogger<VpnControlViewModel> logger)
    {
        _configurationService = configurationService;
        _profileService = profileService;
        _nodeCache = nodeCache;
        _portalAccount = portalAccount;
        _webSession = webSession;
        _vpn = vpn;
        _sessionLog = sessionLog;
        _dispatcher = dispatcher;
        _mirrors = mirrors;
        _updateInstaller = updateInstaller;
        _lifecycle = lifecycle;
        _logger = logger;
        // The handlers set bound properties, so OnUi runs them directly on the UI thread and posts
        // them there otherwise.
        _vpn.StateChanged += (state, error) => OnUi(() => OnVpnStateChanged(state, error));
        _vpn.OutputReceived += (level, line) => OnUi(() => OnVpnOutput(level, line));
        _vpn.StatisticsUpdated += stats => OnUi(() => Traffic.AddStatistics(stats, DateTime.Now));
        AppLocalization.Current.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Raised so the host opens the secondary windows, which use this view model as their
    /// DataContext.
    /// </summary>
    public event Action? OpenLogsRequested;
    public event Action? OpenTrafficRequested;
    public event Action? OpenProductsRequested;
    public event Action? OpenOrdersRequested;
    public event Action? OpenDevicesRequested;
    public event Action? FocusAccountRequested;

    public AppLocalization Loc => AppLocalization.Current;

    public TrafficViewModel Traffic { get; } = new();

    /// <summary>
    /// T and F return fixed text in the current language, so stored strings need RemapText after a
    /// language change.
    /// </summary>
    private static string T(string key) => AppLocalization.Current.T(key);

    private static string F(string key, params object[] args) => AppLocalization.Current.Format(key, args);

    /// <summary>Loads the account's nodes, settings, traffic history and plan after sign-in.</summary>
    public async Task InitializeAsync(bool autoConnect)
    {
        var config = await _configurationService.LoadAsync().ConfigureAwait(true);
        Username = config.Username;
        Traffic.Load(TrafficAccountStore.PathFor(config.ServerUrl, config.Username));
        await LoadSettingsAsync().ConfigureAwait(true);
        // The flag keeps this copy from being saved back.
        _loadingConfig = true;
        SplitTunnelEnabled = config.SplitTunnelEnabled;
        _loadingConfig = false;
        await LoadNodesAsync().ConfigureAwait(true);
        BuildDeviceList();
        // The account loads in the background; ConnectAsync fetches it itself, so auto-connect
        // does not wait for it.
        _ = LoadAccountAsync();
        // Auto-connect needs the caller's request, the saved switch, a selected node and no active
        // session; the expiry warning can still stop it.
        if (autoConnect && AutoConnectOnLaunch && SelectedNode != null && !IsActive)
        {
            _sessionLog.Append("Info", T("AutoConnectLog"));
            await ConnectAsync(skipExpiryWarning: false).ConfigureAwait(true);
        }
    }

    /// <summary>Sign-out: the VPN stops and the account's state is left behind.</summary>
    public async Task LogoutAsync()
    {
        // Going through DisconnectAsync marks the stop as the user's, so LastWasConnected is
        // cleared once the service reports the stop. Nodes and settings stay loaded.
        if (IsActive)
            await DisconnectAsync().ConfigureAwait(true);
        Traffic.Save();
        Account = null;
        Username = string.Empty;
        StatusMessage = string.Empty;
        DurationText = "00:00:00";
    }

    /// <summary>
    /// Stop for app exit: the stop is marked as the user's, the service is told to stop at once,
    /// and traffic is saved without waiting for a state event.
    /// </summary>
    public void DisconnectOnExit()
    {
        _userDisconnect = true;
        _vpn.DisconnectNow();
        Traffic.Save();
    }

    [RelayCommand]
    private void ResetTraffic() => Traffic.Reset();

    [RelayCommand]
    private void OpenLogs() => OpenLogsRequested?.Invoke();

    [RelayCommand]
    private void OpenTraffic() => OpenTrafficRequested?.Invoke();

    [RelayCommand]
    private void OpenProducts()
    {
        // Re-raised so the products window reads the current list when it opens.
        OnPropertyChanged(nameof(ActiveProducts));
        OpenProductsRequested?.Invoke();
    }

    [RelayCommand]
    private void OpenOrders()
    {
        _ = LoadOrdersAsync();
        OpenOrdersRequested?.Invoke();
    }

    [RelayCommand]
    private void OpenDevices()
    {
        BuildDeviceList();
        OpenDevicesRequested?.Invoke();
    }

    private void OnUi(Action action)
    {
        if (_dispatcher.CheckAccess())
            action();
        else
            _dispatcher.Post(action);
    }

    /// <summary>Load-modify-save, so the settings written elsewhere (language) are kept.</summary>
    private Task UpdateSettingsAsync(Action<AppSettings> change) =>
        SerializedAsync(async () =>
        {
            // The file is read fresh inside the gate, so the change lands on the latest saved
            // values.
            var settings = await _configurationService.LoadSettingsAsync().ConfigureAwait(true);
            change(settings);
            await _configurationService.SaveSettingsAsync(settings).ConfigureAwait(true);
        });

    private Task UpdateConfigAsync(Action<ConnectionConfig> change) =>
        SerializedAsync(async () =>
        {
            // Same pattern for the connection config, which holds the split switch and the last
            // node.
            var config = await _configurationService.LoadAsync().ConfigureAwait(true);
            change(config);
            await _configurationService.SaveAsync(config).ConfigureAwait(true);
        });

    /// <summary>One load-modify-save at a time, so switches flipped together are all kept.</summary>
    private async Task SerializedAsync(Func<Task> update)
    {
        await _saveGate.WaitAsync().ConfigureAwait(true);
        try
        {
            await update().ConfigureAwait(true);
        }
        finally
        {
            // Released even when a load or save throws, so later saves still run; the exception
            // goes to the awaiting caller.
            _saveGate.Release();
        }
    }

    private void OnLanguageChanged()
    {
        // An empty name tells bindings that every property changed, so all computed and translated
        // getters are read again.
        OnPropertyChanged(string.Empty);
        Traffic.Refresh();
        // The failure line is rebuilt from its raw error only while the status line still shows
        // it. Any other status text goes through RemapText, and the rebuilt text is stored for the
        // next switch.
        if (_failure is { } failure && failure.Text == StatusMessage)
            _failure = (StatusMessage = FailureText(failure.Error), failure.Error);
        else
            StatusMessage = Loc.RemapText(StatusMessage);
        AccountStatus = Loc.RemapText(AccountStatus);
        SettingsStatus = Loc.RemapText(SettingsStatus);
        DevicesResult = DevicesResult == null ? null : Loc.RemapText(DevicesResult);
        DeviceLimitMessage = Loc.RemapText(DeviceLimitMessage);
        ExpiryTitle = Loc.RemapText(ExpiryTitle);
        ExpiryBody = Loc.RemapText(ExpiryBody);
        UpdateDialogTitle = Loc.RemapText(UpdateDialogTitle);
        UpdateDialogMessage = Loc.RemapText(UpdateDialogMessage);
        BuildDeviceList();
        RefreshCycles();
        // The selected catalog family is swapped for the entry of the same kind in the
        // retranslated list.
        if (SelectedCatalogFamily is { } family)
        {
            SelectedCatalogFamily = ActiveProducts.First(f => f.Kind == family.Kind);
            RefreshCheckoutCycles(family.Kind);
        }

        _ = LoadOrdersAsync();
    }
}
