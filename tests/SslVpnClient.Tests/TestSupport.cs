using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Microsoft.Extensions.DependencyInjection;
using SslVpnClient.Mac;
using SslVpnClient.Mac.Services;
using SslVpnClient.Tests;
using SslVpnClient.ViewModels;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SslVpnClient.Tests;

/// <summary>
/// The program's App with the desktop lifetime it starts with (Program.Main's), over a fresh config
/// folder. The headless session sets the app up itself, so the lifetime goes in through the
/// builder's field that SetupWithLifetime would set.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).AfterPlatformServicesSetup(builder =>
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestHost.NewFolder("app"));
            Environment.SetEnvironmentVariable("JALNEVO_PORTAL_URL", "http://127.0.0.1:9");
            typeof(AppBuilder).GetField("_lifetime", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
        });
}

/// <summary>
/// A fresh app container as the program builds it, over a fresh config folder
/// (XDG_CONFIG_HOME) and the given portal.
/// </summary>
public static class TestHost
{
    public static IServiceProvider Services(string portalUrl, string? configHome = null)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome ?? NewFolder("cfg"));
        Environment.SetEnvironmentVariable("JALNEVO_PORTAL_URL", portalUrl);
        return ServiceCollectionExtensions.ConfigureServices();
    }

    /// <summary>Types the account into the sign-in page of a fresh app and presses sign in.</summary>
    public static async Task<(IServiceProvider Services, MainViewModel Main, ConnectionSetupViewModel Setup)> SignInAsync(
        string portalUrl, string serverUrl, string user, string password, string? configHome = null)
    {
        var services = Services(portalUrl, configHome);
        var main = services.Get<MainViewModel>();
        var setup = services.Get<ConnectionSetupViewModel>();
        (setup.ServerUrl, setup.Username, setup.Password) = (serverUrl, user, password);
        await setup.LoginCommand.ExecuteAsync(null);
        return (services, main, setup);
    }

    public static T Get<T>(this IServiceProvider services) where T : notnull => services.GetRequiredService<T>();

    public static string NewFolder(string prefix)
    {
        var dir = Path.Combine(Path.GetTempPath(), "jalnevo-" + prefix + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Waits on the UI thread until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("condition not met");
            await Task.Delay(100);
        }
    }

    public static string RandomName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];
}

/// <summary>The portal stand-in on a free loopback port, with its own data folder.</summary>
public sealed class PortalProcess : IDisposable
{
    private readonly Process _process;

    public PortalProcess()
    {
        DataDir = TestHost.NewFolder("portal");
        File.WriteAllText(Path.Combine(DataDir, "profile.xml"),
            "<AnyConnectProfile xmlns=\"http://schemas.xmlsoap.org/encoding/\"><ServerList>" +
            "<HostEntry><HostName>Node A</HostName><HostAddress>10.77.1.1</HostAddress></HostEntry>" +
            "<HostEntry><HostName>Node B</HostName><HostAddress>10.77.9.9</HostAddress></HostEntry>" +
            "</ServerList></AnyConnectProfile>");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SslVpnClient.slnx")))
            root = Path.GetDirectoryName(root)!;
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "Portal", "bin"), "Portal.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        _process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, DataDir, Url } })!;
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try
            {
                http.GetAsync(Url + "/api/products").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string Url { get; }
    public string DataDir { get; }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

/// <summary>Calls to the portal stand-in that a person would make outside the app.</summary>
public static class Portal
{
    private static readonly HttpClient Http = new();

    public static async Task<string> PostAsync(string url, string path, params (string Key, string Value)[] fields)
    {
        using var response = await Http.PostAsync(url + path,
            new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))));
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Registers an account through the API with the code from the mailbox.</summary>
    public static async Task RegisterAsync(string url, string user, string password)
    {
        var email = user + "@mail.example.com";
        await PostAsync(url, "/api/email-code", ("email", email));
        var code = (await Http.GetStringAsync(url + "/test/mail?to=" + email))[^6..];
        await PostAsync(url, "/api/register", ("username", user), ("password", password),
            ("password_confirm", password), ("email", email), ("code", code), ("invite", "0"));
    }

    /// <summary>Buys a month of product 1 and marks it paid with the stand-in's test call.</summary>
    public static async Task ActivateAsync(string url, string user, string password, int productId = 1)
    {
        var order = await PostAsync(url, "/api/order/create", ("username", user), ("password", password),
            ("product_id", productId.ToString()), ("month", "1"), ("pay_type", "1"));
        var orderNo = System.Text.Json.JsonDocument.Parse(order).RootElement.GetProperty("data").GetProperty("order_no").GetString()!;
        await PostAsync(url, "/test/order/paid", ("order_no", orderNo));
    }
}
