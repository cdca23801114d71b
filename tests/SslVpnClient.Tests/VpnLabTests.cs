/*
 * Connects through the lab's server, helper and portal, and checks the outcomes of a connection.
 * SignedInAsync registers a fresh account, optionally activates it, signs it in and waits until
 * the certificate setting is saved. ConnectAsync picks a node and waits for either end state. The
 * other lab test classes reuse both helpers and LabPortal. Tests that do connect disconnect in a
 * finally block, and some inspect the client network namespace with ip commands.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using SslVpnClient.Abstractions;
using SslVpnClient.Models;
using SslVpnClient.Services;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Tests;

/// <summary>Connecting through the lab (stubs/lab/lab.sh up): ocserv, the helper and the lab portal.</summary>
public sealed class VpnLabTests
{
    public const string LabPortal = "http://10.77.0.1:8080";

    private static string T(string key) => AppLocalization.Current.T(key);

    /// <summary>Signs a new account in to the lab, as a person would on the sign-in page.</summary>
    public static async Task<(IServiceProvider Services, VpnControlViewModel Control, string User)> SignedInAsync(
        bool active = true, bool ignoreCertificate = true)
    {
        var user = TestHost.RandomName("v");
        await Portal.RegisterAsync(LabPortal, user, "secret123");
        if (active)
            await Portal.ActivateAsync(LabPortal, user, "secret123");
        var (services, main, _) = await TestHost.SignInAsync(LabPortal, LabPortal, user, "secret123");
        var control = services.Get<VpnControlViewModel>();
        Assert.Same(control, main.CurrentView);
        control.IgnoreCertificateErrors = ignoreCertificate;
        // Waits until the saved settings carry the value, so the connect starts from the persisted
        // setting.
        await TestHost.Until(() => services.Get<ConfigurationService>().LoadSettingsAsync().Result.IgnoreCertificateErrors == ignoreCertificate);
        return (services, control, user);
    }

    /// <summary>
    /// Picks the node by its name and toggles the connection, then waits until the state is either
    /// Connected or Error; callers assert which one it was.
    /// </summary>
    public static async Task ConnectAsync(VpnControlViewModel control, string node = "Lab HK")
    {
        control.SelectedNode = control.Nodes.Single(n => n.Name == node);
        await control.ToggleConnectionCommand.ExecuteAsync(null);
        await TestHost.Until(() => control.ConnectionState is VpnConnectionState.Connected or VpnConnectionState.Error);
    }

    [AvaloniaFact]
    public async Task ActiveAccountConnectsAndDisconnects()
    {
        var (services, control, _) = await SignedInAsync();
        await ConnectAsync(control);
        try
        {
            Assert.Equal(VpnConnectionState.Connected, control.ConnectionState);
            Assert.Equal(AppLocalization.Current.Format("ConnectedTo", "Lab HK"), control.StatusMessage);
            Assert.Equal(T("Disconnect"), control.ConnectButtonText);
            Assert.NotEqual("—", control.ProtocolText);
            await TestHost.Until(() => control.DurationText != "00:00:00");
            var log = services.Get<SessionLogService>().Text;
            Assert.Contains(T("ConnectSuccess"), log);
            // A successful connect must not log the failure prefix that the certificate test finds
            // after a failed connect.
            Assert.DoesNotContain("连接失败", log);
        }
        finally
        {
            await control.ToggleConnectionCommand.ExecuteAsync(null);
        }

        await TestHost.Until(() => control.ConnectionState == VpnConnectionState.Disconnected);
        Assert.Equal(T("Disconnected"), control.StatusMessage);
        var config = await services.Get<ConfigurationService>().LoadAsync();
        // The node's address is remembered after disconnecting, while the last-was-connected flag
        // is cleared asynchronously.
        Assert.Equal("10.77.1.1", config.LastConnectedNodeAddress);
        await TestHost.Until(() => !services.Get<ConfigurationService>().LoadAsync().Result.LastWasConnected);
    }

    [AvaloniaFact]
    public async Task UntrustedCertificateFailsWithoutTheIgnoreSetting()
    {
        var (services, control, _) = await SignedInAsync(ignoreCertificate: false);
        await ConnectAsync(control);

        Assert.Equal(VpnConnectionState.Error, control.ConnectionState);
        // Without the ignore setting the lab's certificate is refused, and the failure is shown
        // and logged.
        Assert.Equal(T("ConnectFailed") + ": " + T("CertificateError"), control.StatusMessage);
        Assert.Contains("连接失败：", services.Get<SessionLogService>().Text);
    }

    [AvaloniaFact]
    public async Task UnopenedAccountIsStoppedByTheExpiryCheck()
    {
        var (services, control, _) = await SignedInAsync(active: false);
        var focused = false;
        control.FocusAccountRequested += () => focused = true;
        control.SelectedNode = control.Nodes[0];
        await control.ToggleConnectionCommand.ExecuteAsync(null);

        Assert.True(control.IsExpiryDialogVisible);
        Assert.True(control.IsExpiryBlocking);
        Assert.Equal(T("AccountExpiredTitle"), control.ExpiryTitle);
        // The VPN service never left Disconnected, so the expiry check stopped the attempt before
        // any connect.
        Assert.Equal(VpnConnectionState.Disconnected, services.Get<IVpnService>().State);
        // Going to the account raises FocusAccountRequested and closes the dialog.
        control.ExpiryGoToAccountCommand.Execute(null);
        Assert.True(focused);
        Assert.False(control.IsExpiryDialogVisible);
    }

    [AvaloniaFact]
    public async Task TunnelTrafficRaisesTheTotals()
    {
        var (_, control, _) = await SignedInAsync();
        await ConnectAsync(control);
        try
        {
            var before = control.Traffic.TotalsText;
            // Pings a host beyond the tunnel from inside the client namespace with three 1200-byte
            // packets, so the counters move.
            using (var ping = Process.Start("ip", "netns exec jalnevo-cl ping -c 3 -i 0.2 -s 1200 10.77.2.1"))
                await ping.WaitForExitAsync();
            // Waits until both the totals text has changed and at least one inbound rate sample is
            // positive.
            await TestHost.Until(() => control.Traffic.TotalsText != before && control.Traffic.InboundSamples.Any(s => s > 0));
            Assert.Contains(T("MostlyUdp"), control.Traffic.TunnelInfo);
            // The protocol versions are the ones reported for this lab connection.
            Assert.Equal("1.3", control.Traffic.TlsVersion);
            Assert.Equal("1.2", control.Traffic.DtlsVersion);
        }
        finally
        {
            await control.ToggleConnectionCommand.ExecuteAsync(null);
        }
    }

    [AvaloniaFact]
    public async Task SplitModeKeepsTheDirectRangeOutsideTheTunnel()
    {
        var (services, control, _) = await SignedInAsync();
        // Split mode is saved asynchronously, so the test waits for it before connecting.
        control.SplitTunnelEnabled = true;
        await TestHost.Until(() => services.Get<ConfigurationService>().LoadAsync().Result.SplitTunnelEnabled);
        Assert.Equal(T("Split"), control.ModeText);
        await ConnectAsync(control);
        try
        {
            // Asks the kernel inside the client namespace which device it would use for an address
            // in the direct range; the test passes only if the answer is jn-cl.
            using var route = Process.Start(new ProcessStartInfo("ip", "netns exec jalnevo-cl ip route get 10.77.2.2") { RedirectStandardOutput = true })!;
            Assert.Contains("dev jn-cl", await route.StandardOutput.ReadToEndAsync());
        }
        finally
        {
            await control.ToggleConnectionCommand.ExecuteAsync(null);
        }
    }

    [AvaloniaFact]
    public async Task SavedAccountAutoConnectsOnLaunch()
    {
        var (services, control, _) = await SignedInAsync();
        control.AutoConnectOnLaunch = true;
        await TestHost.Until(() => services.Get<ConfigurationService>().LoadSettingsAsync().Result.AutoConnectOnLaunch);

        // A second service set over the folder in XDG_CONFIG_HOME acts as a relaunch that reads
        // the saved account and its auto-connect setting.
        var restarted = TestHost.Services(LabPortal, Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"));
        await restarted.Get<MainViewModel>().InitializeAsync();
        var again = restarted.Get<VpnControlViewModel>();
        await TestHost.Until(() => again.ConnectionState is VpnConnectionState.Connected or VpnConnectionState.Error);
        try
        {
            Assert.Equal(VpnConnectionState.Connected, again.ConnectionState);
            // Auto-connect is expected to choose Lab HK by itself, without the test selecting a
            // node.
            Assert.Equal("Lab HK", again.SelectedNode?.Name);
        }
        finally
        {
            await again.ToggleConnectionCommand.ExecuteAsync(null);
        }
    }
}
