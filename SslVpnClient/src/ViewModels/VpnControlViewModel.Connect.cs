/*
 * Drives the connect tab: it loads gateway nodes (cache first, then server), checks sign-in, a
 * selected node, a stored password and the portal account's term before a connect, then hands a
 * VpnConnectOptions to the VPN service. The service answers through OnVpnStateChanged and
 * OnVpnOutput, which the constructor routes onto the UI thread. Those handlers update
 * ConnectionState, the status line, the duration timer, the DTLS flag and the saved last-node
 * fields. _userDisconnect is set by DisconnectAsync and cleared by ConnectAsync, and it decides in
 * StopSession whether the saved "was connected" flag is cleared. Most displayed labels are derived
 * from ConnectionState and re-raised by the generated change notifications.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SslVpnClient.Models;
using SslVpnClient.Services;
using SslVpnClient.Vpn;

namespace SslVpnClient.ViewModels;

/// <summary>Connect tab: nodes, split switch, connect/disconnect, status, the expiry check.</summary>
public partial class VpnControlViewModel
{
    /// <summary>
    /// ConnectAsync shows the non-blocking warning when fewer than this many days remain, unless
    /// skipExpiryWarning is set.
    /// </summary>
    private const int ExpiryWarningDays = 7;
    /// <summary>
    /// Set while InitializeAsync copies the saved split switch into SplitTunnelEnabled, so
    /// OnSplitTunnelEnabledChanged does not write that same value back.
    /// </summary>
    private bool _loadingConfig;
    /// <summary>
    /// True when the stop was asked for by the user, and false after a new connect starts; an error
    /// or drop with this false leaves LastWasConnected true.
    /// </summary>
    private bool _userDisconnect;
    /// <summary>
    /// Set by OnVpnOutput once a line reports DTLS established, and reset on each connect; it picks
    /// the UDP or TCP label in ProtocolText.
    /// </summary>
    private bool _dtlsUp;
    /// <summary>
    /// Local time of the latest Connected state; UpdateDuration measures from it.
    /// </summary>
    private DateTime _connectedAt;
    /// <summary>
    /// Ticks each second while a session lives. It is created on the first Connected and disposed
    /// in StopSession, and ??= keeps a Connected after Reconnecting from starting a second timer.
    /// </summary>
    private Timer? _durationTimer;

    /// <summary>The failure in the status line and the VPN's error text, to show it again in another language.</summary>
    private (string Text, string? Error)? _failure;

    /// <summary>
    /// ShowNodes refills this collection in place, so bindings to it stay attached.
    /// </summary>
    public ObservableCollection<GatewayNode> Nodes { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServerName))]
    private GatewayNode? _selectedNode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModeText))]
    private bool _splitTunnelEnabled;

    /// <summary>
    /// Set by ConnectAsync, DisconnectAsync and OnVpnStateChanged; every derived label named here
    /// is re-raised on each change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectButtonText), nameof(StatusColor), nameof(IsActive), nameof(IsConnected), nameof(ProtocolText), nameof(ServerName))]
    private VpnConnectionState _connectionState;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isLoadingNodes;

    [ObservableProperty]
    private string _durationText = "00:00:00";

    [ObservableProperty]
    private bool _isExpiryDialogVisible;

    /// <summary>Expired: no connect, only the way to the account tab.</summary>
    [ObservableProperty]
    private bool _isExpiryBlocking;

    [ObservableProperty]
    private string _expiryTitle = string.Empty;

    [ObservableProperty]
    private string _expiryBody = string.Empty;

    /// <summary>
    /// True while a session is starting, running or stopping; Disconnected, Error and any other
    /// state count as idle.
    /// </summary>
    public bool IsActive => ConnectionState is VpnConnectionState.Connecting or VpnConnectionState.Connected
        or VpnConnectionState.Reconnecting or VpnConnectionState.Disconnecting;

    public bool IsConnected => ConnectionState == VpnConnectionState.Connected;

    public string ConnectButtonText => T(ConnectionState switch
    {
        VpnConnectionState.Connected => "Disconnect",
        VpnConnectionState.Connecting => "Connecting",
        VpnConnectionState.Disconnecting => "Disconnecting",
        VpnConnectionState.Reconnecting => "Reconnecting",
        _ => "Connect",
    });

    /// <summary>Status colour as hex, for HexToBrushConverter.</summary>
    public string StatusColor => ConnectionState switch
    {
        VpnConnectionState.Connected => "#16A34A",
        VpnConnectionState.Connecting or VpnConnectionState.Reconnecting or VpnConnectionState.Disconnecting => "#D97706",
        VpnConnectionState.Error => "#DC2626",
        _ => "#64748B",
    };

    public string ModeText => T(SplitTunnelEnabled ? "Split" : "Global");

    public string ServerName => SelectedNode?.DisplayName ?? "—";

    /// <summary>
    /// A dash unless connected; otherwise DTLS if OnVpnOutput has seen it established since this
    /// connect, else TLS.
    /// </summary>
    public string ProtocolText => !IsConnected ? "—" : _dtlsUp ? "AnyConnect · DTLS (UDP)" : "AnyConnect · TLS (TCP)";

    /// <summary>
    /// The DebugTraffic property re-raises this name when it changes.
    /// </summary>
    public bool ShowTransportDetails => DebugTraffic;

    partial void OnSplitTunnelEnabledChanged(bool value)
    {
        // The save is fire-and-forget and is queued behind other saves by SerializedAsync.
        if (!_loadingConfig)
            _ = UpdateConfigAsync(c => c.SplitTunnelEnabled = value);
    }

    /// <summary>The cached list first, then the online one; the cache is kept when the server fails.</summary>
    [RelayCommand]
    private async Task RefreshNodesAsync() => await LoadNodesAsync().ConfigureAwait(true);

    /// <summary>
    /// The saved server's cached list is shown at once. It is replaced only when the server returns
    /// at least one node, and that list becomes the new cache. An empty or failed online load
    /// leaves whatever is shown. Example: 5 cached nodes and a network error keep those 5 and show
    /// the keep-cache text with 5.
    /// </summary>
    private async Task LoadNodesAsync()
    {
        IsLoadingNodes = true;
        var config = await _configurationService.LoadAsync().ConfigureAwait(true);
        var cached = await _nodeCache.TryLoadAsync(config.ServerUrl).ConfigureAwait(true);
        var cachedCount = cached?.Count ?? 0;
        if (cachedCount > 0)
        {
            ShowNodes(cached!, config);
            StatusMessage = F("CachedNodesUpdating", cachedCount);
        }

        try
        {
            var online = await _profileService.LoadProfileFromServerAsync(config.ServerUrl).ConfigureAwait(true);
            if (online.Count > 0)
            {
                ShowNodes(online, config);
                await _nodeCache.SaveAsync(config.ServerUrl, online).ConfigureAwait(true);
                StatusMessage = F("LoadedNodes", online.Count);
            }
            else
            {
                StatusMessage = cachedCount > 0 ? F("EmptyOnlineKeepCache", cachedCount) : T("NoNodesRetry");
            }
        }
        catch (Exception ex)
        {
            // With a cache, only a keep-cache note is shown. Without one, a ProfileLoadException's
            // message is shown as is with a retry hint appended, and any other error is formatted
            // into a detail text.
            StatusMessage = cachedCount > 0 ? F("NetworkKeepCache", cachedCount)
                : ex is ProfileLoadException ? ex.Message + T("LoadNodesFailedRetry")
                : F("LoadNodesFailedDetail", ex.Message);
        }
        finally
        {
            IsLoadingNodes = false;
        }
    }

    /// <summary>
    /// Keeps the selection across a refill by address: the selected node's address, or on first
    /// load the last connected one, is looked up in the new list. If it is absent the first node is
    /// taken, and an empty list leaves null.
    /// </summary>
    private void ShowNodes(IReadOnlyList<GatewayNode> nodes, ConnectionConfig config)
    {
        var keep = SelectedNode?.Address ?? config.LastConnectedNodeAddress;
        Nodes.Clear();
        foreach (var node in nodes)
            Nodes.Add(node);
        SelectedNode = Nodes.FirstOrDefault(n => n.Address == keep) ?? Nodes.FirstOrDefault();
    }

    [RelayCommand]
    private async Task ToggleConnectionAsync()
    {
        // Connected, Connecting and Reconnecting all disconnect, so a click can cancel a pending
        // connect. A click while Disconnecting does nothing, and any other state starts a connect
        // with the warning allowed.
        if (ConnectionState is VpnConnectionState.Connected or VpnConnectionState.Connecting or VpnConnectionState.Reconnecting)
            await DisconnectAsync().ConfigureAwait(true);
        else if (ConnectionState != VpnConnectionState.Disconnecting)
            await ConnectAsync(skipExpiryWarning: false).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ExpiryContinueAsync()
    {
        // Continue on the expiring warning runs the same connect, with the warning skipped so it
        // does not show again.
        IsExpiryDialogVisible = false;
        await ConnectAsync(skipExpiryWarning: true).ConfigureAwait(true);
    }

    [RelayCommand]
    private void ExpiryLater() => IsExpiryDialogVisible = false;

    [RelayCommand]
    private void ExpiryGoToAccount()
    {
        IsExpiryDialogVisible = false;
        FocusAccountRequested?.Invoke();
    }

    /// <summary>Checks sign-in, node and the account's term, then starts the VPN.</summary>
    public async Task ConnectAsync(bool skipExpiryWarning)
    {
        // The checks run in a fixed order, and each failure only sets a status message;
        // ConnectionState is untouched until all pass. The signed-in Username gates the connect,
        // but the portal and the VPN get the saved config's username and password.
        var config = await _configurationService.LoadAsync().ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(Username))
        {
            StatusMessage = T("PleaseLogin");
            return;
        }

        if (SelectedNode == null)
        {
            StatusMessage = T("NeedNodeSelected");
            return;
        }

        if (string.IsNullOrWhiteSpace(config.Password))
        {
            StatusMessage = T("NoLocalCredentials");
            return;
        }

        PortalUserInfo user;
        try
        {
            // The account is fetched fresh on every connect and stored in Account; a lookup
            // failure stops the connect.
            user = await _portalAccount.GetUserInfoAsync(config.Username, config.Password).ConfigureAwait(true);
            Account = user;
        }
        catch (Exception ex)
        {
            StatusMessage = F("AccountLookupFailed", ex.Message);
            return;
        }

        if (user.IsExpired)
        {
            ShowExpiry("AccountExpiredTitle", F("AccountExpiredBody", user.EndTimeText), blocking: true);
            return;
        }

        // Fractional days left by the local clock. Example: 2.3 days is below 7, so the warning
        // shows Ceiling(2.3) = 3; a negative value is shown as 0.
        var daysLeft = (user.EndTime!.Value - DateTime.Now).TotalDays;
        if (daysLeft < ExpiryWarningDays && !skipExpiryWarning)
        {
            ShowExpiry("AccountExpiringTitle",
                F("AccountExpiringBody", user.EndTimeText, ExpiryWarningDays, Math.Max(0, (int)Math.Ceiling(daysLeft))),
                blocking: false);
            return;
        }

        // From here the connect is committed: the session flags are reset, the state becomes
        // Connecting and the traffic session starts before the service is called.
        var node = SelectedNode;
        _userDisconnect = false;
        _dtlsUp = false;
        ConnectionState = VpnConnectionState.Connecting;
        DurationText = "00:00:00";
        StatusMessage = T("ConnectingNow");
        _sessionLog.Append("Info", $"开始连接 {node.DisplayName} ({node.Address})");
        _sessionLog.Append("Info", "模式=" + ModeText);
        Traffic.StartSession();
        // Settings are read now, so switches changed since launch apply to this connect.
        var settings = await _configurationService.LoadSettingsAsync().ConfigureAwait(true);
        var options = new VpnConnectOptions
        {
            SplitTunnelEnabled = SplitTunnelEnabled,
            GatewayNodeAddress = node.Address,
            GatewayNodeName = node.DisplayName,
            SavedServerUrl = config.ServerUrl,
        };
        // A throw from the service goes through the same handler as a reported Error, so the
        // failure text and cleanup match; later states arrive through StateChanged.
        try
        {
            await _vpn.ConnectAsync(options, config.Username, config.Password, settings).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            OnVpnStateChanged(VpnConnectionState.Error, ex.Message);
        }
    }

    /// <summary>
    /// The title is a key translated here, while the body arrives already formatted; blocking tells
    /// the view which buttons to offer.
    /// </summary>
    private void ShowExpiry(string titleKey, string body, bool blocking)
    {
        ExpiryTitle = T(titleKey);
        ExpiryBody = body;
        IsExpiryBlocking = blocking;
        IsExpiryDialogVisible = true;
    }

    /// <summary>
    /// The stop is marked as the user's before the service is asked, so the state that follows
    /// clears LastWasConnected. A failure only reports on the status line, and ConnectionState
    /// stays Disconnecting until a state change arrives.
    /// </summary>
    public async Task DisconnectAsync()
    {
        _userDisconnect = true;
        ConnectionState = VpnConnectionState.Disconnecting;
        try
        {
            await _vpn.DisconnectAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = F("DisconnectFailed", ex.Message);
        }
    }

    /// <summary>
    /// Runs on the UI thread for each reported state and for connect exceptions; states not listed
    /// only set ConnectionState.
    /// </summary>
    private void OnVpnStateChanged(VpnConnectionState state, string? error)
    {
        ConnectionState = state;
        switch (state)
        {
            case VpnConnectionState.Connected:
                // The node is saved as the last connected one, which ShowNodes later reselects by
                // address.
                StatusMessage = F("ConnectedTo", ServerName);
                _connectedAt = DateTime.Now;
                _durationTimer ??= new Timer(_ => OnUi(UpdateDuration), null, 1000, 1000);
                // Captured now because the queued save runs later, when the selection may have
                // changed.
                var node = SelectedNode;
                _ = UpdateConfigAsync(c =>
                {
                    c.LastConnectedNodeName = node?.Name;
                    c.LastConnectedNodeAddress = node?.Address;
                    c.LastWasConnected = true;
                });
                break;
            case VpnConnectionState.Reconnecting:
                StatusMessage = T("Reconnecting");
                break;
            case VpnConnectionState.Error:
                StopSession();
                // The classified rejection picks both the friendly text and whether to offer
                // logging off other clients. The text and raw error are kept so OnLanguageChanged
                // can rebuild the line.
                var type = VpnGatewayReject.Classify(error);
                StatusMessage = FailureText(error);
                _failure = (StatusMessage, error);
                if (VpnGatewayReject.ShouldOfferForceLogoff(type, error))
                    OfferForceLogoff();
                break;
            case VpnConnectionState.Disconnected:
                StopSession();
                StatusMessage = T("Disconnected");
                break;
        }
    }

    private static string FailureText(string? error) =>
        T("ConnectFailed") + ": " + VpnGatewayReject.FriendlyMessage(VpnGatewayReject.Classify(error), error);

    /// <summary>
    /// Runs for both Error and Disconnected; the timer stops and traffic is saved before the saved
    /// flag is touched.
    /// </summary>
    private void StopSession()
    {
        _durationTimer?.Dispose();
        _durationTimer = null;
        Traffic.Save();
        if (_userDisconnect)
            _ = UpdateConfigAsync(c => c.LastWasConnected = false);
    }

    private void UpdateDuration()
    {
        // Example: connected at 10:00:00 with a tick at 11:02:05 gives 01:02:05; hh is the hours
        // part, so whole days are not shown.
        if (IsConnected)
            DurationText = (DateTime.Now - _connectedAt).ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// Each line is logged under a level name from VpnLogFilter and fed to the traffic parser.
    /// While a connect or reconnect is under way, lines the filter allows become the status line.
    /// </summary>
    private void OnVpnOutput(int level, string line)
    {
        _sessionLog.Append(VpnLogFilter.MapLevelName(level, line), line);
        Traffic.ParseOutputLine(line);
        // Both words must appear, compared case-sensitively.
        if (line.Contains("DTLS", StringComparison.Ordinal) && line.Contains("Established", StringComparison.Ordinal))
        {
            _dtlsUp = true;
            OnPropertyChanged(nameof(ProtocolText));
        }

        if (ConnectionState is VpnConnectionState.Connecting or VpnConnectionState.Reconnecting
            && VpnLogFilter.ShouldDisplayNativeProgress(level, line))
            StatusMessage = line;
    }
}
