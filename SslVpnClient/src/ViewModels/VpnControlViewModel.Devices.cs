/*
 * Runs the device dialog, whose list holds this machine (not removable) and one entry standing for
 * all other clients of the account. A refused connect arrives through OfferForceLogoff, which
 * marks the question as pending and opens the dialog; removing the second entry asks the same
 * question without that mark. ContinueDevicesAsync logs the other clients off through the portal
 * web session and connects again only when the question came from a refused connect.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SslVpnClient.ViewModels;

/// <summary>Occupancy and devices: forcing the account's other clients off through the portal.</summary>
public partial class VpnControlViewModel
{
    /// <summary>True while the pending question came from a refused connect (Continue reconnects).</summary>
    private bool _occupancyPending;

    public ObservableCollection<DeviceItemViewModel> Devices { get; } = new();

    [ObservableProperty]
    private bool _isDeviceLimitReached;

    [ObservableProperty]
    private string _deviceLimitMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DevicesDescription))]
    private string? _devicesResult;

    public string DevicesDescription => DevicesResult ?? T("DeviceHint");

    /// <summary>
    /// Rebuilt from scratch each time, so the translated names follow the current language and
    /// Username. The second entry is the log-off action, not a listed device.
    /// </summary>
    private void BuildDeviceList()
    {
        Devices.Clear();
        Devices.Add(new DeviceItemViewModel
        {
            Name = T("ThisDevice"),
            Details = Environment.MachineName + " · " + _deviceId,
            CanRemove = false,
        });
        Devices.Add(new DeviceItemViewModel { Name = T("ForceLogoffOthers"), Details = Username, CanRemove = true });
    }

    private void OfferForceLogoff()
    {
        // Set before the dialog opens, so Continue reconnects and Cancel reports the dismissal.
        _occupancyPending = true;
        DeviceLimitMessage = T("OccupancyDialogMessage");
        IsDeviceLimitReached = true;
        OpenDevices();
    }

    [RelayCommand]
    private void RefreshDevices()
    {
        DevicesResult = null;
        BuildDeviceList();
    }

    [RelayCommand]
    private void RemoveDevice(DeviceItemViewModel? device)
    {
        // Null or this machine's entry only shows a message; otherwise the confirm question is
        // raised without the reconnect mark.
        if (device is not { CanRemove: true })
        {
            DevicesResult = T("CannotKickSelf");
            return;
        }

        _occupancyPending = false;
        DeviceLimitMessage = T("ForceLogoffConfirm");
        IsDeviceLimitReached = true;
    }

    [RelayCommand]
    private void CancelDevices()
    {
        IsDeviceLimitReached = false;
        // The dismissal is reported only for a question raised by a refused connect.
        if (_occupancyPending)
            DevicesResult = T("OccupancyDismissed");
        _occupancyPending = false;
    }

    /// <summary>Logs the account's other clients off; after a refused connect, connects again.</summary>
    [RelayCommand]
    private async Task ContinueDevicesAsync()
    {
        // Read and cleared first, so the reconnect mark is used at most once.
        var reconnect = _occupancyPending;
        _occupancyPending = false;
        IsDeviceLimitReached = false;
        DevicesResult = T("ForceLogoffRunning");
        var config = await _configurationService.LoadAsync().ConfigureAwait(true);
        try
        {
            await _webSession.LogoffOtherClientsAsync(config.Username, config.Password).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DevicesResult = T("ForceLogoffFailed") + ": " + ex.Message;
            return;
        }

        if (!reconnect)
        {
            DevicesResult = T("ForceLogoffRequested");
            return;
        }

        DevicesResult = T("ForceLogoffReconnect");
        StatusMessage = DevicesResult;
        // The expiry warning is skipped, but the sign-in, node and account checks run again.
        await ConnectAsync(skipExpiryWarning: true).ConfigureAwait(true);
    }
}
