/*
 * Tests signing in, registering and logging out against one portal process shared by the whole
 * class. Each test builds its own service set through TestHost and checks where MainViewModel
 * lands and which status text the setup view shows. Some tests reuse one config folder across two
 * service sets, to check the node cache and the saved account as a restart would see them.
 * PortalFixture starts the portal once for the class and gives its address and data folder.
 */
using Avalonia.Headless.XUnit;
using SslVpnClient.Models;
using SslVpnClient.Services;
using SslVpnClient.ViewModels;

namespace SslVpnClient.Tests;

/// <summary>
/// IClassFixture gives every test in this class the same PortalFixture, so one portal process
/// serves all of them.
/// </summary>
public sealed class SignInTests : IClassFixture<PortalFixture>
{
    private readonly PortalFixture _portal;

    public SignInTests(PortalFixture portal) => _portal = portal;

    private static string T(string key) => AppLocalization.Current.T(key);

    /// <summary>
    /// Uses the fixture's portal unless a test passes another address; a configHome lets two
    /// sign-ins share the same saved state.
    /// </summary>
    private Task<(IServiceProvider Services, MainViewModel Main, ConnectionSetupViewModel Setup)> SignInAsync(
        string user, string password, string? portalUrl = null, string? configHome = null) =>
        TestHost.SignInAsync(portalUrl ?? _portal.Url, _portal.Url + "/", user, password, configHome);

    [AvaloniaFact]
    public async Task GoodPasswordSavesNodesAndOpensControlView()
    {
        var user = TestHost.RandomName("u");
        await Portal.RegisterAsync(_portal.Url, user, "secret123");
        // The user is registered first with a random name, so no two runs clash on the account.
        var (services, main, setup) = await SignInAsync(user, "secret123");

        var control = Assert.IsType<VpnControlViewModel>(main.CurrentView);
        Assert.Equal(T("WindowTitleConnect"), main.WindowTitle);
        Assert.Equal(user, main.UserDisplayName);
        Assert.Equal(_portal.Url, setup.ServerUrl);
        Assert.Equal(["Node A", "Node B"], control.Nodes.Select(n => n.Name));
        // Signing in also caches the two nodes for this portal; the profile test falls back on
        // them.
        Assert.Equal(2, (await services.Get<GatewayNodeCacheService>().TryLoadAsync(_portal.Url))!.Count);
    }

    [AvaloniaFact]
    public async Task WrongPasswordShowsThePortalMessage()
    {
        // Signs in as an unregistered user, so the portal's own wrong-password message is shown.
        var (_, main, setup) = await SignInAsync("nosuchuser", "wrong123");

        Assert.Same(setup, main.CurrentView);
        Assert.Equal(T("LoginFailedPrefix") + T("WrongPassword"), setup.StatusMessage);
    }

    [AvaloniaFact]
    public async Task PortalDownGivesTheUnreachableMessage()
    {
        // Nothing answers at this address, so the failure is the unreachable message and the view
        // stays on sign-in.
        var (_, main, setup) = await SignInAsync("someone1", "secret123", portalUrl: "http://127.0.0.1:9");

        Assert.Same(setup, main.CurrentView);
        Assert.Equal(AppLocalization.Current.Format("LoginFailedColon", T("PortalUnreachable")), setup.StatusMessage);
    }

    [AvaloniaFact]
    public async Task ProfileDownUsesTheCachedNodes()
    {
        var user = TestHost.RandomName("u");
        await Portal.RegisterAsync(_portal.Url, user, "secret123");
        var home = TestHost.NewFolder("cfg");
        // The first sign-in fills the node cache in this config folder.
        await SignInAsync(user, "secret123", configHome: home);
        var profile = Path.Combine(_portal.DataDir, "profile.xml");
        // Renaming the profile file in the portal's data folder makes the profile request fail,
        // while the sign-in itself still succeeds.
        File.Move(profile, profile + ".off");
        try
        {
            var (_, main, setup) = await SignInAsync(user, "secret123", configHome: home);

            Assert.IsType<VpnControlViewModel>(main.CurrentView);
            // The cached count of two matches the two nodes that were saved by the first sign-in.
            Assert.Equal(AppLocalization.Current.Format("NetworkUsingCache", 2), setup.StatusMessage);
        }
        finally
        {
            // Put back in all cases, because the other tests in the class share the same portal.
            File.Move(profile + ".off", profile);
        }
    }

