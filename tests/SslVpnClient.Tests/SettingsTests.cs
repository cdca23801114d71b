/*
 * Tests the settings switches, update installation and how the app shuts down, all against
 * headless Avalonia. The switch test saves every setting and then builds a second service set over
 * the same config folder, which acts as a restart. The update tests read the lab's release folders
 * and the log of calls to open. The window and quit tests check that closing the main window only
 * hides it until the tray prepares for shutdown, and that confirming quit runs the app's shutdown
 * handler, which writes the session log.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using SslVpnClient.Mac;
using SslVpnClient.Mac.Services;
using SslVpnClient.Mac.Views;
using SslVpnClient.Services;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Tests;

public sealed class SettingsTests
{
    private static string T(string key) => AppLocalization.Current.T(key);

    [AvaloniaFact]
    public async Task SwitchesAreSavedAtOnceAndSurviveARestart()
    {
        // A fresh config folder and a portal address where nothing answers keep this test apart
        // from saved state and from the network.
        var home = TestHost.NewFolder("cfg");
        var services = TestHost.Services("http://127.0.0.1:9", home);
        var control = services.Get<VpnControlViewModel>();
        await control.InitializeAsync(autoConnect: false);
        try
        {
            // Start on boot can't be enabled here; the status says so and the switch turns itself
            // back off.
            control.StartOnBoot = true;
            Assert.Equal(T("StartOnBootNoApp"), control.SettingsStatus);
            await TestHost.Until(() => !control.StartOnBoot);
            control.AutoConnectOnLaunch = true;
            control.NotificationsEnabled = false;
            control.IgnoreCertificateErrors = true;
            control.KillSwitchEnabled = true;
            // Debug traffic also flips the global VpnLogFilter flag and shows the transport
            // details.
            control.DebugTraffic = true;
            Assert.True(VpnLogFilter.DebugEnabled);
            Assert.True(control.ShowTransportDetails);
            // Waits on the last switch that was set, taking its appearance in the saved settings
            // as the sign that the switches have been persisted.
            await TestHost.Until(() => services.Get<ConfigurationService>().LoadSettingsAsync().Result.DebugTraffic);
            // The first device entry's details end with the device id that was saved in the
            // settings.
            Assert.EndsWith(" · " + services.Get<ConfigurationService>().LoadSettingsAsync().Result.DeviceId, control.Devices[0].Details);

            // Clears the global flag so that only loading the saved settings can turn it on again.
            VpnLogFilter.DebugEnabled = false;
            var again = TestHost.Services("http://127.0.0.1:9", home).Get<VpnControlViewModel>();
            await again.InitializeAsync(autoConnect: false);
            // Start on boot is expected to be false because it reverted above; every other switch
            // keeps the value it was given.
            Assert.Equal((false, true, false, true, true, true),
                (again.StartOnBoot, again.AutoConnectOnLaunch, again.NotificationsEnabled, again.IgnoreCertificateErrors,
                    again.KillSwitchEnabled, again.DebugTraffic));
            Assert.True(VpnLogFilter.DebugEnabled);
            // Equal details after the restart show that the device id stays the same.
            Assert.Equal(control.Devices[0].Details, again.Devices[0].Details);
        }
        finally
        {
            // VpnLogFilter.DebugEnabled is static, so it is reset to keep it from leaking into
            // other tests.
            VpnLogFilter.DebugEnabled = false;
        }
    }

    /// <summary>The lab's GitHub release feed (stubs/lab/lab.sh up) and its open stand-in's record.</summary>
    private const string Releases = "/var/tmp/jalnevo-lab/portal/releases";
    private const string OpenLog = "/var/tmp/jalnevo-lab/open.log";

    [AvaloniaFact]
    public async Task UpdateIsDownloadedVerifiedAndHandedToTheInstaller()
    {
        var control = TestHost.Services(VpnLabTests.LabPortal).Get<VpnControlViewModel>();
        // Exactly one release folder is expected, and the dialog title is built from its name.
        var release = Directory.GetDirectories(Releases).Single();
        await control.CheckUpdateCommand.ExecuteAsync(null);
        Assert.True(control.IsUpdateDialogVisible);
        Assert.Equal(AppLocalization.Current.Format("UpdateDialogTitle", Path.GetFileName(release)), control.UpdateDialogTitle);
        control.LaterUpdateCommand.Execute(null);
        Assert.Equal(T("UpdateLaterHint"), control.SettingsStatus);

        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var exiting = false;
        // Records the shutdown that follows the install and cancels it, so the headless app keeps
        // running.
        desktop.ShutdownRequested += (_, e) => (exiting, e.Cancel) = (true, true);
        // The open log is deleted so the line read later can only come from this install.
        File.Delete(OpenLog);
        await control.CheckUpdateCommand.ExecuteAsync(null);
        control.InstallUpdateCommand.Execute(null);

        // The update is downloaded into the config directory, and the path handed to open must be
        // that file.
        var package = Path.Combine(AppPaths.GetConfigDirectory(), "updates", "update.pkg");
        Assert.Equal(package, File.ReadAllText(OpenLog).Trim());
        // The downloaded bytes must equal the release's package byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(release, "JALNEVO.pkg")), File.ReadAllBytes(package));
        Assert.Equal(T("InstallerOpened"), control.SettingsStatus);
        await TestHost.Until(() => exiting);
    }

    [AvaloniaFact]
    public async Task AReleaseThatFailsVerificationIsReportedAndNotOffered()
    {
        // Added next to the feed's existing release and named as a newer macOS release, so the
        // check picks this one up.
        var release = Path.Combine(Releases, "macos-v99.0.0");
        Directory.CreateDirectory(release);
        File.WriteAllBytes(Path.Combine(release, "JALNEVO.pkg"), [1, 2, 3]);
        // The declared hash cannot match the three bytes written above, so verification must fail.
        File.WriteAllText(Path.Combine(release, "manifest.json"), """{"files":[{"name":"JALNEVO.pkg","sha256":"00","size":3}]}""");
        try
        {
            var control = TestHost.Services(VpnLabTests.LabPortal).Get<VpnControlViewModel>();
            await control.CheckUpdateCommand.ExecuteAsync(null);

            Assert.False(control.IsUpdateDialogVisible);
            Assert.Equal(AppLocalization.Current.Format("UpdateCheckFailed", "sha256 mismatch"), control.SettingsStatus);
        }
        finally
        {
            // Removed again because the update test expects exactly one release folder.
            Directory.Delete(release, true);
        }
    }

    [AvaloniaFact]
    public void ClosingTheMainWindowHidesItUntilShutdownIsPrepared()
    {
        var services = TestHost.Services("http://127.0.0.1:9");
        var tray = services.Get<TrayIconService>();
        var main = services.Get<MainViewModel>();
        var window = new MainWindow { DataContext = main };
        // The tray service takes over the window's Closing event; HandleMainWindowClosing decides
        // whether a close only hides the window.
        tray.Initialize(window, main, services.Get<VpnControlViewModel>());
        window.Closing += (_, e) => tray.HandleMainWindowClosing(e);
        var closed = false;
        window.Closed += (_, _) => closed = true;

        window.Show();
        window.Close();
        // The first close is cancelled and the window hidden, so Closed never fires.
        Assert.False(window.IsVisible);
        Assert.False(closed);

        // Once shutdown is prepared, the next close really closes the window.
        tray.PrepareForShutdown();
        window.Show();
        window.Close();
        Assert.True(closed);
        tray.Dispose();
    }

    /// <summary>Confirming the quit ends through App's shutdown handler, which writes this session's log.</summary>
    [AvaloniaFact]
    public void QuitRunsTheAppShutdownAndFlushesTheLog()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        // A fresh config home means the session.log read below contains only this test's entry.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestHost.NewFolder("cfg"));
        App.Services.Get<SessionLogService>().Append("Error", "this session");
        // Cancelled after App's handler ran, so the test's dispatcher keeps running.
        desktop.ShutdownRequested += (_, e) => e.Cancel = true;
        App.Services.Get<MainViewModel>().Dialog.ConfirmQuitCommand.Execute(null);

        Assert.Contains("this session", File.ReadAllText(Path.Combine(AppPaths.GetConfigDirectory(), "session.log")));
    }
}
