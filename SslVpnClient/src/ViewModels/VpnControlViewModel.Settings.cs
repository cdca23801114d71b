/*
 * Mirrors the saved settings into bindable switches and writes each change back through a
 * serialized load-modify-save. _loadingSettings stops those writes while code sets the switches,
 * both at load and when the start-on-boot switch is put back to what LoginItem reports. The update
 * check is one command that cancels itself when pressed again. It fetches the latest mac release
 * through the mirror client and downloads the asset with progress. A dialog then offers Install,
 * which launches the installer and exits the app.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SslVpnClient.Models;
using SslVpnClient.Services;
using SslVpnClient.Services.GitHub;

namespace SslVpnClient.ViewModels;

/// <summary>Settings tab: switches saved at once in settings.json, and the update check.</summary>
public partial class VpnControlViewModel
{
    /// <summary>
    /// True while code, not the user, sets the switches; SaveSetting and OnStartOnBootChanged then
    /// do nothing.
    /// </summary>
    private bool _loadingSettings;
    /// <summary>
    /// Read from settings at load and shown in the device list.
    /// </summary>
    private string _deviceId = string.Empty;
    /// <summary>
    /// Path of the last downloaded installer; InstallUpdate checks that it still exists.
    /// </summary>
    private string? _downloadedInstaller;
    /// <summary>
    /// Replaced on each check and cancelled by a second press while a check runs.
    /// </summary>
    private CancellationTokenSource? _updateCts;

    [ObservableProperty] private bool _startOnBoot;
    [ObservableProperty] private bool _autoConnectOnLaunch;
    [ObservableProperty] private bool _notificationsEnabled;
    [ObservableProperty] private bool _ignoreCertificateErrors;
    [ObservableProperty] private bool _killSwitchEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTransportDetails))]
    private bool _debugTraffic;

    [ObservableProperty]
    private string _settingsStatus = string.Empty;

    [ObservableProperty]
    private bool _isCheckingUpdate;

    [ObservableProperty]
    private bool _isUpdateDialogVisible;

    [ObservableProperty]
    private string _updateDialogTitle = string.Empty;

    [ObservableProperty]
    private string _updateDialogMessage = string.Empty;

    /// <summary>Raised when an update is downloaded, with the notification text.</summary>
    public event Action<string>? UpdateReady;

    private async Task LoadSettingsAsync()
    {
        var settings = await _configurationService.LoadSettingsAsync().ConfigureAwait(true);
        // Only the switch assignments are wrapped. OnDebugTrafficChanged still sets
        // VpnLogFilter.DebugEnabled during load, because only its save is suppressed.
        _loadingSettings = true;
        StartOnBoot = settings.StartOnBoot;
        AutoConnectOnLaunch = settings.AutoConnectOnLaunch;
        NotificationsEnabled = settings.NotificationsEnabled;
        IgnoreCertificateErrors = settings.IgnoreCertificateErrors;
        KillSwitchEnabled = settings.KillSwitchEnabled;
        DebugTraffic = settings.DebugTraffic;
        _loadingSettings = false;
        _deviceId = settings.DeviceId;
        await LoadOrdersAsync().ConfigureAwait(true);
    }

    private void SaveSetting(Action<AppSettings> change)
    {
        if (!_loadingSettings)
            _ = UpdateSettingsAsync(change);
    }

    /// <summary>
    /// The switch and the saved value follow what LoginItem did; the switch is set back after the
    /// binding that flipped it has finished.
    /// </summary>
    partial void OnStartOnBootChanged(bool value)
    {
        if (_loadingSettings)
            return;
        // LoginItem returns a status text, and its resulting state, not the requested value, is
        // what gets saved.
        SettingsStatus = LoginItem.StartOnBoot(value);
        var enabled = LoginItem.IsEnabled;
        SaveSetting(s => s.StartOnBoot = enabled);
        // If the change did not take, the switch is put back after the current binding update has
        // finished. Writes are suppressed during that, so the revert neither calls LoginItem nor
        // saves.
        if (enabled != value)
            _dispatcher.Post(() =>
            {
                _loadingSettings = true;
                StartOnBoot = enabled;
                _loadingSettings = false;
            });
    }

    partial void OnAutoConnectOnLaunchChanged(bool value) => SaveSetting(s => s.AutoConnectOnLaunch = value);

    partial void OnNotificationsEnabledChanged(bool value) => SaveSetting(s => s.NotificationsEnabled = value);

    partial void OnIgnoreCertificateErrorsChanged(bool value) => SaveSetting(s => s.IgnoreCertificateErrors = value);

    partial void OnKillSwitchEnabledChanged(bool value) => SaveSetting(s => s.KillSwitchEnabled = value);

    partial void OnDebugTrafficChanged(bool value)
    {
        // Applied to the log filter at once, even while loading, so output filtering follows the
        // switch.
        VpnLogFilter.DebugEnabled = value;
        SaveSetting(s => s.DebugTraffic = value);
    }

    /// <summary>Looks for a newer macos-v release, downloads and verifies it, then asks to install.</summary>
    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        // A second press cancels the running check instead of starting another.
        if (IsCheckingUpdate)
        {
            _updateCts?.Cancel();
            return;
        }

        IsCheckingUpdate = true;
        _updateCts = new CancellationTokenSource();
        var ct = _updateCts.Token;
        SettingsStatus = T("CheckingUpdate");
        try
        {
            var release = await _mirrors.GetLatestMacReleaseAsync(ct).ConfigureAwait(true);
            // A null release or one not newer than the running version counts as up to date; a
            // malformed version string ends in the generic failure branch.
            var current = Version.Parse(AppInfo.Version);
            if (release == null || release.Version <= current)
            {
                SettingsStatus = F("AlreadyLatest", AppInfo.Version);
                return;
            }

            if (release.Asset == null)
            {
                SettingsStatus = F("UpdateNoPkg", release.Tag);
                return;
            }

            // A release without a hash is never downloaded.
            if (string.IsNullOrWhiteSpace(release.Asset.Sha256))
            {
                SettingsStatus = F("UpdateNoHash", release.Tag);
                return;
            }

            SettingsStatus = F("DownloadingUpdate", release.Tag);
            // Progress raises its callback on the UI context captured here. With a known total the
            // percent uses integer division: 3,500,000 of 10,000,000 bytes gives 35. A total of 0
            // or less shows only the received amount.
            var progress = new Progress<(long Received, long Total)>(p => SettingsStatus = p.Total > 0
                ? F("DownloadingTagged", release.Tag, p.Received * 100 / p.Total, TrafficViewModel.Bytes(p.Received), TrafficViewModel.Bytes(p.Total))
                : F("DownloadingTaggedPartial", release.Tag, TrafficViewModel.Bytes(p.Received)));
            _downloadedInstaller = await _updateInstaller.DownloadAsync(release.Asset, progress, ct).ConfigureAwait(true);
            UpdateDialogTitle = F("UpdateDialogTitle", release.Tag);
            UpdateDialogMessage = F("UpdateDialogMessage", AppInfo.Version);
            IsUpdateDialogVisible = true;
            UpdateReady?.Invoke(F("UpdateNotifyBody", release.Tag));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Reached only for this check's own token; other cancellations fall to the generic
            // branch.
            SettingsStatus = T("UpdateCancelled");
        }
        catch (GitHubAllRoutesFailedException)
        {
            SettingsStatus = T("UpdateCheckAllRoutesFailed");
        }
        catch (Exception ex)
        {
            SettingsStatus = F("UpdateCheckFailed", ex.Message);
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }

    [RelayCommand]
    private void InstallUpdate()
    {
        IsUpdateDialogVisible = false;
        // The file may have been removed since the download; the dialog is hidden either way.
        if (_downloadedInstaller == null || !File.Exists(_downloadedInstaller))
        {
            SettingsStatus = T("InstallerMissing");
            return;
        }

        try
        {
            _updateInstaller.LaunchInstaller(_downloadedInstaller);
        }
        catch (Exception ex)
        {
            SettingsStatus = F("InstallerOpenFailed", ex.Message);
            return;
        }

        SettingsStatus = T("InstallerOpened");
        // The app exits only after the installer launched without throwing.
        _lifecycle.ExitForInstall();
    }

    [RelayCommand]
    private void LaterUpdate()
    {
        IsUpdateDialogVisible = false;
        SettingsStatus = T("UpdateLaterHint");
    }
}
