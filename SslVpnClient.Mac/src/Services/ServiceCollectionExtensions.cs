/*
 * Builds the app's only dependency container. It registers the UI dispatcher, logging,
 * configuration and password storage, the HTTP-backed portal and profile services, the update feed
 * and installer, the openconnect VPN service and the view models, then returns the built provider.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SslVpnClient.Abstractions;
using SslVpnClient.Mac.Vpn;
using SslVpnClient.Services;
using SslVpnClient.Services.GitHub;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Mac.Services;

public static class ServiceCollectionExtensions
{
    /// <summary>The app's container: every service and view model is a singleton.</summary>
    public static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IUiDispatcher, AvaloniaUiDispatcher>();
        services.AddSingleton<SessionLogService>();
        services.AddLogging(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Debug);
            // Keeps HttpClient's debug and info tracing out of the logs; only its warnings and
            // errors pass.
            builder.AddFilter("System.Net.Http", LogLevel.Warning);
            // The same SessionLogService singleton is also registered as a logger provider, so
            // every ILogger writes into the session log that other code can resolve directly.
            builder.Services.AddSingleton<ILoggerProvider>(sp => sp.GetRequiredService<SessionLogService>());
        });
        services.AddSingleton<IPasswordProtector, AesPasswordProtector>();
        services.AddSingleton<ConfigurationService>();
        services.AddHttpClient<PortalAccountService>();
        services.AddHttpClient<VpnProfileService>();
        services.AddHttpClient(MacUpdateInstaller.HttpClientName, c => c.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent));
        services.AddSingleton<GatewayNodeCacheService>();
        services.AddSingleton<PortalWebSessionService>();
        services.AddSingleton<IUrlChainRanker, UrlChainRanker>();
        // Built by hand because it needs the named update client, which carries the app's user
        // agent, rather than a typed client.
        services.AddSingleton(sp => new GitHubMirrorClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(MacUpdateInstaller.HttpClientName),
            sp.GetRequiredService<IUrlChainRanker>(),
            sp.GetRequiredService<ILogger<GitHubMirrorClient>>()));
        services.AddSingleton<IAppUpdateInstaller, MacUpdateInstaller>();
        services.AddSingleton<IVpnService, OpenConnectVpnService>();
        services.AddSingleton<IAppLifecycle, AvaloniaAppLifecycle>();
        services.AddSingleton<ConnectionSetupViewModel>();
        services.AddSingleton<VpnControlViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<TrayIconService>();
        return services.BuildServiceProvider();
    }
}
