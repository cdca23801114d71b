/*
 * Backs a combined login and registration screen. Login checks the fields, asks
 * PortalAccountService to verify the account, and saves the connection settings. It then fetches
 * gateway nodes with up to three attempts, falling back to the node cache, and raises
 * LoginSucceeded once nodes are available. Registration validates its fields locally, sends an
 * email code with a 60-second resend cooldown, registers through the portal and then runs the same
 * login flow. IsBusy, EmailCodeCooldown and IsRegisterMode feed command availability and computed
 * texts, which are raised again whenever the language or the mode changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SslVpnClient.Models;
using SslVpnClient.Services;
using System.Text.RegularExpressions;

namespace SslVpnClient.ViewModels;

public partial class ConnectionSetupViewModel : ObservableObject
{
    /// <summary>
    /// Both the trimmed username and the untrimmed password must be 6 to 15 ASCII letters or
    /// digits, for example "abc123" matches while "abc12" (five characters) and "abc_123"
    /// (underscore) do not.
    /// </summary>
    private static readonly Regex AccountPattern = new("^[a-zA-Z0-9]{6,15}$", RegexOptions.Compiled);
    private static readonly Regex EmailPattern = new(
        @"^[_a-z0-9-]+(\.[_a-z0-9-]+)*@[a-z0-9-]+(\.[a-z0-9-]+)*(\.[a-z]{2,})$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private readonly ConfigurationService _configurationService;
    private readonly VpnProfileService _profileService;
    private readonly GatewayNodeCacheService _nodeCache;
    private readonly PortalAccountService _portalAccount;
    /// <summary>
    /// Cancels the running cooldown countdown; it is replaced each time a new countdown starts, so
    /// an earlier loop stops.
    /// </summary>
    private CancellationTokenSource? _emailCodeCts;

    [ObservableProperty]
    private string _serverUrl = "https://node.gateway.example";

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _passwordConfirm = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _emailCode = string.Empty;

    [ObservableProperty]
    private bool _isPasswordVisible;

    [ObservableProperty]
    private bool _isRegisterMode;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Seconds left before another email code may be requested; any value above zero disables the
    /// send command and switches the button text.
    /// </summary>
    [ObservableProperty]
    private int _emailCodeCooldown;

    public AppLocalization Loc => AppLocalization.Current;

    public string PageTitle => IsRegisterMode ? T("RegisterTitle") : T("LoginTitle");

    public string PageSubtitle => IsRegisterMode ? T("RegisterSubtitle") : T("LoginSubtitle");

    /// <summary>
    /// For example, a cooldown of 42 formats the resend text with 42, and 0 shows the plain request
    /// text.
    /// </summary>
    public string EmailCodeButtonText => EmailCodeCooldown > 0 ? F("ResendEmailCode", EmailCodeCooldown) : T("GetEmailCode");

    public string ModeSwitchHint => IsRegisterMode ? T("HasAccount") : T("NoAccount");

    public string ModeSwitchAction => IsRegisterMode ? T("BackToLogin") : T("Register");

    public string PasswordToggleText => IsPasswordVisible ? T("Hide") : T("Show");

    /// <summary>
    /// Awaited by RaiseLoginSucceededAsync after login finishes with either fresh or cached nodes.
    /// </summary>
    public event Func<Task>? LoginSucceeded;

    private static string T(string key) => AppLocalization.Current.T(key);

    private static string F(string key, params object[] args) => AppLocalization.Current.Format(key, args);

    public ConnectionSetupViewModel(
        ConfigurationService configurationService,
        VpnProfileService profileService,
        GatewayNodeCacheService nodeCache,
        PortalAccountService portalAccount)
    {
        _configurationService = configurationService;
        _profileService = profileService;
        _nodeCache = nodeCache;
        _portalAccount = portalAccount;
        // Keeps the computed texts and the status line in step with the active language.
        AppLocalization.Current.LanguageChanged += RefreshLocalizedUi;
    }

    /// <summary>
    /// Fills the fields from stored settings without checking them, using the default address when
    /// the stored one is blank. ConfigureAwait(true) resumes on the captured context, so the
    /// property setters that follow run there.
    /// </summary>
    public async Task LoadSavedConfigAsync()
    {
        var config = await _configurationService.LoadAsync().ConfigureAwait(true);
        ServerUrl = string.IsNullOrWhiteSpace(config.ServerUrl) ? "https://node.gateway.example" : config.ServerUrl;
        Username = config.Username;
        Password = config.Password;
    }

    /// <summary>
    /// Returns Missing before any network call, and without changing the fields or IsBusy, when any
    /// of the three stored values is blank. Otherwise it copies them into the fields and asks the
    /// portal, yielding Rejected with the portal's error appended, Accepted, or Unreachable.
    /// </summary>
    public async Task<SavedCredentialStatus> ValidateSavedCredentialsAsync()
    {
        var config = await _configurationService.LoadAsync().ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(config.ServerUrl) ||
            string.IsNullOrWhiteSpace(config.Username) ||
            string.IsNullOrWhiteSpace(config.Password))
        {
            return SavedCredentialStatus.Missing;
        }

        ServerUrl = config.ServerUrl;
        Username = config.Username;
        Password = config.Password;

        IsBusy = true;
        StatusMessage = T("ValidatingAccount");
        try
        {
            var credential = await _portalAccount
                .ValidateCredentialsForLoginAsync(config.Username, config.Password)
                .ConfigureAwait(true);

            if (!credential.Success)
            {
                StatusMessage = T("LoginFailedPrefix") + credential.Error;
                return SavedCredentialStatus.Rejected;
            }

            StatusMessage = T("AccountVerified");
            return SavedCredentialStatus.Accepted;
        }
        catch (Exception)
        {
            // Any exception from the check, whatever its cause, is reported as Unreachable.
            StatusMessage = T("LoginPortalUnreachable");
            return SavedCredentialStatus.Unreachable;
        }
        finally
        {
            // Runs on every exit from the try, including the returns inside it, so the busy state
            // cannot stay set.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void NormalizeServerUrl()
    {
        // A blank field is left as it is instead of being passed to the normalizer.
        if (string.IsNullOrWhiteSpace(ServerUrl))
        {
            return;
        }

        ServerUrl = ConfigurationService.NormalizeServerUrl(ServerUrl);
    }

    [RelayCommand]
    private void TogglePasswordVisibility()
    {
        IsPasswordVisible = !IsPasswordVisible;
    }

    [RelayCommand]
    private void ToggleRegisterMode()
    {
        IsRegisterMode = !IsRegisterMode;
        // Leftover messages from the other mode are cleared.
        StatusMessage = string.Empty;

        if (IsRegisterMode)
        {
            // The confirmation is filled from the password only when it is still blank on entering
            // register mode, so a typed confirmation is kept.
            if (string.IsNullOrWhiteSpace(PasswordConfirm))
            {
                PasswordConfirm = Password;
            }
        }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // The first blank field, checked in the order address, username, password, decides the
        // message, and nothing is sent to the network.
        if (string.IsNullOrWhiteSpace(ServerUrl))
        {
            StatusMessage = T("EnterServerUrl");
            return;
        }

        if (string.IsNullOrWhiteSpace(Username))
        {
            StatusMessage = T("EnterUsername");
            return;
        }

        if (string.IsNullOrWhiteSpace(Password))
        {
            StatusMessage = T("EnterPassword");
            return;
        }

        IsBusy = true;
        StatusMessage = T("ValidatingAccount");
        try
        {
            // The account name is trimmed for both the check and the saved settings, while the
            // password is used exactly as typed.
            var account = Username.Trim();
            var credential = await _portalAccount
                .ValidateCredentialsForLoginAsync(account, Password)
                .ConfigureAwait(true);

            if (!credential.Success)
            {
                StatusMessage = T("LoginFailedPrefix") + credential.Error;
                return;
            }

            // Reloading the stored settings carries split tunnelling and the last-node fields
            // over, so only the address and credentials are replaced.
            var existing = await _configurationService.LoadAsync().ConfigureAwait(true);
            var config = new ConnectionConfig
            {
                ServerUrl = ConfigurationService.NormalizeServerUrl(ServerUrl),
                Username = account,
                Password = Password,
                SplitTunnelEnabled = existing.SplitTunnelEnabled,
                LastConnectedNodeName = existing.LastConnectedNodeName,
                LastConnectedNodeAddress = existing.LastConnectedNodeAddress,
                LastWasConnected = existing.LastWasConnected
            };
            // Settings are saved before nodes are fetched, so verified credentials persist even if
            // the node fetch fails.
            await _configurationService.SaveAsync(config).ConfigureAwait(true);
            ServerUrl = config.ServerUrl;

            IReadOnlyList<GatewayNode> nodes = Array.Empty<GatewayNode>();
            Exception? lastProfileError = null;
            // The loop stops early only on a non-empty list, and an empty answer is retried like a
            // failure. If attempt 1 throws and attempts 2 and 3 return empty lists,
            // lastProfileError still holds the attempt 1 exception, because it is cleared only on
            // success.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                StatusMessage = attempt == 1
                    ? T("LoadingNodes")
                    : F("RetryingNodes", attempt, 3);
                try
                {
                    nodes = await _profileService.LoadProfileFromServerAsync(config.ServerUrl).ConfigureAwait(true);
                    if (nodes.Count > 0)
                    {
                        lastProfileError = null;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    lastProfileError = ex;
                }

                // The 1200 ms pause comes between attempts, so three failures wait twice.
                if (attempt < 3)
                {
                    await Task.Delay(1200).ConfigureAwait(true);
                }
            }

            if (nodes.Count == 0)
            {
                // The pattern below accepts the cache only when it is non-null and non-empty. The
                // status then tells apart a recorded exception from online lists that were simply
                // empty.
                var cached = await _nodeCache.TryLoadAsync(config.ServerUrl).ConfigureAwait(true);
                if (cached is { Count: > 0 })
                {
                    StatusMessage = lastProfileError == null
                        ? F("EmptyOnlineUsingCache", cached.Count)
                        : F("NetworkUsingCache", cached.Count);
                    await RaiseLoginSucceededAsync().ConfigureAwait(true);
                    return;
                }

                // With a recorded exception, its message is followed by the address hint. With
                // none, every attempt returned no nodes.
                StatusMessage = lastProfileError is ProfileLoadException plx
                    ? plx.Message + T("CheckAddressRetry")
                    : lastProfileError != null
                        ? lastProfileError.Message + T("CheckAddressRetry")
                        : T("NoNodesInProfile");
                return;
            }

            // Only a fresh non-empty list replaces the cache entry for this address.
            await _nodeCache.SaveAsync(config.ServerUrl, nodes).ConfigureAwait(true);
            StatusMessage = F("LoadedNodesEntering", nodes.Count);
            await RaiseLoginSucceededAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Catches failures from portal verification, the settings and cache calls, and the
            // LoginSucceeded handlers.
            StatusMessage = F("LoginFailedColon", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Availability comes from CanSendEmailCode and is re-evaluated whenever IsBusy or
    /// EmailCodeCooldown changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSendEmailCode))]
    private async Task SendEmailCodeAsync()
    {
        // The address is trimmed only for the check, and Email itself is sent unchanged.
        if (!TryValidateEmail(Email, out var emailError))
        {
            StatusMessage = emailError;
            return;
        }

        IsBusy = true;
        StatusMessage = T("SendingEmailCode");
        var sent = false;
        try
        {
            await _portalAccount.SendEmailCodeAsync(Email).ConfigureAwait(true);
            sent = true;
            StatusMessage = T("EmailCodeSent");
        }
        catch (PortalApiException ex)
        {
            // Portal errors show their own message, while any other failure gets the generic text.
            StatusMessage = ex.Message;
        }
        catch (Exception)
        {
            StatusMessage = T("SendCodeFailed");
        }
        finally
        {
            IsBusy = false;
        }

        // The cooldown starts after the finally block has cleared IsBusy. Because it is awaited,
        // this command's task lasts until the countdown ends or is cancelled.
        if (sent)
        {
            await StartEmailCodeCooldownAsync().ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task RegisterAsync()
    {
        // The checks run in order (username, password, matching confirmation, email, code), and
        // the first failure is the one shown.
        if (!TryValidateUsername(Username, out var userError))
        {
            StatusMessage = userError;
            return;
        }

        if (!TryValidatePassword(Password, out var pwdError))
        {
            StatusMessage = pwdError;
            return;
        }

        if (!string.Equals(Password, PasswordConfirm, StringComparison.Ordinal))
        {
            StatusMessage = T("PasswordMismatch");
            return;
        }

        if (!TryValidateEmail(Email, out var emailError))
        {
            StatusMessage = emailError;
            return;
        }

        var code = EmailCode.Trim();
        // Only the trimmed length is checked, so "12345 " becomes "12345", is five long and is
        // rejected, while any six characters pass.
        if (code.Length != 6)
        {
            StatusMessage = T("EnterEmailCode");
            return;
        }

        IsBusy = true;
        StatusMessage = T("Registering");
        var registered = false;
        try
        {
            await _portalAccount.RegisterAsync(
                    Username,
                    Password,
                    PasswordConfirm,
                    Email,
                    code,
                    "0")
                .ConfigureAwait(true);
            registered = true;
            // Leaving register mode refreshes the titles and hints through OnIsRegisterModeChanged
            // before the success message is set.
            IsRegisterMode = false;
            StatusMessage = T("RegisterSuccessLogin");
        }
        catch (PortalApiException ex)
        {
            StatusMessage = ex.Message;
        }
        catch (Exception ex)
        {
            StatusMessage = F("RegisterFailed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }

        if (registered)
        {
            // Logs in with the just-registered username and password, once the finally block has
            // cleared IsBusy so login can set it again.
            await LoginAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// A send is blocked while any operation is busy or the countdown is running.
    /// </summary>
    private bool CanSendEmailCode() => !IsBusy && EmailCodeCooldown <= 0;

    partial void OnIsPasswordVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(PasswordToggleText));
    }

    partial void OnIsRegisterModeChanged(bool value)
    {
        // The mode decides the title, subtitle and switch texts, so the whole localized set is
        // raised again.
        RefreshLocalizedUi();
    }

    partial void OnIsBusyChanged(bool value)
    {
        SendEmailCodeCommand.NotifyCanExecuteChanged();
    }

    partial void OnEmailCodeCooldownChanged(int value)
    {
        OnPropertyChanged(nameof(EmailCodeButtonText));
        SendEmailCodeCommand.NotifyCanExecuteChanged();
    }

    private async Task StartEmailCodeCooldownAsync()
    {
        // Cancelling the previous source makes its pending delay throw, which ends the old loop so
        // two loops never decrement the same counter.
        _emailCodeCts?.Cancel();
        _emailCodeCts = new CancellationTokenSource();
        var token = _emailCodeCts.Token;
        // Starting from 60, one decrement per second reaches 0 after about a minute, and the loop
        // then exits.
        EmailCodeCooldown = 60;

        try
        {
            while (EmailCodeCooldown > 0 && !token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(true);
                EmailCodeCooldown--;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Called both on language change and on mode change. The status line is passed through
    /// Loc.RemapText so a message already on screen follows the new language.
    /// </summary>
    private void RefreshLocalizedUi()
    {
        OnPropertyChanged(nameof(Loc));
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageSubtitle));
        OnPropertyChanged(nameof(ModeSwitchHint));
        OnPropertyChanged(nameof(ModeSwitchAction));
        OnPropertyChanged(nameof(EmailCodeButtonText));
        OnPropertyChanged(nameof(PasswordToggleText));
        StatusMessage = Loc.RemapText(StatusMessage);
    }

    private static bool TryValidateUsername(string value, out string error)
    {
        // The username is trimmed before matching, so surrounding spaces do not cause rejection.
        var trimmed = value.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            error = T("EnterUsername");
            return false;
        }

        if (!AccountPattern.IsMatch(trimmed))
        {
            error = T("UsernameRule");
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static bool TryValidatePassword(string value, out string error)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            error = T("EnterPassword");
            return false;
        }

        // The password is matched untrimmed, so " abc123" fails because of its leading space.
        if (!AccountPattern.IsMatch(value))
        {
            error = T("PasswordRule");
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static bool TryValidateEmail(string value, out string error)
    {
        // A blank entry gets the missing-email message, and a malformed one gets the invalid-email
        // message.
        var trimmed = value.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            error = T("EnterEmail");
            return false;
        }

        if (!EmailPattern.IsMatch(trimmed))
        {
            error = T("EnterValidEmail");
            return false;
        }

        error = string.Empty;
        return true;
    }

    private async Task RaiseLoginSucceededAsync()
    {
        // With no subscribers nothing happens. Invoking a Func<Task> with several handlers returns
        // only the last handler's task, so only that one is awaited.
        if (LoginSucceeded != null)
        {
            await LoginSucceeded().ConfigureAwait(true);
        }
    }
}
