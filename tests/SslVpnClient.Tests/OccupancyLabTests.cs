/*
 * Tests what happens when the account is already held by another device. OtherDevice starts that
 * second session through the lab script and returns its process id. The tests then try to connect
 * and follow the occupancy dialog down one of two paths: continuing forces the other device off
 * and connects, while cancelling leaves the other device running. The remaining tests use the
 * device list to check a portal logoff that fails, and that the entry for this device cannot be
 * removed.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using SslVpnClient.Models;
using SslVpnClient.Services;

namespace SslVpnClient.Tests;

/// <summary>An account held by another device (lab.sh other-device) and forcing it off.</summary>
public sealed class OccupancyLabTests
{
    /// <summary>
    /// Looks up the text for the active language, so the assertions hold whichever language is
    /// current.
    /// </summary>
    private static string T(string key) => AppLocalization.Current.T(key);

    /// <summary>
    /// Returns the other device's process id, or null when the lab script exits non-zero; on
    /// success the script leaves that id in the pid file read below.
    /// </summary>
    private static int? OtherDevice(string user)
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder to the folder that holds the solution file, because
        // the script path is relative to it.
        while (!File.Exists(Path.Combine(root, "SslVpnClient.slnx")))
            root = Path.GetDirectoryName(root)!;
        using var lab = Process.Start("bash", [Path.Combine(root, "stubs", "lab", "lab.sh"), "other-device", user, "secret123"]);
        lab.WaitForExit();
        return lab.ExitCode == 0 ? int.Parse(File.ReadAllText("/var/tmp/jalnevo-lab/other-device.pid").Trim()) : null;
    }

    /// <summary>
    /// Process.GetProcessById throws ArgumentException when no process has that id, so a process
    /// that is already gone counts as not running.
    /// </summary>
    private static bool Running(int pid)
    {
        try
        {
            return !Process.GetProcessById(pid).HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    [AvaloniaFact]
    public async Task OccupiedAccountOffersForceLogoffAndContinueConnects()
    {
        // The fresh account must already be signed in before the other device takes it, so that
        // the connect below finds it occupied.
        var (_, control, user) = await VpnLabTests.SignedInAsync();
        var other = OtherDevice(user);
        Assert.NotNull(other);
        var devicesOpened = false;
        // The flag records that the view model asked for the devices window when the connect hit
        // the occupancy.
        control.OpenDevicesRequested += () => devicesOpened = true;
        await VpnLabTests.ConnectAsync(control);

        Assert.Equal(VpnConnectionState.Error, control.ConnectionState);
        Assert.Equal(T("ConnectFailed") + ": " + T("OccupiedMessage"), control.StatusMessage);
        Assert.True(control.IsDeviceLimitReached);
        Assert.Equal(T("OccupancyDialogMessage"), control.DeviceLimitMessage);
        Assert.True(devicesOpened);

        // Continuing forces the other session off and retries, so the wait accepts either end
        // state and the assert after it decides.
        await control.ContinueDevicesCommand.ExecuteAsync(null);
        await TestHost.Until(() => control.ConnectionState is VpnConnectionState.Connected or VpnConnectionState.Error);
        try
        {
            Assert.Equal(VpnConnectionState.Connected, control.ConnectionState);
            Assert.Equal(T("ForceLogoffReconnect"), control.DevicesDescription);
            // Besides this client connecting, the other device's process must also end.
            await TestHost.Until(() => !Running(other.Value));
        }
        finally
        {
            // Disconnects even if an assert failed, so no tunnel outlives the test.
            await control.ToggleConnectionCommand.ExecuteAsync(null);
        }
    }

    [AvaloniaFact]
    public async Task CancelKeepsTheOtherDeviceAndSaysSo()
    {
        var (_, control, user) = await VpnLabTests.SignedInAsync();
        var other = OtherDevice(user);
        Assert.NotNull(other);
        await VpnLabTests.ConnectAsync(control);
        Assert.True(control.IsDeviceLimitReached);

        control.CancelDevicesCommand.Execute(null);

        Assert.False(control.IsDeviceLimitReached);
        Assert.Equal(T("OccupancyDismissed"), control.DevicesDescription);
        Assert.True(Running(other.Value));
        // Cancelling never stops the other device, so the test ends it here itself.
        Process.GetProcessById(other.Value).Kill();
    }

    [AvaloniaFact]
    public async Task WrongPortalPasswordEndsInForceLogoffFailed()
    {
        // The saved password is overwritten with a wrong one, so the force-logoff's portal
        // sign-in, which reads the saved account, gets refused.
        var (services, control, _) = await VpnLabTests.SignedInAsync();
        var config = services.Get<ConfigurationService>();
        var saved = await config.LoadAsync();
        saved.Password = "wrong1234";
        await config.SaveAsync(saved);

        // Exactly one removable device is expected; removing it asks for confirmation first.
        control.RemoveDeviceCommand.Execute(control.Devices.Single(d => d.CanRemove));
        Assert.Equal(T("ForceLogoffConfirm"), control.DeviceLimitMessage);
        await control.ContinueDevicesCommand.ExecuteAsync(null);

        Assert.Equal(T("ForceLogoffFailed") + ": " + T("PortalLogoffLoginFailed"), control.DevicesDescription);
    }

    [AvaloniaFact]
    public async Task ThisDeviceCannotBeKickedAndOthersCanBe()
    {
        var (_, control, _) = await VpnLabTests.SignedInAsync();
        var self = control.Devices.Single(d => !d.CanRemove);
        Assert.Equal(T("ThisDevice"), self.Name);

        // This device's own entry is refused with a message, and no confirmation dialog is opened.
        control.RemoveDeviceCommand.Execute(self);
        Assert.Equal(T("CannotKickSelf"), control.DevicesDescription);
        Assert.False(control.IsDeviceLimitReached);

        control.RemoveDeviceCommand.Execute(control.Devices.Single(d => d.CanRemove));
        await control.ContinueDevicesCommand.ExecuteAsync(null);
        Assert.Equal(T("ForceLogoffRequested"), control.DevicesDescription);
    }
}
