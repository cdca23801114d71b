/*
 * Drives the main window by switching CurrentView between the sign-in view model and the control
 * view model. At startup, InitializeAsync applies the saved settings and then validates the saved
 * credentials to choose the view. Later, the sign-in event or a confirmed logout switches it.
 * Title, user name and logout availability are derived from CurrentView and re-announced when
 * CurrentView, the control's Username or the UI language changes. MainDialogViewModel owns the
 * confirm overlays and calls back into ConfirmLogoutAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SslVpnClient.Services;

namespace SslVpnClient.ViewModels;

/// <summary>The main window: sign-in page until sign-in succeeds, then the control view.</summary>
public partial class MainViewModel : ObservableObject
{
    private readonly ConnectionSetupViewModel _setup;
    private readonly VpnControlViewModel _control;
    private readonly ConfigurationService _configurationService;

    /// <summary>
    /// Each assignment also raises notices for every derived property and re-evaluates whether
    /// LogoutCommand can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle), nameof(CanLogout), nameof(UserDisplayName), nameof(HasUserName))]
    [NotifyCanExecuteChangedFor(nameof(LogoutCommand))]
    private object _currentView;

    public MainViewModel(
        ConnectionSetupViewModel setup,
        VpnControlViewModel control,
        ConfigurationService configurationService)
    {
        _setup = setup;
        _control = control;
        _configurationService = configurationService;
        // The field is set directly, so construction raises no change notices; the window starts
        // on the sign-in page.
        _currentView = setup;
        Dialog = new MainDialogViewModel(ConfirmLogoutAsync);
        // The handler first shows the control view and then initializes it without auto-connect,
        // unlike a start with saved credentials.
        _setup.LoginSucceeded += OnLoginSucceededAsync;
        // UserDisplayName reads _control.Username, so changes of that property must be forwarded
        // to the window's bindings.
        _control.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(VpnControlViewModel.Username))
            {
                OnPropertyChanged(nameof(UserDisplayName));
                OnPropertyChanged(nameof(HasUserName));
            }
        };
        // Every language-dependent text is re-announced, and Dialog.Refresh re-announces all of
        // the dialog's texts.
        AppLocalization.Current.LanguageChanged += () =>
        {
            OnPropertyChanged(nameof(Loc));
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(LanguageLabel));
            OnPropertyChanged(nameof(IsChinese));
            OnPropertyChanged(nameof(IsEnglish));
            Dialog.Refresh();
        };
    }

    public AppLocalization Loc => AppLocalization.Current;

    public MainDialogViewModel Dialog { get; }

    public string WindowTitle => Loc.T(CurrentView is VpnControlViewModel ? "WindowTitleConnect" : "WindowTitleLogin");

    /// <summary>
    /// The name is empty on the sign-in page, which keeps HasUserName false there.
    /// </summary>
    public string UserDisplayName => CurrentView is VpnControlViewModel ? _control.Username : string.Empty;

    public bool HasUserName => UserDisplayName.Length > 0;

    public string LanguageLabel => Loc.T("Language");

    public bool IsChinese
    {
        get => Loc.IsChinese;
        // Only a true assignment acts, since a radio pair also sets the other option false.
        // Loc.Apply runs before the first await in SetLanguageAsync, so the getter reflects the
        // new language at once, while the save is not awaited.
        set
        {
            if (value)
                _ = SetLanguageAsync("zh-CN");
        }
    }

    public bool IsEnglish
    {
        get => Loc.IsEnglish;
        set
        {
            if (value)
                _ = SetLanguageAsync("en-US");
        }
    }

    public bool CanLogout => CurrentView is VpnControlViewModel;

    /// <summary>Applies the saved language and debug flag, then checks the saved account.</summary>
    public async Task InitializeAsync()
    {
        // ConfigureAwait(true) keeps continuations on the UI thread, because they set bound
        // properties.
        var settings = await _configurationService.LoadSettingsAsync().ConfigureAwait(true);
        Loc.Apply(settings.Language);
        VpnLogFilter.DebugEnabled = settings.DebugTraffic;
        var status = await _setup.ValidateSavedCredentialsAsync().ConfigureAwait(true);
        // Accepted credentials open the control view and connect automatically. Missing
        // credentials fill the sign-in form from the saved config. Any other status leaves the
        // sign-in page as it is.
        if (status == SavedCredentialStatus.Accepted)
        {
            CurrentView = _control;
            await _control.InitializeAsync(autoConnect: true).ConfigureAwait(true);
        }
        else if (status == SavedCredentialStatus.Missing)
        {
            await _setup.LoadSavedConfigAsync().ConfigureAwait(true);
        }
    }

    public void DisconnectOnExit() => _control.DisconnectOnExit();

    /// <summary>
    /// The command only shows the confirm overlay; the actual logout runs in ConfirmLogoutAsync
    /// after the user confirms.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLogout))]
    private void Logout() => Dialog.IsLogoutConfirmVisible = true;

    private async Task SetLanguageAsync(string language)
    {
        Loc.Apply(language);
        var settings = await _configurationService.LoadSettingsAsync().ConfigureAwait(true);
        // Saves Loc.Language rather than the argument, so the stored value is whatever Apply ended
        // up using.
        settings.Language = Loc.Language;
        await _configurationService.SaveSettingsAsync(settings).ConfigureAwait(true);
    }

    private async Task OnLoginSucceededAsync()
    {
        CurrentView = _control;
        await _control.InitializeAsync(autoConnect: false).ConfigureAwait(true);
    }

    /// <summary>Disconnects and returns to the sign-in page; the saved account stays.</summary>
    private async Task ConfirmLogoutAsync()
    {
        // If any step throws, the view stays on the control page and the error is shown in that
        // page's status.
        try
        {
            await _control.LogoutAsync().ConfigureAwait(true);
            await _setup.LoadSavedConfigAsync().ConfigureAwait(true);
            _setup.StatusMessage = Loc.T("LogoutTip");
            CurrentView = _setup;
        }
        catch (Exception ex)
        {
            _control.StatusMessage = Loc.Format("LogoutFailed", ex.Message);
        }
    }
}

/// <summary>The two confirm overlays of the main window.</summary>
public partial class MainDialogViewModel : ObservableObject
{
    private readonly Func<Task> _confirmLogout;

    [ObservableProperty]
    private bool _isLogoutConfirmVisible;

    [ObservableProperty]
    private bool _isQuitConfirmVisible;

    public MainDialogViewModel(Func<Task> confirmLogout)
    {
        _confirmLogout = confirmLogout;
    }

    /// <summary>Set by the tray: what confirming the quit does.</summary>
    public event Action? QuitConfirmed;

    public string LogoutConfirmMessage => AppLocalization.Current.T("LogoutConfirmMessage");
    public string QuitConfirmTitle => AppLocalization.Current.T("QuitConfirmTitle");
    public string QuitConfirmMessage => AppLocalization.Current.T("QuitConfirmMessage");

    /// <summary>
    /// An empty property name tells bindings that all properties changed, which reloads the
    /// localized texts.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    [RelayCommand]
    private void CancelLogout() => IsLogoutConfirmVisible = false;

    [RelayCommand]
    private async Task ConfirmLogoutAsync()
    {
        // The overlay closes before the logout runs, so it does not stay up while the logout is in
        // progress or after it fails.
        IsLogoutConfirmVisible = false;
        await _confirmLogout().ConfigureAwait(true);
    }

    [RelayCommand]
    private void CancelQuit() => IsQuitConfirmVisible = false;

    [RelayCommand]
    private void ConfirmQuit()
    {
        IsQuitConfirmVisible = false;
        // Without a subscriber, confirming only hides the overlay.
        QuitConfirmed?.Invoke();
    }
}