    [AvaloniaFact]
    public async Task RegisterWithTheMailedCodeSignsIn()
    {
        var services = TestHost.Services(_portal.Url);
        var main = services.Get<MainViewModel>();
        var setup = services.Get<ConnectionSetupViewModel>();
        var user = TestHost.RandomName("r");
        setup.ToggleRegisterModeCommand.Execute(null);
        setup.ServerUrl = _portal.Url;
        setup.Username = user;
        setup.Password = "secret123";
        setup.PasswordConfirm = "secret123";
        setup.Email = user + "@mail.example.com";
        setup.SendEmailCodeCommand.Execute(null);
        // Sending the code starts a cooldown, and during it the send command is disabled.
        await TestHost.Until(() => setup.EmailCodeCooldown > 0);
        Assert.Equal(T("EmailCodeSent"), setup.StatusMessage);
        Assert.False(setup.SendEmailCodeCommand.CanExecute(null));

        using var http = new HttpClient();
        // The portal's test mail endpoint returns the message, and its last six characters are
        // taken as the code.
        setup.EmailCode = (await http.GetStringAsync(_portal.Url + "/test/mail?to=" + setup.Email))[^6..];
        await setup.RegisterCommand.ExecuteAsync(null);

        // A successful registration leaves register mode and signs straight in.
        Assert.False(setup.IsRegisterMode);
        Assert.IsType<VpnControlViewModel>(main.CurrentView);
    }

    [AvaloniaFact]
    public async Task RegisterRefusesBadInputBeforeAnyRequest()
    {
        // Every check below must fail before any request is sent, because the portal here is
        // unreachable.
        var setup = TestHost.Services("http://127.0.0.1:9").Get<ConnectionSetupViewModel>();
        setup.ToggleRegisterModeCommand.Execute(null);
        setup.Username = "newuser1";
        setup.Password = "secret123";
        setup.PasswordConfirm = "secret123";
        // A five-character code counts as not entered, as the EnterEmailCode assertion below
        // shows.
        setup.EmailCode = "12345";

        // Each step clears the previous fault and brings in the next, so every message is reached
        // once.
        setup.Email = "not-an-email";
        await setup.RegisterCommand.ExecuteAsync(null);
        Assert.Equal(T("EnterValidEmail"), setup.StatusMessage);

        setup.Email = "newuser1@mail.example.com";
        setup.PasswordConfirm = "secret124";
        await setup.RegisterCommand.ExecuteAsync(null);
        Assert.Equal(T("PasswordMismatch"), setup.StatusMessage);

        setup.PasswordConfirm = "secret123";
        await setup.RegisterCommand.ExecuteAsync(null);
        Assert.Equal(T("EnterEmailCode"), setup.StatusMessage);

        // The code is still the five-character one here, so the username rule is checked before
        // the code.
        setup.Username = "bad!";
        await setup.RegisterCommand.ExecuteAsync(null);
        Assert.Equal(T("UsernameRule"), setup.StatusMessage);

        // The portal is down: sending the code shows its failure instead of throwing.
        await setup.SendEmailCodeCommand.ExecuteAsync(null);
        Assert.Equal(T("SendCodeFailed"), setup.StatusMessage);
    }

    [AvaloniaFact]
    public async Task SavedAccountOpensTheControlViewAtStart()
    {
        var user = TestHost.RandomName("u");
        await Portal.RegisterAsync(_portal.Url, user, "secret123");
        var home = TestHost.NewFolder("cfg");
        await SignInAsync(user, "secret123", configHome: home);
        // The saved config file must not hold the password in plain text.
        Assert.DoesNotContain("secret123", File.ReadAllText(Path.Combine(home, AppInfo.Company, "config.json")));

        // A second service set over the same folder acts as a restart that reads the saved
        // account.
        var main = TestHost.Services(_portal.Url, home).Get<MainViewModel>();
        await main.InitializeAsync();

        Assert.IsType<VpnControlViewModel>(main.CurrentView);
        Assert.True(main.CanLogout);
    }

    [AvaloniaFact]
    public async Task LogoutConfirmReturnsToSignInAndKeepsTheAccount()
    {
        var user = TestHost.RandomName("u");
        await Portal.RegisterAsync(_portal.Url, user, "secret123");
        var (services, main, setup) = await SignInAsync(user, "secret123");

        main.LogoutCommand.Execute(null);
        Assert.True(main.Dialog.IsLogoutConfirmVisible);
        await main.Dialog.ConfirmLogoutCommand.ExecuteAsync(null);

        Assert.Same(setup, main.CurrentView);
        Assert.False(main.CanLogout);
        // Logging out keeps the user name and password filled in, so signing in again needs no
        // typing.
        Assert.Equal(user, setup.Username);
        Assert.Equal("secret123", setup.Password);
        Assert.Equal(T("LogoutTip"), setup.StatusMessage);

        var control = services.Get<VpnControlViewModel>();
        // After logout a connect attempt only asks the user to sign in and stays disconnected.
        await control.ToggleConnectionCommand.ExecuteAsync(null);
        Assert.Equal(T("PleaseLogin"), control.StatusMessage);
        Assert.Equal(VpnConnectionState.Disconnected, control.ConnectionState);
    }
}

/// <summary>
/// Owns one PortalProcess for a test class and stops it on Dispose; Url and DataDir come from that
/// process.
/// </summary>
public sealed class PortalFixture : IDisposable
{
    private readonly PortalProcess _process = new();

    public string Url => _process.Url;
    public string DataDir => _process.DataDir;

    public void Dispose() => _process.Dispose();
}
