using System.Net;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using SslVpnClient.Mac;
using SslVpnClient.Mac.Services;
using SslVpnClient.Mac.Views;
using SslVpnClient.Services;
using SslVpnClient.Services.GitHub;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Tests;

public sealed class SettingsTests
{
    private static string T(string key) => AppLocalization.Current.T(key);

    [AvaloniaFact]
    public async Task SwitchesAreSavedAtOnceAndSurviveARestart()
    {
        var home = TestHost.NewFolder("cfg");
        var services = TestHost.Services("http://127.0.0.1:9", home);
        var control = services.Get<VpnControlViewModel>();
        await control.InitializeAsync(autoConnect: false);
        try
        {
            control.AutoConnectOnLaunch = true;
            control.NotificationsEnabled = false;
            control.IgnoreCertificateErrors = true;
            control.KillSwitchEnabled = true;
            control.DebugTraffic = true;
            control.StartOnBoot = true;
            Assert.Equal(T("StartOnBootNoApp"), control.SettingsStatus);
            Assert.True(VpnLogFilter.DebugEnabled);
            Assert.True(control.ShowTransportDetails);
            await TestHost.Until(() => services.Get<ConfigurationService>().LoadSettingsAsync().Result.StartOnBoot);

            VpnLogFilter.DebugEnabled = false;
            var again = TestHost.Services("http://127.0.0.1:9", home).Get<VpnControlViewModel>();
            await again.InitializeAsync(autoConnect: false);
            Assert.Equal((true, false, true, true, true, true),
                (again.AutoConnectOnLaunch, again.NotificationsEnabled, again.IgnoreCertificateErrors,
                    again.KillSwitchEnabled, again.DebugTraffic, again.StartOnBoot));
            Assert.True(VpnLogFilter.DebugEnabled);
        }
        finally
        {
            VpnLogFilter.DebugEnabled = false;
        }
    }

    private sealed class FakeGitHub(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            files.TryGetValue(request.RequestUri!.ToString(), out var body)
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) })
                : throw new HttpRequestException("no route");
    }

    private static async Task<VpnControlViewModel> CheckUpdateAsync(string tag, string? sha256, byte[] package, bool offline = false)
    {
        var services = TestHost.Services("http://127.0.0.1:9");
        var files = new Dictionary<string, byte[]>
        {
            [GitHubMirrorRoutes.ReleasesListUrl] = System.Text.Encoding.UTF8.GetBytes(
                $$"""[{"tag_name":"windows-v99.0.0"},{"tag_name":"macos-v0.9.0"},{"tag_name":"{{tag}}"}]"""),
            [GitHubMirrorRoutes.TagManifestUrl(tag)] = System.Text.Encoding.UTF8.GetBytes(
                $$"""{"files":[{"name":"JALNEVO.pkg","size":{{package.Length}}{{(sha256 == null ? "" : $",\"sha256\":\"{sha256}\"")}}}]}"""),
            [GitHubMirrorRoutes.ReleaseDownloadUrl(tag, "JALNEVO.pkg")] = package,
        };
        var mirrors = new GitHubMirrorClient(new HttpClient(new FakeGitHub(offline ? [] : files)), services.Get<IUrlChainRanker>(),
            services.Get<Microsoft.Extensions.Logging.ILogger<GitHubMirrorClient>>());
        var installer = ActivatorUtilities.CreateInstance<MacUpdateInstaller>(services, mirrors);
        var control = ActivatorUtilities.CreateInstance<VpnControlViewModel>(services, mirrors, installer);
        await control.CheckUpdateCommand.ExecuteAsync(null);
        return control;
    }

    [AvaloniaFact]
    public async Task UpdateCheckDownloadsAndVerifiesANewerRelease()
    {
        var package = RandomNumberGenerator.GetBytes(100_000);
        var sha = Convert.ToHexString(SHA256.HashData(package));

        var newer = await CheckUpdateAsync("macos-v9.9.9", sha, package);
        Assert.True(newer.IsUpdateDialogVisible);
        Assert.Equal(AppLocalization.Current.Format("UpdateDialogTitle", "macos-v9.9.9"), newer.UpdateDialogTitle);
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(AppPaths.GetConfigDirectory(), "updates", "update.pkg")));
        Assert.Equal("direct", File.ReadAllText(Path.Combine(AppPaths.GetConfigDirectory(), "github-route.txt")));
        newer.LaterUpdateCommand.Execute(null);
        Assert.Equal(T("UpdateLaterHint"), newer.SettingsStatus);

        var tampered = await CheckUpdateAsync("macos-v9.9.9", sha.Replace(sha[0], sha[0] == 'A' ? 'B' : 'A'), package);
        Assert.False(tampered.IsUpdateDialogVisible);
        Assert.StartsWith(AppLocalization.Current.Format("UpdateCheckFailed", ""), tampered.SettingsStatus);

        Assert.Equal(AppLocalization.Current.Format("UpdateNoHash", "macos-v9.9.9"),
            (await CheckUpdateAsync("macos-v9.9.9", null, package)).SettingsStatus);
        Assert.Equal(AppLocalization.Current.Format("AlreadyLatest", AppInfo.Version),
            (await CheckUpdateAsync("macos-v" + AppInfo.Version, sha, package)).SettingsStatus);

        Assert.Equal(T("UpdateCheckAllRoutesFailed"),
            (await CheckUpdateAsync("macos-v9.9.9", sha, package, offline: true)).SettingsStatus);
    }

    [AvaloniaFact]
    public void ClosingTheMainWindowHidesItUntilShutdownIsPrepared()
    {
        var services = TestHost.Services("http://127.0.0.1:9");
        var tray = services.Get<TrayIconService>();
        var main = services.Get<MainViewModel>();
        var window = new MainWindow { DataContext = main };
        tray.Initialize(window, main, services.Get<VpnControlViewModel>());
        window.Closing += (_, e) => tray.HandleMainWindowClosing(e);
        var closed = false;
        window.Closed += (_, _) => closed = true;

        window.Show();
        window.Close();
        Assert.False(window.IsVisible);
        Assert.False(closed);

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
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestHost.NewFolder("cfg"));
        App.Services.Get<SessionLogService>().Append("Error", "this session");
        // Cancelled after App's handler ran, so the test's dispatcher keeps running.
        desktop.ShutdownRequested += (_, e) => e.Cancel = true;
        App.Services.Get<MainViewModel>().Dialog.ConfirmQuitCommand.Execute(null);

        Assert.Contains("this session", File.ReadAllText(Path.Combine(AppPaths.GetConfigDirectory(), "session.log")));
    }
}
